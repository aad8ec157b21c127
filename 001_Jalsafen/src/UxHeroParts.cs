using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{

/// <summary>
/// Ux hero art: pixel bitmaps painted at whole physical pixels per texel
/// (point-filtered), plus hero composites built on them. Minted in code from
/// char maps resolved against UxTokens.
///
/// USE: UxHeroParts.Pixels(x, y, tex, texel) / PixelsCentered(center, tex, texel)
/// paint snapped to the physical pixel grid; Get(id) returns the baked
/// texture; Size(tex, texel) is its rect size. Composites: RankBadge, TitleBar,
/// VioletBrackets, Chip, Button, Tab, TwoRuns, Display.
///
/// Baked textures are HideFlags.HideAndDontSave and persist across scenes.
/// </summary>
public static class UxHeroParts
{
	static Dictionary<char, Color> ink;
	private static System.Collections.Generic.Dictionary<char, UnityEngine.Color> Ink
	{
		get
		{
			// The table is built on first access rather than at type initialisation, so UxTokens
			// is only read when art is first baked.
			if (ink == null)
			{
				var d = new Dictionary<char, Color>();
				d['o'] = UxTokens.Navy900; d['I'] = UxTokens.Ivory; d['m'] = UxTokens.Muted;
				d['C'] = UxTokens.Gold; d['h'] = UxTokens.GoldHi; d['c'] = UxTokens.GoldLo;
				d['V'] = UxTokens.Violet300; d['v'] = UxTokens.Violet500;
				d['u'] = UxTokens.Violet700; d['k'] = UxTokens.VioletInk;
				d['S'] = UxTokens.Steel; d['T'] = UxTokens.SteelHi; d['G'] = UxTokens.Success;
				ink = d;
			}
			return ink;
		}
	}

	// ---- data (char maps, row 0 = top) -----------------------------------
	// The settings cog, the exit arrow, the plus, the paw, the trophy, the pin,
	// the clock, the trash can, the shields, the mail, the marker and the
	// violet corner bracket.

	static readonly System.Collections.Generic.Dictionary<string, string[]> Maps =
		new System.Collections.Generic.Dictionary<string, string[]>
	{
		["gear"] = new[]
		{
			"....CCC....",
			".CC.CCC.CC.",
			".CCCCCCCCC.",
			"..CCC.CCC..",
			"CCCC...CCCC",
			"CCCC...CCCC",
			"CCCC...CCCC",
			"..CCC.CCC..",
			".CCCCCCCCC.",
			".CC.CCC.CC.",
			"....CCC....",
		},

		["exit"] = new[]
		{
			"IIIIII.....",
			"I....I.....",
			"I....I..I..",
			"I.......II.",
			"I..IIIIIIII",
			"I.......II.",
			"I....I..I..",
			"I....I.....",
			"IIIIII.....",
		},

		["plus"] = new[]
		{
			"..III..",
			"..III..",
			"IIIIIII",
			"IIIIIII",
			"IIIIIII",
			"..III..",
			"..III..",
		},

		["plus-muted"] = new[]
		{
			"..mmm..",
			"..mmm..",
			"mmmmmmm",
			"mmmmmmm",
			"mmmmmmm",
			"..mmm..",
			"..mmm..",
		},

		["paw"] = new[]
		{
			"...CC.CC...",
			"..CCC.CCC..",
			"...CC.CC...",
			".CC.....CC.",
			"CCC.....CCC",
			".CC..C..CC.",
			"....CCC....",
			"...CCCCC...",
			"..CCCCCCC..",
			"...CCCCC...",
		},

		["trophy"] = new[]
		{
			"CCCCCCCCCCC",
			"C.ChhhhhC.C",
			"C.ChCCCCC.C",
			".CCCCCCCCC.",
			"..CCCCCCC..",
			"...CCCCC...",
			"....cCc....",
			"....cCc....",
			"...CCCCC...",
			"..ccccccc..",
		},

		["pin"] = new[]
		{
			".CCCCC.",
			"CCCCCCC",
			"CC...CC",
			"CC...CC",
			"CCCCCCC",
			".CCCCC.",
			"..CCC..",
			"..CCC..",
			"...C...",
			"...C...",
		},

		["clock"] = new[]
		{
			"..CCCCC..",
			".C.....C.",
			"C...C...C",
			"C...C...C",
			"C...CCC.C",
			"C.......C",
			"C.......C",
			".C.....C.",
			"..CCCCC..",
		},

		["trash"] = new[]
		{
			"...III...",
			"IIIIIIIII",
			".........",
			".IIIIIII.",
			".I.I.I.I.",
			".I.I.I.I.",
			".I.I.I.I.",
			".I.I.I.I.",
			".IIIIIII.",
		},

		["shield"] = new[]
		{
			"CCCCCCCCCC",
			"ChhhhCCCCC",
			"ChhhhCCCCC",
			"ChhhhCCCCC",
			"ChhhhCCCCC",
			".ChhhCCCC.",
			".ChhhCCCC.",
			"..ChhCCC..",
			"...ChCC...",
			"....CC....",
		},

		["shield-ok"] = new[]
		{
			"GGGGGGGGGG",
			"GIIIIGGGGG",
			"GIIIIGGGGG",
			"GIIIIGGGGG",
			"GIIIIGGGGG",
			".GIIIGGGG.",
			".GIIIGGGG.",
			"..GIIGGG..",
			"...GIGG...",
			"....GG....",
		},

		["mail"] = new[]
		{
			"IIIIIIIIIII",
			"II.......II",
			"I.I.....I.I",
			"I..I...I..I",
			"I...III...I",
			"I.........I",
			"I.........I",
			"IIIIIIIIIII",
		},

		// A marker: a solid Violet300 arrowhead pointing right.
		["marker"] = new[]
		{
			"V.....",
			"VV....",
			"VVV...",
			"VVVV..",
			"VVVVV.",
			"VVVV..",
			"VVV...",
			"VV....",
			"V.....",
		},

		// The top-left corner bracket in three strokes: VioletInk outline,
		// then Violet300 and Violet500 inner strokes.
		["vbracket"] = new[]
		{
			"kkkkkkkkkk",
			"kVVVVVVVVk",
			"kVvvvvvvvk",
			"kVvkkkkkkk",
			"kVvk......",
			"kVvk.I....",
			"kVvk......",
			"kVvk......",
			"kVvk......",
			"kkkk......",
		},
	};

	static readonly System.Collections.Generic.Dictionary<string,
		UnityEngine.Texture2D> baked =
		new System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D>();

	// Reload resets the registry and textures destroyed by a reload are stale.
	[UnityEngine.RuntimeInitializeOnLoadMethod(
		UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetState()
	{
		// A reload with domain reload off keeps the static state. These textures are destroyed
		// before the registry forgets them, so they do not leak.
		foreach (var t in baked.Values)
		{
			if (t) Object.Destroy(t);
		}
		baked.Clear();
		// The ink table is rebuilt on next use, so it picks up UxTokens values from the new
		// session.
		ink = null;
		wraps.Clear();
	}

	// ---- bake ------------------------------------------------------------

	/// Baked art, minted from its char map on first use. Ids: gear, exit, plus,
	/// plus-muted, paw, trophy, pin, clock, trash, marker, shield, shield-ok, mail,
	/// diamond, vbracket-tl/-tr/-bl/-br.
	public static UnityEngine.Texture2D Get(string id)
	{
		// Destroyed Unity textures compare false, so a cached entry that was destroyed falls
		// through and is rebaked instead of being returned.
		if (baked.TryGetValue(id, out var t) && t) return t;
		// The diamond is computed rather than mapped, so it has its own baker; that baker stores
		// it under "diamond", which the lookup above then finds.
		if (id == "diamond") return Diamond();

		// Corners are the vbracket mirrored, so they can never drift
		// out of sync with each other.
		string key = id.StartsWith("vbracket") ? "vbracket" : id;
		// An unknown id returns null, and Pixels and Size treat a null texture as nothing to draw
		// and zero size.
		if (!Maps.TryGetValue(key, out var map)) return null;
		// -tr mirrors columns, -bl mirrors rows, and -br mirrors both.
		return Bake(id, map, Ink, flipX: id.EndsWith("-tr") || id.EndsWith("-br"),
			flipY: id.EndsWith("-bl") || id.EndsWith("-br"));
	}

	/// Bitmaps baked into tiny textures; mapped pixels are opaque, the rest transparent.
	public static UnityEngine.Texture2D Bake(string id, string[] m,
		System.Collections.Generic.Dictionary<char, UnityEngine.Color> colours,
		bool flipX = false, bool flipY = false)
	{
		// This returns the cached texture for the id even when a different map is passed, so each
		// id must always stand for one map.
		if (baked.TryGetValue(id, out var t) && t) return t;
		// The width comes from row 0. Shorter rows leave their missing columns transparent, and
		// extra characters past that width are ignored.
		int w = m[0].Length, h = m.Length;
		var px = new UnityEngine.Color32[w * h];
		for (int row = 0; row < h; row++)
		{
			for (int col = 0; col < w; col++)
			{
				// Flipping only changes which source cell is read. The destination index stays the
				// same, so a mirrored texture keeps the same size.
				int sc = flipX ? w - 1 - col : col, sr = flipY ? h - 1 - row : row;
				// Any character missing from the colour table, such as '.', stays at the default
				// Color32, which is fully transparent.
				if (sc >= m[sr].Length || !colours.TryGetValue(m[sr][sc], out var c)) continue;
				var px32 = (UnityEngine.Color32)c;
				px32.a = 255;  // solid: the composite has a transparent margin
				// Texture rows count from the bottom, so char row 0 goes to texture row h-1. In a
				// 9-row map, row 0 lands at texture row 8.
				px[(h - 1 - row) * w + col] = px32;  // char row 0 is the top
			}
		}
		var tex = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false)
		{
			name = "UxHero " + id, filterMode = UnityEngine.FilterMode.Point,
			wrapMode = UnityEngine.TextureWrapMode.Clamp,
			hideFlags = UnityEngine.HideFlags.HideAndDontSave,
		};
		// Apply with makeNoLongerReadable set to true drops the CPU copy, so the pixels of a baked
		// texture cannot be read back or edited afterwards.
		tex.SetPixels32(px); tex.Apply(false, true);
		baked[id] = tex;
		return tex;
	}

	// The rank-badge plate: a 49x39 diamond in concentric bands from the edge
	// inward (Navy900, SteelHi, Steel, Navy900, Steel), the body Navy700 above
	// the middle row and Navy800 below it.
	static UnityEngine.Texture2D Diamond()
	{
		// d runs from 1 at the centre to 0 on the diamond's outline. Scaled by 24.5, each band is
		// about one texel wide along a row.
		float cx = 24, cy = 19, arms = 24.5f, arm = 19.5f;
		var px = new UnityEngine.Color32[49 * 39];
		for (int r = 0; r < 39; r++)
		{
			for (int c = 0; c < 49; c++)
			{
				float d = 1f - (Mathf.Abs(c - cx) / arms + Mathf.Abs(r - cy) / arm);
				if (d <= 0) continue;
				// At the centre (24,19), d is 1 and zone is 24, which gives the body colour. At
				// the left tip (0,19), d is 1 - 24/24.5 ≈ 0.02 and zone is 0, which gives the
				// Navy900 rim.
				int zone = (int)(d * arms);
				var col = zone == 4 ? UxTokens.Steel
					: zone == 3 ? UxTokens.Navy900
					: zone == 2 ? UxTokens.Steel
					: zone == 1 ? UxTokens.SteelHi
					: zone == 0 ? UxTokens.Navy900
					: (r < cy ? UxTokens.Navy700 : UxTokens.Navy800);
				var px32 = (UnityEngine.Color32)col;
				px32.a = 255;  // solid: the composite has a transparent margin
				// This is the same bottom-up flip as in Bake, with a fixed 49x39 size.
				// RankBadgeHeight relies on the 39.
				px[(38 - r) * 49 + c] = px32;  // row 38 is the top
			}
		}
		var tex = new UnityEngine.Texture2D(49, 39, UnityEngine.TextureFormat.RGBA32, false)
		{
			name = "UxHero diamond", filterMode = UnityEngine.FilterMode.Point,
			wrapMode = UnityEngine.TextureWrapMode.Clamp,
			hideFlags = UnityEngine.HideFlags.HideAndDontSave,
		};
		tex.SetPixels32(px); tex.Apply(false, true);
		baked["diamond"] = tex;
		return tex;
	}

	// ---- composites --------------------------------------------------------

	/// Paint a baked bitmap at a whole number of physical pixels per texel.
	/// texel: the model texel size in the caller's UI space. The matrix
	/// translation is rounded too, so the art lands on the physical pixel grid.
	/// Paint only: outside a Repaint event this is a no-op.
	static bool Painting =>
		UnityEngine.Event.current != null
		&& UnityEngine.Event.current.type == UnityEngine.EventType.Repaint;

	public static void Pixels(float x, float y, UnityEngine.Texture2D tex, float texel)
	{
		if (!Painting || !tex) return;
		var matrix = UnityEngine.GUI.matrix;
		float scale = UxFont.Scale;
		// Each texel becomes a whole number of physical pixels, never fewer than one. For example,
		// texel 1.5 at scale 1.25 gives 1.875, which rounds to 2.
		float edge = Mathf.Max(1, Mathf.Round(texel * scale));
		// The origin is mapped to screen space first, so it can be rounded to whole pixels below
		// once the matrix is set to identity.
		var o = matrix.MultiplyPoint3x4(new UnityEngine.Vector3(x, y, 0));
		// DrawTexture tints by GUI.color; the hero art carries its own colours,
		// so only the alpha of GUI.color is kept.
		var tint = UnityEngine.GUI.color;
		// With an identity matrix, the rect below is in physical pixels, so any scaling in the
		// matrix cannot stretch texels onto fractional pixels.
		UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.identity;
		UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, tint.a);
		try
		{
			UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(
				Mathf.Round(o.x), Mathf.Round(o.y),
				tex.width * edge, tex.height * edge), tex);
		}
		finally
		{
			UnityEngine.GUI.matrix = matrix;
			UnityEngine.GUI.color = tint;
		}
	}

	/// Display size of a baked texture at its texel scale (caller space).
	public static UnityEngine.Vector2 Size(UnityEngine.Texture2D tex, float texel)
	{
		if (!tex) return UnityEngine.Vector2.zero;
		// This size uses UxDraw.Texel, while Pixels computes its own edge from UxFont.Scale.
		// Centring and placement assume the two agree.
		float e = UxDraw.Texel(texel);
		return new UnityEngine.Vector2(tex.width * e, tex.height * e);
	}

	public static void PixelsCentered(UnityEngine.Vector2 c, UnityEngine.Texture2D tex, float texel)
	{
		var s = Size(tex, texel);
		Pixels(c.x - s.x / 2, c.y - s.y / 2, tex, texel);
	}

	/// Arms 10 texels long, placed 2 texels outward off each corner.
	public static void VioletBrackets(UnityEngine.Rect r, float texel)
	{
		// Each corner texture is 10 texels square. Subtracting a from xMax and yMax makes the
		// right and bottom corners end j beyond the rect, just as the left and top corners start j
		// before it.
		float e = UxDraw.Texel(texel), a = 10 * e, j = e * 2;
		Pixels(r.x - j,          r.y - j,          Get("vbracket-tl"), texel);
		Pixels(r.xMax + j - a,   r.y - j,          Get("vbracket-tr"), texel);
		Pixels(r.x - j,          r.yMax + j - a,   Get("vbracket-bl"), texel);
		Pixels(r.xMax + j - a,   r.yMax + j - a,   Get("vbracket-br"), texel);
	}

	// Display text with its alpha multiplied by the current GUI fade.
	public static float Display(UnityEngine.Rect r, string text, float px, UnityEngine.Color color,
		UnityEngine.TextAnchor align = UnityEngine.TextAnchor.MiddleCenter, bool shadow = true,
		float floorPx = 1.5f)
	{
		// Multiplying by GUI.color.a lets text fade together with the art drawn in the same pass.
		color.a *= UnityEngine.GUI.color.a;  // fade band must reach the text
		return UxFont.Display(r, text, px, color, align, shadow, floorPx);
	}

	// ---- cached composites -----------------------------------------------

	// Word-wrap measurement cache for TextWrap, WrapLines and Chip, bounded
	// to 16 distinct (text, width, size, cap, bold) keys.
	struct WrapEntry
	{
		public string Text;
		public float Width;
		public int Size;
		public int Max;
		public bool Bold;
		public string[] Lines;
	}

	static readonly System.Collections.Generic.List<WrapEntry> wraps =
		new System.Collections.Generic.List<WrapEntry>();

	static readonly System.Collections.Generic.List<string> wrapScratch =
		new System.Collections.Generic.List<string>();

	// Word-wrap to at most maxLines; the last line is fitted to the width
	// instead of clipping. Returns the block height consumed.
	public static float TextWrap(UnityEngine.Rect r, string text, int size,
		UnityEngine.Color color, int maxLines, bool bold = false)
	{
		// A null localisation becomes an empty string, which wraps to zero lines, so nothing is
		// drawn and the height is 0.
		var lines = Wrap(Loc.T(text) ?? "", r.width, size, bold, maxLines);
		float lh = Mathf.Ceil(UxFont.LineHeight(size, bold));
		for (int i = 0; i < lines.Length; i++)
			UxFont.Text(new UnityEngine.Rect(r.x, r.y + i * lh, r.width, lh),
				lines[i], size, color,
				UnityEngine.TextAnchor.MiddleLeft, bold, size);
		return lines.Length * lh;
	}

	// Lines TextWrap would produce at the same width/size/cap/bold.
	public static int WrapLines(string text, float width, int size, int maxLines,
		bool bold = false)
	{
		return Wrap(Loc.T(text) ?? "", width, size, bold, maxLines).Length;
	}

	// Memoized wrap, keyed by the already-localised text together with width,
	// size, cap and bold.
	static string[] Wrap(string s, float width, int size, bool bold, int maxLines)
	{
		for (int i = 0; i < wraps.Count; i++)
		{
			var e = wraps[i];
			// Widths within 0.01 count as equal, so sub-pixel layout jitter still hits the cache.
			// The reference check skips the string compare for the same instance.
			if (e.Size == size && e.Bold == bold && e.Max == maxLines
				&& Mathf.Abs(e.Width - width) < 0.01f
				&& (ReferenceEquals(e.Text, s) || e.Text == s))
				return e.Lines;
		}
		wrapScratch.Clear();
		int start = 0, n = s.Length;
		// If maxLines is 0 or less, no lines are produced and an empty array is cached.
		while (start < n && wrapScratch.Count < maxLines)
		{
			while (start < n && s[start] == ' ') start++;
			if (start >= n) break;
			// fit holds the end index of the longest run of whole words that fits. It stays -1
			// when even the first word is too wide.
			int fit = -1, scan = start;
			while (true)
			{
				int sp = scan;
				while (sp < n && s[sp] != ' ') sp++;
				if (UxFont.Width(s.Substring(start, sp - start), size, bold) > width) break;
				fit = sp;
				if (sp >= n) break;
				scan = sp + 1;
			}
			// The final allowed line takes all the remaining text, fitted to the width, instead of
			// wrapping further. This is how overflow is shown.
			if (wrapScratch.Count == maxLines - 1)
			{
				wrapScratch.Add(UxFont.FitString(s.Substring(start).TrimEnd(),
					width, size, bold));
				start = n;
			}
			else if (fit < 0)
			{
				int sp = start;
				while (sp < n && s[sp] != ' ') sp++;
				wrapScratch.Add(UxFont.FitString(s.Substring(start, sp - start),
					width, size, bold));
				start = sp;
			}
			else
			{
				// The line ends before the space. Leading spaces of the next line are skipped at
				// the top of the loop.
				wrapScratch.Add(s.Substring(start, fit - start));
				start = fit;
			}
		}
		var lines = new string[wrapScratch.Count];
		for (int i = 0; i < lines.Length; i++) lines[i] = Loc.Raw(wrapScratch[i]);
		// Clearing everything at 16 keeps the scan linear and bounded. Alternating among more than
		// 16 keys simply re-wraps.
		if (wraps.Count >= 16) wraps.Clear();  // bounded: a fixed UI's distinct keys
		wraps.Add(new WrapEntry { Text = s, Width = width, Size = size,
			Bold = bold, Max = maxLines, Lines = lines });
		return lines;
	}

	/// Two adjacent runs on one line joined by a muted separator: the size
	/// shrinks down to floor, then the first run is fitted. Returns the size used.
	public static int TwoRuns(UnityEngine.Rect r, string a, UnityEngine.Color aColor, bool aBold,
		string b, bool bBold, int size, int floor = 13)
	{
		string sep = " · ";
		int s = size;
		float wa = UxFont.Width(a, s, aBold),
			ws = UxFont.Width(sep, s, bBold),
			wb = UxFont.Width(b, s, bBold);
		// The size first shrinks one step at a time down to floor. Only after that is run a
		// truncated, and run b is never shortened.
		while (s > floor && wa + ws + wb > r.width)
		{
			s--;
			wa = UxFont.Width(a, s, aBold);
			ws = UxFont.Width(sep, s, bBold);
			wb = UxFont.Width(b, s, bBold);
		}
		if (wa + ws + wb > r.width)
		{
			// Run a gets whatever width b and the separator leave, and never less than zero.
			a = UxFont.FitString(a, Mathf.Max(0, r.width - ws - wb), s, aBold);
			wa = UxFont.Width(a, s, aBold);
		}
		// The extra pixel on each run rect keeps rounding from clipping the last glyph.
		UxFont.Text(new UnityEngine.Rect(r.x, r.y, wa + 1, r.height), Loc.Raw(a), s, aColor,
			UnityEngine.TextAnchor.MiddleLeft, aBold, s);
		UxFont.Text(new UnityEngine.Rect(r.x + wa, r.y, ws + 1, r.height), sep, s, UxTokens.Muted,
			UnityEngine.TextAnchor.MiddleLeft, bBold, s);
		UxFont.Text(new UnityEngine.Rect(r.x + wa + ws, r.y, Mathf.Max(0, r.xMax - r.x - wa - ws), r.height),
			Loc.Raw(b), s, UxTokens.Ivory,
			UnityEngine.TextAnchor.MiddleLeft, bBold, s);
		return s;
	}

	/// Tooltip above an anchor, width capped at maxWidth. Returns the chip rect.
	public static UnityEngine.Rect Chip(UnityEngine.Vector2 anchor, float maxWidth,
		string text, int size, UnityEngine.Color color, bool bold = true, int maxLines = 1)
	{
		string body = Loc.T(text) ?? "";
		float lh = Mathf.Ceil(UxFont.LineHeight(size, bold));
		// The 20 adds padding around the text. The wrap width below is w - 16, to match the
		// 8-pixel inset on each side where the text is drawn.
		float w = Mathf.Min(maxWidth, Mathf.Ceil(UxFont.Width(body, size, bold)) + 20);
		string[] lines = maxLines > 1 ? Wrap(body, w - 16, size, bold, maxLines) : null;
		// The 6 is 3 pixels above and below, matching the r.y + 3 start of the wrapped lines.
		float h = (lines != null ? lines.Length : 1) * lh + 6;
		var r = UxDraw.Snap(new UnityEngine.Rect(anchor.x - w / 2, anchor.y - h, w, h));
		UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2);
		UxDraw.ChamferOutline(r, UxTokens.Steel, UxDraw.Hair);
		if (lines == null)
			UxFont.Text(new UnityEngine.Rect(r.x + 8, r.y, r.width - 16, r.height), Loc.Raw(body),
				size, color, UnityEngine.TextAnchor.MiddleCenter, bold, 13);
		else
			for (int i = 0; i < lines.Length; i++)
				UxFont.Text(new UnityEngine.Rect(r.x + 8, r.y + 3 + i * lh, r.width - 16, lh),
					lines[i], size, color, UnityEngine.TextAnchor.MiddleCenter, bold, 13);
		return r;
	}

	/// Full Ux button: plate via UxDraw.Button, optional baked icon painted on
	/// the grid, display label, group centred in the inset rect.
	///
	/// Group width = icon + gap + label. The label shrinks one physical pixel
	/// at a time until it fits or reaches floorPx.
	public static void Button(UnityEngine.Rect visual, string label, UnityEngine.Texture2D icon,
		UxDraw.Kind kind, UxDraw.State state, float labelPx, float iconTexel,
		UnityEngine.Color? tone = null, float floorPx = 1.5f)
	{
		UxDraw.Button(visual, "", kind, state, labelPx, tone);
		var color = kind == UxDraw.Kind.Premium ? UxTokens.Navy900 : UxTokens.Ivory;
		if (state == UxDraw.State.Disabled) color = tone ?? UxTokens.Muted;
		bool shadow = kind != UxDraw.Kind.Premium && state != UxDraw.State.Disabled;
		var inner = new UnityEngine.Rect(visual.x + 8, visual.y + 2, visual.width - 16, visual.height - 4);
		if (state == UxDraw.State.Pressed) inner.y += UxDraw.Hair;
		var iconSize = icon ? Size(icon, iconTexel) : UnityEngine.Vector2.zero;
		float gap = icon ? 6 : 0;
		float avail = Mathf.Max(0, inner.width - iconSize.x - gap);
		float scale = UxFont.Scale;
		// want is in physical pixels. Limiting floor to want makes the loop end at once when the
		// label is already smaller than floorPx.
		float want = UxFont.Phys(labelPx, scale), floor = Mathf.Min(want,
			UxFont.Phys(floorPx, scale));
		float lw = UxFont.DisplayWidthPhys(label, want) / scale;
		while (lw > avail && want > floor)
		{
			want--;
			lw = UxFont.DisplayWidthPhys(label, want) / scale;
		}
		// A label that still does not fit is given at most the available width, so the group never
		// centres wider than the inset rect.
		if (lw > avail) lw = Mathf.Min(avail, UxFont.Width(Loc.T(label) ?? "", 13, true));
		// Centre the icon+gap+label group.
		float gx = inner.center.x - (iconSize.x + gap + lw) / 2;
		if (icon)
		{
			var was = UnityEngine.GUI.color;
			if (state == UxDraw.State.Disabled)
			{
				// Pixels keeps only the alpha of GUI.color, so dimming is the only way to grey out
				// the icon.
				UnityEngine.GUI.color = new UnityEngine.Color(was.r, was.g, was.b, was.a * 0.45f);
			}
			Pixels(gx, Mathf.Round(inner.center.y - iconSize.y / 2), icon, iconTexel);
			UnityEngine.GUI.color = was;
		}
		float lx = gx + iconSize.x + gap;
		Display(new UnityEngine.Rect(lx, inner.y, Mathf.Max(lw, inner.xMax - lx), inner.height), label,
			want / scale, color, UnityEngine.TextAnchor.MiddleLeft, shadow, floorPx);
	}

	/// Segmented-toggle tab, both states solid.
	public static void Tab(UnityEngine.Rect visual, string label, bool on,
		UxDraw.State state, float px)
	{
		if (on)
			UxDraw.Plate(visual, UxTokens.Violet500, UxTokens.Violet300,
				UxTokens.Violet700, UxTokens.VioletInk);
		else
			UxDraw.Plate(visual,
				state == UxDraw.State.Pressed ? UxTokens.Navy700
				: state == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900,
				state == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700,
				UxTokens.Navy900,
				state == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
		Display(visual, label, px, on ? UxTokens.Ivory : UxTokens.Muted,
			UnityEngine.TextAnchor.MiddleCenter, on, 1.5f);
	}

	/// Dashed frame — 6-texel dashes with 4-texel gaps on the grid, top
	/// corners anchored.
	public static void Dashed(UnityEngine.Rect r, UnityEngine.Color c)
	{
		r = UxDraw.Snap(r);
		float t = UxDraw.Hair, d = UxDraw.Texel(6), gap = UxDraw.Texel(4);
		// Dashes start at the left edge every 10 texels, and the last dash is cut at the right
		// edge.
		for (float x = r.x; x < r.xMax; x += d + gap)
		{
			float w = Mathf.Min(d, r.xMax - x);
			UxDraw.Fill(new UnityEngine.Rect(x, r.y, w, t), c);
			UxDraw.Fill(new UnityEngine.Rect(x, r.yMax - t, w, t), c);
		}
		// The side dashes start after the first dash and gap, because the corner fills below cover
		// the top. They stop above the bottom hair line, which the horizontal dashes already draw.
		for (float y = r.y + d + gap; y < r.yMax - t; y += d + gap)
		{
			float h = Mathf.Min(d, r.yMax - t - y);
			UxDraw.Fill(new UnityEngine.Rect(r.x, y, t, h), c);
			UxDraw.Fill(new UnityEngine.Rect(r.xMax - t, y, t, h), c);
		}
		// anchor the top corners
		UxDraw.Fill(new UnityEngine.Rect(r.x, r.y, t, Mathf.Min(d, r.height)), c);
		UxDraw.Fill(new UnityEngine.Rect(r.xMax - t, r.y, t, Mathf.Min(d, r.height)), c);
	}

	// ---- chrome composites -------------------------------------------------

	/// The title plate rect, centred on the bar; compact has a narrower minimum.
	public static UnityEngine.Rect TitlePlate(UnityEngine.Rect bar, string title,
		float titlePx, bool compact)
	{
		float h = UxDraw.TitlePlateHeight(titlePx, compact);
		float wp = Mathf.Max(compact ? 80f : 96f, UxFont.DisplayWidth(title, titlePx) + 44);
		return UxDraw.Snap(new UnityEngine.Rect(bar.center.x - wp / 2, bar.center.y - h / 2, wp, h));
	}

	/// Gear (left:true) or close (left:false) plate rect, sized to icon and label.
	public static UnityEngine.Rect BarButton(UnityEngine.Rect bar, string label,
		UnityEngine.Texture2D icon, float labelPx, float iconTexel, bool compact, bool left)
	{
		float h = compact ? 28 : 32;
		var isz = Size(icon, iconTexel);
		float w = Mathf.Ceil(12 + isz.x + 6 + UxFont.DisplayWidth(label, labelPx) + 12);
		return UxDraw.Snap(new UnityEngine.Rect(left ? bar.x + 2 : bar.xMax - 2 - w,
			bar.center.y - h / 2, w, h));
	}

	/// Main-menu title bar chrome: a rule with end dots on each side of the
	/// plate when there is room, the title plate, and the crystal at crystalY.
	public static void TitleBar(UnityEngine.Rect bar, UnityEngine.Rect plate, string title,
		float titlePx, float leftEnd, float rightStart, float crystalY, bool compact)
	{
		const float gap = 14;
		// Room for a rule is the smaller of the two sides, so both rules always have the same
		// length.
		float dotMax = Mathf.Min(plate.x - gap - (leftEnd + 18), rightStart - 18 - (plate.xMax + gap));
		float dotW = Mathf.Min(compact ? 56f : 84f, dotMax);
		// At 20 or less, the rules and dots are left out on both sides.
		if (dotW > 20)
		{
			float y = bar.center.y, dot = compact ? 1f : 1.25f;
			UxDraw.HLine(plate.x - gap - dotW, plate.x - gap, y, UxTokens.Steel);
			UxDraw.HLine(plate.xMax + gap, plate.xMax + gap + dotW, y, UxTokens.Steel);
			UxDraw.PixelsCentered(new UnityEngine.Vector2(plate.x - gap - dotW, y), "dot", dot);
			UxDraw.PixelsCentered(new UnityEngine.Vector2(plate.x - gap, y), "dot", dot);
			UxDraw.PixelsCentered(new UnityEngine.Vector2(plate.xMax + gap, y), "dot", dot);
			UxDraw.PixelsCentered(new UnityEngine.Vector2(plate.xMax + gap + dotW, y), "dot", dot);
		}
		UxDraw.Chamfer(plate, UxTokens.Navy900, UxDraw.Hair * 2);
		UxDraw.ChamferOutline(plate, UxTokens.Steel, UxDraw.Hair);
		Display(plate, title, titlePx, UxTokens.Ivory,
			UnityEngine.TextAnchor.MiddleCenter, floorPx: 1.5f);
		UxDraw.PixelsCentered(new UnityEngine.Vector2(plate.center.x, crystalY),
			"gem", compact ? 1.25f : 1.5f);
	}

	/// Diamond plate + trophy + rank chip + tier label. top = diamond's
	/// top centre. Returns the height consumed below top: diamond plus a
	/// 2px gap plus the label line. Caller clamps maxWidth to the panel width.
	public static float RankBadge(UnityEngine.Vector2 top, float texel, int rank, bool loading,
		float maxWidth, bool compact)
	{
		var diamond = Get("diamond");
		var ds = Size(diamond, texel);
		var plate = UxDraw.Snap(new UnityEngine.Rect(top.x - ds.x / 2, top.y, ds.x, ds.y));
		Pixels(plate.x, plate.y, diamond, texel);
		var trophy = Get("trophy");
		// The trophy uses 0.6 of the plate texel, but never less than 1.
		float te = Mathf.Max(1, texel * 0.6f);
		var tz = Size(trophy, te);
		Pixels(Mathf.Round(plate.center.x - tz.x / 2),
			plate.y + plate.height * 0.2f, trophy, te);
		// The gold colour applies only to ranks above 0. Unranked and loading badges use Ivory.
		var gold = rank == 1 ? UxTokens.Gold : rank == 2 ? UxTokens.Ivory
			: rank == 3 ? UxTokens.GoldLo : UxTokens.GoldHi;
		string rankText = rank > 0 ? "#" + rank : loading ? "..." : "UNRANKED";
		int rankSize = rank > 0 ? (compact ? 18 : 20) : (compact ? 13 : 14);
		// Translatable states: # ranks stay literal, words localise.
		string rankDisplay = rank > 0 ? rankText : Loc.T(rankText);
		float rh = Mathf.Ceil(UxFont.LineHeight(rankSize, true));
		float rw = Mathf.Min(maxWidth, Mathf.Ceil(UxFont.Width(rankDisplay, rankSize, true)) + 18);
		var rr = UxDraw.Snap(new UnityEngine.Rect(plate.center.x - rw / 2,
			plate.y + plate.height * 0.58f - rh / 2 - 2, rw, rh + 4));
		UxDraw.Chamfer(rr, UxTokens.Navy900, UxDraw.Hair * 2);
		UxDraw.ChamferOutline(rr, UxTokens.Steel, UxDraw.Hair);
		UxFont.Text(new UnityEngine.Rect(rr.x + 6, rr.y, rr.width - 12, rr.height), Loc.Raw(rankDisplay), rankSize,
			rank > 0 ? gold : UxTokens.Ivory, UnityEngine.TextAnchor.MiddleCenter, true, 13);
		var tier = rank == 1 ? "1ST PLACE" : rank == 2 ? "2ND PLACE" : rank == 3 ? "3RD PLACE"
			: rank > 0 ? "POSITION" : "LEADERBOARD";
		float dy = Mathf.Ceil(UxFont.LineHeight(13, true));
		UxFont.Text(new UnityEngine.Rect(top.x - maxWidth / 2, plate.yMax + 2, maxWidth, dy), tier, 13,
			UxTokens.Muted, UnityEngine.TextAnchor.MiddleCenter, true, 13);
		// This must stay equal to RankBadgeHeight, which predicts it without drawing.
		return plate.height + 2 + dy;
	}

	public static float RankBadgeHeight(float texel) =>
		39 * UxDraw.Texel(texel) + 2 + Mathf.Ceil(UxFont.LineHeight(13, true));
}

}
