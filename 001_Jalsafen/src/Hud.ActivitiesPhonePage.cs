/*
 * Draws the activities page as an immediate-mode GUI overlay on every GUI pass and handles its
 * clicks in the same pass. UxActDraw records when the page opens, closes or changes tab, and turns
 * those times into a fade and a slight scale. It then picks either a desk layout, a fixed 1440x800
 * canvas zoomed to fit, or a phone layout, and hands off to that page builder. The phone builders
 * lay out the top bar, the mission grid or calendar, the footer and the reward card. All of them
 * share the clicked and mouse fields: UxActClick uses up the single click, and the pointer is
 * hidden while the page animates or while actOdds shows a sheet.
 */
namespace Jalsafen
{
	using System;
	using UnityEngine;
	public partial class Hud : MonoBehaviour
	{
		private void UxActDraw(Player p)
		{
			ActFonts();
			ActivitiesArt.ReducedMotion = actReduced;
			ActivitiesQaTextClips = 0;
			ActivitiesQaClipDetails = "";
			var now = Time.unscaledTime;
			// A gap of more than one frame means the page was not drawn last frame, so the open
			// state is reset and the next frame with activitiesOpen replays the opening animation
			// instead of popping in.
			if (uxActFrame < Time.frameCount - 1)
			{
				uxActShownOpen = false;
				uxActShownCalendar = actCalendar;
				// -9 puts the tab-switch start far in the past, so the tab fade already reads as
				// finished.
				uxActTabAt = -9f;
			}
			uxActFrame = Time.frameCount;
			if (activitiesOpen && !uxActShownOpen)
			{
				uxActShownOpen = true;
				uxActOpenAt = now;
				uxActShownCalendar = actCalendar;
				uxActTabAt = -9f;
			}
			else if (!activitiesOpen && uxActShownOpen)
			{
				uxActShownOpen = false;
				uxActCloseAt = now;
			}
			// A tab change that happens while the page is shown restarts only the content fade,
			// which is pageAlpha below, not the whole panel.
			if (actCalendar != uxActShownCalendar)
			{
				uxActShownCalendar = actCalendar;
				uxActTabAt = now;
			}
			var reduced = UxMotion.Reduced || PauseReducedMotion || actReduced;
			var raw = reduced ? 1f : UxMotion.Progress(uxActOpenAt, NpcFadeInTime);
			var closing = !activitiesOpen;
			var rawOut = closing ? reduced ? 1f : UxMotion.Progress(uxActCloseAt, .14f) : 0f;
			var presence = UxMotion.Decelerate(raw);
			var exiting = UxMotion.Accelerate(rawOut);
			// Presence rises with a decelerating curve and exiting falls with an accelerating one.
			// For example, presence 1 and exiting 0.5 give alpha 0.5.
			var alpha = presence * (1f - exiting);
			// The scale runs from 0.98 up to 1 while opening and back down to 0.98 while closing;
			// reduced motion pins it at 1.
			var scaleFactor = reduced ? 1f : Mathf.Lerp(.98f, 1f, presence) * Mathf.Lerp(1f, .98f, exiting);
			var tabRaw = reduced ? 1f : UxMotion.Progress(uxActTabAt, NpcPromptOutTime);
			var pageAlpha = tabRaw < 1f ? UxMotion.Decelerate(tabRaw) : 1f;
			var animating = raw < 1f || closing || tabRaw < 1f;
			var unit = UxMetrics.Unit;
			var vw = Screen.width / unit;
			var vh = Screen.height / unit;
			// Desk layout needs a non-touch device and a viewport of at least 1220x700 units;
			// anything smaller or touch-driven gets the phone layout.
			uxActDesk = !TouchControls.Active && vw >= 1220f && vh >= 700f;
			actMobileActive = actMobileDetail = actCompact = !uxActDesk;
			GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f));
			ui = unit;
			VW = vw;
			VH = vh;
			// Blocks the whole viewport and flags MouseOverUI so the pointer does not reach the
			// game behind the page.
			Block(new Rect(0, 0, vw, vh));
			MouseOverUI = true;
			GUI.color = new Color(1, 1, 1, alpha);
			var desk = UxTokens.Navy900;
			if (uxActDesk) desk.a = .78f;
			UxDraw.Fill(new Rect(0, 0, vw, vh), desk);
			if (uxActDesk)
			{
				var content = UxMetrics.Content(unit, 24);
				// The zoom fits the 1440x800 canvas inside the content area and is capped at 1.17.
				// A 1200x900 content area gives min(1.17, 0.833, 1.125) = 0.833.
				var zoom = Mathf.Min(1.17f, content.width / 1440f,
					content.height / 800f);
				var origin = new Vector2(
					UxMetrics.Snap(content.center.x - 720 * zoom, unit),
					UxMetrics.Snap(content.center.y - 400 * zoom, unit));
				// Transform the page as one unit so it and its hitboxes
				// cannot split apart.
				var animatedOrigin = (origin + new Vector2(720, 400) * zoom) * (1f - scaleFactor) + origin * scaleFactor;
				var animatedZoom = zoom * scaleFactor;
				GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f)) *
					Matrix4x4.TRS(new Vector3(animatedOrigin.x, animatedOrigin.y, 0f),
						Quaternion.identity, new Vector3(animatedZoom, animatedZoom, 1f));
				ui = unit * animatedZoom;
				VW = 1440f;
				VH = 800f;
				// actSafe and actScale are in screen pixels and use the unanimated zoom, so they
				// do not follow the transient scale.
				actSafe = new Rect(origin.x * unit, origin.y * unit,
					1440f * zoom * unit, 800f * zoom * unit);
				actScale = unit * zoom;
				// Rounds the bracket stroke to whole screen pixels, at least 1, then converts it
				// back to canvas units. With unit 1 and zoom 1, round(1.25) = 1 pixel, which is 1
				// unit.
				uxActBracket = Mathf.Max(1f, Mathf.Round(1.25f * unit * zoom)) /
					Mathf.Max(.01f, unit * zoom);
			}
			else
			{
				// Retain the original phone/compact scale wrapper. The animation
				// changes opacity and scale, never responsive width or height.
				var center = new Vector2(vw / 2f, vh / 2f);
				// Scales around the viewport centre by translating with center times (1 -
				// scaleFactor).
				GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f)) *
					Matrix4x4.TRS(new Vector3(center.x * (1f - scaleFactor),
						center.y * (1f - scaleFactor), 0f), Quaternion.identity,
						new Vector3(scaleFactor, scaleFactor, 1f));
				actSafe = new Rect(0, 0, Screen.width, Screen.height);
				actScale = unit;
			}
			mouse = Event.current.mousePosition;
			// Ignore input while the page is still animating.
			if (animating)
			{
				clicked = false;
				mouse = new Vector2(-10000, -10000);
			}
			// Keeps the click before it is cleared, so the sheet drawn later still receives it
			// after the page underneath has ignored it.
			var drew = actOdds && clicked;
			var escape = actOdds && Event.current.type == EventType.KeyDown &&
				Event.current.keyCode == KeyCode.Escape;
			var realMouse = mouse;
			if (actOdds)
			{
				clicked = false;
				mouse = new Vector2(-10000, -10000);
				// While the sheet is up, mouse, scroll and Escape events are consumed here, before
				// the page draws, so no widget underneath reacts to them.
				if (Event.current.type == EventType.MouseDown ||
					Event.current.type == EventType.MouseUp ||
					Event.current.type == EventType.ScrollWheel || escape)
					Event.current.Use();
			}
			// These hit rects are cleared every frame; a rect the current layout does not draw
			// stays empty instead of keeping last frame's area.
			actMobilePrize = actMobileVip = actMobileGold = actMobileSheetClose =
				actMobileSheet = actMobileOpen = actClaim = actPreview = actMobileBack = default(Rect);
			if (uxActDesk) UxActDeskPage(p, alpha, pageAlpha);
			else UxActPhonePage(p, unit, vh, alpha, pageAlpha);
			GUI.color = new Color(1, 1, 1, alpha);
			if (actOdds)
			{
				// Escape closes the sheet, resets its detail page and calls ActConsume instead of
				// drawing the sheet this frame.
				if (escape)
				{
					actOdds = false;
					actMobileDetailPage = 0;
					ActConsume();
				}
				else
				{
					clicked = drew;
					mouse = realMouse;
					if (actReveal)
						UxActDetailsSheet();
					else
						UxActOddsSheet();
					clicked = false;
				}
			}
			// Reports 1 when the claim button falls below the panel, the close button spills past
			// the panel by more than half a unit, or the body is shorter than 60 units.
			ActivitiesQaOverlapFailures = actClaim.yMax > actPanel.yMax + .5f ||
				actClose.xMax > actPanel.xMax + .5f || actBody.height < 60f ? 1 : 0;
			// Any MouseDown still unused at the end is consumed, so clicks on empty parts of the
			// page do not fall through.
			if (Event.current.type == EventType.MouseDown)
			{
				clicked = false;
				Event.current.Use();
			}
		}
		/// <summary>
		/// Only a left-button click inside hit counts. It is used up, so within one frame the first
		/// caller whose rect matches gets it and later callers see false.
		/// </summary>
		private bool UxActClick(Rect hit)
		{
			if (!clicked || clickButton != 0 || !hit.Contains(mouse)) return false;
			clicked = false;
			return true;
		}
		/// <summary>
		/// Pressed takes precedence over Hover; Hover is never reported on touch devices, where
		/// there is no resting pointer.
		/// </summary>
		private UxDraw.State UxActState(Rect hit, bool enabled)
		{
			if (!enabled) return UxDraw.State.Disabled;
			var hover = hit.Contains(mouse);
			if (hover && GameInput.UiPointerHeld) return UxDraw.State.Pressed;
			if (hover && !TouchControls.Active) return UxDraw.State.Hover;
			return UxDraw.State.Normal;
		}
		/// <summary>
		/// resetAt is in Unix milliseconds, and the remaining seconds are clamped at 0. Hours do
		/// not wrap at 24. For example, 3725 s gives "01:02:05" and 90000 s gives "25:00:00". The
		/// string is rebuilt only when the second changes.
		/// </summary>
		private string UxActClock()
		{
			var st = ActState;
			if (st == null || st.resetAt <= 0) return null;
			var seconds = Math.Max(0,
				(st.resetAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);
			if (seconds != uxActClockSecond || uxActClockText == null)
			{
				uxActClockSecond = seconds;
				uxActClockText = (seconds / 3600).ToString("00") + ":" +
					(seconds / 60 % 60).ToString("00") + ":" + (seconds % 60).ToString("00");
			}
			return uxActClockText;
		}
		/// <summary>
		/// Missing state, a missing array or an index past its end all read as 0 progress.
		/// </summary>
		private int UxActMissionValue(int i)
		{
			var st = ActState;
			return st == null || st.missions == null || i >= st.missions.Length ? 0 : st.missions[i];
		}
		/// <summary>
		/// Fills actMissionOrder with completed missions first and incomplete ones after, each
		/// group in index order, and returns how many are complete. If only missions 2 and 5 meet
		/// their targets, the order is 2,5,0,1,3,4,6 and the result is 2.
		/// </summary>
		private int UxActOrder()
		{
			var done = 0;
			for (var i = 0; i < 7; i++) if (UxActMissionValue(i) >= Activities.Targets[i]) actMissionOrder[done++] = i;
			var count = done;
			for (var i = 0; i < 7; i++) if (UxActMissionValue(i) < Activities.Targets[i]) actMissionOrder[count++] = i;
			return done;
		}
		private int UxActToday
		{
			get
			{
				var st = ActState;
				// Yields a day count only within 1 to 28 and only when no collection is pending;
				// anything else gives 0.
				return st == null || st.requiresCollection || st.presences < 1 || st.presences > 28 ? 0 : st.presences;
			}
		}
		private string UxActStatus
		{
			get
			{
				var error = ActError;
				if (!string.IsNullOrEmpty(error)) return error;
				return ActBusy ? "Opening your chest..." : ActClaimLocationHint;
			}
		}
		private Color UxActStatusInk
		{
			get
			{
				// The danger colour is used only for an error marked actionable; other errors,
				// busy text and hints use gold.
				return string.IsNullOrEmpty(ActError) || !ActErrorActionable ? UxTokens.Gold : UxTokens.DangerHi;
			}
		}
		private void UxActPhonePage(Player p, float u, float sh, float alpha, float pageAlpha)
		{
			// Screens under 320 units tall get a 4-unit margin instead of 8. Content under 330
			// units tall switches to the compact bar height, gaps and brackets.
			var outer = sh < 320f ? 4f : 8f;
			var content = UxMetrics.Content(u, outer);
			var compact = uxActCompact = content.height < 330f;
			var bar = compact ? 44f : MobileTouch;
			var gap = compact ? 6f : 8f;
			uxActBracket = compact ? 1f : 1.25f;
			var panel = UxDraw.Snap(new Rect(content.x - 6f, content.y - outer / 2f,
				content.width + 12f, content.height + outer));
			var barRect = UxDraw.Snap(new Rect(content.x, content.y, content.width, bar));
			UxDraw.Frame(panel, UxTokens.Steel, UxDraw.Hair);
			UxDraw.HLine(panel.x, panel.xMax, barRect.yMax + gap / 2f, UxTokens.Steel);
			UxDraw.Brackets(panel, uxActBracket);
			actPanel = panel;
			UxActPhoneBar(barRect, compact);
			var body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(content.x, barRect.yMax + gap, content.xMax, content.yMax));
			actBody = body;
			// The reward column takes 35% of the body width, clamped to 200–320. A 700-unit body
			// gives 245.
			var side = Mathf.Clamp(Mathf.Round(body.width * .35f), 200f, 320f);
			GUI.color = new Color(1, 1, 1, alpha * pageAlpha);
			// Cells and paging rects are cleared before drawing, so a tab that does not draw them
			// leaves them empty.
			for (var i = 0; i < actCells.Length; i++) actCells[i] = default(Rect);
			actMobilePrevious = actMobileNext = actMobileNextItem = actCompletedSummary =
				default(Rect);
			if (actCalendar)
			{
				var rewardRect = UxDraw.Snap(new Rect(body.xMax - side, body.y, side, body.height));
				var listRect = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.x, body.y,
					rewardRect.x - gap, body.yMax));
				UxActCalendar(listRect, compact, false);
				UxActRewardCard(p, rewardRect, compact, false, header: true);
				actMobileList = listRect;
				actMobileRewardPanel = rewardRect;
				actMobileTrack = actMobileTrackFill = default(Rect);
			}
			else
			{
				// On the missions tab a track strip runs along the top. Below it the mission grid
				// sits above a 44-unit footer on the left, with the reward card on the right.
				var trackRect = UxDraw.Snap(new Rect(body.x, body.y, body.width, compact ? 74f : 96f));
				UxActTrack(trackRect, compact, false);
				var lower = UnityEngine.Rect.MinMaxRect(body.x, trackRect.yMax + gap,
					body.xMax, body.yMax);
				var rewardRect = UxDraw.Snap(new Rect(lower.xMax - side, lower.y, side, lower.height));
				var content2 = UnityEngine.Rect.MinMaxRect(lower.x, lower.y, rewardRect.x - gap, lower.yMax);
				var footer = UxDraw.Snap(new Rect(content2.x, content2.yMax - 44f, content2.width, 44f));
				var mission = UnityEngine.Rect.MinMaxRect(content2.x, content2.y, content2.xMax, footer.y - gap);
				// UxActOrder must run before the grid and the footer, since both read the
				// completed count and the order it fills.
				var done = UxActOrder();
				var pages = UxActPhoneMissions(mission, done, compact);
				UxActPhoneFooter(footer, pages, done);
				UxActRewardCard(p, rewardRect, compact, false);
				actMobileList = content2;
				actMobileRewardPanel = rewardRect;
			}
			GUI.color = new Color(1, 1, 1, alpha);
		}
		private void UxActPhoneBar(Rect bar, bool compact)
		{
			// The back button size drives the height of every chip and tab in the bar, so they
			// line up.
			var back = compact ? (h: 28f, w: 38f) : (h: 30f, w: 42f);
			var backVisual = UxDraw.Snap(new Rect(bar.x + 2, bar.center.y - back.h / 2f, back.w, back.h));
			var backHit = UxMetrics.Hit(backVisual);
			actClose = actMobileBack = backHit;
			var modal = !actOdds;
			UxActivitiesParts.BackButton(backVisual, UxActState(backHit, modal), compact);
			var pixel = compact ? 1f : 1.25f;
			var gemSize = UxDraw.PixelsSize("gem", pixel);
			var gx = backVisual.xMax + (compact ? 10f : 14f);
			UxDraw.Pixels(gx, bar.center.y - gemSize.y / 2f, "gem", pixel);
			var heading = gx + gemSize.x + 6f;
			var displayPixel = compact ? 2f : 2.33f;
			var titleWidth = UxActivitiesParts.DisplayWidth("ACTIVITIES", displayPixel);
			var clockText = UxActClock();
			var clockSize = compact ? 13 : 15;
			var resetLabel = clockText == null ? null : Loc.T("Resets in") + " " + clockText;
			var limit = bar.xMax - 2f;
			var fixedGap = compact ? 6f : 8f;
			// Shorten the reset label, then shrink the title, then drop the
			// label until both tabs fit.
			var tabCap = compact ? 116f : 140f;
			// Each fallback recomputes the width left for each of the two tabs from the clock, the
			// title and the gaps. The tab width is capped at 116 (compact) or 140 units.
			var clockWidth = resetLabel == null ? 0f : Mathf.Ceil(UxFont.Width(resetLabel, clockSize, true)) + 24f;
			var tabWidth = Mathf.Min(tabCap, (limit - clockWidth - 16f - (heading + titleWidth + 16f) - fixedGap) / 2f);
			// The first fallback drops the "Resets in" prefix and keeps the bare time. Its padding
			// is 20 instead of 24.
			if (tabWidth < 92f && resetLabel != null && resetLabel != clockText)
			{
				resetLabel = clockText;
				clockWidth = Mathf.Ceil(UxFont.Width(resetLabel, clockSize, true)) + 20f;
				tabWidth = Mathf.Min(tabCap, (limit - clockWidth - 16f - (heading + titleWidth + 16f) - fixedGap) / 2f);
			}
			// The second fallback draws the title at a smaller pixel size.
			if (tabWidth < 92f)
			{
				displayPixel = compact ? 1.5f : 2f;
				titleWidth = UxActivitiesParts.DisplayWidth("ACTIVITIES", displayPixel);
				tabWidth = Mathf.Min(tabCap, (limit - clockWidth - 16f - (heading + titleWidth + 16f) - fixedGap) / 2f);
			}
			// The last fallback drops the clock entirely. Whatever remains, tabs are never
			// narrower than 60 units.
			if (tabWidth < 80f && resetLabel != null)
			{
				resetLabel = null;
				clockWidth = 0f;
				tabWidth = Mathf.Min(tabCap, (limit - 16f - (heading + titleWidth + 16f) - fixedGap) / 2f);
			}
			tabWidth = Mathf.Max(60f, tabWidth);
			var title = new Rect(heading, bar.y, titleWidth + 2f, bar.height);
			UxActivitiesParts.Display(title, "ACTIVITIES", displayPixel, UxTokens.Ivory, TextAnchor.MiddleLeft, shadow: true);
			actMobileHeadingBounds = title;
			var titleEnd = heading + titleWidth;
			if (resetLabel != null)
			{
				var clock = UxDraw.Snap(new Rect(limit - clockWidth,
					bar.center.y - back.h / 2f, clockWidth, back.h));
				UxActivitiesParts.Chip(clock, UxTokens.Steel, null);
				UxFont.Text(new Rect(clock.x + 8, clock.y, clock.width - 16, clock.height),
					Loc.Raw(resetLabel), clockSize, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
			}
			var tabGap = fixedGap;
			var tabs = tabWidth * 2f + tabGap;
			var min = titleEnd + 16f;
			var max = limit - (clockWidth > 0 ? clockWidth + 16f : 0f) - tabs;
			// Tabs are centred in the bar, but kept at least 16 units right of the title and left
			// of the clock. When both limits cannot hold, Mathf.Max makes the title side win.
			var tabStart = Mathf.Round(Mathf.Clamp(bar.center.x - tabs / 2f, min, Mathf.Max(min, max)));
			var missions = UxDraw.Snap(new Rect(tabStart, bar.center.y - back.h / 2f, tabWidth, back.h));
			var status = UxDraw.Snap(new Rect(tabStart + tabWidth + tabGap, bar.center.y - back.h / 2f, tabWidth, back.h));
			var tabCap2 = compact ? 1.5f : 2f;
			// Both tabs use one common pixel size so their labels match. A result of 0 or less
			// falls back to the default size.
			var tabCap3 = UxActivitiesParts.CommonPx("TODAY", "ATTENDANCE", tabWidth - 16f, tabCap2, compact ? 1.25f : 1.5f);
			if (tabCap3 <= 0f) tabCap3 = compact ? 1.5f : 2f;
			var missionsHit = UxMetrics.Hit(missions);
			var statusHit = UxMetrics.Hit(status);
			modal = !actOdds;
			UxActivitiesParts.Tab(missions, "TODAY", !actCalendar, UxActState(missionsHit, true), tabCap3);
			UxActivitiesParts.Tab(status, "ATTENDANCE", actCalendar, UxActState(statusHit, true), tabCap3);
			// The decorative rules take the smaller of the space on either side of the tabs, up to
			// 40 or 64 units, so they stay symmetric. They are skipped when 20 units or less are
			// free.
			var remaining = Mathf.Min(compact ? 40f : 64f, missions.x - 10f - (titleEnd + 12f),
				(clockWidth > 0 ? limit - clockWidth - 12f : limit - 4f) - (status.xMax + 10f));
			if (remaining > 20f)
			{
				UxActivitiesParts.Rule(missions.x - 10f - remaining, missions.x - 10f, bar.center.y, compact ? 1f : 1.25f);
				UxActivitiesParts.Rule(status.xMax + 10f, status.xMax + 10f + remaining, bar.center.y, compact ? 1f : 1.25f);
			}
			// Closing returns at once, so the tab clicks below are not evaluated after the page
			// closes.
			if (modal && UxActClick(backHit)) { CloseActivities(); return; }
			// The click is used up before ActSelectionLocked is checked, so while locked a tab
			// press is swallowed without switching.
			if (modal && UxActClick(missionsHit) && !ActSelectionLocked)
			{
				actCalendar = false;
				actMobileMissionPage = 0;
				// Selects the chest from points in steps of 20, clamped to 1–5. For example, 65
				// points gives chest 3, and missing state gives 1.
				actSelected = Mathf.Clamp((ActState?.points ?? 20) / 20, 1, 5);
				actReveal = false;
			}
			if (modal && UxActClick(statusHit) && !ActSelectionLocked)
			{
				actCalendar = true;
				// Selects nextAttendance when it is positive, otherwise the presence count,
				// otherwise day 1 without state, clamped to 1–28. The calendar page is (day − 1) /
				// 7, so day 15 opens page 2.
				actSelected = Mathf.Clamp(ActState != null ? ActState.nextAttendance > 0 ? ActState.nextAttendance : ActState.presences : 1, 1, 28);
				actMobileCalendarPage = (actSelected - 1) / 7;
				actMobileCalendarSeen = actSelected;
				actReveal = false;
			}
		}
		private int UxActPhoneMissions(Rect grid, int done, bool compact)
		{
			// Completed missions come first in actMissionOrder, so hiding them means skipping the
			// first done entries.
			var visible = actShowCompleted ? 7 : 7 - done;
			var skip = actShowCompleted ? 0 : done;
			var gap = compact ? 6f : 8f;
			// Rows are how many bar-height tiles fit, clamped to 1–3, and the tiles are then
			// stretched to fill the height.
			var rows = Mathf.Clamp(Mathf.FloorToInt((grid.height + gap) / (UxSdBar + gap)), 1, 3);
			var tile = (grid.height - gap * (rows - 1)) / rows;
			var featureMin = tile >= UxCdFeatureTilesH ? 170f : 200f;
			// Columns are how many tiles of the minimum width fit, clamped to 1–4. A 500-unit grid
			// with an 8 gap and a 200 minimum gives floor(508 / 208) = 2 columns of 246 units.
			var gridCols = Mathf.Clamp(Mathf.FloorToInt((grid.width + gap) / (featureMin + gap)), 1, 4);
			var columns = (grid.width - gap * (gridCols - 1)) / gridCols;
			var perPage = rows * gridCols;
			// There is always at least one page, even with nothing visible. For example, 5 visible
			// missions at 4 per page give 2 pages. The current page is clamped in case the count
			// shrank.
			var pages = Mathf.Max(1, Mathf.CeilToInt(visible / (float)perPage));
			actMobileMissionPage = Mathf.Clamp(actMobileMissionPage, 0, pages - 1);
			for (var i = 0; i < actMobileMissions.Length; i++)
				actMobileMissions[i] = default(Rect);
			for (var i = 0; i < perPage; i++)
			{
				var visiblePosition = actMobileMissionPage * perPage + i;
				if (visiblePosition >= visible) break;
				var mission = actMissionOrder[visiblePosition + skip];
				var rect = UxDraw.Snap(new Rect(grid.x + i % gridCols * (columns + gap),
					grid.y + i / gridCols * (tile + gap), columns, tile));
				// Hit rects are stored only for slots that fit actMobileMissions; any further
				// tiles are drawn without one.
				if (i < actMobileMissions.Length) actMobileMissions[i] = rect;
				UxActMissionCard(rect, mission, desk: false);
			}
			return pages;
		}
		private void UxActPhoneFooter(Rect footer, int pages, int done)
		{
			var contentX = footer.x;
			// The pager appears only with more than one page. Its arrows are disabled at either
			// end and while actOdds is set, and the status text then starts to the right of it.
			if (pages > 1)
			{
				actMobilePrevious = UxDraw.Snap(new Rect(footer.x, footer.y, 44, 44));
				var page = new Rect(footer.x + 48, footer.y, 52, 44);
				actMobileNext = UxDraw.Snap(new Rect(page.xMax + 4, footer.y, 44, 44));
				var hasPrevious = actMobileMissionPage > 0 && !actOdds;
				var hasNext = actMobileMissionPage + 1 < pages && !actOdds;
				UxActivitiesParts.GlyphButton(actMobilePrevious, "chev", 1.5f, UxActState(actMobilePrevious, hasPrevious));
				UxActivitiesParts.GlyphButton(actMobileNext, "chev-r", 1.5f, UxActState(actMobileNext, hasNext));
				UxFont.Text(page, Loc.Raw(UxActPageLabel(actMobileMissionPage, pages)), 15, UxTokens.Ivory,
					TextAnchor.MiddleCenter, true);
				if (hasPrevious && UxActClick(actMobilePrevious)) actMobileMissionPage--;
				if (hasNext && UxActClick(actMobileNext)) actMobileMissionPage++;
				contentX = actMobileNext.xMax + 12f;
			}
			var content2 = UnityEngine.Rect.MinMaxRect(contentX, footer.y, footer.xMax, footer.yMax);
			var statusText = UxActStatus;
			// The footer shows one item, in this order: status text, then the alert offer, then
			// the completed-missions toggle (needs at least 150 units), then a prompt.
			if (!string.IsNullOrEmpty(statusText))
			{
				UxActivitiesParts.Lines(content2, statusText, 14, UxActStatusInk, TextAnchor.MiddleRight, maxLines: 2);
				return;
			}
			if (UxActPushOffer(content2)) return;
			if (done > 0 && content2.width >= 150f)
			{
				actCompletedSummary = content2;
				var ink = content2.Contains(mouse) && !TouchControls.Active ? UxTokens.Ivory : UxTokens.Muted;
				var label = done.ToString() + " " + Loc.T("completed missions") + "  ·  " + Loc.T(actShowCompleted ? "HIDE" : "SHOW");
				var arrow = UxActivitiesParts.PixelsSize("down", 1.5f);
				UxActivitiesParts.Lines(new Rect(content2.x, content2.y,
					content2.width - arrow.x - 8f, content2.height), Loc.Raw(label), 14, ink, TextAnchor.MiddleRight, 2, true);
				UxActivitiesParts.PixelsCentered(new Vector2(content2.xMax - arrow.x / 2f - 2f,
					content2.center.y), actShowCompleted ? "up" : "down", 1.5f);
				// Toggling completed missions changes the number of visible tiles, so the pager
				// returns to the first page.
				if (!actOdds && UxActClick(content2))
				{
					actShowCompleted = !actShowCompleted;
					actMobileMissionPage = 0;
				}
			}
			else
			{
				var signInHint = actFixture == null && !Online.SignedIn;
				var footerPrompt = signInHint ? "Sign in to keep your rewards across devices." : "Complete any 5 missions to open all 5 chests.";
				UxActivitiesParts.Lines(content2, footerPrompt, 14, UxTokens.Muted, TextAnchor.MiddleRight, maxLines: 2);
			}
		}
		private bool UxActPushOffer(Rect area)
		{
			// The offer shows only after the reveal animation has finished and only when push
			// reminders are offered; it never shows with a fixture.
			if (actFixture != null || !actReveal || actStage == null ||
				!actStage.RevealFinished || !CorePush.OfferRewardReminder) return false;
			var pixel = uxActDesk ? 2f : 1.5f;
			var width = Mathf.Min(area.width, Mathf.Max(uxActDesk ? 260f : 150f,
				UxActivitiesParts.DisplayWidth("CHOOSE ALERTS", pixel) + 40f));
			// On desk the button is centred in the area; on phone it is right-aligned. Its width
			// is at least 260 or 150 units, or the label plus 40, but never wider than the area.
			var visual = UxDraw.Snap(new Rect(uxActDesk ? area.center.x - width / 2f :
				area.xMax - width, area.center.y - 22f, width, 44f));
			// The visible tile is also the hit area.
			UxActButton(visual, "CHOOSE ALERTS", UxDraw.Kind.Secondary,
				UxActState(visual, true), pixel);
			if (UxActClick(visual)) OpenNotificationSettings();
			// Returns true whenever the button is drawn, clicked or not, so the footer does not
			// draw anything else in that slot.
			return true;
		}
		private void UxActButton(Rect visual, string label, UxDraw.Kind kind,
			UxDraw.State st, float px, Color? tone = null)
		{
			// The button is drawn with an empty label, and the label is drawn on top so it can use
			// the display font and shift down one hairline when pressed.
			UxDraw.Button(visual, "", kind, st, px, tone);
			// A disabled button uses the given tone, or muted if there is none. A premium button
			// uses dark navy ink on its bright face, and every other button uses ivory. Only
			// enabled non-premium labels get a shadow.
			var ink = st == UxDraw.State.Disabled ? tone ?? UxTokens.Muted :
				kind == UxDraw.Kind.Premium ? UxTokens.Navy900 : UxTokens.Ivory;
			UxActivitiesParts.Display(new Rect(visual.x + 10, visual.y + 2 +
				(st == UxDraw.State.Pressed ? UxDraw.Hair : 0), visual.width - 20,
				visual.height - 4), label, px, ink, TextAnchor.MiddleCenter,
				kind != UxDraw.Kind.Premium && st != UxDraw.State.Disabled,
				uxActDesk ? 16 : 13);
		}
	}
}
