/*
 * Streams a chunked grass mesh around the player and feeds the grass shader what it needs to bend
 * and clear blades. Update rescans the 7 × 7 grid of 12 m chunks every 0.15 s, drops chunks past
 * 42 m and queues those within 32 m, nearest first. It then advances one chunk build at a time
 * through a phased state machine held to a 2 ms budget. Mow and Impulse fill static lists that
 * Update ages and packs, with the hero, its trail and nearby enemies, into fixed 16-slot arrays
 * uploaded as shader globals. Rebuild creates the singleton through Ensure and picks the palette
 * and density that sampling reads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    // Meadow grass: each resident 12 m chunk owns one static mesh containing all visible
    // blade quads. Interaction pushers and mow cuts are uploaded as global shader arrays;
    // the GPU bends and flattens the blades from them.
    public class GrassField : MonoBehaviour
    {
        /// <summary>
        /// The single live instance. The static API returns early, or reports zero, while it is
        /// null, and only Ensure assigns it.
        /// </summary>
        static GrassField I;
        /// <summary>
        /// Shared material for every chunk renderer. Ensure creates it once, and ReleaseMaterial
        /// destroys it when a map has no meadow or the instance is destroyed.
        /// </summary>
        static Material mat;
        /// <summary>
        /// Latched once the shader is missing or unsupported, after which Ensure always fails and
        /// no grass is built.
        /// </summary>
        static bool unsupported;
        const float Chunk = 12f;
        /// <summary>
        /// Chunks whose centre lies within this radius are queued for building. The 10 m gap to
        /// DropR stops a chunk near the edge from being built and dropped over and over as the
        /// player moves back and forth.
        /// </summary>
        const float LoadR = 32f;
        const float DropR = 42f;
        const int MaxChunks = 32;
        /// <summary>
        /// Resident blade ceiling. BeginNearest evicts once the total exceeds 60000 − 2592 = 57408,
        /// so a full new chunk still fits.
        /// </summary>
        const int MaxBlades = 60000;
        const double SampleBudgetSeconds = 0.002d;
        const int MaxCandidatesPerFrame = 256;
        /// <summary>
        /// 12 × 12 × 18 = 2592, the try count at the highest density. This caps a chunk at 12960
        /// vertices, under the 65535 limit of its 16-bit index buffer.
        /// </summary>
        const int MaxChunkBlades = 2592;
        const int MaxCuts = 16;          // bounds BOTH cuts and pushers[] so SetGlobalVectorArray never overflows
        const float MowRegrow = 18f;     // seconds until a mowed patch is whole again
        /// <summary>
        /// MeshOwner compares the squares of y, z and w against a chunk's near distance: they are
        /// the half-detail, quarter-detail and hidden thresholds. The whole vector is also uploaded
        /// as _GrassDistances.
        /// </summary>
        static readonly Vector4 Distances = new Vector4(18f, 27f, 35f, 42f);
        static readonly List<Vector4> impulses = new List<Vector4>(6);   // x/z = world pos, y = remaining strength, w = radius
        static readonly List<Vector4> cuts = new List<Vector4>(MaxCuts); // x/z = pos, y = creation time, w = radius
        /// <summary>
        /// Upload buffer for cuts, with slots past the live count zeroed by Update.
        /// </summary>
        static readonly Vector4[] cutArr = new Vector4[MaxCuts];
        readonly Dictionary<Vector2Int, GameObject> chunks = new Dictionary<Vector2Int, GameObject>();
        /// <summary>
        /// Capacity 49 matches the 7 × 7 block that ScanChunks examines.
        /// </summary>
        readonly List<Candidate> pending = new List<Candidate>(7 * 7);
        readonly List<Vector2Int> drop = new List<Vector2Int>(32);
        readonly Vector4[] pushers = new Vector4[16];   // .xz world pos, .y strength, .w radius
        readonly List<Vector4> trail = new List<Vector4>(6);
        /// <summary>
        /// Reused each frame for an insertion sort of the four closest enemies; the parallel array
        /// holds their squared distances.
        /// </summary>
        readonly Enemy[] nearestEnemies = new Enemy[4];
        readonly float[] nearestEnemyDistances = new float[4];
        /// <summary>
        /// Per-build scratch lists sized for five vertices and nine indices per blade. They are
        /// cleared before and after each build and hold data only while a build runs.
        /// </summary>
        readonly List<Vector3> verts = new List<Vector3>(MaxChunkBlades * 5), uvs = new List<Vector3>(MaxChunkBlades * 5);
        readonly List<Color32> cols = new List<Color32>(MaxChunkBlades * 5);
        readonly List<int> tris = new List<int>(MaxChunkBlades * 9);
        /// <summary>
        /// trailT and scanT are countdown timers. lastBuildMilliseconds keeps the peak build-frame
        /// cost since the last Rebuild.
        /// </summary>
        float trailT, scanT, density, lastBuildMilliseconds;
        /// <summary>
        /// suspended records that chunks and interaction were released because there was no hero or
        /// it left the surface, so the release happens only once.
        /// </summary>
        bool wasDashing, suspended;
        int residentBlades, pusherCount;
        /// <summary>
        /// The map the resident state was built for; Update calls Rebuild when World.Map differs.
        /// </summary>
        MapId map;
        Color[] lush, dry;

        /// <summary>
        /// A build walks these phases in order, and None means idle. Sample can span many frames,
        /// and Rank jumps straight to Publish when no blade survived.
        /// </summary>
        enum BuildPhase { None, Sample, Rank, Vertices, Colours, UVs, Indices, Publish }
        BuildPhase buildPhase;
        System.Random buildRng;
        Vector2Int buildKey;
        MapId buildMap;
        /// <summary>
        /// buildAttempt counts candidates sampled out of buildTries. buildBlades, buildHalf and
        /// buildQuarter are the full, half and quarter blade counts that RankBlades computes.
        /// </summary>
        int buildAttempt, buildTries, buildBlades, buildHalf, buildQuarter;
        /// <summary>
        /// The mesh under construction. It is destroyed on abort and handed to a MeshOwner on
        /// publish.
        /// </summary>
        Mesh buildMesh;

        /// <summary>
        /// Diagnostic read-outs that report zero or false while there is no instance.
        /// </summary>
        public static int LoadedChunkCount => I ? I.chunks.Count : 0;
        public static int ResidentBladeCount => I ? I.residentBlades : 0;
        public static int ActivePusherCount => I ? I.pusherCount : 0;
        public static float LastBuildMilliseconds => I ? I.lastBuildMilliseconds : 0;
        public static bool BuildInProgress => I && I.buildPhase != BuildPhase.None;
        public static int PendingChunkCount => I ? I.pending.Count : 0;

        /// <summary>
        /// A chunk queued for building, with the squared distance from its centre to the player at
        /// scan time.
        /// </summary>
        struct Candidate
        {
            public Vector2Int key;
            public float distanceSq;
        }

        /// <summary>
        /// Orders by distance, then by key x and key y, so chunks at equal distance are always
        /// built in the same order.
        /// </summary>
        static int CompareCandidates(Candidate a, Candidate b)
        {
            int c = a.distanceSq.CompareTo(b.distanceSq);
            if (c != 0) return c;
            c = a.key.x.CompareTo(b.key.x);
            return c != 0 ? c : a.key.y.CompareTo(b.key.y);
        }

        // Drops every resident chunk and picks the current map's palette and density; maps
        // without a meadow disable the field and release its material.
        public static void Rebuild()
        {
            // Tearing down first means every map change, meadow or not, starts with no chunks, no
            // pending build and no pushers or cuts.
            if (I)
            {
                I.ClearChunks();
                I.ResetInteraction();
            }
            // Only these maps grow grass. Any other map disables the component, which stops its
            // Update, and frees the material.
            if (World.Map != MapId.LumenVale && World.Map != MapId.SunkenMire
                && World.Map != MapId.GloomrootHollow && World.Map != MapId.StormspireHeights
                && World.Map != MapId.PetalfallShrines && World.Map != MapId.SleepingGiants
                && World.Map != MapId.ThornheartJungle && World.Map != MapId.Elysium)
            {
                if (I) I.enabled = false;   // no meadow on this map
                ReleaseMaterial();
                return;
            }
            // Ensure may create the instance here, and it fails for good when the shader is
            // unavailable.
            if (!Ensure()) return;
            // Setting map here stops Update from calling Rebuild again on the next frame.
            I.map = World.Map;
            I.enabled = true;
            I.suspended = false;
            // Zeroing scanT makes the next Update scan at once.
            I.scanT = 0;
            I.lastBuildMilliseconds = 0;
            // Each branch sets a lush palette, a dry palette and a density in candidate blades per
            // square metre; LumenVale falls through to the else. SampleCandidate clamps its index
            // to the array length, so palettes of four or five entries both work.
            if (World.Map == MapId.GloomrootHollow)
            {
                I.lush = new[] { Art.Hex("2a8a7a"), Art.Hex("3aa890"), Art.Hex("4ad0b0"), Art.Hex("6affe0") };
                I.dry = new[] { Art.Hex("4a6aa8"), Art.Hex("6a8ad0"), Art.Hex("8ab0f0"), Art.Hex("b0d0ff") };
                I.density = 6;
            }
            else if (World.Map == MapId.StormspireHeights)
            {
                I.lush = new[] { Art.Hex("6a8a7a"), Art.Hex("7a9a88"), Art.Hex("8aaa98"), Art.Hex("a0bca8") };
                I.dry = new[] { Art.Hex("8a8a70"), Art.Hex("a0a080"), Art.Hex("b8b494"), Art.Hex("c8c4a8") };
                I.density = 7;
            }
            else if (World.Map == MapId.ThornheartJungle)
            {
                I.lush = new[] { Art.Hex("2a8a3a"), Art.Hex("3aa84a"), Art.Hex("4ac85a"), Art.Hex("ff6ad8") };
                I.dry = new[] { Art.Hex("4ab84a"), Art.Hex("6ad85a"), Art.Hex("8ae86a"), Art.Hex("d8ff6a") };
                I.density = 8;
            }
            else if (World.Map == MapId.SleepingGiants)
            {
                I.lush = new[] { Art.Hex("a06a34"), Art.Hex("b8823c"), Art.Hex("c89a48"), Art.Hex("c84a2a") };
                I.dry = new[] { Art.Hex("c89a48"), Art.Hex("d8b05a"), Art.Hex("e8c878"), Art.Hex("e8d8b0") };
                I.density = 7;
            }
            else if (World.Map == MapId.PetalfallShrines)
            {
                I.lush = new[] { Art.Hex("4a9a54"), Art.Hex("5aaa5e"), Art.Hex("6cbc6a"), Art.Hex("ff9ac8") };
                I.dry = new[] { Art.Hex("6aaa60"), Art.Hex("7cbc6c"), Art.Hex("94cc7a"), Art.Hex("ffc0d8") };
                I.density = 7;
            }
            else if (World.Map == MapId.Elysium)
            {
                I.lush = new[] { Art.Hex("1f4a38"), Art.Hex("2a6046"), Art.Hex("367a54"), Art.Hex("469464"), Art.Hex("5cb074") };
                I.dry = new[] { Art.Hex("469464"), Art.Hex("5cb074"), Art.Hex("86c88a"), Art.Hex("b4e69c") };
                I.density = 18;
            }
            else if (World.Map == MapId.SunkenMire)
            {
                I.lush = new[] { Art.Hex("4a6a3a"), Art.Hex("5a7a40"), Art.Hex("6a8a4a"), Art.Hex("7a9450") };
                I.dry = new[] { Art.Hex("6a7040"), Art.Hex("7a8048"), Art.Hex("8a8a50"), Art.Hex("9a9858") };
                I.density = 7;
            }
            else
            {
                I.lush = new[] { Art.Hex("3c8a44"), Art.Hex("4d9a4c"), Art.Hex("62b058"), Art.Hex("7cc566"), Art.Hex("94d470") };
                I.dry = new[] { Art.Hex("6a8a40"), Art.Hex("7e9a48"), Art.Hex("94ac56"), Art.Hex("aabd66") };
                I.density = 18;
            }
            Shader.SetGlobalVector("_GrassDistances", Distances);
        }

        // A bounded impulse bends nearby grass through the GPU. Up to six are kept; each stores
        // x, strength (its remaining life), z and radius.
        public static void Impulse(Vector3 p, float radius, float strength = 1f)
        {
            // Ignores calls when there is no enabled instance, or when radius or strength is not
            // positive, because strength doubles as remaining life.
            if (!I || !I.enabled || radius <= 0 || strength <= 0) return;
            // When the list is full, the oldest entry at index 0 makes room.
            if (impulses.Count == 6) impulses.RemoveAt(0);
            impulses.Add(new Vector4(p.x, strength, p.z, radius));
        }

        // A strike on the meadow cuts a patch: clippings fly, the cut is uploaded through
        // _GrassCuts, and the patch regrows once its entry expires after MowRegrow seconds.
        public static void Mow(Vector3 p, float radius, Vector3 push)
        {
            // Cuts of radius 0.2 m or less are ignored, as are all cuts while suspended.
            if (!I || !I.enabled || I.suspended || radius <= 0.2f) return;
            // Cut timestamps use level time, which Update compares against when it expires cuts
            // after MowRegrow.
            float now = Time.timeSinceLevelLoad;
            // Coalesce repeat hits on the same patch so a flurry of strikes refreshes one circle
            // instead of burning the whole 16-slot cuts[] bound.
            for (int i = 0; i < cuts.Count; i++)
            {
                Vector4 c = cuts[i];
                float dx = c.x - p.x, dz = c.z - p.z;
                // Matches a cut made within 0.6 s whose centre lies within half the new radius;
                // for radius 2, that is any cut centred less than 1 m away. The match grows to the
                // larger radius and restarts its regrow timer, and no flutter impulse is added.
                if (now - c.y < 0.6f && dx * dx + dz * dz < radius * radius * 0.25f)
                { c.w = Mathf.Max(c.w, radius); c.y = now; cuts[i] = c; Clip(p, radius, push); return; }
            }
            // When all 16 slots are used, the entry added earliest is dropped.
            if (cuts.Count == MaxCuts) cuts.RemoveAt(0);
            cuts.Add(new Vector4(p.x, now, p.z, radius));
            Clip(p, radius, push);
            Impulse(p, radius * 1.4f, 0.8f);   // the grass around the cut flutters
        }

        static float lastClipT;              // mowing paths throw clippings continuously; cap the arc fan
        static void Clip(Vector3 p, float radius, Vector3 push)
        {
            // One static timestamp limits clippings to one burst per 50 ms across all callers.
            if (Time.time - lastClipT < 0.05f) return;
            lastClipT = Time.time;
            if (!OnMeadow(p)) return;        // only cutting ON the meadow earns clippings
            // The burst size grows with radius: radius 1 gives 7 pieces, held between 4 and 16.
            int n = Mathf.Clamp(Mathf.RoundToInt(radius * 7f), 4, MaxCuts);
            // Clippings spawn at ground level, in the lush palette, over 70% of the cut radius.
            Debris.Clippings(new Vector3(p.x, 0, p.z), radius * 0.7f, I.lush, n, push);
        }

        // Clippings only fly where grass could grow.
        static bool OnMeadow(Vector3 p) { int t; return I.GroundAllows(p, out t); }

        /// <summary>
        /// Returns whether grass can run, creating the material and the instance on demand.
        /// </summary>
        static bool Ensure()
        {
            if (unsupported) return false;
            if (!mat)
            {
                Shader sh = Shader.Find("Jalsafen/Grass");
                // Latching unsupported means the warning is logged once and the shader lookup is
                // not retried on later Rebuild calls.
                if (!sh || !sh.isSupported) { unsupported = true; Debug.LogWarning("Jalsafen: grass shader missing - meadow grass disabled."); return false; }
                // DontSave keeps this runtime material out of saved scenes.
                mat = new Material(sh) { name = "Grass", hideFlags = HideFlags.DontSave };
            }
            // The instance gets a fresh GameObject, and its Update then drives all streaming and
            // uploads.
            if (!I) I = new GameObject("GrassField").AddComponent<GrassField>();
            return true;
        }

        static void ReleaseMaterial()
        {
            if (mat) Destroy(mat);
            // Clearing the reference lets Ensure create a new material on the next meadow map.
            mat = null;
        }

        /// <summary>
        /// Forgets all bending and cut state on the CPU side and uploads zero counts, so the shader
        /// stops bending grass and showing cuts at once.
        /// </summary>
        void ResetInteraction()
        {
            trail.Clear(); impulses.Clear(); cuts.Clear();
            trailT = 0; wasDashing = false; pusherCount = 0;
            Shader.SetGlobalVectorArray("_GrassCuts", cutArr);
            Shader.SetGlobalInt("_GrassCutCount", 0);
            System.Array.Clear(nearestEnemies, 0, nearestEnemies.Length);
            System.Array.Clear(pushers, 0, pushers.Length);
            Shader.SetGlobalVectorArray("_GrassPushers", pushers);
            Shader.SetGlobalInt("_GrassPusherCount", 0);
            Shader.SetGlobalVector("_GrassHero", Vector4.zero);
        }

        void RemoveChunk(Vector2Int key)
        {
            // Keys that are not resident are ignored.
            if (!chunks.TryGetValue(key, out GameObject go)) return;
            if (go)
            {
                MeshOwner owner = go.GetComponent<MeshOwner>();
                // The chunk's blades come off the resident total so that eviction sees the freed
                // room.
                if (owner) residentBlades -= owner.blades;
                // Deactivating hides the chunk at once, since Destroy only takes effect later in
                // the frame. MeshOwner.OnDestroy then frees its mesh.
                go.SetActive(false);
                Object.Destroy(go);
            }
            // The entry is removed even when its GameObject is already gone.
            chunks.Remove(key);
        }

        void ClearChunks()
        {
            // Any build in progress is discarded first, so it cannot publish into the cleared
            // dictionary.
            AbortBuild();
            foreach (GameObject go in chunks.Values)
            {
                if (go) { go.SetActive(false); Destroy(go); }
            }
            chunks.Clear();
            pending.Clear();
            // Reset outright, because every chunk is gone.
            residentBlades = 0;
        }

        void OnDestroy()
        {
            // Only the registered instance releases the shared static state.
            if (I != this) return;
            ClearChunks();
            ResetInteraction();
            ReleaseMaterial();
            I = null;
        }

        /// <summary>
        /// Squared distance from the player to the chunk centre. Key (0, 0) is centred at (6, 6),
        /// so a player at (18, 6) is 144 away.
        /// </summary>
        static float CenterDistanceSq(Vector2Int key, Vector3 pp)
        {
            float dx = (key.x + 0.5f) * Chunk - pp.x, dz = (key.y + 0.5f) * Chunk - pp.z;
            return dx * dx + dz * dz;
        }

        // Distance from the player to the nearest point of the chunk, used for its LOD.
        static float NearDistanceSq(Vector2Int key, Vector3 pp)
        {
            // On each axis this is the gap beyond the chunk's half-width, clamped to zero inside
            // the chunk. A player at (16, 6) and chunk (0, 0) give |6 − 16| − 6 = 4 on x and 0 on
            // z, so the result is 16.
            float dx = Mathf.Max(0, Mathf.Abs((key.x + 0.5f) * Chunk - pp.x) - Chunk * 0.5f);
            float dz = Mathf.Max(0, Mathf.Abs((key.y + 0.5f) * Chunk - pp.z) - Chunk * 0.5f);
            return dx * dx + dz * dz;
        }

        void ScanChunks(Vector3 pp)
        {
            // A build whose chunk has moved past the drop radius is abandoned before the sweep.
            if (buildPhase != BuildPhase.None && CenterDistanceSq(buildKey, pp) > DropR * DropR)
                AbortBuild();
            drop.Clear();
            // One pass splits residents into those to drop (centre past 42 m) and the rest, whose
            // LOD is refreshed for the new position.
            foreach (var kv in chunks)
            {
                if (CenterDistanceSq(kv.Key, pp) > DropR * DropR) drop.Add(kv.Key);
                else if (kv.Value)
                {
                    MeshOwner owner = kv.Value.GetComponent<MeshOwner>();
                    if (owner) owner.SetDistanceLod(NearDistanceSq(kv.Key, pp));
                }
            }
            // Removal waits for this loop because the dictionary cannot change while it is being
            // enumerated.
            foreach (Vector2Int k in drop) RemoveChunk(k);

            pending.Clear();
            // ceil(32 / 12) = 3, so the scan covers the 7 × 7 block around the player's chunk.
            // Corners whose centre is more than 32 m away are skipped.
            int range = Mathf.CeilToInt(LoadR / Chunk);
            int pcx = Mathf.FloorToInt(pp.x / Chunk);
            int pcz = Mathf.FloorToInt(pp.z / Chunk);
            for (int dz = -range; dz <= range; dz++)
                for (int dx = -range; dx <= range; dx++)
                {
                    Vector2Int k = new Vector2Int(pcx + dx, pcz + dz);
                    // Resident chunks and the chunk being built are not queued again.
                    if (chunks.ContainsKey(k) || (buildPhase != BuildPhase.None && k == buildKey)) continue;
                    float d2 = CenterDistanceSq(k, pp);
                    if (d2 <= LoadR * LoadR) pending.Add(new Candidate { key = k, distanceSq = d2 });
                }
            // pending is rebuilt from scratch on each scan, so it stays sorted nearest first.
            pending.Sort(CompareCandidates);
        }

        void BeginNearest(Vector3 pp)
        {
            // Starts building the nearest queued chunk. The candidate is removed even when it is
            // then rejected; the next scan queues it again if it is still in range.
            if (pending.Count == 0) return;
            Vector2Int key = pending[0].key;
            pending.RemoveAt(0);
            // Rechecks the distance from the current position, because pending may be up to 0.15 s
            // old.
            float candidateDistance = CenterDistanceSq(key, pp);
            if (chunks.ContainsKey(key) || candidateDistance > LoadR * LoadR) return;

            // Eviction repeats until there is room for another chunk and a full chunk's blades. If
            // no resident qualifies, it returns without building.
            while (chunks.Count >= MaxChunks || residentBlades > MaxBlades - MaxChunkBlades)
            {   // Replace the farthest resident, retaining at most 32 chunks and 60k resident blades.
                // Starting at the candidate's distance plus 1 (in squared metres) means only
                // residents farther than that qualify, and the farthest of them is chosen.
                float worst = candidateDistance + 1f;
                Vector2Int evict = default; bool found = false;
                foreach (var kv in chunks)
                {
                    float d2 = CenterDistanceSq(kv.Key, pp);
                    // Only a resident clearly farther than the candidate is evictable, so chunks at
                    // about the same distance don't keep replacing each other.
                    if (d2 > worst) { worst = d2; evict = kv.Key; found = true; }
                }
                if (!found) return;
                RemoveChunk(evict);
            }
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
            buildKey = key;
            buildMap = map;
            // The seed mixes the chunk key and the map, so a chunk rebuilt on the same map draws
            // the same random sequence.
            buildRng = new System.Random((key.x * 73856093) ^ (key.y * 19349663) ^ ((int)map * 83492791));
            buildAttempt = 0;
            // At density 7 this is round(144 × 7) = 1008 tries; at 18 it reaches the 2592 cap.
            buildTries = Mathf.Min(MaxChunkBlades, Mathf.RoundToInt(Chunk * Chunk * density));
            buildBlades = buildHalf = buildQuarter = 0;
            buildPhase = BuildPhase.Sample;
        }

        void AbortBuild()
        {
            // Destroys any half-built mesh and leaves the scratch lists empty and the phase idle,
            // so the next BeginNearest starts clean.
            if (buildMesh) Destroy(buildMesh);
            buildMesh = null;
            buildRng = null;
            buildPhase = BuildPhase.None;
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
        }

        // Builds the pending chunk within a 2 ms budget per frame and at most 256 blade
        // candidates per frame; ranking and each mesh upload step are separate stages.
        void ContinueBuild(Vector3 pp)
        {
            // The map check catches a map change during a build. Zeroing scanT queues chunks again
            // from the new position on the next frame.
            if (buildMap != World.Map || CenterDistanceSq(buildKey, pp) > DropR * DropR) { AbortBuild(); scanT = 0; return; }
            double start = Time.realtimeSinceStartupAsDouble;
            bool budgetExhausted = false;
            // Phases keep running within one frame while the budget lasts, so a small chunk can go
            // from Sample to Publish in a single call.
            while (buildPhase != BuildPhase.None
                && Time.realtimeSinceStartupAsDouble - start < SampleBudgetSeconds)
            {
                switch (buildPhase)
                {
                    case BuildPhase.Sample:
                        {
                            int candidates = 0;
                            // The clock is read only once every 16 candidates, so the budget can
                            // be overrun by up to 15 samples.
                            while (buildAttempt < buildTries && candidates < MaxCandidatesPerFrame)
                            {
                                if ((candidates & 15) == 0
                                    && Time.realtimeSinceStartupAsDouble - start >= SampleBudgetSeconds) break;
                                buildAttempt++;
                                candidates++;
                                SampleCandidate();
                            }
                            // An unfinished Sample sets budgetExhausted, which ends this frame's
                            // loop; the next frame resumes from buildAttempt. Reaching 256
                            // candidates counts as exhausted too.
                            if (buildAttempt == buildTries) buildPhase = BuildPhase.Rank;
                            else budgetExhausted = true;
                            break;
                        }
                    case BuildPhase.Rank:
                        RankBlades();
                        // A chunk with no blades skips the mesh stages and publishes an empty
                        // GameObject.
                        buildPhase = buildBlades > 0 ? BuildPhase.Vertices : BuildPhase.Publish;
                        break;
                    case BuildPhase.Vertices:
                        // 16-bit indices are enough because a chunk has at most 12960 vertices.
                        buildMesh = new Mesh { name = "Grass " + buildKey, indexFormat = IndexFormat.UInt16 };
                        buildMesh.SetVertices(verts);
                        // Vertices are in world space; the bounds cover the chunk with a 1 m margin.
                        buildMesh.bounds = new Bounds(new Vector3((buildKey.x + 0.5f) * Chunk, 0.5f,
                            (buildKey.y + 0.5f) * Chunk), new Vector3(Chunk + 2, 2, Chunk + 2));
                        buildPhase = BuildPhase.Colours;
                        break;
                    case BuildPhase.Colours:
                        buildMesh.SetColors(cols); buildPhase = BuildPhase.UVs; break;
                    case BuildPhase.UVs:
                        buildMesh.SetUVs(0, uvs); buildPhase = BuildPhase.Indices; break;
                    case BuildPhase.Indices:
                        buildMesh.SetTriangles(tris, 0, false); buildPhase = BuildPhase.Publish; break;
                    case BuildPhase.Publish:
                        {
                            // Even an empty chunk is recorded in chunks, so scans do not queue it
                            // again until it is dropped.
                            GameObject go = new GameObject("Grass " + buildKey);
                            go.transform.SetParent(transform, false);
                            if (buildMesh)
                            {
                                go.AddComponent<MeshFilter>().sharedMesh = buildMesh;
                                MeshRenderer rend = go.AddComponent<MeshRenderer>();
                                rend.sharedMaterial = mat;
                                rend.shadowCastingMode = ShadowCastingMode.Off;
                                rend.receiveShadows = true;
                                MeshOwner owner = go.AddComponent<MeshOwner>();
                                // MeshOwner takes ownership of the mesh and destroys it together
                                // with the GameObject.
                                owner.mesh = buildMesh; owner.renderer = rend;
                                owner.blades = buildBlades;
                                owner.halfBlades = buildHalf; owner.quarterBlades = buildQuarter;
                                // This first LOD call always applies, because lod starts at -1.
                                owner.SetDistanceLod(NearDistanceSq(buildKey, pp));
                                residentBlades += buildBlades;
                            }
                            chunks.Add(buildKey, go);
                            // Ownership has passed, so the field is cleared before the lists are
                            // reset for the next build.
                            buildMesh = null; buildRng = null; buildPhase = BuildPhase.None;
                            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
                            break;
                        }
                }
                if (budgetExhausted) break;
            }
            // Records the peak build-frame time, not the latest one.
            lastBuildMilliseconds = Mathf.Max(lastBuildMilliseconds,
                (float)((Time.realtimeSinceStartupAsDouble - start) * 1000));
        }

        void Update()
        {
            // Rebuild sets map, so this fires once per map change.
            if (map != World.Map) { Rebuild(); return; }
            Player p = Player.I;
            if (!p)
            {   // no hero (e.g. while respawning): release chunks and state until one exists again
                if (!suspended) { ClearChunks(); ResetInteraction(); suspended = true; }
                return;
            }
            Vector3 pp = p.Pos;
            if (WorldGen.InDungeon(pp)
                || Mathf.Abs(pp.x) > World.Half + 2 || Mathf.Abs(pp.z) > World.Half + 2)
            {   // in a dungeon or outside the map: release everything and rescan on return to the surface
                if (!suspended) { ClearChunks(); ResetInteraction(); suspended = true; }
                return;
            }
            // Coming back to the surface forces an immediate scan.
            if (suspended) { suspended = false; scanT = 0; }
            float dt = Time.deltaTime;
            scanT -= dt;
            if (scanT <= 0f) { scanT = 0.15f; ScanChunks(pp); }
            // A new build starts only when none is running, and it gets its first slice of budget
            // in the same frame.
            if (buildPhase == BuildPhase.None) BeginNearest(pp);
            if (buildPhase != BuildPhase.None) ContinueBuild(pp);

            // --- pusher trail: recent hero positions keep bending the grass ---
            bool dashing = p.IsDashing;
            // The start of a dash adds one strong impulse at the hero's position.
            if (dashing && !wasDashing) Impulse(pp, 1.8f, 1.1f);
            wasDashing = dashing;
            trailT -= dt;
            // While the hero moves faster than 1 m/s, its position joins the trail every 0.12 s,
            // newest at index 0. When the trail is full, its last and oldest entry is dropped.
            if (p.vel.sqrMagnitude > 1f && trailT <= 0f)
            {
                trailT = 0.12f;
                if (trail.Count == 6) trail.RemoveAt(trail.Count - 1);
                // y = strength, w = radius
                trail.Insert(0, new Vector4(pp.x, dashing ? 1.15f : 1.0f, pp.z, dashing ? 1.2f : 0.95f));
            }
            // Trail strength fades by 0.9 per second, so a 1.0 entry lasts about 1.1 s. Impulses
            // fade by 1.6 per second, so Mow's 0.8 flutter lasts 0.5 s.
            for (int i = trail.Count - 1; i >= 0; i--)
            { Vector4 v = trail[i]; v.y -= dt * 0.9f; if (v.y <= 0) trail.RemoveAt(i); else trail[i] = v; }
            for (int i = impulses.Count - 1; i >= 0; i--)
            { Vector4 v = impulses[i]; v.y -= dt * 1.6f; if (v.y <= 0) impulses.RemoveAt(i); else impulses[i] = v; }

            // --- the four nearest enemies push the grass too ---
            for (int i = 0; i < 4; i++) { nearestEnemies[i] = null; nearestEnemyDistances[i] = 900f; }
            // Because 900 is 30 m squared, enemies farther than 30 m never make the list.
            foreach (Enemy en in Enemy.Active)
            {
                if (!en || en.dead) continue;
                Vector3 ep = en.Pos;
                float d = (ep.x - pp.x) * (ep.x - pp.x) + (ep.z - pp.z) * (ep.z - pp.z);
                // Insertion into the four sorted slots: the first slot the enemy beats takes it,
                // the rest shift down, and the fourth falls off.
                for (int i = 0; i < 4; i++)
                    if (d < nearestEnemyDistances[i])
                    {
                        for (int j = 3; j > i; j--) { nearestEnemies[j] = nearestEnemies[j - 1]; nearestEnemyDistances[j] = nearestEnemyDistances[j - 1]; }
                        nearestEnemies[i] = en; nearestEnemyDistances[i] = d; break;
                    }
            }
            int n = 0;
            // Slot 0 always holds the hero itself.
            pushers[n++] = new Vector4(pp.x, 1.15f, pp.z, 1.05f);
            foreach (Vector4 v in trail) { if (n >= 7) break; pushers[n++] = v; }                      // up to 6 trail slots
            // Impulses go in newest first; with a full trail, only five fit before slot 12.
            for (int i = impulses.Count - 1; i >= 0 && n < 12; i--) pushers[n++] = impulses[i];         // impulses fill up to slot 12
            // Enemies take the remaining slots, so at most 1 + 6 + 5 + 4 = 16 pushers are
            // uploaded.
            for (int i = 0; i < 4 && n < MaxCuts; i++)
            {
                Enemy foe = nearestEnemies[i];
                if (!foe) continue;
                Vector3 fp = foe.Pos;
                // Enemy radius is widened by 1.4, with a 0.6 m floor for small enemies.
                pushers[n++] = new Vector4(fp.x, 1, fp.z, Mathf.Max(0.6f, foe.radius * 1.4f));
            }
            pusherCount = n;
            // maxRadius is the farthest any pusher reaches from the hero, centre distance plus
            // radius. It is sent squared in _GrassHero.w.
            float maxRadius = 0;
            for (int i = 0; i < n; i++)
            {
                float dx = pushers[i].x - pp.x, dz = pushers[i].z - pp.z;
                maxRadius = Mathf.Max(maxRadius, Mathf.Sqrt(dx * dx + dz * dz) + pushers[i].w);
            }
            // Unused slots are zeroed, so no stale pusher lingers past the count.
            for (int i = n; i < MaxCuts; i++) pushers[i] = Vector4.zero;
            Shader.SetGlobalVectorArray("_GrassPushers", pushers);
            Shader.SetGlobalInt("_GrassPusherCount", n);
            Shader.SetGlobalVector("_GrassHero", new Vector4(pp.x, 0, pp.z, maxRadius * maxRadius));

            // --- cuts REGROW: drop what's healed, then stream the survivors to the shader ---
            float now = Time.timeSinceLevelLoad;
            // A cut heals after 18 s. A creation time later than now, which a reset of level time
            // would produce, also removes it.
            for (int i = cuts.Count - 1; i >= 0; i--)
                if (now - cuts[i].y > MowRegrow || now < cuts[i].y) cuts.RemoveAt(i);
            for (int i = 0; i < MaxCuts; i++) cutArr[i] = i < cuts.Count ? cuts[i] : Vector4.zero;
            Shader.SetGlobalVectorArray("_GrassCuts", cutArr);
            Shader.SetGlobalInt("_GrassCutCount", cuts.Count);

            // per-map wind strength
            float w = map == MapId.SunkenMire ? 0.12f : map == MapId.StormspireHeights ? 0.45f : map == MapId.GloomrootHollow ? 0.06f : 0.2f;
            Shader.SetGlobalVector("_GrassWind", new Vector4(w, 1.6f, 0.8f, 0.6f));
        }

        // Whether grass may grow at p: a meadow or road tile outside safe zones that is not
        // blocked. The tile is probed again on the 2 m generation grid, or on a finer grid near lakes.
        bool GroundAllows(Vector3 p, out int tile)
        {
            // Tile values above 1 are rejected, and SampleCandidate treats tile 1 as road.
            tile = WorldGen.TileAt(p);
            if (tile > 1 || World.InSafeZone(p)) return false;
            const float cell = 2f;
            // The reprobe grid is anchored at −(World.Half + 24), and p is snapped to the centre
            // of its cell. If that half-width were 100, p.x = 3.1 would land in the 2 m cell
            // centred at 3.
            float half = World.Half + 24f;
            float cx = -half + (Mathf.Floor((p.x + half) / cell) + 0.5f) * cell;
            float cz = -half + (Mathf.Floor((p.z + half) / cell) + 0.5f) * cell;
            float sub = cell;
            // A lake of kind 0 to 3 whose radius plus 5 m covers the cell centre switches the
            // reprobe to a 0.25 m grid, which resolves shorelines finely.
            foreach (Lake lk in WorldGen.Lakes)
            {
                float dx = cx - lk.center.x, dz = cz - lk.center.z;
                float r = lk.r + 5f;
                if (lk.kind >= 0 && lk.kind <= 3 && dx * dx + dz * dz < r * r)
                { sub = 0.25f; break; }
            }
            // The reprobe tests the snapped point, so a blade is rejected when its cell centre is
            // off the meadow even if p itself is on it.
            if (WorldGen.TileAt(new Vector3(-half + (Mathf.Floor((p.x + half) / sub) + 0.5f) * sub, 0,
                                            -half + (Mathf.Floor((p.z + half) / sub) + 0.5f) * sub)) > 1)
                return false;
            if (World.Blocked(p, 0.25f)) return false;
            return true;
        }

        // One blade candidate: a 5-vertex tapered blade built in world space, with the root
        // colour on the lower four vertices and the tip colour on the top one.
        void SampleCandidate()
        {
            System.Random rng = buildRng;
            float ox = buildKey.x * Chunk, oz = buildKey.y * Chunk;
            // A uniform point inside the chunk. Points past the world edge are discarded before
            // any other test.
            float x = ox + (float)rng.NextDouble() * Chunk, z = oz + (float)rng.NextDouble() * Chunk;
            Vector3 surface = new Vector3(x, 0, z);
            if (Mathf.Abs(x) > World.Half || Mathf.Abs(z) > World.Half) return;
            float mass, medium;
            // Here the local density is a per-blade size factor used only on LumenVale, separate
            // from the field of the same name. jitter is the chance of keeping the blade, and by
            // default it is the meadow coverage itself.
            float cov = MeadowCoverage(x, z, out mass, out medium), density = 1, jitter = cov;
            bool dry = false;
            int tile;
            if (!GroundAllows(surface, out tile)) return;
            if (map == MapId.LumenVale)
            {   // the overworld plain is denser, thinned per zone
                // On LumenVale the keep chance runs from 0.58 at zero coverage to 0.94 at coverage
                // 0.9 or more. Each named zone then shrinks both that chance and the blade size.
                jitter = 0.58f + 0.36f * Mathf.Clamp01(cov / 0.9f);
                Zone z0 = World.ZoneAt(surface);
                if (z0 != null)
                {
                    if (z0.name == "Howling Woods") { density = 0.75f; jitter *= 0.88f; }
                    else if (z0.name == "Ashgrey Heath") { density = 0.72f; jitter *= 0.76f; dry = true; }
                    else if (z0.name == "Ruins of Kael") { density = 0.65f; jitter *= 0.72f; }
                    else if (z0.name == "Brute's Clearing") { density = 0.8f; jitter *= 0.82f; }
                }
                if (tile == 1) density *= 0.9f;             // the road is trodden flat
            }
            if (map == MapId.Elysium) jitter = 0.62f + 0.34f * Mathf.Clamp01(cov / 0.9f);
            // A rejected candidate still counts as an attempt, so buildTries bounds the work done
            // but not the blade count.
            if ((float)rng.NextDouble() > jitter) return;
            // Broad noise sets the blade size; each blade adds a little random jitter.
            float broad = Mathf.PerlinNoise(x * 0.12f + 5, z * 0.12f + 9);
            // area sets how far the blade reaches up and how far it leans, while height below sets
            // its base width. Elysium squares the noise, which skews sizes toward the low end.
            float area = map == MapId.Elysium ? Mathf.Lerp(0.3f, 0.78f, broad * broad) * (1 + cov * 0.4f) * (0.8f + (float)rng.NextDouble() * 0.4f) :
                map == MapId.LumenVale ? Mathf.Lerp(0.28f, 0.52f, broad) * (1 + cov * 0.45f) * density * (0.85f + (float)rng.NextDouble() * 0.3f) :
                Mathf.Lerp(0.22f, 0.62f, broad) * (0.7f + (float)rng.NextDouble() * 0.6f);
            float height = map == MapId.Elysium ? 0.15f + (float)rng.NextDouble() * 0.09f : map == MapId.LumenVale ? 0.13f + (float)rng.NextDouble() * 0.07f : 0.07f + (float)rng.NextDouble() * 0.05f;
            // The dry palette applies in zones flagged dry and wherever a slow noise exceeds 0.6.
            Color[] pal = dry || Mathf.PerlinNoise(x * 0.03f + 77, z * 0.03f + 41) > 0.6f ? this.dry : lush;
            // Denser mass patches pick a later palette entry.
            float wetness = mass < 0.56f ? 0.25f : mass < 0.72f ? 0.55f : 0.75f;
            // With four colours and mass 0.6, wetness 0.55 varies by up to ±0.1, giving index
            // floor(0.45 to 0.65 × 4), so 1 or 2. Min keeps a product of exactly 1 in range.
            int colour = Mathf.Min(pal.Length - 1, (int)(Mathf.Clamp01(wetness + ((float)rng.NextDouble() - 0.5f) * 0.2f) * pal.Length));
            if (map == MapId.LumenVale && tile == 1) colour = Mathf.Max(0, colour - 1);   // a shade duller: trodden, paler
            Color root = pal[colour], tip = root;
            // A rare tip tint appears only where the medium field exceeds 0.6, and it is four
            // times rarer on LumenVale.
            double stripeChance = map == MapId.LumenVale ? 0.003d : 0.012d;
            if (map == MapId.Elysium)
            {
                tip = Color.Lerp(pal[colour], Art.Hex("c8f0a8"), 0.28f + broad * 0.3f);
                root = Color.Lerp(pal[colour], Art.Hex("143428"), 0.35f);
            }
            if (rng.NextDouble() < stripeChance && medium > 0.6f) tip = rng.NextDouble() < 0.5 ? Art.Hex("f2e27a") : Art.Hex("e8f0ff");
            // The blade faces a random heading, and its lean direction is derived from the same
            // angle.
            float heading = (float)rng.NextDouble() * Mathf.PI * 2f;
            Vector3 axis = new Vector3(Mathf.Cos(heading), 0, Mathf.Sin(heading)), bend = new Vector3(Mathf.Sin(heading * 1.7f), 0, Mathf.Cos(heading * 1.3f));
            Vector3 width = axis * height * 0.5f, lean = bend * area * 0.25f;
            int b = verts.Count;
            // Vertices 0 and 1 are the base corners, 2 and 3 the narrowed middle at 55% height
            // with 30% of the lean, and 4 the tip.
            verts.Add(surface - width); verts.Add(surface + width);
            verts.Add(surface - width * 0.55f + Vector3.up * area * 0.55f + lean * 0.3f);
            verts.Add(surface + width * 0.55f + Vector3.up * area * 0.55f + lean * 0.3f);
            verts.Add(surface + Vector3.up * area + lean);
            // Every vertex carries the blade's root x and z, and its height fraction of 0, 0.55 or
            // 1 in y.
            uvs.Add(new Vector3(x, 0, z)); uvs.Add(new Vector3(x, 0, z));
            uvs.Add(new Vector3(x, 0.55f, z)); uvs.Add(new Vector3(x, 0.55f, z));
            uvs.Add(new Vector3(x, 1, z));
            Color32 rootC = root;
            for (int i = 0; i < 4; i++) cols.Add(rootC);
            cols.Add(tip);
            // Three triangles, nine indices per blade, in vertex order. This fixed stride lets
            // MeshOwner draw a prefix of the blades.
            tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
            tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
            tris.Add(b + 2); tris.Add(b + 4); tris.Add(b + 3);
        }

        void RankBlades()
        {
            // Each blade gets a rank spread evenly over 0 to 255 by sample order, stored in the
            // alpha of all five of its vertex colours.
            buildBlades = verts.Count / 5;
            buildHalf = buildQuarter = 0;
            for (int i = 0; i < buildBlades; i++)
            {
                // With 4 blades the ranks are 32, 96, 160 and 224, and t is about 0.13, 0.38, 0.63
                // and 0.88, so buildHalf is 2 and buildQuarter is 1.
                byte rank = (byte)Mathf.Min(255, Mathf.FloorToInt((i + 0.5f) * 256f / buildBlades));
                float t = (rank + 0.5f) / 256f;
                // Ranks rise with index, so the counted blades are always the first ones in the
                // buffers, which is exactly the prefix a LOD submesh draws.
                if (t < 0.5f) buildHalf++;
                if (t < 0.25f) buildQuarter++;
                for (int j = 0; j < 5; j++)
                {
                    Color32 c = cols[i * 5 + j];
                    c.a = rank;
                    cols[i * 5 + j] = c;
                }
            }
        }

        // Two value-noise fields sampled on a 1/16 m grid: a broad mass field and a finer medium
        // field. Coverage is high inside mass patches and along a ribbon at their edge, wherever
        // the medium field is dense enough.
        static float MeadowCoverage(float x, float z, out float mass, out float medium)
        {
            // Patch scale per map, in metres per noise cell; StormspireHeights uses the chunk
            // size.
            float scale = World.Map == MapId.SunkenMire ? 10 : World.Map == MapId.GloomrootHollow ? 9 : World.Map == MapId.StormspireHeights ? Chunk : 13;
            uint salt = 101u + (uint)World.Map * 173u;
            // Snaps to 1/16 m cell centres: x = 1.03 becomes 16.5 / 16 = 1.03125.
            x = (Mathf.Floor(x * 16f) + 0.5f) / 16f; z = (Mathf.Floor(z * 16f) + 0.5f) / 16f;
            mass = MeadowField(x / scale, z / scale, salt + 73u);
            medium = MeadowField(x / 2.4f, z / 2.4f, salt + 211u);
            // The medium field nudges mass by up to ±0.08, which roughens patch edges.
            mass += (medium - 0.5f) * 0.16f;
            // ribbon is 1 where mass is within 0.025 of 0.56 and fades to 0 by 0.075 away.
            float ribbon = 1 - SmoothRange(0.025f, 0.075f, Mathf.Abs(mass - 0.56f));
            float finish = SmoothRange(0.48f, 0.7f, medium);
            // Patch interiors reach 0.9 once mass passes 0.65, and the edge ribbon tops out at
            // 0.8. Both need medium above 0.48 and are full only past 0.7.
            return Mathf.Max(SmoothRange(0.56f, 0.65f, mass) * finish * 0.9f, ribbon * finish * 0.8f);
        }

        static float SmoothRange(float low, float high, float value)
        {
            // Smoothstep of value between low and high: the midpoint maps to 0.5, and values
            // outside the range clamp to 0 or 1.
            float t = Mathf.Clamp01((value - low) / (high - low));
            return t * t * (3f - 2f * t);
        }

        static float MeadowField(float x, float z, uint salt)
        {
            // Value noise: hashes at the four lattice corners around the point are blended with
            // smoothstep weights, so the field is continuous across cells.
            int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
            float tx = x - x0, tz = z - z0;
            tx = tx * tx * (3f - 2f * tx); tz = tz * tz * (3f - 2f * tz);
            float top = Mathf.Lerp(MeadowHash(x0, z0, salt), MeadowHash(x0 + 1, z0, salt), tx);
            float bottom = Mathf.Lerp(MeadowHash(x0, z0 + 1, salt), MeadowHash(x0 + 1, z0 + 1, salt), tx);
            return Mathf.Lerp(top, bottom, tz);
        }

        static float MeadowHash(int x, int z, uint salt)
        {
            // Integer hash of a lattice corner that relies on wrap-around in unchecked arithmetic.
            // The low 16 bits divided by 65536 give a value in [0, 1).
            int h = (x * 374761393 + z * 668265263 + (int)salt * 1442695040);
            h = (h ^ ((int)((uint)h >> 13))) * 1274126177;
            return (float)(uint)((h ^ ((int)((uint)h >> 16))) & 0xffff) / 65536f;
        }

        /// <summary>
        /// Owns one chunk mesh and switches how many blades it draws by distance. Destroying the
        /// GameObject frees the mesh through OnDestroy.
        /// </summary>
        class MeshOwner : MonoBehaviour
        {
            public Mesh mesh;
            public MeshRenderer renderer;
            /// <summary>
            /// blades, halfBlades and quarterBlades come from RankBlades. lod starts at -1 so that
            /// the first SetDistanceLod always applies.
            /// </summary>
            public int blades, halfBlades, quarterBlades, lod = -1;

            public void SetDistanceLod(float distanceSq)
            {
                if (!mesh || !renderer) return;
                // The renderer is hidden beyond 42 m of near distance, whatever the level.
                renderer.enabled = distanceSq < Distances.w * Distances.w;
                // Level 2 applies from 35 m and level 1 from 27 m; otherwise the chunk draws at
                // full detail. distanceSq is compared with squared thresholds.
                int level = distanceSq >= Distances.z * Distances.z ? 2
                    : distanceSq >= Distances.y * Distances.y ? 1 : 0;
                if (level == lod) return;
                int bladeCount = level == 2 ? quarterBlades : level == 1 ? halfBlades : blades;
                // Blade i occupies vertices 5i to 5i + 4 and indices 9i to 9i + 8, so drawing the
                // first bladeCount × 9 indices draws exactly the first bladeCount blades.
                SubMeshDescriptor descriptor = new SubMeshDescriptor(0,
                    bladeCount * 9, MeshTopology.Triangles) {
                    bounds = mesh.bounds, firstVertex = 0, vertexCount = bladeCount * 5 };
                // Keeping the full chunk bounds means culling does not change with the level.
                mesh.SetSubMesh(0, descriptor, MeshUpdateFlags.DontRecalculateBounds);
                lod = level;
            }

            void OnDestroy() { if (mesh) Destroy(mesh); }
        }
    }
}
