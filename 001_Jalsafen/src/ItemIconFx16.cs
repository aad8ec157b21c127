/*
 * Draws an item's icon through a special shader in OnGUI, but only for items of rarity 3 and up
 * and only when ItemLook16.On is set. The material is created lazily from a Resources shader on
 * first use. If that shader is missing or unsupported, every call to Draw returns without drawing.
 * Each call writes the per-item effect settings (time, strength, speed, phase, halo, sparks, foil)
 * onto that one shared material and then draws the icon with it.
 */
namespace Jalsafen
{
    using UnityEngine;

    public static class ItemIconFx16
    {
        /// <summary>
        /// looked records that loading was already tried, so a missing or unsupported shader is not
        /// looked up again on every repaint; mat then stays null.
        /// </summary>
        static Material mat; static bool looked;
        static Material Mat
        {
            get
            {
                if (looked) return mat;
                looked = true;
                var sh = Resources.Load<Shader>("Shaders/ItemIconFx16");
                if (sh && sh.isSupported) { mat = new Material(sh) { name = "ItemIconFx16", hideFlags = HideFlags.HideAndDontSave }; }
                return mat;
            }
        }

        /// <summary>
        /// Property IDs are resolved once so the per-repaint Set calls skip string lookups.
        /// </summary>
        static readonly int PxId = Shader.PropertyToID("_Px"), TId = Shader.PropertyToID("_T"),
            StrengthId = Shader.PropertyToID("_Strength"), SpeedId = Shader.PropertyToID("_Speed"), PhaseId = Shader.PropertyToID("_Phase"),
            HaloColorId = Shader.PropertyToID("_HaloColor"), HaloPulseId = Shader.PropertyToID("_HaloPulse"),
            SparksId = Shader.PropertyToID("_Sparks"), SparkColorId = Shader.PropertyToID("_SparkColor"), FoilId = Shader.PropertyToID("_Foil");

        // Only rarity 3 and up get the treatment; the rest stay plain.
        public static void Draw(Rect r, Texture icon, Item it)
        {
            if (!ItemLook16.On || it == null || !icon || (int)it.rarity < 3) return;
            // Only Repaint events draw; Layout and input events pass through, as do rects narrower
            // than 8 pixels.
            if (Event.current == null || Event.current.type != EventType.Repaint || r.width < 8f) return;   // icons are drawn in OnGUI
            var m = Mat;
            if (!m) return;

            bool mythic = it.rarity == Rarity.Mythic;
            bool asc = ItemLook16.Ascendant(it);
            bool relic = Loot.IsRelic(it);                    // full foil, on top of the rarity
            Color cAura = relic ? Loot.RelicColor : ItemLook16.AuraColor(it);
            float t = Time.unscaledTime;
            // The sine is mapped into 0..1 and floored to quarter steps, e.g. sin = 0.3 gives 0.65
            // * 4 = 2.6, which floors to 2, so pulse is 0.5. Hash % 7 shifts the phase per item.
            float pulse = Mathf.Floor((0.5f + Mathf.Sin(t * 2.4f + ItemLook16.Hash(it) % 7) * 0.5f) * 4f) / 4f;

            m.SetFloat(PxId, icon.width);
            m.SetFloat(TId, t);
            m.SetFloat(StrengthId, asc ? 1.1f : mythic ? 0.9f : 0.7f);
            m.SetFloat(SpeedId, asc ? 0.3846154f : mythic ? 0.29411763f : 0.2f);
            m.SetFloat(PhaseId, (ItemLook16.Hash(it) % 100) * 0.01f);
            m.SetColor(HaloColorId, new Color(cAura.r, cAura.g, cAura.b, 1f));
            // Only Mythic items get a halo pulse, and it is stronger when the item is also
            // Ascendant.
            m.SetFloat(HaloPulseId, mythic ? (asc ? 0.35f : 0.22f) * pulse : 0f);
            m.SetFloat(SparksId, asc ? 0.9f : 0f);
            m.SetColor(SparkColorId, Color.Lerp(ItemLook16.AuraColor2(it), Color.white, 0.35f));
            m.SetFloat(FoilId, relic ? 1f : 0f);

            // The material is shared by every icon, so all properties must be set before this
            // call; each call overwrites them all.
            Graphics.DrawTexture(r, icon, new Rect(0f, 0f, 1f, 1f), 0, 0, 0, 0, Color.white, m, 0);
        }
    }
}
