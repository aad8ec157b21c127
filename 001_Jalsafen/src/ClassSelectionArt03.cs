using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Class-select 03 procedural art: parchment and night panels, the violet crystal, buttons,
    /// roster rows, frames and edges, the name field, the feature emblems of each class and the
    /// scroll skin, all drawn with flat quads snapped to the physical pixel grid. The bundled
    /// logo, scenery and heading font load from Resources when they ship and are null otherwise;
    /// callers carry on without them.
    /// </summary>
    public static class ClassSelectionArt03
    {
        private const string ResourceRoot = "JalsafenArt/ClassSelect03/";

        // Parchment (lit) and night panel tones, the violet of premium actions and the gold trim.
        private static readonly Color Parchment = Art.Hex("efe2c2"), ParchmentLo = Art.Hex("dcc89e"),
            ParchmentRim = Art.Hex("b39a72"), ParchmentEdge = Art.Hex("5a4632");
        private static readonly Color Night = Art.Hex("141a33"), NightHi = Art.Hex("1d2547"),
            NightRim = Art.Hex("7681a3"), NightEdge = Art.Hex("070914");
        private static readonly Color Violet = Art.Hex("7b3fd0"), VioletHi = Art.Hex("b88cff"),
            VioletLo = Art.Hex("4a1f8c"), Gold = Art.Hex("d1a751"), Ivory = Art.Hex("fff2d2");
        private static readonly Color Disabled = Art.Hex("3a3d4f"), DisabledInk = Art.Hex("7e8295");

        private static Texture2D logo, scenery, crystal, scrollTrack, scrollThumb;
        private static Font headingFont;
        private static bool loaded;
        private static readonly Dictionary<int, Texture2D> features = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Generated textures are released before scene load; loaded resources belong to
        /// Resources and are only dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Release(crystal); Release(scrollTrack); Release(scrollThumb);
            foreach (var t in features.Values) Release(t);
            features.Clear();
            crystal = scrollTrack = scrollThumb = null;
            logo = scenery = null;
            headingFont = null;
            loaded = false;
        }

        private static void Release(Texture2D texture)
        {
            if (texture == null) return;
            if (Application.isPlaying) Object.Destroy(texture);
            else Object.DestroyImmediate(texture);
        }

        private static void Load()
        {
            // Looked up once; a missing resource stays null until Reset.
            if (loaded) return;
            loaded = true;
            logo = Resources.Load<Texture2D>(ResourceRoot + "logo");
            scenery = Resources.Load<Texture2D>(ResourceRoot + "scenery");
            headingFont = Resources.Load<Font>(ResourceRoot + "PressStart2P");
        }

        /// <summary>The game's logo art, or null when it does not ship.</summary>
        public static Texture2D Logo { get { Load(); return logo; } }
        /// <summary>The class-select backdrop, or null when it does not ship.</summary>
        public static Texture2D Scenery { get { Load(); return scenery; } }
        /// <summary>The pixel heading font, or null (the skin font is used then).</summary>
        public static Font HeadingFont { get { Load(); return headingFont; } }

        /// <summary>Every edge on a whole physical pixel of the current GUI matrix.</summary>
        public static Rect AlignToPixelGrid(Rect r) => UxDraw.Snap(r);

        private static bool Paint => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>One flat snapped quad, tinted over the caller's GUI.color.</summary>
        private static void Quad(Rect r, Color color)
        {
            if (r.width <= 0f || r.height <= 0f || color.a <= 0f) return;
            r = AlignToPixelGrid(r);
            if (r.width <= 0f || r.height <= 0f) return;
            Color saved = GUI.color;
            GUI.color = saved * color;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = saved;
        }

        private static void Border(Rect r, Color color, float t)
        {
            Quad(new Rect(r.x, r.y, r.width, t), color);
            Quad(new Rect(r.x, r.yMax - t, r.width, t), color);
            Quad(new Rect(r.x, r.y + t, t, r.height - t * 2f), color);
            Quad(new Rect(r.xMax - t, r.y + t, t, r.height - t * 2f), color);
        }

        private static Rect Inset(Rect r, float d) => new Rect(r.x + d, r.y + d, r.width - d * 2f, r.height - d * 2f);

        // ---- Panels, rows and buttons ----

        /// <summary>
        /// A panel: parchment with a tan rim when `parchment`, otherwise night navy with a
        /// steel rim; both have a dark outer edge, a lit top band and a shaded bottom band.
        /// </summary>
        public static void DrawPanel(Rect r, bool parchment)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            Color fill = parchment ? Parchment : Night, low = parchment ? ParchmentLo : NightEdge;
            Color rim = parchment ? ParchmentRim : NightRim, edge = parchment ? ParchmentEdge : NightEdge;
            Quad(r, fill);
            // The lower third darkens in three steps, so the panel reads as lit from above.
            float band = r.height / 3f;
            for (int i = 1; i <= 3; i++)
                Quad(new Rect(r.x, r.yMax - band * i / 3f, r.width, band / 3f), new Color(low.r, low.g, low.b, 0.08f * (4 - i)));
            Quad(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, Mathf.Min(6f, r.height * 0.1f)),
                parchment ? new Color(1f, 1f, 1f, 0.35f) : new Color(NightHi.r, NightHi.g, NightHi.b, 1f));
            Border(r, edge, 1f);
            if (r.width > 8f && r.height > 8f) Border(Inset(r, 2f), rim, 1f);
        }

        /// <summary>A roster row: a night plate that lightens with `hover` (0..1); selected rows get a violet face and a gold rim.</summary>
        public static void DrawRow(Rect r, float hover, bool selected)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            float h = Mathf.Clamp01(hover);
            Color fill = selected ? Color.Lerp(VioletLo, Violet, 0.35f + 0.25f * h) : Color.Lerp(Night, NightHi, h);
            Quad(r, fill);
            Quad(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, 1f), selected ? VioletHi : Color.Lerp(NightHi, NightRim, h * 0.5f));
            Border(r, NightEdge, 1f);
            if (r.width > 6f && r.height > 6f)
                Border(Inset(r, 1f), selected ? Gold : Color.Lerp(NightRim * 0.7f, NightRim, h), 1f);
        }

        /// <summary>
        /// A button: violet with an ivory face line, or parchment; `hover` (0..1) brightens it,
        /// pressed drops the face one pixel and shades it, disabled is flat grey.
        /// </summary>
        public static void DrawButton(Rect r, bool violet, float hover, bool pressed, bool enabled)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            float h = enabled ? Mathf.Clamp01(hover) : 0f;
            Color face = !enabled ? Disabled : violet ? Violet : Parchment;
            Color hi = !enabled ? DisabledInk : violet ? VioletHi : Color.white;
            Color lo = !enabled ? NightEdge : violet ? VioletLo : ParchmentRim;
            face = Color.Lerp(face, Color.white, 0.12f * h);
            if (pressed && enabled) face = Color.Lerp(face, Color.black, 0.15f);
            float drop = pressed && enabled ? 1f : 0f;
            // The bottom lip stays put while the face sinks into it when pressed.
            Quad(r, lo);
            Rect top = new Rect(r.x, r.y + drop, r.width, r.height - 3f);
            Quad(top, face);
            Quad(new Rect(top.x + 2f, top.y + 2f, top.width - 4f, 1f), new Color(hi.r, hi.g, hi.b, 0.8f));
            Border(r, violet && enabled ? VioletLo * 0.7f : NightEdge, 1f);
            if (h > 0f) Border(Inset(r, 1f), new Color(Gold.r, Gold.g, Gold.b, h), 1f);
        }

        /// <summary>Gold (or any colour) corner brackets just inside r, sized to its shorter side.</summary>
        public static void DrawCornerFrame(Rect r, Color color)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            float arm = Mathf.Clamp(Mathf.Min(r.width, r.height) * 0.18f, 4f, 18f), t = arm >= 10f ? 2f : 1f;
            Quad(new Rect(r.x, r.y, arm, t), color); Quad(new Rect(r.x, r.y, t, arm), color);
            Quad(new Rect(r.xMax - arm, r.y, arm, t), color); Quad(new Rect(r.xMax - t, r.y, t, arm), color);
            Quad(new Rect(r.x, r.yMax - t, arm, t), color); Quad(new Rect(r.x, r.yMax - arm, t, arm), color);
            Quad(new Rect(r.xMax - arm, r.yMax - t, arm, t), color); Quad(new Rect(r.xMax - t, r.yMax - arm, t, arm), color);
        }

        /// <summary>
        /// A window's outer edge: a dark two-pixel band around r with a gold hairline inside it;
        /// `ornate` adds gold studs at the four corners.
        /// </summary>
        public static void DrawWindowEdge(Rect r, bool ornate)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            Border(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), NightEdge, 2f);
            Border(r, new Color(Gold.r, Gold.g, Gold.b, 0.85f), 1f);
            if (!ornate) return;
            foreach (var c in new[] { new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax) })
            {
                Quad(new Rect(c.x - 4f, c.y - 4f, 8f, 8f), NightEdge);
                Quad(new Rect(c.x - 3f, c.y - 3f, 6f, 6f), Gold);
                Quad(new Rect(c.x - 1f, c.y - 1f, 2f, 2f), Ivory);
            }
        }

        /// <summary>A pixel X centred in r, its arms a third of r's shorter side, in `color`.</summary>
        public static void DrawCloseIcon(Rect r, Color color)
        {
            if (!Paint) return;
            float s = Mathf.Max(5f, Mathf.Round(Mathf.Min(r.width, r.height) / 3f));
            float cell = Mathf.Max(1f, Mathf.Round(s / 7f));
            int n = Mathf.Max(3, Mathf.RoundToInt(s / cell));
            float x0 = r.center.x - (n + 1) * cell / 2f, y0 = r.center.y - n * cell / 2f;
            // One bar per row on each diagonal, two cells wide so the strokes stay solid; both
            // diagonals span the same n + 1 columns.
            for (int i = 0; i < n; i++)
            {
                Quad(new Rect(x0 + i * cell, y0 + i * cell, cell * 2f, cell), color);
                Quad(new Rect(x0 + (n - 1 - i) * cell, y0 + i * cell, cell * 2f, cell), color);
            }
        }

        // ---- Name entry ----

        /// <summary>The hero-name well: dark navy, steel rim, violet double rim with focus.</summary>
        public static void DrawNameField(Rect r, bool focused)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            Quad(r, NightEdge);
            Quad(Inset(r, 1f), Night);
            Border(r, focused ? VioletHi : NightRim, 1f);
            if (focused && r.width > 4f && r.height > 4f) Border(Inset(r, 1f), Violet, 1f);
        }

        /// <summary>The random-name button: a parchment button carrying a die showing five pips.</summary>
        public static void DrawNameRandom(Rect r, bool over, bool pressed, bool enabled)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            DrawButton(r, false, over ? 1f : 0f, pressed, enabled);
            float side = Mathf.Round(Mathf.Min(r.width, r.height) * 0.5f), drop = pressed && enabled ? 1f : 0f;
            Rect die = new Rect(r.center.x - side / 2f, r.center.y - side / 2f - 1f + drop, side, side);
            Color ink = enabled ? ParchmentEdge : DisabledInk;
            Quad(die, enabled ? Color.white : Disabled);
            Border(die, ink, 1f);
            float pip = Mathf.Max(1f, Mathf.Round(side / 6f));
            Vector2[] spots = { new Vector2(.27f, .27f), new Vector2(.73f, .27f), new Vector2(.5f, .5f), new Vector2(.27f, .73f), new Vector2(.73f, .73f) };
            foreach (var s in spots)
                Quad(new Rect(die.x + die.width * s.x - pip / 2f, die.y + die.height * s.y - pip / 2f, pip, pip), ink);
        }

        // ---- Crystal ----

        /// <summary>The violet crystal stretched over r (point-filtered), at `alpha`.</summary>
        public static void DrawCrystal(Rect r, float alpha)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f || alpha <= 0f) return;
            if (crystal == null) crystal = Bake("Class select 03 / crystal", CrystalMap, CrystalInk);
            Color saved = GUI.color;
            GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * Mathf.Clamp01(alpha));
            GUI.DrawTexture(AlignToPixelGrid(r), crystal, ScaleMode.StretchToFill, true);
            GUI.color = saved;
        }

        private static readonly string[] CrystalMap =
        {
            ".......oo.......", "......oWho......", ".....oWhVvo.....", "....oWhVVvvo....",
            "...oWhVVVvvvo...", "..oWhVVVVvvvuo..", ".oWhVVVVVvvvvuo.", "oWhVVVVVVvvvvuuo",
            "oWVVVVVVVvvvvuuo", "oVVVVVVVVvvvvuuo", "oVVVVVVVVvvvvuuo", "oVVVVVVVVvvvvuuo",
            "oVVVVVVVVvvvvuuo", "oVVVVVVVvvvvvuuo", "ouVVVVVVvvvvuuuo", ".ouVVVVVvvvvuuo.",
            "..ouVVVVvvvuuo..", "...ouVVVvvuuo...", "....ouVVvuuo....", ".....ouVvuo.....",
            "......ouuo......", ".......oo.......",
        };

        private static readonly Dictionary<char, Color32> CrystalInk = new Dictionary<char, Color32>
        {
            { 'o', Art.Hex("2a0f4d") }, { 'W', Art.Hex("fbf4ff") }, { 'h', Art.Hex("e3c8ff") },
            { 'V', Art.Hex("b67cff") }, { 'v', Art.Hex("8a4be6") }, { 'u', Art.Hex("5a25a8") },
        };

        private static Texture2D Bake(string name, string[] rows, Dictionary<char, Color32> ink)
        {
            int w = rows[0].Length, h = rows.Length;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (ink.TryGetValue(rows[y][x], out var c)) px[(h - 1 - y) * w + x] = c;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        // ---- Scroll skin (nine-sliced by the caller's 4 px borders) ----

        /// <summary>The scrollbar track: a dark well with a steel rim, for a 4 px border slice.</summary>
        public static Texture2D ScrollTrack
        {
            get
            {
                if (scrollTrack == null) scrollTrack = Bake("Class select 03 / scroll track", TrackRows, ScrollInk);
                return scrollTrack;
            }
        }

        private static readonly string[] TrackRows =
        {
            ".eeeeeeee.", "esssssssse", "esnnnnnnse", "esnnnnnnse", "esnnnnnnse", "esnnnnnnse",
            "esnnnnnnse", "esnnnnnnse", "esnnnnnnse", "esnnnnnnse", "esssssssse", ".eeeeeeee.",
        };

        /// <summary>The scrollbar thumb: a violet bar with a lit left edge, for a 4 px border slice.</summary>
        public static Texture2D ScrollThumb
        {
            get
            {
                if (scrollThumb == null) scrollThumb = Bake("Class select 03 / scroll thumb", new[]
                {
                    ".eeeeeeee.", "ehhhhhhhve", "ehVVVVVVve", "ehVVVVVVve", "ehVVVVVVve", "ehVVVVVVve",
                    "ehVVVVVVve", "ehVVVVVVve", "ehVVVVVVve", "ehVVVVVVve", "evvvvvvvve", ".eeeeeeee.",
                }, ScrollInk);
                return scrollThumb;
            }
        }

        private static readonly Dictionary<char, Color32> ScrollInk = new Dictionary<char, Color32>
        {
            { 'e', Art.Hex("070914") }, { 's', Art.Hex("4b5475") }, { 'n', Art.Hex("141a33") },
            { 'h', Art.Hex("d8b8ff") }, { 'V', Art.Hex("9a62f0") }, { 'v', Art.Hex("5a25a8") },
        };

        // ---- Class feature emblems ----

        /// <summary>
        /// The emblem of feature `feature` (0..2) of class `cls` (PlayerClass order: Ranger,
        /// Warrior, Duelist, Taoist, Soulreaper, Awakened), stretched over r.
        /// </summary>
        public static void DrawFeature(Rect r, int cls, int feature)
        {
            if (!Paint || r.width <= 0f || r.height <= 0f) return;
            cls = Mathf.Clamp(cls, 0, FeatureMaps.Length - 1);
            feature = Mathf.Clamp(feature, 0, FeatureMaps[cls].Length - 1);
            int key = cls * 3 + feature;
            if (!features.TryGetValue(key, out var tex) || tex == null)
            {
                var ink = new Dictionary<char, Color32>(FeatureInk) { { 'a', ClassAccent[cls] }, { 'A', ClassAccentHi[cls] } };
                features[key] = tex = Bake("Class select 03 / feature " + key, FeatureMaps[cls][feature], ink);
            }
            GUI.DrawTexture(AlignToPixelGrid(r), tex, ScaleMode.ScaleToFit, true);
        }

        private static readonly Color32[] ClassAccent =
        {
            Art.Hex("4f9d4a"), Art.Hex("c0463a"), Art.Hex("d1a751"), Art.Hex("3fa7a0"), Art.Hex("8a4be6"), Art.Hex("e08a2e"),
        };
        private static readonly Color32[] ClassAccentHi =
        {
            Art.Hex("9be08a"), Art.Hex("ff8a70"), Art.Hex("ffe08a"), Art.Hex("8fe8dc"), Art.Hex("d2b0ff"), Art.Hex("ffd08a"),
        };
        private static readonly Dictionary<char, Color32> FeatureInk = new Dictionary<char, Color32>
        {
            { 'o', Art.Hex("0b0d1a") }, { 'X', Art.Hex("fff2d2") }, { 's', Art.Hex("a9b0c8") }, { 'b', Art.Hex("7a5530") },
        };

        // 12x12 emblems; 'a'/'A' take the class accent and its highlight.
        private static readonly string[][][] FeatureMaps =
        {
            new[] { // Ranger: bow, volley, trap
                new[] { "..ooo.......", ".obbo.......", "obo..o......", "ob....o...X.", "ob.....o.XX.", "ob......XX..",
                        "ob.....XXo..", "ob....XX.o..", "ob...X...o..", "obo.....o...", ".obbo.oo....", "..ooo......." },
                new[] { "........AA..", "......oAAo..", ".....o.so...", "....o.s.o...", "...o.s..AA..", "..o.s..oAAo.",
                        ".o.s..o.so..", "..s..o.s.o..", ".s..o.s.....", "s..o.s......", "..o.s.......", ".o.s........" },
                new[] { "............", "..o..oo..o..", ".oso.ss.oso.", ".osssaassso.", "..osaAAaso..", "..oaAXXAao..",
                        "..oaAXXAao..", "..osaAAaso..", ".osssaassso.", ".oso.ss.oso.", "..o..oo..o..", "............" } },
            new[] { // Warrior: shield, axe, war cry
                new[] { "oooooooooooo", "osXssssssXso", "osaaaaaaaaso", "osaAAaaAAaso", "osaaaaaaaaso", "osaaaXXaaaso",
                        ".osaaXXaaso.", ".osaaaaaaso.", "..osaaaaso..", "...osaaso...", "....osso....", ".....oo....." },
                new[] { "...ooo......", "..osssoo....", ".ossssso....", ".osssssbo...", "..osssobo...", "...ooobo....",
                        "....obo.....", "...obo......", "..obo.......", ".obo........", "obo.........", "oo.........." },
                new[] { "............", "..a....a....", "...a..a.....", "....aa...oo.", "aa..aa..oXXo", "...aAAa.oXXo",
                        "...aAAa.oXXo", "aa..aa..oXXo", "....aa...oo.", "...a..a.....", "..a....a....", "............" } },
            new[] { // Duelist: crossed blades, dash, riposte
                new[] { "o..........o", "Xo........oX", ".Xo......oX.", "..Xo....oX..", "...Xo..oX...", "....XooX....",
                        "....oXXo....", "...oaooao...", "..oao..oao..", ".oao....oao.", ".oo......oo.", "............" },
                new[] { "............", "......aAo...", "....aAAAXo..", "..aAAAAAXXo.", "aaaAAAAAXXXo", "..aAAAAAXXo.",
                        "....aAAAXo..", "......aAo...", "............", "a.a.a.......", "............", "............" },
                new[] { "..........oX", ".........oXo", "........oXo.", ".......oXo..", "......oXo...", ".aaa.oXo....",
                        "aAAAoXo.....", "aAoXXo......", "aAAoo.......", ".aAAa.......", "..aaa.......", "............" } },
            new[] { // Taoist: talisman, balance, wind
                new[] { "..oooooooo..", "..oXXXXXXo..", "..oXaaaaXo..", "..oXXXXXXo..", "..oXaXXaXo..", "..oXXaaXXo..",
                        "..oXaXXaXo..", "..oXXXXXXo..", "..oXaaaaXo..", "..oXXXXXXo..", "..oooooooo..", ".....aa....." },
                new[] { "....oooo....", "..ooXXXXoo..", ".oXXXXXaaao.", ".oXXXXaaaao.", "oXXoXXaaaaao", "oXXXXaaaaaao",
                        "oXXXXXaaaaao", "oXXXXXaaoaao", ".oXXXXaaaao.", ".oXXXaaaaao.", "..ooaaaaoo..", "....oooo...." },
                new[] { "............", "..AAAAAAA...", ".........A..", "..aaaaa...A.", "aaa....a..A.", "........a...",
                        ".AAAAAAAa...", "..........A.", "..aaaaaaaA..", "aa..........", "....AAAAA...", "............" } },
            new[] { // Soulreaper: scythe, soul, chains
                new[] { "..ooooooo...", ".osssssssoo.", "o.ooooooosso", ".......o.oso", "........o.oo", ".......obo..",
                        "......obo...", ".....obo....", "....obo.....", "...obo......", "..obo.......", "..oo........" },
                new[] { "....oooo....", "..ooAAAAoo..", ".oAAAAAAAAo.", ".oAooAAooAo.", ".oAooAAooAo.", ".oAAAAAAAAo.",
                        "..oAAooAAo..", "..oaAAAAao..", "...oaaaao...", "..oa.aa.ao..", ".oa..aa..ao.", "..........a." },
                new[] { "oo..........", "oso.........", ".oso........", "..oo.oo.....", "....osso....", "....o..o....",
                        "....osso....", ".....oo.oo..", "........oso.", ".........oso", "..........oo", "..........aa" } },
            new[] { // Awakened: eye, flame, aura
                new[] { "............", "............", "...oooooo...", ".ooXXXXXXoo.", "oXXXaaaaXXXo", "oXXaaooaaXXo",
                        "oXXaaooaaXXo", "oXXXaaaaXXXo", ".ooXXXXXXoo.", "...oooooo...", "............", "............" },
                new[] { ".....a......", "....aA......", "....aAa.....", "...aAAa..a..", "...aAAAa.aa.", "..aAAXAAaAa.",
                        "..aAXXXAAAa.", ".aAAXXXXAAa.", ".aAXXXXXXAa.", ".aAAXXXXAAa.", "..aAAAAAAa..", "...aaaaaa..." },
                new[] { "a....a....a.", ".a...a...a..", "..a..A..a...", "...aAAAa....", ".....X......", "aaAAXXXAAaa.",
                        ".....X......", "...aAAAa....", "..a..A..a...", ".a...a...a..", "a....a....a.", "............" } },
        };
    }
}
