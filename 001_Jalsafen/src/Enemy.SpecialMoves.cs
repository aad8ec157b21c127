/*
 * Implements a set of enemy special attacks as Unity coroutines, plus a few nearby-unit queries,
 * on the partial Enemy class. Most attacks follow one pattern: fix a spot from the target's
 * position (sometimes led by its velocity), place a Telegraph with a delay and a callback, and
 * apply damage, effects and sound inside that callback once the telegraph completes; most of them
 * also set cancelOnStun to false on it. Leaps and charges move transform.position frame by frame
 * while they wait, and many set st to S.Windup, then back to S.Recover with t reset to 0, either
 * at the end or from the callback. Dash moves the enemy along a line through repeated DashAdvance
 * calls that share one hit set, so each unit is struck at most once per dash. PackFury,
 * NearestAlly and NearestPuppeteer scan Active using squared-distance tests.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Sweeps ticks beams out from one fixed pivot, each turned 40 degrees further in a
        /// direction picked at random, with a new beam every 0.45 seconds; with ticks 5 the beams
        /// sit at 0, 40, 80, 120 and 160 degrees from the first aim.
        /// </summary>
        IEnumerator Sundial(Player target, int ticks)
        {
            // The origin is captured once and flattened, so every beam pivots on the same ground
            // point even if the enemy moves during the sweep.
            Vector3 o = Pos;
            o.y = 0;
            Vector3 d0 = target.Pos - o;
            d0.y = 0;
            // When the target is within 0.1 units horizontally (squared 0.01), the enemy's facing
            // is used so a near-zero vector is never normalized.
            d0 = d0.sqrMagnitude > 0.01f ? d0.normalized : transform.forward;
            float turn = Random.value < 0.5f ? 40 : -40;
            const int perRing = 10;
            const float spacing = 1.4f;
            for (int i = 0; i < ticks; i++)
            {
                if (dead) yield break;
                // Beam i is d0 rotated by turn times i about Y; for example, i = 2 with turn -40
                // gives -80 degrees.
                Vector3 d = Quaternion.Euler(0, turn * i, 0) * d0;
                // Each beam is 13 long and 2.2 wide and fires after 0.8 seconds, while the next
                // one is placed after 0.45, so consecutive telegraphs overlap.
                Telegraph.Rect(o, d, 13f, 2.2f, 0.8f, Telegraph.RareColor, () =>
                {
                    // The callback runs after the delay, so the enemy may have died in the
                    // meantime.
                    if (dead) return;
                    // Glows are placed every 1.4 units, from the origin out to 12.6.
                    for (int k = 0; k < perRing; k++)
                        Fx.Glow(o + d * (k * spacing) + Vector3.up, Art.Hex("fff0b0"), 2, 0.1f, 0.3f, 0.1f, 0.4f);
                    ImpactFlash.Spawn(o + d * 6 + Vector3.up, Art.Hex("ffd34a"), 2f, 0.12f);
                    foreach (Unit u in HostilesIn(o, 13f))
                    {
                        Vector3 w = u.Pos - o;
                        w.y = 0;
                        // The hit test projects the unit's flat offset onto the beam: it must lie
                        // strictly between 0 and 13 along it, and its sideways distance must be
                        // under 1.1 (half the 2.2 width) plus the unit's radius.
                        float along = Vector3.Dot(w, d);
                        if (along <= 0f || along >= 13f) continue;
                        if ((w - d * along).magnitude >= 1.1f + u.radius) continue;
                        // Knockback is perpendicular to the beam; Cross(up, d) points the way a
                        // positive Y rotation turns, and multiplying by Sign(turn) pushes units
                        // the same way the sweep is moving.
                        DealDamage(u, dmg * 1.1f, Vector3.Cross(Vector3.up, d) * Mathf.Sign(turn), 4f);
                        // Refreshes the burn to 2.5 seconds and keeps the larger of the existing
                        // burnDps and 10% of dmg, so a weaker hit never lowers a stronger burn.
                        u.burnT = 2.5f;
                        u.burnDps = Mathf.Max(u.burnDps, dmg * 0.1f);
                    }
                    Snd("magic", 0.45f, 0.08f);
                    }).cancelOnStun = false;
                yield return new WaitForSeconds(0.45f);
            }
        }

        /// <summary>
        /// Pulls hostiles inside a 5.5 radius toward a fixed point for 1.5 seconds, then a blast at
        /// 1.6 seconds damages only the inner part.
        /// </summary>
        IEnumerator NullCollapse(Player target)
        {
            Vector3 c = target.Pos;
            c.y = 0;
            Telegraph.Circle(c, 5.5f, 1.6f, Telegraph.RareColor, () =>
            {
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("e08aff"), 3f, 0.18f, true);
                Fx.Magic(c + Vector3.up * 0.5f, Art.Hex("b04aff"), 30, 3f, 2f, 0.1f);
                Fx.Ring(c, Art.Hex("b04aff"), 0.5f, 24, 10f, true, 0.12f);
                // The damage radius is 5.5 × 0.55 = 3.025, so units at the rim of the pull zone
                // are dragged in but not hit.
                foreach (Unit u in HostilesIn(c, 5.5f * 0.55f))
                    DealDamage(u, dmg * 1.6f, Vector3.up, 7f, 0.5f);
                Snd("boom", 0.7f, 0.08f);
                // The camera shakes only when Player.I is within 16 units of the blast.
                if (Player.I && (Player.I.Pos - c).magnitude < 12 + 4) PixelCamera.Shake(0.3f);
            }).cancelOnStun = false;
            // The pull runs for 1.5 seconds, which ends just before the 1.6-second telegraph
            // fires.
            for (float pull = 0; pull < 1.5f; pull += Time.deltaTime)
            {
                if (dead) yield break;
                foreach (Unit u in HostilesIn(c, 5.5f))
                {
                    Vector3 away = c - u.Pos;
                    away.y = 0;
                    // Adds 7 × deltaTime toward the centre each frame, about 10.5 in total over
                    // the loop; units within 0.3 of the centre are skipped.
                    if (away.magnitude > 0.3f) u.knockVel += away.normalized * 7f * Time.deltaTime;
                }
                if (Random.value < 0.4f)
                    Fx.Magic(c + Random.insideUnitSphere * 5.5f * 0.8f + Vector3.up * 0.2f, Art.Hex("b04aff"), 1, 0.2f, -0.5f, 0.1f);
                yield return null;
            }
        }

        /// <summary>
        /// Places one strike on the target's current position every 0.45 seconds; each telegraph
        /// lasts 0.8 seconds, so up to two can be pending at once, each fixed where it was placed.
        /// </summary>
        IEnumerator StaticChase(Player target, int strikes)
        {
            for (int i = 0; i < strikes; i++)
            {
                // Stops early if the enemy dies, or the target is missing or dead.
                if (dead || !target || target.dead) yield break;
                Vector3 c = target.Pos;
                c.y = 0;
                Telegraph.Circle(c, 1.9f, 0.8f, Telegraph.RareColor, () =>
                {
                    // The bolt starts 16 units above the centre, offset by a random point inside a
                    // unit sphere.
                    Bolt.Spawn(c + Vector3.up * 16f + Random.insideUnitSphere, c + Vector3.up * 0.1f, 0.26f, 0.25f);
                    ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("e0f4ff"), 1.8f, 0.12f, true);
                    Fx.Ring(c, Art.Hex("8fd8ff"), 0.3f, 14, 7f, true, 0.1f);
                    foreach (Unit u in HostilesIn(c, 1.9f)) DealDamage(u, dmg * 0.9f, u.Pos - c + Vector3.up, 4f, 0.3f);
                    Snd("crit", 0.4f, 0.08f);
                    }).cancelOnStun = false;
                yield return new WaitForSeconds(0.45f);
            }
        }

        /// <summary>
        /// Burrows toward the target hidden and invulnerable, surfaces behind it, and erupts when a
        /// 0.8-second telegraph ends.
        /// </summary>
        IEnumerator SandAmbush(Player target)
        {
            st = S.Windup;
            t = 0;
            // The 2.2 seconds of invulnerability cover the 0.8 s burrow and the 0.8 s telegraph;
            // the callback clears it as soon as the eruption lands.
            invuln = 2.2f;
            Fx.Dust(Pos, 14, 4f, new Color(0.85f, 0.7f, 0.55f, 0.9f));
            Snd("dash", 0.4f);
            // The body stays hidden until the telegraph callback or the check at the end shows it
            // again.
            if (visual) visual.gameObject.SetActive(false);
            Vector3 start = Pos;
            for (float p = 0; p < 0.8f; p += Time.deltaTime)
            {
                if (dead || !target) break;
                // The burrow lerps toward the target's current position each frame, so a moving
                // target is followed; p / 0.8 gives the fraction of the way covered.
                Vector3 q = Vector3.Lerp(start, target.Pos, p / 0.8f);
                q.y = 0;
                transform.position = World.Resolve(q, radius);
                if (Random.value < 0.6f) Fx.Dust(Pos, 1, 2f, new Color(0.85f, 0.7f, 0.55f, 0.9f));
                yield return null;
            }
            Vector3 c = target ? target.Pos - target.transform.forward * 1.5f : Pos; // behind is the free lane
            c.y = 0;
            transform.position = World.Resolve(c, radius);
            // When the callback fires, it reveals the enemy, ends invulnerability, hits everything
            // within 2.2, and moves st to S.Recover.
            tg = Telegraph.Circle(c, 2.2f, 0.8f, TgColor, () =>
            {
                if (visual) visual.gameObject.SetActive(true);
                invuln = 0;
                Fx.Dust(c, 18, 6f, new Color(0.85f, 0.7f, 0.55f, 0.9f));
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffd06a"), 1.6f, 0.12f);
                foreach (Unit u in HostilesIn(c, 2.2f)) DealDamage(u, dmg * 1.4f, u.Pos - c, 6f);
                Snd("boom", 0.4f, 0.08f);
                st = S.Recover;
                t = 0;
            });
            tg.cancelOnStun = false;
            // This dust loop lasts 0.8 seconds, the same as the telegraph delay.
            for (float p = 0; p < 0.8f; p += Time.deltaTime)
            {
                if (Random.value < 0.45f) Fx.Dust(c + new Vector3(Random.Range(-1.4f, 1.4f), 0, Random.Range(-1.4f, 1.4f)), 1, 1.6f, new Color(0.85f, 0.7f, 0.55f, 0.9f));
                yield return null;
            }
            yield return new WaitForSeconds(VesselLungeTime); // the strike lands at the telegraph's end
            if (visual && !visual.gameObject.activeSelf) // the strike resolved without us: come up anyway, hittable from here on
            {
                visual.gameObject.SetActive(true);
                invuln = 0;
            }
        }

        public float PackFury // late-game mutual-defense buff - climbs with nearby pack mates
        {
            get
            {
                // Returns a flat 1 below map index 10 and for Totem enemies.
                if ((int)World.Map < 10 || kind == EnemyKind.Totem) return 1f;
                int n = 0;
                foreach (Enemy a in Active)
                    if (a != this && a && !a.dead && a.kind != EnemyKind.Totem && (a.Pos - Pos).sqrMagnitude < 36f && ++n >= 5) break;
                // Ranges from 1 to 1.6; for example, 3 nearby mates give 1.36.
                return 1f + 0.12f * n;
            }
        }

        /// <summary>
        /// Returns the closest living, non-Totem other enemy strictly within r, or null when there
        /// is none; bd starts at r squared so squared distances can be compared without a square
        /// root.
        /// </summary>
        Enemy NearestAlly(float r)
        {
            Enemy best = null;
            float bd = r * r;
            foreach (Enemy e in Active)
            {
                if (e == this || !e || e.dead || e.kind == EnemyKind.Totem) continue;
                float d = (e.Pos - Pos).sqrMagnitude;
                if (d < bd)
                {
                    bd = d;
                    best = e;
                }
            }
            return best;
        }

        /// <summary>
        /// For 2 seconds, a marker trails the target with six glows circling it; then a 0.7-second
        /// telegraph at the marker's final spot strikes, and the callback starts recovery.
        /// </summary>
        IEnumerator Prophecy(Player target)
        {
            Vector3 mark = target ? target.Pos : Pos;
            for (float t = 0; t < 2f; t += Time.deltaTime)
            {
                if (dead || !target) yield break;
                // The lerp factor of 4 × deltaTime makes the marker lag; at 60 fps it closes about
                // 6.7% of the remaining gap each frame, so a target that keeps moving can outrun
                // it.
                mark = Vector3.Lerp(mark, target.Pos, Time.deltaTime * 4f);
                mark.y = 0;
                if (Time.frameCount % 2 == 0)
                    for (int i = 0; i < 6; i++)
                    {
                        // Six glows sit 60 degrees apart on a circle of radius 2.4 and rotate at 4
                        // radians per second; they are drawn only on even frames.
                        float a = i / 6f * Mathf.PI * 2 + t * 4;
                        Fx.Glow(mark + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * 2.4f, Art.Hex("b8a8ff"), 1, 0.02f, 0, 0.1f, 0.12f);
                    }
                yield return null;
            }
            // The loop can end with the enemy having died on its last frame, so this is checked
            // again before the strike.
            if (dead) yield break;
            tg = Telegraph.Circle(mark, 2.4f, 0.7f, TgColor, () =>
            {
                ImpactFlash.Spawn(mark + Vector3.up * 2, Art.Hex("fff4d0"), 3f, 0.16f, true);
                for (int i = 0; i < 10; i++) Fx.Glow(mark + Vector3.up * i, Art.Hex("fff4d0"), 2, 0.4f, 0f, 0.2f, 0.4f);
                foreach (Unit u in HostilesIn(mark, 2.4f)) DealDamage(u, dmg * 1.6f, Vector3.up, 4f, 0.4f);
                Snd("magic", 0.8f, 0.08f);
                st = S.Recover;
                t = 0;
            });
            tg.cancelOnStun = false;
        }

        /// <summary>
        /// Performs count leaps, each aimed where the target will be in 0.4 seconds, flying a sine
        /// arc to a telegraphed landing.
        /// </summary>
        IEnumerator HammerLeaps(Player target, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (dead || !target || target.dead) break;
                Vector3 to = target.Pos + target.vel * 0.4f;
                to.y = 0;
                if (Nav.SafeOn) to = Nav.ClampTeleport(Pos, to, navSize, true); // never leave a bad spot
                Vector3 from = Pos;
                // The callback sets landed, which stops the flight loop so it does not overwrite
                // the resolved landing position.
                bool landed = false;
                st = S.Windup;
                t = 0;
                if (hr) hr.Play(Pose.Overhead, 0.9f);
                tg = Telegraph.Circle(to, 2.6f, 0.85f, TgColor, () =>
                {
                    landed = true;
                    transform.position = World.Resolve(to, radius);
                    ImpactFlash.Spawn(to + Vector3.up * 0.5f, Art.Hex("ffb04a"), 2.2f, 0.12f);
                    Fx.Dust(to, 16, 5f, Game.CurrentMapDust);
                    Fx.Ring(to, Art.Hex("ff7a2a"), 0.5f, 20, 7f, true, 0.12f);
                    // Damage scales with TallyWalk, and VesselBlowTime is passed as the last
                    // argument.
                    foreach (Unit u in HostilesIn(to, 2.6f)) DealDamage(u, dmg * TallyWalk, u.Pos - to + Vector3.up, 7f, VesselBlowTime);
                    Snd("boom", 0.7f, 0.08f);
                    if (Player.I && (Player.I.Pos - to).magnitude < 14) PixelCamera.Shake(0.25f);
                });
                tg.cancelOnStun = false;
                // The flight lasts 0.85 seconds, the same as the telegraph delay, and peaks 4.5
                // units high at its midpoint; positions in flight are not resolved against the
                // world, only at landing.
                for (float p = 0; p < 0.85f && !landed && !dead; p += Time.deltaTime)
                {
                    float q = p / 0.85f;
                    Vector3 v = Vector3.Lerp(from, to, q);
                    v.y = Mathf.Sin(q * Mathf.PI) * 4.5f;
                    transform.position = v;
                    yield return null;
                }
                // Pauses for VesselBlowTime between leaps, and after the last one.
                yield return new WaitForSeconds(VesselBlowTime);
            }
            // Reached after all leaps finish, or after an early break when the enemy or target is
            // dead.
            st = S.Recover;
            t = 0;
        }

        /// <summary>
        /// Returns the nearest living Puppeteer strictly within 13 units, or null when there is
        /// none.
        /// </summary>
        Enemy NearestPuppeteer()
        {
            Enemy best = null;
            float bd = 13 * 13;
            foreach (Enemy e in Active)
            {
                if (!e || e.dead || e.kind != EnemyKind.Puppeteer) continue;
                float d = (e.Pos - Pos).sqrMagnitude;
                if (d < bd)
                {
                    bd = d;
                    best = e;
                }
            }
            return best;
        }

        bool PuppeteerNear()
        {
            return NearestPuppeteer() != null;
        }

        /// <summary>
        /// Moves the enemy from its current position toward to over dur seconds, resolving each
        /// frame against the world; the last frame has t below dur, so it can stop just short of
        /// to, and st is left untouched.
        /// </summary>
        IEnumerator Drift(Vector3 to, float dur)
        {
            Vector3 from = Pos;
            to.y = 0;
            for (float t = 0; t < dur && !dead; t += Time.deltaTime)
            {
                transform.position = World.Resolve(Vector3.Lerp(from, to, t / dur), radius);
                yield return null;
            }
        }

        /// <summary>
        /// Makes three poison leaps, each aimed 0.5 seconds ahead of the target and limited to 9
        /// units.
        /// </summary>
        IEnumerator SporeLeaps(Player target)
        {
            for (int i = 0; i < 3; i++)
            {
                if (dead || !target || target.dead) break;
                Vector3 to = target.Pos + target.vel * 0.5f;
                to.y = 0;
                Vector3 from = Pos;
                // A target point 15 units away becomes a landing 9 units along the same direction.
                if ((to - from).magnitude > 9f) to = from + (to - from).normalized * 9f;
                bool landed = false;
                st = S.Windup;
                t = 0;
                tg = Telegraph.Circle(to, 2f, 0.7f, TgColor, () =>
                {
                    landed = true;
                    transform.position = World.Resolve(to, radius);
                    Fx.Smoke(to + Vector3.up * 0.3f, 10, 1.6f, new Color(0.6f, 0.9f, 0.3f, 0.7f));
                    foreach (Unit u in HostilesIn(to, 2f)) DealDamage(u, dmg * 1.1f, u.Pos - to, 5f);
                    // Leaves a poison GroundField at the landing spot with radius 1.8.
                    GroundField.Spawn(to, 1.8f, dmg * 0.25f, 3.5f, Element.Poison, Team.Enemy, this, false, true);
                    Snd("heavy", 0.4f, 0.08f);
                });
                tg.cancelOnStun = false; // same shared-telegraph rule as HammerLeaps
                for (float p = 0; p < 0.7f && !landed && !dead; p += Time.deltaTime)
                {
                    float q = p / 0.7f;
                    Vector3 v = Vector3.Lerp(from, to, q);
                    v.y = Mathf.Sin(q * Mathf.PI) * 3.5f;
                    transform.position = v;
                    yield return null;
                }
                // Waits VesselLungeTime before the next leap.
                yield return new WaitForSeconds(VesselLungeTime);
            }
            st = S.Recover;
            t = 0;
        }

        /// <summary>
        /// After delay, telegraphs a lane from the enemy's current position through c, then dashes
        /// along it once the lane fires.
        /// </summary>
        IEnumerator MantisFollowUp(Vector3 c, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (dead) yield break;
            Vector3 o = Pos; // origin

            Vector3 d = c - o;
            d.y = 0;
            float len = Mathf.Min(d.magnitude + 3f, RmWideAfter); // long enough to clip the impact point
            // Bails out when c is within 0.1 units horizontally, since there is no usable
            // direction.
            if (d.sqrMagnitude < 0.01f) yield break;
            d.Normalize();
            lockDir = d;
            bool go = false;
            // The lane is 2 wide and lasts 0.6 seconds, with its colour taken from rare; its
            // callback only raises go.
            Telegraph lane = Telegraph.Rect(o, d, len, 2f, 0.6f, rare ? Telegraph.RareColor : TgColor, () => go = true);
            lane.cancelOnStun = false;
            while (!go && lane && !dead) yield return null;
            if (dead) yield break;
            // The dash uses width 1, 0.9 × dmg and knockback 5; Dash itself sets the final
            // S.Recover.
            yield return StartCoroutine(Dash(o, d, len, 1f, dmg * 0.9f, 5f, false));
        }

        IEnumerator StarSteps(Player target) // feint teleports then cape-span cut
        {
            for (int i = 0; i < 3; i++)
            {
                if (dead || !target || target.dead) break;
                Fx.Magic(Pos + Vector3.up, Art.Hex("ffe08a"), 12, 0.5f, 1.4f, 0.1f);
                float a = Random.value * Mathf.PI * 2;
                // The enemy teleports to a random point on a 2.4-unit ring around where the target
                // will be in 0.25 seconds.
                Vector3 to = target.Pos + target.vel * 0.25f + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2.4f;
                to.y = 0;
                transform.position = World.Resolve(to, radius);
                ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("ffe08a"), 1.2f, 0.1f);
                Snd("dash", 0.45f);
                Vector3 o = Pos;
                Vector3 d = target.Pos - o;
                d.y = 0;
                d = d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
                lockDir = d;
                transform.rotation = Quaternion.LookRotation(d); // hitbox aligned with visual for the arc
                st = S.Windup;
                t = 0;
                bool go = false;
                Hud.Float(o + Vector3.up * (height + 0.4f), "!", Art.Hex("ffe08a"), 0.4f);
                // The cone has range 3.2 and spans 110 degrees; the first windup is 0.7 seconds
                // and later ones 0.6. The 55-degree test below is half of that span.
                tg = Telegraph.Cone(o, d, 3.2f, 110f, i == 0 ? 0.7f : 0.6f, rare ? Telegraph.RareColor : TgColor, () =>
                {
                    go = true;
                    SlashFx.Spawn(o, d, 3f, 110f, Art.Hex("ffe08a"), 1f, 0.12f, 1.2f);
                    foreach (Unit u in HostilesIn(o, 3.2f))
                        if (Vector3.Angle(d, u.Pos - o) < 55)
                            DealDamage(u, dmg * 0.95f, u.Pos - o, 4f);
                });
                while (!go && tg && !dead) yield return null;
                // If the telegraph disappears without firing, or the enemy dies, the routine ends
                // immediately and st and t keep their windup values.
                if (!go || dead) yield break;
                // A 0.12-second gap before the next teleport.
                yield return new WaitForSeconds(0.12f);
            }
            st = S.Recover;
            t = 0;
        }

        /// <summary>
        /// Spins up a visual spiral and pulls hostiles within 6.5 inward for 2 seconds, then this
        /// coroutine itself detonates at radius 2.2.
        /// </summary>
        IEnumerator GravityWell(Vector3 c)
        {
            // The callback is empty because the detonation runs after the loop below, not in the
            // telegraph.
            tg = Telegraph.Circle(c, 2.2f, 2f, TgColor, () => { });
            tg.cancelOnStun = false; // spinup isn't the threat
            for (float u = 0; u < 2f; u += Time.deltaTime)
            {
                if (dead) yield break;
                for (int k = 0; k < 2; k++)
                {
                    // Two glows are half a turn apart; rk counts down from 6.5 to 0 and wraps
                    // every 1.3 seconds (at u = 0.5, rk = 4), so they spiral inward.
                    float p = u * 7 + k * Mathf.PI;
                    float rk = Mathf.Repeat(6.5f - u * 5f, 6.5f);
                    Fx.Glow(c + new Vector3(Mathf.Cos(p + rk), 0.15f, Mathf.Sin(p + rk)) * rk,
                        Art.Hex("b8a8ff"), 1, 0.05f, 0.1f, 0.1f, 0.3f);
                }
                foreach (Unit q in HostilesIn(c, 6.5f))
                {
                    Vector3 away = c - q.Pos;
                    away.y = 0;
                    // The pull is 22 × deltaTime per frame toward the centre; units closer than
                    // about 0.45 (squared 0.2) are left alone.
                    if (away.sqrMagnitude > 0.2f) q.knockVel += away.normalized * 5.5f * Time.deltaTime * 4f;
                }
                yield return null;
            }

            ImpactFlash.Spawn(c + Vector3.up, Art.Hex("b8a8ff"), 2.4f, 0.14f, true);
            Fx.Magic(c + Vector3.up * 0.5f, Art.Hex("b8a8ff"), 26, 2.4f, 2.6f, 0.1f);
            // Only units within 2.2 take the hit, though the pull reached 6.5.
            foreach (Unit u in HostilesIn(c, 2.2f))
                DealDamage(u, dmg * 1.7f, u.Pos - c + Vector3.up, 7f, 0.4f); // shatter: the pull breaks into a bang
            Snd("boom", 0.6f, 0.08f);
            st = S.Recover;
            t = 0;
        }

        /// <summary>
        /// Performs three telegraphed straight-line charges at the target, each starting from
        /// wherever the previous one ended.
        /// </summary>
        IEnumerator LancerCharges(Player target)
        {
            for (int i = 0; i < 3; i++)
            {
                if (dead || !target || target.dead) break;
                Vector3 o = Pos; // origin
                Vector3 d = target.Pos - Pos;
                d.y = 0;
                // The length is measured before normalizing and overshoots by 2.5, clamped to
                // 5–11; a distance of 1 gives 5, 6 gives 8.5, and 10 gives 11.
                float len = Mathf.Clamp(d.magnitude + 2.5f, 5, 11);
                d = d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
                lockDir = d;
                st = S.Windup;
                t = 0;
                bool go = false;
                // The first windup is 0.75 seconds and later ones 0.62; the telegraph is 1.8 wide,
                // while the dash below uses width 0.9.
                tg = Telegraph.Rect(o, d, len, 1.8f, i == 0 ? 0.75f : 0.62f, TgColor, () => go = true);
                while (!go && tg && !dead) yield return null;
                if (!go || dead) yield break;
                // Dash sets S.Recover when it ends, and the next iteration sets S.Windup again.
                yield return StartCoroutine(Dash(o, d, len, 0.9f, dmg * 1.05f, 7f, false));
            }
            st = S.Recover;
            t = 0;
        }

        /// <summary>
        /// Marks the target with dark dust on every third frame for 1.1 seconds, then locks the
        /// target's spot and dives onto it when a 0.7-second telegraph ends.
        /// </summary>
        IEnumerator RocDive(Player target)
        {
            for (float p = 0; p < 1.1f; p += Time.deltaTime)
            {
                if (dead || !target) yield break;
                if (Time.frameCount % 3 == 0) Fx.Dust(target.Pos + Vector3.up * 0.05f, 1, 0.3f, new Color(0.08f, 0.06f, 0.05f, 0.75f));
                yield return null;
            }
            if (dead || !target) yield break;
            Vector3 c = target.Pos;
            c.y = 0;
            // lockDir becomes the flat unit direction from the enemy to the dive point, falling
            // back to the enemy's facing when the two nearly coincide.
            lockDir = c - Pos;
            lockDir.y = 0;
            if (lockDir.sqrMagnitude < 0.01f) lockDir = transform.forward;
            lockDir.Normalize();
            tg = Telegraph.Circle(c, 1.9f, 0.7f, rare ? Telegraph.RareColor : TgColor, () =>
            {
                // The enemy lands 0.8 units short of the centre, along its approach direction.
                transform.position = World.Resolve(c - lockDir * 0.8f, radius);
                ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("ffb04a"), 1.8f, 0.12f);
                Fx.Dust(c, 16, 4f, Game.CurrentMapDust);
                foreach (Unit u in HostilesIn(c, 1.9f)) DealDamage(u, dmg * 1.3f, u.Pos - c + Vector3.up, 6f, 0.3f); // talons: the dive lands with a flinch
                Snd("boom", 0.5f, 0.08f);
                st = S.Recover;
                t = 0;
            });
            tg.cancelOnStun = false;
        }

        /// <summary>
        /// Drives the enemy along o + d × len over VesselLungeTime, damaging hostiles it passes; if
        /// movement gets blocked, it stays where it stopped.
        /// </summary>
        IEnumerator Dash(Vector3 o, Vector3 d, float len, float width, float damage, float knock, bool lightning)
        {
            // This one set is shared by every DashAdvance call below, so each unit takes this
            // dash's damage once at most.
            var hit = new HashSet<Unit>();
            var targets = new List<Unit>(Unit.All.Count);
            const float dur = VesselLungeTime;
            bool stopped = false;
            for (float e = 0; e < dur; e += Time.deltaTime)
            {
                if (dead) yield break;
                // The planned point for this frame lies at fraction e / dur of the full length.
                Vector3 a = o + d * (len * e / dur);
                a.y = 0;
                targets.Clear();
                // DashAdvance iterates this copy, so changes to Unit.All during damage do not
                // affect its loop.
                targets.AddRange(Unit.All);
                // After the first blocked step, later calls pass the current Pos, so the enemy
                // stays put but still hits units that touch it.
                if (!DashAdvance(stopped ? Pos : a, d, width, damage, knock, lightning, targets, hit)) stopped = true;
                Fx.Dust(Pos, 1, 2f, lightning ? new Color(0.6f, 0.85f, 1f, 0.8f) : new Color(0.9f, 0.95f, 1f, 0.7f));
                yield return null;
            }
            if (dead) yield break;
            // The loop ends before e reaches dur, so a final call moves the enemy to the exact end
            // point unless it was stopped.
            Vector3 dest = o + d * len;
            dest.y = 0;
            targets.Clear();
            targets.AddRange(Unit.All);
            DashAdvance(stopped ? Pos : dest, d, width, damage, knock, lightning, targets, hit);
            if (lightning) ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("8fd8ff"), 1.4f, 0.1f);
            st = S.Recover;
            t = 0;
        }

        /// <summary>
        /// Moves the enemy from Pos toward destination in small steps, checking walkability both
        /// before and after World.Resolve and hitting hostiles along each sub-step. Returns false,
        /// leaving the enemy at the last accepted point, when a step is blocked, the distance is
        /// not finite, or more than 512 steps would be needed.
        /// </summary>
        bool DashAdvance(Vector3 destination, Vector3 direction, float width, float damage, float knock, bool lightning, List<Unit> targets, HashSet<Unit> hit)
        {
            Vector3 start = Pos;
            start.y = destination.y = 0f;
            // The step is half the radius, clamped to 0.12–0.25; radius 0.3 gives 0.15, and radius
            // 1 gives 0.25.
            float step = Mathf.Clamp(radius * 0.5f, 0.12f, 0.25f);
            float distance = Vector3.Distance(start, destination);
            if (!float.IsFinite(distance)) return false;
            // A distance of 1 at step 0.25 gives 4 steps and 5 samples, because i runs from 0 to
            // steps inclusive.
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / step));
            // At a step of 0.25, this limit allows about 128 units.
            if (steps > 512) return false;
            for (int i = 0; i <= steps; i++)
            {
                Vector3 sample = Vector3.Lerp(start, destination, (float)i / steps);
                if (!World.Walkable(sample) || World.Blocked(sample, radius)) return false;
                Vector3 old = Pos;
                old.y = 0f;
                Vector3 resolved = World.Resolve(sample, radius);
                resolved.y = 0f;
                if (!World.Walkable(resolved) || World.Blocked(resolved, radius)) return false;
                transform.position = resolved;
                Vector3 travel = resolved - old;
                float travelSqr = travel.sqrMagnitude;
                for (int k = 0; k < targets.Count; k++)
                {
                    Unit u = targets[k];
                    if (!Combat.Hostile(Team.Enemy, u) || hit.Contains(u)) continue;
                    Vector3 rel = u.Pos - old;
                    rel.y = 0f;
                    // Projects the unit's offset onto this sub-step's travel, clamped to the
                    // segment; with no travel, the test uses the start point.
                    float alongAtClosestApproachToUnitEdge = travelSqr > 1e-7f ? Mathf.Clamp01(Vector3.Dot(rel, travel) / travelSqr) : 0f;
                    float reach = width + u.radius;
                    // The reach is width plus the unit's radius, compared squared; width 0.9 and
                    // radius 0.5 give 1.4.
                    if ((rel - travel * alongAtClosestApproachToUnitEdge).sqrMagnitude > reach * reach) continue;
                    // Add returns false for a unit already hit, which keeps one hit per unit
                    // across the whole dash.
                    if (!hit.Add(u)) continue;
                    DealDamage(u, damage, direction, knock, 0f);
                    if (lightning) Bolt.Spawn(Pos + Vector3.up * 1.5f, u.Pos + Vector3.up, 0.12f, 0.15f);
                }
            }

            return true;
        }
    }
}
