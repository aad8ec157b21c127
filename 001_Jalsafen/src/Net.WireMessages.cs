/*
 * Declares the wire-message types that the Net component sends and receives, and the
 * per-connection bookkeeping it keeps between messages. Most classes are plain [Serializable]
 * field bags. An outbound class fixes its kind in a default "t" tag, and sometimes a "k" sub-kind
 * or "op". Inbound classes such as Msg, DepthsMessage25 and DepthsPvpMessage hold the union of
 * many kinds' fields, so the tag decides which fields matter. The only logic is PvP hit geometry
 * in DepthsPvpAction, and DepthsPvpAttack, which snapshots the current life and transport epoch so
 * a stale attack can be detected later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Security.Cryptography;
using UnityEngine;

namespace Jalsafen {
public partial class Net : MonoBehaviour {
    /// <summary>
    /// Outbound depths message tagged "dc" at version 1. The sender fills the remaining fields,
    /// including the float array e.
    /// </summary>
    [Serializable]
    private sealed class DepthsCommit25 {
        public string t = "dc";
        public int v = 1;
        public string n;
        public int c;
        public int g;
        public float[] e;
    }

    /// <summary>
    /// Outbound query tagged "dq" that carries nothing beyond its tag and version.
    /// </summary>
    [Serializable]
    private sealed class DepthsQuery25 {
        public string t = "dq";
        public int v = 1;
    }

    /// <summary>
    /// One receive shape for all inbound depths kinds. Reading its fields correctly depends on t,
    /// because each kind fills only part of them.
    /// </summary>
    [Serializable]
    private sealed class DepthsMessage25 {
        public string t, n, reason;
        public int v, c, g, r, warden, waitMs, eid, ok;
        public float hp;
        public int[] ks, ss, dead, ds, dg, dv;
        public float[] e, home;
        public string[] ids;
    }

    /// <summary>
    /// Entry of depthsPending25. It pairs a Pack with the nonce and serialized body built for it,
    /// an int named previous, and a float retry value.
    /// </summary>
    private sealed class DepthsPending25 {
        public Pack pack;
        public string nonce, body;
        public int previous;
        public float retry;
    }

    private sealed class DepthsZero25 {
        public Enemy enemy;
        public int generation;
        public float retry;
    }

    /// <summary>
    /// The dead set is readonly and created with the object, so it is never null. The ids and kinds
    /// arrays start null until assigned.
    /// </summary>
    private sealed class DepthsState25 {
        public int generation, revision;
        public string nonce;
        public int[] ids, kinds;
        public readonly HashSet<int> dead = new HashSet<int>();
    }

    private readonly Dictionary<int, DepthsPending25> depthsPending25 = new Dictionary<int, DepthsPending25>();
    private readonly Dictionary<int, DepthsState25> depthsStates25 = new Dictionary<int, DepthsState25>();
    private readonly Dictionary<int, DepthsZero25> depthsZeros25 = new Dictionary<int, DepthsZero25>();

    /// <summary>
    /// Immutable description of a PvP action's hit area. Only the factories below can build one,
    /// and each factory decides what tolerance means. Circle ignores it (0). Cone uses it as a
    /// minimum cosine. Lane uses it as a half-width. Ground and Impact use it as a radius. Wall
    /// uses it as a fixed lateral half-extent of 4.3.
    /// </summary>
    internal readonly struct DepthsPvpAction {
        public readonly string Id;
        public readonly float Reach;
        public readonly bool AtImpact;
        private readonly DepthsPvpShape shape;
        private readonly float tolerance;
        private DepthsPvpAction(string id, float reach, DepthsPvpShape shape, float tolerance, bool atImpact = false) {
            Id = id;
            Reach = reach;
            this.shape = shape;
            this.tolerance = tolerance;
            AtImpact = atImpact;
        }
        internal static DepthsPvpAction Circle(string id, float reach) => new DepthsPvpAction(id, reach, DepthsPvpShape.Circle, 0);
        internal static DepthsPvpAction Cone(string id, float reach, float dot) => new DepthsPvpAction(id, reach, DepthsPvpShape.Cone, dot);
        internal static DepthsPvpAction Lane(string id, float reach, float width) => new DepthsPvpAction(id, reach, DepthsPvpShape.Lane, width);
        internal static DepthsPvpAction Ground(string id, float reach, float radius) => new DepthsPvpAction(id, reach, DepthsPvpShape.Ground, radius);
        /// <summary>
        /// Same shape as Ground, but with AtImpact set. Contains then widens its range check to
        /// Reach plus the radius, so targets at the edge of the landing circle beyond Reach still
        /// count.
        /// </summary>
        internal static DepthsPvpAction Impact(string id, float reach, float radius) => new DepthsPvpAction(id, reach, DepthsPvpShape.Ground, radius, true);
        /// <summary>
        /// The tolerance of 4.3 bounds sideways distance only. Depth is fixed in Contains: points
        /// must lie between 1.95 and 4.45 ahead of the origin (3.2 ± 1.25).
        /// </summary>
        internal static DepthsPvpAction Wall(string id, float reach) => new DepthsPvpAction(id, reach, DepthsPvpShape.Wall, 4.3f);
        /// <summary>
        /// Only Wall actions report true here.
        /// </summary>
        public bool KeepsAim => shape == DepthsPvpShape.Wall;
        /// <summary>
        /// Tests horizontal distance only (y is zeroed) against tolerance. Example: radius 2,
        /// center (0,0,0), point (1,5,1.5) gives a squared distance of 3.25, which is ≤ 4, so it is
        /// inside. A Circle action has tolerance 0, so only a point exactly at the center passes.
        /// </summary>
        public bool InsideImpact(Vector3 center, Vector3 point) {
            Vector3 d = point - center;
            d.y = 0;
            return d.sqrMagnitude <= tolerance * tolerance;
        }
        /// <summary>
        /// Every test runs in the XZ plane. First comes a range check from origin, then the shape
        /// test, which measures relative to the aim direction. Circle only needs the range check.
        /// </summary>
        public bool Contains(Vector3 origin, Vector3 aim, Vector3 point) {
            Vector3 d = point - origin;
            d.y = 0;
            // Example: Impact with reach 6 and radius 2 gives an extent of 8, so a squared
            // distance of up to 64 passes this first check.
            float extent = AtImpact ? Reach + tolerance : Reach;
            if (d.sqrMagnitude > extent * extent) return false;
            if (shape == DepthsPvpShape.Circle) return true;
            Vector3 f = aim - origin;
            f.y = 0;
            if (shape == DepthsPvpShape.Ground) {
                // Aiming past Reach places the ground circle at the edge of range rather than at
                // the aim point. Example: origin 0, aim (10,0,0), Reach 6, radius 2 puts f at
                // (6,0,0). For point (7,0,0), the range check fails for Ground (49 > 36). For
                // Impact it passes (49 ≤ 64), and (d - f) = (1,0,0) is within the radius.
                f = Vector3.ClampMagnitude(f, Reach);
                return (d - f).sqrMagnitude <= tolerance * tolerance;
            }
            // When the aim lies within 0.1 of the origin horizontally, there is no usable
            // direction, so Cone, Lane and Wall reject every point.
            if (f.sqrMagnitude < .01f) return false;
            f.Normalize();
            // Points within 0.05 of the origin are rejected because their direction cannot be
            // normalized. The cosine threshold sets the half-angle: for example, 0.5 accepts up to
            // 60° either side of the aim.
            if (shape == DepthsPvpShape.Cone) return d.sqrMagnitude >= .0025f && Vector3.Dot(d.normalized, f) >= tolerance;
            // ahead projects the offset onto the aim direction. side is the absolute projection
            // onto (-f.z, 0, f.x), the aim rotated 90° in the plane, so it is the perpendicular
            // distance from the aim line.
            float ahead = Vector3.Dot(d, f), side = Mathf.Abs(Vector3.Dot(d, new Vector3(-f.z, 0, f.x)));
            if (shape == DepthsPvpShape.Wall) return Mathf.Abs(ahead - 3.2f) <= 1.25f && side <= tolerance;
            // Lane: the point must be at least 0.05 in front of the origin, so nothing behind is
            // hit. It must also be within tolerance on either side, which makes the full lane
            // width twice the tolerance.
            return ahead >= .05f && side <= tolerance;
        }
    }

    internal readonly struct DepthsPvpAttack {
        public readonly string Target;
        public readonly DepthsPvpAction Action;
        public readonly Vector3 Aim, Origin;
        private readonly string life;
        private readonly uint epoch;
        public DepthsPvpAttack(string target, DepthsPvpAction action, Vector3 aim, Vector3 origin) {
            Target = target;
            Action = action;
            Aim = aim;
            Origin = origin;
            life = I ? I.depthsPvpLife : null;
            epoch = I ? I.depthsPvpTransportEpoch : 0;
        }
        public bool Current => I && life != null && life == I.depthsPvpLife && epoch == I.depthsPvpTransportEpoch;
    }

    /// <summary>
    /// Inbound PvP union shape. Its revision, exposedUntil and serverNow fields are longs, unlike
    /// the int and float fields elsewhere.
    /// </summary>
    [Serializable]
    private sealed class DepthsPvpMessage {
        public string t, life, deathId, from, hitId, n, id;
        public int v, hp, mh, dead, d, armed, exposed, rootMs, armMs, lifeMs;
        public float x, z, px, pz;
        public long revision, exposedUntil, serverNow;
    }

    /// <summary>
    /// Outbound PvP messages are tagged "pvh" here, "pvt" for the toggle and "pvr" for the
    /// placement, each at version 1.
    /// </summary>
    [Serializable]
    private sealed class DepthsPvpHit {
        public string t = "pvh", a, to;
        public int v = 1;
    }

    [Serializable]
    private sealed class DepthsPkToggle {
        public string t = "pvt";
        public int v = 1, on;
    }

    [Serializable]
    private sealed class DepthsTrapPlacement {
        public string t = "pvr";
        public int v = 1;
        public float x, z;
    }

    /// <summary>
    /// Per-trap scene state: the marker object and its renderer, plus the armedAt and expiresAt
    /// times and the armed and friendly flags. The dictionary below keys these by string.
    /// </summary>
    private sealed class DepthsTrapMarker {
        public GameObject point;
        public MeshRenderer renderer;
        public float armedAt, expiresAt;
        public bool armed, friendly;
    }

    private readonly Dictionary<string, DepthsTrapMarker> depthsTrapMarkers = new Dictionary<string, DepthsTrapMarker>();
    private readonly List<string> expiredDepthsTraps = new List<string>();

    [Serializable]
    public sealed class ElyWireState {
        public int i, v;
        public float d, c;
    }

    [Serializable]
    public sealed class ElyHeroWire {
        public string id;
        public int r, s, o, cu;
    }

    [Serializable]
    public sealed class ElyWelcome {
        public ElyWireState[] m;
        public float vg;
        public ElyHeroWire[] h;
    }

    [Serializable]
    public sealed class ElyBossWire {
        public float hp, mh, a;
        public int f;
    }

    /// <summary>
    /// Extends the generic Msg with Ely fields. The es, esl and esd trio also appears on SElyPropS,
    /// SElyTg and SElyEp.
    /// </summary>
    [Serializable]
    private sealed class ElyMsg : Msg {
        public double st;
        public ElyWelcome ew;
        public ElyBossWire eb;
        public int es, cu;
        public float esl, esd;
    }

    /// <summary>
    /// Fixed-capacity slot arrays of 64, 32 and 32 entries, and 25 for elyTendAt, allocated once
    /// with the component. elyTokens starts at 12.
    /// </summary>
    private readonly ElyPendingMachine[] elyMachines = new ElyPendingMachine[64];
    private readonly ElyPendingProp[] elyProps = new ElyPendingProp[32];
    private readonly ElyPropWindow[] elyPropWindows = new ElyPropWindow[32];
    private readonly float[] elyTendAt = new float[25];
    private float elyTokens = 12;
    /// <summary>
    /// One hero message instance is created up front and reused, rather than allocating a new one
    /// per send.
    /// </summary>
    private readonly SElyHero elyHero = new SElyHero();
    private int elyStatusFrame = -1;

    /// <summary>
    /// Ely and Lode outbound messages all share the "lx" tag and are told apart by k. SElyProp and
    /// SPropAction default k to 2, SElyHero to 3, SElyTend to 4 and SElyPulse to 5. SElyMachine,
    /// SLode and SPylon leave k at 0, so the sender must set it.
    /// </summary>
    [Serializable]
    private sealed class SElyMachine {
        public string t = "lx";
        public int k, i, v;
        public float d, c;
    }

    [Serializable]
    private sealed class SElyTend {
        public string t = "lx";
        public int k = 4, i;
        public float d;
    }

    [Serializable]
    private sealed class SElyHero {
        public string t = "lx";
        public int k = 3, r, s, o, cu;
    }

    [Serializable]
    private sealed class SElyPulse {
        public string t = "lx";
        public int k = 5, i;
        public float x, z;
    }

    [Serializable]
    private class SElyProp {
        public string t = "lx";
        public int k = 2, o, i;
        public float x, z, a, l, r, tm;
    }

    /// <summary>
    /// Extends the k=2 prop message with the es, esl and esd trio. It therefore keeps the "lx" tag
    /// and k=2 of its base.
    /// </summary>
    [Serializable]
    private sealed class SElyPropS : SElyProp {
        public int es;
        public float esl, esd;
    }

    [Serializable]
    private sealed class SElyTg : STg {
        public int es;
        public float esl, esd;
    }

    [Serializable]
    private sealed class SElyEp : SEp {
        public int es;
        public float esl, esd;
    }

    [Serializable]
    private sealed class SElyBoss : SBoss {
        public ElyBossWire eb;
    }

    private readonly Dictionary<int, float> deadIds = new Dictionary<int, float>();
    private readonly Dictionary<int, float> pendingOwn = new Dictionary<int, float>();
    private readonly Dictionary<int, float> handedAt = new Dictionary<int, float>();
    private readonly Dictionary<int, float> noHandBack = new Dictionary<int, float>();
    private readonly Dictionary<int, float> reassertAt = new Dictionary<int, float>();
    private readonly Dictionary<int, float> adoptedAt = new Dictionary<int, float>();

    /// <summary>
    /// Six-element scratch buffer, reused instead of allocating an array each time.
    /// </summary>
    private readonly int[] appearanceScratch = new int[6];

    private float lastUpdateReal = -1f;
    private float sweepAt = -1f;
    private float graceUntil = -1f;
    private readonly List<string> heldHits = new List<string>();

    private readonly Dictionary<string, ClockSync> clocks = new Dictionary<string, ClockSync>();

    /// <summary>
    /// Static members are shared by every Net instance and outlive any single component. Remotes,
    /// Chat, HostId and these caches keep their contents until code clears them.
    /// </summary>
    static readonly Dictionary<int, float> credited = new Dictionary<int, float>();
    public static readonly Dictionary<string, RemotePlayer> Remotes = new Dictionary<string, RemotePlayer>();
    public static readonly List<ChatLine> Chat = new List<ChatLine>();
    public static string HostId = "";
    static readonly HashSet<string> pastIds = new HashSet<string>();
    static float lastDropShare = -9f, lastEmote = -9f;
    /// <summary>
    /// Reusable send buffers, with capacities of 128 enemies and 768 floats preset to limit
    /// regrowth.
    /// </summary>
    readonly List<Enemy> sendList = new List<Enemy>(128);
    readonly List<float> sendBuf = new List<float>(768);
    readonly Dictionary<int, SHit> dots = new Dictionary<int, SHit>();
    readonly Dictionary<int, float> predicted = new Dictionary<int, float>();
    readonly Dictionary<string, PState> unplaced = new Dictionary<string, PState>();
    readonly Dictionary<string, int> remoteEarlyBalances = new Dictionary<string, int>();
    int lastSentAn = -1;
    readonly SharedRoomAdmission sharedAdmission = new SharedRoomAdmission();
    private static readonly Dictionary<string, float> lodeCounters =
        new Dictionary<string, float>();

    private static readonly Dictionary<string, AuraStamp05> auraStamps05 =
        new Dictionary<string, AuraStamp05>();

    /// <summary>
    /// Fixed-capacity Lode slot arrays. The three pylon arrays run in parallel with five entries
    /// each; lodePylonDelta starts every entry at -1.
    /// </summary>
    private readonly PendingAction[] lodeActions = new PendingAction[96];
    private readonly PendingMachine[] lodeMachines = new PendingMachine[48];
    private readonly PendingProp[] lodeProps = new PendingProp[64];
    private readonly PropWindow[] lodePropWindows = new PropWindow[64];
    private readonly int[] lodePylonDelta = new[] { -1, -1, -1, -1, -1 };
    private readonly bool[] lodePylonDischarge = new bool[5];
    private readonly bool[] lodePylonBefore = new bool[5];
    private float lodeTokens = 12f;
    private int lodestarDepthsPolicy = -1;
    private readonly HashSet<int> lodeRuntimeActive = new HashSet<int>();
    private readonly List<LodeMobWire> lodeRowsOut =
        new List<LodeMobWire>(32);
    private readonly float[] lodeBlastAt =
        new float[26];
    /// <summary>
    /// Shared attack payload, carried as lh by LodeMsg, SLodeTg and SLodeEp.
    /// </summary>
    [Serializable]
    public sealed class LodeAttackWire {
        public int o, el, ub, dc, me, q, it, ar, gd, ns, vp;
        public string ht, hu;
        public float d, kn, stn, rot, slw, sld, bdp, bdu, ldp, ldu, hx, hz, ax, az, dur, hm;
    }

    /// <summary>
    /// Uses the same "hit" tag as SHit, but carries lc and ct instead of SHit's damage and status
    /// fields.
    /// </summary>
    [Serializable]
    private sealed class SLodeCounter {
        public string t = "hit", to;
        public int eid, lc, ct;
    }

    [Serializable] public sealed class LodePropWire {
        public string id, ac, u;
        public int o, i, pi, q, e, mv;
        public float x, z, a, l, r, tm, pd;
    }

    [Serializable]
    private sealed class SPropAction {
        public string t = "lx", u;
        public int k = 2, o, pi, q, eid;
        public float x, z, a;
    }

    [Serializable] public sealed class LodeWireState {
        public int i, v;
        public float d, c, np;
        public string id;
    }

    [Serializable]
    private sealed class SLode {
        public string t = "lx";
        public int k, i, v, o, pi, hw;
        public float d, c, np, x, z, a, l, r, tm, pd;
    }

    [Serializable]
    private sealed class SPylon {
        public string t = "lx";
        public int k, i, v, g;
        public float d;
    }

    [Serializable] public sealed class LodeBossWire {
        public int sf;
        public float x, z, d, hp, mh;
    }

    [Serializable] public sealed class LodeMobWire {
        public int o, h, r, fl, fb, cb;
        public string u;
        public float an, ex, rv, iv, fo, ha, sh, sp, ax, az, ch, mg, dm, cu;
    }

    /// <summary>
    /// Extends Msg with the Lode state, mob, boss, prop and attack payloads. The S-prefixed
    /// subclasses below add the same payloads to the base outbound enemy, boss, telegraph and ep
    /// messages.
    /// </summary>
    [Serializable]
    private sealed class LodeMsg : Msg {
        public LodeWireState[] lw;
        public LodeMobWire[] ls;
        public LodeBossWire lb;
        public LodePropWire[] lpr;
        public LodeAttackWire lh;
    }

    [Serializable]
    private sealed class SLodeEnemies : SEnemies {
        public LodeMobWire[] ls;
    }

    [Serializable]
    private sealed class SLodeBoss : SBoss {
        public LodeBossWire lb;
    }

    [Serializable]
    private sealed class SLodeTg : STg {
        public LodeAttackWire lh;
    }

    [Serializable]
    private sealed class SLodeEp : SEp {
        public LodeAttackWire lh;
    }

    /// <summary>
    /// Per-key clock record in the clocks dictionary. off starts at 0 and jit at 0.03. The gap and
    /// last arrays each hold two values, with last starting at -1 and init starting false.
    /// </summary>
    private class ClockSync {
        public bool init;
        public float off = 0, jit = .03f;
        public readonly float[] gap = { 0f, 0f };
        public readonly float[] last = { -1f, -1f };
    }

    [Serializable]
    private class ActivityQuestWire {
        public int s, k, e, g, bv, bl, bc, br, bx, bq;
        public string c, bm;
    }

    [Serializable]
    private class ActivitySourceWire {
        public string sk, c;
        public int eid;
    }

    /// <summary>
    /// Every activity packet is tagged "av" at version 1, and op distinguishes them. The honey
    /// fields sit on ActivityHoneyPacket, so both hit packets inherit them.
    /// </summary>
    [Serializable]
    private class ActivityPacket {
        public string t = "av";
        public int v = 1;
        public string op;
        public string n;
        public int cid;
    }

    [Serializable]
    private class ActivityHoneyPacket : ActivityPacket {
        public string hpId;
        public int hq;
        public float hx, hz, hr, ht;
    }

    /// <summary>
    /// Enemy hit packet: the honey fields plus enemy id, damage, hp and attribution strings.
    /// </summary>
    [Serializable]
    private class ActivityHitPacket : ActivityHoneyPacket {
        public int eid;
        public int p;
        public int dot;
        public float d;
        public float hp;
        public string c, by;
    }

    /// <summary>
    /// Boss variant of the hit packet, with no enemy id and no c field.
    /// </summary>
    [Serializable]
    private class ActivityBossHitPacket : ActivityHoneyPacket {
        public int p;
        public int dot;
        public float d;
        public float hp;
        public string by;
    }

    [Serializable]
    private class ActivityContractsPacket : ActivityPacket {
        public ActivityQuestWire[] qs;
    }

    [Serializable]
    private class ActivitySourcesPacket : ActivityPacket {
        public ActivitySourceWire[] srcs;
    }

    [Serializable]
    private class ActivityLootPacket : ActivityPacket {
        public string id, sid, c;
        public int dk, gold;
        public CharSave.SItem it;
    }

    [Serializable]
    private class ActivityCapturePacket : ActivityPacket {
        public string id;
        public int wi, species, sh, mp;
    }


    [Serializable]
    private class ActivityAbsolutionPacket : ActivityPacket {
        public int cy;
    }

    [Serializable]
    private class ActivityInteractionPacket : ActivityPacket {
        public string id;
        public float x, z;
    }

    /// <summary>
    /// Pairs a ClientWebSocket with two concurrent string queues, so one thread can enqueue while
    /// another dequeues without extra locking. state, timedOut and disposed are volatile, so writes
    /// from one thread are seen promptly by the other.
    /// </summary>
    private sealed class NativeLink {
        // One receive buffer: a frame longer than this arrives in pieces (64 KiB).
        public const int MaxInbound = 64 * 1024;
        public readonly ClientWebSocket socket = new ClientWebSocket();
        public Task lifetime;
        public readonly ConcurrentQueue<string> incoming = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> outgoing = new ConcurrentQueue<string>();
        public volatile int state;
        public volatile bool timedOut, disposed;
    }

    public class ChatLine {
        public string name, text, url;
        public float t;
        public bool mine, system, old, vip;
    }

    /// <summary>
    /// Serializable snapshot of one player's appearance, stats, PvP values and position, used alone
    /// as p and in arrays as ps in Msg.
    /// </summary>
    [Serializable]
    public class PState {
        public string id, n, a, cls;
        public int lv, g, an, hp, mh, av, lr, pet, vip, eb, va, vak, vc, ia, pvp, pva, pve, pvc, bpc;
        public int[] ap, lo;
        public SeasonWardrobe.Piece[] bp;
        public float x, z, vx, vz, y;
    }

    [Serializable]
    private class HistLine {
        public string n, m;
        public float a;
    }

    /// <summary>
    /// Generic inbound shape holding the union of fields across many message kinds. Which fields
    /// are meaningful depends on t, and fields shared by name, such as x or d, are reused across
    /// kinds.
    /// </summary>
    [Serializable]
    private class Msg {
        public string t, id, n, m, to, from, error;
        public int a, lv, an, hp, mh, eid, cr, el, sh, lr, slRequired, ld, ldPolicy;
        public float x, z, vx, vz, y, d, dx, dz, r, l, w, ang, tm, sp, rg, cg, cb, crr, ts, kn, stn, rot, slw, sld, bdp, bdu, ldp, ldu;
        public int dc, dw, dot, prv, pv, pvp, pvl, pva, pve, pvc, av, pet, vip, k, i, v, o, pc, s, f, ov, pi, q, hw, mw, lc, ct, va, vak, vc, ia;
        public float c, np, pa, pd;
        public string hr, ac, u;
        public int[] ap;
        public HistLine[] h;
        public SeasonWardrobe.Piece[] bp;
        public int bpc;
        public PState p;
        public PState[] ps;
        public float[] e;
        public int[] ea, dg, dv;
        public string[] ids;
        public int ex, vk, ph, ra, pw;
        public int[] lo;
        public string tg;
        public int sd, pb, bst;
        public float[] fx;
        public int[] fk;
        public float tx, tz, bx, bz, by, ago;
        public int am, tb, wi, kl;
        public float mhf, hpf;
    }

    [Serializable]
    private class SEnemies {
        public string t = "e";
        public float[] e;
        public float ts;
        public int[] dg;
    }

    [Serializable]
    private class SKill {
        public string t = "k";
        public int eid, tb, sd;
        public int[] dg;
    }

    [Serializable]
    private class SOwn {
        public string t = "own";
        public int[] ea, dg;
        public string[] ids;
    }

    [Serializable]
    private class SHit {
        public string t = "hit", to;
        public int[] dg;
        public int eid, cr, el, dot;
        public float d, dx, dz, kn, stn, rot, slw, sld, bdp, bdu, ldp, ldu;
    }

    [Serializable]
    private class STg {
        public string t = "tg";
        public int sh;
        public float x, z, dx, dz, r, l, w, ang, tm, d, crr, cg, cb;
    }

    [Serializable]
    private class SEp {
        public string t = "ep";
        public float x, z, dx, dz, sp, rg, d, crr, cg, cb;
    }

    /// <summary>
    /// Opening message tagged "hello". Its protocol and capability integers default to the values
    /// shown and are sent as given unless overwritten. The name, class, level, appearance and
    /// position are filled by the sender.
    /// </summary>
    [Serializable]
    private class Hello {
        public string t = "hello";
        public string slc = "606ce80bb5037a9d7352830248ba94cc";
        public int pv = 5, sl = 1, dc = 1, eb = 3, rsp = 1, px = 1, aup = 1, pvp = 1, pvc = 1;
        public string name, cls, title, prev;
        public int lv, av, pet, fr, ia, dxp, pvd;
        public int[] ap, lo;
        public float x, z;
    }

    [Serializable]
    private class SAppearance {
        public string t = "ap";
        public int av = 1;
        public int pet, ia;
        public int[] ap, lo;
    }

    [Serializable]
    private class SState {
        public string t = "s";
        public float x, z, vx, vz, y, ts;
        public int an, hp, mh, lv, vc;
    }

    [Serializable]
    private class SCast {
        public string t = "c";
        public int a, ex, vk, ph;
        public float x, z, w, dx, dz, ts;
    }

    [Serializable]
    private class SChat {
        public string t = "m";
        public string m;
    }

    /// <summary>
    /// t has no default here, and neither does it on SWild or SRift, so one class serves several
    /// tags that the sender chooses.
    /// </summary>
    [Serializable]
    private class SBoss {
        public string t, tg;
        public int a, sd, ph, lv, pb, bst, hp, mh;
        public float x, z, y, w;
    }

    /// <summary>
    /// Outbound boss attack tagged "ba" with am defaulting to 1. The t and b coordinate pairs hold
    /// two separate positions.
    /// </summary>
    [Serializable]
    private class SBossAtk {
        public string t = "ba", tg;
        public int am = 1;
        public int a, sd, ph, mw;
        public float tx, tz, bx, bz, by;
    }

    [Serializable]
    private class SBossRel {
        public string t = "bw";
        public int rel = 1;
    }

    [Serializable]
    private class SBossHeat {
        public string t = "bq";
        public float d;
    }

    [Serializable]
    private class SBossBrazier {
        public string t = "bz";
        public int a, v;
    }

    [Serializable]
    private class SBossHit {
        public string t = "bh";
        public int cr, el, dot;
        public float d, dx, dz, kn, slw, sld, bdp, bdu, ldp, ldu;
    }

    [Serializable]
    private class SWild {
        public string t, to;
        public int wi, a, sh, lv, cr, el, dot, kl;
        public float x, z, y, hpf, mhf, d, dx, dz, kn, slw, sld, bdp, bdu, ldp, ldu;
    }

    [Serializable]
    private class SThaw {
        public string t = "fs";
        public float[] fx;
        public int[] fk;
    }

    [Serializable]
    private class SRift {
        public string t;
        public int a, ph;
        public float x, z;
    }

    [Serializable]
    private class SDrop {
        public string t = "lt";
        public int ra, pw;
        public float x, z;
    }

    [Serializable]
    private class SEv {
        public string t = "ev";
        public int a, sd;
    }

    [Serializable]
    private class SHz {
        public string t = "hz";
        public int a;
        public float x, z, dx, dz, d, w;
    }

    /// <summary>
    /// Static activity state shared across Net instances. It holds enemy ids in a set, drops keyed
    /// by Item with a separate removal list, capture entries in a list with initial capacity 16,
    /// and sources mapped by string.
    /// </summary>
    private static readonly HashSet<int> activityBorn = new HashSet<int>();
    private static readonly Dictionary<Item, ActivityDrop> activityDrops =
        new Dictionary<Item, ActivityDrop>();
    private static readonly List<Item> activityRemove = new List<Item>();
    private static readonly List<ActivityCapturePending> activityCaptures =
        new List<ActivityCapturePending>(16);
    private static readonly Dictionary<string, string> activitySources =
        new Dictionary<string, string>();
    /// <summary>
    /// Starts at int.MinValue.
    /// </summary>
    private static int activityAbsolutionAsked = int.MinValue;
    private static string activityNonce = "";
    private static string activityAccount = "";
    private static string activityQuestSignature = "";
}

} // namespace Jalsafen
