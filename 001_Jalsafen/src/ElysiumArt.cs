// elysium-art.cs
// Generative pixel-art for the Elysium theme — the Elysium analogue of maw-art.cs:
// procedural textures by id, plus shared day/night surface materials.
namespace Jalsafen {

using System;
using System.Collections.Generic;
using UnityEngine;

	public static partial class ElysiumArt {

		/// <summary>
		/// Resolves a hex string to a Color via Art.Hex; every palette row, swatch and Look colour
		/// in this class passes through here.
		/// </summary>
		static Color H(string h) => Art.Hex(h);

		/// <summary>
		/// Maps a value to one palette entry after adding a Bayer offset scaled by dither, so
		/// neighbouring pixels near a boundary alternate between two entries instead of leaving a
		/// hard edge. Example: with five colours and a dithered v of 0.5, FloorToInt(2.5) gives
		/// pal[2]; v of exactly 1 gives index 5, which the clamp turns into pal[4].
		/// </summary>
		static Color Ramp(Color[] pal, float v, int x, int y, float dither = 0.16f) {
			v = Mathf.Clamp01(v + Art.Bayer(x, y) * dither);
			int i = Mathf.Clamp(Mathf.FloorToInt(v * pal.Length), 0, pal.Length - 1);
			return pal[i];
		}

		/// <summary>
		/// Each entry is { floor name, day row, night row }; Build matches the name against the
		/// text after "pal_ely_", and Row splits both rows into colours.
		/// </summary>
		static readonly string[][] Palettes = new[] {
			new[] {"meadow",   "24503e 2e664c 3a7e5a 4a9668 5eae7a b8e8a0 a89a80 f2eee2 f0d27a 7a96ff", "6e6678 7a7280 8a8290 9a92a0 a69eac a69eac 7a6e76 9a92a0 ffd27a ff9a34"},
			new[] {"path",     "7e705c 9a8a72 a89a80 b8aa90 c8baa0", "7a7280 8a8290 9a92a0 a69eac b0a8b6"},
			new[] {"river",    "1e5a6a 2a7a8a 3aa0a8 4ac8c8 9af0e8 e8fffb", "2e1a2a 3e2434 3e2434 ff9a34 ffb04a fff2a0"},
			new[] {"bank",     "6e6656 8a7c66 9a8a72 b0a288 c8baa0", "6e6678 7a7280 8a8290 9a92a0 a69eac"},
			new[] {"marble",   "9a9284 b0a896 c4bca8 d4ccb8 8a8aa0", "4a4048 5e5258 726468 86787a 3a3038 ff8a2a"},
			new[] {"gold",     "8a5a1a b8822a e0b04a fff0a0", "2e2420 4a3428 6a4a30 ff8a3a"},
			new[] {"bark",     "3a281c 4a3426 5e4430 74583c 8a6c4a", "3a3036 3a3036 46383e 54444a ff8a2a"},
			new[] {"foliage",  "2a5a44 3a7250 4a8a5c 6aa86e c8e87a", "2e1a24 2e1a24 4a2430 6a2e34 ff8a2a ffb04a"},
			new[] {"blossom",  "3a7250 4a8a5c c4c0b0 d8d4c4 ece6d6 f0d27a", "2e1a24 2e1a24 4a2430 6a2e34 ff8a2a ffb04a"},
			new[] {"boulder",  "8a8478 5a7a3a 6a8a48 a09a8c b8b2a4 cec8b8", "2a2232 3a3044 4a4058 5a5070 9a7ad8"},
			new[] {"skirt",    "6a6458 4a6a34 5a7a3a 847c6c 9a9282 b0a896", "2a2232 2a2232 3a3044 4a4058 4e4258"},
			new[] {"lattice",  "c4bca8 b0a896 9a9284 e0b04a", "7a7290 8a82a0 9a92b0 ffb04a"},
			new[] {"ruin",     "8a7c66 9a8a72 b0a288 c8baa0", "7a7280 8a8290 9a92a0 a69eac"},
			new[] {"terrace",  "b8aa90 c8baa0 d4ccb8 e0b04a", "7a7280 8a8290 9a92a0 ffb04a"},
			new[] {"dais",     "c4bca8 d4ccb8 e0d8c4 e0b04a", "6a6280 7a7290 8a82a0 ffd27a"},
			new[] {"camp",     "9a8a72 b0a288 c8baa0", "9a8a72 b0a288 c8baa0"},
			new[] {"grass",    "24503e 2e664c 3a7e5a 4a9668 5eae7a", "3a3440 4a4450 5a5462 6c6674 ff8a2a"},
			new[] {"glass",    "e8f4f0", "c8fbff"},
			new[] {"porcelain","f2ead8 d8cfbc a89ec0", "2a2232 3a3044 ff8a2a"},
			new[] {"paper",    "f2eee2 d8d4c4 2a2232", "2a2232 3a3044 ffb04a"},
			new[] {"shallows", "1e3a5a 2a4a6a 34567a 3a5a80", "1e3a5a 2a4a6a 34567a 3a5a80"},
			new[] {"garden",   "3a5a44 4a6a50 5a7a5a 8a8a7a a0a090", "6e6678 7a7280 8a8290 9a92a0 a69eac"},
			new[] {"bladehill","3a6a48 4a7e54 5e9460 8a8aa0 f0a050", "6e6678 7a7280 8a8290 9a92a0 ffb04a"},
		};
		// Hand-chosen night hues. A floor listed here keeps its exact hexes; any other floor's
		// night row is passed through NightHex.
		static readonly Dictionary<string, string[]> NightRows = new Dictionary<string, string[]> {
			{ "meadow",     new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "a69eac",
									"a69eac", "7a6e76", "9a92a0", "ffd27a", "ff9a34" } },
			{ "path",       new[] { "7a7280", "8a8290", "9a92a0", "a69eac", "b0a8b6" } },
			{ "bank",       new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "a69eac" } },
			{ "garden",     new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "a69eac" } },
			{ "bladehill",  new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "ffb04a" } },
			{ "ruin",       new[] { "7a7280", "8a8290", "9a92a0", "a69eac" } },
			{ "terrace",    new[] { "7a7280", "8a8290", "9a92a0", "ffb04a" } },
			{ "lattice",    new[] { "7a7290", "8a82a0", "9a92b0", "ffb04a" } },
			{ "dais",       new[] { "6a6280", "7a7290", "8a82a0", "ffd27a" } },
			{ "river",      new[] { "2e1a2a", "3e2434", "3e2434", "ff9a34", "ffb04a", "fff2a0" } },
		};
		/// <summary>
		/// Gives the night colour at index i of a floor's palette strip. A floor with a hand-chosen
		/// row takes entry i, or its last entry once i runs past the end (ruin has four, so i = 6
		/// gives n[3]), and ignores c. Any other floor keeps c, passed through NightHex.
		/// </summary>
		static Color NightSub(string floor, int i, Color c) {
			string[] n;
			if (NightRows.TryGetValue(floor, out n)) return H(n[Mathf.Min(i, n.Length - 1)]);
			return H(NightHex(Hex6(c)));   // any other floor — its night hex, recoloured
		}
		// Night recolouring of single hexes: lamp flames flare warmer, embers die to plum and the
		// darkest tones are lifted. Every other hex is kept as it is.
		static string NightHex(string hex) {
			// Matching is exact, so only lowercase six-digit strings, the form Hex6 produces, can
			// be recoloured.
			switch (hex) {
				case "ff8a2a": case "ff8a3a": case "ff7a1a": return "ff9a34";   // lamp flame — warm flare
				case "e0561a": case "4a1c1c": return "3e2434";                   // ember — dying plum, not char
				case "2e1420":                  return "2e1a2a";                   // ash / lattice shadow
				case "3a2e30": case "3a3034":   return "4a3e40";                   // Elysium's wood/stair dark — never brown
				case "2a2232":                  return "3a3044";                   // near-black — kept legible
			}
			return hex;
		}
		/// <summary>
		/// Converts through Color32 so each channel becomes a byte, then writes it as two lowercase
		/// hex digits in r, g, b order.
		/// </summary>
		static string Hex6(Color c) { Color32 p = c; return p.r.ToString("x2") + p.g.ToString("x2") + p.b.ToString("x2"); }
		/// <summary>
		/// Each single space separates one colour, and colours keep their order; an empty token
		/// would still reach H.
		/// </summary>
		static Color[] Row(string hexes) {
			string[] h = hexes.Split(new[] {' '}, StringSplitOptions.None);
			Color[] o = new Color[h.Length];
			for (int i = 0; i < h.Length; i++) o[i] = H(h[i]);
			return o;
		}

		// "assets/textures/<id>.png" → procedural Texture2D, or null.
		public static Texture2D Build(string id) {
			// A null or empty id yields no texture, as does any id below that matches neither the
			// prefix nor a case.
			if (string.IsNullOrEmpty(id)) return null;
			// Palette strips: the text after the eight-character prefix names the floor. An
			// unknown floor still gets a strip built from two one-colour rows.
			if (id.StartsWith("pal_ely_", StringComparison.Ordinal)) {
				string floor = id.Substring(8);
				for (int i = 0; i < Palettes.Length; i++)
					if (Palettes[i][0] == floor) return Palette(id, Palettes[i][1], Palettes[i][2]);
				return Palette(id, "c4bca8", "4a4250");
			}
			switch (id) {
				case "g_ely_meadow":  return Meadow(id, false);
				case "g_ely_dark":    return Meadow(id, true);
				case "g_ely_path":    return Pavers(id, Row("7e705c 9a8a72 a89a80 b8aa90 c8baa0"), 3101, 11, false);
				case "g_ely_camp":    return Pavers(id, Row("8a7c66 9a8a72 b0a288 c8baa0"), 3111, 16, false);
				case "g_ely_ruin":    return Pavers(id, Row("7a6c58 8a7c66 9a8a72 b0a288 c8baa0"), 3121, 9, true);
				case "g_ely_bank":    return Stones(id);
				case "g_ely_river":    return RiverBed(id);
				case "g_ely_shallows": return Shallows(id);
				case "g_ely_bladehill":return BladeHill(id);
				case "g_ely_garden":   return Garden(id);
				case "g_ely_lattice":  return Lattice(id);
				case "g_ely_terrace":  return Terrace(id);
				case "g_ely_dais":     return Dais(id);
				case "ely_marble": return Grey(id, 4101, 1);
				case "ely_bark":   return Grey(id, 4111, 2);
				case "ely_foliage":return Grey(id, 4121, 3);
				case "ely_bone":   return Grey(id, 4131, 1);
				case "ely_blade":  return Grey(id, 4141, 4);
				case "ely_wtile":  return Grey(id, 4151, 5);
				case "ely_below_day":    return BelowDay(id);
				case "ely_below_night":  return BelowNight(id);
				case "ely_below_layer2": return BelowLayer(id, false);
				case "ely_below_layer2_night":  return BelowLayer(id, true);
				case "ely_flow":   return Flow(id);
				case "ely_fall":   return FallTex(id);
				default: return null;
			}
		}
		/// <summary>
		/// Builds a 16×2 strip with the day colours on row 0 and the night colours on row 1.
		/// Columns past a row's length repeat its last colour, so "glass", with one colour per row,
		/// fills all sixteen texels with it.
		/// </summary>
		static Texture2D Palette(string id, string dayRow, string nightRow) {
			Color[] d = Row(dayRow);
			Color[] n = Row(nightRow);
			string floor = id.Substring(8);
			// Night entries are replaced before the texture is made, so the strip already holds
			// final night hues.
			for (int i = 0; i < n.Length; i++) n[i] = NightSub(floor, i, n[i]);
			return Art.MakeTex(id, 16, 2, (x, y) => { Color[] row = (y == 0) ? d : n; return row[Mathf.Min(x, row.Length - 1)]; }, true);
		}
		static Texture2D Meadow(string id, bool dark) {
			Color[] pal = dark ? Row("1e4030 24503e 2a5a44 2e664c 3a7e5a")
			                   : Row("24503e 2e664c 3a7e5a 4a9668 5eae7a");
			// Dark ground uses its own seeds, so its noise never lines up with the day meadow.
			int seed = dark ? 3011 : 3001;
			Color tip = dark ? pal[3] : H("");
			Color petal = H("f2eee2"), centre = H("f0d27a"), corn = H("7a96ff"), stone = H("a89a80");
			return Art.MakeTex(id, 128, 128, (x, y) => {
				float h = Art.Fbm(x, y, seed, 128, 64, 2);
				float blade = Art.Fbm(x, y, seed + 1, 128, 16, 3);
				// Coarse relief and fine blade noise are blended, weighted 0.45 and 0.5, and
				// ramped; the later steps only overwrite single pixels.
				Color c = Ramp(pal, h * 0.45f + blade * 0.5f + 0.02f, x, y);
				float d = Art.Hash(x, y, seed + 2);
				// Rare hash spikes become tip pixels and rare dips take the darkest shade.
				if (d > 0.955f) c = tip; else if (d < 0.03f) c = pal[0];
				// Dark ground stops here, before flowers, cornflowers and stones are added.
				if (dark) return c;
				// Flowers appear only where a patch of noise is high and the 3×3 cell's shared
				// hash passes. Each chosen cell draws a plus shape: its centre pixel (1,1) gets
				// the centre colour, the arms get petal colour, and the corners keep the grass.
				if (Art.Fbm(x, y, seed + 3, 128, 32, 2) > 0.62f && Art.Hash(x / 3, y / 3, seed + 4) > 0.93f) {
					int px = x % 3, py = y % 3;
					if (px == 1 && py == 1) c = centre; else if (px == 1 || py == 1) c = petal;
				}
				// These overrides run in order, so a pixel that passes both tests ends up as a
				// stone rather than a cornflower.
				if (Art.Hash(x, y, seed + 5) > 0.9985f) c = corn;
				if (Art.Hash(x, y, seed + 6) > 0.997f) c = stone;
				return c;
			}, false);
		}
		/// <summary>
		/// Running-bond pavers of size cell: odd rows shift by half a cell, so joints stagger.
		/// Example: with cell = 11, row 1 shifts by 5 pixels, and x = 6 lands in paver 1 at cx = 0,
		/// a joint.
		/// </summary>
		static Texture2D Pavers(string id, Color[] pal, int seed, int cell, bool mossy) {
			// Joints take the darkest palette colour moved a quarter of the way toward black.
			Color joint = Color.Lerp(pal[0], Color.black, 0.25f);
			Color moss = H("");
			Color flower = H("f2eee2");
			return Art.MakeTex(id, 128, 128, (x, y) => {
				int row = y / cell;
				int off = (row & 1) * (cell / 2);
				int c0 = (x + off) / cell, cx = (x + off) % cell, cy = y % cell;
				bool jt = cx == 0 || cy == 0;
				// Every pixel of one paver shares the per-paver hash, which sets its overall tone;
				// the fbm term adds grain within it.
				float stone = Art.Hash(c0, row, seed) * 0.6f + Art.Fbm(x, y, seed + 1, 128, 16, 2) * 0.4f;
				Color c = Ramp(pal, stone, x, y, 0.12f);
				// Column and row 0 of each paver are joint. On mossy paving, joints inside
				// high-noise patches become moss. Otherwise the first column and row inside the
				// joint are lightened by 8% as an edge highlight.
				if (jt) c = mossy && Art.Fbm(x, y, seed + 2, 128, 32, 2) > 0.55f ? moss : joint;
				else if (cx == 1 || cy == 1) c = Color.Lerp(c, Color.white, 0.08f);
				// Flowers only land on paver faces, never in joints, and only on mossy paving.
				if (mossy && !jt && Art.Hash(x, y, seed + 3) > 0.993f) c = flower;
				return c;
			}, false);
		}
		static Texture2D Stones(string id) {
			// Soft rounded pebbles, NOT a grid of squares: the mortar is a thin contour
			// around a smooth blob field.
			Color[] pal = Row("6e6656 8a7c66 9a8a72 b0a288 c8baa0");
			return Art.MakeTex(id, 64, 64, (x, y) => {
				float blob = Art.Fbm(x, y, 3201, 64, 8, 2);
				float fine = Art.Fbm(x, y, 3202, 64, 32, 2);
				Color c = Ramp(pal, blob * 0.6f + fine * 0.4f, x, y, 0.20f);
				// Only values within 0.03 of the field's midpoint count as mortar, so the mortar
				// follows a contour of the blob noise and stays thin.
				if (Mathf.Abs(blob - 0.5f) < 0.03f) c = pal[0];   // the mortar line between pebbles
				return c;
			}, false);
		}
		static Texture2D RiverBed(string id) {
			Color[] pal = Row("1e5a6a 2a7a8a 3aa0a8 4ac8c8");
			Color caustic = H("");
			return Art.MakeTex(id, 64, 64, (x, y) => {
				// Scaling the noise by 0.9 keeps the ramp from reaching its top colour except
				// through dither.
				Color c = Ramp(pal, Art.Fbm(x, y, 3301, 64, 16, 3) * 0.9f, x, y, 0.14f);
				float r = Art.Fbm(x, y, 3302, 64, 16, 2);
				// Caustic lines trace a narrow contour, ±0.02 around 0.5, of a second noise field.
				if (Mathf.Abs(r - 0.5f) < 0.02f) c = caustic;
				return c;
			}, false);
		}
		static Texture2D Shallows(string id) {
			Color[] pal = Row("1e3a5a 243f60 2a4a6a 30506e 34567a");
			Color cloud = H(""), ripple = H(""), reed = H("");
			return Art.MakeTex(id, 128, 128, (x, y) => {
				float depth = Art.Fbm(x, y, 3401, 128, 64, 3);
				Color c = Ramp(pal, depth, x, y, 0.10f);
				// Cloud strength is stepped in thirds. Example: depth 0.7 gives (0.1 × 5) = 0.5,
				// FloorToInt(1.5) = 1, so cu = 1/3 and the blend is 0.27. Full strength is reached
				// from depth 0.8 on.
				float cu = Mathf.Floor(Mathf.Clamp01((depth - 0.60f) * 5f) * 3f) / 3f;
				if (cu > 0f) c = Color.Lerp(c, cloud, cu * 0.8f);
				// Ripples use the same thin contour trick on finer noise and blend at 60% instead
				// of replacing the colour.
				if (Mathf.Abs(Art.Fbm(x, y, 3402, 128, 16, 2) - 0.5f) < 0.012f) c = Color.Lerp(c, ripple, 0.6f);
				if (Art.Hash(x, y, 3403) > 0.996f) c = reed;
				return c;
			}, false);
		}
		static Texture2D BladeHill(string id) {
			Color[] pal = Row("2e5a40 3a6a48 4a7e54 5e9460 74a870");
			Color flower = H("f0a050"), glint = H(""), steel = H("");
			return Art.MakeTex(id, 128, 128, (x, y) => {
				float blade = Art.Fbm(x, y, 3501, 128, 64, 2) * 0.4f + Art.Fbm(x, y, 3502, 128, 16, 3) * 0.55f;
				Color c = Ramp(pal, blade, x, y, 0.16f);
				// Flowers need both a high patch of noise and a rare hash, so they cluster instead
				// of scattering evenly.
				if (Art.Fbm(x, y, 3503, 128, 32, 2) > 0.66f && Art.Hash(x, y, 3504) > 0.955f) c = flower;
				if (Art.Hash(x, y, 3505) > 0.996f) c = glint;
				if (Art.Hash(x, y, 3506) > 0.997f) c = steel;   // a forgotten blade in the grass
				return c;
			}, false);
		}
		// The gallery's trim garden: clipped-hedge moss with framed stone paths.
		static Texture2D Garden(string id) {
			Color[] moss = Row("2e4a3a 3a5a44 4a6a50 5a7a5a");
			Color[] stone = Row("7a7a6a 8a8a7a 9a9a8a a0a090");
			Color petal = H("f2eee2");
			return Art.MakeTex(id, 128, 128, (x, y) => {
				// The noise threshold splits the texture into stone regions and moss regions; the
				// 12-pixel grid below matters only inside stone.
				bool st = Art.Fbm(x, y, 3601, 128, 32, 2) > 0.55f;
				const int F = 12;                                  // frame period
				int fx = x % F, fy = y % F;
				Color c = st
					? Ramp(stone, Art.Hash(x / F, y / F, 3602) * 0.6f + Art.Fbm(x, y, 3603, 128, 8, 2) * 0.4f, x, y)
					: Ramp(moss, Art.Fbm(x, y, 3604, 128, 16, 3), x, y);
				// Grid lines are drawn only inside stone regions, so moss outlines the stones but
				// no grid shows across open moss.
				if (st && (fx == 0 || fy == 0)) c = moss[1];        // a frame of moss between stones
				if (Art.Hash(x, y, 3605) > 0.995f) c = petal;
				return c;
			}, false);
		}
		static Texture2D Lattice(string id) {
			Color[] pal = Row("9a9284 b0a896 c4bca8 ccc4b0");
			Color seam = H("e0b04a"), bevel = H("");
			return Art.MakeTex(id, 64, 64, (x, y) => {
				// 16-pixel tiles: column or row 0 is the seam and column or row 1 is the bevel.
				// The early returns give the seam priority where they cross.
				int u = x % 16, v = y % 16;
				if (u == 0 || v == 0) return seam;
				if (u == 1 || v == 1) return bevel;
				return Ramp(pal, Art.Hash(x / 16, y / 16, 3701) * 0.5f + Art.Fbm(x, y, 3702, 64, 8, 2) * 0.5f, x, y, 0.10f);
			}, false);
		}
		static Texture2D Terrace(string id) {
			Color[] pal = Row("a89a80 b8aa90 c8baa0 d4ccb8");
			Color vein = H("e0b04a"), vein2 = H("b8822a"), course = H("");
			return Art.MakeTex(id, 128, 128, (x, y) => {
				Color c = Ramp(pal, Art.Fbm(x, y, 3801, 128, 32, 3), x, y, 0.12f);
				// Veins trace the 0.5 contour of a broad noise field. Within 0.008 they are solid
				// vein colour; out to 0.016 they are a 35% tint, which softens their edge.
				float v = Mathf.Abs(Art.Fbm(x, y, 3802, 128, 64, 3) - 0.5f);
				if (v < 0.008f) c = vein; else if (v < 0.016f) c = Color.Lerp(c, vein2, 0.35f);
				// Every 32nd row is blended half toward the course colour, giving four courses
				// down the 128-pixel texture.
				if (y % 32 == 0) c = Color.Lerp(c, course, 0.5f);
				return c;
			}, false);
		}
		static Texture2D Dais(string id) {
			Color[] pal = Row("c4bca8 d4ccb8 e0d8c4");
			Color joint = H("b0a896"), fleck = H("e0b04a");
			return Art.MakeTex(id, 64, 64, (x, y) => {
				// Joints fall every 32 pixels, so the 64-pixel texture holds 2×2 slabs, and a
				// joint pixel returns before any noise is sampled.
				if (x % 32 == 0 || y % 32 == 0) return joint;
				// Each slab's shared hash sets 40% of its tone and fine noise the rest.
				Color c = Ramp(pal, Art.Hash(x / 32, y / 32, 3901) * 0.4f + Art.Fbm(x, y, 3902, 64, 8, 2) * 0.6f, x, y, 0.10f);
				if (Art.Hash(x, y, 3903) > 0.996f) c = fleck;
				return c;
			}, false);
		}
		/// <summary>
		/// Greyscale detail textures; kind selects the pattern, and v picks one of four tones, from
		/// tone 0 (brightest) to tone 3 (darkest).
		/// </summary>
		static Texture2D Grey(string id, int seed, int kind) {
			float[] tones = { 1.0f, 0.92f, 0.84f, 0.74f };
			return Art.MakeTex(id, 32, 32, (x, y) => {
				// Shading gradient: sh rises with y and falls by a smaller amount with x. At
				// (0,31) it is 1.0; at (31,0) it is 0.55 − 0.1575 = 0.3925. Less light means a
				// larger v and so a darker tone.
				float sh = 0.55f + 0.45f * (y / 31f - x / 31f * 0.35f);
				float n = Art.Fbm(x, y, seed, 32, 8, 2);
				float v;
				switch (kind) {
					// Kind 1 forces v to 3.2 on a thin vein contour, the darkest tone; kind 2
					// makes sine stripes wobbled by noise; kind 3 uses coarse noise blotches; kind
					// 4 adds diagonal lines where (x+y) is a multiple of 7; the default draws an
					// 8-pixel dark grid.
					case 1: v = (1f - sh) * 1.6f + n; if (Mathf.Abs(Art.Fbm(x, y, seed+1, 32, 16, 2) - 0.5f) < 0.03f) v = 3.2f; break;
					case 2: v = Mathf.Abs(Mathf.Sin((x + n * 6f) * 0.9f)) * 2.0f + (1f - sh); break;
					case 3: v = Art.Fbm(x, y, seed + 2, 32, 4, 2) * 2.4f + (1f - sh) * 1.2f; break;
					case 4: v = (1f - sh) * 2.0f + ((x + y) % 7 == 0 ? 1.5f : 0f); break;
					default: v = (x % 8 == 0 || y % 8 == 0) ? 3.0f : (1f - sh) * 1.8f + n * 0.8f; break;
				}
				// FloorToInt is clamped to the four tones, so values of 4 and above still give
				// tone 3.
				float t = tones[Mathf.Clamp(Mathf.FloorToInt(v), 0, 3)];
				return new Color(t, t, t, 1f);
			}, false);
		}
		static Texture2D BelowDay(string id) {
			Color[] bands = new Color[SkyBandHex.Length];
			for (int i = 0; i < bands.Length; i++) bands[i] = H(SkyBandHex[i]);
			Color shade = H(""), body = H(""), lit = H("ffeccc");
			return Art.MakeTex(id, 512, 512, (x, y) => {
				float drift = Art.Fbm(x, y, 5201, 512, 256, 2);
				// Broad drift picks a sky band. (drift − 0.25) / 0.5 is clamped to 0–1, then
				// scaled by 3.99. Example: drift 0.5 gives 0.5 × 3.99 = 1.995, so band 1.
				Color c = bands[Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01((drift - 0.25f) / 0.50f) * 3.99f), 0, 4)];
				float cloud = Art.Fbm(x, y, 5202, 512, 128, 4);
				// Cloud cover is stepped in quarters, and pixels below the threshold keep the
				// plain band colour.
				float cu = Mathf.Floor(Mathf.Clamp01((cloud - 0.52f) * 5f) * 4f) / 4f;
				if (cu <= 0.0f) return c;
				// Sampling the same cloud noise shifted by (6,9) and subtracting tells which side
				// of a cloud a pixel is on: a rise above 0.01 draws the lit colour, a fall below
				// −0.01 draws shade, anything between draws body.
				float lit2 = Art.Fbm(x + 6, y + 9, 5202, 512, 128, 4) - cloud;
				return Color.Lerp(c, lit2 > 0.01f ? lit : lit2 < -0.01f ? shade : body, cu * 0.9f);
			}, false);
		}
		static Texture2D BelowNight(string id) {
			Color[] blood = new Color[BloodHex.Length];
			// Multiplying a Color by a float also scales alpha, so alpha is set back to 1 after
			// dimming.
			for (int i = 0; i < blood.Length; i++) { Color c = H(BloodHex[i]) * 0.6f; c.a = 1; blood[i] = c; }   // sampled then dimmed — the blood well
			Color crust = H(""), crustLight = H(""), core = H(NightHex("ff8a2a")), star = H("");
			return Art.MakeTex(id, 512, 512, (x, y) => {
				float v = Art.Fbm(x, y, 5301, 512, 256, 2);
				// (v − 0.2) / 0.6 is clamped to 0–1 and scaled by 6.99, which spreads v over the
				// seven swatches; v at or below 0.2 gives the darkest one.
				Color c = blood[Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01((v - 0.2f) / 0.6f) * 6.99f), 0, 6)];
				// Inside high-noise patches, the blood colour is replaced by a crust that is
				// stepped in thirds between two shades. A thin contour through the crust is drawn
				// in the night flame colour that NightHex gives for "ff8a2a".
				if (Art.Fbm(x, y, 5302, 512, 128, 3) > 0.6f) {
					c = Color.Lerp(crust, crustLight, Mathf.Floor(Art.Fbm(x, y, 5303, 512, 32, 2) * 3f) / 3f);
					if (Mathf.Abs(Art.Fbm(x, y, 5304, 512, 64, 3) - 0.5f) < 0.012f) c = core;
				}
				// Stars only tint, at 60%, so they keep some of the colour beneath them.
				if (Art.Hash(x, y, 5305) > 0.9975f) c = Color.Lerp(c, star, 0.6f);
				return c;
			}, false);
		}
		static Texture2D BelowLayer(string id, bool night) {
			return Art.MakeTex(id, 128, 128, (x, y) => {
				// Day and night layers use different seeds, so the night pattern does not trace
				// the day clouds.
				float v = Art.Fbm(x, y, night ? 5402 : 5401, 128, 32, 3);
				if (!night) {
					// By day the layer is an alpha-only cloud overlay: cover is stepped in thirds
					// and capped at 0.45 alpha, and below v 0.58 it is fully transparent.
					float cu = Mathf.Floor(Mathf.Clamp01((v - 0.58f) * 4f) * 3f) / 3f * 0.45f;
					return new Color(1f, 0.98f, 0.95f, cu);
				}
				float d = Mathf.Abs(v - 0.5f);
				// By night only contour bands of the noise show: 0.80 alpha within 0.014 of 0.5,
				// 0.36 alpha out to 0.032, transparent elsewhere. The inner band also gets a
				// different colour.
				float w = d < 0.014f ? 0.80f : d < 0.032f ? 0.36f : 0f;
				return d < 0.014f ? new Color(1f, 0.69f, 0.29f, w) : new Color(1f, 0.604f, 0.204f, w);
			}, false);
		}
		static Texture2D Flow(string id) {
			Texture2D t = Art.MakeTex(id, 16, 64, (x, y) => {
				// Ribbon is 0 at the edges and near 1 at the centre columns. Example: x = 0 gives
				// 1 − 0.9375 = 0.0625, and x = 7 gives 0.9375.
				float ribbon = 1f - Mathf.Abs((x + 0.5f) / 16f - 0.5f) * 2f;
				// Multiplying x by 4 makes the noise change faster across the strip than along it,
				// stretching streaks lengthwise.
				float s = Art.Fbm(x * 4, y, 6101, 64, 16, 2);
				// Red holds brightness, streak-boosted and faded toward the edges by ribbon × 3.
				// Green holds a per-texel hash. Blue is unused.
				return new Color(Mathf.Clamp01(0.45f + ribbon * 0.25f + (s > 0.62f ? 0.32f : 0f)) * Mathf.Clamp01(ribbon * 3f), Art.Hash(x, y, 6102), 0f, 1f);
			}, false);
			// Bilinear filtering is set after MakeTex, so it replaces whatever filter mode MakeTex
			// chose.
			t.filterMode = FilterMode.Bilinear; return t;
		}
		static Texture2D FallTex(string id) {
			Texture2D t = Art.MakeTex(id, 16, 64, (x, y) => {
				float ribbon = 1f - Mathf.Abs((x + 0.5f) / 16f - 0.5f) * 2f;
				// Foam is hashed with y fixed at 0, so a whole column is either foamed or not,
				// which gives vertical streaks down the fall.
				float foam = Art.Hash(x, 0, 6201) > 0.5f ? 0.3f : 0f;
				return new Color(Mathf.Clamp01(0.4f + foam + ribbon * 0.25f) * Mathf.Clamp01(ribbon * 2.5f), Art.Hash(x, y, 6202), 0f, 1f);
			}, false);
			t.filterMode = FilterMode.Bilinear; return t;
		}

		// SHARED surface materials: each named surface gets a day/night pair of materials,
		// built once and cached.
		struct Look { public string tex, hex, emit; public float k, smooth; public bool metal; }

		/// <summary>
		/// Plain look with no emission, since emit stays null and k stays 0.
		/// </summary>
		static Look L(string tex, string hex, float smooth = 0.05f) { return new Look { tex = tex, hex = hex, smooth = smooth }; }
		static Look E(string tex, string hex, string emit, float k) { return new Look { tex = tex, hex = hex, emit = emit, k = k, smooth = 0.05f }; }
		/// <summary>
		/// Gold metal look, unlit, with the default smoothness of 0.
		/// </summary>
		static Look G(string hex) { return new Look { tex = "metal_gold", hex = hex, metal = true }; }

		/// <summary>
		/// Builds the [day, night] material pair for one surface name: a is day and b is night. An
		/// unknown name gets the plain marble fallback pair instead of failing.
		/// </summary>
		static Material[] BuildRow(string s) {
			Look a, b;
			switch (s) {
				// --- swatches -------------------------------------------------
				case "crack":   a = L("ely_marble", "d4ccb8"); b = E("ely_marble", "c8783a", "ff8a2a", 0.85f); break;
				case "gold":    a = G("e0b04a"); b = E("ely_marble", "4a3428", "ff8a3a", 0.12f); break;
				case "bark":    a = L("ely_bark", "5e4430"); b = L("ely_bark", "46383e"); break;
				case "foliage": a = L("ely_foliage", "4a8a5c"); b = L("ely_foliage", "4a2430"); break;
				case "foliage2":a = L("ely_foliage", "6aa86e"); b = L("ely_foliage", "6a2e34"); break;
				case "bud":     a = L("ely_foliage", "f0d27a"); b = E("ely_foliage", "ffb04a", "ffb04a", 1f); break;
				case "blossom": a = L("ely_foliage", "ece6d6"); b = L("ely_foliage", "4a2430"); break;
				case "asphodel":a = L("ely_foliage", "f2eee2"); b = L("ely_foliage", "7a7280"); break;
				case "lily":    a = L("ely_foliage", "5eae7a"); b = E("ely_foliage", "99263f", "8a1a3a", 0.35f); break;
				case "stem":    a = L("ely_foliage", "3a7e5a"); b = L("ely_foliage", "5a5260"); break;
				case "boulder": a = L("ely_marble", "a09a8c"); b = L("ely_marble", "4a4058"); break;
				case "skirt":   a = L("ely_marble", "847c6c"); b = L("ely_marble", "3a3044"); break;
				case "paper":   a = L("ely_paper", "f2eee2"); b = E("ely_paper", "2e2638", "ffb04a", 0.15f); break;
				case "cloth":   a = L("ely_cloth", "f0ece0"); b = L("ely_cloth", "3a3044"); break;
				case "wood":    a = L("ely_bark", "a07a54"); b = L("ely_bark", "3a3044"); break;
				case "slate":   a = L("ely_wtile", "4a5a6a"); b = L("ely_wtile", "3a4656"); break;
				case "ivory":   a = L("ely_marble", "c4bca8"); b = L("ely_marble", "b0a896"); break;
				case "glass":   a = L("ely_glass", "e8f4f0", 0.4f); b = E("ely_glass", "ffb440", "ffb440", 1.1f); break;
				case "aqua":    a = E("ely_glass", "e8f4f0", "c8fbff", 0.15f); b = E("ely_glass", "c8fbff", "c8fbff", 1.25f); break;
				case "bone":    a = L("ely_bone", "d8cfbc"); b = L("ely_bone", "a89ec0"); break;
				case "steel":   a = new Look { tex = "metal_steel", hex = "c8d0dc", metal = true }; b = E("ely_blade", "4e4258", "ff8a2a", 0.25f); break;
				case "hilt":    a = G("b8822a"); b = E("ely_blade", "3a3044", "ffb04a", 1f); break;
				case "tile":    a = L("ely_wtile", "c4bca8"); b = L("ely_wtile", "7a7290"); break;
				case "seam":    a = G("e0b04a"); b = E("ely_wtile", "ffb04a", "ffb04a", 0.7f); break;
				case "moss":    a = L("ely_foliage", "5a7a3a"); b = L("ely_foliage", "4a4450"); break;
				case "reed":    a = L("ely_foliage", "8aa060"); b = L("ely_foliage", "5a5260"); break;
				case "pad":     a = L("ely_foliage", "3a7e5a"); b = L("ely_foliage", "3a3044"); break;
				case "inlay":   a = G("e0b04a"); b = E("ely_marble", "ffd27a", "ffd27a", 0.9f); break;
				case "porcelain":a= L("ely_marble", "f2ead8"); b = L("ely_marble", "3a3044"); break;
				case "eye":     a = L("ely_marble", "c4bca8"); b = E("ely_glass", "7fe8e0", "7fe8e0", 1.25f); break;
				case "ember":   a = L("ely_marble", "b0a896"); b = E("ely_marble", "ff8a2a", "ff8a2a", 0.9f); break;
				case "roof":    a = L("ely_wtile", "4a5a6a"); b = L("ely_wtile", "4a5a6a"); break;
				case "terrace": a = L("ely_marble", "c8baa0"); b = L("ely_marble", "5e5258"); break;
				case "ruin":    a = L("ely_marble", "b0a288"); b = L("ely_marble", "4a3e40"); break;
				case "obsidian":a = L("ely_marble", "3a3044"); b = E("ely_marble", "3a3044", "ff8a2a", 0.08f); break;
				case "pond":    a = L("g_ely_shallows", "ffffff", 0.6f); b = L("g_ely_shallows", "8a6a90", 0.6f); break;
				case "cloud":   a = L("ely_marble", "f6f8ff"); b = E("ely_marble", "5a4a66", "ff8a3a", 0.05f); break;
				case "bronze":  a = new Look { tex = "metal_bronze", hex = "b08a5a", metal = true }; b = E("ely_blade", "3a3044", "ff8a2a", 0.2f); break;
				default:        a = L("ely_marble", "d4ccb8"); b = L("ely_marble", "726468"); break;
			}
			// Night — one recolour for the whole pair, so the quarter's colours never drift apart.
			b.hex = NightHex(b.hex);
			// emit is null for looks made by L or G, so it is recoloured only when set; Make
			// ignores it anyway while k is 0.
			if (b.emit != null) b.emit = NightHex(b.emit);
			return new[] { Make(a), Make(b) };
		}
		static Material Make(Look l) {
			Color c = H(l.hex);
			// Emission is scaled by k and passed only for a positive k. Example: "crack" at night
			// glows with its emit colour × 0.85.
			Color? e = l.k > 0f ? (Color?)(H(l.emit) * l.k) : null;
			// Only "metal_gold" and "metal_bronze" are named; any other metal look, such as
			// "steel", becomes "steel".
			if (l.metal) return Art.Metal(l.tex == "metal_gold" ? "gold" : l.tex == "metal_bronze" ? "bronze" : "steel", c, e);
			return Art.Mat(l.tex, c, e, l.smooth);
		}

		// sky colours for the day band of the below view
		static readonly string[] SkyBandHex = { "2f6ad8", "5a9af0", "9ac8ff", "cfe2ff", "fff0d8" };
		// night band of the below view: seven carmine swatches, dimmed by 0.6 where they are used.
		static readonly string[] BloodHex = { "14081a", "2a0a20", "3a0a24", "4a0c2a", "6a1238", "8a1a3a", "b81e5a" };
		/// <summary>
		/// Cache of surface pairs, keyed by surface name; Pair fills it on first use.
		/// </summary>
		static readonly Dictionary<string, Material[]> rows = new Dictionary<string, Material[]>();
		public static Material[] Pair(string surface) {
			Material[] m;
			// A destroyed Unity Material compares equal to null, so a pair that lost either
			// material is rebuilt rather than returned.
			if (!rows.TryGetValue(surface, out m) || m[0] == null || m[1] == null) { m = BuildRow(surface); rows[surface] = m; }
			return m;
		}
		// One surface's material for the row (Day or Night).
		public static Material Mat(string surface, int row = Day) => Pair(surface)[row == Night ? 1 : 0];
		// SET materials: one material per surface for the given row (Day/Night), cached by the
		// row and the list of surfaces.
		public const int Day = 0, Night = 1;
		static readonly Dictionary<string, Material[]> sets = new Dictionary<string, Material[]>();
		public static Material[] Set(int row, params string[] surfaces) {
			// The key keeps the surfaces in order, so the same surfaces in a different order get
			// their own cached array. Its entries are still the shared materials from Pair.
			string key = row + "|" + string.Join(",", surfaces);
			Material[] s;
			// A cached set counts as valid when its first material is alive; an empty surface list
			// is never served from the cache and is rebuilt each call.
			if (sets.TryGetValue(key, out s) && s.Length > 0 && s[0] != null) return s;
			s = new Material[surfaces.Length];
			for (int i = 0; i < s.Length; i++) s[i] = Mat(surfaces[i], row);
			sets[key] = s;
			return s;
		}
	}
}
