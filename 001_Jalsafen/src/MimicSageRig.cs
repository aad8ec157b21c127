/*
 * Builds and animates a floating robed sage figure out of box and prism pieces in Unity. Build
 * creates the transform hierarchy, stores the pivots, glow materials and colour in fields, and
 * returns the component. The hierarchy is a hovering disc carrying a toothed rim and a body with
 * head, beard, brows, a hat with a hanging charm and two arms, plus three mirror frames parented
 * straight to the root. Each frame Animate either plays a collapse driven by deathT or poses the
 * pivots, mostly through springs, from lvel, turn, AttackWeight, guard and flinch. Animate scales
 * positions by the s value that Build leaves at scale × 1.15.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>The Sage - living tetrahedra with a sigil belt and a staff-charm.</summary>
    public class MimicSageRig : FluidRig
    {
        Transform disc, rim, body, head, hat, charm, armL, armR;
        Chain beard, browL, browR;
        /// <summary>
        /// Each of these smooths one angle, stepped once per frame in Animate; wobble is kicked on
        /// a strong flinch and feeds both disc tilts.
        /// </summary>
        Spring tiltP, tiltR, hatP, hatR, charmP, charmR, nod, wobble;
        /// <summary>
        /// Kept as fields because Animate rewrites their emission colour every frame.
        /// </summary>
        Material eyes, panes, rune;
        Color glowC;
        // three orbiting tetrahedra (world-space under the disc)
        Transform[] mirrors = new Transform[3];
        /// <summary>
        /// One positional spring per mirror, pulling it toward its blended orbit, attack or guard
        /// target.
        /// </summary>
        Spring3[] mirS = new Spring3[3];

        public static MimicSageRig Build(Transform parent, Color robe, Color straw, Color glow, float scale)
        {
            var go = new GameObject("MimicSageRig"); go.transform.SetParent(parent, false);
            var r = go.AddComponent<MimicSageRig>(); r.s = scale;
            // Every build offset below is multiplied by k, and k is copied into s at the end, so
            // Animate's heights (0.85 hover, 1.55 orbit) line up with these build units.
            float k = scale * 1.15f;                       // the disc rides above the robe
            r.glowC = glow;

            var matRobe = Art.Mat("cloth", robe);
            var matLight = Art.Mat("cloth", Color.Lerp(robe, Color.white, 0.35f));
            var matStripe = Art.Mat("cloth", Art.Hex("6b3fa0"));
            var matHat = Art.Mat("cloth", straw);
            var matTrim = Art.Mat("cloth", Color.Lerp(straw, Art.Hex("d8c090"), 0.4f));
            var matSkin = Art.Mat("white", Art.Hex("dcc8bc"));
            var matBeard = Art.Mat("fur", Art.Hex("f4f0ea"));
            var matMet = Art.Metal("silver", Art.Hex("e6ecf6"));
            r.panes = new Material(FluidRig.Mirror());     // wet glossy sigil glass
            r.eyes = new Material(FluidRig.Glow(glow, 2.0f));
            r.rune = new Material(FluidRig.Glow(glow, 1.2f));

            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            // The 0.85 height matches the hover baseline Animate writes each frame, so the first
            // frame does not jump.
            r.disc = CreatureRig.Pivot(r.root, new Vector3(0, 0.85f, 0) * k, "disc");
            // levitation disc: a wide oct-leaning tetra slab with glowing half-moon grooves cut around it,
            // Escher halves of heaven and earth locked together
            FluidRig.Prism(r.disc, new Vector3(0, -0.06f, 0) * k, 0.66f * k, 0.72f * k, 0.08f * k, 12, matMet, 0f);      // underside
            FluidRig.Prism(r.disc, new Vector3(0, 0.02f, 0) * k, 0.64f * k, 0.64f * k, 0.02f * k, 12, r.panes, 0f);                              // glossy face
            FluidRig.Prism(r.disc, new Vector3(0, 0.025f, 0) * k, 0.50f * k, 0.48f * k, 0.02f * k, 12, r.rune, 15f);                             // inset glow layer
            FluidRig.Prism(r.disc, new Vector3(0, 0.03f, 0) * k, 0.46f * k, 0.46f * k, 0.02f * k, 12, r.panes);                                  // safety
            // Separate pivot so Animate can spin the teeth at 40°/s without turning the disc
            // faces.
            r.rim = CreatureRig.Pivot(r.disc, Vector3.zero, "rim");
            var matGlass = FluidRig.Glass(glow, 1.4f);
            for (int i = 0; i < 8; i++)
            {
                // foundry wedge teeth angling outward around the rim; wider, flatter, chamfered
                float a = i * 45 * Mathf.Deg2Rad;
                FluidRig.Prism(r.rim, new Vector3(Mathf.Cos(a) * 0.6f, -0.3f, Mathf.Sin(a) * 0.6f) * k,
                    0f, 0.06f * k, 0.24f * k, 4, matGlass, 45f);
                FluidRig.Box(r.rim, new Vector3(Mathf.Cos(a) * 0.6f, -0.1f, Mathf.Sin(a) * 0.6f) * k, new Vector3(0.01f, 0.14f, 0.01f) * k, matMet);
            }

            // The body rides the disc, so it inherits the disc's tilt; Animate counter-rotates it
            // by 55% of that tilt.
            r.body = CreatureRig.Pivot(r.disc, new Vector3(0, 0.04f, 0) * k, "body");
            // robe: wedge shoulder yoke angled out, narrower waist, canted front opening
            for (int i = -1; i <= 1; i += 2)
                FluidRig.Box(r.body, new Vector3(i * 0.15f, 0.08f, 0.1f) * k, new Vector3(0.38f, 0.15f, 0.17f) * k, matLight, true).localRotation = Quaternion.Euler(0, i * -24, 0);
            FluidRig.Prism(r.body, new Vector3(0, 0.02f, 0) * k, 0.32f * k, 0.22f * k, 0.26f * k, 8, matRobe, 0f);        // hips
            FluidRig.Prism(r.body, new Vector3(0, 0.24f, 0) * k, 0.22f * k, 0.16f * k, 0.34f * k, 6, matRobe, 0f, true, true);                   // torso
            FluidRig.Box(r.body, new Vector3(0, 0.27f, 0.1f) * k, new Vector3(0.36f, 0.06f, 0.2f) * k, matStripe);                                  // violet chest belt

            r.head = CreatureRig.Pivot(r.body, new Vector3(0, 0.70f, 0.04f) * k, "head");
            FluidRig.Box(r.head, Vector3.zero, new Vector3(0.26f, 0.24f, 0.24f) * k, matSkin, true);
            FluidRig.Box(r.head, new Vector3(0, -0.02f, 0.13f) * k, new Vector3(0.07f, 0.09f, 0.06f) * k, matSkin);                             // nose
            for (int i = -1; i <= 1; i += 2) FluidRig.Box(r.head, new Vector3(i * 0.07f, 0.035f, 0.125f) * k, new Vector3(0.05f, 0.025f, 0.02f) * k, r.eyes);
            // bushy wedge brows drooping downward to the sides
            r.browL = Chain.Build(r.head, new Vector3(-0.1f, 0.08f, 0.12f) * k, 2, 0.1f * k, new Vector3(0.04f, 0f, 0.03f) * k, new[] { matBeard }, outline: false, stiff: 1.8f);
            r.browR = Chain.Build(r.head, new Vector3(0.1f, 0.08f, 0.12f) * k, 2, 0.1f * k, new Vector3(0.04f, 0f, 0.03f) * k, new[] { matBeard }, outline: false, stiff: 1.8f);
            r.beard = Chain.Build(r.head, new Vector3(0, -0.09f, 0.1f) * k, 4, 0.12f * k, new Vector3(0.18f, 0f, 0.08f) * k, new[] { matBeard }, outline: true, stiff: 1.4f);

            r.hat = CreatureRig.Pivot(r.head, new Vector3(0, 0.12f, -0.03f) * k, "hat");
            FluidRig.Prism(r.hat, Vector3.zero, 0.33f * k, 0.30f * k, 0.04f * k, 10, matHat, 0f);                           // brim
            FluidRig.Prism(r.hat, new Vector3(0, 0.04f, 0) * k, 0.19f * k, 0.02f * k, 0.30f * k, 10, matTrim, 0f, true, true);                      // brim trim
            FluidRig.Prism(r.hat, new Vector3(0, 0.05f, 0) * k, 0.20f * k, 0.18f * k, 0.06f * k, 10, matStripe, 0f, false, true);                    // lean cone crown
            // The pivot sits at the crown top while the string and cube hang below it, so rotating
            // the pivot swings them like a pendulum.
            r.charm = CreatureRig.Pivot(r.hat, new Vector3(0, 0.34f, 0) * k, "charm");
            // tip swings toward the lean; glow cube follows on the string below
            FluidRig.Box(r.charm, new Vector3(0, -0.12f, 0) * k, new Vector3(0.012f, 0.24f, 0.012f) * k, matMet);
            FluidRig.Box(r.charm, new Vector3(0, -0.27f, 0) * k, Vector3.one * (0.07f * k), FluidRig.Glass(glow, 1.8f));

            // Pivots sit at the shoulders with the sleeve geometry hanging down, so Animate's
            // rotations swing each whole arm from the shoulder.
            r.armL = CreatureRig.Pivot(r.body, new Vector3(-0.21f, 0.52f, 0) * k, "armL");
            r.armR = CreatureRig.Pivot(r.body, new Vector3(0.21f, 0.52f, 0) * k, "armR");
            foreach (var am in new[] { r.armL, r.armR })
            {
                FluidRig.Box(am, new Vector3(0, -0.15f, 0) * k, new Vector3(0.11f, 0.32f, 0.11f) * k, matLight, true);
                FluidRig.Prism(am, new Vector3(0, -0.36f, 0) * k, 0.09f * k, 0.06f * k, 0.12f * k, 6, matRobe, 0f, true, true);         // hand flare
                FluidRig.Box(am, new Vector3(0, -0.38f, 0.03f) * k, Vector3.one * (0.08f * k), matSkin);
            }

            // three tetrahedra parented to root so they don't inherit the disc's lean
            for (int i = 0; i < 3; i++)
            {
                // All three start stacked at the same spot; their springs spread them onto the
                // orbit once Animate runs.
                var m = CreatureRig.Pivot(r.root, new Vector3(0, 1.5f, 0) * k, "mirror" + i);
                FluidRig.Box(m, new Vector3(0, -0.24f, 0) * k, new Vector3(0.045f, 0.18f, 0.045f) * k, matMet);       // stem
                FluidRig.Box(m, Vector3.zero, new Vector3(0.34f, 0.42f, 0.045f) * k, matMet, true);                    // frame
                FluidRig.Box(m, new Vector3(0, 0, 0.016f) * k, new Vector3(0.27f, 0.35f, 0.03f) * k, r.panes);         // glossy glass
                FluidRig.Box(m, new Vector3(0, 0.24f, 0) * k, new Vector3(0.08f, 0.08f, 0.05f) * k, FluidRig.Glow(glow, 1.6f));
                r.mirrors[i] = m;
            }
            // s is replaced by k here, after every piece has been placed.
            r.s = k;
            return r;
        }

        protected override void Animate(float dt)
        {
            // A non-positive dt calls Prewarm and skips all spring stepping this call.
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);
            if (deadPose)
            {
                // levitation fails: the disc sinks and tips, the head drops and the mirrors fall
                float d = Mathf.Clamp01(deathT / 0.7f), p = d * d;
                disc.localPosition = new Vector3(0, Mathf.Lerp(0.85f, 0.06f, p), 0) * s;
                disc.localRotation = Quaternion.Euler(Mathf.Lerp(0, 18f, d), 0, Mathf.Lerp(0, 64f, p));
                head.localRotation = Quaternion.Euler(Mathf.Lerp(0, 40f, d), 0, 0);
                for (int i = 0; i < 3; i++)
                {
                    var lp = mirrors[i].localPosition;
                    // The target is recomputed from the current position each frame with x and z
                    // scaled by 1.2, so the mirrors keep spreading outward while their height
                    // settles toward 0.05.
                    mirrors[i].localPosition = Vector3.Lerp(lp, new Vector3(lp.x * 1.2f, 0.05f, lp.z * 1.2f), dt * 6f);
                    mirrors[i].localRotation = Quaternion.Slerp(mirrors[i].localRotation, Quaternion.Euler(-90f, i * 70f, 0f), dt * 6f);
                }
                // The eye and rune glow go black, while the pane emission is left at its last
                // value.
                if (eyes) eyes.SetColor("_EmissionColor", Color.black);
                if (rune) rune.SetColor("_EmissionColor", Color.black);
                return;
            }
            // The weight a raises the hover, locks the head forward, lifts the arms and moves the
            // mirrors; guardW takes over the arms and mirrors when it is higher.
            float a = AttackWeight, guardW = Mathf.Clamp01(guard);
            if (flinch > 0.95f) wobble.Kick(90f);
            float wob = wobble.Step(0f, 2.2f, 0.25f, dt);
            // Hover bobs ±0.08 around 0.85, and full attack lifts the centre to 0.97.
            float hover = 0.85f + Mathf.Sin(t * 1.4f) * 0.08f + a * 0.12f;
            disc.localPosition = new Vector3(0, hover, 0) * s;
            // the disc leans with its motion opposed: mimicry at speed
            float tp = tiltP.Step(Mathf.Clamp(lvel.z * 3f, -14f, 14f) + wob, 1.5f, 0.5f, dt);
            float tr = tiltR.Step(Mathf.Clamp(-lvel.x * 3f - turn * 0.02f, -14f, 14f) + wob * 0.5f, 1.5f, 0.5f, dt);
            disc.localRotation = Quaternion.Euler(tp, 0, tr);
            rim.localRotation = Quaternion.Euler(0, t * 40f, 0);
            body.localRotation = Quaternion.Euler(-tp * 0.55f, 0, -tr * 0.55f);
            body.localScale = new Vector3(1, 1f + Mathf.Sin(t * 1.8f) * 0.025f, 1);

            // sin(t·0.5) exceeds 0.85 for about 17.6% of each cycle, giving a held 14° nod.
            // Otherwise the head sways ±4°, and attack blends that toward a fixed -6°.
            float nodTarget = Mathf.Sin(t * 0.5f) > 0.85f ? 14f : Mathf.Lerp(Mathf.Sin(t * 0.7f) * 4f, -6f, a);
            float n = nod.Step(nodTarget, 1.3f, 0.6f, dt);
            // The ±22° yaw sway is scaled by (1 - a), so at full attack the head faces straight
            // ahead.
            head.localRotation = Quaternion.Euler(n, Mathf.Sin(t * 0.4f) * 22f * (1 - a), 0);
            // beard and brows streamline against the lean, slow answer
            beard.Drive(Mathf.Clamp(lvel.z * 3f, -10f, 18f) + tp * 0.8f - n * 0.6f, Mathf.Clamp(-lvel.x * 3f, -16f, 16f) + tr * 0.8f, 3f, 2.2f, t, dt);
            browL.Drive(20f + tp * 0.5f, -30f, 4f, 2.6f, t, dt);
            // The right brow gets a 0.5 time offset so the pair does not move in lockstep.
            browR.Drive(20f + tp * 0.5f, 30f, 4f, 2.6f, t + 0.5f, dt);
            // hat: brim stays level, crown lags the turn; charm both leans reinforcing the mimicry
            hat.localRotation = Quaternion.Euler(hatP.Step(tp * 0.4f - n * 0.3f - 12f, 2.4f, 0.3f, dt), 0, hatR.Step(tr * 0.4f, 2.4f, 0.3f, dt));
            charm.localRotation = Quaternion.Euler(
                charmP.Step(Mathf.Clamp(lvel.z * 6f, -30f, 40f) + tp, 1.1f, 0.18f, dt),
                0,
                charmR.Step(Mathf.Clamp(-lvel.x * 6f, -30f, 30f) + tr, 1.1f, 0.18f, dt));

            // Either attack or guard raises the arms; the 6° flutter is scaled by a, so it appears
            // only while attacking.
            float h = Mathf.Max(a, guardW);
            armL.localRotation = Quaternion.Euler(Mathf.Lerp(-62f, -130f, h) + Mathf.Sin(t * 3f) * 6f * a,
                Mathf.Lerp(-28f, 0f, h), Mathf.Lerp(18f, -30f, h));
            armR.localRotation = Quaternion.Euler(Mathf.Lerp(-62f, -130f, h) + Mathf.Sin(t * 3f + 1f) * 6f * a,
                Mathf.Lerp(28f, 0f, h), Mathf.Lerp(-18f, 30f, h));
            // Eye brightness runs from 1.2×glowC at rest to 6.7×glowC with full attack and full
            // guard.
            if (eyes) eyes.SetColor("_EmissionColor", glowC * (1.2f + a * 2.5f + guardW * 3f));
            if (panes) panes.SetColor("_EmissionColor", new Color(0.3f, 0.38f, 0.5f) * (1f + guardW * 2.4f + a * 1.2f));
            if (rune) rune.SetColor("_EmissionColor", glowC * (0.8f + Mathf.Sin(t * 2f) * 0.2f + guardW * 2.5f + a * 1.5f));

            for (int i = 0; i < 3; i++)
            {
                // 2.094 rad is about 120°, which spaces the three mirrors evenly on a circle of
                // radius 1.
                float ang = t * 0.8f + i * 2.094f;
                Vector3 orb = new Vector3(Mathf.Cos(ang) * 1.0f, 1.55f + Mathf.Sin(t * 1.3f + i * 2f) * 0.12f, Mathf.Sin(ang) * 1.0f);
                // Attack slots sit in a row in front at x = -0.4, 0 and 0.4, with the middle one
                // 0.14 higher. Guard slots fan out at -38°, 0° and 38° on a radius of 1.1.
                Vector3 atk = new Vector3((i - 1) * 0.4f, 1.5f + (i == 1 ? 0.14f : 0f), 0.95f);
                float sa = (i - 1) * 38f * Mathf.Deg2Rad;
                Vector3 guardp = new Vector3(Mathf.Sin(sa) * 1.1f, 1.25f, Mathf.Cos(sa) * 1.1f);
                float wOrb = Mathf.Clamp01(1f - a - guardW);
                // The three targets are blended by weight and normalised by the weight sum, and
                // the 0.001 floor avoids dividing by zero. With a = 0.5 and guardW = 0.5, the
                // orbit weight is 0, the attack weight is 0.25 and the guard weight is 0.5. That
                // gives a target one third attack and two thirds guard, because the attack weight
                // is multiplied by (1 - guardW).
                Vector3 target = (orb * wOrb + atk * a * (1 - guardW) + guardp * guardW) / Mathf.Max(0.001f, wOrb + a * (1 - guardW) + guardW);
                mirrors[i].localPosition = mirS[i].Step(target * s, 2f + i * 0.2f, 0.55f, dt);
                // Guard faces each mirror outward along its fan angle, attack spins it at 360·(1 +
                // 0.3i)°/s, and idle faces along its orbit direction with a ±30° sway.
                Quaternion want = guardW > 0.5f ? Quaternion.Euler(0, sa * Mathf.Rad2Deg, 0)
                    : a > 0.5f ? Quaternion.Euler(0, 0, t * 360f * (1f + i * 0.3f))
                    : Quaternion.LookRotation(new Vector3(orb.x, 0, orb.z)) * Quaternion.Euler(0, Mathf.Sin(t + i) * 30f, 0);
                // 1 - exp(-8·dt) keeps the smoothing rate independent of frame time; at 60 fps it
                // closes about 12.5% of the gap each frame.
                mirrors[i].localRotation = Quaternion.Slerp(mirrors[i].localRotation, want, 1f - Mathf.Exp(-dt * 8f));
                // Guard enlarges the mirrors up to 1.75×, eased at the same rate as the rotation.
                float sc = 1f + guardW * 0.75f;
                mirrors[i].localScale = Vector3.Lerp(mirrors[i].localScale, Vector3.one * sc, 1f - Mathf.Exp(-dt * 8f));
            }
        }
    }
}
