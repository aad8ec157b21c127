/*
 * Poses an enemy's visual rig in LateUpdate, on top of whatever the rig's own components already
 * wrote to its transforms that frame. Attach finds the rig components under the visual, sorts the
 * mob into a family, caches its named joints and builds a grounding helper. SyncRuntime turns the
 * AI's state code into a phase such as Idle, Travel, Windup, Contact, Recovery, Hit or Death, each
 * with a 0..1 progress. LiveSample then advances a gait angle from measured speed, and
 * CaptureAndApply reads each joint's current pose as its base, smooths toward it and layers
 * family, strike, death and living offsets. Study drives the same pipeline from an explicit action
 * and time instead of live state. RestoreBase writes the last captured base pose back.
 */
using System;
using System.Text;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Presentation-only phase for the heavy adapter.  It never
    /// changes EnemyAI, encounter content, damage, networking, or saves.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class MobMotionPresentation : MonoBehaviour
    {
        /// <summary>
        /// Owning enemy, set by Attach; kind, def, speed, height, position and soul mode are all
        /// read from it.
        /// </summary>
        Enemy enemy;
        /// <summary>
        /// Rig components found under the visual by Attach; Configure picks the family from
        /// whichever of them are present, checking wolf, spider, slime, serpent, wisp and the
        /// creature subclasses before the humanoid.
        /// </summary>
        HumanoidRig human;
        WolfRig wolf;
        SpiderRig spider;
        SlimeRig slime;
        WispRig wisp;
        SerpentRig serpent;
        CreatureRig creature;
        /// <summary>
        /// Anatomy rigs under the visual; CaptureAndApply poses each of them after the joint pass,
        /// with the same phase, clock and gait.
        /// </summary>
        MobAnatomyRig[] anatomy;
        /// <summary>
        /// Every mesh renderer under the visual; CacheVisibility picks visibleBody as the enabled
        /// one with the largest bounds and visibleHead as the one whose bounds centre sits highest.
        /// </summary>
        MeshRenderer[] modelRenderers;
        MeshRenderer visibleBody;
        MeshRenderer visibleHead;
        /// <summary>
        /// Transform of the first rig found by CacheJoints, or null when none was found; it roots
        /// the joint search, ends DebugJoints paths and is handed to the grounding helper.
        /// </summary>
        Transform poseRoot;
        MobGrounding grounding;
        /// <summary>
        /// Only looked up for DrakeRider; the preserved-motion path poses just these rider details.
        /// </summary>
        MobBeastAnatomyRig riderDetails;
        /// <summary>
        /// Unscaled time before which the off-screen check in LiveSample is ignored, so renderers
        /// get a moment to be drawn before isVisible is trusted.
        /// </summary>
        float visibilityGrace;
        /// <summary>
        /// Seconds since death began, advanced by SyncRuntime with each frame step clamped to 0.1;
        /// 1.1 seconds of it maps to death progress 1.
        /// </summary>
        float deathClock;
        float deathGroundY;
        bool wasDead;
        /// <summary>
        /// The last study action and time, kept so Study can tell a continuing scrub from a jump
        /// that must snap the shown pose.
        /// </summary>
        MobStudyAction studyAction;
        float studySeconds;
        bool studyActionReady;
        /// <summary>
        /// One Joint struct per classified transform. Because Joint is a struct, every pass copies
        /// an entry out, changes it and writes it back with joints[i] = j.
        /// </summary>
        Joint[] joints;
        FamilyId family;
        bool studyMode;
        /// <summary>
        /// True while the joints hold an adapter pose over their captured base; RestoreBase only
        /// writes base values back when it is set.
        /// </summary>
        bool applied;
        /// <summary>
        /// True once shownP, shownQ and shownS hold a presented pose. When false, the next
        /// CaptureAndApply snaps instead of smoothing, and HoldShownPose does nothing.
        /// </summary>
        bool shownReady;
        /// <summary>
        /// Set once the spider body has moved off its rest height or an immediate capture ran;
        /// until then the body is held at its rest height.
        /// </summary>
        bool spiderHasSample;
        /// <summary>
        /// Set by SyncRuntime from the remote flag; it makes LiveSample use unscaled time and
        /// RemoteSpeed.
        /// </summary>
        bool remoteMotion;
        /// <summary>
        /// Per-kind offset in 0..1 from (int)kind % 7 / 6; for example a kind value of 10 gives 3 /
        /// 6 = 0.5. It detunes idle rhythms and picks the hit-twist direction.
        /// </summary>
        float variant;
        /// <summary>
        /// Weight factor: family default 1.25 or 0.72, then per-kind overrides. Higher mass slows
        /// smoothing, since the rate is 22 / mass, and scales Heavy hip bob.
        /// </summary>
        float mass;
        float stride;
        /// <summary>
        /// Size factor that converts world-unit speeds and authored offsets to this model's drawn
        /// size; Configure measures it.
        /// </summary>
        float bodyScale = 1f;
        float clock;
        /// <summary>
        /// Accumulated gait angle in radians; every gait cycle and leg phase is derived from it.
        /// </summary>
        float gait;
        /// <summary>
        /// Locomotion level in 0..1, measured speed over the enemy's speed and eased in LiveSample;
        /// Study sets it directly.
        /// </summary>
        float move;
        /// <summary>
        /// Smoothed rate of change of move, clamped to -1..1, which leans humanoid torsos when
        /// starting or stopping.
        /// </summary>
        float acceleration;
        float previousMove;
        float phaseProgress;
        /// <summary>
        /// Flinch amount copied from the rig by SyncRuntime, or a sine hump over the action in
        /// Study; it drives hit reactions.
        /// </summary>
        float hit;
        /// <summary>
        /// This frame's time step, clamped to 0.05 in live sampling and fixed for immediate study
        /// poses.
        /// </summary>
        float delta;
        /// <summary>
        /// Game time of the next allowed coarse sample at long range.
        /// </summary>
        float nextSample;
        /// <summary>
        /// Set when the state code switches from 2 to 3, so the recovery opens with a short
        /// contact.
        /// </summary>
        bool recoveryFromWindup;
        Vector3 previousPosition;
        /// <summary>
        /// False until the first live sample has stored previousPosition, so the first frame
        /// reports zero speed instead of a jump from the origin.
        /// </summary>
        bool travelReady;
        /// <summary>
        /// The humanoid rig's step callback, taken over by CaptureFootstepCallback and called by
        /// TravelLeg on touchdown.
        /// </summary>
        Action<bool> footstep;
        /// <summary>
        /// True only after a full-rate sample; TravelLeg resets its footfall tracking whenever it
        /// is false, so skipped or coarse frames cannot fire a step.
        /// </summary>
        bool footstepsContinuous;

        public EnemyKind Kind => enemy.kind;
        public string Family { get; private set; }
        public MobMotionPhase LastPhase { get; private set; }
        public float Contact01 => 0.55f;
        public int AddedTriangles { get; private set; }
        public int AddedDraws { get; private set; }
        public bool IsStudy => studyMode;
        /// <summary>
        /// Slime rigs and the Totem family, which covers mobs where no known rig was found, get no
        /// design signatures and no adapter posing.
        /// </summary>
        public bool PreservedOriginal =>
            slime || family == FamilyId.Totem;
        /// <summary>
        /// Adds wolf-bodied mobs when Enhanced is off; all of these keep their rig's own motion and
        /// only get rider details and death grounding.
        /// </summary>
        public bool PreservesOriginalMotion =>
            PreservedOriginal || (wolf && !Enhanced);
        public bool PreservesOriginalLivingMotion => PreservesOriginalMotion;

        /// <summary>Rig-space top of the support this mob is measured against
        /// while it is posed for a study.</summary>
        public float StudyFloorY { get; set; }

        /// <summary>
        /// These grounding readouts fall back to 0 or "Unavailable" when no grounding helper
        /// exists.
        /// </summary>
        public float DeathGroundCorrection =>
            grounding != null ? grounding.LastCorrection : 0;
        public int GroundingSupportVertexCount =>
            grounding != null ? grounding.SupportVertexCount : 0;
        public string DeathSupportBranch =>
            grounding != null ? grounding.LimitingBranch : "Unavailable";
        public float Locomotion01 => move;
        public bool TryMeasureDeathFloor(
            out float bodyMinY,
            out float mainBodyMinY,
            out float floorY)
        {
            // Measures through the grounding helper, passing the study floor so a study pose is
            // checked against its support rather than the live ground.
            if (grounding != null)
                return grounding.TryMeasure(
                    studyMode,
                    StudyFloorY,
                    out bodyMinY,
                    out mainBodyMinY,
                    out floorY);
            // With no helper every output is 0 and the measurement reports failure.
            bodyMinY = mainBodyMinY = floorY = 0;
            return false;
        }

        /// <summary>
        /// Fixed at attach time from AttachOverride, or from LiveEnhanced when the override is
        /// null; it selects the eased strike curves, keyed humanoid strikes, wrist driving and the
        /// shared living motion.
        /// </summary>
        public bool Enhanced { get; private set; }
        public static bool LiveEnhanced = true;
        public static bool? AttachOverride;

        /// <summary>
        /// Idempotent: a second call returns the existing component. The steps are ordered: rigs
        /// are found before Configure, Configure sets family and bodyScale before CacheJoints, and
        /// CacheJoints sets poseRoot before the grounding helper is built from it.
        /// </summary>
        public static MobMotionPresentation Attach(Enemy owner, Transform visual)
        {
            var existing = visual.GetComponent<MobMotionPresentation>();
            if (existing) return existing;

            var p = visual.gameObject.AddComponent<MobMotionPresentation>();
            p.enemy = owner;
            p.Enhanced = AttachOverride ?? LiveEnhanced;
            p.human = visual.GetComponentInChildren<HumanoidRig>(true);
            p.wolf = visual.GetComponentInChildren<WolfRig>(true);
            p.spider = visual.GetComponentInChildren<SpiderRig>(true);
            p.slime = visual.GetComponentInChildren<SlimeRig>(true);
            p.wisp = visual.GetComponentInChildren<WispRig>(true);
            p.serpent = visual.GetComponentInChildren<SerpentRig>(true);
            p.creature = visual.GetComponentInChildren<CreatureRig>(true);

            p.Configure();
            int tris = 0, draws = 0;
            long t = 0;
            // Design signatures are built only for mobs whose motion is not preserved; the
            // triangle and draw counts stay 0 otherwise.
            if (!p.PreservedOriginal)
                MobDesignSignatures.Build(owner, visual, out tris, out draws);
            QaProf.Add(QaProf.S.SpawnSignature, t);
            t = 0;
            p.AddedTriangles = tris;
            p.AddedDraws = draws;
            p.anatomy = visual.GetComponentsInChildren<MobAnatomyRig>(true);
            if (owner.kind == EnemyKind.DrakeRider)
                p.riderDetails = visual.GetComponentInChildren<MobBeastAnatomyRig>(true);
            // Joints are cached after the signatures exist; CacheJoints skips transforms named
            // mobDesignSignature, so they are never animated as body parts.
            p.CacheJoints();
            p.CacheVisibility(visual);
            QaProf.Add(QaProf.S.SpawnJoints, t);
            t = 0;
            // The grounding helper falls back to the visual itself when no rig root was found.
            p.grounding = new MobGrounding(
                owner,
                visual,
                p.poseRoot ? p.poseRoot : visual,
                p.GroundProfile(),
                p.bodyScale,
                p.human);
            QaProf.Add(QaProf.S.SpawnGround, t);
            // Gives the restore component a back-reference to this presentation.
            visual.gameObject.AddComponent<MobBasePoseRestore>().presentation = p;
            return p;
        }

        /// <summary>
        /// Humans always use the Human profile whatever their sub-family; Hopper, Totem and any
        /// other unlisted family fall to the Totem profile.
        /// </summary>
        MobGrounding.Profile GroundProfile()
        {
            if (human) return MobGrounding.Profile.Human;
            switch (family)
            {
                case FamilyId.Wolf: return MobGrounding.Profile.Wolf;
                case FamilyId.Spider: return MobGrounding.Profile.Spider;
                case FamilyId.Serpent: return MobGrounding.Profile.Serpent;
                case FamilyId.Wisp: return MobGrounding.Profile.Wisp;
                case FamilyId.Bird: return MobGrounding.Profile.Bird;
                case FamilyId.Treant: return MobGrounding.Profile.Treant;
                case FamilyId.Golem: return MobGrounding.Profile.Golem;
                case FamilyId.Eye: return MobGrounding.Profile.Eye;
                case FamilyId.Crystal: return MobGrounding.Profile.Crystal;
                case FamilyId.Moth: return MobGrounding.Profile.Moth;
                case FamilyId.Mask: return MobGrounding.Profile.Mask;
                default: return MobGrounding.Profile.Totem;
            }
        }

        /// <summary>
        /// Family precedence runs wolf, spider, slime, serpent, wisp, the creature subclasses, then
        /// humanoid. A humanoid that hovers is Hover; otherwise its archetype decides: Slam is
        /// Heavy, Support is Caster, Ranged is Archer only for GoblinArcher and Corsair and Caster
        /// otherwise, Kamikaze and Flee are Trickster, and anything else is Scout.
        /// </summary>
        void Configure()
        {
            if (wolf) family = FamilyId.Wolf;
            else if (spider) family = FamilyId.Spider;
            else if (slime) family = FamilyId.Hopper;
            else if (serpent) family = FamilyId.Serpent;
            else if (wisp) family = FamilyId.Wisp;
            else if (creature is BirdRig) family = FamilyId.Bird;
            else if (creature is TreantRig) family = FamilyId.Treant;
            else if (creature is FloatGolemRig) family = FamilyId.Golem;
            else if (creature is EyeRig) family = FamilyId.Eye;
            else if (creature is CrystalRig) family = FamilyId.Crystal;
            else if (creature is MothRig) family = FamilyId.Moth;
            else if (creature is MaskRig) family = FamilyId.Mask;
            else if (human)
                family = human.hover > 0 ? FamilyId.Hover :
                    enemy.def.arch == Archetype.Slam ? FamilyId.Heavy :
                    enemy.def.arch == Archetype.Support ? FamilyId.Caster :
                    enemy.def.arch == Archetype.Ranged ?
                        enemy.kind == EnemyKind.GoblinArcher || enemy.kind == EnemyKind.Corsair ?
                            FamilyId.Archer : FamilyId.Caster :
                    enemy.def.arch == Archetype.Kamikaze || enemy.def.arch == Archetype.Flee ?
                        FamilyId.Trickster : FamilyId.Scout;
            else family = FamilyId.Totem;

            variant = (int)enemy.kind % 7 / 6f;
            // Family defaults come first; the per-kind switch below replaces both mass and stride
            // for the listed kinds. A Yeti, for example, ends with mass 1.42 and stride 1.7
            // regardless of its family.
            mass = family == FamilyId.Heavy || family == FamilyId.Treant ||
                family == FamilyId.Golem ? 1.25f : 0.72f;
            stride = family == FamilyId.Wolf ? 1.55f : family == FamilyId.Spider ? .9f :
                family == FamilyId.Heavy ? 1.5f : 1.05f;
            // Locomotion speed is in world units, but the leg joints cycle in
            // degrees on the model's own scale.  Measure how far the model is
            // drawn rather than assuming it was authored at a fixed size.
            bodyScale = human ? Mathf.Max(.2f, human.head.localPosition.y / .62f) :
                spider ? Mathf.Max(.2f, spider.body.localPosition.y / .55f) :
                Mathf.Clamp(enemy.height / 2f, .4f, 2.5f);
            // bodyScale is left alone here. As worked examples of the measurement above, a human
            // head at local y 0.93 gives 0.93 / 0.62 = 1.5, and a non-human of height 6 gives 3,
            // clamped to 2.5.
            switch (enemy.kind)
            {
                case EnemyKind.Brute: mass = 1.15f; stride = 1.35f; break;
                case EnemyKind.Yeti: mass = 1.42f; stride = 1.7f; break;
                case EnemyKind.ObsidianBrute: case EnemyKind.ForgeGolem: mass = 1.6f; stride = 1.65f; break;
                case EnemyKind.Rimeguard: case EnemyKind.GraveKnight: mass = 1.25f; stride = 1.25f; break;
                case EnemyKind.StoneGiant: case EnemyKind.HourglassGolem: mass = 1.75f; stride = 1.85f; break;
                case EnemyKind.GildedLancer: case EnemyKind.SteppeLancer: stride = 1.6f; mass = .9f; break;
                case EnemyKind.MirrorMonk: case EnemyKind.MantisReaver: case EnemyKind.EchoBlade: mass = .55f; stride = 1.35f; break;
                case EnemyKind.Vagrant: case EnemyKind.GoblinBomber: case EnemyKind.Jester: mass = .48f; stride = .85f; break;
                case EnemyKind.Boar: mass = 1.2f; stride = 1.25f; break;
                case EnemyKind.Salamander: case EnemyKind.SandShark: mass = .9f; stride = 1.2f; break;
                case EnemyKind.GaleHound: case EnemyKind.FoxSpirit: mass = .5f; stride = 1.85f; break;
                case EnemyKind.VoidStalker: case EnemyKind.StarHunter: mass = .65f; stride = 1.75f; break;
                case EnemyKind.DrakeRider: case EnemyKind.EmberWhelp: mass = .92f; stride = 1.45f; break;
                case EnemyKind.GlassScorpion: mass = .8f; stride = 1.2f; break;
                case EnemyKind.ShellbackCrab: mass = 1.2f; stride = .8f; break;
                case EnemyKind.Blastcap: case EnemyKind.CinderTick: mass = .45f; stride = .65f; break;
                case EnemyKind.RiftWeaver: mass = .62f; stride = 1.3f; break;
                case EnemyKind.CarrionRoc: mass = 1.4f; stride = 2f; break;
                case EnemyKind.CinderDrake: mass = 1.15f; stride = 1.7f; break;
                case EnemyKind.ThunderHarpy: mass = .6f; stride = 1.25f; break;
            }
            // Readable tag such as "Wolf/Boar", shown in DebugJoints.
            Family = family + "/" + enemy.kind;
        }

        /// <summary>
        /// The root comes from the first rig found in the order human, wolf, spider, slime,
        /// serpent, wisp, creature. The first matching name rule sets a transform's role; names
        /// that match nothing are not animated. The rig root itself is Root, while a child named
        /// "root" becomes Body with containerRoot set. All four pose sets start as the current
        /// local pose.
        /// </summary>
        void CacheJoints()
        {
            var root = human ? human.transform : wolf ? wolf.transform :
                spider ? spider.transform : slime ? slime.transform : serpent ? serpent.transform :
                wisp ? wisp.transform : creature ? creature.transform : null;
            poseRoot = root;
            var js = new System.Collections.Generic.List<Joint>(40);
            if (root)
            {
                var all = root.GetComponentsInChildren<Transform>(true);
                int legs = 0, segments = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    var t = all[i];
                    string n = t.name;
                    // Whole anatomy subtrees are skipped as well, because IsAnatomyBone walks up
                    // the parents.
                    if (n == "mobDesignSignature" || n == "outline" || IsAnatomyBone(t, root)) continue;
                    Role role;
                    if (t == root) role = Role.Root;
                    else if (n == "hips") role = Role.Hips;
                    else if (n == "torso" || n == "trunk") role = Role.Torso;
                    else if (n == "head" || n == "mask" || n == "eye") role = Role.Head;
                    else if (n == "armL" || n == "armR" || n == "fistL" || n == "fistR") role = Role.Arm;
                    else if (n == "leg" || n == "legL" || n == "legR" || n == "rootLeg" || n.StartsWith("leg", StringComparison.Ordinal)) role = Role.Leg;
                    else if (n == "body" || n == "core" || n == "root") role = Role.Body;
                    else if (n.StartsWith("wing", StringComparison.Ordinal) || n == "tip") role = Role.Wing;
                    else if (n == "tail" || n == "cape" || n == "scarf" || n == "canopy") role = Role.Tail;
                    else if (n.StartsWith("seg", StringComparison.Ordinal) && !n.Contains("Mesh")) role = Role.Segment;
                    else continue;
                    // An explicit L or R suffix wins; otherwise a local x below -0.01 counts as
                    // left. Centred parts such as the torso get side 1.
                    int side = n.EndsWith("L", StringComparison.Ordinal) ? -1 :
                        n.EndsWith("R", StringComparison.Ordinal) ? 1 :
                        t.localPosition.x < -.01f ? -1 : 1;
                    // Legs and segments are numbered separately in the order the hierarchy is
                    // returned, so the first four legs found get ordinals 0 to 3. Every other role
                    // gets ordinal 0.
                    int ordinal = role == Role.Leg ? legs++ : role == Role.Segment ? segments++ : 0;
                    var j = new Joint
                    {
                        transform = t, role = role, side = side, ordinal = ordinal,
                        containerRoot = n == "root",
                        restP = t.localPosition, restQ = t.localRotation, restS = t.localScale,
                        baseP = t.localPosition, baseQ = t.localRotation, baseS = t.localScale,
                        shownP = t.localPosition, shownQ = t.localRotation, shownS = t.localScale,
                        finalP = t.localPosition, finalQ = t.localRotation, finalS = t.localScale
                    };
                    // Only humanoid legs get a measured sole, which TravelLeg needs to hold the
                    // foot on the floor.
                    if (human && role == Role.Leg) CacheSole(ref j);
                    js.Add(j);
                }
            }
            joints = js.ToArray();
        }

        /// <summary>
        /// Walks from the transform up to, but not including, the stop transform, looking for an
        /// ancestor named with the anatomy_ prefix.
        /// </summary>
        static bool IsAnatomyBone(Transform t, Transform stop)
        {
            for (Transform cur = t; cur && cur != stop; cur = cur.parent)
                if (cur.name.StartsWith("anatomy_", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Disabled and outline renderers are ignored. One renderer can be both body and head when
        /// it is also the highest.
        /// </summary>
        void CacheVisibility(Transform visual)
        {
            modelRenderers = visual.GetComponentsInChildren<MeshRenderer>(true);
            float bestArea = -1, bestHeight = float.NegativeInfinity;
            for (int i = 0; i < modelRenderers.Length; i++)
            {
                var r = modelRenderers[i];
                if (!r.enabled || r.name == "outline") continue;
                Bounds b = r.bounds;
                if (b.size.sqrMagnitude > bestArea)
                {
                    bestArea = b.size.sqrMagnitude;
                    visibleBody = r;
                }
                if (b.center.y > bestHeight)
                {
                    bestHeight = b.center.y;
                    visibleHead = r;
                }
            }
            visibilityGrace = Time.unscaledTime + .2f;
        }

        /// <summary>
        /// For each non-outline mesh under the leg, the four bottom corners of its local bounds are
        /// moved into leg space; the mesh whose lowest corner sits lowest in leg space supplies the
        /// sole. soleFloor is that sole's world height minus the enemy's height at attach time; a
        /// sole 0.02 above Pos.y gives 0.02.
        /// </summary>
        void CacheSole(ref Joint joint)
        {
            float lowest = float.PositiveInfinity;
            foreach (var mf in joint.transform.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.name == "outline") continue;
                Bounds b = mf.sharedMesh.bounds;
                Vector3 a = joint.transform.InverseTransformPoint(mf.transform.TransformPoint(new Vector3(b.min.x, b.min.y, b.min.z)));
                Vector3 c = joint.transform.InverseTransformPoint(mf.transform.TransformPoint(new Vector3(b.max.x, b.min.y, b.min.z)));
                Vector3 d = joint.transform.InverseTransformPoint(mf.transform.TransformPoint(new Vector3(b.min.x, b.min.y, b.max.z)));
                Vector3 e = joint.transform.InverseTransformPoint(mf.transform.TransformPoint(new Vector3(b.max.x, b.min.y, b.max.z)));
                float mfLowest = Mathf.Min(Mathf.Min(a.y, c.y), Mathf.Min(d.y, e.y));
                if (mfLowest >= lowest) continue;
                lowest = mfLowest;
                joint.soleA = a; joint.soleB = c; joint.soleC = d; joint.soleD = e;
                joint.footReady = true;
            }
            // With no usable mesh, footReady stays false and TravelLeg only rotates that leg.
            if (!joint.footReady) return;
            joint.soleFloor = SoleMinimum(joint) - enemy.Pos.y;
        }

        /// <summary>
        /// World height of the lowest sole corner, recomputed from the leg's current transform at
        /// each call.
        /// </summary>
        static float SoleMinimum(Joint j) =>
            Mathf.Min(Mathf.Min(j.transform.TransformPoint(j.soleA).y,
                    j.transform.TransformPoint(j.soleB).y),
                Mathf.Min(j.transform.TransformPoint(j.soleC).y,
                    j.transform.TransformPoint(j.soleD).y));

        // Stance fraction, amplitude in degrees, sole lift and the phase-rate
        // multiplier of each humanoid family's walk.
        bool LegShape(out float stance, out float amplitude, out float lift, out float period)
        {
            // Only the five walking humanoid families have a leg cycle; Hover, and every non-human
            // family, return false, so TravelLeg does nothing for them.
            switch (family)
            {
                case FamilyId.Heavy: stance = .65f; amplitude = 32f; lift = .03f; period = 1.65f; return true;
                case FamilyId.Scout: stance = .52f; amplitude = 36f; lift = .055f; period = .95f; return true;
                case FamilyId.Archer: stance = .61f; amplitude = 28f; lift = .035f; period = 1.1f; return true;
                case FamilyId.Caster: stance = .66f; amplitude = 24f; lift = .025f; period = 1.3f; return true;
                case FamilyId.Trickster: stance = .5f; amplitude = 38f; lift = .06f; period = .8f; return true;
                default: stance = amplitude = lift = period = 0; return false;
            }
        }

        // World distance one full sole cycle covers, read off the model's scale.
        float LegCycleDistance(float stance, float amplitude)
        {
            // Reach scales with the model. At StrideScale 1 a Heavy walk gives 2 x 0.78 x sin 32
            // deg / 0.65 = 1.27 world units per cycle; the result never drops below 0.3.
            float reach = .78f * StrideScale;
            return Mathf.Max(.3f, 2 * reach * Mathf.Sin(amplitude * Mathf.Deg2Rad) / Mathf.Max(.3f, stance));
        }

        /// <summary>
        /// Includes the enemy's own x scale, floored at 0.2, so scaled-up enemies take longer steps
        /// for the same speed.
        /// </summary>
        float StrideScale => bodyScale * Mathf.Max(.2f, enemy.transform.localScale.x);
        bool Worn => enemy.soulMode == SoulMode.Vessel;

        /// <summary>
        /// Stance and swing follow the family's LegShape, and left and right legs run half a cycle
        /// apart. present reaches full swing when travel is 1/3; ease, which blends the rotation
        /// in, reaches full when travel is 1/5.
        /// </summary>
        void TravelLeg(ref Joint j, float travel)
        {
            if (!LegShape(out float stance, out float amplitude, out float lift, out float period)) return;
            float present = Mathf.Clamp01(travel * 3f);
            // gait counts radians of the period-scaled cycle; for Heavy, period 1.65, a gait of 2
            // x pi x 1.65 x 0.25 gives phase 0.25 on the left and 0.75 on the right.
            float phase = Mathf.Repeat(gait / (Mathf.PI * 2 * period) + (j.side < 0 ? 0 : .5f), 1);
            // Fires once per sole touchdown.
            bool footsteps = !studyMode && delta > 0 && LastPhase == MobMotionPhase.Travel && move > .15f;
            // Footfall tracking is reset whenever sampling was not continuous, so the first frame
            // after a gap cannot report a false wrap.
            if (!footstepsContinuous || !footsteps) j.footPhaseReady = false;
            // A touchdown is the phase wrapping from near 1 back to 0; the callback receives true
            // for the left leg.
            if (footsteps && j.footPhaseReady && phase < j.previousFootPhase && footstep != null)
                footstep(j.side < 0);
            j.previousFootPhase = phase;
            j.footPhaseReady = footsteps;

            // During stance the leg sweeps from -amplitude to +amplitude, and during swing back
            // again, with both halves eased by Smooth.
            bool stanceLeg = phase < stance;
            float swing = stanceLeg ? phase / stance : (phase - stance) / (1 - stance);
            float angle = (stanceLeg
                ? Mathf.Lerp(-amplitude, amplitude, Smooth(swing))
                : Mathf.Lerp(amplitude, -amplitude, Smooth(swing))) * present;
            // U-shaped lift: one isolated hump in the middle of the swing and
            // nothing else anywhere in the cycle.
            float raise = stanceLeg ? 0
                : Mathf.Sin(swing * Mathf.PI) * lift * present * bodyScale;
            float ease = Mathf.Clamp01(travel * 5f);
            j.transform.localRotation = Quaternion.Slerp(j.restQ, j.restQ *
                Quaternion.Euler(angle, 0, 0), ease);
            // Position is reset to rest every call, so the sole correction below never accumulates
            // across frames.
            j.transform.localPosition = j.restP;
            if (!j.footReady || ease <= 0f) return;

            // Keep the sole at its measured floor plus the swing raise by moving
            // the leg's pivot along its parent's up axis.
            float mix = j.transform.parent.TransformVector(Vector3.up).y;
            if (mix < .7f) return;
            // The world-height error is divided by mix to give a parent-local distance. With Pos.y
            // 0, soleFloor 0.02, raise 0.01 and the sole now at 0.05, the pivot drops 0.02; the
            // offset is clamped to plus or minus 0.06.
            float lowered = ((enemy.Pos.y + j.soleFloor + raise) - SoleMinimum(j)) / mix;
            j.transform.localPosition = j.restP + Vector3.up * Mathf.Clamp(lowered * ease, -.06f, .06f);
        }

        // Last runtime state code received from the AI.
        int state = -1;

        /// <summary>Runtime motion phase, fed from EnemyAI, so local and remote
        /// mobs show the windup, strike and recovery they are actually making.</summary>
        public void SyncRuntime(int code, float elapsed, float windupProgress, float recoverySeconds, bool isDead, bool stunned, bool remote)
        {
            if (studyMode) return;
            remoteMotion = remote;
            if (state != code)
            {
                // Only evaluated on a code change, so the flag describes how the current recovery
                // began.
                recoveryFromWindup = code == 3 && state == 2;
                state = code;
            }
            hit = human ? human.flinch : wolf ? wolf.flinch : spider ? spider.flinch :
                slime ? slime.flinch : serpent ? serpent.flinch : wisp ? wisp.flinch :
                creature ? creature.flinch : 0;
            if (isDead)
            {
                // The first dead frame restarts the death clock; later frames advance it with a
                // clamped step.
                if (!wasDead)
                {
                    deathClock = 0;
                    deathGroundY = enemy.Pos.y;
                }
                else deathClock += Mathf.Clamp(Time.deltaTime, 0, .1f);
                wasDead = true;
                LastPhase = MobMotionPhase.Death;
                phaseProgress = Mathf.Clamp01(deathClock / 1.1f);
                return;
            }
            wasDead = false;
            deathClock = 0;
            if (stunned)
            {
                LastPhase = MobMotionPhase.Hit;
                phaseProgress = 0;
                return;
            }
            if (code == 2)
            {
                LastPhase = MobMotionPhase.Windup;
                // Remote mobs are shown fully wound up, since only local windups pass a progress.
                phaseProgress = remote ? 1 : Mathf.Clamp01(windupProgress);
                return;
            }
            if (code == 5)
            {
                LastPhase = MobMotionPhase.Contact;
                // Contact progress runs over the first 0.22 seconds of elapsed time and then holds
                // at 1.
                phaseProgress = Mathf.Clamp01(elapsed / .22f);
                return;
            }
            if (code == 3)
            {
                // A recovery entered straight from a windup first passes
                // briefly through the contact pose (the strike finishing), as creature rigs do.
                float ret = recoveryFromWindup ? .1f : 0;
                // With ret 0.1, elapsed 0.05 is Contact at progress 0.5. At elapsed 0.6
                // with recoverySeconds 1.1 it is Recovery at (0.6 - 0.1) / 1.0 = 0.5.
                LastPhase = elapsed < ret ? MobMotionPhase.Contact : MobMotionPhase.Recovery;
                phaseProgress = elapsed < ret ? elapsed / Mathf.Max(.01f, ret)
                    : Mathf.Clamp01((elapsed - ret) / Mathf.Max(.05f, recoverySeconds - ret));
                return;
            }
            LastPhase = move > .015f ? MobMotionPhase.Travel : MobMotionPhase.Idle;
            phaseProgress = 0;
        }

        /// <summary>
        /// Restores the base pose at once; from then on SyncRuntime and LateUpdate ignore this mob
        /// and only Study poses it.
        /// </summary>
        public void EnableStudy()
        {
            studyMode = true;
            RestoreBase();
        }

        /// <summary>The family the fitter chose and every animated joint with
        /// its rest and currently presented rotation and offset.</summary>
        public string DebugJoints()
        {
            // First line: family tag, phase and progress. Then one line per joint with role, side,
            // path, current and rest Euler angles, and the offset from rest position.
            var sb = new StringBuilder();
            sb.Append(Family).Append(" phase=").Append(LastPhase).Append(' ')
              .Append(phaseProgress.ToString("0.00")).Append('\n');
            if (joints == null) return sb.ToString();
            foreach (Joint j in joints)
            {
                if (!j.transform) continue;
                string dn = j.transform.name;
                // The path is built up toward, but not including, poseRoot or this object.
                for (Transform p = j.transform.parent;
                     p && p != poseRoot && p != transform; p = p.parent)
                    dn = p.name + "/" + dn;
                Vector3 n = j.transform.localEulerAngles, r = j.restQ.eulerAngles;
                sb.Append(j.role).Append(' ').Append(j.side).Append(' ')
                  .Append(dn)
                  .Append(" now=").Append(n.ToString("0"))
                  .Append(" rest=").Append(r.ToString("0"))
                  .Append(" dp=").Append((j.transform.localPosition - j.restP).ToString("0.00"))
                  .Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Poses one study frame. The shown pose snaps when the call is immediate, when it is the
        /// first study, when the action changes, or when time moved backwards by more than a tiny
        /// tolerance. gait is distance covered over stride length: seconds 2, speed 3, stride 1.05
        /// and bodyScale 1 give 2 x 3 / 1.05 x 2 x pi, about 35.9 radians. Unlike live sampling
        /// this uses stride x bodyScale, without the transform scale or the humanoid cycle
        /// distance.
        /// </summary>
        public void Study(MobStudyAction action, float seconds, float phase01, float speed, bool immediate = true)
        {
            grounding?.FreshSample();
            studyMode = true;
            applied = false;
            if (immediate || !studyActionReady || studyAction != action || seconds < studySeconds - .0001f) shownReady = false;
            studyAction = action;
            studySeconds = seconds;
            studyActionReady = true;
            clock = Mathf.Max(0, seconds);
            delta = immediate ? .016666668f : Mathf.Clamp(Time.unscaledDeltaTime, 0, .05f);
            // Speed relative to the definition's speed, clamped to 0..1; the definition speed is
            // floored at 0.1.
            move = Mathf.Clamp01(Mathf.Max(0, speed) / Mathf.Max(.1f, enemy.def.speed));
            acceleration = 0;
            gait = clock * Mathf.Max(0, speed) / Mathf.Max(.2f, stride * bodyScale) * Mathf.PI * 2;
            hit = action == MobStudyAction.Hit ? Mathf.Sin(Mathf.Clamp01(phase01) * Mathf.PI) : 0;
            StudyPhase(action, phase01, out var phase, out var progress);
            // Read before LastPhase is overwritten; the first contact frame of a scrub snaps to
            // the strike instead of easing into it.
            bool contactBegan = phase == MobMotionPhase.Contact && LastPhase != MobMotionPhase.Contact;
            LastPhase = phase;
            phaseProgress = progress;
            // Any non-death phase ends the grounding helper's death correction.
            if (LastPhase != MobMotionPhase.Death) grounding?.EndDeath();
            if (PreservesOriginalMotion)
            {
                // Preserved families keep their own motors; only the rider
                // details and the death grounding are posed here.
                PosePreservedFamilyDetails();
                if (LastPhase == MobMotionPhase.Death) GroundDeathPose();
            }
            else
                CaptureAndApply(immediate || contactBegan, false);
        }

        /// <summary>The phase and progress a study action reads as at a given
        /// fraction of its length.</summary>
        public static void StudyPhase(MobStudyAction action, float phase01, out MobMotionPhase phase, out float progress)
        {
            // Attack splits its length into windup up to 0.55, contact to 0.66 and recovery for
            // the rest. phase01 0.6, for example, is Contact at (0.6 - 0.55) / 0.11 = 0.45. Other
            // actions keep the clamped fraction as their progress; Walk and Run read as Travel.
            float knot = Mathf.Clamp01(phase01);
            progress = knot;
            if (action == MobStudyAction.Attack)
            {
                if (knot < .55f)
                {
                    phase = MobMotionPhase.Windup;
                    progress = knot / .55f;
                }
                else if (knot < .66f)
                {
                    phase = MobMotionPhase.Contact;
                    progress = (knot - .55f) / .11f;
                }
                else { phase = MobMotionPhase.Recovery; progress = (knot - .66f) / .34f; }
            }
            else phase = action == MobStudyAction.Death ? MobMotionPhase.Death :
                action == MobStudyAction.Hit ? MobMotionPhase.Hit :
                (action == MobStudyAction.Walk || action == MobStudyAction.Run) ? MobMotionPhase.Travel :
                MobMotionPhase.Idle;
        }

        /// <summary>
        /// Wrists and grounding are always restored. Joints get their captured base back only when
        /// an adapter pose is applied, which makes a second call do nothing to them.
        /// </summary>
        internal void RestoreBase()
        {
            RestoreWrists();
            grounding?.Restore();
            if (PreservesOriginalMotion || !applied || joints == null) return;
            for (int i = 0; i < joints.Length; i++)
            {
                Joint j = joints[i];
                if (!j.transform) continue;
                j.transform.localPosition = j.baseP;
                j.transform.localRotation = j.baseQ;
                j.transform.localScale = j.baseS;
            }
            applied = false;
        }

        // The adapter's leg cycle brings its own footfalls, so the rig's step
        // callback is taken over here and handed back in OnDisable.
        internal void CaptureFootstepCallback()
        {
            // Only for non-preserved live humanoids that have a step callback; the rig's callback
            // is cleared so footfalls are not reported twice.
            if (PreservesOriginalMotion || studyMode || !human || human.onStep == null) return;
            footstep = human.onStep;
            human.onStep = null;
        }

        void OnDisable()
        {
            RestoreBase();
            // The callback is handed back only if nothing else has been set on the rig in the
            // meantime.
            if (human && human.onStep == null && footstep != null) human.onStep = footstep;
            footstepsContinuous = false;
        }

        /// <summary>
        /// DefaultExecutionOrder(100) makes this LateUpdate run after scripts with the default
        /// order, so the pose read as base already holds their work for the frame. Study-mode mobs
        /// are skipped because Study drives them.
        /// </summary>
        void LateUpdate()
        {
            if (studyMode || !enemy || joints == null) return;
            long t = 0;
            try
            {
                LiveSample();
            }
            finally { QaProf.Add(QaProf.S.MobMotion, t); }
        }

        void LiveSample()
        {
            // Remote mobs advance on unscaled time, matching RemoteSpeed's unscaled measure.
            delta = Mathf.Clamp(remoteMotion ? Time.unscaledDeltaTime : Time.deltaTime, 0, .05f);
            clock += delta;
            Vector3 pos = enemy.Pos;
            // Planted attacks, unless the soul mode is Vessel, as well as death, stun and remote
            // hits, all report zero travel so the legs stop.
            bool stoppedVisual = (!Worn && (LastPhase == MobMotionPhase.Windup || LastPhase == MobMotionPhase.Contact)) ||
                LastPhase == MobMotionPhase.Death || enemy.Stunned ||
                (remoteMotion && LastPhase == MobMotionPhase.Hit);
            // The value is a rate, multiplied by delta below. Remote mobs use RemoteSpeed; local
            // ones use the shared locomotion estimate from position change and velocity.
            float distance = !travelReady || stoppedVisual ? 0 : remoteMotion ? RemoteSpeed(pos) :
                MotionPresentation.LocomotionSpeed(previousPosition, pos, enemy.Velocity, Time.deltaTime, false);
            previousPosition = pos;
            travelReady = true;
            // A speed of 3 against an enemy speed of 4 gives a target of 0.75.
            float target = Mathf.Clamp01(distance / Mathf.Max(.1f, enemy.speed));
            // move falls at 14 per second and rises at 7, so stopping settles in about 0.07
            // seconds while starting from rest takes about 0.14.
            move = Mathf.MoveTowards(move, target, delta * (target < move ? 14 : 7));
            // Scaled rate of change of move, low-pass filtered; at 60 fps each frame moves about
            // 18 percent of the way toward the new value.
            acceleration = Mathf.Lerp(acceleration, Mathf.Clamp((move - previousMove) / Mathf.Max(.001f, delta) * .12f, -1, 1), 1 - Mathf.Exp(-delta * 12));
            previousMove = move;
            // Humanoids advance by their leg cycle distance and LegShape period, so feet neither
            // slide nor skate; everyone else advances by stride x StrideScale.
            if (human && LegShape(out float stance, out float amp, out _, out float period))
                gait += distance * delta / LegCycleDistance(stance, amp) * Mathf.PI * 2 * period;
            else gait += distance * delta / Mathf.Max(.2f, stride * StrideScale) * Mathf.PI * 2;
            // Only Idle and Travel are re-derived here from this frame's move; attack, hit and
            // death phases stay as SyncRuntime set them.
            if (LastPhase == MobMotionPhase.Idle || LastPhase == MobMotionPhase.Travel)
                LastPhase = move > .015f ? MobMotionPhase.Travel : MobMotionPhase.Idle;
            if (LastPhase != MobMotionPhase.Death) grounding?.EndDeath();
            if (PreservesOriginalMotion)
            {
                PosePreservedFamilyDetails();
                if (LastPhase == MobMotionPhase.Death) GroundDeathPose();
                return;
            }
            // Squared distance to the player; with no player it is 0, which counts as near.
            float distance2 = Player.I ? (Player.I.Pos - pos).sqrMagnitude : 0;
            // Beyond 65 units nothing is posed and the shown pose is invalidated, so the next near
            // sample snaps instead of blending from stale values.
            if (distance2 > 4225f)
            {
                shownReady = false;
                footstepsContinuous = false;
                return;
            }
            // Skipped when both the body and the head renderer went unseen, once the grace period
            // has passed.
            if (Time.unscaledTime > visibilityGrace &&
                visibleBody && !visibleBody.isVisible &&
                (!visibleHead || !visibleHead.isVisible))
            {
                shownReady = false;
                footstepsContinuous = false;
                return;
            }
            // Beyond 30 units sampling is coarse, except during death, whose fall is always
            // sampled at full rate.
            bool coarse = distance2 > 900f &&
                LastPhase != MobMotionPhase.Death;
            if (coarse) footstepsContinuous = false;
            // Coarse samples are spaced 0.05 seconds of game time apart.
            if (coarse && Time.time < nextSample)
            {
                // Between coarse samples the last presented pose is held.
                HoldShownPose();
                return;
            }
            if (coarse)
                nextSample = Time.time + .05f;
            CaptureAndApply(false, coarse);
            // Footfalls are only armed after a full-rate sample.
            if (!coarse)
                footstepsContinuous = true;
        }

        /// <summary>
        /// Returns 0 when the horizontal drawn movement runs against the shown velocity while that
        /// velocity exceeds 0.2 units per second, so the legs do not walk backward during a
        /// correction; otherwise the drawn speed is used.
        /// </summary>
        float RemoteSpeed(Vector3 now)
        {
            Vector3 shown = enemy.ShownVelocity; shown.y = 0;
            Vector3 delta = now - previousPosition; delta.y = 0;
            if (shown.sqrMagnitude > .04f && Vector3.Dot(delta, shown) < 0)
                return 0;
            return MotionPresentation.DrawnSpeed(previousPosition, now,
                Time.unscaledDeltaTime, false);
        }

        /// <summary>
        /// Each joint's incoming pose becomes its new base, so RestoreBase returns what the rig
        /// wrote, and the last final pose is shown again. Without a valid shown pose nothing
        /// happens.
        /// </summary>
        void HoldShownPose()
        {
            if (!shownReady) return;
            for (int i = 0; i < joints.Length; i++)
            {
                Joint j = joints[i];
                if (!j.transform) continue;
                // Take the incoming pose as the new base, then show the last
                // final pose again.
                j.baseP = j.transform.localPosition;
                j.baseQ = j.transform.localRotation;
                j.baseS = j.transform.localScale;
                j.transform.localPosition = j.finalP;
                j.transform.localRotation = j.finalQ;
                j.transform.localScale = j.finalS;
                joints[i] = j;
            }
            applied = true;
        }

        // Preserved families only get their rider details posed; the skeleton
        // pass is not run for them.
        void PosePreservedFamilyDetails()
        {
            // Only the rider details are posed, from the same phase, clock and gait the anatomy
            // rigs get.
            if (riderDetails)
                riderDetails.PoseRiderOnly(new MobAnatomyPose
                {
                    phase = LastPhase, clock = clock, gait = EffectiveAnatomyGait(),
                    move = move, progress = phaseProgress, delta = delta
                });
        }

        /// <summary>
        /// Blend rate: 1 (a snap) when immediate or without a shown pose, otherwise 1 - exp(-delta
        /// x rate), with a rate of 35 for contact or a strong hit and 22 / mass otherwise. At 60
        /// fps with mass 1.25 that is 1 - exp(-0.293), about 0.25 per frame.
        /// </summary>
        void CaptureAndApply(bool immediate, bool coarse)
        {
            if (PreservesOriginalMotion) return;
            float speed = immediate || !shownReady ? 1f :
                1 - Mathf.Exp(-delta * (LastPhase == MobMotionPhase.Contact || hit > .2f ? 35f : 22f / mass));

            // prep rises through the windup, strike is full at contact and fades through recovery,
            // and recovery is a hump across recovery.
            float prep = LastPhase == MobMotionPhase.Windup ? Smooth(phaseProgress) : 0;
            float strike = LastPhase == MobMotionPhase.Contact ? 1 :
                LastPhase == MobMotionPhase.Recovery ? 1 - Smooth(phaseProgress) : 0;
            float recovery = LastPhase == MobMotionPhase.Recovery ?
                Mathf.Sin(phaseProgress * Mathf.PI) : 0;
            // Enhanced curves finish the windup at 85 percent, overshoot at contact through
            // EaseOutBack, and finish recovery at 80 percent.
            if (Enhanced)
            {
                prep = LastPhase == MobMotionPhase.Windup ? Smooth(Mathf.Clamp01(phaseProgress / .85f)) : 0;
                strike = LastPhase == MobMotionPhase.Contact ? EaseOutBack(phaseProgress) :
                    LastPhase == MobMotionPhase.Recovery ? 1 - Smooth(Mathf.Clamp01(phaseProgress / .8f)) : 0;
                recovery = LastPhase == MobMotionPhase.Recovery ? Mathf.Sin(Mathf.Clamp01(phaseProgress / .8f) * Mathf.PI) : 0;
            }
            // Locomotion and idle sway fade out while a strike is wound or thrown, so the attack
            // reads clearly.
            float travel = move * (1 - prep) * (1 - strike);
            float idle = Mathf.Sin(clock * (1.7f + variant * 0.4f)) * (1 - move) * (1 - prep) * (1 - strike);

            for (int i = 0; i < joints.Length; i++)
            {
                Joint j = joints[i];
                if (!j.transform) continue;
                // Whatever pose the joint holds now is this frame's base; shown then eases toward
                // it.
                j.baseP = j.transform.localPosition;
                j.baseQ = j.transform.localRotation;
                j.baseS = j.transform.localScale;

                Vector3 basePos = j.baseP;
                if (spider && j.transform == spider.body && LastPhase != MobMotionPhase.Death)
                {
                    if (immediate || Mathf.Abs(j.baseP.y - j.restP.y) > .0001f)
                        spiderHasSample = true;
                    // Height is remapped around the rig's authored body height: restP.y 1.1,
                    // bodyScale 2 and a base y of 0.6 give 1.1 + 0.05 x 2 = 1.2.
                    basePos.y = spiderHasSample ? j.restP.y + (basePos.y - .55f) * bodyScale : j.restP.y;
                }

                j.shownP = Vector3.Lerp(j.shownP, basePos, speed);
                j.shownQ = Quaternion.Slerp(j.shownQ, j.baseQ, speed);
                j.shownS = Vector3.Lerp(j.shownS, j.baseS, speed);
                j.transform.localPosition = j.shownP;
                j.transform.localRotation = j.shownQ;
                j.transform.localScale = j.shownS;
                // Death replaces the pose outright. Coarse samples skip leg, segment and wing
                // offsets, whose fast cycles would alias at 0.05-second steps.
                if (LastPhase == MobMotionPhase.Death) ApplyDeath(ref j, phaseProgress);
                else if (!coarse || (j.role != Role.Leg && j.role != Role.Segment && j.role != Role.Wing))
                    ApplyFamily(ref j, prep, strike, recovery, travel, idle);
                // The final pose is stored so HoldShownPose can present it again between coarse
                // samples.
                j.finalP = j.transform.localPosition;
                j.finalQ = j.transform.localRotation;
                j.finalS = j.transform.localScale;
                joints[i] = j;
            }

            var pose = new MobAnatomyPose
            {
                phase = LastPhase, clock = clock, gait = EffectiveAnatomyGait(),
                move = move, progress = phaseProgress, delta = delta
            };
            // Wrist rotations from the last frame are undone before the anatomy rigs pose, and
            // DriveWrists then saves fresh values.
            RestoreWrists();
            long ta = 0;
            for (int i = 0; i < anatomy.Length; i++)
                if (anatomy[i]) anatomy[i].Pose(pose);
            QaProf.Add(QaProf.S.Anatomy, ta);

            if (Enhanced && human) DriveWrists(prep, strike);
            if (LastPhase == MobMotionPhase.Death) GroundDeathPose();
            // Death grounding, and the wrist and grip work for these two kinds, move joints after
            // the loop, so final is captured again.
            if (LastPhase == MobMotionPhase.Death ||
                enemy.kind == EnemyKind.GoblinArcher || enemy.kind == EnemyKind.Corsair)
            {
                // Recapture after grounding and the actuators have moved the joints.
                for (int i = 0; i < joints.Length; i++)
                {
                    Joint j = joints[i];
                    if (!j.transform) continue;
                    j.finalP = j.transform.localPosition;
                    j.finalQ = j.transform.localRotation;
                    j.finalS = j.transform.localScale;
                    joints[i] = j;
                }
            }
            shownReady = true;
            applied = true;
        }

        /// <summary>
        /// Builds an absolute pose from rest, ignoring the base. fall runs over the first 38
        /// percent, settle from 25 to 85 percent, and the twitch is a hump over the last 22 percent
        /// that fades with progress. At progress 0.5, fall is 1, settle is about 0.38 and the
        /// twitch is 0.
        /// </summary>
        void ApplyDeath(ref Joint j, float progress)
        {
            float clamped = Mathf.Clamp01(progress);
            float fall = Smooth(Mathf.Clamp01(clamped / .38f));
            float settle = Smooth(Mathf.Clamp01((clamped - .25f) / .6f));
            float twitch = Mathf.Sin(Mathf.Clamp01((clamped - .78f) / .22f) * Mathf.PI) * (1 - clamped);
            Vector3 p = j.restP;
            Vector3 e = Vector3.zero;
            Vector3 scale = j.restS;
            float side = j.side;
            if (human)
            {
                bool heavy = family == FamilyId.Heavy;
                bool caster = family == FamilyId.Caster || family == FamilyId.Hover;
                // Heavies topple forward, casters and hoverers the other way; the kind switch
                // below then overrides rotation and spill for these kinds and clears the caster
                // flag.
                float rotation = heavy ? 86 : caster ? -84 : 82;
                float spill = heavy ? 10 : -20;
                switch (enemy.kind)
                {
                    case EnemyKind.Wraith:
                        rotation = 80;
                        spill = -14;
                        caster = false;
                        break;
                    case EnemyKind.Banshee:
                        rotation = 84;
                        spill = 12;
                        caster = false;
                        break;
                    case EnemyKind.AstralSeer:
                        rotation = 78;
                        spill = -18;
                        caster = false;
                        break;
                    case EnemyKind.SandWraith:
                        rotation = 82;
                        spill = 14;
                        caster = false;
                        break;
                    case EnemyKind.Puppeteer:
                        rotation = 86;
                        spill = -8;
                        caster = false;
                        break;
                }
                // The whole rig rolls by rotation and spill as it settles, lifted slightly so the
                // rotated body stays clear of the ground.
                if (j.role == Role.Root)
                {
                    e = new Vector3(rotation * settle, 0, spill * settle);
                    p.y += .14f * bodyScale * settle;
                }
                if (j.role == Role.Hips)
                {
                    p.y -= .18f * bodyScale * fall * (1 - .5f * settle);
                    e.y = (heavy ? 8 : -15) * fall;
                }
                if (j.role == Role.Torso)
                    e = new Vector3(18 * fall - 12 * settle + 8 * twitch, (heavy ? 8 : 18) * settle, side * 5 * settle);
                if (j.role == Role.Head)
                    e = new Vector3(22 * fall - 9 * settle, -12f * settle, 6f * settle);
                if (j.role == Role.Leg)
                {
                    float backward = (heavy ? 52 : 65) * (side < 0 ? 1 : .72f);
                    float forward = caster ? -28 : heavy ? 25 : 35;
                    e = new Vector3(backward * fall + (forward - backward) * settle, side * 9 * settle, side * 7 * settle);
                }
                if (j.role == Role.Arm)
                {
                    // Chosen so the arm ends near flat on the ground: a non-caster at rotation 82
                    // gets 90 - 82 - 6 = 2 degrees, plus 8 on the left.
                    float settled = (caster ? -90 : 90) - rotation - 6f + (side < 0 ? 8 : 0);
                    e = new Vector3(-55 * fall + (settled + 55) * settle, side * 25 * fall, side * (12 * fall + 18 * settle));
                }
                if (j.role == Role.Tail)
                    e = new Vector3(35 * settle + 10 * twitch, 0, 12 * settle);
            }
            else
            {
                // Per-kind tweaks inside the family cases: drakes, sand sharks, salamanders and
                // boars roll by different amounts.
                bool drake = enemy.kind == EnemyKind.DrakeRider || enemy.kind == EnemyKind.EmberWhelp;
                bool sand = enemy.kind == EnemyKind.SandShark;
                bool salamander = enemy.kind == EnemyKind.Salamander;
                bool boar = enemy.kind == EnemyKind.Boar;
                switch (family)
                {
                    case FamilyId.Wolf:
                        if (j.role == Role.Root) { e.z = (drake ? 57 : sand ? 24 : salamander ? 18 : boar ? 42 : 68) * settle; p.y += .12f * bodyScale * settle; }
                        if (j.role == Role.Body) { p.y -= (drake ? .22f : .13f) * bodyScale * fall; e.x = 12 * fall - 10 * settle; }
                        // The first two legs kick forward by 72 degrees and the rest fold back by
                        // 48.
                        if (j.role == Role.Leg) e = new Vector3((j.ordinal < 2 ? 72 : -48) * fall, side * 12 * settle, side * 24 * settle);
                        if (j.role == Role.Head) e = new Vector3(26 * fall - 12 * settle, -16f * settle, 8f * twitch);
                        if (j.role == Role.Tail) e = new Vector3(30 * fall, -40 * settle, 0);
                        break;
                    case FamilyId.Spider:
                        bool springing = enemy.kind == EnemyKind.Blastcap || enemy.kind == EnemyKind.SporeStrider;
                        // Spiders flip fully onto their backs, except the springing kinds and the
                        // scarab, which tip onto their side at 90 degrees.
                        if (j.role == Role.Root) { e.z = (springing || enemy.kind == EnemyKind.GildedScarab ? 90 : 180) * settle; p.y += .035f * bodyScale * settle; }
                        if (j.role == Role.Body) { p.y -= .12f * bodyScale * fall; e = new Vector3(4 * fall * (1 - settle), 9 * settle, 0); }
                        if (j.role == Role.Leg) e = new Vector3(18 * fall + (j.ordinal % 4) * 3 * settle, 0, -side * (24 * fall + 12f * settle));
                        break;
                    case FamilyId.Serpent:
                        if (j.role == Role.Root) e = new Vector3(90 * settle, 0, -15f * settle);
                        if (j.role == Role.Segment) e = new Vector3(9 * fall * (1 - settle), 0, Mathf.Sin(j.ordinal * .9f) * 13f * settle);
                        if (j.role == Role.Head) e = new Vector3(25 * fall * (1 - settle) - 90 * settle, 9 * settle, 0);
                        break;
                    case FamilyId.Hopper:
                        if (j.role == Role.Body) { scale = Vector3.Scale(scale, new Vector3(1 + .55f * settle, 1 - .72f * settle, 1 + .32f * settle)); e.z = 12 * fall - 8 * settle; }
                        break;
                    case FamilyId.Wisp:
                        if (j.role == Role.Body)
                        {
                            p.y -= .9f * bodyScale * settle;
                            e = new Vector3(90 * settle + 20 * fall * (1 - settle), 18 * settle, 0);
                            scale *= 1 - .6f * settle;
                        }
                        break;
                    case FamilyId.Bird:
                    case FamilyId.Moth:
                        float soar = enemy.kind == EnemyKind.ThunderHarpy || enemy.kind == EnemyKind.CarrionRoc ? 70 : 90;
                        if (j.role == Role.Root) e = new Vector3(12 * fall * (1 - settle), 0, soar * settle);
                        if (j.role == Role.Body)
                        {
                            // A container root only sinks, while the inner body only pitches.
                            if (j.containerRoot) p.y -= .95f * bodyScale * settle;
                            else e.x = 18 * fall * (1 - settle);
                        }
                        if (j.role == Role.Wing) e = new Vector3(0, -side * 45 * fall, side * 62 * settle);
                        if (j.role == Role.Leg) e.x = 65 * fall;
                        if (j.role == Role.Head) e.x = 30 * settle;
                        if (j.role == Role.Tail) e.x = -35 * settle;
                        break;
                    case FamilyId.Treant:
                        if (j.role == Role.Root) e = new Vector3(64 * settle, 0, -8f * settle);
                        if (j.role == Role.Torso) e = new Vector3(8 * fall * (1 - settle), 9 * settle, 0);
                        if (j.role == Role.Arm) e = new Vector3(-35 * fall + 55 * settle, side * 15 * settle, side * 22 * settle);
                        if (j.role == Role.Leg) e.x = 28 * fall;
                        if (j.role == Role.Tail) e = new Vector3(-24 * settle + 8 * twitch, 12 * settle, 0);
                        break;
                    case FamilyId.Golem:
                        if (j.role == Role.Torso) { p.y = Mathf.Lerp(j.restP.y, j.restP.y / 1.7f * .45f, settle); e = new Vector3(28 * fall, -24 * settle, 18 * settle); }
                        if (j.role == Role.Arm) { float hy = j.restP.y / 1.45f; p = Vector3.Lerp(j.restP, new Vector3(side * 1.25f, .3f, side < 0 ? .3f : .55f) * hy, settle); e = new Vector3(35f * settle, side * 24 * settle, side * 30 * settle); }
                        if (j.role == Role.Head) { float hy = j.restP.y / 2.75f; p = Vector3.Lerp(j.restP, new Vector3(1.05f, .3f, .65f) * hy, settle); e.x = 32 * fall; }
                        if (j.role == Role.Body && !j.containerRoot) scale *= 1 - .25f * settle;
                        break;
                    case FamilyId.Eye:
                    case FamilyId.Mask:
                        if (j.role == Role.Body)
                            p.y -= 1.2f * bodyScale * settle;
                        if (j.role == Role.Head) e = new Vector3(-25 * fall, 30 * settle, 52 * settle);
                        if (j.role == Role.Segment)
                        {
                            // Every 5th segment for Eye, or every 6th for Mask, moves with the
                            // main tip. For Eye, integer division gives each group its own yaw, so
                            // ordinal 5 turns 60 degrees x settle and ordinal 10 turns 120.
                            int petals = family == FamilyId.Eye ? 5 : 6, k = j.ordinal % petals;
                            e = family == FamilyId.Eye
                                ? new Vector3((k == 0 ? -90 : -3) * settle, k == 0 ? j.ordinal / petals * 60 * settle : 0, 0)
                                : new Vector3((k == 0 ? 45 : 0) * settle, 0, 0);
                        }
                        break;
                    case FamilyId.Crystal:
                        if (j.role == Role.Body && !j.containerRoot) { p.y -= .7f * bodyScale * fall; e.z = 18 * settle; }
                        if (j.role == Role.Leg) e = new Vector3(-25 * fall, 0, -side * 12 * settle);
                        break;
                }
            }
            j.transform.localPosition = p;
            j.transform.localRotation = j.restQ * Quaternion.Euler(e);
            j.transform.localScale = scale;
            // Dead legs lose footfall tracking, so walking again after a revival cannot fire a
            // step at once.
            j.footPhaseReady = false;
        }

        void GroundDeathPose()
        {
            // A correction after the complete death pose; no anatomy writer
            // runs after this point.
            grounding?.Apply(phaseProgress, studyMode, StudyFloorY);
        }

        /// <summary>
        /// Bird and moth container roots are left as smoothed. Humanoid legs walk through TravelLeg
        /// while idle, travelling, or moving in Vessel mode. Enhanced non-archer humans in an
        /// attack with no rig pose active use the keyed strike. Everything else gets per-family
        /// offsets applied relative to the smoothed base.
        /// </summary>
        void ApplyFamily(ref Joint j, float prep, float strike, float recovery, float travel, float idle)
        {
            if (j.containerRoot && (family == FamilyId.Bird || family == FamilyId.Moth)) return;
            bool worn = Worn;
            if (human && j.role == Role.Leg && (LastPhase == MobMotionPhase.Travel ||
                LastPhase == MobMotionPhase.Idle ||
                (worn && move > .15f)))
            {
                TravelLeg(ref j, worn ? move : travel);
                return;
            }
            if (Enhanced && human && family != FamilyId.Archer && prep + strike > .001f && human.CurrentPose == Pose.None)
            {
                if (j.role == Role.Arm || j.role == Role.Torso || j.role == Role.Hips || j.role == Role.Head || j.role == Role.Leg)
                { EnhancedHumanStrike(ref j, prep, strike, recovery); return; }
            }
            // Humans use the gait divided by their period, which matches the leg cycle of
            // TravelLeg.
            float g = human ? EffectiveAnatomyGait() : gait;
            float side = j.side;
            // c swings -1..1 once per cycle and u is the bounce, peaking twice per cycle.
            float c = Mathf.Sin(g), u = Mathf.Abs(Mathf.Cos(g));
            Vector3 e = Vector3.zero;
            Vector3 extremity = Vector3.zero;
            switch (family)
            {
                case FamilyId.Heavy:
                    if (j.role == Role.Hips) { extremity.y = .035f * (1 - u) * travel * mass; e.z = c * 4 * travel; }
                    if (j.role == Role.Torso) { extremity.y = -.045f * prep; e = new Vector3(-14 * prep + 24 * strike + recovery * 5 + travel * 5 + acceleration * 6, -18 * prep + 28 * strike, idle * 1.8f - c * 3 * travel); }
                    if (j.role == Role.Arm) e = new Vector3(-105 * prep + 35 * strike + side * c * 10 * travel, side * (-10 * prep + 18 * strike), -side * 11 * prep);
                    if (j.role == Role.Head) e.x = 10 * prep - 16 * strike - travel * 3;
                    if (j.role == Role.Leg) { e.x = -side * c * 7 * travel; extremity.y = Mathf.Max(0, side * c) * .035f * travel; }
                    break;
                case FamilyId.Scout:
                    if (j.role == Role.Hips) e.y = -c * 5 * travel + 14 * prep - 18 * strike;
                    if (j.role == Role.Torso) { extremity.y = -.04f * prep; e = new Vector3(6 * travel + acceleration * 7 - 10 * prep + 18 * strike, 24 * prep - 35 * strike, side * recovery * 4); }
                    if (j.role == Role.Arm) e = new Vector3(side < 0 ? -30 * prep - 18 * strike : -75 * prep + 40 * strike, side * (32 * prep - 48 * strike), side * -10 * prep);
                    if (j.role == Role.Leg) { e.x = -side * c * 10 * travel; extremity.y = Mathf.Max(0, side * c) * .04f * travel; }
                    if (j.role == Role.Head) e.y = -10 * prep + 14 * strike;
                    break;
                case FamilyId.Archer:
                    if (j.role == Role.Torso) { extremity.y = -.015f * prep; e = new Vector3(-3 * prep + 9 * strike + acceleration * 4, -19 * prep + 14 * strike, -c * 2 * travel); }
                    if (j.role == Role.Arm) e = new Vector3(side < 0 ? -10 * prep + 13 * strike : -6 * prep + 24 * strike, side < 0 ? -8 * prep : 18 * prep - 26 * strike, 0);
                    if (j.role == Role.Head) e.y = 13 * prep - 8 * strike;
                    break;
                case FamilyId.Caster:
                case FamilyId.Hover:
                    if (j.role == Role.Torso) { e = new Vector3(-8 * prep + 13 * strike, idle * 3, Mathf.Sin(clock * 1.3f) * 2); extremity.y = .035f * prep; }
                    if (j.role == Role.Arm) e = new Vector3(-95 * prep - 55 * strike + idle * 3, side * (25 * prep - 16 * strike), side * (-15 * prep + 8 * strike));
                    if (j.role == Role.Head) e = new Vector3(6 * prep - 8 * strike, Mathf.Sin(clock * .7f) * 6 * (1 - move), 0);
                    if (j.role == Role.Hips && family == FamilyId.Hover) extremity.y = Mathf.Sin(clock * (2.1f + variant)) * .04f + .08f * prep - .05f * strike;
                    break;
                case FamilyId.Trickster:
                    if (j.role == Role.Hips) { extremity.y = u * .055f * travel; e.z = c * 7 * travel; }
                    if (j.role == Role.Torso) { extremity.y = -.045f * prep; e = new Vector3(14 * travel - 17 * prep + 25 * strike, 8 * idle, -c * 8 * travel); }
                    if (j.role == Role.Arm) e = new Vector3(-side * c * 17 * travel - 25 * prep + 16 * strike, 0, side * 12 * travel);
                    if (j.role == Role.Head) e.z = c * 5 * travel + idle * 3;
                    break;
                case FamilyId.Wolf:
                    { float weightedTravel = worn ? move : travel;
                      if (!SpeciesTravel(ref j, prep, strike, weightedTravel, idle))
                          DefaultQuadruped(ref j, prep, strike, weightedTravel, idle); }
                    return;
                case FamilyId.Spider:
                    // Alternating leg pairs.
                    if (j.role == Role.Body) { extremity.y = .035f * strike; e = new Vector3(-11 * prep + 18 * strike, Mathf.Sin(gait * .5f) * 4 * travel, c * 2 * travel); }
                    if (j.role == Role.Leg)
                    {
                        float leg = gait + (j.ordinal % 2) * Mathf.PI + (j.ordinal % 4) * .18f;
                        e = new Vector3(-Mathf.Max(0, Mathf.Cos(leg)) * 12 * travel - (j.ordinal % 4 == 0 ? 15 * prep - 28 * strike : -5 * prep), 0, Mathf.Sin(leg) * 8 * travel);
                        extremity.y = Mathf.Max(0, Mathf.Cos(leg)) * .025f * travel;
                    }
                    break;
                case FamilyId.Serpent:
                    if (j.role == Role.Segment) e = new Vector3(-prep * (4f + j.ordinal * .7f) + strike * (8f - j.ordinal * .6f), 0, Mathf.Sin(clock * 2.7f - j.ordinal * .8f) * 4 * (1 - prep));
                    if (j.role == Role.Head) { e.x = -18 * prep + 27 * strike; extremity.z = .07f * strike; }
                    break;
                case FamilyId.Hopper:
                    if (j.role == Role.Body)
                    {
                        float squash = prep * .16f - strike * .12f + recovery * .07f;
                        j.transform.localScale = Vector3.Scale(j.transform.localScale, new Vector3(1 + squash * .5f, 1 - squash, 1 + squash * .5f));
                        e.z = idle * 3; extremity.y = .04f * strike;
                    }
                    break;
                case FamilyId.Wisp:
                    if (j.role == Role.Body)
                    {
                        e = new Vector3(0, prep * 35 - strike * 55, idle * 7);
                        extremity.y = .12f * prep - .1f * strike;
                    }
                    break;
                case FamilyId.Bird:
                    if (j.role == Role.Body) e = new Vector3(-14 * prep + 24 * strike, 0, Mathf.Sin(gait * .5f) * 5 * travel);
                    if (j.role == Role.Wing) e.z = -side * (16 * prep - 25 * strike + Mathf.Sin(clock * (6 / mass) + .5f) * 7 * (1 - move));
                    if (j.role == Role.Leg) e.x = 20 * prep - 28 * strike;
                    if (j.role == Role.Head) e.x = 8 * prep - 14 * strike;
                    if (j.role == Role.Tail) e.x = -10 * prep + 15 * strike;
                    break;
                case FamilyId.Treant:
                    if (j.role == Role.Torso) e = new Vector3(-9 * prep + 16 * strike, -8 * prep + 12 * strike, c * 3 * travel);
                    if (j.role == Role.Arm) e = new Vector3(-28 * prep + 35 * strike, side * 12 * prep, side * -8 * prep);
                    if (j.role == Role.Leg) extremity.y = Mathf.Max(0, Mathf.Sin(gait + j.ordinal * 2.094f)) * .055f * travel;
                    if (j.role == Role.Tail) e.z = Mathf.Sin(clock * 1.4f - .6f) * 3 + recovery * 5;
                    break;
                case FamilyId.Golem:
                    if (j.role == Role.Torso) { e = new Vector3(-9 * prep + 16 * strike, -8 * prep + 14 * strike, 0); extremity.y = .05f * prep - .07f * strike; }
                    if (j.role == Role.Arm) { extremity = new Vector3(side * .08f * prep, .17f * prep - .14f * strike, -.13f * prep + .25f * strike); e.x = -24 * prep + 40 * strike; }
                    if (j.role == Role.Head) e.x = 7 * prep - 10 * strike;
                    break;
                case FamilyId.Eye:
                    if (j.role == Role.Head) { extremity.z = -.08f * prep + .14f * strike; e.y = idle * 8; }
                    if (j.role == Role.Segment) e = new Vector3(Mathf.Sin(clock * 3.3f - j.ordinal * .7f) * 5 - 8 * prep + 11 * strike, 0, 0);
                    break;
                case FamilyId.Crystal:
                    if (j.role == Role.Body) { e.y = -14 * prep + 24 * strike; extremity.y = -.08f * prep + .04f * strike; }
                    if (j.role == Role.Leg) e.x = Mathf.Sin(gait + j.ordinal * Mathf.PI * .5f) * 9 * travel - 9 * prep + 12 * strike;
                    break;
                case FamilyId.Moth:
                    if (j.role == Role.Wing) e.z = -side * (Mathf.Sin(clock * 9 + .65f) * 9 + 15 * prep - 22 * strike);
                    if (j.role == Role.Body) { e.x = -12 * prep + 18 * strike; extremity.y = .05f * prep; }
                    break;
                case FamilyId.Mask:
                    if (j.role == Role.Head) e = new Vector3(-12 * prep + 22 * strike, idle * 6, idle * 4);
                    if (j.role == Role.Segment) e.x = Mathf.Sin(clock * 2.8f - j.ordinal * .6f) * 5 + prep * 8 - strike * 15;
                    break;
            }

            // Enhanced mobs get the shared flinch and idle life; others get only a backward pitch
            // of 8 degrees per unit of hit on the core parts.
            if (Enhanced) EnhancedLife(j, ref e, ref extremity);
            else if (hit > 0 && (j.role == Role.Torso || j.role == Role.Body || j.role == Role.Head))
                e.x -= hit * 8;
            // Translation offsets are authored for a model of bodyScale 1.
            j.transform.localPosition += extremity * bodyScale;
            // During a humanoid attack, arms and torso blend toward rest x e instead of adding to
            // the base, with weight prep x 2 + strike: prep 0.3 alone gives 0.6.
            bool inPlace = human && family != FamilyId.Archer && (j.role == Role.Arm || j.role == Role.Torso) &&
                prep + strike > 0;
            j.transform.localRotation = inPlace
                ? Quaternion.Slerp(j.transform.localRotation, j.restQ * Quaternion.Euler(e),
                    Mathf.Clamp01(prep * 2f + strike))
                : j.transform.localRotation * Quaternion.Euler(e);
        }

        /// <summary>
        /// Eased 0..1 curve that overshoots to about 1.09 near x 0.59 and settles back to exactly 1
        /// at x 1.
        /// </summary>
        static float EaseOutBack(float x) { x = Mathf.Clamp01(x) - 1; return 1 + 2.6f * x * x * x + 1.6f * x * x; }

        /// <summary>
        /// Only true when the off-hand object is named dagger2.
        /// </summary>
        bool DualWield => human.offhand && human.offhand.name == "dagger2";
        /// <summary>
        /// Precedence: GoblinBomber throws, casters and hoverers cast, shield plus Lunge archetype
        /// bashes, staff plus Lunge thrusts, and then the weapon decides. With no listed weapon,
        /// Heavy chops overhead and the rest stab.
        /// </summary>
        StrikeStyle HumanStrikeStyle()
        {
            if (enemy.kind == EnemyKind.GoblinBomber) return StrikeStyle.Throw;
            if (family == FamilyId.Caster || family == FamilyId.Hover) return StrikeStyle.Cast;
            if (human.offhand && human.offhand.name == "shield" && enemy.def.arch == Archetype.Lunge)
                return StrikeStyle.Bash;
            if (human.Weapon == WeaponKind.Staff && enemy.def.arch == Archetype.Lunge) return StrikeStyle.Spear;
            switch (human.Weapon)
            {
                case WeaponKind.Sword: return StrikeStyle.Sweep;
                case WeaponKind.Dagger: return StrikeStyle.Stab;
                case WeaponKind.Staff: case WeaponKind.Club: return StrikeStyle.Overhead;
            }
            return family == FamilyId.Heavy ? StrikeStyle.Overhead : StrikeStyle.Stab;
        }

        // Wind-up (top) and impact (hitKey) keys of each body part for a strike style.
        bool StrikeKeys(StrikeStyle style, Role role, bool weaponArm, out Key top, out Key hitKey)
        {
            // axe widens the overhead chop to two hands: with a club, staff or Heavy family the
            // off arm raises too.
            hitKey = top = default;
            bool axe = human.Weapon == WeaponKind.Club || human.Weapon == WeaponKind.Staff ||
                family == FamilyId.Heavy;
            switch (style)
            {
                // Overhead chop: wind high, come down, the off-hand guards.
                case StrikeStyle.Overhead:
                    switch (role)
                    {
                        case Role.Arm:
                            if (weaponArm) { top = new Key(-165, -8, -6); hitKey = new Key(-62, -4, 0); }
                            else if (axe) { top = new Key(-155, 8, 6); hitKey = new Key(-58, 4, 0); }
                            else { top = new Key(-35, 8, 10); hitKey = new Key(15, 0, 10); }
                            return true;
                        case Role.Torso: top = new Key(new Vector3(-14, 10, 0), new Vector3(0, -.02f, -.03f)); hitKey = new Key(new Vector3(14, -6, 0), new Vector3(0, -.04f, .04f)); return true;
                        case Role.Head: top = new Key(-8, 0, 0); hitKey = new Key(-6, 0, 0); return true;
                        case Role.Hips: top = new Key(Vector3.zero, new Vector3(0, -.03f, -.03f)); hitKey = new Key(Vector3.zero, new Vector3(0, -.05f, .04f)); return true;
                    }
                    break;
                // Horizontal cut: the weapon sweeps wide at chest height.
                case StrikeStyle.Sweep:
                    switch (role)
                    {
                        case Role.Arm:
                            if (weaponArm) { top = new Key(-130, 35, -12); hitKey = new Key(-55, -45, -8); }
                            else if (DualWield) { top = new Key(-125, -35, 12); hitKey = new Key(-55, 45, 8); }
                            else { top = new Key(-40, -10, 8); hitKey = new Key(-20, -10, 8); }
                            return true;
                        case Role.Torso: top = new Key(new Vector3(-8, 26, 0), new Vector3(0, -.025f, 0)); hitKey = new Key(new Vector3(12, -26, 0), new Vector3(0, -.02f, .05f)); return true;
                        case Role.Head: top = new Key(0, -10, 0); hitKey = new Key(0, 12, 0); return true;
                        case Role.Hips: top = new Key(0, 12, 0); hitKey = new Key(0, -14, 0); return true;
                    }
                    break;
                // Throw; the off-hand steadies the motion.
                case StrikeStyle.Throw:
                    switch (role)
                    {
                        case Role.Arm:
                            if (weaponArm) { top = new Key(-150, -20, -20); hitKey = new Key(-50, 10, -6); }
                            else { top = new Key(-75, 15, 8); hitKey = new Key(-10, 0, 10); }
                            return true;
                        case Role.Torso: top = new Key(new Vector3(-12, 28, 0), new Vector3(0, -.02f, -.03f)); hitKey = new Key(new Vector3(16, -24, 0), new Vector3(0, -.02f, .05f)); return true;
                        case Role.Head: top = new Key(-4, -20, 0); hitKey = new Key(4, 10, 0); return true;
                        case Role.Hips: top = new Key(0, 12, 0); hitKey = new Key(0, -14, 0); return true;
                    }
                    break;
                // Spear thrust; the free hand counter-levers.
                case StrikeStyle.Spear:
                    switch (role)
                    {
                        case Role.Arm:
                            if (weaponArm) { top = new Key(20, 15, -6); hitKey = new Key(-85, 0, -4); }
                            else
                            {
                                top = new Key(-35, 20, 10); hitKey = new Key(-80, -10, 6);
                            }

                            return true;
                        case Role.Torso: top = new Key(new Vector3(4, 30, 0), new Vector3(0, -.03f, -.04f)); hitKey = new Key(new Vector3(14, -10, 0), new Vector3(0, -.02f, .12f)); return true;
                        case Role.Head: top = new Key(0, -14, 0); hitKey = new Key(0, 6, 0); return true;
                        case Role.Hips: top = new Key(new Vector3(0, 14, 0), new Vector3(0, -.03f, -.03f)); hitKey = new Key(new Vector3(0, -8, 0), new Vector3(0, -.02f, .14f)); return true;
                    }
                    break;
                // Shield bash: the guard hand drives forward.
                case StrikeStyle.Bash:
                    switch (role)
                    {
                        case Role.Arm:
                            if (weaponArm && enemy.kind == EnemyKind.GildedLancer)
                            {
                                top = new Key(-70, 10, -10); hitKey = new Key(-88, 0, -6);
                            }
                            else if (weaponArm) { top = new Key(-25, 0, -14); hitKey = new Key(-10, 0, -14); }
                            else
                            {
                                top = new Key(-70, 30, 10);
                                hitKey = new Key(-88, 8, 4);
                            }

                            return true;
                        case Role.Torso: top = new Key(new Vector3(10, -22, 0), new Vector3(0, -.04f, -.02f)); hitKey = new Key(new Vector3(18, -12, 0), new Vector3(0, -.03f, .08f)); return true;
                        case Role.Head: top = new Key(-8, 18, 0); hitKey = new Key(-10, 10, 0); return true;
                        case Role.Hips: top = new Key(new Vector3(0, -10, 0), new Vector3(0, -.05f, -.03f)); hitKey = new Key(new Vector3(0, -4, 0), new Vector3(0, -.04f, .1f)); return true;
                    }
                    break;
                // Lunge / stab: straight at the target, no swing.
                case StrikeStyle.Stab:
                    switch (role)
                    {
                        case Role.Arm:
                            if (weaponArm) { top = new Key(35, 22, -6); hitKey = new Key(-96, 0, -6); }
                            else if (DualWield) { top = new Key(-60, 25, 14); hitKey = new Key(-80, -10, 8); }
                            else { top = new Key(-45, 14, 12); hitKey = new Key(20, 0, 12); }
                            return true;
                        case Role.Torso: top = new Key(new Vector3(6, 26, 0), new Vector3(0, -.03f, -.03f)); hitKey = new Key(new Vector3(18, -14, 0), new Vector3(0, -.02f, .1f)); return true;
                        case Role.Head: top = new Key(0, -10, 0); hitKey = new Key(0, 8, 0); return true;
                        case Role.Hips: top = new Key(0, 12, 0); hitKey = new Key(new Vector3(0, -14, 0), new Vector3(0, 0, .12f)); return true;
                    }
                    break;
                // Cast posing; a hoverer's hips rise and dip with the cast.
                case StrikeStyle.Cast:
                    switch (role)
                    {
                        case Role.Arm:
                            if (weaponArm) { top = new Key(-150, 10, -8); hitKey = new Key(-85, 0, -8); }
                            else { top = new Key(-75, 30, 6); hitKey = new Key(-100, -10, 6); }
                            return true;
                        case Role.Torso: top = new Key(new Vector3(-12, 6, 0), new Vector3(0, .03f, 0)); hitKey = new Key(new Vector3(14, 0, 0), new Vector3(0, 0, .04f)); return true;
                        case Role.Head: top = new Key(-9, 0, 0); hitKey = new Key(5, 0, 0); return true;
                        case Role.Hips: top = new Key(Vector3.zero, new Vector3(0, family == FamilyId.Hover ? .1f : 0, 0)); hitKey = new Key(Vector3.zero, new Vector3(0, family == FamilyId.Hover ? -.05f : 0, 0)); return true;
                    }
                    break;
            }
            // Legs (staggered steps) or unknown parts: caller keeps the base pose.
            if (role == Role.Leg)
            {
                // Every style breaks out of its switch for legs, which then get a small staggered
                // step: the right leg steps forward and the left back. Other roles return false
                // and keep the base pose.
                top = weaponArm ? new Key(6, 0, 0) : new Key(-8, 0, 0);
                hitKey = weaponArm ? new Key(14, 0, 0) : new Key(-16, 0, 0);
                return true;
            }
            return false;
        }

        // Enhanced humanoid strike: each part blends from rest to its wind-up
        // key, then to its impact key, then back with the recovery.
        void EnhancedHumanStrike(ref Joint j, float prep, float strike, float recovery)
        {
            // The right side holds the weapon. bottom receives the wind-up key and mid the impact
            // key.
            bool weaponArm = j.side > 0;
            if (!StrikeKeys(HumanStrikeStyle(), j.role, weaponArm,
                out var bottom, out var mid)) return;
            Vector3 en, ep;
            if (LastPhase == MobMotionPhase.Windup)
            {
                // After 80 percent of the windup a fast 2.2 degree tremble is added, fainter on
                // non-arm parts.
                float wobble = phaseProgress > .8f ? Mathf.Sin(clock * 48) * 2.2f : 0;
                en = bottom.e * prep + Vector3.right * wobble * (j.role == Role.Arm ? 1 : .4f);
                ep = bottom.p * prep;
            }
            else if (LastPhase == MobMotionPhase.Contact)
            {
                // Unclamped, so the EaseOutBack overshoot of strike carries past the impact key.
                en = Vector3.LerpUnclamped(bottom.e, mid.e, strike);
                ep = Vector3.LerpUnclamped(bottom.p, mid.p, strike);
            }
            else { en = mid.e * strike; ep = mid.p * strike; }
            // Legs keep their own pose; the shared living life is layered on
            // every other part.
            if (j.role != Role.Leg) EnhancedLife(j, ref en, ref ep);
            // Offsets are applied absolutely from rest, not from the base.
            j.transform.localPosition = j.restP + ep * bodyScale;
            j.transform.localRotation = j.restQ * Quaternion.Euler(en);
        }

        // The wrists re-aim the weapon bone during wind-up and contact.
        bool wristMain, wristOff;
        /// <summary>
        /// Rotations saved before DriveWrists turns the weapon; wristMain and wristOff record
        /// whether each needs restoring.
        /// </summary>
        Quaternion wristSavedMain, wristSavedOff;

        /// <summary>
        /// Writes back only what DriveWrists saved, then clears both flags, so repeated calls do
        /// nothing.
        /// </summary>
        void RestoreWrists()
        {
            if (wristMain && human && human.weapon) human.weapon.localRotation = wristSavedMain;
            if (wristOff && human && human.offhand) human.offhand.localRotation = wristSavedOff;
            wristMain = wristOff = false;
        }

        MobWeaponFit wristFit;
        bool wristFitLooked;

        /// <summary>
        /// s is the blend weight: prep during windup, 1 at contact, the fading strike during
        /// recovery. Swords start from a tipped grip, so for them the weapon is rewritten even when
        /// s is 0 and holds the tipped angle between attacks.
        /// </summary>
        void DriveWrists(float prep, float strike)
        {
            // Only under a relaxed melee hand; archers keep their bow grip.
            if (!human.weapon || human.CurrentPose != Pose.None ||
                family == FamilyId.Archer) return;
            float s = LastPhase == MobMotionPhase.Windup ? prep :
                LastPhase == MobMotionPhase.Contact ? 1 :
                LastPhase == MobMotionPhase.Recovery ? strike : 0;
            StrikeStyle style = HumanStrikeStyle();
            bool staff = human.Weapon == WeaponKind.Staff;
            bool sword = human.Weapon == WeaponKind.Sword;
            bool lance = enemy.kind == EnemyKind.GildedLancer;
            bool overheadMay = sword;
            // The lance tips further forward than other weapons.
            Quaternion tipped = lance ? Quaternion.Euler(-80f, 0, 0) : Quaternion.Euler(-58f, 15f, 0);
            if (s <= .001f && !overheadMay) return;
            wristSavedMain = human.weapon.localRotation;
            wristMain = true;
            Quaternion from = overheadMay ? tipped : wristSavedMain;
            Quaternion to;
            // A staff cast aims in world space and converts back to local through the parent's
            // rotation.
            if (style == StrikeStyle.Cast && staff)
            {
                // The staff tip swings from straight up toward forward-and-up
                // as the cast lands.
                float lift = LastPhase == MobMotionPhase.Contact ? Mathf.Clamp01(strike)
                    : LastPhase == MobMotionPhase.Recovery ? strike : 0;
                Transform body = human.transform;
                Vector3 aim = Vector3.Slerp(Vector3.up,
                    (body.forward * .9f + Vector3.up).normalized, lift * .8f);
                Quaternion alignedTilt = Quaternion.FromToRotation(Vector3.up, aim)
                    * Quaternion.LookRotation(body.forward);
                Quaternion parent = human.weapon.parent.rotation;
                to = Quaternion.Inverse(parent) * alignedTilt;
            }
            else if (style == StrikeStyle.Cast || style == StrikeStyle.Throw) to = from;
            else if (style == StrikeStyle.Bash && !lance) to = Quaternion.Euler(-40f, 10f, 0);
            else
            {
                float w = 0;
                if (style == StrikeStyle.Overhead || style == StrikeStyle.Sweep)
                    w = LastPhase == MobMotionPhase.Windup ? -50 * prep :
                        LastPhase == MobMotionPhase.Contact ? Mathf.LerpUnclamped(-50, 15, strike) : 15 * strike;
                // Chops and sweeps swing through w, from -50 at full windup to 15 at impact; a
                // staff is held end over end at 180 degrees.
                to = staff ? Quaternion.Euler(180 + w, 0, 0) : Quaternion.Euler(90 + w, 0, 0);
            }

            human.weapon.localRotation = Quaternion.Slerp(from, to, s);
            // Dual-wielded stab and sweep move the off-hand dagger too, saving its rotation first.
            if (DualWield && human.offhand && s > .001f)
            {
                if (style == StrikeStyle.Stab || style == StrikeStyle.Sweep)
                {
                    float w = style == StrikeStyle.Sweep
                        ? LastPhase == MobMotionPhase.Windup ? -50 * prep :
                            LastPhase == MobMotionPhase.Contact ? Mathf.LerpUnclamped(-50, 15, strike) : 15 * strike : 0;
                    wristSavedOff = human.offhand.localRotation;
                    wristOff = true;
                    human.offhand.localRotation = Quaternion.Slerp(wristSavedOff, Quaternion.Euler(90 + w, 0, 0), s);
                }
            }

            // Re-align the held grips to the driven weapon.
            if (!wristFitLooked)
            {
                wristFit = GetComponent<MobWeaponFit>();
                wristFitLooked = true;
            }
            if (wristFit) wristFit.AlignHeldGripsOnly();
        }

        // Shared living life for enhanced mobs: hit flinch and idle breathing
        // and attention.
        void EnhancedLife(Joint j, ref Vector3 e, ref Vector3 p)
        {
            float att = (1 - move) * (LastPhase == MobMotionPhase.Idle ? 1 : 0);
            float bob = Mathf.Sin(clock * (2f + variant * .5f));
            if (hit > 0)
            {
                float alt = variant > .5f ? 1 : -1;
                if (j.role == Role.Torso || j.role == Role.Body)
                { e.x -= hit * 14; e.y += hit * 10 * alt; e.z += hit * 5 * alt; }
                if (j.role == Role.Head) { e.x -= hit * 12; e.y -= hit * 8 * alt; }
                if (j.role == Role.Arm) e.x += hit * 18;
                if (j.role == Role.Wing && !human) e.z += j.side * hit * 20;
            }
            if (att > 0)
            {
                if (j.role == Role.Torso || (j.role == Role.Body && !j.containerRoot))
                    e.x += bob * 1.6f * att;
                if (j.role == Role.Hips) p.y += bob * .008f * att;
                if (j.role == Role.Head) e.y += Mathf.Sin(clock * .45f + variant * 5) * 10 * att;
                if (j.role == Role.Arm) e.x += Mathf.Sin(clock * 1.1f + j.side) * 2 * att;
            }
        }

        // Beast species keep their own gaits instead of the generic quadruped.
        bool SpeciesTravel(ref Joint j, float prep, float strike, float travel, float idle)
        {
            switch (enemy.kind)
            {
                case EnemyKind.Boar: case EnemyKind.Salamander: case EnemyKind.SandShark: case EnemyKind.DrakeRider:
                    Vector3 e = Vector3.zero, root = j.restP;
                    float side = j.side;
                    if (enemy.kind == EnemyKind.Boar)
                    {
                        float g = EffectiveAnatomyGait();
                        if (j.role == Role.Body)
                        {
                            e = new Vector3(-4 * travel + 10 * prep - 14 * strike, 0, Mathf.Sin(g) * 2 * travel);
                            root.y += .012f * (1 + Mathf.Cos(g * 2)) * travel * bodyScale;
                        }
                        if (j.role == Role.Head) e = new Vector3(9 * travel + idle * 5 + 18 * prep - 12 * strike, idle * 3, 0);
                        if (j.role == Role.Leg)
                        {
                            e.x = QuadrupedAngle(enemy.kind, g, move, j.ordinal, 24) * travel + (j.ordinal < 2 ? -14 : 8) * prep;
                            root.y += QuadrupedSwing(enemy.kind, g, move, j.ordinal) * .025f * travel * bodyScale;
                        }
                        if (j.role == Role.Tail) e = new Vector3(15 * prep, Mathf.Sin(clock * 2f) * 8f, 0);
                    }
                    else if (enemy.kind == EnemyKind.Salamander)
                    {
                        float g = EffectiveAnatomyGait();
                        if (j.role == Role.Body)
                        {
                            e = new Vector3(2 * travel - 8 * prep + 12 * strike, Mathf.Sin(g) * 7 * travel, Mathf.Sin(g) * 2 * travel);
                            root.y += .008f * (1 + Mathf.Cos(g * 2)) * travel * bodyScale;
                        }
                        if (j.role == Role.Head) e = new Vector3(-5 + 10 * prep - 14 * strike, -Mathf.Sin(g) * 5 * travel + idle * 4, 0);
                        if (j.role == Role.Leg)
                        {
                            float phase = QuadrupedLegPhase(enemy.kind, g, move, j.ordinal);
                            // Salamander legs sprawl sideways, with their yaw breathing with the
                            // leg phase.
                            e = new Vector3(QuadrupedAngle(enemy.kind, g, move, j.ordinal, 18) * travel - 12 * strike, side * (25 + Mathf.Cos(phase) * 12 * travel), side * 18);
                            root.y += QuadrupedSwing(enemy.kind, g, move, j.ordinal) * .02f * travel * bodyScale;
                        }
                        if (j.role == Role.Tail) e = new Vector3(0, -Mathf.Sin(g - .7f) * (9f + travel * 15f), 0);
                    }
                    else if (enemy.kind == EnemyKind.SandShark)
                    {
                        float g = EffectiveAnatomyGait();
                        if (j.role == Role.Body)
                        {
                            e = new Vector3(-5 * prep + 8 * strike, Mathf.Sin(g) * 10 * travel, Mathf.Sin(g + .5f) * 4 * travel);
                            root.y += .014f * (1 + Mathf.Sin(g)) * travel * bodyScale;
                        }
                        if (j.role == Role.Head)
                            e = new Vector3(4 * prep - 8 * strike, -Mathf.Sin(g) * 6 * travel + idle * 3, 0);
                        if (j.role == Role.Tail)
                            e = new Vector3(0, Mathf.Sin(g - .85f) * (6f + 22f * travel), 0);
                        // The legs hold a fixed flared pose.
                        if (j.role == Role.Leg)
                            e = new Vector3(65, side * 20, side * 45);
                        if (Enhanced)
                        {
                            float roll = Mathf.Sin(clock * 1.7f + variant * 3f) * (1 - prep);
                            if (j.role == Role.Body)
                            {
                                e.x += roll * 2.5f - 6 * prep - 10 * strike;
                                e.y += Mathf.Sin(clock * .6f) * 4 * (1 - move) * (1 - prep);
                                root.y += (roll * .012f - .07f * prep + .09f * strike) * bodyScale;
                                root.z += (.2f * strike - .04f * prep) * bodyScale;
                            }
                            if (j.role == Role.Head)
                                e = new Vector3(e.x + 10 * prep - 22 * strike, -Mathf.Sin(g + .4f) * 8 * travel + idle * 4, 0);
                            if (j.role == Role.Tail)
                                e = new Vector3(8 * prep - 6 * strike, Mathf.Sin(g - 1.3f) * (8f + 26f * travel) + Mathf.Sin(clock * 1.3f) * 6 * (1 - move), 0);
                            if (j.role == Role.Leg)
                                e += new Vector3(Mathf.Sin(g + side) * 9 * travel + Mathf.Sin(clock * 1.9f + side) * 4 * (1f - move), 0f, side * (12 * prep - 18 * strike));
                        }
                    }
                    else
                    {
                        float g = EffectiveAnatomyGait();
                        if (j.role == Role.Body)
                        {
                            e = new Vector3(Mathf.Sin(g) * 2 * travel + 7 * prep - 10 * strike, 0, Mathf.Sin(g) * 1.6f * travel);
                            root.y += .018f * Mathf.Abs(Mathf.Cos(g)) * travel * bodyScale;
                        }
                        if (j.role == Role.Leg)
                        {
                            e.x = QuadrupedAngle(enemy.kind, g, move, j.ordinal, 24) * travel + (j.ordinal < 2 ? -15 : 10) * prep;
                            root.y += QuadrupedSwing(enemy.kind, g, move, j.ordinal) * .03f * travel * bodyScale;
                        }
                        if (j.role == Role.Head) e = new Vector3(10 * prep - 8 * strike - 3 * travel, idle * 3, 0);
                        if (j.role == Role.Tail) e = new Vector3(-10 * travel + Mathf.Sin(g * .5f) * 4, Mathf.Sin(g * .5f - .6f) * 10 * travel, 0);
                    }
                    // The root keeps its smoothed base pose, since returning here skips the
                    // writes.
                    if (j.role == Role.Root) return true;
                    if (Enhanced)
                    {
                        if (j.role == Role.Body) { root.y -= .05f * prep * bodyScale; root.z += (.16f * strike - .05f * prep) * bodyScale; }
                        var lifeE = Vector3.zero;
                        EnhancedLife(j, ref e, ref lifeE);
                        root += lifeE * bodyScale;
                        j.transform.localPosition = root;
                        j.transform.localRotation = j.restQ * Quaternion.Euler(e);
                        return true;
                    }
                    j.transform.localPosition = root;
                    j.transform.localRotation = j.restQ * Quaternion.Euler(e);
                    if (hit > 0 && (j.role == Role.Body || j.role == Role.Head))
                        j.transform.localRotation *= Quaternion.Euler(-hit * 8, 0, 0);
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Slows or speeds the gait per species and, for humans, divides by the LegShape period: a
        /// Heavy gait of 2 x pi x 1.65 becomes one full 2 x pi cycle.
        /// </summary>
        float EffectiveAnatomyGait()
        {
            if (wolf) return enemy.kind == EnemyKind.Boar ? gait / 1.45f :
                enemy.kind == EnemyKind.Salamander ? gait * .7f :
                enemy.kind == EnemyKind.SandShark ? gait * .65f :
                enemy.kind == EnemyKind.DrakeRider ? gait / 1.3f :
                enemy.kind == EnemyKind.EmberWhelp ? gait / 1.12f :
                gait;
            if (human) return gait / (family == FamilyId.Heavy ? 1.65f :
                family == FamilyId.Scout ? .95f : family == FamilyId.Archer ? 1.1f :
                family == FamilyId.Caster ? 1.3f : family == FamilyId.Trickster ? .8f : 1f);
            return gait;
        }

        // Phase of each quadruped leg in its cycle; QuadrupedSwing and
        // QuadrupedAngle share it.
        public static float QuadrupedLegPhase(EnemyKind kind, float effectiveGait, float move, int ordinal)
        {
            // Boars step in a fixed four-beat order with quarter-cycle offsets.
            if (kind == EnemyKind.Boar)
                return effectiveGait + (ordinal == 0 ? 0f : ordinal == 1 ? Mathf.PI : ordinal == 2 ? Mathf.PI * .5f : Mathf.PI * 1.5f);
            // shift goes from 0 at move 0.6 to 1 at 0.95 and moves the leg offsets from a trot
            // toward a gallop; drakes, salamanders and sand sharks never shift.
            float shift = kind == EnemyKind.DrakeRider || kind == EnemyKind.Salamander || kind == EnemyKind.SandShark ? 0 :
                Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f));
            float phase = ordinal == 0 ? 0 : ordinal == 1 ? Mathf.PI + shift * 2.8215928f :
                ordinal == 2 ? Mathf.PI + shift * .4f : -shift * 3.0915928f;
            return effectiveGait + phase;
        }
        /// <summary>
        /// Fraction of the cycle a leg is planted; for the default kinds it shrinks from 0.64 to
        /// 0.43 as the gait shifts.
        /// </summary>
        static float QuadrupedStance(EnemyKind kind, float move)
        {
            if (kind == EnemyKind.Boar) return .7f;
            if (kind == EnemyKind.DrakeRider) return .68f;
            if (kind == EnemyKind.Salamander || kind == EnemyKind.SandShark) return .62f;
            return Mathf.Lerp(.64f, .43f, Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f)));
        }
        // Lift of a quadruped leg through its swing; zero while it is planted.
        public static float QuadrupedSwing(EnemyKind kind, float effectiveGait, float move, int ordinal)
        {
            // The phase is normalised into 0..1 of one cycle.
            float phase = Mathf.Repeat(QuadrupedLegPhase(kind, effectiveGait, move, ordinal) / (Mathf.PI * 2), 1);
            float stance = QuadrupedStance(kind, move);
            // Lift is a sine hump over the swing: with stance 0.64 and phase 0.82, (0.18 / 0.36) x
            // pi gives sin(pi / 2) = 1.
            return phase >= stance ? Mathf.Clamp01(Mathf.Sin((phase - stance) / (1 - stance) * Mathf.PI)) : 0;
        }
        /// <summary>
        /// Same stance-and-swing sweep as the humanoid TravelLeg, using the quadruped phase and
        /// stance.
        /// </summary>
        static float QuadrupedAngle(EnemyKind kind, float effectiveGait, float move, int ordinal, float amplitude)
        {
            float phase = Mathf.Repeat(QuadrupedLegPhase(kind, effectiveGait, move, ordinal) / (Mathf.PI * 2), 1);
            float stance = QuadrupedStance(kind, move);
            bool stanceLeg = phase < stance;
            float swing = stanceLeg ? phase / stance : (phase - stance) / (1 - stance);
            return stanceLeg ? Mathf.Lerp(-amplitude, amplitude, Smooth(swing)) :
                Mathf.Lerp(amplitude, -amplitude, Smooth(swing));
        }

        // Default quadruped locomotion for wolf-bodied kinds without a bespoke
        // gait.
        void DefaultQuadruped(ref Joint j, float prep, float strike, float travel, float idle)
        {
            // The root is left as smoothed. Amplitude, body bounce and lean grow with the same
            // trot-to-gallop blend; amplitude goes from 26 to 43 degrees, or to 34 for EmberWhelp.
            if (j.role == Role.Root) return;
            float effectiveGait = EffectiveAnatomyGait();
            float amplitude = Mathf.Lerp(26, enemy.kind == EnemyKind.EmberWhelp ? 34 : 43,
                Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f)));
            Vector3 root = j.restP, e = Vector3.zero;
            if (j.role == Role.Body)
            {
                root.y += Mathf.Abs(Mathf.Sin(effectiveGait * 2)) * Mathf.Lerp(.014f, .055f,
                    Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f))) * travel * bodyScale;
                e = new Vector3(Mathf.Lerp(0, 5, Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f))) * travel
                    + Mathf.Sin(effectiveGait) * 3 * Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f)) * travel
                    + 8 * prep - 12 * strike, 0, Mathf.Sin(effectiveGait) * 2 * (1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f))) * travel);
            }
            if (j.role == Role.Leg)
            {
                e.x = QuadrupedAngle(enemy.kind, effectiveGait, move, j.ordinal, amplitude) * travel
                    + (j.ordinal < 2 ? -18 : 10) * prep + (j.ordinal < 2 ? -42 : 28) * strike;
                root.y += QuadrupedSwing(enemy.kind, effectiveGait, move, j.ordinal)
                    * Mathf.Lerp(.025f, .045f, Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f))) * travel * bodyScale;
            }
            if (j.role == Role.Head) e = new Vector3(-5 * travel + 13 * prep - 18 * strike - idle * 3, idle * 5, 0);
            if (j.role == Role.Tail)
                e = new Vector3(-18 * Mathf.SmoothStep(0, 1, Mathf.Clamp01((move - .6f) / .35f)) * travel + Mathf.Sin(effectiveGait * .5f) * 5 * travel,
                    Mathf.Sin(effectiveGait * .5f - .4f) * (8 + idle * 4), 0);
            if (Enhanced)
            {
                if (j.role == Role.Body)
                {
                    root.y -= .07f * prep * bodyScale;
                    root.z += (.2f * strike - .06f * prep) * bodyScale;
                    e.x += 6 * prep - 4 * strike;
                }
                if (j.role == Role.Leg && j.ordinal >= 2) e.x += 14 * prep - 20 * strike;
                // While winding up the tail tucks, and its travel sway fades out by prep.
                if (j.role == Role.Tail) e = new Vector3(-28 * prep + 10 * strike + e.x * (1 - prep), e.y * (1 - prep), 0);
                if (j.role == Role.Head) e.y += Mathf.Sin(clock * 9f) * 3 * (LastPhase == MobMotionPhase.Windup && phaseProgress > .8f ? 1 : 0);
                var life = Vector3.zero;
                EnhancedLife(j, ref e, ref life);
                root += life * bodyScale;
            }
            else if (hit > 0 && (j.role == Role.Body || j.role == Role.Head)) e.x -= hit * 8;
            j.transform.localPosition = root;
            j.transform.localRotation = j.restQ * Quaternion.Euler(e);
        }

        /// <summary>
        /// Cubic smoothstep: 0 and 1 at the ends, 0.5 at 0.5, with zero slope at both ends; meant
        /// for inputs in 0..1.
        /// </summary>
        static float Smooth(float t) => t * t * (3 - 2 * t);

        /// <summary>
        /// One strike key: e is an Euler rotation in degrees from rest, and p is a position offset
        /// scaled by bodyScale at use. The float constructor gives rotation only.
        /// </summary>
        struct Key
        {
            public Vector3 e, p;

            public Key(Vector3 e, Vector3 p) { this.e = e; this.p = p; }

            public Key(float x, float y, float z) { e = new Vector3(x, y, z); p = Vector3.zero; }
        }

        /// <summary>
        /// Motion family chosen by Configure; Hopper is the slime family and Totem the fallback
        /// when no known rig is found.
        /// </summary>
        enum FamilyId
        {
            Heavy,
            Scout,
            Archer,
            Caster,
            Hover,
            Trickster,
            Wolf,
            Spider,
            Serpent,
            Hopper,
            Wisp,
            Bird,
            Treant,
            Golem,
            Eye,
            Crystal,
            Moth,
            Mask,
            Totem
        }

        /// <summary>
        /// Per-joint cache. rest is set at attach time, base is the pose read from the rig each
        /// frame, shown is the smoothed base, and final is what was presented. The sole corners and
        /// floor are only filled for humanoid legs with a mesh.
        /// </summary>
        struct Joint
        {
            public Transform transform;
            public Role role;
            public int side;
            public int ordinal;
            public Vector3 restP, restS;
            public Vector3 baseP, baseS;
            public Vector3 shownP, shownS;
            public Vector3 finalP, finalS;
            public Quaternion restQ, baseQ, shownQ, finalQ;
            public bool footReady;
            public Vector3 soleA, soleB, soleC, soleD;
            public float soleFloor;
            public float previousFootPhase;
            public bool footPhaseReady;
            public bool containerRoot;
        }

        /// <summary>
        /// Body part classes assigned by name in CacheJoints, which every pose formula switches on.
        /// </summary>
        enum Role
        {
            Root,
            Hips,
            Torso,
            Head,
            Arm,
            Leg,
            Body,
            Wing,
            Tail,
            Segment,
            Other
        }

        /// <summary>
        /// Humanoid attack styles picked by HumanStrikeStyle; StrikeKeys and DriveWrists shape the
        /// motion for each.
        /// </summary>
        enum StrikeStyle
        {
            Overhead,
            Sweep,
            Stab,
            Cast,
            Bash,
            Spear,
            Throw
        }
    }
}
