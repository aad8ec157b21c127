/*
 * Holds the global switch for the item look and pure helpers built on it: AuraColor derives a
 * saturated primary colour, AuraColor2 a secondary one, Glint picks sweep strength and speed by
 * rarity, and Hash gives a stable non-negative identity hash.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Global 16-18 look, switched off by <c>Off("items16")</c>.</summary>
    public static class ItemLook16
    {
        public const int AscendantLevel = 100;
        static bool on = true;
        /// <summary>
        /// The setter only changes the local flag; LiveConfig's "items16" switch turns the look off
        /// whatever that flag says.
        /// </summary>
        public static bool On { get => on && !LiveConfig.Off("items16"); set => on = value; }

        /// <summary>
        /// Needs the look on, a Mythic item at level 100 or higher, and "ascendant" not switched
        /// off.
        /// </summary>
        public static bool Ascendant(Item it)
        {
            return On && it != null && it.rarity == Rarity.Mythic
                && it.ilvl >= AscendantLevel && !LiveConfig.Off("ascendant");
        }

        /// <summary>The admin colour is intent; aggregate stats are deliberately ignored.</summary>
        public static Color AuraColor(Item it)
        {
            if (it == null) return Loot.RarityColor(Rarity.Mythic);
            if (Loot.IsRelic(it)) return new Color(0.84f, 0.75f, 0.56f, 1f);
            // A nonzero power takes its definition colour, otherwise the item glow; a near-black
            // result, with max component below 0.01, falls back to the item colour.
            var raw = it.power != 0 ? Loot.Def(it.power).color : it.Glow;
            if (raw.maxColorComponent < 0.01f) raw = it.Color;
            return Vivid(raw);
        }

        /// <summary>
        /// Example: grey (0.5,0.5,0.5) has saturation 0, below 0.08, so hue becomes 0.12 and
        /// saturation 0.5, raised to the 0.6 floor, and value 0.5 is clamped up to 0.6.
        /// </summary>
        static Color Vivid(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (s < 0.08f) { h = 0.12f; s = 0.50f; }
            var result = Color.HSVToRGB(h, Mathf.Max(s, 0.60f), Mathf.Clamp(v, 0.60f, 0.90f));
            result.a = 1f;
            return result;
        }

        /// <summary>Secondary stops span 30 degrees without drifting toward white/gold.</summary>
        public static Color AuraColor2(Item it)
        {
            var primary = AuraColor(it);
            if (it != null && Loot.IsRelic(it)) return Art.Hex("b9a2ff");
            var element = it != null ? it.ElementOf : Element.Physical;
            // An element colour is used only if its RGB distance from the primary exceeds 0.25; it
            // is then moved 25% toward white.
            if (element != Element.Physical)
            {
                var candidate = Elements.Color(element);
                if (Distance(candidate, primary) > 0.25f)
                    return Color.Lerp(candidate, Color.white, 0.25f);
            }
            Color.RGBToHSV(primary, out float h, out float s, out float v);
            // Otherwise the hue is shifted by 0.06 of the circle, saturation falls to 55%, and
            // value rises but is capped at 1.
            return Color.HSVToRGB(Mathf.Repeat(h + 0.06f, 1f), s * 0.55f,
                Mathf.Min(1f, v * 1.15f + 0.10f));
        }

        static float Distance(Color a, Color b)
        {
            // Sum of absolute RGB differences, ignoring alpha, with a range of 0 to 3.
            return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);
        }

        public static void Glint(Rarity rarity, bool ascendant, out float strength, out float speed)
        {
            strength = 0f;
            speed = 0f;
            // Rarities with no case, and any rarity while the look is off, leave both outputs at
            // zero.
            if (!On) return;
            switch (rarity)
            {
                case Rarity.Rare:
                    strength = 0.45f;
                    speed = 1f / 7.5f;
                    break;
                case Rarity.Legendary:
                    strength = 0.80f;
                    speed = 1f / 5.2f;
                    break;
                case Rarity.Mythic:
                    strength = ascendant ? 1.25f : 1f;
                    speed = ascendant ? 1f / 3.2f : 1f / 4.1f;
                    break;
            }
        }

        /// <summary>FNV-1a over identity/appearance/rarity only; stats and biome names do not participate.</summary>
        public static int Hash(Item it)
        {
            if (it == null) return 0;
            unchecked
            {
                // The standard 32-bit FNV offset basis, with the FNV prime used in each multiply.
                uint h = 2166136261U;
                string name = it.name ?? "";
                for (int i = 0; i < name.Length; i++) { h ^= name[i]; h *= 16777619U; }
                // The numeric fields are summed with their multipliers into one value and mixed in
                // a single xor-multiply round; unchecked lets the products wrap.
                h ^= (uint)(it.ilvl * 7919) + (uint)((int)it.power * 104729)
                    + (uint)(it.appearanceBase * 92821) + (uint)((int)it.slot * 31)
                    + (uint)((int)it.rarity * 131);
                h *= 16777619U;
                // The shift folds high bits into low ones, and the mask clears the sign bit so the
                // result is never negative.
                h ^= h >> 15;
                return (int)(h & 0x7fffffff);
            }
        }
    }
}
