using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Hostile character body with a day form, a night form and a cracked form.
    // Parts come from bundled meshes, or from sized boxes when a bundle lacks them.

    // Per-monster record of the renderers and overlay pieces a body was built from,
    // so a row swap can re-bind materials and toggle day/night pieces.
    public sealed class ElyBody : MonoBehaviour
    {
        // The monster that owns this body, set when the body is created for it.
        public Enemy owner;
        internal readonly System.Collections.Generic.List<Renderer> rends = new System.Collections.Generic.List<Renderer>(16);

        internal readonly System.Collections.Generic.List<string> surfaces = new System.Collections.Generic.List<string>(16);

        internal readonly System.Collections.Generic.List<int> slots = new System.Collections.Generic.List<int>(16);

        // Night-only and day-only pieces with their base scales; night pieces also
        // keep a small delay so several eyes do not appear at once.
        internal readonly System.Collections.Generic.List<Transform> night = new System.Collections.Generic.List<Transform>(8);

        internal readonly System.Collections.Generic.List<Transform> day = new System.Collections.Generic.List<Transform>(4);

        internal readonly System.Collections.Generic.List<Vector3> nightBase = new System.Collections.Generic.List<Vector3>(8);

        internal readonly System.Collections.Generic.List<Vector3> dayBase = new System.Collections.Generic.List<Vector3>(4);

        internal readonly System.Collections.Generic.List<float> nightDelay = new System.Collections.Generic.List<float>(8);

        internal int row;

        internal Transform crack; // the crack shown on the mask in the cracked row

        internal bool prebuilt; // night overlays already created

        public bool tracked; // overlays are driven elsewhere, not by the crossfade here
        public int Row { get { return row; } }
        public int NightParts { get { return night.Count; } }
        public int Renderers { get { return rends.Count; } }
    }

    // Character kit. Materials are bound by row (day, night, cracked), so a swap
    // only replaces shared material handles on the recorded renderers.

    public static class ElyKit
    {
        // Outline width in world units.
        private const float OutlineWorld = 0.0675f;
        public const int RowDay = 0;
        public const int RowNight = 1;
        public const int RowCracked = 2;

        // Generic build. A bundled mesh is used when present; otherwise the spec's
        // box size for the part, or nothing.
        public static Transform Part(Transform pivot, string key, float scale, string surface) {
            if (pivot == null || string.IsNullOrEmpty(key)) return null;
            Mesh path;
            if (ArtAssets.TryMesh(key, out path)) {
                return Build(pivot, key, path, Vector3.zero, scale, surface, false);
            }
            ElySpec.Part sp;
            // A part from the spec must be thicker than 0.001 on every axis. A flat spec entry
            // builds nothing.
            if (ElySpec.TryPart(key, out sp) && sp.size.x > 0.001f && sp.size.y > 0.001f && sp.size.z > 0.001f) {
                return Build(pivot, key, BoxMesh(sp.size), sp.pos, scale, string.IsNullOrEmpty(surface) ? sp.surface : surface, sp.night);
            }
            return null;
        }

        // As above, falling back to a box of the caller's size at a caller-local offset.
        public static Transform Part(Transform pivot, string key, float scale, string surface,
                                     Vector3 boxSize, Vector3 localPos) {
            Transform existing = Part(pivot, key, scale, surface);
            if (existing != null || pivot == null) return existing;
            // Caller sizes are taken as absolute values and floored at 0.01, so a zero or negative
            // size still gives a visible box.
            Vector3 size = new Vector3(Mathf.Max(0.01f, Mathf.Abs(boxSize.x)),
                                       Mathf.Max(0.01f, Mathf.Abs(boxSize.y)),
                                       Mathf.Max(0.01f, Mathf.Abs(boxSize.z)));
            return Build(pivot, key, BoxMesh(size), localPos, scale, surface, false);
        }

        // Authored part: uses the part info's group, outline flag and hull width.
        public static Transform PartAuthored(Transform pivot, ElySpec.PartInfo info, string surface) {
            if (pivot == null || string.IsNullOrEmpty(info.key)) return null;
            Mesh path;
            ElySpec.Part sp;
            string s = PartSurface(info, surface);
            if (ArtAssets.TryMesh(info.key, out path)) {
                return Build(pivot, info.key, path, Vector3.zero, 1f, s, info.group == 2, !info.noOutline, info.group,
                             info.hull);
            }
            if (ElySpec.TryPart(info.key, out sp) && sp.size.x > 0.001f && sp.size.y > 0.001f && sp.size.z > 0.001f) {
                return Build(pivot, info.key, BoxMesh(sp.size), sp.pos, 1f,
                             string.IsNullOrEmpty(s) ? sp.surface : s, info.group == 2, !info.noOutline, info.group, info.hull);
            }
            return null;
        }

        public static Transform PartAuthored(Transform pivot, ElySpec.PartInfo info) {
            return PartAuthored(pivot, info, null);
        }

        static string PartSurface(ElySpec.PartInfo info, string surface) {
            if (string.IsNullOrEmpty(info.surface)) return surface;
            // A caller surface starting with "kind_" gives way to the part's authored surface. Any
            // other non-empty caller surface wins.
            if (string.IsNullOrEmpty(surface) || surface.StartsWith("kind_", StringComparison.Ordinal)) return info.surface;
            return surface;
        }

        static bool AuthoredWidth(float w) {
            // A width at or near OutlineWorld (within 0.0005) counts as not authored and takes the
            // size-capped default path.
            return w > 0.0001f && Mathf.Abs(w - OutlineWorld) > 0.0005f;
        }

        static Transform Build(Transform pivot, string key, Mesh mesh, Vector3 localPos, float scale,
                               string surface, bool specNight, bool hull = true, int group = -1, float hullWidth = 0f)
        {
            if (string.IsNullOrEmpty(surface)) surface = "porcelain";
            ElyBody body = BodyAt(pivot);
            // Group 2 means night and group 1 means day. A negative group means the spec flag and
            // key decide. A piece is never counted as both night and day.
            bool night = group == 2 || (group < 0 && (specNight || ElySpec.IsNightKey(key)));
            bool day = group == 1 || (group < 0 && !night && ElySpec.IsDayOnlyKey(key));
            int slots = Mathf.Max(1, mesh.subMeshCount);
            int row = body != null ? body.row : 0;
            bool emissive = IsLight(surface);
            GameObject obj = Art.MeshObject(key, mesh, ElyMats.Rows(surface, row, slots),
                                            pivot, localPos, !emissive);
            obj.transform.localScale = Vector3.one * (scale > 0.0001f ? scale : 1f);
            MeshRenderer mr = obj.GetComponent<MeshRenderer>();
            // emissive surfaces get no hull
            if (!emissive && hull) {
                // The part's world X scale sets the conversion from world to local width. It is
                // floored at 0.01 to avoid dividing by zero or by a tiny value.
                float parent = Mathf.Max(0.01f, Mathf.Abs(obj.transform.lossyScale.x));
                float local;
                if (AuthoredWidth(hullWidth)) {
                    // Authored hull width, converted to the part's local scale.
                    local = hullWidth / parent;
                } else {
                    Vector3 size = mesh.bounds.size;
                    // The default width is the world width in local units, capped at 60% of the
                    // mesh's smallest side, with a floor of 0.004. For example, at scale 1.5 the
                    // width would be 0.045, but a 0.05-thick part caps it at 0.03.
                    local = Mathf.Min(OutlineWorld / parent,
                                      Mathf.Max(0.004f, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.6f));
                }
                Hull(obj, mesh, local);
            }
            if (body != null) {
                // rends, surfaces and slots are parallel lists filled together here. Apply reads
                // them by the same index, so they must stay the same length.
                body.rends.Add(mr);
                body.surfaces.Add(surface);
                body.slots.Add(slots);
                if (night) {
                    // night/nightBase/nightDelay and day/dayBase are likewise parallel lists,
                    // indexed together.
                    body.night.Add(obj.transform);
                    body.nightBase.Add(obj.transform.localScale);
                    // Eye pieces get a staggered delay so they do not appear as one pop.
                    int echo = 0;
                    // The loop counts earlier night pieces with a nonzero delay (eyes only). Eyes
                    // start at 0.001 rather than 0, so every eye is counted.
                    for (int i = 0; i < body.night.Count - 1; i++) if (body.nightDelay[i] > 0f) echo++;
                    // Successive eyes get delays of 0.001, 0.061, 0.121 and so on. Non-eye night
                    // pieces get 0 and appear without delay.
                    body.nightDelay.Add(key.IndexOf("eye", StringComparison.Ordinal) >= 0
                        ? 0.001f + echo * 0.06f : 0f);
                    // Night pieces show only in the night row. Day pieces show in both the day and
                    // cracked rows.
                    obj.SetActive(body.row == 1);
                }
                else if (day) { body.day.Add(obj.transform); body.dayBase.Add(obj.transform.localScale); obj.SetActive(body.row != 1); }
            }
            return obj.transform;
        }

        // The monster's own body, added once and bound to its owner.
        public static ElyBody BodyOf(Enemy e) {
            if (e == null) return null;
            ElyBody body = e.GetComponent<ElyBody>();
            if (body == null) {
                body = e.gameObject.AddComponent<ElyBody>();
                body.owner = e;
            }
            return body;
        }

        // The body that a pivot's renderers build under: an enclosing body, then the
        // monster's body, then a body on the pivot's root.
        static ElyBody BodyAt(Transform pivot) {
            ElyBody n = pivot.GetComponentInParent<ElyBody>();
            if (n != null) return n;
            Enemy owner = pivot.GetComponentInParent<Enemy>();
            if (owner != null) return BodyOf(owner);
            // With no enclosing body and no Enemy owner, a new body is added on the root. Its
            // owner stays unset.
            n = pivot.root.gameObject.AddComponent<ElyBody>();
            return n;
        }

        // Creates the night-only parts of a kind once, plus the crack, then applies
        // the monster's current row.
        public static void PrebuildOverlays(Enemy e, string kindKey) {
            if (e == null || e.visual == null) return;
            ElyBody body = BodyOf(e);
            if (body.prebuilt) return;
            body.prebuilt = true;
            // With no kind key, the stem comes from the monster's kind. Otherwise a trailing
            // "_night" (6 characters) is cut off, so "x_night" and "x" give the same stem.
            string stem = string.IsNullOrEmpty(kindKey) ? ElySpec.KindStem(e.kind)
                : kindKey.EndsWith("_night", StringComparison.Ordinal) ? kindKey.Substring(0, kindKey.Length - 6) : kindKey;
            ElySpec.Rig rig;
            bool authored = ElySpec.TryRigByStem(stem, out rig) && rig.parts != null;
            for (int i = 0; i < ElySpec.PartCount; i++) {
                ElySpec.Part sp = ElySpec.PartAt(i);
                // Only night parts whose key starts with the stem and an underscore belong to this
                // kind. Day parts and other kinds' parts are skipped.
                if (!sp.night || string.IsNullOrEmpty(sp.key) || !sp.key.StartsWith(stem + "_", StringComparison.Ordinal)) continue;
                Transform pivot = Find(e.visual, sp.parent) ?? e.visual;
                // Transform.Find only checks direct children of the pivot, so this skips parts
                // already built right under it.
                if (pivot.Find(sp.key) != null) continue;
                Transform built = null;
                if (authored) {
                    for (int j = 0; j < rig.parts.Length; j++) {
                        if (rig.parts[j].key == sp.key) {
                            built = PartAuthored(pivot, rig.parts[j], sp.surface);
                            break;
                        }
                    }
                }
                // When the rig has no authored entry for the key, or its authored build gives
                // nothing, the part is built from the spec's own box size and offset.
                if (built == null) Part(pivot, sp.key, 1f, sp.surface, sp.size, sp.pos);
            }
            EnsureCrack(e, body);
            // The cracked row wins over night. elyNight picks the night row for any value other
            // than false.
            Apply(body, e.elyUnturned ? 2 : e.elyNight != false ? 1 : 0);
        }

        // Adds the crack piece once, on the mask (or head) when there is one,
        // otherwise on a child named "day" or the visual root.
        static void EnsureCrack(Enemy e, ElyBody body) {
            if (body.crack != null || e.visual == null) return;
            Transform mask = Find(e.visual, "mask") ?? Find(e.visual, "head");
            Vector3 pos, size;
            if (mask != null) {
                // Place it from the mesh bounds' center, with extents mapped into
                // the mask's scale.
                MeshFilter mf = mask.GetComponentInChildren<MeshFilter>(true);
                Bounds ab = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds
                    : new Bounds(Vector3.zero, Vector3.one * 0.3f);
                Vector3 citLocal = mf != null
                    ? mask.InverseTransformPoint(mf.transform.TransformPoint(ab.center))
                    : Vector3.zero;
                // Extents are scaled into world units, then divided by the mask's X scale only.
                Vector3 ext = mf != null
                    ? Vector3.Scale(ab.extents, mf.transform.lossyScale) / Mathf.Max(0.01f, mask.lossyScale.x)
                    : ab.extents;
                // A thin, tall strip slightly off-center, just in front of the face.
                pos = citLocal + new Vector3(ext.x * 0.18f, 0f, ext.z + 0.006f);
                // The strip is 9% of the mask's width (at least 0.025), 1.5 times its half-height
                // (at least 0.06), and 0.02 deep.
                size = new Vector3(Mathf.Max(0.025f, ext.x * 0.09f), Mathf.Max(0.06f, ext.y * 1.5f), 0.02f);
            } else {
                mask = Find(e.visual, "day") ?? e.visual;
                // Without a mask, placement comes from the monster's size. For height 2 and radius
                // 0.5, r is 0.52 and the strip sits at (0.083, 1.72, 0.421).
                float h = Mathf.Max(0.4f, e.height), r = Mathf.Max(0.2f, e.radius * 1.04f);
                pos = new Vector3(r * 0.16f, h * 0.86f, r * 0.81f);
                size = new Vector3(Mathf.Max(0.03f, r * 0.06f), h * 0.22f, 0.025f);
            }
            GameObject crack = Art.MeshObject("ely_crack", BoxMesh(size), ElyMats.Get("crack", 2), mask, pos);
            crack.SetActive(body.row == 2);
            body.crack = crack.transform;
        }

        /// <summary>
        /// Depth-first search, the node itself first. The first match in child order wins, and an
        /// empty name finds nothing.
        /// </summary>
        public static Transform Find(Transform t, string name) {
            if (t == null) return null;
            if (string.IsNullOrEmpty(name)) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) {
                Transform f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // Switches a monster's body to a row. Without a body only the cracked row
        // creates one; otherwise the call does nothing.
        public static void SetRow(Enemy e, int row) {
            if (e == null) return;
            ElyBody b = e.GetComponent<ElyBody>();
            // Asking for the cracked row creates a body if there is none. Day or night on a
            // monster without a body is ignored.
            if (b == null) { if (row == 2) b = BodyOf(e); else return; }
            if (row == 2 && b.crack == null) {
                EnsureCrack(e, b);
                // A new crack renderer was added, so the monster's renderer cache is refreshed.
                e.CacheRenderers();
            }
            Apply(b, Mathf.Clamp(row, 0, 2));
        }

        // Direct row swap: single-slot renderers get one material, multi-slot
        // renderers the row's material array.
        internal static void Apply(ElyBody b, int row, bool overlays = true) {
            b.row = row;
            for (int i = 0; i < b.rends.Count; i++) {
                Renderer r = b.rends[i];
                if (r == null) continue;
                int slots = b.slots[i];
                // Single-slot renderers take one shared material. Others receive a full array
                // sized to their recorded submesh count.
                if (slots == 1) r.sharedMaterial = ElyMats.Get(b.surfaces[i], row);
                else r.sharedMaterials = ElyMats.Rows(b.surfaces[i], row, slots);
            }
            // overlays=false leaves day and night pieces as they are, so a running transition can
            // keep driving them.
            if (overlays) FinishOverlays(b, row == 1);
            if (b.crack != null) b.crack.gameObject.SetActive(row == 2);
        }

        // Snaps the day and night pieces to their settled state: base scale, and
        // shown only in their own row.
        internal static void FinishOverlays(ElyBody b, bool nightShown) {
            // Tracked bodies are left untouched; their pieces are driven elsewhere.
            if (b.tracked) return;
            for (int i = 0; i < b.night.Count; i++) {
                Transform t = b.night[i];
                if (t == null) continue;
                t.localScale = b.nightBase[i];
                if (t.gameObject.activeSelf != nightShown) t.gameObject.SetActive(nightShown);
            }
            for (int i = 0; i < b.day.Count; i++) {
                Transform t = b.day[i];
                if (t == null) continue;
                t.localScale = b.dayBase[i];
                if (t.gameObject.activeSelf == nightShown) t.gameObject.SetActive(!nightShown);
            }
        }

        // Eases the day and night pieces through a transition at progress u (0..1).
        internal static void DriveOverlays(ElyBody b, float u, bool toNight, float showSecs) {
            if (b == null || b.tracked) return;
            // The show time is floored at 0.2 s, which limits how far an eye delay can push its
            // start. At 1 s, the second eye starts at u = 0.681 instead of 0.62.
            float show = Mathf.Max(0.2f, showSecs);
            if (toNight) {
                // Toward night, day pieces shrink between u 0.08 and 0.5 and are hidden from 0.5.
                // Night pieces appear from 0.62, so nothing of either set is shown between 0.5 and
                // 0.62.
                float dayOut = 1f - Smooth(Mathf.InverseLerp(0.08f, 0.5f, u));
                for (int i = 0; i < b.day.Count; i++) {
                    Transform t = b.day[i];
                    if (t == null) continue;
                    bool shown = u < 0.5f;
                    if (t.gameObject.activeSelf != shown) t.gameObject.SetActive(shown);
                    // Scales are floored at 0.001 so a piece never reaches zero scale.
                    if (shown) t.localScale = b.dayBase[i] * Mathf.Max(0.001f, dayOut);
                }
                for (int i = 0; i < b.night.Count; i++) {
                    Transform t = b.night[i];
                    if (t == null) continue;
                    float local = 0.62f + b.nightDelay[i] / show;
                    bool shown = u >= local;
                    if (t.gameObject.activeSelf != shown) t.gameObject.SetActive(shown);
                    if (shown) t.localScale = b.nightBase[i] * Mathf.Max(0.001f, Spring(Mathf.InverseLerp(local, 1f, u)));
                }
                return;
            }
            int n = b.night.Count;
            for (int i = 0; i < n; i++) {
                Transform t = b.night[i];
                if (t == null) continue;
                // Toward day, later night pieces finish earlier. With 4 pieces they vanish at u
                // 0.6, 0.55, 0.5 and 0.45.
                float end = 0.6f - (i / (float)Mathf.Max(1, n)) * 0.2f;
                bool shown = u < end;
                if (t.gameObject.activeSelf != shown) t.gameObject.SetActive(shown);
                if (shown) t.localScale = b.nightBase[i] * Mathf.Max(0.001f, 1f - Smooth(Mathf.InverseLerp(0f, end, u)));
            }
            for (int i = 0; i < b.day.Count; i++) {
                Transform t = b.day[i];
                if (t == null) continue;
                // Day pieces grow back only from u 0.6, after the first night piece is gone.
                bool shown = u >= 0.6f;
                if (t.gameObject.activeSelf != shown) t.gameObject.SetActive(shown);
                if (shown) t.localScale = b.dayBase[i] * Mathf.Max(0.001f, Smooth(Mathf.InverseLerp(0.6f, 1f, u)));
            }
        }

        static float Smooth(float x) {
            x = Mathf.Clamp01(x);
            // This is smoothstep: 0 at 0, 0.5 at 0.5 and 1 at 1, with zero slope at both ends.
            return x * x * (3f - 2f * x);
        }

        static float Spring(float v) {
            v = Mathf.Clamp01(v);
            // The spring rises to 1.12 by 42% of its range and then eases back to 1. Both branches
            // give 1.12 at 0.42, so there is no jump.
            if (v < 0.42f) { float a = v / 0.42f; return 1.12f * (1f - (1f - a) * (1f - a)); }
            return Mathf.Lerp(1.12f, 1f, Smooth((v - 0.42f) / (1f - 0.42f)));
        }

        // Emission is not composed through property blocks; always reports false.
        public static bool ComposeEmission(Renderer r, MaterialPropertyBlock mpb) {
            return false;
        }

        // Counts renderers, outlines excluded, that still hold a property block.
        public static int PropertyBlocksLeft(Enemy e) {
            if (e == null) return 0;
            int n = 0;
            Renderer[] rs = e.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
                if (rs[i] != null && rs[i].name != "outline" && rs[i].HasPropertyBlock()) n++;
            return n;
        }

        // -------- outline hull --------
        // Hull meshes are cached per source mesh and quantized width.

        static readonly Dictionary<HullKey, Mesh> hulls = new Dictionary<HullKey, Mesh>();

        struct HullKey : IEquatable<HullKey> {
            public Mesh m; public int t;
            public bool Equals(HullKey o) { return ReferenceEquals(m, o.m) && t == o.t; }
            public override bool Equals(object o) { return o is HullKey && Equals((HullKey)o); }
            /// <summary>
            /// Hashing uses the mesh identity, matching Equals, which compares references rather
            /// than mesh contents.
            /// </summary>
            public override int GetHashCode() { return (m ? m.GetHashCode() : 0) * 397 ^ t; }
        }

        /// <summary>
        /// Widths are rounded to 1/4000 of a unit before caching, so close widths share one hull.
        /// For example, 0.0675 gives key 270.
        /// </summary>
        static void Hull(GameObject go, Mesh mesh, float t) {
            HullKey k; k.m = mesh; k.t = Mathf.RoundToInt(t * 4000f);
            Mesh hull;
            // The "!hull" test catches a cached mesh that Unity has destroyed, and builds it
            // again. A cached null (unreadable source) stays in the cache and is not retried.
            if (!hulls.TryGetValue(k, out hull) || (hull != null && !hull)) {
                hull = BuildHull(mesh, t);
                hulls[k] = hull;
            }
            // No readable source mesh: fall back to the generic outline.
            if (hull == null) { Art.AddOutline(go, t); return; }
            GameObject rim = Art.MeshObject("outline", hull, Art.Outline, go.transform,
                                            Vector3.zero, false);
            MeshRenderer rm = rim.GetComponent<MeshRenderer>();
            rm.receiveShadows = false;
            rm.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rm.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        // Grows the mesh along its normals. Normals are summed per vertex position
        // so the shell stays closed across hard edges; where the sum cancels out,
        // the vertex's own normal is used.
        static Mesh BuildHull(Mesh src, float t) {
            // Unreadable meshes give null, and the caller then falls back to the generic outline.
            if (src == null || !src.isReadable || src.vertexCount == 0) return null;
            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            // Missing or mismatched normals are rebuilt on a temporary copy, so the source mesh is
            // left unchanged.
            if (n == null || n.Length != v.Length) {
                Mesh tmp = UnityEngine.Object.Instantiate(src);
                tmp.RecalculateNormals();
                n = tmp.normals;
                UnityEngine.Object.Destroy(tmp);
            }
            var key = new Dictionary<Vector3Int, Vector3>(v.Length);
            for (int i = 0; i < v.Length; i++) {
                // Positions are welded on a grid of 1/10000 unit. Vertices closer than that share
                // one summed normal, which keeps split hard-edge vertices moving together.
                Vector3Int c = Vector3Int.RoundToInt(v[i] * 10000f);
                Vector3 acc; key.TryGetValue(c, out acc); key[c] = acc + n[i];
            }
            Vector3[] hv = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) {
                Vector3 acc = key[Vector3Int.RoundToInt(v[i] * 10000f)];
                // Opposite normals that cancel out (squared length under 1e-6) would give no
                // direction, so the vertex's own normal is used there.
                Vector3 dir = acc.sqrMagnitude < 1e-6f ? n[i].normalized : acc.normalized;
                hv[i] = v[i] + dir * t;
            }
            List<int> tris = new List<int>(src.vertexCount * 2);
            // Triangles from all submeshes go into one submesh, so the whole shell takes the
            // single outline material.
            for (int s = 0; s < src.subMeshCount; s++) tris.AddRange(src.GetTriangles(s));
            Mesh m = new Mesh { name = src.name + "_hull" };
            // More vertices than the 16-bit index limit need 32-bit indices.
            if (hv.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = hv;
            m.normals = n;
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        // Box mesh sized to a part, cached per size in millimetres.
        static readonly Dictionary<Vector3, Mesh> boxes = new Dictionary<Vector3, Mesh>();

        internal static Mesh BoxMesh(Vector3 size) {
            // The cache key is the size in whole millimetres. For example, 0.1234 becomes 123, so
            // sizes within half a millimetre share the mesh of whichever was built first.
            Vector3 key = new Vector3(Mathf.Round(size.x * 1000f),
                                      Mathf.Round(size.y * 1000f),
                                      Mathf.Round(size.z * 1000f));
            Mesh m;
            // A cached mesh that Unity has destroyed fails the null test and is built again.
            if (boxes.TryGetValue(key, out m) && m != null) return m;
            MeshBuilder mb = new MeshBuilder().Tex(32);
            mb.Box(Vector3.zero, size);
            m = mb.Build("elyBox");
            boxes[key] = m;
            return m;
        }

        static bool IsLight(string surface) {
            return surface == "glass" || surface == "ember" || surface == "core";
        }

        // Ramp names without the "ely_" prefix.
        static readonly string[] Ramps = {
            "porcelain","mid","shade","navy","band","gold","trim","bronze","mask",
            "accent","eye","core","crack","ember","ash","obsidian","paper","glass",
            "cloth","fur","leaf","moss","stone","wood","metal","silk","petal","shell"
        };
        public static Texture2D BuildTexture(string id) {
            // Only "ely_" ids whose suffix is a known ramp, or whose full id matches a kind stem,
            // get a texture. Everything else returns null.
            if (string.IsNullOrEmpty(id) || !id.StartsWith("ely_", StringComparison.Ordinal)) return null;
            string ramp = id.Substring(4);
            bool found = Array.IndexOf(Ramps, ramp) >= 0;
            const int FirstElyKind = 141, ElyKindCount = 35;
            for (int i = 0; !found && i < ElyKindCount; i++) found = ElySpec.KindStem((EnemyKind)(FirstElyKind + i)) == id;
            if (!found) return null;
            // The seed comes from the id characters and may overflow; it wraps, giving a fixed
            // pattern for each id.
            int seed = 0; for (int i = 0; i < id.Length; i++) seed = seed * 31 + id[i];
            float[] tones = { 1.00f, 0.95f, 0.89f, 0.82f };
            return Art.MakeTex(id, 32, 32, (x, y) => {
                // Neutral gray tones; tint comes from the material.
                float shade = 0.5f + 0.5f * (y / 31f - x / 31f * 0.35f);
                int h = x * 374761393 + y * 668265263 + seed * 1274126177;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                float noise = (((h ^ (int)((uint)h >> 16)) & 0xffff) / 65535f);
                // Band mixes the darkness with noise and is clamped to the four tones. For
                // example, shade 1 with noise 0.5 gives 0.7, which is band 0 and tone 1.0.
                int band = Mathf.Clamp(Mathf.FloorToInt((1f - shade) * 2.6f + noise * 1.4f), 0,
                                       tones.Length - 1);
                float v = tones[band];
                return new Color(v, v, v, 1f);
            });
        }
    }
}
