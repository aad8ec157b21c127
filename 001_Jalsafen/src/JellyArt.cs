/*
 * Builds and caches the procedural meshes and materials for a jelly-shaped avatar: a bell body,
 * bubbles, a bead sphere, eye and mouth variants, horns, a wing and a crown. Each mesh property
 * builds its mesh on first read, stores it in a static field and returns that copy while Unity
 * still reports it alive. Sphere-like meshes come from Icosphere subdivision and are finished by
 * Finish; feature meshes are assembled from MeshBuilder boxes and prisms and finished by Done.
 * Face features go through Piece and Segment, which use SurfaceZ to rest on the bell's front.
 * Ready must be read before Body, because only Ready loads the shader that Body's materials are
 * made from.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Builds the Jalsafen jelly avatar out of procedural meshes.
    /// </summary>
    public static class JellyArt
    {
        /// <summary>
        /// True only when the "Jalsafen/Jelly" shader was found and the current platform supports
        /// it. Body builds its materials from that shader, so check this before asking for
        /// materials.
        /// </summary>
        public static bool Ready
        {
            get
            {
                // The looked flag makes Shader.Find run at most once, even when it finds nothing,
                // so a shader that becomes available later is never picked up.
                if (!looked)
                {
                    looked       = true;
                    shader       = Shader.Find("Jalsafen/Jelly");
                }
                // Unity's bool conversion treats a null or destroyed shader as false, and
                // isSupported also rules out a shader the current GPU cannot run.
                return shader && shader.isSupported;
            }
        }

        public static Material Body(Color c, float glow, float opacity)
        {
            // Materials are shared by value, so equal colour, glow and opacity return one
            // material; the key is the text form of all three, e.g. the same red at glow 0.5 and
            // opacity 0.8 always maps to one entry.
            string key = c + "|" + glow + "|" + opacity;
            // The extra check on m rebuilds the material if a cached one has since been destroyed.
            if (mats.TryGetValue(key, out Material m) && m)
            {
                return m;
            }
            // Uses the shader field, which is only assigned once Ready has been read.
            m = new Material(shader)
            {
                name = "Jelly|" + key
            };
            // Base alpha is forced to 1; transparency comes only from _Opacity.
            m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, 1f));
            m.SetColor("_DeepColor", Deep(c));
            // Emission is the colour scaled by glow, e.g. (1, 0.4, 0.2) with glow 0.5 gives (0.5,
            // 0.2, 0.1); glow 0 turns emission off.
            m.SetColor("_EmissionColor", new Color(c.r * glow, c.g * glow, c.b * glow, 0f));
            m.SetFloat("_Opacity", opacity);
            mats[key] = m;
            return m;
        }

        public static Color Deep(Color c)   => Shade(c, 1.15f, 0.1f, 0.38f);
        public static Color CoreOf(Color c) => Shade(c, 1.10f, 0.06f, 0.50f);

        /// <summary>
        /// Works in HSV: saturation is scaled, offset and clamped to 0..1, and brightness is
        /// scaled, while hue stays fixed. Deep of pure red (h 0, s 1, v 1) gives s = clamp(1.25) =
        /// 1 and v = 0.38, i.e. (0.38, 0, 0).
        /// </summary>
        public static Color Shade(Color c, float satMul, float satAdd, float valMul)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            return Color.HSVToRGB(h, Mathf.Clamp01(s * satMul + satAdd), v * valMul);
        }

        /// <summary>The depth of the bell behind a point, for placing parts on
        /// the surface.</summary>
        public static float SurfaceZ(float x, float y)
        {
            float yn = Mathf.Clamp((y - 0.33f) / (y >= 0.33f ? 0.56f : 0.32f), -1f, 1f);
            // Horizontal radius of the bell at that height, the taper times the circle factor;
            // e.g. y = 0.61 gives yn = 0.5 and R = 0.5 × 1.01 × 0.866 ≈ 0.437.
            float R  = 0.5f * (1.06f - 0.1f * yn) * Mathf.Sqrt(Mathf.Max(0f, 1f - yn * yn));
            // Front depth at x on that circle; at x = 0 and y = 0.61 it is 0.437, and outside the
            // silhouette it falls to 0.
            return Mathf.Sqrt(Mathf.Max(0f, R * R - x * x));
        }

        public static Mesh BodyMesh
        {
            get
            {
                if (body)
                {
                    return body;
                }
                var pts = new List<Vector3>();
                var tri = new List<int>();
                Icosphere(2, pts, tri);
                var v = new Vector3[pts.Count];
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 q  = pts[i].normalized;
                    float   yn = q.y;
                    // Above the equator height grows linearly up to 0.56; below, the power curve
                    // drops fast near the equator and flattens toward the bottom at -0.32, e.g. yn
                    // = -0.5 gives -0.25 rather than the linear -0.16.
                    float h  = yn >= 0f
                        ? 0.56f * yn
                        : -0.32f * (1f - Mathf.Pow(1f + yn, 2.2f));
                    // Radius tapers upward: 0.58 at the bottom, 0.53 at the equator, 0.48 at the
                    // top.
                    float R  = 0.5f * (1.06f - 0.1f * yn);
                    // Centred at height 0.33, so the bell spans y 0.01 to 0.89 and its base sits
                    // just above the origin.
                    v[i] = new Vector3(q.x * R, 0.33f + h, q.z * R);
                }
                body = Finish("jelly", v, tri);
                return body;
            }
        }

        public static Mesh BeadMesh
        {
            get
            {
                if (bead)
                {
                    return bead;
                }
                var pts = new List<Vector3>();
                var tri = new List<int>();
                Icosphere(1, pts, tri);
                var v = new Vector3[pts.Count];
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] = pts[i].normalized;
                }
                bead = Finish("jellyBead", v, tri);
                return bead;
            }
        }

        /// <summary>Air the jelly is carrying: bubbles inside the bell.</summary>
        public static Mesh BubblesMesh
        {
            get
            {
                if (bubbles)
                {
                    return bubbles;
                }
                var bp = new List<Vector3>();
                var bt = new List<int>();
                Icosphere(1, bp, bt);
                var pts  = new List<Vector3>();
                var tris = new List<int>();
                var at   = new[]
                {
                    new Vector3(0.09f, 0f, 0.07f),
                    new Vector3(-0.08f, 0.13f, -0.02f),
                    new Vector3(0.02f, 0.25f, 0.09f)
                };
                var rr   = new[] { 0.045f, 0.032f, 0.022f };
                for (int k = 0; k < at.Length; k++)
                {
                    // Each bubble copies the base sphere's vertices, so its triangle indices are
                    // shifted by the vertex count so far to point at its own copy.
                    int       start = pts.Count;
                    foreach (Vector3 q in bp)
                    {
                        // Each copy is scaled to its radius and moved to its offset, giving
                        // bubbles of 0.045, 0.032 and 0.022 that get smaller as they rise.
                        pts.Add(at[k] + q.normalized * rr[k]);
                    }
                    foreach (int t in bt)
                    {
                        tris.Add(start + t);
                    }
                }
                bubbles = Finish("jellyBubbles", pts.ToArray(), tris);
                return bubbles;
            }
        }

        /// <summary>The plain eyes: dark boxes with a bright glint each.</summary>
        public static Mesh PlainEyesMesh
        {
            get
            {
                if (plainEyes)
                {
                    return plainEyes;
                }
                var mb = new MeshBuilder();
                mb.Box(new Vector3(-0.165f, 0f, 0f), new Vector3(0.11f, 0.18f, 0.04f));
                mb.Box(new Vector3( 0.165f, 0f, 0f), new Vector3(0.11f, 0.18f, 0.04f));
                mb.Sub(1);
                // Both glints are shifted the same way rather than mirrored: -0.189 is -0.165 -
                // 0.024 and 0.141 is 0.165 - 0.024, so both catch light from one side; z 0.024
                // puts them forward of the eye boxes' centre.
                mb.Box(new Vector3(-0.189f, 0.045f, 0.024f), new Vector3(0.036f, 0.048f, 0.012f));
                mb.Box(new Vector3( 0.141f, 0.045f, 0.024f), new Vector3(0.036f, 0.048f, 0.012f));
                return plainEyes = Done(mb, "jellyEyes");
            }
        }

        /// <summary>Slanted dark eyes with a small glint each.</summary>
        public static Mesh DarkEyesMesh
        {
            get
            {
                if (darkEyes)
                {
                    return darkEyes;
                }
                var mb = new MeshBuilder();
                // Eyes are rolled by opposite angles, -24 and +24 degrees, so they slant toward
                // each other.
                mb.Box(new Vector3(-0.16f, 0f, 0f), new Vector3(0.13f, 0.10f, 0.04f),
                    Quaternion.Euler(0f, 0f, -24f));
                mb.Box(new Vector3( 0.16f, 0f, 0f), new Vector3(0.13f, 0.10f, 0.04f),
                    Quaternion.Euler(0f, 0f,  24f));
                mb.Sub(1);
                // Glints sit 0.03 left of each eye centre, at different heights so each follows
                // the slant of its eye.
                mb.Box(new Vector3(-0.19f, 0.010f, 0.024f), new Vector3(0.030f, 0.030f, 0.012f));
                mb.Box(new Vector3( 0.13f, 0.030f, 0.024f), new Vector3(0.030f, 0.030f, 0.012f));
                return darkEyes = Done(mb, "jellyDarkEyes");
            }
        }

        /// <summary>Slit vampire eyes.</summary>
        public static Mesh VampireEyesMesh
        {
            get
            {
                if (vampEyes)
                {
                    return vampEyes;
                }
                var mb = new MeshBuilder();
                // Same arrangement as the dark eyes with a gentler roll of ±14 degrees and smaller
                // boxes.
                mb.Box(new Vector3(-0.150f, 0f, 0f), new Vector3(0.110f, 0.090f, 0.04f),
                    Quaternion.Euler(0f, 0f, -14f));
                mb.Box(new Vector3( 0.150f, 0f, 0f), new Vector3(0.110f, 0.090f, 0.04f),
                    Quaternion.Euler(0f, 0f,  14f));
                mb.Sub(1);
                mb.Box(new Vector3(-0.170f, 0.012f, 0.024f), new Vector3(0.026f, 0.026f, 0.012f));
                mb.Box(new Vector3( 0.130f, 0.026f, 0.024f), new Vector3(0.026f, 0.026f, 0.012f));
                return vampEyes = Done(mb, "jellyVampEyes");
            }
        }

        /// <summary>A zigzag grin laid along the front of the bell.</summary>
        public static Mesh GrinMesh
        {
            get
            {
                if (grin)
                {
                    return grin;
                }
                var mb  = new MeshBuilder();
                var pts = new Vector2[9];
                for (int i = 0; i < 9; i++)
                {
                    // Nine points along x from -0.19 to 0.19; the squared term lifts the ends by
                    // up to 0.03 into a smile and the ±0.016 alternation makes the zigzag. E.g. i
                    // = 0 gives (-0.19, 0.396), i = 1 gives y ≈ 0.351 and i = 4 gives (0, 0.366).
                    float u = i / 8f;
                    float x = Mathf.Lerp(-0.19f, 0.19f, u);
                    float y = 0.350f + 0.030f * (2f * u - 1f) * (2f * u - 1f)
                            + (i % 2 == 0 ? 0.016f : -0.016f);
                    pts[i] = new Vector2(x, y);
                }
                for (int i = 0; i < 8; i++)
                {
                    Segment(mb, pts[i], pts[i + 1], 0.026f);
                }
                mb.Sub(1);
                // Runs for s = -1 and s = 1 only, mirroring the two pieces below the grin at x =
                // ±0.135.
                for (int s = -1; s <= 1; s += 2)
                {
                    Piece(mb, new Vector2(s * 0.135f, 0.325f),
                        new Vector3(0.030f, 0.055f, 0.020f), 0f);
                }
                return grin = Done(mb, "jellyGrin");
            }
        }

        public static Mesh FangsMesh
        {
            get
            {
                if (fangs)
                {
                    return fangs;
                }
                var mb  = new MeshBuilder();
                var pts = new[]
                {
                    new Vector2(-0.100f, 0.375f),
                    new Vector2(-0.050f, 0.360f),
                    new Vector2( 0.000f, 0.356f),
                    new Vector2( 0.050f, 0.360f),
                    new Vector2( 0.100f, 0.375f)
                };
                // Four bars join the five points of a shallow curve that dips to 0.356 in the
                // middle.
                for (int i = 0; i < pts.Length - 1; i++)
                {
                    Segment(mb, pts[i], pts[i + 1], 0.024f);
                }
                mb.Sub(1);
                for (int s = -1; s <= 1; s += 2)
                {
                    Piece(mb, new Vector2(s * 0.045f, 0.330f),
                        new Vector3(0.028f, 0.055f, 0.020f), 0f);
                }
                return fangs = Done(mb, "jellyFangs");
            }
        }

        /// <summary>Two little horns on the crown of the bell.</summary>
        public static Mesh HornsMesh
        {
            get
            {
                if (horns)
                {
                    return horns;
                }
                var mb = new MeshBuilder();
                for (int s = -1; s <= 1; s += 2)
                {
                    // Each horn gets its own transform: mirrored to x = ±0.19 at height 0.77, just
                    // under the bell top at 0.89, tipped back 10 degrees and leaned outward by 24
                    // degrees with the sign flipped per side.
                    mb.xf = Matrix4x4.TRS(new Vector3(s * 0.19f, 0.77f, 0.02f),
                        Quaternion.Euler(-10f, 0f, -s * 24f), Vector3.one);
                    mb.Prism(Vector3.zero, 0.090f, 0f, 0.34f, 5, 0.3f, true);
                }
                // Sets the builder's transform back to identity once both horns are placed.
                mb.xf = Matrix4x4.identity;
                return horns = Done(mb, "jellyHorns");
            }
        }

        /// <summary>The vampire's wing: a two-sided membrane with a bar along its top.</summary>
        public static Mesh WingMesh
        {
            get
            {
                if (wing)
                {
                    return wing;
                }
                var mb   = new MeshBuilder();
                var cuff = new[]
                {
                    new Vector3( 0.000f,  0.070f, 0f),
                    new Vector3( 0.320f,  0.170f, 0f),
                    new Vector3( 0.250f, -0.030f, 0f),
                    new Vector3( 0.200f,  0.040f, 0f),
                    new Vector3( 0.130f, -0.070f, 0f),
                    new Vector3( 0.080f,  0.000f, 0f),
                    new Vector3( 0.000f, -0.050f, 0f)
                };
                // Fans the outline from its first point; each triangle is added in both windings
                // so the membrane shows from either side, giving 5 triangles per side and 10 in
                // all.
                for (int i = 1; i < cuff.Length - 1; i++)
                {
                    mb.Tri(cuff[0], cuff[i], cuff[i + 1]);
                    mb.Tri(cuff[0], cuff[i + 1], cuff[i]);
                }
                mb.Sub(1);
                mb.Box(new Vector3(0.160f, 0.120f, 0f), new Vector3(0.330f, 0.025f, 0.025f),
                    Quaternion.Euler(0f, 0f, 17f));
                return wing = Done(mb, "jellyWing");
            }
        }

        /// <summary>A crown: a ring of plates, five points and three gems.</summary>
        public static Mesh CrownMesh
        {
            get
            {
                if (crown)
                {
                    return crown;
                }
                var mb = new MeshBuilder();
                for (int i = 0; i < 10; i++)
                {
                    // Ten plates 36 degrees apart on a 0.16 ring; the yaw of 90 minus the angle
                    // turns each plate's thin 0.026 side outward, so the plates lie along the
                    // ring.
                    float a = i * Mathf.PI * 2f / 10f;
                    var   r = Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f);
                    mb.Box(new Vector3(Mathf.Cos(a) * 0.16f, 0.035f, Mathf.Sin(a) * 0.16f),
                        new Vector3(0.105f, 0.070f, 0.026f), r);
                }
                for (int i = 0; i < 5; i++)
                {
                    // Five points 72 degrees apart, starting at π/2, which puts the first one at
                    // the front (+z); each is a post topped by a cube at height 0.170.
                    float a = Mathf.PI / 2f + i * Mathf.PI * 2f / 5f;
                    var   r = Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f);
                    var   p = new Vector3(Mathf.Cos(a) * 0.16f, 0f, Mathf.Sin(a) * 0.16f);
                    mb.Box(p + Vector3.up * 0.110f, new Vector3(0.050f, 0.090f, 0.024f), r);
                    mb.Box(p + Vector3.up * 0.170f, new Vector3(0.042f, 0.042f, 0.042f), r);
                }
                mb.Sub(1);
                // A single diamond-turned gem at the front, at z 0.176, just outside the 0.16 ring
                // so it stands clear of the plates.
                mb.Box(new Vector3(0f, 0.035f, 0.176f), new Vector3(0.050f, 0.050f, 0.020f),
                    Quaternion.Euler(0f, 0f, 45f));
                mb.Sub(2);
                for (int s = -1; s <= 1; s += 2)
                {
                    // Two side gems at π/2 ± 1.1 radians, about 63 degrees either side of the
                    // front, on a 0.175 ring.
                    float a = Mathf.PI / 2f + s * 1.100f;
                    mb.Box(new Vector3(Mathf.Cos(a) * 0.175f, 0.035f, Mathf.Sin(a) * 0.175f),
                        new Vector3(0.036f, 0.036f, 0.036f),
                        Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f));
                }
                return crown = Done(mb, "jellyCrown");
            }
        }

        private static Shader     shader;
        private static bool       looked;
        private static Mesh       body;
        private static Mesh       bead;
        private static Mesh       bubbles;
        private static Mesh       plainEyes;
        private static Mesh       darkEyes;
        private static Mesh       vampEyes;
        private static Mesh       grin;
        private static Mesh       fangs;
        private static Mesh       horns;
        private static Mesh       wing;
        private static Mesh       crown;
        /// <summary>
        /// Material cache keyed by Body's colour, glow and opacity string; entries are never
        /// removed here.
        /// </summary>
        private static readonly Dictionary<string, Material> mats =
            new Dictionary<string, Material>();

        /// <summary>A bar from one face-point to another on the bell, made a
        /// little longer so neighbouring bars overlap at the joints.</summary>
        private static void Segment(MeshBuilder mb, Vector2 a, Vector2 b, float thick)
        {
            // Bars are stretched by 0.6 of their thickness, e.g. 0.0156 for a 0.026 grin bar, so
            // neighbours overlap at shared points, and rolled to the segment's angle.
            Vector2 d = b - a;
            Piece(mb, (a + b) * 0.5f, new Vector3(d.magnitude + thick * 0.6f, thick, 0.020f),
                Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        /// <summary>One bar, laid flat against the bell at a face-point.</summary>
        private static void Piece(MeshBuilder mb, Vector2 at, Vector3 size, float roll)
        {
            // Pushes the bar 0.004 in front of the surface so it does not sink into the bell.
            float z   = SurfaceZ(at.x, at.y);
            // Turns the bar to follow the curve; the 0.05 floor on z keeps points near the
            // silhouette, where z nears 0, from swinging to a full 90 degrees. At x = 0 the yaw is
            // 0.
            float yaw = Mathf.Atan2(at.x, Mathf.Max(0.05f, z)) * Mathf.Rad2Deg;
            mb.Box(new Vector3(at.x, at.y, z + 0.004f), size,
                Quaternion.Euler(0f, yaw, roll));
        }

        private static Mesh Done(MeshBuilder mb, string name)
        {
            var m = mb.Build(name);
            // Passing true drops the CPU-side copy, so the mesh can no longer be read from script
            // after this.
            m.UploadMeshData(true);
            return m;
        }

        private static Mesh Finish(string name, Vector3[] v, List<int> tris)
        {
            var m = new Mesh
            {
                name = name
            };
            m.vertices = v;
            m.SetTriangles(tris, 0);
            // Icosphere shares vertices between faces, so the recomputed normals come out smooth.
            m.RecalculateNormals();
            m.RecalculateBounds();
            m.UploadMeshData(true);
            return m;
        }

        /// <summary>
        /// Starts from an icosahedron: 12 unit vertices and 20 faces. Each level splits every
        /// triangle into four, so level 1 has 42 vertices and 80 triangles and level 2 has 162 and
        /// 320. Both lists must start empty, because the fixed indices assume the first vertex is
        /// at index 0.
        /// </summary>
        private static void Icosphere(int levels, List<Vector3> pts, List<int> tris)
        {
            float ph = (1f + Mathf.Sqrt(5f)) / 2f;
            pts.AddRange(new[]
            {
                new Vector3(-1f,  ph, 0f),
                new Vector3( 1f,  ph, 0f),
                new Vector3(-1f, -ph, 0f),
                new Vector3( 1f, -ph, 0f),
                new Vector3(0f, -1f,  ph),
                new Vector3(0f,  1f,  ph),
                new Vector3(0f, -1f, -ph),
                new Vector3(0f,  1f, -ph),
                new Vector3( ph, 0f, -1f),
                new Vector3( ph, 0f,  1f),
                new Vector3(-ph, 0f, -1f),
                new Vector3(-ph, 0f,  1f)
            });
            for (int i = 0; i < pts.Count; i++)
            {
                pts[i] = pts[i].normalized;
            }
            tris.AddRange(new[]
            {
                0,11,5, 0,5,1,  0,1,7, 0,7,10, 0,10,11,
                1,5,9,  5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4,  3,4,2,  3,2,6,  3,6,8,  3,8,9,
                4,9,5,  2,4,11, 6,2,10, 8,6,7,  9,8,1
            });
            for (int l = 0; l < levels; l++)
            {
                // The midpoint map is built anew each level, since it is keyed by that level's
                // vertex indices.
                var mid = new Dictionary<long, int>();
                var nt  = new List<int>(tris.Count * 4);
                for (int t = 0; t < tris.Count; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    int ab = Mid(pts, mid, a, b), bc = Mid(pts, mid, b, c), ca = Mid(pts, mid, c, a);
                    // Three corner triangles plus the middle one, all in the parent's winding.
                    nt.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris.Clear();
                tris.AddRange(nt);
            }
        }

        private static int Mid(List<Vector3> pts, Dictionary<long, int> mid, int i0, int i1)
        {
            // Packs the smaller index into the high 32 bits, so edges (a, b) and (b, a) share a
            // key and shared edges get one midpoint.
            long key = i0 < i1 ? ((long)i0 << 32) | (uint)i1 : ((long)i1 << 32) | (uint)i0;
            if (mid.TryGetValue(key, out int found))
            {
                return found;
            }
            // Pushes the midpoint out to the unit sphere, so subdividing rounds the shape instead
            // of only adding detail.
            pts.Add(((pts[i0] + pts[i1]) * 0.5f).normalized);
            mid[key] = pts.Count - 1;
            return pts.Count - 1;
        }
    }
}
