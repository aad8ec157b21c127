/*
 * Draws and drives an in-game editor that chooses which HUD parts stay visible in a minimal
 * profile, and a touch-sized email sign-in screen, plus a few pixel-art icons and an email button.
 * The HUD part selection is a bitmask and the profile is an on/off flag, both read lazily from
 * PlayerPrefs and cached in static fields. Every change is saved and then reapplied through
 * ApplyHudVisibility12, and BeginHudVisibility12 blanks cached rects of hidden parts while the
 * profile is on. The sign-in path runs from TryMobileEmailCommon21 to DrawMobileEmail21, which
 * picks a form from gateStep, computes a layout, draws the surface and then one form handler. Both
 * screens share the Hud's mouse and clicked state, changing it for their contents and restoring it
 * afterwards.
 */
using System;
using UnityEngine;
namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws a raised button with an envelope glyph and returns true once per left click while
        /// hovered; it sets clicked to false so no other control in the same pass also reacts to
        /// that click.
        /// </summary>
        bool MhEmailButton(Rect r)
        {
            bool hover = r.Contains(mouse);
            // Drop shadow offset by (2, 3) and drawn first so the face covers all of it but the
            // lower-right edge.
            Rect(new Rect(r.x + 2, r.y + 3, r.width, r.height), new Color(0, 0, 0, 0.35f));
            Rect(r, hover ? MhC("263049") : MhPanel);
            Frame(r, hover ? MhCream : MhC("9aa3b8"), hover ? 2 : 1);
            Rect env = new Rect(r.x + 40, r.center.y - UxSdSep, 34, 24);
            Rect(env, MhCream);
            // Draws the envelope flap as two dotted diagonals of eight 2x2 dots, one from each top
            // corner; each step moves 2 inward and 1.5 down, so they end near the middle and form
            // a V.
            for (int i = 0; i < 8; i++)
            {
                Rect(new Rect(env.x + i * 2, env.y + i * 1.5f, 2, 2), MhInk);
                Rect(new Rect(env.xMax - 2 - i * 2, env.y + i * 1.5f, 2, 2), MhInk);
            }
            Text(new Rect(r.x + 86, r.y, r.width - 96, r.height), "E-mail", 19,
                hover ? Color.white : MhCream, TextAnchor.MiddleLeft);
            // Only the primary button counts, and the click must land while the pointer is inside
            // r.
            if (hover && clicked && clickButton == 0)
            {
                clicked = false;
                Sfx.Play("ui", 0.6f, 0.08f);
                return true;
            }
            return false;
        }
        void MhPin(Vector2 a, float s)
        {
            // Pixel-art rows for MhIcon: each 'G' is one filled cell and '.' is left empty, so
            // this 6x8 grid has a round head and a stem.
            string[] p = { ".GGGG.", "GGGGGG", "GG..GG", "GG..GG", "GGGGGG", ".GGGG.", "..GG..", "..GG.." };
            MhIcon(a, s, p, MhGold);
        }
        void MhClock(Vector2 a, float s)
        {
            string[] p = { "..GGGG..", ".G....G.", "G..G...G", "G..G...G", "G..GGG.G", "G......G",
                           ".G....G.", "..GGGG.." };
            MhIcon(a, s, p, MhGold);
        }
        void MhTrash(Vector2 a, float s, Color c)
        {
            string[] p = { "...GG...", "GGGGGGGG", ".G.G.G.G", ".G.G.G.G", ".G.G.G.G",
                           ".G.G.G.G", ".GGGGGG." };
            // The trash can and shield use cell sizes 1.2 and 1.25 times s, so they draw larger
            // than the pin and clock for the same s.
            MhIcon(a, s * 1.2f, p, c);
        }
        void MhShield(Vector2 a, float s, Color c)
        {
            string[] p = { "GGGGGGGGGG", "G.G.GG.G.G", "G.G.GG.G.G", "G.G.GG.G.G", ".G.GGGG.G.",
                           ".G.G..G.G.", "..GGGGGG..", "...GGGG...", "....GG...." };
            MhIcon(a, s * 1.25f, p, c);
        }
        /// <summary>
        /// Renders a row-major character grid as squares of size s from top-left corner a; row y
        /// lands at a.y + y*s. Rows may differ in length, and any character other than 'G' is
        /// skipped.
        /// </summary>
        void MhIcon(Vector2 a, float s, string[] px, Color c)
        {
            for (int y = 0; y < px.Length; y++)
                for (int x = 0; x < px[y].Length; x++)
                    if (px[y][x] == 'G')
                        Rect(new Rect(a.x + x * s, a.y + y * s, s, s), c);
        }
        /// <summary>
        /// Lazily reads the saved part mask the first time it is needed; a negative hudParts12
        /// means it has not been read yet.
        /// </summary>
        public static HudPart12 MinimalParts12
        {
            get
            {
                if (hudParts12 < 0)
                {
                    int value = 0;
                    // A PlayerPrefs failure is swallowed and the mask falls back to 0, which
                    // selects no parts.
                    try { value = PlayerPrefs.GetInt(HudPartsKey12, 0); } catch { }
                    // Negative saved values become 0, and others keep only their low ten bits; for
                    // example, 1025 & 1023 gives 1.
                    hudParts12 = value < 0 ? 0 : value & 1023;
                }
                return (HudPart12)hudParts12;
            }
        }
        /// <summary>
        /// Whether the minimal profile is on. The cached hudMin uses -1 for not loaded, and after
        /// loading only a stored 1 counts as on.
        /// </summary>
        public static bool MinimalProfile12
        {
            get
            {
                if (hudMin < 0)
                {
                    hudMin = 0;
                    try { hudMin = PlayerPrefs.GetInt("ps_hudmin", 0); } catch { }
                }
                return hudMin == 1;
            }
            set
            {
                // The setter updates the cache first, so reads stay correct even if saving to
                // PlayerPrefs throws and the error is swallowed.
                hudMin = value ? 1 : 0;
                try { PlayerPrefs.SetInt("ps_hudmin", hudMin); PlayerPrefs.Save(); }
                catch { }
                if (I)
                {
                    I.pip11Obstacles.Clear();
                    I.pip11ObstacleBorn = -100;
                    I.ApplyHudVisibility12();
                }
            }
        }
        /// <summary>
        /// Combines the saved profile flag and mask. ShowDetail12 adds a condition: while
        /// MinimalHud is true, details show only if the minimal profile is also on.
        /// </summary>
        public static bool Show12(HudPart12 part) => Visible12(MinimalProfile12, MinimalParts12, part);
        static bool ShowDetail12(HudPart12 part) => Show12(part) && (!MinimalHud || MinimalProfile12);
        /// <summary>
        /// With minimal off, every part is visible. With it on, a part needs all of its bits
        /// selected, and 0 is never visible. For example, with selected 0b101, part 0b100 shows but
        /// 0b110 does not.
        /// </summary>
        public static bool Visible12(bool minimal, HudPart12 selected, HudPart12 part)
            => !minimal || (part != 0 && (selected & part) == part);
        static void SaveHudParts12(HudPart12 value)
        {
            // Masks to ten bits before caching, the same range the MinimalParts12 reader enforces,
            // so the cache and the stored value agree.
            hudParts12 = (int)value & 1023;
            try { PlayerPrefs.SetInt(HudPartsKey12, hudParts12); PlayerPrefs.Save(); }
            catch { }
            if (I)
            {
                I.pip11Obstacles.Clear();
                I.pip11ObstacleBorn = -100;
                I.ApplyHudVisibility12();
            }
        }
        /// <summary>
        /// Hiding the chat closes the mobile text sheet if one is up and clears all three chat
        /// flags together, so chat cannot keep focus while hidden. Hiding social resets emoteBarT
        /// to 0.
        /// </summary>
        void ApplyHudVisibility12()
        {
            if (!Show12(HudPart12.Chat))
            {
                if (mobileChatSheet) MobileText.Close();
                mobileChatSheet = chatFocus = chatOpen = false;
            }
            if (!Show12(HudPart12.Social)) emoteBarT = 0f;
        }
        /// <summary>
        /// Does nothing unless the minimal profile is on. Otherwise it sets the cached rects of
        /// each hidden part to an empty Rect, so code that tests those rects finds nothing there.
        /// </summary>
        void BeginHudVisibility12()
        {
            if (!MinimalProfile12) return;
            if (!Show12(HudPart12.RegionMap))
            {
                regionHudRect = regionHudMinimapRectPixels = default;
            }
            if (!Show12(HudPart12.Missions))
            {
                regionHudOnboardingRectPixels = streamTotemQuestsRectPixels = default;
            }
            if (!Show12(HudPart12.Social))
            {
                regionHudOnlineRectPixels = default;
                streamTotemVisible = false;
                streamTotemRectPixels = streamTotemDetailsRectPixels = default;
            }
            if (!Show12(HudPart12.VitalsSkills))
            {
                streamTotemDockRectPixels = streamTotemHealthRectPixels =
                    streamTotemEnergyRectPixels = default;
            }
            if (!Show12(HudPart12.Chat))
            {
                chat09Panel = chat09Viewport = chat09Input = default;
            }
        }
        /// <summary>
        /// Starts the editor at the top with no touch gesture in progress, clears any pending click
        /// and cancels keybind capture.
        /// </summary>
        void OpenHudEditor12()
        {
            hudEditorOpen12 = true;
            hudEditorScroll12 = Vector2.zero;
            hudTouchTracking12 = false;
            clicked = false;
            Keybinds.CancelCapture();
        }
        /// <summary>
        /// The desktop layout uses two columns from a width of 700 and one column below that.
        /// </summary>
        int HudEditorColumns12(float width)
            => width >= 700f ? 2 : 1;
        float HudTouchDensity12()
            => PauseDisplayMetrics.PixelRatio;
        /// <summary>
        /// Converts the width using ui and pixel density before applying the 440 breakpoint. For
        /// example, width 1000, ui 1 and density 2 give 500, so two columns.
        /// </summary>
        int HudTouchColumns07(float width)
            => width * ui / HudTouchDensity12() >= 440 ? 2 : 1;
        /// <summary>
        /// Below 330 in the same scaled units, the three footer buttons stack vertically instead of
        /// sharing one row.
        /// </summary>
        bool HudTouchFooterStack07(float width)
            => width * ui / HudTouchDensity12() < 330;
        /// <summary>
        /// Total scrollable height of the editor. It must match the row math in DrawHudEditor12,
        /// which clamps scrolling and sizes the scroll view with it.
        /// </summary>
        float HudEditorContentHeight12(float width)
        {
            if (TouchControls.Active)
            {
                // On touch, sizes are given in units of density/ui, and ui is clamped to at least
                // 0.01 so it never divides by zero. The 16-unit inset matches the scrollbar
                // reserve used when drawing.
                float unit = HudTouchDensity12() / Mathf.Max(0.01f, ui);
                float scaledWidth = width - 16 * unit;
                // Header plus 44 per row of parts plus the footer: 168 when stacked, 56 in one
                // row. For example, 10 parts in 2 columns give 5 rows, which is 220 before scaling
                // by unit.
                return (UxSdBar
                    + Mathf.Ceil(HudParts12.Length / (float)HudTouchColumns07(scaledWidth))
                    * 44f
                    + (HudTouchFooterStack07(scaledWidth)
                        ? 168f
                        : 56f)) * unit;
            }
            // On desktop: a fixed 88 header, MobileTouch per row of parts and 60 for the footer.
            return 88f
                + Mathf.Ceil(HudParts12.Length / (float)HudEditorColumns12(width - UxPauseSessionTitle))
                * MobileTouch
                + 60f;
        }
        float HudEditorWindowHeight12(float width)
            => UxCdFeatureRowsH + HudEditorContentHeight12(width);
        /// <summary>
        /// Draws the editor inside a scroll view. On touch it turns finger drags into scrolling and
        /// short taps into clicks, and it changes the shared mouse and clicked values only for the
        /// content, restoring them in finally.
        /// </summary>
        void DrawHudEditor12(Player p, Rect body, Color accent)
        {
            bool touch = TouchControls.Active;
            float density = touch ? HudTouchDensity12() : 1f;
            float unit = density / Mathf.Max(0.01f, ui);
            float content = HudEditorContentHeight12(body.width);
            // Width is taken from the content only when it overflows and a scrollbar appears; that
            // width is 16 units on touch and UxPauseSessionTitle on desktop.
            float reserve = content > body.height ? touch ? 16 * unit : UxPauseSessionTitle : 0f;
            float contentWidth = body.width - reserve;
            // Clamps any saved scroll so that, when the content shrinks, it never points past the
            // end.
            hudEditorScroll12.y = Mathf.Clamp(
                hudEditorScroll12.y, 0f, Mathf.Max(0f, content - body.height));
            // Saves the outer pointer and click state so the finally block can restore them for
            // controls drawn after the editor.
            Vector2 outerMouse = mouse;
            bool outerClicked = clicked;
            bool bodyHit = new Rect(
                body.x, body.y, contentWidth, body.height).Contains(mouse);
            if (touch)
            {
                Event gestureEvent = Event.current;
                // A touch press inside the content area starts tracking a gesture and holds back
                // the click, so a press that turns into a scroll does not also toggle a row.
                if (gestureEvent.type == EventType.MouseDown
                    && gestureEvent.button == 0
                    && bodyHit)
                {
                    hudTouchTracking12 = true;
                    hudTouchMoved12 = false;
                    hudTouchStart12 = mouse;
                    hudTouchScrollStart12 = hudEditorScroll12.y;
                    clicked = false;
                }
                if (gestureEvent.type == EventType.MouseDrag && hudTouchTracking12)
                {
                    // The drag becomes a scroll once it moves more than 6*density/ui in GUI units;
                    // the squares are compared, so no square root is needed.
                    if ((mouse - hudTouchStart12).sqrMagnitude * ui * ui > 36 * density * density)
                        hudTouchMoved12 = true;
                    // Content follows the finger. For example, starting at scroll 100, dragging up
                    // by 50 gives 150, clamped to the scrollable range.
                    if (hudTouchMoved12)
                        hudEditorScroll12.y = Mathf.Clamp(
                            hudTouchScrollStart12 - mouse.y + hudTouchStart12.y,
                            0f,
                            Mathf.Max(0f, content - body.height));
                    clicked = false;
                    // The drag event is used here so the scroll view and other controls do not
                    // handle it again.
                    gestureEvent.Use();
                }
                if (gestureEvent.type == EventType.MouseUp && hudTouchTracking12)
                {
                    // On release, a click is produced only if the finger never passed the drag
                    // threshold, ended inside the content, and stayed within the UxSdBar radius of
                    // where it pressed.
                    clicked = !hudTouchMoved12 && bodyHit && (mouse - hudTouchStart12)
                        .sqrMagnitude * ui * ui <= UxSdBar * density * density;
                    clickButton = 0;
                    hudTouchTracking12 = false;
                }
            }
            var previousSkin = GUI.skin;
            GUI.skin = Class03ScrollSkin();
            hudEditorScroll12 = GUI.BeginScrollView(
                body, hudEditorScroll12,
                new Rect(0, 0, contentWidth, Mathf.Max(body.height, content)),
                false, content > body.height, GUIStyle.none,
                GUI.skin.verticalScrollbar);
            try
            {
                // Moves the pointer into content coordinates (adding the scroll offset). When the
                // pointer is outside the body it is placed far off-screen, so no row shows hover.
                mouse = bodyHit ? outerMouse - body.position + hudEditorScroll12
                    : new Vector2(-10000f, -10000f);
                // Clicks are dropped outside the body and during Repaint, so toggles act only on
                // input events.
                if (!bodyHit || Event.current.type == EventType.Repaint) clicked = false;
                float rowY;
                if (touch)
                {
                    Rect minimalRow = new Rect(0, 0, contentWidth, UxTabsButtonH * unit);
                    bool minimalSwitch = MSwitchCard(minimalRow, "Minimal HUD",
                        "Only selected elements remain visible", MinimalProfile12,
                        accent, ui / density);
                    // The touch card can report its own toggle. A tap anywhere on the row also
                    // toggles; that path clears the click itself and plays the sound, which the
                    // card does not do in that case.
                    if (minimalSwitch
                        || (minimalRow.Contains(mouse) && clicked && clickButton == 0))
                    {
                        if (!minimalSwitch)
                        {
                            clicked = false;
                            Sfx.Play("ui", 0.5f, 0.08f);
                        }
                        MinimalProfile12 = !MinimalProfile12;
                    }
                    rowY = UxSdBar * unit;
                }
                else
                {
                    Rect minimalRow = new Rect(0, 0, contentWidth, UxSdBar);
                    SettingRow(minimalRow, "Minimal HUD",
                        "Only selected elements remain visible", false);
                    if (Switch(new Rect(minimalRow.xMax - 70f,
                        minimalRow.y + 14f, 70f, UxHdAccount),
                        MinimalProfile12, accent)) MinimalProfile12 = !MinimalProfile12;
                    rowY = 88f;
                }
                // Columns are based on body.width without the scrollbar reserve, the same input
                // HudEditorContentHeight12 uses, so the row counts in both places agree.
                int columns = touch
                    ? HudTouchColumns07(body.width - 16 * unit)
                    : HudEditorColumns12(body.width - UxPauseSessionTitle);
                float margin = touch ? 8 * unit : 16f;
                float touchRow = 44f * unit;
                // Column width leaves a margin between columns. For example, width 600 with 2
                // columns and margin 16 gives (600-16)/2 = 292.
                float elementW = (contentWidth - margin * (columns - 1)) / columns;
                for (int i = 0; i < HudParts12.Length; i++)
                {
                    // Items fill rows left to right: index i goes to column i % columns and row i
                    // / columns. On touch each card is 4 units shorter than its row step, which
                    // leaves a gap.
                    Rect row = new Rect(i % columns * (elementW + margin),
                        rowY + i / columns * (touch ? touchRow : MobileTouch),
                        elementW,
                        (touch ? touchRow : MobileTouch) - (touch ? 4 * unit : 0));
                    // On touch the hit area is the full row step, gap included, so a tap between
                    // cards still counts for the card above.
                    Rect rowHit = new Rect(row.position,
                        new Vector2(row.width, touch ? touchRow : row.height));
                    bool enabled = (MinimalParts12 & HudParts12[i]) != 0;
                    bool switched;
                    if (touch)
                    {
                        switched = MSwitchCard(row, HudPartLabels12[i], null, enabled,
                            accent, ui / density);
                    }
                    else
                    {
                        SettingRow(row, HudPartLabels12[i], null, true);
                        switched = Switch(new Rect(row.xMax - 70f,
                            row.y + 7f, 70f, UxHdAccount),
                            enabled, accent);
                    }
                    if (switched || (rowHit.Contains(mouse) && clicked && clickButton == 0))
                    {
                        if (!switched)
                        {
                            clicked = false;
                            Sfx.Play("ui", 0.5f, 0.08f);
                        }
                        // XOR flips just this part's bit. For example, 0b011 ^ 0b010 gives 0b001.
                        SaveHudParts12(MinimalParts12 ^ HudParts12[i]);
                    }
                }
                // The footer starts below the last row, using the same ceil(count / columns) as
                // the height calculation, plus a spacer.
                float actionY = rowY;
                actionY += Mathf.Ceil(HudParts12.Length / (float)columns)
                    * (touch ? touchRow : MobileTouch);
                actionY += touch ? UxSdSep * unit : UxSdSep;
                if (touch)
                {
                    int fontSize = Mathf.CeilToInt(14f * unit);
                    float buttonH = 44f * unit;
                    float segmentH = UxTabsButtonH * unit;
                    bool stackedFooter = HudTouchFooterStack07(body.width - 16 * unit);
                    // In one row, three buttons and two gaps of 8 units fill the width exactly,
                    // (contentWidth - 16u)/3 each; when stacked, each button takes the full width,
                    // placed at segmentH*i.
                    float actionW = stackedFooter ? contentWidth
                        : (contentWidth - 16 * unit) / 3;
                    string[] actionLabels = { "Select all", "Reset minimal HUD", "Back" };
                    for (int i = 0; i < 3; i++)
                    {
                        Rect action = new Rect(stackedFooter ? 0f
                            : i * (actionW + 8 * unit), actionY + (stackedFooter ? segmentH * i : 0f),
                            actionW, buttonH);
                        // The label is wrapped to at most two lines so it fits the button width
                        // minus its padding.
                        string label = HudFooterLabel07(
                            actionLabels[i], fontSize, actionW - UxSdSep * unit);
                        if (Button(action, label, fontSize, true))
                        {
                            // Index 0 selects every part, 1 clears the mask to none, and 2 closes
                            // the editor and consumes the click.
                            if (i == 0) SaveHudParts12(HudPart12.All);
                            else if (i == 1) SaveHudParts12(HudPart12.None);
                            else { hudEditorOpen12 = false; clicked = false; }
                        }
                    }
                }
                else
                {
                    // Desktop footer: three equal buttons with two gaps of 10, so each is
                    // (contentWidth-20)/3 wide.
                    float actionW = (contentWidth - 20) / 3f;
                    if (Button(new Rect(0, actionY, actionW, 44f),
                        "Select all", touch ? 18 : 14, true))
                        SaveHudParts12(HudPart12.All);
                    if (Button(new Rect(actionW + 10, actionY, actionW, 44f),
                        "Reset minimal HUD", touch ? 18 : 14, true))
                        SaveHudParts12(HudPart12.None);
                    if (Button(new Rect((actionW + 10) * 2, actionY, actionW, 44f),
                        "Back", touch ? 18 : 14, true))
                    {
                        hudEditorOpen12 = false;
                        clicked = false;
                    }
                }
            }
            finally
            {
                // Runs even if drawing throws, so the scroll view is always ended and the skin and
                // pointer are restored. The outer click comes back only outside the body and
                // outside Repaint, so a click used inside is not revived.
                GUI.EndScrollView();
                GUI.skin = previousSkin;
                mouse = outerMouse;
                if (!bodyHit && Event.current.type != EventType.Repaint)
                    clicked = outerClicked;
            }
        }
        /// <summary>
        /// Returns a cached single-line, unpadded caption style and rebuilds it only when the
        /// requested size or the current font changes.
        /// </summary>
        GUIStyle HudCaptionStyle07(int size)
        {
            Font font = style.font ? style.font : GUI.skin.font;
            if (hudCompactCaption07 == null || hudCompactCaption07.fontSize != size
                || hudCompactCaption07.font != font)
                hudCompactCaption07 = new GUIStyle(style)
                {
                    font = font,
                    fontSize = size,
                    wordWrap = false,
                    richText = false,
                    clipping = TextClipping.Clip,
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset(),
                    margin = new RectOffset(),
                    contentOffset = Vector2.zero
                };
            return hudCompactCaption07;
        }
        /// <summary>
        /// Passes the label through Loc.T, wraps it to at most two lines at this width using the
        /// caption style, and returns the text through Loc.Raw.
        /// </summary>
        string HudFooterLabel07(string label, int size, float width)
            => Loc.Raw(ChatText09.Wrap(Loc.T(label), HudCaptionStyle07(size), width, 2).text);
        /// <summary>
        /// Draws up to two wrapped title lines clipped to rect, 16*unit apart, each line in a box
        /// 24*unit tall. The shared style is swapped in and restored even if drawing fails.
        /// </summary>
        void HudCompactTitle07(Rect rect, Rect hitRect, string text, float unit)
        {
            int size = Mathf.CeilToInt(16f * unit);
            GUIStyle prior = style;
            GUIStyle captionStyle = HudCaptionStyle07(size);
            ChatText09.Layout layout = ChatText09.Wrap(Loc.T(text), captionStyle, rect.width, 2);
            GUI.BeginClip(rect);
            try
            {
                style = captionStyle;
                for (int i = 0; i < layout.lines.Length; i++)
                    Text(new Rect(0, i * 16 * unit, rect.width,
                        24f * unit),
                        Loc.Raw(layout.lines[i]), size, Art.Hex("f0e8d8"), TextAnchor.UpperLeft);
            }
            finally
            {
                style = prior;
                GUI.EndClip();
            }
        }
        /// <summary>
        /// Screen-pixel bounds of the last recorded sign-in panel, set by RecordAuth21 during
        /// Repaint.
        /// </summary>
        public Rect MobileAuthPanelPixels21 { get; private set; }
        static Rect AuthRect21(MobileAuthLayout21.Box b) => new Rect(b.x, b.y, b.w, b.h);
        /// <summary>
        /// Maps a GUI-space rect to screen pixels: the corner goes through GUI.matrix, and the size
        /// is scaled only by its vertical scale m11.
        /// </summary>
        Rect AuthPixels21(Rect r) => new Rect(
            GUI.matrix.MultiplyPoint(r.position), r.size * Mathf.Abs(GUI.matrix.m11));
        bool AuthReview21 => false;
        /// <summary>
        /// Used only on touch (AuthReview21 is false) and only for gateSteps 1 to 4. It returns
        /// false when this screen does not apply, so the caller can fall back to another gate UI.
        /// </summary>
        bool TryMobileEmailCommon21()
        {
            if (!TouchControls.Active && !AuthReview21) return false;
            if (gateStep < 1 || gateStep > 4) return false;
            float density = PauseDisplayMetrics.PixelRatio;
            float keyboardTop = 0f;
            return DrawMobileEmail21(density, keyboardTop);
        }
        bool DrawMobileEmail21(float density, float keyboardTop)
        {
            Rect safe = SafeFrame.Frame;
            // Rejects a bad density or a safe area smaller than 480x180 in density-independent
            // units and returns false, so nothing is drawn.
            if (!float.IsFinite(density) || density <= 0
                || safe.width / density < 480f || safe.height / density < 180f) return false;
            if (gateStep < 0 || gateStep > 4) return false;
            // The UI scale is based on the safe height in density-independent units, and the gate
            // scale values are set to match before the layout is computed.
            SetScale(safe.height / density);
            gateLayoutScale = ui;
            gate03BoardScale = 0.8f;
            // Maps gateStep to a form: 0 Identity, 1 Password, 2 Signup, 4 ProviderWait. Step 3 is
            // Reset when codeFor is "reset" and Code otherwise.
            MobileAuthLayout21.Form form = gateStep == 0 ? MobileAuthLayout21.Form.Identity
                : gateStep == 1 ? MobileAuthLayout21.Form.Password
                : gateStep == 2 ? MobileAuthLayout21.Form.Signup
                : gateStep == 4 ? MobileAuthLayout21.Form.ProviderWait
                : codeFor == "reset" ? MobileAuthLayout21.Form.Reset : MobileAuthLayout21.Form.Code;
            // This must run before Compute, because it updates the focused field index and tells
            // the layout whether the on-screen keyboard is in use.
            bool editing = AuthEditing21(form);
            MobileAuthLayout21.Layout l = MobileAuthLayout21.Compute(
                VW, VH, keyboardTop, form, editing, Gate24Ready);
            DrawAuthSurface21(l, form);
            gate03Style = gateStyle = mobileAuthPointLayout21 = true;
            bool priorEnabled = GUI.enabled;
            // In the garden layout, input is disabled while gate03ExitT is 0 or more, and a
            // pending Enter is masked the same way.
            if (l.garden) GUI.enabled = priorEnabled && gate03ExitT < 0f;
            try
            {
                // Enter can come from the mobile text sheet or from a Return or keypad Enter key.
                bool enter = TakeMobileEnter()
                    || (Event.current.type == EventType.KeyDown
                        && (Event.current.keyCode == KeyCode.Return
                            || Event.current.keyCode == KeyCode.KeypadEnter));
                if (l.garden) enter &= GUI.enabled;
                switch (form)
                {
                    case MobileAuthLayout21.Form.Identity: AuthIdentity21(l, enter); break;
                    case MobileAuthLayout21.Form.Password: AuthPassword21(l, enter); break;
                    case MobileAuthLayout21.Form.Signup: AuthSignup21(l, enter); break;
                    case MobileAuthLayout21.Form.Code:
                    case MobileAuthLayout21.Form.Reset: AuthCode21(l, enter); break;
                    case MobileAuthLayout21.Form.Recover: AuthRecover21(l, enter); break;
                }
                // Pixel rects are recorded only during Repaint, when the layout drawn on screen is
                // final.
                if (Event.current.type == EventType.Repaint) RecordAuth21(l, form);
            }
            finally { gate03Style = gateStyle = mobileAuthPointLayout21 = false;
                GUI.enabled = l.garden ? priorEnabled : true; }
            return true;
        }
        /// <summary>
        /// Finds which field's native text sheet is open for the form, matching the ids used by
        /// AuthField21. It sets mobileAuthFocus21 to that index and returns whether any sheet is
        /// open; focus stays unchanged when none is.
        /// </summary>
        bool AuthEditing21(MobileAuthLayout21.Form form)
        {
            int index = -1;
            switch (form)
            {
                case MobileAuthLayout21.Form.Identity:
                    if (MobileText.IsOpen("auth21-id")) index = 0;
                    break;
                case MobileAuthLayout21.Form.Password:
                    if (MobileText.IsOpen("auth21-login")) index = 0;
                    break;
                case MobileAuthLayout21.Form.Signup:
                    if (MobileText.IsOpen("auth21-name")) index = 0;
                    else if (MobileText.IsOpen("auth21-email")) index = 1;
                    else if (MobileText.IsOpen("auth21-signup-pass")) index = 2;
                    break;
                case MobileAuthLayout21.Form.Code:
                case MobileAuthLayout21.Form.Reset:
                    if (MobileText.IsOpen("auth21-code")) index = 0;
                    else if (MobileText.IsOpen("auth21-reset-pass")) index = 1;
                    break;
                case MobileAuthLayout21.Form.Recover:
                    if (MobileText.IsOpen("auth21-recover")) index = 0;
                    break;
                case MobileAuthLayout21.Form.ProviderName:
                    if (MobileText.IsOpen("auth21-provider-name")) index = 0;
                    break;
            }
            if (index >= 0) mobileAuthFocus21 = index;
            return index >= 0;
        }
        /// <summary>
        /// Draws the scenery, logo and panel, records the gate rects that other gate code reads,
        /// and resets the gate03 scroll state. It also blocks input behind the panel and draws the
        /// title.
        /// </summary>
        void DrawAuthSurface21(MobileAuthLayout21.Layout l, MobileAuthLayout21.Form form)
        {
            DrawGate03Scenery(false, 0);
            if (l.logo.h > 0) GUI.DrawTexture(AuthRect21(l.logo), Gate03Art.logo,
                ScaleMode.ScaleToFit);
            gateMainRect = AuthRect21(l.panel);
            gatePrimaryRect = AuthRect21(l.primary);
            gateStatusRect = AuthRect21(l.status);
            gateFieldRect = AuthRect21(l.fields[0]);
            gate03Scroll = Vector2.zero;
            gate03Scrolling = false;
            gate03RailHeld = false;
            if (!l.garden)
            {
                // With the keyboard up and a panel shorter than 128, a plain outlined fill
                // replaces the textured panel surface.
                if (l.keyboard && l.panel.h < 128f)
                {
                    Rect(gateMainRect, new Color(.035f, .043f, .1f, .96f));
                    Gate03Outline(gateMainRect, new Color(.56f, .37f, .83f, .9f));
                }
                else Gate03Surface(gateMainRect, Gate03Art.panel, l.panelCap);
            }
            else if (l.keyboard)
                Rect(new Rect(0, 0, VW, Mathf.Min(l.keyboardAvailable, l.panel.h + 6)),
                    new Color(.035f, .043f, .1f, .94f));
            Block(gateMainRect);
            string title = "Continue with email";
            // Each form gets its own title, and Password falls through to "Welcome back". No title
            // is drawn for Entry or the provider forms, when the keyboard is up, or when the
            // layout gives the title no height.
            if (form == MobileAuthLayout21.Form.Identity) title = "Continue with email";
            else if (form == MobileAuthLayout21.Form.Signup) title = "Create account";
            else if (form == MobileAuthLayout21.Form.Code) title = "Verify your email";
            else if (form == MobileAuthLayout21.Form.Reset) title = "Reset password";
            else if (form == MobileAuthLayout21.Form.Recover) title = "Recover account";
            else title = "Welcome back";
            bool titleShown = form != MobileAuthLayout21.Form.Entry
                && form != MobileAuthLayout21.Form.ProviderName
                && form != MobileAuthLayout21.Form.ProviderWait;
            if (titleShown && !l.keyboard && l.title.h > 0)
            {
                if (l.garden) Gate03Text(AuthRect21(l.title), title, 20,
                    Gate03Ivory, TextAnchor.MiddleCenter, true);
                else Gate03Pixel(AuthRect21(l.title), title,
                    l.title.h < 20 ? 2f : 2.7f, Gate03Ivory);
            }
        }
        /// <summary>
        /// Stores the panel, form name and action rects in screen pixels in a fixed order: primary,
        /// back, secondary, then fields 0 to 2. This needs l.fields to hold at least three boxes.
        /// </summary>
        void RecordAuth21(MobileAuthLayout21.Layout l, MobileAuthLayout21.Form form)
        {
            MobileAuthPanelPixels21 = AuthPixels21(AuthRect21(l.panel));
            MobileAuthForm21 = form.ToString();
            MobileAuthActionPixels21 = new[] {
                AuthPixels21(AuthRect21(l.primary)), AuthPixels21(AuthRect21(l.back)),
                AuthPixels21(AuthRect21(l.secondary)), AuthPixels21(AuthRect21(l.fields[0])),
                AuthPixels21(AuthRect21(l.fields[1])), AuthPixels21(AuthRect21(l.fields[2])) };
        }
        void AuthStatus21(MobileAuthLayout21.Layout l, string text, bool bad = false)
        {
            Rect r = AuthRect21(l.status);
            // Skips drawing when the status box is too short or there is no text.
            if (r.height < UxSdSep || string.IsNullOrEmpty(text)) return;
            // The style is built once, while its size and color are set on every call, so a
            // message can switch between red and dim.
            if (mobileAuthStatusStyle21 == null)
                mobileAuthStatusStyle21 = new GUIStyle(GUI.skin.label)
                {
                    wordWrap = true, richText = false,
                    alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip
                };
            mobileAuthStatusStyle21.fontSize = 14;
            mobileAuthStatusStyle21.normal.textColor = bad ? GRed : GDim;
            GUI.Label(r, Loc.T(text), mobileAuthStatusStyle21);
        }
        bool AuthButton21(MobileAuthLayout21.Box box, string text,
            bool enabled = true, bool primary = false)
        {
            // Boxes with no width or less than 44 tall are neither drawn nor pressable.
            if (box.w <= 0 || box.h < 44f) return false;
            bool pressed = Gate03Button(AuthRect21(box), text, 16, enabled, primary ? 1 : 0);
            // A press calls GameInput.SuppressPrimaryUntilRelease, which covers the rest of that
            // touch or click.
            if (pressed) GameInput.SuppressPrimaryUntilRelease();
            return pressed;
        }
        string AuthField21(MobileAuthLayout21.Layout l, int index, string value, string label,
            string id, MobileText.Kind kind, int max)
        {
            // An open native sheet for this field makes it the focused one, even if focus was set
            // elsewhere.
            if (MobileText.IsOpen(id)) mobileAuthFocus21 = index;
            // With the keyboard up, only the focused field is drawn; focus is clamped to the valid
            // field range, and other fields keep their value unchanged.
            if (l.keyboard && index != Mathf.Clamp(mobileAuthFocus21, 0, l.fieldCount - 1))
                return value;
            Rect r = AuthRect21(l.fields[index]);
            // Fields shorter than 44 are not drawn. In a cramped garden layout on touch, the
            // native text sheet is still polled, finishing it counts as Enter, and the value is
            // cut to max characters.
            if (r.height < 44f)
            {
                if (l.garden && l.insufficientSpace && TouchControls.Active)
                {
                    MobileText.Poll(id, ref value, out bool done);
                    if (done) mobileEnter = true;
                    if (value != null && value.Length > max) value = value.Substring(0, max);
                }
                return value;
            }
            if (l.keyboard && l.title.h > 0)
                Gate03Text(AuthRect21(l.title), label, 16, Gate03Ivory, TextAnchor.MiddleLeft, true);
            if (!l.keyboard && l.labels[index].h > 0)
                Gate03Text(AuthRect21(l.labels[index]), label, 13, GDim, TextAnchor.MiddleLeft, true);
            bool password = kind == MobileText.Kind.Password;
            if (password)
            {
                // Password fields give up 72 of width for a Show/Hide toggle at the right edge,
                // which is disabled while an online request is busy.
                Rect toggle = new Rect(r.xMax - UxSdBar, r.y, UxSdBar, 44f);
                r.width -= 72f;
                Gate03Outline(toggle, new Color(.73f, .52f, 1f, .5f));
                if (Gate03Button(toggle, showPass ? "Hide" : "Show", 14, !Online.Busy))
                    showPass = !showPass;
            }
            bool prior = GUI.enabled;
            GUI.enabled = prior && !Online.Busy;
            // A placeholder is used only with the keyboard up and no title box, and only for
            // password or garden fields. Otherwise an empty field gets its label drawn dimly
            // inside it.
            string placeholder = l.keyboard && l.title.h <= 0 && (password || l.garden)
                ? label : null;
            value = Gate03Field(r, value, max, kind, id, password && !showPass, label, placeholder);
            // On desktop, the first field takes keyboard focus once, after which gateFocus is
            // cleared.
            if (!TouchControls.Active && gateFocus && index == 0)
            {
                GUI.FocusControl(id);
                gateFocus = false;
            }
            if (string.IsNullOrEmpty(value) && placeholder == null)
                Gate03Text(new Rect(r.x + UxSdSep, r.y + 4f, r.width - 24f, r.height - 8f),
                    label, UxDeskReadPx, GDim, TextAnchor.MiddleLeft, true);
            GUI.enabled = prior;
            return value;
        }
        /// <summary>
        /// Returns false unless the keyboard is up and a later field exists. Otherwise it draws a
        /// Next/Done pair and returns true. The single | makes sure the Next button is drawn even
        /// when Enter is already pressed.
        /// </summary>
        bool AuthKeyboardNext21(MobileAuthLayout21.Layout l, bool enter, string nextLabel,
            string nextId, string nextValue, MobileText.Kind nextKind, int max)
        {
            if (!l.keyboard || mobileAuthFocus21 >= l.fieldCount - 1) return false;
            if (AuthButton21(l.primary, "Next", !Online.Busy, true) | enter)
            {
                // Moving to the next field closes the current sheet and opens the next field's
                // sheet with its current value.
                MobileText.Close();
                mobileAuthFocus21++;
                MobileText.Open(nextId, Loc.T(nextLabel), nextValue, nextKind, max);
            }
            if (AuthButton21(l.back, "Done", !Online.Busy)) MobileText.Close();
            return true;
        }
        /// <summary>
        /// With the keyboard up the button reads "Done" and only closes the sheet. Otherwise it
        /// resets focus and goes to the target step, and going to step 0 also clears
        /// mobileEmailChoice21.
        /// </summary>
        void AuthBack21(MobileAuthLayout21.Layout l, int target, string label = "Back")
        {
            if (AuthButton21(l.back, l.keyboard ? "Done" : label, !Online.Busy))
            {
                MobileText.Close();
                if (!l.keyboard) { mobileAuthFocus21 = 0; GateGo(target);
                    if (target == 0) mobileEmailChoice21 = false; }
            }
        }
        void AuthIdentity21(MobileAuthLayout21.Layout l, bool enter)
        {
            // The value from before the edit is passed to GateIdentityPoll, so it can tell whether
            // the identity changed this frame.
            string before = gateId;
            gateId = AuthField21(l, 0, gateId, "Email or account name", "auth21-id",
                MobileText.Kind.Email, 254);
            GateIdentityPoll(before);
            GateIdentityState(Online.GoogleSignInSupported
                    && Online.Config != null && Online.Config.google,
                out string msg, out Color col, out string cta, out bool enabled,
                out bool fresh);
            string id = (gateId ?? "").Trim();
            // The status text is chosen in order: empty input, lookup still pending for a mail or
            // name, existing account with password, valid new identity. If none applies, the
            // message from GateIdentityState is kept. The red color from that call still marks any
            // of these as bad.
            if (id.Length == 0) msg = "Use your email or account name.";
            else if (gateLook == null && (IsMail(id) || IsName(id))) msg = Online.ServerUp
                ? "Checking account" : "Connection unavailable. Try again.";
            else if (gateLook != null && gateLook.exists && gateLook.password)
                msg = "Enter your password on the next screen.";
            else if (gateLook != null && gateLook.valid && !gateLook.exists)
                msg = "New here? Create your account.";
            AuthStatus21(l, msg, col == GRed);
            // Continue works by button or Enter only while enabled, and it clears keyboard, focus
            // and the asked name before advancing.
            if (AuthButton21(l.primary, "Continue", enabled, true) || (enter && enabled))
            {
                MobileText.Close();
                mobileAuthFocus21 = 0;
                mobileAuthNameAsked21 = "";
                GateIdentityAdvance(fresh);
            }
            AuthBack21(l, 0);
        }
    }
}
