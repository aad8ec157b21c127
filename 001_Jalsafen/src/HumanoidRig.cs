/*
 * Builds a blocky humanoid out of box and mesh parts hung on a pivot hierarchy, then poses and
 * animates it from motion fields its owner writes each frame. Build makes the chain hips → torso →
 * head and arms, plus hips → legs. It picks materials from the gear tiers, then adds weapon,
 * offhand and an optional aura; with reference05 set, the whole build goes to
 * ReferenceCharacterArt instead. Each LateUpdate, Animate advances timers every frame but rewrites
 * joints only on sampled beats, through Sample. Sample layers gait, upper body, named modes,
 * settle and entry blends, foot planting and spring-driven secondary motion. Play and StopPose
 * drive timed poses, and AnimClock.Legacy switches everything to the simpler AnimateLegacy path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    /// <summary>Modular hero/enemy body: built from parts, posed and animated.</summary>
    public class HumanoidRig : MonoBehaviour {
        /// <summary>
        /// Pivot transforms filled by Build or by ReferenceCharacterArt. The optional ones (weapon,
        /// offhand, bowString, weaponTip, offTip, orb, cape, scarfT) are tested before use. hips,
        /// torso, head, armL, armR, legL and legR are used unchecked by the animation code, so they
        /// must exist.
        /// </summary>
        public Transform hips, torso, head, armL, armR, legL, legR, weapon, offhand, bowString, weaponTip, offTip, orb, cape, scarfT;
        /// <summary>
        /// Cape pitch in degrees, shared by the cape and the scarf. It is written by the airborne
        /// branch of Sample, by Secondary, by SmoothSecondary and by AnimateLegacy, so whichever
        /// ran last this frame wins.
        /// </summary>
        float capeSwing;

        // Motion state, set by the owner each frame.
        public float move;       // 0..1
        /// <summary>
        /// Degrees; Sample clamps it to ±70 and rounds it to ten-degree buckets before sharing it
        /// between head and torso.
        /// </summary>
        public float lookYaw;
        /// <summary>
        /// flinch is owned jointly: the owner raises it, and each sample pulls it back toward zero
        /// by .35 per 15 Hz beat.
        /// </summary>
        public float hurt, flinchSide, aim, draw, lean, flinch;
        /// <summary>
        /// While true, Animate plays only the stepped fall and skips every other layer; Revive
        /// clears it and resets the root transform.
        /// </summary>
        public bool deadPose;
        public float hover;      // caster lift height
        public float squash;     // landing squash amount, set by owner
        /// <summary>
        /// Seconds of hit-stop. While positive, Animate only counts it down, so time, pose progress
        /// and every time-based wave pause with it.
        /// </summary>
        public float hitFreeze;
        public float fallTwist;
        public float turn;       // body heading rate
        public float heroRun;    // hero run blend (0..1)
        /// <summary>
        /// entryK is the hero pose-entry blend, running from 1 to 0 over entryDur seconds.
        /// bladeTuck moves toward 1 while a TuckPose plays.
        /// </summary>
        float entryK, bladeTuck;
        /// <summary>
        /// Arm pivot positions captured on the first hero sample; the eased girdle offsets are
        /// added to these every sample.
        /// </summary>
        Vector3 armLRest, armRRest;
        /// <summary>
        /// girdleL/R are the current arm offsets and girdleTL/TR their targets. Sample zeroes the
        /// targets each hero sample, so only the pose active on that sample can push the arms.
        /// </summary>
        Vector3 girdleL, girdleR, girdleTL, girdleTR;
        bool armRestSet;
        public float recoil;     // spell recoil punch (decays)
        /// <summary>
        /// Joint rotations stored at the end of the previous sample; they are the "from" side of
        /// the settle and hero entry blends.
        /// </summary>
        Quaternion bArmL, bArmR, bTorso, bHead, bLegL, bLegR;
        /// <summary>
        /// Weight of the previous pose still mixed in during a settle; it falls by a fixed amount
        /// per beat until it reaches zero or below.
        /// </summary>
        float settleK;
        /// <summary>
        /// Mode of the previous sample (0 base, 1 pose, 2 dash, 3 aim, 4 melee, 5 flourish),
        /// compared with the new mode to start settles.
        /// </summary>
        int lastMode;
        float prevMove;
        /// <summary>
        /// Fed into torso pitch, cape target and the shield, lantern and scythe springs.
        /// </summary>
        public float accel;                   // forward acceleration, set by owner
        /// <summary>
        /// Invoked with true for a left footfall: grounded steps come through Footfall, airborne
        /// and legacy steps from the cosine sign change.
        /// </summary>
        public System.Action<bool> onStep;    // left/right footfalls

        /// <summary>
        /// poseT is normalized progress 0..1, poseDur is seconds (at least .01) and poseSide (±1)
        /// mirrors the sided poses.
        /// </summary>
        Pose pose;
        float poseT, poseDur, poseSide = 1f;
        /// <summary>
        /// Reads 0 unless a lunge pose is live: after PrepareLunge it stays 0 until a later
        /// PlayLungePose clears the pending flag. Otherwise it turns normalized progress back into
        /// seconds for MotionPresentation.LungeExtension.
        /// </summary>
        public float LungeExtension {
            get { return lungePose && !lungePending ? MotionPresentation.LungeExtension(poseT * poseDur, lungeWindup, lungeActive, lungeRecovery) : 0f; }
        }
        bool lungePose, lungePending;
        bool forcePoseSample;
        /// <summary>
        /// sampleRate is refreshed every frame from AnimClock. The three lunge durations are
        /// seconds stored by PlayLungePose.
        /// </summary>
        float sampleRate = 15f, lungeWindup, lungeActive, lungeRecovery;
        /// <summary>
        /// Kept in .15..85 by Play, so a strike is never shown on the pose's first or last sample.
        /// </summary>
        float strikeFrac = -1f;      // hit point as pose fraction, <0 if unknown
        /// <summary>
        /// phase is the gait phase in radians (2π per full two-step cycle); sampleAcc is the
        /// seconds gathered since the last sample.
        /// </summary>
        float phase, sampleAcc;
        /// <summary>
        /// lastTick15 holds AnimClock.Tick from the previous sample, and keyBeat is true when it
        /// changed. beat is the counter AnimClock.Due updates by reference.
        /// </summary>
        long lastTick15 = -1, beat;
        /// <summary>
        /// time is this rig's own clock, which stops during hit-stop; baseHipY is the rest hip
        /// height and also sets leg length; s is the build scale.
        /// </summary>
        float deathT, baseHipY, time, s;
        float travel;                // metres covered this frame (set by owner)
        /// <summary>
        /// Starts false and only Travel sets it true. Rigs whose owner never reports distance
        /// therefore stay on the time-driven, non-grounded gait branch.
        /// </summary>
        bool grounded;
        public bool localHero;
        /// <summary>
        /// Bumped once per sample so observers can tell when a new presentation frame was produced.
        /// </summary>
        public int PresentationSampleVersion { get; private set; }
        public float SettleWeight { get; private set; }
        /// <summary>
        /// contactHold is the time until which scheduled samples are skipped after a strike contact
        /// has been shown.
        /// </summary>
        float contactHold;
        /// <summary>
        /// contactPending asks for a sample exactly at strikeFrac; contactShown marks it done for
        /// this pose; stopAfterContact is set by a deferred StopPose so the pose ends right after
        /// that sample.
        /// </summary>
        bool contactPending, contactShown, stopAfterContact;
        /// <summary>
        /// A rate multiplier: clamped to .6..1.8 for time-driven gait, and used as the pace in
        /// GaitShape once move reaches .999.
        /// </summary>
        public float cadence = 1f;
        /// <summary>
        /// Counted per 15 Hz key beat, not per sample; Spin turns 90° per count.
        /// </summary>
        int spinSamples;
        /// <summary>
        /// Key beats since the dash began; ChargeLegs steps its four-key kick cycle from it.
        /// </summary>
        int dashSamples;
        /// <summary>
        /// legLen is the leg length used by the gait and planting math; a value of 0 or less means
        /// CacheLegs has not run yet.
        /// </summary>
        float legLen;
        Vector3 legLRest, legRRest;
        /// <summary>
        /// True on the sample where AnimClock.Tick changed; landing keys, stretch beats and the
        /// spin and dash counters advance only then.
        /// </summary>
        bool keyBeat = true;
        /// <summary>
        /// Values in 0..1 wind the arm up. Values above 1 bring it back, reaching rest at swing
        /// 1.333.
        /// </summary>
        public float swing = -1f;    // 0..1 melee swing progress, <0 none
        public float stepRate = 15f;
        public float fallSign = -1f;
        /// <summary>
        /// The code also uses 5 for the hero: that value enables the girdle, entry blend, bladeTuck
        /// and its own gait and arm branches.
        /// </summary>
        public int idleStyle = -1;   // -1 none, 0 bow 1 sword 2 staff 3 club 4 scythe
        float entryDur = 0.1f;
        /// <summary>
        /// prevUL/prevUR hold each leg's cycle position from the last sample, so a wrap marks a
        /// step. armSig is the smoothed stride signal for the arms. sampledMove is move at the last
        /// sample, used to catch abrupt stops.
        /// </summary>
        float prevUL, prevUR, armSig, sampledMove;
        /// <summary>
        /// Previous-sample values used to detect the moment a dash starts or hover rises past .05.
        /// </summary>
        float prevDashP = -1f, prevHover;
        public float dashP = -1f;    // 0..1 dash phase, <0 none
        /// <summary>
        /// Index into LandKeys for the keyed landing profile; -1 means none is playing.
        /// </summary>
        int landStep = -1;
        /// <summary>
        /// Cleared when a landing starts; set again only after the profile ends and squash drops
        /// below .05, so one landing plays once.
        /// </summary>
        bool landArmed = true;
        /// <summary>
        /// Per-key multipliers of landAmp: full squash, then partial, a short stretch (negative),
        /// then rest.
        /// </summary>
        static readonly float[] LandKeys = { 1f, 0.4f, -0.25f, 0f };
        /// <summary>
        /// idleWait counts seconds until the next flourish. idleAnimT is flourish time, below 0
        /// when none plays. lastCos is the previous cos(phase), used for airborne steps.
        /// </summary>
        float idleWait = 5f, idleAnimT = -1f, lastCos = 1f;
        /// <summary>
        /// airPeak and squashPeak keep the highest hover and squash seen between samples, so spikes
        /// shorter than a sample still count. lastSquashIn is the squash from the previous sample,
        /// and landAmp is the amplitude of the running landing profile.
        /// </summary>
        float airPeak, squashPeak, lastSquashIn, landAmp;
        /// <summary>
        /// Key beats left for which the landing profile is overridden with a -.6 stretch.
        /// </summary>
        int stretchSamples;
        /// <summary>
        /// lungeHold is the time until which the held lunge keeps the legs split; lungeExt is the
        /// split weight, 1 while held and then falling by .5 per beat.
        /// </summary>
        float lungeHold = -1f, lungeExt;
        bool lungeShown;
        bool settleFromAction;
        bool stepL, stepR;   // set during sampling when each leg steps this beat
        bool poseLegs;        // a pose owns the leg pitch this frame
        bool lastLegsGait;    // the legs carried gait pitch on the last sample
        // spring state for the secondary motion (cape, lantern, shield, scythe, orb)
        Spring capeP, capeR, lanternX, lanternZ, shieldY, shieldR, scytheX, scytheZ;
        /// <summary>
        /// World-space spring that trails the orb's bobbing anchor.
        /// </summary>
        Spring3 orbS;
        // scythe lantern: the hand's motion is differentiated here
        Vector3 handPos, handVel;
        bool handReady;
        /// <summary>
        /// Written by SmoothSecondary for the owner to apply to the scythe.
        /// </summary>
        public Quaternion ScytheSway = Quaternion.identity;   // the whole scythe, swung from the hand
        public Vector2 OffhandSway { get; private set; }      // shield sway (pitch, roll)
        public int Footfalls { get; private set; }
        public bool LastFootLeft { get; private set; }
        public Vector3 LastFootWorld { get; private set; }
        public float BladeTuck {
            get { return bladeTuck; }
        }
        public WeaponKind Weapon { get { return weaponKind; } }
        WeaponKind weaponKind;
        /// <summary>
        /// Set from the style; it routes Build to ReferenceCharacterArt, flips arm roll in
        /// GaitArms, Mirror and the dash poses, and pushes the orb anchor to z .38.
        /// </summary>
        bool reference05;
        /// <summary>
        /// Poses during which the hero's bladeTuck rises toward 1; IaiSheathe counts only after its
        /// halfway point.
        /// </summary>
        bool TuckPose {
            get {
                return pose == Pose.KiCharge || pose == Pose.KiPush || pose == Pose.Clap ||
                    pose == Pose.Command || pose == Pose.PowerUp || pose == Pose.Punch || pose == Pose.Jab || pose == Pose.TurnAway ||
                    (pose == Pose.IaiSheathe && poseT > 0.5f);
            }
        }
        /// <summary>
        /// Procedural mesh cache keyed by kind, tier and scale rounded to thousandths. For example,
        /// scales 1.0004 and 1.0 both round to 1.0 and share one mesh.
        /// </summary>
        static readonly Dictionary<(string kind, int tier, float scale), Mesh> shapes = new Dictionary<(string, int, float), Mesh>();
        // Meshes this class built at runtime; they are owned by the session.
        static readonly HashSet<Mesh> sessionMeshes = new HashSet<Mesh>();
        /// <summary>
        /// Box mesh cache keyed by the exact scaled size vector and texture size, so each distinct
        /// size gets its own mesh.
        /// </summary>
        static readonly Dictionary<(Vector3 size, int textureSize), Mesh> boxMeshes = new Dictionary<(Vector3, int), Mesh>();
        /// <summary>
        /// A black glow selects the Art.Mat overload with null glow instead of passing black.
        /// </summary>
        static Material M(string tex, Color c, Color glow) {
            return glow != Color.black ? Art.Mat(tex, c, glow, 0.05f) : Art.Mat(tex, c, null, 0.05f);
        }
        /// <summary>
        /// Lerps the two colors and forces alpha to 1.
        /// </summary>
        static Color Mix(Color a, Color b, float t) { Color c = Color.Lerp(a, b, t); c.a = 1f; return c; }
        /// <summary>
        /// Scales the RGB channels and forces alpha 1; for example, Mul((1, .5, 0), .35) gives
        /// (.35, .175, 0, 1).
        /// </summary>
        static Color Mul(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }
        // Metal plate: the alloy pattern tinted toward the piece color, glow as a faint rim.
        static Material Plate(Color dye, Color tint, Color glow) {
            // The glow is cut to 35% so it reads as a faint rim.
            return Art.Metal(CharacterArt.Alloy(dye), Mix(Color.white, tint, 0.22f), Mul(glow, 0.35f));
        }

        /// <summary>
        /// Builds with GearLook.Empty, the style alone deciding the look.
        /// </summary>
        public static HumanoidRig Build(Transform parent, HumanoidStyle st) { return Build(parent, st, GearLook.Empty); }
        /// <summary>
        /// Pieces must follow the pivot order: hips before torso, torso before head, arms, cape and
        /// scarf, and legs before weapon and offhand, because each is parented to an earlier pivot.
        /// Sizes and offsets are given for scale 1 and multiplied by s.
        /// </summary>
        public static HumanoidRig Build(Transform parent, HumanoidStyle st, GearLook g) {
            var go = new GameObject("Rig"); go.transform.SetParent(parent, false);
            var rig = go.AddComponent<HumanoidRig>();
            // The scale goes both into a local, for the build, and into rig.s, which the animation
            // code reads.
            float s = rig.s = st.scale; rig.weaponKind = st.weapon; rig.reference05 = st.reference05;
            // The reference build must assign rig.hips, because its height is read back as the
            // rest hip height right after.
            if (st.reference05) {
                ReferenceCharacterArt.Build(rig, st, g);
                rig.baseHipY = rig.hips.localPosition.y;
                // The second aura color falls back to the first when black, and the count is at
                // least 1.
                if (g.aura != Color.black) { var fxA = go.AddComponent<AuraFx>(); fxA.color = g.aura; fxA.color2 = g.aura2 == Color.black ? g.aura : g.aura2; fxA.count = Mathf.Max(1, g.auraCount); fxA.mythic = g.auraMythic; }
                return rig;
            }

            // small body details: the taoist look bevels every piece thick enough to carry it
            GameObject Piece(Transform parentPart, Vector3 center, Vector3 size, Material material, bool outline) {
                if (st.taoistFirstLook && Mathf.Min(size.x, Mathf.Min(size.y, size.z)) >= .055f)
                    return CharacterArt.TaoistPart("rig_bevel", parentPart, center, size, material, outline);
                return Part(parentPart, center, size, material, outline);
            }

            // Body texture key, "cloth" when the style gives none.
            string tk = string.IsNullOrEmpty(st.bodyTex) ? "cloth" : st.bodyTex;
            Color glow = st.bodyGlow;
            var skin = Art.Mat("skin", st.skin);
            var trouser = M(tk, st.pants, glow);
            var cloth = Art.Mat("cloth", st.accent);
            var weapMetal = Art.Mat("white", Art.Hex("1a1420"));
            var wraps = Art.Mat("cloth", st.hair);
            var wood = Art.Mat("wood");
            // chest material follows the worn gear tier: cloth, leather, then plate
            Material chest;
            // Tier below 0 (no chest gear) uses the style's tunic color and body glow; tier 2 and
            // up is metal plate; tiers 0 and 1 are cloth and leather in the gear tint.
            if (g.chestTier < 0) chest = M(tk, st.tunic, glow);
            else if (g.chestTier >= 2) chest = Plate(g.chestTint, Mix(Color.white, g.chestTint, .55f), Mul(g.chestGlow, .25f));
            else chest = M(g.chestTier == 1 ? "leather" : "cloth", g.chestTint, Mul(g.chestGlow, .2f));
            // Trim material for the belt and chest plate: gold at tier 3, tinted plate at 2, plain
            // metal at 0–1, and the accent cloth without chest gear.
            var plateT = g.chestTier >= 3 ? Art.Metal("gold", Color.white, Mul(g.chestGlow, .15f))
                        : g.chestTier >= 2 ? Plate(g.chestTint, Mix(Color.white, g.chestTint, .35f), g.chestGlow)
                        : g.chestTier >= 0 ? M("metal", Mix(Color.white, g.chestTint, .35f), g.chestGlow) : cloth;

            // Hips sit .78 × s above the rig root. That height becomes baseHipY, the rest hip
            // height and the leg length CacheLegs uses.
            rig.hips = Pivot("hips", rig.transform, new Vector3(0, .78f * s, 0));
            rig.baseHipY = .78f * s;
            rig.torso = Pivot("torso", rig.hips, Vector3.zero);
            // Tier 2 and up takes the metal equipment path, which builds the shape keyed by the
            // name; lower tiers fall through to soft-square or taoist bodies.
            EquipmentPart("armor_chest", g.chestTier >= 2, rig.torso, new Vector3(0, .42f, 0) * s, new Vector3(.6f, .4f, .36f) * s, chest, true, st.softCorners, st.taoistFirstLook);
            EquipmentPart("armor_waist", g.chestTier >= 2, rig.torso, new Vector3(0, .15f, 0) * s, new Vector3(.5f, .26f, .31f) * s, chest, true, st.softCorners, st.taoistFirstLook);
            Piece(rig.torso, new Vector3(0, .64f, 0) * s, new Vector3(.18f, .08f, .16f) * s, skin, false);
            Piece(rig.torso, new Vector3(0, .03f, 0) * s, new Vector3(.56f, .1f, .36f) * s, g.chestTier >= 1 ? plateT : cloth, false);
            Piece(rig.torso, new Vector3(0, .03f, .185f) * s, new Vector3(.1f, .08f, .03f) * s, Art.Mat("metal", Art.Hex("d8c070")), false);
            Piece(rig.torso, new Vector3(.22f, -.04f, .12f) * s, new Vector3(.12f, .14f, .1f) * s, Art.Mat("leather", Art.Hex("6a4a30")), false);
            if (g.chestTier >= 1) Piece(rig.torso, new Vector3(0f, .36f, .175f) * s, new Vector3(.3f, .3f, .02f) * s, plateT, false);
            if (g.chestTier >= 3 && g.chestGlow != Color.black) Piece(rig.torso, new Vector3(0f, .38f, .19f) * s, new Vector3(.1f, .1f, .03f) * s, Art.Mat("white", g.chestTint, Mul(g.chestGlow, 2.5f)), false);

            // Shoulder pads come from the style or from plate chest gear; without them each arm
            // gets its own shoulder cap.
            bool padded = st.pads || g.chestTier >= 2;
            if (padded) {
                var shoulder = g.chestTier >= 2 ? Plate(g.chestTint, Mix(Color.white, g.chestTint, .5f), Mul(g.chestGlow, .3f)) : Art.Mat("metal");
                // Tier 3 pads are 30% larger in every dimension.
                float up = g.chestTier >= 3 ? 1.3f : 1f;
                EquipmentPart("armor_shoulder", g.chestTier >= 2, rig.torso, new Vector3(-.38f, .58f, 0) * s, new Vector3(.3f, .18f, .4f) * s * up, shoulder, true, st.softCorners, st.taoistFirstLook);
                EquipmentPart("armor_shoulder", g.chestTier >= 2, rig.torso, new Vector3(.38f, .58f, 0) * s, new Vector3(.3f, .18f, .4f) * s * up, shoulder, true, st.softCorners, st.taoistFirstLook);
                if (g.chestTier >= 3) { // shoulder spikes
                    Piece(rig.torso, new Vector3(-.42f, .72f, 0) * s, new Vector3(.06f, .16f, .06f) * s, plateT, false);
                    Piece(rig.torso, new Vector3(.42f, .72f, 0) * s, new Vector3(.06f, .16f, .06f) * s, plateT, false);
                }
            }
            // The cape is built from the style flag or forced by tier 3 chest gear; the forced one
            // is slightly longer (.82 against .8).
            if (st.cape || g.chestTier >= 3) {
                Color cc = g.chestTier >= 0 ? Mix(st.accent, g.chestTint, .2f) : st.accent;
                var cm = Art.Mat("cloth", cc);
                rig.cape = Pivot("cape", rig.torso, new Vector3(0, .58f, -.22f) * s);
                float drop = st.cape ? .8f : .82f;
                // The panel is centered half its length below the pivot, so it hangs from the
                // pivot and swings about its top edge.
                CharacterArt.Part("rig_cape", rig.cape, new Vector3(0f, -drop * .5f, 0f) * s, new Vector3(.52f, drop, 0.04f) * s, cm, true, 0.02f);
                if (g.chestTier >= 3) Part(rig.cape, new Vector3(0f, -drop + .08f, -.005f) * s, new Vector3(.36f, .025f, .045f) * s, Art.Mat("cloth", Mix(cc, Color.white, .12f)), false);
            }
            if (st.scarf) {
                // The scarf pivot's rest tilt (25, 0, 15) matches the base values Secondary and
                // Sample write each sample.
                rig.scarfT = Pivot("scarf", rig.torso, new Vector3(.1f, .72f, -.22f) * s);
                if (st.taoistFirstLook)
                    CharacterArt.TaoistPart("rig_scarf", rig.scarfT, new Vector3(0f, -.28f, 0f) * s, new Vector3(.18f, .62f, .05f) * s, cloth, false);
                else
                    Piece(rig.scarfT, new Vector3(0, -.22f, 0) * s, new Vector3(.14f, .5f, .05f) * s, cloth, false);
                rig.scarfT.localRotation = Quaternion.Euler(25, 0, 15);
            }
            if (st.robe) {
                // Robes under plate gear get a cloth color mixed slightly toward the gear tint;
                // otherwise they reuse the chest material.
                var rm = g.chestTier >= 2 ? Art.Mat("cloth", Mix(st.tunic, g.chestTint, .18f), glow) : chest;
                if (st.taoistFirstLook)
                    CharacterArt.TaoistPart("rig_robe", rig.hips, new Vector3(0, -.32f, 0) * s, new Vector3(.7f, .64f, .43f) * s, rm, true);
                else
                    Piece(rig.hips, new Vector3(0, -.32f, 0) * s, new Vector3(.6f, .6f, .4f) * s, rm, true);
            }
            // The quiver hangs on the back of the torso, its cap glowing only when the offhand
            // gear has a glow.
            if (st.offhand == OffhandKind.Quiver) {
                var qm = g.offTier >= 1 ? M("leather", g.offTint, Color.black) : wood;
                var quiver = Piece(rig.torso, new Vector3(.12f, .35f, -.24f) * s, new Vector3(.16f, .5f, .14f) * s, qm, true);
                quiver.transform.localRotation = Quaternion.Euler(0, 0, -20);
                Piece(rig.torso, new Vector3(.2f, .62f, -.24f) * s, new Vector3(.12f, .1f, .1f) * s, Art.Mat("white", g.offGlow != Color.black ? g.offTint : Art.Hex("e8e0d0"), g.offGlow), false);
            }

            // Head pivot at the top of the torso; every face and hair piece is placed relative to
            // it.
            rig.head = Pivot("head", rig.torso, new Vector3(0, .62f, 0) * s);
            BasePart(st.softCorners, "soft_square_head", rig.head, new Vector3(0, .21f, 0) * s, new Vector3(.42f, .4f, .38f) * s, skin, true, st.taoistFirstLook);
            BasePart(st.softCorners, "soft_square_head", rig.head, new Vector3(0f, .08f, .02f) * s, new Vector3(.34f, .12f, .32f) * s, skin, false, st.taoistFirstLook, "rig_bevel");
            // A glowing body gets two emissive slits. Otherwise each eye is white, pupil,
            // highlight and a brow angled 8° by side.
            if (glow != Color.black) {
                // glowing bodies get two burning eye slits
                var slit = Art.Mat("white", Art.Hex("ffd04a"), new Color(2.5f, 1.6f, .3f));
                Piece(rig.head, new Vector3(-.09f, .22f, .195f) * s, new Vector3(.07f, .08f, .02f) * s, slit, false);
                Piece(rig.head, new Vector3(.09f, .22f, .195f) * s, new Vector3(.07f, .08f, .02f) * s, slit, false);
            } else {
                var white = Art.Mat("white", Art.Hex("f4f0ea"));
                var iris = Art.Mat("white", Color.white, new Color(.6f, .6f, .6f));
                // side takes −1 and then 1, mirroring each eye piece across the face.
                for (int side = -1; side <= 1; side += 2) {
                    Piece(rig.head, new Vector3(side * .095f, .22f, .192f) * s, new Vector3(.085f, .085f, .02f) * s, white, false);
                    Piece(rig.head, new Vector3(side * .085f, .215f, .2f) * s, new Vector3(.05f, .07f, .02f) * s, weapMetal, false);
                    // tiny highlight
                    Piece(rig.head, new Vector3(side * .075f, .235f, .208f) * s, new Vector3(.018f, .018f, .01f) * s, iris, false);
                    // brow line
                    Piece(rig.head, new Vector3(side * .1f, .29f, .195f) * s, new Vector3(.1f, .025f, .02f) * s, wraps, false).transform.localRotation = Quaternion.Euler(0, 0, side * -8);
                }
            }
            // nose + mouth, hidden by masks and closed helms
            if (st.head != HeadKind.Mask && g.helmTier < 2) Piece(rig.head, new Vector3(0, .17f, .205f) * s, new Vector3(.045f, .05f, .03f) * s, skin, false);
            // Nose and mouth are skipped for masks and for closed helms (tier 2 and up).
            if (st.head != HeadKind.Mask && g.helmTier < 2) Piece(rig.head, new Vector3(0, .1f, .196f) * s, new Vector3(.08f, .016f, .01f) * s, Art.Mat("white", Mul(st.skin, .55f)), false);

            // a worn helm replaces the head style
            if (g.helmTier >= 0) BuildHelm(rig.head, s, g);
            else
            switch (st.head) {
                case HeadKind.Bald: break;
                case HeadKind.Hood:
                    BasePart(st.softCorners, "soft_square_head", rig.head, new Vector3(0, .33f, -.03f) * s, new Vector3(.48f, .26f, .46f) * s, cloth, true, st.taoistFirstLook);
                    BasePart(st.softCorners, "soft_square_head", rig.head, new Vector3(0, .2f, -.18f) * s, new Vector3(.46f, .38f, .14f) * s, cloth, true, st.taoistFirstLook);
                    BasePart(st.softCorners, "soft_square_head", rig.head, new Vector3(0, .38f, -.3f) * s, new Vector3(.2f, .14f, .22f) * s, cloth, false, st.taoistFirstLook).transform.localRotation = Quaternion.Euler(-30, 0, 0);
                    break;
                case HeadKind.StrawHat: {
                    Piece(rig.head, new Vector3(0, .4f, -.02f) * s, new Vector3(.42f, .1f, .4f) * s, wraps, false);
                    // Cached per scale (tier 0), so every rig of the same size reuses one hat
                    // mesh.
                    var cone = Shape("strawhat", 0, s, () => {
                        var b = new MeshBuilder().Tex(16);
                        b.Prism(Vector3.zero, .5f * s, .02f * s, .24f * s, 10, 0f, true);
                        return b.Build("strawhat");
                    });
                    Art.AddOutline(Art.MeshObject("hat", cone, Art.Mat("wood", Art.Hex("e0c27a")), rig.head, new Vector3(0, .42f * s, 0), true), .04f);
                    break;
                }
                case HeadKind.Mask:
                    Piece(rig.head, new Vector3(0, .4f, -.02f) * s, new Vector3(.42f, .12f, .42f) * s, wraps, false);
                    Piece(rig.head, new Vector3(0, .12f, .2f) * s, new Vector3(.42f, .16f, .04f) * s, cloth, false);
                    Piece(rig.head, new Vector3(0, .34f, -.08f) * s, new Vector3(.44f, .08f, .4f) * s, cloth, false);
                    break;
                default:
                    Piece(rig.head, new Vector3(0, .4f, -.02f) * s, new Vector3(.44f, .12f, .42f) * s, wraps, false);
                    Piece(rig.head, new Vector3(0, .25f, -.17f) * s, new Vector3(.44f, .34f, .1f) * s, wraps, false);
                    for (int i = 0; i < 3; i++) Piece(rig.head, new Vector3(-.12f + i * .12f, .36f, .18f) * s, new Vector3(.12f, .1f, .06f) * s, wraps, false).transform.localRotation = Quaternion.Euler(-20, 0, (i - 1) * 14);
                    Piece(rig.head, new Vector3(-.215f, .24f, .02f) * s, new Vector3(.04f, .2f, .16f) * s, wraps, false);
                    Piece(rig.head, new Vector3(.215f, .24f, .02f) * s, new Vector3(.04f, .2f, .16f) * s, wraps, false);
                    break;
            }
            // Ears are tilted 25° outward, mirrored by side.
            if (st.ears) {
                var e1 = Piece(rig.head, new Vector3(-.28f, .26f, 0) * s, new Vector3(.22f, .08f, .1f) * s, skin, true);
                e1.transform.localRotation = Quaternion.Euler(0, 0, 25);
                var e2 = Piece(rig.head, new Vector3(.28f, .26f, 0) * s, new Vector3(.22f, .08f, .1f) * s, skin, true);
                e2.transform.localRotation = Quaternion.Euler(0, 0, -25);
            }
            if (st.horns) {
                var hm = Art.Mat("white", Art.Hex("e8dcc0"));
                Piece(rig.head, new Vector3(-.2f, .48f, 0) * s, new Vector3(.08f, .22f, .08f) * s, hm, true);
                Piece(rig.head, new Vector3(.2f, .48f, 0) * s, new Vector3(.08f, .22f, .08f) * s, hm, true);
            }

            // arms and legs: upper, lower, then hand or boot
            Material plateL = g.chestTier >= 2 ? Plate(g.chestTint, Mix(Color.white, g.chestTint, .4f), Color.black) : chest;
            rig.armL = Pivot("armL", rig.torso, new Vector3(-.36f, .55f, 0) * s);
            rig.armR = Pivot("armR", rig.torso, new Vector3(.36f, .55f, 0) * s);
            // Both arms get identical geometry; only the pivot side differs.
            foreach (var arm in new[] { rig.armL, rig.armR }) {
                Material armMat = plateL; // sleeves take on the chest's plate/leather
                if (!padded) BasePart(st.softCorners, "soft_square_limb", arm, new Vector3(0, -.02f, 0) * s, new Vector3(.21f, .13f, .22f) * s, armMat, true, st.taoistFirstLook, "rig_bevel"); // shoulder cap when there are no pads
                BasePart(st.softCorners, "soft_square_limb", arm, new Vector3(0, -.17f, 0) * s, new Vector3(.18f, .32f, .2f) * s, armMat, true, st.taoistFirstLook);
                BasePart(st.softCorners, "soft_square_limb", arm, new Vector3(0, -.41f, .01f) * s, new Vector3(.15f, .22f, .16f) * s, armMat, false, st.taoistFirstLook);
                // Gauntlets scale up by 5%, or by 25% at tier 2 and up, and replace the bare hand.
                if (g.handsTier >= 0) { // gauntlets replace the bare hand
                    float hs = g.handsTier >= 2 ? 1.25f : 1.05f;
                    var gm = g.handsTier >= 2 ? Plate(g.handsTint, Mix(Color.white, g.handsTint, .5f), Color.black)
                           : Art.Mat("leather", g.handsTint);
                    Piece(arm, new Vector3(0, -.47f, 0) * s, new Vector3(.19f, .22f, .21f) * s * hs, gm, true);
                    Piece(arm, new Vector3(0, -.58f, .02f) * s, new Vector3(.15f, .1f, .16f) * s * hs, gm, false);
                } else {
                    // The hand blob is cached per scale through Shape and shared by both hands.
                    var hand = Shape("hand", 0, s, () => {
                        var b = new MeshBuilder();
                        b.Blob(Vector3.zero, new Vector3(.09f, .08f, .1f) * s, 41, .05f, false);
                        return b.Build("hand");
                    });
                    Art.MeshObject("hand", hand, skin, arm, new Vector3(0, -.58f, .02f) * s, false);
                }
            }

            // Boots are plate at tier 2 and up, leather at 0–1, and wood-colored without feet
            // gear.
            Material bootMat = g.feetTier >= 2 ? Plate(g.feetTint, Mix(Color.white, g.feetTint, .5f), Color.black)
                              : g.feetTier >= 0 ? Art.Mat("leather", g.feetTint)
                              : Art.Mat("wood", Art.Hex("8a6a50"));
            rig.legL = Pivot("legL", rig.hips, new Vector3(-.14f, 0, 0) * s);
            rig.legR = Pivot("legR", rig.hips, new Vector3(.14f, 0, 0) * s);
            // Each leg's parts hang from the hip pivot down to the sole at −.78, the same as the
            // .78 hip height, so a standing leg reaches the floor.
            foreach (var leg in new[] { rig.legL, rig.legR }) {
                BasePart(st.softCorners, "soft_square_limb", leg, new Vector3(0, -.2f, 0) * s, new Vector3(.22f, .4f, .25f) * s, trouser, true, st.taoistFirstLook);
                BasePart(st.softCorners, "soft_square_limb", leg, new Vector3(0, -.52f, .005f) * s, new Vector3(.18f, .32f, .21f) * s, trouser, false, st.taoistFirstLook);
                // Armoured boots are taller, but the center shifts with the height so the bottom
                // stays put: .32 gives center −.58 and .18 gives −.65, both ending at −.74.
                float bootH = g.feetTier >= 0 ? .32f : .18f;
                EquipmentPart("armor_boot", g.feetTier >= 2, leg, new Vector3(0, -.77f + bootH / 2f + .03f, .02f) * s, new Vector3(.23f, bootH, .27f) * s, bootMat, g.feetTier >= 0, st.softCorners, st.taoistFirstLook);
                BasePart(st.softCorners, "soft_square_boot", leg, new Vector3(0, -.74f, .09f) * s, new Vector3(.21f, .1f, .24f) * s, bootMat, false, st.taoistFirstLook, "rig_bevel");
                Piece(leg, new Vector3(0, -.78f, .05f) * s, new Vector3(.26f, .04f, .36f) * s, Art.Mat("white", Art.Hex("2a2220")), false); // sole
                if (g.feetTier >= 2) Piece(leg, new Vector3(0, -.4f, .13f) * s, new Vector3(.18f, .14f, .06f) * s, bootMat, false); // knee guard
            }

            // Weapon and offhand are built last, because they hang from arm and torso pivots
            // created above.
            BuildWeapon(rig, st, g, s);
            BuildOffhand(rig, st, g, s);
            if (g.aura != Color.black) { var fx = go.AddComponent<AuraFx>(); fx.color = g.aura; fx.color2 = g.aura2 == Color.black ? g.aura : g.aura2; fx.count = Mathf.Max(1, g.auraCount); fx.mythic = g.auraMythic; }
            return rig;
        }

        /// <summary>
        /// Metal gear uses the keyed part with a .025 bevel. The taoist look swaps the "armor_"
        /// prefix for "rig_". Otherwise boots map to "soft_square_boot" and everything else to
        /// "soft_square_body".
        /// </summary>
        static GameObject EquipmentPart(string key, bool metalEquipment, Transform parent, Vector3 center, Vector3 size, Material material, bool outline = true, bool softCorners = false, bool taoistFirstLook = false) {
            if (metalEquipment) return CharacterArt.Part(key, parent, center, size, material, outline, 0.025f);
            if (taoistFirstLook) return CharacterArt.TaoistPart(key.Replace("armor_", "rig_"), parent, center, size, material, outline);
            return BasePart(softCorners, key == "armor_boot" ? "soft_square_boot" : "soft_square_body", parent, center, size, material, outline);
        }

        /// <summary>
        /// The taoist look uses taoistKey if given, or maps the soft-square key to its "rig_"
        /// counterpart. Otherwise soft corners pick the soft-square part and plain boxes go through
        /// Part.
        /// </summary>
        static GameObject BasePart(bool softCorners, string key, Transform parent, Vector3 center, Vector3 size, Material material, bool outline = true, bool taoistFirstLook = false, string taoistKey = null) {
            if (taoistFirstLook) return CharacterArt.TaoistPart(taoistKey ?? (key == "soft_square_head" ? "rig_head" : key == "soft_square_limb" ? "rig_limb" : key == "soft_square_boot" ? "rig_boot" : "rig_chest"), parent, center, size, material, outline);
            return softCorners ? CharacterArt.SoftSquare(key, parent, center, size, material, outline) : Part(parent, center, size, material, outline);
        }

        /// <summary>
        /// Tier 0 is a cap, tier 1 a hood with a nose guard, and tier 2 and up a closed helm with a
        /// visor slit. Tier 3 adds gold horns, a crown band and a glowing gem, while tier 2 gets a
        /// cloth crest instead.
        /// </summary>
        static void BuildHelm(Transform head, float s, GearLook g) {
            Material m = g.helmTier >= 2 ? Plate(g.helmTint, Mix(Color.white, g.helmTint, .5f), Mul(g.helmGlow, .2f))
                       : Art.Mat("leather", g.helmTint);
            switch (g.helmTier) {
                case 0:
                    Part(head, new Vector3(0, .38f, -.02f) * s, new Vector3(.46f, .16f, .44f) * s, m);
                    break;
                case 1:
                    Part(head, new Vector3(0, .34f, -.04f) * s, new Vector3(.48f, .26f, .46f) * s, m);
                    Part(head, new Vector3(0, .16f, -.16f) * s, new Vector3(.46f, .3f, .16f) * s, m);
                    Part(head, new Vector3(0, .25f, .21f) * s, new Vector3(.06f, .18f, .04f) * s, Art.Mat("metal"), false);
                    break;
                default:
                    CharacterArt.Part("armor_helm", head, new Vector3(0f, .24f, 0f) * s, new Vector3(.46f, .48f, .44f) * s, m, true, 0.025f);
                    Part(head, new Vector3(0, .22f, .225f) * s, new Vector3(.34f, .05f, .02f) * s, Art.Mat("white", Art.Hex("120e18")), false);
                    if (g.helmTier >= 3) {
                        var gold = Art.Metal("gold", Mix(Color.white, g.helmTint, .08f), Mul(g.helmGlow, .08f));
                        Part(head, new Vector3(-.26f, .5f, 0) * s, new Vector3(.07f, .28f, .07f) * s, gold, true);
                        Part(head, new Vector3(.26f, .5f, 0) * s, new Vector3(.07f, .28f, .07f) * s, gold, true);
                        Part(head, new Vector3(0, .5f, 0) * s, new Vector3(.48f, .06f, .46f) * s, gold, false);
                        // The gem takes the helm glow color, or a fixed red when the helm has no
                        // glow.
                        Color gem = g.helmGlow != Color.black ? g.helmGlow : Art.Hex("ff4a4a");
                        Part(head, new Vector3(0f, .38f, .225f) * s, new Vector3(.08f, .08f, .03f) * s, Art.Mat("white", Mix(Color.white, gem, .5f), Mul(gem, 2.5f)), false);
                    } else {
                        Part(head, new Vector3(0f, .52f, -.02f) * s, new Vector3(.06f, .1f, .38f) * s, Art.Mat("cloth", Mul(g.helmTint, .8f)), false);
                    }
                    break;
            }
        }

        // A weapon's tip gets an effect emitter when the gear carries a glow.
        static void BuildWeapon(HumanoidRig r, HumanoidStyle st, GearLook g, float s) {
            // The tier is clamped to 0..3, so out-of-range gear still picks a built look.
            int tier = Mathf.Clamp(g.weaponTier, 0, 3);
            Color glow = g.weaponGlow;
            // Below tier 2 the metal is tinted more strongly per tier. At tier 2 and up, rank 2 or
            // more gives gold, and lower ranks tinted plate.
            Material metal = tier < 2 ? M("metal", Mix(Art.Hex("d8dde6"), g.weaponTint, .35f + tier * .1f), Mul(glow, .5f))
                           : g.weaponRank >= 2 ? Art.Metal("gold", Mix(Color.white, g.weaponTint, .18f), Mul(glow, .18f))
                           : Plate(g.weaponTint, Mix(Art.Hex("d8dde6"), g.weaponTint, .25f + tier * .08f), Mul(glow, .2f));
            Material wood = Art.Mat("leather", Art.Hex("5a3a28"));
            // The gem is a flat light color when the weapon has no glow, and emissive at 2.8 × the
            // glow otherwise.
            Material gem = Art.Mat("white", glow == Color.black ? Art.Hex("e8e8e8") : Mix(Color.white, glow, .5f), glow == Color.black ? Color.black : Mul(glow, 2.8f));
            // Only the listed kinds build anything here; other kinds leave weapon and weaponTip
            // unset, so no weapon effect is added.
            switch (st.weapon) {
                case WeaponKind.Bow: {
                    // The bow is held in the left hand; the right hand draws.
                    r.weapon = Pivot("bow", r.armL, new Vector3(0, -.58f, .02f) * s);
                    // Half the bow's span, growing .06 per tier.
                    float L = .58f + tier * .06f;
                    // Seven boxes follow one arc from −70° to +70°: height sin(a) × L, depth .22
                    // cos(a) − .12. Each box sits at the midpoint of two arc points and is turned
                    // to lie along their chord, slightly over-long to close the joints.
                    var bow = Shape("bow", tier, s, () => { // the limbs follow one arc
                        var b = new MeshBuilder();
                        const int segs = 7;
                        for (int i = 0; i < segs; i++) {
                            float a = Mathf.Lerp(-70f, 70f, i / (float)segs) * Mathf.Deg2Rad;
                            float a2 = Mathf.Lerp(-70f, 70f, (i + 1) / (float)segs) * Mathf.Deg2Rad;
                            var p = new Vector3(0, Mathf.Sin(a) * L, Mathf.Cos(a) * .22f - .12f) * s;
                            var p2 = new Vector3(0, Mathf.Sin(a2) * L, Mathf.Cos(a2) * .22f - .12f) * s;
                            b.Box((p + p2) / 2f, new Vector3((.07f + tier * .01f) * s, (p2 - p).magnitude + .02f, (.07f + tier * .01f) * s), Quaternion.FromToRotation(Vector3.up, p2 - p));
                        }
                        return b.Build("bow");
                    });
                    Art.AddOutline(Art.MeshObject("bowMesh", bow, M("wood", Mix(Art.Hex("c49060"), g.weaponTint, .4f + tier * .1f), Mul(glow, .4f)), r.weapon, Vector3.zero, true), .035f);
                    if (tier >= 2) { // bossed nocks
                        // Height of the arc ends, where the limbs stop, so the nock gems sit on
                        // the tips.
                        float nock = Mathf.Sin(70f * Mathf.Deg2Rad) * L * s;
                        Part(r.weapon, new Vector3(0, nock, -.05f * s), new Vector3(.09f, .12f, .09f) * s, gem, false);
                        Part(r.weapon, new Vector3(0, -nock, -.05f * s), new Vector3(.09f, .12f, .09f) * s, gem, false);
                    }
                    // The string pivot sits at the depth of the arc tips; the aim pose pulls its z
                    // back by draw × .32.
                    r.bowString = Pivot("string", r.weapon, new Vector3(0, 0, -.12f * s + Mathf.Cos(70f * Mathf.Deg2Rad) * .22f * s));
                    // String length L × 1.87 is about 2 sin(70°) × L, the distance between the two
                    // tips.
                    Art.MeshObject("stringMesh", BoxMesh(new Vector3(.02f, L * 1.87f, .02f) * s, 16), Art.Mat("white", Art.Hex("f0ead8"), Mul(glow, .6f)), r.bowString, Vector3.zero, false);
                    r.weapon.localRotation = Quaternion.Euler(90, 0, 0);
                    r.weaponTip = Pivot("tip", r.weapon, new Vector3(0, 0, .1f) * s);
                    break;
                }
                // The sword is right-handed; the blade runs along the pivot's local z.
                case WeaponKind.Sword: {
                    r.weapon = Pivot("sword", r.armR, new Vector3(0, -.58f, .05f) * s);
                    float L = .7f + tier * .14f;
                    float bladeW = .09f + tier * .02f;
                    // built blade when no model is available for the tier
                    if (tier < 2 || !CharacterArt.Model("weapon_sword", r.weapon, Vector3.zero, s * (.84f + tier * .14f), new[] { metal, wood })) {
                        Part(r.weapon, new Vector3(0, 0, 0) * s, new Vector3(.06f, .06f, .2f) * s, wood, false);
                        Part(r.weapon, new Vector3(0, 0, .12f) * s, new Vector3(.26f + tier * .06f, .06f, .06f) * s, metal);
                        Part(r.weapon, new Vector3(0, 0, .14f + L / 2) * s, new Vector3(bladeW, .035f, L) * s, metal);
                    }
                    if (tier >= 2) Part(r.weapon, new Vector3(0, 0, .12f) * s, new Vector3(.07f, .08f, .07f) * s, gem, false);
                    if (tier >= 3) {
                        var gem3 = CharacterArt.Part("gem_setting", r.weapon, new Vector3(0, .018f, .12f) * s, new Vector3(.13f, .13f, .035f) * s, Art.Metal("gold", Color.white), false, .025f);
                        gem3.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    }
                    // A glowing strip runs along the blade at tier 3 or whenever the weapon glows.
                    if (tier >= 3 || glow != Color.black) Part(r.weapon, new Vector3(0, .02f, .16f + L * .45f) * s, new Vector3(bladeW * .35f, .02f, L * .75f) * s, gem, false);
                    r.weapon.localRotation = Quaternion.Euler(-80, 0, 0);
                    // The tip pivot sits 80% along the blade for the effect emitter.
                    r.weaponTip = Pivot("tip", r.weapon, new Vector3(0, 0, (.14f + L * .8f) * s));
                    break;
                }
                case WeaponKind.Dagger:
                    r.weapon = Pivot("dagger", r.armR, new Vector3(0, -.6f, .05f) * s);
                    BuildDagger(r.weapon, s, tier, metal, wood, gem, glow);
                    r.weapon.localRotation = Quaternion.Euler(-70, 0, 0);
                    r.weaponTip = Pivot("tip", r.weapon, new Vector3(0, 0, .45f) * s);
                    break;
                case WeaponKind.Staff: {
                    r.weapon = Pivot("staff", r.armR, new Vector3(0, -.58f, .04f) * s);
                    var wm = M("wood", Mix(Art.Hex("8a5a3a"), g.weaponTint, .25f + tier * .1f), Color.black);
                    // The staff model is tried only with the taoist look. When it is used, the
                    // plain shaft and the tier-1 prongs are skipped, but the higher-tier crossbar
                    // and spike are still added.
                    bool taoistModel = st.taoistFirstLook && (bool)CharacterArt.Model("weapon_staff", r.weapon, Vector3.zero, s, new[] { metal, wm });
                    if (!taoistModel) Part(r.weapon, new Vector3(0, 0.2f, 0) * s, new Vector3(.07f, 1.5f, .07f) * s, wm);
                    float by = .95f;
                    if (tier >= 1 && !taoistModel) {
                        Part(r.weapon, new Vector3(-.12f, by, 0) * s, new Vector3(.05f, .3f, .05f) * s, metal);
                        Part(r.weapon, new Vector3(.12f, by, 0) * s, new Vector3(.05f, .3f, .05f) * s, metal);
                    }
                    if (tier >= 2) Part(r.weapon, new Vector3(0, by + .17f, 0) * s, new Vector3(.34f, .05f, .05f) * s, metal);
                    if (tier >= 3) {
                        Part(r.weapon, new Vector3(0, by + .3f, 0) * s, new Vector3(.05f, .18f, .05f) * s, metal);
                        Part(r.weapon, new Vector3(0, by - .2f, 0) * s, new Vector3(.22f, .04f, .22f) * s, metal);
                    }
                    // Without a weapon glow, the orb takes the Arcane element color.
                    Color orbC = glow != Color.black ? glow : Elements.Color(Element.Arcane);
                    var orbM = Shape("staffOrb", tier, s, () => {
                        var b = new MeshBuilder();
                        b.Blob(Vector3.zero, Vector3.one * (.11f + tier * .02f) * s, 7, .1f, false);
                        return b.Build("orb");
                    });
                    var orbo = Art.MeshObject("staffOrb", orbM, Art.Mat("white", Mix(Color.white, orbC, .6f), Mul(orbC, 2.6f)), r.weapon, new Vector3(0, by + .02f, 0) * s, false);
                    // For staves the glowing orb itself is the effect anchor.
                    r.weaponTip = orbo.transform;
                    r.weapon.localRotation = Quaternion.Euler(-10, 0, 0);
                    break;
                }
                case WeaponKind.Club:
                    r.weapon = Pivot("club", r.armR, new Vector3(0, -.6f, .05f) * s);
                    Part(r.weapon, new Vector3(0, 0, .45f) * s, new Vector3(.14f, .14f, .9f) * s, Art.Mat("wood"));
                    Part(r.weapon, new Vector3(0, 0, .85f) * s, new Vector3(.3f, .3f, .36f) * s, Art.Mat("wood", Art.Hex("6a4a35")));
                    Part(r.weapon, new Vector3(0, .16f, .85f) * s, new Vector3(.06f, .1f, .06f) * s, Art.Mat("metal"), false);
                    r.weapon.localRotation = Quaternion.Euler(-30, 0, 0);
                    break;
            }
            // The effect is added only when the branch above set a tip and the weapon has a glow.
            if (r.weaponTip && glow != Color.black) r.weaponTip.gameObject.AddComponent<WeaponFx>().Setup(g.weaponElement, glow, tier, g.weaponRank);
        }

        /// <summary>
        /// Tier 2 and up tries the dagger model and returns after adding the glow strip. Otherwise
        /// it builds grip, crossguard and a blade turned 6° about its vertical axis, plus the strip
        /// at tier 2 and up or when glowing.
        /// </summary>
        static void BuildDagger(Transform p, float s, int t, Material metal, Material grip, Material gem, Color glow) {
            float bladeLen = .34f + t * .06f;
            if (t >= 2 && CharacterArt.Model("weapon_dagger", p, Vector3.zero, s * (.86f + t * .12f), new[] { metal, grip })) {
                if (t >= 2 || glow != Color.black) Part(p, new Vector3(0, .02f, .12f + bladeLen * .4f) * s, new Vector3(.025f, .02f, bladeLen * .6f) * s, gem, false);
                return;
            }
            Part(p, Vector3.zero, new Vector3(.05f, .05f, .14f) * s, grip, false);
            Part(p, new Vector3(0, 0, .08f) * s, new Vector3(.16f + t * .03f, .04f, .04f) * s, metal, false);
            var blade = Part(p, new Vector3(0, 0, .1f + bladeLen / 2f) * s, new Vector3(.07f + t * .01f, .03f, bladeLen) * s, metal);
            blade.transform.localRotation = Quaternion.Euler(0, 6, 0);
            if (t >= 2 || glow != Color.black) Part(p, new Vector3(0, .02f, .12f + bladeLen * .4f) * s, new Vector3(.025f, .02f, bladeLen * .6f) * s, gem, false);
        }

        static void BuildOffhand(HumanoidRig r, HumanoidStyle st, GearLook g, float s) {
            // The offhand tier is clamped to 0..3 like the weapon tier.
            int t = Mathf.Clamp(g.offTier, 0, 3);
            Color glow = g.offGlow;
            Material steel = t >= 2 ? Plate(g.offTint, Mix(Art.Hex("d8dde6"), g.offTint, .35f + t * .1f), Mul(glow, .4f))
                           : M("metal", Mix(Art.Hex("d8dde6"), g.offTint, .35f + t * .1f), Mul(glow, .4f));
            Material gem = Art.Mat("white", glow == Color.black ? Art.Hex("e8e8e8") : Mix(Color.white, glow, .5f), glow == Color.black ? Color.black : Mul(glow, 2.8f));
            switch (st.offhand) {
                case OffhandKind.Shield:
                    // The shield hangs from the outer side of the left forearm.
                    r.offhand = Pivot("shield", r.armL, new Vector3(-.13f, -.38f, .05f) * s);
                    // The face material goes from tinted wood (tier 0) to plate texture (tier 1)
                    // to alloy plate (tier 2 and up).
                    var wood = t >= 2 ? Plate(g.offTint, Mix(Color.white, g.offTint, .55f), Mul(glow, .2f))
                             : t >= 1 ? M("plate", Mix(Color.white, g.offTint, .55f), Mul(glow, .2f))
                             : Art.Mat("wood", Mix(Art.Hex("8a5a3a"), g.offTint, .3f));
                    // Only tier 2 and up tries the shield model; when it fails or the tier is
                    // lower, a procedural mesh is built.
                    bool modeled = t >= 2 && (bool)CharacterArt.Model("shield", r.offhand, Vector3.zero, s * (.72f + t * .14f), new[] { wood, steel });
                    if (!modeled) {
                        // Tier 0 is an eight-sided round prism turned 90° about z. Higher tiers
                        // reset the transform and build a tall slab plus a lower tab; for example,
                        // tier 1 gives height .87 and width .56.
                        var shield = Shape("shield", t, s, () => {
                            var b = new MeshBuilder().Tex(16);
                            b.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, 90), Vector3.one);
                            if (t <= 0) {
                                b.Prism(new Vector3(0, -.04f, 0) * s, .36f * s, .36f * s, .08f * s, 8, 0f, true);
                            } else {
                                float h = .75f + t * .12f, w = .5f + t * .06f;
                                b.xf = Matrix4x4.identity; // shield-local
                                b.Box(new Vector3(0, .05f, 0) * s, new Vector3(.08f, h, w) * s);
                                b.Box(new Vector3(0, -h * .5f + .02f, 0) * s, new Vector3(.08f, .18f, w * .55f) * s);
                            }
                            return b.Build("shield");
                        });
                        Art.AddOutline(Art.MeshObject("shieldMesh", shield, wood, r.offhand, Vector3.zero, true), .04f);
                    }
                    // Boss size grows .06 per tier, and it turns into the glowing gem at tier 2
                    // and up.
                    Part(r.offhand, new Vector3(-.06f, .05f, 0) * s, new Vector3(.04f, .18f + t * .06f, .18f + t * .06f) * s, t >= 2 ? gem : steel, false); // umbo / boss
                    if (t >= 3) Part(r.offhand, new Vector3(-.06f, .05f, 0) * s, new Vector3(.03f, .6f, .06f) * s, gem, false); // heraldic stripe
                    // Emblem pivot in front of the shield face, used as the offhand effect anchor.
                    r.offTip = Pivot("emblem", r.offhand, new Vector3(-.1f, .05f, 0) * s);
                    break;
                case OffhandKind.Dagger:
                    // Off-hand dagger: same builder as the main dagger, but on the left arm with
                    // offhand tint and tier.
                    r.offhand = Pivot("dagger2", r.armL, new Vector3(0, -.6f, .05f) * s);
                    BuildDagger(r.offhand, s, t, steel, Art.Mat("leather", Art.Hex("5a3a28")), gem, glow);
                    r.offhand.localRotation = Quaternion.Euler(-70, 0, 0);
                    r.offTip = Pivot("tip", r.offhand, new Vector3(0, 0, .45f) * s);
                    break;
                case OffhandKind.Orb: {
                    // The orb hangs from the torso, not the arm, so it floats beside the body;
                    // Sample and Orb later move its local position.
                    r.orb = Pivot("orb", r.torso, new Vector3(-.55f, .55f, .3f) * s);
                    Color c = glow != Color.black ? glow : Art.Hex("8fe0ff");
                    var orbMesh = Shape("talismanOrb", t, s, () => {
                        var b = new MeshBuilder();
                        b.Blob(Vector3.zero, Vector3.one * (.13f + t * .02f) * s, 13, .12f, true);
                        return b.Build("talismanOrb");
                    });
                    Art.MeshObject("orbMesh", orbMesh, Art.Mat("white", Mix(Color.white, c, .5f), Mul(c, 2f)), r.orb, Vector3.zero, false);
                    // talismans: paper strips circling the orb
                    int talis = 2 + t;
                    for (int i = 0; i < talis; i++) {
                        // Strips step 2.1 rad (about 120°) around the orb; each is turned by −120°
                        // per index so its face follows its slot.
                        float a = i * 2.1f;
                        var tal = Part(r.orb, new Vector3(Mathf.Cos(a) * .25f, 0, Mathf.Sin(a) * .25f) * s, new Vector3(.08f, .16f, .01f) * s, Art.Mat("cloth", Art.Hex("f0d890")), false);
                        tal.transform.localRotation = Quaternion.Euler(0, -i * 120, 0);
                    }
                    r.offTip = r.orb;
                    break;
                }
            }
            // Offhand effects reuse the weapon element but always with rank 0.
            if (r.offTip && glow != Color.black) r.offTip.gameObject.AddComponent<WeaponFx>().Setup(g.weaponElement, glow, t, 0);
        }

        /// <summary>
        /// Unity's null check on a cached mesh catches one that was destroyed, so a destroyed mesh
        /// is rebuilt. Each new mesh is stored under the rounded key and marked session-owned.
        /// </summary>
        static Mesh Shape(string kind, int tier, float scale, System.Func<Mesh> build) {
            var k = (kind, tier, Mathf.Round(scale * 1000) / 1000f);
            if (!shapes.TryGetValue(k, out var mesh) || !mesh) { mesh = build(); shapes[k] = mesh; sessionMeshes.Add(mesh); }
            return mesh;
        }
        // True for meshes this class built at runtime.
        public static bool SessionMesh(Mesh m) { return m && sessionMeshes.Contains(m); }
        // Registers a mesh built elsewhere as session-owned.
        public static void KeepForSession(Mesh m) { if (m) sessionMeshes.Add(m); }

        /// <summary>
        /// Same reuse rule as Shape, but keyed on the exact size and texture size.
        /// </summary>
        static Mesh BoxMesh(Vector3 size, int textureSize = 16) {
            var key = (size, textureSize);
            if (boxMeshes.TryGetValue(key, out var mesh) && mesh) return mesh;
            var builder = new MeshBuilder().Tex(textureSize);
            builder.Box(Vector3.zero, size);
            mesh = builder.Build("part");
            boxMeshes[key] = mesh; sessionMeshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// worldPositionStays false keeps the new pivot's local transform in the parent's space.
        /// </summary>
        public static Transform Pivot(string name, Transform parent, Vector3 local = default) {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        /// <summary>
        /// The material first goes through CharacterArt.Surface, whose texture size also keys the
        /// box mesh. Outlines are thinner (.025 against .05) for surfaces whose name contains
        /// "|metal_".
        /// </summary>
        public static GameObject Part(Transform parent, Vector3 center, Vector3 size, Material m, bool outline = true) {
            var material = CharacterArt.Surface(m);
            var go = Art.MeshObject("p", BoxMesh(size, CharacterArt.TextureSize(material)), material, parent, center, true);
            if (outline) Art.AddOutline(go, material && material.name.Contains("|metal_") ? .025f : .05f);
            return go;
        }

        /// <summary>
        /// Starting any pose clears lunge and contact state, so a pose cut off mid-strike leaves
        /// nothing pending.
        /// </summary>
        public void Play(Pose p, float dur, float side = 1f, float strikeAt = -1f) {
            lungePose = lungePending = false;
            pose = p; poseDur = Mathf.Max(.01f, dur); poseT = 0f; poseSide = side;
            // The strike time in seconds becomes a clamped fraction. For example, strikeAt .3 with
            // dur .6 gives .5, and strikeAt .05 with dur 1 gives .05, clamped up to .15.
            strikeFrac = strikeAt > 0f ? Mathf.Clamp(strikeAt / poseDur, .15f, .85f) : -1f;
            contactPending = contactShown = stopAfterContact = false;
            spinSamples = 0;
            // Hero only: the entry blend restarts from the previous sample, shorter for Jab (.035
            // s) and for KiPush and Punch (.06 s) than the .1 s default.
            if (idleStyle == 5) { entryK = 1f; entryDur = p == Pose.Jab ? .035f : p == Pose.KiPush || p == Pose.Punch ? .06f : .1f; }
        }
        /// <summary>
        /// Only per-call distances strictly between 0 and 6 m are added, with the total capped at 6
        /// m until Animate consumes it. Any call marks the rig grounded, even with zero or rejected
        /// distance.
        /// </summary>
        public void Travel(float metres) { if (metres > 0f && metres < 6f) travel = Mathf.Min(travel + metres, 6f); grounded = true; }
        /// <summary>
        /// Extends the leg split to at least this many seconds from now; a shorter request never
        /// cuts an existing hold.
        /// </summary>
        public void StepLunge(float seconds) { lungeHold = Mathf.Max(lungeHold, time + Mathf.Max(0f, seconds)); }
        /// <summary>
        /// Starts a Thrust with a .16 s active phase, but marks it pending so LungeExtension reads
        /// 0 and the arm holds at its windup start.
        /// </summary>
        public void PrepareLunge(float windup) { PlayLungePose(windup, .16f); lungePending = true; }
        /// <summary>
        /// Play clears the lunge flags, so they are set after it. forcePoseSample makes the next
        /// frame sample regardless of rate.
        /// </summary>
        public void PlayLungePose(float windup, float active, float recovery = .04f) {
            Play(Pose.Thrust, windup + active + recovery);
            lungePose = true;
            lungeWindup = Mathf.Max(0f, windup);
            lungeActive = Mathf.Max(0f, active);
            lungeRecovery = Mathf.Max(.001f, recovery);
            forcePoseSample = true;
        }
        public void StopPose() {
            // Native path only: if this pose has a strike that has not yet been shown, and the
            // strike is at most about .072 s ahead or already past, the stop is deferred. Example:
            // strike .5, poseT .45, dur 1 s is .05 s ahead, so the contact sample plays first and
            // then the pose ends.
            if (!AnimClock.Legacy && pose != Pose.None && strikeFrac > 0f && !contactShown &&
                (strikeFrac - poseT) * poseDur <= .07166667f) {
                contactPending = stopAfterContact = true;
                return;
            }
            EndPose();
        }
        /// <summary>
        /// Clears pose and strike state but leaves the root transform's rotation; Animate resets
        /// that itself where it ends poses.
        /// </summary>
        void EndPose() { pose = Pose.None; lungePose = lungePending = false; strikeFrac = -1f; contactPending = stopAfterContact = false; }
        public Pose CurrentPose { get { return pose; } }
        /// <summary>
        /// Clears the death pose and puts the root back at its local origin.
        /// </summary>
        public void Revive() { deadPose = false; deathT = 0f; transform.localRotation = Quaternion.identity; transform.localPosition = Vector3.zero; }

        /// <summary>
        /// Clamped smoothstep: Smooth(.25) = .156, Smooth(.5) = .5, and any input at or beyond 1
        /// gives 1.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }

        // Points an arm at a target given in hip space.
        void Reach(Transform arm, Vector3 hipTarget, float twist, float weight) {
            if (!arm || weight <= 0f) return;
            var dir = Quaternion.Inverse(torso.localRotation) * (hipTarget * s) - arm.localPosition;
            if (dir.sqrMagnitude < 1e-6f) return;
            var aim = Quaternion.FromToRotation(Vector3.down, dir.normalized) * Quaternion.Euler(0, twist, 0);
            arm.localRotation = weight >= 1f ? aim : Quaternion.Slerp(arm.localRotation, aim, weight);
        }
        /// <summary>
        /// The crouch sets the hip drop (at most 60% of leg length), and the leg angle reaching the
        /// floor from the lowered hip is acos((baseHipY − drop) / legLen). Example: hip .78, drop
        /// .08 gives about 26°; the front leg takes 85% of it.
        /// </summary>
        void Split(float crouch, bool rightForward) {
            if (legLen <= 0) CacheLegs();
            float drop = Mathf.Clamp(crouch * s, 0, legLen * .6f);
            float swing = Mathf.Acos(Mathf.Clamp01((baseHipY - drop) / Mathf.Max(.01f, legLen))) * Mathf.Rad2Deg;
            legL.localRotation = Quaternion.Euler(rightForward ? swing * .85f : -swing, 0, 0);
            legR.localRotation = Quaternion.Euler(rightForward ? -swing : swing * .85f, 0, 0);
            var hp = hips.localPosition;
            hips.localPosition = new Vector3(hp.x, baseHipY - drop, hp.z);
            hips.localRotation = Quaternion.identity;
            poseLegs = true;
        }
        /// <summary>
        /// Same geometry as Split, but the legs splay sideways about z and the drop is capped at
        /// half the leg length.
        /// </summary>
        void Wide(float crouch) {
            if (legLen <= 0) CacheLegs();
            float drop = Mathf.Clamp(crouch * s, 0, legLen * .5f);
            float splay = Mathf.Acos(Mathf.Clamp01((baseHipY - drop) / Mathf.Max(.01f, legLen))) * Mathf.Rad2Deg;
            legL.localRotation = Quaternion.Euler(0, 0, -splay);
            legR.localRotation = Quaternion.Euler(0, 0, splay);
            var hp = hips.localPosition;
            hips.localPosition = new Vector3(hp.x, baseHipY - drop, hp.z);
            hips.localRotation = Quaternion.identity;
            poseLegs = true;
        }
        /// <summary>
        /// Relative: lowers the hips from wherever earlier layers placed them this sample.
        /// </summary>
        void Crouch(float crouch) {
            var hp = hips.localPosition;
            hips.localPosition = new Vector3(hp.x, hp.y - crouch * s, hp.z);
        }

        /// <summary>
        /// LateUpdate runs after the owner's Update, so the motion fields written this frame are
        /// seen. The finally block records profiling even if Animate throws.
        /// </summary>
        void LateUpdate() {
            long t0 = 0L;
            try { Animate(); }
            finally { QaProf.Add(QaProf.S.HumanRig, t0); }
        }

        void Animate() {
            // The legacy path replaces this method entirely for the frame.
            if (AnimClock.Legacy) { AnimateLegacy(); return; }
            float dt = Time.deltaTime;
            // During hit-stop, distance covered is discarded as well, so the gait does not jump
            // forward when the freeze ends.
            if (hitFreeze > 0f && !deadPose) { hitFreeze -= dt; travel = 0f; return; }
            time += dt;

            // --- death ---
            if (deadPose) {
                // The fall lasts .35 s, quantized to six steps. For example, deathT .2 gives .571,
                // which steps down to .5, so 42.5° of pitch times fallSign.
                deathT += dt;
                float k = Mathf.Clamp01(deathT / .35f);
                k = Mathf.Floor(k * 6f) / 6f; // stepped
                transform.localRotation = Quaternion.Euler(85f * k * fallSign, 0, fallTwist * k);
                transform.localPosition = new Vector3(0, .12f * k, .3f * k * fallSign);
                travel = 0f;
                return;
            }

            // --- pose timer ---
            if (pose != Pose.None) { poseT += dt / poseDur; if (strikeFrac > 0f && !contactShown && poseT >= strikeFrac) { if (!grounded || hover <= .001f) contactPending = true; } if (poseT >= 1f && !contactPending) { EndPose(); transform.localRotation = Quaternion.identity; } }

            // the orb keeps spinning in every state
            if (orb) orb.localRotation = Quaternion.Euler(0, time * 90, 0);

            // Peaks are gathered every frame and consumed on the next sample.
            sampleAcc += dt; squashPeak = Mathf.Max(squashPeak, squash); airPeak = Mathf.Max(airPeak, hover);

            // --- body gait by class ---
            float cad, gStride, bob, roll, pitch, glide;
            ClassGait(out cad, out gStride, out bob, out roll, out pitch, out glide);
            // Starting to move resets the cycle, so the first step begins with the left foot at
            // the start of its stance.
            if (prevMove < .05f && move >= .05f) { phase = 0f; lastCos = 1f; } // step-in starts on contact
            prevMove = move;

            // grounded gait advances by distance covered, airborne by time
            float amp = 0f, stance = .5f;
            // Grounded phase advances with distance, so the feet travel with the ground. Example:
            // .1 m covered on a .8 m cycle adds 2π/8 ≈ .785 rad.
            if (grounded) {
                if (legLen <= 0) CacheLegs();
                float cycle;
                GaitShape(gStride, cad, out amp, out stance, out cycle);
                phase += travel / cycle * Mathf.PI * 2f;
            } else {
                // Without distance reports the phase runs on time, faster with move and scaled by
                // cadence and the class cadence; move 0 freezes it.
                phase += dt * (5.5f + move * 5f) * move * Mathf.Clamp(cadence, .6f, 1.8f) * cad;
            }
            travel = 0f;
            // The scythe class steps its springs every frame here; Secondary returns early for it.
            if (grounded && idleStyle == 4) SmoothSecondary(dt);

            // The body is sampled at a fixed rate; a pending strike contact forces a sample.
            bool mustSample = forcePoseSample || contactPending;
            sampleRate = grounded
                ? (localHero ? AnimClock.HeroRate : AnimClock.OtherHeroRate)
                : AnimClock.MobRate(transform.position, stepRate);
            // The scheduled sample check is left to AnimClock.Due, which gets the gathered
            // seconds, the rate, the beat counter and .12.
            bool sampled = mustSample || AnimClock.Due(sampleAcc, sampleRate, ref beat, .12f);
            // For 1/30 s after a contact sample, scheduled samples are skipped so the contact
            // frame stays on screen.
            if (sampled && !mustSample && time < contactHold) sampled = false;
            if (!sampled) return;

            // The sample interval passed to Sample is clamped to 1/60..0.25 s, so long stalls
            // cannot overshoot the springs.
            float elapsed = Mathf.Clamp(sampleAcc, .016666668f, .25f);
            sampleAcc = 0f;
            forcePoseSample = false; PresentationSampleVersion++;
            float sampledPoseT = poseT;
            bool completeAfterContact = false;
            if (contactPending) {
                // The contact sample shows the pose exactly at strikeFrac. If StopPose was
                // deferred, or the pose already ran past its end, the pose finishes right after
                // this sample.
                sampledPoseT = strikeFrac; contactPending = false; contactShown = true; contactHold = time + 1f / 30f; completeAfterContact = stopAfterContact || poseT >= 1f;
            } else if (strikeFrac > 0f && !contactShown && sampledPoseT > strikeFrac) sampledPoseT = strikeFrac;
            Sample(sampledPoseT, elapsed, amp, stance, gStride, bob, roll, pitch, glide);
            if (completeAfterContact) { EndPose(); transform.localRotation = Quaternion.identity; }
        }

        /// <summary>
        /// Per-class multipliers, default 1 with no pitch or glide. Style 5 lengthens stride and
        /// pitch with heroRun; at heroRun 1, stride is 1.18 and pitch 16°.
        /// </summary>
        static void ClassGait(int style, out float cad, out float stride, out float bob, out float roll, out float pitch, out float glide, float heroRun = 0f) {
            cad = stride = bob = roll = 1f;
            pitch = glide = 0f;
            switch (style) {
                case 1: cad = .92f; bob = 1.35f; roll = 1.5f; pitch = 3f; break;
                case 2: cad = 1.08f; stride = 1.15f; bob = .7f; roll = .8f; pitch = 9f; break;
                case 3: cad = .95f; stride = .8f; bob = .45f; roll = .6f; pitch = -2f; glide = .05f; break;
                case 4: cad = .96f; stride = .84f; bob = .5f; roll = .55f; pitch = 5f; break;
                case 5: cad = 1.05f; stride = 1.1f + heroRun * .08f; bob = .8f; roll = .85f; pitch = 6f + heroRun * 10f; break;
            }
        }
        void ClassGait(out float cad, out float stride, out float bob, out float roll, out float pitch, out float glide) {
            ClassGait(idleStyle, out cad, out stride, out bob, out roll, out pitch, out glide, heroRun);
        }
        /// <summary>
        /// Forces the leg cache, so callers get rest positions even before the first gait sample.
        /// </summary>
        public Vector3 LegRest(bool left) { if (legLen <= 0f) CacheLegs(); return left ? legLRest : legRRest; }
        public float RestHipY { get { return baseHipY; } }

        void CacheLegs() {
            // Leg length equals the rest hip height, but never less than .2 × s.
            legLen = Mathf.Max(.2f * s, baseHipY); // the leg hangs from the hip pivot down to the floor
            // Cached once; PlantFeet later offsets the legs from these values, so they must be
            // captured while the legs are still at their built positions.
            legLRest = legL ? legL.localPosition : Vector3.zero;
            legRRest = legR ? legR.localPosition : Vector3.zero;
        }

        // Both feet share the cycle half a period apart; each is planted for the first
        // `stance` share of it.
        void GaitShape(float gStride, float gCad, out float amp, out float stance, out float cycle) {
            // Below full move, pace is move; at full move, cadence (at least 1) takes over, so
            // faster cadence raises amplitude and rate past the walk.
            float pace = move < .999f ? move : Mathf.Max(1f, cadence);
            // Leg swing amplitude in degrees, 22 at rest rising to 30; pace .5 gives Smooth(.59) ≈
            // .63, so about 27°.
            amp = Mathf.Lerp(22f, 30f, Smooth(pace / .85f)) * gStride;
            // Foot travel per stance: the chord swept by the leg over ±amp, for example 2 × .78 ×
            // sin 27° ≈ .71 m.
            float stride = 2f * legLen * Mathf.Sin(amp * Mathf.Deg2Rad);
            float rate = Mathf.Lerp(1f, 1.85f, Smooth(pace)) * gCad;
            // The planted share grows with stride and rate and shrinks with pace, held to .2..62.
            // Example: .71 × 1.425 / 3.2 ≈ .32, giving a cycle of .71 / .32 ≈ 2.2 m.
            stance = Mathf.Clamp(stride * rate / Mathf.Max(.05f, pace * 6.4f), .2f, .62f);
            // Metres of travel per full cycle, at least .2, so each planted foot moves backward
            // exactly as far as the body moves forward.
            cycle = Mathf.Max(.2f, stride / stance);
        }
        // u runs 0..1 over the cycle; the returned value is this leg's hip pitch.
        float LegAngle(float u, float amp, float stance, out bool planted, out float arc) {
            // While planted, the foot's horizontal offset (legLen × sin angle) moves linearly from
            // front to back, and asin turns it back into an angle, so the foot does not slide.
            float reach = Mathf.Sin(amp * Mathf.Deg2Rad);
            if (u < stance) {
                planted = true;
                arc = 0f;
                return Mathf.Asin(Mathf.Lerp(-reach, reach, u / stance)) * Mathf.Rad2Deg;
            }
            planted = false;
            // In swing, the leg eases back from +amp to −amp while the foot lifts on a sine arc,
            // up to .06 × s at mid-swing.
            float k = (u - stance) / (1f - stance);
            arc = Mathf.Sin(k * Mathf.PI) * .06f * s;
            return Mathf.Lerp(amp, -amp, Smooth(k));
        }

        // Landing squash: a keyed profile stepped on each beat.
        float GroundSquash() {
            // Called once per grounded sample and consumes the peak squash gathered since the last
            // one.
            float land = squashPeak; squashPeak = 0f;
            float prof = 0f;
            if (landStep >= 0) {
                // Keys advance only on 15 Hz key beats. For example, with landAmp .8 the profile
                // reads .8 (touchdown), .32, −.2, then 0 and ends.
                prof = landAmp * LandKeys[landStep];
                if (keyBeat) if (++landStep >= LandKeys.Length) landStep = -1;
            } else if (landArmed && land >= .3f) {
                // A high, non-falling squash is the owner's own crouch and passes straight through
                // without starting a profile.
                if (squash > .85f && squash >= lastSquashIn - .001f) prof = squash; // host crouch ramp
                else {
                    // A squash peak of at least .3 starts the profile at its second key with the
                    // larger of the peak and the last input.
                    landAmp = Mathf.Clamp01(Mathf.Max(land, lastSquashIn));
                    prof = landAmp; landStep = 1; landArmed = false;
                }
            }
            if (!landArmed && landStep < 0 && squash < .05f) landArmed = true;
            lastSquashIn = squash;
            // stretch for the marked samples
            if (stretchSamples > 0) { if (keyBeat) stretchSamples--; prof = -.6f; }
            return prof;
        }

        /// <summary>
        /// The order matters: legs and hips first, then the upper body, named modes, lunge, settle,
        /// hero blends and foot planting. Each layer overwrites or multiplies what came before.
        /// Finally the result is stored as the base for the next sample's blends.
        /// </summary>
        void Sample(float p, float sdt, float amp, float stance, float gStride, float gBob, float gRoll, float gPitch, float gGlide) {
            bool onGround = grounded;
            // the hero arms ride on a girdle offset from their rest anchors
            if (idleStyle == 5 && armL && armR) {
                if (!armRestSet) { armLRest = armL.localPosition; armRRest = armR.localPosition; armRestSet = true; }
                // Targets are zeroed here, so a pose that does not set them lets the girdle ease
                // home.
                girdleTL = girdleTR = Vector3.zero;
            }
            // Per-beat decays are scaled by this, keeping them fixed per second. At 30 Hz it is
            // .5, and at rates of 1 or less it is 15.
            float beats = 15f / Mathf.Max(1f, sampleRate);   // this sample measured in 15 Hz beats
            long tick = AnimClock.Tick;
            keyBeat = tick != lastTick15;
            lastTick15 = tick;
            // The dash counter restarts on the first sample of a dash.
            if (dashP >= 0f && prevDashP < 0f) dashSamples = 0;
            if (onGround) {
                if (dashP >= 0f && prevDashP < 0f) stretchSamples = 1;
                if (hover > .05f && prevHover <= .05f) stretchSamples = 1;
                // Landing after a hover peak above .3 starts the full profile at its first key.
                if (hover <= .001f && airPeak > .3f) { landAmp = 1f; landStep = 0; landArmed = false; } // touchdown
            }
            if (hover <= .001f) airPeak = 0f;
            // Run blend: 0 up to move .55, 1 from move .9.
            float runK = Smooth((move - .55f) / .35f);
            float reach = Mathf.Lerp(36f, 48f, runK) * move * gStride;
            float land = onGround ? GroundSquash() : squash;
            // Grounded rigs hover without the sine bob; the bob is only for the time-driven path.
            float hover2 = hover > 0f ? hover + (onGround ? 0f : Mathf.Sin(time * 3f) * .1f) : 0f;   // caster float+bob
            float sway = (1f - move) * Mathf.Sin(time * 1.1f);                                        // breath out of motion
            // Squash widens and shortens the hips by 8% per unit. land .5 gives (1.04, .96, 1.04),
            // and a negative value stretches.
            hips.localScale = new Vector3(1 + land * .08f, 1 - land * .08f, 1 + land * .08f);

            // --- legs + hips ---
            float sp, cp, legSwing, armPhase;
            bool gaitOn = onGround && move > .02f;
            bool plantL = true, plantR = true;
            float arcL = 0f, arcR = 0f, hump = 0f;
            stepL = stepR = false;
            if (onGround) {
                float aL = 0f, aR = 0f;
                float uL = Mathf.Repeat(phase / (Mathf.PI * 2f), 1f);
                // The right leg runs half a cycle behind the left.
                float uR = Mathf.Repeat(uL + .5f, 1f);
                if (gaitOn) {
                    aL = LegAngle(uL, amp, stance, out plantL, out arcL);
                    aR = LegAngle(uR, amp, stance, out plantR, out arcR);
                    // Only when stance is under .5 can both feet be off the ground; the hips then
                    // rise up to .02 × s on an arc across that flight gap.
                    if (!plantL && !plantR) hump = Mathf.Sin(Mathf.Clamp01(Mathf.Repeat(uL - stance, .5f) / Mathf.Max(.01f, .5f - stance)) * Mathf.PI) * .02f * s;
                    // a leg steps when its cycle wraps
                    if (move > .3f) { stepL = uL < prevUL; stepR = uR < prevUR; }
                }
                prevUL = uL; prevUR = uR;
                // Stride signal −1..1 from the leg difference, used for hip yaw, torso twist and
                // arm swing.
                sp = amp > .01f ? Mathf.Clamp((aL - aR) / (2f * amp), -1f, 1f) : 0f;
                // Eased so arms lag the legs; at 15 Hz each sample moves 60% of the way.
                armSig = Mathf.Lerp(armSig, sp, 1f - Mathf.Pow(.4f, beats));
                armPhase = armSig;
                // Contact pulse: positive and sine-shaped while the left foot is planted, negative
                // while the right is, and 0 when idle.
                cp = (gaitOn && plantL ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(uL / stance)) : 0f) - (gaitOn && plantR ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(uR / stance)) : 0f);
                legSwing = aL;
                // Hips dip at mid-stance with the run blend, more for bouncy classes, and style 2
                // adds a constant run crouch.
                float drop = (.03f * runK + Mathf.Max(0f, gBob - 1f) * .06f) * s * Mathf.Abs(cp) + (idleStyle == 2 ? .03f * s * runK : 0f);
                // When hurt, the hips sag while the right foot alone carries weight.
                float limp = hurt > 0f && gaitOn && plantR && !plantL ? hurt * move * .07f * s : 0f;
                hips.localPosition = new Vector3(sway * .015f * s, baseHipY - drop - limp - lean * .08f * s + hover2, 0f);
                hips.localRotation = Quaternion.Euler(0f, sp * 9f * move * Twist, -cp * 4f * move * gRoll + sway * 1.5f - turn * 8f * move);
                // Legs are children of the hips, so the hip yaw and roll are cancelled out of
                // them; leg pitch stays in the hips' parent frame.
                var unHip = Quaternion.Inverse(hips.localRotation);
                legL.localRotation = unHip * Quaternion.Euler(aL - lean * 25f, 0f, 0f);
                legR.localRotation = unHip * Quaternion.Euler(aR + lean * 35f, 0f, 0f);
            } else {
                sp = Mathf.Sin(phase);
                cp = Mathf.Cos(phase);
                armPhase = Mathf.Sin(phase - .3f);
                // Time-driven legs swing on sin(phase), with a sharper forward reach than back
                // swing.
                legSwing = (sp > 0f ? Mathf.Pow(sp, .8f) : sp * .85f) * reach;
                // Bounce peaks twice per cycle with |cos|, deeper when running, scaled by the
                // class bob; glide lifts the hips.
                float bounce = ((Mathf.Abs(cp) - .35f) * Mathf.Lerp(.06f, .1f, runK) * move * s - .03f * s * runK) * gBob + gGlide * move * s;
                hips.localPosition = new Vector3(sway * .015f * s, baseHipY + bounce - lean * .08f * s + hover2 - land * .12f * s, 0f);
                hips.localRotation = Quaternion.Euler(0f, sp * 9f * move, -cp * 4f * move * gRoll + sway * 1.5f - turn * 8f * move);
                legL.localRotation = Quaternion.Euler(legSwing - lean * 25f, 0f, 0f);
                float rear = sp < 0f ? Mathf.Pow(-sp, .8f) : -sp * .85f;
                legR.localRotation = Quaternion.Euler(rear * reach * (1f - hurt * .55f) + lean * 35f, 0f, 0f);
                if (hurt > 0f) hips.localPosition -= Vector3.up * (Mathf.Max(0f, -sp) * hurt * move * .07f * s);
            }

            // --- upper body ---
            float breathing = Mathf.Sin(time * 2.2f) * 2f;
            // Torso pitch sums lean, flinch, class run pitch, idle breathing (only when still) and
            // forward acceleration.
            torso.localRotation = Quaternion.Euler(lean * 28 - flinch * 18 + move * Mathf.Lerp(5 + gPitch * .4f, 11 + gPitch, runK) + breathing * (1 - move) + accel * 12f,
                aim * -28 - sp * 13 * move * Twist, cp * 2 * move + turn * 6 * move);

            // Example: lookYaw 37 becomes 3.7, rounded to 4, so 40°.
            float lookQ = Mathf.Round(Mathf.Clamp(lookYaw, -70f, 70f) / 10f) * 10f; // ten-degree buckets
            // The head takes 70% of the look and the torso 25%, the torso share fading out while
            // aiming.
            head.localRotation = Quaternion.Euler(-lean * 10 - move * 3, aim * 24 + sp * 6 * move + lookQ * .7f, -cp * 2 * move - turn * 3 * move);
            torso.localRotation = torso.localRotation * Quaternion.Euler(0, lookQ * .25f * (1f - aim), 0);
            if (flinch > .05f) {
                torso.localRotation = torso.localRotation * Quaternion.Euler(0, -flinchSide * 25f * flinch, flinchSide * 14f * flinch);
                head.localRotation = head.localRotation * Quaternion.Euler(-12f * flinch, -flinchSide * 15f * flinch, 0);
            }
            if (hurt > 0) {
                float tremble = Mathf.Sin(time * 7f) * 3f * hurt * (1 - move);
                torso.localRotation = torso.localRotation * Quaternion.Euler(14f * hurt + tremble, 0, -sp * 5 * hurt * move);
                head.localRotation = head.localRotation * Quaternion.Euler(8f * hurt, 0, 0);
            }

            // airborne: steps by the cosine sign, cape and scarf eased toward the run
            if (!onGround) {
                // cos(phase) changes sign twice per cycle, giving two footfalls; sin tells which
                // foot.
                if (move > .3f && Mathf.Sign(cp) != Mathf.Sign(lastCos)) onStep?.Invoke(sp > 0f);
                lastCos = cp;
                float back = move * 28 + lean * 55 + Mathf.Sin(time * (3 + move * 9)) * (3 + move * 6 + lean * 10);
                // The cape eases toward its target by 1 − .5^beats, half the way per 15 Hz beat.
                capeSwing = Mathf.Lerp(capeSwing, back, 1f - Mathf.Pow(.5f, beats));
                if (cape) cape.localRotation = Quaternion.Euler(capeSwing - lean * 28, 0, Mathf.Sin(time * 1.7f) * 2f);
                if (scarfT) scarfT.localRotation = Quaternion.Euler(25 + capeSwing * 1.4f, Mathf.Sin(time * 5f) * 10f * (move + lean), 15 + Mathf.Sin(time * 4f) * 6f);
                // Airborne, the orb anchor is placed directly; grounded samples spring it in Orb.
                if (orb) orb.localPosition = new Vector3(-.55f, .55f + Mathf.Sin(time * 2.5f) * .06f, reference05 ? .38f : .3f) * s;
            }

            // --- spell recoil punch (decays) ---
            if (recoil > 0) {
                torso.localRotation = torso.localRotation * Quaternion.Euler(-recoil * 14f, 0, 0);
                head.localRotation = head.localRotation * Quaternion.Euler(-recoil * 8f, 0, 0);
                hips.localPosition = hips.localPosition - Vector3.forward * recoil * .05f * s;
                // Decays .34 per beat, so a full recoil is gone in three beats.
                recoil = Mathf.Max(0f, recoil - .34f * beats);
            }

            // --- named states override the base pose ---
            int mode = 0;   // 0 base, 1 pose, 2 dash, 3 aim/draw, 4 melee, 5 idle flourish
            bool blockCharge = false;
            poseLegs = false;
            // Mode precedence: dash (only if this class has a dash pose), a playing pose, aim,
            // melee swing, then carry arms and flourish.
            if (dashP >= 0f && pose == Pose.None && DashPose(false)) mode = 2;
            else if (pose != Pose.None) {
                ApplyPose(p, false); mode = 1;
                // A shield charge is the Block pose during a dash for style 1; the legs kick on
                // dash keys and the hips sit at 97.8% height.
                if (pose == Pose.Block && dashP >= 0f && idleStyle == 1) { // shield charge
                    ChargeLegs();
                    head.localRotation = Quaternion.Euler(10f, 20f, 0f);
                    blockCharge = true;
                    var hp = hips.localPosition;
                    hips.localPosition = new Vector3(hp.x, baseHipY * .978f, hp.z);
                }
            } else if (aim > .01f) {
                mode = 3;
                if (weaponKind == WeaponKind.Bow) {
                    // Aim blends from the walking carry to the bow hold, the left arm raising the
                    // bow while the right draws back with draw.
                    armL.localRotation = Quaternion.Slerp(Quaternion.Euler(legSwing * .6f, 0, 8), Quaternion.Euler(-90f, 28f, 0), aim);
                    armR.localRotation = Quaternion.Slerp(Quaternion.Euler(-legSwing * .6f, 0, -8), Quaternion.Euler(-95f + draw * 15f, -20f - draw * 30f, 0), aim);
                    if (bowString) bowString.localPosition = new Vector3(0, 0, (-.12f + Mathf.Cos(70 * Mathf.Deg2Rad) * .22f - draw * .32f) * s);
                } else {
                    armR.localRotation = Quaternion.Slerp(Quaternion.Euler(-legSwing * .6f, 0, -8), Quaternion.Euler(-70f - draw * 50f, 0, -10), aim);
                    armL.localRotation = Quaternion.Slerp(Quaternion.Euler(legSwing * .6f, 0, 8), Quaternion.Euler(-60f, 20f, 10), aim);
                }
            } else if (swing >= 0f) {
                mode = 4;
                // Example: swing .5 gives −82.5°, while swing 1.2 is in recovery at t .6, giving
                // −72°.
                float a = swing < 1f ? Mathf.Lerp(0, -165, swing) : Mathf.Lerp(-165, -10, Mathf.Clamp01((swing - 1f) * 3f));
                armR.localRotation = Quaternion.Euler(a, 0, -10);
                armL.localRotation = Quaternion.Euler(swing < 1f ? -30 : 20, 0, 10);
                torso.localRotation = Quaternion.Euler((swing < 1f ? -12 : 18) + lean * 20f, swing < 1f ? 20 : -15, 0);
            } else {
                GaitArms(armPhase, reach, runK, sway);
                if (idleAnimT >= 0f && Flourish(sdt)) mode = 5;
            }

            // held lunge: the legs split while the lunge lasts, then ease back
            lungeExt = time < lungeHold ? 1f : Mathf.Max(0f, lungeExt - .5f * beats);
            // The split is skipped while dashing, shield-charging or hovering.
            bool lunging = onGround && lungeExt > 0f && mode != 2 && !blockCharge && hover <= 0f;
            if (lunging) {
                legL.localRotation = Quaternion.Euler(-28f * lungeExt, 0f, 0f);
                legR.localRotation = Quaternion.Euler(22f * lungeExt, 0f, 0f);
            }

            // Exit-to-base settle after an action or pose ends.
            bool action = mode == 1 || mode == 2 || mode == 4;
            bool fromAction, settle;
            if (onGround) {
                fromAction = lastMode == 1 || lastMode == 2 || lastMode == 4;
                // A grounded settle starts when entering a different non-action mode after an
                // action, or after aim unless going into a flourish. It also starts on an abrupt
                // stop from move above .3 to below .05, or when a lunge ends.
                settle = !action && lastMode != mode && (fromAction || lastMode == 3 && mode != 5);
                if (mode == 0 && sampledMove > .3f && move < .05f) settle = true;
                if (lungeShown && !lunging) { settle = true; fromAction = true; }
            } else {
                fromAction = lastMode == 1 || lastMode == 2;
                settle = mode == 0 && fromAction;
            }
            // The hero settles from full weight, others from .67. Entering an action, or aiming in
            // the air, cancels any settle.
            if (settle) { settleK = idleStyle == 5 ? 1f : .67f; settleFromAction = fromAction; }
            else if (action || !onGround && mode == 3) { settleK = 0f; settleFromAction = false; }
            bool legsGait = gaitOn && !lunging && !blockCharge && !poseLegs && mode != 2;
            // Legs are blended only if they are not carrying gait now or did not on the last
            // sample, so steady walking legs are never dragged back.
            bool settleLegs = !legsGait || !lastLegsGait;
            float settleW = 0f;
            if (settleK > 0f) {
                settleW = settleK;
                float w = 1f - settleK;
                // Slerps from last sample's rotation toward the new one. With settleK .67 the new
                // pose shows 33%; next beat, at .33, it shows 67%.
                armL.localRotation = Quaternion.Slerp(bArmL, armL.localRotation, w);
                armR.localRotation = Quaternion.Slerp(bArmR, armR.localRotation, w);
                torso.localRotation = Quaternion.Slerp(bTorso, torso.localRotation, w);
                head.localRotation = Quaternion.Slerp(bHead, head.localRotation, w);
                if (settleLegs) {
                    legL.localRotation = Quaternion.Slerp(bLegL, legL.localRotation, w);
                    legR.localRotation = Quaternion.Slerp(bLegR, legR.localRotation, w);
                }
                // The hero settles slower, at .26 per beat against .34.
                settleK -= (idleStyle == 5 ? .26f : .34f) * beats;
                // Blended legs count as non-gait, so the next sample blends them again until the
                // settle ends.
                if (settleLegs) legsGait = false;
            }
            lastLegsGait = legsGait;
            // Owners see the weight only for settles that came out of an action.
            SettleWeight = settleFromAction ? settleW : 0f;

            // hero: pose entry blend, girdle follow and blade tuck
            if (idleStyle == 5 && armRestSet) {
                // The entry blend applies only on pose samples; elsewhere entryK still runs down
                // in seconds.
                if (entryK > 0f) {
                    if (mode == 1) {
                        float e = Smooth(1f - entryK);
                        armL.localRotation = Quaternion.Slerp(bArmL, armL.localRotation, e);
                        armR.localRotation = Quaternion.Slerp(bArmR, armR.localRotation, e);
                        torso.localRotation = Quaternion.Slerp(bTorso, torso.localRotation, e);
                        head.localRotation = Quaternion.Slerp(bHead, head.localRotation, e);
                        if (poseLegs) {
                            legL.localRotation = Quaternion.Slerp(bLegL, legL.localRotation, e);
                            legR.localRotation = Quaternion.Slerp(bLegR, legR.localRotation, e);
                        }
                    }
                    entryK = Mathf.Max(0f, entryK - sdt / Mathf.Max(.01f, entryDur));
                }
                // Frame-rate-independent easing: at a 1/15 s sample the girdle covers 1 − e^−1.47
                // ≈ 77% of the gap.
                float follow = 1f - Mathf.Exp(-sdt * 22f);
                girdleL = Vector3.Lerp(girdleL, girdleTL, follow);
                girdleR = Vector3.Lerp(girdleR, girdleTR, follow);
                armL.localPosition = armLRest + girdleL * s;
                armR.localPosition = armRRest + girdleR * s;
                // Moves 9 units per second, so a full tuck takes about .11 s.
                bladeTuck = Mathf.MoveTowards(bladeTuck, mode == 1 && TuckPose ? 1f : 0f, sdt * 9f);
            }

            if (onGround) {
                // Hover from .3 to .9 blends the legs into a tucked sit.
                if (hover > .3f && mode != 2) { // hovering casters tuck their legs
                    float tuck = Mathf.Clamp01((hover - .3f) / .6f);
                    legL.localRotation = Quaternion.Slerp(legL.localRotation, Quaternion.Euler(-55f, 0f, 0f), tuck);
                    legR.localRotation = Quaternion.Slerp(legR.localRotation, Quaternion.Euler(-30f, 0f, 0f), tuck);
                }
                // Legs return to their rest positions when hovering, dashing, charging, leaning
                // deep or during the style-3 flourish, which bounces the hips; otherwise PlantFeet
                // seats them.
                if (hover > .001f || mode == 2 || blockCharge || lean > .5f || mode == 5 && idleStyle == 3) {
                    legL.localPosition = legLRest;
                    legR.localPosition = legRRest;
                } else {
                    PlantFeet(legsGait, plantL, plantR, arcL, arcR, hump);
                    // Glide lifts the hips after planting, so the feet float slightly for that
                    // class.
                    if (gGlide > 0f && legsGait && move > .02f) hips.localPosition += Vector3.up * gGlide * move * s;
                }
                Secondary(sdt);
                // One footfall per sample; if both legs wrapped together, the left is reported.
                if (stepL || stepR) Footfall(stepL);
            }
            lungeShown = lunging;

            // Stored after every layer, so the next settle or entry blends from exactly what was
            // shown.
            bArmL = armL.localRotation; bArmR = armR.localRotation;
            bTorso = torso.localRotation; bHead = head.localRotation;
            bLegL = legL.localRotation; bLegR = legR.localRotation;
            lastMode = mode;
            // Dash and spin counters advance per key beat, so their stepping does not speed up
            // with higher sample rates.
            if (dashP >= 0f && keyBeat) dashSamples++;
            if (pose == Pose.Spin && keyBeat) spinSamples++;
            prevDashP = dashP;
            prevHover = hover;
            sampledMove = move;

            flinch = Mathf.MoveTowards(flinch, 0f, .35f * beats);

            // --- idle flourish: only out of every action state ---
            bool eq = move < .05f && pose == Pose.None && aim < .01f && swing < 0f && lean < .05f && idleStyle >= 0 && !lunging;
            if (!eq) { idleWait = Random.Range(5f, 8f); idleAnimT = -1f; return; }
            // The countdown runs in sampled seconds; at zero the flourish starts on the next
            // sample that reaches the carry-arm branch.
            if (idleAnimT < 0f) {
                idleWait -= sdt;
                if (idleWait <= 0f) idleAnimT = 0f;
            }
        }

        // Carry arms by class: the free hand swings opposite the stride.
        void GaitArms(float spA, float stride, float runK, float idleShift) {
            // Running widens the arm swing and biases both arms forward, from −4° walking to −18°
            // running.
            float runArm = Mathf.Lerp(.75f, 1.05f, runK);
            float runBias = Mathf.Lerp(-4f, -18f, runK);
            float baseL = -spA * stride * runArm + runBias * move + lean * 40f;
            float baseR = spA * stride * runArm + runBias * move + lean * 40f;
            switch (idleStyle) {
                // PoseTune supplies the bow and shield arm offsets.
                case 0: armL.localRotation = Quaternion.Euler(baseL * .3f + PoseTune.BowArmPitch, 12, 8 + PoseTune.BowArmOut);
                        armR.localRotation = Quaternion.Euler(baseR, 0, -8 + idleShift * 2);
                        break;
                case 1: armL.localRotation = Quaternion.Euler(PoseTune.ShieldArmPitch + baseL * .35f, 0, PoseTune.ShieldArmOut);
                        armR.localRotation = Quaternion.Euler(baseR * 1.1f, 0, -12); break;
                case 2: armL.localRotation = Quaternion.Euler(baseL * .7f + 10, 0, 22 + idleShift * 2);
                        armR.localRotation = Quaternion.Euler(baseR * .7f + 10, 0, -22 + idleShift * 2); break;
                case 3: armR.localRotation = Quaternion.Euler(-14 + baseR * .25f, 0, -10);
                        armL.localRotation = Quaternion.Euler(baseL, 0, 8 + idleShift * 2); break;
                case 4: // wide scythe stance: lower right hand, quieter left
                    armR.localRotation = Quaternion.Euler(-10 + baseR * .12f + 6 * runK, 0, -10 + idleShift * 1.5f);
                    armL.localRotation = Quaternion.Euler(-14 - 8 * runK + baseL * .35f, 0, 9 + idleShift * 2); break;
                // The hero blends from a loose carry to a fixed run pose with heroRun, keeping
                // only a small ±6° stride signal when running.
                case 5: {
                    // carry blends into the run pose as the hero runs
                    Quaternion rightCarry = Quaternion.Euler(8 + baseR * .35f, 0, -16 + idleShift * 1.5f);
                    Quaternion leftCarry = Quaternion.Euler(baseL * .9f, 0, 10 + idleShift * 2);
                    Quaternion leftRun = Quaternion.Euler(68 + spA * 6f, 0, 14);
                    Quaternion rightRun = Quaternion.Euler(68 - spA * 6f, 0, -14);
                    armR.localRotation = Quaternion.Slerp(rightCarry, rightRun, heroRun);
                    armL.localRotation = Quaternion.Slerp(leftCarry, leftRun, heroRun);
                    break;
                }
                default: armL.localRotation = Quaternion.Euler(baseL, 0, 8 + idleShift * 2);
                         armR.localRotation = Quaternion.Euler(baseR, 0, -8 + idleShift * 2); break;
            }
            // Mirrored bodies negate arm roll; style 3's right arm is instead fixed at 20°.
            if (reference05) { // mirrored body: flip the roll
                var l = armL.localEulerAngles; l.z = -l.z;
                var r = armR.localEulerAngles; r.z = idleStyle == 3 ? 20 : -r.z;
                armL.localRotation = Quaternion.Euler(l); armR.localRotation = Quaternion.Euler(r);
            }
            // Each carry sample puts the bowstring back at rest after any draw.
            if (bowString) bowString.localPosition = new Vector3(0, 0, (-.12f + Mathf.Cos(70 * Mathf.Deg2Rad) * .22f) * s);
        }

        // Seats the hips so the planted feet touch the floor; swinging feet lift along their arc.
        void PlantFeet(bool gait, bool pL, bool pR, float arcL, float arcR, float hump) {
            if (!gait) { pL = pR = true; arcL = arcR = hump = 0f; }
            var rot = hips.localRotation;
            var scale = hips.localScale;
            var down = new Vector3(0, -legLen, 0);
            float footL = (rot * Vector3.Scale(scale, legLRest + legL.localRotation * down)).y;
            float footR = (rot * Vector3.Scale(scale, legRRest + legR.localRotation * down)).y;
            // Converts a world-up lift into the hips' local units under squash and tilt; it is at
            // least .3 so a steep tilt cannot blow it up.
            float scaleY = Mathf.Max(.3f, (rot * new Vector3(0, scale.y, 0)).y);
            var hp = hips.localPosition;
            // Keeps any crouch that earlier layers applied below the rest height.
            float sink = Mathf.Min(0f, hp.y - baseHipY);
            // A planted foot that would go below the floor at this height is fixed below by
            // sliding its leg pivot up.
            float hipY = pL || pR ? Mathf.Min(pL ? -footL : float.MaxValue, pR ? -footR : float.MaxValue) : Mathf.Max(-footL, -footR) + hump;
            hipY += sink;
            hips.localPosition = new Vector3(hp.x, hipY, hp.z);
            float max = .1f * s;
            float dL = -(hipY + footL) / scaleY, dR = -(hipY + footR) / scaleY;
            // A planted leg is raised only as far as needed and at most .1 × s. A swinging leg
            // adds its arc, capped .02 × s higher.
            float yL = pL ? Mathf.Clamp(dL, 0f, max) : Mathf.Min(arcL + Mathf.Max(0f, dL), max + .02f * s);
            float yR = pR ? Mathf.Clamp(dR, 0f, max) : Mathf.Min(arcR + Mathf.Max(0f, dR), max + .02f * s);
            legL.localPosition = legLRest + Vector3.up * yL;
            legR.localPosition = legRRest + Vector3.up * yR;
        }

        void Footfall(bool left) {
            var leg = left ? legL : legR;
            Footfalls++;
            LastFootLeft = left;
            // The foot position is the leg pivot dropped by the leg length, or the rig root when
            // the leg is missing.
            LastFootWorld = leg ? leg.TransformPoint(new Vector3(0f, -legLen, 0f)) : transform.position;
            onStep?.Invoke(left);
        }

        // Cape, scarf, offhand and orb follow the sampled body.
        void Secondary(float sdt) {
            // Style 4 returns here because SmoothSecondary already moves its cape, lantern and
            // scythe every frame.
            if (idleStyle == 4) return;
            float back = move * 28 + lean * 55 + accel * 30f + Mathf.Sin(time * (3 + move * 9)) * (3 + move * 6 + lean * 10);
            // The cape pitch is stepped on a spring and clamped to −6..95°, so it can't fold
            // through the body.
            capeSwing = Mathf.Clamp(capeP.Step(back, 2.2f, .45f, sdt), -6f, 95f);
            float capeYaw = Mathf.Clamp(capeR.Step(Mathf.Clamp(turn * 16f, -18f, 18f) * Mathf.Clamp01(move + lean), 2.2f, .45f, sdt), -18f, 18f);
            if (cape) cape.localRotation = Quaternion.Euler(capeSwing - lean * 28, 0, capeYaw + Mathf.Sin(time * 1.7f) * 2f);
            if (scarfT) scarfT.localRotation = Quaternion.Euler(25 + capeSwing * 1.4f, Mathf.Sin(time * 5f) * 10f * (move + lean), 15 + Mathf.Sin(time * 4f) * 6f);
            if (offhand && weaponKind == WeaponKind.Scythe) Lantern(sdt);
            else if (offhand && weaponKind == WeaponKind.Sword) { float raw = Mathf.Clamp(-accel * 10f, -8, 8), rawZ = Mathf.Clamp(turn * 8f * Mathf.Clamp01(move + .2f), -8, 8); OffhandSway = new Vector2(Mathf.Clamp(shieldY.Step(raw, 2.4f, .35f, sdt), -8, 8), Mathf.Clamp(shieldR.Step(rawZ, 2.4f, .35f, sdt), -8, 8)); }
            if (orb) Orb(sdt);
        }
        /// <summary>
        /// The scythe class twists its hips half as much.
        /// </summary>
        float Twist { get { return idleStyle == 4 ? .5f : 1f; } }

        // Frame-rate secondary motion for the scythe class: cape, lantern and scythe sway.
        void SmoothSecondary(float dt) {
            if (dt <= 0f) return;
            // Oscillates twice per gait cycle, once per step.
            float gait = Mathf.Sin(phase * 2f) * move;
            float capeTarget = move * 15f + lean * 34f + accel * 14f + gait * 1.8f +
                Mathf.Sin(time * (2.2f + move * 3f)) * (1.2f + move * 1.8f);
            capeSwing = Mathf.Clamp(capeP.Step(capeTarget, 1.5f, .62f, dt), -4f, 36f);
            float capeYaw = Mathf.Clamp(capeR.Step(Mathf.Clamp(turn * 12f, -12f, 12f) * Mathf.Clamp01(move + lean), 1.5f, .62f, dt), -12f, 12f);
            if (cape) cape.localRotation = Quaternion.Euler(capeSwing - lean * 18f, 0, capeYaw + Mathf.Sin(time * 1.3f) * 1.2f);
            if (offhand && weaponKind == WeaponKind.Scythe) {
                float x = Mathf.Clamp(lanternX.Step(Mathf.Clamp(accel * 24f + gait * 3f, -25f, 25f), 1.3f, .3f, dt), -28f, 28f);
                float z = Mathf.Clamp(lanternZ.Step(Mathf.Clamp(-turn * Mathf.Clamp01(move + .2f) * 22f, -25f, 25f), 1.3f, .3f, dt), -28f, 28f);
                // The lantern is set in world space from the rig root, so the arm's own rotation
                // does not swing it; roll carries a −8° bias.
                offhand.rotation = base.transform.rotation * Quaternion.Euler(x, 0, z - 8f);
            }
            // The scythe leans back on acceleration and rolls into turns.
            float sx = Mathf.Clamp(scytheX.Step(Mathf.Clamp(-accel * 12f, -9, 9), 1.8f, .5f, dt), -11, 11);
            float sz = Mathf.Clamp(scytheZ.Step(Mathf.Clamp(turn * 10f, -8, 8) * Mathf.Clamp01(move + .2f), 1.8f, .5f, dt), -10, 10);
            ScytheSway = Quaternion.Euler(sx, 0, sz);
        }

        // The lantern swings from the hand's measured acceleration, springs back and is clamped.
        void Lantern(float sdt) {
            var hp = offhand.position;
            // The interval is at least .05 s, which damps the difference quotients at high sample
            // rates.
            float safe = Mathf.Max(sdt, .05f);
            // The first sample seeds position and velocity, so there is no spike from the origin.
            if (!handReady) { handReady = true; handPos = hp; handVel = Vector3.zero; }
            var rv = (hp - handPos) / safe; handPos = hp;
            // Speeds above 40 m/s are treated as a teleport and zero both velocities.
            if (rv.sqrMagnitude > 40f * 40f) rv = handVel = Vector3.zero;         // respawn, not acceleration
            var localAccel = Quaternion.Inverse(base.transform.rotation) * ((rv - handVel) / safe); handVel = rv;
            // Forward acceleration pitches and sideways acceleration rolls, .6° per m/s², ±25°.
            // For example, 20 m/s² forward gives 12°.
            float rx = Mathf.Clamp(localAccel.z * .6f, -25f, 25f), rz = Mathf.Clamp(-localAccel.x * .6f, -25f, 25f);
            float x = Mathf.Clamp(lanternX.Step(rx, 1.3f, .3f, sdt), -28f, 28f);
            float z = Mathf.Clamp(lanternZ.Step(rz, 1.3f, .3f, sdt), -28f, 28f);
            offhand.rotation = base.transform.rotation * Quaternion.Euler(x, 0, z - 8f);
        }

        // The orb trails its bobbing anchor on a spring, never further than 0.3 m (scaled).
        void Orb(float sdt) {
            var local = new Vector3(-.55f, .55f + Mathf.Sin(time * 2.5f) * .06f, reference05 ? .38f : .3f) * s;
            var parent = orb.parent;
            if (!parent) { orb.localPosition = local; return; }
            var world = parent.TransformPoint(local);
            var eased = orbS.Step(world, 2.6f, .5f, sdt);
            float max = .3f * s; var offset = eased - world;
            // Past .3 × s the offset is clamped and the spring state is moved onto the limit with
            // velocity zeroed, so it cannot keep pushing outward.
            if (offset.sqrMagnitude > max * max) { offset = offset.normalized * max; orbS.x = world + offset; orbS.v = Vector3.zero; }
            // The world offset goes back into the parent's local space, so the orb follows the
            // body's rotation.
            orb.localPosition = local + parent.InverseTransformVector(offset);
        }

        // Alternating leg kicks, stepped on each dash key.
        void ChargeLegs() {
            // Key 0 kicks 42°, key 1 12°, key 2 −42°, key 3 −12°; the right leg mirrors.
            int q = dashSamples & 3; // key index mod 4
            float kick = q == 2 ? -42f : q == 1 ? 12f : q == 0 ? 42f : -12f;
            legL.localRotation = Quaternion.Euler(kick, 0, 0);
            legR.localRotation = Quaternion.Euler(-kick, 0, 0);
        }

        // --- idle flourish by weapon family ---
        bool Flourish(float sdt) {
            // Each flourish lasts 1.6 s; on finishing, the next wait is 6–10 s.
            idleAnimT += sdt;
            if (idleAnimT > 1.6f) { idleAnimT = -1f; idleWait = Random.Range(6f, 10f); return false; }
            // e rises and falls once over the flourish. q blends it in over the first 14% and out
            // over the last 14%; for example, at k .07, q is .5.
            float k = idleAnimT / 1.6f, e = Mathf.Sin(k * Mathf.PI), q = Smooth(Mathf.Min(k, 1 - k) / .14f);
            Quaternion a, b, h;
            switch (idleStyle) {
                case 0: a = Mirror(-70 * e, 30 * e, 8); b = Mirror(-50 * e + Mathf.Sin(k * 18) * 6 * e, -20 * e, -8); h = Quaternion.Euler(10 * e, 15 * e, 0); break;
                case 1: torso.localRotation = torso.localRotation * Quaternion.Euler(0, 0, Mathf.Sin(k * Mathf.PI * 4) * 8 * e);
                        h = Quaternion.Euler(0, 0, Mathf.Sin(k * Mathf.PI * 2) * 22 * e);
                        a = Mirror(-15 * e, 0, 8 + 25 * e); b = Mirror(-15 * e, 0, -8 - 25 * e); break;
                // staff flip snaps in 45 degree steps
                case 2: b = Mirror(-60 * e, Mathf.Floor(k * 16f) * 45 * e, -10);
                        a = Mirror(-10, 0, 12); h = Quaternion.Euler(8 * e, -12 * e, 0); break;
                case 3: a = Mirror(-55 * e, 35 * e, 0); b = Mirror(-55 * e, -35 * e, 0);
                        hips.localPosition = hips.localPosition + Vector3.up * .12f * e * s; // bounce
                        h = Quaternion.Euler(12 * e, 0, 0); break;
                case 4:
                    a = Mirror(-75 * e, 25 * e, 10); b = Mirror(-14 * e, 0, -12);
                    h = Quaternion.Euler(8 * e, -20 * e, 0); break;
                case 5:
                    a = Mirror(-62 * e, 38 * e, 6);
                    b = Mirror(-22 * e, -10 * e, -14);
                    h = Quaternion.Euler(14 * e - Mathf.Max(0f, Mathf.Sin(k * Mathf.PI * 3)) * 5 * e, 18 * e, 0);
                    break;
                // Styles without a flourish return false, so the carry arms stay.
                default: return false;
            }
            armL.localRotation = Quaternion.Slerp(armL.localRotation, a, q);
            armR.localRotation = Quaternion.Slerp(armR.localRotation, b, q);
            head.localRotation = Quaternion.Slerp(head.localRotation, h, q);
            return true;
        }

        /// <summary>
        /// Mirrored bodies negate the roll only.
        /// </summary>
        Quaternion Mirror(float x, float y, float z) { return Quaternion.Euler(x, y, reference05 ? -z : z); }

        // Legacy path: every motion variable is computed on the step-rate sample.
        void AnimateLegacy() {
            // hit-stop: the instant freeze that makes a hit land
            if (hitFreeze > 0f && !deadPose) { hitFreeze -= Time.deltaTime; return; }
            time += Time.deltaTime;

            // --- death ---
            if (deadPose) {
                deathT += Time.deltaTime;
                float k = Mathf.Clamp01(deathT / .35f);
                k = Mathf.Floor(k * 6f) / 6f; // stepped
                transform.localRotation = Quaternion.Euler(85f * k * fallSign, 0, fallTwist * k);
                transform.localPosition = new Vector3(0, .12f * k, .3f * k * fallSign);
                return;
            }

            // --- pose timer ---
            if (pose != Pose.None) {
                poseT += Time.deltaTime / poseDur;
                // A legacy pose simply ends at progress 1.
                if (poseT >= 1f) { pose = Pose.None; lungePose = lungePending = false; transform.localRotation = Quaternion.identity; }
            }

            if (orb) orb.localRotation = Quaternion.Euler(0, time * 90, 0);

            sampleAcc += Time.deltaTime;

            // class gait: the legacy path knows the first three classes
            float cad = 1f, stride = 1f, bob = 1f, roll = 1f, pitch = 0f, glide = 0f;
            // Only styles 1–3 get class gait here; others use neutral multipliers.
            if (idleStyle >= 1 && idleStyle <= 3) ClassGait(idleStyle, out cad, out stride, out bob, out roll, out pitch, out glide);
            if (prevMove < .05f && move >= .05f) { phase = 0f; lastCos = 1f; } // step-in starts on contact
            prevMove = move;
            // Legacy phase always runs on time.
            phase += Time.deltaTime * (5.5f + move * 5f) * move * Mathf.Clamp(cadence, .6f, 1.8f) * cad;

            // A forced pose sample bypasses the rate.
            if (sampleAcc < 1f / stepRate && !forcePoseSample) return;
            sampleAcc = 0f; forcePoseSample = false; PresentationSampleVersion++;

            // --- legs and hips ---
            float sp = Mathf.Sin(phase), cp = Mathf.Cos(phase);
            float runK = Smooth((move - .55f) / .35f);
            float reach = Mathf.Lerp(36f, 48f, runK) * move * stride;
            float legSwing = (sp > 0 ? Mathf.Pow(sp, .8f) : sp * .85f) * reach;
            float bounce = ((Mathf.Abs(cp) - .35f) * Mathf.Lerp(.06f, .1f, runK) * move * s - .03f * s * runK) * bob + glide * move * s;
            float hover2 = hover > 0 ? hover + Mathf.Sin(time * 3f) * .1f : 0f;
            float sway = (1f - move) * Mathf.Sin(time * 1.1f);
            hips.localPosition = new Vector3(sway * .015f * s, baseHipY + bounce - lean * .08f * s + hover2 - squash * .12f * s, 0);
            hips.localScale = new Vector3(1 + squash * .08f, 1 - squash * .08f, 1 + squash * .08f);
            hips.localRotation = Quaternion.Euler(0, sp * 9f * move, -cp * 4f * move * roll + sway * 1.5f - turn * 8f * move);
            legL.localRotation = Quaternion.Euler(legSwing - lean * 25, 0, 0);
            float rear = sp < 0 ? Mathf.Pow(-sp, .8f) : -sp * .85f;
            legR.localRotation = Quaternion.Euler(rear * reach * (1f - hurt * .55f) + lean * 35f, 0, 0);
            if (hurt > 0f) {
                float up = Mathf.Max(0f, -sp) * hurt * move * .07f * s;
                hips.localPosition = hips.localPosition - Vector3.up * up;
            }

            // --- upper body ---
            float breathing = Mathf.Sin(time * 2.2f) * 2f;
            torso.localRotation = Quaternion.Euler(lean * 28 - flinch * 18 + move * Mathf.Lerp(5 + pitch * .4f, 11 + pitch, runK) + breathing * (1 - move) + accel * 12f,
                aim * -28 - sp * 13 * move, cp * 2 * move + turn * 6 * move);
            float lookQ = Mathf.Round(Mathf.Clamp(lookYaw, -70f, 70f) / 10f) * 10f; // ten-degree buckets
            head.localRotation = Quaternion.Euler(-lean * 10 - move * 3, aim * 24 + sp * 6 * move + lookQ * .7f, -cp * 2 * move - turn * 3 * move);
            torso.localRotation = torso.localRotation * Quaternion.Euler(0, lookQ * .25f * (1f - aim), 0);
            if (flinch > .05f) {
                torso.localRotation = torso.localRotation * Quaternion.Euler(0, -flinchSide * 25f * flinch, flinchSide * 14f * flinch);
                head.localRotation = head.localRotation * Quaternion.Euler(-12f * flinch, -flinchSide * 15f * flinch, 0);
            }
            if (hurt > 0f) {
                float tremble = Mathf.Sin(time * 7f) * 3f * hurt * (1 - move);
                torso.localRotation = torso.localRotation * Quaternion.Euler(14f * hurt + tremble, 0, -sp * 5 * hurt * move);
                head.localRotation = head.localRotation * Quaternion.Euler(8f * hurt, 0, 0);
            }

            // a step on each cosine sign change
            if (move > .3f && Mathf.Sign(cp) != Mathf.Sign(lastCos)) onStep?.Invoke(sp > 0f);
            lastCos = cp;

            // --- cape / scarf trail the run ---
            float back = move * 28 + lean * 55 + Mathf.Sin(time * (3 + move * 9)) * (3 + move * 6 + lean * 10);
            // The cape moves halfway to its target each sample.
            capeSwing = Mathf.Lerp(capeSwing, back, .5f);
            if (cape) cape.localRotation = Quaternion.Euler(capeSwing - lean * 28, 0, Mathf.Sin(time * 1.7f) * 2f);
            if (scarfT) scarfT.localRotation = Quaternion.Euler(25 + capeSwing * 1.4f, Mathf.Sin(time * 5f) * 10f * (move + lean), 15 + Mathf.Sin(time * 4f) * 6f);
            if (orb) orb.localPosition = new Vector3(-.55f, .55f + Mathf.Sin(time * 2.5f) * .06f, reference05 ? .38f : .3f) * s;

            // --- spell recoil punch (decays) ---
            if (recoil > 0) {
                torso.localRotation = torso.localRotation * Quaternion.Euler(-recoil * 14f, 0, 0);
                head.localRotation = head.localRotation * Quaternion.Euler(-recoil * 8f, 0, 0);
                hips.localPosition = hips.localPosition - Vector3.forward * recoil * .05f * s;
                // Decays .34 per sample regardless of rate.
                recoil = Mathf.Max(0f, recoil - .34f);
            }

            // --- named states override the base pose ---
            int mode = 0;   // 0 base, 1 pose, 2 dash, 3 aim/draw, 4 melee
            if (dashP >= 0 && pose == Pose.None && DashPose(true)) mode = 2;
            else if (pose != Pose.None) { ApplyPose(poseT, true); mode = 1; }
            else if (aim > .01f) {
                mode = 3;
                if (weaponKind == WeaponKind.Bow) {
                    armL.localRotation = Quaternion.Slerp(Quaternion.Euler(legSwing * .6f, 0, 8), Quaternion.Euler(-90f, 28f, 0), aim);
                    armR.localRotation = Quaternion.Slerp(Quaternion.Euler(-legSwing * .6f, 0, -8), Quaternion.Euler(-95f + draw * 15f, -20f - draw * 30f, 0), aim);
                    if (bowString) bowString.localPosition = new Vector3(0, 0, (-.12f + Mathf.Cos(70 * Mathf.Deg2Rad) * .22f - draw * .32f) * s);
                } else {
                    armR.localRotation = Quaternion.Slerp(Quaternion.Euler(-legSwing * .6f, 0, -8), Quaternion.Euler(-70f - draw * 50f, 0, -10), aim);
                    armL.localRotation = Quaternion.Slerp(Quaternion.Euler(legSwing * .6f, 0, 8), Quaternion.Euler(-60f, 20f, 10), aim);
                }
            } else if (swing >= 0f) {
                mode = 4;
                float a = swing < 1f ? Mathf.Lerp(0, -165, swing) : Mathf.Lerp(-165, -10, Mathf.Clamp01((swing - 1f) * 3f));
                armR.localRotation = Quaternion.Euler(a, 0, -10);
                armL.localRotation = Quaternion.Euler(swing < 1f ? -30 : 20, 0, 10);
                torso.localRotation = Quaternion.Euler((swing < 1f ? -12 : 18) + lean * 20f, swing < 1f ? 20 : -15, 0);
            } else if (idleAnimT < 0f || !IdleFlourish()) {
                // carry arms: the free hand swings opposite the stride
                float runArm = Mathf.Lerp(.75f, 1.05f, runK);
                float runBias = Mathf.Lerp(-4f, -18f, runK);
                float armPhase = Mathf.Sin(phase - .3f);
                float baseL = -armPhase * reach * runArm + runBias * move + lean * 40f;
                float baseR = armPhase * reach * runArm + runBias * move + lean * 40f;
                switch (idleStyle) {
                    case 0: armL.localRotation = Quaternion.Euler(baseL * .3f + PoseTune.BowArmPitch, 12, 8 + PoseTune.BowArmOut);
                            armR.localRotation = Quaternion.Euler(baseR, 0, -8 + sway * 2);
                            break;
                    case 1: armL.localRotation = Quaternion.Euler(PoseTune.ShieldArmPitch + baseL * .35f, 0, PoseTune.ShieldArmOut);
                            armR.localRotation = Quaternion.Euler(baseR * 1.1f, 0, -12); break;
                    case 2: armL.localRotation = Quaternion.Euler(baseL * .7f + 10, 0, 22 + sway * 2);
                            armR.localRotation = Quaternion.Euler(baseR * .7f + 10, 0, -22 + sway * 2); break;
                    case 3: armR.localRotation = Quaternion.Euler(-14 + baseR * .25f, 0, -10);
                            armL.localRotation = Quaternion.Euler(baseL, 0, 8 + sway * 2); break;
                    default: armL.localRotation = Quaternion.Euler(baseL, 0, 8 + sway * 2);
                             armR.localRotation = Quaternion.Euler(baseR, 0, -8 + sway * 2); break;
                }
                if (reference05) { // mirrored body: flip the roll
                    var eulerL = armL.localEulerAngles; eulerL.z = -eulerL.z;
                    var eulerR = armR.localEulerAngles; eulerR.z = idleStyle == 3 ? 20 : -eulerR.z;
                    armL.localRotation = Quaternion.Euler(eulerL); armR.localRotation = Quaternion.Euler(eulerR);
                }
                if (bowString) bowString.localPosition = new Vector3(0, 0, (-.12f + Mathf.Cos(70 * Mathf.Deg2Rad) * .22f) * s);
            }

            // Exit-to-base settle after a pose or dash ends.
            if (mode == 0 && (lastMode == 1 || lastMode == 2)) settleK = .67f;
            else if (mode != 0) settleK = 0f;
            if (settleK > 0f && lastMode >= 0) {
                float w = 1f - settleK;
                armL.localRotation = Quaternion.Slerp(bArmL, armL.localRotation, w);
                armR.localRotation = Quaternion.Slerp(bArmR, armR.localRotation, w);
                torso.localRotation = Quaternion.Slerp(bTorso, torso.localRotation, w);
                head.localRotation = Quaternion.Slerp(bHead, head.localRotation, w);
                legL.localRotation = Quaternion.Slerp(bLegL, legL.localRotation, w);
                legR.localRotation = Quaternion.Slerp(bLegR, legR.localRotation, w);
                settleK -= .34f;
            }
            bArmL = armL.localRotation; bArmR = armR.localRotation;
            bTorso = torso.localRotation; bHead = head.localRotation;
            bLegL = legL.localRotation; bLegR = legR.localRotation;
            lastMode = mode;

            flinch = Mathf.MoveTowards(flinch, 0f, .35f);

            // --- idle flourish: only out of every action state ---
            bool eq = move < .05f && pose == Pose.None && aim < .01f && swing < 0 && lean < .05f && idleStyle >= 0;
            if (!eq) { idleWait = Random.Range(5f, 8f); idleAnimT = -1f; return; }
            if (idleAnimT < 0) {
                // The wait counts down by the nominal sample interval.
                idleWait -= 1f / stepRate;
                if (idleWait <= 0f) idleAnimT = 0f;
            }
        }
        /// <summary>
        /// Poses held while dashing, by class. A false return lets Sample fall through to other
        /// modes, which happens for the legacy path in styles 4 and 5 and for every unlisted style.
        /// </summary>
        bool DashPose(bool legacy) { // poses held while dashing
            float p = Mathf.Clamp01(dashP);
            switch (idleStyle) {
                // The roll turns in 45° steps over the dash; p .3 gives floor(2.4) = 2, so 90°.
                // The hips drop to 55% height.
                case 0: float ang = Mathf.Floor(p * 8f) * 45f; // segmented rolling tuck
                    hips.localRotation = Quaternion.Euler(ang, 0, 0);
                    hips.localPosition = new Vector3(0, baseHipY * .55f, 0);
                    legL.localRotation = Quaternion.Euler(-80, 0, 0); legR.localRotation = Quaternion.Euler(-70, 0, 0);
                    armL.localRotation = Quaternion.Euler(-120, 0, 20); armR.localRotation = Quaternion.Euler(-120, 0, -20);
                    return true;
                case 1: armL.localRotation = Quaternion.Euler(-85, 40, 0); armR.localRotation = Quaternion.Euler(-20, -10, -20);
                    torso.localRotation = Quaternion.Euler(30, -25, 0); head.localRotation = Quaternion.Euler(10, 20, 0);
                    // The native path kicks per key beat through ChargeLegs; legacy swings the
                    // legs on a sine of dash progress.
                    if (!legacy) { ChargeLegs(); return true; }
                    legL.localRotation = Quaternion.Euler(Mathf.Sin(p * 18) * 50f, 0, 0);
                    legR.localRotation = Quaternion.Euler(-Mathf.Sin(p * 18) * 50f, 0, 0);
                    return true;
                case 2: armL.localRotation = Quaternion.Euler(50, 0, 30); armR.localRotation = Quaternion.Euler(50, 0, -30);
                    torso.localRotation = Quaternion.Euler(40, 0, 0);
                    legL.localRotation = Quaternion.Euler(Mathf.Sin(p * 22) * 60f, 0, 0);
                    legR.localRotation = Quaternion.Euler(-Mathf.Sin(p * 22) * 60f, 0, 0);
                    return true;
                case 4: if (legacy) return false;
                    torso.localRotation = Quaternion.Euler(25, 0, 0);
                    head.localRotation = Quaternion.Euler(-12, 0, 0);
                    // asymmetric: free arm up, scythe arm back
                    armR.localRotation = Quaternion.Euler(40, 0, reference05 ? 14 : -14);
                    armL.localRotation = Quaternion.Euler(-35, 10, reference05 ? -12 : 12);
                    legL.localRotation = Quaternion.Euler(20, 0, 0);
                    legR.localRotation = Quaternion.Euler(30, 0, 0); return true;
                case 5: if (legacy) return false;
                    torso.localRotation = Quaternion.Euler(32, 0, 0); head.localRotation = Quaternion.Euler(-14, 0, 0);
                    armL.localRotation = Quaternion.Euler(-88, 6, reference05 ? -6 : 6);
                    armR.localRotation = Quaternion.Euler(58, 0, reference05 ? 18 : -18);
                    legL.localRotation = Quaternion.Euler(-38, 0, 0); legR.localRotation = Quaternion.Euler(34, 0, 0);
                    return true;
                default: return false; // sword carries its lunge in the body
            }
        }
        // Idle flourish for the legacy path, stepped at the sample rate.
        bool IdleFlourish() {
            // Advances by the nominal sample interval; returns true even for styles without a
            // case.
            idleAnimT += 1f / stepRate;
            if (idleAnimT > 1.6f) { idleAnimT = -1f; idleWait = Random.Range(6f, 10f); return false; }
            float k = idleAnimT / 1.6f, e = Mathf.Sin(k * Mathf.PI);
            switch (idleStyle) {
                case 0:
                    armL.localRotation = Quaternion.Euler(-70 * e, 30 * e, 8);
                    armR.localRotation = Quaternion.Euler(-50 * e + Mathf.Sin(k * 18) * 6 * e, -20 * e, -8);
                    head.localRotation = Quaternion.Euler(10 * e, 15 * e, 0);
                    break;
                case 1:
                    torso.localRotation = torso.localRotation * Quaternion.Euler(0, 0, Mathf.Sin(k * Mathf.PI * 4) * 8 * e);
                    head.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(k * Mathf.PI * 2) * 22 * e);
                    armL.localRotation = Quaternion.Euler(-15 * e, 0, 8 + 25 * e);
                    armR.localRotation = Quaternion.Euler(-15 * e, 0, -8 - 25 * e);
                    break;
                case 2:
                    armR.localRotation = Quaternion.Euler(-60 * e, Mathf.Floor(k * 16f) * 45 * e, -10);
                    armL.localRotation = Quaternion.Euler(-10, 0, 12);
                    head.localRotation = Quaternion.Euler(8 * e, -12 * e, 0);
                    break;
                case 3:
                    armL.localRotation = Quaternion.Euler(-55 * e, 35 * e, 0);
                    armR.localRotation = Quaternion.Euler(-55 * e, -35 * e, 0);
                    hips.localPosition = hips.localPosition + Vector3.up * .12f * e * s;
                    head.localRotation = Quaternion.Euler(12 * e, 0, 0);
                    break;
            }
            return true;
        }

        // p = pose progress (0..1); the native path times strikes to the known contact point.
        void ApplyPose(float p, bool legacy) {
            // On the native path, with a known strike, each strike pose recomputes its phase
            // boundaries so the hit lands exactly at strikeFrac. sp marks the beat of the
            // crouch-and-rise applied after the switch.
            bool shown = !legacy && strikeFrac > 0f;
            float strike = strikeFrac, sp = -1f;   // sp: beat of the crouch-rise, <0 none
            switch (pose) {
                case Pose.KiCharge: {
                    // held is in seconds: a takes .2 s to reach full, w 1.5 s, and the tremble
                    // starts once w passes .97.
                    float held = p * poseDur, a = Smooth(held / .2f), w = Mathf.Clamp01(held / 1.5f), tremble = w > .97f ? Mathf.Sin(time * 70) * 1.2f : 0;
                    torso.localRotation = Quaternion.Euler(-5 * a + tremble, 40 * a, 2 * a);
                    girdleTL = new Vector3(.08f, -.03f, .09f) * a;
                    girdleTR = new Vector3(.02f, 0, -.05f) * a;
                    Vector3 h = new Vector3(.21f, .15f, .2f), lap = new Vector3(.21f, .03f, .25f);
                    Reach(armL, h, 25 * a, a);
                    Reach(armR, lap, -35 * a, a);
                    head.localRotation = Quaternion.Euler(4 * a, -36 * a, 0);
                    // Standing splits the legs; moving only crouches, leaving the gait legs alone.
                    if (move < .2f) Split((.07f + .07f * w) * a, false); else Crouch(.05f * a);
                    sp = -1;
                    break;
                }
                case Pose.KiPush: {
                    float sink = .14f, rec = .12f;
                    // Example: strike .3 gives rec = clamp(.28) = .14 and sink .16, so the push
                    // completes exactly at the strike.
                    if (shown) { rec = Mathf.Clamp(strike - .02f, .05f, .14f); sink = strike - rec; }
                    // l is the push extension, dip the sink before it, and ov the recovery
                    // afterward.
                    float l = p < sink ? 0 : Smooth((p - sink) / rec), dip = p < sink ? Smooth(p / sink) : 0, ov = p > sink + rec ? Smooth((p - sink - rec) / Mathf.Max(.05f, 1 - sink - rec)) : 0;
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(-7f - 4 * dip, 13f, l) - 6 * ov * (1 - ov) * 4, Mathf.Lerp(42 + 6 * dip, -6, l), 0);
                    girdleTL = Vector3.Lerp(new Vector3(.08f, -.03f, .09f), new Vector3(.06f, 0, .12f), l);
                    girdleTR = Vector3.Lerp(new Vector3(.02f, 0, -.05f), new Vector3(-.06f, 0, .12f), l);
                    Reach(armL, Vector3.Lerp(new Vector3(.21f, .15f, .2f), new Vector3(.03f, .47f, .9f), l), Mathf.Lerp(25, 70, l), 1);
                    Reach(armR, Vector3.Lerp(new Vector3(.21f, .03f, .25f), new Vector3(-.03f, .4f, .9f), l), Mathf.Lerp(-35, -70, l), 1);
                    head.localRotation = Quaternion.Euler(Mathf.Lerp(4, -2, l), Mathf.Lerp(-36, 4, l), 0);
                    sp = sink;
                    break;
                }
                case Pose.BladeCut: {
                    // the cut overshoots through the contact point
                    float pre = .26f, peak = .5f;
                    // The strike sits 56.5% into the sweep. Example: strike .5 gives peak .55 and
                    // pre .19.
                    if (shown) { peak = Mathf.Clamp(Mathf.Min(.55f, (strike - .05f) / .565f, (1 - strike) / .435f), .18f, .55f); pre = Mathf.Max(.04f, strike - .565f * peak); }
                    // The windup pulls back to −.3, then the sweep runs unclamped to 1.05,
                    // overshooting past the end.
                    float u = p < pre ? -Smooth(p / pre) * .3f : Mathf.LerpUnclamped(-.3f, 1.05f, Smooth((p - pre) / peak));
                    float side = poseSide > 0f ? 1f : -1f;
                    float w = Mathf.Clamp01((u + .3f) / 1.35f), f = Mathf.Clamp01(u), yaw = Mathf.LerpUnclamped(72f, -84f, u) * side;
                    float armPitch = side > 0 ? Mathf.Lerp(-152f, -42f, w) : Mathf.Lerp(-44f, -150f, w);
                    armR.localRotation = Quaternion.Euler(armPitch, yaw, 0f);
                    Reach(armL, Vector3.Lerp(new Vector3(.02f, .32f, .36f), new Vector3(-.32f, .04f, -.08f), Smooth(f)), 0f, 1f);
                    girdleTR = new Vector3(0f, 0f, Mathf.Lerp(-.04f, .09f, f));
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(-5f, 15f, f), yaw * .45f, -side * 7f * f);
                    head.localRotation = Quaternion.Euler(4f * f, -yaw * .25f, 0);
                    sp = pre;
                    break;
                }
                case Pose.BladeWheel: {
                    // the raise drops into a long sweep; the recovery is slower than the hit
                    float pre = .24f, peak = .6f;
                    // The strike sits 44% into the drop; the drop can't exceed what remains after
                    // the strike allows.
                    if (shown) { peak = Mathf.Clamp(Mathf.Min(.65f, (strike - .05f) / .44f, (1 - strike) / .56f), .22f, .65f); pre = Mathf.Max(.05f, strike - .44f * peak); }
                    float raise = Smooth(p / pre), drop = p < pre ? 0f : Smooth((p - pre) / peak);
                    float pitch = p < pre ? Mathf.Lerp(-70f, -205f, raise) : Mathf.Lerp(-205f, 48f, drop);
                    armR.localRotation = Quaternion.Euler(pitch, -8f, 0f);
                    Reach(armL, p < pre ? Vector3.Lerp(new Vector3(-.1f, .4f, .35f), new Vector3(-.35f, .75f, .2f), raise) : Vector3.Lerp(new Vector3(-.35f, .75f, .2f), new Vector3(-.5f, .15f, -.4f), drop), 0f, 1f);
                    girdleTR = new Vector3(0f, p < pre ? .05f * raise : Mathf.Lerp(.05f, .1f, drop), 0f);
                    torso.localRotation = Quaternion.Euler(p < pre ? -14f * raise : Mathf.Lerp(-14f, 30f, drop), p < pre ? 18f * raise : Mathf.Lerp(18f, -12f, drop), 0f);
                    head.localRotation = Quaternion.Euler(p < pre ? -10f * raise : Mathf.Lerp(-10f, 10f, drop), 0f, 0f);
                    if (p < pre) hips.localPosition = hips.localPosition + Vector3.up * .05f * s * raise;
                    sp = pre;
                    break;
                }
                case Pose.Clap: {
                    // The default hit is .6. Hands spread over the first 60% of pre, meet over the
                    // rest, then dissolve to rest by the hit.
                    float hit = shown ? strike : .6f, pre = hit * .45f;
                    float hi = Smooth(p / (pre * .6f)), meet = Smooth((p - pre * .6f) / (pre * .4f)), dis = Smooth((p - pre) / Mathf.Max(.05f, hit - pre));
                    // Computed in unscaled units (Reach multiplies by s), so the rest targets sit
                    // just below the current hip height.
                    float rise = .4f * dis, hipY = baseHipY / s - rise;
                    Vector3 restL = new Vector3(-.14f, -hipY + .08f, .62f), restR = new Vector3(.14f, -hipY + .08f, .62f);
                    Vector3 ta = p < pre ? Vector3.Lerp(Vector3.Lerp(new Vector3(-.3f, .4f, .3f), new Vector3(-.62f, .5f, .3f), hi), new Vector3(.02f, .4f, .56f), meet) : Vector3.Lerp(new Vector3(.02f, .4f, .56f), restL, dis);
                    Vector3 tb = p < pre ? Vector3.Lerp(Vector3.Lerp(new Vector3(.3f, .4f, .3f), new Vector3(.62f, .5f, .3f), hi), new Vector3(-.02f, .4f, .56f), meet) : Vector3.Lerp(new Vector3(-.02f, .4f, .56f), restR, dis);
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(-4 * hi, 58, dis), 0, 0);
                    girdleTL = new Vector3(.05f * meet, 0, .07f * meet);
                    girdleTR = new Vector3(-.05f * meet, 0, .07f * meet);
                    Reach(armL, ta, 80, 1f);
                    Reach(armR, tb, -80, 1f);
                    head.localRotation = Quaternion.Euler(Mathf.Lerp(0, -30, dis), 0, 0);
                    // The legs split as the body rises; between the meet and the rise they hold a
                    // tiny .01 split.
                    if (dis > 0) Split(rise, false); else if (p >= pre) Split(.01f, false);
                    sp = -1;
                    break;
                }
                case Pose.Command: {
                    // The pointing arm rises over the first quarter of the pose.
                    float a = Smooth(p / .25f);
                    torso.localRotation = Quaternion.Euler(-6 * a, -34 * a, 0);
                    girdleTL = new Vector3(0, .03f, .1f) * a;
                    Reach(armL, Vector3.Lerp(new Vector3(-.36f, -.05f, .05f), new Vector3(.12f, .62f, .98f), a), 90 * a, 1f);
                    Reach(armR, new Vector3(.48f, -.06f, -.3f), 0, a);
                    head.localRotation = Quaternion.Euler(8 * a, 30 * a, 0);
                    if (move < .2f) Split(.08f * a, true); else Crouch(.04f * a);
                    sp = -1;
                    break;
                }
                case Pose.PowerUp: {
                    // a builds up over .3 and b flexes outward from .35 to .6; the shake scales
                    // with a.
                    float a = Smooth(p / .3f), b = Smooth((p - .35f) / .25f), shake = Mathf.Sin(time * 55) * 1.6f * a;
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(10 * a, -16f, b) + shake, 0, shake * .5f);
                    girdleTL = new Vector3(-.02f, -.03f, -.06f) * a;
                    girdleTR = new Vector3(.02f, -.03f, -.06f) * a;
                    Reach(armL, Vector3.Lerp(new Vector3(-.2f, .25f, .35f), new Vector3(-.56f, -.02f, -.22f), b), 0, a);
                    Reach(armR, Vector3.Lerp(new Vector3(.2f, .25f, .35f), new Vector3(.56f, -.02f, -.22f), b), 0, a);
                    head.localRotation = Quaternion.Euler(Mathf.Lerp(14 * a, -24, b), 0, 0);
                    Wide(.12f * a);
                    sp = -1;
                    break;
                }
                case Pose.Punch: {
                    float wind = .6f, fire = .1f;
                    // Example: strike .5 gives fire .1 and wind .4.
                    if (shown) { fire = Mathf.Clamp(strike * .2f, .05f, .12f); wind = strike - fire; }
                    float c = Smooth(p / Mathf.Max(.05f, wind)), fi = p < wind ? 0 : Smooth((p - wind) / fire);
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(-4 * c, 12, fi), Mathf.Lerp(-38 * c, 30, fi), 0);
                    girdleTL = Vector3.Lerp(new Vector3(0, 0, -.06f) * c, new Vector3(.06f, .01f, .14f), fi);
                    girdleTR = Vector3.Lerp(new Vector3(0, 0, .04f) * c, new Vector3(0, 0, -.06f), fi);
                    Reach(armL, Vector3.Lerp(Vector3.Lerp(new Vector3(-.36f, -.05f, .05f), new Vector3(-.3f, .06f, -.12f), c), new Vector3(.04f, .5f, 1.05f), fi), 90 * fi, 1f);
                    Reach(armR, Vector3.Lerp(Vector3.Lerp(new Vector3(.36f, -.05f, .05f), new Vector3(.16f, .44f, .42f), c), new Vector3(.32f, .05f, -.14f), fi), 0, 1f);
                    head.localRotation = Quaternion.Euler(Mathf.Lerp(3, -2, fi), Mathf.Lerp(30 * c, -8, fi), 0);
                    Split(Mathf.Lerp(.05f * c, .12f, fi), false);
                    sp = -1;
                    break;
                }
                case Pose.Jab: {
                    // The lead arm extends by .45, then retracts 60% after .7.
                    float fire = Smooth(p / .45f) * (1 - Smooth((p - .7f) / .3f) * .6f);
                    bool right = poseSide > 0f;
                    Vector3 target = new Vector3(right ? .06f : -.06f, .48f + (right ? .04f : -.06f), .98f);
                    Transform lead = right ? armR : armL, guardArm = right ? armL : armR;
                    Reach(lead, Vector3.Lerp(new Vector3(right ? .3f : -.3f, .1f, -.05f), target, fire), right ? -90f : 90f, 1f);
                    Reach(guardArm, new Vector3(right ? -.3f : .3f, .08f, -.08f), 0, 1f);
                    torso.localRotation = Quaternion.Euler(6, (right ? -14f : 14f) * fire, 0);
                    if (right) girdleTR = new Vector3(0, 0, .1f * fire); else girdleTL = new Vector3(0, 0, .1f * fire);
                    Split(.08f, false);
                    sp = -1;
                    break;
                }
                case Pose.TurnAway: {
                    float face = Smooth(p / .3f), rebuke = Smooth((p - .78f) / .22f), cut = face * (1 - rebuke);
                    // Turns the whole rig up to 155° times poseSide, then turns back over the last
                    // 22%.
                    base.transform.localRotation = Quaternion.Euler(0, 155 * cut * poseSide, 0);
                    torso.localRotation = Quaternion.Euler(-3 * cut, -10 * cut, 0);
                    Reach(armL, new Vector3(-.38f, -.05f, .02f), 0, 1f);
                    Reach(armR, new Vector3(.4f, -.04f, .03f), 0, 1f);
                    head.localRotation = Quaternion.Euler(6 * cut, -38 * cut, 0);
                    sp = -1;
                    break;
                }
                case Pose.IaiSheathe: {
                    // Sheathes between .42 and .62, then draws until the end.
                    float sheathe = Smooth((p - .42f) / .2f), drawK = Smooth((p - .62f) / .38f);
                    girdleTR = new Vector3(0, 0, Mathf.Lerp(-.05f, .04f, sheathe));
                    Reach(armR, Vector3.Lerp(new Vector3(1, .5f, -.18f), new Vector3(-.17f, .06f, .16f), sheathe), 0, 1f);
                    Reach(armL, Vector3.Lerp(new Vector3(-.27f, 0, .1f), new Vector3(-.24f, .04f, .14f), sheathe), 0, 1f);
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(20, 6, Mathf.Max(sheathe * .5f, drawK)), Mathf.Lerp(22, -12, sheathe) * (1 - drawK), 0);
                    head.localRotation = Quaternion.Euler(Mathf.Lerp(16, 4, drawK), 0, 0);
                    if (move < .2f) Split(Mathf.Lerp(.16f, .02f, drawK), true); else Crouch(.04f * (1 - drawK));
                    sp = -1;
                    break;
                }
                case Pose.Slash: {
                    float pre = .3f, rec = .7f, u;
                    // In legacy, Mathf.Lerp clamps negative u, so the blade holds its start angle
                    // through the windup; the native path keeps the back-swing.
                    if (legacy) u = p < pre ? -Smooth(p / pre) * .25f : Smooth((p - pre) / rec);
                    else {
                        if (shown) { rec = Mathf.Clamp(Mathf.Min(.7f, (strike - .06f) / .565f, (1 - strike) / .435f), .2f, .7f); pre = Mathf.Max(.04f, strike - .565f * rec); }
                        u = p < pre ? -Smooth(p / pre) * .25f : Mathf.Lerp(-.25f, 1, Smooth((p - pre) / rec));
                    }
                    float a = (legacy ? Mathf.Lerp(80, -80, u) : Mathf.LerpUnclamped(80, -80, u)) * poseSide;
                    sp = pre;
                    // Swords always cut with the right arm; other weapons pick the arm by side.
                    var blade = weaponKind == WeaponKind.Sword ? armR : (poseSide > 0 ? armR : armL);
                    var guard = weaponKind == WeaponKind.Sword ? armL : (poseSide > 0 ? armL : armR);
                    blade.localRotation = Quaternion.Euler(-95, a, 0);
                    guard.localRotation = Quaternion.Euler(-40, -20 * poseSide, 10 * poseSide);
                    torso.localRotation = Quaternion.Euler(8, a * .35f, 0);
                    break;
                }
                case Pose.Overhead: {
                    float pre = .4f, rec = .3f;
                    // Example: strike .4 gives rec .25 and pre .15.
                    if (shown) { rec = Mathf.Clamp(strike - .15f, .12f, .3f); pre = strike - rec; }
                    float a = p < pre ? Mathf.Lerp(-30f, -175, Smooth(p / pre)) : Mathf.Lerp(-175, -35, Smooth((p - pre) / rec));
                    armR.localRotation = Quaternion.Euler(a, 0, -5);
                    armL.localRotation = Quaternion.Euler(a * .6f, 15, 10);
                    torso.localRotation = Quaternion.Euler(p < pre ? -14 : 22, 0, 0);
                    sp = pre;
                    break;
                }
                case Pose.Thrust: {
                    float pre = .35f, rec = .25f;
                    if (shown) { rec = Mathf.Clamp(strike - .1f, .1f, .25f); pre = strike - rec; }
                    // A lunge takes its extension from the lunge timing instead of pose progress.
                    float e = lungePose ? LungeExtension : (p < pre ? 0 : Smooth((p - pre) / rec));
                    armR.localRotation = Quaternion.Euler(Mathf.Lerp(-60, -92, e), Mathf.Lerp(30, 0, e), 0);
                    armL.localRotation = Quaternion.Euler(-50, 20, 20);
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(-6, 20, e), Mathf.Lerp(25, -10, e), 0);
                    sp = pre;
                    break;
                }
                case Pose.Cast: {
                    // The arms rise until the strike; the crouch beat falls at 90% of it.
                    float c = shown ? strike : .5f, u = Smooth(p / c);
                    armR.localRotation = Quaternion.Euler(Mathf.Lerp(-40, -150, u), 0, -12);
                    armL.localRotation = Quaternion.Euler(Mathf.Lerp(-30, -95, u), -25, 0);
                    torso.localRotation = Quaternion.Euler(Mathf.Lerp(-10, 12, u), 0, 0);
                    sp = c * .9f;
                    break;
                }
                case Pose.Raise:
                    armR.localRotation = Quaternion.Euler(-170, 0, -15);
                    armL.localRotation = Quaternion.Euler(-170, 0, 15);
                    torso.localRotation = Quaternion.Euler(-12, 0, 0);
                    break;
                case Pose.Spin: {
                    armR.localRotation = Quaternion.Euler(-90, -10, -80);
                    armL.localRotation = Quaternion.Euler(-90, 10, 80);
                    // Legacy turns 45° every 1/24 s (1080° per second); native turns 90° per key
                    // beat.
                    float turns = legacy ? Mathf.Floor(p * poseDur * 24) : spinSamples * 2f;
                    base.transform.localRotation = Quaternion.Euler(0, turns * 45 * poseSide, 0);
                    break;
                }
                case Pose.Block:
                    armL.localRotation = Quaternion.Euler(-85, 45, 0);
                    armR.localRotation = Quaternion.Euler(-35, -10, -10);
                    torso.localRotation = Quaternion.Euler(14, -15, 0);
                    // Absolute, not relative: replaces any earlier hip height with a fixed .08 × s
                    // crouch.
                    hips.localPosition = new Vector3(0, baseHipY - .08f * s, 0);
                    break;
                case Pose.Throw: {
                    float pre = .4f, rec = .3f;
                    // The strike falls midway through the release window.
                    if (shown) { rec = Mathf.Clamp(Mathf.Min(.3f, 2f * (strike - .1f), 2f * (1 - strike)), .12f, .3f); pre = strike - rec * .5f; }
                    float a = p < pre ? Mathf.Lerp(-40, -160, Smooth(p / pre)) : Mathf.Lerp(-160, -60, Smooth((p - pre) / rec));
                    (poseSide > 0 ? armR : armL).localRotation = Quaternion.Euler(a, poseSide > 0 ? -20 : 20, 0);
                    torso.localRotation = Quaternion.Euler(p < pre ? -10 : 18, p < pre ? 25 * poseSide : -20 * poseSide, 0);
                    sp = pre;
                    break;
                }
            }
            // A lunge overrides the crouch-rise: at full extension the hips go .08 × s down and
            // .16 × s forward, and the legs split.
            if (lungePose) {
                float e = LungeExtension; hips.localPosition = new Vector3(hips.localPosition.x, hips.localPosition.y - e * .08f * s, e * .16f * s);
                legL.localRotation = Quaternion.Euler(-28 * e, 0, 0); legR.localRotation = Quaternion.Euler(22 * e, 0, 0); head.localRotation *= Quaternion.Euler(-4 * e, 0, 0); poseLegs = true; return;
            }
            // Before the beat, the hips lower and pull back; after it, they push forward and ease
            // back. Overhead drops 1.6 times deeper, and the legs step only when nearly standing
            // still.
            if (sp > 0) { // crouch before the beat, rise and step through after it
                float u; if (p < sp) u = -Smooth(p / sp); else u = 1 - Smooth(Mathf.Clamp01((p - sp) / (1 - sp))); float fw = p < sp ? u * .07f : u * .16f, drop = (p < sp ? -u * .06f : u * .08f) * (pose == Pose.Overhead ? 1.6f : 1f); hips.localPosition = new Vector3(hips.localPosition.x, hips.localPosition.y - drop * s, fw * s); if (p >= sp && move < .3f) { legL.localRotation = Quaternion.Euler(-28 * u, 0, 0); legR.localRotation = Quaternion.Euler(22 * u, 0, 0); poseLegs = true; }
                head.localRotation = head.localRotation * Quaternion.Euler(p < sp ? 6 * -u : -4 * u, 0, 0);
            } else hips.localPosition = new Vector3(hips.localPosition.x, hips.localPosition.y, 0);
        }
    }
}
