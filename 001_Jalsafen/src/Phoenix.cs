/*
 * Spawns and flies a phoenix projectile. Cast builds the object from the caster's Affinity,
 * assembles a bird model from lazily cached static meshes and fires the launch effects. Update
 * then flies it along an eased, weaving path from start to start + dir * range. It damages
 * player-team targets under it once per pass and drops damaging ground pools along the way. When a
 * leg ends, Burst detonates at its endpoint; tier 4 or higher adds a shorter return leg, otherwise
 * the body hides and the object is destroyed 0.6 s later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public class Phoenix : MonoBehaviour
    {
        /// <summary>
        /// Units already damaged on the current leg; HashSet.Add returning false limits each unit
        /// to one hit per pass, and the set is cleared when the return leg starts.
        /// </summary>
        HashSet<Unit> hit = new HashSet<Unit>();
        Player p;
        Affinity a;
        Vector3 dir, start;
        /// <summary>
        /// t is elapsed time on the current leg and dur its length in seconds; trailAcc sums ground
        /// distance since the last pool was dropped.
        /// </summary>
        float t, dur, range, trailAcc;
        bool returning, finished;
        Transform wingL, wingR, body;
        Light glow;
        Vector3 lastTrail;
        static Mesh phxBody, phxBeak;

        public static void Cast(Player p, Vector3 dir)
        {
            // Flattening keeps the flight on the ground plane; an aim with squared length under
            // 0.01 falls back to the player's facing before normalizing.
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.Normalize();
            var go = new GameObject("Phoenix");
            var ph = go.AddComponent<Phoenix>();
            ph.p = p; ph.a = Affinity.For(p); ph.dir = dir;
            ph.start = p.Pos + dir * 0.8f;
            // Range grows with tier: 24 at tier 0, 25.8 at tier 2 and 27.6 at tier 4; Lerp clamps,
            // so higher tiers stay at 27.6.
            ph.range = 24f * Mathf.Lerp(1f, 1.15f, ph.a.tier / 4f);
            ph.dur = 1.35f;
            go.transform.position = ph.start + Vector3.up * 1.4f;
            go.transform.rotation = Quaternion.LookRotation(dir);
            ph.lastTrail = ph.start;
            ph.Build();
            var origin = p.Pos + Vector3.up * 1.2f;
            ImpactFlash.Spawn(origin + dir * 0.8f, ph.a.glow, 2.2f * ph.a.size, 0.22f, true);
            Fx.Ring(p.Pos + Vector3.up * 0.1f, ph.a.glow, 0.6f, 28, 7f, true, 0.16f);
            Fx.Glow(origin, ph.a.core, 26, 0.8f, 3f, 0.14f, 0.9f);
            Sfx.Play("roar", 0.55f, 0.1f);
            Sfx.Play("charge", 0.7f, 0.08f);
            PixelCamera.Punch(0.08f, 0.35f);
        }

        /// <summary>
        /// Only materials made through FxArt are added here and destroyed with the phoenix; the
        /// Art.UnlitMat fallback materials are not tracked.
        /// </summary>
        readonly List<Material> owned = new List<Material>();
        static readonly Mesh[] phxCrest = new Mesh[3], phxTail = new Mesh[5], phxWing = new Mesh[2];

        void OnDestroy()
        {
            foreach (var m in owned) if (m) Destroy(m);
        }

        void Build()
        {
            float s = 1.25f * a.size;
            Material mat, wing0, dark;
            if (FxArt.Ready)
            {
                mat = FxArt.Shell(a.glow, 0.55f, 1.3f, 1.9f, 0.9f);
                wing0 = FxArt.Mat(FxArt.Feather, true, 4f, 0.8f, 1.8f, 1.1f, 0f, 0f, false);
                wing0.SetColor("_BaseColor", new Color(a.glow.r, a.glow.g, a.glow.b, 1f));
                dark = FxArt.Shell(a.deep, 0.35f, 1.4f, 1.5f, 0.6f);
                owned.Add(mat); owned.Add(wing0); owned.Add(dark);
            }
            else
            {
                mat = Art.UnlitMat("white", Affinity.Hdr(a.core, 1.6f));
                wing0 = Art.UnlitMat("white", new Color(a.glow.r * 0.95f, a.glow.g * 0.95f, a.glow.b * 0.95f, 1f), true, true, false);
                dark = Art.UnlitMat("white", new Color(a.deep.r * 0.8f, a.deep.g * 0.8f, a.deep.b * 0.8f, 1f), true, true, false);
            }
            Material accent = wing0;
            if (FxArt.Ready) { accent = FxArt.Shell(a.glow, 0.4f, 1.4f, 1.7f, 0.8f); owned.Add(accent); }

            // Bird-style frame: horizontal body, head forward (+Z), long tail and angled wings
            body = new GameObject("body").transform;
            body.SetParent(transform, false);
            body.localScale = Vector3.one * s;

            if (!phxBody)
            {
                var bb = new MeshBuilder();
                bb.Blob(new Vector3(0, 0.00f, 0.00f), new Vector3(0.32f, 0.30f, 0.75f), 911, 0.08f);
                bb.Blob(new Vector3(0, 0.16f, 0.62f), new Vector3(0.20f, 0.20f, 0.24f), 912, 0.05f);
                phxBody = bb.Build("phxBody");
                var bk = new MeshBuilder { xf = Matrix4x4.TRS(new Vector3(0f, 0.14f, 0.86f), Quaternion.Euler(90f, 0f, 0f), Vector3.one) };
                bk.Prism(Vector3.zero, 0.08f, 0f, 0.22f, 4);
                phxBeak = bk.Build("phxBeak");
            }
            Art.MeshObject("core", phxBody, mat, body, Vector3.zero);
            Art.MeshObject("beak", phxBeak, accent, body, Vector3.zero);
            for (int i = 0; i < 3; i++)
            {
                if (!phxCrest[i])
                {
                    var cr = new MeshBuilder();
                    cr.Box(Vector3.zero, new Vector3(0.04f, 0.04f, 0.34f - i * 0.06f));
                    phxCrest[i] = cr.Build("phxCrest" + i);
                }
                var crest = Art.MeshObject("crest", phxCrest[i], accent, body, new Vector3((i - 1) * 0.07f, 0.36f, 0.50f));
                crest.transform.localRotation = Quaternion.Euler(-35f - i * 6f, (i - 1) * 12f, 0);
            }

            wingL = Wing(-1, wing0, s);
            wingR = Wing(1, wing0, s);
            for (int i = 0; i < 5; i++)
            {
                if (!phxTail[i])
                {
                    var tt = new MeshBuilder();
                    // Outer feathers are shortest and the middle one longest: i = 0 or 4 gives
                    // 1.1, i = 1 or 3 gives 1.45, i = 2 gives 1.8; centering the box at -lt/2
                    // makes each feather extend backward from its pivot.
                    float lt = 1.1f + (2 - Mathf.Abs(i - 2)) * 0.35f;
                    tt.Box(new Vector3(0f, 0f, -lt / 2f), new Vector3(0.06f, 0.03f, lt));
                    phxTail[i] = tt.Build("phxTail" + i);
                }
                var tail = Art.MeshObject("tail", phxTail[i], i == 2 ? accent : dark, body, new Vector3(0f, -0.02f, -0.6f));
                tail.transform.localRotation = Quaternion.Euler(4f, (i - 2) * 11f, 0);
            }

            // neon wing tips and a dark tail trail
            foreach (var wt in new[] { wingL.Find("tip"), wingR.Find("tip") })
                if (wt) p.NeonTrail(wt.gameObject, a.glow, 0.32f * a.size, 0.35f);
            var tipEnd = new GameObject("tailTip").transform;
            tipEnd.SetParent(body, false);
            tipEnd.localPosition = new Vector3(0f, 0f, -2.0f);
            p.NeonTrail(tipEnd.gameObject, a.deep, 0.55f * a.size, 0.5f);

            // The light hangs off the root rather than body, so it keeps shining after body is
            // hidden at the end, until the delayed Destroy runs.
            glow = new GameObject("light").AddComponent<Light>();
            glow.transform.SetParent(transform, false);
            glow.type = LightType.Point; glow.color = a.glow; glow.range = 9f * a.size; glow.intensity = 3.2f;
            glow.shadows = LightShadows.None;
        }

        Transform Wing(int side, Material m, float s)
        {
            var go = new GameObject(side < 0 ? "wingL" : "wingR");
            var b = go.transform; b.SetParent(body, false);
            b.localPosition = new Vector3(0.18f * side, 0.08f, 0.15f);
            // Left and right wings are mirrored geometry, so each side has its own cached mesh
            // slot.
            int wi = side >= 0 ? 1 : 0;
            if (!phxWing[wi])
            {
                var wg = new MeshBuilder();
                var r0 = new Vector3(0f, 0f, 0.2f); var r1 = new Vector3(1.6f * side, 0.1f, -0.25f);
                var r2 = new Vector3(2.1f * side, 0.05f, -0.75f); var r3 = new Vector3(0.2f * side, 0f, -0.45f);
                var u0 = new Vector2(0, 1); var u1 = new Vector2(0.78f, 1); var u2 = new Vector2(1, 0.2f); var u3 = new Vector2(0.05f, 0);
                // Each quad is added twice with reversed vertex order so the flat wing renders
                // from both faces.
                wg.QuadUV(r0, r1, r2, r3, u0, u1, u2, u3);
                wg.QuadUV(r3, r2, r1, r0, u3, u2, u1, u0);
                var r4 = new Vector3(1.1f * side, 0.02f, -0.55f); var r5 = new Vector3(0.6f * side, 0f, -0.85f);
                var v0 = new Vector2(0, 0.9f); var v1 = new Vector2(1, 0.9f); var v2 = new Vector2(0.62f, 0f); var v3 = new Vector2(0.28f, 0f);
                wg.QuadUV(r3, r2, r4, r5, v0, v1, v2, v3);
                wg.QuadUV(r5, r4, r2, r3, v3, v2, v1, v0);
                phxWing[wi] = wg.Build("phxWing" + side);
            }
            Art.MeshObject("wing", phxWing[wi], m, b, Vector3.zero);
            var tip = new GameObject("tip").transform;
            tip.SetParent(b, false);
            // The tip sits at r2, the outermost wing vertex, so the neon trail attached to it
            // follows the wing tip.
            tip.localPosition = new Vector3(2.1f * side, 0.05f, -0.75f);
            return go.transform;
        }

        void Update()
        {
            if (finished) return;
            float dt = Time.deltaTime;
            t += dt;
            float f = Mathf.Clamp01(t / dur);
            Vector3 from = returning ? start + dir * range : start;
            Vector3 to = returning ? start : start + dir * range;
            var right = Vector3.Cross(Vector3.up, dir);
            // Ease-out: xf = 1 - (1 - f)^1.6, so at f = 0.5 the bird is already about 67% along;
            // the sine weave reaches 0.6 units sideways and returns to zero at both ends.
            float xf = 1f - Mathf.Pow(1f - f, 1.6f);
            Vector3 pos = Vector3.Lerp(from, to, xf) + right * Mathf.Sin(f * Mathf.PI * 2f) * 0.6f;
            // Outbound, height rises from 1.3 to 3.6 over the first 14% of the leg, dives back to
            // 1.25 by f = 0.36 and then holds there with a small sin(3*pi*f) ripple; the return
            // leg arcs from 1.6 up to 2.4 at mid-leg and back.
            float flyY = returning ? (1.6f + Mathf.Sin(f * Mathf.PI) * 0.8f) :
                (f < 0.14f ? Mathf.Lerp(1.3f, 3.6f, Mathf.SmoothStep(0f, 1f, f / 0.14f)) :
                 Mathf.Lerp(3.6f, 1.25f, Mathf.SmoothStep(0f, 1f, (f - 0.14f) / 0.22f)) + Mathf.Sin(f * Mathf.PI * 3f) * 0.2f);
            var prev = transform.position;
            transform.position = pos + Vector3.up * flyY;
            var delta = transform.position - prev;
            // Facing follows actual movement since the last frame, so the weave and height changes
            // tilt the model; when it barely moved, it faces along the leg.
            var face = delta.sqrMagnitude > 0.0001f ? delta.normalized : (returning ? -dir : dir);
            transform.rotation = Quaternion.LookRotation(face) * Quaternion.Euler(0f, 0f, -Mathf.Cos(f * Mathf.PI * 2f) * 18f);
            // Flooring Time.time to 1/15 s steps makes the wing flap snap between discrete poses.
            float wing = Mathf.Sin(Mathf.Floor(Time.time * 15f) / 15f * 18f);
            if (wingL) wingL.localRotation = Quaternion.Euler(0f, 0f, wing * 38f);
            if (wingR) wingR.localRotation = Quaternion.Euler(0f, 0f, -wing * 38f);
            if (glow) glow.intensity = 4.2f + Mathf.Sin(t * 30f) * 0.8f;
            if (Random.value < 0.8f)
                Fx.Glow(transform.position + Random.insideUnitSphere * 0.5f * a.size, Random.value < 0.5f ? a.core : a.glow, 1, 0.1f, 0.4f, 0.12f, 0.6f);
            if (a.el == Element.Fire && Random.value < 0.6f) Fx.Fire(transform.position, 1, 0.4f, 0.9f, 0.22f);
            if (a.el == Element.Frost && Random.value < 0.4f) Fx.Frost(transform.position, 1, 0.4f);

            // Hits test the ground-level pos, not the raised transform, so flight height does not
            // change who is struck.
            Combat.Circle(pos, 2.3f * a.size, Team.Player, hitU =>
            {
                if (!hit.Add(hitU)) return;
                bool fr = a.el == Element.Frost; bool wt = a.el == Element.Water;
                p.HitEnemy(hitU, 3.4f * a.power, hitU.Pos - pos, 7f, a.el, false, 0.05f, a.storm ? 0.5f : 0f,
                    fr ? 0.9f : 0f, (wt || fr) ? 0.5f : 0f, (wt || fr) ? 2f : 0f, 0, 0, true);
                // Water keeps wetT at least 4 s without shortening a longer one; ghost casters
                // skip it.
                if (wt && !p.ghost) hitU.wetT = Mathf.Max(hitU.wetT, 4f);
                ImpactFlash.Spawn(hitU.Pos + Vector3.up * hitU.height * 0.6f, a.glow, 1.3f, 0.12f, false);
                Fx.Burst(hitU.Pos + Vector3.up * hitU.height * 0.6f, a.glow, 10, 7f, 0.12f, 0.4f, 0.8f);
                if (a.storm) Bolt.Spawn(this.transform.position, hitU.Pos + Vector3.up, 0.18f, 0.18f);
            });
            // After more than 1.5 units of travel a pool is dropped and the count restarts at
            // zero, discarding the overshoot.
            trailAcc += (pos - lastTrail).magnitude;
            lastTrail = pos;
            if (trailAcc > 1.5f)
            {
                trailAcc = 0;
                float tdmg = p.WeaponDamage * p.DmgMul;
                // Pool damage is WeaponDamage * DmgMul * 0.9 * power and it lasts 4 + 0.6 * tier
                // seconds; the check covers no pool being returned.
                var pool = GroundField.Spawn(pos, 1.25f * a.size, tdmg * 0.9f * a.power, 4f + a.tier * 0.6f, a.el, Team.Player, p, false, true);
                if (pool) { pool.Tint(a.deep); TrailFx.Attach(pool.gameObject, a, p); }
                Fx.Ring(pos + Vector3.up * 0.05f, a.deep, 0.4f, 10, 2.5f, false, 0.1f);
            }

            // An outbound leg at tier 4 or higher turns around with t reset, a shorter 1.1 s leg
            // and a cleared hit set, so the return can strike the same units again; otherwise the
            // effect ends.
            if (f >= 1f)
            {
                Burst(returning ? start : start + dir * range);
                if (!returning && a.tier >= 4) { returning = true; t = 0; dur = 1.1f; hit.Clear(); }
                else { finished = true; Destroy(gameObject, 0.6f); if (body) body.gameObject.SetActive(false); }
            }
        }

        /// <summary>
        /// Explosion radius is 4 * size; these hits ignore the hit set, so units struck in flight
        /// are struck again here.
        /// </summary>
        void Burst(Vector3 c)
        {
            float r = 4f * a.size;
            ImpactFlash.Spawn(c + Vector3.up, a.core, 3.6f * a.size, 0.3f, true);
            Fx.Ring(c + Vector3.up * 0.1f, a.glow, r * 0.5f, 40, 10f, true, 0.18f);
            Fx.Burst(c + Vector3.up, a.glow, 40, 12f, 0.16f, 0.7f, 1.2f);
            Fx.Glow(c, a.core, 30, r * 0.6f, 3f, 0.14f, 1.2f);
            Sfx.Play("boom", 0.8f, 0.1f); PixelCamera.Shake(0.4f);
            Combat.Circle(c, r, Team.Player, hitU => p.HitEnemy(hitU, 2.4f * a.power, hitU.Pos - c, 9f, a.el, false, 0.06f, a.storm ? 0.6f : 0f, a.el == Element.Frost ? 1.2f : 0f, 0, 0, 3f, 0, true));
            // Storm chains bolts to at most 6 live enemies within twice the burst radius, taken in
            // Enemy.Active order.
            if (a.storm)
            {
                int n = 0;
                foreach (var e in Enemy.Active)
                {
                    if (e == null || e.dead || (e.Pos - c).magnitude > r * 2) continue;
                    Bolt.Spawn(c + Vector3.up * 2, e.Pos + Vector3.up, 0.22f, 0.25f);
                    p.HitEnemy(e, 1.2f * a.power, e.Pos - c, 3f, Element.Arcane, false, 0, 0.4f, 0, 0, 0, 3f, 0, true);
                    n++; if (n >= 6) break;
                }
            }
        }
    }
}
