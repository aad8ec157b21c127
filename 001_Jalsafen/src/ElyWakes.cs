/*
 * Ground hazards, crowd control and visuals for the Elysium map, in four independent components.
 * ShallowsWakes keeps a single lazily created manager with eight wake slots of ten pooled strip
 * segments each. Lay, or a network prop routed through OnRemote, fills a slot; its Update grows,
 * fades and hides the strips and deals a damage tick every half second to the local player
 * standing on an unlit segment. ShallowsHook reacts to a network status by pulling the local
 * player after a short windup, and a dash cancels the pull. ElyBlockoutRig builds swappable day
 * and night shapes and animates them, and GoblinPrint recycles a fixed ring of fading ground
 * prints.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Skimstrider wake: a burning lane an enemy lays on the ground. Unlit segments
    // damage the local player standing in them; wakes are synced to other clients
    // as a prop.
    public sealed class ShallowsWakes : MonoBehaviour
    {
        /// <summary>
        /// Used both to register the receive handler and as the type sent by Lay, so remote copies
        /// of a wake come back through OnRemote.
        /// </summary>
        public const int PropType = 2;
        const int MaxWakes = 8;
        /// <summary>
        /// One segment per unit of length, so a wake is at most 10 units long; seg and litSeg are
        /// flat arrays indexed slot * Segs + segment.
        /// </summary>
        const int Segs = 10;

        /// <summary>
        /// o lies on y = 0 and d is a unit horizontal direction. len is clamped to 1..10 and until
        /// is born plus 0.5..4 seconds. nextTick paces damage every 0.5 s and nextLight paces light
        /// checks every 0.25 s. Because this is a struct, Update reads a copy and writes changes
        /// back through wakes[w].
        /// </summary>
        struct Wake { public bool on; public int owner; public Pack pack; public Vector3 o; public Vector3 d; public float len, w; public float born, until; public float fallback; public float nextTick; public float nextLight; }

        /// <summary>
        /// The one manager created by Ensure; the static queries treat a missing manager as no live
        /// wakes.
        /// </summary>
        static ShallowsWakes I;
        static Mesh quad;                 // cinder-crust strip with the sand showing through cracks
        static Material mat;

        readonly Wake[] wakes = new Wake[MaxWakes];
        readonly Transform[] seg = new Transform[MaxWakes * Segs];
        /// <summary>
        /// True for a segment found standing in light; such a segment is hidden and deals no
        /// damage.
        /// </summary>
        readonly bool[] litSeg = new bool[MaxWakes * Segs];

        [RuntimeInitializeOnLoadMethod]
        static void Wire()
        {
            ElyWorks.RegisterProp(PropType, OnRemote);
        }

        /// <summary>
        /// Rebuilds a wake from the compact integers Lay sends. radius is in units of 0.6, so 2
        /// gives width 1.2 and 5 gives 3.0, clamped to 1.8. length is capped at 10 segments and
        /// seconds at 4.
        /// </summary>
        static void OnRemote(int owner, Vector3 p, float angle, int length, int radius, int seconds)
        {
            if (World.Map != MapId.Elysium || length <= 0 || seconds <= 0) return;
            Enemy src;
            Enemy.ByNet.TryGetValue(owner, out src);
            // A sender of any other kind is dropped, so the wake gets no pack, no fallback damage
            // and no fire effect.
            if (src && src.kind != EnemyKind.Skimstrider) src = null;
            // Inverts the Atan2(d.x, d.z) angle computed in Lay back into a forward direction.
            var d = Quaternion.Euler(0, angle, 0) * Vector3.forward;
            Add(owner, src, p, d, Mathf.Min(Segs, length), Mathf.Clamp(radius * 0.6f, 0.6f, 1.8f), Mathf.Min(4f, seconds));
        }

        /// <summary>
        /// Counts wakes of the same pack that are still on and not yet expired; returns 0 with no
        /// manager or a null pack.
        /// </summary>
        static int LiveFor(Pack pack, float now)
        {
            if (!I || pack == null) return 0;
            int n = 0;
            for (int i = 0; i < MaxWakes; i++) if (I.wakes[i].on && now < I.wakes[i].until && I.wakes[i].pack == pack) n++;
            return n;
        }

        // A pack may have at most 2 live wakes, and a new strike may not lie
        // near-parallel on top of a live wake of the same pack.
        public static bool CanLay(Enemy e, Vector3 o, Vector3 d, float len)
        {
            if (!e || !I) return true;
            float now = Time.time;
            // A null pack skips the two-wake cap.
            if (e.pack != null && LiveFor(e.pack, now) >= 2) return false;
            var mid = o + d * (len * 0.5f);
            for (int i = 0; i < MaxWakes; i++)
            {
                var w = I.wakes[i];
                if (!w.on || now >= w.until || w.pack != e.pack) continue;
                // Abs lets a strike laid in the opposite direction count as parallel as well.
                if (Mathf.Abs(Vector3.Dot(w.d, d)) < 0.906f) continue;    // not near-parallel (~25deg)
                var rel = mid - w.o; rel.y = 0;
                float along = Vector3.Dot(rel, w.d);
                float across = Mathf.Abs(Vector3.Dot(rel, Vector3.Cross(Vector3.up, w.d)));
                // The new strike's midpoint is measured in the live wake's frame. It is blocked
                // within 3 units sideways and inside the wake's length padded by half the new
                // length: a live wake of length 6 with a new length of 4 blocks midpoints from -2
                // to 8 along its axis.
                if (across < 3f && along > -len * 0.5f && along < w.len + len * 0.5f) return false;
            }
            return true;
        }
        /// <summary>
        /// Lays a wake locally and, when send is set, broadcasts it. Width and time are packed for
        /// OnRemote: width 1.2 sends 2, which decodes to 1.2 again, and 2.3 s rounds up to 3.
        /// </summary>
        public static void Lay(Enemy owner, Vector3 o, Vector3 d, float len, float width, float secs, bool send)
        {
            if (!owner || World.Map != MapId.Elysium) return;
            // A direction with no horizontal part cannot orient a strip, so the call is dropped.
            d.y = 0; if (d.sqrMagnitude < 0.0001f) return; d.Normalize(); o.y = 0;
            Add(owner.netId, owner, o, d, len, width, secs);
            // A net id of 0 is never broadcast.
            if (send && owner.netId != 0)
            {
                float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                Net.SendElyProp(owner.netId, PropType, o, a, Mathf.RoundToInt(len), Mathf.RoundToInt(width / 0.6f), Mathf.CeilToInt(secs));
            }
        }

        /// <summary>
        /// Takes the first free or expired slot; when all eight are live, the one born earliest is
        /// overwritten.
        /// </summary>
        static void Add(int ownerId, Enemy src, Vector3 o, Vector3 d, float len, float width, float secs)
        {
            if (!Ensure()) return;
            float now = Time.time;
            int slot = -1; float oldest = float.MaxValue;
            for (int i = 0; i < MaxWakes; i++)
            {
                if (!I.wakes[i].on || now >= I.wakes[i].until) { slot = i; break; }
                if (I.wakes[i].born < oldest) { oldest = I.wakes[i].born; slot = i; }
            }
            if (slot < 0) return;
            o.y = 0; d.y = 0; d.Normalize();
            // 15% of the source's damage, handed to Enemy.ShWakeTick when the damage ticks
            // resolve.
            float fallback = src ? src.dmg * 0.15f : 0f;
            I.wakes[slot] = new Wake { on = true, owner = ownerId, pack = src ? src.pack : null, o = o, d = d,
                len = Mathf.Clamp(len, 1, Segs), w = width, born = now, until = now + Mathf.Clamp(secs, 0.5f, 4f),
                fallback = fallback, nextTick = now + 0.5f, nextLight = now };
            float ang = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            int seg = Mathf.Clamp(Mathf.CeilToInt(I.wakes[slot].len), 1, Segs);
            // Segment count is ceil(len) and each covers len / count: length 6.5 gives 7 segments
            // 0.929 long, centred at 0.464, 1.393 and so on.
            float step = I.wakes[slot].len / seg;
            for (int i = 0; i < Segs; i++)
            {
                var t = I.seg[slot * Segs + i]; if (!t) continue;
                bool on = i < seg;
                // Cleared so a reused slot does not inherit the light state of its previous wake.
                I.litSeg[slot * Segs + i] = false;
                if (!on) { if (t.gameObject.activeSelf) t.gameObject.SetActive(false); continue; }
                // Each segment is lifted 0.035 plus 0.0004 per index, which keeps overlapping
                // strips at distinct heights.
                t.position = o + d * (step * (i + 0.5f)) + Vector3.up * (0.035f + i * 0.0004f);
                t.rotation = Quaternion.Euler(0, ang, 0);
                // Length starts near zero; Update sets the real segment length as the wake grows
                // in.
                t.localScale = new Vector3(width, 1f, 0.001f);
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
            }
            if (src) Fx.Fire(o + d * (len * 0.5f), 4, 0.4f, 0.8f, 0.14f);
        }

        /// <summary>
        /// Creates the manager only on Elysium and only once WorldGen.DynRoot exists. The mesh and
        /// material are static and built once. Each new manager makes 80 fresh inactive segment
        /// objects.
        /// </summary>
        static bool Ensure()
        {
            if (I) return true;
            if (World.Map != MapId.Elysium || !WorldGen.DynRoot) return false;
            var go = new GameObject("ElyWakes");
            go.transform.SetParent(WorldGen.DynRoot, false);
            I = go.AddComponent<ShallowsWakes>();
            if (!quad)
            {
                var mb = new MeshBuilder();
                // unit crust strip, long axis local +Z, front/back, scale at draw time
                var a = new Vector3(-0.5f, 0, 0.5f); var b = new Vector3(0.5f, 0, 0.5f);
                var c = new Vector3(0.5f, 0, -0.5f); var dd = new Vector3(-0.5f, 0, -0.5f);
                mb.QuadUV(a, b, c, dd, new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0));
                // The second quad repeats the first with reversed winding, so the strip shows from
                // above and below.
                mb.QuadUV(dd, c, b, a, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
                quad = mb.Build("elyWakeSeg");
            }
            if (!mat)
            {
                var cinder = Art.Hex("3a2e30"); var glow = Art.Hex("ff8a2a"); var rim = Art.Hex("1a1214");
                // An 8x16 texture filled per pixel. The edge columns take the rim colour, and
                // every other pixel takes glow or cinder by an integer hash of x and y.
                var tex = Art.MakeTex("ely_wake_crust", 8, 16, (x, y) =>
                {
                    if (x == 0 || x == 7) return new Color(rim.r, rim.g, rim.b, 0.35f);
                    uint n = (uint)(x * 374761393 + y * 668265263); n = (n ^ (n >> 13)) * 1274126177u; n ^= n >> 16;
                    // A pixel is hot when the hash's low byte is under 64, or on diagonal bands
                    // every 5 rows in inner columns 2 to 5 where the hash's low two bits are not
                    // zero.
                    bool hot = (n & 0xff) < 64 || ((y + x / 3) % 5 == 0 && (n & 3) != 0 && x > 1 && x < 6);
                    var c = hot ? glow : cinder;
                    return new Color(c.r, c.g, c.b, hot ? 0.35f : 0.30f);
                });
                mat = Art.NewFadeMat("white", Color.white);
                mat.SetTexture("_BaseMap", tex);
                // The texture is set under both property names, so it applies whichever one the
                // shader reads.
                mat.SetTexture("_MainTex", tex);
                mat.name = "ElyWakeCrust";
            }
            for (int i = 0; i < MaxWakes * Segs; i++)
            {
                var s = Art.MeshObject("wake", quad, mat, go.transform, Vector3.zero, false);
                var mr = s.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                s.SetActive(false);
                I.seg[i] = s.transform;
            }
            return true;
        }

        /// <summary>
        /// For each live wake: expire and hide it, refresh light flags near the player, reveal and
        /// scale the segments, then run the damage tick.
        /// </summary>
        void Update()
        {
            if (World.Map != MapId.Elysium) return;
            float now = Time.time;
            var p = Player.I;
            for (int w = 0; w < MaxWakes; w++)
            {
                if (!wakes[w].on) continue;
                var c = wakes[w];
                int n = Mathf.Clamp(Mathf.CeilToInt(c.len), 1, Segs);
                if (now >= c.until)
                {
                    wakes[w].on = false;
                    for (int i = 0; i < Segs; i++)
                    {
                        var t = seg[w * Segs + i]; if (!t) continue;
                        if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                    }
                    continue;
                }
                // Within 45 units (squared 2025) of the wake's centre. Farther away, light flags
                // keep their last values and no damage is dealt.
                bool near = p && (p.Pos - (c.o + c.d * (c.len * 0.5f))).sqrMagnitude < 45 * 45;
                if (near && now >= c.nextLight)
                {
                    wakes[w].nextLight = now + 0.25f;
                    float step = c.len / n;
                    // A segment counts as lit only when ElyRule.On holds and its centre is in
                    // light.
                    for (int i = 0; i < n; i++) litSeg[w * Segs + i] = ElyRule.On && ElyLight.InLight(c.o + c.d * (step * (i + 0.5f)), out _, out _);
                }
                // Segments appear one by one over 0.15 s: with 10 segments, at 0.075 s grow is
                // 0.5, so segments 0 to 4 show, since 5 > i.
                float grow = Mathf.Clamp01((now - c.born) / 0.15f);
                // Stays 1 until the last 0.6 s, then width shrinks toward 20%.
                float fade = Mathf.Clamp01((c.until - now) / 0.6f);
                for (int i = 0; i < n; i++)
                {
                    var t = seg[w * Segs + i]; if (!t) continue;
                    bool want = !litSeg[w * Segs + i] && grow * n > i;
                    if (t.gameObject.activeSelf != want) t.gameObject.SetActive(want);
                    if (!want) continue;
                    // The 1.02 factor makes neighbouring segments overlap slightly.
                    t.localScale = new Vector3(c.w * Mathf.Lerp(0.2f, 1f, fade), 1f, c.len / n * 1.02f);
                }
                if (now >= c.nextTick)
                {
                    // Advanced before the checks, so the half-second cadence holds whether or not
                    // the player is hit.
                    wakes[w].nextTick = now + 0.5f;
                    if (!p || p.dead || p.ghost) continue;
                    if (!near || !ElyRule.On) continue;
                    var rel = p.Pos - c.o; rel.y = 0;
                    float along = Vector3.Dot(rel, c.d);
                    float across = Vector3.Dot(rel, Vector3.Cross(Vector3.up, c.d));
                    // Inside means 0 to len along the wake and, across it, half the width plus
                    // half the player's radius: width 1.2 and radius 0.5 allow 0.85.
                    if (along < 0 || along > c.len || Mathf.Abs(across) > c.w * 0.5f + p.radius * 0.5f) continue;
                    // The segment under the player: along 3.4 on a 6.5 wake of 7 segments gives
                    // floor(3.4 / 0.929) = 3.
                    int s = Mathf.Clamp(Mathf.FloorToInt(along / (c.len / n)), 0, n - 1);
                    if (litSeg[w * Segs + s]) continue;
                    // The source is looked up again on every tick and may be gone; ShWakeTick also
                    // receives the stored fallback.
                    Enemy src; Enemy.ByNet.TryGetValue(c.owner, out src);
                    var h = Enemy.ShWakeTick(src, p, c.fallback);
                    if (h.amount > 0) p.Damage(h);
                }
            }
        }

        /// <summary>
        /// Wakes that are on and not yet expired, across all packs.
        /// </summary>
        public static int Live
        {
            get
            {
                if (!I) return 0;
                int n = 0;
                for (int i = 0; i < MaxWakes; i++) if (I.wakes[i].on && Time.time < I.wakes[i].until) n++;
                return n;
            }
        }
    }

    // Hook / gaff on the local player: a short windup, then a drag toward the
    // nearest warden (hook) or the nearest burning cell at night (gaff). Dashing
    // breaks free.
    public sealed class ShallowsHook : MonoBehaviour
    {
        const int HookStatus = 5;
        const int GaffStatus = 6;
        const byte WakeFlag = 4;
        /// <summary>
        /// Terrain bits: the wake bit must be set, and cells carrying either bit of 24 (8 or 16)
        /// are rejected.
        /// </summary>
        const byte ExcludedFlags = 24;

        /// <summary>
        /// A single hook component, kept as a child of the player it drags.
        /// </summary>
        static ShallowsHook I;

        Player hero;
        Vector3 target;
        float startAt, dragSecs, dragLen;
        bool on;
        int status;

        [RuntimeInitializeOnLoadMethod]
        static void Wire()
        {
            // Removing first keeps a repeated Wire call from subscribing twice.
            Net.ElyStatusHook -= OnStatus;
            Net.ElyStatusHook += OnStatus;
        }

        /// <summary>
        /// Pulls toward the nearest living FerryWarden within 18 units. With none, the player's own
        /// position is passed, so a hook ends with zero gap and does nothing, while a gaff still
        /// searches for a burning cell.
        /// </summary>
        static void OnStatus(Player p, int s, float secs)
        {
            if (s != HookStatus && s != GaffStatus) return;
            if (!p || World.Map != MapId.Elysium) return;
            Enemy ferry = null; float best = 18f * 18f;
            foreach (var e in Enemy.Active) if (e && !e.dead && e.kind == EnemyKind.FerryWarden && (e.Pos - p.Pos).sqrMagnitude < best) { best = (e.Pos - p.Pos).sqrMagnitude; ferry = e; }
            Begin(p, s, ferry ? ferry.Pos : p.Pos);
        }

        public static void Begin(Player p, int s, Vector3 from)
        {
            // Only the local, living, non-ghost player can be dragged.
            if (!p || p.dead || p.ghost || p != Player.I || World.Map != MapId.Elysium) return;
            if (ElyWorks.HoldsHero(p)) return;
            // Hero states 1 and 2 block a new drag until elyHeroUntil passes.
            if ((p.elyHeroState == 1 || p.elyHeroState == 2) && Time.time < p.elyHeroUntil) return;
            Vector3 spot;
            bool gaff = false;
            Vector3 dir;
            float gap;
            // Reach comes from LiveConfig key ely.gaff.reach. A gaff that finds no burning cell
            // falls back to a hook pull toward from.
            if (s == GaffStatus && BurningCell(p.Pos, LiveConfig.F("ely.gaff.reach", 8f, 4f, 10f), out spot)) gaff = true;
            else
            {
                dir = from - p.Pos; dir.y = 0;
                float d = dir.magnitude;
                // Stops 1.3 units short of the source, capped by ely.hook.pull. A warden 4 units
                // away with a cap of 5 gives a pull of 2.7; one 10 away is pulled the full cap.
                float pull = Mathf.Clamp(d - 1.3f, 0f, LiveConfig.F("ely.hook.pull", 5f, 2f, 6f));
                spot = d > 0.001f ? p.Pos + dir / d * pull : p.Pos;
            }
            dir = spot - p.Pos; dir.y = 0;
            gap = dir.magnitude;
            if (gap < 0.25f) return;
            // When ElyRule.TakeDisable refuses, no drag starts and RESIST floats overhead unless
            // ElyRule.Quiet is set.
            if (!ElyRule.TakeDisable(p)) { if (!ElyRule.Quiet) Hud.Float(p.Pos + Vector3.up * 2.4f, "RESIST", Art.Hex("a8b0c8"), 0.6f); return; }
            var h = Ensure(p);
            h.hero = p;
            // The target keeps the player's current height, so only horizontal distance counts.
            h.target = new Vector3(spot.x, p.Pos.y, spot.z);
            h.startAt = Time.time;
            h.dragLen = gap;
            h.dragSecs = gaff ? 0.55f : 0.45f;
            h.on = true;
            h.status = gaff ? GaffStatus : HookStatus;
            Fx.Burst(p.Pos + Vector3.up * 1f, gaff ? Art.Hex("ffb04a") : Art.Hex("e8e0d0"), 4, 1.6f, 0.07f, 0.3f, 0.4f);
        }

        /// <summary>
        /// Scans integer cells in a square of ceil(reach) around the rounded position and keeps
        /// those within the circle of radius reach. A cell needs the wake bit, no excluded bit,
        /// walkable ground and night there at one sampled clock time. Distance is taken between
        /// cell offsets; on a tie the cell found first in scan order wins. Returns false, with best
        /// equal to at, when nothing qualifies.
        /// </summary>
        static bool BurningCell(Vector3 at, float reach, out Vector3 best)
        {
            best = at; float bd = float.MaxValue;
            double now = ElyClock.Now();
            int r = Mathf.CeilToInt(reach);
            for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
            {
                // Testing distance first skips the terrain, walkable and night lookups for cells
                // that cannot win.
                float d = dx * dx + dz * dz; if (d > reach * reach || d >= bd) continue;
                var v = new Vector3(Mathf.Round(at.x) + dx, 0, Mathf.Round(at.z) + dz);
                byte t = ElyWorldState.Terrain(v);
                if ((t & WakeFlag) == 0 || (t & ExcludedFlags) != 0) continue;
                if (!World.Walkable(v)) continue;
                if (!ElyClock.NightAt(v, now)) continue;
                bd = d; best = v;
            }
            return bd < float.MaxValue;
        }

        /// <summary>
        /// Reuses the hook only while it is still a child of this player; otherwise the old one is
        /// destroyed and a new one is made under p.
        /// </summary>
        static ShallowsHook Ensure(Player p)
        {
            if (I && I.transform.parent == p.transform) return I;
            if (I) Destroy(I.gameObject);
            var go = new GameObject("ElyHook");
            go.transform.SetParent(p.transform, false);
            I = go.AddComponent<ShallowsHook>();
            return I;
        }

        /// <summary>
        /// 0.25 s windup, then a drag. It ends on death, leaving the map, being held, a dash,
        /// arriving, a stall or a time limit.
        /// </summary>
        void Update()
        {
            if (!on) return;
            var p = hero;
            if (!p || p.dead || p != Player.I || World.Map != MapId.Elysium || ElyWorks.HoldsHero(p)) { on = false; return; }
            float t = Time.time - startAt;
            if (p.IsDashing)
            {
                on = false;
                // Breaking free during the windup gets its own burst effect.
                if (t < 0.25f) Fx.Burst(p.Pos + Vector3.up * 1f, Art.Hex("fff4d6"), 4, 2f, 0.06f, 0.3f, 0.4f);
                return;
            }
            if (t < 0.25f) return;
            var d = target - p.Pos; d.y = 0;
            float gap = d.magnitude;
            // The time limit is 0.25 + dragSecs + 0.2, so a hook is given up 0.9 s after it
            // starts.
            if (gap < 0.1f || t > 0.25f + dragSecs + 0.2f) { on = false; return; }
            // Speed is dragLen / dragSecs: 3 units over 0.45 s is 6.67 units/s, about 0.11 per
            // frame at 60 fps. Frame time is capped at 0.05 s, and the step never exceeds the
            // remaining gap.
            float step = Mathf.Min(gap, dragLen / Mathf.Max(0.1f, dragSecs) * Mathf.Min(Time.deltaTime, 0.05f));
            // A blocked move stops the drag instead of pushing the player through geometry.
            p.transform.position = World.Move(p.Pos, d / gap * step, p.radius, out var stuck);
            if (stuck) on = false;
        }

        public static bool Active => I && I.on;
    }

    /// <summary>
    /// Two shapes under one root: a day pivot shown first and a night pivot that Face swaps in.
    /// Animate moves the shared root, so both shapes get the same motion.
    /// </summary>
    public class ElyBlockoutRig : CreatureRig
    {
        Transform day, night;
        Enemy owner;
        float h = 1f, r = 0.5f;
        float side = 1f;
        float phase;
        public bool NightShown { get; private set; }

        /// <summary>
        /// Height and radius are scaled with floors of 0.4 and 0.2. side picks the roll direction
        /// of the death pose, and phase offsets the idle bob so creatures move out of step.
        /// </summary>
        public static ElyBlockoutRig Build(Transform parent, Enemy owner, EnemyKind kind, float defRadius, float defHeight, float scale, int variant)
        {
            var go = new GameObject("ElyBlockoutRig");
            go.transform.SetParent(parent, false);
            var o = go.AddComponent<ElyBlockoutRig>();
            o.s = scale;
            o.owner = owner;
            o.h = Mathf.Max(0.4f, defHeight * scale);
            o.r = Mathf.Max(0.2f, defRadius * scale);
            o.side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            o.phase = UnityEngine.Random.value * 6.2832f;
            o.root = Pivot(go.transform, Vector3.zero, "root");
            o.day = Pivot(o.root, Vector3.zero, "day");
            o.night = Pivot(o.root, Vector3.zero, "night");

            float r = o.r, h = o.h;
            // A creature lower than 1.3 times its radius is flat, and its body parts are made
            // deeper.
            bool flat = h < r * 1.3f;
            var dHull = Art.Mat("white", variant == 4 ? Art.Hex("cdb8e0") : Art.Hex("f2ead8"), null, 0.05f);
            var dBoot = Art.Mat("white", Art.Hex("2a3a6a"), null, 0.05f);
            var dBrass = Art.Metal("gold", Art.Hex("d8a83a"));
            var dAccent = Art.Mat("white", Art.Hex("4ac8c8"), new Color(0.2f, 0.7f, 0.7f), 0.05f);
            P(o.day, new Vector3(0, h * 0.42f, 0), new Vector3(r * 1.8f, h * 0.62f, r * (flat ? 2.2f : 1.8f)), dHull, true);
            P(o.day, new Vector3(0, h * 0.30f, 0), new Vector3(r * 1.86f, h * 0.18f, r * (flat ? 2.26f : 1.86f)), dBoot, false);
            P(o.day, new Vector3(0, h * 0.84f, r * 0.30f), new Vector3(r * 1.1f, h * 0.30f, r * 1.0f), dHull, true);
            P(o.day, new Vector3(0, h * 0.88f, r * 0.82f), Vector3.one * Mathf.Max(0.08f, r * 0.22f), dAccent, false);
            P(o.day, new Vector3(0, h * 1.02f, r * 0.20f), new Vector3(r * 1.2f, Mathf.Max(0.04f, h * 0.04f), r * 1.2f), dBrass, false);
            // Variants 1 and 3 add a brass band at mid-height; variant 4 changes the hull and
            // cloak colours.
            if (variant == 1 || variant == 3)
                P(o.day, new Vector3(0, h * 0.62f, 0), new Vector3(r * 1.92f, Mathf.Max(0.05f, h * 0.05f), r * 1.92f), dBrass, false);

            var nCloak = Art.Mat("white", variant == 4 ? Art.Hex("3a2a4a") : Art.Hex("3a3044"), null, 0.05f);
            var nShore = Art.Mat("white", Art.Hex("ff8a2a"), new Color(1.6f, 0.6f, 0.12f), 0.05f);   // live-shore orange
            var nPip = Art.Mat("white", Art.Hex("ffd27a"), new Color(1.8f, 1.3f, 0.5f), 0.05f);       // ember pips
            P(o.night, new Vector3(0, h * 0.42f, 0), new Vector3(r * 1.8f, h * 0.62f, r * (flat ? 2.2f : 1.8f)), nCloak, true);
            P(o.night, new Vector3(0, h * 0.42f, r * (flat ? 1.11f : 0.91f)), new Vector3(Mathf.Max(0.05f, r * 0.12f), h * 0.50f, 0.04f), nShore, false);
            P(o.night, new Vector3(0, h * 0.88f, r * 0.25f), new Vector3(r * 1.0f, h * 0.36f, r * 0.9f), nCloak, true);
            P(o.night, new Vector3(0, h * 1.22f, r * 0.05f), new Vector3(r * 0.36f, h * 0.38f, r * 0.36f), nCloak, true);
            for (int e = -1; e <= 1; e++)
                P(o.night, new Vector3(e * r * 0.28f, h * (e == 0 ? 0.98f : 0.9f), r * 0.72f), Vector3.one * Mathf.Max(0.06f, r * 0.14f), nPip, false);
            // Night shape starts hidden; Face swaps the two shapes.
            o.night.gameObject.SetActive(false);
            return o;
        }

        public void Face(bool showNight)
        {
            NightShown = showNight;
            if (day) day.gameObject.SetActive(!showNight);
            if (night) night.gameObject.SetActive(showNight);
        }

        /// <summary>
        /// Death eases in over 0.55 s on a squared curve: at deathT 0.275, u is 0.25, giving a sink
        /// of 3% of height and a roll of 20.5 degrees toward side.
        /// </summary>
        protected override void Animate(float dt)
        {
            if (!root) return;
            if (deadPose)
            {
                float u = Mathf.Clamp01(deathT / 0.55f);
                u *= u;
                root.localPosition = new Vector3(0, -h * 0.12f * u, 0);
                root.localRotation = Quaternion.Euler(-10f * u, 0, 82f * u * side);
                root.localScale = Vector3.one;
                return;
            }
            float ph = t + phase;
            float prep = Preparation;
            float strike = StrikeWeight;
            // Bob frequency and height rise with move and scale with the body height.
            float bob = Mathf.Sin(ph * (2.4f + move * 7f)) * (0.020f + move * 0.030f) * h;
            // Forward tilt adds movement and strike and subtracts windup and flinch.
            float tilt = move * 7f - prep * 13f + strike * 17f - flinch * 10f;
            float lean = Mathf.Sin(ph * 1.3f) * (1.5f + move * 2.5f);
            root.localPosition = new Vector3(0, bob, (strike * 0.2f - prep * 0.08f) * r);
            root.localRotation = Quaternion.Euler(tilt, 0, lean);
            float bl = flinch * 0.07f + prep * 0.04f;
            // Flinch and windup widen x and z and shorten y by the same amount.
            root.localScale = new Vector3(1f + bl, 1f - bl, 1f + bl);
            // Applied last, so the turn pose acts on the pose set above.
            if (owner) ElyTurnPose.Apply(owner, root);
        }
    }

    /// <summary>
    /// A fixed ring of 28 ground prints; Spawn reuses the oldest once all are placed.
    /// </summary>
    public class GoblinPrint : MonoBehaviour
    {
        const int PoolSize = 28;
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int AgeId = Shader.PropertyToID("_Age");
        // warm amber print tint
        static readonly Color Tint = new Color(1, 0.76f, 0.24f);
        private static GoblinPrint[] pool;
        private static int next;
        private static Material mat;
        private static Mesh mesh;
        private static MaterialPropertyBlock mpb;
        private MeshRenderer mr;
        private float t, life;

        // Places the next pooled print on the ground facing dir and restarts its fade.
        public static void Spawn(Vector3 at, Vector3 dir, float size)
        {
            if (!FxArt.Ready) return;
            // Init runs again when the pool is missing or its first print has been destroyed.
            if (pool == null || !pool[0]) Init();
            var p = pool[next];
            next = (next + 1) % PoolSize;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward;
            // next has already advanced, so each print sits 0.001 higher than the previous one, up
            // to 0.027 above the 0.04 base.
            p.transform.SetPositionAndRotation(new Vector3(at.x, at.y + 0.04f + next * 0.001f, at.z), Quaternion.LookRotation(dir.normalized));
            // Width is 70% of the length given by size.
            p.transform.localScale = new Vector3(size * 0.7f, 1f, size);
            p.t = 0;
            p.life = 3.2f;
            p.gameObject.SetActive(true);
            p.Apply(0);
        }

        private static void Init()
        {
            // One shared material; each print sets its own colour and age through the property
            // block.
            mat = FxArt.Mat(FxArt.Puff, true, 3f, 0.5f, 1.45f, 1.05f, 0.35f, 0.9f);
            var disc = new MeshBuilder();
            disc.DiscUV(0.5f, 12);
            mesh = disc.Build("goblinPrint");
            mpb = new MaterialPropertyBlock();
            pool = new GoblinPrint[PoolSize];
            var root = new GameObject("GoblinPrints");
            DontDestroyOnLoad(root);
            for (int i = 0; i < PoolSize; i++)
            {
                var go = new GameObject("print");
                go.transform.SetParent(root.transform, false);
                var g = go.AddComponent<GoblinPrint>();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                g.mr = go.AddComponent<MeshRenderer>();
                g.mr.sharedMaterial = mat;
                g.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                g.mr.receiveShadows = false;
                g.mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                g.mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                go.SetActive(false);
                pool[i] = g;
            }
        }

        // alpha steps down in quarters rather than fading smoothly
        private void Apply(float p)
        {
            // Alpha is 1 at p = 0, 0.75 at p = 0.3 (ceil 2.8 = 3) and 0.25 at p = 0.8; it is then
            // scaled by 0.9, and _Age runs from 0 to 0.9.
            float a = Mathf.Ceil((1f - p) * 4f) / 4f;
            mpb.SetColor(BaseColorId, new Color(Tint.r, Tint.g, Tint.b, a * 0.9f));
            mpb.SetFloat(AgeId, p * 0.9f);
            mr.SetPropertyBlock(mpb);
        }

        private void Update()
        {
            t += Time.deltaTime;
            float p = t / life;
            // A deactivated print stops receiving Update until Spawn reactivates it.
            if (p >= 1f) { gameObject.SetActive(false); return; }
            Apply(p);
        }
    }
}
