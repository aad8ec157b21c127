/*
 * Draws the HUD's bounty card, the stacked side slots beside the minimap and the fading combat
 * log, and runs the late pass for full-screen panels: travel, the boost vendor and the community
 * desk. Each frame, UxPnBeginPass clears the due flags and may take the click away. UxPnLate then
 * picks the single due panel and draws it through UxPnBegin, which rescales the GUI matrix and
 * overwrites ui, VW, VH and mouse; UxPnLate restores all of these afterwards. The community desk
 * tweens open and closed from timestamps that UxDcClose sets, and lays out a pet stage beside a
 * rewards panel. Quest rows keep per-quest progress in questSeen and questFlash so that a row
 * flashes when its progress changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Hud {
        /// <summary>The bounty card on the right: the next renown goal with its stars, then one row
        /// per quest (check, title, progress bar and counter, reward caption). A row flashes gold
        /// when its quest makes progress.</summary>
        void UxDhudQuests() {
            List<Game.Quest> list = Game.Quests;
            Player p = Player.I;
            string next = null;
            int nextStars = 0;
            // The renown goal is only looked up outside dungeons, with a player present and the
            // missions detail shown. Otherwise next stays null and the card lists quests alone.
            if (p && !WorldGen.InDungeon(p.Pos) && ShowDetail12(HudPart12.Missions)) {
                nextStars = Renown.Stars(p, World.Map);
                // The first unfinished star of the five becomes the goal. Stars 0 and 1 also show
                // a kill counter capped at 50 or 200; for example, 12 kills with star 0 unfinished
                // appends "(12/50)".
                for (int s = 0; s < 5; s++) {
                    if (!Renown.StarDone(p, World.Map, s)) {
                        next = Renown.StarGoal[s] + (s < 2
                            ? "  (" + Mathf.Min(p.renownKills[(int)World.Map], s == 0 ? 50 : 200) + "/" + (s == 0 ? 50 : 200) + ")" : "");
                        break;
                    }
                }
            }
            // With no quests and no pending goal, which includes the case where all five stars are
            // done, nothing is drawn.
            if (list.Count == 0 && next == null) {
                return;
            }
            // Right-aligned below the online counter, and pushed below the streamer totem when they overlap.
            float x = VW - 16f - 330f;
            float top = UxDhudOnlineRect().yMax + UxSdSep;
            // streamTotemRectPixels is in screen pixels, so the card's edges are multiplied by ui
            // before the overlap test. The totem's bottom is divided by ui to move the card below
            // it with 8 of spacing on each side.
            if (streamTotemVisible && streamTotemRectPixels.width > 0f && x * ui < streamTotemRectPixels.xMax
                && (x + 330f) * ui > streamTotemRectPixels.xMin) {
                top = Mathf.Max(top, (streamTotemRectPixels.yMax + 8f) / ui + 8f);
            }
            int body = UxDhudBody(14);
            int small = UxDhudBody(13);
            float rowH = Mathf.Ceil(UxFont.LineHeight(body, true));
            float smallH = Mathf.Ceil(UxFont.LineHeight(small, false));
            float check = UxDhudPx(2f);
            float headH = 7f * check + 14f;
            // Height reserved for the "Next" line: at least 14, plus 8 of spacing. It is zero when
            // there is no goal.
            float next40 = next != null ? Mathf.Max(smallH, 14f) + 8f : 0f;
            // This must match the offsets used in the row loop: title line, 4 gap, bar line (at
            // least 10), 2 gap, reward caption, then 10 trailing.
            float rowStep = rowH + 4f + Mathf.Max(smallH, 10f) + 2f + smallH + 10f;
            // Padding of UxSdSep above and below, the goal band, then the title band and all rows
            // only when quests exist, less 6.
            float height = UxSdSep + next40
                + (list.Count > 0 ? headH + list.Count * rowStep : 0f) + UxSdSep - 6f;
            Rect frame = UxDraw.Snap(new Rect(x, top, 330f, height));
            // Records the card's pixel rect in a field, in the same pixel space as the totem rect
            // above.
            streamTotemQuestsRectPixels = RegionHudPixels(frame);
            UxDraw.Card(frame, false, 1.25f);
            float cy = frame.y + UxSdSep;
            if (next != null) {
                float starPx = UxDhudPx(1.4f);
                float starsW = UxDeskHudParts.StarsWidth(starPx);
                // Centres a block 7 × starPx tall inside the goal band, leaving out the band's 8
                // of spacing.
                UxDeskHudParts.Stars(frame.x + UxSdSep, cy + (next40 - 8f - 7f * starPx) / 2f, nextStars, starPx);
                UxFont.Text(new Rect(frame.x + UxSdSep + starsW + 8f, cy, frame.width - 24f - starsW - 8f, next40 - 8f), "Next: " + next, small, UxTokens.Muted, TextAnchor.MiddleLeft, false, small);
                cy += next40;
                // A goal with no quests ends the card after the goal line, skipping the divider
                // and the contract title.
                if (list.Count == 0) {
                    return;
                }
                UxDraw.HLine(frame.x + UxSdSep, frame.xMax - UxSdSep, cy - 4f, UxTokens.Steel);
            }
            // CardTitle returns the bottom edge of the title, which anchors both the divider and
            // the first row.
            float titleBottom = UxDraw.CardTitle(new Rect(frame.x, cy - 6f, frame.width, frame.height), "BOUNTY CONTRACTS",
                check, 6f, UxDhudPx(1.25f), TextAnchor.MiddleLeft);
            UxDraw.HLine(frame.x + UxSdSep, frame.xMax - UxSdSep, titleBottom, UxTokens.Steel);
            cy = titleBottom + 8f;
            // Both dictionaries are keyed by quest object and grow as quests come and go. Once
            // more than 24 are tracked both are emptied, and the quests listed this pass are
            // reseeded without a flash.
            if (questSeen.Count > 24) { // flush
                questSeen.Clear();
                questFlash.Clear();
            }
            foreach (Game.Quest q in list) {
                int was;
                // A quest seen for the first time only stores its progress. A later value that
                // differs from the stored one arms the flash at 1.
                if (!questSeen.TryGetValue(q, out was) || was != q.progress) {
                    if (questSeen.ContainsKey(q)) {
                        questFlash[q] = 1f;  // genuine progress: arm (first sighting just seeds)
                    }
                    questSeen[q] = q.progress;
                }
                float flash;
                questFlash.TryGetValue(q, out flash);
                // The gold wash peaks at 0.18 alpha. It drops by 1.2 × GuiDt on each draw and is
                // clamped at zero.
                if (flash > 0f) {
                    UxDraw.Fill(new Rect(frame.x + 4f, cy - 2f, frame.width - 8f, rowStep - 4f),
                        UxChatParts.Alpha(UxTokens.Gold, flash * 0.18f));
                    questFlash[q] = Mathf.Max(0f, flash - GuiDt * 1.2f);
                }
                // The check box is at most 16 and always at least 2 shorter than the title line,
                // and it is centred vertically in that line.
                float ch = Mathf.Min(16f, rowH - 2f);
                UxDeskHudParts.Check(new Rect(frame.x + UxSdSep, cy + (rowH - ch) / 2f, ch, ch), q.done);
                float ncx = frame.x + UxSdSep + ch + 8f;
                UxFont.Text(new Rect(ncx, cy, frame.xMax - UxSdSep - ncx, rowH), q.title, body,
                    q.done ? UxTokens.Success : UxTokens.Ivory, TextAnchor.MiddleLeft, true, body);
                float by = cy + rowH + 4f;
                float bh = Mathf.Max(smallH, 10f);
                // A goal of zero or less shows a full bar instead of dividing by zero. For
                // example, progress 3 of goal 8 fills 0.375 of the 180-wide bar.
                float need = q.goal > 0 ? Mathf.Clamp01((float)q.progress / q.goal) : 1f;
                UxDeskHudParts.Bar(new Rect(ncx, by + (bh - 6f) / 2f, 180f, 6f), need,
                    q.done ? UxTokens.Success : UxTokens.Gold, q.done ? UxTokens.Success : UxTokens.GoldHi);
                // The counter starts 8 right of the 180-wide bar, at ncx + 188.
                UxFont.Text(new Rect(ncx + 188f, by, frame.xMax - UxSdSep - (ncx + 188f), bh),
                    q.done ? "done" : q.progress + " / " + q.goal, small,
                    UxTokens.Muted, TextAnchor.MiddleLeft, false, small);
                UxFont.Text(new Rect(ncx, by + bh + 2f, frame.xMax - UxSdSep - ncx, smallH),
                    q.done ? "Reward on its way" : q.rewardText, small,
                    UxTokens.Gold, TextAnchor.MiddleLeft, false, small);
                cy += rowStep;
            }
        }

        /// <summary>Whether the side slot of the given kind shows this frame.</summary>
        bool UxDhudSideShown(Player p, int kind) {
            // Kind 1 follows the missions toggle. Kind 4 also needs a living player and no class
            // choice, travel or live stream entry. Every other kind follows the social toggle.
            switch (kind) {
            case 1:
                return Show12(HudPart12.Missions);
            case 4:
                return Show12(HudPart12.Social) && p && !p.dead && !Game.ChoosingClass && !Game.Traveling && !StreamEntryLive01;
            default:
                return Show12(HudPart12.Social);
            }
        }

        /// <summary>Places and frames the side slot of the given kind left of the minimap (and of the
        /// streamer totem when live), stacked below the earlier shown slots. False when it is hidden.</summary>
        bool UxDhudSidePlace(Player p, int kind, ref Rect art, ref Rect hit) {
            // Returns false without touching art or hit when the HUD is off or the slot is hidden.
            if (!UxDhudOn || !UxDhudSideShown(p, kind)) {
                return false;
            }
            // The right edge is 10 left of the minimap when it is shown and has been measured;
            // otherwise it is 16 from the viewport's right edge.
            float right = Show12(HudPart12.RegionMap) && regionHudMinimapRectPixels.width > 0f
                ? regionHudMinimapRectPixels.xMin / ui - 10f : VW - 16f;
            // While the local player streams live, the slot column also clears the totem. The
            // totem's fitted pixel width is divided by ui and taken off a 268 offset from the
            // right, less 10.
            if (TwitchLink.MeLive && Show12(HudPart12.Social)) {
                float totemH = (138f + RegionHudMinimapOffset) * ui;
                Vector2 totem = StreamTotemArt.FitSize(ui, FrameH, totemH, false);
                right = Mathf.Min(right, VW - 268f + 2f - totem.x / ui - 10f);
            }
            float top = 16f;
            float bottom = UxDhudOnlineRect().yMax;
            // Four steps share the span from 16 down to the online counter's bottom, less one 58
            // box, with a floor of 62. For example, a bottom at 330 gives (330 − 16 − 58) / 4 =
            // 64.
            float pitch = Mathf.Max(62f, (bottom - top - 58f) / 4f);
            int slot = 0;
            // The slot index is the number of lower kinds, starting from 0, that are shown. Hidden
            // kinds therefore leave no gap, and each kind's place does not depend on the order in
            // which slots are drawn.
            for (int k = 0; k < kind; k++) {
                if (UxDhudSideShown(p, k)) {
                    slot++;
                }
            }
            Rect box = UxDraw.Snap(new Rect(right - 58f, top + slot * pitch, 58f, 58f));
            // The art sits 4 inside the 58 box on every side (58 − 8 = 50). The hit area is the
            // whole box.
            art = new Rect(box.x + 4f, box.y + 4f, 50f, 50f);
            hit = box;
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(box, UxTokens.Navy900, hair * 2f);
            UxDraw.ChamferOutline(box, UxTokens.Steel, hair);
            return true;
        }

        /// <summary>Combat log in the bottom-left feed column: recent lines stacked up from the feed
        /// bottom, fading out after twelve seconds and gone after fifteen.</summary>
        void UxDhudLog() {
            Rect r = UxDhudFeedColumn();
            int size = UxDhudBody(14);
            float rowH = Mathf.Ceil(UxChatParts.LineHeight(size, true) + 2f);
            float now = Time.unscaledTime;
            int rows = 0;
            // The first pass counts lines still within the UxDeskReadPx age limit, so the stack's
            // top sits that many rows above the feed bottom and the newest rows end at the bottom.
            for (int i = 0; i < log.Count; i++) {
                if (now - log[i].t <= UxDeskReadPx) {
                    rows++;
                }
            }
            float top = UxDhudFeedBottom() - rows * rowH;
            // Stores this frame's log top and frame number in fields.
            uxDhudLogTop = top;
            uxDhudLogFrame = Time.frameCount;
            for (int i = 0; i < log.Count; i++) {
                Hud.LogLine lg = log[i];
                float age = now - lg.t;
                // A line keeps full alpha up to age UxSdSep, then fades linearly over three
                // seconds. The skip below uses the same limit as the count, so the drawn rows
                // match the height that was reserved.
                float fade = age <= UxSdSep ? 1f : Mathf.Clamp01(1f - (age - UxSdSep) / 3f);
                if (age > UxDeskReadPx) {
                    continue;
                }
                Color c = lg.color;
                c.a = fade;
                string txt = Loc.T(lg.text);
                // Fit trims the localized text to the column width, and the text is drawn with a
                // dark outline.
                UxChatParts.Outlined(new Rect(r.x, top, r.width, rowH), UxChatParts.Fit(txt, r.width, size, true),
                    size, c, UxTokens.Navy900, TextAnchor.MiddleLeft, true);
                top += rowH;
            }
        }

        /// <summary>Whether the panel behind a live-config key takes the full-screen route: never in
        /// validation mode, and on touch devices only in landscape.</summary>
        static bool UxPnRoute(string key) {
            // Validation mode, or a live-config value for the key of 0.5 or less, keeps the panel
            // on its non-routed path.
            if (ArtAssets.ValidationMode || LiveConfig.F(key, 0f, 0f, 1f) <= 0.5f) {
                return false;
            }
            if (!TouchControls.Active) {
                return true;
            }
            // On touch devices the route is taken only when the safe frame is wider than it is
            // tall.
            Rect safe = SafeFrame.Frame;
            return safe.width > safe.height;
        }

        static bool UxDiscordRouted {
            get { return UxPnRoute("ux.discord"); }
        }

        /// <summary>Starts a frame's panel pass: clears the due flags and, while a routed panel is up,
        /// takes this frame's click away from the overlay beneath. True when it took the click.</summary>
        bool UxPnBeginPass() {
            uxPnTravelDue = uxPnOrrinDue = false;
            // && binds tighter than ||: the click is taken when the routed community desk is open,
            // or when an NPC service modal is visible and UxPnLate showed an NPC panel this frame
            // or the last. Without a pending click nothing changes.
            if (!(discordOpen && UxDiscordRouted || Time.frameCount - uxPnNpcShown <= 1 && npcServices && NpcModalVisible) || !clicked) {
                return false;
            }
            // Clearing the click keeps overlays drawn before the late pass from reacting to it.
            // UxPnLate sets it again when its held argument is true.
            clicked = false;
            return true;
        }

        /// <summary>Draws the one due full-screen panel last (travel, then the boost vendor, then the
        /// community desk), restoring the overlay's GUI state afterwards.</summary>
        bool UxPnLate(Player p, bool held) {
            // Priority is travel, then the boost vendor, then the community desk, so only one
            // panel draws per frame.
            bool travel = uxPnTravelDue;
            bool orrin = !travel && uxPnOrrinDue;
            bool discord = !travel && !orrin && discordOpen && UxDiscordRouted;
            if (!travel && !orrin && !discord) {
                return false;
            }
            // Gives back the click that was withheld earlier in the frame, so the panel itself
            // receives it.
            if (held) {
                clicked = true;
            }
            // UxPnBegin overwrites the matrix, ui, VW, VH, mouse and GUI color. These are captured
            // here and restored in finally, even if drawing throws.
            Matrix4x4 matrix = GUI.matrix;
            float scale = ui;
            float width = VW;
            float height = VH;
            Vector2 entryMouse = mouse;
            Color color = GUI.color;
            try {
                if (travel) {
                    UxTravelScreen(p, entryMouse);
                } else if (orrin) {
                    UxOrrinScreen(p, entryMouse);
                } else {
                    UxDiscordScreen(p, entryMouse);
                }
            } finally {
                GUI.matrix = matrix;
                ui = scale;
                VW = width;
                VH = height;
                mouse = entryMouse;
                GUI.color = color;
            }
            // Stamping the frame lets UxPnBeginPass keep taking clicks while this NPC panel is up,
            // with one frame of grace.
            if (travel | orrin) {
                uxPnNpcShown = Time.frameCount;
            }
            // The vendor card is drawn after the restore, so it uses the overlay's coordinates.
            if (orrin) {
                UxOrrinCard(p);
            }
            // The click is consumed so that nothing drawn later in the frame reacts to it.
            clicked = false;
            return true;
        }

        /// <summary>Sets up a full-screen panel: on desktop a dimmed backdrop and a fixed-size desk
        /// scaled to fit, on touch a full-bleed frame. Alpha and scale drive the open/close tween;
        /// a busy panel gets no input.</summary>
        Hud.UxPnSurf UxPnBegin(float deskW, float deskH, float alpha, float scale, bool busy, Vector2 entryMouse) {
            Hud.UxPnSurf surf = new Hud.UxPnSurf { Desk = !TouchControls.Active };
            float unit = UxMetrics.Unit;
            // The virtual screen size is the pixel size divided by the UI unit.
            float w = Screen.width / unit;
            float h = Screen.height / unit;
            ui = unit;
            VW = w;
            VH = h;
            // Blocks the whole screen so input does not reach anything beneath the panel.
            Block(new Rect(0f, 0f, w, h));
            GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f));
            GUI.color = new Color(1f, 1f, 1f, alpha);
            if (surf.Desk) {
                Color dim = UxTokens.Navy900;
                dim.a = 0.78f;
                UxDraw.Fill(new Rect(0f, 0f, w, h), dim);
                Rect content = UxMetrics.Content(unit, 24f);
                // The desk is scaled to the largest fit within the 24-margin content, capped at
                // 1.35. For example, content of 1200×700 and a 1000×600 desk give min(1.35, 1.2,
                // 1.167) = 1.167.
                float fit = Mathf.Min(1.35f, content.width / deskW, content.height / deskH);
                Vector2 origin = new Vector2(UxMetrics.Snap(content.center.x - deskW * fit / 2f, unit),
                    UxMetrics.Snap(content.center.y - deskH * fit / 2f, unit));
                // Blends from the desk's fitted centre (scale 0) to its origin (scale 1). With k =
                // fit × scale, the desk's centre stays at origin + desk × fit / 2, so the tween
                // grows and shrinks the desk around its centre.
                Vector2 pos = (origin + new Vector2(deskW, deskH) * (fit / 2f)) * (1f - scale) + origin * scale;
                float k = fit * scale;
                GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f))
                    * Matrix4x4.TRS(new Vector3(pos.x, pos.y, 0f), Quaternion.identity, new Vector3(k, k, 1f));
                // From here on, VW and VH are in fixed desk units, so callers lay out the same way
                // at every screen size.
                VW = deskW;
                VH = deskH;
                surf.Frame = new Rect(0f, 0f, deskW, deskH);
                UxDraw.Fill(surf.Frame, UxTokens.Navy900);
                UxDraw.Frame(surf.Frame, UxTokens.Steel, UxDraw.Hair);
                UxDraw.Brackets(surf.Frame, 1.25f);
                // The content area is inset 16 at left and right, 12 at the top and 14 at the
                // bottom.
                surf.Content = new Rect(16f, 12f, deskW - 32f, deskH - 26f);
            } else {
                UxDraw.Fill(new Rect(0f, 0f, w, h), UxTokens.Navy900);
                Vector2 center = new Vector2(w / 2f, h / 2f);
                GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f))
                    * Matrix4x4.TRS(new Vector3(center.x * (1f - scale), center.y * (1f - scale), 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
                // Small screens (under 320 tall) get a 4 margin. Content under 300 tall switches
                // the panel to compact layout.
                float margin = h < 320f ? 4 : 8;
                surf.Content = UxMetrics.Content(unit, margin);
                surf.Compact = surf.Content.height < 300f;
                surf.Frame = UxDraw.Snap(new Rect(surf.Content.x - 6f, surf.Content.y - margin / 2f,
                    surf.Content.width + 12f, surf.Content.height + margin));
                UxDraw.Frame(surf.Frame, UxTokens.Steel, UxDraw.Hair);
                UxDraw.Brackets(surf.Frame, surf.Compact ? 1f : 1.25f);
            }
            // An entry mouse at or below −9999 is kept as the off-screen sentinel. Otherwise the
            // pointer is read from the event, inside the new matrix.
            mouse = entryMouse.x <= -9999f ? entryMouse : Event.current.mousePosition;
            // While busy (tweening), clicks are dropped and the pointer is parked at −10000. This
            // lies below the −9000 test used by the desk's outside-click close.
            if (busy) {
                clicked = false;
                mouse = new Vector2(-10000f, -10000f);
            }
            return surf;
        }

        /// <summary>The desk's close button at the right end of the title bar; true when clicked.</summary>
        bool UxPnCloseX(UxJournalParts.Bar tb, bool compact) {
            // A square 38 (compact) or 42 wide, right-aligned in the title bar's right region and
            // as tall as that region.
            float size = compact ? 38 : 42;
            Rect visual = UxDraw.Snap(new Rect(tb.Right.xMax - size, tb.Right.y, size, tb.Right.height));
            Rect hit = UxMetrics.Hit(visual);
            UxSettingsParts.CloseButton(visual, UxJState(hit, true), compact);
            return UxJClick(hit);
        }

        bool UxPnButton(Rect visual, string label, UxDraw.Kind kind, bool enabled, float labelPx) {
            Rect hit = UxMetrics.Hit(visual);
            UxVipDeskParts.Button(visual, label, kind, UxJState(hit, enabled), labelPx, null);
            // A disabled button is still drawn, but it never reports a click.
            return enabled && UxJClick(hit);
        }

        static float UxPnButtonWidth(string label, float px, float min) {
            // The label's display width plus 32 of padding, rounded up and at least min. For
            // example, a 90.4 label with min 100 gives 123.
            return Mathf.Max(min, Mathf.Ceil(UxPanelsParts.DisplayWidth(label, px) + 32f));
        }

        /// <summary>Starts the community desk's close tween (once).</summary>
        void UxDcClose() {
            // The guard keeps repeated calls from restarting the tween. UxDiscordScreen reads
            // uxDcCloseAt to run the 0.14 close.
            if (uxDcClosing) {
                return;
            }
            uxDcClosing = true;
            uxDcCloseAt = Time.unscaledTime;
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        /// <summary>The community desk: title bar, the pet stage on the left and the rewards and
        /// state panel on the right, with a fade/scale tween on open and close. A click outside
        /// the desk closes it.</summary>
        void UxDiscordScreen(Player p, Vector2 entryMouse) {
            bool reduce = UxMotion.Reduced || PauseReducedMotion;
            // A gap of more than one frame since the last draw means the desk has just opened. The
            // open tween restarts and any stale close is cancelled.
            if (Time.frameCount - uxDcFrame > 1) {
                uxDcOpenedAt = Time.unscaledTime;
                uxDcClosing = false;
            }
            uxDcFrame = Time.frameCount;
            float opening = reduce ? 1f : UxMotion.Progress(uxDcOpenedAt, NpcFadeInTime);
            // When the close tween completes, the desk is marked closed and nothing is drawn this
            // frame.
            float closing = !uxDcClosing ? 0f : reduce ? 1f : UxMotion.Progress(uxDcCloseAt, 0.14f);
            if (uxDcClosing && closing >= 1f) {
                uxDcClosing = false;
                discordOpen = false;
                return;
            }
            float inT = UxMotion.Decelerate(opening);
            float outT = UxMotion.Accelerate(closing);
            // Alpha rises with the eased open and falls with the eased close. Reduced motion makes
            // both instant.
            float alpha = inT * (1f - outT);
            // Scale eases from 0.98 to 1 on open and from 1 back to 0.98 on close. Under reduced
            // motion it stays at 1.
            float scale = reduce ? 1f : Mathf.Lerp(0.98f, 1f, inT) * Mathf.Lerp(1f, 0.98f, outT);
            TouchControls.HoldPanelCloseUntilRelease();
            // The desk takes no input while it is still opening or while it is closing.
            Hud.UxPnSurf surf = UxPnBegin(UxDcDeskW, UxDcDeskH, alpha, scale, opening < 1f || uxDcClosing, entryMouse);
            bool compact = surf.Compact;
            Rect content = surf.Content;
            float barH = compact ? 44f : 48f;
            float gap = compact ? 6 : 8;
            Rect barRect = UxDraw.Snap(new Rect(content.x, content.y, content.width, barH));
            Rect bodyRect = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(content.x, barRect.yMax + gap, content.xMax, content.yMax));
            UxDraw.HLine(surf.Frame.x, surf.Frame.xMax, barRect.yMax + gap / 2f, UxTokens.Steel);
            float titlePx = compact ? 2f : 2.67f;
            float rightW = UxJRightWidth(0f, surf.Desk, compact);
            float fitPx = UxJFitTitle(barRect, "DISCORD", titlePx, rightW, !surf.Desk, compact);
            // Falls back to 1.25 when fitting the title returns no positive size.
            titlePx = fitPx > 0f ? fitPx : 1.25f;
            UxJournalParts.Bar bar = UxJournalParts.LayoutBar(barRect, "DISCORD", titlePx, rightW, !surf.Desk, compact);
            UxJournalParts.DrawBar(ref bar, "DISCORD", titlePx, "DRARIRA", UxJState(bar.BackHit, true), compact, surf.Frame.y);
            // On the desktop the close X closes the desk; on touch the title bar's back control
            // does.
            if (surf.Desk) {
                if (UxPnCloseX(bar, compact)) {
                    UxDcClose();
                    return;
                }
            } else if (UxJClick(bar.BackHit)) {
                UxDcClose();
                return;
            }
            // The pet stage takes 30% of the body width, clamped to 150–300. For example, a body
            // 800 wide gives 240.
            float echoW = Mathf.Round(Mathf.Clamp(bodyRect.width * 0.3f, 150f, 300f));
            Rect echoRect = UxDraw.Snap(new Rect(bodyRect.x, bodyRect.y, echoW, bodyRect.height));
            Rect panelRect = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(echoRect.xMax + gap, bodyRect.y, bodyRect.xMax, bodyRect.yMax));
            UxDcEcho(p, echoRect, compact, reduce);
            // Each part can close the desk, so drawing stops as soon as discordOpen turns false.
            if (!discordOpen) {
                return;
            }
            UxDcPanel(p, panelRect, compact);
            if (!discordOpen) {
                return;
            }
            // Only a desktop left click outside the frame closes the desk. A pointer parked
            // off-screen while busy does not count.
            if (surf.Desk && clicked && clickButton == 0 && !surf.Frame.Contains(mouse) && mouse.x > -9000f) {
                clicked = false;
                UxDcClose();
            }
        }

        /// <summary>The pet stage: the Echo pet turning on its stage (drag to rotate), or the pixel
        /// mark when there is no such pet, over its name and ownership caption.</summary>
        void UxDcEcho(Player p, Rect r, bool compact, bool reduce) {
            int echo = Pets.EchoIndex;
            // Ownership needs a valid pet index and a player.
            bool owned = echo >= 0 && p && Pets.Owned(p, echo);
            float hair = UxDraw.Hair;
            float captionH = compact ? 36 : 46;
            Rect stage = new Rect(r.x, r.y, r.width, r.height - captionH);
            Rect inner = UxDraw.Snap(new Rect(stage.x + hair, stage.y + hair, stage.width - hair * 2f, stage.height - hair));
            UxDraw.Fill(r, UxTokens.Navy800);
            if (echo >= 0) {
                float floorH = compact ? 14 : 20;
                float floorY = inner.yMax - (compact ? 6 : 10) - floorH;
                float feet = floorY + (compact ? 3 : 4);
                float roof = inner.y + 8f;
                // The model is 220:250 and stands with 83% of its height above the feet line. Its
                // height is the smaller of what fits under the roof and what the width allows,
                // never below 24. For example, an inner width of 240 gives 232 × 250 / 220 ≈
                // 263.6.
                float modelH = Mathf.Max(24f, Mathf.Min((feet - roof) / 0.83f, (inner.width - 8f) * 250f / 220f));
                float modelW = modelH * 220f / 250f;
                Rect model = UxDraw.Snap(new Rect(inner.center.x - modelW / 2f, feet + 0.17f * modelH - modelH, modelW, modelH));
                UxPetsParts.Stage(inner, floorY, floorH, feet - modelH * 0.32f, modelW * 0.42f, true, reduce, compact);
                Texture tex = ElementalStage.I.Request(echo, true, false);
                // The pet texture is drawn only on repaint events, and only when the stage returns
                // one.
                if (tex && Event.current.type == EventType.Repaint) {
                    GUI.DrawTexture(model, tex, ScaleMode.StretchToFill, true);
                }
                // A drag over the stage rotates the pet by half the horizontal pointer delta.
                if (stage.Contains(mouse) && Event.current.type == EventType.MouseDrag) {
                    ElementalStage.I.Drag(Event.current.delta.x * 0.5f);
                }
            } else {
                UxDraw.Fill(inner, UxTokens.Navy900);
                UxPanelsParts.PixelsAt(inner.center, "discord", compact ? 3f : 4f);
            }
            Rect caption = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x, stage.yMax, r.xMax, r.yMax));
            UxDraw.Fill(caption, UxTokens.Navy900);
            UxDraw.HLine(caption.x, caption.xMax, caption.y, UxTokens.Steel);
            float namePx = compact ? 1.5f : 2f;
            float tagPx = 1.25f;
            float nameH = UxFont.DisplayHeight(namePx);
            float tagH = UxFont.DisplayHeight(tagPx);
            float lineGap = compact ? 5 : 7;
            // The name and the tag are centred together as one block in the caption.
            float y = Mathf.Round(caption.center.y - (nameH + lineGap + tagH) / 2f);
            UxPanelsParts.Display(new Rect(caption.x + 6f, y, caption.width - 12f, nameH), Loc.Raw("ECHO"), namePx,
                UxTokens.Violet300, TextAnchor.MiddleCenter, true);
            UxPanelsParts.Display(new Rect(caption.x + 6f, y + nameH + lineGap, caption.width - 12f, tagH),
                owned ? "IN YOUR BOOK" : "LEGENDARY ELEMENTAL", tagPx, owned ? UxTokens.Success : UxTokens.Gold,
                TextAnchor.MiddleCenter, false);
            UxDraw.Frame(r, UxTokens.Steel, hair);
            UxDraw.Brackets(r, compact ? 1f : 1.25f);
        }

        /// <summary>The right panel: rewards list on top, state block at the bottom, split by a rule.</summary>
        void UxDcPanel(Player p, Rect r, bool compact) {
            UxDraw.Frame(r, UxTokens.Steel, UxDraw.Hair);
            UxDraw.Brackets(r, compact ? 1f : 1.25f);
            float pad = compact ? 8 : 12;
            float gap = compact ? 8 : 12;
            Rect inner = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, r.y + pad, r.xMax - pad, r.yMax - pad));
            // The first call's return value gives the state block's height. The block is pinned to
            // the bottom, the second call draws into it, and the rewards list fills the space
            // above, less the gap.
            float stateH = UxDcState(p, inner, compact, false);
            Rect state = UxDraw.Snap(new Rect(inner.x, inner.yMax - stateH, inner.width, stateH));
            UxDcRewardsList(p, UnityEngine.Rect.MinMaxRect(inner.x, inner.y, inner.xMax, state.y - gap), compact);
            // The rule sits in the middle of the gap between the list and the state block.
            UxPanelsParts.Rule(inner.x + 4f, inner.xMax - 4f, Mathf.Round(state.y - gap / 2f));
            UxDcState(p, state, compact, true);
        }

        /// <summary>The four reward rows (the pet's icon first), in one column or, when short, two.
        /// The title shows only when it fits above a full column.</summary>
        void UxDcRewardsList(Player p, Rect area, bool compact) {
            float rowH = compact ? 22 : 28;
            float rowGap = compact ? 3 : 5;
            float titleH = compact ? 18 : 24;
            float titleGap = compact ? 4 : 8;
            int textSize = compact ? 13 : 14;
            // Four rows and three gaps; for example, 4 × 28 + 3 × 5 = 127 when not compact.
            float listH = 4f * rowH + 3f * rowGap;
            float y = area.y;
            // The title is drawn only when a full single column still fits below it.
            if (area.height >= titleH + titleGap + listH) {
                UxDesk3Parts.GemTitle(new Rect(area.x, y, area.width, titleH), "REWARDS", compact ? 1.5f : 2f,
                    TextAnchor.MiddleLeft, compact ? 1f : 1.25f);
                y += titleH + titleGap;
            }
            Rect rows = UnityEngine.Rect.MinMaxRect(area.x, y, area.xMax, area.yMax);
            // Two columns are used when one column does not fit, and rows are capped to what fits.
            // For example, a non-compact height of 60 gives floor(65 / 33) = 1 row, so rewards 0
            // and 1 show side by side.
            int cols = rows.height >= listH ? 1 : 2;
            int maxRows = Mathf.Min(cols == 1 ? 4 : 2, Mathf.FloorToInt((rows.height + rowGap) / (rowH + rowGap)));
            if (maxRows <= 0) {
                return;
            }
            float colGap = 10f;
            float colW = (rows.width - (cols - 1) * colGap) / cols;
            int echo = Pets.EchoIndex;
            float iconPx = compact ? 1.25f : 1.5f;
            for (int i = 0; i < 4; i++) {
                // In two columns, rewards fill across first: 0 and 1 on the first row, 2 and 3 on
                // the second.
                int col = cols == 1 ? 0 : i % 2;
                int row = cols == 1 ? i : i / 2;
                if (row >= maxRows) {
                    break;
                }
                Rect cell = new Rect(rows.x + col * (colW + colGap), rows.y + row * (rowH + rowGap), colW, rowH);
                Rect well = UxDraw.Snap(new Rect(cell.x, cell.y, rowH, rowH));
                UxPanelsParts.Well(well, i == 0);
                // The first well is highlighted and holds the pet's model icon, drawn only on
                // repaint and tinted with the current GUI alpha so it follows the tween.
                if (i == 0) {
                    float inset = UxDraw.Hair * 3f;
                    if (echo >= 0 && Event.current.type == EventType.Repaint) {
                        CubeeModel.DrawIcon(Pets.All[echo].model,
                            new Rect(well.x + inset, well.y + inset, well.width - inset * 2f, well.height - inset * 2f),
                            new Color(1f, 1f, 1f, GUI.color.a));
                    }
                } else {
                    // The icon and label arrays are read at indexes up to 3, so each needs at
                    // least four entries.
                    UxJournalParts.IconAt(well.center, UxDcRewardIcons[i], iconPx);
                }
                UxFont.Text(UnityEngine.Rect.MinMaxRect(well.xMax + 8f, cell.y, cell.xMax, cell.yMax), UxDcRewards[i], textSize,
                    UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
            }
        }
    }
}
