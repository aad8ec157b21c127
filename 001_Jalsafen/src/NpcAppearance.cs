using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public sealed class NpcAppearance : MonoBehaviour
    {
        private Transform body, head, armL, armR, cape, crystal, legL, legR, skirt, pennant;
        private bool waykeeper, conversation;
        private float greeting, celebration, speak;
        private float headYaw, stepPhase, turnRate, glanceAt, glanceYaw;
        private readonly List<Mesh> ownedMeshes = new();
        private bool turning;
        private Material cloth, deep, lining, trim, leather, dark, gold, bronze, skin, hair, hairShade, ink,
            violet, violetDeep, glow, paper, wood, woodDark, shirt, apron, pattern, cap, capLight, lens, trousers;

        public static NpcAppearance BuildWaykeeper(Transform parent) => Build(parent, true);
        public static NpcAppearance BuildCurio(Transform parent) => Build(parent, false);

        private static NpcAppearance Build(Transform parent, bool keeper)
        {
            // The name depends only on the keeper flag.
            var holder = new GameObject(keeper ? "Ilsa_RouteGuardian" : "Orrin_CurioArtisan");
            holder.transform.SetParent(parent, false);
            var npc = holder.AddComponent<NpcAppearance>();
            npc.waykeeper = keeper;
            // The palette must be set before BuildFigure, which reads the materials.
            npc.Palette();
            npc.BuildFigure();
            return npc;
        }

        public void SetConversation(bool active)
        {
            // A greeting is triggered only when the conversation changes from inactive to active,
            // not on every call while it stays active.
            if (active && !conversation) Greet();
            conversation = active;
        }

        /// <summary>
        /// 2.2 must match the divisor in LateUpdate's welcome curve.
        /// </summary>
        public void Greet() { greeting = 2.2f; }

        /// <summary>
        /// 1.8 must match the divisor in LateUpdate's cheer curve.
        /// </summary>
        public void Celebrate() { celebration = 1.8f; }

        /// <summary>Deliberate pivot: a pause before a fast body turn, arc-limited
        /// yaw changes, and a smoothly eased head counter-turn that starts after the body.</summary>
        public void TurnModel(Transform model, Quaternion want, float dt)
        {
            if (!model) return;
            float delta = Mathf.DeltaAngle(model.eulerAngles.y, want.eulerAngles.y);
            // Hysteresis: a turn starts only past 32° and stops only below 3°, so small target
            // changes never trigger a pivot and a started turn runs to completion.
            if (!turning && Mathf.Abs(delta) > 32f) turning = true;   // pause, then commit
            if (turning && Mathf.Abs(delta) < 3f) turning = false;
            // The speed is proportional to the remaining angle, bounded to 55–170°/s. For example,
            // a 40° remaining angle gives 104°/s.
            float wantRate = turning ? Mathf.Clamp(Mathf.Abs(delta) * 2.6f, 55f, 170f) * Mathf.Sign(delta) : 0f;
            // Acceleration is limited to 520°/s², so the turn ramps up and down instead of
            // snapping.
            turnRate = Mathf.MoveTowards(turnRate, wantRate, 520f * dt);   // eased, not stepped
            float step = turnRate * dt;
            // This clamp prevents overshooting the target on a frame where the step would pass it.
            if (Mathf.Abs(step) > Mathf.Abs(delta)) step = delta;
            model.rotation = Quaternion.Euler(0f, model.eulerAngles.y + step, 0f);
            // Every 38° of turning advances the step cycle by half a period, so LateUpdate
            // alternates which foot lifts.
            stepPhase += Mathf.Abs(step) / 38f * Mathf.PI;
            // Counter-turn: the head lags the body and settles on the subject.
            float remaining = Mathf.DeltaAngle(model.eulerAngles.y, want.eulerAngles.y);
            // The exponential form makes the easing frame-rate independent. The head yaw stays
            // within ±38°.
            headYaw = Mathf.Lerp(headYaw, Mathf.Clamp(remaining, -38f, 38f), 1f - Mathf.Exp(-9f * dt));
        }

        // ------------------------------------------------------------------ meshes

        private void Palette()
        {
            // Follows the painted figure: midnight coat and lining with ivory edge-work for
            // the Waykeeper; burgundy with ivory and gold trim for the Artisan.
            cloth = Art.Mat("cloth", Art.Hex(waykeeper ? "34579c" : "8c2a3c"));
            deep  = Art.Mat("cloth", Art.Hex(waykeeper ? "1f3466" : "561a28"));
            lining = Art.Mat("cloth", Art.Hex(waykeeper ? "141f3e" : "3a121c"));
            trim  = Art.Mat("cloth", Art.Hex("eee4c8"));
            pattern = Art.Mat("cloth",
                Art.Hex(waykeeper ? "eee4c8" : "e6dcc0")); // concentric linework / maker stripe
            leather = Art.Mat("leather", Art.Hex(waykeeper ? "6e4a30" : "6b4528"));
            dark = Art.Mat("leather", Art.Hex(waykeeper ? "4a3022" : "3c271b"));
            apron = Art.Mat("leather", Art.Hex("8a5c36"));
            gold = Art.Mat("white", Art.Hex("f2c75e"), new Color(0.16f, 0.11f, 0.03f), 0.35f);
            bronze = Art.Mat("white", Art.Hex("a8753a"));
            skin = Art.Mat("skin", Art.Hex(waykeeper ? "f1d3b6" : "e8c09c"));
            hair = Art.Mat("cloth", Art.Hex(waykeeper ? "eef0f6" : "4a2e1c"));
            hairShade = Art.Mat("cloth", Art.Hex(waykeeper ? "c8cde0" : "2f1d12"));
            shirt = Art.Mat("cloth", Art.Hex("f3ecdc"));
            ink = Art.Mat("white", Art.Hex("211b2c"));
            violet = Art.Mat("cloth", Art.Hex("7e4cc0"));
            violetDeep = Art.Mat("cloth", Art.Hex("57308f"));
            glow = Art.Mat("white", Art.Hex("a46cf0"), new Color(0.22f, 0.05f, 0.46f));
            paper = Art.Mat("white", Art.Hex("f0e2bd"));
            wood = Art.Mat("wood", Art.Hex("7a563b"));
            woodDark = Art.Mat("wood", Art.Hex("4c3424"));
            cap = Art.Mat("cloth", Art.Hex("962f42"));
            capLight = Art.Mat("cloth", Art.Hex("ad3c50"));
            lens = Art.Mat("white", Art.Hex("b9c4d6"), new Color(0.05f, 0.06f, 0.08f));
            trousers = Art.Mat("cloth", Art.Hex(waykeeper ? "1c2b52" : "33262c"));
        }

        private static Transform Pivot(string name, Transform parent, Vector3 position)
        {
            var pivot = new GameObject(name).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = position;
            return pivot;
        }

        private void BuildFigure()
        {
            body = Pivot("outfit", transform, Vector3.zero);
            legL = BuildLeg(-1);
            legR = BuildLeg(1);
            // On both figures the robe or coat is one mesh.
            var outer = new Batch();
            // The coat is built as a single outlined mesh on the body pivot, so it moves with
            // breathing and sway.
            if (waykeeper) BuildKeeperCoat(outer); else BuildDealerCoat(outer);
            outer.Emit(this, body, "layeredCoat");
            // The skirt gets its own pivot at waist height, so LateUpdate can rotate it
            // independently of the coat.
            skirt = Pivot(waykeeper ? "robeSkirt" : "coatTails", body, new Vector3(0f, 0.86f, 0f));
            var robe = new Batch();
            if (waykeeper) BuildKeeperRobe(robe); else BuildDealerTails(robe);
            robe.Emit(this, skirt, waykeeper ? "patternedRobe" : "coatTailsAndApron");
            head = Pivot("head", body, new Vector3(0f, 1.5f, 0f));
            // The face, two black eyes and every piece of headwear batch together.
            var facewear = new Batch();
            facewear.Box(skin, new Vector3(0f, 0.25f, 0.03f), new Vector3(0.52f, 0.5f, 0.48f));
            for (int s = -1; s <= 1; s += 2)
                facewear.Box(ink, new Vector3(s * 0.12f, 0.23f, 0.272f), new Vector3(0.068f, 0.11f, 0.018f));
            if (waykeeper) BuildKeeperHood(facewear); else BuildDealerCap(facewear);
            facewear.Emit(this, head, "cubicFaceAndHeadwear");
            armL = BuildArm(-1);
            armR = BuildArm(1);
            if (waykeeper)
            {
                BuildStaff();
                BuildMantle();
                crystal = Pivot("waystoneShard", body, new Vector3(-0.64f, 1.98f, 0.54f));
                var shard = new Batch();
                shard.Shard(glow, Vector3.zero, new Vector3(0.17f, 0.36f, 0.17f));
                shard.Shard(violet, new Vector3(0.11f, -0.09f, 0.02f), new Vector3(0.06f, 0.12f, 0.06f));
                shard.Shard(violet, new Vector3(-0.10f, -0.12f, -0.03f), new Vector3(0.05f, 0.10f, 0.05f));
                // The shard is emitted without an outline.
                shard.Emit(this, crystal, "violetWaystoneShard", false);
            }
            else
            {
                var curio = new Batch();
                BoxCurio(curio, new Vector3(0f, -0.72f, 0.25f), 0.36f, true);
                // The curio is parented to the left arm, so it follows that arm's rotation.
                curio.Emit(this, armL, "offeredSealedCurio");
            }
            // The initial arm poses match the LateUpdate targets at rest, so the first frames
            // don't swing the arms in.
            armL.localRotation = waykeeper
                ? Quaternion.Euler(-64f, -6f, 22f)
                : Quaternion.Euler(-42f, 8f, -14f);
            armR.localRotation = waykeeper
                ? Quaternion.Euler(-2f, -3f, -12f)
                : Quaternion.Euler(-30f, -8f, 13f);
            // The shard's rest position depends on armL's rotation, so it is set only after the
            // arm pose above.
            if (crystal != null) crystal.localPosition = ShardRest();
            // The first idle glance comes 2–5 s after the figure is built.
            glanceAt = Time.time + Random.Range(2f, 5f);
        }

        /// <summary>
        /// Maps a point below the left hand into body space, then lifts it 0.34 m, so the shard
        /// floats above the hand.
        /// </summary>
        private Vector3 ShardRest() =>
            body.InverseTransformPoint(armL.TransformPoint(new Vector3(0f, -0.7f, 0.12f))) + Vector3.up * 0.34f;

        private Transform BuildLeg(int side)
        {
            var leg = Pivot(side < 0 ? "leftLeg" : "rightLeg", body,
                new Vector3(side * 0.19f, 0.62f, side < 0 ? 0.02f : -0.02f));
            var b = new Batch();
            b.Box(trousers, new Vector3(0f, -0.15f, 0f), new Vector3(0.26f, 0.34f, 0.28f));
            b.Box(leather, new Vector3(0f, -0.42f, 0.01f), new Vector3(0.28f, 0.34f, 0.30f));
            b.Box(dark, new Vector3(0f, -0.255f, 0.01f), new Vector3(0.32f, 0.09f, 0.34f));
            b.Box(leather, new Vector3(0f, -0.53f, 0.10f), new Vector3(0.30f, 0.15f, 0.44f));
            b.Box(leather, new Vector3(0f, -0.545f, 0.30f), new Vector3(0.24f, 0.11f, 0.06f));
            b.Box(ink, new Vector3(0f, -0.595f, 0.10f), new Vector3(0.31f, 0.05f, 0.47f));
            b.Box(dark, new Vector3(0f, -0.40f, 0.01f), new Vector3(0.295f, 0.055f, 0.315f));
            b.Buckle(gold, dark, new Vector3(side * 0.07f, -0.40f, 0.165f), 0.08f, 0.07f);
            b.Box(dark, new Vector3(0f, -0.47f, 0.16f), new Vector3(0.2f, 0.025f, 0.02f), 0f, 0f, 0f);
            b.Emit(this, leg, "buckledTravelBoot");
            return leg;
        }

        private Transform BuildArm(int side)
        {
            var arm = Pivot(side < 0 ? "leftHandGesture" : "rightHandGesture", body,
                new Vector3(side * 0.47f, 1.36f, 0f));
            var b = new Batch();
            bool gathered;
            if (waykeeper)
            {
                b.Box(cloth, new Vector3(0f, -0.16f, 0f), new Vector3(0.27f, 0.36f, 0.30f));
                b.Box(cloth, new Vector3(0f, -0.36f, 0.01f), new Vector3(0.34f, 0.12f, 0.36f));
                b.Box(trim, new Vector3(0f, -0.46f, 0.015f), new Vector3(0.40f, 0.10f, 0.42f));
                b.Box(lining, new Vector3(0f, -0.515f, 0.015f), new Vector3(0.30f, 0.025f, 0.32f));
                b.Box(leather, new Vector3(0f, -0.56f, 0.02f), new Vector3(0.25f, 0.12f, 0.28f));
                b.Box(dark, new Vector3(0f, -0.52f, 0.02f), new Vector3(0.26f, 0.035f, 0.29f));
                for (int k = -1; k <= 1; k += 2)
                    b.Box(gold, new Vector3(k * 0.06f, -0.57f, 0.165f), new Vector3(0.04f, 0.04f, 0.02f));
                // Only the waykeeper's left hand is gathered.
                gathered = side < 0;
            }
            else
            {
                b.Box(cloth, new Vector3(0f, -0.21f, 0f), new Vector3(0.27f, 0.46f, 0.30f));
                b.Box(deep, new Vector3(0f, -0.02f, 0f), new Vector3(0.29f, 0.06f, 0.32f));
                b.Box(shirt, new Vector3(0f, -0.47f, 0.01f), new Vector3(0.34f, 0.13f, 0.36f));
                b.Box(trim, new Vector3(0f, -0.415f, 0.01f), new Vector3(0.35f, 0.025f, 0.37f));
                b.Box(leather, new Vector3(0f, -0.56f, 0.01f), new Vector3(0.24f, 0.07f, 0.27f));
                gathered = false;
            }
            if (gathered)
            {
                // Gathered hand: fingers fold over a stiff palm base, with a lifted thumb.
                b.Box(leather, new Vector3(0f, -0.665f, 0.05f), new Vector3(0.22f, 0.13f, 0.10f));
                b.Box(leather, new Vector3(0f, -0.765f, 0.07f), new Vector3(0.20f, 0.10f, 0.07f), 0f, 14f, 0f);
                for (int k = -1; k <= 1; k++)
                    b.Box(dark, new Vector3(k * 0.055f, -0.80f, 0.105f), new Vector3(0.012f, 0.06f, 0.012f), 0f, 14f, 0f);
                b.Box(leather, new Vector3(-side * 0.135f, -0.66f, 0.10f), new Vector3(0.06f, 0.10f, 0.08f), side * 24, 0f, 0f);
            }
            else
            {
                b.Box(leather, new Vector3(0f, -0.67f, 0.04f), new Vector3(0.23f, 0.16f, 0.24f));
                b.Box(dark, new Vector3(0f, -0.72f, 0.165f), new Vector3(0.20f, 0.05f, 0.020f));
                b.Box(leather, new Vector3(-side * 0.11f, -0.64f, 0.12f), new Vector3(0.07f, 0.11f, 0.10f), side * 15, 0f, 0f);
            }
            b.Emit(this, arm, "tailoredSleeveAndHand");
            return arm;
        }

        // -------------------------------------------------- the Ilsa Waykeeper ---

        /// <summary>The role coat, as its layering reads: midnight cloth with a contrasting
        /// lining glimpsed between ivory lapel edges, a high collar with ivory edging and
        /// studs, a violet scarf, the mounted brass waystone clasp, a leather waist cinch
        /// with a knotted bundle of papers, and a satchel at the back.</summary>
        private void BuildKeeperCoat(Batch b)
        {
            b.Box(cloth, new Vector3(0f, 1.14f, 0f), new Vector3(0.68f, 0.62f, 0.44f));
            b.Box(lining, new Vector3(0f, 1.10f, 0.222f), new Vector3(0.18f, 0.50f, 0.02f));
            for (int s = -1; s <= 1; s += 2)
                b.Box(trim, new Vector3(s * 0.10f, 1.10f, 0.228f), new Vector3(0.045f, 0.50f, 0.02f));
            // Collar with ivory edging and studs.
            b.Box(cloth, new Vector3(0f, 1.38f, -0.01f), new Vector3(0.84f, 0.16f, 0.54f));
            b.Box(cloth, new Vector3(0f, 1.27f, -0.01f), new Vector3(0.92f, 0.10f, 0.60f));
            b.Box(trim, new Vector3(0f, 1.205f, -0.01f), new Vector3(0.94f, 0.05f, 0.62f));
            b.Box(lining, new Vector3(0f, 1.18f, -0.01f), new Vector3(0.90f, 0.015f, 0.58f));
            for (int k = -3; k <= 3; k++)
                if (k != 0) b.Box(trim, new Vector3(k * 0.13f, 1.25f, 0.305f), new Vector3(0.05f, 0.05f, 0.02f));
            b.Box(lining, new Vector3(0f, 1.32f, 0.29f), new Vector3(0.20f, 0.22f, 0.02f));
            // Violet scarf wrapped at the neck, its ends falling across the chest.
            b.Box(violet, new Vector3(0f, 1.45f, 0.02f), new Vector3(0.42f, 0.09f, 0.38f));
            b.Box(violetDeep, new Vector3(0f, 1.41f, 0.02f), new Vector3(0.43f, 0.025f, 0.39f));
            b.Box(violet, new Vector3(0.08f, 1.40f, 0.22f), new Vector3(0.12f, 0.10f, 0.06f), 10f, 0f, 0f);
            b.Bar(violet, new Vector3(0.26f, 1.40f, 0.30f), new Vector3(-0.22f, 0.92f, 0.255f), 0.15f, 0.03f);
            b.Bar(violetDeep, new Vector3(0.335f, 1.36f, 0.30f), new Vector3(-0.15f, 0.88f, 0.256f), 0.022f, 0.032f);
            var clasp = new Vector3(0.1f, 1.25f, 0.325f);
            b.Ring(gold, clasp, 0.105f, 0.034f, 0.04f);
            for (int k = 0; k < 4; k++)   // the four brass points around the ring
            {
                var dir = Quaternion.Euler(0f, 0f, k * 90f) * Vector3.up;
                b.Box(gold, clasp + dir * 0.15f, new Vector3(0.045f, 0.045f, 0.035f), 45f, 0f, 0f);
            }
            b.Box(bronze, clasp - Vector3.forward * 0.012f, new Vector3(0.16f, 0.16f, 0.02f));
            b.Shard(glow, clasp + Vector3.forward * 0.02f, new Vector3(0.09f, 0.15f, 0.05f));
            // A diagonal leather strap with a single brass buckle.
            b.Bar(dark, new Vector3(-0.27f, 1.40f, 0.27f), new Vector3(0.26f, 0.90f, 0.255f), 0.075f, 0.025f);
            b.Buckle(gold, dark, new Vector3(-0.08f, 1.20f, 0.275f), 0.08f, 0.07f);
            // Waist cinch of dark leather with a buckle, and a knotted bundle on the hip.
            b.Box(leather, new Vector3(0f, 0.91f, 0.01f), new Vector3(0.72f, 0.10f, 0.48f));
            b.Box(dark, new Vector3(0f, 0.875f, 0.01f), new Vector3(0.725f, 0.02f, 0.485f));
            b.Buckle(gold, dark, new Vector3(0f, 0.91f, 0.255f), 0.13f, 0.11f);
            var knot = new Vector3(0.33f, 0.76f, 0.17f);
            b.Box(leather, knot, new Vector3(0.22f, 0.24f, 0.16f));
            b.Box(dark, knot + new Vector3(0f, 0.07f, 0.045f), new Vector3(0.23f, 0.11f, 0.08f));
            b.Box(dark, knot + new Vector3(0f, -0.12f, 0f), new Vector3(0.23f, 0.02f, 0.17f));
            b.Star(gold, knot + new Vector3(0f, 0.03f, 0.088f), 0.045f, 0.02f);
            for (int i = 0; i < 2; i++)   // rolled route maps tucked at the other hip
            {
                var p = new Vector3(-0.30f, 0.80f - i * 0.075f, 0.20f + i * 0.03f);
                b.Box(paper, p, new Vector3(0.30f - i * 0.06f, 0.075f, 0.075f), -10f + i * 6f, 0f, 0f);
                b.Box(trim, p + new Vector3(-0.15f + i * 0.03f, 0.02f - i * 0.004f, 0f),
                    new Vector3(0.02f, 0.06f, 0.06f), -10f + i * 6f, 0f, 0f);
                b.Box(dark, p, new Vector3(0.03f, 0.085f, 0.085f), -10f + i * 6f, 0f, 0f);
            }
            // The leather satchel on her back with papers poking out of it.
            b.Box(leather, new Vector3(-0.18f, 1.10f, -0.30f), new Vector3(0.18f, 0.48f, 0.17f), 14f, 0f, 0f);
            b.Box(dark, new Vector3(-0.24f, 1.32f, -0.30f), new Vector3(0.20f, 0.06f, 0.19f), 14f, 0f, 0f);
            b.Box(paper, new Vector3(-0.255f, 1.40f, -0.30f), new Vector3(0.10f, 0.12f, 0.11f), 14f, 0f, 0f);
            b.Box(gold, new Vector3(-0.12f, 0.90f, -0.30f), new Vector3(0.19f, 0.03f, 0.18f), 14f, 0f, 0f);
        }

        /// <summary>Wide robe skirt: midnight three-layered cloth with a lining and deeper
        /// panel at the front, ivory edges, a high ivory hem band and ivory motifs, and a
        /// violet inset strip down the front.</summary>
        private void BuildKeeperRobe(Batch b)
        {
            float[] ys = { -0.15f, -0.40f, -0.64f };
            float[] sx = { 0.74f, 0.84f, 0.94f };
            float[] sz = { 0.50f, 0.58f, 0.64f };
            float[] sy = { 0.28f, 0.26f, 0.24f };
            for (int i = 0; i < 3; i++) b.Box(cloth, new Vector3(0f, ys[i], -0.01f), new Vector3(sx[i], sy[i], sz[i]));
            b.Box(lining, new Vector3(0f, -0.28f, 0.252f), new Vector3(0.14f, 0.46f, 0.02f));
            b.Box(deep, new Vector3(0f, -0.62f, 0.302f), new Vector3(0.24f, 0.28f, 0.02f));
            for (int s = -1; s <= 1; s += 2)
            {
                b.Bar(trim, new Vector3(s * 0.085f, -0.02f, 0.245f), new Vector3(s * 0.14f, -0.76f, 0.315f), 0.05f, 0.025f);
                b.Box(trim, new Vector3(s * 0.462f, -0.58f, 0.10f), new Vector3(0.025f, 0.34f, 0.04f));
                b.Box(trim, new Vector3(s * 0.462f, -0.58f, -0.12f), new Vector3(0.025f, 0.34f, 0.04f));
            }
            b.Box(trim, new Vector3(0f, -0.72f, -0.01f), new Vector3(0.96f, 0.10f, 0.66f));
            b.Box(deep, new Vector3(0f, -0.785f, -0.01f), new Vector3(0.97f, 0.035f, 0.67f));
            for (int k = -4; k <= 4; k++)
                if (Mathf.Abs(k) > 1) b.Box(trim, new Vector3(k * 0.105f, -0.655f, 0.326f), new Vector3(0.05f, 0.04f, 0.02f));
            for (int s = -1; s <= 1; s += 2)
            {
                b.Motif(pattern, new Vector3(s * 0.28f, -0.48f, 0.288f), 0.032f, Vector3.forward);
                b.Motif(pattern, new Vector3(s * 0.425f, -0.46f, -0.01f), 0.032f, Vector3.right * s);
                b.Motif(pattern, new Vector3(s * 0.22f, -0.48f, -0.308f), 0.032f, -Vector3.forward);
            }
            // The exposed deep-violet inset strip down the front edge, hem-studded.
            b.Box(violet, new Vector3(-0.21f, -0.30f, 0.29f), new Vector3(0.13f, 0.50f, 0.03f), -3f, 0f, 0f);
            b.Box(violetDeep, new Vector3(-0.15f, -0.30f, 0.292f), new Vector3(0.018f, 0.5f, 0.032f), -3f, 0f, 0f);
            b.Box(trim, new Vector3(-0.225f, -0.57f, 0.30f), new Vector3(0.13f, 0.05f, 0.032f), -3f, 0f, 0f);
            b.Box(gold, new Vector3(-0.225f, -0.62f, 0.30f), new Vector3(0.05f, 0.05f, 0.04f), 45f, 0f, 0f);
        }

        /// <summary>The high hood: a midnight cowl with ivory edge cord framing a face
        /// that is fully exposed, with white hair resting against the skin at both sides
        /// of the face, shaded locks below, a single gold earring, a folded crown, and
        /// white fringe locks along the hairline.</summary>
        private void BuildKeeperHood(Batch b)
        {
            b.Box(cloth, new Vector3(0f, 0.17f, -0.27f), new Vector3(0.68f, 0.46f, 0.14f));
            b.Box(cloth, new Vector3(0f, 0.47f, -0.24f), new Vector3(0.58f, 0.18f, 0.14f));
            b.Box(cloth, new Vector3(0f, -0.07f, -0.31f), new Vector3(0.48f, 0.14f, 0.10f), 0f, 10f, 0f);
            b.Box(cloth, new Vector3(0f, -0.17f, -0.33f), new Vector3(0.26f, 0.10f, 0.08f), 0f, 14f, 0f);
            b.Box(trim, new Vector3(0f, 0.20f, -0.343f), new Vector3(0.04f, 0.62f, 0.02f));
            for (int s = -1; s <= 1; s += 2)
            {
                // Panels sweeping from the crown to each ear, lining inside, ivory edge.
                b.Box(cloth, new Vector3(s * 0.33f, 0.24f, -0.02f), new Vector3(0.10f, 0.60f, 0.56f));
                b.Box(cloth, new Vector3(s * 0.30f, 0.57f, -0.04f), new Vector3(0.10f, 0.10f, 0.54f));
                b.Box(lining, new Vector3(s * 0.278f, 0.26f, 0.23f), new Vector3(0.03f, 0.56f, 0.08f));
                b.Box(trim, new Vector3(s * 0.33f, 0.30f, 0.265f), new Vector3(0.11f, 0.56f, 0.04f));
                b.Box(trim, new Vector3(s * 0.37f, 0.00f, 0.255f), new Vector3(0.07f, 0.10f, 0.05f));
                b.Box(trim, new Vector3(s * 0.30f, 0.56f, 0.265f), new Vector3(0.10f, 0.07f, 0.04f));
                // Separate strands beside the face: white hair against the cheek,
                // alternating with shaded locks down past the jaw.
                b.Box(hair, new Vector3(s * 0.225f, 0.20f, 0.275f), new Vector3(0.10f, 0.42f, 0.07f));
                b.Box(hairShade, new Vector3(s * 0.205f, -0.06f, 0.27f), new Vector3(0.11f, 0.16f, 0.08f));
                b.Box(hair, new Vector3(s * 0.21f, -0.19f, 0.275f), new Vector3(0.12f, 0.14f, 0.08f));
                b.Box(hairShade, new Vector3(s * 0.20f, -0.28f, 0.27f), new Vector3(0.08f, 0.06f, 0.07f));
            }
            // The gold earring at one side of the face.
            b.Box(gold, new Vector3(-0.205f, -0.08f, 0.275f), new Vector3(0.13f, 0.045f, 0.1f));
            b.Box(cloth, new Vector3(0f, 0.61f, -0.04f), new Vector3(0.56f, 0.10f, 0.56f));
            b.Box(cloth, new Vector3(0f, 0.67f, -0.08f), new Vector3(0.40f, 0.06f, 0.44f));
            b.Box(cloth, new Vector3(0f, 0.63f, -0.34f), new Vector3(0.22f, 0.10f, 0.18f), 0f, 35f, 0f);
            b.Box(deep, new Vector3(0f, 0.56f, -0.40f), new Vector3(0.12f, 0.08f, 0.10f), 0f, 55f, 0f);
            b.Box(trim, new Vector3(0f, 0.585f, 0.265f), new Vector3(0.52f, 0.07f, 0.04f));
            b.Box(trim, new Vector3(0f, 0.655f, 0.20f), new Vector3(0.30f, 0.05f, 0.04f));
            b.Box(deep, new Vector3(0f, 0.705f, -0.08f), new Vector3(0.035f, 0.02f, 0.4f));   // the valley
            b.Box(hair, new Vector3(-0.13f, 0.47f, 0.27f), new Vector3(0.20f, 0.12f, 0.06f), -6f, 0f, 0f);   // crown area
            b.Box(hair, new Vector3(0.06f, 0.46f, 0.27f), new Vector3(0.18f, 0.14f, 0.06f), 8f, 0f, 0f);
            b.Box(hairShade, new Vector3(0.19f, 0.43f, 0.265f), new Vector3(0.09f, 0.12f, 0.06f));
            b.Box(hair, new Vector3(-0.03f, 0.39f, 0.275f), new Vector3(0.07f, 0.07f, 0.04f), 30f, 0f, 0f);   // fringe lock
        }

        /// <summary>The cape is a mantle draping the robe: deep midnight cloth, a slim
        /// ivory outline and studded hem, and a back-centered ivory compass rose.</summary>
        private void BuildMantle()
        {
            // The mantle pivot sits at the shoulder, so its tilt in LateUpdate swings the hem.
            cape = Pivot("mantle", body, new Vector3(0f, 1.21f, -0.25f));
            var b = new Batch();
            b.Box(deep, new Vector3(0f, -0.30f, -0.04f), new Vector3(0.80f, 0.60f, 0.08f), 0f, -6f, 0f);
            b.Box(deep, new Vector3(0f, -0.80f, -0.09f), new Vector3(0.90f, 0.46f, 0.08f), 0f, -9f, 0f);
            b.Box(lining, new Vector3(0f, -0.52f, -0.010f), new Vector3(0.74f, 0.98f, 0.03f), 0f, -6f, 0f);
            Vector3 compass;
            Quaternion mantle;
            for (int s = -1; s <= 1; s += 2)
            {
                b.Box(trim, new Vector3(s * 0.40f, -0.30f, -0.05f), new Vector3(0.05f, 0.60f, 0.09f), 0f, -6f, 0f);
                b.Box(trim, new Vector3(s * 0.45f, -0.80f, -0.10f), new Vector3(0.05f, 0.46f, 0.09f), 0f, -9f, 0f);
                b.Box(lining, new Vector3(s * 0.20f, -0.82f, -0.14f), new Vector3(0.035f, 0.40f, 0.020f), 0f, -9f, 0f);
            }
            b.Box(trim, new Vector3(0f, -1.04f, -0.13f), new Vector3(0.92f, 0.07f, 0.09f), 0f, -9f, 0f);
            for (int k = -3; k <= 3; k++)
                b.Box(trim, new Vector3(k * 0.11f, -0.98f + (k % 2 == 0 ? 0.02f : 0f), -0.135f),
                    new Vector3(0.045f, 0.045f, 0.02f), 0f, -9f, 0f);
            // Ivory compass rose below the shoulder line.
            compass = new Vector3(0f, -0.30f, -0.085f);
            mantle = Quaternion.Euler(-6f, 0f, 0f);
            // Eight points at 45° intervals on a 0.13 radius, tilted −6° to match the mantle.
            for (int k = 0; k < 8; k++)
            {
                float theta = k * Mathf.PI / 4f;
                b.Box(pattern, compass + mantle * new Vector3(
                    Mathf.Sin(theta) * 0.130f, Mathf.Cos(theta) * 0.130f, 0f),
                    new Vector3(0.045f, 0.045f, 0.020f), 0f, -6f, 0f);   // needle ring
            }
            b.Box(pattern, compass, new Vector3(0.035f, 0.34f, 0.020f), 0f, -6f, 0f);
            b.Box(pattern, compass, new Vector3(0.34f, 0.035f, 0.020f), 0f, -6f, 0f);
            b.Box(violet, compass + Vector3.back * 0.006f, new Vector3(0.070f, 0.070f, 0.020f), 45f, -6f, 0f);
            b.Emit(this, cape, "ivoryEdgedMantle");
        }

        /// <summary>The route staff: a dark wooden shaft with a leather grip tied with dark
        /// straps and gold bands, and a glowing shard crown inside gold and bronze rings with
        /// gold cardinal points. A small route pennant hangs from it.</summary>
        private void BuildStaff()
        {
            // The staff hangs from the right arm and follows its rotation.
            var staff = Pivot("compassStaff", armR, new Vector3(0f, -0.66f, 0.10f));
            var b = new Batch();
            b.Box(woodDark, new Vector3(0f, 0.32f, 0f), new Vector3(0.09f, 2.10f, 0.09f));
            b.Box(leather, new Vector3(0f, 0.06f, 0f), new Vector3(0.115f, 0.34f, 0.115f));   // grip wrap
            for (int k = 0; k < 4; k++)
                b.Box(dark, new Vector3(0f, -0.07f + k * 0.09f, 0f), new Vector3(0.12f, 0.02f, 0.12f));
            b.Box(gold, new Vector3(0f, 0.27f, 0f), new Vector3(0.125f, 0.05f, 0.125f));      // upper wrap tie
            b.Box(gold, new Vector3(0f, -0.15f, 0f), new Vector3(0.125f, 0.05f, 0.125f));     // lower wrap tie
            b.Box(gold, new Vector3(0f, 0.80f, 0f), new Vector3(0.115f, 0.04f, 0.115f));      // shard skirt tie
            b.Box(gold, new Vector3(0f, -0.70f, 0f), new Vector3(0.11f, 0.12f, 0.11f));       // hand grip
            b.Box(gold, new Vector3(0f, -0.785f, 0f), new Vector3(0.07f, 0.05f, 0.07f));      // pommel
            b.Box(gold, new Vector3(0f, 1.16f, 0f), new Vector3(0.16f, 0.10f, 0.16f));        // shard plinth
            b.Box(bronze, new Vector3(0f, 1.1f, 0f), new Vector3(0.13f, 0.03f, 0.13f));
            var core = new Vector3(0f, 1.44f, 0f);
            b.Ring(gold, core, 0.24f, 0.07f, 0.10f);
            b.Ring(bronze, core, 0.20f, 0.025f, 0.11f);
            for (int k = 0; k < 4; k++)
            {
                var dir = Quaternion.Euler(0f, 0f, k * 90f) * Vector3.up;
                b.Box(gold, core + dir * 0.30f, new Vector3(0.09f, 0.09f, 0.09f), 45f + k * 90f, 0f, 0f);
                b.Box(gold, core + dir * 0.37f, new Vector3(0.05f, 0.05f, 0.06f), 45f + k * 90f, 0f, 0f);
            }
            b.Box(trim, new Vector3(0f, 1.84f, 0f), new Vector3(0.06f, 0.06f, 0.07f), 45f, 0f, 0f);
            b.Shard(glow, core, new Vector3(0.17f, 0.34f, 0.16f));
            for (int k = 0; k < 3; k++)
                b.Box(gold, new Vector3(-0.17f, 1.21f - k * 0.05f, 0f), new Vector3(0.025f, 0.04f, 0.025f),
                    k % 2 == 0 ? 0 : 90, 0f, 0f);
            b.Emit(this, staff, "carvedCompassStaff");
            // The pennant is a child of the staff, with its own pivot for the flutter set in
            // LateUpdate.
            pennant = Pivot("routePennant", staff, new Vector3(-0.17f, 1.08f, 0f));
            var flag = new Batch();
            flag.Box(gold, new Vector3(0f, -0.01f, 0f), new Vector3(0.20f, 0.03f, 0.04f));      // sleeve
            flag.Box(deep, new Vector3(0f, -0.18f, 0f), new Vector3(0.17f, 0.32f, 0.025f));     // cloth
            flag.Box(trim, new Vector3(-0.08f, -0.17f, 0f), new Vector3(0.02f, 0.31f, 0.03f));  // side stripes
            flag.Box(trim, new Vector3(0.08f, -0.17f, 0f), new Vector3(0.02f, 0.31f, 0.03f));
            flag.Star(trim, new Vector3(0f, -0.13f, 0.016f), 0.04f, 0.01f);                     // two stitched stars
            flag.Star(trim, new Vector3(0f, -0.13f, -0.016f), 0.04f, 0.01f);
            flag.Box(trim, new Vector3(-0.045f, -0.36f, 0f), new Vector3(0.09f, 0.035f, 0.03f), -30f, 0f, 0f); // V notch
            flag.Box(trim, new Vector3(0.045f, -0.36f, 0f), new Vector3(0.09f, 0.035f, 0.03f), 30f, 0f, 0f);
            flag.Box(deep, new Vector3(-0.045f, -0.335f, 0f), new Vector3(0.07f, 0.04f, 0.025f), -30f, 0f, 0f);
            flag.Box(deep, new Vector3(0.045f, -0.335f, 0f), new Vector3(0.07f, 0.04f, 0.025f), 30f, 0f, 0f);
            flag.Emit(this, pennant, "routePennant");
        }

        // ------------------------------------------------- the Orrin Curio-Artisan ---

        /// <summary>The dealer's coat, as its layering reads: burgundy cloth with a standing
        /// collar, shirt front and collar points edged in ivory, dark lapels, a leather bib
        /// with gold studs and a small pocket, shoulder straps with gold buckles, a dark
        /// belt with a gold buckle, and a back seam and half-belt with two gold buttons.</summary>
        private void BuildDealerCoat(Batch b)
        {
            b.Box(cloth, new Vector3(0f, 1.14f, 0f), new Vector3(0.68f, 0.62f, 0.44f));
            // High standing collar, open to the shirt front.
            for (int s = -1; s <= 1; s += 2)
                b.Box(cloth, new Vector3(s * 0.30f, 1.405f, 0f), new Vector3(0.18f, 0.09f, 0.46f));
            b.Box(shirt, new Vector3(0f, 1.38f, 0.205f), new Vector3(0.28f, 0.16f, 0.04f));   // shirt front at the throat
            for (int s = -1; s <= 1; s += 2)
            {
                b.Box(shirt, new Vector3(s * 0.10f, 1.47f, 0.200f), new Vector3(0.13f, 0.17f, 0.05f), s * -24, -12f, 0f);
                b.Box(trim, new Vector3(s * 0.10f, 1.47f, 0.180f), new Vector3(0.14f, 0.18f, 0.03f), s * -24, -12f, 0f);
                b.Bar(deep, new Vector3(s * 0.28f, 1.44f, 0.235f), new Vector3(s * 0.19f, 1.00f, 0.265f), 0.14f, 0.05f);
                b.Bar(cloth, new Vector3(s * 0.24f, 1.44f, 0.250f), new Vector3(s * 0.17f, 1.06f, 0.275f), 0.05f, 0.04f);   // lapel edge
            }
            b.Box(trim, new Vector3(0f, 1.31f, 0.228f), new Vector3(0.05f, 0.03f, 0.02f));   // placket stud
            b.Box(apron, new Vector3(0f, 1.10f, 0.245f), new Vector3(0.40f, 0.42f, 0.05f));
            b.Box(dark, new Vector3(0f, 1.315f, 0.25f), new Vector3(0.41f, 0.03f, 0.055f));
            for (int i = -1; i <= 1; i += 2)
                for (int j = -1; j <= 1; j += 2)
                    b.Box(gold, new Vector3(i * 0.165f, 1.10f + j * 0.17f, 0.275f), new Vector3(0.035f, 0.035f, 0.02f));
            b.Box(dark, new Vector3(0.05f, 1.06f, 0.274f), new Vector3(0.18f, 0.14f, 0.015f));   // bib pocket
            b.Box(apron, new Vector3(0.05f, 1.05f, 0.279f), new Vector3(0.16f, 0.11f, 0.015f));
            b.Box(paper, new Vector3(0.01f, 1.16f, 0.276f), new Vector3(0.045f, 0.10f, 0.015f), 10f, 0f, 0f);   // card in the pocket
            // Shoulder straps front and back with gold buckles, then the waist belt.
            for (int s = -1; s <= 1; s += 2)
            {
                b.Bar(dark, new Vector3(s * 0.2f, 1.46f, 0.2f), new Vector3(s * 0.16f, 1.28f, 0.27f), 0.075f, 0.03f);
                b.Bar(dark, new Vector3(s * 0.2f, 1.46f, -0.2f), new Vector3(s * 0.12f, 0.96f, -0.235f), 0.07f, 0.025f);
                b.Buckle(gold, dark, new Vector3(s * 0.16f, 1.27f, 0.290f), 0.09f, 0.08f);
            }
            b.Box(dark, new Vector3(0f, 0.90f, 0.010f), new Vector3(0.74f, 0.11f, 0.52f));
            b.Buckle(gold, dark, new Vector3(0f, 0.90f, 0.285f), 0.15f, 0.12f);
            // Back seam and half-belt with two gold buttons.
            b.Box(deep, new Vector3(0f, 1.16f, -0.222f), new Vector3(0.03f, 0.56f, 0.020f));
            b.Box(cloth, new Vector3(0f, 1.00f, -0.235f), new Vector3(0.40f, 0.07f, 0.030f));
            for (int s = -1; s <= 1; s += 2)
                b.Box(gold, new Vector3(s * 0.16f, 1.00f, -0.255f), new Vector3(0.045f, 0.045f, 0.020f));
        }

        /// <summary>The coat tails: burgundy side panels with dark hems and rear panels with
        /// gold buttons over a lining seam, a leather apron with a raised waistband, edged
        /// sides, gold studs and a pocket, hanging gold clips, a leather pouch at the hip,
        /// and a gold-rimmed lens on a chain.</summary>
        private void BuildDealerTails(Batch b)
        {
            for (int s = -1; s <= 1; s += 2)
            {
                b.Box(cloth, new Vector3(s * 0.27f, -0.25f, -0.03f), new Vector3(0.27f, 0.52f, 0.50f), s * 4f, 0f, 0f);
                b.Box(deep, new Vector3(s * 0.28f, -0.515f, -0.03f), new Vector3(0.28f, 0.05f, 0.51f), s * 4f, 0f, 0f);
                b.Box(cloth, new Vector3(s * 0.11f, -0.25f, -0.21f), new Vector3(0.20f, 0.52f, 0.14f));
                b.Box(gold, new Vector3(s * 0.05f, -0.06f, -0.285f), new Vector3(0.035f, 0.035f, 0.02f));
            }
            b.Box(lining, new Vector3(0f, -0.28f, -0.27f), new Vector3(0.025f, 0.46f, 0.020f));
            // Dealer apron: its waistband a raised strip, edged at both sides, with gold
            // studs and a boxed pocket.
            b.Box(apron, new Vector3(0f, -0.27f, 0.245f), new Vector3(0.48f, 0.54f, 0.040f));
            b.Box(dark, new Vector3(0f, -0.535f, 0.25f), new Vector3(0.49f, 0.035f, 0.045f));   // raised waistband
            for (int s = -1; s <= 1; s += 2)
            {
                b.Box(dark, new Vector3(s * 0.225f, -0.27f, 0.250f), new Vector3(0.020f, 0.52f, 0.045f));
                b.Box(gold, new Vector3(s * 0.19f, -0.49f, 0.270f), new Vector3(0.035f, 0.035f, 0.02f));
            }
            b.Box(dark, new Vector3(0.10f, -0.28f, 0.267f), new Vector3(0.18f, 0.15f, 0.012f));
            b.Box(apron, new Vector3(0.10f, -0.285f, 0.272f), new Vector3(0.16f, 0.12f, 0.012f));
            // A gold ring on a short bar at the front.
            var bell = new Vector3(-0.09f, -0.10f, 0.29f);
            b.Ring(gold, bell, 0.055f, 0.022f, 0.025f);
            b.Bar(gold, new Vector3(-0.09f, -0.03f, 0.29f), bell + Vector3.up * 0.055f, 0.020f, 0.020f);
            for (int i = 0; i < 2; i++)
            {
                float x = -0.12f + i * 0.07f, t = -0.16f - i * 0.02f;   // two hanging gold pieces
                b.Ring(gold, new Vector3(x, t - 0.03f, 0.295f), 0.030f, 0.018f, 0.022f, 6);   // clip
                b.Bar(gold, new Vector3(x, t - 0.06f, 0.295f), new Vector3(x, t - 0.24f, 0.295f), 0.022f, 0.022f);
                b.Box(gold, new Vector3(x + 0.03f, t - 0.21f, 0.295f), new Vector3(0.04f, 0.025f, 0.02f), 0f, 0f, 0f);
                b.Box(gold, new Vector3(x + 0.025f, t - 0.245f, 0.295f), new Vector3(0.03f, 0.025f, 0.02f), 0f, 0f, 0f);
            }
            // The leather pouch at the hip, its flap folded over, gold clasps and papers.
            var sat = new Vector3(-0.41f, -0.16f, 0.10f);
            b.Box(leather, sat, new Vector3(0.18f, 0.26f, 0.24f));
            b.Box(dark, sat + new Vector3(-0.005f, 0.07f, 0f), new Vector3(0.19f, 0.12f, 0.25f));   // flap
            b.Box(gold, sat + new Vector3(-0.095f, 0.02f, 0f), new Vector3(0.020f, 0.05f, 0.06f));  // clasps
            b.Box(gold, sat + new Vector3(-0.095f, -0.07f, 0.06f), new Vector3(0.020f, 0.04f, 0.04f));
            b.Box(paper, sat + new Vector3(0.01f, 0.20f, 0.05f), new Vector3(0.07f, 0.18f, 0.07f), 6f, 0f, 0f);    // displaced papers
            b.Box(paper, sat + new Vector3(0.02f, 0.17f, -0.05f), new Vector3(0.07f, 0.14f, 0.07f), -4f, 0f, 0f);
            b.Box(trim, sat + new Vector3(0.01f, 0.295f, 0.05f), new Vector3(0.05f, 0.012f, 0.05f), 6f, 0f, 0f);
            var loupe = new Vector3(0.37f, -0.20f, 0.20f);
            b.Bar(gold, new Vector3(0.30f, -0.02f, 0.27f), loupe + Vector3.up * 0.090f, 0.018f, 0.018f);  // gold chain
            b.Ring(gold, loupe, 0.075f, 0.030f, 0.035f);
            b.Box(lens, loupe, new Vector3(0.100f, 0.12f, 0.015f));
            b.Box(trim, loupe + new Vector3(-0.02f, 0.03f, 0.01f), new Vector3(0.025f, 0.035f, 0.010f));
            b.Box(gold, loupe + Vector3.down * 0.1f, new Vector3(0.04f, 0.04f, 0.035f));
        }

        /// <summary>The dealer's cap over his hair: hair at the back and sides with shaded
        /// locks, curls on the forehead and at the nape, a close crown with a dark band and
        /// a lighter top edge, a dark button at the top, a gold patch at the back, a dark
        /// peak with its lining, and a gold-framed badge on the brow.</summary>
        private void BuildDealerCap(Batch b)
        {
            // Hair at the back of the head, below the cap.
            b.Box(hair, new Vector3(0f, 0.30f, -0.245f), new Vector3(0.56f, 0.44f, 0.10f));
            for (int s = -1; s <= 1; s += 2)
            {
                b.Box(hair, new Vector3(s * 0.265f, 0.33f, -0.02f), new Vector3(0.07f, 0.3f, 0.44f));
                b.Box(hairShade, new Vector3(s * 0.27f, 0.13f, 0.12f), new Vector3(0.07f, 0.16f, 0.12f));
                b.Box(hair, new Vector3(s * 0.27f, 0.08f, -0.10f), new Vector3(0.07f, 0.16f, 0.22f));
            }
            // Forehead curls arriving from under the brim, the middle one darkest.
            b.Box(hair, new Vector3(-0.16f, 0.42f, 0.265f), new Vector3(0.17f, 0.12f, 0.06f), -10f, 0f, 0f);
            b.Box(hairShade, new Vector3(0.01f, 0.415f, 0.265f), new Vector3(0.14f, 0.13f, 0.06f), 6f, 0f, 0f);
            b.Box(hair, new Vector3(0.17f, 0.43f, 0.265f), new Vector3(0.14f, 0.1f, 0.06f), -4f, 0f, 0f);
            b.Box(hair, new Vector3(-0.23f, 0.36f, 0.25f), new Vector3(0.08f, 0.10f, 0.05f));   // strand at the cheek
            // Nape: three curls, the middle one shaded.
            for (int k = -1; k <= 1; k++)
                b.Box(k == 0 ? hairShade : hair, new Vector3(k * 0.16f, 0.06f, -0.26f), new Vector3(0.15f, 0.10f, 0.08f), k * 8f, 0f, 0f);
            // Crown: close cap with a squared profile over a dark band, a lighter top
            // edge and a button at the top.
            b.Box(dark, new Vector3(0f, 0.525f, 0.02f), new Vector3(0.60f, 0.07f, 0.56f));
            b.Box(cap, new Vector3(0f, 0.60f, 0.02f), new Vector3(0.70f, 0.10f, 0.64f));
            b.Box(cap, new Vector3(0f, 0.605f, 0.16f), new Vector3(0.74f, 0.09f, 0.36f), 0f, 6f, 0f);   // top band
            b.Box(capLight, new Vector3(0f, 0.675f, 0.04f), new Vector3(0.6f, 0.07f, 0.56f));   // top-edge light line
            b.Box(deep, new Vector3(0f, 0.72f, 0.04f), new Vector3(0.08f, 0.03f, 0.08f));       // top button
            // Raised brass maker's patch on the back edge of the crown.
            b.Box(gold, new Vector3(0f, 0.525f, -0.265f), new Vector3(0.06f, 0.05f, 0.020f));
            // Peak projecting past the crown, with its lining underneath.
            b.Box(deep, new Vector3(0f, 0.53f, 0.36f), new Vector3(0.52f, 0.05f, 0.20f), 0f, 10f, 0f);
            b.Box(lining, new Vector3(0f, 0.505f, 0.37f), new Vector3(0.50f, 0.012f, 0.18f), 0f, 10f, 0f);
            // Gold-framed badge high on the brow.
            b.Buckle(gold, dark, new Vector3(0.17f, 0.565f, 0.315f), 0.10f, 0.09f);
        }

        /// <summary>A sealed curio box: dark wood with lighter front slats, a dark band and
        /// raised lid, gold corner plates, violet bands around it, and a violet seal with a
        /// glowing center on the front, optionally with two ribbon tails.</summary>
        private void BoxCurio(Batch b, Vector3 p, float size, bool sealTails)
        {
            float h = size * 0.5f;
            // The corner plates below sit 2% beyond the half-size, on the outer edges of the box.
            b.Box(woodDark, p, Vector3.one * size);
            for (int s = -1; s <= 1; s += 2)
                b.Box(wood, p + new Vector3(s * size * 0.25f, 0f, h + 0.002f),
                    new Vector3(size * 0.46f, size * 0.94f, 0.012f));   // front slat
            b.Box(dark, p + Vector3.up * size * 0.3f, new Vector3(size * 1.03f, size * 0.05f, size * 1.03f));
            b.Box(woodDark, p + Vector3.up * size * 0.44f,
                new Vector3(size * 1.06f, size * 0.14f, size * 1.06f));   // raised lid box
            for (int i = -1; i <= 1; i += 2)
                for (int j = -1; j <= 1; j += 2)
                    for (int k = -1; k <= 1; k += 2)
                    {
                        var c = p + new Vector3(i * h, j * h, k * h) * 1.02f;
                        b.Box(gold, c - new Vector3(i * size * 0.10f, 0f, 0f), new Vector3(size * 0.22f, size * 0.08f, size * 0.08f));
                        b.Box(gold, c - new Vector3(0f, j * size * 0.10f, 0f), new Vector3(size * 0.08f, size * 0.22f, size * 0.08f));
                        b.Box(gold, c - new Vector3(0f, 0f, k * size * 0.1f), new Vector3(size * 0.08f, size * 0.08f, size * 0.22f));
                    }
            b.Box(violet, p, new Vector3(size * 1.04f, size * 1.04f, size * 0.16f));
            b.Box(violet, p, new Vector3(size * 0.16f, size * 1.04f, size * 1.04f));
            b.Box(violetDeep, p + Vector3.up * size * 0.3f, new Vector3(size * 1.05f, size * 0.03f, size * 0.17f));
            var seal = p + Vector3.forward * (h + 0.03f);                      // seal on the front side
            b.Box(violetDeep, seal - Vector3.forward * 0.010f, new Vector3(size * 0.36f, size * 0.36f, 0.025f), 22.5f, 0f, 0f);
            b.Box(violet, seal, new Vector3(size * 0.36f, size * 0.36f, 0.030f));
            b.Box(violet, seal, new Vector3(size * 0.36f, size * 0.36f, 0.030f), 45f, 0f, 0f);
            b.Box(glow, seal + Vector3.forward * 0.018f, new Vector3(size * 0.15f, size * 0.15f, 0.020f), 45f, 0f, 0f);
            if (sealTails)
            {
                b.Box(violet, seal + new Vector3(-size * 0.07f, -size * 0.26f, -0.005f),
                    new Vector3(size * 0.10f, size * 0.24f, 0.02f), -12f, 0f, 0f);
                b.Box(violet, seal + new Vector3(size * 0.07f, -size * 0.26f, -0.005f),
                    new Vector3(size * 0.10f, size * 0.24f, 0.02f), 12f, 0f, 0f);
            }
        }

        /// <summary>The station each of them keeps: for the keeper a stone block with route
        /// papers and a waystone shard on a stone stand; for the artisan a cloth-covered
        /// booth with a wooden stand holding a sealed curio, and a dark chest with a gold
        /// rack above it.</summary>
        public void BuildStation(Transform parent)
        {
            var b = new Batch();
            if (waykeeper)
            {
                b.Box(Art.Mat("brick", Art.Hex("b5b4c6")), new Vector3(-0.94f, 0.15f, -0.30f), new Vector3(0.36f, 0.30f, 0.40f));
                b.Box(paper, new Vector3(-0.94f, 0.32f, -0.30f), new Vector3(0.34f, 0.055f, 0.31f));   // route papers and map
                b.Box(violet, new Vector3(-0.94f, 0.354f, -0.30f), new Vector3(0.05f, 0.02f, 0.30f));
                b.Shard(glow, new Vector3(0.91f, 0.22f, -0.36f), new Vector3(0.15f, 0.36f, 0.15f));   // waystone shard on a stone stand
                b.Box(Art.Mat("brick", Art.Hex("b5b4c6")), new Vector3(0.91f, 0.035f, -0.36f), new Vector3(0.28f, 0.07f, 0.28f));
            }
            else
            {
                // booth cloth with violet and ivory edge stripes
                b.Box(deep, new Vector3(0f, 0.018f, 0f), new Vector3(2.4f, 0.035f, 1.6f));
                for (int s = -1; s <= 1; s += 2)
                {
                    b.Box(violet, new Vector3(s * 1.1f, 0.041f, 0f), new Vector3(0.065f, 0.012f, 1.46f));
                    b.Box(trim, new Vector3(s * 1.02f, 0.041f, 0f), new Vector3(0.035f, 0.012f, 1.46f));
                }
                // a small wooden stand to one side: top plank and two legs
                b.Box(wood, new Vector3(0.93f, 0.40f, 0.47f), new Vector3(0.43f, 0.09f, 0.54f));   // lid plank
                for (int s = -1; s <= 1; s += 2)
                    b.Box(wood, new Vector3(0.93f + s * 0.15f, 0.23f, 0.47f), new Vector3(0.08f, 0.40f, 0.42f));
                // the sealed relic on top, with a leather pad and paper on it
                BoxCurio(b, new Vector3(0.91f, 0.59f, 0.52f), 0.29f, false);
                b.Box(leather, new Vector3(0.93f, 0.80f, 0.52f), new Vector3(0.26f, 0.045f, 0.23f));
                b.Box(paper, new Vector3(0.93f, 0.828f, 0.52f), new Vector3(0.22f, 0.025f, 0.20f));
                // a dark chest with a gold lid and lock plate, and a gold rack standing on it
                b.Box(ink, new Vector3(-0.95f, 0.27f, 0.49f), new Vector3(0.41f, 0.45f, 0.48f));
                b.Box(gold, new Vector3(-0.95f, 0.51f, 0.49f), new Vector3(0.45f, 0.065f, 0.51f));
                b.Box(gold, new Vector3(-0.95f, 0.27f, 0.745f), new Vector3(0.14f, 0.16f, 0.035f));
                b.Box(violet, new Vector3(-0.95f, 0.28f, 0.77f), new Vector3(0.065f, 0.08f, 0.025f));
                b.Bar(gold, new Vector3(-0.95f, 0.55f, 0.49f), new Vector3(-0.95f, 0.88f, 0.49f), 0.035f, 0.035f);
                b.Box(gold, new Vector3(-0.95f, 0.86f, 0.49f), new Vector3(0.38f, 0.035f, 0.035f));
                for (int s = -1; s <= 1; s += 2)
                {
                    b.Box(gold, new Vector3(-0.95f + s * 0.16f, 0.72f, 0.49f), new Vector3(0.020f, 0.27f, 0.020f));
                    b.Box(gold, new Vector3(-0.95f + s * 0.16f, 0.600f, 0.49f), new Vector3(0.14f, 0.035f, 0.15f));
                }
            }
            // The station mesh is emitted without an outline, and it is also registered for
            // destruction with this component.
            b.Emit(this, parent, waykeeper ? "routekeeperMaps" : "curioWorkshop", false);
        }

        // ---------------------------------------------------------------- motion ---

        private void LateUpdate()
        {
            float dt = Time.deltaTime, t = Time.time;
            greeting = Mathf.Max(0f, greeting - dt);
            celebration = Mathf.Max(0f, celebration - dt);
            speak = Mathf.MoveTowards(speak, conversation ? 1f : 0f, dt * 4f);

            // The value runs from 0 up to 1 and back to 0 over the greeting's 2.2 s as a single
            // half-sine.
            float welcome = greeting > 0f ? Mathf.Sin((1f - greeting / 2.2f) * Mathf.PI) : 0f;
            float cheer = celebration > 0f ? Mathf.Sin((1f - celebration / 1.8f) * Mathf.PI) : 0f;
            float breath = Mathf.Sin(t * 1.8f);
            float sway = Mathf.Sin(t * 0.45f);
            // Leg swing reaches full strength at a turn speed of 90°/s. At rest it is zero, so the
            // stepping stops.
            float swing = Mathf.Clamp01(Mathf.Abs(turnRate) / 90f);
            // The sign of the sine picks which leg lifts. Each half-cycle lifts only one leg.
            float stepL = Mathf.Max(0f, Mathf.Sin(stepPhase)) * swing;
            float stepR = Mathf.Max(0f, -Mathf.Sin(stepPhase)) * swing;
            if (legL != null) { legL.localPosition = new Vector3(-0.19f, 0.62f + stepL * 0.07f, 0.02f); legL.localRotation = Quaternion.Euler(-stepL * 22f, 0f, 0f); }
            if (legR != null) { legR.localPosition = new Vector3(0.19f, 0.62f + stepR * 0.07f, -0.02f); legR.localRotation = Quaternion.Euler(-stepR * 22f, 0f, 0f); }
            // Weight shifts onto whichever foot moves, with a small dip at each step;
            // the body lifts a touch when celebrating.
            float bounce = -Mathf.Abs(Mathf.Sin(stepPhase)) * 0.03f * swing;
            body.localPosition = new Vector3(sway * 0.012f, breath * 0.012f + cheer * 0.035f + bounce, 0f);
            body.localRotation = Quaternion.Euler(0f, 0f, -sway * 1.2f + Mathf.Sin(stepPhase) * 2.5f * swing);
            // Skirt sways gently and lags behind the turn.
            if (skirt != null)
                skirt.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.3f) * 0.8f, -turnRate * 0.05f,
                    Mathf.Sin(stepPhase) * 3f * swing);

            // Aimless glance now and then while at rest (never mid-turn; while talking
            // the glance faces forward).
            if (!turning && Mathf.Abs(turnRate) < 1f)
            {
                if (t > glanceAt)
                {
                    glanceYaw = conversation ? 0f : Random.Range(-28f, 28f);
                    glanceAt = t + Random.Range(2.5f, 6f);
                }
                // The factor (1 − speak) fades the glance out while talking, so the head faces
                // forward.
                headYaw = Mathf.Lerp(headYaw, glanceYaw * (1f - speak), 1f - Mathf.Exp(-3f * dt));
            }
            head.localRotation = Quaternion.Euler(
                speak * (Mathf.Sin(t * 3.8f) * 3f - 3f) + breath * 0.6f,
                headYaw + Mathf.Sin(t * (speak > 0f ? 1.4f : 0.55f)) * (speak > 0f ? 4f : 3f),
                -welcome * 5f + sway * 1.5f);

            Quaternion armTarget, handTarget;
            if (waykeeper)
            {
                armTarget = Quaternion.Euler(-64f - speak * 10f - welcome * 14f + breath * 1.2f, -6f, 22f + welcome * 6f);
                handTarget = Quaternion.Euler(-2f + Mathf.Sin(stepPhase) * 4f * swing, -3f, -12f + breath * 1.1f);
            }
            else
            {
                // The curio is held forward of the chest and lifts when celebrating; the
                // other hand waves on a greeting and gestures while he speaks.
                armTarget = Quaternion.Euler(
                    -42f - cheer * 14f + breath * 1.5f,
                    8f,
                    -14f);
                handTarget = Quaternion.Euler(
                    -30f - welcome * 50f - speak * 18f - cheer * 24f + Mathf.Sin(stepPhase) * 6f * swing,
                    -8f,
                    13f + welcome * Mathf.Sin(t * 10f) * 9f + speak * Mathf.Sin(t * 2.7f) * 4f);
            }
            // Arm easing is independent of the frame rate.
            float smooth = 1f - Mathf.Exp(-8f * dt);
            armL.localRotation = Quaternion.Slerp(armL.localRotation, armTarget, smooth);
            armR.localRotation = Quaternion.Slerp(armR.localRotation, handTarget, smooth);

            if (cape != null) cape.localRotation = Quaternion.Euler(3f + breath * 1.3f + Mathf.Abs(turnRate) * 0.03f,
                -turnRate * 0.04f, Mathf.Sin(t * 0.8f) * 1.2f);
            if (pennant != null) pennant.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.1f) * 4f, 0f, Mathf.Sin(t * 0.9f + 1f) * 5f + turnRate * 0.05f);
            if (crystal != null)
            {
                // The shard follows the left hand's current pose every frame, so it tracks the
                // arm's animation rather than a fixed point.
                crystal.localPosition = ShardRest() + Vector3.up * Mathf.Sin(t * 1.7f) * 0.04f;
                crystal.localRotation = Quaternion.Euler(0f, t * 38f, 8f);
            }
        }

        private void OnDestroy()
        {
            // Frees every mesh made by Emit. The check skips any mesh that has already been
            // destroyed.
            foreach (var m in ownedMeshes) if (m) Destroy(m);
            ownedMeshes.Clear();
        }

        // ----------------------------------------------------------------- Batch ---

        /// <summary>Accumulates every simple primitive a role part needs so each part is ONE
        /// mesh with one object. Each submesh is a material slot in <c>materials</c>, so the
        /// renderer count per part does not grow with the design.</summary>
        private sealed class Batch
        {
            private readonly MeshBuilder mesh = new();
            private readonly List<Material> materials = new();

            public void Use(Material material)
            {
                // A material used again reuses its submesh index, so the submesh count equals the
                // number of distinct materials, not the number of primitives.
                var i = materials.IndexOf(material);
                if (i < 0) { i = materials.Count; materials.Add(material); }
                // Each primitive is written into the submesh of its material. The texture size is
                // looked up per material on every call.
                mesh.Sub(i).Tex(CharacterArt.TextureSize(material));
            }

            public void Box(Material m, Vector3 p, Vector3 s, float z = 0f, float x = 0f, float y = 0f)
            {
                Use(m);
                mesh.Box(p, s, Quaternion.Euler(x, y, z));
            }

            public void Bar(Material m, Vector3 from, Vector3 to, float width, float depth)
            {
                var d = to - from;
                Use(m);
                // FromToRotation turns the box's local up axis onto the segment, and its length is
                // the segment length. For zero-length input (from equal to to) the box has no
                // height.
                mesh.Box((from + to) * 0.5f, new Vector3(width, d.magnitude, depth), Quaternion.FromToRotation(Vector3.up, d));
            }

            public void Ring(Material m, Vector3 p, float radius, float thickness, float depth, int sides = 8)
            {
                for (int i = 0; i < sides; i++)
                {
                    // Neighbouring angles share end points, so the bars meet as a closed polygon
                    // in the XY plane. The default of 8 sides gives steps of 45°.
                    float a = i * Mathf.PI * 2f / sides;
                    float b = (i + 1) * Mathf.PI * 2f / sides;
                    Bar(m, p + new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f) * radius,
                        p + new Vector3(Mathf.Sin(b), Mathf.Cos(b), 0f) * radius, thickness, depth);
                }
            }

            /// <summary>A four-sided diamond shard (its upper and lower halves share the midline
            /// at <paramref name="p"/>.y), emitted as eight triangles so the glowing shard
            /// reads solid from every side.</summary>
            public void Shard(Material m, Vector3 p, Vector3 size)
            {
                Use(m);
                var top = p + Vector3.up * size.y * 0.5f;
                var bottom = p - Vector3.up * size.y * 0.5f;
                var ring = new[]
                {
                    p + new Vector3(-size.x * 0.5f, 0f, 0f), p + new Vector3(0f, 0f, size.z * 0.5f),
                    p + new Vector3(size.x * 0.5f, 0f, 0f), p + new Vector3(0f, 0f, -size.z * 0.5f),
                };
                for (int i = 0; i < 4; i++)
                {
                    // The modulo wraps the last edge back to the first ring point, closing the
                    // four faces.
                    int j = (i + 1) % 4;
                    mesh.Tri(top, ring[i], ring[j]);
                    // The winding order of the lower half is reversed, so its faces point outward,
                    // away from the upper half.
                    mesh.Tri(bottom, ring[j], ring[i]);
                }
            }

            /// <summary>A square buckle: a frame around a central bar, over a back plate.</summary>
            public void Buckle(Material frame, Material back, Vector3 p, float w, float h, float d = 0.030f)
            {
                // The bar thickness is 24% of the shorter side. For example, w 0.13 and h 0.11
                // give a bar of 0.0264.
                float bar = Mathf.Min(w, h) * 0.24f;
                // The back plate sits behind the frame and is smaller, so only the frame opening
                // shows it.
                Box(back, p - Vector3.forward * d * 0.3f,
                    new Vector3(w * 0.7f, h * 0.7f, d * 0.6f));
                Box(frame, p + Vector3.up * (h - bar) * 0.5f, new Vector3(w, bar, d));
                Box(frame, p - Vector3.up * (h - bar) * 0.5f, new Vector3(w, bar, d));
                Box(frame, p + Vector3.right * (w - bar) * 0.5f, new Vector3(bar, h, d));
                Box(frame, p - Vector3.right * (w - bar) * 0.5f, new Vector3(bar, h, d));
                Box(frame, p, new Vector3(bar * 0.8f, h * 0.9f, d * 0.8f));
            }

            /// <summary>An ivory broken-edge motif: a small diamond drawn from separated
            /// dots, set just proud of the cloth facing <paramref name="n"/>.</summary>
            public void Motif(Material m, Vector3 p, float s, Vector3 n)
            {
                var up = Vector3.up;
                // n must not point straight up or down, or the cross product is zero and the motif
                // collapses into a line.
                var right = Vector3.Cross(Vector3.up, n).normalized;
                // Abs keeps the dot's size positive whichever way the normal faces, for example
                // the back panel's −forward.
                var dot = Abs(right * s + up * s + n * 0.012f);
                Box(m, p + up * s, dot);
                Box(m, p - up * s, dot);
                Box(m, p + right * s, dot);
                Box(m, p - right * s, dot);
                Box(m, p + up * s * 2f, dot);
                Box(m, p - up * s * 2f, dot);
                Box(m, p + right * s * 2f, dot);
                Box(m, p - right * s * 2f, dot);
            }

            /// <summary>An eight-point star stitched into the panel.</summary>
            public void Star(Material m, Vector3 p, float s, float d = 0.020f)
            {
                Box(m, p, new Vector3(s * 0.34f, s * 2f, d));
                Box(m, p, new Vector3(s * 2f, s * 0.34f, d));
                Box(m, p, new Vector3(s * 0.62f, s * 0.62f, d * 1.2f), 45f);
            }

            private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

            /// <summary>Emit the single mesh and, when requested, a single-submesh outline
            /// copy as a slightly enlarged child, registering both meshes with the owning
            /// <c>NpcAppearance</c> so they are destroyed with it.</summary>
            public void Emit(NpcAppearance owner, Transform parent, string name, bool outline = true)
            {
                var builtMesh = mesh.Build(name);
                // Every generated mesh is recorded here so OnDestroy can free it. A mesh created
                // outside Emit would not be released.
                owner.ownedMeshes.Add(builtMesh);
                var part = Art.MeshObject(name, builtMesh, materials.ToArray(), parent);
                if (!outline) return;
                // The outline copy is a second mesh and is registered as well.
                var hullMesh = Object.Instantiate(builtMesh);
                // The triangles of every submesh are read as one combined list, so the outline
                // copy draws the whole silhouette with a single material.
                var triangles = builtMesh.triangles;
                // The count drops to one before the combined triangles are set, so only the one
                // outline material slot is needed.
                hullMesh.subMeshCount = 1;
                hullMesh.SetTriangles(triangles, 0);
                hullMesh.name = name + "_silhouette";
                owner.ownedMeshes.Add(hullMesh);
                var hull = Art.MeshObject("outline", hullMesh, Art.Outline, part.transform, Vector3.zero, false);
                var bounds = hullMesh.bounds;
                var size = bounds.size;
                // Each axis grows by a fixed 0.035 rather than by a ratio, so thin and thick parts
                // get an outline of the same width. The Max(0.001) guard keeps a flat axis from
                // dividing by zero. For example, a 0.70 m span scales by 0.735 / 0.70 = 1.05.
                var scale = new Vector3((size.x + 0.035f) / Mathf.Max(0.001f, size.x),
                                        (size.y + 0.035f) / Mathf.Max(0.001f, size.y),
                                        (size.z + 0.035f) / Mathf.Max(0.001f, size.z));
                hull.transform.localScale = scale;
                // Keep the enlarged copy centered on the mesh bounds.
                hull.transform.localPosition = Vector3.Scale(bounds.center, Vector3.one - scale);
            }
        }
    }
}
