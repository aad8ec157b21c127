/*
 * Builds and drives the Halcyon boss encounter as part of the Boss partial class. HalBuildArena
 * runs HalBuildMeshes first, so the shared static meshes and materials exist before any prop or
 * effect uses them. It then lays out braziers, dome pieces and anchor stakes under one hidden
 * arena root. At fight time HalcyonChoose picks an attack id from the phase, the timers and
 * whether the target stands in shadow, and HalcyonStartAttack turns that id into a coroutine.
 * HalcyonDamage filters and scales incoming hits, counts shutter hits and can stop a hit entirely.
 * The helpers at the end keep one strike size, and restore halShare after each hit so strikes that
 * come inside one another leave it intact.
 */
using System.Collections;
using UnityEngine;
namespace Jalsafen
{
    public partial class Boss
    {
        //  Build

        void HalBuildArena()
        {
            // One root holds every arena object, so hiding or clearing the arena covers them all;
            // the ticker gets a back-reference to this boss.
            halArena = new GameObject("HalcyonArena").transform;
            if (WorldGen.DynRoot) halArena.SetParent(WorldGen.DynRoot);
            halArena.position = center;
            halArena.gameObject.AddComponent<HalcyonTicker>().boss = this;
            // Must run before the loops below, which read halBrazierMesh, halFlameMesh,
            // halPourMesh and the other cached meshes and materials.
            HalBuildMeshes();

            // The four offering braziers stand 90 degrees apart around the arena, starting
            // from the gate's bearing.
            float gateBase = Mathf.Atan2(MapLayout.ElyGate.x - center.x, MapLayout.ElyGate.z - center.z) * Mathf.Rad2Deg;
            for (int i = 0; i < 4; i++)
            {
                float gateAng = (gateBase + 90f * i) * Mathf.Deg2Rad;
                Vector3 raw = center + new Vector3(Mathf.Sin(gateAng), 0f, Mathf.Cos(gateAng)) * 26f;
                // The raw point 26 units out is moved to the nearest walkable spot, and y is
                // flattened so the brazier rests on ground level.
                Vector3 at = World.NearestWalkable(raw, 60);
                at.y = 0f;
                halBrazierPos[i] = at;
                GameObject go = new GameObject("Offering Brazier");
                go.transform.SetParent(halArena, true);
                go.transform.position = at;
                HalcyonProp prop = go.AddComponent<HalcyonProp>();
                prop.boss = this; prop.kind = 0; prop.index = i; prop.team = Team.Enemy;
                // The 1e9 health and the prop flag mark the brazier as a fixed target rather than
                // a killable enemy.
                prop.isProp = true; prop.level = 250; prop.maxHp = prop.hp = 1e9f; prop.radius = 0.75f; prop.height = 1.5f;
                prop.displayName = "Offering Brazier";
                GameObject visual = new GameObject("Visual");
                visual.transform.SetParent(go.transform, false);
                prop.visual = visual.transform;
                // The three material names line up with the three submeshes (0, 1, 2) that
                // HalBuildMeshes gives the brazier mesh.
                Material[] stone = ElysiumArt.Set(ElysiumArt.Day, "marble", "gold", "inlay");
                Material[] stoneNight = ElysiumArt.Set(ElysiumArt.Night, "marble", "gold", "inlay");
                GameObject bowl = Art.MeshObject("brazier", halBrazierMesh, stone, visual.transform, Vector3.zero);
                Art.AddOutline(bowl);
                MeshRenderer bowlMr = bowl.GetComponent<MeshRenderer>();
                if (bowlMr) ElyWorld.Face(bowlMr, stone, stoneNight, at);
                // The flame uses the day material here and starts inactive; halFlameRends keeps
                // its renderer so the material can be swapped later.
                GameObject flame = Art.MeshObject("flame", halFlameMesh, halFlameDay, visual.transform, new Vector3(0f, 1.15f, 0f), false);
                halFlames[i] = flame.transform;
                halFlameRends[i] = flame.GetComponent<Renderer>();
                flame.SetActive(false);
                // Pour rings are parented to the arena root, not to the brazier, and lifted 0.05
                // so they do not z-fight with the ground.
                GameObject ring = Art.MeshObject("pourRing", halPourMesh, halPourMat, halArena, Vector3.zero, false);
                ring.transform.position = at + Vector3.up * 0.05f;
                ring.SetActive(false);
                halPourRings[i] = ring;
                World.AddCircle(at, 0.55f);
                halBraziers[i] = prop;
            }

            // Rim and base each get a separate material from HalFxAdd, so the two can be tinted or
            // faded on their own.
            halShellMat = HalFxShell();
            halRimMat = HalFxAdd(null);
            halBaseMat = HalFxAdd(null);
            halJudgeMat = HalFxAdd(halJudgeTex);
            // Erode 1 with violet at alpha 0.9 sets the judge ring's starting look; the check
            // skips this when no material came back.
            if (halJudgeMat)
            {
                halJudgeMat.SetFloat("_Erode", 1f);
                halJudgeMat.SetFloat("_Cool", 0f);
                halJudgeMat.SetColor("_BaseColor", new Color(HalViolet.r, HalViolet.g, HalViolet.b, 0.9f));
            }
            halTintMat = HalFxCover();
            halDomeShell = Art.MeshObject("haloDome", halDomeMesh, halShellMat, halArena, Vector3.zero, false);
            // The dome mesh is a unit hemisphere (Sph returns unit vectors), so this scale makes
            // its radius HalArenaR.
            halDomeShell.transform.localScale = Vector3.one * HalArenaR;
            // The rim, base and judge annuli all have radii near 21 to 22 units, matching the tint
            // disc of 21.7; only the rim is raised 13 units.
            halDomeRim = Art.MeshObject("haloDomeRim", halRimMesh, halRimMat, halArena, Vector3.up * 13f, false);
            halDomeBase = Art.MeshObject("haloDomeBase", halBaseMesh, halBaseMat, halArena, Vector3.up * 0.07f, false);
            halJudgeRing = Art.MeshObject("haloJudge", halJudgeMesh, halJudgeMat, halArena, Vector3.up * 0.065f, false);
            halTint = Art.MeshObject("haloInside", halTintMesh, halTintMat, halArena, Vector3.up * 0.03f, false);
            // Three sanctum rings share one unit-radius mesh and start hidden until an attack
            // places them.
            for (int s = 0; s < 3; s++)
            {
                halSanctumGo[s] = Art.MeshObject("sanctum", halUnitRing, halSanctumMat, halArena, Vector3.up * 0.06f, false);
                halSanctumGo[s].SetActive(false);
            }
            halDomeShell.SetActive(false); halDomeRim.SetActive(false); halDomeBase.SetActive(false);
            halJudgeRing.SetActive(false); halTint.SetActive(false);

            // Three anchor stakes start hidden at the arena centre; each carries three hidden
            // crack marks.
            for (int i = 0; i < 3; i++)
            {
                // Stakes start inactive at the arena centre; something else has to move and enable
                // them before they matter.
                GameObject go = new GameObject("Anchor Stake");
                go.transform.SetParent(halArena, true);
                go.transform.position = center;
                HalcyonProp prop = go.AddComponent<HalcyonProp>();
                prop.boss = this; prop.kind = 1; prop.index = i; prop.team = Team.Enemy;
                prop.isProp = true; prop.level = 250; prop.maxHp = prop.hp = 1e9f; prop.radius = 0.75f; prop.height = 4.4f;
                prop.displayName = "Anchor Stake";
                GameObject visual = new GameObject("Visual");
                visual.transform.SetParent(go.transform, false);
                prop.visual = visual.transform;
                // The two materials match the two submeshes of the stake mesh: rock body first,
                // gem tip second.
                GameObject stake = Art.MeshObject("stake", halStakeMesh, new[] { halStakeRock, halStakeGem }, visual.transform, Vector3.zero);
                Art.AddOutline(stake);
                for (int s = 0; s < 3; s++)
                {
                    // The three cracks step up the stake at heights 0.9, 1.85 and 2.8, with yaws
                    // of 30, 150 and 270 degrees, and tilts of +18, -18 and +18.
                    GameObject crack = Art.MeshObject("crack", halCrackMesh, halCrackMat, visual.transform, new Vector3(0f, 0.9f + s * 0.95f, 0f), false);
                    crack.transform.localRotation = Quaternion.Euler(0f, (s * 120f) + 30f, ((s % 2 == 0) ? 1f : -1f) * 18f);
                    crack.SetActive(false);
                    // Cracks are stored flat, three per stake, so stake i owns slots i*3 to i*3+2;
                    // stake 2, crack 1 is slot 7.
                    halStakeCrack[i * 3 + s] = crack;
                }
                halStakes[i] = prop;
                go.SetActive(false);
            }
        }

        static Material HalFxShell()
        {
            // With FxArt ready the shader shell is used; otherwise a plain fade material at alpha
            // 0.1 is the faint violet fallback.
            if (FxArt.Ready) return FxArt.Shell(HalViolet, 0.06f, 2.4f, 1.4f, 0.6f);
            return Art.NewFadeMat("white", new Color(HalViolet.r, HalViolet.g, HalViolet.b, 0.1f));
        }

        /// <summary>
        /// tex may be null, as for the rim and base; the judge ring passes its gradient texture.
        /// </summary>
        static Material HalFxAdd(Texture2D tex)
        {
            if (FxArt.Ready)
            {
                Material m = FxArt.Mat(tex, true, 2f, 0.3f, 1.3f, 1f, 0f, 0f, false);
                m.SetColor("_BaseColor", HalViolet);
                return m;
            }
            return Art.NewFadeMat("white", HalViolet);
        }

        static Material HalFxCover()
        {
            if (FxArt.Ready)
            {
                Material m = FxArt.Mat(null, false, 2f, 0f, 1f, 1f, 0f, 0f, false);
                // The base colour is fully transparent black, so the tint disc starts invisible
                // and can be faded in later.
                m.SetColor("_BaseColor", new Color(0f, 0f, 0f, 0f));
                return m;
            }
            return Art.NewFadeMat("white", new Color(0f, 0f, 0f, 0f), false);
        }

        static void HalBuildMeshes()
        {
            // Every block here is guarded by a null check on a static field, so each mesh, texture
            // and material is built only once per run and then shared.
            if (!halDomeMesh)
            {
                MeshBuilder mb = new MeshBuilder();
                // There are seven elevation bands of 90/7, about 12.86 degrees each, from the
                // horizon to the pole, and each band has 32 azimuth slices of two triangles, which
                // makes 448 triangles.
                for (int r = 0; r < 7; r++)
                {
                    float p0 = r * 90f / 7f * Mathf.Deg2Rad, p1 = (r + 1) * 90f / 7f * Mathf.Deg2Rad;
                    for (int sgm = 0; sgm < 32; sgm++)
                    {
                        float a0 = sgm * Mathf.PI * 2f / 32f, a1 = (sgm + 1) * Mathf.PI * 2f / 32f;
                        Vector3 v00 = Sph(p0, a0), v01 = Sph(p0, a1), v10 = Sph(p1, a0), v11 = Sph(p1, a1);
                        OutTri(mb, v00, v01, v11);
                        OutTri(mb, v00, v11, v10);
                    }
                }
                halDomeMesh = mb.Build("halcyonDome");
            }
            // An annulus has its inner radius first, then its outer radius, then the segment
            // count.
            if (!halRimMesh) halRimMesh = Annulus(21.75f, 22.25f, 64, "halcyonDomeRim");
            if (!halBaseMesh) halBaseMesh = Annulus(21.65f, 22.05f, 64, "halcyonDomeBase");
            if (!halJudgeMesh) halJudgeMesh = Annulus(20.9f, 21.4f, 64, "halcyonJudge");
            if (!halUnitRing) halUnitRing = Annulus(0.9f, 1f, 24, "halcyonSanctum");
            if (!halPourMesh) halPourMesh = Annulus(2.38f, 2.5f, 24, "halcyonPour");
            if (!halTintMesh)
            {
                MeshBuilder mb = new MeshBuilder();
                // The tint disc has radius 21.7, just inside the base ring's 21.65 to 22.05 band.
                mb.DiscUV(21.7f, 48);
                halTintMesh = mb.Build("halcyonInside");
            }
            if (!halBrazierMesh)
            {
                // Sub(n) chooses the submesh that the next prisms go into: 0 is the bowl body, 1
                // holds the two rims, 2 is the inlay on top.
                MeshBuilder mb = new MeshBuilder().Tex(32);
                mb.Sub(0);
                mb.Prism(Vector3.zero, 0.55f, 0.45f, 0.70f, 8, 0f);
                mb.Prism(new Vector3(0f, 0.7f, 0f), 0.40f, 0.75f, 0.42f, 8, 0f);
                mb.Sub(1);
                mb.Prism(new Vector3(0f, 1.10f, 0f), 0.79f, 0.81f, 0.08f, 8, 0f);
                mb.Prism(new Vector3(0f, 0.68f, 0f), 0.47f, 0.47f, 0.05f, 8, 0f);
                mb.Sub(2);
                mb.Prism(new Vector3(0f, 1.11f, 0f), 0.62f, 0.62f, 0.03f, 8, 0f);
                halBrazierMesh = mb.Build("halcyonBrazier");
            }
            if (!halFlameMesh)
            {
                MeshBuilder mb = new MeshBuilder();
                // Two quads 0.9 wide and 1.4 tall are crossed at right angles, so the flame reads
                // from any side.
                mb.QuadUV(new Vector3(-0.45f, 0f, 0f), new Vector3(-0.45f, 1.4f, 0f), new Vector3(0.45f, 1.4f, 0f), new Vector3(0.45f, 0f, 0f),
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                mb.QuadUV(new Vector3(0f, 0f, -0.45f), new Vector3(0f, 1.4f, -0.45f), new Vector3(0f, 1.4f, 0.45f), new Vector3(0f, 0f, 0.45f),
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                halFlameMesh = mb.Build("halcyonFlame");
            }
            if (!halStakeMesh)
            {
                MeshBuilder mb = new MeshBuilder().Tex(32);
                mb.Sub(0);
                mb.Prism(Vector3.zero, 0.55f, 0.32f, 3.6f, 6, 0f);
                mb.Prism(Vector3.zero, 0.75f, 0.6f, 0.3f, 6, 0f);
                mb.Sub(1);
                // The stake tip is a six-sided prism narrowing to radius 0 at the top, turned 30
                // degrees, in the gem submesh.
                mb.Prism(new Vector3(0f, 3.6f, 0f), 0.34f, 0f, 0.95f, 6, 30f);
                halStakeMesh = mb.Build("halcyonStake");
            }
            if (!halCrackMesh)
            {
                MeshBuilder mb = new MeshBuilder();
                // The box sits 0.47 out along local z, so the crack's yaw in HalBuildArena swings
                // it around the stake's surface.
                mb.Box(new Vector3(0f, 0f, 0.47f), new Vector3(0.07f, 0.85f, 0.05f));
                halCrackMesh = mb.Build("halcyonCrack");
            }
            if (!halJudgeTex)
                halJudgeTex = Art.MakeTex("ely_halcyon_judge", 64, 2, (x, y) => new Color(1f, 1f - x / 63f, 0f, 1f));
            if (!halSanctumMat)
            {
                // Both branches then have _BaseColor set to aqua at alpha 0.9, whichever material
                // was made.
                halSanctumMat = FxArt.Ready ? FxArt.Mat(null, true, 2f, 0.25f, 1.25f, 1f, 0f, 0f, false) : Art.NewFadeMat("white", HalAqua);
                halSanctumMat.SetColor("_BaseColor", new Color(HalAqua.r, HalAqua.g, HalAqua.b, 0.9f));
            }
            if (!halPourMat)
            {
                halPourMat = FxArt.Ready ? FxArt.Mat(null, true, 2f, 0.2f, 1.1f, 1f, 0f, 0f, false) : Art.NewFadeMat("white", HalAqua);
                halPourMat.SetColor("_BaseColor", new Color(HalAqua.r, HalAqua.g, HalAqua.b, 0.6f));
            }
            if (!halFlameDay)
            {
                // Day and night flames differ only in colour (pale versus orange) and one
                // parameter (0.75 versus 0.6).
                halFlameDay = FxArt.Ready ? FxArt.Mat(FxArt.Flame, true, 4f, 0.75f, 1.5f, 1f, 0.45f, 0.9f, false) : Art.NewFadeMat("white", Art.Hex("fff4d6"));
                halFlameDay.SetColor("_BaseColor", Art.Hex("fff4d6"));
            }
            if (!halFlameNight)
            {
                halFlameNight = FxArt.Ready ? FxArt.Mat(FxArt.Flame, true, 4f, 0.6f, 1.5f, 1f, 0.45f, 0.9f, false) : Art.NewFadeMat("white", Art.Hex("ff9a34"));
                halFlameNight.SetColor("_BaseColor", Art.Hex("ff9a34"));
            }
            if (!halStakeRock) halStakeRock = Art.Mat("obsidian", Art.Hex("3a3044"), new Color(0.8f, 0.35f, 1f) * 0.5f);
            if (!halStakeGem) halStakeGem = Art.Mat("ice", Art.Hex("e0c8ff"), new Color(0.8f, 0.35f, 1f) * 1.3f);
            if (!halCrackMat) halCrackMat = Art.Mat("white", Art.Hex("e8d8ff"), new Color(0.8f, 0.35f, 1f) * 2.4f);
        }

        /// <summary>
        /// elev is measured up from the horizontal and az around the y axis, giving a point on the
        /// unit sphere; elev 90 degrees gives (0, 1, 0).
        /// </summary>
        static Vector3 Sph(float elev, float az)
        {
            float ce = Mathf.Cos(elev);
            return new Vector3(ce * Mathf.Cos(az), Mathf.Sin(elev), ce * Mathf.Sin(az));
        }

        // Winds the triangle so its normal points away from the origin.
        static void OutTri(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c)
        {
            // The sum a+b+c points from the origin toward the triangle's centroid. A negative dot
            // with the face normal means the face points inward, so two vertices are swapped.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0f) mb.Tri(a, c, b);
            else mb.Tri(a, b, c);
        }

        static Mesh Annulus(float rIn, float rOut, int seg, string name)
        {
            MeshBuilder mb = new MeshBuilder();
            for (int i = 0; i < seg; i++)
            {
                // Segments start at 45 degrees with the sin-for-x rule. U runs 0 to 1 around the
                // ring, V runs 0 on the inner edge to 1 on the outer edge.
                float a0 = (45f + 360f * i / seg) * Mathf.Deg2Rad, a1 = (45f + 360f * (i + 1) / seg) * Mathf.Deg2Rad;
                Vector3 d0 = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0)), d1 = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                float u0 = (float)i / seg, u1 = (float)(i + 1) / seg;
                mb.QuadUV(d0 * rIn, d0 * rOut, d1 * rOut, d1 * rIn, new Vector2(u0, 0), new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u1, 0));
            }
            return mb.Build(name);
        }

        public void QaEly(string a) { }

        //  Shared points

        static float HalRakeShare { get { return LiveConfig.F("ely.boss.share.rake", 0.35f, 0.20f, 0.50f); } }
        /// <summary>
        /// LiveConfig.F gets a key, a default and a low and high value, here a default of 0.3 with
        /// bounds 0.20 and 0.45.
        /// </summary>
        static float HalRainShare { get { return LiveConfig.F("ely.boss.share.rain", 0.3f, 0.20f, 0.45f); } }
        static float HalJudgeShare { get { return LiveConfig.F("ely.boss.share.judge", 0.3f, 0.20f, 0.45f); } }

        //  Encounter hooks

        void SetupHalcyon(out Material rock, out Material dark)
        {
            // The two out materials are handed back to the caller, which uses them for the body;
            // the fields above set identity and colours.
            halcyon = true;
            displayName = "Halcyon, the Sun-Shepherd";
            element = Element.Arcane;
            baseLevel = 250;
            accent = Art.Hex("ffd88a");
            coreColor = Art.Hex("fff4d6");
            rock = Art.Mat("rock", Art.Hex("f2ead8"));
            dark = Art.Mat("metal", Art.Hex("d8a83a"), new Color(1.4f, 1.1f, 0.5f));
        }

        // Dresses her on first use, ends any fight in progress and puts her back at rest at
        // the arena centre.
        void HalcyonReset()
        {
            // Ending the fight through HalFightEnd(false) comes before the resets below, so its
            // cleanup cannot undo them.
            if (!halDressed) DressHalcyon();
            if (halInFight) HalFightEnd(false);
            halVigilMine = 0f;
            halVigilPersonal = 0f;
            halPourT = 0f;
            halShare = 0f;
            transform.position = center;
            transform.rotation = Quaternion.Euler(0f, halRestYaw, 0f);
            platesBroken = 0;
            damageTakenMul = 1f;
            if (shepherd)
            {
                // Only runs when a shepherd rig exists; it restores the clock rate and clears the
                // aura, dip and head and sweep yaws.
                shepherd.SetClock(0.8f);
                shepherd.driveShutter = false;
                shepherd.aura = 0;
                shepherd.dip = 0f;
                shepherd.sweepYaw = 0f;
                shepherd.headYaw = 0f;
            }
        }

        /// <summary>
        /// The vigil counts as holding once she has been dressed.
        /// </summary>
        bool HalcyonVigilHolds { get { return halDressed; } }

        void VigilTick(float dt) { HalVigilTick(dt); }

        //  The machine

        int HalcyonChoose()
        {
            float now = Time.time;
            // 59 is HalRise; no other attack is chosen until she has risen.
            if (!halRisen) return 59;
            if (phase >= 3)
            {
                // In phase 3 the dome is recast only when it is neither up nor closing and has not
                // been cast yet or its recast time has passed. Otherwise she picks from the phase
                // 3 kit.
                if (!halDomeUp && !halDomeClosing && (!halDomeCast || now >= halDomeRecastAt)) return HalOtherId;
                return HalPick(HalP3Kit);
            }
            // The twist runs at most once, the first time a phase 2 choice happens below half
            // health.
            if (phase == 2 && !halTwistDone && HpFrac < 0.5f) return HalTwistId;
            bool eclipse = now < halEclipseUntil, remember = now < halRememberUntil;
            // The turn interval defaults to 25 s in phase 2 and 35 s in phase 1. A broken shutter
            // removes the wait, but not during an eclipse, a remember window or a turn in
            // progress.
            float tC = phase >= 2 ? LiveConfig.F("ely.boss.turnT2", 25f, 15f, 45f) : LiveConfig.F("ely.boss.turnT1", 35f, 20f, 60f);
            if (!eclipse && !remember && !halTurning && (halShutterBroken || now - halTurnAt >= tC)) return HalTurnId;
            // The present question: she must know whether the player stands in her shadow.
            Player p = Shared ? PickTarget() : Player.I;
            bool shadowed = !remember && (eclipse || (p && HalZoneOf(p.Pos) == 2));
            // Kit priority is eclipse, then remember, then shadow, then noon. A remember window
            // forces shadowed to false, and an eclipse counts as shadowed without checking the
            // zone.
            if (phase >= 2) return HalPick(eclipse ? HalP2Eclipse : remember ? HalP2Remember : shadowed ? HalP2Shadow : HalP2Noon);
            return HalPick(shadowed ? HalP1Shadow : HalP1Noon);
        }

        // Uniform over the kit; an immediate repeat is redrawn 70% of the time, up to eight
        // draws in all.
        int HalPick(int[] kit)
        {
            // kit[0] is read first, so an empty kit throws here. If all eight draws are repeats
            // that were kept for redraw, the eighth draw is still returned.
            int pick = kit[0];
            for (int tries = 0; tries < 8; tries++)
            {
                pick = kit[Random.Range(0, kit.Length)];
                // Example: kit {50, 51} after 50. Drawing 50 is kept only when Random.value is 0.7
                // or more; otherwise the loop draws again.
                if (pick != lastAttack || Random.value >= 0.7f) break;
            }
            return pick;
        }

        void HalcyonStartAttack(int id, Unit t)
        {
            // t may not be a Player; p is then null, and the attack coroutines receive null.
            Player p = t as Player;
            // The first attack made in Fight or Awakening state starts the fight bookkeeping, so
            // the fight does not depend on a separate start call.
            if (!halInFight && (st == S.Fight || st == S.Awakening)) HalFightBegin();
            switch (id)
            {
                case 50: StartCoroutine(HalSweep(p)); break;
                case 51: StartCoroutine(HalHook(p)); break;
                case 52: StartCoroutine(HalPulse(p)); break;
                case 53: StartCoroutine(HalRake(p)); break;
                case 54: StartCoroutine(HalRain(p)); break;
                case 55: StartCoroutine(HalTwin(p)); break;
                case 56: StartCoroutine(HalTwist()); break;
                case 57: StartCoroutine(HalTurn()); break;
                case 58: StartCoroutine(HalOther()); break;
                // Any id not listed here starts nothing.
                case 59: StartCoroutine(HalRise()); break; // the arrival stand
            }
        }

        /// <summary>
        /// Returning false rejects the hit. The hit is passed by ref, so changes to h.amount reach
        /// the caller.
        /// </summary>
        bool HalcyonDamage(ref Hit h)
        {
            if (st == S.Intro || st == S.Dead) return false;
            // A hit is clean when it comes from a local player-team source; hits from a remote
            // hand skip the dome and shadow rules.
            bool clean = h.source && !Net.IsRemoteHand(h.source) && h.source.team == Team.Player;
            Player pl = Player.I;
            // While the dome is up and the player is outside it, player hits do nothing.
            if (clean && pl && halDomeUp && !halHeroInside)
            {
                // The floating text shows at most once every 2 seconds, while every blocked hit is
                // still rejected.
                if (Time.time - halDomeHoldsAt > 2f)
                { halDomeHoldsAt = Time.time; Hud.Float(Pos + Vector3.up * 8f, "THE DOME HOLDS", Telegraph.BossColor, 1f); }
                return false;
            }
            // A direct player hit from her shadow lands harder.
            if (clean && pl && !h.isDot && HalZoneOf(pl.Pos) == 2) h.amount *= LiveConfig.F("ely.boss.shadow", 1.2f, 1f, 1.5f);
            // Shutter: direct hits from inside the 50 degree front cone are counted; the
            // shutter breaks at 12.
            if (!Replica && !h.isDot && phase < 3 && st == S.Fight && !halShutterBroken && !halTurning && h.source && h.amount > 0f)
            {
                Vector3 src = h.source.Pos - Pos; src.y = 0f;
                // The angle is measured from HalNoon on the flat plane. Sources almost on top of
                // her (within 0.1 units) are ignored, since their direction is not defined.
                if (src.sqrMagnitude > 0.01f && Vector3.Angle(src, HalNoon) <= 50f)
                {
                    if (++halShutterHits >= 12)
                    {
                        halShutterBroken = true;
                        // Bit 1 of platesBroken marks the shutter; HalcyonReset clears the whole
                        // mask.
                        platesBroken |= 1;
                        if (shepherd) { Vector3 sp = shepherd.SunWorld; Fx.Burst(sp, Art.Hex("ffd88a"), 18, 6f, 0.12f, 0.5f, 0.6f); ImpactFlash.Spawn(sp, Art.Hex("fff4d6"), 1.8f, 0.14f); }
                        Sfx.PlayAt("parry", Pos, 0.5f, 0.08f);
                        if (FeelsIt) Hud.Float(Pos + Vector3.up * 8.5f, "SHUTTER BROKEN", Art.Hex("ffd88a"), 1.2f);
                    }
                }
            }
            return true;
        }

        void HalcyonKilled()
        {
            HalReward();
        }

        // Phase change: a short invulnerable stagger with a flash and, entering phase 2, a
        // banner.
        IEnumerator HalcyonPhase(int np)
        {
            // Invulnerability lasts 1.6 s, longer than the 1.2 s stagger wait, so she stays
            // unhittable briefly after acting again.
            phase = np; staggers++;
            invuln = 1.6f;
            halPhaseDipUntil = Time.time + 1.1f;
            bool staged = FeelsIt;
            if (staged) { Juice.SlowMo(0.4f, 0.4f); Sfx.Play("roar", 0.8f, 0f); PixelCamera.Shake(0.45f); }
            if (shepherd) { ImpactFlash.Spawn(shepherd.SunWorld, Art.Hex("fff4d6"), 3f, 0.25f); RingWave.Spawn(Pos + Vector3.up * 0.2f, accent, 12f, 0.6f, 0.3f); }
            if (staged && np == 2) Hud.Banner(halNightWake ? "THE EMBER HOUR" : "HIGH NOON", "Its lantern turns faster", accent);
            yield return new WaitForSeconds(1.2f);
            // The stagger counter drops by one after the wait, never below zero, and the next
            // attack comes 0.4 s later.
            staggers = Mathf.Max(0, staggers - 1);
            nextAttack = 0.4f;
        }

        //  Shared helpers

        static Vector3 HalDir(float mathDeg) { float r = mathDeg * Mathf.Deg2Rad; return new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r)); }
        static float HalAngleOf(Vector3 d) { return Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg; }
        Vector3 HalNoon { get { return HalDir(halAngle); } }

        Vector3 HalAimDir(Player p)
        {
            // She aims at the player's mark if there is one, or else at a point 8 units ahead. If
            // that point is almost on top of her she falls back to her forward axis, and then to
            // world forward.
            Vector3 d = (HasMark(p) ? Mark(p) : Pos + transform.forward * 8f) - Pos; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) { d = transform.forward; d.y = 0f; }
            return d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
        }

        void HalPose(int pose, float secs)
        {
            if (shepherd) shepherd.SetPose(pose, secs);
        }

        Telegraph HalTg(Telegraph t)
        {
            if (!t) return t;
            t.cancelOnStun = false; // her telegraphs are not cancelled by a stun
            // The list is limited to AtkMeridianFirst entries. Destroyed telegraphs are pruned
            // only when the list is full; if it is still full, the telegraph is returned but not
            // tracked.
            if (halTgs.Count >= AtkMeridianFirst) { for (int i = halTgs.Count - 1; i >= 0; i--) if (!halTgs[i]) halTgs.RemoveAt(i); }
            if (halTgs.Count < AtkMeridianFirst) halTgs.Add(t);
            return t;
        }

        // Deals a share of the card attack through Damage; sure hits carry the share on
        // halShare for Lethal. burnInShadow also burns the player when she stands in shadow.
        bool HalStrike(Unit u, float share, bool sure, Vector3 dir, float knock, bool unblockable, bool burnInShadow)
        {
            if (!u || u.dead) return false;
            dir.y = 0f;
            // A sure hit is always the full 56. Any other hit scales so that a share of 0.55
            // equals 56; a share of 0.3 gives about 30.5, times DmgMul.
            Hit h = MakeHit((sure ? 56f : share * 56f / 0.55f) * DmgMul, dir, knock, unblockable, 0.06f);
            if (burnInShadow && u == Player.I && HalZoneOf(u.Pos) == 2) { h.burnDps = 1f; h.burnDur = 3f; }
            // halShare is set only while Damage runs and is restored in finally, even if Damage
            // throws, so an outer strike's value survives an inner one.
            float prior = halShare;
            halShare = sure ? share : 0f;
            try { return u.Damage(h); }
            finally { halShare = prior; }
        }

        // Checks once whether Boss.Lethal honours halShare: a card-sized probe hit is run
        // through Lethal and judged against the player's armour and health.
        bool HalShareHonoured()
        {
            // The result is cached: 1 means honoured and 0 means not; a negative value means not
            // yet tested. With no player, or zero max health, it answers true without caching.
            if (halShareHonoured >= 0) return halShareHonoured == 1;
            Player p = Player.I;
            if (!p || p.maxHp <= 0f) return true;
            Hit probe = new Hit { amount = 56f * DmgMul, source = this };
            float prior = halShare;
            halShare = 0.3f;
            try { Lethal(ref probe, p); }
            finally { halShare = prior; }
            // Armour reduction is armor/(armor+120), and damageTakenMul counts as at least 0.05.
            // Example: armour 120 gives 0.5; a probe left at 100 against 200 max health is 0.25 of
            // health, below 0.45, so it is honoured.
            float card = (p.armor > 0f ? 1f - p.armor / (p.armor + 120f) : 1f) * Mathf.Max(0.05f, p.damageTakenMul);
            halShareHonoured = probe.amount * card / p.maxHp < 0.45f ? 1 : 0;
            if (halShareHonoured == 0)
                Debug.LogWarning("[DrariRa] Halcyon: Boss.Lethal has no halShare branch yet (WP-BOSS request); sure hits fall back to the 0.5 floor, at most one a move");
            return halShareHonoured == 1;
        }

        // A rect telegraph that strikes everything in the lane; with once set, the player is
        // hit only once across the lanes that share it.
        void HalLane(Vector3 c, Vector3 dir, float len, float width, float warn, float share, bool sure, float knock, bool[] once, int fx)
        {
            // The generation is captured now. If halGen changes before the telegraph fires, for
            // example when the fight resets, the strike is skipped.
            int g = halGen;
            HalTg(Telegraph.Rect(c, dir, len, width, warn, Telegraph.BossColor, () =>
            {
                if (!this || dead || g != halGen) return;
                HalLaneFx(c, dir, len, fx);
                Combat.Rect(c, dir, len, width, Team.Enemy, (u) =>
                {
                    // once is a shared one-element flag; the first lane that reaches the player
                    // sets it, and later lanes skip the player but still hit other units.
                    if (u == Player.I && once != null) { if (once[0]) return; once[0] = true; }
                    // The knockback adds 0.3 of the outward direction from the lane origin to the
                    // lane direction. Lane hits are always unblockable and never burn.
                    HalStrike(u, share, sure, dir + (u.Pos - c).normalized * 0.3f, knock, true, false);
                });
            }, this));
        }

        void HalLaneFx(Vector3 c, Vector3 dir, float len, int fx)
        {
            if (!FeelsIt) return;
            // At FxScale 1 there are six glows, spaced len/7 apart along the lane; there are never
            // fewer than three.
            int n = Mathf.Max(3, Mathf.RoundToInt(6f * MobilePerf.FxScale));
            for (int i = 1; i <= n; i++)
            {
                Vector3 m = c + dir * (len * i / (n + 1)); m.y = 0.3f;
                // Points in zone 1 get a pale glow; any other zone gets a hotter orange one.
                if (HalZoneOf(m) == 1) Fx.Glow(m, Art.Hex("fff4d6"), 2, 0.6f, 1f, 0.1f);
                else Fx.Glow(m, Art.Hex("ff9a34"), 2, 0.6f, 1.4f, 0.1f);
            }
            if (fx == 1) ElyTurnFx.Petals(c + dir * len * 0.6f, 2.5f, Mathf.Max(2, n / 2));
            GroundMark.Scorch(c + dir * len * 0.85f, 0.8f, new Color(0.4f, 0.3f, 0.5f, 0.45f), 2f);
            Sfx.PlayAt("boom", c + dir * len * 0.5f, 0.4f, 0.08f);
            Player pl = Player.I;
            // 676 is 26 squared, so the camera shakes only when the player is within 26 units of
            // the lane origin.
            if (pl && (pl.Pos - c).sqrMagnitude < 676f) PixelCamera.Shake(0.14f);
        }
    }
}
