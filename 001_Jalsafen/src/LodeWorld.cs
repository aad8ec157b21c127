/*
 * Runs the Lodestar Reaches map's lode mechanics through static state shared across three types.
 * LodeField runs on each tick. It ranks nearby weighted units into the `_LodeAttractors` global
 * shader array and picks heavier enemies near the player as plumbs. LodeGate keeps a table of
 * gates laid over the 2-unit walkability mask. It counts, for each cell, the closed gates that
 * cover it, so overlapping gates keep nav blocked until the last one opens. LodePlumbTell draws up
 * to four short-lived vertical lines, Plan must run on the freshly built map, and each type's
 * Clear resets its state between maps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Keeps a sorted, fixed-size attractor list and a plumb list, rebuilds them on a throttle, and
    /// uploads the attractors to shaders.
    /// </summary>
    public static class LodeField
    {
        /// <summary>
        /// Each entry packs a world position in xyz and a weight in w; a zero vector is an empty
        /// slot, and slot 0 is reserved.
        /// </summary>
        public static readonly Vector4[] Attractors = new Vector4[8];
        /// <summary>
        /// Enemies heavier than the player within 14 units, nearest first; unused slots are null.
        /// </summary>
        public static readonly Enemy[] Plumbs = new Enemy[4];
        /// <summary>
        /// Squared distances parallel to Plumbs, used to keep that list in order.
        /// </summary>
        static readonly float[] nearest = new float[4];
        /// <summary>
        /// A normal Tick skips its rebuild until Time.time reaches this.
        /// </summary>
        static float nextRefresh;
        static float focusUntil;
        static Vector3 focus;
        /// <summary>
        /// Squared distance to the player for each attractor slot, used by Insert for tie-breaking.
        /// </summary>
        static readonly float[] distance = new float[8];
        /// <summary>
        /// Tie-break key for each attractor slot; the lower key wins when weight and distance
        /// match.
        /// </summary>
        static readonly int[] keys = new int[8];
        static readonly int uniform = Shader.PropertyToID("_LodeAttractors");

        /// <summary>
        /// Overrides the attractors with one point for the given seconds; zero or negative
        /// durations clamp to zero, which ends any running focus at once.
        /// </summary>
        public static void Focus(Vector3 point, float seconds)
        {
            focus = point;
            focusUntil = Time.time + Mathf.Max(0f, seconds);
        }

        public static void Tick(float dt)
        {
            // Does nothing off the Reaches, so LodeRule also ticks only there.
            if (World.Map != MapId.LodestarReaches) return;
            LodeRule.Tick(dt);
            int attractorCount = LodeQuality.Attractors;

            // Focus mode uploads on every tick and skips the refresh throttle; Plumbs keep their
            // last values meanwhile.
            if (Time.time < focusUntil)
            {
                // Example: with attractorCount 5, slots 0 to 4 get the focus point at weight 20
                // and slots 5 to 7 are zeroed.
                for (int i = 0; i < 8; i++)
                    Attractors[i] = i < attractorCount
                        ? new Vector4(focus.x, focus.y, focus.z, 20f)
                        : Vector4.zero;
                Shader.SetGlobalVectorArray(uniform, Attractors);
                return;
            }

            if (Time.time < nextRefresh) return;
            nextRefresh = Time.time + LodeQuality.UploadInterval;

            // Reset before ranking; an empty slot has w 0, and Insert only accepts positive
            // weights, so any accepted entry outranks it.
            for (int i = 0; i < 8; i++)
            {
                Attractors[i] = Vector4.zero;
                distance[i] = float.MaxValue;
                keys[i] = int.MaxValue;
            }
            for (int i = 0; i < 4; i++)
            {
                Plumbs[i] = null;
                nearest[i] = float.MaxValue;
            }

            Player player = Player.I;
            // With no living player or the rule off, the zeroed array is still uploaded so shaders
            // drop stale attractors.
            if (!player || player.dead || !LodeRule.On) { Shader.SetGlobalVectorArray(uniform, Attractors); return; }

            // A fixed point above the origin at weight 15; Insert starts at slot 1, so this is
            // never displaced.
            Attractors[0] = new Vector4(0f, 5f, 0f, 15f);
            // The player's own weight is the bar an enemy must beat to become a plumb.
            int viability = LodeRule.Weight(player);
            if (!player.ghost) Insert(player, player.Pos, attractorCount);
            for (int i = 0; i < Enemy.Active.Count; i++)
            {
                Enemy e = Enemy.Active[i];
                // Only known enemies within 30 units (900 is 30 squared) are considered.
                if (!LodeRule.Known(e)) continue;
                float sqr = (e.Pos - player.Pos).sqrMagnitude;
                if (sqr > 900f) continue;
                int weight = LodeRule.Weight(e);
                // Every such enemy competes for an attractor slot, even one that does not qualify
                // as a plumb.
                Insert(e, player.Pos, attractorCount);
                // Plumbs must also be within 14 units (196 is 14 squared).
                if (weight <= viability || sqr > 196f) continue;
                // Insertion sort over the first PlumbLines slots, dropping the last one. Example:
                // PlumbLines 3 and nearest {50, 120, max}; an enemy at 80 lands in slot 1, and 120
                // shifts to slot 2.
                for (int j = 0; j < LodeQuality.PlumbLines; j++)
                {
                    if (sqr >= nearest[j]) continue;
                    for (int k = LodeQuality.PlumbLines - 1; k > j; k--)
                    {
                        Plumbs[k] = Plumbs[k - 1];
                        nearest[k] = nearest[k - 1];
                    }
                    Plumbs[j] = e;
                    nearest[j] = sqr;
                    break;
                }
            }
            // Props, machines and bosses compete without the known-enemy check; Insert still
            // applies the 30-unit and positive-weight filters.
            for (int i = 0; i < Unit.All.Count; i++)
            {
                Unit u = Unit.All[i];
                if (u && !u.dead && (u is Enemy.LodeProp || u is LodeMachine || u is Boss))
                    Insert(u, player.Pos, attractorCount);
            }
            // The lode star enters at weight 14 with key int.MinValue, so it wins any tie at equal
            // weight and distance.
            if (Boss.LodeStarActive) Insert(Boss.LodeStarPosition, 14, int.MinValue, player.Pos, attractorCount);

            Shader.SetGlobalVectorArray(uniform, Attractors);
        }

        /// <summary>
        /// Ranks a unit by its LodeRule weight, with its hash code as the tie-break key.
        /// </summary>
        static void Insert(Unit u, Vector3 center, int limit)
        {
            Insert(u.Pos, LodeRule.Weight(u), u.GetHashCode(), center, limit);
        }

        /// <summary>
        /// Sorted insertion into Attractors[1..limit-1]. It finds the first slot this entry
        /// outranks, shifts that slot and all below it down one so that slot limit-1 falls off, and
        /// writes the entry there. Entries that outrank nothing are dropped. A limit of 1 or less
        /// inserts nothing.
        /// </summary>
        static void Insert(Vector3 pos, int w, int key, Vector3 center, int limit)
        {
            float d = (pos - center).sqrMagnitude;
            // Rejects anything beyond 30 units from center or with no positive weight.
            if (d > 900f || w <= 0) return;
            // Higher weight wins, nearest breaks the tie, and the key keeps
            // equal entries deterministic.
            for (int i = 1; i < limit; i++)
            if (w > Attractors[i].w || (w == Attractors[i].w &&
                (d < distance[i] - 0.001f || (Mathf.Abs(d - distance[i]) < 0.001f && key < keys[i]))))
            {
                // Example: slots 1 to 3 hold weights 9, 6, 6 at squared distances 10, 40, 90; a
                // weight-6 entry at 25 lands in slot 2, and both 6s move down.
                for (int k = limit - 1; k > i; k--) { Attractors[k] = Attractors[k - 1]; distance[k] = distance[k - 1]; keys[k] = keys[k - 1]; }
                Attractors[i] = new Vector4(pos.x, pos.y, pos.z, w);
                distance[i] = d;
                keys[i] = key;
                break;
            }
        }

        /// <summary>
        /// Empties the field; zeroing the timers makes the next Tick rebuild at once, and the
        /// zeroed array is uploaded now.
        /// </summary>
        public static void Clear()
        {
            for (int i = 0; i < 8; i++) Attractors[i] = Vector4.zero;
            for (int i = 0; i < 4; i++) Plumbs[i] = null;
            focusUntil = nextRefresh = 0f;
            Shader.SetGlobalVectorArray(uniform, Attractors);
            LodeRule.Clear();
        }
    }

    /// <summary>
    /// Registry of gates that open and close parts of the walkability mask and nav grid, addressed
    /// by ids that index the gate list.
    /// </summary>
    public static class LodeGate
    {
        // Captured original footprints.
        readonly static List<Gate> gates = new List<Gate>(64);
        // Refcounted cells: each keeps its original walkability and how many
        // closed gates currently cover it.
        readonly static Dictionary<int, Cell> cells = new Dictionary<int, Cell>(4096);
        /// <summary>
        /// Set once Plan has registered the layout; only Clear resets it.
        /// </summary>
        static bool planned;
        /// <summary>
        /// Gate ids from Plan, -1 when unset; Chains followed by Needles form the ten deck indexes
        /// used by PrecisionDeck.
        /// </summary>
        public static readonly int[] Needles = new int[6] { -1, -1, -1, -1, -1, -1 };
        public static readonly int[] Chains = new int[4] { -1, -1, -1, -1 };
        public static readonly int[] Lifts = new int[3] { -1, -1, -1 };
        public static int Tow = -1, Wreck = -1;

        /// <summary>
        /// rect bounds the gate in x and z; segment gates also use a, b and width. applied marks
        /// captured cells, and a gate that is not alive is a released slot.
        /// </summary>
        class Gate { public Rect rect; public Vector3 a, b; public float width; public bool open, segment, applied, needle; public bool alive = true;
            public readonly List<int> cells = new List<int>(256); }
        /// <summary>
        /// original is the mask walkability before any gate touched the cell; closed counts the
        /// closed live gates that cover it.
        /// </summary>
        class Cell { public bool original; public int closed; }
        /// <summary>
        /// Lifts an x,z pair to a ground point at y 0.
        /// </summary>
        static Vector3 P(float x, float z) { return new Vector3(x, 0f, z); }

        public static int Count { get { return gates.Count; } }

        /// <summary>
        /// A plain rectangle gate whose footprint is the whole rect; its ends only choose where
        /// evicted units land.
        /// </summary>
        public static int Add(Rect strip, Vector3 endA, Vector3 endB, bool open)
        {
            return AddGate(new Gate { rect = strip, a = endA, b = endB, open = open });
        }

        /// <summary>
        /// A strip of the given width around segment a-b, bounded by a rect padded by half the
        /// width. Example: (0,0) to (10,0) with width 4 gives a rect from (-2,-2) to (12,2).
        /// </summary>
        public static int AddSegment(Vector3 a, Vector3 b, float width, bool open)
        {
            float half = width * 0.5f;
            return AddGate(new Gate { a = a, b = b, width = width, segment = true, open = open,
                rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x) - half, Mathf.Min(a.z, b.z) - half,
                    Mathf.Max(a.x, b.x) + half, Mathf.Max(a.z, b.z) + half) });
        }

        /// <summary>
        /// Takes the first slot that is no longer alive, otherwise appends, and returns -1 once 128
        /// gates exist. Cells are captured and counted only when the mask and nav are ready;
        /// otherwise ApplyPlan does that later.
        /// </summary>
        static int AddGate(Gate g)
        {
            // Reuse a released slot.
            int id = -1;
            for (int i = 0; i < gates.Count; i++) if (!gates[i].alive) { gates[i] = g; id = i; break; }
            if (id < 0)
            {
                if (gates.Count >= 128) return -1;
                gates.Add(g);
                id = gates.Count - 1;
            }
            if (World.HasMask && Nav.Ready)
            {
                Capture(g);
                if (!g.open)
                {
                    // Nav dirty marking is held while cells change and released in finally, even
                    // if the loop throws.
                    Nav.HoldDirty();
                    try { foreach (int ci in g.cells) { Cell c = cells[ci]; c.closed++; ApplyCell(ci, c); } }
                    finally { Nav.ReleaseDirty(); }
                }
            }
            return id;
        }

        // Registers the whole plan once on a freshly built Reaches, in a fixed
        // order.
        public static void Plan()
        {
            // Runs once until Clear, so the recorded ids stay valid.
            if (planned || World.Map != MapId.LodestarReaches) return;
            planned = true;
            // Tow, the lifts and the wreck start closed; the four chains start open.
            Tow = AddSegment(P(-15.9f, -25.4f), P(-42.4f, -67.8f), 8f, false);
            Chains[0] = AddSegment(P(-102f, -76f), P(-118f, -76f), 4.8f, true);
            Chains[1] = AddSegment(P(-95.1f, -95.1f), P(-105f, -105f), 4.8f, true);
            Chains[2] = AddSegment(P(-76f, -102f), P(-76f, -118f), 4.8f, true);
            Chains[3] = AddSegment(P(-121.5f, -84.3f), P(-114.1f, -102.3f), 4.8f, true);
            Lifts[0] = AddSegment(P(111f, 31f), P(111f, 43f), 7f, false);
            Lifts[1] = AddSegment(P(111f, 52f), P(111f, 63f), 7f, false);
            Lifts[2] = AddSegment(P(115f, 48f), P(126f, 48f), 7f, false);
            Wreck = AddSegment(P(68f, -71f), P(81f, -60f), 13f, false);
            Vector3[] sa = { P(-23.6f, -18.5f), P(-29.9f, 2.6f), P(-17.2f, 24.6f),
                P(7.8f, 29f), P(29f, 7.8f), P(27.2f, -12.7f) };
            Vector3[] sb = { P(-66.2f, -51.7f), P(-83.7f, 7.3f), P(-48.2f, 68.8f),
                P(21.7f, 81.1f), P(81.1f, 21.7f), P(76.1f, -35.5f) };
            // Each needle runs from an inner point to an outer point. Only needle number
            // LodeWorld.TrueNorth, counted from 1, starts open. The needle flag turns on
            // Footprint's ring and spine rules.
            for (int i = 0; i < 6; i++)
            {
                Needles[i] = AddSegment(sa[i], sb[i], 7f, i + 1 == LodeWorld.TrueNorth);
                gates[Needles[i]].needle = true;
            }
        }

        /// <summary>
        /// Tests p in the x-z plane. It must be inside rect, and for segments within half the width
        /// of the segment, measured to the nearest point with t clamped to 0..1.
        /// </summary>
        static bool Footprint(Gate g, Vector3 p)
        {
            if (!g.rect.Contains(new Vector2(p.x, p.z))) return false;
            if (g.segment)
            {
                Vector3 axis = g.b - g.a; axis.y = 0f;
                float t = Mathf.Clamp01(Vector3.Dot(p - g.a, axis) / Mathf.Max(0.001f, axis.sqrMagnitude));
                Vector3 edge = p - (g.a + axis * t); edge.y = 0f;
                if (edge.sqrMagnitude > g.width * g.width * 0.25f) return false;
                // Needles cover only the ring between radius 35 and 76 (1225 and 5776 are their
                // squares). They leave a 5-unit gap (25 is 5 squared) around a fixed spine
                // segment.
                if (g.needle)
                {
                    float r2 = p.x * p.x + p.z * p.z;
                    if (r2 < 1225f || r2 > 5776f) return false;
                    Vector3 spineStart = P(27.2f, 12.7f), spine = P(74.3f, 34.7f) - spineStart;
                    float s = Mathf.Clamp01(Vector3.Dot(p - spineStart, spine) / spine.sqrMagnitude);
                    if ((p - spineStart - spine * s).sqrMagnitude < 25f) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when p, or the center of its 2-unit mask cell, lies on a live chain gate. Example:
        /// p.x 3.1 past -World.Half is in column 1, whose center is 3 past it.
        /// </summary>
        public static bool SmallMediumOnly(Vector3 p)
        {
            float sp = 2f;
            Vector3 c = P(-World.Half + (Mathf.FloorToInt((p.x + World.Half) / sp) + .5f) * sp,
                -World.Half + (Mathf.FloorToInt((p.z + World.Half) / sp) + .5f) * sp);
            for (int i = 0; i < Chains.Length; i++)
            {
                int k = Chains[i];
                if (k >= 0 && k < gates.Count && gates[k].alive && (Footprint(gates[k], p) || Footprint(gates[k], c)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps deck index 0..3 to the chains and 4..9 to the needles; returns null for unset or
        /// released gates.
        /// </summary>
        static Gate PrecisionDeck(int index)
        {
            int k = index < Chains.Length ? Chains[index] : Needles[index - Chains.Length];
            return k >= 0 && k < gates.Count && gates[k].alive ? gates[k] : null;
        }

        /// <summary>
        /// Half the width minus the distance from p to the axis, or 0 outside the rect or past the
        /// edge. Example: width 4.8, 1 unit off the axis, gives 1.4.
        /// </summary>
        static float DeckInset(Gate g, Vector3 p)
        {
            if (!g.rect.Contains(new Vector2(p.x, p.z))) return 0f;
            Vector3 axis = g.b - g.a; axis.y = 0f;
            Vector3 along = p - g.a; along.y = 0f;
            float t = Mathf.Clamp01(Vector3.Dot(along, axis) / Mathf.Max(0.001f, axis.sqrMagnitude));
            Vector3 mid = g.a + axis * t, edge = p - mid; edge.y = 0f;
            return Mathf.Max(0f, g.width * 0.5f - edge.magnitude);
        }

        /// <summary>
        /// Open gates give their full inset and closed plain decks give none. A closed needle gives
        /// only its parts inside radius 35 or outside radius 76, capped by the distance to that
        /// boundary.
        /// </summary>
        static float OpenDeckInset(Gate g, Vector3 p)
        {
            float inset = DeckInset(g, p);
            if (inset <= 0f || g.open) return inset;
            if (!g.needle) return 0f;
            // r2 here holds the radius itself, not its square.
            float r2 = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            if (r2 < 35f) return Mathf.Min(inset, 35f - r2);
            if (r2 > 76f) return Mathf.Min(inset, r2 - 76f);
            return 0f;
        }

        /// <summary>
        /// Returns false with no verdict when not planned, off the map, without a mask, or when p
        /// is on no deck. Otherwise it returns true. walkable is false if any live closed gate of
        /// any kind covers p, and otherwise true only in open deck.
        /// </summary>
        public static bool TryDeckWalkable(Vector3 p, out bool walkable)
        {
            walkable = false;
            if (!planned || World.Map != MapId.LodestarReaches || !World.HasMask) return false;
            bool insideOpen = false, outsideClosed = false;
            int planCount = Chains.Length + Needles.Length;
            for (int i = 0; i < planCount; i++)
            {
                Gate g = PrecisionDeck(i);
                if (g == null) continue;
                if (OpenDeckInset(g, p) > 0f) insideOpen = true;
                else if (!g.open && Footprint(g, p)) outsideClosed = true;
            }
            if (!insideOpen && !outsideClosed) return false;
            for (int i = 0; i < gates.Count; i++)
                if (gates[i].alive && !gates[i].open && Footprint(gates[i], p)) return true;
            walkable = insideOpen;
            return true;
        }

        /// <summary>
        /// The deepest open-deck inset over all decks, or 0 when TryDeckWalkable gives no verdict
        /// or calls p blocked.
        /// </summary>
        public static float DeckClearance(Vector3 p)
        {
            bool walkable;
            if (!TryDeckWalkable(p, out walkable) || !walkable) return 0f;
            float inset = 0f;
            int planCount = Chains.Length + Needles.Length;
            for (int i = 0; i < planCount; i++)
            {
                Gate g = PrecisionDeck(i);
                if (g != null) inset = Mathf.Max(inset, OpenDeckInset(g, p));
            }
            return inset;
        }

        /// <summary>
        /// Only segment gates count; rectangle gates never match.
        /// </summary>
        public static bool ContainsStrip(Vector3 p)
        {
            for (int i = 0; i < gates.Count; i++)
                if (gates[i].alive && gates[i].segment && Footprint(gates[i], p)) return true;
            return false;
        }

        /// <summary>
        /// Runs at most once per gate and scans only the cells under the clamped rect. A cell is
        /// kept when its center lies in the footprint, under the row-major key iz * MaskN + ix.
        /// </summary>
        static void Capture(Gate g)
        {
            if (g.applied || !World.HasMask) return;
            int n = World.MaskN;
            float sp = 2f;
            int ix0 = Mathf.Clamp(Mathf.FloorToInt((g.rect.xMin + World.Half) / sp), 0, n - 1);
            int ix1 = Mathf.Clamp(Mathf.FloorToInt((g.rect.xMax + World.Half) / sp), 0, n - 1);
            int iz0 = Mathf.Clamp(Mathf.FloorToInt((g.rect.yMin + World.Half) / sp), 0, n - 1);
            int iz1 = Mathf.Clamp(Mathf.FloorToInt((g.rect.yMax + World.Half) / sp), 0, n - 1);
            for (int iz = iz0; iz <= iz1; iz++)
                for (int ix = ix0; ix <= ix1; ix++)
                {
                    Vector3 c = P(-World.Half + (ix + .5f) * sp, -World.Half + (iz + .5f) * sp);
                    if (!Footprint(g, c)) continue;
                    int key = iz * n + ix;
                    g.cells.Add(key);
                    // Two gates sharing a cell: only the first captures the
                    // original walkability.
                    if (!cells.ContainsKey(key)) cells[key] = new Cell { original = World.MaskOpen(ix, iz) };
                }
            g.applied = true;
        }

        /// <summary>
        /// Captures any gate still uncaptured, then rebuilds every count from scratch, so repeated
        /// calls agree, and applies all cells before flushing nav.
        /// </summary>
        public static void ApplyPlan()
        {
            for (int i = 0; i < gates.Count; i++) if (gates[i].alive && !gates[i].applied) Capture(gates[i]);
            foreach (KeyValuePair<int, Cell> kv in cells) kv.Value.closed = 0;
            for (int i = 0; i < gates.Count; i++)
            {
                Gate g = gates[i];
                if (g.alive && !g.open) foreach (int ci in g.cells) cells[ci].closed++;
            }
            Nav.HoldDirty();
            try { foreach (KeyValuePair<int, Cell> kv in cells) ApplyCell(kv.Key, kv.Value); }
            finally
            {
                Nav.ReleaseDirty();
            }
            Nav.FlushDirty();
        }

        /// <summary>
        /// Example: MaskN 100 and key 2537 give column 37, row 25. The 0.01 inset keeps the rect
        /// inside its own 2-unit cell. The cell is walkable only if it was originally and no closed
        /// gate covers it.
        /// </summary>
        static void ApplyCell(int key, Cell c)
        {
            int n = World.MaskN;
            if (n == 0) return;
            int ix = key % n, iz = key / n;
            Rect r = new Rect(-World.Half + ix * 2f + .01f, -World.Half + iz * 2f + .01f,
                1.98f, 1.98f);
            bool w = c.original && c.closed == 0;
            World.SetWalkable(r, w);
            Nav.SetBlocked(r, c.closed > 0);
        }

        /// <summary>
        /// Ignores bad ids, released gates and no-op changes. Each covered cell's count moves by
        /// one, floored at 0, and closing evicts units in the footprint.
        /// </summary>
        public static void Set(int id, bool open, bool ringOut = false, Unit activator = null)
        {
            if (id < 0 || id >= gates.Count) return;
            Gate g = gates[id];
            if (!g.alive || g.open == open) return;
            Capture(g);
            g.open = open;
            Nav.HoldDirty();
            try
            {
                foreach (int ci in g.cells)
                {
                    Cell c = cells[ci];
                    c.closed = Mathf.Max(0, c.closed + (open ? -1 : 1));
                    ApplyCell(ci, c);
                }
            }
            finally
            {
                Nav.ReleaseDirty();
            }
            if (!open) Evict(g, ringOut, activator);
        }

        /// <summary>
        /// Moves a non-ghost player out of the gate. For known enemies in it: with ringOut set by
        /// the player as activator, they earn machine credit. Owned enemies are moved out unless a
        /// ring-out takes them. Enemies that are not owned stay put.
        /// </summary>
        static void Evict(Gate g, bool ringOut, Unit activator)
        {
            Player player = Player.I;
            if (player && !player.ghost && Footprint(g, player.Pos))
                player.transform.position = SafeEnd(g, player.Pos, player.radius);
            for (int i = 0; i < Enemy.Active.Count; i++)
            {
                Enemy e = Enemy.Active[i];
                if (!LodeRule.Known(e) || !Footprint(g, e.Pos)) continue;
                if (ringOut && activator == player) LodeRule.MachineCredit(e);
                if (LodeRule.Owned(e))
                {
                    if (!ringOut || !LodeRule.RingOut(e, activator))
                        e.transform.position = SafeEnd(g, e.Pos, e.radius);
                }
            }
        }

        // Pushes out past the nearer end of the strip's long axis.
        static Vector3 SafeEnd(Gate g, Vector3 from, float radius)
        {
            // Candidates sit radius plus 2 beyond each end along a-b; the chosen one goes through
            // World.NearestWalkable and then Nav.ClampTeleport.
            Vector3 dir = (g.b - g.a).normalized;
            Vector3 a = g.a - dir * (radius + 2f), b = g.b + dir * (radius + 2f);
            Vector3 best = World.NearestWalkable((from - a).sqrMagnitude < (from - b).sqrMagnitude ? a : b, 60);
            return Nav.ClampTeleport(best, best, Nav.SizeOf(radius), false);
        }

        public static void Release(int id)
        {
            // Bad or already released ids are ignored; once marked dead with no cells, the slot is
            // free for AddGate to reuse.
            if (id < 0 || id >= gates.Count || !gates[id].alive) return;
            // A released gate must not keep a closed door shut on nav.
            if (!gates[id].open) Set(id, true, false, null);
            gates[id].alive = false;
            gates[id].cells.Clear();
        }

        /// <summary>
        /// Unknown or released ids read as open.
        /// </summary>
        public static bool IsOpen(int id) { return id < 0 || id >= gates.Count || !gates[id].alive || gates[id].open; }

        /// <summary>
        /// Drops all gate and cell records and stored ids so Plan can run again; the world mask and
        /// nav are left as they are.
        /// </summary>
        public static void Clear()
        {
            gates.Clear();
            cells.Clear();
            planned = false;
            Tow = Wreck = -1;
            for (int i = 0; i < 6; i++) Needles[i] = -1;
            for (int i = 0; i < 4; i++) Chains[i] = -1;
            for (int i = 0; i < 3; i++) Lifts[i] = -1;
        }
    }

    /// <summary>
    /// Pool of up to four vertical line tells, one per slot index, that hide themselves when no
    /// longer needed.
    /// </summary>
    public sealed class LodePlumbTell : MonoBehaviour
    {
        static readonly LodePlumbTell[] slots = new LodePlumbTell[4];
        LineRenderer line;
        float until;
        int slot;
        public static int VisibleCount
        {
            get
            {
                int n = 0;
                // Counts the slots whose objects exist and are active.
                for (int i = 0; i < slots.Length; i++) if (slots[i] && slots[i].gameObject.activeSelf) n++;
                return n;
            }
        }

        /// <summary>
        /// Uses the first slot below PlumbLines that is missing or inactive, building its object on
        /// first use. If all are busy, nothing is shown. The line drops from 14 units above to 0.1
        /// above for at least 0.05 seconds.
        /// </summary>
        public static void Show(Vector3 at, float duration)
        {
            Trim();
            int limit = LodeQuality.PlumbLines;
            for (int i = 0; i < limit; i++)
            {
                LodePlumbTell tell = slots[i];
                if (tell && tell.gameObject.activeSelf) continue;
                if (!tell)
                {
                    GameObject tellObject = new GameObject("Lode plumb tell");
                    tell = tellObject.AddComponent<LodePlumbTell>();
                    tell.slot = i;
                    tell.line = tellObject.AddComponent<LineRenderer>();
                    tell.line.positionCount = 2;
                    tell.line.useWorldSpace = true;
                    tell.line.widthMultiplier = 0.035f;
                    tell.line.sharedMaterial = AuroraKit.Line(LodeKit.Pink);
                    tell.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    tell.line.receiveShadows = false;
                    slots[i] = tell;
                }
                tell.until = Time.time + Mathf.Max(0.05f, duration);
                tell.line.SetPosition(0, at + Vector3.up * 14f);
                tell.line.SetPosition(1, at + Vector3.up * 0.1f);
                tell.gameObject.SetActive(true);
                return;
            }
        }

        public static void Trim()
        {
            // Hides slots at or above the current PlumbLines, so lowering the limit applies at
            // once.
            for (int i = LodeQuality.PlumbLines; i < slots.Length; i++) if (slots[i]) slots[i].gameObject.SetActive(false);
        }

        public static void Clear()
        {
            for (int i = 0; i < slots.Length; i++) if (slots[i]) slots[i].gameObject.SetActive(false);
        }

        void Update()
        {
            // Each active tell hides itself when its slot is beyond the limit, its time is up, or
            // the map is no longer the Reaches.
            if (slot >= LodeQuality.PlumbLines || Time.time >= until || World.Map != MapId.LodestarReaches)
                gameObject.SetActive(false);
        }
    }
}
