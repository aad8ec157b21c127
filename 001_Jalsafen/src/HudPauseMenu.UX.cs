using UnityEngine;

namespace Jalsafen
{
	/// <summary>
	/// The pause screen's modal: its layout, the top bar, the character hero,
	/// the setting rows, the session stats and the footer. Every row action
	/// still goes through PauseQueue.
	/// </summary>
	public partial class Hud
	{
		/// <summary>The modal's layout for one frame - every rect the modal owns.
		/// Every OnGUI pass and the close hit test take the same frame, so hit
		/// regions and ink cannot disagree.</summary>
		UxPauseFrame UxPauseLayout(float u, float sw, float sh, bool touch)
		{
			// Tight applies only to touch layouts on short screens (under 320 units tall); desktop
			// layouts are never tight, whatever the height.
			var f = new UxPauseFrame
			{
				Desk = !touch,
				Tight = touch && sh < 320f
			};
			float pad = f.Tight ? 4f : 8f;
			Rect c = UxMetrics.Content(u, pad);
			float padX = f.Desk ? 10f : f.Tight ? 2f : 4f;
			float padEast = f.Desk ? 18f : 14f;
			float padY = f.Desk ? 12f : f.Tight ? 6f : 8f;
			// The left edge clears the panel inset plus its east padding, so on a desktop with a
			// safe area starting at 0 the column starts at 28 (10 + 18).
			float x = Mathf.Max(c.x, padX + padEast);
			float minW = f.Desk ? 404f : Mathf.Clamp(Mathf.Round(sw * 0.38f), 268f, 320f);
			// The width is capped by the safe area but floored at 200, so on a very narrow safe
			// area the column can still run past its right edge.
			minW = Mathf.Max(200f, Mathf.Min(minW, c.xMax - x)); // never wider than the safe area
			float y = Mathf.Max(c.y, padX + padY);
			float bottom = Mathf.Min(c.yMax, sh - padX - padY);
			// The panel spans from the inset to the column's right edge plus the east padding, and
			// always runs the full screen height less the inset top and bottom.
			f.Panel = new Rect(padX, padX, x + minW + padEast - padX, sh - padX * 2f);
			float avail = bottom - y;
			float gap = f.Desk ? 8f : 6f;
			f.Gap = gap;
			float phoneRow = f.Desk ? 40f : 44f;
			float rowMax = f.Desk ? 48f : 44f;
			// Eleven rows at minimum height plus the 8-unit group gap: 11 * 40 + 8 = 448 on
			// desktop, 11 * 44 + 8 = 492 on touch.
			float rowsNeed = 11f * phoneRow + 8f;
			// The hero-with-info need counts the bar (40), the wing-height hero, the gaps around
			// it and the 34-unit footer; noInfoNeed is the same stack with a 100-unit hero.
			float heroNeed = 40f + gap + UxDhudWing + gap + gap + 34f;
			float noInfoNeed = 40f + gap + 100f + gap + gap + 34f;
			float heroH;
			float footH = 34f;
			float sessH = 0f;
			float rowsTop, rowsSpace;
			// The single-page branch is judged against the smaller no-info hero, so a frame that
			// fails it pages the rows and never shows the info block.
			if (avail - noInfoNeed >= rowsNeed)
			{
				// The whole menu fits on one page; the info block joins the hero
				// only when its extra height still leaves room for every row.
				f.Info = avail - heroNeed >= rowsNeed;
				float heroTotal = f.Info ? heroNeed : noInfoNeed;
				// Spare is what remains after the hero stack and the minimum rows, and only the
				// session strip may claim it.
				float spare = avail - heroTotal - rowsNeed;
				heroH = f.Info ? UxDhudWing : 100f;
				if (f.Desk && f.Info)
				{
					// The session strip takes its height from the spare vertical space:
					// the full grid if it fits, else the three-tile strip, else none.
					float full = UxPauseSessionHeight(true), tile = UxPauseSessionHeight(false);
					// The strip needs its own height plus one gap, matching the gap reserved above
					// it in rowsSpace.
					if (spare >= full + gap) { f.SessionMode = 2; sessH = full; }
					else if (spare >= tile + gap) { f.SessionMode = 1; sessH = tile; }
				}
				f.Pages = 1;
				// One page holds every row, so the pager never draws.
				f.PerPage = UxPauseN;
				f.GroupGap = 8f;
				rowsSpace = avail - heroTotal - (sessH > 0f ? sessH + gap : 0f);
				// Row height grows with the space left after the group gap but stays between the
				// minimum and maximum, e.g. desktop with 600 spare: floor(592 / 11) = 53, clamped
				// to 48.
				f.RowH = Mathf.Clamp(Mathf.Floor((rowsSpace - 8f) / 11f), phoneRow, rowMax);
				f.Bar = new Rect(x, y, minW, 40f);
				f.Hero = new Rect(x, f.Bar.yMax + gap, minW, heroH);
				rowsTop = f.Hero.yMax + gap;
			}
			else
			{
				if (f.Desk)
				{
					heroH = 100f;
					f.Bar = new Rect(x, y, minW, 40f);
					f.Hero = new Rect(x, f.Bar.yMax + gap, minW, heroH);
					rowsTop = f.Hero.yMax + gap;
					// Desktop paging keeps the full bar and a 100-unit hero and gives the rows
					// what remains above the footer.
					rowsSpace = bottom - 34f - gap - rowsTop;
				}
				else
				{
					// Merged reuses the account row as the top bar, so its close
					// control owns the corner instead of a second row under it.
					f.Merged = true;
					heroH = f.Tight ? 48f : 52f;
					footH = UxHdAccount;
					f.Hero = new Rect(x, y, minW, heroH);
					rowsTop = f.Hero.yMax + (f.Tight ? 3f : 4f);
					// The 7 units keep the last visible row clear of the account row used as the
					// footer.
					rowsSpace = bottom - footH - 7f - rowsTop;
				}
				f.RowH = phoneRow;
				// At least one row per page, even when rowsSpace is below one row, so the page
				// count below never divides by zero.
				int visible = Mathf.Max(1, Mathf.FloorToInt(rowsSpace / f.RowH));
				// Ceiling division: e.g. 4 visible rows gives (11 + 3) / 4 = 3 pages.
				f.Pages = Mathf.Max(1, (UxPauseN + visible - 1) / visible);
				// Rows are spread evenly across pages instead of filling early pages: 3 pages give
				// ceil(11 / 3) = 4 per page, so the last page holds 3.
				f.PerPage = (UxPauseN + f.Pages - 1) / f.Pages;
				if (f.Pages == 1)
				{
					// A single page keeps all rows, matching the grouped single-page layout in
					// UxPauseRows.
					f.PerPage = UxPauseN;
				}
			}
			f.Footer = new Rect(x, bottom - footH, minW, footH);
			// The group gap is added to the row block only on a single page, the only case where
			// the two groups are split.
			f.Rows = new Rect(x, rowsTop, minW, f.PerPage * f.RowH + (f.Pages == 1 ? f.GroupGap : 0f));
			if (f.SessionMode > 0)
			{
				// The strip is anchored above the footer, not under the rows, so any space left
				// over sits between the rows and the strip.
				f.Session = new Rect(x, f.Footer.y - gap - sessH, minW, sessH);
			}
			// Merged vertically centers the close on the account row; otherwise it
			// sits at the bar's east end.
			f.Close = f.Merged ? new Rect(f.Hero.xMax - 4f - 34f, Mathf.Round(f.Hero.center.y - UxDeskReadPx), 34f, UxHdAccount) : new Rect(f.Bar.xMax - 36f, Mathf.Round(f.Bar.center.y - 16f), 36f, 32f);
			// The hit rect comes from the drawn close rect, so moving one through UxPauseShift
			// must also move the other.
			f.CloseHit = UxMetrics.Hit(f.Close);
			// The merged portrait fills the hero's height less a 4-unit inset each side; otherwise
			// it is a fixed 72 square.
			float pSize = f.Merged ? heroH - 8f : 72f;
			f.Portrait = f.Merged ? new Rect(f.Hero.x + 4f, f.Hero.y + 4f, pSize, pSize) : new Rect(f.Hero.x + 14f, f.Hero.y + 14f, pSize, pSize);
			return f;
		}

		/// <summary>Slide a computed frame horizontally, moving all nine rects
		/// together.</summary>
		static void UxPauseShift(ref UxPauseFrame f, float dx)
		{
			// Every rect the frame owns, hit rects included, must move here; a rect left out would
			// draw or hit-test at its unshifted spot.
			f.Panel.x += dx; f.Bar.x += dx; f.Hero.x += dx; f.Rows.x += dx; f.Session.x += dx; f.Footer.x += dx; f.Close.x += dx; f.CloseHit.x += dx; f.Portrait.x += dx;
		}

		/// <summary>Strip height for a mode - the numbers Layout reserves for
		/// what UxPauseSession lays out.</summary>
		static float UxPauseSessionHeight(bool full)
		{
			float head = 40f;
			if (!full)
			{
				// Title head, one tile row and a 10-unit bottom pad.
				return head + UxPauseSessionTile + 10f;
			}
			// Three tile rows (114) plus a 22-unit best-find line only while a best find exists,
			// so the reserved height follows Session.best.
			return head + 114f + (Session.best != null ? 22f : 0f) + 10f;
		}

		/// <summary>The bar row: gem, title and the divider under it.</summary>
		void UxPauseTopBar(ref UxPauseFrame f)
		{
			Rect bar = f.Bar;
			float gemScale = f.Desk ? 1.5f : 1.25f;
			float titleSize = f.Desk ? 3f : 2.5f;
			Vector2 gem = UxDraw.PixelsSize("gem", gemScale);
			UxDraw.Pixels(bar.x + 2f, Mathf.Round(bar.center.y - gem.y / 2f), "gem", gemScale);
			float tx = bar.x + 2f + gem.x + 8f;
			// The title stops 10 units short of the close control so the two never overlap; width
			// is floored at 1 so the rect never goes negative.
			UxFont.Display(new Rect(tx, bar.y, Mathf.Max(1f, f.Close.x - 10f - tx), bar.height), "DRARIRA", titleSize, UxPauseInk(UxTokens.Ivory), TextAnchor.MiddleLeft, true, 1.5f);
			UxDraw.HLine(bar.x, bar.xMax, Mathf.Round(bar.yMax + f.Gap / 2f), UxTokens.Steel);
		}

		/// <summary>The character dossier. Portrait + name + identity + level
		/// progress always; gold, location and the safe-zone line join when the
		/// frame has room for the info block.</summary>
		void UxPauseHero(Player p, ref UxPauseFrame f)
		{
			Rect hero = f.Hero;
			if (f.Merged)
			{
				UxDraw.Fill(hero, UxTokens.Navy800); UxDraw.Frame(hero, UxTokens.Steel, UxDraw.Hair);
			}
			else
			{
				UxDraw.Card(hero, false);
			}
			Rect pf = f.Portrait;
			UxDraw.Fill(pf, UxTokens.Navy900); UxDraw.Frame(pf, UxTokens.SteelHi, UxDraw.Hair);
			if (heroPortrait)
			{
				heroPortrait.ReducedMotion = PauseReducedMotion;
				// The portrait is requested in screen pixels, hence the multiply by the UI scale.
				Texture portrait = heroPortrait.Request(p, new Rect(pf.x * ui, pf.y * ui, pf.width * ui, pf.height * ui));
				// Drawing happens on Repaint only; the request runs on every event.
				if (portrait && Event.current.type == EventType.Repaint)
				{
					GUI.DrawTexture(UxDraw.Snap(new Rect(pf.x + 2f, pf.y + 2f, pf.width - 4f, pf.height - 4f)), portrait, ScaleMode.ScaleToFit, true);
				}
			}
			UxDraw.Brackets(pf, 1.25f);
			// Name + class/level are change-keyed strings (UxPauseNameLines).
			UxPauseNameLines(p);
			float tx = pf.xMax + (f.Merged ? 10f : 14f);
			float tEast = f.Merged ? f.Close.x - 8f : hero.xMax - 14f;
			float nameSize = f.Merged ? 2f : 2.5f;
			float nameBlock = UxFont.DisplayHeight(nameSize);
			int idSize = f.Merged ? 13 : 15;
			float idLine = Mathf.Ceil(UxFont.LineHeight(idSize));
			float gap = f.Merged ? 6f : 10f;
			// The name block, a 4-unit gap, the identity line, another 4 units and then the
			// progress bar, whose height reuses the gap value.
			float bodyH = nameBlock + 4f + idLine + 4f + gap;
			float y0 = Mathf.Round(pf.center.y - bodyH / 2f); // the whole body carries the portrait's vertical centre
			UxFont.Display(new Rect(tx, y0, Mathf.Max(1f, tEast - tx), nameBlock), uxPauseName, nameSize, UxPauseInk(UxTokens.Ivory), TextAnchor.MiddleLeft, true, 1.5f);
			UxFont.Text(new Rect(tx, y0 + nameBlock + 4f, Mathf.Max(1f, tEast - tx), idLine), uxPauseLine, idSize, UxTokens.Muted, TextAnchor.MiddleLeft);
			// The level denominator is floored at 1, so a zero XpToNext shows a full bar instead
			// of dividing by zero.
			UxPauseBar(new Rect(tx, y0 + nameBlock + 4f + idLine + 4f, Mathf.Max(1f, tEast - tx), gap), Mathf.Clamp01(p.xp / Mathf.Max(1f, p.XpToNext)));
			if (!f.Info)
			{
				return;
			}
			float cellH = 17f;
			float cy = pf.yMax + 8f;
			float hx = hero.x + 14f, ge = hero.xMax - 14f, cx = hx + 22f;
			// The gold string is rebuilt on Repaint only and only when the amount changes or was
			// never built.
			if (Event.current.type == EventType.Repaint && (p.inv.gold != uxPauseGoldSeen || uxPauseGold == null))
			{
				uxPauseGoldSeen = p.inv.gold; uxPauseGold = Loc.Raw(RegionHudCount(p.inv.gold));
			}
			if (Event.current.type == EventType.Repaint)
			{
				string map = World.MapName, zone = World.ZoneName(p.Pos);
				// The location string is rebuilt when the map, zone or locale changes.
				if (uxPauseWhere == null || map != uxPauseMapSeen || zone != uxPauseZoneSeen || Loc.Pt != uxPauseWherePt)
				{
					uxPauseMapSeen = map; uxPauseZoneSeen = zone; uxPauseWherePt = Loc.Pt;
					uxPauseWhere = Loc.Raw(Loc.T(map) + "  ·  " + Loc.T(zone));
				}
			}
			Vector2 gsz = UxDraw.PixelsSize("coin", 1.25f);
			UxDraw.Pixels(hx + 7f - gsz.x / 2f, Mathf.Round(cy + cellH / 2f - gsz.y / 2f), "coin", 1.25f);
			// The caption width ceils: the text clips to its rect, so a floored
			// width cut the label's tail off.
			float capW = Mathf.Ceil(UxFont.Width(Loc.T("Gold"), 13, false));
			UxFont.Text(new Rect(cx, cy, capW + 2f, cellH), "Gold", 13, UxTokens.Muted);
			// The value may still be null on the first non-Repaint pass, before any Repaint has
			// built it.
			if (uxPauseGold != null)
			{
				UxFont.Text(new Rect(cx + capW + 8f, cy, Mathf.Max(1f, ge - cx - capW - 8f), cellH), uxPauseGold, 15, UxTokens.Gold, TextAnchor.MiddleLeft, true);
			}
			cy += cellH;
			UxPauseParts.PixelsCentered(new Vector2(hx + 7f, cy + cellH / 2f), "pin", UxPauseParts.Ink.Muted, 1.5f);
			if (uxPauseWhere != null)
			{
				UxFont.Text(new Rect(cx, cy, Mathf.Max(1f, ge - cx), cellH), uxPauseWhere, 14, UxTokens.Ivory);
			}
			cy += cellH;
			bool safe = World.InSafeZone(p.Pos);
			UxPauseParts.PixelsCentered(new Vector2(hx + 7f, cy + cellH / 2f), "shield", safe ? UxPauseParts.Ink.Success : UxPauseParts.Ink.Danger, 1.5f);
			UxFont.Text(new Rect(cx, cy, Mathf.Max(1f, ge - cx), cellH), safe ? "Safe zone" : "In the wilds - the world does not pause", 13, safe ? UxTokens.Success : UxTokens.Danger);
		}

		/// <summary>The uppercase display name and the "Class · LV n" line,
		/// rebuilt only when the name, class, level or locale changes.</summary>
		void UxPauseNameLines(Player p)
		{
			string nameSrc = p.displayName;
			// Reference comparisons are enough here: the cached source objects are the ones read
			// last time, so an unchanged player skips all string work.
			if (uxPauseName != null && (object)nameSrc == (object)uxPauseNameSrc && (object)p.kit.Title == (object)uxPauseClassSeen && p.level == uxPauseLevelSeen && Loc.Pt == uxPauseNamePt)
			{
				return; // same player as last frame - reference compares, no string work
			}
			uxPauseNameSrc = nameSrc; uxPauseClassSeen = p.kit.Title; uxPauseLevelSeen = p.level; uxPauseNamePt = Loc.Pt;
			uxPauseName = nameSrc != null
				? Loc.Raw(Loc.Upper(SafeText(nameSrc).Replace('\n', ' ').Replace('\r', ' ')))
				: p.kit.Title;
			uxPauseLine = Loc.Raw(Loc.T(p.kit.Title) + "  ·  " + Loc.T("LV " + p.level));
		}

		/// <summary>Progress as a navy pit + violet fill, steel frame, the
		/// fill's top edge one violet tick lighter.</summary>
		static void UxPauseBar(Rect r, float t01)
		{
			r = UxDraw.Snap(r);
			float hair = UxDraw.Hair;
			UxDraw.Fill(r, UxTokens.Navy900);
			// Fill width is the inner width scaled by progress; at zero nothing is filled and the
			// top highlight is not drawn.
			float fw = (r.width - hair * 2f) * Mathf.Clamp01(t01);
			if (fw > 0f)
			{
				UxDraw.Fill(new Rect(r.x + hair, r.y + hair, fw, r.height - hair * 2f), UxTokens.Violet500);
				UxDraw.Fill(new Rect(r.x + hair, r.y + hair, fw, hair), UxTokens.Violet300);
			}
			UxDraw.Frame(r, UxTokens.SteelHi, hair);
		}

		/// <summary>The setting rows: hover, paging, key chips on non-touch
		/// input, the keyboard focus ring, and PauseQueue on click.</summary>
		void UxPauseRows(Player p, ref UxPauseFrame f, bool guest, bool input, float alpha, bool reduce)
		{
			UxPauseLabels(p, guest);
			bool showKeys = !TouchControls.Active;
			// Key text is change-keyed: the label lookup rebuilds only on a rebind.
			for (int i = 0; i < PauseKeys.Length; i++)
			{
				// A missing binding becomes an empty string, which gives the chip a zero width so
				// it is not drawn.
				string key = Keybinds.Label(PauseKeys[i]) ?? "";
				if (key != uxPauseKeySeen[i])
				{
					uxPauseKeySeen[i] = key; uxPauseKeyRaw[i] = Loc.Raw(key);
					// Chip width is capped at 90 so a long binding cannot crowd out the label.
					uxPauseKeyW[i] = key.Length > 0 ? Mathf.Min(90f, UxPauseParts.KeyCapWidth(key)) : 0f;
				}
			}
			float labelBase = f.Desk ? 2.5f : 2f;
			float base1x = labelBase;
			for (int i = 0; i < UxPauseN; i++)
			{
				// Every row uses the smallest size that fits any label, so all labels render at
				// one size.
				base1x = Mathf.Min(base1x, UxPauseParts.FitPx(uxPauseLabel[i], UxPauseLabelWidth(i, f.Rows.width, showKeys), labelBase));
			}

			// Reduced motion jumps straight to a settled page.
			float page01 = reduce ? 1f : UxMotion.Progress(uxPausePageAt, NpcPromptOutTime);
			bool pageMoving = page01 < 1f;
			float pageEase = UxMotion.Decelerate(page01);
			float iconLight = 2f;
			float hair = UxDraw.Hair;
			// Hover is reset every pass and set only by a row under the pointer.
			pauseHover = -1;
			for (int i = 0; i < UxPauseN; i++)
			{
				bool paged = f.Pages > 1;
				int inPageIndex = paged ? i % f.PerPage : i;
				bool visible = !paged || i / f.PerPage == uxPausePage;
				// Only on a single page do rows 7 and later shift down by the group gap.
				Rect row = new Rect(f.Rows.x, f.Rows.y + inPageIndex * f.RowH + (!paged && i >= 7 ? f.GroupGap : 0f), f.Rows.width, f.RowH);
				float labelW = UxPauseLabelWidth(i, row.width, showKeys);
				Rect labelRect = new Rect(row.x + MobileTouch, row.y, labelW, row.height);
				pauseRows[i] = row; pauseTextRects[i] = labelRect;
				pauseFontPixels[i] = base1x * ui;
				// Only the visible page's rows are hit regions - every other page's
				// rect is zero-area, so off-page rows never take a click.
				pauseVisibleRows[i] = visible && !pageMoving ? row : new Rect(row.x, row.y, 0f, 0f);
				if (!visible)
				{
					// Off-page rows don't hover.
					pauseHoverValues[i] = 0f;
					continue;
				}
				bool hover = input && !pageMoving && row.Contains(mouse);
				if (hover) pauseHover = i;
				if (Event.current.type == EventType.Repaint) pauseHoverValues[i] = Mathf.MoveTowards(pauseHoverValues[i], hover ? 1f : 0f, Time.unscaledDeltaTime / 0.13f);
				// Rows stagger in by 13 ms each after the menu opens; the stagger is skipped with
				// reduced motion or when the menu was not requested.
				float ease = PauseReducedMotion || !pauseWasRequested ? 1f : Mathf.Clamp01((Time.unscaledTime - pauseBorn - i * 0.013f) / NpcPromptOutTime);
				float ra = alpha * pageEase * ease;
				GUI.color = new Color(1, 1, 1, ra);
				bool primary = i == 0; bool pressed = hover && GameInput.LMB;
				if (!paged && i == 7)
				{
					// The group separator between the two row groups.
					float gy = Mathf.Round(row.y - f.GroupGap / 2f);
					UxDraw.HLine(row.x + 6f, row.xMax - 6f, gy, UxTokens.Steel);
					UxDraw.PixelsCentered(new Vector2(row.x + 3f, gy), "dot", 1.25f);
					UxDraw.PixelsCentered(new Vector2(row.xMax - 3f, gy), "dot", 1.25f);
				}
				else if (inPageIndex > 0 && i != 1)
				{
					UxDraw.HLine(row.x + 4f, row.xMax - 4f, row.y, UxTokens.Steel);
				}
				UxPauseParts.Row(primary ? new Rect(row.x, row.y + 1f, row.width, row.height - 2f) : row, primary, pauseHoverValues[i], pressed);
				// The last row is the destructive one; for guests it is the account offer.
				UxPauseParts.Ink glyphInk = primary ? UxPauseParts.Ink.OnIvory : i == 10 ? guest ? UxPauseParts.Ink.Success : UxPauseParts.Ink.Danger : UxPauseParts.Ink.Ivory;
				Color textInk = primary ? UxTokens.Navy900 : i == 10 ? guest ? UxTokens.Success : UxTokens.Danger : UxTokens.Ivory;
				float ty = pressed ? hair : 0f;
				string icon = i == 10 && guest ? "account" : UxPauseIcons[i];
				Vector2 id = UxPauseParts.PixelsSize(icon, iconLight);
				UxPauseParts.Pixels(row.x + UxSdSep + Mathf.Round((24f - id.x) / 2f), Mathf.Round(row.center.y - id.y / 2f + ty), icon, glyphInk, iconLight);
				UxFont.Display(new Rect(labelRect.x, labelRect.y + ty, labelRect.width, labelRect.height), uxPauseLabel[i], base1x, UxPauseInk(textInk), TextAnchor.MiddleLeft, primary == false, 1f);
				// Key chips are for non-touch input only.
				if (showKeys && i < PauseKeys.Length && uxPauseKeyW[i] > 0f)
				{
					float kw = uxPauseKeyW[i];
					float kcap = Mathf.Min(MobileTrackDivider, row.height - UxSdSep);
					UxPauseParts.KeyCap(new Rect(row.xMax - 10f - kw, Mathf.Round(row.center.y - kcap / 2f), kw, kcap), uxPauseKeyRaw[i], primary);
				}
				// Keyboard focus ring: the focused row stays outlined while the
				// pointer is elsewhere.
				if (input && !TouchControls.Active && pauseFocus == i && GUIUtility.keyboardControl != 0)
				{
					UxDraw.ChamferOutline(new Rect(row.x + 2f, row.y + 2f, row.width - 4f, row.height - 4f), UxTokens.Violet300, hair);
				}
				// The click is consumed before queueing so no other control handles it in the same
				// pass.
				if (hover && clicked && clickButton == 0 && !TouchControls.Active)
				{
					clicked = false;
					PauseQueue(i);
				}
			}
		}

		float UxPauseLabelWidth(int i, float rowWidth, bool showKeys)
		{
			float right = showKeys && i < PauseKeys.Length && uxPauseKeyW[i] > 0f ? uxPauseKeyW[i] + 10f : 0f;
			// The label gets the row width less the icon lead-in, 10 units of padding and, when a
			// chip shows, the chip plus 10; it is floored at 1.
			return Mathf.Max(1f, rowWidth - MobileTouch - 10f - right);
		}

		/// <summary>Row labels, with the dynamic suffixes (pending talent points,
		/// feat count) appended once per real change rather than on every
		/// repaint.</summary>
		void UxPauseLabels(Player p, bool guest)
		{
			int pts = PendingTalents(p);
			int got = Feats.Count(p);
			int guestMark = guest ? 1 : 0;
			// Labels rebuild only when talents, the feat count, guest status or locale change.
			if (uxPauseLabel[0] != null && pts == uxPauseTalentsSeen && got == uxPauseFeatsSeen && guestMark == uxPauseGuestSeen && Loc.Pt == uxPausePtSeen)
			{
				return;
			}
			uxPauseTalentsSeen = pts; uxPauseFeatsSeen = got; uxPauseGuestSeen = guestMark; uxPausePtSeen = Loc.Pt;
			for (int i = 0; i < UxPauseN; i++)
			{
				// For guests, rows 7 and 10 swap in the class-change and account-creation labels.
				string label = i == 7 && guest ? "CHANGE CLASS" : i == 10 && guest ? "CREATE ACCOUNT" : PauseLabels[i];
				if (i == 2 && pts > 0) label += "  +" + pts;
				if (i == 5) label += "  " + got + "/" + Feats.All.Length;
				uxPauseLabel[i] = label;
				pauseTexts[i] = Loc.Upper(Loc.T(label));
			}
		}

		/// <summary>Session stats: the three-tile strip, or the full stat grid
		/// with the best find. Repaint-only.</summary>
		void UxPauseSession(Player p, Rect s, bool full)
		{
			if (Event.current.type != EventType.Repaint)
			{
				return;
			}
			UxDraw.Card(s, false);
			float a = UxSdSep; float ty = s.y + 10f;
			Vector2 gs = UxDraw.PixelsSize("gem", 1.25f);
			UxDraw.Pixels(s.x + a, Mathf.Round(ty + 9f - gs.y / 2f), "gem", 1.25f);
			float tx = s.x + a + gs.x + 6f;
			// The duration clock is measured before the title box, which stops at
			// its left edge, so the two never overlap.
			string durStr = Session.Duration();
			// The clock is measured only in the full grid, the one mode that draws it in the title
			// row.
			float durW = full ? Mathf.Ceil(UxFont.Width(durStr, 15, true)) + 2f : 0f;
			UxFont.Display(new Rect(tx, ty, Mathf.Max(1f, s.xMax - a - durW - 8f - tx), UxPauseSessionTitle), "THIS SESSION", 2f, UxPauseInk(UxTokens.Ivory), TextAnchor.MiddleLeft, true, 1.25f);
			if (full)
			{
				UxFont.Text(new Rect(s.xMax - a - durW, ty, durW, UxPauseSessionTitle), Loc.Raw(durStr), 15, UxTokens.Ivory, TextAnchor.MiddleRight, true);
			}
			float divY = Mathf.Round(ty + UxPauseSessionTitle + 6f);
			UxDraw.HLine(s.x + a, s.xMax - a, divY, UxTokens.Steel);
			int gdSession = p.inv.gold - Session.goldStart;
			// Gold gain gets an explicit plus; losses keep the minus from the number itself.
			string goldDelta = (gdSession >= 0 ? "+" : "") + gdSession;
			float cy = divY + 6f;
			// Floored thirds, so up to 2 units of leftover width sit at the right edge.
			float cw = Mathf.Floor((s.width - a * 2f) / 3f);
			if (!full)
			{
				for (int i = 0; i < 3; i++)
				{
					Rect cell = new Rect(s.x + a + i * cw, cy, cw, UxPauseSessionTile);
					string v = i == 0 ? durStr : i == 1 ? Session.kills.ToString() : goldDelta;
					UxPauseParts.StatTile(cell, Loc.Raw(v), UxPauseSessionShort[i], i == 2 ? UxTokens.Gold : UxTokens.Ivory, 16);
					if (i > 0) UxDraw.VLine(cell.x, cell.y + 4f, cell.yMax - 4f, UxTokens.Steel);
				}
				return;
			}
			// Values assemble into reused per-slot scratch.
			uxPauseValues[0] = Session.kills.ToString(); uxPauseValueInk[0] = UxTokens.Ivory;
			uxPauseValues[1] = "+" + Session.xp; uxPauseValueInk[1] = UxTokens.Violet300;
			uxPauseValues[2] = Session.levels > 0 ? "+" + Session.levels : "0"; uxPauseValueInk[2] = UxTokens.GoldHi;
			uxPauseValues[3] = goldDelta; uxPauseValueInk[3] = UxTokens.Gold;
			uxPauseValues[4] = Session.rares.ToString(); uxPauseValueInk[4] = UxTokens.Ivory;
			uxPauseValues[5] = Session.legendaries.ToString(); uxPauseValueInk[5] = UxTokens.Gold;
			uxPauseValues[6] = Session.deaths.ToString(); uxPauseValueInk[6] = Session.deaths > 0 ? UxTokens.Danger : UxTokens.Success;
			uxPauseValues[7] = Mathf.RoundToInt(Session.peakDps).ToString(); uxPauseValueInk[7] = UxTokens.Ivory;
			uxPauseValues[8] = p.dayStreak + " / 7"; uxPauseValueInk[8] = UxTokens.Gold;
			for (int i = 0; i < 9; i++)
			{
				int r = i / 3, c = i % 3;
				Rect cell = new Rect(s.x + a + c * cw, cy + r * UxPauseSessionTile, cw, UxPauseSessionTile);
				UxPauseParts.StatTile(cell, Loc.Raw(uxPauseValues[i]), UxPauseSessionLabels[i], uxPauseValueInk[i], 16);
				if (c > 0) UxDraw.VLine(cell.x, cell.y + 4f, cell.yMax - 4f, UxTokens.Steel);
			}
			if (Session.best != null)
			{
				// 114 matches the three tile rows reserved by UxPauseSessionHeight.
				float bestY = cy + 114f + 2f;
				UxDraw.HLine(s.x + a, s.xMax - a, bestY, UxTokens.Steel);
				// ceil: the text clips to its rect, so a floored width clipped the label.
				float lw = Mathf.Ceil(UxFont.Width(Loc.T("Best find"), 13, false)) + 2f;
				UxFont.Text(new Rect(s.x + a, bestY + 2f, lw, UxPauseSessionTitle), "Best find", 13, UxTokens.Muted);
				UxFont.Text(new Rect(s.x + a + lw + 8f, bestY + 2f, Mathf.Max(1f, s.width - a * 2f - lw - 8f), UxPauseSessionTitle), Session.best.name, 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
			}
		}

		/// <summary>Footer: outward links on desktop, the pager when there are
		/// several pages, and the sync status with distinct states for
		/// connected/attention/guest.</summary>
		void UxPauseFooter(ref UxPauseFrame f, bool guest, bool input)
		{
			Rect fr = f.Footer;
			float bx = fr.xMax;
			if (f.Desk)
			{
				// Outward links (no-ops while validating).
				for (int i = 1; i >= 0; i--)
				{
					Rect hit0 = UxDraw.Snap(new Rect(bx - 36f, Mathf.Round(fr.center.y - UxPauseSessionTitle), 36f, 36f));
					Rect hit = UxMetrics.Hit(hit0);
					UxPauseParts.GlyphButton(hit0, UxPauseLinkGlyphs[i], UxPauseParts.Ink.Ivory, UxPauseState(hit, input), 2f);
					if (input && clicked && clickButton == 0 && hit.Contains(mouse))
					{
						clicked = false;
						if (!ArtAssets.ValidationMode)
						{
							Online.OpenLink(UxPauseLinks[i]);
						}
					}
					bx = hit0.x - 8f;
				}
				bx -= 2f;
			}
			// The pager: prev / "n / total" / next, focus following the page's
			// first row.
			if (f.Pages > 1)
			{
				float arrW = 36f, arrH = UxHdAccount;
				float pagerW = 44f;
				Rect arrHit0 = UxDraw.Snap(new Rect(bx - arrW, Mathf.Round(fr.center.y - arrH / 2f), arrW, arrH));
				Rect numRect = new Rect(arrHit0.x - 4f - pagerW, fr.y, pagerW, fr.height);
				Rect leftHit0 = UxDraw.Snap(new Rect(numRect.x - 4f - arrW, Mathf.Round(fr.center.y - arrH / 2f), arrW, arrH));
				Rect leftHit = UxMetrics.Hit(leftHit0);
				Rect rightHit = UxMetrics.Hit(arrHit0);
				// Despite their names, atStart means a previous page exists and atEnd means a next
				// page exists.
				bool atStart = uxPausePage > 0, atEnd = uxPausePage < f.Pages - 1;
				UxPauseParts.GlyphButton(leftHit0, "prev", UxPauseParts.Ink.Ivory, atStart ? UxPauseState(leftHit, input) : UxDraw.State.Disabled, 1.5f);
				UxPauseParts.GlyphButton(arrHit0, "next", UxPauseParts.Ink.Ivory, atEnd ? UxPauseState(rightHit, input) : UxDraw.State.Disabled, 1.5f);
				UxFont.Text(numRect, UxPausePageLabel(uxPausePage, f.Pages), 14, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
				if (input && clicked && clickButton == 0)
				{
					int to = atStart && leftHit.Contains(mouse) ? uxPausePage - 1 :
						atEnd && rightHit.Contains(mouse) ? uxPausePage + 1 : -1;
					if (to >= 0)
					{
						clicked = false;
						uxPausePage = to; uxPausePageAt = Time.unscaledTime;
						// Focus moves to the new page's first row, capped at the last row index.
						pauseFocus = Mathf.Min(10, to * f.PerPage); uxPauseFocusSeen = pauseFocus;
						Sfx.Play("ui", 0.4f, 0.08f);
					}
				}
				bx = leftHit0.x - 10f;
			}
			Online.ProgressSyncState sync = Online.SyncState;
			string line;
			if (guest)
			{
				line = "Guest account";
			}
			else
			{
				switch (sync)
				{
					case Online.ProgressSyncState.Attention: line = "Connection needs attention."; break;
					case Online.ProgressSyncState.Reconnecting: line = "Reconnecting..."; break;
					default: line = sync == Online.ProgressSyncState.Syncing ? "Syncing..." : "Connected"; break;
				}
			}
			string footSub = !guest && sync == Online.ProgressSyncState.Reconnecting ? "Retrying automatically." : null;
			Color footColor = guest ? UxTokens.Gold : sync == Online.ProgressSyncState.Attention ? UxTokens.Danger : sync == Online.ProgressSyncState.Connected ? UxTokens.Success : UxTokens.Muted;
			UxPauseParts.Ink footInk = guest ? UxPauseParts.Ink.Gold : sync == Online.ProgressSyncState.Attention ? UxPauseParts.Ink.Danger : sync == Online.ProgressSyncState.Connected ? UxPauseParts.Ink.Success : UxPauseParts.Ink.Muted;
			Vector2 isz = UxPauseParts.PixelsSize("cloud", 1.5f);
			UxPauseParts.Pixels(fr.x, Mathf.Round(fr.center.y - isz.y / 2f), "cloud", footInk, 1.5f);
			float footX = fr.x + isz.x + 8f;
			float footW = Mathf.Max(1f, bx - footX);
			if (footSub != null && fr.height >= 32f)
			{
				UxFont.Text(new Rect(footX, Mathf.Round(fr.center.y - 16f), footW, 16f), line, 13, footColor, TextAnchor.MiddleLeft, true);
				UxFont.Text(new Rect(footX, Mathf.Round(fr.center.y), footW, 16f), footSub, 13, UxTokens.Muted);
			}
			else
			{
				UxFont.Text(new Rect(footX, fr.y, footW, fr.height), line, 13, footColor, TextAnchor.MiddleLeft, true);
			}
		}

		/// <summary>The page counter string - cached so the modal's OnGUI never
		/// formats "n / total" itself.</summary>
		static string UxPausePageLabel(int page, int pages)
		{
			if (uxPausePageLabels == null) uxPausePageLabels = new string[144];
			// Both values are clamped so key = p * 12 + t stays below 144, e.g. page 2 of 3 gives
			// 27.
			int p = Mathf.Clamp(page + 1, 0, UxPauseN), t = Mathf.Clamp(pages, 0, UxPauseN);
			int key = p * 12 + t;
			return uxPausePageLabels[key] ?? (uxPausePageLabels[key] = p + " / " + t);
		}

		/// <summary>Hover plates under the pointer, Pressed while held, Normal
		/// otherwise or without input.</summary>
		UxDraw.State UxPauseState(Rect hit, bool input)
		{
			if (!input)
			{
				return UxDraw.State.Normal;
			}
			bool over = hit.Contains(mouse);
			if (over && GameInput.UiPointerHeld)
			{
				return UxDraw.State.Pressed;
			}
			return over && !TouchControls.Active ? UxDraw.State.Hover : UxDraw.State.Normal;
		}

		/// <summary>The modal's ink carries the current GUI fade.</summary>
		static Color UxPauseInk(Color c)
		{
			c.a *= GUI.color.a;
			return c;
		}
	}
}
