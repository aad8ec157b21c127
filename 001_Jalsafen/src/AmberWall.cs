using UnityEngine;

namespace Jalsafen
{
    // AMBER — a short-lived wall that rises out of the ground. Anyone already
    // inside is MOVED, never sealed in.
    // Hostile as a prop: damageable by anything. Fire melts it, because an
    // untouchable wall would end the arena.
    public class AmberWall : Unit
    {
        float life, rise;  // rise = grown fraction, 0..1
        Transform model;

        const float R = 0.95f;

        public static AmberWall Spawn(Vector3 p, Unit owner, float life)
        {
            var go = new GameObject("AmberWall");
            go.transform.position = new Vector3(p.x, 0f, p.z);
            var g = go.AddComponent<AmberWall>();
            g.team = Team.Enemy; g.isProp = true; g.level = owner.level;
            // Hit points scale with the owner: 1.2 percent of max HP, so a 5000 HP owner makes a
            // 60 HP wall.
            g.maxHp = g.hp = owner.maxHp * 0.012f;
            g.radius = R; g.height = 3f; g.life = life; g.displayName = "Amber";
            var vis = new GameObject("Visual").transform; vis.SetParent(go.transform, false);
            g.visual = vis;
            g.model = new GameObject("block").transform; g.model.SetParent(vis, false);
            var mb = new MeshBuilder();
            GemFacets(mb, new[]
            {
                new Vector2(0f, .99750f), new Vector2(2.2f, .9025f),
                new Vector2(3.0f, .38f), new Vector2(3.3f, 0f),
            }, 6);
            var solid = Art.UnlitMat("white", new Color(.62f, .26f, .03f, .75f), true, false, false);
            var deep = Art.UnlitMat("white", new Color(.86f, .44f, .06f, .75f), true, false, false);
            var top = Art.UnlitMat("white", new Color(1f, .66f, .16f, .70f), true, false, false);
            var high = Art.UnlitMat("white", new Color(1f, .86f, .50f, .70f), true, false, false);
            // One object, four shades of amber, picked per facet by its lighting.
            Art.MeshObject("amber", mb.Build("amberWall"), new[] { solid, deep, top, high }, g.model, Vector3.zero, false);
            g.model.localRotation = Quaternion.Euler(0f, Random.value * 360f, 0f);
            // Starts almost flat; Update grows the height from this scale.
            g.model.localScale = new Vector3(1f, .01f, 1f);
            g.CacheRenderers();
            Fx.Burst(p + Vector3.up * 0.3f, Art.Hex("ffb040"), 10, 4f, .12f, .4f, 0.6f);
            return g;
        }

        // A faceted dome/column: radial rings (x = height, y = radius), two
        // triangles per wedge per ring pair, a ring of radius 0 collapsing the
        // wedge to its tip. Shading keys come from the light — steep faces
        // slide into the darker keys.
        static void GemFacets(MeshBuilder mb, Vector2[] rings, int seg)
        {
            Vector3 L = new Vector3(-.45f, .75f, -.5f).normalized;
            mb.Sub(3);
            for (int r = 0; r + 1 < rings.Length; r++)
                for (int i = 0; i < seg; i++)
                {
                    // HALF-STEP TWIST: each ring is offset half a wedge from the last.
                    float a0 = (i + r * .5f) * Mathf.PI * 2f / seg;
                    float a1 = (i + 1 + r * .5f) * Mathf.PI * 2f / seg;
                    float b0 = (i + (r + 1) * .5f) * Mathf.PI * 2f / seg;
                    float b1 = (i + 1 + (r + 1) * .5f) * Mathf.PI * 2f / seg;
                    Vector3 A = new Vector3(Mathf.Cos(a0) * rings[r].y, rings[r].x, Mathf.Sin(a0) * rings[r].y);
                    Vector3 Bq = new Vector3(Mathf.Cos(a1) * rings[r].y, rings[r].x, Mathf.Sin(a1) * rings[r].y);
                    Vector3 C = new Vector3(Mathf.Cos(b0) * rings[r + 1].y, rings[r + 1].x, Mathf.Sin(b0) * rings[r + 1].y);
                    Vector3 D = new Vector3(Mathf.Cos(b1) * rings[r + 1].y, rings[r + 1].x, Mathf.Sin(b1) * rings[r + 1].y);
                    // One wedge = two triangles (A-C-D, A-D-B); each triangle
                    // keys on its own normal.
                    System.Action<Vector3, Vector3, Vector3> tri = (p, q, rr) =>
                    {
                        float s = Vector3.Dot(Vector3.Cross(q - p, rr - p).normalized, L) * .5f + .5f;
                        mb.Sub(s < .3f ? 0 : s < .55f ? 1 : s < .78f ? 2 : 3);
                        mb.Tri(p, q, rr);
                    };
                    // A ring of radius 0 collapses D onto C, so one triangle is enough there.
                    if (rings[r + 1].y < 1e-3f) tri(A, C, Bq);
                    else { tri(A, C, D); tri(A, D, Bq); }
                }
        }

        public override bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source)) return false;
            if (h.element == Element.Fire && !dead)
            {
                // Fire melts it whole in one hit.
                h.amount = hp + 1f;
                Fx.Fire(Pos + Vector3.up * 1f, 10, R, 1.6f, .2f);
            }
            return base.Damage(h);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            TickStatus(dt);
            if (dead) return;
            // Rise goes from 0 to 1 in 0.2 seconds, eased by a cubic ease-out.
            rise = Mathf.Min(1f, rise + dt * 5f);
            float e = 1f - Mathf.Pow(1f - rise, 3f);
            // Over the last 0.5 seconds of life the height shrinks linearly to the 0.01 floor.
            if (model) model.localScale = new Vector3(1f, Mathf.Max(.01f, e * (life < .5f ? life * 2f : 1f)), 1f);
            life -= dt;
            // Timed expiry runs Die with no killer, so the wall is destroyed without credit.
            if (life <= 0f) { hp = 0f; dead = true; Die(null); return; }
            // A player caught inside the wall is pushed out to its edge.
            Player p = Player.I;
            if (p && !p.dead)
            {
                Vector3 pd = p.Pos - Pos; pd.y = 0f;
                float rr = R + p.radius;
                if (pd.sqrMagnitude < rr * rr)
                {
                    // A player standing exactly at the centre is pushed along +Z, so normalizing
                    // zero never happens.
                    Vector3 awayDir = pd.sqrMagnitude > 1e-4f ? pd.normalized : Vector3.forward;
                    // World.Resolve keeps the pushed position valid for the player's radius
                    // instead of placing them into other geometry.
                    p.transform.position = World.Resolve(Pos + awayDir * rr, p.radius);
                }
            }
        }

        protected override void Die(Unit killer)
        {
            Fx.Burst(Pos + Vector3.up * 1.4f, Art.Hex("ffb040"), 18, 5f, .14f, .6f, .6f);
            Sfx.PlayAt("ice", Pos, 0.6f);
            Destroy(gameObject);
        }
    }
}
