/*
 * Draws overlay HUD widgets: a tracker card for a rare or treasure enemy, status-effect chips, a
 * kill-streak banner, a style-rank and combo readout, and the pause screen. Each drawing method
 * saves the GUI matrix from UxOvPush or UxOvPushScreen and puts it back in a finally block, so an
 * exception in a draw call cannot leave the scale applied. UxOvChips records its top edge and the
 * frame number, and UxOvStreak reads them in the same frame to sit above the chips, so chips must
 * be drawn first for that to take effect. DrawPauseUnified snapshots the shared ui, VW, VH, mouse,
 * matrix and colour fields that UxPauseDraw overwrites and restores them afterwards.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
namespace Jalsafen {
public partial class Hud : MonoBehaviour {
	/// <summary>
	/// Returns best unchanged and reports through treasure whether it is escaping or is a Vagrant.
	/// Touch uses a compact card that fills the given rect; otherwise a taller card is built from
	/// the rect's top-left. bd is square-rooted and rounded for the metre readout, so bd = 144
	/// shows 12m.
	/// </summary>
	Unit UxOvRare(Unit best, float bd, Rect at, bool touch, out bool treasure) {
		// A negative EscapesIn means no countdown, and a unit that is not an Enemy gets -1, so it
		// never counts as escaping.
		var e = best as Enemy; float left = e != null ? e.EscapesIn : -1f; bool escaping = left >= 0f;
		bool chief = e != null && e.rareId == RareId.Vagrant;
		// Under six seconds left, the card gets a pulsing danger frame and the countdown text
		// blinks or turns red.
		bool urgent = escaping && left < 6f;
		treasure = escaping || chief;
		var tone = treasure ? UxTokens.Gold : UxGhLegacy(Art.Hex("ffb02a"));
		var toneHi = Color.Lerp(tone, UxTokens.Ivory, 0.35f);
		float L = UxOvL;
		var mat = UxOvPushScreen();
		try {
			// Converts the screen-pixel rect into the space of the matrix just pushed by dividing
			// each component by L.
			var q = new Rect(at.x / L, at.y / L, at.width / L, at.height / L);
			string name = SafeText((best.displayName + "  ·  Lv " + best.level).T());
			// Half-duty blink at 4 Hz: Repeat(t*4, 1) < 0.5 is true for the first eighth of every
			// quarter second.
			bool blink = urgent && Mathf.Repeat(Time.unscaledTime * 4f, 1f) < 0.5f;
			string glyph = treasure ? "coin" : "gem";
			if (touch) {
				// Reserves the rect before drawing so other notices can keep clear of the tracker.
				UxOvTrackerReserve(at);
				var C = UxDraw.Snap(q);
				UxDraw.Card(C, false, 1f);
				// Alpha swings between 0 and 1 as the sine runs at 9 radians per second.
				if (urgent) UxDraw.Frame(C, UxOvA(UxTokens.Danger, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f)), UxDraw.Hair);
				const float pad = 8f, bar = 4f, titleH = 17f, sep = 1.5f;
				// Wide means two 17-pixel title rows, the 3-pixel gap, the 4-pixel bar and 10
				// spare pixels all fit, which needs a height of at least 51.
				bool wide = C.height >= titleH * 2f + 3f + bar + 10f;
				// Body height is 17+17+3+4 = 41 when wide or 24 when not, and it is centred
				// vertically in the card.
				float bodyH = titleH + (wide ? titleH : 0f) + 3f + bar;
				float bodyY = Mathf.Round(C.y + (C.height - bodyH) / 2f);
				var gs = UxDraw.PixelsSize(glyph, 1f);
				UxDraw.Pixels(C.x + pad, bodyY + titleH / 2f - gs.y / 2f, glyph, 1f);
				float nameX = C.x + pad + gs.x + 6f;
				// The number is whole seconds while escaping and metres otherwise; 5.2 seconds
				// left rounds up to 6s.
				int n = escaping ? Mathf.CeilToInt(left) : Mathf.RoundToInt(Mathf.Sqrt(bd));
				string tag = treasure ? "GOBLIN" : "RARE", dist = n + (escaping ? "s" : "m");
				float tagW = UxFont.DisplayWidth(tag, sep) + 2f, distW = Mathf.Ceil(UxFont.Width(dist, 13, true)) + 2f;
				UxFont.Display(new Rect(nameX, bodyY + titleH / 2f - UxFont.DisplayHeight(sep) / 2f,
					tagW, UxFont.DisplayHeight(sep)), tag, sep, Color.Lerp(tone, UxTokens.Ivory, 0.3f), TextAnchor.MiddleLeft, true, 1.25f);
				UxFont.Text(new Rect(C.xMax - pad - distW, bodyY, distW, titleH),
					Loc.Raw(dist), 13,
					blink || urgent ? UxTokens.DangerHi : UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
				// With a wide card the name gets its own second row under the tag; otherwise it is
				// squeezed between the tag and the distance on the title row.
				if (wide) UxFont.Text(new Rect(nameX, bodyY + titleH, C.xMax - pad - nameX, titleH),
					Loc.Raw(name), 13, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
				else UxFont.Text(UnityEngine.Rect.MinMaxRect(nameX + tagW + 6f, bodyY, C.xMax - pad - distW - 6f, bodyY + titleH),
					Loc.Raw(name), 13, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
				// The HP meter sits on the last 4 pixels of the centred body.
				UxOverlayParts.Meter(new Rect(C.x + pad, bodyY + bodyH - bar, C.width - pad * 2f, bar),
					best.HpFrac, tone, toneHi, -1f, tone, UxTokens.Steel);
				return best;
			}
			// Full layout: the card height is the sum of the padding, title, name, bar and, while
			// escaping, the extra countdown section.
			float pad2 = 10f, border = 2f, titleH2 = UxOvTitleH(border), nameH = 18f, gap = 6f, barH = 6f;
			// The escape countdown row and its meter need MobileTrackDivider plus a gap of extra
			// height.
			float trackClass = escaping ? MobileTrackDivider + gap : 0f;
			var C2 = UxDraw.Snap(new Rect(q.x, q.y, q.width, pad2 + titleH2 + 4f + nameH + 6f + barH + trackClass + pad2));
			UxDraw.Card(C2);
			if (urgent) UxDraw.Frame(C2, UxOvA(UxTokens.Danger, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f)), UxDraw.Hair * 2f);
			var gs2 = UxDraw.PixelsSize(glyph, 1.25f);
			float tY = C2.y + pad2;
			UxDraw.Pixels(C2.x + pad2, tY + UxFont.DisplayAccent(border) + UxFont.DisplayHeight(border) / 2f - gs2.y / 2f, glyph, 1.25f);
			float tX = C2.x + pad2 + gs2.x + 8f;
			// The full card always shows metres, even while escaping, because the countdown has
			// its own row below.
			int n2 = Mathf.RoundToInt(Mathf.Sqrt(bd));
			string dist2 = n2 + "m";
			float distW2 = Mathf.Ceil(UxFont.Width(dist2, 15, true)) + 2f;
			UxFont.Text(new Rect(C2.xMax - pad2 - distW2, tY, distW2, titleH2), Loc.Raw(dist2), 15, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
			// Heading chosen by state: an escaping target outranks a Vagrant, which outranks a
			// plain rare.
			string h = escaping ? "TREASURE CHASE" : chief ? "TREASURE HUNT" : "RARE HUNT";
			UxFont.Display(new UnityEngine.Rect(tX, tY + UxFont.DisplayAccent(border), C2.xMax - pad2 - distW2 - 8f - tX, UxFont.DisplayHeight(border)),
				h, border, UnityEngine.Color.Lerp(tone, UxTokens.Ivory, 0.3f), TextAnchor.MiddleLeft, true, 1.5f);
			float nY = tY + titleH2 + 4f;
			UxFont.Text(new Rect(C2.x + pad2, nY, C2.width - pad2 * 2f, nameH), Loc.Raw(name), 14, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
			var barR = new Rect(C2.x + pad2, nY + nameH + 6f, C2.width - pad2 * 2f, barH);
			UxOverlayParts.Meter(barR, best.HpFrac, tone, toneHi, -1f, tone, UxTokens.Steel);
			// Tick marks at 25, 50 and 75 percent of the HP bar.
			for (int ki = 1; ki < 4; ki++) UxDraw.Fill(new Rect(Mathf.Round(barR.x + barR.width * ki / 4f), barR.y, UxDraw.Hair, barR.height), UxOvA(UxTokens.Navy900, .6f));
			if (escaping) {
				float escY = barR.yMax + gap;
				var escL = new Rect(C2.x + pad2, escY, C2.width - pad2 * 2f, 16f);
				UxFont.Text(escL, "ESCAPES IN " + Mathf.CeilToInt(left) + "S", 13, blink ? UxTokens.DangerHi : UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
				// The countdown meter fills by left / 24, so 12 seconds left shows half full.
				UxOverlayParts.Meter(new Rect(C2.x + pad2, escY + 20f, C2.width - pad2 * 2f, barH), left / 24f,
					urgent ? UxTokens.Danger : UxTokens.Gold, urgent ? UxTokens.DangerHi : UxTokens.GoldHi, -1f, UxTokens.Gold, UxTokens.Steel);
			}
			// Both branches return the same unit they were given.
			return best;
		} finally { UnityEngine.GUI.matrix = mat; }
	}
	/// <summary>
	/// Only records rects during Repaint, so the Layout and input passes of the same frame add no
	/// duplicates. Once mobileNoticeRects19 holds 8, nothing is added to either list;
	/// noticeReserved10 stops growing at 32.
	/// </summary>
	void UxOvTrackerReserve(Rect at) {
		if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint || mobileNoticeRects19.Count >= 8) return;
		mobileNoticeRects19.Add(at);
		if (noticeReserved10.Count < 32) noticeReserved10.Add(at);
	}
	/// <summary>
	/// Lays out the chips in one centred row, draws each with a draining perimeter, and shows a
	/// tooltip for the chip under the mouse after the matrix is restored.
	/// </summary>
	void UxOvChips(Player p, float cx, float y) {
		Chip hovered = default(Chip); bool any = false; float hx = 0f, hy = 0f;
		var mat = UxOvPush();
		try {
			// Tiles are 22 pixels on touch and 30 elsewhere; desc is the height of the timer row
			// under each tile, which touch does not use.
			float L = UxOvK, S = TouchControls.Active ? 22f : 30f, gap = 6f, desc = TouchControls.Active ? 0f : 15f;
			// Aligns the bottom of the chip block to (y + 42) * L, leaving room for the 2-pixel
			// gap and timer row on desktop.
			float bh = UxDraw.Hair, py = Mathf.Round((y + 42f) * L - (S + (TouchControls.Active ? 0f : 2f + desc)));
			// Per-chip width: on phone the remaining seconds sit in a slot beside the
			// tile; everywhere else the chip is the bare timer-over-icon stack.
			float total = -gap;
			// Starting at -gap means n chips add only n - 1 gaps; three desktop chips give 3*30 +
			// 2*6 = 102.
			foreach (var ch in chips) total += UxOvChipWidth(ch, S, TouchControls.Active) + gap;
			float px = Mathf.Round(cx * L - total / 2f), gx = px;
			// Scales the mouse into the same space as the cells so Contains works.
			var m = mouse * L;
			foreach (var ch in chips) {
				// The peak is the largest remaining time seen for a key and is the perimeter's
				// denominator. It is replaced when t rises more than 0.05 above it, as on a
				// refresh; a 10-second chip at 4 seconds draws at 0.4.
				float pk; if (!chipPeak.TryGetValue(ch.key, out pk) || ch.t > pk + 0.05f) pk = ch.t;
				chipPeak[ch.key] = pk;
				float innerW = UxOvChipWidth(ch, S, TouchControls.Active);
				var cell = UxDraw.Snap(new Rect(gx, py, innerW, S)); var r = new Rect(cell.x, cell.y, S, S);
				// Chips under three seconds flash.
				bool flash = ch.t < 3f && Mathf.Repeat(Time.unscaledTime * 4f, 1f) < .35f;
				var gc = UxGhLegacy(ch.c);
				UxOverlayParts.Strip(cell, ch.bad ? UxTokens.Danger : UxTokens.Steel);
				UxDraw.Fill(new Rect(r.x + bh * 2f, r.y + bh * 2f, r.width - bh * 4f, r.height - bh * 4f), UxOvA(gc, flash ? 0.08f : 0.2f));
				UxDeskHudParts.Perimeter(cell, pk > 0f ? ch.t / pk : 0f, gc, bh * 2f);
				// Burn, wet and root while frozen use element textures; every other chip falls
				// back to its text glyph.
				var glyphTex = ch.key == "burn" ? Icons.ElementIcon(Element.Fire) : ch.key == "wet" ? Icons.ElementIcon(Element.Water) : ch.key == "root" && p.frozen ? Icons.ElementIcon(Element.Frost) : null;
				// The texture is drawn only on Repaint, in white with alpha halved while flashing,
				// and the previous GUI colour is put back.
				if (glyphTex) { if (Event.current.type == UnityEngine.EventType.Repaint) { var o = UnityEngine.GUI.color; UnityEngine.GUI.color = new UnityEngine.Color(1f,1f,1f,o.a*(flash?.5f:1f)); UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(r.x+4,r.y+4,r.width-8,r.height-8), glyphTex); UnityEngine.GUI.color = o; } }
				else UxFont.Display(r, ch.glyph, TouchControls.Active ? 1.5f : 2f, flash ? UxOvA(gc, .5f) : gc, TextAnchor.MiddleCenter, true, 1.25f);
				string left = Loc.Raw(Mathf.CeilToInt(ch.t).ToString());
				if (TouchControls.Active) UxFont.Text(new UnityEngine.Rect(r.xMax, cell.y, cell.xMax - r.xMax - 4f, cell.height), left, 13, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
				else UxFont.Text(new UnityEngine.Rect(cell.x - gap / 2f, cell.yMax + 2f, S + gap, desc), left, 13, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
				// When chips overlap the mouse, the last one wins. Its position is divided by L so
				// the tooltip can use the unscaled space.
				if (cell.Contains(m)) { hovered = ch; any = true; hx = cell.x / L; hy = py / L; }
				gx += innerW + gap;
			}
			// Shared with UxOvStreak, which trusts it only when the frame number matches.
			uxOvChipsTop = py / L;
			uxOvChipsFrame = Time.frameCount;
		}
		finally { UnityEngine.GUI.matrix = mat; }
		// Runs after the finally has restored the matrix, which is why hx and hy were converted
		// out of the scaled space.
		if (any) Tooltip(new Vector2(hx, hy - 6f), hovered.name + "  ·  " +
			Mathf.CeilToInt(hovered.t) + "s\n" + hovered.desc, hovered.c, true);
	}
	// On a touch phone each chip grows its remaining-seconds slot to the right so
	// nobody has to read the number at the corner of a small glyph.
	static float UxOvChipWidth(Chip ch, float S, bool phone) {
		// Off touch, a chip is exactly the square tile.
		if (!phone) return S;
		// On touch, the seconds text width plus 8 pixels is added; S = 22 and a 14-pixel number
		// give 44.
		return S + Mathf.Ceil(UxFont.Width(Mathf.CeilToInt(ch.t).ToString(), 13, true)) + 8f;
	}
	/// <summary>
	/// Draws a flame, the streak count and the bonus line in one card, with a bar that drains from
	/// the last kill.
	/// </summary>
	void UxOvStreak(Player p, float cx, float y) {
		// Colour tiers begin at 10, 25 and 50 kills.
		var col = UxGhLegacy(p.streak >= 50 ? Art.Hex("ff4a8a") : p.streak >= 25 ? Art.Hex("ffb02a") : p.streak >= 10 ? Art.Hex("ffd34a") : Art.Hex("ffe8b0"));
		// The bonus is 2 percent per kill, capped at 25 kills: a streak of 7 gives 14 and a streak
		// of 30 gives 50.
		int bonus = Mathf.Min(p.streak, 25) * 2;
		string txt = "STREAK x" + p.streak, sub = "+" + bonus + "% XP & GOLD";
		var mat = UxOvPush();
		try {
			float L = UxOvK;
			bool phone = TouchControls.Active;
			// streakPop enlarges the count text by up to 30 percent when it reaches 1.
			float fs = phone ? 1.5f : 2.5f, fsP = fs * (1f + streakPop * 0.3f), rowH = phone ? 24f : 32f;
			float side = phone ? 0f : 15f;
			float topL = (y + 44f) * L;
			// When chips were drawn this frame, the banner is lifted to sit 6 pixels above their
			// top.
			if (uxOvChipsFrame == Time.frameCount) topL = Mathf.Min(topL, uxOvChipsTop * L - 6f);
			float tw = Mathf.Ceil(UxFont.DisplayWidth(txt, fs));
			float sub0 = phone ? Mathf.Ceil(UxFont.Width(sub.T(), 13, true)) + 2f : 0f;
			// Width is capped at the overlay width minus 32 so long streaks stay on screen.
			float boxW = Mathf.Min(tw + 46f + (phone ? sub0 + 10f : 0f), UxOvW - 32f);
			float px = Mathf.Round(cx * L - boxW / 2f), py = Mathf.Round(topL - side - (phone ? 0f : 2f) - rowH);
			var box = UxDraw.Snap(new UnityEngine.Rect(px, py, boxW, rowH));
			UxDraw.Card(box, false, 1f);
			// Pixel size fits the flame to the row: a desktop row gives (32 - 8) / 9 ≈ 2.67 before
			// Texel.
			float ps = UxDraw.Texel((rowH - 8f) / 9f);
			// Flame frame toggles every eighth of a second.
			bool flick = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 8f, 2f)) > 0f;
			UxOverlayParts.Flame(box.x + 9f, box.y + (box.height - ps * 10f) / 2f, ps, col, flick);
			float tx = box.x + (phone ? 30f : 30f);
			UxFont.Display(new UnityEngine.Rect(tx, box.y, phone ? tw + 2f : box.xMax - 8f - tx, box.height), txt, fsP, col, TextAnchor.MiddleLeft, true, 1.25f);
			// Drains over 3.5 seconds of scaled time since the last kill, and flashes ivory below
			// 30 percent.
			float life = Mathf.Clamp01(1f - (Time.time - p.lastKillT) / 3.5f);
			float bh = UxDraw.Hair;
			UxDraw.Fill(new UnityEngine.Rect(box.x + bh * 2f, box.yMax - bh * 3f, (box.width - bh * 4f) * life, bh * 2f),
				(life < .3f && Mathf.Repeat(Time.unscaledTime * 6f, 1f) < .5f) ? UxTokens.Ivory : col);
			// On touch the bonus sits inline right of the count; on desktop it goes in a centred
			// row under the card, widened 60 pixels each side.
			if (phone) UxFont.Text(UnityEngine.Rect.MinMaxRect(tx + tw + 10f, box.y, box.xMax - 8f, box.yMax),
				sub, 13, col, TextAnchor.MiddleLeft, true, 13);
			else UxFont.Text(new Rect(box.x - 60f, box.yMax + 2f, box.width + 120f, side), sub, 13, col, TextAnchor.MiddleCenter, true, 13);
		} finally { UnityEngine.GUI.matrix = mat; }
	}

	/// <summary>
	/// Draws the rank badge with its progress meter, the hit counter with its combo clock, and up
	/// to four recent combo tags, stacked downward from 40 above y.
	/// </summary>
	void UxOvStyle(Player p, float x, float y) {
		float now = Time.unscaledTime;
		// The combo-end banner is drawn before the early return, so it still shows after
		// everything else has gone.
		UxOvComboEnd();
		int tier = p.StyleRank;
		bool have = Player.ComboTags.Count > 0 && now - Player.ComboTags[Player.ComboTags.Count - 1].t < 2.6f;
		// Nothing to show; resetting lastHitsShown makes the next counter start with a punch.
		if (tier == 0 && p.comboHits < 3 && !have) { lastHitsShown = 0; return; }
		var col = UxGhLegacy(RankColor(tier));
		var mat = UxOvPush();
		try {
			float L = UxOvK;
			float px = x * L, py = (y - 40f) * L;
			if (tier > 0) {
				float pop = Mathf.Max(0, p.rankPop);
				// Rank 5 shakes the badge text by up to 2 pixels.
				float sh = tier == 5 ? Mathf.Round(Mathf.Sin(now * 40f) * 2f) : 0f;
				var box = UxDraw.Snap(new Rect(px - 6f, py - 6f, 84f, 84f));
				UxDraw.Card(box, false, 1.25f);
				UxDraw.Fill(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, box.height - 4f), UxOvA(col, 0.14f));
				UxDraw.Frame(new Rect(box.x + 3f, box.y + 3f, box.width - 6f, box.height - 6f), UxOvA(col, 0.5f + pop * 0.5f), UxDraw.Hair * 2f);
				UxFont.Display(new Rect(box.x + sh, box.y, box.width, box.height),
					Player.RankNames[tier], 9f + Mathf.Round(pop * 4f), col, TextAnchor.MiddleCenter, true, 4f);
				UxFont.Display(new Rect(px + 92f, py + 6f, 240f, UxFont.DisplayHeight(2.5f)),
					RankWords[tier], 2.5f, col, TextAnchor.MiddleLeft, true, 1.5f);
				// Damage bonus is 3 percent per tier.
				UxFont.Text(new Rect(px + 92f, py + 26f, 240f, 20f), "+" + (tier * 3) + "% DMG",
					15, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
				// Span of this rank's own thresholds.
				float lo = tier == 5 ? 75 : tier == 4 ? 50 : tier == 3 ? 30 : tier == 2 ? 15 : 5f;
				// The meter reads progress within the rank's span; tier 3 with style 40 gives
				// InverseLerp(30, 50, 40) = 0.5.
				float hi = tier == 5 ? 100f : tier == 4 ? 75 : tier == 3 ? 50 : tier == 2 ? 30 : 15;
				UxOverlayParts.Meter(new Rect(px + 92f, py + 50f, 150f, 6f), Mathf.InverseLerp(lo, hi, p.style), col, Color.Lerp(col, UxTokens.Ivory, 0.35f), -1f, col, UxTokens.Steel);
			}
			// Moves down 90 pixels even when no badge was drawn.
			py += 90f;
			// Hit count: only when the player is actually combo-ing.
			if (p.comboHits >= 3) {
				float now2 = Time.unscaledTime;
				// A changed count restarts the punch, which decays at 6 per second, about a sixth
				// of a second, and lifts the text size from 5 up to 7.
				if (p.comboHits != lastHitsShown) { hitPunchT = 1f; lastHitsShown = p.comboHits; }
				hitPunchT = Mathf.Max(0f, hitPunchT - GuiDt * 6f);
				int hits = p.comboHits;
				// Telegraph the threshold instead of letting the counter tick silently past it.
				var hc = UxGhLegacy(hits >= 50 ? Art.Hex("ff6ad8") : hits >= 25 ? Art.Hex("ff9a3a") : hits >= 10 ? Art.Hex("ffd34a") : Color.white);
				float hsz = 5f + Mathf.Round(hitPunchT * 2f);
				string ht = hits.ToString();
				float hw = UxFont.DisplayWidth(ht, hsz);
				UxFont.Display(new Rect(px, py, hw + 2f, UxFont.DisplayHeight(hsz)),
					ht, hsz, hc, TextAnchor.MiddleLeft, true, 3f);
				UxFont.Display(new Rect(px + hw + 10f, py + 4f, 160f, UxFont.DisplayHeight(2.5f)),
					"HITS", 2.5f, hc, TextAnchor.MiddleLeft, true, 1.5f);
				UxFont.Text(new Rect(px + hw + 10f, py + 22f, 220f, 18f),
					UxFormat.Int(Mathf.RoundToInt(p.comboDmg)) + " DMG", 14, UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
				var clock = new Rect(px, py + 44f, 200f, 6f);
				float tf = p.ComboTimeFrac;
				// The clock flashes danger below 30 percent of its time.
				var cc = tf < 0.3f && Mathf.Repeat(now2 * 8f, 1f) < 0.5f ? UxTokens.Danger : hc;
				UxOverlayParts.Meter(clock, tf, cc, UnityEngine.Color.Lerp(cc, UxTokens.Ivory, 0.35f), -1f, cc, UxTokens.Steel);
				py += 60f;
			}
			int shown = 0;
			// Newest tags first, at most four, skipping any older than 2.6 seconds.
			for (int i = Player.ComboTags.Count - 1; i >= 0 && shown < 4; i--) {
				var t = Player.ComboTags[i]; float age = now - t.t;
				if (age > 2.6f) continue;
				// Each tag slides in from 40 pixels right over 0.15 seconds and fades out over its
				// last half second.
				float enter = Mathf.Clamp01(age / .15f), wash = Mathf.Clamp01((2.6f - age) / .5f);
				float sx = (1f - enter) * 40f; var rc = UxGhLegacy(new Color(t.color.r, t.color.g, t.color.b, 1f)); rc.a = wash;
				float ry = py + shown * 24f;
				UxDraw.Fill(new Rect(px + sx, ry, 4f, 18f), rc);
				var rl = new Rect(px + 12f + sx, ry - 1f, 280f, 20f);
				UxChatParts.Outlined(rl, UxChatParts.Fit(("+ " + t.text).T(), rl.width, 15, true), 15, rc, UxTokens.Navy900, TextAnchor.MiddleLeft);
				shown++;
			}
		}
		finally { UnityEngine.GUI.matrix = mat; }
	}
	/// <summary>
	/// Shows ComboEndText for 3.2 seconds after ComboEndAt. It fades in over 0.15 seconds and out
	/// over the last 0.6, dropping 20 pixels into place at 150 over 0.2 seconds; GUI.color is
	/// restored along with the matrix.
	/// </summary>
	void UxOvComboEnd() {
		float age = Time.unscaledTime - Player.ComboEndAt;
		if (age > 3.2f || Player.ComboEndText == null) return;
		float wash = Mathf.Clamp01(age / .15f) * Mathf.Clamp01((3.2f - age) / .6f);
		var mat = UxOvPush(); var cOld = UnityEngine.GUI.color;
		try {
			float L = UxOvK, w = UxOvW; float ts = 2.5f;
			float cw = Mathf.Min(UxFont.DisplayWidth(Player.ComboEndText, ts) + 40f, w - 32f);
			var em = UxDraw.Snap(new Rect(Mathf.Round(w / 2f - cw / 2f), (150f - (1f - Mathf.Clamp01(age / .2f)) * 20f) * L, cw, 40f));
			UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, cOld.a * wash);
			UxDraw.Card(em);
			UxFont.Display(new UnityEngine.Rect(em.x + 12f, em.y, em.width - 24f, em.height),
				Player.ComboEndText, ts, UxOvA(Color.Lerp(UxTokens.Gold, UxTokens.Ivory, 0.3f), wash), TextAnchor.MiddleCenter, true, 1.5f);
		} finally { UnityEngine.GUI.matrix = mat; UnityEngine.GUI.color = cOld; }
	}
	/// <summary>
	/// UxPauseDraw rewrites ui, VW, VH, mouse, matrix and colour, so they are captured first and
	/// restored even if it throws.
	/// </summary>
	void DrawPauseUnified(Player p) {
		float prevUi = ui, prevVH = VH, prevVW = VW; Vector2 prevMouse = mouse;
		var prevMat = UnityEngine.GUI.matrix; var prevColor = UnityEngine.GUI.color;
		try { UxPauseDraw(p); }
		finally { UnityEngine.GUI.matrix = prevMat; ui = prevUi; VH = prevVH; VW = prevVW; mouse = prevMouse; UnityEngine.GUI.color = prevColor; }
	}
	bool UxPauseRouted {
		// Routed only outside validation mode, with the live flag above 0.5, and on touch only in
		// landscape.
		get { return !ArtAssets.ValidationMode && LiveConfig.F("ux.pause", 0f, 0f, 1f) > .5f && (!TouchControls.Active || Screen.width >= Screen.height); }
	}
	/// <summary>
	/// Builds the pause frame at its own scale, then draws the backdrop, panel, hero, rows, session
	/// and footer and handles close clicks.
	/// </summary>
	void UxPauseDraw(Player p) {
		bool phone = TouchControls.Active, guest = !Online.SignedIn;
		float ppp = PauseDisplayMetrics.PixelRatio;
		// Phones and layouts narrower than 700 logical pixels keep a boost of 1; otherwise height
		// / 1000 is clamped to 0.9–1.25, so 1080 gives 1.08.
		Rect safePx = UxMetrics.SafePixels; float densityBoost = phone || safePx.width / ppp < 700f ? 1f : Mathf.Clamp(safePx.height / ppp / 1000f, .9f, 1.25f);
		float L = ppp * densityBoost, W = Screen.width / L, H = Screen.height / L;
		ui = L; VW = W; VH = H; pauseScale = L;
		pauseSafe = new Rect(0, 0, Screen.width, Screen.height);
		UnityEngine.GUI.matrix = Matrix4x4.Scale(new Vector3(L, L, 1f));
		// A forced pointer is in screen coordinates with a bottom-left origin, so y is flipped and
		// both axes are scaled.
		mouse = forcedScreen.HasValue ? new Vector2(forcedScreen.Value.x / L, (Screen.height - forcedScreen.Value.y) / L) : Event.current.mousePosition;
		// Blocks the whole screen; when the menu is not interactive, pending clicks are dropped.
		Block(new Rect(0, 0, W, H)); UxMarkOwnClose(); bool menu = PauseMenuInteractive; if (!menu) clicked = false;
		Session.Ensure(p);
		// Cubic ease-out: a phase of 0.5 opens to 0.875.
		float open = 1f - Mathf.Pow(1f - pausePhase, 3f);
		float fade = Mathf.SmoothStep(0f, 1f, pausePhase); bool reduced = PauseReducedMotion || UxMotion.Reduced;
		UxPauseFrame f = UxPauseLayout(L, W, H, phone);
		// A new pause instance jumps straight to the focused item's page; the -9 timestamp keeps
		// it from animating.
		if (pauseBorn != uxPauseBornSeen) { uxPauseBornSeen = pauseBorn; uxPauseFocusSeen = pauseFocus; uxPausePageAt = -9f; uxPausePage = Mathf.Clamp(pauseFocus / f.PerPage, 0, f.Pages - 1); }
		if (pauseFocus != uxPauseFocusSeen) {
			uxPauseFocusSeen = pauseFocus; int page = Mathf.Clamp(pauseFocus / f.PerPage, 0, f.Pages - 1);
			// A focus move stamps a time only when it crosses to another page.
			if (page != uxPausePage) { uxPausePage = page; uxPausePageAt = Time.unscaledTime; }
		}
		// Clamped again in case the page count shrank since the last frame.
		uxPausePage = Mathf.Clamp(uxPausePage, 0, f.Pages - 1);
		// While opening, the panel slides in from the left, offset by its right edge plus 20.
		float dx = reduced ? 0f : -(1f - open) * (f.Panel.xMax + 20f);
		if (dx != 0f) UxPauseShift(ref f, dx);
		pauseRect = f.Panel; pauseHeroRect = f.Hero; pausePortraitRect = f.Portrait; pauseViewport = f.Rows; pauseFooter = f.Footer;
		pauseScrollMax = 0f; pauseScroll = Vector2.zero;
		UnityEngine.GUI.color = new Color(1, 1, 1, fade);
		var atmo = UxTokens.Navy900; atmo.a = .025f;
		// Six overlapping fills, each 70 pixels wider, build a soft shade that darkens toward the
		// panel.
		for (int i = 0; i < 6; i++) UxDraw.Fill(new Rect(0, 0, Mathf.Min(W, f.Panel.xMax + 36f + i * 70), H), atmo);
		UxPauseParts.Column(f.Panel, f.Desk ? 1.25f : 1f);
		if (!f.Merged) UxPauseTopBar(ref f);
		UxPauseHero(p, ref f);
		var close = UxPauseState(f.CloseHit, menu);
		UxPauseParts.GlyphButton(f.Close, "close", UxPauseParts.Ink.Ivory, close, f.Desk ? 1.5f : 1.25f);
		// A left click on the close button queues 0 and consumes the click.
		if (menu && clicked && clickButton == 0 && f.CloseHit.Contains(mouse)) { clicked = false; PauseQueue(0); }
		HandlePauseScroll(menu); UxPauseRows(p, ref f, guest, menu, fade, reduced);
		// Resets the fade colour after the rows.
		UnityEngine.GUI.color = new Color(1, 1, 1, fade);
		if (f.SessionMode > 0) UxPauseSession(p, f.Session, f.SessionMode == 2);
		UxPauseFooter(ref f, guest, menu);
		HandlePausePointerRelease(menu); HandlePauseGuiKeys(menu);
		// A left click outside the panel closes it; a click inside is consumed so nothing beneath
		// receives it.
		if (menu && clicked && clickButton == 0 && !pauseRect.Contains(mouse)) { clicked = false; PauseQueue(0); }
		if (clicked && clickButton == 0 && pauseRect.Contains(mouse)) clicked = false;
	}
}
}
