using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
	/// <summary>
	/// The drawn parts of the Activities shell: plates, tabs, chips, checkboxes, badges, rules and the
	/// pixel-map glyphs, plus the wrapping text fit used by body copy.
	/// </summary>
	public static class UxActivitiesParts
	{
		// The pixel maps behind the glyphs: one character per pixel, the ink palette below, rows north first;
		// '.' is transparent.
		private static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
		{
			{ "close", new[] {
				"II.....II", "III...III", ".III.III.", "..IIIII..", "...III...",
				"..IIIII..", ".III.III.", "III...III", "II.....II" } },
			{ "chev", new[] {
				"....II", "...II.", "..II..", ".II...", "II....", ".II...", "..II..", "...II.", "....II" } },
			{ "check", new[] {
				"........C", ".......CC", "C.....CC.", "CC...CC..", ".CC.CC...", "..CCC....", "...C....." } },
			{ "check-n", new[] {
				"........N", ".......NN", "N.....NN.", "NN...NN..", ".NN.NN...", "..NNN....", "...N....." } },
			{ "crown", new[] {
				"k....kk....k", "kYk.kYYk.kYk", "kCCkCCCCkCCk", "kCCCCCCCCCCk", "kCCCCnnCCCCk",
				"kCCCnVvnCCCk", "kCCCCnnCCCCk", "kYYYYYYYYYYk", "kggggggggggk", "kkkkkkkkkkkk" } },
			{ "spark", new[] {
				"....V......", "....V....I.", "...VIV..III", "VVVIIIVV.I.", "...VIV.....",
				"....V......", "....V..V...", ".......V...", "......VIV..", ".......V...", ".......V..." } },
			{ "spark-off", new[] {
				"....m......", "....m......", "...mIm.....", "mmmIIImm...", "...mIm.....",
				"....m......", "....m......", "...........", "..mmmmmmm..", "...........", "..........." } },
			{ "down", new[] { "I.....I", "II...II", ".II.II.", "..III..", "...I..." } },
			{ "up", new[] { "...I...", "..III..", ".II.II.", "II...II", "I.....I" } },
		};
		/// <summary>
		/// Baked textures keyed by the full id, so "chev" and "chev-r" are separate entries. An
		/// entry whose texture was destroyed fails the truthiness check in Get and is rebaked.
		/// </summary>
		private static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

		/// <summary>
		/// Built lazily on first use and dropped by ResetState, so the palette is read from
		/// UxTokens again after a domain reload. Characters that are not in it, such as '.', stay
		/// transparent black.
		/// </summary>
		private static Dictionary<char, Color32> ink;
		private static Dictionary<char, Color32> Ink
		{
			get
			{
				if (ink == null)
				{
					ink = new Dictionary<char, Color32>();
					ink.Add('I', UxTokens.Ivory);     ink.Add('m', UxTokens.Muted);
					ink.Add('N', UxTokens.Navy900);   ink.Add('T', UxTokens.SteelHi);
					ink.Add('V', UxTokens.Violet300); ink.Add('v', UxTokens.Violet500);
					ink.Add('u', UxTokens.Violet700); ink.Add('n', UxTokens.VioletInk);
					ink.Add('k', UxTokens.GoldInk);   ink.Add('g', UxTokens.GoldLo);
					ink.Add('C', UxTokens.Gold);      ink.Add('Y', UxTokens.GoldHi);
				}
				return ink;
			}
		}

		/// <summary>
		/// Runs before scene load even when domain reload is disabled. It destroys the baked
		/// textures and empties both caches so a new play session never reuses stale ones.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetState()
		{
			foreach (Texture2D tex in baked.Values)
				if (tex) Object.Destroy(tex);
			baked.Clear();
			fits.Clear();
			ink = null;
		}

		/// <summary>
		/// Removes only a trailing "-r"; every other id is looked up as it stands.
		/// </summary>
		private static string Base(string id)
		{
			return id.EndsWith("-r") ? id.Substring(0, id.Length - 2) : id;
		}

		/// <summary>Cells, x east, y north - for sizing an icon slot before it is drawn.</summary>
		public static Vector2Int Size(string id)
		{
			string[] map;
			// The width comes from the first row only. An unknown id gives zero, so any size
			// derived from it collapses to nothing.
			return Maps.TryGetValue(Base(id), out map) ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
		}

		/// <summary>The bitmap for an element - a trailing "-r" mirrors right-to-left at bake.</summary>
		public static Texture2D Get(string id)
		{
			Texture2D cached;
			// The cached entry is reused only while the Unity object is still alive.
			if (baked.TryGetValue(id, out cached) && cached) return cached;
			string[] map;
			if (!Maps.TryGetValue(Base(id), out map)) return null;
			bool reversed = id.EndsWith("-r");
			int w = map[0].Length;
			int h = map.Length;
			Color32[] px = new Color32[w * h];
			// Rows shorter than the first row leave their remaining cells transparent. Rows longer
			// than it are clipped to the first row's width.
			for (int r = 0; r < h; r++)
				for (int c = 0; c < w && c < map[r].Length; c++)
				{
					Color32 cell;
					// When mirrored, column c reads from the opposite end of the row. For a 6-wide
					// map, c=0 reads column 5.
					if (Ink.TryGetValue(map[r][reversed ? w - 1 - c : c], out cell))
						px[(h - 1 - r) * w + c] = cell;
				}
			Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
			tex.name = "UxActivities " + id;
			tex.filterMode = FilterMode.Point;
			tex.wrapMode = TextureWrapMode.Clamp;
			tex.hideFlags = HideFlags.HideAndDontSave;
			tex.SetPixels32(px);
			// Apply with makeNoLongerReadable true releases the CPU copy. The texture cannot be
			// edited after this, which is why changes need a fresh bake.
			tex.Apply(false, true);
			baked[id] = tex;
			return tex;
		}

		/// <summary>
		/// Only repaint events draw. Layout and input passes would otherwise issue draw calls for
		/// nothing.
		/// </summary>
		private static bool Painting { get { return Event.current != null && Event.current.type == EventType.Repaint; } }

		/// <summary>
		/// Draws the element's bitmap at (<paramref name="x"/>, <paramref name="y"/>) on repaint only: each
		/// texel is <c>texel * UxFont.Scale</c> screen pixels, rounded to a whole pixel (at least one), and the
		/// origin is snapped to a whole screen pixel so every texel stays a crisp block.
		/// </summary>
		public static void Pixels(float x, float y, string id, float texel)
		{
			if (!Painting) return;
			Texture2D tex = Get(id);
			if (!tex) return;
			Matrix4x4 was = GUI.matrix;
			float scale = UxFont.Scale;
			// Example: texel 1.5 at scale 1.5 gives 2.25, which rounds to 2 screen pixels per
			// texel. Very small results are clamped up to 1 pixel.
			float size = Mathf.Max(1f, Mathf.Round(texel * scale));
			// The GUI matrix is resolved by hand and then reset to identity, so the rect below is
			// in raw screen pixels. This lets position and texel size be rounded independently.
			Vector3 origin = was.MultiplyPoint3x4(new Vector3(x, y, 0f));
			Color prev = GUI.color;
			GUI.matrix = Matrix4x4.identity;
			// Only the alpha of the tint is kept, so a caller's colour tint never recolours the
			// palette inks.
			GUI.color = new Color(1f, 1f, 1f, prev.a); // tokens straight, only the alpha carried over
			try { GUI.DrawTexture(new Rect(Mathf.Round(origin.x), Mathf.Round(origin.y), tex.width * size, tex.height * size), tex); }
			finally { GUI.matrix = was; GUI.color = prev; }
		}

		/// <summary>Pixels' on-screen size, as the mockup sizes the same texels.</summary>
		public static Vector2 PixelsSize(string id, float texel)
		{
			Vector2Int s = Size(id);
			// Sized with UxDraw.Texel rather than the rounding in Pixels. Centering only lines up
			// while the two agree.
			float size = UxDraw.Texel(texel);
			return new Vector2(s.x * size, s.y * size);
		}

		/// <summary>Pixels centered on a point.</summary>
		public static void PixelsCentered(Vector2 c, string id, float texel)
		{
			Vector2 s = PixelsSize(id, texel);
			Pixels(c.x - s.x / 2f, c.y - s.y / 2f, id, texel);
		}

		/// <summary>The color with the current GUI alpha applied.</summary>
		public static Color Faded(Color c) { c.a *= GUI.color.a; return c; }

		/// <summary>
		/// Clamps the display size so it never renders under 1.5 screen pixels. Example: at scale 2
		/// the minimum is 0.75 units.
		/// </summary>
		public static float DisplayPx(float px) { return Mathf.Max(px, 1.5f / UxFont.Scale); }

		/// <summary>The display type width of <paramref name="text"/> at <see cref="DisplayPx"/>'s floored size.</summary>
		public static float DisplayWidth(string text, float px) { return UxFont.DisplayWidth(text, DisplayPx(px)); }

		/// <summary>
		/// A display string: drawn in display type when it fits the box; otherwise as body text at the
		/// matching size, never below <paramref name="bodyFloor"/>.
		/// </summary>
		public static void Display(Rect r, string text, float px, Color color, TextAnchor align = TextAnchor.MiddleCenter, bool shadow = true, int bodyFloor = 13)
		{
			if (string.IsNullOrEmpty(text) || r.width <= 0f) return;
			px = DisplayPx(px);
			if (UxFont.DisplayWidth(text, px) <= r.width) { UxFont.Display(r, text, px, Faded(color), align, shadow, px); return; }
			// Falls back to body text about 1.35 times the display glyph height, and never below
			// bodyFloor.
			int size = Mathf.Max(bodyFloor, Mathf.RoundToInt(UxFont.DisplayHeight(px) * 1.35f));
			UxFont.Text(r, text, size, color, align, true, bodyFloor);
		}

		/// <summary>
		/// The largest display size, stepping down one display pixel at a time from <paramref name="px"/> to
		/// <paramref name="floor"/>, at which both <paramref name="a"/> and <paramref name="b"/> (if given) fit
		/// <paramref name="width"/>; 0 when none does.
		/// </summary>
		public static float CommonPx(string a, string b, float width, float px, float floor)
		{
			float step = 1f / UxFont.Scale; // one display pixel
			float size = DisplayPx(px);
			// The small epsilon lets the floor size itself be tried despite float drift from
			// repeated subtraction.
			while (size >= DisplayPx(floor) - 0.001f)
			{
				if (UxFont.DisplayWidth(a, size) <= width && (b == null || UxFont.DisplayWidth(b, size) <= width)) return size;
				size -= step;
			}
			return 0f;
		}

		/// <summary>
		/// One grid tab: selected is a Violet plate with a shadowed Ivory caption; otherwise a Navy plate
		/// that lifts on hover, with a Muted caption. Pressed pushes the caption down a hairline.
		/// </summary>
		public static void Tab(Rect r, string label, bool selected, UxDraw.State st, float px, int bodyFloor = 13)
		{
			r = UxDraw.Snap(r);
			bool pressed = st == UxDraw.State.Pressed;
			if (selected)
				UxDraw.Plate(r, pressed ? UxTokens.Violet700 : UxTokens.Violet500, UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
			else
			{
				// Pressed takes precedence over hover for the fill; the rim still follows hover
				// only.
				Color fill = pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900;
				Color rim = st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel;
				UxDraw.Plate(r, fill, st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, rim);
			}
			// The caption is inset 8 on each side. Only the selected tab gets a text shadow.
			Display(new Rect(r.x + 8f, r.y + (pressed ? UxDraw.Hair : 0f), r.width - 16f, r.height), label, px,
				selected || st == UxDraw.State.Hover ? UxTokens.Ivory : UxTokens.Muted,
				TextAnchor.MiddleCenter, selected, bodyFloor);
		}

		/// <summary>
		/// Small button plate: Navy 900 fill; hover lifts to the selected fill under the Steel Hi ring;
		/// pressed darker; disabled a flat Navy plate with the Disabled ink.
		/// </summary>
		public static void SmallPlate(Rect r, UxDraw.State st)
		{
			r = UxDraw.Snap(r);
			if (st == UxDraw.State.Disabled)
			{
				UxDraw.Plate(r, UxTokens.Navy900, UxTokens.Navy800, UxTokens.Navy900, UxTokens.DisabledInk);
				return;
			}
			bool lifted = st == UxDraw.State.Hover || st == UxDraw.State.Pressed;
			UxDraw.Plate(r, st == UxDraw.State.Pressed ? UxTokens.Navy700 : lifted ? UxTokens.Selected : UxTokens.Navy900,
				lifted ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, lifted ? UxTokens.SteelHi : UxTokens.Steel);
		}

		/// <summary>A glyph centered in its slot on the <see cref="SmallPlate"/> tone set.</summary>
		public static void GlyphButton(Rect r, string id, float texel, UxDraw.State st)
		{
			r = UxDraw.Snap(r);
			SmallPlate(r, st);
			Color was = GUI.color;
			// The glyph's alpha is scaled to 35%, which Pixels carries through while ignoring the
			// tint colour.
			if (st == UxDraw.State.Disabled) // area-level alpha over the baked glyph
				GUI.color = new Color(was.r, was.g, was.b, was.a * 0.35f);
			PixelsCentered(r.center + (st == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero), id, texel);
			GUI.color = was;
		}

		/// <summary>
		/// The corner Back button: the 'back' arrow centered on a plate, smaller when
		/// <paramref name="compact"/>.
		/// </summary>
		public static void BackButton(Rect r, UxDraw.State st, bool compact)
		{
			r = UxDraw.Snap(r);
			UxDraw.Plate(r, st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900,
				st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
			UxDraw.PixelsCentered(r.center + (st == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero), "back", compact ? 1.25f : 1.5f);
		}

		/// <summary>
		/// The reward chip: a chamfered fill (Navy 900 unless given) under a one-hairline ring.
		/// </summary>
		public static void Chip(Rect r, Color rim, Color? fill = null)
		{
			r = UxDraw.Snap(r);
			UxDraw.Chamfer(r, fill ?? UxTokens.Navy900, UxDraw.Hair * 2f);
			UxDraw.ChamferOutline(r, rim, UxDraw.Hair);
		}

		/// <summary>The payout pill - a Violet ink chip with its value in Ivory.</summary>
		public static void PointsChip(Rect r, string value, int size)
		{
			r = UxDraw.Snap(r);
			UxDraw.Chamfer(r, UxTokens.VioletInk, UxDraw.Hair * 2f);
			UxDraw.ChamferOutline(r, UxTokens.Violet300, UxDraw.Hair);
			UxFont.Text(new Rect(r.x + 2f, r.y, r.width - 4f, r.height), value, size, UxTokens.Ivory,
				TextAnchor.MiddleCenter, true, Mathf.Min(13, size));
		}

		/// <summary>
		/// The earned glyph: a Gold-ringed chip with the pixel check centered, sized to the box.
		/// </summary>
		public static void CheckBox(Rect r)
		{
			r = UxDraw.Snap(r);
			UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2f);
			UxDraw.ChamferOutline(r, UxTokens.Gold, UxDraw.Hair);
			Vector2Int s = Size("check");
			// The check fills the box less 6 units of padding, and its texel never drops below
			// 0.75.
			PixelsCentered(r.center, "check", Mathf.Max(0.75f, (r.width - 6f) / s.x));
		}

		/// <summary>
		/// The earned pill: a Gold chip on a GoldInk ring, the Navy pixel check and a Navy label centered
		/// together.
		/// </summary>
		public static void Badge(Rect r, string label, float px, int bodyFloor = 13)
		{
			r = UxDraw.Snap(r);
			UxDraw.Chamfer(r, UxTokens.Gold, UxDraw.Hair * 2f);
			UxDraw.ChamferOutline(r, UxTokens.GoldInk, UxDraw.Hair);
			// The texel is rounded down to a quarter step so the 7-row check fills about 45% of
			// the badge height, with a minimum of 1. Example: height 40 gives 18/7, about 2.57,
			// which floors to 2.5.
			float texel = Mathf.Max(1f, Mathf.Floor(r.height * 0.45f / 7f * 4f) / 4f);
			Vector2 g = PixelsSize("check-n", texel);
			float gap = 8f;
			// The label width is capped so the check, the gap and three gaps of margin still fit.
			// The check and label are then centered together as one group.
			float w = Mathf.Min(DisplayWidth(label, px), r.width - g.x - gap * 3f);
			float x0 = r.center.x - (g.x + gap + w) / 2f;
			Pixels(x0, r.center.y - g.y / 2f, "check-n", texel);
			// The label box runs to the right margin, and is at least one gap wide even if the
			// group overflows.
			Display(new Rect(x0 + g.x + gap, r.y, Mathf.Max(gap, r.xMax - gap - (x0 + g.x + gap)), r.height),
				label, px, UxTokens.Navy900, TextAnchor.MiddleLeft, false, bodyFloor);
		}

		/// <summary>
		/// A divider: the Steel hairline from <paramref name="x0"/> to <paramref name="x1"/> with a 'dot' at
		/// each end; nothing when the span is under 8 units.
		/// </summary>
		public static void Rule(float x0, float x1, float y, float dotTexel)
		{
			// Spans under 8 units draw nothing, not even the end dots.
			if (x1 - x0 < 8f) return;
			UxDraw.HLine(x0, x1, y - UxDraw.Hair / 2f, UxTokens.Steel);
			UxDraw.PixelsCentered(new Vector2(x0, y), "dot", dotTexel);
			UxDraw.PixelsCentered(new Vector2(x1, y), "dot", dotTexel);
		}

		// ---- the wrapping text fit, done at render time - the rendered string is the key.
		/// <summary>A wrapped, possibly-shrunk measure: the lines, the size they held at, and whether the
		/// floor size still had to cut text. Cached per (text, width, size, floor, lines, weight).</summary>
		public sealed class Fit
		{
			public string[] Lines;
			public int Size;
			public bool Cut;
		}
		private struct FitKey : System.IEquatable<FitKey>
		{
			public string Text; public int Width, Size, Floor, Lines; public bool Bold;
			/// <summary>
			/// Width is stored floored to whole units, so fractional widths differing by less than
			/// a unit share one entry.
			/// </summary>
			public bool Equals(FitKey o) { return Width == o.Width && Size == o.Size && Floor == o.Floor && Lines == o.Lines && Bold == o.Bold && string.Equals(Text, o.Text); }
			public override bool Equals(object o) { return o is FitKey && Equals((FitKey)o); }
			public override int GetHashCode() { return ((Text != null ? Text.GetHashCode() : 0) * 397) ^ (Width * 31 + Size * 7 + Floor * 5 + Lines * 3 + (Bold ? 1 : 0)); }
		}
		private static readonly Dictionary<FitKey, Fit> fits = new Dictionary<FitKey, Fit>();
		private static readonly List<string> lineBuf = new List<string>(8);
		private static readonly Fit Empty = new Fit { Lines = new string[0], Size = 13 };

		/// <summary>
		/// Fits <paramref name="rendered"/> into <paramref name="width"/>: first one line, stepping the size
		/// down to <paramref name="floor"/>; then wrapped within <paramref name="maxLines"/>, stepping again;
		/// last, forced at the floor with the overflow cut. The cache is cleared once it passes 512 fits.
		/// </summary>
		public static Fit FitLines(string rendered, float width, int size, int floor, int maxLines, bool bold)
		{
			if (string.IsNullOrEmpty(rendered) || width <= 1f || maxLines < 1) return Empty;
			// The floor is clamped to the start size so the step-down loops always run at least
			// once.
			floor = Mathf.Min(floor, size);
			FitKey key = new FitKey { Text = rendered, Width = Mathf.FloorToInt(width), Size = size, Floor = floor, Lines = maxLines, Bold = bold };
			Fit fit;
			if (fits.TryGetValue(key, out fit)) return fit;
			// When the cache is over capacity it is cleared wholesale instead of trimmed, to bound
			// memory.
			if (fits.Count > 512) fits.Clear();
			fit = new Fit();
			float limit = key.Width;
			// Pass 1 tries a single line at each size from the start size down to the floor.
			for (int s = size; s >= floor && fit.Lines == null; s--)
				if (UxFont.Width(rendered, s, bold) <= limit) { fit.Lines = new[] { rendered }; fit.Size = s; }
			// Pass 2 tries wrapping at each size without truncation; it is skipped when only one
			// line is allowed.
			for (int s = size; s >= floor && fit.Lines == null && maxLines > 1; s--)
			{
				bool unused;
				string[] lines = Break(rendered, limit, s, bold, maxLines, false, out unused);
				if (lines != null) { fit.Lines = lines; fit.Size = s; }
			}
			// Pass 3 forces the fit at the floor size; Cut records whether text was lost.
			if (fit.Lines == null)
			{
				bool cut;
				fit.Lines = Break(rendered, limit, floor, bold, maxLines, true, out cut);
				fit.Size = floor;
				fit.Cut = cut;
			}
			fits[key] = fit;
			return fit;
		}

		/// <summary>
		/// Break at <paramref name="size"/> or nothing: each line is the longest run of words measuring
		/// <= <paramref name="limit"/>, the final line takes the rest; under <paramref name="force"/> an
		/// unbreakable word is hard-fitted and a final line that still overruns is truncated, with
		/// <paramref name="cut"/> reporting the truncation. Without <paramref name="force"/> a miss returns null.
		/// </summary>
		private static string[] Break(string s, float limit, int size, bool bold, int maxLines, bool force, out bool cut)
		{
			// lineBuf is shared static scratch space, so this is not reentrant and belongs on the
			// main thread only.
			lineBuf.Clear();
			cut = false;
			int start = 0;
			int n = s.Length;
			while (start < n && lineBuf.Count < maxLines)
			{
				while (start < n && s[start] == ' ') start++;
				if (start >= n) break;
				string rest = s.Substring(start);
				if (UxFont.Width(rest, size, bold) <= limit) { lineBuf.Add(rest); start = n; break; }
				// The last line slot is reached while text still overruns, so this line must take
				// everything left.
				if (lineBuf.Count == maxLines - 1)
				{
					if (!force) return null;
					lineBuf.Add(UxFont.FitString(rest, limit, size, bold)); // truncate the final line - never abandon the whole fit
					cut = true;
					start = n; break;
				}
				int cut2 = -1;
				// Scans word ends left to right and stops at the first one that is too wide. cut2
				// is the furthest break that fits.
				for (int i = start + 1; i <= n; i++)
				{
					if (i >= n || s[i] == ' ')
					{
						if (UxFont.Width(s.Substring(start, i - start), size, bold) <= limit) cut2 = i;
						else break;
					}
				}
				if (cut2 < 0) // no word fits whole
				{
					if (!force) return null;
					int end = start;
					while (end < n && s[end] != ' ') end++;
					lineBuf.Add(UxFont.FitString(s.Substring(start, end - start), limit, size, bold));
					cut = true;
					start = end;
				}
				else
				{
					lineBuf.Add(s.Substring(start, cut2 - start));
					start = cut2;
				}
			}
			// The loop can only leave text behind here through forced lines, so the result is
			// marked cut.
			if (start < n) { if (!force) return null; cut = true; } // the line budget ran out
			return lineBuf.ToArray();
		}

		/// <summary>The wrapped line pitch for a type size: the size x 1.22, rounded up to a whole pixel.</summary>
		public static float Pitch(int size)
		{
			// Example: size 13 gives 15.86, which rounds up to a 16 pixel pitch.
			return Mathf.Ceil(size * 1.22f);
		}

		/// <summary>
		/// Body copy that must fit: the localized text is fitted (shrunk, wrapped, cut at the floor) to the
		/// rect, with the line budget capped by how many lines the rect's height holds, and drawn.
		/// Returns the drawn height.
		/// </summary>
		public static float Lines(Rect r, string text, int size, Color color, TextAnchor align, int maxLines, bool bold = false, int floor = 13)
		{
			string raw = Loc.T(text);
			if (raw == null) raw = "";
			// The budget counts how many lines at the smaller of size and floor fit the height,
			// with 1 unit of slack, and is at least one line. Example: height 47, floor 13 gives
			// 48/16, so 3 lines.
			int budget = Mathf.Max(1, Mathf.Min(maxLines, Mathf.FloorToInt((r.height + 1f) / Pitch(Mathf.Min(size, floor)))));
			Fit f = FitLines(raw, r.width, size, floor, budget, bold);
			return DrawFit(r, f, color, align, bold);
		}

		/// <summary>Draw a resolved fit in the rect, line by line at its pitch; the anchor's row places the
		/// block upper/middle/lower and its column aligns each line. Returns the drawn height.</summary>
		public static float DrawFit(Rect r, Fit f, Color color, TextAnchor align, bool bold)
		{
			float pitch = Pitch(f.Size);
			float h = pitch * f.Lines.Length;
			float y = align == TextAnchor.UpperLeft || align == TextAnchor.UpperCenter || align == TextAnchor.UpperRight ? r.y
				: align == TextAnchor.LowerLeft || align == TextAnchor.LowerCenter || align == TextAnchor.LowerRight ? r.yMax - h
				: r.center.y - h / 2f;
			TextAnchor hAlign = align == TextAnchor.UpperLeft || align == TextAnchor.MiddleLeft || align == TextAnchor.LowerLeft ? TextAnchor.MiddleLeft
				: align == TextAnchor.UpperRight || align == TextAnchor.MiddleRight || align == TextAnchor.LowerRight ? TextAnchor.MiddleRight
				: TextAnchor.MiddleCenter;
			for (int i = 0; i < f.Lines.Length; i++)
				UxFont.Text(new Rect(r.x, y + i * pitch, r.width, pitch), Loc.Raw(f.Lines[i]), f.Size,
					color, hAlign, bold, f.Size);
			return h;
		}
	}
}
