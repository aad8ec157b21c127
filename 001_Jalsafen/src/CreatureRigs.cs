/*
 * Builds and animates two procedural creature rigs, a resin golem and a shield-and-spear bee
 * warrior, on the FluidRig base. Each static Build creates a GameObject, adds the rig component,
 * nests pivots under a root, hangs boxes, prisms and blob meshes on them, and keeps the transforms
 * and materials that Animate later poses. Animate runs per frame: a non-positive dt only prewarms,
 * a dead pose plays a timed collapse, and otherwise springs smooth the walk, lean, windup and
 * guard targets read from the base class. The golem also keeps every resin chunk with its home
 * position so it can scatter and reassemble them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // ═══════════════════════════════════════════════════════════════════
    //  RESIN GOLEM — a colossus carved from honey amber. It walks, leans,
    //  and winds up a slam, but it never skitters: the weight is the joke.
    // ═══════════════════════════════════════════════════════════════════
    public class ResinGolemRig : FluidRig
    {
        Transform body, head, shL, shR, elL, elR;
        /// <summary>
        /// chunks and chunkHome are filled together by the resinBlob helper, so index i in one
        /// always matches index i in the other; Build adds fifteen chunks in all.
        /// </summary>
        readonly List<Transform> chunks = new List<Transform>();
        readonly List<Vector3> chunkHome = new List<Vector3>();
        Spring leanP, twist, armL, armR, recoil, stomp;
        /// <summary>
        /// Per-rig copy of the glow material, so emission changes made in Animate stay on this
        /// golem.
        /// </summary>
        Material heart;
        float phase;
        // Assembly progress: 0 = a cloud of tumbling shards, 1 = the colossus.
        public float building = 1;

        /// <summary>
        /// Every offset is multiplied by scale, and the scale is also stored on the rig so Animate
        /// can rebuild positions in the same units.
        /// </summary>
        public static ResinGolemRig Build(Transform parent, float scale)
        {
            var go = new GameObject("ResinGolemRig");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<ResinGolemRig>();
            rig.s = scale;
            float s = scale;
            var resin = HiveKit.Resin();
            var chitin = HiveKit.Chitin(Art.Hex("3a1a06"));
            var moss = Art.Mat("white", Art.Hex("2a1206"), null, 0.05f);
            var wax = HiveKit.Wax(Art.Hex("e8c070"));
            // Wrapping in new Material gives this rig its own instance; the shared glow material
            // is left untouched when the heart colour is animated.
            rig.heart = new Material(HiveKit.GlowM(Art.Hex("ffc048"), 3f));

            rig.root = Pivot(go.transform, Vector3.zero, "root");
            rig.body = Pivot(rig.root, new Vector3(0, 2.0f, 0) * s, "body");

            // Core torso from overlapping organic blobs — it reads as crafted,
            // not stacked.
            System.Func<Transform, Vector3, Vector3, int, Transform> resinBlob = (p, pos, size, seed) =>
            {
                // Each blob gets its own seed (9601 to 9615) and a mesh name that includes it, and
                // is registered in chunks along with its local home position.
                var mb = new MeshBuilder().Tex(32);
                mb.Blob(Vector3.zero, size * s, seed, 0.14f);
                var g = Art.MeshObject("resinChunk", mb.Build("resinChunk" + seed), resin, p, pos * s);
                Art.AddOutline(g, 0.04f);
                rig.chunks.Add(g.transform);
                rig.chunkHome.Add(g.transform.localPosition);
                return g.transform;
            };
            resinBlob(rig.body, new Vector3(0, 0.2f, 0), new Vector3(1.05f, 0.95f, 0.8f), 9601);
            resinBlob(rig.body, new Vector3(0, -0.75f, -0.05f), new Vector3(0.75f, 0.55f, 0.6f), 9602);
            resinBlob(rig.body, new Vector3(-0.55f, 0.75f, -0.1f), new Vector3(0.55f, 0.4f, 0.5f), 9603);
            resinBlob(rig.body, new Vector3(0.55f, 0.75f, -0.1f), new Vector3(0.55f, 0.4f, 0.5f), 9604);

            // Chest heart — the emission bloom reads from across the screen.
            Box(rig.body, new Vector3(0, 0.25f, 0.62f) * s, new Vector3(0.36f, 0.36f, 0.2f) * s, rig.heart);
            // Slightly behind the heart box and larger than it, so the wax shows as a rim around
            // the glow.
            Box(rig.body, new Vector3(0, 0.25f, 0.60f) * s, new Vector3(0.50f, 0.50f, 0.12f) * s, wax);
            // Encased little grubs — creepy and honest.
            for (int i = 0; i < 12; i++)
                Box(rig.body, new Vector3(Random.Range(-0.7f, 0.7f), Random.Range(-0.5f, 0.9f), Random.Range(0.5f, 0.7f)) * s,
                    new Vector3(Random.Range(0.12f, 0.24f), Random.Range(0.06f, 0.14f), 0.05f) * s, moss).localRotation = Quaternion.Euler(0, 0, Random.Range(-40f, 40f));

            // Shoulder pauldrons.
            foreach (int dir in new[] { -1, 1 })
                Prism(rig.body, new Vector3(dir * 0.62f, 1.0f, -0.1f) * s, 0.42f * s, 0.34f * s, 0.22f * s, 6, wax, 0.3f, true, true)
                    .localRotation = Quaternion.Euler(0, 0, dir * -18f);

            // Head — a resin lump with two glowing eye slits.
            rig.head = Pivot(rig.body, new Vector3(0, 0.95f, 0.35f) * s, "head");
            // The head lump is also a chunk, so it scatters and reassembles with the body pieces.
            resinBlob(rig.head, Vector3.zero, new Vector3(0.45f, 0.38f, 0.42f), 9605);
            foreach (int dir in new[] { -1, 1 })
                Box(rig.head, new Vector3(dir * 0.13f, 0.02f, 0.36f) * s, new Vector3(0.10f, 0.06f, 0.04f) * s, rig.heart);

            // Arms.
            rig.shL = Pivot(rig.body, new Vector3(-0.95f, 0.55f, 0) * s, "shL");
            rig.shR = Pivot(rig.body, new Vector3(0.95f, 0.55f, 0) * s, "shR");
            resinBlob(rig.shL, new Vector3(0, -0.4f, 0), new Vector3(0.42f, 0.55f, 0.42f), 9606);
            resinBlob(rig.shR, new Vector3(0, -0.4f, 0), new Vector3(0.42f, 0.55f, 0.42f), 9607);
            rig.elL = Pivot(rig.shL, new Vector3(0, -0.9f, 0) * s, "elL");
            rig.elR = Pivot(rig.shR, new Vector3(0, -0.9f, 0) * s, "elR");
            resinBlob(rig.elL, new Vector3(0, -0.45f, 0), new Vector3(0.40f, 0.50f, 0.40f), 9608);
            resinBlob(rig.elR, new Vector3(0, -0.45f, 0), new Vector3(0.40f, 0.50f, 0.40f), 9609);
            // Fists — the hammer ends read as the weapon.
            resinBlob(rig.elL, new Vector3(0, -1.05f, 0.08f), new Vector3(0.6f, 0.55f, 0.6f), 9610);
            resinBlob(rig.elR, new Vector3(0, -1.05f, 0.08f), new Vector3(0.6f, 0.55f, 0.6f), 9611);
            // Both hand streaks are built with HiveKit.Honey(1.2f); unlike the heart they are
            // never recoloured in Animate.
            Box(rig.elL, new Vector3(0.1f, -0.7f, 0.3f) * s, new Vector3(0.08f, 0.5f, 0.06f) * s, HiveKit.Honey(1.2f));
            Box(rig.elR, new Vector3(-0.1f, -0.65f, 0.3f) * s, new Vector3(0.08f, 0.4f, 0.06f) * s, HiveKit.Honey(1.2f));

            // Two pillar legs.
            for (int side = 0; side < 2; side++)
            {
                int dir = side == 0 ? -1 : 1;
                var leg = Pivot(rig.body, new Vector3(dir * 0.42f, -0.95f, 0) * s, "leg" + side);
                resinBlob(leg, new Vector3(0, -0.45f, 0), new Vector3(0.42f, 0.6f, 0.45f), 9612 + side);
                resinBlob(leg, new Vector3(0, -0.92f, 0.08f), new Vector3(0.50f, 0.2f, 0.6f), 9614 + side);
                // The legs array is a field initializer, so it already exists when AddComponent
                // returns and Build can fill it here.
                rig.legs[side] = leg;
            }

            // Dark core seed at the heart of the body (a hive-brood nugget).
            Box(rig.body, new Vector3(0, 0f, 0f) * s, new Vector3(0.3f, 0.3f, 0.3f) * s, chitin);
            return rig;
        }

        readonly Transform[] legs = new Transform[2];

        protected override void Animate(float dt)
        {
            // On a zero or negative step only Prewarm runs; no pose, spring or phase is advanced
            // that call.
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);
            if (deadPose)
            {
                // Stops stepping. The pieces it came from fall out of it and it
                // collapses in on itself.
                float d = Mathf.Clamp01(deathT / 1.0f);
                // The scatter uses sin and cos of the chunk index, so every chunk falls along its
                // own fixed path with no frame-to-frame jitter; e.g. d=0.5, i=0 gives offset (0,
                // -0.75, 1)·0.4 = (0, -0.3, 0.4).
                for (int i = 0; i < chunks.Count; i++)
                {
                    var ch = chunks[i];
                    // Offsets are added in each chunk's own parent space (body, head, arm or leg
                    // pivot), so the pieces drift relative to whatever limb they hang on.
                    ch.localPosition = chunkHome[i] + new Vector3(Mathf.Sin(i * 2.3f), -d * 1.5f, Mathf.Cos(i * 1.7f)) * d * 0.8f;
                    ch.localRotation = Quaternion.Euler(i * 30f * d, i * 20f * d, 0);
                }
                // The body sinks from 2.0 to 0.8 (times scale) over the first second of deathT,
                // while the heart's emission fades to zero on the same curve.
                body.localPosition = new Vector3(0, Mathf.Lerp(2.0f, 0.8f, d), 0) * s;
                if (heart) heart.SetColor("_EmissionColor", new Color(3f, 1.8f, 0.4f) * (1 - d));
                return;
            }
            // Piled together from tumbling shards while it is being built.
            float built = Mathf.Clamp01(building);
            for (int i = 0; i < chunks.Count; i++)
            {
                // Chunks arrive in seven staggered groups by i % 7; e.g. built=0.5, i=3 gives 0.7
                // - 0.18 = 0.52. At built=1 every value is at least 1.04, so all chunks clamp to
                // fully home.
                float here = Mathf.Clamp01(built * 1.4f - (i % 7) * 0.06f);
                // Unbuilt chunks float above and around their home; for i=0 at here=0 the offset
                // is (0, 1.8, 1)·2.2 = (0, 3.96, 2.2).
                Vector3 stray = new Vector3(Mathf.Sin(i * 2.1f), Mathf.Cos(i * 1.3f) * 0.6f + 1.2f, Mathf.Cos(i * 2.9f)) * (1f - here) * 2.2f;
                // The random wobble is added only while built < 1, so a finished golem has no
                // per-frame noise.
                chunks[i].localPosition = chunkHome[i] + stray + (built < 1f ? Random.insideUnitSphere * 0.02f * (1f - here) : Vector3.zero);
                chunks[i].localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, here);
            }
            float prep = Preparation, windup = StrikeWeight;
            // plod reaches full strength at speed 3; at speed 1.5 the stride and sway are halved.
            float plod = Mathf.Clamp01(speedNow / 3f);
            // Phase advances at 1.4 + 1.2·speed radians per second, so even a standing golem keeps
            // a slow idle cycle.
            phase += dt * (1.4f + speedNow * 1.2f);
            // The kick is tested every frame, so it repeats for as long as flinch stays above
            // 0.95.
            if (flinch > 0.95f) recoil.Kick(-30f);
            float recoilLean = recoil.Step(0f, 2.4f, 0.4f, dt);
            // body height is 2.0 minus this value, so each step dips the body up to 0.12 while a
            // full windup's -0.25 target lifts it.
            float stompPhase = stomp.Step(Mathf.Abs(Mathf.Sin(phase)) * 0.12f * plod + windup * -0.25f, 3.5f, 0.45f, dt);

            body.localPosition = new Vector3(0, 2.0f - stompPhase + prep * 0.2f, 0) * s;
            // The lean target starts at 14 degrees, takes forward velocity clamped to -6..10,
            // drops 20 with preparation and gains 28 with windup.
            float lean = leanP.Step(14f + Mathf.Clamp(lvel.z * 2f, -6f, 10f) + recoilLean - prep * 20f + windup * 28f, 1.3f, 0.5f, dt);
            body.localRotation = Quaternion.Euler(lean, twist.Step(Mathf.Sin(phase) * 8f * plod, 1.5f, 0.6f, dt), Mathf.Sin(phase) * 3f * plod);
            // The two legs are half a cycle apart, and each subtracts 0.6 of the body lean so the
            // feet stay under the tilted torso.
            for (int i = 0; i < 2; i++) legs[i].localRotation = Quaternion.Euler(Mathf.Sin(phase + i * Mathf.PI) * 24f * plod - lean * 0.6f, 0, 0);

            // Arms swing at rest; hammer over on a slam.
            float raise = Mathf.Lerp(-12f + Mathf.Sin(phase) * 20f * plod, -175f, prep) + windup * 160f;
            shL.localRotation = Quaternion.Euler(armL.Step(raise, 2f, 0.45f, dt), 0, Mathf.Lerp(-12f, 15f, prep));
            // The right arm uses the opposite swing sign from the left, so the arms alternate
            // while walking but meet on a slam.
            shR.localRotation = Quaternion.Euler(armR.Step(Mathf.Lerp(-12f - Mathf.Sin(phase) * 20f * plod, -175f, prep) + windup * 160f, 2f, 0.45f, dt), 0, Mathf.Lerp(12f, -15f, prep));
            // Both elbows are given the same rotation.
            elL.localRotation = elR.localRotation = Quaternion.Euler(Mathf.Lerp(-25f, -10f, prep), 0, 0);
            // Head drift is driven by t, not phase, so it stays slow and independent of walking
            // speed.
            head.localRotation = Quaternion.Euler(-lean * 0.4f + Mathf.Sin(t * 0.6f) * 4f, Mathf.Sin(t * 0.33f) * 15f, 0);
            // The heart flares when it is charging.
            if (heart)
                heart.SetColor("_EmissionColor", new Color(3f, 1.8f, 0.4f) * (0.9f + prep * 1.6f + Mathf.Sin(t * 2.4f) * 0.2f) * Mathf.Lerp(0.3f, 1f, built));
        }
    }

    // ═══════════════════════════════════════════════════════════════════
    //  COMBGUARD — a bee-warrior. Twin plumes over its helm, a honeycomb
    //  shield that locks forward when it braces, and a spear it thrusts.
    // ═══════════════════════════════════════════════════════════════════
    public class CombguardRig : FluidRig
    {
        Transform body, head, shield, spear, shL, shR, legL, legR, wingL, wingR;
        FluidRig.Chain plumeL, plumeR;
        Spring leanP, guardS, jab, recoil, legSwing;
        Material cells;
        float phase;

        public static CombguardRig Build(Transform parent, Color plate, Color fur, float scale)
        {
            var go = new GameObject("CombguardRig");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<CombguardRig>();
            rig.s = scale;
            float s = scale;
            var cMat = HiveKit.Chitin(plate);
            // The light plate is the given plate colour pushed 35% toward gold.
            var cLight = HiveKit.Chitin(Color.Lerp(plate, Art.Hex("f6c453"), 0.35f));
            var fMat = HiveKit.Fur(fur);
            var eyeM = HiveKit.Eye();
            var wingM = HiveKit.WingMat();
            var goldM = Art.Metal("gold", Art.Hex("f2c75e"));
            var waxM = HiveKit.Wax(Art.Hex("f0d090"));
            rig.cells = HiveKit.Honey(1.4f);

            rig.root = Pivot(go.transform, Vector3.zero, "root");
            rig.body = Pivot(rig.root, new Vector3(0, 1.45f, 0) * s, "body");

            // Thorax behind the head, abdomen tapering BEHIND and below, legs
            // hanging under it. The cuirass back plate and the segmented
            // abdomen give the old hornet read.
            Box(rig.body, new Vector3(0, 0.1f, 0) * s, new Vector3(0.62f, 0.70f, 0.46f) * s, cMat, true);
            Box(rig.body, new Vector3(0, 0.12f, 0.20f) * s, new Vector3(0.50f, 0.56f, 0.10f) * s, cLight);       // chest plate
            Box(rig.body, new Vector3(0, 0.46f, 0) * s, new Vector3(0.70f, 0.12f, 0.50f) * s, fMat);             // pauldron roll
            // Three bands below the torso, each narrower and further back, alternating plate, fur,
            // plate by i % 2.
            for (int i = 0; i < 3; i++)
                Box(rig.body, new Vector3(0, -0.32f - i * 0.16f, -0.04f - i * 0.05f) * s,
                    new Vector3(0.56f - i * 0.08f, 0.14f, 0.44f - i * 0.05f) * s, i % 2 == 0 ? cMat : fMat, true);
            HiveKit.Abdomen(rig.body, new Vector3(0, -0.35f, -0.2f), 0.50f, 0.22f, 3, s, fMat, cMat, cMat);

            // Head with a pair of plumes sweeping back from the crown.
            rig.head = Pivot(rig.body, new Vector3(0, 0.66f, 0.04f) * s, "head");
            Box(rig.head, Vector3.zero, new Vector3(0.42f, 0.40f, 0.40f) * s, cMat, true);
            Box(rig.head, new Vector3(0, 0.26f, -0.02f) * s, new Vector3(0.08f, 0.16f, 0.46f) * s, goldM); // crest ridge
            HiveKit.Eyes(rig.head, new Vector3(0.19f, 0.03f, 0.1f), 0.22f, s, eyeM);
            Box(rig.head, new Vector3(0, -0.08f, 0.2f) * s, new Vector3(0.30f, 0.06f, 0.06f) * s, goldM);
            // The two plumes use identical parameters apart from a mirrored x offset.
            rig.plumeL = FluidRig.Chain.Build(rig.head, new Vector3(-0.1f, 0.2f, 0.12f) * s, 4, 0.14f * s,
                new Vector3(0.05f, 0, 0.05f) * s, new[] { cMat, goldM }, false, 1.6f);
            rig.plumeR = FluidRig.Chain.Build(rig.head, new Vector3(0.1f, 0.2f, 0.12f) * s, 4, 0.14f * s,
                new Vector3(0.05f, 0, 0.05f) * s, new[] { cMat, goldM }, false, 1.6f);

            // Arms. The off arm braces the shield.
            rig.shL = Pivot(rig.body, new Vector3(-0.42f, 0.32f, 0.04f) * s, "shL");
            rig.shR = Pivot(rig.body, new Vector3(0.42f, 0.32f, 0.04f) * s, "shR");
            foreach (var sh in new[] { rig.shL, rig.shR })
            {
                Box(sh, new Vector3(0, -0.24f, 0) * s, new Vector3(0.16f, 0.48f, 0.16f) * s, cMat, true);
                Box(sh, new Vector3(0, 0f, 0f) * s, new Vector3(0.28f, 0.16f, 0.28f) * s, goldM); // bracer
            }

            // Hexagonal shield: gold rim, wax field, honeycomb cells.
            rig.shield = Pivot(rig.shL, new Vector3(-0.05f, -0.42f, 0.32f) * s, "shield");
            Prism(rig.shield, Vector3.zero, 0.78f * s, 0.78f * s, 0.12f * s, 6, goldM, 0f, true, true)
                .localRotation = Quaternion.Euler(90, 0, 0);
            Prism(rig.shield, new Vector3(0, 0, 0.02f) * s, 0.70f * s, 0.70f * s, 0.12f * s, 6, waxM, 0f, false, true)
                .localRotation = Quaternion.Euler(90, 0, 0);
            // Of the 3×3 grid, only (-1,-1) and (1,1) fail |i+j| <= 1, leaving seven cells. The
            // half-step y shift per column gives the hex layout, and sums of 0 take the honey
            // material while ±1 (C# remainder -1 or 1) take wax.
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                    if (Mathf.Abs(i + j) <= 1)
                        Prism(rig.shield, new Vector3(i * 0.36f, (j + i * 0.5f) * 0.4f, 0.16f) * s, 0.16f * s, 0.16f * s, 0.02f * s, 6,
                            (i + j) % 2 == 0 ? rig.cells : waxM, 0f, false, false).localRotation = Quaternion.Euler(90, 0, 0);
            }
            // Spear in the spear hand.
            rig.spear = Pivot(rig.shR, new Vector3(0, -0.46f, 0.08f) * s, "spear");
            Box(rig.spear, new Vector3(0, 0, 0.3f) * s, new Vector3(0.05f, 0.05f, 1.6f) * s, Art.Mat("wood", Art.Hex("6a4020"), null, 0.05f), true);
            Prism(rig.spear, new Vector3(0, 0, 1.1f) * s, 0.09f * s, 0f, 0.4f * s, 4, goldM, 0.785f, true, true).localRotation = Quaternion.Euler(90, 0, 0);

            // HiveKit.Leg is given mirrored sides (-1 and 1) at the same height.
            rig.legL = HiveKit.Leg(rig.body, new Vector3(-0.18f, -0.62f, 0), 0.95f, -1, s, cMat, goldM);
            rig.legR = HiveKit.Leg(rig.body, new Vector3(0.18f, -0.62f, 0), 0.95f, 1, s, cMat, goldM);

            // Wings behind the thorax; they buzz in flight and while guarding.
            rig.wingL = HiveKit.Wing(rig.body, new Vector3(-0.14f, 0.36f, -0.24f), 0.7f, 0.3f, -1, s, wingM);
            rig.wingR = HiveKit.Wing(rig.body, new Vector3(0.14f, 0.36f, -0.24f), 0.7f, 0.3f, 1, s, wingM);
            return rig;
        }

        protected override void Animate(float dt)
        {
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);
            if (deadPose)
            {
                // SmoothStep over 0.7 seconds of deathT eases the fall in and out. The shield
                // lerps from its build position, so d=0 leaves it where Build put it.
                float d = Mathf.SmoothStep(0f, 1f, deathT / 0.7f);
                body.localPosition = new Vector3(0, Mathf.Lerp(1.45f, 0.4f, d), 0) * s;
                body.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -80f, d), 0, Mathf.Lerp(0f, 10f, d));
                shield.localPosition = Vector3.Lerp(new Vector3(-0.05f, -0.42f, 0.32f), new Vector3(-0.6f, -0.6f, 0.8f), d) * s;
                return;
            }
            // The local guard hides the base member of the same name, so this.guard is needed to
            // read the raw value before smoothing.
            float guard = guardS.Step(Mathf.Clamp01(this.guard), 5f, 0.6f, dt);
            float prep = Preparation;
            float windup = StrikeWeight;
            // The warrior needs speed 4 for a full stride, and its phase runs faster than the
            // golem's (2.6 + 1.5·speed).
            float plod = Mathf.Clamp01(speedNow / 4f);
            float airc = Mathf.Clamp01(flight);
            phase += dt * (2.6f + speedNow * 1.5f);
            if (flinch > 0.95f) recoil.Kick(-40f);
            float recoilLean = recoil.Step(0f, 3f, 0.4f, dt);

            // Walking bobs the body up to 0.05, full flight lifts it 0.6 and full guard lowers it
            // 0.08.
            body.localPosition = new Vector3(0, 1.45f + Mathf.Abs(Mathf.Sin(phase)) * 0.05f * plod + airc * 0.6f - guard * 0.08f, 0) * s;
            body.localRotation = Quaternion.Euler(
                leanP.Step(Mathf.Clamp(lvel.z * 2f, -6f, 12f) + recoilLean + guard * 6f + prep * 6f - windup * 8f, 1.8f, 0.5f, dt),
                Mathf.Lerp(0f, -20f, guard), 0);
            float legS = legSwing.Step(Mathf.Sin(phase) * 32f * plod, 4f, 0.5f, dt);
            // The legs swing in opposite directions, and flight pulls both back 40 degrees.
            legL.localRotation = Quaternion.Euler(legS - airc * 40f, 0, 0);
            legR.localRotation = Quaternion.Euler(-legS - airc * 40f, 0, 0);

            // Off arm rides the shield up in front of the face; the spear-arm
            // swings the spear forward and down.
            shL.localRotation = Quaternion.Euler(Mathf.Lerp(-50f, -88f, guard), Mathf.Lerp(30f, 10f, guard), Mathf.Lerp(-5f, 10f, guard));
            shield.localRotation = Quaternion.Euler(Mathf.Lerp(40f, 2f, guard), Mathf.Lerp(-30f, -8f, guard), 0);
            // Preparation draws the spear back (target -0.5) and windup drives it out (+1.0); at
            // full windup the spear settles at z ≈ 0.08 + 0.7 = 0.78 before scaling.
            float thrust = jab.Step(-prep * 0.5f + windup * 1.0f, 6f, 0.45f, dt);
            shR.localRotation = Quaternion.Euler(Mathf.Lerp(-30f, -80f, Mathf.Clamp01(prep + windup)) + Mathf.Sin(phase) * 10f * plod, 0, 10f);
            spear.localPosition = new Vector3(0, -0.46f, 0.08f + thrust * 0.7f) * s;
            // The spear drops from 80 degrees toward level as prep·2 + windup + guard·0.4 rises;
            // guard alone (0.4) leaves it at 48 degrees.
            spear.localRotation = Quaternion.Euler(Mathf.Lerp(80f, 0f, Mathf.Clamp01(prep * 2f + windup + guard * 0.4f)), 0, 0);

            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.8f) * 4f - guard * 6f, Mathf.Sin(t * 0.4f) * 16f * (1 - guard), 0);
            plumeL.Drive(Mathf.Clamp(lvel.z * 5f, -10f, 40f) + 20f + airc * 30f, -18f, 7f, 2.6f, t, dt, 0.32f);
            // The mirrored second argument and the 0.4 time offset keep the two plumes out of
            // lockstep.
            plumeR.Drive(Mathf.Clamp(lvel.z * 5f, -10f, 40f) + 20f + airc * 30f, 18f, 7f, 2.6f, t + 0.4f, dt, 0.32f);
            // Using the max of flight and 0.4·guard keeps the wings buzzing at partial strength
            // while braced on the ground.
            HiveKit.Buzz(wingL, wingR, t, Mathf.Max(airc, guard * 0.4f), 22f);
            // Cell emission grows from 1.4 at rest to 3.9 at full guard.
            if (cells) cells.SetColor("_EmissionColor", new Color(0.7f, 0.3f, 0.04f) * (1.4f + guard * 2.5f));
        }
    }
}
