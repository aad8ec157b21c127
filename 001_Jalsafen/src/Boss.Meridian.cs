/*
 * Runs the Meridian boss fight: the boss rises once its last chain breaks, picks attacks by phase,
 * and telegraphs circles, lanes and cones that strike after a warning delay. It also tracks three
 * breakable rings and a Loose Star that a Lodestar holder can claim. Every delayed strike captures
 * meridianAttackGeneration and does nothing once it has changed, so StunMeridian,
 * ClearMeridianTransient and each new MeridianAttack cancel strikes still pending. Ring breaks and
 * star claims are settled where RunsHere holds and sent with SendMeridianReaction;
 * LodeNetReaction, ApplyMeridianPartMask and LodeBossApply replay them on other screens.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        /// <summary>The last chain breaks: the boss rises over four seconds
        /// behind a cross of lanes, then the fight begins.</summary>
        IEnumerator MeridianRise()
        {
            // meridianRising makes MeridianChained false and makes AcceptMeridianHit refuse every
            // hit until the rise ends; busy keeps other attacks from starting meanwhile.
            meridianRising = true;
            st = S.Awakening;
            busy = true;
            meridianTithe = 1f;
            foreach (LineRenderer chain in meridianChains) if (chain) chain.enabled = false;
            // The rise is announced to the room as brazier action 4 only here, and not while
            // Net.ReplayingLode is set. LodeNetBrazier(4) starts the same coroutine on other
            // screens.
            if (RunsHere && Net.RoomPv >= 5 && !Net.ReplayingLode) Net.BossBrazier(4);
            // The starfed flag is consumed here: it was queued in meridianNextStarfed and is
            // cleared so that it applies to this rise only.
            meridianStarfed = meridianNextStarfed;
            meridianNextStarfed = false;
            // Starfed raises max HP by 15% and refills to it, so a 100000 HP boss starts at
            // 115000.
            if (meridianStarfed) { maxHp *= 1.15f; hp = maxHp; }
            Hud.Banner("THE MERIDIAN RISES", meridianStarfed ? "Starfed - the fallen satellite empowers it" : "The last chain breaks", LodeKit.Needle);
            // Four lanes at 0, 90, 180 and 270 degrees from the arena center, each 28 long and 2.5
            // wide, with a 1 s warning, 1x damage and knock 14.
            for (int i = 0; i < 4; i++)
                MeridianLane(center, Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward, 28f, 2.5f, 1f, 1f, 14f, 0f);
            // The timer accumulates frame deltas, so the rise lasts about 4 s of game time
            // whatever the frame rate.
            for (float t = 0f; t < 4f; t += Time.deltaTime)
            {
                // Rise eases from 0 to 0.35 over the 4 s; MeridianAttack later sets it to 0.35, or
                // to 1 in phase 3.
                if (meridianRig) meridianRig.Rise = Mathf.SmoothStep(0f, 0.35f, t / 4f);
                yield return null;
            }
            meridianRising = false;
            st = S.Fight;
            busy = false;
            // The first attack comes after 1.2 s. summonT is pushed far out, and meridianTossAt at
            // 0 means phase 3 opens with the star toss.
            nextAttack = 1.2f;
            summonT = 99999f;
            meridianTossAt = 0f;
        }

        /// <summary>Next attack id. A stun is waited out; phase 1 uses the
        /// first three attacks; phase 3 tosses the star at most every 25s.
        /// Attacks tied to a broken ring fall back to the sweep.</summary>
        int PickMeridianAttack()
        {
            // -1 is returned when the "lode" switch is off.
            if (LiveConfig.Off("lode")) return -1;
            // While a stun lasts, 48 is picked, and MeridianAttack then only waits out the
            // remaining stun.
            if (Time.time < meridianStunUntil) return 48;
            if (phase == 1) return AtkMeridianFirst + Di(0, 3);
            // meridianTossAt is reset to 0 by MeridianRise and MeridianPhase, so entering phase 3
            // gives the toss at once; after that it comes at most once every 25 s.
            if (phase == 3 && Time.time >= meridianTossAt)
            {
                meridianTossAt = Time.time + 25f;
                return 46;
            }
            int roll = Di(0, 5);
            if (phase == 3)
            {
                // In phase 3, roll values below 2 give the first two attacks, 2 gives Eastward
                // Suspension (44) and anything else gives the starfall waves (47).
                if (roll < 2) return AtkMeridianFirst + roll;
                return roll == 2 ? 44 : 47;
            }
            // In phase 2, roll 0 or 1 gives the first two attacks, 2 gives 43, 3 gives 44, and
            // anything else gives 45.
            int pick = roll < 2 ? AtkMeridianFirst + roll : roll == 2 ? 43 : roll == 3 ? 44 : 45;
            // Attack 43 belongs to ring 0 and attack 45 to ring 1; once that ring's life is at or
            // below zero, the Gimbal Sweep is used instead. Attack 44 has no ring check.
            if (pick == 43 && meridianRingLife[0] <= 0f) return AtkMeridianFirst;
            if (pick == 45 && meridianRingLife[1] <= 0f) return AtkMeridianFirst;
            return pick;
        }

        /// <summary>Filters a hit on the Meridian: nothing lands while it is
        /// chained or rising, exposure raises the damage, and damage on the
        /// ring facing the attacker breaks that ring (stun, and exposure for
        /// the third ring).</summary>
        bool AcceptMeridianHit(ref Hit h)
        {
            // Chained, rising, or a ghost's strike does nothing.
            if (MeridianChained || meridianRising || Ghosts.Is(h.source)) return false;
            // Exposure scales the hit before ring damage is worked out, so an exposed boss also
            // loses ring life faster.
            if (Time.time < meridianExposedUntil) h.amount *= meridianExposeMultiplier;
            // Damage over time, hits with no live source and hits on a Replica change only the
            // amount, never ring life.
            if (!h.isDot && (bool)(Object)h.source && !Replica)
            {
                Vector3 d = h.source.Pos - Pos; d.y = 0f;
                // SignedAngle returns -180 to 180 around the up axis, and +180 with Repeat maps it
                // into 0 to 360. An attacker straight ahead gives 180, which is ring 1. One
                // straight behind gives 0, which is ring 0. One at +90 gives 270, which is ring 2,
                // and one at -90 gives 90, which is ring 0.
                float ang = Mathf.Repeat(Vector3.SignedAngle(transform.forward, d, Vector3.up) + 180f, 360f);
                int ring = Mathf.Min(2, (int)(ang / 120f));
                if (meridianRingLife[ring] > 0f)
                {
                    // The ring takes the hit after damageTakenMul (floored at 0.01) and armor
                    // falloff. Armor 120 halves it, so 100 damage removes 50 ring life, or 65 when
                    // LodeRule.Brittle holds.
                    float contribution = h.amount * Mathf.Max(0.01f, damageTakenMul) * (1f - (armor / (armor + 120f)));
                    meridianRingLife[ring] -= contribution * (LodeRule.Brittle(this) ? 1.3f : 1f);
                    if (meridianRingLife[ring] <= 0f)
                    {
                        if ((bool)(Object)meridianRig) meridianRig.Broken[ring] = true;
                        // Bit `ring` of platesBroken records the break, so breaking rings 0 and 2
                        // leaves the mask at 5. ApplyMeridianPartMask reads the same layout.
                        platesBroken |= 1 << ring;
                        // Ring 2 stuns for 5 s, sends code 2 and opens a 5 s window of 1.4x
                        // damage. Rings 0 and 1 stun for 1.2 s and send code 1, matching what
                        // LodeNetReaction applies.
                        StunMeridian(ring == 2 ? 5f : 1.2f);
                        SendMeridianReaction(ring == 2 ? 2 : 1);
                        if (ring == 2) { meridianExposedUntil = Time.time + 5f; meridianExposeMultiplier = 1.4f; }
                        Fx.Burst(Pos + Vector3.up * 5f, LodeKit.Needle, 28, 5f, 0.14f, 0.5f, 0.6f);
                        Sfx.Play("ice", 0.8f, 0.08f);
                        Hud.Float(Pos + Vector3.up * 8f, "RING BREAK", LodeKit.Needle, 1.2f);
                    }
                }
            }
            // Any hit that gets past the first check is accepted, whether or not it touched a
            // ring.
            return true;
        }

        /// <summary>Victory drops: the Needle (chance rises with magic find),
        /// the Falling Stars drop when the fight was starfed, and a rare for a
        /// large enough tithe share.</summary>
        void RewardMeridian()
        {
            // The local player is held in a variable named hp here. Nothing drops for a missing
            // player or a ghost.
            Player hp = Player.I;
            if (!hp || hp.ghost) return;
            // Needle chance is the LiveConfig value (called with 0.12, 0 and 0.3) plus 0.0002 per
            // MagicFind, times Loot.MythicMul, capped at 1. For example, MagicFind 300 gives (0.12
            // + 0.06) x MythicMul.
            if (!SharedLootObserved && Random.value < Mathf.Min(1f, (LiveConfig.F("lode.needle", 0.12f, 0f, 0.3f) + hp.MagicFind * 0.0002f) * Loot.MythicMul))
                LootDrop.SpawnItem(Pos + Vector3.right * 2f, Loot.Mythic(Power.MeridianNeedle, level + 2), false, "meridian");
            // The Falling Stars roll happens only when this fight was starfed; the three drops are
            // rolled independently.
            if (!SharedLootObserved && meridianStarfed && Random.value < Mathf.Min(1f, LiveConfig.F("lode.starfed", 0.06f, 0f, 0.2f) * Loot.MythicMul))
                LootDrop.SpawnItem(Pos - Vector3.right * 2f, Loot.Mythic(Power.FallingStars, level + 2), false, "starfed");
            // The rare is given for the personal tithe total reaching the configured share, not by
            // chance; its rarity roll uses Rarity.Rare and 20 as arguments.
            if (!SharedLootObserved && meridianPersonal >= LiveConfig.F("lode.titheShare", 60f, 10f, 400f))
                LootDrop.SpawnItem(Pos + Vector3.forward * 2f, Loot.GenerateAt(Pos, level + 2, Loot.RollRarity(hp.MagicFind, Rarity.Rare, 20f), null, Power.None), false, "tithe_share");
            Hud.Tip("unchained", "Unchained", "You unchained the Meridian and defeated the bearer of the Lodestar.", "ffd34a");
        }

        /// <summary>
        /// Every Meridian strike is arcane and unblockable. Its amount is 1027.5 per damage unit,
        /// x1.15 when starfed, capped at LodeHeroHitCap; dmg 1.4 gives 1438.5, or 1654.3 when
        /// starfed.
        /// </summary>
        Hit MeridianHit(float dmg, Vector3 dir, float knock, float root = 0f) =>
            new Hit
            {
                source = this,
                amount = Mathf.Min(LodeHeroHitCap, 1027.5f * dmg * (meridianStarfed ? 1.15f : 1f)),
                element = Element.Arcane,
                dir = dir,
                knock = knock,
                root = root,
                unblockable = true,
            };

        /// <summary>
        /// Effects only; no damage is dealt here.
        /// </summary>
        void MeridianImpact(Vector3 c, float size)
        {
            // Flash, dust, sound, and a shake when the player is close.
            ImpactFlash.Spawn(c + Vector3.up, LodeKit.Needle, size, 0.16f, true);
            Fx.Dust(c, 12, size * 2f, Game.CurrentMapDust);
            Sfx.PlayAt("heavy", c, 0.6f, 0.08f);
            // A squared distance below 400 means the player is within 20 units of the impact.
            if (Player.I && (Player.I.Pos - c).sqrMagnitude < 400f) PixelCamera.Shake(0.16f);
        }

        void MeridianCircle(Vector3 c, float radius, float warning, float damage, float knock, System.Action after = null)
        {
            // The generation is captured when the telegraph is created; if a stun or a new attack
            // bumps it before the warning ends, the callback returns without effects or damage.
            int generation = meridianAttackGeneration;
            Telegraph.Circle(c, radius, warning, Telegraph.BossColor, () =>
            {
                // The `!this` check covers a boss object that Unity destroyed during the warning.
                if (!this || dead || generation != meridianAttackGeneration) return;
                MeridianImpact(c, radius * 0.6f);
                // The knock direction runs from the circle's center to each unit; `after` runs
                // only when the strike actually lands.
                Combat.Circle(c, radius, Team.Enemy, (Unit u) => u.Damage(MeridianHit(damage, u.Pos - c, knock)));
                after?.Invoke();
            }, this);
        }

        void MeridianLane(Vector3 c, Vector3 dir, float len, float width, float warning, float damage, float knock, float root = 0f)
        {
            // Same cancellation rule as MeridianCircle: the lane does nothing if the generation
            // changed during its warning.
            int generation = meridianAttackGeneration;
            Telegraph.Rect(c, dir, len, width, warning, Telegraph.BossColor, () =>
            {
                if (!this || dead || generation != meridianAttackGeneration) return;
                MeridianImpact(c + dir * len * 0.5f, 2f);
                // Every unit in the lane is pushed along the lane direction and rooted for `root`
                // seconds.
                Combat.Rect(c, dir, len, width, Team.Enemy, (Unit u) => u.Damage(MeridianHit(damage, dir, knock, root)));
            }, this);
        }

        System.Collections.IEnumerator MeridianAttack(int id, Player target)
        {
            // Bumping the generation first cancels any telegraph still pending from the previous
            // attack.
            meridianAttackGeneration++;
            busy = true;
            if ((bool)(Object)meridianRig) { meridianRig.Rise = phase == 3 ? 1f : 0.35f; meridianRig.Strike = 0.6f; }
            // With no target, the boss aims 9 units straight ahead. The aim is flattened, and a
            // direction shorter than 0.1 falls back to the boss's facing.
            Vector3 tp = target ? Mark(target) : Pos + transform.forward * 9f;
            Vector3 dir = tp - Pos; dir.y = 0f; dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;

            if (id == AtkMeridianFirst) // The Gimbal Sweep: a wide cone in front of the boss.
            {
                // `side` only sets which way the rig animates the sweep; the cone itself is
                // symmetric about dir.
                float side = Dv() < 0.5f ? -1f : 1f;
                Vector3 apex = Pos;
                int generation = meridianAttackGeneration;
                if ((bool)(Object)meridianRig) meridianRig.Sweep = side;
                // The cone is 11 long and 150 degrees wide, with a 1.1 s warning. The apex is
                // copied when the telegraph is created, so the strike lands where the boss stood
                // then.
                Telegraph.Cone(apex, dir, 11f, 150f, 1.1f, Telegraph.BossColor, () =>
                {
                    if (!this || dead || generation != meridianAttackGeneration) return;
                    MeridianImpact(apex + dir * 5f, 3f);
                    Combat.Cone(apex, dir, 11f, 150f, Team.Enemy, (Unit u) => u.Damage(MeridianHit(1.4f, u.Pos - apex, 10f)));
                }, this);
                yield return new WaitForSeconds(1.4f);
            }
            else if (id == 41) // The Reflected Gimbal: two offset lanes toward the aim.
            {
                // Each lane turns the aim by its own offset, within 32 and 42 degrees. The lanes
                // deal 1.1x damage with no knock but root for 0.6 s, 0.4 s apart.
                float aOffset = Dr(-32f, 32f), bOffset = Dr(-42f, 42f);
                MeridianLane(Pos, Quaternion.Euler(0f, aOffset, 0f) * dir, 28f, 2.6f, 0.9f, 1.1f, 0f, 0.6f);
                yield return new WaitForSeconds(0.4f);
                MeridianLane(Pos, Quaternion.Euler(0f, bOffset, 0f) * dir, 28f, 2.6f, 0.9f, 1.1f, 0f, 0.6f);
                yield return new WaitForSeconds(1.1f);
            }
            else if (id == 42) // The Eye Of Signification: a central slam that pulls the player in.
            {
                // The slam warns for 3 s while the loop below pulls the player toward the boss for
                // the same 3 s.
                MeridianCircle(Pos, 6f, 3f, 1.8f, 12f);
                for (float t = 0f; t < 3f; t += Time.deltaTime)
                {
                    // Called every frame; PullMeridian itself skips players beyond 18 units,
                    // dashing, holding the Lodestar, in a safe zone or under a brazier pull lock.
                    PullMeridian(Pos, 18f, 2.4f);
                    yield return null;
                }
            }
            else if (id == 43) // Northward Suspension: a lane across the arena, then back.
            {
                // The start is 17 units behind the center along the aim, so the 34-long lane
                // passes through the center. The return lane starts from the far end of that span
                // and has a shorter 0.35 s warning.
                Vector3 start = World.Resolve(World.NearestWalkable(center - dir * 17f), 1f);
                MeridianLane(start, dir, 34f, 3.2f, 1f, 1.3f, 12f, 0f);
                yield return new WaitForSeconds(2.8888888f);
                MeridianLane(start + dir * 34f, -dir, 34f, 3.2f, 0.35f, 1.3f, 12f, 0f);
                yield return new WaitForSeconds(2.25f);
            }
            else if (id == 44) // Eastward Suspension: three circles that each leave a satellite.
            {
                int count = 3;
                // The circles gather around the unit LodeRule.Heaviest returns within 18 units, or
                // around the boss when there is none.
                Unit heroic = LodeRule.Heaviest(Pos, 18f, null);
                Vector3 focus = heroic ? heroic.Pos : Pos;
                for (int i = 0; i < count; i++)
                {
                    float ang = Dr(0f, 360f), dist = Dr(6f, 8f);
                    // The loop variable is copied because C# shares one `i` across a for loop; by
                    // the time the delayed callbacks run, `i` would be 3 and index past the slots.
                    int slot = i;
                    Vector3 spot = World.Resolve(World.NearestWalkable(focus + Quaternion.Euler(0, ang, 0) * Vector3.forward * dist), 1.6f);
                    LodePlumbTell.Show(spot, 1.6f);
                    MeridianCircle(spot, 3.5f, 1.6f, 1.6f, 8f, () =>
                    {
                        // A satellite already in this slot is destroyed before the new one
                        // replaces it, so at most three exist.
                        if (meridianSatellites[slot]) Destroy(meridianSatellites[slot].gameObject);
                        meridianSatellites[slot] = MeridianSatellite.Create(spot);
                    });
                }
                yield return new WaitForSeconds(2f);
            }
            else if (id == 45) // Southward Suspension: six sweeping beams, cut short by satellites.
            {
                float safe = Dr(-45f, 45f);
                for (int i = 0; i < 6; i++)
                {
                    // The six beams run from safe-45 to safe+45 degrees in 18-degree steps. With
                    // safe = 10 they point at -35, -17, 1, 19, 37 and 55.
                    Vector3 line = Quaternion.Euler(0f, safe - 45f + i * 18f, 0f) * dir;
                    float length = 20f;
                    // Each satellite can only shorten a beam's length from its 20-unit default,
                    // never lengthen it.
                    for (int j = 0; j < 3; j++) if (meridianSatellites[j]) length = Mathf.Min(length, meridianSatellites[j].BeamDistance(Pos, line, length));
                    MeridianLane(Pos, line, length, 3f, i == 0 ? 0.9f : 0.35f, 1.2f, 2f);
                    // The first beam warns 0.9 s and the rest 0.35 s, each timed with its wait,
                    // for 2.65 s in all.
                    yield return new WaitForSeconds(i == 0 ? 0.9f : 0.35f);
                }
            }
            else if (id == 46) // The Starfall toss: a circle at the target's mark drops the Loose Star.
            {
                Vector3 gathercell = World.Resolve(World.NearestWalkable(tp), 1f);
                // The Loose Star drops only if the circle lands; a stun during its 1.4 s warning
                // cancels both.
                MeridianCircle(gathercell, 4f, 1.4f, 1.5f, 10f, () => DropMeridianStar(gathercell));
                yield return new WaitForSeconds(1.8f);
            }
            else if (id == 47) // Three starfall waves at the heaviest hero.
            {
                int waves = 3;
                // A Replica only waits 5.1 s, the length of three 1.7 s waves, and spawns no
                // circles of its own.
                if (Replica)
                {
                    yield return new WaitForSeconds(5.1f);
                }
                else
                {
                    for (int i = 0; i < waves; i++)
                    {
                        // A death, a stun or leaving the Fight state ends the waves early.
                        if (dead || Stunned || st != S.Fight) break;
                        Player heroic = MeridianHeaviestHero(out string heroId);
                        if (!heroic) break;
                        Vector3 goal = heroic.Pos;
                        // Each wave is sent to the room with its 1-based index before the local
                        // circles are placed with no elapsed time.
                        Net.LodeStarfallWave(i + 1, heroId, phase, Pos, goal);
                        LodeStarfallWave(Pos, goal, 0f);
                        yield return new WaitForSeconds(1.7f);
                    }
                }
            }
            else if (id == 48) // The Gimbal Stagger: wait out the stun.
            {
                // The wait is the stun's remaining time, held between 1.2 and 5 s.
                yield return new WaitForSeconds(Mathf.Clamp(meridianStunUntil - Time.time, 1.2f, 5f));
            }
            else if (id == AtkMeridianLast) // The Rising Condition
            {
                // Runs the rise as a nested coroutine, so EndAttack below waits until the rise has
                // finished.
                yield return MeridianRise();
            }
            if ((bool)(Object)meridianRig) { meridianRig.Strike = 0f; meridianRig.Sweep = 0f; }
            // The rig is reset and EndAttack(1.5) runs after every attack id, including ids that
            // match no branch.
            EndAttack(1.5f);
        }

        /// <summary>The heaviest hero in the arena: highest weight, then
        /// nearest, then the smallest hero id.</summary>
        Player MeridianHeaviestHero(out string heroId)
        {
            // The local player counts only if alive, not a ghost and within the arena with a
            // 7-unit margin. heroId is then Net.MyId, or empty without one.
            Player best = Player.I && !Player.I.dead && !Player.I.ghost && InArena(Player.I.Pos, 7f) ? Player.I : null;
            heroId = best ? (Net.MyId ?? "") : "";
            int bestW = best ? LodeRule.Weight(best) : -1;
            float bestD = best ? (best.Pos - Pos).sqrMagnitude : float.MaxValue;
            // Outside a shared room, the local player is the only candidate.
            if (!Shared) return best;
            foreach (KeyValuePair<string, RemotePlayer> id in Net.Remotes)
            {
                RemotePlayer r = id.Value;
                if (!r || r.dead || !InArena(r.Pos, 7f)) continue;
                int w = Net.LodeHeroWeight(id.Key);
                float d = (r.Pos - Pos).sqrMagnitude;
                // Lower weight loses. At equal weight, a squared distance more than 0.001 farther
                // loses. At equal weight and distance, the ordinally smaller id wins, so every
                // screen settles the same tie the same way.
                if (w < bestW) continue;
                if (w == bestW && d > bestD + 0.001f) continue;
                if (w == bestW && Mathf.Abs(d - bestD) <= 0.001f && string.CompareOrdinal(id.Key, heroId) >= 0) continue;
                // A remote wins only if GhostPlayer gives a live Player; otherwise the previous
                // best is kept.
                Player candidate = r.GhostPlayer();
                if (!candidate || candidate.dead) continue;
                best = candidate; heroId = id.Key; bestW = w; bestD = d;
            }
            return best;
        }

        /// <summary>One starfall wave: three circles along the line from the
        /// boss to the target, landing 1.0/1.25/1.5 seconds after the wave
        /// starts. A late arrival skips the circles that have already landed.</summary>
        public void LodeStarfallWave(Vector3 from, Vector3 at, float elapsedSeconds)
        {
            // The non-finite checks reject bad network values. An elapsed time of 1.5 s or more
            // would leave every circle's wait at or below zero, so the wave is dropped.
            if (!meridian || dead || Stunned || st != S.Fight || !float.IsFinite(elapsedSeconds) ||
                elapsedSeconds >= 1.5f || !float.IsFinite(from.x) || !float.IsFinite(from.z) ||
                !float.IsFinite(at.x) || !float.IsFinite(at.z)) return;
            Vector3 dir = at - from; dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            for (int i = 0; i < 3; i++)
            {
                // Circle i lands 1 + 0.25i seconds after the wave started. Arriving 1.1 s late
                // gives waits of -0.1 (skipped), 0.15 and 0.4; a negative elapsed time counts as
                // 0.
                float wait = 1f + i * 0.25f - Mathf.Max(0f, elapsedSeconds);
                if (wait <= 0f) continue;
                // The three circles sit 2.5 units before, on and past the target along the
                // boss-to-target line.
                Vector3 spot = at + dir * ((i - 1) * 2.5f);
                LodePlumbTell.Show(spot, wait);
                MeridianCircle(spot, 2.2f, wait, 0.9f, 4f);
            }
        }

        void PullMeridian(Vector3 at, float radius, float speed)
        {
            Player hp = Player.I;
            // Only the local player is moved here; other screens pull their own players.
            if (!hp || hp.dead || hp.ghost || hp.Lodestar || hp.IsDashing || Time.time < meridianPullLock || World.InSafeZone(hp.Pos)) return;
            Vector3 d = at - hp.Pos; d.y = 0f;
            // No pull happens beyond the radius or within 0.5 units of the point.
            if (d.sqrMagnitude > radius * radius || d.sqrMagnitude < 0.25f) return;
            // World.Move applies the step with the player's radius; the wall flag is not used.
            bool wall; hp.transform.position = World.Move(hp.Pos, d.normalized * speed * Time.deltaTime, hp.radius, out wall);
        }

        void DropMeridianStar(Vector3 c)
        {
            // Only one Loose Star exists at a time; a new drop destroys the old one.
            if ((bool)(Object)meridianLooseStar) Destroy(meridianLooseStar.gameObject);
            // The mesh is built on first use and cached in looseStarMesh for later drops.
            if (!looseStarMesh) { MeshBuilder mb = new MeshBuilder(); mb.Blob(Vector3.zero, Vector3.one * 0.9f, 401, 0.2f); looseStarMesh = mb.Build("LooseStar"); }
            meridianLooseStar = Art.MeshObject("Loose Star", looseStarMesh, Art.Mat("white", LodeKit.Needle, LodeKit.Needle * 2f, 0.05f), WorldGen.DynRoot, c + Vector3.up).transform;
            // A fresh star lasts 12 s and starts with no claim progress. LodeBossApply may
            // overwrite the lifetime.
            meridianLooseUntil = Time.time + 12f;
            meridianClaimTime = 0f;
            if ((bool)(Object)meridianRig) meridianRig.StarInHands = false;
        }

        // Network snapshot of the starfed flag and the Loose Star (position
        // and remaining time); LodeBossApply restores it on another screen.
        public void LodeBossCapture(out bool starfed, out Vector3 at, out float remaining)
        {
            // The flag is reported as starfed when either the current fight or the next rise is
            // starfed.
            starfed = meridianStarfed || meridianNextStarfed;
            // The star is spawned 1 unit up, so 1 is subtracted to report the drop point that
            // DropMeridianStar takes. With no star, the position is zero and the remaining time 0.
            at = meridianLooseStar ? meridianLooseStar.position - Vector3.up : Vector3.zero;
            remaining = meridianLooseStar ? Mathf.Clamp(meridianLooseUntil - Time.time, 0f, 12f) : 0f;
        }
        public void LodeBossApply(bool starfed, Vector3 at, float remaining)
        {
            // Non-finite values from the network are ignored.
            if (!meridian || !float.IsFinite(at.x) || !float.IsFinite(at.z) || !float.IsFinite(remaining)) return;
            meridianStarfed = starfed;
            // Before the rise, the flag is also queued, because MeridianRise replaces
            // meridianStarfed with meridianNextStarfed.
            if (st == S.Arrive) meridianNextStarfed = starfed;
            remaining = Mathf.Clamp(remaining, 0f, 12f);
            if (remaining > 0f)
            {
                if (!meridianLooseStar) DropMeridianStar(at);
                else meridianLooseStar.position = new Vector3(at.x, 1f, at.z);
                // The lifetime follows the sender's remaining time, clamped to 0 to 12 s.
                meridianLooseUntil = Time.time + remaining;
                if ((bool)(Object)meridianRig) meridianRig.StarInHands = false;
            }
            else if ((bool)(Object)meridianLooseStar)
            {
                Destroy(meridianLooseStar.gameObject); meridianLooseStar = null; meridianLooseUntil = 0f;
                if ((bool)(Object)meridianRig) meridianRig.StarInHands = true;
            }
        }

        void TickLooseMeridian(float dt)
        {
            if (!meridianLooseStar) return;
            Player hp = Player.I;
            Vector3 anchor = meridianLooseStar.position; anchor.y = 0f;
            // Attraction: the player and living enemies near the star are pulled toward it.
            PullMeridian(anchor, 14f, 2f);
            // Enemies within 14 units are pulled toward the star at 2 units per second. Dead,
            // puppet, illusion and soul-mode enemies, and those within 1 unit, are skipped.
            for (int i = 0; i < Enemy.Active.Count; i++)
            {
                Enemy e = Enemy.Active[i];
                if (!e || e.dead || e.puppet || e.illusion || (int)e.soulMode != 0) continue;
                Vector3 d = anchor - e.Pos; d.y = 0f;
                if (d.sqrMagnitude > 14f * 14f || d.sqrMagnitude < 1f) continue;
                bool wall; e.transform.position = World.Move(e.Pos, d.normalized * 2f * dt, e.radius, out wall);
            }
            // Claim: a hero holding the Lodestar within 2 units of the star;
            // ties go to the smallest hero id.
            string claimant = null;
            // Claims are only judged where RunsHere holds; elsewhere the claimant stays null and
            // the claim arrives through LodeNetReaction(3).
            if (RunsHere)
            {
                // A squared distance below 4 means within 2 units.
                if (hp && !hp.dead && !hp.ghost && hp.Lodestar && (hp.Pos - anchor).sqrMagnitude < 4f) claimant = Net.MyId ?? "local";
                // Remote heroes count only in a shared room with Net.RoomPv at 5 or more, and only
                // those Net.LodeHeroCrowned reports.
                if (Shared && Net.RoomPv >= 5) foreach (KeyValuePair<string, RemotePlayer> id in Net.Remotes)
                    {
                        if (!Net.LodeHeroCrowned(id.Key)) continue;
                        Player remote = HeroById(id.Key);
                        if (!remote || remote.dead || (remote.Pos - anchor).sqrMagnitude >= 4f) continue;
                        if (claimant == null || string.CompareOrdinal(id.Key, claimant) < 0) claimant = id.Key;
                    }
            }
            // Losing the claimant or changing it clears the progress.
            if (claimant == null) { meridianClaimTime = 0f; meridianClaimantId = null; }
            else { if (meridianClaimantId != claimant) meridianClaimTime = 0f; meridianClaimantId = claimant; meridianClaimTime += dt; }
            // One second of claim by the same hero stuns the boss for 4 s, opens 8 s of 1.5x
            // damage taken and sends code 3.
            if (meridianClaimTime >= 1f)
            {
                StunMeridian(4f);
                meridianExposedUntil = Time.time + 8f; meridianExposeMultiplier = 1.5f;
                SendMeridianReaction(3);
                Hud.Float(Pos + Vector3.up * 8f, "STAR CLAIM", LodeKit.Mint, 1.4f);
                meridianLooseUntil = 0f; // expire the star
            }
            // The star is also removed at the end of its time, when the boss dies, or when the
            // boss comes within 4 units of it.
            if (Time.time >= meridianLooseUntil || dead || (Pos - anchor).sqrMagnitude < 16f)
            {
                Destroy(meridianLooseStar.gameObject); meridianLooseStar = null;
                // StarInHands set back to true shows the star on the rig again.
                if ((bool)(Object)meridianRig) meridianRig.StarInHands = true;
            }
        }

        void StunMeridian(float duration)
        {
            // A stun during the rise first settles the fight state, because StopAllCoroutines
            // below would otherwise end MeridianRise before it sets Fight.
            if (meridianRising || st == S.Awakening) SettleFight();
            // The bump cancels pending telegraphs, and StopAllCoroutines ends the running attack
            // coroutine.
            meridianAttackGeneration++;
            StopAllCoroutines();
            busy = false; staggers = 0;
            // Max keeps a shorter stun from cutting a longer one short; PickMeridianAttack returns
            // 48 while meridianStunUntil lies ahead.
            stunT = Mathf.Max(stunT, duration);
            meridianStunUntil = Mathf.Max(meridianStunUntil, Time.time + duration);
            nextAttack = 0.5f;
            if ((bool)(Object)meridianRig) { meridianRig.Strike = 0f; meridianRig.Sweep = 0f; }
        }

        void ClearMeridianTransient()
        {
            // The bump cancels strikes still pending, including satellite and star callbacks.
            meridianAttackGeneration++;
            if ((bool)(Object)meridianLooseStar) Destroy(meridianLooseStar.gameObject);
            meridianLooseStar = null;
            for (int i = 0; i < meridianSatellites.Length; i++) if ((bool)(Object)meridianSatellites[i]) Destroy(meridianSatellites[i].gameObject);
            if ((bool)(Object)meridianRig) meridianRig.StarInHands = true;
        }

        /// <summary>The room was (re)joined while the Meridian is still
        /// chained: reset the tithe bar and show the chains again.</summary>
        public void LodeRoomWelcome()
        {
            // Only while the boss is still arriving and not yet rising; the tithe bar restarts at
            // 0.
            if (!meridian || st != S.Arrive || meridianRising) return;
            meridianTithe = 0f;
            foreach (LineRenderer item in meridianChains) if (item) item.enabled = true;
        }

        /// <summary>A brazier action from the room: 0-3 lock the pull for a
        /// moment, 4 starts the rise.</summary>
        public void LodeNetBrazier(int action)
        {
            if (!meridian || dead) return;
            // Actions 0 to 3 stop PullMeridian for 6 s; Max keeps a longer lock in place.
            if (action >= 0 && action < 4)
            {
                meridianPullLock = Mathf.Max(meridianPullLock, Time.time + 6f);
                return;
            }
            if (action == 4 && st == S.Arrive && !meridianRising)
            {
                meridianTithe = 1f;
                // In a shared room, the rise starts only when netOwner is non-empty.
                if (!Shared || netOwner.Length > 0) StartCoroutine(MeridianRise());
            }
        }

        /// <summary>Applies the broken-ring mask received from the room.</summary>
        public void ApplyMeridianPartMask(int mask)
        {
            if (!meridian) return;
            // Only the low three bits, one per ring, are kept; a mask of 5 breaks rings 0 and 2.
            mask &= 7;
            // The mask replaces platesBroken but never restores ring life or unbreaks the rig, and
            // it applies no stun; LodeNetReaction carries the stun.
            platesBroken = mask;
            for (int i = 0; i < 3; i++) if ((mask & (1 << i)) != 0)
            {
                meridianRingLife[i] = 0f;
                if ((bool)(Object)meridianRig) meridianRig.Broken[i] = true;
            }
        }

        /// <summary>Sends a ring break (1, 2) or a star claim (3) to the room.</summary>
        void SendMeridianReaction(int code)
        {
            // The reaction code goes out as attack id 48, with the boss position as both points.
            if (RunsHere && Net.RoomPv >= 5 && !Net.ReplayingLode) Net.BossAttack(48, code, Net.MyId, phase, Pos, Pos, transform.eulerAngles.y);
        }

        /// <summary>Applies a ring break or star claim received from the room:
        /// the stun, the exposure window and the star's removal.</summary>
        public void LodeNetReaction(int code)
        {
            if (!meridian || dead || code < 1 || code > 3) return;
            // Code 1 stuns for 1.2 s, code 2 for 5 s and code 3 for 4 s, the same values as the
            // local paths in AcceptMeridianHit and TickLooseMeridian.
            StunMeridian(code == 3 ? 4f : code == 2 ? 5f : 1.2f);
            if (code == 2) { meridianExposedUntil = Time.time + 5f; meridianExposeMultiplier = 1.4f; }
            if (code == 3)
            {
                meridianExposedUntil = Time.time + 8f;
                meridianExposeMultiplier = 1.5f;
                if ((bool)(Object)meridianLooseStar) Destroy(meridianLooseStar.gameObject);
                meridianLooseStar = null; meridianLooseUntil = 0f;
                if ((bool)(Object)meridianRig) meridianRig.StarInHands = true;
                Hud.Float(Pos + Vector3.up * 8f, "STAR CLAIM", LodeKit.Mint, 1.4f);
            }
        }

        System.Collections.IEnumerator MeridianPhase(int next)
        {
            phase = next;
            // Entering a phase adds a stagger and 2.2 s of invulnerability; the stagger is removed
            // after 1.2 s without going below 0.
            staggers++; invuln = 2.2f;
            if ((bool)(Object)meridianRig) meridianRig.Rise = next == 3 ? 1f : 0.55f;
            if (FeelsIt)
            {
                Hud.Banner(next == 2 ? "THE GIMBAL BREAKS" : "STARLESS", next == 2 ? "Break the rings to silence their attacks" : "Claim the Loose Star while LODESTAR", LodeKit.Needle);
                Sfx.Play("roar", 0.8f, 0.08f); PixelCamera.Shake(0.25f);
            }
            yield return new WaitForSeconds(1.2f);
            staggers = Mathf.Max(0, staggers - 1);
            // Clearing meridianTossAt gives phase 3 its star toss first, and the next attack comes
            // after 0.5 s.
            meridianTossAt = 0f;
            nextAttack = 0.5f;
        }

        /// <summary>The Meridian's name, element, level, colours and arena materials.</summary>
        void SetupMeridian(out Material rock, out Material dark)
        {
            // This flag marks the boss as the Meridian; the public network handlers return early
            // without it.
            meridian = true;
            displayName = "The Meridian, Bearer of the Lodestar";
            element = Element.Arcane;
            baseLevel = 227;
            accent = Art.Hex("5cffb0");
            coreColor = Art.Hex("ff5cc8");
            rock = Art.Mat("rock", Art.Hex("efe3c8"), null, 0.05f);
            dark = Art.Mat("metal", Art.Hex("22252e"), new Color(0.35f, 0.1f, 0.3f), 0.05f);
        }

        void DressMeridian()
        {
            BuildMeridianBody();
        }

        void MeridianReset()
        {
            ResetMeridianState();
        }

        /// <summary>Still chained: waiting in the arena, not rising, and the
        /// mechanic is not switched off.</summary>
        bool MeridianChained => st == S.Arrive && !meridianRising && !LiveConfig.Off("lode");

        void TitheTick(float dt)
        {
            TickMeridianTithe(dt);
        }

        int MeridianChoose()
        {
            return PickMeridianAttack();
        }

        void MeridianStartAttack(int id, Unit t)
        {
            StartCoroutine(MeridianAttack(id, t as Player));
        }

        bool MeridianDamage(ref Hit h)
        {
            return AcceptMeridianHit(ref h);
        }

        void MeridianKilled()
        {
            RewardMeridian();
        }

        /// <summary>Where `p` appears reflected across the arena's center line.</summary>
        Vector3 Mirror(Vector3 p) => new Vector3(2f * center.x - p.x, p.y, p.z);

        /// <summary>The reflected twin of `p` on the other side of the center
        /// line, kept at least 5 units from it.</summary>
        Vector3 ReflectionAt(Vector3 p)
        {
            // Points exactly on the center line count as the positive side.
            float dx = p.x - center.x, s = dx >= 0 ? 1f : -1f;
            // With center.x = 10, x = 12 gives 5 and x = 3 gives 17; the twin is never closer than
            // 5 units to the line.
            return new Vector3(center.x - s * Mathf.Max(Mathf.Abs(dx), 5f), p.y, p.z);
        }

        void OnDestroy()
        {
            // reflRoot is destroyed together with the boss.
            if (reflRoot) Destroy(reflRoot.gameObject);
        }

        /// <summary>The Twofold Colossus' name, element, level, colours and arena materials.</summary>
        void SetupTwofold(out Material rock, out Material dark)
        {
            // This flag marks the boss as the Twofold Colossus.
            twofold = true;
            displayName = "The Twofold Colossus";
            element = Element.Arcane;
            baseLevel = 195;
            accent = Art.Hex("9cc7e8");
            coreColor = Art.Hex("f2c8d8");
            rock = Art.Mat("ashlar", Art.Hex("efe9e6"), null, 0.05f);
            dark = Art.Mat("ice", Art.Hex("dcecff"), new Color(0.35f, 0.5f, 0.75f), 0.95f);
        }
    }
}
