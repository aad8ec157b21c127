using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>
    /// Renders the game at a low pixel resolution into a render texture and shows it scaled up,
    /// so every texel becomes a crisp square - the pixel-art look. Isometric camera with integer texel
    /// snapping (pixel stability during scroll) and the sub-pixel remainder applied when drawing.
    /// </summary>
    public class PixelCamera : MonoBehaviour
    {
        public static PixelCamera I;
        public UnityEngine.Camera cam;        // renders into the pixel RT (isometric)
        UnityEngine.Camera screenCam;                    // screen-space camera that renders nothing itself
        UnityEngine.RenderTexture rt;
        float worldRetryAt;
        float postRetryAt;

        public int pixelHeight = 270;         // working height outside the sharp/no-filter/integer modes
        const int Pad = 2;                    // working pixels of overdraw around the view (anti-shimmer buffer)

        // Focus tracks the player
        public Transform target;
        public Vector3 focus;
        Vector3 focusVel;
        Vector3 camLead, camAim;              // velocity lead + aim offset for readable combat framing
        public static System.Nullable<Vector3> QaFocus;  // hard capture override only
        const float Dist = 32f;               // virtual camera distance
        public float orthoSize = 7.6f;        // half-height of the view in world units
        float targetOrtho = 7.6f;             // desired orthoSize; wheel zoom lerps toward this
        public readonly Quaternion rot = Quaternion.Euler(38f, 45f, 0f);   // isometric view

        // Derived per frame (readable via ScreenRay / MouseGround)
        float k;                              // pixels per world unit
        Vector2 subOffset;                    // fractional sub-pixel view offset (x = right px, y = up px)
        float scale;                          // screen px per working pixel
        Rect drawRect;
        int rtW, rtH;
        int builtMode = -1;                   // pixelMode the current RT was built for
        float shadowReach = 58f;              // distance from the camera to the far corner of the view

        // Screen shake (kept tiny & readable)
        float trauma;
        Vector3 shakeOffset;
        public bool hiRes;                    // mirrors pixelMode == 1
        public int pixelMode;                 // 0 pixel art, 1 sharp pixels, 2 filter off, 3 integer pixels

        // Optional pixel filter pass: a grading shader (outline + palette + dither) runs on the world image
        // on its way to the screen. One Blit per frame; disables itself if the platform can't run it.
        public int filterPreset = 1;          // 0 off, 1 crisp, 2 retro (F7)
        RenderTexture post;
        Material postMat;
        bool postFailed;
        Vector2 camTexel;                     // snapped camera focus in whole texels
        Material linesMat;                    // line pass inside the camera's render
        PixelLinesPass linesPass;
        bool linesFailed;
        static RenderTextureFormat WorldFormat
        {
            get {
                // The packed 11-11-10 float format is used only under touch controls, and only
                // when the platform supports it. Otherwise the default HDR format is used.
                return TouchControls.Active && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
                    ? RenderTextureFormat.RGB111110Float
                    : RenderTextureFormat.DefaultHDR;
            }
        }

        public float ShadowReach { get { return shadowReach; } }

        /// <summary>
        /// On the Elysium map, the per-area zoom scales the wheel target.
        /// </summary>
        float TargetOrthoNow { get { return World.Map != MapId.Elysium ? targetOrtho : targetOrtho * ElyWorld.AreaZoom; } }

        // The line pass is queued into the pixel camera's own render, before the image reaches the post filter.
        void OnEnable() { RenderPipelineManager.beginCameraRendering += QueueLines; }
        void OnDisable() { RenderPipelineManager.beginCameraRendering -= QueueLines; }
        void QueueLines(ScriptableRenderContext ctx, UnityEngine.Camera c)
        {
            // The line pass is skipped for other cameras, when no RT exists yet, when the filter
            // is off, in mode 2, or after shader setup failed once.
            if (c != cam || rt == null || filterPreset == 0 || pixelMode == 2 || linesFailed) return;
            if (!linesMat)
            {
                Shader s = Shader.Find("Hidden/Jalsafen/PixelLines");
                if (!s || !s.isSupported) { linesFailed = true; return; }
                linesMat = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
                // The preset is applied again so the new material gets the current outline values.
                ApplyPreset();
            }
            var data = UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(c);
            if (data == null || data.scriptableRenderer == null) return;
            linesPass ??= new PixelLinesPass();
            linesPass.mat = linesMat;
            linesPass.texel = new Vector2(1f / rt.width, 1f / rt.height);
            // Depth is requested only when the depth-line strength is positive, so the renderer
            // doesn't produce a depth texture unnecessarily.
            linesPass.ConfigureInput(PixelLook20.DepthLines > 0f
                ? UnityEngine.Rendering.Universal.ScriptableRenderPassInput.Depth
                : UnityEngine.Rendering.Universal.ScriptableRenderPassInput.None);
            data.scriptableRenderer.EnqueuePass(linesPass);
        }
        void OnDestroy()
        {
            if (linesMat) Destroy(linesMat);
            if (cam) cam.targetTexture = null;   // detach before the RT is released
            if (rt != null) { rt.Release(); Destroy(rt); }
            if (post != null) { post.Release(); Destroy(post); }
            if (postMat) Destroy(postMat);
            if (I == this) I = null;
        }
        float PostSaturation { get { bool retro = filterPreset == 2, old = QaLook.OldGrade;
                return old ? (retro ? 1.14f : 1.10f) : (retro ? 1.29f : 1.24f); } }
        void ApplyPreset()
        {
            bool retro = filterPreset == 2, old = QaLook.OldLines;
            float outline = old ? (retro ? 0.40f : 0.32f) : (retro ? 0.38f : 0.30f);
            float threshold = old ? 0.18f : 0.12f;
            float perceptual = old ? 0f : 1f;
            if (linesMat)
            {
                linesMat.SetFloat("_Outline", outline);
                linesMat.SetFloat("_OutlineThreshold", threshold);
                linesMat.SetFloat("_Perceptual", perceptual);
                linesMat.SetFloat("_Highlight", retro ? 0.28f : 0.24f);
            }
            if (!postMat) return;
            postMat.SetFloat("_Outline", outline);
            postMat.SetFloat("_OutlineThreshold", threshold);
            postMat.SetFloat("_Perceptual", perceptual);
            postMat.SetFloat("_Highlight", retro ? 0.28f : 0.24f);
            postMat.SetFloat("_Contrast", retro ? 1.06f : 1.03f);
            postMat.SetFloat("_Saturation", PostSaturation);
            postMat.SetFloat("_Vibrance", QaLook.OldGrade ? 0f : 1f);
            Texture2D lutA = ArtAssets.Texture("pixel_palette_lut_a"), lutB = ArtAssets.Texture("pixel_palette_lut_b");
            postMat.SetTexture("_PaletteA", lutA);
            postMat.SetTexture("_PaletteB", lutB);
            postMat.SetFloat("_UsePalette", retro && lutA && lutB ? 1f : 0f);
            postMat.SetFloat("_Dither", 0.7f);
            postMat.SetColor("_ShadowTint", new Color(0.97f, 0.99f, 1.04f));
            postMat.SetColor("_LightTint", new Color(1.04f, 1f, 0.96f));
        }
        bool EnsurePost()
        {
            if (postFailed) return false;
            if (!postMat)
            {
                Shader s = Shader.Find("Hidden/Jalsafen/PixelPost");
                if (!s || !s.isSupported)
                {
                    postFailed = true;
                    Debug.LogWarning("Jalsafen: PixelPost shader missing/unsupported - pixel filter disabled (add it to Always Included Shaders for builds).");
                    return false;
                }
                postMat = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
                ApplyPreset();
            }
            // The post RT follows the world RT's size and is rebuilt after any world RT resize.
            if (post == null || post.width != rt.width || post.height != rt.height)
            {
                if (post != null) { post.Release(); Destroy(post); }
                // The old grade keeps the HDR world format. Otherwise an 8-bit sRGB target is
                // used, which BlitPost relies on to enable sRGB writes.
                post = QaLook.OldGrade
                    ? new RenderTexture(rt.width, rt.height, 0, WorldFormat)
                    : new RenderTexture(rt.width, rt.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                post.filterMode = FilterMode.Point; post.name = "PixelPostRT";
                // A new texture gets a fresh retry window, so it doesn't inherit the old one's
                // backoff.
                postRetryAt = 0f;
            }
            return CreateRenderTarget(post, ref postRetryAt);
        }

        /// <summary>Creates a render target with bounded retries: a failed creation is retried
        /// no sooner than half a second later, and only the first failure is logged.</summary>
        internal static bool CreateRenderTarget(RenderTexture target, ref float retryAt)
        {
            if (target.IsCreated()) { retryAt = 0f; return true; }
            float now = Time.unscaledTime;
            if (now < retryAt) return false;
            if (target.Create()) { retryAt = 0f; return true; }
            // retryAt is 0 only on the first failure after a success or reset, so the log is
            // printed once per failure streak.
            if (retryAt == 0f) Debug.LogWarning(
                $"[DrariRa] Render target {target.name} unavailable ({target.width}x{target.height}, {target.format}, {SystemInfo.graphicsDeviceType}); retrying.");
            retryAt = now + 0.5f;
            return false;
        }

        /// <summary>Screen shake intensity: 1 = normal, 0 = off (motion control). Persisted.
        /// Also scales the camera kick and punch.</summary>
        public static float ShakeMul {
            // shakeMul starts at -1 so prefs are read lazily on first use. If prefs throw, it
            // stays at 1.
            get { if (shakeMul < 0f) { shakeMul = 1f; try { shakeMul = PlayerPrefs.GetFloat("ps_shake", 1f); } catch { } } return shakeMul; }
            // The range is 0..1.5. Punch caps the multiplier at 1 separately.
            set { shakeMul = Mathf.Clamp(value, 0f, 1.5f); try { PlayerPrefs.SetFloat("ps_shake", shakeMul); } catch { } } }
        public static void Shake(float amount) { if (I && amount > 0 && !Ghosts.Active) { Haptics.FromShake(amount); float m = amount * ShakeMul * 0.5f;
            // Headroom shrinks the gain as trauma nears TraumaMax, but at least 25% of the hit
            // always lands. So repeated hits saturate smoothly rather than clipping hard.
            float headroom = 1 - I.trauma / TraumaMax; I.trauma = Mathf.Min(TraumaMax, I.trauma + m * (0.25f + 0.75f * Mathf.Clamp01(headroom))); } }

        /// <summary>Camera kick: a DIRECTIONAL nudge (the screen leans a touch toward the hit) that
        /// decays. Distinct from Shake (omnidirectional jitter) - this gives hits a sense of WHERE force came from.</summary>
        public static void Kick(Vector3 worldDir, float amount) { if (!I || Ghosts.Active) return; worldDir.y = 0; I.kick = Vector3.ClampMagnitude(I.kick + worldDir.normalized * amount * ShakeMul * KickScale, KickMax); }

        /// <summary>Camera PUNCH: a quick zoom in and back over the given duration. A weaker punch
        /// doesn't replace a stronger active one.</summary>
        public static void Punch(float amount, float duration) { if (!I || Ghosts.Active) return; float strength = amount * 0.6f * Mathf.Min(1f, ShakeMul); if (I.punchT > 0 && strength < I.punchAmt) return;
            I.punchAmt = strength; I.punchDur = duration; I.punchT = duration; }
        const float TraumaMax = 0.8f;
        const float ShakeScale = 0.5f;
        static float shakeMul = -1f;              // -1 = not yet loaded from prefs
        const float KickScale = 0.55f, KickMax = 0.32f;
        Vector3 kick;    // current lateral nudge (world units)
        float punchT, punchAmt, punchDur = 1f;   // remaining / strength / total punch duration
        public static float QaZoom = 1f;         // extra zoom factor applied on top of orthoSize
        static readonly float CotPitch = 1f / Mathf.Tan(0.6632251f);   // 38 degree pitch in radians
        static readonly int HazeColorId = Shader.PropertyToID("_HazeColor");
        static readonly int HazeId = Shader.PropertyToID("_Haze");
        static readonly int DitherAmpId = Shader.PropertyToID("_DitherAmp");

        void Awake()
        {
            I = this; SocialTargeting01.Install(this); base.useGUILayout = false;
            DisplayGrade.Install(gameObject);
            pixelMode = 1;
            // Mode 1 is forced for non-dev players. Only dev builds read a saved mode, clamped to
            // the valid range 0..3.
            if (GameInput.Dev && !ArtAssets.ValidationMode) try { pixelMode = Mathf.Clamp(PlayerPrefs.GetInt("jalsafen_pixelmode", 1), 0, 3); } catch { }
            if (!ArtAssets.ValidationMode) try { filterPreset = Mathf.Clamp(PlayerPrefs.GetInt("jalsafen_pixelfilter", 1), 0, 2); } catch { }
            hiRes = pixelMode == 1;

            var pixelObj = new GameObject("PixelCam"); pixelObj.transform.SetParent(transform, false);
            cam = pixelObj.AddComponent<UnityEngine.Camera>();
            // Clearing bit 31 leaves the top layer out of the pixel render.
            cam.cullingMask &= 0x7FFFFFFF;             // everything but the top layer
            cam.orthographic = true; cam.nearClipPlane = 1f; cam.farClipPlane = 140f;
            cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = Art.Hex("1b2433"); cam.allowMSAA = false;
            cam.allowHDR = true;
            var urpData = UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(cam);
            urpData.renderPostProcessing = true; urpData.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.None; urpData.renderShadows = true;

            // Screen-space camera: renders nothing itself, clears to black and carries the audio listener.
            var scamObj = new GameObject("ScreenCam"); scamObj.transform.SetParent(transform, false);
            screenCam = scamObj.AddComponent<UnityEngine.Camera>();
            screenCam.cullingMask = 0;                 // renders nothing itself
            screenCam.clearFlags = CameraClearFlags.SolidColor; screenCam.backgroundColor = Color.black;
            // This camera draws first, so its black clear sits under everything else.
            screenCam.depth = -50;                     // lower = drawn first
            screenCam.allowHDR = false;
            screenCam.allowMSAA = false;
            scamObj.AddComponent<AudioListener>();
            var screenData = UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(screenCam);
            screenData.renderPostProcessing = false;
        }

        bool EnsureRT()
        {
            // View height: mode 2 renders at the screen's own height, mode 1 follows MobilePerf's line scale,
            // the others use pixelHeight. Mode 3 and whole-number supersampling keep an integer screen scale.
            int targetH = pixelMode == 2 ? Mathf.Max(270, Screen.height)
                : pixelMode == 1 ? Mathf.Clamp(Mathf.RoundToInt(Screen.height * MobilePerf.LineScale), 270, 1620) : pixelHeight;
            // WholeScale is used only in mode 1. At 2 or more, it replaces the height-based scale
            // with a whole number.
            int supersample = pixelMode == 1 ? MobilePerf.WholeScale : 0;
            if (pixelMode == 3)
            {
                // Integer pixels: the window scale stays integral.
                scale = Mathf.Max(1f, Mathf.Round(Screen.height / 360f));
                // Rounding up keeps the RT tall enough to cover the window at this integer scale.
                // For example, a 1080 px window at scale 3 gives 360 rows.
                targetH = Mathf.CeilToInt(Screen.height / scale);
            }
            else if (supersample >= 2) // whole-number scale from MobilePerf
            {
                scale = supersample;
                targetH = Mathf.CeilToInt(Screen.height / (float)supersample);
            }
            else
            {
                scale = Screen.height / (float)targetH;
            }
            // This runs after the other branches, so in mode 1 it overrides both the line scale
            // and WholeScale.
            if (PixelLook20.IntScale >= 1f && pixelMode == 1)
            {
                scale = PixelLook20.IntScale;
                targetH = Mathf.CeilToInt(Screen.height / scale);
            }
            // Padding is added on both sides of each axis, so Pad 2 adds 4 texels to the width and
            // 4 to the height.
            int w = Mathf.CeilToInt(Screen.width / scale) + Pad * 2;
            int h = targetH + Pad * 2;
            // A mode change also rebuilds the RT, since filter mode and height rules depend on it,
            // even if the size is unchanged.
            if (rt == null || rt.width != w || rt.height != h || builtMode != pixelMode)
            {
                builtMode = pixelMode;
                // The camera target is cleared before releasing, so the camera never points at a
                // released texture.
                if (rt != null) { cam.targetTexture = null; rt.Release(); Destroy(rt); }
                rt = new RenderTexture(w, h, 24, WorldFormat);
                rt.filterMode = pixelMode == 2 ? FilterMode.Bilinear : FilterMode.Point; rt.antiAliasing = 1; rt.name = "PixelRT";
                worldRetryAt = 0f;
                rtW = w; rtH = h;
            }
            else if (rt.IsCreated()) return true;
            if (!CreateRenderTarget(rt, ref worldRetryAt)) return false;
            // The target is assigned only after creation succeeds.
            cam.targetTexture = rt;
            return true;
        }

        public void SnapTo(Vector3 p) { focus = p; focusVel = Vector3.zero; }

        /// <summary>Runtime quality switch: world camera shadows and the pixel filter.</summary>
        public void SetMobileLook(bool shadows, bool filter)
        {
            if (cam) UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(cam).renderShadows = shadows;
            // Enabling the filter keeps a chosen retro preset. A preset of 0 becomes crisp.
            filterPreset = filter ? Mathf.Max(1, filterPreset) : 0;
        }

        void LateUpdate()
        {
            bool ready = EnsureRT();
            cam.enabled = ready && !Game.ChoosingClass;
            float wheel = Hud.chatOpen || Hud.mobileChatSheet || Hud.MouseOverUI || Game.Paused || Hud.settingsOpen ? 0f
                : GameInput.Scroll;
            // The zoom is clamped to 5.2..11 world units. Input is ignored while the chat, UI or
            // settings have focus.
            if (Mathf.Abs(wheel) > 0.01f) targetOrtho = Mathf.Clamp(targetOrtho - wheel * 0.8f, 5.2f, 11f);   // 0.8 world units per notch
            if (GameInput.Down(GameInput.K.F2)) { pixelMode = (pixelMode + 1) % 4; hiRes = pixelMode == 1; try { PlayerPrefs.SetInt("jalsafen_pixelmode", pixelMode); } catch { }
                Hud.Banner(new[] { "PIXEL ART", "SHARP PIXELS", "PIXEL FILTER OFF", "INTEGER PIXELS" }[pixelMode], "F2 cycles the render style", Art.Hex("c8c0b0")); }
            if (GameInput.Down(GameInput.K.F7)) { filterPreset = (filterPreset + 1) % 3;
                try { PlayerPrefs.SetInt("jalsafen_pixelfilter", filterPreset); } catch { }
                ApplyPreset();
                Hud.Banner(new[] { "PIXEL SHADER OFF", "PIXEL SHADER: CRISP", "PIXEL SHADER: RETRO" }[filterPreset], filterPreset == 0 ? "Raw low-res render" : filterPreset == 1 ? "1px outlines, rim light and colour grading" : "Adds a hand-picked palette with world-anchored dithering", Art.Hex("c8c0b0")); }
            // Exp-based easing is independent of frame rate. It uses unscaled time, so zoom still
            // eases while the game is paused.
            orthoSize = Mathf.Lerp(orthoSize, TargetOrthoNow, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));   // smooth zoom toward target
            if (QaFocus.HasValue) focus = QaFocus.Value;
            else if (target)
            {
                Vector3 aim = target.position;
                var p = Player.I;
                if (p && !p.dead) {
                    // Lean a little toward where the player aims, and lead the movement direction.
                    Vector3 toAim = p.aimPoint - target.position;
                    toAim.y = 0f;
                    // The aim lean is 13% of the aim distance and capped at 1.5 units. This keeps
                    // far aim points from dragging the view away from the player.
                    camAim = Vector3.Lerp(camAim, Vector3.ClampMagnitude(toAim * 0.13f, 1.5f), 1f - Mathf.Exp(-3.5f * Time.unscaledDeltaTime));
                    aim += camAim;
                    Vector3 gvel = new Vector3(p.vel.x, 0, p.vel.z);
                    // The movement lead is 18% of ground velocity and capped at 1.6 units.
                    camLead = Vector3.Lerp(camLead, Vector3.ClampMagnitude(gvel * 0.18f, 1.6f), 1f - Mathf.Exp(-4f * Time.unscaledDeltaTime));
                    aim += camLead;
                }
                // Because unscaled time is passed, following continues through time-scale
                // slowdowns.
                focus = Vector3.SmoothDamp(focus, aim, ref focusVel, 0.1f, float.PositiveInfinity, Time.unscaledDeltaTime);
            }

            // Trauma decays linearly; the shake follows it QUADRATICALLY, so small knocks stay subtle.
            trauma = Mathf.Max(0f, trauma - Time.unscaledDeltaTime * 2.4f);
            // The squared value maps trauma 0.4 to 0.16, but 0.8 to 0.64.
            float amt = trauma * trauma;
            // Deterministic per-frame noise so captures are reproducible.
            float d = Time.unscaledTime * 17f;
            // Perlin noise is centred by subtracting 0.5, so the shake averages around zero.
            Vector3 shakeTarget = new Vector3(Mathf.PerlinNoise(d, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, d) - 0.5f, 0f) * amt * 0.9f;
            shakeOffset = Vector3.Lerp(shakeOffset, shakeTarget, 1f - Mathf.Exp(-30f * Time.unscaledDeltaTime));

            float zoom = 1f;
            // Punch: zoom in and back over its duration.
            if (punchT > 0f) { punchT -= Time.unscaledDeltaTime; float p = 1f - punchT / punchDur;   // 0->1 over its life
                // sin over 0..1 gives 0 at the start and end and the peak zoom-in at the midpoint.
                zoom = 1f - punchAmt * Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI) * (p < 0.25f ? 1f : 1f); }
            zoom *= QaZoom;
            // Working pixels span the view height minus the padding. For example, with rtH 274
            // (270 plus 2 Pad on each side) and orthoSize 7.6 at zoom 1: k = 270 / 15.2 ≈ 17.76
            // texels per world unit.
            k = (rtH - Pad * 2) / (2f * orthoSize * zoom);                 // pixels per world unit at current (eased, zoomed) size
            // The ortho size covers the whole padded RT, so the Pad ring is rendered world and not
            // a stretched view. That gives the sub-pixel shift real pixels to reveal at the edges.
            cam.orthographicSize = rtH / (2f * k);
            FitDepth();
            kick = Vector3.Lerp(kick, Vector3.zero, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));

            // Kick and focus are both in world space, so they are rotated into camera space
            // together. Shake is added after the rotation, so it stays screen-aligned.
            Vector3 fp = Quaternion.Inverse(rot) * (focus + kick) + shakeOffset;   // focus in camera space: integer-stepping here -> whole pixels on screen
            // Only x and y, the screen plane, are snapped. z is depth along the view and has no
            // pixel grid.
            Vector3 fpSnap = new Vector3(Mathf.Round(fp.x * k) / k, Mathf.Round(fp.y * k) / k, fp.z);
            camTexel = new Vector2(Mathf.Round(fp.x * k), Mathf.Round(fp.y * k));   // camera-space focus in whole texels
            Vector3 err = fpSnap - fp;                                      // snap error in camera space
            // The snap error is at most half a texel per axis. The camera renders the snapped
            // position, and the draw rect shifts by this remainder, so motion stays smooth while
            // texels stay stable.
            subOffset = new Vector2(err.x * k, err.y * k);                  // ...in working pixels, undone when drawing
            Vector3 camFocus = rot * fpSnap;                                // back to world space
            cam.transform.rotation = rot;
            cam.transform.position = camFocus - rot * Vector3.forward * Dist;

            // Screen y points down, so the up-pixel offset is subtracted. Starting at -Pad*scale
            // hides the overdraw ring off-screen. For example, with scale 4 the rect starts 8
            // screen pixels left of and above the window.
            drawRect = new Rect(-Pad * scale + subOffset.x * scale, -Pad * scale - subOffset.y * scale,
                rtW * scale, rtH * scale);
        }

        /// <summary>Updates the shadow reach: the distance from the camera to the far corner of the
        /// view at the larger of the current and target zoom.</summary>
        void FitDepth()
        {
            // The larger of the current and target size is used, so shadows already cover the view
            // while a zoom-out is still easing. The rtH/(rtH-2Pad) factor adds the padding ring.
            float he = Mathf.Max(orthoSize, TargetOrthoNow) * QaZoom * rtH / Mathf.Max(1f, rtH - Pad * 2f);
            // Depth to the far edge is the camera distance plus the half-height spread along the
            // 38 degree pitch.
            float depth = Dist + he * CotPitch;
            float hw = he * cam.aspect;
            shadowReach = Mathf.Sqrt(depth * depth + he * he + hw * hw);
        }

        /// <summary>Display brightness and saturation for iPhone builds (identity elsewhere or while
        /// DisplayGrade is active); a sane remote config value overrides the defaults.</summary>
        static void DisplayLook(out float pow, out float sat) { pow = 1f; sat = 1f;
            if (Application.platform != RuntimePlatform.IPhonePlayer || DisplayGrade.Active) return;
            pow = 1.3f; sat = 1.15f;
            var ios = Online.Config != null && Online.Config.look != null ? Online.Config.look.ios : null;
            // Remote values are taken only inside these ranges. Otherwise the iPhone defaults
            // stand.
            if (ios != null && ios.pow > 0.5f && ios.pow < 3f) pow = ios.pow;
            if (ios != null && ios.sat > 0.5f && ios.sat < 2f) sat = ios.sat;
        }

        /// <summary>Draws the pixel RT (expanded by Pad) to the full screen, with the fractional offset so the view tracks exactly.</summary>
        void OnGUI()
        {
            // A high GUI depth draws the world behind the other OnGUI layers.
            GUI.depth = 100;   // draw the pixel world BEHIND all other GUI
            DisplayGrade.Begin();
            // OnGUI runs for several event types, so the texture is drawn only on Repaint and only
            // when the world RT is ready and rendered this frame.
            if (Event.current.type != EventType.Repaint || rt == null || !cam.enabled || !rt.IsCreated()) return;
            var tex = (UnityEngine.Texture)rt;
            if (filterPreset > 0 && pixelMode != 2 && EnsurePost())
            {
                // Dither is anchored to the snapped camera texel so the pattern moves with the
                // world and doesn't crawl on screen.
                postMat.SetVector("_DitherOffset", new Vector4(camTexel.x, camTexel.y, 0, 0));
                DisplayLook(out float dispPow, out float dispSat);
                postMat.SetFloat("_DisplayPow", dispPow);
                // This overrides the preset saturation every frame, multiplying in the display
                // factor.
                postMat.SetFloat("_Saturation", PostSaturation * dispSat);
                Color haze = RenderSettings.ambientSkyColor;
                postMat.SetVector(HazeColorId, new Vector4(haze.r, haze.g, haze.b, 1f));
                postMat.SetFloat(HazeId, QaLook.NoHaze ? 0f : 1f);
                postMat.SetFloat(DitherAmpId, QaLook.NoHaze ? 0f : 1f / 255f);
                // Pass 1 is chosen only when the in-camera line pass ran this frame.
                BlitPost(rt, post, postMat, PixelLinesPass.Ran ? 1 : 0);
                tex = post;
            }
            tex = PixelLook20.Sharpen(tex, scale);
            GUI.DrawTexture(drawRect, tex, ScaleMode.StretchToFill, false);
            SocialTargeting01.DrawOutline(drawRect);   // the locked opponent, between the world and the HUD
        }

        static void BlitPost(Texture source, RenderTexture destination, Material material, int pass)
        {
            // The active target and the sRGB write flag are saved, because Blit changes both and
            // the later GUI draws depend on them.
            RenderTexture oldTarget = RenderTexture.active; bool writesLinear = GL.sRGBWrite;
            try
            {
                // sRGB write only for an sRGB destination in a linear-colour project.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && destination.sRGB;
                Graphics.Blit(source, destination, material, pass);
            }
            finally { RenderTexture.active = oldTarget; GL.sRGBWrite = writesLinear; }   // Blit binds the draw target; restore the previous state
        }

        /// <summary>Maps a screen point (e.g., the mouse) into a world ray, aware of the sub-pixel view offset and Y-flip.</summary>
        public Ray ScreenRay(Vector2 mouse)
        {
            // This reverses the GUI y-down layout into the y-up screen space that ScreenPointToRay
            // expects. It uses the same drawRect that OnGUI draws, so picking matches what is
            // shown.
            float guiY = Screen.height - (drawRect.y + drawRect.height);   // draw-rect's bottom edge in screen space
            // With a zero scale (before the first LateUpdate) or a NaN mouse, the division would
            // produce garbage, so it falls back to the view centre.
            if (scale <= 0.0001f || float.IsNaN(mouse.x) || float.IsNaN(mouse.y)) return cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
            float rtX = (mouse.x - drawRect.x) / scale;
            float rtY_up = (mouse.y - guiY) / scale;   // working pixels from the RT's bottom edge
            return cam.ScreenPointToRay(new Vector3(rtX, rtY_up, 0f));
        }

        /// <summary>Mouse position projected onto the horizontal plane at the given height (focus if it misses).</summary>
        public Vector3 MouseGround(float height = 0f)
        {
            Ray ray = ScreenRay(GameInput.MousePos);
            var plane = new Plane(Vector3.up, new Vector3(0, height, 0));
            return plane.Raycast(ray, out float d) ? ray.GetPoint(d) : focus;
        }

        /// <summary>Screen (GUI) placement of a world point through the pixel camera.
        /// Returns (guiX, guiY, depth); (-999,-999,-1) when the camera or RT is missing.</summary>
        public Vector3 WorldToGUI(Vector3 w)
        {
            if (!cam || rt == null) return new Vector3(-999, -999, -1);
            Vector3 sp = cam.WorldToScreenPoint(w);
            // The RT y axis is flipped into GUI space using rtH. sp.z keeps the depth, so a
            // negative value means the point is behind the camera.
            return new Vector3(drawRect.x + sp.x * scale, drawRect.y + (rtH - sp.y) * scale, sp.z);
        }

        /// <summary>Screen pixels per working pixel (for screen-space FX).</summary>
        public float PixelScale { get { return scale; } }
        public float TexelsPerUnit { get { return k; } }

        // Camera right/forward flattened onto the ground plane.
        public Vector3 Right { get {
            Vector3 r = rot * Vector3.right;
            r.y = 0f; return r.normalized; } }
        public Vector3 Forward { get {
            Vector3 f = rot * Vector3.forward;
            f.y = 0f; return f.normalized; } }
    }
}
