/*
 * Builds the aurora look for creatures and resources: a colour palette, surface and glow materials
 * that shift toward violet when corrupt, cached FX materials, a procedural veil texture, and mesh
 * primitives written into a MeshBuilder. Every primitive emits its faces through TriOut or
 * QuadOut, which choose the winding from an outward hint vector, so callers only supply geometry
 * and a rough outward direction. The resource meshes and FX materials are memoized in static
 * dictionaries keyed by rounded parameters or RGBA hex, so equal requests return one shared Unity
 * object. Mesh callers are expected to check TryMesh first and store a fresh build with Keep.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    public static class AuroraKit
    {
        // common lighting envelope (same role as the other builders): ground receivers keep it well below white
        public const float OL = 0.0675f, OLS = 0.04f;
        /// <summary>
        /// Lazily created backing texture for VeilTex; it stays null until the getter first runs.
        /// </summary>
        static Texture2D veil;

        public static readonly Color Slate = Art.Hex("3a4458");
        public static readonly Color Frost = Art.Hex("d8e4f4");
        public static readonly Color Frost2 = Art.Hex("a6b6d0");
        public static readonly Color Navy = Art.Hex("121a2e");
        public static readonly Color Lavender = Art.Hex("b48aff");
        public static readonly Color Ice = Art.Hex("8ab8ff");
        public static readonly Color Core = Art.Hex("e8f0ff");
        public static readonly Color CoreB = Art.Hex("f4fff9");
        public static readonly Color Jelly = Art.Hex("9ad8ff");
        public static readonly Color Horn = Art.Hex("2e2a38");
        public static readonly Color Gold = Art.Hex("ffd34a");
        public static readonly Color Violet = Art.Hex("6a3a8a");
        /// <summary>
        /// Multiplies the RGB of a tint: white (1,1,1) becomes (0.8,0.64,1), so green drops most
        /// and blue is kept, which shifts the colour toward violet.
        /// </summary>
        static readonly Color CorruptTint = new Color(0.8f, 0.64f, 1f, 1f);
        /// <summary>
        /// Keyed by the kind string from K or a fixed name; entries whose material was destroyed
        /// are rebuilt because of the Unity truth check in FxMat.
        /// </summary>
        static readonly Dictionary<string, Material> fx = new Dictionary<string, Material>();

        // fully-lit colour from hex, scaled by gain, always opaque
        public static Color Hx(string hex, float gain = 1f)
        {
            Color c = Art.Hex(hex);
            // Channels are not clamped, so a gain above 1 can push them past 1; for example
            // "808080" at gain 0.5 gives about (0.25,0.25,0.25,1).
            return new Color(c.r * gain, c.g * gain, c.b * gain, 1f);
        }

        // corruption-aware surface: corruption tints the surface toward violet
        public static Material Surf(string surface, Color tint, bool corrupt)
        {
            // Any alpha on the incoming tint is dropped, and the result is always opaque.
            if (corrupt) tint = new Color(tint.r * CorruptTint.r, tint.g * CorruptTint.g, tint.b * CorruptTint.b, 1f);
            return LodeKit.Surface(surface, tint);
        }
        public static Material Veined(string surface, Color tint, Color glow, float k, bool corrupt)
        {
            if (corrupt)
            {
                tint = new Color(tint.r * CorruptTint.r, tint.g * CorruptTint.g, tint.b * CorruptTint.b, 1f);
                // The glow colour is replaced outright, while the base tint is only multiplied, so
                // corrupt veins look the same whatever glow was requested.
                glow = LodeKit.CorruptViolet;
            }
            return LodeKit.SurfaceGlow(surface, tint, glow, k);
        }
        // a living emission material; corruption turns the glow violet
        public static Material Light(Color c, float k, bool corrupt) => LodeKit.Glow(corrupt ? LodeKit.CorruptViolet : c, k);

        // cached FX material; falls back to a plain unlit material when the FX shader isn't ready
        static Material FxMat(string key, Texture2D tex, Color tint, bool additive, float steps, float core, float glow, float body, float addAmt, Vector2 scroll)
        {
            // A destroyed material compares false in Unity, so a stale cache entry falls through
            // and is rebuilt.
            if (fx.TryGetValue(key, out Material m) && m) return m;
            if (FxArt.Ready)
            {
                m = FxArt.Mat(tex, additive, steps, core, glow, body, 0, 0, true);
                m.name = "Aurora_" + key; m.SetColor("_BaseColor", tint); m.SetFloat("_Add", addAmt);
                // Only fractional _Add values move the queue; 0 or 1 keeps whatever queue
                // FxArt.Mat assigned.
                if (addAmt > 0.01f && addAmt < 0.99f) m.renderQueue = 3000; // lerp blending must run in the forward pass
                if (scroll != Vector2.zero) m.SetVector("_Scroll", new Vector4(scroll.x, scroll.y, 0, 0));
            }
            else m = Art.UnlitMat("white", new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(tint.a * 0.55f)), true, additive);
            // The fallback is cached under the same key too, so later calls return it without
            // checking FxArt.Ready again.
            fx[key] = m; return m;
        }
        /// <summary>
        /// Key is the kind plus 8-digit RGBA hex: K("rib", Color.white) gives "ribFFFFFFFF";
        /// colours equal at 8-bit precision share one material.
        /// </summary>
        static string K(string kind, Color c) => kind + ColorUtility.ToHtmlStringRGBA(c);

        public static Material Ribbon(Color c) => FxMat(K("rib", c), FxArt.Trail, c, true, 3f, 0.35f, 1.3f, 1.05f, 1, Vector2.zero);
        public static Material Line(Color c) => FxMat(K("line", c), FxArt.Line, c, true, 3f, 0.45f, 1.35f, 1, 1, Vector2.zero);
        /// <summary>
        /// addAmt is folded into the key in tenths, so 0.31 and 0.34 both map to "veil3…" and
        /// return whichever material was built first, with that call's _Add value.
        /// </summary>
        public static Material Veil(Color c, float addAmt) => FxMat(K("veil" + Mathf.RoundToInt(addAmt * 10) , c), VeilTex, c, true, 4, 0.3f, 1.25f, 0.95f, addAmt, new Vector2(0.07f, 0));
        /// <summary>
        /// Fixed key with no colour, so every caller shares one non-additive white membrane
        /// material.
        /// </summary>
        public static Material Membrane() => FxMat("membrane", FxArt.Field, Color.white, false, 4, 0.3f, 1.15f, 1.15f, 0.35f, Vector2.zero);
        /// <summary>
        /// Navy at 55% alpha, blended normally rather than additively, for ground shadows.
        /// </summary>
        public static Material Shadow() => FxMat("shadow", FxArt.Orb, new Color(Navy.r, Navy.g, Navy.b, 0.55f), false, 3, 0, 1, 1, 0, Vector2.zero);
        public static Material GroundRing(Color c) => FxMat(K("ring", c), FxArt.Ring, c, true, 4, 0.5f, 1.4f, 1, 1, Vector2.zero);
        public static Material Halo(Color c) => FxMat(K("halo", c), FxArt.Orb, c, true, 3, 0.3f, 1.2f, 1, 1, Vector2.zero);
        /// <summary>
        /// addAmt 0.8 falls in the lerp range, so this material lands in queue 3000, and its scroll
        /// drifts slowly on both axes.
        /// </summary>
        public static Material Pool(Color c) => FxMat(K("pool", c), FxArt.Field, c, true, 4, 0.4f, 1.3f, 1, 0.8f, new Vector2(0.03f, 0.02f));

        // procedural aurora veil: curtain ridges fading in from the bottom with a bright crest near the top
        public static Texture2D VeilTex
        {
            get
            {
                // Unity truth check: a destroyed texture is regenerated rather than returned.
                if (veil) return veil;
                // Repeat wrap lets the horizontal _Scroll set in Veil tile seamlessly; there are
                // no mipmaps.
                veil = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "fx_auroraVeil", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
                var px = new Color[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Samples texel centres, so u and v run from 1/64 to 63/64 rather than 0
                        // to 1.
                        float u = (x + 0.5f) / 32f, v = (y + 0.5f) / 32f;
                        // curtain ridges across u, strengthening with height
                        float crest = 0.62f + 0.38f * Mathf.Abs(Mathf.Sin(u * Mathf.PI * 3f));
                        // Base weight rises from 0.16 at the bottom to 0.6 at the top, then is
                        // scaled by the ridge factor.
                        float wt = Mathf.Lerp(0.16f, 0.6f, v) * crest;
                        // the bright living crest along the top
                        float glow = Mathf.Clamp01((v - 0.8f) / 0.06f) * Mathf.Clamp01((1f - v) * 12f);
                        // The v·4 term fades everything below v=0.25; the bottom row, at v≈0.016,
                        // keeps only about 6% of its weight.
                        float a = Mathf.Max(wt, glow) * Mathf.Clamp01(v * 4f);
                        // Red holds the curtain mask and green a per-texel hash seeded with 4517;
                        // blue is unused and alpha is 1.
                        px[y * 32 + x] = new Color(a, Art.Hash(x, y, 4517), 0, 1f);
                    }
                veil.SetPixels(px);
                // Drops the CPU copy, so the pixels cannot be read or rewritten after this call.
                veil.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return veil;
            }
        }

        // mesh memory: identical builds share one Mesh asset
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Returns true only when the key exists and its mesh has not been destroyed.
        /// </summary>
        public static bool TryMesh(string key, out Mesh m) { return meshes.TryGetValue(key, out m) && m; }
        /// <summary>
        /// Names the asset "aurora_"+key and overwrites any earlier entry under the same key.
        /// </summary>
        public static Mesh Keep(string key, MeshBuilder mb) { var m = mb.Build("aurora_" + key); meshes[key] = m; return m; }
        public static Transform Part(Transform parent, string name, Mesh mesh, Material[] mats, float outline, bool shadows = true)
        {
            // The object sits at the parent's origin, so the mesh vertices carry all of its
            // placement.
            var go = Art.MeshObject(name, mesh, mats, parent, Vector3.zero, shadows);
            // A zero or negative outline width skips the outline component entirely.
            if (outline > 0f) Art.AddOutline(go, outline);
            return go.transform;
        }
        public static Transform Part(Transform parent, string name, Mesh mesh, Material mat, float outline, bool shadows = true)
            => Part(parent, name, mesh, new[] { mat }, outline, shadows);
        // glow piece: no shadows, no outline, probes off
        public static Transform Light(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = Art.MeshObject(name, mesh, mat, parent, Vector3.zero, false);
            var r = go.GetComponent<MeshRenderer>();
            // Passing false above disables shadow casting; this line also stops the piece
            // receiving shadows and probe lighting, so its emission reads unaltered.
            r.receiveShadows = false; r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return go.transform;
        }

        // the live camera forward axis, sampled once per frame (keeps the last value when there is no main camera)
        static int viewFrame = -1; static Vector3 view = new Vector3(-0.55f, -0.62f, -0.55f);
        /// <summary>
        /// Reads Camera.main at most once per frame; before any camera has been seen, the fixed
        /// default direction is returned.
        /// </summary>
        public static Vector3 View { get { int f = Time.frameCount; if (f != viewFrame) { viewFrame = f; var cam = Camera.main; if (cam) view = cam.transform.forward; } return view; } }

        // orientation basis whose +Y is axis (robust for any axis)
        public static Quaternion Basis(Vector3 y)
        {
            // A zero or near-zero axis falls back to world up.
            y = y.sqrMagnitude > 1e-8f ? y.normalized : Vector3.up;
            // Crosses with forward unless the axis is within about 25° of ±Z, where it switches to
            // right, so the cross product does not vanish.
            Vector3 x = Vector3.Cross(Mathf.Abs(y.z) < 0.9f ? Vector3.forward : Vector3.right, y);
            if (x.sqrMagnitude < 1e-8f) x = Vector3.Cross(Vector3.right, y);
            x.Normalize();
            // Maps local +Y onto the axis. Tracing y=up: x = forward×up = (−1,0,0), and x×y =
            // (0,0,−1), so Basis(up) is a 180° yaw rather than the identity.
            return Quaternion.LookRotation(Vector3.Cross(x, y).normalized, y);
        }

        // single face wound so its normal points along `o` (the outward direction at that face)
        public static void TriOut(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 o)
        { if (Vector3.Dot(Vector3.Cross(b - a, c - a), o) < 0f) mb.Tri(a, c, b); else mb.Tri(a, b, c); }
        /// <summary>
        /// The normal is judged from triangle a,b,c alone, and reversing to a,d,c,b flips both
        /// triangles; a strongly non-planar quad follows its first triangle.
        /// </summary>
        public static void QuadOut(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 o)
        { if (Vector3.Dot(Vector3.Cross(b - a, c - a), o) < 0f) mb.Quad(a, d, c, b); else mb.Quad(a, b, c, d); }

        // THE geometry core: a sub-capable round tube along a polyline with per-point radius (ring frames propagated);
        // subOf maps segment index to sub-mesh, default `sub` is the cap/tip submesh
        public static void Tube(this MeshBuilder mb, Vector3[] pts, float[] rad, int sides, float angle, bool cap0, bool cap1,
            bool hasTip = false, Vector3 tip = default, float squash = 1f, int[] subOf = null, int sub = 0)
        {
            // Needs at least two points, and rad must have at least as many entries as pts.
            int n = pts.Length;
            var tan = new Vector3[n];
            // Central differences inside and one-sided at the ends: for (0,0,0),(0,1,0),(1,1,0),
            // tan[1] is (1,1,0) normalized, about (0.707,0.707,0).
            for (int i = 0; i < n; i++) tan[i] = (pts[Mathf.Min(n - 1, i + 1)] - pts[Mathf.Max(0, i - 1)]).normalized;
            // seed the frame normal off the first tangent
            var nrm = Vector3.Cross(Mathf.Abs(tan[0].y) < 0.9f ? Vector3.up : Vector3.right, tan[0]).normalized;
            var ring = new Vector3[n * sides];
            for (int i = 0; i < n; i++)
            {
                // Parallel transport: the previous normal is turned by the tangent's rotation and
                // then re-orthogonalized, which keeps the rings from spinning around bends.
                if (i > 0) { nrm = Quaternion.FromToRotation(tan[i - 1], tan[i]) * nrm; nrm = (nrm - tan[i] * Vector3.Dot(nrm, tan[i])).normalized; }
                var bn = Vector3.Cross(tan[i], nrm).normalized;
                for (int s = 0; s < sides; s++)
                {
                    float a = angle + 6.28318530718f * s / sides;
                    // squash scales only the binormal axis, so 0.5 gives an ellipse half as wide
                    // across bn; angle rotates where the first ring vertex sits.
                    ring[i * sides + s] = pts[i] + (nrm * Mathf.Cos(a) + bn * Mathf.Sin(a) * squash) * rad[i];
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                // Segments past the end of subOf, or all segments when it is null, go to the
                // default sub.
                mb.Sub(subOf != null && i < subOf.Length ? subOf[i] : sub);
                var mid = (pts[i] + pts[i + 1]) * 0.5f;
                for (int s = 0; s < sides; s++)
                {
                    int s1 = (s + 1) % sides;
                    var a = ring[i * sides + s]; var b = ring[i * sides + s1]; var c = ring[(i + 1) * sides + s1]; var d = ring[(i + 1) * sides + s];
                    // The outward hint runs from the segment's axis midpoint to the quad centre.
                    QuadOut(mb, a, b, c, d, (a + b + c + d) * 0.25f - mid);
                }
            }
            // Caps and tip always go to the default sub-mesh, whatever subOf says.
            mb.Sub(sub);
            for (int s = 0; s < sides; s++)
            {
                int s1 = (s + 1) % sides;
                if (cap0) TriOut(mb, ring[s], ring[s1], pts[0], -tan[0]);
                var c = ring[(n - 1) * sides + s]; var d = ring[(n - 1) * sides + s1];
                // A tip replaces the end cap, so cap1 is ignored whenever hasTip is set.
                if (hasTip) TriOut(mb, c, d, tip, (c + d) * 0.5f - pts[n - 1]);
                else if (cap1) TriOut(mb, c, d, pts[n - 1], tan[n - 1]);
            }
        }
        public static void Tube2(MeshBuilder mb, Vector3 a, Vector3 b, float r0, float r1, int sides, float angle, bool cap0, bool cap1)
        { Tube(mb, new[] { a, b }, new[] { r0, r1 }, sides, angle, cap0, cap1); }

        // a square bar between two points (shaft rails)
        public static void Bar(MeshBuilder mb, Vector3 a, Vector3 b, float w0, float w1)
        { Tube(mb, new[] { a, b }, new[] { w0 * 0.7071f, w1 * 0.7071f }, 4, Mathf.PI * 0.25f, true, true); }

        // a conical spike from base b along dir; open base
        public static void Spike(MeshBuilder mb, Vector3 b, Vector3 dir, float len, float r, int sides, float twist = 0f)
        {
            // A zero direction falls back to up, matching Basis.
            dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.up;
            var q = Basis(dir); var hi = b + dir * len;
            for (int s = 0; s < sides; s++)
            {
                float a0 = twist + 6.28318530718f * s / sides, a1 = twist + 6.28318530718f * (s + 1) / sides;
                // Basis maps the local XZ circle into the plane perpendicular to dir, so the base
                // ring is centred on b.
                var p = b + q * new Vector3(Mathf.Cos(a0) * r, 0f, Mathf.Sin(a0) * r);
                var n = b + q * new Vector3(Mathf.Cos(a1) * r, 0f, Mathf.Sin(a1) * r);
                // Only the side faces are emitted; the base stays open.
                TriOut(mb, p, n, hi, (p + n) * 0.5f - b);
            }
        }

        // a double-pyramid crystal around center along axis; band > 0 adds a straight belt at the widest point
        public static void Crystal(MeshBuilder mb, Vector3 c, Vector3 axis, float r, float hTop, float hBot, int sides, float band = 0f, float star = 0f, float twist = 0f)
        {
            var q = Basis(axis);
            var lower = new Vector3[sides]; var upper = new Vector3[sides];
            for (int s = 0; s < sides; s++)
            {
                // Odd vertices are pulled in by star: with star 0.3 they sit at 0.7r. With an odd
                // side count, the last and first vertices are both full-radius neighbours.
                float a = twist + 6.28318530718f * s / sides; float rr = r * (1f - star * (s % 2));
                var v = new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr);
                lower[s] = c + q * v;
                // With band 0, upper equals lower and the belt quads are skipped, leaving a plain
                // double pyramid.
                upper[s] = band > 0f ? c + q * (v + Vector3.up * band) : lower[s];
            }
            // The apex is measured from the top of the belt, so the total height is
            // hBot+band+hTop.
            var apex = c + q * new Vector3(0f, band + hTop, 0f);
            var nadir = c + q * new Vector3(0f, -hBot, 0f);
            // Hints come from the belt centre, so every face winds away from the middle of the
            // crystal.
            var mid = c + q * new Vector3(0f, band * 0.5f, 0f);
            for (int s = 0; s < sides; s++)
            {
                int s1 = (s + 1) % sides;
                TriOut(mb, upper[s], upper[s1], apex, (upper[s] + upper[s1] + apex) / 3f - mid);
                TriOut(mb, lower[s], lower[s1], nadir, (lower[s] + lower[s1] + nadir) / 3f - mid);
                if (band > 0f) QuadOut(mb, lower[s], lower[s1], upper[s1], upper[s], (lower[s] + upper[s1]) * 0.5f - mid);
            }
        }

        // an extruded planar polygon slab (both faces + straight rim)
        public static void Slab(this MeshBuilder mb, Vector3[] poly, Vector3 normal, float thick)
        {
            // poly is assumed to lie in a plane perpendicular to normal; the slab extends half of
            // thick to each side.
            var off = normal.normalized * thick * 0.5f;
            // Both faces are fans from the vertex average, which is correct for convex outlines or
            // ones star-shaped about that point.
            var ctr = Vector3.zero; for (int i = 0; i < poly.Length; i++) ctr += poly[i]; ctr /= poly.Length;
            for (int i = 0; i < poly.Length; i++)
            {
                int j = (i + 1) % poly.Length;
                TriOut(mb, ctr + off, poly[i] + off, poly[j] + off, off);
                TriOut(mb, ctr - off, poly[i] - off, poly[j] - off, -off);
                // The rim hint runs from the centre to the edge midpoint, so the side walls face
                // outward.
                QuadOut(mb, poly[i] + off, poly[j] + off, poly[j] - off, poly[i] - off, (poly[i] + poly[j]) * 0.5f - ctr);
            }
        }

        // torus ring about `axis` through `center`
        public static void Torus(MeshBuilder mb, Vector3 c, float radius, float r, int seg, int sides, Vector3 axis)
        {
            // The ring lies in the plane perpendicular to axis, and up is the normalized axis.
            var q = Basis(axis); var up = q * Vector3.up;
            var du = new Vector3[seg * sides]; var cen = new Vector3[seg];
            for (int seg0 = 0; seg0 < seg; seg0++)
            {
                float a = 6.28318530718f * seg0 / seg; var rad = q * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                cen[seg0] = c + rad * radius;
                for (int s = 0; s < sides; s++)
                {
                    // Cross-section vertices start at 45°, so the tube is not flat-sided along the
                    // ring plane when sides is 4.
                    float b = Mathf.PI * 0.25f + 6.28318530718f * s / sides;
                    du[seg0 * sides + s] = cen[seg0] + (rad * Mathf.Cos(b) + up * Mathf.Sin(b)) * r;
                }
            }
            for (int seg0 = 0; seg0 < seg; seg0++)
            {
                // Wraps i1 so the last segment joins the first; the hint uses the midpoint of the
                // two centres.
                int i1 = (seg0 + 1) % seg; var mid = (cen[seg0] + cen[i1]) * 0.5f;
                for (int s = 0; s < sides; s++)
                {
                    int s1 = (s + 1) % sides;
                    var a = du[seg0 * sides + s]; var b = du[seg0 * sides + s1]; var cdd = du[i1 * sides + s1]; var dd = du[i1 * sides + s];
                    QuadOut(mb, a, b, cdd, dd, (a + b + cdd + dd) * 0.25f - mid);
                }
            }
        }

        // a twisted curl: a wide lower hexagon swirled into a narrower upper one, closed by an off-centre hook
        public static void Curl(MeshBuilder mb, Vector3 center, Vector3 normal, float w, float h, float twist, float swirl)
        {
            var n = normal.normalized;
            var q = Basis(n);
            var bl = new Vector3[6]; var tl = new Vector3[6];
            for (int s = 0; s < 6; s++)
            {
                float a0 = twist + 6.28318530718f * s / 6f;
                float a1 = twist + swirl + 6.28318530718f * s / 6f;
                // Bottom ring has radius w/2 at −0.4h; the top ring below has radius 0.4w at
                // 0.24h, rotated by swirl to give the twist.
                bl[s] = center + q * new Vector3(Mathf.Cos(a0) * w * 0.5f, -h * 0.4f, Mathf.Sin(a0) * w * 0.5f);
                tl[s] = center + q * new Vector3(Mathf.Cos(a1) * w * 0.4f, h * 0.24f, Mathf.Sin(a1) * w * 0.4f);
            }
            // Hook tip sits 0.07w off axis at 0.44h, with its offset angle tied to twist.
            var hook = center + q * new Vector3(w * 0.07f * Mathf.Cos(twist + 1.3f), h * 0.44f, w * 0.07f * Mathf.Sin(twist + 1.3f));
            var mid = center + n * h * 0.05f;
            for (int s = 0; s < 6; s++)
            {
                int s1 = (s + 1) % 6;
                TriOut(mb, bl[s], bl[s1], tl[s], (bl[s] + bl[s1] + tl[s]) / 3f - mid);
                TriOut(mb, bl[s1], tl[s1], tl[s], (bl[s1] + tl[s1] + tl[s]) / 3f - mid);
                // The top is fanned to the hook facing along the normal; the bottom ring stays
                // open.
                TriOut(mb, tl[s], tl[s1], hook, n);
            }
        }

        // a low beveled pad standing on its face, tapering toward the top
        public static void Pad(MeshBuilder mb, Vector3 c, Vector3 normal, float w, float d, float h, float bevel)
        {
            var q = Basis(normal);
            var step = new[] { new Vector3(1, 0, 1), new Vector3(-1, 0, 1), new Vector3(-1, 0, -1), new Vector3(1, 0, -1) };
            var lo = new Vector3[4]; var mi = new Vector3[4]; var hi = new Vector3[4];
            for (int s = 0; s < 4; s++)
            {
                // Full footprint at the base; with h=1 and bevel 0.2, the mid ring below sits at
                // 0.376 and the top ring is inset to 80% of the width and depth.
                lo[s] = c + q * new Vector3(step[s].x * w * 0.5f, -h * 0.5f, step[s].z * d * 0.5f);
                mi[s] = c + q * new Vector3(step[s].x * w * 0.5f, h * (0.5f - bevel * 0.62f), step[s].z * d * 0.5f);
                hi[s] = c + q * new Vector3(step[s].x * w * 0.5f * (1f - bevel), h * 0.5f, step[s].z * d * 0.5f * (1f - bevel));
            }
            for (int s = 0; s < 4; s++)
            {
                int s1 = (s + 1) % 4;
                QuadOut(mb, lo[s], lo[s1], mi[s1], mi[s], (lo[s] + lo[s1] + mi[s1] + mi[s]) * 0.25f - c);
                QuadOut(mb, mi[s], mi[s1], hi[s1], hi[s], (mi[s] + mi[s1] + hi[s1] + hi[s]) * 0.25f - c);
            }
            // Only the top is closed; there is no bottom face.
            TriOut(mb, hi[0], hi[1], hi[2], normal);
            TriOut(mb, hi[0], hi[2], hi[3], normal);
        }

        // resource art: flat disc (shadow/halo/pool)
        public static Mesh Disc(float r, float y = 0.035f)
        {
            // r is rounded to hundredths and y to thousandths, so r 0.504 and 0.496 share one mesh
            // built at whichever radius came first.
            string key = "disc" + Mathf.RoundToInt(r * 100f) + "_" + Mathf.RoundToInt(y * 1000f);
            if (TryMesh(key, out var m)) return m;
            // Twenty segments around the disc.
            var mb = new MeshBuilder(); mb.DiscUV(r, 20, y);
            return Keep(key, mb);
        }
        // thin annulus for the lode ground ring
        public static Mesh RingMesh(float r, float w, float y = 0.045f)
        {
            // r and w are rounded to hundredths; nearby values share one mesh.
            string key = "gring" + Mathf.RoundToInt(r * 100f) + "_" + Mathf.RoundToInt(w * 100f);
            if (TryMesh(key, out var m)) return m;
            var mb = new MeshBuilder(); int seg = 32;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg, b = (i + 1) * Mathf.PI * 2f / seg;
                var da = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); var db = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b));
                var y3 = Vector3.up * y;
                // Inner edge at r−w and outer at r; u runs around the ring and v from 0 on the
                // inner edge to 1 on the outer.
                mb.QuadUV(da * (r - w) + y3, da * r + y3, db * r + y3, db * (r - w) + y3, new Vector2(i / (float)seg, 0), new Vector2(i / (float)seg, 1), new Vector2((i + 1) / (float)seg, 1), new Vector2((i + 1) / (float)seg, 0));
            }
            return Keep(key, mb);
        }
        // crown mark: five outward-leaning spikes over a pentagonal base prism
        public static Mesh EliteCrown(float size)
        {
            string key = "crown" + Mathf.RoundToInt(size * 100f);
            if (TryMesh(key, out var mc)) return mc;
            var mb = new MeshBuilder().Tex(32);
            for (int i = 0; i < 5; i++)
            {
                float a = i * Mathf.PI * 2f / 5f;
                var at = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Each spike starts at radius 0.16·size and points along the radial direction
                // scaled by 0.35 plus up, so it leans outward.
                Spike(mb, at * 0.16f * size, at * 0.35f + Vector3.up, 0.22f * size, 0.05f * size, 4);
            }
            mb.Prism(new Vector3(0f, -0.04f * size, 0f), 0.20f * size, 0.17f * size, 0.07f * size, 5, 0f, true);
            return Keep(key, mb);
        }
        // ground-matched 4-point star for the pool twinkles
        public static Mesh StarMesh()
        {
            // A fixed key, so every caller shares one star mesh.
            if (TryMesh("star", out var m)) return m;
            var mb = new MeshBuilder().Tex(32);
            var top = new Vector3(0, 0.16f, 0); var bot = new Vector3(0, -0.16f, 0);
            // Four equator points at radius 0.1, with tips 0.16 above and below, forming a double
            // pyramid.
            int arms = 4; var pts = new[] { new Vector3(0.1f, 0, 0), new Vector3(0, 0, 0.1f), new Vector3(-0.1f, 0, 0), new Vector3(0, 0, -0.1f) };
            for (int i = 0; i < arms; i++)
            {
                int i1 = (i + 1) % arms; var mid = (pts[i] + pts[i1]) * 0.5f;
                // The hint is lifted or lowered from the edge midpoint, so upper faces wind upward
                // and lower faces downward.
                TriOut(mb, top, pts[i], pts[i1], mid + Vector3.up * 0.05f);
                TriOut(mb, bot, pts[i], pts[i1], mid - Vector3.up * 0.05f);
            }
            return Keep("star", mb);
        }
    }
}
