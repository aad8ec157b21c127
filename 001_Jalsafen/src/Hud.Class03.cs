/*
 * Draws the class-selection screen (frame, roster rows, rotatable hero preview and detail panel)
 * and turns clicks, Enter, digit and arrow keys into actions, in either a full layout or a compact
 * one chosen by class03Compact. DrawClass03Details lays out class03Primary, class03Store and
 * class03Trial before it draws the body, because DrawClass03Content sizes its backing card from
 * those rects. Body content is drawn inside a group or scroll view with mouse shifted into local
 * coordinates, and class03DrawOffset lets buttons there map back to screen space. Buttons fire
 * through Class03TakeClick, which clears the pending click flag. Character creation is
 * asynchronous and guarded by class03CreateRequest, so stale callbacks are ignored.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// In the full layout this draws a background panel, top and bottom strips, a banner with
        /// crystal and title, the logo, a divider beside the back button and a hint, then returns
        /// early; the compact path draws a thinner top strip, a bottom strip anchored to VH, a
        /// smaller logo and smaller text. The title reads "CHOOSE YOUR CLASS" for guests and "FORGE
        /// A NEW HERO" otherwise.
        /// </summary>
        private void DrawClass03Chrome(bool guest)
        {
            if (!class03Compact)
            {
                // The fill runs from two pixels inside the window's left edge to 14 pixels past
                // the roster's right edge, starting under the header.
                Rect(new Rect(class03Window.x + 2f, class03Window.y + 98f, class03Roster.xMax - class03Window.x + 14f, class03Window.height - 100f), Art.Hex("10172a"));
                ClassSelectionArt03.DrawWindowEdge(class03Window, true);
            }
            // The top strip is 40 or 48 tall in compact mode, depending on class03Short, and
            // TouchJoystick26 tall in the full layout.
            ClassSelectionCraft27.DrawRoster(new Rect(class03Window.x, class03Window.y, class03Window.width, class03Compact ? (class03Short ? 40 : 48) : TouchJoystick26), 0f, false);
            if (!class03Compact)
            {
                ClassSelectionCraft27.DrawRoster(new Rect(class03Window.x + UxHdAccount, class03Window.y + 740f, class03Window.width - 60f, 86f), 0f, false);
                var banner = new Rect(class03Window.x + 430f, class03Window.y - 8f, 694f, 90f);
                ClassSelectionCraft27.DrawRoster(banner, 0f, false);
                ClassSelectionArt03.DrawWindowEdge(banner, true);
                ClassSelectionArt03.DrawCrystal(new Rect(banner.center.x - 24f, banner.y - UxPauseSessionTile, MobileTouch, 66f), 1f);
                Class03Text(Inset03(banner, MobileTrackDivider, UxDeskReadPx), guest ? "CHOOSE YOUR CLASS" : "FORGE A NEW HERO", 36f, Class03Ivory, true, TextAnchor.MiddleCenter);
                var logo = ClassSelectionArt03.Logo;
                if (logo) GUI.DrawTexture(new Rect(class03Window.x + 50f, class03Window.y + 13f, 320f, 88f), logo, ScaleMode.ScaleToFit);
                Rect(new Rect(class03Back.xMax + 28f, class03Back.y + 5f, 1f, class03Back.height - 10f), Art.Hex("7681a3"));
                Class03Text(new Rect(class03Back.xMax + 68f, class03Back.y, 850f, class03Back.height), "Select a class to discover its style.", 21f, Class03Muted, false, TextAnchor.MiddleLeft);
                // Returning here keeps the compact-only strip, logo and text below from drawing
                // over the full layout.
                return;
            }
            // The strip is placed from the bottom of the screen: with class03Short it starts at VH
            // - 46 and is 42 tall, leaving 4 pixels beneath it.
            ClassSelectionCraft27.DrawRoster(new Rect(class03Window.x, VH - (class03Short ? 46 : 58), class03Window.width, class03Short ? 42 : 47), 0f, false);
            var compactLogo = ClassSelectionArt03.Logo;
            if (compactLogo) GUI.DrawTexture(new Rect(class03Window.x + 10f, class03Short ? 10 : 16, 140f, class03Short ? 34 : 39), compactLogo, ScaleMode.ScaleToFit);
            Class03Text(new Rect(class03Window.x + 159f, class03Short ? 10 : 18, class03Window.width - 224f, 35f), guest ? "CHOOSE YOUR CLASS" : "FORGE A NEW HERO", 19f, Class03Ivory, true, TextAnchor.MiddleCenter);
            Class03Text(new Rect(class03Back.xMax + 20f, class03Back.y, VW - class03Back.xMax - 50f, class03Back.height), "Select a class to discover its style.", 13f, Class03Muted, false, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Draws one roster card: the hover-tinted background, the portrait cropped into a left
        /// stage, the title, a status mark for premium slots (index 4 and up) or the locked slot 3,
        /// a role line, and a crystal beside the selected row.
        /// </summary>
        private void DrawClass03Row(Rect r, int index, bool selected)
        {
            ClassSelectionCraft27.DrawRoster(r, class03Hover[index], selected);
            // In compact mode the stage width follows the row height, capped at UxCdBar, so short
            // rows get a narrow portrait; the full layout uses a fixed 112.
            float stageWidth = class03Compact ? Mathf.Min(r.height - 4f, UxCdBar) : 112f;
            var stage = new Rect(r.x + 4f, r.y + 3f, stageWidth, r.height - 6f);
            var portrait = class03Stage ? class03Stage.Portrait(index) : null;
            if (portrait) GUI.DrawTexture(stage, portrait, ScaleMode.ScaleAndCrop, true);
            float textX = stage.xMax + (class03Compact ? 8f : 22f);
            // Slot 3 counts as a preview while Class03TaoistOpen is false; its title is drawn in a
            // greyed colour instead of ivory.
            bool preview = index == 3 && !Class03TaoistOpen;
            // Compact rows narrower than 245 or shorter than 71 lack room for the text seal and
            // fall back to the small icon mark below.
            bool compactRow = class03Compact && (r.width < 245f || r.height < 71f);
            float nameY = r.y + (class03Compact ? 7f : 9f), nameSize = class03Compact ? 14f : 23f;
            Class03Text(new Rect(textX, nameY, r.xMax - textX - 10f, class03Compact ? 20f : 30f), Kit(index).Title.ToUpperInvariant(), nameSize, preview ? Art.Hex("b7b7d0") : Class03Ivory, true);

            if (index >= 4 || preview)
            {
                if (compactRow)
                {
                    // A compact roster cannot afford a wide seal and role line together,
                    // so the status survives as a bounded mark attached to the icon.
                    var icon = new Rect(stage.xMax - 16f, r.yMax - 24f, 20f, 20f);
                    ClassSelectionCraft27.DrawStatusSeal(icon, index >= 4);
                    ClassSelectionCraft27.DrawStatusIcon(Inset03(icon, 2f, 2f), index >= 4, Class03Ivory);
                }
                else
                {
                    // Premium slots read "PREMIUM"; the locked preview slot reads "LEVEL 50".
                    string status = index >= 4 ? "PREMIUM" : "LEVEL 50";
                    float labelSize = class03Compact ? UxPauseN : 13f;
                    // Compact seals fit their text: a label measuring 60 gives 60 + 42 = 102,
                    // which lies inside the clamp of 96 to UxSdTextMin; the full layout always
                    // uses UxSdTextMin.
                    float textWidth = class03Compact
                        ? Mathf.Clamp(Class03SealTextWidth(status, labelSize) + 42f, 96f, UxSdTextMin)
                        : UxSdTextMin;
                    float height = 22f;
                    // The seal is right-aligned inside the row and sits a little above its bottom
                    // edge.
                    var seal = new Rect(
                        r.xMax - textWidth - (class03Compact ? 12f : VipGlyphSize07),
                        class03Compact ? r.yMax - 27f : r.yMax - 28f,
                        textWidth, height);
                    Class03StatusSeal(seal, index >= 4, status, labelSize);
                }
            }
            // The role line is skipped only for compact rows under 46 tall, where it would overlap
            // the title.
            if (!class03Compact || r.height >= 46f)
                Class03Text(new Rect(textX, r.y + (class03Compact ? 28 : 39), r.xMax - textX - 10f, class03Compact ? 17 : VipGlyphSize07), class03Compact ? Class03CompactRoles[index] : Class03Roles[index],
                    class03Compact ? UxPauseN : 16, Class03Muted);
            // The crystal sits left of the row's x, outside the card, centred on the row
            // vertically.
            if (selected)
                ClassSelectionArt03.DrawCrystal(new Rect(r.x - (class03Compact ? 10 : 29), r.center.y - (class03Compact ? 13 : 22), class03Compact ? 18 : 38, class03Compact ? 26 : 44), 1f);
            // Onboarding.SealSeen is called on every draw of the sealed row outside review mode,
            // not only on the first.
            if (preview && !Class03Review) Onboarding.SealSeen();
        }

        /// <summary>
        /// Returns the pixel width of the string Loc.T gives for the label, in bold without
        /// wrapping at the rounded font size, rounded up so the seal is never narrower than its
        /// text.
        /// </summary>
        private float Class03SealTextWidth(string label, float size)
        {
            var style = Class03Style(false);
            style.fontSize = Mathf.RoundToInt(size); style.fontStyle = FontStyle.Bold;
            style.wordWrap = false;
            return Mathf.Ceil(style.CalcSize(new GUIContent(Loc.T(label))).x);
        }

        /// <summary>
        /// The icon, a 6-pixel gap and the text are centred as one group. Example: height 22 and
        /// size 13 give icon = min(14, 17) = 14; a 150-wide seal with 80-pixel text gives text =
        /// min(82, 150 - 14 - 6 - 20 = 110) = 82, a group 102 wide, and x = centre - 51.
        /// </summary>
        private void Class03StatusSeal(Rect r, bool premium, string label, float size)
        {
            ClassSelectionCraft27.DrawStatusSeal(r, premium);
            float icon = Mathf.Min(r.height - 8f, size + 4f), gap = 6f;
            float text = Mathf.Min(Class03SealTextWidth(label, size) + 2f, r.width - icon - gap - 20f);
            float x = r.center.x - (icon + gap + text) * 0.5f;
            ClassSelectionCraft27.DrawStatusIcon(new Rect(x, r.center.y - icon * 0.5f, icon, icon), premium, Class03Ivory);
            Class03Text(new Rect(x + icon + gap, r.y + 2, text, r.height - 4),
                label, size, Class03Ivory, false, TextAnchor.MiddleCenter, false, true, true);
        }

        /// <summary>
        /// Gets the control ID before any early return, because IMGUI hands out IDs by call order
        /// and skipping the call on some events would shift the IDs of later controls. It then
        /// requests a hero render sized to the rect, fades and slides the texture in after a pick,
        /// draws effects, and handles a left-drag that rotates the stage.
        /// </summary>
        private void DrawClass03Hero(int selected)
        {
            int rotateControl = GUIUtility.GetControlID("Class03HeroRotate".GetHashCode(), FocusType.Passive, class03Hero);
            // Without a stage or a texture, any drag in progress is released so hotControl is not
            // left pointing at this control.
            if (!class03Stage) { Class03ReleaseRotation(); return; }
            // The render size is the rect's size multiplied by ui, rounded up to whole pixels.
            class03Stage.Request(selected, Mathf.CeilToInt(class03Hero.width * ui), Mathf.CeilToInt(class03Hero.height * ui));
            var tex = class03Stage.Hero;
            if (!tex) { Class03ReleaseRotation(); return; }
            // pick eases from 0 to 1 over NpcFadeInTime seconds after the last pick; review mode
            // draws the finished state at once.
            float pick = Class03Review ? 1f : Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - class03PickedAt) / NpcFadeInTime);
            // At pick 0 the hero is shifted right by UxSdSep, sliding back to its rect as pick
            // reaches 1.
            var drawn = class03Hero; drawn.x += (1f - pick) * UxSdSep;
            var color = GUI.color;
            // Alpha scales from 35% to full: at pick 0.5 the multiplier is 0.35 + 0.325 = 0.675.
            GUI.color = new Color(color.r, color.g, color.b, color.a * (0.35f + 0.65f * pick));
            GUI.DrawTexture(drawn, tex, ScaleMode.ScaleToFit, true);
            // GUI.color is restored so later widgets are not drawn faded.
            GUI.color = color;
            DrawClass03Fx(class03Hero, selected, Time.unscaledTime - class03PickedAt);

            // Outside interactive, non-busy, non-review states any drag is dropped, so a rotation
            // cannot survive into a busy or locked state.
            if (!Class03Review && class03CanInteract && !csBusy)
            {
                // A drag starts only on a left press inside the hero and outside the name plate,
                // and only while no other control holds hotControl.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0
                    && GUIUtility.hotControl == 0 && class03Hero.Contains(mouse)
                    && !class03NamePlate.Contains(mouse))
                {
                    // Claiming hotControl routes the following drag events here; clearing clicked
                    // stops the same press from also firing a button through Class03TakeClick.
                    class03Rotating = true; class03RotateStart = mouse; class03RotateControl = rotateControl;
                    GUIUtility.hotControl = rotateControl; clicked = false;
                    Event.current.Use();
                }
                else if (class03Rotating && GUIUtility.hotControl == rotateControl && Event.current.type == EventType.MouseDrag)
                {
                    // Each drag event rotates by 0.55 per pixel of horizontal movement since the
                    // previous event (a 20-pixel move gives 11), and the start point is reset so
                    // movement is never applied twice.
                    class03Stage.Rotate((mouse.x - class03RotateStart.x) * 0.55f);
                    class03RotateStart = mouse; Event.current.Use();
                }
                else if (class03Rotating && Event.current.rawType == EventType.MouseUp)
                {
                    // rawType is checked so the release is caught even if the event's type has
                    // been changed to Ignore.
                    Class03ReleaseRotation();
                    Event.current.Use();
                }
            }
            else
                Class03ReleaseRotation();
        }

        /// <summary>
        /// Works out which buttons apply, lays out the primary and secondary buttons from the
        /// panel's bottom, draws the body into the space left above them, then draws and dispatches
        /// the buttons. unowned means a premium slot (4 or 5) the account does not own; trial means
        /// an owned premium slot, which also gets a TEST MODE button under the primary one.
        /// </summary>
        private void DrawClass03Details(int selected, bool guest)
        {
            bool preview = selected == 3 && !Class03TaoistOpen;
            bool unowned = selected >= 4 && !Class03OwnsClass24(selected);
            if (selected == 5 && unowned && !guest && !Class03Review)
                Aw24PrepareOffer();
            bool store = selected == 4 && unowned && !guest && Class03StoreAllowed;
            bool awake = selected == 5 && unowned;
            bool trial = selected >= 4 && !unowned;
            ClassSelectionCraft27.DrawDetail(class03Details);
            var details = class03Details;
            float pad = class03Compact ? 16 : 34, contentWidth = details.width - pad * 2;
            var content = Inset03(details, pad, 0);
            var titleAnchor = class03Compact ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            Class03Text(new Rect(content.x, details.y + (class03Compact ? 12 : 28), contentWidth, class03Compact ? 30 : 58),
                Kit(selected).Title.ToUpperInvariant(), class03Compact ? VipGlyphSize07 : 44, Class03Ink, true, titleAnchor);
            Class03Text(new Rect(content.x, details.y + (class03Compact ? 45 : 94), contentWidth, class03Compact ? 27 : 30),
                Class03Roles[selected].ToUpperInvariant(), class03Compact ? UxPauseN : 18, Class03Purple, false, titleAnchor, class03Compact, !class03Compact);
            if (!class03Compact)
                Rect(new Rect(content.x, details.y + 140, content.width, 1), new Color(0.62f, 0.51f, 0.37f, 0.6f));
            // Space reserved under the primary button for the secondary row: 50 for slot 5, which
            // fits its 44-tall button plus the 5-pixel gap, 28 or 30 for the store or trial row,
            // otherwise none.
            float extra = selected == 5 ? 50 : (store || trial) ? (class03Compact ? 28 : 30) : 0;
            float primaryHeight = class03Compact ? 44 : 60;
            // The primary button is bottom-anchored: in the full layout with no extra row its top
            // is details.yMax - 60 - 34.
            class03Primary = new Rect(content.x, details.yMax - primaryHeight - (class03Compact ? 12 : 34) - extra, content.width, primaryHeight);
            // Store and trial buttons sit 5 pixels under the primary and share its x and width.
            if (store || awake)
                class03Store = new Rect(class03Primary.x, class03Primary.yMax + 5, class03Primary.width, selected == 5 ? 44 : class03Compact ? VipGlyphSize07 : 26);
            if (trial)
                class03Trial = new Rect(class03Primary.x, class03Primary.yMax + 5, class03Primary.width, selected == 5 ? 44 : class03Compact ? VipGlyphSize07 : 26);
            float bodyY = details.y + (class03Compact ? 78 : 156);
            // The body fills from below the title to 10 pixels above the primary button, clamped
            // at zero; under 24 pixels it is not drawn at all.
            var body = new Rect(content.x, bodyY, content.width, Mathf.Max(0f, class03Primary.y - bodyY - 10));
            if (body.height >= 24 && body.width > 0) DrawClass03Body25(body, selected, guest, unowned, preview);

            // A null name is treated as empty, and surrounding spaces are trimmed before the
            // pattern test.
            string name = (csName ?? "").Trim();
            bool validName = Class03NamePattern.IsMatch(name);
            // The action is chosen by priority: busy, then the sealed preview, then trial for
            // unowned premium slots, then play for guests, else create.
            class03PrimaryAction = csBusy ? "busy" : preview ? "sealed" : unowned ? "trial" : guest ? "play" : "create";
            class03PrimaryLabel = csBusy ? "FORGING..." : preview ? "SEALED UNTIL LV 50"
                : unowned ? "TEST MODE" : (guest ? "PLAY " : "CREATE ") + Kit(selected).Title.ToUpperInvariant();
            // Compact mode shortens labels except while busy or for unowned slots, which keep
            // "TEST MODE".
            if (class03Compact && !csBusy && !unowned)
                class03PrimaryLabel = preview ? "REQUIRES LV 50" : guest ? "PLAY" : "CREATE HERO";
            // A name is needed only for create: trial and guest play are enabled without one.
            class03PrimaryEnabled = !csBusy && !preview && (unowned || guest || validName);
            // The press state is read here and forwarded to Class03Activate as trustedPress24,
            // only for the primary and awakened buttons.
            bool mouseDown = Event.current.type == EventType.MouseDown && Event.current.button == 0;
            // Return or keypad Enter counts only while class03CanInteract; TakeMobileEnter is
            // evaluated only when the event is not already such a key press.
            bool touchEnter = class03CanInteract &&
                (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) || TakeMobileEnter());
            if (Class03Button(class03Primary, class03PrimaryLabel, unowned, class03PrimaryEnabled) ||
                // Enter is an instant press. Normal hover-state UI updates later.
                (touchEnter && class03PrimaryEnabled))
            {
                // Only the keyboard path consumes the event; a mobile Enter has no key event to
                // use.
                if (touchEnter && Event.current.type == EventType.KeyDown) Event.current.Use();
                Class03Activate(class03PrimaryAction, selected, guest, mouseDown);
            }

            if (store)
            {
                // Both store products are prepared on every draw while the buy row is shown.
                Store.Prepare("soulreaper"); Store.Prepare("vip_pass");
                // The row splits into two equal buttons 8 apart: a 300-wide row gives two 146-wide
                // buttons.
                float actionGap = 8, actionWidth = (class03Store.width - actionGap) / 2f;
                var buy = new Rect(class03Store.x, class03Store.y, actionWidth, class03Store.height);
                var vip = new Rect(buy.xMax + actionGap, buy.y, actionWidth, buy.height);
                if (Class03Button(buy, "BUY", false, !csBusy, true)) Class03Activate("store", selected, guest);
                if (Class03Button(vip, class03Compact ? "VIP" : "PLAY WITH VIP", false, !csBusy, true)) Class03Activate("vip", selected, guest);
            }
            if (awake)
            {
                // Guests get a sign-in label, review mode a fixed buy label, and signed-in players
                // the label from Aw24ActionLabel.
                string awakeLabel = guest ? Aw24Local(class03Compact ? "ENTRAR PARA\nCOMPRAR" : "ENTRAR PARA COMPRAR", "SIGN IN TO BUY")
                    : Class03Review ? Aw24Local("COMPRAR DESPERTO", "BUY AWAKENED")
                    : Aw24ActionLabel();
                // Signed-in players outside review can press only when the purchase is ready or a
                // retry is allowed.
                if (Class03Button(class03Store, awakeLabel, false, !csBusy && (guest || Class03Review || Aw24PurchaseReady || Aw24CanRetry), true))
                    Class03Activate(guest ? "awake-signin" : "awake-store", selected, guest, mouseDown);
            }
            if (trial && Class03Button(class03Trial, "TEST MODE", false, !csBusy, true)) Class03Activate("trial", selected, guest);
        }

        /// <summary>
        /// Wraps the content in a plain group, or in a scroll view when compact or when the content
        /// is taller than the body. Scrolling narrows the content by MobileTrackDivider for the
        /// scrollbar and measures again, since narrower text wraps onto more lines. The try/finally
        /// keeps every Begin paired with its End and restores skin, mouse and offset even if
        /// drawing throws.
        /// </summary>
        private void DrawClass03Body25(Rect body, int selected, bool guest, bool unowned, bool preview)
        {
            float naturalHeight = Class03ContentHeight(body.width, selected, guest, unowned, preview);
            bool scroll = class03Compact || naturalHeight > body.height;
            float width = scroll ? Mathf.Max(1f, body.width - MobileTrackDivider) : body.width;
            float height = scroll ? Class03ContentHeight(width, selected, guest, unowned, preview) : naturalHeight;
            var savedMouse = mouse; GUISkin savedSkin = GUI.skin;
            if (scroll)
            {
                GUI.skin = Class03ScrollSkin();
                // Only a vertical bar is shown, and only when the content overflows.
                class03Scroll = GUI.BeginScrollView(body, class03Scroll, new Rect(0, 0, width, height), false, height > body.height, GUIStyle.none, GUI.skin.verticalScrollbar);
                // The offset maps content coordinates to screen space: a body at (100, 200)
                // scrolled by 50 gives (100, 150), so a mouse at (110, 180) becomes (10, 30)
                // inside.
                class03DrawOffset = body.position - class03Scroll;
            }
            else { GUI.BeginGroup(body); class03DrawOffset = body.position; }
            class03InsideScroll = true; class03Clip = body; mouse = savedMouse - class03DrawOffset;
            try { DrawClass03Content(new Rect(0, 0, width, height), selected, guest, unowned, preview); }
            finally
            {
                if (scroll) GUI.EndScrollView(); else GUI.EndGroup();
                GUI.skin = savedSkin; mouse = savedMouse; class03DrawOffset = Vector2.zero; class03InsideScroll = false;
            }
        }

        /// <summary>
        /// Predicts the height DrawClass03Content will use: each constant matches an advance of y
        /// there, so any change to the drawing spacing must be made here too or the scroll range
        /// will be wrong.
        /// </summary>
        private float Class03ContentHeight(float width, int selected, bool guest, bool unowned, bool preview)
        {
            float story = Class03Measure(Class03Stories[selected], class03Compact ? 13 : 22, width);
            float height = story + (class03Compact ? 23 : 49) + Class03FeatureHeight(width) + (class03Compact ? 13 : 20);
            // Matches the premium pin, which is drawn in compact mode for both premium slots and
            // in the full layout only for owned ones.
            if (selected >= 4 && (class03Compact || !unowned)) height += class03Compact ? 40 : 61;
            // Only one closing block is counted, in the same priority as the drawing: unowned,
            // then preview, then guest, else none.
            height += unowned ? class03Compact ? 73 : 96 : preview ? class03Compact ? 69 : 95 : guest ? class03Compact ? 50 : 72 : 0;
            return height;
        }

        // Narrow roster cards move to three vertically stacked rows, so their
        // feature labels need the column width again instead of a third of it.
        private bool Class03StackFeatures(float width)
        {
            // Example: a compact width of 280 stacks the features; the full layout never stacks.
            return class03Compact && width < 304f;
        }

        private float Class03FeatureHeight(float width)
        {
            // Stacked features take 168 in total for three rows; side by side they take one box
            // height.
            return Class03StackFeatures(width) ? 168 : class03Compact ? 92 : 124;
        }

        /// <summary>
        /// Steps the bold, unwrapped font size down from 13 (compact) or 18 until all three feature
        /// labels fit the width, so the labels share one size. If none fits, the loop ends at the
        /// smallest size without testing it, so labels there may still be too wide.
        /// </summary>
        private float Class03FeatureLabelSize(int selected, float width)
        {
            var style = Class03Style(false);
            style.fontStyle = FontStyle.Bold; style.wordWrap = false;
            int size = class03Compact ? 13 : 18, smallest = class03Compact ? UxPauseN : 15;
            for (; size > smallest; size--)
            {
                style.fontSize = size;
                bool fits = true;
                for (int i = 0; i < 3 && fits; i++)
                    fits &= style.CalcSize(new GUIContent(Loc.T(Class03Features[selected][i]))).x <= width;
                if (fits) break;
            }
            style.fontStyle = FontStyle.Normal;
            return size;
        }

        private void DrawClass03Content(Rect r, int selected, bool guest, bool unowned, bool preview)
        {
            float story = class03Compact ? 13 : 22;
            // The story block is measured at the drawing width so its height matches what
            // Class03ContentHeight counted.
            float height = Class03Measure(Class03Stories[selected], story, r.width);
            Class03Text(new Rect(r.x, r.y, r.width, height + 3), Class03Stories[selected], story, Class03Ink, false, TextAnchor.UpperLeft, true);

            float y = r.y + height + (class03Compact ? 13 : 25);
            Class03Divider(new Rect(r.x, y, r.width, 3)); y += class03Compact ? 10 : VipGlyphSize07;
            bool stacked = Class03StackFeatures(r.width);
            float gap = class03Compact ? 6 : 16;
            // Side by side, each column takes a third after two gaps: a 600-wide body in the full
            // layout gives (600 - 32) / 3 ≈ 189.3.
            float width = stacked ? r.width : (r.width - gap * 2) / 3;
            float boxHeight = stacked ? UxTabsButtonH : Class03FeatureHeight(r.width);
            // pad is the label width: stacked rows leave room for the icon on the left, columns
            // keep a margin on each side.
            float pad = stacked ? width - 68 : width - (class03Compact ? 16 : VipGlyphPitch07);
            float labelSize = Class03FeatureLabelSize(selected, pad);
            for (int i = 0; i < 3; i++)
            {
                // Columns move right by width + gap per index; stacked boxes move down by
                // boxHeight + gap instead.
                var box = new Rect(r.x + (stacked ? 0 : i * (width + gap)), y + (stacked ? i * (boxHeight + gap) : 0), width, boxHeight);
                ClassSelectionCraft27.DrawFeatureSocket(box);
                float icon = stacked ? 36 : class03Compact ? 42 : 68;
                ClassSelectionArt03.DrawFeature(stacked ? new Rect(box.x + UxSdSep, box.center.y - icon * 0.5f, icon, icon)
                    : new Rect(box.center.x - icon * 0.5f, box.y + (class03Compact ? 10 : 12), icon, icon), selected, i);
                Class03Text(stacked ? new Rect(box.x + UxCdBar, box.y + 8, pad, boxHeight - 16)
                    : new Rect(box.x + (width - pad) * 0.5f, box.yMax - (class03Compact ? 34 : 40), pad, class03Compact ? 22 : 26),
                    Class03Features[selected][i], labelSize, Class03Ivory, false, stacked ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, false, false, true);
            }
            // y advances by Class03FeatureHeight in both arrangements, the same figure
            // Class03ContentHeight uses.
            y += Class03FeatureHeight(r.width) + (class03Compact ? 13 : 20);

            if (selected >= 4 && (class03Compact || !unowned))
            {
                // Compact pins span 96% of the width from a 2% margin; full-layout pins are 66%
                // wide and centred.
                var pin = new Rect(r.x + r.width * (class03Compact ? 0.02f : 0.17f), y, r.width * (class03Compact ? 0.96f : 0.66f), class03Compact ? 28 : 41);
                Class03StatusSeal(pin, true, "PREMIUM CLASS", class03Compact ? UxPauseN : 17);
                y += pin.height + (class03Compact ? 12 : 20);
            }

            if (unowned)
            {
                Class03Divider(new Rect(r.x, y, r.width, 2)); y += class03Compact ? 10 : 23;
                if (!class03Compact)
                {
                    // The card's bottom is the primary button's bottom moved into content space by
                    // subtracting class03DrawOffset.y, plus 16, plus the store row when
                    // class03Store has a height, so it backs the buttons drawn outside this view.
                    var card = new Rect(r.x - 8, y - 8,
                        r.width + 16,
                        class03Primary.yMax - class03DrawOffset.y + 16 - (y - 8)
                            + (class03Store.height > 0 ? class03Store.height + 6 : 0));
                    Rect(card, new Color(0.93f, 0.86f, 0.72f, 1f));
                    Frame(card, new Color(0.66f, 0.55f, 0.40f, 0.9f), 1f);
                    Rect(new Rect(card.x + 1, card.y + 1, card.width - 2, 2), new Color(1f, 0.97f, 0.90f, 0.9f));
                }
                Class03Text(new Rect(r.x, y, r.width, class03Compact ? 22 : 28), "TRY IT AT LEVEL 40", class03Compact ? 12 : 19, Class03Ink, !class03Compact, TextAnchor.MiddleCenter);
                y += class03Compact ? VipGlyphSize07 : 30;
                Class03Text(new Rect(r.x, y, r.width, class03Compact ? 39 : 43), "Test mode. Progress is not saved.", class03Compact ? 12 : 18, Class03Ink, false, TextAnchor.UpperCenter, true);
            }
            else if (preview) Class03Text(new Rect(r.x, y + 2, r.width, class03Compact ? 67 : 93),
                "Reach level 50 with a hero on your account to unlock the Taoist.", class03Compact ? 13 : 20, Class03Purple, false, TextAnchor.UpperCenter, true);
            else if (guest) Class03Text(new Rect(r.x, y + 4, r.width, class03Compact ? 46 : 68),
                "Start as a guest. Link your account later to keep your hero.", class03Compact ? 13 : 19, Art.Hex("514459"), false, TextAnchor.UpperCenter, true);
        }

        /// <summary>
        /// Ignores keys while the hero name field has focus or the mobile name editor is open, so
        /// typing a name never switches class. Digits 1 to 6 pick roster positions; up and down
        /// step through six positions with wrap-around, converting the index to a position and back
        /// through Class03RosterPosition24.
        /// </summary>
        private void Class03Keyboard(ref int selected, bool guest)
        {
            if (!class03CanInteract || csBusy || Event.current.type != EventType.KeyDown || GUI.GetNameOfFocusedControl() == "heroname" || MobileText.IsOpen("heroname")) return;
            int next = selected;
            if (Event.current.keyCode >= KeyCode.Alpha1 && Event.current.keyCode <= KeyCode.Alpha6) next = Class03RosterPosition24((int)Event.current.keyCode - (int)KeyCode.Alpha1);
            else if (Event.current.keyCode == KeyCode.UpArrow) next = Class03RosterPosition24((Class03RosterPosition24(selected) + 5) % 6);
            else if (Event.current.keyCode == KeyCode.DownArrow) next = Class03RosterPosition24((Class03RosterPosition24(selected) + 1) % 6);
            else return;
            Event.current.Use(); Class03Pick(next, guest); selected = next;
        }

        private void Class03Pick(int index, bool guest)
        {
            // Preserve an unsubmitted name across the required roster-index rebuild.
            if (!Class03Review) { MobileText.Poll("heroname", ref csName, out _); MobileText.Close(); mobileEnter = false; GUI.FocusControl(null); }
            // Guests and account creation keep separate chosen classes.
            if (guest) guestClass = index; else csClass = index;
            Class03ReleaseRotation(); if (class03Stage) class03Stage.ResetView();
            // Resetting class03PickedAt restarts the hero fade and slide, and the scroll returns
            // to the top for the new text.
            class03PickedAt = Time.unscaledTime; class03Selected = index; class03Scroll = Vector2.zero;
            if (!Class03Review)
            {
                Sfx.Play("ui", 0.55f, 0.08f);
                if (index == 3 && !Class03TaoistOpen) Onboarding.SealClicked();
            }
        }

        /// <summary>
        /// Returns true at most once per pending left click, and only while interaction and GUI are
        /// enabled; clearing clicked stops later buttons in the same pass from also firing.
        /// </summary>
        private bool Class03TakeClick()
        {
            if (!class03CanInteract || !GUI.enabled) return false;
            if (!clicked || clickButton != 0) return false;
            clicked = false; return true;
        }

        /// <summary>
        /// Draws an action button and returns true when it takes the pending click while hovered.
        /// Only the primary button animates hover, stepping on repaint by GuiDt * 0.5 / 0.14, so a
        /// GuiDt total of 0.28 covers the whole 0 to 1 range.
        /// </summary>
        private bool Class03Button(Rect r, string label, bool violet, bool enabled, bool small = false)
        {
            bool over = enabled && class03CanInteract && r.Contains(mouse);
            // Inside a scroll view the mouse is in content space, so a button scrolled out of
            // sight could still contain it; adding the offset back and testing the clip rect
            // prevents that.
            if (class03InsideScroll && !class03Clip.Contains(mouse + class03DrawOffset)) over = false;
            float hover = over ? 1f : 0f;
            if (r == class03Primary)
            {
                if (Event.current.type == EventType.Repaint)
                    class03PrimaryHover = Mathf.MoveTowards(class03PrimaryHover, hover, GuiDt * 0.5f / 0.14f);
                hover = class03PrimaryHover;
            }
            bool down = over && GameInput.LMB;
            ClassSelectionCraft27.DrawAction(r, violet, hover, down, enabled);
            Class03Text(Inset03(r, small ? 10 : 17, 2), label.ToUpperInvariant(),
                class03Compact ? (small ? 12 : 17) : (small ? (r.height < 35 ? 13 : VipGlyphSize07) : 28),
                !enabled ? Class03Muted : violet ? Class03Ivory : Class03Ink, true, TextAnchor.MiddleCenter);
            // Because of short-circuiting, the click is taken only when the button is hovered,
            // leaving it for other controls otherwise.
            return over && Class03TakeClick();
        }

        /// <summary>
        /// Same hover and click rule as Class03Button, drawn as a row background with a close glyph
        /// that greys out when disabled.
        /// </summary>
        private bool Class03IconClose(Rect r, bool enabled)
        {
            bool over = enabled && class03CanInteract && r.Contains(mouse);
            ClassSelectionArt03.DrawRow(r, over ? 1 : 0, false);
            ClassSelectionArt03.DrawCloseIcon(r, enabled ? Class03Ivory : Art.Hex("7e8295"));
            return over && Class03TakeClick();
        }

        /// <summary>
        /// Clears focus, the mobile editor, pending Enter and click, and any hero drag, then
        /// cancels gameplay touches and holds panel-close and primary input until release. Focus is
        /// cleared only when an event exists.
        /// </summary>
        private void Class03ConsumeInput()
        {
            if (Event.current != null) GUI.FocusControl(null);
            MobileText.Close();
            mobileEnter = false;
            clicked = false;
            Class03ReleaseRotation();
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.SuppressPrimaryUntilRelease();
        }

        private void Class03Exit(bool guest, string action)
        {
            // Bumping class03CreateRequest makes any pending create callback fail
            // Class03CreateCurrent and do nothing.
            class03CreateRequest++; csBusy = false; csError = "";
            Class03ConsumeInput();
            // Guests leave class choice only when Player.I is set; account creation just clears
            // the target slot.
            if (guest) { if (Player.I) Game.ChoosingClass = false; }
            else { csCreateSlot = -1; }
        }

        /// <summary>
        /// Routes an action string for slot 0 to 5. Slot 5's awakened actions are handled first and
        /// never reach the store or VIP routes. Store and VIP open only for signed-in non-guests
        /// allowed to link to the store, without consuming input; every later route consumes input
        /// first. Play and create also require ownership, and create further needs a signed-in
        /// account and a valid trimmed name.
        /// </summary>
        private void Class03Activate(string action, int selected, bool guest, bool trustedPress24 = false)
        {
            if (csBusy || selected < 0 || selected >= 6) return;
            if (selected == 5 && action == "awake-signin") { Class03ConsumeInput(); VipSignIn(); return; }
            if (selected == 5 && action == "awake-store")
            {
                if (!guest && Online.SignedIn && !Entitlements.AwakenedForever) Aw24PurchaseNow(trustedPress24);
                return;
            }
            // The awakened class never routes to the generic store or VIP offers.
            if (selected == 5 && (action == "vip" || action == "store")) return;
            if (csBusy || selected == 3 && !Onboarding.TaoistOpen) return;
            if (action == "store" || action == "vip")
            {
                if (!guest && Online.SignedIn && Entitlements.CanLinkToStore) Store.Open(action == "vip" ? "vip_pass" : "soulreaper");
                return;
            }
            Class03ConsumeInput();
            // Trial starts only for premium slots; any other slot returns here without starting.
            if (action == "trial") { if (selected >= 4) Game.StartTrial(Kit(selected).Class); return; }
            var kit = Kit(selected);
            if (!Entitlements.Owns(kit.Class)) return;
            if (action == "play") { Game.ChooseClass(kit.Class); return; }
            if (action != "create" || !Online.SignedIn) return;
            string nm = (csName ?? "").Trim();
            if (!Class03NamePattern.IsMatch(nm)) return;
            // The request number, slot and account are captured now so the callbacks can check
            // that nothing changed while waiting.
            csBusy = true; csError = ""; int request = ++class03CreateRequest, slot = csCreateSlot; string account = Online.UserName ?? "";
            Online.WithSeat(() =>
            {
                if (!Class03CreateCurrent(request, slot, account)) return;
                Online.CreateChar(nm, kit.Class, "{}", 1, "LumenVale", (row, error) =>
                {
                    // Checked again after the server replies, since the player may have left,
                    // signed out or switched account meanwhile.
                    if (!Class03CreateCurrent(request, slot, account)) return;
                    csBusy = false;
                    // A null row means failure; the error text falls back to "Could not create"
                    // when none is given.
                    if (row == null) { csError = error ?? "Could not create"; return; }
                    if (row.cls == "Taoist") Onboarding.TaoistCreated();
                    // The new row's slot becomes the selection before entering the game with that
                    // character.
                    csCreateSlot = -1; csSel = row.slot; Class03ConsumeInput(); Game.EnterCharacter(row);
                });
            }, () => { if (this && request == class03CreateRequest) csBusy = false; });
        }

        /// <summary>
        /// True only while the component exists, the request and slot are unchanged, class choice
        /// is still open, and the same account is signed in, with a null user name compared as
        /// empty.
        /// </summary>
        private bool Class03CreateCurrent(int request, int slot, string account)
        {
            return this && request == class03CreateRequest && slot == csCreateSlot && Game.ChoosingClass
                && Online.SignedIn && account == (Online.UserName ?? "");
        }

        private static Rect Inset03(Rect r, float x, float y)
        {
            // Shrinks by x on the left and right and y on top and bottom: (0, 0, 100, 40) inset by
            // 10 and 2 gives (10, 2, 80, 36); too large an inset yields a negative size.
            return new Rect(r.x + x, r.y + y, r.width - x * 2, r.height - y * 2);
        }

        private void Class03ReleaseRotation()
        {
            // hotControl is cleared only when this drag holds it, so another control's capture is
            // left alone; the call can be repeated without harm.
            if (class03RotateControl != 0 && GUIUtility.hotControl == class03RotateControl)
                GUIUtility.hotControl = 0;
            class03RotateControl = 0; class03Rotating = false;
        }
    }
}
