using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // ══════════════════════════════════════════════════════════ parts social-cards
    // Les parcelles propres au RÈGLEMENT (Card "règles") et au STATUT
    // (Card "statut").
    //
    //   - `StatTile` pose l'étiquette au-dessus du chiffre, le bloc centré
    //     verticalement dans une plaque `UxSocialParts.InsetBox`, allumée
    //     par l'appelant au besoin ;
    //   - `TierPath` trace la piste continue entre les jalons : perle
    //     violette si le jalon est atteint, plaque navy sinon.
    //
    // Les icônes sont des grilles de pixels cuites une fois en textures
    // partagées. À l'appelant de choisir la taille (le texel).
    public static class UxSocialCardsParts
    {
        // Les grilles de pixels ; chaque caractère est une teinte de `Ink`.
        private static readonly Dictionary<string, string[]> Maps
            = new Dictionary<string, string[]>
        {
            // Deux flèches opposées — les tours du règlement.
            ["turns"] = new[]
            {
                ".......V....",
                ".......VV...",
                "VVVVVVVVVV..",
                ".......VV...",
                ".......V....",
                "............",
                "....I.......",
                "...II.......",
                "..IIIIIIIIII",
                "...II.......",
                "....I.......",
                "............"
            },
            // Dé à trois pastilles violettes en diagonale.
            ["dice"] = new[]
            {
                ".oooooooooo.",
                "oIIIIIIIIIIo",
                "oIvvIIIIIIIo",
                "oIvvIIIIIIIo",
                "oIIIIIIIIIIo",
                "oIIIIvvIIIIo",
                "oIIIIvvIIIIo",
                "oIIIIIIIIIIo",
                "oIIIIIIIvvIo",
                "oIIIIIIIvvIo",
                "oIIIIIIIIIIo",
                ".oooooooooo."
            },
            // Main, contour d'une cellule d'épaisseur.
            ["hand"] = new[]
            {
                "...o.o.o....",
                "..oIoIoIo...",
                "..oIoIoIoo..",
                "..oIoIoIoIo.",
                "..oIIIIIoIo.",
                "oo.oIIIIIIo.",
                "oIooIIIIIIo.",
                ".oIoIIIIIIo.",
                "..oIIIIIIo..",
                "...oIIIIIo..",
                "....oIIIo...",
                "....ooooo..."
            },
            // Sablier, le sable en or.
            ["hourglass"] = new[]
            {
                "ooooooooo",
                ".oIIIIIo.",
                ".oGGGGGo.",
                "..oGGGo..",
                "...oGo...",
                "....o....",
                "...oIo...",
                "..oIIIo..",
                ".oIGGGIo.",
                ".oGGGGGo.",
                "ooooooooo"
            },
        };

        // 'o' navy, 'I' ivoire, 'd' atténué, 'V' violet clair,
        // 'v' violet, 'u' violet sombre, 'G' or, 'g' or sombre,
        // 'T' acier clair, 's' acier, '.' vide.
        private static Color32 Ink(char k)
        {
            switch (k)
            {
                case 'o': return UxTokens.Navy900;
                case 'I': return UxTokens.Ivory;
                case 'd': return UxTokens.Muted;
                case 'V': return UxTokens.Violet300;
                case 'v': return UxTokens.Violet500;
                case 'u': return UxTokens.Violet700;
                case 'G': return UxTokens.Gold;
                case 'g': return UxTokens.GoldLo;
                case 'T': return UxTokens.SteelHi;
                case 's': return UxTokens.Steel;
                default: return new Color32(0, 0, 0, 0);
            }
        }

        // Une texture par grille, partagée entre tous ses dessins.
        private static readonly Dictionary<string, Texture2D> baked
            = new Dictionary<string, Texture2D>();

        // Sans rechargement de domaine (`enterPlayModeOptions`), `baked`
        // désignerait encore des textures détruites : on le vide.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            // The Unity bool check skips entries whose native texture is already gone before
            // Destroy is called.
            foreach (Texture2D b in baked.Values)
                if (b) Object.Destroy(b);
            baked.Clear();
        }

        // Largeur × hauteur, en pixels de grille.
        public static Vector2Int Size(string id)
        {
            string[] m;
            if (!Maps.TryGetValue(id, out m)) return Vector2Int.zero;
            // Width is taken from the first row only, the same rule Get uses.
            return new Vector2Int(m[0].Length, m.Length);
        }

        // Cuite une fois puis servie depuis le cache ; null si la grille
        // est inconnue.
        public static Texture2D Get(string id)
        {
            Texture2D cached;
            // The second test catches a texture that was destroyed while still in the dictionary;
            // it gets baked again and the entry is replaced.
            if (baked.TryGetValue(id, out cached) && cached) return cached;
            string[] map;
            if (!Maps.TryGetValue(id, out map)) return null;

            // Width comes from the first row only; a shorter row is padded with '.' and a longer
            // row is cut at the first row's width. An empty grid would throw on map[0].
            int w = map[0].Length, h = map.Length;
            Color32[] px = new Color32[w * h];
            // Première ligne de la grille en haut de la texture.
            for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++)
            {
                char k = col < map[row].Length ? map[row][col] : '.';
                if (k == '.') continue;
                Color32 c = Ink(k);
                // Forced opaque so every inked cell draws at full alpha whatever the colour table
                // holds; an unknown letter gets black rather than staying transparent.
                c.a = 255;
                // Texture rows start at the bottom, so grid row 0 goes to texture row h-1. For the
                // 12×12 "turns" grid, row 0 col 7 lands at index 11*12+7 = 139.
                px[(h - 1 - row) * w + col] = c;
            }
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = "UxSocialCards " + id; tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp; tex.hideFlags = HideFlags.HideAndDontSave;
            // The second argument makes the texture non-readable and frees its CPU copy, so its
            // pixels can no longer be read back afterwards.
            tex.SetPixels32(px); tex.Apply(false, true);
            baked[id] = tex;
            return tex;
        }

        // Ne peint que dans `EventType.Repaint` : dans les autres phases du
        // cycle GUI, `DrawTexture` n'a rien à faire.
        private static bool Painting
        {
            get
            {
                return UnityEngine.Event.current != null
                    && UnityEngine.Event.current.type == EventType.Repaint;
            }
        }

        // La grille peinte d'un seul tenant. Le texel est multiplié par
        // [UxFont.Scale] puis arrondi (au moins 1 px) ; `x`/`y` sont le coin
        // haut-gauche, projeté par le `GUI.matrix` courant. On pose le GUI
        // matrix nu pour dessiner, puis on le RESTAURE avec la couleur.
        public static void Pixels(float x, float y, string id, float texel)
        {
            if (!Painting) return;
            Texture2D tex = Get(id);
            if (!tex) return;
            Matrix4x4 prev = GUI.matrix;
            float s = UxFont.Scale;
            // Rounded to whole screen pixels so each grid cell keeps the same size under Point
            // filtering. Texel 3 at scale 1.5 gives 4.5 → 5 px; any product under 1.5 is clamped
            // to 1.
            float texelFactor = Mathf.Max(1f, Mathf.Round(texel * s));
            // L'ancrage passe par la matrice courante avant qu'elle soit
            // mise au nu.
            Vector3 T = prev.MultiplyPoint3x4(new Vector3(x, y, 0f));
            Color prevColor = GUI.color;
            // Seul l'alpha courant du GUI est conservé : les teintes de
            // l'atlas restent telles quelles.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(1f, 1f, 1f, prevColor.a);
            // The finally restores the matrix and colour even if DrawTexture throws, so later GUI
            // calls are not left drawing with the identity matrix.
            try
            {
                // Position arrondie au pixel, filtre Point.
                GUI.DrawTexture(new Rect(Mathf.Round(T.x), Mathf.Round(T.y),
                    tex.width * texelFactor, tex.height * texelFactor), tex);
            }
            finally
            {
                GUI.matrix = prev;
                GUI.color = prevColor;
            }
        }

        // Taille de la grille pour un texel donné.
        public static Vector2 PixelsSize(string id, float texel)
        {
            Vector2Int s = Size(id);
            // This uses UxDraw.Texel, while Pixels uses its own rounding with UxFont.Scale, so
            // centring depends on the two giving the same value.
            float t = UxDraw.Texel(texel);
            return new Vector2(s.x * t, s.y * t);
        }

        public static void PixelsCentered(Vector2 c, string id, float texel)
        {
            Vector2 sz = PixelsSize(id, texel);
            // With the 12×12 "dice" and a texel of 4 px, the top-left corner sits 24 px left of
            // and above c.
            Pixels(c.x - sz.x / 2f, c.y - sz.y / 2f, id, texel);
        }

        // ══════════════════════════════════════════════════ métrique du statut
        // Une tuile de chiffre : étiquette en haut, chiffre en dessous,
        // alignés à gauche, le bloc des deux centré verticalement dans la
        // tuile.
        public static void StatTile(
            Rect r, string label, string value, int labelSize, int valueSize, bool lit)
        {
            UxSocialParts.InsetBox(UxDraw.Snap(r), lit);
            // Tiles 160 px wide or more get a 12 px side margin; narrower ones get 8 px.
            float pad = r.width >= 160f ? 12f : 8f;
            float labelH = labelSize + 3;
            float valH = valueSize + 4;
            float gap = labelH + valH;
            // The label and value are stacked and centred as one block. For label 11 and value 20
            // the block is 14 + 24 = 38 px, starting 19 px above the centre.
            float top = r.center.y - gap / 2f;
            UxFont.Text(new Rect(r.x + pad, top, r.width - pad * 2f, labelH),
                label, labelSize, UxTokens.Muted,
                TextAnchor.MiddleLeft, false, UxFont.Roles.Capition);
            UxFont.Text(new Rect(r.x + pad, top + labelH, r.width - pad * 2f, valH),
                Loc.Raw(value ?? ""), valueSize, UxTokens.Ivory,
                TextAnchor.MiddleLeft, true, UxFont.Roles.Capition);
        }

        // Piste des jalons : une perle par libellé, la piste allumée
        // jusqu'à `fill`.
        public static void TierPath(
            Rect r, string[] labels, int reached, float fill, int labelSize, float node)
        {
            int n = labels.Length;
            if (n < 1) return;
            // Each label gets an equal column, and beads sit at column centres, so the track runs
            // from the first bead's centre to the last one's.
            float col = r.width / n;
            float lw = UxDraw.Hair;
            float cy = r.y + node / 2f;
            float x0 = r.x + col / 2f;
            float x1 = r.xMax - col / 2f;
            // Le trait de la frise, au texel 4.
            float bar = UxDraw.Texel(4f);
            Rect track = UxDraw.Snap(new Rect(x0, cy - bar / 2f, x1 - x0, bar));
            UxDraw.Fill(track, UxTokens.Navy900);
            // Le segment atteint ne s'allume que s'il a une largeur.
            float filled = track.width * Mathf.Clamp01(fill);
            if (filled > 0f)
            {
                UxDraw.Fill(new Rect(track.x, track.y, filled, track.height),
                    UxTokens.Violet500);
                // A thin line across the top of the lit part, drawn in the lighter violet.
                UxDraw.Fill(new Rect(track.x, track.y, filled, lw),
                    UxTokens.Violet300);
            }
            // The frame is drawn last so it covers the edges of the fill.
            UxDraw.Frame(track, UxTokens.Steel, lw);

            // Les libellés occupent la hauteur restante sous les perles.
            float top = r.y + node + 4f;
            float labelH = Mathf.Max(0f, r.yMax - top);
            for (int i = 0; i < n; i++)
            {
                float cx = r.x + col * (i + 0.5f);
                // reached counts beads from the left: 0 lights none, and n or more lights all of
                // them.
                bool done = i < reached;
                Rect nr = UxDraw.Snap(new Rect(
                    cx - node / 2f, cy - node / 2f, node, node));
                if (done)
                    UxDraw.Plate(nr, UxTokens.Violet500, UxTokens.Violet300,
                        UxTokens.Violet700, UxTokens.VioletInk);
                else
                    UxDraw.Plate(nr, UxTokens.Navy900, UxTokens.Navy800,
                        UxTokens.Navy900, UxTokens.Steel);
                // The bead's inner square is about 28% of the bead size and at least 2. A 20 px
                // bead gives round(5.6) = 6 before Texel.
                float s = UxDraw.Texel(Mathf.Max(2f, Mathf.Round(node * 0.28f)));
                UxDraw.Fill(UxDraw.Snap(new Rect(
                    nr.center.x - s / 2f, nr.center.y - s / 2f, s, s)),
                    done ? UxTokens.Ivory : UxTokens.Steel);
                // Libellés seulement si la hauteur restante le permet.
                if (labelH >= 13f)
                    UxFont.Text(new Rect(r.x + col * i + 2f, top, col - 4f, labelH),
                        labels[i], labelSize,
                        done ? UxTokens.Ivory : UxTokens.Muted,
                        TextAnchor.UpperCenter, done,
                        UxFont.Roles.Capition);
            }
        }

        // ══════════════════════════════════════ l'EN-TÊTE du pont social

        // Le point-signal : un losange chanfreiné, vif si `lit`.
        public static void NoticeDot(Rect r, bool lit)
        {
            // The snapped rectangle is used for the chamfer and the highlight alike, so both line
            // up.
            r = UxDraw.Snap(r);
            UxDraw.Chamfer(r,
                lit ? UxTokens.Danger : UxTokens.DangerLo, UxDraw.Hair);
            // The highlight is inset one hairline from each side along the top edge.
            UxDraw.Fill(new Rect(
                r.x + UxDraw.Hair, r.y, r.width - UxDraw.Hair * 2f, UxDraw.Hair),
                UxTokens.DangerHi);        // frise claire du point
        }

        // Index → glyphe des rappels du règlement : 0 → `turns`,
        // 1 → `dice`, tout autre → `hand`. Le sablier n'est adressé par
        // aucun rappel.
        public static string RuleIcon(int index)
        {
            // Negative indexes, and any index above 1, get "hand".
            switch (index)
            {
                case 1: return "dice";
                case 0: return "turns";
                default: return "hand";
            }
        }
    }
}
