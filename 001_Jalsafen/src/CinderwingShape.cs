using UnityEngine;

namespace Jalsafen
{
    /// A ragged crescent built from overlapping feather strips: primary feathers at
    /// the outer edge, shorter covert feathers stepping inward, all swept outward
    /// from the shoulder. One cached mesh per side.
    internal static class CinderwingShape
    {
        public const string RendererName = "Cinderwing feathers";

        public static Mesh Wing(int side)
        {
            // Any zero or positive side maps to cache slot 1 and any negative side to slot 0, so
            // there are only ever two meshes and zero behaves like the right wing.
            int s = side >= 0 ? 1 : 0;
            if (wings[s] != null) return wings[s];

            MeshBuilder m = new MeshBuilder();
            // Primaries: longest, trailing edge nearly straight, tapered tip.
            Feather(m, side, new Vector2(0.015f, -0.06f), new Vector2(0.21f, 0.25f), new Vector2(0.60f, 0.48f), 0.105f, 0.042f);
            Feather(m, side, new Vector2(0.27f, 0.30f), new Vector2(0.58f, 0.49f), new Vector2(0.94f, 0.68f), 0.085f, 0.032f);
            Feather(m, side, new Vector2(0.25f, 0.22f), new Vector2(0.61f, 0.32f), new Vector2(1.01f, 0.41f), 0.098f, 0.034f);
            Feather(m, side, new Vector2(0.20f, 0.13f), new Vector2(0.57f, 0.11f), new Vector2(0.96f, 0.12f), 0.100f, 0.036f);
            // Coverts: step down toward the shoulder so the trailing edge sweeps in.
            Feather(m, side, new Vector2(0.15f, 0.045f), new Vector2(0.46f, -0.08f), new Vector2(0.82f, -0.16f), 0.091f, 0.032f);
            Feather(m, side, new Vector2(0.095f, -0.015f), new Vector2(0.32f, -0.21f), new Vector2(0.61f, -0.34f), 0.078f, 0.027f);
            Feather(m, side, new Vector2(0.045f, -0.05f), new Vector2(0.16f, -0.23f), new Vector2(0.35f, -0.40f), 0.060f, 0.023f);
            // The first call per side builds the mesh and every later call returns that same
            // instance, so callers must not edit or destroy it.
            return wings[s] = m.Build("Cinderwing feather fan " + side);
        }

        /// One feather: a flat outline fanned to a ridge point in front and one behind.
        static void Feather(MeshBuilder mesh, int side, Vector2 root, Vector2 bend, Vector2 tip, float width, float depth)
        {
            // The outline is offset along n, the left normal of the root-to-tip direction, so the
            // feather's width lies across its length.
            Vector2 dir = (tip - root).normalized, n = new Vector2(-dir.y, dir.x);
            Vector2[] outline =
            {
                root - n * width * 0.28f,
                bend - n * width,
                Vector2.Lerp(bend, tip, 0.65f) - n * width * 0.40f,
                tip,
                Vector2.Lerp(bend, tip, 0.50f) + n * width * 0.46f,
                bend + n * width,
                root + n * width * 0.28f
            };
            // The ridge sits 78% of the way from root to bend, so both cone apexes lie inside the
            // feather near its base.
            Vector2 ridge = Vector2.Lerp(root, bend, 0.78f);
            // The front cone rises by depth and the back one by only 65% of it; with depth 0.105
            // that gives -0.105 and 0.068.
            Vector3 fore = Point(side, ridge, -depth), aft = Point(side, ridge, depth * 0.65f);
            for (int i = 0; i < outline.Length; i++)
            {
                // The modulo wraps the last outline point back to the first, closing the fan.
                Vector3 a = Point(side, outline[i], 0f), b = Point(side, outline[(i + 1) % outline.Length], 0f);
                // Mirroring x by side reverses the winding, so vertex order is swapped per side to
                // keep both wings facing the same way.
                if (side > 0) { mesh.Tri(fore, b, a); mesh.Tri(aft, a, b); }
                else { mesh.Tri(fore, a, b); mesh.Tri(aft, b, a); }
            }
        }

        /// <summary>
        /// Multiplying by side mirrors left wings; a side of zero would flatten every x to zero.
        /// </summary>
        static Vector3 Point(int side, Vector2 p, float z) { return new Vector3(p.x * side, p.y, z); }

        static readonly Mesh[] wings = new Mesh[2];
    }
}
