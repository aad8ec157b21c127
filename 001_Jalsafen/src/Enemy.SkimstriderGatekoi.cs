/*
 * Handles combat, idle and death behaviour for four shallows enemy kinds: Skimstrider, Lilyhippo,
 * FerryWarden and Gatekoi. ShallowsDamage and ShallowsDie react to hits and deaths per kind,
 * ShallowsEco runs idle wandering and feeding on a quarter-second clock, and SkimChase and
 * KoiChase choose movement and attacks each frame, switching on ShNight. Most attacks store a
 * Telegraph in tg whose callback applies damage through Combat and sets st to Recover, while the
 * attack sets its cooldown field (shCdA, shCdB or shCdC) and atkCd. Gatekoi link into pairs in
 * KoiTick through shPartner on both sides, and the dive state shDive (0 none, 1 swimming to the
 * spot, 2 holding on the water) is coordinated across the pair.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy : Unit {
        /// <summary>
        /// Reads the hit and updates per-kind state. A hit counts as the player's only if it has a
        /// source on the player team that Ghosts.Is does not flag.
        /// </summary>
        void ShallowsDamage(ref Hit h) {
            bool playerHit = h.source && h.source.team == Team.Player && !Ghosts.Is(h.source);
            float now = Time.time;
            switch (kind) {
                case EnemyKind.Skimstrider: {
                    // A heavy knock (4 or more) trips the strider when its cooldown has passed.
                    // Example: a day hit at time 20 sets the next trip no earlier than 28, the
                    // trip until 21, and the stun to at least 1 second.
                    if (h.knock >= 4f && now >= shTripCd && !ElyTurn.Busy(this) && !dead) {
                        bool night = ShNight; float dur = night ? 1.5f : 1f;
                        shTripCd = now + 8f; shTripUntil = now + dur; shTripNight = night; stunT = Mathf.Max(stunT, dur);
                        // Destroying the pending telegraph and going to Recover with t reset
                        // cancels an attack that is still winding up or lunging.
                        if (tg) { if (st == S.Windup || st == S.Lunge) { Destroy(tg.gameObject); st = S.Recover; t = 0; } } // the strike whiffs
                        ShKit();
                        Fx.Dust(Pos, 8, 2.2f, Game.CurrentMapDust); Snd("thud", .35f, .08f);
                    }
                    break;
                }
                case EnemyKind.Lilyhippo:
                    // Only direct player hits during the breath window count. The facing test
                    // compares the hippo's forward with the flat direction to the attacker against
                    // .866, the cosine of 30 degrees.
                    if (now < shBreathUntil && h.source && !h.isDot && playerHit) {
                        Vector3 aw = Flat(h.source.Pos - Pos);
                        // shGagN rises only when the facing test passes, because &&
                        // short-circuits. The third frontal hit calls HippoGag, and the counter is
                        // not reset here.
                        if (Vector3.Dot(transform.forward, aw) >= .866f && ++shGagN >= 3) HippoGag();
                    }
                    break;
                case EnemyKind.FerryWarden:
                    // Keeps the latest player attacker during either window; a later hit
                    // overwrites an earlier one.
                    if (playerHit && (now < shFerryUntil || now < shAnswerUntil)) shFerryBy = h.source;
                    break;
                case EnemyKind.Gatekoi: break;
            }
        }

        bool ShallowsDieEarly() => false;
        /// <summary>
        /// Effects play only when the player is within 45 units (2025 is 45 squared). Night uses
        /// steam and a warm glow, day uses a coloured burst.
        /// </summary>
        void ShallowsDie(bool credit) {
            bool night = ShNight;
            // Effect origin at 40% of the body height.
            Vector3 core = Pos + Vector3.up * height * .4f;
            if (Player.I && (Player.I.Pos - Pos).sqrMagnitude < 2025f) {
                if (night) {
                    switch (kind) {
                        case EnemyKind.Skimstrider:
                            Fx.Smoke(Pos + Vector3.up * 1.9f, 6, .4f);
                            break;
                        case EnemyKind.Gatekoi:
                            Fx.Steam(Pos + Vector3.up * .8f, 8, .6f); Fx.Glow(Pos + Vector3.up * 1f, Art.Hex("ffd27a"), 1, .05f, -.6f, .12f, 1.1f);
                            break;
                        case EnemyKind.FerryWarden:
                            Fx.Steam(Pos + Vector3.up * .4f, 6, .8f);
                            break;
                        default:
                            Fx.Steam(Pos + transform.forward * 1.6f + Vector3.up * TallyWalk, 8, .5f);
                            break;
                    }
                    Fx.Glow(core, Art.Hex("ffb04a"), 6, radius, 1.6f, .08f, .9f);
                    Snd("thud", .35f, .08f);
                } else {
                    switch (kind) {
                        case EnemyKind.Gatekoi:
                            Fx.Burst(core, Art.Hex("d8a83a"), 10, 3f, .1f, .9f, .9f);
                            break;
                        case EnemyKind.FerryWarden:
                            Fx.Burst(Pos + Vector3.up * 2f, Art.Hex("8a6a48"), 4, 1.4f, .12f, 1.4f, .3f);
                            break;
                        case EnemyKind.Lilyhippo:
                            Fx.Burst(Pos + Vector3.up * 2.2f, Art.Hex("f0d8e4"), 4, 2.2f, .12f, .9f, 1.1f);
                            break;
                        default:
                            Fx.Burst(core, Art.Hex("f2ead8"), 6, 1.8f, .08f, 1.1f, .3f);
                            break;
                    }
                    // Wet deaths also leave a ring on the water just above ground level.
                    if (shWet) RingWave.Spawn(new Vector3(Pos.x, .02f, Pos.z), new Color(.42f, .52f, .6f) * .55f, radius + TallyWalk, .9f, .14f, radius * .5f);
                    Snd("hit", .25f, .08f);
                }
            }
            // Runs regardless of the player's distance, so a partner that is mid-dive is always
            // pulled out of the dive.
            if (!puppet && kind == EnemyKind.Gatekoi && shPartner && shPartner.shDive != 0) shPartner.KoiDiveAbort();  // the partner never stays below alone
        }
        /// <summary>
        /// Throttled to one pass every .25 s. The timer is reset before the busy and held checks,
        /// so a skipped pass still waits a full interval.
        /// </summary>
        void ShallowsEco(float dt) {
            shEcoT -= dt;
            if (shEcoT > 0f) return;
            shEcoT = .25f;
            if (busy || ShHeld) return;
            bool night = ShNight;
            switch (kind) {
                case EnemyKind.Lilyhippo:     // feed on a nearby strider at night
                    // Feeding stops once shScutes reaches 3.
                    if (!night || shScutes >= 3) break;
                    Enemy skim = ElyEcoNearest(EnemyKind.Skimstrider, 4f + radius, ElyEcoNeed.Night | ElyEcoNeed.Free | ElyEcoNeed.NoRare);
                    if (skim) ElyEcoTryMeal(skim, LiveConfig.F("ely.hippo.meal", 20f, 12f, 40f), .8f);
                    break;
                case EnemyKind.Gatekoi:       // paired by day: meet beside the midpoint, on water only
                    // Each partner retries at most every 1.6 s. shGoAt advances before the water
                    // test, so a dry spot waits out the interval too.
                    if (night || !shPartner || !ElyEcoPartner(shPartner) || Time.time < shGoAt) break;
                    shGoAt = Time.time + 1.6f;
                    // Each koi uses its own side of the midpoint as the axis. When the two are
                    // nearly on top of each other (under .5 apart), it falls back to its right
                    // vector.
                    Vector3 mid = (Pos + shPartner.Pos) * .5f; Vector3 ax = Pos - mid; ax.y = 0;
                    if (ax.sqrMagnitude < .25f) ax = transform.right;
                    // The axis is turned 50° about Y and its length clamped to 1.4–2.6. Partners
                    // have opposite axes, so their spots mirror each other across the midpoint;
                    // partners 6 apart get spots 2.6 out on each side.
                    Vector3 eco = mid + Quaternion.Euler(0f, 50f, 0f) * ax.normalized * Mathf.Clamp(ax.magnitude, 1.4f, 2.6f);
                    if (!ShWater(eco)) break;
                    ElyEcoGo(eco, TallyWalk);
                    break;
                case EnemyKind.Skimstrider:
                    // day: one peppy dart round a pond
                    if (!night && shWet && Time.time >= shGoAt && Random.value < .35f) {
                        // After a 35% roll, the next dart waits 2.5–4.5 s and targets a random
                        // bearing 2.5–4.5 units away, cancelled if that point is dry.
                        shGoAt = Time.time + 2.5f + Random.value * 2f;
                        Vector3 q = Pos + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(2.5f, 4.5f);
                        if (ShWater(q)) ElyEcoGo(q, 1.5f);
                    }
                    break;
                case EnemyKind.FerryWarden:
                    break; // the ferry never wanders
            }
        }

        // the skimmer: bobby by day, a drifty glider at night
        void SkimChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            // The day cycle is a .55 s glide followed by a .2 s drift at quarter speed, for .75 s
            // in total. A glide that stalls, with speed below about .45 while under .4 s remains,
            // restarts early with a fresh Approach direction.
            if (!ShNight) {                     // daylight: bobby glide, snap strike, water-flick
                shGlideT -= dt;
                if (shGlideT <= -.2f || (shGlideT > 0f && vel.sqrMagnitude < .2f && shGlideT < .4f)) { shGlideT = .55f; shGlideDir = Approach(to, dist, 6.5f, dt, ref spdMul); }
                if (shGlideT > 0f) { desired = shGlideDir; spdMul = Mathf.Max(spdMul, 1.25f); }
                else { desired = shGlideDir; spdMul = .25f; }
                // The flick returns, so the strike is not also tried in the same frame. The strike
                // needs 3.5–8 range and a clear line.
                if (ShReady && shCdB <= 0f && dist <= 2.5f + p.radius + .2f && BeyondToken()) { SkimFlick(p); return; }
                if (ShReady && shCdA <= 0f && dist >= 3.5f && dist <= 8f && Nav.LineOpen(Pos, p.Pos, navSize, false, true) && BeyondToken()) SkimStrike(p);
            } else {                            // night: close in, flank a moving player, stab or lay a wake
                // A player counts as moving above 1 unit/s of planar speed.
                Vector3 pv = p.vel; pv.y = 0;
                bool moving = pv.sqrMagnitude > 1f;
                desired = Approach(to, dist, 2.6f, dt, ref spdMul);
                // Flanking happens only while the wake is ready, which sets up SkimWake from the
                // side.
                if (moving && shCdC <= 0f && dist > 3f) {    // at the flank
                    // The normal stays on the side the strider already occupies. Example: a player
                    // running +x gives Cross(up, x) = -z, flipped to +z when the strider is on the
                    // +z side, so the target is 6.5 units to that side.
                    Vector3 nrm = Vector3.Cross(Vector3.up, pv.normalized); if (Vector3.Dot(nrm, Pos - p.Pos) < 0f) nrm = -nrm;
                    Vector3 flank = p.Pos + nrm * 6.5f - Pos; flank.y = 0;
                    if (flank.sqrMagnitude > 1f) { desired = flank; spdMul = Mathf.Max(spdMul, 1f); }
                }
                if (ShReady && shCdB <= 0f && dist <= 3f + p.radius && BeyondToken()) { SkimStab(p); return; }
                if (ShReady && shCdC <= 0f && dist >= 3f && dist <= 9f) SkimWake(p, false);
            }
        }
        // the current-strike: draw a streak of current along the body line, then the strider flashes over it
        bool SkimStrike(Player p) {
            // A lane shorter than 3 after clipping at cover abandons the strike and retries after
            // 1 s.
            Vector3 o = Pos, d = Flat(p.Pos - o);
            float len = 8.5f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));   // the line stops at cover
            if (len < 3f) { shCdA = 1f; return false; }
            BeginAttack(d);
            float w = .6f * ElyRule.WindupMul(this);
            // o and d are captured at the windup start, so damage and the dash use the original
            // lane even if the body has moved.
            tg = Telegraph.Rect(o, d, len, 1f, w, ShCol, () => {
                Combat.Rect(o, d, len, 1f, Team.Enemy, u => ShHit(u, .9f, d, 2f));
                StartCoroutine(ShDash(d, Mathf.Max(0f, len - radius), .18f));         // the whole body arrives on the streak
                Snd("dash", .4f); st = S.Recover; t = 0f;
            });
            shCdA = 4f; atkCd = w + .4f; return true;
        }
        // a water flick on approach when the player is close, then a close slash
        void SkimFlick(Player p) {
            // A 2.5-range, 120° cone with a .45 s base windup, on a 3 s cooldown. It has no
            // failure path, so the caller's range checks are the only gate.
            Vector3 o = Pos, d = Flat(p.Pos - o);
            BeginAttack(d);
            float w = .45f * ElyRule.WindupMul(this);
            tg = Telegraph.Cone(o, d, 2.5f, 120f, w, ShCol, () => {
                SlashFx.Spawn(o + Vector3.up * .6f, d, 2.3f, 120f, Art.Hex("e8e4f0"), 1f, .12f, 1.2f);
                Combat.Cone(o, d, 2.5f, 120f, Team.Enemy, u => ShHit(u, .7f, d, 3f));
                Snd("dash", .35f); st = S.Recover; t = 0f;
            });
            shCdB = 3f; atkCd = w + .3f;
        }
        // the wake-line: a long dash that lays a wake along its path
        bool SkimWake(Player p, bool qa) {
            // The aim leads a moving player by 2 units.
            Vector3 o = Pos, pv = p.vel; pv.y = 0;
            bool moving = pv.sqrMagnitude > 1f;
            Vector3 aim = moving ? p.Pos + pv.normalized * 2f : p.Pos;     // lead a run; otherwise aim where they stand
            Vector3 d = Flat(aim - o);
            // Checks against .7071, the cosine of 45°. A dash along the player's own travel line
            // is skipped without setting a cooldown, so it can be retried next frame. qa bypasses
            // this check, the heavy-token check and BeyondToken.
            if (!qa && moving && Mathf.Abs(Vector3.Dot(d, pv.normalized)) > .7071f) return false;  // too close to the player's own line — skip
            if (!qa && !AttackTokens.HeavyFree(this)) return false;
            float len = 10f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
            // A short lane waits 1 s and a blocked wake waits 1.5 s. BeyondToken comes last, after
            // the cheaper and cooldown-setting gates.
            if (len < 6f) { shCdC = 1f; return false; }
            if (!ShallowsWakes.CanLay(this, o, d, len)) { shCdC = 1.5f; return false; }
            if (!qa && !BeyondToken()) return false;
            BeginAttack(d);
            float w = .65f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);                                // take the heavy token for the windup
            tg = Telegraph.Rect(o, d, len, 1.2f, w, ShCol, () => {
                Combat.Rect(o, d, len, 1.2f, Team.Enemy, u => ShHit(u, 1f, d, 2f));
                StartCoroutine(SkimWakeDash(o, d, len));                            // dart along it; the trail is the mark
                Snd("dash", .45f); st = S.Recover; t = 0f;
            });
            shCdC = 7f; atkCd = w + .5f; return true;
        }
        IEnumerator SkimWakeDash(Vector3 o, Vector3 d, float len) {
            // The wake covers only the distance actually travelled: the offset projected on d plus
            // radius, capped at len. Example: len 10 and radius .5 with the dash stopped 6 along
            // gives reach 6.5.
            yield return ShDash(d, Mathf.Max(0f, len - radius), .24f);
            if (dead) yield break;
            Vector3 rel = Pos - o; rel.y = 0;
            float reach = Mathf.Min(len, Vector3.Dot(rel, d) + radius);
            // CanLay is checked again because the path may have changed during the dash. Reaches
            // under 2 lay nothing.
            if (reach >= 2f && ShallowsWakes.CanLay(this, o, d, reach))
                ShallowsWakes.Lay(this, o, d, reach, 1.2f, 4f, true);
        }
        // three staggered water bursts around the player's position
        void SkimStab(Player p) {
            Vector3 toP = Flat(p.Pos - Pos);
            BeginAttack(toP);
            float m = ElyRule.WindupMul(this);
            // The lead is velocity × .3 capped at 1.5. A player at 6 units/s gives 1.8, clamped to
            // 1.5, so the third circle sits 3 ahead.
            Vector3 lead = p.vel; lead.y = 0; lead = Vector3.ClampMagnitude(lead * .3f, 1.5f);
            for (int i = 0; i < 3; i++) {
                // Bursts fall at bearings near 0, 120 and 240° plus up to 40° of jitter. The first
                // has no offset, the others sit .7 out.
                float a = (i * 120f + Random.Range(0f, 40f)) * Mathf.Deg2Rad;
                Vector3 at = p.Pos + lead * i + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (i == 0 ? 0f : .7f); at.y = 0;
                bool last = i == 2;
                // Windups of .5, .75 and 1 × m stagger the bursts. at and last are declared inside
                // the loop, so each callback keeps its own values.
                var g = Telegraph.Circle(at, 1.2f, (.5f + .25f * i) * m, ShCol, () => {
                    Fx.Dust(at, 5, 1.6f, Game.CurrentMapDust);
                    Fx.Glow(at + Vector3.up * .2f, Art.Hex("ffb04a"), 2, .3f, .6f, .08f, .4f);
                    Combat.Circle(at, 1.2f, Team.Enemy, u => ShHit(u, .8f, u.Pos - at, 2f));
                    Snd("hit", .3f);
                    if (last) { st = S.Recover; t = 0; }   // the last dot's clock owns the wrap
                });
                if (last) tg = g;
            }
            // atkCd covers the last burst's 1 × m windup plus .3.
            shCdB = 5f; atkCd = 1f * m + .3f;
        }

        // ---- the Gatekoi ----
        void KoiTick(bool night) {
            // Pairs only when unpaired and not rare, searching the pack or, with no pack, only
            // packless koi within 8 units. It skips koi already bound to a living partner and
            // takes the first match. The link is written back only when the other is not a puppet.
            if (!shPaired && !rare) {
                var pool = pack != null ? pack.alive : Active;
                for (int i = 0; i < pool.Count; i++) { var o = pool[i]; if (!o || o == this || o.dead || o.kind != EnemyKind.Gatekoi || o.rare) continue; if (pack == null && (o.pack != null || (o.Pos - Pos).sqrMagnitude > 64f)) continue; if (o.shPartner && o.shPartner != this && !o.shPartner.dead) continue; shPartner = o; shPaired = true; if (!o.puppet) { o.shPartner = this; o.shPaired = true; } break; }
            }
            // shLonely is set once and shPaired stays true, so a lonely koi never searches for a
            // partner again.
            if (shPaired && !shLonely && (!shPartner || shPartner.dead)) {
                shLonely = true; shPartner = null;           // alone from here
                if (shDive != 0) KoiDiveAbort();             // the partner never stays below alone
            }
            // Only the leader enforces the swim deadline, and it brings both partners back up.
            if (shDive == 1 && shDiveLeader && Time.time > shDiveDeadline) { KoiDiveAbort(); if (shPartner) shPartner.KoiDiveAbort(); }   // can't reach the spot: both come back up
            if (shDive == 2 && Time.time > shDiveDeadline && !busy) shDive = 0;   // the breath is spent
            // the water goal, kept by day while dry
            if (!night && !shWet) shWaterOk = KoiNearestWater(out shWaterAt);
            else shWaterOk = false;
            // The homing flag clears once the koi is wet or no water was found, and it steers only
            // while idle.
            if (shKoiHome && !night) {
                if (shWet) shKoiHome = false;                // it reached the water
                else if (st == S.Idle && !ElyTurn.Busy(this)) { if (shWaterOk) ElyEcoGo(shWaterAt, 1f); else shKoiHome = false; }
            }
        }
        // the nearest pond for a dry koi, found in a small ring walk
        bool KoiNearestWater(out Vector3 at) {
            // Probes rings of radius 3, 6, 9 and 12 at eight 45° bearings, starting on +x, for at
            // most 32 probes. It returns the first point that is both water and walkable, nearest
            // by ring rather than exactly. On failure at stays at Pos.
            at = Pos;
            for (int r = 3; r <= 12; r += 3)
                for (int k = 0; k < 8; k++) {
                    float a = k * Mathf.PI * .25f;
                    Vector3 p = Pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    if (!ShWater(p) || !World.Walkable(p)) continue;
                    at = p; return true;
                }
            return false;
        }
        void KoiChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            if (!ShNight) {                     // the watching stance: keeps to the pool
                // Leaping is preferred and returns only if it commits; otherwise the spit may
                // start the same frame.
                desired = Kite(to, dist, 4.5f, 8.5f, dt, ref spdMul); KoiWater(ref desired, ref spdMul);
                if (!ShReady) return;           // not ready: no attacks
                if (shCdA <= 0f && dist >= 3f && dist <= 9f && BeyondToken() && KoiLeap(p)) return;
                if (shCdB <= 0f && dist <= 9f && Nav.LineOpen(Pos, p.Pos, NavSize.S, !World.MaskBlocksShots, true) && BeyondToken()) StartCoroutine(KoiSpit(p));
            } else {
                if (shDive == 1) {              // swimming to the dive spot
                    Vector3 d0 = shDiveAt - Pos; d0.y = 0;
                    // Swims until within 1.2 units of the spot (1.44 squared), then stops and
                    // turns toward the player at a rate of dt × 8.
                    if (d0.sqrMagnitude > 1.44f) { desired = d0; spdMul = 1.15f * KoiNightPace; }
                    else { desired = Vector3.zero; spdMul = 0f; transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(p.Pos - Pos)), dt * 8f); }  // face the player down there
                    if (shDiveLeader) KoiDiveCheck(p);
                    return;
                }
                if (shDive == 2) { desired = Vector3.zero; spdMul = 0f; return; }   // on the water, holding still
                // the night hunt
                desired = Kite(to, dist, 3f, 7.5f, dt, ref spdMul); spdMul *= KoiNightPace;
                if (!ShReady) return;           // not ready: no attacks
                // Attack priority is twin dive, then lash, then torrent, then snare, and each
                // success returns.
                if (KoiTwinDive(p)) return;
                if (shCdA <= 0f && dist <= 4f + p.radius && BeyondToken()) { KoiLash(p); return; }
                if (shCdC <= 0f && dist >= 4f && dist <= 11f && AttackTokens.HeavyFree(this) && Nav.LineOpen(Pos, p.Pos, NavSize.S, !World.MaskBlocksShots, true) && BeyondToken() && KoiTorrent(p)) return;
                if (shCdB <= 0f && dist <= 9f && ElyRule.DisableFree(p) && BeyondToken()) KoiSnare(p);
            }
        }
        /// <summary>
        /// Night pace is .8333 unless hushed or in the window, times .8 once lonely. A lonely,
        /// unhushed koi moves at about .667.
        /// </summary>
        float KoiNightPace => (ElyRule.Hushed(this) || ElyRule.InWindow(this) ? 1f : .8333333f) * (shLonely ? .8f : 1f);
        // keep the body in the pool (dry → swim toward the water point; wet → steer along the rim)
        void KoiWater(ref Vector3 desired, ref float spdMul) {
            // Applies only on the Elysium map and with a non-zero desire.
            if (desired.sqrMagnitude < .01f || World.Map != MapId.Elysium) return;
            Vector3 dir = desired.normalized;
            if (shWet) {
                // Probes 2.5 ahead. At the rim it also probes 45° left and right at 2 units and
                // turns only if exactly one side is water. The slowdown applies either way.
                if (!ShWater(Pos + dir * 2.5f)) {
                    Vector3 perp = Vector3.Cross(Vector3.up, dir);
                    bool l = ShWater(Pos + (dir + perp).normalized * 2f), r = ShWater(Pos + (dir - perp).normalized * 2f);
                    if (l != r) desired = l ? (dir + perp).normalized : (dir - perp).normalized;
                    spdMul *= .35f;   // the lip slows it down
                }
            } else if (shWaterOk) {
                Vector3 to = shWaterAt - Pos; to.y = 0;
                // A dry koi bends 70% of the way toward its water point.
                if (to.sqrMagnitude > .25f) desired = Vector3.Slerp(dir, to.normalized, .7f);
            }
        }
        // a splash-in leap at close-mid range; skipped if the hop would be too short
        bool KoiLeap(Player p) {
            Vector3 o = Pos, toP = Flat(p.Pos - o);
            Vector3 land = p.Pos + toP * 4f; land.y = 0;    // default: 4 past the player
            for (int i = 0; i < 6; i++) {                   // scan: 4 out, off-axis, then nearer, for open water
                // Offsets in toP multiples are (4,0), (4,+1.4), (2.8,0), (2.8,−1.4), (1.6,0) and
                // (1.6,+1.4); the first open-water walkable point wins.
                float r = 4f - (i >> 1) * 1.2f, k = (i & 1) == 0 ? 0f : 1.4f * ((i & 2) == 0 ? 1f : -1f);
                Vector3 c = p.Pos + toP * r + Vector3.Cross(Vector3.up, toP) * k; c.y = 0;
                if (ShWater(c) && World.Walkable(c)) { land = c; break; }
            }
            if (Nav.SafeOn) land = Nav.ClampTeleport(o, land, navSize, false);
            Vector3 fin = land - o; fin.y = 0;
            // Measured after any teleport clamp, so a clipped hop can still fail.
            if (fin.magnitude < 2.5f) { shCdA = 1.5f; return false; }      // too short a hop — skip
            BeginAttack(toP);
            float w = .8f * ElyRule.WindupMul(this); shCdA = 6f; atkCd = w + .4f;
            StartCoroutine(KoiLeapRun(o, land, w));
            return true;
        }
        IEnumerator KoiLeapRun(Vector3 from, Vector3 land, float w) {
            // busy stays set until ShEnd. The loop also ends if the shadow is destroyed early.
            busy = true; bool done = false;
            var shadow = Telegraph.Circle(land, 2.2f, w, ShCol, () => {
                done = true;
                if (dead) return;             // dead: no splash
                // Snaps the body onto walkable ground at the landing, since the lerp may have been
                // blocked by World.Move.
                transform.position = World.Resolve(World.NearestWalkable(land, 60), radius);
                Fx.Dust(land, 8, 2.6f, Game.CurrentMapDust);
                if (ShWater(land)) RingWave.Spawn(new Vector3(land.x, 0.02f, land.z), new Color(.6f, .68f, .74f, 1f) * .6f, 2.6f, .6f, .16f, .6f);
                Combat.Circle(land, 2.2f, Team.Enemy, u => ShHit(u, 1.1f, u.Pos - land, 3f));
                Snd("hit", .45f);
            });
            tg = shadow;
            float el = 0f;
            while (!done && !dead && shadow) {
                el += Time.deltaTime;
                // Holds still for the first 15% of the windup, then eases with smoothstep.
                // Example: with w .8, el .46 gives el/w .575, k .5 and e .5, so the body is
                // halfway.
                float k = Mathf.Clamp01((Mathf.Clamp01(el / w) - .15f) / .85f), e = k * k * (3f - 2f * k);
                transform.position = World.Move(Pos, Vector3.Lerp(from, land, e) - Pos, radius, out _);
                // Arc lift follows the square root of sin(kπ), peaking mid-leap.
                if (shRig) { shRig.arcHeight = 2.4f; shRig.air = k > 0f ? Mathf.Sqrt(Mathf.Sin(k * Mathf.PI)) : .05f; }
                yield return null;
            }
            ShEnd();
        }
        // three shots at the player, then a short rest
        IEnumerator KoiSpit(Player p) {
            // The cooldown is set up front, so an interrupted volley still pays it.
            busy = true; shCdB = 5f;
            float wm = ElyRule.WindupMul(this);
            BeginAttack(p.Pos - Pos);
            // Each shot re-aims from the current position with a minimum lane of 2. The volley
            // stops early on death, stun, or a missing or dead player.
            for (int k = 0; k < 3 && !dead && p && !p.dead && !Stunned; k++) {
                Vector3 o = Pos, d = Flat(p.Pos - o); transform.rotation = Quaternion.LookRotation(d);
                float len = 8f;
                if (Nav.SafeOn) len = Mathf.Max(2f, Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S)));
                // Shots start .3 s apart with .5 × wm windups, so telegraphs can overlap; tg holds
                // only the latest.
                tg = Telegraph.Rect(o, d, len, .8f, .5f * wm, ShCol, () => {
                    Fx.Burst(o + d * 1f + Vector3.up * .4f, Art.Hex("e8f4ff"), 5, 4f, .07f, .35f, .2f);
                    Combat.Rect(o, d, len, .8f, Team.Enemy, u => ShHit(u, .6f, d, 1.5f));
                    Snd("hit", .3f);
                });
                float c = 0f; while (c < .3f && !dead) { c += Time.deltaTime; yield return null; }
            }
            float r = 0f; while (r < .3f && !dead) { r += Time.deltaTime; yield return null; }
            atkCd = Mathf.Max(atkCd, .4f);
            ShEnd();
        }
        bool KoiTorrent(Player p) {
            Vector3 o = Pos, d = Flat(p.Pos - o);
            // A lane under 5 after clipping at the first wall abandons the torrent with a 1.5 s
            // retry.
            float len = RmWideAfter;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S));   // up to the first wall
            if (len < 5f) { shCdC = 1.5f; return false; }
            BeginAttack(d);
            float w = .9f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);                // take the heavy token for the windup
            tg = Telegraph.Rect(o, d, len, 1.6f, w, ShCol, () => {
                Fx.FireSpray(o + d * 1.2f + Vector3.up * .9f, d, 10, 14f, .25f, .2f);
                Fx.Steam(o + d * (len * .5f) + Vector3.up * .4f, 6, len * .3f);
                Combat.Rect(o, d, len, 1.6f, Team.Enemy, u => ShHit(u, 1.3f, d, 3f));
                Snd("fire", .5f);
                // The torrent's recovery is the surfacing window, started only once the telegraph
                // fires.
                StartCoroutine(KoiSurface());
            });
            shCdC = 8f; atkCd = w + 1.6f; return true;
        }
        IEnumerator KoiSurface() {
            // Marks the koi busy and recovering for 1.5 s. ShKit runs after shSurfaceUntil is set
            // and again after it is cleared.
            busy = true; st = S.Recover; t = 0f;
            shSurfaceUntil = Time.time + 1.5f; ShKit();
            float el = 0f; while (el < 1.5f && !dead) { el += Time.deltaTime; yield return null; }
            shSurfaceUntil = 0f; ShKit(); ShEnd();
        }
        void KoiSnare(Player p) {
            // Centred on where the player stood at the cast, not where they are when it lands.
            Vector3 c = p.Pos; c.y = 0;
            BeginAttack(c - Pos);
            float w = 1f * ElyRule.WindupMul(this);
            Net.ElyMirrorStatus(this, 7, 0f, .6f);
            tg = Telegraph.Circle(c, 3f, w, ShCol, () => {
                Fx.Ring(c, Art.Hex("ff8a2a"), 3f, 18, 3f, true, .12f);
                Combat.Circle(c, 3f, Team.Enemy, u => ShHit(u, 1f, u.Pos - c, 0f, 0, 0f, 0f, .6f));
                Snd("magic", .4f); st = S.Recover; t = 0f;
            });
            shCdB = 10f; atkCd = w + .4f;
        }
        void KoiLash(Player p) {
            Vector3 o = Pos, d = Flat(p.Pos - o);
            BeginAttack(d);
            float w = .55f * ElyRule.WindupMul(this);
            // A 4-range, 100° cone with a .55 s base windup, on a 3 s cooldown.
            tg = Telegraph.Cone(o, d, 4f, 100f, w, ShCol, () => {
                SlashFx.Spawn(o + Vector3.up * .9f, d, 3.6f, 100f, Art.Hex("ff8a2a"), 1f, .14f, 1.2f);
                Combat.Cone(o, d, 4f, 100f, Team.Enemy, u => ShHit(u, .9f, d, 2f));
                Snd("dash", .4f); st = S.Recover; t = 0f;
            });
            shCdA = 3f; atkCd = w + .3f;
        }
    }
}
