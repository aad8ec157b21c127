using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The husk a Vesperwing sheds mid-turn: a still copy of its day parts, left standing where
    /// they were when the night body broke out, that lasts Enemy.LtHuskLife seconds and crumbles
    /// into petals. One per Vesperwing; Release crumbles it at once (dawn, death).
    /// </summary>
    public class LotusHusks : MonoBehaviour
    {
        /// <summary>
        /// One husk per Enemy at most; Take and Release keep this map in step with the live husks.
        /// </summary>
        static readonly Dictionary<Enemy, LotusHusks> husks = new Dictionary<Enemy, LotusHusks>();
        Enemy owner;
        float until;

        public static GameObject Take(Enemy e, ElyLotusRig rig)
        {
            if (!e || rig == null || rig.PartCount == 0) return null;
            // An earlier husk for the same Vesperwing crumbles before the new one is built.
            Release(e);
            var go = new GameObject("ElyHusk");
            // World position is kept, so the root keeps unit world scale and each piece can take
            // its part's lossyScale as its local scale.
            if (WorldGen.DynRoot) go.transform.SetParent(WorldGen.DynRoot, true);
            go.transform.position = e.transform.position;
            int copied = 0;
            for (int i = 0; i < rig.PartCount; i++)
            {
                Transform part = rig.DayPart(i, out Mesh mesh, out int subs);
                if (!part) continue;
                var src = part.GetComponent<MeshRenderer>();
                var piece = new GameObject("husk" + i);
                piece.transform.SetParent(go.transform, false);
                piece.transform.SetPositionAndRotation(part.position, part.rotation);
                piece.transform.localScale = part.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = piece.AddComponent<MeshRenderer>();
                if (src) mr.sharedMaterials = src.sharedMaterials;
                mr.receiveShadows = false;
                copied++;
            }
            // When no part was copied, the empty root is destroyed and nothing is registered, so
            // Release finds nothing.
            if (copied == 0) { Destroy(go); return null; }
            var h = go.AddComponent<LotusHusks>();
            h.owner = e;
            h.until = Time.time + Enemy.LtHuskLife;
            husks[e] = h;
            return go;
        }

        public static void Release(Enemy e)
        {
            if (!e || !husks.TryGetValue(e, out LotusHusks h)) return;
            husks.Remove(e);
            // The map entry can outlive the husk object, so Unity's null check guards the Crumble
            // call.
            if (h) h.Crumble();
        }

        void Crumble()
        {
            ElyTurnFx.Petals(transform.position, 0.8f, 8);
            Fx.Dust(transform.position, 6, 1.2f, Game.CurrentMapDust);
            Destroy(gameObject);
        }

        void Update()
        {
            if (Time.time < until) return;
            // The entry is removed only while it still points at this husk, so a newer husk for
            // the same owner keeps its entry.
            if (owner && husks.TryGetValue(owner, out LotusHusks h) && h == this) husks.Remove(owner);
            Crumble();
        }
    }
}
