/*
 * Short-lived effect components for loot. PickupFly carries a picked-up model to the player and
 * plays a reward effect on arrival. OthersDropFx shows a fading light shaft and point light for
 * high-rarity drops, in a banded or smooth style chosen from LootDrop. LootFountain spawns a
 * drop's gold piles and then its items over several frames. Each creates its own GameObject and
 * destroys it when its timeline ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Pick-up magnetism: the model drifts to the hero with a quick pop and a tint sparkle.
    public class PickupFly : MonoBehaviour
    {
        /// <summary>
        /// from is fixed at launch, while the destination is re-read every frame so the flight
        /// follows a moving player.
        /// </summary>
        Vector3 from; Player to; float t; const float Dur = 0.28f; Color c; Rarity rarity;
        public static void Launch(Transform model, Player p, Color c, Rarity r)
        {
            var go = new GameObject("PickupFly");
            go.transform.position = model.position;
            // Keeps the model's world position while handing it to this object, which then moves,
            // scales and destroys it.
            model.SetParent(go.transform, true);
            var f = go.AddComponent<PickupFly>();
            f.from = model.position; f.to = p; f.c = c; f.rarity = r;
            if (r >= Rarity.Legendary) p.NeonTrail(go, c, 0.30f, 0.12f);
        }
        void Update()
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / Dur);
            // If the player is destroyed mid-flight, the model lands back where it started.
            Vector3 dst = to ? to.Pos + Vector3.up * 1.2f : from;
            // k squared eases the motion in, and the sine adds an arc peaking 0.8 up at the
            // halfway point. Scale shrinks to 0.3, and yaw snaps in 45 degree steps, eight over
            // the flight.
            transform.position = Vector3.Lerp(from, dst, k * k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.8f;
            transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.3f, k);
            transform.rotation = Quaternion.Euler(0, Mathf.Floor(k * 8f) * 45f, 0);
            if (k >= 1f)
            {
                bool big = rarity >= Rarity.Legendary;
                VisualFx.Reward(dst, c, big ? 1.4f : 0.7f, 0.1f, big);
                Fx.Glow(dst, c, big ? 16 : 6, 0.4f, 1.2f, 0.12f, 1.2f);
                if (big && to) Fx.Ring(to.Pos, c, 0.4f, 18, 5f, false, 0.12f);
                Destroy(gameObject);
            }
        }
    }

    // Legendary / Mythic drops seen by other players: a light shaft that fades out after a few seconds.
    public class OthersDropFx : MonoBehaviour
    {
        Material core, halo; Color c, cc, hc; float t; bool mythic;
        bool banded; Light lt;
        /// <summary>
        /// Must run right after AddComponent, because Update and OnDestroy use the materials and
        /// light created here.
        /// </summary>
        public void Init(Color col, bool isMythic)
        {
            // Mythic shafts are 24 units tall, legendary ones 18.
            c = col; mythic = isMythic; float h = mythic ? 24f : 18f;
            cc = Color.Lerp(c, Color.white, 0.62f); hc = Color.Lerp(c, Color.white, 0.15f);
            banded = LootDrop.BandedLight;
            if (banded)
            {
                cc = Color.Lerp(c, Color.white, 0.30f); hc = c;
                
                core = FxArt.Mat(FxArt.Beam, true, 4f, 0.85f, mythic ? 1.95f : 1.70f, 1.1f, 0, 0.8f);
                halo = FxArt.Mat(FxArt.Beam, true, 3f, 0.15f, 1.0f, 0.9f, 0, 0.8f);
                // Alpha starts at 0 so that Update can fade it in.
                core.SetColor("_BaseColor", new Color(cc.r, cc.g, cc.b, 0)); halo.SetColor("_BaseColor", new Color(hc.r, hc.g, hc.b, 0));
                core.SetFloat("_Age", 0.8f); halo.SetFloat("_Age", 0.8f);
            }
            else
            {
                // Copies of the unlit material, so per-instance alpha changes leave the source
                // material unchanged. OnDestroy frees both copies.
                core = new Material(Art.UnlitMat("lightshaft", new Color(cc.r, cc.g, cc.b, 0), true, true));
                halo = new Material(Art.UnlitMat("lightshaft", new Color(hc.r, hc.g, hc.b, 0), true, true));
            }
            Art.MeshObject("core", banded ? LootDrop.FacingShaft(mythic ? 0.42f : 0.36f, h) : LootDrop.Shaft(0.18f, h), core, transform);
            Art.MeshObject("halo", banded ? LootDrop.FacingShaft(mythic ? 0.95f : 0.78f, h * 0.85f) : LootDrop.Shaft(0.70f, h * 0.85f), halo, transform);
            var lgo = new GameObject("light"); lgo.transform.SetParent(transform, false);
            lgo.transform.localPosition = Vector3.up * 1.2f;
            lt = lgo.AddComponent<Light>(); lt.type = LightType.Point; lt.color = Color.Lerp(c, Color.white, 0.4f);
            lt.range = 6; lt.intensity = 0;
            Vector3 p = transform.position;
            ImpactFlash.Spawn(p + Vector3.up, c, mythic ? 3f : 2f, 0.30f, true);
            Fx.Ring(p, c, 0.5f, mythic ? 34 : 24, mythic ? 9f : 6f, true, 0.16f);
            Fx.Burst(p + Vector3.up * 0.5f, c, mythic ? 30 : 18, 8f, 0.16f, 0.8f, 1.2f);
            Sfx.PlayAt(mythic ? "rare" : "legendary", p, 0.7f);
        }
        void Update()
        {
            t += Time.deltaTime;
            // Envelope ramps from 0 to 1 over 0.4 s, holds until 5.5 s, then fades over 1.5 s. At
            // t 6.25, sw is 0.5.
            float sw = t < 0.4f ? t / 0.4f : (t > 5.5f ? Mathf.Clamp01(1f - (t - 5.5f) / 1.5f) : 1f);
            float pulse = 0.85f + 0.15f * Mathf.Sin(t * 3f);
            if (banded)
            {
                // Banded mode steps brightness in quarters, so sw 0.3 rounds up to 0.5.
                float st = Mathf.Ceil(sw * 4f) / 4f;
                core.SetColor("_BaseColor", new Color(cc.r, cc.g, cc.b, 1.45f * st * pulse)); core.SetFloat("_Age", (1f - sw) * 0.8f);
                halo.SetColor("_BaseColor", new Color(hc.r, hc.g, hc.b, (mythic ? 0.75f : 0.62f) * st)); halo.SetFloat("_Age", (1f - sw) * 0.8f);
            }
            else
            {
                core.SetColor("_BaseColor", new Color(cc.r, cc.g, cc.b, 0.42f * sw * pulse));
                halo.SetColor("_BaseColor", new Color(hc.r, hc.g, hc.b, 0.12f * sw));
            }
            if (lt) lt.intensity = 1.6f * sw;
            // Particle chance scales with the envelope, up to 30% of frames.
            if (Random.value < 0.30f * sw) Fx.Glow(transform.position + new Vector3(Random.Range(-0.5f, 0.5f), 0.20f, Random.Range(-0.5f, 0.5f)),
                                                  Color.Lerp(c, Color.white, 0.45f), 1, 0.02f, mythic ? 6f : 4.5f, 0.07f, 2f);
            // sw has reached 0 by 7 s, after which the object is removed.
            if (t > 7f) { Destroy(gameObject); return; }
        }
        void OnDestroy() { if (core) Destroy(core); if (halo) Destroy(halo); }
    }

    // Loot burst: gold first, then items one by one.
    public class LootFountain : MonoBehaviour
    {
        /// <summary>
        /// gi and ii index the next gold pile and item, and next is the time of the next spawn.
        /// </summary>
        Vector3 at; List<int> golds; List<Item> items; float t; float next; int gi, ii; int recoveredGold; string metricCause;
        public static void Start(Vector3 pos, List<int> golds, List<Item> items, int recoveredGold = 0, string cause = "loot")
        {
            // Activity-drop tracking runs only for the rare and goblin causes, once per item at
            // start.
            if (cause == "rare" || cause == "goblin") foreach (var it in items) Net.TrackActivityDrop(it);
            var go = new GameObject("LootFountain");
            var f = go.AddComponent<LootFountain>(); f.at = pos; f.golds = golds; f.items = items; f.next = 0.25f;
            f.recoveredGold = Mathf.Max(0, recoveredGold); f.metricCause = cause;
            // The flash and ring use the last item's colour, or gold when there are no items.
            Color ic = items.Count > 0 ? items[items.Count - 1].Color : Art.Hex("ffd34a");
            ImpactFlash.Spawn(pos + Vector3.up, ic, 3f, 0.30f, true);
            Fx.Ring(pos, ic, 0.6f, 30, 9f, true);
        }
        void Update()
        {
            t += Time.deltaTime;
            // Glow colour follows the next item to spawn, clamped to the last item once all are
            // out.
            Color ic = items.Count > 0 ? items[Mathf.Min(ii, items.Count - 1)].Color : Art.Hex("ffd34a");
            if (Time.frameCount % 2 == 0) Fx.Glow(at + new Vector3(Random.Range(-0.3f, 0.3f), 0.2f, Random.Range(-0.3f, 0.3f)), ic, 2, 0.10f, 6, 0.12f, 0.8f);

            if (t < next) return;
            if (gi < golds.Count)
            {
                // Recovered gold is assigned greedily to piles in order. For example, piles of 30
                // and 50 with 40 recovered get 30 and then 10.
                int a = golds[gi++]; int recovered = Mathf.Min(a, recoveredGold); recoveredGold -= recovered;
                LootDrop.SpawnGold(at, a, metricCause, recovered); Sfx.Play("gold", 0.3f, 0.2f);
                next = t + 0.05f;
            }
            else if (ii < items.Count)
            {
                Item it = items[ii++]; bool last = ii == items.Count;
                LootDrop.SpawnItem(at, it, false, metricCause);
                Fx.Spray(at + Vector3.up * 0.3f, Vector3.up, it.Color, last ? 20 : 8, last ? 12f : 8f, 0.35f, 0.1f, 0.5f);
                if (last) { PixelCamera.Shake(0.30f); VisualFx.Reward(at + Vector3.up * 1.5f, it.Color, 2.4f, 0.22f, true); }
                // The first spawn waits 0.25 s. Items are 0.22 s apart, with an extra 0.25 s
                // before the last one. For three items the gaps are 0.22, then 0.47, then 0 after
                // the last. The fountain lingers 0.8 s after the final spawn before destroying
                // itself.
                next = t + (last ? 0f : 0.22f) + (ii == items.Count - 1 ? 0.25f : 0f);
            }
            else { if (t > next + 0.8f) Destroy(gameObject); return; }
        }
    }
}
