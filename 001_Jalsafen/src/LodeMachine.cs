/*
 * Machines on the Lode map accept only qualifying hits from the local player and pass them to
 * LodeWorks. LodeWorld is shared static state: each tick on the map it retries buffered network
 * props and actions, sweeps expired crowns and hero facts, and swings a needle toward the zone
 * picked by a clock-synced tide index, then docks it and stamps a ground marker. LodeWorldState is
 * a single component that bakes a per-cell base texture once. It overlays a seam line for the
 * current True North zone and the coverage of recent stamps, then publishes the texture and a
 * decal mesh as shader globals on a throttled interval. Reset clears the network buffers and docks
 * the needle at the current zone without a swing, and SyncDate takes effect only on its first
 * successful call.
 */
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    // One machine of the Lode. Only direct, non-periodic hits from the local player count.
    public sealed class LodeMachine : Unit
    {
        /// <summary>
        /// Identifies this machine to LodeWorks.Hit.
        /// </summary>
        public int index;

        void Update() => TickStatus(Time.deltaTime);

        /// <summary>
        /// Rejects a hit with no source, a source other than the local player, a ghost source, a
        /// periodic hit or a non-positive amount, and returns false so the caller treats it as not
        /// applied. Accepted hits go to LodeWorks.Hit and flash the machine for 0.08 s.
        /// </summary>
        public override bool Damage(Hit h)
        {
            if (!h.source || h.source != Player.I || Ghosts.Is(h.source) || h.isDot || h.amount <= 0f) return false;
            LodeWorks.Hit(index, h);
            Flash(.08f);
            return true;
        }
    }

    public static class LodeWorld
    {
        /// <summary>
        /// qaTide overrides the tide index when it is 0 or more. shownTide is the zone index (0..5)
        /// the needle points at, pendingTide is the target of a swing in progress, and -1 means
        /// none.
        /// </summary>
        static int qaTide = -1, shownTide = -1, pendingTide = -1;
        /// <summary>
        /// Time.time at which the current swing began; a negative value means no swing is running.
        /// </summary>
        static float swingStart = -1f;
        /// <summary>
        /// Makes the pre-change telegraph fire only once per tide; it is cleared when a swing
        /// starts.
        /// </summary>
        static bool warned;
        /// <summary>
        /// Needle bearing in degrees for each of the six zones, indexed by zone 0..5.
        /// </summary>
        static readonly float[] bearings = { 218f, 175f, 125f, 75f, 15f, 335f };
        /// <summary>
        /// A prop spawn received from the network and buffered until its boss can take it; owner 0
        /// marks an empty slot.
        /// </summary>
        struct RemoteProp
        {
            public string sender, activator;
            public int owner, kind, prop;
            public Vector3 at, dir;
            public float length, radius, until, power;
            public bool welcome, moving;
        }
        /// <summary>
        /// A buffered prop action; prop 0 marks an empty slot, and until is its expiry 15 s after
        /// arrival.
        /// </summary>
        struct PropAction
        {
            public int owner, prop, action, target;
            public string hero, activator, runner;
            public Vector3 at, dir;
            public float until;
        }
        struct HeroFact
        {
            public int weight;
            public float until;
        }
        /// <summary>
        /// Fixed-size buffers. When every slot is taken, a new entry is dropped without notice.
        /// </summary>
        static readonly RemoteProp[] pendingProps = new RemoteProp[32];
        static readonly PropAction[] pendingActions = new PropAction[96];
        /// <summary>
        /// Maps a hero id to the unscaled time at which its crown expires. New ids are refused once
        /// 64 are held.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, float> crowns =
            new System.Collections.Generic.Dictionary<string, float>(64);
        static readonly System.Collections.Generic.Dictionary<string, HeroFact> heroFacts =
            new System.Collections.Generic.Dictionary<string, HeroFact>(64);
        /// <summary>
        /// Scratch list reused by both sweeps, because removing keys while enumerating a dictionary
        /// would throw.
        /// </summary>
        static readonly System.Collections.Generic.List<string> expiredCrowns =
            new System.Collections.Generic.List<string>(64);
        static float nextCrownSweep;
        /// <summary>
        /// Set once a server date has been accepted; clockOffset is then the seconds added to local
        /// UTC.
        /// </summary>
        static bool clockMeasured;
        static double clockOffset;
        /// <summary>
        /// Expired entries stay in the dictionary until the next sweep, so the time check is still
        /// needed here.
        /// </summary>
        public static bool Crowned(string id)
        {
            return !string.IsNullOrEmpty(id) && crowns.TryGetValue(id, out float until) && Time.unscaledTime < until;
        }
        /// <summary>
        /// Counts only crowns whose expiry has not passed, skipping stale entries that have not
        /// been swept yet.
        /// </summary>
        public static int RemoteCrownCount
        {
            get
            {
                int n = 0;
                foreach (var crown in crowns) if (Time.unscaledTime < crown.Value) n++;
                return n;
            }
        }
        /// <summary>
        /// A fresh hero fact wins. Otherwise the weight is 12 for a crowned hero and 4 for anyone
        /// else, including a null or empty id.
        /// </summary>
        public static int HeroWeight(string id)
        {
            if (!string.IsNullOrEmpty(id) && heroFacts.TryGetValue(id, out HeroFact fact) &&
                Time.unscaledTime < fact.until) return fact.weight;
            return Crowned(id) ? 12 : 4;
        }
        /// <summary>
        /// Fractional seconds since the Unix epoch, taken from the local clock.
        /// </summary>
        static double LocalUtc()
        {
            return (System.DateTime.UtcNow - new System.DateTime(
                1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds;
        }
        /// <summary>
        /// Offset is remote time plus age minus local time; for example remote 1000, age 5 and
        /// local 990 give +15. A failed parse returns before clockMeasured is set, so a later call
        /// can still succeed.
        /// </summary>
        public static void SyncDate(string value, string age = null)
        {
            if (clockMeasured || string.IsNullOrEmpty(value)) return;
            if (!System.DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out System.DateTimeOffset remote)) return;
            double remoteAge = 0;
            // A null or unparsable age fails TryParse, which leaves remoteAge at 0.
            double.TryParse(age, NumberStyles.Float, CultureInfo.InvariantCulture, out remoteAge);
            if (double.IsNaN(remoteAge) || double.IsInfinity(remoteAge) ||
                remoteAge < 0 || remoteAge > 86400) remoteAge = 0;
            double offset = remote.ToUnixTimeSeconds() + remoteAge - LocalUtc();
            if (double.IsNaN(offset) || double.IsInfinity(offset)) return;
            clockOffset = offset;
            clockMeasured = true;
        }
        /// <summary>
        /// Before any sync the offset is 0, so this is plain local UTC.
        /// </summary>
        public static double Now()
        {
            return LocalUtc() + clockOffset;
        }
        // The board advances on the synced clock's tide boundary; a QA tide overrides it.
        public static int TideIndex =>
            qaTide >= 0 ? qaTide :
            (int)(Now() / LiveConfig.F("lode.tide", 360f, 120f, 1200f));
        /// <summary>
        /// One-based zone number. When lode.needles is below .5, the zone is fixed at 5. Otherwise
        /// the tide is taken modulo 6, and the extra +6 keeps negative tides in range: tide -1
        /// gives 5 and then 6, and tide 13 gives 2.
        /// </summary>
        public static int TrueNorth => (LiveConfig.F("lode.needles", 1f, 0f, 1f) < .5f ? 4 : (TideIndex % 6 + 6) % 6) + 1;
        public static bool Swinging => swingStart >= 0f;
        /// <summary>
        /// True only on this map and within 32 units of the current zone's centre.
        /// </summary>
        public static bool InTrueNorth(Vector3 p)
        {
            if (World.Map != MapId.LodestarReaches) return false;
            int z = TrueNorth - 1;
            return (p - MapLayout.LodeZones[z]).sqrMagnitude < 32f * 32f;
        }
        /// <summary>
        /// Puts the needle 57 units out along the bearing, with cosine on x and sine on z. A yaw of
        /// 90 minus the bearing turns its forward axis along that same outward direction; bearing 0
        /// gives position (57,0,0) with forward along +x.
        /// </summary>
        static void PositionNeedle(Transform needle, float bearing)
        {
            float r = bearing * Mathf.Deg2Rad;
            needle.position = new Vector3(Mathf.Cos(r) * 57f, 0f, Mathf.Sin(r) * 57f);
            needle.rotation = Quaternion.Euler(0f, 90f - bearing, 0f);
        }
        /// <summary>
        /// Network retries run first, so buffered props can meet bosses that arrived this frame,
        /// before the machines and the needle update.
        /// </summary>
        public static void Tick(float dt)
        {
            if (World.Map != MapId.LodestarReaches) return;
            TickNetwork();
            LodeWorks.Tick(dt);
            bool fight = Boss.I && Boss.I.Engaged;
            // Same zone index as TrueNorth - 1.
            int authoritative = LiveConfig.F("lode.needles", 1f, 0f, 1f) < .5f ? 4 : (TideIndex % 6 + 6) % 6;
            // On the first tick with no shown zone, the needle docks at once without swinging.
            if (shownTide < 0) { shownTide = authoritative; SetDock(authoritative); }
            float interval = LiveConfig.F("lode.tide", 360f, 120f, 1200f);
            // Seconds left in the current tide: with an interval of 360 and Now 1000, 1000 % 360 =
            // 280, leaving 80.
            double untilChange = interval - (Now() % interval);
            // Warns once in the last 3 s of a tide, but not during a boss fight or under a QA
            // override.
            if (!fight && qaTide < 0 && untilChange <= 3 && !warned) { warned = true; WarnNeedle(shownTide); }
            // A swing starts only when none is running and no boss fight is on, so a tide change
            // during a fight waits until the fight ends. All six needle gates close for the swing.
            if (!fight && authoritative != shownTide && swingStart < 0f)
            {
                pendingTide = authoritative; swingStart = Time.time; warned = false;
                for (int i = 0; i < 6; i++) LodeGate.Set(LodeGate.Needles[i], false);
                Hud.Tip("lode_tide", "LODE TIDE", "The Tide Needle turns toward True North. Leave the gold barrier before it moves. Machines in True North recharge faster.", "ffd34a");
                Sfx.Play("boom", .5f, .08f);
            }
            var needle = LodeWorks.Needle;
            if (swingStart >= 0f)
            {
                // The swing lasts 20 s, eased by SmoothStep. LerpAngle takes the short way round,
                // so a swing from 15 to 335 crosses 0 (-40 degrees) rather than turning 320.
                float f = Mathf.Clamp01((Time.time - swingStart) / 20f);
                if (needle) PositionNeedle(needle, Mathf.LerpAngle(bearings[shownTide], bearings[pendingTide], Mathf.SmoothStep(0f, 1f, f)));
                // When the swing completes, the target becomes the shown zone and the needle docks
                // there.
                if (f >= 1f) { shownTide = pendingTide; pendingTide = -1; swingStart = -1f; SetDock(shownTide); }
            }
            else if (needle) PositionNeedle(needle, bearings[shownTide]);
        }
        /// <summary>
        /// Opens only the chosen zone's gate and stamps a TrueNorth segment from 34 to 84 units out
        /// along its bearing, 7 wide, lasting 25 s.
        /// </summary>
        static void SetDock(int area)
        {
            for (int i = 0; i < 6; i++) LodeGate.Set(LodeGate.Needles[i], i == area);
            float r = bearings[area] * Mathf.Deg2Rad;
            var outward = new Vector3(Mathf.Cos(r), 0, Mathf.Sin(r));
            LodeWorldState.Segment(outward * 34f, outward * 84f, 7f, LodeStamp.TrueNorth, 25f);
        }
        /// <summary>
        /// Draws a gold rectangle telegraph that starts 34 units out along the bearing of the zone
        /// about to be left.
        /// </summary>
        static void WarnNeedle(int area)
        {
            float r = bearings[area] * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(r), 0, Mathf.Sin(r));
            Telegraph.Rect(dir * 34f, dir, 42f, 7f, 3f, Art.Hex("ffd34a"));
        }
        /// <summary>
        /// Network and tide state are cleared on every map. Only on this map are the machines
        /// spawned, the gate plan applied and the needle docked at the current zone.
        /// </summary>
        public static void Reset(MapId map)
        {
            ClearNetwork();
            pendingTide = shownTide = qaTide = -1; swingStart = -1f; warned = false;
            if (Player.I) Player.I.LodeReset();
            if (map != MapId.LodestarReaches) return;
            LodeWorks.Spawn();
            LodeGate.ApplyPlan();
            shownTide = TrueNorth - 1;
            SetDock(shownTide);
        }
        /// <summary>
        /// Machine updates are forwarded only while this map is loaded.
        /// </summary>
        public static void OnLx(int i, int v, float d)
        {
            if (World.Map == MapId.LodestarReaches)
                LodeWorks.OnMachine(i, v, d);
        }
        /// <summary>
        /// A crown lasts 3 s, so the sender must keep refreshing it, and an off message removes it.
        /// Once 64 ids are stored, new ids are ignored, but existing ids still refresh. A hero fact
        /// is stored for both on and off.
        /// </summary>
        public static void OnLxCrown(string heroId, bool on, int encodedWeight = 0)
        {
            if (string.IsNullOrEmpty(heroId) || World.Map != MapId.LodestarReaches) return;
            if (!on) crowns.Remove(heroId);
            else if (crowns.Count < 64 || crowns.ContainsKey(heroId))
                crowns[heroId] = Time.unscaledTime + 3f;
            if (heroFacts.Count < 64 || heroFacts.ContainsKey(heroId))
                heroFacts[heroId] = new HeroFact {
                    weight = Net.DecodeLodeHeroWeight(encodedWeight, on),
                    until = Time.unscaledTime + 3f
                };
        }

        /// <summary>
        /// Drops your own echoes unless they are welcome messages, kinds outside 0..7, non-finite
        /// values and non-positive lifetimes. Position is clamped to ±400, length to 20, radius to
        /// 14 and lifetime to 15 s. The angle puts sine on x and cosine on z, so 0 degrees points
        /// to +z and 90 degrees to +x.
        /// </summary>
        public static void OnLxProp(string sender, int netId, int kind, float x, float z, float angle,
            float length, float radius, float lifetime, int propId = 0, bool welcome = false,
            bool moving = false, string activator = "", float power = 0f)
        {
            if (!Net.LodeShared || World.Map != MapId.LodestarReaches || string.IsNullOrEmpty(sender) ||
                (sender == Net.MyId && !welcome) || netId <= 0 || kind < 0 || kind > 7 ||
                !float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(angle) ||
                !float.IsFinite(length) || !float.IsFinite(radius) || !float.IsFinite(lifetime) ||
                lifetime <= 0) return;
            float r = angle * Mathf.Deg2Rad;
            RemoteProp prop = new RemoteProp {
                sender = sender, owner = netId, kind = kind, prop = propId,
                welcome = welcome, moving = moving, activator = activator,
                power = float.IsFinite(power) ? Mathf.Clamp(power, 0f, 1000000f) : 0f,
                at = new Vector3(Mathf.Clamp(x, -400f, 400f), 0f, Mathf.Clamp(z, -400f, 400f)),
                dir = new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)),
                length = Mathf.Clamp(length, 0f, 20f), radius = Mathf.Clamp(radius, 0f, 14f),
                until = Time.unscaledTime + Mathf.Clamp(lifetime, 0f, 15f)
            };
            // Tries to build the prop now; if that fails it takes the first free buffer slot.
            if (TryProp(prop)) return;
            for (int i = 0; i < pendingProps.Length; i++)
                if (pendingProps[i].owner == 0) { pendingProps[i] = prop; return; }
        }
        /// <summary>
        /// Returning true means handled (built or deliberately discarded) and stops retries, while
        /// false keeps the prop buffered until it expires. With no live boss, a prop without an id
        /// waits and one with an id becomes an orphan replica. A boss that is not a Lode boss
        /// discards the prop. A non-welcome prop from someone other than the boss's owner stays
        /// pending.
        /// </summary>
        static bool TryProp(RemoteProp prop)
        {
            Enemy.ByNet.TryGetValue(prop.owner, out Enemy boss);
            if (!boss || boss.dead)
            {
                if (prop.prop <= 0) return false;
                // A late welcome can arrive after its boss; it still gets an orphan replica.
                var orphan = Enemy.LodeProp.MakeOrphanReplica(prop.owner, prop.kind, prop.at,
                    prop.dir, prop.length, prop.radius,
                    Mathf.Max(0f, prop.until - Time.unscaledTime), prop.prop, prop.power,
                    prop.sender);
                // A moving prop gets action 2 at its received position as soon as it is built.
                if (orphan && prop.moving)
                    Enemy.LodeProp.ApplyNetworkAction(prop.owner, prop.prop, 2, prop.at,
                        prop.dir, 0, "", prop.activator, prop.sender);
                return orphan;
            }
            if (!boss.IsLode) return true;
            if (!prop.welcome && boss.ownerId != prop.sender) return false;
            // Lifetime passed on is what remains of the original, so a buffered prop does not
            // outlive its sender's copy.
            var replica = Enemy.LodeProp.MakeReplica(boss, prop.kind, prop.at, prop.dir,
                prop.length, prop.radius, Mathf.Max(0f, prop.until - Time.unscaledTime),
                prop.prop, prop.power, prop.sender);
            if (replica && prop.moving)
                Enemy.LodeProp.ApplyNetworkAction(prop.owner, prop.prop, 2, prop.at,
                    prop.dir, 0, "", prop.activator, prop.sender);
            return replica;
        }

        /// <summary>
        /// Actions must be 1..3. An action that cannot be applied yet is buffered for 15 s, and one
        /// that finds the buffer full is dropped.
        /// </summary>
        public static void OnLxPropAction(int owner, int prop, int action, Vector3 at,
            Vector3 dir, int target, string hero, string activator,
            string runner = "")
        {
            if (owner <= 0 || prop <= 0 || action < 1 || action > 3 || !Net.LodeShared) return;
            if (Enemy.LodeProp.ApplyNetworkAction(owner, prop, action, at, dir, target,
                hero, activator, runner)) return;
            for (int i = 0; i < pendingActions.Length; i++)
                if (pendingActions[i].prop == 0)
                {
                    pendingActions[i] = new PropAction {
                        owner = owner, prop = prop, action = action, at = at, dir = dir,
                        target = target, hero = hero, activator = activator,
                        runner = runner,
                        until = Time.unscaledTime + 15f
                    };
                    return;
                }
        }
        /// <summary>
        /// Each buffered entry is retried every tick and cleared once it is applied or past its
        /// expiry.
        /// </summary>
        static void TickNetwork()
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < pendingProps.Length; i++)
            {
                var prop = pendingProps[i];
                if (prop.owner == 0) continue;
                if (now >= prop.until || TryProp(prop)) pendingProps[i] = default;
            }
            for (int i = 0; i < pendingActions.Length; i++)
            {
                var action = pendingActions[i];
                if (action.prop == 0) continue;
                if (now >= action.until || Enemy.LodeProp.ApplyNetworkAction(action.owner,
                    action.prop, action.action, action.at, action.dir, action.target,
                    action.hero, action.activator, action.runner)) pendingActions[i] = default;
            }
            // Expired crowns and hero facts are swept twice a second.
            if (now < nextCrownSweep) return;
            // Collects the expired keys first and removes them afterwards, since the dictionaries
            // cannot change during enumeration.
            nextCrownSweep = now + 0.5f;
            expiredCrowns.Clear();
            foreach (var crown in crowns)
                if (now >= crown.Value) expiredCrowns.Add(crown.Key);
            for (int i = 0; i < expiredCrowns.Count; i++) crowns.Remove(expiredCrowns[i]);
            expiredCrowns.Clear();
            foreach (var fact in heroFacts)
                if (now >= fact.Value.until) expiredCrowns.Add(fact.Key);
            for (int i = 0; i < expiredCrowns.Count; i++) heroFacts.Remove(expiredCrowns[i]);
        }
        /// <summary>
        /// Also expires every prop flagged as a replica, so no network-created prop survives a
        /// reset.
        /// </summary>
        public static void ClearNetwork()
        {
            crowns.Clear(); heroFacts.Clear(); expiredCrowns.Clear();
            System.Array.Clear(pendingProps, 0, pendingProps.Length);
            System.Array.Clear(pendingActions, 0, pendingActions.Length);
            nextCrownSweep = 0f;
            for (int i = 0; i < Enemy.LodeProp.Slots.Length; i++)
            {
                var prop = Enemy.LodeProp.Slots[i];
                if (prop && prop.Replica) prop.Expire(false);
            }
        }
        // Expires every prop that carries a wire id, synchronously.
        public static void ResetPropSnapshot()
        {
            for (int i = 0; i < Enemy.LodeProp.Slots.Length; i++)
            {
                var prop = Enemy.LodeProp.Slots[i];
                if (prop && prop.WireId > 0) prop.Expire(false);
            }
        }
        public static void Qa(string a) { }
    }

    // Renderer-only state published to shaders as global texture and parameters.
    public sealed class LodeWorldState : MonoBehaviour
    {
        /// <summary>
        /// The 170×170 grid of 2-unit cells spans -170..170 on x and z, and Half is that
        /// half-extent in world units.
        /// </summary>
        const int Size = 170;
        const int Capacity = 64;
        const float Half = 170f, Cell = 2f;
        static readonly int StateId = Shader.PropertyToID("_JalsafenWorldState");
        static readonly int ParamsId = Shader.PropertyToID("_JalsafenWorldStateParams");
        static readonly Color StampSilver = Art.Hex("b8c2d6");
        static readonly Color StampScorch = Art.Hex("252132");
        static readonly Color StampGroove = Art.Hex("514953");
        /// <summary>
        /// A segment from at to end with a radius; born and life are in Time.time seconds, and kind
        /// selects the colour.
        /// </summary>
        struct Mark { public Vector3 at, end; public float radius, born, life; public LodeStamp kind; }
        static LodeWorldState instance;
        Texture2D texture;
        Mesh mesh;
        Material material;
        MeshRenderer renderer;
        /// <summary>
        /// Ring buffer with cursor as the next slot to write; once full, the oldest mark is
        /// overwritten.
        /// </summary>
        readonly Mark[] marks = new Mark[Capacity];
        /// <summary>
        /// pixels is the uploaded buffer, basePixels is baked once in Awake, and seamPixels is the
        /// base plus the seam line for the current zone.
        /// </summary>
        readonly Color32[] pixels = new Color32[Size * Size];
        readonly Color32[] basePixels = new Color32[Size * Size];
        readonly Vector3[] vertices = new Vector3[Capacity * 4];
        readonly Color32[] colors = new Color32[Capacity * 4];
        /// <summary>
        /// north is the zone the seam was baked for; -1 forces a rebuild on the first upload.
        /// </summary>
        int cursor, north = -1;
        float nextUpload;
        Vector3 foot;
        bool footSet;
        readonly Color32[] seamPixels = new Color32[Size * Size];
        /// <summary>
        /// Last quantized fade for each mark. The texture is rebuilt only when a fade step changes.
        /// </summary>
        readonly float[] shownFade = new float[Capacity];
        bool dirty = true;
        public static int UploadCount { get; private set; }
        public static int ActiveStampCount { get; private set; }
        public static Texture2D Texture => instance ? instance.texture : null;

        /// <summary>
        /// Creates a new instance unless the current one already sits under this parent.
        /// </summary>
        public static void Attach(Transform parent)
        {
            if (instance && instance.transform.parent == parent) return;
            var go = new GameObject("LodeWorldState"); go.transform.SetParent(parent, false);
            instance = go.AddComponent<LodeWorldState>();
        }
        public static void Stamp(Vector3 at, float radius, LodeStamp kind, float lifetime = 25f)
        {
            Segment(at, at, radius, kind, lifetime);
        }
        /// <summary>
        /// Records a mark only when an instance exists, this map is loaded and lode is not switched
        /// off. Width is clamped to .15..12 and lifetime to 1..90 s.
        /// </summary>
        public static void Segment(Vector3 a, Vector3 b, float width, LodeStamp kind, float lifetime = 25f)
        {
            if (!instance || World.Map != MapId.LodestarReaches || LiveConfig.Off("lode")) return;
            instance.marks[instance.cursor] = new Mark { at = a, end = b, radius = Mathf.Clamp(width, .15f, 12f), born = Time.time, life = Mathf.Clamp(lifetime, 1f, 90f), kind = kind };
            instance.cursor = (instance.cursor + 1) % Capacity; instance.dirty = true;
        }
        void Awake()
        {
            instance = this; UploadCount = ActiveStampCount = 0;
            texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true) { name = "LodeWorldState170", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int z = 0; z < Size; z++) for (int x = 0; x < Size; x++)
            {
                // Cell centre: x = 0 gives -169, and x = 169 gives 169.
                Vector3 p = new Vector3(-Half + (x + .5f) * Cell, 0f, -Half + (z + .5f) * Cell);
                // The camp, the six zones and the world centre.
                float nearest = float.MaxValue, second = float.MaxValue;
                // Eight centres: index 0 is the camp, 1..6 are the zones and 7 is the world
                // origin.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 center = i == 7 ? Vector3.zero : i == 0 ? MapLayout.LodeCamp : MapLayout.LodeZones[i - 1];
                    float d = (p - center).sqrMagnitude;
                    if (d < nearest) { second = nearest; nearest = d; } else if (d < second) second = d;
                }
                // The gap between the nearest and second-nearest centre distances reaches full
                // scale at 12 units. Red runs from 128 on a boundary to 255 deep inside a region,
                // green is 255 minus red, and non-walkable cells are all zero.
                float seam = Mathf.Clamp01((Mathf.Sqrt(second) - Mathf.Sqrt(nearest)) / 12f);
                byte low = (byte)Mathf.RoundToInt(Mathf.Lerp(.5f, 1f, seam) * 255f);
                basePixels[z * Size + x] = World.Walkable(p) ? new Color32(low, (byte)(255 - low), 0, 0) : new Color32(0, 0, 0, 0);
            }
            mesh = new Mesh { name = "LodeStateDecals" }; mesh.MarkDynamic(); var uv = new Vector2[Capacity * 4]; var tri = new int[Capacity * 6];
            // Each mark owns four vertices and two triangles, (0,1,2) and (0,2,3), with UV corners
            // in the same order.
            for (int i = 0; i < Capacity; i++) { int v = i * 4, t = i * 6; uv[v] = new Vector2(0, 0); uv[v + 1] = Vector2.up; uv[v + 2] = Vector2.one; uv[v + 3] = Vector2.right; tri[t] = v; tri[t + 1] = v + 1; tri[t + 2] = v + 2; tri[t + 3] = v; tri[t + 4] = v + 2; tri[t + 5] = v + 3; }
            mesh.vertices = vertices; mesh.uv = uv; mesh.colors32 = colors; mesh.triangles = tri;
            material = LodeSceneryFX.Material("softdisc", Color.white, 0f, false, 0f);
            material.name = "LodeStampDecal"; material.SetFloat("_Core", 0f); material.SetFloat("_Glow", .6f); material.SetFloat("_Body", .6f); material.SetFloat("_LodeGround", 1f);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; Upload();
        }
        void LateUpdate()
        {
            // Parameters are sent every frame even when the upload is skipped: x = 1/340, y = 170,
            // and z is the on/off flag.
            bool reach = World.Map == MapId.LodestarReaches && !LiveConfig.Off("lode") && EnvLook.On("lodestate");
            Shader.SetGlobalVector(ParamsId, new Vector4(1f / (Half * 2f), Half, reach ? 1f : 0f, 1f));
            renderer.enabled = reach && EnvLook.On("lodestamps");
            if (!reach || Time.time < nextUpload) return; nextUpload = Time.time + LodeQuality.UploadInterval;
            // Outside safe zones, moving more than 1.7 units from the last footprint lays a
            // trample trail. A jump of 9 units or more only moves the footprint, and entering a
            // safe zone resets it.
            var p = Player.I; if (p && !World.InSafeZone(p.Pos))
            {
                if (!footSet) { foot = p.Pos; footSet = true; }
                else if ((p.Pos - foot).sqrMagnitude > 1.7f * 1.7f)
                { if ((p.Pos - foot).sqrMagnitude < 9f * 9f) Segment(foot, p.Pos, .26f, LodeStamp.Trample, 10f); foot = p.Pos; }
            }
            else footSet = false;
            Upload();
        }
        void Upload()
        {
            // When the zone changes, the seam is rebuilt from the base. Cells 28..112 units out
            // along the zone's direction and within 1.4 units across it get alpha 150.
            int current = LodeWorld.TrueNorth - 1;
            if (current != north)
            {
                System.Array.Copy(basePixels, seamPixels, seamPixels.Length);
                Vector3 normal = MapLayout.LodeZones[current].normalized;
                for (int z = 0; z < Size; z++) for (int x = 0; x < Size; x++)
                {
                    float px = -Half + (x + .5f) * Cell, pz = -Half + (z + .5f) * Cell;
                    float distance = px * normal.x + pz * normal.z;
                    float across = Mathf.Abs(px * normal.z - pz * normal.x);
                    if (distance > 28f && distance < 112f && across < 1.4f)
                        seamPixels[z * Size + x].a = 150;
                }
                north = current; dirty = true;
            }
            float now = Time.time; bool stamps = EnvLook.On("lodestamps");
            for (int q = 0; q < Capacity; q++)
            {
                var m = marks[q];
                // Unused slots have a life of 0, so they count as expired through the value 2.
                float age = m.life > 0f ? (now - m.born) / m.life : 2f;
                // Fade is quantized to quarters: age .3 gives ceil(2.8) = 3, which is .75.
                float f = age >= 1f || !stamps ? 0f : Mathf.Ceil((1f - age) * 4f) * .25f;
                if (f != shownFade[q]) { shownFade[q] = f; dirty = true; }
            }
            // Rebuilds nothing unless the seam or some fade step changed.
            if (!dirty) return; dirty = false; System.Array.Copy(seamPixels, pixels, pixels.Length);
            int activeResult = 0;
            for (int q = 0; q < Capacity; q++)
            {
                var m = marks[q]; float age = m.life > 0f ? (now - m.born) / m.life : 2f;
                if (age >= 1f || !stamps) { Collapse(q); continue; }
                activeResult++;
                float fade = Mathf.Ceil((1f - age) * 4f) * .25f;
                Vector3 delta = m.end - m.at; delta.y = 0f; float length = delta.magnitude;
                Vector3 forward = length > .01f ? delta / length : Vector3.forward;
                Vector3 side = new Vector3(forward.z, 0, -forward.x) * m.radius;
                // The quad extends one radius past both ends and sits .035 above the ground.
                Vector3 start = m.at - forward * m.radius, stop = m.end + forward * m.radius; start.y = stop.y = .035f;
                int v = q * 4;
                vertices[v] = start - side; vertices[v + 1] = stop - side; vertices[v + 2] = stop + side; vertices[v + 3] = start + side;
                // TrueNorth marks use alpha up to .4 and every other kind up to .3.
                Color packet = m.kind == LodeStamp.TrueNorth ? LodeKit.Needle : m.kind == LodeStamp.Starburst ? StampSilver : m.kind == LodeStamp.Scorch ? StampScorch : StampGroove; packet.a = fade * (m.kind == LodeStamp.TrueNorth ? .4f : .3f);
                Color32 color32 = packet; colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = color32;
                // Cell bounds of the padded box, clamped to the grid range 0..169.
                int min = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(start.x, stop.x) - m.radius + Half) / Cell), 0, 169), max = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(start.x, stop.x) + m.radius + Half) / Cell), 0, 169), minZ = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(start.z, stop.z) - m.radius + Half) / Cell), 0, 169), maxZ = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(start.z, stop.z) + m.radius + Half) / Cell), 0, 169);
                for (int z = minZ; z <= maxZ; z++) for (int x = min; x <= max; x++)
                {
                    Vector3 p = new Vector3(-Half + (x + .5f) * Cell, 0, -Half + (z + .5f) * Cell);
                    Vector3 offset = p - m.at;
                    // Projects the cell centre onto the segment. Cells within radius + .9 take
                    // blue = max(existing, fade × 150), so overlapping marks keep the strongest
                    // value.
                    float along = length > .01f ? Mathf.Clamp01(Vector3.Dot(offset, delta) / (length * length)) : 0f;
                    if ((p - Vector3.Lerp(m.at, m.end, along)).sqrMagnitude <= (m.radius + .9f) * (m.radius + .9f)) { int id = z * Size + x; pixels[id].b = (byte)Mathf.Max(pixels[id].b, Mathf.RoundToInt(fade * 150f)); }
                }
            }
            ActiveStampCount = activeResult;
            // Bounds cover the whole map, so culling does not depend on where the quads are.
            texture.SetPixels32(pixels); texture.Apply(false, false); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.bounds = new Bounds(Vector3.zero, new Vector3(Half * 2, 2, Half * 2));
            Shader.SetGlobalTexture(StateId, texture); Shader.SetGlobalVector(ParamsId, new Vector4(1f / (Half * 2f), Half, EnvLook.On("lodestate") ? 1f : 0f, 1f));
            UploadCount++;
        }
        /// <summary>
        /// Turns a mark's quad into a zero-size, fully transparent quad.
        /// </summary>
        void Collapse(int q)
        {
            int v = q * 4; vertices[v] = vertices[v + 1] = vertices[v + 2] = vertices[v + 3] = Vector3.zero;
            colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = new Color32(0, 0, 0, 0);
        }
        void OnDestroy()
        {
            // Shader globals are reset only by the current instance, so an older instance that is
            // destroyed later cannot blank them.
            if (instance == this)
            {
                instance = null; Shader.SetGlobalVector(ParamsId, Vector4.zero); Shader.SetGlobalTexture(StateId, Texture2D.blackTexture);
            }
            if (texture) Destroy(texture);
            if (mesh) Destroy(mesh);
            if (material) Destroy(material);
        }
    }
}
