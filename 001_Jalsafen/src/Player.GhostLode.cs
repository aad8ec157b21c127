/*
 * Extends the player with several independent subsystems driven by per-frame tick methods: ghost
 * replays of ability casts, the Lode ascent and crown loop, played-time tracking, daily streak and
 * rested rewards, shrine buffs, kill streaks, the healing flask, footprints and combo scoring.
 * Many state changes end in RecalcStats so that derived values, such as the multipliers LodeStats
 * adds, pick up the new counters. Lode entry points return early for ghost players. The ghost
 * methods do their work inside a Ghosts.Enter(this) scope and pin the transform's local position
 * to zero. Timers are float fields counted down by dt in the tick methods.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Player : Unit
    {
        /// <summary>
        /// Replays one ability on a ghost player. It returns false when the player is not a ghost,
        /// kit or rig is missing, the slot is out of range or empty, or kit.CanStart refuses. Phase
        /// 1 only updates aim and releases the hold. Any other phase sets the replay speed: a
        /// non-positive speed becomes 1, and the result is clamped to 0.25..4, so speed 10 gives 4.
        /// It then interrupts the current action, begins the ability and zeroes its cooldown.
        /// </summary>
        public bool GhostCast(int slot, Vector3 aim, bool ex, float speed, Vector3 dashDir,
            int variant, int phase, int lv)
        {
            // The kit null check runs before abilities is read, because abilities forwards to
            // kit.a.
            if (!ghost || kit == null || !rig || slot < 0 || slot >= abilities.Length
                || abilities[slot] == null) return false;
            // The using block disposes the Ghosts.Enter scope on every exit, including the early
            // returns inside it.
            using (Ghosts.Enter(this))
            {
                transform.localPosition = Vector3.zero;
                // Level is overwritten only by a positive lv; 0 keeps the current level.
                if (lv > 0) level = lv;
                aimPoint = aim;
                Vector3 to = aim - Pos; to.y = 0f;
                // Aim direction changes only when the target is more than 0.1 units away
                // horizontally, so aiming at the player's own feet keeps the previous direction.
                if (to.sqrMagnitude > 0.01f) aimDir = to.normalized;

                // Phase 1 is the release of a held cast: it clears ghostHeld and reports success
                // without starting anything.
                if (phase == 1) { ghostHeld = false; return true; }

                ghostSpeed = Mathf.Clamp(speed > 0f ? speed : 1f, 0.25f, 4f);
                ghostDashDir = new Vector3(dashDir.x, 0f, dashDir.z);
                ghostHeld = true;
                kit.GhostVariant(slot, variant);
                // A running channel is ended, or a windup or charge pose is stopped, before Begin,
                // so the replayed cast does not overlap the previous one.
                if (state == State.Channel) EndChannel(false);
                else if (state == State.Windup || state == State.Charging) rig.StopPose();

                if (!kit.CanStart(slot, ex)) return false;
                Begin(slot, ex, 0);
                // Zeroing the cooldown lets the next replay of the same slot start at once.
                if (abilities[slot] != null) abilities[slot].cdLeft = 0f;
                // The counter only advances for replays that actually began.
                Ghosts.QaReplays++;
            }
            transform.localPosition = Vector3.zero;
            return true;
        }

        /// <summary>
        /// Advances a ghost by dt. Velocity comes from the change in flattened world position
        /// divided by dt, smoothed with factor 1 - exp(-12 dt); at dt = 1/60 that factor is about
        /// 0.18. The first tick only records ghostPrev, and non-positive dt does nothing.
        /// </summary>
        public void GhostTick(float dt)
        {
            if (!ghost || kit == null || !rig || dt <= 0f) return;
            transform.localPosition = Vector3.zero;
            Vector3 p = transform.position; p.y = 0f;
            if (ghostPrevSet)
            {
                Vector3 v = (p - ghostPrev) / dt;
                // teleports must not fling the rig
                vel = v.sqrMagnitude < 30f * 30f ? Vector3.Lerp(vel, v, 1f - Mathf.Exp(-12f * dt)) : Vector3.zero;
            }
            ghostPrev = p; ghostPrevSet = true;
            using (Ghosts.Enter(this))
            {
                kit.Tick(dt);
                if (state != State.Free) UpdateState(dt);
                // The trail timer counts down only while positive, and the emitters are switched
                // off on the tick it crosses zero.
                if (trailT > 0f && (trailT -= dt) <= 0f)
                {
                    if (trailMain) trailMain.emitting = false;
                    if (trailOff) trailOff.emitting = false;
                }
                if (invuln > 0f) invuln -= dt;
            }
            transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Spawns hit effects on u for a ghost's impact when fx is set. A Physical element is
        /// replaced by Aff.el, unless Aff.plasma keeps it Physical. Effect size is 0.22 + 0.08 ×
        /// coef, so coef 1 gives 0.30.
        /// </summary>
        void GhostImpact(Unit u, float coef, Vector3 dir, Element el, bool fx)
        {
            if (!fx || !u) return;
            using var _ = Ghosts.Enter(this);
            Element r = el != Element.Physical ? el : (Aff.plasma ? Element.Physical : Aff.el);
            Color c = r != Element.Physical ? Elements.Color(r) : kit.HitColor;
            float n = 0.22f + coef * 0.08f;
            Vector3 at = u.Pos + Vector3.up * u.height * 0.6f;
            Fx.Hit(at, c, r, n);
            // The per-frame counter resets on the first impact of each new frame.
            if (Time.frameCount != sigFrame) { sigFrame = Time.frameCount; sigCount = 0; }
            // The post-increment lets counts 0, 1 and 2 through, so at most three kit.HitFx calls
            // happen per frame; Fx.Hit is not limited.
            if (sigCount++ < 3) kit.HitFx(u, at, dir, false, Mathf.Clamp01(n));
        }
        public bool LodeFlying { get; private set; }
        public float LodeCrownRemaining => lodeCrownT;
        public float LodeAscentRemaining => lodeAscentT;
        /// <summary>
        /// Weightless counts only while LodeRule.On, even if the timer is still running.
        /// </summary>
        public bool LodeWeightless => lodeWeightlessT > 0f && LodeRule.On;
        public bool LodeTipped => lodeTippedT > 0f;
        /// <summary>
        /// The title needs at least 16 shards by LodeWorks.ShardCount; otherwise it is null.
        /// </summary>
        public string LodeTitle => LodeWorks.ShardCount(lodeShards) >= 16 ? "Cartographer" : null;

        /// <summary>
        /// Uses Max so a shorter freeze never cuts a longer one; AddAscent ignores catches while it
        /// lasts.
        /// </summary>
        public void FreezeAscent(float seconds)
        {
            if (!ghost) lodeFrozenT = Mathf.Max(lodeFrozenT, seconds);
        }
        public void LodeSetWeightless(float seconds)
        {
            if (!ghost) lodeWeightlessT = Mathf.Max(lodeWeightlessT, seconds);
        }
        /// <summary>
        /// Unlike the other setters, this one also applies to ghosts. The stat recalculation
        /// matters because LodeStats adds 10% damage while tipped.
        /// </summary>
        public void LodeTip(float seconds)
        {
            lodeTippedT = Mathf.Max(lodeTippedT, seconds);
            RecalcStats();
        }
        /// <summary>
        /// Adds caught stars to ascent, which is clamped to 0..5. Catches are ignored while locked
        /// or frozen. Once Lodestar, each catch heals 1% of maxHp instead. Tipped or overcharged
        /// doubles the count, and the crown power doubles it again while ascent is 2 or less. For
        /// example, ascent 2 with both bonuses and count 1 gives 4, so ascent reaches 6, clamps to
        /// 5 and crowns the player.
        /// </summary>
        public void AddAscent(int count)
        {
            if (!LodeRule.On || ghost || dead || count <= 0 || lodeLockT > 0f || lodeFrozenT > 0f) return;
            if (Lodestar) { Heal(maxHp * 0.01f * count, false); return; }
            if (LodeTipped || WorldEvents.LodeOvercharged(this)) count *= 2;
            // Upturned Crown doubles the first catches
            if (Has(Power.UpturnedCrown) && ascent <= 2) count *= 2;
            ascent = Mathf.Clamp(ascent + count, 0, 5);
            // Each catch restarts the full decay timer rather than adding to it.
            lodeAscentT = Has(Power.UpturnedCrown) ? 12f : LiveConfig.F("lode.ascentDur", 8f, 4f, 20f);
            if (ascent == 5)
            {
                // The crown tally only counts on the LodestarReaches map and stops at 100.
                if (World.Map == MapId.LodestarReaches) lodeCrowns = Mathf.Min(100, lodeCrowns + 1);
                Lodestar = true; lodeCrownT = LiveConfig.F("lode.crownDur", 8f, 4f, 20f);
                Fx.Ring(Pos, LodeKit.Mint, 0.5f, 20, 5f, false, 0.12f);
                Hud.Float(Pos + Vector3.up * 2.5f, "LODESTAR", LodeKit.Mint, 1.05f);
                Hud.Tip("lode_lodestar", "LODESTAR",
                    "You are the heaviest. Gather weaker monsters and loot, work machines and dodge telegraphed blows to keep your crown.", "5cffb0");
            }
            else
                Hud.Tip("lode_motes", "THE PULL",
                    "Falling stars fly to the heaviest unit nearby. Catch five to become LODESTAR. Pink stars strengthen a monster instead.", "5cffb0");
            RecalcStats();
        }
        /// <summary>
        /// Each kill while Lodestar adds 1.5 s of crown time, up to the configured maximum.
        /// </summary>
        public void LodeKill()
        {
            if (LodeRule.On && Lodestar && !ghost)
                lodeCrownT = Mathf.Min(LiveConfig.F("lode.crownMax", 12f, 4f, 20f), lodeCrownT + 1.5f);
        }
        /// <summary>
        /// Ending the crown starts a 3 s lock during which AddAscent ignores further catches.
        /// </summary>
        void LodeEnd()
        {
            Lodestar = false; ascent = 0; lodeCrownT = lodeAscentT = 0f; lodeLockT = 3f; RecalcStats();
        }
        /// <summary>
        /// Clears every Lode timer and flag. If a launch was in flight, it cancels the channel and,
        /// when alive on the LodestarReaches map, places the player at the flight target.
        /// </summary>
        public void LodeReset()
        {
            // This records whether anything that affects stats was set before clearing, so
            // RecalcStats runs only when needed and only once a kit exists.
            bool room = ascent != 0 || Lodestar || lodeTippedT > 0f;
            if (LodeFlying)
            {
                if (state == State.Channel) { EndChannel(false); state = State.Free; }
                if (!dead && World.Map == MapId.LodestarReaches) transform.position = lodeFlightTo;
                if (visual) visual.localPosition = Vector3.zero;
            }
            ascent = 0; Lodestar = false; LodeFlying = false;
            lodeAscentT = lodeCrownT = lodeLockT = lodeFrozenT = lodeWeightlessT = lodeTippedT = lodeCrownGuardT = 0f;
            if (room && kit != null) RecalcStats();
        }
        /// <summary>
        /// Runs the Lode loop for a non-ghost player each frame. Mythics and the True North check
        /// run before the rule check, so they still update when the rule is off.
        /// </summary>
        public void LodeTick(float dt)
        {
            if (ghost) return;
            LodeMythics.Tick(this, dt);
            bool north = LodeWorld.InTrueNorth(Pos);
            // Stats are recalculated only on entering or leaving True North, since LodeStats adds
            // XP and gold there.
            if (north != lodeNorth) { lodeNorth = north; RecalcStats(); }
            if (!LodeRule.On || dead)
            {
                // With the rule off or the player dead, any lingering ascent, crown, tip or flight
                // is cleared.
                if (Lodestar || ascent > 0 || lodeTippedT > 0f || (LodeFlying && (dead || state != State.Channel))) LodeReset();
                return;
            }
            // A flight whose channel was interrupted ends here; a completed channel already clears
            // LodeFlying in its own callback.
            if (LodeFlying && state != State.Channel) LodeReset();
            lodeLockT = Mathf.Max(0f, lodeLockT - dt);
            lodeWeightlessT = Mathf.Max(0f, lodeWeightlessT - dt);
            lodeCrownGuardT = Mathf.Max(0f, lodeCrownGuardT - dt);
            // Tipped expiry needs a recalc to drop its damage bonus.
            if (lodeTippedT > 0f && (lodeTippedT -= dt) <= 0f) RecalcStats();
            if (lodeFrozenT > 0f) lodeFrozenT -= dt;
            if (Lodestar)
            {
                // When the crown expires, LodeEnd runs and the loot pull is skipped for this tick.
                if ((lodeCrownT -= dt) <= 0f) { LodeEnd(); return; }
                // the crown draws nearby loot in
                for (int i = 0; i < LootDrop.All.Count; i++)
                {
                    LootDrop d = LootDrop.All[i];
                    if (!d || d.CanonicalShared) continue;
                    Vector3 to = Pos - d.transform.position; to.y = 0f;
                    // Drops between about 0.63 and 14 units away move toward the player at 9
                    // units/s, capped at the remaining distance so they never overshoot. For
                    // example, a drop 10 units away with dt 0.02 moves 0.18.
                    if (to.sqrMagnitude < 14f * 14f && to.sqrMagnitude > 0.4f)
                        d.transform.position += to.normalized * Mathf.Min(9f * dt, to.magnitude);
                }
            }
            else if (ascent > 0 && (lodeAscentT -= dt) <= 0f)
            {
                // All ascent is lost at once when its timer runs out.
                ascent = 0; RecalcStats();
            }
        }
        /// <summary>
        /// A telegraphed hit taken. With the crown power and no active guard, a Lodestar loses one
        /// ascent and keeps the crown, then is guarded for 10 s. Otherwise a Lodestar loses the
        /// crown, and anyone else loses the configured amount of ascent, floored at 0.
        /// </summary>
        public void Shaken()
        {
            if (!LodeRule.On || ghost || dead) return;
            if (Lodestar && Has(Power.UpturnedCrown) && lodeCrownGuardT <= 0f)
            {
                lodeCrownGuardT = 10f;
                ascent = Mathf.Max(0, ascent - 1);
                RecalcStats();
                return;
            }
            if (Lodestar) LodeEnd();
            else { ascent = Mathf.Max(0, ascent - Mathf.RoundToInt(LiveConfig.F("lode.shaken", 2f, 1f, 5f))); RecalcStats(); }
            Hud.Tip("lode_shaken", "SHAKEN", "A telegraphed monster attack knocks away Ascent and ends LODESTAR. Dodge the warning to keep the crown.", "ff5cc8");
        }
        /// <summary>
        /// Changes DmgMul, MoveMul, XpBonus and GoldFind in place, so the base values must be reset
        /// before each call or the bonuses compound. With lode.ascentDmg at 0.04, ascent 3 and
        /// tipped, DmgMul is multiplied by 1.22.
        /// </summary>
        public void LodeStats()
        {
            LodeMythics.Refresh(this);
            if (!LodeRule.On || ghost) return;
            DmgMul *= 1f + ascent * LiveConfig.F("lode.ascentDmg", 0.04f, 0f, 0.1f) + (LodeTipped ? 0.10f : 0f);
            MoveMul += ascent * LiveConfig.F("lode.ascentSpd", 0.03f, 0f, 0.1f);
            XpBonus += ascent * LiveConfig.F("lode.ascentXp", 0.03f, 0f, 0.1f);
            if (LodeWorld.InTrueNorth(Pos))
            {
                XpBonus += LiveConfig.F("lode.tideXp", 0.15f, 0f, 0.5f);
                GoldFind += 15f;
            }
        }
        /// <summary>
        /// Flies the player to a destination on the LodestarReaches map. The landing point is the
        /// nearest walkable spot, resolved for the player's radius and flattened. It is rejected if
        /// it lands more than 3 units from the request, is not walkable, or has a blocked
        /// footprint.
        /// </summary>
        public void LodeLaunch(Vector3 destination)
        {
            if (ghost || dead || state != State.Free || World.Map != MapId.LodestarReaches) return;
            Vector3 from = Pos, safe = World.Resolve(World.NearestWalkable(destination, 8), radius);
            safe.y = 0f;
            Vector3 resolved = safe - destination;
            if (resolved.sqrMagnitude > 9f || !World.Walkable(safe) || !Nav.FootprintOpen(safe, Nav.SizeOf(radius), radius)) return;
            LodeFlying = true; lodeFlightTo = safe;
            // Velocities are cleared so no leftover motion fights the scripted flight.
            knockVel = vel = Vector3.zero;
            StartChannel(1.1f, 0f, true, t =>
            {
                transform.position = Vector3.Lerp(from, safe, t);
                // The visual rises along a sine arc that peaks 5 units up halfway through the 1.1
                // s channel, while the root moves along the ground.
                if (visual) visual.localPosition = new Vector3(0f, Mathf.Sin(t * Mathf.PI) * 5f, 0f);
            }, () =>
            {
                transform.position = safe; LodeFlying = false;
                if (visual) visual.localPosition = Vector3.zero;
            });
        }

        public Ability[] abilities => kit.a;

        public bool IsDashing => state == State.Dashing;

        /// <summary>
        /// Combat lasts 4 s after lastCombatTime.
        /// </summary>
        public bool InCombat => Time.time - lastCombatTime < 4f;

        public void Discover(Item it)
        {
            // Stops unless codex.Add reports a new entry, so rediscovering a power shows nothing.
            if (it == null || it.power == Power.None || !codex.Add((int)it.power)) return;
            Hud.Tip("codex", "Legendary Codex", "Every legendary power you find is recorded forever. Press J and open CODEX to see what is still missing.", "ff9a2e");
            if (Loot.IsRelic(it))
                Hud.Tip("relic", "Relic", "Relics grant a unique skill: press V to unleash it. They are the rarest drops in the game.", "fff0c0");
            Hud.Log("Codex: " + Loot.Def(it.power).name + " discovered (" + codex.Count + ").", Loot.Def(it.power).color);
            Hud.Callout(Pos + Vector3.up * 3.4f, "NEW POWER", Loot.Def(it.power).color, 1.2f);
        }

        // ---- session / rested / streak -----------------------------------
        void TickPlayed()
        {
            // Clamping to 0.25 s keeps a long hitch or pause from crediting a large block of time.
            if (Online.HeroExitActive) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.25f);
            Vector2 m = GameInput.MousePos;
            bool active = GameInput.Move.sqrMagnitude > 0.01f || GameInput.LMB || GameInput.RMB ||
                          Input.anyKey || (m - lastMouse).sqrMagnitude > 4f;
            if (active) afkT = 0f; else afkT += dt;
            lastMouse = m;
            if (afkT < 120f) { played += dt; Telemetry.Played(this, dt); }   // no credit while away
        }

        /// <summary>
        /// Grants a once-per-UTC-day gift. The streak grows by one if the last visit was yesterday,
        /// up to 7, and otherwise restarts at 1. Gold is (40 + 12 × level) × streak / 2, so level
        /// 10 on day 3 gives 160 × 1.5 = 240.
        /// </summary>
        public void CheckDailyRested()
        {
            if (Game.Trial) return;
            string today = System.DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (restedDay == today) return;
            string yesterday = System.DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");
            dayStreak = restedDay == yesterday ? Mathf.Min(7, dayStreak + 1) : 1;
            if (!string.IsNullOrEmpty(restedDay) || dayStreak > 0)
            {
                int gold = Mathf.RoundToInt((40 + level * 12) * (dayStreak / 2f));
                inv.gold += gold; Telemetry.Record("gold_source", gold, "daily_streak");
                Hud.ProgressBanner("DAY " + dayStreak + " STREAK", "+" + gold + " gold  ·  play tomorrow to keep it going" + (dayStreak >= 7 ? " (max!)" : ""), Art.Hex("ffd34a"));
                Hud.Log("Daily gift: +" + gold + " gold (day " + dayStreak + " streak).", Art.Hex("ffd34a"));
                Hud.Tip("daystreak", "Day streak", "Play on consecutive days for a bigger daily gold gift (up to day 7). Missing a day resets it.", "ffd34a");
            }
            restedDay = today;
            // well rested: double XP from kills for a stretch of your next level
            long pool = (long)System.Math.Round(XpToNext * 0.6);
            // The pool is only raised, never reduced, so leftover rested XP larger than today's
            // pool is kept.
            if (restedXp < pool)
            {
                restedXp = pool;
                Hud.ProgressBanner("WELL RESTED", "Double XP from kills for the next " + pool + " XP  ·  refills every day", Art.Hex("6ab8ff"));
                Hud.Log("You feel well rested: bonus XP from kills today.", Art.Hex("6ab8ff"));
                Hud.Tip("rested", "Well rested", "Once a day you get a pool of double XP from kills - the blue stretch on your XP bar. Come back tomorrow for more.", "6ab8ff");
            }
        }

        // How much of a kill's XP is bonus, drawn from the rested pool — caps at 100%
        public int RestedBonus(int amount)
        {
            // Takes min(pool, amount). With a pool of 50 and a kill of 80, the bonus is 50 and the
            // pool empties, which logs the used-up message.
            int bonus = (int)System.Math.Min(restedXp, amount);
            restedXp -= bonus;
            if (bonus > 0 && restedXp == 0) Hud.Log("Rested bonus used up - it refills tomorrow.", Art.Hex("6ab8ff"));
            return bonus;
        }

        // ---- shrine blessings --------------------------------------------
        public float BuffAtk => hasteBuffT > 0f ? 1.3f : 1f;

        /// <summary>
        /// Durations are set rather than added, so using the same shrine again restarts its timer.
        /// Renewal also refills life and energy.
        /// </summary>
        public void ApplyShrine(Shrine.Kind k)
        {
            switch (k)
            {
                case Shrine.Kind.Fury: furyBuffT = 30f; break;
                case Shrine.Kind.Haste: hasteBuffT = 30f; break;
                case Shrine.Kind.Fortune: fortuneBuffT = 60f; break;
                case Shrine.Kind.Renewal: renewalBuffT = 30f; hp = maxHp; energy = MaxEnergy; break;
            }
            RecalcStats();
        }

        // ---- nemesis -----------------------------------------------------
        public bool IsNemesis(Unit u)
            => u != null && nemesis != null && u == (Unit)nemesis && !nemesis.dead && Time.time < nemesisUntil;

        // ---- kill streak -------------------------------------------------
        public float StreakMul => streak >= 3 && (Time.time - lastKillT) < StreakWindow ? 1f + Mathf.Min(streak, 25) * 0.02f : 1f;

        /// <summary>
        /// The streak resets before this kill is counted if the window has passed. Callouts fire at
        /// FlaskKillsPerCharge, 25, 50 and every 25 kills after 50.
        /// </summary>
        public void StreakKill()
        {
            if (Time.time - lastKillT > StreakWindow) streak = 0;
            streak++;
            lastKillT = Time.time;
            if (streak > bestStreak) bestStreak = streak;
            if (streak == 3) Hud.Tip("streak", "Kill streak", "Kill again within 3.5s to keep it going: +2% XP and gold per kill, up to +50%.", "ffb02a");
            string word = streak == FlaskKillsPerCharge ? "RAMPAGE!" : streak == 25 ? "UNSTOPPABLE!" : streak == 50 ? "GODLIKE!" :
                          (streak > 50 && streak % 25 == 0 ? "LEGENDARY STREAK!" : null);
            if (word != null)
            {
                // Colour steps up at 25 and at 50 kills.
                Color c = streak >= 50 ? Art.Hex("ff4a8a") : (streak >= 25 ? Art.Hex("ffb02a") : Art.Hex("ffd34a"));
                Hud.Callout(Pos + Vector3.up * 3.4f, word, c, 1.5f);
                Fx.Glow(Pos + Vector3.up * 1f, c, 18, 0.7f, 2f, 0.12f, 1.2f);
                Sfx.Play("legendary", 0.45f, 0.1f);
            }
        }

        void TickStreak()
        {
            // Ends the streak once the window passes. The log line only appears for streaks of at
            // least FlaskKillsPerCharge kills, and the shown bonus caps at 50%.
            if (streak > 0 && Time.time - lastKillT > StreakWindow)
            {
                if (streak >= FlaskKillsPerCharge) Hud.Log("Kill streak ended: " + streak + " (+" + (Mathf.Min(streak, 25) * 2) + "% XP & gold at its peak)", Art.Hex("ffb02a"));
                streak = 0;
            }
        }

        // ---- healing flask -----------------------------------------------
        public void DrinkFlask()
        {
            // A dead player cannot drink.
            if (dead) return;
            if (flaskCharges <= 0)
            {
                Hud.Float(Pos + Vector3.up * 2.4f, "NO FLASK CHARGES", Art.Hex("ff8a6a"), 0.8f);
                Sfx.Play("ui", 0.4f, 0.08f);
                return;
            }
            // Life within 0.5 of max counts as full, and no charge is spent.
            if (hp >= maxHp - 0.5f)
            {
                Hud.Float(Pos + Vector3.up * 2.4f, "FULL LIFE", Art.Hex("b6ffb0"), 0.7f);
                return;
            }
            flaskCharges--;
            // Only the charge is spent here; TickFlask delivers the heal over the next 1.5 s.
            flaskHealT = 1.5f;
            flaskUsedAt = Time.time;
            if (Has(Power.AlchemistsCharm)) hasteBuffT = Mathf.Max(hasteBuffT, 4f);
            Sfx.Play("pickup", 0.5f, 0.1f);
            Fx.Glow(Pos + Vector3.up * 0.8f, Art.Hex("ff6a7a"), 14, 0.5f, 1.8f, 0.12f, 1.2f);
            Fx.Ring(Pos + Vector3.up * 0.05f, Art.Hex("ff8a9a"), 0.4f, 14, 2.5f, false, 0.1f);
        }

        /// <summary>
        /// Charges stop at 3, and fill gained while full is discarded. VanguardPhial doubles the
        /// weight. Overflow is kept after a charge is made, but one call adds at most one charge.
        /// </summary>
        public void FlaskKill(int weight)
        {
            if (flaskCharges >= 3) { flaskFill = 0f; return; }
            flaskFill += weight * (Has(Power.VanguardPhial) ? 2 : 1);
            if (flaskFill >= FlaskKillsPerCharge)
            {
                flaskFill -= FlaskKillsPerCharge;
                flaskCharges++;
                Fx.Glow(Pos + Vector3.up, Art.Hex("ff8a9a"), 6, 0.3f, 1.2f, 0.12f, 1.2f);
            }
        }

        void TickFlask(float dt)
        {
            if (flaskHealT > 0f && !dead)
            {
                // Clamping the last step to the time left keeps the total at exactly the heal
                // fraction. For example, maxHp 200 at 0.35 heals 70 over 1.5 s, about 4.67 per 0.1
                // s tick.
                float step = Mathf.Min(dt, flaskHealT);
                hp = Mathf.Min(maxHp, hp + maxHp * (Has(Power.AlchemistsCharm) ? 0.6f : 0.35f) * step / 1.5f);
                flaskHealT -= dt;
                if (UnityEngine.Random.value < 0.3f)
                    Fx.Glow(Pos + Vector3.up * UnityEngine.Random.Range(0.3f, 1.6f), Art.Hex("ff8a9a"), 1, 0.3f, 1.2f, 0.07f, 0.7f);
            }
            // cities top the flask up
            if (flaskCharges < 3 && World.InSafeZone(Pos))
            {
                // Standing in a safe zone refills all charges and clears partial fill.
                flaskCharges = 3;
                flaskFill = 0f;
            }
            // The hint shows once life drops below 35% while a charge is available.
            if (!dead && flaskCharges > 0 && hp < maxHp * 0.35f)
                Hud.Tip("flask", "Healing flask", "Press G to drink: heals 35% of your life. Kills refill the charges and cities top them up.", "ff8a9a");
        }

        void TickBuffs(float dt)
        {
            // Only fortune or renewal running out sets this flag, which triggers one RecalcStats
            // at the end.
            bool expired = false;
            if (furyBuffT > 0f)
            {
                furyBuffT -= dt;
                if (UnityEngine.Random.value < 0.2f) Fx.Fire(Pos + Vector3.up * 1.2f, 1, 0.4f, 1f, 0.12f);
            }
            if (hasteBuffT > 0f)
            {
                hasteBuffT -= dt;
                if (UnityEngine.Random.value < 0.2f) Fx.Magic(Pos + Vector3.up * 0.3f, Art.Hex("6affb0"), 1, 0.5f, 0.6f, 0.08f);
            }
            if (fortuneBuffT > 0f)
            {
                if ((fortuneBuffT -= dt) <= 0f) expired = true;
                if (UnityEngine.Random.value < 0.15f) Fx.Glow(Pos + Vector3.up * 0.5f, Art.Hex("ffd34a"), 1, 0.5f, 1f, 0.08f, 1f);
            }
            if (renewalBuffT > 0f)
            {
                if ((renewalBuffT -= dt) <= 0f) expired = true;
                if (UnityEngine.Random.value < 0.15f)
                    Fx.Glow(Pos + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * 0.4f, Art.Hex("6ac8ff"), 1, 0.05f, 1.4f, 0.08f, 0.9f);
            }
            // The haste trail sprays behind the player only when moving faster than 3 units/s.
            if (hasteBuffT > 0f && vel.sqrMagnitude > 9f && UnityEngine.Random.value < 0.5f)
                Fx.Spray(Pos + Vector3.up * UnityEngine.Random.Range(0.4f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.3f, -vel.normalized,
                    Art.Hex("c8ffe0"), 1, 4f, 0.05f, 0.05f, 0.25f);
            if (furyBuffT > 0f && UnityEngine.Random.value < 0.25f)
            {
                // A random angle around the player places one flame 0.5 units out.
                float ang = UnityEngine.Random.value * 6.28f;
                Fx.Fire(Pos + new Vector3(Mathf.Cos(ang), 0.05f, Mathf.Sin(ang)) * 0.5f, 1, 0.05f, 0.8f, 0.1f);
            }
            buffPulseT -= dt;
            if (buffPulseT <= 0f)
            {
                // The pulse interval follows the longest remaining blessing.
                float left = Mathf.Max(Mathf.Max(furyBuffT, hasteBuffT), Mathf.Max(fortuneBuffT, renewalBuffT));
                buffPulseT = left > 0f && left < 3f ? 0.35f : 2f;   // pulse faster while a blessing runs out
                if (furyBuffT > 0f) Fx.Ring(Pos, Art.Hex("ff5a3a"), 0.3f, 10, 3f, false, 0.08f);
                if (hasteBuffT > 0f) Fx.Ring(Pos, Art.Hex("6affb0"), 0.3f, 10, 3f, false, 0.08f);
                if (fortuneBuffT > 0f) Fx.Ring(Pos, Art.Hex("ffd34a"), 0.3f, 10, 3f, false, 0.08f);
                if (renewalBuffT > 0f) Fx.Ring(Pos, Art.Hex("6ac8ff"), 0.3f, 10, 3f, false, 0.08f);
            }
            if (expired) RecalcStats();
        }

        // ---- footprints --------------------------------------------------
        void TickFootprints()
        {
            // While dead or dashing, the reference point follows the player so no distance builds
            // up.
            if (dead || state == State.Dashing) { lastStepPos = Pos; return; }
            Vector3 step = Pos - lastStepPos; step.y = 0f;
            lastStepPos = Pos;
            // Jumps over 2 units in one tick, such as teleports, add no distance.
            if (step.magnitude > 2f) return;
            stepDist += step.magnitude;
            // One print is placed per 0.85 units travelled while moving faster than 1 unit/s;
            // slower movement keeps accumulating distance.
            if (stepDist < 0.85f || vel.sqrMagnitude < 1f) return;
            stepDist = 0f;
            // The foot alternates even when no print is stamped, such as in a safe zone or on ice.
            leftFoot = !leftFoot;
            if (World.InSafeZone(Pos) || WorldGen.OnIce(Pos)) return;
            bool bog = WorldGen.InBog(Pos);
            Color c;
            switch (World.Map)
            {
                case MapId.Frostfang: c = new Color(0.45f, 0.55f, 0.75f, 0.45f); break;
                case MapId.Emberfall: c = new Color(0.08f, 0.05f, 0.05f, 0.45f); break;
                case MapId.SunkenMire: c = bog ? new Color(0.12f, 0.1f, 0.06f, 0.45f) : new Color(0.15f, 0.2f, 0.1f, 0.3f); break;
                // Maps other than these three leave no prints.
                default: return;
            }
            Vector3 fwd = vel; fwd.y = 0f; fwd.Normalize();
            // Prints sit 0.14 units to the left or right of the path, perpendicular to the
            // flattened velocity.
            Vector3 side = Vector3.Cross(Vector3.up, fwd) * (leftFoot ? -0.14f : 0.14f);
            Footprints.Stamp(Pos + side, Quaternion.LookRotation(fwd), c);
            if (World.Map == MapId.Emberfall && vel.sqrMagnitude > 20f) Fx.Dust(Pos + side, 1, 1.2f, Game.CurrentMapDust);
            if (World.Map == MapId.Frostfang && vel.sqrMagnitude > 20f && UnityEngine.Random.value < 0.5f)
                Fx.Dust(Pos + side, 1, 1.2f, new Color(1f, 1f, 1f, 0.8f));
        }

        // ---- style and combo ---------------------------------------------
        public int StyleRank => style >= 75 ? 5 : style >= 50 ? 4 : style >= 30 ? 3 : style >= 15 ? 2 : style >= 5 ? 1 : 0;
        /// <summary>
        /// This is the share of the combo window still left, clamped to 0..1.
        /// </summary>
        public float ComboTimeFrac => Mathf.Clamp01(comboT / ComboWindow);
        public void ComboTag(string text, Color c, float styleBonus)
        {
            ComboTags.Add(new ComboTagLine { text = text, color = c, t = Time.unscaledTime });
            // Only the five newest tags are kept.
            if (ComboTags.Count > 5) ComboTags.RemoveAt(0);
            // Style is capped at MaxEnergy.
            style = Mathf.Min(MaxEnergy, style + styleBonus);
            comboT = Mathf.Max(comboT, ComboWindow);   // a tagged hit counts as a hit
        }
        /// <summary>
        /// Settles a combo of 10 or more hits. XP is paid only if rewarded hits reach
        /// FlaskKillsPerCharge, at rewardedHits × (2 + 0.6 × level); 20 hits at level 10 gives 160.
        /// The initial share, in proportion to initialRewardedComboHits, goes through source tier 3
        /// and the rest through tier 2, so 5 of 20 splits it into 40 and 120.
        /// </summary>
        void EndCombo()
        {
            if (comboHits >= 10)
            {
                int rewardedXp = rewardedComboHits >= FlaskKillsPerCharge ? Mathf.RoundToInt(rewardedComboHits * (2f + level * 0.6f)) : 0;
                ComboEndText = comboHits + " HIT COMBO  ·  " + Mathf.RoundToInt(comboDmg).ToString("N0") + " DAMAGE" +
                    (rewardedXp > 0 ? "  ·  +" + rewardedXp + " XP" : "");
                ComboEndAt = Time.unscaledTime;
                int initial = rewardedXp > 0 ? Mathf.RoundToInt(rewardedXp * ((float)initialRewardedComboHits / rewardedComboHits)) : 0;
                GainXpFromSource(initial, MapId.LumenVale, 3);
                GainXpFromSource(rewardedXp - initial, MapId.LumenVale, 2);
            }
            // Every combo counter is cleared, and the next milestone returns to
            // FlaskKillsPerCharge, whether or not a reward was paid.
            comboHits = 0; rewardedComboHits = initialRewardedComboHits = 0; comboDmg = 0f; weave = 0; nextMilestone = FlaskKillsPerCharge;
        }
    }
}
