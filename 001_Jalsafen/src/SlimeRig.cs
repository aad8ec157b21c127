/*
 * Builds a slime character under a parent and animates it every frame. Build makes a child object
 * with a body pivot, then chooses the jelly build or the solid build, and adds a crown for the
 * King look. LateUpdate advances a hop phase and calls Sample at a throttled rate. Sample sets the
 * solid body's scale and tilt directly, or hands targets to JellyFrame, which smooths them with
 * springs every frame. Death either squashes a solid body in steps, or runs the jelly sequence:
 * swell, Burst into drops, a fading puddle and a falling crown.
 */
using UnityEngine;

namespace Jalsafen
{
    // A jiggling slime blob.
    //   Jelly build: translucent shell + an opaque bobbing core + a bubble cluster
    //   + eye meshes; squash, tilt and core bob are driven by springs.
    //   Solid build: a single blob mesh with two eye cards.
    // Movement is sampled at the mob animation rate.
    public class SlimeRig : MonoBehaviour
    {
        public Transform body;
        public float move;    // 0 idle … 1 full stride — scales the bob
        public float squash;  // extra squash (e.g. just got stung)
        public float flinch;  // a short tuck; decays over time
        public float hitFreeze;  // animation pauses while this counts down

        public bool deadPose;
        public bool Jelly { get; private set; }

        /// <summary>
        /// phase is the hop angle in radians and acc is the time since the last Sample. deathT
        /// counts seconds spent in the dead pose.
        /// </summary>
        float phase, acc, deathT;
        long beat;
        /// <summary>
        /// Written by each Sample as the positive half of the hop sine times 0.42 times move, so it
        /// is 0 whenever the slime is on the ground.
        /// </summary>
        public float hopHeight;
        /// <summary>
        /// The hop lift from 0 to 1. JellyFrame reads it so the wings keep beating fast while the
        /// slime is in the air.
        /// </summary>
        public float air;
        /// <summary>
        /// The sine from the previous Sample. A sign change from it marks a landing (positive to
        /// non-positive) or a takeoff (non-positive to positive).
        /// </summary>
        float lastSin;
        Transform eyeL, eyeR;
        /// <summary>
        /// Rest positions of the solid build's eye cards. The look offset is added to these, so it
        /// never builds up across samples.
        /// </summary>
        Vector3 eyeBaseL, eyeBaseR;
        /// <summary>
        /// A world direction. Only its horizontal part is used, and only when that part is longer
        /// than 0.1, to throw the burst drops and the crown away from it.
        /// </summary>
        public Vector3 deathDir;

        /// <summary>
        /// Applied first, in the wing's own frame, so the yaw and flap in JellyFrame act on a wing
        /// already pitched back 60 degrees.
        /// </summary>
        static readonly Quaternion WingTilt = Quaternion.Euler(-60f, 0f, 0f);

        /// <summary>
        /// Fully transparent by default, and a zero alpha turns off landing bursts. Build replaces
        /// it with the body colour, so goo bursts then follow that colour's alpha.
        /// </summary>
        public Color goo = new Color(0f, 0f, 0f, 0f);
        /// <summary>
        /// glowK scales the shell emission, and the core colour defaults to JellyArt.CoreOf(c).
        /// eyeScale is set before either build because Sample, JellyFrame and the death code all
        /// use it as the rig's size.
        /// </summary>
        public static SlimeRig Build(Transform parent, Color c, float scale, float glowK = 0.25f,
            bool jelly = true, Color? coreColor = null, float coreGlow = 0f, SlimeLook look = SlimeLook.Plain)
        {
            var rigObj = new GameObject("SlimeRig");
            rigObj.transform.SetParent(parent, false);
            var rig = rigObj.AddComponent<SlimeRig>();

            rig.body = HumanoidRig.Pivot("body", rigObj.transform, Vector3.zero);
            rig.goo = c;

            rig.eyeScale = scale;
            // The jelly build also needs JellyArt.Ready. Without it the rig falls back to the
            // solid build even when jelly was requested.
            if (jelly && JellyArt.Ready)
                rig.BuildJelly(c, scale, glowK, coreColor ?? JellyArt.CoreOf(c), coreGlow, look);
            else rig.BuildSolid(c, scale, glowK);
            if (look == SlimeLook.King) rig.AddCrown(scale);
            return rig;
        }

        void BuildSolid(Color c, float scale, float glowK)
        {
            var mb = new MeshBuilder();
            // The blob is centred 0.42 up with radii 0.55, 0.45 and 0.55, all times scale. The
            // third argument is drawn from 0..998, because the int overload of Random.Range
            // excludes its maximum.
            mb.Blob(new Vector3(0f, 0.42f, 0f) * scale, new Vector3(0.55f, 0.45f, 0.55f) * scale,
                Random.Range(0, 999), 0.08f, true); // one body
            // Emission is the body colour dimmed by glowK. For example, c = (1, 0.5, 0) with glowK
            // 0.25 gives (0.25, 0.125, 0).
            var glow = new Color(c.r * glowK, c.g * glowK, c.b * glowK);
            var blob = Art.MeshObject("blob", mb.Build("slime"), Art.Mat("white", c, glow, 0.6f), body, Vector3.zero, true);
            Art.AddOutline(Art.Owns(blob), 0.05f);

            var eye = Art.Mat("white", Art.Hex("1a1420"), null, 0.05f);
            // The eye cards sit at x = ±0.16, 0.55 up and 0.45 forward, scaled like the blob, so
            // they face out of the blob's front.
            eyeL = HumanoidRig.Part(body, new Vector3(-0.16f, 0.55f, 0.45f) * scale, new Vector3(0.1f, 0.16f, 0.04f) * scale, eye, false).transform;
            eyeR = HumanoidRig.Part(body, new Vector3(0.16f, 0.55f, 0.45f) * scale, new Vector3(0.1f, 0.16f, 0.04f) * scale, eye, false).transform;
            eyeBaseL = eyeL.localPosition;
            eyeBaseR = eyeR.localPosition;
            HumanoidRig.Part(body, new Vector3(0f, 0.6f, 0f) * scale, new Vector3(0.2f, 0.2f, 0.2f) * scale,
                Art.Mat("white", Color.white, new Color(0.6f, 0.6f, 0.6f), 0.05f), false);
        }

        /// <summary>
        /// Sets Jelly, which sends LateUpdate through JellyFrame and JellyDeath. The transforms
        /// saved here are only ever assigned in this build.
        /// </summary>
        void BuildJelly(Color c, float scale, float glowK, Color coreCol, float coreGlow, SlimeLook look)
        {
            Jelly = true;
            // Maps glowK to shell opacity, clamped to the range 0.25..0.9. glowK 0.25 or less
            // gives 0.34, 0.575 gives 0.39, and 0.9 or more gives 0.44.
            float alpha = Mathf.Lerp(0.34f, 0.44f, Mathf.Clamp01((glowK - 0.25f) / 0.65f));
            var shell = Art.MeshObject("jelly", JellyArt.BodyMesh,
                JellyArt.Body(c, glowK * 0.6f, alpha), body, Vector3.zero, true);
            shell.transform.localScale = Vector3.one * scale;
            // Kept so Burst can turn the shell's material into the death puddle.
            this.shell = shell.GetComponent<Renderer>();

            // Rest offset for the core. JellyFrame adds the core spring's displacement to it each
            // frame.
            coreBase = new Vector3(0f, 0.13f, 0.02f) * scale;
            core = Art.MeshObject("core", JellyArt.BodyMesh,
                Art.Mat("white", coreCol, coreCol * coreGlow, 0.35f), body, coreBase, false).transform;
            core.localScale = new Vector3(0.5f, 0.46f, 0.5f) * scale;

            // Bubbles are 70% of the way from the body colour to white.
            var bubCol = Color.Lerp(c, Color.white, 0.7f);
            bubblesBase = new Vector3(0f, 0.1f, 0f) * scale;
            bubbles = Art.MeshObject("bubbles", JellyArt.BubblesMesh,
                Art.Mat("white", bubCol, bubCol * 0.3f, 0.6f), body, bubblesBase, false).transform;
            bubbles.localScale = Vector3.one * scale;

            // The same front position the solid build uses for its eyes. Sample adds the look
            // offset to this base.
            eyesBase = new Vector3(0f, 0.55f, 0.45f) * scale;
            var dark = Art.Mat("white", Art.Hex("1a1420"), null, 0.05f);
            var white = Art.Mat("white", Color.white, new Color(0.6f, 0.6f, 0.6f), 0.05f);
            Mesh eyeMesh = look == SlimeLook.Vampire ? JellyArt.VampireEyesMesh
                : look == SlimeLook.Dark ? JellyArt.DarkEyesMesh : JellyArt.PlainEyesMesh;
            var pupils = look == SlimeLook.Vampire
                ? Art.Mat("white", Art.Hex("ff3040"), Art.Hex("ff2030") * 1.4f, 0.05f) : dark;
            // Materials are passed in the order pupils, then white. The Vampire look swaps the
            // dark pupil material for a glowing red one.
            eyes = Art.MeshObject("eyes", eyeMesh, new[] { pupils, white },
                body, eyesBase, false).transform;
            eyes.localScale = Vector3.one * scale;

            // Optional extras: a grin and horns for dark, fangs+wings for vampire.
            var tooth = Art.Mat("white", Art.Hex("f4efe6"), new Color(0.25f, 0.25f, 0.25f), 0.05f);
            if (look == SlimeLook.Dark)
            {
                mouth = Art.MeshObject("grin", JellyArt.GrinMesh, new[] { dark, tooth },
                    body, Vector3.zero, false).transform;
                horns = Art.MeshObject("horns", JellyArt.HornsMesh,
                    JellyArt.Body(JellyArt.Shade(c, 1.15f, 0.08f, 0.55f), glowK * 0.6f, 0.75f), body, Vector3.zero, false).transform;
                horns.localScale = Vector3.one * scale;
            }
            else if (look == SlimeLook.Vampire)
            {
                mouth = Art.MeshObject("fangs", JellyArt.FangsMesh, new[] { dark, tooth }, body, Vector3.zero, false).transform;
                // dark leathery wings on both sides (mirrored for the other side)
                var wing = new[] { Art.Mat("white", Art.Hex("3a1630"), null, 0.05f), Art.Mat("white", Art.Hex("1c0a18"), null, 0.05f) };
                // The two wings sit at x = ±0.4. wingB gets a negative x scale, which mirrors the
                // same mesh for the other side.
                wingA = Art.MeshObject("wing", JellyArt.WingMesh, wing,
                    body, new Vector3(0.4f, 0.56f, -0.12f) * scale, false).transform;
                wingA.localScale = Vector3.one * scale;
                wingB = Art.MeshObject("wing", JellyArt.WingMesh, wing, body, new Vector3(-0.4f, 0.56f, -0.12f) * scale, false).transform;
                wingB.localScale = new Vector3(-scale, scale, scale);
            }
            // Only the Dark and Vampire looks create a mouth. For every other look it stays null,
            // and this check skips it.
            if (mouth) mouth.localScale = Vector3.one * scale;

            // Spring is a value type here, so its position starts at zero. Starting it at 1, the
            // neutral scale, keeps the first frames from springing up out of a flattened body.
            squishS.x = 1f;
            // Random starting phases keep neighbouring slimes from bubbling and breathing in step.
            bubbleT = Random.value;
            breatheSeed = Random.value * 6.28f;
        }

        // King gear: a gold crown riding on the body, tilted slightly.
        void AddCrown(float scale)
        {
            // The crown materials are gold metal plus two emissive gem colours, in the order the
            // crown mesh's materials expect.
            var crownMats = new[] { Art.Metal("gold", Art.Hex("f3d483")),
                Art.Mat("white", Art.Hex("e8304a"), Art.Hex("e8304a") * 0.6f, 0.05f),
                Art.Mat("white", Art.Hex("3a8aff"), Art.Hex("3a8aff") * 0.6f, 0.05f) };
            crown = Art.MeshObject("crown", JellyArt.CrownMesh, crownMats,
                body, new Vector3(0f, 0.83f, 0f) * scale, false).transform;
            crown.localScale = Vector3.one * scale;
            // The 9-degree tilt is stored so that CrownFall can continue tipping from it toward 76
            // degrees.
            crownTilt = 9f;
            crown.localRotation = Quaternion.Euler(0f, 0f, crownTilt);
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;

            if (deadPose)
            {
                // The solid death squash runs in five steps over 0.25 s. At deathT 0.13, t =
                // floor(2.6) / 5 = 0.4, giving a scale of (1.1, 0.86, 1.1). From 0.25 s on it
                // holds at (1.25, 0.65, 1.25).
                if (Jelly) { JellyDeath(dt); return; }
                deathT += dt;
                float t = Mathf.Floor(Mathf.Clamp01(deathT / 0.25f) * 5f) / 5f;
                body.localScale = new Vector3(1f + t * 0.25f, 1f - t * 0.35f, 1f + t * 0.25f);
                return;
            }

            // A hit freeze also skips JellyFrame, so the springs hold still until the countdown
            // passes zero.
            if (hitFreeze > 0f) { hitFreeze -= dt; return; }

            // phase advances at 7 rad/s times move, with a floor of 0.25. An idle slime still
            // cycles at 1.75 rad/s, which drives its squish.
            acc += dt;
            phase += dt * 7f * Mathf.Max(0.25f, move);
            float rate = AnimClock.MobRate(transform.position, 12f);
            // When AnimClock.Due reports a beat, acc restarts and one Sample runs at the current
            // mob rate.
            if (AnimClock.Due(acc, rate, ref beat, 0.099f))
            {
                acc = 0f;
                Sample(rate);
            }
            // JellyFrame runs every frame, not only on sampled frames, so the springs move
            // smoothly between the stepped targets.
            if (Jelly) JellyFrame(dt);
        }

        void Sample(float rate)
        {
            // The per-sample decay is scaled by 12/rate. At rate 12, each Sample removes 0.35 of
            // flinch and 1/12 s from the blink timer.
            float per = 12f / rate;
            float s = Mathf.Sin(phase);
            float c = Mathf.Cos(phase);
            float hop = Mathf.Max(0f, s);
            air = hop;
            hopHeight = hop * 0.42f * move;
            float m = Mathf.Max(0.3f, move);
            // On the ground (s ≤ 0) the body widens, reaching 1 + 0.32·m at s = −1. In the air it
            // narrows by 0.16·m while rising (c > 0) and by 0.06·m while falling.
            float squish = s <= 0
                ? 1f + -s * 0.32f * m
                : 1f - (c > 0 ? 0.16f : 0.06f) * m;
            // For example, squash 1 with no flinch adds 0.4, and flinch 1 takes off 0.2.
            squish += squash * 0.4f - flinch * 0.2f;
            // The tilt is only applied in the air. It follows the cosine, so the lean reverses
            // between rising and falling, up to 10·move degrees.
            float tilt = s > 0 ? (c * 10f * move) : 0f;

            // The jelly build only sets targets here. JellyFrame writes the actual scale and
            // rotation through its springs.
            if (Jelly) { squishTarget = squish; tiltTarget = tilt; }
            else
            {
                // Height is clamp(squish, 0.8, 1.2) / squish², so width·width·height stays between
                // 0.8 and 1.2. For squish 1.32, the height is 1.2 / 1.742 ≈ 0.69.
                body.localScale = new Vector3(squish, 1f / (squish * squish) * Mathf.Clamp(squish, 0.8f, 1.2f), squish);
                body.localRotation = Quaternion.Euler(tilt, 0f, 0f);
            }
            body.localPosition = new Vector3(0f, hopHeight, 0f);

            // The landing beat drives the goo burst and the squash spring.
            bool landing = move > 0.3f && lastSin > 0f && s <= 0f;
            // Landing needs move above 0.3 and the sine crossing from positive to non-positive
            // since the last Sample.
            if (landing && goo.a > 0f)
            {
                Fx.Burst(transform.position + Vector3.up * 0.1f, goo, 4, 2.5f, 0.09f, 0.35f, 0.6f);
            }
            if (Jelly)
            {
                if (landing)
                {
                    // The shell spring is kicked wide while the core spring is kicked the opposite
                    // way. Both scale with m, so bigger strides land harder.
                    squishS.Kick(2.4f * m);
                    coreS.Kick(-1.6f * m); // the opposed punch (core pushed down on impact)
                }
                else if (move > 0.3f && lastSin <= 0f && s > 0f)
                {
                    // A takeoff is the reverse sign crossing, at the same move threshold.
                    coreS.Kick(0.9f * m); // core lifts as the hop begins
                }
            }
            // Saved after both crossing checks, which compare against the previous sample's value.
            lastSin = s;

            // Eyes track the player, snapped to a 1/32 grid. Blink: scaleY dip.
            if ((bool)eyes || ((bool)eyeL && (bool)eyeR))
            {
                // The jelly build has one combined eyes object, and the solid build has two cards.
                // The casts use Unity's destroyed-object test.
                var look2 = Vector2.zero;
                var p = Player.I;
                if (p)
                {
                    // The player's offset is taken in the body's local frame, scaled by 0.03 and
                    // clamped. One unit to the right gives x = 0.03, which the 1/32 grid then
                    // rounds to 0.03125.
                    var d = body.InverseTransformDirection(p.Pos - transform.position);
                    look2 = new Vector2(
                        Mathf.Clamp(d.x * 0.03f, -0.06f, 0.06f),
                        Mathf.Clamp(d.y * 0.03f - 0.01f, -0.04f, 0.03f));
                    look2 = new Vector2(Mathf.Round(look2.x * 32f) / 32f, Mathf.Round(look2.y * 32f) / 32f);
                }
                // The blink timer counts down one sample interval at a time. Below 0.12 the eyes
                // drop to 15% height. Once it goes negative, it resets to 2–5 s, and that same
                // sample still shows the blink.
                blinkT -= 1f / rate;
                float blink = blinkT < 0.12f ? 0.15f : 1f;
                if (blinkT < 0f) blinkT = Random.Range(2f, 5f);
                var offset = new Vector3(look2.x, look2.y, 0f) * eyeScale;
                if (eyes)
                {
                    eyes.localPosition = eyesBase + offset;
                    // The jelly eyes keep the rig's size in every axis, and only their height is
                    // multiplied by the blink.
                    eyes.localScale = new Vector3(eyeScale, eyeScale * blink, eyeScale);
                }
                else
                {
                    eyeL.localPosition = eyeBaseL + offset;
                    eyeR.localPosition = eyeBaseR + offset;
                    eyeL.localScale = new Vector3(1f, blink, 1f);
                    eyeR.localScale = new Vector3(1f, blink, 1f);
                }
            }

            // Flinch decays toward zero on samples only, so a flinch of 1 at rate 12 is gone after
            // three samples.
            flinch = Mathf.MoveTowards(flinch, 0f, 0.35f * per);
        }

        // ---------------------------------------------------------------------
        // Jelly frame state — JellyFrame runs every LateUpdate.
        // ---------------------------------------------------------------------
        float eyeScale = 1f;
        /// <summary>
        /// These stay null in the solid build. Only jelly code, which runs when Jelly is set, reads
        /// them without a null check.
        /// </summary>
        Transform eyes, core, bubbles, mouth, horns, wingA, wingB;
        Renderer shell;
        Vector3 eyesBase, coreBase, bubblesBase;
        /// <summary>
        /// squishS drives the body width, tiltS the pitch in degrees and coreS the core bob.
        /// JellyDeath reuses squishS for the puddle's height.
        /// </summary>
        Spring squishS, tiltS, coreS;
        float squishTarget = 1f, tiltTarget, lastFlinch;
        /// <summary>
        /// blinkT starts at 3 s for both builds, and wingT is the wing flap phase.
        /// </summary>
        float blinkT = 3f, bubbleT, breatheSeed, wingT;

        // King crown state.
        bool crownLoose;
        /// <summary>
        /// The crown's roll in degrees. It is 9 while worn and tips toward 76 as it falls.
        /// </summary>
        float crownTilt;
        /// <summary>
        /// The crown's velocity in the rig's local space after Burst. Zero means it has come to
        /// rest.
        /// </summary>
        Vector3 crownVel;
        Transform crown;
        void JellyFrame(float dt)
        {
            // A zero frame time (for example, while paused) skips the spring steps entirely. Below
            // this, the core offset is the core spring clamped to ±1, times 0.07 times the rig
            // size.
            if (dt <= 0f) return;

            // A sudden rise in flinch kicks the springs once.
            if (flinch > lastFlinch + 0.25f)
            {
                // Fires only when flinch jumps by more than 0.25 in one frame, such as 0 to 1. The
                // later decay never re-triggers it, because lastFlinch follows it down.
                squishS.Kick(-3.2f);
                tiltS.Kick(-150f); // tuck back
                coreS.Kick(1.2f);
            }
            lastFlinch = flinch;

            // Breathing has an amplitude of 0.025 and fades out as move rises, vanishing from move
            // 0.5 upward.
            float breathe = Mathf.Sin(Time.time * 2.3f + breatheSeed) * 0.025f * (1f - Mathf.Clamp01(move * 2f));
            float squish = Mathf.Clamp(squishS.Step(squishTarget + breathe, 4.2f, 0.26f, dt), 0.6f, 1.6f);
            body.localScale = new Vector3(squish, 1f / (squish * squish) * Mathf.Clamp(squish, 0.8f, 1.2f), squish);
            // The tilt spring's output is clamped to ±25 degrees so that a strong kick, like the
            // flinch's −150, cannot flip the body over.
            body.localRotation = Quaternion.Euler(Mathf.Clamp(tiltS.Step(tiltTarget, 3.2f, 0.4f, dt), -25f, 25f), 0f, 0f);

            // Inner core bobs against the hop.
            core.localPosition = coreBase + Vector3.up * (Mathf.Clamp(coreS.Step(0f, 2.6f, 0.32f, dt), -1f, 1f) * 0.07f * eyeScale);

            // Bubbles rise and fade on a repeating cycle.
            bubbleT = Mathf.Repeat(bubbleT + dt * 0.42f, 1f);
            // bubbleT loops about every 2.4 s, since 1 / 0.42 ≈ 2.38. The bubbles rise 0.3 and
            // sway ±0.02 times size. Their scale is sqrt(sin(π·t)), which is 0 at both ends and 1
            // at mid-cycle; t = 0.1 gives about 0.56.
            bubbles.localPosition = bubblesBase + new Vector3(Mathf.Sin(bubbleT * 9f) * 0.02f, bubbleT * 0.3f, 0f) * eyeScale;
            bubbles.localScale = Vector3.one * (eyeScale * Mathf.Sqrt(Mathf.Sin(bubbleT * Mathf.PI)));

            // Only the Vampire look has wings, and wingB is always created alongside wingA.
            if (wingA)
            {
                bool fly = move > 0.3f || air > 0.05f;
                wingT += dt * (fly ? 12f : 5f);
                // The flap angle swings between −26 and 50 degrees when flying, and between −4 and
                // 28 when idle.
                float flap = 12f + Mathf.Sin(wingT) * (fly ? 38f : 16f);
                wingA.localRotation = Quaternion.Euler(0f, 22f, flap) * WingTilt;
                wingB.localRotation = Quaternion.Euler(0f, -22f, -flap) * WingTilt;
            }
        }

        // Death: the body swells, then bursts. Eyes/core/bubbles vanish, the shell
        // flattens into a fading puddle and a few drops arc off and splat.
        const float PopTime = 0.09f; // swell time before the burst
        /// <summary>
        /// An instance of the shell material, taken in Burst. It is faded here and destroyed in
        /// OnDestroy.
        /// </summary>
        Material puddle;
        bool burst;
        /// <summary>
        /// The drop arrays run in parallel, one index per drop. dropLand is −1 while a drop is
        /// airborne, then counts seconds since it landed.
        /// </summary>
        Transform[] drops;
        Vector3[] dropVel;
        float[] dropSize, dropLand;

        /// <summary>
        /// Before PopTime the body swells linearly to (1.2, 1.28). After the burst the width drops
        /// to 1.05 and flares toward 1.25; 0.33 s later it is 1.05 + 0.2·(1 − e⁻¹) ≈ 1.18. The
        /// height follows squishS toward 0.13, floored at 0.05.
        /// </summary>
        void JellyDeath(float dt)
        {
            deathT += dt;
            // Burst runs once, since it sets burst.
            if (!burst && deathT >= PopTime) Burst();
            float sx, sy;
            if (!burst)
            {
                float t = deathT / PopTime;
                sx = 1f + 0.2f * t; sy = 1f + 0.28f * t; // swell up
            }
            else
            {
                sy = Mathf.Max(0.05f, squishS.Step(0.13f, 2.6f, 0.38f, dt));
                sx = 1.05f + 0.2f * (1f - Mathf.Exp(-(deathT - PopTime) * 3f)); // flare out
            }
            body.localScale = new Vector3(sx, sy, sx);
            // Hop position and tilt are no longer sampled after death, so they are reset here.
            body.localPosition = Vector3.zero;
            body.localRotation = Quaternion.identity;

            // The fade stays at 1 until deathT reaches 0.25, then falls linearly to 0 at 0.95.
            if (puddle) puddle.SetFloat("_Fade", 1f - Mathf.Clamp01((deathT - 0.25f) / 0.7f));
            Drops(dt);
            // Does nothing unless Burst has released a crown.
            CrownFall(dt);
        }

        // The crown flies off, tips over, bounces once and shrinks away with the puddle.
        void CrownFall(float dt)
        {
            // A hidden crown is skipped, and so is a zero frame time.
            if (!crownLoose || !crown || dt <= 0f) return;
            var off = crown.localPosition;
            // Once crownVel is zero the crown stops moving and tipping, but the shrink below still
            // runs.
            if (crownVel.sqrMagnitude > 0.0001f)
            {
                // Uses the same 22 units/s² gravity as the drops.
                crownVel.y -= 22f * dt;
                off += crownVel * dt;
                // Tipping from 9 to 76 degrees at 260 °/s takes about 0.26 s.
                crownTilt = Mathf.MoveTowards(crownTilt, 76f, 260f * dt);
                // The floor rises as the crown tips onto its side. It is 0.045 at 9 degrees and
                // about 0.175 at 76, times size.
                float floor = (0.02f + 0.16f * Mathf.Sin(crownTilt * Mathf.Deg2Rad)) * eyeScale;
                if (off.y <= floor)
                {
                    off.y = floor;
                    // a hard drop bounces once, then it stops
                    crownVel = crownVel.y < -2.5f
                        ? new Vector3(crownVel.x * 0.4f, -crownVel.y * 0.3f, crownVel.z * 0.4f)
                        : Vector3.zero;
                }
                crown.localPosition = off;
                crown.localRotation = Quaternion.Euler(0f, 30f, crownTilt);
            }
            // shrink away near the end of the puddle fade
            if (deathT > 1.3f) crown.localScale = Vector3.one * (eyeScale * Mathf.Clamp01((1.55f - deathT) / 0.25f));
        }

        /// <summary>
        /// Hides every face part and restarts the height spring. It then spawns scaled drops,
        /// throws the crown from the body into the rig's root, and fires a ring, a goo burst and a
        /// sound.
        /// </summary>
        void Burst()
        {
            burst = true;
            int i;
            // The body's own material becomes the puddle.
            puddle = shell ? shell.material : null; // instance, fades out with the body
            // Reading Renderer.material gives this renderer its own copy, so the opacity change
            // affects only this slime.
            if (puddle) puddle.SetFloat("_Opacity", 0.24f);
            if (eyes) eyes.gameObject.SetActive(false);
            if (core) core.gameObject.SetActive(false);
            if (bubbles) bubbles.gameObject.SetActive(false);
            if (mouth) mouth.gameObject.SetActive(false);
            if (horns) horns.gameObject.SetActive(false);
            if (wingA) { wingA.gameObject.SetActive(false); wingB.gameObject.SetActive(false); }
            // Restarting the spring at 1.2 with a velocity of −7 gives a sharp collapse before it
            // settles at 0.13.
            squishS.x = 1.2f; squishS.v = -7f; // a hard first drop, then the settle spring
            // drops scale with the slime's size
            float sc = eyeScale, lin = Mathf.Sqrt(sc);
            // Seven drops for a size above 1.6, five otherwise. Speeds scale with sqrt(size), so a
            // size-4 slime throws drops only twice as fast.
            int n = sc > 1.6f ? 7 : 5;
            drops = new Transform[n]; dropVel = new Vector3[n]; dropSize = new float[n]; dropLand = new float[n];
            Vector3 local = deathDir;
            local.y = 0f;
            // The kill direction is converted into the rig's frame, and its y is cleared again
            // because rotation can reintroduce height.
            Vector3 away = local.sqrMagnitude > 0.01f ? transform.InverseTransformDirection(local.normalized) : Vector3.zero;
            away.y = 0f;
            // After the material access above, sharedMaterial is that same instance, so the drops
            // also take the puddle's opacity and fade.
            var m = shell ? shell.sharedMaterial : null; // drops share the body's material
            for (i = 0; i < n; i++)
            {
                // The drops are spread evenly around a circle, each jittered by up to 0.6 of a
                // slot. For example, n = 5, i = 2 and a jitter of 0.3 give 2.3 / 5 · 2π ≈ 2.89
                // rad.
                float a = (i + Random.value * 0.6f) / n * Mathf.PI * 2f;
                var out_ = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Direction is outward plus 1.1 times the away vector, normalised, at 1.4–2.8·lin
                // horizontally, plus a 2–3.4·lin upward launch.
                dropVel[i] = (out_ + away * 1.1f).normalized * (Random.Range(1.4f, 2.8f) * lin)
                           + Vector3.up * (Random.Range(2f, 3.4f) * lin);
                dropSize[i] = Random.Range(0.05f, 0.09f) * sc;
                dropLand[i] = -1f;
                // Drops hang from the rig root, not from body, so the body's squash does not scale
                // or move them.
                var d = Art.MeshObject("drop", JellyArt.BeadMesh, m, transform,
                    new Vector3(0f, Random.Range(0.25f, 0.55f) * sc, 0f), false).transform;
                d.localScale = Vector3.one * dropSize[i];
                drops[i] = d;
            }
            if (crown)
            {
                // Parented to the root, so the body's flattening no longer carries it. The scale
                // is reset to the rig size.
                crown.SetParent(transform, true); // keeps its world pose
                crown.localScale = Vector3.one * eyeScale;
                crownLoose = true;
                // The upward part is always nonzero, so CrownFall starts moving it on the next
                // frame.
                crownVel = away * (1.2f * lin) + Vector3.up * (3.4f * lin); // thrown away from the killing blow
            }
            var at = transform.position;
            // The ring and burst radii scale with the rig size.
            RingWave.Spawn(at, new Color(goo.r, goo.g, goo.b, 0.85f), 1.1f * sc, 0.32f, 0.14f * sc, 0.3f * sc);
            Fx.Burst(at + Vector3.up * 0.35f * sc, goo, 8, 3.2f, 0.10f * sc, 0.45f, 0.8f);
            Sfx.PlayAt("squelch", at, 0.5f, 0.08f);
        }

        /// <summary>
        /// An airborne drop falls under gravity until it is 0.3 of its radius above the ground,
        /// then starts its splat timer.
        /// </summary>
        void Drops(float dt)
        {
            if (drops == null || dt <= 0f) return;
            for (int i = 0; i < drops.Length; i++)
            {
                var d = drops[i];
                if (!d || !d.gameObject.activeSelf) continue;
                float r = dropSize[i];
                if (dropLand[i] < 0f)
                {
                    dropVel[i].y -= 22f * dt;
                    var p = d.localPosition + dropVel[i] * dt;
                    if (p.y <= r * 0.3f) { p.y = r * 0.3f; dropLand[i] = 0f; }
                    d.localPosition = p;
                }
                else
                {
                    dropLand[i] += dt; // splat: flatten and vanish over 0.3s
                    float u = Mathf.Clamp01(dropLand[i] / 0.3f);
                    // Over the 0.3 s splat the width is r·(1 + 0.8u)·(1 − 0.6u), which is 0.98r at
                    // u = 0.5 and 0.72r at u = 1. The thickness shrinks from 0.45r to 0.05r.
                    float w = r * (1f + 0.8f * u) * (1f - 0.6f * u), thin = r * Mathf.Lerp(0.45f, 0.05f, u);
                    d.localScale = new Vector3(w, thin, w);
                    if (u >= 1f) d.gameObject.SetActive(false);
                }
            }
        }

        void OnDestroy()
        {
            // The material copy created by Renderer.material in Burst belongs to this rig, so it
            // is destroyed along with it.
            if (puddle) Object.Destroy(puddle);
        }
    }
}
