using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    // A render-to-texture model of the player as they are RIGHT NOW -- head to toe,
    // their real equipped gear, their stance.
    //
    // How it renders: the character is copied into a PRIVATE studio parked far away
    // under a private camera that draws only the studio, and Inventory shows the result
    // as an Image whose texture is the render target.
    [DefaultExecutionOrder(210)]
    public sealed class InventoryHeroStage : MonoBehaviour
    {
        const int Layer = 31;
        readonly List<Light> own = new List<Light>();
        readonly List<Light> muted = new List<Light>();
        readonly List<Light> suns = new List<Light>();
        readonly List<int> mutedMasks = new List<int>();
        readonly Dictionary<Transform, Transform> copied = new Dictionary<Transform, Transform>(256);
        // Spin. RestYaw is the presentation yaw the model returns to.
        const float RestYaw = 200f;
        float yaw = RestYaw;
        // The last explicit turn. After a few still seconds the model eases
        // back to the normal presentation yaw, so every open looks the same.
        float lastDrag = -99f;
        Player owner;
        Transform source, proxy;
        Transform head, torso, armL, armR;
        Transform seasonAura;
        Vector3 torsoRest;
        Quaternion armLRest, armRRest;
        GameObject studio;
        Camera cam;
        Light key;
        Vector2Int want = new Vector2Int(400, 560);
        Material shadowMat;
        Texture2D shadowTex;
        HeroPreviewFraming framing;
        HeroPreviewIdle presentationIdle;

        public RenderTexture Target { get; private set; }
        public Camera Camera { get { return cam; } }
        public Transform Proxy { get { return proxy; } }
        // The contract a card polls before revealing the texture: it is the right render
        // of the right player.
        public bool Ready
        {
            // Becomes false as soon as owner.visual is swapped, and stays false until a rebuild
            // from the new visual has rendered at least once.
            get { return Target && proxy && source && owner && source == owner.visual && RenderCount > 0; }
        }
        // The renderer hides itself with HideFlags.HideAndDontSave, so scene metadata
        // cannot see this private pass; these two direct facts can be read instead.
        public int RenderCount { get; private set; }
        public Vector2 FeetViewport { get; private set; }
        public int PresentationMeshCount
        {
            get { return presentationIdle != null ? presentationIdle.FlexedMeshCount : 0; }
        }

        // Request a render of the bearer at `pixels`. The stage renders at the size of
        // the latest request, scaled down to a height budget.
        public Texture Request(Player p, Vector2 pixels)
        {
            owner = p;
            // A Request always ends a Hold, so the next LateUpdate resizes and renders again.
            held = false;
            visibleUntil = Time.unscaledTime + 0.25f;
            const float MobileBudget = 480f;
            const float DesktopBudget = 720f;
            float budget = TouchControls.Active ? MobileBudget : DesktopBudget;
            // Only scales down, never up. Example: on desktop with pixels (700, 1000), scale =
            // 720/1000 = 0.72, giving want = (504, 720). Max(1, y) guards against a zero or
            // negative height.
            float scale = Mathf.Min(1f, budget / Mathf.Max(1f, pixels.y));
            // The result is then clamped to 96..900 wide and 128..900 high, whatever the budget
            // gives.
            want = new Vector2Int(Mathf.Clamp(Mathf.RoundToInt(pixels.x * scale), 96, 900),
                                   Mathf.Clamp(Mathf.RoundToInt(pixels.y * scale), 128, 900));
            return Target;
        }

        // Keep the currently valid model alive without requesting a new size or
        // target, so the last rendered frame and its target size are kept.
        public void Hold(Player p)
        {
            owner = p;
            visibleUntil = Time.unscaledTime + 0.25f;
            held = true;
        }

        // Spin the model by a drag in panel pixels.
        public void Drag(float dx) { spin = dx * 0.9f; yaw += dx * 0.9f; lastDrag = Time.unscaledTime; }
        float spin;
        // Last Request or Hold. An open inventory calls once per frame; a closed one calls
        // nothing, and the stage then deactivates the studio.
        float visibleUntil = -99f;
        float nextRender;

        // While held, the studio stays active but nothing is rebuilt, resized or rendered.
        bool held;
        Transform Copy(Transform src, Transform parent)
        {
            var go = new GameObject(src.name) { layer = Layer };
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            // Keyed by the source transform. Rebuild maps rig bones to their copies through this.
            copied[src] = t;
            var mf = src.GetComponent<MeshFilter>();
            var r = src.GetComponent<MeshRenderer>();
            // Only visible, enabled mesh renderers get geometry. Every other node is still copied
            // as a bare transform, so rig bones keep a counterpart to look up.
            if (mf && mf.sharedMesh && r && r.enabled && !r.forceRenderingOff)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var nr = go.AddComponent<MeshRenderer>();
                nr.sharedMaterials = r.sharedMaterials;   // SAME materials: the equipped gear
                var mpb = new MaterialPropertyBlock();    // and its tint
                r.GetPropertyBlock(mpb);
                nr.SetPropertyBlock(mpb);
                // Shadows and probes are off because the studio supplies its own lights and
                // ambient.
                nr.shadowCastingMode = ShadowCastingMode.Off;
                nr.receiveShadows = false;
                nr.lightProbeUsage = LightProbeUsage.Off;
                nr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            // Inactive children, such as unequipped gear, are skipped along with their whole
            // subtree.
            foreach (Transform c in src) if (c.gameObject.activeSelf) Copy(c, t);
            return t;
        }

        void EnsureStudio()
        {
            if (studio) return;
            studio = new GameObject("Inventory hero studio") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            // Placed far from any scene content. The culling masks still do the actual isolation.
            studio.transform.position = new Vector3(9000f, -5000f, 0f);   // far from every scene
            var go = new GameObject("Inventory hero camera") { layer = Layer };
            go.transform.SetParent(studio.transform, false);
            cam = go.AddComponent<Camera>();
            // A disabled camera never renders on its own; only Render() draws it.
            cam.enabled = false;               // rendered by hand
            cam.orthographic = true;
            cam.nearClipPlane = 0.1f; cam.farClipPlane = 20f;
            cam.cullingMask = 1 << Layer;       // studio ONLY
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Zero alpha leaves everything outside the model transparent over the panel.
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);   // alpha reveals the player panel
            cam.allowMSAA = cam.useOcclusionCulling = cam.allowHDR = false;
            var u = cam.GetUniversalAdditionalCameraData();
            u.renderShadows = u.requiresColorTexture = u.requiresDepthTexture = u.renderPostProcessing = false;
            u.antialiasing = AntialiasingMode.None;   // an inventory portrait needs no post AA
            u.requiresDepthTexture = true;
            ItemAuraWorld17.AllowCamera(cam, true);

            // A dedicated light so the model reads the same under ANY scene's lighting.
            var kg = new GameObject("Inventory key") { layer = Layer };
            kg.transform.SetParent(studio.transform, false);
            kg.transform.localRotation = Quaternion.LookRotation(new Vector3(0.5f, -0.6f, 1f));
            key = kg.AddComponent<Light>();
            key.type = LightType.Directional;
            key.color = new Color(1f, 0.9f, 0.76f);
            key.intensity = 1.55f;
            key.cullingMask = 1 << Layer;      // studio only, like everything else in it
            key.shadows = LightShadows.None;
            // Listed in own so the sun scan never treats it as a scene light.
            own.Add(key);                      // so it is never counted as a scene sun
            // Two coloured point fills.
            AddLight(new Vector3( 2.2f, 2.8f, -2.4f), new Color(0.62f, 0.74f, 1f), 3.2f);
            AddLight(new Vector3(-1.1f, 3f, 2.2f), new Color(0.72f, 0.48f, 1f), 5f);
        }
        void AddLight(Vector3 pos, Color c, float intensity)
        {
            var g = new GameObject("Inventory light") { layer = Layer };
            g.transform.SetParent(studio.transform, false);
            g.transform.localPosition = pos;
            var l = g.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.intensity = intensity; l.range = 9f;
            l.cullingMask = 1 << Layer;
            l.shadows = LightShadows.None;
            own.Add(l);
        }

        // Rebuild the proxy from whatever the player NOW wears. Same meshes, same
        // materials, so the portrait shows the real gear.
        void Rebuild()
        {
            EnsureStudio();
            presentationIdle?.Dispose();
            presentationIdle = null;
            // Destroy is deferred to the end of the frame. Deactivating first keeps the old proxy
            // out of a render later this frame.
            if (proxy) { proxy.gameObject.SetActive(false); Destroy(proxy.gameObject); }
            // The map must only hold the new copy's transforms, because every bone lookup below
            // goes through it.
            copied.Clear();
            source = owner.visual;
            proxy = Copy(owner.visual, studio.transform);
            proxy.localPosition = Vector3.zero;   // the ROOT is identity; the rest pose is
            proxy.localRotation = Quaternion.Euler(0f, yaw, 0f);   // its hips' localPosition
            head = torso = armL = armR = null;
            seasonAura = null;
            var rig = owner.rig;
            if (rig)
            {
                if (copied.TryGetValue(rig.transform, out Transform r))
                {
                    // The copied rig root is reset so the framing measures from the proxy's
                    // identity root.
                    r.localPosition = Vector3.zero; r.localRotation = Quaternion.identity; r.localScale = Vector3.one;
                }
                if (rig.hips && copied.TryGetValue(rig.hips, out Transform hips))
                {
                    // Neutral pelvic height, not the live render pose, so the framing
                    // measures the rest pose rather than whichever walk/combat sample was active.
                    hips.localRotation = Quaternion.identity;
                    // Hip x is zeroed and only z is kept from the live pose, so side sway never
                    // shifts the framing.
                    var p = hips.localPosition; hips.localPosition = new Vector3(0f, rig.RestHipY, p.z);
                }
                if (rig.legL && copied.TryGetValue(rig.legL, out Transform ll))
                { ll.localRotation = Quaternion.Euler(0, 0, 2f); ll.localPosition = rig.LegRest(true); }
                if (rig.legR && copied.TryGetValue(rig.legR, out Transform lr))
                { lr.localRotation = Quaternion.Euler(0, 0, -2f); lr.localPosition = rig.LegRest(false); }
                if (rig.head) copied.TryGetValue(rig.head, out head);
                if (rig.torso) copied.TryGetValue(rig.torso, out torso);
                // Start from the rest pose, not wherever an attack left the skeleton.
                // The breath below rides on these.
                if (head) head.localRotation = Quaternion.identity;
                // torsoRest is captured after the reset, because the breath offsets from it every
                // frame.
                if (torso) { torso.localRotation = Quaternion.identity; torsoRest = torso.localPosition; }
                if (rig.armL && copied.TryGetValue(rig.armL, out armL))
                { armL.localRotation = Quaternion.Euler(0, 0, -9f); armLRest = armL.localRotation; }
                if (rig.armR && copied.TryGetValue(rig.armR, out armR))
                {
                    // The Taoist's right arm rests twice as far out, at 18° rather than 9°.
                    armR.localRotation = Quaternion.Euler(0, 0, owner.cls == PlayerClass.Taoist ? 18f : 9f);
                    armRRest = armR.localRotation;
                }
                if (rig.cape && copied.TryGetValue(rig.cape, out Transform cp))
                    cp.localRotation = Quaternion.identity;    // not the pose it was left in
                Transform seasonAuraRoot = rig.transform.Find("Eclipse set aura");
                if (seasonAuraRoot) copied.TryGetValue(seasonAuraRoot, out seasonAura);
            }
            // The Soulreaper gets its own presentation pose.
            Transform captionAnchor = null;
            if (rig && rig.hips) copied.TryGetValue(rig.hips, out captionAnchor);
            PlayerClass cls = owner.cls;
            if (cls == PlayerClass.Soulreaper)
                HeroPreviewFraming.PoseReaper(proxy);
            presentationIdle = new HeroPreviewIdle(proxy);

            string permanentPresentationAura = owner.Has(Power.CinderwingMantle) ? "Cinderwing feathers" : null;
            framing = rig
                ? HeroPreviewFraming.Body(proxy, captionAnchor, rig.RestHipY, permanentPresentationAura)
                : HeroPreviewFraming.Capture(proxy, captionAnchor);
            ItemAuraWorld17.CopyPreview18(rig, proxy, copied);

            // Contact shadow. A soft dark disc under the feet, so the model does not
            // read as floating.
            AddShadow();
            // Zero forces a render on the next LateUpdate, instead of waiting for the throttle.
            nextRender = 0f;
        }

        void AddShadow()
        {
            if (!shadowMat)
            {
                // Our own texture and material, with an explicit blend and ZWrite state.
                shadowTex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Inventory hero shadow", wrapMode = TextureWrapMode.Clamp };
                var px = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // u and v run from -1 to 1 across the texture. Alpha falls off with
                        // distance: 0.75 at the centre, about 0.25 at half radius, and 0 at the
                        // rim and in the corners.
                        float u = (x - 31.5f) / 31.5f, v = (y - 31.5f) / 31.5f;
                        float d = new Vector2(u, v).magnitude;
                        float a = Mathf.Pow(Mathf.Clamp01(1f - d), 1.6f) * 0.75f;
                        px[y * 64 + x] = new Color(0.010f, 0.012f, 0.030f, a);
                    }
                shadowTex.SetPixels(px);
                // No mipmaps, and the pixel copy is dropped from memory after upload.
                shadowTex.Apply(false, true);   // no mipmaps; not readable afterwards
                // PLAIN alpha blend without depth write: it can only darken.
                shadowMat = new Material(Shader.Find("Universal Render Pipeline/Unlit"))
                { name = "Inventory hero shadow", hideFlags = HideFlags.HideAndDontSave };
                shadowMat.SetTexture("_BaseMap", shadowTex);
                shadowMat.SetColor("_BaseColor", Color.white);
                shadowMat.SetFloat("_Surface", 1f); shadowMat.SetFloat("_Blend", 0f);
                shadowMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                shadowMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                shadowMat.SetFloat("_ZWrite", 0f);
                shadowMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // Transparent queue, so the disc draws after the opaque model.
                shadowMat.renderQueue = 3000;
            }
            var q = Art.Quad("Contact shadow");
            q.layer = Layer;
            q.transform.SetParent(proxy, false);
            var feet = presentationIdle != null ? proxy.InverseTransformPoint(presentationIdle.FeetWorld) : Vector3.zero;
            // Lifted 1 cm above the feet point, so the disc does not sit exactly in the sole
            // plane.
            q.transform.localPosition = feet + Vector3.up * 0.010f;
            q.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Non-uniform scale stretches the disc into an ellipse wider than it is deep.
            q.transform.localScale = new Vector3(1.50f, 1.05f, 1f);
            q.GetComponent<MeshRenderer>().sharedMaterial = shadowMat;
        }

        /// <summary>
        /// Framing is reapplied before every render, because yaw changes what the camera must fit.
        /// FeetViewport is refreshed from the same pose.
        /// </summary>
        void Frame() { if (framing != null) framing.Apply(cam, Target, studio.transform.position,
            Quaternion.Euler(0f, yaw, 0f), 9f, 0f, 0.065f, 0.04f, 0.04f); if (cam && presentationIdle != null) FeetViewport = cam.WorldToViewportPoint(presentationIdle.FeetWorld); }

        void LateUpdate()
        {
            // Each Request or Hold keeps the stage open for 0.25 s of unscaled time. When the
            // calls stop, the studio is switched off within that window.
            bool opened = owner && owner.visual && Time.unscaledTime <= visibleUntil;
            if (!opened)
            {
                if (studio && studio.activeSelf) studio.SetActive(false);
                return;
            }
            EnsureStudio();
            if (!studio.activeSelf)
            {
                studio.SetActive(true);
                suns.Clear();
                // Scene suns are collected once, each time the studio activates. A directional
                // light that appears while the inventory stays open is not muted.
                foreach (Light l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional && !own.Contains(l)) suns.Add(l);
                // Reopening renders immediately rather than showing the last frame from before the
                // close.
                nextRender = 0f;
            }
            // A Hold preserves the last complete frame. It has no new size, source, or
            // model-pose work to do; the next ordinary Request takes the normal path.
            if (held) return;
            if (source != owner.visual || !proxy) Rebuild();
            if (!Target || Target.width != want.x || Target.height != want.y)
            {
                // The camera is detached before the old texture is released, so it never points at
                // a destroyed target.
                if (Target) { cam.targetTexture = null; Target.Release(); Destroy(Target); }
                Target = new RenderTexture(want.x, want.y, 24, RenderTextureFormat.ARGB32)
                { name = "Inventory hero", filterMode = FilterMode.Bilinear,
                  wrapMode = TextureWrapMode.Clamp, useMipMap = false,
                  autoGenerateMips = false, antiAliasing = 1, hideFlags = HideFlags.HideAndDontSave };
                Target.Create();
                // A new target starts empty, so it is filled at once.
                nextRender = 0f;   // show a frame NOW, not when the clock next comes round
            }
            // dt is capped at 0.1 s, so after a hitch the spin decay and the ease-back move by at
            // most one tenth of a second's worth.
            float now = Time.unscaledTime, dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Momentum only applies 0.05 s after the last drag, so it does not add on top of a
            // drag in progress. The decay is frame-rate independent: at 60 fps spin is multiplied
            // by about 0.905 per frame.
            if (now - lastDrag > 0.05f) { yaw += spin; spin *= Mathf.Exp(-6f * dt); }
            if (now - lastDrag > 2.5f)
                // After a still spell, ease back to the rest yaw.
                yaw = Mathf.LerpAngle(yaw, RestYaw, 1f - Mathf.Exp(-2.2f * dt));
            // Render less often when the model is still and nobody is touching it.
            if (now < nextRender) return;
            // "Alive" lasts 1 s longer than the 2.5 s before the ease starts, so the return swing
            // still renders at the faster rate.
            bool alive = now - lastDrag < 3.5f || Mathf.Abs(spin) > 0.02f;
            // Touch devices render at 24 or 12 fps, desktop at 40 or 20, depending on whether the
            // model is alive.
            nextRender = now + (alive ? (TouchControls.Active ? 1f / 24f : 1f / 40f)
                                      : (TouchControls.Active ? 1f / 12f : 1f / 20f));
            // The root yaw is re-applied here each render, including the eased and spun value.
            proxy.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // A living subject, so the portrait isn't a frozen panel: a slow head sway,
            // a breath in the torso and arms swinging about their rest rotation.
            if (head) head.localRotation = Quaternion.Euler(Mathf.Sin(now * 0.6f) * 2f,
                                                            Mathf.Sin(now * 0.37f) * 9f,
                                                            Mathf.Sin(now * 0.5f) * 1.5f);
            if (torso) torso.localPosition = torsoRest + Vector3.up * (Mathf.Sin(now * 1.7f) * 0.014f);
            // Same 1.7 frequency as the torso breath, so the arm swing stays in step with it.
            float a = Mathf.Sin(now * 1.7f) * 1.6f;
            if (armL) armL.localRotation = armLRest * Quaternion.Euler(a, 0f, -a * 0.5f);
            if (armR) armR.localRotation = armRRest * Quaternion.Euler(-a, 0f, a * 0.5f);
            presentationIdle?.Tick(now);
            // The proxy keeps the eclipse set aura animating on its own copy.
            if (seasonAura) SeasonSetAuraArt.Pose(seasonAura, now);
            Frame();
            Render();
        }

        void Render()
        {
            // The studio is lit by ITS OWN sun, and only its own -- the scene suns are
            // muted for the duration of the render, then restored. Ambient is replaced
            // for the render so scene probes cannot tint the portrait.
            var ambientMode = RenderSettings.ambientMode; var ambient = RenderSettings.ambientLight;
            var probe = RenderSettings.ambientProbe; var sun = RenderSettings.sun;
            muted.Clear(); mutedMasks.Clear();
            foreach (Light l in suns)   // cached when the studio activates
                if (l && (l.cullingMask & (1 << Layer)) != 0) { muted.Add(l); mutedMasks.Add(l.cullingMask); l.cullingMask &= ~(1 << Layer); }
            try
            {
                RenderSettings.sun = key;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                // The fill is only the lower bound of black, never another highlight source.
                RenderSettings.ambientLight = new Color(0.36f, 0.38f, 0.50f);
                // The ambient probe is rebuilt from the flat fill colour, so probe lighting
                // matches ambientLight instead of the scene's sky.
                var p = new SphericalHarmonicsL2(); p.AddAmbientLight(RenderSettings.ambientLight);
                RenderSettings.ambientProbe = p;
                cam.Render();
                RenderCount++;
            }
            finally
            {
                RenderSettings.ambientMode = ambientMode; RenderSettings.ambientLight = ambient;
                RenderSettings.ambientProbe = probe; RenderSettings.sun = sun;
                for (int i = 0; i < muted.Count; i++) if (muted[i]) muted[i].cullingMask = mutedMasks[i];
            }
        }

        void OnDestroy()
        {
            presentationIdle?.Dispose();
            presentationIdle = null;
            // The camera is withdrawn from ItemAuraWorld17 before the studio holding it is
            // destroyed.
            if (cam) { ItemAuraWorld17.AllowCamera(cam, false); cam.targetTexture = null; }
            if (Target) { Target.Release(); Destroy(Target); }
            if (studio) Destroy(studio);
            if (shadowMat) Destroy(shadowMat);
            if (shadowTex) Destroy(shadowTex);
        }
    }
}
