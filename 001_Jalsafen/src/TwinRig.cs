/*
 * Builds and animates a jointed figure from boxes and prisms hung on a hierarchy of pivots, with a
 * two-tier skirt, three hanging chains and a spinning disc of glass spokes and metal teeth on the
 * right forearm. Build creates the hierarchy, picks a light or dark palette once, and stores every
 * pivot, chain and size in fields. Animate then rewrites those pivots' local rotations, positions
 * and scales on each call, so it depends on Build having filled them. Motion comes from a
 * speed-driven gait phase, springs that smooth lean, head and skirt, and an occasional timed spin
 * that flares the skirt and raises the arms.
 */
using UnityEngine;

namespace Jalsafen {
    public class TwinRig : FluidRig {
        /// <summary>
        /// Pivots assigned in Build; Animate only writes their local transforms and never creates
        /// or reparents them.
        /// </summary>
        Transform hips, torso, head, shL, shR, elL, elR, legL, legR, kneeL, kneeR,
                  ring, skirt1, skirt2;
        Chain sleeveL, sleeveR, hairRibbon;
        /// <summary>
        /// Each spring smooths one target across calls: spinS the spin rate, leanP pitch, leanR
        /// roll, headS head nod, skirtS skirt flare.
        /// </summary>
        Spring spinS, leanP, leanR, headS, skirtS;
        /// <summary>
        /// phase is the gait angle in radians, spinYaw the accumulated hip yaw in degrees,
        /// pirouetteT the seconds left in the current spin.
        /// </summary>
        float phase, spinYaw, pirouetteT;

        /// <summary>
        /// Every offset and size is multiplied by scale, so scale 2 doubles both where a part sits
        /// and how big it is.
        /// </summary>
        public static TwinRig Build(Transform parent, bool dark, float scale) {
            var holder = new GameObject("TwinRig");
            holder.transform.SetParent(parent, false);
            var r = holder.AddComponent<TwinRig>();
            // Stored before building because Animate multiplies hip height by this.s.
            r.s = scale; r.dark = dark;
            float s = scale;

            Color coat  = dark ? Art.Hex("2c2840") : Art.Hex("f4eee6");
            Color gold  = dark ? Art.Hex("d8e4f4") : Art.Hex("f0c870"); // dark: chakram silver
            Color frock = dark ? Art.Hex("5a4c80") : Art.Hex("fff8f0");
            Color skin  = dark ? Art.Hex("3e3660") : Art.Hex("f2dcc8");

            var cloth = Art.Mat("cloth", coat, null, 0.05f);
            var metal = Art.Metal(dark ? "silver" : "gold", gold);
            var white = Art.Mat("cloth", skin, null, 0.05f);

            // Lerp at 0.3 moves skin 30% of the way toward the trim colour.
            var goldM  = Art.Mat("cloth", Color.Lerp(skin, gold, 0.3f), null, 0.05f);
            // The second colour is the frock colour darkened to 12% on red and green and 16% on
            // blue.
            var skirtL = Art.Mat("cloth", frock, new Color(frock.r * 0.12f, frock.g * 0.12f, frock.b * 0.16f), 0.05f);
            var skirtG = Art.Mat("cloth", Color.Lerp(frock, gold, 0.4f), new Color(gold.r * 0.15f, gold.g * 0.15f, gold.b * 0.15f), 0.05f);

            var lip   = Art.Mat("white", dark ? Art.Hex("b8b0c8") : Art.Hex("f0e2d8"), null, 0.05f);
            var hair  = Art.Mat("fur", dark ? Art.Hex("eceaf4") : Art.Hex("2a2232"), null, 0.05f);
            var eyeM  = FluidRig.Mirror();
            var glass = FluidRig.Glass(dark ? Art.Hex("b8c8ff") : Art.Hex("ffe0a0"), 1.6f);

            // Hips sit 1.0 units up and each leg hangs 0.10 units to its side, all in multiples of
            // s.
            r.root = CreatureRig.Pivot(holder.transform, Vector3.zero, "root");
            r.hips = CreatureRig.Pivot(r.root, new Vector3(0f, 1.0f, 0f) * s, "hips");
            r.legL = CreatureRig.Pivot(r.hips, new Vector3( -0.10f, 0f, 0f) * s, "legL");
            r.legR = CreatureRig.Pivot(r.hips, new Vector3(  0.10f, 0f, 0f) * s, "legR");
            // Each leg gets a thigh, a knee pivot 0.50 down, a shin and a metal foot block pushed
            // 0.05 forward; the knee is filed by comparing against legL.
            foreach (var lg in new[] { r.legL, r.legR }) {
                FluidRig.Box(lg, new Vector3(0f, -0.25f, 0f) * s, new Vector3(.11f, .52f, .12f) * s, cloth, true);
                var knee = CreatureRig.Pivot(lg, new Vector3(0f, -0.50f, 0f) * s, "knee");
                FluidRig.Box(knee, new Vector3(0f, -0.22f, 0f) * s, new Vector3(.085f, .46f, .095f) * s, cloth, true);
                FluidRig.Box(knee, new Vector3(0f, -0.47f, 0.05f) * s, new Vector3(.08f, .06f, .17f) * s, metal, false);
                if (lg == r.legL) r.kneeL = knee; else r.kneeR = knee;
            }

            // Skirt coat from the hips, two folds so the bottom is visibly gold
            r.skirt1 = CreatureRig.Pivot(r.hips, Vector3.zero, "skirt1");
            // skirt1 pivots at the hip origin, so Animate's scaling flares it around the waist,
            // and skirt2, as its child, inherits that flare.
            FluidRig.Prism(r.skirt1, new Vector3(0f, -0.30f, 0f) * s,
                0.36f * s, 0.18f * s, 0.32f * s, 10, white, 0f, true);
            r.skirt2 = CreatureRig.Pivot(r.skirt1, new Vector3(0f, -0.28f, 0f) * s, "skirt2");
            FluidRig.Prism(r.skirt2, new Vector3(0f, -0.20f, 0f) * s,
                0.48f * s, 0.36f * s, 0.20f * s, 10, goldM, 0f, true);
            // Same centre as the fold above but slightly wider and only 0.03 tall, so it shows as
            // a rim at the hem.
            FluidRig.Prism(r.skirt2, new Vector3(0f, -0.20f, 0f) * s, // the gold fold
                0.50f * s, 0.49f * s, 0.03f * s, 10, metal, 0f, false);

            // Torso shares the hip origin: hips carry the spin yaw, and torso lean is applied on
            // top of it.
            r.torso = CreatureRig.Pivot(r.hips, Vector3.zero, "torso");
            FluidRig.Prism(r.torso, Vector3.zero, 0.15f * s, 0.21f * s, 0.62f * s, 6, cloth, 0f, true);
            // the front band of the coat
            FluidRig.Box(r.torso, new Vector3(0f, 0.10f, 0f) * s,
                new Vector3(.34f, .06f, .26f) * s, metal, false);
            // a stripe up each side
            for (int zz = -1; zz <= 1; zz += 2)
                FluidRig.Prism(r.torso, new Vector3(zz * 0.20f, 0.56f, 0f) * s,
                    0.08f * s, 0.05f * s, 0.10f * s, 6, goldM, 0f, true);

            r.head = CreatureRig.Pivot(r.torso, new Vector3(0f, 0.80f, 0.01f) * s, "head");
            FluidRig.Box(r.head, Vector3.zero, new Vector3(.22f, .26f, .22f) * s, lip, true);
            // the lens, on the side that depends on the theme
            float side = dark ? 1f : -1f;
            // side is +1 for dark and -1 for light; the mirror lens goes on that side and the
            // small dark mark on the opposite side.
            FluidRig.Box(r.head, new Vector3(side * 0.055f, 0.03f, 0.110f) * s,
                new Vector3(.13f, .16f, .03f) * s, eyeM, true);
            FluidRig.Box(r.head, new Vector3(-side * 0.055f, 0.04f, 0.112f) * s,
                new Vector3(.035f, .02f, .01f) * s, Art.Mat("white", Art.Hex("2a2232"), null, 0.05f), false);
            // hair
            FluidRig.Box(r.head, new Vector3(0f, 0.12f, -0.03f) * s, new Vector3(.24f, .09f, .24f) * s, hair, false);
            // the bun, the stick through it, and the ribbon hanging out of it
            FluidRig.Box(r.head, new Vector3(0f, 0.22f, -0.12f) * s,
                new Vector3(.15f, .15f, .15f) * s, hair, true);
            FluidRig.Box(r.head, new Vector3(0f, 0.22f, -0.12f) * s,
                new Vector3(.04f, .04f, .26f) * s, metal, false);
            // Six links hang from just behind the bun.
            r.hairRibbon = Chain.Build(r.head, new Vector3(0f, 0.20f, -0.20f) * s,
                6, 0.15f * s, new Vector3(0.07f, 0f, 0.012f) * s, new[] { skirtG }, false, 1.5f);

            // The key picks a shoulder offset of -0.21 or +0.21 and which pair of fields receives
            // the shoulder and elbow.
            foreach (var ss in new[] { "L", "R" }) {
                Transform sh = CreatureRig.Pivot(r.torso,
                    new Vector3(ss == "L" ? -0.21f : 0.21f, 0.58f, 0f) * s, "sh" + ss);
                FluidRig.Box(sh, new Vector3(0f, -0.20f, 0f) * s, new Vector3(.085f, .42f, .085f) * s, cloth, true);
                Transform el = CreatureRig.Pivot(sh, new Vector3(0f, -0.42f, 0f) * s, "el" + ss);
                FluidRig.Box(el, new Vector3(0f, -0.16f, 0f) * s, new Vector3(.075f, .32f, .075f) * s, lip, true);
                FluidRig.Box(el, new Vector3(0f, -0.28f, 0f) * s, new Vector3(.11f, .05f, .11f) * s, metal, false);
                if (ss == "L") r.shL = sh; else r.shR = sh;
                if (ss == "L") r.elL = el; else r.elR = el;
            }
            // cuff sleeves hanging from the elbows
            r.sleeveL = Chain.Build(r.elL, new Vector3(0f, -0.30f, 0f) * s, 7, 0.20f * s,
                new Vector3(0.24f, 0f, 0.012f) * s, new[] { skirtL, skirtL, skirtG }, false, 1.15f);
            // Both sleeves have identical geometry; in Animate they differ only in the sign of the
            // flare trail and a one-second time offset.
            r.sleeveR = Chain.Build(r.elR, new Vector3(0f, -0.30f, 0f) * s, 7, 0.20f * s,
                new Vector3(0.24f, 0f, 0.012f) * s, new[] { skirtL, skirtL, skirtG }, false, 1.15f);

            // chakram — the little disc he keeps at his wrist (right wrist).
            r.ring = CreatureRig.Pivot(r.elR, new Vector3(0f, -0.36f, 0.14f) * s, "chakram");
            // Fourteen spokes spaced 360/14, about 25.7 degrees apart, sit on a 0.30 radius in the
            // XZ plane; turning each by 90 minus its angle lays its long x side tangent to the
            // circle.
            int ringN = 14;
            for (int i = 0; i < ringN; i++) {
                float a = i * (360f / ringN) * Mathf.Deg2Rad;
                var spoke = FluidRig.Box(r.ring, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.30f * s,
                    new Vector3(.12f, .03f, .05f) * s, glass, false);
                spoke.localRotation = Quaternion.Euler(0f, -i * (360f / ringN) + 90f, 0f);
            }
            // Teeth sit at 45, 135, 225 and 315 degrees on a 0.34 radius, just outside the spokes.
            for (int dd = 0; dd < 4; dd++) {     // four teeth
                float a = (dd * 90f + 45f) * Mathf.Deg2Rad;
                var tooth = FluidRig.Prism(r.ring, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.34f * s,
                    0.04f * s, 0f, 0.12f * s, 4, metal, 45f, false);
                tooth.localRotation = Quaternion.Euler(0f, -dd * 90f - 45f, -90f);
            }

            return r;
        }

        /// <summary>
        /// Countdown in seconds to the next allowed spin; starting at 3 rules out a spin during the
        /// first 3 seconds of animation.
        /// </summary>
        float pirouetteCd = 3f;

        protected override void Animate(float dt) {
            // A zero or negative step skips animation and calls Prewarm instead.
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);

            if (deadPose) {
                // Shadows the scale field, which is why the next line uses this.s; SmoothStep
                // clamps, so the pose settles once deathT reaches 1. At s = 0.5 the hips drop to
                // 0.65 units, while the torso, using s*s, has only reached a quarter of its 60
                // degrees.
                float s = Mathf.SmoothStep(0f, 1f, deathT / 1f);
                hips.localPosition = new Vector3(0f, Mathf.Lerp(1.0f, 0.30f, s), 0f) * this.s;
                legL.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -80f, s), 0f, 0f);
                kneeL.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 120f, s), 0f, 0f);
                legR.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 10f, s), 0f, 0f);
                kneeR.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 100f, s), 0f, 0f);
                torso.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 60f, s * s), 0f, 0f);
                head.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 30f, s), 0f, Mathf.Lerp(0f, 20f, s));
                shL.localRotation = shR.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -30f, s), 0f, 0f);
                skirt1.localScale = Vector3.one * (1f + s * 0.2f);
                // The chains keep being driven with fixed targets so cloth still settles after
                // death.
                sleeveL.Drive(10f, -20f, 0f, 0f, t, dt, 0.32f);
                sleeveR.Drive(10f, 20f, 0f, 0f, t, dt, 0.32f);
                hairRibbon.Drive(30f, 0f, 0, 0, t, dt, 0.32f);
                return;
            }

            // sp reaches 1 at speed 8. The phase rate is (3.2 + 6.5sp) times max(0.06, sp): about
            // 0.19 rad/s standing still and 9.7 at full speed.
            float sp = Mathf.Clamp01(speedNow / 8f);
            phase += dt * (3.2f + sp * 6.5f) * Mathf.Max(0.06f, sp);
            float prep = Preparation, strike = StrikeWeight;

            pirouetteCd -= dt;
            // A spin needs an expired cooldown, speed above 4.8 and attack weight under 0.1; it
            // then lasts 0.55 s, and the next one waits 2.5 to 5 s.
            if (pirouetteCd <= 0f && sp > 0.6f && AttackWeight < 0.1f) {
                pirouetteCd = Random.Range(2.5f, 5f);
                pirouetteT = 0.55f;
            }
            float spinTarget = 0f;
            if (pirouetteT > 0f) { pirouetteT -= dt; spinTarget = 660f; }
            // The target adds 660 deg/s while spinning, 1300 times strike weight and the inherited
            // spinRate. Below 30 deg/s the yaw eases back to zero by a factor of 1 - exp(-7dt),
            // about 11% per frame at 60 fps.
            float spinRateV = spinS.Step(spinTarget + strike * 1300f + spinRate, 3f, 0.8f, dt);
            spinYaw += spinRateV * dt;
            if (Mathf.Abs(spinRateV) < 30f)
                spinYaw = Mathf.LerpAngle(spinYaw, 0f, 1f - Mathf.Exp(-dt * 7f));

            // Flare is 0 at rest and reaches 1 at 700 deg/s.
            float skirtFlare = Mathf.Clamp01(Mathf.Abs(spinRateV) / 700f);

            // Height is 1.04 plus a bounce of up to 0.07 at full speed, minus 0.18 at full
            // preparation, plus a 0.01 breathing sway.
            hips.localPosition = new Vector3(0f, 1.0f + (0.04f + Mathf.Abs(Mathf.Sin(phase)) * 0.07f * sp - prep * 0.18f)
                                                        + Mathf.Sin(t * 1.8f) * 0.01f, 0f) * s;
            // Forward velocity times 1.6 is clamped to -10 to 14 degrees; preparation adds up to
            // 14 and flinch subtracts up to 16.
            float lean = leanP.Step(Mathf.Clamp(lvel.z * 1.6f, -10f, 14f) + prep * 14f - flinch * 16f, 1.8f, 0.55f, dt);
            float roll = leanR.Step(Mathf.Clamp(-lvel.x * 1.6f - turn * 0.02f, -14f, 14f), 1.8f, 0.55f, dt);
            // Yaw goes on the hips only, while roll is split half on the hips and half on the
            // torso.
            hips.localRotation = Quaternion.Euler(0f, spinYaw, roll * 0.5f);
            torso.localRotation = Quaternion.Euler(lean, Mathf.Sin(phase) * 8f * sp, roll * 0.5f);

            float skirtV = skirtS.Step(skirtFlare, 2.5f, 0.4f, dt);
            // At full flare the skirt widens to 1.25 and shortens to 0.8.
            skirt1.localScale = new Vector3(1f + skirtV * 0.25f, 1f - skirtV * 0.2f, 1f + skirtV * 0.25f);
            skirt1.localRotation = Quaternion.Euler(Mathf.Clamp(lvel.z * 1.2f, -6f, 10f), 0f, 0f);

            // legs — on a spin the right knee comes up
            legL.localRotation = Quaternion.Euler(Mathf.Sin(phase) * 30f * sp - prep * 30f, 0f, -skirtFlare * 10f);
            // Legs swing in opposite phase, tuck forward 30 degrees at full preparation, and flare
            // splays them 10 degrees outward.
            legR.localRotation = Quaternion.Euler(-Mathf.Sin(phase) * 30f * sp - prep * 30f, 0f, skirtFlare * 10f);
            kneeL.localRotation = Quaternion.Euler(Mathf.Max(0f, -Mathf.Sin(phase - 0.5f)) * 50f * sp + prep * 55f, 0f, 0f);
            // Max(0, ...) bends each knee on only half the cycle, offset 0.5 rad; flare adds up to
            // 70 degrees to the right knee only.
            kneeR.localRotation = Quaternion.Euler(Mathf.Max(0f, Mathf.Sin(phase - 0.5f)) * 50f * sp + prep * 55f + skirtFlare * 70f, 0f, 0f);

            // arms: idle pump, raised out while preparing or spinning
            float pump = Mathf.Sin(t * 1.3f), sway = Mathf.Sin(t * 2.6f);
            // Whichever of preparation or flare is larger moves the arms from the idle pump toward
            // -10 pitch and ±95 roll, held straight out.
            float dukeW = Mathf.Max(prep, skirtFlare);
            shL.localRotation = Quaternion.Euler(
                Mathf.Lerp(-30f + pump * 25f, -10f, dukeW),
                sway * 20f,
                Mathf.Lerp(-25f + pump * 10f, -95f, dukeW));
            shR.localRotation = Quaternion.Euler(
                Mathf.Lerp(-30f - pump * 25f, -10f, dukeW),
                -sway * 20f,
                Mathf.Lerp(25f - pump * 10f, 95f, dukeW));
            elL.localRotation = Quaternion.Euler(Mathf.Lerp(-40f + sway * 15f, -5f, dukeW), 0f, 0f);
            elR.localRotation = Quaternion.Euler(Mathf.Lerp(-40f - sway * 15f, -5f, dukeW), 0f, 0f);

            // Only the pitch is spring-smoothed; yaw follows the gait and roll follows time
            // directly.
            head.localRotation = Quaternion.Euler(
                headS.Step(Mathf.Sin(t * 0.8f) * 6f - prep * 10f, 1.3f, 0.6f, dt),
                -Mathf.Sin(phase) * 10f * sp, Mathf.Sin(t * 0.6f) * 10f);

            // The chakram ring keeps twirling all through it — the signature.
            ring.localRotation = Quaternion.Euler(0f, t * (240f + strike * 900f), 0f);

            // Forward speed times 5 is clamped to -20 to 50, plus a constant 8; trail comes from
            // sideways speed and turning.
            float drive = Mathf.Clamp(lvel.z * 5f, -20f, 50f) + 8f;
            float trail = Mathf.Clamp(-lvel.x * 5f - turn * 0.05f, -40f, 40f);
            sleeveL.Drive(drive - skirtFlare * 10f, trail - skirtFlare * 70f, 12f, 2.6f, t, dt, 0.32f);
            // The one-second offset keeps the sleeves out of step, and flare pushes their trails
            // 70 degrees in opposite directions.
            sleeveR.Drive(drive - skirtFlare * 10f, trail + skirtFlare * 70f, 12f, 2.6f, t + 1f, dt, 0.32f);
            hairRibbon.Drive(drive * 1.2f + 20f + skirtFlare * 40f, trail, 8f, 3.4f, t, dt, 0.32f);
        }
    }
}
