/*
 * Enemy attack telegraphs: each method marks an area with a Telegraph circle or rect whose
 * callback, once it fires, plays effects and applies damage through Combat. The circle callbacks
 * also reset the state machine to S.Recover with t at zero, except for Kamikaze in SpawnTelegraph.
 * ErCogRain is a coroutine that holds busy, lays three waves of five lanes 0.6 s apart, then waits
 * for the last lane before ErEnd.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {

        struct ElyEcoQuery
        {
            public int kind;
            public int need;
            public int count;
            public float r;
            public float until;
            public Enemy nearest;
        }

        struct FallenFoe
        {
            public Vector3 pos;
            public EnemyKind kind;
            public int level;
            public float t;
            public Enemy corpse;
            public MapId map;
        }

        struct NetSnap
        {
            public float t;
            public Vector3 p;
            public Vector3 v;
            public float yaw;
        }

        enum S { Idle, Chase, Windup, Recover, Return, Lunge }

        // ---- enemy attack telegraphs ----
        void SpawnTelegraph(Vector3 c, float r)
        {
            // Physical attacks have no element color, so they fall back to a fixed orange.
            Color col = def.element != Element.Physical ? Elements.Color(def.element) : new Color(1f, 0.55f, 0.2f);
            Telegraph.Circle(c, r, r * 0.18f, col, () =>
            {
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffb04a"), 1.5f, 0.14f);
                Fx.FireSpray(c, Vector3.up, 16, 8f, 0.3f, 0.25f); Fx.Dust(c, 8, 3f, Game.CurrentMapDust); Snd("boom", 0.5f);
                // The blast radius is a fixed 1.9 whatever r is; burn per second is dmg scaled by
                // VesselLungeTime and lasts 2.5 s.
                Combat.Circle(c, 1.9f, Team.Enemy, (u) => u.Damage(new Hit { amount = dmg, source = this, element = Element.Fire, burnDps = dmg * VesselLungeTime, burnDur = 2.5f, dir = u.Pos - c, knock = 6f }));
                GroundField.Spawn(c, 1.4f, dmg * 0.4f, 3f, Element.Fire, Team.Enemy, this);
                // Kamikaze enemies skip Recover and keep their current state.
                if (def.arch != Archetype.Kamikaze) { st = S.Recover; t = 0; }
            });
        }

        // short-range fan of five orbs of light
        void SpawnOrb(Vector3 d0)
        {
            // i runs -2..2, giving five orbs at -30, -15, 0, 15 and 30 degrees around d0.
            for (int i = -2; i <= 2; i++)
                FireOrb(Quaternion.Euler(0, i * 15f, 0) * d0);
            // The orbs leave at once, so recovery starts right away rather than in a callback.
            st = S.Recover; t = 0f;
        }

        void SpawnSlam(Vector3 c, float r, Player target, bool chained)
        {
            Color col = def.element != Element.Physical ? Elements.Color(def.element) : new Color(1f, 0.55f, 0.2f);
            Telegraph.Circle(c, r, r * 0.18f, col, () =>
            {
                SlashFx.Spawn(Pos, lockDir, 1.6f * Mathf.Max(1f, radius), 140f, Color.Lerp(TgColor, Color.white, 0.25f), 1f, 0.14f, height * 0.7f, 80f);
                Fx.Dust(c, 16, 4f, Game.CurrentMapDust);
                Fx.Burst(c + Vector3.up * VesselLungeTime, Art.Hex("c8b8a0"), 14, 6f, 0.14f, 0.5f, 0.6f);
                Fx.Ring(c, def.element == Element.Frost ? Elements.Color(Element.Frost) : Art.Hex("e0d0b0"), 0.6f, 22, 6f, false, VesselLungeTime);
                ImpactFlash.Spawn(c + Vector3.up * 0.4f, def.element != Element.Physical ? Elements.Color(def.element) : Art.Hex("ffe2b0"), 1.4f, 0.14f);
                if (def.element == Element.Frost)
                    for (int i = 0; i < 6; i++) { float a = i * Mathf.PI * 2f / 6f; IceSpike.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r * 0.7f, 0.6f, 1.1f); }
                if (kind == EnemyKind.GlacierGolem)
                {
                    // The icy field reaches 0.8 past the slam radius and lasts 8 s at 5% of dmg.
                    GroundField icy = GroundField.Spawn(c, r + 0.8f, dmg * 0.05f, 8f, Element.Frost, Team.Enemy, this);
                    icy.slick = true; icy.slow = VesselLungeTime;
                    Hud.Float(c + Vector3.up * 1.5f, "ICY GROUND", Art.Hex("bff0ff"), 0.8f);
                }
                if (def.element == Element.Fire) { Fx.Fire(c, 20, r * 0.6f, 2.5f, VesselLungeTime); GroundField.Spawn(c, r * 0.6f, dmg * 0.4f, 3f, Element.Fire, Team.Enemy, this); }
                // slam AOE
                Snd("boom", 0.6f);
                // Shake only when the player stands within 14 units of the impact.
                if (Player.I && (Player.I.Pos - c).magnitude < 14f) PixelCamera.Shake(VesselBlowTime);
                Combat.Circle(c, r, Team.Enemy, (u) => DealDamage(u, dmg, u.Pos - c, 9f, 0.25f));
                st = S.Recover; t = 0;
                // A follow-up slam is passed chained = true, so a chain never goes beyond two
                // slams. It needs a live target within range + 3, with a 70% chance for rare or
                // elite enemies and 40% otherwise.
                if (!chained && !dead && target && !target.dead && Vector3.Distance(target.Pos, Pos) < def.range + 3f)
                    if (Random.value < (rare || elite ? 0.7f : 0.4f)) { Hud.Float(Pos + Vector3.up * (height + 0.4f), "!!", Art.Hex("ff5a4a"), 0.8f); StartAttack(target, true); }
            });
        }

        // ---- Ely Order: three waves of lanes raining over the player ----

        IEnumerator ErCogRain(Player p)
        {
            busy = true;
            erCdA = 9f;
            BeginAttack(p.Pos - Pos);
            float mul = ElyRule.WindupMul(this);
            // The heavy token time is 2.4 s scaled by the same windup multiplier as the lanes.
            AttackTokens.TakeHeavy(this, 2.4f * mul);
            Vector3 d = ErCogDir();
            // g is horizontal and perpendicular to d, so the lanes sit side by side across the
            // rain direction.
            Vector3 g = Vector3.Cross(Vector3.up, d);
            Telegraph last = null;
            for (int w = 0; w < 3; w++)
            {
                if (dead) break;
                // Each wave re-centres on the player's current position, or on the enemy's own if
                // the player is gone.
                Vector3 c = p ? p.Pos : Pos;
                c.y = 0f;
                for (int k = 0; k < 5; k++)
                {
                    // Even waves use offsets -4, -2, 0, 2, 4 and odd waves -3, -1, 1, 3, 5. With
                    // 1-wide lanes 2 apart, odd waves fill the gaps left by even ones.
                    float off = -4f + k * 2f + (w % 2 == 1 ? 1f : 0f);
                    Vector3 origin = ErClamp(c, c - d * 8f + g * off);
                    float len = ErLen(origin, d, 16f);
                    last = Telegraph.Rect(origin, d, len, 1f, 1f * mul, ErCol, () => Combat.Rect(origin, d, len, 1f, Team.Enemy, (u) => DealDamage(u, dmg * 0.35f, d, ErKnock * 1.2f, 0.3f)), this);
                }
                Snd("block", VesselBlowTime);
                float e = 0f;
                // Each wave waits 0.6 s before the next and stops early if the enemy dies.
                while (e < 0.6f && !dead) { e += Time.deltaTime; yield return null; }
            }
            while (!dead && last) yield return null;
            ErEnd();
            ErLog("rain of the unclaimed");
        }
    }
}
