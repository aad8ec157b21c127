using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Each region's small artwork, made from its Regions.Meta entry: the crest (a shield in the
    /// region's second tone with a rim and its 9x9 sigil in the accent colour) and the
    /// panorama (a dusk sky in its tones over three ridges grown from the region's own seed).
    /// Both are point-filtered textures baked once per region.
    /// </summary>
    public static class RegionArtwork
    {
        const int CrestW = 24, CrestH = 28, PanoW = 96, PanoH = 48;
        static readonly Dictionary<MapId, Texture2D> crests = new Dictionary<MapId, Texture2D>();
        static readonly Dictionary<MapId, Texture2D> panoramas = new Dictionary<MapId, Texture2D>();
        static Texture2D sheen;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            foreach (var t in crests.Values) if (t) Object.Destroy(t);
            foreach (var t in panoramas.Values) if (t) Object.Destroy(t);
            crests.Clear(); panoramas.Clear();
            if (sheen) Object.Destroy(sheen);
            sheen = null;
        }

        static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>
        /// The region's crest fitted (aspect kept) and centred in r, tinted by `tint`; with
        /// `shimmer` a light sheen washes over it every couple of seconds.
        /// </summary>
        public static void DrawCrest(Rect r, MapId id, Color tint, bool shimmer = false)
        {
            if (!Painting || r.width <= 0f || r.height <= 0f || tint.a <= 0f) return;
            if (!crests.TryGetValue(id, out var tex) || !tex) crests[id] = tex = BakeCrest(id);
            Color saved = GUI.color;
            GUI.color = saved * tint;
            GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true);
            if (shimmer)
            {
                if (!sheen) sheen = BakeSheen();
                // A sharp rise and a slow fall, once every 2.4 seconds.
                float phase = Mathf.Repeat(Time.unscaledTime, 2.4f) / 2.4f;
                float a = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(phase * Mathf.PI)), 6f) * 0.45f;
                if (a > 0.003f)
                {
                    GUI.color = saved * new Color(1f, 1f, 1f, tint.a * a);
                    GUI.DrawTexture(r, sheen, ScaleMode.ScaleToFit, true);
                }
            }
            GUI.color = saved;
        }

        /// <summary>
        /// The region's panorama over r, tinted by `tint`: cropped to fill r when `crop`,
        /// otherwise stretched to it.
        /// </summary>
        public static void DrawPanorama(Rect r, MapId id, Color tint, bool crop)
        {
            if (!Painting || r.width <= 0f || r.height <= 0f || tint.a <= 0f) return;
            if (!panoramas.TryGetValue(id, out var tex) || !tex) panoramas[id] = tex = BakePanorama(id);
            Color saved = GUI.color;
            GUI.color = saved * tint;
            GUI.DrawTexture(r, tex, crop ? ScaleMode.ScaleAndCrop : ScaleMode.StretchToFill, false);
            GUI.color = saved;
        }

        // Heater shield: straight sides down to 55% of the height, then a curve to the point.
        static bool InShield(float x, float y)
        {
            float u = (x + 0.5f) / CrestW * 2f - 1f, v = (y + 0.5f) / CrestH;
            if (v < 0.04f || v > 0.98f) return false;
            if (v < 0.55f) return Mathf.Abs(u) <= 0.92f;
            float k = (v - 0.55f) / 0.43f;
            return Mathf.Abs(u) <= 0.92f * Mathf.Sqrt(Mathf.Max(0f, 1f - k * k));
        }

        static Texture2D BakeCrest(MapId id)
        {
            MapMeta meta = Regions.Meta(id);
            Color dark = Color.Lerp(meta.color2, Color.black, 0.55f), field = meta.color2;
            Color rim = Color.Lerp(meta.color, Color.white, 0.25f), ink = meta.color;
            var px = new Color32[CrestW * CrestH];
            for (int y = 0; y < CrestH; y++)
                for (int x = 0; x < CrestW; x++)
                {
                    if (!InShield(x, y)) continue;
                    bool edge = !InShield(x - 1, y) || !InShield(x + 1, y) || !InShield(x, y - 1) || !InShield(x, y + 1);
                    bool inner = !edge && (!InShield(x - 2, y) || !InShield(x + 2, y) || !InShield(x, y - 2) || !InShield(x, y + 2));
                    // The field darkens toward the point, in dithered steps.
                    float shade = Mathf.Round((y / (float)CrestH * 0.5f + Art.Bayer(x, y) * 0.15f) * 4f) / 4f;
                    Color c = edge ? dark : inner ? rim : Color.Lerp(field, dark, shade * 0.6f);
                    if (!edge && !inner && y <= 3) c = Color.Lerp(c, Color.white, 0.18f);
                    px[(CrestH - 1 - y) * CrestW + x] = c;
                }
            // The sigil sits centred, one texel per cell, with a dark drop shadow below-right.
            string[] sigil = meta.sigil;
            int ox = (CrestW - 9) / 2, oy = 7;
            if (sigil != null)
                for (int pass = 0; pass < 2; pass++)
                    for (int y = 0; y < 9 && y < sigil.Length; y++)
                        for (int x = 0; x < 9 && x < sigil[y].Length; x++)
                        {
                            if (sigil[y][x] != '#') continue;
                            int tx = ox + x + (pass == 0 ? 1 : 0), ty = oy + y + (pass == 0 ? 1 : 0);
                            if (!InShield(tx, ty)) continue;
                            px[(CrestH - 1 - ty) * CrestW + tx] = pass == 0 ? dark : (Color32)(y < 3 ? Color.Lerp(ink, Color.white, 0.3f) : ink);
                        }
            return Make("Region crest " + id, CrestW, CrestH, px);
        }

        static Texture2D BakeSheen()
        {
            var px = new Color32[CrestW * CrestH];
            for (int y = 0; y < CrestH; y++)
                for (int x = 0; x < CrestW; x++)
                    if (InShield(x, y)) px[(CrestH - 1 - y) * CrestW + x] = new Color32(255, 255, 255, 255);
            return Make("Region crest sheen", CrestW, CrestH, px);
        }

        static Texture2D BakePanorama(MapId id)
        {
            MapMeta meta = Regions.Meta(id);
            int seed = 7919 + (int)id * 104729;
            Color zenith = Color.Lerp(meta.color2, Color.black, 0.45f), horizon = Color.Lerp(meta.color, Color.white, 0.15f);
            var px = new Color32[PanoW * PanoH];
            // Sky: zenith to horizon in dithered bands, with a sun low on one side.
            float sunX = PanoW * (0.2f + 0.6f * Art.Hash((int)id, 3, seed)), sunY = PanoH * 0.42f, sunR = PanoH * 0.12f;
            for (int y = 0; y < PanoH; y++)
                for (int x = 0; x < PanoW; x++)
                {
                    float v = Mathf.Clamp01(y / (PanoH * 0.7f) + Art.Bayer(x, y) * 0.1f);
                    Color c = Color.Lerp(zenith, horizon, Mathf.Round(v * 6f) / 6f);
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(sunX, sunY));
                    if (d <= sunR) c = Color.Lerp(horizon, Color.white, 0.7f);
                    else if (d <= sunR * 1.8f) c = Color.Lerp(c, horizon, 0.5f);
                    px[(PanoH - 1 - y) * PanoW + x] = c;
                }
            // Three ridges, far to near: each lower, rougher and darker, tinted toward the region.
            for (int layer = 0; layer < 3; layer++)
            {
                float baseY = PanoH * (0.5f + layer * 0.14f), rough = PanoH * (0.16f + layer * 0.05f);
                Color ridge = Color.Lerp(Color.Lerp(meta.color2, meta.color, 0.35f - layer * 0.15f), Color.black, 0.2f + layer * 0.25f);
                for (int x = 0; x < PanoW; x++)
                {
                    float n = Art.Fbm(x, layer * 31, seed + layer * 13, PanoW, 32 >> layer, 3);
                    int top = Mathf.Clamp(Mathf.RoundToInt(baseY - n * rough), 0, PanoH);
                    for (int y = top; y < PanoH; y++)
                    {
                        // The ridge line itself catches the sky light.
                        Color c = y == top ? Color.Lerp(ridge, horizon, 0.35f) : ridge;
                        px[(PanoH - 1 - y) * PanoW + x] = c;
                    }
                }
            }
            return Make("Region panorama " + id, PanoW, PanoH, px);
        }

        static Texture2D Make(string name, int w, int h, Color32[] px)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }
    }
}
