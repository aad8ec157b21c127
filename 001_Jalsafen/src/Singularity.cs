/*
 * Runs a timed vortex effect for a Player owner: Init stores its settings and builds the core,
 * horizon ring and light, and it must run before the first Update, which uses those objects. Each
 * frame Update grows and spins the visuals, sprays inward particles, pulls non-boss enemies toward
 * the centre and damages nearby ones every 0.3 seconds. When the age reaches Life, Collapse hits
 * everything in a wider radius once and destroys the object.
 */
using UnityEngine;

namespace Jalsafen
{
    // A micro event horizon that drags and pins everything around it and ends in a
    // funnel collapse that pops everything it caught.
    public class Singularity : MonoBehaviour
    {
        private Player p; private float t, tick;
        /// <summary>
        /// These defaults apply only until Init overwrites all four settings.
        /// </summary>
        private float Life = 3f, Pull = 8.5f, collapseCoef = 6f, scale = 1f;
        private Color Violet = new Color(0.62f, 0.32f, 1f);
        private Transform core, ring; private Light lt;

        public void Init(Player owner, float life, float pull, float collapse, float size,
                         Color? tint = null)
        {
            p = owner; Life = life; Pull = pull; collapseCoef = collapse; scale = size;
            if (tint != null) Violet = tint.Value;
            // Size scales the whole object, so the visuals and the collapse radius grow together,
            // but the pull and tick ranges are not scaled.
            transform.localScale = Vector3.one * size;

            var cm = new MeshBuilder();
            cm.Blob(Vector3.zero, Vector3.one * 0.9f, 4242, 0.05f, true);
            core = Art.MeshObject("core", cm.Build("bhCore"), Art.UnlitMat("white", new Color(0.02f, 0f, 0.05f)), transform, Vector3.up * 1.4f).transform;
            ring = Art.MeshObject("horizon", AuraFx.RingMesh(32, 1.6f, 0.22f),
                Art.UnlitMat("white", new Color(Violet.r * 1.3f, Violet.g * 1.3f, Violet.b * 1.3f), true, true), transform, Vector3.up * 1.4f).transform;
            lt = new GameObject("light").AddComponent<Light>();
            lt.transform.SetParent(transform, false); lt.transform.localPosition = Vector3.up * 1.6f;
            lt.type = LightType.Point; lt.color = Violet; lt.range = 12f; lt.intensity = 3f;
            Sfx.Play("teleport", 0.9f);
            ImpactFlash.Spawn(transform.position + Vector3.up * 1.4f, Violet, 2.6f, 0.2f, true);
        }

        private void Update()
        {
            float dt = Time.deltaTime; t += dt;
            Vector3 c = transform.position;
            // The visuals ramp up over the first 0.3 seconds: at t = 0.15, grow is 0.5.
            float grow = Mathf.Clamp01(t / 0.3f);
            core.localScale = Vector3.one * (0.4f + grow * 0.8f + Mathf.Sin(t * 20f) * 0.04f);
            ring.localScale = Vector3.one * (grow * (1f + Mathf.Sin(t * 6f) * 0.08f));
            // Floor steps the spin in 12-degree jumps 15 times a second rather than turning
            // smoothly.
            ring.localRotation = Quaternion.Euler(70f, Mathf.Floor(t * 15f) * 12f, 0f);

            // Mouth particles from the rim into the core.
            for (int i = 0; i < 2; i++)
            {
                Vector2 ang = Random.insideUnitCircle.normalized * Random.Range(3f, Pull);
                Vector3 src = c + new Vector3(ang.x, Random.Range(0.2f, 2f), ang.y);
                Fx.Spray(src, (c + Vector3.up * 1.4f - src).normalized,
                    Random.value < 0.5f ? Violet : Art.Hex("e0c8ff"), 1, 9f);
            }

            // Pull — linear falloff, strongest near the throat. Bosses are unaffected.
            foreach (Enemy en in Enemy.Active)
            {
                if (en == null || en.dead || en.isBoss) continue;
                Vector3 to = c - en.Pos; to.y = 0f; float d = to.magnitude;
                // Enemies closer than 0.6 are left alone, so nothing is pushed back and forth
                // across the exact centre.
                if (d > Pull || d < 0.6f) continue;
                // For example, with Pull 8.5 and d 4.25, the strength is (14 × 0.5 + 4) × 8 = 88
                // per second, or 35.2 for a rare enemy.
                en.knockVel += to.normalized * (14f * (1f - d / Pull) + 4f) * dt
                             * (en.rare ? 0.4f : 1f) * 8f;
            }

            // Tick starts at zero, so the first damage pulse fires on the first frame.
            tick -= dt;
            if (tick <= 0f)
            {
                tick = 0.3f;
                Combat.Circle(c, 3.2f, Team.Player, u =>
                    { if (p) p.HitEnemy(u, 0.35f, c - u.Pos, 0f, Element.Arcane, false, 0f, 0f, 0f, 0.5f); });
            }
            if (t >= Life) Collapse(c);
        }

        private void Collapse(Vector3 c)
        {
            ImpactFlash.Spawn(c + Vector3.up * 1.4f, Art.Hex("f0e0ff"), 5f, 0.35f, true);
            Fx.Ring(c + Vector3.up * 0.2f, Violet, 0.6f, 48, 13f);
            Fx.Burst(c + Vector3.up * 1.4f, Violet, 50, 13f, 0.16f, 0.8f, 1.2f);
            Sfx.Play("boom"); PixelCamera.Shake(0.7f); PixelCamera.Punch(0.12f, 0.4f);
            Juice.SlowMo(0.25f, 0.3f);
            // Collapse hits in a radius of 5.5 × scale along the direction away from the centre,
            // and nothing is hit if the owner is gone.
            if (p) Combat.Circle(c, 5.5f * scale, Team.Player, u =>
                p.HitEnemy(u, collapseCoef, u.Pos - c, 14f, Element.Arcane, false, 0.1f, 0.8f, 0f, 0f, 0f, 3f));
            // Destroying the object here means Collapse runs only once.
            Destroy(gameObject);
        }
    }
}
