/*
 * Draws the HUD's Activities panel as immediate-mode GUI. DrawActivities scales a coordinate space
 * into the safe frame. It then lays out the header, tabs, list, detail pane, claim button and
 * message line, and draws the odds modal overlay last so it sits on top. The odds modal shows the
 * rarity chances for the selected daily chest or attendance day, or a fixed text for elemental and
 * starter rewards. The text helpers choose between a display font and a reading font by glyph
 * coverage, then shrink and emboss the label. The shared fields ui, VW, VH, mouse, GUI.matrix and
 * GUI.color are swapped for the panel and restored in a finally block.
 */
using UnityEngine;

using System;
using System.Globalization;
using System.Linq;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {
	public partial class Hud : MonoBehaviour {
		/// <summary>
		/// Runs only while the odds modal is open. Escape closes it and resets the mobile detail
		/// page before anything is drawn. Otherwise the click captured at the start of
		/// DrawActivities is handed back, so only the modal's controls see it. It is cleared again
		/// afterwards. While actReveal is set, the mobile information sheet replaces the odds
		/// table.
		/// </summary>
		void DrawActivityModalOverlay(bool modalClick, bool modalEscape) {
			if (!actOdds) return;
			if (modalEscape) { actOdds = false; actMobileDetailPage = 0; ActConsume(); return; }
			clicked = modalClick;
			if (actReveal) DrawActivityMobileInformationSheet(); else DrawActivityOddsModal();
			clicked = false;
		}

		/// <summary>
		/// Separator inset 3 units on each side at 55% alpha, with a diamond cap at each end.
		/// </summary>
		void ActOddsRule(float x, float y, float width, Color tint) {
			Rect(new Rect(x + 3, y, width - 6, 1), new Color(tint.r, tint.g, tint.b, 0.55f));
			Diamond(x + 3, y, 2, tint); Diamond(x + width - 3, y, 2, tint);
		}
		void ActOddsRow(Rect row, string label, string value, Color color, float scale) {
			// Records row bounds only while actOddsRows fits the array; extra rows are still
			// drawn, just not recorded. DrawActivityOddsModal resets the counter each pass.
			if (actOddsRows < actOddsRowBounds.Length) actOddsRowBounds[actOddsRows++] = row;
			DiamondOutline(row.x + 11 * scale, row.center.y, 7 * scale, color, Color.Lerp(color, Art.Hex("0a1528"), 0.32f));
			Diamond(row.x + 9 * scale, row.center.y - 2 * scale, 2 * scale, Color.Lerp(color, Color.white, 0.6f));
			// The label box ends 104 scaled units before the row's right edge and the value box
			// starts at 101, leaving a 3-unit gap between them.
			ActFittedText(new Rect(row.x + 30 * scale, row.y, row.width - 134 * scale, row.height), label, Mathf.RoundToInt(21f * scale), ActInk, false, TextAnchor.MiddleLeft);
			ActFittedText(new Rect(row.xMax - 101 * scale, row.y, 93 * scale, row.height), value, Mathf.RoundToInt(22f * scale), color, false, TextAnchor.MiddleRight);
		}
		void DrawActivityOddsModal() {
			actOddsRows = 0;
			Rect(new Rect(0, 0, VW, VH), new Color(.008f, .012f, .027f, .7f));
			// Desktop starts at 1.25. The box is capped by the panel, then the scale drops so the
			// 440x240 design fits. Example: a 500x260 panel gives width 476 and height 244, so
			// uiScale = min(1.25, 244/240, 476/440) ≈ 1.017.
			float uiScale = actMobileActive ? 1 : 1.25f;
			float width = Mathf.Min(440 * uiScale, actPanel.width - 24), height = Mathf.Min(240 * uiScale, actPanel.height - 16);
			uiScale = Mathf.Min(uiScale, height / 240, width / 440);
			actOddsModal = new Rect(Mathf.Round(actPanel.center.x - width / 2), Mathf.Round(actPanel.center.y - height / 2), width, height);
			var modal = actOddsModal;
			ActivitiesArt.Frame(modal, false);
			actOddsClose = new Rect(modal.xMax - 56, modal.y + 10, 44, 44);
			float pad = 18f * uiScale, left = modal.x + pad, innerWidth = modal.width - pad * 2;
			// In the attendance calendar, day 28 is the starter chest. Elemental days are decided
			// by ActIsElemental.
			bool elementalCall = actCalendar && ActIsElemental(actSelected), starterChest = actCalendar && actSelected == 28;
			Rect iconRect = new Rect(left + 1, modal.y + 12 * uiScale, 45 * uiScale, 43 * uiScale);
			if (elementalCall) ActivitiesMissionArt.DrawMysteryElemental(iconRect, false);
			else {
				// Calendar days map to a chest tier through ActTier. Daily chests use their
				// 1-based number minus one.
				var icon = ActStage().ChestIcon(actCalendar ? ActTier(actSelected) : actSelected - 1);
				if (icon) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
			}
			float texts = iconRect.xMax + 9 * uiScale;
			ActEmboss(new Rect(texts, modal.y + 10 * uiScale, actOddsClose.x - texts - 9, 26 * uiScale), "CHANCES",
				Mathf.RoundToInt(18f * uiScale), ActInk, false);
			// A daily chest's point threshold is its number times 20; chest 3 reads "60 points".
			string subtitle = actCalendar ? Loc.T("DAY REWARD") + " " + actSelected.ToString() : Loc.T("Reward chest") + " " + (actSelected * 20).ToString() + " " + Loc.T("points");
			ActFittedText(new Rect(texts, modal.y + 35 * uiScale, actOddsClose.x - texts - 9, 20 * uiScale), subtitle, Mathf.RoundToInt(18f * uiScale),
				ActTeal, false, TextAnchor.MiddleLeft);
			float rowsTop = modal.y + 64 * uiScale, rowHeight = 22.4f * uiScale;
			ActOddsRule(left, modal.y + 61 * uiScale, innerWidth, ActGold);
			if (elementalCall) {
				// The elemental case records a single bounds entry covering both the title and the
				// body text.
				actOddsRowBounds[actOddsRows++] = new Rect(left + 8, rowsTop + 6 * uiScale, innerWidth - 16, 99 * uiScale);
				bool allMaxed = ActState != null && ActState.allElementalsMaxed;
				ActFittedText(new Rect(left + 8, rowsTop + 6 * uiScale, innerWidth - 16, 28 * uiScale), allMaxed ? "ALL ELEMENTAL STARS COMPLETE" : "1 RANDOM ELEMENTAL",
					Mathf.RoundToInt(23f * uiScale), ActTeal, false, TextAnchor.MiddleCenter);
				string body = allMaxed ? Loc.T("Your eligible Elementals already have 5 stars. This reward becomes bonus gold:") + " +" + GroupedCount(ActState.elementalFallback) : Loc.T("A guaranteed companion from the regions your hero can explore. A duplicate raises its stars.");
				ActFittedText(new Rect(left + 12, rowsTop + 40 * uiScale, innerWidth - 24, 65 * uiScale), body,
					Mathf.RoundToInt(19f * uiScale), ActInk, true, TextAnchor.MiddleCenter);
			} else if (starterChest) {
				ActOddsRow(new Rect(left + 6, rowsTop + 6 * uiScale, innerWidth - 12, 32 * uiScale), "Mythic", "100%", ActOddsColors[4], uiScale);
				ActOddsRow(new Rect(left + 6, rowsTop + 42 * uiScale, innerWidth - 12, 32 * uiScale), "Extra Relic", "20%", Loot.RelicColor, uiScale);
				ActFittedText(new Rect(left + 8, rowsTop + 82 * uiScale, innerWidth - 16, 25 * uiScale), "80%: 1 item / 20%: 2 items", Mathf.RoundToInt(18f * uiScale),
					ActMuted, false, TextAnchor.MiddleCenter);
			} else {
				// Calendar days divisible by 7 use profile 4 and other days use profile 1. Day 28
				// never gets here because the starter branch takes it. Daily chests use their
				// number minus one, clamped to 0–4.
				int profile = actCalendar ? (actSelected % 7 == 0 ? 4 : 1) : Mathf.Clamp(actSelected - 1, 0, 4);
				for (int i = 0; i < 5; i++) {
					var row = new Rect(left + 6, rowsTop + i * rowHeight, innerWidth - 12, rowHeight);
					double chance = ActOddsProfiles[profile][i];
					// Fractions and non-integers get two decimals and whole numbers get none: 0.5
					// gives "0.50", 12.5 gives "12.50", 40 gives "40". Portuguese then swaps the
					// point for a comma.
					string text = chance.ToString(chance > 0 && chance < 1 || chance % 1 != 0 ? "0.00" : "0", CultureInfo.InvariantCulture);
					if (Loc.Pt) text = text.Replace('.', ',');
					ActOddsRow(row, ActOddsRarities[i], text + "%", ActOddsColors[i], uiScale);
					// A divider goes under each of the first four rows, so none is drawn after the
					// last.
					if (i < 4) Rect(new Rect(left + 5, row.yMax, innerWidth - 10, 1), new Color(.16f, .27f, .42f, .45f));
				}
			}
			// The footer sits at 182 scaled units, below the table, which ends at 64 + 5 × 22.4 =
			// 176.
			float footerY = modal.y + 182 * uiScale;
			ActOddsRule(left, footerY, innerWidth, ActGold);
			float half = innerWidth * .5f;
			ActFittedText(new Rect(left + 6, footerY + 9 * uiScale, half - 10, 34 * uiScale), elementalCall ? "ELEMENTAL CALL" : starterChest ? "Your class. Your level." : "One item. One rarity roll.",
				Mathf.RoundToInt(16f * uiScale), ActMuted, true, TextAnchor.MiddleLeft);
			ActivitiesArt.Coins(new Rect(left + half, footerY + 12 * uiScale, 25 * uiScale, 25 * uiScale));
			ActFittedText(new Rect(left + half + 30 * uiScale, footerY + 9 * uiScale, half - 32 * uiScale, 34 * uiScale),
				"Gold is guaranteed separately.", Mathf.RoundToInt(16f * uiScale), ActGold, true, TextAnchor.MiddleLeft);
			if (ActMobileButton(actOddsClose, "X", true)) { actOdds = false; ActConsume(); }
			// Escape is also handled while the modal itself is drawing. Mouse and scroll events
			// are then marked used, so any GUI drawn after this in the same pass ignores them.
			if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { actOdds = false; ActConsume(); Event.current.Use(); }
			if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp || Event.current.type == EventType.ScrollWheel) { clicked = false; Event.current.Use(); }
			// Also exposes the modal and close rectangles through the mobile sheet fields.
			actMobileSheet = modal; actMobileSheetClose = actOddsClose;
		}

		/// <summary>
		/// The completed-summary rectangle converted to screen pixels by ActPixels.
		/// </summary>
		public Rect ActivitiesCompletedSummaryPixels { get { return ActPixels(actCompletedSummary); } }
		/// <summary>
		/// Loads the fonts and creates the styles lazily, once each. Rich text is off and text may
		/// overflow its rectangle.
		/// </summary>
		void ActFonts() {
			if (!actDisplayFont) actDisplayFont = Resources.Load<Font>("JalsafenArt/ClassSelect03/PressStart2P");
			if (!actReadingFont) actReadingFont = Resources.Load<Font>("JalsafenArt/StreamEntry01/Jersey20-Regular");
			if (actStyle == null) actStyle = new GUIStyle(GUI.skin.label) { richText = false, clipping = TextClipping.Overflow };
			if (actDisplayStyle == null) actDisplayStyle = new GUIStyle(GUI.skin.label) { richText = false, clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleLeft };
		}
		bool ActDisplayCovers(string text) {
			if (!actDisplayFont) return false;
			for (int i = 0; i < text.Length; i++) {
				char c = text[i];
				if (c == ' ' || (c != '\u00CD' && c != '\u00CC' && c != '\u00CE' && c != '\u00CF' && c != '\u00ED' && c != '\u00EC' && c != '\u00EE' && c != '\u00EF' && actDisplayFont.HasCharacter(c))) continue;
				return false;
			}
			return true;
		}
		void ActDisplayFace(string text, int size) {
			bool displayGlyphs = ActDisplayCovers(text);
			actDisplayStyle.font = displayGlyphs ? actDisplayFont : actReadingFont;
			// The reading-font fallback is drawn 1.45 times larger and bold, so size 18 becomes
			// 26.
			actDisplayStyle.fontSize = displayGlyphs ? size : Mathf.RoundToInt(size * 1.45f);
			actDisplayStyle.fontStyle = displayGlyphs ? FontStyle.Normal : FontStyle.Bold;
		}
		/// <summary>
		/// Measures with the same font choice as ActEmboss but skips its shrink loop, so long text
		/// can measure wider than it will draw.
		/// </summary>
		float ActEmbossWidth(string value, int size) {
			string text = Loc.T(value);
			ActDisplayFace(text, size);
			actMeasure.text = text;
			return actDisplayStyle.CalcSize(actMeasure).x;
		}
		void ActEmboss(Rect r, string value, int size, Color color, bool centered = false) {
			// Draws only on Repaint, so layout and input passes do nothing here.
			if (Event.current.type != EventType.Repaint) return;
			string text = Loc.T(value);
			ActDisplayFace(text, size);
			actDisplayStyle.alignment = centered ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
			actMeasure.text = text;
			while (actDisplayStyle.fontSize > 12 && actDisplayStyle.CalcSize(actMeasure).x > r.width - 6) actDisplayStyle.fontSize--;
			// Four shadow copies, offset 4 to 1 right and one extra down: offsets 4 and 3 in the
			// dark tone, 2 and 1 in the lighter one. A highlight 1 unit up follows, then the final
			// color on top.
			for (int offset = 4; offset > 0; offset--) {
				actDisplayStyle.normal.textColor = offset > 2 ? Art.Hex("1e102e") : Art.Hex("9d6d7b");
				GUI.Label(new Rect(r.x + offset, r.y + offset + 1, r.width, r.height), text, actDisplayStyle);
			}
			actDisplayStyle.normal.textColor = Art.Hex("fff6db");
			GUI.Label(new Rect(r.x, r.y - 1, r.width, r.height), text, actDisplayStyle);
			actDisplayStyle.normal.textColor = color;
			GUI.Label(r, text, actDisplayStyle);
		}
		/// <summary>
		/// Returns early when hidden. Everything below works in scaled panel units and is undone in
		/// the finally block.
		/// </summary>
		void DrawActivities(Player p) {
			if (!ActivitiesVisible) return;
			Matrix4x4 oldMatrix = GUI.matrix;
			float oldUi = ui, oldVw = VW, oldVh = VH;
			Vector2 oldMouse = mouse;
			Color oldColor = GUI.color;
			// In validation mode, a QA-supplied safe rectangle replaces the device safe frame.
			actSafe = ArtAssets.ValidationMode && ActivitiesQaSafePixels.HasValue
				? ActivitiesQaSafePixels.Value : SafeFrame.Frame;
			float assetsPerPixel = PauseDisplayMetrics.PixelRatio;
			float realHeight = actSafe.height / assetsPerPixel;
			// Touch screens, or safe areas under 760 real pixels wide, use the pixel ratio alone.
			// Otherwise real height / 920 is clamped to 0.9–1.3; a 1104-pixel height gives 1.2.
			actScale = assetsPerPixel * (TouchControls.Active || actSafe.width / assetsPerPixel < 760f
				? 1f : Mathf.Clamp(realHeight / 920f, .9f, 1.3f));
			ui = actScale;
			VW = actSafe.width / ui; VH = actSafe.height / ui;
			// The matrix moves the origin to the safe frame and scales by ui, so VW and VH are in
			// unscaled layout units.
			GUI.matrix = Matrix4x4.TRS(actSafe.position, Quaternion.identity, new Vector3(ui, ui, 1));
			mouse = Event.current.mousePosition;
			if (ArtAssets.ValidationMode && ActivitiesQaPointerPixels.HasValue)
				mouse = (ActivitiesQaPointerPixels.Value - actSafe.position) / actScale;
			try {
				ActFonts();
				ActivitiesArt.ReducedMotion = actReduced;
				Block(new Rect(0, 0, VW, VH)); MouseOverUI = true;
				// Clicks are ignored while the panel is closed or less than 90% faded in.
				if (!activitiesOpen || actPhase < .9f) clicked = false;
				// The click and Escape are captured before clicked is cleared, so the overlay
				// drawn last still receives them while the panel underneath sees no click.
				bool modalClick = actOdds && clicked;
				bool modalEscape = actOdds && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
				if (actOdds) {
					clicked = false;
					if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp ||
						Event.current.type == EventType.ScrollWheel || modalEscape) Event.current.Use();
				}
				GUI.color = new Color(1, 1, 1, Mathf.SmoothStep(0, 1, actPhase));
				Rect(new Rect(0, 0, VW, VH), new Color(.015f, .02f, .04f, .28f * actPhase));
				ActivitiesQaTextClips = 0; ActivitiesQaClipDetails = "";
				// The mobile layout returns early; the finally block still restores the shared
				// state.
				actMobileActive = TouchControls.Active || VW < 760;
				if (actMobileActive) {
					DrawActivitiesMobile(p);
					DrawActivityModalOverlay(modalClick, modalEscape);
					return;
				}
				// The panel is capped at 1440x790 with margins that shrink on very small views.
				float panelW = Mathf.Min(1440, VW - (VW < 760 ? 12 : 72)), panelH = Mathf.Min(790, VH - (VH < 460 ? 12 : 74));
				actPanel = new Rect(Mathf.Round((VW - panelW) / 2), Mathf.Round((VH - panelH) / 2), panelW, panelH);
				ActivitiesArt.Frame(actPanel, false);
				// Below 430 units tall the layout turns compact, and below 330 it turns narrow,
				// with a single-line title.
				actCompact = panelH < 430; bool narrow = panelH < 330; float pad = actCompact ? 15 : 28, topBand = narrow ? 57 : (actCompact ? 92 : 94);
				float contentLeft = actPanel.x + pad, top = actPanel.y;
				actClose = new Rect(actPanel.xMax - (actCompact ? 66 : 69), top + (actCompact ? 10 : 20), 44, 44);
				if (ActButton(actClose, "X", true)) CloseActivities();
				var motionToggle = new Rect(actClose.x - 51, actClose.y, 44, 44);
				// Toggles reduced motion. The choice is saved to PlayerPrefs except in validation
				// mode.
				if (ActButton(motionToggle, "", true)) { actReduced = !actReduced; if (!ArtAssets.ValidationMode) { PlayerPrefs.SetInt("ps_activities_reduced", actReduced ? 1 : 0); PlayerPrefs.Save(); } }
				ActivitiesArt.MotionGlyph(new Rect(motionToggle.x + 9, motionToggle.y + 9, 26, 26), !actReduced);
				if (motionToggle.Contains(mouse)) Tooltip(new Vector2(motionToggle.x - 130, motionToggle.yMax + 3),
					actReduced ? "Motion: reduced" : "Motion: full", ActViolet, false);
				if (!narrow) ActivitiesArt.Crystal(new Rect(actPanel.x + 12, top - 17, 64, actCompact ? 78 : 104), ActViolet);
				float titleX, tabWidth;
				if (narrow) {
					ActEmboss(new Rect(contentLeft + 28, top + 15, 128, 28), "ACTIVITIES", 17, ActInk);
					titleX = contentLeft + 156;
				} else {
					ActEmboss(new Rect(contentLeft + 52, top + 21, actCompact ? 220 : 342, 47), "ACTIVITIES", actCompact ? 21 : 30, ActInk);
					// The tabs start after the measured title width, capped at the title box
					// width.
					titleX = contentLeft + 52 + Mathf.Min(actCompact ? 220 : 342, ActEmbossWidth("ACTIVITIES", actCompact ? 21 : 30) + 8);
				}
				tabWidth = narrow ? Mathf.Max(MobileTouch, Mathf.Min(111f, (panelW - 322f) / 2f)) : actCompact ? Mathf.Min(157, (panelW - 80) / 2) : Mathf.Min(220, (panelW - 640) / 2);
				float tabH = narrow || actCompact ? 44 : 56;
				float tabsLeft2 = narrow ? contentLeft + 172f : actCompact ? contentLeft : Mathf.Max(titleX + 16, Mathf.Round(actPanel.center.x - tabWidth - 2));
				float tabsTop = narrow ? top + 10 : actCompact ? top + MobileTouch : top + 19;
				bool passTab = battlePass.Available && !actOdds && !actReveal;
				// With the pass tab, three tabs share the space up to 20 units before the motion
				// toggle.
				if (passTab) tabWidth = Mathf.Min(tabWidth, (motionToggle.x - tabsLeft2 - 20) / 3);
				// Switching to TODAY selects the first chest, resets both scrolls and closes the
				// reveal and odds views.
				if (ActTab(new Rect(tabsLeft2, tabsTop, tabWidth, tabH), "TODAY", !actCalendar)) {
					actCalendar = false;
					actSelected = 1;
					actScroll = actDetailScroll = Vector2.zero;
					actReveal = actOdds = false;
				}
				if (ActTab(new Rect(tabsLeft2 + tabWidth + 4, tabsTop, tabWidth, tabH), "ATTENDANCE", actCalendar)) {
					actCalendar = true;
					// Selects the next attendance day if positive, else the presence count,
					// clamped to 1–28.
					actSelected = ActState != null
						? Mathf.Clamp(ActState.nextAttendance > 0 ? ActState.nextAttendance : ActState.presences, 1, 28) : 1;
					actScroll = actDetailScroll = Vector2.zero; actReveal = actOdds = false; actCalendarFocusPending = true;
				}
				if (passTab) BattlePassEntry(new Rect(tabsLeft2 + (tabWidth + 4) * 2, tabsTop, tabWidth, tabH));
				if (!actCompact && ActState != null) {
					// Divided by 1000 to get seconds, assuming millisecond timestamps, and floored
					// at zero once the reset has passed.
					long remaining = Math.Max(0, (ActState.resetAt - Activities.ServerNow) / 1000);
					const float resetGap = 14f;
					float headerX = tabsLeft2 + (passTab ? 3 : 2) * (tabWidth + 4) + 12;
					float resetWidth = motionToggle.x - resetGap - headerX;
					// The reset countdown is hidden when fewer than 120 units remain for it.
					if (resetWidth >= 120) {
						ActText(new Rect(headerX, top + 14, resetWidth, 24), "Daily reset", 19,
							ActMuted, false, false, TextAnchor.MiddleRight);
						// Hours and minutes: 5025 seconds reads "01h23".
						ActText(new Rect(headerX, top + 38, resetWidth, 30), (remaining / 3600).ToString("00") + "h" + (remaining / 60 % 60).ToString("00"), 26,
							ActViolet, true, false, TextAnchor.MiddleRight);
					}
				}
				actBody = new Rect(contentLeft, top + topBand, panelW - pad * 2, panelH - topBand - (actCompact ? 62 : 70));
				// The detail pane takes 32.1% of the body width within bounds; a 1000-wide body
				// gives 321, raised to 330 on desktop.
				float detailWidth = Mathf.Clamp(actBody.width * 0.321f, actCompact ? 205 : 330, 445);
				float gap = actCompact ? 9 : 17;
				var list = new Rect(actBody.x, actBody.y, actBody.width - detailWidth - gap, actBody.height);
				var detail = new Rect(list.xMax + gap, actBody.y, detailWidth, actPanel.yMax - actBody.y - (actCompact ? 14 : 20));
				ActivitiesArt.Frame(detail, true);
				actClaim = new Rect(detail.x + (actCompact ? 9 : 15), detail.yMax - (actCompact ? 54 : 79), detail.width - (actCompact ? 18 : 30), actCompact ? 44 : 62);
				if (actCalendar) DrawAttendance(list); else DrawDailyActivities(list);
				DrawActivityDetail(new Rect(detail.x + 12, detail.y + 11, detail.width - 24, Mathf.Max(35, actClaim.y - detail.y - 16)), p);
				bool canClaim = ActCanClaim();
				bool needsArrival = canClaim && ActClaimLocationHint != null;
				// Enabled when no modal is open and either a reveal is showing or a claim needs no
				// travel. During a reveal, the button ends it instead of claiming.
				if (ActButton(actClaim, ActClaimLabel(canClaim, needsArrival), !actOdds && (actReveal || (canClaim && !needsArrival)), true)) {
					if (actReveal) EndActReveal(); else ClaimActivity();
				}
				var messageFrame = new Rect(list.x + 8, actPanel.yMax - (actCompact ? 58 : 62), list.width - 16, actCompact ? 44 : 30);
				string message = ActError, hint = ActClaimLocationHint;
				// Priority: error, then location hint, then sign-in, busy, collection, attendance
				// or daily guidance.
				string line = string.IsNullOrEmpty(message)
					? hint ?? (actFixture == null && !Online.SignedIn ? "Sign in to keep your rewards across devices." : ActBusy ? "Opening your chest..." : actCalendar && ActState != null && ActState.requiresCollection ? "Collect your earned rewards. A new cycle begins on the next day you play." : actCalendar ? "Missed a day? Your progress stays. Each presence counts." : "Complete any 5 missions to open all 5 chests.")
					: message;
				var lineColor = !string.IsNullOrEmpty(message) ? ActErrorColor : hint != null ? ActNote : ActMuted;
				// A push reward offer, when it draws, replaces the message line.
				if (!DrawPushRewardOffer(messageFrame)) ActText(messageFrame, line, actCompact ? 12 : 17, lineColor, false, true, TextAnchor.MiddleCenter);
				// Drawn last so the modal covers everything else in the panel.
				DrawActivityModalOverlay(modalClick, modalEscape);
				// QA flag for an empty body, or a claim or close button outside the panel.
				ActivitiesQaOverlapFailures = actBody.height < 24 || actClaim.yMax > actPanel.yMax || actClose.xMax > actPanel.xMax ? 1 : 0;
				// Any leftover mouse-down is consumed so it does not pass through the panel.
				if (Event.current.type == EventType.MouseDown) { clicked = false; Event.current.Use(); }
			} finally { GUI.color = oldColor; GUI.matrix = oldMatrix; ui = oldUi; VW = oldVw; VH = oldVh; mouse = oldMouse; }
		}
	}
}
