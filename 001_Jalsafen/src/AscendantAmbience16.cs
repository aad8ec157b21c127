/*
 * Emits a slow spiral of glow particles around an equipped humanoid while it is near the viewer.
 * Setup must run first to set the anchor, scale and colours; LateUpdate then fills an accumulator
 * scaled by nearness and emits one Glow per full unit.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>—— 传奇之上·限量沉浸环境（mythic 徽记/发辉/徽纹）——</summary>
    public sealed class AscendantAmbience16 : MonoBehaviour
    {
        Transform anchor; float scale = 1f; Element element; Color colour, colour2; float acc; int seq; bool relic;

        public void Setup(HumanoidRig r, Item item, float s)
        {
            anchor = r.torso != null ? r.torso : r.transform;
            scale = s; element = item.ElementOf; relic = Loot.IsRelic(item);
            colour = ItemLook16.AuraColor(item); colour2 = ItemLook16.AuraColor2(item);
        }

        void LateUpdate()
        {
            if (anchor == null) return;
            var at = anchor.position + Vector3.up * 0.3f * scale;
            // Leaving view zeroes the accumulator, so returning doesn't emit at once.
            if (!ReferenceEquipmentFx.NearViewer(at)) { acc = 0f; return; }
            // 靠近程度按倍率抽稀：光粒脉冲只做最近视距的精品表现
            var near = AscendantAura16.ParticleShare(transform);
            if (near <= 0f) return;
            // At near = 1 this gives about 4.5 emissions per second; the 0.2 s delta cap and clamp
            // to 1 keep it to one emission per frame.
            acc = Mathf.Min(1f, acc + Mathf.Min(Time.deltaTime, 0.2f) * 4.5f * near);
            if (acc < 1f) return; acc -= 1f;
            if (!ReferenceEquipmentFx.TryBudget(at)) return;
            seq++;
            // seq = 4 gives radius 0.57·scale and height (4·0.16 − 0.2) = 0.44·scale.
            var ang = seq * 2.399963f;   // 黄金角 → 螺旋环绕，零随机
            var rad = (0.45f + (seq % 3) * 0.12f) * scale;
            var p = at + new Vector3(Mathf.Cos(ang) * rad, (seq % 5) * 0.16f * scale - 0.2f * scale, Mathf.Sin(ang) * rad);
            // Relic items ignore element and alternate both aura colours.
            if (relic) Fx.Glow(p, seq % 2 == 0 ? colour2 : colour, 1, 0.04f, 0.35f, 0.06f, 1.2f);
            else switch (element)
            {
                case Element.Fire: Fx.Glow(p, seq % 3 == 0 ? Art.Hex("ffd27a") : colour, 1, 0.04f, 1.1f, 0.05f, 0.9f); break;
                case Element.Frost: Fx.Glow(p + Vector3.up * 0.35f * scale, Color.Lerp(colour, Color.white, 0.3f), 1, 0.05f, -0.3f, 0.04f, 1.3f); break;
                case Element.Arcane: Fx.Glow(p, seq % 2 == 0 ? colour : colour2, 1, 0.03f, 0.18f, 0.055f, 0.8f); break;
                default: Fx.Glow(p, seq % 2 == 0 ? Art.Hex("ffe6a0") : colour, 1, 0.05f, 0.3f, 0.045f, 1.1f); break;
            }
        }
    }
}
