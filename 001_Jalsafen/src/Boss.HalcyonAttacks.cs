/*
 * Drives one boss's attack coroutines and the Lode/Meridian tithe encounter. The attack coroutines
 * set busy, pick a pose, and schedule telegraphs through HalTg. Each telegraph callback does its
 * work only if the boss still exists, is alive, and halGen still equals the value captured when it
 * was scheduled. Each coroutine then waits past its last warning and calls EndAttack, except that
 * HalRise stops early if the boss dies during its charge. The Lode half adds weighted deaths and
 * clamp feeds to a 0–1 tithe that breaks one chain per quarter, and TickMeridianTithe runs
 * couriers and wakes the boss at a full tithe.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        /// <summary>
        /// Schedules a 150° cone of radius 11 centred on c and facing dir, firing after warn
        /// seconds. side only sets the order in which the glow spots are laid across the arc.
        /// </summary>
        void HalSweepCone(Vector3 c, Vector3 dir, float side, float warn)
        {
            // The generation captured here lets the callback drop its hit if halGen has changed
            // during the warning.
            int gen = halGen;
            HalTg(Telegraph.Cone(c, dir, 11f, 150f, warn, Telegraph.BossColor, () =>
            {
                if (!this || dead || gen != halGen)
                {
                    return;
                }
                if (FeelsIt)
                {
                    float start = HalAngleOf(dir);
                    // There are always at least four spots, so the divide by count - 1 below is
                    // never by zero. At FxScale 1 this gives 9 spots; at 0.3 it gives round(2.7) =
                    // 3, raised to 4.
                    int count = Mathf.Max(4, Mathf.RoundToInt(9f * MobilePerf.FxScale));
                    for (int i = 0; i < count; i++)
                    {
                        // With side 1, spot 0 sits at start - 75° and the last at start + 75°.
                        // With side -1 the same arc is walked the other way. Each spot is 8.5
                        // units out from c.
                        float angle = start + side * (-75f + 150f * i / (count - 1));
                        Vector3 spot = c + HalDir(angle) * 8.5f;
                        spot.y = 0.5f;
                        Fx.Glow(spot, HalZoneOf(spot) == 1 ? Art.Hex("fff4d6") : Art.Hex("ff9a34"), 2, 0.7f, 0.8f, 0.12f, 0.6f);
                    }
                    if (shepherd)
                    {
                        ImpactFlash.Spawn(shepherd.CrookTip, Art.Hex("ffd88a"), 1.6f, 0.12f, false);
                    }
                    Sfx.PlayAt("heavy", c, 0.6f, 0.08f);
                    Player me = Player.I;
                    // 400 is 20 squared, so the camera only shakes when the local player is within
                    // 20 units of the cone's apex.
                    if (me && (me.Pos - c).sqrMagnitude < 400f)
                    {
                        PixelCamera.Shake(0.22f);
                    }
                }
                // Damage is applied whether or not FeelsIt allowed the effects above, so skipping
                // the visuals never skips the hit.
                Combat.Cone(c, dir, 11f, 150f, Team.Enemy, u =>
                {
                    HalStrike(u, 0.55f, false, u.Pos - c, 10f, false, true);
                });
            }, this));
        }

        IEnumerator HalSweep(Player p)
        {
            busy = true;
            Vector3 dir = HalAimDir(p);
            float side = Dv() < 0.5f ? -1f : 1f;
            HalPose(10, 0.55f);
            HalSweepCone(Pos, dir, side, 1.1f);
            // The 1.3 s wait outlasts the 1.1 s warning, so the hit lands before the recovery
            // pose.
            yield return new WaitForSeconds(1.3f);
            HalPose(9, 0.6f);
            EndAttack(1.5f);
        }

        IEnumerator HalHook(Player p)
        {
            busy = true;
            Vector3 dir = HalAimDir(p);
            Vector3 c = Pos;
            HalPose(1, 0.5f);
            int gen = halGen;
            // The hook is an 18-long, 2.2-wide rectangle from the boss's current position, with a
            // 1 s warning. c and dir are fixed now, so the boss moving later does not move the
            // strike.
            HalTg(Telegraph.Rect(c, dir, 18f, 2.2f, 1f, Telegraph.BossColor, () =>
            {
                if (!this || dead || gen != halGen)
                {
                    return;
                }
                HalLaneFx(c, dir, 18f, 0);
                Combat.Rect(c, dir, 18f, 2.2f, Team.Enemy, u =>
                {
                    bool hit = HalStrike(u, 0.5f, false, -dir, 0f, false, false);
                    Player me = Player.I;
                    // Only the local player can be pulled, only after a landed hit, and only when
                    // ElyRule.TakeDisable(me) returns true.
                    if (hit && u == me && me && !me.dead && ElyRule.TakeDisable(me))
                    {
                        // The pull runs as a coroutine on the boss, so it continues after this
                        // callback returns.
                        StartCoroutine(HalPull(me));
                    }
                });
                if (shepherd)
                {
                    ImpactFlash.Spawn(shepherd.CrookTip, Art.Hex("ffd88a"), 1.4f, 0.12f, false);
                }
            }, this));
            yield return new WaitForSeconds(1.25f);
            HalPose(9, 0.6f);
            EndAttack(1.4f);
        }

        /// <summary>
        /// Drags the player toward the boss at 20 units per second for at most about 0.25 s of
        /// frames, which is roughly 5 units in total. It stops early if the player is gone, dead, a
        /// ghost or dashing.
        /// </summary>
        IEnumerator HalPull(Player p)
        {
            float t = 0f;
            while (t < 0.25f)
            {
                if (!p || p.dead || p.ghost || p.IsDashing)
                {
                    yield break;
                }
                Vector3 toBoss = Pos - p.Pos;
                toBoss.y = 0f;
                float dist = toBoss.magnitude;
                // Stopping at radius + 2 keeps the player from being dragged into the boss. With a
                // nonnegative radius it also keeps dist above zero for the divide below.
                if (dist < radius + 2f)
                {
                    yield break;
                }
                // World.Move is given the player's radius, so the drag goes through the world's
                // movement step instead of teleporting the player.
                p.transform.position = World.Move(p.Pos, toBoss / dist * 20f * Time.deltaTime, p.radius, out _);
                yield return null;
                // t grows only after the yield, so the first move happens on the frame the pull
                // starts.
                t += Time.deltaTime;
            }
        }

        IEnumerator HalPulse(Player p)
        {
            busy = true;
            // While the remember window is open, the pulse aims at the player instead of HalNoon.
            Vector3 noon = Time.time < halRememberUntil ? HalAimDir(p) : HalNoon;
            Vector3 c = Pos;
            HalPose(4, 0.7f);
            // The 1.6 s blaze window covers the 1.4 s warning and a little beyond.
            halBlazeUntil = Time.time + 1.6f;
            int gen = halGen;
            HalTg(Telegraph.Cone(c, noon, 14f, 180f, 1.4f, Telegraph.BossColor, () =>
            {
                if (!this || dead || gen != halGen)
                {
                    return;
                }
                if (FeelsIt && shepherd)
                {
                    ImpactFlash.Spawn(shepherd.SunWorld, Art.Hex("fff4d6"), 3.2f, 0.2f, false);
                    RingWave.Spawn(c + Vector3.up * 0.2f, Art.Hex("fff4d6"), 13f, 0.45f, 0.3f, 2f);
                    ElyTurnFx.Petals(c + noon * 7f, 4f, Mathf.Max(3, Mathf.RoundToInt(8f * MobilePerf.FxScale)));
                    Sfx.PlayAt("magic", c, 0.6f, 0.08f);
                    Sfx.PlayAt("boom", c, 0.35f, 0.08f);
                    Player me = Player.I;
                    // 484 is 22 squared, giving a slightly wider shake radius than the sweep uses.
                    if (me && (me.Pos - c).sqrMagnitude < 484f)
                    {
                        PixelCamera.Shake(0.2f);
                    }
                }
                Combat.Cone(c, noon, 14f, 180f, Team.Enemy, u =>
                {
                    HalStrike(u, 0.6f, false, u.Pos - c, 8f, true, false);
                });
            }, this));
            yield return new WaitForSeconds(1.55f);
            HalPose(9, 0.6f);
            EndAttack(1.6f);
        }

        /// <summary>
        /// Fires four 20-long lanes whose warnings are staggered at 0.9, 1.25, 1.6 and 1.95 s.
        /// Outside an eclipse, with sigma 1, they sit at base - 80°, -50°, -20° and +10°. In an
        /// eclipse they sit at base - 45°, -15°, +15° and +45°, which is symmetric about the aim at
        /// the player.
        /// </summary>
        void HalRakeLanes(Player p, float sigma)
        {
            Vector3 c = Pos;
            // The same one-element array goes to all four lanes, so anything HalLane records in it
            // is shared across the whole volley.
            bool[] struck = new bool[1];
            // The eclipse only changes the rake while the dome is down.
            bool eclipse = Time.time < halEclipseUntil && !halDomeUp;
            float baseAngle = eclipse ? HalAngleOf(HalAimDir(p)) : halAngle + 180f;
            float spread = eclipse ? 45f : 80f;
            for (int i = 0; i < 4; i++)
            {
                float angle = baseAngle - sigma * (spread - 30f * i);
                HalLane(c, HalDir(angle), 20f, 2.6f, 0.9f + 0.35f * i, HalRakeShare, true, 3f, struck, 0);
            }
        }

        IEnumerator HalRake(Player p)
        {
            busy = true;
            float sigma = Dv() < 0.5f ? 1f : -1f;
            HalPose(6, 0.5f);
            HalRakeLanes(p, sigma);
            // The 2.2 s wait outlasts the last lane's 1.95 s warning.
            yield return new WaitForSeconds(2.2f);
            HalPose(9, 0.6f);
            EndAttack(1.5f);
        }

        IEnumerator HalRain(Player p)
        {
            busy = true;
            HalPose(5, 0.5f);
            // The hero positions are written into the reused halMarks buffer, and count limits how
            // much of it is read.
            int count = HalHeroMarks(halMarks);
            bool honoured = HalShareHonoured();
            int gen = halGen;
            for (int i = 0; i < count; i++)
            {
                Vector3 mark = halMarks[i];
                mark.y = 0f;
                Vector3 toBoss = Pos - mark;
                toBoss.y = 0f;
                // If a hero stands on the boss, the direction falls back to world forward instead
                // of normalizing a zero vector.
                toBoss = toBoss.sqrMagnitude > 0.01f ? toBoss.normalized : Vector3.forward;
                // The zone test is made per mark when the rain is cast, not when each circle
                // lands.
                bool petals = HalZoneOf(mark) != 2;
                for (int step = 0; step < 3; step++)
                {
                    // For each hero, three circles land at 6, 3.5 and 1 units toward the boss,
                    // with warnings of 1, 1.25 and 1.5 s. The rain walks from the boss side in
                    // onto the hero.
                    Vector3 spot = mark + toBoss * (6f - 2.5f * step);
                    // When the share is honoured, all three circles deal damage; otherwise only
                    // the last one, nearest the hero, does.
                    bool hurts = honoured || step == 2;
                    HalTg(Telegraph.Circle(spot, 2.2f, 1f + 0.25f * step, Telegraph.BossColor, () =>
                    {
                        if (!this || dead || gen != halGen)
                        {
                            return;
                        }
                        if (FeelsIt)
                        {
                            if (petals)
                            {
                                ElyTurnFx.Petals(spot, 1.8f, Mathf.Max(2, Mathf.RoundToInt(5f * MobilePerf.FxScale)));
                                Fx.Glow(spot + Vector3.up * 0.4f, Art.Hex("fff4d6"), 3, 1.2f, 0.6f, 0.12f, 0.6f);
                            }
                            else
                            {
                                Fx.Glow(spot + Vector3.up * 0.4f, Art.Hex("ff9a34"), 4, 1.2f, 1.2f, 0.12f, 0.7f);
                                Fx.Smoke(spot + Vector3.up * 0.3f, 3, 1.2f, new Color(0.35f, 0.3f, 0.4f, 0.5f));
                            }
                            Sfx.PlayAt("hit", spot, 0.35f, 0.3f);
                        }
                        if (hurts)
                        {
                            Combat.Circle(spot, 2.2f, Team.Enemy, u =>
                            {
                                HalStrike(u, HalRainShare, true, u.Pos - spot, 3f, true, false);
                            });
                        }
                    }, this));
                }
            }
            // The 1.9 s wait outlasts the last circle's 1.5 s warning.
            yield return new WaitForSeconds(1.9f);
            HalPose(9, 0.6f);
            EndAttack(1.4f);
        }

        /// <summary>
        /// Fills buf with the local player first, then, in shared play, with remote players who are
        /// alive and within InArena's 7-unit margin. It returns how many slots were written. Remote
        /// entries stop at buf.Length, and the local write expects at least one slot.
        /// </summary>
        int HalHeroMarks(Vector3[] buf)
        {
            int n = 0;
            Player me = Player.I;
            if (me && !me.dead && InArena(me.Pos, 7f))
            {
                buf[n++] = me.Pos;
            }
            if (Shared)
            {
                foreach (var entry in Net.Remotes)
                {
                    if (n >= buf.Length)
                    {
                        break;
                    }
                    RemotePlayer r = entry.Value;
                    if (r && !r.dead && InArena(r.Pos, 7f))
                    {
                        buf[n++] = r.Pos;
                    }
                }
            }
            return n;
        }

        IEnumerator HalTwin(Player p)
        {
            busy = true;
            // The same sigma steers both the cone's 15° offset and the rake's lane fan, so the two
            // halves lean the same way.
            float sigma = Dv() < 0.5f ? 1f : -1f;
            float side = Dv() < 0.5f ? -1f : 1f;
            HalPose(12, 0.5f);
            // The cone is built from halAngle while the rake, outside an eclipse, is based on
            // halAngle + 180°, so the two attacks cover opposite sides.
            HalSweepCone(Pos, HalDir(halAngle + sigma * 15f), side, 1.1f);
            HalRakeLanes(p, sigma);
            // The 2.3 s wait covers both the cone's 1.1 s warning and the rake's last lane at 1.95
            // s.
            yield return new WaitForSeconds(2.3f);
            HalPose(9, 0.6f);
            EndAttack(1.8f);
        }

        IEnumerator HalTwist()
        {
            busy = true;
            // The done flag is set before any yield, so it is already set when the coroutine is
            // first suspended.
            halTwistDone = true;
            float now = Time.time;
            if (!halNightWake)
            {
                halEclipseShowUntil = now + 3f;
                // The eclipse starts after the 3 s show. At now = 100 with a LiveConfig value of
                // 20, the show runs until 103 and the eclipse until 123.
                halEclipseUntil = now + 3f + LiveConfig.F("ely.boss.eclipse", 20f, 10f, 30f);
                HalPose(0, 0.8f);
                bool feel = FeelsIt;
                if (feel)
                {
                    Hud.Banner("THE ECLIPSE", "It swallows its own lantern - the whole dais is shadow", accent);
                    Sfx.Play("seal", 0.5f, 0.08f);
                }
                float step = 0f;
                // The loop stops early if the boss dies. The for increment runs after the frame
                // yield, so t tracks elapsed frame time.
                for (float t = 0f; t < 3f && !dead; t += Time.deltaTime)
                {
                    if (feel && shepherd)
                    {
                        step -= Time.deltaTime;
                        if (step <= 0f)
                        {
                            // Glows are spawned at most 15 times per second, whatever the frame
                            // rate.
                            step = 1f / 15f;
                            float k = t / 3f;
                            float spin = t * 380f;
                            Vector3 sun = shepherd.SunWorld;
                            // Each glow starts on a circle of radius 12 spinning at 380° per
                            // second. It is pulled toward the lantern by k squared and fades from
                            // pale to dusk as k goes from 0 to 1, so the spiral closes in and
                            // darkens over the 3 s.
                            Fx.Glow(Vector3.Lerp(Pos + HalDir(spin) * 12f + Vector3.up * 0.5f, sun, k * k),
                                Color.Lerp(Art.Hex("fff4d6"), Art.Hex("6a6280"), k), 2, 0.5f, 0.2f, 0.12f, 0.45f);
                        }
                    }
                    yield return null;
                }
            }
            else
            {
                // The remember window is a LiveConfig duration counted from now. HalPulse reads it
                // to aim at the player.
                halRememberUntil = now + LiveConfig.F("ely.boss.remember", 10f, 5f, 15f);
                HalPose(7, 0.7f);
                if (FeelsIt && shepherd)
                {
                    Hud.Banner("THE SHEPHERD REMEMBERS", "For ten seconds the whole dais is noon", Art.Hex("fff4d6"));
                    ImpactFlash.Spawn(shepherd.SunWorld, Art.Hex("fff4d6"), 4f, 0.3f, false);
                    RingWave.Spawn(Pos + Vector3.up * 0.2f, Art.Hex("fff4d6"), 21f, 0.8f, 0.4f, 2f);
                    ElyTurnFx.Petals(Pos, 14f, Mathf.Max(6, Mathf.RoundToInt(16f * MobilePerf.FxScale)));
                    Sfx.Play("chime", 0.5f, 0f);
                }
                yield return new WaitForSeconds(1.2f);
            }
            HalPose(9, 0.7f);
            EndAttack(1f);
        }

        IEnumerator HalTurn()
        {
            busy = true;
            // The turn flags are reset together, with the start time stamped now, before the 3 s
            // hold.
            halTurning = true;
            halTurnStart = Time.time;
            halTurnSwapped = false;
            HalPose(11, 0.5f);
            if (FeelsIt)
            {
                Hud.Float(Pos + Vector3.up * 9f, "LANTERN TURN", Art.Hex("ffd88a"), 1.2f);
                Sfx.Play("seal", 0.35f, 0.08f);
            }
            yield return new WaitForSeconds(3f);
            HalPose(9, 0.6f);
            EndAttack(0.8f);
        }

        IEnumerator HalOther()
        {
            busy = true;
            halDomeCast = true;
            // The dome gets its own random stream, seeded from the boss's dice XOR 24301. Its
            // rolls therefore follow the boss's sequence without drawing further from dice later.
            halDomeDice = new System.Random(dice.Next() ^ 24301);
            float angle = Dr(0f, 360f);
            // Zeroing all three deadlines ends any eclipse, eclipse show or remember window at
            // once, because Time.time is never below 0.
            halEclipseUntil = halEclipseShowUntil = halRememberUntil = 0f;
            halDomeClosing = true;
            halDomeCloseAt = Time.time + 4f;
            // The dome's inside is set to the opposite of the clock's state at the arena centre.
            halInsideNight = !ElyClock.Night(center);
            HalDomeBegin(angle);
            HalPose(3, 0.8f);
            if (FeelsIt)
            {
                Hud.Banner("THE OTHER HOUR", halInsideNight ? "Night falls inside the dome" : "Noon rises inside the dome", Telegraph.BossColor);
                Sfx.Play("teleport", 0.6f, 0.08f);
            }
            yield return new WaitForSeconds(4f);
            HalPose(9, 0.8f);
            EndAttack(1.2f);
        }

        IEnumerator HalRise()
        {
            busy = true;
            halRisen = true;
            HalPose(8, 1.2f);
            bool night = halNightWake;
            bool feel = FeelsIt;
            // The 3 s blaze window matches the charge loop below.
            halBlazeUntil = Time.time + 3f;
            if (feel)
            {
                Sfx.Play("roar", 0.7f, 0f);
                Vector3[] bells = MapLayout.ElyBells;
                for (int i = 0; i < bells.Length; i++)
                {
                    Sfx.PlayAt("chime", bells[i], 0.35f, 0f);
                }
                Sfx.PlayPitch("chime", 0.3f, 0.55f);
            }
            float step = 0f;
            // This charge loop runs for 3 s or until the boss dies. Its random spots use
            // UnityEngine.Random rather than dice, and only for effects.
            for (float t = 0f; t < 3f && !dead; t += Time.deltaTime)
            {
                if (feel)
                {
                    step -= Time.deltaTime;
                    if (step <= 0f)
                    {
                        step = 0.12f;
                        Vector3 spot = Pos + HalDir(Random.Range(0f, 360f)) * Random.Range(3f, 18f);
                        if (night)
                        {
                            Fx.Glow(spot, Art.Hex("ff9a34"), 2, 1.2f, 2.2f, 0.12f, 1f);
                            Fx.Smoke(spot + Vector3.up * 0.3f, 1, 1f, new Color(0.3f, 0.26f, 0.34f, 0.5f));
                        }
                        else
                        {
                            ElyTurnFx.Petals(spot, 1.5f, 2);
                            Fx.Glow(spot, Art.Hex("fff4d6"), 2, 1.2f, 2f, 0.12f, 0.9f);
                        }
                    }
                }
                yield return null;
            }
            // A death during the charge ends the coroutine before the lanes fire and before
            // EndAttack.
            if (dead)
            {
                yield break;
            }
            if (feel)
            {
                PixelCamera.Shake(0.3f);
                Sfx.Play("boom", 0.6f, 0.08f);
            }
            bool[] struck = new bool[1];
            // Four lanes sit 90° apart, starting 45° off the gate angle. With halGateAngle 0 they
            // run at 45°, 135°, 225° and 315°. They all share one struck array, and the night flag
            // selects variant 0 or 1.
            float start = halGateAngle + 45f;
            for (int i = 0; i < 4; i++)
            {
                HalLane(Pos, HalDir(start + 90f * i), 20f, 2.4f, 1f, 0.5f, false, 14f, struck, night ? 0 : 1);
            }
            yield return new WaitForSeconds(1.15f);
            HalPose(9, 0.8f);
            EndAttack(1.2f);
        }

        /// <summary>
        /// These static accessors read the single instance I. Each one yields false, zero or a
        /// fallback when there is no boss or it is not the Meridian.
        /// </summary>
        public static bool LodeChained => I && I.meridian && I.MeridianChained;
        public static float LodeTithe01 => I && I.meridian ? I.meridianTithe : 0f;
        public static bool LodeStarActive =>
            LodeRule.On && I && I.meridian && !I.dead && I.meridianLooseStar && Time.time < I.meridianLooseUntil;

        /// <summary>
        /// Counts how many of the three rings still have life above zero, so the result is 0 to 3.
        /// </summary>
        internal int LodeIntactRings
        {
            get
            {
                int n = 0;
                for (int i = 0; i < 3; i++)
                {
                    if (meridianRingLife[i] > 0f)
                    {
                        n++;
                    }
                }
                return n;
            }
        }
        /// <summary>
        /// Uses the loose star's position when one exists. Otherwise it uses a point 5.3 units
        /// above the boss, or the arena anchor if there is no boss.
        /// </summary>
        public static Vector3 LodeStarPosition =>
            !I || !I.meridian || !I.meridianLooseStar ? (I ? I.Pos + Vector3.up * 5.3f : MapLayout.LodeArena)
                : I.meridianLooseStar.position;

        public static void LodeSetStarfed(bool value)
        {
            meridianNextStarfed = value;
            // Events being replayed from the network are not sent back out.
            if (!Net.ReplayingLode)
            {
                Net.LodeStarfed(value);
            }
        }
        public static Vector3 LodeClampPosition(int index)
        {
            // Masking with 3 wraps any index, including negatives, onto the four corners: -1 maps
            // to 3 and 5 maps to 1. The corners run around the arena at ±19.1.
            switch (index & 3)
            {
                case 0: return new Vector3(19.1f, 0f, 19.1f);
                case 1: return new Vector3(-19.1f, 0f, 19.1f);
                case 2: return new Vector3(-19.1f, 0f, -19.1f);
                default: return new Vector3(19.1f, 0f, -19.1f);
            }
        }
        public static void LodeClampFeed(int index, float weight, Player activator)
        {
            if (index < 0 || index > 3 || !I || !I.meridian)
            {
                return;
            }
            // Feeding a clamp while the Meridian is unchained adds no tithe. It only sets a 6 s
            // pull lock and, on room protocol 5 or later, sends a brazier event.
            if (!I.MeridianChained)
            {
                I.meridianPullLock = Time.time + 6f;
                if (Net.RoomPv >= 5 && !Net.ReplayingLode)
                {
                    Net.BossBrazier(index);
                }
                return;
            }
            LodeAddTithe(weight, activator);
        }
        public static void LodeAddTithe(float weight, Player activator)
        {
            Boss b = I;
            // Non-positive, NaN and infinite weights are rejected before they can reach the tithe.
            if (!b || !b.meridian || !b.MeridianChained || b.dead || weight <= 0f || !float.IsFinite(weight))
            {
                return;
            }
            float need = LiveConfig.F("lode.tithe", 400f, 100f, 1000f);
            float old = b.meridianTithe;
            // The tithe is a 0–1 fraction. With need 400, a weight of 40 adds 0.1, and the clamp
            // caps it at 1.
            b.meridianTithe = Mathf.Clamp01(old + weight / need);
            if (!Net.ReplayingLode)
            {
                // The sent delta is measured after clamping, so near the cap it can be smaller
                // than weight / need.
                Net.LodeTithe(b.meridianTithe - old);
            }
            if (activator && activator == Player.I && !activator.ghost)
            {
                b.meridianPersonal += weight;
            }
            for (int i = 0; i < 4; i++)
            {
                // Each quarter crossed breaks one clamp. Going from 0.2 to 0.55 crosses 0.25 and
                // 0.5, breaking clamps start and start - 1 (wrapped), so one large weight can
                // break several at once.
                if (old < (i + 1) * 0.25f && b.meridianTithe >= (i + 1) * 0.25f)
                {
                    // Clamps break walking backward from meridianClampStart. With start 1 the
                    // order is 1, 0, 3, 2.
                    int active = (b.meridianClampStart - i + 4) & 3;
                    Vector3 p = LodeClampPosition(active);
                    if (b.meridianChains[active])
                    {
                        b.meridianChains[active].enabled = false;
                    }
                    Fx.Burst(p + Vector3.up, LodeKit.Needle, 18, 5f, 0.1f, 0.5f, 0.6f);
                    Sfx.PlayAt("heavy", p, 0.5f, 0.08f);
                    Hud.Log("An Anchor Clamp breaks.", LodeKit.Needle);
                }
            }
        }
        public static void LodeMonsterDeath(Enemy e, bool credit)
        {
            if (!e || e.puppet || e.illusion || e.soulMode != SoulMode.None || !LodeChained)
            {
                return;
            }
            // The weight is at least 1, even if LodeRule.Weight returns zero or less.
            int weight = Mathf.Max(1, LodeRule.Weight(e));
            // 1444 is 38 squared. A ring-out death within 38 units of the arena counts double and
            // skips the clamp check.
            if (LodeRule.WasRingOut(e) && (e.Pos - MapLayout.LodeArena).sqrMagnitude <= 1444f)
            {
                LodeAddTithe(2f * weight, credit ? Player.I : null);
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                if ((e.Pos - LodeClampPosition(i)).sqrMagnitude <= 49f)
                {
                    // A courier always pays a flat 12, because the weight multiplier applies only
                    // to the non-courier branch. Other deaths pay 4 × weight, or 2 × weight for a
                    // ring-out. Only the first clamp within 7 units (49 squared) is credited.
                    LodeAddTithe(e.LodeCourier ? 12f : (LodeRule.WasRingOut(e) ? 2f : 4f) * weight,
                        credit ? Player.I : null);
                    Fx.Ring(e.Pos, LodeKit.Needle, 0.2f, 12, 4f, true, 0.16f);
                    return;
                }
            }
        }

        void BuildMeridianBody()
        {
            // Passing true includes inactive children, so every renderer and light under lift is
            // switched off.
            foreach (Renderer r in lift.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Light l in lift.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }
            meridianRig = MeridianBodyRig.Create(visual);
            // Each chain is a world-space line with three points, which TickMeridianTithe later
            // sets to anchor, sag and clamp.
            for (int i = 0; i < meridianChains.Length; i++)
            {
                GameObject cable = new GameObject("Meridian anchor chain");
                cable.transform.SetParent(visual, false);
                LineRenderer line = cable.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 3;
                line.sharedMaterial = Art.Mat("lode_iron", Art.Hex("7a7280"), null, 0.05f);
                line.startWidth = line.endWidth = 0.2f;
                meridianChains[i] = line;
            }
            radius = 3.4f;
            height = 8f;
            Transform core = meridianRig.Core;
            // The light is added only if the rig produced a core.
            if (core)
            {
                GameObject light = new GameObject("Lodestar light");
                light.transform.SetParent(core, false);
                Light l = light.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = LodeKit.Needle;
                l.intensity = 1.5f;
                l.range = 15f;
                l.shadows = LightShadows.None;
                light.AddComponent<LodeLightQuality>();
            }
        }

        void ResetMeridianState()
        {
            // Bumping the generation marks attacks scheduled before the reset.
            meridianAttackGeneration++;
            platesBroken = 0;
            meridianTithe = meridianPersonal = 0f;
            meridianCourierAt = Time.time + 15f;
            meridianHintAt = 0f;
            meridianRising = meridianStarfed = false;
            meridianLooseUntil = meridianClaimTime = meridianExposedUntil = meridianStunUntil = 0f;
            meridianPullLock = 0f;
            meridianClaimantId = null;
            stunT = 0f;
            transform.position = center;
            meridianClampStart = 0;
            float best = float.MaxValue;
            // The chains break starting from the clamp nearest the true-north zone. The zone index
            // is clamped to 0–5, so an out-of-range TrueNorth still picks a valid zone.
            for (int i = 0; i < 4; i++)
            {
                float d = (MapLayout.LodeZones[Mathf.Clamp(LodeWorld.TrueNorth - 1, 0, 5)] - LodeClampPosition(i)).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    meridianClampStart = i;
                }
                if (meridianChains[i])
                {
                    meridianChains[i].enabled = true;
                }
            }
            for (int i = 0; i < 3; i++)
            {
                // Each ring is reset to 8% of max HP. With maxHp 5000 that is 400.
                meridianRingLife[i] = maxHp * 0.08f;
                if (meridianSatellites[i])
                {
                    Destroy(meridianSatellites[i].gameObject);
                }
                meridianSatellites[i] = null;
            }
            // The courier list is cleared after the loop, so destroying couriers inside foreach
            // does not change the list mid-iteration.
            foreach (Enemy e in meridianCouriers)
            {
                if (e && !e.dead)
                {
                    Destroy(e.gameObject);
                }
            }
            meridianCouriers.Clear();
            if (meridianLooseStar)
            {
                Destroy(meridianLooseStar.gameObject);
            }
            meridianLooseStar = null;
            if (meridianRig)
            {
                meridianRig.ResetBody();
            }
        }

        void TickMeridianTithe(float dt)
        {
            Player p = Player.I;
            // Nothing here runs without a living, non-ghost local player, or when the lode switch
            // is off.
            if (!p || p.dead || p.ghost || LiveConfig.Off("lode"))
            {
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                if (meridianChains[i] && meridianChains[i].enabled)
                {
                    // Chains 0 and 1 hang from the left side and 2 and 3 from the right. Even
                    // indices hang high (4.6) and odd ones low (0.9), and the points turn with the
                    // boss.
                    Vector3 anchor = Pos + transform.rotation * new Vector3(i < 2 ? -1.2f : 1.2f, i % 2 == 0 ? 4.6f : 0.9f, 1.5f);
                    Vector3 target = LodeClampPosition(i) + Vector3.up * 0.8f;
                    meridianChains[i].SetPosition(0, anchor);
                    // The midpoint is dropped 1.2 units so each chain sags.
                    meridianChains[i].SetPosition(1, Vector3.Lerp(anchor, target, 0.5f) - Vector3.up * 1.2f);
                    meridianChains[i].SetPosition(2, target);
                }
            }
            // Walking backward lets RemoveAt drop entries without skipping the next one.
            for (int i = meridianCouriers.Count; i-- > 0;)
            {
                Enemy e = meridianCouriers[i];
                if (!e || e.dead || e.puppet)
                {
                    meridianCouriers.RemoveAt(i);
                    continue;
                }
                // 36 is 6 squared: a courier only counts once it is within 6 units of the centre.
                if ((e.Pos - center).sqrMagnitude > 36f)
                {
                    continue;
                }
                // The guard replacing a courier appears 21 units out on the courier's bearing,
                // snapped to walkable ground.
                Vector3 spawn = World.Resolve(World.NearestWalkable(
                    center + (e.Pos - center).normalized * 21f, 60), 1.5f);
                if (e.netId != 0)
                {
                    Net.EnemyKilled(e.netId, true);
                }
                Destroy(e.gameObject);
                meridianCouriers.RemoveAt(i);
                Enemy guard = Enemy.Spawn(EnemyKind.Anchorite, spawn, 225, true, false);
                guard.lodeborn = true;
                guard.Aggro();
                Fx.Burst(spawn + Vector3.up, LodeKit.Pink, 14, 3f, 0.1f, 0.5f, 0.6f);
            }
            if (Time.time >= meridianCourierAt && (p.Pos - center).sqrMagnitude < 54f * 54f)
            {
                float interval = LiveConfig.F("lode.courier", 15f, 0f, 60f);
                // Even with the interval at 0, the timer moves at least 1 s ahead. Spawning stays
                // off, but the check is not repeated every frame.
                meridianCourierAt = Time.time + Mathf.Max(1f, interval);
                // A new wave needs no live couriers, this client to be the runner, and fewer than
                // three lodeborn guards.
                if (interval > 0f && meridianCouriers.Count == 0 && MeridianCourierRunner()
                    && MeridianGuards() < 3)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Three couriers start 120° apart from clampStart × 90°, with sin on x and
                        // cos on z, so 0° points along +z. Start 1 gives 90°, 210° and 330°, each
                        // 23 units out.
                        float angle = (meridianClampStart * 90f + i * 120f) * Mathf.Deg2Rad;
                        Vector3 src = World.Resolve(World.NearestWalkable(center
                            + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 23f, 60), 0.6f);
                        Enemy courier = Enemy.Spawn(EnemyKind.Scrapling, src, 222, false, false);
                        courier.LodeCourier = true;
                        courier.LodeCourierGoal = center;
                        courier.Aggro();
                        meridianCouriers.Add(courier);
                    }
                }
            }
            // The tip is shown at most once per 25 s while the player is within 34 units.
            if ((p.Pos - center).sqrMagnitude < 34f * 34f && Time.time >= meridianHintAt)
            {
                meridianHintAt = Time.time + 25f;
                Hud.Tip("lodetithe", "Unchain the Meridian", "Feed the Anchor Clamps with nearby deaths, or stand on a plate while LODESTAR. Fill the Tithe to wake the titan.", "ffd34a");
            }
            if (meridianTithe >= 1f && !meridianRising)
            {
                // In shared play the wake goes through Wake; alone, the rise coroutine starts
                // directly.
                if (Shared)
                {
                    Wake(p);
                }
                else
                {
                    StartCoroutine(MeridianRise());
                }
            }
        }

        /// <summary>
        /// Returns false if any living remote within 54 units of the centre has an id that sorts
        /// ordinally below this client's. The lowest nearby id runs the couriers, and a null local
        /// id is compared as an empty string.
        /// </summary>
        bool MeridianCourierRunner()
        {
            string mine = Net.MyId ?? "";
            foreach (var entry in Net.Remotes)
            {
                RemotePlayer r = entry.Value;
                if (r && !r.dead && (r.Pos - center).sqrMagnitude < 54f * 54f
                    && string.CompareOrdinal(entry.Key, mine) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts living lodeborn Anchorites within 40 units of the centre. TickMeridianTithe uses
        /// this count to cap waves at three guards.
        /// </summary>
        int MeridianGuards()
        {
            int n = 0;
            for (int i = 0; i < Enemy.Active.Count; i++)
            {
                Enemy e = Enemy.Active[i];
                if (e && !e.dead && e.kind == EnemyKind.Anchorite && e.lodeborn && (e.Pos - center).sqrMagnitude < 40f * 40f)
                {
                    n++;
                }
            }
            return n;
        }
    }
}
