/*
 * Builds the per-map colossus boss, resets it between fights and scales its life, armor and
 * damage. Build picks a name, element, base level, accent and core colors and two materials from
 * the map (four maps hand this to Setup helpers), then assembles a rig of visual, lift, body,
 * head, arms and fists. The rig is made of outlined blob and prism meshes, glowing accent parts,
 * floating stones and five orbiters, and the renderer cache is refilled after each optional dress.
 * ResetBoss returns the shared state to Dormant and calls Retune with TopLevel, which sets life
 * and armor from the zones and the strongest local rare. Lethal converts an incoming boss hit into
 * a share of the player's own life pool, and MakeHit adds the element's slow or burn.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen {
    /// <summary>One per biome map: the colossus boss.
    /// Multiplayer is authoritative: the brain runs on one client; everyone else
    /// plays synced actions.</summary>
    public partial class Boss : Unit {
        /// <summary>
        /// Runs once per boss and fills the fields that other methods depend on: lift, body, head,
        /// core, coreRing, coreMat, armL, armR and the orbiters list. ResetBoss and SetCore use
        /// lift, core and coreMat directly, so they must not be called before this method.
        /// </summary>
        void Build(MapId map) {
            VisualBiome14 = map;
            I = this; team = Team.Enemy; isBoss = true;
            radius = 1.7f; height = 5f;
            Material skin_, detail;
            // skin_ and detail are declared without a value, so every branch must assign both
            // before the meshes below use them. The four Setup helpers take them as out
            // parameters, which also forces assignment. Any map not listed falls to the default at
            // base level 10.
            switch (map) {
                case MapId.Frostfang:
                    displayName = "Rime Colossus"; element = Element.Frost; baseLevel = 15;
                    accent = Art.Hex("8fe0ff"); coreColor = Art.Hex("bff0ff");
                    skin_ = Art.Mat("frostrock", Art.Hex("e8f0fa")); detail = Art.Mat("ice", Color.white, new Color(0.3f, 0.6f, 0.9f)); break;
                case MapId.Emberfall:
                    displayName = "Infernal Colossus"; element = Element.Fire; baseLevel = 22;
                    accent = Art.Hex("ff6a1a"); coreColor = Art.Hex("ffb060");
                    skin_ = Art.Mat("obsidian", Color.white, new Color(0.6f, 0.15f, 0.03f)); detail = Art.Mat("obsidian", Art.Hex("8a7080"), new Color(0.4f, 0.1f, 0.02f)); break;
                case MapId.SunkenMire:
                    displayName = "Bog Colossus"; element = Element.Poison; baseLevel = 30;
                    accent = Art.Hex("8aff6a"); coreColor = Art.Hex("d0ff8a");
                    skin_ = Art.Mat("rock", Art.Hex("7a8a6a")); detail = Art.Mat("dirt", Art.Hex("4a4030"), new Color(0.05f, 0.2f, 0.03f)); break;
                case MapId.StarfallWastes:
                    displayName = "Starborn Colossus"; element = Element.Fire; baseLevel = 38;
                    accent = Art.Hex("ffd06a"); coreColor = Art.Hex("fff0b0");
                    skin_ = Art.Mat("ice", Art.Hex("c8b0f0"), new Color(0.3f, 0.2f, 0.5f)); detail = Art.Mat("obsidian", Art.Hex("4a3a6a"), new Color(0.6f, 0.4f, 0.1f)); break;
                case MapId.GloomrootHollow:
                    displayName = "Mycelial Colossus"; element = Element.Poison; baseLevel = 44;
                    accent = Art.Hex("6affe0"); coreColor = Art.Hex("b0fff0");
                    skin_ = Art.Mat("wood", Art.Hex("6a5a4a")); detail = Art.Mat("dirt", Art.Hex("2a3a3a"), new Color(0.05f, 0.4f, 0.3f)); break;
                case MapId.StormspireHeights:
                    displayName = "Tempest Colossus"; element = Element.Frost; baseLevel = 50;
                    accent = Art.Hex("8fd8ff"); coreColor = Art.Hex("e0f4ff");
                    skin_ = Art.Mat("rock", Art.Hex("6a7088")); detail = Art.Mat("rock", Art.Hex("3a4058"), new Color(0.2f, 0.4f, 0.9f)); break;
                case MapId.ShatteredRift:
                    displayName = "Void Colossus"; element = Element.Arcane; baseLevel = 60;
                    accent = Art.Hex("ff6aff"); coreColor = Art.Hex("ffd0ff");
                    skin_ = Art.Mat("obsidian", Art.Hex("3a2a5a"), new Color(0.4f, 0.1f, 0.6f)); detail = Art.Mat("ice", Art.Hex("6a4ab0"), new Color(0.8f, 0.2f, 1f)); break;
                case MapId.Mirrormere: SetupTwofold(out skin_, out detail); break;
                case MapId.Amberhold: SetupAmberHeart(out skin_, out detail); break;
                case MapId.LodestarReaches: SetupMeridian(out skin_, out detail); break;
                case MapId.Elysium: SetupHalcyon(out skin_, out detail); break;
                case MapId.FallenHeaven:
                    displayName = "The Godcorpse Colossus"; element = Element.Arcane; baseLevel = 180;
                    accent = Art.Hex("ffe08a"); coreColor = Art.Hex("fff4d0");
                    skin_ = Art.Mat("rock", Art.Hex("f0e8dc")); detail = Art.Mat("metal", Art.Hex("d8b860"), new Color(1.6f, 1.3f, 0.5f)); break;
                case MapId.WyrmspinePeaks:
                    displayName = "The Wyrmbone Colossus"; element = Element.Fire; baseLevel = 170;
                    accent = Art.Hex("ff5a1a"); coreColor = Art.Hex("ffd08a");
                    skin_ = Art.Mat("rock", Art.Hex("e8dcc0")); detail = Art.Mat("rock", Art.Hex("5a5a62"), new Color(1.4f, 0.4f, 0.08f)); break;
                case MapId.HellforgeBastion:
                    displayName = "The Furnace Colossus"; element = Element.Fire; baseLevel = 160;
                    accent = Art.Hex("ff7a2a"); coreColor = Art.Hex("ffd34a");
                    skin_ = Art.Mat("metal", Art.Hex("3a3438")); detail = Art.Mat("obsidian", Art.Hex("2a2024"), new Color(1.6f, 0.5f, 0.06f)); break;
                case MapId.SandsOfAeon:
                    displayName = "The Colossus of Hours"; element = Element.Arcane; baseLevel = 150;
                    accent = Art.Hex("ffe08a"); coreColor = Art.Hex("8ff3ff");
                    skin_ = Art.Mat("rock", Art.Hex("d8c08a")); detail = Art.Mat("metal", Art.Hex("b89a50"), new Color(0.6f, 0.5f, 0.15f)); break;
                case MapId.MidnightCarnival:
                    displayName = "The Ringmaster Colossus"; element = Element.Arcane; baseLevel = 140;
                    accent = Art.Hex("d86aff"); coreColor = Art.Hex("ffd34a");
                    skin_ = Art.Mat("wood", Art.Hex("8a2a3a")); detail = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.8f, 0.3f, 1f)); break;
                case MapId.ThornheartJungle:
                    displayName = "The Verdant Colossus"; element = Element.Poison; baseLevel = 130;
                    accent = Art.Hex("8aff6a"); coreColor = Art.Hex("ff8ae0");
                    skin_ = Art.Mat("bark", Art.Hex("4a3a24")); detail = Art.Mat("leaves", Art.Hex("2a7a3a"), new Color(0.3f, 0.6f, 0.2f)); break;
                case MapId.StarweaveObservatory:
                    displayName = "The Celestial Colossus"; element = Element.Arcane; baseLevel = 120;
                    accent = Art.Hex("b8a8ff"); coreColor = Art.Hex("ffe08a");
                    skin_ = Art.Mat("rock", Art.Hex("3a3a6a")); detail = Art.Mat("metal", Art.Hex("b89a50"), new Color(0.6f, 0.45f, 0.1f)); break;
                case MapId.TidewreckShoals:
                    displayName = "The Drowned Colossus"; element = Element.Water; baseLevel = 110;
                    accent = Art.Hex("3ad8e8"); coreColor = Art.Hex("bff8ff");
                    skin_ = Art.Mat("rock", Art.Hex("6a8a8a")); detail = Art.Mat("rock", Art.Hex("2a4a5a"), new Color(0.05f, 0.45f, 0.55f)); break;
                case MapId.SleepingGiants:
                    displayName = "The Elder Colossus"; element = Element.Physical; baseLevel = 100;
                    accent = Art.Hex("ffb04a"); coreColor = Art.Hex("ffe0a0");
                    skin_ = Art.Mat("rock", Art.Hex("9a9488")); detail = Art.Mat("rock", Art.Hex("5a5048"), new Color(0.5f, 0.25f, 0.04f)); break;
                case MapId.HollowcrownNecropolis:
                    displayName = "The Hollow Colossus"; element = Element.Frost; baseLevel = 90;
                    accent = Art.Hex("5ff0e0"); coreColor = Art.Hex("bffff8");
                    skin_ = Art.Mat("rock", Art.Hex("d8d4c8")); detail = Art.Mat("metal", Art.Hex("2a3038"), new Color(0.05f, 0.5f, 0.45f)); break;
                case MapId.PetalfallShrines:
                    displayName = "The Blossom Colossus"; element = Element.Arcane; baseLevel = 80;
                    accent = Art.Hex("ff9ac8"); coreColor = Art.Hex("ffe0ec");
                    skin_ = Art.Mat("rock", Art.Hex("8a8a90")); detail = Art.Mat("wood", Art.Hex("d8403a"), new Color(0.5f, 0.1f, 0.1f)); break;
                case MapId.AurumSanctum:
                    displayName = "The Sun King's Colossus"; element = Element.Fire; baseLevel = 70;
                    accent = Art.Hex("ffd34a"); coreColor = Art.Hex("fff4c0");
                    skin_ = Art.Mat("plaster", Art.Hex("e6decc")); detail = Art.Mat("metal", Art.Hex("e8b84a"), new Color(0.6f, 0.42f, 0.1f)); break;
                default:
                    displayName = "Ancient Colossus"; element = Element.Arcane; baseLevel = 10;
                    accent = Art.Hex("b48cff"); coreColor = Art.Hex("ffb060");
                    skin_ = Art.Mat("rock", Art.Hex("a49cb8")); detail = Art.Mat("rock", Art.Hex("6a6280")); break;
            }
            // This is only the starting level; Retune in ResetBoss can raise it to the highest
            // nearby zone level.
            level = baseLevel;
            // Every mesh hangs below this Visual child through lift and body, and PixelSnap is
            // anchored to the boss transform itself.
            var v = new GameObject("Visual"); v.transform.SetParent(transform, false);
            v.AddComponent<PixelSnap>().anchor = transform;
            visual = v.transform;
            // lift sits between visual and body, so moving or tilting it carries the whole body
            // and also the orbiters, which are parented to lift directly. ResetBoss lowers it by
            // 1.2 and tips it 20 degrees.
            lift = HumanoidRig.Pivot("lift", visual, Vector3.zero);
            // The emission is the accent times 2.6 per channel, so a channel at 0.5 glows at 1.3,
            // above the usual 0..1 range.
            var acc = Art.Mat("white", accent, new Color(accent.r * 2.6f, accent.g * 2.6f, accent.b * 2.6f));
            // new Material makes a private copy, so SetCore can recolor the core without changing
            // other users of the same Art material. The emission weights red by 3, green by 1.6
            // and blue by 0.8, and ResetBoss restores the core with the same formula.
            coreMat = new Material(Art.Mat("white", coreColor, new Color(coreColor.r * 3f, coreColor.g * 1.6f, coreColor.b * 0.8f)));
            // Stony colossus of blocks and slabs.
            body = HumanoidRig.Pivot("body", lift, new Vector3(0, 2.2f, 0));
            {
                var tm = new MeshBuilder().Tex(32);
                tm.Blob(new Vector3(0, 0.6f, 0), new Vector3(1.7f, 1.5f, 1.2f), 501, 0.15f, true);
                // 0.06f / 0.8f is an outline width of 0.075, used for every large body mesh;
                // smaller shards and stones use 0.04 or 0.05.
                Art.AddOutline(Art.MeshObject("torso", tm.Build("bossTorso"), skin_, body), 0.06f / 0.8f);
            }
            {
                var hm = new MeshBuilder().Tex(32);
                hm.Blob(new Vector3(0, -0.5f, 0), new Vector3(1.2f, 0.8f, 0.9f), 502, 0.2f, false);
                Art.AddOutline(Art.MeshObject("hips", hm.Build("bossHips"), detail, body), 0.06f / 0.8f);
            }
            // Elemental core in the chest — emissive + light.
            {
                var cm = new MeshBuilder();
                cm.Blob(Vector3.zero, new Vector3(0.45f, 0.6f, 0.45f), 9, 0.1f, false);
                core = Art.MeshObject("core", cm.Build("core"), coreMat, body, new Vector3(0, 0.7f, 1.05f), false).transform;
                coreRing = Art.MeshObject("coreRing", AuraFx.RingMesh(10, 0.78f, 0.07f), acc, body,
                    new Vector3(0, 0.7f, 1.12f), false).transform;
                // The ring mesh is turned 90 degrees about X from the orientation it was built in.
                coreRing.localRotation = Quaternion.Euler(90, 0, 0);
            }
            // Glowing seams in the stone body.
            HumanoidRig.Part(body, new Vector3(-0.9f, 0.9f, 0.85f), new Vector3(0.12f, 0.8f, 0.1f), acc);
            // Two upright seams, mirrored at x = -0.9 and 0.9.
            HumanoidRig.Part(body, new Vector3(0.9f, 0.9f, 0.85f), new Vector3(0.12f, 0.8f, 0.1f), acc);
            // side2 takes only -1 and 1. Each rotation's sign flips with it, so the upper seams
            // tilt +28 or -28 degrees and the lower ones the opposite 22 degrees.
            for (int side2 = -1; side2 <= 1; side2 += 2) {
                HumanoidRig.Part(body, new Vector3(side2 * 0.55f, 1.55f, 0.72f), new Vector3(0.5f, 0.09f, 0.08f), acc)
                    .transform.localRotation = Quaternion.Euler(0, 0, side2 * 28f);
                HumanoidRig.Part(body, new Vector3(side2 * 0.6f, -0.05f, 0.88f), new Vector3(0.45f, 0.08f, 0.08f), acc)
                    .transform.localRotation = Quaternion.Euler(0, 0, side2 * -22f);
            }
            // Only frost bosses get the five back spikes. They sit at x = -1, -0.5, 0, 0.5, 1 and
            // roll by (i - 2) * 15, giving -30 to 30 degrees.
            if (element == Element.Frost) for (int i = 0; i < 5; i++) {
                var ispm = new MeshBuilder(); ispm.Prism(Vector3.zero, 0.25f, 0f, 1.2f, 4, 0, true);
                var sp = Art.MeshObject("iceSpike", ispm.Build("bspike"), detail, body, new Vector3(-1f + i * 0.5f, 1.8f, -0.3f), false).transform;
                sp.localRotation = Quaternion.Euler(-20, 0, (i - 2) * 15);
            }
            // Small head with glowing eyes and a floating shard crown.
            head = HumanoidRig.Pivot("head", body, new Vector3(0, 2, 0.2f));
            {
                var hdm = new MeshBuilder().Tex(32);
                hdm.Blob(Vector3.zero, new Vector3(0.7f, 0.55f, 0.65f), 503, 0.18f, false);
                Art.AddOutline(Art.MeshObject("headMesh", hdm.Build("bossHead"), skin_, head), 0.06f / 0.8f);
            }
            // The eye base color is the same for every map; only the emission follows the accent,
            // at three times its value.
            var eye = Art.Mat("white", Art.Hex("ffe0a0"), new Color(accent.r * 3f, accent.g * 3f, accent.b * 3f));
            HumanoidRig.Part(head, new Vector3(-0.25f, 0.05f, 0.58f), new Vector3(0.2f, 0.1f, 0.06f), eye);
            HumanoidRig.Part(head, new Vector3(0.25f, 0.05f, 0.58f), new Vector3(0.2f, 0.1f, 0.06f), eye);
            // Of the three crown shards, the middle one (i == 1) is wider (0.2 against 0.15) and
            // taller (0.75 against 0.55), and it is offset 0.15 higher.
            for (int i = 0; i < 3; i++) {
                var t = HumanoidRig.Pivot("crownShard", head);
                var cpm = new MeshBuilder().Tex(32);
                cpm.Prism(Vector3.zero, i == 1 ? 0.2f : 0.15f, 0f, i == 1 ? 0.75f : 0.55f, 4, 0, true);
                Art.AddOutline(Art.MeshObject("shard", cpm.Build("bossShard"), detail, t, Vector3.zero, false), 0.04f);
                // The shard pivot is created at the head origin, and its offset goes to AddFloater
                // instead. x = (i - 1) * 0.5 gives -0.5, 0 and 0.5.
                AddFloater(t, new Vector3((i - 1) * 0.5f, 0.85f + (i == 1 ? 0.15f : 0), -0.05f), i * 2.1f, 20 + i * 8f, 0.1f);
            }
            // Arms ending in colossal stone fists, with floating shoulder stones.
            for (int side = -1; side <= 1; side += 2) {
                // Side -1 gives the left arm at x = -1.9 and side 1 the right at x = 1.9. The side
                // value also shifts the blob numbers below, so the two arms and fists differ.
                var arm = HumanoidRig.Pivot(side < 0 ? "armL" : "armR", body, new Vector3(side * 1.9f, 1.3f, 0));
                {
                    var am = new MeshBuilder().Tex(32);
                    am.Blob(new Vector3(0, -0.6f, 0), new Vector3(0.55f, 0.85f, 0.55f), 510 + side, 0.2f, false);
                    Art.AddOutline(Art.MeshObject("armMesh", am.Build("bossArm"), skin_, arm), 0.06f / 0.8f);
                }
                var fist = HumanoidRig.Pivot("fist", arm, new Vector3(0, -2.05f, 0.1f));
                {
                    var fm = new MeshBuilder().Tex(32);
                    fm.Blob(Vector3.zero, new Vector3(0.95f, 0.82f, 0.95f), 520 + side, 0.22f, true);
                    Art.AddOutline(Art.MeshObject("fistMesh", fm.Build("bossFist"), skin_, fist), 0.06f / 0.8f);
                }
                HumanoidRig.Part(fist, new Vector3(0, 0.1f, 0.85f), new Vector3(0.5f, 0.12f, 0.1f), acc);
                // The band is parented to the arm, not the fist, so anything that moves only the
                // fist leaves the band in place.
                Art.MeshObject("fistBand", AuraFx.RingMesh(8, 0.55f, 0.06f), acc, arm, new Vector3(0, -1.5f, 0.05f), false);
                AddFloater(fist, new Vector3(0, -2.05f, 0.1f), side * 1.3f, 0f, 0.07f);

                var shoulder = HumanoidRig.Pivot("shoulderStone", body);
                {
                    var cam = new MeshBuilder().Tex(32);
                    cam.Blob(Vector3.zero, new Vector3(0.62f, 0.42f, 0.6f), 540 + side, 0.22f, false);
                    Art.AddOutline(Art.MeshObject("capMesh", cam.Build("bossCap"), detail, shoulder), 0.06f / 0.8f);
                }
                AddFloater(shoulder, new Vector3(side * 2.05f, 2.15f, -0.05f), side * 0.8f, 12, 0.1f);
                // The arm pivots are kept in fields so other code can pose them after the build.
                if (side < 0) armL = arm; else armR = arm;
            }
            // Floating stones below instead of legs.
            for (int i = 0; i < 3; i++) {
                // With i % 2, the middle of the three under stones is smaller (0.26 against 0.34),
                // lower (-1.65 against -1.4) and 0.3 further back, while the outer two sit at x =
                // -0.75 and 0.75.
                var root = HumanoidRig.Pivot("underStone", body);
                {
                    var rm = new MeshBuilder().Tex(32);
                    rm.Blob(Vector3.zero, Vector3.one * (0.34f - (i % 2) * 0.08f), 560 + i, 0.25f, false);
                    Art.AddOutline(Art.MeshObject("underMesh", rm.Build("bossUnder"), detail, root), 0.05f);
                }
                AddFloater(root, new Vector3((i - 1) * 0.75f, -1.4f - (i % 2) * 0.25f, (i % 2) * 0.3f), i * 1.7f, 25 + i * 12f, 0.12f);
            }
            // Five crystals orbit the colossus during the fight.
            for (int i = 0; i < 5; i++) {
                // Sizes come from (i % 4) * 0.06: i = 0..4 gives 0.30, 0.36, 0.42, 0.48 and 0.30
                // again.
                var orbm = new MeshBuilder().Tex(32);
                orbm.Blob(Vector3.zero, Vector3.one * (0.3f + (i % 4) * 0.06f), 530 + i, 0.25f, false);
                // Orbiters hang from lift rather than body, so they follow lift but not the body's
                // own pose.
                var go = Art.MeshObject("orbiter", orbm.Build("orb"), detail, lift, Vector3.zero);
                Art.AddOutline(go, 0.05f);
                // The accent band scales with its orbiter. For i = 0 it is 0.75 * 0.3 * 2.4 = 0.54
                // long.
                HumanoidRig.Part(go.transform, Vector3.zero, new Vector3(0.75f, 0.06f, 0.06f) * (0.3f + (i % 4) * 0.06f) * 2.4f, acc);
                orbiters.Add(go.transform);
            }
            // Core light
            var lg = new GameObject("coreLight"); lg.transform.SetParent(core, false);
            // SetCore finds this light with GetComponentInChildren on core to recolor it, so it
            // must stay under core.
            var col = lg.AddComponent<Light>(); col.type = LightType.Point; col.color = coreColor;
            col.range = 9f; col.intensity = 2.5f;
            // The cache is filled after the base rig. Each dress below adds renderers, so the
            // cache is filled again after it.
            CacheRenderers();
            if (twofold) {
                DressTwofold();
                CacheRenderers();
                BuildReflection();              // after the dress, so the echo copies its final look
            }
            if (amberHeart) {
                DressAmber();
                CacheRenderers();
            }
            if (meridian) {
                DressMeridian();
                CacheRenderers();
            }
        }

        /// <summary>
        /// Puts the boss back into its pre-fight pose and state. Life, level and armor are
        /// recomputed for the current zones, and any map-specific sealing or reset runs last.
        /// </summary>
        void ResetBoss() {
            SharedLootObserved = false;
            // Tear down the arena debris.
            foreach (var r in rubble) if (r) Destroy(r);
            rubble.Clear();
            // Tell the server only when this client ran a live fight.
            if (Shared && RunsHere && st != S.Dormant && st != S.Dead) Net.BossReset();
            // Clears the network ownership and targeting fields so the next fight starts with no
            // owner or claim.
            netOwner = ""; claimSent = false; netAt = -1f; netHeardU = -1f; targetId = "";
            ownerGoneT = 0f; awayT = 0f; aimSet = false;
            // Retune also refills hp, so a reset always gives full life at the current top level.
            st = S.Dormant; phase = 1; busy = false; Retune(TopLevel());
            dead = false; invuln = 0;
            // Spawn spot is 2 in front of the arena center, shifted 6.5 to the left when twofold
            // is set, and facing 180 degrees.
            transform.position = center + new Vector3(twofold ? -6.5f : 0f, 0, 2f);
            transform.rotation = Quaternion.Euler(0, 180, 0);
            // StopAllCoroutines stops every coroutine started on this component, so any running
            // sequence is cut off mid-way.
            ClearShards(); StopAllCoroutines(); staggers = 0;
            // Restores the core to the same colors Build gave it, then drops and tilts lift into
            // the dormant pose.
            SetCore(coreColor, new Color(coreColor.r * 3f, coreColor.g * 1.6f, coreColor.b * 0.8f)); lift.localPosition = new Vector3(0, -1.2f, 0);
            lift.localRotation = Quaternion.Euler(20, 0, 0);
            if (amberHeart) SealAmber();
            if (meridian) MeridianReset();
            if (halcyon) HalcyonReset();
        }

        // Base life scaled by the typical hero hit at his level, padded for later tiers.
        static float MaxLife(int lvl) {
            // Levels below 10 count as 10. pLate grows from 1 at level 10 to 1.5 at 130 and above.
            // pVoltage grows from 1.25 at 10 to 1.8 at 150 and above. At level 10 the hero-hit
            // ratio is 1, so life is 16000 * 1 * 1.25 = 20000. At level 70, pLate is 1.25,
            // pVoltage is about 1.486, and these multiply the hero-hit ratio.
            float t = Mathf.Max(10, lvl);
            float pLate = 1f + 0.5f * Mathf.Clamp01((t - 10f) / 120f);
            float pVoltage = 1.25f + 0.55f * Mathf.Clamp01((t - 10f) / 140f);
            return 16000f * Enemy.TypicalHeroHit(t) / Enemy.TypicalHeroHit(10f) * pLate * pVoltage;
        }

        /// <summary>
        /// Starts at baseLevel and rises to two above the highest zone maximum. For example, base
        /// 15 with zones capped at 20 gives 22. Null zones are skipped, and on Elysium any zone
        /// whose center is in a dungeon is ignored.
        /// </summary>
        int TopLevel() {
            int t = baseLevel;
            foreach (var z in World.Zones) if (z != null
                && !(World.Map == MapId.Elysium && WorldGen.InDungeon(z.center))) t = Mathf.Max(t, z.maxLvl + 2);
            return t;
        }

        void Retune(int lvl) {
            // The level is clamped to 1..240, or 1..250 on Elysium.
            level = Mathf.Clamp(lvl, 1, World.Map == MapId.Elysium ? 250 : 240);
            float rareHp = 0f;
            float rareDmg = 0f;
            // Scans every rare except None. Only rares on the current map with a positive damage
            // multiplier count, and it keeps the largest life and the largest damage among them.
            foreach (RareId k in Enum.GetValues(typeof(RareId))) {
                if (k == RareId.None) continue;
                RareDef rd = Enemy.Rare(k);
                if (rd.map != World.Map || rd.dmgMul <= 0f) continue;
                EnemyDef ed = Enemy.Def(rd.kind);
                rareHp = Mathf.Max(rareHp, ed.hp * rd.hpMul * Enemy.LifeScale(level));
                rareDmg = Mathf.Max(rareDmg, ed.dmg * rd.dmgMul);
            }
            // The result is the larger of MaxLife and 2.5 times the strongest rare's life, then
            // doubled. MaxLife 20000 and a rare of 10000 give max(20000, 25000) * 2 = 50000.
            maxHp = Mathf.Max(MaxLife(level), rareHp * 2.5f) * 2f;
            hp = maxHp;
            // Armor rises by 2 per level: level 15 gives 50.
            armor = 20 + level * 2;
            // With no qualifying rare this is 0, and DmgMul then falls back to its fixed floor of
            // 1.25 / DamageScale(10).
            rareDmgFloor = rareDmg * 1.5f / HeaviestBlow;
        }

        // Rescales a boss blow against a player: it lands as a fraction of the player's
        // own pool (0.5–0.85, more in phase 3), reduced by armor and damage taken.
        // DoTs take 2.5% of the pool; the Lodestar fight only caps the hit.
        public void Lethal(ref Hit h, Player pl) {
            // Meridian hits keep their own amount up to the cap, and DoTs get a flat 2.5% of the
            // player's pool. Both return before any of the scaling below.
            if (meridian) { h.amount = Mathf.Min(h.amount, LodeHeroHitCap); return; }
            if (h.isDot) { h.amount = pl.maxHp * 0.025f; return; }
            // DmgMul already folds in phase, level, map tier and the rare floor. Dividing it out
            // leaves the blow's base size, and the 0.0001 floor guards against division by zero.
            float raw = h.amount / Mathf.Max(0.0001f, DmgMul); // undo his own damage scale
            // The share is 0.55 * raw / 56, at least 0.5, raised by 12% in phase 3, then clamped
            // to 0.5..0.85. raw 56 gives 0.55; raw 112 gives 1.1, which clamps to 0.85.
            float hitstuff = Mathf.Clamp(Mathf.Max(0.5f, 0.55f * raw / 56f)
                * (phase == 3 ? 1.12f : 1f), 0.5f, 0.85f);
            // The halcyon share replaces the computed one whenever it is positive, clamped to
            // 0.05..0.85.
            if (halcyon && halShare > 0f) hitstuff = Mathf.Clamp(halShare, 0.05f, 0.85f);
            // defWith is the part of a hit that armor lets through: armor 120 gives 0.5, and no
            // armor gives 1.
            float defWith = pl.armor > 0f ? 1f - pl.armor / (pl.armor + 120f) : 1f;
            float denom = Mathf.Max(0.01f, defWith * Mathf.Max(0.05f, pl.damageTakenMul));
            // Dividing by denom raises the amount to offset the player's armor and damage-taken
            // multiplier. With armor 120, multiplier 1 and share 0.6, a 1000-life player gets 0.6
            // * 1000 / 0.5 = 1200. The 0.01 and 0.05 floors keep the divisor from reaching zero.
            h.amount = hitstuff * pl.maxHp / denom;
            if (h.burnDps > 0f) // his burn is bounded too
                h.burnDps = pl.maxHp * 0.05f / Mathf.Max(0.05f, pl.damageTakenMul);
        }

        /// <summary>
        /// _BaseColor and _EmissionColor are the color and emission properties used by Unity's URP
        /// Lit material. The light is recolored only if one is found under core.
        /// </summary>
        void SetCore(Color c, Color em) {
            coreMat.SetColor("_BaseColor", c); coreMat.SetColor("_EmissionColor", em);
            var l = core.GetComponentInChildren<Light>(); if (l) l.color = c;
        }
        // Damage scale: phase, level, map tier and the strongest local rare.
        float DmgMul =>
            (phase == 3 ? 1.25f : 1f) * Enemy.DamageScale(level)
            * Enemy.TierDmg(World.Map)
            * Mathf.Max(1.25f / Enemy.DamageScale(10), rareDmgFloor) * 2f;
        /// <summary>
        /// Phase 2 uses 0.9 and phase 3 uses 0.8; any other phase uses 1.
        /// </summary>
        float Speed => phase == 3 ? 0.8f : phase == 2 ? 0.9f : 1f;

        // The telegraph every boss swing shares.
        Color TgCol => element == Element.Frost ? Telegraph.FrostColor
            : element == Element.Fire ? Telegraph.EnemyColor : Telegraph.BossColor;

        /// <summary>
        /// Every boss hit carries the boss's element. Frost adds a 40% slow for 2 seconds, and fire
        /// adds a 3-second burn at 12% of the amount, so 100 damage burns at 12. Lethal may later
        /// replace that burn value.
        /// </summary>
        Hit MakeHit(float amount, Vector3 dir, float knock, bool unblockable = false, float hitstop = 0f) {
            var h = new Hit { amount = amount, source = this, dir = dir, knock = knock,
                unblockable = unblockable, hitstop = hitstop, element = element };
            if (element == Element.Frost) { h.slow = 0.4f; h.slowDur = 2f; }
            if (element == Element.Fire) { h.burnDps = amount * 0.12f; h.burnDur = 3f; }
            return h;
        }

    } // class Boss
} // namespace Jalsafen
