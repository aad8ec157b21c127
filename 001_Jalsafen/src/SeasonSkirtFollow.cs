using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Bends a studio armour skirt with the legs. Attached to the skirt piece
    // (child of the hips), it works in the armour mesh's own space: vertices
    // below the waist are blended between their rest position and each leg's
    // current swing, weighted by depth under the waist and by side.
    // Each clone gets its own mesh.
    [DefaultExecutionOrder(200)]
    internal sealed class SeasonSkirtFollow : MonoBehaviour
    {
        // Piece-space depth below the hips where the blend starts, its ramp
        // length, and the half-width of the left/right crossfade.
        private const float Top = 0.05f;
        /// <summary>
        /// Full blend is reached at depth Top + Fall below the hips. With Top 0.05 and Fall 0.25, a
        /// point at y = -0.175 gives raw 0.5 and smoothstep 0.5.
        /// </summary>
        private const float Fall = 0.25f;
        private const float Band = 0.12f;
        private Transform legL, legR;
        private Vector3 restL, restR;
        private Vector3 lastPosL, lastPosR;
        /// <summary>
        /// Together with the leg positions, these are compared each frame. When nothing has moved
        /// the mesh is left as it is.
        /// </summary>
        private Quaternion lastL, lastR;   // skip the LateUpdate on idle frames
        /// <summary>
        /// Taken from the piece's local transform when mounted. It is assumed to stay fixed after
        /// that.
        /// </summary>
        private Matrix4x4 toHips, fromHips; // piece-local <-> hips-clone space
        private bool posed;
        // The parts we followed.
        private readonly List<Part> parts = new List<Part>();
        internal static bool Moving(Mesh mesh)
        {
            // Unity's bool check on the mesh, so a destroyed clone reports false.
            return mesh && moving.Contains(mesh);
        }
        private sealed class Part
        {
            public MeshFilter filter;
            public MeshRenderer renderer;
            public Mesh mesh;
            public Vector3[] rest;       // rest vertices, mesh space
            public Vector3[] restNormals; // rest normals
            public Vector3[] work;       // scratch: rest points with the swing applied
            public Vector3[] workNormals;
            public float[] left, right;  // per-vertex weight toward a leg's frame
            public Matrix4x4 toPiece, fromPiece; // mesh space <-> piece space
        }
        // Meshes currently driven by a follower.
        private static readonly HashSet<Mesh> moving = new HashSet<Mesh>();

        // Called by SeasonStudioWardrobe for the armour piece on the hips. A
        // no-op unless skirt.follow turns it on.
        internal static void Mount(GameObject piece, HumanoidRig rig)
        {
            Transform t = piece ? piece.transform : null;
            // Followers are only set up for a piece that is a direct child of the hips, on a rig
            // with both leg bones. The config value must be at least 0.5.
            if (t == null || rig == null || rig.legL == null || rig.legR == null
                || LiveConfig.F("skirt.follow", 0f, 0f, 1f) < 0.5f
                || t.parent != rig.hips) return;

            List<Part> found = new List<Part>();
            foreach (MeshFilter mf in piece.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh src = mf.sharedMesh;
                // Vertices are read on the CPU, so a mesh that is not readable is skipped.
                if (src == null || !src.isReadable || src.vertexCount == 0) continue;

                // mesh -> piece space.
                Matrix4x4 toPiece = Matrix4x4.identity;
                // Composes the local transforms from the filter up to the piece, excluding the
                // piece itself. The piece's own transform is handled by toHips.
                for (Transform c = mf.transform; c != null && c != t; c = c.parent)
                    toPiece = Matrix4x4.TRS(c.localPosition, c.localRotation, c.localScale) * toPiece;

                Vector3[] v = src.vertices;
                float[] lw = new float[v.Length], rw = new float[v.Length];
                bool any = false;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 p = toPiece.MultiplyPoint3x4(v[i]);
                    // The depth of the point below Top, scaled by Fall and clamped to 0..1. Points
                    // above Top get weight zero.
                    float depth = Mathf.Clamp01((-p.y - Top) / Fall);
                    // Smoothstep, so the blend starts and ends with zero slope.
                    depth = depth * depth * (3f - 2f * depth);
                    // Lateral crossfade across x in [-Band, Band].
                    float a = Mathf.Clamp01((p.x + Band) / (2f * Band));
                    rw[i] = depth * a;
                    lw[i] = depth * (1f - a);
                    if (depth > 0f) any = true;
                }
                // A mesh with no vertex under the waist is left shared and never cloned.
                if (!any) continue;

                // A clone the follower may write to, leaving the shared asset untouched.
                Mesh own = Object.Instantiate(src);
                own.name = src.name + " (stride)";
                own.hideFlags = HideFlags.HideAndDontSave;
                own.MarkDynamic();
                // Expand the bounds so the swung part is not culled.
                Bounds b = src.bounds;
                // Expand grows the total size by 1.2 in each axis, which adds 0.6 on every side.
                b.Expand(1.2f);
                own.bounds = b;
                mf.sharedMesh = own;
                moving.Add(own);

                Vector3[] n0 = src.normals;
                found.Add(new Part
                {
                    filter = mf, renderer = mf.GetComponent<MeshRenderer>(), mesh = own,
                    rest = v, work = new Vector3[v.Length],
                    restNormals = n0 != null && n0.Length == v.Length ? n0 : null,
                    workNormals = n0 != null && n0.Length == v.Length ? new Vector3[v.Length] : null,
                    left = lw, right = rw,
                    toPiece = toPiece, fromPiece = toPiece.inverse,
                });
            }
            if (found.Count == 0) return;

            SeasonSkirtFollow f = piece.AddComponent<SeasonSkirtFollow>();
            f.parts.AddRange(found);
            f.legL = rig.legL; f.legR = rig.legR;
            // The leg's rest position is taken at mount time. Motion is measured as the offset
            // from this pose.
            f.restL = rig.legL.localPosition; f.restR = rig.legR.localPosition;
            f.toHips = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
            f.fromHips = f.toHips.inverse;
        }

        private void LateUpdate()
        {
            if (legL == null || legR == null) return;
            Quaternion ql = legL.localRotation, qr = legR.localRotation;
            Vector3 pl = legL.localPosition, pr = legR.localPosition;
            // posed makes sure the first frame is always applied, even if the legs have not moved
            // since mount.
            if (posed && ql == lastL && qr == lastR && pl == lastPosL && pr == lastPosR) return;
            posed = true; lastL = ql; lastR = qr; lastPosL = pl; lastPosR = pr;

            // Each leg's motion from its rest pose, carried into the piece's space.
            Matrix4x4 mL = fromHips * Matrix4x4.Translate(pl) * Matrix4x4.Rotate(ql)
                                   * Matrix4x4.Translate(-restL) * toHips;
            // Reads right to left: into hips space, remove the rest offset, rotate, then move to
            // the leg's current position. The rest rotation is not removed, so the leg's local
            // rotation is treated as its swing.
            Matrix4x4 mR = fromHips * Matrix4x4.Translate(pr) * Matrix4x4.Rotate(qr)
                                   * Matrix4x4.Translate(-restR) * toHips;

            foreach (Part p in parts)
            {
                if (!p.mesh) continue;
                // The same motion expressed in the mesh's own space.
                Matrix4x4 sl = p.fromPiece * mL * p.toPiece, sr = p.fromPiece * mR * p.toPiece;
                Vector3[] r = p.rest, w = p.work;
                float[] lw = p.left, rw = p.right;
                Vector3[] rn = p.restNormals, nw = p.workNormals;
                for (int i = 0; i < r.Length; i++)
                {
                    float wl = lw[i], wr = rw[i];
                    // Vertices with no weight are copied from rest. This also resets anything left
                    // from an earlier pose.
                    if (wl <= 0f && wr <= 0f) { w[i] = r[i]; if (nw != null) nw[i] = rn[i]; continue; }
                    Vector3 p0 = r[i];
                    // left + right never exceeds depth, which is at most 1, so the rest share
                    // stays non-negative.
                    Vector3 posed = p0 * (1f - wl - wr);
                    if (wl > 0f) posed += sl.MultiplyPoint3x4(p0) * wl;
                    if (wr > 0f) posed += sr.MultiplyPoint3x4(p0) * wr;
                    w[i] = posed;
                    if (nw != null)
                    {
                        Vector3 n = rn[i];
                        Vector3 d = n * (1f - wl - wr);
                        if (wl > 0f) d += sl.MultiplyVector(n) * wl;
                        if (wr > 0f) d += sr.MultiplyVector(n) * wr;
                        // The fallback is the rest normal, used when the blend cancels to almost
                        // zero length.
                        nw[i] = d.sqrMagnitude > 1e-8f ? d.normalized : n;
                    }
                }
                p.mesh.vertices = w;
                if (nw != null) p.mesh.normals = nw;
            }
        }

        private void OnDestroy()
        {
            foreach (Part p in parts)
            {
                // Each clone belongs to this component. It is removed from the shared set before
                // it is destroyed.
                if (!p.mesh) continue;
                moving.Remove(p.mesh);
                Object.Destroy(p.mesh);
            }
            parts.Clear();
        }
    }
}
