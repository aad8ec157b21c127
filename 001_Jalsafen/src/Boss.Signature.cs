/*
 * Runs one boss signature attack as a coroutine, chosen by the boss's element. It marks the boss
 * busy, floats the attack's name, then lays timed telegraphs whose callbacks deal damage when each
 * one resolves. Every pattern centres on c0, which is the player's mark when one exists and
 * otherwise the boss's own spot, flattened to the ground. The coroutine itself only schedules,
 * then waits a little longer than the latest telegraph; the gravity well instead pulls the player
 * each frame. Finally it clears raise and calls EndAttack.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        private static readonly int HalBossId = Shader.PropertyToID("_ElyBoss");
        static readonly Color HalViolet = new Color(0.80f, 0.35f, 1f, 1f);
        static readonly Color HalAqua = new Color(0.498f, 0.91f, 0.878f, 1f);
        static int halShareHonoured = -1;
        static readonly int[] HalP1Noon = { 50, 51, 52 };
        static readonly int[] HalP1Shadow = { 50, 51, 53 };
        static readonly int[] HalP2Noon = { 50, 51, 52, 54, 55 };
        static readonly int[] HalP2Shadow = { 50, 51, 53, 54, 55 };
        static readonly int[] HalP2Eclipse = { 50, 51, 53, 54 };
        static readonly int[] HalP2Remember = { 50, 51, 52, 54 };
        static readonly int[] HalP3Kit = { 50, 51, 54 };

        private struct Floater { public Transform t; public Vector3 home; public float phase; public float spin; public float amp; }

        // Idle (a watcher's copy), Sleep (the Halcyon) and Arrive (the chained Meridian) are the
        // Dormant state under each fight's own name; Intro is the Halcyon's Awakening.
        enum S { Dormant, Awakening, Fight, Dead, Idle = Dormant, Sleep = Dormant, Arrive = Dormant, Intro = Awakening }
        static readonly Dictionary<(float, float, float), Mesh> beamBoxes = new Dictionary<(float, float, float), Mesh>();

        IEnumerator Signature(Player p)
        {
            busy = true;
            // Foes have poor recall; many attacks are placed near the player.
            Vector3 c0 = HasMark(p) ? Mark(p) : Pos; c0.y = 0f;
            // The element picks both the name here and the branch below; any element not listed
            // falls through to SHATTER CROSS in both places.
            string nm = element == Element.Fire ? "METEOR MARCH"
                : element == Element.Frost ? "FROZEN CAGE"
                : element == Element.Poison ? "BLIGHT BLOOM"
                : element == Element.Arcane ? "RIFT COLLAPSE"
                : "SHATTER CROSS";
            Hud.Float(Pos + Vector3.up * 7f, nm, accent, 1.3f);
            Sfx.Play("roar", 0.8f);
            // raise is held at 1 for the whole attack and is zeroed again just before EndAttack.
            raise = 1f;

            if (element == Element.Fire)
            {
                // METEOR STRING — 7 staggered, NO safe lane: dodge between them.
                Vector3 to = c0 - Pos; to.y = 0f;
                // The line length is the distance to c0 plus 3, never under 4. With the player 10
                // away, len is 13 and the meteors land at 3, 4.86 and so on up to 14.14 along d,
                // so the last one overshoots the target.
                float len = Mathf.Max(4f, to.magnitude + 3f);
                // If c0 sits on the boss, the string runs along the boss's facing instead.
                Vector3 d = to.sqrMagnitude > .01f ? to.normalized : transform.forward;
                for (int i = 0; i < 7; i++)
                {
                    Vector3 m = Pos + d * (3f + i * len / 7f); m.y = 0f;
                    // Each meteor resolves 0.16 later than the one before, from 1.0 to 1.96 times
                    // Speed, so the string lands outward from the boss; the 2.3 wait below
                    // outlasts the last one.
                    Telegraph.Circle(m, 2.2f, (1f + i * .16f) * Speed, TgCol, () =>
                    {
                        ImpactFlash.Spawn(m + Vector3.up * .5f, accent, 2f, .14f, true);
                        Fx.Fire(m + Vector3.up * .5f, 14, 1.2f, 2f, .2f); Sfx.Play("boom", 0.45f);
                        Combat.Circle(m, 2.2f, Team.Enemy, v => v.Damage(MakeHit(40f * DmgMul, v.Pos - m, 8f)));
                        // Each impact also leaves a burning field behind it.
                        GroundField.Spawn(m, 1.6f, 14f * DmgMul, 2.5f, Element.Fire, Team.Enemy, this);
                    }, this).cancelOnStun = false;
                }
                yield return new WaitForSeconds(2.3f * Speed);
            }
            else if (element == Element.Frost)
            {
                // FROZEN CAGE — 10 spikes ring you, one gap: step out, strike.
                System.Action<Unit> spikeHit = v =>
                {
                    Hit hit = MakeHit(30f * DmgMul, v.Pos - c0, 6f, false, 0f);
                    // Spike hits carry a root of 0.5 on top of their damage.
                    hit.root = .5f;
                    v.Damage(hit);
                };
                // The spike whose index equals gap is skipped, so at most one of the ten slots
                // stays open; the slots sit 36 degrees apart on a ring of radius 4.4.
                int n = 10, gap = Di(0, n);
                for (int i = 0; i < n; i++)
                {
                    if (i == gap) continue;
                    float ang = (float)i / n * Mathf.PI * 2f;
                    Vector3 m = c0 + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 4.4f;
                    Telegraph.Circle(m, 1.1f, 1.2f * Speed, TgCol, () =>
                    {
                        IceSpike.Spawn(m, .9f, 1.1f);
                        Fx.Frost(m + Vector3.up * .5f, 6, .6f);
                        Combat.Circle(m, 1.1f, Team.Enemy, spikeHit);
                    }, this).cancelOnStun = false;
                }
                // The centre blast lands at 2 times Speed, after the spikes at 1.2, so a player
                // still within 3.2 of c0 is caught after the ring closes.
                Telegraph.Circle(c0, 3.2f, 2f * Speed, TgCol, () =>
                {
                    ImpactFlash.Spawn(c0 + Vector3.up, accent, 3f, .18f, true);
                    Fx.Frost(c0 + Vector3.up * .5f, 26, 2f); Sfx.Play("ice", 0.9f);
                    PixelCamera.Shake(0.35f);
                    Combat.Circle(c0, 3.2f, Team.Enemy, v => v.Damage(MakeHit(56f * DmgMul, v.Pos - c0, 10f, false, .07f)));
                }, this).cancelOnStun = false;
                yield return new WaitForSeconds(2.1f * Speed);
            }
            else if (element == Element.Poison)
            {
                // BLIGHT BLOOM — a pool right at you, then four around it.
                for (int i = 0; i < 5; i++)
                {
                    // Dr supplies the offset and the distance for each pool, but pool 0 ignores
                    // both and sits exactly on c0.
                    float off = Dr(-15f, 15f);
                    float rad = Dr(3.5f, 5.5f);
                    // Pools 1 to 4 sit at 72, 144, 216 and 288 degrees plus the offset, leaving
                    // the 0 degree slot to the centre pool. Their delays grow by 0.12 each, from
                    // 1.1 to 1.58 times Speed.
                    Vector3 m = i == 0 ? c0 : c0 + Quaternion.Euler(0f, i * 72f + off, 0f) * Vector3.forward * rad;
                    m.y = 0f;
                    Telegraph.Circle(m, 2.4f, (1.1f + i * .12f) * Speed, TgCol, () =>
                    {
                        Fx.Smoke(m + Vector3.up * .4f, 14, 2f, new Color(.6f, .95f, .35f, .75f));
                        Combat.Circle(m, 2.4f, Team.Enemy, v => v.Damage(MakeHit(32f * DmgMul, v.Pos - m, 5f)));
                        GroundField.Spawn(m, 2.2f, 16f * DmgMul, 6f, Element.Poison, Team.Enemy, this);
                    }, this).cancelOnStun = false;
                }
                yield return new WaitForSeconds(1.8f * Speed);
            }
            else if (element == Element.Arcane)
            {
                // GRAVITY WELL — pulls you in, then crushes.
                float T = 1.7f * Speed;
                // The telegraph shows radius 5.5, which matches the pull's reach, but the crush
                // only hits within 2.75, half of it.
                Telegraph.Circle(c0, 5.5f, T, TgCol, () =>
                {
                    ImpactFlash.Spawn(c0 + Vector3.up, accent, 3.4f, .2f, true);
                    Fx.Magic(c0 + Vector3.up * .5f, accent, AtkAmberSlam, 3f, 2f, .1f);
                    Sfx.Play("boom", 0.8f);
                    PixelCamera.Shake(0.4f);
                    Combat.Circle(c0, 2.75f, Team.Enemy, v => v.Damage(MakeHit(60f * DmgMul, Vector3.up, 8f, false, .07f)));
                }, this).cancelOnStun = false;
                // The pull runs until 0.1 seconds before the crush and adds one deltaTime-scaled
                // step to knockVel per frame, so its strength does not depend on frame rate. No
                // wait follows the loop, so the coroutine ends at about the moment the crush
                // lands.
                for (float t = 0f; t < T - 0.1f; t += Time.deltaTime)
                {
                    Player pl = Player.I;
                    if (pl && !pl.dead)
                    {
                        Vector3 pull = c0 - pl.Pos; pull.y = 0f;
                        // Players farther than 5.5 are left alone. Within 0.3 of the centre the
                        // pull stops, which also keeps normalized away from a near-zero vector.
                        if (pull.magnitude < 5.5f && pull.magnitude > .3f)
                            pl.knockVel += pull.normalized * 6.5f * Time.deltaTime;
                    }
                    if (Random.value < .4f)
                        Fx.Magic(c0 + Random.insideUnitSphere * 5.5f * .8f + Vector3.up * .2f, accent, 1, .2f, -.5f, .1f);
                    yield return null;
                }
            }
            else
            {
                // SHATTER CROSS — two crosses, the second one turned and later.
                float f = Dv() * 90f;
                // There are two crosses of two bars each: the first at f and f+90, resolving at
                // 1.2 times Speed, and the second turned 45 degrees, resolving at 2.1.
                for (int i = 0; i < 2; i++)
                    for (int d4 = 0; d4 < 2; d4++)
                    {
                        Vector3 d = Quaternion.Euler(0f, f + d4 * 90f + i * 45f, 0f) * Vector3.forward;
                        // Each bar starts 9 behind c0 along d and runs 18, so it spans c0 plus or
                        // minus 9 and is 2.6 wide.
                        Telegraph.Rect(c0 - d * 9f, d, 18f, 2.6f, (1.2f + i * .9f) * Speed, TgCol, () =>
                        {
                            for (int s = -8; s <= 8; s += 2) Fx.Dust(c0 + d * s, 3, 3f, Game.CurrentMapDust);
                            Sfx.Play("boom", 0.45f);
                            // Hits are tested by hand on a ToArray snapshot of Unit.All. A unit
                            // counts when its offset along the bar is under 9 and its sideways
                            // distance is under 1.3, half the bar width, plus its own radius.
                            foreach (var u in Unit.All.ToArray())
                                if (u && !u.dead && Combat.Hostile(Team.Enemy, u))
                                {
                                    Vector3 rl = u.Pos - c0; rl.y = 0f;
                                    float al = Vector3.Dot(rl, d);
                                    if (Mathf.Abs(al) >= 9f) continue;
                                    // Knockback points sideways across the bar rather than away
                                    // from c0.
                                    if ((rl - d * al).magnitude < 1.3f + u.radius)
                                        u.Damage(MakeHit(44f * DmgMul, Vector3.Cross(Vector3.up, d), 9f, false, .06f));
                                }
                        }, this).cancelOnStun = false;
                    }
                yield return new WaitForSeconds(2.2f * Speed);
            }
            raise = 0f; EndAttack(1.6f);
        }
    }
}
