/*
 * Builds the static meshes for a character outfit from boxes and prisms, in two lazily filled
 * sets, and guards the step that hangs them on a rig. Each piece gets a fresh MeshBuilder, has its
 * parts added in local coordinates and is built under its field's name. The two sets return early
 * once their guard mesh exists, so repeated calls do no work. Spike bakes rotated pyramids
 * straight into a caller's builder. SafeAwakenedGarb runs BuildAwakenedGarb and, if it throws,
 * strips the garb children from the rig and logs a warning instead of passing the exception on.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// Fills one set of meshes. It is also the only source of the band meshes, because
        /// AwakenedGarbBandMeshes forwards here.
        /// </summary>
        static void ArsenalGarbMeshes()
        {
            // awgKasa is the first mesh assigned below, so a live awgKasa stands for the whole
            // set. Unity's bool conversion is false for null and for destroyed objects, so either
            // case rebuilds every mesh in this method.
            if (awgKasa) return;
            var m = new MeshBuilder();
            m.Prism(new Vector3(0f, .44f, -.02f), .58f, .04f, .24f, 12, 0f);
            awgKasa = m.Build("awgKasa");
            m = new MeshBuilder();
            m.Prism(new Vector3(0f, .47f, -.02f), .30f, .28f, .06f, 12, 0f);
            awgKasaBand = m.Build("awgKasaBand");
            m = new MeshBuilder();
            // The cords sit at x = ±.43 with the same y and z on each side. The seal boxes below
            // reuse that x and z at a lower y.
            m.Box(new Vector3(-.43f, .36f, .12f), new Vector3(.012f, .16f, .012f));
            m.Box(new Vector3(.43f, .36f, .12f), new Vector3(.012f, .16f, .012f));
            awgKasaCords = m.Build("awgKasaCords");
            m = new MeshBuilder();
            m.Box(new Vector3(-.43f, .22f, .12f), new Vector3(.012f, .13f, .065f));
            m.Box(new Vector3(.43f, .22f, .12f), new Vector3(.012f, .13f, .065f));
            awgKasaSeal = m.Build("awgKasaSeal");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, .12f, .235f), new Vector3(.42f, .16f, .05f));
            m.Box(new Vector3(0f, .03f, .225f), new Vector3(.30f, .06f, .05f));
            awgMask = m.Build("awgMask");
            m = new MeshBuilder();
            // Mirrored marks: the left pair rolls +18° and the right pair -18°. All four sit at z
            // .262, the same plane as the slits.
            m.Box(new Vector3(-.15f, .16f, .262f), new Vector3(.10f, .03f, .012f), Quaternion.Euler(0, 0, 18));
            m.Box(new Vector3(-.15f, .10f, .262f), new Vector3(.10f, .03f, .012f), Quaternion.Euler(0, 0, 18));
            m.Box(new Vector3(.15f, .16f, .262f), new Vector3(.10f, .03f, .012f), Quaternion.Euler(0, 0, -18));
            m.Box(new Vector3(.15f, .10f, .262f), new Vector3(.10f, .03f, .012f), Quaternion.Euler(0, 0, -18));
            awgMaskMarks = m.Build("awgMaskMarks");
            m = new MeshBuilder();
            // Four slits .05 apart and centred on x = 0: s = 0..3 gives x = -.075, -.025, .025,
            // .075.
            for (int s = 0; s < 4; s++)
                m.Box(new Vector3(-.075f + s * .05f, .09f, .262f), new Vector3(.016f, .07f, .010f));
            awgMaskSlits = m.Build("awgMaskSlits");
            m = new MeshBuilder();
            // A zero second radius makes a pointed four-sided prism, as Spike's note describes.
            // The two horns mirror at x = ±.15.
            m.Prism(new Vector3(-.15f, .56f, .13f), .055f, 0f, .22f, 4, Mathf.PI / 4f);
            m.Prism(new Vector3(.15f, .56f, .13f), .055f, 0f, .22f, 4, Mathf.PI / 4f);
            awgHorns = m.Build("awgHorns");
            m = new MeshBuilder();
            for (int s = 0; s < 18; s++)
            {
                // 18 boxes at 20° steps on a radius .36 ring. Yawing by -a turns each box's local
                // x axis to (cos a, 0, sin a), which points radially. For s = 9, a = π puts the
                // box at (-.36, 0, 0) with its x axis along -x.
                float a = s * Mathf.PI * 2f / 18f;
                m.Box(new Vector3(Mathf.Cos(a) * .36f, 0f, Mathf.Sin(a) * .36f),
                    new Vector3(.11f, .03f, .04f), Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f));
            }
            awgHalo = m.Build("awgHalo");
            m = new MeshBuilder();
            for (int s = 0; s < 12; s++)
            {
                float a = s * Mathf.PI * 2f / 12f;
                // 12 pointed prisms at 30° steps on a radius .4 ring, outside the halo boxes and
                // unrotated.
                m.Prism(new Vector3(Mathf.Cos(a) * .4f, 0f, Mathf.Sin(a) * .4f), .03f, 0f, .1f, 4, 0f);
            }
            awgHaloRays = m.Build("awgHaloRays");
            m = new MeshBuilder();
            // Two pyramids with their zero radius swapped, so one tapers each way. The second sits
            // exactly one height (.17) above the first: -.42 + .17 = -.25.
            m.Prism(new Vector3(0f, -.42f, -.035f), 0f, .15f, .17f, 4, Mathf.PI / 4f);
            m.Prism(new Vector3(0f, -.25f, -.035f), .15f, 0f, .17f, 4, Mathf.PI / 4f);
            awgCrest = m.Build("awgCrest");
            m = new MeshBuilder();
            m.Box(new Vector3(-.27f, -.36f, -.006f), new Vector3(.018f, .70f, .045f));
            m.Box(new Vector3(.27f, -.36f, -.006f), new Vector3(.018f, .70f, .045f));
            m.Box(new Vector3(0f, -.67f, -.006f), new Vector3(.54f, .018f, .045f));
            awgTrim2 = m.Build("awgTrim2");
            m = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
                for (int s = 0; s < 5; s++)
            {
                // Two groups of five centred at x = ±.155, at y -1.17, which match the coat tails'
                // x centres and tail trim y. For side = -1, s runs x from -.267 to -.043. Even s
                // gives height .10 and odd s gives .16.
                var p = new Vector3(side * .155f + (s - 2) * .056f, -1.17f, -.005f);
                m.Prism(p, .030f, 0f, .10f + (s % 2) * .06f, 3, Mathf.PI / 2f);
            }
            awgDawnHem = m.Build("awgDawnHem");
            m = new MeshBuilder();
            for (int s = 0; s < 4; s++)
            {
                // Four teeth at x = -.09, -.03, .03, .09, alternating heights .08 and .13, at the
                // same y as the flap trim (-.60).
                var p = new Vector3(-.09f + s * .06f, -.60f, .13f);
                m.Prism(p, .026f, 0f, .08f + (s % 2) * .05f, 3, Mathf.PI / 2f);
            }
            awgDawnFlap = m.Build("awgDawnFlap");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, -.40f, 0f), new Vector3(.20f, .07f, .20f));
            m.Box(new Vector3(0f, -.49f, 0f), new Vector3(.19f, .06f, .19f));
            awgWeights = m.Build("awgWeights");
            m = new MeshBuilder();
            foreach (float y in new[] { -.40f, -.49f })
                for (int s = 0; s < 4; s++)
            {
                // Angles 45°, 135°, 225° and 315° put a rivet at (±.074, y, ±.074) for each weight
                // band's y. That makes 8 rivets in all.
                var a = s * Mathf.PI / 2f + Mathf.PI / 4f;
                m.Box(new Vector3(Mathf.Cos(a) * .105f, y, Mathf.Sin(a) * .105f), new Vector3(.025f, .025f, .025f));
            }
            awgRivets = m.Build("awgRivets");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, -.70f, .005f), new Vector3(.20f, .32f, .22f));
            m.Box(new Vector3(0f, -.83f, .07f), new Vector3(.20f, .08f, .30f));
            awgTabi = m.Build("awgTabi");
            m = new MeshBuilder();
            m.Box(new Vector3(.03f, -.83f, .20f), new Vector3(.018f, .07f, .08f));
            awgTabiToe = m.Build("awgTabiToe");
            m = new MeshBuilder();
            // Stitches on both sides at x = ±.102 step down in y by .07 and alternate pitch
            // +28/-28. The middle one is pushed forward in z, so the run zigzags.
            m.Box(new Vector3(.102f, -.62f, 0f), new Vector3(.012f, .08f, .02f), Quaternion.Euler(28, 0, 0));
            m.Box(new Vector3(.102f, -.69f, .02f), new Vector3(.012f, .08f, .02f), Quaternion.Euler(-28, 0, 0));
            m.Box(new Vector3(.102f, -.76f, 0f), new Vector3(.012f, .08f, .02f), Quaternion.Euler(28, 0, 0));
            m.Box(new Vector3(-.102f, -.62f, 0f), new Vector3(.012f, .08f, .02f), Quaternion.Euler(28, 0, 0));
            m.Box(new Vector3(-.102f, -.69f, .02f), new Vector3(.012f, .08f, .02f), Quaternion.Euler(-28, 0, 0));
            m.Box(new Vector3(-.102f, -.76f, 0f), new Vector3(.012f, .08f, .02f), Quaternion.Euler(28, 0, 0));
            awgTabiStitch = m.Build("awgTabiStitch");
            m = new MeshBuilder();
            // Four boxes form a ring at y .39: front and back at z = ±.245, sides at x = ±.255.
            // The fifth box sits just behind the back wall, near where the tails hang.
            m.Box(new Vector3(0f, .39f, .245f), new Vector3(.53f, .075f, .035f));
            m.Box(new Vector3(0f, .39f, -.245f), new Vector3(.53f, .075f, .035f));
            m.Box(new Vector3(-.255f, .39f, 0f), new Vector3(.035f, .075f, .52f));
            m.Box(new Vector3(.255f, .39f, 0f), new Vector3(.035f, .075f, .52f));
            m.Box(new Vector3(.06f, .39f, -.27f), new Vector3(.07f, .07f, .04f));
            awgBand = m.Build("awgBand");
            m = new MeshBuilder();
            m.Box(new Vector3(.03f, .29f, -.31f), new Vector3(.05f, .2f, .018f), Quaternion.Euler(-28, 0, 10));
            m.Box(new Vector3(.1f, .27f, -.30f), new Vector3(.045f, .24f, .018f), Quaternion.Euler(-24, 0, -14));
            awgBandTails = m.Build("awgBandTails");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, .39f, .268f), new Vector3(.15f, .085f, .02f));
            awgBandPlate = m.Build("awgBandPlate");
            m = new MeshBuilder();
            m.Prism(new Vector3(0f, .39f, .262f), .085f, .085f, .022f, 8, Mathf.PI / 8f);
            awgEyeSet = m.Build("awgEyeSet");
            m = new MeshBuilder();
            // The square's z is .002 beyond the bar's, so the two front faces do not share a
            // plane.
            m.Box(new Vector3(0f, .39f, .282f), new Vector3(.11f, .045f, .012f));
            m.Box(new Vector3(0f, .39f, .284f), new Vector3(.06f, .06f, .012f));
            awgEye = m.Build("awgEye");
            m = new MeshBuilder();
            for (int s = 0; s < 5; s++)
            {
                // s = 0..4 spaces a from 30° to 150° in 30° steps on an ellipse of half-width .13
                // and half-height .10 around (0, .39). Rolling by a - 90° turns each box's long y
                // axis to angle a, pointing outward. For s = 2, a = 90° gives position (0, .49,
                // .27) and no roll.
                float a = Mathf.Lerp(30f, 150f, s / 4f) * Mathf.Deg2Rad;
                m.Box(new Vector3(Mathf.Cos(a) * .13f, .39f + Mathf.Sin(a) * .10f, .27f),
                    new Vector3(.016f, .06f, .010f), Quaternion.Euler(0, 0, a * Mathf.Rad2Deg - 90f));
            }
            awgEyeRays = m.Build("awgEyeRays");
        }

        static void AwakenedGarbBandMeshes()
        {
            // The band meshes are built inside ArsenalGarbMeshes, so this shares that set and its
            // early return.
            ArsenalGarbMeshes();
        }

        static void AwakenedGarbMeshes()
        {
            // Same guard pattern as the other set: awgCoatBack is assigned first, and a null or
            // destroyed one rebuilds every mesh below.
            if (awgCoatBack) return;
            var m = new MeshBuilder();
            m.Box(new Vector3(0f, -.36f, 0f), new Vector3(.62f, .74f, .035f));
            m.Box(new Vector3(0f, .02f, .06f), new Vector3(.66f, .06f, .14f));
            awgCoatBack = m.Build("awgCoatBack");
            m = new MeshBuilder();
            // Mirrored tails at x = ±.155, rolled ∓2°. The tail trim repeats these x values and
            // rolls, so its bottom bars follow the tails.
            m.Box(new Vector3(-.155f, -.95f, 0f), new Vector3(.28f, .44f, .033f), Quaternion.Euler(0, 0, -2f));
            m.Box(new Vector3(.155f, -.95f, 0f), new Vector3(.28f, .44f, .033f), Quaternion.Euler(0, 0, 2f));
            awgCoatTails = m.Build("awgCoatTails");
            m = new MeshBuilder();
            // Rails at x = ±.32. The studs at the end of this method use the same x.
            m.Box(new Vector3(-.32f, -.36f, 0f), new Vector3(.030f, .74f, .045f));
            m.Box(new Vector3(.32f, -.36f, 0f), new Vector3(.030f, .74f, .045f));
            m.Box(new Vector3(0f, -.72f, -.004f), new Vector3(.64f, .035f, .045f));
            awgBackTrim = m.Build("awgBackTrim");
            m = new MeshBuilder();
            m.Box(new Vector3(-.155f, -1.17f, 0f), new Vector3(.29f, .035f, .042f), Quaternion.Euler(0, 0, -2f));
            m.Box(new Vector3(.155f, -1.17f, 0f), new Vector3(.29f, .035f, .042f), Quaternion.Euler(0, 0, 2f));
            m.Box(new Vector3(-.295f, -.95f, 0f), new Vector3(.030f, .44f, .042f));
            m.Box(new Vector3(.295f, -.95f, 0f), new Vector3(.030f, .44f, .042f));
            awgTailTrim = m.Build("awgTailTrim");
            m = new MeshBuilder();
            // Same diamond construction as the crest: -.30 + .11 = -.19.
            m.Prism(new Vector3(0f, -.30f, -.030f), 0f, .090f, .110f, 4, Mathf.PI / 4f);
            m.Prism(new Vector3(0f, -.19f, -.030f), .090f, 0f, .110f, 4, Mathf.PI / 4f);
            awgBackCrystal = m.Build("awgBackCrystal");
            m = new MeshBuilder();
            // Front and back panels pitched -4° and +4°. The trim uses the front panel's -4° and a
            // z just past it.
            m.Box(new Vector3(0f, -.30f, .125f), new Vector3(.24f, .58f, .030f), Quaternion.Euler(-4, 0, 0));
            m.Box(new Vector3(0f, -.30f, -.125f), new Vector3(.20f, .52f, .030f), Quaternion.Euler(4, 0, 0));
            awgFlap = m.Build("awgFlap");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, -.60f, .128f), new Vector3(.25f, .035f, .038f), Quaternion.Euler(-4, 0, 0));
            awgFlapTrim = m.Build("awgFlapTrim");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, .67f, -.15f), new Vector3(.36f, .17f, .04f));
            m.Box(new Vector3(-.175f, .665f, -.03f), new Vector3(.04f, .16f, .26f));
            m.Box(new Vector3(.175f, .665f, -.03f), new Vector3(.04f, .16f, .26f));
            // Front wings yawed ±28° in mirror, with their x also mirrored.
            m.Box(new Vector3(-.130f, .645f, .13f), new Vector3(.1f, .13f, .035f), Quaternion.Euler(0, -28, 0));
            m.Box(new Vector3(.130f, .645f, .13f), new Vector3(.1f, .13f, .035f), Quaternion.Euler(0, 28, 0));
            awgCollar = m.Build("awgCollar");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, .755f, -.15f), new Vector3(.38f, .025f, .05f));
            m.Box(new Vector3(-.175f, .750f, -.03f), new Vector3(.05f, .025f, .27f));
            m.Box(new Vector3(.175f, .750f, -.03f), new Vector3(.05f, .025f, .27f));
            awgCollarRim = m.Build("awgCollarRim");
            m = new MeshBuilder();
            m.Box(new Vector3(-.105f, .36f, .185f), new Vector3(.045f, .50f, .03f), Quaternion.Euler(0, 0, -17f));
            m.Box(new Vector3(.105f, .36f, .185f), new Vector3(.045f, .50f, .03f), Quaternion.Euler(0, 0, 17f));
            awgLapels = m.Build("awgLapels");
            m = new MeshBuilder();
            // Diamond again: .22 + .06 = .28.
            m.Prism(new Vector3(0f, .22f, .205f), 0f, .045f, .060f, 4, Mathf.PI / 4f);
            m.Prism(new Vector3(0f, .28f, .205f), .045f, 0f, .060f, 4, Mathf.PI / 4f);
            awgClasp = m.Build("awgClasp");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, .07f, .185f), new Vector3(.50f, .085f, .035f));
            m.Box(new Vector3(0f, .07f, -.185f), new Vector3(.50f, .085f, .035f));
            m.Box(new Vector3(-.25f, .07f, 0f), new Vector3(.035f, .085f, .40f));
            m.Box(new Vector3(.25f, .07f, 0f), new Vector3(.035f, .085f, .40f));
            awgSash = m.Build("awgSash");
            m = new MeshBuilder();
            // A 45° rolled square plus two hanging strips rolled 10° and -7°.
            m.Box(new Vector3(-.16f, .07f, .215f), new Vector3(.10f, .10f, .050f), Quaternion.Euler(0, 0, 45));
            m.Box(new Vector3(-.20f, -.07f, .212f), new Vector3(.06f, .22f, .025f), Quaternion.Euler(0, 0, 10));
            m.Box(new Vector3(-.13f, -.09f, .212f), new Vector3(.06f, .26f, .025f), Quaternion.Euler(0, 0, -7f));
            awgKnot = m.Build("awgKnot");
            m = new MeshBuilder();
            // Both boxes and the rim lie at positive x and roll negatively, so the pauldron mesh
            // has a single side.
            m.Box(new Vector3(.05f, -.02f, 0f), new Vector3(.21f, .075f, .24f), Quaternion.Euler(0, 0, -16f));
            m.Box(new Vector3(.08f, -.09f, 0f), new Vector3(.17f, .06f, .21f), Quaternion.Euler(0, 0, -24f));
            awgPauldron = m.Build("awgPauldron");
            m = new MeshBuilder();
            m.Box(new Vector3(.115f, -.12f, 0f), new Vector3(.12f, .022f, .225f), Quaternion.Euler(0, 0, -24f));
            m.Box(new Vector3(.05f, .022f, 0f), new Vector3(.20f, .02f, .25f), Quaternion.Euler(0, 0, -16f));
            awgPauldronRim = m.Build("awgPauldronRim");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, -.42f, 0f), new Vector3(.17f, .07f, .17f));
            awgCuff = m.Build("awgCuff");
            m = new MeshBuilder();
            m.Box(new Vector3(0f, .47f, -.020f), new Vector3(.50f, .12f, .50f));
            m.Box(new Vector3(0f, .36f, -.23f), new Vector3(.48f, .26f, .08f));
            m.Box(new Vector3(-.235f, .36f, -.04f), new Vector3(.06f, .22f, .36f));
            m.Box(new Vector3(.235f, .36f, -.04f), new Vector3(.06f, .22f, .36f));
            // Positive roll leans a spike toward -x, so the left spikes (negative x) take positive
            // roll and lean outward. Negative pitch tips them back: pitch -38 sends +y to about
            // (0, .79, -.62).
            Spike(m, new Vector3(0f, .52f, .06f), .12f, .32f, -38f, 0f);
            Spike(m, new Vector3(-.14f, .50f, .02f), .11f, .28f, -32f, 30f);
            Spike(m, new Vector3(.14f, .50f, .02f), .11f, .28f, -32f, -30f);
            Spike(m, new Vector3(0f, .48f, -.16f), .12f, .32f, -72f, 0f);
            Spike(m, new Vector3(-.16f, .46f, -.14f), .10f, .26f, -64f, 32f);
            Spike(m, new Vector3(.16f, .46f, -.14f), .10f, .26f, -64f, -32f);
            Spike(m, new Vector3(-.24f, .40f, .02f), .08f, .18f, -12f, 72f);
            Spike(m, new Vector3(.24f, .40f, .02f), .08f, .18f, -12f, -72f);
            awgHair = m.Build("awgHair");
            m = new MeshBuilder();
            // A pitch past 90° turns the spike forward and down. Pitch 150 sends +y to about (0,
            // -.87, .5).
            Spike(m, new Vector3(-.09f, .43f, .22f), .07f, .17f, 150f, 8f);
            Spike(m, new Vector3(.04f, .44f, .23f), .065f, .15f, 158f, -6f);
            Spike(m, new Vector3(.16f, .42f, .20f), .06f, .13f, 145f, -20f);
            awgHairTips = m.Build("awgHairTips");
            m = new MeshBuilder();
            foreach (float y in new[] { -.12f, -.36f, -.60f })
            {
                // Three y levels times two sides gives 6 studs on the back trim rails.
                m.Prism(new Vector3(-.32f, y, -.030f), 0f, .028f, .035f, 4, Mathf.PI / 4f);
                m.Prism(new Vector3(.32f, y, -.030f), 0f, .028f, .035f, 4, Mathf.PI / 4f);
            }
            awgStuds = m.Build("awgStuds");
        }

        // One spike pointed along +Y, pitched by `pitch` and rolled by `roll`, baked into the given
        // builder (same material, no extra draw calls); the temporary spike mesh is destroyed again.
        static void Spike(MeshBuilder mb, Vector3 root, float radius, float height, float pitch, float roll)
        {
            // Unity's Euler applies z, then x, then y, so roll turns the spike before pitch does.
            var rot = Quaternion.Euler(pitch, 0f, roll);
            var p = new MeshBuilder();
            // Built at the origin so rot turns the spike about its own anchor before root moves
            // it.
            p.Prism(Vector3.zero, radius, 0f, height, 4, Mathf.PI / 4f);
            var spike = p.Build("spike");
            var v = spike.vertices;
            var t = spike.triangles;
            // Reads indices three at a time. Each corner is rotated, offset by root and passed to
            // Tri, so the spike lands in the caller's mesh and keeps no link to the temporary one.
            for (int i = 0; i < t.Length; i += 3)
                mb.Tri(root + rot * v[t[i]], root + rot * v[t[i + 1]], root + rot * v[t[i + 2]]);
            // Object.Destroy is not allowed outside play mode in Unity, so edit-time calls use
            // DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(spike);
            else UnityEngine.Object.DestroyImmediate(spike);
        }

        static void SafeAwakenedGarb(HumanoidRig r, HumanoidStyle st, GearLook g)
        {
            // Any exception from the build lands here, and none reaches the caller.
            try { BuildAwakenedGarb(r, st, g); }
            catch (Exception ex)
            {
                // A build that throws partway may leave garb on any of these eight parts, so all
                // of them are swept.
                foreach (var p in new[] { r.head, r.torso, r.hips, r.armL, r.armR, r.legL, r.legR, r.cape })
                {
                    // Skips parts that are null or destroyed on this rig.
                    if (!p) continue;
                    // Matches by name only, so every direct child called AwakenedGarb goes, even
                    // several on one part. Destroy is deferred, so the objects stay until the end
                    // of the frame.
                    for (int i = p.childCount - 1; i >= 0; i--)
                        if (p.GetChild(i).name == "AwakenedGarb") UnityEngine.Object.Destroy(p.GetChild(i).gameObject);
                }
                // The whole exception text goes to the log, and the rig keeps whatever else it
                // had.
                UnityEngine.Debug.LogWarning("[AwakenedGarb] fell back to the plain look: " + ex);
            }
        }
    }
}
