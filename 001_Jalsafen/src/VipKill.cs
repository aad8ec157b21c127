/*
 * VIP-only cosmetics: a turning sigil that tracks a hero along the ground, one-shot bursts for
 * kills, deaths and arrivals, and the chosen pet colour variant. VipCircle is created by Attach,
 * builds its three layers in Start and then follows its hero in LateUpdate until the hero's
 * transform is gone. The bursts and the colour lookups check Entitlements.Vip on each call, while
 * the variant is kept in a static field that is loaded once from PlayerPrefs.
 */
using UnityEngine;

namespace Jalsafen
{
    // ---- The circle under a VIP: slow-turning gilded sigil ----
    public class VipCircle : MonoBehaviour
    {
        public static readonly Color Gold = Art.Hex("f2c96b"), Violet = Art.Hex("b48cff");
        Transform follow; Transform dial, star; Transform shade;
        Material dialMat, starMat, shadeMat;
        bool self;
        float stepAcc;
        // Turning angle in degrees, advanced in fixed steps
        float ang;
        /// <summary>
        /// The circle is not parented to the hero. It looks up a Player or RemotePlayer so that
        /// LateUpdate can hide it on death.
        /// </summary>
        public static VipCircle Attach(Transform hero, bool self)
        {
            var go = new GameObject("VipCircle");
            var c = go.AddComponent<VipCircle>();
            c.follow = hero; c.self = self;
            c.owner = hero.GetComponent<Player>();
            c.remote = hero.GetComponent<RemotePlayer>();
            return c;
        }
        void Start()
        {
            // The textures are grayscale, so only ever shown tinted
            dialMat = Art.NewFadeMat("white", Gold, true);
            dialMat.SetTexture("_BaseMap", SoulCircleArt.OuterSmall);
            dialMat.SetTexture("_MainTex", SoulCircleArt.OuterSmall);
            starMat = Art.NewFadeMat("white", Violet, true);
            starMat.SetTexture("_BaseMap", SoulCircleArt.InnerSmall);
            starMat.SetTexture("_MainTex", SoulCircleArt.InnerSmall);
            shadeMat = Art.NewFadeMat("white", new Color(0.05f, 0.02f, 0.1f, 0.5f), false);
            shadeMat.SetTexture("_BaseMap", SoulCircleArt.OuterSmall);
            shadeMat.SetTexture("_MainTex", SoulCircleArt.OuterSmall);
            // Just above the ground; a slightly larger dark copy sits under the lit gold
            shade = Art.MeshObject("shade", SoulCircleArt.Quad, shadeMat, transform, Vector3.up * 0.03f).transform;
            dial = Art.MeshObject("dial", SoulCircleArt.Quad, dialMat, transform, Vector3.up * 0.035f).transform;
            star = Art.MeshObject("star", SoulCircleArt.Quad, starMat, transform, Vector3.up * 0.04f).transform;
            dial.localScale = star.localScale = Vector3.one * 1.05f;
            shade.localScale = Vector3.one * 1.05f * 1.02f;
        }
        Player owner;
        RemotePlayer remote;
        float t;

        void LateUpdate()
        {
            if (!follow) { Destroy(gameObject); return; }
            // Position follows every frame at ground height; the turning and colours below update
            // only about 15 times a second.
            transform.position = new Vector3(follow.position.x, 0f, follow.position.z);
            // If neither player component is found, the circle counts as alive.
            bool dead = owner ? owner.dead : remote && remote.dead;
            t += Time.deltaTime;
            stepAcc += Time.deltaTime;
            if (stepAcc < 1f / 15f) return;
            // Zeroed rather than reduced, so leftover time is dropped and each step waits a full
            // fifteenth of a second.
            stepAcc = 0f;
            // At 15 steps a second, 2 degrees a step gives about 30 degrees a second; the star
            // turns 1.5 times as fast the other way.
            ang += 2f;
            dial.localRotation = Quaternion.Euler(0f, ang, 0f);
            shade.localRotation = dial.localRotation;
            star.localRotation = Quaternion.Euler(0f, -ang * 1.5f, 0f);
            // flick is a slow sine snapped to quarters, so opacity jumps between levels: the local
            // player's circle runs from 1 to 1.15, others from 0.75 to 0.9, and dead heroes drop
            // to 0.
            float flick = Mathf.Floor((0.5f + 0.5f * Mathf.Sin(t * 1.8f)) * 4f) / 4f;
            float a = dead ? 0f : (self ? 1f : 0.75f) + 0.15f * flick;
            // Multiplying a Color scales alpha too, so a sets opacity as well as brightness.
            dialMat.SetColor("_BaseColor", Gold * a);
            starMat.SetColor("_BaseColor", Violet * (a * 0.9f));
            shadeMat.SetColor("_BaseColor", new Color(0.05f, 0.02f, 0.1f, dead ? 0f : (self ? 0.5f : 0.38f)));
        }

        void OnDestroy()
        {
            if (dialMat) Destroy(dialMat);
            if (starMat) Destroy(starMat);
            if (shadeMat) Destroy(shadeMat);
        }
    }

    // ---- VIP bursts on kill, death and arrival ----
    public static class VipFx
    {
        public static void Kill(Vector3 at, bool big)
        {
            if (!Entitlements.Vip) return;
            // Throttle small bursts from a fast streak of kills
            if (!big && Time.time - lastKill < 0.25f) return;
            lastKill = Time.time;
            SoulSigil.Spawn(at, big ? 2.4f : 1.2f, VipCircle.Gold, big ? 1.1f : 0.55f, true, big ? 1.6f : 1.2f);
            ImpactFlash.Spawn(at + Vector3.up * 0.9f, VipCircle.Gold, big ? 1.4f : 0.7f, 0.1f);
            Fx.Burst(at + Vector3.up * 0.8f, Color.Lerp(VipCircle.Gold, Color.white, 0.3f), big ? 14 : 6, big ? 6f : 4f, 0.08f, 0.35f, 0.8f);
        }
        public static void Death(Vector3 at)
        {
            if (!Entitlements.Vip) return;
            SoulSigil.Spawn(at, 2.2f, VipCircle.Violet, 3f, true, 1.3f);
            Fx.Glow(at + Vector3.up, VipCircle.Gold, 18, 0.7f, 2.4f, 0.12f, 1.2f);
        }
        public static void Arrive(Vector3 at)
        {
            if (!Entitlements.Vip) return;
            SoulSigil.Spawn(at, 2.8f, VipCircle.Gold, 1.6f, true, 1.7f);
            Fx.Ring(at, VipCircle.Violet, 0.5f, 26, 6f, false, 0.12f);
            Fx.Magic(at + Vector3.up, VipCircle.Gold, 24, 0.8f, 2.6f, 0.1f);
        }
        /// <summary>
        /// Starts far in the past so that the first kill always plays.
        /// </summary>
        static float lastKill = -9f;
    }

    // VIP pet variants: natural, gilded, void, spectral
    public static class VipLook
    {
        public static readonly string[] Names = { "Natural", "Gilded", "Void", "Spectral" };
        static readonly float[] Hues = { 0f, 0.12f, 0.72f, 0.36f };
        /// <summary>
        /// -1 means the variant has not yet been loaded from PlayerPrefs.
        /// </summary>
        static int variant = -1;
        public static int Variant
        {
            get
            {
                // Stored values outside 0 to 3 are clamped, and a PlayerPrefs failure falls back
                // to Natural.
                if (variant < 0) try { variant = Mathf.Clamp(PlayerPrefs.GetInt("ps_vipvariant", 0), 0, Names.Length - 1); } catch { variant = 0; }
                return variant;
            }
            set
            {
                variant = Mathf.Clamp(value, 0, Names.Length - 1);
                try { PlayerPrefs.SetInt("ps_vipvariant", variant); PlayerPrefs.Save(); } catch { }
                var pf = PetFollower.Local;
                // Recolours the local pet at once unless it is shiny, since a shiny pet keeps its
                // own hue.
                if (pf && pf.model && !pf.shiny) pf.model.Hue = PetHue(false);
            }
        }
        public static float PetHue(bool shiny)
        {
            // Shiny wins even without VIP. Otherwise non-VIPs and Natural get hue 0, and Void, for
            // example, gets 0.72.
            if (shiny) return 0.5f;
            return Entitlements.Vip ? Hues[Variant] : 0f;
        }
        // Fur, belly, glow for a VIP; false means the default coat
        public static bool PipCoat(out Color fur, out Color belly, out Color glow)
        {
            fur = belly = glow = Color.white;
            if (!Entitlements.Vip) return false;
            switch (Variant)
            {
                case 1: fur = Art.Hex("e0b04a"); belly = Art.Hex("fff4d6"); glow = Art.Hex("ffd36a"); return true;
                case 2: fur = Art.Hex("3a2a5a"); belly = Art.Hex("b8a0e8"); glow = Art.Hex("b48cff"); return true;
                case 3: fur = Art.Hex("9ae8d8"); belly = Art.Hex("f0fffb"); glow = Art.Hex("5ef0c8"); return true;
            }
            // Natural, like a non-VIP, returns false with all three colours left white.
            return false;
        }
    }
}
