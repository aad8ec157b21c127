/*
 * Draws several copies of one small closed shape through a single dynamic mesh, rewriting their
 * vertex positions, normals and colors each frame so they orbit a wave or sit along ray pivots.
 * CreateWave or CreateRays adds the component on a new child object, picks a shape cached per
 * motif kind, and Initialize allocates the arrays and fixed triangles once. Wave mode, with no
 * pivots, is driven by PoseWave; ray mode needs BindRay for each pivot and then PoseRays. Both
 * pose paths call WriteMotif for each motif and then Commit, which uploads the arrays and
 * recomputes bounds. Invalid input hides motifs by collapsing them to the local origin with a
 * clear color.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    // One draw for all visible colossus motifs. Each closed volume is watertight,
    // per-face normalized, pretransformed into shared local space, and never moved through scene matrices.
    public sealed class ColossusIdentity14 : MonoBehaviour
    {
        /// <summary>
        /// Shape data for one motif in its own unit space, copied once per motif into the shared
        /// mesh.
        /// </summary>
        sealed class Template
        {
            public Vector3[] positions;
            public Vector3[] normals;
            public Vector2[] uv;
            public Color[] colors;
            public int[] indices;
            /// <summary>
            /// Per-vertex role: 0 is body, 1 is left wing and 2 is right wing; WriteMotif flaps the
            /// vertices tagged 1 and 2 about a hinge.
            /// </summary>
            public byte[] parts;
            /// <summary>
            /// Largest distance any vertex can reach, set by FinishTemplate and used to size motifs
            /// so they fit their orbit or ray.
            /// </summary>
            public float radius;
        }

        /// <summary>
        /// Lazily filled cache indexed by the motif kind's integer value and shared by every
        /// instance, so each kind is built at most once.
        /// </summary>
        static Template[] templates;

        ColossusProfile14 profile;
        Template shape;
        Mesh mesh;
        Material material;
        Vector3[] vertices;
        Vector3[] normals;
        Color[] colors;
        /// <summary>
        /// Stays null in wave mode; when it is non-null it marks ray mode, and PoseWave and
        /// PoseRays each return early in the other mode.
        /// </summary>
        Transform[] pivots;
        int motifCount;
        float rayLength;

        public Mesh SharedMesh { get { return mesh; } }
        public Material SharedMaterial { get { return material; } }
        public int MotifCount { get { return motifCount; } }

        /// <summary>
        /// Returns null for a disabled profile; passing a ray count of 0 leaves pivots null, which
        /// selects wave mode.
        /// </summary>
        public static ColossusIdentity14 CreateWave(Transform parent, MapId map)
        {
            ColossusProfile14 p = ColossusProfiles14.Get(map);
            if (!p.Enabled) return null;
            return Create(parent, p, 0, 0f);
        }

        /// <summary>
        /// Rejects counts outside 1 to 6 and any length that is not positive and finite; for
        /// example a count of 3 yields three empty pivot slots for BindRay to fill.
        /// </summary>
        public static ColossusIdentity14 CreateRays(Transform parent, MapId map, int count, float length)
        {
            ColossusProfile14 p = ColossusProfiles14.Get(map);
            if (!p.Enabled) return null;
            if (count < 1 || count > 6 || !PositiveFinite(length)) return null;
            return Create(parent, p, count, length);
        }

        /// <summary>
        /// Returns null when the parent is missing or destroyed, or when the shared shader is not
        /// ready or not supported on the device.
        /// </summary>
        static ColossusIdentity14 Create(Transform parent, ColossusProfile14 profile, int rayCount, float length)
        {
            if (!parent || !FxArt.Ready || !FxArt.Shader || !FxArt.Shader.isSupported) return null;
            var go = new GameObject("ColossusIdentity14");
            // With false, the new child keeps its identity local pose and sits at the parent's
            // origin; PoseWave relies on the parent being the wave.
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            var c = go.AddComponent<ColossusIdentity14>();
            c.profile = profile;
            // The profile count is clamped, so 9 becomes 6 and 0 becomes 1.
            c.motifCount = Mathf.Clamp(profile.motifCount, 1, 6);
            c.shape = GetTemplate(profile);
            if (rayCount > 0) c.pivots = new Transform[rayCount];
            c.rayLength = length;
            // Must run last, because it reads shape and motifCount, which are set above.
            c.Initialize();
            return c;
        }

        /// <summary>
        /// Gives each motif its own block of vertices, one per template vertex. The uv and triangle
        /// data are written only here because the topology never changes; later poses rewrite only
        /// positions, normals and colors.
        /// </summary>
        void Initialize()
        {
            int voxels = shape.positions.Length;
            int total = voxels * motifCount;
            vertices = new Vector3[total];
            normals = new Vector3[total];
            colors = new Color[total];
            Vector2[] uv = new Vector2[total];
            int[] tri = new int[shape.indices.Length * motifCount];
            for (int m = 0; m < motifCount; m++)
            {
                int offset = m * voxels;
                for (int i = 0; i < voxels; i++) uv[offset + i] = shape.uv[i];
                // Offsets each copy's indices into its block; with 24 template vertices, motif 2
                // maps template index 5 to vertex 53.
                for (int i = 0; i < shape.indices.Length; i++) tri[m * shape.indices.Length + i] = offset + shape.indices[i];
            }
            mesh = new Mesh { name = "ColossusIdentityClosedVolumes14" };
            // Hints to Unity that the vertex data will be rewritten often.
            mesh.MarkDynamic();
            // Every vertex starts at zero with a clear color, so nothing is visible until the
            // first pose.
            mesh.vertices = vertices; mesh.normals = normals; mesh.colors = colors; mesh.uv = uv; mesh.triangles = tri;
            // Placeholder box; Commit replaces it from the actual vertices.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one);
            material = FxArt.Mat(Texture2D.whiteTexture, false, 4f, 0f, 1f, 1f, 0f, 0f, true);
            material.name = "ColossusIdentityNeutral14";
            // Draws after ordinary transparent geometry.
            material.renderQueue = (int)RenderQueue.Transparent + 20;
            material.SetColor("_BaseColor", Color.white); material.SetFloat("_Age", 0f);
            material.SetFloat("_Rim", 0f); material.SetFloat("_Cull", 2f);
            material.SetVector("_Scroll", Vector4.zero); material.SetFloat("_Frames", 1f);
            Art.MeshObject("closed_biome_motifs", mesh, material, transform, Vector3.zero, false);
        }

        public void BindRay(int index, Transform pivot)
        {
            if (pivots == null || index < 0 || index >= pivots.Length) return;
            pivots[index] = pivot;
        }

        /// <summary>
        /// Works only in wave mode. Each motif's position is computed in world space around the
        /// parent wave and then converted into this component's local space. The normal matrix is
        /// the transpose of localToWorld, which is the inverse-transpose of worldToLocal, so
        /// normals stay perpendicular under non-uniform scale.
        /// </summary>
        public void PoseWave(float radius, float maxRadius, float thickness, float elapsed)
        {
            if (!mesh || pivots != null) return;
            // A non-finite or non-positive radius hides every motif rather than writing bad
            // vertices.
            if (!PositiveFinite(radius) || !PositiveFinite(maxRadius) || !Finite(elapsed) || !Finite(thickness))
            { HideAll(); return; }
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Matrix4x4 normalToLocal = transform.localToWorldMatrix.transpose;
            // Caps the motif scale so its diameter stays below about radius / 1.05. Example:
            // sizeScale 1, shape radius 0.3, radius 0.5 gives min(1.3, 0.5 / 0.63) ≈ 0.794.
            float size = Mathf.Min(profile.sizeScale * 1.3f, radius / Mathf.Max(0.01f, shape.radius * 2.1f));
            float extent = shape.radius * size;
            // Pulls the orbit inward by half the thickness and clamps it so the motif's far edge
            // stays 0.03 inside the radius. Continuing the example with orbit scale 0.8 and
            // thickness 0.2: 0.4 − 0.1 = 0.3, clamped to 0.5 − 0.238 − 0.03 ≈ 0.232.
            float localRadius = Mathf.Clamp(radius * profile.orbitRadiusScale - Mathf.Max(0f, thickness) * 0.5f, 0f,
                Mathf.Max(0f, radius - extent - 0.03f));
            // Alpha ramps to 0 as radius reaches maxRadius over a band of at least 0.75. For
            // maxRadius 10 and radius 9.5, the result is 0.5 / 0.75 ≈ 0.67; a radius at or past
            // maxRadius gives 0.
            float fade = Mathf.Clamp01((maxRadius - radius) / Mathf.Max(0.75f, maxRadius * 0.05f));
            Transform wave = transform.parent;
            for (int m = 0; m < motifCount; m++)
            {
                // Spreads the motifs evenly around the circle; for 3 motifs, it adds 0, 2π/3 and
                // 4π/3 on top of the per-motif phase.
                float phase = Phase(m, elapsed) + m * Mathf.PI * 2f / motifCount;
                float bob = Mathf.Sin(elapsed * profile.pulseHz * Mathf.PI * 2f + m) * profile.verticalAmplitude * 0.5f;
                Vector3 center = wave.position + wave.rotation * new Vector3(Mathf.Cos(phase) * localRadius, 0.36f + bob, Mathf.Sin(phase) * localRadius);
                // A yaw of −phase turns each motif's local forward to (−sin φ, 0, cos φ), the
                // tangent of its orbit point (cos φ, sin φ).
                Quaternion rotation = wave.rotation * Quaternion.Euler(0f, -phase * Mathf.Rad2Deg, 0f) * MotifRotation(m, elapsed);
                WriteMotif(m, center, rotation, size, elapsed, fade, toLocal, normalToLocal);
            }
            Commit();
        }

        /// <summary>
        /// Works only in ray mode. Motifs are dealt round-robin to rays: ray = m % rays and band =
        /// m / rays. With 5 motifs and 2 rays, ray 0 gets motifs 0, 2 and 4 in bands 0, 1 and 2,
        /// and ray 1 gets motifs 1 and 3.
        /// </summary>
        public void PoseRays(float elapsed, float strength = 1f)
        {
            if (!mesh || pivots == null) return;
            if (!Finite(elapsed) || !Finite(strength)) { HideAll(); return; }
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Matrix4x4 normalToLocal = transform.localToWorldMatrix.transpose;
            strength = Mathf.Clamp01(strength);
            for (int m = 0; m < motifCount; m++)
            {
                int ray = m % pivots.Length;
                int band = m / pivots.Length;
                Transform pivot = pivots[ray];
                // A ray left unbound or whose pivot was destroyed hides its motifs instead of
                // failing.
                if (!pivot) { HideMotif(m); continue; }
                Vector3 forward = pivot.TransformVector(Vector3.forward);
                // TransformVector includes the pivot's scale, so the usable length is the base
                // length times the pivot's world scale along forward.
                float length = rayLength * forward.magnitude;
                if (!PositiveFinite(length) || length < 0.2f) { HideMotif(m); continue; }
                forward.Normalize();
                Quaternion basis = Quaternion.LookRotation(forward, pivot.up);
                float size = Mathf.Min(profile.sizeScale * 1.1f, length / Mathf.Max(0.01f, shape.radius * 2.2f));
                float extent = shape.radius * size;
                // Each end of the ray is inset by the motif's extent plus a margin of at most
                // 0.02; if the two insets overlap, the motif cannot fit and is hidden.
                float near = extent + Mathf.Min(0.02f, length * 0.02f);
                if (near * 2f > length) { HideMotif(m); continue; }
                // Counts how many motifs share this ray: with 5 motifs and 2 rays, ray 0 gets (4 /
                // 2) + 1 = 3 and ray 1 gets (3 / 2) + 1 = 2.
                int rayCount = (motifCount - 1 - ray) / pivots.Length + 1;
                float phase = Phase(m, elapsed);
                // Centers each band in an equal slot, so a ray with 3 motifs places them at 1/6,
                // 1/2 and 5/6 of its usable span, jittered by up to ±0.04.
                float t = Mathf.Clamp01((band + 0.5f) / rayCount + Mathf.Sin(phase) * 0.04f);
                float z = Mathf.Lerp(near, length - near, t);
                // Even motif indices go to one side of the ray and odd indices to the other, and
                // the sideways offset grows with the motif's extent.
                float side = (m & 1) == 0 ? -1f : 1f;
                Vector3 local = new Vector3(side * (0.55f + extent * 0.35f) + Mathf.Sin(phase) * 0.08f,
                    0.3f + Mathf.Sin(phase * 1.3f) * profile.verticalAmplitude * 0.5f, z);
                Vector3 center = pivot.position + basis * local;
                WriteMotif(m, center, basis * MotifRotation(m, elapsed), size, elapsed, strength, toLocal, normalToLocal);
            }
            Commit();
        }

        /// <summary>
        /// Per-motif angle in radians that advances with the profile's orbit speed; the motif index
        /// and the seed offset keep copies and profiles out of step.
        /// </summary>
        float Phase(int motif, float elapsed) { return elapsed * profile.orbitSpeedDegrees * Mathf.Deg2Rad + motif * 1.618f + (profile.seed % 997) * 0.01f; }

        /// <summary>
        /// Returns the motif's local spin, which depends on its kind. The volumetric swarm stays
        /// unrotated, since its motion comes from the wing flap in WriteMotif. Other groups tumble
        /// on all axes, wobble by small angles, or turn slowly about the vertical.
        /// </summary>
        Quaternion MotifRotation(int motif, float elapsed)
        {
            if (profile.kind == ColossusMotif14.AmberSwarmVolumetric) return Quaternion.identity;
            float phase = Phase(motif, elapsed), degrees = elapsed * profile.orbitSpeedDegrees;
            switch (profile.kind)
            {
                case ColossusMotif14.VolcanicEmbers: case ColossusMotif14.MeteorShards: case ColossusMotif14.FurnaceSparks:
                    return Quaternion.Euler(degrees * 0.7f, degrees, Mathf.Sin(phase) * 18f);
                case ColossusMotif14.BogBubbles: case ColossusMotif14.MycelialSpores: case ColossusMotif14.TidalFoam:
                    return Quaternion.Euler(Mathf.Sin(phase) * 8f, degrees * 0.4f, Mathf.Cos(phase) * 8f);
                case ColossusMotif14.BlossomPetals: return Quaternion.Euler(Mathf.Sin(phase) * 24f, degrees, 18f);
                case ColossusMotif14.CarnivalDiamonds: case ColossusMotif14.MirrorShards: case ColossusMotif14.MeridianGimbals:
                    return Quaternion.Euler(degrees * 0.3f, degrees, degrees * 0.5f);
                default: return Quaternion.Euler(0f, degrees * 0.25f, Mathf.Sin(phase) * 5f);
            }
        }

        /// <summary>
        /// Transforms one template copy into its block of the shared arrays. Each template vertex
        /// is flapped if it belongs to a wing, scaled, rotated, placed at center, and then
        /// converted to local space. Normals are only rotated, since the scale is uniform, and they
        /// are renormalized after the matrix.
        /// </summary>
        void WriteMotif(int motif, Vector3 center, Quaternion rotation, float size, float elapsed, float alpha,
            Matrix4x4 toLocal, Matrix4x4 normalToLocal)
        {
            int offset = motif * shape.positions.Length;
            // The flap angle swings ±40° and the bias below adds 10°; the right wing mirrors the
            // left by negating both its angles.
            float wingDegrees = Mathf.Sin(elapsed * 70f + motif * 1.1f) * 40f;
            Quaternion leftWing = Quaternion.Euler(0f, -8f, wingDegrees + 10f), rightWing = Quaternion.Euler(0f, 8f, -wingDegrees - 10f);
            // Hinge point shared with FinishTemplate's radius bound; the two must stay in
            // agreement.
            Vector3 wingOrigin = new Vector3(0f, 0.2f, 0f);
            for (int i = 0; i < shape.positions.Length; i++)
            {
                Vector3 p = shape.positions[i], n = shape.normals[i];
                // Only templates built by BuildBee carry nonzero parts, because ReadOwnedMesh
                // zeroes them.
                byte part = shape.parts[i];
                if (part != 0)
                {
                    Quaternion wing = part == 1 ? leftWing : rightWing;
                    p = wingOrigin + wing * (p - wingOrigin);
                    n = wing * n;
                }
                vertices[offset + i] = toLocal.MultiplyPoint3x4(center + rotation * (p * size));
                normals[offset + i] = normalToLocal.MultiplyVector(rotation * n).normalized;
                // The template's own alpha is multiplied by the fade or strength, so translucent
                // parts stay relatively fainter.
                Color c = shape.colors[i]; c.a *= alpha; colors[offset + i] = c;
            }
        }

        /// <summary>
        /// Collapses the motif's triangles to the local origin with a clear color; normals are set
        /// to up so they stay unit length.
        /// </summary>
        void HideMotif(int motif)
        {
            int offset = motif * shape.positions.Length;
            for (int i = 0; i < shape.positions.Length; i++)
            {
                vertices[offset + i] = Vector3.zero; normals[offset + i] = Vector3.up; colors[offset + i] = Color.clear;
            }
        }

        /// <summary>
        /// Commits immediately, because it is called on early-exit paths that skip the pose loop's
        /// Commit.
        /// </summary>
        void HideAll() { for (int i = 0; i < motifCount; i++) HideMotif(i); Commit(); }

        /// <summary>
        /// Uploads the rewritten arrays and skips Unity's bounds recalculation and index
        /// validation; the vertex count never changes after Initialize, so the existing indices
        /// stay valid. The bounds are rebuilt from every vertex, including hidden ones at the
        /// origin, and the box size grows by 0.02.
        /// </summary>
        void Commit()
        {
            mesh.SetVertices(vertices, 0, vertices.Length, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            mesh.SetNormals(normals, 0, normals.Length, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            mesh.SetColors(colors, 0, colors.Length, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            var b = new Bounds(vertices[0], Vector3.zero);
            for (int i = 1; i < vertices.Length; i++) b.Encapsulate(vertices[i]);
            b.Expand(0.02f); mesh.bounds = b;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Rejects zero, negative values, NaN and both infinities.
        /// </summary>
        static bool PositiveFinite(float value) { return value > 0f && Finite(value); }

        /// <summary>
        /// The kind's integer value must lie in 0 to 22. The first profile to request a kind bakes
        /// its colors and seed into the cached template, and later profiles of the same kind reuse
        /// it.
        /// </summary>
        static Template GetTemplate(ColossusProfile14 p)
        {
            if (templates == null) templates = new Template[23];
            int i = (int)p.kind;
            if (templates[i] == null) templates[i] = p.kind == ColossusMotif14.AmberSwarmVolumetric ? BuildBee() : BuildMotif(p);
            return templates[i];
        }

        /// <summary>
        /// Copies the mesh arrays into a template, marks every vertex as body, and destroys the
        /// source mesh, which the caller must not touch afterward.
        /// </summary>
        static Template ReadOwnedMesh(Mesh source)
        {
            var t = new Template { positions = source.vertices, normals = source.normals, uv = source.uv, colors = source.colors, indices = source.triangles };
            t.parts = new byte[t.positions.Length]; Release(source); return t;
        }

        /// <summary>
        /// Bakes fixed directional shading into the colors: brightness runs from 0.7 when a normal
        /// faces away from the light to 1.0 when it faces it. Wing vertices are bounded by the
        /// hinge's 0.2 distance from the origin plus their distance from the hinge, so the radius
        /// holds at any flap angle.
        /// </summary>
        static void FinishTemplate(Template t)
        {
            Vector3 light = new Vector3(-0.45f, 0.8f, 0.4f).normalized; t.radius = 0f;
            for (int i = 0; i < t.positions.Length; i++)
            {
                Color c = t.colors[i]; float l = 0.7f + 0.3f * Mathf.Max(0f, Vector3.Dot(t.normals[i], light));
                c.r *= l; c.g *= l; c.b *= l; t.colors[i] = c;
                float distance = t.parts[i] == 0 ? t.positions[i].magnitude : 0.2f + (t.positions[i] - new Vector3(0f, 0.2f, 0f)).magnitude;
                t.radius = Mathf.Max(t.radius, distance);
            }
        }

        /// <summary>
        /// Combines the rig's bee mesh, scaled by 2.4, with two thin wing slabs. Submesh 0 is
        /// colored gold and submesh 1 dark; a vertex used by both keeps the stripe color, because
        /// stripes are written second. Wing indices are shifted past the body's vertex count.
        /// </summary>
        static Template BuildBee()
        {
            Mesh raw = SwarmColossusRig.BeeMesh();
            var bv = raw.vertices; var bn = raw.normals; var buv = raw.uv;
            int[] body = raw.GetTriangles(0), stripes = raw.GetTriangles(1);
            var wings = new MeshBuilder(); wings.Box(new Vector3(-0.2f, 0.2f, 0f), new Vector3(0.4f, 0.025f, 0.16f));
            wings.Box(new Vector3(0.2f, 0.2f, 0f), new Vector3(0.4f, 0.025f, 0.16f));
            Template wing = ReadOwnedMesh(wings.Build("AmberWingVolumes14"));
            int n = bv.Length, total = n + wing.positions.Length;
            var t = new Template { positions = new Vector3[total], normals = new Vector3[total], uv = new Vector2[total], colors = new Color[total], parts = new byte[total], indices = new int[body.Length + stripes.Length + wing.indices.Length] };
            for (int i = 0; i < n; i++) { t.positions[i] = bv[i] * 2.4f; t.normals[i] = bn[i]; t.uv[i] = buv[i]; }
            Color gold = Art.Hex("f6c453"), dark = Art.Hex("24160c"); int q = 0;
            for (int i = 0; i < body.Length; i++) { t.colors[body[i]] = gold; t.indices[q++] = body[i]; }
            for (int i = 0; i < stripes.Length; i++) { t.colors[stripes[i]] = dark; t.indices[q++] = stripes[i]; }
            for (int i = 0; i < wing.positions.Length; i++)
            {
                int j = n + i; t.positions[j] = wing.positions[i]; t.normals[j] = wing.normals[i]; t.uv[j] = wing.uv[i];
                // The first half of the wing vertices is tagged left, because the left slab was
                // added to the builder first; the wings get a pale translucent color.
                t.colors[j] = new Color(1f, .98f, .9f, .55f); t.parts[j] = (byte)(i < wing.positions.Length / 2 ? 1 : 2);
            }
            for (int i = 0; i < wing.indices.Length; i++) t.indices[q++] = n + wing.indices[i];
            FinishTemplate(t); return t;
        }

        /// <summary>
        /// Builds each kind from a few closed pieces (gems, bars, boxes, prisms, blobs) within
        /// roughly ±0.35 of the origin, colored with the profile's primary and secondary colors.
        /// Any unlisted kind falls back to a single gem.
        /// </summary>
        static Template BuildMotif(ColossusProfile14 p)
        {
            var b = new MeshBuilder(); Color c0 = p.primary, c1 = p.secondary; ColossusMotif14 k = p.kind;
            switch (k)
            {
                case ColossusMotif14.AncientRunes:
                    b.color = c0; Bar(b, new Vector3(-0.18f, -0.24f, 0f), new Vector3(-0.18f, 0.24f, 0f), .08f); Bar(b, new Vector3(-0.18f, 0.20f, 0f), new Vector3(.17f, .03f, 0f), .08f);
                    b.color = c1; Bar(b, new Vector3(.17f, .03f, 0f), new Vector3(-0.15f, -0.12f, 0f), .08f); break;
                case ColossusMotif14.VolcanicEmbers:
                    b.color = c0; Gem(b, Vector3.zero, new Vector3(.16f, .26f, .14f)); Gem(b, new Vector3(.23f, .12f, 0f), new Vector3(.08f, .13f, .07f));
                    b.color = c1; Gem(b, new Vector3(-0.19f, -0.06f, .06f), new Vector3(.08f, .16f, .08f)); break;
                case ColossusMotif14.BogBubbles:
                    // The blob kinds take alpha below 1, so they render translucent, and derive
                    // their shapes from the profile seed plus an offset per blob.
                    b.color = WithAlpha(c0, .58f); b.Blob(Vector3.zero, new Vector3(.23f, .19f, .23f), p.seed, 0f, false);
                    b.color = WithAlpha(c1, .70f); b.Blob(new Vector3(.2f, .15f, 0f), Vector3.one * .11f, p.seed + 1, 0f, false);
                    b.Blob(new Vector3(-0.15f, .19f, .05f), Vector3.one * .08f, p.seed + 2, 0f, false); break;
                case ColossusMotif14.MeteorShards:
                    b.color = c0; Gem(b, Vector3.zero, new Vector3(.14f, .35f, .13f)); Gem(b, new Vector3(.18f, -0.12f, .08f), new Vector3(.07f, .20f, .07f));
                    b.color = c1; Gem(b, new Vector3(-0.16f, -0.17f, 0f), new Vector3(.06f, .17f, .06f)); break;
                case ColossusMotif14.MycelialSpores:
                    for (int i = 0; i < 3; i++) { float x = (i - 1) * .17f; b.color = c1; b.Box(new Vector3(x, -0.09f, 0f), new Vector3(.045f, .25f, .045f)); b.color = c0; Gem(b, new Vector3(x, .07f, 0f), new Vector3(.12f, .08f, .12f)); }
                    break;
                case ColossusMotif14.TempestArcs:
                    b.color = c0; Bar(b, new Vector3(-0.20f, .25f, 0f), new Vector3(.12f, .08f, 0f), .065f); Bar(b, new Vector3(.12f, .08f, 0f), new Vector3(-0.10f, -0.09f, 0f), .065f);
                    b.color = c1; Bar(b, new Vector3(-0.10f, -0.09f, 0f), new Vector3(.18f, -0.26f, 0f), .065f); Gem(b, new Vector3(0f, 0f, .10f), Vector3.one * .07f); break;
                case ColossusMotif14.VoidTears:
                    b.color = c0; Bar(b, new Vector3(-0.17f, -0.23f, 0f), new Vector3(-0.10f, .18f, .03f), .07f); Bar(b, new Vector3(-0.10f, .18f, .03f), new Vector3(.12f, .24f, 0f), .07f); Bar(b, new Vector3(.12f, .24f, 0f), new Vector3(.16f, -0.13f, -.02f), .07f);
                    b.color = c1; Gem(b, Vector3.zero, new Vector3(.055f, .17f, .055f)); break;
                case ColossusMotif14.SolarSegments:
                    for (int i = 0; i < 3; i++) { b.color = i == 1 ? c1 : c0; b.Prism(new Vector3((i - 1) * .17f, -0.12f, 0f), .09f, .06f, .24f, 4, 0f, true); }
                    b.color = c1; Gem(b, new Vector3(0f, .20f, 0f), Vector3.one * .08f); break;
                case ColossusMotif14.BlossomPetals:
                    b.color = c0; for (int i = 0; i < 4; i++) { float a = i * Mathf.PI * .5f; Gem(b, new Vector3(Mathf.Cos(a) * .14f, 0f, Mathf.Sin(a) * .14f), new Vector3(.13f, .055f, .13f)); }
                    b.color = c1; Gem(b, Vector3.up * .05f, Vector3.one * .07f); break;
                case ColossusMotif14.SpectralCrown:
                    b.color = c1; b.Box(new Vector3(0f, -0.12f, 0f), new Vector3(.44f, .07f, .10f)); b.color = c0;
                    for (int i = 0; i < 3; i++) b.Prism(new Vector3((i - 1) * .16f, -0.10f, 0f), .07f, 0f, i == 1 ? .35f : .25f, 4, 0f, true);
                    b.color = c1; Gem(b, new Vector3(0f, .03f, .08f), Vector3.one * .055f); break;
                case ColossusMotif14.ElderStone:
                    b.color = c0; b.Box(Vector3.zero, new Vector3(.25f, .33f, .21f), Quaternion.Euler(0f, 16f, 8f)); b.Box(new Vector3(.16f, -0.12f, .03f), Vector3.one * .16f);
                    b.color = c1; b.Box(new Vector3(-0.13f, .15f, -.02f), new Vector3(.12f, .12f, .16f), Quaternion.Euler(0f, -20f, 0f)); break;
                case ColossusMotif14.TidalFoam:
                    b.color = WithAlpha(c0, .64f); b.Blob(new Vector3(-0.12f, 0f, 0f), new Vector3(.20f, .12f, .18f), p.seed, 0f, false);
                    b.color = WithAlpha(c1, .82f); b.Blob(new Vector3(.11f, .04f, 0f), new Vector3(.16f, .17f, .14f), p.seed + 1, 0f, false); b.Blob(new Vector3(.02f, .23f, 0f), Vector3.one * .08f, p.seed + 2, 0f, false);
                    break;
                case ColossusMotif14.ConstellationLinks:
                    b.color = c0; Bar(b, new Vector3(-0.22f, -0.12f, 0f), new Vector3(0f, .20f, 0f), .028f); Bar(b, new Vector3(0f, .20f, 0f), new Vector3(.22f, -0.09f, .03f), .028f);
                    b.color = c1; Gem(b, new Vector3(-0.22f, -0.12f, 0f), Vector3.one * .065f); Gem(b, new Vector3(0f, .20f, 0f), Vector3.one * .085f); Gem(b, new Vector3(.22f, -0.09f, .03f), Vector3.one * .06f);
                    break;
                case ColossusMotif14.VerdantThorns:
                    b.color = c0; b.Box(new Vector3(0f, -0.14f, 0f), new Vector3(.35f, .07f, .10f));
                    for (int i = 0; i < 3; i++) b.Prism(new Vector3((i - 1) * .13f, -0.10f, 0f), .07f, 0f, .24f + i * .035f, 4, 0f, true);
                    break;
                case ColossusMotif14.CarnivalDiamonds:
                    b.color = c1; b.Box(new Vector3(0f, -0.13f, 0f), new Vector3(.035f, .27f, .035f));
                    for (int i = 0; i < 3; i++) { b.color = i == 1 ? c1 : c0; Gem(b, new Vector3((i - 1) * .16f, i == 1 ? .12f : 0f, 0f), new Vector3(.08f, .16f, .06f)); }
                    break;
                case ColossusMotif14.ClockworkSand:
                    // The builder transform is set to a 180° X rotation for the second prism only,
                    // mirroring the first through the origin, and then reset so the later pieces
                    // are not flipped.
                    b.color = c0; b.Prism(new Vector3(0f, -0.24f, 0f), .15f, 0f, .24f, 4, 0f, true); b.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(180f, 0f, 0f), Vector3.one); b.Prism(new Vector3(0f, -0.24f, 0f), .15f, 0f, .24f, 4, 0f, true); b.xf = Matrix4x4.identity;
                    b.color = c1; b.Box(Vector3.zero, Vector3.one * .065f); Gem(b, new Vector3(.22f, 0f, 0f), Vector3.one * .055f); Gem(b, new Vector3(-0.22f, 0f, 0f), Vector3.one * .055f);
                    break;
                case ColossusMotif14.FurnaceSparks:
                    b.color = c0; Gem(b, new Vector3(-0.10f, .07f, 0f), new Vector3(.08f, .23f, .07f)); Gem(b, new Vector3(.13f, -0.07f, 0f), new Vector3(.055f, .18f, .05f));
                    b.color = c1; Bar(b, new Vector3(-0.18f, -0.12f, 0f), new Vector3(-0.10f, -0.24f, 0f), .04f); Bar(b, new Vector3(.08f, .16f, 0f), new Vector3(.20f, .25f, 0f), .04f);
                    break;
                case ColossusMotif14.WyrmboneSpines:
                    b.color = c1; b.Box(new Vector3(0f, -0.15f, 0f), new Vector3(.44f, .08f, .10f));
                    for (int i = 0; i < 3; i++) { b.color = i == 1 ? c0 : c1; b.Prism(new Vector3((i - 1) * .16f, -0.12f, 0f), .07f, 0f, .26f + i * .04f, 4, 0f, true); }
                    break;
                case ColossusMotif14.DivineHalo:
                    // Six bars join consecutive corners of a hexagon of radius 0.24; for example,
                    // i = 0 joins the corners at 0° and 60°.
                    b.color = c0; for (int i = 0; i < 6; i++) { float a0 = i * Mathf.PI / 3f, a1 = (i + 1) * Mathf.PI / 3f; Bar(b, new Vector3(Mathf.Cos(a0) * .24f, Mathf.Sin(a0) * .24f, 0f), new Vector3(Mathf.Cos(a1) * .24f, Mathf.Sin(a1) * .24f, 0f), .045f); }
                    b.color = c1; Gem(b, Vector3.zero, Vector3.one * .07f); break;
                case ColossusMotif14.MirrorShards:
                    for (int i = 0; i < 3; i++) { b.color = i == 1 ? c1 : c0; Gem(b, new Vector3((i - 1) * .16f, (i - 1) * .10f, 0f), new Vector3(.07f, .24f, .035f)); }
                    break;
                case ColossusMotif14.MeridianGimbals:
                    b.color = c0; SquareFrame(b, .25f, Quaternion.identity); b.color = c1; SquareFrame(b, .20f, Quaternion.Euler(0f, 68f, 32f)); Gem(b, Vector3.zero, Vector3.one * .065f); break;
                default: b.color = c0; Gem(b, Vector3.zero, Vector3.one * .2f); break;
            }
            Template t = ReadOwnedMesh(b.Build("ClosedBiomeMotif14")); FinishTemplate(t); return t;
        }

        static Color WithAlpha(Color value, float alpha) { value.a = alpha; return value; }

        /// <summary>
        /// Builds a square-section box centered on the segment's midpoint, as tall as the segment
        /// and turned so its up axis lies along it.
        /// </summary>
        static void Bar(MeshBuilder b, Vector3 from, Vector3 to, float width)
        {
            Vector3 axis = to - from;
            b.Box((from + to) * .5f, new Vector3(width, axis.magnitude, width), Quaternion.FromToRotation(Vector3.up, axis));
        }

        /// <summary>
        /// The corners are taken in the order (−r,−r), (−r,r), (r,r), (r,−r), so the four bars
        /// trace the square's edges and never cross a diagonal.
        /// </summary>
        static void SquareFrame(MeshBuilder b, float r, Quaternion rotation)
        {
            Vector3 a = rotation * new Vector3(-r, -r, 0f), c = rotation * new Vector3(r, r, 0f), d = rotation * new Vector3(-r, r, 0f), e = rotation * new Vector3(r, -r, 0f);
            Bar(b, a, d, .035f); Bar(b, d, c, .035f); Bar(b, c, e, .035f); Bar(b, e, a, .035f);
        }

        // Closed by construction, with outward winding for every octahedron face.
        static void Gem(MeshBuilder b, Vector3 center, Vector3 radius)
        {
            // Each component of radius is the distance from center to that tip, so (.16, .26, .14)
            // gives a gem .52 tall.
            Vector3 top = center + Vector3.up * radius.y, bottom = center - Vector3.up * radius.y;
            Vector3 front = center + Vector3.forward * radius.z, right = center + Vector3.right * radius.x;
            Vector3 back = center - Vector3.forward * radius.z, left = center - Vector3.right * radius.x;
            b.Tri(top, front, right); b.Tri(top, right, back); b.Tri(top, back, left); b.Tri(top, left, front);
            b.Tri(bottom, right, front); b.Tri(bottom, back, right); b.Tri(bottom, left, back); b.Tri(bottom, front, left);
        }

        /// <summary>
        /// Skips null or already-destroyed objects; Destroy is used in play mode and
        /// DestroyImmediate otherwise, because Destroy is not permitted in edit mode.
        /// </summary>
        static void Release(UnityEngine.Object value)
        {
            if (!value) return;
            if (Application.isPlaying) Destroy(value);
            else DestroyImmediate(value);
        }

        /// <summary>
        /// Frees the per-instance mesh and material; the static templates are not released here.
        /// </summary>
        void OnDestroy()
        {
            Release(mesh); Release(material);
        }
    }
}
