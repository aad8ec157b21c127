/*
 * Drives one melee player class: it defines seven ability slots, answers stat and look queries
 * through ClassKit overrides, and runs each technique's hits and effects when its windup, fire,
 * charge, blink, dash and counter hooks are called. Every technique that lands feeds a shared
 * chain (Tech); the fourth distinct entry arms a free, stronger EX for the next slot 1–4 cast,
 * which CanStart latches and Fire, OnChargeStart/ReleaseCharge or CustomDash spend. Awaken
 * rewrites slot 5 into the Final Fist until EndAwaken restores it, starts its cooldown and begins
 * Exhaustion. CastVariant packs this state into bits that GhostVariant unpacks on remote copies,
 * and Tick runs the timers and worn-item effects each frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>The Awakened: a katana and ki melee class. A three-cut basic combo whose third cut, struck on the blade's glint, becomes Black Lightning;
    /// Spirit Wave (charged ki beam), Thunder Step (blink cuts) or Vortex Palm, Spirit Guardian, Crystal Clap and the Vital Point counter.
    /// Four different techniques in a row make the next technique a free, stronger EX (Sakuga). R: AWAKEN, or the FINAL FIST while awakened.</summary>
    public class AwakenedKit : ClassKit
    {
        /// <summary>
        /// Most of these alias AwakenedFx colours, so the kit's slashes, beams and HUD effects
        /// share one palette; Water and Ivoryish are the only ones defined here.
        /// </summary>
        public static readonly Color Ki = AwakenedFx.Ki;
        public static readonly Color KiPale = AwakenedFx.KiPale;
        public static readonly Color Water = Art.Hex("6fc8ff");
        public static readonly Color Amber = AwakenedFx.Amber;
        public static readonly Color Spark = AwakenedFx.Spark;
        public static readonly Color Red = AwakenedFx.Red;
        public static readonly Color Ink = AwakenedFx.Ink;
        static readonly Color Ivoryish = Art.Hex("f4ecff");

        // Technique ids for the Sakuga chain.
        const int TWheel = 1;
        /// <summary>
        /// Every id must stay distinct and nonzero: lastTech uses 0 for "none", and Tech only
        /// advances the chain when the id differs from the last one.
        /// </summary>
        const int TWave = 2;
        const int TStep = 3;
        const int TVortex = 4;
        const int TGuardian = 5;
        const int TCrystal = 6;
        const int TVital = 7;
        const int TFist = 8;

        // Forms I-VII by level.
        public static readonly int[] FormLevels = { 1, 8, 20, 40, 70, 110, 160 };
        /// <summary>
        /// Picks the highest form whose FormLevels entry the level reaches, checked from the top;
        /// e.g. level 45 passes FormLevels[3] = 40 but not [4] = 70, so Form 4. With p unset the
        /// level counts as 1, giving Form 1.
        /// </summary>
        public int Form
        {
            get
            {
                int l = p ? p.level : 1;
                if (l >= FormLevels[6]) return 7;
                if (l >= FormLevels[5]) return 6;
                if (l >= FormLevels[4]) return 5;
                if (l >= FormLevels[3]) return 4;
                if (l >= FormLevels[2]) return 3;
                if (l >= FormLevels[1]) return 2;
                return 1;
            }
        }

        // Arsenal looks and effects.
        AwakenAura limiterAura;
        /// <summary>
        /// Countdown to the next ground ring while the limiter is open; reloaded to 0.55s each time
        /// it fires.
        /// </summary>
        float limiterPulse;
        /// <summary>
        /// Eased 0..1 blend of the awakened look, moved at 3 per second in AwakeLooks, so a full
        /// fade in or out takes about 0.33s.
        /// </summary>
        float awakeLook;
        /// <summary>
        /// Parts of the current visual, found by child name and cached; all are searched again
        /// whenever the visual's EntityId differs from looksFor.
        /// </summary>
        Transform haloPivot;
        Spinner haloSpin;
        Renderer[] trimLights;
        /// <summary>
        /// Spawned once and then kept; when it should not show, its weight is set to 0 rather than
        /// the object being destroyed.
        /// </summary>
        GameObject sunDisc;
        EntityId looksFor;

        /// <summary>
        /// Cuts landed in the current basic string, 0..2; at 2 the next basic press is the wheel
        /// third cut.
        /// </summary>
        int combo;
        /// <summary>
        /// Time left before the string drops; set to 0.9s after each of the first two cuts, and on
        /// expiry both combo and glintAt are reset.
        /// </summary>
        float comboT;
        /// <summary>
        /// Lets the glint flash in Tick play once per string.
        /// </summary>
        bool glintShown;
        /// <summary>
        /// Decided at the third cut's windup and cleared by Strike when that cut fires.
        /// </summary>
        bool blackFlash;
        /// <summary>
        /// Time the glint window opens; -9 keeps Glint01 and InGlint false while no string is
        /// running.
        /// </summary>
        float glintAt = -9f;

        // 0..4: different techniques in a row. At 4 the next technique fires as a free, stronger EX.
        int sakuga;
        /// <summary>
        /// Decay timer; while the chain is not ready, each expiry removes one step and reloads
        /// 1.5s.
        /// </summary>
        float sakugaT;
        int lastTech;
        /// <summary>
        /// Set when the count reaches 4; it freezes the count and its decay until SpendSakuga
        /// clears it.
        /// </summary>
        bool sakugaReady;
        /// <summary>
        /// Latched by CanStart for the cast being started and cleared by whichever hook consumes
        /// it.
        /// </summary>
        bool sakugaCast;
        /// <summary>
        /// Read-only views of the chain state; nothing outside the class can change it through
        /// them.
        /// </summary>
        public int Sakuga { get { return sakuga; } }
        public bool SakugaReady { get { return sakugaReady; } }

        // Awakening, the ultimate.
        bool awakened;
        /// <summary>
        /// awakenT counts down in Tick; awakenMax keeps the starting length so AwakenLeft01 can
        /// report a fraction.
        /// </summary>
        float awakenT, awakenMax;

        public bool Awakened { get { return awakened; } }
        // When the Awakening began; the Final Fist is locked for its first 1.2s.
        float awakenStart;
        // Exhaustion after the Awakening ends: slower movement and less energy gain.
        float exhaustT;
        /// <summary>
        /// E.g. 7s left of 14 gives 0.5; with awakenMax 0, before any Awakening has started, it
        /// reports 0 instead of dividing by zero.
        /// </summary>
        public float AwakenLeft01 { get { return awakenMax > 0f ? Mathf.Clamp01(awakenT / awakenMax) : 0f; } }
        /// <summary>
        /// Normalised against a fixed 3s; EndAwaken takes exhaustT from live config (up to 8s), and
        /// Clamp01 holds the result at 1 for anything longer than 3s.
        /// </summary>
        public float Exhaust01 { get { return Mathf.Clamp01(exhaustT / 3f); } }
        /// <summary>
        /// The Awakening aura; ShowAura destroys any existing one before attaching a new one.
        /// </summary>
        AwakenAura aura;
        // How long after the glint the third cut still counts as Black Lightning.
        float GlintWindow { get { return (TouchControls.Active ? 0.18f : 0.12f) + (Form >= 7 ? 0.04f : 0f) + (Has(Power.RisingSunEdge) ? 0.04f : 0f); } }
        /// <summary>
        /// Fades from 1 when the glint opens to 0 when it closes; e.g. with a 0.12s window, 0.03s
        /// after glintAt gives 1 - 0.25 = 0.75. Outside the window, or when the next cut is not the
        /// third, it is 0.
        /// </summary>
        public float Glint01
        {
            get
            {
                float w = GlintWindow;
                return combo == 2 && Time.time >= glintAt && Time.time <= glintAt + w ? 1f - (Time.time - glintAt) / w : 0f;
            }
        }

        /// <summary>
        /// Orb shown at the palm while Spirit Wave charges; Tick destroys it if the charging state
        /// ends without ReleaseCharge having removed it.
        /// </summary>
        KiOrb chargeOrb;
        /// <summary>
        /// Time until the next charge sound, which replays every 0.2s with rising pitch.
        /// </summary>
        float chargeSnd;

        // Set on the Sakuga cast of Spirit Wave and read by ReleaseCharge once.
        bool waveSakuga;

        /// <summary>
        /// Latest Spirit Wave beam; the EX channel steers its own captured reference to it.
        /// </summary>
        KiBeam heldWave;
        /// <summary>
        /// One guardian at a time: Guardian makes this one vanish before spawning another.
        /// </summary>
        SpiritGuardian guardian;
        /// <summary>
        /// Origin of the latest blink; once blinkFromSet is true, OnPerfectDodge places the
        /// substitution decoy there.
        /// </summary>
        Vector3 lastBlinkFrom;
        bool blinkFromSet;
        /// <summary>
        /// Stealth time from a blink echo or a substitution; while it is above 0, Tick keeps
        /// Player.Stealthed on for the local player.
        /// </summary>
        float decoyT;
        // How long the current out-of-combat run has lasted; past 1.2s the rig blends into the hero run.
        float runT;

        // Last form announced with a banner.
        int lastFormShown;
        // Cast variant flags received for a remote player.
        bool ghostSakuga;
        bool ghostBlack;
        bool ghostAwake;
        /// <summary>
        /// Combo count taken from bits 4–5 of a remote cast variant.
        /// </summary>
        int ghostCombo;

        /// <summary>
        /// Defaults captured in Init so EndAwaken and the charge code can put back values that the
        /// Awakening rewrites.
        /// </summary>
        float defR;
        float defRWind;
        float defMaxCharge;
        /// <summary>
        /// Armed by Awaken when SealedRiftblade is held; the next basic cut spends it on one
        /// crescent wave.
        /// </summary>
        bool sealedWave;
        /// <summary>
        /// True after WeightedBands drops its weights; attack and move speed each rise 15% until
        /// combat ends.
        /// </summary>
        bool weightsOff;
        /// <summary>
        /// True while LimiterRing is held and health is below the configured fraction; doubles
        /// energy gain through EnergyMul.
        /// </summary>
        bool limiterOpen;
        /// <summary>
        /// Seconds of unbroken combat, reset to 0 on the first frame out of combat.
        /// </summary>
        float combatT;

        /// <summary>
        /// Per-frame upkeep of worn items and the awakened look; Tick calls it only for the
        /// non-ghost copy.
        /// </summary>
        void ArsenalTick(float dt)
        {
            if (Has(Power.WeightedBands))
            {
                bool inCombat = p.InCombat;
                combatT = inCombat ? combatT + dt : 0f;
                // Weights drop after K("weights") seconds of combat, 6 by default and clamped to
                // 2..15; leaving combat restores them and resets combatT, so the next fight starts
                // the count again.
                if (!weightsOff && combatT >= K("weights", 6f, 2f, 15f))
                {
                    weightsOff = true;
                    DropWeights();
                }
                else if (weightsOff && !inCombat)
                {
                    weightsOff = false;
                    ArsenalFx.Show(p, "weights", true);
                }
            }
            else if (weightsOff)
            {
                // Losing the WeightedBands power while the weights are off clears the flag and
                // shows them again, ending the speed bonus.
                weightsOff = false;
                ArsenalFx.Show(p, "weights", true);
            }

            // Opens below K("limiter") of max health, 30% by default and clamped to 10..60%; e.g.
            // 200 max health opens below 60. Death closes it.
            bool open = Has(Power.LimiterRing) && !p.dead && p.hp < p.maxHp * K("limiter", 0.3f, 0.1f, 0.6f);
            // The burst, text and shake fire only on the edge from closed to open; closing has no
            // effect of its own besides removing the aura.
            if (open != limiterOpen)
            {
                limiterOpen = open;
                if (open)
                {
                    RingWave.Spawn(new Vector3(p.Pos.x, 0.05f, p.Pos.z), Art.Hex("ff3b4e"), 3.4f, 0.3f, 0.3f, 0.4f);
                    if (Local)
                    {
                        Hud.Float(p.Pos + Vector3.up * 2.6f, "LIMITER RELEASED", Art.Hex("ff6a7a"), 1.1f);
                        PixelCamera.Shake(0.2f);
                    }
                    Sfx.Play("boom", 0.4f, 0.08f);
                }
            }
            // Glows only on even frames, which halves the particle rate.
            if (limiterOpen && Time.frameCount % 2 == 0)
                Fx.Glow(p.Pos + Vector3.up * Random.Range(0.2f, 1.9f) + Random.insideUnitSphere * 0.5f, Art.Hex("ff3b4e"), 1, 0.08f, 1.8f, 0.1f, 0.45f);
            // The aura is attached lazily, so it still appears if the visual was missing at the
            // moment the limiter opened.
            if (limiterOpen && !limiterAura && p.visual)
                limiterAura = AwakenAura.Attach(p.visual, Art.Hex("ffb0b0"), Art.Hex("ff2a3a"), 1.15f);
            if (limiterAura && !limiterOpen)
            {
                Object.Destroy(limiterAura.gameObject);
                limiterAura = null;
            }
            if (limiterOpen)
            {
                limiterPulse -= dt;
                if (limiterPulse <= 0f)
                {
                    limiterPulse = 0.55f;
                    RingWave.Spawn(new Vector3(p.Pos.x, 0.05f, p.Pos.z), Art.Hex("ff3b4e"), 2.4f, 0.22f, 0.25f, 0.35f);
                }
            }
            // Particle rate follows the chain: one every max(2, 7 - sakuga) frames, so every 7th
            // frame at 0 steps and every 3rd at 4.
            if (Has(Power.DawnHaori) && Time.frameCount % Mathf.Max(2, 7 - sakuga) == 0)
            {
                Vector3 back = -p.transform.forward;
                Fx.Glow(p.Pos + back * 0.3f + p.transform.right * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(0.15f, 0.5f),
                    Random.value < 0.3f ? Art.Hex("ffc24a") : KiColor, 1, 0.04f, 1.8f, 0.07f, 0.35f);
            }
            // A squared speed above 9 means moving faster than 3 units per second.
            if (Has(Power.CalmOniMask) && p.vel.sqrMagnitude > 9f && Time.frameCount % 2 == 0 && p.rig && p.rig.head)
                Fx.Glow(p.rig.head.position + p.transform.forward * 0.2f + Vector3.up * 0.25f, Art.Hex("ff3b4e"), 1, 0.01f, 0.2f, 0.05f, 0.3f);
            AwakeLooks(dt);
        }

        /// <summary>
        /// Blends the awakened cosmetics on the current visual: scales and spins the halo, lights
        /// the haori trims and weights the sun disc, all by awakeLook.
        /// </summary>
        void AwakeLooks(float dt)
        {
            awakeLook = Mathf.MoveTowards(awakeLook, awakened ? 1f : 0f, dt * 3f);
            // Without a visual only the blend value advances.
            if (!p.visual) return;
            EntityId id = p.visual.GetEntityId();
            // A new visual invalidates every cached part, so they are cleared and searched again,
            // inactive children included.
            if (id != looksFor)
            {
                looksFor = id;
                haloPivot = null;
                haloSpin = null;
                trimLights = null;
                List<Renderer> trims = new List<Renderer>();
                foreach (Transform t in p.visual.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "haloPivot")
                    {
                        haloPivot = t;
                        haloSpin = t.GetComponent<Spinner>();
                    }
                    if (t.name == "trim2" || t.name == "tailTrim" || t.name == "backTrim")
                    {
                        Renderer r = t.GetComponent<Renderer>();
                        if (r) trims.Add(r);
                    }
                }
                trimLights = trims.ToArray();
            }
            if (haloPivot)
            {
                // awakeLook 0..1 maps to a halo scale of 1..1.45 and a spin of 40..180 degrees per
                // second.
                haloPivot.localScale = Vector3.one * (1f + 0.45f * awakeLook);
                if (haloSpin) haloSpin.degPerSec = 40f + 140f * awakeLook;
                if (awakeLook > 0.5f && Time.frameCount % 4 == 0)
                    Fx.Glow(haloPivot.position + Random.insideUnitSphere * 0.35f * p.transform.lossyScale.y, Art.Hex("ffd34a"), 1, 0.03f, 0.6f, 0.06f, 0.3f);
            }
            if (Has(Power.WhiteCaptainHaori) && trimLights != null && trimLights.Length != 0)
            {
                // Emission pulses between 75% and 100% of 0.9 × awakeLook at 6 radians per second;
                // at awakeLook 0 the colour is black, which darkens the trims while the keyword
                // stays on.
                Color glow = Art.Hex("ffc24a") * (0.9f * awakeLook * (0.75f + 0.25f * Mathf.Sin(Time.time * 6f)));
                foreach (Renderer r in trimLights)
                {
                    if (!r) continue;
                    Material m = r.material;
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", glow);
                }
                if (awakeLook > 0.5f && Time.frameCount % 3 == 0)
                {
                    Renderer r = trimLights[Random.Range(0, trimLights.Length)];
                    if (r)
                    {
                        Bounds b = r.bounds;
                        Fx.Glow(new Vector3(Random.Range(b.min.x, b.max.x), Random.Range(b.min.y, b.max.y), Random.Range(b.min.z, b.max.z)), Art.Hex("ffd34a"), 1, 0.02f, 0.5f, 0.06f, 0.3f);
                    }
                }
            }
            // The disc shows once the blend passes 0.02, so it lingers while fading out; death or
            // a missing power drop its weight to 0.
            bool showSun = Has(Power.RisingSunEdge) && awakeLook > 0.02f && !p.dead;
            if (showSun && !sunDisc) sunDisc = SunAtBack.Spawn(p);
            if (sunDisc) sunDisc.GetComponent<SunAtBack>().weight = showSun ? awakeLook : 0f;
        }

        /// <summary>
        /// Hides the worn weights and drops one falling copy below each arm that exists, offset by
        /// the rig's scale.
        /// </summary>
        void DropWeights()
        {
            ArsenalFx.Show(p, "weights", false);
            if (p.rig)
            {
                foreach (Transform arm in new Transform[] { p.rig.armL, p.rig.armR })
                {
                    if (arm) FallingWeight.Spawn(arm.TransformPoint(new Vector3(0f, -0.42f * p.rig.transform.lossyScale.y, 0f)));
                }
            }
            Fx.Dust(p.Pos, 14, 2f, Game.CurrentMapDust);
            Sfx.Play("thud", 0.8f, 0.08f);
            Sfx.Play("heavy", 0.4f, 0.08f);
            if (Local)
            {
                Hud.Float(p.Pos + Vector3.up * 2.6f, "WEIGHTS OFF", Art.Hex("e6e2d6"), 1f);
                PixelCamera.Shake(0.12f);
            }
        }

        /// <summary>
        /// Drags every hostile unit within r toward eye with a near-zero damage hit whose knockback
        /// grows with distance at 2.2 per unit, capped at 7; a foe 2 units out gets 4.4. Units
        /// within about 0.45 of the eye are skipped, which also avoids normalising a near-zero
        /// vector.
        /// </summary>
        void SpiralPull(Vector3 eye, float r)
        {
            foreach (Unit u in Combat.InRange(eye, Team.Player, r))
            {
                if (!u || u.dead) continue;
                Vector3 d = eye - u.Pos;
                d.y = 0f;
                if (d.sqrMagnitude < 0.2f) continue;
                p.HitEnemy(u, 0.05f, d.normalized, Mathf.Min(7f, d.magnitude * 2.2f), KiEl, false, 0f, 0f, 0f, 0f, 0f, 0f, 0f, true);
                KiBolt.Spawn(u.Pos + Vector3.up, eye + Vector3.up, KiPale, KiColor, false, 0.2f, 0.12f, 0.4f);
            }
            RingWave.Spawn(new Vector3(eye.x, 0.05f, eye.z), KiColor, r * 2f, 0.3f, 0.3f, 0.35f);
        }

        /// <summary>
        /// Reads a live-tunable value under the "aw." prefix with its default and clamp range; the
        /// getters below call it on every access, so a changed value applies from the next use.
        /// </summary>
        static float K(string key, float def, float min, float max) { return LiveConfig.F("aw." + key, def, min, max); }
        /// <summary>
        /// Default multipliers: Black Lightning 2.5, Sakuga 1.5, Final Fist 5 (3 against bosses),
        /// Vital Point 3; AwakenTime is 10 seconds.
        /// </summary>
        static float BlackMul { get { return K("black", 2.5f, 1f, 5f); } }
        static float SakugaMul { get { return K("sakuga", 1.5f, 1f, 3f); } }
        static float KiTech { get { return K("ki", 1f, 0.2f, 3f); } }
        static float BladeTech { get { return K("blade", 1f, 0.2f, 3f); } }
        static float AwakenTime { get { return K("awake", 10f, 4f, 20f); } }
        static float FistMul { get { return K("fist", 5f, 1f, 12f); } }
        static float FistBossCap { get { return K("fistboss", 3f, 0.5f, 8f); } }
        static float VitalMul { get { return K("vital", 3f, 0.5f, 8f); } }

        /// <summary>
        /// Fixed class identity and base stats, read through the ClassKit overrides.
        /// </summary>
        public override PlayerClass Class { get { return PlayerClass.Awakened; } }
        public override string Title { get { return "Awakened"; } }
        public override string Role { get { return "Melee · Ki · Combos"; } }
        public override string Lore { get { return "When the Violet Rift opened, more than monsters spilled out: echoes of heroes from other worlds. The Awakened sees those echoes and learns every technique just by watching."; } }
        public override WeaponKind Weapon { get { return WeaponKind.Katana; } }
        public override OffhandKind Offhand { get { return OffhandKind.Bracer; } }
        public override Color HitColor { get { return Ivoryish; } }
        public override Color CounterColor { get { return KiPale; } }
        /// <summary>
        /// Trail colour priority: awakened beats a ready chain, which beats the ki colour.
        /// </summary>
        public override Color TrailColor { get { return awakened ? Red : sakugaReady ? Amber : KiColor; } }
        public override float HpMul { get { return 0.9f; } }
        public override float CritBonus { get { return 4f; } }
        public override float MoveBonus { get { return 5f; } }
        public override float BasicMoveMul { get { return 0.7f; } }
        public override float CounterTime { get { return 0.4f; } }
        public override float CounterMoveMul { get { return 0.3f; } }
        /// <summary>
        /// Awakened (1.2) and dropped weights (1.15) stack multiplicatively: both together give
        /// 1.38.
        /// </summary>
        public override float AttackSpeedMul { get { return (awakened ? 1.2f : 1f) * (weightsOff ? 1.15f : 1f); } }
        public override float MoveMulExtra
        {
            get
            {
                // Each factor is 1 when its condition is off; e.g. awakened, weights off and
                // DawnHaori at three chain steps gives 1.1 × 1.15 × 1.06 ≈ 1.34. The DawnHaori
                // bonus is 2% per step, so 8% at four.
                return (awakened ? 1.1f : 1f) * (exhaustT > 0f ? 0.8f : 1f) * (p && p.state == Player.State.Charging ? 0.9f : 1f)
                    * (weightsOff ? 1.15f : 1f) * (Has(Power.DawnHaori) ? 1f + Mathf.Min(0.08f, 0.02f * sakuga) : 1f);
            }
        }
        /// <summary>
        /// Exhaustion halves energy gain and an open limiter doubles it, so both together give 1.
        /// </summary>
        public override float EnergyMul { get { return (exhaustT > 0f ? 0.5f : 1f) * (limiterOpen ? 2f : 1f); } }
        public override int ExtraDashCharges { get { return Has(Power.WandererKasa) ? 1 : 0; } }
        /// <summary>
        /// Guards against p being unset; in that case every power check is false.
        /// </summary>
        bool Has(Power pw) { return p && p.Has(pw); }
        public bool WeightsOff { get { return weightsOff; } }
        public bool LimiterOpen { get { return limiterOpen; } }

        public override HumanoidStyle Style
        {
            get
            {
                return new HumanoidStyle
                {
                    reference05 = true,
                    scale = 1f,
                    skin = Art.Hex("e8c4a4"),
                    tunic = Art.Hex("efe6d2"),
                    pants = Art.Hex("1c2244"),
                    accent = Ki,
                    hair = Art.Hex("cdb8ff"),
                    head = HeadKind.Hair
                };
            }
        }

        public override string Status
        {
            get
            {
                // E.g. two chain steps, awakened with 6.2s left, Form 3: "SAKUGA ■■□□   AWAKENED
                // 6.2s  (R: Final Fist)   FORM III". The chain never exceeds 4, so there are
                // always four boxes.
                string s = "SAKUGA " + new string('■', sakuga) + new string('□', 4 - sakuga) + (sakugaReady ? "  READY" : "");
                if (awakened) s += "   AWAKENED " + awakenT.ToString("0.0") + "s  (R: Final Fist)";
                else if (exhaustT > 0f) s += "   EXHAUSTED " + exhaustT.ToString("0.0");
                s += "   FORM " + Roman(Form);
                return s;
            }
        }

        /// <summary>
        /// Any value outside 1..6, including 0 or 8, falls to "VII".
        /// </summary>
        public static string Roman(int n)
        {
            switch (n)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                case 6: return "VI";
                default: return "VII";
            }
        }

        /// <summary>
        /// Ki techniques take their affinity from the offhand item, blade techniques (BladeEl) from
        /// p.Aff; with no inventory, ForWeapon is asked about a null item.
        /// </summary>
        Affinity KiAff { get { return Affinity.ForWeapon(p && p.inv != null ? p.inv.Equipped(Slot.Offhand) : null); } }
        /// <summary>
        /// Plasma affinity keeps the class's own ki colour, and KiEl gives it the Arcane element;
        /// any other affinity recolours ki by its element.
        /// </summary>
        Color KiColor { get { Affinity a = KiAff; return a.plasma ? Ki : ReferenceCharacterArt.AwakenedKi(a.el); } }
        Element KiEl { get { Affinity a = KiAff; return a.plasma ? Element.Arcane : a.el; } }
        /// <summary>
        /// Plasma blades strike as Physical.
        /// </summary>
        Element BladeEl { get { Affinity a = p.Aff; return a.plasma ? Element.Physical : a.el; } }
        /// <summary>
        /// 3% per form above I, times the "form" config; Form 4 at the default gives 1.09, Form VII
        /// 1.18.
        /// </summary>
        float FormMul { get { return 1f + (Form - 1) * 0.03f * K("form", 1f, 0f, 3f); } }
        /// <summary>
        /// Only 30% of the offhand's power carries over: power 2 gives 1.3 before tech and form
        /// scaling.
        /// </summary>
        float KiMul { get { return Mathf.Lerp(1f, KiAff.power, 0.3f) * KiTech * FormMul; } }
        float BladeMul { get { return BladeTech * FormMul; } }
        float KiSize { get { return KiAff.size * (awakened ? 1.15f : 1f); } }
        /// <summary>
        /// Point where ki is gathered; without a rig or offhand tip it falls back to 1 unit up and
        /// 0.45 along the aim.
        /// </summary>
        Vector3 Palm
        {
            get
            {
                if (!p.rig || !p.rig.offTip) return p.Pos + Vector3.up * 1f + p.aimDir * 0.45f;
                return p.rig.offTip.position;
            }
        }
        /// <summary>
        /// True only for the non-ghost copy that is Player.I; camera, HUD and several sounds are
        /// gated on it.
        /// </summary>
        bool Local { get { return !p.ghost && p == Player.I; } }

        public override void Init()
        {
            // Slots: 0 basic string, 1 Spirit Wave (charged), 2 Thunder Step, 3 Spirit Guardian, 4
            // Crystal Clap, 5 Awaken or Final Fist, 6 Vital Point counter.
            a[0] = Ab("River Edge", "LMB", "riveredge", Water, "Two flowing cuts, then a water wheel around your aim.\nStrike the third cut on the blade's GLINT for BLACK LIGHTNING: x2.5 damage, +10 ki.", 0f, 0.1f, 0.16f);
            a[0].scalesWithAttackSpeed = true;
            a[1] = Ab("Spirit Wave", "RMB", "spiritwave", Ki, "Hold to gather ki at your hip, release a wave that pierces the whole line. A full charge (1.5s) hits hardest. You move slower while charging.", 5f, 0.05f, 0.22f);
            a[1].charge = true;
            a[1].maxCharge = 1.5f;
            a[1].exCost = 25;
            a[1].exDesc = "EX (Shift): the wave is held for a second and swept toward your aim.";
            a[2] = Ab("Thunder Step", "Space", "thunderstep", Spark, "Blink through foes. Each one you cross carries a cut that bursts a beat after your blade clicks home.", 4f, 0.15f, 0.2f);
            a[2].exCost = 25;
            a[2].exDesc = "EX (Shift): VORTEX PALM - rush with a spiral sphere in your palm; the first foe is drilled and thrown.";
            a[3] = Ab("Spirit Guardian", "Q", "guardian", Ki, "A guardian of ki rises over your shoulder and throws a blur of fists into a cone, then one heavy blow.", 9f, 0.1f, 0.12f);
            a[3].exCost = 25;
            a[3].exDesc = "EX (Shift): the guardian goes to your aim and fights there alone for 3s.";
            a[4] = Ab("Crystal Clap", "E", "crystalclap", Ki, "Clap and touch the ground: rift crystals erupt in a line and toss foes into the air.", 8f, 0.25f, 0.18f);
            a[4].exCost = 25;
            a[4].exDesc = "EX (Shift): raise a crystal wall at your aim that stops monster shots for 3s.";
            a[5] = Ab("Awaken", "R", "awaken", Amber, "ULTIMATE: AWAKEN for 10s - faster blows, every technique turned up, Sakuga links twice as fast. Press R again for the FINAL FIST, which ends it. Afterwards: 3s of Exhaustion.", 20f, 0.4f, 0.2f);
            a[5].energyCost = 100;
            a[6] = Ab("Vital Point", "F", "vitalpoint", KiPale, "Counter stance: if struck, tap the attacker's vital points. A beat later, they burst.", 7f, 0.15f, 0.2f);
            // Saved after the slots are built; Awaken and the awakened charge change these fields,
            // and EndAwaken, Tick or ReleaseCharge set them back.
            defR = a[5].cooldown;
            defRWind = a[5].windup;
            defMaxCharge = a[1].maxCharge;
        }

        /// <summary>
        /// Runs each frame on every copy: string timeout, charge cleanup, glint flash, chain decay,
        /// Awakening and Exhaustion timers, then item upkeep for the owning copy, the run blend and
        /// the form banner.
        /// </summary>
        public override void Tick(float dt)
        {
            if (comboT > 0f)
            {
                comboT -= dt;
                // A timed-out string also cancels its glint, so a late third press starts a new
                // string instead of landing a black cut.
                if (comboT <= 0f)
                {
                    combo = 0;
                    glintAt = -9f;
                }
            }
            // A charge that ends without ReleaseCharge leaves an orb, a possibly halved maxCharge
            // and a pending chain spend; all are reset here.
            if (chargeOrb && p.state != Player.State.Charging)
            {
                Object.Destroy(chargeOrb.gameObject);
                chargeOrb = null;
                a[1].maxCharge = defMaxCharge;
                waveSakuga = false;
            }
            // The white flash marks the glint opening; it is limited to 0.3s after glintAt and
            // flagged so it plays once.
            if (combo == 2 && !glintShown && Time.time >= glintAt && Time.time < glintAt + 0.3f)
            {
                glintShown = true;
                ImpactFlash.Spawn(p.rig && p.rig.weaponTip ? p.rig.weaponTip.position : p.Pos + Vector3.up * 1.2f, Color.white, 0.55f, 0.07f, false);
                if (Local) Sfx.PlayPitch("ui", 0.3f, 2.2f);
            }
            // Decay runs only while not ready: e.g. at 3 steps with no new technique, the first
            // step drops 3s after the last advance, then one more every 1.5s, and lastTech clears
            // at 0.
            if (sakuga > 0 && !sakugaReady)
            {
                sakugaT -= dt;
                if (sakugaT <= 0f)
                {
                    sakuga--;
                    sakugaT = 1.5f;
                    if (sakuga == 0) lastTech = 0;
                }
            }
            if (sakugaReady && Time.frameCount % 4 == 0)
                Fx.Glow(p.Pos + Vector3.up * Random.Range(0.4f, 1.8f) + Random.insideUnitSphere * 0.4f, Amber, 1, 0.05f, 1.1f, 0.07f, 0.4f);
            if (awakened)
            {
                awakenT -= dt;
                // Death ends the Awakening through the same path as running out of time.
                if (p.dead || awakenT <= 0f) EndAwaken(false);
            }
            if (exhaustT > 0f)
            {
                exhaustT -= dt;
                if (Time.frameCount % 6 == 0)
                    Fx.Smoke(p.Pos + Vector3.up * 1.6f, 1, 0.2f, new Color(0.7f, 0.68f, 0.8f, 0.5f));
            }
            // Only the local copy writes the stealth flag; when decoyT crosses 0 it is set false
            // in that same frame.
            if (decoyT > 0f)
            {
                decoyT -= dt;
                if (Local) Player.Stealthed = decoyT > 0f;
            }
            // Item effects and the awakened look run only for the non-ghost copy.
            if (!p.ghost) ArsenalTick(dt);
            if (p.rig)
            {
                // The hero-run blend needs a speed over 5.44, the free state, no combat and the
                // HeroRunOn setting; runT restarts at 0 whenever any of these fails.
                bool running = !p.ghost && HeroRunOn && p.state == Player.State.Free && !p.InCombat && p.vel.magnitude > 5.44f;
                runT = running ? runT + dt : 0f;
                // The blend rises at 3 per second once the run passes 1.2s and falls at 6 per
                // second otherwise, so leaving it is twice as fast as entering it.
                p.rig.heroRun = Mathf.MoveTowards(p.rig.heroRun, runT > 1.2f ? 1f : 0f, dt * (runT > 1.2f ? 3f : 6f));
            }
            // lastFormShown starts at 0, so the first check only records the form; later changes
            // show a banner, except in a trial.
            if (Local && Form != lastFormShown)
            {
                if (lastFormShown > 0 && !Game.Trial) Hud.Banner("FORM " + Roman(Form), FormLine(Form), Amber);
                lastFormShown = Form;
            }
        }

        public static bool HeroRunOn
        {
            get
            {
                // The setting defaults to on, and any PlayerPrefs exception also counts as on.
                try { return PlayerPrefs.GetInt("ps_aw_herorun", 1) == 1; }
                catch { return true; }
            }
        }

        public static string FormLine(int f)
        {
            switch (f)
            {
                case 2: return "Thunder Step cuts leap to one more foe";
                case 3: return "A full Spirit Wave scorches the ground with its element";
                case 4: return "The Guardian's last blow sends a shockwave";
                case 5: return "Crystal Clap raises two rows";
                case 6: return "Awakening lasts 12s";
                case 7: return "A wider glint and a wider Final Fist";
                default: return "";
            }
        }

        /// <summary>
        /// Advances the chain for a technique that landed. A repeat of lastTech only keeps at least
        /// 1.5s on the timer. A new id becomes lastTech even while ready, but the count grows only
        /// when not ready: by 1, or by 2 while awakened, capped at 4, with a fresh 3s timer.
        /// Awakened from 0, two different techniques reach 4.
        /// </summary>
        void Tech(int id)
        {
            if (id == lastTech)
            {
                sakugaT = Mathf.Max(sakugaT, 1.5f);
                return;
            }
            lastTech = id;
            if (sakugaReady) return;
            int before = sakuga;
            sakuga = Mathf.Min(4, sakuga + (awakened ? 2 : 1));
            sakugaT = 3f;
            // Comparing with before keeps the callout and tip to the step that crosses 4.
            if (sakuga >= 4 && before < 4)
            {
                sakugaReady = true;
                if (Local)
                {
                    Hud.Callout(p.Pos + Vector3.up * 3f, "SAKUGA", Amber, 1.4f);
                    Sfx.Play("levelup", 0.25f, 0.08f);
                    Hud.Tip("aw_sakuga", "SAKUGA READY", "Four different techniques in a row: your next technique fires as its EX for free, +50%. Repeating one technique adds nothing.", "f1b24a");
                }
            }
        }

        // Slots whose casts can spend a ready Sakuga.
        static bool Technique(int slot)
        {
            // Basic cuts (slot 0), Awaken (5) and the counter (6) never spend a ready chain.
            return slot == 1 || slot == 2 || slot == 3 || slot == 4;
        }

        /// <summary>
        /// Clears the whole chain, lastTech included, so the technique just cast can count as the
        /// first of the next four.
        /// </summary>
        void SpendSakuga()
        {
            sakuga = 0;
            sakugaReady = false;
            lastTech = 0;
            if (Local)
            {
                HudAwakenedFx.ImpactFrame(0.07f, Color.white, 0f);
                HudAwakenedFx.SpeedLines(0.35f, Amber);
                Juice.Hitstop(0.08f);
                PixelCamera.Punch(0.12f, 0.35f);
            }
            Fx.Burst(p.Pos + Vector3.up, Amber, 18, 8f, 0.12f, 0.4f, 0.8f);
        }

        public override int CastVariant(int slot)
        {
            // Packs the cast state into bits: 1 spending the chain, 2 awakened, 4 a black third
            // cut, bits 4–5 the combo, bits 6–8 the form. E.g. an awakened black third cut at Form
            // 3 gives 2 + 4 + (2 << 4) + (3 << 6) = 230.
            int v = 0;
            if (sakugaReady && Technique(slot)) v |= 1;
            if (awakened) v |= 2;
            if (slot == 0 && combo == 2 && InGlint()) v |= 4;
            v |= (combo & 3) << 4;
            v |= (Form & 7) << 6;
            return v;
        }

        public override void GhostVariant(int slot, int variant)
        {
            // Unpacks CastVariant's bits on a remote copy; the form bits are not read back here,
            // and combo is only taken from slot 0 casts.
            ghostSakuga = (variant & 1) != 0;
            ghostAwake = (variant & 2) != 0;
            ghostBlack = (variant & 4) != 0;
            ghostCombo = (variant >> 4) & 3;
            if (slot == 0) combo = ghostCombo;
            if (ghostAwake != awakened)
            {
                if (ghostAwake)
                {
                    awakened = true;
                    awakenMax = awakenT = 10f;
                    // A remote Awakening starts with a fixed 10s and a start time 2s in the past,
                    // so the 1.2s Final Fist lock in CanStart has already passed on this copy.
                    awakenStart = Time.time - 2f;
                    ShowAura(true);
                }
                else EndAwaken(false);
            }
        }

        /// <summary>
        /// Decides before the windup whether this cast spends the chain: ghosts use the received
        /// flag, the owner needs a ready chain and a slot 1–4 technique. The answer waits in
        /// sakugaCast until that slot's fire hook reads it.
        /// </summary>
        public override bool CanStart(int slot, bool ex)
        {
            if (slot == 5 && awakened && Time.time - awakenStart < 1.2f) return false; // Final Fist is locked in
            sakugaCast = p.ghost ? ghostSakuga : (sakugaReady && Technique(slot));
            return true;
        }
        public override bool KeepsExFlag(int slot) { return false; }

        public override bool ManagesCooldown(int slot)
        { // While awakened, R's cooldown is set when the Awakening ends.
            return slot == 5 && awakened;
        }
        // True while the third cut would still land on the glint.
        bool InGlint()
        {
            // Accepts presses up to 0.02s before glintAt, while Glint01 starts exactly at glintAt.
            return combo == 2 && Time.time >= glintAt - 0.02f && Time.time <= glintAt + GlintWindow;
        }

        public override void OnWindup(int slot, bool ex, float dur)
        {
            switch (slot)
            {
                case 0:
                    // Black Lightning is decided at windup, so it is the press inside the window
                    // that counts, not the moment of impact; ghosts take it from the sender's
                    // flag.
                    blackFlash = combo == 2 && (p.ghost ? ghostBlack : InGlint());
                    // The wheel pose runs 0.26s past the windup and the first two cuts 0.16s; the
                    // cut side is 1 on the first cut and -1 on the second.
                    if (combo == 2) p.rig.Play(Pose.BladeWheel, dur + 0.26f, 1f, dur);
                    else p.rig.Play(Pose.BladeCut, dur + 0.16f, combo == 0 ? 1f : -1f, dur);
                    if (blackFlash)
                        ImpactFlash.Spawn(p.rig && p.rig.weaponTip ? p.rig.weaponTip.position : p.Pos + Vector3.up, Red, 0.8f, 0.06f, false);
                    break;
                case 3:
                    p.rig.Play(Pose.Command, dur + 0.9f, 1f, -1f);
                    break;
                case 4:
                    p.rig.Play(Pose.Clap, dur + 0.32f, 1f, dur);
                    Fx.Magic(p.Pos + Vector3.up * 1.2f + p.aimDir * 0.4f, KiColor, 8, 0.3f, 0.2f, 0.09f);
                    break;
                case 5:
                    if (!awakened)
                    {
                        p.rig.Play(Pose.PowerUp, dur + 0.5f, 1f, -1f);
                        // The Awaken windup grants invulnerability for its length plus 0.15s; the
                        // Final Fist windup below gets plus 0.1s.
                        p.invuln = Mathf.Max(p.invuln, dur + 0.15f);
                        if (Local)
                        {
                            HudAwakenedFx.CutIn("AWAKEN", Amber, 0.75f);
                            HudAwakenedFx.SpeedLines(0.6f, Amber);
                        }
                        Fx.Glow(p.Pos + Vector3.up, Amber, 24, 1.4f, 3f, 0.12f, 1.2f);
                        GroundMark.Crack(p.Pos, 1.6f, null, 3f);
                        Sfx.Play("roar", 0.35f, 0.08f);
                    }
                    else
                    {
                        p.rig.Play(Pose.Punch, dur + 0.32f, 1f, dur);
                        p.invuln = Mathf.Max(p.invuln, dur + 0.1f);
                        if (Local)
                        {
                            HudAwakenedFx.Quiet(dur + 0.05f);
                            HudAwakenedFx.CutIn("FINAL FIST", Color.white, dur + 0.2f);
                        }
                        Fx.Dust(p.Pos, 16, 2.5f, Game.CurrentMapDust);
                    }
                    break;
            }
        }

        public override void Fire(int slot, bool ex)
        {
            if (Game.Trial) SoulTrial.AwakenedCast(p, slot);
            // Only slots 3 and 4 spend here: slot 1 spends through OnChargeStart and
            // ReleaseCharge, and slot 2's EX through CustomDash. Spending forces ex on, so a ready
            // chain always fires the EX form.
            bool sk = sakugaCast && (slot == 3 || slot == 4);
            sakugaCast = false;
            if (sk)
            {
                SpendSakuga();
                ex = true;
            }
            switch (slot)
            {
                case 0:
                    Strike();
                    break;
                case 3:
                    Guardian(ex, sk);
                    break;
                case 4:
                    // With ex set, by the EX key or by a spent chain, Crystal Clap raises the wall
                    // instead of the line.
                    if (ex) CrystalWall(sk);
                    else CrystalLine(sk);
                    break;
                case 5:
                    if (awakened) FinalFist();
                    else Awaken();
                    break;
            }
        }

        /// <summary>
        /// Runs the basic string: combo 0 and 1 are cone cuts that advance the combo, the second
        /// also scheduling the glint; combo 2 is the wheel, which applies Black Lightning when
        /// blackFlash was set at windup and then resets the string.
        /// </summary>
        void Strike()
        {
            float side = combo == 0 ? 1f : -1f;
            // Water tinted 35% toward the blade's glow, or pure water for plasma blades.
            Color col = Color.Lerp(Water, p.Aff.glow, p.Aff.plasma ? 0f : 0.35f);
            if (combo < 2)
            {
                Vector3 dir = p.AttackStep(0.75f, 4.2f, 0.08f, 75f);
                Vector3 at = p.Pos + dir * 0.4f;
                SlashFx.Spawn(at, dir, 2.45f, 135f, col, side, 0.18f, 1f, side * 14f);
                SlashFx.Spawn(at, dir, 2.15f, 115f, Color.white, side, 0.11f, 1.06f, side * 14f);
                if (Has(Power.RisingSunEdge))
                    SlashFx.Spawn(at, dir, 2.6f, 140f, Art.Hex("ffc24a"), side, 0.2f, 0.95f, side * 14f);
                EchoArc(at, dir, 2.45f, 135f, side, side * 14f, 1f);
                // A sealed wave is spent by the first basic cut after the Awakening starts,
                // whichever cut of the string that is.
                if (sealedWave)
                {
                    sealedWave = false;
                    ReleasedWave(dir);
                }
                for (int i = 0; i < 4; i++)
                {
                    // Four glows spread across the arc, mirrored by side; for side 1 the angles
                    // are -55, about -18, 18 and 55 degrees.
                    float ang = side * Mathf.Lerp(-55f, 55f, i / 3f);
                    Fx.Glow(at + Quaternion.Euler(0f, ang, 0f) * dir * 2.3f + Vector3.up * 1f, Color.Lerp(Color.white, col, 0.3f), 1, 0.05f, 0.4f, 0.09f, 0.35f);
                }
                // Cone starting slightly behind the cut point: 2.55 reach, 120 degrees, 0.6 ×
                // BladeMul per unit.
                int hits = Combat.Cone(at - dir * 0.4f, dir, 2.55f, 120f, Team.Player, u =>
                    p.HitEnemy(u, 0.6f * BladeMul, dir, 1.4f, BladeEl, false, 0.03f, 0f, 0f, 0f, 0f, 3f, 0f, true));
                Sfx.Play("slash", 0.6f, 0.15f);
                if (hits > 0)
                {
                    Sfx.Play("water", 0.25f, 0.08f);
                    PixelCamera.Kick(dir, 0.15f);
                }
                p.SwingTrail(0.16f, false);
                combo++;
                comboT = 0.9f;
                if (combo == 2)
                {
                    // The glint opens after the recover time scaled by cast speed (floored at
                    // 0.25), plus 0.1s; e.g. a recover of 0.16 at cast speed 2 puts glintAt 0.08 +
                    // 0.1 = 0.18s ahead.
                    glintAt = Time.time + a[0].recover / Mathf.Max(0.25f, p.CastSpeed) + 0.1f;
                    glintShown = false;
                }
                return;
            }

            Vector3 fwd = p.AttackStep(1f, 4.2f, 0.09f, 75f);
            Vector3 center = p.Pos + fwd * 1.3f;
            // Copied and cleared first so the black cut applies to exactly this swing.
            bool bf = blackFlash;
            blackFlash = false;
            SlashFx.Spawn(p.Pos, fwd, 2.7f, 340f, bf ? Ink : col, 1f, 0.24f, 0.9f, 0f);
            SlashFx.Spawn(p.Pos, fwd, 2.4f, 320f, bf ? Red : Color.white, 1f, 0.16f, 0.95f, 0f);
            RingWave.Spawn(new Vector3(center.x, 0.05f, center.z), bf ? Red : col, 2.6f, 0.3f, 0.28f, 0.4f);
            if (!bf) Fx.Element(Element.Water, center + Vector3.up * 0.4f, 8, 1.2f);
            // Black Lightning multiplies the wheel's 1.1 by BlackMul: 2.75 × BladeMul at the
            // default 2.5.
            float coef = 1.1f * BladeMul * (bf ? BlackMul : 1f);
            List<Unit> struck = new List<Unit>();
            // Units actually struck are kept so Black Lightning and the Rising Sun follow-up act
            // only on them.
            int landed = Combat.Circle(center, 2.55f, Team.Player, u =>
            {
                if (p.HitEnemy(u, coef, u.Pos - p.Pos, bf ? 6f : 3f, BladeEl, false, bf ? 0.1f : 0.05f, 0f, 0f, 0f, 0f, bf ? 10f : 4f, 0f, true))
                    struck.Add(u);
            });
            Sfx.Play("slash", 0.8f, 0.08f);
            Sfx.Play("water", 0.35f, 0.08f);
            p.SwingTrail(0.22f, true);
            // The wheel counts as a technique only if it lands; BlackLightning calls Tech with the
            // same id again, which then only refreshes the timer.
            if (landed > 0)
            {
                Tech(TWheel);
                PixelCamera.Kick(fwd, 0.25f);
            }
            if (bf) BlackLightning(center, struck);
            // An extra fire hit on each struck unit still alive after the black cut.
            if (bf && Has(Power.RisingSunEdge))
            {
                foreach (Unit u in struck)
                {
                    if (u && !u.dead)
                        p.HitEnemy(u, 0.4f * BladeMul, u.Pos - p.Pos, 0f, Element.Fire, false, 0f, 0f, 0f, 0f, 0f, 0f, 0f, true);
                }
            }
            if (Has(Power.ThousandPetalEdge))
                PetalStorm.Spawn(p, center, 0.3f * BladeMul, BladeEl, Art.Hex("e8a8ff"));
            if (sealedWave)
            {
                sealedWave = false;
                ReleasedWave(fwd);
            }
            // While awakened every wheel also sends a crescent wave, in addition to any sealed
            // one.
            if (awakened) ReleasedWave(fwd);
            // Every wheel ends the string, whether it landed or not.
            combo = 0;
            comboT = 0f;
            glintAt = -9f;
        }

        /// <summary>
        /// Draws bolts to at most four struck units, or one bolt at the wheel centre when none were
        /// struck, then grants 10 energy regardless of hits.
        /// </summary>
        void BlackLightning(Vector3 center, List<Unit> struck)
        {
            Vector3 from = p.Pos + Vector3.up * 1.1f;
            int n = 0;
            foreach (Unit u in struck)
            {
                if (!u) continue;
                // n++ >= 4 lets the first four through and skips the fifth onward, though they
                // were still damaged.
                if (n++ >= 4) continue;
                Vector3 at = u.Pos + Vector3.up * u.height * 0.6f;
                KiBolt.Spawn(from, at, Red, Ink, true, 0.5f, 0.22f, 0.5f);
                for (int i = 0; i < 2; i++)
                    KiBolt.Spawn(at, at + Random.onUnitSphere * 1.6f + Vector3.up * 0.4f, Red, Ink, true, 0.28f, 0.16f, 0.6f);
                ImpactFlash.Spawn(at, Red, 1.3f, 0.1f, true);
            }
            if (struck.Count == 0)
                KiBolt.Spawn(from, center + Vector3.up * 0.8f, Red, Ink, true, 0.45f, 0.2f, 0.5f);
            Fx.Burst(center + Vector3.up, Red, 16, 9f, 0.12f, 0.35f, 0.6f);
            p.AddEnergy(10f);
            if (Local)
            {
                HudAwakenedFx.ImpactFrame(0.09f, Ink, 0f);
                Hud.Callout(p.Pos + Vector3.up * 3f, "BLACK LIGHTNING", Red, 1.3f);
                Juice.Hitstop(0.1f);
                PixelCamera.Shake(0.4f);
                PixelCamera.Punch(0.1f, 0.3f);
                Sfx.Play("crit", 1f, 0.08f);
                Sfx.Play("zap", 0.6f, 0.08f);
            }
            if (struck.Count > 0) Tech(TWheel);
        }

        /// <summary>
        /// Sends a crescent wave along dir hitting at 0.8 × BladeMul; dir is copied into d, which
        /// the hit callback captures.
        /// </summary>
        void ReleasedWave(Vector3 dir)
        {
            Vector3 d = dir;
            CrescentWave.Spawn(p.Pos + d * 0.6f, d, Red, 1.1f, 9f, u =>
                p.HitEnemy(u, 0.8f * BladeMul, d, 4f, BladeEl, false, 0.03f, 0f, 0f, 0f, 0f, 2f, 0f, true));
            Sfx.Play("slash", 0.7f, 0.1f);
        }

        /// <summary>
        /// Moves the chain latch from sakugaCast into waveSakuga so it is kept until ReleaseCharge
        /// reads it at the end of the charge.
        /// </summary>
        public override void OnChargeStart(int slot, bool ex)
        {
            if (slot != 1) return;
            waveSakuga = sakugaCast;
            sakugaCast = false;
            // Any leftover orb is destroyed so only one charge orb exists.
            if (chargeOrb) Object.Destroy(chargeOrb.gameObject);
            chargeOrb = KiOrb.Spawn(Palm, KiColor, 0.12f, false);
            if (p.rig && p.rig.offTip)
            {
                chargeOrb.follow = p.rig.offTip;
                chargeOrb.followOffset = Vector3.zero;
            }
            chargeOrb.life = 4f;
            p.rig.Play(Pose.KiCharge, a[1].maxCharge + 1.8f, 1f, -1f);
            chargeSnd = 0f;
            // Awakened charging halves maxCharge, 0.75s instead of 1.5s for a full wave; Tick,
            // ReleaseCharge and EndAwaken restore it.
            if (awakened) a[1].maxCharge = defMaxCharge * 0.5f;
        }

        public override void OnChargeTick(int slot, float c)
        {
            if (slot != 1 || !chargeOrb) return;
            // The orb grows from 0.14 to 0.48 × KiSize as the charge fraction c goes from 0 to 1.
            chargeOrb.targetSize = (0.14f + c * 0.34f) * KiSize;
            chargeSnd -= Time.deltaTime;
            if (chargeSnd <= 0f)
            {
                chargeSnd = 0.2f;
                // Pitch rises from 0.8 to 1.7 as c goes from 0 to 1.
                if (Local) Sfx.PlayPitch("charge", 0.22f, 0.8f + c * 0.9f);
            }
            // Past half charge, dust and glow appear at random on some frames.
            if (c > 0.5f && Random.value < 0.3f)
                Fx.Dust(p.Pos + Random.insideUnitSphere * 1.6f, 1, 1.2f, Game.CurrentMapDust);
            if (c > 0.5f && Random.value < 0.2f)
                Fx.Glow(p.Pos + Random.insideUnitSphere * 1.4f, KiColor, 1, 0.05f, 1.5f, 0.07f, 0.4f);
        }

        public override void ReleaseCharge(int slot, float c, bool ex)
        {
            if (slot != 1) return;
            if (Game.Trial) SoulTrial.AwakenedCast(p, 1);
            bool sk = waveSakuga;
            waveSakuga = false;
            if (sk)
            {
                SpendSakuga();
                ex = true;
            }
            p.rig.StopPose();
            p.rig.Play(Pose.KiPush, 0.5f, 1f, 0.08f);
            // Tier from the charge fraction: 1 below 0.33, 2 from 0.33, 3 from 0.99; awakened
            // waves are at least tier 2. E.g. c = 0.5 gives tier 2: coef 2 × KiMul, length 11.9
            // before walls, width 1.3 × KiSize.
            int tier = c >= 0.99f ? 3 : c >= 0.33f ? 2 : 1;
            if (awakened) tier = Mathf.Max(tier, 2);
            float coef = (tier == 3 ? 3.2f : tier == 2 ? 2f : 1.2f) * KiMul * (sk ? SakugaMul : 1f);
            float len = 14f * (tier == 3 ? 1f : tier == 2 ? 0.85f : 0.65f);
            float width = (tier == 3 ? 1.8f : tier == 2 ? 1.3f : 0.9f) * KiSize;
            Vector3 dir = p.aimDir;
            dir.y = 0f;
            dir.Normalize();
            Vector3 from = Palm;
            // The beam origin is kept at least 0.8 above the ground.
            from.y = Mathf.Max(0.8f, from.y);
            // Length is cut at the first blocked sample along the line, as Clip computes it.
            len = Clip(from, dir, len);
            if (chargeOrb)
            {
                ImpactFlash.Spawn(chargeOrb.transform.position, Color.white, 1.4f * KiSize, 0.1f, true);
                Object.Destroy(chargeOrb.gameObject);
                chargeOrb = null;
            }
            // Restores maxCharge after an awakened half-length charge.
            a[1].maxCharge = defMaxCharge;
            Color col = awakened ? Color.Lerp(KiColor, Amber, 0.35f) : KiColor;
            heldWave = KiBeam.Spawn(from, dir, len, width, col, tier == 3 ? 0.6f : 0.42f, ex);
            if (p.rig && p.rig.offTip) heldWave.follow = p.rig.offTip;
            ImpactFlash.Spawn(from, col, 1.6f * KiSize, 0.14f, true);
            RingWave.Spawn(new Vector3(from.x, 0.05f, from.z) + dir * 0.6f, col, 2.2f * KiSize, 0.3f, 0.25f, 0.3f);
            Fx.Burst(from + dir * len, col, 14, 8f, 0.14f, 0.4f, 0.6f);
            Sfx.Play("boom", 0.6f, 0.08f);
            Sfx.Play("magic", 0.7f, 0.08f);
            if (Local)
            {
                PixelCamera.Shake(0.2f + tier * 0.12f);
                PixelCamera.Kick(-dir, 0.25f);
            }
            // LineHit returns how many units it hit; any hit advances the chain.
            if (LineHit(from, dir, len, width, u =>
                p.HitEnemy(u, coef, dir, 6f + tier * 2f, KiEl, false, 0.04f + tier * 0.015f, 0f, 0f, 0f, 0f, 2f, 0f, true)) > 0)
                Tech(TWave);
            // A full wave from Form III leaves ground fields every 3 units from 2.5: a length of
            // 14 gives fields at 2.5, 5.5, 8.5 and 11.5. Subtracting from.y puts them at ground
            // level, and Physical ki turns into Arcane for them.
            if (tier == 3 && Form >= 3)
            {
                for (float f = 2.5f; f < len; f += 3f)
                {
                    GroundField field = GroundField.Spawn(from + dir * f - Vector3.up * from.y, 1.1f * KiSize, p.WeaponDamage * p.DmgMul * 0.35f * KiMul, 2f,
                        KiEl == Element.Physical ? Element.Arcane : KiEl, Team.Player, p, false, true);
                    if (field) field.Tint(col);
                }
            }
            // EX keeps the beam for a 1s channel: it turns toward the aim at up to 60 degrees per
            // second, re-clips its length each frame, and hits along it every 0.2s at 0.5 × KiMul;
            // the end callback releases it.
            if (ex)
            {
                KiBeam beam = heldWave;
                float tick = 0f;
                Vector3 cur = dir;
                p.StartChannel(1f, 0f, false, t =>
                {
                    // Once the beam is gone, the remaining channel frames do nothing.
                    if (!beam) return;
                    Vector3 aim = p.aimDir;
                    aim.y = 0f;
                    if (aim.sqrMagnitude > 0.01f)
                        cur = Vector3.RotateTowards(cur, aim.normalized, Mathf.PI / 3f * Time.deltaTime, 0f);
                    p.transform.rotation = Quaternion.LookRotation(cur);
                    float reach = Clip(Palm, cur, len);
                    beam.length = reach;
                    beam.Aim(Palm, cur);
                    tick -= Time.deltaTime;
                    if (tick <= 0f)
                    {
                        tick = 0.2f;
                        LineHit(Palm, cur, reach, width, u =>
                            p.HitEnemy(u, 0.5f * KiMul * (sk ? SakugaMul : 1f), cur, 2f, KiEl, false, 0f, 0f, 0f, 0f, 0f, 1f, 0f, true));
                    }
                }, () =>
                {
                    if (beam) beam.Release();
                });
            }
        }

        /// <summary>
        /// Samples every 0.6 from 1 along dir and returns the first blocked distance, never less
        /// than 1.5; e.g. a wall first blocking the sample at 3.4 gives 3.4. With nothing blocked
        /// before len, len comes back unchanged.
        /// </summary>
        static float Clip(Vector3 origin, Vector3 dir, float len)
        {
            for (float d = 1f; d < len; d += 0.6f)
            {
                if (World.Blocked(origin + dir * d, 0.2f)) return Mathf.Max(1.5f, d);
            }
            return len;
        }

        /// <summary>
        /// Hits hostile units whose flat position lies from 0.3 behind the origin to len ahead,
        /// within half the width plus their radius of the line. Units are collected first and hit
        /// after the scan, so callbacks run on a fixed list rather than during the walk over
        /// Unit.All.
        /// </summary>
        static int LineHit(Vector3 from, Vector3 dir, float len, float width, System.Action<Unit> onHit)
        {
            int n = 0;
            List<Unit> inLine = new List<Unit>();
            for (int i = 0; i < Unit.All.Count; i++)
            {
                Unit u = Unit.All[i];
                if (!Combat.Hostile(Team.Player, u)) continue;
                Vector3 rel = u.Pos - from;
                rel.y = 0f;
                float along = Vector3.Dot(rel, dir);
                if (along < -0.3f || along > len) continue;
                if ((rel - dir * along).magnitude > width * 0.5f + u.radius) continue;
                inLine.Add(u);
            }
            foreach (Unit u in inLine)
            {
                onHit(u);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Blink dash of 6.5 units over 0.1s with 0.22s of invulnerability.
        /// </summary>
        public override DashInfo Dash()
        {
            return new DashInfo { distance = 6.5f, time = 0.1f, invuln = 0.22f, blink = true };
        }

        /// <summary>
        /// Records the origin for substitution, applies blink items, then finds up to six hostile
        /// units crossed by the path and schedules their delayed cuts.
        /// </summary>
        public override void OnBlink(Vector3 from, Vector3 to)
        {
            if (Game.Trial) SoulTrial.AwakenedCast(p, 2);
            lastBlinkFrom = from;
            blinkFromSet = true;
            // FlashStepTabi leaves an echo at the origin and at least 1s of stealth, on the owner
            // copy only.
            if (Has(Power.FlashStepTabi) && !p.ghost)
            {
                if (p.visual) StepEcho.Spawn(p.visual, from, p.transform.rotation, KiColor, 1f);
                decoyT = Mathf.Max(decoyT, 1f);
            }
            if (Has(Power.WandererKasa)) ArsenalFx.Pulse(p, "kasaSeal", KiPale);
            if (p.rig) p.rig.Play(Pose.IaiSheathe, 0.75f, 1f, -1f);
            Vector3 path = to - from;
            path.y = 0f;
            float dist = path.magnitude;
            // Blinks shorter than 0.2 units draw nothing and cut nothing.
            if (dist < 0.2f) return;
            Vector3 dir = path / dist;
            KiBolt.Spawn(from + Vector3.up * 0.9f, to + Vector3.up * 0.9f, Spark, Color.white, false, 0.32f, 0.2f, 0.45f);
            GroundMark.Cut(from + path * 0.5f, path, dist, 0.3f, Spark, 1.2f);
            ImpactFlash.Spawn(to + Vector3.up, Spark, 1f, 0.1f, false);
            Fx.Glow(from + Vector3.up, Spark, 8, 0.4f, 0.4f, 0.1f, 0.3f);
            List<Unit> crossed = new List<Unit>();
            for (int i = 0; i < Unit.All.Count; i++)
            {
                Unit u = Unit.All[i];
                if (!Combat.Hostile(Team.Player, u)) continue;
                Vector3 rel = u.Pos - from;
                rel.y = 0f;
                float along = Vector3.Dot(rel, dir);
                // Crossed means from the origin to 0.6 past the landing point and within 1 plus
                // the unit's radius of the path; the scan stops at six.
                if (along < 0f || along > dist + 0.6f) continue;
                if ((rel - dir * along).magnitude > 1f + u.radius) continue;
                crossed.Add(u);
                if (crossed.Count >= 6) break;
            }
            if (crossed.Count > 0) p.StartCoroutine(StepCuts(crossed, dir));
        }

        /// <summary>
        /// Shows markers, waits 0.3s for the click sound and 0.15s more, then cuts every living
        /// crossed unit; awakened runs a second pass 0.15s later. From Form II the first pass also
        /// leaps to each crossed unit's nearest other foe within 4.
        /// </summary>
        IEnumerator StepCuts(List<Unit> crossed, Vector3 dir)
        {
            foreach (Unit u in crossed)
            {
                if (u)
                    SlashFx.Spawn(u.Pos - dir * 0.6f, dir, 1.3f, 24f, Color.white, Random.value < 0.5f ? 1f : -1f, 0.5f, u.height * 0.6f, Random.Range(-50f, 50f));
            }
            yield return new WaitForSeconds(0.3f);
            if (Local) Sfx.PlayPitch("ui", 0.4f, 0.7f);
            yield return new WaitForSeconds(0.15f);
            int passes = awakened ? 2 : 1;
            for (int pass = 0; pass < passes; pass++)
            {
                int landed = 0;
                List<Unit> leaps = new List<Unit>();
                foreach (Unit u in crossed)
                {
                    if (!u || u.dead) continue;
                    Vector3 at = u.Pos + Vector3.up * u.height * 0.6f;
                    SlashFx.Spawn(u.Pos - dir * 0.7f, dir, 1.6f, 30f, Spark, 1f, 0.12f, u.height * 0.6f, 40f);
                    SlashFx.Spawn(u.Pos - dir * 0.7f, dir, 1.6f, 30f, Color.white, -1f, 0.12f, u.height * 0.6f, -40f);
                    Fx.Spray(at, dir, Spark, 6, 9f, 0.4f, 0.08f, 0.3f);
                    if (p.HitEnemy(u, 0.6f * BladeMul, dir, 2f, BladeEl, false, 0.035f, 0f, 0f, 0f, 0f, 2f, 0f, true)) landed++;
                    // Leaps are only gathered on the first pass and never repeat a unit already
                    // crossed or already leapt to.
                    if (Form >= 2 && pass == 0)
                    {
                        Unit near = Combat.Nearest(u.Pos, Team.Player, 4f, u);
                        if (near && !crossed.Contains(near) && !leaps.Contains(near)) leaps.Add(near);
                    }
                }
                foreach (Unit e in leaps)
                {
                    if (!e || e.dead) continue;
                    // The bolt is drawn from a crossed unit within 4.5; the hit lands even if no
                    // such source is found.
                    Unit src = crossed.Find(x => x && (x.Pos - e.Pos).magnitude < 4.5f);
                    if (src) KiBolt.Spawn(src.Pos + Vector3.up, e.Pos + Vector3.up, Spark, Color.white, false, 0.22f, 0.16f, 0.5f);
                    if (p.HitEnemy(e, 0.6f * BladeMul, e.Pos - p.Pos, 1.5f, BladeEl, false, 0.02f, 0f, 0f, 0f, 0f, 1f, 0f, true)) landed++;
                }
                if (landed > 0)
                {
                    Sfx.Play("slice", 0.8f, 0.08f);
                    Sfx.Play("zap", 0.3f, 0.08f);
                    // Only the first pass feeds the chain.
                    if (pass == 0) Tech(TStep);
                    if (Local) PixelCamera.Shake(0.15f);
                }
                if (pass + 1 < passes) yield return new WaitForSeconds(0.15f);
            }
        }

        /// <summary>
        /// Takes over only the EX dash; returning false leaves the normal blink. A ready chain
        /// latched in CanStart is spent here before Vortex Palm.
        /// </summary>
        public override bool CustomDash(bool ex)
        {
            if (!ex) return false;
            bool sk = sakugaCast;
            sakugaCast = false;
            if (sk) SpendSakuga();
            VortexPalm(sk);
            return true;
        }

        /// <summary>
        /// Rushes up to 8 units along the aim over a 0.22s channel with a spiral orb at the palm.
        /// The first foe within 1.2 ahead stops the rush; otherwise a wider check at the end looks
        /// within 1.4. A target starts Drill; a miss destroys the orb and refunds 10 energy.
        /// </summary>
        void VortexPalm(bool sk)
        {
            Vector3 dir = p.aimDir;
            dir.y = 0f;
            dir.Normalize();
            Vector3 from = p.Pos;
            Vector3 to = World.DashBody24(from, from + dir * 8f, p.radius);
            KiOrb orb = KiOrb.Spawn(Palm, KiColor, 0.42f * KiSize, true);
            if (p.rig && p.rig.offTip) orb.follow = p.rig.offTip;
            p.transform.rotation = Quaternion.LookRotation(dir);
            if (p.rig) p.rig.dashP = 0.5f;
            Sfx.Play("dash", 0.8f, 0.08f);
            Sfx.Play("magic", 0.5f, 0.08f);
            Unit target = null;
            bool done = false;
            float time = 0.22f;
            p.StartChannel(time, 0f, true, t =>
            {
                // Once a target is found, the remaining channel frames do nothing, leaving the
                // body where it made contact.
                if (done) return;
                // Only the owning copy moves the body.
                if (!p.ghost) p.transform.position = World.DashBody24(p.Pos, Vector3.Lerp(from, to, t), p.radius);
                if (p.rig) p.rig.dashP = 0.5f;
                if (p.visual && Time.frameCount % 2 == 0) Afterimage.Spawn(p.visual, KiColor, 0.22f);
                Unit hit = Combat.Nearest(p.Pos + dir * 0.6f, Team.Player, 1.2f, null);
                if (hit)
                {
                    target = hit;
                    done = true;
                }
            }, () =>
            {
                if (p.rig) p.rig.dashP = -1f;
                p.dashEndTime = Time.time;
                if (!target) target = Combat.Nearest(p.Pos + dir * 0.8f, Team.Player, 1.4f, null);
                if (target && !target.dead)
                {
                    p.StartCoroutine(Drill(target, dir, orb, sk));
                    return;
                }
                if (orb)
                {
                    Fx.Magic(orb.transform.position, KiColor, 12, 0.4f, 0.6f, 0.1f);
                    Object.Destroy(orb.gameObject);
                    p.AddEnergy(10f);
                }
            });
        }

        /// <summary>
        /// Pins the orb on the target, lands three 0.4 × mul drill hits 0.07s apart, then a 2 × mul
        /// throw and a ring hit on others around it, radius 2.5 × KiSize, doubled while awakened.
        /// Tech is called at the end whether or not anything was hit.
        /// </summary>
        IEnumerator Drill(Unit u, Vector3 dir, KiOrb orb, bool sk)
        {
            if (orb)
            {
                orb.follow = null;
                // The orb sits on the near side of the target at 55% of its height.
                orb.transform.position = u.Pos + Vector3.up * u.height * 0.55f - dir * (u.radius * 0.6f);
                orb.targetSize = orb.size * 1.3f;
            }
            if (Has(Power.SpiralCore)) SpiralPull(u.Pos, 4f);
            if (Local)
            {
                Juice.Hitstop(0.06f);
                PixelCamera.Kick(dir, 0.3f);
            }
            float mul = KiMul * (sk ? SakugaMul : 1f);
            for (int i = 0; i < 3; i++)
            {
                // A dead or destroyed target ends the drill early, but the blast still goes off.
                if (!u || u.dead) break;
                if (orb)
                    RingWave.Spawn(orb.transform.position - Vector3.up * (orb.transform.position.y - 0.05f), KiColor, 1.2f + i * 0.5f, 0.18f, 0.18f, 0.2f);
                p.HitEnemy(u, 0.4f * mul, dir, 0.5f, KiEl, false, 0.02f, 0.25f, 0f, 0f, 0f, 1f, 0f, true);
                Sfx.Play("zap", 0.35f, 0.08f);
                yield return new WaitForSeconds(0.07f);
            }
            // The blast point falls back from the unit to the orb, then to a point just ahead of
            // the body.
            Vector3 at = u ? u.Pos : orb ? orb.transform.position : p.Pos + dir;
            if (u && !u.dead) p.HitEnemy(u, 2f * mul, dir, 14f, KiEl, false, 0.08f, 0f, 0f, 0f, 0f, 3f, 0f, true);
            float radius = 2.5f * KiSize * (awakened ? 2f : 1f);
            Combat.Circle(at, radius, Team.Player, v =>
            {
                // The drilled unit is left out of the ring hit.
                if (v != u) p.HitEnemy(v, 0.6f * mul, v.Pos - at, 6f, KiEl, false, 0.02f, 0f, 0f, 0f, 0f, 1f, 0f, true);
            });
            if (orb)
            {
                ImpactFlash.Spawn(orb.transform.position, Color.white, 2f * KiSize, 0.14f, true);
                Object.Destroy(orb.gameObject);
            }
            RingWave.Spawn(new Vector3(at.x, 0.05f, at.z), KiColor, radius * 1.2f, 0.35f, 0.3f, 0.4f);
            RingWave.Spawn(new Vector3(at.x, 0.05f, at.z), Color.white, radius * 0.7f, 0.25f, 0.18f, 0.2f);
            GroundMark.Crack(at, 1.2f, null, 2.5f);
            Fx.Burst(at + Vector3.up, KiColor, 20, 10f, 0.13f, 0.4f, 0.7f);
            Sfx.Play("boom", 0.7f, 0.08f);
            if (Local)
            {
                PixelCamera.Shake(0.35f);
                Juice.Hitstop(0.07f);
            }
            Tech(TVortex);
        }

        /// <summary>
        /// Replaces any current guardian. Blow count is 8, or 12 awakened, doubled with
        /// HundredBlows. The EX anchors it at the aim for its own routine; the normal cast channels
        /// 1s of blows in the aim direction, then a finishing punch.
        /// </summary>
        void Guardian(bool ex, bool sk)
        {
            if (guardian) guardian.Vanish();
            float size = 1.22f * (awakened ? 1.3f : 1f);
            int blows = (awakened ? 12 : 8) * (Has(Power.HundredBlows) ? 2 : 1);
            float mul = KiMul * (sk ? SakugaMul : 1f);
            Color col = KiColor;
            if (ex)
            {
                Vector3 at = AimPoint(8f);
                guardian = SpiritGuardian.Spawn(p, col, size, 3.2f);
                guardian.Anchor(at);
                p.StartCoroutine(GuardianAlone(guardian, at, blows + 4, mul));
                return;
            }
            guardian = SpiritGuardian.Spawn(p, col, size, 1.25f);
            SpiritGuardian g = guardian;
            int done = 0;
            float next = 0.06f;
            float dur = 1f;
            Sfx.Play("magic", 0.5f, 0.08f);
            p.StartChannel(dur, 0.5f, false, t =>
            {
                float elapsed = t * dur;
                // Blows are spaced 0.9/blows apart from 0.06s; the while loop fires several in one
                // frame when a long frame skips past more than one.
                while (done < blows && elapsed >= next)
                {
                    next += 0.9f / blows;
                    done++;
                    Vector3 d = p.aimDir;
                    d.y = 0f;
                    if (g) g.Punch(d, 4.5f, false);
                    // Each blow does 0.2 × mul × 8/blows, so a unit caught by every blow takes 1.6
                    // × mul in total whatever the count; e.g. 16 blows deal 0.1 × mul each.
                    Combat.Cone(p.Pos, d, 4.6f, 70f, Team.Player, u =>
                        p.HitEnemy(u, 0.2f * mul * (8f / blows), d, 0.3f, KiEl, false, 0.01f, 0f, 0f, 0f, 0f, 1f, 0f, true));
                    Sfx.Play("hit", 0.25f, 0.3f);
                }
            }, () => GuardianFinish(g, p.aimDir, mul));
        }

        /// <summary>
        /// Final blow along the aim, or the body's forward when the aim is flat zero: a 5-unit,
        /// 60-degree cone at 1 × mul, with more knockback under HundredBlows. From Form IV a 3-unit
        /// shockwave 2.4 ahead adds 0.5 × mul. The guardian's life is then cut to 0.3s past its
        /// current time.
        /// </summary>
        void GuardianFinish(SpiritGuardian g, Vector3 dir, float mul)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.Normalize();
            if (g) g.Punch(dir, 3.8f, true);
            Vector3 from = g ? g.transform.position : p.Pos;
            bool down = Has(Power.HundredBlows);
            int hits = Combat.Cone(from, dir, 5f, 60f, Team.Player, u =>
                p.HitEnemy(u, 1f * mul, dir, down ? 12f : 9f, KiEl, false, 0.07f, down ? 0.8f : 0f, 0f, 0f, 0f, 3f, 0f, true));
            if (Form >= 4)
            {
                Vector3 c = from + dir * 2.4f;
                RingWave.Spawn(new Vector3(c.x, 0.05f, c.z), KiColor, 3.2f, 0.3f, 0.26f, 0.3f);
                Combat.Circle(c, 3f, Team.Player, u =>
                    p.HitEnemy(u, 0.5f * mul, u.Pos - c, 4f, KiEl, false, 0.02f, 0f, 0f, 0f, 0f, 1f, 0f, true));
            }
            Sfx.Play("heavy", 0.8f, 0.08f);
            Sfx.Play("boom", 0.4f, 0.08f);
            if (Local)
            {
                PixelCamera.Kick(dir, 0.35f);
                Juice.Hitstop(0.08f);
            }
            // Only a landed final cone counts for the chain; the shockwave does not.
            if (hits > 0) Tech(TGuardian);
            if (g) g.life = Mathf.Min(g.life, g.t + 0.3f);
        }

        /// <summary>
        /// Runs the EX guardian: blows punches at the aim point, each toward the nearest foe within
        /// 5, spaced 2.6/blows; with 8 + 4 = 12 that is about 0.22s apart. It stops early if the
        /// guardian is destroyed, and a heavy final cone follows if it still exists. Any landed hit
        /// counts for the chain.
        /// </summary>
        IEnumerator GuardianAlone(SpiritGuardian g, Vector3 at, int blows, float mul)
        {
            bool landed = false;
            for (int i = 0; i < blows && g; i++)
            {
                Unit near = Combat.Nearest(at, Team.Player, 5f, null);
                // With no foe near, punches go along the aim; a zero direction falls back to world
                // forward for the cone.
                Vector3 d = near ? near.Pos - at : p.aimDir;
                d.y = 0f;
                g.Punch(d, 4f, false);
                Combat.Cone(at, d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, 4.4f, 70f, Team.Player, v =>
                {
                    if (p.HitEnemy(v, 0.15f * mul, d, 0.3f, KiEl, false, 0.01f, 0f, 0f, 0f, 0f, 1f, 0f, true)) landed = true;
                });
                Sfx.PlayAt("hit", at, 0.2f, 0.3f);
                yield return new WaitForSeconds(2.6f / blows);
            }
            if (g)
            {
                Unit near = Combat.Nearest(at, Team.Player, 5f, null);
                Vector3 d = near ? near.Pos - at : p.aimDir;
                d.y = 0f;
                if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                g.Punch(d, 3.6f, true);
                Combat.Cone(at, d.normalized, 4.8f, 60f, Team.Player, v =>
                {
                    if (p.HitEnemy(v, 1f * mul, d, 9f, KiEl, false, 0.06f, 0f, 0f, 0f, 0f, 2f, 0f, true)) landed = true;
                });
                Sfx.PlayAt("heavy", at, 0.7f, 0.08f);
                g.life = Mathf.Min(g.life, g.t + 0.3f);
            }
            if (landed) Tech(TGuardian);
        }

        /// <summary>
        /// Erupts one row of crystals along the aim, or two at ±11 degrees from Form V. Each row
        /// runs from 1.4 out to 10, or to the last free sample before a wall, in 0.5 steps.
        /// Crystals rise with a delay of distance/20, so the farthest rises after 0.5s.
        /// </summary>
        void CrystalLine(bool sk)
        {
            Vector3 aim = p.aimDir;
            aim.y = 0f;
            aim.Normalize();
            float mul = KiMul * (sk ? SakugaMul : 1f);
            ImpactFlash.Spawn(p.Pos + Vector3.up * 1.3f + aim * 0.3f, Color.white, 0.9f, 0.06f, false);
            Sfx.Play("parry", 0.55f, 0.08f);
            if (Local) PixelCamera.Kick(aim, 0.12f);
            float[] offsets = Form >= 5 ? new float[] { -11f, 11f } : new float[] { 0f };
            HashSet<Unit> hit = new HashSet<Unit>();
            bool any = false;
            foreach (float off in offsets)
            {
                Vector3 d = Quaternion.Euler(0f, off, 0f) * aim;
                Vector3 start = p.Pos + d * 1.4f;
                Vector3 end = start;
                for (float l = 1.4f; l <= 10f; l += 0.5f)
                {
                    Vector3 pt = p.Pos + d * l;
                    if (World.Blocked(pt, 0.3f)) break;
                    end = pt;
                }
                KiBolt.Spawn(start + Vector3.up * 0.15f, end + Vector3.up * 0.15f, KiColor, Color.white, false, 0.24f, 0.3f, 0.7f);
                float length = (end - start).magnitude;
                // Crystal count is length/0.85 rounded, at least 1, plus one; a full 8.6 row gives
                // 10 steps and 11 crystals.
                int steps = Mathf.Max(1, Mathf.RoundToInt(length / 0.85f));
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 pos = Vector3.Lerp(start, end, (float)i / steps);
                    float delay = (pos - p.Pos).magnitude / 20f;
                    // Height rises from 1.1 at the start of a row to 1.9 at its end, 15% taller
                    // while awakened.
                    float height = Mathf.Lerp(1.1f, 1.9f, (float)i / Mathf.Max(1, steps)) * (awakened ? 1.15f : 1f);
                    RiftCrystal crystal = RiftCrystal.Spawn(pos, height, delay, awakened ? 0.9f : 1.1f, KiColor, awakened);
                    // here copies pos so each callback keeps its own crystal's position.
                    Vector3 here = pos;
                    crystal.onRise = () =>
                    {
                        Combat.Circle(here, 1.15f, Team.Player, u =>
                        {
                            // Add fails for a unit already struck by any crystal of this cast, in
                            // either row, so each unit takes the rise hit once.
                            if (!hit.Add(u)) return;
                            Vector3 push = u.Pos - here;
                            push.y = 0f;
                            // Push points from the crystal to the unit, or along the row when the
                            // unit stands on the crystal.
                            if (p.HitEnemy(u, 1.4f * mul, push.sqrMagnitude > 0.01f ? push : d, 12f, KiEl, false, 0.04f, u.height > 1.8f || u.isBoss ? 0.6f : 0f, 0f, 0f, 0f, 2f, 0f, true))
                                any = true;
                        });
                        Fx.Burst(here + Vector3.up * 0.5f, Color.Lerp(KiColor, Color.white, 0.3f), 4, 6f, 0.1f, 0.3f, 1f);
                    };
                    // Awakened crystals also burst on shatter, and that hit is not limited by the
                    // shared set.
                    if (awakened)
                    {
                        crystal.onShatter = () =>
                        {
                            Combat.Circle(here, 1.3f, Team.Player, u =>
                                p.HitEnemy(u, 0.6f * mul, u.Pos - here, 3f, KiEl, false, 0.02f, 0f, 0f, 0f, 0f, 1f, 0f, true));
                        };
                    }
                }
            }
            // Rise callbacks run later, so the chain check waits 0.6s, past the last 0.5s rise,
            // before reading any.
            p.StartCoroutine(TechAfter(0.6f, () => any, TCrystal));
            Sfx.Play("ice", 0.4f, 0.08f);
        }

        /// <summary>
        /// Waits t, then calls Tech only if the predicate is true at that moment.
        /// </summary>
        IEnumerator TechAfter(float t, System.Func<bool> landed, int tech)
        {
            yield return new WaitForSeconds(t);
            if (landed()) Tech(tech);
        }

        /// <summary>
        /// Builds a seven-crystal arc at the aim point 7 out: i from -3 to 3 steps 0.95 sideways
        /// and bows forward by (1 - i²/9) × 0.9, so the middle sits 0.9 ahead and the ends level.
        /// The middle rises first (0.03s), the ends last (0.12s). Projectile blocking runs only on
        /// the owner copy, and the chain counts at once, hit or not.
        /// </summary>
        void CrystalWall(bool sk)
        {
            Vector3 aim = p.aimDir;
            aim.y = 0f;
            aim.Normalize();
            Vector3 center = AimPoint(7f);
            Vector3 side = Vector3.Cross(Vector3.up, aim);
            ImpactFlash.Spawn(p.Pos + Vector3.up * 1.3f + aim * 0.3f, Color.white, 0.9f, 0.06f, false);
            Sfx.Play("parry", 0.55f, 0.08f);
            Sfx.Play("ice", 0.5f, 0.08f);
            List<Vector3> segs = new List<Vector3>();
            for (int i = -3; i <= 3; i++)
            {
                Vector3 pos = center + side * i * 0.95f + aim * (1f - i * i / 9f) * 0.9f;
                segs.Add(pos);
                RiftCrystal crystal = RiftCrystal.Spawn(pos, 1.7f + Random.Range(-0.2f, 0.25f), 0.03f * (Mathf.Abs(i) + 1), 3f, KiColor, true);
                Vector3 here = pos;
                crystal.onRise = () =>
                {
                    Combat.Circle(here, 1f, Team.Player, u =>
                        p.HitEnemy(u, 0.8f * KiMul * (sk ? SakugaMul : 1f), u.Pos - here, 8f, KiEl, false, 0.03f, 0f, 0f, 0f, 0f, 1f, 0f, true));
                };
            }
            if (!p.ghost) p.StartCoroutine(WallBlocks(segs, 3.3f));
            Tech(TCrystal);
        }

        /// <summary>
        /// For dur seconds, each frame scans a snapshot of Projectile.All; an enemy shot within
        /// 0.85 of any crystal on the ground plane gets its range set to the distance already
        /// travelled and a flash. The break keeps one shot from being handled twice.
        /// </summary>
        IEnumerator WallBlocks(List<Vector3> segs, float dur)
        {
            float t = 0f;
            while (t < dur)
            {
                foreach (Projectile pr in Projectile.All.ToArray())
                {
                    if (!pr || pr.team != Team.Enemy) continue;
                    Vector3 pos = pr.transform.position;
                    foreach (Vector3 seg in segs)
                    {
                        Vector3 rel = pos - seg;
                        rel.y = 0f;
                        if (rel.sqrMagnitude > 0.85f * 0.85f) continue;
                        pr.range = pr.travelled;
                        ImpactFlash.Spawn(pos + Vector3.up, KiColor, 0.7f, 0.08f, false);
                        Fx.Burst(pos + Vector3.up, KiPale, 5, 6f, 0.1f, 0.3f, 0.5f);
                        break;
                    }
                }
                yield return null;
                t += Time.deltaTime;
            }
        }

        /// <summary>
        /// Starts the Awakening: length AwakenTime plus 2 from Form VI and 2 with SealedRiftblade
        /// (10 + 2 + 2 = 14 by default), clears Exhaustion, rewrites slot 5 into a free, ready
        /// Final Fist with a 0.6s windup, and sends a 5-unit shockwave.
        /// </summary>
        void Awaken()
        {
            awakened = true;
            awakenStart = Time.time;
            awakenMax = awakenT = AwakenTime + (Form >= 6 ? 2f : 0f) + (Has(Power.SealedRiftblade) ? 2f : 0f);
            sealedWave = Has(Power.SealedRiftblade);
            // The shield becomes the larger of the current one and 15% of max health; e.g. 400 max
            // health gives at least 60.
            if (Has(Power.WhiteCaptainHaori) && !p.ghost) p.shield = Mathf.Max(p.shield, p.maxHp * 0.15f);
            exhaustT = 0f;
            a[5].name = "Final Fist";
            a[5].energyCost = 0;
            a[5].cdLeft = 0f;
            a[5].windup = 0.6f;
            a[5].icon = "finalfist";
            a[5].desc = "Press R while Awakened: one Final Fist - a cone of force that clears the field. It ends the Awakening.";
            ShowAura(true);
            Vector3 c = p.Pos;
            RingWave.Spawn(new Vector3(c.x, 0.05f, c.z), Amber, 5.5f, 0.35f, 0.4f, 0.5f);
            RingWave.Spawn(new Vector3(c.x, 0.05f, c.z), Color.white, 3.2f, 0.25f, 0.25f, 0.3f);
            GroundMark.Crack(c, 2.2f, null, 3.5f);
            Fx.Burst(c + Vector3.up, Amber, 30, 11f, 0.15f, 0.5f, 1f);
            Combat.Circle(c, 5f, Team.Player, u =>
                p.HitEnemy(u, 1f * KiMul, u.Pos - c, 9f, KiEl, false, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, true));
            Sfx.Play("boom", 0.9f, 0.08f);
            Sfx.Play("legendary", 0.5f, 0.08f);
            if (Local)
            {
                PixelCamera.Shake(0.5f);
                Hud.Tip("aw_awaken", "AWAKENED", "Every technique is turned up for a short while. Press " + Keybinds.SlotLabel(5) + " again for the FINAL FIST - it ends the Awakening.", "f1b24a");
            }
        }

        /// <summary>
        /// Removes any old aura first; turning on needs a visual and picks colours by form: amber
        /// enters the inner colour and edge from Form V, and the outer colour at Forms VI and VII.
        /// </summary>
        void ShowAura(bool on)
        {
            if (aura)
            {
                Object.Destroy(aura.gameObject);
                aura = null;
            }
            if (p.rig) ReferenceCharacterArt.SetAwakenedBlade(p.rig, on, KiColor);
            if (!on || !p.visual) return;
            Color inner = Form >= 5 ? Color.Lerp(KiPale, Amber, 0.25f) : KiPale;
            Color outer = Form >= 7 ? Color.Lerp(KiColor, Amber, 0.5f) : Form >= 6 ? Color.Lerp(KiColor, Amber, 0.3f) : KiColor;
            aura = AwakenAura.Attach(p.visual, inner, outer, 1f);
            aura.edge = Form >= 5 ? Amber : KiPale;
        }

        /// <summary>
        /// Does nothing unless awakened. Restores slot 5 and maxCharge, drops a pending sealed
        /// wave, and starts R's cooldown, which ManagesCooldown had kept in this class's hands
        /// while awakened. Ghost copies stop there; the owner gets Exhaustion (3s default, clamped
        /// 0..8) and the SunCrown refund.
        /// </summary>
        void EndAwaken(bool punched)
        {
            if (!awakened) return;
            awakened = false;
            ShowAura(false);
            a[5].name = "Awaken";
            a[5].energyCost = 100;
            a[5].windup = defRWind;
            a[5].icon = "awaken";
            a[5].desc = "ULTIMATE: AWAKEN for 10s - faster blows, every technique turned up, Sakuga links twice as fast. Press R again for the FINAL FIST, which ends it. Afterwards: 3s of Exhaustion.";
            // E.g. a defR of 20 with p.Cdr 0.25 gives a 15s cooldown.
            a[5].cdTotal = defR * (1f - p.Cdr);
            a[5].cdLeft = a[5].cdTotal;
            a[1].maxCharge = defMaxCharge;
            sealedWave = false;
            if (p.ghost) return;
            exhaustT = K("exhaust", 3f, 0f, 8f);
            if (Has(Power.AwakenedSunCrown))
            {
                // Energy is capped at 100.
                p.energy = Mathf.Min(100f, p.energy + 30f);
                Fx.Glow(p.Pos + Vector3.up * 2f, Art.Hex("ffd34a"), 14, 0.5f, 1.4f, 0.12f, 1.2f);
            }
            Fx.Smoke(p.Pos + Vector3.up, 12, 0.6f, new Color(0.8f, 0.78f, 0.9f, 0.7f));
            // A Final Fist ending passes true and skips the EXHAUSTED text.
            if (!punched && Local) Hud.Float(p.Pos + Vector3.up * 2.6f, "EXHAUSTED", Art.Hex("b8b0d0"), 1f);
        }

        void FinalFist()
        {
            Vector3 dir = p.aimDir;
            dir.y = 0f;
            dir.Normalize();
            float range = 16f * (Form >= 7 ? 1.25f : 1f);
            float arc = 70f;
            Vector3 from = p.Pos + dir * 0.5f;
            float pw = Mathf.Sqrt(Mathf.Max(1f, KiAff.power)) * FormMul;
            if (Local)
            {
                HudAwakenedFx.ImpactFrame(0.05f, Color.white, 0f);
                HudAwakenedFx.ImpactFrame(0.05f, Ink, 0.05f);
                HudAwakenedFx.SpeedLines(0.5f, Color.white);
                Juice.Hitstop(0.12f);
                PixelCamera.Shake(1f);
                PixelCamera.Punch(0.18f, 0.6f);
            }
            for (int i = 0; i < 3; i++)
                SlashFx.Spawn(from, dir, range * (0.5f + i * 0.25f), arc, i == 0 ? Color.white : Color.Lerp(Color.white, Amber, 0.4f), 1f, 0.32f + i * 0.08f, 0.6f + i * 0.3f, 0f);
            ImpactFlash.Spawn(from + Vector3.up * 1.2f, Color.white, 3.2f, 0.2f, true);
            RingWave.Spawn(new Vector3(p.Pos.x, 0.05f, p.Pos.z), Color.white, 6f, 0.4f, 0.45f, 0.5f);
            for (int i = 0; i < 26; i++)
            {
                Vector3 d = Quaternion.Euler(0f, Random.Range(-arc / 2f, arc / 2f), 0f) * dir;
                Fx.Spray(from + d * Random.Range(1f, range * 0.7f) + Vector3.up * 0.6f, d, Color.Lerp(Color.white, Game.CurrentMapDust, 0.5f), 2, 16f, 0.2f, 0.18f, 0.6f);
            }
            // Ground cuts every 2.5 from 2 up to the range: six of them at range 16.
            for (float f = 2f; f < range; f += 2.5f)
                GroundMark.Cut(from + dir * f, Quaternion.Euler(0f, Random.Range(-20f, 20f), 0f) * dir, 2.2f, 0.4f, null, 2.5f);
            Sfx.Play("boom", 1f, 0.08f);
            Sfx.Play("heavy", 1f, 0.08f);
            if (Combat.Cone(from - dir * 0.5f, dir, range, arc, Team.Player, u =>
            {
                // A unit counts as a boss if flagged or of type Boss; bosses also take knockback 4
                // instead of 16.
                bool boss = u.isBoss || u is Boss;
                float m = FistMul * pw;
                if (boss) m = Mathf.Min(m, FistBossCap);
                p.HitEnemy(u, m, dir, boss ? 4f : 16f, KiEl, false, 0.06f, 0f, 0f, 0f, 0f, 0f, 0f, true);
            }) > 0)
                Tech(TFist);
            EndAwaken(true);
        }

        public override void CounterStart()
        {
            if (Game.Trial) SoulTrial.AwakenedCast(p, 6);
            p.rig.Play(Pose.Block, CounterTime, 1f, -1f);
            p.SetGlow(new Color(0.55f, 0.35f, 1f));
            ImpactFlash.Spawn(p.rig && p.rig.offTip ? p.rig.offTip.position : p.Pos + Vector3.up * 1.2f, KiPale, 0.5f, 0.1f, false);
        }

        /// <summary>
        /// Faces the attacker, or the aim (then the body's forward) when the attacker is missing or
        /// on top of the body, and starts the tap sequence.
        /// </summary>
        public override void Riposte(Unit attacker, Hit h)
        {
            p.CounterFeedback(KiPale, "VITAL POINT!");
            Vector3 dir = attacker ? attacker.Pos - p.Pos : p.aimDir;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.Normalize();
            p.transform.rotation = Quaternion.LookRotation(dir);
            p.StartCoroutine(Taps(dir, attacker));
        }

        /// <summary>
        /// Marks foes within 3.2 inside 70 degrees of the facing, plus the attacker; CalmOniMask
        /// adds up to two more living foes within 4 of the attacker. Six jabs 0.055s apart hit each
        /// marked unit for 0.15, then each living one gets a vital mark that calls Burst 1.5s
        /// later. The chain counts when anyone was marked.
        /// </summary>
        IEnumerator Taps(Vector3 dir, Unit attacker)
        {
            List<Unit> marked = new List<Unit>();
            foreach (Unit u in Combat.InRange(p.Pos, Team.Player, 3.2f))
            {
                Vector3 rel = u.Pos - p.Pos;
                rel.y = 0f;
                if (u == attacker || Vector3.Angle(dir, rel) < 70f) marked.Add(u);
            }
            // The attacker is added even from outside the reach, as long as it lives.
            if (attacker && !attacker.dead && !marked.Contains(attacker)) marked.Add(attacker);
            if (Has(Power.CalmOniMask) && attacker)
            {
                int extra = 0;
                foreach (Unit u in Combat.InRange(attacker.Pos, Team.Player, 4f))
                {
                    if (u && !u.dead && !marked.Contains(u) && extra < 2)
                    {
                        marked.Add(u);
                        extra++;
                    }
                }
            }
            for (int i = 0; i < 6; i++)
            {
                p.rig.Play(Pose.Jab, 0.075f, i % 2 == 0 ? 1f : -1f, -1f);
                foreach (Unit u in marked)
                {
                    if (!u || u.dead) continue;
                    ImpactFlash.Spawn(u.Pos + Vector3.up * u.height * Random.Range(0.3f, 0.9f) + Random.insideUnitSphere * u.radius * 0.5f, Color.white, 0.35f, 0.05f, false);
                    p.HitEnemy(u, 0.15f, dir, 0f, Element.Physical, false, 0f, 0.15f, 0f, 0f, 0f, 1f, 0f, false);
                }
                Sfx.Play("hit", 0.25f, 0.4f);
                yield return new WaitForSeconds(0.055f);
            }
            float delay = 1.5f;
            if (p.rig) p.rig.Play(Pose.TurnAway, delay + 0.25f, Random.value < 0.5f ? 1f : -1f, -1f);
            foreach (Unit u in marked)
            {
                if (u && !u.dead) VitalMark.Put(u, delay, KiColor, Burst);
            }
            if (marked.Count > 0) Tech(TVital);
        }

        /// <summary>
        /// Detonates a vital mark for VitalMul × KiMul, halved on bosses: 3 × KiMul by default, 1.5
        /// × KiMul on a boss. WanderingBeads heals 3% of max health per burst on the owner copy, so
        /// three marked foes heal 9%.
        /// </summary>
        void Burst(Unit u)
        {
            Vector3 at = u.Pos + Vector3.up * u.height * 0.6f;
            ImpactFlash.Spawn(at, Color.white, 2f, 0.12f, true);
            RingWave.Spawn(new Vector3(u.Pos.x, 0.05f, u.Pos.z), KiPale, 2.6f, 0.3f, 0.26f, 0.3f);
            Fx.Burst(at, KiColor, 22, 9f, 0.14f, 0.45f, 0.8f);
            Fx.Burst(at, Color.white, 10, 6f, 0.1f, 0.3f, 0.6f);
            bool boss = u.isBoss || u is Boss;
            float coef = VitalMul * KiMul * (boss ? 0.5f : 1f);
            p.HitEnemy(u, coef, u.Pos - p.Pos, 6f, Element.Physical, false, 0.06f, 0f, 0f, 0f, 0f, 3f, 0f, true);
            if (Has(Power.WanderingBeads) && !p.ghost) p.Heal(p.maxHp * 0.03f, true);
            Sfx.Play("boom", 0.6f, 0.08f);
            Sfx.Play("crit", 0.5f, 0.08f);
            if (Local) PixelCamera.Shake(0.25f);
        }

        /// <summary>
        /// Leaves a decoy at the latest blink origin, or 2 units behind when no blink has happened
        /// yet, plus 1.2s of stealth on the owner copy.
        /// </summary>
        public override void OnPerfectDodge(Unit from)
        {
            Vector3 at = blinkFromSet ? lastBlinkFrom : p.Pos - p.transform.forward * 2f;
            LogDecoy.Spawn(at, p.transform.rotation, 1.4f);
            if (!p.ghost) decoyT = 1.2f;
            if (Local)
            {
                Hud.Float(at + Vector3.up * 2.2f, "SUBSTITUTION", Ivoryish, 1f);
                Hud.Tip("aw_sub", "SUBSTITUTION", "A perfect dodge leaves a training dummy in your place - monsters lose track of you for a moment.", "e6d8ff");
            }
        }

        public override void OnHitDealt(Unit u, bool crit) { }

        /// <summary>
        /// Per-hit effects: slash colour follows state (awakened, then chain ready, then water),
        /// size grows with power, and crits add a crossing white slash 70 degrees off. Strong or
        /// critical hits add a ki glow once p.Prowess reaches 0.5.
        /// </summary>
        public override void HitFx(Unit u, Vector3 at, Vector3 dir, bool crit, float power)
        {
            Vector3 d = dir;
            d.y = 0f;
            d = d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward;
            float tilt = Random.Range(-50f, 50f);
            Color col = awakened ? Red : sakugaReady ? Amber : Water;
            SlashFx.Spawn(u.Pos - d * 0.55f, d, 1f + power * 0.5f, 30f, col, 1f, 0.09f, at.y, tilt);
            if (crit) SlashFx.Spawn(u.Pos - d * 0.55f, d, 1.15f + power * 0.5f, 30f, Color.white, -1f, 0.1f, at.y, tilt + 70f);
            // Spray count is 2 plus power × 3 rounded; e.g. power 1 gives 5.
            Fx.Spray(at, d, awakened ? Red : Color.Lerp(Water, Color.white, 0.4f), 2 + Mathf.RoundToInt(power * 3f), 7f, 0.3f, 0.07f, 0.25f);
            if (p.Prowess >= 0.5f && (crit || power > 0.45f))
                Fx.Glow(at, KiColor, 2, 0.3f, 0.5f, 0.08f, 0.5f);
        }

        /// <summary>
        /// Props give nothing; any other kill gives 2 energy.
        /// </summary>
        public override void OnKill(Unit u)
        {
            if (!u || u.isProp) return;
            p.AddEnergy(2f);
        }

        /// <summary>
        /// A hit over 8% of max health knocks one step off an unfinished chain, while a ready chain
        /// is kept; e.g. with 500 max health, hits over 40 count.
        /// </summary>
        public override void OnDamaged(float amount)
        {
            if (sakuga > 0 && !sakugaReady && p && amount > p.maxHp * 0.08f)
            {
                sakuga--;
                if (sakuga == 0) lastTech = 0;
            }
        }

        /// <summary>
        /// Clears the counter glow whether or not the counter succeeded.
        /// </summary>
        public override void CounterEnd(bool success)
        {
            p.SetGlow(Color.black);
        }
    }
}
