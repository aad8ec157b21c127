/*
 * Builds two procedural creatures, a crystal sentinel and a magpie, entirely from primitive pieces
 * parented under pivot transforms, and animates them every frame from values inherited from
 * FluidRig. Each rig's static Build creates a GameObject, adds the component, assembles the
 * hierarchy and stores the moving pivots in fields. Animate then rewrites those pivots' local
 * poses on every call, so Build must run first. In Animate, a non-positive dt only calls Prewarm,
 * the death pose takes over once deadPose is set, and otherwise the pose is mixed from the
 * inherited weights. MobAnatomyPose turns a motion phase and its progress into eased envelopes for
 * rigs that derive from the abstract MobAnatomyRig.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// A floating crystal sentinel: a glowing spindle core with a rotating lotus
    /// of petals, a rune ring below and two shard arms.
    /// </summary>
    public class PrismSentinelRig : FluidRig
    {
        /// <summary>
        /// Assigned only in Build; Animate writes their local position, rotation or scale every
        /// frame and dereferences them without null checks.
        /// </summary>
        private Transform core, heart, column, petalRing, runeRing, crown;
        /// <summary>
        /// Petal i is yawed i*60 degrees, and Animate reapplies that yaw as the Y angle each frame,
        /// changing only the tilt.
        /// </summary>
        private readonly Transform[] petals = new Transform[6];
        /// <summary>
        /// Three bones per arm, shoulder to tip, all parented to root rather than to each other, so
        /// Animate places every bone by its own position target.
        /// </summary>
        private readonly Transform[] armL = new Transform[3];
        private readonly Transform[] armR = new Transform[3];
        /// <summary>
        /// One Spring3 per arm bone; Animate uses the value each Step returns as that bone's local
        /// position.
        /// </summary>
        private readonly Spring3[] sL = new Spring3[3];
        private readonly Spring3[] sR = new Spring3[3];
        /// <summary>
        /// openS follows guard, sway follows forward speed, and hurtS is kicked by flinch; all
        /// three are read once per living frame.
        /// </summary>
        private Spring openS, sway, hurtS;
        private Light coreLight;
        /// <summary>
        /// Fresh Material copies, so the emission colours Animate writes every frame stay on this
        /// rig's pieces.
        /// </summary>
        private Material heartM, runeM;
        private Color glowC;

        /// <summary>
        /// Every offset and size is multiplied by scale, and Animate multiplies its positions by
        /// the same r.s, so the built layout and the animated poses stay in step.
        /// </summary>
        public static PrismSentinelRig Build(Transform parent, Color crystal, Color glow, float scale)
        {
            var go = new GameObject("PrismSentinelRig"); go.transform.SetParent(parent, false);
            var r = go.AddComponent<PrismSentinelRig>(); r.s = scale;
            float s = scale; r.glowC = glow;
            var gl = Glass(crystal, 0.40f);
            var cream = Glass(Color.Lerp(crystal, Color.white, .35f), 0.55f);
            var acc = Glass(Color.Lerp(crystal, glow, .4f), 0.7f);
            var silver = Art.Metal("silver", Art.Hex("e8eef8"));
            // Heart and runes get separate glow materials because Animate drives their emission
            // with different formulas.
            r.heartM = new Material(Glow(glow, 1.8f));
            r.runeM = new Material(Glow(glow, 1.1f));

            r.root = Pivot(go.transform, Vector3.zero, "root");
            // Core rest height 2.1 is repeated in Animate (living bob and the death drop), so a
            // change here must be matched there.
            r.core = Pivot(r.root, new Vector3(0, 2.1f, 0) * s, "core");
            // Crystal spindle: point -> hexagonal body -> point.
            Prism(r.core, new Vector3(0, -1.25f, 0) * s, .02f * s, .58f * s, 1.25f * s, 6, gl);
            Prism(r.core, Vector3.zero, .58f * s, .02f * s, 1.6f * s, 6, gl);
            Prism(r.core, new Vector3(0, -.06f, 0) * s, .64f * s, .64f * s, .12f * s, 6, silver); // waist ring
            r.column = Box(r.core, new Vector3(0, .1f, 0) * s, new Vector3(.08f, 2.2f, .08f) * s, r.heartM);
            r.heart = Pivot(r.core, new Vector3(0, .05f, 0) * s, "heart");
            Box(r.heart, Vector3.zero, Vector3.one * .4f * s, r.heartM);
            // Same cube overlaid at a 45/45 rotation, so the heart shows more faces as it spins.
            Box(r.heart, Vector3.zero, Vector3.one * .4f * s, r.heartM).localRotation = Quaternion.Euler(45, 45, 0);
            var light = new GameObject("coreLight"); light.transform.SetParent(r.heart, false);
            r.coreLight = light.AddComponent<Light>(); r.coreLight.type = LightType.Point;
            r.coreLight.color = glow; r.coreLight.range = 7f; r.coreLight.intensity = 1.6f;
            r.coreLight.shadows = LightShadows.None;

            r.crown = Pivot(r.core, new Vector3(0, 1.85f, 0) * s, "crown");
            // Three bladelets 120 degrees apart on radius .32: at i = 1 the angle is 120 degrees,
            // giving x = -.16 and z = .277 before scaling.
            for (int i = 0; i < 3; i++)
            {   // three bladelets so the face always reads
                float a = i * 120f * Mathf.Deg2Rad;
                Prism(r.crown, new Vector3(Mathf.Cos(a) * .32f, 0, Mathf.Sin(a) * .32f) * s, .08f * s, 0, .42f * s, 4, acc, 45f);
            }

            // Rotating lotus of six faceted petals, each carrying a glowing prong.
            r.petalRing = Pivot(r.core, Vector3.zero, "petals");
            // Each petal pivot sits at the core centre with its geometry offset forward along
            // local +Z, so Animate's X rotation tilts the petal open or shut; materials alternate
            // by i % 2.
            for (int i = 0; i < 6; i++)
            {
                var p = Pivot(r.petalRing, Vector3.zero, "petal" + i);
                Prism(p, new Vector3(0, -.72f, .78f) * s, .17f * s, .02f * s, 1.55f * s, 4, i % 2 == 0 ? cream : gl, 45f);
                Box(p, new Vector3(0, -.72f, .78f) * s, new Vector3(.06f, .09f, .06f) * s, silver);
                Box(p, new Vector3(0, .1f, .84f) * s, new Vector3(.04f, .5f, .04f) * s, r.runeM);
                p.localRotation = Quaternion.Euler(0, i * 60f, 0);
                r.petals[i] = p;
            }

            // Two arms at both sides, each bone a tapered prism.
            for (int side = 0; side < 2; side++)
            {
                // arms refers to the field array itself, so filling arms[i] fills armL or armR.
                var arms = side == 0 ? r.armL : r.armR;
                var radii = new[] { .07f, .05f, .02f };
                var halfs = new[] { .22f, .18f, .15f };
                var lens = new[] { .7f, .95f, 1.3f };
                for (int i = 0; i < 3; i++)
                {
                    // Every bone starts at the same spot 2*s up; the springs in Animate move them
                    // apart on the first live frame.
                    var a = Pivot(r.root, new Vector3(0, 2f, 0) * s, "shard" + i);
                    Prism(a, new Vector3(0, -lens[i], 0) * s, radii[i] * s, halfs[i] * s, lens[i] * s, 4,
                          i == 2 ? cream : gl, 45f);
                    // Only the two inner bones carry a rune cube.
                    if (i < 2) Box(a, new Vector3(0, -.05f, 0) * s, Vector3.one * .10f * s, r.runeM);
                    arms[i] = a;
                }
            }

            // Floating rune ring below the core.
            r.runeRing = Pivot(r.root, new Vector3(0, .06f, 0) * s, "runes");
            // Eighteen ticks every 20 degrees on radius 1.6; k % 3 == 0 (k = 0, 3, ..., 15) makes
            // six of them wider, .30 against .12.
            for (int k = 0; k < 18; k++)
            {   // tick-mark circle + six badges
                float a = k * 20f * Mathf.Deg2Rad;
                var q = Box(r.runeRing, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 1.6f * s,
                            new Vector3(k % 3 == 0 ? .30f : .12f, .03f, .08f) * s, r.runeM);
                // Yaw -a turns the box's local X axis to (cos a, 0, sin a), its own offset
                // direction, so each tick's long side lies along the radius.
                q.localRotation = Quaternion.Euler(0, -k * 20f, 0);
            }
            for (int k = 0; k < 6; k++)
            {
                // Six badges every 60 degrees, shifted 10 degrees off the wide ticks and on a
                // smaller radius of 1.15.
                float a = (k * 60f + 10f) * Mathf.Deg2Rad;
                var q = Box(r.runeRing, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 1.15f * s,
                            new Vector3(.18f, .03f, .06f) * s, r.runeM);
                q.localRotation = Quaternion.Euler(0, -k * 60f + 45f, 0);
            }
            return r;
        }

        protected override void Animate(float dt)
        {
            // A zero or negative dt only calls Prewarm; nothing below runs on that call.
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);
            if (deadPose)
            {
                // k ramps from 0 to 1 over the first .7 of deathT and e = k*k eases in: at k = .5,
                // e = .25 and the core sits at Lerp(2.1, .6, .25) = 1.725 times s.
                float k = Mathf.Clamp01(deathT / .7f);
                float e = k * k;
                core.localPosition = new Vector3(0, Mathf.Lerp(2.1f, 0.6f, e), 0) * s;
                core.localRotation = Quaternion.Euler(Mathf.Lerp(0, 70, e), 0, Mathf.Lerp(0, 15, k));
                for (int i = 0; i < 6; i++) petals[i].localRotation = Quaternion.Euler(Mathf.Lerp(-10, 70, e), i * 60, 0);
                for (int i = 0; i < 3; i++)
                {   // the arms fall flat beside the body
                    // Moves dt*5 of the remaining distance each frame; since Vector3.Lerp clamps
                    // its factor, any dt of .2 or more snaps straight to the target.
                    armL[i].localPosition = Vector3.Lerp(armL[i].localPosition, new Vector3(-1.4f - i * .4f, .15f, .3f * i) * s, dt * 5f);
                    armR[i].localPosition = Vector3.Lerp(armR[i].localPosition, new Vector3(1.4f + i * .4f, .15f, -.3f * i) * s, dt * 5f);
                    // Bones point along local -Y, and a 90 degree X turn maps -Y to -Z, laying
                    // each bone flat.
                    var annulus = Quaternion.Euler(90, 0, 0);
                    armL[i].localRotation = Quaternion.Slerp(armL[i].localRotation, annulus, dt * 5f);
                    armR[i].localRotation = Quaternion.Slerp(armR[i].localRotation, annulus, dt * 5f);
                }
                if (coreLight) coreLight.intensity = Mathf.Lerp(1.6f, 0, k);
                if (heartM) heartM.SetColor("_EmissionColor", glowC * Mathf.Lerp(3f, 0, k));
                if (runeM) runeM.SetColor("_EmissionColor", glowC * Mathf.Lerp(1.8f, 0, k));
                // Kept at .01 or more so the ring's scale never reaches zero when k = 1.
                runeRing.localScale = Vector3.one * Mathf.Max(.01f, 1f - k);
                return;
            }

            float prepare = Preparation, strike = StrikeWeight, attack = AttackWeight;
            // guard is clamped to 0..1 before it reaches the spring, so open stays in the range
            // the blends below assume.
            float open = openS.Step(Mathf.Clamp01(guard), 2.2f, .5f, dt);
            // Kicks again on every frame flinch stays above .95, not once per flinch.
            if (flinch > .95f) hurtS.Kick(30f);
            float hurt = hurtS.Step(0, 2.4f, .3f, dt);

            // The whole body bobs and leans with its movement.
            float bob = Mathf.Sin(t * 1.1f) * .12f;
            // Adds a ±.12 bob, lifts .2 with attack and drops .25 with strike; attack and strike
            // both at 1 with zero bob gives 2.05 times s.
            core.localPosition = new Vector3(0, 2.1f + bob + attack * .2f - strike * .25f, 0) * s;
            // Forward velocity doubled and clamped to -6..8 degrees of lean.
            float lean = sway.Step(Mathf.Clamp(lvel.z * 2f, -6f, 8f), .9f, .5f, dt);
            core.localRotation = Quaternion.Euler(lean + hurt * .3f, Mathf.Sin(t * .3f) * 6f, Mathf.Sin(t * .7f) * 2f);
            heart.localRotation = Quaternion.Euler(t * 40, t * 70, 0);
            heart.localScale = Vector3.one * (1f + open * .6f + Mathf.Sin(t * 4f) * .06f);
            // Widens only in X and Z: open 1 with prepare 1 gives 1 + 1.5 + 1 = 3.5 times the
            // width.
            column.localScale = new Vector3(1 + open * 1.5f + prepare, 1, 1 + open * 1.5f + prepare);
            // Same 1.4 + 2.6*open + 1.4*prepare mix as the light intensity below, so glow and
            // light rise together.
            if (heartM) heartM.SetColor("_EmissionColor", glowC * (1.4f + open * 2.6f + prepare * 1.4f));
            if (runeM) runeM.SetColor("_EmissionColor", glowC * (.8f + Mathf.Sin(t * 2f) * .2f + attack * 1.1f + open * .8f));
            if (coreLight) coreLight.intensity = 1.4f + open * 2.6f + prepare * 1.4f;
            crown.localRotation = Quaternion.Euler(0, t * 50, 0);
            crown.localPosition = new Vector3(0, 1.85f + Mathf.Sin(t * 1.6f) * .06f, 0) * s;
            // Spin speed goes from 12 to 45 degrees per second as the larger of attack and open
            // rises.
            petalRing.localRotation = Quaternion.Euler(0, t * Mathf.Lerp(12f, 45f, Mathf.Max(attack, open)), 0);
            for (int i = 0; i < 6; i++)
            {   // Guard unfolds the lotus.
                float wave = Mathf.Sin(t * 2f + i) * 2f;
                // Tilt goes from -16 degrees closed to -60 open, prepare adds up to -10 more, and
                // a ±2 degree wave is phase-shifted by petal index.
                petals[i].localRotation = Quaternion.Euler(Mathf.Lerp(-16, -60, open) + prepare * -10f + wave, i * 60, 0);
                petals[i].localScale = Vector3.one * (1f + open * .15f);
            }
            runeRing.localRotation = Quaternion.Euler(0, -t * 20, 0);
            runeRing.localScale = Vector3.one * (1f + attack * .25f + Mathf.Sin(t * 2f) * .03f);

            // Arms: Prepare raises them, Strike stabs forward with the points.
            var sh = core.localPosition;
            for (int side = 0; side < 2; side++)
            {
                float mir = side == 0 ? -1f : 1f;
                var arms = side == 0 ? armL : armR;
                var sp = side == 0 ? sL : sR;
                // The right arm (side 1) takes the full prepare and strike weights and the left
                // only 60%.
                float pr = side == 1 ? prepare : prepare * .6f;
                float st = side == 1 ? strike : strike * .6f;
                var shoulder = sh + new Vector3(mir * 1.25f, .3f + Mathf.Sin(t * 1.3f + side) * .1f, 0) * s;
                // Rest direction is down and a little forward; prepare swings it upward and strike
                // forward, with normalisation only after both blends.
                var dirGuard = Vector3.Lerp(new Vector3(mir * .3f, -1f, .25f), new Vector3(mir * .3f, 1f, -.2f), pr);
                dirGuard = Vector3.Lerp(dirGuard, new Vector3(mir * .1f, -.4f, 1f), st).normalized;
                var e1 = shoulder + dirGuard * .8f * s;
                var dirGuard2 = Vector3.Lerp(new Vector3(mir * .15f, -1, .55f), new Vector3(0, 1, -.4f), pr);
                dirGuard2 = Vector3.Lerp(dirGuard2, new Vector3(0, -.6f, 1), st).normalized;
                // e2 continues along dirGuard; dirGuard2 only sets the tip bone's facing through
                // avoid.
                var e2 = e1 + dirGuard * 1.05f * s;
                // Targets for the three bones (tip points along its local -Y).
                var targets = new[] { shoulder, e1, e2 };
                var avoid = new[] { dirGuard, dirGuard, dirGuard2 };
                for (int i = 0; i < 3; i++)
                {
                    // The second Step argument falls from 2.2 to 1.75 to 1.3 from shoulder to tip.
                    arms[i].localPosition = sp[i].Step(targets[i], 2.2f - i * .45f, .45f, dt);
                    // FromToRotation turns the bone's -Y axis, where its point lies, onto the
                    // wanted direction.
                    var want = Quaternion.FromToRotation(Vector3.down, avoid[i]);
                    // Factor 1 - exp(-dt*rate) gives the same smoothing at any frame rate; rates
                    // are 9, 6.5 and 4, and at dt = .016 the shoulder covers about 13% of the gap.
                    arms[i].localRotation = Quaternion.Slerp(arms[i].localRotation, want, 1f - Mathf.Exp(-dt * (9f - i * 2.5f)));
                }
            }
        }
    }

    /// <summary>The reference critter: a chibi magpie that hops when walking,
    /// banks into turns and spreads its wings in flight.</summary>
    public class MagpieRig : FluidRig
    {
        private Transform body, head, beakLow, wingL, wingR, tipL, tipR, tail, legL, legR, coin;
        private Spring flyS, tailS, headS, peckS;
        /// <summary>
        /// peckT starts at 2, so the first idle peck waits two seconds; flap and hopPh are
        /// accumulated phases, and lastHop holds the previous frame's hop height.
        /// </summary>
        private float peckT = 2f, flap, hopPh, lastHop;

        public static MagpieRig Build(Transform parent, float scale)
        {
            var go = new GameObject("MagpieRig"); go.transform.SetParent(parent, false);
            var r = go.AddComponent<MagpieRig>(); r.s = scale;
            // Every size and offset below uses this enlarged s, and r.s is set to it again before
            // returning so Animate uses the same factor.
            float s = scale * 1.15f;   // a little chunkier
            var dark = Art.Mat("fur", Art.Hex("1e1c2a"));
            var navy = Art.Mat("fur", Art.Hex("26405a"), new Color(.02f, .06f, .12f));
            var cream = Art.Mat("fur", Art.Hex("f6f2f0"));
            var beak = Art.Mat("white", Art.Hex("2a2830"));
            var mirror = Mirror();
            var gold = Art.Mat("white", Art.Hex("ffd34a"), new Color(1.2f, .8f, .1f));

            r.root = Pivot(go.transform, Vector3.zero, "root");
            r.body = Pivot(r.root, new Vector3(0, .66f, 0) * s, "body");
            // Prisms are turned 90 degrees about X so their length lies along the body's Z axis.
            Prism(r.body, new Vector3(0, 0, -.4f) * s, .25f * s, .27f * s, .8f * s, 6, dark)
                .localRotation = Quaternion.Euler(90, 0, 0);                                    // hex back cone
            Prism(r.body, new Vector3(0, -.06f, -.22f) * s, .2f * s, .21f * s, .54f * s, 6, cream, 30, false)
                .localRotation = Quaternion.Euler(90, 0, 0);                                    // cream belly band

            // Head + a pin-form beak.
            r.head = Pivot(r.body, new Vector3(0, .3f, .38f) * s, "head");
            Prism(r.head, new Vector3(0, 0, -.16f) * s, .16f * s, .15f * s, .32f * s, 6, navy)
                .localRotation = Quaternion.Euler(90, 0, 0);
            Prism(r.head, new Vector3(0, .02f, .15f) * s, .075f * s, .01f * s, .24f * s, 4, beak, 45f)
                .localRotation = Quaternion.Euler(90, 0, 0);                                    // upper pin blade
            // The lower blade gets its own pivot so Animate can open the beak with an X rotation
            // alone.
            r.beakLow = Pivot(r.head, new Vector3(0, -.03f, .15f) * s, "beakLow");
            Box(r.beakLow, new Vector3(0, 0, .09f) * s, new Vector3(.06f, .03f, .18f) * s, beak); // lower blade

            // Eyes: white squares with pupils. Face-on they read as 8-bit bright pixels.
            for (int side = -1; side <= 1; side += 2)
            {
                Box(r.head, new Vector3(side * .14f, .05f, .06f) * s, Vector3.one * .065f * s,
                    Art.Mat("white", Art.Hex("f8f8ff"), new Color(.5f, .5f, .6f)));
                Box(r.head, new Vector3(side * .155f, .05f, .07f) * s, Vector3.one * .032f * s, beak);
            }
            // Carried coin on the beak tip.
            r.coin = Box(r.beakLow, new Vector3(0, 0, .22f) * s, new Vector3(.17f, .17f, .03f) * s, gold, true);
            r.coin.localRotation = Quaternion.Euler(0, 90, 0);

            // Wings: each wing is a pivot at the shoulder with the feather slab as child.
            r.wingL = Pivot(r.body, new Vector3(-.23f, .12f, .08f) * s, "wingL");
            r.wingR = Pivot(r.body, new Vector3(.23f, .12f, .08f) * s, "wingR");
            foreach (var wing in new[] { r.wingL, r.wingR })
            {
                int side = wing == r.wingL ? -1 : 1;
                Box(wing, new Vector3(side * .3f, 0, -.02f) * s, new Vector3(.6f, .05f, .36f) * s, navy, true); // feather layer
                Box(wing, new Vector3(side * .14f, .012f, .04f) * s, new Vector3(.26f, .05f, .24f) * s, cream); // white shoulder
                // tip: a joint near the outer edge, 4 tapering feathers + the mirrored short top one.
                var tip = Pivot(wing, new Vector3(side * .6f, 0, 0) * s, "tip");
                for (int i = 0; i < 4; i++)
                {
                    // Feathers fan at yaws of -16, -5, 6 and 17 degrees mirrored by side; the
                    // fourth uses the mirror material.
                    Box(tip, new Vector3(side * (.22f + i * .03f), 0, -.1f + i * .06f) * s,
                        new Vector3(.44f, .03f, .1f) * s, i == 3 ? mirror : dark, true).localRotation = Quaternion.Euler(0, side * (-16 + i * 11), 0);
                }
                Box(tip, new Vector3(side * .48f, .02f, .1f) * s, new Vector3(.14f, .025f, .08f) * s, mirror);
                if (side < 0) r.tipL = tip; else r.tipR = tip;
            }

            // Tail: three feathers with a mirrored tip.
            r.tail = Pivot(r.body, new Vector3(0, .08f, -.36f) * s, "tail");
            for (int i = 0; i < 3; i++)
            {
                // The centre feather is full length and the outer two are .76 long, splayed 7
                // degrees each way.
                Box(r.tail, new Vector3((i - 1) * .08f, 0, -.5f) * s,
                    new Vector3(.1f, .03f, 1f - Mathf.Abs(i - 1) * .24f) * s, i == 1 ? navy : dark, true)
                    .localRotation = Quaternion.Euler(0, (i - 1) * 7f, 0);
            }
            Box(r.tail, new Vector3(0, .02f, -.98f) * s, new Vector3(.12f, .025f, .08f) * s, mirror);

            // Legs taking the hop.
            r.legL = Pivot(r.body, new Vector3(-.1f, -.2f, .06f) * s, "legL");
            r.legR = Pivot(r.body, new Vector3(.1f, -.2f, .06f) * s, "legR");
            foreach (var leg in new[] { r.legL, r.legR })
            {
                Box(leg, new Vector3(0, -.21f, 0) * s, new Vector3(.045f, .42f, .045f) * s, beak);
                for (int k = -1; k <= 1; k++) Box(leg, new Vector3(k * .045f, -.43f, .05f) * s,
                    new Vector3(.025f, .025f, .12f) * s, beak);
            }
            r.s = s;
            return r;
        }

        protected override void Animate(float dt)
        {
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);
            // The coin is shown only while loaded and alive.
            if (coin) coin.gameObject.SetActive(loaded && !deadPose);
            if (deadPose)
            {
                // Death plays over .5 of deathT; lerping from the current height each frame still
                // lands exactly on .22 once e reaches 1.
                float k = Mathf.Clamp01(deathT / .5f);
                float e = k * k;
                body.localPosition = new Vector3(0, Mathf.Lerp(body.localPosition.y / s, .22f, e), 0) * s;
                body.localRotation = Quaternion.Euler(0, 0, 80 * k);
                wingL.localRotation = Quaternion.Euler(0, -30 * k, 50 * k);
                wingR.localRotation = Quaternion.Euler(0, 30 * k, -50 * k);
                return;
            }
            float flightW = flyS.Step(Mathf.Clamp01(flight), 1.6f, .8f, dt);
            // Ground speed normalised so that 9 or more counts as 1; a speedNow of 4.5 gives .5.
            float ground = Mathf.Clamp01(speedNow / (9f));
            float prepare = Preparation, strike = StrikeWeight;
            // Speed-hop: a terrestrial hop at a fixed cadence while moving;
            // amplitude is 0 when stopped and grows with speed up to a cap.
            hopPh += dt * (ground > .05f ? 9f : 0);
            // Only the positive half of the sine lifts the body, peaking at .16; the ground factor
            // reaches full at ground 1/3, and flight weight fades the hop out. At ground .1 the
            // peak is .3 times .16 = .048.
            float hop = Mathf.Max(0, Mathf.Sin(hopPh)) * .16f * Mathf.Clamp01(ground * 3) * (1 - flightW);
            // A hop falling to zero after being positive marks a landing and kicks the tail
            // spring.
            if (hop <= 0.001f && lastHop > 0.001f) tailS.Kick(160f);
            lastHop = hop;
            // Full flight lifts the body 1.6, with a ±.15 sway.
            float hover = flightW * (1.6f + Mathf.Sin(t * 1.8f) * .15f);
            body.localPosition = new Vector3(0, .66f + hop + hover, 0) * s;
            // Pitch runs from -8 plus up to 9.6 for forward speed on the ground to 12 in flight;
            // prepare tips back 18, strike forward 30, flinch back 20; roll from turn is capped at
            // ±30 and applies only in flight.
            body.localRotation = Quaternion.Euler(
                Mathf.Lerp(-8 + Mathf.Clamp(lvel.z, 0, 8) * 1.2f, 12f, flightW) - prepare * 18f + strike * 30f - flinch * 20f,
                0, Mathf.Clamp(-turn * .05f, -30, 30) * flightW);

            // Flap slower while cruising fast in flight.
            float lazy = ground > .6f && flightW > .5f && prepare < .1f ? .55f : 1f;
            // Flap rate goes up to 13 radians per second; prepare alone reaches at most 13 times
            // .6 = 7.8.
            flap += dt * Mathf.Lerp(0f, 13f, Mathf.Max(flightW, prepare * .6f)) * lazy;
            float fb = Mathf.Sin(flap), w = Mathf.Max(flightW, prepare);
            // Stroke of ±50 degrees scaled by weight and laziness, plus a 6 degree lift offset;
            // the right wing takes the negated value.
            float arch = (fb * 50f * w * lazy) + w * 6f;
            // At w = 0 the wings fold back with yaw ∓84 and roll ∓10; at w = 1 they spread to yaw
            // ∓10 and follow the stroke.
            wingL.localRotation = Quaternion.Euler(Mathf.Lerp(-6f, 0f, w), Mathf.Lerp(-84f, -10f, w), Mathf.Lerp(-10f, arch, w));
            wingR.localRotation = Quaternion.Euler(Mathf.Lerp(-6f, 0f, w), Mathf.Lerp(84f, 10f, w), Mathf.Lerp(10f, -arch, w));
            // Wingtip feathers trail.
            tipL.localRotation = Quaternion.Euler(0, Mathf.Lerp(-12, 0f, w), fb * 24f * w);
            tipR.localRotation = Quaternion.Euler(0, Mathf.Lerp(12, 0f, w), -fb * 24f * w);

            // Tail target is -14 degrees on the ground and -6 in flight; landing kicks add on top.
            float tailLag = tailS.Step(Mathf.Lerp(-14, -6f, flightW), 4f, .22f, dt);
            tail.localRotation = Quaternion.Euler(tailLag, Mathf.Sin(t * 2f) * 6f, 0);
            tail.localScale = new Vector3(1 + flightW * .6f, 1, 1);   // tail fans out in flight

            // Head does small idle "curiosity peck" nods; headS smooths them.
            peckT -= dt;
            float b = 0;
            if (ground < .05f && flightW < .1f && AttackWeight < .05f && peckT < 0)
            {
                // Once peckT is below zero, b runs half a sine over .3 seconds (at peckT = -.15, b
                // = 1), then the timer resets to .8–2.8. A countdown that ran past -.3 while not
                // idle gives b = 0 and resets at once.
                b = Mathf.Sin(Mathf.Clamp01(-peckT / .3f) * Mathf.PI);
                if (peckT < -.3f) peckT = UnityEngine.Random.Range(.8f, 2.8f);
            }
            float headLag = headS.Step(b * 60f - prepare * 20f + strike * 25f, 3f, .5f, dt);
            head.localRotation = Quaternion.Euler(headLag, Mathf.Sin(t * 1.7f) * 30f * (1 - ground) * (1 - flightW), Mathf.Sin(t * 2.3f) * 12f * (1 - flightW));
            // Opens up to 35 degrees with prepare, plus a 25 degree snap while sin(t*.9) is above
            // .95, a short gap roughly every 7 seconds.
            beakLow.localRotation = Quaternion.Euler(peckS.Step(prepare * 35f + (Mathf.Sin(t * .9f) > .95f ? 25f : 0f), 4f, .5f, dt), 0, 0);
            // Legs: step with the hop on the ground, pull up in flight.
            legL.localRotation = Quaternion.Euler(Mathf.Lerp(Mathf.Sin(hopPh) * 15f * ground, 70f, flightW), 0, 0);
            legR.localRotation = Quaternion.Euler(Mathf.Lerp(Mathf.Sin(hopPh) * 15f * ground, 70f, flightW), 0, 0);
        }
    }

    /// <summary>Pose input shared by mob anatomy rigs: motion phase, its
    /// progress and movement values.</summary>
    public struct MobAnatomyPose
    {
        /// <summary>
        /// Only phase and progress feed the envelope properties below; the other fields are passed
        /// through for the rig to read.
        /// </summary>
        public MobMotionPhase phase;
        public float clock, gait, move, progress, delta;
        /// <summary>Smooth one-way anticipation during the windup phase.</summary>
        public float Prepare => phase == MobMotionPhase.Windup ? Mathf.SmoothStep(0f, 1f, progress) : 0f;
        /// <summary>The strike envelope: full held geometry at contact, then recovery.</summary>
        public float Strike => phase == MobMotionPhase.Contact ? 1f :
            phase == MobMotionPhase.Recovery ? (1f - Mathf.SmoothStep(0f, 1f, progress)) : 0f;
        /// <summary>
        /// Eases from 0 to 1 across the Death phase; with SmoothStep, progress .25 gives .15625,
        /// and the same curve shapes Prepare.
        /// </summary>
        public float Death => phase == MobMotionPhase.Death ? Mathf.SmoothStep(0f, 1f, progress) : 0f;
    }
    /// <summary>
    /// Base for rigs that are posed from a MobAnatomyPose value instead of animating themselves.
    /// </summary>
    public abstract class MobAnatomyRig : MonoBehaviour
    {
        /// <summary>Exact authored-design identifier.</summary>
        public string DesignName;
        public int ExtraBones;
        /// <summary>
        /// Receives the pose by value, so a rig's changes to it do not reach the caller.
        /// </summary>
        public abstract void Pose(MobAnatomyPose p);
    }
}
