/*
 * Breaks a dying body's part meshes into pieces and spawns death debris. SplitSides cuts a part's
 * mesh at its local x = 0 plane into two halves. PeelSkin lifts out each submesh whose material
 * texture has a given name. Both spawn the pieces under the body root in place of the hidden
 * original. Derived meshes are cached in static dictionaries keyed by source mesh hash and cut
 * kind, so later deaths reuse them. The file also picks target points for debris and spawns
 * shards, saving and restoring Unity's random state around each debris burst.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class LodeDeathParts
    {
        /// <summary>
        /// Cache of derived meshes. Keys join the source mesh's hash code with the side and mode,
        /// or with the submesh slot.
        /// </summary>
        private static readonly Dictionary<string, Mesh> cuts = new Dictionary<string, Mesh>();
        /// <summary>
        /// For each half mesh, the bounds centre that Side subtracted from its vertices.
        /// </summary>
        private static readonly Dictionary<Mesh, Vector3> offsets = new Dictionary<Mesh, Vector3>();

        /// <summary>
        /// Returns false without touching the scene if the mesh is missing or unreadable, or if
        /// either half fails. It also fails if the halves' index counts do not add up to the
        /// source's, meaning some triangle was dropped. Only after these checks are the original
        /// renderers hidden.
        /// </summary>
        public static bool SplitSides(LodeBody body, string part, out Transform left, out Transform right, bool fracture = false)
        {
            left = right = null;
            if (body == null) return false;
            // The mesh must be readable because Side reads its vertices and triangles.
            var source = OwnMesh(body, part); if (!source || !source.sharedMesh || !source.sharedMesh.isReadable) return false;
            var renderer = source.GetComponent<MeshRenderer>(); if (!renderer) return false;
            var lo = Side(source.sharedMesh, -1, fracture); var hi = Side(source.sharedMesh, +1, fracture);
            if (!lo || !hi) return false;
            int total = 0, halves = 0;
            for (int i = 0; i < source.sharedMesh.subMeshCount; i++) { total += (int)source.sharedMesh.GetIndexCount(i); halves += (int)(lo.GetIndexCount(i) + hi.GetIndexCount(i)); }
            if (total != halves) return false;
            bool hasHull = false;
            var renderers = source.GetComponentsInChildren<Renderer>(true);
            // Hides every renderer under the source, and notes whether one of them is named
            // outline.
            for (int i = 0; i < renderers.Length; i++) { if (renderers[i].name == "outline") hasHull = true; renderers[i].enabled = false; }
            // The stored offset lets each recentred half be placed back over the spot it was cut
            // from.
            left = Art.MeshObject("OriginalLeft_" + part, lo, renderer.sharedMaterials, source.transform, offsets[lo], true).transform;
            right = Art.MeshObject("OriginalRight_" + part, hi, renderer.sharedMaterials, source.transform, offsets[hi], true).transform;
            var block = new MaterialPropertyBlock(); LodeKit.ComposeRuleEmission(renderer, block);
            left.GetComponent<Renderer>().SetPropertyBlock(block); right.GetComponent<Renderer>().SetPropertyBlock(block);
            // Reparenting keeps world pose, so the halves stay where they appeared.
            left.SetParent(body.root, true); right.SetParent(body.root, true);
            // A hull is attached if the part had an outline renderer or its spec allows one.
            if (hasHull || HasHull(body, part)) { LodeKit.AttachDeathHull(left.gameObject); LodeKit.AttachDeathHull(right.gameObject); }
            return true;
        }

        /// <summary>
        /// Prefers the child named by the spec's fbx entry. Otherwise it takes the first MeshFilter
        /// whose nearest pivot ancestor is this pivot, skipping meshes nested under another part's
        /// pivot.
        /// </summary>
        private static MeshFilter OwnMesh(LodeBody body, string part)
        {
            int index = body.IndexOf(part); if (index < 0 || body.pivots == null || index >= body.pivots.Length) return null;
            var pivot = body.pivots[index]; if (!pivot) return null;
            string source = body.spec != null && body.spec.parts != null && index < body.spec.parts.Length ? body.spec.parts[index].fbx : null;
            var owned = !string.IsNullOrEmpty(source) ? pivot.Find(source) : null;
            if (owned) { var filter = owned.GetComponentInChildren<MeshFilter>(true); if (filter) return filter; }
            foreach (var filter in pivot.GetComponentsInChildren<MeshFilter>(true))
            {
                var t = filter.transform;
                while (t && t != pivot && System.Array.IndexOf(body.pivots, t) < 0) t = t.parent;
                if (t == pivot) return filter;
            }
            return null;
        }

        private static Mesh Side(Mesh original, int side, bool fracture)
        {
            string key = original.GetHashCode() + "|side" + side + "|fracture" + fracture;
            // The truth test skips entries whose mesh has since been destroyed.
            Mesh cached; if (cuts.TryGetValue(key, out cached) && cached) return cached;
            var v = original.vertices; var groups = new int[original.subMeshCount][]; int count = 0;
            // first stays false until the first kept vertex seeds the bounds, so the origin is not
            // included in them.
            Bounds bounds = new Bounds(); bool first = false;
            for (int m = 0; m < groups.Length; m++)
            {
                var tri = original.GetTriangles(m); var kept = new List<int>();
                for (int i = 0; i < tri.Length; i += 3)
                {
                    // Only x coordinates matter; the cut plane is local x = 0.
                    float a = v[tri[i]].x, b = v[tri[i + 1]].x, c = v[tri[i + 2]].x;
                    // In a clean split, a triangle reaching more than 0.001 past both sides of the
                    // plane makes the whole cut fail.
                    if (!fracture && Mathf.Min(a, Mathf.Min(b, c)) < -0.001f && Mathf.Max(a, Mathf.Max(b, c)) > 0.001f) return null;
                    // This is the sum of the three x values; only its sign is used. For x = -0.2,
                    // 0.05, 0.1 the sum is -0.05, so in fracture mode the triangle goes to side
                    // -1.
                    float center = a + b + c;
                    // In fracture mode a zero sum goes to side +1. In a clean split a zero sum is
                    // kept by neither side, which SplitSides then catches in its index-count
                    // check.
                    if (fracture ? (center < 0 ? -1 : 1) != side : center * side <= 0f) continue;
                    kept.Add(tri[i]); kept.Add(tri[i + 1]); kept.Add(tri[i + 2]); count += 3;
                    for (int k = 0; k < 3; k++) { if (!first) { bounds = new Bounds(v[tri[i + k]], Vector3.zero); first = true; } else bounds.Encapsulate(v[tri[i + k]]); }
                }
                groups[m] = kept.ToArray();
            }
            if (count == 0) return null;
            // The copy keeps every vertex and attribute; only the triangle lists change below.
            var mesh = Object.Instantiate(original); mesh.name = original.name + "|DeathSide" + side;
            var delta = bounds.center;
            // All vertices, used or not, shift by the kept bounds centre. Kept x running 0.1 to
            // 0.5 gives a centre x of 0.3.
            for (int i = 0; i < v.Length; i++) v[i] -= delta;
            mesh.vertices = v;
            // Bounds are skipped per submesh and recalculated once afterwards.
            for (int m = 0; m < groups.Length; m++) mesh.SetTriangles(groups[m], m, false);
            mesh.RecalculateBounds();
            cuts[key] = mesh; offsets[mesh] = delta;
            return mesh;
        }

        /// <summary>
        /// Returns an empty array if the part, renderer or mesh is missing, or if the material
        /// count differs from the submesh count.
        /// </summary>
        public static Transform[] PeelSkin(LodeBody body, string part, string texture)
        {
            if (body == null) return new Transform[0];
            var filter = OwnMesh(body, part);
            if (!filter || !filter.sharedMesh) return new Transform[0];
            var renderer = filter.GetComponent<MeshRenderer>();
            if (!renderer) return new Transform[0];
            var mesh = filter.sharedMesh; var mats = renderer.sharedMaterials;
            if (mats.Length != mesh.subMeshCount) return new Transform[0];
            var groups = new List<Transform>();
            // The remainder is built fresh on each call and destroyed if nothing matches.
            var remainder = Object.Instantiate(mesh); remainder.name = mesh.name + "|DeathRemainder";
            for (int m = 0; m < mats.Length; m++)
            {
                var material = mats[m] ? mats[m].mainTexture : null;
                if (!material || material.name != texture) continue;
                // The key uses only the slot index, not the texture name.
                string key = mesh.GetHashCode() + "|slot" + m;
                Mesh part2;
                if (!cuts.TryGetValue(key, out part2) || !part2)
                {
                    part2 = Object.Instantiate(mesh); part2.name = mesh.name + "|DeathSlot" + m;
                    var tri = mesh.GetTriangles(m); part2.subMeshCount = 1; part2.SetTriangles(tri, 0); part2.RecalculateBounds();
                    cuts[key] = part2;
                }
                // No offset is needed because the peeled vertices were not recentred.
                var visual = Art.MeshObject("OriginalPeel_" + m, part2, mats[m], filter.transform, Vector3.zero, true);
                var block = new MaterialPropertyBlock(); LodeKit.ComposeRuleEmission(renderer, block); visual.GetComponent<Renderer>().SetPropertyBlock(block);
                visual.transform.SetParent(body.root, true);
                if (HasHull(body, part)) LodeKit.AttachDeathHull(visual);
                groups.Add(visual.transform);
                // The slot is emptied in the remainder so its triangles are not drawn twice.
                remainder.SetTriangles(new int[0], m, false);
            }
            if (groups.Count == 0) { Dispose(remainder); return groups.ToArray(); }
            // The owner component destroys the remainder mesh along with this object.
            filter.sharedMesh = remainder; filter.gameObject.AddComponent<LodeDeathMeshOwner>().mesh = remainder;
            foreach (var item in filter.GetComponentsInChildren<Renderer>(true)) if (item.name == "outline") item.enabled = false;
            return groups.ToArray();
        }

        /// <summary>
        /// Falls back to the player's position, or to at if there is no player. A nearest attractor
        /// with w &gt; 0 inside 14 units overrides it; one 10 units away (100 &lt; 196) wins. Index
        /// 0 is never checked.
        /// </summary>
        public static Vector3 HeavyTarget(Vector3 at)
        {
            var best = Player.I ? Player.I.Pos : at; float bestDistance = 14f * 14f;
            for (int i = 1; i < LodeField.Attractors.Length; i++)
            {
                var a = LodeField.Attractors[i]; if (a.w <= 0f) continue;
                var pos = new Vector3(a.x, a.y, a.z); float d = (pos - at).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = pos; }
            }
            return best;
        }

        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate in the editor.
        /// </summary>
        internal static void Dispose(Object item) { if (!item) return; if (Application.isPlaying) Object.Destroy(item); else Object.DestroyImmediate(item); }

        /// <summary>
        /// Uses the first spec part with a matching name. Returns false if there is none, or if it
        /// has noOutline or fx set.
        /// </summary>
        private static bool HasHull(LodeBody body, string part)
        {
            if (body.spec == null || body.spec.parts == null) return false;
            for (int i = 0; i < body.spec.parts.Length; i++) { var p = body.spec.parts[i]; if (p.name == part) return !p.noOutline && !p.fx; }
            return false;
        }

        /// <summary>
        /// Returns at unchanged if no machine with index 5 to 10 exists.
        /// </summary>
        public static Vector3 BuoyTarget(Vector3 at)
        {
            var best = at; float bestDistance = float.MaxValue;
            for (int i = 0; i < Unit.All.Count; i++)
            {
                var machine = Unit.All[i] as LodeMachine; if (!machine || machine.index < 5 || machine.index > 10) continue;
                float d = (machine.Pos - at).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = machine.Pos; }
            }
            return best;
        }

        public static void Fragments(LodeBody body, Vector3 at, int count, float force, Vector3 push)
        {
            if (body == null || !body.root) return;
            var previous = UnityEngine.Random.state;
            // Reduced quality halves the count but keeps at least 3: 20 becomes 10, 5 becomes 3.
            // The random state is restored afterwards so the debris does not shift other code's
            // random sequence.
            try { Debris.Shatter(body.root, at, at.y, LodeQuality.Reduced ? Mathf.Max(3, count / 2) : count, force, push); }
            finally { UnityEngine.Random.state = previous; }
        }

        public static void IvoryFacets(LodeBody body, Vector3 at)
        {
            // Does nothing when the player is missing or more than 34 units away.
            if (body == null || !body.root || !Player.I || (Player.I.Pos - at).sqrMagnitude > 34f * 34f) return;
            Material ivory = null;
            foreach (var renderer in body.root.GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (var item in renderer.sharedMaterials) if (item && item.mainTexture && item.mainTexture.name == "lode_ivory") { ivory = item; break; }
                if (ivory) break;
            }
            // Reuses the body's own lode_ivory material if found, otherwise gets one from
            // LodeKit.Surface.
            if (!ivory) ivory = LodeKit.Surface("lode_ivory", Color.white);
            var previous = UnityEngine.Random.state;
            try
            {
                int facets = LodeQuality.Reduced ? 8 : 16;
                for (int i = 0; i < facets; i++)
                {
                    // Shards are spaced evenly around a circle: 16 gives 22.5° steps, 8 gives 45°.
                    float angle = i * Mathf.PI * 2f / facets;
                    var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Size, height, outward speed and upward speed each come from Art.Hash with
                    // the shard index and a different second argument.
                    float size = .12f + Art.Hash(i, 2, 71) * .20f;
                    Debris.Spawn(at + Vector3.up * (1f + Art.Hash(i, 3, 71) * 3f), outward * (2f + Art.Hash(i, 4, 71) * 3f) + Vector3.up * (3f + Art.Hash(i, 5, 71) * 4f), new Vector3(size, size * 1.8f, size), Debris.Shape.Shard, ivory, Color.white, 1.4f, at.y);
                }
            }
            finally { UnityEngine.Random.state = previous; }
        }
    }

    /// <summary>
    /// Holds the remainder mesh that PeelSkin creates and disposes of it when this component is
    /// destroyed.
    /// </summary>
    public sealed class LodeDeathMeshOwner : MonoBehaviour
    {
        public Mesh mesh;
        void OnDestroy() { LodeDeathParts.Dispose(mesh); }
    }
}
