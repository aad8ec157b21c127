using UnityEngine;

namespace Jalsafen
{
    // The map field, baked on the CPU and shipped to the shader as one 170 x 170 RGBA32 texture.
    // Per cell: R front seconds (x 0.2), G dawn seconds (x 0.2), B sanctuary (>= 128); Texel returns
    // all four channels raw.
    public static class ElyWorldState
    {
        public const int N = 170;
        public const byte Channel = 1;
        public const byte Bank = 2;
        public const byte Ford = 4;
        public const byte Shallows = 8;
        public const byte SanctuaryBit = 16;

        public static int UploadCount;
        private static byte[] bytes;
        private static Texture2D texture;
        private static bool tried;
        private static bool warned;
        private static ElyFieldBake.Inputs inputs;

        // Terrain classes, 0.5 m cells, held in 32 x 32 cell tiles; tiles without any class stay null.
        // Built by Bake() only: runtime queries never scan the tiles.
        private const int TileCells = 32;
        private const int TilesSide = 22;              // 704 cells of 0.5 m cover the 340 m span
        private const int HCellCm = 50;
        private static byte[][] tiles;
        private static int[] sanctDiscs = System.Array.Empty<int>();

        public static float BakeMs { get; private set; }
        public static bool Baked => bytes != null;
        public static float RawMaxFrontSecs { get; private set; }
        public static int UnreachedCells { get; private set; }

        private static readonly int StateId = Shader.PropertyToID("_ElyState");
        private static readonly int ParamsId = Shader.PropertyToID("_ElyParams");

        // River half widths and parents (-1: none), in the order the rivers are added.
        private static readonly int[] RiverHalfCm = { 250, 250, 200 };
        private static readonly int[] RiverParent = { -1, -1, 0 };
        // Fords as x1, z1, x2, z2, half width, in cm.
        private static readonly int[] FordsCm =
        {
            -15880, 1000, -14280, 1000, 400,
            -5500, 13100, -5500, 14700, 400,
            13000, -1500, 14600, -1500, 400,
            9024, -8857, 9976, -10143, 400,
            -2300, 4500, -700, 4500, 400,
            -2000, -2500, -400, -2500, 400,
        };
        // Radius of the camp disc, then further discs as x, z, radius, in cm.
        private static readonly int[] SanctuaryCm =
        {
            2200,
            -12400, -13600, 1600,
            -12800, -14600, 600,
        };
        // Shallow discs as x, z, radius, in cm.
        private static readonly int[] ShallowDiscsCm =
        {
            2000, -11000, 3200,
            -1800, -13200, 1600,
            5500, -9700, 1400,
            10500, -12200, 1600,
        };
        // Half width, then the polyline points as x, z, in cm.
        private static readonly int[] ShallowLineCm =
        {
            900,
            -500, -15000, 4000, -15000, 8000, -13800, 10500, -12200,
        };
        private static readonly int[] ToyRiverHalfCm = { 200 };
        // Half length along x, half width.
        private static readonly int[] ToyFordHalfCm = { 800, 400 };

        public static float FrontSecs(Vector3 p)
        {
            if (bytes == null && !Ensure())
                return float.PositiveInfinity;
            // Times are stored as bytes in 0.2 s steps, so the largest value that can be read back
            // is 255 * 0.2 = 51 s.
            return bytes[CellOf(p) * 4] * 0.2f;
        }

        public static float DawnSecs(Vector3 p)
        {
            if (bytes == null && !Ensure())
                return float.PositiveInfinity;
            return bytes[CellOf(p) * 4 + 1] * 0.2f;
        }

        public static bool Sanctuary(Vector3 p)
        {
            if (bytes == null && !Ensure())
                return false;
            // Any B value of 128 or more counts as sanctuary, so the test does not depend on the
            // exact value the bake writes.
            return bytes[CellOf(p) * 4 + 2] >= 128;
        }

        // The terrain class at a point: the hazard tiles at 0.5 m cell resolution plus the sanctuary
        // discs. No allocation, bounded cost.
        public static byte Terrain(Vector3 p)
        {
            if (bytes == null && !Ensure())
                return 0;
            byte t = 0;
            // Terrain uses 0.5 m cells, not the 2 m cells of CellOf. For example, x = -169.8 gives
            // cell 0 and x = 0 gives cell 340. Unlike CellOf, it does not clamp: points outside
            // the 704-cell grid get no terrain class.
            int cx = Mathf.FloorToInt((p.x + 170f) * 2f);
            int cz = Mathf.FloorToInt((p.z + 170f) * 2f);
            if (tiles != null && cx >= 0 && cz >= 0 && cx < TilesSide * TileCells && cz < TilesSide * TileCells)
            {
                // Shifting by 5 and masking with 31 split a cell index into its 32-cell tile and
                // its offset inside that tile. Both rely on TileCells being 32.
                byte[] tl = tiles[(cz >> 5) * TilesSide + (cx >> 5)];
                if (tl != null) t = tl[(cz & 31) * TileCells + (cx & 31)];
            }
            // Sanctuary is tested against the exact cm discs rather than the tiles, so the bit
            // follows the disc edge and not the 0.5 m grid. Long arithmetic keeps dx * dx from
            // overflowing.
            long x = Mathf.RoundToInt(p.x * 100f), z = Mathf.RoundToInt(p.z * 100f);
            // The i + 2 bound ignores a trailing partial triple, and an empty array yields no
            // sanctuary.
            for (int i = 0; i + 2 < sanctDiscs.Length; i += 3)
            {
                long dx = x - sanctDiscs[i], dz = z - sanctDiscs[i + 1], r = sanctDiscs[i + 2];
                if (dx * dx + dz * dz <= r * r) { t |= SanctuaryBit; break; }
            }
            return t;
        }

        public static Color32 Texel(Vector3 p)
        {
            if (bytes == null && !Ensure())
                return default;
            int i = CellOf(p) * 4;
            return new Color32(bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]);
        }

        public static Texture2D Texture => texture;

        // floor() convention, 2 m cells over the 340 m span.
        private static int CellOf(Vector3 p)
        {
            // Points outside the span are clamped onto the edge cells. For example, x = -200 reads
            // cell 0, and x = 169.9 reads cell 169.
            int cx = Mathf.Clamp(Mathf.FloorToInt((p.x + 170f) * 0.5f), 0, N - 1);
            int cz = Mathf.Clamp(Mathf.FloorToInt((p.z + 170f) * 0.5f), 0, N - 1);
            return cz * N + cx;
        }

        // tried keeps per-frame callers from baking again after one attempt; Clear() resets it.
        private static bool Ensure()
        {
            if (bytes != null)
                return true;
            // Lazy bakes are only attempted on this map, once the mask has the 170-cell size that
            // the bytes layout assumes.
            if (tried || World.Map != MapId.Elysium || !World.HasMask || World.MaskN != N)
                return false;
            Bake();
            return bytes != null;
        }

        // ----------------------------------------------------------------- construction

        // Bakes once per map, only once the 170-cell walkable mask exists; warns once while it is missing.
        public static void Bake()
        {
            if (World.Map != MapId.Elysium || bytes != null || tried)
                return;
            if (!World.HasMask || World.MaskN != N)
            {
                if (!warned)
                {
                    warned = true;
                    Debug.LogWarning("[DrariRa] ElyWorldState.Bake: no 170-cell walkable mask yet " +
                                     "(MaskN " + World.MaskN + ")");
                }
                return;
            }
            // Set before baking, so a failed or empty bake is not retried every frame. Only
            // Clear() allows another attempt.
            tried = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            inputs = BuildInputs();
            // The Last* statistics are read right after this call, so they belong to this bake.
            bytes = ElyFieldBake.Bake(inputs);
            RawMaxFrontSecs = ElyFieldBake.LastRawMaxDuskUs / 1e6f;
            UnreachedCells = ElyFieldBake.LastUnreached;
            // BuildHazards needs the same inputs the field was baked from. It must run after
            // BuildInputs, which also fills sanctDiscs.
            BuildHazards(inputs);
            Upload();
            BakeMs = (float)sw.Elapsed.TotalMilliseconds; // stored, not logged: the bake is quiet on startup
        }

        // QA toy profile: one river whose first point is the source, one 12 m sanctuary disc that is
        // also the dawn point, and a ford across the river at each toy ford point.
        private static ElyFieldBake.Inputs BuildToyInputs()
        {
            var inp = new ElyFieldBake.Inputs();
            inp.walk = new bool[N * N];
            for (int cz = 0; cz < N; cz++)
                for (int cx = 0; cx < N; cx++)
                    inp.walk[cz * N + cx] = World.MaskOpen(cx, cz);
            int[] toy = Cm(MapLayout.ElyToyRiver);
            inp.rivers.Add(toy);
            inp.riverHalf.Add(ToyRiverHalfCm[0]);
            inp.riverParent.Add(-1);
            inp.sourceX = toy[0];
            inp.sourceZ = toy[1];
            int tx = Mathf.RoundToInt(MapLayout.ElyToySanctuary.x * 100f);
            int tz = Mathf.RoundToInt(MapLayout.ElyToySanctuary.z * 100f);
            inp.dawnX = tx; inp.dawnZ = tz;
            // The toy sanctuary radius is 12 m, given in cm.
            inp.sanct.Add(tx); inp.sanct.Add(tz); inp.sanct.Add(Mathf.RoundToInt(1200f));
            for (int i = 0; i < MapLayout.ElyToyFords.Length; i++)
            {
                int cx = Mathf.RoundToInt(MapLayout.ElyToyFords[i].x * 100f);
                int cz = Mathf.RoundToInt(MapLayout.ElyToyFords[i].z * 100f);
                // Each toy ford is a 16 m segment along x, centred on the toy ford point, with a 4
                // m half width.
                inp.fords.Add(cx - ToyFordHalfCm[0]); inp.fords.Add(cz); // first end
                inp.fords.Add(cx + ToyFordHalfCm[0]); inp.fords.Add(cz); // second end
                inp.fords.Add(ToyFordHalfCm[1]); // half width
            }
            return inp;
        }

        private static int[] Cm(Vector3[] pts)
        {
            var o = new int[pts.Length * 2];
            for (int i = 0; i < pts.Length; i++)
            {
                o[i * 2] = Mathf.RoundToInt(pts[i].x * 100f);
                o[i * 2 + 1] = Mathf.RoundToInt(pts[i].z * 100f);
            }
            return o;
        }

        private static ElyFieldBake.Inputs BuildInputs()
        {
            if (QaElyToy.On)
            {
                var toy = BuildToyInputs();
                // Both branches set sanctDiscs from the same list handed to the bake, so Terrain
                // and the field agree on sanctuary discs.
                sanctDiscs = toy.sanct.ToArray();
                return toy;
            }
            var inp = new ElyFieldBake.Inputs();
            inp.walk = new bool[N * N];
            for (int cz = 0; cz < N; cz++)
                for (int cx = 0; cx < N; cx++)
                    inp.walk[cz * N + cx] = World.MaskOpen(cx, cz);

            inp.rivers.Add(Cm(MapLayout.Evenwater));
            inp.riverHalf.Add(RiverHalfCm[0]);
            inp.riverParent.Add(RiverParent[0]);
            inp.rivers.Add(Cm(MapLayout.Morningwater));
            inp.riverHalf.Add(RiverHalfCm[1]);
            inp.riverParent.Add(RiverParent[1]);
            inp.rivers.Add(Cm(MapLayout.LotusCanal));
            inp.riverHalf.Add(RiverHalfCm[2]);
            inp.riverParent.Add(RiverParent[2]);

            inp.sourceX = Mathf.RoundToInt(MapLayout.ElyGate.x * 100f);
            inp.sourceZ = Mathf.RoundToInt(MapLayout.ElyGate.z * 100f);
            int dx = Mathf.RoundToInt(MapLayout.ElyCamp.x * 100f);
            int dz = Mathf.RoundToInt(MapLayout.ElyCamp.z * 100f);
            inp.dawnX = dx; inp.dawnZ = dz;

            // The camp is the first sanctuary disc; the other discs, the fords and the shallows
            // are fixed world positions in cm.
            inp.sanct.Add(dx); inp.sanct.Add(dz); inp.sanct.Add(SanctuaryCm[0]);
            // Index 0 is the camp radius, which is already used above, so the triples start at 1.
            for (int i = 1; i + 2 < SanctuaryCm.Length; i += 3)
            {
                inp.sanct.Add(SanctuaryCm[i]);
                inp.sanct.Add(SanctuaryCm[i + 1]);
                inp.sanct.Add(SanctuaryCm[i + 2]);
            }
            for (int i = 0; i < FordsCm.Length; i++)
                inp.fords.Add(FordsCm[i]);
            for (int i = 0; i < ShallowDiscsCm.Length; i++)
                inp.shDiscs.Add(ShallowDiscsCm[i]);
            // The first entry is the half width, so only the remaining x, z pairs form the
            // polyline.
            var seg = new int[ShallowLineCm.Length - 1];
            System.Array.Copy(ShallowLineCm, 1, seg, 0, seg.Length);
            inp.shLines.Add(seg);
            inp.shLineHalf.Add(ShallowLineCm[0]);
            sanctDiscs = inp.sanct.ToArray();
            return inp;
        }

        // Terrain rasterisation: a tile is only filled when its centre lies within reach of some
        // water feature (1140 cm covers the half diagonal of a 16 m tile). Per cell: Channel inside
        // a river's half width, Bank within 2 m beyond it on walkable ground outside every channel,
        // Ford inside a ford segment, Shallows where the bake reports them.
        private static void BuildHazards(ElyFieldBake.Inputs inp)
        {
            tiles = new byte[TilesSide * TilesSide][];
            int cnt = inp.rivers.Count;
            for (int ty = 0; ty < TilesSide; ty++)
            {
                for (int tx = 0; tx < TilesSide; tx++)
                {
                    // Tile centre in cm: cell index times 50 cm from the -170 m edge. For example,
                    // tx = 0 gives -17000 + 16 * 50 = -16200, which is 8 m into the first 16 m
                    // tile.
                    long TCX = -17000 + (tx * TileCells + TileCells / 2) * HCellCm;
                    long TCZ = -17000 + (ty * TileCells + TileCells / 2) * HCellCm;
                    bool hasWater = false;
                    for (int i = 0; i < cnt && !hasWater; i++)
                    {
                        // Reach is the river half width, plus the 2 m bank band, plus 1140 cm. The
                        // half diagonal of a 16 m tile is about 1131 cm, so any cell in the tile
                        // that could be Channel or Bank lies within this distance of the centre.
                        long reach = inp.riverHalf[i] + 200 + 1140L;
                        // Distances are compared squared in long cm so no square root is needed.
                        // At map scale the squares exceed the int range.
                        hasWater = ElyFieldBake.PolyD2(inp.rivers[i], TCX, TCZ, out _, out _, out _) <= reach * reach;
                    }
                    for (int i = 0; i + 4 < inp.fords.Count && !hasWater; i += 5)
                    {
                        long reach = inp.fords[i + 4] + 1140L;
                        hasWater = ElyFieldBake.SegD2(TCX, TCZ, inp.fords[i], inp.fords[i + 1], inp.fords[i + 2], inp.fords[i + 3], out _, out _) <= reach * reach;
                    }
                    for (int i = 0; i + 2 < inp.shDiscs.Count && !hasWater; i += 3)
                    {
                        long x = TCX - inp.shDiscs[i], z = TCZ - inp.shDiscs[i + 1];
                        long r = inp.shDiscs[i + 2] + 1140L;
                        hasWater = x * x + z * z <= r * r;
                    }
                    for (int i = 0; i < inp.shLines.Count && !hasWater; i++)
                    {
                        long reach = inp.shLineHalf[i] + 1140L;
                        hasWater = ElyFieldBake.PolyD2(inp.shLines[i], TCX, TCZ, out _, out _, out _) <= reach * reach;
                    }
                    // Tiles with no nearby water are skipped before their 1024 cells are
                    // allocated, so they stay null and Terrain reads them as class 0.
                    if (!hasWater) continue;
                    var tl = new byte[TileCells * TileCells];
                    bool any = false;
                    for (int j = 0; j < TileCells; j++)
                    {
                        for (int i = 0; i < TileCells; i++)
                        {
                            // Cell centre in cm: a 0.5 m cell plus 25 cm. For example, i = 0 in
                            // tile 0 gives -16975.
                            long CX = -17000 + (tx * TileCells + i) * HCellCm + HCellCm / 2;
                            long CZ = -17000 + (ty * TileCells + j) * HCellCm + HCellCm / 2;
                            byte b = 0;
                            bool atBank = false;
                            for (int c = 0; c < cnt; c++)
                            {
                                long d2 = ElyFieldBake.PolyD2(inp.rivers[c], CX, CZ, out _, out _, out _);
                                long half = inp.riverHalf[c];
                                long rad = half + 200L;
                                // A cell may be inside one river's half width and inside another's
                                // bank band. Channel takes priority below, because Bank is only
                                // set when no river claims the cell.
                                if (d2 <= half * half)
                                    b |= ElyWorldState.Channel;
                                else if (d2 <= rad * rad)
                                    atBank = true;
                            }
                            for (int f = 0; f + 4 < inp.fords.Count; f += 5)
                            {
                                long lp = ElyFieldBake.SegD2(CX, CZ, inp.fords[f], inp.fords[f + 1],
                                    inp.fords[f + 2], inp.fords[f + 3], out _, out _);
                                long lh = inp.fords[f + 4];
                                // One ford hit sets the bit, so the rest of the fords are not
                                // tested.
                                if (lp <= lh * lh) { b |= ElyWorldState.Ford; break; }
                            }
                            if (ElyFieldBake.InShallows(inp, CX, CZ)) b |= ElyWorldState.Shallows;
                            // Bank also requires walkable ground. World.Walkable takes metres, so
                            // the cm centre is scaled by 0.01.
                            if (atBank && (b & ElyWorldState.Channel) == 0 && World.Walkable(new Vector3(CX * 0.01f, 0f, CZ * 0.01f)))
                                b |= ElyWorldState.Bank;
                            if (b != 0) any = true;
                            tl[j * TileCells + i] = b;
                        }
                    }
                    // A tile is dropped unless at least one cell got a class, which keeps the
                    // tiles null wherever the lookups would only find zeros.
                    if (any) tiles[ty * TilesSide + tx] = tl;
                }
            }
        }

        // ----------------------------------------------------------------- upload and lifetime

        private static void Upload()
        {
            // Rebaking replaces the texture, so the old one is destroyed first rather than left to
            // leak.
            if (texture) DestroyTex(texture);
            // Linear (the last argument is true), because the channels hold raw data and not
            // colours. Point filtering keeps the shader from blending neighbouring cells.
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false, true);
            t.name = "ElyState170";
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            texture = t;
            // The 170 * 170 * 4 byte array is the exact RGBA32 layout, with rows along z.
            texture.LoadRawTextureData(bytes);
            // Passing true makes the texture non-readable and frees its CPU copy. The point
            // queries read the bytes array instead.
            texture.Apply(false, true);
            UploadCount++;

            Vector3 camp = QaElyToy.On ? MapLayout.ElyToySanctuary : MapLayout.ElyCamp;
            Shader.SetGlobalTexture(StateId, texture);
            Shader.SetGlobalVector(ParamsId, new Vector4(
                0.0029411765f,                                          // 1 / 340 m span
                N,                                                      // dimension
                camp.x,                                                 // the camp, or the toy sanctuary
                camp.z));
        }

        // Map change, reset.
        public static void Clear()
        {
            bytes = null;
            tiles = null;
            inputs = null;
            tried = false;
            warned = false;
            sanctDiscs = System.Array.Empty<int>();
            RawMaxFrontSecs = 0f;
            UnreachedCells = 0;
            if (texture)
            {
                DestroyTex(texture);
                texture = null;
            }
            // Neutral globals for any shader sampling them before/without the bake.
            Shader.SetGlobalTexture(StateId, Texture2D.blackTexture);
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
        }

        private static void DestroyTex(Texture2D t)
        {
            // Outside play mode Object.Destroy is not allowed, so edit-mode cleanup must destroy
            // immediately.
            if (Application.isPlaying)
                Object.Destroy(t);
            else
                Object.DestroyImmediate(t);
        }

        public static string QaHash()
        {
            if (bytes == null)
                return "none";
            // FNV-1a 64-bit offset basis and prime. Identical bakes give identical strings, which
            // lets QA compare runs.
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < bytes.Length; i++)
            {
                h ^= bytes[i];
                h *= 1099511628211UL;
            }
            return h.ToString("x16");
        }

        /// <summary>
        /// Empty until a bake has built inputs, and empty again after Clear().
        /// </summary>
        public static string QaInputsText() =>
            inputs == null ? "" : ElyFieldBake.InputsText(inputs);
    }
}
