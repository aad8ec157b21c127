/*
 * Runs a single shadow-rift encounter at a time, held in the static Current. The static Tick
 * counts down and calls Open, which places a rift in a random zone whose minLvl differs from
 * maxLvl. Each frame Update animates the portal; on the running copy it starts up to three waves
 * once a hero is within 17 units, offers a boon after each cleared wave, and calls Complete after
 * the third to grant loot and XP. In a shared room the runner broadcasts "rw", "rc" and "rx"
 * through Net.RiftEvent; other clients hold a replica made by OnNetOpen, which follows those
 * events in OnNetEvent and which the host takes over if the runner leaves. Regular waves come from
 * PlanWave, which mixes a fixed Riven order with a weighted regional pool and places each foe at a
 * formation post. Daily waves are reseeded from a server seed, and the run is timed and submitted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>A monster portal that drops into a random zone every few minutes.
    /// Walk into it, survive 3 corrupted waves, earn blessings + a reward chest.</summary>
    public class Rift : MonoBehaviour
    {
        /// <summary>
        /// A foe counts as fighting when it is alive and engaged. For a puppet copy, NetEngaged
        /// must also have been refreshed within the last 6 seconds of NetAge. Update uses this to
        /// hold idleT at zero, and StartDaily uses it to refuse leaving a rift that is still being
        /// waged.
        /// </summary>
        static readonly System.Predicate<Enemy> Fighting = e =>
            e && !e.dead && (e.puppet ? e.NetEngaged && e.NetAge < 6f : e.Engaged);
        /// <summary>Time until the next rift opens; in a shared room only the host opens them.</summary>
        static float nextT = 60f;
        /// <summary>
        /// runnerId is the client id whose events a replica follows. lastNear is the Time.time when
        /// the local hero was last within 17 units; it starts at -999 so Participated is false
        /// until the hero actually comes close.
        /// </summary>
        public string runnerId = ""; float lastNear = -999f;
        /// <summary>
        /// life drains every frame. An unopened rift (wave 0) closes when it reaches 0, and a
        /// replica removes itself below -120. A waveDelay of -1 means no countdown to the next wave
        /// is running.
        /// </summary>
        float life = 210f, waveDelay = -1f;
        /// <summary>
        /// Holds the foes this client spawned through Join; Update prunes dead ones each frame. The
        /// runner treats a wave as cleared only when this list is empty and no delayed spawns
        /// remain.
        /// </summary>
        readonly List<Enemy> alive = new List<Enemy>();
        public bool replica;       // someone else's rift, tracking her declarations
        /// <summary>
        /// A replica recounts corrupted foes within 45 units every 0.5 seconds and keeps the result
        /// in replicaAlive, which is what Alive reports for it.
        /// </summary>
        float aliveT; int replicaAlive;
        /// <summary>
        /// Position of the room's shared rift. AtRoomRift matches any rift within 4 units of it (16
        /// squared).
        /// </summary>
        static Vector3 roomAt; static bool roomAtKnown = false;
        /// <summary>
        /// OnNetOpen consumes this flag. OnRoomSettled acts only if it is still set, meaning no
        /// open arrived after the welcome.
        /// </summary>
        static bool awaitRo = false; // true from a room welcome until the room settles
        /// <summary>
        /// endedT is the unscaled time of the last local end, or -1 for none. OnNetOpen uses it to
        /// ignore a reopen at the same spot within 360 seconds.
        /// </summary>
        static float endedT = -1f; static Vector3 endedAt;
        /// <summary>
        /// Once QaSoon sets this, Tick caps the countdown at 8 seconds on every call. Nothing in
        /// this class clears it.
        /// </summary>
        static bool qaFast;
        /// <summary>
        /// A room counts as shared only while Net is connected or reconnecting and Net.RoomPv is 3
        /// or more. Otherwise every rift runs solo.
        /// </summary>
        static bool Shared => (Net.Connected || Net.Reconnecting) && Net.RoomPv >= 3;
        public static Rift Current;   // only one rift at a time
        public Zone zone;
        int wave;
        /// <summary>
        /// Keeps a wave's boon from being offered twice. Follow and the host takeover set it to the
        /// current wave, so a wave that is handed over is not offered again.
        /// </summary>
        int offeredWave; // last wave boon offered for
        /// <summary>
        /// completeT stores spin at the moment of sealing; the portal shrinks and is destroyed
        /// relative to it. idleT counts seconds with no hero near and no fighting foe.
        /// </summary>
        float spin, completeT, idleT;
        Transform portal, shardRing; Light glow;
        /// <summary>
        /// Once the Executioner has been announced, execSeen stops SpotRiven from scanning again.
        /// </summary>
        bool completed, execSeen;
        float spotT;
        public bool daily;      // daily gauntlet variant
        int dailySeed;
        /// <summary>
        /// Accumulates only while timing is set, which runs from the first daily wave until
        /// Complete. That is the time submitted to the leaderboard.
        /// </summary>
        public float dailyT;
        bool timing;
        /// <summary>
        /// Counts spawns queued through Spawner.Later that have not yet run. Without it the empty
        /// alive list would read as a cleared wave before the delayed foes exist.
        /// </summary>
        int pendingSpawns;
        /// <summary>
        /// The global Random state, saved before a daily wave is seeded and restored afterwards, so
        /// the seeding does not make later random draws repeat.
        /// </summary>
        Random.State savedRandom;
        // The Riven each wave brings, in order; the last wave is led by the Executioner
        static readonly EnemyKind[][] RivenOrder = new[]
        {
            new[] { EnemyKind.RiftMaw, EnemyKind.RiftBastion, EnemyKind.RiftMaw, EnemyKind.RiftHerald, EnemyKind.RiftMaw },
            new[] { EnemyKind.RiftBastion, EnemyKind.RiftMaw, EnemyKind.RiftHerald, EnemyKind.RiftMaw, EnemyKind.RiftBastion, EnemyKind.RiftMaw, EnemyKind.RiftHerald },
            new[] { EnemyKind.RiftExecutioner, EnemyKind.RiftMaw, EnemyKind.RiftHerald, EnemyKind.RiftBastion, EnemyKind.RiftMaw, EnemyKind.RiftBastion, EnemyKind.RiftHerald },
        };
        /// <summary>Share of a wave's foes that are Riven, read from live config, growing
        /// slowly with the rift's level and capped at 75%.</summary>
        public static float RivenShare(int level)
        {
            float baseShare = LiveConfig.F("rift.riven", 0.25f, 0f, 0.6f);
            if (baseShare <= 0f) return 0f;
            // Levels at or below 1 give the base share. Above that the share grows by
            // (level-1)/209, so a base of 0.25 becomes 0.5 at level 210. The result never exceeds
            // 0.75.
            return Mathf.Min(0.75f, baseShare * (1f + Mathf.Max(0, level - 1) / 209f));
        }
        /// <summary>Rivens in one wave; at the default share a 12-foe wave keeps 3, as before.</summary>
        public static int RivenCount(int n, int level)
        {
            float share = RivenShare(level);
            if (share <= 0f) return 0;
            // Rounds to the nearest count, keeps at least one Riven and leaves at least two
            // regional foes when n allows. At a share of 0.25, waves of 5, 7 and 9 give 1, 2 and 2
            // Riven (1.75, 2.25 and 2.75 floored). With n of 2 or less the upper bound is still 1.
            return Mathf.Clamp(Mathf.FloorToInt(n * share + 0.5f), 1, Mathf.Max(1, n - 2));
        }
        /// <summary>
        /// Lead, Front, Flank and Back come from PostOf for Riven. Line and Rear hold regional foes
        /// by archetype. The enum order indexes the six-slot posn counter in SpawnWave.
        /// </summary>
        enum Post { Lead, Front, Flank, Back, Line, Rear }
        struct Slot { public EnemyKind kind; public Post post; public bool elite; }
        /// <summary>
        /// The plan lists the Riven first, taken in order from the wave's RivenOrder row, then
        /// fills the remaining n - riven slots from the regional pool. SpawnWave places the entries
        /// in this order.
        /// </summary>
        List<Slot> PlanWave(int w, int n, int lvl)
        {
            var plan = new List<Slot>(n);
            int riven = RivenCount(n, lvl);
            // A wave 0 uses the first row, and waves past 3 reuse the last row.
            var order = RivenOrder[Mathf.Clamp(w - 1, 0, RivenOrder.Length - 1)];
            for (int i = 0; i < riven; i++)
            {
                // When the Riven count exceeds the row's length (5 or 7), the extra slots are
                // RiftMaw.
                var k = i < order.Length ? order[i] : EnemyKind.RiftMaw;
                plan.Add(new Slot { kind = k, post = PostOf(k), elite = k == EnemyKind.RiftExecutioner });
            }
            // Rebuilds the shared static pool for each plan, so its weights follow the current
            // packs and this rift's zone.
            RegionalPool(zone);
            int supports = 0, heavies = 0;
            // If a third or later wave has no Riven at all (a share of 0 from config), the first
            // regional foe becomes an elite leader at the Lead post in place of the Executioner.
            bool leadRest = w >= 3 && riven == 0;
            for (int i = 0; i < n - riven; i++)
            {
                // Indices 1, 3, 6 and 8 ask for a back-line foe. This is only a preference;
                // PickRegional drops it on its later passes.
                bool ranged = i % 5 == 1 || i % 5 == 3;
                bool elite = leadRest && i == 0;
                var kind = PickRegional(ranged && !elite, supports, heavies, out Archetype a);
                // These counters feed Allowed. In the first two passes they cap a wave at one
                // Support and two Slam foes.
                if (a == Archetype.Support) supports++;
                if (a == Archetype.Slam) heavies++;
                plan.Add(new Slot
                {
                    kind = kind,
                    post = elite ? Post.Lead
                        : (a == Archetype.Ranged || a == Archetype.Support) ? Post.Rear : Post.Line,
                    elite = elite
                });
            }
            return plan;
        }
        /// <summary>
        /// Maps each Riven kind to its post. Kinds not listed, such as RiftMaw, take the flank.
        /// </summary>
        static Post PostOf(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.RiftExecutioner: return Post.Lead;
                case EnemyKind.RiftBastion: return Post.Front;
                case EnemyKind.RiftHerald: return Post.Back;
                default: return Post.Flank;
            }
        }
        /// <summary>The wave faces the nearest hero within 30 units of the rift, or a
        /// random direction when nobody is that close.</summary>
        float FacingAngle()
        {
            // best starts at 30 squared, so only heroes closer than 30 units are considered. The y
            // components are zeroed so height differences do not count.
            Vector3 me = transform.position; Vector3 toward = Vector3.zero; float best = 30f * 30f;
            var h = Player.I;
            if (h && !h.dead) { Vector3 d = h.Pos - me; d.y = 0f; if (d.sqrMagnitude < best) { best = d.sqrMagnitude; toward = d; } }
            // Remote heroes compete with the local one, and the closest living hero wins.
            foreach (var rp in Net.Remotes.Values)
                if (rp && !rp.dead) { Vector3 d = rp.Pos - me; d.y = 0f; if (d.sqrMagnitude < best) { best = d.sqrMagnitude; toward = d; } }
            // The angle is in radians in the XZ plane, measured from +x toward +z, matching the
            // cos/sin use in PostAt. A vector under 0.1 units (0.01 squared) falls back to a
            // random angle, covering the case where no hero was in range.
            return toward.sqrMagnitude > 0.01f ? Mathf.Atan2(toward.z, toward.x) : Random.value * Mathf.PI * 2f;
        }
        Vector3 PostAt(Post post, int nth, float face)
        {
            float ang, rad;
            // nth counts earlier slots of the same post. Even values go to one side and odd values
            // to the other, so pairs mirror across the facing line.
            float side = nth % 2 == 0 ? 1f : -1f;
            switch (post)
            {
                case Post.Lead: ang = face; rad = 1.8f; break;
                case Post.Front: ang = face + (nth == 0 ? 0f : side * 0.5f); rad = 4.3f; break;
                // Flank slots spread outward in mirrored pairs at radius 4.5: nth 0 and 1 sit at
                // face ±1.25 rad, and nth 2 and 3 at ±1.55 rad, because nth/2 is integer division.
                case Post.Flank: ang = face + side * (1.25f + 0.3f * (nth / 2)); rad = 4.5f; break;
                // Back posts sit behind the rift relative to the facing, at face + π and 3.2 units
                // out. Later ones fan ±0.6 rad from there.
                case Post.Back: ang = face + Mathf.PI + (nth == 0 ? 0f : side * 0.6f); rad = 3.2f; break;
                // Line foes scatter within ±1.1 rad of the facing at 2.4 to 4.4 units. The default
                // case (Rear) scatters ±1.3 rad behind at 2.8 to 4.5 units.
                case Post.Line: ang = face + (Random.value * 2f - 1f) * 1.1f; rad = Random.Range(2.4f, 4.4f); break;
                default: ang = face + Mathf.PI + (Random.value * 2f - 1f) * 1.3f; rad = Random.Range(2.8f, 4.5f); break;
            }
            return transform.position + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * rad;
        }
        /// <summary>The creatures the world's packs spawn, weighted double for packs inside the
        /// rift's own zone so the wave reads as the region erupting.</summary>
        static readonly List<EnemyKind> poolK = new List<EnemyKind>();
        /// <summary>
        /// poolK, poolW and poolA are parallel lists: index i holds a kind, its accumulated weight
        /// and its archetype. Being static, they are shared by all rifts and rebuilt by each
        /// RegionalPool call.
        /// </summary>
        static readonly List<float> poolW = new List<float>();
        static readonly List<Archetype> poolA = new List<Archetype>();
        /// <summary>
        /// Each appearance of a kind in a pack adds 1 to its weight, or 2 when the pack's centre
        /// lies inside the zone's radius. A kind listed by two outside packs and one inside pack
        /// therefore weighs 4. A null zone counts every pack as outside.
        /// </summary>
        static void RegionalPool(Zone zone)
        {
            poolK.Clear(); poolW.Clear(); poolA.Clear();
            foreach (var p in Spawner.Packs)
            {
                if (p == null || p.kinds == null) continue;
                bool here = zone != null && (p.center - zone.center).sqrMagnitude < zone.radius * zone.radius;
                foreach (var k in p.kinds)
                {
                    int i = poolK.IndexOf(k);
                    if (i < 0)
                    {
                        // RiftFit runs only the first time a kind is seen. Rejected kinds never
                        // enter the pool, so the three lists stay aligned.
                        if (!RiftFit(k, out Archetype a)) continue;
                        poolK.Add(k); poolW.Add(0f); poolA.Add(a);
                        i = poolK.Count - 1;
                    }
                    poolW[i] += here ? 2f : 1f;
                }
            }
        }
        /// <summary>Whether a pack kind may be drawn into a rift wave, and its archetype.</summary>
        static bool RiftFit(EnemyKind k, out Archetype a)
        {
            a = Archetype.Hop;
            switch (k)
            {
                case EnemyKind.Shard:
                case EnemyKind.Vagrant:
                case EnemyKind.Spiderling:
                case EnemyKind.Totem:
                case EnemyKind.BoundTwin:
                case EnemyKind.Glintmagpie:
                case EnemyKind.HiveDrone:
                case EnemyKind.SwarmColossus:
                case EnemyKind.ResinAssembler:
                case EnemyKind.ResinGolem:
                case EnemyKind.RoyalHornet:
                    return false;
                case EnemyKind.Slime:
                    if (World.Map != MapId.LumenVale) return false;
                    break;
                // These kinds break out explicitly, so they skip the IsLodeKind and Riven
                // exclusion applied in the default branch.
                case EnemyKind.Lodehound:
                case EnemyKind.Hookwright:
                case EnemyKind.Ironshoal:
                case EnemyKind.PolarRam:
                case EnemyKind.Counterpoise:
                case EnemyKind.Scrapgnaw:
                    break;
                default:
                    if (Enemy.IsLodeKind(k) || IsRiven(k)) return false;
                    break;
            }
            var def = Enemy.Def(k); a = def.arch;
            return a != Archetype.Totem && a != Archetype.Flee;
        }
        /// <summary>
        /// Draws up to three passes, each looser than the last. Pass 0 enforces the archetype caps
        /// and the front/back match, pass 1 keeps only the caps, and pass 2 allows any pooled kind.
        /// The weighted draw subtracts weights from r in pool order: with weights 2, 1, 1 and r =
        /// 2.5, the first leaves 0.5 and the second leaves -0.5, so the second is picked.
        /// </summary>
        static EnemyKind PickRegional(bool back, int supports, int heavies, out Archetype arch)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                float total = 0;
                for (int i = 0; i < poolK.Count; i++) if (Allowed(poolA[i], pass, back, supports, heavies)) total += poolW[i];
                if (total <= 0f) continue;
                float r = Random.value * total;
                int pick = -1;
                for (int i = 0; i < poolK.Count; i++)
                {
                    if (!Allowed(poolA[i], pass, back, supports, heavies)) continue;
                    // pick is set before subtracting, so if float rounding leaves r slightly above
                    // zero the last allowed entry is still chosen.
                    pick = i;
                    if ((r -= poolW[i]) <= 0f) break;
                }
                if (pick >= 0) { arch = poolA[pick]; return poolK[pick]; }
            }
            // Reached only when the pool is empty after all three passes. It falls back to the
            // daily roster.
            var k = DailyKind(); arch = Enemy.Def(k).arch; return k;
        }
        static bool Allowed(Archetype a, int pass, bool back, int supports, int heavies)
        {
            // Example: for a back request, a Slam foe fails pass 0 because it is neither Ranged
            // nor Support. It passes pass 1 while fewer than two heavies are planned.
            if (pass >= 2) return true;
            if (a == Archetype.Support && supports >= 1) return false;
            if (a == Archetype.Slam && heavies >= 2) return false;
            return pass >= 1 || ((a == Archetype.Ranged || a == Archetype.Support) == back);
        }
        static void RivenTip() => Hud.Tip("riven", "The Riven",
            "Creatures born of the rift fight beside the region's own monsters: "
            + "Bastions hold the front behind their shields, Maws flank you and Heralds pull you in from the back. "
            + "A Rift Executioner leads the last wave.", "c080ff");

        /// <summary>A replica names the Riven the first time they show up near it.</summary>
        void SpotRiven(float dt)
        {
            // Scans twice a second, stopping for good once the Executioner has been seen.
            if (execSeen) return;
            spotT -= dt;
            if (spotT > 0f) return;
            spotT = 0.5f;
            Vector3 me = transform.position;
            bool riven = false;
            foreach (var e in Enemy.Active)
            {
                // Only living Riven within 45 units count. The tip is raised once per scan that
                // finds any Riven.
                if (!e || e.dead || !IsRiven(e.kind) || (e.Pos - me).sqrMagnitude > 45f * 45f) continue;
                if (!riven) { riven = true; RivenTip(); }
                if (e.kind == EnemyKind.RiftExecutioner)
                {
                    execSeen = true;
                    Hud.EventBanner("n_exec", "RIFT EXECUTIONER", "The last wave's leader is here - bring it down!", Art.Hex("c080ff"));
                    Hud.Log("The Rift Executioner leads the last wave!", Art.Hex("c080ff"));
                    break;
                }
            }
        }
        /// <summary>Did this client actually fight in the rift's last moments? The wave
        /// boons and the rewards ride only on that.</summary>
        bool Participated
        {
            get
            {
                // Daily and solo rifts always count as participated. In a shared room the local
                // hero must have been within 17 units in the last 60 seconds, or be alive within
                // 25 units now.
                if (daily || !Shared) return true;
                var me = Player.I;
                return Time.time - lastNear < 60f || (me && !me.dead && (me.Pos - transform.position).magnitude < 25f);
            }
        }
        /// <summary>Any other hero within reach of the rift right now?</summary>
        bool AnyHeroNear(float r)
        {
            // Checks only Net.Remotes, so the local hero is left for callers to check separately.
            foreach (var rp in Net.Remotes.Values) if (rp && !rp.dead && (rp.Pos - transform.position).magnitude < r) return true;
            return false;
        }
        static bool AtRoomRift(Rift rf) => roomAtKnown && rf && (rf.transform.position - roomAt).sqrMagnitude < 16f;
        // ---- shared rift: the declarer runs it, every other client follows it as a replica ----
        public static void OnNetOpen(Vector3 pos, int zoneIndex, string runner)
        {
            // mine is true only when this open answers a pending room welcome. The flag is
            // consumed here either way.
            bool mine = awaitRo; roomAt = pos; roomAtKnown = true; awaitRo = false;
            // After joining a room, a reopen within 4 units of a rift that ended here less than
            // 360 unscaled seconds ago is ignored.
            if (mine && !Current && endedT >= 0f && Time.unscaledTime - endedT < 360f
                && (pos - endedAt).sqrMagnitude < 16f)
                return;  // the rift I just watched wind down
            bool own = runner == Net.MyId || Net.WasMine(runner);
            if (own && Current && !Current.daily && !Current.replica && !Current.completed && AtRoomRift(Current)) return;
            if (Current && (Current.daily || (!Current.replica && Current.wave >= 1)))
            {
                // A local rift with waves under way is kept. If it is the room's rift and someone
                // else runs it, it becomes a replica following that runner.
                if (!Current.daily && !Current.completed && !own && AtRoomRift(Current)) Current.Follow(runner);
                return; // a daily gauntlet or a rift already under way isn't overruled
            }
            // Otherwise any unstarted local rift or existing replica is replaced by a replica of
            // the announced one.
            if (Current) Destroy(Current.gameObject);
            // An out-of-range zone index falls back to the zone at the position. With no zone at
            // all, nothing is built.
            Zone z = zoneIndex >= 0 && zoneIndex < World.Zones.Count ? World.Zones[zoneIndex] : World.ZoneAt(pos);
            if (z == null) return;
            var go = new GameObject("Rift") { transform = { position = pos } };
            var r = go.AddComponent<Rift>(); r.zone = z; r.replica = true; r.runnerId = r.runnerId = runner ?? ""; r.Build(); Current = r;
            Announce(z);
        }
        void Follow(string runner)
        {
            // Clears the tracking list without destroying the foes in it. Setting offeredWave to
            // the current wave keeps the boon path in Update from firing for a wave this client no
            // longer runs.
            replica = true; runnerId = runner ?? "";
            alive.Clear(); waveDelay = -1f; offeredWave = wave;
            // Gives the replica at least 90 seconds, plus the 120-second grace in ReplicaTick,
            // before it removes itself.
            life = Mathf.Max(life, 90f);
        }
        /// <summary>My own running rift becomes a replica that follows my own id.</summary>
        public static void OnStaleWorld()
        {
            if (Current && !Current.daily && !Current.replica && !Current.completed)
                Current.Follow(Net.MyId ?? "");
        }
        public static void OnRoomWelcome() => awaitRo = true;
        public static void OnRoomSettled()
        {
            // Acts only when no open arrived since the welcome. In that case a replica still
            // following one of my earlier ids is stale and is dropped.
            if (!awaitRo) return; awaitRo = false;
            if (Current && !Current.daily && Current.replica && Net.WasMine(Current.runnerId)) { Destroy(Current.gameObject); Current = null; }
        }
        public static void QaSoon() => qaFast = true;
        /// <summary>My solo local rift may be quietly replaced by a join; a declared,
        /// shared one is never removed underneath its room.</summary>
        public static void DropLocal()
        {
            if (Current && !Current.daily && !Current.replica && Current.wave == 0)
            {
                // Restarts the countdown at 60 so a new rift can open soon after the drop.
                Destroy(Current.gameObject); Current = null; nextT = 60f;
            }
        }
        public static void OnNetEvent(string what, int n, string from)
        {
            var r = Current;
            if (!r || r.daily || r.completed) return;
            // An event from another client makes a local rift follow it, but only if this is the
            // room's rift; a replica simply switches to the new runner. Events from ids Net counts
            // as mine skip this step.
            if (!string.IsNullOrEmpty(from) && from != Net.MyId && !Net.WasMine(from))
            {
                if (!r.replica)
                {
                    if (!AtRoomRift(r)) return; // someone else's rift, not mine
                    r.Follow(from);
                }
                else r.runnerId = from; // the rift's runner changed
            }
            if (!r.replica) return;
            if (what == "rw")
            {
                // any wave is the rift still being alive
                r.life = Mathf.Max(r.life, 90f);
                // Announcements with a wave number at or below the current one are ignored, so
                // repeats or out-of-order messages do not replay banners or boons.
                if (n <= r.wave) return;  // stale / duplicate announcement
                // A higher wave number means the previous wave was finished. Its boon goes to a
                // participant before the wave counter advances.
                if (r.wave >= 1 && r.Participated) Boons.Offer(); // the wave I finished
                r.wave = n;
                Hud.EventBanner("n_rift", "WAVE " + n + " / 3", "Corrupted creatures pour out of the rift!", Art.Hex("c080ff"));
                Sfx.PlayAt("roar", r.transform.position, 0.5f, 0.08f);
                return;
            }
            if (what == "rc")  // sealed by the runner
            {
                // The runner's seal. The last wave's boon is offered here, because no further "rw"
                // will arrive for it.
                if (r.wave >= 1 && r.Participated) Boons.Offer(); r.Complete(); return;
            }
            if (what == "rx")
            {
                Hud.Log("The Shadow Rift in " + r.zone.name + " closed on its own.", Art.Hex("8a6aaa"));
                // Recording the end lets OnNetOpen ignore a reopen of this same spot.
                NoteEnded(r.transform.position);
                Current = null; Destroy(r.gameObject);
            }
        }
        void ReplicaTick(float dt)
        {
            var me = Player.I;
            // Uses the same 17-unit radius as the runner, so Participated is judged alike on both
            // sides.
            if (me && !me.dead && (me.Pos - transform.position).magnitude < 17f) lastNear = Time.time;
            aliveT -= dt;
            if (aliveT <= 0f)
            {
                aliveT = 0.5f; replicaAlive = 0; float r2 = 45f * 45f;
                foreach (var e in Enemy.Active) if (e && !e.dead && e.corrupted && (e.Pos - transform.position).sqrMagnitude < r2) replicaAlive++;
            }
            // the host takes over a rift whose runner has left the room
            if (Net.IsHost && runnerId != Net.MyId && !Net.Remotes.ContainsKey(runnerId))
            {
                replica = false; runnerId = Net.MyId ?? "";
                alive.Clear(); float r2 = 45f * 45f;
                foreach (var e in Enemy.Active) if (e && !e.dead && e.corrupted && (e.Pos - transform.position).sqrMagnitude < r2) alive.Add(e);
                offeredWave = wave;
                Net.RiftEvent("rw", wave);
                return;
            }
            // A replica's life is raised only by "rw" events (to 90). After life runs past -120
            // with no announcements, the replica removes itself.
            if (life < -120f)
            { Current = null; Destroy(gameObject); }
        }
        // ---- server-time daily (the gauntlet is the same wherever she plays) ----
        public bool SharedLootObserved { get; private set; }

        public void ObserveSharedLoot()
        {
            // Set only for non-daily rifts while connected, and only when shared loot is available
            // or required. It is never cleared, and it is handed to the loot scope in Complete.
            if (daily || !(CoreSharedLoot.Available || Net.SharedLootRequired) || !Net.Connected) return;
            SharedLootObserved = true;
        }

        /// <summary>
        /// A daily run is fixed at level 8. A regular rift uses its zone's maxLvl, or 3 when it has
        /// no zone.
        /// </summary>
        public int Level => daily ? 8 : (zone?.maxLvl ?? 3);
        public int Wave => wave;
        public int Alive => replica ? replicaAlive : alive.Count;
        /// <summary>Seconds left before an untouched rift closes on its own.</summary>
        public float ClosesIn => life;
        public bool Completed => completed;
        public static bool DailyRunning => Current && Current.daily && !Current.completed;
        public static void StartDaily()
        {
            // The daily gauntlet can only be started on the LumenVale map.
            if (World.Map != MapId.LumenVale) { Hud.EventBanner("n_rift", "DAILY GAUNTLET", "Travel to Lumen Vale to take on today's gauntlet", Art.Hex("c080ff")); return; }
            var running = Current;
            if (Shared && running && !running.daily && !running.replica && !running.completed)
            {
                // a shared rift still being waged keeps her from abandoning it for the daily;
                // otherwise it is closed for the room first
                bool waging = running.wave >= 1 && (Time.time - running.lastNear < 60f || running.AnyHeroNear(25f)
                    || running.alive.Exists(Fighting));
                if (waging) { Hud.EventBanner("n_rift", "DAILY GAUNTLET", "Finish the Shadow Rift first - its waves are still coming", Art.Hex("c080ff")); return; }
                // Tells the room this rift has closed and records its end so it is not reopened.
                Net.RiftEvent("rx", 0); NoteEnded(running.transform.position);
            }
            // Destroys whatever rift is left, replica or ended, before the daily one is built.
            // Foes it spawned are not destroyed here.
            if (Current) Destroy(Current.gameObject);
            int seed = Online.DailySeed(out string when);
            var go = new GameObject("DailyRift");
            go.transform.position = new Vector3(0f, 0f, -40f);
            var r = go.AddComponent<Rift>();
            r.zone = World.ZoneAt(go.transform.position); r.daily = true; r.dailySeed = seed;
            // A life of 9999 keeps the gauntlet from closing by timeout, and Update also exempts
            // daily runs from the idle close.
            r.life = 9999f; r.Build(); Current = r;
            Hud.EventBanner("n_rift", "DAILY GAUNTLET  " + when, "Same rift for every player today - seal it as fast as you can!", Art.Hex("ffd34a"));
            Sfx.Play("roar", 0.6f, 0.08f);
        }
        public static void ResetTimer()
        {
            nextT = 60f;
            endedT = -1f;
            // Until the next open, AtRoomRift returns false for every rift.
            roomAtKnown = false;
            if (Current) Destroy(Current.gameObject);
            Current = null;
        }
        static void NoteEnded(Vector3 at) { endedAt = at; endedT = Time.unscaledTime; }

        public static void Tick(float dt)
        {
            // The countdown only runs while no rift exists and LiveConfig.Off("rift") is false.
            if (Current || LiveConfig.Off("rift")) return;
            if (Shared && !Net.IsHost) return; // in a shared room only the host opens rifts
            if (qaFast) nextT = Mathf.Min(nextT, 8f);
            nextT -= dt;
            // Because the countdown pauses while a rift exists, each new rift follows 170 seconds
            // of rift-free play after the previous one ends.
            if (nextT <= 0f) { nextT = 170f; Open(); }
        }

        static void Open()
        {
            // Only zones with a level range are eligible. With none, nothing opens and Tick waits
            // the full 170 seconds again.
            List<Zone> zones = World.Zones.FindAll(z => z.minLvl != z.maxLvl);
            if (zones.Count == 0) return;
            Zone z = zones[Random.Range(0, zones.Count)];
            Vector3 pos = z.center;
            // Tries 40 random points within radius-6 of the centre, keeping the first that is
            // unblocked and open around. If all fail, the zone centre is used.
            for (int i = 0; i < 40; i++)
            {
                Vector2 a = Random.insideUnitCircle * (z.radius - 6);
                Vector3 p = z.center + new Vector3(a.x, 0, a.y);
                if (World.Blocked(p, 3) || !WorldGen.OpenAround(p, 6)) continue;
                pos = p; break;
            }
            var go = new GameObject("Rift") { transform = { position = pos } };
            var r = go.AddComponent<Rift>(); r.zone = z; r.Build(); Current = r;
            if (Shared)
            {
                // Recording roomAt lets AtRoomRift recognise this rift when the room's events come
                // back.
                roomAt = pos; roomAtKnown = true;
                Net.RiftOpen(pos, World.Zones.IndexOf(z));
            }
            Announce(z);
        }

        static void Announce(Zone zone)
        {
            Hud.EventBanner("n_rift", "SHADOW RIFT", $"A rift has torn open in {zone.name}!", Art.Hex("c080ff"));
            Hud.Log($"A Shadow Rift opened in {zone.name} (see the map).", Art.Hex("c080ff"));
            Hud.Tip("rift", "Shadow Rift", "Walk up to the rift to open it, survive 3 waves and earn blessings and a reward chest. It closes on its own if nobody comes.", "c080ff");
            Sfx.Play("roar", 0.5f, 0.08f);
        }

        // Ring of seven tilted shard blobs around a glowing portal disc with a dark core.
        void Build()
        {
            // Checked at build as well as at Complete, so a rift built while shared loot applies
            // keeps the flag.
            ObserveSharedLoot();
            var shardMat = Art.Mat("white", Art.Hex("8a5ad0"), new Color(0.8f, 0.3f, 1.8f), 0.5f);
            shardRing = new GameObject("shards").transform; shardRing.SetParent(transform, false);
            for (int i = 0; i < 7; i++)
            {
                // Seven shards sit evenly at radius 3.2. Their heights cycle 1.1, 1.45 and 1.8
                // with i % 3.
                float a = i * Mathf.PI * 2f / 7f;
                var piece = new MeshBuilder(); piece.Blob(Vector3.zero, new Vector3(0.35f, 1.1f + (i % 3) * 0.35f, 0.35f), 600 + i, 0.15f, false);
                var sObj = Art.MeshObject("shard", piece.Build("shard"), shardMat, shardRing, new Vector3(Mathf.Cos(a) * 3.2f, 0.9f, Mathf.Sin(a) * 3.2f), true);
                sObj.transform.localRotation = Quaternion.Euler(Random.Range(-15f, 15f), 0, Random.Range(-15f, 15f));
                Art.AddOutline(sObj, 0.05f);
            }
            var disc = new MeshBuilder(); disc.DiscUV(1f, 24, 0f);
            portal = Art.MeshObject("portal", disc.Build("portal"), Art.GlowMat("softdisc", new Color(1.6f, 0.6f, 2.6f, 0.9f)), transform, new Vector3(0, 2f, 0), false).transform;
            portal.localScale = new Vector3(1.6f, 1, 2.2f); portal.localRotation = Quaternion.Euler(-90, 45, 0);
            // a dark inner core over a scaled-down copy of the glow disc
            Art.MeshObject("core", disc.Build("portal2"), Art.UnlitMat("disc", new Color(0.05f, 0, 0.10f, 1f), false, false, false), portal, new Vector3(0f, 0.01f, 0), false).transform.localScale = Vector3.one * 0.6f;

            var lgo = new GameObject("glow"); lgo.transform.SetParent(transform, false); lgo.transform.localPosition = Vector3.up * 2f;
            glow = lgo.AddComponent<Light>(); glow.type = LightType.Point; glow.color = Art.Hex("b060ff"); glow.range = 12f; glow.intensity = 3f;
        }

        void Update()
        {
            float dt = Time.deltaTime; spin += dt;
            // Turns 3 degrees every 0.1 seconds, about 30 degrees a second, in visible steps.
            life -= dt; shardRing.localRotation = Quaternion.Euler(0, Mathf.Floor(spin * 10f) * 3f, 0); // stepped rotation
            // the portal shrinks to nothing once the rift is sealed
            portal.localScale = new Vector3(1.6f + Mathf.Sin(spin * 3f) * 0.15f, 1, 2.2f + Mathf.Cos(spin * 2.5f) * 0.15f)
                * (completed ? Mathf.Max(0f, 1f - (spin - completeT) * 1.5f) : 1f);
            glow.intensity = 3f + Mathf.Sin(spin * 5f) * 0.8f;
            if (Random.value < 0.6f) Fx.Magic(transform.position + Vector3.up * 0.3f, Art.Hex("c080ff"), 1, 3.5f, 1.8f, 0.1f);

            if (completed) { if (spin - completeT > 2f) Destroy(gameObject); return; }
            // Replicas only watch and count. Waves, boons and closing belong to the runner.
            if (replica) { SpotRiven(dt); ReplicaTick(dt); return; }

            alive.RemoveAll(e => !e || e.dead);
            var p = Player.I;
            if (daily)
            {
                if (timing) dailyT += dt;
                // A fallen hero fails the gauntlet. The rift and its tracked foes are destroyed
                // with no completion or time submitted.
                if (p && p.dead)
                {
                    Hud.EventBanner("n_rift", "GAUNTLET FAILED", "You fell - try again from the waystone", Art.Hex("ff5a4a"));
                    foreach (var e in alive) if (e) Destroy(e.gameObject);
                    Current = null; Destroy(gameObject); return;
                }
            }
            bool near = p && !p.dead && (p.Pos - transform.position).magnitude < 17f;
            if (near) lastNear = Time.time;
            // For regular shared rifts only, a remote hero within 17 units also counts as near.
            if (!daily && Shared && !near) near = AnyHeroNear(17f); // another hero at the rift counts too
            idleT = near || alive.Exists(Fighting) ? 0f : idleT + dt;
            // After three idle minutes with a wave started, the rift is abandoned. An untouched
            // rift instead waits for its life to run out.
            if (!daily && wave >= 1 && idleT > 180f) // abandoned MID-WAVE; a fresh, untouched rift may linger
            {
                if (Shared) { Net.RiftEvent("rx", 0); NoteEnded(transform.position); }
                Hud.Log($"The Shadow Rift in {zone.name} faded, abandoned.", Art.Hex("8a6aaa"));
                Current = null; Destroy(gameObject); return;
            }

            // A wave is cleared only when every tracked foe is gone and no delayed spawn is
            // pending.
            if (alive.Count == 0 && pendingSpawns == 0)
            {
                // The boon is offered before the third-wave check, so the last wave's boon comes
                // before Complete. offeredWave keeps it to once per wave even though this runs
                // every cleared frame.
                if (wave > offeredWave && wave >= 1 && !daily) { offeredWave = wave; if (Participated) Boons.Offer(); }
                if (wave >= 3) { Complete(); return; }
                // The first wave waits for a hero to come near. Later waves follow on their own.
                if (near || wave > 0)
                {
                    // The first wave waits 0.6 seconds and later waves wait 2 seconds. The -1
                    // sentinel rearms the delay after each spawn.
                    if (waveDelay < 0) waveDelay = wave == 0 ? 0.6f : 2f;
                    waveDelay -= dt;
                    if (waveDelay <= 0) { waveDelay = -1f; SpawnWave(); }
                }
            }
            // The timeout closes only a rift whose first wave never started.
            if (life <= 0 && wave == 0) { if (Shared && !daily) { Net.RiftEvent("rx", 0); NoteEnded(transform.position); } Hud.Log($"The Shadow Rift in {zone.name} closed on its own.", Art.Hex("8a6aaa")); Current = null; Destroy(gameObject); }
        }

        void SpawnWave()
        {
            wave++;
            int lvl = Level;
            // Regular waves hold 5, 7 and 9 foes; daily waves hold 6, 8 and 10.
            int n = daily ? 4 + wave * 2 : 3 + wave * 2;
            if (daily)
            {
                timing = true;
                // each wave's roster comes from the day's seed
                savedRandom = Random.state;
                // Seeding from the day's seed plus wave × 7919 gives every player the same roster
                // and layout for each wave that day. The saved state is restored once the wave is
                // spawned.
                Random.InitState(dailySeed + wave * 7919);
            }
            var plan = daily ? null : PlanWave(wave, n, lvl);
            bool execLed = plan != null && plan.Exists(s => s.kind == EnemyKind.RiftExecutioner);
            if (Shared && !daily)
            {
                // tell the room so its replicas follow the wave
                Net.RiftEvent("rw", wave);
            }
            Hud.EventBanner("n_rift", "WAVE " + wave + " / 3", execLed ? "The Rift Executioner leads the last wave!" : "Corrupted creatures pour out of the rift!", Art.Hex("c080ff"));
            Sfx.Play("roar", 0.5f, 0.08f); PixelCamera.Shake(0.25f);
            if (daily)
            {
                for (int i = 0; i < n; i++)
                {
                    var kind = DailyKind();
                    float a = i * Mathf.PI * 2f / n + Random.value * 0.4f;
                    var pos = transform.position + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(2f, 4.5f);
                    Fx.Glow(pos, Art.Hex("c080ff"), 12, 0.5f, 2.5f, 0.12f, 1.2f);
                    ImpactFlash.Spawn(pos + Vector3.up * 1, Art.Hex("c080ff"), 0.8f, 0.12f, false);
                    // On the third daily wave, the first foe is the elite.
                    bool last = wave == 3 && i == 0;
                    var e = Enemy.Spawn(kind, pos, lvl, last, true);
                    // Removes the foe from Enemy.ByNet and zeroes its netId, so the daily foe
                    // stays local to this client.
                    if (e.netId != 0) { Enemy.ByNet.Remove(e.netId); e.netId = 0; }
                    e.MarkPersonalDailySource();
                    Join(e);
                }
                Random.state = savedRandom;
                return; // daily waves never intrude on the regionally-tuned shared rift
            }
            // the wave takes its posts facing the nearest hero
            float face = FacingAngle();
            // One counter per Post value. It supplies each slot's nth for PostAt.
            var posn = new int[6];
            foreach (var slot in plan)
            {
                var kind = slot.kind; bool elite = slot.elite;
                var isExec = slot.post == Post.Lead;
                int nth = posn[(int)slot.post]++;
                Vector3 sp = PostAt(slot.post, nth, face);
                Fx.Glow(sp, Art.Hex("c080ff"), isExec ? 26 : 12, 0.5f, isExec ? 3.5f : 2.5f, 0.12f, 1.2f);
                ImpactFlash.Spawn(sp + Vector3.up * 1, Art.Hex("c080ff"), isExec ? 1.5f : 0.8f, 0.12f, false);
                pendingSpawns++;
                // The spawn is deferred. When it runs, the counter always drops, but the foe
                // spawns only if this rift still exists, is not a replica and is not sealed.
                Spawner.Later(() => { pendingSpawns--; if (this && !replica && !completed) Join(Enemy.Spawn(kind, sp, lvl, elite, true)); });
            }
            if (plan.Exists(s => IsRiven(s.kind))) RivenTip();
            if (execLed)
            {
                // the showpiece wave announces the Executioner again at its own moment
                execSeen = true;
                PixelCamera.Shake(0.4f);
                Hud.Log("The Rift Executioner leads the last wave!", Art.Hex("c080ff"));
            }
        }
        /// <summary>
        /// Counts kinds whose enum values lie between RiftBastion and RiftExecutioner inclusive, so
        /// it relies on the Riven kinds being declared as one contiguous run.
        /// </summary>
        static bool IsRiven(EnemyKind k) => k >= EnemyKind.RiftBastion && k <= EnemyKind.RiftExecutioner;

        static EnemyKind DailyKind()
        {
            // Weights: 35% Slime, 30% Wolf, 25% GoblinArcher, 10% Brute. In daily waves this draws
            // from the seeded Random.
            float r = Random.value;
            if (r < 0.35f) return EnemyKind.Slime;
            if (r < 0.65f) return EnemyKind.Wolf;
            if (r < 0.9f) return EnemyKind.GoblinArcher;
            return EnemyKind.Brute;
        }

        void Join(Enemy e)
        {
            // Leashes the foe within 40 units of the rift, sends it into combat and tracks it as
            // part of the wave.
            e.home = transform.position; e.leashR = 40f; e.Aggro();
            alive.Add(e);
        }

        /// <summary>0:07.25-style split times from a plain float seconds count.</summary>
        public static string FormatTime(float t)
        {
            // 67.25 seconds splits into m = 1 and s = 7.25, formatted as "1:07.25".
            int m = (int)(t / 60f); float s = t - m * 60f;
            return m + ":" + s.ToString("00.00");
        }

        void Complete()
        {
            ObserveSharedLoot();
            // Base XP is 120 per rift level. Regular rifts add the battle-pass bonus on top.
            int xp = SocialBonuses.CombatXp(120 * Level);
            if (!daily) xp += BattlePassClient.CombatXpBonus(xp);
            MapId sourceMap = World.Map;
            // Regular rifts on LumenVale pass 3, all others 2. The same value goes to both the
            // loot drop and the XP grant.
            int gx = !daily && sourceMap == MapId.LumenVale ? 3 : 2;
            // Clearing Current straight away lets Tick start counting toward the next rift while
            // the portal shrinks.
            completed = true; completeT = spin; Current = null;
            if (!daily) NoteEnded(transform.position);
            // Only the runner broadcasts the seal. Replicas reach Complete through the "rc" they
            // receive, so the seal is sent once.
            if (Shared && !daily && !replica) Net.RiftEvent("rc", 3); // the seal, once - replicas wait for it
            // a hero who fought none of the waves only hears that the rift was sealed
            if (!daily && !Participated)
            {
                Hud.Log($"Other heroes sealed the Shadow Rift in {zone.name}.", Art.Hex("8a6aaa"));
                Fx.Ring(transform.position, Art.Hex("c080ff"), 1f, 40, 9f, true, 0.16f);
                return;
            }
            if (daily)
            {
                Hud.EventBanner("n_sealed", "GAUNTLET SEALED  " + FormatTime(dailyT), Online.SignedIn ? "Time submitted to today's leaderboard (K)" : "Sign in to post your time to the leaderboard", Art.Hex("ffd34a"));
                // The time is submitted in milliseconds.
                Online.Submit("daily", (long)(dailyT * 1000), true);
            }
            else
            {
                Hud.EventBanner("n_sealed", "RIFT SEALED!", "A reward chest has appeared", Art.Hex("ffe08a"));
            }
            if (!daily) Activities.Record("rift", 1);
            Hud.Log($"You sealed the Shadow Rift in {zone.name}!", Art.Hex("ffe08a"));
            Sfx.Play("legendary", 0.7f, 0);
            Fx.Glow(transform.position, Art.Hex("ffe08a"), 60, 3f, 4f, 0.12f, 1.2f);
            Fx.Ring(transform.position, Art.Hex("c080ff"), 1f, 40, 9f, true, 0.16f);
            ImpactFlash.Spawn(transform.position + Vector3.up * 2, Art.Hex("c080ff"), 4f, 0.3f, true);
            // The loot scope is tagged "unverified" for daily runs and "rift" otherwise. It
            // carries the shared-loot flag observed earlier.
            using (Net.ActivityLootScope(daily ? "unverified" : "rift", 0, null, SharedLootObserved))
                Loot.DropFrom(transform.position, Level, daily ? 3 : 5, 1f, false, false, !daily && sourceMap == MapId.LumenVale, gx);
            if (Player.I) Player.I.GainXpFromSource(xp, sourceMap, gx);
            Game.OnRiftClosed();
        }
    }
}
