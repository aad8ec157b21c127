/*
 * Runs eight equippable powers (shears, husk mantle, brimstone covenant, stillwater step, penumbra
 * ring, turning-gate relic, dawnward halo and both-hours lantern) for the local player, all in one
 * static class. Game hooks (OnHit, AfterHit, OnKill, HeroKill, OnHeroHurt, OnPerfectDodge,
 * TryRelic) scale hits, queue delayed strikes and open timed ground zones. Boot creates a hidden
 * host carrying ElyMythicsRunner, and Tick(dt) advances the timers. Every effect reads the shared
 * faceSun flag, set by ComputeSun, to choose a sun or a night variant. Refresh must set Worn and
 * the cached power flags before any hook acts. The visual half builds meshes lazily and hangs
 * cosmetic parts on the player rig.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// All state is static and belongs to the single local player kept in owner; a change of player
    /// wipes it through ResetAll, so nothing carries over from one hero to the next.
    /// </summary>
    public static class ElyMythics
    {
        /// <summary>
        /// True only while the local player holds at least one of the eight powers and LiveConfig
        /// has not switched "elymythics" off; Usable and most hooks test it first.
        /// </summary>
        public static bool Worn;

        /// <summary>
        /// Sun or night face used by every effect. UpdateFace sets it at most every 0.1 s; ResetAll
        /// puts it back to true.
        /// </summary>
        static bool faceSun = true;
        /// <summary>
        /// Shared per-unit records for brimstone brands and lantern marks; MarkOf picks a slot by
        /// unit, reusing free or soonest-expiring slots once all 64 are taken.
        /// </summary>
        static readonly Mark[] marks = new Mark[64];
        /// <summary>
        /// Ring buffer of the last 32 units whose kill was handled, so a unit reported by both
        /// OnKill and HeroKill triggers kill effects once.
        /// </summary>
        static readonly Unit[] deaths = new Unit[32];
        /// <summary>
        /// Delayed effects (echo, paper, pillar) waiting for their due time; when all 24 are busy
        /// Queue returns -1 and the effect is simply not queued.
        /// </summary>
        static readonly Pending[] pending = new Pending[24];
        /// <summary>
        /// Eight timestamps handed to ElyMythicMath.TakeSlot before a pillar fires; -999 keeps
        /// unused entries far in the past.
        /// </summary>
        static readonly float[] pillarTimes = { -999, -999, -999, -999, -999, -999, -999, -999 };
        /// <summary>
        /// Frame number of the last shears hit on an Elysium enemy inside its ElyRule window;
        /// BreakCredit honours it only during that same frame.
        /// </summary>
        static int breakFrame = -1;
        /// <summary>
        /// Handle returned by ElyLight.Add for the day gate's light, or -1 when none is placed;
        /// CloseGate removes it and resets it.
        /// </summary>
        static int gateLight = -1;
        /// <summary>
        /// Five dawnward feathers on the ground; DropFeather replaces the soonest-expiring one when
        /// all are active.
        /// </summary>
        static readonly Feather[] feathers = new Feather[5];
        /// <summary>
        /// Current half of the both-hours lantern cycle, flipped by TickLantern; SunFace reports it
        /// only while the lantern is held.
        /// </summary>
        static bool lanternSun = true;

        static readonly Color Pale = Art.Hex("fff4d6"), Ember = Art.Hex("ff9a34"), Gold = Art.Hex("ffd88a"),
            Sap = Art.Hex("d8f0a0"), Glass = Art.Hex("c8f0ff"), Still = Art.Hex("9fe0d8"),
            Crimson = Art.Hex("e0507a"), Lilac = Art.Hex("b8a0e0"), Violet = Art.Hex("8a5cd8"),
            Ink = Art.Hex("2a2232");

        /// <summary>
        /// Values of Pending.kind; PNone marks a free slot, which is how Queue finds room and how
        /// TickPending skips entries.
        /// </summary>
        const int PNone = 0, PEcho = 1, PPaper = 2, PPillar = 3;
        /// <summary>
        /// Modes for Burst: BurstBrand adds one brimstone brand to each target still alive after
        /// the damage.
        /// </summary>
        const int BurstNone = 0, BurstBrand = 1;
        /// <summary>
        /// Source ids passed as the last argument of ElyRule.GiveDawnlight for the disc kill, the
        /// gate pulse and the feather pickup.
        /// </summary>
        const int SrcPenumbra = 5302166, SrcGate = 5302167, SrcFeather = 5302168;
        /// <summary>
        /// Bit flags tested on Enemy.ElyStanceIn; a puppet counts as naturally night only when the
        /// night bit is set and the light bit is clear.
        /// </summary>
        const int StanceNight = 1, StanceLight = 4;

        /// <summary>
        /// Every tuned number in the file is read through here as a key, a default and a lo/hi pair
        /// forwarded to LiveConfig.F.
        /// </summary>
        static float K(string key, float def, float lo, float hi) { return LiveConfig.F(key, def, lo, hi); }
        /// <summary>
        /// Base damage for bursts, pillars, lanes and lotus burns: weapon damage times the damage
        /// multiplier, e.g. 20 × 1.5 = 30.
        /// </summary>
        static float AttackOf(Player p) { return p.WeaponDamage * p.DmgMul; }

        /// <summary>
        /// Which powers the owner holds, cached by Refresh so the per-frame code avoids repeated
        /// inventory lookups.
        /// </summary>
        static bool hShears, hHusk, hBrim, hLotus, hRing, hGate, hHalo, hLantern;
        static Player owner;
        /// <summary>
        /// Set while Deal applies damage; OnHit and AfterHit return early while it is true, so
        /// damage issued from this class does not feed back into its own hit hooks.
        /// </summary>
        static bool dealing;
        /// <summary>
        /// nextScan paces Refresh in Tick (every 0.5 s), nextProbe paces the Refresh probe in
        /// AfterHit while nothing is worn (every 2 s), faceCheckAt paces UpdateFace.
        /// </summary>
        static float nextScan, nextProbe, faceCheckAt;
        static bool faceKnown;
        /// <summary>
        /// Next write index into deaths; wraps modulo its length.
        /// </summary>
        static int deathAt;
        /// <summary>
        /// Gate for every effect: worn, the local player, neither ghost nor dead.
        /// </summary>
        static bool Usable(Player p)
        {
            return Worn && p && p == Player.I && !p.ghost && !p.dead;
        }

        /// <summary>
        /// Recomputes the power flags for the local, non-ghost player with an inventory; other
        /// players are ignored. A new player clears all state first. Losing every power clears
        /// state, and each lost power tears down only its own live effect (lotus, disc, shell,
        /// feathers), so the rest keep running.
        /// </summary>
        public static void Refresh(Player p)
        {
            if (!p || p.ghost || p != Player.I || p.inv == null) return;
            // owner starts null, so the first Refresh always resets and then adopts the player.
            if (owner != p) { ResetAll(); owner = p; }
            hShears = p.Has(Power.PruningShears); hHusk = p.Has(Power.GlasshuskMantle);
            hBrim = p.Has(Power.BrimstoneCovenant); hLotus = p.Has(Power.StillwaterStep);
            hRing = p.Has(Power.PenumbraRing); hGate = p.Has(Power.RelicTurningGate);
            hHalo = p.Has(Power.DawnwardHalo); hLantern = p.Has(Power.BothHoursLantern);
            // LiveConfig.Off("elymythics") overrides ownership: with it set, Worn stays false even
            // if powers are held.
            bool any = (hShears || hHusk || hBrim || hLotus || hRing || hGate || hHalo || hLantern) && !LiveConfig.Off("elymythics");
            // Reset only on the true-to-false edge, so a player who never wore anything is not
            // reset every scan.
            if (Worn && !any) ResetAll();
            Worn = any;
            // Torn down here and not in ResetAll so a partial loss keeps the other powers' zones
            // alive.
            if (!hLotus && lotusOn) CloseLotus();
            if (!hRing && discOn) { discOn = false; HideDisc(); }
            if (!hHusk && shellOn) ExpireShell(p);
            if (!hHalo)
                for (int i = 0; i < feathers.Length; i++)
                    if (feathers[i].on) { feathers[i].on = false; HideFeather(i); }
        }

        /// <summary>
        /// Puts every buffer back to default structs or null, zeroes timers and stacks, closes the
        /// gate (which also releases its light) and hides all visuals. Called on player change,
        /// when the last power is lost, and when Tick finds no player.
        /// </summary>
        static void ResetAll()
        {
            for (int i = 0; i < marks.Length; i++) marks[i] = new Mark();
            for (int i = 0; i < deaths.Length; i++) deaths[i] = null;
            for (int i = 0; i < pending.Length; i++) pending[i] = new Pending();
            for (int i = 0; i < feathers.Length; i++) feathers[i] = new Feather();
            for (int i = 0; i < pillarTimes.Length; i++) pillarTimes[i] = -999;
            pruneUntil = 0; nextPaper = 0; haloHits = 0; featherStacks = 0; featherBuffUntil = 0;
            shellOn = false; shellReady = dodgeShellReady = 0; wasDashing = false; lastAttacker = null;
            lotusOn = false; stillT = 0; discOn = false; nextDisc = 0; CloseGate();
            lanternSun = true; swingT = 0; faceKnown = false; faceSun = true;
            HideVisuals();
        }

        public static bool FaceSunLocal { get { return faceSun; } }
        public static bool LanternSunLocal { get { return lanternSun; } }

        /// <summary>
        /// Public and position-based so other code can ask about any point. It gathers whether the
        /// map is Elysium, whether ElyRule is on, whether it is night there and whether the point
        /// sits in placed light, and passes these with the DayNight darkness (0 when there is no
        /// DayNight instance) to ElyMythicMath.SunFace.
        /// </summary>
        public static bool ComputeSun(Vector3 pos)
        {
            bool inE = World.Map == MapId.Elysium, onE = inE && ElyRule.On;
            bool night = onE && ElyClock.Night(pos);
            bool lit = night && ElyLight.InPlacedLight(pos);
            DayNight dn = DayNight.I;
            return ElyMythicMath.SunFace(inE, onE, night, lit, dn ? dn.Darkness : 0f);
        }

        /// <summary>
        /// Throttled to one evaluation per 0.1 s. The first evaluation after a reset sets the face
        /// silently; later flips swap materials and, unless quiet, play a glow in the new face's
        /// colour.
        /// </summary>
        static void UpdateFace(Player p, float now)
        {
            if (now < faceCheckAt) return;
            faceCheckAt = now + 0.1f;
            bool sun = ComputeSun(p.Pos);
            // faceKnown is cleared by ResetAll, so a fresh player gets its face without a flip
            // effect.
            if (!faceKnown) { faceKnown = true; faceSun = sun; RefreshFaceVisuals(); return; }
            if (sun == faceSun) return;
            faceSun = sun;
            RefreshFaceVisuals();
            if (!ElyRule.Quiet) Fx.Glow(p.Pos + Vector3.up * 1.2f, sun ? Pale : Ember, 6, 0.5f, 0.6f, 0.1f, 0.4f);
        }

        /// <summary>
        /// Public lantern query: true only for a usable player holding the lantern while it is in
        /// its sun half.
        /// </summary>
        public static bool SunFace(Player p) { return Usable(p) && hLantern && lanternSun; }

        /// <summary>
        /// Point-in-lotus test on the flat plane against the squared radius; false whenever the
        /// lotus is closed or the power is gone.
        /// </summary>
        public static bool InLotus(Vector3 p)
        {
            return lotusOn && hLotus && Flat2(p, lotusPos) <= LotusR * LotusR;
        }

        // ---------------- marks ----------------
        static int MarkOf(Unit u, bool create)
        {
            // Returns u's existing slot when present. Otherwise, with create, it takes the first
            // empty slot, or the slot whose later expiry (brand or mark) is soonest, or 0.
            // Example: all 64 taken and slot 3 expires at 5.0 s while the rest expire later, so
            // slot 3 is overwritten. Without create a missing unit gives -1.
            int free = -1, worst = -1;
            float worstAt = float.MaxValue;
            for (int i = 0; i < marks.Length; i++)
            {
                if (marks[i].u == u && u) return i;
                // Destroyed Unity objects compare as null, so slots of units that no longer exist
                // count as free.
                if (!marks[i].u) { if (free < 0) free = i; continue; }
                float t = Mathf.Max(marks[i].brandUntil, marks[i].markUntil);
                if (t < worstAt) { worstAt = t; worst = i; }
            }
            if (!create) return -1;
            int k = free >= 0 ? free : (worst >= 0 ? worst : 0);
            // A fresh Mark zeroes brands and all timers, including burstReady, so a reused slot
            // carries nothing over.
            marks[k] = new Mark { u = u, pos = u.Pos, burstReady = 0 };
            return k;
        }

        static bool Seen(Unit u)
        {
            // ReferenceEquals keeps empty (null) slots from matching a null argument.
            for (int i = 0; i < deaths.Length; i++) if (deaths[i] == u && !ReferenceEquals(u, null)) return true;
            return false;
        }

        /// <summary>
        /// Overwrites the oldest entry, so a unit is forgotten after 32 further kills are
        /// remembered.
        /// </summary>
        static void Remember(Unit u) { deaths[deathAt] = u; deathAt = (deathAt + 1) % deaths.Length; }

        /// <summary>
        /// Fills the first free slot; born records the enqueue time for the paper animation and vis
        /// starts at -1 meaning no visual. Returns the slot index or -1 when full.
        /// </summary>
        static int Queue(int kind, Unit target, Vector3 pos, Vector3 dir, float at, float amount, Element el, int brands)
        {
            for (int i = 0; i < pending.Length; i++)
                if (pending[i].kind == PNone)
                {
                    pending[i] = new Pending { kind = kind, target = target, pos = pos, dir = dir, at = at,
                        born = Time.time, amount = amount, element = el, brands = brands, vis = -1 };
                    return i;
                }
            return -1;
        }

        /// <summary>
        /// A valid target is alive, on the enemy team, not a prop and not a ghost; if it is an
        /// Enemy, it must also be neither an illusion nor in a soul mode. Units of other types on
        /// the enemy team pass.
        /// </summary>
        static bool Foe(Unit u)
        {
            if (!u || u.dead || u.team != Team.Enemy || u.isProp || Ghosts.Is(u)) return false;
            Enemy e = u as Enemy;
            return !e || (!e.illusion && e.soulMode == SoulMode.None);
        }

        /// <summary>
        /// Ignores non-foes and non-positive amounts. The previous dealing value is saved and
        /// restored in finally, so nested calls and exceptions leave the flag as it was.
        /// </summary>
        static void Deal(Player p, Unit target, float amount, Element el, float knock, Vector3 dir)
        {
            if (!Foe(target) || amount <= 0) return;
            bool was = dealing; dealing = true;
            try { target.Damage(new Hit { source = p, amount = amount, element = el, dir = dir, knock = knock, sfx = "" }); }
            finally { dealing = was; }
        }

        /// <summary>
        /// Radial damage on the flat plane; reach grows by each target's radius, e.g. r = 3 hits a
        /// 0.5-radius enemy up to 3.5 away. Returns the number of foes hit. The snapshot list is
        /// always released in finally.
        /// </summary>
        static int Burst(Player p, Vector3 at, float r, float amount, Element el, float knock, int mode)
        {
            int hit = 0;
            List<Unit> all = Combat.Snapshot();
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Unit u = all[i];
                    if (!Foe(u)) continue;
                    Vector3 d = u.Pos - at; d.y = 0;
                    float r2 = r + u.radius;
                    if (d.sqrMagnitude > r2 * r2) continue;
                    // A target almost at the centre has no usable direction, so the knockback
                    // falls back to the player's facing.
                    Deal(p, u, amount, el, knock, d.sqrMagnitude > 0.01f ? d : p.transform.forward);
                    hit++;
                    // Only survivors are branded, so a kill from this burst adds no stack.
                    if (mode == BurstBrand && !u.dead) Brand(u, 1, Time.time);
                }
            }
            finally { Combat.Release(all); }
            return hit;
        }

        // -------- the hero's own weapon connected --------
        static Unit breakTarget;
        static float pruneUntil;

        /// <summary>
        /// Adjusts the hero's own hit before it lands; each active bonus multiplies in turn.
        /// Example: a 100 hit inside a disc (+20%) and a night gate (+25%) becomes 100 × 1.2 × 1.25
        /// = 150, before the shears low-life and feather factors.
        /// </summary>
        public static void OnHit(Player p, Unit u, ref Hit h)
        {
            // dealing excludes damage issued by this class; zero or negative hits change nothing.
            if (!Usable(p) || dealing || !u || h.amount <= 0) return;
            float now = Time.time;
            if (hShears)
            {
                h.amount *= ElyMythicMath.LowLifeMul(u.HpFrac, K("ely.m.shears.low", 0.35f, 0.2f, 0.5f),
                    K("ely.m.shears.bonus", 0.3f, 0, 0.5f));
                Enemy en = u as Enemy;
                // Remember the target for this frame only; BreakCredit grants its bonus to the
                // same enemy in the same frame.
                if (en && World.Map == MapId.Elysium && en.IsEly && ElyRule.InWindow(en))
                { breakTarget = u; breakFrame = Time.frameCount; }
            }
            if (hRing && discOn && Flat2(u.Pos, discPos) <= Sq(DiscR + u.radius))
            {
                h.amount *= 1f + K("ely.m.disc.taken", 0.2f, 0, 0.3f);
                // Night disc hits, except damage over time, also slow; Max keeps a stronger slow
                // already on the hit.
                if (!faceSun && !h.isDot) { h.slow = Mathf.Max(h.slow, DiscSlow); h.slowDur = Mathf.Max(h.slowDur, 0.6f); }
            }
            // Gate checks need no power flag because only TryRelic opens the gate, and it requires
            // the turning-gate relic to be active.
            if (gateOn && !gateDay && Flat2(u.Pos, gatePos) <= Sq(GateR + u.radius))
            {
                h.amount *= 1f + K("ely.m.gate.taken", 0.25f, 0, 0.35f);
                if (!h.isDot) { h.slow = Mathf.Max(h.slow, GateSlow); h.slowDur = Mathf.Max(h.slowDur, 0.6f); }
            }
            // The feather buff applies only until featherBuffUntil; its size comes from the
            // current stack count.
            if (hHalo && now < featherBuffUntil) h.amount *= ElyMythicMath.FeatherMul(featherStacks, K("ely.m.halo.dmg", 0.08f, 0, 0.1f));
        }

        /// <summary>
        /// Multiplier offered to other code for break damage: 1 unless the shears hit this exact
        /// enemy during the current frame, then the configured value (default 1.25).
        /// </summary>
        public static float BreakCredit(Enemy e)
        {
            if (!hShears || !Worn || breakFrame != Time.frameCount || breakTarget != e) return 1f;
            return K("ely.m.shears.break", 1.25f, 1f, 1.5f);
        }

        static float featherBuffUntil, featherScanAt, swingT;

        /// <summary>
        /// Runs after a hit is dealt. While nothing is worn it also re-probes Refresh at most every
        /// 2 s. Then it fires on-hit powers: shears echo, brimstone brand, penumbra disc, halo
        /// feather count and lantern crit.
        /// </summary>
        public static void AfterHit(Player p, Unit u, float dmg, bool crit)
        {
            if (!Worn && p && p == Player.I && !p.ghost && Time.time >= nextProbe)
            { nextProbe = Time.time + 2f; Refresh(p); }
            if (!Usable(p) || dealing || !u) return;
            float now = Time.time;
            // A prune window (opened by a sun-face kill) is spent by a single hit: the echo
            // repeats 50% by default as physical damage 0.12 s later, e.g. 80 dealt gives a 40
            // echo.
            if (hShears && now < pruneUntil && !u.dead && Foe(u))
            {
                pruneUntil = 0;
                Queue(PEcho, u, u.Pos, u.Pos - p.Pos, now + 0.12f,
                    dmg * K("ely.m.shears.echo", 0.5f, 0.25f, 0.75f), Element.Physical, 0);
            }
            if (hBrim && !u.dead && Foe(u)) Brand(u, 1, now);
            // The cooldown is set before casting, so one disc per 12 s by default, centred where
            // the foe was struck.
            if (hRing && now >= nextDisc && Foe(u))
            { nextDisc = now + K("ely.m.disc.cd", 12f, 8f, 16f); CastDisc(u.Pos, now); }
            if (hHalo)
            {
                haloHits++;
                // Counts every hit passing the guards; with the default of 4 a feather drops on
                // hits 4, 8, 12 and so on.
                if (haloHits % Mathf.RoundToInt(K("ely.m.halo.every", 4f, 3f, 6f)) == 0) DropFeather(u.Pos, now);
            }
            if (hLantern && crit) LanternCrit(p, u, now);
        }

        // ---------------- kills ----------------
        public static void OnKill(Player p, Enemy e)
        {
            // Loot bookkeeping runs even when no power is usable. A kill counts as the hero's own
            // when the enemy's local hit time is within the last second.
            if (!e) return;
            ElyLoot.NoteDeath(e);
            if (!Usable(p)) return;
            HandleKill(p, e, Time.time - e.localHitT <= 1f);
        }

        /// <summary>
        /// Direct kill report: only units already dead, and Enemy instances must be real enemy-team
        /// targets (not illusions, soul-mode or props). Foe itself cannot be used because it
        /// rejects dead units.
        /// </summary>
        public static void HeroKill(Player p, Unit u)
        {
            if (!Usable(p) || !u || !u.dead) return;
            Enemy e = u as Enemy;
            if (e && (e.team != Team.Enemy || e.illusion || e.soulMode != SoulMode.None || e.isProp)) return;
            HandleKill(p, u, true);
        }

        /// <summary>
        /// Seen filters units already handled; the unit is remembered even when the kill is not the
        /// hero's own, so a later report of the same death is ignored. Sun shears open a prune
        /// window; night shears launch a paper strike no more than once per 0.6 s. Disc and gate
        /// kill effects follow.
        /// </summary>
        static void HandleKill(Player p, Unit u, bool own)
        {
            if (Seen(u)) return;
            Remember(u);
            if (!own) return;
            float now = Time.time;
            Vector3 at = u.Pos;
            if (hShears)
            {
                if (faceSun) { pruneUntil = now + K("ely.m.shears.prune", 2f, 1f, 3f);
                    if (!ElyRule.Quiet) Fx.Glow(at + Vector3.up, Sap, 5, 0.3f, 0.8f, 0.09f, 0.5f); }
                else if (now >= nextPaper)
                {
                    nextPaper = now + K("ely.m.shears.paperCd", 0.6f, 0.4f, 1.5f);
                    Vector3 d = p.transform.forward; d.y = 0;
                    // Flat facing is used; if it has no length on the ground plane, world forward
                    // stands in.
                    if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                    d.Normalize();
                    // The paper detonates 0.5 s later as a fire burst of twice the attack by
                    // default, e.g. attack 30 gives 60.
                    int k = Queue(PPaper, null, at, d, now + 0.5f, AttackOf(p) * K("ely.m.shears.paper", 2f, 1f, 3f), Element.Fire, 0);
                    // TakePaper may return -1 when all three paper visuals are busy; the strike
                    // still fires, just without a silhouette.
                    if (k >= 0) pending[k].vis = TakePaper(at, d);
                }
            }
            if (hRing && discOn && Flat2(at, discPos) <= DiscR * DiscR)
                ElyRule.GiveDawnlight(p, 1f, SrcPenumbra);
            // Gate kills shorten the relic cooldown by 2 s by default, floored at 0; e.g. 1.5 s
            // left becomes 0.
            if (gateOn && Flat2(at, gatePos) <= GateR * GateR && p.relicCd > 0)
                p.relicCd = Mathf.Max(0, p.relicCd - K("ely.m.gate.refund", 2f, 0, 4f));
        }

        // ---------------- the hero is struck ----------------
        public static void OnHeroHurt(Player p, ref Hit h)
        {
            // Tracks the last other unit that hit the hero, which BreakShell uses to aim its lane.
            // Reductions then stack multiplicatively: 100 damage in a sun lotus (−10%) from an
            // attacker inside a sun disc (−15%) becomes 100 × 0.9 × 0.85 = 76.5.
            if (!Usable(p) || h.amount <= 0) return;
            Unit s = h.source;
            if (s && s != p)
            { lastAttacker = s; lastAttackT = Time.time; }
            if (hLotus && lotusOn && faceSun && Flat2(p.Pos, lotusPos) <= LotusR * LotusR)
                h.amount *= 1f - K("ely.m.lotus.guard", 0.1f, 0, 0.2f);
            if (hRing && discOn && faceSun && s && Flat2(s.Pos, discPos) <= Sq(DiscR + s.radius))
                h.amount *= 1f - K("ely.m.disc.guard", 0.15f, 0, 0.25f);
            // The day gate only touches attackers standing in it, and only Elysium enemies not
            // hushed by ElyRule on the Elysium map.
            if (gateOn && gateDay && s && Flat2(s.Pos, gatePos) <= Sq(GateR + s.radius))
            {
                Enemy en = s as Enemy;
                if (en && en.IsEly && World.Map == MapId.Elysium && !ElyRule.Hushed(en))
                {
                    // Puppets are judged by their stance bits, other enemies by ElyRule.IsNight.
                    bool natural = (en.puppet ? (en.ElyStanceIn & StanceNight) != 0 && (en.ElyStanceIn & StanceLight) == 0 : ElyRule.IsNight(en));
                    // Removes the night damage bonus (default 1.1) from the hit through
                    // ElyMythicMath.UndoNightBonus.
                    if (natural) h.amount = ElyMythicMath.UndoNightBonus(h.amount, K("ely.nightdmg", 1.1f, 1f, 1.3f));
                }
            }
        }

        // ---------------- perfect dodge ----------------
        public static void OnPerfectDodge(Player p, Unit source)
        {
            // Husk shell on a perfect dodge, only on Elysium with ElyRule on. The source must be a
            // naturally-night Elysium enemy, or a boss while ElyRule.BossNightKit holds.
            if (!Usable(p) || !hHusk || World.Map != MapId.Elysium || !ElyRule.On) return;
            Enemy e = source as Enemy;
            bool ngive = e && e.IsEly && (e.puppet ? (e.ElyStanceIn & StanceNight) != 0 && (e.ElyStanceIn & StanceLight) == 0 : ElyRule.IsNight(e));
            if (!ngive && !(source is Boss && ElyRule.BossNightKit)) return;
            float now = Time.time;
            // Dodge shells use dodgeShellReady, separate from the dash shell's shellReady, though
            // both read the same cooldown key.
            if (now < dodgeShellReady) return;
            dodgeShellReady = now + K("ely.m.husk.cd", 6f, 4f, 10f);
            RaiseShell(p, now);
        }

        // ---------------- autorun ----------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Runs once after the first scene loads; the hidden host survives scene changes
            // through DontDestroyOnLoad, so the runner persists for the session.
            GameObject host = new GameObject("ElyMythics");
            host.hideFlags = HideFlags.HideInHierarchy;
            Object.DontDestroyOnLoad(host);
            host.AddComponent<ElyMythicsRunner>();
        }

        static float nextPaper;
        static int haloHits;
        /// <summary>
        /// Refreshes ownership every 0.5 s, or resets when no player exists. The face updates
        /// before the effects, so effects in the same frame use the current face. Disc and gate
        /// tick on their own on-flags, not their power flags.
        /// </summary>
        internal static void Tick(float dt)
        {
            float now = Time.time;
            Player p = Player.I;
            if (now >= nextScan)
            {
                nextScan = now + 0.5f;
                if (p) Refresh(p);
                else if (Worn) { ResetAll(); Worn = false; }
            }
            if (!Worn) return;
            // A dead or ghost player keeps all state; only visuals are hidden. Timers are absolute
            // times, so they keep running meanwhile.
            if (!Usable(p)) { HideVisuals();return; }
            UpdateFace(p, now); TickPending(p, now);
            if (hBrim) TickBrands(p, now);
            if (hHusk) TickShell(p, now, dt);
            if (hLotus) TickLotus(p, now, dt);
            if (discOn) TickDisc(p, now);
            if (gateOn) TickGate(p, now, dt);
            if (hHalo) TickFeathers(p, now);
            if (hLantern) TickLantern(p, now, dt);
        }

        /// <summary>
        /// Walks every slot each frame. Paper visuals glide along their direction over 0.5 s from
        /// born. A slot whose time has come is copied and freed before its effect runs, so the
        /// effect can queue new work into the same slot.
        /// </summary>
        static void TickPending(Player p, float now)
        {
            for (int i = 0; i < pending.Length; i++)
            {
                int kind = pending[i].kind;
                if (kind == PNone) continue;
                if (kind == PPaper)
                {
                    // Example: 0.25 s after enqueue, k = 0.5, so the silhouette is 1.5 units along
                    // its path.
                    float k = Mathf.Clamp01((now - pending[i].born) / 0.5f);
                    MovePaper(pending[i].vis, pending[i].pos + pending[i].dir * 3f * k, pending[i].dir, k);
                }
                if (now < pending[i].at) continue;
                Pending f = pending[i]; pending[i].kind = PNone;
                switch (f.kind)
                {
                    case PEcho:
                        // continue leaves the switch for the next slot: an echo whose target is
                        // dead or no longer a foe is dropped.
                        if (!Foe(f.target)) continue;
                        Deal(p, f.target, f.amount, f.element, 2f, f.dir);
                        if (!ElyRule.Quiet)
                        {
                            Vector3 d = f.dir; d.y = 0;
                            SlashFx.Spawn(f.target.Pos - (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward) * 0.5f, d, 1f, 100, Sap, -1f, 0.12f, f.target.height * 0.6f, 35f);
                        }
                        break;
                    case PPaper:
                    {
                        Vector3 to = f.pos + f.dir * 3f;
                        // Lands 3 units ahead, or 1.5 when that spot is not walkable; the shorter
                        // spot is not checked again.
                        if (!World.Walkable(to)) to = f.pos + f.dir * 1.5f;
                        HidePaper(f.vis);
                        Burst(p, to, 3f, f.amount, Element.Fire, 4f, BurstNone);
                        if (!ElyRule.Quiet)
                        {
                            ImpactFlash.Spawn(to + Vector3.up * 0.9f, Ember, 1.4f, 0.14f, false);
                            Fx.Burst(to + Vector3.up * 0.8f, Ember, Mathf.Max(6, Mathf.RoundToInt(16f * MobilePerf.FxScale)), 6f, 0.12f, 0.5f, 0.6f);
                            Sfx.PlayAt("fire", to, 0.45f, 0.08f);
                        }
                        break;
                    }
                    case PPillar:
                        Pillar(p, f.pos, f.brands);
                        break;
                }
            }
        }

        // -------- BrimstoneCovenant --------
        const int Brands = 3;
        /// <summary>
        /// Brand lifetime, 4 s by default, renewed by every brand.
        /// </summary>
        static float BrimSecs { get { return K("ely.m.brim.secs", 4f, 2f, 6f); } }

        /// <summary>
        /// Stacks up to Brands (3) through AddBrand, which is told whether the old stacks had
        /// already expired. Each call renews the lifetime and stores the unit's position for a
        /// later pillar. The glow runs only on every fourth frame to limit effects.
        /// </summary>
        static void Brand(Unit u, int add, float now)
        {
            int k = MarkOf(u, true);
            marks[k].brands = ElyMythicMath.AddBrand(marks[k].brands, now >= marks[k].brandUntil, add,
                Brands);
            marks[k].brandUntil = now + BrimSecs;
            marks[k].pos = u.Pos;
            if (!ElyRule.Quiet && (Time.frameCount & 3) == 0)
                Fx.Glow(u.Pos + Vector3.up * u.height * 0.7f, Ember, 1, 0.12f, 0.3f, 0.07f, 0.35f);
        }

        /// <summary>
        /// For each branded slot: a living unit past expiry loses its brands; a living unit
        /// refreshes its stored position; a dead or destroyed one clears its brands and may raise a
        /// pillar. Destroyed units free the slot afterwards.
        /// </summary>
        static void TickBrands(Player p, float now)
        {
            for (int i = 0; i < marks.Length; i++)
            {
                if (marks[i].brands <= 0) continue;
                Unit u = marks[i].u;
                bool gone = !u, dead = gone || u.dead;
                if (now >= marks[i].brandUntil && !dead) { marks[i].brands = 0; continue; }
                if (!dead)
                {
                    // Staggers position updates: slot i updates when frameCount mod 8 equals i mod
                    // 8, so each frame refreshes about an eighth of the slots.
                    if ((Time.frameCount & 7) == (i & 7)) marks[i].pos = u.Pos;
                    continue;
                }
                int b = marks[i].brands;
                Vector3 at = gone ? marks[i].pos : u.Pos;
                marks[i].brands = 0;
                // A death counts if it falls no later than 0.1 s after the brand expiry, and
                // TakeSlot must grant a slot for the configured rate (default 6) within a 2 s
                // window.
                if (now < marks[i].brandUntil + 0.1f && ElyMythicMath.TakeSlot(pillarTimes, now, 2f, Mathf.RoundToInt(K("ely.m.brim.rate", 6f, 2f, 8f))))
                {
                    // The brand count rides in Pending.brands so the pillar scales with the stacks
                    // held at death.
                    Queue(PPillar, null, at, Vector3.up, now + 0.15f, 0, Element.Fire, b);
                    if (!ElyRule.Quiet) Fx.Glow(at + Vector3.up * 0.2f, Ember, 4, 0.4f, 1.4f, 0.1f, 0.3f);
                }
                if (gone) marks[i].u = null;
            }
        }

        /// <summary>
        /// Damage comes from PillarDamage with the brand count. The face at detonation time decides
        /// the variant: sun heals a fraction of max HP from the hit count, capped by the configured
        /// limit; night brands every survivor, so their deaths can raise further pillars.
        /// </summary>
        static void Pillar(Player p, Vector3 at, int brands)
        {
            float amount = ElyMythicMath.PillarDamage(AttackOf(p), K("ely.m.brim.pillar", 1.5f, 1f, 2.5f), brands);
            bool sun = faceSun;
            int hit = Burst(p, at, 2.5f, amount, Element.Fire, 3f, sun ? BurstNone : BurstBrand);
            if (sun && hit > 0)
            {
                float f = ElyMythicMath.PillarHeal(hit, K("ely.m.brim.heal", 0.01f, 0, 0.02f), K("ely.m.brim.healCap", 0.05f, 0, 0.08f));
                p.Heal(p.maxHp * f, false);
            }
            if (ElyRule.Quiet) return;
            Color c = sun ? Gold : Ember;
            // The glow column scales with MobilePerf.FxScale but never drops below 4 puffs, spaced
            // 0.45 units upward.
            int n = Mathf.Max(4, Mathf.RoundToInt(9f * MobilePerf.FxScale));
            for (int i = 0; i < n; i++)
                Fx.Glow(at + Vector3.up * (0.3f + i * 0.45f), i % 3 == 0 ? Pale : c, 1, 0.18f, 0.6f, 0.16f, 0.45f);
            ImpactFlash.Spawn(at + Vector3.up * 1.4f, c, 1.6f, 0.16f, false);
            RingWave.Spawn(at, c, 2.5f, 0.35f, 0.22f, 0.3f);
            Sfx.PlayAt("fire", at, 0.4f, 0.08f);
        }

        // -------- GlasshuskMantle --------
        static void TickShell(Player p, float now, float dt)
        {
            // A shell rises on the frame a dash ends, once shellReady has passed. While up it
            // regenerates 3% of max HP per second into the shield, e.g. 6 per second at 200 max
            // HP. It breaks when the shield is down to 0.5 and expires at shellUntil.
            bool rolling = p.IsDashing;
            if (!rolling && wasDashing && now >= shellReady)
            { shellReady = now + K("ely.m.husk.cd", 6f, 4f, 10f); RaiseShell(p, now); }
            wasDashing = rolling;
            if (!shellOn) return;
            if (p.shield <= 0.5f) { BreakShell(p, now); return; }
            if (now >= shellUntil) { ExpireShell(p); return; }
            p.shield += p.maxHp * 0.03f * dt;
            ShowShell(p.Pos);
        }

        /// <summary>
        /// shellAdded is the amount the last raise granted; ExpireShell removes at most that much.
        /// </summary>
        static float shellUntil, shellAdded, shellReady, dodgeShellReady;
        static bool shellOn, wasDashing;
        static Unit lastAttacker;
        static float lastAttackT;

        /// <summary>
        /// Each call pushes the end time out again; the shield is granted only when no shell is
        /// already up, so re-raising extends without stacking.
        /// </summary>
        static void RaiseShell(Player p, float now)
        {
            shellUntil = now + K("ely.m.husk.secs", 2f, 1f, 3f);
            if (shellOn) return;
            shellAdded = p.maxHp * K("ely.m.husk.shell", 0.08f, 0.04f, 0.12f);
            p.shield += shellAdded; shellOn = true;
            ShowShell(p.Pos);
            if (!ElyRule.Quiet) Fx.Glow(p.Pos + Vector3.up * 1.1f, Glass, 6, 0.6f, 0.3f, 0.1f, 0.4f);
        }

        /// <summary>
        /// Takes back at most the granted amount and never below zero: granted 16 with shield 20
        /// leaves 4; with shield 10 it leaves 0. Shield regenerated in TickShell is not taken back.
        /// </summary>
        static void ExpireShell(Player p)
        {
            if (!shellOn) return;
            shellOn = false;
            if (p) p.shield = Mathf.Max(0, p.shield - Mathf.Min(p.shield, shellAdded));
            HideShell();
        }

        /// <summary>
        /// Sun face fires a 10-unit arcane lane, half-width 0.6 plus target radius. It aims at the
        /// last attacker if alive and seen within 1.5 s, else the unit Combat.Nearest returns
        /// within 10, else the aim direction. Night face bursts fire damage in a 3-unit circle
        /// instead.
        /// </summary>
        static void BreakShell(Player p, float now)
        {
            shellOn = false; HideShell();
            Vector3 from = p.Pos; from.y = 0;
            if (faceSun)
            {
                Unit src = lastAttacker && !lastAttacker.dead && now - lastAttackT < 1.5f
                    ? lastAttacker : Combat.Nearest(from, Team.Player, 10f, null);
                Vector3 dir = src ? src.Pos - from : p.aimDir; dir.y = 0;
                if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
                dir.Normalize();
                float amount = AttackOf(p) * K("ely.m.husk.lane", 1.5f, 1f, 2.5f);
                List<Unit> all = Combat.Snapshot();
                try
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        Unit u = all[i];
                        if (!Foe(u)) continue;
                        Vector3 d = u.Pos - from;
                        if (ElyMythicMath.InLane(d.x, d.z, dir.x, dir.z, 10f, 0.6f + u.radius))
                            Deal(p, u, amount, Element.Arcane, 5f, dir);
                    }
                }
                finally { Combat.Release(all); }
                if (!ElyRule.Quiet)
                {
                    int n = Mathf.Max(5, Mathf.RoundToInt(12f * MobilePerf.FxScale));
                    // Puffs spread from 0.6 to just under 10 units along the lane, matching its
                    // length.
                    for (int i = 0; i < n; i++)
                        Fx.Glow(from + Vector3.up * 1.1f + dir * (0.6f + i * 9.4f / n), i % 2 == 0 ? Glass : Pale, 1, 0.05f, 0.1f, 0.15f, 0.3f);
                    ImpactFlash.Spawn(from + Vector3.up * 1.1f, Glass, 1.2f, 0.12f, false);
                    Sfx.PlayAt("ice", from, 0.5f, 0.08f);
                }
                return;
            }
            float burst = AttackOf(p) * K("ely.m.husk.shards", 1.8f, 1f, 2.5f);
            Burst(p, from, 3f, burst, Element.Fire, 5f, BurstNone);
            if (!ElyRule.Quiet)
            {
                Fx.Burst(from + Vector3.up, Glass, Mathf.Max(6, Mathf.RoundToInt(14f * MobilePerf.FxScale)), 8f, 0.1f, 0.45f, 0.5f);
                Fx.Burst(from + Vector3.up, Ember, Mathf.Max(4, Mathf.RoundToInt(10f * MobilePerf.FxScale)), 6f, 0.12f, 0.5f, 0.6f);
                RingWave.Spawn(from, Ember, 3f, 0.3f, 0.2f, 0.4f);
                Sfx.PlayAt("ice", from, 0.5f, 0.08f);
            }
        }

        // -------- StillwaterStep --------
        static bool lotusOn;
        static Vector3 lotusPos, stillAnchor;
        static float stillT, lotusUntil, lotusTick;
        static float LotusR { get { return K("ely.m.lotus.r", 3.5f, 2.5f, 4f); } }

        /// <summary>
        /// Before opening: drift from the stillness anchor (squared, against 0.04) or a dash resets
        /// the anchor and timer. After 0.6 s still, a lotus opens at the feet on the ground plane
        /// for 2 s. Standing inside keeps pushing the end time forward by the linger value.
        /// </summary>
        static void TickLotus(Player p, float now, float dt)
        {
            Vector3 at = p.Pos;
            if (!lotusOn)
            {
                if (!ElyMythicMath.Still(Flat2(at, stillAnchor), 0.04f) || p.IsDashing)
                { stillAnchor = at; stillT = 0; return; }
                stillT += dt;
                if (stillT < K("ely.m.lotus.still", 0.6f, 0.3f, 1.2f)) return;
                lotusOn = true; lotusPos = new Vector3(at.x, 0, at.z);
                lotusUntil = now + 2f; lotusTick = now + 0.5f;
                ShowLotus(lotusPos);
                if (!ElyRule.Quiet) Fx.Glow(lotusPos + Vector3.up * 0.3f, faceSun ? Still : Crimson, 6, LotusR * 0.4f, 0.4f, 0.1f, 0.6f);
                return;
            }
            float r = LotusR;
            bool inside = Flat2(at, lotusPos) <= r * r;
            if (inside) lotusUntil = now + K("ely.m.lotus.linger", 2f, 1f, 3f);
            // Resetting the anchor means a new lotus needs another full still period.
            if (now >= lotusUntil) { CloseLotus(); stillAnchor = at; stillT = 0; return; }
            if (faceSun)
            {
                // Sun lotus heals 2% of max HP per second by default, only while inside and below
                // full.
                if (inside && p.hp < p.maxHp)
                    p.Heal(p.maxHp * K("ely.m.lotus.regen", 0.02f, 0, 0.03f) * dt, false);
            }
            else if (now >= lotusTick)
            {
                lotusTick = now + 0.5f;
                // Burns every 0.5 s; the per-second factor is halved per tick, e.g. attack 40 ×
                // 0.9 × 0.5 = 18 per tick.
                int n = Burst(p, lotusPos, r, AttackOf(p) * K("ely.m.lotus.burn", 0.9f, 0.5f, 1.3f) * 0.5f,
                    Element.Fire, 0, BurstNone);
                if (n > 0 && !ElyRule.Quiet)
                    Fx.Fire(lotusPos + Vector3.up * 0.1f, Mathf.Max(2, Mathf.RoundToInt(5f * MobilePerf.FxScale)), r * 0.7f, 1f, 0.16f);
            }
        }

        /// <summary>
        /// Used both on expiry and when Refresh sees the power lost.
        /// </summary>
        static void CloseLotus() { lotusOn = false; HideLotus(); }

        // -------- PenumbraRing --------
        static bool discOn;
        static Vector3 discPos;
        static float discUntil, nextDisc, discTick;
        static float DiscR { get { return K("ely.m.disc.r", 3f, 2f, 4f); } }
        static float DiscSlow { get { return K("ely.m.disc.slow", 0.4f, 0f, 0.5f); } }

        /// <summary>
        /// Only one disc exists; a new cast moves it and restarts its 4 s default life. discTick =
        /// now makes the first night slow immediate.
        /// </summary>
        static void CastDisc(Vector3 at, float now)
        {
            discOn = true; discPos = new Vector3(at.x, 0, at.z);
            discUntil = now + K("ely.m.disc.secs", 4f, 2f, 6f); discTick = now;
            ShowDisc(discPos);
            if (!ElyRule.Quiet) RingWave.Spawn(discPos, Lilac, DiscR, 0.3f, 0.18f, 0.4f);
        }

        /// <summary>
        /// ShowDisc is called every frame but only re-applies when the disc was hidden or moved.
        /// Night only: slow pulses every 0.5 s.
        /// </summary>
        static void TickDisc(Player p, float now)
        {
            if (now >= discUntil) { discOn = false; HideDisc(); return; }
            ShowDisc(discPos);
            if (faceSun || now < discTick) return;
            discTick = now + 0.5f;
            SlowOwned(discPos, DiscR, DiscSlow);
        }

        /// <summary>
        /// Puppets and non-foes are skipped. A lapsed slow first zeroes its amount so Max does not
        /// keep an older, stronger value. The 0.6 s duration outlasts the 0.5 s pulse, so the slow
        /// stays continuous while inside.
        /// </summary>
        static void SlowOwned(Vector3 at, float r, float amount)
        {
            List<Enemy> act = Enemy.Active;
            for (int i = 0; i < act.Count; i++)
            {
                Enemy x = act[i];
                if (!x || x.puppet || !Foe(x) || Flat2(x.Pos, at) > Sq(r + x.radius)) continue;
                if (x.slowT <= 0) x.slowAmt = 0;
                x.slowT = Mathf.Max(x.slowT, 0.6f);
                x.slowAmt = Mathf.Max(x.slowAmt, amount);
            }
        }

        // -------- TurningGate --------
        static bool gateOn, gateDay;
        static Vector3 gatePos;
        static float gateUntil, gateTick;
        static float GateR { get { return K("ely.m.gate.r", 4f, 3f, 4.5f); } }
        static float GateSlow { get { return K("ely.m.gate.slow", 0.2f, 0f, 0.3f); } }
        static float gateDlAt;

        // Returns false when the relic is not ours to spend.
        public static bool TryRelic(Player p)
        {
            // Only the local, non-ghost player with the turning gate as active relic. The face is
            // recomputed at once, because the gate's day or night mode is fixed at cast through
            // GateIsDay.
            if (!p || p.ghost || p != Player.I || Relics.Active(p) != Power.RelicTurningGate) return false;
            if (!Worn) Refresh(p);
            if (!Usable(p)) return false;
            float now = Time.time;
            faceCheckAt = 0; UpdateFace(p, now);
            Vector3 look = p.aimPoint - p.Pos; look.y = 0;
            // Aim distance is capped at 10, e.g. a point 15 units away lands 10 along the same
            // direction; it is then snapped to walkable ground within 60 and resolved.
            if (look.magnitude > 10) look = look.normalized * 10;
            Vector3 at = World.Resolve(World.NearestWalkable(p.Pos + look, 60), 0.3f);
            at.y = 0;
            // Any previous gate and its light are closed before the new one opens.
            CloseGate();
            gateOn = true; gateDay = ElyMythicMath.GateIsDay(faceSun);
            gatePos = at; gateUntil = now + K("ely.m.gate.secs", 8f, 5f, 10f);
            gateTick = now; gateDlAt = now;
            if (gateDay && World.Map == MapId.Elysium && ElyRule.On && ElyClock.Night(at))
            {
                double t = ElyClock.Now();
                // A light is placed only for a day gate on Elysium while it is night at the spot.
                // Its end is given in ElyClock time as now plus the gate's remaining seconds.
                gateLight = ElyLight.Add(new ElyLightSrc { kind = ElyLightKind.Mythic, pos = at,
                    radius = ElyMythicMath.CarriedRadius(GateR), carried = true, owner = p,
                    from = t, until = t + (gateUntil - now) });
            }
            ShowGate(at, gateDay);
            if (!ElyRule.Quiet)
            {
                Color c = gateDay ? Pale : Violet;
                ImpactFlash.Spawn(at + Vector3.up * 1.6f, c, 2.2f, 0.2f, true);
                RingWave.Spawn(at, c, GateR, 0.45f, 0.25f, 0.5f);
                Fx.Glow(at + Vector3.up * 1.2f, c, Mathf.Max(6, Mathf.RoundToInt(18f * MobilePerf.FxScale)), GateR * 0.6f, 1.4f, 0.12f, 0.9f);
                Sfx.PlayAt("magic", at, 0.6f, 0.08f);
            }
            return true;
        }

        /// <summary>
        /// Safe to call with no gate open; ResetAll relies on that.
        /// </summary>
        static void CloseGate()
        {
            gateOn = false;
            if (gateLight >= 0) { ElyLight.Remove(gateLight); gateLight = -1; }
            HideGate();
        }

        /// <summary>
        /// Day gate: regenerates inside, and pulses dawnlight every 2 s but only while its light
        /// exists. Per pulse the default 3 × 2 = 6 is given. Night gate: slows foes every 0.5 s.
        /// </summary>
        static void TickGate(Player p, float now, float dt)
        {
            if (now >= gateUntil) { CloseGate(); return; }
            ShowGate(gatePos, gateDay);
            float r = GateR;
            bool inside = Flat2(p.Pos, gatePos) <= r * r;
            if (gateDay)
            {
                if (inside && p.hp < p.maxHp) p.Heal(p.maxHp * K("ely.m.gate.regen", 0.02f, 0, 0.03f) * dt, false);
                if (inside && gateLight >= 0 && now >= gateDlAt)
                {
                    gateDlAt = now + 2;
                    ElyRule.GiveDawnlight(p, K("ely.m.gate.dl", 3f, 0f, 4f) * 2f, SrcGate);
                }
            }
            else if (now >= gateTick)
            {
                gateTick = now + 0.5f; SlowOwned(gatePos, r, GateSlow);
            }
        }

        // -------- DawnwardHalo --------
        static int featherStacks;

        /// <summary>
        /// Uses the first inactive slot; if all five are active, the one expiring soonest is
        /// replaced. The drop snaps to walkable ground within 4 units.
        /// </summary>
        static void DropFeather(Vector3 at, float now)
        {
            int slot = -1;
            float oldest = float.MaxValue;
            for (int i = 0; i < feathers.Length; i++)
            {
                if (!feathers[i].on) { slot = i; break; }
                if (feathers[i].until < oldest) { oldest = feathers[i].until; slot = i; }
            }
            Vector3 p = new Vector3(at.x, 0, at.z);
            if (!World.Walkable(p)) p = World.NearestWalkable(p, 4);
            feathers[slot] = new Feather { on = true, pos = p, until = now + K("ely.m.halo.secs", 8f, 5f, 10f) };
            ShowFeather(slot, p);
            if (!ElyRule.Quiet) Fx.Glow(p + Vector3.up * 0.8f, faceSun ? Pale : Ember, 2, 0.15f, -0.5f, 0.08f, 0.4f);
        }

        /// <summary>
        /// Sun face: walking within 0.8 units picks a feather up. It heals 3% by default, adds a
        /// buff stack (cap 5), renews the buff and gives dawnlight. Night face: every 0.1 s each
        /// feather looks for a foe within 0.9 plus half its radius and explodes into a 1.5-unit
        /// fire burst.
        /// </summary>
        static void TickFeathers(Player p, float now)
        {
            bool scan = now >= featherScanAt;
            if (scan) featherScanAt = now + 0.1f;
            for (int i = 0; i < feathers.Length; i++)
            {
                if (!feathers[i].on) continue;
                if (now >= feathers[i].until) { feathers[i].on = false; HideFeather(i); continue; }
                Vector3 f = feathers[i].pos;
                if (faceSun)
                {
                    if (Flat2(p.Pos, f) > 0.8f * 0.8f) continue;
                    feathers[i].on = false; HideFeather(i);
                    p.Heal(p.maxHp * K("ely.m.halo.heal", 0.03f, 0, 0.05f), false);
                    featherStacks = ElyMythicMath.FeatherStacks(featherStacks, now < featherBuffUntil, 5);
                    featherBuffUntil = now + K("ely.m.halo.buff", 6f, 3f, 8f);
                    ElyRule.GiveDawnlight(p, K("ely.m.halo.dl", 3f, 0f, 5f), SrcFeather);
                    if (!ElyRule.Quiet) Fx.Glow(p.Pos + Vector3.up * 1f, Pale, 6, 0.4f, 1f, 0.1f, 0.6f);
                }
                else if (scan && !feathers[i].burst)
                {
                    List<Enemy> act = Enemy.Active;
                    bool seen = false;
                    for (int k = 0; k < act.Count; k++)
                    {
                        Enemy u = act[k];
                        if (u && Foe(u) && Flat2(u.Pos, f) <= (0.9f + u.radius * 0.5f) * (0.9f + u.radius * 0.5f)) { seen = true; break; }
                    }
                    if (!seen) continue;
                    feathers[i].on = false; feathers[i].burst = true; HideFeather(i);
                    Burst(p, f, 1.5f, AttackOf(p) * K("ely.m.halo.burst", 1.5f, 1f, 2.5f), Element.Fire, 3f, BurstNone);
                    if (!ElyRule.Quiet)
                    {
                        ImpactFlash.Spawn(f + Vector3.up * 0.5f, Ember, 1f, 0.12f, false);
                        Fx.Burst(f + Vector3.up * 0.4f, Ink, 8, 5f, 0.1f, 0.4f, 0.8f);
                    }
                }
            }
        }

        // -------- BothHoursLantern --------
        static void TickLantern(Player p, float now, float dt)
        {
            // ElyMythicMath.LanternFlip advances swingT with dt, the combat flag and the period
            // (10 s default), and reports when to flip halves.
            if (!ElyMythicMath.LanternFlip(ref swingT, dt, p.InCombat, K("ely.m.lantern.period", 10f, 6f, 14f)))
                return;
            lanternSun = !lanternSun;
            RefreshFaceVisuals();
            if (!ElyRule.Quiet) Fx.Glow(p.Pos + Vector3.up * 1f, lanternSun ? Gold : Ember, 8, 0.5f, 0.8f, 0.1f, 0.5f);
        }

        static float healSpent, healWindow;

        /// <summary>
        /// Sun half: a crit heals, capped over a window by HealCapped. A crit on a unit still
        /// carrying a lantern mark detonates it, clears the mark and starts a 10 s cooldown in that
        /// slot. Night half: a crit marks the unit for 20 s. Marking at night and critting by sun
        /// thus cashes the mark in.
        /// </summary>
        static void LanternCrit(Player p, Unit u, float now)
        {
            if (lanternSun)
            {
                float h = ElyMythicMath.HealCapped(ref healSpent, ref healWindow, now,
                    p.maxHp * K("ely.m.lantern.heal", 0.005f, 0, 0.01f), p.maxHp * K("ely.m.lantern.healCap", 0.05f, 0, 0.08f));
                if (h > 0) p.Heal(h, false);
                int k = MarkOf(u, false);
                if (k >= 0 && now < marks[k].markUntil && now >= marks[k].burstReady)
                {
                    marks[k].markUntil = 0; marks[k].burstReady = now + K("ely.m.lantern.burstCd", 10f, 6f, 14f);
                    Vector3 at = u.Pos;
                    Burst(p, at, 3f, AttackOf(p) * K("ely.m.lantern.burst", 2.5f, 1.5f, 3.5f), Element.Fire, 6f, BurstNone);
                    if (!ElyRule.Quiet)
                    {
                        ImpactFlash.Spawn(at + Vector3.up * 1.2f, Gold, 2.2f, 0.18f, true);
                        RingWave.Spawn(at, Gold, 3f, 0.35f, 0.22f, 0.4f);
                        Fx.Burst(at + Vector3.up, Pale, Mathf.Max(8, Mathf.RoundToInt(20f * MobilePerf.FxScale)), 9f, 0.12f, 0.5f, 0.6f);
                        Sfx.PlayAt("boom", at, 0.5f, 0.08f);
                    }
                }
                return;
            }
            if (u.dead) return;
            int m = MarkOf(u, true);
            marks[m].markUntil = now + 20f;
            if (!ElyRule.Quiet) Fx.Glow(u.Pos + Vector3.up * (u.height + 0.3f), Ember, 3, 0.15f, 0.3f, 0.09f, 0.6f);
        }

        // ---------------- helpers ----------------
        static float Flat2(Vector3 a, Vector3 b)
        {
            // Squared distance on the ground plane; height is ignored and every caller compares
            // against a squared radius.
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        static float Sq(float x) { return x * x; }


        // ---------------- visuals ----------------
        static Mesh ringMesh, petalMesh, featherMesh, shellMesh, paperMesh, boxMesh;
        /// <summary>
        /// Built once by EnsureAssets. Each zone has a sun and a night material, swapped by
        /// RefreshFaceVisuals and the Show methods.
        /// </summary>
        static Material lotusSun, lotusNight, discSun, discNight, gateDayMat, gateNightMat;
        static Material featherSun, featherNight, shellSun, shellNight, paperBody, paperRim, stoneMat;
        static Material lookGlint;
        /// <summary>
        /// Feather visuals match the feather slots one to one; paper visuals are a pool of three
        /// handed out by TakePaper.
        /// </summary>
        static readonly Transform[] featherVis = new Transform[5];
        static readonly Transform[] paperVis = new Transform[3];
        static Transform shellVis, lotusVis, discVis, gateVis;
        static readonly Renderer[] featherRs = new Renderer[5];
        static Renderer[] lotusRs, discRs, gateGlowRs;
        static Renderer shellR;
        /// <summary>
        /// Gate mode last applied to its materials, so ShowGate can skip work when nothing changed.
        /// </summary>
        static bool visualGateDay;

        /// <summary>
        /// burst marks a feather that exploded at night.
        /// </summary>
        struct Feather { public bool on, burst; public Vector3 pos; public float until; }

        /// <summary>
        /// brands and brandUntil serve the covenant; markUntil and burstReady serve the lantern;
        /// pos keeps the last known spot for a pillar after the unit is destroyed.
        /// </summary>
        struct Mark
        {
            public Unit u;
            public Vector3 pos;
            public int brands;
            public float brandUntil, markUntil, burstReady;
        }

        /// <summary>
        /// vis is the paper visual index or -1; brands carries a pillar's stack count; at is the
        /// due time and born the enqueue time.
        /// </summary>
        struct Pending
        {
            public int kind, brands, vis;
            public Unit target;
            public Vector3 pos, dir;
            public float at, born, amount;
            public Element element;
        }

        static void EnsureAssets()
        {
            // ringMesh doubles as the built flag; the rest are created together right after it.
            if (ringMesh) return;
            ringMesh = FlatRing(1f, 0.93f, 40, "elyMythRing");
            petalMesh = Petals(8, 0.28f, 0.82f, 0.2f, "elyMythPetals");
            featherMesh = FeatherShape("elyMythFeather");
            MeshBuilder shell = new MeshBuilder();
            shell.Blob(Vector3.zero, new Vector3(0.62f, 0.95f, 0.62f), 93, 0.12f, false);
            shellMesh = shell.Build("elyMythShell");
            MeshBuilder paper = new MeshBuilder();
            paper.Box(Vector3.zero, new Vector3(0.62f, 1.45f, 0.04f));
            paperMesh = paper.Build("elyMythPaper");
            MeshBuilder box = new MeshBuilder();
            box.Box(Vector3.zero, Vector3.one);
            boxMesh = box.Build("elyMythBox");
            // Generated meshes are registered with HumanoidRig.KeepForSession so they are kept for
            // the session.
            HumanoidRig.KeepForSession(ringMesh); HumanoidRig.KeepForSession(petalMesh);
            HumanoidRig.KeepForSession(featherMesh); HumanoidRig.KeepForSession(shellMesh);
            HumanoidRig.KeepForSession(paperMesh); HumanoidRig.KeepForSession(boxMesh);
            lotusSun = Art.GlowMat("white", new Color(0.62f, 0.88f, 0.85f, 0.55f));
            lotusNight = Art.GlowMat("white", new Color(0.88f, 0.31f, 0.48f, 0.5f));
            discSun = Art.GlowMat("white", new Color(0.85f, 0.75f, 1f, 0.45f));
            discNight = Art.GlowMat("white", new Color(0.55f, 0.36f, 0.85f, 0.55f));
            gateDayMat = Art.GlowMat("white", new Color(1f, 0.93f, 0.78f, 0.6f));
            gateNightMat = Art.GlowMat("white", new Color(0.54f, 0.36f, 0.85f, 0.6f));
            featherSun = Art.Mat("white", Art.Hex("f4efe4"), new Color(0.9f, 0.86f, 0.74f), 0.05f);
            featherNight = Art.Mat("white", Ink, new Color(1.2f, 0.5f, 0.12f), 0.05f);
            // Shell materials use FxArt shaders when FxArt is ready, otherwise a plain glow
            // material.
            shellSun = FxArt.Ready ? FxArt.Shell(Glass, 0.14f, 1.7f, 1.3f, 0.3f) : Art.GlowMat("white", new Color(0.78f, 0.94f, 1f, 0.3f));
            shellNight = FxArt.Ready ? FxArt.Shell(Ember, 0.12f, 1.6f, 1.2f, 0.25f) : Art.GlowMat("white", new Color(1f, 0.6f, 0.2f, 0.3f));
            paperBody = Art.Mat("white", Ink, new Color(0.35f, 0.12f, 0.04f), 0.05f);
            paperRim = Art.GlowMat("white", new Color(1f, 0.6f, 0.2f, 0.75f));
            stoneMat = Art.Mat("white", Art.Hex("e8e0cc"), null, 0.05f);
        }

        // Flat double-sided ring in the ground plane.
        static Mesh FlatRing(float outer, float inner, int seg, string name)
        {
            // Unit ring in the XZ plane: each segment emits the same quad twice with opposite
            // winding so it shows from both sides. With outer 1 and inner 0.93, scaling by a
            // radius gives a band 7% as wide.
            MeshBuilder b = new MeshBuilder();
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                Vector3 c0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), c1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Vector3 i0 = c0 * inner, o0 = c0 * outer, i1 = c1 * inner, o1 = c1 * outer;
                b.Quad(i0, o0, o1, i1); b.Quad(i1, o1, o0, i0);
            }
            return b.Build(name);
        }

        // Water lily: one low quad per petal angled up and outward from a bud.
        static Mesh Petals(int n, float width, float length, float lift, string name)
        {
            // Each petal runs from 0.18 out from the centre to its tip, rising by lift, with side
            // points at the middle; two opposite quads make it double-sided.
            MeshBuilder b = new MeshBuilder();
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), side = new Vector3(-dir.z, 0, dir.x);
                Vector3 root = dir * 0.18f, mid = dir * (0.18f + length * 0.55f) + Vector3.up * lift * 0.5f;
                Vector3 tip = dir * (0.18f + length) + Vector3.up * lift;
                Vector3 p0 = mid - side * width, p1 = mid + side * width;
                b.Quad(root, p0, tip, p1); b.Quad(p1, tip, p0, root);
            }
            return b.Build(name);
        }

        static Mesh FeatherShape(string name)
        {
            // A double-sided diamond 0.6 long with a thin box as spine.
            MeshBuilder b = new MeshBuilder();
            Vector3 tail = new Vector3(0, 0, -0.3f), inner = new Vector3(-0.08f, 0, 0.02f),
                tip = new Vector3(0, 0, 0.3f), outer = new Vector3(0.08f, 0, 0.02f);
            b.Quad(tail, inner, tip, outer); b.Quad(outer, tip, inner, tail);
            b.Box(new Vector3(0, 0.012f, -0.05f), new Vector3(0.018f, 0.018f, 0.5f));
            return b.Build(name);
        }

        /// <summary>
        /// New visuals go under WorldGen.DynRoot when it exists, otherwise at scene root.
        /// </summary>
        static Transform NewVis(string name)
        {
            GameObject g = new GameObject(name);
            if (WorldGen.DynRoot) g.transform.SetParent(WorldGen.DynRoot, false);
            return g.transform;
        }

        /// <summary>
        /// One renderer child with the given mesh, material and local transform; returns its
        /// Renderer for material swaps.
        /// </summary>
        static Renderer Piece(Transform parent, Mesh m, Material mat, Vector3 local, Vector3 scale, Quaternion rot)
        {
            GameObject go = Art.MeshObject("p", m, mat, parent, local, false);
            go.transform.localScale = scale; go.transform.localRotation = rot;
            return go.GetComponent<Renderer>();
        }

        /// <summary>
        /// The material is set only when the shell becomes active; flips while it stays up are
        /// handled by RefreshFaceVisuals.
        /// </summary>
        static void ShowShell(Vector3 pos)
        {
            EnsureAssets();
            if (!shellVis)
            {
                shellVis = NewVis("GlasshuskShell");
                shellR = Piece(shellVis, shellMesh, faceSun ? shellSun : shellNight, Vector3.up * 1f, Vector3.one, Quaternion.identity);
            }
            shellVis.position = pos;
            if (!shellVis.gameObject.activeSelf) { shellVis.gameObject.SetActive(true); shellR.sharedMaterial = faceSun ? shellSun : shellNight; }
        }

        static void HideShell() { if (shellVis) shellVis.gameObject.SetActive(false); }

        static void ShowLotus(Vector3 at)
        {
            EnsureAssets();
            if (!lotusVis)
            {
                lotusVis = NewVis("StillwaterLotus");
                lotusRs = new Renderer[2];
                // The radius is read once, here; later calls only move and re-show the same
                // object.
                lotusRs[0] = Piece(lotusVis, ringMesh, lotusSun, Vector3.up * 0.04f, Vector3.one * LotusR, Quaternion.identity);
                lotusRs[1] = Piece(lotusVis, petalMesh, lotusSun, Vector3.up * 0.05f, Vector3.one * 1.4f, Quaternion.identity);
            }
            lotusVis.position = at; lotusVis.gameObject.SetActive(true);
            SetMats(lotusRs, faceSun ? lotusSun : lotusNight);
        }

        static void HideLotus() { if (lotusVis) lotusVis.gameObject.SetActive(false); }

        static void ShowDisc(Vector3 at)
        {
            EnsureAssets();
            if (!discVis)
            {
                discVis = NewVis("PenumbraDisc");
                discRs = new Renderer[2];
                discRs[0] = Piece(discVis, ringMesh, discSun, Vector3.up * 0.045f, Vector3.one * DiscR, Quaternion.identity);
                discRs[1] = Piece(discVis, ringMesh, discSun, Vector3.up * 0.045f, Vector3.one * (DiscR * 0.62f), Quaternion.Euler(0, 9, 0));
            }
            // Re-applies position and material only when the disc was hidden or moved.
            if (!discVis.gameObject.activeSelf || discVis.position != at)
            {
                discVis.position = at; discVis.gameObject.SetActive(true);
                SetMats(discRs, faceSun ? discSun : discNight);
            }
        }

        static void HideDisc() { if (discVis) discVis.gameObject.SetActive(false); }

        static void ShowGate(Vector3 at, bool day)
        {
            EnsureAssets();
            if (!gateVis)
            {
                gateVis = NewVis("TurningGate");
                gateGlowRs = new Renderer[2];
                gateGlowRs[0] = Piece(gateVis, ringMesh, gateDayMat, Vector3.up * 0.05f, Vector3.one * GateR, Quaternion.identity);
                gateGlowRs[1] = Piece(gateVis, boxMesh, gateDayMat, new Vector3(0, 1.25f, 0), new Vector3(1.3f, 2.3f, 0.06f), Quaternion.identity);
                Piece(gateVis, boxMesh, stoneMat, new Vector3(-0.85f, 1.3f, 0), new Vector3(0.28f, 2.6f, 0.32f), Quaternion.identity);
                Piece(gateVis, boxMesh, stoneMat, new Vector3(0.85f, 1.3f, 0), new Vector3(0.28f, 2.6f, 0.32f), Quaternion.identity);
                Piece(gateVis, boxMesh, stoneMat, new Vector3(0, 2.7f, 0), new Vector3(2.2f, 0.26f, 0.38f), Quaternion.identity);
            }
            // Nothing to do when already shown at the same spot in the same mode. Otherwise the
            // gate is turned to face along the camera's flat forward.
            if (gateVis.gameObject.activeSelf && gateVis.position == at && visualGateDay == day) return;
            gateVis.position = at; visualGateDay = day;
            gateVis.gameObject.SetActive(true);
            Camera cam = Camera.main;
            if (cam)
            {
                Vector3 fwd = cam.transform.forward; fwd.y = 0;
                if (fwd.sqrMagnitude > 0.01f) gateVis.rotation = Quaternion.LookRotation(fwd);
            }
            SetMats(gateGlowRs, day ? gateDayMat : gateNightMat);
        }

        static void HideGate() { if (gateVis) gateVis.gameObject.SetActive(false); }

        static void ShowFeather(int k, Vector3 at)
        {
            EnsureAssets();
            if (!featherVis[k])
            {
                featherVis[k] = NewVis("DawnwardFeather");
                featherRs[k] = Piece(featherVis[k], featherMesh, featherSun, Vector3.up * 0.06f, Vector3.one * 1.3f, Quaternion.identity);
            }
            featherVis[k].position = at;
            // Yaw from slot and x: slot 2 at x = 10 gives (146 + 130) mod 360 = 276 degrees.
            featherVis[k].rotation = Quaternion.Euler(0, (k * 73f + at.x * 13f) % 360f, 0);
            featherVis[k].gameObject.SetActive(true);
            featherRs[k].sharedMaterial = faceSun ? featherSun : featherNight;
        }

        static void HideFeather(int k) { if (featherVis[k]) featherVis[k].gameObject.SetActive(false); }

        /// <summary>
        /// Takes the first paper visual not in use, building it on first need, and returns its
        /// index, or -1 when all three are active.
        /// </summary>
        static int TakePaper(Vector3 at, Vector3 dir)
        {
            EnsureAssets();
            for (int i = 0; i < paperVis.Length; i++)
            {
                if (paperVis[i] && paperVis[i].gameObject.activeSelf) continue;
                if (!paperVis[i])
                {
                    paperVis[i] = NewVis("PaperSilhouette");
                    Piece(paperVis[i], paperMesh, paperRim, Vector3.up * 0.8f, new Vector3(1.12f, 1.06f, 0.6f), Quaternion.identity);
                    Piece(paperVis[i], paperMesh, paperBody, Vector3.up * 0.8f, Vector3.one, Quaternion.identity);
                }
                paperVis[i].gameObject.SetActive(true);
                MovePaper(i, at, dir, 0);
                return i;
            }
            return -1;
        }

        static void MovePaper(int i, Vector3 at, Vector3 dir, float k)
        {
            if (i < 0 || !paperVis[i]) return;
            // The hop is sin(kπ) × 0.12: zero at k = 0 and 1, peaking at 0.12 at k = 0.5.
            paperVis[i].position = new Vector3(at.x, Mathf.Sin(k * Mathf.PI) * 0.12f, at.z);
            paperVis[i].rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0, 90, Mathf.Sin(k * 18f) * 6f);
        }

        static void HidePaper(int i) { if (i >= 0 && paperVis[i]) paperVis[i].gameObject.SetActive(false); }

        /// <summary>
        /// Null arrays and destroyed renderers are skipped.
        /// </summary>
        static void SetMats(Renderer[] rs, Material m)
        {
            if (rs == null) return;
            for (int i = 0; i < rs.Length; i++) if (rs[i]) rs[i].sharedMaterial = m;
        }

        /// <summary>
        /// Swaps materials on shown zones after a face change. The gate is left alone because its
        /// mode is fixed at cast. Every feather renderer is updated, shown or not.
        /// </summary>
        static void RefreshFaceVisuals()
        {
            if (lotusVis && lotusVis.gameObject.activeSelf) SetMats(lotusRs, faceSun ? lotusSun : lotusNight);
            if (discVis && discVis.gameObject.activeSelf) SetMats(discRs, faceSun ? discSun : discNight);
            if (shellVis && shellVis.gameObject.activeSelf && shellR) shellR.sharedMaterial = faceSun ? shellSun : shellNight;
            for (int i = 0; i < featherRs.Length; i++) if (featherRs[i]) featherRs[i].sharedMaterial = faceSun ? featherSun : featherNight;
        }

        /// <summary>
        /// Also called each frame while the player is unusable.
        /// </summary>
        static void HideVisuals()
        {
            HideShell(); HideLotus(); HideDisc(); HideGate();
            for (int i = 0; i < featherVis.Length; i++) HideFeather(i);
            for (int i = 0; i < paperVis.Length; i++) HidePaper(i);
        }

        // ---------------- paper-doll look ----------------
        static Material Lit(Color c, float k) { return Art.Mat("white", Color.Lerp(Color.white, c, 0.5f), new Color(c.r * k, c.g * k, c.b * k)); }
        /// <summary>
        /// Lit passes Art.Mat a colour halfway to white plus the colour scaled by k; Solid passes
        /// only the colour.
        /// </summary>
        static Material Solid(Color c) { return Art.Mat("white", c); }

        /// <summary>
        /// Works for any player: ownership is checked with Has directly, since the cached flags
        /// belong to the local player, which alone is refreshed. Parts are sized from the rig's
        /// bone geometry through Geo; glowing parts go to ElyMythicLook with a sun and a night
        /// material, and Apply finishes.
        /// </summary>
        public static void BuildLook(Player p, HumanoidRig rig, float s)
        {
            if (!p || !rig || p.inv == null) return;
            if (p == Player.I && !p.ghost) Refresh(p);
            if (!(p.Has(Power.PruningShears) || p.Has(Power.GlasshuskMantle) || p.Has(Power.BrimstoneCovenant)
                || p.Has(Power.StillwaterStep) || p.Has(Power.PenumbraRing) || p.Has(Power.RelicTurningGate)
                || p.Has(Power.DawnwardHalo) || p.Has(Power.BothHoursLantern))) return;
            // A non-positive scale falls back to 1.
            if (s <= 0) s = 1f;
            EnsureAssets();
            if (!lookGlint) lookGlint = Lit(Color.white, 2.6f);
            ElyMythicLook lk = rig.GetComponent<ElyMythicLook>();
            if (!lk) lk = rig.gameObject.AddComponent<ElyMythicLook>();
            lk.Begin(p, lookGlint);

            // Fallback boxes are scaled by s, so a rig without named geometry still gets plausible
            // placement.
            Bounds head = Geo(rig.head, "HeadGeometry", new Bounds(new Vector3(0, 0.3f, 0) * s, new Vector3(0.4f, 0.5f, 0.4f) * s));
            Bounds torso = Geo(rig.torso, "torsoGeometry", new Bounds(new Vector3(0, 0.35f, 0) * s, new Vector3(0.6f, 0.65f, 0.42f) * s));
            Bounds hips = Geo(rig.hips, "hipsGeometry", new Bounds(new Vector3(0, -0.05f, 0) * s, new Vector3(0.56f, 0.3f, 0.4f) * s));
            float hx = hips.extents.x + 0.05f * s;

            if (p.Has(Power.PruningShears) && rig.hips)
            {
                Transform pv = HumanoidRig.Pivot("elyShears", rig.hips, new Vector3(-hx, hips.center.y - 0.02f * s, hips.center.z + 0.04f * s));
                // i takes −1 and 1 only, mirroring one pair of blades.
                for (int i = -1; i <= 1; i += 2)
                {
                    HumanoidRig.Part(pv, new Vector3(i * 0.025f * s, -0.1f * s, 0), new Vector3(0.03f, 0.26f, 0.015f) * s, Solid(Art.Hex("e8e2d7")))
                        .transform.localRotation = Quaternion.Euler(0, 0, i * 14f);
                    GameObject g = HumanoidRig.Part(pv, new Vector3(i * 0.04f * s, -0.12f * s, 0.009f * s), new Vector3(0.008f, 0.2f, 0.006f) * s, Lit(Sap, 2f), false);
                    g.transform.localRotation = Quaternion.Euler(0, 0, i * 14f);
                    lk.Add(g.GetComponent<Renderer>(), Lit(Sap, 2f), Lit(Ember, 2.2f), false);
                    HumanoidRig.Part(pv, new Vector3(i * 0.045f * s, 0.07f * s, 0), new Vector3(0.05f, 0.05f, 0.02f) * s, Solid(Art.Hex("d8a83a")));
                }
            }
            if (p.Has(Power.GlasshuskMantle) && rig.torso)
            {
                for (int i = -1; i <= 1; i += 2)
                {
                    GameObject g = HumanoidRig.Part(rig.torso, new Vector3(i * (torso.extents.x + 0.02f * s), torso.max.y - 0.05f * s, torso.center.z), new Vector3(0.2f, 0.09f, 0.27f) * s, shellSun, false);
                    g.transform.localRotation = Quaternion.Euler(0, 0, i * -16f);
                    lk.Add(g.GetComponent<Renderer>(), shellSun, shellNight, false);
                }
            }
            if (p.Has(Power.BrimstoneCovenant))
            {
                // The same band and gem on each arm; s2 puts the gem on the outward side of each.
                foreach (Transform arm in new[] { rig.armL, rig.armR })
                {
                    if (!arm) continue;
                    Bounds a = Geo(arm, (arm == rig.armL ? "arm_lGeometry" : "arm_rGeometry"), new Bounds(new Vector3(0, -0.45f, 0) * s, new Vector3(0.2f, 0.5f, 0.22f) * s));
                    float y = a.min.y + 0.22f * s;
                    float s2 = arm == rig.armL ? 1f : -1f;
                    HumanoidRig.Part(arm, new Vector3(a.center.x, y, a.center.z), new Vector3(a.size.x + 0.025f * s, 0.035f * s, a.size.z + 0.025f * s), Solid(Art.Hex("3a3044")));
                    GameObject ge = HumanoidRig.Part(arm, new Vector3(a.center.x + s2 * (a.extents.x + 0.016f * s), y, a.center.z), new Vector3(0.012f, 0.06f, 0.06f) * s, Lit(Gold, 2.2f), false);
                    ge.transform.localRotation = Quaternion.Euler(45, 0, 0);
                    lk.Add(ge.GetComponent<Renderer>(), Lit(Gold, 2.2f), Lit(Ember, 2.6f), false);
                }
            }
            if (p.Has(Power.StillwaterStep))
            {
                foreach (Transform leg in new[] { rig.legL, rig.legR })
                {
                    if (!leg) continue;
                    Bounds l = Geo(leg, (leg == rig.legL ? "leg_lGeometry" : "leg_rGeometry"), new Bounds(new Vector3(0, -0.4f, 0) * s, new Vector3(0.24f, 0.8f, 0.3f) * s));
                    for (int i = 0; i < 4; i++)
                    {
                        // Four petals at 45°, 135°, 225° and 315° around each leg, just outside
                        // its bounds.
                        float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                        GameObject g = HumanoidRig.Part(leg, new Vector3(l.center.x + Mathf.Cos(a) * (l.extents.x + 0.02f * s), l.min.y + 0.13f * s, l.center.z + Mathf.Sin(a) * (l.extents.z + 0.02f * s)),
                            new Vector3(0.05f, 0.1f, 0.012f) * s, Lit(Still, 1.8f), false);
                        g.transform.localRotation = Quaternion.Euler(Mathf.Sin(a) * -22f, -a * Mathf.Rad2Deg + 90f, Mathf.Cos(a) * 22f);
                        lk.Add(g.GetComponent<Renderer>(), Lit(Still, 1.8f), Lit(Crimson, 2f), false);
                    }
                }
            }
            if (p.Has(Power.PenumbraRing) && rig.torso)
            {
                Transform pv = HumanoidRig.Pivot("elyPenumbra", rig.torso, new Vector3(-(torso.extents.x + 0.14f * s), torso.max.y + 0.14f * s, torso.min.z - 0.04f * s));
                HumanoidRig.Part(pv, Vector3.zero, new Vector3(0.13f, 0.13f, 0.02f) * s, Solid(Ink));
                GameObject g = HumanoidRig.Part(pv, new Vector3(0, 0, -0.006f * s), new Vector3(0.17f, 0.17f, 0.008f) * s, Lit(Lilac, 2f), false);
                lk.Add(g.GetComponent<Renderer>(), Lit(Lilac, 2f), Lit(Violet, 2.4f), false);
            }
            if (p.Has(Power.RelicTurningGate) && rig.torso)
            {
                float fz = torso.max.z + 0.015f * s, y = torso.max.y - 0.2f * s;
                HumanoidRig.Part(rig.torso, new Vector3(-0.045f * s, y, fz), new Vector3(0.02f, 0.1f, 0.02f) * s, Solid(Art.Hex("e8e0cc")));
                HumanoidRig.Part(rig.torso, new Vector3(0.045f * s, y, fz), new Vector3(0.02f, 0.1f, 0.02f) * s, Solid(Art.Hex("e8e0cc")));
                HumanoidRig.Part(rig.torso, new Vector3(0, y + 0.06f * s, fz), new Vector3(0.12f, 0.025f, 0.025f) * s, Solid(Art.Hex("e8e0cc")));
                GameObject g = HumanoidRig.Part(rig.torso, new Vector3(0, y - 0.005f * s, fz + 0.004f * s), new Vector3(0.065f, 0.09f, 0.006f) * s, Lit(Pale, 2.4f), false);
                lk.Add(g.GetComponent<Renderer>(), Lit(Pale, 2.4f), Lit(Violet, 2.6f), false);
            }
            if (p.Has(Power.DawnwardHalo) && rig.head)
            {
                // Halo radius follows the head but is capped at 0.3 × s, then shrunk to 90%.
                float rx = Mathf.Min(head.extents.x, 0.3f * s) * 0.9f, rz = Mathf.Min(head.extents.z, 0.3f * s) * 0.9f;
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI * 0.25f;
                    GameObject g = HumanoidRig.Part(rig.head, new Vector3(head.center.x + Mathf.Cos(a) * rx, head.max.y + 0.09f * s, head.center.z + Mathf.Sin(a) * rz),
                        new Vector3(0.03f, 0.14f, 0.012f) * s, Lit(Pale, 1.8f), false);
                    g.transform.localRotation = Quaternion.Euler(Mathf.Sin(a) * -24f, -a * Mathf.Rad2Deg + 90f, Mathf.Cos(a) * 24f);
                    lk.Add(g.GetComponent<Renderer>(), Lit(Pale, 1.8f), Lit(Ember, 1.6f), false);
                }
            }
            if (p.Has(Power.BothHoursLantern) && rig.hips)
            {
                Transform pv = HumanoidRig.Pivot("elyLantern", rig.hips, new Vector3(hx, hips.center.y - 0.1f * s, hips.center.z));
                HumanoidRig.Part(pv, new Vector3(0, 0.09f * s, 0), new Vector3(0.1f, 0.02f, 0.1f) * s, Solid(Art.Hex("8a6650")));
                HumanoidRig.Part(pv, new Vector3(0, -0.09f * s, 0), new Vector3(0.1f, 0.02f, 0.1f) * s, Solid(Art.Hex("8a6650")));
                GameObject sun = HumanoidRig.Part(pv, new Vector3(0, 0, 0.022f * s), new Vector3(0.08f, 0.15f, 0.04f) * s, Lit(Gold, 2.4f), false);
                GameObject moon = HumanoidRig.Part(pv, new Vector3(0, 0, -0.022f * s), new Vector3(0.08f, 0.15f, 0.04f) * s, Lit(Ember, 0.5f), false);
                // The lantern's two halves carry opposite glow strengths, so one lights up in each
                // mode.
                lk.Add(sun.GetComponent<Renderer>(), Lit(Gold, 2.4f), Lit(Gold, 0.4f), true);
                lk.Add(moon.GetComponent<Renderer>(), Lit(Ember, 0.5f), Lit(Ember, 2.6f), true);
            }
            lk.Apply();
        }

        // Bounds of a bone's geometry container in the bone's own space, or the fallback.
        static Bounds Geo(Transform bone, string container, Bounds fallback)
        {
            // Returns the box of every mesh under the named container, in the bone's space; the
            // fallback when the container is missing or has no usable mesh. Each mesh's eight
            // bounding corners go through its world matrix into bone space before being enclosed.
            Transform geo = bone ? bone.Find(container) : null;
            if (!geo) return fallback;
            bool any = false;
            Bounds b = new Bounds();
            Matrix4x4 toBone = bone.worldToLocalMatrix;
            foreach (MeshFilter mf in geo.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh || mf.name == "outline") continue; // an outline would push the box out
                Bounds m = mf.sharedMesh.bounds;
                Matrix4x4 toLocal = toBone * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = toLocal.MultiplyPoint3x4(m.center + Vector3.Scale(m.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return any ? b : fallback;
        }
    }
}
