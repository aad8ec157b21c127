using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// A luminous beam column that rises in steps, tapers and fades out in steps,
    /// shedding glow sparks along its height.
    /// The beam mesh is shared; each instance owns its material.
    /// </summary>
    public class SoulPillar : MonoBehaviour
    {
        static Mesh beam;
        Material mat;
        float t, life, h, bw;
        Color col;

        public static void Spawn(Vector3 at, float height, float radius, Color c, float life)
        {
            if (!beam)
            {
                var mb = new MeshBuilder();
                // cross of two vertical quads: a cheap luminous beam
                for (int i = 0; i < 2; i++)
                {
                    var q = UnityEngine.Quaternion.Euler(0, 45 + i * 90, 0);
                    // Each arm is a unit-wide quad rotated 45 or 135 degrees about Y, from y 0 to
                    // y 1, so scale sets the beam's width and height directly.
                    var a = q * new Vector3(-0.5f, 0, 0); var b = q * new Vector3(0.5f, 0, 0);
                    mb.QuadUV(a, a + Vector3.up, b + Vector3.up, b,
                        new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                    // The same quad with reversed winding and mirrored UVs, so the beam shows from
                    // both sides under back-face culling.
                    mb.QuadUV(b, b + Vector3.up, a + Vector3.up, a,
                        new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
                }
                beam = mb.Build("soulPillar");
            }
            var go = new GameObject("SoulPillar");
            go.transform.position = at;
            var sp = go.AddComponent<SoulPillar>();
            sp.col = c * 1.3f; sp.life = life; sp.h = height; sp.bw = radius * 1.6f;
            sp.mat = SoulFx.NewMat(new Color(sp.col.r, sp.col.g, sp.col.b, 0.75f), "lightshaft");
            Art.MeshObject("beam", beam, sp.mat, go.transform, Vector3.zero, false);
            // The starting Y scale is tiny so nothing shows before the first Update sets the
            // height.
            go.transform.localScale = new Vector3(radius * 2f, .01f, radius * 2f);
        }

        void Update()
        {
            t += Time.deltaTime;
            float u = t / life;
            if (u >= 1f) { Destroy(gameObject); return; }
            // chunky rise then taper
            float rise = Mathf.Ceil(Mathf.Clamp01(u / 0.15f) * 4f) / 4f;
            // Width holds until 20% of life, then narrows linearly to a quarter by the end.
            float s = Mathf.Lerp(1f, 0.25f, Mathf.Clamp01((u - 0.2f) / 0.8f));
            transform.localScale = new Vector3(bw * s, h * rise, bw * s);
            // intensity switching in 5 steps instead of a smooth fade
            float bright = Mathf.Floor((1f - u) * 5f) / 5f * 0.75f;
            mat.SetColor("_BaseColor", new Color(col.r, col.g, col.b, bright));
            if (Random.value < .5f)
                Fx.Glow(transform.position + Vector3.up * Random.value * h * rise,
                    col * .5f, 1, bw * .4f, 1.5f, .08f, .5f);
        }

        void OnDestroy()
        {
            // Each instance creates its own material in Spawn, so it is destroyed here along with
            // the object.
            if (mat) Destroy(mat);
        }
    }
}
