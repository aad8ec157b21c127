/*
 * Supplies materials and meshes for props and landmarks. Get creates one Material per Mt surface
 * on first use and caches it, and Cached runs a Builder once per key, returning a mesh plus a
 * material array that lines up with its submeshes. Builders draw through a Kit, whose S call picks
 * the submesh for a surface and returns one shared MeshBuilder, so drawing lands in whichever
 * surface was asked for last. Authored instead loads and places a shipped prefab from Resources,
 * or returns null. Deck makes its own Kit and returns a new mesh on every call, with no caching.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The Lodestar Reaches' props and set pieces. Authored prefabs are used where they ship
    /// (Resources JalsafenArt/Models, under their LodestarSpec.PropKeys names); everything else is
    /// built here procedurally on a Kit: one MeshBuilder whose submeshes are the lode surfaces
    /// (LodeKit's painted materials) asked for through S(Mt). Builders work in the prop's local
    /// space, ground at y = 0.
    /// </summary>
    public static class LodestarArt
    {
        /// The surfaces the props are painted with.
        public enum Mt
        {
            Iron, Rust, Rope, Fur, Copper, Gold, Glass, Glow, Cloth, Leather, Masonry, Ivory, Frost,
            Magnetite, Hull, Verdigris, Scrap, Meridian, Crucible, Wood,
            RockDark, RockRust, RockGun, RockLoam, RockSlate, RockViolet, RockTeal, RockRim
        }

        /// <summary>
        /// Material cache keyed by surface; being static, it is shared by every Kit and by every
        /// call to Get.
        /// </summary>
        static readonly Dictionary<Mt, Material> mats = new Dictionary<Mt, Material>();

        public static Material Get(Mt m)
        {
            // A cached material that has been destroyed tests false under Unity's object check, so
            // it is rebuilt and the stale entry is overwritten.
            if (mats.TryGetValue(m, out Material cached) && cached) return cached;
            Material mat;
            switch (m)
            {
                case Mt.Iron: mat = LodeKit.Surface("lode_iron", Color.white); break;
                case Mt.Rust: mat = LodeKit.Surface("lode_rust", Color.white); break;
                // Rope reuses the leather painting with a tint rather than having a painting of
                // its own.
                case Mt.Rope: mat = LodeKit.Surface("lode_leather", Art.Hex("c8a878")); break;
                case Mt.Fur: mat = LodeKit.Surface("lode_filingfur", Color.white); break;
                case Mt.Copper: mat = LodeKit.Surface("lode_copper", Color.white); break;
                case Mt.Gold: mat = LodeKit.Surface("lode_gold", Color.white); break;
                case Mt.Glass: mat = LodeKit.Surface("lode_glass", Color.white); break;
                case Mt.Glow: mat = LodeKit.Glow(Art.Hex("c4b5ff")); break;
                case Mt.Cloth: mat = LodeKit.Surface("lode_navycloth", Color.white); break;
                case Mt.Leather: mat = LodeKit.Surface("lode_oxhide", Color.white); break;
                case Mt.Masonry: mat = LodeKit.Surface("lode_masonry", Color.white); break;
                case Mt.Ivory: mat = LodeKit.Surface("lode_ivory", Color.white); break;
                case Mt.Frost: mat = LodeKit.Surface("lode_frostiron", Color.white); break;
                case Mt.Magnetite: mat = LodeKit.Surface("lode_magnetite", Color.white); break;
                case Mt.Hull: mat = LodeKit.Surface("lode_hull", Color.white); break;
                case Mt.Verdigris: mat = LodeKit.Surface("lode_verdigris", Color.white); break;
                case Mt.Scrap: mat = LodeKit.Surface("lode_scrap", Color.white); break;
                case Mt.Meridian: mat = LodeKit.Surface("lode_meridian", Color.white); break;
                case Mt.Crucible: mat = LodeKit.Surface("lode_crucible", Color.white); break;
                case Mt.Wood: mat = Art.Mat("wood", Art.Hex("7a5a40")); break;
                // The rock faces share the slate paint in the rim palette's tones, rust on its own.
                case Mt.RockRust: mat = LodeKit.Surface("lode_rust", Art.Hex("b89a8a")); break;
                case Mt.RockDark: mat = LodeKit.Surface("lode_slate", Art.Hex("5a5666")); break;
                case Mt.RockGun: mat = LodeKit.Surface("lode_slate", Art.Hex("7a8290")); break;
                case Mt.RockLoam: mat = LodeKit.Surface("lode_slate", Art.Hex("9a8470")); break;
                case Mt.RockSlate: mat = LodeKit.Surface("lode_slate", Color.white); break;
                case Mt.RockViolet: mat = LodeKit.Surface("lode_slate", Art.Hex("9a84c0")); break;
                case Mt.RockTeal: mat = LodeKit.Surface("lode_slate", Art.Hex("7aa8a8")); break;
                // The default branch serves RockRim, the one member without its own case, as well
                // as any out-of-range cast value.
                default: mat = LodeKit.Surface("lode_slate", Art.Hex("c8c0d8")); break;
            }
            mats[m] = mat;
            return mat;
        }

        /// A lode texture id that exists: shipped, or one of the ids LodeKit paints.
        public static bool RealTex(string id)
        {
            // Null or empty ids fail with no lookup, and the spec list is scanned first, so
            // ArtAssets.Texture is only asked about ids missing from LodestarSpec.TextureIds.
            if (string.IsNullOrEmpty(id)) return false;
            return System.Array.IndexOf(LodestarSpec.TextureIds, id) >= 0 || ArtAssets.Texture(id);
        }

        // ------------------------------------------------------------------ kit

        /// One mesh in the making, a submesh per surface used.
        public sealed class Kit
        {
            /// <summary>
            /// One builder serves every surface of this Kit; S retargets it instead of making one
            /// per material.
            /// </summary>
            readonly MeshBuilder mb;
            /// <summary>
            /// Surfaces in first-use order; a surface's position here is its submesh index, and
            /// Mats relies on that to line materials up with submeshes.
            /// </summary>
            readonly List<Mt> order = new List<Mt>();

            public Kit(int texSize) { mb = new MeshBuilder().Tex(texSize); }

            /// The builder, drawing into the submesh of this surface.
            public MeshBuilder S(Mt m)
            {
                // A new surface is appended, so S(Iron), S(Glass), S(Iron) select submeshes 0, 1,
                // 0.
                int i = order.IndexOf(m);
                if (i < 0) { order.Add(m); i = order.Count - 1; }
                // The reset stops a transform left on the builder by earlier drawing from carrying
                // into the next surface; code that sets xf and keeps drawing without calling S
                // must reset it itself.
                mb.xf = Matrix4x4.identity;
                mb.Sub(i);
                return mb;
            }

            public Mesh Build(string name) => mb.Build(name);

            public Material[] Mats()
            {
                // Call this only after all drawing, because a later S with a new surface adds a
                // submesh that this array would lack; the entries are the shared cached materials
                // from Get.
                var r = new Material[order.Count];
                for (int i = 0; i < r.Length; i++) r[i] = Get(order[i]);
                return r;
            }
        }

        /// <summary>
        /// Receives a fresh Kit from Cached and only draws into it; Cached builds the mesh
        /// afterwards.
        /// </summary>
        public delegate void Builder(Kit kit);

        /// <summary>
        /// mats[i] paints submesh i of mesh.
        /// </summary>
        public sealed class Built { public Mesh mesh; public Material[] mats; }

        /// <summary>
        /// Procedural props by key, reused by every caller that passes the same key.
        /// </summary>
        static readonly Dictionary<string, Built> built = new Dictionary<string, Built>();

        /// A procedural prop built once per key.
        public static Built Cached(string key, Builder b)
        {
            // A hit also requires the mesh to still exist; a destroyed mesh makes the key rebuild.
            // The builder is not part of the key, so different builders or variants under one key
            // all get whichever was built first; the variant must be folded into the key.
            if (built.TryGetValue(key, out Built c) && c.mesh) return c;
            var kit = new Kit(32);
            b(kit);
            // The mesh is named "lode_" plus the key.
            c = new Built { mesh = kit.Build("lode_" + key), mats = kit.Mats() };
            built[key] = c;
            return c;
        }

        /// An instance of the authored prefab for this prop key (bare, lodestar_prop_ or
        /// lodestar_landmark_ name), or null when none ships.
        public static GameObject Authored(string key, Transform parent, Vector3 at, float yaw = 0f, float scale = 1f)
        {
            // A null or empty key returns null before Resources is touched.
            if (string.IsNullOrEmpty(key)) return null;
            string full = key;
            // The key is tried as given, then with the lodestar_prop_ prefix, then with
            // lodestar_landmark_. For example, a key "x" that is not listed, with
            // "lodestar_prop_x" listed, loads JalsafenArt/Models/lodestar_prop_x. If no form is
            // listed, the bare key is still tried as a path.
            if (System.Array.IndexOf(LodestarSpec.PropKeys, key) < 0)
            {
                if (System.Array.IndexOf(LodestarSpec.PropKeys, "lodestar_prop_" + key) >= 0) full = "lodestar_prop_" + key;
                else if (System.Array.IndexOf(LodestarSpec.PropKeys, "lodestar_landmark_" + key) >= 0) full = "lodestar_landmark_" + key;
            }
            GameObject prefab = Resources.Load<GameObject>("JalsafenArt/Models/" + full);
            if (!prefab) return null;
            // Rotation is yaw only, and with a parent given, Instantiate treats the position and
            // rotation as world-space values.
            GameObject go = Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f), parent);
            go.name = full;
            // Scale multiplies the prefab's own root scale instead of replacing it, so a prefab
            // authored at 2 and placed with scale 1.5 ends at 3.
            go.transform.localScale = prefab.transform.localScale * scale;
            // isStatic marks only the root object; its children keep their own flags.
            go.isStatic = true;
            return go;
        }

        // ------------------------------------------------------------------ shared shapes

        static void Post(MeshBuilder m, Vector3 at, float r, float h, int seg = 6) => m.Prism(at, r, r * 0.9f, h, seg, 0f, true);

        /// <summary>
        /// Approximates a horizontal ring around c with seg straight boxes, one at the middle of
        /// each arc step. A yaw of 90 − a degrees turns each box's x axis onto the tangent. Its x
        /// length is the arc per step plus 0.02, so neighbours overlap: for r 1.2 and seg 16 that
        /// is 2π·1.2/16 ≈ 0.471, plus 0.02 ≈ 0.491. w is the radial thickness.
        /// </summary>
        static void Ring(MeshBuilder m, Vector3 c, float r, float w, float h, int seg)
        {
            for (int i = 0; i < seg; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / seg;
                m.Box(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r, new Vector3(2f * Mathf.PI * r / seg + 0.02f, h, w),
                    Quaternion.Euler(0f, 90f - a * Mathf.Rad2Deg, 0f));
            }
        }

        /// A chain (or rope) of links from a to b: linkLen long, linkW wide, thick thick,
        /// hanging `sag` metres at the middle.
        public static void Chain(MeshBuilder m, Vector3 a, Vector3 b, float linkLen, float linkW, float thick, float sag)
        {
            // The link count comes from the straight a–b distance: n = ceil(len / max(0.05,
            // 0.8·linkLen)), at least 1, so links overlap by about 20%. len 2.7 with linkLen 0.3
            // gives ceil(11.25) = 12 links. The 0.05 floor keeps a zero linkLen from producing a
            // boundless count.
            float len = (b - a).magnitude;
            if (len < 1e-3f) return;
            int n = Mathf.Max(1, Mathf.CeilToInt(len / Mathf.Max(0.05f, linkLen * 0.8f)));
            Vector3 prev = a;
            for (int i = 1; i <= n; i++)
            {
                float t = (float)i / n;
                // The drop 4·sag·t·(1−t) is a parabola that is zero at both ends and exactly sag
                // at t = 0.5; a sag of 0 gives a straight chain.
                Vector3 p = Vector3.Lerp(a, b, t) + Vector3.down * (4f * sag * t * (1f - t));
                Vector3 d = p - prev;
                // Steps of near-zero length are skipped so LookRotation never receives a zero
                // vector.
                if (d.sqrMagnitude > 1e-6f)
                {
                    // Links alternate a quarter turn about their axis.
                    Quaternion q = Quaternion.LookRotation(d.normalized) * Quaternion.Euler(0f, 0f, (i & 1) * 90f);
                    // Each link spans prev to p, lengthened by thick so that consecutive links
                    // meet without gaps.
                    m.Box((prev + p) * 0.5f, new Vector3(linkW, thick, d.magnitude + thick), q);
                }
                prev = p;
            }
        }

        // ------------------------------------------------------------------ camp props

        public static void Tent(Kit k, int v)
        {
            // v 0 gives the cloth tent; any other value gives the larger leather one, 3.2 by 2.6
            // and 2.2 high.
            var c = k.S(v == 0 ? Mt.Cloth : Mt.Leather);
            float w = v == 0 ? 2.6f : 3.2f, d = v == 0 ? 2.2f : 2.6f, h = v == 0 ? 1.9f : 2.2f;
            c.Gable(Vector3.zero, w, d, h, 0.15f);
            var p = k.S(Mt.Wood);
            // Posts stand 0.1 outside the tent's width (x = ±1.4 for v 0) and rise 0.2 above h;
            // the top bar spans w + 0.4 so it reaches over both posts.
            for (int s = -1; s <= 1; s += 2) Post(p, new Vector3(s * (w * 0.5f + 0.1f), 0f, 0f), 0.06f, h + 0.2f, 5);
            p.Box(new Vector3(0f, h + 0.12f, 0f), new Vector3(w + 0.4f, 0.08f, 0.08f));
        }

        public static void Banner(Kit k, int v)
        {
            var p = k.S(Mt.Iron);
            Post(p, Vector3.zero, 0.07f, 3.4f);
            p.Box(new Vector3(0f, 3.3f, 0.35f), new Vector3(0.06f, 0.06f, 0.8f));
            // v 0 hangs cloth and any other value hangs leather, from the arm at z 0.38.
            var c = k.S(v == 0 ? Mt.Cloth : Mt.Leather);
            c.Box(new Vector3(0f, 2.55f, 0.38f), new Vector3(0.03f, 1.4f, 0.7f));
            // Turned 45° about x, this box reads as a diamond centred on the flag's face.
            k.S(Mt.Gold).Box(new Vector3(0f, 2.55f, 0.38f), new Vector3(0.05f, 0.2f, 0.2f), Quaternion.Euler(45f, 0f, 0f));
        }

        public static void Bollard(Kit k, Vector3 at, float height)
        {
            var m = k.S(Mt.Iron);
            // The body takes 80% of height and the wider cap is placed at 0.8·height for the last
            // 20%, so height 5 puts the cap at 4. The rust band sits at 0.45·height.
            m.Prism(at, 0.32f, 0.26f, height * 0.8f, 8, 0f, true);
            m.Prism(at + Vector3.up * height * 0.8f, 0.38f, 0.34f, height * 0.2f, 8, 0f, true);
            k.S(Mt.Rust).Prism(at + Vector3.up * height * 0.45f, 0.3f, 0.3f, 0.12f, 8, 0f, true);
        }

        public static void Lamp(Kit k)
        {
            var m = k.S(Mt.Iron);
            Post(m, Vector3.zero, 0.08f, 2.6f);
            m.Box(new Vector3(0f, 2.6f, 0.25f), new Vector3(0.06f, 0.06f, 0.55f));
            // The glow box shares the glass box's centre but is smaller, so it sits inside the
            // lantern.
            k.S(Mt.Glass).Box(new Vector3(0f, 2.35f, 0.5f), new Vector3(0.26f, 0.34f, 0.26f));
            k.S(Mt.Glow).Box(new Vector3(0f, 2.35f, 0.5f), new Vector3(0.14f, 0.2f, 0.14f));
        }

        public static void Horseshoe(Kit k)
        {
            var m = k.S(Mt.Magnetite);
            // A U of eleven blocks, open toward +z, with two pole caps.
            for (int i = 0; i <= 10; i++)
            {
                // The angle runs from 0 to π in eleven steps. x = 0.7·cos a sweeps from +0.7 to
                // −0.7, while y = 0.9 − 0.7·sin a dips to 0.2 at the middle, so the bend is at the
                // bottom and both arms end at y 0.9. Each block rolls by a about z to follow the
                // curve.
                float a = Mathf.PI * i / 10f;
                m.Box(new Vector3(Mathf.Cos(a) * 0.7f, 0.9f - Mathf.Sin(a) * 0.7f, 0f), new Vector3(0.28f, 0.28f, 0.3f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg));
            }
            var r = k.S(Mt.Rust);
            // The pole caps sit at x ±0.7, y 1.05, just above the arc's two ends.
            for (int s = -1; s <= 1; s += 2) r.Box(new Vector3(s * 0.7f, 1.05f, 0f), new Vector3(0.32f, 0.16f, 0.34f));
        }

        public static void Crates(Kit k)
        {
            var w = k.S(Mt.Wood);
            w.Box(new Vector3(-0.45f, 0.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f));
            w.Box(new Vector3(0.45f, 0.35f, 0.1f), new Vector3(0.7f, 0.7f, 0.7f), Quaternion.Euler(0f, 15f, 0f));
            w.Box(new Vector3(-0.35f, 1.1f, 0.05f), new Vector3(0.6f, 0.6f, 0.6f), Quaternion.Euler(0f, -10f, 0f));
            var i = k.S(Mt.Iron);
            // The bands share the first two crates' centres and yaws and are 0.04 wider on each
            // side; the top crate gets no band.
            i.Box(new Vector3(-0.45f, 0.4f, 0f), new Vector3(0.84f, 0.08f, 0.84f));
            i.Box(new Vector3(0.45f, 0.35f, 0.1f), new Vector3(0.74f, 0.08f, 0.74f), Quaternion.Euler(0f, 15f, 0f));
        }

        public static void Crane(Kit k)
        {
            var m = k.S(Mt.Iron);
            m.Box(new Vector3(0f, 0.2f, 0f), new Vector3(1.6f, 0.4f, 1.6f));
            // Four 1 m tower sections stack upward from 0.6, each twisted 12° further than the one
            // below.
            for (int i = 0; i < 4; i++) m.Box(new Vector3(0f, 0.6f + i * 1.0f, 0f), new Vector3(0.5f, 1f, 0.5f), Quaternion.Euler(0f, i * 12f, 0f));
            m.Box(new Vector3(0f, 4.5f, 1.6f), new Vector3(0.3f, 0.3f, 4f), Quaternion.Euler(-12f, 0f, 0f));
            // With no sag, the line drops straight at z 3.4 from 4.9 to 2.2, and the hook block
            // sits just below it at 2.0.
            Chain(k.S(Mt.Iron), new Vector3(0f, 4.9f, 3.4f), new Vector3(0f, 2.2f, 3.4f), 0.3f, 0.14f, 0.04f, 0f);
            k.S(Mt.Rust).Box(new Vector3(0f, 2.0f, 3.4f), new Vector3(0.3f, 0.4f, 0.3f));
        }

        public static void Capstan(Kit k)
        {
            var m = k.S(Mt.Iron);
            m.Prism(Vector3.zero, 0.55f, 0.5f, 0.25f, 10, 0f, true);
            m.Prism(Vector3.up * 0.25f, 0.35f, 0.4f, 0.8f, 10, 0f, true);
            m.Prism(Vector3.up * 1.05f, 0.45f, 0.45f, 0.15f, 10, 0f, true);
            var w = k.S(Mt.Wood);
            // Four bars through the centre at 45° steps read as eight spokes.
            for (int i = 0; i < 4; i++) w.Box(new Vector3(0f, 0.95f, 0f), new Vector3(2.2f, 0.08f, 0.08f), Quaternion.Euler(0f, i * 45f, 0f));
            k.S(Mt.Rope).Prism(Vector3.up * 0.45f, 0.42f, 0.42f, 0.4f, 10, 0f, false);
        }

        public static void ChainCoil(Kit k)
        {
            var m = k.S(Mt.Iron);
            // Three loops narrow and rise: radii 0.9, 0.68 and 0.46 at heights 0.1, 0.28 and 0.46.
            for (int turn = 0; turn < 3; turn++)
            {
                float r = 0.9f - turn * 0.22f;
                Vector3 prev = new Vector3(r, 0.1f + turn * 0.18f, 0f);
                // Each loop has twelve chords; i = 12 reaches angle 2π, the loop's start point, so
                // every loop closes.
                for (int i = 1; i <= 12; i++)
                {
                    float a = i * Mathf.PI * 2f / 12f;
                    Vector3 p = new Vector3(Mathf.Cos(a) * r, 0.1f + turn * 0.18f, Mathf.Sin(a) * r);
                    Chain(m, prev, p, 0.3f, 0.16f, 0.06f, 0f);
                    prev = p;
                }
            }
        }

        public static void MooringPost(Kit k)
        {
            var m = k.S(Mt.Iron);
            m.Prism(Vector3.zero, 0.3f, 0.24f, 1.6f, 8, 0f, true);
            m.Prism(Vector3.up * 1.6f, 0.36f, 0.3f, 0.2f, 8, 0f, true);
            k.S(Mt.Rope).Prism(Vector3.up * 0.9f, 0.3f, 0.3f, 0.3f, 8, 0f, false);
        }

        // ------------------------------------------------------------------ wilds

        public static void ReefNeedle(Kit k, int v)
        {
            var m = k.S(Mt.Magnetite);
            // The spike grows 0.6 per variant, so v 2 gives 5.7, and the rock's Blob argument 7301
            // + v also varies with v.
            m.Prism(Vector3.zero, 0.7f, 0.05f, 4.5f + v * 0.6f, 6, 0f, true);
            m.Prism(new Vector3(0.6f, 0f, 0.3f), 0.35f, 0.03f, 2.2f, 5, 15f, true);
            k.S(Mt.RockDark).Blob(new Vector3(0f, 0.2f, 0f), new Vector3(1.1f, 0.4f, 1f), 7301 + v, 0.2f, false);
        }

        public static void Dune(Kit k, int v)
        {
            var m = k.S(Mt.Fur);
            m.Blob(new Vector3(0f, 0.1f, 0f), new Vector3(3.2f, 0.7f, 1.8f), 7401 + v, 0.15f, true);
            k.S(Mt.Scrap).Box(new Vector3(0.9f, 0.5f, 0.2f), new Vector3(0.6f, 0.1f, 0.4f), Quaternion.Euler(20f, 30f, 10f));
        }

        public static void Ore(Kit k, int v)
        {
            var r = k.S(Mt.RockDark);
            // The Blob argument 7501 + 13·v changes with the variant.
            r.Blob(new Vector3(0f, 0.45f, 0f), new Vector3(0.9f, 0.6f, 0.8f), 7501 + v * 13, 0.22f, false);
            var o = k.S(Mt.Magnetite);
            int n = 3 + v;
            for (int i = 0; i < n; i++)
            {
                // Crystal count is 3 + v. Successive crystals step 2.39996 rad (about 137.5°)
                // around, offset by v, so neighbours land far apart. Heights alternate by i % 2,
                // and lengths cycle through three sizes by i % 3.
                float a = i * 2.39996f + v;
                Vector3 at = new Vector3(Mathf.Cos(a) * 0.45f, 0.6f + (i % 2) * 0.2f, Mathf.Sin(a) * 0.4f);
                o.Prism(at, 0.16f, 0.02f, 0.6f + (i % 3) * 0.15f, 5, a * Mathf.Rad2Deg, true);
            }
            k.S(Mt.Glow).Box(new Vector3(0f, 0.95f, 0f), new Vector3(0.12f, 0.12f, 0.12f), Quaternion.Euler(45f, 45f, 0f));
        }

        public static void OreBloom(Kit k, int v)
        {
            var o = k.S(Mt.Magnetite);
            for (int i = 0; i < 7; i++)
            {
                // The seven spikes fan out evenly. Each is tilted 30° off vertical, using sin a·30
                // about x and −cos a·30 about z, and v turns the whole fan by v radians.
                float a = i * Mathf.PI * 2f / 7f + v;
                o.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(Mathf.Sin(a) * 30f, 0f, -Mathf.Cos(a) * 30f), Vector3.one);
                o.Prism(Vector3.zero, 0.2f, 0.02f, 1.4f + (i % 3) * 0.3f, 5, 0f, true);
            }
            // The builder goes back to untransformed so the glow box sits upright at the centre.
            o.xf = Matrix4x4.identity;
            k.S(Mt.Glow).Box(new Vector3(0f, 0.3f, 0f), new Vector3(0.3f, 0.3f, 0.3f), Quaternion.Euler(45f, 45f, 0f));
        }

        public static void CoilTree(Kit k, int v)
        {
            var c = k.S(Mt.Copper);
            // Trunk height is 3.2 + 0.8·v.
            float h = 3.2f + v * 0.8f;
            c.Prism(Vector3.zero, 0.28f, 0.16f, h, 7, 0f, true);
            // A wire helix round the trunk; each step a short bar.
            var w = k.S(Mt.Verdigris);
            // The helix takes eight π/4 steps per turn, turns·8 in all. It climbs from y 0.3 to h
            // − 0.3 while the radius shrinks from 0.34 toward 0.22 by y/h. v 0 gives 6 turns and
            // 48 steps, ending at y 2.9. Each step is about 0.27 long, below 0.8·0.5, so Chain
            // draws one link per step.
            int turns = 6 + v * 2;
            // The start point equals step 0 of the helix: angle 0, y 0.3, radius 0.34.
            Vector3 prev = new Vector3(0.34f, 0.3f, 0f);
            for (int i = 1; i <= turns * 8; i++)
            {
                float a = i * Mathf.PI / 4f, y = 0.3f + (h - 0.6f) * i / (turns * 8f);
                float r = Mathf.Lerp(0.34f, 0.22f, y / h);
                Vector3 p = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                Chain(w, prev, p, 0.5f, 0.05f, 0.05f, 0f);
                prev = p;
            }
            var g = k.S(Mt.Glow);
            // There are 3 + v branches at 2.1 rad steps, each 0.2 higher than the last, starting
            // from 0.8·h. Each bar is 0.7 long, centred 0.35 out and yawed by −a, so it runs
            // radially from the trunk to its glow box at 0.7.
            for (int i = 0; i < 3 + v; i++)
            {
                float a = i * 2.1f;
                g.Box(new Vector3(Mathf.Cos(a) * 0.7f, h * 0.8f + i * 0.2f, Mathf.Sin(a) * 0.7f), Vector3.one * 0.14f, Quaternion.Euler(45f, a * 57f, 0f));
                c.Box(new Vector3(Mathf.Cos(a) * 0.35f, h * 0.8f + i * 0.2f, Mathf.Sin(a) * 0.35f), new Vector3(0.7f, 0.06f, 0.06f), Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f));
            }
        }

        public static void InsulatorFence(Kit k, float length)
        {
            var i = k.S(Mt.Iron);
            // posts = max(2, round(length / 1.5) + 1), spread evenly from −length/2 to +length/2;
            // length 6 gives 5 posts at −3, −1.5, 0, 1.5, 3. The minimum of two keeps the posts −
            // 1 divisor non-zero.
            int posts = Mathf.Max(2, Mathf.RoundToInt(length / 1.5f) + 1);
            for (int p = 0; p < posts; p++)
            {
                float x = -length * 0.5f + length * p / (posts - 1);
                Post(i, new Vector3(x, 0f, 0f), 0.07f, 1.5f);
                k.S(Mt.Ivory).Prism(new Vector3(x, 1.5f, 0f), 0.12f, 0.08f, 0.22f, 6, 0f, true);
            }
            var w = k.S(Mt.Copper);
            // Two wires, at 1.2 and 1.5 high, span the full length with a 0.08 sag.
            for (int s = 0; s < 2; s++)
                Chain(w, new Vector3(-length * 0.5f, 1.2f + s * 0.3f, 0f), new Vector3(length * 0.5f, 1.2f + s * 0.3f, 0f), 0.6f, 0.03f, 0.03f, 0.08f);
        }

        public static void BellPost(Kit k, int v)
        {
            var i = k.S(Mt.Iron);
            Post(i, Vector3.zero, 0.09f, 2.4f);
            i.Box(new Vector3(0f, 2.4f, 0.3f), new Vector3(0.06f, 0.06f, 0.7f));
            // The bell's first radius grows by 0.04 per variant.
            k.S(Mt.Copper).Prism(new Vector3(0f, 1.85f, 0.6f), 0.26f + v * 0.04f, 0.1f, 0.45f, 8, 0f, true);
        }

        public static void FrostPillar(Kit k, int v)
        {
            var f = k.S(Mt.Frost);
            float h = 2.4f + v * 0.7f;
            // The pillar is 2.4 + 0.7·v high and turned 10° per variant.
            f.Prism(Vector3.zero, 0.55f, 0.35f, h, 6, v * 10f, true);
            f.Prism(new Vector3(0.5f, 0f, 0.25f), 0.25f, 0.05f, h * 0.55f, 5, 20f, true);
            var g = k.S(Mt.Glass);
            // 3 + v shards spread by the 2.39996 rad step, starting at 0.3·h and climbing 0.15·h
            // each.
            for (int i = 0; i < 3 + v; i++)
            {
                float a = i * 2.39996f;
                g.Prism(new Vector3(Mathf.Cos(a) * 0.5f, h * (0.3f + 0.15f * i), Mathf.Sin(a) * 0.5f), 0.1f, 0.01f, 0.5f, 4, a * 57f, true);
            }
        }

        public static void FrostTerrace(Kit k, float scale, bool flip)
        {
            // Three stepped ice shelves on a 7 x 4.9 footprint, the steps climbing to +x or -x.
            var r = k.S(Mt.RockSlate);
            var f = k.S(Mt.Frost);
            float s = flip ? -1f : 1f;
            for (int i = 0; i < 3; i++)
            {
                // Tier i narrows by 2 and rises by 0.6; at scale 1 the widths are 7, 5, 3 and the
                // heights 0.7, 1.3, 1.9. Each tier shifts i·scale toward the flip side and is
                // centred at half its height, so it stands on y 0.
                float w = (7f - i * 2f) * scale, h = (0.7f + i * 0.6f) * scale;
                Vector3 c = new Vector3(s * i * scale, h * 0.5f, 0f);
                r.Box(c, new Vector3(w, h, (4.9f - i * 0.9f) * scale));
                // The thin top sheet sits 0.05·scale above each tier's top and is slightly
                // narrower and shallower than the tier.
                f.Box(c + Vector3.up * (h * 0.5f + 0.05f * scale), new Vector3(w * 0.96f, 0.1f * scale, (4.8f - i * 0.9f) * scale));
            }
            var g = k.S(Mt.Glass);
            for (int i = 0; i < 4; i++)
                g.Prism(new Vector3(s * (1.5f + i * 0.4f) * scale, 2.2f * scale, (i - 1.5f) * 0.9f * scale), 0.12f * scale, 0.01f, 0.7f * scale, 4, i * 30f, true);
        }

        public static void GimbalSculpture(Kit k)
        {
            var b = k.S(Mt.Masonry);
            b.Prism(Vector3.zero, 1f, 0.9f, 0.5f, 8, 22.5f, true);
            var g = k.S(Mt.Gold);
            // Three rings share a centre 2.2 up. The first is horizontal. The other two are drawn
            // at the origin, with xf carrying the lift and a quarter turn about x, plus 90° of yaw
            // for the third, which gives three planes. Radii of 1.2, 1.0 and 0.8 let them nest.
            Ring(g, Vector3.up * 2.2f, 1.2f, 0.12f, 0.12f, 16);
            g.xf = Matrix4x4.TRS(Vector3.up * 2.2f, Quaternion.Euler(90f, 0f, 0f), Vector3.one);
            Ring(g, Vector3.zero, 1.0f, 0.1f, 0.1f, 14);
            g.xf = Matrix4x4.TRS(Vector3.up * 2.2f, Quaternion.Euler(90f, 90f, 0f), Vector3.one);
            Ring(g, Vector3.zero, 0.8f, 0.1f, 0.1f, 12);
            g.xf = Matrix4x4.identity;
            k.S(Mt.Iron).Prism(Vector3.up * 0.5f, 0.1f, 0.1f, 0.5f, 6, 0f, true);
            k.S(Mt.Glow).Box(Vector3.up * 2.2f, Vector3.one * 0.35f, Quaternion.Euler(45f, 45f, 0f));
        }

        public static void PlumbShrine(Kit k)
        {
            var m = k.S(Mt.Masonry);
            m.Box(new Vector3(0f, 0.15f, 0f), new Vector3(2.4f, 0.3f, 2.4f));
            // Two pillars at x ±0.9 carry the lintel at 3 m.
            for (int s = -1; s <= 1; s += 2) m.Box(new Vector3(s * 0.9f, 1.6f, 0f), new Vector3(0.35f, 2.6f, 0.35f));
            m.Box(new Vector3(0f, 3f, 0f), new Vector3(2.3f, 0.3f, 0.5f));
            // The chain hangs straight from just under the lintel down to 1.3, above the magnetite
            // bob placed at 0.75.
            Chain(k.S(Mt.Iron), new Vector3(0f, 2.85f, 0f), new Vector3(0f, 1.3f, 0f), 0.25f, 0.1f, 0.03f, 0f);
            k.S(Mt.Magnetite).Prism(new Vector3(0f, 0.75f, 0f), 0.02f, 0.3f, 0.55f, 6, 0f, true);
        }

        public static void HullPlate(Kit k, int v)
        {
            var h = k.S(Mt.Hull);
            // The plate leans 8° plus 5° per variant about z.
            h.Box(new Vector3(0f, 1.1f, 0f), new Vector3(3.2f, 2.2f, 0.18f), Quaternion.Euler(0f, 0f, 8f + v * 5f));
            var r = k.S(Mt.Rust);
            // Five rivets cross the plate at 0.65 spacing, every other one 0.3 higher, set 0.1 in
            // front of its centre plane.
            for (int i = 0; i < 5; i++) r.Box(new Vector3(-1.3f + i * 0.65f, 1.1f + (i % 2) * 0.3f, 0.1f), Vector3.one * 0.12f);
            r.Box(new Vector3(0.4f, 0.2f, 0.4f), new Vector3(1f, 0.15f, 0.6f), Quaternion.Euler(0f, 25f, 6f));
        }

        public static void Fin(Kit k)
        {
            var h = k.S(Mt.Hull);
            // The whole fin leans −12° about z through xf, which is reset before the base rock.
            h.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, -12f), Vector3.one);
            h.Quad(new Vector3(0f, 0f, -1.4f), new Vector3(0f, 3.6f, -0.4f), new Vector3(0f, 3.2f, 0.3f), new Vector3(0f, 0f, 1.4f));
            // This quad repeats the same four corners in reverse order, the opposite winding, so
            // the fin shows a face from both sides.
            h.Quad(new Vector3(0f, 0f, 1.4f), new Vector3(0f, 3.2f, 0.3f), new Vector3(0f, 3.6f, -0.4f), new Vector3(0f, 0f, -1.4f));
            h.xf = Matrix4x4.identity;
            k.S(Mt.RockDark).Blob(new Vector3(0f, 0.1f, 0f), new Vector3(1.2f, 0.35f, 1.6f), 7601, 0.2f, false);
        }

        // ------------------------------------------------------------------ landmarks

        public static void GreatBollard(Kit k)
        {
            // Reuses Bollard at 5 m; the gold ring at 4.1 sits on the cap, which is placed at 4.
            Bollard(k, Vector3.zero, 5f);
            k.S(Mt.Gold).Prism(Vector3.up * 4.1f, 0.62f, 0.62f, 0.14f, 8, 0f, true);
            var r = k.S(Mt.Rope);
            r.Prism(Vector3.up * 2.2f, 0.58f, 0.58f, 0.9f, 8, 0f, false);
            for (int i = 0; i < 3; i++)
            {
                float a = i * 2.1f;
                // Three ropes leave the post 2.6 high and 0.5 out, at 2.1 rad steps, and reach the
                // ground 4 out with a 0.4 sag.
                Chain(r, new Vector3(Mathf.Cos(a) * 0.5f, 2.6f, Mathf.Sin(a) * 0.5f), new Vector3(Mathf.Cos(a) * 4f, 0.1f, Mathf.Sin(a) * 4f), 0.3f, 0.14f, 0.05f, 0.4f);
            }
        }

        public static void TideBell(Kit k)
        {
            var i = k.S(Mt.Iron);
            // Two uprights at x ±1.6 carry the beam at 5.3.
            for (int s = -1; s <= 1; s += 2) i.Box(new Vector3(s * 1.6f, 2.6f, 0f), new Vector3(0.35f, 5.2f, 0.35f));
            i.Box(new Vector3(0f, 5.3f, 0f), new Vector3(3.8f, 0.4f, 0.5f));
            k.S(Mt.Verdigris).Prism(new Vector3(0f, 2.4f, 0f), 1.1f, 0.45f, 2.5f, 12, 0f, true);
            k.S(Mt.Copper).Prism(new Vector3(0f, 2.4f, 0f), 1.18f, 1.18f, 0.18f, 12, 0f, true);
            // The 0.2 m chain comes to ceil(0.2 / 0.24) = 1 link.
            Chain(k.S(Mt.Iron), new Vector3(0f, 5.1f, 0f), new Vector3(0f, 4.9f, 0f), 0.3f, 0.15f, 0.05f, 0f);
            k.S(Mt.Masonry).Box(new Vector3(0f, 0.2f, 0f), new Vector3(4.4f, 0.4f, 1.6f));
        }

        public static void DynamoMill(Kit k)
        {
            var m = k.S(Mt.Masonry);
            m.Prism(Vector3.zero, 2.2f, 1.8f, 5f, 8, 22.5f, true);
            // The roof gable sits on top of the 5 m masonry prism.
            k.S(Mt.Iron).Gable(Vector3.up * 5f, 4f, 4f, 1.6f, 0.2f);
            var c = k.S(Mt.Copper);
            c.Prism(new Vector3(0f, 3.2f, 2.2f), 1.1f, 1.1f, 0.4f, 12, 0f, true);
            var w = k.S(Mt.Wood);
            for (int i = 0; i < 4; i++)
            {
                // Four 6 m bars, rotated about z in 45° steps, form eight vanes; xf sets them on
                // the hub at (0, 3.4, 2.6), in front of the copper drum.
                w.xf = Matrix4x4.TRS(new Vector3(0f, 3.4f, 2.6f), Quaternion.Euler(0f, 0f, i * 45f), Vector3.one);
                w.Box(Vector3.zero, new Vector3(6f, 0.3f, 0.08f));
            }
            w.xf = Matrix4x4.identity;
            k.S(Mt.Glow).Box(new Vector3(0f, 3.4f, 2.7f), Vector3.one * 0.4f);
        }

        public static void BellTower(Kit k)
        {
            var m = k.S(Mt.Masonry);
            m.Box(new Vector3(0f, 3.5f, 0f), new Vector3(2.6f, 7f, 2.6f));
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
                m.Box(new Vector3(x * 1.1f, 8.2f, z * 1.1f), new Vector3(0.4f, 2.4f, 0.4f));
            k.S(Mt.Iron).Gable(Vector3.up * 9.4f, 3f, 3f, 2f, 0.2f);
            k.S(Mt.Copper).Prism(new Vector3(0f, 7.6f, 0f), 0.8f, 0.3f, 1.2f, 10, 0f, true);
            // The lit panel sits at z 1.32, just outside the body's front face at 1.3.
            k.S(Mt.Glow).Box(new Vector3(0f, 5.5f, 1.32f), new Vector3(0.6f, 0.9f, 0.05f));
        }

        public static void SkullNeedle(Kit k)
        {
            var n = k.S(Mt.Magnetite);
            n.Prism(Vector3.zero, 0.5f, 0.04f, 9f, 6, 0f, true);
            var b = k.S(Mt.Ivory);
            b.Blob(new Vector3(0f, 4.2f, 0f), new Vector3(1.5f, 1.2f, 1.9f), 7701, 0.12f, true);
            b.Box(new Vector3(0f, 3.4f, 1.2f), new Vector3(1.2f, 0.5f, 0.8f));
            var g = k.S(Mt.Glow);
            // Two glow eyes sit at x ±0.5, at the front of the skull.
            for (int s = -1; s <= 1; s += 2) g.Box(new Vector3(s * 0.5f, 4.4f, 1.55f), new Vector3(0.3f, 0.25f, 0.1f));
            k.S(Mt.RockDark).Blob(new Vector3(0f, 0.3f, 0f), new Vector3(2f, 0.7f, 2f), 7702, 0.2f, false);
        }

        public static void TowIsle(Kit k)
        {
            var r = k.S(Mt.RockLoam);
            // The rock mass is centred 1.2 below ground level, with the ground disc at 0.05 laid
            // over it.
            r.Blob(new Vector3(0f, -1.2f, 0f), new Vector3(4f, 1.8f, 3.4f), 7801, 0.2f, true);
            k.S(Mt.Fur).Prism(Vector3.up * 0.05f, 3.4f, 3.4f, 0.15f, 14, 0f, true);
            Bollard(k, new Vector3(0f, 0.2f, 2.6f), 1.2f);
            // The tow chain runs from the top of the small bollard out to z 7 with a 0.3 sag.
            Chain(k.S(Mt.Iron), new Vector3(0f, 1.2f, 2.6f), new Vector3(0f, 0.6f, 7f), 0.5f, 0.25f, 0.08f, 0.3f);
            k.S(Mt.Magnetite).Prism(new Vector3(-1.2f, 0.2f, -0.8f), 0.5f, 0.05f, 2.4f, 6, 0f, true);
        }

        // ------------------------------------------------------------------ set pieces

        /// A bridge deck from a to b in world space: planks (style 1 iron grate, 2 ferry planking
        /// arched `arch` metres at the middle, others rust plate) between two rails.
        public static Mesh Deck(Vector3 a, Vector3 b, float width, int style, float arch, out Material[] deckMats)
        {
            var k = new Kit(32);
            // Only the horizontal direction is used, so q never pitches the planks; if a and b
            // coincide in plan, f falls back to +z.
            Vector3 d = b - a; d.y = 0f;
            float len = d.magnitude;
            Vector3 f = len > 1e-3f ? d / len : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, f);
            Quaternion q = Quaternion.LookRotation(f);
            // There is one plank per 1.2 m or part of it, at least one. len 6 gives 5 planks, each
            // 6/5 − 0.06 = 1.14 long, and the 0.06 leaves gaps between them.
            int seg = Mathf.Max(1, Mathf.CeilToInt(len / 1.2f));
            // Style 1 gives iron, 2 gives wood, and any other value gives rust.
            var floor = k.S(style == 1 ? Mt.Iron : style == 2 ? Mt.Wood : Mt.Rust);
            for (int i = 0; i < seg; i++)
            {
                float t = (i + 0.5f) / seg;
                // Planks sit at segment midpoints and are lowered 0.15, so with their 0.3
                // thickness the top meets the path height. The arch adds 4·arch·t·(1−t), which
                // peaks at arch mid-span.
                Vector3 c = Vector3.Lerp(a, b, t) + Vector3.up * (4f * arch * t * (1f - t) - 0.15f);
                floor.Box(c, new Vector3(width, 0.3f, len / seg - 0.06f), q);
            }
            var rail = k.S(Mt.Iron);
            for (int s = -1; s <= 1; s += 2)
            {
                // Each rail runs width/2 − 0.18 from the centre line, on both sides.
                Vector3 off = side * (s * (width * 0.5f - 0.18f));
                for (int i = 0; i <= seg; i++)
                {
                    float t = (float)i / seg;
                    Vector3 c = Vector3.Lerp(a, b, t) + off + Vector3.up * (4f * arch * t * (1f - t));
                    // Posts stand at every third joint and at the last, so the far end always gets
                    // one; seg 5 gives posts at joints 0, 3 and 5.
                    if (i % 3 == 0 || i == seg) rail.Box(c + Vector3.up * 0.35f, new Vector3(0.3f, 0.7f, 0.3f), q);
                    if (i < seg)
                    {
                        float t1 = (i + 1f) / seg;
                        Vector3 c1 = Vector3.Lerp(a, b, t1) + off + Vector3.up * (4f * arch * t1 * (1f - t1));
                        // Each rail bar spans joint to joint and follows the arch's slope through
                        // LookRotation, 0.1 longer to close the joints.
                        rail.Box((c + c1) * 0.5f + Vector3.up * 0.65f, new Vector3(0.14f, 0.14f, (c1 - c).magnitude + 0.1f), Quaternion.LookRotation(c1 - c));
                    }
                }
            }
            // Nothing is cached here: each call builds a new mesh, named by style.
            deckMats = k.Mats();
            return k.Build("lodeDeck" + style);
        }

        /// A walled city block along x: halfLong by halfShort, storeys and roofs varied by index.
        public static void CityBlock(Kit k, float halfLong, float halfShort, int index)
        {
            // House count is round(halfLong / 2.5), at least one, and the houses split the length
            // equally; halfLong 6 gives 2 houses, each 6 wide.
            int houses = Mathf.Max(1, Mathf.RoundToInt(halfLong / 2.5f));
            float w = halfLong * 2f / houses;
            for (int i = 0; i < houses; i++)
            {
                // Height, roof pitch and window lighting draw on Art.Hash of house and block
                // index, with 911, 912 and 913 as separate third arguments.
                float h = 4f + 3f * Art.Hash(i, index, 911);
                float x = -halfLong + (i + 0.5f) * w;
                var m = k.S(Mt.Masonry);
                m.Box(new Vector3(x, h * 0.5f, 0f), new Vector3(w - 0.15f, h, halfShort * 2f));
                // Roofs alternate iron and rust by house parity.
                var roof = k.S(i % 2 == 0 ? Mt.Iron : Mt.Rust);
                roof.Gable(new Vector3(x, h, 0f), w - 0.1f, halfShort * 2f, 1.4f + Art.Hash(i, index, 912), 0.2f);
                var lit = k.S(Mt.Glow);
                // There is one window row per full 1.8 m of height. A row lights when its hash
                // exceeds 0.45, on both long faces at ±(halfShort + 0.02), just proud of the wall,
                // with a width of min(0.6, 0.3·w).
                int win = Mathf.FloorToInt(h / 1.8f);
                for (int y = 0; y < win; y++)
                    if (Art.Hash(i * 7 + y, index, 913) > 0.45f)
                        for (int s = -1; s <= 1; s += 2)
                            lit.Box(new Vector3(x, 1.4f + y * 1.8f, s * (halfShort + 0.02f)), new Vector3(Mathf.Min(0.6f, w * 0.3f), 0.7f, 0.04f));
            }
        }

        /// A floating island fragment for the abyss: one of six rock shapes of the given size,
        /// a crust of ground on top and a hanging chain or spire.
        public static void Fragment(Kit k, int v, float size, int seed)
        {
            // The rock cycles dark, violet, slate with v % 3; the crust is fur for even v and
            // RockRim for odd v.
            Mt rock = v % 3 == 0 ? Mt.RockDark : v % 3 == 1 ? Mt.RockViolet : Mt.RockSlate;
            var r = k.S(rock);
            // Size is clamped to at least 0.5.
            float s = Mathf.Max(0.5f, size);
            r.Blob(new Vector3(0f, -0.6f * s, 0f), new Vector3(s, 0.8f * s, s * (0.8f + 0.05f * v)), seed, 0.25f, true);
            // The underside spike is given a negative height.
            r.Prism(new Vector3(0f, -1.2f * s, 0f), 0.6f * s, 0.05f, -1.6f * s, 6, v * 20f, true);
            k.S(v % 2 == 0 ? Mt.Fur : Mt.RockRim).Prism(Vector3.zero, 0.9f * s, 0.85f * s, 0.12f, 9, v * 13f, true);
            // v of 3 and up hangs a 2.2·s chain from underneath; lower variants get an upright
            // magnetite spike instead.
            if (v >= 3) Chain(k.S(Mt.Iron), new Vector3(0.3f * s, -0.8f * s, 0f), new Vector3(0.3f * s, -3f * s, 0f), 0.4f, 0.2f, 0.06f, 0f);
            else k.S(Mt.Magnetite).Prism(new Vector3(-0.2f * s, 0f, 0.1f * s), 0.2f * s, 0.02f, 1.2f * s, 5, 0f, true);
        }

        /// A stranded leviathan's ribs: a spine `length` long with `ribs` pairs; the listed ribs are
        /// broken short on the left (first list) and on the right (second list).
        public static void Ribcage(Kit k, float length, int ribs, int[] brokenLeft, int[] brokenRight)
        {
            // brokenLeft and brokenRight go through Array.IndexOf, which throws on null, so pass
            // empty arrays when no rib is broken.
            var b = k.S(Mt.Ivory);
            b.Box(new Vector3(0f, 0.6f, 0f), new Vector3(0.6f, 0.6f, length));
            for (int i = 0; i < ribs; i++)
            {
                // Ribs spread over the middle 90% of the spine, from −0.45·length to +0.45·length;
                // with one rib the divisor is clamped to 1 and that rib sits at −0.45·length.
                float z = -length * 0.45f + length * 0.9f * i / Mathf.Max(1, ribs - 1);
                // Rib height peaks mid-spine: with 5 ribs, rib 2 gives 3.2 + 1.6·sin(π/2) = 4.8.
                float h = 3.2f + 1.6f * Mathf.Sin(Mathf.PI * (i + 0.5f) / ribs);
                for (int s = -1; s <= 1; s += 2)
                {
                    bool broken = System.Array.IndexOf(s < 0 ? brokenLeft : brokenRight, i) >= 0;
                    // A broken rib follows the same curve but stops after 2 of the 5 segments.
                    int pieces = broken ? 2 : 5;
                    Vector3 prev = new Vector3(s * 0.3f, 0.6f, z);
                    for (int p = 1; p <= pieces; p++)
                    {
                        // The angle reaches 0.55π at the fifth segment, bending each rib 2.2
                        // outward and up toward 0.8·h.
                        float a = p / 5f * Mathf.PI * 0.55f;
                        Vector3 at = new Vector3(s * (0.3f + Mathf.Sin(a) * 2.2f), 0.6f + (1f - Mathf.Cos(a)) * 0.2f + Mathf.Sin(a) * h * 0.8f, z);
                        Vector3 d = at - prev;
                        b.Box((prev + at) * 0.5f, new Vector3(0.28f, 0.28f, d.magnitude + 0.1f), Quaternion.LookRotation(d));
                        prev = at;
                    }
                }
            }
            // The rust mass sits just past the spine's +z end, at 0.55·length.
            k.S(Mt.Rust).Blob(new Vector3(0f, 0.2f, length * 0.55f), new Vector3(1.2f, 0.9f, 1.4f), 7901, 0.15f, false);
        }
    }
}
