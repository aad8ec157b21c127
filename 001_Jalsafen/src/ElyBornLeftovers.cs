/*
 * Animates short-lived copies of a part's mesh, plus its optional "outline" child, using a pool of
 * 16 reusable objects under a persistent root that is created on first use. Drop copies the mesh,
 * material and start pose into a slot and records the target pose and timings. Tick then moves
 * each active slot through fall, hold and fade phases based on elapsed time. ElyBornWatch is a
 * single persistent behaviour that calls Tick every frame and, on Elysium, calls
 * Enemy.BornWatchTick about every quarter second.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class ElyBornLeftovers
    {
        private const int Cap = 16;

        private sealed class Slot
        {
            public Transform t, o; public MeshFilter mf, of; public MeshRenderer mr, orr;
            /// <summary>
            /// t0 is the Time.time when the slot started; fall, hold and fade are phase lengths in
            /// seconds that run one after another.
            /// </summary>
            public bool on; public float t0, fall, hold, fade;
            public Vector3 p0, p1, s0; public Quaternion r0, r1;
        }

        private static readonly Slot[] slots = new Slot[Cap];
        private static Transform rootT;

        public static void Drop(Transform part, Vector3 at, Quaternion rot,
                                Vector3 scaleMul, float fall, float hold, float fade)
        {
            if (!part || World.Map != MapId.Elysium) return;
            var mfs = part.GetComponent<MeshFilter>();
            var mrs = part.GetComponent<MeshRenderer>();
            if (!mfs || !mrs || !mfs.sharedMesh) return;

            var s = Take();
            if (s == null) return;
            s.mf.sharedMesh = mfs.sharedMesh;
            s.mr.sharedMaterial = mrs.sharedMaterial;

            var ot = part.Find("outline");
            var omf = ot ? ot.GetComponent<MeshFilter>() : null;
            bool hasO = omf && omf.sharedMesh;
            if (hasO)
            {
                s.of.sharedMesh = omf.sharedMesh;
                var orr = ot.GetComponent<MeshRenderer>();
                if (orr) s.orr.sharedMaterial = orr.sharedMaterial;
            }
            // A reused slot keeps the outline mesh from its last use, so the child is hidden
            // whenever the new source has no outline.
            if (s.o.gameObject.activeSelf != hasO) s.o.gameObject.SetActive(hasO);

            s.p0 = part.position; s.r0 = part.rotation;
            // The result is applied as localScale under an unscaled root, so the copy matches the
            // part's world size times scaleMul.
            s.s0 = Vector3.Scale(part.lossyScale, scaleMul);
            s.p1 = at; s.r1 = rot;
            s.t0 = Time.time;
            // These floors keep the divisions by fall and fade in Tick away from zero.
            s.fall = Mathf.Max(0.05f, fall);
            s.hold = Mathf.Max(0f, hold);
            s.fade = Mathf.Max(0.05f, fade);
            s.t.SetPositionAndRotation(s.p0, s.r0);
            s.t.localScale = s.s0; s.on = true;
            s.t.gameObject.SetActive(true);
        }

        public static void DropPlanted(Transform blade, Vector3 at, float yaw,
                                       float depth, float fall, float hold, float fade)
        {
            if (!blade) return;
            var mf = blade.GetComponent<MeshFilter>();
            // h is how far the mesh's lowest point lies from its pivot on y. For min.y -0.64 at
            // scale 2, h is -1.28; with depth 0.3 the pivot lands at 0.98, putting the bottom at
            // -0.3.
            float h = (mf && mf.sharedMesh)
                ? mf.sharedMesh.bounds.min.y * Mathf.Abs(blade.lossyScale.y)
                : -1.28f;
            Drop(blade, new Vector3(at.x, -h - depth, at.z),
                 Quaternion.Euler(0f, yaw, 4f), Vector3.one, fall, hold, fade);
        }

        private static Slot Take()
        {
            if (!rootT)
            {
                var r = new GameObject("ElyBornLeftovers");
                Object.DontDestroyOnLoad(r); rootT = r.transform;
                // If the root has been destroyed, its slot objects went with it, so the old
                // entries are cleared.
                for (int i = 0; i < Cap; i++) slots[i] = null;
            }
            int pick = -1; float earliest = float.MaxValue;
            for (int i = 0; i < Cap; i++)
            {
                var s = slots[i];
                // A free or dead slot is taken first; otherwise the slot with the earliest start
                // time is recycled.
                if (s == null || !s.t || !s.on) { pick = i; break; }
                if (s.t0 < earliest) { earliest = s.t0; pick = i; }
            }
            if (pick < 0) return null;
            if (slots[pick] == null || !slots[pick].t) slots[pick] = Make(pick);
            return slots[pick];
        }

        private static Slot Make(int i)
        {
            var s = new Slot();
            var go = new GameObject("ely_born_left" + i);
            go.transform.SetParent(rootT, false);
            s.t = go.transform;
            s.mf = go.AddComponent<MeshFilter>();
            s.mr = go.AddComponent<MeshRenderer>();
            // Shadows are off on both renderers, since these objects are only brief visual copies.
            s.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.mr.receiveShadows = false;
            var og = new GameObject("outline");
            og.transform.SetParent(s.t, false);
            s.o = og.transform;
            s.of = og.AddComponent<MeshFilter>();
            s.orr = og.AddComponent<MeshRenderer>();
            s.orr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.orr.receiveShadows = false;
            go.SetActive(false);
            return s;
        }

        public static void Tick()
        {
            if (!rootT) return;
            bool viewing = World.Map == MapId.Elysium;
            float now = Time.time;
            for (int i = 0; i < Cap; i++)
            {
                var s = slots[i];
                if (s == null || !s.on || !s.t) continue;
                float e = now - s.t0;
                // Leaving Elysium hides every active copy at once.
                if (!viewing || e >= s.fall + s.hold + s.fade)
                { s.on = false; s.t.gameObject.SetActive(false); continue; }
                if (e < s.fall)
                {
                    // Position uses k squared, so it speeds up as it falls, while rotation moves
                    // at a steady rate. At half the fall time the copy is 25% of the way along.
                    float k = e / s.fall;
                    s.t.SetPositionAndRotation(Vector3.Lerp(s.p0, s.p1, k * k),
                        Quaternion.Slerp(s.r0, s.r1, k));
                    s.t.localScale = s.s0;
                }
                else if (e >= s.fall + s.hold)
                {
                    // w runs from 1 to 0 over the fade. With fade 1, half a second in gives w 0.5:
                    // the copy sinks 0.025 and is half size. The 0.001 floor keeps the scale above
                    // zero.
                    float w = 1f - (e - s.fall - s.hold) / s.fade;
                    s.t.SetPositionAndRotation(s.p1 + Vector3.down * ((1f - w) * 0.05f), s.r1);
                    s.t.localScale = s.s0 * Mathf.Max(0.001f, w);
                }
                else s.t.SetPositionAndRotation(s.p1, s.r1);
            }
        }
    }

    public sealed class ElyBornWatch : MonoBehaviour
    {
        private static ElyBornWatch I;
        private float tick;

        public static void Ensure()
        {
            if (I) return;
            var go = new GameObject("ElyBornWatch");
            Object.DontDestroyOnLoad(go);
            I = go.AddComponent<ElyBornWatch>();
        }

        private void Update()
        {
            // Tick runs before the map check so that copies are hidden after the player leaves
            // Elysium.
            ElyBornLeftovers.Tick();
            if (World.Map != MapId.Elysium) return;
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            // The countdown restarts at 0.25 s, so BornWatchTick runs about four times a second.
            tick = 0.25f;
            Enemy.BornWatchTick();
        }
    }
}
