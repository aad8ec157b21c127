/*
 * Hooks for the amber powers. OnHit spills honey, and OnKill releases a royal bee, when the player
 * has the matching power. CaramelBurn deals fire damage around a point. AmberSeal is a coroutine
 * that roots and shields the player for two seconds, then releases a large radial blast. The burn
 * queue and the honey cooldown live in static fields that every caller shares.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class AmberMythics
    {
        static readonly Color Gold  = new Color(1f, .78f, .30f);
        static readonly Color Cream = new Color(1f, .95f, .82f);
        /// <summary>
        /// Shared honey cooldown, stored as an absolute Time.time. It is one value for all players
        /// and units, so hits within 0.35 s of the last spill spawn nothing.
        /// </summary>
        static float jellyCd;
        public static void OnHit(Player p, Unit u, float dmg, bool crit)
        {
            if (!p || !u) return;
            if (p.Has(Power.RoyalJellyFang) && Time.time > jellyCd && !u.dead)
            {
                jellyCd = Time.time + 0.35f;
                // Honey is spilled on the ground plane under the unit, ignoring the unit's height.
                Vector3 c = u.Pos; c.y = 0;
                WorldGen.SpillHoney(c, 1.7f, 4f);
                Fx.Burst(c + Vector3.up * 0.6f, Gold, 6, 3.0f, 0.09f, 0.35f, 0.6f);
            }
        }
        public static void OnKill(Player p, Unit u)
        {
            if (!p || !u) return;
            if (p.Has(Power.HivequeenCrown)) RoyalBee.Release(p, u.Pos);
        }

        static bool burning;
        static readonly List<Vector4> queued = new List<Vector4>(); // pending AoEs from re-entrant calls (e.g. a kill during a burn)
        // Burns started while another burn runs are queued and resolved afterwards, at most 64 of them.
        public static void CaramelBurn(Vector3 c, float r)
        {
            Player p = Player.I;
            if (!p || !p.Has(Power.RoyalJellyFang)) return;
            // While a burn is running, a nested call only records the centre and radius in a
            // Vector4, with w holding the radius. Once 64 entries are pending, further burns are
            // dropped.
            if (burning) { if (queued.Count < 64) queued.Add(new Vector4(c.x, c.y, c.z, r)); return; }
            burning = true;
            try
            {
                Burn(p, c, r);
                // Count is read on every pass, so burns queued by kills inside these Burn calls
                // are resolved here too, still capped at 64. The finally block resets the flag and
                // the queue even if a Burn throws.
                for (int i = 0; i < queued.Count && i < 64; i++) { Vector4 q = queued[i]; Burn(p, new Vector3(q.x, q.y, q.z), q.w); }
            }
            finally { burning = false; queued.Clear(); }
        }
        static void Burn(Player p, Vector3 c, float r)
        {
            // Example: WeaponDamage 10 gives an 8-damage fire hit plus 1.2 burn per second for 2
            // s.
            float dmg = p.WeaponDamage * 0.8f;
            // Loops over a ToArray snapshot, so the loop is unaffected if Damage changes Unit.All.
            foreach (Unit u in Unit.All.ToArray())
            {
                if (!u || u.dead || u.team != Team.Enemy || u.isProp) continue;
                Vector3 d = u.Pos - c; d.y = 0;
                // Range is horizontal and measured to the unit's edge, so a unit of radius 0.5 is
                // hit up to r + 0.5 from the centre.
                if (d.magnitude > r + u.radius) continue;
                u.Damage(new Hit { amount = dmg, source = p, dir = d, element = Element.Fire, burnDps = dmg * 0.15f, burnDur = 2f, sfx = "" });
            }
            Fx.Fire(c + Vector3.up * 0.2f, 8, r, 1.4f, 0.2f);
        }
        public static IEnumerator AmberSeal(Player p)
        {
            // Max keeps any longer invulnerability or root already active. Invulnerability
            // outlasts the 2 s channel by 0.2 s.
            p.invuln = Mathf.Max(p.invuln, 2.2f);
            p.rootT = Mathf.Max(p.rootT, 2f);
            AmberCocoon shell = AmberCocoon.Create(p, 2.0f);
            Sfx.Play("seal", 0.6f, 0.05f);
            Hud.Float(p.Pos + Vector3.up * 2.8f, "SEALED IN AMBER", Gold, 1f);
            float t = 0f;
            // Channels for 2 s of frame time, sparkling on about 40% of frames. If the player is
            // destroyed or dies, the burst and blast are skipped and the cocoon removes itself.
            while (t < 2.0f && p && !p.dead) { t += Time.deltaTime
                ; if (Random.value < 0.4f) Fx.Glow(p.Pos + Random.insideUnitSphere * 1.2f + Vector3.up, Gold, 1, 0.1f, 0.3f, 0.08f, 0.4f); yield return null; }
            if (!p || p.dead) yield break;
            if (shell) shell.Burst();
            Vector3 at = p.Pos;
            // Unlike Burn, this also applies DmgMul. Every enemy within 6.5 plus its radius takes
            // 8 times weapon damage as a crit, with knockback and stun.
            float dmg = p.WeaponDamage * p.DmgMul * 8f; 
            ImpactFlash.Spawn(at + Vector3.up * 1.2f, Gold, 3f, 0.20f, true);
            Fx.Ring(at + Vector3.up * 0.4f, Gold, 1f, 48, 12f, true);
            Fx.Burst(at + Vector3.up * 1.2f, new Color(1f, .6f, .15f), 40, 10f, 0.16f, 0.8f, 0.6f);
            for (int i = 0; i < 10; i++)
            {
                // Ten spikes at 36 degree steps around the player, each at a random distance of
                // 2.2 to 4.6.
                float a = i / 10f * Mathf.PI * 2f;
                AmberSpike.Spawn(at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(2.2f, 4.6f));
            }
            foreach (var u in Unit.All.ToArray())
            {
                if (!u || u.dead || u.team != Team.Enemy || u.isProp) continue;
                Vector3 d = u.Pos - at; d.y = 0; if (d.magnitude > 6.5f + u.radius) continue;
                u.Damage(new Hit { amount = dmg, crit = true, source = p, dir = d, knock = 12f, stun = 0.6f, element = Element.Physical, sfx = "" });
            }
            Sfx.Play("boom", 0.8f, 0.05f); Sfx.Play("ice", 0.6f, 0.1f); PixelCamera.Shake(0.35f);
        }
    }
}
