/*
 * Builds procedural creature rigs from pivot transforms and mesh parts, all parented under a
 * caller-supplied transform, and poses them each beat. Each subclass's static Build creates the
 * hierarchy, sets the shared scale s and root pivot, and keeps the pivots its Animate override
 * moves. The base LateUpdate collects frame time. When AnimClock reports a beat is due, or the rig
 * is Fluid, it advances t by the collected time and calls Animate once. Callers set move, flinch
 * and deadPose, plus either the attacking flag or DriveAttack. The weight properties turn that
 * state into 0-to-1 pose blends.
 */
using UnityEngine;

namespace Jalsafen
{
    // Rig-only creature builds: each owns non-colliding visual parts under the caller's parent.

    [DefaultExecutionOrder(10)]
    public abstract class CreatureRig : MonoBehaviour
    {
        /// <summary>
        /// Used as a locomotion blend factor: Lerp clamps it where it sets flap rate, but most pose
        /// terms scale linearly with it.
        /// </summary>
        public float move;
        /// <summary>
        /// Decays toward zero at 4 per second in LateUpdate, so a flinch of 1 fades out in 0.25 s;
        /// Animate overrides use it as a shake or jitter amplitude.
        /// </summary>
        public float flinch;
        /// <summary>
        /// Read by the weight properties as an all-or-nothing attack until DriveAttack is first
        /// called; after that DriveAttack sets it true only during Windup or Active.
        /// </summary>
        public bool attacking;
        public bool deadPose;
        /// <summary>
        /// Set by DriveAttack and never cleared here, so once driven the weights follow AttackPhase
        /// and AttackProgress instead of the attacking flag.
        /// </summary>
        bool phaseDriven;
        /// <summary>
        /// t is animation time advanced only on beats, s the build scale, acc the time since the
        /// last beat, deathT the seconds spent in deadPose.
        /// </summary>
        protected float t, s, acc, deathT;
        protected Transform root;
        long beat;
        public CreatureAttackPhase AttackPhase { get; private set; }
        public float AttackProgress { get; private set; }

        public void DriveAttack(CreatureAttackPhase phase, float progress)
        {
            phaseDriven = true;
            AttackPhase = phase;
            // Clamping keeps the SmoothStep easing in the weight properties within 0..1.
            AttackProgress = Mathf.Clamp01(progress);
            attacking = phase == CreatureAttackPhase.Windup || phase == CreatureAttackPhase.Active;
        }

        protected float Preparation
        {
            // Ramps in during Windup, e.g. progress 0.5 gives SmoothStep 0.5, and is 0 in every
            // other phase; without phase driving it follows attacking.
            get { return phaseDriven ? (AttackPhase == CreatureAttackPhase.Windup ? Mathf.SmoothStep(0f, 1f, AttackProgress) : 0f) : (attacking ? 1f : 0f); }
        }
        protected float AttackWeight
        {
            get
            {
                // Windup starts at 0.25 so the pose leans in at once: progress 0.5 gives 0.25 +
                // 0.75 * 0.5 = 0.625. Recover eases from 1 back to 0, and any other phase gives 0.
                if (!phaseDriven) return attacking ? 1f : 0f;
                if (AttackPhase == CreatureAttackPhase.Windup) return 0.25f + 0.75f * Preparation;
                if (AttackPhase == CreatureAttackPhase.Active) return 1f;
                return AttackPhase == CreatureAttackPhase.Recover ? 1f - Mathf.SmoothStep(0f, 1f, AttackProgress) : 0f;
            }
        }
        protected float StrikeWeight
        {
            get
            {
                // Same as AttackWeight except it stays 0 through Windup, so strike poses move only
                // for the blow and its recovery.
                if (!phaseDriven) return attacking ? 1f : 0f;
                if (AttackPhase == CreatureAttackPhase.Active) return 1f;
                return AttackPhase == CreatureAttackPhase.Recover ? 1f - Mathf.SmoothStep(0f, 1f, AttackProgress) : 0f;
            }
        }

        protected abstract void Animate(float dt);

        /// <summary>
        /// Returns the GameObject so callers can rotate the part after placing it.
        /// </summary>
        protected static GameObject P(Transform parent, Vector3 pos, Vector3 size, Material m, bool outline = true)
        {
            return HumanoidRig.Part(parent, pos, size, m, outline).gameObject;
        }

        protected static Transform Pivot(Transform parent, Vector3 pos, string name)
        {
            // SetParent with false keeps pos as a local offset from the parent.
            var p = new GameObject(name).transform; p.SetParent(parent, false); p.localPosition = pos; return p;
        }

        protected static Mesh RockMesh(int seed, Vector3 size)
        {
            var b = new MeshBuilder().Tex(32); b.Blob(Vector3.zero, size, seed, 0.22f, false); return b.Build("cRock" + seed);
        }

        void LateUpdate()
        {
            long pt = 0; try {

            float dt = Time.deltaTime;
            // Flinch decay and death time run every frame, not only on beats, so they keep
            // real-time speed whatever the animation rate.
            if (flinch > 0f) flinch = Mathf.MoveTowards(flinch, 0f, dt * 4f);
            if (deadPose) deathT += dt;
            acc += dt;
            // The beat rate comes from AnimClock.MobRate using the rig's world position; Fluid
            // rigs skip the clock and animate every frame.
            if (Fluid || AnimClock.Due(acc, AnimClock.MobRate(transform.position, 15f), ref beat, 0.099f))
            {
                // All collected time goes to Animate in one step and into t, so motion keeps
                // real-time speed even when frames are skipped.
                float step = acc; acc = 0f; t += step;
                Animate(step);
            }
            } finally { QaProf.Add(QaProf.S.CreatureRig, pt); }
        }
        /// <summary>
        /// Override to true to animate on every frame.
        /// </summary>
        protected virtual bool Fluid { get { return false; } }
    }

    public class BirdRig : CreatureRig
    {
        /// <summary>
        /// Set by Build and posed in Animate; tipL and tipR are the outer wing segments returned by
        /// BuildWing.
        /// </summary>
        Transform body, head, wingL, wingR, tipL, tipR, tail, legL, legR;
        public static BirdRig Build(Transform parent, Color plumage, Color wing, Color accent, float scale)
        {
            // Every offset and size below is multiplied by scale; the root pivot sits at 1.4 *
            // scale, the hover height Animate bobs around.
            var root = new GameObject("BirdRig"); root.transform.SetParent(parent, false);
            var r = root.AddComponent<BirdRig>(); r.s = scale;
            var mb = Art.Mat("fur", plumage, null, .05f); var mw = Art.Mat("cloth", wing, new Color(wing.r * .12f, wing.g * .12f, wing.b * .2f), .05f);
            var ma = Art.Mat("white", accent, new Color(accent.r * 1.4f, accent.g * 1.4f, accent.b * 1.4f), .05f); var mbk = Art.Mat("white", Art.Hex("e8c070"), null, .05f);
            r.root = Pivot(root.transform, Vector3.up * 1.4f * scale, "root");
            r.body = Pivot(r.root, Vector3.zero, "body");
            P(r.body, Vector3.zero, new Vector3(.5f, .46f, .82f) * scale, mb);
            P(r.body, new Vector3(0, -.06f, .18f) * scale, new Vector3(.38f, .3f, .4f) * scale, Art.Mat("fur", Color.Lerp(plumage, Color.white, .35f), null, .05f), false);
            r.head = Pivot(r.body, new Vector3(0, .3f, .46f) * scale, "head");
            P(r.head, Vector3.zero, Vector3.one * .32f * scale, mb);
            P(r.head, new Vector3(0, -.04f, .22f) * scale, new Vector3(.09f, .08f, .24f) * scale, mbk);
            // i takes only -1 and 1, mirroring the two eyes across the head.
            for (int i = -1; i <= 1; i += 2) P(r.head, new Vector3(i * .11f, .05f, .12f) * scale, Vector3.one * .06f * scale, ma, false);
            // Three crest feathers, each tilted further back and fanned sideways by its index.
            for (int i = 0; i < 3; i++) { var fo = P(r.head, new Vector3((i - 1) * .05f, .18f, -.08f - i * .03f) * scale, new Vector3(.04f, .26f, .04f) * scale, mw, false); fo.transform.localRotation = Quaternion.Euler(-40f - i * 8, 0, (i - 1) * 12); }
            r.wingL = Pivot(r.body, new Vector3(-.24f, .12f, .05f) * scale, "wingL"); r.wingR = Pivot(r.body, new Vector3(.24f, .12f, .05f) * scale, "wingR");
            r.tipL = BuildWing(r.wingL, -1, scale, mw, ma); r.tipR = BuildWing(r.wingR, 1, scale, mw, ma);
            r.tail = Pivot(r.body, new Vector3(0, .05f, -.42f) * scale, "tail");
            for (int i = 0; i < 3; i++) { var tf = P(r.tail, new Vector3((i - 1) * .1f, 0, -.22f) * scale, new Vector3(.1f, .03f, .48f) * scale, mw); tf.transform.localRotation = Quaternion.Euler(-10, (i - 1) * 18, 0); }
            r.legL = Pivot(r.body, new Vector3(-.12f, -.2f, .02f) * scale, "legL"); r.legR = Pivot(r.body, new Vector3(.12f, -.2f, .02f) * scale, "legR");
            // Each leg gets a shank and three toes at x offsets -0.05, 0 and 0.05.
            foreach (var lp in new[] { r.legL, r.legR }) { P(lp, new Vector3(0, -.2f, 0) * scale, new Vector3(.05f, .4f, .05f) * scale, mbk, false); for (int i = -1; i <= 1; i++) P(lp, new Vector3(i * .05f, -.42f, .06f) * scale, new Vector3(.03f, .03f, .12f) * scale, ma, false); }
            return r;
        }
        /// <summary>
        /// side is -1 for left and 1 for right, mirroring x offsets and feather yaw. The inner
        /// panel is centred at half its 0.68 width so its edge meets the tip pivot, which is
        /// returned so Animate can flex it separately.
        /// </summary>
        static Transform BuildWing(Transform pivot, int side, float s, Material mw, Material ma)
        {
            P(pivot, new Vector3(side * .34f, 0, 0) * s, new Vector3(.68f, .06f, .36f) * s, mw);
            var tip = Pivot(pivot, new Vector3(side * .68f, 0, 0) * s, "tip");
            for (int i = 0; i < 4; i++) { var fo = P(tip, new Vector3(side * (.26f + i * .04f), 0, -.1f + i * .06f) * s, new Vector3(.5f, .03f, .12f) * s, mw); fo.transform.localRotation = Quaternion.Euler(0, side * (-18 + i * 12), 0); }
            P(tip, new Vector3(side * .62f, .02f, .08f) * s, new Vector3(.12f, .03f, .06f) * s, ma, false);
            return tip;
        }
        protected override void Animate(float dt)
        {
            if (deadPose)
            {
                // k reaches 1 after 0.5 s; k squared eases the drop from 1.4 to 0.25 scaled height
                // while the bird rolls 70 degrees and folds its wings, then returns before any
                // live pose.
                float k = Mathf.Clamp01(deathT / .5f);
                root.localPosition = new Vector3(0, Mathf.Lerp(1.4f, .25f, k * k) * s, 0); root.localRotation = Quaternion.Euler(0, 0, 70f * k);
                wingL.localRotation = Quaternion.Euler(0, -40f * k, 60f * k); wingR.localRotation = Quaternion.Euler(0, 40f * k, -60f * k); return;
            }
            float atk = AttackWeight, strike = StrikeWeight;
            // Flap rate runs from 11 rad/s at rest to 7 at full move, plus 5 at full attack
            // weight; e.g. move 0.5 and no attack gives 9. Moving faster than 0.6 without
            // attacking damps flap amplitude to 0.45.
            float flap = Mathf.Lerp(11f, 7f, move) + atk * 5f; float fp = Mathf.Sin(t * flap); float damp = move > 0.6f && !attacking ? 0.45f : 1f;
            // Flinch adds a 40 rad/s pitch jitter of up to 8 degrees.
            float rage = flinch * Mathf.Sin(t * 40) * 8f;
            root.localPosition = new Vector3(0, (1.4f + Mathf.Sin(t * 2.2f) * .1f + fp * .06f * damp) * s, 0);
            // Pitch leans forward with move, rears back during windup and snaps forward on the
            // strike.
            body.localRotation = Quaternion.Euler(move * 22f - Preparation * 28f + strike * 28f + rage, 0, Mathf.Sin(t * 1.3f) * 4f);
            // The 8 degree offset keeps the wings slightly raised at mid-flap; the right wing
            // mirrors the angle.
            float flapA = fp * 48f * damp + 8f;
            wingL.localRotation = Quaternion.Euler(0, -25f * atk, flapA); wingR.localRotation = Quaternion.Euler(0, 25f * atk, -flapA);
            tipL.localRotation = Quaternion.Euler(0, 0, fp * 26f * damp); tipR.localRotation = Quaternion.Euler(0, 0, -fp * 26f * damp);
            head.localRotation = Quaternion.Euler(Mathf.Lerp(-move * 12f, 20f, atk), Mathf.Sin(t * .9f) * 18f * (1f - move), 0);
            tail.localRotation = Quaternion.Euler(Mathf.Sin(t * 3) * 6f - move * 10f, 0, 0);
            // Legs hang at -10 to -30 degrees with move and swing to -70 at full strike.
            float w = Mathf.Lerp(-10f - move * 20f, -70f, strike);
            legL.localRotation = Quaternion.Euler(w, 0, 0); legR.localRotation = Quaternion.Euler(w, 0, 0);
        }
    }

    public class FloatGolemRig : CreatureRig
    {
        Transform core, head, torso, fistL, fistR;
        Transform[] debris;
        Light coreLight;
        /// <summary>
        /// Rest positions kept so Animate adds offsets instead of accumulating them.
        /// </summary>
        Vector3 fistLBase, fistRBase;
        public static FloatGolemRig Build(Transform parent, Material rock, Color energy, float scale)
        {
            var root = new GameObject("FloatGolemRig"); root.transform.SetParent(parent, false);
            var r = root.AddComponent<FloatGolemRig>(); r.s = scale;
            // Energy material emits at 2.6 times the energy colour.
            var me = Art.Mat("white", energy, energy * 2.6f, .05f);
            r.root = Pivot(root.transform, Vector3.zero, "root");
            r.torso = Pivot(r.root, new Vector3(0, 1.7f, 0) * scale, "torso");
            r.core = Art.MeshObject("core", RockMesh(301, new Vector3(.36f, .42f, .36f) * scale), me, r.torso, Vector3.zero, false).transform;
            // Four plates at 45, 135, 225 and 315 degrees, pushed 0.52 * scale out from the core
            // and turned to face outward.
            for (int i = 0; i < 4; i++) { float ang = i * 90f + 45f; var plate = Art.MeshObject("plate", RockMesh(310 + i, new Vector3(.5f, .6f, .28f) * scale), rock, r.torso, Quaternion.Euler(0, ang, 0) * new Vector3(0, 0, .52f) * scale, true); plate.transform.localRotation = Quaternion.Euler(0, ang, 0); }
            r.head = Art.MeshObject("head", RockMesh(320, new Vector3(.5f, .42f, .46f) * scale), rock, r.root, new Vector3(0, 2.75f, .05f) * scale, true).transform;
            P(r.head, new Vector3(0, .02f, .24f) * scale, new Vector3(.36f, .06f, .04f) * scale, me, false);
            r.fistLBase = new Vector3(-1.05f, 1.45f, .25f) * scale; r.fistRBase = new Vector3(1.05f, 1.45f, .25f) * scale;
            r.fistL = Art.MeshObject("fistL", RockMesh(330, new Vector3(.62f, .58f, .62f) * scale), rock, r.root, r.fistLBase, true).transform;
            r.fistR = Art.MeshObject("fistR", RockMesh(331, new Vector3(.62f, .58f, .62f) * scale), rock, r.root, r.fistRBase, true).transform;
            foreach (var fo in new[] { r.fistL, r.fistR }) for (int i = 0; i < 3; i++) P(fo, new Vector3((i - 1) * .16f, .1f, .3f) * scale, new Vector3(.06f, .18f, .04f) * scale, me, false);
            r.debris = new Transform[5];
            // Five debris rocks with random sizes; Animate places them in orbit.
            for (int i = 0; i < 5; i++) r.debris[i] = Art.MeshObject("debris", RockMesh(340 + i, Vector3.one * Random.Range(.14f, .24f) * scale), rock, r.root, Vector3.zero, false).transform;
            // The light is parented to the core so it follows the torso.
            var go = new GameObject("coreLight"); go.transform.SetParent(r.core, false);
            r.coreLight = go.AddComponent<Light>(); r.coreLight.type = LightType.Point; r.coreLight.color = energy; r.coreLight.range = 6; r.coreLight.intensity = 1.6f; r.coreLight.shadows = LightShadows.None;
            return r;
        }
        protected override void Animate(float dt)
        {
            if (deadPose)
            {
                // Collapse takes 0.45 s with squared easing for the drop, while the core light
                // fades linearly with k.
                float k = Mathf.Clamp01(deathT / .45f); float ease = k * k;
                torso.localPosition = new Vector3(0, Mathf.Lerp(1.7f, .35f, ease), 0) * s; head.localPosition = new Vector3(.3f, Mathf.Lerp(2.75f, .3f, ease), .4f) * s;
                fistL.localPosition = new Vector3(-1.1f, Mathf.Lerp(1.45f, .3f, ease), .2f) * s; fistR.localPosition = new Vector3(1.1f, Mathf.Lerp(1.45f, .3f, ease), .3f) * s;
                if (coreLight) coreLight.intensity = Mathf.Lerp(1.6f, 0f, k); return;
            }
            float sway = Mathf.Sin(t * 1.8f);
            // A new random offset is drawn every beat, scaled by flinch.
            var shake = flinch > 0 ? Random.insideUnitSphere * flinch * .12f * s : Vector3.zero;
            torso.localPosition = new Vector3(0, 1.7f + sway * .08f, 0) * s + shake;
            // Yaw steps instead of turning smoothly: floor(2t) * 1.5 degrees, e.g. t = 1.2 gives 3
            // degrees.
            torso.localRotation = Quaternion.Euler(move * 14f, Mathf.Floor(t * 30 / 15) * 15 * .1f, 0);
            head.localPosition = new Vector3(0, 2.75f + Mathf.Sin(t * 1.8f + .7f) * .1f, .05f + move * .15f) * s + shake;
            // guard pulls the fists back as move rises. Windup lerps toward raised, Active jumps
            // to overhead, Recover eases back to guard, and any other phase uses guard.
            var guard = new Vector3(0, 0, -move * .35f) * s;
            var raised = new Vector3(0, 1.2f, .3f) * s;
            var overhead = new Vector3(0, -1.0f, .8f) * s;
            var extra = AttackPhase == CreatureAttackPhase.Windup
                ? Vector3.Lerp(guard, raised, Preparation)
                : AttackPhase == CreatureAttackPhase.Active ? overhead
                : AttackPhase == CreatureAttackPhase.Recover ? Vector3.Lerp(overhead, guard, Mathf.SmoothStep(0f, 1f, AttackProgress))
                : guard;
            fistL.localPosition = fistLBase + extra + new Vector3(0, Mathf.Sin(t * 2.1f) * .12f, 0) * s;
            fistR.localPosition = fistRBase + extra + new Vector3(0, Mathf.Sin(t * 2.1f + 1.5f) * .12f, 0) * s;
            // Core turns in 22.5 degree steps, four per second.
            core.localRotation = Quaternion.Euler(0, Mathf.Floor(t * 90 / 22.5f) * 22.5f, 0);
            // Light pulses between 1.0 and 1.8, plus 1.2 while attacking.
            if (coreLight) coreLight.intensity = 1.4f + .4f * Mathf.Sin(t * 4f) + (attacking ? 1.2f : 0f);
            // Debris orbit at radius 1.1 with angles spaced 2π divided by the count; destroyed
            // entries are skipped.
            for (int i = 0; i < debris.Length; i++) { if (!debris[i]) continue; float a = t * .8f + i * Mathf.PI * 2f / debris.Length; debris[i].localPosition = new Vector3(Mathf.Cos(a) * 1.1f, .5f + Mathf.Sin(t * 1.5f + i) * .25f, Mathf.Sin(a) * 1.1f) * s; }
        }
    }
}
