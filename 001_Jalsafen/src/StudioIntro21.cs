using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    // Runs early so the ident can take over startup before boot continues.
    [DefaultExecutionOrder(-10000)]
    public sealed class StudioIntro21 : MonoBehaviour
    {
        const string SceneResource = "StudioIntro21/scene";
        const double Watchdog = 7;
        const double CoverWatchdog = 4;
        const float SkipAfter = 0.5f;
        const int MaxObjects = 512;
        const int MaxVertices = 250000;
        const int MaxJsonCharacters = 24000000;
        const int MaxMaterials = 16;
        const int MaxTextureSize = 32;
        public const string EditorPreviewKey = "DrariRa.StudioIntro21.PreviewNextPlay";
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static readonly int BackgroundId = Shader.PropertyToID("_Background");
        static bool started;
        static StudioIntro21 instance;

        public static bool BlocksInput => instance && (instance.running || instance.releaseFence);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { started = false; instance = null; }

        // Existing boot-cover, audio, startup, and production touch-in behavior
        // pass through untouched when the ident is absent, batchmode, or broken.
        public static void Begin(Action next)
        {
            bool shouldPlay = !Application.isBatchMode;
            if (started || !shouldPlay) { next?.Invoke(); return; }
            started = true;
            StudioIntro21 behavior = null;
            try
            {
                var host = new GameObject("DrariRa Studio ident");
                DontDestroyOnLoad(host);
                behavior = host.AddComponent<StudioIntro21>();
                instance = behavior;
                behavior.continueBoot = next;
                behavior.Configure();
            }
            catch (Exception failure)
            {
                Debug.LogWarning("[DrariRa] Studio ident unavailable; continuing startup. " + failure.GetType().Name);
                if (behavior) behavior.Complete();
                else { instance = null; next?.Invoke(); }
            }
        }

        void Configure()
        {
            var text = Resources.Load<TextAsset>(SceneResource);
            if (!text) throw new InvalidOperationException("Studio scene is missing");
            try
            {
                string json = text.text;
                if (json.Length > MaxJsonCharacters) throw new InvalidOperationException("Studio scene exceeds its budget");
                data = JsonUtility.FromJson<SceneData>(json);
            }
            finally { Resources.UnloadAsset(text); }
            Validate(data);

            previousFrameRate = Application.targetFrameRate;
            frameRateOwned = true;
            Application.targetFrameRate = Application.platform == RuntimePlatform.WebGLPlayer ? -1 : 60;
            var shader = Resources.Load<Shader>("StudioIntro21/VertexColor");
            if (!shader || !shader.isSupported) throw new InvalidOperationException("Studio shader is unavailable");
            int layer = UnusedLayer();
            stage = new GameObject("Studio ident stage");
            stage.transform.SetParent(transform, false);
            var background = new Color(data.background[0], data.background[1], data.background[2], 1f);
            material = CreateMaterial(shader, null, null);
            var materials = new Dictionary<string, Material>(StringComparer.Ordinal);
            foreach (var surface in data.materials)
            {
                // Each material's pixel data becomes a small texture sampled by
                // the lit pass together with its metal settings.
                var texture = new Texture2D(surface.width, surface.height, TextureFormat.RGBA32, false, true);
                textures.Add(texture);
                texture.name = surface.key;
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.anisoLevel = 0;
                // Data rows run top-down; Unity textures start at the lower-left.
                var pixels = new Color32[surface.width * surface.height];
                for (int y = 0; y < surface.height; y++)
                    for (int x = 0; x < surface.width; x++)
                    {
                        int s = (y * surface.width + x) * 4;
                        int target = (surface.height - 1 - y) * surface.width + x;
                        pixels[target] = new Color32((byte)surface.pixels[s], (byte)surface.pixels[s + 1], (byte)surface.pixels[s + 2], (byte)surface.pixels[s + 3]);
                    }
                texture.SetPixels32(pixels);
                texture.Apply(false, false);
                materials.Add(surface.key, CreateMaterial(shader, surface, texture));
                surface.pixels = null; // release the staged pixel array
            }
            foreach (var item in data.objects)
            {
                int count = item.vertices.Length / 3;
                var vertices = new Vector3[count]; var colors = new Color[count];
                var normals = new Vector3[count]; var uvs = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    vertices[i] = Vec(item.vertices, i * 3);
                    colors[i] = new Color(item.colors[i * 4], item.colors[i * 4 + 1], item.colors[i * 4 + 2], item.colors[i * 4 + 3]);
                    normals[i] = item.normals != null && item.normals.Length != 0
                        ? Vec(item.normals, i * 3).normalized : Vector3.forward;
                    if (item.uv != null && item.uv.Length != 0) uvs[i] = new Vector2(item.uv[i * 2], item.uv[i * 2 + 1]);
                }
                var mesh = new Mesh { name = "Studio " + item.name };
                meshes.Add(mesh);
                if (count > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = vertices; mesh.colors = colors;
                mesh.normals = normals; mesh.uv = uvs;
                mesh.triangles = item.triangles;
                mesh.RecalculateBounds();
                mesh.UploadMeshData(true);
                var go = new GameObject(item.name ?? "Studio actor"); go.layer = layer; go.transform.SetParent(stage.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = string.IsNullOrEmpty(item.materialKey) ? material : materials[item.materialKey];
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                ApplyPose(go.transform, item.transform, 0);
                if (item.frames != null && item.frames.Length != 0)
                    actors.Add(new Actor { transform = go.transform, frames = item.frames });
                // Keep the animation frames for the actors, but release dense
                // vertex/color/index arrays after Unity owns copies.
                item.vertices = null; item.colors = null; item.normals = null;
                item.uv = null; item.triangles = null; item.transform = null;
            }

            var camObj = new GameObject("Studio ident camera"); camObj.transform.SetParent(transform, false);
            cameraView = camObj.AddComponent<Camera>();
            cameraView.clearFlags = CameraClearFlags.SolidColor; cameraView.backgroundColor = background;
            cameraView.cullingMask = 1 << layer; cameraView.orthographic = true;
            cameraView.nearClipPlane = 0.01f; cameraView.farClipPlane = 200f;
            cameraView.allowHDR = false; cameraView.allowMSAA = true; cameraView.depth = 100;
            cameraOrigin = Vec(data.camera.position, 0);
            cameraView.transform.position = cameraOrigin;
            cameraView.transform.rotation = Quaternion.LookRotation(Vec(data.camera.target, 0) - cameraOrigin, Vector3.up);
            var additional = camObj.AddComponent<UniversalAdditionalCameraData>();
            additional.renderPostProcessing = false; additional.renderShadows = false;
            additional.volumeLayerMask = 0;
            additional.requiresColorOption = CameraOverrideOption.Off;
            additional.requiresDepthOption = CameraOverrideOption.Off;

            // Every production touch affordance is hidden while the ident owns
            // the screen.
            previousHide = TouchControls.HideWorldButtons;
            previousPanel = TouchControls.PanelOpen;
            previousClose = TouchControls.HidePanelClose;
            touchStateOwned = true;
            TouchControls.HideWorldButtons = true;
            TouchControls.PanelOpen = false;
            TouchControls.HidePanelClose = true;
            GameInput.ResetGameplayInput();
            ClearTouchRequests();
            focused = Application.isFocused; paused = false;
            running = releaseFence = true;
            lastClock = Time.realtimeSinceStartupAsDouble;
            FitCamera();
            Evaluate(0f);  // first presented frame is the native-camera first frame

            clip = Resources.Load<AudioClip>("StudioIntro21/sound");
            if (clip)
            {
                listener = camObj.AddComponent<AudioListener>();
                sound = camObj.AddComponent<AudioSource>();
                // Never Play here: playback starts together with the animation.
                sound.playOnAwake = false; sound.loop = false;
                // The volume follows the persisted game volume key.
                sound.spatialBlend = 0f; sound.ignoreListenerVolume = true;
                float savedVolume = 1f;
                try { savedVolume = PlayerPrefs.GetFloat("ps_volume", 1f); } catch { }
                sound.volume = Mathf.Clamp01(savedVolume); sound.clip = clip;
            }
            if (WebCoverVisible()) StartPlayback();
            useGUILayout = false;
        }

        Material CreateMaterial(Shader shader, MaterialData surface, Texture2D texture)
        {
            var material = new Material(shader)
            {
                name = "Studio ident " + (surface == null ? "unlit" : surface.key)
            };
            materials.Add(material);
            material.SetFloat(FadeId, 0f);
            material.SetVector(BackgroundId,
                new Vector4(data.background[0], data.background[1], data.background[2], 1f));
            if (texture) material.SetTexture("_BaseMap", texture);
            material.SetFloat("_Metallic", surface == null ? 0f : surface.metallic);
            material.SetFloat("_Smoothness", surface == null ? 0f : surface.smoothness);
            material.SetFloat("_GoldAlloy", surface != null && surface.alloy == "gold" ? 1f : 0f);
            var lighting = data.lighting;
            SetVector(material, "_KeyDirection", lighting.keyDirection);
            SetVector(material, "_KeyColor", lighting.keyColor);
            SetVector(material, "_FillDirection", lighting.fillDirection);
            SetVector(material, "_FillColor", lighting.fillColor);
            SetVector(material, "_RimDirection", lighting.rimDirection);
            SetVector(material, "_RimColor", lighting.rimColor);
            SetVector(material, "_AmbientSky", lighting.ambientSky);
            SetVector(material, "_AmbientGround", lighting.ambientGround);
            SetVector(material, "_ReflectionGround", lighting.reflectionGround);
            SetVector(material, "_ReflectionShadow", lighting.reflectionShadow);
            SetVector(material, "_ReflectionMiddle", lighting.reflectionMiddle);
            SetVector(material, "_ReflectionSky", lighting.reflectionSky);
            SetVector(material, "_ReflectionKey", lighting.reflectionKey);
            var view = (Vec(data.camera.position, 0) - Vec(data.camera.target, 0)).normalized;
            material.SetVector("_ViewDirection", new Vector4(view.x, view.y, view.z, 0));
            return material;
        }

        static void SetVector(Material target, string property, float[] value)
        {
            target.SetVector(property, new Vector4(value[0], value[1], value[2], 0f));
        }

        void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            double dt = Math.Max(0, now - lastClock); lastClock = now;
            if (quitting) return;
            // Read-and-clear every touch-request variable continuously, even
            // while unfocused or paused.
            ClearTouchRequests();
            if (!focused || paused) return;
            if (running)
            {
                if (!playbackStarted)
                {
                    coverSeconds += dt;
                    if (WebCoverVisible()) { StartPlayback(); return; }
                    // Give up on the ident if the cover never becomes visible.
                    if (coverSeconds >= CoverWatchdog) Complete();
                    return;
                }
                activeSeconds += dt;
                elapsed += (float)dt;
                FitCamera();
                Evaluate(Mathf.Min(elapsed, data.duration));
                if (elapsed >= SkipAfter && SkipPressed()) ending = true;
                if (elapsed >= data.duration) ending = true;
                if (ending && sound) sound.volume = Mathf.MoveTowards(sound.volume, 0f, (float)dt * 8f);
                // One rendered frame after all contacts release before gameplay resumes.
                if (ending && !ContactsHeld())
                {
                    if (releaseAt < 0) releaseAt = Time.frameCount + 1;
                    if (Time.frameCount >= releaseAt) Complete();
                }
                else releaseAt = -1;
                if (running && activeSeconds >= Watchdog) Complete(); // immediate hard deterministic deadline
            }
            else if (releaseFence)
            {
                if (ContactsHeld()) { releaseAt = -1; return; }
                if (releaseAt < 0) releaseAt = Time.frameCount + 1;
                if (Time.frameCount >= releaseAt) ReleaseFence();
            }
        }

        // This overlay consumes event-driven contacts generically while the
        // ident or its mandatory one-frame release fence owns the game below.
        void OnGUI()
        {
            if (!BlocksInput) return;
            var current = Event.current;
            if (current != null && (current.isKey || current.isMouse || current.type == EventType.ScrollWheel)) current.Use();
        }
        void OnApplicationFocus(bool value) { focused = value; lastClock = Time.realtimeSinceStartupAsDouble; SyncAudioFocus(); }
        void OnApplicationPause(bool value) { paused = value; lastClock = Time.realtimeSinceStartupAsDouble; SyncAudioFocus(); }
        void SyncAudioFocus()
        {
            if (!sound) return;
            if (focused && !paused && running && playbackStarted)
            {
                if (audioStarted) sound.UnPause(); else { sound.Play(); audioStarted = true; }
            }
            else sound.Pause();
        }
        void StartPlayback()
        {
            playbackStarted = true;
            lastClock = Time.realtimeSinceStartupAsDouble;
            SyncAudioFocus();
        }

        static bool WebCoverVisible() {
            return true;
        }
        void OnApplicationQuit() { quitting = true; continueBoot = null; }
        void OnDisable()
        {
            if (quitting) return;
            if (!callbackInvoked && continueBoot != null) Complete();
            if (releaseFence) ReleaseFence();
        }

        // One rendered released frame, then resumption of the existing Bootstrap.
        void Complete()
        {
            if (callbackInvoked) return;
            running = false;
            DisposeVisuals();
            GameInput.ResetGameplayInput();
            ClearTouchRequests();
            var next = continueBoot; continueBoot = null; callbackInvoked = true;
            if (!releaseFence)
            {
                RestoreTouchState();
                if (instance == this) instance = null; Destroy(gameObject);
            }
            try { if (!quitting) next?.Invoke(); }
            finally { if (releaseFence && !ContactsHeld()) releaseAt = Time.frameCount + 1; }
        }

        void ReleaseFence()
        {
            releaseFence = false;
            GameInput.ResetGameplayInput();
            ClearTouchRequests();
            RestoreTouchState();
            if (instance == this) instance = null; Destroy(gameObject);
        }

        void OnDestroy()
        {
            DisposeVisuals();
            if (instance == this)
            {
                // Destroyed while still running (scene change / shutdown): still
                // invoke the continuation exactly once so boot can never stall.
                instance = null;
                // Restore the touch state so boot never sees the ident's overrides.
                RestoreTouchState();
            }
            if (!callbackInvoked && !quitting) { var c = continueBoot; continueBoot = null; callbackInvoked = true; c?.Invoke(); }
        }

        void RestoreTouchState()
        {
            if (!touchStateOwned) return;
            touchStateOwned = false;
            TouchControls.HideWorldButtons = previousHide;
            TouchControls.PanelOpen = previousPanel;
            TouchControls.HidePanelClose = previousClose;
        }

        void DisposeVisuals()
        {
            if (sound) { sound.Stop(); sound.clip = null; }
            if (listener) listener.enabled = false;
            if (cameraView) { cameraView.enabled = false; Destroy(cameraView.gameObject); cameraView = null; }
            if (stage) { stage.SetActive(false); Destroy(stage); stage = null; }
            foreach (var mesh in meshes) if (mesh) Destroy(mesh);
            meshes.Clear(); actors.Clear(); foreach (var surface in materials) if (surface) Destroy(surface);
            materials.Clear(); material = null;
            foreach (var texture in textures) if (texture) Destroy(texture);
            textures.Clear();
            if (clip) { Resources.UnloadAsset(clip); clip = null; }
            data = null;
            if (frameRateOwned) { Application.targetFrameRate = previousFrameRate; frameRateOwned = false; }
        }

        // Explicit previous choices persist; single-use emote/app/chat requests
        // must never survive into or leak out of the ident in either direction.
        internal static void ClearTouchRequests()
        {
            TouchControls.emoteRequested = false;
            TouchControls.appRequested = false; TouchControls.chatRequested = false;
        }

        void FitCamera()
        {
            FitCamera(Screen.width, Screen.height, SafeFrame.Frame);
        }

        // Refit only for a viewport/safe-area change.
        void FitCamera(int w, int h, Rect safe)
        {
            w = Mathf.Max(1, w); h = Mathf.Max(1, h);
            if (width == w && height == h && safeFrame == safe) return;
            width = w; height = h; safeFrame = safe;
            // Fit the authored frame inside the safe area and shift the view so
            // it is centered on that area.
            float safeFrameX = Mathf.Max(1f, safe.width);
            float safeFrameY = Mathf.Max(1f, safe.height);
            float size = data.camera.orthographicSize *
                Mathf.Max(h / safeFrameY, data.camera.aspect * h / safeFrameX);
            cameraView.aspect = w / (float)h; cameraView.orthographicSize = size;
            var safeOffset = new Vector2(safe.center.x / w - 0.5f, 0.5f - safe.center.y / h);
            cameraView.transform.position = cameraOrigin -
                cameraView.transform.right * (safeOffset.x * 2f * size * cameraView.aspect) -
                cameraView.transform.up * (safeOffset.y * 2f * size);
        }

        void Evaluate(float time)
        {
            float fade = Mathf.Clamp01(Mathf.Min(time / 0.18f, (data.duration - time) / 0.24f));
            foreach (var item in materials) item.SetFloat(FadeId, fade);
            float frame = Mathf.Clamp(time * data.fps, 0f, data.frameCount - 1);
            int a = Mathf.FloorToInt(frame), b = Math.Min(a + 1, data.frameCount - 1);
            float amount = frame - a;
            foreach (var actor in actors)
            {
                int offsetA = a * 10, offsetB = b * 10; var f = actor.frames;
                actor.transform.localPosition = Vector3.LerpUnclamped(Vec(f, offsetA), Vec(f, offsetB), amount);
                actor.transform.localRotation = Quaternion.SlerpUnclamped(Rot(f, offsetA + 3), Rot(f, offsetB + 3), amount);
                actor.transform.localScale = Vector3.LerpUnclamped(Vec(f, offsetA + 7), Vec(f, offsetB + 7), amount);
            }
        }

        static void ApplyPose(Transform t, float[] pose, int offset)
        {
            t.localPosition = Vec(pose, offset);
            t.localRotation = Rot(pose, offset + 3);
            t.localScale = Vec(pose, offset + 7);
        }
        static Vector3 Vec(float[] v, int i) { return new Vector3(v[i], v[i + 1], v[i + 2]); }
        static Quaternion Rot(float[] v, int i) { return new Quaternion(v[i], v[i + 1], v[i + 2], v[i + 3]).normalized; }

        static int UnusedLayer()
        {
            // Pick the highest user layer that no existing object occupies, so
            // the ident's renderers are isolated from the rest of the scene.
            int occupied = 0;
            foreach (var item in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)) occupied |= 1 << item.gameObject.layer;
            for (int layer = 31; layer >= 8; layer--)
                if ((occupied & (1 << layer)) == 0) return layer;
            throw new InvalidOperationException("No isolated studio layer available");
        }

        static void Floats(float[] values, int count)
        {
            if (values == null || values.Length != count) throw new InvalidOperationException("Malformed studio values");
            foreach (var value in values) if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidOperationException("Non-finite studio value");
        }

        static void Pose(float[] values, int i)
        {
            float sum = 0;
            for (int q = i + 3; q < i + 7; q++) sum += values[q] * values[q];
            if (sum < 0.1f || sum > 10f) throw new InvalidOperationException("Malformed studio rotation");
        }

        static void LightVector(float[] values, bool direction = false)
        {
            Floats(values, 3);
            foreach (var value in values)
                if (!FiniteRange(value, direction ? -16 : 0, 16f))
                    throw new InvalidOperationException("Malformed studio light");
            if (direction && Vec(values, 0).sqrMagnitude < 1e-6f)
                throw new InvalidOperationException("Missing studio light direction");
        }

        static HashSet<string> ValidateMaterials(SceneData scene)
        {
            if (scene.materials == null || scene.materials.Length == 0 || scene.materials.Length > MaxMaterials)
                throw new InvalidOperationException("Studio textures exceed their budget");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var surface in scene.materials) {
                if (surface == null || string.IsNullOrWhiteSpace(surface.key) || surface.key.Length > 128 || !keys.Add(surface.key))
                    throw new InvalidOperationException("Malformed studio material");
                if (surface.width < 1 || surface.width > MaxTextureSize || surface.height < 1 || surface.height > MaxTextureSize ||
                    surface.pixels == null || surface.pixels.Length != surface.width * surface.height * 4 ||
                    !FiniteRange(surface.metallic, 0, 1) || !FiniteRange(surface.smoothness, 0, 1) ||
                    (!string.IsNullOrEmpty(surface.alloy) && surface.alloy != "gold") ||
                    (surface.metallic > 0 && surface.alloy != "gold"))
                    throw new InvalidOperationException("Malformed studio material");
                for (int i = 0; i < surface.pixels.Length; i++)
                    if (surface.pixels[i] < 0 || surface.pixels[i] > 255 || i % 4 == 3 && surface.pixels[i] != 255)
                        throw new InvalidOperationException("Malformed studio texture pixel");
            }
            var lighting = scene.lighting;
            if (lighting == null || lighting.renderer != "studio05-textured-metal-v1")
                throw new InvalidOperationException("Malformed studio lighting contract");
            LightVector(lighting.keyDirection, true); LightVector(lighting.keyColor);
            LightVector(lighting.fillDirection, true); LightVector(lighting.fillColor);
            LightVector(lighting.rimDirection, true); LightVector(lighting.rimColor);
            LightVector(lighting.ambientSky); LightVector(lighting.ambientGround);
            LightVector(lighting.reflectionGround); LightVector(lighting.reflectionShadow);
            LightVector(lighting.reflectionMiddle); LightVector(lighting.reflectionSky);
            LightVector(lighting.reflectionKey);
            return keys;
        }

        static void Validate(SceneData scene)
        {
            if (scene == null || scene.version != 2 || scene.camera == null || scene.objects == null ||
                scene.objects.Length == 0 || scene.objects.Length > MaxObjects || !FiniteRange(scene.fps, 1, 60) ||
                !FiniteRange(scene.duration, .1f, 6.5f) || scene.frameCount < 2 || scene.frameCount > 391 ||
                Mathf.Abs((scene.frameCount - 1) / scene.fps - scene.duration) > .1f)
                throw new InvalidOperationException("Malformed studio scene");
            Floats(scene.background, 4); Floats(scene.camera.position, 3); Floats(scene.camera.target, 3);
            foreach (var value in scene.background) if (!FiniteRange(value, 0, 1)) throw new InvalidOperationException("Malformed studio background");
            if (!FiniteRange(scene.camera.orthographicSize, .1f, 100) || !FiniteRange(scene.camera.aspect, .3f, 4f) ||
                (Vec(scene.camera.position, 0) - Vec(scene.camera.target, 0)).sqrMagnitude < .01f)
                throw new InvalidOperationException("Malformed studio camera");
            var materialKeys = ValidateMaterials(scene);
            int total = 0;
            foreach (var item in scene.objects)
            {
                if (item == null || item.vertices == null || item.vertices.Length < 9 || item.vertices.Length % 3 != 0 ||
                    item.triangles == null || item.triangles.Length == 0 || item.triangles.Length % 3 != 0)
                    throw new InvalidOperationException("Malformed studio geometry");
                int count = item.vertices.Length / 3; total += count;
                // The scripted Mesh APIs accept 32-bit indices, but complete staged
                // arrays must remain browser- and GC-bounded.
                if (total > MaxVertices || item.triangles.Length > 1500000) throw new InvalidOperationException("Studio geometry exceeds its budget");
                Floats(item.vertices, count * 3); Floats(item.colors, count * 4); Floats(item.transform, 10);
                Pose(item.transform, 0);
                bool textured = !string.IsNullOrEmpty(item.materialKey);
                if (textured && !materialKeys.Contains(item.materialKey))
                    throw new InvalidOperationException("Unknown studio material binding");
                // Vertex colors stay within [0, 1]; the alpha channel is the
                // lighting mask: 1 on textured (lit) objects, 0 otherwise.
                for (int i = 0; i < item.colors.Length; i++)
                    if (!FiniteRange(item.colors[i], 0f, 1f) ||
                        (i % 4 == 3 && item.colors[i] != (textured ? 1f : 0f)))
                        throw new InvalidOperationException("Malformed studio color or lighting mask");
                if (textured || (item.uv != null && item.uv.Length != 0)) {
                    Floats(item.uv, count * 2);
                    foreach (var value in item.uv) if (!FiniteRange(value, -64f, 64f))
                        throw new InvalidOperationException("Malformed studio UV");
                }
                if (textured || (item.normals != null && item.normals.Length != 0)) {
                    Floats(item.normals, count * 3);
                    for (int i = 0; i < item.normals.Length; i += 3)
                        if (!FiniteRange(Vec(item.normals, i).sqrMagnitude, 0.25f, 4f))
                            throw new InvalidOperationException("Malformed studio normal");
                }
                foreach (var index in item.triangles) if (index < 0 || index >= count) throw new InvalidOperationException("Malformed studio triangle");
                if (item.frames != null && item.frames.Length != 0)
                {
                    Floats(item.frames, scene.frameCount * 10);
                    for (int i = 0; i < item.frames.Length; i += 10) Pose(item.frames, i);
                }
            }
        }

        static bool FiniteRange(float value, float min, float max)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
        }

        static bool SkipPressed()
        {
            return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Escape) ||
                   Input.GetKeyDown(KeyCode.Space) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) ||
                   Input.GetMouseButtonDown(2) || TouchBegan();
        }

        // Any held key, touch or mouse button counts as a held contact.
        static bool ContactsHeld()
        {
            return Input.anyKey || Input.touchCount > 0 || Input.GetMouseButton(0) ||
                   Input.GetMouseButton(1) || Input.GetMouseButton(2);
        }

        static bool TouchBegan()
        {
            for (int i = 0; i < Input.touchCount; i++)
                if (Input.GetTouch(i).phase == TouchPhase.Began) return true;
            return false;
        }

        [Serializable] sealed class SceneData { public int version, frameCount; public float fps, duration; public float[] background; public CameraData camera; public ObjectData[] objects; public MaterialData[] materials; public LightingData lighting; }
        [Serializable] sealed class MaterialData { public string key, alloy; public int width, height; public int[] pixels; public float metallic, smoothness; }
        [Serializable] sealed class LightingData { public string renderer; public float[] keyDirection, keyColor, fillDirection, fillColor, rimDirection, rimColor, ambientSky, ambientGround, reflectionGround, reflectionShadow, reflectionMiddle, reflectionSky, reflectionKey; }
        [Serializable] sealed class CameraData { public float[] position, target; public float orthographicSize, aspect; }
        [Serializable] sealed class ObjectData { public string name, materialKey; public float[] vertices, colors, normals, uv, transform, frames; public int[] triangles; }
        sealed class Actor { public Transform transform; public float[] frames; }
        SceneData data;
        GameObject stage; Camera cameraView; Material material;
        AudioSource sound; AudioListener listener; AudioClip clip;
        Action continueBoot;
        bool running, releaseFence, callbackInvoked, quitting, focused, paused, ending;
        bool touchStateOwned, audioStarted, frameRateOwned, playbackStarted;
        bool previousHide, previousPanel, previousClose;
        int previousFrameRate;
        double lastClock, activeSeconds, coverSeconds;
        float elapsed;
        Vector3 cameraOrigin;
        int width, height;
        Rect safeFrame;
        readonly List<Mesh> meshes = new List<Mesh>(); readonly List<Actor> actors = new List<Actor>();
        readonly List<Material> materials = new List<Material>(); readonly List<Texture2D> textures = new List<Texture2D>();
        int releaseAt = -1;
    }
}
