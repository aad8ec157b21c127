/*
 * Builds and animates two hovering creature rigs on top of AuroralRig. Each static Build creates a
 * GameObject, adds the rig component and asks TryBody for a prepared body; where that body lacks a
 * part, the part is built procedurally. Procedural meshes are looked up by string key with
 * AuroraKit.TryMesh and only built and stored with Keep when the lookup fails. Pose(dt) is the
 * per-frame override: it calls Track and SpinCrown, then drives pivots through Spring.Step using
 * base-class state such as Preparation, StrikeWeight, speedNow, wvel, deadPose, deathT and t.
 * Borealing also feeds ten ribbon strands and an optional mend beam; Sparkfall spins, leans and
 * fires a one-shot puff when it dies.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // ------------------------------------------------------------------
    //  BOREALING  (Large) – a hover‑bastion machine.
    //  A translucent faceted bell rides a power collar; a crystal core
    //  sits at its heart, and ten strands trail from the bell
    //  (six long tendrils from the rim + four strands from the hub).
    //  It can bind a mending beam to an ally.
    // ------------------------------------------------------------------
    // When a prepared body is available its shell and core slots are
    // used; otherwise the procedural bell and core stand in.
    public class BorealingRig : AuroralRig
    {
        /// <summary>
        /// Pose eases mendS toward this value at 3 units per second, so a jump from 0 to 1 reaches
        /// full strength after about a third of a second.
        /// </summary>
        public float mend;                 // 0..1 ally‑heal level
        /// <summary>
        /// The beam is drawn only while this is set, mendS is above 0.05 and the rig is not dead;
        /// it aims 1.1 units above this transform's position.
        /// </summary>
        public Transform mendTarget;

        /// <summary>
        /// Pivots captured by Rest; Pose writes each frame as offsets from their stored p and r,
        /// and skips the core when core.ok is false.
        /// </summary>
        Piv shell, core;
        Transform inner, shadow;
        /// <summary>
        /// Per-instance material whose _BaseColor SetInner sets to innerC scaled by the glow value.
        /// </summary>
        Material innerMat;
        Color innerC;

        /// <summary>
        /// ribbons holds the ten strands, indexed 0 to 9; beam is a single strip whose nine points
        /// are rewritten each frame while mending.
        /// </summary>
        AuroraStrips ribbons, beam;
        /// <summary>
        /// sx drives the shell's x and z scale, sz its y scale, sy the hover height, sP the pitch,
        /// rib the strand sway and glow the inner brightness.
        /// </summary>
        Spring sy, sx, sz, sP, rib, glow;
        float pulseT;
        float mendS;

        public static BorealingRig Build(Transform parent, float scale, bool elite, bool corrupt)
        {
            var go = new GameObject("BorealingRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<BorealingRig>();
            r.s = scale; r.corruptLook = corrupt;
            // A random phase keeps several Borealings from pulsing in step.
            r.pulseT = UnityEngine.Random.value;
            r.root = NewRoot(go, scale);
            // lb stays null when no prepared body exists, so every slot lookup below checks it
            // first.
            r.lb = TryBody(r.root, EnemyKind.Borealing, elite, corrupt);

            Transform shellT = r.lb != null ? r.lb.Get("shell") : null;
            if (shellT)
            {
                // The blockout shell and its seven filler tails are
                // placeholders, not a bell. Clear the blockout, hide its
                // own renderers (those under the core slot stay) and the
                // tails, so the procedural bell arrives unchanged.
                r.lb.ClearBlockout("shell");
                // GetComponentsInChildren with true also reaches inactive children; the shell
                // transform's own renderer is spared by the first test.
                Transform coreSlot = r.lb.Get("core");
                foreach (var rr in shellT.GetComponentsInChildren<Renderer>(true))
                    if (rr.transform != shellT
                        && (!coreSlot || !rr.transform.IsChildOf(coreSlot)))
                        rr.enabled = false;
                // Slots tail0 to tail6 are deactivated outright rather than only having their
                // renderers disabled.
                for (int i = 0; i < 7; i++)
                {
                    var tl = r.lb.Get("tail" + i);
                    if (tl) tl.gameObject.SetActive(false);
                }
            }
            else
            {
                // Procedural fallback: the shell pivot floats 1.55 units above the root.
                shellT = CreatureRig.Pivot(r.root,
                    new Vector3(0, 1.55f, 0), "shell");
            }
            // The shell pivot is recorded before Bell hangs the mesh, inner shell, crown and tip
            // under the same transform.
            r.shell = Rest(shellT);
            r.Bell(shellT, elite, corrupt);

            Transform coreT = r.lb != null ? r.lb.Get("core") : null;
            // A core slot from the prepared body is used as it is; only when it is absent is a
            // crystal core built under the shell, 0.1 below its pivot.
            if (!coreT)
            {
                coreT = CreatureRig.Pivot(shellT, new Vector3(0, -0.1f, 0), "core");
                coreT.localRotation = Quaternion.Euler(0, 15, 0);
                if (!AuroraKit.TryMesh("bore_core", out var mesh))
                {
                    var m = new MeshBuilder();
                    AuroraKit.Crystal(m, Vector3.zero, Vector3.up,
                        0.14f, 0.17f, 0.24f, 6, 0.04f, 0.25f);
                    mesh = AuroraKit.Keep("bore_core", m);
                }
                r.Core(AuroraKit.Part(coreT, "core", mesh,
                    AuroraKit.Light(AuroraKit.CoreB, 1f, corrupt), 0.035f));
            }
            r.core = Rest(coreT);

            // Ten strands: six in the body hue, four in ice.
            Color hue = corrupt ? LodeKit.CorruptViolet : AuroraKit.Lavender;
            r.ribbons = new AuroraStrips(r.root, "boreRibbons", 10, 11,
                AuroraKit.Ribbon(Color.white));
            // Indices 0 to 5 are the rim strands and 6 to 9 the hub strands; Pose uses the same
            // split with i < 6.
            for (int i = 0; i < 6; i++)
                r.ribbons.Style(i, hue, 0.085f * scale, 0.03f * scale);
            for (int i = 6; i < 10; i++)
                r.ribbons.Style(i, AuroraKit.Ice, 0.1f * scale, 0.03f * scale);

            // The ally mend beam: a translucent glowing tube, not a line.
            r.beam = new AuroraStrips(r.root, "mendBeam", 1, 9,
                AuroraKit.Ribbon(Color.white));
            r.beam.Style(0, hue, 0.16f * scale, 0.1f * scale);

            r.shadow = AuroraKit.Light(r.root, "hoverShadow",
                AuroraKit.Disc(0.55f), AuroraKit.Shadow());
            r.Looks(new Vector3(0, 2.35f, 0), 0.75f, corrupt);
            return r;
        }

        void Bell(Transform st, bool elite, bool corrupt)
        {
            // The corrupt look swaps the bell tint; the material chain below falls back in order
            // when shader sets are not ready.
            Color acrylic = corrupt
                ? Art.Hex("b48ae8") : AuroraKit.Jelly;
            // Jelly body shader when it is ready, then the orb shell,
            // then a plain translucent unlit material.
            Material acr = JellyArt.Ready
                ? JellyArt.Body(acrylic, 0.45f, 0.3f)
                : FxArt.Ready
                ? FxArt.OrbShell(acrylic)
                : Art.UnlitMat("white", new Color(acrylic.r, acrylic.g, acrylic.b, .4f),
                    transparent: true);

            // Both the bell and the inner shell are built only in this branch, so bore_inner is
            // filled exactly when bore_bell is.
            if (!AuroraKit.TryMesh("bore_bell", out var mesh))
            {
                // A sixteen‑sided dome: high crown → wide equator →
                // pinched rim.
                var m = new MeshBuilder();
                // Each row is {radius, height}: row 0 has radius 0, so all sixteen of its points
                // meet at the crown apex, and the last row is the widest, 0.515 at y −0.09.
                float[,] profile = {
                    { 0.00f, 0.37f }, { 0.19f, 0.345f }, { 0.335f, 0.27f },
                    { 0.44f, 0.155f }, { 0.50f, 0.030f }, { 0.515f, -0.09f },
                };
                const int segs = 16;
                int rr = profile.GetLength(0);
                // One extra row beyond the profile holds the hem points at the lip.
                var pts = new Vector3[rr + 1, segs];
                for (int i = 0; i < rr; i++)
                    for (int s = 0; s < segs; s++)
                    {
                        // Sixteen segments put neighbouring points 22.5 degrees apart.
                        float a = s * Mathf.PI * 2f / (float)segs;
                        pts[i, s] = new Vector3(
                            Mathf.Cos(a) * profile[i, 0], profile[i, 1],
                            Mathf.Sin(a) * profile[i, 0]);
                    }
                // Rim closure at the lip, its hem staggered between the
                // body flats so the underside facets too.
                for (int s = 0; s < segs; s++)
                {
                    float a = s * Mathf.PI * 2f / (float)segs;
                    // Even segments sit at radius 0.535 and y −0.235, odd ones at 0.465 and y
                    // −0.14, so s=0 juts out and down while s=1 tucks in, giving the zigzag hem.
                    float rad = (s % 2 == 0) ? 0.535f : 0.465f;
                    float y = (s % 2 == 0) ? -0.235f : -0.140f;
                    pts[rr, s] = new Vector3(
                        Mathf.Cos(a) * rad, y, Mathf.Sin(a) * rad);
                }
                // Each face passes its centre minus this point to TriOut or QuadOut as the outward
                // hint, so faces are oriented away from a spot just below the shell's centre.
                Vector3 pin = new Vector3(0, -0.05f, 0);
                // Band i joins row i to row i+1; the last band, i = rr−1, joins the profile's
                // lowest row to the hem row.
                for (int i = 0; i < rr; i++)
                    for (int s = 0; s < segs; s++)
                    {
                        int s1 = (s + 1) % segs;
                        Vector3 a = pts[i, s], b = pts[i, s1],
                                c = pts[i + 1, s1], d = pts[i + 1, s];
                        // Row 0 is a single point, so a and b coincide and the top band is drawn
                        // as triangles instead of quads.
                        if (i == 0)
                            AuroraKit.TriOut(m, a, c, d,
                                (a + c + d) / 3f - pin);
                        else
                            AuroraKit.QuadOut(m, a, b, c, d,
                                (a + b + c + d) * 0.25f - pin);
                    }
                mesh = AuroraKit.Keep("bore_bell", m);

                // Inner shell, drawn in toward the axis and dropped a touch.
                var inner = new MeshBuilder();
                // The inner shell uses profile rows 1 to rr−1 only, leaving out the apex band and
                // the hem.
                for (int i = 1; i < rr - 1; i++)
                    for (int s = 0; s < segs; s++)
                    {
                        int s1 = (s + 1) % segs;
                        Vector3 a = Inn(pts[i, s]), b = Inn(pts[i, s1]);
                        Vector3 c = Inn(pts[i + 1, s1]), d = Inn(pts[i + 1, s]);
                        AuroraKit.QuadOut(inner, a, b, c, d,
                            (a + b + c + d) * 0.25f - pin);
                    }
                AuroraKit.Keep("bore_inner", inner);
            }
            var shell = AuroraKit.Light(st, "shell", mesh, acr);
            ((MeshRenderer)shell.GetComponent<MeshRenderer>())
                .shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.On;

            // Relies on bore_inner having been kept together with bore_bell above.
            AuroraKit.TryMesh("bore_inner", out var innerMesh);
            innerC = corrupt ? LodeKit.CorruptViolet : AuroraKit.Lavender;
            // The inner colour is driven from Pose through SetInner.
            innerMat = FxArt.Ready
                ? FxArt.Shell(innerC, 0.4f, 1.3f, 1.4f, 0.6f)
                : new Material(Art.UnlitMat("white", new Color(innerC.r, innerC.g,
                    innerC.b, .35f), transparent: true));
            inner = AuroraKit.Light(st, "shell_inner", innerMesh, innerMat);

            // Crown hub, an upright spike and eight radiating spikes.
            if (!AuroraKit.TryMesh("bore_finial", out mesh))
            {
                // A hexagonal hub at y 0.33, an upright spike and eight tilted spikes at every
                // other of sixteen angles, 45 degrees apart.
                var m = new MeshBuilder().Tex(32);
                m.Prism(new Vector3(0, 0.33f, 0), 0.12f, 0.05f, 0.07f, 6);
                AuroraKit.Spike(m, new Vector3(0, 0.39f, 0), Vector3.up,
                    0.17f, 0.05f, 6);
                for (int i = 0; i < 16; i += 2)
                {
                    float a = i * Mathf.PI * 2f / 16f;
                    AuroraKit.Spike(m, new Vector3(0, 0.34f, 0),
                        new Vector3(Mathf.Cos(a), 0.5f, Mathf.Sin(a)),
                        0.13f, 0.03f, 3);
                }
                // Eight light dots on the power band.
                for (int i = 0; i < 16; i += 2)
                {
                    float a = i * Mathf.PI * 2f / 16f;
                    // Radius 0.535 and y −0.235 match the even hem points, so each of the eight
                    // light dots hangs from a hem tip, nudged 0.03 lower.
                    var d = new Vector3(Mathf.Cos(a) * 0.535f, -0.235f,
                        Mathf.Sin(a) * 0.535f);
                    AuroraKit.Crystal(m, d + new Vector3(0, -0.03f, 0),
                        Vector3.down, 0.042f, 0.02f, 0.10f, 4, 0, 0, i);
                }
                mesh = AuroraKit.Keep("bore_finial", m);
            }
            AuroraKit.Part(st, "ring0", mesh, AuroraKit.Surf("lode_frostiron", Color.white, corrupt), 0.04f, true);
            if (!AuroraKit.TryMesh("bore_tip", out mesh))
            {
                var m = new MeshBuilder();
                AuroraKit.Crystal(m, new Vector3(0, 0.585f, 0), Vector3.up, 0.03f, 0.04f, 0.01f, 4);
                mesh = AuroraKit.Keep("bore_tip", m);
            }
            AuroraKit.Light(st, "ring0_tip", mesh, AuroraKit.Light(AuroraKit.Ice, 1, corrupt));
            // Elite rigs get a gold crown 0.55 above the shell pivot.
            if (elite)
                AuroraKit.Part(st, "plate9", AuroraKit.EliteCrown(0.6f),
                    AuroraKit.Surf("lode_gold", Color.white, false),
                    0.04f, true).localPosition = new Vector3(0, 0.55f, 0);
        }
        /// <summary>
        /// Pulls a point in to 62% of its radius and lowers it: (0.5, 0.03, 0) becomes (0.31,
        /// −0.039, 0).
        /// </summary>
        static Vector3 Inn(Vector3 p) =>
            new Vector3(p.x * 0.62f, p.y * 0.7f - 0.06f, p.z * 0.62f);

        // The inner material is per instance, so it is released with the rig.
        void OnDestroy()
        {
            if (innerMat) Destroy(innerMat);
        }

        protected override void Pose(float dt)
        {
            Track(dt);
            // The springs advance by sdt while timers such as pulseT and mendS use dt.
            float step = sdt;
            SpinCrown(dt);
            float pre = Preparation, rec = StrikeWeight;
            // Speed normalised to scale: at s = 1 a speed of 2.75 gives 0.5, and 5.5 or more gives
            // 1.
            float turnerV = Mathf.Clamp01(speedNow / (5.5f * s));
            mendS = Mathf.MoveTowards(mendS, mend, dt * 3f);

            if (deadPose)
            {
                // Solid machinery: hangs, sags, sinks. No wind-up.
                float q = Mathf.SmoothStep(0, 1, deathT / 0.7f);
                shell.t.localPosition = shell.p + new Vector3(0, -1.25f * q, 0);
                shell.t.localScale = new Vector3(1 + 0.3f * q,
                    Mathf.Max(0.2f, 1f - 0.75f * q), 1 + 0.3f * q);
                Rot(ref shell, new Vector3(10 * q, 0, 0));
                // The inner shell goes dark on death.
                SetInner(0);
            }
            else
            {
                // At rest the pulse runs 0.7 cycles per second and quickens by 0.3 per unit of
                // speed over scale.
                pulseT += dt * (0.7f + speedNow / s * 0.3f);
                float ph = Mathf.Repeat(pulseT, 1f);
                // ex is a half-sine over the first 30% of each cycle: ph 0.15 gives the full 1,
                // and ph from 0.3 to 1 gives 0.
                float ex = ph < 0.3f ? Mathf.Sin(ph / 0.3f * Mathf.PI) : 0f;
                // With nothing else active, a pulse peak (ex = 1) drives the springs toward a
                // width of 0.9 and a height of 1.12, a narrow, tall contraction.
                float swell = 1f + 0.13f * turnerV * (1 - ex) - 0.1f * ex
                    - 0.08f * pre + 0.05f * mendS + 0.06f * rec;
                float sq = 1f - 0.2f * turnerV * (1 - ex) + 0.12f * ex
                    + 0.16f * pre - 0.1f * rec;
                // The springs track deviations from 1, and one spring sets both x and z so the
                // bell stays round.
                float sxA = sx.Step(swell - 1f, 3.5f, 0.45f, step);
                float szA = sz.Step(sq - 1f, 3.5f, 0.45f, step);
                shell.t.localScale = new Vector3(1 + sxA, 1 + szA, 1 + sxA);

                float breathe = Mathf.Sin(t * 1.3f) * 0.05f + 0.07f * turnerV
                    + 0.06f * ex + 0.13f * pre;
                // Hovering drone: settles with a visible mass wobble.
                shell.t.localPosition = shell.p + new Vector3(0,
                    sy.Step(breathe, 2.2f, 0.5f, step), 0);
                // A strong flinch kicks the pitch spring so the bell tips once and settles back.
                if (flinch > 0.95f) sP.Kick(-50f);
                Rot(ref shell, new Vector3(
                    sP.Step(12f * turnerV - 6f * pre, 1.8f, 0.5f, step),
                    0,
                    Mathf.Sin(t * 0.9f) * 3f));

                // The aid is the same energy made kind.
                float glowN = glow.Step(0.45f + 0.6f * pre + 0.7f * mendS
                    + 0.15f * Mathf.Sin(t * 2.4f), 3f, 0.6f, step);
                SetInner(glowN);
            }
            // The core spins at 40 degrees per second; with pre + mendS = 1 its scale pulses
            // between 1 and 1.12 at 9 radians per second.
            if (core.ok)
            {
                core.t.localRotation = core.r
                    * Quaternion.Euler(0, t * 40f, 0);
                core.t.localScale = Vector3.one * (1f + 0.12f * (pre + mendS)
                    * (0.5f + 0.5f * Mathf.Sin(t * 9f)));
            }

            // Ten strands: six hang from the rim and sway with wind-up and
            // mending, four hang from the hub; all drift against motion.
            // In death they float upward and fade.
            var pv = shell.t.position;
            float sway = rib.Step(Mathf.Max(pre, mendS) * 0.9f, 2f, 0.6f, step);
            // Strands lean against world velocity, 0.08 per unit of speed.
            var drift = -wvel * 0.08f;
            for (int i = 0; i < 10; i++)
            {
                bool fall = i < 6;
                // Rim strands sit 60 degrees apart starting at 30 degrees; hub strands sit 90
                // degrees apart starting at 0.4 radians.
                float a = fall ? i * Mathf.PI * 2f / 6f + Mathf.PI / 6f
                               : (i - 6) * Mathf.PI * 2f / 4f + 0.4f;
                var rad = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Roots are placed in shell space, so they follow the bell's squash, tilt and
                // death sag.
                var from = shell.t.TransformPoint(rad *
                    (fall ? 0.36f : 0.06f) + new Vector3(0, fall ? -0.12f : -0.16f, 0));
                var dir = deadPose
                    ? Vector3.up * 0.8f + rad * 0.3f
                    : Vector3.down + rad * (fall ? sway * 0.9f + 0.12f : 0.15f) + drift;
                float w = (fall ? 0.105f : 0.075f) * s;
                // new Vector3(-rad.z, 0, rad.x) is rad turned 90 degrees about the vertical axis.
                ribbons.Step(i, from, dir.normalized, w, new Vector3(-rad.z, 0, rad.x), fall ? 0.45f : 0.3f,
                    t * 3.2f + i * 1.7f, deadPose ? 60f : 180f, dt);
            }
            // Dead strands fade to nothing over 1.2 s.
            ribbons.alpha = deadPose ? Mathf.Clamp01(1 - deathT / 1.2f) : 1f;
            // Upload runs once after all ten strands have been stepped.
            ribbons.Upload();

            // Ally mend: a bowed, surging luminous tube from the core to
            // the target.
            bool mending = !deadPose && mendS > 0.05f && mendTarget;
            if (mending)
            {
                var from = core.ok ? core.t.position : pv;
                var to = mendTarget.position + Vector3.up * 1.1f;  // chest, not feet
                // side is perpendicular to the beam and to up; for a nearly vertical beam it stays
                // too short to normalise and the sideways wave all but vanishes.
                var side = Vector3.Cross(to - from, Vector3.up);
                if (side.sqrMagnitude > 0.0001f) side.Normalize();
                for (int i = 0; i < 9; i++)
                {
                    // f runs 0 to 1 over nine points; the arc peaks 0.6 × s high at f = 0.5, and
                    // the travelling wiggle is pinned to zero at both ends by sin(fπ).
                    float f = i / 8f;
                    var p = Vector3.Lerp(from, to, f)
                        + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.6f * s
                        + side * Mathf.Sin(f * 9f - t * 8f) * 0.12f * s * Mathf.Sin(f * Mathf.PI);
                    beam.Set(0, i, p);
                }
            }
            beam.alpha = mending ? mendS : 0f;
            // When the beam is off its alpha is 0, so it is re-sent only every thirtieth frame.
            if (mending || beam.alpha != 0f
                || Time.frameCount % 30 == 0) beam.Upload();

            if (shadow)
            {
                var ground = Ground;
                // The shadow disc sits 0.035 above the ground directly under the shell pivot.
                shadow.position = new Vector3(pv.x, ground.y + 0.035f, pv.z);
                // It is hidden once the death pose has run 0.6 s.
                shadow.gameObject.SetActive(!deadPose || deathT < 0.6f);
            }
        }

        void SetInner(float g)
        {
            // Changes under 0.015 are skipped; innerShown starts at −1, so the first SetInner(0)
            // still writes.
            if (!innerMat || Mathf.Abs(g - innerShown) < 0.015f) return;
            innerShown = g;
            innerMat.SetColor("_BaseColor",
                new Color(innerC.r * g, innerC.g * g, innerC.b * g, 1f));
        }
        float innerShown = -1f;
    }

    // ------------------------------------------------------------------
    //  SPARK‑FALL  (Small) – a fast hover “fish”: a gem‑ish wedge core
    //  with a faceted finned “puffer neck” that spins and surges,
    //  collapsing in a bright puff of sparks when slain.
    // ------------------------------------------------------------------
    public class SparkfallRig : AuroralRig
    {
        /// <summary>
        /// Multiplies the strike drop in the hover height: dive = 1 doubles the −0.45 × rec term.
        /// </summary>
        public float dive;
        Piv core, finL, finR;
        Transform tail, shadow;
        /// <summary>
        /// cy drives the core height, cp the pitch, cr the roll, fin the fin flare and tl the tail
        /// length.
        /// </summary>
        Spring cy, cp, cr, fin, tl;
        /// <summary>
        /// Degrees of rotation about the core's vertical axis, accumulated each frame.
        /// </summary>
        float spin;
        // The collapse puff fires once during the death fall.
        bool popped;

        public static SparkfallRig Build(Transform parent, float scale, bool elite, bool corrupt)
        {
            var go = new GameObject("SparkfallRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SparkfallRig>();
            r.s = scale; r.corruptLook = corrupt;
            r.spin = UnityEngine.Random.value * 360f;
            // side, ±1, offsets the hop phase and picks which way the body rolls when it dies.
            r.side = UnityEngine.Random.value < 0.5f ? -1 : 1;
            r.root = NewRoot(go, scale);
            r.lb = TryBody(r.root, EnemyKind.Sparkfall, elite, corrupt);
            var mat = AuroraKit.Surf("lode_frostiron", Color.white, corrupt);
            Mesh mesh;

            // With a prepared body no collar, fins or crown are built; only the core and wing
            // pivots are taken from it.
            if (r.lb != null)
            {
                // Prepared body parts arrive with their own materials;
                // only their pivots are picked up here.
                r.core = Rest(r.lb.Get("core"));
                r.finL = Rest(r.lb.Get("wingl"));
                r.finR = Rest(r.lb.Get("wingr"));
            }
            else
            {
            var coreT = CreatureRig.Pivot(r.root, new Vector3(0, 1.4f, 0), "core");
            if (!AuroraKit.TryMesh("spark_core", out mesh))
            {
                var m = new MeshBuilder();
                AuroraKit.Crystal(m, Vector3.zero, Vector3.up, 0.13f, 0.16f, 0.36f, 8,
                    0.06f, 0.30f, Mathf.PI / 8f);
                mesh = AuroraKit.Keep("spark_core", m);
            }
            r.Core(AuroraKit.Part(coreT, "core", mesh,
                AuroraKit.Light(AuroraKit.Core, 1.05f, corrupt), 0.03f));

            // Faceted puffer-neck: a 4-arm star collar that visibly spins.
            if (!AuroraKit.TryMesh("spark_collar", out mesh))
            {
                var m = new MeshBuilder().Tex(32);
                // An eight-sided collar plus four crystal arms 90 degrees apart, their bases 0.20
                // out from the axis.
                m.Prism(new Vector3(0, -0.01f, 0), 0.15f, 0.15f, 0.05f, 8, Mathf.PI / 8f, false);
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI / 2f;
                    var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    AuroraKit.Crystal(m, d * 0.20f, d, 0.045f, 0.17f, 0.05f, 4, 0f, 0f, Mathf.PI / 4f);
                }
                mesh = AuroraKit.Keep("spark_collar", m);
            }
            AuroraKit.Part(coreT, "ring0", mesh, mat, 0.03f, true);

            // side −1 builds the left fin and +1 the right; the outline is mirrored by side, so
            // each fin has its own mesh key.
            for (int side = -1; side <= 1; side += 2)
            {
                var fp = CreatureRig.Pivot(coreT,
                    new Vector3(side * 0.07f, 0.12f, 0), side < 0 ? "wingl" : "wingr");
                string key = side < 0 ? "spark_finL" : "spark_finR";
                if (!AuroraKit.TryMesh(key, out mesh))
                {
                    var m = new MeshBuilder().Tex(32);
                    var v = new Vector3[] {
                        new Vector3(0, -0.03f, 0.02f), new Vector3(0, 0.10f, -0.02f),
                        new Vector3(side * 0.16f, 0.30f, -0.08f), new Vector3(side * 0.20f, 0.18f, -0.06f) };
                    AuroraKit.Slab(m, v, Vector3.Cross(v[2] - v[0], v[1] - v[0]), 0.025f);
                    mesh = AuroraKit.Keep(key, m);
                }
                AuroraKit.Part(fp, "fin", mesh, mat, 0.025f, true);
                if (side < 0) r.finL = Rest(fp); else r.finR = Rest(fp);
            }
            r.core = Rest(coreT);
            if (elite)
                AuroraKit.Part(coreT, "plate9", AuroraKit.EliteCrown(0.35f),
                    AuroraKit.Surf("lode_gold", Color.white, false),
                    0.04f, true).localPosition = new Vector3(0, 0.12f, 0);
            }

            // The tail hangs from the core when it exists, otherwise from the root, 0.2 units up.
            var tpiv = new GameObject("tail0").transform;
            tpiv.SetParent(r.core.ok ? r.core.t : r.root, false);
            tpiv.localPosition = new Vector3(0, 0.2f, 0);
            if (!AuroraKit.TryMesh("spark_tail", out mesh))
            {
                var m = new MeshBuilder();
                var top = new Vector3(0, 0.95f, 0);
                // Three quads 60 degrees apart run from the base to a top 0.95 up, narrowing from
                // a half-width of 0.16 to 0.015.
                for (int i = 0; i < 3; i++)
                {
                    var dlt = Quaternion.Euler(0, i * 60, 0) * Vector3.right;
                    m.QuadUV(-dlt * 0.16f, top - dlt * 0.015f, top + dlt * 0.015f, dlt * 0.16f,
                        new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
                }
                // Three smaller ice-coloured quads, offset 30 degrees, reach 65% of the height;
                // the colour is reset to white after each.
                for (int i = 0; i < 3; i++)
                {
                    var dlt = Quaternion.Euler(0, i * 60 + 30, 0) * Vector3.right;
                    m.color = AuroraKit.Ice;
                    var mid = top * 0.65f;
                    m.QuadUV(-dlt * 0.05f, mid - dlt * 0.01f, mid + dlt * 0.01f, dlt * 0.05f,
                        new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
                    m.color = Color.white;
                }
                mesh = AuroraKit.Keep("spark_tail", m);
            }
            AuroraKit.Light(tpiv, "tail", mesh, AuroraKit.Ribbon(
                corrupt ? LodeKit.CorruptViolet : AuroraKit.Lavender));
            r.tail = tpiv;

            r.shadow = AuroraKit.Light(r.root, "hoverShadow", AuroraKit.Disc(0.32f),
                AuroraKit.Shadow());
            r.Looks(new Vector3(0, 2.05f, 0), 0.5f, corrupt);
            return r;
        }

        float side = 1f;

        protected override void Pose(float dt)
        {
            Track(dt);
            float step = sdt;
            SpinCrown(dt);
            // Without a core pivot nothing past Track and SpinCrown animates.
            if (!core.ok) return;
            float pre = Preparation, rec = StrikeWeight;
            // Speed is normalised against 9.5 × s, against 5.5 for the Borealing.
            float turnerV = Mathf.Clamp01(speedNow / (9.5f * s));

            if (deadPose)
            {
                // The whole point of a fast nervous wedge is that it goes:
                // lift is lost, spin carries, it falls, shrinks away, and
                // one brief spark puff spends it.
                float q = Mathf.Clamp01(deathT / 0.35f);
                core.t.localPosition = core.p + new Vector3(0, -1.25f * q * q, 0);
                core.t.localRotation = core.r * Quaternion.Euler(
                    deathT * 720f, 0, 90f * q * side);
                // Scale stays 1 until deathT 0.35, then shrinks to the 0.01 floor by 0.65; at 0.5
                // it is 0.5.
                core.t.localScale = Vector3.one * Mathf.Max(0.01f,
                    1f - Mathf.Clamp01((deathT - 0.35f) / 0.3f));
                // Puff once, at the break, while the body is still spinning.
                if (Application.isPlaying && !popped && deathT >= 0.32f)
                {
                    popped = true;
                    var pos = Ground;
                    RingWave.Spawn(pos, corruptLook ? LodeKit.CorruptViolet
                        : AuroraKit.Lavender, 1.3f * s, 0.4f, 0.22f, 0.15f);
                    Fx.Glow(pos + Vector3.up * 0.3f, AuroraKit.Core,
                        5, 0.3f, 0.8f, 0.08f, 0.4f);
                }
                // The tail shrinks faster, reaching the 0.01 floor at deathT 0.495.
                if (tail) tail.localScale = Vector3.one *
                    Mathf.Max(0.01f, 1f - deathT * 2f);
                // The shadow is hidden from the first frame of death.
                if (shadow) shadow.gameObject.SetActive(false);
                return;
            }

            // Wind-up: quick hop, unwind quicker. Inertial lean.
            spin += dt * (90f + 360f * pre);
            float hop = Mathf.Sin(t * 3.2f + side) * 0.06f + 0.08f * turnerV
                + 1.15f * pre - 0.45f * rec * (1f + dive);
            core.t.localPosition = core.p + new Vector3(0,
                cy.Step(hop, pre > 0.05f ? 2.4f : 3f, 0.55f, step), 0);
            // At rest the target pitch is 14 degrees, at full speed 38, and a full strike adds 36.
            float pitch = cp.Step(14f + 24f * turnerV - 14f * pre + 36f * rec, 2.6f, 0.5f, step);
            // Turn rate sets the roll, clamped to ±24 degrees, with an extra −10 while in the
            // Recover phase.
            float rollL = cr.Step(Mathf.Clamp(-turn * 0.06f, -24f, 24f)
                - 10f * (AttackPhase == CreatureAttackPhase.Recover ? 1 : 0), 2.6f, 0.5f, step);
            core.t.localRotation = core.r
                * Quaternion.Euler(pitch, spin, rollL);

            // Stabilising fins: flare out under acceleration and wind-up,
            // fold flat while riding straight.
            float flare = fin.Step(8f * turnerV - 22f * pre + 14f * rec
                + Mathf.Sin(t * 11f) * 4f, 3f, 0.5f, step);
            Rot(ref finL, new Vector3(0, 0, flare));
            Rot(ref finR, new Vector3(0, 0, -flare));

            if (tail)
            {
                // A compact spark drawn out behind it, against its motion.
                var back = Vector3.up * 0.8f - wvel * 0.11f
                    / Mathf.Max(0.3f, s);
                // Keeps normalized and FromToRotation away from a zero vector.
                if (back.sqrMagnitude < 0.001f) back = Vector3.up;
                tail.rotation = Quaternion.FromToRotation(
                    Vector3.up, back.normalized);
                // Only the tail's y scale is sprung, so it lengthens without widening.
                tail.localScale = new Vector3(1, tl.Step(1f + 0.3f * turnerV
                    - 0.2f * pre + 1f * rec, 3f, 0.6f, step), 1);
            }
            if (shadow)
            {
                var ground = Ground;
                var pv = core.t.position;
                shadow.position = new Vector3(pv.x, ground.y + 0.035f, pv.z);
            }
        }
    }
}
