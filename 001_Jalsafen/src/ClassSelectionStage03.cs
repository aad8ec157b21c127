/*
 * Renders class hero models into offscreen textures for a class selection menu. A caller must keep
 * calling Request, at least every 0.2 seconds, for the component to stay visible; LateUpdate then
 * builds a hidden studio on first use, draws a 192×192 portrait for each prepared class, and
 * redraws the selected class into Target at most 24 times a second. The studio, its camera and its
 * three lights all use layer 31. During each draw, Render swaps in studio lighting and strips that
 * layer from scene directional lights, then restores them. OnDestroy releases every texture and
 * model.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    // Draws the real hero models of the character create route into menu textures.
    // The studio sits far from the scene and uses its own lights, ambient and no fog.
    // Class portraits are rendered once and cached.
    [DefaultExecutionOrder(215)]
    public sealed class ClassSelectionStage03 : MonoBehaviour
    {
        /// <summary>
        /// Culling masks of int.MinValue set only bit 31, so the studio camera and lights see only
        /// this layer.
        /// </summary>
        const int Layer = 31;
        /// <summary>
        /// Index order here fixes the meaning of every class index: selected, entries and Portrait
        /// all use it.
        /// </summary>
        static readonly PlayerClass[] Classes =
        {
            PlayerClass.Ranger, PlayerClass.Warrior, PlayerClass.Duelist,
            PlayerClass.Taoist, PlayerClass.Soulreaper, PlayerClass.Awakened
        };
        /// <summary>
        /// Base turn of the hero around Y; the user's yaw and the intro spin are added on top of
        /// it.
        /// </summary>
        const float DefaultYaw = 205f;

        /// <summary>
        /// Per-class state; a null slot in entries means the class failed to build and is skipped
        /// when portraits and the selected view are drawn.
        /// </summary>
        sealed class Entry
        {
            public SavedHeroPreviewModel Model;
            /// <summary>
            /// Mesh boxes captured once after posing, each paired with its mesh-to-hero matrix and
            /// a flag for parts under a "head" transform; portrait framing uses only the flagged
            /// ones.
            /// </summary>
            public Part[] Parts;
            public HeroPreviewFraming Framing;
            public HeroPreviewIdle Idle;
            public RenderTexture Portrait;
            public bool PortraitReady;
        }
        struct Part { public Bounds Bounds; public Matrix4x4 RestToHero; public bool Head; }

        /// <summary>
        /// Six slots, one per class in Classes.
        /// </summary>
        readonly Entry[] entries = new Entry[6];
        Light[] sceneLights;
        /// <summary>
        /// Parallel lists: excludedMasks[i] holds the original cullingMask of excludedLights[i] so
        /// Render can restore it.
        /// </summary>
        readonly List<Light> excludedLights = new List<Light>(8);
        readonly List<int> excludedMasks = new List<int>(8);
        Light key, rim, fill;
        GameObject studio;
        /// <summary>
        /// visibleUntil of -1 means hidden until Request is called; enteredAt of -9 keeps the intro
        /// spin from playing unless the selection changes.
        /// </summary>
        float visibleUntil = -1f, enteredAt = -9f, nextRender, nextLightScan;
        float yaw;
        /// <summary>
        /// rendered is -1 while Target holds no finished image of the selected class.
        /// </summary>
        int selected, rendered = -1, width = 512, height = 768;
        bool building, disposed;

        public Camera Camera { get; private set; }
        public RenderTexture Target { get; private set; }
        public Texture Hero => Ready ? Target : null;
        /// <summary>
        /// True only after a draw of the current selection into the current Target; changing class
        /// or size resets rendered, so this turns false until the next LateUpdate draw.
        /// </summary>
        public bool Ready => Target && rendered == selected && entries[selected] != null && entries[selected].Model != null;
        public int Selected => selected;
        public PlayerClass SourceClass => Classes[selected];
        public int RenderCount { get; private set; }
        public int PortraitRenderCount { get; private set; }
        public int PresentationMeshCount => entries[selected]?.Idle == null ? 0 : entries[selected].Idle.FlexedMeshCount;
        public Vector2 FeetViewport { get; private set; }
        public bool Visible => isActiveAndEnabled && !disposed && Time.unscaledTime <= visibleUntil;
        public SavedHeroPreviewModel CurrentModel => entries[selected] == null ? null : entries[selected].Model;
        public Bounds HeroBounds => CurrentModel == null ? default : CurrentModel.RestHeroBounds;

        /// <summary>
        /// Out-of-range indices are clamped rather than rejected; returns null until that class's
        /// portrait has been drawn.
        /// </summary>
        public Texture Portrait(int index)
        {
            index = Mathf.Clamp(index, 0, Classes.Length - 1);
            var entry = entries[index];
            return entry != null && entry.PortraitReady ? entry.Portrait : null;
        }

        /// <summary>
        /// Each call extends visibility by 0.2 seconds, so the caller must repeat it every frame
        /// while the menu is shown.
        /// </summary>
        public void Request(int selected, int width, int height)
        {
            if (disposed) return;
            var wasHidden = Time.unscaledTime > visibleUntil;
            visibleUntil = Time.unscaledTime + 0.2f;
            selected = Mathf.Clamp(selected, 0, Classes.Length - 1);
            if (this.selected != selected)
            {
                // A new selection restarts the yaw, clears Ready, forces an immediate draw and
                // restarts the intro animation.
                this.selected = selected; yaw = 0f;
                rendered = -1; nextRender = 0f;
                enteredAt = Time.unscaledTime;
            }
            // Scales the requested size down, never up, to fit 768×1024, then rounds to multiples
            // of 8. Example: 1920×1080 gives scale min(0.4, 0.948) = 0.4, so 768×432.
            var scale = Mathf.Min(1f, Mathf.Min(768f / Mathf.Max(1, width), 1024f / Mathf.Max(1, height)));
            var requestedWidth = Mathf.Clamp(Mathf.RoundToInt(width * scale / 8f) * 8, 64, 768);
            var requestedHeight = Mathf.Clamp(Mathf.RoundToInt(height * scale / 8f) * 8, 64, 1024);
            // Target itself is rebuilt later in LateUpdate when it no longer matches these values.
            if (this.width != requestedWidth || this.height != requestedHeight)
            {
                this.width = requestedWidth;
                this.height = requestedHeight;
                nextRender = 0f;
            }
            // A reappearance always draws once, then obeys the 24 FPS cap.
            if (wasHidden) { nextRender = 0f; nextLightScan = 0f; }
        }

        public void Rotate(float degrees)
        {
            // Ignored while hidden and for non-finite input, so a NaN never reaches the stored
            // yaw.
            if (!Visible || float.IsNaN(degrees) || float.IsInfinity(degrees)) return;
            // Wraps into [-180, 180): yaw 170 plus 20 gives Repeat(370, 360) = 10, minus 180 =
            // -170.
            yaw = Mathf.Repeat(yaw + degrees + 180f, 360f) - 180f;
        }

        public void ResetView()
        {
            if (!Visible) return;
            yaw = 0f;
            nextRender = 0f;
        }

        /// <summary>
        /// Builds the studio only once; building blocks re-entry while it is underway, and a class
        /// that fails here stays null because studio then exists and this returns early.
        /// </summary>
        void Ensure()
        {
            if (studio || building) return;
            building = true;
            try
            {
                studio = new GameObject("Class selection 03 real-model studio");
                studio.hideFlags = HideFlags.HideAndDontSave;
                studio.layer = Layer;
                // Placed far from the scene, and everything built here stays inactive except
                // during a draw.
                studio.transform.position = new Vector3(-9000f, -5000f, 0f);
                studio.SetActive(false);
                var cameraObject = new GameObject("Class selection 03 camera") { layer = Layer };
                cameraObject.transform.SetParent(studio.transform, false);
                Camera = cameraObject.AddComponent<Camera>();
                Camera.enabled = false;
                Camera.orthographic = true;
                Camera.nearClipPlane = 0.05f; Camera.farClipPlane = 30f;
                // The camera renders by hand through Camera.Render and sees only layer 31.
                Camera.cullingMask = int.MinValue;
                Camera.clearFlags = CameraClearFlags.SolidColor;
                Camera.backgroundColor = Color.clear;
                Camera.allowMSAA = Camera.allowHDR = Camera.useOcclusionCulling = false;
                var additional = Camera.GetUniversalAdditionalCameraData();
                additional.renderShadows = additional.renderPostProcessing = false;
                additional.requiresColorTexture = additional.requiresDepthTexture = false;
                additional.antialiasing = AntialiasingMode.None;

                key = AddLight("Warm ivory key", LightType.Directional, Vector3.zero,
                    new Color(1f, .9f, .77f), 1.45f);
                key.transform.localRotation = Quaternion.LookRotation(new Vector3(.45f, -.65f, 1f));
                rim = AddLight("Violet edge", LightType.Spot, new Vector3(-1.7f, 2.7f, 1.7f),
                    new Color(.66f, .37f, 1f), 4.2f);
                fill = AddLight("Soft cyan fill", LightType.Spot, new Vector3(2.2f, 2.2f, -2.5f),
                    new Color(.55f, .88f, 1f), 2.4f);

                // Build the selected actor first, then the remaining five.
                Build(selected);
                for (int i = 0; i < entries.Length; i++) if (i != selected) Build(i);
            }
            finally
            {
                building = false;
                // Runs even if a build step throws, so the studio is never left active.
                if (studio) studio.SetActive(false);
            }
        }

        Light AddLight(string name, LightType type, Vector3 position, Color color, float intensity)
        {
            var g = new GameObject(name) { layer = Layer };
            g.transform.SetParent(studio.transform, false);
            g.transform.localPosition = position;
            var light = g.AddComponent<Light>();
            light.type = type; light.color = color; light.intensity = intensity;
            light.range = 8f; light.cullingMask = int.MinValue;
            // Menu photography must not create shadow maps.
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Any exception leaves the slot null after disposing whatever was already created, so one
        /// failed class does not stop the others.
        /// </summary>
        void Build(int index)
        {
            try
            {
                var entry = new Entry();
                entries[index] = entry;
                entry.Model = SavedHeroPreviewModel.Build(Classes[index], null, 1, studio.transform, Layer);
                entry.Model.Root.name = "Class 03 / " + Classes[index];
                entry.Model.Hero.localPosition = Vector3.zero;
                // The pose must be set before the matrices and framing below are captured, since
                // they record this rest state.
                entry.Model.Hero.localRotation = Quaternion.Euler(0f, DefaultYaw, 0f);
                if (entry.Model.Pet) entry.Model.Pet.gameObject.SetActive(false);
                if (Classes[index] == PlayerClass.Soulreaper)
                    HeroPreviewFraming.PoseReaper(entry.Model.Hero);
                else if (Classes[index] == PlayerClass.Warrior)
                    PoseWarrior(entry.Model.Hero);
                entry.Idle = new HeroPreviewIdle(entry.Model.Hero);

                var filters = entry.Model.Hero.GetComponentsInChildren<MeshFilter>(true);
                var parts = new List<Part>(filters.Length);
                var worldToHero = entry.Model.Hero.worldToLocalMatrix;
                foreach (var filter in filters)
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    // Skips meshes without geometry, without an enabled renderer, or under an
                    // inactive object below the hero.
                    if (!filter.sharedMesh || !renderer || !renderer.enabled ||
                        !LocallyActive(filter.transform, entry.Model.Hero)) continue;
                    bool head = false;
                    // A mesh counts as head when any transform between it and the hero, itself
                    // included, is named "head".
                    for (var transform = filter.transform; transform && transform != entry.Model.Hero; transform = transform.parent)
                        if (transform.name == "head") head = true;
                    parts.Add(new Part
                    {
                        Bounds = filter.sharedMesh.bounds,
                        RestToHero = worldToHero * filter.transform.localToWorldMatrix,
                        Head = head
                    });
                }
                entry.Parts = parts.ToArray();
                // Framing is captured after posing, while the root is still active.
                entry.Framing = HeroPreviewFraming.Capture(entry.Model.Hero, null);
                entry.Model.Root.gameObject.SetActive(false);
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning("Class selection 03 could not prepare " + Classes[index] + ": " + exception.Message);
                if (entries[index] != null)
                {
                    entries[index].Idle?.Dispose();
                    entries[index].Model?.Dispose();
                }
                entries[index] = null;
            }
        }

        static void PoseWarrior(Transform hero)
        {
            var blade = hero.Find("Rig/hips/torso/armR/weapon");
            if (blade) blade.localRotation = Quaternion.Euler(55f, 35f, 0f);
        }

        /// <summary>
        /// Checks activeSelf only up to root, so the state of root and its parents does not count.
        /// </summary>
        static bool LocallyActive(Transform child, Transform root)
        {
            for (var current = child; current && current != root; current = current.parent)
                if (!current.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// No mipmaps or MSAA and a 24-bit depth buffer; hidden and not saved, so Release or
        /// OnDestroy must free it.
        /// </summary>
        RenderTexture MakeTarget(string name, int w, int h)
        {
            var texture = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            texture.name = name; texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.useMipMap = texture.autoGenerateMips = false;
            texture.antiAliasing = 1; texture.hideFlags = HideFlags.HideAndDontSave;
            texture.Create();
            return texture;
        }

        void LateUpdate()
        {
            // Once Request stops, the next frame deactivates the studio and draws nothing.
            if (!Visible) { if (studio) studio.SetActive(false); return; }
            if (Time.unscaledTime < nextRender) return;
            Ensure();
            if (!studio || !Camera) return;
            // The next draw is allowed 1/24 second later; Request and ResetView set nextRender to
            // 0 to force an earlier one.
            nextRender = Time.unscaledTime + 1f / 24f;
            studio.SetActive(true);
            try
            {
                RefreshLights();
                // Each prepared actor gets a standing 192×192 portrait once; the selected
                // one then draws into the turntable target.
                for (int i = 0; i < entries.Length; i++)
                {
                    var e = entries[i];
                    if (e == null || e.PortraitReady) continue;
                    // Only one actor is active at a time, so each portrait shows only its own
                    // hero.
                    e.Model.Root.gameObject.SetActive(true);
                    e.Model.Hero.localRotation = Quaternion.Euler(0f, DefaultYaw, 0f);
                    e.Portrait = MakeTarget("Class 03 portrait " + Classes[i], 192, 192);
                    Frame(e, e.Portrait, true);
                    Render();
                    // Set even if framing found no head parts, so each portrait is drawn only once
                    // for the life of the component.
                    e.PortraitReady = true; PortraitRenderCount++;
                    e.Model.Root.gameObject.SetActive(false);
                }
                var entry = entries[selected];
                if (entry == null) return;
                if (!Target || Target.width != width || Target.height != height)
                {
                    // The camera is detached before the old target is released.
                    Camera.targetTexture = null;
                    Release(Target);
                    Target = MakeTarget("Class 03 selected real hero", width, height);
                    rendered = -1;
                }
                entry.Model.Root.gameObject.SetActive(true);
                entry.Model.Tick(Time.unscaledTime);
                entry.Idle?.Tick(Time.unscaledTime);
                entry.Model.Hero.localRotation = Quaternion.Euler(0f, DefaultYaw + yaw, 0f);
                entry.Model.Hero.localPosition = Vector3.zero;
                // Intro runs for 0.62 seconds after a selection change. At t = 0.5, eased = 1 −
                // 0.5³ = 0.875, stepped to floor(13.125)/15 = 13/15, adding 312° of spin, while
                // the hop peaks at 0.16 units.
                var t = Mathf.Clamp01((Time.unscaledTime - enteredAt) / 0.62f);
                if (t < 1f)
                {
                    var eased = 1f - Mathf.Pow(1f - t, 3f);
                    // Quantizing to 15 steps makes the spin advance in fixed 24° jumps.
                    var step = Mathf.Floor(eased * 15f) / 15f;
                    entry.Model.Hero.localRotation = Quaternion.Euler(0f, DefaultYaw + yaw + step * 360f, 0f);
                    entry.Model.Hero.localPosition = Vector3.up * (Mathf.Sin(t * Mathf.PI) * .16f);
                }
                Frame(entry, Target, false);
                Render();
                rendered = selected; RenderCount++;
            }
            finally
            {
                // Restores the hidden state even after an exception, so a failed draw leaves no
                // actor active.
                for (int i = 0; i < entries.Length; i++)
                    if (entries[i]?.Model?.Root) entries[i].Model.Root.gameObject.SetActive(false);
                studio.SetActive(false);
            }
        }

        void Frame(Entry entry, RenderTexture target, bool portrait)
        {
            Vector3 minimum, maximum;
            if (!portrait)
            {
                // The turntable view is framed entirely by the captured framing; FeetViewport is
                // updated from the idle helper's feet position with this camera.
                entry.Framing?.Apply(Camera, target, studio.transform.position,
                    entry.Model.Hero.localRotation, 6f, 0.16f, 0.04f, 0.04f, 0.04f);
                if (entry.Idle != null)
                    FeetViewport = Camera.WorldToViewportPoint(entry.Idle.FeetWorld);
                return;
            }
            // Portrait camera pitched down 5 degrees.
            var cameraRotation = Quaternion.Euler(5f, 0f, 0f);
            // Maps hero-local points into studio-relative coordinates seen from the camera's
            // rotation, so the box below is measured along the camera's own axes.
            var studioToRoot = Matrix4x4.Rotate(Quaternion.Inverse(cameraRotation)) *
                Matrix4x4.Translate(-studio.transform.position) *
                entry.Model.Hero.localToWorldMatrix;
            minimum = Vector3.one * float.PositiveInfinity;
            maximum = Vector3.one * float.NegativeInfinity;
            bool any = false;
            foreach (var part in entry.Parts)
            {
                if (!part.Head) continue;
                var matrix = studioToRoot * part.RestToHero;
                Project(part.Bounds, matrix, ref minimum, ref maximum);
                any = true;
            }
            // With no head parts, a fixed box 1.2 wide and 2.3 tall is used instead.
            if (!any) { minimum = new Vector3(-.6f, 0f, -.5f); maximum = new Vector3(.6f, 2.3f, .5f); }
            // Portrait rectangle around the head parts.
            var aspect = (float)target.width / target.height;
            // Adds space below the head for neck and shoulders. Example: head y 1.8 to 2.2 and x
            // ±0.2 give depth clamp(0.192) = 0.24, top 2.26, bottom 1.56, size max(0.364, 0.22)
            // raised to 0.42, centerY 1.84.
            var depth = Mathf.Clamp((maximum.y - minimum.y) * .48f, 0.24f, 0.38f);
            var top = maximum.y + 0.06f;
            var bottom = minimum.y - depth;
            var size = Mathf.Max((top - bottom) * .52f, (maximum.x - minimum.x) * .55f);
            size = Mathf.Max(0.42f, size);
            float centerX = (minimum.x + maximum.x) * .5f;
            // Orthographic size is half the view height, so the frame's upper edge lands exactly
            // on top.
            float centerY = top - size;
            Camera.orthographicSize = size; Camera.aspect = aspect;
            Camera.targetTexture = target;
            var centerZ = (minimum.z + maximum.z) * .5f;
            var cameraPosition = studio.transform.position + cameraRotation *
                new Vector3(centerX, centerY, centerZ);
            Camera.transform.rotation = cameraRotation;
            // Backed 9 units off along the view direction, well inside the 0.05 to 30 clip range.
            Camera.transform.position = cameraPosition - cameraRotation * Vector3.forward * 9f;
        }

        static void Project(Bounds bounds, Matrix4x4 matrix, ref Vector3 minimum, ref Vector3 maximum)
        {
            // Bits 0, 1 and 2 of i pick the sign of x, y and z, visiting all 8 box corners.
            for (int i = 0; i < 8; i++)
            {
                var p = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                p = matrix.MultiplyPoint3x4(p);
                minimum = Vector3.Min(minimum, p);
                maximum = Vector3.Max(maximum, p);
            }
        }

        void RefreshLights()
        {
            // Rescans the scene's lights at most once a second; Request forces a scan when the
            // view reappears.
            if (sceneLights != null && Time.unscaledTime < nextLightScan) return;
            sceneLights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            nextLightScan = Time.unscaledTime + 1f;
        }

        void Render()
        {
            // Global render state is saved here and restored in finally, so the scene is unchanged
            // even if Camera.Render throws.
            var ambientMode = RenderSettings.ambientMode;
            var ambientColor = RenderSettings.ambientLight;
            var ambientProbe = RenderSettings.ambientProbe;
            var sun = RenderSettings.sun;
            var fog = RenderSettings.fog;
            var active = RenderTexture.active;
            excludedLights.Clear(); excludedMasks.Clear();
            try
            {
                if (sceneLights != null)
                    foreach (var light in sceneLights)
                    {
                        if (!light || light == key || light == rim || light == fill) continue;
                        // Only scene directional lights that include bit 31 are changed, and only
                        // for this call.
                        if (light.type == LightType.Directional && (light.cullingMask & int.MinValue) != 0)
                        {
                            excludedLights.Add(light); excludedMasks.Add(light.cullingMask);
                            // int.MaxValue clears bit 31 while keeping every other layer.
                            light.cullingMask &= int.MaxValue;
                        }
                    }
                // Exclusive menu illumination: no scene sun, fog, or scene ambient.
                RenderSettings.sun = key;
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                RenderSettings.ambientLight = new Color(.35f, .37f, .46f);
                // Replace, not add to, the scene's ambient probe.
                var ambient = new SphericalHarmonicsL2();
                ambient.AddAmbientLight(RenderSettings.ambientLight);
                RenderSettings.ambientProbe = ambient;
                Camera.Render();
            }
            finally
            {
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambientColor;
                RenderSettings.ambientProbe = ambientProbe;
                RenderSettings.sun = sun;
                RenderSettings.fog = fog;
                RenderTexture.active = active;
                // Masks go back in the same order, skipping lights destroyed in the meantime.
                for (int i = 0; i < excludedLights.Count; i++) if (excludedLights[i]) excludedLights[i].cullingMask = excludedMasks[i];
            }
        }

        /// <summary>
        /// Hides at once; the next Request makes the view visible again.
        /// </summary>
        void OnDisable() { visibleUntil = -1f; if (studio) studio.SetActive(false); }
        static void Release(RenderTexture texture)
        {
            if (!texture) return;
            texture.Release();
            // Destroy is deferred in play mode; in edit mode DestroyImmediate is used.
            if (Application.isPlaying) Destroy(texture); else DestroyImmediate(texture);
        }
        void OnDestroy()
        {
            // From here on Request returns at once, so nothing can be rebuilt after teardown.
            disposed = true;
            visibleUntil = -1f;
            if (studio) studio.SetActive(false);
            // The camera is detached before Target is released.
            if (Camera) Camera.targetTexture = null;
            Release(Target); Target = null;
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] != null)
                {
                    Release(entries[i].Portrait);
                    entries[i].Idle?.Dispose();
                    entries[i].Model?.Dispose();
                    entries[i] = null;
                }
            }
            if (studio)
            {
                if (Application.isPlaying) Destroy(studio);
                else DestroyImmediate(studio);
            }
            studio = null; Camera = null;
            sceneLights = null; excludedLights.Clear(); excludedMasks.Clear();
        }
    }
}
