using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The vital arc: a pixel bowl drawn under the hero's feet, its left half the health and its
    /// right half the energy, each filling from the bottom up towards its tip. When the ultimate
    /// is ready (`glow` rising to 1) a pulsing gold halo rims the filled cells. The bowl is a half
    /// circle whose tips sit on the rect's top edge and whose lowest cell sits on its bottom
    /// edge, so a rect about twice as wide as tall holds it exactly.
    /// </summary>
    public static class VitalArcArt06
    {
        static readonly Color HealthFull = Art.Hex("e2454a"), HealthHi = Art.Hex("ff8a7a"), HealthEmpty = Art.Hex("3a1420");
        static readonly Color EnergyFull = Art.Hex("4aa8ff"), EnergyHi = Art.Hex("a8dcff"), EnergyEmpty = Art.Hex("14243a");
        static readonly Color Rim = new Color(0.02f, 0.02f, 0.05f, 0.85f), Gold = Art.Hex("ffd34a");

        /// <summary>Draws the arc in r (GUI units); false when nothing could be drawn.</summary>
        public static bool Draw(Rect r, float health, float energy, float glow, float time)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return false;
            if (!(r.width >= 8f) || !(r.height >= 4f)) return false;
            health = Mathf.Clamp01(health); energy = Mathf.Clamp01(energy); glow = Mathf.Clamp01(glow);
            // One cell is a sixteenth of the width, at least one pixel; the radius leaves a cell
            // of room at the tips and the bottom.
            float cell = Mathf.Max(1f, Mathf.Round(r.width / 16f));
            float radius = Mathf.Min(r.width * 0.5f, r.height) - cell;
            if (radius <= cell) return false;
            Vector2 centre = new Vector2(r.center.x, r.y + cell * 0.5f);
            int perSide = Mathf.Max(3, Mathf.RoundToInt(radius * Mathf.PI * 0.5f / (cell * 1.15f)));
            float pulse = glow * (0.55f + 0.45f * Mathf.Sin(time * 6f));
            Color saved = GUI.color;
            try
            {
                for (int pass = 0; pass < 3; pass++)
                    for (int side = 0; side < 2; side++)
                    {
                        float value = side == 0 ? health : energy;
                        for (int k = 0; k < perSide; k++)
                        {
                            // k = 0 is the cell at the bottom of the bowl; the last is at the tip.
                            float t = (k + 0.5f) / perSide;
                            float angle = Mathf.PI * 0.5f + (side == 0 ? 1f : -1f) * t * Mathf.PI * 0.5f;
                            Vector2 p = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                            Rect c = new Rect(Mathf.Round(p.x - cell * 0.5f), Mathf.Round(p.y - cell * 0.5f), cell, cell);
                            bool lit = t <= value || (k == 0 && value > 0f);
                            if (pass == 0)
                            {
                                if (lit && pulse > 0f) Quad(Grow(c, cell * 0.75f), saved, new Color(Gold.r, Gold.g, Gold.b, 0.5f * pulse));
                                Quad(Grow(c, Mathf.Max(1f, cell * 0.25f)), saved, Rim);
                            }
                            else if (pass == 1)
                                Quad(c, saved, lit ? (side == 0 ? HealthFull : EnergyFull) : (side == 0 ? HealthEmpty : EnergyEmpty));
                            else if (lit && cell >= 3f)
                                // The upper third of a lit cell catches the light.
                                Quad(new Rect(c.x, c.y, c.width, Mathf.Max(1f, Mathf.Round(cell / 3f))), saved, side == 0 ? HealthHi : EnergyHi);
                        }
                    }
            }
            finally { GUI.color = saved; }
            return true;
        }

        static Rect Grow(Rect r, float d) => new Rect(r.x - d, r.y - d, r.width + d * 2f, r.height + d * 2f);

        static void Quad(Rect r, Color tint, Color c)
        {
            GUI.color = tint * c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }
    }
}
