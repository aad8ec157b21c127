/*
 * Declares the per-enemy state of the Enemy partial class (cooldown timers, network snapshot and
 * ownership markers, navigation and crowd-separation scratch buffers, per-encounter lookup tables)
 * plus LodeProp, a pooled set of Lodestar Reaches props. LodeProp.Make checks the casting enemy
 * and hands off to Build, which takes a slot from the shared Slots pool, may recycle the oldest
 * prop of a capped type, resets every per-prop field, and announces non-replica props through Net.
 * MakeReplica and MakeOrphanReplica rebuild props that arrive from other machines through the same
 * Build path. Find and CrossesRod scan the pool, while Expire, ClearOwner, Clear and RemoveByHit
 * retire props and use RunsHere to decide whether the removal is also sent. Most static arrays
 * here are preallocated scratch space or index-aligned tables shared by every enemy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public partial class Enemy : Unit {
    public static readonly Color SoulTeal = Art.Hex("5ef0c8"), SoulGold = Art.Hex("ffe39a"), SoulViolet = Art.Hex("c48cff");

    /// <summary>
    /// Static list shared by every enemy; LodeProp.Expire walks it to clear curtain bits on each
    /// live entry.
    /// </summary>
    public static readonly List<Enemy> Active = new List<Enemy>();
    static readonly List<FallenFoe> Fallen = new List<FallenFoe>();
    float hiveCd = 4f, sowCd = 3f;
    float roamT = 40f;
    public string affix = ""; // elite modifier
    public float aggroR = 8.5f, leashR = 24f;
    /// <summary>
    /// Eight candidate names for the affix field, which itself starts as an empty string.
    /// </summary>
    static readonly string[] affixes = { "Swift", "Vampiric", "Explosive", "Frozen", "Orbiting", "Vortex", "Blinking", "Mortar" };
    public static readonly Dictionary<int, Enemy> ByNet = new Dictionary<int, Enemy>();
    static int forcedAffix = -1;
    int creatureState = -1;
    float martyrAt = -9f;
    int raisesLeft = 2;
    float affixT = 3f;
    float pulseT = 1f, pyreT = 3f;
    float specialAtkCd = 3f, bullCd = 4f, circleDir = 1f;
    public string ownerId = ""; // who spawned it
    /// <summary>
    /// Each instance gets its own fresh GUID at construction; the "N" format yields 32 hex digits
    /// with no hyphens.
    /// </summary>
    public string activityInstance = Guid.NewGuid().ToString("N");
    float earlyNaturalLifeFactor = 1f, earlyNaturalDamageFactor = 1f;
    bool mounted = true;
    public float localHitT = -99f;
    List<Enemy> riftAdds = new List<Enemy>();
    public static readonly List<Enemy> EchoThieves = new List<Enemy>();
    float riftCd = 2.5f;
    float soulRecoverDur = 0.35f;
    float netAt = -1f;
    public float netSentAt = -99f;
    /// <summary>
    /// Fixed six-entry buffer allocated per enemy; the array never grows here.
    /// </summary>
    NetSnap[] snaps = new NetSnap[6];
    float lastArrival = -9f; // wall time of the newest snapshot stored
    float interpDelay = 0.12f, coastCap = 0.15f;
    int netCode = 1, shownCode = 1;
    float hpHoldUntil = -1f;
    float burnFxUntil = -1f;
    public int netSentCode = -1;
    public float ownSince = -99f; // when this body became the authority on this machine
    public float noGiveBackUntil = -1f;
    readonly List<Transform> flairParts = new List<Transform>();
    float flairScale = 1f;

    public int depthsCamp25 = -1, depthsSlot25 = -1;       // the authored camp + slot this caller holds
    public string depthsNonce25 = "";                       // who holds that slot
    #region Lantern Floaters one-system day/night
    float blHpSeen = -1, blDawnSeen = -1;
    int blKitKey = int.MinValue;
    readonly int[] blSharpIds = new int[3];
    #endregion
    float bnHeroHitT = -99;
    float bnDiveAt = -1, bnUnmaskAt = -1, bnPulseStart = -9, bnForceAt = -1;
    float bnMakerHitSeen = -99, bnOrphanSince = -1; int bnMark = -1;
    /// <summary>
    /// The bnMark arrays are static and hold four entries each, so they are shared across every
    /// enemy rather than kept per instance.
    /// </summary>
    static readonly ElyEvArt.Decal[] bnMarkFill = new ElyEvArt.Decal[4];
    static readonly ElyEvArt.Decal[] bnMarkRing = new ElyEvArt.Decal[4];
    static readonly Enemy[] bnMarkBy = new Enemy[4];
    /// <summary>
    /// Alpha 0.08 makes this fill almost fully transparent.
    /// </summary>
    static readonly Color bnMarkFillCol = new Color(1f, 0.957f, 0.839f, 0.08f);
    float bkHeadingAt = -99; int bkKitKey = int.MinValue;

    float drLastAct = -99, drFrontT0 = -99, drWakeT0 = -99, drTakeBackAt = -1;
    int drKitKey = int.MinValue;
    int drSwallowCycle = int.MinValue;
    int elyEcoPhase = -1;
    float elyEcoMealAt = -1e6f;
    static readonly ElyEcoWindow elyEcoWin = new ElyEcoWindow();
    /// <summary>
    /// Storing the method group in a static readonly delegate gives callers one reusable instance
    /// instead of a new delegate per conversion.
    /// </summary>
    static readonly System.Action ElyEcoNoop = ElyEcoNothing;
    static readonly Color ElyEcoMarker = new Color(1f, 0.85f, 0.54f, 1f);
    static float ecoTuneAt = -1f;
    /// <summary>
    /// Tunables are static, so one value applies to all enemies; ecoRange2 is 1600 = 40 × 40, a
    /// 40-unit radius if it is compared against squared distances.
    /// </summary>
    static float ecoPeriod = 0.25f, ecoRange2 = 1600f, ecoMealGap = 20f, ecoLungeT = 0.35f, ecoReach = 6f, ecoRoam = 12f;
    static int ecoRate = 3;
    /// <summary>
    /// Three entries, each starting at 0.2.
    /// </summary>
    static readonly float[] ecoCap = { 0.2f, 0.2f, 0.2f };
    static readonly int[] ecoFamTicks = new int[10];
    static string ecoWhy = "";
    /// <summary>
    /// ecoCalm and ecoCalmSt are both 16 long and are sized to match each other.
    /// </summary>
    static readonly Enemy[] ecoCalm = new Enemy[16];
    static readonly S[] ecoCalmSt = new S[16];
    public float elyWindowEnd = -1f;
    public double elyMorphAt = -1;

    int latKitKey = int.MinValue;
    float latShapeSince = -1f, latBeamLen = 20f, latCrownAt = -99f;
    float latRestackStart = -99f, latTossStart = -99f, latTossBackStart = -99f;
    float ltZigSign = 1f, ltWakeAt = -99f; int ltKitKey = int.MinValue;
    float mdRelayAt = -1f; int mdKitKey = int.MinValue;
    /// <summary>
    /// Four cairn positions and four rotations, static and shared by all enemies.
    /// </summary>
    static readonly Vector3[] latCairnPos = new Vector3[4];
    static readonly Quaternion[] latCairnRot = new Quaternion[4];
    static readonly Color LatIvory = new Color(1f, 0.957f, 0.839f), LatGold = new Color(0.878f, 0.69f, 0.29f),
        LatEmber = new Color(1f, 0.69f, 0.29f), LatWardGold = new Color(1f, 0.847f, 0.541f),
        LatStone = new Color(0.91f, 0.878f, 0.8f), LatCrack = new Color(1f, 0.54f, 0.16f);

    float goblinSeenAt = -1f, goblinGiggleT = 4f, goblinFoot = 1f, goblinStruckAt = -99f;

    public partial class LodeProp : Unit {
        public int type;
        public int weight;
        public Enemy caster;
        /// <summary>
        /// Build sets both ids: replicas take the sender's propId, local props ask
        /// Net.NewLodePropId, and CasterWireId is the caster's net id (0 for a replica with no
        /// owner).
        /// </summary>
        public int WireId { get; private set; }
        public int CasterWireId { get; private set; }
        public float WirePower { get { return power; } }
        /// <summary>
        /// Build bumps generation twice and Expire once more, so a ticket saved earlier stops
        /// matching once the slot is retired or handed to a new prop.
        /// </summary>
        public int Ticket { get { return generation; } }
        public Vector3 direction;
        bool awaitingImpact;
        string runnerId, kickerId;
        /// <summary>
        /// True without shared lode play; otherwise a live caster decides (non-puppet and owned by
        /// this machine), and once the caster is gone or dead the stored runnerId must be this
        /// machine or one Net.WasMine recognises.
        /// </summary>
        bool RunsHere { get { return !Net.LodeShared || ((caster && !caster.dead) ? !caster.puppet && caster.ownerId == Net.MyId : runnerId == Net.MyId || Net.WasMine(runnerId)); } }
        /// <summary>
        /// until is an absolute Time.time deadline (spawn time + life); nextHit and twangAt are
        /// absolute times too.
        /// </summary>
        float length, until, power, nextHit, twangAt;
        Vector3 roll;
        Unit trigger;
        string ownerAt;
        int generation;
        /// <summary>
        /// Index into Slots, fixed when the component is created; Expire also uses it as the bit
        /// position in each enemy's curtain mask.
        /// </summary>
        int slot;
        public bool Replica { get; private set; }
        MeshFilter filter;
        MeshRenderer render;
        /// <summary>
        /// Built once on the first Build call and shared by every prop.
        /// </summary>
        static Mesh cube, disc;

        /// <summary>
        /// Entry point for a prop cast on this machine or mirrored for a known lode enemy; any
        /// failed check returns null with no side effects.
        /// </summary>
        public static LodeProp Make(Enemy owner, int type, Vector3 p, Vector3 dir, float size, float life,
                                    bool replica = false, int propId = 0) {
            // A non-replica needs owner.LodeOwner and a replica needs LodeRule.Known(owner); the
            // type must also index materials and the map must be Lodestar Reaches.
            if (!owner || !owner.IsLode || type < 0 || type >= materials.Length || World.Map != MapId.LodestarReaches || (replica ? !LodeRule.Known(owner) : !owner.LodeOwner)) return null;
            // Passing -1 as givenPower makes Build derive power from the owner's damage.
            return Build(owner, type, p, dir, size, life, replica, propId, owner.netId, -1f, owner.ownerId);
        }

        static LodeProp Build(Enemy owner, int type, Vector3 p, Vector3 dir, float size, float life,
                              bool replica, int propId, int casterId, float givenPower, string runner) {
            // A life of zero or less yields no prop, even for replicas that Make never screened.
            if (type < 0 || type >= materials.Length || life <= 0 || World.Map != MapId.LodestarReaches) return null;
            // A replica whose ids match a live prop returns that prop untouched, so a repeated
            // network message cannot create a duplicate.
            if (replica && propId > 0) {
                foreach (LodeProp reusable in Slots)
                    if (reusable && !reusable.dead && reusable.CasterWireId == casterId &&
                        reusable.WireId == propId) return reusable;
            }
            // chosen is the first free slot; oldest tracks the same caster's live prop of this
            // type that ends soonest, and activeType counts them.
            LodeProp chosen = null, oldest = null;
            int activeType = 0;
            for (int i = 0; i < Slots.Length; i++) {
                LodeProp reusable = Slots[i];
                // A slot is free when it was never filled or its object is inactive; only the
                // first such slot is taken.
                if (!reusable || !reusable.gameObject.activeSelf) {
                    if (!chosen) {
                        // Slots are filled lazily: the GameObject, mesh components and enemy-team
                        // flags are set up once and then reused for every later prop in that slot.
                        if (!reusable) {
                            GameObject g = new GameObject("Lodestar prop");
                            reusable = g.AddComponent<LodeProp>(); reusable.slot = i; reusable.isProp = true;
                            reusable.team = Team.Enemy; reusable.filter = g.AddComponent<MeshFilter>();
                            reusable.render = g.AddComponent<MeshRenderer>(); reusable.render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            Slots[i] = reusable;
                        }
                        chosen = reusable;
                    }
                } else if (reusable.CasterWireId == casterId && reusable.type == type) {
                    activeType++;
                    if (!oldest || reusable.until < oldest.until) oldest = reusable;
                }
            }
            // Types 0 and 2 are capped: with three live type-2 props from one caster, the one with
            // the earliest until is reused even if a free slot exists; type 0 from a Galvane rare
            // allows six.
            if ((type == 0 || type == 2) && activeType >= (type == 0 && owner && owner.rareId == RareId.Galvane ? 6 : 3)) chosen = oldest;
            // Every slot is live and no cap applied, so nothing is spawned.
            if (!chosen) return null;
            // Retires the slot's previous prop first; a freshly created slot still has
            // CasterWireId 0, so Expire sends nothing for it.
            chosen.Expire(true);
            chosen.generation++;
            chosen.gameObject.SetActive(true);
            chosen.dead = false; chosen.type = type; chosen.caster = owner; chosen.Replica = replica;
            chosen.WireId = replica ? propId : Net.NewLodePropId(); chosen.CasterWireId = casterId; chosen.runnerId = runner ?? "";
            chosen.awaitingImpact = false;
            // Replicas record this machine as ownerAt; local props record the owner's id, with
            // this machine as the fallback.
            chosen.ownerAt = replica ? Net.MyId : (owner ? owner.ownerId : Net.MyId);
            // Direction is flattened and normalised; a near-zero input such as (0, 0, 0.01) has
            // sqrMagnitude 0.0001 < 0.001 and falls back to Vector3.forward.
            chosen.direction = (dir.sqrMagnitude > 0.001f ? Flat(dir).normalized : Vector3.forward);
            chosen.length = size; chosen.until = Time.time + life;
            // Example: dmg 40 on a chosen lode gives 50; with burden 2, the 0.06 default and
            // ScaleDamage 0 the factor is 1.12, so power is 56; with no owner and no given power
            // it is 0.
            chosen.power = givenPower >= 0f ? givenPower : (owner ? owner.dmg * (owner.LodeChosen ? 1.25f : 1f) *
                (1f + owner.lodeBurden * LiveConfig.F("lode.burdenDmg", 0.06f, 0f, Enemy.VesselLungeTime) + LodeWorks.ScaleDamage(owner.Pos)) : 0f);
            // Type 6 waits one second before its first hit; other types may hit at once.
            chosen.nextHit = Time.time + (type == 6 ? 1f : 0f); chosen.twangAt = Time.time + 3f;
            chosen.roll = Vector3.zero; chosen.trigger = null; chosen.weight = type == 7 ? 12 : 0;
            chosen.transform.position = p;
            chosen.transform.rotation = Quaternion.LookRotation(chosen.direction);
            // Every prop is reset to 1 hp with fixed collision size, whatever it looked like
            // before.
            chosen.maxHp = chosen.hp = 1f; chosen.radius = .4f; chosen.height = 2f;
            if (!cube) {
                MeshBuilder b = new MeshBuilder(); b.Box(Vector3.zero, Vector3.one); cube = b.Build("lodePropBox");
                MeshBuilder c = new MeshBuilder(); c.DiscUV(1f, 24, 0); disc = c.Build("lodePropDisc");
            }
            // Materials are cached per type: 1, 5 and 6 get a translucent unlit tint (orange-red
            // for 6, violet for 1 and 5), the rest get an iron, rust or copper surface.
            if (!materials[type])
                materials[type] = type == 1 || type == 5 || type == 6
                    ? Art.UnlitMat("white", new Color(type == 6 ? 1f : .65f, .3f, type == 6 ? .1f : 1f, .3f), true, false, false)
                    : LodeKit.Surface(type == 4 ? "lode_copper" : type == 3 ? "lode_rust" : "lode_iron", Color.white);
            // A size of 0 or type 5 and above draws the flat disc; everything else draws the box.
            chosen.filter.sharedMesh = (size == 0 || type >= 5 ? disc : cube);
            chosen.render.sharedMaterial = materials[type];
            // Types 1 and 2 stretch their length along local z by size; unlisted types scale
            // uniformly by size, never below 1.
            chosen.transform.localScale = type == 0 ? new Vector3(.18f, 2.5f, .18f) :
                type == 1 && size > 0f ? new Vector3(.08f, 2f, size) :
                type == 4 ? new Vector3(.5f, .3f, .5f) :
                type == 3 ? new Vector3(.7f, .9f, .7f) :
                type == 2 ? new Vector3(.08f, .08f, size) : Vector3.one * Mathf.Max(1f, size);
            // Tall shapes (type 0, and type 1 with a length) are raised one unit; the rest sit
            // 0.07 above the spawn point.
            if (type == 0 || (type == 1 && size > 0)) chosen.transform.position += Vector3.up; else chosen.transform.position += Vector3.up * .07f;
            // Only locally cast props are broadcast; size goes out as the radius argument for type
            // 5 and above and as 0 otherwise.
            if (!replica) Net.LodeProp(owner, type, p, dir, size, type >= 5 ? size : 0f, life, chosen.WireId, chosen.power);
            return chosen;
        }

        /// <summary>
        /// Rebuilds a prop described by a network message; type 5 and above use radius as size,
        /// mirroring how Build sends it.
        /// </summary>
        public static LodeProp MakeReplica(Enemy owner, int type, Vector3 at, Vector3 dir, float length, float radius,
                                           float life, int propId = 0, float givenPower = -1f, string runner = "") {
            // An empty runner falls back to the owner's ownerId; with no owner the caster id is 0,
            // so the dedupe check cannot match it.
            return Build(owner, type, at, dir, type >= 5 ? radius : length, life, true, propId,
                owner ? owner.netId : 0, givenPower,
                string.IsNullOrEmpty(runner) && owner ? owner.ownerId : runner);
        }

        /// <summary>
        /// Rebuilds a prop whose caster is not present locally; both ids must be positive, so the
        /// dedupe check in Build always applies.
        /// </summary>
        public static LodeProp MakeOrphanReplica(int casterId, int type, Vector3 at, Vector3 dir, float length,
                                                 float radius, float life, int propId, float power, string runner) {
            // Power is clamped to 0..1,000,000, which also keeps it non-negative so Build uses it
            // directly instead of deriving it from an absent owner.
            return casterId <= 0 || propId <= 0 ? null : Build(null, type, at, dir, type >= 5 ? radius : length,
                life, true, propId, casterId, Mathf.Clamp(power, 0f, 1000000f), runner);
        }

        /// <summary>
        /// Follows the live caster's ownerId and falls back to the stored runnerId once the caster
        /// is gone or dead.
        /// </summary>
        string CurrentOwner { get { return caster && !caster.dead ? caster.ownerId : runnerId; } }

        /// <summary>
        /// Returns the first active prop of the kind within r whose current owner id equals
        /// e.ownerId, so it can also match a prop cast by a different enemy with the same owner.
        /// </summary>
        public static LodeProp Find(Enemy e, int kind, float r) {
            foreach (var p in Slots) if (p && p.gameObject.activeSelf && p.type == kind &&
                p.CurrentOwner == e.ownerId && (p.Pos - e.Pos).sqrMagnitude <= r * r) return p;
            return null;
        }

        /// <summary>
        /// dir should be unit length; example: from the origin facing +z with len 10, a rod at (1,
        /// 0, 5) has along 5 and lateral 1 &lt; 1.4, so it crosses.
        /// </summary>
        public static bool CrossesRod(Vector3 at, Vector3 dir, float len) {
            foreach (var p in Slots) if (p && p.gameObject.activeSelf && p.type == 0) {
                Vector3 q = p.Pos - at; float along = Vector3.Dot(q, dir);
                if (along > 0 && along < len && Mathf.Abs(Vector3.Dot(q, Vector3.Cross(Vector3.up, dir))) < 1.4f) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by caster reference, so props whose caster was cleared by an earlier Expire are
        /// not touched.
        /// </summary>
        public static void ClearOwner(Enemy e, int type) {
            for (int i = 0; i < Slots.Length; i++) if (Slots[i] && Slots[i].caster == e && Slots[i].type == type) Slots[i].Expire();
        }

        /// <summary>
        /// Calls Expire on every existing slot, live or not; already-dead slots send nothing but
        /// still bump their generation.
        /// </summary>
        public static void Clear() { for (int i = 0; i < Slots.Length; i++) if (Slots[i]) Slots[i].Expire(); }

        /// <summary>
        /// Retires this prop; replicate=false keeps the removal local.
        /// </summary>
        public void Expire(bool replicate = true) {
            // A removal is sent only for a live prop this machine runs (or any non-replica), with
            // valid ids and more than 0.03 s left; props ending on their own timer are not
            // announced.
            if (replicate && (!Replica || RunsHere) && !dead && CasterWireId > 0 && WireId > 0 && Time.time < until - .03f)
                Net.LodePropAction(CasterWireId, WireId, 1, Pos, direction, 0, "");
            // Curtains (type 1) clear this slot's bit in every active enemy's 64-bit
            // lodeCurtainsInside mask so no enemy stays flagged as inside it.
            if (type == 1)
                foreach (Enemy e in Enemy.Active)
                    if (e) e.lodeCurtainsInside &= ~(1UL << slot);
            // caster is dropped here, so CurrentOwner and RunsHere fall back to runnerId
            // afterwards.
            dead = true; caster = null; generation++; gameObject.SetActive(false);
        }

        /// <summary>
        /// Always sends the removal, whoever runs the prop and however much time is left, then
        /// expires locally with replicate=false so it is not sent twice.
        /// </summary>
        void RemoveByHit() {
            if (CasterWireId > 0 && WireId > 0) Net.LodePropAction(CasterWireId, WireId, 1, Pos, direction, 0, "");
            Expire(false);
        }
    }

    /// <summary>
    /// Thin forwarder: both calls pass straight through to LodePlumbTell.
    /// </summary>
    static class LodePlumb {
        public static void Show(Vector3 at, float duration) { LodePlumbTell.Show(at, duration); }
        public static void Clear() { LodePlumbTell.Clear(); }
    }
    #region Lode tinker routines
    public int LodeWeightOverride = -1;
    float lodeEcoT = -1f;
    /// <summary>
    /// Four damage accumulators per enemy, all starting at 0.
    /// </summary>
    float[] lodeFinDamage = new float[4];
    int lodeFins = 15;
    float lodeMealAt = -99;
    Vector3[] lodeLip = new Vector3[12];
    float lodeKnockT = -9f;
    /// <summary>
    /// The three static lode eco arrays are each seven long and shared by every enemy.
    /// </summary>
    static readonly float[] lodeEcoWindow = new float[7];
    static readonly int[] lodeEcoUsed = new int[7];
    static readonly int[] lodeSpawnQueued = new int[7];
    #endregion

    float sigCd = 3f, poseCd = 4f, chordCd = 5f; // flair kits: signature/posture/wire-read cadences
    float navPathM = -1f, navPathAt = -99f, fieldAt = -99f;
    bool losOk = true, losRaw = true;
    float navGoalAt = -99f, goalAt = -99f, navLocalAt = -99f;
    int wallSide = 1;
    internal float navPostMul = 1f;
    float navPdPrev = -1f, navHopAt = -99f, navGiveUpUntil = -99f, steerGain = 1f;
    int retMark = -1;

    internal int ringSector = -1, ringPrevSector = -1, ringPrevWait = -1;
    internal int ringWeight = 1;
    float postAt = -99f, postRetryAt = -99f, postBlockUntil = -99f;
    /// <summary>
    /// Static scratch buffers reused across enemies, sized once: 24 posts and 32 bodies.
    /// </summary>
    static Vector3[] postsTmp = new Vector3[24];
    static Vector4[] bodiesTmp = new Vector4[32]; // xz: pos + radius
    int seekVersion = -1, seekFrame = -1;
    /// <summary>
    /// sepPos, sepWho and sepNext all hold 256 entries; sepHead starts empty and must be replaced
    /// before it can be indexed.
    /// </summary>
    static Vector3[] sepPos = new Vector3[256]; static Enemy[] sepWho = new Enemy[256];
    static int sepFrame = -1;
    static int[] sepHead = new int[0];
    static int[] sepNext = new int[256];
    static int sepOver = -1;
    static int chasingFrame = -1;
    int guardPointFrame = -1;
    float lungeLenNow = -1f;
    internal readonly object partyXpBody32 = new object();

    /// <summary>
    /// Four break messages, one per breakable part.
    /// </summary>
    static readonly string[] PartBroken = { "HORN BROKEN!", "LEFT CLAW BROKEN!", "RIGHT CLAW BROKEN!", "ELYTRA BROKEN!" };


    #region Elytron mythic encounter routines
    /// <summary>
    /// Every Elytron table from here through elyNightEl has 35 entries, so a single index reads one
    /// species across all of them.
    /// </summary>
    static readonly string[] elyDayNames = {
        "Puffseed", "Mochihare", "Chimeback", "Mossward", "Skimstrider", "Gatekoi",
        "Ferry Warden", "Lilyhippo", "Sheathling", "Tallykeeper", "Sheafback",
        "Wrath Tally", "Lotus Saint", "Vesperwing", "Mandragore", "Topiary Stag",
        "Tessera", "Stellate", "Living Halo", "Cairnwyrm", "Sleeping Coffer",
        "Doorwarden", "Papercrane", "Vigil Statue", "Pipechoir", "Ruewheel",
        "Masquer", "Pyrehowdah", "Gnomon", "Longwalker", "Seepling",
        "Unclaimed Hand", "Cinder Finch", "Unmasked", "Lanternbearer"
    };
    static readonly string[] elyNightNames = {
        "Cinderburr", "Pestle Hare", "Knellwalker", "Emberward", "Ashskater",
        "Gate Dragon", "Ferry Warden, burnt", "Furnace Hippo", "Drawn Sheathling",
        "Tallykeeper, hollow", "Bladewheel", "Wrath Tally, split", "Crimson Saint",
        "Vesperwing, imago", "Screaming Mandragore", "Paper-Cut Stag", "Tessera",
        "Stellate", "Living Halo", "Cairnwyrm", "Hungry Chest", "Doorwarden",
        "Burning Crane", "Vigil Statue", "Pipechoir", "Ruewheel", "Masquer",
        "Pyrehowdah", "Gnomon", "Tallyman", "Seepling", "Unclaimed Hand",
        "Cinder Finch", "Unmasked", "Lanternbearer"
    };
    static readonly Archetype[] elyArch = {
        Archetype.Hop, Archetype.Lunge, Archetype.Support, Archetype.Slam, Archetype.Lunge, Archetype.Ranged, Archetype.Ranged, Archetype.Slam, Archetype.Hop, Archetype.Support,
        Archetype.Slam, Archetype.Slam, Archetype.Slam, Archetype.Lunge, Archetype.Ranged, Archetype.Lunge, Archetype.Hop, Archetype.Ranged, Archetype.Support, Archetype.Slam,
        Archetype.Slam, Archetype.Slam, Archetype.Hop, Archetype.Slam, Archetype.Ranged, Archetype.Lunge, Archetype.Lunge, Archetype.Slam, Archetype.Slam, Archetype.Support,
        Archetype.Hop, Archetype.Lunge, Archetype.Hop, Archetype.Slam, Archetype.Slam
    };
    /// <summary>
    /// elyNav values run 0 to 2, matching the three entries of elyNavRadius and elyNavHeight.
    /// </summary>
    static readonly byte[] elyNav = { 0,1,1,2,1,1,1,2,0,1,2,2,1,1,0,1,0,1,0,2,1,1,0,1,2,1,1,2,2,2,0,0,0,2,1 };
    /// <summary>
    /// elyTier values run 0 to 3, matching the four entries of each elyTier table; only indices 28
    /// and 29 reach tier 3.
    /// </summary>
    static readonly byte[] elyTier = { 0,1,1,2,1,1,1,2,0,1,2,2,1,1,0,1,0,1,0,2,1,1,0,1,2,1,1,2,3,3,0,0,0,2,1 };
    /// <summary>
    /// Indices 28–29 are Roamer and 30–34 are Born; all others are Swarm, Standard or Heavy.
    /// </summary>
    static readonly ElyRole[] elyRole = {
        ElyRole.Swarm, ElyRole.Standard, ElyRole.Standard, ElyRole.Heavy, ElyRole.Standard,
        ElyRole.Standard, ElyRole.Standard, ElyRole.Heavy, ElyRole.Swarm, ElyRole.Standard, ElyRole.Heavy, ElyRole.Heavy, ElyRole.Standard, ElyRole.Standard, ElyRole.Swarm, ElyRole.Standard, ElyRole.Swarm, ElyRole.Standard, ElyRole.Standard, ElyRole.Heavy,
        ElyRole.Standard, ElyRole.Standard, ElyRole.Swarm, ElyRole.Standard, ElyRole.Heavy, ElyRole.Standard, ElyRole.Standard, ElyRole.Heavy, ElyRole.Roamer, ElyRole.Roamer, ElyRole.Born, ElyRole.Born, ElyRole.Born, ElyRole.Born, ElyRole.Born
    };
    /// <summary>
    /// The five Born entries (30–34) are the only zeros; all others lie between 1 and 1.4.
    /// </summary>
    static readonly float[] elyWindow = {
        1, 1.2f, 1.3f, 1.4f, 1, 1.4f, 1.2f, 1.4f, 1, 1.3f, 1.4f, 1.2f, 1.4f, 1.3f, 1, 1.2f, 1, 1.4f, 1.2f, 1.4f,
        1, 1.4f, 1, 1.2f, 1.4f, 1.3f, 1.2f, 1.4f, 1.4f, 1.4f, 0, 0, 0, 0, 0
    };
    static readonly Element[] elyDayEl = {
        Element.Physical, Element.Physical, Element.Arcane, Element.Physical, Element.Water, Element.Water, Element.Water, Element.Water, Element.Physical, Element.Physical,
        Element.Physical, Element.Fire, Element.Water, Element.Water, Element.Arcane, Element.Physical, Element.Arcane, Element.Arcane, Element.Arcane, Element.Physical,
        Element.Physical, Element.Arcane, Element.Physical, Element.Physical, Element.Arcane, Element.Physical, Element.Physical, Element.Physical, Element.Arcane, Element.Arcane,
        Element.Fire, Element.Physical, Element.Fire, Element.Fire, Element.Fire
    };
    static readonly Element[] elyNightEl = {
        Element.Fire, Element.Physical, Element.Arcane, Element.Fire, Element.Fire, Element.Fire, Element.Fire, Element.Fire, Element.Fire, Element.Arcane,
        Element.Physical, Element.Fire, Element.Fire, Element.Fire, Element.Arcane, Element.Physical, Element.Arcane, Element.Arcane, Element.Arcane, Element.Physical,
        Element.Physical, Element.Fire, Element.Fire, Element.Physical, Element.Fire, Element.Fire, Element.Fire, Element.Fire, Element.Arcane, Element.Arcane,
        Element.Fire, Element.Physical, Element.Fire, Element.Fire, Element.Fire
    };
    /// <summary>
    /// Indexed by tier: tier 0 is 500 hp, 120 xp, 70 damage, and tier 3 is 9800 hp, 950 xp, 160
    /// damage.
    /// </summary>
    static readonly float[] elyTierHp = { 500, 1700, 3800, 9800 };
    static readonly float[] elyTierXp = { 120, 360, 600, 950 };
    static readonly float[] elyTierDmg = { 70, 110, 150, 160 };
    static readonly float[] elyNavRadius = { 0.5f, 0.85f, 1.4f };
    static readonly float[] elyNavHeight = { 1.1f, 2, 3 };
    static float hareLandPlan = -99, hareCallAt = -99;
    static readonly Color ErMarkCol = new Color(1, 0.957f, 0.839f, 0.5f), ErEmber = new Color(1, 0.604f, 0.204f);
    float erCoreFrom = -1f; int erInvertSrc = int.MinValue, erKitKey = int.MinValue, erWinSerial = -1;
    static float rmCountLock = -99, rmBloomLook = -99;
    float rmS = -1f, rmFlairAt = -99f; int rmDir = 1, rmKitKey = int.MinValue, rmAfterFrame = -10; bool rmWasPuppet = true;
    float shTripCd = -99f; int shKitKey = int.MinValue;
    /// <summary>
    /// Cached delegate, reused in the same way as ElyEcoNoop.
    /// </summary>
    static readonly Action ShNoop = ShNothing;
    #endregion

    static readonly Color GoblinGold = new Color(1f, 0.83f, 0.29f);

    /// <summary>
    /// Runs once at type initialisation; every enemy shares the resulting directions.
    /// </summary>
    static readonly Vector3[] slotDir = MakeSlots();

    float vagrantFledAt = -99f;

    /// <summary>
    /// Sixteen-slot static buffers shared by every enemy; nearIdx holds up to 128 indices.
    /// </summary>
    static readonly float[] ctxDanger = new float[16], ctxInterest = new float[16];
    static readonly Vector3[] bodyDir = new Vector3[16];
    static readonly float[] bodyVal = new float[16];
    static readonly int[] nearIdx = new int[128];

    float strafeDir = 1f;
    /// <summary>
    /// Starts as NaN, which fails every comparison, so an unset angle can only be detected with
    /// float.IsNaN.
    /// </summary>
    float flankAngle = float.NaN;
    Element mimicEl = Element.Arcane;
    float dodgeCd = 2f;
    float idleActT = 2f;

    /// <summary>
    /// 23 rows of six columns, read as RiftBase[row, column].
    /// </summary>
    static readonly float[,] RiftBase = {
        { 42, 8, 14, 150, 20, 42 },
        { 44, 8, 15, 170, 21, 46 },
        { 55, 13, 22, 180, 22, 48 },
        { 70, 12, 22, 210, 23, 55 },
        { 85, 16, 30, 240, 26, 62 },
        { 110, 19, 42, 240, 26, 62 },
        { 100, 18, 36, 260, 28, 68 },
        { 110, 20, 40, 300, 32, 80 },
        { 120, 24, 48, 340, 36, 92 },
        { 140, 28, 56, 420, 44, 110 },
        { 170, 34, 66, 460, 46, 120 },
        { 200, 36, 72, 620, 54, 140 },
        { 230, 44, 86, 760, 58, 150 },
        { 300, 56, 96, 880, 62, 165 },
        { 360, 62, 104, 900, 64, 170 },
        { 380, 64, 110, 980, 70, 180 },
        { 420, 70, 122, 1080, 76, 190 },
        { 620, 82, 140, 1240, 84, 205 },
        { 760, 90, 160, 1420, 96, 225 },
        { 880, 104, 180, 1620, 108, 250 },
        { 900, 108, 190, 1900, 112, 270 },
        { 1000, 112, 240, 2050, 118, 300 },
        { 1050, 112, 270, 3200, 150, 540 }
    };
    readonly System.Collections.Generic.HashSet<Unit> soulRunHit = new System.Collections.Generic.HashSet<Unit>(); // per-target hit memory

    static float sheathDashUntil = -99f;
    /// <summary>
    /// Field initialisers above, including the GUID and per-instance arrays, still run for each
    /// instance built through this constructor.
    /// </summary>
    public Enemy() { }
}
}
