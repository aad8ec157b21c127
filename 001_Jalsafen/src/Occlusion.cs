using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// X-Ray style translucency. Registered world props that sit between the camera
    /// and the player fade out so you can see what is behind them; when the player
    /// moves away they fade back in.
    ///
    /// Fade technique: renderer.sharedMaterials is SWAPPED to clones using the
    /// "Jalsafen/Occluder" shader with the authored look copied in (texture scale +
    /// offset so the per-instance tiling survives, plus tint, metallic, smoothness,
    /// culling, lighting toggles and emission) and one _OcclusionFade float. The
    /// source materials are never modified; on restore the exact original material
    /// arrays go back on the renderer.
    public class Occlusion : MonoBehaviour
    {
        class Occ
        {
            public MeshRenderer[] rends;
            public Material[][] orig;   // original sharedMaterials, per renderer
            public Material[][] faded;  // faded clone array, per renderer
            public Transform t;
            public int fadeStep;
            public float h, w, d;
            public float fade;
            public bool swapped;
        }

        static readonly List<Occ> all = new List<Occ>();
        static readonly Dictionary<Material, Material[]> fadedMats = new Dictionary<Material, Material[]>();
        static Shader shader;
        static bool unsupported;
        static Occlusion driver;
        public const float MaxFade = 0.78f;

        public static void Clear()
        {
            // Originals go back on the renderers before the clones are destroyed, so no renderer
            // is left pointing at a destroyed material.
            foreach (var o in all)
                if (o.swapped) Swap(o, false);
            all.Clear();
            foreach (var arr in fadedMats.Values)
                foreach (var m in arr) if (m) { if (Application.isPlaying) Destroy(m); else DestroyImmediate(m); }
            fadedMats.Clear();
        }

        public static void Register(GameObject go, float height, float halfWidth, float depth = -1f)
        {
            if (!go || unsupported) return;
            // The driver is created on first registration so that LateUpdate runs only when
            // something is registered.
            if (!driver) driver = new GameObject("Occlusion").AddComponent<Occlusion>();
            var rends = go.GetComponentsInChildren<MeshRenderer>();
            if (rends.Length == 0) return;
            bool fadable = false;
            foreach (var r in rends)
                foreach (var m in r.sharedMaterials)
                    if (CanFade(m)) { fadable = true; break; }
            // Props with no fadable material are never stored and are never touched.
            if (!fadable) return;
            // A negative depth means depth defaults to halfWidth.
            all.Add(new Occ
            {
                rends = rends,
                orig = new Material[rends.Length][],
                faded = new Material[rends.Length][],
                t = go.transform,
                h = height, w = halfWidth, d = (depth < 0f ? halfWidth : depth),
            });
        }

        // Only fade genuinely opaque props (renderQueue <= 2500). Never touch
        // transparent or alpha-cut materials.
        static bool CanFade(Material src)
        {
            if (!src || src.shader == null) return false;
            string rt = src.GetTag("RenderType", false, "");
            if (src.renderQueue > 2500
                || rt == "Transparent" || rt == "TransparentCutout"
                || src.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")
                || src.IsKeywordEnabled("_ALPHATEST_ON"))
                return false;
            // A _Surface value of 1 is URP's transparent surface type. Values 0.5 and above are
            // treated as transparent.
            if (src.HasProperty("_Surface") && src.GetFloat("_Surface") >= 0.5f) return false;
            if (src.HasProperty("_AlphaClip") && src.GetFloat("_AlphaClip") >= 0.5f) return false;
            // A nonzero _DstBlend means the material blends with what is behind it.
            if (src.HasProperty("_DstBlend") && src.GetFloat("_DstBlend") != 0f) return false;
            // ZWrite property absent => assume on. Only skip if it's explicitly off.
            return !src.HasProperty("_ZWrite") || src.GetFloat("_ZWrite") > 0.5f;
        }

        static readonly int FadeId = Shader.PropertyToID("_OcclusionFade");

        // One lazily created clone per (source look, opacity step). The step grid is
        // coarse on purpose so clones are shared and renderers are retouched rarely.
        static Material Faded(Material src, int step)
        {
            if (!src) return null;
            Material[] arr;
            // An array can exist with this step's slot still empty, so the slot itself is checked.
            if (fadedMats.TryGetValue(src, out arr) && arr[step]) return arr[step];
            // If the occluder shader isn't available abandon the whole system cleanly
            // rather than render pink.
            if (!shader)
            {
                shader = Shader.Find("Jalsafen/Occluder");
                if (!shader || !shader.isSupported)
                {
                    // Once set, Register and LateUpdate both stop, so the system stays off for the
                    // rest of the run.
                    unsupported = true;
                    Debug.LogWarning("Jalsafen: occluder shader missing - trees will not fade.");
                    return null;
                }
            }
            var m = new Material(shader) { name = "Occ|" + step + "|" + src.name };
            // The clone's fade value is fixed by its step. Props at the same step share one clone
            // instead of setting a per-renderer value.
            m.SetFloat(FadeId, step / 16f);
            if (src.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", src.GetTexture("_BaseMap"));
                m.SetTextureScale("_BaseMap", src.GetTextureScale("_BaseMap"));
                m.SetTextureOffset("_BaseMap", src.GetTextureOffset("_BaseMap"));
            }
            if (src.HasProperty("_BaseColor")) m.SetColor("_BaseColor", src.GetColor("_BaseColor"));
            if (src.HasProperty("_Metallic")) m.SetFloat("_Metallic", src.GetFloat("_Metallic"));
            if (src.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", src.GetFloat("_Smoothness"));
            if (src.HasProperty("_Cull")) m.SetFloat("_Cull", src.GetFloat("_Cull"));
            CopyLightingToggle(src, m, "_SpecularHighlights", "_SPECULARHIGHLIGHTS_OFF");
            CopyLightingToggle(src, m, "_EnvironmentReflections", "_ENVIRONMENTREFLECTIONS_OFF");
            // Only copy the emission colour when the source is emissive.
            if (src.HasProperty("_EmissionColor") && src.IsKeywordEnabled("_EMISSION"))
                m.SetColor("_EmissionColor", src.GetColor("_EmissionColor"));
            // Keyed by source material, so every prop sharing a material shares its clones.
            // Thirteen slots cover steps 0..12.
            if (arr == null) fadedMats[src] = arr = new Material[13];
            return arr[step] = m;
        }

        static void CopyLightingToggle(Material src, Material dst, string property, string offKeyword)
        {
            bool off = src.IsKeywordEnabled(offKeyword)
                || (src.HasProperty(property) && src.GetFloat(property) < 0.5f);
            dst.SetFloat(property, off ? 0f : 1f);
            if (off) dst.EnableKeyword(offKeyword); else dst.DisableKeyword(offKeyword);
        }

        void LateUpdate()
        {
            var pl = Player.I; var pc = PixelCamera.I;
            if (!pl || !pc || !pc.cam || unsupported) return;
            var camT = pc.cam.transform;
            // The aim point is 1 unit above the player's feet, in camera space.
            var target = camT.InverseTransformPoint(pl.Pos + Vector3.up * 1.0f);
            var playerCenter = pl.Pos;
            float dt = Time.deltaTime;
            // Iterates backwards so RemoveAt drops destroyed props without skipping the next
            // entry.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var o = all[i];
                if (!o.t) { all.RemoveAt(i); continue; }
                var p = o.t.position;
                float dx = p.x - playerCenter.x, dz = p.z - playerCenter.z;
                float radius = 18f + o.w;
                // Uses horizontal distance only. With halfWidth 2 the radius is 20 units, and
                // height difference is ignored.
                bool near = dx * dx + dz * dz < radius * radius;
                float want = 0f;
                if (near && !pl.dead)
                {
                    var lp = camT.InverseTransformPoint(p);
                    var lt = camT.InverseTransformPoint(p + Vector3.up * o.h);
                    float top = lp.y - o.w * 0.6f, bot = lt.y + o.w * 0.4f;
                    // Compares camera-space depth. The prop's near side, pulled toward the camera
                    // by 0.9 * depth, must be closer than the player's aim point by at least 0.2.
                    bool between = lp.z - o.d * 0.9f < target.z - 0.2f;
                    // The lateral window is widened by 1.3 beyond halfWidth. The vertical test
                    // spans the aim point from 1.0 below to 1.65 above.
                    bool overlap = Mathf.Abs(lp.x - target.x) < o.w + 1.3f
                                   && target.y + 1.0f + 0.65f > top && target.y - 1.0f < bot;
                    if (between && overlap) want = MaxFade;
                }
                // Settled means fade already equals the target and the swap state matches it, so
                // fade > 0 goes with swapped clones and fade 0 with originals. Otherwise a prop
                // could stay on clones at zero fade.
                if (Mathf.Abs(o.fade - want) < 0.001f && (o.fade > 0f) == o.swapped) continue;
                // Rate 3.2 per second, so going from 0 to MaxFade 0.78 takes about 0.24 s.
                o.fade = Mathf.MoveTowards(o.fade, want, dt * 3.2f);
                if (o.fade > 0.001f)
                {
                    if (!o.swapped) Swap(o, true);
                    // Only retouch the renderer when the visible step really changed.
                    int step = Mathf.Clamp(Mathf.RoundToInt(o.fade * 16f), 0, 12);
                    // The swapped check matters because Swap leaves swapped false when ApplyFade
                    // fails, for example when the shader is missing.
                    if (o.swapped && step != o.fadeStep) ApplyFade(o, step);
                }
                else if (o.swapped) Swap(o, false);
            }
        }

        static void Swap(Occ o, bool faded)
        {
            if (faded)
            {
                for (int i = 0; i < o.rends.Length; i++)
                {
                    var r = o.rends[i];
                    if (!r) { o.faded[i] = null; continue; }
                    var mats = r.sharedMaterials;  // never the .material getter here: spawns clones
                    bool any = false;
                    foreach (var m in mats) if (CanFade(m)) { any = true; break; }
                    // Originals are captured at each swap, so material changes made to the
                    // renderer while it is not faded are the ones restored.
                    o.orig[i] = mats;
                    // A renderer with no fadable slot keeps a null faded entry, and both ApplyFade
                    // and the restore path skip it.
                    o.faded[i] = any ? new Material[mats.Length] : null;
                }
                // The first step may be 0 when fade has only just risen above 0.001. That yields a
                // clone with _OcclusionFade 0 rather than the source material.
                o.swapped = ApplyFade(o, Mathf.Clamp(Mathf.RoundToInt(o.fade * 16f), 0, 12));
            }
            else
            {
                for (int i = 0; i < o.rends.Length; i++)
                {
                    var r = o.rends[i];
                    // Only renderers that were given a faded array are restored. Destroyed
                    // renderers are skipped.
                    if (r && o.faded[i] != null)
                    {
                        r.sharedMaterials = o.orig[i];
                        o.faded[i] = null;
                    }
                }
                o.swapped = false;
            }
        }

        // Rebuild the faded array only on a visible step change. Cheap refresh: one
        // lookup per material slot plus one sharedMaterials assignment per renderer.
        static bool ApplyFade(Occ o, int step)
        {
            for (int i = 0; i < o.rends.Length; i++)
            {
                if (!o.rends[i] || o.faded[i] == null) continue;
                var src = o.orig[i];
                var fl = o.faded[i];
                for (int j = 0; j < src.Length; j++)
                {
                    fl[j] = src[j];
                    if (!CanFade(src[j])) continue;
                    fl[j] = Faded(src[j], step);
                    // Bailing out here happens before any renderer is assigned, so a failed step
                    // leaves every renderer on its current materials and fadeStep unchanged.
                    if (!fl[j]) return false;
                }
            }
            // Assigning happens in a second pass so all clones exist before any renderer changes.
            for (int i = 0; i < o.rends.Length; i++)
                if (o.rends[i] && o.faded[i] != null) o.rends[i].sharedMaterials = o.faded[i];
            o.fadeStep = step;
            return true;
        }
    }
}
