/*
 * Draws two immediate-mode GUI pieces of the HUD: a queued notice banner placed in the free band
 * between the region HUD and the minimap, and a two-NPC conversation dialog (waykeeper or curio
 * dealer) that returns which reply the player chose. The notice path peeks the queue, measures,
 * searches for a fitting slot, reports the result to Tick and only then draws. The conversation
 * keeps its state in the npcTalk* fields: BeginNpcConversation or SetNpcConversationLine set a
 * line, ResolveNpcConversationText translates it per Loc.Version, and each GUI pass lays out
 * rects, reveals text over time and consumes the shared click flag. The remaining methods are
 * frame, portrait and bevel painters built from flat rects.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void DrawNotices10(Player p)
        {
            // Runs only on Repaint, so the measuring, Tick and sound happen once per frame rather
            // than once for every layout and input event as well.
            if (Event.current.type != EventType.Repaint) return;
            if (Notices16On) { DrawNotices16(p); return; }
            // When the banner is covered or the queue is empty, Tick is still called with false
            // before returning.
            if (NoticeCovered10) { notices10.Tick(Time.unscaledTime, false); return; }
            var entry = notices10.Peek();
            if (entry == null) { notices10.Tick(Time.unscaledTime, false); return; }

            Rect safe = SafeFrame.Frame;
            // dp is the pixel scale that every offset is multiplied by. On touch it is the display
            // pixel ratio; otherwise it is the current GUI matrix's horizontal scale, never below
            // 1. The matrix is reset to identity before drawing, so the result is in raw pixels.
            float dp = TouchControls.Active ? PauseDisplayMetrics.PixelRatio : Mathf.Max(1f, Mathf.Abs(GUI.matrix.m00));
            NoticeStyles10(dp);
            NoticeObstacles10();

            // lowerBoundary is the left edge of the free band (right of the scaled region HUD) and
            // rightBoundary is its right edge (left of the minimap), each with an 8dp margin. A
            // protected rect or the onboarding rect can only push the left edge further right.
            float lowerBoundary = safe.x + regionHudRect.xMax * regionHudScale + 8f * dp;
            float rightBoundary = safe.x + regionHudMinimapRectPixels.xMin - 8f * dp;
            if (noticeProtect10.height > 0f)
                lowerBoundary = Mathf.Max(lowerBoundary, noticeProtect10.xMax + 8f * dp);
            if (regionHudOnboardingRectPixels.height > 0f)
                lowerBoundary = Mathf.Max(lowerBoundary, safe.x + regionHudOnboardingRectPixels.xMax + 8f * dp);
            float gap = rightBoundary - lowerBoundary;
            // Touch caps the width at 320dp, and additionally at 42% of the safe width in
            // landscape. Desktop caps it at 480dp. Every case leaves at least 24dp of the safe
            // width free.
            float w = TouchControls.Active
                ? Mathf.Min(320f * dp, Mathf.Min(safe.width > safe.height ? safe.width * .42f : safe.width - 24f * dp, safe.width - 24f * dp))
                : Mathf.Min(480f * dp, safe.width - 24f * dp);
            float x = safe.center.x - w / 2f;
            // The banner moves into the band only if it is at least 260dp wide, where it is shrunk
            // to the band and centred in it. Example with dp 1: left 400, right 1500 gives gap
            // 1100, so w stays 480 and x = 400 + 620/2 = 710.
            if (gap >= 260f * dp) { w = Mathf.Min(w, gap); x = lowerBoundary + (gap - w) / 2f; }
            w = Mathf.Floor(w);

            // The entry is measured at the final floored width before its height is taken.
            NoticeMeasure10(entry.payload, w, dp);
            float h = NoticeHeight10(dp);

            Rect slot = default; bool fits = false;
            // Tries up to eight slots stacked downward from the top of the safe frame, each one h
            // + 8dp lower, and keeps the first one NoticeFits10 accepts with a 6dp margin.
            // Example: h 60, dp 1 gives y offsets 0, 68, 136 and so on from the top inset.
            for (int i = 0; i < 8; i++)
            {
                slot = new Rect(Mathf.Round(x), Mathf.Round(safe.y + UxSdSep * dp + i * (h + 8f * dp)), Mathf.Floor(w), Mathf.Ceil(h));
                if (NoticeFits10(slot, safe, 6f * dp)) { fits = true; break; }
            }
            // Tick is told whether any slot fitted; when none did, nothing is drawn this frame.
            notices10.Tick(Time.unscaledTime, fits);
            if (!fits) return;

            var shown = notices10.Current;
            if (shown == null) return;
            // After Tick the current entry may differ from the peeked one. It is then re-measured
            // into the same slot position, and if it no longer fits, the queue is suspended and
            // nothing is drawn.
            if (!ReferenceEquals(entry, shown))
            {
                NoticeMeasure10(shown.payload, w, dp);
                h = NoticeHeight10(dp);
                slot.height = Mathf.Ceil(h);
                if (!NoticeFits10(slot, safe, 6f * dp)) { notices10.Suspend(Time.unscaledTime); return; }
            }
            // Records where and on which frame the banner was last drawn.
            noticeBounds10 = slot;
            noticeDrawnFrame10 = Time.frameCount;
            // The sound plays once per entry, tracked by reference, so later frames of the same
            // notice stay silent.
            if (!ReferenceEquals(shown, noticeSounded10))
            {
                noticeSounded10 = shown;
                if (shown.payload.sound != null)
                    Sfx.Play(shown.payload.sound, shown.payload.volume, 0.08f);
            }

            // Fades in over the first 0.18 s and out over the last 0.40 s, taking the smaller of
            // the two ramps. Example: duration 4 s at visible 0.09 gives 0.5, and at visible 3.8
            // gives 0.2/0.4 = 0.5.
            float alpha = Mathf.Min(Mathf.Clamp01(shown.visible / 0.18f), Mathf.Clamp01((shown.duration - shown.visible) / 0.40f));
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            // The finally block restores the caller's matrix and colour even if a draw call
            // throws.
            try
            {
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                NoticeFill10(slot, new Color(.035f, .030f, .065f, .94f * alpha));
                NoticeFrame10(slot, new Color(.48f, .38f, .59f, .75f * alpha));
                // A 3dp stripe in the entry's own colour runs down the left edge at full fade
                // alpha.
                NoticeFill10(new Rect(slot.x, slot.y, 3f * dp, slot.height), new Color(shown.payload.color.r, shown.payload.color.g, shown.payload.color.b, alpha));

                // Entries with a region index of zero or more get a crest, so their text is
                // indented further.
                float indent = shown.payload.region >= 0 ? MobileTouch * dp : 14f * dp;
                if (shown.payload.region >= 0)
                    RegionArtwork.DrawCrest(new Rect(slot.x + 10f * dp, slot.y + 10f * dp, 28f * dp, 28f * dp), (MapId)shown.payload.region, new Color(1f, 1f, 1f, alpha));

                float y = slot.y + 9f * dp;
                // The title colour is halfway between the entry colour and white.
                Color titleColor = Color.Lerp(shown.payload.color, Color.white, .5f);
                titleColor.a = alpha;
                // Line advance is at least 1.2 times the font size, in case the style reports a
                // smaller lineHeight.
                float titleLine = Mathf.Max(noticeTitleStyle10.lineHeight, noticeTitleStyle10.fontSize * 1.2f);
                float bodyLine = Mathf.Max(noticeBodyStyle10.lineHeight, noticeBodyStyle10.fontSize * 1.2f);
                foreach (string line in noticeTitleLines10.lines)
                {
                    GUI.color = titleColor;
                    GUI.Label(new Rect(slot.x + indent, y, slot.width - indent - 14f * dp, titleLine), line, noticeTitleStyle10);
                    y += titleLine;
                }
                y += 4f * dp;
                GUI.color = new Color(.94f, .91f, .97f, alpha);
                foreach (string line in noticeSubLines10.lines)
                {
                    GUI.Label(new Rect(slot.x + indent, y, slot.width - indent - 14f * dp, bodyLine), line, noticeBodyStyle10);
                    y += bodyLine;
                }
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
        }

        /// <summary>
        /// Marks the conversation ready for this NPC kind and sets its greeting line, which
        /// restarts the reveal.
        /// </summary>
        void BeginNpcConversation(bool waykeeper)
        {
            npcTalkReady = true;
            npcTalkWaykeeper = waykeeper;
            SetNpcConversationLine(waykeeper
                ? "The stones remember every path. Where would you like to go?"
                : "Sealed curios or a fresh roll on your gear? You have come to the right stall, friend.");
        }

        /// <summary>
        /// Clears every conversation field. A language version of -1 guarantees that the next
        /// resolve re-translates, and the reply rects are zeroed in place.
        /// </summary>
        void ResetNpcConversation()
        {
            npcTalkReady = npcTalkComplete = false;
            npcTalkSource = npcTalkTranslated = null;
            npcTalkLanguageVersion = -1;
            npcTalkWindow = npcTalkPortraitRect = npcTalkNameRect = npcTalkRoleRect =
                npcTalkSpeechRect = default;
            npcTalkSpeechFontSize = npcTalkReplyFontSize = npcTalkRoleFontSize = 0;
            npcTalkSpeechFont = npcTalkReplyFont = npcTalkRoleFont = 0;
            for (int i = 0; i < npcTalkReplies.Length; i++) npcTalkReplies[i] = default;
        }

        /// <summary>
        /// A new line restarts the typewriter: it is not complete, the start time is now, and
        /// version -1 forces translation right away.
        /// </summary>
        void SetNpcConversationLine(string source)
        {
            npcTalkSource = source;
            npcTalkLanguageVersion = -1;
            npcTalkComplete = false;
            npcTalkStarted = Time.unscaledTime;
            ResolveNpcConversationText();
        }

        void ResolveNpcConversationText()
        {
            // Translation is cached per Loc.Version. A language change re-translates, and also
            // restarts the reveal unless the line had already finished.
            if (npcTalkLanguageVersion == Loc.Version && npcTalkTranslated != null) return;
            npcTalkTranslated = SafeText(Loc.T(npcTalkSource));
            npcTalkLanguageVersion = Loc.Version;
            if (!npcTalkComplete) npcTalkStarted = Time.unscaledTime;
        }

        /// <summary>
        /// The flag is set before loading, so a portrait that fails to load is not retried; a null
        /// texture falls back to the drawn placeholder face.
        /// </summary>
        void ResolveNpcConversationPortraits()
        {
            if (npcTalkPortraitsLoaded) return;
            npcTalkPortraitsLoaded = true;
            npcTalkIlsaPortrait = Resources.Load<Texture2D>("JalsafenArt/Npcs/ilsa_portrait");
            npcTalkOrrinPortrait = Resources.Load<Texture2D>("JalsafenArt/Npcs/orrin_portrait");
        }

        /// <summary>
        /// Called every GUI pass. It restarts the conversation when none is ready or when the other
        /// NPC is requested. Opacity scales GUI.color alpha for the whole dialog and is undone in
        /// finally.
        /// </summary>
        NpcTalkAction DrawNpcConversation(Player p, bool waykeeper)
        {
            if (!npcTalkReady || npcTalkWaykeeper != waykeeper) BeginNpcConversation(waykeeper);
            ResolveNpcConversationText();
            ResolveNpcConversationCutouts();
            float opacity = Mathf.Clamp01(NpcConversationOpacity);
            Color oldColor = GUI.color;
            GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * opacity);
            try { return DrawNpcModernConversation(waykeeper, opacity); }
            finally { GUI.color = oldColor; }
        }

        NpcTalkAction DrawNpcModernConversation(bool waykeeper, float opacity)
        {
            // Compact layout applies when the view is narrower than 0.83 of its height. metric
            // converts frame pixels to virtual units, and mobile is a 44-pixel touch target
            // expressed in those units.
            bool compact = VW < VH * .83f;
            float metric = Mathf.Max(.1f, FrameH / VH);
            float mobile = TouchControls.Active ? 44f / metric : 0f;
            // Touch scale is .66/metric clamped to 1..2.1, then capped by sqrt(VW*VH*.30/385840),
            // which is at least 1. Example: metric 0.5 gives 1.32, and at 1920x1080 the cap is
            // sqrt(622080/385840) ≈ 1.27, so the scale is 1.27.
            float touchScale = TouchControls.Active && !compact ? Mathf.Clamp(.66f / metric, 1f, 2.1f) : 1f;
            if (TouchControls.Active && !compact)
                touchScale = Mathf.Min(touchScale, Mathf.Sqrt(Mathf.Max(1f, VW * VH * .30f / 385840f)));
            float width = compact
                ? Mathf.Min(610f, VW - 24f)
                : Mathf.Min(1060f * touchScale, VW - 40f);
            float replyHeight = Mathf.Max(compact ? 70f : UxCdFeatureTilesH * touchScale, mobile);
            float replyGap = compact ? 10f : 16f * touchScale;
            // The compact height is at most 54% of the view, plus three times any extra reply
            // height beyond 70 so that three stacked replies still fit.
            float height = compact
                ? Mathf.Min(VH * .54f, 546f + Mathf.Max(0f, replyHeight - 70f) * 3f)
                : 364f * touchScale;
            float bottomSpace = compact ? VipAtlasHeight07 : 244;
            // The window sits bottomSpace above the bottom edge but never above a floor (35% of
            // the view plus 28 when compact, otherwise 68). It slides down by up to 4 units as
            // opacity falls to 0.
            float y = Mathf.Max(compact ? VH * .35f + 28f : 68f, VH - bottomSpace - height) + 4f * (1f - opacity);
            Rect window = new Rect((VW - width) * .5f + (compact ? 0f : 10f * touchScale), y, width, height);
            npcTalkWindow = window;
            // Starts at int.MaxValue so that the Min in NpcConversationReply leaves the smallest
            // reply font used this pass.
            npcTalkReplyFontSize = int.MaxValue;
            Block(window);
            NpcModernArt.DrawPanel(window);

            float close = Mathf.Max(compact ? 54f : 60f * touchScale, mobile);
            Rect closeHit = new Rect(window.xMax - close - (compact ? UxPauseSessionTitle : 44f * touchScale), window.y + (compact ? 17 : 0), close, close);
            Rect speechHit, roleHit, portraitHit;
            if (compact)
            {
                // Compact mode stacks the three replies vertically, ending 34 units above the
                // window bottom, with speech filling the space above them.
                float actionsHeight = replyHeight * 3f + replyGap * 2f;
                float actionsY = window.yMax - 34f - actionsHeight;
                npcTalkNameRect = new Rect(window.x + UxHdAccount, window.y + 28f, window.width * .46f, UxPauseSessionTile);
                roleHit = new Rect(window.x + UxHdAccount, window.y + 66f, window.width * .47f, MobileTouch);
                speechHit = new Rect(window.x + UxHdAccount, window.y + 121f, window.width * .54f - 42f,
                    Mathf.Max(50f, actionsY - window.y - 143f));
                portraitHit = new Rect(window.x + window.width * .54f, window.y - 95f,
                    window.width * .44f, 295f);
                for (int i = 0; i < 3; i++)
                    npcTalkReplies[i] = new Rect(window.x + UxHdAccount, actionsY + i * (replyHeight + replyGap), window.width - 60f, replyHeight);
            }
            else
            {
                npcTalkNameRect = new Rect(window.x + 88f * touchScale, window.y + 29f * touchScale, 380f * touchScale, UxPauseSessionTile * touchScale);
                roleHit = new Rect(window.x + 88f * touchScale, window.y + 68f * touchScale, 380f * touchScale, 28f * touchScale);
                float actionsY = window.yMax - 22f * touchScale - replyHeight;
                speechHit = new Rect(window.x + 60f * touchScale, window.y + 122f * touchScale, Mathf.Min(425f * touchScale, width * .42f),
                    actionsY - window.y - 132f * touchScale);
                portraitHit = new Rect(window.x + 492f * touchScale, window.y - 215f * touchScale, 530f * touchScale, 485f * touchScale);
                // Wide mode places the replies in one row, with widths in the ratio 282:300:264
                // sharing the space left after 182 units of padding and two gaps. Example: width
                // 1060, scale 1, gap 16 gives 846, so the widths are 282, 300 and 264.
                float availableWidth = window.width - 182f * touchScale - replyGap * 2f;
                float replyUnit = availableWidth / (282f + 300f + 264f);
                float primaryWidth = 282f * replyUnit;
                float secondaryWidth = 300f * replyUnit;
                float tertiaryWidth = 264f * replyUnit;
                npcTalkReplies[0] = new Rect(window.x + 82f * touchScale, actionsY, primaryWidth, replyHeight);
                npcTalkReplies[1] = new Rect(npcTalkReplies[0].xMax + replyGap, actionsY, secondaryWidth, replyHeight);
                npcTalkReplies[2] = new Rect(npcTalkReplies[1].xMax + replyGap, actionsY, tertiaryWidth, replyHeight);
            }
            npcTalkSpeechRect = speechHit;
            npcTalkRoleRect = roleHit;
            // The stored portrait rect is the area actually drawn, which can be narrower than
            // portraitHit.
            npcTalkPortraitRect = DrawNpcConversationCutout(portraitHit, waykeeper);
            Block(npcTalkPortraitRect);
            NpcConversationText(npcTalkNameRect, waykeeper ? "ILSA" : "ORRIN", compact ? 29 : Mathf.RoundToInt(36f * touchScale),
                Art.Hex("f9f4ff"), compact ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft, false, true);
            NpcConversationText(roleHit, waykeeper ? "Keeper of the Waystones" : "Curio Dealer & Reforger", compact ? 19 : Mathf.RoundToInt(21f * touchScale),
                Art.Hex("c59af4"), TextAnchor.UpperLeft, compact, false);
            // The role font is read back from npcTalkLabel because NpcConversationText may have
            // changed the requested size.
            npcTalkRoleFont = npcTalkRoleFontSize = npcTalkLabel.fontSize;
            // Close is checked before speech and replies. Whichever consumes the click first
            // clears it, so only one action fires per click.
            if (DrawNpcDialogueArtClose(closeHit)) return NpcTalkAction.Close;

            DrawNpcConversationSpeech(speechHit, compact ? 22 : Mathf.RoundToInt(UxHdAccount * touchScale));
            string primary = waykeeper ? "I want to travel." : "View curios";
            string secondary = waykeeper ? (compact ? "About the Waystones" : "About the\nWaystones") : "Reforge equipment";
            // The icon indices choose the reply art. The first reply returns Travel for the
            // waykeeper or Gamble for the dealer.
            if (NpcConversationReply(npcTalkReplies[0], primary, true, compact, touchScale, waykeeper ? 3 : 0, 0))
                return waykeeper ? NpcTalkAction.Travel : NpcTalkAction.Gamble;
            if (NpcConversationReply(npcTalkReplies[1], secondary, false, compact, touchScale, waykeeper ? 4 : 1, 1))
            {
                // The waykeeper's second reply does not close the dialog. It swaps in a new line,
                // restarting the reveal, and falls through with the click already consumed.
                if (waykeeper) SetNpcConversationLine("The Waystones link the realms. I can open any route your level allows. Choose a destination, and I will guide you there.");
                else return NpcTalkAction.Reforge;
            }
            if (NpcConversationReply(npcTalkReplies[2], "Goodbye.", false, compact, touchScale, 2, 2))
                return NpcTalkAction.Close;
            return NpcTalkAction.None;
        }

        void ResolveNpcConversationCutouts()
        {
            // Both cutouts are fetched once; the flag stops repeat calls even if a result is null.
            if (npcTalkCutoutsLoaded) return;
            npcTalkCutoutsLoaded = true;
            npcTalkIlsaCutout = NpcModernArt.Portrait(true);
            npcTalkOrrinCutout = NpcModernArt.Portrait(false);
        }

        /// <summary>
        /// Fits the UV region into target while keeping its aspect: it takes the largest width that
        /// also fits the height, top-aligns and centres horizontally. Example: a 1024x1024 texture
        /// with uv 0.5x1 has aspect 0.5, so a 530x485 target draws 242.5x485. Without a texture the
        /// target is returned undrawn.
        /// </summary>
        Rect DrawNpcConversationCutout(Rect target, bool waykeeper)
        {
            Texture2D tex = waykeeper ? npcTalkIlsaCutout : npcTalkOrrinCutout;
            npcTalkActorUv = NpcModernArt.PortraitUV(waykeeper);
            if (!tex) return target;
            Rect uv = npcTalkActorUv;
            float aspect = tex.width * uv.width / (tex.height * uv.height);
            float drawWidth = Mathf.Min(target.width, target.height * aspect);
            float drawHeight = drawWidth / aspect;
            Rect draw = new Rect(target.center.x - drawWidth * .5f, target.y, drawWidth, drawHeight);
            GUI.DrawTextureWithTexCoords(draw, tex, uv, true);
            return draw;
        }

        /// <summary>
        /// The font shrinks one point at a time until the full wrapped text fits the rect, but not
        /// below max(16, 76% of the start size). Example: size 28 stops at 21. Measuring the full
        /// text keeps the size steady while the text is revealed.
        /// </summary>
        void DrawNpcConversationSpeech(Rect rect, int size)
        {
            EnsureNpcConversationStyle();
            npcTalkLabel.fontStyle = FontStyle.Normal;
            npcTalkLabel.fontSize = size;
            npcTalkLabel.wordWrap = true;
            GUIContent full = new GUIContent(npcTalkTranslated);
            int minimum = Mathf.Max(16, Mathf.FloorToInt(size * .76f));
            while (size > minimum && npcTalkLabel.CalcHeight(full, rect.width) > rect.height)
                npcTalkLabel.fontSize = --size;
            // Reveals 43 characters per second after a 0.07 s delay. Example: 1 s after the start
            // shows floor(0.93*43) = 39 characters.
            int visible = npcTalkComplete ? npcTalkTranslated.Length : Mathf.Clamp(Mathf.FloorToInt((Time.unscaledTime - npcTalkStarted - .07f) * 43f), 0, npcTalkTranslated.Length);
            string shown = visible < npcTalkTranslated.Length ? npcTalkTranslated.Substring(0, visible) : npcTalkTranslated;
            NpcConversationText(rect, Loc.Raw(shown), size, Art.Hex("f2eee5"), TextAnchor.UpperLeft, true, false);
            npcTalkSpeechFont = npcTalkSpeechFontSize = npcTalkLabel.fontSize;
            if (visible == npcTalkTranslated.Length) npcTalkComplete = true;
            // A left click inside the speech rect completes the line at once and consumes the
            // click.
            if (NpcConversationCanInteract && clicked && clickButton == 0 && rect.Contains(mouse))
            {
                clicked = false;
                npcTalkComplete = true;
            }
        }

        /// <summary>
        /// Hover requires NpcConversationCanInteract. Each reply records its text rect and final
        /// font size by index, and a left click while hovered is consumed, plays the ui sound and
        /// returns true.
        /// </summary>
        bool NpcConversationReply(Rect rect, string label, bool primary, bool compact, float unit, int icon, int index)
        {
            bool hover = NpcConversationCanInteract && rect.Contains(mouse);
            NpcModernArt.DrawButton(rect, primary, hover);
            float iconSize = compact ? 31f : UxPauseSessionTile * unit;
            Rect iconRect = new Rect(rect.x + (compact ? 17f : MobileTrackDivider * unit), rect.center.y - iconSize * .5f, iconSize, iconSize);
            NpcModernArt.DrawActionIcon(iconRect, icon, primary);
            float textLeft = iconRect.xMax + (compact ? 14f : UxPauseSessionTitle * unit);
            float verticalInset = compact ? UxSdSep : 10f * unit;
            Rect text = new Rect(textLeft, rect.y + verticalInset, rect.xMax - textLeft - UxPauseSessionTitle * unit, rect.height - verticalInset * 2f);
            npcTalkReplyTextRects[index] = text;
            NpcConversationText(text, label, compact ? 23 : Mathf.RoundToInt((primary ? 26 : VipGlyphSize07) * unit),
                primary ? Art.Hex("142139") : Art.Hex("f6efff"), TextAnchor.MiddleLeft, true, primary);
            npcTalkReplyFontSizes[index] = npcTalkLabel.fontSize;
            // Keeps the running minimum across the replies drawn this pass, which is why the
            // layout resets it first.
            npcTalkReplyFontSize = Mathf.Min(npcTalkReplyFontSize, npcTalkLabel.fontSize);
            npcTalkReplyFont = npcTalkReplyFontSize;
            if (!hover || !clicked || clickButton != 0) return false;
            clicked = false;
            Sfx.Play("ui", .5f, .08f);
            return true;
        }

        bool DrawNpcDialogueArtClose(Rect rect)
        {
            // Same hover and click rule as the replies: a left click is taken only while
            // interaction is allowed and the pointer is inside.
            bool hover = NpcConversationCanInteract && rect.Contains(mouse);
            NpcModernArt.DrawClose(rect, hover);
            if (!hover || !clicked || clickButton != 0) return false;
            clicked = false;
            Sfx.Play("ui", .5f, .08f);
            return true;
        }

        /// <summary>
        /// The button is a square of min(hit width, 40*unit) in the hit's top-right corner. The X
        /// is two diagonals of eight 2x2 blocks each, scaled by buttonSize / UxPauseSessionTitle.
        /// </summary>
        bool DrawNpcConversationClose(Rect hit, float unit = 1f)
        {
            bool hover = hit.Contains(mouse);
            float buttonSize = Mathf.Min(hit.width, 40f * unit);
            Rect rect = new Rect(hit.xMax - buttonSize, hit.y, buttonSize, buttonSize);
            DrawNpcConversationFrame(rect, hover ? Art.Hex("342746") : Art.Hex("241d36"), false, unit, false);
            float scale = buttonSize / UxPauseSessionTitle;
            for (int i = 0; i < 8; i++)
            {
                NpcConversationRect(new Rect(rect.x + scale * (5 + i), rect.y + scale * (5 + i), scale * 2f, scale * 2f), Art.Hex("f6eedf"));
                NpcConversationRect(new Rect(rect.x + scale * (12 - i), rect.y + scale * (5 + i), scale * 2f, scale * 2f), Art.Hex("f6eedf"));
            }
            if (!hover || !clicked || clickButton != 0) return false;
            clicked = false;
            Sfx.Play("ui", .5f, .08f);
            return true;
        }

        /// <summary>
        /// Without a frame, only a thin line is drawn near the top. The title is drawn twice,
        /// offset by one unit, giving a dark shadow under the light text.
        /// </summary>
        void DrawNpcConversationNameplate(Rect rect, bool waykeeper, bool compact, float unit, bool ivory = false, bool drawFrame = true)
        {
            if (drawFrame)
            {
                if (ivory) NpcDialogueArt.DrawReply(rect, false, false);
                else DrawNpcConversationFrame(rect, Art.Hex("122032"), false, unit, false);
            }
            else NpcConversationRect(new Rect(rect.x + 24f * unit, rect.y + 4f * unit,
                rect.width - MobileTouch * unit, unit), new Color(.88f, .83f, .7f, NpcPromptDotStep));
            string title = waykeeper ? "ILSA" : "ORRIN";
            float size = compact ? EmoteLife : 3f * unit;
            float titleY = rect.y + (ivory ? 14 : 9) * unit;
            PixelFont.Draw(rect.center.x + unit, titleY + unit, title, size,
                Art.Hex("151426"), true, false, false);
            PixelFont.Draw(rect.center.x, titleY, title, size, Art.Hex("f2e9cc"), true, false, false);
            // The role text starts size*7 below the title's top plus a small gap, and fills the
            // rest of the plate down to the inset bottom.
            float detailTop = titleY + size * 7f + (ivory ? 4 : 1) * unit;
            NpcConversationText(new Rect(rect.x + 10f * unit, detailTop, rect.width - 20f * unit,
                rect.yMax - detailTop - (ivory ? 10 : 4) * unit), waykeeper ? "Keeper of the Waystones" : "Curio Dealer & Reforger",
                compact ? 17 : Mathf.RoundToInt(UxDeskReadPx * unit), Art.Hex("e4dce1"), TextAnchor.MiddleCenter, compact, false);
        }

        void DrawNpcConversationPortrait(Rect rect, bool waykeeper, bool compact, float unit, bool ivory = false, bool drawFrame = true)
        {
            float cut = 19f * unit;
            if (ivory)
            {
                if (drawFrame) NpcDialogueArt.DrawPanel(rect);
            }
            else NpcConversationCutFill(rect, Art.Hex("142333"), cut);
            Rect window = StationInset(rect, (ivory ? 10 : 6) * unit);
            Texture2D tex = waykeeper ? npcTalkIlsaPortrait : npcTalkOrrinPortrait;
            if (tex)
            {
                // uvWidth is a fixed fraction of the texture per NPC and layout. uvHeight is
                // derived so the crop matches the window's aspect. If the crop would exceed the
                // space below sourceOffset, the height is clamped and the width recomputed from
                // it.
                float uvWidth = waykeeper ? (compact ? .62f : .68f) : (compact ? .74f : .92f);
                float rectAspect = window.width / window.height;
                float uvHeight = uvWidth * tex.width / (tex.height * rectAspect);
                float sourceOffset = waykeeper ? .11f : .012f;
                if (uvHeight > 1f - sourceOffset)
                {
                    uvHeight = 1f - sourceOffset;
                    uvWidth = uvHeight * tex.height * rectAspect / tex.width;
                }
                // The crop is centred on a per-NPC horizontal point and clamped to stay inside
                // 0..1.
                float originX = Mathf.Clamp((waykeeper ? .65f : .53f) - uvWidth * .5f, 0f, 1f - uvWidth);
                float breath = npcTalkReady && !npcTalkComplete ? Mathf.Sin(Time.unscaledTime * 1.9f) * .0018f : 0f;
                // UV y rises from the bottom, so the crop is anchored sourceOffset below the
                // texture top. While the line is still typing, a small sine offset makes it bob.
                Rect sourceUv = new Rect(originX, Mathf.Clamp(1f - sourceOffset - uvHeight + breath, 0f, 1f - uvHeight), uvWidth, uvHeight);
                NpcConversationPortraitTexture(window, tex, sourceUv, ivory ? 0f : Mathf.Max(0f, cut - 6f * unit));
            }
            else
            {
                // Without a texture, a placeholder face is built from flat rects, with a backing
                // colour per NPC.
                Rect head = new Rect(rect.center.x - rect.width * NpcFadeInTime, rect.y + rect.height * .19f, rect.width * .44f, rect.width * .44f);
                NpcConversationRect(new Rect(head.x - 8f, head.y - 9f, head.width + 16f, head.height + 19f), waykeeper ? Art.Hex("273e58") : Art.Hex("683247"));
                NpcConversationRect(head, Art.Hex("dfba94"));
                NpcConversationRect(new Rect(head.x + head.width * .24f, head.y + head.height * .31f, head.width * .09f, head.height * .28f), Art.Hex("292330"));
                NpcConversationRect(new Rect(head.x + head.width * .66f, head.y + head.height * .31f, head.width * .09f, head.height * .28f), Art.Hex("292330"));
            }
            if (ivory)
            {
                if (drawFrame) NpcDialogueArt.DrawPortraitFrame(rect);
                return;
            }
            // Non-ivory portraits get three nested bevels, corner metal and four gems, each inset
            // to follow the clipped corners.
            NpcConversationBevel(rect, Art.Hex("080d1a"), 7f * unit, cut);
            NpcConversationBevel(StationInset(rect, 2f * unit), Art.Hex("c5ac81"), 3f * unit, Mathf.Max(0f, cut - 2f * unit));
            NpcConversationBevel(StationInset(rect, 5f * unit), Art.Hex("c8b8d8"), unit, Mathf.Max(0f, cut - 5f * unit));
            NpcConversationCornerMetal(rect, unit, cut);
            DrawNpcConversationGem(new Rect(rect.x + 5f * unit, rect.y + cut + 4f * unit, 10f * unit, UxSdSep * unit));
            DrawNpcConversationGem(new Rect(rect.xMax - UxDeskReadPx * unit, rect.y + cut + 4f * unit, 10f * unit, UxSdSep * unit));
            DrawNpcConversationGem(new Rect(rect.x + 5f * unit, rect.yMax - cut - 14f * unit, 8f * unit, 10f * unit));
            DrawNpcConversationGem(new Rect(rect.xMax - 13f * unit, rect.yMax - cut - 14f * unit, 8f * unit, 10f * unit));
        }

        void DrawNpcServicePortrait(Rect rect, bool waykeeper)
        {
            ResolveNpcConversationPortraits();
            DrawNpcConversationPortrait(rect, waykeeper, rect.width < 190f, 1f);
        }

        /// <summary>
        /// Draws the texture in three strips that leave cut-sized corner squares empty, matching
        /// NpcConversationCutFill's clipped shape. Only the alpha of the caller's colour is kept.
        /// </summary>
        void NpcConversationPortraitTexture(Rect rect, Texture2D texture, Rect uv, float cut)
        {
            Color old = GUI.color; GUI.color = new Color(1, 1, 1, old.a);
            NpcConversationTextureStrip(new Rect(rect.x + cut, rect.y, rect.width - cut * 2f, cut), rect, texture, uv);
            NpcConversationTextureStrip(new Rect(rect.x, rect.y + cut, rect.width, rect.height - cut * 2f), rect, texture, uv);
            NpcConversationTextureStrip(new Rect(rect.x + cut, rect.yMax - cut, rect.width - cut * 2f, cut), rect, texture, uv);
            GUI.color = old;
        }

        /// <summary>
        /// Maps a sub-rect of whole to the matching part of uv. The y offset is measured from
        /// whole's bottom because GUI y grows downward while UV y grows upward. Example: a strip
        /// ending at whole's bottom gets offset 0.
        /// </summary>
        void NpcConversationTextureStrip(Rect strip, Rect whole, Texture2D texture, Rect uv)
        {
            if (strip.width <= 0f || strip.height <= 0f) return;
            GUI.DrawTextureWithTexCoords(strip, texture, new Rect(
                uv.x + (strip.x - whole.x) / whole.width * uv.width,
                uv.y + (whole.yMax - strip.yMax) / whole.height * uv.height,
                strip.width / whole.width * uv.width,
                strip.height / whole.height * uv.height), true);
        }

        void DrawNpcConversationFrame(Rect rect, Color fill, bool ivory = false, float unit = 1f, bool main = false)
        {
            // Main frames use a larger corner cut and larger gems. The fill, three inset bevels, a
            // top highlight line, corner metal and two opposite gems are drawn in that order.
            float cut = (main ? 10 : 7) * unit;
            NpcConversationCutFill(rect, fill, cut);
            NpcConversationBevel(rect, Art.Hex("070e19"), 7f * unit, cut);
            NpcConversationBevel(StationInset(rect, 2f * unit), ivory ? Art.Hex("bd9456") : Art.Hex("b59b73"), 3f * unit, Mathf.Max(0f, cut - 2f * unit));
            NpcConversationBevel(StationInset(rect, 5f * unit), ivory ? Art.Hex("fff2ce") : Art.Hex("66738c"), unit, Mathf.Max(0f, cut - 5f * unit));
            NpcConversationRect(new Rect(rect.x + cut + 4f * unit, rect.y + 3f * unit, rect.width - cut * 2f - 8f * unit, unit), ivory ? Art.Hex("fff7df") : Art.Hex("ded2b2"));
            NpcConversationCornerMetal(rect, unit, cut);
            float gem = main ? UxSdSep * unit : 8f * unit;
            DrawNpcConversationGem(new Rect(rect.x + 4f * unit, rect.y + 4f * unit, gem, gem));
            DrawNpcConversationGem(new Rect(rect.xMax - gem - 4f * unit, rect.yMax - gem - 4f * unit, gem, gem));
        }

        /// <summary>
        /// Three rects cover the shape while leaving a cut-by-cut square empty at each corner,
        /// which gives the clipped-corner outline.
        /// </summary>
        void NpcConversationCutFill(Rect rect, Color color, float cut)
        {
            NpcConversationRect(new Rect(rect.x + cut, rect.y, rect.width - cut * 2f, cut), color);
            NpcConversationRect(new Rect(rect.x, rect.y + cut, rect.width, rect.height - cut * 2f), color);
            NpcConversationRect(new Rect(rect.x + cut, rect.yMax - cut, rect.width - cut * 2f, cut), color);
        }

        void NpcConversationRect(Rect rect, Color color) { Rect(rect, color); }

        /// <summary>
        /// Short bars of length min(14*unit, 16% of width) are placed next to the cut on each side:
        /// bright along the top and left, dark along the bottom and right.
        /// </summary>
        void NpcConversationCornerMetal(Rect rect, float unit, float cut)
        {
            Color bright = Art.Hex("e3d2ad"), dark = Art.Hex("6c5778");
            float length = Mathf.Min(14f * unit, rect.width * .16f);
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? rect.x + cut : rect.xMax - cut - length;
                NpcConversationRect(new Rect(x, rect.y + 2f * unit, length, 2f * unit), bright);
                NpcConversationRect(new Rect(x, rect.yMax - 4f * unit, length, 2f * unit), dark);
                // Despite its name, y here holds the x position of the vertical bars, near the
                // left or right edge.
                float y = side == 0 ? rect.x + 2f * unit : rect.xMax - 4f * unit;
                NpcConversationRect(new Rect(y, rect.y + cut, 2f * unit, length), bright);
                NpcConversationRect(new Rect(y, rect.yMax - cut - length, 2f * unit, length), dark);
            }
        }
    }
}
