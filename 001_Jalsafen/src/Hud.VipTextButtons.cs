/*
 * Provides immediate-mode GUI helpers for the VIP panel, the Vital Arc overlay and the Travel
 * Station screens, all sharing Hud's pointer state (mouse, clicked, clickButton). VIP drawing goes
 * through a few primitives: cached solid-colour swatches and outlines, shrink-to-fit text, buttons
 * with eased hover, scroll views with touch dragging, and text fields. VipBeginScroll rewrites
 * mouse into content coordinates and sets vipDrawOffset, vipClip and vipInsideScroll, and
 * VipEndScroll restores them, so the visibility and click checks only behave inside a matched
 * Begin/End pair. While VipReviewActive is set, time-driven values are frozen and touch or
 * keyboard input paths are bypassed. The Vital Arc code computes a screen box above the player,
 * draws it, and publishes static per-frame diagnostics.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        static bool VipStoreAllowed => Entitlements.CanLinkToStore;
        static bool VipBusy => false;
        /// <summary>
        /// Resets the per-session VIP UI state (gift recipient, gift step, tab-3 scroll, drag,
        /// mobile keyboard and focus) whenever the signed-in token differs from the last one seen.
        /// The first call always resets, because vipSessionKnown starts false.
        /// </summary>
        void VipSyncSession()
        {
            if (VipReviewActive) return;
            string token = Online.SignedIn ? Online.Token : null;
            // Signed-out and guest states both map to a null token, and string.Equals(null, null)
            // is true, so staying signed out does not reset the state on every frame.
            if (vipSessionKnown && string.Equals(vipSessionToken, token, System.StringComparison.Ordinal)) return;
            vipSessionKnown = true;
            vipSessionToken = token;
            vipFriend = "";
            vipGiftStep = 0;
            if (vipTab == 3) vipScroll = Vector2.zero;
            vipScrollDragging = false;
            MobileText.Close();
            // Dropping the keyboard and IMGUI focus stops a field from the previous session from
            // continuing to receive typing.
            GUI.FocusControl(null);
        }
        /// <summary>
        /// Yields the retry message only when the user is signed in, subscribed, allowed to reach
        /// the store and the portal reported an error; in every other case it is empty.
        /// </summary>
        static string VipPortalMessage => !VipSignedIn || !VipSubscribed || !VipStoreAllowed || string.IsNullOrEmpty(StoreCatalog.PortalError)
            ? "" : "Could not reach the store. Try again.";
        /// <summary>
        /// The portal is requested every time the button is drawn, outside review. The button is
        /// clickable when not loading and either an error exists (retry), review is active, or a
        /// URL is ready.
        /// </summary>
        void VipPortalButton(Rect r, bool violet = true)
        {
            if (!VipReviewActive) StoreCatalog.PreparePortal(false);
            bool loading = StoreCatalog.PortalLoading, failed = !string.IsNullOrEmpty(StoreCatalog.PortalError);
            bool enabled = !loading && (failed || VipReviewActive || !string.IsNullOrEmpty(StoreCatalog.PortalUrl));
            string label = loading ? "LOADING..." : failed ? "TRY AGAIN" : "MANAGE SUBSCRIPTION";
            if (!VipButton(r, label, violet, enabled)) return;
            // A retry calls PreparePortal with true. A successful click opens the URL and then
            // clears it, so the button stays disabled until a new URL arrives.
            if (failed) StoreCatalog.PreparePortal(true);
            else { StoreCatalog.OpenUrl(StoreCatalog.PortalUrl); StoreCatalog.PortalUrl = null; }
        }
        /// <summary>
        /// Pinning the clock at 10 in review makes every animation driven by it render the same
        /// frame each time.
        /// </summary>
        float VipClock => VipReviewActive ? 10f : Time.unscaledTime;
        /// <summary>
        /// Linear 0..1 progress since the tab changed. For example, with duration 0.4 and 0.2 s
        /// elapsed it returns 0.5, reaching 1 after 0.4 s.
        /// </summary>
        float VipTabProgress(float duration) => VipReviewActive ? 1 : Mathf.Clamp01((Time.unscaledTime - vipTabAt) / duration);
        /// <summary>
        /// The checks run in priority order and the first failing condition decides the label. Only
        /// when everything is available does vipGiftStep choose between the two confirm or pay
        /// labels and the browser message used at step 2.
        /// </summary>
        string VipGiftAction(bool ready)
        {
            if (!VipSignedIn) return "SIGN IN";
            if (!VipStoreAllowed) return "UNAVAILABLE IN APP";
            if (StoreCatalog.Data == null) return StoreCatalog.Loading ? "LOADING..." : "STORE UNAVAILABLE";
            if (!VipCatalogOpen) return "OPENS SOON";
            if (vipGiftStep != 2) return ready ? "PAY FOR THE GIFT" : "CONFIRM THE RECIPIENT";
            return "COMPLETE PAYMENT IN YOUR BROWSER";
        }
        /// <summary>
        /// Draws a benefit card: a fill, a 1 px border and a 1 px highlight line under the top
        /// edge. A tile taller than 120 px stacks the icon above the value; a shorter one puts them
        /// side by side.
        /// </summary>
        void VipBenefitTile(Rect r, int index)
        {
            VR(r, Art.Hex("1b203b")); VF(r, Art.Hex("4d426b"), 1f); VR(new Rect(r.x + 10f, r.y + 1f, r.width - 20f, 1f), Art.Hex("736088"));
            const float minText = 120;
            bool tall = r.height > minText;
            if (tall)
            {
                VipIcon(new Rect(r.center.x - 22f, r.y + 12f, 44f, 44f), VipBenefitIcons[index]);
                VipText(new Rect(r.x + 10f, r.y + 61f, r.width - 20f, 30f), VipBenefitValues[index], 25f, VGold, false, TextAnchor.MiddleCenter, false, true);
            }
            else
            {
                // The 36 px icon starts 40 px left of centre and the 42 px value box starts 40 px
                // after it, so the pair spans about 82 px roughly centred on the tile.
                float left = r.center.x - 40f;
                VipIcon(new Rect(left, r.y + 12f, 36f, 36f), VipBenefitIcons[index]);
                VipText(new Rect(left + 40f, r.y + 12f, 42f, 36f), VipBenefitValues[index], 24f, VGold, false, TextAnchor.MiddleCenter, false, true);
            }
            // The label's top sits 96 px down on tall tiles and 56 px down on short ones, just
            // under whichever icon layout was used.
            VipText(new Rect(r.x + 10f, r.y + (tall ? 96 : 56), r.width - 20f, 38f), VipBenefitLabels[index], 15f, VIvory, false, TextAnchor.UpperCenter, true);
        }
        /// <summary>
        /// Draws only on Repaint and skips empty rects. One opaque 1x1 texture is cached per RGB
        /// key, for example (255,0,0) gives 255&lt;&lt;16 = 16711680. Alpha is left out of the key
        /// and applied through GUI.color multiplied by the current GUI.color alpha. A cached
        /// texture that has been destroyed fails the !swatch check and is rebuilt.
        /// </summary>
        void VR(Rect r, Color c) { if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return; Color32 value = c; int key = (value.r << 16) + (value.g << 8) + value.b; Texture2D swatch; if (!vipSwatches.TryGetValue(key, out swatch) || !swatch) { swatch = new Texture2D(1, 1, TextureFormat.RGBA32, false, false) { name = "VIP palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave }; value.a = 255; swatch.SetPixels32(new[] { value }); swatch.Apply(false, true); vipSwatches[key] = swatch; } Color old = GUI.color; GUI.color = new Color(1, 1, 1, c.a * old.a); GUI.DrawTexture(r, swatch); GUI.color = old; }
        /// <summary>
        /// Draws four strips of thickness t inside r. The corners are covered twice, so a
        /// translucent colour blends twice there.
        /// </summary>
        void VF(Rect r, Color c, float t = 2) { VR(new Rect(r.x, r.y, r.width, t), c); VR(new Rect(r.x, r.yMax - t, r.width, t), c); VR(new Rect(r.x, r.y, t, r.height), c); VR(new Rect(r.xMax - t, r.y, t, r.height), c); }

        /// <summary>
        /// Converts a rect from scroll-content coordinates to screen pixels by adding the scroll
        /// offset and then applying GUI.matrix to the min and max corners. This gives a correct box
        /// only while the matrix has no rotation or negative scale.
        /// </summary>
        Rect VipPhysical(Rect r)
        {
            r.position += vipDrawOffset;
            Vector3 min = GUI.matrix.MultiplyPoint3x4(r.min), max = GUI.matrix.MultiplyPoint3x4(r.max);
            return UnityEngine.Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
        /// <summary>
        /// Inside a scroll view mouse is in content space, so adding vipDrawOffset returns it to
        /// screen space before testing it against the screen-space viewport. Controls scrolled out
        /// of view therefore do not react.
        /// </summary>
        bool VipPointVisible(Rect r) { return r.Contains(mouse) && (!vipInsideScroll || vipClip.Contains(mouse + vipDrawOffset)); }
        /// <summary>
        /// Consumes the pending left click by clearing clicked, and uses the MouseDown event. Any
        /// later control in the same pass then sees no click, so one click triggers at most one
        /// control.
        /// </summary>
        bool VipClick(Rect r)
        {
            if (!GUI.enabled || VipBusy || !VipPointVisible(r)) return false;
            if (!clicked || clickButton != 0) return false;
            clicked = false; if (Event.current.type == EventType.MouseDown) Event.current.Use(); return true;
        }
        /// <summary>
        /// Both styles are created once and shared. Callers overwrite fontSize, fontStyle,
        /// alignment and colours on them each time, so every user must set every property it
        /// depends on.
        /// </summary>
        GUIStyle VipStyle(bool heading)
        {
            if (vipTextStyle == null) vipTextStyle = new GUIStyle { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"), fontStyle = FontStyle.Normal, padding = new RectOffset(), margin = new RectOffset(), richText = false, clipping = TextClipping.Clip };
            if (vipHeadingStyle == null) vipHeadingStyle = new GUIStyle(vipTextStyle) { font = ClassSelectionArt03.HeadingFont };
            return heading ? vipHeadingStyle : vipTextStyle;
        }
        /// <summary>
        /// Returns the wrapped height of the localised text, rounded up, with the width kept at 1
        /// or more. It changes the shared body style as a side effect.
        /// </summary>
        float VipMeasure(string text, float width, int size, bool bold = false)
        {
            GUIStyle s = VipStyle(false); s.fontSize = size; s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; s.wordWrap = true;
            return Mathf.Ceil(s.CalcHeight(new GUIContent(Loc.T(text)), Mathf.Max(1f, width)));
        }
        void VipText(Rect r, string text, float size, Color color, bool heading = false, TextAnchor align = TextAnchor.UpperLeft, bool wrap = false, bool bold = false)
        {
            GUIStyle s = VipStyle(heading); s.fontStyle = !heading && bold ? FontStyle.Bold : FontStyle.Normal; GUIContent content = new GUIContent(Loc.T(text));
            s.alignment = align; s.wordWrap = wrap; s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = color;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = color; s.fontSize = Mathf.RoundToInt(size);
            // Unwrapped text that is too wide is shrunk in proportion. For example, size 20 with a
            // 200 px label in a 150 px rect gives floor(20*150/200) = 15, with a floor of 13 for
            // body text and 11 for headings.
            if (!wrap) { float labelWidth = s.CalcSize(content).x; if (labelWidth > r.width) s.fontSize = Mathf.Max(heading ? 11 : 13, Mathf.FloorToInt(size * r.width / labelWidth)); }
            GUI.Label(r, content, s);
        }
        /// <summary>
        /// Hover eases towards 0 or 1 at 1/0.13 per second, so a full fade takes 0.13 s. It is
        /// updated only on Repaint, so it advances once per frame, and it snaps in review. The
        /// click is reported only if the button is enabled.
        /// </summary>
        bool VipButton(Rect r, string label, bool violet = true, bool enabled = true)
        {
            enabled &= GUI.enabled && !VipBusy;
            bool hovered = enabled && VipPointVisible(r), pressed = hovered && GameInput.LMB;
            // Hover state is keyed by tab, position and label, so a button that moves or relabels
            // starts a new entry at 0.
            string key = vipTab + ":button:" + r.x + ":" + r.y + ":" + label;
            if (!vipHover.TryGetValue(key, out float hover)) hover = 0f;
            if (Event.current.type == EventType.Repaint) { hover = VipReviewActive ? hovered ? 1 : 0 : Mathf.MoveTowards(hover, hovered ? 1 : 0, GuiDt / 0.13f); vipHover[key] = hover; }
            ClassSelectionArt03.DrawButton(r, violet, hover, pressed, enabled);
            Rect inside = Inset03(r, vipCompact ? 12 : 22, 4);
            int fontSize = vipCompact ? 14 : 17; GUIStyle measured = VipStyle(true); measured.fontSize = fontSize; measured.wordWrap = false;
            // If the label fits at 17 (14 when compact) in the heading font, it is drawn as a
            // heading. Otherwise it uses the bold body font at 19 (16 when compact), and VipText
            // then shrinks it to fit.
            bool fits = measured.CalcSize(new GUIContent(Loc.T(label))).x <= inside.width;
            VipText(inside, label, fits ? fontSize : vipCompact ? 16 : 19, enabled ? violet ? VIvory : VInk : VMuted, fits, TextAnchor.MiddleCenter, false, !fits);
            return enabled && VipClick(r);
        }
        /// <summary>
        /// Must be paired with VipEndScroll. It saves the skin and the screen-space mouse, then
        /// clamps the scroll to 0..content minus viewport. For example, content 500 in a 300 px
        /// viewport allows 0..200.
        /// </summary>
        void VipBeginScroll(Rect viewport, float contentHeight)
        {
            vipPreviousSkin = GUI.skin; GUI.skin = Class03ScrollSkin(); vipClip = viewport; vipScrollMouse = mouse;
            vipScrollCandidate = false;
            float maximum = Mathf.Max(0f, contentHeight - viewport.height); vipScroll.y = Mathf.Clamp(vipScroll.y, 0f, maximum);
            if (!VipReviewActive && TouchControls.Active && !VipBusy)
            {
                Event e = Event.current;
                // On touch, a left press inside an overflowing viewport starts a drag and marks it
                // as a candidate that VipEndScroll may cancel.
                if (maximum > 0f && e.type == EventType.MouseDown && e.button == 0 && viewport.Contains(mouse)) { vipScrollDragging = vipScrollCandidate = true; vipScrollDragY = mouse.y; vipScrollDragStart = vipScroll.y; }
                // Dragging the finger up scrolls down. For example, starting at scroll 50 with the
                // press at y 400 and the finger now at 350 gives 100. The pending click is
                // cancelled so the drag does not also press a control.
                if (vipScrollDragging && e.type == EventType.MouseDrag) { vipScroll.y = Mathf.Clamp(vipScrollDragStart + vipScrollDragY - mouse.y, 0f, maximum); clicked = false; e.Use(); }
                if (e.type == EventType.MouseUp || !Application.isFocused) vipScrollDragging = false;
            }
            // The content is 18 px narrower than the viewport, leaving room for the vertical bar,
            // which is shown only when the content overflows.
            vipScroll = GUI.BeginScrollView(viewport, vipScroll, new Rect(0, 0, viewport.width - 18f, Mathf.Max(contentHeight, viewport.height)), false, maximum > 0f);
            // Everything drawn until VipEndScroll sees mouse in content coordinates, which is
            // screen mouse minus viewport position plus scroll.
            vipDrawOffset = new Vector2(viewport.x - vipScroll.x, viewport.y - vipScroll.y); mouse = vipScrollMouse - vipDrawOffset; vipInsideScroll = true;
        }
        void VipEndScroll()
        {
            // If a control inside the view used the press or consumed the click, the drag started
            // this pass is dropped, so tapping a button does not also scroll.
            if (vipScrollCandidate && (Event.current.type == EventType.Used || !clicked)) vipScrollDragging = false;
            GUI.EndScrollView(); GUI.skin = vipPreviousSkin; mouse = vipScrollMouse; vipDrawOffset = Vector2.zero; vipInsideScroll = false;
        }
        /// <summary>
        /// In review or when busy, the value is drawn as plain text and returned unchanged.
        /// Otherwise the field is disabled while the pointer is outside the scroll clip, and the
        /// finally block restores GUI.enabled on every return.
        /// </summary>
        string VipTextField(Rect r, string value, int max, string id)
        {
            value ??= ""; VR(r, VIvory); VF(r, new Color(0.58f, 0.44f, 0.68f), 1f);
            if (VipReviewActive || VipBusy) { Rect placeholderText = Inset03(r, 12, 2); VipText(placeholderText, Loc.Raw(value), vipCompact ? 16 : 22, VInk, false, TextAnchor.MiddleLeft); return value; }
            bool visible = !vipInsideScroll || vipClip.Contains(mouse + vipDrawOffset);
            bool old = GUI.enabled; GUI.enabled &= visible;
            try
            {
            if (TouchControls.Active)
            {
                bool wasClicked = clicked;
                // Hiding the pending click while the pointer is outside the clip stops a tap there
                // from activating this field. Restoring it afterwards lets other controls still
                // receive the click.
                if (!visible) clicked = false;
                string mobileValue = TF(Inset03(r, 8, 4), value, max, MobileText.Kind.Text, id);
                if (!visible) clicked = wasClicked;
                return mobileValue;
            }
            // The style is copied once from the body style with backgrounds removed. Size and
            // colours are set again on each call because the VIP mode can change between frames.
            if (vipFieldStyle == null) vipFieldStyle = new GUIStyle(VipStyle(false)) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 2, 2), wordWrap = false };
            vipFieldStyle.fontSize = vipCompact ? 16 : 22; vipFieldStyle.fontStyle = FontStyle.Normal;
            vipFieldStyle.normal.textColor = vipFieldStyle.hover.textColor = vipFieldStyle.active.textColor = vipFieldStyle.focused.textColor = VInk;
            vipFieldStyle.normal.background = vipFieldStyle.hover.background = vipFieldStyle.active.background = vipFieldStyle.focused.background = null;
            // The control is named so that a focused field gets a 2 px violet border.
            GUI.SetNextControlName(id); if (GUI.GetNameOfFocusedControl() == id) VF(r, VViolet, 2);
            return GUI.TextField(Inset03(r, 2, 2), value, max, vipFieldStyle);
            }
            finally { GUI.enabled = old; }
        }
        /// <summary>
        /// Closes the VIP panel and the keyboard, then moves a living player to spawn with zero
        /// velocity, 3 units of invulnerability and a camera snap. It then leaves guest mode, flags
        /// a pending migration and reopens class choosing at gate step 0 with focus.
        /// </summary>
        void VipSignIn()
        {
            vipOpen = false;
            MobileText.Close();
            Player p = Player.I;
            if (p && !p.dead) { p.transform.position = World.Spawn; p.vel = Vector3.zero; p.invuln = 3; if (PixelCamera.I) PixelCamera.I.SnapTo(p.transform.position); }
            Online.Guest = false; Game.PendingMigration = true; Game.ChoosingClass = true; gateStep = 0; gateFocus = true;
            Online.Status = ""; Class03ConsumeInput();
        }

        // The Vital Arc sits above the player's head and is drawn only when it
        // fits entirely inside SafeFrame.
        public static bool VitalArcVisible06 { get; private set; }
        /// <summary>
        /// These static snapshots are cleared by ResetVitalArcDiagnostics06 on each repaint and
        /// filled only when DrawVitalArc06 actually draws, so they describe the last rendered
        /// frame.
        /// </summary>
        public static Rect VitalArcRect06 { get; private set; }
        public static float VitalArcHealth06 { get; private set; }
        public static float VitalArcEnergy06 { get; private set; }
        public static bool VitalArcReady06 { get; private set; }
        public static float VitalArcGlow06 { get; private set; }
        public static int VitalArcDrawFrame06 { get; private set; }
        static bool VitalArcFinite06(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Takes feet and head in GUI pixel coordinates with z as depth. It rejects non-finite
        /// values, points at or behind the camera, an empty viewport and feet outside it. The box
        /// is never clamped: it must fit whole or the method returns false.
        /// </summary>
        public static bool TryVitalArcRect06(Vector3 feet, Vector3 head, Rect viewport, float pixelRatio, out Rect bounds)
        {
            bounds = new Rect();
            if (!VitalArcFinite06(feet.x) || !VitalArcFinite06(feet.y) || !VitalArcFinite06(feet.z) || feet.z <= 0f ||
                !VitalArcFinite06(head.x) || !VitalArcFinite06(head.y) || !VitalArcFinite06(head.z) || head.z <= 0f ||
                viewport.width <= 0f || viewport.height <= 0f || !viewport.Contains(new Vector2(feet.x, feet.y))) return false;
            // A bad pixel ratio falls back to 1, and any ratio is then clamped to 0.5..4.
            if (!VitalArcFinite06(pixelRatio) || pixelRatio <= 0f) pixelRatio = 1f;
            pixelRatio = Mathf.Clamp(pixelRatio, 0.5f, 4f);
            float tagHeight = Mathf.Abs(head.y - feet.y);
            if (tagHeight < 2f * pixelRatio) return false;
            // Example with ratio 1, feet (400,300), head y 240 and a 1280x720 viewport: tagHeight
            // 60, width max(87,68) = 87, under the min(230.4,384) cap. Height is about 44.86,
            // giving bounds (356, 265, 87, 45).
            float width = Mathf.Max(tagHeight * 1.45f, 68f * pixelRatio);
            width = Mathf.Min(width, Mathf.Min(viewport.height * 0.32f, viewport.width * 0.3f));
            float height = width / 1.939394f;
            bounds = new Rect(Mathf.Round(feet.x - width * 0.5f), Mathf.Round(feet.y + width * 0.11f - height), Mathf.Round(width), Mathf.Round(height));
            return bounds.width >= 20f && bounds.height >= 10f && bounds.xMin >= viewport.xMin && bounds.xMax <= viewport.xMax && bounds.yMin >= viewport.yMin && bounds.yMax <= viewport.yMax;
        }
        /// <summary>
        /// Runs only on Repaint and must come before DrawVitalArc06 in the same pass, or it would
        /// wipe that frame's values.
        /// </summary>
        void ResetVitalArcDiagnostics06()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            VitalArcVisible06 = false; VitalArcRect06 = new Rect(); VitalArcHealth06 = VitalArcEnergy06 = VitalArcGlow06 = 0f; VitalArcReady06 = false; VitalArcDrawFrame06 = Time.frameCount; // exact per rendered frame, not call-site execution count
        }
        /// <summary>
        /// Hidden whenever any menu, modal, travel, pause or class choice is active. Hiding resets
        /// the glow, so it fades in again when the arc returns.
        /// </summary>
        void DrawVitalArc06(Player p)
        {
            if (Event.current.type != EventType.Repaint) return; // Layout/Repaint/Input can replay IMGUI; draw once per GPU frame.
            if (!VitalArcSettings06.Enabled || p == null || p.dead || Game.Traveling || Game.ChoosingClass ||
                !PixelCamera.I || settingsOpen || Game.Paused || PauseMenuVisible || invOpen || talentsOpen || featsOpen ||
                elementalsOpen || discordOpen || lbOpen || mapOpen || helpOpen || notesOpen || protOpen || devOpen || vipOpen ||
                NpcModalVisible || Boons.Choosing) { vitalArcGlow06 = 0f; return; }
            Rect frame = SafeFrame.Frame;
            Vector3 footPosition = PixelCamera.I.WorldToGUI(p.Pos), headPosition = PixelCamera.I.WorldToGUI(p.Pos + Vector3.up * 2.15f);
            if (!TryVitalArcRect06(footPosition, headPosition, frame, PauseDisplayMetrics.PixelRatio, out Rect screen)) { vitalArcGlow06 = 0f; return; }
            // A different player object restarts the glow from 0.
            if (vitalArcOwner06 != p) { vitalArcOwner06 = p; vitalArcGlow06 = 0f; }
            bool ready = !BlockingInput && VitalArcState06.UltimateReady(p);
            if (!ready) vitalArcGlow06 = 0f;
            else if (vitalArcStepFrame06 != Time.frameCount) vitalArcGlow06 = Mathf.MoveTowards(vitalArcGlow06, 1f, Time.unscaledDeltaTime * 5f);
            vitalArcStepFrame06 = Time.frameCount;
            // Converts screen pixels to GUI units relative to SafeFrame. For example, with frame x
            // 40, screen x 356 and ui 2 the result is 158.
            Rect gui = new Rect((screen.x - frame.x) / ui, (screen.y - frame.y) / ui, screen.width / ui, screen.height / ui);
            float health = VitalArcState06.Health(p), energy = VitalArcState06.Energy(p);
            // Diagnostics are published only when the art reports that it drew.
            if (!VitalArcArt06.Draw(gui, health, energy, vitalArcGlow06, Time.unscaledTime)) return;
            VitalArcVisible06 = true; VitalArcRect06 = screen; VitalArcHealth06 = health; VitalArcEnergy06 = energy; VitalArcReady06 = ready; VitalArcGlow06 = vitalArcGlow06;
        }
        // ---- Travel Station presentation ------------------------------------
        static int WaykeeperLevel(int index) { return Waykeeper.MinLevel[Mathf.Min(index, Waykeeper.MinLevel.Length - 1)]; }
        /// <summary>
        /// Shrinks every side by border. A border larger than half the size gives a negative width
        /// or height.
        /// </summary>
        static Rect StationInset(Rect rect, float border) { return new Rect(rect.x + border, rect.y + border, rect.width - border * 2f, rect.height - border * 2f); }
        /// <summary>
        /// In a linear colour space the colour is converted with color.linear before drawing.
        /// </summary>
        void StationRect(Rect rect, Color color) { Rect(rect, QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color); }
        void StationLine(Rect rect, Color color, float thickness = 1f)
        {
            StationRect(new Rect(rect.x, rect.y, rect.width, thickness), color);
            StationRect(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            StationRect(new Rect(rect.x, rect.y, thickness, rect.height), color);
            StationRect(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }
        void StationFrame(Rect rect, Color accent, bool ornate = false, float border = 12f) { TravelStationArt.DrawFrame(rect, accent, ornate, border); }
        /// <summary>
        /// Alpha is forced to 1, so the 0.95 passed by DrawStationClose draws fully opaque.
        /// </summary>
        void StationSurface(Rect rect, Color fill) { fill.a = 1f; TravelStationArt.DrawStone(rect, fill); }
        /// <summary>
        /// Sets fontSize on the shared style as a side effect. For example, size 24 with text 300
        /// px wide in 200 px returns 16, never below 10.
        /// </summary>
        int StationFont(string text, int size, float width)
        {
            style.fontSize = size;
            float measured = style.CalcSize(new GUIContent(SafeText(Loc.T(text)))).x;
            return measured > width ? Mathf.Max(10, Mathf.FloorToInt(size * width / measured)) : size;
        }
        void StationPixelText(float x, float y, string text, float pixel, Color color, bool center = true, bool shadow = true)
        {
            // The shadow sits 1 px down and right in black at 80% of the text alpha, and is not
            // linear-converted.
            if (shadow) PixelFont.Draw(x + 1f, y + 1f, text, pixel, new Color(0, 0, 0, color.a * .8f), center);
            PixelFont.Draw(x, y, text, pixel, QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color, center);
        }
        /// <summary>
        /// Greedy uppercase word wrap that retries up to 20 times, shrinking pixel by 0.12 until
        /// the lines fit maxLines, the height and the width, or pixel reaches 1.15 or less. A
        /// single word wider than the rect stays on its own line.
        /// </summary>
        float StationPixelBlock(Rect rect, string text, float pixel, Color color, int maxLines = 2)
        {
            string[] words = Loc.T(text).ToUpperInvariant().Split(' ');
            List<string> lines = new List<string>();
            for (int fit = 0; fit < 20; fit++)
            {
                lines.Clear();
                string line = "";
                foreach (string word in words)
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && PixelFont.Width(next, pixel) > rect.width) { lines.Add(line); line = word; }
                    else line = next;
                }
                if (line.Length > 0) lines.Add(line);
                bool fits = lines.Count <= maxLines && lines.Count * (pixel * 7 + 5f) <= rect.height + 5f;
                foreach (string candidate in lines) if (PixelFont.Width(candidate, pixel) > rect.width) fits = false;
                if (fits || pixel <= 1.15f) break;
                pixel -= .12f;
            }
            float advance = pixel * 7 + 5f;
            for (int i = 0; i < lines.Count; i++) StationPixelText(rect.center.x, rect.y + i * advance, lines[i], pixel, color, true);
            // Each line advances pixel*7+5, and the trailing gap is left out. For example, 2 lines
            // at pixel 3 return 47.
            return Mathf.Max(0, lines.Count * advance - 5f);
        }
        void DrawStationCompass(Rect rect, Color color)
        {
            // A diamond of bars one cell p tall, where p is the shorter side divided by 11,
            // lighter in the upper rows, plus four 2p squares at the north, south, west and east
            // edges.
            float p = Mathf.Min(rect.width, rect.height) / 11f;
            for (int i = -4; i <= 4; i++) { int arm = 4 - Mathf.Abs(i); if (arm > 0) StationRect(new Rect(rect.center.x - arm * p, rect.center.y + i * p, arm * p * 2, p), Color.Lerp(color, Color.white, i < 0 ? .6f : .1f)); }
            StationRect(new Rect(rect.center.x - p, rect.y + p * .5f, p * 2, p * 2), color);
            StationRect(new Rect(rect.center.x - p, rect.yMax - p * 2.5f, p * 2, p * 2), color);
            StationRect(new Rect(rect.x + p * .5f, rect.center.y, p * 2, p * 2), color);
            StationRect(new Rect(rect.xMax - p * 2.5f, rect.center.y, p * 2, p * 2), color);
        }
        /// <summary>
        /// Draws an X of twelve diagonal 2p squares each way, where p is the shorter side divided
        /// by 24. It returns true only for a pending left click while hovered, consuming that click
        /// and playing the UI sound.
        /// </summary>
        bool DrawStationClose(Rect rect)
        {
            bool hot = rect.Contains(mouse);
            StationSurface(rect, new Color(.025f, .035f, .055f, .95f)); StationFrame(rect, hot ? Art.Hex("b5f6ff") : Art.Hex("9299a2"), false, 7f);
            float p = Mathf.Min(rect.width, rect.height) / 24f;
            for (int i = 0; i < 12; i++) { StationRect(new Rect(rect.center.x - p * 6 + i * p, rect.center.y - p * 6 + i * p, p * 2, p * 2), Color.white); StationRect(new Rect(rect.center.x + p * 5 - i * p, rect.center.y - p * 6 + i * p, p * 2, p * 2), Color.white); }
            if (!hot || !clicked || clickButton != 0) return false;
            clicked = false; Sfx.Play("ui", .5f, .08f); return true;
        }
    }
}
