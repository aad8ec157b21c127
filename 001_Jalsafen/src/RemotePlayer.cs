using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Another real human in the Room.
    ///
    /// Their hero walks the same dungeon, fights the same monsters, and can
    /// find the same rewards. The server owns the truth about them (position,
    /// who hit whom, loot) - this object owns nothing durable; it draws what
    /// that player is doing.
    /// </summary>
    public class RemotePlayer : MonoBehaviour
    {
        /// <summary>Supporter Circle - echoed from the wire on join/leave.</summary>
        public bool vip;

        /// <summary>The refined circle above a supporter, toggled on sight.</summary>
        private VipCircle vipCircle;

        public void SetVip(bool on)
        {
            vip = on;
            if (on && !vipCircle)
            {
                vipCircle = VipCircle.Attach(transform, false);
            }
            else if (!on && vipCircle)
            {
                Destroy(vipCircle.gameObject);
                vipCircle = null;
            }
        }

        // Depths PvP states, kept as plain facts for whoever reads them.
        internal bool DepthsPvpTargetable { get; private set; }
        internal bool DepthsPkArmed { get; private set; }
        internal bool DepthsPvpExposed { get; private set; }

        // Receive-only capability. A player's PvP setting never grants this.
        internal bool DepthsPvpSkillsCapable { get; set; }

        internal void SetDepthsPkFlags(int targetable, int armed, int exposed)
        {
            DepthsPvpTargetable = targetable == 1;
            DepthsPkArmed = armed == 1;
            DepthsPvpExposed = exposed == 1;
        }

        /// <summary>Visibility-only Season 1 profile decoration, separate from record rewards.</summary>
        internal int SeasonProfileHero { get; private set; }
        internal SeasonProfileCosmetics.Decor SeasonProfile { get; private set; }

        public string id;
        public string heroName = "Hero";
        public int level = 1;
        public PlayerClass cls;
        public bool guest, dead, safe;
        public int AppearanceRevision { get; private set; }
        public string accountName;
        public int leaderboardRank;
        public float hp = 1f, maxHp = 1f;
        public string bubble;
        public float bubbleT;
        public int emote = -1;
        public float emoteT;
        /// <summary>Whether their client is alive right now.</summary>
        public bool Silent => Time.unscaledTime - heardAt > 2.5f;

        public Color ClassColor;

        private HumanoidRig rig;
        private Transform visual;
        private ClassKit kit;
        private float aimT;
        private int[] appearanceWords;
        private int itemAura17;
        private int seasonSelection;
        private float heardAt;
        private Vector3 drawnPrev;
        private float speedS;
        private Player ghost;
        private bool tipped;
        private float lastYaw;
        private float landT;
        private bool yawSet;

        public Vector3 Pos => transform.position;
        public HumanoidRig Rig => rig;
        public Transform VisualRoot => visual;
        public bool HasGhost => ghost;

        // Build the stand-in on demand when something that needs a Player
        // reference (an enemy's target) reads this one.
        public Player GhostPlayer()
        {
            // Once a ghost spawn has thrown, ghostBroken stops every later attempt for the life of
            // this object.
            if (!ghost && !ghostBroken && rig)
            {
                try { ghost = Player.SpawnGhost(this); }
                catch (Exception e) { GhostFailed(e); }
            }
            return ghost;
        }

        public bool HasGhostPlayer(Player p) => ghost && ghost == p;
        public bool HasPip => pip;
        public bool HasPet => pet;
        public int[] Loadout { get; private set; }

        public void SetLoadout(int[] lo)
        {
            // Loadouts shorter than 24 entries are ignored, keeping the previous one.
            if (lo == null || lo.Length < 24) return;

            // The tick keeps echoing what that player is wearing, so skip when
            // nothing changed.
            if (Loadout != null && Loadout.Length == lo.Length)
            {
                bool same = true;
                for (int i = 0; i < lo.Length; i++)
                {
                    if (Loadout[i] != lo[i]) { same = false; break; }
                }
                if (same) return;
            }

            // Kept as a copy so later edits by the caller cannot change what is compared next
            // time.
            Loadout = (int[])lo.Clone();
            if (ghost)
            {
                ghost.GhostLoadout(Loadout);
                // Rebinding after the loadout change keeps the ghost pointing at this rig.
                ghost.BindGhostRig(this);
            }
        }

        void DropGhost()
        {
            if (ghost) Destroy(ghost.gameObject);
            ghost = null;
        }
        void GhostFailed(Exception e)
        {
            if (!ghostBroken)
            {
                // Warn only on the first failure so a failing ghost does not spam the log each
                // frame.
                Debug.LogWarning("Ghost replay of " + heroName + " (" + cls + ") stopped: " + e);
            }
            ghostBroken = true;
            DropGhost();
        }

        // ---- Casts, replayed on their own clock -----------------------------
        //
        // The ability arrives stamped with when that player made it happen. If
        // it is simply run on the last snapshot, a held movement state still
        // represents the older death it was sent from - and MoveHit brings the
        // dead ghost back to life. Queue the cast until its authoritative time,
        // then refuse it if the snapshot stream still proves that player is down.
        private readonly List<QueuedCast> casts = new List<QueuedCast>();

        private struct QueuedCast
        {
            public float due;
            public float speed;
            public int slot;
            public int variant;
            public int phase;
            public Vector3 aim;
            public Vector3 dashDir;
            public bool ex;
        }

        public void QueueCast(int slot, Vector3 aim, bool ex, float speed, Vector3 dashDir,
                              int variant, int phase, float sentAt)
        {
            float now = Time.unscaledTime;
            // Cast time is their send stamp plus the render delay, clamped to between now and 0.35
            // s ahead: a stamp of 10.0 with delay 0.1 at now 10.05 gives 10.1; a missing stamp (0
            // or below) gives now plus delay.
            float due = Mathf.Clamp(sentAt > 0 ? sentAt + delay : now + delay,
                                    now, now + 0.35f);
            // The queue holds at most eight; the oldest is run early rather than dropped so no
            // ability is lost.
            if (casts.Count >= 8) RunCast(0);
            casts.Add(new QueuedCast { due = due, slot = slot, aim = aim, ex = ex, speed = speed,
                                       dashDir = dashDir, variant = variant, phase = phase });
        }

        private void RunCast(int i)
        {
            // Remove before running, so a cast that queues or clears casts does not shift the
            // index being run.
            QueuedCast q = casts[i];
            casts.RemoveAt(i);
            Cast(q.slot, q.aim, q.ex, q.speed, q.dashDir, q.variant, q.phase);
        }

        public void Cast(int slot, Vector3 aim, bool ex, float speed, Vector3 dashDir,
                         int variant, int phase)
        {
            // A cast arriving for a downed hero is refused here as well as at queue time, so
            // nothing plays over the death pose.
            if (dead) return;
            int fx = Ghosts.OthersFx;

            // Replay their actual ability on the ghost when full effects are on;
            // otherwise fall back to the approximate cast effect.
            if (!ghostBroken &&
                ((fx == 0 && speed > 0f) ||
                 (fx == 0 && phase == 1 && ghost)))
            {
                try
                {
                    if (!ghost) ghost = Player.SpawnGhost(this);
                    if (ghost)
                    {
                        Vector3 toAim = aim - Pos;
                        toAim.y = 0f;
                        // Phase-1 holds and slot 2 do not turn the hero; only a fresh cast with a
                        // target more than 0.1 m away does.
                        if (toAim.sqrMagnitude > 0.01f && phase == 0 && slot != 2)
                        {
                            faceRot = Quaternion.LookRotation(toAim);
                            faceUntil = Time.unscaledTime + 0.45f;
                        }
                        // A held phase-1 state ends here even if the ghost refused it, because it
                        // must never fall through to the approximate effect.
                        if (ghost.GhostCast(slot, aim, ex, speed, dashDir, variant, phase, level)
                            || phase == 1)
                            return;
                    }
                }
                catch (Exception e) { GhostFailed(e); }
            }

            // With no ghost, a phase-1 state has nothing to show; fx 2 still plays the pose but
            // skips the particles.
            if (phase == 1) return; // held states are visible only on the short ghost
            CastFx(slot, aim, fx != 2);
        }

        private bool ghostBroken;

        private float swingSide = 1f;

        // Their pet, trailing their replayed hero.
        private PetFollower pet;
        private int petCode;

        public void SetPet(int code)
        {
            // Nothing to do when the code is unchanged and either no pet is wanted, one already
            // exists, or pets are hidden, so a repeated echo does not respawn it.
            if (code == petCode && (code == 0 || pet || !Ghosts.OthersPets)) return;
            petCode = code;
            if (pet) Destroy(pet.gameObject);
            // The pet may be given a null ghost here; TickPets rebinds its owner once the ghost
            // exists.
            pet = code > 0 && Ghosts.OthersPets ? PetFollower.Spawn(code, ghost, this) : null;
        }

        // Their Pip, walking with their hero's replayed ghost like a local owner's.
        private Companion pip;

        void OnDestroy()
        {
            if (pet) Destroy(pet.gameObject);
            if (pip) Destroy(pip.gameObject);
        }

        private void TickPets()
        {
            // Hiding other heroes' pets removes both the pet and Pip each frame; petCode is kept
            // so they return when the setting is turned back on.
            if (!Ghosts.OthersPets)
            {
                if (pet) { Destroy(pet.gameObject); pet = null; }
                if (pip) { Destroy(pip.gameObject); pip = null; }
                return;
            }

            // Their pet, trailing their replayed ghost like other players' pets
            if (!pet && petCode > 0) pet = PetFollower.Spawn(petCode, ghost, this);
            if (pet && pet.owner != ghost) pet.owner = ghost;

            // Pip is a design, not a Pet - visible to everyone when they carry one.
            bool wanted = Loadout != null && Loadout.Length > 24 && (Loadout[24] & 1) != 0;
            // Pip needs a live ghost to follow, so it waits until one has been spawned.
            if (wanted && ghost && !pip) pip = Companion.SpawnFor(ghost);
            else if (!wanted && pip) { Destroy(pip.gameObject); pip = null; }
            if (pip && ghost && pip.owner != ghost) pip.owner = ghost;
        }

        public static RemotePlayer Spawn(string id, string name, PlayerClass c, int lv, Vector3 at)
        {
            var go = new GameObject("Remote " + name);
            go.transform.position = at;

            var r = go.AddComponent<RemotePlayer>();
            r.id = id;
            r.heroName = name;
            r.level = lv;
            r.cls = c;
            // Any class not listed falls back to the Ranger kit.
            r.kit = c == PlayerClass.Awakened ? (ClassKit)new AwakenedKit()
                  : c == PlayerClass.Soulreaper ? (ClassKit)new SoulreaperKit()
                  : c == PlayerClass.Taoist ? new TaoistKit()
                  : c == PlayerClass.Duelist ? new DuelistKit()
                  : c == PlayerClass.Warrior ? (ClassKit)new WarriorKit() : new RangerKit();
            r.kit.Init();
            r.ClassColor = r.kit.TrailColor;

            var vis = new GameObject("Visual");
            vis.transform.SetParent(go.transform, false);
            vis.AddComponent<PixelSnap>().anchor = go.transform;
            r.visual = vis.transform;

            var look = r.kit.Style;
            look.weapon = r.kit.Weapon;
            look.offhand = r.kit.Offhand;
            r.rig = HumanoidRig.Build(r.visual, look);
            r.rig.idleStyle = (int)c;

            Fx.Glow(at + Vector3.up, Art.Hex("8ff3ff"), 18, 0.6f, 2.5f, 0.12f, 1.2f);
            ImpactFlash.Spawn(at + Vector3.up, r.ClassColor, 1.2f, 0.2f);
            return r;
        }

        public bool ApplyAppearance(int version, int[] words, int itemAuraCode = 0,
            SeasonWardrobe.Piece[] seasonal = null, int seasonHero = 0,
            bool authoritativeSeason = false)
        {
            // An invalid appearance is rejected before anything is touched, including the season
            // fields.
            if (!ReferenceAppearance.Valid(version, words)) return false;
            int itemAura = ItemAuraPalette17.Clean(itemAuraCode);
            SeasonProfileCosmetics.Decor newProfile = SeasonProfile;
            // A non-authoritative update keeps the current season selection and profile.
            int newSeason = authoritativeSeason
                ? SeasonWardrobe.ReadRoomSelection(cls, seasonal, out newProfile)
                : seasonSelection;
            // A dye change only counts when a season piece is selected; with selection 0 the dye
            // is not drawn.
            bool seasonChanged = seasonSelection != newSeason
                || (newSeason != 0 && SeasonProfile.dye != newProfile.dye);
            // Profile and season hero are stored even when the rig is not rebuilt, since they are
            // display-only.
            SeasonProfile = newProfile;
            if (authoritativeSeason) SeasonProfileHero = seasonHero;
            if (ReferenceAppearance.Same(appearanceWords, words) &&
                itemAura17 == itemAura && !seasonChanged) return true;
            // A failed decode returns false after the season profile was already updated, but the
            // stored words and aura remain untouched.
            if (!ReferenceAppearance.TryDecode(version, words, cls, out GearLook gear))
                return false;
            itemAura17 = itemAura;
            gear.itemAura17 = itemAura;
            appearanceWords = (int[])words.Clone();
            seasonSelection = newSeason;
            BuildRoomAppearance(gear);
            return true;
        }

        internal void ApplySeasonAppearance(SeasonWardrobe.Piece[] seasonal, int seasonHero)
        {
            int season = SeasonWardrobe.ReadRoomSelection(cls, seasonal, out SeasonProfileCosmetics.Decor newProfile);
            bool profileChanged = seasonSelection != season
                || (season != 0 && SeasonProfile.dye != newProfile.dye);
            SeasonProfile = newProfile;
            SeasonProfileHero = seasonHero;
            if (!profileChanged) return;
            seasonSelection = season;
            // Decodes the stored words as version 1 and ignores the result, so it assumes an
            // appearance was applied earlier.
            ReferenceAppearance.TryDecode(1, appearanceWords, cls, out GearLook gear);
            gear.itemAura17 = itemAura17;
            BuildRoomAppearance(gear);
        }

        private void BuildRoomAppearance(GearLook gear)
        {
            // Animation state is carried over so a rebuild mid-stride does not pop the pose.
            float move = rig ? rig.move : 0f;
            float cadence = rig ? rig.cadence : 1f;
            float aim = rig ? rig.aim : 0f;
            float draw = rig ? rig.draw : 0f;
            if (visual)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame,
                // which would otherwise draw old and new rigs together for one frame.
                visual.gameObject.SetActive(false);
                Destroy(visual.gameObject);
            }
            var vis = new GameObject("Visual");
            vis.transform.SetParent(transform, false);
            vis.AddComponent<PixelSnap>().anchor = transform;
            visual = vis.transform;
            var look = kit.Style;
            look.weapon = kit.Weapon;
            look.offhand = kit.Offhand;
            rig = HumanoidRig.Build(visual, look, gear);
            SeasonWardrobeArt.Attach(rig, cls, look.scale, seasonSelection,
                SeasonProfile.dye, true, true);
            rig.idleStyle = (int)cls;
            rig.move = move;
            rig.cadence = cadence;
            rig.aim = aim;
            rig.draw = draw;
            // A rebuilt rig must start in the dead pose if they are down, or Update would call
            // Revive on it.
            rig.deadPose = dead;
            AppearanceRevision++;
            // The ghost is bound to the old rig, so it is dropped and respawned against the new
            // one.
            DropGhost();
        }

        // ---- Snapshots come in sparsely; rendering smooths between them -------

        private struct Snap { public float t; public Vector3 p, v; public float yaw; public int an; }
        private readonly List<Snap> buf = new List<Snap>();
        private float delay = 0.1f;

        public void Push(float x, float z, float vx, float vz, float yaw, int an,
                         int hpv, int mh, int lv, float stamp = -1f, float dly = 0.1f)
        {
            float now = Time.unscaledTime;
            heardAt = now;
            var s = new Snap { t = now, p = new Vector3(x, 0, z), v = new Vector3(vx, 0, vz), yaw = yaw, an = an };

            // New room, new place - do not interpolate across the whole map
            if (buf.Count > 0 && (s.p - buf[buf.Count - 1].p).sqrMagnitude > 20f * 20f)
            {
                buf.Clear();
                stamped = false;
                casts.Clear();
            }

            bool keep = true;
            if (stamp > 0f)
            {
                // Their simulation's own clock, so the spacing holds exactly.
                if (!stamped) { buf.Clear(); stamped = true; }
                // Stamps at or before the last one are late or duplicate and are not buffered, but
                // their hp and flags still apply.
                if (buf.Count > 0 && stamp <= buf[buf.Count - 1].t) keep = false; // reordered
                s.t = stamp;
                // The sender's chosen delay only takes effect with stamped ticks; plain ticks
                // reset it to 0.1 s.
                delay = dly;
            }
            else if (stamped)
            {
                // An older client's plain tick moving a ghost that is owed
                // stamped ticks would make it stutter - the two clocks run at
                // different rates and never agree. Never mix the two; an old
                // client rejoins the stream as a whole unit.
                keep = buf.Count == 0;
            }
            else
            {
                // Arrival times are forced at least 10 ms apart so two packets arriving together
                // never form a zero-length span.
                if (buf.Count > 0) s.t = Mathf.Max(now, buf[buf.Count - 1].t + 0.01f);
                delay = 0.1f;
            }
            if (keep)
            {
                buf.Add(s);
                // At most 24 snapshots are kept; the oldest is dropped first.
                if (buf.Count > 24) buf.RemoveAt(0);
            }

            // A zero max hp means the tick carries no health, so the old values stay.
            if (mh > 0) { hp = hpv; maxHp = mh; }
            if (lv > 0) level = lv;
            // Bit 1 is dead, bit 2 dashing, bit 8 safe.
            dead = (an & 1) != 0;
            safe = (an & 8) != 0;
        }

        // Their clock, carried in each tick so the spacing is exact rather than
        // guessed from when the packets happened to arrive.
        private bool stamped;

        void Update()
        {
            long g = 0;
            try { UpdateInner(); } finally { QaProf.Add(QaProf.S.RemoteHero, g); }
        }

        void UpdateInner()
        {
            float now = Time.unscaledTime;
            float udt = Time.unscaledDeltaTime;
            // Rendering runs delay seconds behind the newest data so there is usually a pair of
            // snapshots around the render time.
            float at = now - delay;

            if (!tipped && Player.I && (Player.I.Pos - Pos).sqrMagnitude < 20f * 20f)
            {
                tipped = true;
                Hud.Tip("sharedworld", "A shared world",
                    "Monsters, the Colossus, rifts and world events are the same for "
                    + "every hero on this map - and you see their real skills and "
                    + "pets. Too heavy? Settings > Graphics > Other heroes.",
                    "8ff3ff");
            }

            // ---- Interpolate along their actual floor path (never the model) -----
            Vector3 render = transform.position;
            Vector3 p = render, v = Vector3.zero;
            float yaw = transform.eulerAngles.y;
            int an = 0;
            float queriedAngleSpeed = 0f;
            bool reset = false;

            if (buf.Count > 0)
            {
                while (buf.Count >= 3 && buf[1].t <= at) buf.RemoveAt(0);
                Snap last = buf[buf.Count - 1];

                if (at >= last.t)
                {
                    // Ran ahead of the stream (dropout): dead-reckon with a short
                    // clamped horizon so a late packet does not shove them sideways.
                    bool dashing = (last.an & 2) != 0;
                    // A dash is extrapolated only 0.05 s and up to 2 m; walking gets 0.2 s and up
                    // to 1.6 m.
                    float horizon = dashing ? 0.05f : 0.2f;
                    float e = Mathf.Min(horizon, at - last.t);
                    p = last.p + Vector3.ClampMagnitude(last.v * e, dashing ? 2f : 1.6f);
                    yaw = last.yaw;
                    an = last.an;
                    queriedAngleSpeed = last.v.magnitude;
                    // Past the horizon velocity is zeroed so the renderer stops drifting instead
                    // of sliding on.
                    if (at - last.t < horizon) v = last.v;
                }
                else if (at <= buf[0].t)
                {
                    p = buf[0].p;
                    yaw = buf[0].yaw;
                    an = buf[0].an;
                    var first = buf[0];
                    queriedAngleSpeed = first.v.magnitude;
                }
                else
                {
                    int seg = buf.Count - 1;
                    while (seg > 0 && buf[seg - 1].t > at) seg--;
                    Snap prev = buf[seg - 1], next = buf[seg];
                    float span = next.t - prev.t;
                    float u = span > 0.0001f ? Mathf.Clamp01((at - prev.t) / span) : 1f;
                    Vector3 span3 = next.p - prev.p;
                    // A segment over 4 m that implies more than 50 m/s is a teleport: the hero
                    // jumps at its end instead of gliding across it.
                    reset = span > 0.0001f && span3.sqrMagnitude > 16f
                        && span3.sqrMagnitude > 2500f * span * span;
                    p = reset ? (at >= next.t - 0.01f ? next.p : prev.p)
                              : Vector3.Lerp(prev.p, next.p, u);
                    yaw = Mathf.LerpAngle(prev.yaw, next.yaw, u);
                    an = u < 0.5f ? prev.an : next.an;
                    queriedAngleSpeed = Mathf.Max(prev.v.magnitude, next.v.magnitude);
                    if (!reset && span > 0.0001f) v = span3 / span;
                }
            }

            // Per-frame velocity steps above 1.5 times the fastest known speed (at least 12.8 m/s)
            // plus 2 cm are dropped; at 60 fps that allows about 0.34 m.
            float softCap = Mathf.Max(queriedAngleSpeed, 12.8f) * udt * 1.5f + 0.02f;
            Vector3 step = v * udt;
            if (step.sqrMagnitude > softCap * softCap) step = Vector3.zero;
            float gap = (p - render).sqrMagnitude;
            // Gaps over 6 m, or over 2 m after a teleport, are snapped rather than smoothed.
            bool snapped = gap > 6f * 6f || (reset && gap > 2f * 2f);
            if (snapped)
            {
                render = p;
            }
            else
            {
                // Exponential chase is frame-rate independent; at 60 fps about 23% of the gap
                // closes per frame.
                render = Vector3.Lerp(render + step, p, 1f - Mathf.Exp(-16f * udt));
            }
            transform.position = render;
            // Briefly faces the cast target instead of the streamed yaw so the attack reads in its
            // direction.
            Quaternion targetYaw = now < faceUntil ? faceRot : Quaternion.Euler(0f, yaw, 0f);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetYaw,
                1f - Mathf.Exp(-20f * udt));

            if (!rig) return;

            // Death translates to the rig - the visual root has no authority, so
            // anything else parked on it would be discarded.
            if (dead && !rig.deadPose) rig.deadPose = true;
            else if (!dead && rig.deadPose) rig.Revive();

            // Speed and gait are derived from accepted render travel. A snap does
            // not feed a velocity of thousands of metres per second into the pose.
            float drawn = (render - drawnPrev).sqrMagnitude;
            float speedWas = speedS;
            // Travel from a snap or over 6 m in a frame counts as zero speed, so the gait never
            // sees teleport velocity.
            float rawSpeed = udt > 0 && !snapped && drawn < 6f * 6f ? Mathf.Sqrt(drawn) / udt : 0f;
            drawnPrev = render;

            // Smoothed speed is capped at 30 m/s.
            speedS = Mathf.Lerp(speedS, Mathf.Min(rawSpeed, 30f), 1f - Mathf.Exp(-12f * udt));

            if (AnimClock.Legacy)
            {
                float top = 7f;
                rig.move = dead ? 0f : Mathf.Clamp01(speedS / top);
                rig.cadence = speedS > 0.5f ? Mathf.Max(1f, speedS / top) : 1f;
            }
            else BodyLanguage(rawSpeed, speedWas, udt);

            DashLook((an & 2) != 0 && !dead, udt);

            if (aimT > 0)
            {
                aimT -= udt;
                rig.aim = 1f;
                // Draw rises from 0 to 1 over the 0.3 s aim window.
                rig.draw = 1f - aimT / 0.3f;
            }
            else if (rig.aim > 0)
            {
                rig.aim = Mathf.MoveTowards(rig.aim, 0, udt * 5f);
            }

            if (bubbleT > 0) bubbleT -= Time.deltaTime;

            // Play their delayed abilities when their stamped time arrives.
            while (casts.Count > 0 && casts[0].due <= now) RunCast(0);

            // Invisible stand-in so their enemies can target them; refreshed
            // by Player.GhostTick itself, and left alone while they are dead.
            if (!ghost && !ghostBroken && rig)
            {
                try { ghost = Player.SpawnGhost(this); }
                catch (Exception e) { GhostFailed(e); }
            }
            // The ghost follows the death flag every frame but is not ticked while dead.
            if (ghost) ghost.dead = dead;
            long g = 0; // QaProf: the ghost tick is its own sample
            // The ghost is only simulated when full effects are on.
            if (ghost && !dead && Ghosts.OthersFx == 0)
            {
                try { ghost.GhostTick(Time.deltaTime); }
                catch (Exception e) { GhostFailed(e); }
            }
            QaProf.Add(QaProf.S.Ghost, g);

            TickPets();
        }

        private void BodyLanguage(float drawn, float speedWas, float udt)
        {
            // The ground gait is the same regardless of class - only how it is
            // carried (the lean they move in) differs.
            const float top = 6.4f;
            bool sliding = dead || dashShown;
            rig.move = sliding ? 0f : Mathf.Clamp01(speedS / top);
            rig.cadence = speedS > 0.5f ? Mathf.Max(1f, speedS / top) : 1f;
            rig.Travel(sliding ? 0f : Mathf.Min(drawn, 30f) * udt);

            // Outside a dash they lean into their movement in proportion to speed.
            if (!dashShown) rig.lean = Mathf.Clamp01(speedS / (top * 1.4f)) * 0.22f;

            if (udt > 0)
            {
                // Acceleration is scaled so 60 m/s² of speed change reads as full lean.
                rig.accel = Mathf.Lerp(rig.accel, Mathf.Clamp((speedS - speedWas) / udt / 60f, -1f, 1f),
                    1f - Mathf.Exp(-12f * udt));
                // THEIR facing, not their velocity: face follows the aim, so a
                // side-step or backpedal turns them. Frozen mid-ability, so the
                // model does not spin about a point that is no longer the heading,
                // and so judged against their actual axis (it wraps at +/-180).
                float yawNow = transform.eulerAngles.y;
                // Turn is in degrees per second over 400; DeltaAngle keeps a wrap past 180 from
                // reading as a spin.
                float turn = Time.unscaledTime < faceUntil ? 0f
                             : Mathf.DeltaAngle(lastYaw, yawNow) / udt / 400f;
                // The first frame only records the yaw, so a spawn facing does not read as a turn.
                if (yawSet)
                    rig.turn = Mathf.Lerp(rig.turn, Mathf.Clamp(turn, -1f, 1f),
                        1f - Mathf.Exp(-10f * udt));
                lastYaw = yawNow;
                yawSet = true;
            }
            if (landT > 0)
            {
                landT -= udt;
                rig.squash = Mathf.Clamp01(landT / 0.12f);
            }
        }

        // The same dash body language for a remote hero, driven off the wire.
        private float dashT, ghostT;
        private bool dashShown;

        private void DashLook(bool on, float udt)
        {
            if (on && !dashShown)
            {
                dashShown = true;
                dashT = 0f;
                ghostT = 0f;
                Fx.Dust(Pos, 5, 2.5f, Game.CurrentMapDust);
            }
            else if (!on && dashShown)
            {
                dashShown = false;
                rig.lean = 0f;
                rig.dashP = -1f;
                // Omnidash classes get a 0.12 s landing squash; blink classes and the legacy clock
                // do not.
                if (!AnimClock.Legacy && !BlinkClass) landT = 0.12f; // omnidash: see Player.Begin
                Fx.Dust(Pos, 6, 2.5f, Game.CurrentMapDust);
            }
            if (!dashShown) return;

            dashT += udt;
            rig.lean = 1f;
            rig.aim = 0f; // nothing else shows while the body is in flight
            if (AnimClock.Legacy)
                rig.dashP = Mathf.Clamp01(dashT / 0.24f);
            else
                // A true blink is the version without footfalls; an omnidash
                // reads as a held lean with feet down.
                rig.dashP = BlinkClass ? -1f : Mathf.Clamp01(dashT / DashTime);
            // An afterimage every 40 ms while the dash is shown.
            if ((ghostT -= udt) <= 0f && visual)
            {
                ghostT = 0.04f;
                Afterimage.Spawn(visual, ClassColor, 0.26f);
            }
        }

        // Blink classes (Duelist, Taoist, Awakened) show no footfalls; the
        // others keep the held-lean dash.
        private bool BlinkClass => cls == PlayerClass.Duelist || cls == PlayerClass.Taoist
                                   || cls == PlayerClass.Awakened;
        private float DashTime => cls == PlayerClass.Warrior ? 0.3f
                                : cls == PlayerClass.Soulreaper ? 0.21f : 0.2f;

        // Their cast, as an attack: arms up, a slash or a gather and send,
        // angled the way they are facing. They commit to it for a moment, so
        // they cannot be seen losing it the instant the packet stops.
        private Quaternion faceRot;
        private float faceUntil;
        public void CastFx(int slot, Vector3 aim, bool fx = true)
        {
            if (dead) return;
            Vector3 from = Pos + Vector3.up * 1.1f;
            Vector3 to = aim + Vector3.up * 0.8f;

            Vector3 toAim = aim - Pos;
            toAim.y = 0f;
            if (toAim.sqrMagnitude > 0.01f)
            {
                faceRot = Quaternion.LookRotation(toAim);
                faceUntil = Time.unscaledTime + 0.35f;
            }
            // Slot 5 always uses gold instead of the class colour.
            Color col = slot == 5 ? Art.Hex("ffd34a") : ClassColor;

            bool close = cls == PlayerClass.Warrior || cls == PlayerClass.Duelist
                      || cls == PlayerClass.Soulreaper || cls == PlayerClass.Awakened;
            if (rig && slot != 2)
            {
                if (cls == PlayerClass.Ranger) aimT = 0.3f;
                else if (slot == 5) rig.Play(Pose.Raise, 0.5f, 1f, -1f);
                else if (cls == PlayerClass.Taoist) rig.Play(Pose.Cast, 0.35f, 1f, -1f);
                else if (cls == PlayerClass.Warrior)
                {
                    swingSide = -swingSide;
                    rig.Play(slot == 1 ? Pose.Throw : slot == 0 ? Pose.Slash : Pose.Overhead,
                    slot == 0 ? 0.28f : 0.4f, swingSide, -1f);
                }
                else
                {
                    swingSide = -swingSide;
                    rig.Play(slot == 1 ? Pose.Thrust : slot == 0 ? Pose.Slash : Pose.Overhead,
                    slot == 0 ? 0.22f : 0.3f, swingSide, -1f);
                }
            }

            if (!fx) return;

            // Melee classes show a sweep for slots 0 and 1; others draw a trail when the target is
            // over 2.5 m away, otherwise a ring.
            if (close && (slot == 0 || slot == 1) && toAim.sqrMagnitude > 0.01f)
            {
                Vector3 fwd = toAim.normalized;
                // Native sweep; basic swing alternates & keeps its own
                // magnitude (Warrior longer than Duelist) while the specials
                // overlay a bigger steady gesture, not matching a thin slash.
                SlashFx.Spawn(Pos + fwd * 0.3f, fwd,
                    cls == PlayerClass.Warrior ? 2.2f : cls == PlayerClass.Soulreaper ? 2.8f
                    : cls == PlayerClass.Awakened ? 2.3f : 1.8f,
                    slot == 1 ? 70f : 120f, col, swingSide, 0.12f, 1f, slot == 1 ? 70f : 0f);
            }
            else if (toAim.magnitude > 2.5f && slot != 2)
            {
                // About 1.5 sparks per metre, between 4 and 20: a 10 m cast gives 15.
                int n = Mathf.Clamp(Mathf.RoundToInt(toAim.magnitude * 1.5f), 4, 20);
                for (int i = 0; i <= n; i++)
                    Fx.Magic(Vector3.Lerp(from, to, i / (float)n), col, 1, 0.04f, 0.3f, 0.1f);
                ImpactFlash.Spawn(to, col, 0.8f, 0.1f);
            }
            else Fx.Ring(Pos, col, 0.3f, 12, 5f, false, 0.1f);

            if (slot == 5)
            {
                ImpactFlash.Spawn(Pos + Vector3.up, col, 2.4f, 0.25f);
                Fx.Ring(Pos, col, 0.6f, 26, 7f, false, 0.16f);
            }
            if (slot == 2) Fx.Dust(Pos, 6, 2.5f, Game.CurrentMapDust);
        }

        public void Say(string text)
        {
            bubble = text;
            bubbleT = 5f;
        }

        /// <summary>They left - melt out, like a blink away.</summary>
        public void Vanish()
        {
            Fx.Glow(Pos + Vector3.up, Art.Hex("8ff3ff"), 18, 0.6f, 2.5f, 0.12f, 1.2f);
            ImpactFlash.Spawn(Pos + Vector3.up, ClassColor, 1.2f, 0.2f);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
