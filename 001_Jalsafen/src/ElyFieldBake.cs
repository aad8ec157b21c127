/*
 * Bakes four byte channels per cell of a fixed N x N grid from river, ford, sanctuary and shallows
 * geometry, and round-trips those inputs through a line-based text format. Bake first measures
 * each river polyline: its length from the source, following parent rivers. It then stamps classes
 * and river times cell by cell. Dusk times spread from the water by a heap-driven Dijkstra over
 * walkable cells, then get capped, flooded into unreached cells and quantised. Dawn is a plain
 * straight-line distance. InputsText and ParseInputs write and read the same keywords, and Bake
 * leaves its dusk statistics in two static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Jalsafen
{
    /// <summary>
    /// The bake of the dusk and dawn fields and the land-class channel on an
    /// N x N grid of CellCm cells centred on the origin. Pure C#, all integer:
    /// the same inputs always give the same bytes, so fixtures written with
    /// InputsText can be compared byte for byte with a committed render.
    ///
    /// HalfCm is half the grid's extent. BankCm is the width of the bank band
    /// beyond a river's halfwidth. Every threshold is an integer squared
    /// distance in centimetres.
    /// </summary>
    public static class ElyFieldBake
    {
        public const int N = 170;
        public const int CellCm = 200;
        /// <summary>
        /// Equals N * CellCm / 2 = 170 * 200 / 2, so cell centres run from -16900 to 16900.
        /// </summary>
        public const int HalfCm = 17000;
        public const int BankCm = 200;

        /// <summary>The breadth speeds, in microseconds per centimetre: along the
        /// river from the source, and over land.</summary>
        public const long RiverUsPerCm = 400L;
        public const long LandUsPerCm = 1667L;

        /// <summary>
        /// The dawn field's rate, applied to straight-line distance from the dawn point.
        /// </summary>
        public const long DawnUsPerCm = 1000L;

        /// <summary>The 8-connected Dijkstra's step costs: one orthogonal cell at
        /// the land speed, and the diagonal step at about sqrt 2 of it.</summary>
        public const long StepOrthUs = 333400L;
        public const long StepDiagUs = 471761L;

        /// <summary>
        /// Caps on the largest walkable raw time; in UnitUs quanta they are 175 and 200, below the
        /// 254 saturation byte.
        /// </summary>
        public const long DuskCapUs = 35000000L;
        public const long DawnCapUs = 40000000L;

        /// <summary>The quantum of a field byte.</summary>
        public const long UnitUs = 200000L; // 200 ms

        /// <summary>The five class values of the class channel.</summary>
        public const int ALand = 0;
        public const int ARiver = 64;
        public const int ABank = 128;
        public const int AFord = 192;
        public const int AShallows = 255;

        // ----------------------------------------------------------------- geometry

        public static int CellCentreCm(int i) { return -HalfCm + i * CellCm + CellCm / 2; }

        /// <summary>Integer square root, floored; 0 for n &lt;= 0 — Math.Sqrt
        /// seeds it and a two-way correction makes the result exact.</summary>
        public static long Isqrt(long n)
        {
            if (n <= 0) return 0;
            // The double seed may be off by one for large n; the two loops step it until r*r <= n
            // < (r+1)*(r+1), e.g. n = 10 settles at 3.
            long r = (long)Math.Sqrt((double)n);
            while (r > 0 && r * r > n) r--;
            while ((r + 1) * (r + 1) <= n) r++;
            return r;
        }
        /// <summary>Squared distance from P to segment AB, with the projection:
        /// dot is the projection parameter, len2 the segment's squared length.</summary>
        public static long SegD2(
            long px, long pz, long ax, long az, long bx, long bz,
            out long dot, out long len2)
        {
            long dx = bx - ax, dz = bz - az, wx = px - ax, wz = pz - az;
            len2 = dx * dx + dz * dz;
            dot = wx * dx + wz * dz;
            long w2 = wx * wx + wz * wz;
            // A degenerate segment or a projection before A returns the squared distance to A
            // itself.
            if (len2 <= 0 || dot <= 0) return w2;
            if (dot >= len2)
            {
                long ex = px - bx, ez = pz - bz;
                return ex * ex + ez * ez;
            }
            // Perpendicular distance squared, |w|^2 - dot^2/len2, with one floored division:
            // A=(0,0), B=(10,0), P=(3,4) gives (25*100 - 30*30)/100 = 16.
            return (w2 * len2 - dot * dot) / len2;
        }

        /// <summary>Nearest over a polyline, with the winning segment's index and
        /// within-segment projection — the cumulative distance needs all three.</summary>
        public static long PolyD2(int[] pts, long px, long pz, out int seg, out long dot, out long len2)
        {
            // With fewer than two points no segment is tested, so the result stays long.MaxValue
            // and seg stays -1.
            long best = long.MaxValue;
            seg = -1; dot = 0; len2 = 0;
            for (int i = 0; i + 3 < pts.Length; i += 2)
            {
                long dt, l2;
                long d2 = SegD2(px, pz, pts[i], pts[i + 1], pts[i + 2], pts[i + 3], out dt, out l2);
                // Strict less-than keeps the earliest segment on ties, which keeps the
                // along-distance deterministic.
                if (d2 < best) { best = d2; seg = i / 2; dot = dt; len2 = l2; }
            }
            return best;
        }

        /// <summary>
        /// Distance along the polyline to P's projection: the cumulative length to the segment
        /// start plus the projected fraction of that segment. For example, cum[1] = 100, segLen[1]
        /// = 50, dot = 30, len2 = 100 gives 115.
        /// </summary>
        private static long Along(long[] cum, long[] segLen, int seg, long dot, long len2)
        {
            if (seg < 0) return 0;
            if (dot <= 0 || len2 <= 0) return cum[seg];
            if (dot >= len2) return cum[seg] + segLen[seg];
            return cum[seg] + (dot * segLen[seg]) / len2;
        }

        public static bool InShallows(Inputs inp, long px, long pz)
        {
            // Discs are flat triples of x, z, radius; the boundary counts as inside.
            for (int i = 0; i + 2 < inp.shDiscs.Count; i += 3)
            {
                long ex = px - inp.shDiscs[i], ez = pz - inp.shDiscs[i + 1], r = inp.shDiscs[i + 2];
                if (ex * ex + ez * ez <= r * r) return true;
            }
            for (int s = 0; s < inp.shLines.Count; s++)
            {
                long w = inp.shLineHalf[s];
                int seg; long dot, l2;
                if (PolyD2(inp.shLines[s], px, pz, out seg, out dot, out l2) <= w * w) return true;
            }
            return false;
        }

        // --------------------------------------------------------------------- bake

        /// <summary>The bake: four bytes per cell — dusk, dawn, sanctuary mark and
        /// class. Class priority is ford > river > shallows > bank; bank needs
        /// walkable land; everything else is land.</summary>
        public static byte[] Bake(Inputs inp)
        {
            int n2 = N * N;
            byte[] B = new byte[n2 * 4];

            // ---- the stamp geometry: segment lengths and cumulative distances.
            int rc = inp.rivers.Count;
            long[][] segLen = new long[rc][];
            long[][] cum = new long[rc][];
            long[] baseUs = new long[rc];
            long[] box = new long[rc * 4];
            for (int r = 0; r < rc; r++)
            {
                int[] alt = inp.rivers[r];
                int nSeg = alt.Length / 2 - 1;
                if (nSeg < 0) nSeg = 0;
                // At least one slot even for a single-point river, so cum[seg] and segLen[seg]
                // stay indexable.
                segLen[r] = new long[Math.Max(1, nSeg)];
                cum[r] = new long[Math.Max(1, nSeg) + 1];
                for (int s = 0; s < nSeg; s++)
                {
                    long dx = alt[s * 2 + 2] - alt[s * 2], dz = alt[s * 2 + 3] - alt[s * 2 + 1];
                    segLen[r][s] = Isqrt(dx * dx + dz * dz);
                    cum[r][s + 1] = cum[r][s] + segLen[r][s];
                }
                // A parent is used only if it has a lower index, so its baseUs and cum are already
                // filled. Otherwise the river measures from the source point.
                int par = inp.riverParent[r];
                if (par >= 0 && par < r)
                {
                    int s; long dt, l2;
                    long d2 = PolyD2(inp.rivers[par], alt[0], alt[1], out s, out dt, out l2);
                    // A tributary starts at its parent's base, plus the distance along the parent
                    // to the nearest point, plus the straight gap to its first vertex. These are
                    // centimetres until scaled by RiverUsPerCm when stamped.
                    baseUs[r] = baseUs[par] + Along(cum[par], segLen[par], s, dt, l2) + Isqrt(d2);
                }
                else
                {
                    long dx = alt[0] - inp.sourceX, dz = alt[1] - inp.sourceZ;
                    baseUs[r] = Isqrt(dx * dx + dz * dz);
                }
                // The vertex bounding box grown by halfwidth plus bank lets the cell loop skip
                // rivers that cannot reach a cell before calling PolyD2.
                long H = inp.riverHalf[r] + BankCm;
                long minx = long.MaxValue, minz = long.MaxValue, maxx = long.MinValue, maxz = long.MinValue;
                for (int i = 0; i + 1 < alt.Length; i += 2)
                {
                    minx = Math.Min(minx, alt[i]); maxx = Math.Max(maxx, alt[i]);
                    minz = Math.Min(minz, alt[i + 1]); maxz = Math.Max(maxz, alt[i + 1]);
                }
                box[r * 4] = minx - H; box[r * 4 + 1] = minz - H;
                box[r * 4 + 2] = maxx + H; box[r * 4 + 3] = maxz + H;
            }

            // ---- the classes.
            long[] rawUs = new long[n2];
            // Sanctuary cells; they are excluded from the dusk statistics and marked in byte 2.
            bool[] hardSh = new bool[n2];
            for (int i = 0; i < n2; i++) rawUs[i] = long.MaxValue;
            for (int zi = 0; zi < N; zi++)
                for (int xi = 0; xi < N; xi++)
                {
                    int i = zi * N + xi;
                    long px = CellCentreCm(xi), pz = CellCentreCm(zi);
                    bool river = false, bank = false, ford = false;
                    for (int r = 0; r < rc; r++)
                    {
                        // Outside the grown box, the cell can be neither river nor bank for this
                        // river.
                        if (px < box[r * 4] || pz < box[r * 4 + 1] || px > box[r * 4 + 2] || pz > box[r * 4 + 3]) continue;
                        int segI; long dt, l2;
                        long d2 = PolyD2(inp.rivers[r], px, pz, out segI, out dt, out l2);
                        long hw = inp.riverHalf[r];
                        long H = hw + BankCm;
                        if (d2 <= hw * hw)
                        {
                            river = true;
                            // A river cell's time is its distance from the source along the
                            // channels, times RiverUsPerCm. For example, base 1000 plus along 500
                            // gives 1500 * 400 = 600000 us. The minimum over overlapping rivers is
                            // kept.
                            long us = (baseUs[r] + Along(cum[r], segLen[r], segI, dt, l2)) * RiverUsPerCm;
                            if (us < rawUs[i]) rawUs[i] = us;
                        }
                        else if (d2 <= H * H) bank = true;
                    }
                    // Fords are flat quintuples: segment ends ax, az, bx, bz, then halfwidth; the
                    // first hit is enough.
                    for (int j = 0; j + 4 < inp.fords.Count; j += 5)
                    {
                        long tt, ll;
                        long hw = inp.fords[j + 4];
                        if (SegD2(px, pz, inp.fords[j], inp.fords[j + 1], inp.fords[j + 2], inp.fords[j + 3], out tt, out ll) <= hw * hw)
                        { ford = true; break; }
                    }
                    for (int j = 0; j + 2 < inp.sanct.Count; j += 3)
                    {
                        long ex = px - inp.sanct[j], ez = pz - inp.sanct[j + 1], r = inp.sanct[j + 2];
                        if (ex * ex + ez * ez <= r * r) { hardSh[i] = true; break; }
                    }
                    // Ford beats river, river beats shallows, and bank applies only on walkable
                    // cells; InShallows runs only when neither ford nor river matched.
                    int cls = ford ? AFord : river ? ARiver : InShallows(inp, px, pz) ? AShallows :
                              bank && inp.walk[i] ? ABank : ALand;
                    B[i * 4 + 2] = hardSh[i] ? (byte)AShallows : (byte)0;
                    B[i * 4 + 3] = (byte)cls;
                }

            // ---- the dusk field: the water's own distance, then the 8-connected
            //      Dijkstra off it over walkable cells.
            long[] usA = new long[n2];
            // Every cell with a river time is a source of the multi-source Dijkstra, whether or
            // not it is walkable.
            for (int i = 0; i < n2; i++) usA[i] = rawUs[i];
            // The heap starts at twice the cell count and grows in Push if needed, since a cell
            // can be pushed again each time its time improves.
            long[] keys = new long[n2 * 2 + 16];
            int[] idx = new int[n2 * 2 + 16];
            int hn = 0;
            for (int i = 0; i < n2; i++) if (usA[i] != long.MaxValue) Push(ref keys, ref idx, ref hn, usA[i], i);
            while (hn > 0)
            {
                long k = keys[0]; int i = idx[0]; Pop(keys, idx, ref hn);
                // A stale entry, left from before a later improvement, is skipped instead of being
                // removed from the heap.
                if (k > usA[i]) continue;
                int xi = i % N, zi = i / N;
                for (int d = 0; d < 8; d++)
                {
                    int x2 = xi + NX[d], z2 = zi + NZ[d];
                    if (x2 < 0 || z2 < 0 || x2 >= N || z2 >= N) continue;
                    int j = z2 * N + x2;
                    if (!inp.walk[j]) continue;
                    // Directions 0 to 3 in NX and NZ are orthogonal and 4 to 7 diagonal, which
                    // picks the step cost.
                    long u = k + (d < 4 ? StepOrthUs : StepDiagUs);
                    if (u >= usA[j]) continue;
                    usA[j] = u;
                    Push(ref keys, ref idx, ref hn, u, j);
                }
            }
            long rawMax = 0;
            int unreached = 0;
            // Only walkable, non-sanctuary cells count toward the maximum and the unreached tally.
            for (int i = 0; i < n2; i++)
                if (inp.walk[i] && !hardSh[i])
                {
                    if (usA[i] == long.MaxValue) unreached++;
                    else if (usA[i] > rawMax) rawMax = usA[i];
                }
            LastRawMaxDuskUs = rawMax;
            LastUnreached = unreached;
            // Proportional scaling puts the walkable maximum exactly at DuskCapUs. For example,
            // rawMax 70,000,000 halves every reached time. Larger values elsewhere saturate later
            // in Quant.
            if (rawMax > DuskCapUs)
                for (int i = 0; i < n2; i++)
                    if (usA[i] != long.MaxValue) usA[i] = usA[i] * DuskCapUs / rawMax;
            // Unreached cells inherit the value of the nearest reached cell
            // (a 4-connected flood outward from the reached ones).
            int[] q = new int[n2];
            int qh = 0, qt = 0;
            // The breadth-first flood is seeded with all reached cells in index order. Each
            // unreached cell copies the first neighbour that reaches it. With no rivers, nothing
            // is seeded and all cells quantise to 254.
            for (int i = 0; i < n2; i++) if (usA[i] != long.MaxValue) q[qt++] = i;
            while (qh < qt)
            {
                int i = q[qh++];
                int xi = i % N, zi = i / N;
                for (int d = 0; d < 4; d++)
                {
                    int x2 = xi + NX[d], z2 = zi + NZ[d];
                    if (x2 < 0 || z2 < 0 || x2 >= N || z2 >= N) continue;
                    int j = z2 * N + x2;
                    if (usA[j] != long.MaxValue) continue;
                    usA[j] = usA[i];
                    q[qt++] = j;
                }
            }
            // Byte 0 of each cell is dusk.
            for (int i = 0; i < n2; i++) B[i * 4] = Quant(usA[i]);

            // ---- the dawn field.
            long[] drawUs = new long[n2];
            long dmax = 0;
            for (int zi = 0; zi < N; zi++)
                for (int xi = 0; xi < N; xi++)
                {
                    int i = zi * N + xi;
                    long ex = CellCentreCm(xi) - inp.dawnX, ez = CellCentreCm(zi) - inp.dawnZ;
                    // Straight-line distance times DawnUsPerCm: 5000 cm gives 5,000,000 us, which
                    // Quant rounds to 25.
                    drawUs[i] = Isqrt(ex * ex + ez * ez) * DawnUsPerCm;
                    // The cap is measured over walkable cells only, so scaled non-walkable cells
                    // can exceed it and clamp at 254.
                    if (inp.walk[i]) dmax = Math.Max(dmax, drawUs[i]);
                }
            if (dmax > DawnCapUs)
                for (int i = 0; i < n2; i++) drawUs[i] = drawUs[i] * DawnCapUs / dmax;
            for (int i = 0; i < n2; i++) B[i * 4 + 1] = Quant(drawUs[i]);
            return B;
        }

        private static byte Quant(long us)
        {
            // Unreached cells take 254, the same byte as saturated times.
            if (us == long.MaxValue) return 254;
            // Rounds to the nearest quantum: 300000 us gives (300000 + 100000) / 200000 = 2.
            long s = (us + UnitUs / 2) / UnitUs;
            return (byte)(s > 254 ? 254 : s < 0 ? 0 : s);
        }
        /// <summary>
        /// Orders heap entries by time, then cell index, so equal times pop in a fixed order and
        /// the bake stays byte-identical.
        /// </summary>
        private static bool Less(long ka, int ia, long kb, int ib) { return ka < kb || (ka == kb && ia < ib); }
        /// <summary>
        /// The arrays are passed by ref because a full heap doubles both of them together,
        /// replacing the caller's references.
        /// </summary>
        private static void Push(ref long[] hk, ref int[] hi, ref int hn, long k, int i)
        {
            if (hn == hk.Length) { Array.Resize(ref hk, hk.Length * 2); Array.Resize(ref hi, hi.Length * 2); }
            int c = hn++;
            // Sift up: parents larger than the new entry move down until its slot is found.
            while (c > 0) { int p = (c - 1) / 2; if (!Less(k, i, hk[p], hi[p])) break; hk[c] = hk[p]; hi[c] = hi[p]; c = p; }
            hk[c] = k; hi[c] = i;
        }
        /// <summary>
        /// Removes the root; the caller reads keys[0] and idx[0] before calling. The last entry is
        /// then sifted down from the root.
        /// </summary>
        private static void Pop(long[] hk, int[] hi, ref int hn)
        {
            hn--;
            if (hn == 0) return;
            long k = hk[hn]; int i = hi[hn];
            int p = 0;
            for (;;)
            {
                int a = p * 2 + 1;
                if (a >= hn) break;
                int b = a + 1;
                // Picks the smaller child; b is tested only when it lies within the heap.
                int m = (b < hn && Less(hk[b], hi[b], hk[a], hi[a])) ? b : a;
                if (!Less(hk[m], hi[m], k, i)) break;
                hk[p] = hk[m]; hi[p] = hi[m]; p = m;
            }
            hk[p] = k; hi[p] = i;
        }

        // --------------------------------------------------------------- fixtures

        /// <summary>The bake's inputs, as held in a fixture file. Each river carries
        /// its halfwidth and its parent's index; FORD five ints; SANCT / SHDISC
        /// three; SHLINE the centreline plus its halfwidth.</summary>
        public sealed class Inputs
        {
            /// <summary>
            /// Indexed zi * N + xi, so Bake needs at least N * N entries.
            /// </summary>
            public bool[] walk;
            public int sourceX, sourceZ, dawnX, dawnZ;
            /// <summary>
            /// Each river is a flat array of x, z vertex pairs. Its halfwidth and parent share its
            /// index in riverHalf and riverParent.
            /// </summary>
            public List<int[]> rivers = new List<int[]>();
            public List<int> riverHalf = new List<int>(), riverParent = new List<int>();
            public List<int> fords = new List<int>();
            public List<int> sanct = new List<int>();
            public List<int> shDiscs = new List<int>();
            public List<int[]> shLines = new List<int[]>();
            public List<int> shLineHalf = new List<int>();
        }
        /// <summary>
        /// The first four offsets are the orthogonal neighbours, which is all the 4-connected flood
        /// uses; the last four are diagonals.
        /// </summary>
        private static readonly int[] NX = { 1, -1, 0, 0, 1, -1, 1, -1 }, NZ = { 0, 0, 1, -1, 1, 1, -1, -1 };
        /// <summary>
        /// Invariant culture keeps the fixture text identical on every machine locale.
        /// </summary>
        private static string Str(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        private static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }

        public static string InputsText(Inputs inp)
        {
            var sb = new StringBuilder(32996);
            // The header and N line are written for readers; ParseInputs ignores them, because the
            // grid size is the constant N.
            sb.Append("ELYFIELD 1\n").Append("N ").Append(Str(N)).Append('\n');
            sb.Append("WALK ");
            for (int i = 0; i < inp.walk.Length; i++) sb.Append(inp.walk[i] ? '1' : '0');
            sb.Append('\n');
            sb.Append("SOURCE ").Append(Str(inp.sourceX)).Append(' ').Append(Str(inp.sourceZ)).Append('\n');
            sb.Append("DAWN ").Append(Str(inp.dawnX)).Append(' ').Append(Str(inp.dawnZ)).Append('\n');
            for (int r = 0; r < inp.rivers.Count; r++)
            {
                int[] a = inp.rivers[r];
                // A river line holds the halfwidth, the parent index, the point count, then the
                // flat coordinates.
                sb.Append("RIVER ").Append(Str(inp.riverHalf[r])).Append(' ').Append(Str(inp.riverParent[r])).Append(' ').Append(Str(a.Length / 2));
                for (int i = 0; i < a.Length; i++) sb.Append(' ').Append(Str(a[i]));
                sb.Append('\n');
            }
            for (int j = 0; j + 4 < inp.fords.Count; j += 5)
                sb.Append("FORD ").Append(Str(inp.fords[j])).Append(' ').Append(Str(inp.fords[j + 1])).Append(' ').Append(Str(inp.fords[j + 2])).Append(' ').Append(Str(inp.fords[j + 3])).Append(' ').Append(Str(inp.fords[j + 4])).Append('\n');
            for (int j = 0; j + 2 < inp.sanct.Count; j += 3)
                sb.Append("SANCT ").Append(Str(inp.sanct[j])).Append(' ').Append(Str(inp.sanct[j + 1])).Append(' ').Append(Str(inp.sanct[j + 2])).Append('\n');
            for (int j = 0; j + 2 < inp.shDiscs.Count; j += 3)
                sb.Append("SHDISC ").Append(Str(inp.shDiscs[j])).Append(' ').Append(Str(inp.shDiscs[j + 1])).Append(' ').Append(Str(inp.shDiscs[j + 2])).Append('\n');
            for (int s = 0; s < inp.shLines.Count; s++)
            {
                int[] a = inp.shLines[s];
                sb.Append("SHLINE ").Append(Str(inp.shLineHalf[s])).Append(' ').Append(Str(a.Length / 2));
                for (int i = 0; i < a.Length; i++) sb.Append(' ').Append(Str(a[i]));
                sb.Append('\n');
            }
            // END closes the text; ParseInputs skips it like any other unknown keyword.
            sb.Append("END\n");
            return sb.ToString();
        }

        public static Inputs ParseInputs(string text)
        {
            var inp = new Inputs();
            // Trim strips a trailing carriage return, so text with CRLF line breaks parses too.
            string[] lines = text.Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                string ln = lines[li].Trim();
                if (ln.Length == 0) continue;
                string[] t = ln.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Keywords outside the cases fall through with no effect. A short line throws when
                // t is indexed past its end, and a non-numeric token throws in int.Parse.
                switch (t[0])
                {
                    case "WALK":
                        inp.walk = new bool[t[1].Length];
                        // Any character other than '1' reads as not walkable.
                        for (int i = 0; i < t[1].Length; i++) inp.walk[i] = t[1][i] == '1';
                        break;
                    case "SOURCE": inp.sourceX = Int(t[1]); inp.sourceZ = Int(t[2]); break;
                    case "DAWN": inp.dawnX = Int(t[1]); inp.dawnZ = Int(t[2]); break;
                    case "RIVER":
                    {
                        inp.riverHalf.Add(Int(t[1])); inp.riverParent.Add(Int(t[2]));
                        // The point count says how many coordinates follow; lines are appended in
                        // file order, which gives each river the index its parent field refers to.
                        int np = Int(t[3]); var a = new int[np * 2];
                        for (int i = 0; i < a.Length; i++) a[i] = Int(t[4 + i]);
                        inp.rivers.Add(a);
                        break;
                    }
                    case "FORD":
                        for (int i = 1; i <= 5; i++) inp.fords.Add(Int(t[i]));
                        break;
                    case "SANCT":
                        for (int i = 1; i <= 3; i++) inp.sanct.Add(Int(t[i]));
                        break;
                    case "SHDISC":
                        for (int i = 1; i <= 3; i++) inp.shDiscs.Add(Int(t[i]));
                        break;
                    case "SHLINE":
                    {
                        inp.shLineHalf.Add(Int(t[1]));
                        int np = Int(t[2]); var a = new int[np * 2];
                        for (int i = 0; i < a.Length; i++) a[i] = Int(t[3 + i]);
                        inp.shLines.Add(a);
                        break;
                    }
                }
            }
            return inp;
        }

        /// <summary>Statistics of the last Bake: the raw dusk maximum over
        /// walkable cells, and the count of walkable cells left unreached.</summary>
        public static long LastRawMaxDuskUs;
        public static int LastUnreached;
    }
}
