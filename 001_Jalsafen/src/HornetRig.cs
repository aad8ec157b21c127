/*
 * Builds and animates a wasp-like creature out of boxes, prisms, antenna chains, legs and wings
 * under a pivot hierarchy. Build creates each part, parents it under root, body, abdomen or head,
 * and keeps the moving pivots in fields. Animate runs once per frame. A non-positive dt only calls
 * Prewarm. Otherwise Track runs first, and then either the death pose or the live pose is written.
 * In the live pose, most joint angles and the hover height come from a Spring's Step, whose target
 * mixes the inherited attack weights, local velocity and timer t.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Black chitin wasp, six segmented legs, translucent
    /// wings at blur-frequency; abdomen curls into a stinger before the dart.</summary>
    public class HornetRig : FluidRig
    {
        /// <summary>
        /// Pivots assigned once by Build; Animate only writes their local position and rotation.
        /// </summary>
        Transform body, abd, head, mandL, mandR;
        Transform[] wings = new Transform[4];
        Transform[] legs = new Transform[6];
        /// <summary>
        /// Smoothing state for the live pose: hover gives height, tilt and roll give body pitch and
        /// roll, curl bends the abdomen, bite opens the mandibles, and recoil's output is added
        /// into the tilt target.
        /// </summary>
        Spring hover, tilt, roll,
               curl, recoil, bite;
        Chain antL, antR;

        public static HornetRig Build(Transform parent, Color band, Color gold, float scale)
        {
            GameObject go = new GameObject("HornetRig"); go.transform.SetParent(parent, false);
            HornetRig r = go.AddComponent<HornetRig>();
            // The scale is stored in r.s because Animate multiplies its heights by it, so the
            // animated hover stays in proportion to the built offsets.
            r.s = scale; float s = scale;
            var chitin = HiveKit.Chitin(Art.Hex("1a120c"));
            var band2 = HiveKit.Chitin(band);
            var goldM = Art.Metal("gold", gold);
            var eye = HiveKit.Eye();
            var wingM = Art.UnlitMat("white", new Color(1f, 0.9f, 0.7f, 0.38f), transparent: true, cullFront: false);
            var abdomen = HiveKit.Chitin(Art.Hex("a83a1a"));

            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.body = CreatureRig.Pivot(r.root, new Vector3(0, 1.9f, 0) * s, "body");
            Box(r.body, Vector3.zero, new Vector3(0.6f, 0.55f, 0.75f) * s, chitin, true);
            Box(r.body, new Vector3(0, 0.2f, 0.1f) * s, new Vector3(0.5f, 0.2f, 0.5f) * s, abdomen, false); // sting pack
            Box(r.body, new Vector3(0, 0, -0.45f) * s, new Vector3(0.18f, 0.18f, 0.25f) * s, chitin, false);
            r.abd = CreatureRig.Pivot(r.body, new Vector3(0, -0.05f, -0.55f) * s, "abd");
            for (int i = 0; i < 6; i++)                                  // tapering abdomen, the actual wasp shape
            {
                float f = i / 5f;
                // The width follows a sine arc, so the abdomen swells and then tapers. At i=0
                // w≈0.30, at i=2 (f=0.4, angle 1.48) w≈0.48, and at i=5 (angle 2.8) w≈0.20.
                float w = Mathf.Sin(Mathf.Lerp(0.6f, 2.8f, f)) * 0.42f + 0.06f;
                // Segments step back from z -0.15 to -1.30 and sink by up to 0.25, and the band
                // material alternates with chitin on even segments.
                Box(r.abd, new Vector3(0f, -f * 0.25f, -0.15f - f * 1.15f) * s,
                    new Vector3(w * 1.8f, w * 1.6f, 0.26f) * s, i % 2 == 0 ? band2 : chitin, true);
            }
            Prism(r.abd, new Vector3(0f, -0.3f, -1.42f) * s, 0.07f * s, 0f, 0.55f * s, 4, goldM, 0.785f)
                .localRotation = Quaternion.Euler(-100, 0, 0);  // sting at the tail tip

            r.head = CreatureRig.Pivot(r.body, new Vector3(0f, 0.08f, 0.48f) * s, "head");
            Box(r.head, Vector3.zero, new Vector3(0.48f, 0.44f, 0.34f) * s, band2, true);
            HiveKit.Eyes(r.head, new Vector3(0.22f, 0.06f, 0.06f), 0.28f, s, eye);
            for (int i = 0; i < 3; i++)                                  // ocelli
                Box(r.head, new Vector3((i - 1) * 0.06f, 0.2f, 0.14f) * s, Vector3.one * 0.04f * s,
                    HiveKit.GlowM(Art.Hex("ffd060"), 2f), false);
            r.mandL = CreatureRig.Pivot(r.head, new Vector3(-0.12f, -0.2f, 0.16f) * s, "mandL");
            r.mandR = CreatureRig.Pivot(r.head, new Vector3(0.12f, -0.2f, 0.16f) * s, "mandR");
            foreach (var m in new[] { r.mandL, r.mandR })
            {
                // side is -1 for the left mandible and +1 for the right, so one loop mirrors the
                // teeth.
                int side = m == r.mandL ? -1 : 1;
                // On the left side, the teeth's x runs -0.02, 0.02, 0.06, so they step inward and
                // forward, and each one is yawed a further 22 degrees. The right side is the
                // mirror image.
                for (int i = 0; i < 3; i++)                              // inner teeth
                    Box(m, new Vector3(side * (0.02f - i * 0.04f), -0.04f - i * 0.04f, 0.06f + i * 0.07f) * s,
                        new Vector3(0.06f, 0.06f, 0.1f) * s, goldM, i == 0).localRotation = Quaternion.Euler(0, side * i * -22f, 0);
            }
            r.antL = Chain.Build(r.head, new Vector3(-0.1f, 0.2f, 0.12f) * s, 3, 0.18f * s, new Vector3(0.035f, 0, 0.035f) * s, new[] { chitin }, false, 2f);
            r.antR = Chain.Build(r.head, new Vector3(0.1f, 0.2f, 0.12f) * s, 3, 0.18f * s, new Vector3(0.035f, 0, 0.035f) * s, new[] { chitin }, false, 2f);

            for (int i = 0; i < 6; i++)
            {
                int side = i % 2 == 0 ? -1 : 1;
                // i/2 is integer division, so legs come in pairs at z 0.25, 0 and -0.25, with even
                // i on the left.
                r.legs[i] = HiveKit.Leg(r.body, new Vector3(side * 0.28f, -0.25f, 0.25f - (i / 2) * 0.25f), 1.1f, side, s, chitin, band2);
            }
            for (int i = 0; i < 4; i++)                                  // two pairs — real hornets have four wings
            {
                int side = i % 2 == 0 ? -1 : 1;
                // The first two wings sit forward at z 0.05 and get the larger 1.3/0.34 values.
                // The hind pair sits at -0.2 and gets 0.95/0.26.
                r.wings[i] = HiveKit.Wing(r.body, new Vector3(side * 0.22f, 0.3f, i < 2 ? 0.05f : -0.2f),
                    i < 2 ? 1.3f : 0.95f, i < 2 ? 0.34f : 0.26f, side, s, wingM);
            }
            return r;
        }

        protected override void Animate(float dt)
        {
            // A zero or negative dt skips Track and all posing.
            if (dt <= 0f)
            { Prewarm(); return; }
            Track(dt);
            if (deadPose)
            {
                // The fall lasts 0.7 s, and the height eases in by k². At deathT 0.35, k=0.5 gives
                // y=1.9−1.5×0.25=1.525, while the roll turns linearly to 170 degrees, onto the
                // back.
                float k = Mathf.Clamp01(deathT / 0.7f);
                body.localPosition = new Vector3(0, Mathf.Lerp(1.9f, 0.4f, k * k), 0) * s;
                body.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(0, 170, k));
                // The legs twitch with an amplitude of 30×(1−k), so they are still once k reaches
                // 1.
                for (int i = 0; i < 6; i++)
                    legs[i].localRotation = Quaternion.Euler(Mathf.Sin(deathT * 14 + i) * 30f * (1 - k), 0, 0);
                return;
            }
            float prep = Preparation, strike = StrikeWeight;
            // recoil is kicked only while flinch is above 0.95, and its Step is given a target of
            // 0.
            if (flinch > 0.95f) recoil.Kick(-50f);
            float recoilP = recoil.Step(0, 3f, 0.35f, dt);
            // Hover target example: idle it is 1.9±0.16. Full Preparation raises it to 2.4, and
            // full StrikeWeight drops it by 1, to 0.9 with no preparation.
            float hoverY = hover.Step(1.9f + Mathf.Sin(t * 2.6f) * 0.16f + prep * 0.5f - strike * 1f, 2.5f, 0.5f, dt);
            body.localPosition = new Vector3(0, hoverY, 0) * s;
            // Forward velocity pitches the body, clamped to [-12, 24] degrees. Sideways velocity
            // and turn roll it within ±35.
            body.localRotation = Quaternion.Euler(
                tilt.Step(Mathf.Clamp(lvel.z * 2.2f, -12f, 24f) + recoilP - prep * 15f + strike * 30f, 2f, 0.45f, dt),
                0,
                roll.Step(Mathf.Clamp(-lvel.x * 3f - turn * 0.05f, -35f, 35f), 2f, 0.45f, dt));
            abd.localRotation = Quaternion.Euler(
                curl.Step(18f + Mathf.Sin(t * 2.6f) * 6f + prep * 45f + strike * 30f, 3f, 0.45f, dt),
                Mathf.Sin(t * 1.3f) * 8f, 0);
            // Mandibles open with whichever attack phase is stronger, plus an idle chatter of up
            // to 0.2 while sin is positive. At m=1 they swing 35 degrees apart in opposite yaw.
            float m = bite.Step(Mathf.Max(prep, strike) + Mathf.Max(0f, Mathf.Sin(t * 1.7f)) * 0.2f, 6f, 0.5f, dt);
            mandL.localRotation = Quaternion.Euler(0, -m * 35f, 0);
            mandR.localRotation = Quaternion.Euler(0, m * 35f, 0);
            // The head's side-to-side sweep is scaled by 1−AttackWeight, so it holds straight at
            // full attack.
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.4f) * 6, Mathf.Sin(t * 0.8f) * 18f * (1f - AttackWeight), 0);
            for (int i = 0; i < 6; i++)
                legs[i].localRotation = Quaternion.Euler(35f + Mathf.Sin(t * 3f + i) * 10f + Mathf.Clamp(lvel.z * 3f, -10f, 30f), 0, 0);
            // The two antennae get mirrored second arguments (−20/20), and the right one's time is
            // offset by 0.5 so they do not move in lockstep.
            antL.Drive(-40f + Mathf.Clamp(lvel.z * 4f, -10f, 40f), -20f, 6f, 3f, t, dt, 0.32f);
            antR.Drive(-40f + Mathf.Clamp(lvel.z * 4f, -10f, 40f), 20f, 6f, 3f, t + 0.5f, dt, 0.32f);
            // Fast wing beat dwarfs the hover and sells the blur
            float beat = Mathf.Sin(t * 64f) * 40f;
            // At 64 rad/s the beat repeats about every 0.098 s, swinging each wing ±40 degrees
            // around a 12-degree bias.
            for (int i = 0; i < 4; i++)
            {
                int side = i % 2 == 0 ? -1 : 1;
                // side mirrors the left and right wings. The fore pair is yawed 6 degrees and the
                // hind pair 22.
                wings[i].localRotation = Quaternion.Euler(0, side * (i < 2 ? 6f : 22f), side * -(beat + 12f));
            }
        }
    }
}
