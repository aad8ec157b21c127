/*
 * Builds a per-cell map of the water cells that border walkable ground, and answers point and
 * strip queries against it. Build copies the water grid into static arrays and stores an eight-bit
 * neighbour mask for each water cell. LipOrDry, BitsAt and Clear read that shared static state, so
 * Build must run first, and each call replaces the previous grid. InLip and Rects both cut a cell
 * into a 3x3 grid whose band widths come from WidthX and WidthZ, and they decide each part through
 * Part. LipOrDry maps a world point onto the grid, and Clear uses it through Side and Covers to
 * narrow strips along a line of points until the strips touch neither the lip nor dry ground.
 */
using System;

namespace Jalsafen
{
    // Shore lip of water cells that touch walkable ground: per-cell neighbour
    // bits, the lip's rectangles, and clearing edge strips away from it.
    public static class ElyLipCore
    {
        /// <summary>
        /// Side length of one grid cell in world units. LipOrDry divides by it to find a cell, and
        /// InLip measures in-cell offsets from 0 up to it.
        /// </summary>
        public const float Cell = 2f;
        /// <summary>
        /// Band and Narrow are the widths of the outer columns or rows inside a cell. With Band at
        /// half of Cell, the middle column or row has zero width, and Rects skips it.
        /// </summary>
        public const float Band = 1f;
        public const float Narrow = 0.8f;
        public const byte NightR = 154;
        public const byte NightG = 144;
        public const byte NightB = 172;
        public const byte E = 1;
        public const byte W = 2;
        public const byte N = 4;
        public const byte S = 8;
        public const byte NE = 16;
        public const byte NW = 32;
        public const byte SE = 64;
        public const byte SW = 128;
        /// <summary>
        /// Upper bound on the rectangles Rects can write for one cell, one per part of the 3x3
        /// split, so r needs room for 36 floats and lip for 9 entries.
        /// </summary>
        public const int MaxRects = 9;
        /// <summary>
        /// Fixed x and z offset that Covered adds to a point before testing it with LipOrDry.
        /// </summary>
        public const float ParX = 0.2987f;
        public const float ParZ = 0.2987f;
        /// <summary>
        /// Step length in world units for Side's outward march along a normal.
        /// </summary>
        public const float March = 0.0625f;
        /// <summary>
        /// Side takes Margin off each width it finds. Any width then left below MinWidth becomes
        /// zero, both in Side and at the end of Clear.
        /// </summary>
        public const float Margin = 0.1f;
        public const float MinWidth = 0.15f;

        /// <summary>
        /// Grid side length from the last Build; the grid holds n*n cells indexed z*n+x.
        /// </summary>
        static int n;
        /// <summary>
        /// Half the world extent, added to a world coordinate to put the grid origin at the corner.
        /// For example, with half 64, x = -61 gives (3 / 2) = 1.5, which is column 1.
        /// </summary>
        static float half;
        /// <summary>
        /// Neighbour mask per cell, nonzero only for water cells with walkable neighbours. Both
        /// arrays start empty, so before Build BitsAt returns 0 and LipOrDry returns true
        /// everywhere.
        /// </summary>
        static byte[] bits = new byte[0];
        static bool[] water = new bool[0];

        /// <summary>
        /// Number of water cells with at least one walkable neighbour, counted by the last Build.
        /// </summary>
        public static int Cells { get; private set; }
        /// <summary>
        /// True only after a Build with on set and a positive size. While it is false, Clear
        /// returns the input widths unchanged.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>
        /// Takes row-major grids indexed z*n+x, and both input arrays must hold at least n*n
        /// entries.
        /// </summary>
        public static void Build(bool[] waterCells, bool[] walkCells, int cells, float halfExtent, bool on)
        {
            n = cells;
            half = halfExtent;
            Cells = 0;
            Ready = false;
            // The arrays are reallocated only when the cell count changes; otherwise they are
            // reused and wiped by the loop below.
            if (bits.Length != n * n)
            {
                bits = new byte[n * n];
                water = new bool[n * n];
            }
            // Water is copied even when on is false. LipOrDry can then still tell water from dry
            // ground, while every mask stays zero and Ready stays false.
            for (int i = 0; i < n * n; i++)
            {
                water[i] = waterCells[i];
                bits[i] = 0;
            }
            if (!on || n <= 0) return;
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    int i = z * n + x;
                    if (!water[i]) continue;
                    // Each walkable neighbour sets one bit: E, W, N and S for x+1, x-1, z+1 and
                    // z-1, plus the four diagonals. Cells off the grid count as not walkable. For
                    // example, a cell with ground only to its east and north-east gets E|NE = 17.
                    int b = 0;
                    if (Walk(walkCells, x + 1, z)) b |= E;
                    if (Walk(walkCells, x - 1, z)) b |= W;
                    if (Walk(walkCells, x, z + 1)) b |= N;
                    if (Walk(walkCells, x, z - 1)) b |= S;
                    if (Walk(walkCells, x + 1, z + 1)) b |= NE;
                    if (Walk(walkCells, x - 1, z + 1)) b |= NW;
                    if (Walk(walkCells, x + 1, z - 1)) b |= SE;
                    if (Walk(walkCells, x - 1, z - 1)) b |= SW;
                    bits[i] = (byte)b;
                    if (b != 0) Cells++;
                }
            Ready = true;
        }

        static bool Walk(bool[] w, int x, int z)
        {
            return x >= 0 && z >= 0 && x < n && z < n && w[z * n + x];
        }

        /// <summary>
        /// Indices outside the grid give 0, the same as a cell with no lip.
        /// </summary>
        public static byte BitsAt(int i)
        {
            if (i < 0 || i >= bits.Length) return 0;
            return bits[i];
        }

        // Lip width along x: narrower when both the west and east sides touch ground.
        static float WidthX(int b)
        {
            if ((b & (SW | NW | W)) == 0 || (b & (SE | NE | E)) == 0) return Band;
            return Narrow;
        }

        /// <summary>
        /// Along z the width is Narrow only when both the south side (SW, SE, S) and the north side
        /// (NW, NE, N) touch ground, otherwise Band.
        /// </summary>
        static float WidthZ(int b)
        {
            if ((b & (SW | SE | S)) == 0 || (b & (NW | NE | N)) == 0) return Band;
            return Narrow;
        }

        // Whether the 3x3 part (col, row) of a cell belongs to the lip.
        static bool Part(int b, int col, int row)
        {
            // Edge bits claim a whole column or row, so E marks all three parts of column 2.
            // Corner parts need their diagonal bit, and the centre part (1, 1) never belongs to
            // the lip.
            if (col == 0 && (b & W) != 0) return true;
            if (col == 2 && (b & E) != 0) return true;
            if (row == 0 && (b & S) != 0) return true;
            if (row == 2 && (b & N) != 0) return true;
            if (col == 0 && row == 0) return (b & SW) != 0;
            if (col == 2 && row == 0) return (b & SE) != 0;
            if (col == 0 && row == 2) return (b & NW) != 0;
            return col == 2 && row == 2 && (b & NE) != 0;
        }

        /// <summary>
        /// fx and fz are offsets inside the cell, from 0 to Cell. With Narrow widths the cuts sit
        /// at 0.8 and 1.2, so fx 1.0 falls in column 1. With Band widths both cuts sit at 1.0, so
        /// the middle column is empty and fx 1.0 lands in column 2.
        /// </summary>
        public static bool InLip(int b, float fx, float fz)
        {
            if (b == 0) return false;
            float wx = WidthX(b);
            float wz = WidthZ(b);
            int col = fx < wx ? 0 : fx < Cell - wx ? 1 : 2;
            int row = fz < wz ? 0 : fz < Cell - wz ? 1 : 2;
            return Part(b, col, row);
        }

        // Splits a cell into rectangles (x0, z0, x1, z1), merging runs in a row that share lip state.
        public static int Rects(int b, float[] r, bool[] lip)
        {
            // A mask of 0 yields no rectangles, matching InLip, which returns false for it.
            if (b == 0) return 0;
            float wx = WidthX(b);
            float wz = WidthZ(b);
            int count = 0;
            for (int row = 0; row < 3; row++)
            {
                // Band edges match InLip's cuts. A band thinner than 0.0001 is skipped, which
                // drops the empty middle row or column when the width is Band.
                float z0 = row == 0 ? 0f : row == 1 ? wz : Cell - wz;
                float z1 = row == 0 ? wz : row == 1 ? Cell - wz : Cell;
                if (z1 - z0 < 0.0001f) continue;
                bool open = false;
                bool last = false;
                for (int col = 0; col < 3; col++)
                {
                    float x0 = col == 0 ? 0f : col == 1 ? wx : Cell - wx;
                    float x1 = col == 0 ? wx : col == 1 ? Cell - wx : Cell;
                    if (x1 - x0 < 0.0001f) continue;
                    bool inLip = Part(b, col, row);
                    // A part whose lip state matches the previous rectangle in this row extends
                    // that rectangle to the right; rows are never merged. For b = E with Band
                    // widths, each row keeps columns 0 and 2, giving a dry rectangle from 0 to 1
                    // and a lip rectangle from 1 to 2 in both the bottom and top rows, four in
                    // all.
                    if (open && inLip == last)
                    {
                        r[(count - 1) * 4 + 2] = x1;
                    }
                    else
                    {
                        r[count * 4] = x0;
                        r[count * 4 + 1] = z0;
                        r[count * 4 + 2] = x1;
                        r[count * 4 + 3] = z1;
                        lip[count] = inLip;
                        count++;
                        open = true;
                        last = inLip;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns true for points outside the grid, on non-water cells, or inside a water cell's
        /// lip part; only open water gives false. For example, with half 10, x = -5.5 gives gx =
        /// 2.25, which is column 2 at in-cell offset 0.5.
        /// </summary>
        public static bool LipOrDry(float x, float z)
        {
            float gx = (x + half) / Cell;
            float gz = (z + half) / Cell;
            // Negative coordinates are tested before the cast, because (int) truncates toward zero
            // and would fold -0.5 into column 0.
            if (gx < 0f || gz < 0f) return true;
            int cx = (int)gx;
            int cz = (int)gz;
            if (cx >= n || cz >= n) return true;
            int i = cz * n + cx;
            if (!water[i]) return true;
            return InLip(bits[i], x + half - cx * Cell, z + half - cz * Cell);
        }

        /// <summary>
        /// Side and Covers test every strip sample through this offset lookup, not through LipOrDry
        /// directly.
        /// </summary>
        public static bool Covered(float x, float z)
        {
            return LipOrDry(x + ParX, z + ParZ);
        }

        // Per-point left/right strip widths that stay clear of the lip and dry ground.
        public static void Clear(float[] px, float[] pz, float[] nx, float[] nz, float[] w, int count, float[] wl, float[] wr)
        {
            // Each point first gets its own left (+normal) and right (-normal) width from Side.
            // Without a Ready grid, the requested widths pass through unchanged.
            for (int i = 0; i < count; i++)
            {
                if (!Ready)
                {
                    wl[i] = wr[i] = w[i];
                }
                else
                {
                    wl[i] = Side(px, pz, nx, nz, w, count, i, 1f);
                    wr[i] = Side(px, pz, nx, nz, w, count, i, -1f);
                }
            }
            if (!Ready) return;
            // Next, each pair of neighbouring points is tested as a quad on each side, and while
            // the quad covers a lip or dry sample, both end widths shrink by 0.75. Up to three
            // passes run, and they stop early once a pass finds no covered segment.
            for (int pass = 0; pass < 3; pass++)
            {
                bool clean = true;
                for (int side = 0; side < 2; side++)
                {
                    float sg = side == 0 ? 1f : -1f;
                    float[] ws = side == 0 ? wl : wr;
                    for (int k = 0; k + 1 < count; k++)
                    {
                        int tries = 0;
                        while (Covers(px, pz, nx, nz, ws, k, sg))
                        {
                            clean = false;
                            // After twelve shrinks a width is at most 0.75^12, about 0.032 of its
                            // start, and a thirteenth hit zeroes both ends and leaves the loop. If
                            // a spine point is itself covered, the segment always hits at across
                            // 0, so it ends at zero width.
                            if (++tries > 12)
                            {
                                ws[k] = 0f;
                                ws[k + 1] = 0f;
                                break;
                            }
                            ws[k] *= 0.75f;
                            ws[k + 1] *= 0.75f;
                        }
                    }
                }
                if (clean) break;
            }
            // Widths under MinWidth after shrinking are dropped to zero, just as Side does.
            for (int i = 0; i < count; i++)
            {
                if (wl[i] < MinWidth) wl[i] = 0f;
                if (wr[i] < MinWidth) wr[i] = 0f;
            }
        }

        /// <summary>
        /// Starts from the requested width and marches out from the spine in March steps, along the
        /// interpolated normal, at nine points toward each neighbour. The width is cut to the first
        /// covered distance, and it never grows because the march stops at the current width. With
        /// a single point, only that point is sampled. Example: width 1 with the first hit at 0.5
        /// returns 0.4 after Margin; a hit at 0.1875 leaves 0.0875, which is under MinWidth, so the
        /// result is 0.
        /// </summary>
        static float Side(float[] px, float[] pz, float[] nx, float[] nz, float[] w, int count, int k, float sg)
        {
            float width = w[k];
            for (int step = -1; step <= 1; step++)
            {
                int other = k + step;
                if (other < 0 || other >= count) continue;
                if (step == 0 && count > 1) continue;
                for (int s = 0; s <= 8; s++)
                {
                    float t = s / 8f;
                    float x = px[k] + (px[other] - px[k]) * t;
                    float z = pz[k] + (pz[other] - pz[k]) * t;
                    float dx = nx[k] + (nx[other] - nx[k]) * t;
                    float dz = nz[k] + (nz[other] - nz[k]) * t;
                    float len = (float)Math.Sqrt(dx * dx + dz * dz);
                    // Opposite normals can blend to nearly zero length; such a sample is skipped
                    // instead of divided.
                    if (len < 0.0001f) continue;
                    dx /= len;
                    dz /= len;
                    for (float l = 0f; l <= width; l += March)
                    {
                        if (Covered(x + sg * dx * l, z + sg * dz * l))
                        {
                            width = l;
                            break;
                        }
                    }
                }
            }
            width -= Margin;
            return width < MinWidth ? 0f : width;
        }

        /// <summary>
        /// Samples a 33 by 17 grid over the quad from point k to k+1, reaching out along each end's
        /// normal by that end's width; j = 0 tests the spine itself. Returns true on the first
        /// covered sample, and false at once when both widths are zero or less.
        /// </summary>
        static bool Covers(float[] px, float[] pz, float[] nx, float[] nz, float[] ww, int k, float sg)
        {
            float w0 = ww[k];
            float w1 = ww[k + 1];
            if (w0 <= 0f && w1 <= 0f) return false;
            for (int i = 0; i <= 32; i++)
            {
                float along = i / 32f;
                for (int j = 0; j <= 16; j++)
                {
                    float across = j / 16f;
                    float x0 = px[k] + sg * nx[k] * w0 * across;
                    float z0 = pz[k] + sg * nz[k] * w0 * across;
                    float x1 = px[k + 1] + sg * nx[k + 1] * w1 * across;
                    float z1 = pz[k + 1] + sg * nz[k + 1] * w1 * across;
                    if (Covered(x0 + (x1 - x0) * along, z0 + (z1 - z0) * along)) return true;
                }
            }
            return false;
        }
    }
}
