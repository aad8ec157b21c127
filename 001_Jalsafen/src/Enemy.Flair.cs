/*
 * Drives the ambient animation and effects of each enemy kind, and holds a helper that finds
 * hostile units near a point. KindFlair advances with the frame delta. It exits early for dead or
 * visual-less enemies and derives a per-enemy time offset from the radius. It spins orbiting
 * satellites for two kinds, then a switch on kind moves flair transforms, sets light intensities
 * and spawns particles. A few cases change gameplay state as well: the OniWarden enrage,
 * OrreryWarden orb damage, and the stanceT, openT and ventT countdowns. HostilesIn is a lazy
 * iterator over a pooled Combat snapshot and returns that snapshot in a finally block.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        // Per-kind cheap ambient life for the authored enemies.
        void KindFlair(float dt)
        {
            if (dead || visual == null) return;
            // BeyondFlair runs in addition to the kind flair, not instead of it, because there is
            // no return after it.
            if (Beyond) { BeyondFlair(dt); }
            // Offsetting time by radius desyncs enemies of different sizes, so a crowd doesn't
            // pulse in unison. For example, radius 0.5 shifts every wave by 3.5 seconds. Enemies
            // with equal radius stay in phase.
            float t = Time.time + radius * 7f;
            Vector3 v = Velocity;
            // Comparing the squared speed against 16 means faster than 4 units per second, without
            // a square root; the dust trails below use this flag.
            bool moving = v.sqrMagnitude > 16f;
            int i;
            Transform p;
            // satellites that orbit the body
            if (flairParts.Count > 0 && (kind == EnemyKind.StarWisp || kind == EnemyKind.RiftWeaver))
            {
                // Only StarWisp and RiftWeaver use this shared orbit; other kinds with flairParts
                // position them in their own switch case.
                for (i = 0; i < flairParts.Count; i++)
                {
                    p = flairParts[i];
                    if (p == null) continue;
                    // Satellites are spaced evenly around the circle by 2π divided by the count,
                    // so three parts start at 0, 2.09 and 4.19 radians. StarWisp orbits at 2.4
                    // rad/s and RiftWeaver at 1.3.
                    float phase = t * (kind == EnemyKind.StarWisp ? 2.4f : 1.3f) + i * Mathf.PI * 2 / flairParts.Count;
                    float s = flairScale;
                    // Orbit radius is 0.75 for StarWisp and 1.15 otherwise, both multiplied by
                    // flairScale so the satellites scale with the body.
                    float r = (kind == EnemyKind.StarWisp ? 0.75f : 1.15f) * s;
                    // Height gets a small bob of ±0.12·s, and adding i to its phase keeps the
                    // satellites from bobbing together.
                    p.localPosition = new Vector3(Mathf.Cos(phase) * r,
                        (kind == EnemyKind.StarWisp ? 1.4f : 1.55f) * s + Mathf.Sin(t * 3f + i) * 0.12f * s,
                        Mathf.Sin(phase) * r);
                    // The yaw tracks the orbit angle converted to degrees, so each satellite turns
                    // as it circles, with a fixed 30° roll.
                    p.localRotation = Quaternion.Euler(0, phase * Mathf.Rad2Deg, 30f);
                }
            }
            // Kinds with no case here get no flair beyond the satellites above.
            switch (kind)
            {
                case EnemyKind.Vagrant:
                    // Only the rare Vagrant runs GoblinTick; ordinary Vagrants have no flair.
                    if (rareId == RareId.Vagrant) { GoblinTick(dt); }
                    break;
                case EnemyKind.GlassScorpion:
                    // The stinger scale pulses ±20% at 6 rad/s around its base size times
                    // flairScale.
                    if (flairA != null) flairA.localScale = new Vector3(0.1f, 0.22f, 0.1f) * flairScale * (1f + 0.2f * Mathf.Sin(t * 6f));
                    // Dust is spawned only while moving faster than the threshold set above.
                    if (moving && AmbientFx(ref ambientFxA, 0.2f, dt)) Fx.Dust(Pos, 1, 1.2f, new Color(0.8f, 0.7f, 0.95f, 0.7f));
                    break;
                case EnemyKind.StarWisp:
                    // Intensity swings between 1.0 and 1.8.
                    if (flairLight != null) flairLight.intensity = 1.4f + 0.4f * Mathf.Sin(t * 5f);
                    if (AmbientFx(ref ambientFxA, 0.08f, dt)) Fx.Glow(Pos + Vector3.up * 1.4f + UnityEngine.Random.insideUnitSphere * 0.5f, Art.Hex("ffe08a"), 1, 0.05f, -0.6f, 0.08f, 0.6f);
                    break;
                case EnemyKind.GildedScarab:
                    // GildedScarab uses two timers, A for the glow and B for the dust, so the two
                    // emitters keep separate cadences.
                    if (AmbientFx(ref ambientFxA, 0.05f, dt))
                        Fx.Glow(Pos + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Art.Hex("ffd34a"), 1, 0.05f, 0.4f, 0.07f, 0.5f);
                    if (moving && AmbientFx(ref ambientFxB, 0.25f, dt)) Fx.Dust(Pos, 1, 1.2f, new Color(0.9f, 0.8f, 0.55f, 0.7f));
                    break;
                case EnemyKind.DuneStalker:
                    if (moving && AmbientFx(ref ambientFxA, 0.35f, dt)) Fx.Dust(Pos, 1, 1.6f, new Color(0.85f, 0.7f, 0.55f, 0.8f));
                    break;
                case EnemyKind.Sporeling:
                    // The scale is set absolutely around 1, ±8%, and is not multiplied by
                    // flairScale as in the other cases.
                    if (flairA != null) flairA.localScale = Vector3.one * (1f + 0.08f * Mathf.Sin(t * 9f));
                    if (AmbientFx(ref ambientFxA, 0.06f, dt)) Fx.Smoke(Pos + Vector3.up * 0.7f, 1, 0.2f, new Color(0.4f, 0.9f, 0.75f, 0.6f));
                    break;
                case EnemyKind.RootHorror:
                    if (flairLight != null) flairLight.intensity = 0.8f + 0.3f * Mathf.Sin(t * 2f);
                    break;
                case EnemyKind.LanternAngler:
                    // The lure sways ±0.08 in x and y around (0, 0.75, 0.42), and the whole offset
                    // is scaled by flairScale.
                    if (flairA != null) flairA.localPosition = new Vector3(Mathf.Sin(t * 1.7f) * 0.08f, 0.75f + Mathf.Sin(t * 2.3f) * 0.08f, 0.42f) * flairScale;
                    // Perlin noise gives a smooth, non-repeating flicker of roughly 2 to 2.8
                    // instead of a regular sine pulse.
                    if (flairLight != null) flairLight.intensity = 2f + 0.8f * Mathf.PerlinNoise(t * 3f, 0.5f);
                    break;
                case EnemyKind.ThunderHarpy:
                    // Flap swings ±35° at 13 rad/s. The wings mirror each other, one rolling by
                    // flap+15 and the other by −flap−15.
                    float flap = Mathf.Sin(t * 13f) * 35f;
                    if (flairA != null) flairA.localRotation = Quaternion.Euler(0, -20f, flap + 15f);
                    if (flairB != null) flairB.localRotation = Quaternion.Euler(0, 20f, -flap - 15f);
                    if (AmbientFx(ref ambientFxA, 0.05f, dt)) Fx.Magic(Pos + Vector3.up * 1.6f + UnityEngine.Random.insideUnitSphere * 0.5f, Art.Hex("8fd8ff"), 1, 0.05f, 0.4f, 0.08f);
                    break;
                case EnemyKind.StormGolem:
                    // Part 0 sits at x = −0.7 and every later part at +0.7. The i·2 phase offset
                    // makes them bob out of step.
                    for (i = 0; i < flairParts.Count; i++)
                        if (flairParts[i] != null) flairParts[i].localPosition = new Vector3(i == 0 ? -0.7f : 0.7f, 2.1f + Mathf.Sin(t * 2f + i * 2f) * 0.1f, 0) * flairScale;
                    // The timer runs down even when the player is far away, so a bolt fires at
                    // once when the player comes into range if the timer has expired.
                    crackleT -= dt;
                    var pp = Player.I;
                    // A squared distance check against 26² limits the crackle to within 26 units
                    // of the player.
                    if (crackleT <= 0f && pp != null && (pp.Pos - Pos).sqrMagnitude < 26f * 26f)
                    {
                        // A random re-arm between 0.5 and 1.3 seconds keeps the crackles
                        // irregular.
                        crackleT = UnityEngine.Random.Range(0.5f, 1.3f);
                        // The bolt runs between two random points around 60% of the body height,
                        // so it arcs across the torso.
                        Vector3 mp = Pos + Vector3.up * height * 0.6f;
                        Bolt.Spawn(mp + UnityEngine.Random.insideUnitSphere * height * 0.4f, mp + UnityEngine.Random.insideUnitSphere * height * 0.45f, 0.05f, 0.12f);
                    }
                    break;
                case EnemyKind.GaleHound:
                    if (moving && AmbientFx(ref ambientFxA, 0.4f, dt)) Fx.Dust(Pos + Vector3.up * 0.4f, 1, 2.2f, new Color(0.9f, 0.95f, 1f, 0.6f));
                    break;
                case EnemyKind.VoidStalker:
                    if (AmbientFx(ref ambientFxA, 0.15f, dt)) Fx.Magic(Pos + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.4f, Art.Hex("b04aff"), 1, 0.05f, 0.5f, 0.1f);
                    break;
                case EnemyKind.RiftWeaver:
                    // Flooring to 7.5° steps makes the ring tick instead of spin smoothly. At
                    // 40°/s it steps every 0.1875 s; for example, t = 1 gives floor(5.33)·7.5 =
                    // 37.5°.
                    if (flairA != null) flairA.localRotation = Quaternion.Euler(0, Mathf.Floor(t * 40f / 7.5f) * 7.5f, 0);
                    break;
                case EnemyKind.ShardHorror:
                    if (flairLight != null) flairLight.intensity = 1f + 0.4f * Mathf.Sin(t * 3f);
                    break;

                case EnemyKind.ClockworkSentinel:
                    // Windup takes precedence: the ring spins at 520°/s during windup, 20°/s while
                    // venting and 90°/s otherwise.
                    float ringSpd = st == S.Windup ? 520f : ventT > 0f ? 20f : 90f;
                    if (flairA != null) flairA.Rotate(0, ringSpd * dt, 0, Space.Self);
                    // ventT is only counted down here. While it is positive, smoke is emitted and
                    // the light holds at 3. After that the light drops back to 1.2.
                    if (ventT > 0f)
                    {
                        ventT -= dt;
                        if (AmbientFx(ref ambientFxA, 0.5f, dt)) Fx.Smoke(Pos + Vector3.up * height * 0.8f + UnityEngine.Random.insideUnitSphere * 0.4f, 1, 0.6f, new Color(0.95f, 0.92f, 0.85f, 0.7f));
                        if (flairLight != null) flairLight.intensity = 3f;
                    }
                    else if (flairLight != null) flairLight.intensity = 1.2f;
                    break;
                case EnemyKind.SunPriest:
                    // The 90° x tilt lays the halo flat, and the z roll steps in 5° increments at
                    // 30°/s, one step every 1/6 s.
                    if (flairA != null) flairA.localRotation = Quaternion.Euler(90, 0, Mathf.Floor(t * 30f / 5f) * 5f);
                    if (AmbientFx(ref ambientFxA, 0.06f, dt)) Fx.Glow(Pos + Vector3.up * 1.9f + UnityEngine.Random.insideUnitSphere * 0.4f, Art.Hex("ffe08a"), 1, 0.05f, -0.5f, 0.08f, 0.6f);
                    break;
                case EnemyKind.GildedLancer:
                    if (moving && AmbientFx(ref ambientFxA, 0.3f, dt)) Fx.Dust(Pos, 1, 1.4f, new Color(0.95f, 0.82f, 0.5f, 0.8f));
                    break;
                case EnemyKind.OniWarden:
                    // Enrage fires once, guarded by the enraged flag, when health first drops
                    // below half. The hp > 0 check excludes a killing blow. With maxHp 1000 and hp
                    // 499, speed 10 becomes 13.5 and dmg 20 becomes 24. The flag is not cleared
                    // here, so the multipliers are not applied again here.
                    if (!enraged && hp < maxHp * 0.5f && hp > 0)
                    {
                        enraged = true;
                        speed *= 1.35f;
                        dmg *= 1.2f;
                        glowColor = new Color(1.2f, 0.15f, 0.1f);
                        Hud.Float(Pos + Vector3.up * (height + 0.6f), "ENRAGED!", Art.Hex("ff5a4a"), 1f);
                        ImpactFlash.Spawn(Pos + Vector3.up * height * 0.6f, Art.Hex("ff4a3a"), 2f, 0.15f);
                        Snd("charge", 0.6f, 0.08f);
                    }
                    // Fire only trails the warden after it has enraged.
                    if (enraged && AmbientFx(ref ambientFxA, 0.12f, dt)) Fx.Fire(Pos + Vector3.up * height * 0.8f, 1, 0.4f, 1.2f, 0.12f);
                    break;
                case EnemyKind.FoxSpirit:
                    for (i = 0; i < flairParts.Count; i++)
                        if (flairParts[i] != null) flairParts[i].localScale = Vector3.one * 0.16f * flairScale * (1f + 0.25f * Mathf.Sin(t * 9f + i * 1.7f));
                    // Subtracting transform.forward puts the fire behind the body, like a tail
                    // trail.
                    if (AmbientFx(ref ambientFxA, 0.08f, dt)) Fx.Fire(Pos + Vector3.up * 0.7f - transform.forward * 0.5f, 1, 0.15f, 0.8f, 0.08f);
                    break;
                case EnemyKind.InkShade:
                    if (moving && AmbientFx(ref ambientFxA, 0.3f, dt)) Fx.Smoke(Pos + Vector3.up * 0.3f, 1, 0.3f, new Color(0.08f, 0.08f, 0.12f, 0.7f));
                    break;
                case EnemyKind.MirrorMonk:
                    // The stance glow shows only while stanceT is positive: it spins at 120°/s and
                    // pulses ±8%. Otherwise flairA is hidden by scaling it to zero.
                    if (stanceT > 0f)
                    {
                        stanceT -= dt;
                        if (flairA != null)
                        {
                            float gp = (1f + 0.08f * Mathf.Sin(t * 10f)) * flairScale;
                            flairA.localScale = Vector3.one * gp;
                            flairA.Rotate(0, 120f * dt, 0);
                        }
                        if (AmbientFx(ref ambientFxA, 0.25f, dt)) Fx.Glow(Pos + Vector3.up * UnityEngine.Random.Range(0.4f, 2f) + UnityEngine.Random.insideUnitSphere * 0.6f, Color.white, 1, 0.05f, 0.4f, 0.08f, 0.5f);
                    }
                    else if (flairA != null) flairA.localScale = Vector3.zero;
                    // openT is only counted down here; this case never acts on its value.
                    if (openT > 0f) { openT -= dt; }
                    break;
                case EnemyKind.Soulbinder:
                    for (i = 0; i < flairParts.Count; i++)
                        if (flairParts[i] != null)
                        {
                            // 2.094 is about 2π/3, so three parts sit 120° apart, and a fourth
                            // would land near the first. The height uses the body height, not
                            // flairScale.
                            float sp = t * 2.4f + i * 2.094f;
                            flairParts[i].localPosition = new Vector3(Mathf.Cos(sp) * 0.6f * flairScale, height * 1.05f + 0.15f * Mathf.Sin(t * 3f + i), Mathf.Sin(sp) * 0.6f * flairScale);
                        }
                    break;
                case EnemyKind.DrakeRider:
                    if (moving && AmbientFx(ref ambientFxA, 0.25f, dt)) Fx.Fire(Pos + Vector3.up * 0.4f, 1, 0.2f, 0.6f, 0.12f);
                    break;
                case EnemyKind.Scalebreaker:
                    // Dust appears only during windup, tinted with the current map's dust colour.
                    if (st == S.Windup && AmbientFx(ref ambientFxA, 0.25f, dt)) Fx.Dust(Pos, 1, 1.5f, Game.CurrentMapDust);
                    break;
                case EnemyKind.EmberWhelp:
                    if (AmbientFx(ref ambientFxA, 0.08f, dt)) Fx.Fire(Pos + Vector3.up * 0.5f, 1, 0.1f, 0.5f, 0.1f);
                    break;
                case EnemyKind.WyrmCultist:
                    if (AmbientFx(ref ambientFxA, 0.05f, dt)) Fx.Glow(Pos + Vector3.up * (height + 0.2f) + UnityEngine.Random.insideUnitSphere * 0.4f, Art.Hex("ff5a1a"), 1, 0.05f, 0.4f, 0.07f, 0.7f);
                    break;
                case EnemyKind.SeraphKnight:
                    if (AmbientFx(ref ambientFxA, 0.06f, dt)) Fx.Glow(Pos + Vector3.up * (height * 0.8f) - transform.forward * 0.4f + UnityEngine.Random.insideUnitSphere * 0.4f, Art.Hex("fff4d0"), 1, 0.05f, -0.3f, 0.07f, 0.8f);
                    break;
                case EnemyKind.HaloSentinel:
                    if (AmbientFx(ref ambientFxA, 0.05f, dt)) Fx.Glow(Pos + Vector3.up * (height + 0.3f), Art.Hex("ffe08a"), 1, 0.3f, 0.1f, 0.07f, 0.5f);
                    break;
                case EnemyKind.Penitent:
                    if (AmbientFx(ref ambientFxA, 0.04f, dt)) Fx.Glow(Pos + Vector3.up * (height * 0.6f), Art.Hex("ffe08a"), 1, 0.2f, 0.3f, 0.06f, 0.6f);
                    break;
                case EnemyKind.Oracle:
                    if (AmbientFx(ref ambientFxA, 0.06f, dt)) Fx.Glow(Pos + Vector3.up * (height + 0.3f) + UnityEngine.Random.insideUnitSphere * 0.5f, Art.Hex("b8a8ff"), 1, 0.05f, 0.3f, 0.07f, 0.8f);
                    break;
                case EnemyKind.ForgeGolem:
                    if (AmbientFx(ref ambientFxA, 0.12f, dt)) Fx.Fire(Pos + Vector3.up * (height * 0.6f) + UnityEngine.Random.insideUnitSphere * 0.4f, 1, 0.2f, 0.7f, 0.12f);
                    break;
                case EnemyKind.HammerWarden:
                    if (st == S.Windup && AmbientFx(ref ambientFxA, 0.35f, dt)) Fx.Glow(Pos + Vector3.up * 1.6f + transform.forward * 0.4f, Art.Hex("ffb04a"), 1, 0.15f, 0.5f, 0.06f, 0.3f);
                    break;
                case EnemyKind.CinderDrake:
                    if (AmbientFx(ref ambientFxA, 0.08f, dt)) Fx.Fire(Pos + Vector3.up * 0.8f, 1, 0.15f, 0.5f, 0.1f);
                    break;
                case EnemyKind.SlagPriest:
                    if (AmbientFx(ref ambientFxA, 0.05f, dt)) Fx.Glow(Pos + Vector3.up * (height + 0.2f) + UnityEngine.Random.insideUnitSphere * 0.4f, Art.Hex("ff7a2a"), 1, 0.05f, 0.4f, 0.07f, 0.7f);
                    break;
                case EnemyKind.ChronoSentry:
                    if (AmbientFx(ref ambientFxA, 0.05f, dt)) Fx.Glow(Pos + Vector3.up * (height * 0.6f) + UnityEngine.Random.insideUnitSphere * 0.6f, Art.Hex("ffe08a"), 1, 0.05f, -0.4f, 0.06f, 0.8f);
                    break;
                case EnemyKind.EchoBlade:
                    if (moving && AmbientFx(ref ambientFxA, 0.3f, dt)) Fx.Glow(Pos + Vector3.up * 1f, Art.Hex("8ff3ff"), 1, 0.2f, 0f, 0.07f, 0.35f);
                    break;
                case EnemyKind.HourglassGolem:
                    if (AmbientFx(ref ambientFxA, 0.15f, dt)) Fx.Dust(Pos + Vector3.up * (height * 0.5f), 1, 0.2f, new Color(0.95f, 0.85f, 0.6f, 0.75f));
                    break;
                case EnemyKind.SandWraith:
                    // SandWraith emits no dust while burrowed.
                    if (!burrowed && AmbientFx(ref ambientFxA, 0.12f, dt)) Fx.Dust(Pos + Vector3.up * 0.4f, 1, 0.6f, new Color(0.9f, 0.8f, 0.55f, 0.7f));
                    break;
                case EnemyKind.Totem:
                    // The flair is visible only when the player is within 18 units. Resetting the
                    // world rotation to identity every frame keeps it from turning with the body.
                    // The pulse is a subtle ±1.5%.
                    if (flairA != null) { flairA.gameObject.SetActive(Player.I != null && (Player.I.Pos - Pos).sqrMagnitude < 18f * 18f); flairA.localScale = Vector3.one * (1f + 0.015f * Mathf.Sin(t * 3f)); flairA.rotation = Quaternion.identity; }
                    break;
                case EnemyKind.BalloonBomber:
                    if (flairA != null) flairA.localPosition = new Vector3(Mathf.Sin(t * 1.3f) * 0.08f, 2.6f + Mathf.Sin(t * 2.1f) * 0.1f, 0) * flairScale;
                    break;
                case EnemyKind.Jester:
                    // Windup slows the glow interval from 0.04 to 0.4, and each glow picks one of
                    // two colours with equal odds.
                    if (AmbientFx(ref ambientFxA, st == S.Windup ? 0.4f : 0.04f, dt)) Fx.Glow(Pos + Vector3.up * UnityEngine.Random.Range(0.8f, height) + UnityEngine.Random.insideUnitSphere * 0.5f, UnityEngine.Random.value < 0.5f ? Art.Hex("ff4a8a") : Art.Hex("ffd34a"), 1, 0.05f, 0.4f, 0.07f, 0.6f);
                    break;
                case EnemyKind.Puppeteer:
                    if (AmbientFx(ref ambientFxA, 0.05f, dt)) Fx.Glow(Pos + Vector3.up * (height + 0.4f) + UnityEngine.Random.insideUnitSphere * 0.5f, Art.Hex("d86aff"), 1, 0.05f, -0.3f, 0.06f, 0.7f);
                    break;
                case EnemyKind.VineLasher:
                    if (AmbientFx(ref ambientFxA, 0.03f, dt)) Fx.Burst(Pos + Vector3.up * height * 0.8f, Art.Hex("6ac84a"), 1, 0.6f, 0.06f, 0.6f, 1.2f);
                    break;
                case EnemyKind.SporeStrider:
                    if (AmbientFx(ref ambientFxA, 0.05f, dt)) Fx.Smoke(Pos + Vector3.up * 0.6f, 1, 0.2f, new Color(0.7f, 0.9f, 0.4f, 0.55f));
                    break;
                case EnemyKind.MantisReaver:
                    if (st == S.Windup && AmbientFx(ref ambientFxA, 0.3f, dt)) Fx.Glow(Pos + Vector3.up * 1.4f + transform.forward * 0.5f, Art.Hex("8aff6a"), 1, 0.1f, 0.1f, 0.06f, 0.3f);
                    break;
                case EnemyKind.BloomMother:
                    if (AmbientFx(ref ambientFxA, 0.06f, dt)) Fx.Glow(Pos + Vector3.up * (height * 0.7f) + UnityEngine.Random.insideUnitSphere * 0.7f, rareId == RareId.Veridia ? Art.Hex("ff6ad8") : Art.Hex("ffb0e0"), 1, 0.05f, 0.4f, 0.07f, 0.9f);
                    break;
                case EnemyKind.StarHunter:
                    if (moving && AmbientFx(ref ambientFxA, 0.25f, dt)) Fx.Glow(Pos + Vector3.up * 0.6f, Art.Hex("ffe08a"), 1, 0.2f, 0.2f, 0.06f, 0.4f);
                    break;
                case EnemyKind.CometWisp:
                    if (AmbientFx(ref ambientFxA, 0.3f, dt)) Fx.Fire(Pos + Vector3.up * 1.2f, 1, 0.15f, 0.6f, 0.12f);
                    break;
                case EnemyKind.AstralSeer:
                    if (AmbientFx(ref ambientFxA, 0.06f, dt)) Fx.Glow(Pos + Vector3.up * (height + 0.2f) + UnityEngine.Random.insideUnitSphere * 0.4f, Art.Hex("b8a8ff"), 1, 0.05f, 0.3f, 0.07f, 0.6f);
                    break;
                case EnemyKind.Siren:
                    if (AmbientFx(ref ambientFxA, st == S.Windup ? 0.3f : 0.05f, dt)) Fx.Glow(Pos + Vector3.up * UnityEngine.Random.Range(0.6f, height) + UnityEngine.Random.insideUnitSphere * 0.6f, Art.Hex("8ff3ff"), 1, 0.05f, 0.5f, 0.07f, 0.6f);
                    break;
                case EnemyKind.ShellbackCrab:
                    if (moving && AmbientFx(ref ambientFxA, 0.25f, dt, 2)) Fx.Splash(Pos, 2, 1.2f);
                    break;
                case EnemyKind.SandShark:
                    if (!burrowed && moving && AmbientFx(ref ambientFxA, 0.35f, dt)) Fx.Dust(Pos, 1, 1.6f, Game.CurrentMapDust);
                    break;
                case EnemyKind.GraveKnight:
                    if (AmbientFx(ref ambientFxA, 0.035f, dt)) Fx.Smoke(Pos + Vector3.up * height * 0.88f + transform.forward * 0.25f, 1, 0.15f, new Color(0.6f, 0.95f, 0.95f, 0.45f));
                    if (moving && AmbientFx(ref ambientFxB, 0.3f, dt)) Fx.Frost(Pos + Vector3.up * 0.1f, 1, 0.3f);
                    break;
                case EnemyKind.BoneCrawler:
                    if (!burrowed && moving && AmbientFx(ref ambientFxA, 0.3f, dt)) Fx.Dust(Pos, 1, 1.4f, new Color(0.9f, 0.88f, 0.8f, 0.8f));
                    break;
                case EnemyKind.MarionetteKnight:
                    // A glow appears at a random point on the line from the knight's head to just
                    // above the nearest Puppeteer's head, drawing a faint string between them.
                    // With no Puppeteer, nothing is drawn.
                    Enemy pup = NearestPuppeteer();
                    if (pup != null && AmbientFx(ref ambientFxA, 1f / 3f, dt))
                    {
                        Vector3 ph1 = Pos + Vector3.up * height, ph2 = pup.Pos + Vector3.up * (pup.height + 0.6f);
                        Fx.Glow(Vector3.Lerp(ph1, ph2, UnityEngine.Random.value), Art.Hex("e8b8ff"), 1, 0.02f, 0f, 0.05f, 0.2f);
                    }
                    break;
                case EnemyKind.OrreryWarden:
                    // One cooldown is shared by all orbs, so at most one orb hit lands per 0.6
                    // seconds.
                    orbHitT -= dt;
                    var tgt = Player.I;
                    for (i = 0; i < flairParts.Count; i++)
                        if (flairParts[i] != null)
                        {
                            // Orbit radius grows 1.3 per ring from 2.6, or 4.4 for rares: 2.6, 3.9
                            // and 5.2 for the first three.
                            float orR = (rare ? 4.4f : 2.6f) + i * 1.3f;
                            // Angular speed falls by 0.35 per ring and alternates direction: ring
                            // 0 turns at +1.6 rad/s, ring 1 at −1.25 and ring 2 at +0.9. The i·2.1
                            // offset staggers their starting angles.
                            float op = t * (1.6f - i * 0.35f) * (i % 2 == 0 ? 1f : -1f) + i * 2.1f;
                            Vector3 off = new Vector3(Mathf.Cos(op), 0, Mathf.Sin(op)) * orR;
                            // Setting world position instead of local keeps the orbit independent
                            // of the body's rotation.
                            flairParts[i].position = Pos + off + Vector3.up * 1.3f;
                            // Orbs deal no damage on puppet copies, in the default or Return
                            // state, or when the player is missing or dead. The hit test measures
                            // from the orb's ground point Pos+off, without the 1.3 lift, to the
                            // player, within 0.7 plus the player's radius.
                            if (!puppet && orbHitT <= 0f && st != default(S) && st != S.Return && tgt != null && !tgt.dead)
                                if ((tgt.Pos - (Pos + off)).magnitude < 0.7f + tgt.radius)
                                {
                                    orbHitT = 0.6f;
                                    // Orb hits deal 60% of dmg, directed from the orb centre
                                    // toward the player.
                                    DealDamage(tgt, dmg * 0.6f, tgt.Pos - (Pos + off), 6f);
                                    ImpactFlash.Spawn(Pos + off + Vector3.up, Art.Hex("b8a8ff"), 1f, 0.1f);
                                }
                        }
                    break;
                case EnemyKind.Banshee:
                    if (AmbientFx(ref ambientFxA, 0.1f, dt)) Fx.Glow(Pos + Vector3.up * UnityEngine.Random.Range(0.3f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.3f, Art.Hex("bffff8"), 1, 0.05f, 0.3f, 0.07f, 0.6f);
                    break;
            }
        }

        /// <summary>
        /// The iterator runs lazily: the snapshot is taken on the first MoveNext, not at the call.
        /// The finally block releases it when enumeration ends or the enumerator is disposed, which
        /// foreach does. Distance is horizontal only and includes the unit's radius: with r = 5 and
        /// a unit radius of 0.5, a unit 5.4 away is yielded.
        /// </summary>
        static IEnumerable<Unit> HostilesIn(Vector3 c, float r)
        {
            var all = Combat.Snapshot();
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Unit u = all[i];
                    // Only units that Combat reports as hostile to the enemy team are considered.
                    if (!Combat.Hostile(Team.Enemy, u)) continue;
                    Vector3 d = u.Pos - c;
                    d.y = 0f;
                    if (d.magnitude <= r + u.radius) yield return u;
                }
            }
            finally
            {
                Combat.Release(all);
            }
        }
    }
}
