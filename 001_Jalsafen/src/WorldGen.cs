/*
 * Builds the Amber Reliquary map and runs its honey rules. SetupAmber resets the cached materials
 * and glow lists, then sets names, spawn points, the biome and the zones. PlanAmberHoney reads
 * those zones and ArenaCenter to lay out canals, discs, bridges and honeyfalls, then rasterizes
 * them into a half-unit byte grid with a per-cell caramel timer. InHoney, OnCaramel and HoneyUnder
 * check a point against that grid and against the HoneyPools list. Caramelize writes timers into
 * both, and SpillHoney adds pools, each with a witness id and sequence that TrySharedHoneyEvidence
 * reads back.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        // ══════════════════════ comb tables (The Amber Reliquary) ══════════════════════
        const float CombSlab = 5.4f;

        // ══════════════════════ living honey & caramel (Amber) ══════════════════════
        static Material honeyMat;        // the amber mat (reset in SetupAmber)
        static Material caramelMat;
        static void SetupAmber()
        {
            World.MapName = "The Amber Reliquary";
            // Clearing these makes HoneyMat and CombFill build fresh materials, and empties the
            // glow lists, so SetAmberGlow never scales materials left over from an earlier setup.
            honeyMat = null; glowMats.Clear(); glowBase.Clear();
            for (int i = 0; i < combFills.Length; i++) combFills[i] = null;
            Vector3 camp = MapLayout.AmberCamp;
            SetSafe(camp, 13f, false, "The Beekeepers' Rest");
            // The spawn sits 3 units toward +z from the camp and the waystone 1.5 units toward −z.
            World.Spawn = camp + new Vector3(0, 0, 3);
            World.Waystone = camp + new Vector3(0, 0, -1.5f);
            ArenaCenter = MapLayout.AmberArena;
            // The last ground entry calls HoneyMat, so it runs after the reset on the line above
            // and registers the new honey material for night glow.
            B = new Biome {
                ground = new[] { Art.Mat("g_wax"), Art.Mat("g_waxdark"), Art.Mat("combfloor"),
                    Art.Mat("combfloor", Art.Hex("fff0d0"), null, 0.05f), Art.Mat("g_sugar"), HoneyMat() },
                minimapBase=Art.Hex("c8923a"), minimapDark=Art.Hex("8a5a1e"), minimapPath=Art.Hex("e8c070"),
                minimapPlaza=Art.Hex("f2d690"), minimapShore=Art.Hex("f0d8a0"), minimapIce=Art.Hex("e8901c"),
                minimapLake=Art.Hex("e8901c"), minimapBorder=Art.Hex("5a3410"),
                treeBark = Art.Mat("wax", Art.Hex("d8b060"), default, 0.05f),
                treeLeaves = Art.Mat("foliage", Art.Hex("f0c860"), default, 0.05f),
                deadBark = Art.Mat("wax", Art.Hex("c09040"), default, 0.05f),
                rock = Art.Mat("wax", Art.Hex("e4bc6c"), default, 0.05f),
                cliff = Art.Mat("wax", Art.Hex("d8a854"), default, 0.05f),
                tuft = Art.Mat("leaves", Art.Hex("c8a050"), default, 0.05f),
                treeDensity = 0f, pineChance = 0f, deadChance = 0f, crystals = false,
                crystalColor = AmberGold, dust = new Color(1, 0.86f, 0.5f, 0.7f) };
            // Pines reuse the tree leaves, although treeDensity and pineChance are both zero here.
            B.pineLeaves = B.treeLeaves;
            var z = MapLayout.AmberZones;
            World.Zones.Add(new Zone("The Brood Cells",    z[0], 22, 195, 197, Art.Hex("f2d690")));
            World.Zones.Add(new Zone("Waxwright's Gallery", z[1], 22, 197, 200, AmberCream));
            World.Zones.Add(new Zone("The Pollen Vaults",   z[2], 22, 200, 202, Art.Hex("f8e070")));
            World.Zones.Add(new Zone("Honeyfall Terraces",  z[3], 22, 202, 205, AmberHoney));
            World.Zones.Add(new Zone("The Fossil Choir",    z[4], 21, 205, 207, Art.Hex("d89a5a")));
            World.Zones.Add(new Zone("The Royal Approach",  z[5], 21, 207, 209, AmberLilac));
            World.Zones.Add(new Zone("The Queen's Cell",    ArenaCenter, 22, 210, 210, Color.white));
        }

        /// <summary>
        /// Built lazily and cached until SetupAmber nulls it. new Material copies the Art.Mat
        /// result, so the gloss changes and glow registration touch only this copy.
        /// </summary>
        static Material HoneyMat()
        {
            // This uses Unity's object truth test, so a destroyed material also counts as missing
            // and is rebuilt.
            if (honeyMat) return honeyMat;
            honeyMat = new Material(Art.Mat("honey", Color.white, new Color(0.16f, 0.055f, 0.006f), 0.9f));
            honeyMat.name = "amberHoney";
            honeyMat = Glossy(honeyMat);
            NightGlow(honeyMat);
            return honeyMat;
        }
        /// <summary>
        /// Turns on specular highlights and environment reflections through both the float
        /// properties and the "_OFF" keywords, since the keywords pick the shader variant. It
        /// changes the given material and returns that same instance.
        /// </summary>
        static Material Glossy(Material m)
        {
            m.SetFloat("_Metallic", 0f); m.SetFloat("_SpecularHighlights", 1f);
            m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF"); m.SetFloat("_EnvironmentReflections", 1f);
            m.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            return m;
        }
        public static Material HoneyMaterial { get { return HoneyMat(); } }

        // ══════════════════════ AMBER — glow ══════════════════════
        // Every registered glow material keeps its base emission; scaling by k
        // scales every lit face at once.
        public static void SetAmberGlow(float k)
        {
            // glowBase[i] is the emission glowMats[i] had when registered. For example, k = 0
            // blacks out every glow, 1 restores the base and 2 doubles it. Destroyed entries are
            // skipped but stay in the lists.
            for (int i = 0; i < glowMats.Count; i++)
                if (glowMats[i]) glowMats[i].SetColor("_EmissionColor", glowBase[i] * k);
        }
        /// <summary>
        /// The emission is captured once, at registration, so a material must have its final
        /// emission before this call. The Contains check stops an already scaled emission from
        /// being stored as a second base.
        /// </summary>
        static void NightGlow(Material m) { if (m && !glowMats.Contains(m)) { glowMats.Add(m); glowBase.Add(m.GetColor("_EmissionColor")); } }
        // one shared comb mat per kind, built on first use
        static Material CombFill(int kind)
        {
            // combFills is nulled in SetupAmber, so each kind is built once per setup. kind must
            // index combFills.
            if (combFills[kind]) return combFills[kind];
            return combFills[kind] = NewCombFill(kind);
        }
        static Material NewCombFill(int kind)
        {
            // Kinds 0 and any value above 2 are registered for night glow. Kind 0 is copied before
            // being made glossy, while kinds 1 and 2 return the Art.Mat result directly.
            switch (kind)
            {
                case 0: { var m = new Material(Art.Mat("honey", Art.Hex("ffc070"), new Color(0.42f,0.15f,0.015f), 0.9f));
                          m.name = "combHoney"; m = Glossy(m); NightGlow(m); return m; }
                case 1: return Art.Mat("wax", Art.Hex("fff0c8"), new Color(0.05f, 0.035f, 0.01f), 0.3f);
                case 2: return Art.Mat("white", Art.Hex("3a2008"), default, 0.05f);
                default: { var m = Art.Mat("white", Art.Hex("fffaf0"), new Color(0.55f, 0.5f, 0.42f), 0.6f);
                           NightGlow(m); return m; }
            }
        }
        // shell mats by facet brightness: shadow, body, top, glint
        static Material[] AmberShell(float alpha)
        {
            // Returns four new unlit materials in facet order. Shadow and body raise alpha, capped
            // at 1. For alpha 0.8 the values are 1.0, 0.92, 0.8 and 0.76.
            return new[] { Art.UnlitMat("white", new Color(0.36f, 0.1f, 0.01f, Mathf.Min(1, alpha * 1.25f)), true, false),
                           Art.UnlitMat("white", new Color(0.66f, 0.22f, 0.02f, Mathf.Min(1, alpha * 1.15f)), true, false),
                           Art.UnlitMat("white", new Color(0.95f, 0.46f, 0.06f, alpha), true, false),
                           Art.UnlitMat("white", new Color(1.0f, 0.8f, 0.38f, alpha * 0.95f), true, false) };
        }
        static void Facet(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c)
        {   // 0..3 matches AmberShell (shadow, body, top, glint)
            // The face normal comes from the winding a→b→c. For a unit FacetLight, the dot in
            // −1..1 is mapped to 0..1. A face turned fully toward the light gives 1 (glint); one
            // at right angles gives 0.5 (body).
            float dot = Vector3.Dot(Vector3.Cross(b - a, c - a).normalized, FacetLight) * 0.5f + 0.5f;
            // The submesh must be picked before Tri, because the triangle goes to the current
            // submesh.
            mb.Sub(dot < 0.3f ? 0 : (dot < 0.55f ? 1 : (dot < 0.78f ? 2 : 3)));
            mb.Tri(a, b, c);
        }
        // the gem: ringed facet lathe, crown on top (rings[i] = (height, radius))
        static void GemFacets(MeshBuilder mb, Vector3 o, Vector2[] rings, int seg, float twist, float lean = 0)
        {
            // lean tilts the whole gem about x and by half as much about z.
            Quaternion q = Quaternion.Euler(lean, 0, lean * 0.5f);
            mb.Sub(3);   // a vein glitter through the whole gem
            for (int j = 0; j + 1 < rings.Length; j++)
             for (int i = 0; i < seg; i++)
             {
                // Each ring j is turned by j·twist segments. With seg = 6 and twist = 0.5, ring 1
                // is offset 30° from ring 0, which gives a staggered facet pattern.
                float a0 = (i + j * twist) * Mathf.PI * 2f / seg, a1 = (i + 1 + j * twist) * Mathf.PI * 2f / seg;
                float b0 = (i + (j + 1) * twist) * Mathf.PI * 2f / seg, b1 = (i + 1 + (j + 1) * twist) * Mathf.PI * 2f / seg;
                // rings[j].x is the height on y and rings[j].y is the radius in the xz plane.
                Vector3 p00 = o + q * new Vector3(Mathf.Cos(a0) * rings[j].y, rings[j].x, Mathf.Sin(a0) * rings[j].y);
                Vector3 p10 = o + q * new Vector3(Mathf.Cos(a1) * rings[j].y, rings[j].x, Mathf.Sin(a1) * rings[j].y);
                Vector3 p01 = o + q * new Vector3(Mathf.Cos(b0) * rings[j + 1].y, rings[j + 1].x, Mathf.Sin(b0) * rings[j + 1].y);
                Vector3 p11 = o + q * new Vector3(Mathf.Cos(b1) * rings[j + 1].y, rings[j + 1].x, Mathf.Sin(b1) * rings[j + 1].y);
                // A ring with radius under 0.001 collapses to one point. A crown (upper ring
                // collapsed) or a base (lower ring collapsed) then needs one triangle per segment,
                // while other bands split each quad into two triangles with the same winding.
                if (rings[j + 1].y < 0.001f)               // crown: one point up top
                    Facet(mb, p00, p01, p10);
                else if (rings[j].y < 0.001f)              // base: one point down low
                    Facet(mb, p00, p01, p11);
                else
                { Facet(mb, p00, p01, p11); Facet(mb, p00, p11, p10); }
             }
        }

        // Newest shared-witness honey pool under pos, looking at the last 49 pools only.
        static int honeyWitnessSequence;
        /// <summary>
        /// After a reset, the next SpillHoney gives sequence 1.
        /// </summary>
        internal static void ResetSharedHoneyEvidence() { honeyWitnessSequence = 0; }
        /// <summary>
        /// Walks the pools newest first and returns the first one containing pos in xz. The pool
        /// also needs a witness sequence of at least 1, an id that SharedLootClientState.Id
        /// accepts, finite values, a radius in (0, 10] and time left. On failure every output stays
        /// zero or empty.
        /// </summary>
        public static bool TrySharedHoneyEvidence(Vector3 pos, out string id, out int sequence,
            out float x, out float z, out float radius, out float remaining)
        {
            id = ""; sequence = 0; x = z = radius = remaining = 0f;
            if (World.Map != MapId.Amberhold || !float.IsFinite(pos.x) || !float.IsFinite(pos.z)) return false;
            float now = Time.time;
            // With fewer than 49 pools, first is negative and the i >= 0 bound ends the loop. With
            // 60 pools, indices 59 down to 11 are checked.
            int first = HoneyPools.Count - 49;
            for (int i = HoneyPools.Count - 1; i >= 0 && i >= first; i--)
            {
                var pool = HoneyPools[i]; float remain = pool.until - now;
                float dx = pos.x - pool.p.x, dz = pos.z - pool.p.z;
                // Pools created after the sequence reached int.MaxValue carry sequence 0 and an
                // empty id, so they are always skipped here.
                if (pool.witnessSequence < 1 || !SharedLootClientState.Id(pool.witnessId) ||
                    !float.IsFinite(pool.p.x) || !float.IsFinite(pool.p.z) || !float.IsFinite(pool.r) ||
                    !float.IsFinite(remain) || pool.r <= 0f || pool.r > 10f || remain <= 0f ||
                    dx * dx + dz * dz >= pool.r * pool.r) continue;
                id = pool.witnessId; sequence = pool.witnessSequence; x = pool.p.x; z = pool.p.z;
                // remaining is capped at 30 seconds even when the pool lasts longer.
                radius = pool.r; remaining = Mathf.Min(30f, remain); return true;
            }
            return false;
        }
        
        // 0.5-unit honey grid cells over the map
        const float HoneyCell = 0.5f;
        /// <summary>
        /// Bits as read here: 2 marks honey, 4 a bridge deck, and 1 alone makes AmberTile return 5.
        /// caramelUntil holds a Time.time per cell, and honeyN is the number of cells per side.
        /// </summary>
        static byte[] honeyGrid;   // honey cell flags (4 = bridge deck)
        static float[] caramelUntil;
        static int honeyN;
        /// <summary>
        /// The grid covers −World.Half..+World.Half in row-major order. With Half = 128, honeyN =
        /// 512 and x = 0 maps to gx = 256. Returns −1 before PlanAmberHoney has run or off the
        /// grid.
        /// </summary>
        static int HoneyIdx(Vector3 p)
        {
            if (honeyGrid == null) return -1;
            int gx = Mathf.FloorToInt((p.x + World.Half) / HoneyCell), gz = Mathf.FloorToInt((p.z + World.Half) / HoneyCell);
            if (gx < 0 || gz < 0 || gx >= honeyN || gz >= honeyN) return -1;
            return gz * honeyN + gx;
        }

        public static bool InHoney(Vector3 p)
        {
            // Away from the Amber map only spilled pools count, so an empty pool list settles the
            // answer at once.
            if (HoneyPools.Count == 0 && World.Map != MapId.Amberhold) return false;
            int i = World.Map == MapId.Amberhold ? HoneyIdx(p) : -1;
            // (c & 6) == 2 means honey without a bridge deck, and a past caramel time means the
            // cell is soft. A cell that fails this still falls through to the pool check.
            if (i >= 0 && (honeyGrid[i] & 6) == 2 && caramelUntil[i] < Time.time) return true;
            float now = Time.time;
            for (int i2 = 0; i2 < HoneyPools.Count; i2++)
            {
                var p2 = HoneyPools[i2];
                // Skips expired pools and those hardened right now. A never-burned pool has
                // caramel 0, so it stays sticky.
                if (p2.until < now || p2.caramel > now) continue;
                float dx = p.x - p2.p.x, dz = p.z - p2.p.z;
                if (dx * dx + dz * dz < p2.r * p2.r) return true;
            }
            return false;
        }
        public static bool OnCaramel(Vector3 p)
        {
            if (HoneyPools.Count == 0 && World.Map != MapId.Amberhold) return false;
            float now = Time.time;
            int i = World.Map == MapId.Amberhold ? HoneyIdx(p) : -1;
            // This mirrors InHoney: a bridgeless honey cell whose caramel time is still ahead.
            if (i >= 0 && (honeyGrid[i] & 6) == 2 && caramelUntil[i] > now) return true;
            for (int k = 0; k < HoneyPools.Count; k++)
            {
                var q = HoneyPools[k];
                // A pool counts only while both its life and its caramel time are ahead.
                if (q.until < now || q.caramel < now) continue;
                float dx = p.x - q.p.x, dz = p.z - q.p.z;
                if (dx * dx + dz * dz < q.r * q.r) return true;
            }
            return false;
        }
        // any honey under (incl. hardened)
        public static bool HoneyUnder(Vector3 p)
        {
            if (HoneyPools.Count == 0 && World.Map != MapId.Amberhold) return false;
            int ci = World.Map == MapId.Amberhold ? HoneyIdx(p) : -1;
            // Only bit 2 is tested, so honey under a bridge deck and hardened honey both count
            // here.
            if (ci >= 0 && (honeyGrid[ci] & 2) != 0) return true;
            float now = Time.time;
            foreach (var q in HoneyPools)
            {
                if (q.until < now) continue;
                float dx = p.x - q.p.x, dz = p.z - q.p.z;
                if (dx * dx + dz * dz < q.r * q.r) return true;
            }
            return false;
        }

        /// <summary>
        /// Hardens grid honey within r of p, and every live pool whose circle overlaps that reach.
        /// Effects, sound and the tip run only for a fresh hardening.
        /// </summary>
        public static void Caramelize(Vector3 p, float r)
        {
            bool grid = World.Map == MapId.Amberhold && honeyGrid != null;
            if (!grid && HoneyPools.Count == 0) return;
            float life = LiveConfig.F("amber.caramel", 8f, 1f, 30f);
            // With the default lifetime of 8 seconds, cells and pools hardened now soften 8
            // seconds later.
            float until = Time.time + life;
            bool fresh = false, burning = false;
            // Without a grid, rad is −1, so the loops run from 1 to −1 and never enter. With r =
            // 2, rad = 4 and the circle test keeps cells with i² + j² ≤ 16.
            int rad = grid ? Mathf.CeilToInt(r / HoneyCell) : -1;
            int cc = Mathf.FloorToInt((p.x + World.Half) / HoneyCell), cr = Mathf.FloorToInt((p.z + World.Half) / HoneyCell);
            for (int j = -rad; j <= rad; j++)
             for (int i = -rad; i <= rad; i++)
            {
                if ((i * i + j * j) * HoneyCell * HoneyCell > r * r) continue;
                int gx = cc + i, gz = cr + j;
                // Offsets past the edge of the grid are skipped rather than wrapped to the next
                // row.
                if (gx < 0 || gz < 0 || gx >= honeyN || gz >= honeyN) continue;
                int k = gz * honeyN + gx;
                if ((honeyGrid[k] & 2) == 0) continue;
                burning = true;
                // Re-burning honey that still has 6 or more seconds of caramel is not fresh. With
                // an 8 s life, a second burn 1 s later finds 7 s left and skips the effects.
                if (caramelUntil[k] < Time.time + 6f) fresh = true;
                caramelUntil[k] = until;
            }
            // spilled pools in reach harden too
            hardened.Clear();
            for (int i = 0; i < HoneyPools.Count; i++)
            {
                var h = HoneyPools[i];
                if (h.until < Time.time) continue;
                // This is a circle overlap test on centre distance against h.r + r. It uses the
                // full Vector3 distance, and pools are stored at y 0.
                if ((h.p - p).sqrMagnitude > (h.r + r) * (h.r + r)) continue;
                if (h.caramel < Time.time + 6f) fresh = true;
                // This includes pools whose earlier caramel has already run out, so they burn
                // again.
                bool first = h.caramel < Time.time;
                // Caramel never outlasts the pool.
                h.caramel = Mathf.Min(until, h.until);
                // HoneyPool is a struct, so the changed copy must be written back into the list.
                HoneyPools[i] = h;
                if (first) hardened.Add(new Vector4(h.p.x, h.p.y, h.p.z, h.r));
            }
            if (hardened.Count > 0)   // newly hardened pools burn once
            {
                // The burns loop over an array copy, so changes to hardened during CaramelBurn
                // cannot disturb the loop.
                var hs = hardened.ToArray(); hardened.Clear();
                foreach (var h in hs) AmberMythics.CaramelBurn(new Vector3(h.x, h.y, h.z), h.w);
            }
            // The boss is told only when grid honey cells were hit, not spilled pools.
            if (burning) Boss.AmberHoneyBurned(p, r);
            if (!fresh) return;
            // The patch reaches 0.6 beyond r and lasts for the caramel time that remains.
            CaramelPatch.Spawn(p, r + 0.6f, until - Time.time);
            // The fire sound plays at most once every 0.35 seconds.
            if (Time.time > caramelSfxT) { caramelSfxT = Time.time + 0.35f; Sfx.PlayAt("fire", p, 0.25f, 0.08f); }
            Hud.Tip("caramel", "Caramel", "Fire hardens honey into caramel for a few seconds: slick and fast instead of sticky!", "f6c453");
        }

        static float caramelSfxT;

        /// <summary>
        /// The budget keeps at most 49 pools after an add, which matches the 49-pool scan in
        /// TrySharedHoneyEvidence. Only one of the oldest is dropped per call.
        /// </summary>
        public static void SpillHoney(Vector3 p, float r, float life)
        {
            // pool budget: drop expired pools, then the oldest past 48
            for (int i = HoneyPools.Count - 1; i >= 0; i--) if (HoneyPools[i].until < Time.time) HoneyPools.RemoveAt(i);
            if (HoneyPools.Count > 48) HoneyPools.RemoveAt(0);
            // The sequence stops at int.MaxValue. From then on each pool gets sequence 0 and an
            // empty id.
            int seq = honeyWitnessSequence < int.MaxValue ? ++honeyWitnessSequence : 0;
            // Pools are flattened to y 0. A caramel value of 0 marks a pool as never hardened.
            HoneyPools.Add(new HoneyPool { p = new Vector3(p.x, 0, p.z), r = r,
                until = Time.time + life, caramel = 0f,
                witnessId = seq > 0 ? System.Guid.NewGuid().ToString("N") : "", witnessSequence = seq });
            HoneyPuddle.Spawn(p, r, life);   // the visible golden honey-slick pool
        }

        // tile amber when the honey grid is active; -1 elsewhere
        static int AmberTile(Vector3 p)
        {
            // The lookup point is nudged by (noise − 0.5) × 0.3 on x and z so tile edges do not
            // follow the grid lines. Honey cells give 6 even under a bridge; cells with only bit 1
            // give 5.
            if (honeyGrid == null) return -1;
            Vector3 wobbled = p + new Vector3(Art.ValueNoise(p.x * 0.35f, p.z * 0.35f, 41, 999) - 0.5f,
                0f, Art.ValueNoise(p.x * 0.35f, p.z * 0.35f, 42, 999) - 0.5f) * 0.3f;
            int k = HoneyIdx(wobbled);
            if (k < 0) return -1;
            byte c = honeyGrid[k];
            if ((c & 2) == 0) return (c & 1) != 0 ? 5 : -1;
            return 6;
        }

        // ══════════════════════ the Amber Reliquary's honeyfalls ══════════════════════
        public struct HoneyPool
        {
            /// <summary>
            /// p is the centre at y 0, r the radius, and until the Time.time at which the pool
            /// ends.
            /// </summary>
            public Vector3 p; public float r; public float until;              // honey time (ends)
            public float caramel;                                              // hardened-by-fire sugar until this
            public string witnessId; public int witnessSequence;
        }

        /// <summary>
        /// Reads World.Zones and ArenaCenter, so it must run after SetupAmber. It rebuilds every
        /// honey list, resizes the grid and discards all spilled pools.
        /// </summary>
        static void PlanAmberHoney()
        {
            honeyCanals.Clear(); canalWidth.Clear(); honeyDiscs.Clear();
            honeyBridges.Clear(); honeyFalls.Clear(); HoneyPools.Clear();
            foreach (var river in MapLayout.AmberRivers)
            {
                var pts = new List<Vector3>();
                for (int i = 0; i + 1 < river.Length; i++)
                {
                    Vector3 A = river[i], B2 = river[i + 1];
                    float len = (B2 - A).magnitude;
                    // Each river leg is resampled roughly every 2 units. A 10-unit leg gives 5
                    // points at t = 0, 0.2, … 0.8, and the last river point is appended after the
                    // loop.
                    int steps = Mathf.Max(1, Mathf.RoundToInt(len / 2f));
                    Vector3 side = Vector3.Cross(Vector3.up, (B2 - A).normalized);
                    for (int j = 0; j < steps; j++)
                    {
                        float t = (float)j / steps;
                        Vector3 q = Vector3.Lerp(A, B2, t);
                        // seg is progress along the whole river. sin(seg·π) is zero at both ends,
                        // so the endpoints stay put and the sideways wobble peaks mid-river.
                        float seg = (i + t) / (river.Length - 1);
                        float wob = (MapLayout.Noise(q.x * 0.06f, q.z * 0.06f, 77) - 0.5f) * 4.4f
                                    * Mathf.Sin(seg * Mathf.PI);
                        pts.Add(q + side * wob);
                    }
                }
                pts.Add(river[river.Length - 1]);
                // canalWidth acts as a half-width when stamped. Each river also ends in a disc of
                // radius 5.2.
                honeyCanals.Add(pts.ToArray()); canalWidth.Add(1.9f);
                honeyDiscs.Add(new Vector4(river[river.Length - 1].x, river[river.Length - 1].z, 5.2f, 0));
                // two bridges per canal
                for (int k = 1; k <= 2; k++)
                {
                    // Bridges go at 36% and 70% of the points, clamped so that both neighbours
                    // exist. The yaw adds 90° to the local flow direction, so the deck runs across
                    // the canal.
                    int j = Mathf.Clamp(Mathf.RoundToInt(pts.Count * (k == 1 ? 0.36f : 0.7f)), 1, pts.Count - 2);
                    Vector3 dirv = pts[j + 1] - pts[j - 1]; dirv.y = 0;
                    float yaw = Mathf.Atan2(dirv.x, dirv.z) * Mathf.Rad2Deg + 90;
                    honeyBridges.Add(new Vector4(pts[j].x, pts[j].z, yaw, 3.6f));
                }
            }
            Vector3 H = MapLayout.AmberHeart;
            honeyDiscs.Add(new Vector4(H.x, H.z, 11.5f, 0));
            // six short spillways out of the arena pool
            for (int i = 0; i < 6; i++)
            {
                // Angles (i + 0.5)/6 of a turn give 30°, 90° … 330°, each running from 4.2 to 10.5
                // units out.
                float a = (i + 0.5f) / 6f * Mathf.PI * 2f;
                Vector3 d2 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                honeyCanals.Add(new[] { ArenaCenter + d2 * 4.2f, ArenaCenter + d2 * 10.5f });
                canalWidth.Add(0.85f);
            }
            honeyDiscs.Add(new Vector4(ArenaCenter.x, ArenaCenter.z, 4.4f, 0));

            // honeyfalls: at the first wall found outward from each zone and extra anchor
            var anchors = new List<Vector3>();
            // Zones whose minLvl equals maxLvl are skipped as anchors; nine fixed points are added
            // after them.
            foreach (var z in World.Zones) if (z.minLvl != z.maxLvl) anchors.Add(z.center);
            foreach (var extra in new[] { new Vector3(-32, 0, -100), new Vector3(32, 0, -100),
                new Vector3(-106, 0, -36), new Vector3(106, 0, -36), new Vector3(-102, 0, 50),
                new Vector3(102, 0, 50), new Vector3(0, 0, -62), new Vector3(-54, 0, 9), new Vector3(54, 0, 9) }) anchors.Add(extra);
            // At most 14 falls are made, and each anchor gets at most one, from the first of its 6
            // directions that passes.
            int made = 0;
            foreach (var a in anchors)
                for (int k = 0; k < 6 && made < 14; k++)
                {
                    // Steps of 137.5° (the golden angle), plus an anchor-based offset, spread the
                    // tries and keep them deterministic.
                    float det = (k * 137.5f + a.x * 3.1f + a.z) * Mathf.Deg2Rad;
                    Vector3 od = new Vector3(Mathf.Cos(det), 0, Mathf.Sin(det));
                    // Directions whose z is below MirrorSea (−0.35), more than about 110° from +z,
                    // are skipped.
                    if (od.z < MirrorSea) continue;
                    Vector3 hit = a; bool found = false;
                    // Marches from 4 to 30 units in 0.5 steps. At the first unwalkable point it
                    // backs off 2.6 units.
                    for (float t = 4f; t < 30f; t += 0.5f)
                        if (!World.Walkable(a + od * t)) { hit = a + od * (t - 2.6f); found = true; break; }
                    if (!found || !World.Walkable(hit) || RoadDist(hit) < 4.5f || World.InSafeZone(hit)
                        || Flat(hit, ArenaCenter) < 20) continue;
                    bool reject = false;
                    // Keeps falls at least 26 units apart.
                    foreach (var e in honeyFalls) if (Flat(hit, new Vector3(e.x, 0, e.y)) < 26) reject = true;
                    if (reject) continue;
                    honeyFalls.Add(new Vector4(hit.x, hit.z, Mathf.Atan2(od.x, od.z) * Mathf.Rad2Deg, 7.2f));
                    // The pool disc sits 0.4 units back toward the anchor. Its fourth component is
                    // 1 here and 0 for the other discs.
                    honeyDiscs.Add(new Vector4(hit.x - od.x * 0.4f, hit.z - od.z * 0.4f, 2.6f, 1));
                    made++; break;
                }

            // rasterize the honey grid
            honeyN = Mathf.CeilToInt(World.Half * 2f / HoneyCell);
            // New arrays start at zero, so no cell begins as honey or as caramel.
            honeyGrid = new byte[honeyN * honeyN]; caramelUntil = new float[honeyN * honeyN];
            for (int ci = 0; ci < honeyCanals.Count; ci++)
            {
                var pts = honeyCanals[ci]; float half = canalWidth[ci];
                for (int i = 0; i + 1 < pts.Length; i++)
                    StampSegment(pts[i], pts[i + 1], half);
            }
            // Each disc is stamped as a zero-length segment with its radius.
            foreach (var d2 in honeyDiscs) StampSegment(new Vector3(d2.x, 0, d2.y), new Vector3(d2.x, 0, d2.y), d2.z);
            foreach (var bd in honeyBridges)
            {
                Quaternion q = Quaternion.Euler(0, bd.z, 0);
                Vector3 c = new Vector3(bd.x, 0, bd.y);
                Vector3 fwd = q * Vector3.forward, rt = q * Vector3.right;
                // Steps of a quarter cell make sure no cell is skipped. The deck spans ±bd.w along
                // its yaw and ±1.4 across, and OR-ing in 4 leaves the honey bit in place.
                for (float a = -bd.w; a <= bd.w; a += HoneyCell / 2f)
                    for (float b = -1.4f; b <= 1.4f; b += HoneyCell / 2f)
                    {
                        int k = HoneyIdx(c + fwd * a + rt * b);
                        if (k >= 0) honeyGrid[k] |= 4;
                    }
            }
            // clear honey cells that are not walkable
            for (int gz = 0; gz < honeyN; gz++)
                for (int gx = 0; gx < honeyN; gx++)
                {
                    int k = gz * honeyN + gx;
                    if (honeyGrid[k] == 0) continue;
                    // The test uses the cell centre. For gx = 0 that is −World.Half + 0.25.
                    float cx = -World.Half + (gx + 0.5f) * HoneyCell, cz = -World.Half + (gz + 0.5f) * HoneyCell;
                    if (!World.Walkable(new Vector3(cx, 0, cz))) honeyGrid[k] = 0;
                }
        }

        // ══════════════════════ shared world state ══════════════════════
        static Material cityStone, cityStoneDark, cityTrim, cityTimber, cityIron, cityGlass,
                        cityCrystal, cityFlag, cityFlagDark, citySlate;
        static bool annexLoaded;
        static bool annexOff;
        static AnnexLayout annexLayout;
        static AnnexEntry currentAnnex;
        const float DT = 2f;
        const int DN = 46;
        public static Vector3 DungeonStart;
        public static Vector3 DungeonBossRoom;
        public static int DepthsLevel;
        public static bool WardenSlain;
        static bool[,] dfloor;
        static bool elyBelowBuilt;
        const int GroveKinds = 5, GroveShapes = 3, GroveCap = 260, GroveParts = 3;
        const int GvBark = 0, GvShade = 1, GvBody = 2, GvLit = 3, GvAccent = 4, GvGreen = 5;
        static Material[] groveNightMats;
        static int grovePlanted;
        static Transform groveRoot;
        static Texture2D blossomTex;
        const string ElyLipId = "g_ely_lip";
        static string[] elyGroundSubs;
        static Material elyLipMat;
        const bool ElyLipQaOff = false;
        const int SetCampPost = 12, SetPond = 13;
        const byte ClsWalk = 0, ClsThicket = 1, ClsSky = 2, ClsWater = 3, ClsWall = 4;
        static byte[] elyCls;
        static byte[] elyNear;
        static byte[] elyFloor;
        static bool[] elyBank;
        static int elyN;
        /// <summary>
        /// FloorCount is one past the last floor id (FCamp = 12).
        /// </summary>
        const int FMeadow = 0, FDark = 1, FPath = 2, FBank = 3, FBed = 4, FShallows = 5, FBlade = 6,
                  FGarden = 7, FLattice = 8, FRuin = 9, FTerrace = 10, FDais = 11, FCamp = 12, FloorCount = 13;
        const int SetFlora = 0, SetThicket = 1, SetStone = 2, SetRim = 3, SetBlade = 4, SetLattice = 5,
                  SetRuin = 6, SetTerrace = 7, SetGarden = 8, SetShallows = 9, SetCloud = 10, SetBank = 11;
        const int FlStem = 0, FlAsph = 1, FlLily = 2, FlBud = 3, FlLeaf = 4, FlBlossom = 5;
        const int ThLeaf = 0, ThLeaf2 = 1, ThAsph = 2, ThBud = 3, ThMarble = 4, ThBark = 5, ThStem = 6;
        const int StMarble = 0, StCrack = 1, StGold = 2, StBoulder = 3;
        static List<Vector3> elyAnchors;
        public static MapLayout.Spec Layout;
        static bool[] wallCell;
        static Material[] lodeFloors;
        static Material lodeFilingMaterial;
        /// <summary>
        /// Used by PlanAmberHoney as the lowest z a honeyfall search direction may have.
        /// </summary>
        public const float MirrorSea = -0.35f;
        static Material blossom;
        public static Transform Root;
        public static Transform DynRoot;
        public static Texture2D Minimap;
        public const float ArenaR = 16f;
        public static Material WaterMat;
        public static Material LavaMat;
        public static Transform Crystal;
        public static Transform WaystoneCrystal;
        /// <summary>
        /// SetupAmber replaces this with the amber biome each time it runs.
        /// </summary>
        public static Biome B;
        static Mesh[] roundTrees, pines, deadTrees, rocks, tufts, flowers, crystalMeshes,
                      mireTrees, gloomTrees, frostPines, stormPines, basaltRocks, palmTrees;
        static Vector3 ruinsCenter;
        static Texture2D contactAO;
        static Material shaftMat;
        static Material poolMat;
        static Color shaftCol;
        const float ShaftAlpha = 0.42f;
        const float PoolAlpha = 0.3f;
        static Mesh bushMesh, mushroomMesh, driftMesh, icicleRockMesh, stumpMesh, craterMesh;
    }
}
