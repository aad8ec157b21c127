/*
 * Builds and drives the rows of a multi-view settings screen, plus a few helpers that decide when
 * and how the social card screen is drawn. For each row, UxSetSpecFor fills a UxSetSpec from the
 * current game state for a (view, index) pair, and UxSetControl draws the matching control inside
 * the row's card. When that control is clicked, dragged or stepped, UxSetControl routes the input
 * to UxSetToggle, UxSetSlide, UxSetPick or UxSetPress, which write the change back. These routers
 * must use the same view and index numbering as the spec builders, including the graphics remap in
 * UxSetGraphicsItem. The controls share pointer state (mouse, clicked, clickButton), the slider
 * drag owner uxSetDrag and the uxSetCells buffer, and a click is consumed by the first control
 * that claims it.
 */
using UnityEngine;

namespace Jalsafen {
public partial class Hud : MonoBehaviour
{
    /// <summary>
    /// Draws the control picked by s.Ctl inside content rect c, centred on the card's vertical
    /// middle, and handles that control's input in the same call. The id key combines view and row,
    /// so view 2 row 7 gives 2*16+7 = 39, and ids stay distinct only while the row index is below
    /// 16.
    /// </summary>
    void UxSetControl(int view, int i, Rect card, Rect c, ref UxSetSpec s, bool compact)
    {
        float cy = card.center.y;
        int id = view * 16 + i;
        switch (s.Ctl)
        {
            case UxSetCtl.Toggle:
            {
                // Compact rows use a fixed 22 px toggle height, and other rows use VipGlyphSize07.
                float h = compact ? 22 : VipGlyphSize07;
                UxSettingsParts.Toggle(new Rect(c.x, cy - h / 2f, c.width, h), s.On, s.Enabled ? UxSetState(card) : UxDraw.State.Disabled);
                // UxSetClick consumes the pending click, so the sound and the toggle happen once
                // per click and only while the row is enabled.
                if (s.Enabled && UxSetClick(card)) { Sfx.Play("ui", 0.5f, 0.08f); UxSetToggle(view, i); }
                break;
            }
            case UxSetCtl.Slider:
            {
                // The track starts 6 px in and leaves room for a 44 px percent label and an 8 px
                // gap, so a 300 px content width gives a 242 px track.
                Rect track = UxDraw.Snap(new Rect(c.x + 6f, cy - 10f, c.width - 44f - 8f - 6f, 20f));
                // The hit area is 44 px tall around the row centre and wider than the track, which
                // makes the thumb easier to grab.
                Rect hit = new Rect(track.x - UxSdSep, cy - 22f, track.width + 24f, 44f);
                bool dragging = uxSetDrag == id;
                // The fill is normalised by s.Max. For the Colour row, Max is 2, so a level of 1.0
                // draws half full.
                UxSettingsParts.Slider(track, s.Value / s.Max, dragging ? UxDraw.State.Pressed : UxSetState(hit));
                UxFont.Text(new Rect(c.xMax - 44f, cy - 10f, 44f, 20f), UxSetPercent(s.Value), 15, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
                UnityEngine.Event e = UnityEngine.Event.current;
                // A fresh primary click on the hit area claims the drag, clears the click so no
                // other control sees it, and jumps the value to the pointer. The SliderAt result
                // is multiplied by s.Max, so the setter receives a value on the spec's own scale.
                if (!dragging && clicked && clickButton == 0 && hit.Contains(mouse))
                {
                    clicked = false;
                    uxSetDrag = id;
                    UxSetSlide(view, i, UxSettingsParts.SliderAt(track, mouse.x) * s.Max);
                    // Using the MouseDown event stops later IMGUI code in the same pass from
                    // reacting to it.
                    if (e.type == EventType.MouseDown) e.Use();
                }
                else if (dragging && e.type == EventType.MouseDrag && mouse.x > -9000f)
                {
                    // While this slider owns the drag, each MouseDrag event moves the value, and
                    // pointer x positions at or below -9000 are ignored.
                    UxSetSlide(view, i, UxSettingsParts.SliderAt(track, mouse.x) * s.Max);
                    e.Use();
                }
                else if (dragging && (e.type == EventType.MouseUp || e.type == EventType.Repaint && !GameInput.UiPointerHeld)) uxSetDrag = -1;
                break;
            }
            case UxSetCtl.Segments:
            {
                // The number of segments is capped by the uxSetCells buffer, so options beyond its
                // length are not drawn or clickable.
                int count = Mathf.Min(s.Options.Length, uxSetCells.Length);
                float h = compact ? 30 : VipGlyphPitch07;
                // SegmentCells lays out count cell rects into the shared uxSetCells buffer with a
                // 4 px gap, and the loop below reads them back.
                UxSettingsParts.SegmentCells(UxDraw.Snap(new Rect(c.x, cy - h / 2f, c.width, h)), count, uxSetCells, 4f);
                // A value of -1 means no cell. The loop does not break, so if hit areas overlap
                // the last matching cell wins.
                int hover = -1, pressed = -1, hit = -1;
                for (int k = 0; k < count; k++)
                {
                    if (!UxSetSegmentHit(uxSetCells[k], cy).Contains(mouse)) continue;
                    hit = k;
                    // A held pointer marks the cell as pressed, and hover is only shown when touch
                    // controls are off, because a finger has no hover.
                    if (GameInput.UiPointerHeld) pressed = k;
                    else if (!TouchControls.Active) hover = k;
                }
                UxSettingsParts.Segments(uxSetCells, count, s.Options, s.Index, hover, pressed, s.Enabled, 14);
                // A click on the current segment still plays the sound, but UxSetPick is only
                // called when the choice actually changes.
                if (s.Enabled && hit >= 0 && UxSetClick(UxSetSegmentHit(uxSetCells[hit], cy)))
                {
                    Sfx.Play("ui", 0.5f, 0.08f);
                    if (hit != s.Index) UxSetPick(view, i, hit);
                }
                break;
            }
            case UxSetCtl.Stepper:
            {
                // The shown option index is clamped to the option range, while the stored index is
                // used as-is for stepping.
                int count = s.Options.Length;
                float h = compact ? 28 : 30;
                Rect r = UxDraw.Snap(new Rect(c.x, cy - h / 2f, c.width, h));
                // The arrow hit areas are squares as tall as the stepper at each end, expanded by
                // UxMetrics.Hit.
                Rect prev = UxMetrics.Hit(new Rect(r.x, r.y, r.height, r.height));
                Rect next = UxMetrics.Hit(new Rect(r.xMax - r.height, r.y, r.height, r.height));
                Rect prevArrow, nextArrow;
                UxSettingsParts.Stepper(r, s.Options[Mathf.Clamp(s.Index, 0, count - 1)], UxSetState(prev), UxSetState(next), out prevArrow, out nextArrow, 14);
                // Adding count before the modulo keeps the result non-negative. With 3 options,
                // previous from 0 gives (0+3-1)%3 = 2, and next from 2 gives (2+1)%3 = 0.
                if (UxSetClick(prev)) { Sfx.Play("ui", 0.5f, 0.08f); UxSetPick(view, i, (s.Index + count - 1) % count); }
                else if (UxSetClick(next)) { Sfx.Play("ui", 0.5f, 0.08f); UxSetPick(view, i, (s.Index + 1) % count); }
                break;
            }
            case UxSetCtl.Button:
            {
                float h = compact ? 28 : 30;
                Rect r = UxDraw.Snap(new Rect(c.x, cy - h / 2f, c.width, h));
                // A CardTap spec makes the whole card the button's hit area; otherwise only the
                // button rect counts.
                Rect hit = s.CardTap ? card : UxMetrics.Hit(r);
                UxDraw.Button(r, s.Label, s.Primary ? UxDraw.Kind.Primary : UxDraw.Kind.Secondary, s.Enabled ? UxSetState(hit) : UxDraw.State.Disabled, compact ? 1.25f : 1.5f, null);
                if (s.Enabled && UxSetClick(hit)) UxSetPress(view, i);
                break;
            }
            case UxSetCtl.Preview:
            {
                // The joystick preview fills the card height minus 10 px.
                float h = card.height - 10f;
                bool reduced = UxMotion.Reduced || PauseReducedMotion;
                // With reduced motion, UxHdZoom is passed in place of Time.unscaledTime as the
                // animation time, so the preview does not follow the clock.
                UxSettingsParts.MiniStick(new Rect(c.x, cy - h / 2f, c.width, h), TouchControls.Style == TouchControls.StickStyle.Fixed, TouchControls.StickR, reduced ? UxHdZoom : Time.unscaledTime);
                break;
            }
            case UxSetCtl.Stats:
            {
                // The tile height is capped at 46 px, and the two tiles split the width with a 6
                // px gap, so 300 px gives two 147 px tiles.
                float h = Mathf.Min(card.height - 10f, 46f);
                float w = (c.width - 6f) / 2f;
                bool live = TwitchLink.MeLive;
                UxSettingsParts.StatTile(new Rect(c.x, cy - h / 2f, w, h), UxSetXpText, "XP", live);
                UxSettingsParts.StatTile(new Rect(c.xMax - w, cy - h / 2f, w, h), UxSetMythicText, "MYTHIC", live);
                break;
            }
            case UxSetCtl.Field:
                UxSetViewerField(card, c, compact);
                break;
        }
    }

    /// <summary>
    /// Widens a segment cell into its hit rect, at least 44 px tall around cy and 2 px wider on
    /// each side. With the 4 px cell gap, neighbouring hit areas touch, and a 30 px cell becomes a
    /// 44 px hit from cy-22 to cy+22.
    /// </summary>
    static Rect UxSetSegmentHit(Rect cell, float cy)
    {
        float h = Mathf.Max(cell.height, 44f);
        return new Rect(cell.x - 2f, cy - h / 2f, cell.width + 4f, h);
    }

    /// <summary>
    /// Edits the chat viewer name through MobileText, caps it at 25 characters, and keeps
    /// voiceDraft and StreamChat.Viewer equal whenever the text changes.
    /// </summary>
    void UxSetViewerField(Rect card, Rect c, bool compact)
    {
        // voiceDraft is seeded from StreamChat.Viewer on first use. If Viewer is null, the draft
        // stays null and seeding is retried on the next call.
        if (voiceDraft == null) voiceDraft = StreamChat.Viewer;
        string text = voiceDraft ?? "";
        bool entered;
        // Poll may replace text with what was typed and reports whether Enter was pressed, which
        // is passed on through mobileEnter.
        bool typing = MobileText.Poll("voiceViewer", ref text, out entered);
        if (entered) mobileEnter = true;
        // This cap matches the 25-character limit given to MobileText.Open below, so pasted or
        // polled text cannot exceed it.
        if (text.Length > 25) text = text.Substring(0, 25);
        // StreamChat.Viewer is only written when the text really changed, not on every repaint.
        if (text != voiceDraft)
        {
            voiceDraft = text;
            StreamChat.Viewer = text;
        }
        float h = compact ? 30 : VipGlyphPitch07;
        Rect field = UxDraw.Snap(new Rect(c.x, card.center.y - h / 2f, c.width, h));
        UxSettingsParts.Field(field, text, typing ? "typing..." : "tap to type", typing);
        if (UxSetClick(UxMetrics.Hit(field))) MobileText.Open("voiceViewer", KindLabel(MobileText.Kind.Text), text, MobileText.Kind.Text, 25);
    }

    /// <summary>
    /// Pressed takes priority over hover, and hover is never reported while touch controls are
    /// active.
    /// </summary>
    UxDraw.State UxSetState(Rect hit)
    {
        bool over = hit.Contains(mouse);
        if (over && GameInput.UiPointerHeld) return UxDraw.State.Pressed;
        if (over && !TouchControls.Active) return UxDraw.State.Hover;
        return UxDraw.State.Normal;
    }

    /// <summary>
    /// Claims the pending primary click if the pointer is inside hit. Clearing clicked means only
    /// the first control tested gets a given click, and the matching MouseDown event is used.
    /// </summary>
    bool UxSetClick(Rect hit)
    {
        if (!clicked || clickButton != 0 || !hit.Contains(mouse)) return false;
        clicked = false;
        if (UnityEngine.Event.current.type == EventType.MouseDown) UnityEngine.Event.current.Use();
        return true;
    }

    /// <summary>
    /// Gives the number of rows per view. Graphics has 9 rows with AppPace and 8 without, because
    /// the frame-rate row is hidden. Live adds the voice status row when chat mode is not Off, HUD
    /// has the Minimal HUD toggle plus one row per part, and any other view (notifications) has 4.
    /// </summary>
    int UxSetCount(int view)
    {
        switch (view)
        {
            case 0: return 9;
            case 1: return 4;
            case 2: return MobilePerf.AppPace ? 9 : 8;
            case 3: return StreamChat.CurrentMode != StreamChat.Mode.Off ? 5 : 4;
            case 4: return 1 + HudParts12.Length;
            default: return 4;
        }
    }

    /// <summary>
    /// Maps a graphics row to its spec item so the frame-rate item 1 is skipped when AppPace is
    /// off. In that case row 1 becomes item 2 (Shadows) and row 7 becomes item 8 (pets).
    /// </summary>
    static int UxSetGraphicsItem(int i)
    {
        if (MobilePerf.AppPace || i < 1) return i;
        return i + 1;
    }

    void UxSetSpecFor(int view, int i, ref UxSetSpec s)
    {
        // Resets the whole spec so no field from the previous row carries over, then sets the
        // shared defaults, including a slider Max of 1.
        s = default(UxSetSpec);
        s.Title = "";
        s.TitleInk = UxTokens.Ivory;
        s.DescInk = UxTokens.Muted;
        s.Desc2Ink = UxTokens.Muted;
        s.Enabled = true;
        s.Max = 1f;
        switch (view)
        {
            case 0: UxSetGameSpec(i, ref s); break;
            case 1: UxSetControlsSpec(i, ref s); break;
            case 2: UxSetGraphicsSpec(UxSetGraphicsItem(i), ref s); break;
            case 3: UxSetLiveSpec(i, ref s); break;
            case 4: UxSetHudSpec(i, ref s); break;
            // Views 5 and up fall to the notification rows, which UxSetToggle handles as view 5.
            default: UxSetNoticeSpec(i, ref s); break;
        }
    }

    void UxSetGameSpec(int i, ref UxSetSpec s)
    {
        switch (i)
        {
            case 0:
                s.Title = "Master volume";
                s.Desc = "All game sounds";
                s.Ctl = UxSetCtl.Slider;
                // Negative stored volume is shown as 0.
                s.Value = Mathf.Max(0f, volume);
                break;
            case 1:
                s.Title = "Music";
                s.Desc = "Soundtrack volume";
                s.Ctl = UxSetCtl.Slider;
                s.Value = CityMusic.Volume;
                break;
            case 2:
                s.Title = "Language";
                s.Desc = "Game text";
                s.Ctl = UxSetCtl.Segments;
                s.Options = UxSetLanguages;
                // UxSetPick turns index 1 back into Portuguese and any other index into English.
                s.Index = Loc.Pt ? 1 : 0;
                break;
            case 3:
                s.Title = "Screen shake";
                s.Desc = "Camera kick on hits and big spells";
                s.Ctl = UxSetCtl.Slider;
                // ShakeMul runs from 0 to 1.5 and is shown on a 0 to 1 slider, so 0.75 puts the
                // slider at half. UxSetSlide multiplies by 1.5 to reverse this.
                s.Value = PixelCamera.ShakeMul / 1.5f;
                break;
            case 4:
                s.Title = "Loot filter";
                s.Desc = "Which drops show on the ground";
                s.Ctl = UxSetCtl.Segments;
                s.Options = UxSetLoot;
                // The clamp to 0..2 matches the clamp UxSetPick applies when the filter changes.
                s.Index = Mathf.Clamp(LootDrop.Filter, 0, 2);
                break;
            case 5:
                s.Title = "Life and energy arcs";
                s.Desc = "Blue glows when your ultimate is ready";
                s.Ctl = UxSetCtl.Toggle;
                s.On = VitalArcSettings06.Enabled;
                break;
            case 6:
                s.Title = "Open lives on tap";
                s.Desc = "A tap on a LIVE badge opens the stream";
                s.Ctl = UxSetCtl.Toggle;
                s.On = LiveClicks;
                break;
            case 7:
                s.Title = "Notifications";
                s.Desc = "Only the alerts you choose";
                s.Ctl = UxSetCtl.Button;
                s.Label = "CHOOSE";
                s.CardTap = true;
                break;
            default:
                s.Title = "HUD";
                s.Desc = "Choose what stays visible in Minimal HUD.";
                s.Ctl = UxSetCtl.Button;
                s.Label = "EDIT HUD";
                s.CardTap = true;
                break;
        }
    }

    void UxSetControlsSpec(int i, ref UxSetSpec s)
    {
        switch (i)
        {
            case 0:
                s.Title = "Joystick";
                s.Desc = "How your left thumb moves the hero";
                s.Ctl = UxSetCtl.Segments;
                s.Options = TouchControls.StickStyleNames;
                // The enum value is used directly as the segment index, and UxSetPick casts the
                // index back to the enum.
                s.Index = (int)TouchControls.Style;
                break;
            case 1:
                s.Title = "Joystick size";
                s.Desc = "Bigger is easier to hold, smaller hides less";
                s.Ctl = UxSetCtl.Segments;
                s.Options = TouchControls.StickSizeNames;
                s.Index = TouchControls.StickSize;
                break;
            case 2:
                // A negative mode index is raised to 0 before it indexes TargetModeInfo.
                int mode = Mathf.Max(0, TouchControls.TargetModeIndex);
                s.Title = "Auto-target";
                s.Desc = TouchControls.TargetModeInfo[mode];
                s.Ctl = UxSetCtl.Stepper;
                s.Options = TouchControls.TargetModeNames;
                s.Index = mode;
                break;
            default:
                s.Title = "Preview";
                s.Ctl = UxSetCtl.Preview;
                s.Desc = TouchControls.Style == TouchControls.StickStyle.Fixed ? "Always in the bottom-left corner: touch near it and slide. The base never moves." : "Appears wherever your thumb lands on the left side and follows it.";
                break;
        }
    }

    void UxSetGraphicsSpec(int item, ref UxSetSpec s)
    {
        switch (item)
        {
            case 0:
                // Finds where the current quality mode sits in UxSetQualityOrder, because options
                // are shown in that order. An unmatched mode shows as index 0.
                int mode = (int)MobilePerf.Mode;
                int index = 0;
                for (int k = 0; k < UxSetQualityOrder.Length; k++)
                    if (UxSetQualityOrder[k] == mode) index = k;
                s.Title = "Quality";
                // The description is indexed by the raw mode, clamped to qualityInfo, not by the
                // display index.
                s.Desc = qualityInfo[Mathf.Clamp(mode, 0, qualityInfo.Length - 1)];
                s.Ctl = UxSetCtl.Stepper;
                s.Options = UxSetQuality;
                s.Index = index;
                s.Wide = true;
                // The reported Fps is preferred, with LiveFps as fallback, and no tag is shown
                // when both are zero or less.
                float fps = MobilePerf.Fps > 0f ? MobilePerf.Fps : MobilePerf.LiveFps;
                if (fps > 0f)
                {
                    int shown = Mathf.RoundToInt(fps);
                    // The label string is rebuilt only when the rounded value changes, not on
                    // every frame.
                    if (shown != uxSetFpsShown)
                    {
                        uxSetFpsShown = shown;
                        uxSetFpsText = shown.ToString() + " FPS";
                    }
                    // The tag colour depends on the ratio to the target, which is at least 1. With
                    // a 60 fps target, 50 is Success (threshold 49.8), 35 is Gold (threshold 30)
                    // and 25 is Danger.
                    float target = Mathf.Max(1f, MobilePerf.PlayTarget);
                    s.Tag = uxSetFpsText;
                    s.TagKind = 1;
                    s.TagInk = fps >= target * 0.83f ? UxTokens.Success : fps >= target * 0.5f ? UxTokens.Gold : UxTokens.Danger;
                }
                break;
            case 1:
                s.Title = "Frame rate";
                s.Desc = "30 = cooler phone";
                s.Ctl = UxSetCtl.Segments;
                s.Options = UxSetFrameRates;
                // A play rate at or under 30 selects the second segment, and UxSetPick maps that
                // segment back to 30 and the other to 60.
                s.Index = MobilePerf.PlayFps <= 30 ? 1 : 0;
                break;
            case 2:
                s.Title = "Shadows";
                s.Desc = "Under heroes, monsters and lamps";
                s.Ctl = UxSetCtl.Toggle;
                s.On = MobilePerf.Shadows;
                break;
            case 3:
                s.Title = "Glow";
                s.Desc = "The light bloom of spells, loot and fire";
                s.Ctl = UxSetCtl.Toggle;
                s.On = MobilePerf.Glow;
                break;
            case 4:
                s.Title = "Pixel filter";
                s.Desc = "Pixel outlines and colour grading";
                s.Ctl = UxSetCtl.Toggle;
                s.On = MobilePerf.PixelFilter;
                break;
            case 5:
                s.Title = "FPS counter";
                s.Desc = "Frame rate at the top of the screen";
                s.Ctl = UxSetCtl.Toggle;
                s.On = MobilePerf.ShowFps;
                break;
            case 6:
                s.Title = "Other heroes' skills";
                s.Desc = "Full: their real effects  ·  Simple / None: lighter";
                s.Ctl = UxSetCtl.Segments;
                s.Options = UxSetOthers;
                s.Index = Mathf.Clamp(Ghosts.OthersFx, 0, 2);
                break;
            case 7:
                s.Title = "Colour";
                s.Desc = "100% = default";
                s.Ctl = UxSetCtl.Slider;
                s.Value = ColorBoost.Level;
                // A Max of 2 lets the slider set ColorBoost.Level between 0 and 2, so the midpoint
                // is level 1.
                s.Max = 2f;
                break;
            default:
                s.Title = "Other heroes' pets";
                s.Desc = "Their Pip and Elemental";
                s.Ctl = UxSetCtl.Toggle;
                s.On = Ghosts.OthersPets;
                break;
        }
    }

    void UxSetLiveSpec(int i, ref UxSetSpec s)
    {
        switch (i)
        {
            case 0:
                bool live = TwitchLink.MeLive;
                s.Title = "Streamer bonus";
                s.Desc = "While you stream DrariRa on Twitch or Kick, linked below";
                s.Ctl = UxSetCtl.Stats;
                s.Wide = true;
                s.Tag = live ? "LIVE NOW" : "OFFLINE";
                // TagKind 2 marks a live state and 3 an offline one, and the linked site row below
                // also uses 2 for LIVE.
                s.TagKind = live ? 2 : 3;
                break;
            case 1:
                UxSetSiteSpec(TwitchLink.Twitch, ref s);
                break;
            case 2:
                UxSetSiteSpec(TwitchLink.Kick, ref s);
                break;
            case 3:
                s.Title = "Pip's voice";
                s.Desc = "Your Twitch chat talks through Pip, in a bubble over your fox";
                s.Ctl = UxSetCtl.Segments;
                s.Options = UxSetVoice;
                s.Index = (int)StreamChat.CurrentMode;
                break;
            default:
                UxSetVoiceStatusSpec(ref s);
                break;
        }
    }

    /// <summary>
    /// Builds a Twitch or Kick row. Signed-out users get a description only, with no control. A
    /// linked account gets an UNLINK button, and an account checked with no start state pending
    /// gets "Coming soon". Every other case gets a connect button that stays disabled until
    /// StartReady is set.
    /// </summary>
    void UxSetSiteSpec(TwitchLink.Account acct, ref UxSetSpec s)
    {
        TwitchLink.Site site = acct.site;
        bool kick = site == TwitchLink.Site.Kick;
        s.Title = TwitchLink.SiteName(site);
        s.Icon = kick ? "kick" : "twitch";
        if (!Online.SignedIn)
        {
            s.Desc = "Sign in to link a channel";
            return;
        }
        if (acct.Linked)
        {
            s.Desc = Loc.Raw(TwitchLink.ChannelLabel(site, acct.Channel));
            s.DescInk = UxTokens.Violet300;
            // The LIVE tag appears only when the current user is live and the live site matches
            // this row's site.
            if (TwitchLink.MeLive && TwitchLink.LiveSite(Online.UserName) == site)
            {
                s.Tag = "LIVE";
                s.TagKind = 2;
            }
            s.Ctl = UxSetCtl.Button;
            s.Label = "UNLINK";
            return;
        }
        if (acct.Checked && !acct.Checking && !acct.Ready && !acct.Busy && !acct.StartReady)
        {
            s.Desc = "Coming soon";
            return;
        }
        s.Desc = "LIVE badge + streamer bonus";
        bool ready = acct.StartReady;
        s.Ctl = UxSetCtl.Button;
        s.Enabled = ready;
        // For example, a ready Kick account that is waiting shows "OPEN KICK AGAIN", and an
        // unready account shows "..." on a disabled button.
        s.Label = !ready ? "..." : acct.Waiting ? (kick ? "OPEN KICK AGAIN" : "OPEN TWITCH AGAIN") : (kick ? "CONNECT KICK" : "CONNECT TWITCH");
    }

    /// <summary>
    /// Fills the extra Live row shown while chat voice is on. With mode Off it returns at once and
    /// leaves the reset spec untouched, although UxSetCount does not list the row in that case.
    /// </summary>
    void UxSetVoiceStatusSpec(ref UxSetSpec s)
    {
        StreamChat.Mode mode = StreamChat.CurrentMode;
        if (mode == StreamChat.Mode.Off) return;
        s.Wide = true;
        string status;
        Color ink;
        // The checks run in order: an unlinked Twitch account comes first, then only
        // StreamChat.State 2 shows the channel being listened to, and anything else reads as still
        // connecting.
        if (!TwitchLink.Twitch.Linked)
        {
            status = "Link your Twitch above first";
            ink = UxTokens.Gold;
        }
        else if (StreamChat.State == 2)
        {
            status = Loc.Raw(Loc.T("Listening to") + " #" + StreamChat.Channel);
            ink = UxTokens.Success;
        }
        else
        {
            status = "Connecting to your chat...";
            ink = UxTokens.Violet300;
        }
        StreamChat.Line heard = StreamChat.LastHeard;
        // The last heard chat line becomes the second description, or null when it has no text.
        string last = string.IsNullOrEmpty(heard.text) ? null : Loc.Raw("@" + heard.from + ": " + heard.text);
        // Viewer mode turns the row into the name field and moves the status into the description,
        // while other modes put the status in the title.
        if (mode == StreamChat.Mode.Viewer)
        {
            s.Title = "Viewer name";
            s.Desc = status;
            s.DescInk = ink;
            s.Desc2 = last;
            s.Desc2Ink = UxTokens.Ivory;
            s.Ctl = UxSetCtl.Field;
            return;
        }
        s.Title = status;
        s.TitleInk = ink;
        s.Desc = "Anyone in your chat: !pip hello everyone";
        s.DescInk = UxTokens.Violet300;
        s.Desc2 = last;
        s.Desc2Ink = UxTokens.Ivory;
    }

    /// <summary>
    /// Row 0 is the Minimal HUD switch, and each later row shows whether its part flag is set in
    /// MinimalParts12.
    /// </summary>
    void UxSetHudSpec(int i, ref UxSetSpec s)
    {
        s.Ctl = UxSetCtl.Toggle;
        if (i == 0)
        {
            s.Title = "Minimal HUD";
            s.Desc = "Only selected elements remain visible";
            s.On = MinimalProfile12;
            return;
        }
        // The row index is clamped into HudParts12, so out-of-range rows reuse the first or last
        // part.
        int part = Mathf.Clamp(i - 1, 0, HudParts12.Length - 1);
        s.Title = HudPartLabels12[part];
        s.On = (MinimalParts12 & HudParts12[part]) != 0;
    }

    /// <summary>
    /// Notification toggles read from preferences cached in uxSetPush on first use. Every toggle
    /// needs PreferencesReady. When push is not configured, only switches that are on can be
    /// changed, and Return and News also require promotional alerts to be accepted.
    /// </summary>
    void UxSetNoticeSpec(int i, ref UxSetSpec s)
    {
        PushPreferences prefs = uxSetPush ?? (uxSetPush = CorePush.Preferences);
        bool ready = CorePush.PreferencesReady;
        bool connected = CorePush.Configured;
        s.Ctl = UxSetCtl.Toggle;
        switch (i)
        {
            case 0:
                s.Title = "Rewards";
                s.Desc = "Chests and Elementals";
                s.On = prefs.rewards;
                s.Enabled = ready && (connected || prefs.rewards);
                break;
            case 1:
                s.Title = "I accept promotional alerts";
                s.On = prefs.marketing;
                s.Enabled = ready && (connected || prefs.marketing);
                break;
            case 2:
                s.Title = "Return";
                s.Desc = prefs.marketing ? "Occasional reminders" : "Optional";
                s.On = prefs.returns;
                s.Enabled = ready && prefs.marketing && (connected || prefs.returns);
                break;
            default:
                s.Title = "News";
                s.Desc = "Game updates";
                s.On = prefs.news;
                s.Enabled = ready && prefs.marketing && (connected || prefs.news);
                break;
        }
        // Disabled rows also get a muted title.
        if (!s.Enabled) s.TitleInk = UxTokens.Muted;
    }

    /// <summary>
    /// Flips the boolean behind a toggle row, using the same view and row numbering as the spec
    /// builders.
    /// </summary>
    void UxSetToggle(int view, int i)
    {
        switch (view)
        {
            case 0:
                if (i == 5) VitalArcSettings06.Enabled = !VitalArcSettings06.Enabled;
                else if (i == 6) LiveClicks = !LiveClicks;
                break;
            case 2:
                // The row is remapped through UxSetGraphicsItem just like the spec, so the same
                // toggle is flipped in both AppPace layouts.
                switch (UxSetGraphicsItem(i))
                {
                    case 2: MobilePerf.Shadows = !MobilePerf.Shadows; break;
                    case 3: MobilePerf.Glow = !MobilePerf.Glow; break;
                    case 4: MobilePerf.PixelFilter = !MobilePerf.PixelFilter; break;
                    case 5: MobilePerf.ShowFps = !MobilePerf.ShowFps; break;
                    case 8: Ghosts.OthersPets = !Ghosts.OthersPets; break;
                }
                break;
            case 4:
                if (i == 0) MinimalProfile12 = !MinimalProfile12;
                else SaveHudParts12(MinimalParts12 ^ HudParts12[Mathf.Clamp(i - 1, 0, HudParts12.Length - 1)]);
                break;
            case 5:
                // The cached preferences, or the current ones if none are cached, have one flag
                // flipped and are passed to EditPreferences.
                PushPreferences prefs = uxSetPush ?? CorePush.Preferences;
                if (i == 0) prefs.rewards = !prefs.rewards;
                else if (i == 1) prefs.marketing = !prefs.marketing;
                else if (i == 2) prefs.returns = !prefs.returns;
                else prefs.news = !prefs.news;
                CorePush.EditPreferences(prefs);
                break;
        }
    }

    /// <summary>
    /// Applies a slider value that is already scaled by the spec's Max. Only master volume, music,
    /// shake and the graphics Colour item react.
    /// </summary>
    void UxSetSlide(int view, int i, float v)
    {
        if (view == 0)
        {
            if (i == 0)
            {
                volume = v;
                AudioListener.volume = volume;
                // The volume is applied to the AudioListener and stored in PlayerPrefs, and any
                // exception from saving is ignored.
                try { PlayerPrefs.SetFloat("ps_volume", volume); } catch { }
            }
            else if (i == 1) CityMusic.Volume = v;
            else if (i == 3) PixelCamera.ShakeMul = v * 1.5f;
        }
        else if (view == 2 && UxSetGraphicsItem(i) == 7) ColorBoost.Level = v;
    }

    /// <summary>
    /// Applies a chosen segment or stepper index, mirroring how each spec built its Index.
    /// </summary>
    void UxSetPick(int view, int i, int k)
    {
        switch (view)
        {
            case 0:
                if (i == 2) Loc.Set(k == 1 ? Loc.Lang.Pt : Loc.Lang.En);
                else if (i == 4)
                {
                    // The filter is not set directly: CycleFilter is called until LootDrop.Filter
                    // equals the clamped target.
                    int filter = Mathf.Clamp(k, 0, 2);
                    while (LootDrop.Filter != filter) LootDrop.CycleFilter();
                }
                break;
            case 1:
                if (i == 0) TouchControls.Style = (TouchControls.StickStyle)k;
                else if (i == 1) TouchControls.StickSize = k;
                else if (i == 2) TouchControls.Mode = TouchControls.TargetModeOrder[Mathf.Clamp(k, 0, TouchControls.TargetModeOrder.Length - 1)];
                break;
            case 2:
                int item = UxSetGraphicsItem(i);
                // The display index is turned back into a quality mode through UxSetQualityOrder,
                // clamped to its range.
                if (item == 0) MobilePerf.Mode = (MobilePerf.Quality)UxSetQualityOrder[Mathf.Clamp(k, 0, UxSetQualityOrder.Length - 1)];
                else if (item == 1) MobilePerf.PlayFps = k == 1 ? 30 : 60;
                else if (item == 6) Ghosts.OthersFx = k;
                break;
            case 3:
                // The segment index is cast straight to the chat mode, matching how UxSetLiveSpec
                // reads it.
                if (i == 3) StreamChat.CurrentMode = (StreamChat.Mode)k;
                break;
        }
    }

    /// <summary>
    /// Handles button rows: Notifications opens the push pane, HUD opens the HUD editor, and Live
    /// rows 1 and 2 link or unlink Twitch or Kick.
    /// </summary>
    void UxSetPress(int view, int i)
    {
        if (view == 0 && i == 7)
        {
            // The pane is opened with its scroll reset to the top, and CorePush.Boot is called.
            pushSettingsPane = true;
            pushSettingsScroll = Vector2.zero;
            CorePush.Boot();
            Sfx.Play("ui", 0.5f, 0.08f);
            return;
        }
        if (view == 0 && i == 8)
        {
            Sfx.Play("ui", 0.6f, 0.08f);
            OpenHudEditor12();
            return;
        }
        if (view == 3 && (i == 1 || i == 2))
        {
            // Row 1 is Twitch and row 2 is Kick, the same order used by UxSetLiveSpec.
            TwitchLink.Account acct = i == 1 ? TwitchLink.Twitch : TwitchLink.Kick;
            Sfx.Play("ui", 0.6f, 0.08f);
            if (acct.Linked) acct.Unlink();
            else acct.Connect();
        }
    }

    /// <summary>
    /// Refreshes both stream accounts and prepares a start for any account not yet linked. It does
    /// nothing while signed out.
    /// </summary>
    void UxSetLivePrepare()
    {
        if (!Online.SignedIn) return;
        TwitchLink.Twitch.RefreshStatus(false);
        if (!TwitchLink.Twitch.Linked) TwitchLink.Twitch.PrepareStart();
        TwitchLink.Kick.RefreshStatus(false);
        if (!TwitchLink.Kick.Linked) TwitchLink.Kick.PrepareStart();
    }

    /// <summary>
    /// True for the player-related social views or the standalone rules sheet. With touch controls
    /// active, it also requires a landscape safe frame, where width is greater than height.
    /// </summary>
    bool UxSocialCardsRouted
    {
        get
        {
            bool routed = socialView01 == SocialView01.Player || socialView01 == SocialView01.More || socialView01 == SocialView01.Report || socialView01 == SocialView01.Equipment || socialView01 == SocialView01.Bond || UxCardRulesAlone;
            if (!routed) return false;
            if (!TouchControls.Active) return true;
            Rect frame = SafeFrame.Frame;
            return frame.width > frame.height;
        }
    }

    /// <summary>
    /// True when the party rules sheet is open in a party and loot is not inline, either on the
    /// hub's tab 3 or in chat.
    /// </summary>
    bool UxCardRulesAlone
    {
        get
        {
            return socialPartySheet03 == SocialPartySheet03.Rules && !uxSocLootInline && CoreSocial.HasParty && (socialView01 == SocialView01.Hub && socialTab01 == 3 || socialView01 == SocialView01.Chat);
        }
    }

    /// <summary>
    /// Saves the GUI matrix, layout scale, view size, mouse, colour and enabled flag, then draws
    /// the card screen. The finally block restores them even if drawing throws, and clears clicked
    /// so later UI cannot reuse the click.
    /// </summary>
    bool DrawSocialCardsUnified()
    {
        var savedMatrix = GUI.matrix;
        float savedUi = ui, savedVW = VW, savedVH = VH;
        Vector2 savedMouse = mouse;
        Color savedColor = GUI.color;
        bool savedEnabled = GUI.enabled;
        try { UxCardScreen(); }
        finally
        {
            GUI.matrix = savedMatrix;
            ui = savedUi;
            VW = savedVW;
            VH = savedVH;
            mouse = savedMouse;
            GUI.color = savedColor;
            GUI.enabled = savedEnabled;
            clicked = false;
        }
        return true;
    }

    /// <summary>
    /// Gives a page key per card: 9 for rules, 5 bond, 3 more, 4 report. Player and Equipment views
    /// fall to 2 or 1, depending on whether equipment details are open.
    /// </summary>
    int UxCardPageKey
    {
        get
        {
            if (UxCardRulesAlone) return 9;
            switch (socialView01)
            {
                case SocialView01.Bond: return 5;
                case SocialView01.More: return 3;
                case SocialView01.Report: return 4;
                default: return socialEquipmentDetails02 ? 2 : 1;
            }
        }
    }

    /// <summary>
    /// Rules take priority over the social view, as in UxCardPageKey, and any view not listed is
    /// titled PLAYER.
    /// </summary>
    string UxCardTitle
    {
        get
        {
            if (UxCardRulesAlone) return "Group rules";
            switch (socialView01)
            {
                case SocialView01.Bond: return "ADVENTURE BOND";
                case SocialView01.More: return "MORE OPTIONS";
                case SocialView01.Report: return "REPORT PLAYER";
                default: return "PLAYER";
            }
        }
    }
}

}
