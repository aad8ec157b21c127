/*
 * Static helpers that build procedural shapes by emitting triangles into a MeshBuilder. Before
 * calling m.Tri, every face is turned to face outward, judged against an inside point or an
 * outward direction. Tri, Quad and QuadN do this flipping, and Loft, Fan, Band, Torus and Stud are
 * built on top of them. Loft and Fan call m.Sub to choose a submesh before they emit faces. Spike
 * briefly replaces m.xf and then restores it.
 */
using UnityEngine;

namespace Jalsafen
{
    internal static class LodeMonoGeo
    {
        public static void Tri(MeshBuilder m, Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
        {
            // The face normal (b-a)x(c-a) is compared with the direction from inside to the
            // centroid; 0.33333334f is one third. If the two point against each other, b and c are
            // swapped so the face points away from inside.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) * 0.33333334f - inside) < 0f)
            {
                Vector3 t = b; b = c; c = t;
            }
            m.Tri(a, b, c);
        }

        public static void Quad(MeshBuilder m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
        {
            // Only triangle abc is tested, but the reference is the centroid of all four corners.
            // Swapping b and d reverses the loop to a,d,c,b, so both triangles still split the
            // quad along a-c.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c + d) * 0.25f - inside) < 0f)
            {
                Vector3 t = b; b = d; d = t;
            }
            m.Tri(a, b, c); m.Tri(a, c, d);
        }

        public static void QuadN(MeshBuilder m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nOut)
        {
            // Same flip as Quad, but against a given outward direction. This is for faces where no
            // single inside point works, such as band tops and torus faces.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), nOut) < 0f) { Vector3 t = b; b = d; d = t; }
            m.Tri(a, b, c); m.Tri(a, c, d);
        }

        /// <summary>Quad strip between coaxial rings; caps are the first & last rings.</summary>
        public static void Loft(MeshBuilder m, Vector3[][] rings, Vector3 inside, int subSide = 0, int subTop = 0, float topNy = 0.4f)
        {
            // Every ring must have at least as many vertices as ring 0. Index j wraps around, so
            // the last vertex links back to the first.
            int n = rings[0].Length;
            for (int r = 0; r + 1 < rings.Length; r++)
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    Vector3 a = rings[r][i], b = rings[r][j], c = rings[r + 1][j], d = rings[r + 1][i];
                    // This outward normal is only used to choose the submesh; Quad orients the
                    // actual winding on its own.
                    Vector3 nd = Vector3.Cross(b - a, d - a);
                    if (Vector3.Dot(nd, (a + c) * 0.5f - inside) < 0f) nd = -nd;
                    // Faces whose unit normal has a y above topNy go to subTop. With the default
                    // 0.4, a face whose normal has y 0.5 goes to subTop and one with y 0.2 goes to
                    // subSide.
                    m.Sub(nd.normalized.y > topNy ? subTop : subSide);
                    Quad(m, a, b, c, d, inside);
                }
            // The first ring is capped with subSide and the last ring with subTop.
            Fan(m, rings[0], inside, subSide);
            Fan(m, rings[rings.Length - 1], inside, subTop);
        }

        public static void Fan(MeshBuilder m, Vector3[] ring, Vector3 inside, int sub)
        {
            m.Sub(sub);
            // The fan centre is the average of the ring's vertices.
            Vector3 c = Vector3.zero;
            for (int i = 0; i < ring.Length; i++) c += ring[i];
            c /= ring.Length;
            for (int i = 0; i < ring.Length; i++)
                Tri(m, c, ring[i], ring[(i + 1) % ring.Length], inside);
        }

        /// <summary>Octagon ring at height y: rectangle x0..x1, z0..z1 with corners cut by k.</summary>
        public static Vector3[] Oct(float y, float x0, float x1, float z0, float z1, float k)
        {
            // The eight corners run around the rectangle starting on the z0 edge. If k is 0,
            // neighbouring corners coincide and some faces collapse to nothing.
            return new[]
            {
                new Vector3(x0 + k, y, z0), new Vector3(x1 - k, y, z0),
                new Vector3(x1, y, z0 + k), new Vector3(x1, y, z1 - k),
                new Vector3(x1 - k, y, z1), new Vector3(x0 + k, y, z1),
                new Vector3(x0, y, z1 - k), new Vector3(x0, y, z0 + k),
            };
        }

        /// <summary>Frame band ring (open inside) around an opening with octagonal rim.</summary>
        public static void Band(MeshBuilder m, float x0, float x1, float z0, float z1, float k,
            float y0, float y1, float t)
        {
            // The outer rings grow the opening by t on every side.
            var outer0 = Oct(y0, x0 - t, x1 + t, z0 - t, z1 + t, k);
            var outer1 = Oct(y1, x0 - t, x1 + t, z0 - t, z1 + t, k);
            // The inner rings sit 0.03 inside the opening. No inner wall is emitted, so the band
            // stays open in the middle.
            var inner0 = Oct(y0, x0 + 0.03f, x1 - 0.03f, z0 + 0.03f, z1 - 0.03f, k);
            var inner1 = Oct(y1, x0 + 0.03f, x1 - 0.03f, z0 + 0.03f, z1 - 0.03f, k);
            float cx = (x0 + x1) * 0.5f, cz = (z0 + z1) * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                // The outward direction for the outer skin is the horizontal vector from the
                // opening's centre to this edge's midpoint.
                var mid = (outer0[i] + outer0[j]) * 0.5f; mid -= new Vector3(cx, 0, cz); mid.y = 0;
                QuadN(m, outer0[i], outer0[j], outer1[j], outer1[i], mid);           // outer skin
                QuadN(m, inner1[i], inner1[j], outer1[j], outer1[i], Vector3.up);     // top
                QuadN(m, inner0[i], inner0[j], outer0[j], outer0[i], Vector3.down);   // bottom
            }
        }

        /// <summary>Torus (ring) centered at c, major radius r, tube width w (radial) and thickness t (along local up), oriented by rot.</summary>
        public static void Torus(MeshBuilder m, Vector3 c, Quaternion rot, float r,
            float w, float t, int seg, float a0 = 0f, float a1 = 2 * Mathf.PI)
        {
            float hw = w * 0.5f, ht = t * 0.5f;
            Vector3 up = rot * Vector3.up;
            for (int i = 0; i < seg; i++)
            {
                // Segment i covers one equal step of the arc from a0 to a1. For example, seg 4
                // over the full circle gives steps of π/2. A partial arc leaves both ends
                // uncapped.
                float u0 = a0 + (a1 - a0) * i / seg, u1 = a0 + (a1 - a0) * (i + 1) / seg, um = (u0 + u1) * 0.5f;
                // The radial direction at the segment's middle angle is used as the outward
                // normal.
                Vector3 tn = rot * new Vector3(Mathf.Cos(um), 0, Mathf.Sin(um));
                Vector3 p00 = TP(c, rot, r, u0, hw, -ht), p01 = TP(c, rot, r, u0, hw, ht);
                Vector3 p10 = TP(c, rot, r, u1, hw, -ht), p11 = TP(c, rot, r, u1, hw, ht);
                Vector3 q00 = TP(c, rot, r, u0, -hw, -ht), q01 = TP(c, rot, r, u0, -hw, ht);
                Vector3 q10 = TP(c, rot, r, u1, -hw, -ht), q11 = TP(c, rot, r, u1, -hw, ht);
                QuadN(m, p00, p01, p11, p10, tn);        // outer
                QuadN(m, q00, q01, q11, q10, -tn);       // inner
                QuadN(m, q01, p01, p11, q11, up);        // top
                QuadN(m, q00, p00, p10, q10, -up);       // bottom
            }
        }

        /// <summary>
        /// Returns the point at angle a on a circle of radius r+dr, lying in rot's local XZ plane
        /// and raised by dy along local up.
        /// </summary>
        static Vector3 TP(Vector3 c, Quaternion rot, float r, float a, float dr, float dy)
            => c + rot * new Vector3(Mathf.Cos(a) * (r + dr), dy, Mathf.Sin(a) * (r + dr));

        /// <summary>Tapered spike pointing along dir, base center at at.</summary>
        public static void Spike(MeshBuilder m, Vector3 at, Vector3 dir, float r, float len, int sides, float rot = 0f)
        {
            var save = m.xf;
            // The placement is multiplied after the existing transform, so the spike stays in the
            // caller's current frame.
            m.xf = save * Matrix4x4.TRS(at, Quaternion.FromToRotation(Vector3.up, dir.normalized), Vector3.one);
            m.Prism(Vector3.zero, r, 0f, len, sides, rot, true);
            // Restoring the transform keeps later calls on m from inheriting the spike's
            // placement.
            m.xf = save;
        }

        /// <summary>Stud-peg (pyramid) standing on surface at p, pointing along nrm.</summary>
        public static void Stud(MeshBuilder m, Vector3 p, Vector3 nrm, float s, float h)
        {
            Vector3 n = nrm.normalized;
            // The helper axis switches when n is nearly vertical, so the cross product never
            // collapses to zero. Vectors a and b then span the base plane.
            Vector3 a = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 b = Vector3.Cross(n, a);
            // The base is sunk 0.03 below the surface. The point nd, 0.2 behind the base, is the
            // inside reference, which makes all four sides face outward. No base face is emitted.
            Vector3 o = p - n * 0.03f, tip = o + n * h;
            Vector3 A = o + (a + b) * s * 0.5f, B = o + (-a + b) * s * 0.5f,
                    C = o + (-a - b) * s * 0.5f, D = o + (a - b) * s * 0.5f, nd = o - n * 0.2f;
            Tri(m, A, B, tip, nd); Tri(m, B, C, tip, nd); Tri(m, C, D, tip, nd); Tri(m, D, A, tip, nd);
        }
    }
}
