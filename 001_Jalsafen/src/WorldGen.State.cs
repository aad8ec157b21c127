using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        /// <summary>Deterministic 0..1 hash of a seed, an index and a salt: the shared Art.Hash, so
        /// the grown shapes (HDir, the grove crowns) draw from the same stream as the rest of the art.</summary>
        static float Hh(int seed, int k, int salt) => Art.Hash(seed, k, salt);

        /// <summary>Drops the submeshes that got no triangles, so each surviving submesh lines up
        /// with one surface; kept lists those surfaces in submesh order.</summary>
        static Mesh Compact(Mesh mesh, string[] surfaces, out string[] kept)
        {
            var keep = new List<int>();
            for (int i = 0; i < mesh.subMeshCount && i < surfaces.Length; i++)
                if (mesh.GetIndexCount(i) > 0) keep.Add(i);
            kept = new string[keep.Count];
            var tris = new int[keep.Count][];
            for (int k = 0; k < keep.Count; k++) { kept[k] = surfaces[keep[k]]; tris[k] = mesh.GetTriangles(keep[k]); }
            mesh.subMeshCount = keep.Count;
            for (int k = 0; k < keep.Count; k++) mesh.SetTriangles(tris[k], k);
            return mesh;
        }

        /// <summary>A landmark built as one mesh whose materials turn with the day (ElyWorld.Face),
        /// the single-mesh form of ElyLandmarkPair: occluding, and marked on the map.</summary>
        static void ElyLandmark(MeshBuilder mb, string[] surfaces, Vector3 pos, float yaw, string name, float occH, float occW)
        {
            mb.Sub(surfaces.Length - 1);
            var mesh = Compact(mb.Build(name), surfaces, out string[] kept);
            var go = Art.MeshObject(name, mesh, ElysiumArt.Set(0, kept), Root, pos, true);
            go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            ElyWorld.Face(go.GetComponent<MeshRenderer>(), ElysiumArt.Set(0, kept), ElysiumArt.Set(1, kept), pos);
            Occlusion.Register(go, occH, occW);
            mapMarks.Add(new Vector4(pos.x, pos.z, 2f, 6f));
        }
    }
}
