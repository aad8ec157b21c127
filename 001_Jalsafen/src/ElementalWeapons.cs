/*
 * Runs on every landed hit: rolls a chance for each power the player has, gates it behind a static
 * cooldown timestamp, then launches the effect, and finally passes the hit on to
 * EndgameMythics.OnHit. Multi-step effects (chain lightning, thunderstorm, meteor fall) run as
 * coroutines started on the player, so they advance over later frames. Every damage step finds its
 * targets through Foes, which reads a pooled combat snapshot and releases it when enumeration
 * ends. Storm and StormHot are the shared lightning colors that Bolt also uses for its materials
 * and flash light.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Power implementations, triggered for every landed hit.
    public static class ElementalWeapons
    {
        /// <summary>
        /// Each holds the Time.time after which its power may fire again. skyCd is shared by
        /// Stormcaller and Skybreaker, so either proc blocks the other.
        /// </summary>
        static float skyCd, novaCd, meteorCd, tideCd;
        /// <summary>
        /// Built on the first meteor and reused by every later one.
        /// </summary>
        static Mesh meteorMesh;

        public static void OnHit(Player p, Unit u, float dmg, bool crit)
        {
            if (!p || !u) return;
            float now = Time.time;
            // Power damage scales from the player's WeaponDamage, not from this hit's dmg. dmg is
            // only passed on to the mythics, and crit only gates Skybreaker and is passed on.
            float roll = p.WeaponDamage;

            // Stormcaller is checked first. If it procs at Time.time 10, skyCd becomes 10.6, and
            // the Skybreaker check on the same hit then fails even on a crit.
            if (p.Has(Power.Stormcaller) && now > skyCd && Random.value < 0.18f)
            {
                skyCd = now + 0.6f;
                // Coroutines run on the player's MonoBehaviour, so they stop if that object is
                // disabled or destroyed.
                p.StartCoroutine(ChainLightning(p, u, roll * 1.2f, 6));
            }
            if (p.Has(Power.Skybreaker) && crit && now > skyCd)
            {
                skyCd = now + 1.2f;
                p.StartCoroutine(Thunderstorm(p, u.Pos, roll * 1.5f));
            }
            if (p.Has(Power.WintersBite) && now > novaCd && Random.value < 0.15f)
            {
                novaCd = now + 1.5f;
                FrostNova(p, u.Pos, roll * 0.9f);
            }
            if (p.Has(Power.Sunforge) && now > meteorCd && Random.value < 0.15f)
            {
                meteorCd = now + 1.4f;
                Meteor(p, u.Pos, roll * 2.2f);
            }
            if (p.Has(Power.LeviathanTide) && now > tideCd && Random.value < 0.12f)
            {
                tideCd = now + 2f;
                Tide(p, u.Pos, roll * 0.9f);
            }
            EndgameMythics.OnHit(p, u, dmg, crit);
        }

        // -------- lightning --------

        // Enumerates hostiles around a point from a pooled snapshot; the
        // snapshot is released when the enumeration ends.
        static IEnumerable<Unit> Foes(Vector3 c, float r)
        {
            // Iterator code is lazy, so the snapshot is taken on the first MoveNext, not when Foes
            // is called.
            var all = Combat.Snapshot();
            // The finally block runs when the enumeration finishes, or when a foreach that leaves
            // early disposes the iterator, so the pooled list is always returned.
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var u = all[i];
                    if (!Combat.Hostile(Team.Player, u)) continue;
                    Vector3 d = u.Pos - c; d.y = 0;
                    // The distance is horizontal only and padded by the unit's radius: with r = 3
                    // and radius 0.5, a unit whose centre is 3.5 away still counts.
                    if (d.magnitude <= r + u.radius) yield return u;
                }
            }
            finally
            {
                Combat.Release(all);
            }
        }

        public static readonly Color Storm = new Color(0.55f, 0.85f, 1f);
        public static readonly Color StormHot = new Color(1.6f, 2.2f, 3.2f);

        // Arcs down from the sky into the first target, then jumps to the
        // nearest un-hit foe, losing a quarter of its damage on every jump.
        static IEnumerator ChainLightning(Player p, Unit first, float dmg, int jumps)
        {
            var hit = new HashSet<Unit>();
            Unit cur = first;
            // The first arc drops from 16 units above the first target; each later arc starts at
            // the previous tip.
            Vector3 from = first.Pos + Vector3.up * 16f;
            float d = dmg;
            Sfx.Play("crit", 0.9f, 0f);
            Sfx.Play("heavy", 0.4f, 0.08f);
            // The loop runs j = 0..jumps, so it makes up to jumps + 1 arcs (7 with the 6 passed
            // from OnHit). It ends early once no un-hit foe is found and cur becomes null.
            for (int j = 0; j <= jumps && cur; j++)
            {
                Vector3 tip = cur.Pos + Vector3.up * cur.height * 0.6f;
                // The first arc of the cast is the heavy one.
                bool hero = j == 0;
                Bolt.Spawn(from, tip, hero ? 0.28f : 0.16f, hero ? 0.3f : 0.2f);
                ImpactFlash.Spawn(tip, Storm, hero ? 2.2f : 1.1f, 0.12f, true);
                Fx.Ring(cur.Pos, Storm, 0.3f, 10, 5f, true, 0.1f);
                cur.Damage(new Hit { amount = d, source = p, element = Element.Arcane,
                                     stun = 0.25f, sfx = "", dir = tip - from });
                hit.Add(cur);
                if (hero) { PixelCamera.Shake(0.25f); GrassField.Impulse(cur.Pos, 2.5f, 1f); }
                // Falloff example with a roll of 10: 12, 9, 6.75, and so on.
                d *= 0.75f;
                from = tip;
                // Jump: nearest un-hit enemy within 7.5.
                Unit next = null; float best = 7.5f;
                // Foes pads the search by unit radius, but best starts at 7.5 and is compared
                // against the full 3D centre distance, so the chosen foe is always closer than
                // 7.5.
                foreach (var c in Foes(cur.Pos, 7.5f))
                {
                    if (hit.Contains(c)) continue;
                    float dd = (c.Pos - cur.Pos).magnitude;
                    if (dd < best) { best = dd; next = c; }
                }
                cur = next;
                yield return new WaitForSeconds(0.06f);
            }
        }

        static IEnumerator Thunderstorm(Player p, Vector3 at, float dmg)
        {
            // Targets are collected once at cast time. Each of the three bolts picks a random
            // entry, so the same unit can be struck more than once.
            var targets = new List<Unit>(Foes(at, 6f));
            for (int k = 0; k < 3; k++)
            {
                Vector3 at2 = targets.Count > 0 ? targets[Random.Range(0, targets.Count)].Pos : at + (Vector3)(Random.insideUnitCircle * 3f);
                at2.y = 0;
                // The bolt starts about 18 units up, so it passes Bolt's sky-strike distance and
                // drop thresholds and gets the lead-in, forks and ground effects when FX allow it.
                Bolt.Spawn(at2 + Vector3.up * 18f + Random.insideUnitSphere * 2f, at2 + Vector3.up * 0.1f, 0.3f, 0.32f);
                ImpactFlash.Spawn(at2 + Vector3.up, Storm, 2.4f, 0.14f, true);
                Fx.Ring(at2, Storm, 0.4f, 16, 7f, true, 0.12f);
                foreach (var u in Foes(at2, 2.4f))
                    u.Damage(new Hit { amount = dmg, source = p, element = Element.Arcane,
                                       stun = 0.35f, knock = 3f, dir = u.Pos - at2, sfx = "" });
                Sfx.Play("heavy", 0.6f, 0.08f); PixelCamera.Shake(0.22f);
                GrassField.Impulse(at2, 3f, 1.2f);
                yield return new WaitForSeconds(0.11f);
            }
            // Closing shockwave around the cast point.
            Fx.Ring(at, Color.white, 0.6f, 28, 10f, true, 0.14f);
            // The closing shockwave deals 40% of dmg over a radius of 5 around the original hit
            // point.
            foreach (var u in Foes(at, 5f))
                u.Damage(new Hit { amount = dmg * 0.4f, source = p, element = Element.Arcane,
                                   knock = 5f, dir = u.Pos - at, sfx = "" });
        }

        static void FrostNova(Player p, Vector3 at, float dmg)
        {
            // The nova sits on the ground plane whatever the struck unit's height.
            at.y = 0;
            var frost = Elements.Color(Element.Frost);
            ImpactFlash.Spawn(at + Vector3.up, frost, 2.4f, 0.16f, true);
            Fx.Ring(at, frost, 0.5f, 30, 9f, true, 0.16f);
            Fx.Frost(at + Vector3.up * 0.5f, 30, 3.5f);
            // Ten spark bursts spaced evenly around the circle, 36 degrees apart.
            for (int k = 0; k < 10; k++)
            {
                float a = k / 10f * Mathf.PI * 2;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Fx.Burst(at + dir * 0.5f + Vector3.up * 0.4f, Art.Hex("e8fbff"), 2, 9f, 0.16f, 0.35f, 0.2f);
            }
            // Frost damage also roots for 1.2 s and slows by 0.5 for 2.5 s.
            foreach (var u in Foes(at, 3.6f))
                u.Damage(new Hit { amount = dmg, source = p, element = Element.Frost,
                                   root = 1.2f, slow = 0.5f, slowDur = 2.5f, sfx = "" });
            // Ice spikes erupting from the field, frost rings and a brief
            // light burst.
            FrostSpikes.Spawn(at, frost);
            GroundMark.Crack(at, 2.6f, new Color(0.78f, 0.93f, 1f), 2.6f);
            RingWave.Spawn(at, frost, 3.8f, 0.4f, 0.22f, 0.4f);
            Sfx.Play("ice", 0.9f, 0.08f); PixelCamera.Shake(0.18f);
            GrassField.Impulse(at, 3.5f, 0.8f);
            var lightGo = new GameObject("novaLight");
            var L = lightGo.AddComponent<Light>();
            L.transform.position = at + Vector3.up * 1.2f;
            L.type = LightType.Point; L.color = frost; L.range = 9f; L.intensity = 4f;
            // The point light is a one-off object, removed after 0.35 s.
            Object.Destroy(lightGo, 0.35f);
        }

        static void Meteor(Player p, Vector3 at, float dmg)
        {
            at.y = 0;
            var orange = Elements.Color(Element.Fire);
            // The telegraph fires first so foes can react.
            var t = Telegraph.Circle(at, 3f, 0.55f, Telegraph.PlayerColor);
            t.cancelOnStun = false;
            p.StartCoroutine(MeteorFall(p, at, dmg, orange));
        }

        static IEnumerator MeteorFall(Player p, Vector3 at, float dmg, Color c)
        {
            // Obsidian boulder in a burning shell, built once and reused.
            if (!meteorMesh)
            {
                var mb = new MeshBuilder();
                mb.Blob(Vector3.zero, new Vector3(0.6f, 0.6f, 0.6f), 77, 0.25f);
                meteorMesh = mb.Build("meteor");
            }
            // The boulder starts offset by (-6, 16, 4) from the impact point, so it falls in at a
            // slant.
            var go = Art.MeshObject("Meteor", meteorMesh,
                Art.Mat("obsidian", Color.white, new Color(2.6f, 0.9f, 0.2f), 0.05f),
                null, at + new Vector3(-6f, 16f, 4f));
            var shell = FxArt.OrbShell(new Color(1f, 0.5f, 0.15f));
            if (shell)
            {
                var fs = Art.MeshObject("flame", meteorMesh, shell, go.transform);
                fs.transform.localScale = Vector3.one * 1.45f;
            }
            p.NeonTrail(go, new Color(1f, 0.55f, 0.15f), 0.9f, 0.3f);
            var L = go.AddComponent<Light>();
            L.type = LightType.Point; L.color = c; L.range = 10f; L.intensity = 3f;
            Vector3 start = go.transform.position;
            // The loop is frame-driven and ends once 0.55 s have passed.
            for (float t = 0; t < 0.55f; t += Time.deltaTime)
            {
                float u = t / 0.55f;
                // u*u makes the fall speed up: halfway through the time (u = 0.5), the meteor has
                // covered only 25% of the path.
                go.transform.position = Vector3.Lerp(start, at + Vector3.up * 0.5f, u * u);
                go.transform.Rotate(400f * Time.deltaTime, 300f * Time.deltaTime, 0f);
                Fx.Fire(go.transform.position, 2, 0.4f, 0.6f, 0.2f);
                yield return null;
            }
            // The boulder is removed before the impact effects spawn at ground level.
            Object.Destroy(go);
            ImpactFlash.Spawn(at + Vector3.up, c, 3.5f, 0.2f, true);
            Fx.FireSpray(at, Vector3.up, 34, 12f, 0.4f, 0.35f);
            Fx.Ring(at, c, 0.6f, 30, 11f, true, 0.18f);
            Fx.Dust(at, 18, 5f, Game.CurrentMapDust);
            GroundMark.Scorch(at, 2.2f, null, 4f);
            RingWave.Spawn(at, new Color(1f, 0.6f, 0.2f), 4.4f, 0.45f, 0.3f, 0.3f);
            // Only the lingering flames depend on the cosmetic budget; the damage and the ground
            // field below always apply.
            if (CosmeticFxBudget.TrySpend(at, 3))
                Fx.Fire(at + Vector3.up * 0.2f, 10, 1.6f, 1.2f, 0.25f);
            foreach (var u in Foes(at, 3f))
                u.Damage(new Hit { amount = dmg, source = p, element = Element.Fire,
                                   burnDps = dmg * 0.15f, burnDur = 3f, knock = 4f,
                                   dir = u.Pos - at, sfx = "" });
            // The lingering fire field uses the player's WeaponDamage at impact time, not the dmg
            // captured when the meteor was cast.
            GroundField.Spawn(at, 2.6f, p.WeaponDamage * 0.35f, 3f, Element.Fire, Team.Player, p);
            Sfx.Play("boom", 0.9f, 0.08f); PixelCamera.Shake(0.4f); PixelCamera.Punch(0.08f, 0.25f);
            GrassField.Impulse(at, 4f, 1.5f);
        }

        static void Tide(Player p, Vector3 at, float dmg)
        {
            // Water blast along the player's forward, with knockback + drench.
            Vector3 fwd = at - p.Pos; fwd.y = 0;
            // If the target is almost on top of the player, the blast falls back to the player's
            // facing.
            if (fwd.sqrMagnitude < 0.01f) fwd = p.transform.forward;
            fwd.Normalize();
            Color c = Elements.Color(Element.Water);
            for (int k = 0; k < 7; k++)
            {
                // k - 3 runs from -3 to 3, so the seven splashes spread 1.8 units to each side of
                // the forward line.
                Vector3 off = Vector3.Cross(Vector3.up, fwd) * (k - 3) * 0.6f;
                Fx.Element(Element.Water, p.Pos + fwd * 1.5f + off + Vector3.up * 0.4f, 8, 0.5f);
            }
            Fx.Ring(p.Pos + fwd * 2f, c, 0.5f, 24, 9f, true, 0.16f);
            // A rushing wall of water along the forward.
            TideCrest.Spawn(p, fwd, c);
            int hits = 0;
            // The hit zone is a radius-4 circle centred 3 units ahead of the player, so it reaches
            // from behind the player to about 7 units out.
            foreach (var u in Foes(p.Pos + fwd * 3f, 4f))
            {
                u.wetT = 4f;
                u.Damage(new Hit { amount = dmg, source = p, element = Element.Water,
                                   knock = 9f, dir = fwd, slow = .35f, slowDur = 2f, sfx = "" });
                hits++;
            }
            // Each foe hit heals 2% of max HP: three foes heal 6%.
            if (hits > 0) p.Heal(p.maxHp * 0.02f * hits, true);
            Sfx.Play("splash", 0.8f, 0.08f); PixelCamera.Shake(0.15f);
            GrassField.Impulse(p.Pos + fwd * 3f, 4f, 1f);
        }
    }
}
