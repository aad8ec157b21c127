using UnityEngine;

namespace Jalsafen
{
    /// <summary>Dresses a thrall's body in the green soul aura of its tier: more rings and a
    /// mythic swirl as the tier rises.</summary>
    public static class ThrallAura
    {
        public static void Dress(Transform visual, int tier)
        {
            if (!visual) return;
            var fx = visual.GetComponent<AuraFx>();
            if (!fx) fx = visual.gameObject.AddComponent<AuraFx>();
            fx.color = Enemy.ThrallGreen(tier);
            fx.color2 = Color.Lerp(Enemy.ThrallGreen(tier), Color.white, 0.4f);
            fx.count = Mathf.Clamp(tier + 1, 1, 3);
            fx.mythic = tier >= 2;
        }
    }
}
