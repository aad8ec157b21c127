/*
 * Draws the art for an NPC dialogue screen with IMGUI: a panel, buttons, portraits, a close mark
 * and action icons. Resolve loads the bitmap textures from Resources once and keeps them in static
 * fields. The nested Glyph class rasterizes the close and icon textures on first use, and those
 * are cached too. Every draw ends in Patch, which tints GUI.color and draws a cropped region; the
 * crop rects use top-left coordinates and UV flips them. Panels and buttons are nine-sliced, with
 * edges snapped to physical pixels read from GUI.matrix.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
	public static class NpcModernArt
	{
		private const string Root = "JalsafenArt/Npcs/Modern/";

		/// <summary>
		/// DrawPanel draws the panel unsliced only when the rect's physical width/height is within
		/// 0.08 of this ratio.
		/// </summary>
		private const float MainPanelAspect = 2.910f;

		/// <summary>
		/// Corner size as a fraction of the crop's smaller side in texels, used by NineSlice.
		/// </summary>
		private const float PanelCapRatio = 0.34f;
		private const float PrimaryCapRatio = 0.27f;
		private const float SecondaryCapRatio = 0.28f;

		/// <summary>
		/// The panel is measured in body units: 428 map onto the caller's rect, with 27 above and 2
		/// below, so the unsliced path draws 457 in all.
		/// </summary>
		private const float UnifiedPanelBodyHeight = 428f;
		private const float UnifiedPanelCropHeight = 457f;
		private const float UnifiedPanelTopPadding = 27f;
		private const float UnifiedPanelBottomPadding = 2f;
		private static Texture2D panel;

		/// <summary>
		/// Crop rects are texture fractions with the origin at the top-left; UV converts them
		/// before drawing.
		/// </summary>
		private static readonly Rect PanelCrop = new Rect(0.12739235f, 0.31137088f,
			0.7673445f, 0.48565355f);

		private static readonly Rect PrimaryCrop = new Rect(0.089762986f,
			0.21941993f, 0.8199697f, 0.5409836f);

		private static readonly Rect SecondaryCrop = new Rect(0.018658599f,
			0.25725093f, 0.9626828f, 0.46784362f);

		private static readonly Rect IlsaCrop = new Rect(0.043062203f,
			0.04704944f, 0.94577354f, 0.9170654f);

		private static readonly Rect OrrinCrop = new Rect(0.037480064f,
			0.06937799f, 0.9505582f, 0.8692185f);

		private static Texture2D primary, secondary, ilsa, orrin;
		/// <summary>
		/// Resolve sets this so the loads run once; Reset clears it so the next call loads again.
		/// </summary>
		private static bool resolved;

		/// <summary>
		/// Static fields can outlive a play session when the domain isn't reloaded, so the caches
		/// are cleared here. Generated textures are HideAndDontSave and must be destroyed; loaded
		/// assets are only dropped.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.
			SubsystemRegistration)]
		private static void Reset()
		{
			orrin = ilsa = secondary = primary = panel = null;
			resolved = false;
			if (close)
				UnityEngine.Object.Destroy(close);
			close = null;
			for (int i = 0; i < icons.Length; i++)
			{
				if (icons[i])
					UnityEngine.Object.Destroy(icons[i]);
				icons[i] = null;
			}
		}

		private static void Resolve()
		{
			if (resolved) return;
			// A missing asset leaves its field null, and the draw paths skip null textures.
			panel = Resources.Load<Texture2D>(Root + "panel");
			primary = Resources.Load<Texture2D>(
				Root + "button_primary");
			secondary = Resources.Load<Texture2D>(
				Root + "button_secondary");
			ilsa = Resources.Load<Texture2D>(Root + "ilsa_cutout");
			orrin = Resources.Load<Texture2D>(Root + "orrin_cutout");
			resolved = true;
		}

		public static Texture2D Portrait(bool waykeeper)
		{
			Resolve();
			return waykeeper ? ilsa : orrin;
		}

		public static Rect PortraitUV(bool waykeeper)
		{
			return UV(waykeeper ? IlsaCrop : OrrinCrop);
		}

		public static float PortraitAspect(bool waykeeper)
		{
			var texture = Portrait(waykeeper);
			var crop = waykeeper ? IlsaCrop : OrrinCrop;
			// Pixel width/height of the cropped region, giving 1 when the texture is missing;
			// Mathf.Max keeps the divisor at least 1.
			return texture
				? texture.width * crop.width / Mathf.Max(1f,
					texture.height * crop.height)
				: 1f;
		}

		private static Rect UV(Rect topLeft)
		{
			// Moves the origin from top to bottom, e.g. crop y 0.311 with height 0.486 gives yMax
			// 0.797 and UV y 0.203.
			return new Rect(topLeft.x, 1f - topLeft.yMax, topLeft.width,
				topLeft.height);
		}

		private static float ScaleX
		{
			// Physical pixels per GUI unit from the matrix scale, floored so the divisions below
			// never hit zero.
			get { return Mathf.Max(0.0001f, Mathf.Abs(GUI.matrix.m00)); }
		}

		private static float ScaleY
		{
			get { return Mathf.Max(0.0001f, Mathf.Abs(GUI.matrix.m11)); }
		}

		private static float Snap(float value, float scale)
		{
			// Rounds to a whole physical pixel, e.g. 10.3 at scale 2 gives round(20.6)/2 = 10.5.
			return Mathf.Round(value * scale) / scale;
		}

		private static void Patch(Rect destination, Texture2D texture,
			Rect crop, Color tint)
		{
			if (!texture || destination.width <= 0f || destination.height <= 0f)
				return;

			var old = GUI.color;
			// Multiplies the tint into the current GUI color, so outer alpha and colour still
			// apply.
			GUI.color = new Color(old.r * tint.r, old.g * tint.g,
				old.b * tint.b, old.a * tint.a);
			GUI.DrawTextureWithTexCoords(destination, texture, UV(crop), true);
			// Restores the color so later GUI calls aren't tinted.
			GUI.color = old;
		}

		public static void DrawPanel(Rect rect)
		{
			Resolve();
			if (!panel || rect.width <= 0f || rect.height <= 0f) return;

			float pxPerBodyPoint;
			// The aspect test uses physical size so a scaled GUI matrix doesn't change which path
			// runs.
			if (Mathf.Abs(rect.width * ScaleX / Mathf.Max(0.001f,
				rect.height * ScaleY) - MainPanelAspect) <= 0.08f)
			{
				// E.g. rect height 214 gives 0.5 per body unit, so the panel starts 13.5 above the
				// rect and is 228.5 tall, 1 below.
				pxPerBodyPoint = rect.height / UnifiedPanelBodyHeight;
				Patch(new Rect(rect.x,
					rect.y - UnifiedPanelTopPadding * pxPerBodyPoint,
					rect.width, UnifiedPanelCropHeight * pxPerBodyPoint),
					panel, PanelCrop, Color.white);
			}
			else
			{
				float physicalYScale = ScaleY;
				float sourcePanelHeight = 155.38f;
				// The corner is the smallest of the height-scaled term, 32 px (or 42 units at
				// small scale) and half the smaller physical side. E.g. scale 1 on a 300x100 rect
				// gives min(36.3, 32, 50) = 32.
				float physicalCap = Mathf.Min(sourcePanelHeight * rect.height * physicalYScale / UnifiedPanelBodyHeight,
					Mathf.Min(Mathf.Min(32f, 42f * physicalYScale),
					Mathf.Min(rect.width * ScaleX, rect.height * physicalYScale) * .5f));
				pxPerBodyPoint = physicalCap / physicalYScale;
				// With a 32 px cap the pads come to about 5.56 above and 0.41 below.
				float topPad = UnifiedPanelTopPadding * pxPerBodyPoint
					/ sourcePanelHeight;
				float bottomPad = UnifiedPanelBottomPadding * pxPerBodyPoint
					/ sourcePanelHeight;

				NineSlice(new Rect(rect.x, rect.y - topPad, rect.width,
					rect.height + topPad + bottomPad),
					panel, PanelCrop, PanelCapRatio, Color.white,
					physicalCap);
			}
		}

		public static void DrawButton(Rect rect, bool isPrimary, bool hover)
		{
			Resolve();
			// The hover tint multiplies by factors slightly above 1, so the button shifts a little
			// brighter.
			NineSlice(rect, isPrimary ? primary : secondary,
				isPrimary ? PrimaryCrop : SecondaryCrop,
				isPrimary ? PrimaryCapRatio : SecondaryCapRatio,
				hover ? new Color(1.04f, 1.025f, 1.065f, 1f) : Color.white);
		}

		private static void NineSlice(Rect rect, Texture2D texture, Rect crop,
			float capRatio, Color tint, float physicalCapLimit = 0f)
		{
			if (!texture || rect.width <= 0f || rect.height <= 0f) return;

			float sourceCropW = texture.width * crop.width;
			float sourceCropH = texture.height * crop.height;
			// Square corner in texels; u and v express it as fractions of each texture axis.
			float sourceCap = Mathf.Min(sourceCropW, sourceCropH) * capRatio;
			float u = sourceCap / texture.width;
			float v = sourceCap / texture.height;

			float scaleX = ScaleX;
			float scaleY = ScaleY;
			// The source corner is scaled by the rect's physical height over the crop height, but
			// kept within half the smaller physical side so opposite corners never overlap.
			float capX = Mathf.Min(sourceCap * rect.height * scaleY
				/ Mathf.Max(1f, sourceCropH), Mathf.Min(rect.width * scaleX,
				rect.height * scaleY) * .5f);
			if (physicalCapLimit > 0f)
				capX = Mathf.Min(capX, physicalCapLimit);

			// Each edge is snapped to a physical pixel so adjacent patches meet without seams or
			// gaps.
			float x0 = Snap(rect.x, scaleX);
			float x3 = Snap(rect.xMax, scaleX);
			float y0 = Snap(rect.y, scaleY);
			float y3 = Snap(rect.yMax, scaleY);
			// The same physical cap is divided by each axis scale, so corners stay square on
			// screen even when the scales differ.
			float x1 = Snap(x0 + capX / scaleX, scaleX);
			float x2 = Snap(x3 - capX / scaleX, scaleX);
			float y1 = Snap(y0 + capX / scaleY, scaleY);
			float y2 = Snap(y3 - capX / scaleY, scaleY);

			for (int row = 0; row < 3; row++)
			{
				for (int col = 0; col < 3; col++)
				{
					float left = col == 0 ? x0 : (col == 1 ? x1 : x2);
					float right = col == 0 ? x1 : (col == 1 ? x2 : x3);
					float top = row == 0 ? y0 : (row == 1 ? y1 : y2);
					float bottom = row == 0 ? y1 : (row == 1 ? y2 : y3);
					// Outer columns and rows take the u/v corner bands and the middle stretches
					// the rest. These stay in top-left space because Patch flips each sub-rect.
					float uv0 = col == 0 ? crop.x : (col == 1 ? crop.x + u
						: crop.xMax - u);
					float uv1 = col == 0 ? crop.x + u : (col == 1 ? crop.xMax - u
						: crop.xMax);
					float vv0 = row == 0 ? crop.y : (row == 1 ? crop.y + v
						: crop.yMax - v);
					float vv1 = row == 0 ? crop.y + v : (row == 1 ? crop.yMax - v
						: crop.yMax);
					Patch(new Rect(left, top, right - left, bottom - top), texture,
						new Rect(uv0, vv0, uv1 - uv0, vv1 - vv0), tint);
				}
			}
		}

		public static void DrawClose(Rect rect, bool hover)
		{
			DrawButton(rect, false, hover);
			// The X is rasterized once on first call and reused until Reset destroys it.
			if (!close)
			{
				Glyph g = new Glyph();
				g.Stroke(new Vector2(20f, 20f), new Vector2(44f, 44f), 5f);
				g.Stroke(new Vector2(44f, 20f), new Vector2(20f, 44f), 5f);
				close = g.Build("NPC_Close");
			}
			// The mark is 72% of the smaller side, centred in the button.
			float s = Mathf.Min(rect.width, rect.height) * .72f;
			Patch(new Rect(rect.center.x - s * .5f, rect.center.y - s * .5f,
				s, s), close, new Rect(0f, 0f, 1f, 1f), Art.Hex("f8f4ff"));
		}

		public static void DrawActionIcon(Rect rect, int icon, bool isPrimary)
		{
			// Out-of-range indices use the nearest icon, so negatives give 0 and anything past the
			// end gives the last.
			icon = Mathf.Clamp(icon, 0, icons.Length - 1);
			if (!icons[icon]) icons[icon] = BuildIcon(icon);
			Patch(rect, icons[icon], new Rect(0f, 0f, 1f, 1f),
				Art.Hex(isPrimary ? "17202d" : "c9a7e5"));
		}

		private static Texture2D BuildIcon(int icon)
		{
			Glyph g = new Glyph();
			// Coordinates are on a 64-unit grid with y pointing down, as Glyph.Build flips the
			// rows. Later calls overwrite earlier mask samples, so the order of calls matters.
			if (icon == 0)
			{
				Vector2 a = new Vector2(9f, 23f), b = new Vector2(32f, 10f),
					c = new Vector2(55f, 23f), d = new Vector2(55f, 48f),
					e = new Vector2(32f, 61f), f = new Vector2(9f, 48f),
					m = new Vector2(32f, 36f);
				g.Stroke(a, b, 3.6f); g.Stroke(b, c, 3.6f);
				g.Stroke(c, d, 3.6f); g.Stroke(d, e, 3.6f);
				g.Stroke(e, f, 3.6f); g.Stroke(f, a, 3.6f);
				g.Stroke(a, m, 3.6f); g.Stroke(c, m, 3.6f);
				g.Stroke(m, e, 3.6f);
				g.Stroke(new Vector2(17f, 35f), new Vector2(24f, 39f), 2.6f);
				g.Stroke(new Vector2(24f, 39f), new Vector2(21f, 45f), 2.6f);
				g.Stroke(new Vector2(42f, 39f), new Vector2(42f, 46f), 2.6f);
			}
			else if (icon == 1)
			{
				g.Polygon(new Vector2[] {
					new Vector2(7f, 17f), new Vector2(57f, 17f),
					new Vector2(54f, 24f), new Vector2(45f, 31f),
					new Vector2(38f, 31f), new Vector2(38f, 41f),
					new Vector2(46f, 49f), new Vector2(18f, 49f),
					new Vector2(26f, 41f), new Vector2(26f, 31f),
					new Vector2(18f, 31f), new Vector2(10f, 26f) });
				g.Polygon(new Vector2[] {
					new Vector2(13f, 51f), new Vector2(51f, 51f),
					new Vector2(56f, 58f), new Vector2(8f, 58f) });
			}
			else if (icon == 2)
			{
				g.Polygon(new Vector2[] {
					new Vector2(14f, 8f), new Vector2(50f, 8f),
					new Vector2(50f, 58f), new Vector2(14f, 58f) });
				// Cuts the inner rectangle out, then fills a slanted quad back in over most of it.
				g.Polygon(new Vector2[] {
					new Vector2(21f, 15f), new Vector2(43f, 15f),
					new Vector2(43f, 53f), new Vector2(21f, 53f) }, true);
				g.Polygon(new Vector2[] {
					new Vector2(25f, 19f), new Vector2(42f, 15f),
					new Vector2(42f, 52f), new Vector2(25f, 56f) }, false);
				// A near-zero-length stroke acts as a round dot, here cut out.
				g.Stroke(new Vector2(36f, 36f), new Vector2(36f, 37f), 4f, true);
				g.Stroke(new Vector2(8f, 59f), new Vector2(56f, 59f), 4f);
			}
			else if (icon == 3)
			{
				g.Polygon(new Vector2[] {
					new Vector2(32f, 7f), new Vector2(49f, 28f),
					new Vector2(44f, 45f), new Vector2(32f, 56f),
					new Vector2(20f, 45f), new Vector2(15f, 28f) });
				g.Stroke(new Vector2(32f, 8f), new Vector2(32f, 55f), 2.5f, true);
				g.Stroke(new Vector2(16f, 28f), new Vector2(48f, 28f), 2.5f, true);
				g.Stroke(new Vector2(12f, 60f), new Vector2(52f, 60f), 4f);
			}
			else
			{
				g.Polygon(new Vector2[] {
					new Vector2(9f, 15f), new Vector2(27f, 11f),
					new Vector2(32f, 15f), new Vector2(37f, 11f),
					new Vector2(55f, 15f), new Vector2(55f, 53f),
					new Vector2(37f, 49f), new Vector2(32f, 54f),
					new Vector2(27f, 49f), new Vector2(9f, 53f) });
				g.Stroke(new Vector2(32f, 17f), new Vector2(32f, 50f), 3f, true);
				g.Stroke(new Vector2(16f, 25f), new Vector2(25f, 23f), 2.5f, true);
				g.Stroke(new Vector2(39f, 23f), new Vector2(48f, 25f), 2.5f, true);
				g.Stroke(new Vector2(16f, 34f), new Vector2(25f, 32f), 2.5f, true);
				g.Stroke(new Vector2(39f, 32f), new Vector2(48f, 34f), 2.5f, true);
			}
			return g.Build("NPC_Action_" + icon);
		}

		/// <summary>
		/// Five slots: BuildIcon has four numbered branches and a fallback that index 4 reaches
		/// after the clamp.
		/// </summary>
		private static readonly Texture2D[] icons = new Texture2D[5];
		private static Texture2D close;

		/// <summary>
		/// Draws shapes into a boolean-like coverage mask at twice the output resolution, then
		/// box-filters it into a white texture whose alpha carries the shape.
		/// </summary>
		private sealed class Glyph
		{
			private const int Size = 64, AA = 2, High = 128;
			/// <summary>
			/// 128x128 samples, each covering half a grid unit; 255 is covered and 0 is empty or
			/// cut.
			/// </summary>
			private readonly byte[] mask = new byte[High * High];

			public void Stroke(Vector2 from, Vector2 to, float width,
				bool cut = false)
			{
				Vector2 line = to - from;
				// Floored so a zero-length stroke doesn't divide by zero and still draws a disc
				// around from.
				float len2 = Mathf.Max(.0001f, line.sqrMagnitude);
				float hw = width * .5f;
				// Only samples in the stroke's bounding box, padded by half the width, are tested,
				// clamped to the mask.
				int minX = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(
					from.x, to.x) - hw) * AA));
				int maxX = Mathf.Min(High - 1, Mathf.CeilToInt((Mathf.Max(
					from.x, to.x) + hw) * AA));
				int minY = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(
					from.y, to.y) - hw) * AA));
				int maxY = Mathf.Min(High - 1, Mathf.CeilToInt((Mathf.Max(
					from.y, to.y) + hw) * AA));
				for (int y = minY; y <= maxY; y++)
				{
					for (int x = minX; x <= maxX; x++)
					{
						Vector2 p = new Vector2((x + .5f) / AA,
							(y + .5f) / AA);
						// The sample is projected onto the segment and the projection clamped to
						// its ends, so the covered shape is a capsule with round caps.
						float u = Mathf.Clamp01(Vector2.Dot(
							p - from, line) / len2);
						if ((p - (from + line * u)).sqrMagnitude
							<= hw * hw)
							mask[y * High + x] = cut ? (byte)0
								: (byte)255;
					}
				}
			}

			public void Polygon(Vector2[] points, bool cut = false)
			{
				for (int sy = 0; sy < High; sy++)
				{
					for (int sx = 0; sx < High; sx++)
					{
						float x = (sx + .5f) / AA;
						float y = (sy + .5f) / AA;
						bool inside = false;
						// Even-odd ray cast: each edge crossing the sample's row to its right
						// flips inside. The strict straddle test skips horizontal edges, so that
						// division is never by zero.
						for (int i = 0, j = points.Length - 1; i
							< points.Length; j = i++)
						{
							Vector2 a = points[i], b = points[j];
							if ((a.y > y) != (b.y > y) && x < (b.x
								- a.x) * (y - a.y) / (b.y - a.y) + a.x)
								inside = !inside;
						}
						if (inside)
							mask[sy * High + sx] = cut ? (byte)0
								: (byte)255;
					}
				}
			}

			public Texture2D Build(string name)
			{
				Color32[] pixels = new Color32[Size * Size];
				for (int y = 0; y < Size; y++)
				{
					for (int x = 0; x < Size; x++)
					{
						int sx = x * AA, sy = y * AA;
						// Averages a 2x2 block with rounding; four full samples give (1020+2)/4 =
						// 255, which still fits a byte.
						byte alpha = (byte)((mask[sy * High + sx]
							+ mask[sy * High + sx + 1]
							+ mask[(sy + 1) * High + sx]
							+ mask[(sy + 1) * High + sx + 1] + 2) / 4);
						// Texture rows start at the bottom, so mask row 0 becomes the top row of
						// the image.
						pixels[(Size - 1 - y) * Size + x] =
							new Color32(255, 255, 255, alpha);
					}
				}
				Texture2D t = new Texture2D(Size, Size,
					TextureFormat.RGBA32, false, false);
				t.name = name;
				t.filterMode = FilterMode.Bilinear;
				t.wrapMode = TextureWrapMode.Clamp;
				// The texture is neither saved nor shown in the hierarchy, so Reset destroys it
				// explicitly.
				t.hideFlags = HideFlags.HideAndDontSave;
				t.SetPixels32(pixels);
				// Uploads without mipmaps and drops the CPU copy, so the pixels can't be read back
				// afterwards.
				t.Apply(false, true);
				return t;
			}
		}
	}
}
