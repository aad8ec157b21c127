using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Mirrorshell — a heavy acrylic CREATURE: a broad low body under a big rounded shell,
    /// four sturdy legs, a wide reptile jaw on a thick neck, and bright eyes.
    ///
    /// SHELL. The shell is a dome ringed by a low bevelled metal rim and covered in rings of
    /// plates: each plate is its OWN faceted prism (6 sides) with an inner mirror sheet set a
    /// touch narrower on top of it, so every plate is a small framed table standing off the
    /// dome. A few plates carry glints that flare one by one as the creature animates.
    ///
    /// SHAPE:
    ///   - a broad, LOW, flat-bottomed body under a BIG dome; the shell reads first
    ///   - short legs under the body edges, each with a foot block and three toes
    ///   - a head with a broad snout, a jaw, eye stripes and eyelids
    ///   - a thick wrist-like neck between the shell and the head
    ///   - a short tail
    ///
    /// MOTION:
    ///   - a diagonal gait on four legs, with a bobbing and rolling body
    ///   - the neck lunges forward and back; the jaw gapes on the wind-up and leads the bite
    ///   - as the shell closes, the legs, neck and tail pull in and shrink under it
    ///   - on death the body sinks, the legs splay up and the head folds over
    /// </summary>
    public class MirrorshellRig : FluidRig
    {
        // body/shell
        private Transform body, shellT, neck, neck2, head, jaw, lidL, lidR, tail;
        private Transform[] legs = new Transform[4];
        private Transform[] glints = new Transform[5];
        private Vector3[] legBase = new Vector3[4];
        private Spring neckZ, headP, bodyRoll, bite, shellS, hurt;
        private float blinkT = 3f, phase;
        private float spinYaw = 0f;   // steered yaw — accumulates at the spin rate

        public static MirrorshellRig Build(Transform parent, Color skin, Color shellRim, float scale)
        {
            var go = new GameObject("MirrorshellRig");
            go.transform.SetParent(parent, false);
            var m = go.AddComponent<MirrorshellRig>();
            m.s = scale; float s = scale;
            Material rose = Art.Mat("rock", skin, null, 0.05f);
            Material blush = Art.Mat("rock", Color.Lerp(skin, Color.white, 0.30f), null, 0.05f);
            Material rim = Art.Metal("silver", shellRim);
            Material mir = FluidRig.Mirror();
            Material plateMat = Art.Mat("rock", Art.Hex("ece6ea"), null, 0.05f);
            Material eyeW = Art.Mat("white", Art.Hex("f4efe6"), null, 0.05f);
            Material pupil = Art.Mat("white", Art.Hex("1a1622"), null, 0.05f);
            Material eyeLight = Art.Mat("ice", Art.Hex("f8f4f6"), new Color(0.15f, 0.14f, 0.17f), 0.7f);
            Material glint = FluidRig.Glow(Color.white, 3f);

            m.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            m.body = CreatureRig.Pivot(m.root, new Vector3(0, 0.95f, 0) * s, "body");
            // flat-bottomed low body, largely hidden under the bigger shell
            FluidRig.Box(m.body, new Vector3(0, -0.28f, 0) * s, new Vector3(1.7f, 0.42f, 2.1f) * s, blush, true);
            m.shellT = CreatureRig.Pivot(m.body, Vector3.zero, "shell");
            var dome = new MeshBuilder().Tex(32);
            dome.Blob(Vector3.zero, new Vector3(1.05f, 0.74f, 1.22f) * s, 1471, 0.06f, true);
            Art.MeshObject("dome", dome.Build("shellDome"), plateMat, m.shellT, Vector3.zero, true);
            // --- shell rim: a low beveled berm around the dome (metal) ---
            FluidRig.Prism(m.shellT, new Vector3(0, -0.22f, 0) * s, 1.22f * s, 1.16f * s, 0.20f * s, 14, rim, 0f, true, true);
            // --- rings of shell plates: metal prisms with mirror sheets on top ---
            const int rings = 4;
            float[] lat = { 14f, 40f, 64f, 90f };
            int[] per = { 12, 9, 5, 1 };
            int gi = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int k = 0; k < per[ring]; k++)
                {
                    // Each ring is rotated half a plate step from the one below (k + ring·0.5), so
                    // the plates stagger like scales. The top ring has a single plate at 90°
                    // latitude, which caps the pole.
                    float lon = (k + ring * 0.5f) * 360f / per[ring];
                    float la = lat[ring] * Mathf.Deg2Rad, lo = lon * Mathf.Deg2Rad;
                    // a plate's OUTWARD AXIS is the ellipsoid's surface normal, and it sits
                    // on the ellipsoid's surface, so each plate stands off the dome.
                    Vector3 outdir = new Vector3(Mathf.Cos(lo) * Mathf.Cos(la) / 1.08f,
                                                 Mathf.Sin(la) / 0.78f,
                                                 Mathf.Sin(lo) * Mathf.Cos(la) / 1.25f).normalized;
                    Vector3 pos = new Vector3(Mathf.Cos(lo) * Mathf.Cos(la) * 1.08f,
                                              Mathf.Sin(la) * 0.78f,
                                              Mathf.Sin(lo) * Mathf.Cos(la) * 1.25f);
                    // The two lower rings share a plate size. The cap plate is largest, and ring 2
                    // has the smallest plates because its ring holds only five.
                    float len = (ring == 3 ? 0.34f : ring == 2 ? 0.26f : 0.30f);
                    // the plate's body table is a faceted prism with its own visible side wall
                    Transform plateAxis = FluidRig.Prism(m.shellT, pos * s, len * 1.12f * s, len * 1.02f * s, 0.06f * s, 6, rim, 30f, false, true);
                    plateAxis.localRotation = Quaternion.FromToRotation(Vector3.up, outdir);
                    // the inner mirror sheet — the same faceted prism, a touch NARROWER (and
                    // shorter) so its silhouette sits INSIDE the plate's.
                    FluidRig.Prism(plateAxis, new Vector3(0, 0.04f, 0) * s,
                                   len * 0.92f * s, len * 0.86f * s, 0.04f * s, 6, mir, 30f, false, false);
                    // Plates are chosen for glints by the (ring·7 + k) mod 6 pattern. The index is
                    // bounded by the array, so at most 5 glints are made and later matches are
                    // skipped.
                    if ((ring * 7 + k) % 6 == 1 && gi < m.glints.Length)
                        m.glints[gi++] = FluidRig.Box(plateAxis, new Vector3(len * 0.30f, 0.07f, len * 0.20f) * s, new Vector3(0.08f, 0.02f, 0.08f) * s, glint, false);
                }
            }
            // paint-stipple dots — small crystals set around the shell's edge
            for (int k = 0; k < 9; k++)
            {
                // Nine dots at 40° steps starting from 20° cover the full circle. The radii 1.20
                // and 1.32 keep them near the rim's footprint, and k mod 2 and k mod 3 alternate
                // their height and size.
                float a = (k * 40f + 20f) * Mathf.Deg2Rad;
                var dot = FluidRig.Box(m.shellT, new Vector3(Mathf.Cos(a) * 1.20f, -0.10f + (k % 2) * 0.08f, Mathf.Sin(a) * 1.32f) * s, Vector3.one * (0.14f + (k % 3) * 0.06f) * s, eyeLight, false);
                dot.localRotation = Quaternion.Euler(k * 23f, k * 41f, k * 17f);
            }
            // --- neck (wrist-like blocks) ---
            m.neck = CreatureRig.Pivot(m.body, new Vector3(0, -0.06f, 1.12f) * s, "neck");
            FluidRig.Box(m.neck, new Vector3(0, 0.02f, 0.18f) * s, new Vector3(0.44f, 0.42f, 0.44f) * s, rose, true);
            FluidRig.Box(m.neck, new Vector3(0, -0.12f, 0.20f) * s, new Vector3(0.36f, 0.12f, 0.40f) * s, blush, false);
            m.neck2 = CreatureRig.Pivot(m.neck, new Vector3(0, 0.06f, 0.36f) * s, "neck2");
            FluidRig.Box(m.neck2, new Vector3(0, 0.04f, 0.16f) * s, new Vector3(0.38f, 0.38f, 0.38f) * s, rose, true);
            // --- head: smaller than the body outline, a broad snout block, a jaw, eye stripes
            // with glowing eyes, and eyelids ---
            m.head = CreatureRig.Pivot(m.neck2, new Vector3(0, 0.12f, 0.34f) * s, "head");
            FluidRig.Box(m.head, new Vector3(0, 0.04f, 0.12f) * s, new Vector3(0.52f, 0.42f, 0.58f) * s, blush, true);
            FluidRig.Box(m.head, new Vector3(0, 0.27f, 0.08f) * s, new Vector3(0.30f, 0.06f, 0.30f) * s, eyeLight, false);
            var crown = FluidRig.Prism(m.head, new Vector3(0, -0.04f, 0.42f) * s, 0.13f * s, 0.02f * s, 0.26f * s, 4, rim, 45f, true, true);
            // The four-sided prism is tipped 90° so that its length runs forward along the snout.
            crown.localRotation = Quaternion.Euler(90f, 0, 0);
            m.jaw = CreatureRig.Pivot(m.head, new Vector3(0, -0.14f, 0.04f) * s, "jaw");
            FluidRig.Box(m.jaw, new Vector3(0, -0.02f, 0.20f) * s, new Vector3(0.42f, 0.10f, 0.40f) * s, rose, true);
            for (int side = -1; side <= 1; side += 2)
            {
                // eye stripe on the side of the head
                FluidRig.Box(m.head, new Vector3(side * 0.25f, 0.10f, 0.22f) * s, new Vector3(0.05f, 0.10f, 0.10f) * s, pupil, false);
                FluidRig.Box(m.head, new Vector3(side * 0.265f, 0.13f, 0.24f) * s, new Vector3(0.03f, 0.035f, 0.035f) * s, FluidRig.Glow(Art.Hex("bfe0ff"), 2.2f), false);
                // eyelid
                var lid = CreatureRig.Pivot(m.head, new Vector3(side * 0.26f, 0.17f, 0.22f) * s, "lid");
                FluidRig.Box(lid, new Vector3(0, -0.04f, 0f) * s, new Vector3(0.06f, 0.08f, 0.12f) * s, blush, false);
                if (side < 0) m.lidL = lid; else m.lidR = lid;
            }
            // --- four sturdy legs from under the body edges ---
            Vector3[] lp = { new Vector3(-0.78f, -0.30f, 0.78f), new Vector3(0.78f, -0.30f, 0.78f), new Vector3(-0.78f, -0.30f, -0.74f), new Vector3(0.78f, -0.30f, -0.74f) };
            for (int i = 0; i < 4; i++)
            {
                // The rest offsets are stored pre-scaled. The gait and death poses lerp away from
                // these, so they must match the pivot positions set here.
                m.legBase[i] = lp[i] * s;
                var leg = CreatureRig.Pivot(m.body, lp[i] * s, "leg" + i);
                FluidRig.Box(leg, new Vector3(0, -0.22f, 0) * s, new Vector3(0.46f, 0.50f, 0.46f) * s, rose, true);
                FluidRig.Box(leg, new Vector3(0, -0.52f, 0.04f) * s, new Vector3(0.52f, 0.18f, 0.58f) * s, blush, true);
                // a crystal on the outer side of each leg
                FluidRig.Box(leg, new Vector3(lp[i].x > 0 ? 0.20f : -0.20f, -0.18f, 0.10f) * s, Vector3.one * 0.12f * s, eyeLight, false);
                for (int t = -1; t <= 1; t++)
                    FluidRig.Box(leg, new Vector3(t * 0.15f, -0.56f, 0.31f) * s, new Vector3(0.09f, 0.08f, 0.08f) * s, eyeW, false);
                m.legs[i] = leg;
            }
            // --- short tail ---
            m.tail = CreatureRig.Pivot(m.body, new Vector3(0, -0.20f, -1.20f) * s, "tail");
            var sp = FluidRig.Prism(m.tail, Vector3.zero, 0.13f * s, 0.01f * s, 0.36f * s, 4, rose, 45f, true, true);
            // The tail prism is tipped past vertical (-100°) so it points backward and slightly
            // down.
            sp.localRotation = Quaternion.Euler(-100f, 0, 0);
            return m;
        }

        protected override void Animate(float dt)
        {
            // A non-positive dt takes the prewarm path without touching springs or phase.
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);
            float sh = shellS.Step(Mathf.Clamp01(shell), 3.2f, 0.7f, dt);
            // LIGHT ON THE SHELL: the plate glints flare one by one, and stay lit while
            // the shell is closed.
            for (int i = 0; i < glints.Length; i++)
                if (glints[i]) glints[i].localScale = Vector3.one * Mathf.Max(0.01f, Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 0.9f + i * 1.7f)), 12f) * 1.6f + (shell > 0.5f ? 1f : 0f));

            if (deadPose)
            {   // sinks to the ground with the legs splayed up and the neck and head folded over
                // The death pose completes 0.8 s after deathT starts. SmoothStep clamps k to
                // [0,1], so the pose holds once it is reached. The early return skips gait, blink
                // and spring updates while dead.
                float k = Mathf.SmoothStep(0, 1, deathT / 0.8f);
                body.localPosition = new Vector3(0, Mathf.Lerp(0.95f, 0.50f, k), 0) * s;
                for (int i = 0; i < 4; i++)
                {
                    // Front legs (0, 1) pitch to -70° and rear legs to +70°. The side, read from
                    // the sign of the rest x, picks the ±60° roll, so the legs splay outward.
                    legs[i].localRotation = Quaternion.Euler(Mathf.Lerp(0f, i < 2 ? -70f : 70f, k), 0, Mathf.Lerp(0f, legBase[i].x < 0 ? -60f : 60f, k));
                }
                neck.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 35f, k), Mathf.Lerp(0f, 20f, k), 0);
                head.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 25f, k), 0, Mathf.Lerp(0f, 30f, k));
                // The death pose widens the lids by up to 1.8x. The same Vector3 is copied to both
                // lids, so lidR is assumed to exist whenever lidL does.
                if (lidL) { lidL.localScale = new Vector3(1, 1 + k * 0.8f, 1); lidR.localScale = lidL.localScale; }
                return;
            }
            // The speed factor saturates at a speed of 3.5 and is cut by shell closure. Every gait
            // term is multiplied by it, so a closed shell stops the walk even while the creature
            // is moving.
            float poseSpd = Mathf.Clamp01(speedNow / 3.5f) * (1f - sh);
            // Phase advances at a rate that grows with speed, and that rate is scaled again by
            // speed. Below a speed factor of 0.15 it is held at 0.15, so an idle creature still
            // drifts slowly through the gait instead of freezing mid-step. The closed shell (sh =
            // 1) drives poseSpd to 0, which leaves only that slow idle drift.
            phase += dt * (2.2f + poseSpd * 3.6f) * Mathf.Max(0.15f, poseSpd);
            float prep = Preparation, wind = StrikeWeight;
            // The hurt spring is kicked only while flinch is above 0.95. Since the kick is applied
            // every frame the flinch stays above that level, a long flinch keeps re-kicking it.
            if (flinch > 0.95f) hurt.Kick(40f);
            float hurtX = hurt.Step(0f, 2.6f, 0.3f, dt);

            // body + legs
            float bob = -Mathf.Abs(Mathf.Sin(phase)) * 0.06f * poseSpd;
            float roll = bodyRoll.Step(Mathf.Sin(phase) * 3.5f * poseSpd, 2f, 0.5f, dt);
            spinYaw += spinRate * dt;
            // Once steering stops (spin rate under 1), the accumulated yaw eases back to zero
            // instead of holding. The factor 1 - exp(-6·dt) makes the return independent of frame
            // rate: about 10% of the gap is closed per frame at 60 fps.
            if (spinRate < 1f) spinYaw = Mathf.LerpAngle(spinYaw, 0f, 1f - Mathf.Exp(-dt * 6f));
            body.localPosition = new Vector3(0, 0.95f + bob - sh * 0.38f + Mathf.Sin(t * 1.1f) * 0.012f, 0) * s;
            body.localRotation = Quaternion.Euler(hurtX * 0.2f + prep * -4f, spinYaw, roll);
            for (int i = 0; i < 4; i++)
            {
                // diagonal gait: opposite feet swing together (0–3 and 1–2)
                float swing = Mathf.Max(0, Mathf.Sin(phase + (i == 0 || i == 3 ? 0f : Mathf.PI))) * 0.20f * poseSpd;
                float gait = Mathf.Cos(phase + (i == 0 || i == 3 ? 0f : Mathf.PI)) * 24f * poseSpd;
                // As the shell closes, each leg slides from its gait position toward a tucked
                // point under the body: x at 55% and z at 60% of its rest offset, y at 0.05. At sh
                // = 1 the gait swing has no effect.
                legs[i].localPosition = Vector3.Lerp(legBase[i] + new Vector3(0, swing, 0) * s, new Vector3(legBase[i].x * 0.55f, 0.05f * s, legBase[i].z * 0.6f), sh);
                legs[i].localRotation = Quaternion.Euler(-gait, 0, (legBase[i].x < 0 ? -1f : 1f) * 4f);
                // Scale is floored at 0.05 rather than 0, so a fully withdrawn leg never gets a
                // zero scale. The neck and tail use the same floor.
                legs[i].localScale = Vector3.one * Mathf.Max(0.05f, 1f - sh);
            }
            // neck / head / jaw — the neck LUNGES (forward during the bite, back in recoil) and
            // the jaw gapes on the wind-up
            float neckRest = Mathf.Lerp(0.08f, 0.22f, poseSpd) + Mathf.Sin(phase * 2f) * 0.05f * poseSpd;
            // The bite target pulls back on preparation (-0.32) and pushes forward on the strike
            // (+0.5). The neck spring then lunges from that combined offset.
            float biteF = bite.Step(-prep * 0.32f + wind * 0.5f, 3.4f, 0.4f, dt);
            float nz = neckZ.Step(neckRest + biteF, 2.6f, 0.55f, dt);
            neck.localPosition = Vector3.Lerp(new Vector3(0, -0.06f, 1.12f + nz) * s, new Vector3(0, -0.10f, 0.70f) * s, sh);
            neck.localScale = Vector3.one * Mathf.Max(0.05f, 1f - sh);
            float heP = headP.Step(Mathf.Sin(phase * 2f) * 6f * poseSpd - prep * 18f + wind * 22f + Mathf.Sin(t * 0.4f) * 4f, 2f, 0.55f, dt);
            neck.localRotation = Quaternion.Euler(-6f + heP * 0.4f, Mathf.Sin(t * 0.33f) * 18f * (1f - AttackWeight) * (1f - poseSpd), 0);
            head.localRotation = Quaternion.Euler(heP * 0.6f, 0, 0);
            // The jaw gapes up to 30° during preparation and closes as the strike weight rises,
            // keeping 5° open at full strike.
            jaw.localRotation = Quaternion.Euler(prep * 30f * (1f - wind) + wind * 5f, 0, 0);
            // swaying tail
            tail.localRotation = Quaternion.Euler(0, Mathf.Sin(phase) * 18f * poseSpd + Mathf.Sin(t) * 6f, 0);
            tail.localScale = Vector3.one * Mathf.Max(0.05f, 1f - sh);
            // blink
            blinkT -= dt; if (blinkT < -0.18f) blinkT = Random.Range(2.5f, 6f);
            float bl = blinkT < 0 ? 1f : 0f;
            if (lidL) { lidL.localScale = new Vector3(1, Mathf.Lerp(0.2f, 1.6f, bl), 1); lidR.localScale = lidL.localScale; }
        }
    }
}
