/*
 * Raises a translucent amber block with a sleeping creature inside out of the ground, makes it
 * shake and glow more as its release time nears, and on release swaps it for a live, tougher
 * enemy. Spawn builds the object and its meshes and starts the block flattened. Update only
 * animates from rise and releaseAt. Release must be called from outside, since nothing here calls
 * it when releaseAt passes.
 */
using UnityEngine;

namespace Jalsafen
{
    // Amber fossil: a dormant enemy sealed in a block of sap. It warms up
    // until released, then whatever is inside wakes up angry.
    public class AmberFossil : MonoBehaviour
    {
        public EnemyKind Kind => kind;
        EnemyKind kind;
        /// <summary>
        /// Compared with Time.time in Update only to drive the warm-up look; reaching it does not
        /// release the fossil by itself.
        /// </summary>
        public float releaseAt;          // Time.time
        public bool released;
        /// <summary>
        /// When set, Release still plays every effect but returns null before spawning an enemy.
        /// </summary>
        public bool visualOnly;

        /// <summary>
        /// Parent of both meshes; Update drives its y scale from 0.01 to 1 and wobbles x and z.
        /// </summary>
        Transform block;                 // scaled up out of the ground on spawn
        Material glow;
        /// <summary>
        /// Growth progress from 0 to 1; at 2.5 per second it reaches 1 after 0.4 s.
        /// </summary>
        float rise;

        public static AmberFossil Spawn(Vector3 p, EnemyKind kind, float delay)
        {
            var go = new GameObject("AmberFossil");
            go.transform.position = p;
            var f = go.AddComponent<AmberFossil>();
            f.kind = kind;
            f.releaseAt = Time.time + delay;

            f.block = new GameObject("block").transform;
            f.block.SetParent(go.transform, false);
            var gm = new MeshBuilder();
            gm.Sub(3);
            const int seg = 6;
            var L = new Vector3(-0.45f, 0.75f, -0.5f).normalized;
            // Each entry is (height, radius), so the block is a six-sided shell that narrows to a
            // point at height 3.7.
            Vector2[] prof = { new Vector2(0f, 1.5f), new Vector2(2.2f, 1.6f), new Vector2(3.2f, 1.0f), new Vector2(3.7f, 0f) };
            for (int i = 0; i + 1 < prof.Length; i++)
            for (int j = 0; j < seg; j++)
            {
                // Each ring is turned half a segment further than the one below, so facets
                // stagger; for ring 1 and j = 0, a0 is 0.5/6 of a turn, or 30 degrees.
                float a0 = (j + i * 0.5f) / seg * Mathf.PI * 2f, a1 = (j + 1 + i * 0.5f) / seg * Mathf.PI * 2f;
                float a2 = (j + (i + 1) * 0.5f) / seg * Mathf.PI * 2f, a3 = (j + 1 + (i + 1) * 0.5f) / seg * Mathf.PI * 2f;
                var p0 = new Vector3(Mathf.Cos(a0) * prof[i].y, prof[i].x, Mathf.Sin(a0) * prof[i].y);
                var p1 = new Vector3(Mathf.Cos(a1) * prof[i].y, prof[i].x, Mathf.Sin(a1) * prof[i].y);
                var p2 = new Vector3(Mathf.Cos(a2) * prof[i + 1].y, prof[i + 1].x, Mathf.Sin(a2) * prof[i + 1].y);
                var p3 = new Vector3(Mathf.Cos(a3) * prof[i + 1].y, prof[i + 1].x, Mathf.Sin(a3) * prof[i + 1].y);
                void Face(Vector3 a, Vector3 b, Vector3 c)
                {
                    // four amber shades picked by how the face turns to the light
                    float lit = Vector3.Dot(Vector3.Cross(b - a, c - a).normalized, L) * 0.5f + 0.5f;
                    gm.Sub(lit < 0.30f ? 0 : lit < 0.55f ? 1 : lit < 0.78f ? 2 : 3);
                    gm.Tri(a, b, c);
                }
                // The top profile point has zero radius, so p2 and p3 meet at the apex and a
                // single triangle closes each segment.
                if (prof[i + 1].y < 0.001f) Face(p0, p2, p1);
                else { Face(p0, p2, p3); Face(p0, p3, p1); }
            }
            // The four materials line up with sub-meshes 0 to 3, darkest to lightest, each about
            // half transparent.
            Art.MeshObject("amber", gm.Build("thawBlock"), new[]
            {
                Art.UnlitMat("white", new Color(0.62f, 0.26f, 0.03f, 0.55f), true, false, false),
                Art.UnlitMat("white", new Color(0.86f, 0.44f, 0.06f, 0.55f), true, false, false),
                Art.UnlitMat("white", new Color(1.00f, 0.66f, 0.16f, 0.50f), true, false, false),
                Art.UnlitMat("white", new Color(1.00f, 0.86f, 0.50f, 0.50f), true, false, false),
            }, f.block, Vector3.zero, false);
            var gs = new MeshBuilder().Tex(32);
            gs.Sub(0);
            gs.Blob(new Vector3(0, 1.3f, 0), new Vector3(0.9f, 1.1f, 0.7f), 7401, 0.2f, false);   // body, curled
            gs.Blob(new Vector3(0, 2.4f, 0.2f), new Vector3(0.5f, 0.45f, 0.45f), 7402, 0.15f, false);
            for (int e = -1; e <= 1; e += 2)
                gs.Box(new Vector3(e * 0.35f, 2.8f, 0.1f), new Vector3(0.12f, 0.5f, 0.12f), Quaternion.Euler(0, 0, e * -25f)); // horns
            gs.Sub(1);
            for (int e = -1; e <= 1; e += 2)
                gs.Box(new Vector3(e * 0.16f, 2.45f, 0.62f), new Vector3(0.12f, 0.06f, 0.04f));      // sleeping eyes
            // A copy per fossil, because Update changes its emission and that must not reach other
            // fossils.
            f.glow = new Material(Art.Mat("white", Art.Hex("ffb040"), new Color(0.5f, 0.2f, 0.02f), 0.05f));
            Art.MeshObject("shape", gs.Build("thawShape"), new[]
            {
                Art.Mat("white", Art.Hex("2a1206"), null, 0.05f),
                f.glow,
            }, f.block, Vector3.zero, false);
            // Starts almost flat so the eased rise in Update can grow it to full height.
            f.block.localScale = new Vector3(1, 0.01f, 1);

            Fx.Dust(p, 12, 4f, Game.CurrentMapDust);
            Sfx.PlayAt("thud", p, 0.5f, 0.08f);
            return f;
        }

        // Returns the thawed enemy (null if visual only).
        public Enemy Release(Player p)
        {
            released = true;
            var at = transform.position;
            ImpactFlash.Spawn(at + Vector3.up * 2f, Art.Hex("ffc060"), 2.6f, 0.20f);
            Fx.Burst(at + Vector3.up * 1.8f, Art.Hex("ffb040"), 34, 8f, 0.16f, 0.8f, 0.6f);
            Sfx.PlayAt("ice", at, 0.8f, 0.08f);
            Sfx.PlayAt("roar", at, 0.5f, 0.08f);
            if (visualOnly) return null;
            // The fourth argument is true about 30% of the time. The spawn can fail, and the enemy
            // changes below only run when it succeeds.
            Enemy e = Enemy.Spawn(kind, World.Resolve(at, 1f), p.level, Random.value < 0.3f);
            if (e)
            {
                // Max health goes up 30% and health is refilled to it, so 100 becomes 130 and the
                // enemy starts full.
                e.maxHp *= 1.3f;
            e.hp = e.maxHp;
                e.displayName = "Thawed " + e.displayName;
                e.SetGlow(new Color(0.6f, 0.26f, 0.03f));
                e.Aggro();
                Hud.Float(at + Vector3.up * 3.6f, "THAWED!", Art.Hex("ffb040"), 1f);
            }
            // Removed 0.05 s later so the block is still seen for a moment alongside the burst.
            Destroy(gameObject, 0.05f);  // block lingers one beat
            return e;
        }

        void Update()
        {
            // grow out of the ground on spawn
            rise = Mathf.Min(1f, rise + Time.deltaTime * 2.5f);
            // Ease-out cubic: at rise 0.5, e is 1 - 0.125 = 0.875, so the block grows fast and
            // then settles.
            float e = 1f - Mathf.Pow(1f - rise, 3f);
            float left = releaseAt - Time.time;
            // Stays 0 while more than 3 s remain, climbs to 1 at releaseAt and stays 1 afterwards;
            // with 1.5 s left it is 0.5.
            float warm = Mathf.Clamp01(1f - left / 3f);
            if (block) block.localScale = new Vector3(
                1f + Mathf.Sin(Time.time * 30f) * 0.02f * warm,   // shaking as it nears release
                Mathf.Max(0.01f, e), 1f + Mathf.Sin(Time.time * 27f) * 0.02f * warm);
            // Emission runs from 0.3 to 1.9 times the base orange as warm goes from 0 to 1.
            if (glow) glow.SetColor("_EmissionColor", new Color(2.4f, 1.0f, 0.15f) * (0.3f + warm * 1.6f));
            // Sparks only in the last 1.8 s (warm above 0.4), with a per-frame chance of warm / 2,
            // so at most 50%.
            if (warm > 0.4f && Random.value < warm * 0.5f)
                Fx.Burst(transform.position + new Vector3(Random.Range(-1.4f, 1.4f), Random.Range(0.4f, 3.4f), Random.Range(-1.4f, 1.4f)),
                    Art.Hex("ffc060"), 1, 2f, 0.08f, 0.3f, 0.6f);
        }
    }
}
