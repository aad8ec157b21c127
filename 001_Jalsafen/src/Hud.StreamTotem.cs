/*
 * Draws the streaming HUD: a totem that pops in while the local player is live and shows their XP
 * and mythic bonuses, and a details panel for it. It also draws the settings cards for the
 * streamer bonus, the linked Twitch and Kick accounts and Pip's chat voice, plus style,
 * height-measurement and placement helpers and QA hooks for a stream entry screen. DrawStreamTotem
 * runs first in a GUI pass and records rectangles and flags in shared fields, which
 * DrawStreamTotemOverlay later reads to paint the details panel on top. The panel rect left over
 * from the previous pass is what the totem uses to decide who owns a press. Both totem methods
 * switch the GUI to FrameH scale and restore VH in a finally block.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the pointer is over the totem, or over the details panel painted last
        /// pass while it is pending, so the caller can treat the pointer as taken by the HUD.
        /// </summary>
        private bool DrawStreamTotem(Player p)
        {
            bool live = TwitchLink.MeLive;
            // streamPop drops to 0 only on the transition from not live to live, so the grow-in
            // replays every time a stream starts rather than once per session.
            if (live && !streamShown) streamPop = 0f; // grows in the first time the live state lands
            streamShown = live;
            streamTotemVisible = live;
            // Every per-pass output is reset before the offline early return, so the overlay and
            // other readers never see rectangles or text from a pass that drew nothing.
            streamTotemTooltipPending = false;
            streamTotemQuestsRectPixels = default;

            // The overlay paints after the totem, so the only panel rect available for hit-testing
            // here is the one from the previous pass; it must be captured before the field is
            // cleared.
            Rect precedingDetails = streamTotemDetailsRectPixels;
            streamTotemDetailsRectPixels = default;
            streamTotemDetailsBodyRectPixels = default;
            streamTotemDetailsBodyText = null;
            streamTotemDetailsBodyFontSize = 0;

            if (!live)
            {
                // Closing the details while offline means they do not reappear by themselves when
                // the next stream starts.
                streamTotemDetails = false;
                streamTotemRectPixels = streamTotemLiveRectPixels = streamTotemCrystalRectPixels = default;
                streamTotemXpRectPixels = streamTotemMythicRectPixels = default;
                streamTotemLiveTextRectPixels = streamTotemXpLabelRectPixels = streamTotemMythicLabelRectPixels = default;
                return false;
            }

            // OnGUI runs several events per frame; advancing only on Repaint and once per
            // frameCount keeps the animation speed independent of how many events or calls occur.
            // At GuiDt * 0.5 / NpcFadeInTime, a full pop from 0 to 1 takes twice NpcFadeInTime
            // seconds.
            if (Event.current.type == EventType.Repaint && streamTotemAnimationFrame != Time.frameCount)
            {
                streamTotemAnimationFrame = Time.frameCount;
                streamPop = Mathf.MoveTowards(streamPop, 1f, GuiDt * 0.5f / NpcFadeInTime);
            }

            // SetScale changes VH, so the old value is kept for the finally block.
            float oldVH = VH;
            float scale = ui;
            float side = TouchControls.Active ? TouchControls.StreamHudSideInset : 0f;
            float x = (VW - 268f - side) * scale;
            float y = (138f + RegionHudMinimapOffset) * scale;
            Vector2 size = StreamTotemArt.FitSize(scale, FrameH, y, TouchControls.Active);
            float w = size.x;
            float h = size.y;
            Color oldColor = GUI.color;
            SetScale(FrameH);
            try
            {
                // Coordinates are rounded to whole pixels so the frame art and glyphs land on the
                // pixel grid.
                var exactTotem = new Rect(Mathf.Round(x - w + 2f * scale), Mathf.Round(y), Mathf.Round(w), Mathf.Round(h));
                streamTotemRectPixels = exactTotem;
                // Input is ignored while the GUI is disabled or a touch panel is open.
                bool totemInput = GUI.enabled && (!TouchControls.Active || !TouchControls.PanelOpen);
                bool totemHovered = totemInput && exactTotem.Contains(mouse);
                // An open touch panel always closes the details.
                if (TouchControls.Active && TouchControls.PanelOpen)
                    streamTotemDetails = false;
                // Only touch toggles the details by tapping; on desktop they show on hover through
                // streamTotemTooltipPending at the end.
                bool pointerActivated = TouchControls.Active && totemInput && clicked;
                if (pointerActivated)
                {
                    if (totemHovered && (clickButton == 0 || clickButton == 1))
                    {
                        streamTotemDetails = !streamTotemDetails;
                        // Clearing clicked consumes the press so widgets drawn later in this pass
                        // do not also act on it.
                        clicked = false;
                        Sfx.Play("ui", 0.35f, 0.08f);
                    }
                    else if (streamTotemDetails && precedingDetails.Contains(mouse))
                    {
                        // The panel was painted before the totem - it owns a pointer
                        // that begins over it.
                        clicked = false;
                    }
                    else
                    {
                        // A press anywhere else closes the details.
                        streamTotemDetails = false;
                    }
                }
                // Block is called at most once per frame even if the totem is drawn more than
                // once.
                if (streamTotemBlockFrame != Time.frameCount)
                {
                    streamTotemBlockFrame = Time.frameCount;
                    Block(exactTotem);
                }

                var totem = exactTotem;
                // SmoothStep eases the pop. The totem starts up to 4 pixels low, scaled but never
                // above scale 1, and slides up; at streamPop 0.5 the eased value is 0.5, giving a
                // 2 pixel offset. Alpha rises from 55% to 100% of the current GUI alpha.
                float appear = Mathf.SmoothStep(0f, 1f, streamPop);
                totem.y += Mathf.Round((1f - appear) * 4f * Mathf.Min(1f, scale));
                Color oldTotemColor = GUI.color;
                float totemAlpha = oldTotemColor.a * (0.55f + appear * 0.45f);
                GUI.color = new Color(oldTotemColor.r, oldTotemColor.g, oldTotemColor.b, totemAlpha);
                // Hover or open details highlight the frame.
                StreamTotemArt.DrawFrame(totem, totemHovered || streamTotemDetails ? 1f : 0f);

                // StreamTotemPart places parts as fractions of the totem rect, so every part
                // scales with the fitted totem size.
                var crystalRect = StreamTotemPart(totem, 0.163265306f, 0.149193548f, 0.714285714f, 0.254032258f);
                StreamTotemArt.DrawCrystal(crystalRect, Time.unscaledTime);

                var liveColor = Art.Hex("ff5369");
                var xpColor = Art.Hex("ffe16e");
                var mythicLabelColor = Art.Hex("acd4ef");
                var mythicColor = Art.Hex("dc8cfa");
                // All text colours share the totem's alpha so the text fades in with the frame.
                liveColor.a = xpColor.a = mythicLabelColor.a = mythicColor.a = totemAlpha;
                streamTotemLabel = Loc.Raw("LIVE");
                streamTotemMythicLabel = Loc.T("MYTHIC");
                // Bonuses are shown as whole percents: XpBonus 0.05 gives "+5%", and MythicMul 1.1
                // gives (1.1 - 1) * 100 = 10, so "+10%".
                streamTotemXpText = "+" + Mathf.RoundToInt(TwitchLink.XpBonus * 100f) + "%";
                streamTotemMythicText = "+" + Mathf.RoundToInt((TwitchLink.MythicMul - 1f) * 100f) + "%";

                // Type follows the totem's width; touch layouts use a slightly
                // smaller base size.
                float totemPixelScale = totem.width / 98f;
                // Font size is the larger of a size tied to the totem's art scale (98 pixels wide
                // is scale 1) and one tied to the bar constant. A 98-pixel totem therefore never
                // gets values below 20 or labels below 14.
                float widthRatio = totem.width / (TouchControls.Active ? UxCdBar : UxSdBar);
                float valueSize = Mathf.Max(20f * totemPixelScale, (TouchControls.Active ? 13 : 14) * widthRatio);
                float labelSize = Mathf.Max(14f * totemPixelScale, (TouchControls.Active ? 9 : 10) * widthRatio);

                // The LIVE row is a pulsing dot followed by the word.
                var liveAtlasRect = StreamTotemPart(totem, 0.13f, 0.08f, 0.74f, 0.065f);
                // The word is drawn at its natural width, starting 39 art pixels in; on a 98-wide
                // totem the dot spans about 20 to 34, so the word starts just after it.
                float liveWord = StreamTotemFont.NaturalWidth(streamTotemLabel, labelSize, false);
                // Dot brightness oscillates between 0.66 and 1.0 at a rate set by EmoteLife.
                float liveDot = 0.83f + 0.17f * Mathf.Sin(Time.unscaledTime * EmoteLife);
                StreamTotemArt.DrawLiveDot(StreamTotemPart(totem, 0.204081633f, 0.076612903f, 0.142857143f, 0.064516129f), liveDot);
                var liveAtlas = StreamTotemFont.Draw(
                    new Rect(Mathf.Round(totem.x + 39f * totemPixelScale), liveAtlasRect.y, liveWord, liveAtlasRect.height),
                    streamTotemLabel, labelSize, liveColor, false);
                // The LIVE rect stored is the layout slot, while LiveTextRect holds the rect the
                // glyphs were actually drawn in; the scale and height metrics are kept for other
                // readers of these fields.
                streamTotemLiveRectPixels = liveAtlasRect;
                streamTotemLivePixelScale = liveAtlas.yScale;
                streamTotemLiveXScale = liveAtlas.xScale;
                streamTotemLiveBodyHeightPixels = liveAtlas.bodyHeight;
                streamTotemLiveGlyphHeightPixels = liveAtlas.ink.height;
                streamTotemLiveTextRectPixels = liveAtlas.drawn;
                streamTotemCrystalRectPixels = crystalRect;

                var xpValueRect = StreamTotemPart(totem, 0.08f, 0.484f, 0.84f, 0.085f);
                var xpLabelRect = StreamTotemPart(totem, 0.08f, 0.589f, 0.84f, 0.069f);
                var mythicValueRect = StreamTotemPart(totem, 0.08f, 0.72f, 0.84f, 0.093f);
                var mythicLabelRect = StreamTotemPart(totem, 0.08f, 0.835f, 0.84f, 0.081f);
                var xpAtlas = StreamTotemFont.Draw(xpValueRect, streamTotemXpText, valueSize, xpColor, true);
                var xpLabelAtlas = StreamTotemFont.Draw(xpLabelRect, Loc.Raw("XP"), labelSize, mythicLabelColor, false);
                var mythicAtlas = StreamTotemFont.Draw(mythicValueRect, streamTotemMythicText, valueSize, xpColor, true);
                var mythicLabelAtlas = StreamTotemFont.Draw(mythicLabelRect, Loc.Raw(streamTotemMythicLabel), labelSize, mythicColor, false);
                streamTotemXpRectPixels = xpAtlas.drawn;
                streamTotemXpValuePixelScale = xpAtlas.yScale;
                streamTotemXpValueXScale = xpAtlas.xScale;
                streamTotemXpValueBodyHeightPixels = xpAtlas.bodyHeight;
                streamTotemXpValueGlyphHeightPixels = xpAtlas.ink.height;
                streamTotemXpLabelRectPixels = xpLabelAtlas.drawn;
                streamTotemXpLabelPixelScale = xpLabelAtlas.yScale;
                streamTotemXpLabelXScale = xpLabelAtlas.xScale;
                streamTotemXpLabelBodyHeightPixels = xpLabelAtlas.bodyHeight;
                streamTotemXpLabelGlyphHeightPixels = xpLabelAtlas.ink.height;
                streamTotemMythicRectPixels = mythicAtlas.drawn;
                streamTotemMythicValuePixelScale = mythicAtlas.yScale;
                streamTotemMythicValueXScale = mythicAtlas.xScale;
                streamTotemMythicValueBodyHeightPixels = mythicAtlas.bodyHeight;
                streamTotemMythicValueGlyphHeightPixels = mythicAtlas.ink.height;
                streamTotemMythicLabelRectPixels = mythicLabelAtlas.drawn;
                streamTotemMythicLabelPixelScale = mythicLabelAtlas.yScale;
                streamTotemMythicLabelXScale = mythicLabelAtlas.xScale;
                streamTotemMythicLabelBodyHeightPixels = mythicLabelAtlas.bodyHeight;
                streamTotemMythicLabelGlyphHeightPixels = mythicLabelAtlas.ink.height;
                // The totem-wide pixel scale is taken from the mythic label's vertical scale.
                streamTotemPixelScale = streamTotemMythicLabelPixelScale;
                // The totem's tint is restored before returning; the finally block restores the
                // colour from before the method.
                GUI.color = oldTotemColor;

                // The overlay draws the details when the pointer hovers on desktop, or whenever
                // they were toggled open.
                streamTotemTooltipPending = (!TouchControls.Active && totemHovered) || streamTotemDetails;
                // The panel check uses last pass's rect, because this pass's panel has not been
                // drawn yet.
                return totemHovered || (streamTotemTooltipPending && precedingDetails.Contains(mouse));
            }
            finally
            {
                // Colour and scale are restored even if drawing throws, so the rest of the HUD is
                // not drawn at the wrong scale.
                GUI.color = oldColor;
                SetScale(oldVH);
            }
        }

        /// <summary>
        /// Must run after DrawStreamTotem in the same pass, since it reads the visibility, pending
        /// flag and totem rect set there. Returns true while the pointer is over the freshly drawn
        /// panel.
        /// </summary>
        private bool DrawStreamTotemOverlay()
        {
            if (!streamTotemVisible || !streamTotemTooltipPending) return false;

            float oldVH = VH;
            SetScale(FrameH);
            try
            {
                DrawStreamTotemDetails(streamTotemRectPixels);
                return streamTotemDetailsRectPixels.Contains(mouse);
            }
            finally
            {
                SetScale(oldVH);
            }
        }

        /// <summary>
        /// Maps fractional coordinates into r and rounds each value. For r = (100, 50, 98, 248) and
        /// x = 0.08, width = 0.84, the part starts at 100 + 7.84, rounded to 108, and is
        /// round(82.32) = 82 wide.
        /// </summary>
        private static Rect StreamTotemPart(Rect r, float x, float y, float width, float height) =>
            new Rect(Mathf.Round(r.x + x * r.width), Mathf.Round(r.y + y * r.height), Mathf.Round(width * r.width), Mathf.Round(height * r.height));

        /// <summary>
        /// Builds the bonus description, sizes the panel to fit its wrapped height, and places it
        /// left of the anchor clamped to the screen. On touch it pins the panel to the left edge
        /// and pushes it upward off any visible touch buttons.
        /// </summary>
        private void DrawStreamTotemDetails(Rect anchor)
        {
            var source = TwitchLink.LiveSite(Online.UserName);
            // With XpBonus 0.05 and MythicMul 1.1 the body reads "+5" plus the XP phrase, then
            // 1.10, then "a 10% chance becomes 11%", since 10 * 1.1 = 11 is formatted with "0.#".
            // The number format follows the Portuguese or English culture.
            int xp = Mathf.RoundToInt(TwitchLink.XpBonus * 100f);
            string vendor = Loc.T("Streamer bonus  ·  ") + TwitchLink.SiteName(source);
            var culture = Loc.Pt ? regionHudPortugueseCulture : regionHudEnglishCulture;
            string body = "+" + xp + Loc.T(StreamTotemXpPhrase) + "\n"
                        + Loc.T(StreamTotemMythicPhrase) + TwitchLink.MythicMul.ToString("0.00", culture)
                        + Loc.T(" (a 10% chance becomes ") + (10f * TwitchLink.MythicMul).ToString("0.#", culture)
                        + "%)\n" + Loc.T(StreamTotemActivePhrase);
            // Width is at most 390, leaving 8 pixels each side on narrow screens. Height is 45 for
            // the header plus the body wrapped at width minus 28, the 14-pixel side padding.
            float width = Mathf.Min(390f, VW - 16f);
            bool oldWrap = style.wordWrap;
            style.wordWrap = true;
            style.fontSize = 13;
            float height = 45f + Mathf.Ceil(style.CalcHeight(new GUIContent(body), width - 28f));
            // The desktop panel sits 10 pixels left of the anchor, clamped between 8 and VW -
            // width - 8; the vertical position is clamped the same way.
            float x = TouchControls.Active ? 8f : Mathf.Round(Mathf.Clamp(anchor.x - width - 10f, 8f, VW - width - 8f));
            var panel = new Rect(x, Mathf.Round(Mathf.Clamp(anchor.y, 8f, VH - height - 8f)), width, height);
            if (TouchControls.Active)
            {
                // Button centres and radii are in 720-high units and are scaled to FrameH. Moving
                // above one button can make the panel overlap another, so the checks repeat up to
                // once per button and stop early after a pass that moves nothing.
                float ctrl = FrameH / 720f;
                for (int nudge = 0; nudge < TouchControls.Buttons.Count; nudge++)
                {
                    bool moved = false;
                    foreach (TouchControls.Btn btn in TouchControls.Buttons)
                    {
                        var b = btn;
                        if (!TouchControls.Visible(b)) continue;
                        // Each control gets 14 units of padding around its radius before the
                        // overlap test.
                        float radius = (b.r + 14f) * ctrl;
                        var control = new Rect(b.c.x * ctrl - radius, b.c.y * ctrl - radius, radius * 2f, radius * 2f);
                        if (!panel.Overlaps(control)) continue;
                        // The candidate y puts the panel's bottom 8 pixels above the control. It
                        // is never below 8 and never lower than the current y, so the panel only
                        // moves up.
                        float above = Mathf.Max(8f, Mathf.Min(panel.y, control.yMin - panel.height - 8f));
                        // The 0.01 tolerance keeps a position that does not really change from
                        // counting as a move, so the loop can stop.
                        if (above < panel.y - 0.01f)
                        {
                            panel.y = Mathf.Round(above);
                            moved = true;
                        }
                    }
                    if (!moved) break;
                }
            }
            // The rect is stored before drawing so the next DrawStreamTotem can hit-test it and
            // the overlay can report hover.
            streamTotemDetailsRectPixels = panel;
            // A translucent copy offset by (3, 4) is drawn first as a drop shadow under the panel.
            Rect(new Rect(panel.x + 3f, panel.y + 4f, panel.width, panel.height), new Color(0f, 0f, 0f, 0.45f));
            Rect(panel, new Color(0.035f, 0.045f, 0.075f, 0.98f));
            Frame(panel, Art.Hex("b28a45"), 1f);
            Rect(new Rect(panel.x + 1f, panel.y + 1f, 2f, panel.height - 2f), Art.Hex("b98af2"));
            Text(new Rect(panel.x + 14f, panel.y + 9f, panel.width - 28f, 23f), Loc.Raw(vendor), 15, Art.Hex("e2b5ff"), TextAnchor.UpperLeft, true);
            Rect(new Rect(panel.x + 14f, panel.y + 33f, panel.width - 28f, 1f), new Color(0.71f, 0.54f, 0.95f, 0.3f));
            // The body rect, text and font size are recorded for other readers of these fields.
            streamTotemDetailsBodyRectPixels = new Rect(panel.x + 14f, panel.y + 40f, panel.width - 28f, height - 43f);
            Text(streamTotemDetailsBodyRectPixels, Loc.Raw(body), 13, Art.Hex("e7e2d6"), TextAnchor.UpperLeft, true);
            streamTotemDetailsBodyText = body;
            streamTotemDetailsBodyFontSize = style.fontSize;
            // Only wordWrap is put back; fontSize stays at 13 after this method.
            style.wordWrap = oldWrap;
            // As with the totem, the panel is blocked at most once per frame.
            if (streamTotemDetailBlockFrame != Time.frameCount)
            {
                streamTotemDetailBlockFrame = Time.frameCount;
                Block(panel);
            }
        }

        private void DrawPipVoice(Vector2 pg) => DrawPipVoice09(pg);

        // Pip's current speaker: the chosen viewer's handle, prefixed. Null
        // whenever Pip is not listening to a single connected viewer.
        private static string PipOwner()
        {
            if (StreamChat.CurrentMode != StreamChat.Mode.Viewer || StreamChat.State != 2
                || string.IsNullOrEmpty(StreamChat.Viewer)) return null;
            return "@" + StreamChat.Viewer;
        }
        /// <summary>
        /// Stacks the bonus card (112 high), a row of the two site cards (118 high) and the voice
        /// card, each separated by a 14-pixel gap. The voice card is at most 214 high and otherwise
        /// takes what is left of body. With a body width of 600, each site card is (600 - 14) / 2 =
        /// 293 wide.
        /// </summary>
        private void DrawSettingsLive(Player p, Rect body, Color acc)
        {
            float gap = 14f;
            var bonus = new Rect(body.x, body.y, body.width, 112f);
            DrawLiveBonusCard(bonus, false);

            // The two account cards sit side by side, then Pip's voice below.
            float row = (body.width - gap) / 2f;
            var twitch = new Rect(body.x, bonus.yMax + gap, row, 118f);
            var kick = new Rect(body.x + row + gap, bonus.yMax + gap, row, 118f);
            DrawSiteCard(twitch, TwitchLink.Twitch, false);
            DrawSiteCard(kick, TwitchLink.Kick, false);

            var voice = new Rect(body.x, twitch.yMax + gap, body.width, Mathf.Min(214f, body.yMax - (twitch.yMax + gap)));
            DrawVoiceCard(voice, acc, false);
        }

        // What streaming on either platform is worth, shown whether or not you
        // are live right now.
        private void DrawLiveBonusCard(Rect c, bool phone)
        {
            bool live = TwitchLink.MeLive;
            var gold = Art.Hex("ffd34a");

            Rect(c, new Color(0.075f, 0.055f, 0.11f, 1f));
            Rect(new Rect(c.x, c.y, c.width, 3f), live ? LiveRed : new Color(1f, 1f, 1f, NpcPromptOutTime));
            Frame(c, live ? new Color(LiveRed.r, LiveRed.g, LiveRed.b, 0.7f) : new Color(1f, 1f, 1f, 0.08f), 1);

            PixelFont.Draw(c.x + 20f, c.y + 20f, "STREAMER BONUS", phone ? 2.6f : 2.4f, gold);
            style.wordWrap = true;
            // The description's width leaves room for the two stat tiles and their gaps on the
            // right: twice the tile width plus 70.
            Text(new Rect(c.x + 20f, c.y + 50f, c.width - (2 * (phone ? 150 : 132) + 70f), 50f),
                "While you stream DrariRa on Twitch or Kick, linked below", phone ? 15 : 13, Art.Hex("a89fbf"));
            style.wordWrap = false;

            // Two stat tiles on the right, so the win reads as numbers and not prose.
            float tw = phone ? 150 : 132;
            float tileH = c.height - UxHdAccount;
            int xpPct = Mathf.RoundToInt(LiveConfig.F("live.xp", 0.05f, 0f, 0.5f) * 100f);
            int mythicPct = Mathf.RoundToInt((LiveConfig.F("live.mythic", 1.1f, 1f, 3f) - 1f) * 100f);
            // r1 is right-aligned 16 pixels from the card edge, and r2 sits 10 pixels to its left.
            var r1 = new Rect(c.xMax - 16f - tw, c.y + UxDeskReadPx, tw, tileH);
            var r2 = new Rect(r1.x - 10f - tw, c.y + UxDeskReadPx, tw, tileH);
            StatTile(r2, "+" + xpPct + "%", "XP", Art.Hex("b48cff"), live);
            StatTile(r1, "+" + mythicPct + "%", "MYTHIC", Art.Hex("ff5a9a"), live);

            // The status pill, just after the title.
            float pw = PixelFont.Width(live ? "LIVE NOW" : "OFFLINE", 1.6f) + UxHdAccount;
            // The pill is placed 16 pixels after the measured width of the title at the same scale
            // used to draw it, so it follows the title on both layouts.
            var pill = new Rect(c.x + 20f + PixelFont.Width("STREAMER BONUS", phone ? 2.6f : 2.4f) + 16f, c.y + UxPauseSessionTitle, pw, 20f);
            Rect(pill, live ? LiveRed : new Color(0.16f, 0.14f, 0.2f, 1f));
            // While live, the dot is fully bright for 0.7 s of every 1.1 s cycle and dims to 0.3
            // for the remaining 0.4 s; offline it stays steady.
            bool blink = !live || Mathf.Repeat(Time.unscaledTime, 1.1f) < 0.7f;
            Rect(new Rect(pill.x + 7f, pill.y + 7f, 6f, 6f), live ? new Color(1f, 1f, 1f, blink ? 1f : 0.3f) : Art.Hex("6f6886"));
            PixelFont.Draw(pill.x + 19f, pill.y + 6f, live ? "LIVE NOW" : "OFFLINE", 1.6f, live ? Color.white : Art.Hex("9d94b5"));
        }

        /// <summary>
        /// The fill is the colour at 14% brightness. A lit tile gets a 2-pixel frame at 90% alpha;
        /// an unlit tile's number is blended 40% toward grey.
        /// </summary>
        private void StatTile(Rect t, string big, string label, Color c, bool lit)
        {
            Rect(t, new Color(c.r * 0.14f, c.g * 0.14f, c.b * 0.14f, 1f));
            Frame(t, new Color(c.r, c.g, c.b, lit ? 0.9f : 0.35f), lit ? 2f : 1f);
            PixelFont.Draw(t.center.x, t.y + t.height * 0.5f - 22f, big, 3.2f, lit ? c : Color.Lerp(c, Color.gray, 0.4f), true);
            PixelFont.Draw(t.center.x, t.y + t.height * 0.5f + 10f, label, 1.6f, Art.Hex("c8c0d8"), true);
        }

        // 8x8 source marks for the two platforms, drawn pixel by pixel in the
        // platform's colour.
        private void SiteGlyph(Rect at, TwitchLink.Site site, float s)
        {
            // Each '#' at row yy and column xx fills one s-by-s square; every row must have
            // exactly 8 characters for the indexing below.
            string[] art = site == TwitchLink.Site.Kick ? new[]
            {
                "##....##",
                "##...##.",
                "##..##..",
                "####....",
                "####....",
                "##..##..",
                "##...##.",
                "##....##"
            } : new[]
            {
                "########",
                "#......#",
                "#.#..#.#",
                "#.#..#.#",
                "#......#",
                "####..##",
                "...#.#..",
                "...##..."
            };
            var col = TwitchLink.SiteColor(site);
            for (int yy = 0; yy < 8; yy++)
                for (int xx = 0; xx < 8; xx++)
                    if (art[yy][xx] == '#') Rect(new Rect(at.x + xx * s, at.y + yy * s, s, s), col);
        }

        // One linked account: its brand, your channel under it when linked, and a
        // connect button when it is not.
        private void DrawSiteCard(Rect c, TwitchLink.Account acct, bool phone)
        {
            var site = acct.site;
            var col = TwitchLink.SiteColor(site);
            // The card is highlighted only when the player is live and the live site is this
            // card's site, so at most one of the two cards lights up.
            bool liveOn = TwitchLink.MeLive && TwitchLink.LiveSite(Online.UserName) == site;

            Rect(c, new Color(0.075f, 0.065f, 0.11f, 1f));
            Rect(new Rect(c.x, c.y, 3f, c.height), col);
            Frame(c, liveOn ? new Color(col.r, col.g, col.b, 0.8f) : new Color(1f, 1f, 1f, 0.07f), liveOn ? 2 : 1);

            float gs = phone ? 5f : 4f;
            var glyph = new Rect(c.x + 20f, c.y + UxPauseSessionTitle, 8f * gs, 8f * gs);
            SiteGlyph(glyph, site, gs);

            float tx = glyph.xMax + 14f;
            Text(new Rect(tx, c.y + 14f, c.width - (tx - c.x) - 16f, 24f), TwitchLink.SiteName(site), phone ? 20 : 18, Art.Hex("f0e8d8"));

            // Signing out returns before RefreshStatus, so no account calls are made for a
            // signed-out player.
            if (!Online.SignedIn) { Text(new Rect(tx, c.y + 40f, c.width - (tx - c.x) - 16f, 20f), "Sign in to link a channel", 13, Art.Hex("8f87a6")); return; }

            acct.RefreshStatus();
            float bh = phone ? 52f : 36f;
            // Footer button: taller on phones, as a touch target.
            var btnR = new Rect(c.x + 20f, c.yMax - bh - 14f, c.width - 40f, bh);

            // A linked account shows its channel label and an UNLINK button, and returns before
            // the connect flow below.
            if (acct.Linked)
            {
                Text(new Rect(tx, c.y + 40f, c.width - (tx - c.x) - 16f, 20f), Loc.Raw(TwitchLink.ChannelLabel(site, acct.Channel)),
                    14, Color.Lerp(col, Color.white, 0.4f));
                if (liveOn)
                    PixelFont.Draw(c.xMax - 16f - PixelFont.Width("LIVE", 1.5f), c.y + UxPauseSessionTitle, "LIVE", 1.5f, LiveRed);
                if (Button(btnR, "UNLINK", phone ? 18 : 14, true)) acct.Unlink();
                return;
            }

            // PrepareStart runs before the status flags are read, so the "Coming soon" check sees
            // their current values.
            acct.PrepareStart();
            if (acct.Checked && !acct.Checking && !acct.Ready && !acct.Busy && !acct.StartReady)
            {
                // Not configured on this server: say so instead of a button that errors.
                Text(new Rect(tx, c.y + 40f, c.width - (tx - c.x) - 16f, 20f), "Coming soon", 13, Art.Hex("8f87a6"));
                return;
            }
            Text(new Rect(tx, c.y + 40f, c.width - (tx - c.x) - 16f, 20f), "LIVE badge + streamer bonus", 13, Art.Hex("8f87a6"));

            // Until StartReady, the button is grey, shows "...", ignores hover and cannot be
            // clicked.
            bool ready = acct.StartReady;
            bool hot = btnR.Contains(mouse) && ready;
            Rect(btnR, ready ? (hot ? Color.Lerp(col, Color.white, 0.25f) : col) : new Color(0.3f, 0.26f, 0.38f));
            Rect(new Rect(btnR.x, btnR.y, btnR.width, 2f), new Color(1f, 1f, 1f, 0.25f));
            Frame(btnR, hot ? Color.white : new Color(0.05f, 0.03f, 0.1f), hot ? 2 : 1);
            // Once a connect attempt is waiting, the label changes to ask the player to open the
            // site again.
            string word = !ready ? "..." : acct.Waiting ? "OPEN " + TwitchLink.SiteName(site).ToUpperInvariant() + " AGAIN"
                                                        : "CONNECT " + TwitchLink.SiteName(site).ToUpperInvariant();
            // Kick buttons use dark text and every other site uses white.
            var wordCol = site == TwitchLink.Site.Kick ? new Color(0.04f, 0.08f, 0.03f) : Color.white;
            PixelFont.Draw(btnR.center.x, btnR.y + (bh - 14f) / 2f, word, 1.8f, wordCol, true);

            // Only a left click connects, and it consumes the press.
            if (hot && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.6f, 0.08f); acct.Connect(); }
        }

        // Pip's voice: off, one chosen viewer, or anyone in chat with !pip.
        private void DrawVoiceCard(Rect c, Color acc, bool phone)
        {
            var twitchCol = TwitchLink.SiteColor(TwitchLink.Site.Twitch);

            Rect(c, new Color(0.075f, 0.065f, 0.11f, 1f));
            Rect(new Rect(c.x, c.y, 3f, c.height), Art.Hex("ffb070"));
            Frame(c, new Color(1f, 1f, 1f, 0.07f), 1f);

            PixelFont.Draw(c.x + 20f, c.y + UxPauseSessionTitle, "PIP'S VOICE", phone ? 2.6f : 2.2f, Art.Hex("ffd0a0"));
            Text(new Rect(c.x + 20f, c.y + 42f, c.width - 40f, 20f),
                "Your Twitch chat talks through Pip, in a bubble over your fox", phone ? 15 : 13, Art.Hex("a89fbf"));

            float segH = phone ? 52f : 34f;
            float segY = c.y + (phone ? 74 : 70);
            var mode = StreamChat.CurrentMode;
            // The labels are indexed by the mode's integer value, so the Mode enum's order must
            // match Off, one viewer, anyone.
            int picked = Segmented(new Rect(c.x + 20f, segY, c.width - 40f, segH),
                new[] { "OFF", "ONE VIEWER", "ANYONE: !pip" }, (int)mode, Art.Hex("ffb070"), phone ? 16 : 13);
            if (picked != (int)mode) StreamChat.CurrentMode = (StreamChat.Mode)picked;

            float yy = segY + segH + UxSdSep;
            if (StreamChat.CurrentMode == StreamChat.Mode.Viewer)
            {
                style.fontSize = phone ? 16 : 14;
                float labelW = style.CalcSize(new GUIContent(Loc.T("Viewer name"))).x;
                Text(new Rect(c.x + 20f, yy + (phone ? 14 : 8), labelW + 4f, 20f), "Viewer name", phone ? 16 : 14, Art.Hex("f0e8d8"));
                // The draft is seeded from the saved viewer once while it is null; after that each
                // edit is written straight back to StreamChat.Viewer.
                if (voiceDraft == null) voiceDraft = StreamChat.Viewer;
                // The field starts 40 pixels past the label to leave room for the "@" drawn 16
                // pixels to its left, and is at most 320 wide.
                var field = new Rect(c.x + 20f + labelW + 40f, yy, Mathf.Min(320f, c.width - labelW - 80f), phone ? 52f : 36f);
                PixelFont.Draw(field.x - 16f, field.y + (field.height - 14f) / 2f, "@", 2f, twitchCol, true);
                string typed = TF(field, voiceDraft, 25, MobileText.Kind.Text, "voiceViewer", false, null);
                if (typed != voiceDraft)
                {
                    voiceDraft = typed;
                    StreamChat.Viewer = typed;
                }
                yy += field.height + 10f;
            }
            else if (StreamChat.CurrentMode == StreamChat.Mode.Chat)
            {
                Text(new Rect(c.x + 20f, yy, c.width - 40f, 20f), "Anyone in your chat: !pip hello everyone", phone ? 15 : 13, Art.Hex("c9a8ff"));
                yy += MobileTrackDivider;
            }

            string status;
            Color statusColor;
            // The status is chosen in order: off, then a missing Twitch link, then an active
            // connection, otherwise connecting. Only the Twitch account is checked, not Kick.
            if (StreamChat.CurrentMode == StreamChat.Mode.Off) { status = "Off"; statusColor = Art.Hex("8f87a6"); }
            else if (!TwitchLink.Twitch.Linked) { status = "Link your Twitch above first"; statusColor = Art.Hex("ffb070"); }
            else if (StreamChat.State == 2) { status = Loc.T("Listening to") + " #" + StreamChat.Channel; statusColor = Art.Hex("8affc0"); }
            else { status = "Connecting to your chat..."; statusColor = Art.Hex("c9a8ff"); }
            // The status line is drawn only if it fits above the card's bottom margin of 6 pixels.
            if (yy + 20f <= c.yMax - 6f)
                Text(new Rect(c.x + 20f, yy, c.width - 40f, 20f), Loc.Raw(Loc.T(status)), phone ? 15 : 13, statusColor);

            var heard = StreamChat.LastHeard;
            // The last heard message sits 22 pixels below the status and needs 44 pixels of room
            // to be drawn.
            if (!string.IsNullOrEmpty(heard.text) && yy + 44f <= c.yMax - 6f)
                Text(new Rect(c.x + 20f, yy + 22f, c.width - 40f, 20f), Loc.Raw("@" + heard.from + ": " + heard.text), phone ? 14 : 12, Art.Hex("d8d0e8"));
        }

        // Phone layout: the bonus card, the two account cards side by side, then
        // Pip's voice filling what is left.
        private void DrawMobileLive(Rect grid, Color acc)
        {
            float top = grid.y;
            DrawLiveBonusCard(GridCell(grid, top, 0, 2, 132f), true);
            top += 148f;
            DrawSiteCard(GridCell(grid, top, 0, 1, UxDhudWing), TwitchLink.Twitch, true);
            DrawSiteCard(GridCell(grid, top, 1, 1, UxDhudWing), TwitchLink.Kick, true);
            top += 166f;
            DrawVoiceCard(GridCell(grid, top, 0, 2, Mathf.Max(200f, grid.yMax - top)), acc, true);
        }

        /// <summary>
        /// Reading always works, but writes are ignored unless StreamEntryReview01 is active, and
        /// accepted values are clamped to 0 to streamEntryScrollMax.
        /// </summary>
        public float QaStreamEntryScroll01
        {
            get { return streamEntryScroll; }
            set { if (StreamEntryReview01.Active) streamEntryScroll = Mathf.Clamp(value, 0f, streamEntryScrollMax); }
        }

        public void QaShowStreamEntry01()
        {
            if (StreamEntryReview01.Active) OpenStreamEntry01();
        }

        public void QaCloseStreamEntry01()
        {
            if (StreamEntryReview01.Active) CloseStreamEntry01();
        }

        private void StreamEntryStyles01()
        {
            // Both styles are built together, so a non-null body style means the pixel style
            // exists too.
            if (streamEntryBodyStyle != null) return;
            streamEntryFont = Resources.Load<Font>("JalsafenArt/StreamEntry01/Jersey20-Regular");
            streamEntryBodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold, wordWrap = true, richText = false,
                clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset()
            };
            // The pixel style copies the body style's settings and swaps in the loaded font with
            // normal weight.
            streamEntryPixelStyle = new GUIStyle(streamEntryBodyStyle)
            { font = streamEntryFont, fontStyle = FontStyle.Normal };
        }

        /// <summary>
        /// Returns one of two shared instances and sets its font size in place, so the size
        /// persists until the next caller changes it.
        /// </summary>
        private GUIStyle StreamEntryStyle01(int size, bool pixel)
        {
            StreamEntryStyles01();
            var style = pixel ? streamEntryPixelStyle : streamEntryBodyStyle;
            style.fontSize = size;
            return style;
        }

        // Wrapped text heights are cached per shown string, size, width and font;
        // the cache is dropped once it grows past 512 entries.
        private float StreamEntryHeight01(string text, int size, float width, bool pixel = false)
        {
            // The key uses the localised string and the width rounded to a whole pixel, so widths
            // of 199.6 and 200.4 share an entry.
            string shown = Loc.T(text ?? "");
            if (shown.Length == 0) return 0f;
            var key = new System.ValueTuple<string,int,int,bool>(
                shown, size, Mathf.RoundToInt(width), pixel);
            if (streamEntryHeights.TryGetValue(key, out float cached)) return cached;
            // The whole cache is cleared on a miss once it holds more than 512 entries, rather
            // than evicting single entries.
            if (streamEntryHeights.Count > 512) streamEntryHeights.Clear();
            var style = StreamEntryStyle01(size, pixel);
            style.wordWrap = true;
            streamEntryMeasure.text = shown;
            // The width is kept at least 1 pixel for the measurement, and 2 pixels are added to
            // the rounded-up height.
            cached = Mathf.Ceil(style.CalcHeight(streamEntryMeasure, Mathf.Max(1f, width))) + 2f;
            streamEntryHeights[key] = cached;
            return cached;
        }

        /// <summary>
        /// Converts a rect from entry layout units to screen pixels by adding the entry origin,
        /// scaling by ui, then offsetting by the safe-area corner. With origin (10, 0), ui 2 and
        /// safe corner (20, 0), x = 5 maps to 20 + (5 + 10) * 2 = 50.
        /// </summary>
        private Rect StreamEntryPhysical01(Rect r)
        {
            return new Rect(
                streamEntrySafe.x + (r.x + streamEntryOrigin.x) * ui,
                streamEntrySafe.y + (r.y + streamEntryOrigin.y) * ui,
                r.width * ui, r.height * ui);
        }
    }
}
