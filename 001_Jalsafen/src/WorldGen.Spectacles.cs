/*
 * Animates the world's set-piece spectacles each time it is called with a time value t. Sun shafts
 * are updated first, then every entry in the spectacles collection is switched on its integer kind
 * to drive its root transform, its optional orbit child transforms and its optional light. Most
 * motion is a pure function of t, and many rotations and bobs are snapped to fixed steps with
 * Floor or Round. A few kinds also use Time.deltaTime, keep a countdown in the entry's timer, or
 * use Random to spawn bolts, sound, shake, smoke or glow. Kinds with no matching case are left
 * untouched.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        private static void AnimateSpectacles(float t)
        {
            AnimateSunShafts(t);
            foreach (var s in spectacles)
            {
                // Unity's bool conversion on an object is false for a missing or destroyed
                // transform, so such entries are skipped instead of throwing.
                if (!s.t) continue;
                switch (s.kind)
                {
                    case 0: // CITADEL
                    {
                        // Clamping the sine to zero and raising it to the sixth power turns it
                        // into a brief spike on the positive half only: a sine of 0.9 gives about
                        // 0.53, and 0.5 gives about 0.016.
                        float flash = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 2.2f)), 6f);
                        // Yaw advances at 8 degrees per second but in 3-degree steps: at t = 1,
                        // Floor(2.67) * 3 gives 6 degrees.
                        s.t.localRotation = Quaternion.Euler(0, Mathf.Floor(t * 8f / 3f) * 3f, 12f);
                        s.t.localScale = Vector3.one * (1f + flash * 0.06f);
                        if (s.light) s.light.intensity = 3.4f + flash * 3.0f;
                        break;
                    }
                    case 1: // WATER ALTAR
                    {
                        // wv remaps the sine to 0..1, and the scale widens x and z by the same
                        // fraction that it shortens y, giving a squash rather than a uniform
                        // swell.
                        float wv = (Mathf.Sin(t * 0.9f) + 1f) * 0.5f;
                        s.t.localScale = new Vector3(1f + wv * 0.03f, 1f - wv * 0.03f, 1f + wv * 0.03f);
                        if (s.light) s.light.intensity = 2.6f + wv * 1.6f;
                        break;
                    }
                    case 2: // THRONE
                    {
                        // The root steps at 60 degrees per second and orbit[0] counter-steps at
                        // 90, both in 7.5-degree increments.
                        s.t.localRotation = Quaternion.Euler(0, Mathf.Floor(t * 60f / 7.5f) * 7.5f, 0);
                        if (s.orbit != null && s.orbit[0])
                            s.orbit[0].localRotation = Quaternion.Euler(0, -Mathf.Floor(t * 90f / 7.5f) * 7.5f, 0);
                        // The timer counts real frame time, independent of t. The light eases back
                        // toward 1.5 at 20 units per second, so a strike's value of 12 fades in
                        // about half a second.
                        s.timer -= Time.deltaTime;
                        if (s.light) s.light.intensity = Mathf.MoveTowards(s.light.intensity, 1.5f, Time.deltaTime * 20f);
                        if (s.timer <= 0f)
                        {
                            // The next strike is set 1.5 to 4 seconds ahead, and the bolt runs
                            // from a random point 30 units above and up to 6 units aside of the
                            // spot 22 units over the center, down to that spot.
                            s.timer = Random.Range(1.5f, 4f);
                            Vector3 top = s.center + Vector3.up * 22f;
                            Bolt.Spawn(top + new Vector3(Random.Range(-6f, 6f), 30f, Random.Range(-6f, 6f)), top, 0.45f, 0.35f);
                            if (s.light) s.light.intensity = 12f;
                            Player pl = Player.I;
                            // Sound and camera shake fire only when a player exists within 40
                            // units of the center.
                            if (pl && (pl.Pos - s.center).magnitude < 40f)
                            {
                                Sfx.Play("heavy", 0.35f, 0.08f);
                                PixelCamera.Shake(0.08f);
                            }
                        }
                        break;
                    }
                    case 3: // EYES
                    {
                        // The bob is quantized to sixteenths: Round(sin * 6) / 16 gives thirteen
                        // heights between -0.375 and +0.375.
                        s.t.localPosition = s.basePos + Vector3.up * Mathf.Round(Mathf.Sin(t * 0.8f) * 6f) / 16f;
                        s.t.localRotation = Quaternion.Euler(0, Mathf.Floor(t * 20f / 5f) * 5f, 8f);
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                {
                                    // Index spacing i * 2π / n keeps orbiters evenly apart; four
                                    // of them sit 90 degrees apart on a 7.5-unit circle at 0.4
                                    // rad/s. World position is set here, not local position.
                                    float ang = t * 0.4f + i * Mathf.PI * 2f / s.orbit.Length;
                                    s.orbit[i].position = s.center + new Vector3(Mathf.Cos(ang) * 7.5f, 4f + Mathf.Sin(t * 1.3f + i) * 1.5f, Mathf.Sin(ang) * 7.5f);
                                }
                        if (s.light) s.light.intensity = 3.2f + Mathf.Sin(t * 3f) * 0.6f;
                        break;
                    }
                    case 4: // LEVIATHAN
                    {
                        // The squared distance against 60 * 60 avoids a square root. The entry
                        // stays frozen while a player is farther than 60 units, and still animates
                        // when there is no player.
                        if (Player.I && (Player.I.Pos - s.basePos).sqrMagnitude > 60 * 60) break;
                        // phase offsets the bob per entry so several of these do not move
                        // together, and the height steps in sixteenths up to ±0.5.
                        s.t.position = s.basePos + Vector3.up * (Mathf.Round(Mathf.Sin(t * 0.7f + s.phase) * 8f) / 16f);
                        break;
                    }
                    case 5: // SPHERE DOME
                    {
                        // World rotation, not local, at 60 degrees per second in 15-degree steps.
                        s.t.rotation = Quaternion.Euler(0, Mathf.Floor(t * 60f / 15f) * 15f, 0);
                        s.t.localScale = Vector3.one * (1f + 0.08f * Mathf.Sin(t * 3f));
                        break;
                    }
                    case 6: // TRIPLE MOON ARRAY
                    {
                        // Each orbit ring turns about its own axis in 3-degree steps: index 0 yaws
                        // at 24 degrees per second, index 1 pitches at 18, and every later index
                        // rolls at -30.
                        float pv = (Mathf.Sin(t * 1.4f) + 1f) * 0.5f;
                        s.t.localScale = Vector3.one * (1f + pv * 0.05f);
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                    s.orbit[i].localRotation = (i == 0 ? Quaternion.Euler(0, Mathf.Floor(t * 24f / 3f) * 3f, 0)
                                                              : i == 1 ? Quaternion.Euler(Mathf.Floor(t * 18f / 3f) * 3f, 0, 0)
                                                              : Quaternion.Euler(0, 0, Mathf.Floor(-t * 30f / 3f) * 3f));
                        if (s.light) s.light.intensity = 3.4f + pv * 1.4f;
                        break;
                    }
                    case 17:
                    {
                        // Unlike most kinds, the yaw here is continuous at 10 degrees per second
                        // under a fixed 12-degree tilt.
                        s.t.localPosition = s.basePos + Vector3.up * Mathf.Sin(t * 0.5f) * 0.4f;
                        s.t.localRotation = Quaternion.Euler(12f, t * 10f, 0);
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                {
                                    // The slot angle depends only on the index, so orbiters never
                                    // drift around the ring. Only the radius breathes, 5.2 ± 0.25,
                                    // and each orbiter is yawed by its own slot angle.
                                    float ang = (float)i / s.orbit.Length * Mathf.PI * 2f;
                                    float rad = 5.2f + 0.25f * Mathf.Sin(t * 1.3f + i);
                                    s.orbit[i].localPosition = new Vector3(Mathf.Cos(ang) * rad, Mathf.Sin(t * 0.9f + i) * 0.15f, Mathf.Sin(ang) * rad);
                                    s.orbit[i].localRotation = Quaternion.Euler(0, -ang * Mathf.Rad2Deg, 0);
                                }
                        if (s.light) s.light.intensity = 2.6f + 0.5f * Mathf.Sin(t * 1.1f);
                        break;
                    }
                    case 16: // B-C8  BLOOD BASIN
                    {
                        // wv swings between 0.4 and 1.0, plus a 2% chance each frame of a 0.4
                        // surge, so how often it surges depends on frame rate.
                        float wv = 0.7f + 0.3f * Mathf.Sin(t * 1.4f) + (Random.value < 0.02f ? 0.4f : 0f);
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i]) s.orbit[i].localScale = new Vector3(1.1f, 0.8f, 0.5f) * wv;
                        if (s.light) s.light.intensity = 2.2f * wv + 0.4f;
                        // Smoke appears on about a quarter of frames, at a point 10 units along
                        // the spectacle's rotated forward axis and 2.2 units up, jittered ±1
                        // sideways.
                        if (Random.value < 0.25f)
                            Fx.Smoke(s.center + s.t.rotation * new Vector3(Random.Range(-1f, 1f), 2.2f, 10f), 1, 0.5f, new Color(0.35f, 0.32f, 0.32f, 0.5f));
                        break;
                    }
                    case 15: // B-C7  SPIRIT FLAMES
                    {
                        // Index 0 stretches with fv and every other orbiter with -fv, so the
                        // flames rise and fall in opposite phase.
                        float fv = Mathf.Sin(t * 1.6f);
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                    s.orbit[i].localScale = new Vector3(1f, 1f + 0.25f * (i == 0 ? fv : -fv), 1f);
                        s.t.localScale = new Vector3(1f, 1f, 1f + 0.08f * Mathf.Sin(t * 4f));
                        if (s.light) s.light.intensity = 2.6f + 0.9f * Mathf.Max(0f, fv);
                        if (Random.value < 0.4f)
                            Fx.Glow(s.t.position + new Vector3(Random.Range(-0.6f, 0.6f), 0.4f, Random.Range(-1.2f, 1.2f)), Art.Hex("ffb04a"), 1, 0.05f, 1.6f, 0.07f, 0.8f);
                        break;
                    }
                    case 14: // B-C6  HOURGLASS ARRAY
                    {
                        // Each 32.5-second cycle has 30 seconds of falling sand followed by a
                        // 2.5-second flip, and ep counts completed cycles. At t = 45, lp = 12.5,
                        // fall ≈ 0.417 and ep = 1.
                        const float cyc = 32.5f; float lp = Mathf.Repeat(t, cyc); float fall = Mathf.Clamp01(lp / 30f);
                        int ep = Mathf.FloorToInt(t / cyc);
                        float fl = lp > 30f ? Mathf.SmoothStep(0f, 1f, (lp - 30f) / 2.5f) : 0f;
                        s.t.localPosition = s.basePos + Vector3.up * Mathf.Sin(t * 0.6f) * 0.25f;
                        // Roll is ep * 180 plus the smoothed flip fraction times 180, so the flip
                        // ends exactly at the next cycle's starting angle and no jump occurs.
                        s.t.localRotation = Quaternion.Euler(0, t * 6f, (ep * 180f + fl * 180f) % 360f);
                        if (s.orbit != null && s.orbit.Length >= 3)
                        {
                            // On odd cycles the body is upside down, so the fill fractions swap
                            // roles. At t = 45, flip is true, a = 0.417 and b = 0.583; on even
                            // cycles a runs from 1 to 0 instead.
                            bool flip = ep % 2 == 1;
                            float a = flip ? fall : 1f - fall, b = 1f - a;
                            HourglassSand(s.orbit[0], a, true, !flip);
                            HourglassSand(s.orbit[1], b, false, flip);
                            // The third orbit entry is visible only while sand falls and is hidden
                            // during the flip.
                            if (s.orbit[2]) s.orbit[2].gameObject.SetActive(lp < 30f);
                        }
                        if (s.light) s.light.intensity = 2.4f + 0.4f * Mathf.Sin(t * 1.3f);
                        break;
                    }
                    case 13: // B-H8  REWARD ORRERY
                    {
                        s.t.localRotation = Quaternion.Euler(0, t * 14f, 0);
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                {
                                    // Only y is rewritten, so each orbiter keeps its placed x and
                                    // z and bobs at 2.2 ± 0.5 in twelfths.
                                    Vector3 p2 = s.orbit[i].localPosition;
                                    p2.y = 2.2f + Mathf.Round(Mathf.Sin(t * 2.2f + i * 1.3f) * 6f) / 12f;
                                    s.orbit[i].localPosition = p2;
                                }
                        if (s.light) s.light.intensity = 2.4f + 0.4f * Mathf.Sin(t * 3f);
                        break;
                    }
                    case 12: // B-H7  CHAOS CRYSTAL
                    {
                        // step is a sawtooth with a period of about 1.11 seconds. pv gives a full
                        // pulse over 0..0.12 and a 70% pulse over 0.22..0.34, and is zero
                        // otherwise.
                        float step = Mathf.Repeat(t * 0.9f, 1f);
                        float pv = step < 0.12f ? Mathf.Sin(step / 0.12f * Mathf.PI)
                                 : (step > 0.22f && step < 0.34f) ? Mathf.Sin((step - 0.22f) / 0.12f * Mathf.PI) * 0.7f : 0f;
                        s.t.localScale = Vector3.one * (1f + 0.18f * pv);
                        if (s.light) s.light.intensity = 2.2f + 1.6f * pv;
                        // The second pulse peaks at 0.7, so glow bursts can only come near the top
                        // of the first pulse.
                        if (pv > 0.9f && Random.value < 0.5f)
                            Fx.Glow(s.t.position, Art.Hex("ff8ae0"), 3, 0.6f, 1.2f, 0.1f, 0.8f);
                        break;
                    }
                    case 11: // B-H6  CHAOS CORE
                    {
                        s.t.localScale = Vector3.one * (1f + 0.06f * Mathf.Sin(t * 2.2f));
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                    s.orbit[i].localRotation = Quaternion.Euler(0, t * (22f - i * 6f) * (i % 2 == 0 ? 1f : -1f), 0);
                        if (s.light) s.light.intensity = 2.6f + 0.4f * Mathf.Sin(t * 2.2f);
                        break;
                    }
                    case 10: // B-H5  POISON LAKE
                    {
                        float sw = Mathf.Sin(t * 1.1f);
                        // The body sways ±0.5 sideways and dips by up to 0.12 at both ends of the
                        // swing, with a roll of up to 14 degrees that follows the same sine.
                        s.t.localPosition = s.basePos + new Vector3(sw * 0.5f, -Mathf.Abs(sw) * 0.12f, 0);
                        s.t.localRotation = Quaternion.Euler(0, 0, sw * 14f);
                        if (s.light)
                        {
                            s.light.intensity = 2.2f + 0.6f * Mathf.Sin(t * 2.6f);
                            // The light is moved every frame to 0.6 units below the swinging
                            // body's local position.
                            s.light.transform.localPosition = s.t.localPosition - Vector3.up * 0.6f;
                        }
                        if (Random.value < 0.2f)
                            Fx.Glow(s.t.position, Art.Hex("bff8ff"), 1, 0.2f, 0.6f, 0.08f, 0.8f);
                        break;
                    }
                    case 9: // B-H4  LAVA POOL
                    {
                        // The slow sine has a period of about 11.4 seconds. Light and orbit[0]
                        // only grow on its positive half and rest at their base values otherwise.
                        float lw = Mathf.Sin(t * 0.55f);
                        s.t.localScale = new Vector3(1f, 1f + 0.05f * lw, 1f + 0.03f * lw);
                        if (s.light) s.light.intensity = 2.2f + 0.9f * Mathf.Max(0f, lw);
                        if (s.orbit != null && s.orbit.Length > 0 && s.orbit[0])
                            s.orbit[0].localScale = new Vector3(1.4f, 0.25f, 1.4f) * (1f + 0.12f * Mathf.Max(0f, lw));
                        break;
                    }
                    case 8: // B-H2  MIRROR SEA + PAIRED SHIPS
                    {
                        s.t.localScale = new Vector3(1f, 1.6f, 1f) * (1f + 0.08f * Mathf.Sin(t * 3.1f));
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                {
                                    // Odd indices form the inner group, moving at rate MirrorSea
                                    // on radius 5.2 at height 6.5. Even indices move at 0.25 rad/s
                                    // on radius 7.4 at height 3.2. All are phased evenly by index
                                    // across the whole array.
                                    bool pb = i % 2 == 1;
                                    float sp = t * (pb ? MirrorSea : 0.25f) + i * (Mathf.PI * 2f / s.orbit.Length);
                                    float er = pb ? 5.2f : 7.4f;
                                    s.orbit[i].localPosition = new Vector3(Mathf.Cos(sp) * er,
                                        (pb ? 6.5f : 3.2f) + Mathf.Round(Mathf.Sin(t * 0.9f + i) * 6f) / 16f, Mathf.Sin(sp) * er);
                                    // Yaw follows the path angle so each orbiter's heading turns
                                    // with its position, while a roll of up to 6 degrees rocks it
                                    // per index.
                                    s.orbit[i].localRotation = Quaternion.Euler(0, -sp * Mathf.Rad2Deg + 90f, Mathf.Sin(t + i) * 6f);
                                }
                        if (s.light) s.light.intensity = 2.6f + 0.5f * Mathf.Sin(t * 2.3f);
                        break;
                    }
                    case 7: // B-H3  TOWER ONE
                    {
                        // Two unrelated slow rates make the small pitch and roll wobble avoid an
                        // obvious repeat, and adding the index to the phase keeps the orbiters
                        // from swinging in unison.
                        s.t.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.6f) * 1.5f, 0, Mathf.Sin(t * 0.45f) * 1.8f);
                        if (s.orbit != null)
                            for (int i = 0; i < s.orbit.Length; i++)
                                if (s.orbit[i])
                                    s.orbit[i].localRotation = Quaternion.Euler(Mathf.Sin(t * 1.4f + i) * 10f, 0, Mathf.Cos(t * 1.1f + i) * 10f);
                        if (s.light) s.light.intensity = 2.4f + 0.4f * Mathf.Sin(t * 1.7f);
                        break;
                    }
                }
            }
        }
    }
}
