/*
 * Drives the scene's lighting each frame: a directional sun, trilight ambient colours, a global
 * URP post-processing volume, nearby torch lights and weather particles around the player. Awake
 * creates the sun and the volume profile and tunes the URP asset. Update then advances the hour,
 * derives Darkness and a golden-hour weight, and applies the shared sun, ambient and per-map
 * tints. After that, the Lodestar or Elysium routines replace sun and ambient with their own keyed
 * looks. The post stack is graded next, and the Elysium grade runs last so its shadow tint and
 * reflection values win. Each map routine writes shader globals and resets them when the player
 * leaves that map, so later maps start from neutral values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Random = UnityEngine.Random;

namespace Jalsafen
{
    /// Day/night cycle: a directional sun driven by a wall clock (DayLength seconds per day),
    /// trilight ambient, a URP post stack graded from day to night, torch lights that fade in
    /// after dusk, per-map colour moods and weather particles, and the Elysium and Lodestar
    /// maps' own keyed lighting.
    public class DayNight : MonoBehaviour
    {
        /// <summary>
        /// Update adds 24 / DayLength hours per second, so 480 gives 0.05 hours a second, or one
        /// in-game hour every 20 seconds. Zero would divide by zero.
        /// </summary>
        public float DayLength = 480f; // seconds for a full day
        /// <summary>
        /// Fractional hour in 0..24. Update wraps it and bumps day. On Elysium it is overwritten
        /// each frame from ElyClock.HourOf while elyHourHeld is false.
        /// </summary>
        public float hour = 8.5f;      // world starts in morning
        /// <summary>
        /// Only the per-frame wrap past 24 increments this. The F3 skip wraps with modulo and
        /// leaves day unchanged.
        /// </summary>
        public int day = 1;

        /// <summary>
        /// Property IDs are hashed once here so the per-frame SetGlobal calls skip string lookups.
        /// ElysiumStateOff writes every one of these back to an off value except the night map
        /// pair, which lives on materials.
        /// </summary>
        private static readonly int ElyOnId = Shader.PropertyToID("_ElyOn");
        private static readonly int ElyClockId = Shader.PropertyToID("_ElyClock");
        private static readonly int ElyLookId = Shader.PropertyToID("_ElyLook");
        private static readonly int ElyBossId = Shader.PropertyToID("_ElyBoss");
        private static readonly int ElyLightsId = Shader.PropertyToID("_ElyLights");
        private static readonly int ElyNightMapId = Shader.PropertyToID("_ElyNightMap");
        private static readonly int ElyNightId = Shader.PropertyToID("_ElyNight");

        /// <summary>
        /// Eight all-zero entries written to _ElyLights when leaving Elysium.
        /// </summary>
        private static readonly Vector4[] ElyNoLights = new Vector4[8];
        /// <summary>
        /// Static so the static Night01, Warm01 and ElyLookT properties can read them. ElysiumClock
        /// refreshes them each Elysium frame. 600 is the clock value used when Ely is switched off
        /// and the value restored on leaving.
        /// </summary>
        private static float elyNight01, elyWarm01, elyT = 600f;
        /// <summary>
        /// elyStateSet marks that Elysium globals were written and must be cleared. elyLit is
        /// raised by ElysiumLight and consumed by ElysiumGrade, so the grade only runs on frames
        /// whose key was just updated.
        /// </summary>
        private bool elyStateSet, elyLit;
        /// <summary>
        /// Frame count at which ElyLight's load serial last changed; the backstop tile pass waits
        /// 120 frames past it.
        /// </summary>
        private int elyTilesAt;
        /// <summary>
        /// 0 before the first tile pass, 1 after it, 2 after the backstop. Past 1, nothing more
        /// runs until the serial changes.
        /// </summary>
        private int elyTilesPass;
        // The load serial the night tile pass last walked for.
        private int elyTilesSerial = -1;

        /// <summary>
        /// Registry of torch lights filled from outside. Update drops destroyed entries while
        /// walking it backwards.
        /// </summary>
        public static readonly List<Light> Torches = new List<Light>();
        /// <summary>
        /// Torches chosen at the last 0.3s pick. Membership decides whether a light's weight eases
        /// toward 1 or 0.
        /// </summary>
        private readonly HashSet<Light> torchWant = new HashSet<Light>();
        // Per-light brightness weight: eased towards 1 for picked torches and towards 0 for
        // the rest, so a torch leaving the picked set fades out over 0.45s.
        private readonly Dictionary<Light, float> torchWeight = new Dictionary<Light, float>();
        /// <summary>
        /// Scratch list of (squared distance, light) pairs reused for every pick to avoid a new
        /// list each time.
        /// </summary>
        private readonly List<KeyValuePair<float, Light>> torchNear = new List<KeyValuePair<float, Light>>();
        /// <summary>
        /// Starts at zero so the first Update picks torches straight away.
        /// </summary>
        private float torchPickT = 0f;
        private float elyHourSet = -1f;
        private bool elyHourHeld = false;
        /// <summary>
        /// Set in Awake; with several instances the last one to wake is the one held here.
        /// </summary>
        public static DayNight I;

        /// <summary>
        /// Created in Awake. Each frame Update writes its rotation, colour, intensity and shadow
        /// strength; the Lodestar and Elysium routines then overwrite those on their maps.
        /// </summary>
        Light sun;
        Volume volume;
        /// <summary>
        /// Components of the runtime volume profile built in Awake. Update overrides most of their
        /// values every frame.
        /// </summary>
        Bloom bloom;
        ColorAdjustments color;
        Vignette vignette;
        Tonemapping tone;
        WhiteBalance wb;
        SplitToning split;
        ShadowsMidtonesHighlights smh;
        /// <summary>
        /// Null when the active pipeline is not a URP asset; the shadow setup in Awake and
        /// FitShadow are then skipped.
        /// </summary>
        UniversalRenderPipelineAsset urp;

        // Cascade border written to the URP asset.
        private const float ShadowBorder = 0.06f;
        /// <summary>
        /// Captured the first time any instance wakes, before Awake overwrites the asset's grading
        /// mode, so later instances still see the mode the build came with.
        /// </summary>
        private static bool? builtHdrGrading;
        /// <summary>
        /// True only when QaLook asks for HDR grading and either running in the editor or the build
        /// was HDR. When true, Update adds 12 contrast and 0.1 exposure.
        /// </summary>
        private bool hdrGrade;

        /// <summary>
        /// With this false, SelectiveBloom depends only on the QaLook bloom flags.
        /// </summary>
        private static readonly bool EmissivesRaised = false;
        /// <summary>
        /// Written by ShadowTint each frame, then overwritten by ElysiumGrade on Elysium, and reset
        /// to (1,1,1,1) in OnDisable when Lodestar state was set.
        /// </summary>
        private static readonly int ShadowTintId = Shader.PropertyToID("_JalsafenShadowTint");
        /// <summary>
        /// Luma-normalised so each tint has luma 1 and shifts hue without changing brightness. For
        /// (0.9, 0.94, 1.08) the luma is about 0.942, giving roughly (0.956, 0.998, 1.147).
        /// </summary>
        private static readonly Color TintDay = LumaNeutral(0.9f, 0.94f, 1.08f);
        private static readonly Color TintNight = LumaNeutral(0.95f, 0.95f, 1.02f);
        private static readonly Color TintAmber = LumaNeutral(0.95f, 0.9f, 1.06f);

        /// <summary>
        /// Countdown to the next firefly; reset to 0.12s after each spawn.
        /// </summary>
        private float fireflyT;
        /// <summary>
        /// Fractional particle accumulators for Due. Each map's chain uses them, so a leftover
        /// fraction below 1 carries over when the map changes.
        /// </summary>
        private float wxA, wxB;
        /// <summary>
        /// Countdown to the next ShadowBudget pick.
        /// </summary>
        private float budgetT;
        /// <summary>
        /// Torch lights given hard shadows at the last pick. They are switched back to no shadows
        /// before each new pick.
        /// </summary>
        private readonly List<Light> shadowed = new List<Light>();
        /// <summary>
        /// Set while Amberhold's split toning is applied, so AmberGrade restores the default tones
        /// once on the first frame elsewhere.
        /// </summary>
        private bool amberGraded;
        /// <summary>
        /// Counts down only while on Stormspire, so the first bolt comes 3 seconds into that map.
        /// </summary>
        private float flashT = 3f;
        /// <summary>
        /// Remaining flash time. Each bolt sets it to 0.18, and it scales the added sun intensity
        /// down to zero.
        /// </summary>
        private float flashLeft;
        /// <summary>
        /// Time.time at which thunder plays; -1 means none pending.
        /// </summary>
        private float thunderAt = -1f;

        /// <summary>
        /// 0 in full day, 1 at night, ramped over 5:00-7:30 and 17:30-20:00. It feeds the sun,
        /// ambient, torches, shadow tint and ClockText. On Elysium it still follows the hour that
        /// Update takes from ElyClock.
        /// </summary>
        public float Darkness { get; private set; }

        // ----------------------------------------------------------------------------------
        //  Elysium: its own clock, sun and grade. ElyClock.T drives everything here: day,
        //  the red sky (795-975), into violet (975-1005), the black hour (1005-1012), the
        //  turn (1012-1020), held until 1680, first light (1680-1740), then back to day.
        // ----------------------------------------------------------------------------------
        private static readonly ElyKey ElyDayKey = EK("fff1d6", 1.15f,  52f, 100f,
            "4a5aa8", "9ec4ff", "a8c49a", "3a5a44");
        /// <summary>
        /// EK arguments run: sun, intensity, pitch, yaw, shadow, sky, equator, ground, then
        /// optional post saturation, warmth and exposure. This key matches the day key except for
        /// sun colour and pitch (36 against 52), so the day-to-red blend moves only the sun.
        /// </summary>
        private static readonly ElyKey ElyOmenKey = EK("ffd8a0", 1.15f,  36f, 100f,
            "4a5aa8", "9ec4ff", "a8c49a", "3a5a44");
        /// <summary>
        /// Drops intensity to 1.0, lowers the sun to 30 degrees and swings its yaw to 118.
        /// </summary>
        private static readonly ElyKey ElyMagicKey = EK("f8c4b0", 1.0f,  30f, 118f,
            "5a3a8a", "b8a0c8", "d0a890", "4a3a3a");
        /// <summary>
        /// Same intensity, pitch and yaw as the magic key; the turn only changes colours.
        /// </summary>
        private static readonly ElyKey ElyTurnKey = EK("dcc4d4", 1.0f,  30f, 118f,
            "4a4a8a", "a8a8d8", "c0aab8", "4a4256");
        /// <summary>
        /// Used only through ElyNightAt, which UpdateElyKey mixes in by the night weight. Its 0.62
        /// intensity holds until 1590, when ElyNightAt replaces it with a ramp from 1.1.
        /// </summary>
        private static readonly ElyKey ElyNightKey = EK("b9b4e8", 0.62f,  54f, 100f,
            "241028", "3d3654", "4a3340", "6a2e22");
        /// <summary>
        /// The only key with non-zero post values. Saturation -18 and warmth -6 reach ElysiumGrade,
        /// where -18 becomes a 0.82 saturation factor.
        /// </summary>
        private static readonly ElyKey ElyFirstKey = EK("ffe4d8", 0.95f,  32f, 100f,
            "4a5a9a", "c8b0d0", "d0c0b8", "4a4a40", -18f, -6f);

        /// <summary>
        /// When the "ely" switch is off, the clock pins at 600, the night level stays 0, and the
        /// pulses, iOS lifts and ink rims are skipped.
        /// </summary>
        private static bool ElyOff => LiveConfig.Off("ely");

        // Ely's clock, read once for the frame; zero off the Elysium map.
        public static float Night01 =>
            World.Map == MapId.Elysium ? elyNight01 : 0f;
        /// <summary>
        /// The map check keeps a stale value from leaking, since these statics are only refreshed
        /// on Elysium frames.
        /// </summary>
        public static float Warm01 =>
            World.Map == MapId.Elysium ? elyWarm01 : 0f;
        /// <summary>
        /// Not gated on the map; reads 600 after ElysiumStateOff.
        /// </summary>
        public static float ElyLookT => elyT;

        /// <summary>
        /// Samples the clock once per frame into elyT so every Elysium routine this frame sees the
        /// same time.
        /// </summary>
        private void ElysiumClock()
        {
            float t = ElyOff ? 600f : ElyClock.T;
            elyT = t;
            // The night level is positional: it is sampled at the player, else the camera, else
            // the origin.
            Vector3 at = Player.I ? Player.I.Pos
                : PixelCamera.I ? PixelCamera.I.transform.position : Vector3.zero;
            elyNight01 = ElyOff ? 0f : ElyWorld.Night01At(at, t);
            // Warm into the red sky (965-975), held until 1740, cool back out over a minute.
            float w = t < 965f ? 0f : t < 975f ? (t - 965f) / 10f
                : t < 1740f ? 1f : 1f - Mathf.Clamp01((t - 1740f) / 60f);
            // Warmth gives way to night. At t = 970, w is 0.5; with a night level of 0.6 the
            // stored warmth is 0.5 × 0.4 = 0.2.
            elyWarm01 = w * (1f - elyNight01);
        }

        /// <summary>
        /// Piecewise timeline. The blends are linear except the turn, which uses SmoothStep. At t =
        /// 885 the factor is 90 / 180 = 0.5, half day and half red sky. At 1680 the key switches
        /// straight from the turn key to the first-light key with no blend. Past 1800, Mix returns
        /// the day key because its factor is at least 1.
        /// </summary>
        private static ElyKey ElyClockKey(float t)
        {
            if (t < 795f) return ElyDayKey;                                                     // day
            if (t < 975f)                                                                       // -> the red sky
                return Mix(ElyDayKey, ElyOmenKey, (t - 795f) / 180f);
            if (t < 1005f)                                                                      // red -> violet
                return Mix(ElyOmenKey, ElyMagicKey, (t - 975f) / 30f);
            if (t < 1012f) return ElyMagicKey;                                                  // the black hour
            if (t < 1020f)                                                                      // the turn
                return Mix(ElyMagicKey, ElyTurnKey,
                    Mathf.SmoothStep(0f, 1f, (t - 1012f) / 8f));
            if (t < 1680f) return ElyTurnKey;
            if (t < 1740f)                                                                      // first light
                return ElyFirstKey;
            return Mix(ElyFirstKey, ElyDayKey, (t - 1740f) / 60f);
        }

        // The night key; from 1590 its intensity eases from 1.1 down to 0.9.
        private static ElyKey ElyNightAt(float t)
        {
            // ElyKey is a struct, so k is a copy and the static night key never changes.
            ElyKey k = ElyNightKey;
            // Example: at t = 1635 the factor is 45 / 90 = 0.5, giving intensity 1.0. From 1680 it
            // stays at 0.9.
            if (t >= 1590f)
                k.intensity = Mathf.Lerp(1.1f, 0.9f, Mathf.Clamp01((t - 1590f) / 90f));
            return k;
        }

        // One live key: clock and place blended, the place cross-fading over LodeKeySeconds.
        private ElyKey elyKey;
        /// <summary>
        /// -1 means unset. The next UpdateElyKey then snaps to the current place with no fade.
        /// </summary>
        private int elyPlace = -1, elyPlaceFrom = -1;
        private float elyPlaceBlend = 1f;

        /// <summary>
        /// The post fields are offsets that ElysiumGrade adds to exposure, saturation and warmth.
        /// </summary>
        private struct ElyKey
        {
            public Color sun, shadow, sky, eq, ground;
            public float intensity, pitch, yaw;
            public float postSat, postWarm, postEV;
        }

        // Per-place accents. pitch <= 0 = unchanged.
        private struct ElyPlace
        {
            /// <summary>
            /// The has flags mark which accents apply, because a Color cannot be null. Colours
            /// whose flag is false are never read by Accent.
            /// </summary>
            public Color tint, shadow, nightGround;
            public bool hasTint, hasShadow, hasNightGround, golden;
            public float pitch;
        }
        /// <summary>
        /// Indexed by ElyPlaceAt's return value 0-8, so the row order must match that switch. Row 7
        /// carries only the golden flag.
        /// </summary>
        private static readonly ElyPlace[] ElyPlaces = {
            EP(null, null, -1f, null),                                // 0: no accent
            EP("fff1d6", "4a5aa8", -1f, "5a5060"),                    // 1: safe zone
            EP("f8f4e8", "3a5ab8", -1f, "6a5a70"),                    // 2: The Mirror Shallows
            EP("ffe8c0", null, 40f, null),                            // 3: The Unclaimed Blades
            EP("f4f8e8", "3a6a98", -1f, null),                        // 4: The Lotus Garden
            EP("f0f4ff", "4a5ac8", 54f, null),                        // 5: The Lattice of Halos
            EP("ffe4c4", null, -1f, null),                            // 6: The Unlatched Door
            EP(null, null, -1f, null, true),                          // 7: The Brink of Morning
            EP("fff8ec", null, -1f, null),                            // 8: The Dais of First Light
        };

        /// <summary>
        /// Replace the key's sun, shadow, sky, equator and ground colours at a golden place,
        /// weighted by how much of the frame is daylight.
        /// </summary>
        private static readonly Color GoldenSun    = C("ffb877");
        private static readonly Color GoldenShadow = C("8c7ad8");
        private static readonly Color GoldenSky    = C("c890b8");
        private static readonly Color GoldenEq     = C("d0a080");
        private static readonly Color GoldenGround = C("ffc8b0");

        /// <summary>
        /// The post arguments default to 0, and only the first-light key passes them.
        /// </summary>
        private static ElyKey EK(string sun, float intensity, float pitch, float yaw,
            string shadow, string sky, string eq, string ground,
            float postSat = 0f, float postWarm = 0f, float postEV = 0f) => new ElyKey {
                sun = C(sun), intensity = intensity, pitch = pitch, yaw = yaw,
                shadow = C(shadow), sky = C(sky), eq = C(eq), ground = C(ground),
                postSat = postSat, postWarm = postWarm, postEV = postEV,
            };

        /// <summary>
        /// The early returns hand back an endpoint unchanged for factors outside 0..1. Every field
        /// is assigned before return, so C# definite assignment refuses to compile if a new ElyKey
        /// field is not added here.
        /// </summary>
        private static ElyKey Mix(ElyKey a, ElyKey b, float t)
        {
            if (t <= 0f) return a;
            if (t >= 1f) return b;
            ElyKey k;
            k.sun    = Color.Lerp(a.sun, b.sun, t);
            k.shadow = Color.Lerp(a.shadow, b.shadow, t);
            k.sky    = Color.Lerp(a.sky, b.sky, t);
            k.eq     = Color.Lerp(a.eq, b.eq, t);
            k.ground = Color.Lerp(a.ground, b.ground, t);
            k.intensity = Mathf.Lerp(a.intensity, b.intensity, t);
            k.pitch     = Mathf.Lerp(a.pitch, b.pitch, t);
            k.yaw       = Mathf.Lerp(a.yaw, b.yaw, t);
            k.postSat  = Mathf.Lerp(a.postSat, b.postSat, t);
            k.postWarm = Mathf.Lerp(a.postWarm, b.postWarm, t);
            k.postEV   = Mathf.Lerp(a.postEV, b.postEV, t);
            return k;
        }

        /// <summary>
        /// A null hex string means that accent is absent; its has flag is then false and a fallback
        /// colour fills the field.
        /// </summary>
        private static ElyPlace EP(string tint, string shadow, float pitch, string nightGround, bool golden = false) => new ElyPlace {
            hasTint = tint != null, tint = tint != null ? C(tint) : Color.white,
            hasShadow = shadow != null, shadow = shadow != null ? C(shadow) : Color.white,
            pitch = pitch,
            hasNightGround = nightGround != null, nightGround = nightGround != null ? C(nightGround) : Color.black,
            golden = golden,
        };

        // Accent place for a position: the safe zone, then the zone by name.
        private static int ElyPlaceAt(Vector3 p)
        {
            // The safe zone is tested first, so it wins over any named zone it overlaps.
            if (World.InSafeZone(p)) return 1;
            Zone z = World.ZoneAt(p);
            if (z == null) return 0;
            // Exact, case-sensitive name match. An unknown zone, or no zone, gives 0 (no accent).
            switch (z.name)
            {
                case "The Mirror Shallows": return 2;
                case "The Unclaimed Blades": return 3;
                case "The Lotus Garden": return 4;
                case "The Lattice of Halos": return 5;
                case "The Unlatched Door": return 6;
                case "The Brink of Morning": return 7;
                case "The Dais of First Light": return 8;
            }
            return 0;
        }

        // The place's colour over a key; dayW is how much of the frame is daylight.
        private static ElyKey Accent(ElyKey k, int place, float dayW, float nightW)
        {
            // The golden swap keeps the key's intensity, yaw and post values and sets pitch to 32.
            // The tint moves the sun only 30% toward the place colour even at full daylight.
            // Shadow and pitch move fully by dayW, and the night ground colour is weighted by
            // nightW.
            ElyPlace pl = ElyPlaces[place];
            if (pl.golden && dayW > 0f)
            {
                ElyKey g = k;
                g.sun = GoldenSun; g.pitch = 32f; g.shadow = GoldenShadow;
                g.sky = GoldenSky; g.eq = GoldenEq; g.ground = GoldenGround;
                k = Mix(k, g, dayW);
            }
            if (pl.hasTint) k.sun = Color.Lerp(k.sun, Color.Lerp(k.sun, pl.tint, 0.3f), dayW);
            if (pl.hasShadow) k.shadow = Color.Lerp(k.shadow, pl.shadow, dayW);
            if (pl.pitch > 0f) k.pitch = Mathf.Lerp(k.pitch, pl.pitch, dayW);
            if (pl.hasNightGround) k.ground = Color.Lerp(k.ground, pl.nightGround, nightW);
            return k;
        }

        // Clock key plus place cross-fade: a new place eases its colour in over 2.5s.
        private void UpdateElyKey()
        {
            // The night key is mixed in first, then the place accent is laid over the result.
            float t = elyT;
            float nightW = elyNight01;
            ElyKey key = Mix(ElyClockKey(t), ElyNightAt(t), nightW);

            int p = ElyPlaceAt(Player.I ? Player.I.Pos : World.Spawn);
            // The first frame snaps both places to the current one at full blend.
            if (elyPlace < 0) { elyPlace = elyPlaceFrom = p; elyPlaceBlend = 1f; }
            // A new fade starts from the full accent of the place just left, not from a partly
            // blended look.
            if (p != elyPlace)
            {
                elyPlaceFrom = elyPlace;
                elyPlace = p;
                elyPlaceBlend = 0f;
            }
            // Takes 2.5 seconds, the same time as Lodestar's area cross-fade.
            elyPlaceBlend = Mathf.Min(1f, elyPlaceBlend + Time.deltaTime / LodeKeySeconds);
            // Stored warmth is w × (1 - night), so dividing by (1 - night) recovers w. Example:
            // night 0.5, w 0.4 stores 0.2, warmW is 0.4 and dayW is 0.5 × 0.6 = 0.3. At full night
            // the division is avoided and dayW is 0.
            float warmW = nightW < 1f ? Mathf.Clamp01(elyWarm01 / (1f - nightW)) : 1f;
            float dayW = (1f - nightW) * (1f - warmW);
            ElyKey to = Accent(key, elyPlace, dayW, nightW);
            // Both accents are rebuilt from this frame's key, so clock changes keep showing during
            // the fade.
            elyKey = elyPlaceBlend >= 1f ? to
                : Mix(Accent(key, elyPlaceFrom, dayW, nightW), to,
                    Mathf.SmoothStep(0f, 1f, elyPlaceBlend));
        }

        // --- the look: sun, shadow fill and sky off one key, body grade second ---

        private void ElysiumLight()
        {
            // Runs after Update's shared sun code and replaces its result. Pitch and yaw come from
            // the key, so the hour-based arc does not apply here. The elyLit flag lets
            // ElysiumGrade run later this frame.
            UpdateElyKey();
            elyLit = true;
            sun.transform.rotation = Quaternion.Euler(elyKey.pitch, elyKey.yaw, 0f);
            sun.color = elyKey.sun;
            sun.intensity = elyKey.intensity;
            sun.shadowStrength = 0.85f;
            RenderSettings.ambientSkyColor = elyKey.sky;
            RenderSettings.ambientEquatorColor = elyKey.eq;
            RenderSettings.ambientGroundColor = elyKey.ground;
        }

        // The post grade for Elysium: the key's exposure/saturation/warmth, a short exposure
        // pulse at 1020 and at 1680, the night lift and the iOS lift, plus the shadow tint.
        private void ElysiumGrade()
        {
            // Runs after the shared grade in Update and overwrites its shadow tint and reflection
            // intensity. The exposure pulse at 1020 rises to 0.25 over 0.25 clock units and falls
            // over 0.6; at dT = 0.55 it is 0.25 × (1 - 0.3 / 0.6) = 0.125. The 1680 pulse peaks at
            // 0.15 after 0.4 and falls over 1.0.
            if (World.Map != MapId.Elysium || !elyLit) return;
            elyLit = false;
            float t = elyT;
            float night = elyNight01;
            float warm = elyWarm01;
            ElyKey k = elyKey;
            float boom = 0f;
            float dT = t - 1020f, gT = t - 1680f;
            if (!ElyOff && dT >= 0f && dT < 0.85f)
                boom = 0.25f * (dT < 0.25f ? dT / 0.25f : 1f - (dT - 0.25f) / 0.6f);
            if (!ElyOff && gT >= 0f && gT < 1.4f)
                boom = 0.15f * (gT < 0.4f ? gT / 0.4f : 1f - (gT - 0.4f) / 1.0f);
            // Both iOS lifts are computed and stored on every platform, but only iOS adds them to
            // the grade below.
            elyIosEV = ElyOff ? 0f
                : LiveConfig.F("ely.iosNightLift", 0.4f, 0f, 0.4f) * Mathf.Max(night, warm);
            elyIosSat = ElyOff ? 0f : LiveConfig.F("ely.iosWarmSat", -35f, -50f, 0f) * warm;
            bool ios = Application.platform == RuntimePlatform.IPhonePlayer;
            float ev = k.postEV + boom + LiveConfig.F("ely.nightLift", 0f, 0f, 0.6f) * night
                + (ios ? elyIosEV : 0f);
            float sat = k.postSat + (ios ? elyIosSat : 0f);
            // Packs the grade as: x, an exposure multiplier 2^(ev / 2.2), so ev 0 gives 1 and ev
            // 0.4 about 1.13; y, a saturation factor 1 + sat / 100 clamped to 0..2; z, the warmth
            // clamped to ±100 and scaled by 0.0025, so -6 gives -0.015.
            elyPost = new Vector4(Mathf.Pow(2f, ev / 2.2f),
                Mathf.Clamp(1f + sat / 100f, 0f, 2f),
                Mathf.Clamp(k.postWarm, -100f, 100f) * 0.0025f, 0f);
            Shader.SetGlobalVector(ElyPostId, elyPost);
            // Same formula Update already applied with gradeDark equal to Night01.
            RenderSettings.reflectionIntensity = Mathf.Lerp(0.7f, 0.3f, night);
            // Shadow tint half-way toward the key's luma-normalised shadow colour.
            Color gate = QaLook.NoTint ? Color.white : Color.Lerp(Color.white, LumaNeutral(k.shadow.r, k.shadow.g, k.shadow.b), 0.5f);
            // Replaces the tint ShadowTint wrote earlier this frame, going half-way from white
            // toward the key's luma-neutral shadow colour.
            Shader.SetGlobalVector(ShadowTintId, new Vector4(gate.r, gate.g, gate.b, 1f));
        }

        private static readonly int ElyPostId = Shader.PropertyToID("_ElyPost");
        /// <summary>
        /// Exposure 1, saturation 1, warmth 0.
        /// </summary>
        private static readonly Vector4 ElyPostNeutral = new Vector4(1f, 1f, 0f, 0f);
        private static Vector4 elyPost = ElyPostNeutral;

        // Ely's grade, for users outside the post stack; neutral off the Elysium map.
        public static Vector4 ElyPost =>
            World.Map == MapId.Elysium ? elyPost : ElyPostNeutral;
        /// <summary>
        /// Kept static so ElysiumStateOff can zero them alongside the other Elysium statics.
        /// </summary>
        private static float elyIosEV, elyIosSat;

        /// <summary>
        /// The first block runs once per visit. Because ElysiumLight runs before this in Update,
        /// resetting elyPlace makes the next frame's UpdateElyKey snap to the current place once
        /// more.
        /// </summary>
        private void ElysiumState()
        {
            if (!elyStateSet)
            {
                elyStateSet = true;
                Shader.SetGlobalFloat(ElyOnId, 1f);
                Shader.SetGlobalVector(ElyPostId, ElyPostNeutral);
                elyPlace = -1;
            }
            // Every frame: time since 1020 and since 1680, the night level and the visual
            // light count, then the look cross-fades.
            float t = elyT;
            // -1 when off, which drives every look channel below to its off value and sends -1 for
            // the times since 1020 and 1680.
            float hold = ElyOff ? -1f : t;
            float am = hold >= 1020f ? hold - 1020f : -1f;
            float sm = hold >= 1680f ? hold - 1680f : -1f;
            // x and y are the times since 1020 and 1680 (-1 before them), z the night level, and w
            // ElyLight's visual light count.
            Shader.SetGlobalVector(ElyClockId, new Vector4(am, sm, elyNight01,
                ElyLight.VisualCount));
            // .x: up over 975-1005, off from 1020.
            float magic = hold >= 975f && hold < 1020f
                ? Mathf.Clamp01((hold - 975f) / 30f) : 0f;
            // .y: up to 0.6 over 1590-1680, off from 1720.
            float rise = hold >= 1590f && hold < 1720f
                ? 0.6f * Mathf.Clamp01((hold - 1590f) / 90f) : 0f;
            // .z: 1 until 1005, down over 1005-1012, back up over 1740-1800.
            float turnUp = hold < 0f || hold < 1005f
                ? 1f : hold < 1012f
                ? 1f - (hold - 1005f) / 7f
                : hold < 1740f ? 0f : Mathf.Clamp01((hold - 1740f) / 60f);
            // Examples: magic at 990 is 0.5; rise at 1635 is 0.3 and holds 0.6 from 1680 to 1720;
            // turnUp at 1008.5 is 1 - 3.5 / 7 = 0.5.
            Shader.SetGlobalVector(ElyLookId, new Vector4(magic, rise, turnUp, 0f));
            LeafFall.ElyTick(elyNight01, t);
            // Runs every frame, but does real work only on the passes its own counters allow.
            ElyNightTiles();
        }

        // Clears every global this map wrote so nothing spills onto the next map.
        private void ElysiumStateOff()
        {
            // Shader globals outlive the objects that set them, so this reset stops Elysium values
            // from reaching the next map. Resetting elyTilesSerial makes a later visit run the
            // tile passes again.
            Shader.SetGlobalFloat(ElyOnId, 0f);
            Shader.SetGlobalVector(ElyClockId, new Vector4(-1f, -1f, 0f, 0f));
            Shader.SetGlobalVector(ElyLookId, Vector4.zero);
            Shader.SetGlobalVector(ElyBossId, Vector4.zero);
            Shader.SetGlobalVectorArray(ElyLightsId, ElyNoLights);
            Shader.SetGlobalVector(ElyPostId, ElyPostNeutral);
            elyPost = ElyPostNeutral;
            elyIosEV = 0f;
            elyIosSat = 0f;
            elyStateSet = false;
            elyPlace = -1;
            elyNight01 = 0f;
            elyWarm01 = 0f;
            elyT = 600f;
            elyTilesSerial = -1;
            LeafFall.Mode = 0;
        }

        /// <summary>
        /// Only clears when Elysium globals were actually written.
        /// </summary>
        private void OnDestroy() { if (elyStateSet) ElysiumStateOff(); }

        // Gives every ElyGround patch its night twin. One pass when ElyLight's load serial
        // changes, and one more two seconds later as a backstop.
        private void ElyNightTiles()
        {
            // A serial change starts a new round: pass 0 runs at once, pass 1 once 120 frames have
            // passed (two seconds at 60 fps), then nothing until the next change. Only direct
            // children of WorldGen.Root whose names start with ElyGround are visited.
            if (ElyLight.LoadSerial != elyTilesSerial)
            {
                elyTilesSerial = ElyLight.LoadSerial;
                elyTilesAt = Time.frameCount;
                elyTilesPass = 0;
            }
            if (elyTilesPass > 1 || (elyTilesPass == 1 && Time.frameCount < elyTilesAt + 2 * 60))
                return;
            elyTilesPass++;
            Transform root = WorldGen.Root;
            if (!root) return;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform ch = root.GetChild(i);
                if (!ch.name.StartsWith("ElyGround", StringComparison.Ordinal)) continue;
                MeshRenderer r = ch.GetComponent<MeshRenderer>();
                if (!r) continue;
                foreach (Material m in r.sharedMaterials) ElyNightTile(m);
            }
        }

        // One patch material: its day tile's night twin + emission mask. Shared materials
        // convert once.
        private static readonly Dictionary<Texture2D, Texture2D> elyTiles =
            new Dictionary<Texture2D, Texture2D>();

        /// <summary>
        /// Skips materials without a night map slot or already flagged. Only base maps whose names
        /// start with g_ely_ are converted.
        /// </summary>
        public static void ElyNightTile(Material m)
        {
            if (!m || !m.HasProperty(ElyNightMapId) || m.GetFloat(ElyNightId) > 0.5f) return;
            Texture2D day = m.GetTexture("_BaseMap") as Texture2D;
            if (!day || !day.name.StartsWith("g_ely_", StringComparison.Ordinal)) return;
            // A cached null counts as missing here, so an unreadable source is tried again on each
            // call.
            if (!elyTiles.TryGetValue(day, out Texture2D night) || !night)
            {
                night = BuildNightTile(day);
                elyTiles[day] = night; // null caches a failed build too (unreadable source)
            }
            if (!night) return;
            m.SetTexture(ElyNightMapId, night);
            // Flags the material so later passes skip it.
            m.SetFloat(ElyNightId, 1f);
        }

        // Night twin from the day tile: each pixel takes the night colour of the nearest
        // day colour in the floor's pal_ely_* ramp (row 0 day, row 1 night), with the
        // emission weight in alpha.
        private static Texture2D BuildNightTile(Texture2D src)
        {
            // The 6-character g_ely_ prefix is stripped to get the floor name. dark borrows the
            // meadow palette, but Sub and EmissionK still see dark, which has no NightRows entry,
            // so its colours go through the per-colour map. In GetPixels32 order, index i is the
            // palette's bottom row and w + i the row above it.
            if (!src.isReadable) return null;
            string floor = src.name.Substring(6);
            string ramp = floor == "dark" ? "meadow" : floor;
            Texture2D pal = Art.Tex("pal_ely_" + ramp);
            if (!pal || !pal.isReadable || pal.width < 2 || pal.height < 2) return null;
            Color32[] rows = pal.GetPixels32();
            int w = pal.width;
            Color32[] day = new Color32[w], night = new Color32[w];
            float[] emit = new float[w];
            for (int i = 0; i < w; i++)
            {
                day[i] = rows[i];
                Color32 n = Sub(floor, i, rows[w + i]);
                night[i] = n;
                emit[i] = EmissionK(floor, n);
            }
            Color32[] px = src.GetPixels32();
            Color32[] outPx = new Color32[px.Length];
            // Nearest match by squared RGB distance with alpha ignored; ties keep the lower index.
            // The cost is pixel count times palette width.
            for (int i = 0; i < px.Length; i++)
            {
                Color32 p = px[i];
                int best = 0, bestD = int.MaxValue;
                for (int j = 0; j < w; j++)
                {
                    int dr = p.r - day[j].r, dg = p.g - day[j].g, db = p.b - day[j].b;
                    int d = dr * dr + dg * dg + db * db;
                    if (d < bestD) { bestD = d; best = j; }
                }
                Color32 n = night[best];
                // Alpha carries half the emission weight: 1.4 gives about 178 and 0.8 gives 102,
                // so the clamp is never reached by the listed weights.
                outPx[i] = new Color32(n.r, n.g, n.b,
                    (byte)Mathf.Clamp(Mathf.RoundToInt(emit[best] * 0.5f * 255f), 0, 255));
            }
            // Point filtering with no mipmaps keeps the pixel look. Apply(false, true) releases
            // the CPU copy, so the night tile cannot be read back.
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
            { name = src.name + "_night", filterMode = FilterMode.Point, wrapMode = src.wrapMode };
            t.SetPixels32(outPx);
            t.Apply(false, true);
            return t;
        }

        // A hex literal as a tile pixel (opaque).
        private static Color32 H32(string h) { Color launder = Art.Hex(h); return launder; }

        // Fixed night rows per floor; floors without one map their colours one by one.
        private static readonly Dictionary<string, string[]> NightRows = new Dictionary<string, string[]>
        {
            { "meadow", new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "a69eac", "a69eac", "7a6e76", "9a92a0", "ffd27a", "ff9a34" } },
            { "path", new[] { "7a7280", "8a8290", "9a92a0", "a69eac", "b0a8b6" } },
            { "bank", new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "a69eac" } },
            { "garden", new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "a69eac" } },
            { "bladehill", new[] { "6e6678", "7a7280", "8a8290", "9a92a0", "ffb04a" } },
            { "ruin", new[] { "7a7280", "8a8290", "9a92a0", "a69eac" } },
            { "terrace", new[] { "7a7280", "8a8290", "9a92a0", "ffb04a" } },
            { "lattice", new[] { "7a7290", "8a82a0", "9a92b0", "ffb04a" } },
            { "dais", new[] { "6a6280", "7a7290", "8a82a0", "ffd27a" } },
            { "river", new[] { "2e1a2a", "3e2434", "3e2434", "ff9a34", "ffb04a", "fff2a0" } },
        };

        // The night colour of one day-floor ramp entry.
        private static Color32 Sub(string floor, int i, Color32 c)
        {
            // Entry i takes row[i], and wider ramps reuse the last entry. With a 12-wide meadow
            // ramp, entries 10 and 11 both get the tenth colour.
            if (NightRows.TryGetValue(floor, out string[] row))
            {
                return H32(row[Mathf.Min(i, row.Length - 1)]);
            }
            // Colours not listed keep their day value. The case labels must stay lowercase because
            // Hex6 formats with x2.
            switch (Hex6(c))
            {
                case "ff8a2a":
                case "ff8a3a":
                case "ff7a1a": return H32("ff9a34"); // torch/candle light -> the one lamp hex
                case "e0561a":
                case "4a1c1c": return H32("3e2434"); // ember -> the glow's own core
                case "2e1420": return H32("2e1a2a"); // pore -> the glow's own bed
                case "3a2e30": case "3a3034": return H32("4a3e40"); // warm slit/line -> slab
                case "2a2232": return H32("3a3044"); // deep well -> the night shadow
                default: return c;
            }
        }

        /// <summary>
        /// Lowercase six-digit RGB with alpha dropped, matching the case labels in Sub and
        /// EmissionK.
        /// </summary>
        private static string Hex6(Color32 c) => c.r.ToString("x2") + c.g.ToString("x2") + c.b.ToString("x2");

        // Emission weight of a night colour: lamps, torch light and gold glow.
        private static float EmissionK(string floor, Color32 c)
        {
            // Keyed on the night colour after Sub, so only night entries equal to these values
            // glow. One colour's weight varies by floor.
            switch (Hex6(c))
            {
                case "fff2a0": return 1.4f; // the decoration lamps
                case "ffb04a": return floor == "river" ? 1.12f : floor == "lattice" ? 0.7f : floor == "terrace" ? 0.75f : 1.0f;
                case "ff9a34": return floor == "river" ? 0.9f : 0.8f;
                case "ffd27a": return 0.9f;  // the daylight gold
                case "9a7ad8": return 0.5f;
                default: return 0f;
            }
        }

        // A dark ink rim under a telegraph's outline while Ely's sky is red or dark
        // (975-1740): a slightly larger copy of the outline mesh one queue step below it.
        private static readonly Dictionary<Texture, Material> inkMats = new Dictionary<Texture, Material>();
        /// <summary>
        /// Starts at -1 so the first call counts as an alpha change. A new alpha destroys every
        /// cached material and rebuilds on demand.
        /// </summary>
        private static float inkAlpha = -1f;
        /// <summary>
        /// Keyed by the rounded angle × 1000 plus the scale × 100: a 60-degree cone at 1.08 gives
        /// 60108.
        /// </summary>
        private static readonly Dictionary<int, Mesh> inkCones = new Dictionary<int, Mesh>();

        /// <summary>
        /// Reads ElyClock.T directly rather than elyT, and only adds a rim while the clock is in
        /// 975-1740 at call time. The telegraph needs an outline child with a MeshRenderer and
        /// material. Untextured outlines share one cached material under Texture2D.whiteTexture as
        /// the key.
        /// </summary>
        public static void ElyInkRim(Telegraph t, Mesh mesh)
        {
            if (!t || !mesh || ElyOff) return;
            if (LiveConfig.F("ely.inkRim", 1f, 0f, 1f) < 0.5f) return;
            float clock = ElyClock.T;
            if (clock < 975f || clock >= 1740f) return;
            Transform outline = t.transform.Find("outline");
            MeshRenderer src = outline ? outline.GetComponent<MeshRenderer>() : null;
            if (!src || !src.sharedMaterial) return;
            float scale = LiveConfig.F("ely.inkRimScale", 1.08f, 1f, 1.12f);
            float alpha = LiveConfig.F("ely.inkRimAlpha", 0.85f, 0.4f, 0.85f);
            if (alpha != inkAlpha)
            {
                foreach (KeyValuePair<Texture, Material> kv in inkMats)
                    if (kv.Value) Destroy(kv.Value);
                inkMats.Clear();
                inkAlpha = alpha;
            }
            Texture tex = src.sharedMaterial.mainTexture;
            Texture key = tex ? tex : Texture2D.whiteTexture;
            if (!inkMats.TryGetValue(key, out Material mat) || !mat)
            {
                mat = new Material(Art.Unlit) { name = "elyInkRim" };
                mat.SetTexture("_BaseMap", tex);
                mat.SetTexture("_MainTex", tex);
                Color ink = Art.Hex("1a1028");
                ink.a = alpha;
                mat.SetColor("_BaseColor", ink);
                mat.SetColor("_Color", ink);
                Art.MakeTransparent(mat, false);
                // One queue step below the outline, so the transparent rim draws before it.
                mat.renderQueue = src.sharedMaterial.renderQueue - 1;
                inkMats[key] = mat;
            }
            Mesh rimMesh = mesh;
            // Dropped 2 mm below the outline so the two surfaces do not overlap in depth. A rect
            // grows in x and z and is moved back by half the growth, -0.04 at scale 1.08.
            Vector3 pos = new Vector3(0f, -0.002f, 0f);
            Vector3 size = new Vector3(scale, 1f, scale);
            if (t.shape == Telegraph.Shape.Rect)
            {
                pos.z = -(scale - 1f) * 0.5f;
            }
            else if (t.shape == Telegraph.Shape.Cone)
            {
                // The cone mesh is built already at scale, so the local scale goes back to one.
                rimMesh = InkCone(mesh, scale);
                size = Vector3.one;
            }
            if (!rimMesh) return;
            GameObject rim = Art.MeshObject("inkRim", rimMesh, mat, t.transform, pos, false);
            rim.transform.localScale = size;
            rim.GetComponent<MeshRenderer>().receiveShadows = false;
            rim.AddComponent<CyviraTelegraphNight>();
        }

        // A cone rim band: the arc grown to the scale plus both straight edges pushed out.
        private static Mesh InkCone(Mesh cone, float scale)
        {
            // The angle comes from a mesh name of the form tgCone<number>, parsed with the
            // invariant culture, and defaults to 90 otherwise. Segments are max(4, angle / 8) with
            // integer division, so 90 degrees gives 11.
            float angle = 90f;
            string n = cone.name;
            if (n.StartsWith("tgCone", StringComparison.Ordinal) &&
                float.TryParse(n.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                angle = parsed;
            int key = Mathf.RoundToInt(angle) * 1000 + Mathf.RoundToInt(scale * 100f);
            if (inkCones.TryGetValue(key, out Mesh cached) && cached) return cached;
            float grow = scale - 1f;
            float half = angle * 0.5f * Mathf.Deg2Rad;
            int segs = Mathf.Max(4, Mathf.RoundToInt(angle) / 8);
            MeshBuilder mb = new MeshBuilder();
            Vector2 uv = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < segs; i++)
            {
                float a0 = -half + 2f * half * i / segs;
                float a1 = -half + 2f * half * (i + 1) / segs;
                Vector3 d0 = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                Vector3 d1 = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                // Arc band between radius 1 and radius scale. Every UV is the texture centre, so
                // the rim takes a single sampled colour.
                mb.QuadUV(d0, d0 * scale, d1 * scale, d1, uv, uv, uv, uv);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                float a = side * half;
                Vector3 edge = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                // (cos a, 0, -sin a) is perpendicular to the edge direction. Multiplied by side,
                // it points away from the cone on both edges.
                Vector3 outward = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)) * (side * grow);
                // Vertex order is reversed on the negative side so both strips wind the same way
                // after the mirror.
                if (side > 0)
                    mb.QuadUV(Vector3.zero, edge * scale, edge * scale + outward, outward, uv, uv, uv, uv);
                else
                    mb.QuadUV(outward, edge * scale + outward, edge * scale, Vector3.zero, uv, uv, uv, uv);
            }
            // Cached under the key and named after it.
            Mesh built = mb.Build("elyInkCone" + key);
            inkCones[key] = built;
            return built;
        }

        // ----------------------------------------------------------------------------------
        //  Lodestar Reaches: per-area colour keys cross-faded over LodeKeySeconds.
        // ----------------------------------------------------------------------------------
        private const float LodeDusk = 0.25f;
        /// <summary>
        /// Lodestar grade baselines: gradeDark = lerp(0.25, 0.55, Darkness) and gradeGold =
        /// lerp(0.8, 0.45, Darkness). In full day that is 0.25 and 0.8.
        /// </summary>
        private const float LodeGolden = 0.8f;
        private const float LodeKeySeconds = 2.5f;
        /// <summary>
        /// Share of the area key in LodestarLight's sun and ambient. The remaining quarter comes
        /// from the Lode base colours.
        /// </summary>
        private const float LodeAreaWeight = 0.75f;

        /// <summary>
        /// tint and rim are derived in LodeKey, not given directly.
        /// </summary>
        private struct LodeColourKey
        {
            public Color sun, sky, equator, ground, tint, rim;
            public float pitch, bloom, wind;
        }

        /// <summary>
        /// Index 0 is the safe zone and 1-7 the named areas, matching LodePlaceAt. The arguments
        /// run: sun, shadow, sky, equator, ground, floor, pitch, bloom, wind. The shadow colour
        /// only feeds tint, and the floor colour only feeds rim.
        /// </summary>
        private static readonly LodeColourKey[] LodeKeys = {
            LodeKey("ffc89a", "2a2238", "a8a0c8", "a08a80", "3a2e2a", "594437", 32f, 0f, 0f),
            LodeKey("ffc89a", "3a2a4a", "9a90c0", "a08a90", "2c2236", "713e29", 34f, 0f, 0.65f),
            LodeKey("cfd8ff", "141a36", "7482c8", "5a6488", "1c2030", "484d60", 32f, 0.05f, 1f),
            LodeKey("f0e6a8", "1a3a38", "a8c8a0", "8a9a70", "2a2a1a", "39422e", 32f, 0.1f, 0.55f),
            LodeKey("b8c8ff", "1a2440", "7482c8", "56649e", "2a344e", "3e4b68", 40f, 0.15f, 0.35f),
            LodeKey("ffd8a0", "2a1a48", "c8b0e0", "b09080", "3a2a40", "564b64", 32f, 0.2f, 0.4f),
            LodeKey("c8e8ec", "0e1a22", "8aa8b0", "5a7078", "1a2428", "284f54", 32f, 0.2f, 0.7f),
            LodeKey("fff0e0", "22202e", "c8d8f0", "a8b0b8", "3a3a44", "30313c", 32f, 0.25f, 0.25f),
        };
        private static readonly Color LodeSun = C("");
        private static readonly Color LodeSky = C("");
        /// <summary>
        /// LodestarLight keeps a quarter of these base colours under the area key.
        /// </summary>
        private static readonly Color LodeEquator = C("a08a90");
        private static readonly Color LodeGround = C("2c2236");

        private static readonly int LodeLookId = Shader.PropertyToID("_LodeLook");
        private static readonly int LodeWindId = Shader.PropertyToID("_LodeWind");
        private static readonly int LodeRimId = Shader.PropertyToID("_LodeRim");
        private static readonly int LodeAttractorsId = Shader.PropertyToID("_LodeAttractors");
        private static readonly int LodeMotionId = Shader.PropertyToID("_LodeMotion");
        /// <summary>
        /// Eight all-zero entries written to _LodeAttractors on leaving.
        /// </summary>
        private static readonly Vector4[] LodeNoAttractors = new Vector4[8];

        private bool lodeStateSet;
        /// <summary>
        /// lodeKeySet lets the first update snap with no fade. lodeKeyBlend runs from 0 to 1 over
        /// LodeKeySeconds.
        /// </summary>
        private bool lodeKeySet;
        private float lodeKeyBlend;
        private int lodePlace = -1;
        /// <summary>
        /// UpdateLodeKey is called from both LodestarLight and LodestarState; this frame stamp
        /// stops the blend from advancing twice in one frame.
        /// </summary>
        private int lodeKeyFrame = -1;
        /// <summary>
        /// lodeKey is the live blend. lodeKeyFrom and lodeKeyTo are the endpoints of the current
        /// fade.
        /// </summary>
        private LodeColourKey lodeKey, lodeKeyFrom, lodeKeyTo;

        // The rim is the floor colour's complementary hue.
        private static LodeColourKey LodeKey(string sunHex, string shadowHex, string skyHex, string eqHex,
            string groundHex, string floorHex, float pitch, float bloom, float wind)
        {
            // tint goes half-way from white toward the luma-neutral shadow colour. rim turns the
            // floor hue half-way round the wheel, clamps saturation to 0.25-0.65 and uses full
            // value, so a floor hue of 0.1 gives a rim hue of 0.6.
            Color shadow = C(shadowHex);
            Color.RGBToHSV(C(floorHex), out float h, out float s, out float v);
            return new LodeColourKey {
                sun = C(sunHex), sky = C(skyHex), equator = C(eqHex), ground = C(groundHex),
                tint = Color.Lerp(Color.white, LumaNeutral(shadow.r, shadow.g, shadow.b), 0.5f),
                rim = Color.HSVToRGB(Mathf.Repeat(h + 0.5f, 1f), Mathf.Clamp(s, 0.25f, 0.65f), 1f),
                pitch = pitch, bloom = bloom, wind = wind,
            };
        }

        // Area for a position: the safe zone, a named zone, the centre, else the nearest area.
        private static int LodePlaceAt(Vector3 p)
        {
            // The safe zone is tested first, then exact zone names.
            if (World.InSafeZone(p)) return 0;
            Zone z = World.ZoneAt(p);
            if (z != null)
            {
                switch (z.name)
                {
                    case "The Moorings": return 1;
                    case "The Filing Sea": return 2;
                    case "The Coil Orchard": return 3;
                    case "The Aurora Pole": return 4;
                    case "The Hanging City": return 5;
                    case "The Wreckfall": return 6;
                    case "The Compass Rose": return 7;
                }
            }
            // Any point within 76 m of the origin in x/z (76² = 5776) counts as area 7.
            if (p.x * p.x + p.z * p.z < 5776f) return 7;
            int best = 1;
            float bestD = float.MaxValue;
            // LodeZones entry i maps to area i + 1, so its order must follow LodeKeys. An empty
            // array leaves area 1.
            for (int i = 0; i < MapLayout.LodeZones.Length; i++)
            {
                Vector3 d = p - MapLayout.LodeZones[i];
                float dd = d.x * d.x + d.z * d.z;
                if (dd < bestD) { bestD = dd; best = i + 1; }
            }
            return best;
        }

        private void UpdateLodeKey()
        {
            // A new area fades from the current blended key, so a change mid-fade carries on
            // smoothly. A field added to LodeColourKey needs its own lerp line here, or it keeps
            // the value from the first snap.
            if (lodeKeyFrame == Time.frameCount) return;
            lodeKeyFrame = Time.frameCount;
            int p = LodePlaceAt(Player.I ? Player.I.Pos : MapLayout.LodeSpawn);
            if (!lodeKeySet)
            {
                lodeKey = lodeKeyFrom = lodeKeyTo = LodeKeys[p];
                lodePlace = p;
                lodeKeySet = true;
                lodeKeyBlend = 1f;
                return;
            }
            if (p != lodePlace)
            {
                lodeKeyFrom = lodeKey;
                lodeKeyTo = LodeKeys[p];
                lodePlace = p;
                lodeKeyBlend = 0f;
            }
            lodeKeyBlend = Mathf.Min(1f, lodeKeyBlend + Time.deltaTime / LodeKeySeconds);
            float b = Mathf.SmoothStep(0f, 1f, lodeKeyBlend);
            lodeKey.sun = Color.Lerp(lodeKeyFrom.sun, lodeKeyTo.sun, b);
            lodeKey.sky = Color.Lerp(lodeKeyFrom.sky, lodeKeyTo.sky, b);
            lodeKey.equator = Color.Lerp(lodeKeyFrom.equator, lodeKeyTo.equator, b);
            lodeKey.ground = Color.Lerp(lodeKeyFrom.ground, lodeKeyTo.ground, b);
            lodeKey.tint = Color.Lerp(lodeKeyFrom.tint, lodeKeyTo.tint, b);
            lodeKey.rim = Color.Lerp(lodeKeyFrom.rim, lodeKeyTo.rim, b);
            lodeKey.pitch = Mathf.Lerp(lodeKeyFrom.pitch, lodeKeyTo.pitch, b);
            lodeKey.bloom = Mathf.Lerp(lodeKeyFrom.bloom, lodeKeyTo.bloom, b);
            lodeKey.wind = Mathf.Lerp(lodeKeyFrom.wind, lodeKeyTo.wind, b);
        }

        private void LodestarLight()
        {
            UpdateLodeKey();
            // Pitch comes from the area and yaw is fixed at 112. This only runs when Lodestar
            // lighting is on, and it overwrites the shared sun code's result.
            sun.transform.rotation = Quaternion.Euler(lodeKey.pitch, 112f, 0f);
            sun.color = Color.Lerp(LodeSun, lodeKey.sun, LodeAreaWeight);
            sun.intensity = 0.95492965f;
            sun.shadowStrength = 0.85f;
            RenderSettings.ambientSkyColor = Color.Lerp(LodeSky, lodeKey.sky, LodeAreaWeight);
            RenderSettings.ambientEquatorColor = Color.Lerp(LodeEquator, lodeKey.equator, LodeAreaWeight);
            RenderSettings.ambientGroundColor = Color.Lerp(LodeGround, lodeKey.ground, LodeAreaWeight);
        }

        private void LodestarState()
        {
            // With the "lode" switch off, previously set globals are cleared and nothing else is
            // written.
            if (LiveConfig.Off("lode"))
            {
                if (lodeStateSet) LodestarStateOff();
                return;
            }
            UpdateLodeKey();
            lodeStateSet = true;
            bool safe = lodePlace == 0;
            // Lean and sway are forced off in the safe zone, area 0.
            float lean = !safe && EnvLook.On("lodelean") ? 1f : 0f;
            float sway = !safe && EnvLook.On("lodesway") ? 1f : 0f;
            // x is lean, y is 0 when lodetoon is on and 1 otherwise, z is rim, w is sway.
            Shader.SetGlobalVector(LodeLookId, new Vector4(lean, EnvLook.On("lodetoon") ? 0f : 1f,
                EnvLook.On("loderim") ? 1f : 0f, sway));
            // y carries the area's blended wind and w the attractor quality level. x and z are
            // fixed.
            Shader.SetGlobalVector(LodeWindId, new Vector4(0.8575f, lodeKey.wind, 0.5145f, LodeQuality.Attractors));
            Shader.SetGlobalVector(LodeRimId, new Vector4(lodeKey.rim.r, lodeKey.rim.g, lodeKey.rim.b, 0.5f));
            Shader.SetGlobalVectorArray(LodeAttractorsId, LodeField.Attractors);
            Shader.SetGlobalVector(LodeMotionId, new Vector4(EnvLook.On("lodesecondary") ? 1f : 0f,
                EnvLook.On("lodeorbit") ? 1f : 0f, LodeQuality.AnimatedFur ? 0f : 1f, 0f));
        }

        /// <summary>
        /// Clearing lodeKeySet makes the next visit snap to its area instead of fading from the old
        /// one.
        /// </summary>
        private void LodestarStateOff()
        {
            Shader.SetGlobalVector(LodeLookId, Vector4.zero);
            Shader.SetGlobalVector(LodeWindId, Vector4.zero);
            Shader.SetGlobalVector(LodeRimId, Vector4.zero);
            Shader.SetGlobalVectorArray(LodeAttractorsId, LodeNoAttractors);
            Shader.SetGlobalVector(LodeMotionId, Vector4.zero);
            lodeStateSet = false;
            lodeKeySet = false;
            lodePlace = -1;
            lodeKeyFrame = -1;
        }

        /// <summary>
        /// Clears only Lodestar globals and the shadow tint; Elysium globals are cleared by
        /// OnDestroy or on leaving the map.
        /// </summary>
        private void OnDisable()
        {
            if (!lodeStateSet) return;
            LodestarStateOff();
            Shader.SetGlobalVector(ShadowTintId, Vector4.one);
        }

        // ----------------------------------------------------------------------------------
        //  The world's sun, ambient and post stack.
        // ----------------------------------------------------------------------------------
        private float SatDay => QaLook.OldGrade ? 18f : 12f;
        /// <summary>
        /// Base saturation before ColorBoost. Update blends from SatDay to SatNight by gradeDark.
        /// </summary>
        private float SatNight => QaLook.OldGrade ? 8f : 2f;
        /// <summary>
        /// Selective bloom raises the threshold from 1 to 1.25 so fewer pixels bloom.
        /// </summary>
        private static bool SelectiveBloom => !QaLook.OldBloom && (EmissivesRaised || QaLook.NewBloom);

        /// <summary>
        /// Rec. 709 luma weights. Dividing by luma gives a colour whose luma is 1.
        /// </summary>
        private static Color LumaNeutral(float r, float g, float b)
        {
            float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            return new Color(r / luma, g / luma, b / luma, 1f);
        }

        /// <summary>
        /// Trilight ambient is needed because Update writes separate sky, equator and ground
        /// colours. Touch devices get shorter, lower-resolution shadows and four additional lights
        /// instead of eight. The grading mode is recorded before it is overwritten.
        /// </summary>
        private void Awake()
        {
            I = this;
            GameObject sunGo = new GameObject("Sun");
            sunGo.transform.SetParent(transform, false);
            sun = sunGo.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Hard;
            sun.shadowStrength = 0.85f;
            sun.shadowBias = 0.03f;
            sun.shadowNormalBias = 0.3f;
            RenderSettings.sun = sun;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.fog = false;
            RenderSettings.skybox = null;

            urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp != null)
            {
                urp.shadowDistance = 58f;
                urp.mainLightShadowmapResolution = 2048;
                urp.msaaSampleCount = 1;
                urp.renderScale = 1f;
                urp.shadowCascadeCount = 1;
                urp.cascadeBorder = QaLook.OldShadow ? 0.2f : ShadowBorder;
                urp.maxAdditionalLightsCount = 8;
                if (TouchControls.Active)
                {
                    urp.shadowDistance = 44f;
                    urp.mainLightShadowmapResolution = 1024;
                    urp.maxAdditionalLightsCount = 4;
                    MobilePerf.Apply();
                }
                if (!builtHdrGrading.HasValue)
                    builtHdrGrading = urp.colorGradingMode == ColorGradingMode.HighDynamicRange;
                hdrGrade = QaLook.HdrGrade && (Application.isEditor || builtHdrGrading.Value);
                urp.colorGradingMode = hdrGrade ? ColorGradingMode.HighDynamicRange : ColorGradingMode.LowDynamicRange;
            }

            // A global volume at priority 100 wins over lower-priority volumes. Add<T>(true) marks
            // every parameter as overridden.
            GameObject post = new GameObject("PostFX");
            post.transform.SetParent(transform, false);
            volume = post.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 100f;
            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = profile;

            bloom = profile.Add<Bloom>(true);
            // Starting values only. Update rewrites the threshold and intensity each frame.
            bloom.threshold.Override(SelectiveBloom ? 1.25f : 1f);
            if (!QaLook.OldBloom) bloom.clamp.Override(10f);
            bloom.intensity.Override(SelectiveBloom ? 1f : 0.9f);
            bloom.scatter.Override(0.55f);
            if (TouchControls.Active)
            {
                bloom.downscale.Override(BloomDownscaleMode.Quarter);
                bloom.maxIterations.Override(QaLook.OldBloom ? 4 : 3);
                if (!QaLook.OldBloom) bloom.filter.Override(BloomFilterMode.Dual);
            }

            tone = profile.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.Neutral);

            // Update overwrites contrast, saturation, exposure and colour filter every frame, so
            // these values only show before the first Update. Split toning and the
            // shadows/midtones/highlights settings keep their Awake values except on Amberhold.
            color = profile.Add<ColorAdjustments>(true);
            color.contrast.Override(14f);
            color.saturation.Override(ColorBoost.Apply(SatDay));
            color.postExposure.Override(0.1f);
            color.colorFilter.Override(Color.white);

            wb = profile.Add<WhiteBalance>(true);
            wb.temperature.Override(0f);

            split = profile.Add<SplitToning>(true);
            split.shadows.Override(Art.Hex("5a7aa0"));
            split.highlights.Override(Art.Hex("ffd8a8"));
            split.balance.Override(-12f);

            smh = profile.Add<ShadowsMidtonesHighlights>(true);
            smh.shadows.Override(new Vector4(1f, 1f, 1.04f, 0.06f));
            smh.highlights.Override(new Vector4(1.02f, 1f, 0.97f, 0f));

            vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(0.28f);
            vignette.smoothness.Override(0.45f);
            vignette.color.Override(Art.Hex("0b0d1a"));
        }

        /// <summary>
        /// Shorthand for Art.Hex.
        /// </summary>
        private static Color C(string h) => Art.Hex(h);

        /// <summary>
        /// Order matters: clock, shared sun and ambient, map overrides, post grade, Elysium grade,
        /// then torches and particles. Each later step overwrites values set by earlier ones.
        /// </summary>
        private void Update()
        {
            // F3 skips ahead three hours, wrapping with modulo.
            if (GameInput.Down(GameInput.K.F3)) hour = (hour + 3f) % 24f;
            hour += 24f / DayLength * Time.deltaTime;
            // Subtracting 24 keeps the fractional carry; at most one wrap happens per frame.
            if (hour >= 24f) { hour -= 24f; day++; }

            bool ely = World.Map == MapId.Elysium;
            if (ely)
            {
                ElysiumClock();
                // Ties Darkness and the sun arc to Ely's clock rather than the wall clock.
                if (!elyHourHeld) hour = ElyClock.HourOf(ElyLookT);
                elyHourSet = hour;
            }
            else
            {
                elyHourSet = -1f;
                elyHourHeld = false;
            }

            // Sun arc: 6:00-18:00 by day, the same arc again by night.
            float arc = hour >= 6f && hour < 18f ? (hour - 6f) / 12f : (hour + 6f) % 24f / 12f;
            // 6:00-18:00 maps to arc 0..1, and night reuses the same arc, so the sun never sets.
            // At 20:00 arc is 2/12; at 3:00 it is 9/12. At noon arc is 0.5, so up is 1 and pitch
            // is 58.
            float up = Mathf.Sin(arc * Mathf.PI);
            float pitch = QaLook.OldSun ? Mathf.Lerp(12f, 62f, up) : Mathf.Lerp(30f, 58f, up);
            float yaw = QaLook.OldSun ? Mathf.Lerp(-80f, 120f, arc) : Mathf.Lerp(80f, 120f, arc);
            sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);

            // At 6:15 dawn is 0.5, giving Darkness 0.5. At 19:00 dusk is 0.4, giving Darkness 0.6.
            // At midnight Darkness is 1.
            float dawn = Mathf.InverseLerp(5f, 7.5f, hour);
            float dusk = 1f - Mathf.InverseLerp(17.5f, 20f, hour);
            Darkness = 1f - Mathf.Clamp01(Mathf.Min(dawn, dusk));
            // Two triangular peaks, at 18.2 (half-width 1.6) and 6.6 (half-width 1.4). At 17.4 the
            // first gives 1 - 0.8 / 1.6 = 0.5.
            float golden = Mathf.Clamp01(1f - Mathf.Abs(hour - 18.2f) / 1.6f)
                + Mathf.Clamp01(1f - Mathf.Abs(hour - 6.6f) / 1.4f);
            golden = Mathf.Clamp01(golden);

            // The grade weights can differ from the lighting ones. On Lodestar, at Darkness 0.5,
            // gradeDark is 0.4 and gradeGold 0.625. On Elysium the grade follows Ely's night and
            // warmth instead of the hour.
            bool lode = World.Map == MapId.LodestarReaches;
            bool lodeLit = lode && !LiveConfig.Off("lode") && EnvLook.On("lodelight");
            float gradeDark = Darkness;
            float gradeGold = golden;
            if (lodeLit)
            {
                gradeDark = Mathf.Lerp(LodeDusk, 0.55f, Darkness);
                gradeGold = Mathf.Lerp(LodeGolden, 0.45f, Darkness);
            }
            if (ely)
            {
                gradeDark = Night01;
                gradeGold = Warm01;
            }

            Color dayCol = Color.Lerp(C(""), C(""), golden);
            Color nightCol = C("");
            // Lerps between the day colour and the night colour by Darkness. The map chain that
            // follows is if/else, so at most one map tint pulls the sun part-way toward its
            // colour.
            sun.color = Color.Lerp(dayCol, nightCol, Darkness);
            if (World.Map == MapId.Frostfang) sun.color = Color.Lerp(sun.color, C("d8ecff"), 0.45f);
            else if (World.Map == MapId.Emberfall) sun.color = Color.Lerp(sun.color, C(""), 0.5f);
            else if (World.Map == MapId.SunkenMire) sun.color = Color.Lerp(sun.color, C(""), 0.45f);
            else if (World.Map == MapId.StarfallWastes) sun.color = Color.Lerp(sun.color, C(""), 0.3f);
            else if (World.Map == MapId.GloomrootHollow) sun.color = Color.Lerp(sun.color, C(""), 0.3f);
            else if (World.Map == MapId.StormspireHeights) sun.color = Color.Lerp(sun.color, C(""), 0.35f);
            else if (World.Map == MapId.ShatteredRift) sun.color = Color.Lerp(sun.color, C(""), 0.3f);
            else if (World.Map == MapId.AurumSanctum) sun.color = Color.Lerp(sun.color, C(""), 0.35f);
            else if (World.Map == MapId.PetalfallShrines) sun.color = Color.Lerp(sun.color, C(""), 0.3f);
            else if (World.Map == MapId.FallenHeaven) sun.color = Color.Lerp(sun.color, C(""), 0.45f);
            else if (World.Map == MapId.Mirrormere) sun.color = Color.Lerp(sun.color, C(""), 0.35f);
            else if (World.Map == MapId.Amberhold) sun.color = Color.Lerp(sun.color, Color.Lerp(C(""), C("ffb868"), golden), 0.5f);
            else if (World.Map == MapId.WyrmspinePeaks) sun.color = Color.Lerp(sun.color, C(""), 0.3f);
            else if (World.Map == MapId.HellforgeBastion) sun.color = Color.Lerp(sun.color, C("ffe0c0"), 0.4f);
            else if (World.Map == MapId.SandsOfAeon) sun.color = Color.Lerp(sun.color, C(""), 0.4f);
            else if (World.Map == MapId.MidnightCarnival) sun.color = Color.Lerp(sun.color, C(""), 0.4f);
            else if (World.Map == MapId.ThornheartJungle) sun.color = Color.Lerp(sun.color, C("f4ffe8"), 0.3f);
            else if (World.Map == MapId.StarweaveObservatory) sun.color = Color.Lerp(sun.color, C(""), 0.4f);
            else if (World.Map == MapId.TidewreckShoals) sun.color = Color.Lerp(sun.color, C(""), 0.3f);
            else if (World.Map == MapId.SleepingGiants) sun.color = Color.Lerp(sun.color, C(""), 0.35f);
            else if (World.Map == MapId.HollowcrownNecropolis) sun.color = Color.Lerp(sun.color, C(""), 0.4f);

            // At noon (golden 0, up 1) intensity is 1.25. At full night it is 0.9 whatever the
            // arc.
            sun.intensity = Mathf.Lerp(Mathf.Lerp(1.25f, 0.98f, golden) * Mathf.Lerp(0.7f, 1f, up), 0.9f, Darkness);
            if (World.Map == MapId.GloomrootHollow) sun.intensity *= 0.92f;
            else if (World.Map == MapId.StormspireHeights) sun.intensity *= 0.95f;
            // Adds the flash on top of this frame's freshly set intensity, so it never builds up
            // across frames.
            StormFlash();
            sun.shadowStrength = Mathf.Lerp(0.85f, 0.7f, Darkness);
            // Amberhold also caps the sun pitch at 48 degrees.
            if (World.Map == MapId.Amberhold)
            {
                sun.shadowStrength = Mathf.Lerp(0.96f, 0.8f, Darkness);
                sun.intensity *= 0.86f;
                sun.transform.rotation = Quaternion.Euler(Mathf.Min(pitch, 48f), yaw, 0f);
            }

            // Base ambient blends day toward golden, then toward night. At most one map's Mood or
            // block below then pulls the three colours part-way.
            RenderSettings.ambientSkyColor = Color.Lerp(Color.Lerp(C("a4bedd"), C("d9a37e"), golden), C("7482c8"), Darkness);
            RenderSettings.ambientEquatorColor = Color.Lerp(Color.Lerp(C("98ac94"), C("b98a6c"), golden), C("56649e"), Darkness);
            RenderSettings.ambientGroundColor = Color.Lerp(C(""), C(""), Darkness);
            if (World.Map == MapId.Frostfang)
            {
                RenderSettings.ambientSkyColor = Color.Lerp(RenderSettings.ambientSkyColor, C(""), 0.5f);
                RenderSettings.ambientGroundColor = Color.Lerp(RenderSettings.ambientGroundColor, C("8090b0"), 0.5f);
            }
            else if (World.Map == MapId.SunkenMire)
            {
                RenderSettings.ambientSkyColor = Color.Lerp(RenderSettings.ambientSkyColor, C(""), 0.32f);
                RenderSettings.ambientEquatorColor = Color.Lerp(RenderSettings.ambientEquatorColor, C(""), 0.32f);
                RenderSettings.ambientGroundColor = Color.Lerp(RenderSettings.ambientGroundColor, C(""), 0.3f);
            }
            else if (World.Map == MapId.Emberfall)
            {
                RenderSettings.ambientSkyColor = Color.Lerp(RenderSettings.ambientSkyColor, C(""), 0.35f);
                RenderSettings.ambientEquatorColor = Color.Lerp(RenderSettings.ambientEquatorColor, C(""), 0.35f);
                RenderSettings.ambientGroundColor = Color.Lerp(RenderSettings.ambientGroundColor, C("") * 0.4f, 0.4f);
            }
            else if (World.Map == MapId.StarfallWastes) Mood(C(""), C("a89880"), C(""), 0.3f);
            else if (World.Map == MapId.GloomrootHollow) Mood(C(""), C("6a9888"), C(""), 0.3f);
            else if (World.Map == MapId.StormspireHeights) Mood(C("9aa8bc"), C("7a8898"), C("4a5260"), 0.35f);
            else if (World.Map == MapId.ShatteredRift) Mood(C("a898c0"), C("80708e"), C("4a4058"), 0.3f);
            else if (World.Map == MapId.AurumSanctum) Mood(C(""), C("d8b880"), C(""), 0.3f);
            else if (World.Map == MapId.FallenHeaven) Mood(C(""), C(""), C(""), 0.3f);
            else if (World.Map == MapId.Mirrormere) Mood(C(""), C(""), C(""), 0.32f);
            else if (World.Map == MapId.Amberhold) Mood(C(""), C("b88050"), C("6a3410"), 0.42f * (1f - Darkness * 0.7f));
            else if (World.Map == MapId.WyrmspinePeaks) Mood(C("ece4dc"), C(""), C(""), 0.3f);
            else if (World.Map == MapId.HellforgeBastion) Mood(C(""), C("c8987a"), C(""), 0.32f);
            else if (World.Map == MapId.SandsOfAeon) Mood(C("f8ecd0"), C("e0c890"), C("7a6038"), 0.3f);
            else if (World.Map == MapId.MidnightCarnival) Mood(C(""), C(""), C("4a3460"), 0.3f);
            else if (World.Map == MapId.ThornheartJungle) Mood(C(""), C(""), C(""), 0.32f);
            else if (World.Map == MapId.StarweaveObservatory) Mood(C(""), C(""), C("3a3460"), 0.3f);
            else if (World.Map == MapId.TidewreckShoals) Mood(C(""), C(""), C(""), 0.3f);
            else if (World.Map == MapId.SleepingGiants) Mood(C(""), C("d8b890"), C("6a5038"), 0.3f);
            else if (World.Map == MapId.HollowcrownNecropolis) Mood(C("d8e8ec"), C(""), C("4a5458"), 0.3f);
            else if (World.Map == MapId.PetalfallShrines) Mood(C("f0e0ea"), C(""), C(""), 0.28f);

            // Lighting is replaced only when Lodestar lighting is on, but the shader state runs on
            // the map whenever the switch allows.
            if (lodeLit) LodestarLight();
            if (lode) LodestarState();
            else if (lodeStateSet) LodestarStateOff();
            if (ely)
            {
                ElysiumLight();
                ElysiumState();
            }
            else if (elyStateSet)
            {
                ElysiumStateOff();
            }

            // Pulls the filter toward warm by up to 70% of gradeGold, then toward the night colour
            // by gradeDark.
            color.colorFilter.Override(Color.Lerp(Color.Lerp(Color.white, C("ffe2c4"), gradeGold * 0.7f), C(""), gradeDark));
            // At gradeDark 0.5 the base saturation is lerp(12, 2, 0.5) = 7 before ColorBoost.
            // Exposure rises toward night, from 0.2 to 0.45.
            color.saturation.Override(ColorBoost.Apply(Mathf.Lerp(SatDay, SatNight, gradeDark)));
            color.postExposure.Override(Mathf.Lerp(0.2f, 0.45f, gradeDark));
            color.contrast.Override(Mathf.Lerp(10f, 14f, gradeDark));
            if (hdrGrade)
            {
                color.contrast.Override(color.contrast.value + 12f);
                color.postExposure.Override(color.postExposure.value + 0.1f);
            }

            bool lodeBloom = lode && !LiveConfig.Off("lode") && !QaLook.OldBloom && EnvLook.On("lodebloom");
            // Elysium always uses selective bloom. The threshold is written only when it changes.
            bool selective = SelectiveBloom || lodeBloom || ely;
            float threshold = selective ? 1.25f : 1f;
            if (bloom.threshold.value != threshold) bloom.threshold.Override(threshold);
            float bloomDay = selective ? 1f : 0.8f;
            float bloomNight = selective ? 1.8f : 1.6f;
            // The first matching map adds its flat extra; Lodestar uses its area key's bloom.
            float bloomMap = World.Map == MapId.Emberfall ? 0.5f
                : World.Map == MapId.ShatteredRift ? 0.25f
                : World.Map == MapId.AurumSanctum ? 0.12f
                : World.Map == MapId.GloomrootHollow ? 0.2f
                : World.Map == MapId.StarfallWastes ? 0.1f
                : lodeBloom ? lodeKey.bloom : 0f;
            // Example without selective bloom: 0.8 by day and 1.6 at night, or 2.1 at night on
            // Emberfall.
            bloom.intensity.Override(Mathf.Lerp(bloomDay, bloomNight, gradeDark) + bloomMap);
            vignette.intensity.Override(Mathf.Lerp(0.18f, 0.25f, gradeDark));
            // AmberGrade adds offsets to the values just written, so it has to follow those
            // overrides; otherwise the offsets would pile up frame after frame.
            AmberGrade();
            ShadowTint(lodeLit);
            FitShadow();
            RenderSettings.reflectionIntensity = Mathf.Lerp(0.7f, 0.3f, gradeDark);
            wb.temperature.Override(Mathf.Lerp(gradeGold * 12f, -14f, gradeDark));
            // Last, so its shadow tint and reflection value win on Elysium.
            ElysiumGrade();

            // Torches: the nearest few within 38m are picked every 0.3s and eased in/out.
            float torch = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.7f, Darkness));
            // torch is a SmoothStep of Darkness between 0.15 and 0.7, so Darkness 0.425 gives 0.5.
            // It also drives the city windows and the shadow budget.
            WorldGen.CityWindows(torch);
            // Runs before the weight loop, so it sees each torch's enabled state from the previous
            // frame.
            ShadowBudget(torch);
            // Without a player, every torch qualifies regardless of distance and is ranked by
            // distance to the origin.
            Vector3 me = Player.I ? Player.I.Pos : Vector3.zero;
            bool hasPlayer = Player.I;
            torchPickT -= Time.deltaTime;
            if (torchPickT <= 0f)
            {
                torchPickT = 0.3f;
                torchWant.Clear();
                // Below 0.02 the picked set stays empty, so every torch fades out.
                if (torch > 0.02f)
                {
                    torchNear.Clear();
                    foreach (Light l in Torches)
                    {
                        if (!l) continue;
                        float d = (l.transform.position - me).sqrMagnitude;
                        // 1444 is 38², the squared pick radius.
                        if (!hasPlayer || d < 1444f) torchNear.Add(new KeyValuePair<float, Light>(d, l));
                    }
                    // List.Sort is not stable, so torches at equal distance can swap order between
                    // picks.
                    torchNear.Sort((x, y) => x.Key.CompareTo(y.Key));
                    int budget = TouchControls.Active ? 6 : 14;
                    for (int i = 0; i < torchNear.Count && i < budget; i++)
                        torchWant.Add(torchNear[i].Value);
                }
            }
            // Weight moves at most 1 / 0.45 per second, so a full fade in or out takes 0.45s.
            float step = Time.deltaTime / 0.45f;
            // Walking backwards lets RemoveAt drop destroyed lights without skipping the next
            // entry.
            for (int i = Torches.Count - 1; i >= 0; i--)
            {
                Light l = Torches[i];
                if (!l) { Torches.RemoveAt(i); continue; }
                torchWeight.TryGetValue(l, out float w);
                w = Mathf.MoveTowards(w, torchWant.Contains(l) ? 1f : 0f, step);
                torchWeight[l] = w;
                // Perlin flicker between 0.85 and 1.0, offset per list index.
                float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 6f, i * 1.7f);
                l.intensity = torch * 3.2f * flicker * w;
                // Lights outside the picked set stop rendering once their weight has faded.
                l.enabled = w > 0.001f;
            }

            // Per-map weather particles around the player.
            if (Player.I)
            {
                // Rates are particles per second scaled by MobilePerf.FxScale. Spawns land within
                // about 18 m of the player. At most one map's chain runs.
                Vector3 p = Player.I.Pos;
                float dt = Time.deltaTime;
                float fx = MobilePerf.FxScale;
                if (World.Map == MapId.Frostfang)
                {
                    // 180 per second at 60 fps is three particles a frame.
                    for (int n = Due(ref wxA, 180f * fx, dt); n > 0; n--)
                        Fx.Weather(p + new Vector3(Random.Range(-18f, 18f), 9f, Random.Range(-18f, 18f)),
                            new Color(1f, 1f, 1f, 0.9f), 2.2f, 0.09f);
                }
                else if (World.Map == MapId.SunkenMire)
                {
                    for (int n = Due(ref wxA, 42f * fx, dt); n > 0; n--)
                        Fx.Weather(p + new Vector3(Random.Range(-18f, 18f), 6f, Random.Range(-18f, 18f)),
                            new Color(0.75f, 1f, 0.5f, 0.7f), 0.5f, 0.07f);
                    for (int n = Due(ref wxB, 15f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-16f, 16f), 0.4f, Random.Range(-16f, 16f)),
                            C("8aff6a"), 1, 0.1f, 0.6f, 0.07f, 3f);
                }
                else if (World.Map == MapId.Emberfall)
                {
                    for (int n = Due(ref wxA, 120f * fx, dt); n > 0; n--)
                        Fx.Weather(p + new Vector3(Random.Range(-18f, 18f), 9f, Random.Range(-18f, 18f)),
                            new Color(0.35f, 0.32f, 0.33f, 0.8f), 1.4f, 0.08f);
                    for (int n = Due(ref wxB, 24f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-16f, 16f), 0.2f, Random.Range(-16f, 16f)),
                            C(""), 1, 0.1f, 2.2f, 0.07f, 2.5f);
                }
                else if (World.Map == MapId.StarfallWastes)
                {
                    for (int n = Due(ref wxA, 21f * fx, dt); n > 0; n--)
                        Fx.Weather(p + new Vector3(Random.Range(-18f, 18f), 10f, Random.Range(-18f, 18f)),
                            new Color(1f, 0.9f, 0.6f, 0.8f), 4.5f, 0.06f);
                    for (int n = Due(ref wxB, 18f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-16f, 16f), 0.3f, Random.Range(-16f, 16f)),
                            C(""), 1, 0.1f, 0.8f, 0.07f, 3f);
                }
                else if (World.Map == MapId.GloomrootHollow)
                {
                    for (int n = Due(ref wxA, 48f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), 0.2f, Random.Range(-18f, 18f)),
                            Random.value < 0.5f ? C("6affe0") : C(""), 1, 0.1f, 0.5f, 0.07f, 4f);
                }
                else if (World.Map == MapId.StormspireHeights)
                {
                    for (int n = Due(ref wxA, 300f * fx, dt); n > 0; n--)
                        Fx.Weather(p + new Vector3(Random.Range(-18f, 18f), 9f, Random.Range(-18f, 18f)),
                            new Color(0.65f, 0.75f, 0.95f, 0.75f), 9f, 0.05f, 1.1f);
                }
                else if (World.Map == MapId.ShatteredRift)
                {
                    for (int n = Due(ref wxA, 42f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), 0.1f, Random.Range(-18f, 18f)),
                            Random.value < 0.6f ? C("c86aff") : C(""), 1, 0.1f, 1.6f, 0.08f, 3.5f);
                }
                else if (World.Map == MapId.Mirrormere)
                {
                    for (int n = Due(ref wxA, 18f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(0.5f, 3f), Random.Range(-18f, 18f)),
                            Random.value < 0.6f ? C("") : C(""), 1, 0.02f, 0.25f, 0.05f, 3.5f);
                }
                else if (World.Map == MapId.Amberhold)
                {
                    for (int n = Due(ref wxA, 24f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(0.6f, 4f), Random.Range(-18f, 18f)),
                            Random.value < 0.75f ? C("ffe08a") : C(""), 1, 0.03f, 0.12f, 0.06f, 4f);
                    for (int n = Due(ref wxB, 3f * fx, dt); n > 0; n--)
                        Fx.Weather(p + new Vector3(Random.Range(-16f, 16f), 9f, Random.Range(-12f, 16f)),
                            new Color(1f, 0.7f, 0.2f, 0.9f), 6f, 0.09f, 1.6f);
                }
                else if (World.Map == MapId.FallenHeaven)
                {
                    for (int n = Due(ref wxA, 15f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(3f, 6f), Random.Range(-18f, 18f)),
                            Random.value < 0.6f ? C("") : C("ffe08a"), 1, 0.02f, -0.3f, 0.07f, 4f);
                }
                else if (World.Map == MapId.WyrmspinePeaks)
                {
                    for (int n = Due(ref wxA, 18f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(2f, 5f), Random.Range(-18f, 18f)),
                            Random.value < 0.5f ? C("") : C(""), 1, 0.03f, -0.4f, 0.05f, 3f);
                }
                else if (World.Map == MapId.HellforgeBastion)
                {
                    for (int n = Due(ref wxA, 24f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), 0.3f, Random.Range(-18f, 18f)),
                            Random.value < 0.6f ? C("") : C(""), 1, 0.05f, 1.4f, 0.06f, 1.6f);
                }
                else if (World.Map == MapId.SandsOfAeon)
                {
                    for (int n = Due(ref wxA, 15f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(0.3f, 2.5f), Random.Range(-18f, 18f)),
                            Random.value < 0.7f ? C("ffe8b0") : C(""), 1, 0.03f, 0.05f, 0.05f, 2.5f);
                }
                else if (World.Map == MapId.MidnightCarnival)
                {
                    for (int n = Due(ref wxA, 18f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(2f, 5f), Random.Range(-18f, 18f)),
                            Random.value < 0.4f ? C("") : Random.value < 0.5f ? C("") : C(""), 1, 0.02f, -0.6f, 0.06f, 3f);
                }
                else if (World.Map == MapId.ThornheartJungle)
                {
                    for (int n = Due(ref wxA, 15f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(0.5f, 3f), Random.Range(-18f, 18f)),
                            Random.value < 0.5f ? C("") : C("ff8ae0"), 1, 0.05f, 0.2f, 0.06f, 2.5f);
                }
                else if (World.Map == MapId.StarweaveObservatory)
                {
                    for (int n = Due(ref wxA, 18f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(0.5f, 4f), Random.Range(-18f, 18f)),
                            Random.value < 0.6f ? C("ffe08a") : C(""), 1, 0.02f, 0.05f, 0.06f, 2.5f);
                }
                else if (World.Map == MapId.TidewreckShoals)
                {
                    for (int n = Due(ref wxA, 12f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), 0.15f, Random.Range(-18f, 18f)),
                            Random.value < 0.6f ? C("") : Color.white, 1, 0.05f, 0.15f, 0.06f, 1.2f);
                }
                else if (World.Map == MapId.SleepingGiants)
                {
                    for (int n = Due(ref wxA, 15f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(1f, 3f), Random.Range(-18f, 18f)),
                            Random.value < 0.6f ? C("e8a040") : C("c85a2a"), 1, 0.05f, -0.2f, 0.06f, 3.5f);
                }
                else if (World.Map == MapId.HollowcrownNecropolis)
                {
                    for (int n = Due(ref wxA, 18f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), 0.2f, Random.Range(-18f, 18f)),
                            Random.value < 0.7f ? C("") : C(""), 1, 0.05f, 1.2f, 0.07f, 3f);
                }
                else if (World.Map == MapId.PetalfallShrines)
                {
                    // Petalfall's drifting glows only spawn while the "life" look is off.
                    if (!EnvLook.On("life"))
                    {
                        for (int n = Due(ref wxA, 24f * fx, dt); n > 0; n--)
                            Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(3f, 6f), Random.Range(-18f, 18f)),
                                Random.value < 0.7f ? C("") : C("ffe0ec"), 1, 0.06f, -0.5f, 0.07f, 4f);
                    }
                }
                else if (World.Map == MapId.AurumSanctum)
                {
                    for (int n = Due(ref wxA, 21f * fx, dt); n > 0; n--)
                        Fx.Glow(p + new Vector3(Random.Range(-18f, 18f), Random.Range(0.4f, 3f), Random.Range(-18f, 18f)),
                            Random.value < 0.75f ? C("ffe08a") : C(""), 1, 0.08f, 0.6f, 0.06f, 3f);
                }
            }

            // Fireflies at night outside the safe zone.
            if (World.Map == default(MapId) || World.Map == MapId.SunkenMire)
            {
                // Only for the enum's default map and SunkenMire, when Darkness is above 0.6 and
                // the player is outside the safe zone. At most one firefly spawns per 0.12s and
                // FxScale is not applied.
                if (Darkness > 0.6f && Player.I && !World.InSafeZone(Player.I.Pos))
                {
                    fireflyT -= Time.deltaTime;
                    if (fireflyT <= 0f)
                    {
                        fireflyT = 0.12f;
                        Fx.Glow(Player.I.Pos + new Vector3(Random.Range(-14f, 14f), Random.Range(0.4f, 1.6f), Random.Range(-14f, 14f)),
                            new Color(0.8f, 1f, 0.4f), 1, 0.1f, 0.15f, 0.07f, 3f);
                    }
                }
            }
        }

        // Whole particles due this frame at perSecond, carrying the remainder.
        private static int Due(ref float acc, float perSecond, float dt)
        {
            // Frame time is capped at 1/60, so rates drop below the nominal value under 60 fps: at
            // 30 fps they halve. At 42 per second the accumulator gains 0.7 a frame and yields 0,
            // 1, 1, 0, 1 over successive frames.
            acc += perSecond * Mathf.Min(dt, 1f / 60f);
            if (acc < 1f) return 0;
            int n = (int)acc;
            acc -= n;
            return n;
        }

        /// <summary>
        /// Amberhold uses the amber tint at half night strength; lit Lodestar replaces it with the
        /// area tint. With NoTint the tint is white.
        /// </summary>
        private void ShadowTint(bool lodeLit)
        {
            Color tint = Color.white;
            if (!QaLook.NoTint)
            {
                tint = World.Map == MapId.Amberhold
                    ? Color.Lerp(TintAmber, TintNight, Darkness * 0.5f)
                    : Color.Lerp(TintDay, TintNight, Darkness);
                if (lodeLit) tint = Color.Lerp(lodeKey.tint, TintNight, Darkness * 0.5f);
            }
            Shader.SetGlobalVector(ShadowTintId, new Vector4(tint.r, tint.g, tint.b, 1f));
        }

        // Shadow distance follows the camera's reach.
        private void FitShadow()
        {
            // With QaLook.OldShadow this does nothing, leaving Awake's shadow distance and border.
            // A reach of 40 gives ceil(42.55 + 0.5) = 44.
            if (urp == null || QaLook.OldShadow || !PixelCamera.I) return;
            float dist = Mathf.Ceil(PixelCamera.I.ShadowReach / 0.94f + 0.5f);
            if (TouchControls.Active)
                dist = Mathf.Min(dist, LiveConfig.F("perf.phoneShadow", 50f, 30f, 80f));
            // Writes the asset only when the distance moves by more than 0.5, and forces the
            // cascade border back to 0.06.
            if (Mathf.Abs(urp.shadowDistance - dist) > 0.5f) urp.shadowDistance = dist;
            if (urp.cascadeBorder != ShadowBorder) urp.cascadeBorder = ShadowBorder;
        }

        /// <summary>
        /// Toggles the bloom override. Update keeps writing its values either way.
        /// </summary>
        public void SetGlow(bool on)
        {
            if (bloom != null) bloom.active = on;
        }

        // Every 0.3s the nearest enabled torches within 22m get hard shadows.
        private void ShadowBudget(float torch)
        {
            // Every 0.3s all previous shadow casters are switched off, then up to
            // MobilePerf.LampShadows of the nearest enabled torches within 22 m (484 = 22²) are
            // chosen by repeated scans. Below torch 0.3, or with no player, none cast shadows.
            budgetT -= Time.deltaTime;
            if (budgetT > 0f) return;
            budgetT = 0.3f;
            foreach (Light l in shadowed)
                if (l) l.shadows = LightShadows.None;
            shadowed.Clear();
            if (torch < 0.3f || !Player.I) return;
            Vector3 at = Player.I.Pos;
            for (int n = 0; n < MobilePerf.LampShadows; n++)
            {
                Light best = null;
                float bestD = 484f;
                foreach (Light l in Torches)
                {
                    if (!l || !l.enabled || shadowed.Contains(l)) continue;
                    float d = (l.transform.position - at).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = l; }
                }
                if (!best) break;
                best.shadows = LightShadows.Hard;
                best.shadowStrength = 0.8f;
                UniversalAdditionalLightData data = best.GetUniversalAdditionalLightData();
                // High tier under OldShadow, low on touch devices, medium otherwise. It is
                // assigned only when different.
                int tier = QaLook.OldShadow ? UniversalAdditionalLightData.AdditionalLightsShadowResolutionTierHigh
                    : TouchControls.Active ? UniversalAdditionalLightData.AdditionalLightsShadowResolutionTierLow
                    : UniversalAdditionalLightData.AdditionalLightsShadowResolutionTierMedium;
                if (data && data.additionalLightsShadowResolutionTier != tier)
                    data.additionalLightsShadowResolutionTier = tier;
                shadowed.Add(best);
            }
        }

        // Amberhold's own split toning and grade; restored to the default tones on leaving.
        private void AmberGrade()
        {
            // Offsets are added to this frame's values from Update. The default split tones
            // restored below are the same as those set in Awake.
            if (World.Map == MapId.Amberhold)
            {
                split.shadows.Override(Art.Hex("4a3c8a"));
                split.highlights.Override(Art.Hex("ffd49a"));
                split.balance.Override(-18f);
                bloom.intensity.Override(bloom.intensity.value + 0.08f);
                color.saturation.Override(color.saturation.value - 4f);
                color.contrast.Override(color.contrast.value + 12f);
                color.postExposure.Override(color.postExposure.value - 0.28f);
                amberGraded = true;
                return;
            }
            if (amberGraded)
            {
                split.shadows.Override(Art.Hex("5a7aa0"));
                split.highlights.Override(Art.Hex("ffd8a8"));
                split.balance.Override(-12f);
                amberGraded = false;
            }
        }

        /// <summary>
        /// Pulls all three ambient colours toward the given ones by k, where 0 leaves them
        /// unchanged and 1 replaces them.
        /// </summary>
        private void Mood(Color sky, Color eq, Color ground, float k)
        {
            RenderSettings.ambientSkyColor = Color.Lerp(RenderSettings.ambientSkyColor, sky, k);
            RenderSettings.ambientEquatorColor = Color.Lerp(RenderSettings.ambientEquatorColor, eq, k);
            RenderSettings.ambientGroundColor = Color.Lerp(RenderSettings.ambientGroundColor, ground, k);
        }

        // Stormspire lightning: a bolt every 4-10s, a short sun flash, thunder after.
        private void StormFlash()
        {
            // The timers only run while on Stormspire. Each bolt lands 25-45 m ahead of the player
            // in z and 40 m up. The flash adds up to 2.5 intensity, fading linearly over 0.18s,
            // and pulls the sun 60% toward white. Thunder follows 0.4-1.6s later.
            if (World.Map != MapId.StormspireHeights) return;
            flashT -= Time.deltaTime;
            if (flashT <= 0f)
            {
                flashT = Random.Range(4f, 10f);
                flashLeft = 0.18f;
                thunderAt = Time.time + Random.Range(0.4f, 1.6f);
                if (Player.I)
                {
                    Vector3 at = Player.I.Pos + new Vector3(Random.Range(-40f, 40f), 0f, Random.Range(25f, 45f));
                    Bolt.Spawn(at + Vector3.up * 40f, at, 0.6f, 0.3f);
                }
            }
            if (flashLeft > 0f)
            {
                flashLeft -= Time.deltaTime;
                sun.intensity += 2.5f * Mathf.Clamp01(flashLeft / 0.18f);
                sun.color = Color.Lerp(sun.color, Color.white, 0.6f);
            }
            if (thunderAt > 0f && Time.time > thunderAt)
            {
                thunderAt = -1f;
                Sfx.Play("heavy", 0.3f, 0.08f);
                PixelCamera.Shake(0.05f);
            }
        }

        /// <summary>
        /// At hour 8.5 on day 1 this reads "Day 1  08:30  Morning". The label says Night whenever
        /// Darkness is above 0.5, whatever the hour.
        /// </summary>
        public string ClockText
        {
            get
            {
                int h = Mathf.FloorToInt(hour);
                int m = Mathf.FloorToInt((hour - h) * 60f);
                string part = Darkness > 0.5f ? "Night" : hour < 12f ? "Morning" : "Afternoon";
                return "Day " + day + "  " + h.ToString("00") + ":" + m.ToString("00") + "  " + part;
            }
        }
    }
}
