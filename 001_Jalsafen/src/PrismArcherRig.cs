/*
 * Builds a faceted crystal archer out of pivot transforms, prisms and boxes, then poses it each
 * frame. Build creates the hierarchy under a parent and stores the pivots it will move later in
 * fields, so it must run before Animate. Animate reads movement speed, attack weights, flinch and
 * death state, which are not set in this code, and turns them into joint rotations,
 * spring-smoothed lean, turn and recoil, glow levels and ribbon motion. The continuously
 * accumulated run phase and the two per-rig glow materials are the state carried between frames.
 * AimString stretches the two thin string boxes from each bow tip to the moving pinch point.
 */
using UnityEngine;

namespace Jalsafen
{
    public class PrismArcherRig : FluidRig
    {
        /// <summary>
        /// Ribbons read only indices 1 to 4 for their base colour and indices 2 to 5 for the blend
        /// colour, since `(i + 2) % 6` never wraps for i up to 3.
        /// </summary>
        static readonly Color[] rainbow = new Color[]{ Art.Hex("ff7a8a"), Art.Hex("ffb870"), Art.Hex("f8ec7a"),
            Art.Hex("8af0a8"), Art.Hex("8ac8ff"), Art.Hex("c49aff") };

        Transform hips, torso, head, crown, shL, shR, elL, elR, legL, legR, kneeL, kneeR;
        Transform bow, stringMid, strTop, strBot;
        Chain[] ribbons;
        Transform[] skirt;
        Spring turnY, leanP, recoilS, headS;
        Material coreM, nockM;
        /// <summary>
        /// Run-cycle angle in radians. It only ever accumulates, and the leg, hip and skirt sines
        /// read it.
        /// </summary>
        float phase;

        public static PrismArcherRig Build(Transform parent, Color crystal, Color glow, float scale)
        {
            var root = new GameObject("PrismArcherRig");
            root.transform.SetParent(parent, false);
            var r = root.AddComponent<PrismArcherRig>();
            // Animate multiplies every rest position by `s` again, so its offsets must stay equal
            // to the unscaled ones used here.
            r.s = scale;
            float s = scale;
            var gM = Glass(crystal, 0.3f);
            var gA = Glass(Color.Lerp(crystal, Art.Hex("c8b0ff"), 0.4f), 0.42f);
            var gB = Glass(Color.Lerp(crystal, Art.Hex("ff9ac8"), 0.5f), 0.55f);
            var met = Art.Metal("silver", Art.Hex("e8eef8"));
            // The glow materials are copied so that the per-frame `SetColor` calls in Animate
            // change only this rig's core and nock.
            r.coreM = new Material(Glow(glow, 2.6f));
            r.nockM = new Material(Glow(Color.white, 3f));
            var gHead = Glass(Art.Hex("fff4d0"), 1.1f);

            r.root = Pivot(root.transform, Vector3.zero, "root");
            // feet (body hangs from hips)
            r.hips = Pivot(r.root, new Vector3(0f, 1.06f, 0f) * s, "hips");
            r.legL = Pivot(r.hips, new Vector3(-0.13f, 0f, 0f) * s, "legL");
            r.legR = Pivot(r.hips, new Vector3(0.13f, 0f, 0f) * s, "legR");
            foreach (var hip in new[] { r.legL, r.legR })
            {
                var lo = Prism(hip, new Vector3(0, -0.52f, 0) * s, 0.07f * s, 0.13f * s, 0.52f * s, 4, gM);
                // The knee sits at the bottom of the 0.52-long upper leg prism, so the shin hangs
                // from its end.
                var knee = Pivot(hip, new Vector3(0, -0.52f, 0) * s, "knee");
                var pt = Prism(knee, new Vector3(0, 0.02f, 0.06f) * s, 0f, 0.07f * s, 0.14f * s, 4, gB);
                pt.localRotation = Quaternion.Euler(-20, 0, 0);
                Prism(knee, new Vector3(0, -0.5f, 0) * s, 0.04f * s, 0.08f * s, 0.5f * s, 4, gA);
                Prism(knee, new Vector3(0, -0.53f, 0.08f) * s, 0.07f * s, 0.01f * s, 0.08f * s, 4, met).localRotation = Quaternion.Euler(90, 0, 0);
                if (hip == r.legL) r.kneeL = knee; else r.kneeR = knee;
            }
            // shard skirt
            r.skirt = new Transform[6];
            for (int i = 0; i < 6; i++)
            {
                // Shards sit at 30, 90, 150 and so on degrees. For i = 0 the offset is (0.147,
                // 0.02, 0.075) times s, because the ring is slightly narrower front to back.
                float a = (i * 60f + 30f) * Mathf.Deg2Rad;
                var sh = Pivot(r.hips, new Vector3(Mathf.Cos(a) * 0.17f, 0.02f, Mathf.Sin(a) * 0.15f) * s, "shard" + i);
                Prism(sh, new Vector3(0, -0.34f, 0) * s, 0.01f * s, 0.08f * s, 0.34f * s, 4, i % 2 == 0 ? gA : gB);
                // The tilt is derived from the same angle, so each shard flares outward. At 30
                // degrees the rotation is about 7 degrees on X and -12.1 degrees on Z. Animate
                // recomputes this base tilt every frame.
                sh.localRotation = Quaternion.Euler(Mathf.Sin(a) * 14f, 0, -Mathf.Cos(a) * 14f);
                r.skirt[i] = sh;
            }

            r.torso = Pivot(r.hips, Vector3.zero, "torso");
            Prism(r.torso, new Vector3(0, 0.02f, 0) * s, 0.09f * s, 0.30f * s, 0.36f * s, 4, gM);
            Prism(r.torso, new Vector3(0, 0.38f, 0) * s, 0.30f * s, 0.12f * s, 0.42f * s, 4, gM);
            // core gem
            Box(r.torso, new Vector3(0, 0.4f, 0) * s, Vector3.one * (0.14f * s), r.coreM);
            // collar
            Box(r.torso, new Vector3(0, 0.64f, 0) * s, new Vector3(0.56f, 0.06f, 0.18f) * s, met);
            // shoulder plates
            for (int i = -1; i <= 1; i += 2)
            {
                var p = Prism(r.torso, new Vector3(i * 0.30f, 0.66f, 0) * s, 0.15f * s, 0f, 0.34f * s, 4, gA);
                p.localRotation = Quaternion.Euler(0, 0, -i * 55f);
            }
            // head
            r.head = Pivot(r.torso, new Vector3(0, 1.0f, 0) * s, "head");
            Prism(r.head, new Vector3(0, -0.18f, 0) * s, 0.17f * s, 0.17f * s, 0.36f * s, 3, gHead, 0f);
            Box(r.head, Vector3.zero, Vector3.one * (0.08f * s), r.coreM);
            // tiny halo gems
            r.crown = Pivot(r.head, new Vector3(0, 0.32f, 0) * s, "crown");
            for (int i = 0; i < 3; i++)
            {
                float a = i * 120f * Mathf.Deg2Rad;
                Prism(r.crown, new Vector3(Mathf.Cos(a) * 0.12f, 0, Mathf.Sin(a) * 0.12f) * s, 0.04f * s, 0f, 0.16f * s, 4, gB, 45, false);
            }
            // shoulders / arms
            r.shL = Pivot(r.torso, new Vector3(-0.28f, 0.62f, 0) * s, "shL");
            r.shR = Pivot(r.torso, new Vector3(0.28f, 0.62f, 0) * s, "shR");
            foreach (var sp in new[] { r.shL, r.shR }) Prism(sp, new Vector3(0, -0.42f, 0) * s, 0.04f * s, 0.07f * s, 0.42f * s, 4, gM);
            r.elL = Pivot(r.shL, new Vector3(0, -0.42f, 0) * s, "elL");
            r.elR = Pivot(r.shR, new Vector3(0, -0.42f, 0) * s, "elR");
            foreach (var ep in new[] { r.elL, r.elR })
            {
                Prism(ep, new Vector3(0, -0.4f, 0) * s, 0.035f * s, 0.055f * s, 0.4f * s, 4, gA);
                Box(ep, new Vector3(0, -0.04f, 0) * s, new Vector3(0.1f, 0.06f, 0.1f) * s, met);
            }
            // BOW — A-frame chunk through the left hand; aims with the right-hand string pull
            r.bow = Pivot(r.elL, new Vector3(0, -0.44f, 0.02f) * s, "bow");
            var bowGlass = Glass(Color.Lerp(crystal, Color.white, 0.5f), 1.1f);
            var top = new Vector3(0f, 0.74f, 0.04f); var bot = new Vector3(0f, -0.74f, 0.04f);
            var knock = new Vector3(0f, 0f, 0.4f);
            // Two straight limbs, top to knock and knock to bottom. Each box is centred at the
            // midpoint of its pair, given the pair's distance as height, and rotated so its local
            // up follows the limb. For the top limb, `(0, -0.74, 0.36)` has a length of about
            // 0.823, times s.
            foreach (var pr in new[] { new[] { top, knock }, new[] { knock, bot } })
            {
                var a = pr[0] * s; var b = pr[1] * s;
                var arm = Box(r.bow, (a + b) * 0.5f, new Vector3(0.035f * s, (b - a).magnitude, 0.05f * s), bowGlass);
                arm.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
            }
            Box(r.bow, new Vector3(0, 0f, 0.36f) * s, new Vector3(0.07f, 0.14f, 0.07f) * s, met); // metal grip
            // Glowing gems sit at y = -0.74 and +0.74, the same tip points that Animate passes to
            // AimString.
            for (int i = -1; i <= 1; i += 2) Box(r.bow, new Vector3(0, i * 0.74f, 0.04f) * s, Vector3.one * (0.06f * s), r.coreM);
            // STRING — two Box segments from tips to string origin
            r.stringMid = Pivot(r.bow, new Vector3(0, 0f, 0.04f) * s, "string");
            Box(r.stringMid, Vector3.zero, Vector3.one * (0.06f * s), r.nockM); // glowing nock between
            // Both string segments start near-zero in size. AimString takes over their position,
            // rotation and scale every frame.
            r.strTop = Box(r.bow, Vector3.zero, Vector3.one * 0.001f, r.nockM);
            r.strBot = Box(r.bow, Vector3.zero, Vector3.one * 0.001f, r.nockM);

            // ribbons off the torso back
            r.ribbons = new Chain[4];
            for (int i = 0; i < 4; i++)
            {
                var root2 = Pivot(r.torso, new Vector3(-0.18f + i * 0.12f, 0.62f, -0.12f) * s, "ribbon" + i);
                // Ribbon roots are spread from -0.18 to 0.18 across the back. The last argument
                // grows by 0.08 per ribbon, so the ribbons do not share one value.
                r.ribbons[i] = Chain.Build(root2, Vector3.zero, 7, 0.22f * s, new Vector3(0.19f, 0, 0.015f) * s,
                    new[] { Glow(rainbow[i + 1], 0.45f), Glow(Color.Lerp(rainbow[i + 1], rainbow[(i + 2) % rainbow.Length], 0.5f), 0.4f) }, false, 1.25f + i * 0.08f);
            }
            return r;
        }

        protected override void Animate(float dt)
        {
            // A zero or negative step only prewarms, and no pose is written.
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);
            float vanish = UpdateVanish(dt);
            // As vanish goes from 0 to 1, the rig shrinks faster in height than in width. At
            // vanish = 1 the scale is (0.3, 0.1, 0.3). The floors stop it from reaching zero.
            root.localScale = new Vector3(Mathf.Max(0.05f, 1f - vanish * 0.7f), Mathf.Max(0.04f, 1f - vanish * 0.9f), Mathf.Max(0.05f, 1f - vanish * 0.7f));
            if (deadPose)
            {
                // SmoothStep clamps, so the collapse finishes 0.8 seconds of deathT in and then
                // holds.
                float t2 = Mathf.SmoothStep(0f, 1f, deathT / 0.8f);
                hips.localPosition = new Vector3(0, Mathf.Lerp(1.06f, 0.32f, t2), 0) * s;
                kneeL.localRotation = kneeR.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 110f, t2), 0, 0);
                legL.localRotation = legR.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -70f, t2), 0, 0);
                torso.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 50f, t2), 0, 0);
                // The head drops down and forward along an eased (t²) path, separate from the
                // torso's pitch.
                head.localPosition = Vector3.Lerp(new Vector3(0, 1.0f, 0), new Vector3(0, 0.1f, 0.8f), t2 * t2) * s;
                if (coreM) coreM.SetColor("_EmissionColor", Color.black);
                foreach (var ch in ribbons) ch.Drive(-60f * t2, 0, 0, 0, this.t, dt);
                return;
            }
            // A speed of 2.75 gives sp = 0.5 and a phase rate of (2.6 + 2.5) × 0.5 = 2.55 rad/s.
            // At rest the rate is 2.6 × 0.08 ≈ 0.21 rad/s, but the limb terms multiplied by sp
            // stay still.
            float sp = Mathf.Clamp01(speedNow / 5.5f);
            phase += dt * (2.6f + sp * 5f) * Mathf.Max(0.08f, sp);
            float prep = Preparation, str = StrikeWeight, att = AttackWeight;
            // Yaw eases toward 72 degrees as the attack weight rises. Hips, torso, arms, head and
            // ribbons each take a different share of it.
            float turn = turnY.Step(att * 72f, 2.4f, 0.6f, dt);

            // body — run cycle when moving, soft hover-bob when idle
            hips.localPosition = new Vector3(0, 1.06f + Mathf.Abs(Mathf.Cos(phase)) * 0.05f * sp + Mathf.Sin(t * 1.5f) * 0.012f, 0) * s;
            hips.localRotation = Quaternion.Euler(0, turn * 0.4f, Mathf.Sin(phase) * 4f * sp);
            legL.localRotation = Quaternion.Euler(Mathf.Sin(phase) * 32f * sp - att * 8f, 0, -att * 6f);
            legR.localRotation = Quaternion.Euler(-Mathf.Sin(phase) * 32f * sp + att * 12f, 0, att * 6f);
            kneeL.localRotation = Quaternion.Euler(Mathf.Max(0f, -Mathf.Sin(phase - 0.6f)) * 40f * sp + att * 10f, 0, 0);
            kneeR.localRotation = Quaternion.Euler(Mathf.Max(0f, Mathf.Sin(phase - 0.6f)) * 40f * sp + att * 14f, 0, 0);
            for (int i = 0; i < skirt.Length; i++)
            {
                float a = (i * 60f + 30f) * Mathf.Deg2Rad;
                // Forward velocity lifts the shards with negative `sin(a)` by 1.3 and the others
                // by 0.4, so one side of the skirt flares more than the other.
                skirt[i].localRotation = Quaternion.Euler(
                    Mathf.Sin(a) * 14f + Mathf.Clamp(lvel.z * 3f, -10, 20) * (Mathf.Sin(a) < 0 ? 1.3f : 0.4f) + Mathf.Sin(phase * 2f + i) * 5f * sp,
                    0, -Mathf.Cos(a) * 14f);
            }
            // torso — tilt into motion + string recoil flick on release
            if (str > 0.97f) recoilS.Kick(-120f);
            if (flinch > 0.95f) recoilS.Kick(-80f);
            float recoil = recoilS.Step(0f, 3f, 0.35f, dt);
            float lean = leanP.Step(Mathf.Clamp(lvel.z * 1.8f, -8f, 12f), 1.6f, 0.6f, dt);
            torso.localRotation = Quaternion.Euler(lean + recoil * 0.05f, turn * 0.6f, 0);
            head.localPosition = new Vector3(0, 1.0f + Mathf.Sin(t * 1.9f) * 0.03f, 0) * s;
            // The head yaw keeps spinning at 40 degrees per second, offset by the turn.
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.7f) * 10f, t * 40f - turn, headS.Step(Mathf.Sin(t * 0.5f) * 12f, 1f, 0.5f, dt));
            crown.localRotation = Quaternion.Euler(0, -t * 120f, 0);
            // Core glow is about 1.8 at rest and rises to about 4.8 at full preparation, with a
            // wobble of ±0.3.
            if (coreM) coreM.SetColor("_EmissionColor", Color.white * (1.8f + prep * 3f + Mathf.Sin(t * 3f) * 0.3f));

            // bow: hold up (and face toward aim). arms: draw hand pulls back along the string.
            shL.localRotation = Quaternion.Euler(Mathf.Lerp(Mathf.Sin(phase) * 22f * sp - 8f, -90f, att), Mathf.Lerp(0, turn * -0.9f, att), Mathf.Lerp(-8f, 0, att));
            elL.localRotation = Quaternion.Euler(Mathf.Lerp(-12f, 0f, att), 0, 0);
            // The draw is full when preparation is 1 and strike is 0. It snaps back to 0 as the
            // strike weight reaches 1.
            float drawFrac = prep * (1f - str);
            shR.localRotation = Quaternion.Euler(Mathf.Lerp(-Mathf.Sin(phase) * 22f * sp - 8f, -88f, att) + recoil * 0.1f, Mathf.Lerp(0, turn * -0.9f, att), Mathf.Lerp(8f, -4f, att));
            // At full attack and full draw, the right elbow folds to -150 degrees.
            elR.localRotation = Quaternion.Euler(Mathf.Lerp(-14f, -150f * drawFrac, att), 0, 0);
            bow.localRotation = Quaternion.Euler(Mathf.Lerp(30f, 0f, att), Mathf.Lerp(0f, 90f, att), 0f);
            // release hand world position; string pinches at the bow's nock when released, stretches back while drawn.
            Vector3 hand = elR.TransformPoint(new Vector3(0, -0.4f, 0) * s);
            Vector3 handInBow = bow.InverseTransformPoint(hand);
            // At a draw of 0 the pinch rests at z = 0.04s. While drawn it follows the hand's depth
            // inside the bow's frame. Min keeps that depth from passing forward of the rest line.
            Vector3 pinchLocal = Vector3.Lerp(new Vector3(0, 0f, 0.04f) * s, new Vector3(0, 0f, Mathf.Min(handInBow.z, 0.04f * s)), drawFrac);
            stringMid.localPosition = pinchLocal;
            if (nockM) nockM.SetColor("_EmissionColor", Color.white * (1.2f + drawFrac * 6f));
            AimString(strTop, new Vector3(0f, 0.74f, 0.04f) * s, pinchLocal);
            AimString(strBot, new Vector3(0f, -0.74f, 0.04f) * s, pinchLocal);

            // loose: kick the ribbons
            if (str > 0.97f) foreach (var ch in ribbons) ch.Kick(-60f, 0f);
            // The four ribbons get a sideways fan of -13.5, -4.5, 4.5 and 13.5 degrees, and each
            // is given a time offset of 0.4 × i.
            for (int i = 0; i < ribbons.Length; i++)
                ribbons[i].Drive(Mathf.Clamp(lvel.z * 7f, -10, 70) + 22f + recoil * 0.2f,
                    Mathf.Clamp(-lvel.x * 7f - turn * 0.06f, -50, 50) + (i - 1.5f) * 9f, 9f, 3.2f + i * 0.3f, t + i * 0.4f, dt);
        }

        void AimString(Transform seg, Vector3 a, Vector3 b)
        {
            if (!seg) return;
            // The length floor keeps the division below defined when the pinch point meets a tip.
            Vector3 d = b - a; float len = Mathf.Max(0.001f, d.magnitude);
            seg.localPosition = (a + b) * 0.5f;
            seg.localRotation = Quaternion.FromToRotation(Vector3.up, d / len);
            // Lengths are divided by 0.001, the size the segments were built with in Build. A
            // length of 0.5 gives a Y scale of 500, and the width stays at 0.02 × s over 0.001.
            seg.localScale = new Vector3(0.02f * s / 0.001f, len / 0.001f, 0.02f * s / 0.001f);
        }
    }
}
