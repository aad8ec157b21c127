/*
 * Renders a hero model and its aura off-screen into render textures: three cached thumbnails at
 * fixed gold levels, then a live showcase frame at the size callers ask for. Request keeps the
 * studio visible for 0.2 seconds and, when animated, sets the gold mix and a 16-pixel-aligned
 * size. LateUpdate builds the hidden studio on first use and renders one thumbnail per frame until
 * all three exist. After that it renders throttled animated frames. Each RenderFrame draws the
 * hero and flames with the camera, a body mask and aura coverage with a command buffer, and then
 * composites into the frame. Any exception sets a failure flag that stops all later work, and a
 * hidden studio releases its targets after 1.5 more seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    /// <summary>
    /// Execution order 218 runs this LateUpdate after scripts with a lower order in the same frame.
    /// </summary>
    [DefaultExecutionOrder(218)]
    public sealed class VipAuraPreviewStage03 : MonoBehaviour
    {
        /// <summary>
        /// 0x80000000, used for the camera and light culling masks, is the bit for this layer, so
        /// the studio camera sees only studio objects and the studio lights affect only them.
        /// </summary>
        const int Layer = 31;
        const int ThumbWidth = 192, ThumbHeight = 256;
        /// <summary>
        /// RenderFrame reapplies this yaw after model.Tick, so any rotation Tick gives the hero is
        /// overridden in every capture.
        /// </summary>
        const float DefaultYaw = 205f;
        public const string FlameShaderName = "Jalsafen/Preview/VipAuraFlame03";
        public const string MaskShaderName = "Hidden/Jalsafen/VipAuraMask03";
        public const string CompositeShaderName = "Hidden/Jalsafen/VipAuraComposite03";
        /// <summary>
        /// Ensure loads these three Resources paths and throws if any shader is missing or
        /// unsupported, which disables the component for good.
        /// </summary>
        public const string FlameShaderResource = "JalsafenArt/VipAura03/VipAuraFlame03";
        public const string MaskShaderResource = "JalsafenArt/VipAura03/VipAuraMask03";
        public const string CompositeShaderResource = "JalsafenArt/VipAura03/VipAuraComposite03";

        SavedHeroPreviewModel model; GameObject studio, effect; Camera camera03; Light key, rim, fill;
        Mesh mesh; MeshRenderer auraRenderer; Renderer[] heroRenderers; Bounds localBodyBounds;
        Material flame, coverageMaterial, maskMaterial, compositeMaterial; Texture2D noise;
        /// <summary>
        /// beauty holds the camera output, bodyMask the hero mask with its depth, coverage the aura
        /// coverage, and frame the composite. Thumbnails are separate copies that survive scratch
        /// reallocation and are freed only by ReleaseTargets.
        /// </summary>
        RenderTexture beauty, bodyMask, coverage, frame; readonly RenderTexture[] thumbnails = new RenderTexture[3];
        Light[] sceneLights; CommandBuffer commands;
        /// <summary>
        /// Parallel to excludedMasks: entry i there is the culling mask light i had before
        /// RenderFrame cleared the studio layer bit from it.
        /// </summary>
        readonly List<Light> excludedLights = new List<Light>(8);
        readonly List<int> excludedMasks = new List<int>(8);
        /// <summary>
        /// The deadlines are in unscaled time and start at -5 so the studio counts as hidden until
        /// the first Request. A nextRender of 0 means render on the next eligible LateUpdate.
        /// </summary>
        float visibleUntil = -5f, animatedUntil = -5f, nextRender, nextScan, gold = 1f, lastRealTime, flowTime, smoothCombo;
        int requestedWidth = 384, requestedHeight = 576, nextThumbnail;
        /// <summary>
        /// Once failed is set, Request, Ensure and LateUpdate all return early for the rest of the
        /// component's life.
        /// </summary>
        bool initialized, failed, disposed, showcaseReady;
        /// <summary>
        /// Snapshot of the VipAuraTuning18 values. A change detected in LateUpdate discards every
        /// target, thumbnails included, so everything is rendered again with the new tuning.
        /// </summary>
        Vector4 tuning18; float radiusTuning18 = -1f;
        public bool Ready => ShowcaseReady && ThumbnailReadyCount == 3;
        /// <summary>
        /// False while thumbnails are being rendered, because each thumbnail pass overwrites frame
        /// at thumbnail size.
        /// </summary>
        public bool ShowcaseReady => showcaseReady && frame;
        /// <summary>
        /// Number of thumbnails stored so far, from 0 to 3. Slots are filled in order.
        /// </summary>
        public int ThumbnailReadyCount => nextThumbnail;
        public int RenderCount { get; private set; }
        public int MaskRenderCount { get; private set; }
        public Texture Showcase => ShowcaseReady ? frame : null;
        public string CharacterAppearanceFingerprint { get; private set; }
        public float ComboPower = 0.8164966f, SilhouetteStrength = 1f;
        public int FramesPerSecond = 30;
        public string Failure { get; private set; }
        /// <summary>
        /// Estimate of 4 bytes per pixel for colour, plus 4 for targets with a depth buffer. At
        /// 384x576 the scratch set costs 221,184 x 24 = 5,308,416 bytes, and the three 192x256
        /// thumbnails add 589,824.
        /// </summary>
        public long TargetBytes
        {
            get
            {
                long total = 0;
                foreach (RenderTexture r in new[] { beauty, bodyMask, coverage, frame })
                    if (r) total += (long)r.width * r.height * (r.depth > 0 ? 8 : 4);
                foreach (RenderTexture r in thumbnails) if (r) total += (long)r.width * r.height * 4;
                return total;
            }
        }
        /// <summary>
        /// Returns null for indices outside 0..2 and for slots not yet rendered.
        /// </summary>
        public Texture Thumbnail(int index) => index >= 0 && index < 3 ? thumbnails[index] : null;

        /// <summary>
        /// Callers must repeat this call to keep the studio alive. A non-animated call only extends
        /// visibility, so thumbnails and existing targets are kept but no new showcase frames are
        /// drawn.
        /// </summary>
        public void Request(int width, int height, float goldMix, bool animated)
        {
            if (disposed || failed) return;
            float t = Time.unscaledTime;
            // Any allocating unlocked view holds the source alive through its
            // paired release frame.
            visibleUntil = t + .2f;
            if (!animated) return;
            animatedUntil = t + .2f;
            // A NaN or infinite gold mix becomes 1. A real change forces an immediate render
            // instead of waiting out the frame interval.
            float g = Finite01(goldMix, 1f);
            if (!Mathf.Approximately(g, gold)) { gold = g; nextRender = 0f; }
            // Scales the request down, never up, so it fits within 384x576 with its aspect kept.
            // For example, 768x1024 gives fit 0.5, and rounding to multiples of 16 yields 384x512.
            float fit = Mathf.Min(1f, Mathf.Min(384f / Mathf.Max(1, width), 576f / Mathf.Max(1, height)));
            // The clamps can change the aspect: 100x100 rounds to 96x96, then the height is raised
            // to the 128 minimum, giving 96x128.
            int rw = Mathf.Clamp(Mathf.RoundToInt(width * fit / 16f) * 16, 96, 384);
            int rh = Mathf.Clamp(Mathf.RoundToInt(height * fit / 16f) * 16, 128, 576);
            // A size change renders at once, and EnsureTargets then reallocates the scratch
            // targets to match.
            if (rw != requestedWidth || rh != requestedHeight) { requestedWidth = rw; requestedHeight = rh; nextRender = 0f; }
        }

        /// <summary>
        /// Builds the studio once. Its exceptions reach the catch in LateUpdate, so a partial build
        /// is never retried, and objects created before the throw are freed only in OnDestroy.
        /// </summary>
        void Ensure()
        {
            if (initialized || disposed || failed) return;
            Shader flameShader = Resources.Load<Shader>(FlameShaderResource);
            Shader maskShader = Resources.Load<Shader>(MaskShaderResource);
            Shader compositeShader = Resources.Load<Shader>(CompositeShaderResource);
            if (!flameShader || !maskShader || !compositeShader ||
                !flameShader.isSupported || !maskShader.isSupported || !compositeShader.isSupported)
                throw new InvalidOperationException("VIP aura preview shaders are missing or unsupported.");
            // The studio starts inactive and is switched on only inside RenderFrame.
            studio = new GameObject("VIP aura 03 isolated original-model studio") { layer = Layer };
            studio.hideFlags = HideFlags.DontSave;
            studio.transform.position = new Vector3(-9250f, -5400f, 0f);
            studio.SetActive(false);
            var cameraObject = new GameObject("VIP aura 03 camera") { layer = Layer };
            cameraObject.transform.SetParent(studio.transform, false);
            camera03 = cameraObject.AddComponent<Camera>();
            // The camera is disabled, so it draws only through the explicit Render call in
            // RenderFrame.
            camera03.enabled = false; camera03.orthographic = true; camera03.nearClipPlane = .05f; camera03.farClipPlane = 30f;
            camera03.clearFlags = CameraClearFlags.SolidColor; camera03.backgroundColor = Color.clear;
            camera03.cullingMask = unchecked((int)0x80000000); camera03.allowMSAA = camera03.useOcclusionCulling = camera03.allowHDR = false;
            UniversalAdditionalCameraData data = camera03.GetUniversalAdditionalCameraData();
            // Colour and depth textures, shadows, post-processing and anti-aliasing are all off,
            // so URP does only a plain draw into beauty.
            data.renderShadows = data.requiresColorTexture = data.requiresDepthTexture = data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            // RenderFilters sets the key light as RenderSettings.sun during each render.
            key = AddLight("Ivory key", LightType.Directional, Vector3.zero, new Color(1f, .90f, .77f), 1.45f);
            key.transform.localRotation = Quaternion.LookRotation(new Vector3(.45f, -.65f, 1f));
            rim = AddLight("Fixed violet edge", LightType.Point, new Vector3(-1.7f, 2.7f, 1.7f), new Color(.66f, .37f, 1f), 4.2f);
            fill = AddLight("Fixed cyan fill", LightType.Point, new Vector3(2.2f, 2.2f, -2.5f), new Color(.55f, .88f, 1f), 2.4f);
            model = SavedHeroPreviewModel.Build(PlayerClass.Duelist, null, 1, studio.transform, Layer);
            model.Hero.localPosition = Vector3.zero;
            model.Hero.localRotation = Quaternion.Euler(0f, DefaultYaw, 0f);
            // The pet stays hidden so that only the hero appears in the capture and the mask.
            if (model.Pet) model.Pet.gameObject.SetActive(false);
            var bodyRenderers = new List<Renderer>();
            // Includes inactive children. Built-in effect renderers are switched off, and the rest
            // are kept only when they are enabled and locally active.
            foreach (MeshRenderer renderer in model.Hero.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter f = renderer.GetComponent<MeshFilter>();
                string meshName = f && f.sharedMesh ? f.sharedMesh.name : "";
                // A renderer counts as an effect when its mesh or object is named weaponAura or
                // weaponShard, when its name contains VipCircle, or when any of its materials is
                // named with the Fx_ prefix.
                bool native = meshName == "weaponAura" || meshName == "weaponShard" || renderer.name == "weaponAura" ||
                             renderer.name == "weaponShard" || renderer.name.IndexOf("VipCircle", StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (Material m in renderer.sharedMaterials) if (m && m.name.StartsWith("Fx_", StringComparison.Ordinal)) native = true;
                if (native) renderer.enabled = false;
                else if (renderer.enabled && LocallyActive(renderer.transform, model.Hero)) bodyRenderers.Add(renderer);
            }
            // The body renderers, bounds and fingerprint are captured once, so later changes to
            // the hero's renderers are not reflected.
            heroRenderers = bodyRenderers.ToArray();
            localBodyBounds = CaptureLocalBounds(model.Hero, heroRenderers);
            CharacterAppearanceFingerprint = Fingerprint(heroRenderers);
            noise = VipAuraPreviewGeometry03.Noise();
            mesh = VipAuraPreviewGeometry03.Mesh();
            flame = NewMaterial(flameShader, "VIP aura03 flowing flames");
            // Uses the flame shader in coverage-only mode. The command buffer draws it outside the
            // camera's render, using the matrix that RenderFrame passes in _PreviewVP.
            coverageMaterial = NewMaterial(flameShader, "VIP aura03 dedicated coverage");
            maskMaterial = NewMaterial(maskShader, "VIP aura03 dedicated body mask");
            compositeMaterial = NewMaterial(compositeShader, "VIP aura03 ethereal composite");
            flame.SetTexture("_AuraNoise", noise); coverageMaterial.SetTexture("_AuraNoise", noise);
            coverageMaterial.SetFloat("_CoverageOnly", 1f); coverageMaterial.SetFloat("_UseExplicitVP", 1f);
            effect = new GameObject("VIP aura03 close flowing VFX") { layer = Layer };
            effect.hideFlags = HideFlags.DontSave;
            effect.transform.SetParent(studio.transform, false);
            // The aura mesh is drawn by the camera with the flame material in the beauty pass, and
            // again from the command buffer with coverageMaterial.
            effect.AddComponent<MeshFilter>().sharedMesh = mesh;
            auraRenderer = effect.AddComponent<MeshRenderer>(); auraRenderer.sharedMaterial = flame;
            auraRenderer.shadowCastingMode = ShadowCastingMode.Off; auraRenderer.receiveShadows = false;
            auraRenderer.lightProbeUsage = LightProbeUsage.Off; auraRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            auraRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // The buffer is reused every frame. RenderFrame clears it before recording and again
            // in its finally block.
            commands = new CommandBuffer { name = "VIP aura03 explicit hero silhouette and coverage" };
            // Resetting lastRealTime keeps the first dt small, and seeding smoothCombo with the
            // current target avoids an ease-in from zero.
            lastRealTime = Time.unscaledTime; smoothCombo = Finite01(ComboPower, .8164966f);
            initialized = true;
        }

        static Material NewMaterial(Shader shader, string name)
        {
            // HideAndDontSave keeps the material out of the scene and unloading; OnDestroy
            // destroys each material explicitly.
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            return material;
        }

        Light AddLight(string name, LightType type, Vector3 position, Color color, float intensity)
        {
            // Each light sits on the studio layer with a range of 8 and no shadows, and is
            // positioned relative to the studio.
            var light = new GameObject(name) { layer = Layer }.AddComponent<Light>();
            light.transform.SetParent(studio.transform, false); light.transform.localPosition = position;
            light.type = type; light.color = color; light.intensity = intensity; light.range = 8f;
            light.cullingMask = unchecked((int)0x80000000); light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Checks activeSelf from the node up to, but not including, root. The result therefore
        /// ignores the studio being inactive when Ensure runs, which activeInHierarchy would not.
        /// </summary>
        static bool LocallyActive(Transform node, Transform root)
        {
            for (; node && node != root; node = node.parent) if (!node.gameObject.activeSelf) return false;
            return true;
        }
        /// <summary>
        /// Maps NaN or infinity to the fallback and clamps everything else, so -0.3 becomes 0 and 2
        /// becomes 1.
        /// </summary>
        static float Finite01(float value, float fallback) =>
            float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp01(value);
        static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                                             !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                                             !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        /// <summary>
        /// Moves the 8 corners of each mesh's bounds into hero-local space. The bits of i pick the
        /// sign on each axis, so i = 5 (binary 101) gives (+x, -y, +z).
        /// </summary>
        static Bounds CaptureLocalBounds(Transform hero, Renderer[] renderers)
        {
            Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
            Matrix4x4 w2l = hero.worldToLocalMatrix; bool any = false;
            foreach (Renderer renderer in renderers)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                // Renderers without a mesh are skipped. If every renderer is skipped, any stays
                // false and the method throws.
                if (!filter || !filter.sharedMesh) continue;
                Bounds b = filter.sharedMesh.bounds; Matrix4x4 m = w2l * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    p = m.MultiplyPoint3x4(p); if (!Finite(p)) throw new InvalidOperationException("VIP aura original hero has non-finite mesh bounds.");
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p); any = true;
                }
            }
            // Bounds takes a size as its second argument, so the full span max - min is correct
            // here. Spans of 0.0001 or less are rejected so the later radius and rectangle math
            // has a real size.
            Vector3 extents = max - min;
            if (!any || !Finite(min) || !Finite(max) || !Finite(extents) ||
                extents.x <= .0001f || extents.y <= .0001f || extents.z <= .0001f)
                throw new InvalidOperationException("VIP aura original hero has no finite nonzero body bounds.");
            return new Bounds((min + max) * .5f, extents);
        }
        /// <summary>
        /// Joins, for each renderer, its name, its mesh id (or 0 when absent) and, for each
        /// non-null material, its id, its base or main colour to six decimals and its base or main
        /// texture id. The string changes when any of these change.
        /// </summary>
        static string Fingerprint(Renderer[] renderers)
        {
            var text = new StringBuilder();
            foreach (Renderer renderer in renderers)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                text.Append(renderer.name).Append(':')
                    .Append(filter && filter.sharedMesh ? filter.sharedMesh.GetEntityId().ToString() : "0");
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (!material) continue;
                    text.Append('/').Append(material.GetEntityId().ToString());
                    if (material.HasProperty("_BaseColor")) text.Append(material.GetColor("_BaseColor").ToString("F6"));
                    else if (material.HasProperty("_Color")) text.Append(material.GetColor("_Color").ToString("F6"));
                    Texture t = material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") :
                               (material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null);
                    if (t) text.Append('@').Append(t.GetEntityId().ToString());
                }
                text.Append(';');
            }
            return text.ToString();
        }

        void LateUpdate()
        {
            if (disposed || failed) return; float t = Time.unscaledTime;
            // While hidden, the studio is turned off. Once 1.7 seconds have passed since the last
            // Request, every target is released. Updating lastRealTime keeps hidden time out of
            // the next dt.
            if (t > visibleUntil) { if (studio) studio.SetActive(false); if (t > visibleUntil + 1.5f) ReleaseTargets(); lastRealTime = t; return; }
            try
            {
                Ensure();
                Vector4 current = VipAuraTuning18.Signature;
                float currentRadius = VipAuraTuning18.RadiusScale;
                // Comparing the tuning each frame also catches changes made while the studio was
                // already built.
                if (current != tuning18 || !Mathf.Approximately(currentRadius, radiusTuning18))
                {
                    ReleaseTargets();
                    tuning18 = current; radiusTuning18 = currentRadius; nextRender = 0f;
                }
                // Thumbnails take priority, one per LateUpdate, with gold 0, 0.25 and 1 and fixed
                // combo, flow and pose time, so they do not depend on the animation. The showcase
                // starts only after all three exist.
                if (nextThumbnail < 3)
                {
                    float thumbnailGold = nextThumbnail == 0 ? 0f : (nextThumbnail == 1 ? .25f : 1f);
                    RenderFrame(ThumbWidth, ThumbHeight, thumbnailGold, .8164966f, 2.3f, 0f);
                    // Rendering at 192x256 reallocates the scratch targets, so frame is copied
                    // into a target of its own before the next resize.
                    RenderTexture thumbnail = MakeTarget("VIP aura03 cached progression " + nextThumbnail, ThumbWidth, ThumbHeight, 0, false);
                    Blit(frame, thumbnail, null);
                    thumbnails[nextThumbnail++] = thumbnail;
                    showcaseReady = false;
                    return;
                }
                // Only visible, animated requests render, at most once per frame interval.
                if (t > animatedUntil || t < nextRender) return;
                // dt is clamped to the range 0 to 0.1 seconds, so a stall cannot make the combo or
                // flow jump.
                float dt = Mathf.Min(.1f, Mathf.Max(0f, t - lastRealTime)); lastRealTime = t;
                float target = Finite01(ComboPower, .8164966f);
                // Exponential easing that rises faster (rate 8) than it falls (rate 5). With dt
                // 0.1, target 1 and smoothCombo 0, the result is 1 - e^-0.8 ≈ 0.55.
                smoothCombo += (target - smoothCombo) * (1f - Mathf.Exp(-dt * (target > smoothCombo ? 8f : 5f)));
                // Flow advances at 0.85 units per second at target 0 and at 1.8 at target 1.
                flowTime += dt * (0.85f + target * 0.95f);
                RenderFrame(requestedWidth, requestedHeight, gold, smoothCombo, flowTime, t);
                showcaseReady = true;
                // FramesPerSecond is clamped to 15..60, so the default 30 schedules the next
                // render 1/30 of a second later.
                nextRender = t + 1f / Mathf.Clamp(FramesPerSecond, 15, 60);
            }
            catch (Exception e)
            {
                // The failure is permanent: the message is kept in Failure and all targets are
                // freed.
                failed = true; Failure = e.Message; showcaseReady = false;
                if (studio) studio.SetActive(false);
                ReleaseTargets(); Debug.LogWarning("VIP aura03 studio unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Only beauty's size is compared, because all four scratch targets are always reallocated
        /// together. ReleaseScratch also clears showcaseReady.
        /// </summary>
        void EnsureTargets(int width, int height)
        {
            if (beauty && beauty.width == width && beauty.height == height) return;
            ReleaseScratch();
            beauty = MakeTarget("VIP aura03 original hero and flames", width, height, 24, false);
            // bodyMask's 24-bit depth buffer is reused as the depth attachment for the coverage
            // draw.
            bodyMask = MakeTarget("VIP aura03 dedicated RGB body mask", width, height, 24, true);
            coverage = MakeTarget("VIP aura03 dedicated RGB coverage", width, height, 0, true);
            frame = MakeTarget("VIP aura03 composited UI", width, height, 0, false);
        }

        static RenderTexture MakeTarget(string name, int width, int height, int depth, bool linear)
        {
            // ARGB32 with linear read/write for the mask and coverage data, and the default
            // (colour-space-dependent) mode for the colour images.
            var target = new RenderTexture(width, height, depth, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.Default)
            { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
              useMipMap = false, autoGenerateMips = false, antiAliasing = 1, hideFlags = HideFlags.HideAndDontSave };
            // A target that fails Create is destroyed before the throw, so it is never returned
            // half-made.
            if (!target.Create()) { DestroyOwned(target); throw new InvalidOperationException("VIP aura render target allocation failed."); }
            return target;
        }

        /// <summary>
        /// Saves the global render state, isolates the studio lighting, renders the beauty, mask
        /// and coverage passes, composites into frame, and restores everything in finally even when
        /// a step throws.
        /// </summary>
        void RenderFrame(int width, int height, float goldMix, float combo, float flow, float poseTime)
        {
            EnsureTargets(width, height);
            AmbientMode oldAmbientMode = RenderSettings.ambientMode;
            Color oldAmbient = RenderSettings.ambientLight;
            SphericalHarmonicsL2 oldProbe = RenderSettings.ambientProbe;
            Light oldSun = RenderSettings.sun;
            bool oldFog = RenderSettings.fog, olds = GL.sRGBWrite;
            RenderTexture oldTarget = RenderTexture.active;
            // The lists are cleared first, so finally restores only the lights this call changed.
            excludedLights.Clear(); excludedMasks.Clear();
            studio.SetActive(true);
            model.Root.gameObject.SetActive(true);
            try
            {
                // The scene-wide light search runs at most once per second, and the cached array
                // is used in between.
                if (sceneLights == null || Time.unscaledTime >= nextScan)
                {
                    sceneLights = FindObjectsByType<Light>(FindObjectsSortMode.None); nextScan = Time.unscaledTime + 1f;
                }
                // Other directional lights that include the studio layer lose that bit for this
                // render, so only the studio lights shade the hero. Their original masks are saved
                // for restoring.
                foreach (Light light in sceneLights)
                    if (light && light != key && light != rim && light != fill && light.type == LightType.Directional && (light.cullingMask & unchecked((int)0x80000000)) != 0)
                    { excludedLights.Add(light); excludedMasks.Add(light.cullingMask); light.cullingMask &= ~unchecked((int)0x80000000); }
                RenderSettings.sun = key; RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(.35f, .37f, .46f);
                // A flat ambient colour plus a probe built from the same colour gives matching
                // ambient light in both lighting paths.
                var probe = new SphericalHarmonicsL2(); probe.AddAmbientLight(RenderSettings.ambientLight); RenderSettings.ambientProbe = probe;
                model.Tick(poseTime);
                model.Hero.localPosition = Vector3.zero; model.Hero.localRotation = Quaternion.Euler(0f, DefaultYaw, 0f);
                float aspect = (float)width / height;
                // Orthographic half-height is at least 1.64 and grows for narrow aspects below
                // about 0.646. At 384x576 (aspect 0.667), 1.06 / 0.667 = 1.59, so 1.64 is used; at
                // aspect 0.5 it is 2.12.
                camera03.aspect = aspect; camera03.orthographicSize = Mathf.Max(1.64f, 1.06f / aspect);
                camera03.transform.rotation = Quaternion.Euler(11f, 0f, 0f);
                // The camera is tilted 11 degrees down and placed 9 units back along its forward
                // axis from a point 1.3 units above the studio origin.
                camera03.transform.position = studio.transform.position + new Vector3(0f, 1.30f, 0f) - camera03.transform.forward * 9f;
                camera03.targetTexture = beauty;
                // Both materials get the same state, so the coverage pass matches the flames drawn
                // in the beauty pass.
                Vector4 state = new Vector4(VipAuraTuning18.Flame(combo), combo, goldMix, flow);
                flame.SetVector("_AuraState", state); coverageMaterial.SetVector("_AuraState", state);
                // Orthographic billboard density is view-angle independent; use the exact
                // capture axis so pixel-perfect coverage cannot diffuse outside the mask.
                Vector3 toCamera = camera03.transform.position - effect.transform.position;
                Vector4 viewOverride = new Vector4(toCamera.x, toCamera.y, toCamera.z, 1f);
                flame.SetVector("_ViewOverride", viewOverride); coverageMaterial.SetVector("_ViewOverride", viewOverride);
                camera03.Render(); RenderCount++;
                // The GPU projection for rendering into a texture is built the same way as the
                // camera's, so the mask and coverage pixels line up with beauty.
                Matrix4x4 vp = GL.GetGPUProjectionMatrix(camera03.projectionMatrix, true) * camera03.worldToCameraMatrix;
                maskMaterial.SetMatrix("_PreviewVP", vp); coverageMaterial.SetMatrix("_PreviewVP", vp);
                commands.Clear();
                commands.SetRenderTarget(bodyMask);
                commands.ClearRenderTarget(true, true, Color.clear);
                foreach (Renderer renderer in heroRenderers)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    // Every submesh is drawn with pass 0 of the mask material, so multi-material
                    // meshes are fully covered.
                    if (filter && filter.sharedMesh) for (int s = 0; s < filter.sharedMesh.subMeshCount; s++) commands.DrawRenderer(renderer, maskMaterial, s, 0);
                }
                // Coverage starts as a copy of the mask. The aura is then drawn into it using
                // bodyMask's depth buffer as the depth attachment.
                commands.Blit(bodyMask, coverage); commands.SetRenderTarget(coverage, bodyMask);
                commands.DrawRenderer(auraRenderer, coverageMaterial);
                // sRGB writes are off while the buffer runs, so the linear data targets receive
                // raw values. finally restores the flag.
                GL.sRGBWrite = false;
                Graphics.ExecuteCommandBuffer(commands);
                MaskRenderCount++;
                compositeMaterial.SetTexture("_BodyMask", bodyMask); compositeMaterial.SetTexture("_Coverage", coverage);
                float sil = Finite01(SilhouetteStrength, 1f);
                // Body height in pixels is the bounds height times the hero's world y scale,
                // divided by the view height, times the pixel height. For example, 1.8 / 3.28 x
                // 576 ≈ 316 pixels is passed to Radius.
                float radius = VipAuraTuning18.Radius((localBodyBounds.size.y * Mathf.Abs(model.Hero.lossyScale.y)) / (camera03.orthographicSize * 2f) * height, combo);
                Vector2 minB = Vector2.one * float.PositiveInfinity, maxB = Vector2.one * float.NegativeInfinity;
                // Projects the 8 body-bounds corners into viewport space to get the hero's screen
                // rectangle.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = localBodyBounds.center + Vector3.Scale(localBodyBounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 world = model.Hero.TransformPoint(local);
                    Vector2 viewport = camera03.WorldToViewportPoint(world); minB = Vector2.Min(minB, viewport); maxB = Vector2.Max(maxB, viewport);
                }
                // Pads the rectangle by radius plus 3 pixels, converted to a viewport fraction per
                // axis. A radius of 20 at width 384 gives 23 / 384 ≈ 0.06.
                Vector2 halo = new Vector2((radius + 3f) / width, (radius + 3f) / height);
                minB -= halo; maxB += halo;
                compositeMaterial.SetVector("_HaloBodyRect", new Vector4(minB.x, minB.y, maxB.x, maxB.y));
                compositeMaterial.SetVector("_HaloState", new Vector4(radius, combo, sil, goldMix));
                compositeMaterial.SetFloat("_HaloTime", flow);
                compositeMaterial.SetFloat("_HaloGain18", VipAuraTuning18.Halo(combo));
                Blit(beauty, frame, compositeMaterial);
            }
            finally
            {
                commands?.Clear();
                RenderSettings.ambientMode = oldAmbientMode; RenderSettings.ambientLight = oldAmbient;
                RenderSettings.ambientProbe = oldProbe; RenderSettings.sun = oldSun; RenderSettings.fog = oldFog;
                RenderTexture.active = oldTarget; GL.sRGBWrite = olds;
                // Restores each saved mask. Lights destroyed in the meantime are skipped by the
                // null check.
                for (int i = 0; i < excludedLights.Count; i++) if (excludedLights[i]) excludedLights[i].cullingMask = excludedMasks[i];
                model.Root.gameObject.SetActive(false); studio.SetActive(false);
            }
        }

        static void Blit(Texture source, RenderTexture destination, Material material)
        {
            bool oldWrite = GL.sRGBWrite; RenderTexture old = RenderTexture.active;
            try
            {
                // sRGB conversion on write is used only in linear colour space and only for sRGB
                // destinations, such as frame and the thumbnails.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && destination.sRGB;
                if (material) Graphics.Blit(source, destination, material, 0);
                else Graphics.Blit(source, destination);
            }
            finally { RenderTexture.active = old; GL.sRGBWrite = oldWrite; }
        }

        private void ReleaseScratch()
        {
            // The camera's target is detached before the textures it may reference are released.
            if (camera03) camera03.targetTexture = null;
            Release(beauty); Release(bodyMask); Release(coverage); Release(frame); beauty = bodyMask = coverage = frame = null; showcaseReady = false;
        }

        void ReleaseTargets()
        {
            ReleaseScratch();
            for (int i = 0; i < thumbnails.Length; i++) { Release(thumbnails[i]); thumbnails[i] = null; }
            // Resetting the count makes LateUpdate render all three thumbnails again before any
            // showcase frame.
            nextThumbnail = 0;
        }
        static void Release(RenderTexture target)
        { if (!target) return; target.Release(); DestroyOwned(target); }
        static void DestroyOwned(UnityEngine.Object value)
        {
            if (!value) return;
            // Destroy is deferred during play; edit mode requires DestroyImmediate.
            if (Application.isPlaying) Destroy(value);
            else DestroyImmediate(value);
        }
        void OnDisable()
        { visibleUntil = animatedUntil = -5f; if (studio) studio.SetActive(false); ReleaseTargets(); }
        void OnDestroy()
        {
            // The disposed flag makes a second call a no-op. Destroying the studio also removes
            // its child camera, lights and effect object.
            if (disposed) return; disposed = true;
            ReleaseTargets(); commands?.Release(); commands = null;
            model?.Dispose(); model = null;
            DestroyOwned(mesh); DestroyOwned(noise);
            DestroyOwned(flame); DestroyOwned(coverageMaterial); DestroyOwned(maskMaterial); DestroyOwned(compositeMaterial);
            DestroyOwned(studio); studio = effect = null; camera03 = null; heroRenderers = null; sceneLights = null; excludedLights.Clear(); excludedMasks.Clear();
        }
    }
}
