/*
 * Builds two insect creatures out of primitive parts and poses them every frame. HiveKit supplies
 * shared materials and builders for eyes, wings, legs and a ringed abdomen. WaxmasonRig.Build and
 * DroneRig.Build call these builders and keep the pivot transforms that Animate later rotates and
 * moves. Each Animate runs Track before reading any inherited motion or attack value. It then
 * either plays a timed death pose and returns early, or steps its Spring fields with targets mixed
 * from gait, velocity and attack weights. HiveKit helpers take unscaled offsets plus a scale and
 * multiply by it themselves, while the Build methods multiply their own offsets by k beforehand.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// Shared looks and gadgets for the insect people.
    public static class HiveKit
    {
        /// <summary>
        /// The third argument is the fur colour scaled per channel. White fur, for example, gives
        /// (0.06, 0.04, 0.01), so any colour keeps a faint bias toward red.
        /// </summary>
        public static Material Fur(Color c) =>
            Art.Mat("fur", c, new Color(c.r * 0.06f, c.g * 0.04f, c.b * 0.01f), 0.05f);

        /// <summary>
        /// new Material copies what Art.Mat returns, so the rename and the specular switch change
        /// only this copy. Specular highlights are turned on twice, through the _SpecularHighlights
        /// float and by disabling the _SPECULARHIGHLIGHTS_OFF keyword, so the property and the
        /// keyword agree.
        /// </summary>
        public static Material Chitin(Color c)
        {
            var m = new Material(Art.Mat("white", c, new Color(0.02f, 0.012f, 0.004f), 0.82f));
            m.name = "chitin";
            m.SetFloat("_SpecularHighlights", 1f);
            m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            return m;
        }

        /// <summary>
        /// Uses the same copy-and-enable-specular pattern as Chitin, with a fixed colour and a
        /// fixed third argument.
        /// </summary>
        public static Material Eye()
        {
            var m = new Material(Art.Mat("white", Art.Hex("2a1206"), new Color(0.22f, 0.08f, 0.01f), 0.95f));
            m.name = "beeEye";
            m.SetFloat("_SpecularHighlights", 1f);
            m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            return m;
        }

        /// Transparent wing.
        public static Material WingMat() => Art.UnlitMat(
            "white", new Color(1f, 0.97f, 0.88f, 0.42f), true, false, false);

        /// <summary>
        /// Follows the pattern of Fur with smaller factors. White wax gives (0.04, 0.03, 0.01).
        /// </summary>
        public static Material Wax(Color c) =>
            Art.Mat("wax", c, new Color(c.r * 0.04f, c.g * 0.03f, c.b * 0.01f), 0.3f);

        /// <summary>
        /// glow scales the base (0.7, 0.3, 0.04). WaxmasonRig.Animate later writes _EmissionColor
        /// from that same base, so Honey(1.6f) matches the dead pose's value at k = 0.
        /// </summary>
        public static Material Honey(float glow)
        {
            var m = new Material(Art.Mat("honey", Color.white,
                new Color(0.7f, 0.3f, 0.04f) * glow, 0.88f));
            m.name = "rigHoney";
            m.SetFloat("_SpecularHighlights", 1f);
            m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            return m;
        }

        /// <summary>
        /// Uses the same copy-and-enable pattern as Chitin, with fixed arguments.
        /// </summary>
        public static Material Resin()
        {
            var m = new Material(Art.Mat("amber", Art.Hex("c86a14"),
                new Color(0.32f, 0.12f, 0.01f), 0.9f));
            m.name = "rigResin";
            m.SetFloat("_SpecularHighlights", 1f);
            m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            return m;
        }

        /// <summary>
        /// k scales the colour into the third argument. Eyes passes white with k = 1.4, which gives
        /// (1.4, 1.4, 1.4).
        /// </summary>
        public static Material GlowM(Color c, float k) =>
            Art.Mat("white", c, new Color(c.r * k, c.g * k, c.b * k), 0.05f);

        /// <summary>
        /// Builds a mirrored pair by looping side over -1 and 1. Each eye flips at.x, and at, size
        /// and the eye scale are all multiplied by s here, so callers pass raw values.
        /// </summary>
        public static void Eyes(Transform head, Vector3 at, float size, float s, Material eye)
        {
            var glint = GlowM(Color.white, 1.4f);
            for (int side = -1; side <= 1; side += 2)
            {
                var e = HumanoidRig.Part(head, new Vector3(at.x * side, at.y, at.z) * s,
                    new Vector3(size * 0.62f, size, size * 0.8f) * s, eye, true);
                // Yaws each eye 18° outward, to the left for side -1 and to the right for side 1.
                e.transform.localRotation = Quaternion.Euler(0f, side * 18f, 0f);
                // A small glint so the face is not blank at a distance.
                HumanoidRig.Part(e.transform, new Vector3(side * 0.18f, 0.25f, 0.3f),
                    new Vector3(0.22f, 0.16f, 0.12f), glint, false);
            }
        }

        public static Transform Wing(Transform parent, Vector3 at, float len, float width,
            int side, float s, Material m)
        {
            // Names the root after the sign of side. The web and vein hang from this root, and the
            // caller animates only the returned root.
            var root = new GameObject(side < 0 ? "wingL" : "wingR").transform;
            root.SetParent(parent, false);
            root.localPosition = at * s;
            // The web centre sits half a length out along side, so the web starts at the root and
            // extends outward on the chosen side.
            var web = HumanoidRig.Part(root, new Vector3(side * len * 0.5f, 0f, -width * 0.2f) * s,
                new Vector3(len, 0.012f, width) * s, m, false);
            // Shadows are off on both the web and the vein.
            web.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            // The vein sits 0.008 up, which is just above the web's top face at half of its 0.012
            // thickness. Its material is made anew on each call.
            var vein = HumanoidRig.Part(root, new Vector3(side * len * 0.45f, 0.008f, 0.02f) * s,
                new Vector3(len * 0.85f, 0.01f, 0.02f) * s,
                Art.Mat("white", Art.Hex("6a4a2a"), null, 0.05f), false);
            vein.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            return root;
        }

        /// <summary>
        /// Returns without doing anything unless both wings exist. effort blends the wingbeat from
        /// a slow, narrow beat at 0 to a fast, wide one at 1.
        /// </summary>
        public static void Buzz(Transform l, Transform r, float t, float effort, float rest = 12f)
        {
            if (l == null || r == null) return;
            // With effort 0 the beat is sin(42t)·12°. With effort 1 it is sin(70t)·42°.
            float beat = Mathf.Sin(t * Mathf.Lerp(42f, 70f, effort)) * Mathf.Lerp(12f, 42f, effort);
            // The yaw backs off as effort rises. With rest = 12, effort 0 gives −20° and +20°, and
            // effort 1 gives −8° and +8°. The right wing negates both the yaw and the roll, so the
            // two wings mirror each other.
            l.localRotation = Quaternion.Euler(0f, -rest * (1f - effort) - 8f, beat + 10f);
            r.localRotation = Quaternion.Euler(0f, rest * (1f - effort) + 8f, -beat - 10f);
        }

        /// <summary>
        /// Builds a leg as thigh, shin and foot parts under one root. side mirrors every x offset
        /// and tilt, and the root is returned so Animate can swing the whole leg.
        /// </summary>
        public static Transform Leg(Transform parent, Vector3 at, float len,
            int side, float s, Material m, Material foot)
        {
            var leg = new GameObject("leg").transform;
            leg.SetParent(parent, false);
            leg.localPosition = at * s;
            var thigh = HumanoidRig.Part(leg, new Vector3(side * len * 0.25f, -len * 0.18f, 0f) * s,
                new Vector3(len * 0.55f, 0.07f, 0.07f) * s, m, true);
            // Tilts the thigh outward and down by 35°. The shin below it leans 12° the other way.
            thigh.transform.localRotation = Quaternion.Euler(0f, 0f, side * -35f);
            HumanoidRig.Part(leg, new Vector3(side * len * 0.48f, -len * 0.55f, 0f) * s,
                new Vector3(0.06f, len * 0.65f, 0.06f) * s, m, true)
                .transform.localRotation = Quaternion.Euler(0f, 0f, side * 12f);
            HumanoidRig.Part(leg, new Vector3(side * len * 0.55f, -len * 0.9f, 0.04f) * s,
                new Vector3(0.09f, 0.04f, 0.12f) * s, foot, false);
            return leg;
        }

        /// <summary>
        /// Stacks rings along −z under an abdomen root, then adds a sting at the tip. With rings =
        /// 0 the loop is skipped and only the sting is placed.
        /// </summary>
        public static Transform Abdomen(Transform parent, Vector3 at, float len,
            float r0, int rings, float s, Material a, Material b, Material sting)
        {
            var abd = new GameObject("abdomen").transform;
            abd.SetParent(parent, false);
            abd.localPosition = at * s;
            for (int i = 0; i < rings; i++)
            {
                float k = (float)i / rings;
                // Samples a sine at each ring's centre, between 0.55 and 2.9 rad, so the abdomen
                // swells and then tapers. For rings = 4 and r0 = 0.2 the radii come out as about
                // 0.209, 0.258, 0.240 and 0.162.
                float r = r0 * Mathf.Sin(Mathf.Lerp(0.55f, 2.9f, k + 0.5f / rings)) + 0.06f;
                // Each ring is centred half a ring-length further back and droops by 0.12·k·len.
                // Depth is 1.06 ring-lengths, so neighbouring rings overlap and leave no gap.
                // Materials a and b alternate.
                HumanoidRig.Part(abd, new Vector3(0f, -k * len * 0.12f, -k * len - len / rings * 0.5f) * s,
                    new Vector3(r * 2f, r * 1.8f, len / rings * 1.06f) * s,
                    i % 2 == 0 ? a : b, true);
            }
            // Continues the droop to −0.12·len and sits 0.1 past the last ring.
            HumanoidRig.Part(abd, new Vector3(0f, -len * 0.12f, -len - 0.1f) * s,
                new Vector3(0.05f, 0.05f, 0.3f) * s, sting, false);
            return abd;
        }
    }

    /// A stocky worker with waxen armour, a lamp on its back, a trowel in
    /// the right hand and a torch in the left.
    public class WaxmasonRig : FluidRig
    {
        /// <summary>
        /// These pivots are captured in Build and driven in Animate. elR is kept, but the left
        /// elbow is not, so the torch arm's elbow angle is set once in Build.
        /// </summary>
        private Transform body, head, abd, shL, shR, elR, hod, wingL, wingR;
        private Chain antL, antR;
        /// <summary>
        /// Each Spring is stepped once per live frame, and its return value is used as an angle or
        /// offset.
        /// </summary>
        private Spring leanP, leanR, twist, headP, armRP, armLP, bounce, recoil;
        private Material hodGlow;
        private float phase;
        /// <summary>
        /// In hip order: front-left, front-right, back-left, back-right. Animate's diagonal gait
        /// relies on this order.
        /// </summary>
        private Transform[] legs = new Transform[4];

        /// <summary>
        /// Creates the GameObject and component first, then builds the hierarchy under root, so
        /// every later Pivot or Box hangs from this rig.
        /// </summary>
        public static WaxmasonRig Build(Transform parent, Color fur, Color wax, float scale)
        {
            var go = new GameObject("WaxmasonRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<WaxmasonRig>();
            r.s = scale;
            float k = scale;

            // The fur parameter colours the chitin shell, not the fur boxes.
            var body_ = HiveKit.Chitin(fur);
            var trim = HiveKit.Chitin(Art.Hex("1a1a28"));
            var wax_ = HiveKit.Wax(wax);
            // A second wax, lerped 45% toward a fixed colour, lets the abdomen segments alternate.
            var wax2 = HiveKit.Wax(Color.Lerp(wax, Art.Hex("b07a2a"), 0.45f));
            var eye = HiveKit.Eye();
            var wing = HiveKit.WingMat();
            var brass = Art.Metal("steel", Art.Hex("c8c4bc"), null);
            var wood = Art.Mat("wood", Art.Hex("8a5a30"), null, 0.05f);
            // A single Honey material is kept on the rig and handed to the lamp glow, the three
            // blobs, the strip and the torch flame, so Animate can set its emission.
            r.hodGlow = HiveKit.Honey(1.6f);

            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.body = CreatureRig.Pivot(r.root, new Vector3(0f, 1.15f, 0f) * k, "body");
            FluidRig.Box(r.body, Vector3.zero, new Vector3(0.95f, 0.82f, 0.86f) * k, body_);
            // Fur, not chitin, down the chest: it is the fuzz and the
            // dull colouring that make a bee read against the shell.
            FluidRig.Box(r.body, new Vector3(0f, -0.2f, 0.12f) * k,
                new Vector3(0.8f, 0.44f, 0.6f) * k, HiveKit.Fur(Art.Hex("e8b84a")), false);
            // Body hair: a ring of small tapered strands in the mantle.
            for (int i = 0; i < 6; i++)
            {
                // Six strands at 60° steps sit on an ellipse of radius 0.42 in x and 0.38 in z,
                // shifted 0.05 forward.
                float a = i * 60f * Mathf.Deg2Rad;
                FluidRig.Prism(r.body,
                    new Vector3(Mathf.Cos(a) * 0.42f, 0.32f, Mathf.Sin(a) * 0.38f + 0.05f) * k,
                    0.13f * k, 0.12f * k, 0.12f * k, 6, wax_, 0f, false, true);
            }
            r.abd = CreatureRig.Pivot(r.body, new Vector3(0f, -0.1f, -0.38f) * k, "abd");
            for (int i = 0; i < 5; i++)
            {
                // The widths taper from 0.52 to 0.2. The first is trimmed to 0.92, giving about
                // 0.478, 0.44, 0.36, 0.28 and 0.2.
                float w = Mathf.Lerp(0.52f, 0.2f, i / 4f) * (i == 0 ? 0.92f : 1f);
                var seg = FluidRig.Prism(r.abd, new Vector3(0f, -i * 0.05f, -0.12f - i * 0.27f) * k,
                    w * k, w * 0.94f * k, 0.27f * k, 6, i % 2 == 0 ? wax_ : wax2, 0f, true, true);
                // Each segment is pitched −90° plus 4° per step, so the abdomen bends a little
                // more toward its tip.
                seg.localRotation = Quaternion.Euler(-90f + i * 4f, 0f, 0f);
            }
            FluidRig.Box(r.abd, new Vector3(0f, -0.28f, -1.5f) * k, new Vector3(0.06f, 0.06f, 0.28f) * k,
                trim, false);
            // The waxmasons' hive-fire: a little lamp on the back.
            r.hod = CreatureRig.Pivot(r.body, new Vector3(0f, 0.42f, -0.22f) * k, "hod");
            FluidRig.Box(r.hod, new Vector3(0f, 0.22f, 0f) * k, new Vector3(0.62f, 0.44f, 0.46f) * k,
                wood, true);
            // The flame caught in the lamp's frame rather than set as a
            // separate part: it is the same glow, and keeping it attached to
            // the lamp means the two cannot come apart and be bounced
            // independently.
            FluidRig.Box(r.hod, new Vector3(0f, 0.46f, 0f) * k,
                new Vector3(0.54f, 0.06f, 0.38f) * k, r.hodGlow, false);
            // For i = 0, 1 and 2, the blobs sit at x of −0.18, 0 and 0.18, with y and z
            // alternating so the middle one rises 0.05 and sits 0.1 further forward.
            for (int i = 0; i < 3; i++)
            {
                FluidRig.Box(r.hod, new Vector3((i - 1) * 0.18f, 0.5f + (i % 2) * 0.05f, (i % 2 - 0.5f) * 0.1f) * k,
                    new Vector3(0.12f, 0.1f, 0.12f) * k, r.hodGlow, false);
            }
            FluidRig.Box(r.hod, new Vector3(0.2f, 0.3f, 0.24f) * k, new Vector3(0.07f, 0.4f, 0.04f) * k,
                r.hodGlow, false);

            r.head = CreatureRig.Pivot(r.body, new Vector3(0f, 0.38f, 0.48f) * k, "head");
            FluidRig.Box(r.head, Vector3.zero, new Vector3(0.66f, 0.56f, 0.5f) * k, trim);
            FluidRig.Box(r.head, new Vector3(0f, -0.06f, 0.24f) * k,
                new Vector3(0.36f, 0.3f, 0.14f) * k, HiveKit.Fur(Art.Hex("e8b84a")), false);
            // Passes raw offsets, because Eyes multiplies them by s.
            HiveKit.Eyes(r.head, new Vector3(0.3f, 0.06f, 0.12f), 0.36f, k, eye);
            // Mandibles, turned in towards the jaw.
            for (int side = -1; side <= 1; side += 2)
            {
                FluidRig.Box(r.head, new Vector3(side * 0.12f, -0.3f, 0.26f) * k,
                    new Vector3(0.10f, 0.16f, 0.08f) * k, trim, false)
                    .localRotation = Quaternion.Euler(0f, 0f, side * 20f);
            }
            r.antL = FluidRig.Chain.Build(r.head, new Vector3(-0.12f, 0.26f, 0.18f) * k,
                3, 0.18f * k, new Vector3(0.04f, 0f, 0.04f) * k, new[] { trim }, false, 2.2f);
            r.antR = FluidRig.Chain.Build(r.head, new Vector3(0.12f, 0.26f, 0.18f) * k,
                3, 0.18f * k, new Vector3(0.04f, 0f, 0.04f) * k, new[] { trim }, false, 2.2f);
            // A six-sided wax comb right at where they split - the emblem.
            FluidRig.Prism(r.head, new Vector3(0f, 0.26f, -0.04f) * k, 0.36f * k, 0.3f * k,
                0.1f * k, 6, wax_, 0.3f, true, true)
                .localRotation = Quaternion.Euler(-12f, 0f, 8f);

            r.shR = CreatureRig.Pivot(r.body, new Vector3(0.48f, 0.12f, 0.24f) * k, "shR");
            r.shL = CreatureRig.Pivot(r.body, new Vector3(-0.48f, 0.12f, 0.24f) * k, "shL");
            foreach (var sh in new[] { r.shL, r.shR })
            {
                FluidRig.Box(sh, new Vector3(0f, -0.22f, 0f) * k, new Vector3(0.16f, 0.46f, 0.16f) * k,
                    trim, true);
                FluidRig.Box(sh, new Vector3(0f, -0.04f, 0f) * k, new Vector3(0.26f, 0.18f, 0.24f) * k,
                    body_, false);
            }
            // The elbow pivot is at −0.46, the bottom of the upper-arm box that runs from 0.01 to
            // −0.45.
            r.elR = CreatureRig.Pivot(r.shR, new Vector3(0f, -0.46f, 0f) * k, "elR");
            FluidRig.Box(r.elR, new Vector3(0f, -0.2f, 0f) * k, new Vector3(0.13f, 0.42f, 0.13f) * k,
                trim, true);
            FluidRig.Box(r.elR, new Vector3(0f, -0.46f, 0.12f) * k, new Vector3(0.05f, 0.05f, 0.3f) * k,
                wood, false);
            // Trowel at the hand: a thin slab with a lump of wax on it.
            var paw = FluidRig.Box(r.elR, new Vector3(0f, -0.5f, 0.42f) * k,
                new Vector3(0.34f, 0.03f, 0.44f) * k, brass, true);
            // These offsets and sizes are not multiplied by k and are given in the paw's own
            // space.
            FluidRig.Box(paw, new Vector3(0.1f, 0.8f, 0.1f), new Vector3(0.5f, 0.6f, 0.4f), wax_, false);

            // Left hand carries a torch.
            var elL = CreatureRig.Pivot(r.shL, new Vector3(0f, -0.46f, 0f) * k, "elL");
            FluidRig.Box(elL, new Vector3(0f, -0.2f, 0f) * k, new Vector3(0.13f, 0.42f, 0.13f) * k,
                trim, true);
            var torch = FluidRig.Prism(elL, new Vector3(0f, -0.52f, 0.14f) * k,
                0.2f * k, 0.2f * k, 0.24f * k, 6, wax_, 0f, true, true);
            // A six-sided slab reads as the flame viewed nearly face-on.
            FluidRig.Prism(torch, new Vector3(0f, 0.24f, 0f) * k, 0.15f * k, 0.15f * k,
                0.01f * k, 6, r.hodGlow, 0f, false, false);
            // Fixed at −60° here, so the torch angle then changes only through the shoulder.
            elL.localRotation = Quaternion.Euler(-60f, 0f, 0f);

            // Hips are listed with left first in each pair. A negative x picks side −1 for the
            // leg.
            var hip = new[] { new Vector3(-0.36f, -0.3f, 0.22f), new Vector3(0.36f, -0.3f, 0.22f),
                new Vector3(-0.4f, -0.32f, -0.28f), new Vector3(0.4f, -0.32f, -0.28f) };
            for (int i = 0; i < 4; i++)
                r.legs[i] = HiveKit.Leg(r.body, hip[i], 1.05f, hip[i].x < 0 ? -1 : 1, k, trim, body_);

            // Wing offsets are unscaled, because HiveKit.Wing multiplies them by s.
            r.wingL = HiveKit.Wing(r.body, new Vector3(-0.22f, 0.4f, -0.2f), 0.62f, 0.32f, -1, k, wing);
            r.wingR = HiveKit.Wing(r.body, new Vector3(0.22f, 0.4f, -0.2f), 0.62f, 0.32f, 1, k, wing);
            return r;
        }

        /// <summary>
        /// A zero or negative dt calls Prewarm instead of posing. Otherwise the rig takes one of
        /// two branches, dead or live.
        /// </summary>
        protected override void Animate(float dt)
        {
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);

            if (deadPose)
            {
                // SmoothStep clamps the blend, so the fall lasts 0.8 s of deathT. At deathT 0.4, k
                // = 0.5, which gives a height of 0.785, a roll of 41° and a lamp multiplier of
                // 0.8.
                float k = Mathf.SmoothStep(0f, 1f, deathT / 0.8f);
                body.localPosition = new Vector3(0f, Mathf.Lerp(1.15f, 0.42f, k), 0f) * s;
                body.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -12f, k), 0f, Mathf.Lerp(0f, 82f, k));
                // Legs twitch with an amplitude that fades as k grows, and they splay ±40° by the
                // end, with sign taken from even or odd index.
                for (int i = 0; i < 4; i++)
                    legs[i].localRotation = Quaternion.Euler(
                        Mathf.Sin(deathT * 9f + i) * 20f * (1f - k), 0f, (i % 2 == 0 ? -1 : 1) * 40f * k);
                // The lamp dims as the body goes down.
                if (hodGlow != null)
                    hodGlow.SetColor("_EmissionColor", new Color(0.7f, 0.3f, 0.04f) * (1.6f * (1f - k)));
                // Returning here skips the gait, the arms and the wings, so they keep whatever
                // pose they last had.
                return;
            }

            float prep = Preparation, strike = StrikeWeight, cast_ = Mathf.Clamp01(cast);
            // g weights every gait term. It reaches full strength at speedNow 4 and is 0 when
            // standing.
            float g = Mathf.Clamp01(speedNow / 4f);
            // Phase still advances at 2 rad/s when idle, so the sway never stops. At speed 4 it
            // advances at 8.4 rad/s.
            phase += dt * (2f + speedNow * 1.6f);
            // The kick is applied on every frame that flinch stays above 0.95, and its result
            // feeds into the lean through rc.
            if (flinch > 0.95f) recoil.Kick(-50f);
            float rc = recoil.Step(0f, 3f, 0.4f, dt);
            // abs(sin) bobs twice per phase cycle, once per step. Preparation crouches by 0.12,
            // and a strike lifts by 0.05.
            float bounceV = bounce.Step(Mathf.Abs(Mathf.Sin(phase)) * 0.08f * g - prep * 0.12f + strike * 0.05f,
                4f, 0.5f, dt);
            // A small standing breath is layered under the gait so the rig
            // never holds perfectly still between commands.
            body.localPosition = new Vector3(0f, 1.15f + bounceV + Mathf.Sin(t * 1.6f) * 0.02f, 0f) * s;

            // Forward velocity tips the body, clamped to −8° and 12°. Preparation rocks it back by
            // 10°, and a strike and casting pitch it by −16° and −8°.
            float leanFor = leanP.Step(Mathf.Clamp(lvel.z * 2f, -8f, 12f) + rc + prep * 10f - strike * 16f - cast_ * 8f,
                1.6f, 0.5f, dt);
            float rollFor = leanR.Step(Mathf.Sin(phase) * 5f * g + Mathf.Clamp(-lvel.x * 2f, -10f, 10f),
                1.6f, 0.5f, dt);
            // Yaw winds up 28° during preparation and swings through −30° on the strike.
            body.localRotation = Quaternion.Euler(leanFor, twist.Step(prep * 28f - strike * 30f, 2.2f, 0.5f, dt), rollFor);

            // Diagonal gait: 0+3 one phase, 1+2 the other.
            for (int i = 0; i < 4; i++)
            {
                // Adding π to legs 1 and 2 puts them half a cycle behind legs 0 and 3.
                float p = phase + (i == 0 || i == 3 ? 0f : Mathf.PI);
                // Roll lift applies only while cos is positive, so each leg rises during half of
                // its cycle. The sign from index i makes left legs (0 and 2) roll negative.
                legs[i].localRotation = Quaternion.Euler(Mathf.Sin(p) * 28f * g,
                    0f, Mathf.Max(0f, Mathf.Cos(p)) * 10f * g * (i % 2 == 0 ? -1 : 1));
            }
            // The abdomen counter-pitches by half the body lean, breathes at 2.2 rad/s and lifts
            // 10° while casting. Its yaw sways at half the phase rate, once every two steps.
            abd.localRotation = Quaternion.Euler(-leanFor * 0.5f + Mathf.Sin(t * 2.2f) * 3f + cast_ * 10f,
                Mathf.Sin(phase * 0.5f) * 6f * g, 0f);
            // The idle glance of ±18° is scaled by 1 − AttackWeight, so the head faces forward
            // during attacks.
            head.localRotation = Quaternion.Euler(headP.Step(Mathf.Sin(t * 0.8f) * 5f - prep * 10f + strike * 8f,
                1.4f, 0.5f, dt), Mathf.Sin(t * 0.43f) * 18f * (1f - AttackWeight), 0f);

            // Antennae follow the lean; the right one runs 0.6 s behind so
            // they never sweep in unison.
            antL.Drive(-30f + Mathf.Clamp(lvel.z * 4f, -10f, 30f) + leanFor * 0.5f,
                -20f, 6f, 3f, t, dt, 0.32f);
            antR.Drive(-30f + Mathf.Clamp(lvel.z * 4f, -10f, 30f) + leanFor * 0.5f,
                20f, 6f, 3f, t + 0.6f, dt, 0.32f);

            // Right arm trowels while casting, hangs otherwise.
            float rarm = armRP.Step(Mathf.Lerp(-30f + Mathf.Sin(phase) * 18f * g, -170f, Mathf.Max(prep, cast_)) +
                strike * 150f, 2.6f, 0.45f, dt);
            // rarm blends the walking swing toward a raised −170° by the larger of preparation and
            // casting, then adds 150° on the strike. For example, prep 1 with strike 1 gives −20°.
            shR.localRotation = Quaternion.Euler(rarm, 0f, Mathf.Lerp(-8f, 30f, cast_));
            elR.localRotation = Quaternion.Euler(-30f - prep * 40f + strike * 30f, 0f, 0f);

            // The left arm swings with −sin, so it moves counter to the right arm, and it rises to
            // −160° while casting.
            float larm = armLP.Step(Mathf.Lerp(-20f - Mathf.Sin(phase) * 18f * g, -160f, cast_) + prep * 10f,
                2.2f, 0.5f, dt);
            shL.localRotation = Quaternion.Euler(larm, 0f, Mathf.Lerp(8f, -30f, cast_));

            // The lamp rocks with the stride and leans back against 30% of the body lean.
            hod.localRotation = Quaternion.Euler(Mathf.Sin(phase) * 4f * g - leanFor * 0.3f, 0f,
                Mathf.Sin(phase * 0.5f) * 4f * g);

            // With rest 20 and no casting or attack, the wings sit at ±28°. Attacks raise the
            // effort to at most 0.6.
            HiveKit.Buzz(wingL, wingR, t, Mathf.Max(cast_, AttackWeight * 0.6f), 20f);

            // The base matches Honey, so the pulse runs from 1.2 to 1.6 when idle and from 4.2 to
            // 4.6 at full cast.
            if (hodGlow != null)
                hodGlow.SetColor("_EmissionColor", new Color(0.7f, 0.3f, 0.04f) *
                    (1.4f + cast_ * 3f + Mathf.Sin(t * 3f) * 0.2f));
        }
    }

    /// The smaller caste: a hovering drone with a curling abdomen.
    public class DroneRig : FluidRig
    {
        private Transform body, abd, head, wingL, wingR;
        private Spring hoverY, tilt, roll, curl;
        /// <summary>
        /// A random offset of 0 to 10 is added to every sine, so drones built at the same time bob
        /// out of step.
        /// </summary>
        private float seed;

        /// <summary>
        /// Mirrors WaxmasonRig.Build. The abdomen comes from HiveKit.Abdomen, with four rings
        /// alternating fur and dark and a dark sting.
        /// </summary>
        public static DroneRig Build(Transform parent, Color fur, float scale)
        {
            var go = new GameObject("DroneRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<DroneRig>();
            r.s = scale;
            float k = scale;
            r.seed = Random.value * 10f;

            var body_ = HiveKit.Fur(fur);
            var dark = HiveKit.Chitin(Art.Hex("24160c"));
            var eye = HiveKit.Eye();
            var wing = HiveKit.WingMat();

            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.body = CreatureRig.Pivot(r.root, new Vector3(0f, 1f, 0f) * k, "body");
            FluidRig.Box(r.body, Vector3.zero, new Vector3(0.36f, 0.34f, 0.36f) * k, body_);
            r.abd = HiveKit.Abdomen(r.body, new Vector3(0f, -0.04f, -0.14f), 0.5f, 0.2f, 4, k,
                body_, dark, dark);
            r.head = CreatureRig.Pivot(r.body, new Vector3(0f, 0.04f, 0.22f) * k, "head");
            FluidRig.Box(r.head, Vector3.zero, new Vector3(0.26f, 0.24f, 0.2f) * k, dark);
            HiveKit.Eyes(r.head, new Vector3(0.12f, 0.03f, 0.04f), 0.16f, k, eye);
            // Two antennae, pitched −30° and splayed outward, are static and never animated.
            for (int side = -1; side <= 1; side += 2)
            {
                FluidRig.Box(r.head, new Vector3(side * 0.05f, 0.18f, 0.08f) * k,
                    new Vector3(0.025f, 0.22f, 0.025f) * k, dark, false)
                    .localRotation = Quaternion.Euler(-30f, 0f, side * -20f);
            }
            // Three pairs of thin static legs are spaced 0.1 apart along z and are not kept as
            // fields.
            for (int i = 0; i < 3; i++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    FluidRig.Box(r.body, new Vector3(side * 0.18f, -0.2f, 0.1f - i * 0.1f) * k,
                        new Vector3(0.03f, 0.2f, 0.03f) * k, dark, false)
                        .localRotation = Quaternion.Euler(20f, 0f, side * 30f);
                }
            }
            r.wingL = HiveKit.Wing(r.body, new Vector3(-0.1f, 0.18f, -0.02f), 0.42f, 0.2f, -1, k, wing);
            r.wingR = HiveKit.Wing(r.body, new Vector3(0.1f, 0.18f, -0.02f), 0.42f, 0.2f, 1, k, wing);
            return r;
        }

        protected override void Animate(float dt)
        {
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);

            if (deadPose)
            {
                // Wings slow down as the body drops.
                float fade = Mathf.Clamp01(deathT / 0.45f);
                // The fade is squared, so the drop starts slowly and speeds up. At fade 0.5 the
                // height is 0.78.
                body.localPosition = new Vector3(0f, Mathf.Lerp(1f, 0.12f, fade * fade), 0f) * s;
                // The spin slows as the fade rises. The roll reaches 180° at fade 1, which turns
                // the body over.
                body.localRotation = Quaternion.Euler(0f, deathT * 600f * (1f - fade), 180f * fade);
                // Effort falls from 1 to 0 with the fade.
                HiveKit.Buzz(wingL, wingR, t, 1f - fade, 12f);
                return;
            }

            float prep = Preparation, strike = StrikeWeight;
            // The hover target bobs ±0.12 around 1 at 5 rad/s, dips 0.25 during preparation and
            // rises 0.15 on a strike.
            float hover = hoverY.Step(1f + Mathf.Sin(t * 5f + seed) * 0.12f - prep * 0.25f + strike * 0.15f,
                3f, 0.5f, dt);
            body.localPosition = new Vector3(Mathf.Sin(t * 3.1f + seed) * 0.05f, hover, 0f) * s;
            // The body pitches from forward velocity, clamped to −20° and 30°. Preparation rears
            // it 20° and a strike dives it −35°. The roll banks with sideways velocity and turn,
            // clamped to ±35°.
            body.localRotation = Quaternion.Euler(
                tilt.Step(Mathf.Clamp(lvel.z * 3f, -20f, 30f) + prep * 20f - strike * 35f, 3f, 0.4f, dt),
                0f, roll.Step(Mathf.Clamp(-lvel.x * 4f - turn * 0.05f, -35f, 35f), 3f, 0.4f, dt));

            // The abdomen curls up to 50° during preparation and up to 70° more on a strike, plus
            // a ±6° idle flick.
            abd.localRotation = Quaternion.Euler(
                curl.Step(prep * 50f + strike * 70f + Mathf.Sin(t * 6f + seed) * 6f, 4f, 0.45f, dt), 0f, 0f);
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 2f + seed) * 8f,
                Mathf.Sin(t * 1.3f + seed) * 20f, 0f);
            // Full effort holds the wings at the fastest, widest beat while alive, and adding seed
            // offsets the beat from other drones.
            HiveKit.Buzz(wingL, wingR, t + seed, 1f, 12f);
        }
    }
}
