using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The shared parts of the class picker, the portrait gate and the name gate. Their language
    // is the violet rung, the accent reserved for a chosen state.
    public static class UxClassParts
    {
        static Dictionary<char, Color> ink;
        static Dictionary<char, Color> Ink
        {
            get
            {
                // Built lazily so the UxTokens colours are read on first use.
                if (ink == null) ink = new Dictionary<char, Color>
                {
                    { 'I', UxTokens.Ivory }, { 'V', UxTokens.Violet300 },
                    { 'v', UxTokens.Violet500 }, { 'k', UxTokens.VioletInk },
                };
                return ink;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // Destroys and clears the baked corners so a new play session rebakes them.
            for (int i = 0; i < vbrackets.Length; i++)
            {
                if (vbrackets[i]) Object.Destroy(vbrackets[i]);
                vbrackets[i] = null;
            }
            ink = null;
        }

        // One baked L-bracket per corner (0=TL 1=TR 2=BL 3=BR), flipped at runtime from a
        // single TL map so the corner pieces always match exactly.
        static Texture2D Bracket(int corner)
        {
            // Relies on the Unity null check, so a destroyed texture is rebaked.
            if (vbrackets[corner]) return vbrackets[corner];
            bool flipH = corner == 1 || corner == 3;
            // Corners 2 and 3 are the bottom ones, flipped vertically here by reversing row order.
            // The horizontal flip for corners 1 and 3 is passed to Bake.
            bool flipV = corner >= 2;
            string[] src = VBracket;
            if (flipV)
            {
                string[] f = new string[src.Length];
                for (int j = 0; j < src.Length; j++) f[j] = src[src.Length - 1 - j];
                src = f;
            }
            vbrackets[corner] = UxGateParts.Bake("vbracket-" + corner, src, Ink, flipH);
            return vbrackets[corner];
        }

        static readonly string[] VBracket =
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
        };
        static readonly Texture2D[] vbrackets = new Texture2D[4];

        // Four violet corner brackets set just outside the rect.
        public static void VioletBrackets(Rect r, float texel)
        {
            float px = UxDraw.Texel(texel);
            // The map is 10 texels wide, so the arm is the bracket's full size in the same units.
            float arm = 10f * px;
            // Offsets each bracket two texels outward, so it hugs the rect from outside.
            float corner = px * 2f;
            UxGateParts.Pixels(r.x - corner, r.y - corner, Bracket(0), texel);
            UxGateParts.Pixels(r.xMax + corner - arm, r.y - corner, Bracket(1), texel);
            UxGateParts.Pixels(r.x - corner, r.yMax + corner - arm, Bracket(2), texel);
            UxGateParts.Pixels(r.xMax + corner - arm, r.yMax + corner - arm, Bracket(3), texel);
        }

        // A carousel entry: a square Navy fill with a hairline frame, and violet brackets when
        // selected.
        public static void EntryCard(Rect r, bool selected, UxDraw.State st, bool compact)
        {
            UxDraw.Fill(r, st == UxDraw.State.Pressed ? UxTokens.Navy700
                : selected ? UxTokens.Selected : st == UxDraw.State.Hover ? UxTokens.Navy700 : UxTokens.Navy800);
            UxDraw.Frame(r, selected ? UxTokens.Violet300 : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel,
                UxDraw.Hair);
            if (selected) VioletBrackets(r, compact ? 1f : 1.25f);
        }

        // The portrait socket. When no portrait is available, the socket draws a flat chamfered
        // square in the `mark` colour instead.
        public static void Portrait(Rect r, Texture portrait, Color mark, bool dim)
        {
            r = UxDraw.Snap(r);
            UxDraw.Fill(r, UxTokens.Navy900);
            UxDraw.Frame(r, UxTokens.Steel, UxDraw.Hair);
            Rect inner = new Rect(r.x + UxDraw.Hair, r.y + UxDraw.Hair,
                r.width - UxDraw.Hair * 2f, r.height - UxDraw.Hair * 2f);
            Color oldColor = GUI.color;
            // Halves only the alpha, which dims the portrait or the fallback mark together with
            // the caller's tint.
            if (dim) GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * .5f);
            if (portrait)
            {
                // Unlike the UxDraw fills, this texture draw needs its own Repaint check.
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(inner, portrait, ScaleMode.ScaleAndCrop, true);
            }
            else
            {
                // A quiet mark, not a wordmark: one square in the mark colour.
                float s = Mathf.Round(inner.height * .30f);
                UxDraw.Chamfer(new Rect(inner.center.x - s / 2f, inner.center.y - s / 2f, s, s),
                    mark, UxDraw.Hair * 2f);
            }
            GUI.color = oldColor;
        }

        // A quiet padlock for standard classes and a crown in a gold-rimmed well for premium
        // ones. Returns the badge width so the caller can indent clear of it.
        public static float Badge(Vector2 centre, bool premium, bool compact)
        {
            if (premium)
            {
                float scale = compact ? 1.25f : 1.5f;
                Vector2 sz = UxGateParts.IconSize("crown", scale);
                Rect well = UxDraw.Snap(new Rect(centre.x - sz.x / 2f - 5f, centre.y - sz.y / 2f - 5f,
                    sz.x + 10f, sz.y + 10f));
                UxDraw.Chamfer(well, UxTokens.Navy900, UxDraw.Hair * 2f);
                UxDraw.ChamferOutline(well, UxTokens.GoldLo, UxDraw.Hair);
                UxGateParts.Icon(centre, "crown", scale);
                // Returns the snapped width, which may differ slightly from BadgeWidth's unsnapped
                // figure.
                return well.width;
            }
            float lockScale = compact ? 1.5f : 1.75f;
            UxGateParts.Icon(centre, "lock-muted", lockScale);
            return UxGateParts.IconSize("lock-muted", lockScale).x;
        }
        public static float BadgeWidth(bool premium, bool compact)
        {
            return premium ? UxGateParts.IconSize("crown", compact ? 1.25f : 1.5f).x + 10f
                : UxGateParts.IconSize("lock-muted", compact ? 1.5f : 1.75f).x;
        }

        // A chamfered Navy socket with a steel hairline rim.
        public static void Socket(Rect r)
        {
            r = UxDraw.Snap(r);
            UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(r, UxTokens.Steel, UxDraw.Hair);
        }

        // The seal stamp: a chamfered plate with a gold hairline rim, a crown and the label
        // centred as a group.
        public static void Seal(Rect r, string label, float px)
        {
            r = UxDraw.Snap(r);
            UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(r, UxTokens.Gold, UxDraw.Hair);
            float iconScale = 1.25f;
            Vector2 icon = UxGateParts.IconSize("crown", iconScale);
            // Reserves 30 for the 7 gap and the side padding, so a long label is clamped rather
            // than pushing the crown out.
            float maxLabel = r.width - icon.x - 30f;
            float labelW = Mathf.Min(UxFont.DisplayWidth(label, px), maxLabel);
            // Centres the crown, gap and clamped label as one group.
            float left = r.center.x - (icon.x + 7f + labelW) / 2f;
            UxGateParts.Icon(new Vector2(left + icon.x / 2f, r.center.y), "crown", iconScale);
            UxGateParts.Display(new Rect(left + icon.x + 7f, r.y, r.xMax - 8f - (left + icon.x + 7f), r.height),
                label, px, UxTokens.GoldHi, TextAnchor.MiddleLeft, true, 1.25f);
        }

        // Pixel chevrons flanking the word, in Muted. When the group does not fit, the chevrons
        // drop before the word does, because the word carries the meaning.
        public static void RotateHint(Rect r, string label, float px, bool plate = false)
        {
            float textW = UxFont.DisplayWidth(label, px);
            Vector2 chev = UxGateParts.IconSize("arrow-l", 1.25f);
            float total = chev.x + 8f + textW + 8f + chev.x;
            if (plate)
            {
                float plateW = Mathf.Min(r.width, total + 20f);
                Rect rect = UxDraw.Snap(new Rect(r.center.x - plateW / 2f, r.y - 2f, plateW, r.height + 4f));
                UxDraw.Chamfer(rect, UxTokens.Navy900, UxDraw.Hair * 2f);
                UxDraw.ChamferOutline(rect, UxTokens.Steel, UxDraw.Hair);
            }
            // Too wide for the chevrons, so only the centred word is drawn and it can still show.
            if (total > r.width)
            {
                UxGateParts.Display(r, label, px, UxTokens.Muted, TextAnchor.MiddleCenter, true, 1.25f);
                return;
            }
            float left = r.center.x - total / 2f;
            UxGateParts.Icon(new Vector2(left + chev.x / 2f, r.center.y), "arrow-l", 1.25f);
            UxGateParts.Display(new Rect(left + chev.x + 8f, r.y, textW + 2f, r.height), label, px,
                UxTokens.Muted, TextAnchor.MiddleLeft, true, px);
            UxGateParts.Icon(new Vector2(left + total - chev.x / 2f, r.center.y), "arrow-r", 1.25f);
        }
    }
}
