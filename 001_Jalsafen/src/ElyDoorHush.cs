/*
 * Callers request a ring each frame through Want, passing their identity, an anchor, a mesh and a
 * local offset. The first request builds a persistent instance with a fixed set of hidden rings.
 * Want refreshes the caller's slot or claims a free one, and LateUpdate then places each live ring
 * or frees its slot.
 */
using UnityEngine;

namespace Jalsafen
{
    // Pool of unlit rings drawn on anchors whose holders keep asking for
    // one every frame. A ring shows only on the Elysium map and is
    // released once its holder stops asking, or its anchor goes away.
    [DefaultExecutionOrder(120)]
    public sealed class ElyDoorHush : MonoBehaviour
    {
        static ElyDoorHush I;
        const int Cap = 12;
        /// <summary>
        /// All per-slot arrays are parallel and indexed by slot, and a null holder marks a free
        /// slot.
        /// </summary>
        readonly Transform[] ring = new Transform[Cap];
        readonly MeshFilter[] mf = new MeshFilter[Cap];
        readonly Transform[] anchor = new Transform[Cap];
        readonly object[] holder = new object[Cap];
        readonly Vector3[] lpos = new Vector3[Cap];
        readonly float[] until = new float[Cap];
        /// <summary>
        /// Tracks each ring's active state so SetActive runs only when that state changes.
        /// </summary>
        readonly bool[] on = new bool[Cap];

        // Each request keeps its ring alive for this long.
        const float Hold = 0.3f;
        static Material aqua;

        public static void Want(object who, Transform at, Mesh mesh, Vector3 localPos)
        {
            if (who == null || !at || !mesh) return;
            if (!I) Build();
            if (!I) return;
            int slot = -1;
            for (int i = 0; i < Cap; i++)
            {
                // Holders are matched by reference, and a repeat request only extends the
                // deadline. For example, a request at time 5.0 keeps the ring until 5.3.
                if (I.holder[i] == who)
                {
                    I.until[i] = Time.time + Hold;
                    I.anchor[i] = at;
                    I.lpos[i] = localPos;
                    if (I.mf[i].sharedMesh != mesh) I.mf[i].sharedMesh = mesh;
                    return;
                }

                // The first free slot is remembered while the scan continues, so a holder that
                // already has a slot is refreshed rather than given a second one.
                if (slot < 0 && I.holder[i] == null) slot = i;
            }

            // With all twelve slots taken, the request is dropped.
            if (slot < 0) return;
            I.holder[slot] = who;
            I.anchor[slot] = at;
            I.lpos[slot] = localPos;
            I.until[slot] = Time.time + Hold;
            I.mf[slot].sharedMesh = mesh;
        }

        static void Build()
        {
            var go = new GameObject("ElyDoorHush");
            // The rings are children of this object, so the whole pool survives scene loads.
            DontDestroyOnLoad(go);
            I = go.AddComponent<ElyDoorHush>();
            if (!aqua) aqua = Art.UnlitMat("white", new Color(0.498f, 0.91f, 0.878f));
            for (int i = 0; i < Cap; i++)
            {
                var r = new GameObject("ely_hush_ring" + i);
                r.transform.SetParent(go.transform, false);
                I.mf[i] = r.AddComponent<MeshFilter>();
                var mr = r.AddComponent<MeshRenderer>();
                mr.sharedMaterial = aqua;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                r.SetActive(false);
                I.ring[i] = r.transform;
            }
        }

        void LateUpdate()
        {
            float now = Time.time;
            for (int i = 0; i < Cap; i++)
            {
                if (holder[i] == null) continue;
                var t = anchor[i];
                // A slot dies when its hold lapses, its anchor is destroyed or inactive, or the
                // map is not Elysium.
                bool live = now < until[i] && t && t.gameObject.activeInHierarchy
                            && World.Map == MapId.Elysium;
                if (!live)
                {
                    holder[i] = null;
                    anchor[i] = null;
                    if (on[i]) { on[i] = false; ring[i].gameObject.SetActive(false); }
                    continue;
                }

                if (!on[i]) { on[i] = true; ring[i].gameObject.SetActive(true); }
                // The ring follows the anchor's world position at the local offset, along with its
                // rotation and lossy scale.
                ring[i].SetPositionAndRotation(t.TransformPoint(lpos[i]), t.rotation);
                ring[i].localScale = t.lossyScale;
            }
        }
    }
}
