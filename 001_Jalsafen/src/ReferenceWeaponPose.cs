/*
 * Poses a humanoid's weapon, offhand, bowstring and draw arm between an idle carry and an action
 * pose, blended by how much the rig is aiming or acting. In pooled mode LateUpdate reapplies only
 * when the rig's sample version changes and adds scythe sway every frame; in Legacy mode it
 * reapplies at the rig's step rate. For bows, Apply moves the string by the draw amount, turns the
 * torso, aims the bow arm and drives a ReferenceArmBinding onto the string. It eases the hand back
 * after a release recorded by PresentArrow. It also shows a nocked arrow while drawing and hides
 * the held shield while thrown copies made by CreateThrownOffhand are in flight.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>
    /// Execution order 30 makes this LateUpdate run after components on the default order, so its
    /// pose writes land on top of theirs.
    /// </summary>
    [DefaultExecutionOrder(30)]
    public sealed class ReferenceWeaponPose : MonoBehaviour
    {
        /// <summary>
        /// Local Z of the string at rest; a full draw moves it back a further 0.32 before scaling.
        /// </summary>
        public const float StringEndZ = -0.27f;
        /// <summary>
        /// Contact point of the drawing fingers relative to the palm, in hand space before scale.
        /// </summary>
        public static readonly Vector3 DrawContactFromPalm = new Vector3(-0.11f, -0.08f, 0.04f);
        public HumanoidRig rig;
        public WeaponKind kind;
        public Transform stringLower, stringUpper;
        public ReferenceArmBinding drawArm;
        public float scale = 1f;
        /// <summary>
        /// sample accumulates time for the Legacy step rate. heldArrow is the nocked arrow, created
        /// once under the string. ArrowMaterials is shared by all instances and keyed by model part
        /// suffix.
        /// </summary>
        float sample; Transform heldArrow; static readonly Dictionary<string, Material> ArrowMaterials = new Dictionary<string, Material>();
        /// <summary>
        /// Release state written by PresentArrow and read by Apply to ease the hand back; the -100
        /// starting values keep the first frames from counting as just after a release.
        /// </summary>
        int lastReleaseFrame = -100; Vector3 releasedContactLocal; Quaternion releasedWristLocal; float releasedAt = -100f, releaseHandBlend;
        public float ReleaseHandBlend => releaseHandBlend;
        public int LastArrowReleaseFrame => lastReleaseFrame;
        public Vector3 DrawNockWorld => rig && rig.bowString ? rig.bowString.position : transform.position;
        /// <summary>
        /// Where the fingers touch the string, falling back to the nock when no draw arm hand is
        /// bound.
        /// </summary>
        public Vector3 DrawContactWorld => drawArm && drawArm.hand
            ? drawArm.PalmWorld + drawArm.hand.TransformVector(DrawContactFromPalm * scale) : DrawNockWorld;
        public Vector3 EmitterWorld => kind == WeaponKind.Bow ? DrawNockWorld
            : rig && rig.weaponTip ? rig.weaponTip.position : transform.position;
        /// <summary>
        /// offhandFlights counts thrown shield copies in flight; the hidden renderers and their
        /// earlier enabled flags are kept until the count returns to zero.
        /// </summary>
        Player owner; int offhandFlights; Renderer[] hiddenOffhand; bool[] hiddenOffhandWasEnabled;
        /// <summary>
        /// Torso and head rotations from before and after the last bow body turn, so RestoreBowBody
        /// can undo a turn only when nothing else has overwritten it.
        /// </summary>
        bool bowBodyApplied; Quaternion bowTorsoBefore, bowTorsoAfter, bowHeadBefore, bowHeadAfter;
        /// <summary>
        /// Shield local position captured on the first sword Apply and restored on every Apply, so
        /// the shield offset added later never accumulates.
        /// </summary>
        Vector3 offhandRest; bool offhandRestSet;
        float lastAction;
        /// <summary>
        /// The last rig sample version applied in pooled mode.
        /// </summary>
        int appliedVersion = -1;
        /// <summary>
        /// Weapon local rotation right after the last Apply. Scythe sway is layered on this base
        /// each frame, so sway never compounds. Its strength is 1 - 2 * lastAction: full at
        /// lastAction 0, half at 0.25, and none from 0.5 upward.
        /// </summary>
        Quaternion swayBase = Quaternion.identity;

        void LateUpdate()
        {
            // Nothing is posed while the rig is dead or frozen by a hit, which leaves the last
            // pose in place.
            if (!rig || rig.deadPose || rig.hitFreeze > 0f) return;
            if (AnimClock.Legacy)
            {
                sample += Time.deltaTime;
                // Legacy mode applies at most once per 1/stepRate seconds; stepRate is floored at
                // 1, so the interval never exceeds a second.
                if (sample < 1f / Mathf.Max(1f, rig.stepRate)) return;
                sample = 0f;
            }
            else
            {
                int version = rig.PresentationSampleVersion;
                // A new rig sample triggers a full Apply, and the weapon rotation it leaves
                // becomes the base for sway.
                if (version != appliedVersion) { appliedVersion = version; Apply(); if (rig.weapon) swayBase = rig.weapon.localRotation; }
                // Cosmetic scythe sway, derived per rendered frame.
                if (kind == WeaponKind.Scythe && rig.weapon && lastAction < 0.5f)
                    rig.weapon.localRotation = swayBase * Quaternion.Slerp(Quaternion.identity, rig.ScytheSway, 1 - lastAction * 2f);
                return;
            }
            // Legacy path: sampled at the rig's step rate.
            Apply();
        }

        Vector3 FireDirection()
        {
            // The owning Player is looked up once and cached; without one the aim falls back to
            // the rig parent's forward, or to the rig's own.
            if (!owner) owner = GetComponentInParent<Player>();
            Vector3 fwd = owner ? owner.aimDir : rig.transform.parent ? rig.transform.parent.forward : rig.transform.forward;
            // Aim is flattened to the horizontal plane, and world forward is used when it points
            // straight up or down.
            fwd.y = 0f;
            return fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
        }
        public void Apply()
        {
            if (!rig) return;
            // Undoing the previous torso turn first keeps the bow body offset from stacking across
            // Applies.
            RestoreBowBody(); releaseHandBlend = 0f;
            // The code treats swing and dashP at or above 0 as active. aiming is 1 during any
            // pose, swing or dash, and otherwise the clamped aim; 0 gives the full idle carry and
            // 1 the full action pose.
            float aiming = rig.CurrentPose != Pose.None || rig.swing >= 0f || rig.dashP >= 0f ? 1f : Mathf.Clamp01(rig.aim);
            // Spring-settled contact blending only in pooled mode — Legacy keeps the linked formula.
            if (!AnimClock.Legacy) aiming = Mathf.Max(aiming, rig.SettleWeight);
            // Stored for the per-frame scythe sway in LateUpdate.
            lastAction = aiming;
            // Each kind pairs an idle and an action local rotation for the weapon; the Staff and
            // Scythe idles start from the inverse of the right arm's local rotation.
            Quaternion weaponIdle = Quaternion.identity, weaponAction = Quaternion.identity;
            switch (kind)
            {
                case WeaponKind.Bow:   weaponIdle = Quaternion.Euler(0f, 80f, 0f); weaponAction = Quaternion.Euler(90f, 0f, 0f); break;
                case WeaponKind.Sword: weaponIdle = Quaternion.Euler(22.5f, 45f, 0f); weaponAction = Quaternion.Euler(90f, 0f, 0f); break;
                case WeaponKind.Dagger:weaponIdle = Quaternion.Euler(40f, 35f, 0f); weaponAction = Quaternion.Euler(90f, 0f, 0f); break;
                case WeaponKind.Staff: weaponIdle = Quaternion.Inverse(rig.armR.localRotation); weaponAction = Quaternion.Euler(-10f, 0, 0); break;
                case WeaponKind.Scythe:weaponIdle = Quaternion.Inverse(rig.armR.localRotation) * Quaternion.Euler(0f, -20f, -12f); weaponAction = Quaternion.Euler(75f, 0f, 0f); break;
                case WeaponKind.Katana:
                    weaponIdle = Quaternion.Euler(38f, 22f, 0f); weaponAction = Quaternion.Euler(90f, 0, 0); break;
            }
            if (rig.weapon) rig.weapon.localRotation = Quaternion.Slerp(weaponIdle, weaponAction, aiming);
            // The katana tuck swings the blade toward a world rotation pointing back and down
            // behind the body, eased by SmoothStep of BladeTuck.
            if (kind == WeaponKind.Katana && rig.weapon && rig.BladeTuck > 0.001f)
            {
                Transform body = rig.transform;
                Quaternion spine = Quaternion.LookRotation(
                    (-body.forward * 0.55f - Vector3.up * 0.8f + body.right * 0.2f).normalized, body.forward);
                rig.weapon.rotation = Quaternion.Slerp(rig.weapon.rotation, spine, Mathf.SmoothStep(0f, 1f, rig.BladeTuck));
            }
            if (kind == WeaponKind.Bow && rig.weapon && aiming < 0.999f)
            { // Presentation-only idle carry: the bow pitched down and canted about its own axis.
                Vector3 forward = rig.transform.forward; forward.y = 0f;
                forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
                float angle = PoseTune.BowDown * Mathf.Deg2Rad;
                // axis is horizontal forward pitched down by BowDown degrees. The unrotated side
                // vector is perpendicular to it, so it is a valid up for LookRotation; at BowDown
                // 0 the two are forward and up.
                Vector3 axis = forward * Mathf.Cos(angle) - Vector3.up * Mathf.Sin(angle);
                Vector3 side = Quaternion.AngleAxis(PoseTune.BowCant, axis) * (forward * Mathf.Sin(angle) + Vector3.up * Mathf.Cos(angle));
                Quaternion idle = Quaternion.LookRotation(axis, side);
                // inherited is the world rotation the action local rotation would give, so the
                // slerp ends exactly on the action pose at aiming 1.
                Quaternion inherited = rig.weapon.parent ? rig.weapon.parent.rotation * weaponAction : weaponAction;
                rig.weapon.rotation = Quaternion.Slerp(idle, inherited, aiming);
            }
            if (kind == WeaponKind.Dagger && rig.offhand)
                rig.offhand.localRotation = Quaternion.Slerp(Quaternion.Euler(40f, -35f, 0f), Quaternion.Euler(90f, 0f, 0f), aiming);
            if (kind == WeaponKind.Sword && rig.offhand)
            {
                if (!offhandRestSet) { offhandRest = rig.offhand.localPosition; offhandRestSet = true; }
                rig.offhand.localPosition = offhandRest;
                if (rig.CurrentPose == Pose.Block)
                { // Blocking: the shield faces the aim direction.
                    rig.offhand.localRotation = Quaternion.Euler(85f, 0f, -5f);
                    // FireDirection keeps the shield's facing horizontal.
                    rig.offhand.rotation = Quaternion.LookRotation(FireDirection(), Vector3.up);
                }
                else
                {
                    // Sway overlay from the rig (none in Legacy mode).
                    Vector2 kick = AnimClock.Legacy ? Vector2.zero : rig.OffhandSway;
                    rig.offhand.localRotation = Quaternion.Euler(0f, PoseTune.ShieldYaw + kick.x, PoseTune.ShieldRoll + kick.y);
                    Vector3 back = rig.transform.forward; back.y = 0f;
                    back = back.sqrMagnitude > 0.0001f ? back.normalized : Vector3.forward;
                    Vector3 side = -Vector3.Cross(Vector3.up, back); // body's own left
                    // Offsets scale with the rig: out to the body's left by ShieldOut and along
                    // its horizontal forward by ShieldBack.
                    rig.offhand.position += (side * PoseTune.ShieldOut + back * PoseTune.ShieldBack) * scale;
                }
            }
            if (kind == WeaponKind.Staff && rig.weapon)
                rig.weapon.rotation = Quaternion.LookRotation(FireDirection(), Vector3.up) * Quaternion.Euler(aiming * 10f, 0f, 0f);
            if (rig.bowString && stringLower && stringUpper)
            {
                // Draw counts only while aiming, so a lingering draw value leaves the string at
                // rest once aim drops.
                float draw = rig.aim > 0.01f ? Mathf.Clamp01(rig.draw) : 0f;
                float drawnZ = StringEndZ - draw * 0.32f;
                rig.bowString.localPosition = new Vector3(0f, 0f, drawnZ * scale);
                // local works out to 0.32 * draw * scale. For example, draw 0.5 at scale 1 puts
                // the string at -0.43 and local at 0.16, while half is about 0.545.
                float local = (StringEndZ * scale - rig.bowString.localPosition.z);
                float half = Mathf.Sin(Mathf.Deg2Rad * 70f) * 0.58f * scale;
                // Both segments meet at the origin, and their far ends sit at the limb tips below
                // and above, offset along Z by local.
                StringSegment(stringLower, new Vector3(0f, -half, local), Vector3.zero);
                StringSegment(stringUpper, Vector3.zero, new Vector3(0f, half, local));
                if (drawArm)
                {
                    // Resetting the lower arm on every Apply leaves it at rest when weight is 0
                    // below, because Solve is skipped then.
                    drawArm.RestoreLower();
                    // The draw arm only follows the string while idle and not dashing.
                    float weight = rig.CurrentPose == Pose.None && rig.dashP < 0f ? Mathf.Clamp01(rig.aim) : 0f;
                    if (weight > 0.001f)
                    {
                        Vector3 forward = FireDirection();
                        // Turning the torso before the head and shoulders are read below lets the
                        // bow and string targets follow the turned body.
                        ApplyBowBody(draw, weight);
                        Vector3 side = Vector3.Cross(Vector3.up, forward);
                        // bowThrough is the point ahead of the head that the bow should pass
                        // through. Its forward terms add up to 0.57 + 0.14 * draw, the same hand
                        // distance ApplyBowBody uses.
                        Vector3 bowThrough = rig.head.position
                            + (side * 0.22f + Vector3.up * 0.15f + forward * Mathf.Lerp(0.3f, 0.12f, draw)) * scale
                            + forward * (0.27f + draw * 0.32f) * scale;
                        // weaponGrip maps the direction of the weapon's local position onto +Z, so
                        // aiming armL's forward at bowThrough swings that offset onto the same
                        // line.
                        Quaternion weaponGrip = Quaternion.FromToRotation(rig.weapon.localPosition.normalized, Vector3.forward);
                        Quaternion weaponLocation = Quaternion.LookRotation(bowThrough - rig.armL.position, Vector3.up) * weaponGrip;
                        rig.armL.rotation = Quaternion.Slerp(rig.armL.rotation, weaponLocation, weight);
                        rig.weapon.rotation = Quaternion.Slerp(rig.weapon.rotation,
                            Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, 0f, -10f), weight);
                        // stringShoulder is the pole for the draw arm: to the side, slightly up
                        // and behind the right shoulder in body space. It decides which way the
                        // elbow bends.
                        Vector3 stringShoulder = rig.armR.position + rig.transform.TransformDirection(new Vector3(1f, 0.15f, -0.35f)) * scale;
                        Quaternion wrist = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(-90f, 0f, 0f);
                        Vector3 stringTarget = rig.bowString.position; float elapsed = Time.time - releasedAt;
                        if (draw <= 0.02f && elapsed >= 0f && elapsed < 0.2f)
                        { // Settle the released contact back onto the resting bowstring.
                            // For 0.2 s after a release, blend stays 1 until 0.08 s and then eases
                            // to 0 (0.5 at 0.14 s). Meanwhile recoil eases the contact back along
                            // the aim by up to 0.035 * scale over the first 0.08 s.
                            releaseHandBlend = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.2f, elapsed));
                            float recoil = 0.035f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.08f));
                            // The release contact and wrist were stored in body space, so the
                            // settling hand follows the body if it moves or turns.
                            Vector3 releasedContact = rig.transform.TransformPoint(releasedContactLocal) - forward * recoil * scale;
                            stringTarget = Vector3.Lerp(stringTarget, releasedContact, releaseHandBlend);
                            wrist = Quaternion.Slerp(wrist, rig.transform.rotation * releasedWristLocal, releaseHandBlend);
                        }
                        // Solve places the palm, so the finger contact offset, turned by the wrist
                        // and scaled like the hand, is subtracted to put the fingers rather than
                        // the palm on the string.
                        Vector3 wristContactOffset = wrist * Vector3.Scale(DrawContactFromPalm * scale, drawArm.hand.lossyScale);
                        drawArm.Solve(stringTarget - wristContactOffset, stringShoulder, wrist, weight);
                    }
                }
                EnsureHeldArrow();
                // The held arrow shows only while aiming and drawing. It stays hidden on the
                // release frame and the frame after, so the launched projectile takes over.
                bool show = rig.aim > 0.05f && rig.draw > 0.02f && Time.frameCount > lastReleaseFrame + 1 && !rig.deadPose;
                bool active = heldArrow && heldArrow.gameObject.activeSelf;
                // SetActive is called only when visibility changes.
                if (heldArrow && active != show) heldArrow.gameObject.SetActive(show);
            }
        }
        void RestoreBowBody()
        {
            if (!bowBodyApplied || !rig.torso || !rig.head) return;
            // Each joint is restored only if it still holds the rotation ApplyBowBody left, so a
            // rotation written since by other code is kept.
            if (Quaternion.Angle(rig.torso.localRotation, bowTorsoAfter) < 0.01f)
                rig.torso.localRotation = bowTorsoBefore;
            if (Quaternion.Angle(rig.head.localRotation, bowHeadAfter) < 0.01f)
                rig.head.localRotation = bowHeadBefore;
            bowBodyApplied = false;
        }

        void ApplyBowBody(float draw, float weight)
        {
            bowTorsoBefore = rig.torso.localRotation;
            bowHeadBefore = rig.head.localRotation;
            Quaternion head0 = rig.head.rotation;
            float hand = 0.57f + 0.14f * draw,
                height = 0.22f, chest = 0.38020003f;
            // At draw 0, hand 0.57 gives inverse 0.1711, sin about 0.389 and turn about 21.1 +
            // 22.9 = 44 degrees. At draw 1, hand 0.71 gives turn about 58 degrees. At full weight
            // the extra 28 makes the yaw about 72 to 86 degrees.
            float inverse = 0.0968f + hand * hand + 0.1296f - chest;
            float sin = Mathf.Clamp(inverse / (0.72f * Mathf.Sqrt(0.0484f + hand * hand)), -1f, 1f);
            float turn = (Mathf.Atan2(height, hand) + Mathf.Asin(sin)) * Mathf.Rad2Deg;
            // The yaw scales with weight and is applied about the torso's local up.
            rig.torso.localRotation = Quaternion.AngleAxis((28f + turn) * weight, Vector3.up) * bowTorsoBefore;
            rig.head.rotation = head0; // The head keeps its world orientation while the torso turns.
            // The after values are what RestoreBowBody compares against before undoing the turn.
            bowTorsoAfter = rig.torso.localRotation; bowHeadAfter = rig.head.localRotation; bowBodyApplied = true;
        }

        void StringSegment(Transform segment, Vector3 a, Vector3 b)
        {
            Vector3 delta = b - a;
            // The segment sits midway between its endpoints, with its local Y turned onto the span
            // and scaled to the span's length, 0.012 * scale thick.
            segment.localPosition = (a + b) * 0.5f;
            segment.localRotation = Quaternion.FromToRotation(Vector3.up, delta);
            segment.localScale = new Vector3(0.012f * scale, delta.magnitude, 0.012f * scale);
        }
        void EnsureHeldArrow()
        {
            // The arrow is created once per instance under the string, so it rides with the
            // string's draw position.
            if (heldArrow || !rig.bowString) return;
            GameObject root = new GameObject("NockedArrow");
            heldArrow = root.transform; heldArrow.SetParent(rig.bowString, false);
            GameObject external = ArtAssets.TryModel("eq05_ranger_arrow", heldArrow,
                Vector3.zero, Quaternion.identity, Vector3.one * scale);
            if (external)
            {
                // Each part of the shared model gets a material by its name suffix, textured when a
                // matching texture exists.
                foreach (MeshRenderer arrowRenderer in external.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // The part name is the text after the last double underscore in the renderer's
                    // name.
                    string part = arrowRenderer.name.Substring(arrowRenderer.name.LastIndexOf("__", System.StringComparison.Ordinal) + 2);
                    // Parts ending in steel or gold get a metal material; all other parts get
                    // wood.
                    string metal = part.EndsWith("steel", System.StringComparison.Ordinal) ? "steel"
                        : part.EndsWith("gold", System.StringComparison.Ordinal) ? "gold" : null;
                    if (!ArrowMaterials.TryGetValue(part, out Material arrowMaterial))
                    { // Shared by every nocked arrow.
                        arrowMaterial = new Material(metal != null ? Art.Metal(metal, Color.white) : Art.Mat("wood", Color.white));
                        arrowMaterial.name = "NockedArrow/" + part;
                        Texture2D arrowTexture = ArtAssets.Texture(part);
                        if (arrowTexture) arrowMaterial.mainTexture = arrowTexture;
                        ArrowMaterials.Add(part, arrowMaterial);
                    }
                    arrowRenderer.sharedMaterial = arrowMaterial;
                    arrowRenderer.shadowCastingMode = ShadowCastingMode.Off; arrowRenderer.receiveShadows = false;
                }
                // The arrow starts hidden; Apply decides when to show it.
                root.SetActive(false); return;
            }
            // Without the external model, a box shaft, two crossed fletching boxes and a prism
            // point at 0.79 along Z are built at the rig's scale.
            var shaft = new MeshBuilder(); shaft.Tex(16);
            shaft.Box(new Vector3(0f, 0f, 0.42f) * scale, new Vector3(0.035f, 0.035f, 0.75f) * scale);
            Art.MeshObject("shaft", shaft.Build("nockedArrow"), Art.Mat("wood", Art.Hex("c49060")), heldArrow, Vector3.zero, false);
            var fletch = new MeshBuilder(); fletch.Tex(16);
            fletch.Box(new Vector3(0f, 0.035f, 0.09f) * scale, new Vector3(0.018f, 0.09f, 0.14f) * scale);
            fletch.Box(new Vector3(0.035f, 0f, 0.09f) * scale, new Vector3(0.09f, 0.018f, 0.14f) * scale);
            Art.MeshObject("fletching", fletch.Build("nockedFletching"), Art.Mat("cloth", Art.Hex("e8ddbf")), heldArrow, Vector3.zero, false);
            var head = new MeshBuilder(); head.Tex(64);
            head.xf = Matrix4x4.TRS(new Vector3(0f, 0f, 0.79f) * scale, Quaternion.Euler(90f, 0f, 0f), Vector3.one);
            head.Prism(Vector3.zero, 0.055f * scale, 0f, 0.12f * scale, 4, Mathf.PI * 0.25f, true);
            Art.MeshObject("point", head.Build("nockedPoint"), Art.Metal("steel", Color.white), heldArrow, Vector3.zero, false);
            root.SetActive(false);
        }
        public void PresentArrow(Projectile projectile, Transform visual, float arrowScale = 1f)
        {
            if (kind != WeaponKind.Bow || !rig || !rig.bowString || !projectile || !visual) return;
            // The frame number keeps the held arrow hidden for this frame and the next.
            lastReleaseFrame = Time.frameCount;
            if (drawArm && drawArm.hand)
            {
                releasedAt = Time.time;
                // The release contact and wrist are stored relative to the body so Apply can ease
                // the hand from them back to the string over 0.2 s.
                releasedContactLocal = rig.transform.InverseTransformPoint(DrawContactWorld);
                releasedWristLocal = Quaternion.Inverse(rig.transform.rotation) * drawArm.hand.rotation;
            }
            if (heldArrow) heldArrow.gameObject.SetActive(false);
            ReferenceProjectilePresentation.Begin(projectile, visual, rig.bowString.position,
                new Vector3(0f, 0f, -0.54f * arrowScale), 0.09f);
        }
        public void PresentBolt(Projectile projectile, Transform visual)
        {
            if (kind != WeaponKind.Staff || !rig || !rig.weaponTip || !projectile || !visual) return;
            ReferenceProjectilePresentation.Begin(projectile, visual, rig.weaponTip.position,
                Vector3.zero, 0.09f);
        }
        // Builds a copy of the held shield's meshes for a thrown arc; the held shield stays hidden
        // while any such copy is in flight.
        public GameObject CreateThrownOffhand()
        {
            if (!rig || !rig.offhand || kind != WeaponKind.Sword) return null;
            GameObject root = new GameObject("EquippedShieldVis"); int copied = 0;
            foreach (MeshFilter filter in rig.offhand.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Meshes without a renderer, and those under a WeaponFx, are not copied.
                if (!filter.sharedMesh || !renderer || filter.GetComponentInParent<WeaponFx>()) continue;
                GameObject child = new GameObject(filter.name); child.transform.SetParent(root.transform, false);
                // Each copy keeps its pose relative to the held shield, and its scale is divided
                // per axis by the shield's lossy scale.
                child.transform.localPosition = rig.offhand.InverseTransformPoint(filter.transform.position);
                child.transform.localRotation = Quaternion.Inverse(rig.offhand.rotation) * filter.transform.rotation;
                Vector3 source = filter.transform.lossyScale, target = rig.offhand.lossyScale;
                child.transform.localScale = new Vector3(source.x / target.x, source.y / target.y, source.z / target.z);
                child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer childRenderer = child.AddComponent<MeshRenderer>(); childRenderer.sharedMaterials = renderer.sharedMaterials;
                childRenderer.shadowCastingMode = ShadowCastingMode.Off; childRenderer.receiveShadows = false; copied++;
            }
            // When nothing is copied no flight begins, so the held shield stays visible.
            if (copied == 0) { Destroy(root); return null; }
            root.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            root.AddComponent<ReferenceOffhandFlight>().owner = this;
            // Each successful copy raises the flight count by one, so the held shield reappears
            // only after the same number of EndOffhandFlight calls.
            BeginOffhandFlight(); return root;
        }

        void BeginOffhandFlight()
        { // The source shield is the body's own held one, so it hides for the flight's length.
            // Only the first concurrent flight hides the renderers and records their enabled
            // flags; later flights just raise the count.
            if (offhandFlights++ != 0) return;
            hiddenOffhand = rig.offhand.GetComponentsInChildren<Renderer>(true);
            hiddenOffhandWasEnabled = new bool[hiddenOffhand.Length];
            for (int i = 0; i < hiddenOffhand.Length; i++)
            {
                hiddenOffhandWasEnabled[i] = hiddenOffhand[i].enabled;
                hiddenOffhand[i].enabled = false;
            }
        }

        internal void EndOffhandFlight()
        {
            // The count never drops below 0, so extra calls do nothing. The last call restores
            // each renderer that still exists to its recorded state.
            offhandFlights = Mathf.Max(0, offhandFlights - 1);
            if (offhandFlights != 0 || hiddenOffhand == null) return;
            for (int i = 0; i < hiddenOffhand.Length; i++) if (hiddenOffhand[i]) hiddenOffhand[i].enabled = hiddenOffhandWasEnabled[i];
            hiddenOffhand = null; hiddenOffhandWasEnabled = null;
        }
    }
}
