/*
 * Draws the HUD's transient toast cards and the rift and rare-target tracker cards, all built as
 * parchment cards through Layout16, CardBack16 and CardFront16. Toast drawers measure the title
 * and body, clamp the card to a width from TopLaneWidth16, and animate fade, slide and text reveal
 * from the toast age t. Each card is placed by mapping a virtual y through GUI.matrix, then drawn
 * under an identity matrix and white colour that are restored in a finally block. DrawTrackers16
 * gates the trackers, stacks the rift card above the rare card, and adds an edge arrow for the
 * tracked target.
 */
using UnityEngine;

namespace Jalsafen {
public partial class Hud {
		
		/// <summary>
		/// Returns the vertical space used in the caller's unscaled units, or 0 outside the toast's
		/// life so the caller stacks nothing. Touch mode is delegated to the compact layout before
		/// any measuring.
		/// </summary>
		float DrawToast16(float y, float t, string title, string sub, Color accent, Color subColor, MapId? region, int side, string glyph) {
			if (t < 0f || t > ToastLife) return 0f;
			if (TouchControls.Active) return DrawToastCompact20(y, t, title, sub, accent, subColor, region, side, glyph);
			bool touch = TouchControls.Active;
			float ui = touch ? NoticeDensity19 : Mathf.Max(1f, this.ui);
			// Fades in over the first 0.08 s and out over the last 0.45 s; at t = 0.04, alpha is
			// 0.5.
			float alpha = Mathf.Min(Mathf.Clamp01(t / 0.08f), Mathf.Clamp01((ToastLife - t) / 0.45f));
			int K = EmblemK16(ui, touch);
			float pad = Margin16(ui), icon = EmblemSize19(ui, K);
			// A region wins over a glyph: when region is set, rid holds it and emblem stays null,
			// so only one emblem source reaches Layout16.
			int rid = region == null ? -1 : (int)region.Value;
			string emblem = rid >= 0 ? null : glyph;
			bool avatar = emblem != null || rid >= 0;
			GUIStyle sBody  = Style16(touch ? Mathf.Max(12, Mathf.RoundToInt(12f * ui)) : Mathf.RoundToInt(UxDeskReadPx * ui));
			GUIStyle sTitle = Style16(touch ? Mathf.Max(13, Mathf.RoundToInt(14f * ui)) : Mathf.RoundToInt(17f * ui), true);
			string body = string.IsNullOrEmpty(sub) ? "" : ChatText09.Clean(SafeText(Loc.T(sub)), 240);
			Rect safe = SafeFrame.Frame;
			float lane = TopLaneWidth16(ui);
			float max = Mathf.Min((touch ? 280 : 480) * ui, side == 0 ? lane : lane / 2f - 6f * ui);
			// Text starts past the emblem, snapped to the K grid. With icon 32, pad 8, K 4 and ui
			// 1: ceil(48/4) = 12, plus 5 gives 17, times 4 is 68, plus 6 gives 74. Without an
			// emblem it is a plain 14*ui indent.
			float textX = avatar ? (Mathf.Ceil((icon + 2f * pad) / K) + 5f) * K + Mathf.Round(6f * ui) : Mathf.Round(14f * ui);
			// TitlePx16 picks a pixel-font size that fits the space left beside the emblem; when
			// it returns 0, the title falls back to the GUIStyle path below.
			int TpxN = touch ? 0 : TitlePx16(title, Mathf.CeilToInt(16f * ui / 7f), Mathf.CeilToInt(13f * ui / 7f),
				max - textX - 2f * pad);
			float titleW = TpxN > 0 ? PixelFont.Width(title, TpxN) : sTitle.CalcSize(new GUIContent(Loc.T(title))).x;
			float bodyW = body.Length > 0 ? sBody.CalcSize(new GUIContent(body)).x : 0f;
			// The card hugs its widest line but is never narrower than min(220*ui, max) nor wider
			// than max.
			float width = Mathf.Clamp(textX + Mathf.Max(titleW, bodyW) + 2f * pad, Mathf.Min(220f * ui, max), max);
			// The body wraps to at most two lines on desktop or one on touch, inside the width
			// left after the text indent and padding.
			ChatText09.Layout bodyWrap = bodyW > 0 ? ChatText09.Wrap(body, sBody, width - textX - 2f * pad, touch ? 1 : 2)
				: null;
			float titleH = TpxN > 0 ? 9 * TpxN : LineHeight16(sTitle);
			float bodyH = bodyWrap != null ? Mathf.Round(4f * ui) + bodyWrap.lines.Length * LineHeight16(sBody) : 0f;
			// The height covers the emblem or the text stack, whichever is taller, rounded up to a
			// multiple of K. For example, 18 + 0 + 16 + 8 = 42 with K 4 becomes 44.
			float cardH = Mathf.Ceil(Mathf.Max(avatar ? icon + 2f * pad : 0f,
				titleH + bodyH + 2f * pad + 2 * K) / K) * K;
			// Converts y into screen space now, because drawing happens later under an identity
			// matrix.
			Vector3 origin = GUI.matrix.MultiplyPoint3x4(new Vector3(0f, y, 0f));
			float cx = safe.x + safe.width / 2f;
			// A negative side puts the card left of centre with a 6*ui gap, a positive side puts
			// it right of centre, and zero centres it.
			float wx = side < 0 ? cx - 6f * ui - width : side > 0 ? cx + 6f * ui : cx - width / 2f;
			// The card starts 10*ui above its place and eases down over the first 0.3 s.
			float slide = Mathf.Round((1f - Ease16(t / 0.3f)) * -10f * ui);
			Rect r = new Rect(Mathf.Round(wx), Mathf.Round(origin.y + slide), Mathf.Round(width), cardH);
			// GUI.matrix and GUI.color are changed for drawing, so they are saved here and
			// restored in finally even if drawing throws.
			Matrix4x4 saved = GUI.matrix;
			Color savedColor = GUI.color;
			try {
				GUI.matrix = Matrix4x4.identity;
				GUI.color = Color.white;
				Card16 c = Layout16(r, emblem, rid,
					accent, emblem != null ? 1 : 0, t, alpha, ui, K);
				c.reveal = Ease16(t / 0.26f);
				CardBack16(c);
				// The text appears after the card: p is 0 until t = 0.08 and reaches full alpha at
				// t = 0.30.
				float p = alpha * Mathf.Clamp01((t - 0.08f) / 0.22f);
				// The text also slides in from 8*ui to the right, starting at t = 0.05.
				float tx = c.textX + Mathf.Round((1f - Ease16((t - 0.05f) / 0.3f)) * 8f * ui);
				float rw = c.r.xMax - c.textX - 2f * pad;
				// Centres the title and body stack vertically inside the card.
				float yy  = Mathf.Round(c.r.y + (c.r.height - titleH - bodyH) / 2f);
				Color tc = Color.Lerp(accent, Color.white, 0.5f);
				if (TpxN > 0) Pixel16(tx, yy, title, TpxN, A16(tc, p));
				else Label16(new Rect(tx, yy, rw, titleH), ChatText09.FitLine(Loc.T(title), sTitle, rw), sTitle, A16(tc, p));
				if (bodyWrap != null) {
					float by = yy + titleH + Mathf.Round(4f * ui);
					foreach (string l in bodyWrap.lines) {
						Label16(new Rect(tx, by, rw, LineHeight16(sBody)), l, sBody, A16(subColor, p));
						by += LineHeight16(sBody);
					}
				}
				CardFront16(c, 0f);
			} finally { GUI.matrix = saved; GUI.color = savedColor; }
			// Adds a 6*ui gap and divides by this.ui (floored at 0.001) so the caller's y advance
			// is in its own scaled space.
			return (cardH + 6f * ui) / Mathf.Max(0.001f, this.ui);
		}

		// The touch information notice should not reserve a tiny title and then wrap the
		// same words into a second block.  This keeps one clear heading with a quiet
		// body underneath.
		float DrawToastCompact20(float y, float t, string title, string sub, Color accent, Color subColor, MapId? region,
			int side, string glyph) {
			// Passes title and sub by ref, so they may be replaced before localisation.
			CompactEventCopy20(glyph, ref title, ref sub);
			title = NoticeLiteral20(Loc.T(title)); sub = NoticeLiteral20(SafeText(Loc.T(sub ?? "")));
			float ui = NoticeDensity19;
			float pad = Margin16(ui); int K = EmblemK16(ui, true), titlePx = NoticeTitlePx20(ui);
			GUIStyle sBody = Style16(Mathf.Max(12, Mathf.RoundToInt(12f * ui)));
			bool fixedKit = UxNoticeKit;
			int bodyPx = fixedKit ? UxNoticeBodySize(ui) : 0;
			Rect safe = SafeFrame.Frame;
			// The rail reserves emblem room when either a glyph or a region is given.
			bool rail = glyph != null || region != null;
			float lane = TopLaneWidth16(ui), max = Mathf.Min(280f * ui, side == 0 ? lane : lane / 2f - 6f * ui);
			float textX = rail ? (Mathf.Ceil((EmblemSize19(ui, K) + 2f * pad) / K) + 5f) * K + Mathf.Round(6f * ui) : Mathf.Round(14f * ui);
			// Sizes to the larger of the pixel title, with 2*titlePx of slack, and the body. The
			// body is measured with the fixed kit font when UxNoticeKit is on, otherwise with
			// sBody.
			float titleW = Mathf.Max(PixelFont.Width(Loc.Raw(title), titlePx) + 2 * titlePx,
				fixedKit ? UxFont.Width(sub, bodyPx, false) : sBody.CalcSize(new GUIContent(sub)).x);
			// Clamps like the desktop toast, then floors to a multiple of K; with K 4, 203 becomes
			// 200.
			float width = Mathf.Floor(Mathf.Clamp(textX + titleW + 2f * pad, Mathf.Min(200f * ui, max), max) / K) * K;
			float textW = width - textX - 2f * pad;
			// The title wraps in the pixel font instead of being shrunk, so a long heading takes
			// several full-size rows.
			ChatText09.Layout titleWrap = NoticePixelWrap20(title, titlePx, textW);
			ChatText09.Layout bodyWrap = fixedKit ? UxNoticeWrap(sub, bodyPx, textW) : NoticeWrap20(sub, sBody, textW);
			float bodyLine = fixedKit ? UxNoticeBodyLine(bodyPx) : LineHeight16(sBody);
			// Each title row takes UxNoticeTitleRows or 9 pixel rows at titlePx, whichever matches
			// the font used to draw it in the loop below.
			float titleH = titleWrap.lines.Length * (fixedKit ? UxNoticeTitleRows : 9) * titlePx;
			float bodyH = bodyWrap.lines.Length * bodyLine;
			// The 4*ui gap is added only when a body exists, and the same condition advances yy
			// after the title lines.
			float stackH = titleH + (bodyH > 0f ? 4f * ui + bodyH : 0f);
			float minH = (rail ? EmblemSize19(ui, K) + 2f * pad : 0f);
			float cardH = Mathf.Ceil(Mathf.Max(minH, stackH + 2f * pad + 2 * K) / K) * K;
			float alpha = Mathf.Min(Mathf.Clamp01(t / 0.08f), Mathf.Clamp01((ToastLife - t) / 0.45f));
			Vector3 origin = GUI.matrix.MultiplyPoint3x4(new Vector3(0f, y, 0f));
			float cx = safe.center.x, wx = side < 0 ? cx - 6f * ui - width : side > 0 ? cx + 6f * ui : cx - width / 2f;
			float slide = (1f - Ease16(t / 0.3f)) * -10f * ui;
			Rect r = new Rect(Mathf.Round(wx), Mathf.Round(origin.y + slide), width, cardH);
			Matrix4x4 saved = GUI.matrix; Color savedColor = GUI.color;
			try {
				GUI.matrix = Matrix4x4.identity; GUI.color = Color.white;
				// As on desktop, a region suppresses the glyph emblem.
				Card16 c = Layout16(r, region == null ? glyph : null, region != null ? (int)region.Value : -1,
					accent, glyph != null ? 1 : 0, t, alpha, ui, K);
				c.reveal = Ease16(t / 0.26f); CardBack16(c);
				float p = alpha * Mathf.Clamp01((t - 0.08f) / 0.22f);
				float tx = c.textX + Mathf.Round((1f - Ease16((t - 0.05f) / 0.3f)) * 8f * ui), yy = Mathf.Round(c.r.y + (c.r.height - stackH) / 2f);
				foreach (string l in titleWrap.lines) {
					if (fixedKit) UxNoticeTitle(tx, yy, Loc.Raw(l), titlePx, A16(Color.Lerp(accent, Color.white, .5f), p));
					else Pixel16(tx, yy, Loc.Raw(l), titlePx, A16(Color.Lerp(accent, Color.white, .5f), p));
					yy += (fixedKit ? UxNoticeTitleRows : 9) * titlePx; }
				if (bodyH > 0f) yy += 4f * ui;
				foreach (string l in bodyWrap.lines) {
					if (fixedKit) UxNoticeBody(new Rect(tx, yy, textW, bodyLine), l, bodyPx, A16(subColor, p));
					else Label16(new Rect(tx, yy, textW, LineHeight16(sBody)), l, sBody, A16(subColor, p));
					yy += bodyLine; }
				CardFront16(c, 0f);
			} finally { GUI.matrix = saved; GUI.color = savedColor; }
			return (cardH + 6f * ui) / Mathf.Max(0.001f, this.ui);
		}

		/// <summary>
		/// Returns a centred width that fits between the left obstacles and the right obstacles.
		/// Because it is symmetric around the centre, it is twice the nearer side. For example,
		/// with cx 640, l 300 and ri 900, it returns 2*min(340, 260) = 520. It is never less than
		/// 200*d.
		/// </summary>
		float TopLaneWidth16(float d) {
			Rect f = SafeFrame.Frame; float cx = f.x + f.width / 2f;
			float l = f.x + UxSdSep * d, ri = f.xMax - UxSdSep * d;
			// Pushes the left edge past the region HUD panel when one has been laid out.
			if (regionHudRect.width > 0f) l = Mathf.Max(l, f.x + regionHudRect.xMax * regionHudScale + 8f * d);
			// Keeps the lane clear of a 378-unit right column in virtual space, narrowed further
			// by the touch stream inset.
			ri = Mathf.Min(ri, f.x + (VW - 378f - (TouchControls.Active ? TouchControls.StreamHudSideInset : 0f))
				* ui - 8f * d);
			if (UxSideColumnLeftPixels > 0f) ri = Mathf.Min(ri, f.x + UxSideColumnLeftPixels - 8f * d);
			if (regionHudMinimapRectPixels.width > 0f) ri = Mathf.Min(ri, f.x + regionHudMinimapRectPixels.xMin - 8f * d);
			return Mathf.Max(200f * d, 2f * Mathf.Min(cx - l, ri - cx));
		}
		/// <summary>
		/// Draws the rift tracker and the nearest-rare tracker stacked at a fixed virtual anchor,
		/// then the daily gauntlet timer. It returns early while the events part is hidden or
		/// wkVisible is set.
		/// </summary>
		void DrawTrackers16() {
			if (!Show12(HudPart12.Events)) return;
			if (wkVisible) return;
			Rift cr = Rift.Current;
			Player p = Player.I;
			bool mobile = TouchControls.Active;
			// The rift card needs an open, non-daily, unfinished rift. The rare card needs a
			// living player and the events detail. JourneyFocus hides both.
			bool rift = cr && !cr.daily && !cr.Completed && p && !JourneyFocus, rareOn = p && !p.dead && ShowDetail12(HudPart12.Events) && !JourneyFocus;
			if (rift || rareOn) {
				float d = mobile ? NoticeDensity19 : Mathf.Max(1f, ui);
				// Maps the virtual anchor (UxPauseSessionTitle, 300) to screen pixels, because the
				// cards draw under an identity matrix.
				Vector3 o0 = GUI.matrix.MultiplyPoint3x4(new Vector3(UxPauseSessionTitle, 300f, 0f)); float X = Mathf.Round(o0.x), Y = Mathf.Round(o0.y);
				float AWs = Mathf.Round(mobile ? Mathf.Min(Mathf.Max(176f, UxDeskPriceFromBottom * d), SafeFrame.Frame.width * (RegionHudPortrait ? .58f : .34f))
				                               : 316f * d);
				if (mobile && RegionHudPortrait) {
					// In portrait touch mode, trackers move below the region HUD.
					Y = Mathf.Round(SafeFrame.Frame.y + regionHudRect.yMax * regionHudScale + 8f * d);
					// The request card owns its own protected lane; keep the
					// tracker card below it.
					if (noticeProtect10.height > 0f) Y = Mathf.Max(Y, noticeProtect10.yMax + 8f * d);
				}
				// Drops the trackers below the chat panel when they would overlap horizontally and
				// vertically.
				if (mobile && chat09Panel.height > 0f && chat09Panel.yMax + 6f * d > Y && chat09Panel.x < X + AWs) Y = Mathf.Round(chat09Panel.yMax + 8f * d);
				Unit tk = null; bool ar = false;
				Rect rift0 = new Rect(X, Y, AWs, 0f), rare0 = rift0;
				if (mobile) {
					// Measure tracker contents before building their compact parchment
					// boxes.
					Unit ti = null; float best = float.MaxValue;
					// Uses the same nearest-target search as RareTracker16: it skips dead units,
					// non-rares, bosses and player-team units, and compares squared distances to
					// avoid square roots.
					if (rareOn) foreach (Unit u in Unit.All) {
						if (!u || u.dead || !u.rare || u.isBoss || u.team == Team.Player) continue;
						float ds = (u.Pos - p.Pos).sqrMagnitude;
						if (ds < best) { best = ds; ti = u; }
					}
					tk = ti; Enemy te = ti as Enemy;
					bool ae = te != null && te.EscapesIn >= 0f;
					// Treasure means an escaping enemy or a Vagrant rare. It picks the arrow
					// colour and label, and the header word.
					ar = te != null && (ae || te.rareId == RareId.Vagrant);
					if (rift) AWs = Mathf.Max(AWs, RiftRowWidth22(cr, p, d));
					// The header text is either seconds until escape, rounded up, or the distance
					// in metres, rounded from the square root of the squared distance.
					if (ti) AWs = Mathf.Max(AWs, TrackerHeaderWidth22(ar ? "GOBLIN" : "RARE",
						ae ? Mathf.CeilToInt(te.EscapesIn) + "s" : Mathf.RoundToInt(Mathf.Sqrt(best)) + "m", d));
					// Caps the width so the card keeps a margin of at least 3 px on both sides of
					// the safe frame.
					AWs = Mathf.Min(AWs, SafeFrame.Frame.width - 2f * Mathf.Max(3, Mathf.Round(4f * d)));
					MobileTrackerBoxes19(d, AWs, rift, ti, out rift0, out rare0);
				}
				Matrix4x4 saved = GUI.matrix; Color savedColor = GUI.color;
				try {
					GUI.matrix = Matrix4x4.identity; GUI.color = Color.white;
					// On touch, a box of zero height from MobileTrackerBoxes19 skips the card. On
					// desktop, Y advances by the rift card's height so the rare card sits under
					// it.
					if (rift) { if (!mobile || rift0.height > 0f) Y += RiftTracker16(cr, p, mobile ? rift0 : new Rect(X, Y, AWs, 0f), d, mobile) + Mathf.Round(8f * d); }
					// The rare drawer returns its own target and treasure flag, which replace the
					// mobile estimate for the arrow.
					if (rareOn) { if (!mobile || rare0.height > 0f) tk = RareTracker16(p, mobile ? rare0 : new Rect(X, Y, AWs, 0f), d, mobile, out ar); }
				} finally { GUI.matrix = saved; GUI.color = savedColor; }
				// Points an edge arrow at the tracked target, gold with TREASURE or amber with
				// RARE.
				if (tk != null) EdgeArrow(tk.Pos, ar ? Art.Hex("ffd34a") : Art.Hex("ffb02a"), ar ? "TREASURE" : "RARE");
			}
			if (!Rift.DailyRunning) return;
			Rift t = Rift.Current;
			PixelFont.Draw(VW / 2f, 70f, Rift.FormatTime(t.dailyT), 5f,
				t.dailyT > 0f ? Art.Hex("ffd34a") : Art.Hex("c8c0b0"), true, true, true);
			PixelFont.Draw(VW / 2f, 112f, "DAILY GAUNTLET", 2f, Art.Hex("c080ff"), true, true, true);
		}
		// The rift countdown card: how long is left, which wave is running, and how far away
		// the rift is. Same pixel-exact language as the top strip above it.
		float RiftTracker16(Rift cr, Player p, Rect at, float d, bool touch) {
			// An active UxOvOn overlay takes over, and touch uses the compact single-row card.
			if (UxOvOn) return UxOvRift(cr, p, at, touch);
			if (touch) return RiftTrackerCompact19(cr, p, at, d);
			Color acc = Art.Hex("c080ff");
			// Header pixels scale with density, with a floor of 2: d 1 gives 2 and d 1.5 gives 3.
			int K = EmblemK16(d, touch), rUi = Mathf.Max(2, Mathf.CeilToInt(14f * d / 7f));
			GUIStyle s = Style16(Mathf.RoundToInt(UxDeskReadPx * d));
			float pad = Margin16(d), line = LineHeight16(s), bar = Mathf.Max(3f, Mathf.Round(5f * d));
			float mono = 48 * K;
			float hdrH = 9 * rUi + Mathf.Round(3f * d) + line + Mathf.Round(4f * d) + bar;
			// The card is tall enough for a 48*K emblem or the header stack, snapped up to K.
			float cardH = Mathf.Ceil(Mathf.Max(mono + 2f * pad, hdrH + 2f * pad) / K) * K;
			Card16 c = Layout16(new Rect(at.x, at.y, at.width, cardH), "n_rift", -1, acc, 2,
				10f + Clock16, 1f, d, K);
			CardBack16(c);
			float tx = c.textX;
			float uw = c.r.xMax - tx - pad - 2 * K;
			float yy = Mathf.Round(c.r.y + (c.r.height - hdrH) / 2f);
			// The countdown shows only before the first wave, and it is clamped at 0 s.
			string closes = cr.Wave == 0 ? Mathf.CeilToInt(Mathf.Max(0f, cr.ClosesIn)) + "s" : null;
			float closesW = closes != null ? PixelFont.Width(closes, rUi) + 2 * rUi : 0f;
			float titleW = Mathf.Max(0f, uw - closesW - 8f * d);
			int TpxN = TitlePx16("SHADOW RIFT", rUi, Mathf.Max(2, rUi - 1), Mathf.Max(0f, titleW - 2 * rUi));
			// The title is drawn in a group so a fallback label cannot spill into the countdown
			// area.
			UnityEngine.GUI.BeginGroup(new Rect(tx, yy, titleW, 9 * rUi));
			try {
				if (TpxN > 0) Pixel16(0, 0, "SHADOW RIFT", TpxN, Color.Lerp(acc, Color.white, .45f));
				else {
					GUIStyle sTitle = Style16(Mathf.RoundToInt(UxDeskReadPx * d), true);
					Label16(new Rect(0, 0, titleW, 9 * rUi), ChatText09.FitLine(SafeText(Loc.T("SHADOW RIFT")),
						sTitle, titleW), sTitle, Color.Lerp(acc, Color.white, .45f));
				}
			} finally { GUI.EndGroup(); }
			if (closes != null) Pixel16(c.r.xMax - pad - 2 * c.k - closesW, yy, closes, rUi,
				cr.ClosesIn < UxHdAccount ? Art.Hex("ff8a6a") : Art.Hex("efe4ff"));
			yy += 9 * rUi + Mathf.Round(3f * d);
			float away = (cr.transform.position - p.Pos).magnitude;
			// Before the waves start, it shows the distance beyond 17 m and a prompt when closer.
			// After that it shows the wave of 3 and how many remain.
			string info = cr.Wave == 0 ? away > 17f ? Mathf.RoundToInt(away) + " " + Loc.T("m away") : "step closer to open it"
				: "Wave " + cr.Wave + "/3  ·  " + cr.Alive + " left";
			Label16(new Rect(tx, yy, uw, line), ChatText09.FitLine(SafeText(Loc.T(info)), s, uw),
				s, Art.Hex("e4d8f6"));
			yy += line + Mathf.Round(4f * d);
			Rect seg = new Rect(tx, yy, uw, bar);
			// The close meter runs over 210 s, clamped to 0..1. During waves, three segments show
			// progress.
			if (cr.Wave == 0) Meter16(seg, Mathf.Clamp01(cr.ClosesIn / 210f), acc, d);
			else Segments16(seg, 3, cr.Wave, acc, d);
			CardFront16(c, 6f);
			return c.r.height;
		}

		// The rare-mob / treasure-goblin tracker: how near the nearest target is, its
		// health, and — for a goblin — how long until it escapes.
		// Returns the tracked target, so the caller can point to a target the player can't see yet.
		Unit RareTracker16(Player p, Rect at, float d, bool touch, out bool treasure) {
			treasure = false;
			Unit best = null; float bd = float.MaxValue;
			foreach (Unit u in Unit.All) {
				if (!u || u.dead || !u.rare || u.isBoss || u.team == Team.Player) continue;
				float ds = (u.Pos - p.Pos).sqrMagnitude;
				if (ds < bd) { bd = ds; best = u; }
			}
			// Returns null when no eligible target exists, so the caller draws no arrow.
			if (!best) return null;
			if (UxOvOn) return UxOvRare(best, bd, at, touch, out treasure);
			if (touch) return RareTrackerCompact19(best, bd, at, d, out treasure);
			Enemy ge = best as Enemy;
			float esc = ge != null ? ge.EscapesIn : -1f;
			// An enemy with EscapesIn of 0 or more is a goblin, and it turns hot in its last 6 s.
			bool goblin = esc >= 0f, vag = ge != null && ge.rareId == RareId.Vagrant, hot = goblin && esc < 6f;
			treasure = goblin || vag;
			Color gold = Art.Hex("ffd34a"), amber = Art.Hex("ffb02a"), red = Art.Hex("ff6a5a");
			// The accent is red when hot, otherwise gold for treasure, otherwise amber.
			Color ac = hot ? red : treasure ? gold : amber;
			// Compose the parchment card and measure it before drawing, then paint the well under it.
			int K = EmblemK16(d, touch), rUi = Mathf.Max(2, Mathf.CeilToInt(14f * d / 7f)),
				cUi = Mathf.Max(2, Mathf.CeilToInt(UxSdSep * d / 7f));
			GUIStyle s = Style16(Mathf.RoundToInt(UxDeskReadPx * d));
			float pad = Margin16(d), line = LineHeight16(s), bar = Mathf.Max(3f, Mathf.Round(5f * d));
			float mono = 48 * K;
			float hdrH = 9 * rUi + Mathf.Round(3f * d) + line + Mathf.Round(4f * d) + bar
				+ (goblin ? Mathf.Round(6f * d) + 9 * cUi + Mathf.Round(3f * d) + bar : 0f);
			float cardH = Mathf.Ceil(Mathf.Max(mono + 2f * pad, hdrH + 2f * pad) / K) * K;
			Card16 c = Layout16(new Rect(at.x, at.y, at.width, cardH), treasure ? "n_goblin" : "n_rare", -1, ac, 2,
				10f + Clock16, 1f, d, K);
			c.emblemAccent = treasure ? gold : amber;   // rare = amber glow, treasure = gold glow
			CardBack16(c);
			if (hot) {   // staccato red pulse on the glow
				// Pulses a radial glow twice the well's size, with alpha swinging between 0 and
				// 0.5 at 9 rad/s.
				Draw16(new Rect(c.well.center.x - c.well.width, c.well.center.y - c.well.width, c.well.width * 2, c.well.width * 2),
					Radial16, A16(red, 0.25f + 0.25f * Mathf.Sin(Clock16 * 9f)));
			}
			float tx = c.textX;
			float uw = c.r.xMax - tx - pad - 2 * K;
			float yy = Mathf.Round(c.r.y + (c.r.height - hdrH) / 2f);
			// The distance is a clean parchment counter at the card's own right column.
			string dist = Mathf.RoundToInt(Mathf.Sqrt(bd)) + "m";
			// The right-aligned distance reserves its width so the title is fitted to the
			// remaining space.
			float distW = PixelFont.Width(dist, rUi) + 2 * rUi;
			Pixel16(c.r.xMax - pad - 2 * c.k - distW, yy, dist, rUi, Art.Hex("f3e6c8"));
			string title = goblin ? "TREASURE CHASE" : vag ? "TREASURE HUNT" : "RARE HUNT";
			int TpxN = TitlePx16(title, rUi, Mathf.Max(2, rUi - 1), uw - distW - 8f * d);
			Color to = Color.Lerp(treasure ? gold : amber, Color.white, 0.3f);
			if (TpxN > 0) Pixel16(tx, yy, title, TpxN, to);   // tinted legibly on parchment
			else {
				GUIStyle sTitle = Style16(Mathf.RoundToInt(UxDeskReadPx * d), true);
				Label16(new Rect(tx, yy, uw - distW - 8f * d, 9 * rUi), ChatText09.FitLine(SafeText(Loc.T(title)),
					sTitle, uw - distW - 8f * d),
					sTitle, to);
			}
			yy += 9 * rUi + Mathf.Round(3f * d);
			Label16(new Rect(tx, yy, uw, line), ChatText09.FitLine(SafeText(Loc.T(best.displayName + "  ·  Lv " + best.level)), s, uw),
				s, Art.Hex("f3e4b8"));
			yy += line + Mathf.Round(4f * d);
			Rect hb = new Rect(tx, yy, uw, bar);
			Meter16(hb, best.HpFrac, treasure ? gold : amber, d);
			// Tick marks at 1/4, 2/4 and 3/4 split the health meter into quarters.
			for (int i = 1; i < 4; i++) Fill16(new Rect(Mathf.Round(hb.x + hb.width * i / 4f), hb.y, 1, bar),
				new Color(0,0,0,0.45f));
			if (goblin) {   // the escape countdown — turns red in its last seconds
				yy += bar + Mathf.Round(6f * d);
				// While hot, the countdown flashes red for half of each 0.25 s cycle.
				bool fl = hot && Mathf.Repeat(Clock16 * 4f, 1f) < 0.5f;
				string run = "ESCAPES IN " + Mathf.CeilToInt(esc) + "S";
				Pixel16(tx, yy, run, cUi, fl ? red : Art.Hex("ffe8b0"));
				yy += 9 * cUi + Mathf.Round(3f * d);
				// The escape meter scales the remaining time over 24 s.
				Meter16(new Rect(tx, yy, uw, bar), esc / 24f, hot ? red : gold, d);
			}
			CardFront16(c, 6f);
			return best;
		}
		/// <summary>
		/// A one-row touch rift card: RIFT on the left, the RiftRow22 message right-aligned, and a
		/// thin bar one d below.
		/// </summary>
		float RiftTrackerCompact19(Rift cr, Player p, Rect at, float d) {
			Color acc = Art.Hex("c080ff");
			int K = EmblemK16(d, true), uiPx = TrackerTitlePx22(d);
			float pad = TrackerMargin22(d);
			GUIStyle s = Style16(Mathf.Max(12, Mathf.RoundToInt(12f * d)));
			float line = LineHeight16(s), bar = Mathf.Max(2f, Mathf.Round(2f * d));
			// Height comes from TrackerHeight19, so it matches the box MobileTrackerBoxes19
			// reserved.
			float cardH = TrackerHeight19(d, null, at.width);
			Card16 c = Layout16(new Rect(at.x, at.y, at.width, cardH), "n_rift", -1, acc, 2, 10f + Clock16,
				1f, d, K);
			CardBack16(c);
			float cx = c.textX, uw = c.r.xMax - cx - pad - 2 * K;
			float rowH = Mathf.Max(9f * uiPx, line), hdrH = rowH + d + bar;
			float yy = Mathf.Round(c.r.y + (c.r.height - hdrH) / 2f);
			string msg = RiftRow22(cr, p); float msgW = s.CalcSize(new GUIContent(msg)).x;
			Pixel16(cx, yy + (rowH - 9f * uiPx) / 2f, "RIFT", uiPx,
				Color.Lerp(acc, Color.white, .45f));
			// The message turns warm red when the pre-wave countdown drops below UxHdAccount.
			Label16(new Rect(cx + uw - msgW, yy + (rowH - line) / 2f, msgW, line), msg, s,
				cr.Wave == 0 && cr.ClosesIn < UxHdAccount ? Art.Hex("ff8a6a") : Art.Hex("efe4ff"));
			Rect seg = new Rect(cx, yy + rowH + d, uw, bar);
			if (cr.Wave == 0) Meter16(seg, Mathf.Clamp01(cr.ClosesIn / 210f), acc, d);
			else {
				Segments16(seg, 3, cr.Wave, acc, d);
			}
			CardFront16(c, 6f);
			return c.r.height;
		}
}
}
