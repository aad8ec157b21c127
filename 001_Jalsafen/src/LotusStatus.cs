using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The lotus kinds' statuses on the hero: 3, the saint's touch, blossoms petals over him and
    /// slows him; 4, the mandragore's shriek, dazes him (a stun, paid from the capped Ely
    /// disable). Hook wires the mirrored statuses that peers report.
    /// </summary>
    public static class LotusStatus
    {
        public const int BlossomStatus = 3, DazeStatus = 4;
        static bool hooked;

        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Net.ElyStatusHook -= OnStatus;
            Net.ElyStatusHook += OnStatus;
        }

        static void OnStatus(Player p, int s, float secs)
        {
            if (s == BlossomStatus) Blossom(p);
            // The shriek is mirrored without a duration; the local daze lasts two seconds.
            else if (s == DazeStatus) Daze(p, secs > 0f ? secs : 2f);
        }

        public static void Blossom(Player p)
        {
            if (!p || p.dead || p.ghost || World.Map != MapId.Elysium) return;
            float slow = LiveConfig.F("ely.blossom.slow", 0.35f, 0.1f, 0.6f);
            float secs = LiveConfig.F("ely.blossom.secs", 2f, 1f, 4f);
            if (p.slowT <= 0f) p.slowAmt = 0f;
            p.slowT = Mathf.Max(p.slowT, secs);
            p.slowAmt = Mathf.Max(p.slowAmt, slow);
            ElyTurnFx.Petals(p.Pos + Vector3.up * 0.6f, 0.7f, 8);
        }

        public static void Daze(Player p, float secs)
        {
            if (!p || p.dead || p.ghost || World.Map != MapId.Elysium || secs <= 0f) return;
            if (!ElyRule.TakeDisable(p))
            {
                if (!ElyRule.Quiet) Hud.Float(p.Pos + Vector3.up * 2.4f, "RESIST", Art.Hex("a8b0c8"), 0.6f);
                return;
            }
            p.stunT = Mathf.Max(p.stunT, secs);
            Fx.Glow(p.Pos + Vector3.up * (p.height + 0.2f), Art.Hex("fff4d6"), 5, 0.35f, 0.4f, 0.07f, secs);
            if (!ElyRule.Quiet) Hud.Float(p.Pos + Vector3.up * 2.4f, "DAZED", Art.Hex("e8d8ff"), 0.8f);
        }
    }
}
