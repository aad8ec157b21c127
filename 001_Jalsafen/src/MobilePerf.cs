using UnityEngine;

namespace Jalsafen
{
    // Mobile pacing and graphics tiers. Only active with touch controls; PC keeps its own settings.
    // AUTO steps the tier on the frame rate measured over play windows; HIGH, BALANCED and FAST pin it.
    // Serious phone heat adds one tier on top of whatever was chosen.
    public static class MobilePerf
    {
        private const int MaxTier = 4;
        private const float Window = 2.5f;
        private const float SlowFps = 45f;
        private const float SmoothFps = 57f;

        // --- Graphics mode (Settings > Graphics) ------------------------------------------------
        // AUTO runs the frame-time governor; HIGH/FAST pin it; BALANCED pins a middle step. The
        // sub-toggles below apply in every mode.
        public enum Quality { Auto, High, Balanced, Fast }
        public static readonly string[] QualityNames = { "AUTO", "HIGH", "BALANCED", "FAST" };
        private static Quality quality = Quality.High;
        private static bool shadows = true, glow = true, pixelFilter = true, showFps;
        // Tiers 0..4: per-tier line scale, effect scale and effect light count. The ceiling is
        // the slowest tier AUTO may demote to.
        private static readonly float[] Lines = { .9f, .78f, .66f, .56f, 0.48f };
        private static readonly float[] FxScales = { 1, 1, .85f, .7f, .6f };
        private static readonly int[] FxLightCounts = { 4, 4, 2, 1, 0 };
        /// <summary>
        /// Tier pinned by each Quality value, indexed in enum order. Auto's slot is unused because
        /// Auto uses autoTier.
        /// </summary>
        private static readonly int[] FixedTier = { 0, 0, 2, 4 };
        private static int ceiling = 4;
        public static int TargetFps { get; private set; } = 60;
        private static int playFps = -1;   // -1 = unset, falls back to LiveConfig; otherwise 30 or 60

        // The chosen play frame rate; setting it resets the AUTO governor.
        public static int PlayFps
        {
            get { Load(); if (playFps <= 0) return Mathf.RoundToInt(LiveConfig.F("perf.fps", 60, 30, 60)); return playFps; }
            // Any value is stored as is, but on the next Load only 30 or 60 survive.
            set { Load(); playFps = value; SetPref("ps_fps", value); ceiling = 4; fpsBefore = -1f; goodWindows = 0; }
        }
        public static bool AppPace => false;
        public static int PlayTarget => playTarget;
        public static Quality Mode { get { Load(); return quality; } set { Load(); if (quality == value) return;
            // Switching mode clears the governor state, so the next window starts its judgment
            // fresh.
            quality = value; SetPref("ps_gfx", (int)value); Tier = (int)value == 0 ? autoTier : FixedTier[(int)value];
            ceiling = 4; fpsBefore = -1f; goodWindows = 0; calm = 0f; Apply(); } }
        /// <summary>
        /// Clearing camFor makes Tick push the new look to the camera on its next run.
        /// </summary>
        public static bool Shadows { get { Load(); return shadows; } set { Load(); shadows = value; SetPref("ps_gfx_shadow", value ? 1 : 0); camFor = null; } }
        public static bool Glow { get { Load(); return glow; } set { Load(); glow = value; SetPref("ps_gfx_glow", value ? 1 : 0); glowFor = null; } }
        public static bool PixelFilter { get { Load(); return pixelFilter; } set { Load(); pixelFilter = value; SetPref("jalsafen_pixelfilter", value ? 1 : 0); camFor = null; } }
        public static bool ShowFps { get { Load(); return showFps; } set { Load(); showFps = value; SetPref("ps_gfx_fps", value ? 1 : 0); } }
        public static float Fps { get; private set; }     // measured over play windows
        public static float LiveFps { get; private set; } // smoothed, refreshed about 2.5 times a second, for the FPS overlay
        public static float HudMs { get; private set; }   // smoothed HUD milliseconds per frame, timed between HudBegin and HudEnd
        private static float liveEma, liveAt;

        public static int Tier { get; private set; }
        private static bool loaded;
        private static int autoTier;
        private static float acc, calm, upBlocked;
        private static int frames, goodWindows, slowWindows;
        private static DayNight glowFor;
        private static PixelCamera camFor;
        private static float touchAt;
        private static readonly System.Diagnostics.Stopwatch hudWatch = new System.Diagnostics.Stopwatch();
        private static int hudFrame = -1;
        private static long hudTicks;
        private static float hudEma;

        private static int Pref(string k, int d) { try { return PlayerPrefs.GetInt(k, d); } catch { return d; } }
        private static void SetPref(string k, int v) { try { PlayerPrefs.SetInt(k, v); PlayerPrefs.Save(); } catch { } }
        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            // The LiveConfig default applies only when no ps_gfx pref is stored: above 0.5 the
            // default is AUTO, otherwise HIGH.
            int defaultMode = LiveConfig.F("perf.autoDefault", 1, 0, 1) > 0.5f ? 0 : 1;
            quality = (Quality)Mathf.Clamp(Pref("ps_gfx", defaultMode), 0, 3);
            autoTier = Mathf.Clamp(Pref("ps_mperf", 0), 0, 4);
            shadows = Pref("ps_gfx_shadow", 1) == 1;
            glow = Pref("ps_gfx_glow", 1) == 1;
            showFps = Pref("ps_gfx_fps", 0) == 1;
            pixelFilter = Pref("jalsafen_pixelfilter", 1) != 0;
            playFps = Pref("ps_fps", -1);
            if (playFps != 30 && playFps != 60) playFps = -1;
            Tier = (int)quality == 0 ? autoTier : FixedTier[(int)quality];
            Apply();
        }
        // Serious phone heat adds one tier.
        private static int EffTier => Mathf.Min(4, Tier + (PhoneHeat.Level >= 3 ? 1 : 0));
        public static int RenderTier
        {
            get { if (!TouchControls.Active) return 0; Load(); return EffTier; }
        }
        public static int WholeScale
        {
            get { if (!TouchControls.Active) return 0; Load(); if (EffTier != 0) return 0;
              // Whole-pixel scale is used only at tier 0. For example, a 1440-pixel short side
              // with 600 lines gives 2; anything below 2 means off.
              int s = Mathf.FloorToInt(Mathf.Max(1, Mathf.Min(Screen.width, Screen.height)) / LiveConfig.F("perf.phoneLines", 600, 240, 100000f)); return s >= 2 ? s : 0; }
        }
        public static float LineScale
        {
            get { if (!TouchControls.Active) return 0.9f; Load(); float h = Lines[EffTier];
              int s = Mathf.FloorToInt(Mathf.Max(1, Mathf.Min(Screen.width, Screen.height)) / LiveConfig.F("perf.phoneLines", 600, 240, 100000f));
              // Under whole scaling the line scale is divided back by tier 0 and the multiple, so
              // the two combine without shrinking twice.
              if (s >= 2) h = h / Lines[0] / s; return h; }
        }
        // One lamp shadow only at tier 0, with shadows on, a cool phone and the LiveConfig switch on.
        public static int LampShadows
        {
            get { if (!TouchControls.Active) return 2; Load();
              if (EffTier != 0 || !shadows || PhoneHeat.Level != 0 || !(LiveConfig.F("perf.lampShadows", 1, 0, 1) > 0.5f)) return 0; return 1; }
        }
        public static float FxScale
        {
            get { if (!TouchControls.Active) return 1f; Load(); return FxScales[EffTier]; }
        }
        public static int FxLights
        {
            get { if (!TouchControls.Active) return 6; Load(); return FxLightCounts[EffTier]; }
        }
        private static int playTarget = 60, judgedAt = 60;
        private static float panelSince = -1f;
        private static int PaceTarget()
        {
            float t = Time.unscaledTime;
            // Touch or stick movement resets the idle clock that drives the idle and
            // away-from-keyboard caps.
            if (Input.touchCount > 0 || GameInput.Move.sqrMagnitude > .01f) touchAt = t;
            int fps = PlayFps; int heat = PhoneHeat.Level;
            // A warm phone caps the rate: 30 when serious or on a display below 100 Hz, 40 otherwise.
            if (heat >= 2) {
                float hz = (float)Screen.currentResolution.refreshRateRatio.value;
                fps = Mathf.Min(fps, heat >= 3 || hz < 100f ? 30 : 40);
            }
            playTarget = fps;
            // Menus open for more than half a second run at the LiveConfig menu rate.
            bool menu = Game.ChoosingClass || Hud.BigPanelOpen;
            if (!menu) panelSince = -1f;
            else if (panelSince < 0f) panelSince = t;
            // The half-second delay stops a quick panel flick from changing the frame rate.
            if (menu && t - panelSince > .5f) return Mathf.Min(fps, Mathf.RoundToInt(LiveConfig.F("perf.menuFps", 30, 15, 60)));
            // In play with nothing happening for a while, back off in steps - never while the player
            // was recently in combat or hurt.
            var me = Player.I; if (me && !Game.Traveling && Time.time - me.lastCombatTime >= 8f && Time.time - me.lastHurtTime >= 8f) {
                float idle = t - touchAt;
                if (idle > 120f) return Mathf.Min(fps, Mathf.RoundToInt(LiveConfig.F("perf.afkFps", 20, 10, 60)));
                if (idle > 10f) return Mathf.Min(fps, Mathf.RoundToInt(LiveConfig.F("perf.idleFps", 30, 15, 60)));
            }
            return fps;
        }
        private static float fpsBefore = -1f, lastUpAt = -999f;
        public static void HudBegin()
        {
            if (!showFps || !TouchControls.Active) return;
            if (hudFrame != Time.frameCount)
            {
                // Folds in the previous frame's total HUD time, since HudBegin/HudEnd may run
                // several times in one frame.
                if (hudFrame >= 0) { float ms = hudTicks * 1000f / System.Diagnostics.Stopwatch.Frequency; hudEma = hudEma <= 0f ? ms : Mathf.Lerp(hudEma, ms, .05f); }
                hudFrame = Time.frameCount; hudTicks = 0; HudMs = hudEma;
            }
            hudWatch.Restart();
        }
        public static void HudEnd()
        {
            if (hudWatch.IsRunning) { hudWatch.Stop(); hudTicks += hudWatch.ElapsedTicks; }
        }
        public static void Tick()
        {
            if (!TouchControls.Active) return; // PC keeps its own settings/speed behavior untouched
            Load();
            if (PixelCamera.I && camFor != PixelCamera.I) { camFor = PixelCamera.I; camFor.SetMobileLook(shadows, pixelFilter); }
            if (DayNight.I && glowFor != DayNight.I) { glowFor = DayNight.I; glowFor.SetGlow(glow); }
            float dt = Time.unscaledDeltaTime;
            // Frames of a second or longer, such as after a pause, are left out of the overlay
            // average.
            if (dt > 0 && dt < 1f) { liveEma = liveEma <= 0 ? 1f / dt : Mathf.Lerp(liveEma, 1f / dt, .06f);
                if (Time.unscaledTime - liveAt > .4f) { liveAt = Time.unscaledTime; LiveFps = liveEma; } }
            // Phone heat goes first so a changed level reapplies the visual caps in this frame.
            int prevHeat = PhoneHeat.Level;
            PhoneHeat.Tick();
            if (PhoneHeat.Level != prevHeat) { Apply(); Debug.Log("[DrariRa] phone heat " + prevHeat + " -> " + PhoneHeat.Level + " (status " + PhoneHeat.Status + ", headroom " + PhoneHeat.Headroom + ", battery " + PhoneHeat.BatteryC + " C)"); }
            int cap = 60;
            playTarget = 60;
            // The cap is fixed at 60 here, so this is true only on the first tick, when TargetFps
            // still differs.
            bool targetMoved = cap != TargetFps;
            TargetFps = cap;
            if (playTarget != judgedAt)
            {
                judgedAt = playTarget;
                fpsBefore = -1f; goodWindows = 0; acc = 0f; frames = 0;
            }
            // Pacing is only judged in play with room to move.
            if (targetMoved || cap < playTarget || dt > .25f || Game.Traveling || Game.ChoosingClass || !Player.I) { acc = 0; frames = 0; return; }
            calm += dt; acc += dt; frames++;
            if (acc < 2.5f) return;
            Fps = frames / acc; acc = 0; frames = 0;
            float target = Mathf.Max(20f, TargetFps);
            slowWindows = Fps < target * .58f ? slowWindows + 1 : 0;
            // After three windows in a row below 58% of target, a hint suggests a lighter mode to
            // players on HIGH.
            if (slowWindows >= 3 && quality == Quality.High) Hud.Tip("lowfps", "Running slow?", "Settings > Graphics: FAST or AUTO makes the game much lighter on this device", "8affc0");
            if (quality != Quality.Auto) return; // HIGH, BALANCED and FAST pin Tier and are never stepped
            // Settle the most recent demotion first: if it did not help, undo it and hold the ceiling there.
            if (fpsBefore > 0f)
            {
                float rise = fpsBefore; fpsBefore = -1f;
                // A demotion that raised the frame rate by less than 6% is undone, and the ceiling
                // is locked at that tier until PlayFps or Mode is set again.
                if (Fps < rise * 1.06f && autoTier > 0) { autoTier--; ceiling = autoTier; SaveAuto(); return; }
            }
            // At a 60 target, slow means below 45 fps. Demoting within 20 s of a promotion blocks
            // promotions for 120 s, which stops tiers from flapping.
            if (Fps < target * SlowFps / 60f && autoTier < ceiling && calm >= 2.5f) { if (Time.unscaledTime - lastUpAt < 20f) upBlocked = Time.unscaledTime + 120f; fpsBefore = Fps; autoTier++; goodWindows = 0; SaveAuto(); return; }
            goodWindows = Fps > target * SmoothFps / 60f ? goodWindows + 1 : 0;
            // Not while heat says the device is getting warm, and not while the play target is held
            // below the player's chosen rate.
            bool hot = PhoneHeat.Level >= 2 || playTarget < PlayFps;
            // Promotion needs four windows above 57 fps at a 60 target (about 10 s) and 15 s since
            // the last tier change.
            if (goodWindows >= 4 && autoTier > 0 && calm >= 15f && Time.unscaledTime > upBlocked && !hot) { autoTier--; goodWindows = 0; lastUpAt = Time.unscaledTime; SaveAuto(); }
        }
        /// <summary>
        /// Resetting calm makes the next change wait for fresh windows measured at the new tier.
        /// </summary>
        private static void SaveAuto() { calm = 0f; Tier = autoTier; SetPref("ps_mperf", autoTier); Apply(); }
        public static void Apply()
        {
            if (!TouchControls.Active) return;
            Load();
            // Tier 2 and above trim the additional-light cap to 2; lower tiers keep 4.
            var urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            // Uses EffTier, so a heat level change alone can change the light cap. This is why
            // Tick calls Apply when heat changes.
            if (urp != null) urp.maxAdditionalLightsCount = EffTier >= 2 ? 2 : 4;
        }
    }
}
