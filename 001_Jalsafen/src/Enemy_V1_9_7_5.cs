/*
 * Drives several Ely enemy kinds from one partial Enemy class. Penumbra sunstrikes a hero who
 * lingers nearby by day, and at night swallows and holds them. Doors is a six-sided body whose
 * doors slam, knock and release helper enemies, and each door can be shut until the body is
 * grounded. Bride chooses each frame between a bouquet, a ribbon lash, a ring-shaped vow and a
 * veil teleport. The Gnomon and Longwalker roamers get definitions, visuals, damage-taken kits and
 * stance bits. Most attacks call BeginAttack, then schedule Telegraph callbacks that hit through
 * Combat and ErHit; the last telegraph is stored in tg, it returns st to S.Recover when it fires,
 * and the cooldowns erCdA–erCdD plus atkCd gate the next pick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Jalsafen;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        // ---- Penumbra: sunstrike by day, swallow at night -------------------
        private void PenumbraLocal(float dt, bool night)
        {
            // Only the local hero can be sunstruck or swallowed here. Remote heroes held by this
            // body are only hidden and shown, through PenumbraRemotes.
            Player hero = Player.I;
            // While a hero is swallowed, PenumbraHold runs alone each frame, so the remote refresh
            // and the dwell timer both pause.
            if (erHiding)
            {
                PenumbraHold(dt, hero, night);
                return;
            }
            // The remote slots are refreshed every 0.2 s rather than every frame.
            if ((erRemoteT -= dt) <= 0f)
            {
                erRemoteT = 0.2f;
                PenumbraRemotes();
            }
            // Each of these conditions zeroes the dwell timer, so the hero must then spend a
            // fresh, unbroken 2 s inside the disc.
            if (!hero || hero.dead || hero.ghost || !ElyRule.On || ElyTurn.Busy(this) || elyDawnstruck)
            {
                erLocalIn = 0f;
                return;
            }
            // Only horizontal distance counts, compared squared. For example, with ErDiscR 5, a
            // hero offset (3, y, 4) gives 25, which is not above 25, so the hero is inside.
            float disc = ErDiscR;
            Vector3 to = hero.Pos - Pos;
            to.y = 0f;
            if (to.sqrMagnitude > disc * disc)
            {
                erLocalIn = 0f;
                return;
            }
            // The hero must stay inside the disc for 2 s. The timer resets after each trigger, so
            // a hero who stays put is struck once every 2 s.
            erLocalIn += dt;
            if (erLocalIn < 2f)
            {
                return;
            }
            erLocalIn = 0f;
            // By day, or while erInvertUntil is still in the future, the dwell ends in a sunstrike
            // instead of a swallow.
            if (!night || Time.time < erInvertUntil)
            {
                ErHit(hero, 1f, to, 0f, 0f, 0f, 1f);
                Fx.Glow(hero.Pos + Vector3.up * 0.8f, Art.Hex("fff4d6"), 6, 0.6f, 1f, 0.08f, 0.7f);
                Hud.Float(hero.Pos + Vector3.up * 2.4f, "SUNSTRUCK", Art.Hex("ffd88a"), 0.8f);
                return;
            }
            // Puppet bodies skip the signature check; other bodies need ElyRule to allow the
            // signature move before they swallow.
            if (!puppet && !ElyRule.SignatureAllowed(this))
            {
                return;
            }
            PenumbraSwallow(hero);
        }

        /// <summary>
        /// Gives up if the hero is in state 1 or 2 with time left, is already held by something per
        /// ElyWorks, or is refused by ElyRule.TakeDisable, which shows RESIST unless quiet.
        /// Otherwise it marks the hero held and hides their visual.
        /// </summary>
        private void PenumbraSwallow(Player p)
        {
            if (p.elyHeroState == 1 || p.elyHeroState == 2)
            {
                if (Time.time < p.elyHeroUntil)
                {
                    return;
                }
            }
            if (ElyWorks.HoldsHero(p))
            {
                return;
            }
            if (!ElyRule.TakeDisable(p))
            {
                if (!ElyRule.Quiet)
                {
                    Hud.Float(p.Pos + Vector3.up * 2.4f, "RESIST", Art.Hex("a8b0c8"), 0.6f);
                }
                return;
            }
            // PenumbraHold reads the same LiveConfig key, so the damage split and the hold length
            // agree.
            float hide = LiveConfig.F("ely.penumbra.hide", 3f, 2f, 4f);
            // Sets hero state 2, owned by this netId, for 0.3 s longer than the local hide.
            // PenumbraRelease then finds the state still owned by this body and clears it itself.
            p.ElySetHeroState(2, netId, hide + 0.3f);
            erHiding = true;
            erHideUntil = Time.time + hide;
            // The first damage tick lands 0.5 s after the swallow.
            erHideDot = 0.5f;
            // Keeps the hidden visual object so that release re-enables exactly the one that was
            // disabled.
            erHiddenVis = p.visual;
            if (erHiddenVis)
            {
                erHiddenVis.gameObject.SetActive(false);
            }
            if (!ElyRule.Quiet)
            {
                Hud.Callout(p.Pos + Vector3.up * 2.6f, "SWALLOWED!", ErEmber, 1.2f);
            }
            Fx.Burst(p.Pos + Vector3.up * 0.6f, Art.Hex("2a2232"), 10, 2.4f, 0.1f, 0.6f, 0.4f);
            Sfx.PlayAt("seal", Pos, 0.45f, 0.08f);
            ErLog("swallowed the local hero");
        }

        /// <summary>
        /// Each frame, pins the held hero, keeps them stunned and deals damage ticks. It releases
        /// with no eject if the hero is missing, dead or no longer the local player.
        /// </summary>
        private void PenumbraHold(float dt, Player p, bool night)
        {
            if (!p || p.dead || p != Player.I)
            {
                PenumbraRelease(false);
                return;
            }
            // Places the hero at the enemy's horizontal position but keeps the hero's own height.
            Vector3 held = Pos;
            held.y = p.Pos.y;
            p.transform.position = held;
            // The stun is refreshed every frame to at least 0.12 s, so the hero stays unable to
            // act for the whole hold.
            p.stunT = Mathf.Max(p.stunT, 0.12f);
            float hide = LiveConfig.F("ely.penumbra.hide", 3f, 2f, 4f);
            erHideDot -= dt;
            if (erHideDot <= 0f)
            {
                // Adding 0.5 instead of assigning it keeps the 0.5 s cadence even when frame times
                // vary.
                erHideDot += 0.5f;
                // Each tick deals dmg·1.5·0.5/hide, and ticks come every 0.5 s over hide seconds,
                // so the total is about 1.5·dmg. For example, with hide 3, each tick is 0.25·dmg
                // and six ticks add up to 1.5·dmg. The Max guards the divisor.
                Hit hit = BuildDealDamageHit(p, dmg * 1.5f * 0.5f / Mathf.Max(0.5f, hide), Vector3.zero, 0f, 0f);
                hit.isDot = true;
                hit.burnDps = 0f;
                hit.burnDur = 0f;
                // Damage is capped so hp never drops below 1.5. For example, at hp 10 a 20-point
                // tick becomes 8.5; if less than 1 point of room is left, the tick is skipped.
                float room = p.hp - 1.5f;
                if (room >= 1f)
                {
                    hit.amount = Mathf.Min(hit.amount, room);
                    p.Damage(hit);
                }
            }
            // Ejects the hero when the hide time runs out, when night ends, or when an invert
            // window begins.
            if (Time.time >= erHideUntil || !night || Time.time < erInvertUntil)
            {
                PenumbraRelease(true);
            }
        }

        /// <summary>
        /// Repeat calls return early through erHiding. The hidden visual is restored before the
        /// hero check, so a missing hero cannot leave it disabled.
        /// </summary>
        private void PenumbraRelease(bool eject)
        {
            if (!erHiding)
            {
                return;
            }
            erHiding = false;
            Player hero = Player.I;
            if (erHiddenVis)
            {
                erHiddenVis.gameObject.SetActive(true);
            }
            erHiddenVis = null;
            if (!hero)
            {
                return;
            }
            // Clears the hero state only if it is still a swallow owned by this body, so a state
            // set by another holder is left alone.
            if (hero.elyHeroState == 2 && hero.elyHeroBy == netId)
            {
                hero.ElySetHeroState(0, 0, 0f);
            }
            // A release without eject, or a dead hero, only restores state and does not move the
            // hero.
            if (!eject || hero.dead)
            {
                return;
            }
            // Ejects along the hero's flattened facing. If the facing is nearly vertical, world
            // forward is used instead.
            Vector3 fwd = hero.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = Vector3.forward;
            }
            Vector3 center = Pos;
            center.y = 0f;
            // The drop point is 0.8 units beyond the disc edge, measured from the enemy's centre
            // at height 0.
            Vector3 dest = center + fwd.normalized * (ErDiscR + 0.8f);
            if (Nav.SafeOn)
            {
                dest = Nav.ClampTeleport(center, dest, NavSize.S, false);
            }
            // Snaps the point to walkable ground, then resolves overlap using the hero's radius.
            hero.transform.position = World.Resolve(World.NearestWalkable(dest, 60), hero.radius);
            Fx.Burst(hero.Pos + Vector3.up * 0.6f, Art.Hex("2a2232"), 8, 3f, 0.1f, 0.5f, 0.4f);
            Fx.Glow(hero.Pos + Vector3.up * 0.6f, ErEmber, 4, 0.4f, 0.8f, 0.07f, 0.6f);
        }

        // Remote heroes held by this body are hidden; stale slots are restored.
        private void PenumbraRemotes()
        {
            // erHidVis is indexed alongside erHidRemote. The first loop frees slots whose remote
            // is destroyed, dead, unshared, or no longer in state 2 held by this netId, and
            // re-shows their visuals. The second loop adds newly held remotes.
            if (erHidRemote == null)
            {
                return;
            }
            // When Net.ElyShared is off, every occupied slot is freed in the first loop and
            // nothing new is hidden.
            bool shared = Net.ElyShared;
            for (int i = 0; i < erHidRemote.Length; i++)
            {
                RemotePlayer remote = erHidRemote[i];
                if (!remote)
                {
                    erHidRemote[i] = null;
                    erHidVis[i] = null;
                }
                else if (!shared || remote.dead
                    || !ElyLight.RemoteState(remote.id, out _, out int state, out int holder, out _)
                    || state != 2 || holder != netId)
                {
                    if (erHidVis[i])
                    {
                        erHidVis[i].gameObject.SetActive(true);
                    }
                    erHidRemote[i] = null;
                    erHidVis[i] = null;
                }
            }
            if (!shared)
            {
                return;
            }
            foreach (KeyValuePair<string, RemotePlayer> pair in Net.Remotes)
            {
                RemotePlayer remote = pair.Value;
                if (remote && !remote.dead
                    && ElyLight.RemoteState(pair.Key, out _, out int state, out int holder, out _)
                    && state == 2 && holder == netId)
                {
                    bool known = false;
                    int free = -1;
                    // Stops as soon as the remote is already tracked, and otherwise notes the
                    // first empty slot. If no slot is free, that remote simply stays visible.
                    for (int i = 0; i < erHidRemote.Length; i++)
                    {
                        if (erHidRemote[i] == remote)
                        {
                            known = true;
                            break;
                        }
                        if (free < 0 && !erHidRemote[i])
                        {
                            free = i;
                        }
                    }
                    if (!known && free >= 0)
                    {
                        erHidRemote[free] = remote;
                        erHidVis[free] = remote.VisualRoot;
                        if (erHidVis[free])
                        {
                            erHidVis[free].gameObject.SetActive(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unconditionally shows and clears every remote slot, whatever the remotes' states.
        /// </summary>
        private void PenumbraRestoreRemotes()
        {
            if (erHidRemote == null)
            {
                return;
            }
            for (int i = 0; i < erHidRemote.Length; i++)
            {
                if (erHidVis[i])
                {
                    erHidVis[i].gameObject.SetActive(true);
                }
                erHidRemote[i] = null;
                erHidVis[i] = null;
            }
        }

        // ---- Doors: six doors, slams, knock, threshold, releases ------------
        private void DoorsChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // While grounded, the body neither moves nor attacks.
            if (Time.time < erGroundUntil)
            {
                desired = Vector3.zero;
                spdMul = 0f;
                return;
            }
            // Movement is set before any attack check, so the body keeps approaching even when
            // every attack is on cooldown.
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!ErReady)
            {
                return;
            }
            // Only one attack starts per frame, in priority order. First the night-only threshold
            // within 9 plus the hero radius, then slams within 8.5, then the day-only knock at
            // near melee range.
            if (ErNight && erCdC <= 0f && dist <= 9f + p.radius)
            {
                DoorsThreshold(p);
                return;
            }
            if (erCdA <= 0f && dist <= 8.5f)
            {
                DoorsSlams(p);
                return;
            }
            if (!ErNight && erCdB <= 0f && dist <= 3.4f + radius + p.radius)
            {
                DoorsKnock(p);
            }
        }

        /// <summary>
        /// Turns a world direction into a yaw relative to the body's facing and returns the door
        /// with the smallest angular gap. A near-zero direction returns door 0. For example, with
        /// facing 0 and a direction along +x (yaw 90), and no rig, doors 1 and 2 both differ by 30;
        /// the strict &lt; keeps door 1.
        /// </summary>
        private int DoorAt(Vector3 worldDir)
        {
            worldDir.y = 0f;
            if (worldDir.sqrMagnitude < 0.0001f)
            {
                return 0;
            }
            float yaw = Mathf.Atan2(worldDir.x, worldDir.z) * Mathf.Rad2Deg;
            float local = Mathf.DeltaAngle(transform.eulerAngles.y, yaw);
            int best = 0;
            float bestDiff = 999f;
            for (int k = 0; k < 6; k++)
            {
                float diff = Mathf.Abs(Mathf.DeltaAngle(local, erRig ? erRig.DoorYaw(k) : k * 60f));
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = k;
                }
            }
            return best;
        }

        /// <summary>
        /// This is the inverse of DoorAt: Sin/Cos on (facing + door yaw) follow the same Atan2(x,
        /// z) convention.
        /// </summary>
        private Vector3 DoorDir(int k)
        {
            float rad = (transform.eulerAngles.y + (erRig ? erRig.DoorYaw(k) : k * 60f)) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
        }

        /// <summary>
        /// Slams the door facing the hero and its two neighbours; for example, facing door 0 gives
        /// doors 5, 0 and 1 through (facing + step + 6) % 6. At night shut doors are skipped, but
        /// by day all three fire. Windups grow as 1, 1.3, 1.6 × wind with each slam that is added,
        /// so the slams ripple.
        /// </summary>
        private void DoorsSlams(Player p)
        {
            Vector3 dir = Flat(p.Pos - Pos);
            BeginAttack(dir);
            float wind = ElyRule.WindupMul(this);
            float mul = ErNight ? 1.5f : 1.3f;
            int facing = DoorAt(dir);
            int count = 0;
            int mask = 0;
            Telegraph lastTg = null;
            for (int step = -1; step <= 1; step++)
            {
                int door = (facing + step + 6) % 6;
                if (!ErNight || (erShut & 1 << door) == 0)
                {
                    Vector3 dk = DoorDir(door);
                    Vector3 o = ErClamp(Pos, Pos + dk * (radius * 0.8f));
                    float len = ErLen(o, dk, 8f);
                    int bit = 1 << door;
                    mask |= bit;
                    // bit, o, dk and len are new on each pass, so each callback swings and hits
                    // only its own door.
                    lastTg = Telegraph.Rect(o, dk, len, 3f, (1f + 0.3f * count) * wind, ErCol, () =>
                    {
                        if (erRig)
                        {
                            erRig.swingMask |= bit;
                            erRig.swing = 1f;
                        }
                        Fx.Dust(o + dk * len * 0.5f, 10, 3f, Game.CurrentMapDust);
                        Combat.Rect(o, dk, len, 3f, Team.Enemy, (Unit u) =>
                        {
                            ErHit(u, mul, dk, 5f, 0f, 0f, 0f);
                        });
                        Snd("block", 0.5f, 0.08f);
                    }, this, null);
                    count++;
                }
            }
            // No telegraph means all three doors were shut, which can only happen at night. The
            // body recovers at once, with a short 2 s cooldown instead of 7.
            if (!lastTg)
            {
                st = S.Recover;
                t = 0f;
                erCdA = 2f;
                return;
            }
            tg = lastTg;
            // The last telegraph has the longest windup, so its completion ends the attack.
            lastTg.onDone += () =>
            {
                st = S.Recover;
                t = 0f;
            };
            erCdA = 7f;
            // Covers the longest windup. For example, with count 3 this is 1.6·wind + 0.4.
            atkCd = (1f + 0.3f * (count - 1)) * wind + 0.4f;
            ErLog("slams " + count);
        }

        /// <summary>
        /// A single circle just in front of the body, 1.2 beyond its radius, with a windup of 0.8 ×
        /// WindupMul. The callback itself returns st to recovery.
        /// </summary>
        private void DoorsKnock(Player p)
        {
            Vector3 dir = Flat(p.Pos - Pos);
            BeginAttack(dir);
            Vector3 c = ErClamp(Pos, Pos + dir * (radius + 1.2f));
            float wind = 0.8f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(c, 3f, wind, ErCol, () =>
            {
                ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("e8dcc4"), 1.2f, 0.1f, false);
                Fx.Dust(c, 10, 3f, Game.CurrentMapDust);
                Combat.Circle(c, 3f, Team.Enemy, (Unit u) =>
                {
                    ErHit(u, 1f, u.Pos - c, 4f, 0f, 0f, 0f);
                });
                Snd("heavy", 0.5f, 0.08f);
                st = S.Recover;
                t = 0f;
            }, this, null);
            erCdB = 4f;
            atkCd = wind + 0.3f;
            ErLog("knock");
        }

        /// <summary>
        /// A 9-unit, 120° cone aimed at the hero. It reserves a heavy attack token for the windup,
        /// and its spray count scales with MobilePerf.FxScale, never going below 4.
        /// </summary>
        private void DoorsThreshold(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float wind = 1.2f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, wind);
            tg = Telegraph.Cone(o, d, 9f, 120f, wind, ErCol, () =>
            {
                Fx.Spray(o + Vector3.up * 1f + d * 1.5f, d, new Color(0.62f, 0.2f, 0.42f, 0.5f),
                    Mathf.Max(4, Mathf.RoundToInt(14f * MobilePerf.FxScale)), 10f, 0.6f, 0.16f, 0.7f);
                Combat.Cone(o, d, 9f, 120f, Team.Enemy, (Unit u) =>
                {
                    ErHit(u, 1.6f, d, 5f, 0f, 0f, 0f);
                });
                Snd("boom", 0.45f, 0.08f);
                st = S.Recover;
                t = 0f;
            }, this, null);
            erCdC = 7f;
            atkCd = wind + 0.4f;
            ErLog("threshold");
        }

        /// <summary>
        /// Schedules the next release 8 s ahead even when nothing spawns. 63 means bits 0–5 are all
        /// set, so every door is shut.
        /// </summary>
        private void DoorsRelease()
        {
            erReleaseAt = Time.time + 8f;
            if (erAdds == null || erShut == 63)
            {
                return;
            }
            int alive = 0;
            int slot = -1;
            for (int i = 0; i < erAdds.Length; i++)
            {
                if (erAdds[i] && !erAdds[i].dead)
                {
                    alive++;
                }
                else if (slot < 0)
                {
                    slot = i;
                }
            }
            // Uses the first empty or dead slot. It gives up with no slot, with 4 helpers alive,
            // or when the live count near the body is within 4 of the configured cap.
            if (slot < 0 || alive >= 4 || ElyLiveAt(Pos) >= Mathf.RoundToInt(LiveConfig.F("ely.liveCap", 165f, 150f, 180f)) - 4)
            {
                return;
            }
            // Searches from erAddNext mod 6 for the first open door.
            int door = -1;
            for (int i = 0; i < 6; i++)
            {
                int k = (erAddNext + i) % 6;
                if ((erShut & 1 << k) == 0)
                {
                    door = k;
                    break;
                }
            }
            if (door < 0)
            {
                return;
            }
            // Helper kinds rotate the Door family: coffer, crane, statue by the same counter.
            EnemyKind addKind = erAddNext % 3 == 0 ? EnemyKind.SleepingCoffer
                : erAddNext % 3 == 1 ? EnemyKind.Papercrane
                : EnemyKind.VigilStatue;
            // erAddNext advances only once a door is found, and it rotates both the starting door
            // and the kind. For example, with value 4, 4 % 3 is 1, giving a Papercrane, and the
            // search starts at door 4.
            erAddNext++;
            Vector3 dir = DoorDir(door);
            Vector3 at = ErClamp(Pos, Pos + dir * (radius + 1.8f));
            Enemy add = Spawn(addKind, at, level, false, false, RareId.None);
            if (!add)
            {
                return;
            }
            ElyRule.MarkBorn(add);
            erAdds[slot] = add;
            // Coffers are woken through CofferWake(false); the other kinds are simply aggroed.
            if (addKind == EnemyKind.SleepingCoffer)
            {
                add.CofferWake(false);
            }
            else
            {
                add.Aggro();
            }
            Fx.Glow(at + Vector3.up * 0.8f, new Color(0.62f, 0.2f, 0.42f), 8, 0.6f, 1.2f, 0.09f, 0.7f);
            Snd("block", 0.35f, 0.08f);
            ErLog("release " + addKind + " door " + door);
        }

        /// <summary>
        /// Sets the door's bit, resets its hit count, stores now + 20 in erDoorUntil and stuns the
        /// body for at least 1 s. A windup or lunge in progress is cancelled by destroying its
        /// telegraph.
        /// </summary>
        private void DoorShut(int k)
        {
            float now = Time.time;
            erShut |= 1 << k;
            erDoorHits[k] = 0;
            erDoorUntil[k] = now + 20f;
            stunT = Mathf.Max(stunT, 1f);
            if (tg)
            {
                if (st == S.Windup || st == S.Lunge)
                {
                    UnityEngine.Object.Destroy(tg.gameObject);
                    tg = null;
                    st = S.Recover;
                    t = 0f;
                }
            }
            Hud.Float(Pos + DoorDir(k) * radius + Vector3.up * 2.4f, "SHUT!", Art.Hex("e8dcc4"), 0.8f);
            Snd("block", 0.6f, 0.08f);
            // When all six doors are shut, the body is grounded and stunned for 6 s. Door i's time
            // becomes the grounding end plus i·0.5, i.e. 6.0, 6.5, … up to 8.5 s from now.
            if (erShut == 63)
            {
                erGroundUntil = now + 6f;
                stunT = Mathf.Max(stunT, 6f);
                for (int i = 0; i < 6; i++)
                {
                    erDoorUntil[i] = erGroundUntil + i * 0.5f;
                }
                Hud.Callout(Pos + Vector3.up * (height + 0.6f), "GROUNDED", Art.Hex("ffd27a"), 1.4f);
                PixelCamera.Shake(0.3f);
                Snd("thud", 0.6f, 0.08f);
            }
            // Refreshes the kit after each shut, so it reflects the new door mask or grounded
            // state.
            ErKit(true);
            ErLog("door " + k + " shut, mask " + erShut);
        }

        // ---- Bride: bouquet, ribbon lash, vow, veil step --------------------
        private void BrideChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // The approach is set before the ready check, so the Bride closes in even while every
            // attack is cooling down.
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!ErReady)
            {
                return;
            }
            // At night the vow (signature, within 8) and the veil (3–14 away) are tried first.
            // Then the lash (within 12, with mul 1.2 at night), then the bouquet (within 12).
            bool night = ErNight;
            if (night)
            {
                if (ErSig && erCdC <= 0f && dist <= 8f)
                {
                    BrideVow();
                    return;
                }
                if (erCdD <= 0f && dist >= 3f && dist <= 14f)
                {
                    // The veil runs as a coroutine that sets busy until it lands.
                    StartCoroutine(BrideVeil(p));
                    return;
                }
            }
            if (erCdB <= 0f && dist <= 12f)
            {
                BrideLash(p, night ? 1.2f : 1f, 0.8f);
                return;
            }
            if (erCdA <= 0f && dist <= 12f)
            {
                BrideBouquet(p, night);
            }
        }

        /// <summary>
        /// Leads the hero by 0.25 s of velocity. It places one circle on the aim and four at 3
        /// units around it, 90° apart from a random spin. All five share one windup; index 4 owns
        /// tg and the recovery.
        /// </summary>
        private void BrideBouquet(Player p, bool night)
        {
            Vector3 aim = p.Pos + p.vel * 0.25f;
            aim.y = 0f;
            BeginAttack(aim - Pos);
            float wind = 1f * ElyRule.WindupMul(this);
            float spin = UnityEngine.Random.value * 90f;
            float mul = night ? 1.1f : 1f;
            for (int i = 0; i < 5; i++)
            {
                Vector3 at = aim;
                if (i > 0)
                {
                    float rad = (spin + (i - 1) * 90f) * Mathf.Deg2Rad;
                    at = aim + new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * 3f;
                }
                at = ErClamp(Pos, at);
                bool last = i == 4;
                Telegraph g = Telegraph.Circle(at, 2.2f, wind, ErCol, () =>
                {
                    if (night)
                    {
                        Fx.Fire(at + Vector3.up * 0.3f, 4, 1.2f, 1.1f, 0.12f);
                    }
                    else
                    {
                        Fx.Burst(at + Vector3.up * 0.4f, Art.Hex("fbf6ea"), 6, 2.4f, 0.08f, 0.7f, 0.5f);
                    }
                    Combat.Circle(at, 2.2f, Team.Enemy, (Unit u) =>
                    {
                        ErHit(u, mul, u.Pos - at, 2f, 0f, 0f, 0f);
                    });
                    if (last)
                    {
                        Snd("hit", 0.4f, 0.08f);
                        st = S.Recover;
                        t = 0f;
                    }
                }, this, null);
                if (last)
                {
                    tg = g;
                }
            }
            erCdA = 6f;
            atkCd = wind + 0.3f;
            ErLog("bouquet");
        }

        /// <summary>
        /// Three 12-unit rectangles, at the centre and at −22° and +22°, with windups of first +
        /// 0.3·i. With first 0.8 and wind 1, the windups are 0.8, 1.1 and 1.4, and atkCd is 1.7,
        /// which is the last windup plus 0.3.
        /// </summary>
        private void BrideLash(Player p, float mul, float first)
        {
            Vector3 o = Pos;
            Vector3 dir = Flat(p.Pos - o);
            BeginAttack(dir);
            float wind = ElyRule.WindupMul(this);
            if (erRig)
            {
                erRig.lash = 1f;
            }
            for (int i = 0; i < 3; i++)
            {
                float yaw = i == 0 ? 0f : i == 1 ? -22f : 22f;
                Vector3 di = Quaternion.Euler(0f, yaw, 0f) * dir;
                float len = ErLen(o, di, 12f);
                bool last = i == 2;
                Telegraph f = Telegraph.Rect(o, di, len, 1.2f, (first + 0.3f * i) * wind, ErCol, () =>
                {
                    if (erRig)
                    {
                        erRig.lash = 1f;
                    }
                    SlashFx.Spawn(o + Vector3.up * 1.6f, di, len * 0.7f, 16f, ErNight ? ErEmber : Art.Hex("fbf6ea"), 1f, 0.12f, 1.2f, 0f);
                    Combat.Rect(o, di, len, 1.2f, Team.Enemy, (Unit u) =>
                    {
                        ErHit(u, mul, di, 3f, 0f, 0f, 0f);
                    });
                    if (last)
                    {
                        Snd("dash", 0.45f, 0.08f);
                        st = S.Recover;
                        t = 0f;
                    }
                }, this, null);
                if (last)
                {
                    tg = f;
                }
            }
            erCdB = 5f;
            atkCd = (first + 0.6f) * wind + 0.3f;
            ErLog("ribbon lash");
        }

        // Ten flames in a ring with one random gap.
        private void BrideVow()
        {
            // Flames sit every 36° on a radius-6 ring and all share one windup. lastIndex is the
            // highest index that is not the gap (9, or 8 when the gap is 9), so the recovery
            // always hangs on a flame that exists.
            BeginAttack(transform.forward);
            Vector3 center = Pos;
            center.y = 0f;
            float wind = 1.2f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, wind);
            int gap = UnityEngine.Random.Range(0, 10);
            int lastIndex = gap == 9 ? 8 : 9;
            for (int i = 0; i < 10; i++)
            {
                if (i != gap)
                {
                    float rad = i * 36f * Mathf.Deg2Rad;
                    Vector3 at = ErClamp(center, center + new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * 6f);
                    bool last = i == lastIndex;
                    Telegraph h = Telegraph.Circle(at, 2f, wind, ErCol, () =>
                    {
                        Fx.Fire(at + Vector3.up * 0.3f, 4, 1.4f, 1.4f, 0.14f);
                        Combat.Circle(at, 2f, Team.Enemy, (Unit u) =>
                        {
                            ErHit(u, 1.4f, u.Pos - at, 3f, 0f, 0f, 0f);
                        });
                        if (last)
                        {
                            Snd("fire", 0.45f, 0.08f);
                            st = S.Recover;
                            t = 0f;
                        }
                    }, this, null);
                    if (last)
                    {
                        tg = h;
                    }
                }
            }
            erCdC = 12f;
            atkCd = wind + 0.4f;
            ErLog("vow gap " + gap);
        }

        /// <summary>
        /// Picks a random side perpendicular to the hero and aims at a point 4 units beside the
        /// hero, then lands 8 units along that line from the start. invuln of 1.1 s covers the 1 s
        /// vanish. If both survive, it clears the lash cooldown and chains a lash with mul 1.2 and
        /// a shorter 0.5 first windup.
        /// </summary>
        private IEnumerator BrideVeil(Player p)
        {
            busy = true;
            erCdD = 9f;
            Vector3 side = Vector3.Cross(Vector3.up, Flat(p.Pos - Pos)) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            Vector3 toward = p.Pos + side * 4f - Pos;
            toward.y = 0f;
            // If the target point nearly coincides with the body, it falls back to the side
            // vector.
            Vector3 land = Pos + (toward.sqrMagnitude > 0.01f ? toward.normalized : side) * 8f;
            land.y = 0f;
            if (Nav.SafeOn)
            {
                land = Nav.ClampTeleport(Pos, land, navSize, false);
            }
            erVanished = true;
            invuln = 1.1f;
            Fx.Burst(Pos + Vector3.up * 1.6f, Art.Hex("f2ead8"), 10, 2f, 0.08f, 0.6f, 0.3f);
            Sfx.PlayAt("teleport", Pos, 0.4f, 0.08f);
            ErMarkCircle(land, 1.5f, 1f);
            float elapsed = 0f;
            while (elapsed < 1f && !dead)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
            if (!dead)
            {
                transform.position = World.Resolve(World.NearestWalkable(land, 60), radius);
            }
            erVanished = false;
            invuln = 0f;
            busy = false;
            Fx.Burst(Pos + Vector3.up * 1.6f, Art.Hex("f2ead8"), 10, 2.4f, 0.08f, 0.6f, 0.3f);
            ErLog("veil step");
            // If the Bride died during the vanish, st is left as it is; only a living body is sent
            // to recovery.
            if (dead || !p || p.dead)
            {
                if (!dead)
                {
                    st = S.Recover;
                    t = 0f;
                }
                yield break;
            }
            erCdB = 0f;
            BrideLash(p, 1.2f, 0.5f);
        }

        /// <summary>
        /// Ends shame after its 4 s once the turn is no longer busy. During a show-to-night window,
        /// each window serial is judged only once. HpFrac below 0.25 then shames and stuns the body
        /// for 4 s; for example, 0.2 shames, while 0.25 does not.
        /// </summary>
        private void BrideWatchShow(float now)
        {
            if (erShamed && now >= erShamedUntil && !ElyTurn.Busy(this))
            {
                erShamed = false;
                ErKit(true);
            }
            if (!ElyTurn.Busy(this) || !ElyTurn.ShowToNight(this))
            {
                return;
            }
            int serial = ElyTurn.WindowSerial(this);
            if (serial == erWinSerial)
            {
                return;
            }
            erWinSerial = serial;
            if (HpFrac >= 0.25f)
            {
                return;
            }
            erShamed = true;
            erShamedUntil = now + 4f;
            stunT = Mathf.Max(stunT, 4f);
            ErKit(true);
            if (!ElyRule.Quiet)
            {
                Hud.Callout(Pos + Vector3.up * (height + 0.6f), "FALLS SHAMED", Art.Hex("f2ead8"), 1.6f);
            }
            ErLog("falls shamed");
        }

        // ---- Roamers: Gnomon and Longwalker ---------------------------------
        private bool IsRoamerKind
        {
            get { return kind == EnemyKind.Gnomon || kind == EnemyKind.Longwalker; }
        }

        /// <summary>
        /// Night counts only when the body has not been marked elyUnturned.
        /// </summary>
        private bool RmNight
        {
            get { return elyNight && !elyUnturned; }
        }

        private Color RmCol
        {
            get
            {
                if (!rare)
                {
                    return Telegraph.EnemyColor;
                }
                return Telegraph.RareColor;
            }
        }

        private static float GnomonWalk
        {
            get { return LiveConfig.F("ely.gnomon.walk", 1.1f, 0.6f, 1.8f); }
        }

        private bool RmHeld
        {
            get { return false; }
        }

        private bool RmReady
        {
            get
            {
                return atkCd <= 0f && !busy && !elyDawnstruck && ElyRule.CanStartAttack(this)
                    && !ElyTurn.HoldsAttacks(this) && !RmHeld;
            }
        }

        /// <summary>
        /// Returns true with a filled definition only for Gnomon and Longwalker; every other kind
        /// gets the default and false.
        /// </summary>
        private static bool RoamersDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.Gnomon:
                    d = new EnemyDef
                    {
                        name = "Gnomon", arch = Archetype.Slam, hp = 9800f, dmg = 170f, speed = 2.4f, range = 12f,
                        xp = 950f, radius = 1.6f, height = 4.85f, aggro = 10f, element = Element.Arcane
                    };
                    return true;
                case EnemyKind.Longwalker:
                    d = new EnemyDef
                    {
                        name = "Longwalker", arch = Archetype.Support, hp = 9800f, dmg = 120f, speed = 2.4f, range = 3f,
                        xp = 950f, radius = 1.3f, height = 4.65f, aggro = 0f, element = Element.Arcane
                    };
                    return true;
                default:
                    d = default(EnemyDef);
                    return false;
            }
        }

        /// <summary>
        /// Same kind filter as RoamersDef. The Longwalker's night name differs from its day name.
        /// </summary>
        private static bool RoamersNight(EnemyKind k, out ElyNightDef n)
        {
            switch (k)
            {
                case EnemyKind.Gnomon:
                    n = new ElyNightDef
                    {
                        name = "Gnomon", overlay = "ely_gnomon", speed = 1f, window = 1.4f,
                        role = ElyRole.Roamer, element = Element.Arcane
                    };
                    return true;
                case EnemyKind.Longwalker:
                    n = new ElyNightDef
                    {
                        name = "Tallyman", overlay = "ely_longwalker", speed = 1f, window = 1.4f,
                        role = ElyRole.Roamer, element = Element.Arcane
                    };
                    return true;
                default:
                    n = default(ElyNightDef);
                    return false;
            }
        }

        /// <summary>
        /// Every kind that is not a Gnomon reads the tally key.
        /// </summary>
        private float RmNightTake
        {
            get
            {
                if (kind != EnemyKind.Gnomon)
                {
                    return LiveConfig.F("ely.tally.nightTake", 1f, 0.8f, 1.2f);
                }
                return LiveConfig.F("ely.gnomon.nightTake", 1f, 0.8f, 1.2f);
            }
        }

        /// <summary>
        /// Fails if the rig cannot be built. A Longwalker gets nine rays, each starting at 12; the
        /// array is shared by reference with the rig, and the leash is effectively unlimited. A
        /// Gnomon is leashed at 22.
        /// </summary>
        private bool RoamersVisual(float scale)
        {
            rmRig = ElyRigs.BuildRoamers(visual, this, kind, scale, corrupted);
            if (!rmRig)
            {
                return false;
            }
            crig = rmRig;
            ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
            if (kind == EnemyKind.Longwalker)
            {
                rmRays = new float[9];
                for (int i = 0; i < 9; i++)
                {
                    rmRays[i] = 12f;
                }
                rmRig.rays = rmRays;
                leashR = 9999f;
            }
            else
            {
                leashR = 22f;
            }
            return true;
        }

        /// <summary>
        /// Resets the rig drives, the aggro radius and the cone timer on each day/night face. When
        /// day comes, a Longwalker ends the count on a local hero it holds in state 3; a netId of 0
        /// is never treated as the holder.
        /// </summary>
        private void RoamersOnFace(bool night)
        {
            if (rmRig)
            {
                rmRig.ResetDrives();
            }
            aggroR = kind == EnemyKind.Gnomon ? 10f : 0f;
            rmConeIn = 0f;
            if (kind == EnemyKind.Longwalker && !night)
            {
                Player hero = Player.I;
                if (hero && hero.elyHeroState == 3 && hero.elyHeroBy == netId && netId != 0)
                {
                    TlEndCount(hero);
                }
            }
            if (puppet)
            {
                return;
            }
            RmKit();
        }

        /// <summary>
        /// rmKitKey caches the last night flag, so SetKit runs only when RmNight changes. A take
        /// below 1 goes in the first slot and above 1 in the second, with 1 in the other; for
        /// example, 0.8 gives (0.8, 1) and 1.2 gives (1, 1.2).
        /// </summary>
        private void RmKit()
        {
            if (puppet || !IsRoamerKind)
            {
                return;
            }
            int key = RmNight ? 1 : 0;
            if (key == rmKitKey)
            {
                return;
            }
            rmKitKey = key;
            float take = RmNight ? RmNightTake : 1f;
            ElyRule.SetKit(this, take < 1f ? take : 1f, take > 1f ? take : 1f);
        }

        /// <summary>
        /// Packs rmCountAny into bit 1 and rmDark into bit 2. Every kind other than Longwalker
        /// reports 0.
        /// </summary>
        private int RoamersStance()
        {
            if (kind != EnemyKind.Longwalker)
            {
                return 0;
            }
            return (rmCountAny ? 1 : 0) | (rmDark ? 2 : 0);
        }

        /// <summary>
        /// Unpacks the bits into rmCountAny and rmDarkIn, and starts a 0.35 s flash only when bit 1
        /// turns on.
        /// </summary>
        private void RoamersApplyStance(int bits)
        {
            if (kind != EnemyKind.Longwalker)
            {
                return;
            }
            int prev = rmStanceIn;
            rmStanceIn = bits;
            if ((bits & 1) != 0 && (prev & 1) == 0)
            {
                rmFlashUntil = Time.time + 0.35f;
            }
            rmCountAny = (bits & 1) != 0;
            rmDarkIn = (bits & 2) != 0;
        }
    }
}
