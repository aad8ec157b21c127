/*
 * Runs the interactive machines of the Elysium map. Spawn builds every piece under one root, Clear
 * tears it down and resets the shared per-row arrays, and a runner component is added last.
 * Machine state lives in 64 rows of value, expiry and cooldown. OnMachine and OnTend write rows
 * from the network, while Activate writes a row locally and broadcasts it. Both feed Apply, which
 * sends each row range to its machine. Player hits reach Hit through ElyMachine props, where a
 * slot number encodes the machine family and index, and kills reach OnKill.
 */
using UnityEngine;
using System;

namespace Jalsafen
{
    public static partial class ElyWorks
    {
        /// <summary>
        /// Row layout inside the 64-row arrays: lanterns take 0–15, bells 16–22, then single rows
        /// for bloom, door and hilt, docks 26–31, mirrors 32–35, then altar and ledger rows.
        /// </summary>
        public const int LanternRow = 0, BellRow = 16, BloomRow = 23, DoorRow = 24, HiltRow = 25, DockRow = 26,
            MirrorRow = 32, AltarRow = 36, LedgerRow = 38;

        /// <summary>
        /// Slots is 7 families × 32. A prop's slot divided by 32 gives its family (FBell through
        /// FBurrow), and the remainder gives its index within the family.
        /// </summary>
        const int Rows = 64, FBell = 0, FHilt = 1, FDock = 2, FMirror = 3, FBulb = 4, FStone = 5, FBurrow = 6, Slots = 224;

        static Transform root, statics;
        static bool ready;
        static int gen;

        // Stats
        static bool statsHilt, statsBless;
        /// <summary>
        /// Set by the first OnKill call. From then on KillFallback stops polling the kill counter,
        /// so a kill is never tended twice.
        /// </summary>
        static bool killHook;

        // Lanterns
        static Material[] glassDay, glassNight;
        static int lanCursor;
        static float lanTickT;

        // Tram core
        static Transform tram;
        static MeshRenderer tramR;
        static Material[] tramDay, tramNight;
        static bool tramNightShown, shadesNight;
        static int runCount;
        static float runCheck;
        static Vector3 railA, railB, railC;

        // Ride
        static Player rider;
        static bool riding, rideMoved;
        static float stepHold;
        static int seat;
        static float tramTickT;

        // Bloom
        static Transform critter, carryIcon, carpet;
        static int critterState, critterBurrow;
        static Vector3 critterPos;
        static float critterPuffT;
        static bool carryBloom;
        static float carryUntil;
        static bool bloomShown, hillBuff;
        static float hillStand;

        // Door
        static Transform doorLeaf;
        static Material tideMat, floodMat;
        static Transform tideT, floodT;
        static float doorOpen, tideA, floodA, floodUntil;
        static float doorSendT;
        static Transform latchT;
        static bool latchOn;
        static Vector3 latchAt;
        static int latchLvl;

        // Hilt
        static Transform hiltT;
        static float hiltLift;
        static int hiltHits;
        static double hiltBuffUntil;

        // Docks
        static double rainStart;
        static int rainSeed, rainNext, rainCount;
        static bool rainMine;
        static float[] canalCum;
        static float canalLen;
        const int Floats = 12;
        static Material[] floatDay, floatNight;
        static int lilyHarvested, lilyUsed;
        static float lilyHealUntil;

        // Relics
        static int stonesOpened, swallowsTonight;

        // Coffers
        static Enemy cofferE;
        static bool cofferSwallow, cofferDone;
        static Vector3 cofferAt;
        static int cofferLvl;
        static long cacheOpened, cacheRevealed;
        static int cacheDayCount, cacheNightCount;

        // Walls
        static Mesh wallMesh;
        static MeshFilter wallPlaques;
        static MeshRenderer wallLamp;
        static float wallCheck;
        static Player epHero;

        // Ledger
        static Enemy auditor;
        static bool auditorPaid;
        static int auditorLvl;
        static Transform hand;
        static int blessKind;
        static double blessUntil;

        // Ring and prepayment
        const byte RingBoard = 0, RingBloom = 1, RingDoor = 2, RingEpitaph = 3, RingAltar = 4, RingLedger = 5;
        static int ringCount;
        static float ringHold;
        static bool ringFired;
        const int RingVis = 8;

        const byte KindBlade = 0, KindLance = 1, KindBulb = 2;

        // Markers
        const int Markers = 40;
        static Mesh quadMesh, discMesh;
        static Material outRect, outCircle, fillRect, fillCircle;
        static bool markersReady;

        // Tips
        const int TipBell = 1, TipHilt = 2, TipDoor = 4, TipCoffer = 8, TipOffer = 16;
        static int tipsAsked;
        static Player pHero;

        /// <summary>
        /// False off the Elysium map or before Spawn finishes; Clear drops ready first so callbacks
        /// stop before the root is destroyed.
        /// </summary>
        public static bool Ready => ready && root != null && World.Map == MapId.Elysium;
        /// <summary>
        /// Ready plus a live-config kill switch; Hit uses this stricter check, so "elyworks" turned
        /// off silences hits without tearing anything down.
        /// </summary>
        static bool On => Ready && !LiveConfig.Off("elyworks");
        static float Cfg(string k, float d, float lo, float hi) => LiveConfig.F(k, d, lo, hi);
        static Vector3 P(float x, float z) => new Vector3(x, 0f, z);
        /// <summary>
        /// Squared distance on the ground plane only, ignoring height; compare it against a squared
        /// radius, e.g. 3 m becomes 9.
        /// </summary>
        static float D2(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x, z = a.z - b.z;
            return x * x + z * z;
        }
        static Player Hero
        {
            // Null while the local player is a ghost or dead, so callers treat those states as no
            // hero at all.
            get
            {
                Player p = Player.I;
                return p != null && !p.ghost && !p.dead ? p : null;
            }
        }
        static bool NightAt(Vector3 p, double now) { return ElyRule.On && ElyClock.NightAt(p, now); }
        /// <summary>
        /// Connected to a session whose host does not share Elysium machine state.
        /// </summary>
        static bool OldRoom => Net.Connected && !Net.ElyShared;
        static float Ring => Cfg("ely.ring", 1.5f, 1f, 2.5f);
        /// <summary>
        /// A zone's own positive max level wins; otherwise the local player's level is clamped
        /// between 225 and the fallback, and with no player the fallback is returned.
        /// </summary>
        static int LevelAt(Vector3 p, int fallback)
        {
            Zone z = World.ZoneAt(p);
            if (z != null && z.maxLvl > 0) return z.maxLvl;
            Player l = Player.I;
            return l != null ? Mathf.Clamp(l.level, 225, fallback) : fallback;
        }
        /// <summary>
        /// Seconds until clock time 1740 on an 1800-second cycle. For T = 100 this gives 1640; for
        /// T = 1750 it gives -10, which wraps by 1800 to 1790. The clamp keeps the result in
        /// 1–1800.
        /// </summary>
        static float SecsToMorning()
        {
            float s = 1740f - ElyClock.T;
            if (s < 1f) s += 1800f;
            return Mathf.Clamp(s, 1f, 1800f);
        }
        /// <summary>
        /// Yaw in degrees with +z as 0 and +x as 90, as Quaternion.Euler expects. A target 1 unit
        /// along +x gives atan2(1, 0) = 90.
        /// </summary>
        static float Yaw(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }
        /// <summary>
        /// Linear scan of the zone centres, so ElyZones must not be empty; ties keep the earlier
        /// entry.
        /// </summary>
        static Vector3 NearestHeart(Vector3 p)
        {
            Vector3[] zs = MapLayout.ElyZones;
            Vector3 best = zs[0];
            float bd = float.MaxValue;
            for (int i = 0; i < zs.Length; i++)
            {
                float d = D2(p, zs[i]);
                if (d < bd) { bd = d; best = zs[i]; }
            }
            return best;
        }

        // A fixed hash: the same inputs give the same value on every machine.
        static uint HashU(int a, int b)
        {
            // Integer multiplies wrap silently, and the unsigned shifts stop sign bits smearing
            // in, so the result depends only on a and b.
            int h = a * 374761393 + b * 668265263 + unchecked((int)0x9e3779b9);
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(h ^ (int)((uint)h >> 16));
        }
        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1); low bits of
        /// 0x800000 give exactly 0.5.
        /// </summary>
        static float Hash01(int a, int b) => (HashU(a, b) & 0xffffff) / (float)0x1000000;

        // ---------- Art ----------
        static Mesh M(string key, int subs, Func<MeshBuilder> build)
        {
            // A cached entry whose mesh has since been destroyed tests false, so it is rebuilt or
            // reloaded rather than returned.
            if (meshes.TryGetValue(key, out Mesh m) && m) return m;
            if (!ArtAssets.TryMesh("ely_works_" + key, out m) || !m)
            {
                MeshBuilder b = build();
                b.Sub(subs - 1);
                m = b.Build("ely_works_" + key);
            }
            else
            {
                // An imported mesh keeps every group in one sub-mesh: the surface
                // comes from the authored material row below, by name.
                string g = ArtGroupOf(key);
                // Only an imported single-sub-mesh mesh is entered in artGroup, and only these
                // entries let Mats switch to the authored day/night rows.
                if (g != null && m.subMeshCount == 1) artGroup[m] = g;
            }
            meshes[key] = m;
            return m;
        }
        static string ArtGroupOf(string key)
        {
            switch (key)
            {
                case "lantern_arbor": case "lantern_petals": return "lantern";
                case "bell_arch": case "bell": return "bell";
                case "tram": return "rail";
                case "burrowkit": case "lastbloom": case "burrow": return "bloom";
                case "door_arch": case "door_leaf": return "door";
                case "hilt": case "hilt_collar": return "hilt";
                case "dock": case "floating_lantern": return "dock";
                case "mirror_disc": case "mirror_frame": return "mirror";
                case "sunlily_stems": case "sunlily_open": case "ember_bulb": return "lily";
                case "offering_stone": case "offering_chest": case "offering_lid": return "stone";
                case "bloom_cache": case "night_cache": return "cache";
                case "memorial_wall": case "epitaph": case "epitaph_letters": return "epitaph";
                case "ember_altar": case "ember_altar_coals": return "altar";
                case "ledger_desk": case "ledger_hand": return "ledger";
            }
            return null;
        }
        // An authored mesh keeps all its groups in one sub-mesh: one material per
        // group, the row picking day or night. Any other mesh gets null and keeps
        // its own material set.
        internal static Material[] ArtRow(Mesh m, string group, int row, string variant = null, bool rgb = false)
        {
            // Only meshes named with the "Authored_" prefix and one sub-mesh qualify; anything
            // else returns null, so callers use their own per-surface set.
            if (!m || group == null || m.subMeshCount != 1 || !m.name.StartsWith("Authored_", StringComparison.Ordinal)) return null;
            // Cache key such as "hilt|n||rgb" for the night rgb hilt; a null variant concatenates
            // as nothing. Failed lookups are cached as null too, so textures are probed once per
            // key.
            string mk = group + (row > 0 ? "|n" : "|d") + "|" + variant + (rgb ? "|rgb" : "");
            if (artMats.TryGetValue(mk, out Material[] hit)) return hit;
            // A group drawn with exact per-surface colour uses the _rgb texture,
            // with a glow map added at night.
            Material rm = null;
            string en = "ely_works_" + group;
            if (rgb)
            {
                // Night uses the "_rgbn" texture and day "_rgb"; the glow map is attached only at
                // night, and only when the material and glow texture both exist.
                string rt = en + (row > 0 ? "_rgbn" : "_rgb");
                if (ArtAssets.Texture(rt))
                {
                    rm = CyviraToonMat.Row(rt, new Color(1.0417f, 1.0417f, 1.0417f, 1f), 1, Color.black, 0f);
                    Texture2D g = row > 0 ? ArtAssets.Texture(en + "_glow") : null;
                    if (rm && g)
                    {
                        rm.SetTexture("_GlowMap", g);
                        rm.SetColor("_GlowColor", GlowOf(group));
                    }
                }
            }
            else
            {
                // Palette name choice: night takes "_n", day takes "_" plus the variant if given,
                // else the bare group name. The palette texture is prefixed "pal_" and the group's
                // base texture must also exist.
                string pn = en + (row > 0 ? "_n" : (variant != null ? "_" + variant : ""));
                Texture2D pal = ArtAssets.Texture("pal_" + pn);
                if (pal && ArtAssets.Texture(en)) rm = CyviraToonMat.Palette(en, pal, 1, 0f);
            }
            if (rm) rm.name = "ElyWorks|" + mk;
            Material[] set = rm ? new[] { rm } : null;
            artMats[mk] = set;
            return set;
        }
        /// <summary>
        /// The hilt group gets its own warmer, brighter glow tint; every other group shares the
        /// second colour.
        /// </summary>
        static Color GlowOf(string group) => group == "hilt" ? new Color(1f, 0.69f, 0.29f, 1f) * 1.3f
            : new Color(1f, 0.604f, 0.204f, 1f) * 0.95f;
        // The mannequin paths: a mesh with an authored era set keeps its row,
        // anything else the caller's own material.
        static Material[] Mats(Mesh m, int row, string[] surfaces, bool rgb = false)
        {
            Material[] rm = m && artGroup.TryGetValue(m, out string g) ? ArtRow(m, g, row, null, rgb) : null;
            return rm ?? Set(row, surfaces);
        }
        /// <summary>
        /// Same fallback rule, but the caller supplies the whole material set and may pick an
        /// authored variant.
        /// </summary>
        static Material[] Mats(Mesh m, int row, Material[] fallback, string variant = null)
        {
            Material[] rm = m && artGroup.TryGetValue(m, out string g) ? ArtRow(m, g, row, variant, false) : null;
            return rm ?? fallback;
        }
        static Material Row(string surface, int row)
        {
            // Surfaces without the "wk_" prefix, including a bare "wk_", belong to the shared
            // Elysium art; only "wk_" names are built and cached here.
            if (surface.Length < 4 || surface[0] != 'w' || surface[1] != 'k' || surface[2] != '_') return ElysiumArt.Mat(surface, row);
            // Row 0 or below means day. Every night row shares one cached material per surface.
            string key = surface + (row <= 0 ? "|d" : "|n");
            if (kmats.TryGetValue(key, out Material hit) && hit) return hit;
            string texName = "ely_marble";
            Color col = Ivory, glow = Color.black;
            bool glass = false;
            bool night = row > 0;
            switch (surface)
            {
                case "wk_hushvine":
                    texName = "ely_foliage"; col = night ? Art.Hex("7a7290") : Art.Hex("b8a8d8"); break;
                case "wk_bloom":
                    texName = "ely_foliage"; col = night ? Art.Hex("d8e4ff") : Art.Hex("e8f0ff");
                    glow = (night ? Art.Hex("c8d8ff") : Art.Hex("e8f0ff")) * (night ? 0.35f : 0.1f); break;
                case "wk_navy":
                    col = night ? Art.Hex("3a3044") : Art.Hex("3a4a7a"); break;
                case "wk_violet":
                    col = night ? Art.Hex("5a5070") : Art.Hex("8a7ac8"); break;
                case "wk_ash":
                    col = night ? Art.Hex("9a90ac") : Art.Hex("c4bca8"); break;
                case "wk_scroll":
                    texName = "ely_paper"; col = night ? Art.Hex("5a4c4c") : Art.Hex("ece0c4");
                    if (night) glow = Art.Hex("ffb04a") * 0.1f; break;
                case "wk_lamp":
                    texName = "ely_glass"; col = night ? Art.Hex("c8fbff") : Art.Hex("e8f4f0");
                    glow = Art.Hex("c8fbff") * (night ? 1.25f : 0.08f); break;
                case "wk_shade":
                    glass = true; break;
                default:
                    if (surface.StartsWith("wk_glass", StringComparison.Ordinal))
                    {
                        // A digit after "wk_glass" sets the phase, clamped to 0–5. For
                        // "wk_glass3", day glow is scaled by 0.06 + 0.21 = 0.27 and night glow by
                        // 1.3; plain "wk_glass" is phase 0.
                        int phase = surface.Length > 8 ? Mathf.Clamp(surface[surface.Length - 1] - '0', 0, 5) : 0;
                        texName = "ely_glass";
                        col = night ? Art.Hex("c8fbff") : Art.Hex("fff4e0");
                        glow = night ? Art.Hex("c8fbff") * (1f + 0.1f * phase) : Art.Hex("ffe8c0") * (0.06f + 0.07f * phase);
                    }
                    break;
            }
            Material m;
            // The shade is an unlit, translucent tint rather than a textured material.
            if (glass) m = Art.UnlitMat("white", new Color(0.78f, 0.98f, 1f, 0.3f), true, false, false);
            else
            {
                string gn = "ely_works_" + surface.Substring(3);
                // A dedicated "ely_works_" texture for the surface, e.g. "ely_works_navy" for
                // "wk_navy", overrides the default texture chosen above.
                if (ArtAssets.Texture(gn)) texName = gn;
                // Glow is passed only if some channel exceeds 0.001, so black glow means no
                // emission.
                m = Art.Mat(texName, col, glow.maxColorComponent > 0.001f ? glow : (Color?)null, 0.05f);
            }
            kmats[key] = m;
            return m;
        }
        /// <summary>
        /// One material per surface in the given order, all for the same row.
        /// </summary>
        static Material[] Set(int row, params string[] surfaces)
        {
            Material[] ms = new Material[surfaces.Length];
            for (int i = 0; i < ms.Length; i++) ms[i] = Row(surfaces[i], row);
            return ms;
        }
        static GameObject Obj(string name, Mesh mesh, string[] surfaces, Transform parent, Vector3 pos, float yaw, bool face, bool shadows = true)
        {
            // Created at the origin, then moved to world space, with the day set applied. When
            // face is true, ElyWorld.Face also gets the night set for this position.
            Material[] day = Mats(mesh, 0, surfaces);
            GameObject g = Art.MeshObject(name, mesh, day, parent, Vector3.zero, shadows);
            g.transform.position = pos;
            g.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (face) ElyWorld.Face(g.GetComponent<MeshRenderer>(), day, Mats(mesh, 1, surfaces), pos);
            return g;
        }
        static GameObject TallPair(string name, Mesh mesh, string[] surfaces, Transform parent, Vector3 pos, float yaw, float occH, float occW)
        {
            // An empty parent holds two copies of the mesh, one with day materials and one with
            // night. Visibility is handed to ElyWorld by position, and occlusion is registered
            // once on the parent.
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.position = pos;
            g.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            GameObject d = Art.MeshObject(name + "Day", mesh, Mats(mesh, 0, surfaces, true), g.transform);
            GameObject n = Art.MeshObject(name + "Night", mesh, Mats(mesh, 1, surfaces, true), g.transform);
            ElyWorld.DayPart(d.GetComponent<MeshRenderer>(), pos);
            ElyWorld.NightPart(n.GetComponent<MeshRenderer>(), pos);
            Occlusion.Register(g, occH, occW);
            return g;
        }

        static ElyMachine Prop(int slot, string name, Vector3 at, float radius, float height)
        {
            // Each machine is an invisible-to-damage enemy-team prop. Its 1e9 hit points keep it
            // standing, and relay[slot] lets the slot map back to it.
            GameObject g = new GameObject(name);
            g.transform.SetParent(root, false);
            g.transform.position = at;
            ElyMachine u = g.AddComponent<ElyMachine>();
            u.slot = slot;
            u.displayName = name;
            u.team = Team.Enemy;
            u.isProp = true;
            u.radius = radius;
            u.height = height;
            u.maxHp = u.hp = 1e9f;
            relay[slot] = u;
            return u;
        }
        static void Visual(ElyMachine u, Transform v)
        {
            // Both parts are required; CacheRenderers runs after the visual is assigned so it
            // picks up the new renderers.
            if (!u || !v) return;
            u.visual = v;
            u.CacheRenderers();
        }

        // The first spot along the preferred direction, fanning out by angle and
        // distance, that has clear ground all around it.
        static Vector3 StandSpot(Vector3 anchor, Vector3 prefer, float minD, float maxD)
        {
            // Flattened to the ground plane; a near-zero direction falls back to world back before
            // normalising.
            prefer.y = 0f;
            if (prefer.sqrMagnitude < 0.0001f) prefer = Vector3.back;
            prefer.Normalize();
            // Distance grows in 0.5 steps from minD to maxD. At each distance, 12 tries alternate
            // sides in 15° steps: 0, 0, +15, -15 and so on out to -75.
            for (float step = minD; step <= maxD; step += 0.5f)
                for (int i = 0; i < 12; i++)
                {
                    float turn = (i % 2 == 0 ? 1 : -1) * (i / 2) * 15f;
                    Vector3 c = anchor + Quaternion.Euler(0f, turn, 0f) * prefer * step;
                    c.y = 0f;
                    if (!World.Walkable(c)) continue;
                    bool clear = true;
                    // A candidate passes only if eight points on a 0.9 m ring around it, 45°
                    // apart, are also walkable.
                    for (int k = 0; k < 8 && clear; k++)
                    {
                        float a = k * Mathf.PI * 0.25f;
                        clear = World.Walkable(c + P(Mathf.Cos(a) * 0.9f, Mathf.Sin(a) * 0.9f));
                    }
                    if (clear) return c;
                }
            // With no clear spot in the whole fan, the nearest walkable point to the preferred
            // spot at minD is used instead.
            Vector3 n = World.NearestWalkable(anchor + prefer * minD, 60);
            n.y = 0f;
            return n;
        }

        // ---------- Lifecycle ----------
        public static void Spawn()
        {
            // Skipped off Elysium and while the QA toy is on. An existing build is cleared first
            // so two roots never coexist.
            if (World.Map != MapId.Elysium || QaElyToy.On) return;
            if (root) Clear();
            root = new GameObject("elyWorks").transform;
            root.SetParent(WorldGen.DynRoot, false);
            statics = new GameObject("elyWorksStatic").transform;
            statics.SetParent(WorldGen.Root ? WorldGen.Root : root, false);
            // gen is bumped here and in Clear, so each build and teardown carries its own
            // generation number.
            gen++;
            ringCount = 0;
            // Builders run in order inside one try. If one throws, the exception is logged and the
            // rest of the list is skipped, but the runner is still added and ready set.
            try
            {
                BuildLanterns();
                BuildBells();
                BuildRail();
                BuildBloom();
                BuildDoor();
                BuildHilt();
                BuildDocks();
                BuildMirrors();
                BuildLilies();
                BuildStones();
                BuildCaches();
                BuildEpitaphs();
                BuildAltars();
                BuildLedger();
                BuildMarkers();
                BuildRingVisuals();
                TallBloomShell.Create(root);
                campLight = ElyLight.Add(new ElyLightSrc { kind = ElyLightKind.Camp, pos = MapLayout.ElyCamp, radius = 22f });
            }
            catch (Exception e) { Debug.LogException(e); }
            root.gameObject.AddComponent<ElyWorksRunner>();
            ready = true;
        }
        public static void Clear()
        {
            // The ride ends before ready drops and the root is destroyed, while the tram and rider
            // still exist.
            if (riding) EndRide(false);
            ready = false;
            gen++;
            if (root) UnityEngine.Object.Destroy(root.gameObject);
            if (statics) UnityEngine.Object.Destroy(statics.gameObject);
            statics = null;
            root = null;
            Array.Clear(rowV, 0, Rows);
            Array.Clear(rowUntil, 0, Rows);
            Array.Clear(rowCool, 0, Rows);
            Array.Clear(relay, 0, Slots);
            // Cached light handles go back to -1, and cycle and fire stamps to their type's
            // minimum, which marks them as unset.
            for (int i = 0; i < 16; i++) { lanLight[i] = -1; lanCycle[i] = int.MinValue; lanStepShown[i] = -1; }
            for (int i = 0; i < 7; i++) bellLight[i] = -1;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 3; j++) mirrorLight[i, j] = -1;
            for (int i = 0; i < floatT.Length; i++) { floatT[i] = null; floatLight[i] = -1; floatOn[i] = false; }
            campLight = doorLight = bloomLight = -1;
            bloomShown = hillBuff = false;
            champion[0] = champion[1] = null;
            auditor = null;
            cofferE = null;
            cofferSwallow = false;
            latchT = null;
            latchOn = false;
            for (int i = 0; i < pend.Length; i++) pend[i].on = false;
            ringCount = 0;
            ringIn = -1;
            ringHold = 0f;
            critterState = 0;
            critterCycle = int.MinValue;
            carryBloom = false;
            if (carryIcon) carryIcon = null;
            doorResolved = int.MinValue;
            rainNext = rainCount = 0;
            tram = null;
            markersReady = false;
            for (int i = 0; i < cogFire.Length; i++) cogFire[i] = long.MinValue;
            for (int i = 0; i < mirrorFire.Length; i++) mirrorFire[i] = long.MinValue;
        }

        // ---------- Machine behaviour ----------
        public static void OnMachine(int i, int v, float d)
        {
            // Out-of-range rows are ignored before any array access.
            if (i < 0 || i >= Rows) return;
            double now = ElyClock.Now();
            int prev = rowV[i];
            // Rows 0–15 and the door row only store points and expiry. They return before the
            // cooldown and before Apply, so no machine effect runs here.
            if (i <= BellRow - 1 || i == DoorRow)
            {
                // Lanterns and the door keep no cooldown; their points last
                // until morning unless a duration is given.
                rowV[i] = Mathf.Clamp(v, 0, i == DoorRow ? 22 : 40);
                rowUntil[i] = rowV[i] > 0 ? now + (d > 0f ? d : SecsToMorning()) : 0;
                return;
            }
            rowV[i] = v;
            // With no duration, or zero points, the row never expires on its own.
            rowUntil[i] = v > 0 && d > 0f ? now + d : 0;
            float c = Net.ElyMachineCool;
            // The cooldown comes from the network setting, not from the sender.
            rowCool[i] = c > 0f ? now + c : 0;
            if (!Ready) return;
            // Rows are stored even when not ready, so state is kept while the map is unbuilt;
            // effects fire only once ready, with the restoring flag passed on.
            Apply(i, prev, v, d, Net.ElyRestoring, false);
        }

        public static void OnTend(int i, int points)
        {
            // Accepts lantern rows 0–15 and the door row only.
            if (i < 0 || i > 15 && i != DoorRow) return;
            int prev = rowV[i];
            rowV[i] = Mathf.Clamp(points, 0, i == DoorRow ? 22 : 40);
            rowUntil[i] = rowV[i] > 0 ? ElyClock.Now() + SecsToMorning() : 0;
            // The latch effect fires only on the crossing from below 22 to 22 or more, not on
            // repeated full updates.
            if (i == DoorRow && Ready && prev < 22 && rowV[i] >= 22) DoorLatchedFx();
        }

        // An ember pulse landed near enough to reach a bulb: shatter it here too.
        public static void OnPulse(int i, Vector3 p)
        {
            // Bulb indices run 0–11; the burst is marked as not locally caused.
            if (!Ready || i < 0 || i > 11) return;
            BulbBurst(i, p, false);
        }

        public static void RegisterProp(int type, PropHandler h)
        {
            // Handler types 0–15; other indices are silently ignored, and a later registration
            // replaces an earlier one.
            if (type >= 0 && type < 16) props[type] = h;
        }
        public static void OnProp(int owner, int i, Vector3 p, float a, int l, int r, int tm)
        {
            if (i < 0 || i >= 16 || props[i] == null) return;
            // A throwing handler is logged and does not stop the caller.
            try { props[i](owner, p, a, l, r, tm); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Local activation writes the row like OnMachine does. A cooldown is written only when c
        /// is positive, so c = 0 keeps the old one.
        /// </summary>
        static void Activate(int i, int v, float d, float c)
        {
            double now = ElyClock.Now();
            int prev = rowV[i];
            rowV[i] = v;
            rowUntil[i] = v > 0 && d > 0f ? now + d : 0;
            if (c > 0f) rowCool[i] = now + c;
            // Broadcast only when the session shares Elysium machines; Apply then runs as mine and
            // not restoring.
            if (Net.ElyShared) Net.SendElyMachine(i, v, d, c);
            Apply(i, prev, v, d, false, true);
        }
        /// <summary>
        /// A positive value with a zero deadline counts as active until reset.
        /// </summary>
        static bool RowActive(int i, double now) { return rowV[i] > 0 && (rowUntil[i] <= 0 || now < rowUntil[i]); }
        /// <summary>
        /// Free to fire only when idle and past the cooldown stamp.
        /// </summary>
        static bool RowReady(int i, double now) { return !RowActive(i, now) && now >= rowCool[i]; }

        static void Apply(int i, int prev, int v, float d, bool restore, bool mine)
        {
            // Dispatch by row range: bells 16–22, bloom 23, hilt 25, docks 26–31, mirrors 32–35.
            // The door, altar and ledger rows and all rows from 36 up do nothing here.
            if (i >= 16 && i < 23) { BellApply(i - 16, v, restore, mine); return; }
            if (i == BloomRow) { BloomApply(v, restore); return; }
            if (i == HiltRow) { HiltApply(prev, v, d, restore, mine); return; }
            if (i >= DockRow && i < MirrorRow) { DockApply(i - DockRow, v, d, restore, mine); return; }
            if (i >= MirrorRow && i < AltarRow) { MirrorApply(i - MirrorRow, v, restore, mine); }
        }

        static void ExpireRows(double now)
        {
            // Only rows with a deadline are reset; rows with no deadline stay set.
            for (int i = 0; i < Rows; i++)
                if (rowUntil[i] > 0 && now >= rowUntil[i]) { rowV[i] = 0; rowUntil[i] = 0; }
        }

        // ---------- The ring and the prepayment ----------
        static void KillFallback(double now, Player p)
        {
            // Polls the global kill count only until OnKill has been seen.
            if (killHook) return;
            int k = Game.Kills;
            // The first call, a falling count or no player just stores the count as the new
            // baseline.
            if (seenKills < 0 || k < seenKills || p == null) { seenKills = k; return; }
            if (k == seenKills) return;
            // Several kills between two polls tend once; none tends if the player stands where it
            // is night.
            seenKills = k;
            if (NightAt(p.Pos, now)) return;
            TendNear(p.Pos);
        }

        // A credited kill tends the nearest machine, unless it is a night foe
        // or an owned puppet outside the strand.
        public static void OnKill(Enemy e, bool credit)
        {
            if (!Ready || !e) return;
            // Marks the direct hook as present before any early return, so the polling fallback
            // stops for good.
            killHook = true;
            // Summons are processed for every kill, credited or not, before the tending checks.
            SummonDied(e, credit);
            if (!credit || !e.IsEly || e.illusion) return;
            if (Hero == null) return;
            // Skipped kills: a puppet whose stance has bit 1 set and bit 4 clear, or a non-puppet
            // night foe that is not unturned.
            if (e.puppet ? (e.ElyStanceIn & 1) != 0 && (e.ElyStanceIn & 4) == 0 : e.elyNight && !e.elyUnturned) return;
            TendNear(e.Pos);
        }

        private static void Restat() { Player p = Player.I; if (p != null && !p.ghost) p.RecalcStats(); }

        // ---------- Stats ----------
        public static void Stats(Player p)
        {
            // Applies only to the local, living-form player on Elysium; other players' stats are
            // untouched.
            if (p == null || p != Player.I || p.ghost || World.Map != MapId.Elysium) return;
            double now = ElyClock.Now();
            // Damage buffs multiply. With the hilt buff at 0.1 and the hill buff at 0.05, DmgMul
            // is scaled by 1.1 × 1.05 = 1.155.
            if (now < hiltBuffUntil) p.DmgMul *= 1f + Cfg("ely.hilt.dmg", 0.1f, 0f, 0.15f);
            if (now < blessUntil)
            {
                // The blessing kind selects one of three effects: 0 for damage, 1 for additive
                // move speed, anything else for less damage taken.
                if (blessKind == 0) p.DmgMul *= 1f + Cfg("ely.ledger.dmg", 0.06f, 0f, 0.08f);
                else if (blessKind == 1) p.MoveMul += Cfg("ely.ledger.speed", 0.06f, 0f, 0.08f);
                else p.damageTakenMul *= 1f - Cfg("ely.ledger.guard", 0.05f, 0f, 0.08f);
            }
            if (hillBuff) p.DmgMul *= 1f + Cfg("ely.bloom", 0.05f, 0f, 0.15f);
            ElyWayfarer.Stats(p);
        }

        public static bool HoldsHero(Player p) { return riding && p != null && p == rider; }
        public static bool TakeCofferSwallow(Enemy e)
        {
            // One-shot: a matching coffer enemy with a pending swallow returns true once, then the
            // flag is cleared.
            if (e == null || e != cofferE || !cofferSwallow) return false;
            cofferSwallow = false;
            return true;
        }

        static void Count(Vector3 at, int n, int need, Color c)
        {
            Hud.Float(at, n + "/" + need, c, 0.75f);
        }

        internal static void Hit(int slot, Hit h)
        {
            Player p = Player.I;
            // Only direct, positive, non-damage-over-time hits from the live local player count;
            // ghost sources are excluded.
            if (!On || h.isDot || h.amount <= 0f || p == null || h.source != p || p.ghost || p.dead || Ghosts.Is(h.source)) return;
            // Decodes the prop slot: slot 70 gives family 70 / 32 = 2, the dock family, and index
            // 70 % 32 = 6.
            int col = slot / MirrorRow, idx = slot % MirrorRow;
            double now = ElyClock.Now();
            switch (col)
            {
                case FBell: StrikeBell(idx, now); return;
                case FHilt: StrikeHilt(now); return;
                case FDock: StrikeDock(idx, now); return;
                case FMirror: StrikeMirror(idx, now); return;
                case FBulb: StrikeBulb(idx, now, p); return;
                case FStone: StrikeStone(idx, now, p); return;
                case FBurrow: StrikeBurrow(idx, p); return;
            }
        }

        static void Clank(Vector3 at) { Sfx.PlayAt("clank", at, 0.35f, 0.08f); }

        static void HarmOwned(Enemy e, float normal, float elite, float rare, Unit src, bool mine, Element el)
        {
            // Bosses, puppets, illusions, non-enemy-team units, units in a soul mode and the dead
            // are never harmed.
            if (!e || e.dead || e.puppet || e.illusion || e.isBoss || e.team != Team.Enemy || e.soulMode != 0) return;
            // Rare takes priority over elite, which takes priority over normal; a zero or negative
            // fraction means no damage.
            float add = e.rare ? rare : e.elite ? elite : normal;
            if (add <= 0f) return;
            Player me = Player.I;
            // Damage dealt on the local player's behalf is credited to that player; otherwise the
            // given source is used.
            Unit by = mine && me != null && !me.ghost ? me : src;
            if (mine && me != null) e.localHitT = Time.time;
            // The fraction of max HP is scaled up by armour. For 1000 HP, a fraction of 0.2 and 60
            // armour, the hit is 1000 × 0.2 × 1.5 = 300, and it is unblockable.
            e.Damage(new Hit { source = by, amount = e.maxHp * add * (1f + e.armor / 120f), unblockable = true, element = el, sfx = "" });
        }
    }
}
