/*
 * Draws the class-selection detail card, roster rows, feature sockets, status seals, action
 * buttons and status icons in IMGUI by nine-slicing regions of two textures loaded from Resources.
 * When a texture is missing, it falls back to the procedural drawing in ClassSelectionArt03. Every
 * public draw method first checks that the current event is a Repaint with a non-empty rect, then
 * loads the textures lazily and once. Each one maps a pixel rectangle, measured from the top of
 * the texture, onto Unity's bottom-origin UVs in Slice. The two small status icons are generated
 * in code on first use and destroyed again in Reset.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Class-select asset-craft layer. Nine-slices the generated detail sheet and
    /// roster atlas, falling back to the procedural panels when they are missing.
    /// </summary>
    public static class ClassSelectionCraft27
    {
        private const string ResourceRoot = "JalsafenArt/ClassCraft27/";

        // Target border sizes in GUI points.
        private const float DetailBorder = 40f;    // 1024 x 1536 detail card
        private const float RowBorder = 24f;       // 1254 x 1254 roster atlas
        private const float FeatureBorder = 22f;   // embossed feature socket
        private const float SealBorder = 8f;       // elegant status seals
        private const float ActionBorder = 14f;    // detail-sheet actions

        // Uniform border contracts in the two source pixel rectangles.
        private const float DetailSourceBorderPixels = 170f;
        private const float RosterSourceBorderPixels = 100f;
        private const float FeatureSourceBorderPixels = 110f;
        private const float SealSourceBorderPixels = 80f;

        // Pixel rectangles measured from the top-left of the source texture.
        private static readonly Rect DetailSourcePixels = new(10f, 28f, 1004f, 1480f);
        private static readonly Rect RosterSourcePixels = new(32f, 267f, 749f, 239f);
        private static readonly Rect FeatureSourcePixels = new(823f, 178f, 395f, 382f);
        private static readonly Rect PremiumSourcePixels = new(32f, 867f, 597f, 225f);
        private static readonly Rect LevelSourcePixels = new(673f, 865f, 551f, 229f);

        private static Texture2D detail;
        private static Texture2D atlas;
        private static Texture2D crystal;
        private static Texture2D padlock;
        private static bool resourcesLoaded;

        /// <summary>
        /// Besides loading, this also checks the exact texture sizes, because the pixel rectangles
        /// above are only meaningful on a 1024 x 1536 detail sheet and a 1254 x 1254 atlas.
        /// </summary>
        public static bool MaterialsReady
        {
            get
            {
                LoadResources();
                return detail != null && atlas != null
                    && detail.width == 1024 && detail.height == 1536
                    && atlas.width == 1254 && atlas.height == 1254;
            }
        }

        /// <summary>
        /// Runs when play mode starts, so static fields do not carry textures over when the domain
        /// is not reloaded. Only the generated icons are destroyed; the loaded detail and atlas
        /// references are just dropped, and the flag is cleared so they load again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Release(crystal);
            Release(padlock);
            padlock = null;
            crystal = null;
            atlas = null;
            detail = null;
            resourcesLoaded = false;
        }

        private static void Release(Texture2D texture)
        {
            if (texture == null)
                return;
            // Object.Destroy is not allowed outside play mode, so edit-mode calls destroy the
            // texture at once instead.
            if (Application.isPlaying)
                Object.Destroy(texture);
            else
                Object.DestroyImmediate(texture);
        }

        private static void LoadResources()
        {
            if (resourcesLoaded)
                return;
            // The flag is set before loading, so a missing asset is not searched for again on
            // later frames; it stays null until Reset clears the flag.
            resourcesLoaded = true;
            detail = Resources.Load<Texture2D>(ResourceRoot + "detail");
            atlas = Resources.Load<Texture2D>(ResourceRoot + "atlas");
        }

        /// <summary>
        /// Drawing only happens on Repaint, which keeps layout and input events from issuing
        /// texture draws. It also rules out zero-width, zero-height and negative rects.
        /// </summary>
        private static bool Paint(Rect r)
            => Event.current != null
                && Event.current.type == EventType.Repaint
                && r.width > 0f
                && r.height > 0f;

        /// <summary>Clamps a specified pixel rect, else uses the whole source (-1) or an atlas quadrant (0..3).</summary>
        private static Rect Source(
            Texture2D texture,
            Rect specified,
            int quadrant = -1)
        {
            // A specified rect wins even when a quadrant is passed, and every call in this class
            // passes a non-empty one. It is clamped edge by edge into the texture. For example,
            // the roster rect 32..781 x 267..506 is unchanged on a 1254-pixel atlas.
            if (specified.width > 0f && specified.height > 0f)
            {
                return Rect.MinMaxRect(
                    Mathf.Clamp(specified.xMin, 0f, texture.width),
                    Mathf.Clamp(specified.yMin, 0f, texture.height),
                    Mathf.Clamp(specified.xMax, 0f, texture.width),
                    Mathf.Clamp(specified.yMax, 0f, texture.height));
            }

            if (quadrant < 0)
                return new Rect(0f, 0f, texture.width, texture.height);

            float w = texture.width * .5f;
            float h = texture.height * .5f;
            // Bit 0 picks the column and bit 1 the row, so on a 1254 atlas quadrant 3 starts at
            // (627, 627) and quadrant 2 starts at (0, 627).
            return new Rect((quadrant & 1) * w, (quadrant >> 1) * h, w, h);
        }

        private static void Slice(
            Rect r,
            Texture2D texture,
            Rect source,
            float sourceBorder,
            float targetBorder)
        {
            if (texture == null || source.width <= 0f || source.height <= 0f)
                return;

            // Source and target borders are capped at 49% of each side, so the centre slice keeps
            // a positive size. For a 1004 x 1480 detail rect, the 170-pixel border stays 170. On a
            // 300-point-wide target, the 18-point border leaves a 264-point centre.
            float sb = Mathf.Min(sourceBorder, source.width * .49f);
            float st = Mathf.Min(sourceBorder, source.height * .49f);
            float tb = Mathf.Min(targetBorder, r.width * .49f);
            float tt = Mathf.Min(targetBorder, r.height * .49f);

            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    // Column 0 is the left corner or edge, column 1 is the stretched middle and
                    // column 2 is the right edge. Rows work the same way from top to bottom.
                    float x = column == 0 ? r.xMin
                        : column == 1 ? r.xMin + tb
                        : r.xMax - tb;
                    float y = row == 0 ? r.yMin
                        : row == 1 ? r.yMin + tt
                        : r.yMax - tt;
                    float w = column == 1 ? r.width - tb * 2f : tb;
                    float h = row == 1 ? r.height - tt * 2f : tt;
                    float sx = column == 0 ? source.xMin
                        : column == 1 ? source.xMin + sb
                        : source.xMax - sb;
                    float sy = row == 0 ? source.yMin
                        : row == 1 ? source.yMin + st
                        : source.yMax - st;
                    float sw = column == 1 ? source.width - sb * 2f : sb;
                    float sh = row == 1 ? source.height - st * 2f : st;
                    // Pixel alignment of each piece keeps the nine tiles from leaving hairline
                    // seams between them.
                    Rect target = ClassSelectionArt03.AlignToPixelGrid(new Rect(x, y, w, h));

                    // IMGUI can receive tiny/negative rects during entry transitions.
                    // Zero-sized corners/centers are therefore clipped before DrawCall.
                    if (target.width <= 0f || target.height <= 0f || sw <= 0f || sh <= 0f)
                        continue;
                    // Unity's Y uv origin is bottom. Source slices are measured from the top.
                    GUI.DrawTextureWithTexCoords(
                        target,
                        texture,
                        new Rect(
                            sx / texture.width,
                            1f - (sy + sh) / texture.height,
                            sw / texture.width,
                            sh / texture.height),
                        true);
                }
            }
        }

        /// <summary>
        /// Narrow cards, under 380 points wide, use an 18-point border instead of 40, so the frame
        /// does not swallow the content area.
        /// </summary>
        public static void DrawDetail(Rect r)
        {
            if (!Paint(r))
                return;
            LoadResources();
            if (detail == null)
            {
                ClassSelectionArt03.DrawPanel(r, true);
                return;
            }

            Slice(
                r,
                detail,
                Source(detail, DetailSourcePixels),
                DetailSourceBorderPixels,
                r.width < 380f ? 18f : DetailBorder);
        }

        public static void DrawRoster(Rect r, float hover, bool selected)
        {
            if (!Paint(r))
                return;
            LoadResources();
            if (atlas == null)
            {
                ClassSelectionArt03.DrawRow(r, hover, selected);
                return;
            }

            // The caller's GUI.color is saved and multiplied rather than replaced, so outer fades
            // still apply, and it is restored after the slice.
            Color c = GUI.color;
            // Procedural hover highlight over the atlas slot.
            float h = Mathf.Clamp01(hover);
            // A selected row uses one fixed tint and ignores hover. Otherwise the tint blends from
            // white toward a brighter multiplier as hover goes from 0 to 1.
            Color tint = selected ? new Color(1.10f, 1.02f, 1.16f, 1f)
                : Color.Lerp(Color.white, new Color(1.12f, 1.12f, 1.16f, 1f), h);
            GUI.color = c * tint;
            // Source top-left quadrant: 32,267 to 781,506.
            Slice(
                r,
                atlas,
                Source(atlas, RosterSourcePixels, 0),
                RosterSourceBorderPixels,
                Mathf.Min(RowBorder, r.height * .22f));
            GUI.color = c;

            if (selected)
            {
                // The glow lines are inset from both sides by up to 8 points, or 20% of the
                // height. For a 30-point row that is 6 points, and the lines are drawn 2 points
                // below the top and 3 points above the bottom.
                float inset = Mathf.Min(8f, r.height * .2f);
                Color glow = new(.8f, .52f, 1f, .92f);
                Quad(new Rect(r.x + inset, r.y + 2f, Mathf.Max(0f, r.width - inset * 2f), 1f), glow);
                Quad(new Rect(r.x + inset, r.yMax - 3f, Mathf.Max(0f, r.width - inset * 2f), 1f), glow);
            }
        }

        /// <summary>
        /// Draws a solid rect by tinting the built-in white texture with the colour multiplied into
        /// the current GUI.color, then restores GUI.color. Rects with no area and fully transparent
        /// colours are skipped.
        /// </summary>
        private static void Quad(Rect r, Color color)
        {
            if (r.width <= 0f || r.height <= 0f || color.a <= 0f)
                return;
            Color saved = GUI.color;
            GUI.color = saved * color;
            GUI.DrawTexture(
                ClassSelectionArt03.AlignToPixelGrid(r),
                Texture2D.whiteTexture);
            GUI.color = saved;
        }

        public static void DrawFeatureSocket(Rect r)
        {
            if (!Paint(r))
                return;
            LoadResources();
            if (atlas == null)
            {
                ClassSelectionArt03.DrawPanel(r, false);
                return;
            }
            // Source top-right quadrant: 823,178 to 1218,560.
            Slice(
                r,
                atlas,
                Source(atlas, FeatureSourcePixels, 1),
                FeatureSourceBorderPixels,
                Mathf.Min(FeatureBorder, r.height * .15f));
        }

        public static void DrawStatusSeal(Rect r, bool premium)
        {
            if (!Paint(r))
                return;
            LoadResources();
            if (atlas == null)
            {
                // The fallback button gets zero hover and is never pressed; the premium flag is
                // passed both as its colour choice and as its enabled state.
                ClassSelectionArt03.DrawButton(r, premium, 0f, false, premium);
                return;
            }
            Slice(
                r,
                atlas,
                Source(atlas, premium ? PremiumSourcePixels : LevelSourcePixels, premium ? 2 : 3),
                SealSourceBorderPixels,
                8f);
        }

        public static void DrawAction(Rect r, bool violet, float hover, bool pressed, bool enabled)
        {
            if (!Paint(r))
                return;
            LoadResources();
            // Violet actions slice the atlas region used by premium seals; other actions slice the
            // whole detail card. Both end up with a 14-point border.
            Texture2D source = violet ? atlas : detail;
            // Disabled actions always take the procedural button, even when the textures are
            // loaded, so the disabled look comes from one place.
            if (!enabled || source == null)
            {
                ClassSelectionArt03.DrawButton(r, violet, hover, pressed, enabled);
                return;
            }

            Color c = GUI.color;
            // Pressing darkens the button with a fixed tint, and pressing takes priority over
            // hover.
            Color tint = pressed
                ? new Color(.86f, .86f, .9f, 1f)
                : Color.Lerp(Color.white, new Color(1.08f, 1.06f, 1.1f, 1f), Mathf.Clamp01(hover));
            GUI.color = c * tint;
            Slice(
                r,
                source,
                Source(
                    source,
                    violet ? PremiumSourcePixels : DetailSourcePixels,
                    violet ? 2 : -1),
                violet ? SealSourceBorderPixels : DetailSourceBorderPixels,
                ActionBorder);
            GUI.color = c;
        }

        public static void DrawStatusIcon(
            Rect r,
            bool premium,
            Color tint)
        {
            if (!Paint(r))
                return;
            // The icons are generated in code, so this path does not load resources. Each variant
            // is built once and kept until Reset destroys it.
            if (premium && crystal == null)
                crystal = StatusIcon(true);
            if (!premium && padlock == null)
                padlock = StatusIcon(false);

            // Non-interpolated icons remain a small pixel emblem at every resolution
            // instead of being wrapped or fractionally resampled by IMGUI.
            float s = Mathf.Min(r.width, r.height);
            Rect icon = ClassSelectionArt03.AlignToPixelGrid(new Rect(r.center.x - s * .5f, r.center.y - s * .5f, s, s));
            Color old = GUI.color;
            GUI.color = old * tint;
            GUI.DrawTexture(icon, premium ? crystal : padlock, ScaleMode.ScaleToFit, true);
            GUI.color = old;
        }

        private static Texture2D StatusIcon(bool premium)
        {
            // Pixels skipped with continue keep the default Color32, which is fully transparent,
            // so only the emblem shape is visible.
            var pixels = new Color32[32 * 32];
            for (int sourceY = 0; sourceY < 32; sourceY++)
            {
                for (int x = 0; x < 32; x++)
                {
                    Color pixel;
                    if (premium)
                    {
                        // A compact diamond-shaped crystal in purple tones.
                        float dx = x - 15.5f;
                        float dy = sourceY - 15.5f;
                        // The diamond test scales the distances by 10 horizontally and 14
                        // vertically, so the crystal reaches about 10 pixels to each side and 14
                        // above and below the 15.5 centre.
                        float shape = Mathf.Abs(dx) / 10f + Mathf.Abs(dy) / 14f;
                        if (shape > 1f)
                            continue;
                        // Values of shape above .82 form the dark rim. Inside it, the four facets
                        // are shaded by the signs of dx and dy.
                        pixel = shape > .82f
                            ? new Color(.39f, .11f, .56f, 1f)
                            : dy < 0f
                                ? (dx < 0 ? new Color(.92f, .67f, 1f, 1f) : new Color(.57f, .2f, .87f, 1f))
                                : (dx < 0 ? new Color(.37f, .07f, .66f, 1f) : new Color(.72f, .29f, .98f, 1f));
                        // Only columns 15 and 16 satisfy |dx| < 1, so this adds a two-pixel-wide
                        // highlight down the middle.
                        if (Mathf.Abs(dx) < 1f && shape < .82f)
                            pixel = new Color(.99f, .85f, 1f, 1f);
                    }
                    else
                    {
                        // Silver shackle above a rounded padlock body.
                        bool shackle = (x >= 9 && x <= 22 && sourceY >= 4 && sourceY <= 17)
                            && (sourceY >= 6 || x >= 11 && x <= 20)
                            && (x < 12 || x > 19 || sourceY < 8);
                        // The body is the rect x 7..24, y 14..27 with its four corner pixels
                        // removed.
                        bool body = x >= 7 && x <= 24 && sourceY >= 14 && sourceY <= 27
                            && !((x == 7 || x == 24) && (sourceY == 14 || sourceY == 27));
                        if (!shackle && !body)
                            continue;
                        // Body rows are bright at the top (y ≤ 16), mid-grey in the middle and
                        // dark at the bottom (y ≥ 26). The side columns are darkened to .55, and
                        // the shackle is a flat .92.
                        float value = body
                            ? sourceY <= 16 ? 1f : sourceY >= 26 ? .55f : .82f
                            : .92f;
                        if (body && (x == 7 || x == 24))
                            value = .55f;
                        // The dark .16 keyhole is a 4 x 4 block at x 14..17, y 18..21 above a
                        // 2-wide slot at x 15..16, y 21..24.
                        if (body && (x >= 14 && x <= 17 && sourceY >= 18 && sourceY <= 21
                            || x >= 15 && x <= 16 && sourceY >= 21 && sourceY <= 24))
                            value = .16f;
                        pixel = new Color(value, value, value, 1f);
                    }

                    // Texture rows are bottom-up; the loop above runs top-down.
                    pixels[(31 - sourceY) * 32 + x] = pixel;
                }
            }

            // Point filtering and no mipmaps keep the 32-pixel icon crisp when it is scaled.
            // HideAndDontSave keeps the texture out of scenes and saves, so it must be destroyed
            // explicitly, which Reset does.
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false, false)
            {
                name = premium ? "Class craft / status crystal" : "Class craft / status lock",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 0,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(pixels);
            // The second argument makes the texture non-readable once it is uploaded, so its
            // CPU-side pixel copy can be freed.
            texture.Apply(false, true);
            return texture;
        }
    }
}
