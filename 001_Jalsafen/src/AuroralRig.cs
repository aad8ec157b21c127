using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Shared frame for an Aurora rig: distance-throttled posing, rest pivots, and the
    /// weighted/ascended core tint. Motion writes a LOCAL pose.
    /// </summary>
    public abstract class AuroralRig : FluidRig
    {
        /// <summary>The authored body (null on the fallback).</summary>
        public LodeBody lb;
        public bool corruptLook;

        // Frozen gameplay runs 30 settling steps once, then returns until time moves again.
        private bool frozenSettled;
        private bool ascShown;
        // Tint rule: pink core ⇔ weighted || ascended.
        private bool weighted;
        private bool rulePink;        // what the core currently shows

        // Crown bauble + ascend ring.
        private Transform crown, ascRing;
        private static bool hot;
        private static Vector3 heroAt;

        protected struct Piv { public Transform t; public Vector3 p; public Quaternion r; public bool ok; }

        protected abstract void Pose(float dt);

        protected static Piv Rest(Transform t)
        {
            Piv v = default;
            // A missing transform leaves ok false, so later Set and Rot calls do nothing.
            if (t) { v.t = t; v.p = t.localPosition; v.r = t.localRotation; v.ok = true; }
            return v;
        }

        protected static void Set(ref Piv v, Vector3 dp, Vector3 euler)
        {
            if (!v.ok) return;
            v.t.localPosition = v.p + dp;
            v.t.localRotation = v.r * Quaternion.Euler(euler);
        }

        /// <summary>Rotation-only write (no offset).</summary>
        protected static void Rot(ref Piv v, Vector3 euler)
        {
            if (!v.ok) return;
            v.t.localRotation = v.r * Quaternion.Euler(euler);
        }

        /// <summary>The gate constants — read once per frame, not per rig.</summary>
        private static int rateFrame = -1;
        private static float rFar = 30f, rHot = 15f;

        /// <summary>Animation rate: full rig rate within 18m of the player, otherwise the far rate
        /// (or the reduced-quality rate).</summary>
        private float Rate()
        {
            int f = Time.frameCount;
            // The first rig to run in a frame refreshes the shared config, quality flag and player
            // position. Every other rig in that frame reuses them.
            if (f != rateFrame)
            {
                rateFrame = f;
                rFar = LiveConfig.F("anim.lodeFar", 30f, 10f, 60f);
                rHot = LiveConfig.F("anim.lodeHot", 15f, 10f, 60f);
                hot = LodeQuality.Reduced;
                if (Player.I) heroAt = Player.I.Pos;
            }
            Vector3 p = transform.position;
            float dx = p.x - heroAt.x, dz = p.z - heroAt.z;
            // Only horizontal distance is tested. With no player, every rig animates at the full
            // rate.
            return (!Player.I || dx * dx + dz * dz <= 18f * 18f) ? LodeQuality.RigRate(true) : hot ? rHot : rFar;
        }

        protected float sdt = 1f / 60f;

        protected sealed override void Animate(float dt)
        {
            if (dt <= 0f)                                           // FROZEN GAMEPLAY
            {
                if (frozenSettled) return;                          // steady state: pose at rest
                frozenSettled = true;
                // Thirty fixed 1/30 s steps, about one simulated second, let the chains settle
                // once while time is frozen. After that the rig stays idle until time moves again.
                for (int i = 0; i < 30; i++) { sdt = 1f / 30f; Pose(1f / 30f); }
                return;
            }
            frozenSettled = false;
            // Skipped steps keep their time, so the next pose covers all of it.
            accA += dt;
            // Skipped frames keep adding to accA. A pose that does run then receives the whole
            // elapsed time.
            if (!AnimClock.Due(accA, Rate(), ref beatA, 0.07f)) return;
            float rendered = accA;
            accA = 0f;
            // sdt is capped at 0.1 s so solvers stay stable after a long gap, while Pose still
            // receives the full elapsed time.
            sdt = Mathf.Min(rendered, 0.1f);
            Pose(rendered);
        }
        private long beatA;
        private float accA;

        /// <summary>Builds the authored body for a kind; a body that is not authored is destroyed
        /// and null is returned, so the caller uses its fallback.</summary>
        protected static LodeBody TryBody(Transform root, EnemyKind kind, bool elite, bool corrupt)
        {
            LodeBody b = null;
            // Exceptions are logged and treated as having no body, so the caller falls back
            // instead of failing.
            try { b = LodeKit.Build(root, (int)kind, 1f, corrupt ? 4 : (elite ? 1 : 0)); }
            catch (System.Exception e) { Debug.LogException(e); b = null; }
            // A body that was built but not authored is deactivated before it is destroyed, so it
            // is never shown for the rest of this frame.
            if (b != null && !b.authored)
            {
                if (b.root) { b.root.gameObject.SetActive(false); Object.Destroy(b.root.gameObject); }
                b = null;
            }
            return b;
        }

        /// <summary>A scaled "root" child under the given object.</summary>
        protected static Transform NewRoot(GameObject go, float scale)
        {
            Transform r = new GameObject("root").transform;
            r.SetParent(go.transform, false);
            r.localScale = new Vector3(scale, scale, scale);
            return r;
        }

        /// <summary>Registers a core renderer as a tint target and snapshots its material
        /// so it can be restored.</summary>
        protected void Core(Transform t)
        {
            if (!t) return;
            var r = t.GetComponent<Renderer>();
            // coreM keeps each renderer's original shared material at the same index, so it can be
            // restored after tinting.
            if (r) { coreR.Add(r); coreM.Add(r.sharedMaterial); }
        }
        private readonly List<Renderer> coreR = new List<Renderer>(4);
        private readonly List<Material> coreM = new List<Material>(4);

        /// <summary>Crown bauble + an ascend ring, both hidden until ascended; a corrupt halo ring
        /// when corrupt.</summary>
        protected void Looks(Vector3 crownAt, float ringR, bool corrupt)
        {
            var tr = AuroraKit.Light(root, "crownstar", AuroraKit.StarMesh(), LodeKit.Glow(LodeKit.Pink, 1.3f));
            tr.localPosition = crownAt;
            crown = tr;
            crown.gameObject.SetActive(false);

            ascRing = AuroraKit.Light(root, "ascRing", AuroraKit.RingMesh(ringR, 0.16f, 0.045f), AuroraKit.GroundRing(LodeKit.Pink));
            ascRing.gameObject.SetActive(false);

            if (corrupt)
                AuroraKit.Light(root, "corruptHalo", AuroraKit.RingMesh(ringR * 1.05f, 0.30f, 0.04f), AuroraKit.GroundRing(new Color(0.42f, 0.16f, 0.62f, 1f)));
        }

        public void SetAscended(bool on)
        {
            // The early return stops repeated calls from swapping materials again.
            if (on == ascShown) return;
            ascShown = on;
            if (lb != null) LodeKit.SetAscended(lb, on);

            var glow = LodeKit.Glow(LodeKit.Pink, 1.3f);
            for (int i = 0; i < coreR.Count; i++)
                if (coreR[i]) coreR[i].sharedMaterial = on ? glow : coreM[i];
            // The crown only shows on the fallback body. An authored body handles its own ascended
            // look through LodeKit.SetAscended.
            if (crown) crown.gameObject.SetActive(on && lb == null);
            if (ascRing) ascRing.gameObject.SetActive(on);

            // rulePink is forced to match the ascend state before SetWeighted runs. SetWeighted
            // then repaints only when weighted would change the outcome, for example turning
            // ascension off while weighted restores pink.
            rulePink = on; SetWeighted(weighted);      // rule = weighted || ascended; re-evaluated here
        }

        /// <summary>Sets the weighted fact and re-applies the tint rule (weighted || ascended).
        /// Idempotent.</summary>
        public void SetWeighted(bool on)
        {
            weighted = on;
            bool rule = on || ascShown;
            // The early return makes repeated calls cheap and keeps already-applied materials
            // untouched.
            if (rule == rulePink) return;
            rulePink = rule;
            if (lb != null)
            {
                if (rule) LodeKit.SetCore(lb, LodeKit.Pink, 1.15f);
                else LodeKit.ResetCore(lb);
            }
            var glow = rule ? LodeKit.Glow(LodeKit.Pink, 1.3f) : null;
            for (int i = 0; i < coreR.Count; i++)
                if (coreR[i]) coreR[i].sharedMaterial = rule ? glow : coreM[i];
        }

        protected void SpinCrown(float dt)
        { if (crown && crown.gameObject.activeSelf) crown.Rotate(0, dt * 90f, 0, Space.Self); }

        /// <summary>World ground point under the rig.</summary>
        protected Vector3 Ground { get { Vector3 p = transform.position; p.y = 0f; return p; } }
    }
}
