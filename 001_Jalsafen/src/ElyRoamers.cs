using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
/// Forwards frame updates and destruction to its enemy's rare-roamer logic.
public sealed class ElyRareDriver : MonoBehaviour
{
    public Enemy e;
    void Update() { if (e) e.ElyRareFrame(Time.deltaTime); }
    void OnDestroy() { if (e) e.ElyRareGone(); }
}

/// A roamer's route on the meadow: densified, pushed clear of pack camps, and
/// walked out and back on a shared clock so every client sees the same position.
public sealed class ElyRoamerRoute
{
    public readonly int id;
    /// <summary>
    /// Indexed along with cum, so cum[i] is the arc length at p[i].
    /// </summary>
    public readonly Vector3[] p;       // densified and declumped, Y zeroed
    public readonly float[] cum;
    public readonly float len;
    public readonly bool clock;
    public readonly int keptOut;       // samples pushed clear of pack camps
    readonly double phase;
    static readonly ElyRoamerRoute[] routes = new ElyRoamerRoute[3];
    /// <summary>
    /// Starts at int.MinValue so the first Get always matches no load serial and clears the cache.
    /// </summary>
    static int serial = int.MinValue;

    public static ElyRoamerRoute Get(int id, float bodyR)
    {
        // Only three routes exist; route 0 runs without the clock flag and 1 and 2 with it.
        if (id < 0 || id > 2) return null;
        // Routes are rebuilt after each load, because pack camps and blockers may have moved.
        // bodyR only takes effect on the first build after a load.
        if (serial != ElyLight.LoadSerial) { serial = ElyLight.LoadSerial; routes[0] = routes[1] = routes[2] = null; }
        if (routes[id] == null)
        {
            Vector3[] src = id == 0 ? MapLayout.ElyGnomonRoute : (id == 1 ? MapLayout.ElyTallyWest : MapLayout.ElyTallyEast);
            if (src == null || src.Length < 2) return null;
            routes[id] = new ElyRoamerRoute(id, src, id != 0, bodyR);
        }
        return routes[id];
    }

    ElyRoamerRoute(int id, Vector3[] src, bool clock, float bodyR)
    {
        this.id = id;
        this.clock = clock;
        var raw = new List<Vector3>(512);
        var a0 = src[0]; a0.y = 0f; raw.Add(a0);
        for (int i = 1; i < src.Length; i++)
        {
            var a = src[i - 1]; a.y = 0f; var b = src[i]; b.y = 0f;
            float d = Vector3.Distance(a, b);
            // Cuts each leg into steps of at most one unit, so the declump can move single spots
            // without cutting corners. A 2.5 leg gives three points.
            int steps = Mathf.Max(1, Mathf.CeilToInt(d / 1f));
            for (int s = 1; s <= steps; s++) raw.Add(Vector3.Lerp(a, b, s / (float)steps));
        }

        // The declump: each sample inside a non-roamer pack's ring is pushed out to
        // just past that ring, if the spot there is open. Two passes over the route;
        // only the first counts kept-out samples.
        var pks = Spawner.Packs;
        int kept = 0;
        // A second pass catches samples that a later pack pushed back into an earlier pack's ring.
        for (int pass = 0; pass < 2; pass++)
        for (int i = 0; i < raw.Count; i++)
        {
            var q = raw[i];
            bool moved = false;
            for (int k = 0; k < pks.Count; k++)
            {
                var pk = pks[k];
                if (pk == null || pk.kinds == null || IsRoamerPack(pk)) continue;
                // The ring keeps 4.2 units clear past the pack radius. Samples are placed 0.2
                // beyond it so they aren't caught again at the edge.
                float ring = pk.radius + 4.2f;
                var rel = q - pk.center; rel.y = 0f;
                float m = rel.magnitude;
                if (m >= ring) continue;
                Vector3 n;
                if (m > 0.01f) n = rel / m;
                else
                {
                    var t = raw[Mathf.Min(raw.Count - 1, i + 1)] - raw[Mathf.Max(0, i - 1)]; t.y = 0f;
                    n = t.sqrMagnitude > 0.0001f ? new Vector3(t.z, 0f, -t.x).normalized : Vector3.right;
                }
                var push = pk.center + n * (ring + 0.2f); push.y = 0f;
                // A pushed spot that is blocked is not used, and the sample stays inside the ring.
                if (Open(push, bodyR)) { q = push; moved = true; }
            }
            if (moved && pass == 0) kept++;
            raw[i] = q;
        }
        keptOut = kept;
        p = raw.ToArray();

        cum = new float[p.Length];
        float acc = 0f;
        for (int i = 1; i < p.Length; i++)
        {
            float dx = p[i].x - p[i - 1].x, dz = p[i].z - p[i - 1].z;
            acc += Mathf.Sqrt(dx * dx + dz * dz);
            cum[i] = acc;
        }
        // The 0.01 floor keeps Clock from dividing by zero when every point lies in one spot.
        len = Mathf.Max(0.01f, acc);
        // Spaces the three routes apart on the shared clock by 131 units of distance each.
        phase = id * 131d;
    }

    static bool IsRoamerPack(Pack pk)
    {
        for (int i = 0; i < pk.kinds.Length; i++)
            if (pk.kinds[i] == EnemyKind.Gnomon || pk.kinds[i] == EnemyKind.Longwalker) return true;
        return false;
    }

    static bool Open(Vector3 q, float r)
    {
        if (!World.Walkable(q) || World.InSafeZone(q) || World.Blocked(q, Mathf.Max(0.5f, r * 0.8f))) return false;
        var ar = MapLayout.ElyArena; var dx = q.x - ar.x; var dz = q.z - ar.z;
        // Spots within 32 units of the arena centre never count as open.
        return dx * dx + dz * dz > 32f * 32f;
    }

    int Seg(float s)
    {
        // Finds the first index whose cum is at least s; with equal cum values the earliest one
        // wins.
        int lo = 1, hi = p.Length - 1;
        while (lo < hi) { int mid = (lo + hi) / 2; if (cum[mid] < s) lo = mid + 1; else hi = mid; }
        return Mathf.Clamp(lo, 1, p.Length - 1);
    }

    public Vector3 At(float s)
    {
        if (p.Length < 2) return p[0];
        s = Mathf.Clamp(s, 0f, len);
        int i = Seg(s);
        // Points that collapsed into one spot during the declump give a zero-length segment, so
        // the floor avoids dividing by zero.
        float seg = Mathf.Max(1e-4f, cum[i] - cum[i - 1]);
        return Vector3.Lerp(p[i - 1], p[i], Mathf.Clamp01((s - cum[i - 1]) / seg));
    }

    public Vector3 Dir(float s)
    {
        if (p.Length < 2) return Vector3.forward;
        int i = Seg(Mathf.Clamp(s, 0f, len));
        var d = p[i] - p[i - 1]; d.y = 0f;
        return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
    }

    /// Arc length of the nearest point on the route to a position.
    public float Project(Vector3 q)
    {
        float best = float.MaxValue, at = 0f;
        for (int i = 1; i < p.Length; i++)
        {
            var a = p[i - 1]; var b = p[i];
            float dx = b.x - a.x, dz = b.z - a.z;
            float len2 = dx * dx + dz * dz;
            float t = len2 > 1e-6f ? Mathf.Clamp01(((q.x - a.x) * dx + (q.z - a.z) * dz) / len2) : 0f;
            float ex = a.x + dx * t - q.x, ez = a.z + dz * t - q.z;
            float d = ex * ex + ez * ez;
            if (d < best) { best = d; at = cum[i - 1] + (cum[i] - cum[i - 1]) * t; }
        }
        return at;
    }

    /// One lap in two legs, out and back, offset by the route's phase.
    public void Clock(double now, float speed, out float s, out int dir)
    {
        double twoLen = len * 2.0;
        double u = now * speed + phase;
        // Wraps like a floor-based modulo, so a negative u still lands in [0, 2·len). With len 50
        // and u 130, wrapped is 30 going out; with u 170 it is 70, which gives s 30 going back.
        double wrapped = u - System.Math.Floor(u / twoLen) * twoLen;
        if (wrapped <= len) { s = (float)wrapped; dir = 1; return; }
        s = (float)(twoLen - wrapped); dir = -1;
    }
}

/// The Wayfarer's Grace: a timed damage and move-speed boost, given once per
/// clock cycle.
public static class ElyWayfarer
{
    static float until;
    static int givenCycle = int.MinValue;
    static float appliedMove = float.NaN;   // MoveMul right after the fallback in Tick applied the grace
    static bool hooked;                     // true once Stats has been called; Tick's fallback then stands down

    /// <summary>
    /// Only one grace per ElyClock cycle; Give sets this.
    /// </summary>
    public static bool Available { get { return givenCycle != ElyClock.Cycle; } }
    public static bool Active { get { return until > Time.time && World.Map == MapId.Elysium; } }
    public static float Left { get { return Mathf.Max(0f, until - Time.time); } }
    static float Dmg { get { return LiveConfig.F("ely.wayfarer", 0.08f, 0f, 0.15f); } }
    static float Move { get { return LiveConfig.F("ely.wayfarer.speed", 0.10f, 0f, 0.15f); } }

    public static void Stats(Player p)
    {
        hooked = true;
        if (!p || p != Player.I || p.ghost || !Active) return;
        // Applied on top of the stats that RecalcStats has just rebuilt. This also marks the hook
        // as present even when it returns early.
        p.DmgMul *= 1f + Dmg; p.MoveMul += Move;
    }

    /// Starts the grace for this clock cycle and announces it unless ElyRule is quiet.
    public static void Give(Player p)
    {
        if (!p || p.ghost) return;
        givenCycle = ElyClock.Cycle;
        until = Time.time + LiveConfig.F("ely.wayfarer.secs", 180f, 60f, 300f);
        // Clears the fallback marker so Tick applies the grace again after the recalc.
        appliedMove = float.NaN;
        ElyRoamerFx.Ensure();
        p.RecalcStats();
        if (!ElyRule.Quiet)
        {
            Hud.Callout(p.Pos + Vector3.up * 2.6f, "WAYFARER'S GRACE", Art.Hex("7fe8e0"), 1.3f);
            Hud.Log("Wayfarer's Grace: +8% damage and +10% move speed for 3 minutes.", Art.Hex("7fe8e0"));
        }
        Fx.Glow(p.Pos + Vector3.up * 0.4f, Art.Hex("7fe8e0"), 14, 0.9f, 1.6f, 0.10f, 0.9f);
        Sfx.PlayAt("chime", p.Pos, 0.35f, 0.08f);
    }

    /// Ends the grace and recalcs stats once it runs out; while Stats has never been
    /// called, applies the grace itself whenever MoveMul has changed since it last did.
    public static void Tick()
    {
        if (until <= 0f) return;
        var p = Player.I;
        // The grace ends on expiry, on leaving the map, or when the player turns ghost or is gone.
        // until is set to 0 so later ticks return early.
        if (!Active || !p || p.ghost) { until = 0f; appliedMove = float.NaN; if (p) p.RecalcStats(); return; }
        // A change in MoveMul means stats were rebuilt without the grace, so it is added again.
        // Comparing with NaN is always unequal, so the first tick after it is cleared always
        // applies it.
        if (!hooked && p.MoveMul != appliedMove) { p.DmgMul *= 1f + Dmg; p.MoveMul += Move; appliedMove = p.MoveMul; }
    }

    // Lets the grace be given again in the current cycle.
    public static void QaReset() { givenCycle = int.MinValue; }
}
}
