/*
 * Draws travel screen panels, frames and buttons with immediate-mode GUI, using four textures
 * loaded once from Resources. Each public draw method first calls Resolve, which fills static
 * fields shared by all callers. A texture that fails to load stays null, and the method that needs
 * it falls back to flat coloured quads. A textured frame is either a nine-slice of the trim
 * texture or an ornate frame assembled piece by piece from the panel texture; buttons are
 * nine-sliced too. Helpers multiply the current GUI colour by their tint and restore it
 * afterwards, and Reset clears the fields so the next draw loads them again.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Travel screen art loaded from resources: a tiled stone material,
    /// nine-sliced frames and buttons, and an ornate panel frame.
    /// </summary>
    public static class TravelStationArt
    {
        const string Root = "JalsafenArt/Travel/";
        /// <summary>
        /// These are loaded assets shared by every caller; Reset only drops the references.
        /// </summary>
        static Texture2D frame, trim, stone, button;
        static bool resolved;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            button = stone = trim = frame = null;
            resolved = false;
        }

        static Texture2D Load(string name, bool repeat = false)
        {
            var texture = Resources.Load<Texture2D>(Root + name);
            if (texture)
            {
                // Changes settings on the loaded asset itself, so every user of that resource gets
                // point filtering and no anisotropy.
                texture.filterMode = FilterMode.Point;
                // Only the stone is repeated, because DrawStone samples UVs past 1 to tile it.
                texture.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                texture.anisoLevel = 0;
            }
            return texture;
        }

        static void Resolve()
        {
            if (resolved) return;
            // Set first so that missing resources are tried only once per Reset.
            resolved = true;
            frame = Load("station_frame");
            trim = Load("station_trim");
            stone = Load("station_stone", true);
            button = Load("station_button");
        }

        static Color FillColor(Color color)
        {
            // Palette constants are authored in sRGB; convert them in linear projects.
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
        }

        static void Quad(Rect rect, Color color)
        {
            var prior = GUI.color;
            // Only flat quads and borders go through FillColor; tints on textured draws are used
            // as given.
            GUI.color = prior * FillColor(color);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prior;
        }

        static void Border(Rect rect, Color color, float width)
        {
            // The four strips lie inside rect, so each corner square is covered twice.
            Quad(new Rect(rect.x, rect.y, rect.width, width), color);
            Quad(new Rect(rect.x, rect.yMax - width, rect.width, width), color);
            Quad(new Rect(rect.x, rect.y, width, rect.height), color);
            Quad(new Rect(rect.xMax - width, rect.y, width, rect.height), color);
        }

        static Rect SourceBounds(float width, float height, float left, float top,
            float right, float bottom)
        {
            // Converts a pixel box measured from the top-left of a width by height image into a UV
            // rect with its origin at the bottom-left. Left 42, top 49, right 1212 and bottom 1203
            // of 1254 give x from 0.033 to 0.967 and y from 0.041 to 0.961.
            return Rect.MinMaxRect(left / width, 1f - bottom / height,
                right / width, 1f - top / height);
        }

        static void Slices(Rect rect, Texture2D texture, Vector2 border, Rect source,
            float sourceX, float sourceY, Color tint)
        {
            if (!texture || rect.width <= 0f || rect.height <= 0f) return;
            // Borders are capped at 45% of each side so the middle cell keeps at least 10%.
            float dx = Mathf.Min(border.x, rect.width * .45f);
            float dy = Mathf.Min(border.y, rect.height * .45f);
            var prior = GUI.color;
            GUI.color = prior * tint;
            // Cells are visited top row first in screen space, where y grows downward.
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 3; x++)
                {
                    float left = x == 0 ? rect.x : (x == 1 ? rect.x + dx : rect.xMax - dx);
                    float top = y == 0 ? rect.y : (y == 1 ? rect.y + dy : rect.yMax - dy);
                    float width = x == 1 ? rect.width - dx * 2f : dx;
                    float height = y == 1 ? rect.height - dy * 2f : dy;
                    // sourceX and sourceY are the fraction of the source region taken by each
                    // edge. The middle cell gets the remaining 1 − 2 × sourceX by 1 − 2 × sourceY
                    // and stretches, while each corner keeps its own part.
                    float u = x == 0 ? 0f : (x == 1 ? sourceX : 1f - sourceX);
                    // UV v grows upward, so the top screen row (y = 0) samples the top of the
                    // source from 1 − sourceY, and the bottom row samples from 0.
                    float v = y == 0 ? 1f - sourceY : (y == 1 ? sourceY : 0f);
                    GUI.DrawTextureWithTexCoords(new Rect(left, top, width, height), texture,
                        new Rect(source.x + u * source.width, source.y + v * source.height,
                            (x == 1 ? 1f - sourceX * 2f : sourceX) * source.width,
                            (y == 1 ? 1f - sourceY * 2f : sourceY) * source.height), true);
                }
            GUI.color = prior;
        }

        static void Part(Rect destination, float left, float top, float right, float bottom)
        {
            // Coordinates are pixels of a 1254 by 1254 layout measured from the top-left; the
            // panel texture is always loaded when OrnateFrame runs.
            GUI.DrawTextureWithTexCoords(destination, frame,
                SourceBounds(1254f, 1254f, left, top, right, bottom), true);
        }

        /// <summary>Assembles the ornate frame from pieces of the panel texture:
        /// stretched edge bars, centre emblems, side ornaments, gems and corners.</summary>
        static void OrnateFrame(Rect rect, float border)
        {
            // The corner size is twice the border but at most 28% of the shorter side: border 12
            // on a 400 by 300 rect gives min(24, 84) = 24.
            float span = Mathf.Min(border * 2f, Mathf.Min(rect.width, rect.height) * .28f);
            // The corner source is 244 by 236 px and is drawn as a span square, so horizontal
            // source pixels scale by span / 244 and vertical ones by span / 236. With span 24
            // these factors are about 0.098 and 0.102.
            float cornerScale = span / 236f;
            float horizontalScale = span / 244f;
            const float mitter = 70f;
            float left = rect.x + 24f * horizontalScale;
            // right is the left edge of the right-hand column, one mitter width in from the inset.
            float right = rect.xMax - 24f * horizontalScale - mitter * horizontalScale;
            float top = rect.y + 32f * cornerScale;
            // bottom is the top edge of the lower bar.
            float bottom = rect.yMax - 29f * cornerScale - 69f * cornerScale;
            float sideWidth = mitter * horizontalScale;
            float horizontalHeight = 65f * cornerScale;
            float lowerHeight = 69f * cornerScale;
            var prior = GUI.color;

            // Edge bars overlap by a pixel at each end to hide seams.
            Part(new Rect(rect.x + span - 1f, top, rect.width - span * 2f + 2f, horizontalHeight),
                330f, 81f, 440f, 146f);
            // The lower bar takes a 69 px tall source strip, so its height is scaled separately
            // from the top bar's 65 px.
            Part(new Rect(rect.x + span - 1f, bottom, rect.width - span * 2f + 2f, lowerHeight),
                330f, 1105f, 440f, 1174f);
            // The side bars stretch a 100 px tall source strip along the whole height between the
            // corners.
            Part(new Rect(left, rect.y + span - 1f, sideWidth, rect.height - span * 2f + 2f),
                66f, 330f, 136f, 430f);
            Part(new Rect(right, rect.y + span - 1f, sideWidth, rect.height - span * 2f + 2f),
                1118f, 330f, 1188f, 430f);
            // Centre emblems on the top and bottom edges.
            Part(new Rect(rect.center.x - 257f * horizontalScale * .5f,
                rect.y + 25f * cornerScale, 257f * horizontalScale, 73f * cornerScale),
                498f, 74f, 755f, 147f);
            // The bottom emblem sits 21 source px above the bottom edge.
            Part(new Rect(rect.center.x - 257f * horizontalScale * .5f,
                rect.yMax - 21f * cornerScale - 78f * cornerScale,
                257f * horizontalScale, 78f * cornerScale),
                498f, 1104f, 755f, 1182f);
            // Side ornaments.
            Part(new Rect(left, rect.center.y - 150f * cornerScale * .5f,
                71f * horizontalScale, 150f * cornerScale), 66f, 540f, 137f, 690f);
            // The right ornament uses a 70 px wide source, one pixel narrower than the left.
            Part(new Rect(right, rect.center.y - 150f * cornerScale * .5f,
                70f * horizontalScale, 150f * cornerScale), 1118f, 540f, 1188f, 690f);
            // Gems on both sides, above and below the ornaments.
            for (int i = 0; i < 2; i++)
            {
                // The gem pairs are centred vertically on 38% and 62% of the height.
                float y = rect.y + rect.height * (i == 0 ? .38f : .62f);
                Part(new Rect(rect.x + 7f * horizontalScale, y - 67f * cornerScale * .5f,
                    94f * horizontalScale, 67f * cornerScale), 49f, 468f, 143f, 535f);
                // The right gem is 83 source px wide and inset 14 px, against 94 px and 7 px on
                // the left.
                Part(new Rect(rect.xMax - 14f * horizontalScale - 83f * horizontalScale,
                    y - 67f * cornerScale * .5f, 83f * horizontalScale, 67f * cornerScale),
                    1115f, 468f, 1198f, 535f);
            }

            // Corners are drawn last so they sit above the edge bars.
            Part(new Rect(rect.x, rect.y, span, span), 42f, 49f, 286f, 285f);
            Part(new Rect(rect.xMax - span, rect.y, span, span), 968f, 49f, 1212f, 285f);
            Part(new Rect(rect.x, rect.yMax - span, span, span), 42f, 967f, 286f, 1203f);
            Part(new Rect(rect.xMax - span, rect.yMax - span, span, span), 968f, 967f, 1212f, 1203f);
            GUI.color = prior;
        }

        public static void DrawStone(Rect rect, Color tint)
        {
            Resolve();
            // Solid tinted base with the tiled stone grain laid over it.
            Quad(rect, tint);
            if (!stone) return;
            var prior = GUI.color;
            // The Rec. 709 luma of the raw tint decides the grain strength.
            float luma = tint.r * .2126f + tint.g * .7152f + tint.b * .0722f;
            // Light tints get a faint 6% grain and darker ones 36%, both scaled by the tint's
            // alpha.
            GUI.color = prior * new Color(1f, 1f, 1f, (luma > .5f ? .06f : .36f) * tint.a);
            // The UV rect is the size in screen pixels divided by 256, so the grain repeats every
            // 256 px whatever the rect size; this relies on the Repeat wrap mode set in Load.
            GUI.DrawTextureWithTexCoords(rect, stone,
                new Rect(0f, 0f, rect.width / 256f, rect.height / 256f), true);
            GUI.color = prior;
        }

        /// <summary>Plain trim is the default; ornate uses the panel frame.
        /// Accent tints a thin inner line.</summary>
        public static void DrawFrame(Rect rect, Color accent, bool ornate = false,
            float border = 12f)
        {
            Resolve();
            // This local hides the field; it holds the panel texture when ornate, otherwise the
            // trim.
            var frame = ornate ? Jalsafen.TravelStationArt.frame : trim;
            var source = ornate
                ? SourceBounds(1254f, 1254f, 42f, 49f, 1212f, 1203f)
                : SourceBounds(1254f, 1254f, 49f, 49f, 1205f, 1198f);
            // Ornate frames are assembled by OrnateFrame; plain trim is nine-sliced with 15% edges
            // of its source region and a white tint.
            if (frame && ornate) OrnateFrame(rect, border);
            else if (frame) Slices(rect, frame, new Vector2(border, border), source, .15f, .15f, Color.white);
            else
            {
                // Without a texture: a dark 3 px outer border and a 2 px inner one whose colour
                // depends on ornate.
                Border(rect, new Color(.03f, .04f, .07f, 1f), 3f);
                Border(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f),
                    ornate ? new Color(.65f, .58f, .43f, 1f) : new Color(.28f, .34f, .43f, 1f), 2f);
            }
            // With border 12 the accent line sits 10.32 px in when ornate and 7.2 px otherwise,
            // never less than 3.
            float inset = Mathf.Max(3f, border * (ornate ? .86f : .6f));
            // Color is a struct, so lowering the alpha to 55% here leaves the caller's value
            // unchanged.
            accent.a *= .55f;
            Border(new Rect(rect.x + inset, rect.y + inset, rect.width - inset * 2f,
                rect.height - inset * 2f), accent, 1f);
        }

        /// <summary>Nine-sliced button, tinted for enabled and hover states.</summary>
        public static void DrawButton(Rect rect, bool enabled, bool hover)
        {
            Resolve();
            if (button)
            {
                // Hover brightens past white to 1.12; disabled buttons are dimmed towards
                // blue-grey with slight transparency.
                var tint = enabled
                    ? (hover ? new Color(1.12f, 1.12f, 1.12f, 1f) : Color.white)
                    : new Color(.40f, .48f, .56f, .95f);
                // Up to a 48px horizontal and 19px vertical border.
                var source = SourceBounds(2172f, 724f, 52f, 128f, 2120f, 597f);
                // The border is capped at 20% of the width and 28% of the height before Slices
                // applies its own 45% cap; a 200 by 40 button gets 40 by 11.2.
                Slices(rect, button,
                    new Vector2(Mathf.Min(48f, rect.width * .20f), Mathf.Min(19f, rect.height * .28f)),
                    source, .14f, .28f, tint);
            }
            else
            {
                // Without a texture: a flat fill with a 3 px border, in lighter colours when
                // enabled.
                Quad(rect, enabled ? new Color(.35f, .79f, .87f, 1f) : new Color(.12f, .20f, .27f, 1f));
                Border(rect, enabled ? new Color(.74f, .97f, 1f, 1f) : new Color(.31f, .40f, .48f, 1f), 3f);
            }
        }
    }
}
