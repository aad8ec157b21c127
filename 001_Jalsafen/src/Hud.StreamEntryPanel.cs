/*
 * Runs the streaming-connection panel and the VIP plan purchase button for the HUD. Open, Close
 * and Tick manage the open flag and a snapshot of owner, account token and sign-in state, and Tick
 * closes the panel as soon as any of these changes or the play context is lost. The mobile draw
 * lays out header, provider cards, steps and footer, sends button presses to the connect, unlink
 * or guest-save handlers, and swallows all input behind the panel. The background mask pair must
 * wrap other HUD drawing so that drawing sees no pointer or key input. In review mode, recorded
 * states replace the live accounts and actions are logged instead of run.
 */
using UnityEngine;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// True only when a living local player exists and none of the listed game phases or overlays
    /// is active. Open checks this once and Tick checks it every frame, so any of these becoming
    /// true also closes an open panel.
    /// </summary>
    bool StreamEntryContext01() {
        return Player.I && !Player.I.dead && !Game.ChoosingClass && !Game.Traveling &&
            !Game.Paused && !Boons.Choosing && !Online.SeatLost && !AppUpdate.Required &&
            !VipNewsInputBlocking && !PauseInputBlocking && !vipOpen && !settingsOpen &&
            !protOpen && !NpcModalVisible;
    }

    /// <summary>
    /// Swallows the press that opened, closed or acted on the panel so it cannot also reach
    /// gameplay or whatever lies under the pointer. It clears this frame's click flag, cancels
    /// active touches and holds the primary input until the pointer is released.
    /// </summary>
    void ConsumeStreamEntryPointer01() {
        clicked = false;
        TouchControls.CancelGameplayTouches();
        TouchControls.HoldPanelCloseUntilRelease();
        GameInput.SuppressPrimaryUntilRelease();
        // Layout and Repaint passes are skipped, because those events are not meant to be consumed
        // with Use.
        if (Event.current != null && Event.current.type != EventType.Layout && Event.current.type != EventType.Repaint) {
            Event.current.Use();
        }
    }

    void OpenStreamEntry01() {
        // Opening while a stream is already live, or outside a valid play context, is ignored.
        if (StreamEntryLive01 || !StreamEntryContext01()) return;
        streamEntryOpen = true;
        // Clearing these discards the release wait and the close frame that the last Close
        // recorded.
        streamEntryWaitForRelease = false;
        streamEntryClosedFrame = -1;
        if (StreamEntryReview01.Active) StreamEntryReview01.Visible = true;
        // Snapshot of player, token and sign-in state; Tick compares against these and closes the
        // panel when any of them differs.
        streamEntryOwner = Player.I;
        streamEntryAccountToken = Online.Token;
        streamEntryAccountSignedIn = StreamEntrySignedIn01;
        streamEntryScroll = 0f;
        // Other overlays and every chat mode are shut so only this panel is active.
        discordOpen = false; elementalsOpen = false; streamTotemDetails = false;
        streamEntryDragging = false; chatFocus = false; mobileChatSheet = false; chatOpen = false;
        Tip01Close(); MobileText.Close();
        // FocusControl is only called when a GUI event exists, which means only while inside a GUI
        // pass.
        if (Event.current != null) GUI.FocusControl(null);
        ConsumeStreamEntryPointer01();
        // Refresh once when the benefit is visible. Keep protected startup
        // links in the background while the visitor considers the option.
        if (!StreamEntryReview01.Active && StreamEntrySignedIn01) {
            // Only this call passes true to RefreshStatus; Tick uses the parameterless form on
            // every open frame after this one.
            TwitchLink.Twitch.RefreshStatus(true); TwitchLink.Kick.RefreshStatus(true);
            TwitchLink.Twitch.PrepareStart(); TwitchLink.Kick.PrepareStart();
        }
    }

    void CloseStreamEntry01() {
        // The review flag is hidden before the open check, so it is cleared even when the panel is
        // already closed.
        if (StreamEntryReview01.Active) StreamEntryReview01.Visible = false;
        if (!streamEntryOpen) return;
        streamEntryOpen = false;
        streamEntryOwner = null; streamEntryAccountToken = null;
        // The frame of closing is recorded. If the pointer is still held, the release wait is set,
        // and Tick clears it once the pointer comes up.
        streamEntryClosedFrame = Time.frameCount;
        streamEntryDragging = false;
        streamEntryWaitForRelease = GameInput.UiPointerHeld;
        ConsumeStreamEntryPointer01();
    }

    void TickStreamEntry01() {
        // This runs before the open check, so Tick must be called every frame, even while closed,
        // or the release wait would never clear.
        if (streamEntryWaitForRelease && !GameInput.UiPointerHeld) streamEntryWaitForRelease = false;
        if (!streamEntryOpen) return;
        if (!StreamEntryContext01() || streamEntryOwner != Player.I || StreamEntryLive01 ||
            streamEntryAccountSignedIn != StreamEntrySignedIn01 ||
            (!StreamEntryReview01.Active && streamEntryAccountToken != Online.Token)) {
            CloseStreamEntry01();
            return;
        }
        // Live status polling and start preparation happen only for a signed-in, non-review
        // session.
        if (StreamEntryReview01.Active || !StreamEntrySignedIn01) return;
        TwitchLink.Twitch.RefreshStatus(); TwitchLink.Kick.RefreshStatus();
        TwitchLink.Twitch.PrepareStart(); TwitchLink.Kick.PrepareStart();
    }

    StreamEntryAccountState01 StreamEntryAccount01(bool kick) {
        // Review mode returns its stored states, so drawing and actions work without touching the
        // live accounts.
        if (StreamEntryReview01.Active) return kick ? StreamEntryReview01.KickState : StreamEntryReview01.TwitchState;
        var account = kick ? TwitchLink.Kick : TwitchLink.Twitch;
        // Builds a copy of the live account fields. A null channel or error becomes "", so the
        // drawers can test Length or IsNullOrEmpty without a null check.
        return new StreamEntryAccountState01 {
            Checked = account.Checked, Checking = account.Checking, Ready = account.Ready,
            Linked = account.Linked, Waiting = account.Waiting, Busy = account.Busy,
            StartReady = account.StartReady, Unlinking = account.Unlinking,
            Channel = account.Channel ?? "", Error = account.Error ?? ""
        };
    }

    void StreamEntryAction01(bool kick, bool unlink) {
        // Needs a visible panel and a signed-in account; guests go through
        // StreamEntrySaveProgress01 instead.
        if (!StreamEntryVisible || !StreamEntrySignedIn01) return;
        var state = StreamEntryAccount01(kick);
        // Read as unlink ? !Linked : (Linked || !StartReady). Unlinking requires a linked channel.
        // Connecting requires an unlinked one whose start is ready. Nothing is allowed while an
        // unlink is in progress. For example, connect with Linked false and StartReady false
        // returns here.
        if (state.Unlinking || (unlink ? !state.Linked : state.Linked || !state.StartReady)) return;
        if (StreamEntryReview01.Active) {
            // Review logs strings such as "twitch-connect" or "kick-unlink" and counts the action
            // instead of calling the account.
            StreamEntryReview01.LastAction = (kick ? "kick" : "twitch") + (unlink ? "-unlink" : "-connect");
            StreamEntryReview01.ActionCount++;
        } else {
            var account = kick ? TwitchLink.Kick : TwitchLink.Twitch;
            if (unlink) account.Unlink(); else account.Connect();
        }
        ConsumeStreamEntryPointer01();
    }

    void StreamEntrySaveProgress01(Player p) {
        // Only a guest (not signed in) with the panel visible gets here.
        if (!StreamEntryVisible || StreamEntrySignedIn01) return;
        if (StreamEntryReview01.Active) {
            StreamEntryReview01.LastAction = "guest";
            StreamEntryReview01.ActionCount++;
            ConsumeStreamEntryPointer01();
            return;
        }
        // The panel is closed first. The later ChoosingClass flag would also make the context
        // check fail and close it on the next tick.
        CloseStreamEntry01();
        MobileText.Close();
        // A living player is moved back to the spawn point with zero velocity, invuln set to 3 and
        // the camera snapped to it, so the class-choice flow starts from spawn.
        if (p && !p.dead) {
            p.transform.position = World.Spawn;
            p.vel = Vector3.zero;
            p.invuln = 3f;
            if (PixelCamera.I) PixelCamera.I.SnapTo(p.transform.position);
        }
        // Leaves guest state and flags a pending migration, then returns to class choice at its
        // first gate step with gate focus set and the status text cleared.
        Online.Guest = false;
        Game.PendingMigration = true;
        Game.ChoosingClass = true;
        gateStep = 0;
        gateFocus = true;
        Online.Status = "";
        Class03ConsumeInput();
    }

    void BeginStreamEntryBackgroundMask01() {
        // Masks only while StreamEntryInputBlocking is true. The flag it stores here is also what
        // makes EndStreamEntryBackgroundMask01 do anything. Event.current must exist when this
        // runs.
        streamEntryBackgroundMasked = StreamEntryInputBlocking;
        if (!streamEntryBackgroundMasked) return;
        // Everything End restores is saved first, including the GUI matrix, ui scale and VW/VH.
        // This method does not change those four, so this covers any drawing between the two calls
        // that changes them.
        streamEntrySavedClick = clicked;
        streamEntrySavedMouse = mouse;
        streamEntrySavedEventMouse = Event.current.mousePosition;
        streamEntrySavedEventType = Event.current.type;
        streamEntryKeyboardMasked = streamEntrySavedEventType == EventType.KeyDown || streamEntrySavedEventType == EventType.KeyUp;
        streamEntrySavedForcedScreen = forcedScreen;
        streamEntrySavedEnabled = GUI.enabled;
        streamEntrySavedMatrix = GUI.matrix;
        streamEntrySavedScale = ui;
        streamEntrySavedWidth = VW;
        streamEntrySavedHeight = VH;
        clicked = false;
        forcedScreen = null;
        // The pointer is moved far off screen so every hit test in the masked drawing misses;
        // GUI.enabled false also disables the controls themselves.
        mouse = new Vector2(-1000000f, -1000000f);
        Event.current.mousePosition = mouse;
        GUI.enabled = false;
        // Key events are given a different event type so key handlers in the masked drawing do not
        // match them. End restores the real type.
        if (streamEntryKeyboardMasked) Event.current.type = (EventType)UxPauseN;
    }

    void EndStreamEntryBackgroundMask01() {
        // Does nothing unless Begin masked, so an unmatched call is harmless.
        if (!streamEntryBackgroundMasked) return;
        GUI.matrix = streamEntrySavedMatrix;
        ui = streamEntrySavedScale;
        VW = streamEntrySavedWidth;
        VH = streamEntrySavedHeight;
        GUI.enabled = streamEntrySavedEnabled;
        forcedScreen = streamEntrySavedForcedScreen;
        Event.current.mousePosition = streamEntrySavedEventMouse;
        // The event type is restored only when Begin replaced it.
        if (streamEntryKeyboardMasked) Event.current.type = streamEntrySavedEventType;
        mouse = streamEntrySavedMouse;
        clicked = streamEntrySavedClick;
        // Both flags are cleared, so a second End call in the same pass is a no-op.
        streamEntryBackgroundMasked = streamEntryKeyboardMasked = false;
    }

    float StreamEntryTextWidth01(string text, int size, bool pixel = false) {
        // Reuses one shared content object, so each call overwrites the previous text. The width
        // is rounded up and 2 px added as a margin.
        streamEntryMeasure.text = text;
        return Mathf.Ceil(StreamEntryStyle01(size, pixel).CalcSize(streamEntryMeasure).x) + 2f;
    }

    string StreamEntryOneLine01(string text, int size, float width) {
        string source = SafeText(Loc.T(text ?? ""));
        // Cache key is text, size and width floored, so widths 120.3 and 120.9 share one entry.
        var key = (source, size, Mathf.FloorToInt(width));
        if (streamEntryShortLabels01.TryGetValue(key, out string shortened)) return shortened;
        shortened = source;
        if (StreamEntryTextWidth01(source, size) > width) {
            // Binary search for the longest prefix that still fits with "..." appended. Because
            // mid rounds up, setting lo = mid always makes progress. For example, with a length of
            // 10 the first probe is 5: if it fits, lo becomes 5, otherwise hi becomes 4. If not
            // even "..." fits, lo ends at 0 and the result is just "...".
            int lo = 0, hi = source.Length;
            while (lo < hi) {
                int mid = (lo + hi + 1) / 2;
                if (StreamEntryTextWidth01(source.Substring(0, mid) + "...", size) <= width) lo = mid;
                else hi = mid - 1;
            }
            // Surrogate pairs are one visible character. Cut before a high
            // surrogate instead of producing invalid terminal UTF-16.
            if (lo > 0 && char.IsHighSurrogate(source[lo - 1])) lo--;
            shortened = source.Substring(0, lo) + "...";
        }
        // User-controlled channel names can look different every frame. Keep
        // layout caching bounded so a bad stream cannot grow the allocation.
        if (streamEntryShortLabels01.Count > VipAtlasHeight07) streamEntryShortLabels01.Clear();
        // The shortened text is already localized, so it is wrapped raw before it is cached and
        // returned.
        shortened = Loc.Raw(shortened);
        streamEntryShortLabels01[key] = shortened;
        return shortened;
    }

    string StreamEntryMobileStatus01(StreamEntryAccountState01 state) {
        // The first matching check wins. A linked channel shows "Channel connected" even when an
        // error is set, because Linked is tested before Error. An unchecked account with an error
        // shows "Unavailable"; a checked, ready one with an error shows "Connection failed".
        if (!StreamEntrySignedIn01) return "Account required";
        if (state.Unlinking) return "Disconnecting...";
        if (state.Linked) return "Channel connected";
        if (state.Waiting) return "Authorize channel";
        if (!state.Checked) return string.IsNullOrEmpty(state.Error) ? "Checking..." : "Unavailable";
        if (!state.Ready) return "Unavailable";
        return string.IsNullOrEmpty(state.Error) ? "Channel not connected" : "Connection failed";
    }

    string StreamEntryMobileError01(StreamEntryAccountState01 state) {
        // The two known full messages get short forms. Any other non-empty error becomes "Could
        // not connect."
        if (!StreamEntrySignedIn01 || string.IsNullOrEmpty(state.Error)) return "";
        if (state.Error == "Could not disconnect this channel. Please try again.") return "Could not disconnect.";
        if (state.Error == "Could not check this channel. Please try again.") return "Could not check this channel.";
        return "Could not connect.";
    }

    void DrawStreamEntryMobileProvider01(Rect r, StreamEntryAccountState01 state, bool kick, bool dense) {
        StreamEntryArt01.ProviderCard(r);
        // The action button is always a 44 px footer at the bottom of the card. The dense layout
        // uses a smaller inset and a 6 px bottom gap.
        float inset = dense ? 8f : 16f, footerH = 44f;
        var action = new Rect(r.x + inset, r.yMax - (dense ? 6f : inset) - footerH, r.width - 2f * inset, footerH);
        float detailWidth, statusWidth, statusY;
        int statusSize = dense ? 12 : 13;
        string name = kick ? "Kick" : "Twitch";
        if (dense) {
            StreamEntryArt01.Platform(new Rect(r.x + 9f, r.y + 9f, 24f, 24f), kick);
            float nameWidth = StreamEntryTextWidth01(name, VipGlyphSize07, true);
            StreamEntryText01(new Rect(r.x + 39f, r.y + 6f, nameWidth, StreamEntryHeight01(name, VipGlyphSize07, nameWidth, true)), name, VipGlyphSize07, StreamEntryInk01, "provider-name", pixel: true);
            // Despite its name, detailWidth holds the x position where the status column starts,
            // to the right of the name.
            detailWidth = r.x + 39f + nameWidth + 9f;
            statusWidth = r.xMax - detailWidth - 9f;
            // In the dense layout the status height decides placement: under 20 px counts as one
            // line.
            float statusH = StreamEntryHeight01(StreamEntryMobileStatus01(state), statusSize, statusWidth - 10f);
            statusY = r.y + 5f;
            // A connected channel with a one-line status shows its name below;
            // otherwise a one-line status is moved down to the card's middle.
            if (state.Linked && !string.IsNullOrEmpty(state.Channel) && string.IsNullOrEmpty(state.Error) && statusH < 20f) {
                string detail = StreamEntryOneLine01(Loc.Raw("@" + state.Channel), 12, statusWidth);
                float detailH = StreamEntryHeight01(detail, 12, statusWidth);
                StreamEntryText01(new Rect(detailWidth, r.y + 21f, statusWidth, detailH), detail, 12, StreamEntryMuted01, "provider-detail");
            } else if (statusH < 20f) statusY = r.y + 14f;
        } else {
            StreamEntryArt01.Platform(new Rect(r.x + 16f, r.y + 13f, UxPauseSessionTile, UxPauseSessionTile), kick);
            float textX = r.x + 66f, textW = r.width - 82f;
            float nameH = StreamEntryHeight01(name, VipGlyphPitch07, textW, true);
            StreamEntryText01(new Rect(textX, r.y + 7f, textW, nameH), name, VipGlyphPitch07, StreamEntryInk01, "provider-name", pixel: true);
            detailWidth = textX; statusWidth = textW; statusY = r.y + 43f;
        }
        string status = StreamEntryMobileStatus01(state);
        float statusMaxWidth = statusWidth - 10f;
        // In the wide layout, the channel name sits after the status label on the same row only
        // when more than MobileTouch width is left. Otherwise the status keeps its full width and
        // the name is not shown.
        if (!dense && state.Linked && !string.IsNullOrEmpty(state.Channel) && string.IsNullOrEmpty(state.Error)) {
            float labelWidth = StreamEntryTextWidth01(Loc.T(status), statusSize);
            float detailRemaining = statusWidth - 10f - labelWidth - 8f;
            // Keep the full status visible. A very long status wrapping in its
            // own row is preferable to clipping its most important words.
            if (detailRemaining > MobileTouch) {
                statusMaxWidth = labelWidth;
                string detail = StreamEntryOneLine01(Loc.Raw("@" + state.Channel), 13, detailRemaining);
                float detailH = StreamEntryHeight01(detail, 13, detailRemaining);
                StreamEntryText01(new Rect(detailWidth + 10f + labelWidth + 8f, statusY, detailRemaining, detailH), detail, 13, StreamEntryMuted01, "provider-detail");
            }
        }
        // Text colour and dot colour are picked separately. A failure gives a red dot but muted
        // text, and a linked channel uses a different green for each.
        Color dot = state.Linked ? Art.Hex("94e2ae") : (state.Waiting || !state.Checked) ? StreamEntryGold01 : StreamEntryMuted01;
        StreamEntryArt01.StatusDot(new Rect(detailWidth, statusY + 5f, 6f, 6f), state.Linked ? Art.Hex("58d783") : (state.Waiting || !state.Checked) ? StreamEntryGold01 : Art.Hex("f05d57"));
        StreamEntryText01(new Rect(detailWidth + 10f, statusY, statusMaxWidth, StreamEntryHeight01(status, statusSize, statusMaxWidth)), status, statusSize, dot, "provider-status");
        bool enabled = false;
        // unlink is taken from this frame's state before the button is drawn, so the action
        // matches the label shown.
        bool unlink = state.Linked;
        string buttonLabel;
        // The signed-out case is enabled, and its press runs the guest save flow instead of an
        // account action. Unlinking and not-yet-ready states stay disabled.
        if (!StreamEntrySignedIn01) {
            buttonLabel = "Sign in to connect";
            enabled = true;
        } else if (state.Unlinking) {
            buttonLabel = "Disconnecting...";
        } else if (state.Linked) {
            buttonLabel = "Disconnect";
            enabled = true;
        } else if (state.StartReady) {
            buttonLabel = state.Waiting ? (kick ? "Open Kick again" : "Open Twitch again") : (kick ? "Connect Kick" : "Connect Twitch");
            enabled = true;
        } else {
            // "Unavailable" only when the check finished and the provider is not ready; otherwise
            // "Please wait...".
            buttonLabel = state.Checked && !state.Ready ? "Unavailable" : "Please wait...";
        }
        if (StreamEntryButton01(action, buttonLabel, kick ? "kick" : "twitch", kick, enabled, state.Linked)) {
            if (!StreamEntrySignedIn01) StreamEntrySaveProgress01(Player.I);
            else StreamEntryAction01(kick, unlink);
        }
    }

    void DrawStreamEntryMobileBonuses01(Rect r, bool dense) {
        // A narrow header stacks the two bonuses in rows.
        if (r.width < 190f) {
            for (int i = 0; i < 2; i++) {
                float rowY = r.y + 7f + i * VipGlyphSize07;
                var icon = new Rect(r.x, rowY + 3f, UxPauseSessionTitle, UxPauseSessionTitle);
                if (i == 0) StreamEntryArt01.XpIcon(icon); else StreamEntryArt01.MythicIcon(icon);
                // The mythic setting is a multiplier, so 1 is subtracted. If the config returns
                // 0.05 and 1.1, the labels read "+5% XP" and "+10%".
                float value = i == 0 ? LiveConfig.F("live.xp", 0.05f, 0f, 0.5f) : LiveConfig.F("live.mythic", 1.1f, 1f, 3f) - 1f;
                string label = "+" + Mathf.RoundToInt(value * 100f) + "%" + (i == 0 ? " XP" : "");
                float targetW = StreamEntryTextWidth01(label, 20, true);
                float targetY = StreamEntryHeight01(Loc.Raw(label), 20, targetW, true);
                StreamEntryText01(new Rect(r.x + 21f, rowY, targetW, targetY), Loc.Raw(label), 20, StreamEntryGold01, "bonus-value", pixel: true);
                float ctaX = r.x + 21f + targetW + 4f, ctaW = r.xMax - ctaX;
                string caption = i == 0 ? "While live" : "mythic chance";
                float captionH = StreamEntryHeight01(caption, 12, ctaW);
                StreamEntryText01(new Rect(ctaX, rowY + (24f - captionH) / 2f, ctaW, captionH), caption, 12, StreamEntryMuted01, i == 0 ? "bonus-caption" : "bonus-label");
            }
            return;
        }
        int valueSize = dense ? VipGlyphSize07 : 30;
        int captionSize = 12;
        float iconSize = dense ? 18f : VipGlyphSize07;
        float columnWidth = r.width * (dense ? 0.44f : 0.40f);
        float iconY = r.y + UxDeskReadPx;
        string captionText = "While live";
        float captionHeight = StreamEntryHeight01(captionText, captionSize, columnWidth);
        float captionW = Mathf.Min(columnWidth, StreamEntryTextWidth01(Loc.T(captionText), captionSize));
        StreamEntryText01(new Rect(r.x, r.yMax - captionHeight, captionW, captionHeight), captionText, captionSize, StreamEntryMuted01, "bonus-caption");
        for (int i = 0; i < 2; i++) {
            float colX = r.x + (i == 0 ? 0f : columnWidth + 6f);
            float colW = i == 0 ? columnWidth : r.width - columnWidth - 6f;
            var icon = new Rect(colX, iconY + 3f, iconSize, iconSize);
            if (i == 0) StreamEntryArt01.XpIcon(icon); else StreamEntryArt01.MythicIcon(icon);
            float value = i == 0 ? LiveConfig.F("live.xp", 0.05f, 0f, 0.5f) : LiveConfig.F("live.mythic", 1.1f, 1f, 3f) - 1f;
            string valueText = Loc.Raw("+" + Mathf.RoundToInt(value * 100f) + "%" + (i == 0 ? " XP" : ""));
            float ctaX = colX + iconSize + 3f, ctaW = colW - iconSize - 3f;
            // Shrink the bonus value until it fits its column.
            int size = valueSize;
            while (size > 20 && StreamEntryTextWidth01(Loc.T(valueText), size, true) > ctaW) size -= 2;
            float valueH = StreamEntryHeight01(valueText, size, ctaW, true);
            StreamEntryText01(new Rect(ctaX, iconY, ctaW, valueH), valueText, size, StreamEntryGold01, "bonus-value", pixel: true);
            if (i == 1) {
                const string labelText = "mythic chance";
                // In the dense layout the mythic label spans from 62 px to the right edge instead
                // of staying inside its column.
                float cw = dense ? r.width - 62f : colW, cx = dense ? r.x + 62f : colX;
                float h = StreamEntryHeight01(labelText, captionSize, cw);
                StreamEntryText01(new Rect(cx, r.yMax - h, cw, h), labelText, captionSize, StreamEntryInk01, "bonus-label");
            }
        }
    }

    void DrawStreamEntryMobileSteps01(Rect r, bool dense, bool stack) {
        StreamEntryArt01.Inset(r);
        // stack puts the three steps in rows of equal height; otherwise they are three equal
        // columns. 24 px of the width is reserved in both cases.
        float columnWidth = stack ? r.width - 24f : (r.width - 24f) / 3f;
        float rowHeight = stack ? (r.height - 16f) / 3f : r.height;
        for (int i = 0; i < 3; i++) {
            float x = r.x + UxSdSep + (stack ? 0f : i * columnWidth), y = r.y + (dense ? 4f : 10f) + (stack ? i * rowHeight : 0f);
            float badge = dense ? 22f : 26f;
            StreamEntryArt01.StepBadge(new Rect(x, y, badge, UxHdAccount), i);
            string number = Loc.Raw((i + 1).ToString());
            float numberH = StreamEntryHeight01(number, VipGlyphSize07, badge, true);
            // This number is drawn inside its badge. Vertically centre its
            // actual line box rather than the badge's full layout height.
            StreamEntryText01(new Rect(x, y + (UxHdAccount - numberH) / 2f, badge, numberH), number, VipGlyphSize07, StreamEntryInk01, "step-number", pixel: true, align: TextAnchor.UpperCenter);
            float textX = x + badge + 6f, textW = columnWidth - badge - UxSdSep;
            int titleSize = dense ? 22 : 28, bodySize = dense ? 12 : 13;
            float titleH = StreamEntryHeight01(StreamEntryStepTitles01[i], titleSize, textW, true);
            StreamEntryText01(new Rect(textX, y - 1f, textW, titleH), StreamEntryStepTitles01[i], titleSize, StreamEntryInk01, "step-title", pixel: true);
            // The dense layout uses the mobile step text, and only the non-dense layout draws step
            // icons.
            string stepText = dense ? StreamEntryMobileStepBodies01[i] : StreamEntryStepBodies01[i];
            float bodyH = StreamEntryHeight01(stepText, bodySize, textW);
            StreamEntryText01(new Rect(textX, y + titleH - 2f, textW, bodyH), stepText, bodySize, StreamEntryMuted01, "step-body");
            if (!dense) StreamEntryArt01.StepIcon(new Rect(x, y + 37f, 22f, 22f), i);
        }
    }

    bool DrawStreamEntryMobile01(Player p) {
        // This layout has no scroll, so the scroll range and drag state are reset every draw.
        streamEntryScroll = streamEntryScrollMax = 0f;
        streamEntryDragging = false;
        // A centred panel with fixed margins and no scroll view.
        float panelW = Mathf.Min(UxSdH, VW - 24f);
        // Portrait (VH > VW) with a panel narrower than UxDcDeskH uses the tall stacked layout.
        bool tallMobile = panelW < UxDcDeskH && VH > VW;
        float panelH = Mathf.Min(VH - 24f, tallMobile ? 740f : 366f);
        // Example: a tall screen with VH 700 gives panelH = min(676, 740) = 676, which is not
        // dense; VH 600 gives 576, which is under 650 and so dense.
        bool dense = panelH < 310f || (tallMobile && panelH < 650f);
        var modal = new Rect(Mathf.Round((VW - panelW) / 2f), Mathf.Round((VH - panelH) / 2f), panelW, panelH);
        float pad = dense ? 18f : 22f, gap = dense ? 6f : 10f;
        float headerH = tallMobile ? (dense ? 140f : 154f) : (dense ? 74f : 94f), footerH = dense ? 28f : 30f;
        float stepsH = tallMobile ? (dense ? 150f : 210f) : (dense ? 50f : 90f);
        // Content lies between header and footer. Provider cards take the top of it and the steps
        // block the bottom, separated by gap.
        var content = new Rect(modal.x + pad, modal.y + headerH, panelW - 2f * pad, panelH - headerH - footerH);
        float providerW = tallMobile ? content.width : (content.width - gap) / 2f;
        // Portrait stacks the provider cards; otherwise they sit side by side.
        // The steps always take the remaining height below them.
        float availableProviderH = content.height - stepsH - gap;
        float providerH = tallMobile ? (availableProviderH - gap) / 2f : availableProviderH;

        StreamEntryArt01.Frame(modal);
        var close = new Rect(modal.xMax - UxSdBar, modal.y + (dense ? 20 : 26), 44f, 44f);
        var bonuses = tallMobile
            ? new Rect(modal.x + pad, modal.y + (dense ? 78 : 86), content.width, dense ? 56f : 64f)
            : new Rect(modal.x + panelW * (dense ? 0.52f : 0.53f), modal.y + (dense ? 16 : VipGlyphSize07), panelW * (dense ? 0.48f : 0.47f) - 74f, dense ? 56f : 66f);
        float titleX = modal.x + (dense ? 22 : 28);
        // Keep the title clear of the bonus block beside it.
        float available = tallMobile ? panelW - 100f : bonuses.x - titleX - UxSdSep;
        int titleSize = dense ? 30 : 44;
        while (titleSize > 26 && StreamEntryTextWidth01(Loc.T("STREAM DRARIRA"), titleSize, true) > available) titleSize -= 2;
        float titleY = modal.y + (dense ? 22 : 26), titleH = StreamEntryHeight01("STREAM DRARIRA", titleSize, available, true);
        StreamEntryText01(new Rect(titleX, titleY, available, titleH), "STREAM DRARIRA", titleSize, StreamEntryInk01, "title", pixel: true);
        float subTitleY = titleY + titleH - 3f, subTitleH = StreamEntryHeight01("Connect your channel and play live.", 13, available);
        StreamEntryText01(new Rect(titleX, subTitleY, available, subTitleH), "Connect your channel and play live.", 13, StreamEntryMuted01, "subtitle");
        DrawStreamEntryMobileBonuses01(bonuses, dense);
        // The close button is drawn before the provider cards.
        if (StreamEntryButton01(close, "X", "close", false, true, true)) CloseStreamEntry01();

        var twitch = StreamEntryAccount01(false); var kick = StreamEntryAccount01(true);
        DrawStreamEntryMobileProvider01(new Rect(content.x, content.y, providerW, providerH), twitch, false, dense);
        DrawStreamEntryMobileProvider01(new Rect(tallMobile ? content.x : content.x + providerW + gap, tallMobile ? content.y + providerH + gap : content.y, providerW, providerH), kick, true, dense);
        DrawStreamEntryMobileSteps01(new Rect(content.x, content.y + availableProviderH + gap, content.width, stepsH), dense, tallMobile);
        // The error footer replaces the default footer message whenever either provider has an
        // error.
        string twitchError = StreamEntryMobileError01(twitch), kickError = StreamEntryMobileError01(kick);
        if (twitchError.Length > 0 || kickError.Length > 0) {
            // Each provider's error sits centred in its own half of the footer.
            float errorInset = dense ? 42f : 48f;
            float columnW = (modal.width - errorInset * 2f - gap) / 2f;
            for (int row = 0; row < 2; row++) {
                string rowError = row == 0 ? twitchError : kickError;
                if (rowError.Length == 0) continue;
                string rowText = Loc.Raw((row == 0 ? "Twitch: " : "Kick: ") + Loc.T(rowError));
                float errorH = StreamEntryHeight01(rowText, 12, columnW);
                StreamEntryText01(new Rect(modal.x + errorInset + row * (columnW + gap), modal.yMax - footerH + 1f, columnW, errorH), rowText, 12, Art.Hex("ffafaf"), "provider-error", false, TextAnchor.UpperCenter);
            }
        }
        else {
            string footerMessage = StreamEntrySignedIn01 ? "The broadcast starts on Twitch or Kick." : "A free account is required to connect.";
            float footerTextH = StreamEntryHeight01(footerMessage, 12, content.width);
            StreamEntryText01(new Rect(content.x, modal.yMax - footerH + 1f, content.width, footerTextH), footerMessage, 12, StreamEntryMuted01, "footer", false, TextAnchor.UpperCenter);
        }
        // Escape closes the panel and consumes the key.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) {
            CloseStreamEntry01(); Event.current.Use();
        }
        // Block all input behind the panel.
        Block(new Rect(0, 0, VW, VH)); MouseOverUI = true; clicked = false;
        // Record the panel geometry for review.
        if (StreamEntryReview01.Active && Event.current.type == EventType.Repaint) {
            StreamEntryReview01.MobileFlat = true;
            StreamEntryReview01.HeaderBonuses = StreamEntryPhysical01(bonuses);
            StreamEntryReview01.Window = StreamEntryPhysical01(modal);
            StreamEntryReview01.Close = StreamEntryPhysical01(close);
            StreamEntryReview01.Content = StreamEntryPhysical01(content);
            StreamEntryReview01.ScrollMax = StreamEntryReview01.ScrollY = 0f;
        }
        // Any mouse or scroll event that is still unused is consumed so nothing drawn later reacts
        // to it. The method always returns true.
        if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) Event.current.Use();
        return true;
    }
    /// <summary>
    /// VIP plans appear only when the store is allowed and the catalogue has a monthly product.
    /// </summary>
    bool ShowStripeVipPlans => VipStoreAllowed && StoreCatalog.Data?.items?.vip_month != null;

    /// <summary>
    /// Any of these statuses counts as holding a subscription. It blocks a new purchase and selects
    /// the manage path.
    /// </summary>
    static bool StripeVipSubscriptionBlocksPurchase(string status) => status == "active" || status == "trialing" || status == "past_due" || status == "unpaid" || status == "paused" || status == "incomplete";

    /// <summary>
    /// Index 0 is monthly and 1 is quarterly; any other index, including negative ones, resolves to
    /// yearly.
    /// </summary>
    static StoreCatalog.Product StripeVipProduct(int index) => index switch {
        0 => StoreCatalog.Data?.items?.vip_month,
        1 => StoreCatalog.Data?.items?.vip_quarter,
        _ => StoreCatalog.Data?.items?.vip_year
    };

    /// <summary>
    /// Starts on the plan of a current blocking subscription. IndexOf gives -1 when the kind is
    /// null or unknown, and then the first enabled plan is used. With none enabled it falls back to
    /// 0.
    /// </summary>
    int InitialVipPlan() { var sub = StoreCatalog.Data?.me?.subscription; int current = System.Array.IndexOf(StripeVipPlanKeys, sub?.kind); if (current >= 0 && StripeVipSubscriptionBlocksPurchase(sub?.status)) return current; for (int i = 0; i < StripeVipPlanKeys.Length; i++) if (StripeVipProduct(i)?.enabled == true) return i; return 0; }

    // Savings are calculated from catalogue prices rather than copied into
    // the UI, so a price change cannot leave a stale percentage on screen.
    static VipPlanOffer GetVipPlanOffer(int index) {
        // Savings are shown only for a non-monthly plan when both it and the monthly plan are
        // enabled with positive prices. Decimal math avoids float error. Example: monthly 10 and a
        // three-month plan at 24 give an equivalent of 30, so the fraction saved is 1 - 0.8 = 0.2,
        // scaled by TouchJoystick26 and rounded away from zero.
        var selected = StripeVipProduct(index); var baseline = StripeVipProduct(0);
        int savings = 0;
        if (index > 0 && selected?.enabled == true && selected.price > 0 && baseline?.enabled == true && baseline.price > 0) {
            decimal equivalent = (decimal)baseline.price * StripeVipPlanMonths[index];
            if ((decimal)selected.price < equivalent) savings = (int)System.Math.Round((decimal)TouchJoystick26 * (1m - (decimal)selected.price / equivalent), System.MidpointRounding.AwayFromZero);
        }
        return new VipPlanOffer {
            Price = selected?.enabled == true ? StoreCatalog.Price(selected) : "",
            Status = StoreCatalog.Loading ? "Checking price" : "Price unavailable",
            Savings = savings
        };
    }

    static string VipPlanRenewal() => "Billed through Stripe. Renews automatically. Manage or cancel anytime.";

    string VipPlanStatus() {
        // Signed-out users get no status. An App Store subscription gets a pointer to manage it
        // there. Otherwise Store.Error is shown, but only once a catalogue has loaded.
        if (!VipSignedIn) return "";
        var sub = StoreCatalog.Data?.me?.subscription;
        if (sub?.provider == "apple" && StripeVipSubscriptionBlocksPurchase(sub.status)) return "Manage this subscription in the App Store.";
        return StoreCatalog.Data != null ? Store.Error : "";
    }

    void DrawVipPlanAction(Rect action) {
        var catalog = StoreCatalog.Data;
        var sub = catalog?.me?.subscription;
        // An App Store subscription is neither buyable nor managed here, so it only shows
        // "Subscription active" and its button stays disabled.
        bool subscribed = StripeVipSubscriptionBlocksPurchase(sub?.status);
        bool apple = subscribed && sub?.provider == "apple";
        bool manage = subscribed && !apple;
        var product = StripeVipProduct(vipPlanChoice);
        string planKey = StripeVipPlanKeys[vipPlanChoice];
        bool priced = catalog != null && catalog.open && product != null && product.enabled && product.price > 0;
        bool canBuy = priced && VipSignedIn && !subscribed;
        // Short-circuiting means PrepareVipPlan is only called when a purchase is possible, and
        // never in review mode.
        bool prepared = canBuy && (VipReviewActive || Store.PrepareVipPlan(planKey, product.price, catalog.currency));
        // Preparation of the management portal is requested on every draw while a Stripe
        // subscription is active.
        if (manage && !VipReviewActive) StoreCatalog.PreparePortal();
        bool manageReady = manage && (VipReviewActive || StoreCatalog.PortalUrl != null || !string.IsNullOrEmpty(StoreCatalog.PortalError));
        string label = !VipSignedIn && priced ? "Sign in to buy" :
            apple ? "Subscription active" :
            manage ? "Manage subscription" :
            prepared ? "Continue to Stripe" :
            StoreCatalog.Loading ? "Checking price" : canBuy ? "Preparing Stripe checkout" : "Price unavailable";
        // The button is enabled when checkout is prepared, management is ready (portal URL, portal
        // error or review), or a priced plan is shown to a signed-out user.
        if (!VipPlanButton(action, label, true, prepared || manageReady || (priced && !VipSignedIn))) return;
        if (!VipSignedIn) { VipSignIn(); return; }
        // A true result from the review hook ends the press before any real store call.
        if (StripeVipPlanReview(manage ? "manage" : "buy:" + planKey)) return;
        // Without a portal URL yet, the press forces preparation instead of opening anything; a
        // later press opens it.
        if (manage && StoreCatalog.PortalUrl == null) { StoreCatalog.PreparePortal(true); return; }
        if (manage) StoreCatalog.OpenUrl(StoreCatalog.PortalUrl);
        else Store.OpenVipPlan(planKey, product.price, catalog.currency);
    }
}
}
