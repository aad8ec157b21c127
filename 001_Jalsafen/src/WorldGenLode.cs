/*
 * Builds the Lodestar map: SetupLodestar sets the map name, safe camp, spawn, biome materials and
 * named zones, and the builders then lay floor, cliff rims, camp, bridges, city blocks, backdrop
 * and decor. Floor and rim cells are grouped into 16 m chunk meshes, and LodeFloorAt picks each
 * cell's material slot. Most props go through LodeDecor, which uses authored art up to a cap and
 * otherwise a cached procedural mesh, then adds collision and occlusion. The scatter passes use
 * fixed seeds and the shared lodeDecorSites list, so accepted sites space out the later ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        /// <summary>
        /// Returns a material slot for a ground point, checked in order. Within 20 m of the camp
        /// (XZ only) it returns 0; within 34 m of the world origin it returns 7; otherwise it
        /// returns the nearest zone's index plus 1. A point 10 m from camp is 0 even if it is also
        /// inside the central disc.
        /// </summary>
        static int LodeFloorAt(Vector3 p)
        {
            // Height is zeroed so a raised point still measures as flat distance to the camp.
            Vector3 d = p - MapLayout.LodeCamp; d.y = 0;
            if (d.sqrMagnitude < 20f * 20f) return 0;
            if (p.x * p.x + p.z * p.z < 34f * 34f) return 7;
            // Distances stay squared, because only the ordering matters for picking the nearest
            // zone.
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < MapLayout.LodeZones.Length; i++)
            {
                Vector3 e = p - MapLayout.LodeZones[i];
                float x = e.x * e.x + e.z * e.z;
                if (x < bd) { bd = x; best = i; }
            }
            // The +1 keeps zone slots clear of slot 0, which the camp uses.
            return best + 1;
        }

        /// <summary>
        /// Walks the map as a grid of 2 m cells and emits one floor quad per walkable cell. Each
        /// quad goes into a chunk mesh keyed by its 8×8-cell block.
        /// </summary>
        static void BuildLodeGround()
        {
            // Cell count per side is the world width divided by the 2 m cell size.
            int n = Mathf.RoundToInt(World.Half * 2 / 2f);
            var groups = new Dictionary<int, MeshBuilder>();
            // edgeBits is reset at the start of every ground build.
            edgeBits.Clear();
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                float cx = -World.Half + x * 2f, cz = -World.Half + z * 2f;
                // Walkability is tested at the cell centre, 1 m in from the cell's lower corner.
                Vector3 p = new Vector3(cx + 1f, 0, cz + 1f);
                if (!World.Walkable(p)) continue;
                // Cells inside a gate strip get no floor.
                if (LodeGate.ContainsStrip(p)) continue;
                // Example: cell x=17, z=5 gives (2)*1000 + 0 = 2000. Keys stay distinct while z/8
                // is below 1000.
                int key = (x / 8) * 1000 + z / 8;
                if (!groups.TryGetValue(key, out var mb)) groups[key] = mb = new MeshBuilder();
                // The material slot is chosen per cell, so one chunk mesh can mix several floor
                // materials.
                mb.Sub(LodeFloorAt(p)).Tex(256);
                mb.Quad(new Vector3(cx, 0, cz), new Vector3(cx, 0, cz + 2f), new Vector3(cx + 2f, 0, cz + 2f), new Vector3(cx + 2f, 0, cz));
                LodeGroundCellCount++;
            }
            foreach (var kv in groups)
            {
                // Every chunk selects the final slot before Build, even chunks where no cell used
                // it. BuildLodeEdges does the same with earth.
                kv.Value.Sub(lodeFloors.Length - 1);     // lode_rime
                Art.MeshObject("LodeGround" + kv.Key, kv.Value.Build("lodeGround" + kv.Key), lodeFloors, Root, Vector3.zero, false).isStatic = true;
            }
        }

        /// <summary>
        /// Rings the camp with bollards joined by ropes and leaves openings near four break angles.
        /// It then places tents, banners, props and lamps at fixed spots.
        /// </summary>
        static void BuildLodeCamp()
        {
            Vector3 c = MapLayout.LodeCamp;
            LodestarArt.Kit kit = new LodestarArt.Kit(32);
            Vector3 previous = Vector3.zero;
            bool previousOk = false;
            float[] breaks = { 145.6f, 39.9f, 26.6f, 90.0f };
            // 41 slots at 9° steps. Slot 40 wraps to angle 0, so the last rope closes the ring
            // back to the first post, and the slot < 40 check below keeps a second bollard off
            // that spot.
            for (int slot = 0; slot <= 40; slot++)
            {
                float a = (slot % 40) * 9f;
                bool gap = false;
                for (int i = 0; i < breaks.Length; i++)
                    if (Mathf.Abs(Mathf.DeltaAngle(a, breaks[i])) < 13f) gap = true;
                Vector3 p = c + new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), 0, Mathf.Sin(a * Mathf.Deg2Rad)) * 17.2f;
                if (!gap && slot < 40) LodeDecor("bollard", p, a, 1f, 0.5f);
                // A rope is drawn only when this slot and the one before it both hold posts, so
                // every gap breaks the chain.
                if (!gap && previousOk)
                    LodestarArt.Chain(kit.S(LodestarArt.Mt.Rope), previous + Vector3.up * 1.25f, p + Vector3.up * 1.25f, PoolAlpha, 0.14f, 0.04f, 0.35f);
                // previous is updated even on gaps, so a post after a gap starts a fresh run.
                previous = p; previousOk = !gap;
            }
            // All rope segments were gathered into one kit and become a single mesh object,
            // without shadows.
            LodeKitObject("campRopes", kit, Vector3.zero, 0f, 1f, false);
            LodeDecor("env_camp_post_lodestar", new Vector3(3f, 0f, -133f), 200f, 1f);
            Vector3[] tents = {
                new Vector3(-8f, 0, -135f), new Vector3(-11f, 0, -127f), new Vector3(7f, 0, -138f),
                new Vector3(10.5f, 0, -126f), new Vector3(-4f, 0, -140f) };
            float[] yaws = { 210f, 250f, 160f, 110f, 180f };
            for (int i = 0; i < tents.Length; i++) LodeDecor(i % 2 == 0 ? "tent0" : "tent1", tents[i], yaws[i], 1f);
            // i/2 is integer division. Banners 0 and 1 sit at x = ±3, z = -118, and banners 2 and
            // 3 sit at x = ±9, z = -119.
            for (int i = 0; i < 4; i++) LodeDecor(i % 2 == 0 ? "banner0" : "banner1",
                new Vector3(i % 2 == 0 ? -3f - i / 2 * 6f : 3f + i / 2 * 6f, 0, i < 2 ? -118f : -119f), 225f, 1f);
            LodeDecor("horseshoe", new Vector3(-6, 0, -129f), 225f, 1f);
            LodeDecor("crates", new Vector3(6, 0, -131f), 200f, 1.2f);
            Vector3[] lamps = { new Vector3(-5.5f, 0, -121f), new Vector3(5.5f, 0, -121f), new Vector3(-12, 0, -132f), new Vector3(12, 0, -132f), new Vector3(0, 0, -142f) };
            // The i*47 yaw varies each lamp's facing without random state.
            for (int i = 0; i < lamps.Length; i++) LodeDecor("lamp", lamps[i], i * 47, 1f);
        }

        /// <summary>
        /// Lays two fixed bridges with their own width and style, then six narrower style-2
        /// crossings.
        /// </summary>
        static void BuildLodeFixedBridges()
        {
            LodeBridge(new Vector3(27.2f, 0f, 12.7f), new Vector3(74.3f, 0f, 34.7f), 8f, 1);
            LodeBridge(new Vector3(-134f, 0f, 4f), new Vector3(-146f, 0f, 2f), 5f, 4);
            // Each Vector4 packs one crossing as (start x, start z, end x, end z).
            Vector4[] ferry = { new Vector4(-39.9f, -107.2f, -44.9f, -120.8f), new Vector4(-97.2f, -35.4f, -110.8f, -40.3f),
                new Vector4(-89.8f, 51.2f, -102.4f, 58.4f), new Vector4(-17.9f, 101.4f, -20.4f, 115.7f),
                new Vector4(66.5f, 79.2f, 75.8f, 90.4f), new Vector4(103.5f, 0, 118f, 0) };
            for (int i = 0; i < ferry.Length; i++) LodeBridge(new Vector3(ferry[i].x, 0f, ferry[i].y),
                new Vector3(ferry[i].z, 0f, ferry[i].w), 4f, 2);
        }

        static void LodeBridge(Vector3 a, Vector3 b, float width, int style)
        {
            // The deck is lifted 0.05 m above its endpoints. Only style 2 gets the 0.3 value in
            // Deck's fifth argument.
            var mesh = LodestarArt.Deck(a + Vector3.up * 0.05f, b + Vector3.up * 0.05f, width, style, style == 2 ? 0.3f : 0f, out var mats);
            Art.MeshObject("lodeBridge", mesh, mats, Root, Vector3.zero, true).isStatic = true;
        }

        /// <summary>
        /// Hangs a vertical cliff face off every side of a walkable cell that borders open space,
        /// again batched in 16 m chunks. It then adds rim lips, city blocks from rectangular layout
        /// walls, the backdrop below the map, and the fall chains.
        /// </summary>
        static void BuildLodeEdges()
        {
            int n = Mathf.RoundToInt(World.Half * 2 / 2f);
            var rims = new Dictionary<int, MeshBuilder>();
            // Eight rock materials. The rim's sub index comes from LodeFloorAt, so cliff colour
            // follows the floor region above it.
            Material[] earth = { LodestarArt.Get(LodestarArt.Mt.RockDark), LodestarArt.Get(LodestarArt.Mt.RockRust),
                LodestarArt.Get(LodestarArt.Mt.RockGun), LodestarArt.Get(LodestarArt.Mt.RockLoam), LodestarArt.Get(LodestarArt.Mt.RockSlate), LodestarArt.Get(LodestarArt.Mt.RockViolet), LodestarArt.Get(LodestarArt.Mt.RockTeal), LodestarArt.Get(LodestarArt.Mt.RockRim) };
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                Vector3 c = new Vector3(-World.Half + (x + 0.5f) * 2f, 0, -World.Half + (z + 0.5f) * 2f);
                if (!World.Walkable(c) || LodeGate.ContainsStrip(c)) continue;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 nrm = LodeCardinal[k];
                    // A side only gets a face when the neighbouring cell is neither walkable nor a
                    // gate strip, so no face is built between floor and gate.
                    if (World.Walkable(c + nrm * 2f) || LodeGate.ContainsStrip(c + nrm * 2f)) continue;
                    int key = (x / 8) * 1000 + z / 8;
                    if (!rims.TryGetValue(key, out var mb)) rims[key] = mb = new MeshBuilder().Tex(32);
                    // The hash inputs are the same for every side of a cell, so a cell's faces
                    // share one drop depth. If Hash returns 0..1, depths span 3.8 to 10 m.
                    float drop = 3.8f + 6.2f * Art.Hash(x, z, 911);
                    // tan is nrm turned a quarter-turn in the XZ plane. l and ri are the two ends
                    // of the edge, and the quad hangs from them down by drop.
                    Vector3 outer = c + nrm, tan = new Vector3(nrm.z, 0, -nrm.x);
                    Vector3 l = outer - tan, ri = outer + tan;
                    mb.Sub(LodeFloorAt(c)).Quad(l, l + Vector3.down * drop, ri + Vector3.down * drop, ri);
                }
            }
            foreach (var kv in rims)
            {
                // As with the floor, the final earth slot is selected on every chunk before Build.
                kv.Value.Sub(earth.Length - 1);
                Art.MeshObject("lodeRim" + kv.Key, kv.Value.Build("lodeRim" + kv.Key), earth, Root, Vector3.zero, true).isStatic = true;
            }
            BuildLodeRimLips(earth);
            int cityAt = 0;
            // City blocks are only built when a layout is present.
            if (Layout != null)
                foreach (var wall in Layout.walls)
                {
                    if (wall.kind != MapLayout.Kind.Rect) continue;
                    Vector3 centerXZ = wall.pts[0];
                    var cityKit = new LodestarArt.Kit(32);
                    // CityBlock gets the longer half-extent first, and the 90° yaw when z is
                    // longer keeps the block's long axis on the wall's long side.
                    LodestarArt.CityBlock(cityKit, Mathf.Max(wall.half.x, wall.half.y),
                        Mathf.Min(wall.half.x, wall.half.y), cityAt++);
                    GameObject go = LodeKitObject("lodeCity", cityKit, centerXZ,
                        wall.half.x >= wall.half.y ? 0f : 90f, 1f, true);
                    // The collision box spans the full wall size, twice the half-extents.
                    World.AddBox(centerXZ, wall.half * 2f, 0f);
                    // Occlusion uses height 14 and the larger half-extent as radius.
                    Occlusion.Register(go, 14f, Mathf.Max(wall.half.x, wall.half.y), -1f);
                }
            if (EnvLook.On("below"))
            {
                BuildPaintedBelow(MapLayout.Wild.Void);
                // After BuildPaintedBelow, each DynRoot child named PaintedDeep or PaintedLayer
                // gets parallax at factor 0.35.
                for (int i = 0; i < DynRoot.childCount; i++)
                {
                    Transform t = DynRoot.GetChild(i);
                    if (t.name == "PaintedDeep" || t.name == "PaintedLayer") t.gameObject.AddComponent<LodeBelowParallax>().factor = 0.35f;
                }
            }
            else
            {
                var mb = new MeshBuilder();
                // Without the painted look, a single dark quad 840 m across at y = -30 fills the
                // view below the map edge.
                mb.Quad(new Vector3(-420, -30, -420), new Vector3(-420, -30, 420), new Vector3(420, -30, 420), new Vector3(420, -30, -420));
                Art.MeshObject("LodeAbyss", mb.Build("LodeAbyss"), Art.UnlitMat("white", Art.Hex("0b0f1c"), false, false, false), DynRoot, Vector3.zero, false);
            }
            BuildLodeFall();
        }

        /// <summary>
        /// Creates the container for falling fragments, with parallax and quality components. It
        /// also hangs eight iron chains off the central rim down into the depth.
        /// </summary>
        static void BuildLodeFall()
        {
            var falls = new GameObject("LodeFallFragments").transform;
            falls.SetParent(DynRoot, false);
            falls.gameObject.AddComponent<LodeBelowParallax>();
            // No fragments are made here. LodeFallFragment builds them on request into whichever
            // parent it is given.
            falls.gameObject.AddComponent<LodeFallQuality>().Init();
            LodestarArt.Kit ch = new LodestarArt.Kit(32);
            for (int i = 0; i < 8; i++)
            {
                // Chains sit every 45° starting at 35°, so 35°, 80°, … 350°.
                float a = (i * 45f + 35f) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // A chain is dropped when its anchor at 33 m falls inside a gate strip.
                if (LodeGate.ContainsStrip(dir * 33f)) continue;
                // Each chain runs from 33.2 m out at ground level to 36 m out and 25 m down.
                LodestarArt.Chain(ch.S(LodestarArt.Mt.Iron), dir * 33.2f, dir * 36f + Vector3.down * 25f, 1.15f, 0.62f, 0.18f, 0f);
            }
            LodeKitObject("lodeDeepChains", ch, Vector3.zero, 0f, 1f, false);
        }

        /// <summary>
        /// Makes fragment i for fall site i. An impostor is tried first; otherwise a procedural
        /// mesh is built and cached per index.
        /// </summary>
        internal static GameObject LodeFallFragment(int i, Transform parent)
        {
            // Site fields: x is the angle in degrees, y the horizontal radius, z the height, and w
            // is passed to Fragment. Example: (90, 50, -20, w) places at about (0, -20, 50).
            Vector4 s = LodeFallSites[i];
            float a = s.x * Mathf.Deg2Rad;
            Vector3 p = new Vector3(Mathf.Cos(a) * s.y, s.z, Mathf.Sin(a) * s.y);
            if (LodeFallImpostor.TryCreate(i, parent, p))
                return parent.GetChild(parent.childCount - 1).gameObject;
            // The cache is rebuilt when the entry is missing or its mesh has been destroyed, since
            // Unity's null check treats a destroyed mesh as null.
            if (!lodeFragments.TryGetValue(i, out LodeDecorMesh f) || !f.mesh)
            {
                var kit = new LodestarArt.Kit(32);
                // Shape variant cycles through i % 6, and the seed 200 + i keeps each site's
                // fragment repeatable.
                LodestarArt.Fragment(kit, i % 6, s.w, 200 + i);
                Material[] mats = kit.Mats();
                // Materials with abyss fog are swapped for depth-fogged copies, and the rest pass
                // through unchanged.
                for (int m = 0; m < mats.Length; m++) mats[m] = LodeDepthMaterial(mats[m]);
                f = new LodeDecorMesh { mesh = kit.Build("lodeFragment" + i), mats = mats };
                lodeFragments[i] = f;
            }
            GameObject go = Art.MeshObject("lodeFragment" + i, f.mesh, f.mats, parent, p, false);
            // Cleared so the fragment may be moved after placement, unlike the static ground
            // pieces.
            go.isStatic = false;
            return go;
        }

        /// <summary>
        /// Scatters themed props across the six zones with a fixed seed, then adds a spire row,
        /// three ribcage hulks and the filing grass.
        /// </summary>
        static void ScatterLodeOriginals()
        {
            BuildLodeTerraces();
            // The fixed seed makes the layout repeat. Yaw and scale are drawn only for accepted
            // sites, so changing any acceptance rule shifts every later draw.
            System.Random rng = new System.Random(9914);
            for (int z = 0; z < 6; z++)
            {
                // Zone 2 aims for 34 props and the others for 24. Attempts are capped at 80 per
                // target (1920 or 2720) so a crowded zone can end short.
                int target = z == 2 ? 34 : 24;
                for (int placed = 0, attempt = 0; attempt < target * 80 && placed < target; attempt++)
                {
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // The square root spreads samples evenly by area over a 29 m disc rather than
                    // bunching them at the centre.
                    float r = 29f * Mathf.Sqrt((float)rng.NextDouble());
                    Vector3 p = MapLayout.LodeZones[z] + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                    // Orchard keeps an air lane: snap rows to 6m.
                    if (z == 2) p = MapLayout.LodeZones[z] + new Vector3(Mathf.Round((p.x - MapLayout.LodeZones[z].x) / 6f) * 6f, 0, Mathf.Round((p.z - MapLayout.LodeZones[z].z) / 6f) * 6f);
                    if (!LodeScatterOpen(p, 3.3f)) continue;
                    string key;
                    float collision = 0.4f;
                    switch (z)
                    {
                        // The ternaries are tested in order, so placed 12 is a crane (checked by %
                        // 6 before % 4) and placed 8 is a capstan.
                        case 0: key = placed % 6 == 0 ? "crane" : placed % 4 == 0 ? "capstan" : placed % 3 == 0 ? "chain_coil" : "mooring_post"; break;
                        case 1: key = placed % 4 == 0 ? "dune" : placed % 3 == 0 ? "ore_" + (placed % 3) : "reef"; break;
                        // Coil trees and insulators get a wider collision of 0.55.
                        case 2: key = placed % 5 == 0 ? "insulator" : "coil_tree_" + (placed % 3); collision = 0.55f; break;
                        case 3: key = placed % 4 == 0 ? "ore_bloom" : placed % 3 == 0 ? "bell_post" : "frost_pillar_" + (placed % 3); break;
                        case 4: key = placed % 4 == 0 ? "gimbal_sculpture" : placed % 3 == 0 ? "lamp" : "plumb_shrine"; break;
                        default: key = placed % 3 == 0 ? "fin" : placed % 4 == 0 ? "reef" : "hull_plate"; break;
                    }
                    // A site counts, and is recorded for spacing, only when LodeDecor returns an
                    // object. Yaw is drawn before scale, and scale spans 0.8 to 1.15.
                    if (LodeDecor(key, p, (float)rng.NextDouble() * 360f, .8f + (float)rng.NextDouble() * .35f, collision)) { placed++; lodeDecorSites.Add(p); }
                }
            }
            for (int i = 0; i < 6; i++)
            {
                // Six spires in a row 6 m apart, sunk 0.25 m, alternating two variants, with scale
                // rising from 0.65 to 0.9.
                Vector3 p = MapLayout.LodeZones[4] + new Vector3(-24 + i * 6f, -0.25f, -22); LodeDecor("inverted_spire_" + (i % 2), p, 225f, 0.65f + i * 0.05f);
            }
            Vector3[] hulks = { new Vector3(92, 0, -38), new Vector3(111, 0, -50), new Vector3(91, 0, -63) };
            for (int h = 0; h < hulks.Length; h++)
            {
                var kit = new LodestarArt.Kit(32);
                // The first hulk gets size 9 and the others 7, with the same remaining arguments.
                LodestarArt.Ribcage(kit, h == 0 ? 9f : 7f, 8, new[] { 2, 3, 6, 7 }, new[] { 0, 1, 4, 5 });
                Occlusion.Register(LodeKitObject("lodeHulk" + h, kit, hulks[h], h == 0 ? 35f : (h == 1 ? 120f : 75f), 1f, true), 10f, 10f, -1f);
            }
            BuildLodeFilings();
        }

        /// <summary>
        /// Tests whether a scatter site is usable: walkable, unblocked, outside the safe zone, 4.5
        /// m from roads and off gate strips. All four neighbours 2 m away must be walkable, the
        /// site must lie outside every pack and machine clearing, and it must be farther than
        /// clearance from any recorded decor site.
        /// </summary>
        static bool LodeScatterOpen(Vector3 p, float clearance)
        {
            if (!World.Walkable(p) || World.Blocked(p, 1.5f) || World.InSafeZone(p) || RoadDist(p) < 4.5f || LodeGate.ContainsStrip(p)) return false;
            for (int i = 0; i < LodeCardinal.Length; i++)
                if (!World.Walkable(p + LodeCardinal[i] * 2f)) return false;
            for (int i = 0; i < LodestarSpec.PackClearings.Length; i++)
            {
                // Clearings pack centre x and z into x and z and the radius into w. Compare
                // squared to avoid a root.
                Vector4 v = LodestarSpec.PackClearings[i]; float dx = p.x - v.x, dz = p.z - v.z;
                if (dx * dx + dz * dz < v.w * v.w) return false;
            }
            for (int i = 0; i < LodestarSpec.MachineClearings.Length; i++)
            {
                Vector4 v = LodestarSpec.MachineClearings[i]; float dx = p.x - v.x, dz = p.z - v.z;
                if (dx * dx + dz * dz < v.w * v.w) return false;
            }
            for (int i = 0; i < lodeDecorSites.Count; i++)
                if ((p - lodeDecorSites[i]).sqrMagnitude < clearance * clearance) return false;
            return true;
        }

        /// <summary>
        /// Adds up to 380 short blades over a 27 m disc in zone 1, using at most 1600 attempts. The
        /// pass only runs when the grass look is on.
        /// </summary>
        static void BuildLodeFilings()
        {
            if (!EnvLook.On("grass")) return;
            System.Random rng = new System.Random(201);
            var mesh = new MeshBuilder().Tex(32);
            for (int placed = 0, attempt = 0; attempt < 1600 && placed < 380; attempt++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, r = Mathf.Sqrt((float)rng.NextDouble()) * 27f;
                // The 0.015 m lift keeps blade bases just above the floor.
                Vector3 p = MapLayout.LodeZones[1] + new Vector3(Mathf.Cos(a) * r, .015f, Mathf.Sin(a) * r);
                if (!World.Walkable(p) || World.Blocked(p, .4f) || RoadDist(p) < 3f) continue;
                // Blades are 0.18 to 0.48 m tall. lean follows the sample's angle, so each blade's
                // plane points out from the zone centre.
                float h = .18f + (float)rng.NextDouble() * .30f; Vector3 lean = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * .07f;
                // The base spans p ± lean, 0.14 m wide, and the top narrows to a fifth of that.
                mesh.Quad(p - lean, p - lean * .2f + Vector3.up * h, p + lean * .2f + Vector3.up * h, p + lean); placed++;
            }
            // One material is created on first use and reused. Sway settings are written only if
            // the shader exposes _Lean.
            if (!lodeFilingMaterial) { lodeFilingMaterial = new Material(LodestarArt.Get(LodestarArt.Mt.Fur)) { name = "LodeFilingGrass" }; if (lodeFilingMaterial.HasProperty("_Lean")) { lodeFilingMaterial.SetFloat("_Lean", .18f); lodeFilingMaterial.SetFloat("_Sway", .05f); lodeFilingMaterial.SetFloat("_SwayHeight", 2f); lodeFilingMaterial.SetFloat("_Cull", 0f); } }
            Art.MeshObject("lodeFilingGrass", mesh.Build("lodeFilingGrass"), lodeFilingMaterial, Root, Vector3.zero, false).isStatic = true;
        }

        /// <summary>
        /// Returns a fogged copy of a material for use below the map, cached per source. Sources
        /// without _AbyssFog come back unchanged.
        /// </summary>
        static Material LodeDepthMaterial(Material source)
        {
            if (!source || !source.HasProperty("_AbyssFog")) return source;
            // A cached copy that Unity has destroyed fails the m check and is rebuilt.
            if (lodeDepthMats.TryGetValue(source, out Material m) && m) return m;
            m = new Material(source) { name = source.name + "|abyss" };
            m.SetFloat("_AbyssFog", 26f); m.SetColor("_AbyssColor", Art.Hex("0b0f1c")); lodeDepthMats[source] = m; return m;
        }

        /// <summary>
        /// Places one prop by key. Authored art is tried first while fewer than 300 have been
        /// placed; otherwise a procedural mesh is built once per key and reused. Unknown keys
        /// return null before any collision, count or occluder is added.
        /// </summary>
        static GameObject LodeDecor(string key, Vector3 p, float yaw, float scale, float collision = 0)
        {
            GameObject go = LodeAuthoredCount < 300
                ? LodestarArt.Authored(key, Root, p, yaw, scale) : null;
            // Authored only counts toward the 300 cap when it returned an object. A null result
            // falls through to the procedural path.
            if (go) LodeAuthoredCount++;
            else
            {
                if (!lodeDecorMeshes.TryGetValue(key, out LodeDecorMesh d) || !d.mesh)
                {
                    var kit = new LodestarArt.Kit(32);
                    switch (key)
                    {
                        case "tent0": LodestarArt.Tent(kit, 0); break;
                        case "tent1": LodestarArt.Tent(kit, 1); break;
                        case "banner0": LodestarArt.Banner(kit, 0); break;
                        case "banner1": LodestarArt.Banner(kit, 1); break;
                        case "bollard": LodestarArt.Bollard(kit, Vector3.zero, 1.5f); break;
                        case "lamp": LodestarArt.Lamp(kit); break;
                        case "horseshoe": LodestarArt.Horseshoe(kit); break;
                        case "crates": LodestarArt.Crates(kit); break;
                        case "crane": LodestarArt.Crane(kit); break;
                        case "capstan": LodestarArt.Capstan(kit); break;
                        case "chain_coil": LodestarArt.ChainCoil(kit); break;
                        case "mooring_post": LodestarArt.MooringPost(kit); break;
                        case "reef": LodestarArt.ReefNeedle(kit, 0); break;
                        case "dune": LodestarArt.Dune(kit, 0); break;
                        case "ore_0": LodestarArt.Ore(kit, 0); break;
                        case "ore_1": LodestarArt.Ore(kit, 1); break;
                        case "ore_2": LodestarArt.Ore(kit, 2); break;
                        case "coil_tree_0": LodestarArt.CoilTree(kit, 0); break;
                        case "coil_tree_1": LodestarArt.CoilTree(kit, 1); break;
                        case "coil_tree_2": LodestarArt.CoilTree(kit, 2); break;
                        case "insulator": LodestarArt.InsulatorFence(kit, 3f); break;
                        case "ore_bloom": LodestarArt.OreBloom(kit, 0); break;
                        case "bell_post": LodestarArt.BellPost(kit, 0); break;
                        case "frost_pillar_0": LodestarArt.FrostPillar(kit, 0); break;
                        case "frost_pillar_1": LodestarArt.FrostPillar(kit, 1); break;
                        case "frost_pillar_2": LodestarArt.FrostPillar(kit, 2); break;
                        case "gimbal_sculpture": LodestarArt.GimbalSculpture(kit); break;
                        case "plumb_shrine": LodestarArt.PlumbShrine(kit); break;
                        case "hull_plate": LodestarArt.HullPlate(kit, 0); break;
                        case "fin": LodestarArt.Fin(kit); break;
                        case "great_bollard": LodestarArt.GreatBollard(kit); break;
                        case "tide_bell": LodestarArt.TideBell(kit); break;
                        case "dynamo_mill": LodestarArt.DynamoMill(kit); break;
                        case "bell_tower": LodestarArt.BellTower(kit); break;
                        case "skewered_skull": LodestarArt.SkullNeedle(kit); break;
                        default: return null;
                    }
                    d = new LodeDecorMesh { mesh = kit.Build("lodeDecor_" + key), mats = kit.Mats() };
                    lodeDecorMeshes[key] = d;
                }
                go = Place(d.mesh, d.mats, p, yaw, scale, true);
            }
            // The circle scales with the prop. Example: collision 0.55 at scale 1.1 gives radius
            // 0.605. Authored props get it too.
            if (collision > 0) World.AddCircle(p, collision * scale);
            LodeDecorCount++;
            // Props shorter than 3 m are not registered as occluders.
            LodeOccluder(go, 3f);
            return go;
        }

        /// <summary>
        /// Registers an object with Occlusion using the combined bounds of all its mesh renderers.
        /// Nothing happens when the object is missing, has no renderers, or is shorter than
        /// minHeight.
        /// </summary>
        internal static void LodeOccluder(GameObject go, float minHeight)
        {
            if (!go) return;
            MeshRenderer[] rs = go.GetComponentsInChildren<MeshRenderer>();
            if (rs.Length == 0) return;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            // Height is measured from the object's pivot to the top of its bounds, not from the
            // bounds' bottom.
            float h = b.max.y - go.transform.position.y;
            if (h < minHeight || !float.IsFinite(h)) return;
            // Radius is 80% of the larger horizontal extent, clamped to 0.8..8. Example: extents 3
            // and 12 give 9.6, clamped to 8.
            Occlusion.Register(go, h, Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) * .8f, .8f, 8f), -1f);
        }

        /// <summary>
        /// Builds the kit into one object under Root, applies yaw and uniform scale, and marks it
        /// static.
        /// </summary>
        static GameObject LodeKitObject(string name, LodestarArt.Kit kit, Vector3 p, float yaw, float scale, bool shadows)
        {
            GameObject go = Art.MeshObject(name, kit.Build(name), kit.Mats(), Root, p, shadows);
            go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            go.transform.localScale = Vector3.one * scale;
            go.isStatic = true; return go;
        }

        /// <summary>
        /// Sets up the map: name, camp safe zone, spawn, waystone, arena, biome palette and named
        /// zones. ArenaCenter set here is read later by BuildLodeLandmark, so this must run before
        /// the site builders.
        /// </summary>
        static void SetupLodestar()
        {
            World.MapName = "Lodestar Reaches";
            SetSafe(MapLayout.LodeCamp, 14f, false, "The Last Mooring");
            World.Spawn = MapLayout.LodeSpawn; World.Waystone = MapLayout.LodeWaystone;
            ArenaCenter = MapLayout.LodeArena;
            var b = new Biome();
            // Floors are prepared before the biome ground list is filled.
            PrepareLodeFloors();
            b.ground = new[] { Art.Mat("g_lode_rust"), Art.Mat("g_lode_filings"), Art.Mat("g_lode_camp"), Art.Mat("g_lode_magnetite"), Art.Mat("g_lode_hullplate"), Art.Mat("g_lode_rime") };            b.minimapBase = Art.Hex("5d5664");
            b.minimapDark = Art.Hex("2e333b");
            b.minimapPath = Art.Hex("a08a78");
            b.minimapPlaza = Art.Hex("efe3c8");
            b.minimapShore = Art.Hex("8a8ca0");
            b.minimapIce = Art.Hex("8ab8ff");
            b.minimapLake = Art.Hex("0b0f1c");
            b.minimapBorder = Art.Hex("2a1f48");
            b.treeBark = Art.Mat("metal", Art.Hex("3a4048"), default, .05f);
            b.treeLeaves = Art.Mat("metal", Art.Hex("5d6676"), default, .05f);
            b.pineLeaves = b.treeLeaves;
            b.deadBark = b.treeBark; b.rock = Art.Mat("rock", Art.Hex("6a6680"), default, .05f); b.cliff = Art.Mat("rock", Art.Hex("4c485e"), default, .05f);
            b.tuft = Art.Mat("metal", Art.Hex("b8c2d6"), default, .05f);
            // Tree generation is switched off by zero density and zero chances.
            b.treeDensity = 0; b.pineChance = 0; b.deadChance = 0;
            b.crystals = false;
            b.crystalColor = Art.Hex("b26eff");
            // B is assigned only after every biome field is set.
            b.dust = new Color(.62f, .60f, .70f, .7f);           B = b;
            Vector3[] z = MapLayout.LodeZones;
            World.Zones.Add(new Zone("The Moorings", z[0], 30, 210, 212, Art.Hex("a0522d")));
            World.Zones.Add(new Zone("The Filing Sea", z[1], 30, 212, 215, Art.Hex("b8c2d6")));
            World.Zones.Add(new Zone("The Coil Orchard", z[2], 30, 214, 217, Art.Hex("4fb08c")));
            World.Zones.Add(new Zone("The Aurora Pole", z[3], 30, 216, 219, Art.Hex("b48aff")));
            // The Hanging City uses radius 32 and the Compass Rose 34; the other zones use 30.
            World.Zones.Add(new Zone("The Hanging City", z[4], 32, 219, 222, Art.Hex("efe3c8")));
            World.Zones.Add(new Zone("The Wreckfall", z[5], 30, 221, 224, Art.Hex("7fd8ff")));
            World.Zones.Add(new Zone("The Compass Rose", ArenaCenter, 34, 225, 225, Art.Hex("ffd34a")));
        }

        static void PlanLode() { LodeGate.Plan(); }

        /// <summary>
        /// Builds the fixed landmarks in order: camp, landmark, five large props with their own
        /// collision radii, then bridges.
        /// </summary>
        static void BuildLodestarSites()
        {
            BuildLodeCamp();
            BuildLodeLandmark(MapLayout.LodeLandmark);
            LodeDecor("great_bollard", new Vector3(-66f, 0, -70f), 20f, 1f, 2.2f);
            LodeDecor("tide_bell", new Vector3(-98f, 0f, -4f), 15f, 1f, 1.8f);
            LodeDecor("dynamo_mill", new Vector3(-54f, 0f, 80f), 225f, 1f, 2.2f);
            LodeDecor("bell_tower", new Vector3(90f, 0f, 40f), 180f, 1f, 2.4f);
            LodeDecor("skewered_skull", new Vector3(106f, 0f, -52f), 200f, 1f, 2f);
            BuildLodeFixedBridges();
        }

        /// <summary>
        /// Stores c in Landmark and places the landmark art at ArenaCenter.
        /// </summary>
        static void BuildLodeLandmark(Vector3 c)
        {
            Landmark = c;
            LodeDecor("env_landmark_lodestar", ArenaCenter, 0, 1f);
        }
    }
}
