using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// A soul circle on the ground: the outer dial and the inner star of SoulCircleArt, tinted
    /// with a colour and its partner, blooming in, optionally turning (dial one way, star the other
    /// in 15 steps a second), and fading out over the end of its life. It may follow a body.
    /// </summary>
    public class SoulSigil : MonoBehaviour
    {
        Transform follow, dial, star;
        Material dialMat, starMat;
        Color col, col2;
        float radius, life, bright, t, stepAcc, ang;
        bool spin, following;

        public static SoulSigil Spawn(Vector3 at, float radius, Color c, float life, bool spin, float bright, Transform follow = null)
        {
            var go = new GameObject("SoulSigil");
            go.transform.position = at;
            if (WorldGen.DynRoot) go.transform.SetParent(WorldGen.DynRoot, true);
            var s = go.AddComponent<SoulSigil>();
            s.radius = Mathf.Max(0.1f, radius); s.col = c; s.col2 = Partner(c);
            s.life = Mathf.Max(0.05f, life); s.spin = spin; s.bright = bright;
            s.follow = follow; s.following = follow;
            s.dialMat = SoulFx.NewMat(c * bright, "white");
            s.dialMat.SetTexture("_BaseMap", SoulCircleArt.OuterSmall);
            s.dialMat.SetTexture("_MainTex", SoulCircleArt.OuterSmall);
            s.starMat = SoulFx.NewMat(s.col2 * bright, "white");
            s.starMat.SetTexture("_BaseMap", SoulCircleArt.InnerSmall);
            s.starMat.SetTexture("_MainTex", SoulCircleArt.InnerSmall);
            s.dial = Art.MeshObject("dial", SoulCircleArt.Quad, s.dialMat, go.transform, Vector3.up * 0.035f, false).transform;
            s.star = Art.MeshObject("star", SoulCircleArt.Quad, s.starMat, go.transform, Vector3.up * 0.04f, false).transform;
            s.Apply(0f);
            return s;
        }

        /// The inner star's colour for a circle colour: a third of the way round the hue wheel,
        /// a little lighter.
        public static Color Partner(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            Color p = Color.HSVToRGB(Mathf.Repeat(h + 1f / 3f, 1f), s * 0.85f, Mathf.Min(1f, v * 1.1f));
            p.a = c.a;
            return p;
        }

        void LateUpdate()
        {
            if (following)
            {
                if (!follow) { Destroy(gameObject); return; }
                transform.position = follow.position;
            }
            t += Time.deltaTime;
            if (t >= life) { Destroy(gameObject); return; }
            Apply(t);
        }

        void Apply(float time)
        {
            // Blooms to full size in the first fifth of a second, fades over the last quarter of
            // its life (at most the last second).
            float grow = Mathf.Clamp01(time / 0.2f);
            float fadeLen = Mathf.Min(1f, life * 0.25f);
            float fade = Mathf.Clamp01((life - time) / Mathf.Max(0.01f, fadeLen));
            float sc = radius * Mathf.Lerp(0.6f, 1f, grow);
            dial.localScale = star.localScale = new Vector3(sc, 1f, sc);
            if (spin)
            {
                stepAcc += Time.deltaTime;
                if (stepAcc >= 1f / 15f) { stepAcc = 0f; ang += 2f; }
                dial.localRotation = Quaternion.Euler(0f, ang, 0f);
                star.localRotation = Quaternion.Euler(0f, -ang * 1.5f, 0f);
            }
            float a = fade * Mathf.Max(0.35f, grow);
            dialMat.SetColor("_BaseColor", col * (bright * a));
            starMat.SetColor("_BaseColor", col2 * (bright * a * 0.9f));
        }

        void OnDestroy()
        {
            if (dialMat) Destroy(dialMat);
            if (starMat) Destroy(starMat);
        }
    }
}
