/*
 * Builds and animates procedural creature rigs for a water-themed family. An abstract base
 * supplies movement tracking, a sprung dissolve value, cached prism meshes, material helpers and a
 * spring-driven hanging Chain, and PathwalkerRig assembles one body from those parts. Build
 * creates the transform hierarchy once and keeps the pivots it will later pose. Animate runs each
 * frame and calls Track and UpdateVanish first, so smoothed velocity, turn rate and dissolve are
 * current before any pose reads them. Most joint targets pass through their own Spring, so poses
 * settle over time, while the dead pose takes a separate early-returning branch keyed to deathT.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    // One bind pose for every water-family body. Thrushkin, Pathwalker and the rest of this
    // family speak the same grammar as Snaillukka: water carries force, loose cloth and the
    // arms swing with cadence and speed, muscle locks to whatever is felt — guard, preparation,
    // strike — and a free-floating appendage answers through the connection behind it. The rig
    // supplies that grammar and a shared token: a pivot constructor, prism segments, and the
    // train Chain that makes any hanging surface trail its own inertia. No pose comes from a
    // preset curve here; every value is driven by movement, timing or charged intent.
    public abstract class FluidRig : CreatureRig
    {
        protected override bool Fluid => true;

        /// <summary>
        /// Set from outside the rig; PathwalkerRig reads guard to brighten the face and, through a
        /// Lerp that clamps it to 0-1, to raise the mirror arm.
        /// </summary>
        public float guard;
        public float shell;
        public float spinRate;
        public float flight;
        public float cast;
        public bool loaded;
        public bool dark;

        /// <summary>
        /// A hanging strip of links, each a pivot parented to the one before, with one pitch spring
        /// and one roll spring per link; Drive must be called every frame to pose it.
        /// </summary>
        protected class Chain
        {
            public Transform[] seg;
            Spring[] px, pz;
            float stiff;

            /// <summary>
            /// mats must hold at least one material, since each link picks mats[j % mats.Length]
            /// and materials repeat in turn down the strip.
            /// </summary>
            public static Chain Build(Transform parent, Vector3 at, int n, float len, Vector3 size,
                Material[] mats, bool outline, float stiff = 1.6f)
            {
                Chain c = new Chain { seg = new Transform[n], px = new Spring[n], pz = new Spring[n], stiff = stiff };
                Transform p = parent;
                for (int j = 0; j < n; j++)
                {
                    // The first link sits at the given point; each later link hangs len below the
                    // previous pivot, so its box spans from its own pivot down to the next one.
                    Transform pv = Pivot(p, j == 0 ? at : new Vector3(0, -len, 0), "link" + j);
                    // Width shrinks by half a step per link over n links, e.g. with n = 4 the
                    // factors are 1, 0.875, 0.75 and 0.625, so the tail never narrows below half
                    // width.
                    float taper = 1f - j * 0.5f / n;
                    // The box is 4% taller than the link spacing, so neighbouring boxes overlap
                    // and no gap opens when a joint bends.
                    P(pv, new Vector3(0, -len * 0.5f, 0), new Vector3(size.x * taper, len * 1.04f, size.z), mats[j % mats.Length], outline);
                    c.seg[j] = pv;
                    p = pv;
                }
                return c;
            }

            // Each link chases the one above it with a softened spring: drive the root hard and
            // the tail trails behind with overshoot — inertia, not animation.
            public void Drive(float pitch, float roll, float wave, float waveSpeed, float t, float dt, float bend = 0.32f)
            {
                for (int j = 0; j < seg.Length; j++)
                {
                    // Each link lags the one above by 0.75 radians of phase, so the sine wave
                    // travels down the strip instead of swinging it as one piece.
                    float ph = t * waveSpeed - j * 0.75f;
                    float sf = j == 0 ? 1f : bend;
                    // Stiffness drops 0.12 per link with a floor of 0.5; a chain built with stiff
                    // 1.1 gets 1.1, 0.98, 0.86 and 0.74 down four links.
                    float st = Mathf.Max(0.5f, stiff - j * 0.12f);
                    // Wave amplitude grows 0.12 per link from 0.35 of wave, and because rotations
                    // are local each link's angle adds onto its parent's.
                    float p = px[j].Step(pitch * sf + Mathf.Sin(ph) * wave * (0.35f + j * 0.12f), st, 0.42f, dt);
                    float r = pz[j].Step(roll * sf + Mathf.Cos(ph * 0.83f) * wave * 0.25f, st, 0.42f, dt);
                    seg[j].localRotation = Quaternion.Euler(p, 0, r);
                }
            }

            public void Kick(float pitchV, float rollV)
            {
                for (int j = 0; j < seg.Length; j++)
                {
                    // The impulse grows 30% per link down the strip, so the fourth link receives
                    // 1.9 times what the root gets.
                    px[j].Kick(pitchV * (1f + j * 0.3f));
                    pz[j].Kick(rollV * (1f + j * 0.3f));
                }
            }
        }

        // Movement is read from the owning unit's transform (this rig rides inside it) and
        // smoothed. Also records turn-rate so capes can trail a sweeping torso.
        protected Vector3 wvel, lvel;
        /// <summary>
        /// Magnitude of the smoothed horizontal world velocity, in units per second.
        /// </summary>
        protected float speedNow;

        Transform anchor;
        Vector3 lastPos;
        float lastYaw;
        /// <summary>
        /// Stays false until the first Track call, which seeds lastPos and lastYaw so the first
        /// frame reads as zero motion, not a jump from the origin.
        /// </summary>
        bool tracked;

        // Dissolve amount, sprung toward vanishTarget.
        public float vanishTarget;
        protected float vanish;
        Spring vanishS;
        /// <summary>
        /// Smoothed yaw rate of the anchor in degrees per second, clamped to plus or minus 720.
        /// </summary>
        protected float turn;

        protected void Track(float dt)
        {
            // Unity's null check also fails for a destroyed anchor, so a lost anchor is looked up
            // again; without a Unit above, the rig tracks its own transform.
            if (!anchor)
            {
                Unit u = GetComponentInParent<Unit>();
                anchor = u ? u.transform : transform;
            }

            const float follow = 12f;
            Vector3 p = anchor.position;
            float y = anchor.eulerAngles.y;
            if (!tracked)
            {
                tracked = true;
                lastPos = p;
                lastYaw = y;
            }

            // The 0.0001 floor keeps the division finite when dt is zero.
            float inv = 1f / Mathf.Max(dt, 0.0001f);
            Vector3 now = (p - lastPos) * inv;
            // Vertical motion is dropped so jumps and slopes do not tip the body.
            now.y = 0;
            lastPos = p;

            // Anything over 40 units per second is treated as a teleport and zeroed, so a warp
            // does not throw every spring.
            if (now.sqrMagnitude > 40f * 40f) now = Vector3.zero;

            // Frame-rate independent smoothing: k = 1 - e^(-12 dt), about 0.18 at 60 fps, so the
            // velocity closes roughly 18% of its gap each frame.
            float k = 1f - Mathf.Exp(-dt * follow);
            wvel = Vector3.Lerp(wvel, now, k);
            lvel = anchor.InverseTransformDirection(wvel);

            // When the transform barely moves (under 0.1 units per second) but the base class's
            // move value exceeds 0.05, a forward local velocity of move × 6 is used instead, e.g.
            // move 0.5 gives 3 units per second.
            if (wvel.sqrMagnitude < 0.01f && move > 0.05f)
            {
                lvel = new Vector3(0, 0, move * 6f);
                wvel = anchor.TransformDirection(lvel);
            }

            speedNow = wvel.magnitude;

            // DeltaAngle takes the shortest signed difference, so a yaw from 359 to 1 counts as +2
            // degrees rather than -358.
            float turnee = Mathf.DeltaAngle(lastYaw, y) * inv;
            lastYaw = y;
            turn = Mathf.Lerp(turn, Mathf.Clamp(turnee, -720f, 720f), k);
        }

        protected void Prewarm()
        {
            // Simulates one second in thirty 1/30 steps so springs settle before the first shown
            // frame; each call passes a positive dt, so Animate's dt <= 0 branch does not call
            // back in here.
            for (int i = 0; i < 30; i++) Animate(1f / 30f);
        }

        protected float UpdateVanish(float dt)
        {
            // Rising past a target above 0.5 uses spring constants 4.5 and 0.9; otherwise 2.6 and
            // 0.42 are used.
            vanish = vanishS.Step(vanishTarget, vanishTarget > 0.5f ? 4.5f : 2.6f, vanishTarget > 0.5f ? 0.9f : 0.42f, dt);
            return vanish;
        }

        protected static Transform Box(Transform parent, Vector3 pos, Vector3 size, Material m, bool outline = true)
            => P(parent, pos, size, m, outline).transform;

        /// <summary>
        /// Static, so every rig of every subclass shares the same meshes.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        // A prism work-part as its own segment — more sides give round tubing, without the
        // sharp vertical edges a cube-stretch leaves. Meshes are cached by shape.
        protected static Transform Prism(Transform parent, Vector3 pos, float r0, float r1,
            float h, int sides, Material m, float rot = 0f, bool outline = true, bool shadows = true)
        {
            // Radii and height round to three decimals and rot to one, so shapes that differ below
            // that, such as radii 0.2201 and 0.2204, share one mesh.
            string key = $"{r0:F3}|{r1:F3}|{h:F3}|{sides}|{rot:F1}";
            // Unity's null check on mesh also rebuilds an entry whose mesh has been destroyed.
            if (!meshes.TryGetValue(key, out Mesh mesh) || !mesh)
            {
                MeshBuilder b = new MeshBuilder().Tex(32);
                b.Prism(Vector3.zero, r0, r1, h, sides, rot, true);
                mesh = b.Build("fluidPrism");
                meshes[key] = mesh;
            }

            // Only the mesh is shared; each call still creates its own GameObject with the given
            // material.
            GameObject go = Art.MeshObject("prism", mesh, m, parent, pos, shadows);
            if (outline) Art.AddOutline(go, 0.04f);
            return go.transform;
        }

        // Emissive material whose glow is the base colour scaled by k.
        protected static Material Glow(Color c, float k)
            => Art.Mat("white", c, new Color(c.r * k, c.g * k, c.b * k), 0.05f);

        protected static Material Glass(Color c, float e) => Art.Mat("ice", c,
            new Color(c.r * e, c.g * e, c.b * e), 0.9f);

        protected static Material Mirror() => Art.Mat("ice", Art.Hex("dcecff"), new Color(0.3f, 0.38f, 0.5f), 0.95f);
    }

    // The Pathwalker: a robed water director. Its skirt is a stack of five water-forms, each
    // turning on a slightly different bearing, the lowest trailing a train of loose hem-links
    // on its own inertia. It carries a scythe on the right forearm and a mirror in the left hand.
    public class PathwalkerRig : FluidRig
    {
        /// <summary>
        /// Pivots stored at build time so Animate can rotate them each frame without searching the
        /// hierarchy.
        /// </summary>
        Transform body, chest, head, halo, shL, shR, elL, elR, blade, hand;
        Transform[] tiers;
        Chain train, stoleL, stoleR;
        Material face, edge;
        Color faceGlow;
        /// <summary>
        /// Resting local position of the mirror; live frames restore it because the dead pose moves
        /// the hand away.
        /// </summary>
        Vector3 handHome;
        /// <summary>
        /// Latches the death burst so it fires once per death; live frames clear it.
        /// </summary>
        bool shattered;

        /// <summary>
        /// Waist is the body pivot's height and TierH each skirt tier's height; Waist's value also
        /// sets the ripple amplitude of the tier roll in Animate.
        /// </summary>
        const float Waist = 1.3f, TierH = 0.25f;

        /// <summary>
        /// Every offset and size below is multiplied by scale, and SetParent with false keeps the
        /// holder's local placement under parent.
        /// </summary>
        public static PathwalkerRig Build(Transform parent, Color robe, Color hem, Color glow, float scale)
        {
            GameObject holder = new GameObject("PathwalkerRig");
            holder.transform.SetParent(parent, false);
            PathwalkerRig r = holder.AddComponent<PathwalkerRig>();
            r.s = scale;

            float k = scale;
            Material bone = Art.Mat("white", Art.Hex("eef2fa"), new Color(0.22f, 0.26f, 0.34f), 0.05f);
            Material dark = Art.Mat("white", Art.Hex("1c1828"));
            Material metal = Art.Mat("white", Art.Hex("e8e0dc"));
            Material ice = Art.Mat("ice", Art.Hex("f8f4f6"), new Color(0.16f, 0.15f, 0.18f), 0.7f);
            Material inner = Art.Mat("cloth", Color.Lerp(robe, Art.Hex("c8b8dc"), 0.45f));

            r.faceGlow = glow;
            // Copies of the shared mirror and glass materials, so setting their emission each
            // frame changes only this rig.
            r.face = new Material(FluidRig.Mirror());
            r.edge = new Material(FluidRig.Glass(Art.Hex("e8f4ff"), 1.4f));

            r.root = Pivot(r.transform, Vector3.zero, "root");
            r.body = Pivot(r.root, new Vector3(0, Waist, 0) * k, "body");

            // Skirt: five interlocking water-forms, each turned a little against the one above —
            // the drum roils, it does not count.
            r.tiers = new Transform[5];
            // Radii widen by 0.07 per tier, from 0.29 and 0.22 on the top tier to 0.60 and 0.50 on
            // the bottom.
            float[] rd = { 0.22f, 0.29f, 0.36f, 0.43f, 0.50f }, rl = { 0.29f, 0.36f, 0.43f, 0.50f, 0.60f };
            Transform above = r.body;
            for (int i = 0; i < 5; i++)
            {
                // The first tier sits at the body pivot and each later one TierH below its parent,
                // so turning a tier carries every tier beneath it.
                Transform t = Pivot(above, new Vector3(0, i == 0 ? 0 : -TierH, 0) * k, "tier" + i);
                // i / 4 runs 0 to 1, so the top tier is pure robe colour and the bottom pure hem
                // colour.
                Color tc = Color.Lerp(robe, hem, i / 4f);
                // Eight sides turned by 22.5 degrees, half a side's 45-degree span.
                Prism(t, new Vector3(0, -TierH, 0) * k, rl[i] * k, rd[i] * k, TierH * k, 8,
                    Art.Mat("cloth", tc), 22.5f);
                // A thin bone rim, 0.035 tall and slightly wider than the tier top, drawn without
                // outline.
                Prism(t, new Vector3(0, -TierH, 0) * k, (rl[i] + 0.02f) * k, (rl[i] + 0.015f) * k,
                    0.035f * k, 8, bone, 22.5f, false);
                r.tiers[i] = t;
                above = t;
            }

            // Hem motes — bone shards turning on the lowest tier, so the skirt reads from range.
            for (int i = 0; i < 8; i++)
            {
                // Eight motes spaced 45 degrees apart at radius 0.66, offset by half a step,
                // alternating 0.12 and 0.08 in size.
                float a = (i * 45f + 22.5f) * Mathf.Deg2Rad;
                Transform m = Box(r.tiers[4], new Vector3(Mathf.Cos(a) * 0.66f, -0.22f, Mathf.Sin(a) * 0.66f) * k,
                    Vector3.one * (i % 2 == 0 ? 0.12f : 0.08f) * k, ice, false);
                m.localRotation = Quaternion.Euler(30f * i, 45f * i, 15f * i);
            }

            // Four loose links, each 0.34 long and 0.62 wide, hang from behind the lowest tier
            // with stiffness 1.1 and alternate two cloth materials.
            r.train = Chain.Build(r.tiers[4], new Vector3(0, -0.21f, -0.5f) * k,
                4, 0.34f * k, new Vector3(0.62f, 0, 0.025f) * k,
                new[] { Art.Mat("cloth", hem), Art.Mat("cloth", Color.Lerp(hem, robe, 0.3f)) }, false, 1.1f);

            // Torso, axis-segmented like the rest of this family.
            r.chest = Pivot(r.body, Vector3.zero, "chest");
            Prism(r.chest, Vector3.zero, 0.22f * k, 0.30f * k, 0.7f * k, 6, Art.Mat("cloth", robe));
            Prism(r.chest, new Vector3(0, 0.02f, 0) * k, TierH * k, TierH * k, 0.07f * k, 6, bone, 0f, false);

            // Cowl: a soft collar over the shoulders.
            Prism(r.chest, new Vector3(0, 0.44f, 0) * k, 0.46f * k, 0.20f * k, 0.32f * k, 6, inner);

            // Stole: two strips of bone and cloth hanging each side over the chest.
            r.stoleL = Chain.Build(r.chest, new Vector3(-0.12f, 0.62f, 0.27f) * k, 3, 0.26f * k,
                new Vector3(0.09f, 0, 0.025f) * k,
                new[] { bone, Art.Mat("cloth", Art.Hex("bcd8f4")) }, false, 1.6f);
            // Same shape as stoleL mirrored in x; Animate drives it with t shifted 0.7 so the pair
            // does not swing in lockstep.
            r.stoleR = Chain.Build(r.chest, new Vector3(0.12f, 0.62f, 0.27f) * k, 3, 0.26f * k,
                new Vector3(0.09f, 0, 0.025f) * k,
                new[] { bone, Art.Mat("cloth", Art.Hex("bcd8f4")) }, false, 1.6f);

            // Head: mask of mirror under bone and cowl.
            r.head = Pivot(r.chest, new Vector3(0, 0.78f, 0.02f) * k, "head");
            Prism(r.head, new Vector3(0, -0.08f, -0.02f) * k, 0.26f * k, 0.13f * k, 0.5f * k, 6,
                Art.Mat("cloth", robe));
            // A cone (second radius 0) tilted 24 degrees forms the hood's point.
            Prism(r.head, new Vector3(0, 0.40f, -0.04f) * k, 0.13f * k, 0, 0.42f * k, 6,
                Art.Mat("cloth", robe)).localRotation = Quaternion.Euler(24, 0, 0);
            // Dark backing, bone frame and mirror face are stacked forward at z 0.10, 0.155 and
            // 0.175 so each layer shows in front of the last.
            Box(r.head, new Vector3(0, 0.12f, 0.10f) * k, new Vector3(0.24f, 0.32f, 0.12f) * k, dark, false);
            Box(r.head, new Vector3(0, 0.12f, 0.155f) * k, new Vector3(0.25f, 0.34f, 0.03f) * k, bone, false);
            P(r.head, new Vector3(0, 0.12f, 0.175f) * k, new Vector3(0.2f, 0.29f, 0.03f) * k, r.face);

            // Halo: a band of bone points turns behind and above the head, on its own bearing.
            r.halo = Pivot(r.head, new Vector3(0, 0.24f, -0.26f) * k, "halo");
            Material haloGlow = FluidRig.Glow(glow, 2.4f);
            // Sixteen points 22.5 degrees apart on a 0.48 ring in the XY plane; every fourth point
            // is larger and glows.
            for (int i = 0; i < 16; i++)
            {
                float a = i * 22.5f * Mathf.Deg2Rad;
                Box(r.halo, new Vector3(Mathf.Cos(a) * 0.48f, Mathf.Sin(a) * 0.48f, 0) * k,
                    Vector3.one * (i % 4 == 0 ? 0.08f : 0.045f) * k,
                    i % 4 == 0 ? haloGlow : bone, false);
            }

            // Shoulders & arms — the right forearm carries the scythe.
            r.shL = Pivot(r.chest, new Vector3(-0.36f, 0.58f, 0) * k, "shL");
            r.shR = Pivot(r.chest, new Vector3(0.36f, 0.58f, 0) * k, "shR");
            Transform[] shas = { r.shL, r.shR };
            foreach (Transform sh in shas)
            {
                Box(sh, new Vector3(0, -0.26f, 0) * k, new Vector3(0.13f, 0.54f, 0.13f) * k, inner);
                Box(sh, new Vector3(0, -0.02f, 0) * k, new Vector3(0.2f, 0.14f, 0.2f) * k, bone, false);
            }
            // Elbows sit at -0.54, the bottom end of the upper-arm box.
            r.elL = Pivot(r.shL, new Vector3(0, -0.54f, 0) * k, "elL");
            r.elR = Pivot(r.shR, new Vector3(0, -0.54f, 0) * k, "elR");
            foreach (Transform el in new[] { r.elL, r.elR })
            {
                Prism(el, new Vector3(0, -0.5f, 0) * k, 0.19f * k, 0.08f * k, 0.5f * k, 6, Art.Mat("cloth", robe));
                Prism(el, new Vector3(0, -0.5f, 0) * k, 0.20f * k, 0.19f * k, 0.03f * k, 6, bone, 0f, false);
                Box(el, new Vector3(0, -0.56f, 0) * k, new Vector3(0.07f, 0.12f, 0.07f) * k, metal, false);
                // Three thin metal fingers at x -0.03, 0 and 0.03.
                for (int i = -1; i <= 1; i++)
                    Box(el, new Vector3(i * 0.03f, -0.69f, 0.01f) * k, new Vector3(0.024f, 0.17f, 0.024f) * k, metal, false);
            }

            // Scythe on the right forearm.
            r.blade = Pivot(r.elR, new Vector3(0, -0.64f, 0.24f) * k, "scythe");
            Box(r.blade, new Vector3(0, 0.45f, 0) * k, new Vector3(0.055f, 1.5f, 0.055f) * k, bone);
            Box(r.blade, new Vector3(0, -0.32f, 0) * k, Vector3.one * 0.1f * k, haloGlow, false);
            Box(r.blade, new Vector3(0, 1.2f, 0) * k, Vector3.one * 0.1f * k, bone, false);
            Vector3 tip = new Vector3(0, 0.68f, 0.15f);
            // Nine edge segments follow an arc of radius 0.58 around tip, sweeping from 112 to 4
            // degrees while narrowing from 0.2 to 0.05; each is turned by -a to lie along the
            // curve, and only the first is outlined.
            for (int i = 0; i < 9; i++)
            {
                float a = Mathf.Lerp(112f, 4f, i / 8f) * Mathf.Deg2Rad;
                Vector3 p = tip + new Vector3(0, Mathf.Sin(a), Mathf.Cos(a)) * 0.58f;
                float taper = Mathf.Lerp(0.2f, 0.05f, i / 8f);
                Transform seg = Box(r.blade, p * k, new Vector3(0.035f, 0.13f, taper) * k, r.edge, i == 0);
                seg.localRotation = Quaternion.Euler(-a * Mathf.Rad2Deg, 0, 0);
            }

            r.hand = Pivot(r.elL, new Vector3(0, -0.7f, 0.06f) * k, "mirror");
            // Recorded after the pivot is placed, so it is the scaled rest position.
            r.handHome = r.hand.localPosition;
            Box(r.hand, new Vector3(0, -0.08f, 0) * k, new Vector3(0.04f, 0.2f, 0.04f) * k, bone, false);
            Box(r.hand, new Vector3(0, 0.16f, 0) * k, new Vector3(0.3f, 0.38f, 0.04f) * k, bone);
            Box(r.hand, new Vector3(0, 0.16f, 0.016f) * k, new Vector3(0.24f, 0.32f, 0.03f) * k, r.face, false);

            return r;
        }

        /// <summary>
        /// One pitch and one roll spring per skirt tier, indexed like tiers.
        /// </summary>
        Spring[] tierP = new Spring[5], tierR = new Spring[5];
        Spring leanP, leanR, twist, headP, headY, armRP, armRR, armLP, elRP;
        Spring flare, recoil;

        protected override void Animate(float dt)
        {
            // A non-positive dt is the signal to prewarm instead of stepping.
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);
            float v = UpdateVanish(dt);
            // Dissolve squashes height fastest; at v = 1 the scale reaches 0.45, 0.03, 0.15.
            root.localScale = new Vector3(Mathf.Max(0.05f, 1f - v * 0.55f), Mathf.Max(0.03f, 1f - v), Mathf.Max(0.05f, 1f - v * 0.85f));

            float prep = Preparation, strike = StrikeWeight, attack = AttackWeight;

            // Face glows with charge, guard and dissolve; the blade edge with the strike.
            float faceGlowNow = 0.35f + prep * 2.4f + guard * 1.6f + Mathf.Max(0, v) * 3f + Mathf.Sin(t * 2f) * 0.08f;
            if (face) face.SetColor("_EmissionColor", faceGlow * faceGlowNow);
            if (edge) edge.SetColor("_EmissionColor", new Color(0.9f, 1.1f, 1.4f) * (1.2f + StrikeWeight * 2.5f + Preparation));

            // Death: sink into the skirt, brace on the mirror, then fade and burst.
            if (deadPose)
            {
                // SmoothStep clamps its input, so collapse runs over deathT 0 to 0.45, bracing
                // over 0.35 to 0.9 and fading over 0.95 to 1.3, each holding 0 before its window
                // and 1 after it.
                float coll = Mathf.SmoothStep(0f, 1f, deathT / 0.45f);
                float brace = Mathf.SmoothStep(0f, 1f, (deathT - 0.35f) / 0.55f);
                float fade = Mathf.SmoothStep(0f, 1f, (deathT - 0.95f) / 0.35f);

                // The body sinks from 1.3 to 0.62 during collapse and a further 0.14 while
                // bracing.
                body.localPosition = new Vector3(0, Mathf.Lerp(Waist, 0.62f, coll) - brace * 0.14f, 0) * s;
                body.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 22f, coll) - brace * 6f, 0,
                    Mathf.Lerp(0f, 6f, coll));
                for (int i = 0; i < tiers.Length; i++)
                {
                    // Only the lowest tier splays out, up to 14% wider.
                    float splay = i == tiers.Length - 1 ? 1f + coll * 0.14f : 1f;
                    tiers[i].localScale = new Vector3(splay, Mathf.Lerp(1f, 0.82f, coll), splay);
                    tiers[i].localRotation = Quaternion.Euler(coll * 5f * (i % 2 == 0 ? 1 : -1), 0, 0);
                }
                // No wave and a bend of 0.02, so links below the root barely follow its pitch.
                train.Drive(Mathf.Lerp(84f, 89f, coll), 0f, 0f, 0f, t, dt, 0.02f);
                head.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 42f, coll), 0, Mathf.Lerp(0f, -12f, coll));
                halo.localPosition = Vector3.Lerp(new Vector3(0, 0.24f, -0.26f), new Vector3(0, 0.06f, -0.30f), coll) * s;
                float haloX = Mathf.Clamp01(deathT / 0.45f);
                // If t and deathT advance together, the spin rate falls linearly from the live 28
                // degrees per second to zero at deathT 0.45, adding 6.3 degrees, and the angle
                // matches the live pose at deathT 0.
                halo.localRotation = Quaternion.Euler(0, 0, 28f * ((t - deathT) + 0.45f * (haloX - haloX * haloX * 0.5f)));
                shL.localRotation = Quaternion.Euler(Mathf.Lerp(-64f, 8f, coll), 0, -10f);
                shR.localRotation = Quaternion.Euler(Mathf.Lerp(-14f, 14f, coll), 0, 16f);
                elL.localRotation = Quaternion.Euler(Mathf.Lerp(-74f, -6f, coll), 0, 0);
                elR.localRotation = Quaternion.Euler(Mathf.Lerp(-28f, -8f, coll), 0, 0);
                hand.localPosition = Vector3.Lerp(handHome, new Vector3(0, -1.05f, TierH) * s, brace);
                hand.localRotation = Quaternion.Euler(Mathf.Lerp(8f, 80f, brace), 0, Mathf.Lerp(0f, 25f, brace));
                blade.localRotation = Quaternion.Euler(Mathf.Lerp(16f, 95f, brace), 0, Mathf.Lerp(0f, -20f, brace));
                // This overrides the dissolve scale set above; once fade reaches 1 the whole rig
                // collapses to zero scale.
                root.localScale = fade >= 1f ? Vector3.zero : new Vector3(Mathf.Lerp(1f, 0.05f, fade), 1f + fade * 0.06f, Mathf.Lerp(1f, 0.85f, fade));
                // Before fading the face dims from 0.35 to 0 with collapse, then flares to 3 ×
                // fade.
                if (face) face.SetColor("_EmissionColor", fade > 0f ? faceGlow * (3f * fade) : faceGlow * Mathf.Lerp(0.35f, 0f, coll));
                if (edge) edge.SetColor("_EmissionColor", new Color(0.9f, 1.1f, 1.4f) * (1f + fade * 3f));

                if (fade >= 1f && !shattered)
                {
                    shattered = true;
                    // The burst sits 1.2 scaled units above the root.
                    Vector3 at = root.position + Vector3.up * 1.2f * s;
                    Fx.Burst(at, new Color(0.86f, 0.94f, 1f), 18, 6.5f, 0.12f, 0.6f, 1.2f);
                    Fx.Burst(at, faceGlow, 8, 4f, 0.1f, 0.5f, 1f);
                    ImpactFlash.Spawn(at, new Color(0.9f, 0.96f, 1f), Waist * s, 0.14f, false);
                    Sfx.PlayAt("ice", at, 0.55f, 0.08f);
                }
                return;
            }
            // Clearing the latch on every live frame lets a later death burst again.
            shattered = false;
            hand.localPosition = handHome;

            // Idle stir: a slow bob plus a faster ripple that grows with speed.
            float stir = Mathf.Sin(t * 1.7f) * 0.06f + Mathf.Sin(t * 6.5f) * 0.012f * Mathf.Clamp01(speedNow / 6f);

            // Lean: flinch recoil, movement and the charged attack tip the body.
            if (flinch > 0.95f) recoil.Kick(-36f);
            float kick = recoil.Step(0f, 3.2f, 0.35f, dt);
            body.localPosition = new Vector3(0, Waist + stir - prep * 0.08f, 0) * s;
            // Forward speed 5 gives 11 degrees of pitch (clamped to -14..16), charge adds up to 7
            // and strike subtracts up to 9.
            float leanPitch = leanP.Step(Mathf.Clamp(lvel.z * 2.2f, -14, 16) + kick + prep * 7f - strike * 9f, 1.4f, 0.55f, dt);
            // Turning leans the body too: 360 degrees per second of turn adds -9 degrees of roll.
            float leanRoll = leanR.Step(Mathf.Clamp(-lvel.x * 2.2f - turn * 0.025f, -14, 14), 1.4f, 0.55f, dt);
            body.localRotation = Quaternion.Euler(leanPitch, 0, leanRoll);

            // Cast flare — the tiers widen with the strike.
            float flared = flare.Step(strike, 3f, 0.45f, dt);
            for (int i = 0; i < tiers.Length; i++)
            {
                // Shares of 0.4, 0.7, 1.0, 1.3 and 1.6 down the stack, with stiffness falling from
                // 1.25 to 0.85, so lower tiers swing further and lag more; subtracting leanPitch ×
                // 0.25 counter-tilts the tiers against the body lean.
                float share = 0.4f + i * 0.3f;
                float toP = Mathf.Clamp(lvel.z * 1.7f, -10, 14) * share + Mathf.Sin(t * 2.4f - i * 0.9f) * 1.6f - leanPitch * TierH;
                float toR = Mathf.Clamp(-lvel.x * 1.7f - turn * 0.03f, -12, 12) * share
                    + Mathf.Cos(t * 2f - i * 0.9f) * Waist;
                float p = tierP[i].Step(toP, 1.25f - i * 0.1f, 0.32f, dt);
                float r = tierR[i].Step(toR, 1.25f - i * 0.1f, 0.32f, dt);
                tiers[i].localRotation = Quaternion.Euler(p, Mathf.Sin(t * 0.8f + i) * 2f, r);
                // At full flare the top tier widens 5% and the bottom tier 25%.
                float wid = 1f + flared * (0.05f + i * 0.05f);
                tiers[i].localScale = new Vector3(wid, 1f, wid);
            }
            // Forward speed lowers the train's pitch by up to 10 degrees and flare by up to 25;
            // sideways speed and turn set its roll within ±40.
            train.Drive(84f - Mathf.Clamp(lvel.z * 2f, -4, 10) - flared * 25f,
                        Mathf.Clamp(-lvel.x * 4f - turn * 0.08f, -40, 40), 4f, 2.2f, t, dt, 0.02f);

            // Charging twists the chest up to 40 degrees one way and the strike up to 48 the
            // other.
            float chestTwist = twist.Step(prep * 40f - strike * 48f, 2.4f, 0.5f, dt);
            chest.localRotation = Quaternion.Euler(0, chestTwist, 0);
            stoleL.Drive(Mathf.Clamp(lvel.z * 4f, -8, 30) + leanPitch * 0.6f + 4f,
                         Mathf.Clamp(-lvel.x * 4f, -20, 20) - chestTwist * 0.3f, 3f, 2.6f, t, dt, 0.32f);
            stoleR.Drive(Mathf.Clamp(lvel.z * 4f, -8, 30) + leanPitch * 0.6f + 4f,
                         Mathf.Clamp(-lvel.x * 4f, -20, 20) - chestTwist * 0.3f, 3f, 2.6f, t + 0.7f, dt, 0.32f);

            // The reading beat: every so often the head tilts and turns toward the raised mirror,
            // suppressed while attacking.
            float reading = Mathf.Clamp01(Mathf.Sin(t * 0.31f) * 3f - 1.6f) * (1f - attack);
            // Pitch and yaw are sprung; roll follows its target directly.
            head.localRotation = Quaternion.Euler(
                headP.Step(Mathf.Sin(t * 0.6f) * 6f - prep * 12f + reading * 14f, 1.1f, 0.6f, dt),
                headY.Step(Mathf.Sin(t * 0.37f) * 14f * (1f - attack) - chestTwist * 0.55f - reading * 28f, 1.1f, 0.6f, dt),
                Mathf.Sin(t * 0.53f + 1f) * 10f * (1f - attack) - reading * 12f);
            halo.localRotation = Quaternion.Euler(0, 0, t * 28f);

            // Full charge lifts the right arm to -160 degrees and a full strike swings it back
            // 120, e.g. prep 1 with strike 1 gives -40.
            float reachT = Mathf.Lerp(-14f + Mathf.Clamp(lvel.z, -4, 6) * 2f, -160f, prep) + strike * 120f;
            float reachR = Mathf.Lerp(12f, 30f, prep) - strike * 95f;
            float rAR = armRP.Step(reachT, 2.2f, 0.5f, dt);
            float rAZ = armRR.Step(reachR, 2.2f, 0.5f, dt);
            shR.localRotation = Quaternion.Euler(rAR, 0, rAZ);
            elR.localRotation = Quaternion.Euler(elRP.Step(-28f - prep * 26f + strike * 22f, 2.4f, 0.55f, dt), 0, 0);
            // The blade follows charge and strike directly, without a spring.
            blade.localRotation = Quaternion.Euler(Mathf.Lerp(16f, 40f, prep) - strike * 60f, 0, 0);

            // The mirror arm takes guard or 35% of charge, whichever is larger, e.g. guard 0 and
            // prep 1 give 0.35 and a shoulder target near -99 degrees.
            float off = Mathf.Max(guard, prep * 0.35f);
            float lAR = armLP.Step(Mathf.Lerp(-64f, -165f, off) + Mathf.Sin(t * 1.1f) * 4f + reading * 8f, 1.8f, 0.55f, dt);
            shL.localRotation = Quaternion.Euler(lAR, 0, -8f - off * 12f + reading * 10f);
            elL.localRotation = Quaternion.Euler(Mathf.Lerp(-74f, -12f, off), 0, 0);
            // Idle yaw sways ±35 degrees and blends toward 160 as reading rises, turning the
            // mirror toward the head.
            hand.localRotation = Quaternion.Euler(Mathf.Lerp(8f, -18f, off), Mathf.Lerp(Mathf.Sin(t * 0.9f) * 35f, 160f, reading), 0);
        }
    }
}
