/*
 * Keeps per-enemy rule state for the Elysium map in a dictionary keyed by enemy. Get creates
 * entries on demand, and they are dropped on kill or by a once-a-second prune. TickHush runs each
 * frame: it refills the ember bucket, fires clock-crossing banners, sets hush from light, opens
 * and resolves turning windows, and recomposes damageTakenMul whenever a packed key of the enemy's
 * flags changes. On the hit path, PreHit shapes an incoming Hit and records whether it came from
 * the player's side; OnWindowDamage then consumes that record to credit landed damage, and
 * WindowOutcome weighs the credit against BreakThreshold and a per-pack cap. OnKill turns night,
 * window and unturned state into Embers, drawn from a refilling bucket, or into Dawnlight, then
 * forgets the enemy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {

    // Elysium's rule layer: night eyes hushed in light, the turning window and
    // its break, per-enemy kit/ward/weakness, and the kill rewards. Writes the
    // composed damageTakenMul that the damage consumers read back.
    public static class ElyRule {
        /// <summary>
        /// Bit flags describing a kill, ORed together in OnKill and decoded by EmberAmount; each is
        /// a distinct power of two, so they combine without overlap.
        /// </summary>
        public const int EmNight = 1;
        public const int EmCut = 2;
        public const int EmLit = 4;
        public const int EmDawn = 8;
        public const int EmElite = 16;
        public const int EmRare = 32;
        public const int EmColossus = 64;
        public const int EmNightOnly = 128;
        public const int EmBorn = 256;
        public const int EmBearer = 512;
        public const int EmTally = 1024;
        public const int EmNoon = 2048;
        public const int EmRoamer = 4096;

        /// <summary>
        /// Gates Answer for Boss sources; Clear resets it to false.
        /// </summary>
        public static bool BossNightKit;
        /// <summary>
        /// Invoked by OnKill with the kill position and enemy level once the player takes the
        /// unturned item; when null, nothing is spawned.
        /// </summary>
        public static Action<Vector3, int> UnturnedItem;
        /// <summary>
        /// Reset at the start of every PreHit and set when that hit was zeroed by rim, edge or
        /// ward, so it reflects only the latest PreHit call.
        /// </summary>
        public static bool Refused;
        /// <summary>
        /// Suppresses Hud callouts and floats only; tips and rewards still happen.
        /// </summary>
        public static bool Quiet;
        /// <summary>
        /// Time of the next dead-enemy prune in TickHush.
        /// </summary>
        static float cleanupAt;
        /// <summary>
        /// Cached "+N" text for Answer, rebuilt only when the rounded value changes.
        /// </summary>
        static string answerText;

        /// <summary>
        /// When false, most entry points return neutral values (1, true or nothing written).
        /// </summary>
        public static bool On => World.Map == MapId.Elysium && !LiveConfig.Off("ely");
        /// <summary>
        /// Seconds after a window's end during which hits still credit it and it can still be
        /// killed as cut.
        /// </summary>
        public static float BreakGrace => LiveConfig.F("ely.breakGrace", 0.3f, 0.15f, 0.5f);
        /// <summary>
        /// During a window this becomes damageTakenMul outright, replacing guard, dawn and kit
        /// factors.
        /// </summary>
        static float TurnTaken => LiveConfig.F("ely.turnTaken", 1.5f, 1f, 2f);
        /// <summary>
        /// Taken multiplier for an unhushed night eye; hush and dawnstruck lerp it back toward 1.
        /// </summary>
        static float NightGuard => LiveConfig.F("ely.nightguard", 0.87f, 0.75f, 1f);
        static float NightDmg => LiveConfig.F("ely.nightdmg", 1.1f, 1f, 1.3f);
        /// <summary>
        /// Fraction of the hush effect that elites and rares receive; at 0.5 they get half of it.
        /// </summary>
        static float HushElite => LiveConfig.F("ely.hush.elite", 0.5f, 0f, 1f);
        /// <summary>
        /// Seconds a hushed eye stays hushed after it stops being seen in light.
        /// </summary>
        static float HushHold => LiveConfig.F("ely.hush.hold", 0.6f, 0.3f, 1f);
        /// <summary>
        /// Seconds with no signature attacks after a window ends neither cut nor broken, or after
        /// an Unmasked is first seen.
        /// </summary>
        static float GraceSecs => LiveConfig.F("ely.grace", 3f, 2f, 5f);

        // Per-enemy composed state. Allocated lazily; pruned once the enemy is dead.
        private sealed class State {
            /// <summary>
            /// Set the first time TickHush processes this enemy.
            /// </summary>
            public bool seen;
            public bool hushed;
            public bool noon; // no Dawnlight or Embers on kill, never breaks

            // Break test, accumulated against the observed window outcome.
            public bool born;        // spawned or hatched bodies: the small Embers rate
            public bool hitCounts;   // the last hit came from the player's side
            /// <summary>
            /// Guards ShowBroken to one callout per window (or per broken stance for puppets).
            /// </summary>
            public bool brokenShown;
            /// <summary>
            /// Credited damage this window, compared with BreakThreshold times maxHp in CanBreak.
            /// </summary>
            public float winAccum;
            /// <summary>
            /// -1 means no window is remembered; a different elyWindowEnd signals a new window.
            /// </summary>
            public float winEnd = -1f;
            /// <summary>
            /// Set when hp hits zero or the enemy is killed inside the window or its grace, which
            /// forces outcome 1.
            /// </summary>
            public bool winDied;
            public int winOutcome = -1; // -1 pending; 1 cut; 2 broken (this window)
            public int lastBits;        // puppet stance last polled

            // Enemy Kit, composed into damageTakenMul.
            public float kitArmour = 1f;
            /// <summary>
            /// Clamped to 1..2 by SetKit.
            /// </summary>
            public float kitVuln = 1f;
            /// <summary>
            /// Bumped on every SetKit so the packed key in TickHush changes and forces a recompose.
            /// </summary>
            public int kitRev;
            /// <summary>
            /// Starts at int.MinValue so the first tick always composes.
            /// </summary>
            public int composedKey = int.MinValue;

            // Ward: an absorbing shield, ahead of HP.
            public float ward;
            public float wardUntil; // 0 = open-ended (until spent)

            // Weakness stack, order respected.
            public float rim;        // metres; a hit from inside this radius is refused
            /// <summary>
            /// Weakness applies in PreHit only while the enemy is a night eye that has not been
            /// unturned.
            /// </summary>
            public Element weakEl;
            public float weakMul = 1f;
            /// <summary>
            /// When on, projectile hits are refused and other non-DoT hits are halved.
            /// </summary>
            public bool edgeOn;

            /// <summary>
            /// Next time to probe light; -1 makes the first probe use a staggered offset.
            /// </summary>
            public float hushNext = -1f;
            /// <summary>
            /// Time when hush drops after leaving light; -1 means no departure is pending.
            /// </summary>
            public float hushLeave = -1f;
            public float graceUntil = -1f;  // no signatures until then
            /// <summary>
            /// Spaces Answer grants for this enemy at least one second apart.
            /// </summary>
            public float lastAnswer = -99f;
            /// <summary>
            /// Set by MarkForced; CanBreak refuses while Time.time is below it.
            /// </summary>
            public float noBreakUntil = -1f;
        }
        /// <summary>
        /// Keyed by the enemy object; entries for dead or destroyed enemies are pruned in TickHush
        /// or removed in OnKill.
        /// </summary>
        private static readonly Dictionary<Enemy, State> states = new Dictionary<Enemy, State>(256);
        /// <summary>
        /// Reused buffer for the prune, since the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Enemy> expired = new List<Enemy>(64);
        // Breaks per pack per cycle are capped.
        private sealed class PackCap {
            /// <summary>
            /// Breaks counted in the cycle named by cycle; reset when ElyClock.Cycle moves on.
            /// </summary>
            public int count;
            public int cycle = int.MinValue;
        }
        private static readonly Dictionary<Pack, PackCap> packCaps = new Dictionary<Pack, PackCap>(64);

        /// <summary>
        /// Per-source Dawnlight tally for one cycle, plus the time of the last grant for night
        /// spacing.
        /// </summary>
        private sealed class Grant {
            public float total;
            public int cycle = int.MinValue;
            public float last = -99f;
        }
        /// <summary>
        /// Keyed by sourceId; once it holds more than 256 entries, it is emptied before a new one
        /// is added.
        /// </summary>
        private static readonly Dictionary<int, Grant> grants = new Dictionary<int, Grant>(32);

        /// <summary>
        /// Writers use Get, which allocates; readers use Tryget, so a read never creates state.
        /// </summary>
        static State Get(Enemy e) {
            if (!states.TryGetValue(e, out var s)) { s = new State(); states.Add(e, s); }
            return s;
        }

        /// <summary>
        /// Unity's bool check turns away null or destroyed enemies before the dictionary lookup.
        /// </summary>
        static bool Tryget(Enemy e, out State s) {
            if (!e) { s = null; return false; }
            return states.TryGetValue(e, out s);
        }

        // --- reads ---
        public static float Tnow => Time.time;

        /// <summary>
        /// Once unturned, an enemy is no longer a night eye even if elyNight stays set.
        /// </summary>
        public static bool IsNight(Enemy e) => e && e.IsEly && e.elyNight && !e.elyUnturned;
        public static bool IsUnturned(Enemy e) => e && e.IsEly && e.elyUnturned;
        public static bool IsDawnstruck(Enemy e) => e && e.IsEly && e.elyDawnstruck;

        public static bool InWindow(Enemy e) {
            if (!e || !e.IsEly) return false;
            // A negative elyWindowEnd means no window; the end itself is exclusive.
            return e.elyWindowEnd >= 0f && Tnow < e.elyWindowEnd;
        }

        /// <summary>
        /// Same test as InWindow at a given time, without the null and map checks.
        /// </summary>
        static bool WindowNow(Enemy e, float t) => e.elyWindowEnd >= 0f && t < e.elyWindowEnd;

        // Inside the window, or within the break grace after it, while unresolved.
        static bool InWindowOrGrace(Enemy e, State s, float t) {
            // Falls back to the remembered winEnd after the enemy clears elyWindowEnd. With end 10
            // and grace 0.3, this stays true through t 10.3 unless the outcome for that same end
            // is already fixed; a stale outcome from an older window does not count.
            float end = e.elyWindowEnd >= 0f ? e.elyWindowEnd : (s != null ? s.winEnd : -1f);
            return end >= 0f && t <= end + BreakGrace && (s == null || s.winOutcome < 0 || s.winEnd != end);
        }

        // A puppet counts as in the window on its own window or on a cutting stance before dawn.
        static bool PuppetCutWindow(Enemy e, float t)
            => WindowNow(e, t) || ((e.ElyStanceIn & 2) != 0 && ElyClock.T < 1680f);

        // A night eye inside a light is hushed.
        public static bool Hushed(Enemy e) => On && e && !e.puppet && Tryget(e, out var s) && s.hushed;
        /// <summary>
        /// Alias of Hushed.
        /// </summary>
        public static bool IsHushed(Enemy e) => Hushed(e);
        public static float WindupMul(Enemy e) {
            if (!Hushed(e)) return 1f;
            float w = LiveConfig.F("ely.hush.windup", 1.15f, 1f, 1.3f);
            // With w 1.15 and HushElite 0.5, a hushed elite gets 1.075 and a hushed normal eye
            // gets 1.15.
            return e.elite || e.rare ? 1f + (w - 1f) * HushElite : w;
        }
        public static float SpeedMul(Enemy e) {
            if (!On || !e || !e.IsEly || e.elyDawnstruck) return 1f;
            // Only an unhushed night eye outside its window and not dawnstruck gets a boost.
            if (!IsNight(e) || InWindow(e) || Hushed(e)) return 1f;
            if (Enemy.ElyNightOf(e.kind, out var d) && d.speed > 1f)
                return d.speed * LiveConfig.F("ely.nightspeed", 1.08f, 1f, 1.2f) / 1.08f;
            return 1f;
        }

        // No attack starts inside the window, while dawnstruck or while turning.
        public static bool CanStartAttack(Enemy e) => !On || !e || !e.IsEly || (!InWindow(e) && !e.elyDawnstruck && !ElyTurn.Busy(e));

        /// <summary>
        /// Enemies off the map rules always allow; otherwise signatures are blocked while attacks
        /// cannot start, once unturned, and until graceUntil passes.
        /// </summary>
        public static bool SignatureAllowed(Enemy e) {
            if (!On || !e || !e.IsEly) return true;
            if (!CanStartAttack(e) || e.elyUnturned) return false;
            return !Tryget(e, out var s) || Tnow >= s.graceUntil;
        }

        // --- writes ---
        public static void SetKit(Enemy e, float armour, float vulnerability) {
            // Puppets are ignored. Armour is clamped to 0..1 here, and ComposeTaken later floors
            // it at 0.65.
            if (!e || !e.IsEly || e.puppet) return;
            var s = Get(e);
            s.kitArmour = Mathf.Clamp(armour, 0f, 1f);
            s.kitVuln = Mathf.Clamp(vulnerability, 1f, 2f);
            s.kitRev++;
            // Recomposes at once rather than waiting for the kitRev change to be noticed in
            // TickHush.
            ComposeTaken(e);
        }

        public static void SetWard(Enemy e, float amount, float seconds) {
            // Replaces any current ward instead of adding to it; seconds of 0 or less make it last
            // until spent.
            if (!e || !e.IsEly || e.puppet) return;
            var s = Get(e);
            s.ward = Mathf.Max(0f, amount);
            s.wardUntil = seconds > 0f ? Tnow + seconds : 0f;
        }

        /// <summary>
        /// An expired ward reads 0 here even though s.ward is only zeroed by the next PreHit.
        /// </summary>
        public static float WardLeft(Enemy e) => Tryget(e, out var s) && (s.wardUntil <= 0f || Tnow < s.wardUntil) ? s.ward : 0f;

        public static void SetWeakness(Enemy e, Element el, float mul) {
            if (!e || !e.IsEly) return;
            var s = Get(e);
            // A mul of 1 disables the weakness, since PreHit applies it only above 1.
            s.weakEl = el; s.weakMul = Mathf.Clamp(mul, 1f, 2f);
        }
        /// <summary>
        /// The rim is a horizontal radius; PreHit allows 0.8 m of slack inside it.
        /// </summary>
        public static void SetRim(Enemy e, float rDisc) { if (e && e.IsEly) Get(e).rim = Mathf.Max(0f, rDisc); }
        public static void SetEdgeOn(Enemy e, bool on) { if (e && e.IsEly) Get(e).edgeOn = on; }
        public static void MarkNoon(Enemy e, bool on) { if (e && e.IsEly) Get(e).noon = on; }
        public static void MarkBorn(Enemy e) { if (e && e.IsEly) Get(e).born = true; }

        // Outgoing damage multiplier; the call site multiplies.
        public static float DamageMul(Enemy e) {
            // Bosses get no change; every other Ely enemy gets its eco damage factor, and the
            // night bonus applies only to night eyes outside the window that are not dawnstruck.
            if (!On || !e || !e.IsEly || e.isBoss) return 1f;
            float m = e.ElyEcoMul(ElyEcoStat.Damage);
            if (!IsNight(e) || e.elyDawnstruck || InWindow(e)) return m;
            float nd = NightDmg;
            if (!e.puppet && Tryget(e, out var s) && s.hushed)
                nd = Mathf.Lerp(nd, 1f, e.elite || e.rare ? HushElite : 1f);
            return nd * m;
        }

        // Composes damageTakenMul from the window, the night guard, the
        // dawnstruck mark and the kit. One write, every consumer.
        public static void ComposeTaken(Enemy e) {
            // Examples at default values: in the window, 1.5 flat. An unhushed night eye gets
            // 0.87. A hushed elite gets lerp(0.87, 1, 0.5) = 0.935. A dawnstruck night eye gets 1
            // × 1.25. Kit armour 0.5 is floored to 0.65, so with vulnerability 1.2 the kit factor
            // is 0.78.
            if (!e || !e.IsEly) return;
            // Outside the map rules, and for bosses, the multiplier is reset to neutral.
            if (!On || e.isBoss) { e.damageTakenMul = 1f; return; }
            bool pup = e.puppet, win = InWindow(e), night = IsNight(e);
            if (win) { e.damageTakenMul = TurnTaken; return; }
            bool found = Tryget(e, out var s);
            float night_guard = 0f;
            if (night && !win) night_guard = pup ? 0f : (e.elyDawnstruck ? 1f : (found && s.hushed ? (e.elite || e.rare ? HushElite : 1f) : 0f));
            float guard = night ? Mathf.Lerp(NightGuard, 1f, night_guard) : 1f;
            float dawn = (!pup && e.elyDawnstruck) ? LiveConfig.F("ely.dawn.taken", 1.25f, 1f, 1.5f) : 1f;
            // Puppets skip both the dawnstruck mark and the kit.
            float kit = (!pup && found) ? Mathf.Max(0.65f, s.kitArmour) * s.kitVuln : 1f;
            e.damageTakenMul = guard * dawn * kit;
        }

        // Applies rim, edge, weakness and ward to an incoming hit before it lands.
        public static void PreHit(Unit u, ref Hit h) {
            // Cleared before any early return, so callers never see a stale value.
            Refused = false;
            if (!On) return;
            if (!(u is Enemy e) || !e || !e.IsEly) return;
            var s = Get(e);
            // Ghosts on the player's team do not count toward the window.
            bool chain = h.source != null && h.source.team == Team.Player && !Ghosts.Is(h.source);
            // Recorded before the puppet return; OnWindowDamage consumes and clears it.
            s.hitCounts = chain;
            if (e.puppet) return;
            BiomeHazards.ElyDozeHit(e, ref h);

            float t = Tnow;
            bool win = InWindowOrGrace(e, s, t);
            // Knockback is removed through the window and its grace.
            if (win) h.knock = 0f;
            if (s.rim > 0f && h.source && !h.isDot) {
                // Uses horizontal distance only. With rim 5, a source closer than 4.2 m is
                // refused, and the later weakness and ward steps are skipped.
                Vector3 f = h.source.Pos - e.Pos; f.y = 0f;
                if (f.magnitude < s.rim - 0.8f) { h.amount = 0f; Refused = true; return; }
            }
            if (s.edgeOn && !h.isDot) {
                if (h.projectile) { h.amount = 0f; Refused = true; return; }
                // Non-projectile, non-DoT hits are halved; DoTs pass through edge untouched.
                h.amount *= 0.5f;
            }
            if (s.weakMul > 1f && h.element == s.weakEl && e.elyNight && !e.elyUnturned)
                h.amount *= s.weakMul;
            // The ward is measured after damageTakenMul. With amount 100, mul 0.87 and ward 50:
            // raw is 87, all 50 is absorbed, and the amount becomes 100 − 50/0.87 ≈ 42.5, so about
            // 37 lands.
            if (s.ward > 0f) {
                // An expired ward is zeroed and the hit passes unabsorbed.
                if (s.wardUntil > 0f && t >= s.wardUntil) { s.ward = 0f; return; }
                if (h.amount > 0f) {
                    // The floor of 0.01 keeps the division below from blowing up when the
                    // multiplier is zero.
                    float mul = Mathf.Max(0.01f, e.damageTakenMul);
                    float raw = h.amount * mul;
                    float absorbed = Mathf.Min(s.ward, raw);
                    s.ward -= absorbed;
                    h.amount -= absorbed / mul;
                    // Absorbed damage counts toward the break just like landed damage.
                    if (win && chain && s.winOutcome < 0) s.winAccum += absorbed;
                    // Leftovers of 0.01 or less count as fully refused.
                    if (h.amount <= 0.01f) { h.amount = 0f; Refused = true; }
                }
            }
        }

        static void NewWindow(State s, float end) {
            // graceUntil and noBreakUntil survive into the new window.
            s.winEnd = end; s.winAccum = 0f; s.winOutcome = -1; s.winDied = false; s.brokenShown = false;
        }

        // Credits the damage actually landed by the player's side during the
        // window or its grace.
        public static void OnWindowDamage(Enemy e, float amount) {
            // Consuming hitCounts here ties each PreHit to at most one credit.
            if (!On || !e || !e.IsEly || e.puppet) return;
            var s = Get(e);
            bool chain = s.hitCounts; s.hitCounts = false;
            if (e.elyWindowEnd < 0f && s.winEnd < 0f) return; // not a window
            float end = e.elyWindowEnd >= 0f ? e.elyWindowEnd : s.winEnd;
            // Starts a fresh tally when the enemy reports a different end from the one remembered.
            if (end != s.winEnd) NewWindow(s, end);
            // After resolution or past grace, damage no longer counts.
            if (s.winOutcome >= 0 || Tnow > end + BreakGrace) return;
            if (e.hp <= 0f) s.winDied = true;
            // Credit is scaled by ElyMythics.BreakCredit before accumulating.
            if (chain && amount > 0f) s.winAccum += amount * ElyMythics.BreakCredit(e);
        }

        // Break threshold as a fraction of max HP, by role; elites need more.
        public static float BreakThreshold(Enemy e) {
            // A result of 0 makes CanBreak refuse, so bosses and unlisted roles never break.
            if (!e || !e.IsEly || e.isBoss) return 0f;
            float th;
            switch (e.ElyRoleOf) {
                case ElyRole.Swarm: th = LiveConfig.F("ely.break.swarm", 0.15f, 0.05f, 0.5f); break;
                case ElyRole.Standard: th = LiveConfig.F("ely.break.std", 0.14f, 0.05f, 0.5f); break;
                case ElyRole.Heavy: th = LiveConfig.F("ely.break.heavy", 0.12f, 0.05f, 0.5f); break;
                case ElyRole.Roamer: th = LiveConfig.F("ely.break.roamer", 0.10f, 0.05f, 0.5f); break;
                case ElyRole.Rare:
                case ElyRole.Bride: th = LiveConfig.F("ely.break.rare", 0.08f, 0.05f, 0.5f); break;
                default: return 0f;
            }
            // Rares, elite or not, keep the rare value. A Heavy elite at default values needs 0.12
            // × 1.3 = 0.156, i.e. 156 damage on 1000 maxHp.
            if (e.elite && !e.rare) th *= LiveConfig.F("ely.break.elite", 1.3f, 1f, 2f);
            return th;
        }

        // Damage credited to the current window.
        public static float WindowDamage(Enemy e) => Tryget(e, out var s) ? s.winAccum : 0f;

        // Resolves the window once: 1 cut (died in it), 2 broken, 0 neither.
        public static int WindowOutcome(Enemy e) {
            // Resolves once per window and returns the cached result afterwards. TickHush calls it
            // once the grace has passed.
            if (!e || !e.IsEly) return 0;
            var s = Get(e);
            // Picks up a window that TickHush has not seen yet.
            if (e.elyWindowEnd >= 0f && e.elyWindowEnd != s.winEnd) NewWindow(s, e.elyWindowEnd);
            if (s.winEnd < 0f) return 0;
            if (s.winOutcome >= 0) return s.winOutcome;
            int res;
            // Death takes priority over a break check.
            if (e.dead || s.winDied) res = 1; // died in the beat: cut, no broken mark
            else if (e.puppet || !On) res = 0;
            else if (CanBreak(e, s)) res = 2; else res = 0;
            s.winOutcome = res;
            // Outcome 0, including for puppets and when the rules are off, starts the signature
            // grace.
            if (res == 2) ApplyBroken(e, s);
            else if (res == 0) s.graceUntil = Tnow + GraceSecs;
            return res;
        }

        // No break for the next secs seconds.
        public static void MarkForced(Enemy e, float secs) {
            if (!e || !e.IsEly) return;
            // Uses Time.time, the same clock as Tnow.
            Get(e).noBreakUntil = Time.time + Mathf.Max(0f, secs);
        }

        static bool CanBreak(Enemy e, State s) {
            // Checks run cheapest first. The pack cap is taken only after everything else passes,
            // so failed checks cost no slot.
            if (LiveConfig.Off("elybreak")) return false;
            if (s.noon) return false;
            if (Time.time < s.noBreakUntil) return false;
            float th = BreakThreshold(e);
            if (th <= 0f || s.winAccum < th * e.maxHp) return false;
            if (e.pack != null) {
                // A cap of 0 stops packed enemies from ever breaking; enemies without a pack are
                // uncapped.
                int cap = Mathf.RoundToInt(LiveConfig.F("ely.breakCap", 2f, 0f, 6f));
                if (!packCaps.TryGetValue(e.pack, out var c)) { c = new PackCap(); packCaps.Add(e.pack, c); }
                int cy = ElyClock.Cycle;
                if (c.cycle != cy) { c.cycle = cy; c.count = 0; }
                // With cap 2, the third break in a pack within one cycle is refused.
                if (c.count >= cap) return false;
                c.count++;
            }
            return true;
        }

        static void ApplyBroken(Enemy e, State s) {
            // Unturning makes IsNight false, which drops the night guard and night damage bonus.
            e.elyUnturned = true;
            s.hushed = false;
            e.ElySetFace(e.elyNight);
            // Stun is extended to at least 1.5 s, never shortened.
            e.stunT = Mathf.Max(e.stunT, 1.5f);
            // Recomposes now so the damage multiplier changes on this frame.
            ComposeTaken(e);
            ShowBroken(e, s);
        }

        // The broken callout and tip, once per window, if the player hit it recently.
        static void ShowBroken(Enemy e, State s) {
            // Marked shown before the player check, so a callout skipped for distance or ghost
            // state is not retried this window.
            if (s.brokenShown) return;
            s.brokenShown = true;
            var h = Player.I;
            // The callout needs the local player to have hit this enemy within the last 4 s.
            if (!h || h.ghost || Tnow - e.localHitT > 4f) return;
            if (!Quiet) Hud.Callout(e.Pos + Vector3.up * (e.height + 0.6f), "TURNING BROKEN!", Art.Hex("f2ead8"), 1.4f);
            ElyTips.Want("ely_broken");
        }

        // --- per-frame driver: the hush, window resolution, recomposition and
        //     pruning of dead enemies. ---
        static float lastPhaseT = -1f;
        /// <summary>
        /// int.MinValue means no cycle has been recorded yet.
        /// </summary>
        static int lastPhaseCycle = int.MinValue;

        public static void TickHush(float dt) {
            // Off the map, nothing runs. With the rules switched off, any held state is reset
            // while tips keep ticking.
            if (World.Map != MapId.Elysium) return;
            if (!On) {
                if (states.Count > 0) ResetAll();
                ElyTips.Tick();
                return;
            }
            var now = ElyClock.Now();
            var cy = ElyClock.CycleAt(now);
            var t = Tnow;
            RefillBucket();
            TickPhase(now, cy);

            var h = Player.I;
            Vector3 hp = h ? h.Pos : Vector3.zero;
            var active = Enemy.Active;
            float grace = BreakGrace, hold = HushHold;
            // The same 1680 threshold that TickPhase uses for the firstlight banner.
            bool cutting_stance = ElyClock.TAt(now) < 1680f;
            for (int i = 0; i < active.Count; i++) {
                var e = active[i];
                // Illusions and Lanternbearers get no hush, window or compose work here.
                if (!e || e.dead || e.illusion || !e.IsEly || e.kind == EnemyKind.Lanternbearer) continue;
                var s = Get(e);
                // Unmasked start with the signature grace on first sight.
                if (!s.seen) { s.seen = true; if (e.kind == EnemyKind.Unmasked) s.graceUntil = t + GraceSecs; }

                if (e.elyDawnstruck) s.hushed = false;
                if (!e.puppet) {
                    // Only a window ending in the future opens a new tally.
                    if (e.elyWindowEnd >= 0f && e.elyWindowEnd != s.winEnd && e.elyWindowEnd > t) {
                        NewWindow(s, e.elyWindowEnd);
                        // 144 is 12 m squared, measured on the full 3D distance.
                        if (h && (e.Pos - hp).sqrMagnitude < 144f) ElyTips.Want("ely_turning");
                    }
                    // Windows are resolved only after their grace has passed.
                    if (s.winEnd >= 0f && s.winOutcome < 0 && t > s.winEnd + grace) WindowOutcome(e);
                    if (t >= s.hushNext) {
                        // The first probe is staggered by the netId's low four bits over 64 (netId
                        // 37 gives 5/64 ≈ 0.08 s); later probes run every 0.25 s.
                        s.hushNext = s.hushNext < 0f ? t + (e.netId & 15) / 64f : t + 0.25f;
                        bool nightEye = e.elyNight && !e.elyUnturned && !e.elyDawnstruck && !e.isBoss && !InWindow(e);
                        if (nightEye && ElyLight.InLight(e.Pos, out _, out _)) {
                            // Being in light cancels any pending departure.
                            s.hushed = true; s.hushLeave = -1f;
                        } else if (s.hushed) {
                            // An eye that stops being a night eye loses hush at once; one merely
                            // out of light keeps it for the hold time.
                            if (!nightEye) s.hushed = false;
                            else if (s.hushLeave < 0f) s.hushLeave = t + hold;
                        }
                    }
                    // Checked every frame, not only on probes, so the hold ends on time.
                    if (s.hushed && s.hushLeave >= 0f && t >= s.hushLeave) { s.hushed = false; s.hushLeave = -1f; }
                } else {
                    // Puppets are driven by stance bits, reacting only to bits newly set since the
                    // last poll.
                    int sin = e.ElyStanceIn;
                    if (cutting_stance && (sin & 2) != 0 && (s.lastBits & 2) == 0 && h && (e.Pos - hp).sqrMagnitude < 144f)
                        ElyTips.Want("ely_turning");
                    if ((sin & 4) != 0 && (s.lastBits & 4) == 0) ShowBroken(e, s);
                    // Clearing this lets the next broken stance show its callout again.
                    if ((sin & 4) == 0) s.brokenShown = false;
                    s.lastBits = sin;
                }

                // kitRev is shifted above the six flag bits, so any SetKit changes the key and
                // triggers a recompose.
                int bits2 = (e.elyNight ? 1 : 0) | (e.elyUnturned ? 2 : 0) | (e.elyDawnstruck ? 4 : 0)
                          | (s.hushed ? 8 : 0) | (WindowNow(e, t) ? 16 : 0) | (e.puppet ? 32 : 0) | (s.kitRev << 6);
                if (bits2 != s.composedKey) { s.composedKey = bits2; ComposeTaken(e); }
            }

            // prune dead enemies once a second
            if (t >= cleanupAt) {
                // Destroyed enemies compare false, so they are collected too.
                cleanupAt = t + 1f;
                expired.Clear();
                foreach (var kv in states) if (!kv.Key || kv.Key.dead) expired.Add(kv.Key);
                for (int k = 0; k < expired.Count; k++) states.Remove(expired[k]);
            }
            ElyTips.Tick();
        }

        /// <summary>
        /// Live enemies get damageTakenMul restored before state is dropped; grants and the bucket
        /// are kept.
        /// </summary>
        static void ResetAll() { foreach (var kv in states) if (kv.Key && !kv.Key.dead) kv.Key.damageTakenMul = 1f; states.Clear(); packCaps.Clear(); }
        /// <summary>
        /// Unlike ResetAll, this leaves damageTakenMul on enemies untouched.
        /// </summary>
        public static void Clear() { states.Clear(); packCaps.Clear(); lastPhaseT = -1f; lastPhaseCycle = int.MinValue; Refused = false; BossNightKit = false; }

        // --- ember bucket: refills at ely.ember.rate per second up to 120 ---
        static float bucket = 120f;
        /// <summary>
        /// -1 makes the next refill fill the bucket to the cap.
        /// </summary>
        static double bucketAt = -1d;
        public static float BucketLeft => bucket;
        public static void QaResetBucket() { bucketAt = -1d; bucket = 120f; }
        static void RefillBucket() {
            // Uses real time, so time scale does not slow refill.
            double t = Time.realtimeSinceStartupAsDouble;
            float cap = 120f;
            float per = LiveConfig.F("ely.ember.rate", 12f, 6f, 20f);
            if (bucketAt < 0d) { bucketAt = t; bucket = cap; return; }
            // At 12 per second, 5 s adds 60, capped at 120.
            bucket = Mathf.Min(cap, bucket + (float)(t - bucketAt) * per);
            bucketAt = t;
        }

        // --- phase banners and tips on clock crossings ---
        static int lastLoadSerial = -1;
        static void TickPhase(double now, int cy) {
            float t = ElyClock.TAt(now);
            // After a light reload, the clock is resynced without firing banners.
            if (lastLoadSerial != ElyLight.LoadSerial) { lastLoadSerial = ElyLight.LoadSerial; lastPhaseT = t; lastPhaseCycle = cy; return; }
            // a jump back into a new cycle is not a crossing
            if (cy == lastPhaseCycle && t > lastPhaseT && t - lastPhaseT < 10f) {
                // Each banner fires when a step crosses its mark. Steps are counted only forward,
                // within one cycle and shorter than 10 s; a step from 970 to 980 shows vesper.
                if (lastPhaseT < 975f && t >= 975f) { HudEly.Banner("vesper"); ElyTips.Want("ely_vesper"); }
                if (lastPhaseT < 1020f && t >= 1020f) HudEly.Banner("nightfall");
                if (lastPhaseT < 1680f && t >= 1680f) { HudEly.Banner("firstlight"); ElyTips.Want("ely_dawn"); }
            }
            lastPhaseT = t; lastPhaseCycle = cy;
        }

        // Night eye at death, or killed inside the window (puppets by stance).
        public static bool NightAtDeath(Enemy e) {
            if (!e || !e.IsEly) return false;
            // For puppets, this is their cutting window, or a night stance without the broken bit.
            if (e.puppet) { int sin = e.ElyStanceIn; return PuppetCutWindow(e, Tnow) || ((sin & 1) != 0 && (sin & 4) == 0); }
            Tryget(e, out var s);
            // Dawnstruck enemies still count here if they are night and not unturned.
            return InWindowOrGrace(e, s, Tnow) || (e.elyNight && !e.elyUnturned);
        }

        // --- kills: Embers for night eyes, Dawnlight and the unturned item otherwise ---
        public static void OnKill(Enemy e, bool credit) {
            // Runs for every kill, with or without credit, so state is always cleared at the end.
            if (!On || !e || !e.IsEly) return;
            bool found = Tryget(e, out var s);
            bool pup = e.puppet;
            int sinn = e.ElyStanceIn;
            float now = Tnow;
            // Without state, the enemy's own window end plus grace decides.
            bool win = pup ? PuppetCutWindow(e, now) : ((found && InWindowOrGrace(e, s, now))
                       || (!found && e.elyWindowEnd >= 0f && now <= e.elyWindowEnd + BreakGrace));
            // Unturned enemies, or puppets showing the broken stance bit, take the unturned-item
            // path.
            bool for_hands = pup ? (sinn & 4) != 0 : e.elyUnturned;
            bool at_night = win || (e.elyNight && !for_hands);
            if (win && found && !pup) {
                s.winDied = true; // resolves Cut: died, no broken mark
                // An already resolved outcome is kept; only the died flag is forced.
                if (s.winOutcome < 0) s.winOutcome = 1;
            }

            var h = Player.I;
            // Rewards need credit and a living, non-ghost local player.
            if (credit && h && !h.ghost && !h.dead) {
                // Only results in 0..29 set a bit in the en, ed or eu masks.
                int bit = (int)e.kind - 141;
                if (at_night) {
                    int flags = EmNight | (win ? EmCut : 0)
                        | (ElyLight.InPlacedLight(e.Pos) ? EmLit : 0)
                        | (e.elyDawnstruck ? EmDawn : 0)
                        | (e.rare ? EmRare : (e.elite ? EmElite : 0))
                        | (e.kind == EnemyKind.Unmasked ? EmNightOnly : 0)
                        | ((e.kind == EnemyKind.Seepling || e.kind == EnemyKind.UnclaimedHand
                            || e.kind == EnemyKind.CinderFinch || (found && s.born)) ? EmBorn : 0)
                        | (e.kind == EnemyKind.Lanternbearer ? EmBearer : 0)
                        | (e.kind == EnemyKind.Longwalker ? EmTally : (e.kind == EnemyKind.Gnomon ? EmRoamer : 0))
                        | ((found && s.noon) ? EmNoon : 0);
                    Embers(h, e, flags);
                    // a kill inside the player's halo gives a little Dawnlight
                    float hr = h.HaloRadius;
                    // A night kill inside the halo radius (horizontal) also gives Dawnlight.
                    if (hr > 0f) { Vector3 d = e.Pos - h.Pos; d.y = 0f; if (d.sqrMagnitude <= hr * hr) h.ElyGiveDl(LiveConfig.F("ely.dl.nightKill", 1f, 0f, 3f)); }
                    if (win && !Quiet) Hud.Callout(e.Pos + Vector3.up * (e.height + 0.6f), "CUT AT THE TURNING", Art.Hex("f2ead8"), 1.4f);
                    if (bit >= 0 && bit < 30) h.en |= (1 << bit);
                } else {
                    // Rare outranks elite when choosing the Dawnlight amount.
                    float dl = e.rare ? LiveConfig.F("ely.dl.rare", 15f, 0f, 30f) : (e.elite ? LiveConfig.F("ely.dl.elite", 4f, 0f, 10f) : LiveConfig.F("ely.dl.kill", 1f, 0f, 3f));
                    bool noon = found && s.noon;
                    // Noon-marked enemies give no Dawnlight but still set the ed bit.
                    if (!noon) h.ElyGiveDl(dl);
                    if (bit >= 0 && bit < 30) h.ed |= (1 << bit);
                    if (for_hands) {
                        if (bit >= 0 && bit < 30) h.eu |= (1 << bit);
                        // The callback fires only if the player actually took the unturned item.
                        if (h.ElyTakeUnturnedItem() && (UnturnedItem != null)) UnturnedItem(e.Pos, e.level);
                    }
                }
            }

            // State is dropped here, so no later call sees this enemy's window or kit.
            if (e.IsEly) states.Remove(e);
        }

        public static float KillXpMul(Enemy e) {
            // The factors stack multiplicatively: 1.35 × (1 + 0.2) = 1.62.
            float mul = On && NightAtDeath(e) ? LiveConfig.F("ely.nightxp", 1.35f, 1f, 1.6f) : 1f;
            float rose = MeadowFavour.XpBonus;
            return rose > 0f ? mul * (1f + rose) : mul;
        }
        public static float GearMul(Enemy e) => !On || !NightAtDeath(e) ? 1f : LiveConfig.F("ely.nightgear", 1.25f, 1f, 1.6f);

        // --- assists: credited only if the player hit the victim recently ---
        public static bool Assist(Enemy victim) {
            // Null victims and puppets always count.
            if (!victim) return true;
            if (victim.puppet) return true;
            return Tnow - victim.localHitT <= LiveConfig.F("ely.assist", 8f, 4f, 12f);
        }

        public static bool TakeDisable(Player p) {
            // With the rules off or no player, this returns true without taking anything.
            if (!On || !p) return true;
            return p.ElyTakeDisable();
        }
        // Tests the cap without taking it.
        public static bool DisableFree(Player p) => !On || !p || p.ElyDisableFree;

        // Whether a body spawning at home now would already be turned.
        public static bool FaceAtSpawn(Vector3 home, int netId) {
            if (!On) return false;
            double now = ElyClock.Now();
            // The turned span runs from TurnAt up to, but not including, DawnAt.
            return now >= ElyClock.TurnAt(home, netId, now) && now < ElyClock.DawnAt(home, netId, now);
        }

        // Dawnlight from interacts, capped per source per cycle.
        public static void GiveDawnlight(Player hero, float amount, int sourceId) {
            // Only the local, non-ghost player receives grants.
            if (!On || !hero || hero != Player.I || hero.ghost || amount <= 0f) return;
            if (!grants.TryGetValue(sourceId, out var g)) {
                if (grants.Count > 256) grants.Clear();
                g = new Grant(); grants.Add(sourceId, g);
            }
            int cy = ElyClock.Cycle;
            // A new cycle clears the source's tally and spacing.
            if (g.cycle != cy) { g.cycle = cy; g.total = 0f; g.last = -99f; }
            if (ElyClock.Night(hero.Pos)) {
                // At night, grants from one source are at least 2 s apart and at most 5 each.
                if (Tnow - g.last < 2f) return;
                amount = Mathf.Min(amount, 5f);
            }
            float cap = LiveConfig.F("ely.dl.interact", 10f, 0f, 10f);
            // Capped per source per cycle: grants of 4, 4, 4 against a cap of 10 yield 4, 4, 2,
            // then nothing.
            amount = Mathf.Min(amount, cap - g.total);
            if (amount <= 0f) return;
            g.total += amount; g.last = Tnow;
            hero.ElyGiveDl(amount);
        }

        // Dawnlight for answering a night eye (or a boss with the night kit),
        // at most once a second per source.
        public static void Answer(Player hero, Unit source) {
            if (!On || !hero || hero != Player.I || hero.ghost || !source) return;
            float t = Tnow;
            if (source is Enemy e) {
                if (!e.IsEly) return;
                // Puppets qualify by night stance without the broken bit; other enemies must be
                // night eyes.
                if (!(e.puppet ? ((e.ElyStanceIn & 1) != 0 && (e.ElyStanceIn & 4) == 0) : IsNight(e))) return;
                // Uses Get, so answering creates state for an enemy that had none.
                var s = Get(e);
                if (t - s.lastAnswer < 1f) return;
                s.lastAnswer = t;
            } else if (source is Boss) {
                // All bosses share one once-a-second timer.
                if (!BossNightKit || t - lastBossAnswer < 1f) return;
                lastBossAnswer = t;
            } else return;
            float dl = LiveConfig.F("ely.dl.answer", 5f, 2f, 10f);
            hero.ElyGiveDl(dl);
            // The string is cached per whole value.
            int v = Mathf.RoundToInt(dl);
            if (v != answerValue) { answerValue = v; answerText = "+" + v; }
            if (!Quiet) Hud.Float(hero.Pos + Vector3.up * 2.9f, answerText, aqua, 0.9f);
            ElyTips.Want("ely_answer");
        }
        static readonly Color aqua = new Color(0.498f, 0.91f, 0.878f);
        static float lastBossAnswer = -99f;
        static int answerValue = -1;

        public static float EmberAmount(int flags, int sign) {
            // Returns 0 unless the kill is at night and not noon-marked. Born kills get a flat
            // rate that ignores every other flag.
            if ((flags & EmNight) == 0 || (flags & EmNoon) != 0) return 0f;
            if ((flags & EmBorn) != 0) return LiveConfig.F("ely.ember.born", 1f, 0f, 2f);
            bool lit = (flags & EmLit) != 0;
            float half = lit ? 0.5f : 1f;
            // The first matching kind wins. Lit halves only roamer and rare, while the plain rate
            // picks lit or unlit and is multiplied for elites.
            float m = (flags & EmColossus) != 0 ? LiveConfig.F("ely.ember.colossus", 80f, 40f, 120f)
                    : (flags & EmBearer) != 0 ? LiveConfig.F("ely.ember.bearer", 6f, 0f, 10f)
                    : (flags & EmTally) != 0 ? LiveConfig.F("ely.tally.embers", 20f, 0f, 40f)
                    : (flags & EmRoamer) != 0 ? LiveConfig.F("ely.ember.roamer", 16f, 8f, 30f) * half
                    : (flags & EmRare) != 0 ? LiveConfig.F("ely.ember.rare", 40f, 20f, 60f) * half
                    : (lit ? LiveConfig.F("ely.ember.lit", 1f, 0f, 2f) : LiveConfig.F("ely.ember.kill", 2f, 1f, 3f))
                      * ((flags & EmElite) != 0 ? LiveConfig.F("ely.ember.elite", 3f, 1f, 4f) : 1f);
            // At default values, an unlit elite cut kill gives 2 × 3 + 2 = 8, and sign 0 makes
            // that 12.
            if ((flags & EmCut) != 0 && (flags & EmBearer) == 0) m += LiveConfig.F("ely.ember.cut", 2f, 0f, 4f); // a bearer is never cut
            if ((flags & EmNightOnly) != 0) m += LiveConfig.F("ely.ember.nightOnly", 2f, 0f, 4f);
            if ((flags & EmDawn) != 0) m *= LiveConfig.F("ely.ember.dawn", 2f, 1f, 3f);
            // Only signs 0 and 3 change the amount.
            if (sign == 0) m *= LiveConfig.F("ely.deep.embers", 1.5f, 1f, 2f); else if (sign == 3) m *= LiveConfig.F("ely.restless.embers", 1.25f, 1f, 1.5f);
            return m;
        }
        /// <summary>
        /// Only the local, non-ghost player earns Embers.
        /// </summary>
        public static void Embers(Player hero, Enemy victim, int flags) {
            if (!On || !hero || hero != Player.I || hero.ghost) return;
            float amount = EmberAmount(flags, ElyClock.Sign);
            if (amount <= 0f) return;
            // The bucket limits payouts: with 5 left and 12 owed, 5 is paid and the bucket reaches
            // 0.
            RefillBucket(); amount = Mathf.Min(amount, bucket);
            if (amount <= 0f) return;
            bucket -= amount;
            hero.ElyAddEmbers(amount);
        }
    }
}
