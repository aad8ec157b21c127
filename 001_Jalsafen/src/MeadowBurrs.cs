using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Puffseed burrs caught on the local hero: each latch adds a burr (up to three), each burr
    /// slows him a little, and they fall off one at a time. Ticked by the meadow kinds each frame
    /// (once per frame whoever calls).
    /// </summary>
    public static class MeadowBurrs
    {
        const int Max = 3;
        static Player hero;
        static int burrs, tickFrame = -1;
        static float nextShed;

        static float PerBurr => LiveConfig.F("ely.burr.slow", 0.1f, 0.05f, 0.2f);
        static float Shed => LiveConfig.F("ely.burr.shed", 2.5f, 1f, 5f);

        public static void Latch(Player p)
        {
            if (!p || p.dead || p.ghost) return;
            if (hero != p) { hero = p; burrs = 0; }
            if (burrs == 0) nextShed = Time.time + Shed;
            burrs = Mathf.Min(Max, burrs + 1);
            Fx.Burst(p.Pos + Vector3.up * 0.9f, Art.Hex("d8cfa0"), 4, 1.6f, 0.06f, 0.4f, 0.2f);
            Apply();
        }

        public static void Tick()
        {
            if (tickFrame == Time.frameCount) return;
            tickFrame = Time.frameCount;
            if (burrs == 0) return;
            if (!hero || hero.dead || hero.ghost || World.Map != MapId.Elysium) { burrs = 0; hero = null; return; }
            if (Time.time >= nextShed)
            {
                burrs--;
                nextShed = Time.time + Shed;
                Fx.Dust(hero.Pos + Vector3.up * 0.6f, 2, 0.8f, Game.CurrentMapDust);
                if (burrs == 0) return;
            }
            Apply();
        }

        // Holds the slow a moment past this frame; it lapses on its own when the burrs are gone.
        static void Apply()
        {
            if (hero.slowT <= 0f) hero.slowAmt = 0f;
            hero.slowT = Mathf.Max(hero.slowT, 0.25f);
            hero.slowAmt = Mathf.Max(hero.slowAmt, PerBurr * burrs);
        }
    }
}
