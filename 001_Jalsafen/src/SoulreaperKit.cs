/*
 * Runs the Soulreaper player class: enemies it kills may leave souls, and it spends them to raise
 * allied copies of those enemies ("thralls") or to take an enemy's form ("vessel"). OnKill,
 * Riposte and a three-hit Harvest feed AddSoul, which fills a capped soul list and a persistent
 * set of reaped kinds. Raise, Shift and Requiem spawn soul-mode enemies through Enemy.SpawnSoul,
 * and those enemies call back into ThrallTarget, ThrallStrike, RunnerHit and SoulGone to aim and
 * deal damage as the player. Tick drives the shared timers (combo reset, soul gate, vessel poses
 * and shift length), and RestoreBody undoes whatever Shift changed on the basic attack and the
 * hidden player model.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The Soulreaper: harvests the soul of everything it kills. Press Raise to summon the newest soul as a
    // THRALL (a ghost of that monster, its own brain and moveset, fights beside you for a while); Shift
    // to wear the strongest soul like a living costume - its body, its behavior, your hide. Reap fills your
    // Soulbook; five new souls empower the spirits you raise thereafter.
    public class SoulreaperKit : ClassKit
    {
        /// <summary>
        /// A stored soul is just the monster kind plus a tier: 0 normal, 1 elite (shown GREATER), 2
        /// rare (shown EXALTED).
        /// </summary>
        public struct Soul { public EnemyKind kind; public int tier; }
        /// <summary>
        /// Ordered oldest to newest: Raise takes the last entry, Shift takes the best-scoring one,
        /// and AddSoul evicts the weakest once the cap is reached.
        /// </summary>
        public readonly List<Soul> souls = new List<Soul>();
        /// <summary>
        /// Can hold destroyed Unity objects until the next RemoveAll(t =&gt; !t) prune, which Tick
        /// and Raise both do, so a maintainer should test each entry before use.
        /// </summary>
        public readonly List<Enemy> thralls = new List<Enemy>();
        /// <summary>
        /// Holds each reaped EnemyKind as an int, so a kind counts once however often it is reaped.
        /// SaveBook and LoadBook carry it between runs.
        /// </summary>
        public readonly HashSet<int> book = new HashSet<int>();

        /// <summary>
        /// Every tuning value below is re-read from LiveConfig on each access and clamped to its
        /// min/max arguments, so changes take effect immediately.
        /// </summary>
        private static int MaxSouls => Mathf.RoundToInt(LiveConfig.F("soul.max", 5f, 1f, 9f));
        /// <summary>
        /// Default cap is 3 thralls, or 4 with the Drowned Lantern power. The `p &amp;&amp;` guard
        /// keeps this usable before a player is attached.
        /// </summary>
        private int MaxThralls => Mathf.RoundToInt(LiveConfig.F("soul.thralls", 3f, 1f, 6f))
            + (p && p.Has(Power.DrownedLantern) ? 1 : 0);
        /// <summary>
        /// Chance that a tier-0 kill leaves a soul. Elite and rare kills, and kills during a
        /// Harvest, skip this roll in OnKill.
        /// </summary>
        private static float DropChance => LiveConfig.F("soul.drop", 0.75f, 0f, 1f);
        private static float ThrallMul => LiveConfig.F("soul.thrall", 0.6f, 0.1f, 3f);
        /// <summary>
        /// Base thrall lifetime in seconds. Raise adds 3s per tier on top, so an exalted thrall
        /// lasts 14 + 6 = 20s by default.
        /// </summary>
        private float ThrallLife => LiveConfig.F("soul.life", 14f, 4f, 40f) + (p && p.Has(Power.DrownedLantern) ? 4f : 0f);
        private float ShiftTime => LiveConfig.F("soul.shift", 7f, 3f, 15f) + (p && p.Has(Power.GravewardShroud) ? 3f : 0f);
        /// <summary>
        /// Used as DamageTakenMul while shifted: 0.65 means 35% less damage, matching the Soulshift
        /// description.
        /// </summary>
        private static float ShiftArmor => LiveConfig.F("soul.shiftdr", 0.65f, 0.3f, 1f);
        private static float FormMul => LiveConfig.F("soul.form", 1f, 0.2f, 3f);
        private static float ReapMul => LiveConfig.F("soul.reap", 1f, 0.2f, 3f);
        private static float RequiemMul => LiveConfig.F("soul.requiem", 1f, 0.2f, 3f);

        public static readonly Color Teal = Art.Hex("5ef0c8");
        public static readonly Color Pale = Art.Hex("d8fff4");
        public static readonly Color Deep = Art.Hex("1c8f7c");
        public static readonly Color Violet = Art.Hex("b48cff");

        public override PlayerClass Class => PlayerClass.Soulreaper;
        public override string Title => "Soulreaper";
        public override string Role => "Souls · Thralls · Shapeshift";
        public override string Lore => "A reaper of the lantern. Every monster you fell can leave its soul: raise it to fight at your side " +
            "as a ghost of itself, or wear it and BECOME the beast for a few heartbeats.";
        public override WeaponKind Weapon => WeaponKind.Scythe;
        public override OffhandKind Offhand => OffhandKind.Lantern;
        public override Color HitColor => Pale;
        public override Color CounterColor => Teal;
        /// <summary>
        /// While shifted the trail takes the worn soul's tier colour. Otherwise it is Teal below
        /// four held souls and Pale at four or more.
        /// </summary>
        public override Color TrailColor => vessel ? Enemy.SoulColor(shiftSoul.tier) : (souls.Count < 4 ? Teal : Pale);
        public override float HpMul => 1.02f;
        public override float ArmorBonus => 6f;
        public override float BasicMoveMul => 0.6f;
        public override float CounterTime => 0.7f;
        /// <summary>
        /// Both multipliers only take effect through p.RecalcStats, which is why Shift and
        /// RestoreBody call it right after setting or clearing vessel.
        /// </summary>
        public override float DamageTakenMul => vessel ? ShiftArmor : 1f;
        /// <summary>
        /// FormSpeed gives 1.15 for Lunge, Flee and Hop forms, 0.92 for Slam and 1 otherwise.
        /// </summary>
        public override float MoveMulExtra => vessel ? FormSpeed(VesselArch) : 1f;
        // The Soulbook: every kind you have reaped empowers your raised and shifted souls (and your thralls).
        public float BookMul => 1f + Mathf.Min(0.15f, book.Count / 5 * 0.01f);
        public bool Shifted => vessel;
        /// <summary>
        /// Fraction of the current shift still left. It is 0 before any shift has run, because
        /// shiftMax is still zero.
        /// </summary>
        public float ShiftLeft01 => shiftMax > 0 ? Mathf.Clamp01(shiftT / shiftMax) : 0f;
        /// <summary>
        /// The Lunge fallback only matters if something reads VesselArch with no vessel.
        /// MoveMulExtra already checks vessel first.
        /// </summary>
        private Archetype VesselArch => vessel ? vessel.Arch : Archetype.Lunge;

        public override string Status
        {
            get
            {
                // Draws one box per allowed soul slot, filled for held souls. Tier counts only
                // cover souls inside the current MaxSouls, so if the config cap is lowered, extra
                // held souls are neither drawn nor counted.
                string s = "SOULS ";
                int greater = 0, exalted = 0;
                for (int i = 0; i < MaxSouls; i++)
                {
                    s += i < souls.Count ? "■" : "□";
                    if (i < souls.Count)
                    {
                        if (souls[i].tier >= 2) exalted++;
                        else if (souls[i].tier == 1) greater++;
                    }
                }
                if (greater > 0) s += "  +" + greater + " GREATER";
                if (exalted > 0) s += "  +" + exalted + " EXALTED";
                if (thralls.Count > 0) s += "   THRALLS " + thralls.Count + "/" + MaxThralls;
                // The vessel label uses the worn kind's display name and the seconds left,
                // formatted to one decimal place.
                if (vessel) s += "   " + Enemy.Def(shiftSoul.kind).name.ToUpperInvariant() + " " + shiftT.ToString("0.0") + "s";
                if (gateT > 0f) s += "   GATE " + gateT.ToString("0.0");
                if (Game.Trial) s += "   TRIAL";
                return s;
            }
        }

        public override HumanoidStyle Style => new HumanoidStyle
        {
            reference05 = true, scale = 1.02f, skin = Art.Hex("e2c6b0"), tunic = Art.Hex("1d2a33"), pants = Art.Hex("141b22"),
            accent = Teal, hair = Art.Hex("cfe8e2"), head = HeadKind.Hood, cape = true,
        };

        // shapeshift state
        private Enemy vessel;
        /// <summary>
        /// shiftT counts down, and shiftMax keeps the starting length for ShiftLeft01. Both are set
        /// together in Shift.
        /// </summary>
        private float shiftT, shiftMax;
        private Soul shiftSoul;
        /// <summary>
        /// Animation timers for the vessel body. A positive vesselLungeT means the form is
        /// mid-lunge. When it runs out, Tick starts a 0.15s attack pose, and when vesselAtkT runs
        /// out the form returns to idle pose 1.
        /// </summary>
        private float vesselAtkT, vesselLungeT;
        // combo
        private int combo;
        /// <summary>
        /// Seconds until the combo resets. Reap refills it to 0.95s on each swing, so pausing
        /// longer than that restarts the chain at the first swing.
        /// </summary>
        private float comboT;
        /// <summary>
        /// True only while a Harvest's Combat.Circle is running. It tells OnKill to skip the drop
        /// roll for kills made by those hits.
        /// </summary>
        private bool harvesting;
        // escort AI target memory
        private Unit lastFoe;
        // soul gate + phase
        private Vector3 gatePos;
        /// <summary>
        /// Seconds left on the soul gate. Zero or less means no gate, and CustomDash then falls
        /// back to a normal dash.
        /// </summary>
        private float gateT;
        private GameObject gateFx;
        private Vector3 phaseFrom;
        private SoulOrbit orbit; // drifting souls orbiting the reaper
        /// <summary>
        /// The basic attack's original timings, captured in Init. Shift overwrites
        /// a[0].windup/recover and RestoreBody puts these back.
        /// </summary>
        private float defWindup0, defRecover0;
        /// <summary>
        /// Set by Shift and cleared by RestoreBody. Tick uses worn together with a missing vessel
        /// to catch a vessel that was destroyed without EndShift running, and restores the body.
        /// </summary>
        private bool worn;

        public override void Init()
        {
            // Slot order matters elsewhere: 0 basic, 1 chain, 2 dash, 3 raise, 4 shift, 5
            // ultimate, 6 ward. CastVariant, CanStart, Fire and OnWindup all switch on these
            // indices.
            a[0] = Ab("Reaping Arc", "LMB", "scythe", Pale, "Wide scythe sweeps. Every third blow is a HARVEST: a full spin that drags the pack in. " +
                "Monsters felled by a Harvest always leave their soul.", 0f, 0.16f, 0.22f);
            // exCost/exDesc mark the chain's empowered version. Fire passes the ex flag on to
            // Chain, which then links up to three foes.
            a[0].scalesWithAttackSpeed = true;
            a[1] = Ab("Soul Chain", "RMB", "chain", Teal, "Hurl a spectral chain. A small foe is dragged to your feet; against a big one, YOU are pulled to it. " +
                "Both are stunned for a moment.", 6f, 0.1f, 0.18f);
            a[1].exCost = 25; a[1].exDesc = "EX (Shift): the chain leaps to two more foes and drags them all together.";
            a[2] = Ab("Phase Walk", "Space", "phase", Pale, "Slip through bodies as a ghost, chilling everything you pass through.", 4f, 0.15f, 0.2f);
            // The dash's EX version is read in DashStart through p.dashEx, which is where the gate
            // is created.
            a[2].exCost = 25; a[2].exDesc = "EX (Shift): leave a SOUL GATE where you started - dash again within 3s to snap back to it, healed.";
            a[3] = Ab("Raise", "Q", "raise", Teal, "Spend your newest soul: it rises as a spectral copy of that monster and fights beside you for 14s " +
                "(up to 3 thralls). Elite souls rise Greater, rare souls Exalted.", 1.5f, 0.12f, 0.15f);
            a[4] = Ab("Soulshift", "E", "shift", Violet, "Spend your strongest soul and BECOME that monster for 7s: its body, its blow on your attack and a " +
                "soul-hardened hide (-35% damage taken). Press again to burst out early.", 10f, 0.08f, 0.12f);
            a[5] = Ab("Requiem", "R", "requiem", Pale, "ULTIMATE: open the lantern. A stampede of every kind in your SOULBOOK charges through your foes - " +
                "and two of them stay behind as thralls.", 20f, 0.25f, 0.2f);
            // The ultimate is gated by an energyCost of 100 rather than souls. Requiem falls back
            // to enemies on the field, or a Wolf, when the Soulbook is empty.
            a[5].energyCost = 100;
            a[6] = Ab("Soul Ward", "F", "soulward", Teal, "Ward stance: if struck, tear the attacker's soul out (you gain it without the kill) and reap it.",
                7f, 0.15f, 0.2f);
            // Must run after a[0] is built and before any Shift, since RestoreBody copies these
            // values back into the basic attack.
            defWindup0 = a[0].windup; defRecover0 = a[0].recover;
        }

        public void AddSoul(EnemyKind kind, int tier, Vector3 from, bool quiet = false)
        {
            // Soul is a struct, so the list holds copies. Changing a soul later means replacing
            // the list entry.
            var s = new Soul { kind = kind, tier = tier };
            // Only one soul is evicted per add, choosing the lowest tier. The strict < comparison
            // keeps the earliest index on ties, so among equally weak souls the oldest goes first.
            if (souls.Count >= MaxSouls)
            {
                // replace the weakest - a full reaper burns the smallest soul to bind the newest
                int k = 0;
                for (int i = 1; i < souls.Count; i++) if (souls[i].tier < souls[k].tier) k = i;
                souls.RemoveAt(k);
            }
            souls.Add(s);
            // quiet skips the flying wisp and the new-kind popup. The soul and the Soulbook entry
            // are still recorded.
            if (!quiet && p) SoulWisp.Fly(from, p, Enemy.SoulColor(tier));
            // HashSet.Add is true only the first time a kind is reaped, so the popup shows once
            // per kind, and the banner shows on every fifth new kind (5, 10, 15…).
            if (book.Add((int)kind) && p && !quiet)
            {
                Hud.Float(p.Pos + Vector3.up * 2.9f, "NEW SOUL: " + Enemy.Def(kind).name.ToUpperInvariant(), Teal, 1.1f);
                Fx.Glow(p.Pos + Vector3.up, Teal, 14, 0.6f, 1.6f, 0.12f, 1.2f);
                if (book.Count % 5 == 0) Hud.Banner("SOULBOOK",
                    $"{book.Count} souls bound · +{Mathf.RoundToInt((BookMul - 1f) * 100f)}% soul damage", Teal);
            }
            // Fires whenever the list goes from empty to one soul. Hud.Tip's "soul_first" key is
            // what identifies this tip.
            if (souls.Count == 1) Hud.Tip("soul_first", "A SOUL IS YOURS", $"Press {Keybinds.SlotLabel(3)} to RAISE it as a ghost of that monster, or {Keybinds.SlotLabel(4)} to BECOME it for a few seconds.", "5ef0c8");
        }

        /// <summary>
        /// Returns the index of the best host, or -1 when no souls are held. Callers check for that
        /// or use it only after confirming souls exist.
        /// </summary>
        private int Strongest()
        {
            int best = -1; float score = -1f;
            for (int i = 0; i < souls.Count; i++)
            {
                var d = Enemy.Def(souls[i].kind);
                // Tier dominates, then height, then hp. A tier 1 kind with height 2 and hp 300
                // scores 100 + 20 + 3 = 123, which beats any tier 0 kind unless that kind's height
                // and hp add up to over 100.
                float s = souls[i].tier * 100f + d.height * 10f + d.hp * 0.01f; // bigger & tougher = better host
                if (s > score) { score = s; best = i; }
            }
            return best;
        }

        public override void OnKill(Unit u)
        {
            // Soul-spawned copies (thralls, vessels, runners) and illusions never yield souls, so
            // souls cannot be farmed from the kit's own summons.
            if (u is not Enemy e || !e || e.soulMode != SoulMode.None || e.illusion) return;
            int tier = e.rare ? 2 : (e.elite ? 1 : 0);
            // With the default 0.75 chance, about one tier-0 kill in four leaves nothing.
            // Random.value > DropChance is the miss.
            if (tier == 0 && !harvesting && Random.value > DropChance) return; // normal foes usually just fade
            // The wisp starts at 60% of the enemy's height so it flies out of the body rather than
            // the feet.
            AddSoul(e.kind, tier, e.Pos + Vector3.up * e.height * 0.6f);
        }

        public override void Tick(float dt)
        {
            // Once the combo times out it resets to 0, so the next swing is a plain slash and the
            // Harvest needs three quick swings again.
            if (comboT > 0f) { comboT -= dt; if (comboT <= 0f) combo = 0; }
            // Unity's overloaded bool on destroyed objects is what removes thralls that expired or
            // were killed elsewhere.
            thralls.RemoveAll(t => !t);
            // drifting souls orbit the reaper
            if (!orbit && p.visual) orbit = SoulOrbit.Attach(this);
            // gate glyph on the floor
            if (gateT > 0f)
            {
                // The glyph sparkles every third frame and is destroyed when the countdown ends.
                // DashStart also schedules its destruction at 3.5s in case this branch is missed.
                gateT -= dt;
                if (Time.frameCount % 3 == 0) Fx.Glow(gatePos + Vector3.up * Random.value * 2f, Teal, 1, 0.5f, 0.8f, 0.09f, 0.5f);
                if (gateT <= 0f && gateFx) { Object.Destroy(gateFx); gateFx = null; Fx.Magic(gatePos + Vector3.up, Teal, 8, 0.5f, 1f, 0.1f); }
            }
            // Covers a vessel that disappeared without EndShift (for example through SoulGone or
            // being destroyed), so the attack timings and player model still get restored.
            if (worn && !vessel) RestoreBody();
            // vessel body timers
            if (vessel)
            {
                // The player model is re-hidden every frame, because other code may have turned it
                // back on while the form is worn.
                shiftT -= dt;
                if (p.visual && p.visual.gameObject.activeSelf) p.visual.gameObject.SetActive(false);
                // Finishing a melee lunge in FormStrike sets vesselLungeT to 0.2s. When it runs
                // out, the form plays pose 3 for 0.15s before settling.
                if (vesselLungeT > 0f) { vesselLungeT -= dt; if (vesselLungeT <= 0f) { vesselAtkT = 0.15f; vessel.VesselPose(3, vesselAtkT); } }
                else if (vesselAtkT > 0f) { vesselAtkT -= dt; if (vesselAtkT <= 0f) vessel.VesselPose(1, 0f); }
                // Death ends the shift with no burst and stops Tick here. Otherwise an expired
                // timer ends it with the damaging burst.
                if (p.dead) { EndShift(false); return; }
                if (shiftT <= 0f) EndShift(true);
            }
        }

        /// <summary>
        /// Packs the soul a cast will spend into one int: kind + 1 in the low 12 bits and tier from
        /// bit 12 up. A tier 1 soul whose kind value is 4 becomes 5 | 4096 = 4101, and 0 means "no
        /// soul".
        /// </summary>
        public override int CastVariant(int slot)
        {
            if (souls.Count == 0) return 0;
            // Slot 3 reports the newest soul, matching what Raise will pop.
            if (slot == 3) { var s = souls[souls.Count - 1]; return ((int)s.kind + 1) | (s.tier << 12); }
            // Slot 4 reports the strongest soul only when not already shifted. A press while
            // shifted is the burst-out and spends nothing.
            if (slot == 4 && !vessel) { var s = souls[Strongest()]; return ((int)s.kind + 1) | (s.tier << 12); }
            return 0;
        }
        /// <summary>
        /// Reverses CastVariant's packing. 4101 decodes to kind (4101 &amp; 0xFFF) − 1 = 4 and tier
        /// 4101 &gt;&gt; 12 = 1. Then it replaces every held soul with that single soul so the next
        /// Fire spends exactly it.
        /// </summary>
        public override void GhostVariant(int slot, int variant)
        {
            if (variant <= 0 || (slot != 3 && slot != 4)) return;
            souls.Clear();
            // Tier is clamped to 0–2, so a malformed value cannot produce an unknown tier.
            souls.Add(new Soul { kind = (EnemyKind)((variant & 0xFFF) - 1), tier = Mathf.Clamp(variant >> 12, 0, 2) });
        }
        public override bool CanStart(int slot, bool ex)
        {
            // Shift while already shifted is allowed with no souls, because that press only ends
            // the current form.
            if ((slot == 3 || (slot == 4 && !vessel)) && souls.Count == 0)
            {
                // The warning appears only on even frames, which halves how often it can spawn
                // while the key is held.
                if (Time.frameCount % 2 == 0) Hud.Float(p.Pos + Vector3.up * 2.6f, "NO SOULS - fell a monster", Art.Hex("9fb4c4"), 0.8f);
                return false;
            }
            return true;
        }
        public override bool InstantSlot(int slot) => slot == 4 && vessel;
        // while wearing a soul, Shift itself is the Instant (a quick press bursts early) - and the cast just
        // finished must never roll back the soul the shift already spent (CastVariant re-snapshots it).
        public override bool ManagesCooldown(int slot) => slot == 4 && vessel;
        /// <summary>
        /// Because InstantSlot covers only slot 4 while shifted, this only ever ends a worn form.
        /// Any other call returns immediately.
        /// </summary>
        public override void Instant(int slot, bool ex)
        {
            if (slot != 4 || !vessel) return;
            // Counts as early only if more than half a second was left. Tapping in the last
            // moments gets no Graveward Shroud refund.
            bool early = shiftT > 0.5f;
            EndShift(true);
            if (early && p.Has(Power.GravewardShroud)) p.StartCoroutine(RefundShift()); // grace: the next shift comes sooner
        }
        private IEnumerator RefundShift() { yield return null; a[4].cdLeft *= 0.5f; } // after the caller's own cdLeft = cd

        public override void OnWindup(int slot, bool ex, float dur)
        {
            // wearing a soul: the body attacks with the monster's own blow, not the scythe
            if (vessel)
            {
                // While shifted, only the basic attack animates the form, with pose 2 held
                // slightly longer than the windup. Other slots get no windup pose at all.
                if (slot == 0) { vessel.VesselPose(2, dur); vesselAtkT = dur + 0.1f; vesselLungeT = 0f; }
                return;
            }
            switch (slot)
            {
                case 0:
                    // The third swing (combo 2) plays a full spin. The first two alternate slash
                    // direction, +1 then −1, through combo % 2.
                    if (combo == 2) p.rig.Play(Pose.Spin, dur + 0.22f, 1f, -1f);
                    else p.rig.Play(Pose.Slash, dur + 0.16f, combo % 2 == 0 ? 1f : -1f, dur);
                    break;
                case 1: p.rig.Play(Pose.Throw, dur + 0.2f, 1f, dur); break; // chain arm
                case 3:
                // Raise and Shift share the cast pose.
                case 4: p.rig.Play(Pose.Cast, dur + 0.25f, 1f, dur); break; // summon / shift pose
                case 5: p.rig.Play(Pose.Raise, dur + 0.4f, 1f, -1f); break; // raising the lantern
                case 2: break; // dash poses it
            }
        }

        /// <summary>
        /// Slots 2 (dash) and 6 (ward) have no Fire branch. The dash runs through Dash, CustomDash
        /// and the Dash* hooks, and the ward through CounterStart and Riposte.
        /// </summary>
        public override void Fire(int slot, bool ex)
        {
            // The same basic-attack input becomes the form's own strike while shifted.
            if (slot == 0) { if (vessel) FormStrike(); else Reap(); return; }
            if (slot == 1) { Chain(ex); return; }
            if (slot == 3) { Raise(); return; }
            // Slot 4 while shifted is handled by Instant. Firing it here would start a second
            // shift on top of the first.
            if (slot == 4 && !vessel) { Shift(); return; }
            // Requiem runs as a coroutine on the player, because it staggers its spawns over time.
            if (slot == 5) { p.StartCoroutine(Requiem()); return; }
        }

        // the scythe reap: wide arc, third swing is a full Harvest
        private void Reap()
        {
            // combo has already advanced twice when this is the third swing. The harvest step
            // forward is half as long as a normal swing (0.3 vs 0.6).
            bool harvest = combo == 2;
            Vector3 dir = p.AttackStep(harvest ? 0.3f : 0.6f, 3.6f);
            Vector3 ori = p.Pos + dir * 0.3f;
            if (harvest)
            {
                SoulSigil.Spawn(p.Pos, 3.9f, Pale, 0.28f, false, 2.2f);
                Fx.Burst(p.Pos + Vector3.up, Teal, 14, 7f, 0.12f, 0.4f, 0.8f);
                Fx.Ring(p.Pos, Teal, 0.6f, 26, 7f, false, 0.12f);
                SoulSigil.Spawn(p.Pos, 3.9f, Teal, 0.5f, true, 1.6f);
                SoulVortex.Spawn(p.Pos, 3.8f, Pale, 0.32f, true);
                SoulTrial.Done("harvest");
                // The flag is raised only for the duration of this Circle call, so kills from
                // these hits drop a soul without the DropChance roll.
                harvesting = true;
                Unit strongest = null;
                int n = Combat.Circle(p.Pos, 3.8f, Team.Player, u =>
                {
                    if (p.HitEnemy(u, 1.3f * ReapMul, p.Pos - u.Pos, 3.5f, Element.Physical, false, 0.06f, 0.15f))
                    {
                        // Among enemies that survive a hit, this keeps the one with the highest
                        // maxHp for the Reaper's Crescent power below.
                        if (!u.dead && u is Enemy) { if (!strongest || u.maxHp > strongest.maxHp) strongest = u; }
                    }
                });
                harvesting = false;
                // The Reaper's Crescent: a Harvest that strikes three or more calls the toughest survivor's soul to you, for free
                Enemy sc = strongest as Enemy;
                // Needs three or more enemies hit, a real enemy (not a soul copy) and the Reaper's
                // Crescent power. The soul is taken without killing.
                if (n >= 3 && sc && sc.soulMode == SoulMode.None && p.Has(Power.ReapersCrescent))
                    AddSoul(sc.kind, sc.rare ? 2 : (sc.elite ? 1 : 0), sc.Pos + Vector3.up * sc.height * 0.6f);
                Sfx.Play("heavy", 0.7f, 0.05f);
                Sfx.Play("slash", 0.6f, 0.08f);
                if (n > 0) { PixelCamera.Shake(0.18f); Hud.Float(p.Pos + Vector3.up * 2.6f, "HARVEST", Pale, 0.9f); }
                // Resets so the next swing starts the three-hit chain over.
                combo = 0;
            }
            else
            {
                float flip = combo % 2 == 0 ? 1f : -1f;
                // The alternating flip mirrors both the slash effect and the extra arc so they
                // match the rig's slash direction. The second swing is coloured Teal.
                SlashFx.Spawn(ori, dir, 3.4f, 150f, combo == 1 ? Teal : Pale, flip, 0.15f, 1f, flip * 12f);
                EchoArc(ori, dir, 3.4f, 150f, flip, flip * 12f, 1f);
                int n = Combat.Cone(p.Pos, dir, 3.5f, 150f, Team.Player, u => p.HitEnemy(u, 0.7f * ReapMul, u.Pos - p.Pos, 1.6f, Element.Physical, false, 0.03f));
                for (int i = 0; i < 5; i++)
                {
                    // The five glows spread evenly across the arc: with flip +1 the yaws are −70,
                    // −35, 0, 35 and 70 degrees.
                    float yaw = (i / 4f - 0.5f) * 140f * flip;
                    Fx.Glow(p.Pos + Quaternion.Euler(0, yaw, 0) * dir * 3.1f + Vector3.up, i % 2 == 0 ? Teal : Pale, 1, 0.1f, 0.7f, 0.1f, 0.4f);
                }
                Sfx.Play("slash", 0.55f, 0.15f);
                if (n > 0) PixelCamera.Kick(dir, 0.16f);
                combo++;
            }
            // Reset after either branch, so a Harvest also starts a fresh 0.95s window.
            comboT = 0.95f;
            p.SwingTrail(0.2f);
        }

        private void Chain(bool ex)
        {
            Vector3 dir = Aim;
            Sfx.Play("dash", 0.6f, 0.08f);
            Projectile pr = p.Bolt(dir, 36f, 11.5f, Teal, 0.28f, 0, (u, _) =>
            {
                var foes = new List<Unit> { u };
                // With EX, the first hit target plus up to two other non-prop hostiles within 6.5m
                // of it are gathered, at most three in total.
                if (ex) foreach (var o in Combat.InRange(u.Pos, Team.Player, 6.5f)) { if (foes.Count >= 3) break; if (o != u && !o.isProp) foes.Add(o); }
                // Every pulled foe heads for one point 1.9m in front of where the player stood
                // when casting, which is what drags a group together.
                Vector3 meet = p.Pos + dir * 1.9f;
                foreach (var fo in foes) p.StartCoroutine(ChainPull(fo, meet, foes.Count > 1));
            }, Element.Arcane);
            if (pr) ChainFx.Follow(p, pr.transform, Teal, 0.4f);
        }
        /// <summary>
        /// Only small, ordinary enemies count as small. Elites, rares and bosses always pull the
        /// player instead, whatever their radius.
        /// </summary>
        private static bool Small(Unit u) => u.radius < 1.15f && !u.elite && !u.rare && !u.isBoss;
        private IEnumerator ChainPull(Unit u, Vector3 meet, bool group)
        {
            if (!u || u.dead) yield break;
            Enemy e = u as Enemy;
            // A puppet (captured illusion) is treated as large, so the player is pulled to it
            // instead of it being moved.
            bool pulls = Small(u) && (!e || !e.puppet); // a captured illusion stays put - pulling it would make it move
            ChainFx.Between(p, u.transform, Teal, pulls ? 0.32f : 0.36f);
            p.HitEnemy(u, 0.9f, u.Pos - p.Pos, 0f, Element.Arcane, false, 0.05f, 0.45f);
            SoulFx.Burst(u.Pos, Teal, 0.6f);
            SoulTrial.Done("chain");
            if (pulls)
            {
                // Group pulls stop 0.9m short of the meeting point instead of 0.3m, so several
                // foes do not end up on the same spot. World.NearestWalkable and World.Resolve
                // keep the target on walkable floor.
                Vector3 from = u.Pos, goal = World.Resolve(World.NearestWalkable(meet + (u.Pos - meet).normalized * (group ? 0.9f : 0.3f), 60), u.radius);
                // The pull takes about 0.18s and advances in eighths (Floor(t*8)/8), which gives a
                // stepped, chain-like motion. It aborts if the target dies or disappears or the
                // player becomes a ghost.
                for (float t = 0f; t < 1f && u && !u.dead && !p.ghost; t += Time.deltaTime / 0.18f)
                { u.transform.position = World.Resolve(Vector3.Lerp(from, goal, Mathf.Floor(t * 8f) / 8f), u.radius); yield return null; }
                if (u) { Fx.Dust(u.Pos, 6, 2.5f, Game.CurrentMapDust); Hud.Float(u.Pos + Vector3.up * (u.height + 0.4f), "REAPED", Pale, 0.7f); }
            }
            else
            {
                Vector3 to = u.Pos - p.Pos; to.y = 0f;
                // The lunge stops 0.4m short of touching. With a gap of 6m, a foe radius of 1.5
                // and a player radius of 0.5, dist = 6 − 1.5 − 0.5 − 0.4 = 3.6. Max(0, …) stops a
                // negative distance when already touching.
                float dist = Mathf.Max(0f, to.magnitude - u.radius - p.radius - 0.4f);
                p.Lunge(to, dist, 0.2f);
                p.invuln = Mathf.Max(p.invuln, 0.25f);
                Afterimage.Spawn(p.visual, Teal, 0.3f);
            }
        }

        public override DashInfo Dash() => new DashInfo { distance = 7.4f, time = 0.21f, invuln = 0.34f };
        /// <summary>
        /// Returning true replaces the normal dash with a snap back to the gate. Returning false
        /// lets the standard dash from Dash() run.
        /// </summary>
        public override bool CustomDash(bool ex)
        {
            if (gateT > 0f && !gateFx) gateT = 0f; // glyph destroyed externally - dead gate, normal dash
            if (gateT <= 0f) return false;
            // VesselRelease runs before the teleport so a lunging form does not carry its coil
            // pose to the gate. It does not end the shift.
            VesselRelease(); // the vessel may still be coiled when the gate snaps you back - shift kept its duration
            Vector3 from = p.Pos;
            gateT = 0f;
            if (gateFx) { Object.Destroy(gateFx); gateFx = null; }
            Afterimage.Spawn(p.visual, Teal, 0.4f);
            // World.BodyLanding24 picks the landing spot near gatePos. The heal is 6% of max HP,
            // and the 0.35s invulnerability covers the arrival.
            p.transform.position = World.BodyLanding24(gatePos, from, p.radius);
            p.invuln = Mathf.Max(p.invuln, 0.35f);
            p.Heal(p.maxHp * 0.06f, true);
            ImpactFlash.Spawn(p.Pos + Vector3.up, Teal, 1.6f, 0.16f, true);
            Fx.Ring(p.Pos, Teal, 0.4f, 22, 6f, false, 0.16f);
            Fx.Glow(from + Vector3.up, Teal, 12, 0.5f, 1.4f, 0.12f, 1.2f);
            // The burst at the gate hits everything within 2.8m of the arrival point and knocks it
            // outward.
            Combat.Circle(p.Pos, 2.8f, Team.Player, u => p.HitEnemy(u, 0.6f, u.Pos - p.Pos, 5f, Element.Arcane, false));
            SoulFx.Burst(p.Pos, Teal, 1.4f);
            SoulPillar.Spawn(from, 4f, 0.45f, Teal, 0.5f);
            Sfx.Play("teleport", 0.7f, 0.08f);
            SoulTrial.Done("gate");
            return true;
        }
        // a vessel caught mid-coil (lunging) stands back up before the body moves
        private void VesselRelease() { if (vessel && vessel.VesselCoiling) { vessel.VesselPose(1, 0f); vesselAtkT = vesselLungeT = 0f; } }
        public override void DashStart(Vector3 dir)
        {
            VesselRelease();
            // The start point is recorded for every dash, gate or not, so DashEnd can chill what
            // the path crossed.
            phaseFrom = p.Pos;
            if (p.dashEx)
            {
                // A new EX dash replaces any existing gate: the old glyph is destroyed first and
                // the 3s window restarts.
                gatePos = p.Pos; gateT = 3f;
                if (gateFx) Object.Destroy(gateFx);
                gateFx = SoulGateFx.Build(gatePos);
                // This timed destroy is a backup to Tick's cleanup. CustomDash also treats a
                // missing gateFx as a dead gate.
                Object.Destroy(gateFx, 3.5f);
                SoulSigil.Spawn(gatePos, 1.4f, Teal, 3f, true, 1.5f);
                SoulPillar.Spawn(gatePos, 3.5f, 0.35f, Teal, 0.45f);
                Hud.Tip("soul_gate", "SOUL GATE", "Dash again within 3 seconds to snap back to the gate, healed.", "5ef0c8");
            }
            SoulSigil.Spawn(p.Pos, 1f, Teal, 0.35f, false, 1.4f);
            // Nothing after this line runs while shifted, because the player model is hidden.
            if (vessel) return; // the hidden body leaves no afterimage while a vessel is worn
            Afterimage.Spawn(p.visual, Teal, 0.35f);
        }
        public override void DashTick(float p01)
        {
            // The afterimage needs the visual to be active, so none appear while shifted. Both
            // effects run every other frame.
            if (Time.frameCount % 2 == 0 && p.visual && p.visual.gameObject.activeSelf)
                Afterimage.Spawn(p.visual, Color.Lerp(Teal, Pale, p01), 0.22f);
            if (Time.frameCount % 2 == 0) Fx.Glow(p.Pos + Vector3.up * 0.8f, Teal, 1, 0.3f, 0.4f, 0.1f, 0.4f);
        }
        public override void DashEnd()
        {
            // the Phase Walk chills whoever it passes through
            Vector3 d = p.Pos - phaseFrom; d.y = 0f;
            // A dash shorter than about 0.71m (sqrMagnitude < 0.5), such as one blocked at the
            // start, chills nothing.
            if (d.sqrMagnitude < 0.5f) return;
            var ray = d;
            // Hits every hostile in a 2.4m-wide strip from the start point to the end point with
            // Frost, using the dash direction as the hit direction.
            Combat.Rect(phaseFrom, d, d.magnitude, 2.4f, Team.Player, u => p.HitEnemy(u, 0.35f, ray, 0f, Element.Frost, false, 0f, 0f, 0f, 0.4f, 1.6f, 2f));
        }

        // ---- the three soul spells ----
        // Q - Raise: the newest soul rises as a thrall
        private void Raise()
        {
            // CanStart already refuses an empty soul list. This check also protects calls that
            // bypass it.
            if (souls.Count == 0) return;
            var s = souls[souls.Count - 1];
            souls.RemoveAt(souls.Count - 1);
            // At the cap, the oldest thrall is dismissed before the new one spawns. The prune
            // right after removes it and any other destroyed entries.
            if (thralls.Count >= MaxThralls && thralls[0]) thralls[0].SoulDismiss(true); // oldest spirit fades back
            thralls.RemoveAll(t => !t);
            // you raise it no matter where you look: the nearest open floor in front of you, never inside a body
            Vector3 at = World.NearestWalkable(AimPoint(7f), 60);
            // Each tier adds 3s to the thrall's lifetime: by default 14s normal, 17s greater, 20s
            // exalted.
            float life = ThrallLife + s.tier * 3f;
            var t = Enemy.SpawnSoul(s.kind, at, p.level, s.tier, SoulMode.Thrall, this, life);
            thralls.Add(t);
            // Positions are re-assigned after every change, because each slot depends on the
            // thrall's index in the list.
            ArrangeEscort();
            Color gc = Enemy.ThrallGreen(s.tier);
            Fx.Ring(at, gc, 0.5f, 24, 5f, false, 0.12f);
            Fx.Glow(at + Vector3.up * 0.5f, gc, 18, 0.8f, 2f, 0.12f, 1.2f);
            ImpactFlash.Spawn(at + Vector3.up, gc, 1.2f + s.tier * 0.3f, 0.15f, true);
            SoulSigil.Spawn(at, 1.5f + t.radius + s.tier * 0.4f, gc, 1.3f, true, 1.8f);
            SoulPillar.Spawn(at, 4.5f + s.tier, 0.5f + t.radius * 0.3f, gc, 0.75f);
            SoulTrial.Done("raise");
            // The "raise3" trial counts three live thralls, so it can also be reached with a
            // raised count above 3.
            if (thralls.Count >= 3) SoulTrial.Done("raise3");
            Sfx.Play("soulwail", 0.7f, 0.08f);
            Sfx.Play("roar", 0.2f + s.tier * 0.15f, 0.08f);
            Hud.Float(at + Vector3.up * (t.height + 0.8f), (s.tier >= 2 ? "EXALTED " : s.tier == 1 ? "GREATER " : "") + Enemy.Def(s.kind).name.ToUpperInvariant() + " RISES", gc);
            // The tip text reads MaxThralls when shown, so it reflects the Drowned Lantern bonus
            // and config changes.
            Hud.Tip("soul_raise", "THRALLS", "A raised soul hunts the nearest monster and strikes with YOUR weapon's power. Up to " + MaxThralls + " at once.", "5ef0c8");
        }
        private void ArrangeEscort()
        {
            for (int i = 0; i < thralls.Count; i++)
                if (thralls[i]) thralls[i].SetEscortSlot(Quaternion.Euler(0, -50f + i * 50f, 0) * new Vector3(0f, 0f, -2.4f));
        }
        // a thrall's target: the player's foe if it is near one, otherwise the nearest monster to the thrall
        public Unit ThrallTarget(Enemy t)
        {
            // Stays on the player's last hit target while it lives within 14m of the player (196 =
            // 14²).
            if (lastFoe && !lastFoe.dead && (lastFoe.Pos - p.Pos).sqrMagnitude < 196f) return lastFoe;
            // Otherwise it takes the hostile non-prop unit within 13m of the player (169 = 13²)
            // that is nearest the thrall. It returns null when none qualifies.
            Unit best = null; float bd = 169f; // 13m
            foreach (var u in Unit.All)
            {
                if (!Combat.Hostile(Team.Player, u) || u.isProp) continue;
                if ((u.Pos - p.Pos).sqrMagnitude > 169f) continue;
                float dd = (u.Pos - t.Pos).sqrMagnitude;
                if (dd < bd) { bd = dd; best = u; }
            }
            return best;
        }
        /// <summary>
        /// Keeps the last non-prop unit the player hit so ThrallTarget can focus on it.
        /// </summary>
        public override void OnHitDealt(Unit u, bool crit) { if (u && !u.isProp) lastFoe = u; }

        // windup charge per strike shape (kept short; the brain reads the glow as a telegraph)
        public static float StrikeWindup(Archetype a) => a switch
        {
            Archetype.Slam => 0.55f, Archetype.Ranged or Archetype.Support or Archetype.Totem => 0.4f,
            Archetype.Kamikaze => 0.7f, _ => 0.32f,
        };
        /// <summary>
        /// Parallels StrikeWindup with the interval between strikes per shape. Slam forms strike
        /// most slowly, at 1.7.
        /// </summary>
        public static float StrikeRate(Archetype a) => a switch
        {
            Archetype.Slam => 1.7f, Archetype.Ranged or Archetype.Support or Archetype.Totem => 1.25f, _ => 1.1f,
        };

        /// <summary>
        /// A thrall's damage factor. A greater (tier 1) thrall with a 1.02 Soulbook and default
        /// ThrallMul 0.6 gets 1.25 × 1.02 × 0.6 = 0.765.
        /// </summary>
        private float TierMul(int tier) => (tier >= 2 ? 1.5f : (tier == 1 ? 1.25f : 1f)) * BookMul * ThrallMul;

        // A thrall's strike = one beat of its own brain, played as YOUR power: its shape sets the blueprint.
        public void ThrallStrike(Enemy t, Unit foe)
        {
            // Every hit below goes through p.HitEnemy, so thrall damage is dealt as the player.
            if (!p || !foe || foe.dead) return;
            float k = TierMul(t.soulTier);
            Color c = t.SoulTint;
            Vector3 dirv = foe.Pos - t.Pos; dirv.y = 0f;
            // A foe standing almost exactly on the thrall gives no usable direction, so the
            // thrall's facing is used instead.
            if (dirv.sqrMagnitude < 0.01f) dirv = t.transform.forward;
            switch (t.Arch)
            {
                case Archetype.Slam:
                {
                    // The slam lands between thrall and foe, at most radius + 0.8m out, so a far
                    // foe is not reached.
                    Vector3 at = t.Pos + dirv.normalized * Mathf.Min(dirv.magnitude, t.radius + 0.8f);
                    float r = 1.6f + t.radius * 0.7f;
                    Fx.Ring(at, c, 0.4f, 22, 6f, false, 0.12f);
                    Fx.Dust(at, 10, 3f, Game.CurrentMapDust);
                    ImpactFlash.Spawn(at + Vector3.up * 0.3f, c, 1f + t.radius * 0.4f, 0.12f);
                    // The long argument list differs from the player's own hits in its trailing
                    // false. Keep it aligned with HitEnemy's signature if that changes.
                    Combat.Circle(at, r, Team.Player, u => p.HitEnemy(u, 0.75f * k, u.Pos - at, 4f, Element.Physical, false, 0.03f, 0.25f, 0f, 0f, 0f, 1f, 0f, false));
                    if ((p.Pos - at).sqrMagnitude < 12f * 12f) PixelCamera.Shake(0.06f);
                    Sfx.Play("thud", 0.35f, 0.08f);
                    break;
                }
                case Archetype.Ranged:
                case Archetype.Support:
                case Archetype.Totem:
                    p.StartCoroutine(SoulBolt(t.Pos + Vector3.up * t.height * 0.7f, foe, c, 0.45f * k));
                    // Support thralls also heal the player 1.5% max HP per strike, but only on
                    // even frames.
                    if (t.Arch == Archetype.Support && Time.frameCount % 2 == 0)
                    {
                        p.Heal(p.maxHp * 0.015f);
                        Fx.Glow(p.Pos + Vector3.up, Teal, 3, 0.4f, 1f, 0.12f, 1.2f);
                    }
                    break;
                case Archetype.Kamikaze:
                {
                    Vector3 at = t.Pos;
                    ImpactFlash.Spawn(at + Vector3.up, c, 2.4f, 0.2f, true);
                    Fx.Ring(at, c, 0.5f, 30, 9f, true, 0.16f);
                    Fx.Burst(at + Vector3.up, c, 24, 9f, 0.14f, 0.5f, 0.6f);
                    Combat.Circle(at, 3.6f, Team.Player, u => p.HitEnemy(u, 2.2f * k, u.Pos - at, 8f, Element.Fire, false, 0.06f, 0.3f));
                    PixelCamera.Shake(0.2f);
                    Sfx.Play("boom", 0.6f, 0.08f);
                    // The kamikaze thrall is dismissed after its blast, so it strikes once per
                    // raise.
                    t.SoulDismiss(false); // the thrall is spent on the blast
                    break;
                }
                default: // melee juggernaut: a fast telegraphed blade cut at its face
                {
                    Vector3 hi = foe.Pos + Vector3.up * foe.height * 0.55f;
                    SlashFx.Spawn(foe.Pos - dirv.normalized * 0.5f, dirv, 1.3f + t.radius * 0.4f, 110f, c, Random.value < 0.5f ? 1f : -1f, 0.12f, foe.height * 0.55f, 20f);
                    // The melee thrall hits only its chosen foe, with no area check, even though
                    // the slash effect is wide.
                    p.HitEnemy(foe, 0.55f * k, dirv, 1.5f, Element.Physical, false, 0.02f, 0f, 0f, 0f, 0f, 1f, 0f, false);
                    Fx.Glow(hi, c, 3, 0.25f, 0.6f, 0.08f, 0.4f);
                    Sfx.Play("slice", 0.3f, 0.2f);
                    break;
                }
            }
        }
        private IEnumerator SoulBolt(Vector3 from, Unit foe, Color c, float coef)
        {
            // The bolt is visual for about 0.16s and tracks the foe's current position each frame.
            // It stops early if the foe is destroyed.
            for (float t = 0f; t < 1f && foe; t += Time.deltaTime / 0.16f)
            {
                Vector3 to = foe.Pos + Vector3.up * foe.height * 0.6f;
                Fx.Glow(Vector3.Lerp(from, to, t), c, 1, 0.05f, 0.1f, 0.14f, 0.25f);
                yield return null;
            }
            // Damage lands only if the foe is still alive when the bolt arrives.
            if (!foe || foe.dead) yield break;
            ImpactFlash.Spawn(foe.Pos + Vector3.up * foe.height * 0.6f, c, 0.6f, 0.08f);
            p.HitEnemy(foe, coef, foe.Pos - from, 1f, Element.Arcane, false, 0f, 0f, 0f, 0f, 0f, 1f, 0f, false);
        }

        /// <summary>
        /// Called when a soul-spawned enemy goes away. For the vessel it clears the reference and
        /// restores the body without EndShift's burst.
        /// </summary>
        public void SoulGone(Enemy e)
        {
            thralls.Remove(e);
            if (e == vessel) { vessel = null; RestoreBody(); }
        }

        // E - Shift: wear the strongest soul
        private void Shift()
        {
            // Strongest returning −1 means no souls. CanStart should prevent this, but the guard
            // keeps Shift from indexing an empty list.
            int k = Strongest();
            if (k < 0) return;
            shiftSoul = souls[k];
            souls.RemoveAt(k);
            // One extra second per tier: by default 7s normal, 8s greater, 9s exalted, plus 3s
            // with Graveward Shroud.
            shiftMax = shiftT = ShiftTime + shiftSoul.tier * 1f;
            vesselAtkT = vesselLungeT = 0f;
            // The vessel's lifetime is one second longer than the shift, so Tick's timer (or
            // EndShift) ends the form before the vessel expires on its own.
            vessel = Enemy.SpawnSoul(shiftSoul.kind, p.Pos, p.level, shiftSoul.tier, SoulMode.Vessel, this, shiftMax + 1f);
            vessel.transform.rotation = p.transform.rotation;
            // the body: your own form hides while you wear the host, and the basic attack takes on the host's timing
            worn = true;
            if (p.visual) p.visual.gameObject.SetActive(false);
            var atk = a[0];
            Archetype arch = vessel.Arch;
            // The basic attack takes the form's timing: Kamikaze 0.3s, Slam 0.38s, ranged shapes
            // 0.2s, other shapes 0.14s windup. Recovery is 0.42s for Slam and 0.24s otherwise.
            atk.windup = arch == Archetype.Kamikaze ? 0.3f :
                (arch == Archetype.Slam ? 0.38f : (arch is Archetype.Ranged or Archetype.Support or Archetype.Totem ? 0.2f : 0.14f));
            a[0].recover = arch == Archetype.Slam ? 0.42f : 0.24f;
            // RecalcStats picks up the reduced damage taken and form speed that now read a
            // non-null vessel.
            p.RecalcStats();
            Color c = Enemy.SoulColor(shiftSoul.tier);
            ImpactFlash.Spawn(p.Pos + Vector3.up, c, 2.4f, 0.22f, true);
            Fx.Ring(p.Pos, c, 0.5f, 30, 8f, true, 0.16f);
            Fx.Glow(p.Pos + Vector3.up, c, 26, 0.9f, 2.2f, 0.12f, 1.2f);
            SoulVortex.Spawn(p.Pos, 3.2f, c, 0.45f, true, p.transform);
            SoulPillar.Spawn(p.Pos, 6f, 0.9f, c, 0.6f);
            SoulSigil.Spawn(p.Pos, 2.6f, c, 0.9f, true, 2f);
            SoulTrial.Shifted(shiftSoul.kind);
            PixelCamera.Shake(0.25f);
            Juice.Hitstop(0.06f);
            Sfx.Play("roar", 0.7f, 0.08f);
            Sfx.Play("soulwail", 0.8f, 0.08f);
            Hud.Callout(p.Pos + Vector3.up * 3.2f, Enemy.Def(shiftSoul.kind).name.ToUpperInvariant() + "!", c, 1.7f);
            Hud.Tip("soul_shift", "SOULSHIFT", "You ARE the monster: your attack is its blow and you take 35% less damage. Press " + Keybinds.SlotLabel(4) + " again to burst out early.", "b48cff");
        }
        private void EndShift(bool burst)
        {
            // This guard makes repeated calls harmless. vessel is cleared before SoulDismiss, so
            // any re-entry returns here too.
            if (!vessel) return;
            var v = vessel;
            vessel = null;
            Color c = Enemy.SoulColor(shiftSoul.tier);
            if (burst)
            {
                SoulFx.Burst(p.Pos, c, 3f);
                SoulVortex.Spawn(p.Pos, 3.6f, c, 0.4f);
                // The burst uses the same FormMul × BookMul scaling as FormStrike, but without the
                // tier bonus.
                Combat.Circle(p.Pos, 3.6f, Team.Player, u => p.HitEnemy(u, 1.2f * FormMul * BookMul, u.Pos - p.Pos, 7f, Element.Arcane, false, 0.05f, 0.3f));
                Sfx.Play("boom", 0.45f, 0.08f);
            }
            v.SoulDismiss(true);
            RestoreBody();
        }
        private void RestoreBody()
        {
            // Safe to call when nothing was worn: it resets the attack timings, shows the model
            // again if hidden, and recalculates stats.
            worn = false;
            a[0].windup = defWindup0; a[0].recover = defRecover0;
            if (p && p.visual && !p.visual.gameObject.activeSelf) p.visual.gameObject.SetActive(true);
            if (p) p.RecalcStats();
        }

        // vessel speed roughly tracks the matching monster archetype
        private static float FormSpeed(Archetype a) => a switch
        {
            Archetype.Lunge or Archetype.Flee or Archetype.Hop => 1.15f,
            Archetype.Slam => 0.92f,
            _ => 1f,
        };

        // the monster's own strike (same shape as its brain)
        private void FormStrike()
        {
            if (!vessel) return;
            // Tier adds 15% (greater) or 30% (exalted) on top of FormMul × BookMul. An exalted
            // form with a 1.02 book and default FormMul gives 1.3 × 1.02 = 1.326.
            float k = FormMul * BookMul * (shiftSoul.tier >= 2 ? 1.3f : (shiftSoul.tier == 1 ? 1.15f : 1f));
            Color c = Enemy.SoulColor(shiftSoul.tier);
            Vector3 dir = Aim;
            // The vessel radius is clamped to 0.6–2.2 before it scales reach, so tiny and huge
            // forms stay within bounds.
            float body = Mathf.Clamp(vessel.radius, 0.6f, 2.2f);
            // Plays strike pose 3 for 0.35s by default. The melee branch below overrides this with
            // its lunge pose.
            vessel.VesselPose(3, 0f);
            vesselAtkT = 0.35f;
            vesselLungeT = 0f;
            switch (vessel.Arch)
            {
                case Archetype.Slam:
                case Archetype.Totem:
                {
                    // Slam and Totem forms share the ground pound, centred just past the body's
                    // edge in the aim direction.
                    Vector3 at = p.Pos + dir * (body + 0.6f);
                    float r = 2.6f + body * 0.6f;
                    Fx.Ring(at, c, 0.5f, 30, 9f, false, 0.14f);
                    Fx.Dust(at, 18, 4.5f, Game.CurrentMapDust);
                    ImpactFlash.Spawn(at + Vector3.up * 0.4f, c, 1.8f, 0.16f, true);
                    Combat.Circle(at, r, Team.Player, u => p.HitEnemy(u, 1.45f * k, u.Pos - at, 6f, Element.Physical, false, 0.07f, 0.45f));
                    PixelCamera.Shake(0.28f);
                    Sfx.Play("thud", 0.8f, 0.08f);
                    break;
                }
                case Archetype.Ranged:
                case Archetype.Support:
                    for (int i = -1; i <= 1; i++)
                    {
                        // Three bolts fan out at −10°, 0° and +10° around the aim.
                        Vector3 v = Quaternion.Euler(0, i * 10f, 0) * dir;
                        p.Bolt(v, 26f, 13f, c, 0.22f, 1, (u, pr) => p.HitEnemy(u, 0.6f * k, pr.vel, 2f, Element.Arcane, false), Element.Arcane);
                    }
                    Sfx.Play("shoot", 0.6f, 0.08f);
                    if (vessel.Arch == Archetype.Support) p.Heal(p.maxHp * 0.02f);
                    break;
                case Archetype.Kamikaze:
                {
                    Vector3 at = p.Pos;
                    ImpactFlash.Spawn(at + Vector3.up, c, 3f, 0.24f, true);
                    Fx.Ring(at, c, 0.6f, 36, 11f, true, 0.16f);
                    Fx.Burst(at + Vector3.up, c, 30, 10f, 0.14f, 0.5f, 0.6f);
                    Combat.Circle(at, 4.8f, Team.Player, u => p.HitEnemy(u, 3.4f * k, u.Pos - at, 10f, Element.Fire, false, 0.08f, 0.5f));
                    PixelCamera.Shake(0.4f);
                    Sfx.Play("boom", 0.9f, 0.08f);
                    // The blast spends the form: the shift ends with no second burst on top of the
                    // explosion.
                    EndShift(false);
                    break;
                }
                case Archetype.Burrow:
                {
                    // Burrow moves the player straight to the nearest walkable spot near
                    // AimPoint(7f), with dust at both ends, then hits around the landing point.
                    Vector3 at = World.NearestWalkable(AimPoint(7f), 60);
                    Fx.Dust(p.Pos, 14, 3f, Game.CurrentMapDust);
                    p.transform.position = World.BodyLanding24(at, p.Pos, p.radius);
                    Fx.Dust(p.Pos, 20, 5f, Game.CurrentMapDust);
                    ImpactFlash.Spawn(p.Pos + Vector3.up * 0.4f, c, 1.6f, 0.14f, true);
                    Combat.Circle(p.Pos, 2.8f, Team.Player, u => p.HitEnemy(u, 1.3f * k, u.Pos - p.Pos, 7f, Element.Physical, false, 0.05f, 0.5f));
                    PixelCamera.Shake(0.2f);
                    Sfx.Play("thud", 0.6f, 0.08f);
                    break;
                }
                default: // melee: lunge + scythe-sweep with the monster's charge
                {
                    // The lunge is 3.6m plus the form's body size. Pose 5 with vesselLungeT 0.2
                    // lets Tick switch to the strike pose once the lunge is done.
                    p.Lunge(dir, 3.6f + body, 0.16f);
                    p.invuln = Mathf.Max(p.invuln, 0.18f);
                    vessel.VesselPose(5, 0f);
                    vesselLungeT = 0.2f;
                    vesselAtkT = 0f;
                    Vector3 at = p.Pos + dir * (body + 1.2f);
                    SlashFx.Spawn(at, dir, 2.4f + body * 0.4f, 120f, c, 1f, 0.14f, 0.9f, 18f);
                    SlashFx.Spawn(at, dir, 2.2f + body * 0.4f, 120f, Pale, -1f, 0.14f, 1f, -18f);
                    Combat.Cone(p.Pos, dir, 3.6f + body, 120f, Team.Player, u => p.HitEnemy(u, 1.05f * k, dir, 3f, Element.Physical, false, 0.05f, 0f, 0f, 0f, 0f, 3f, 0.3f));
                    Sfx.Play("slice", 0.7f, 0.08f);
                    Sfx.Play("slash", 0.5f, 0.08f);
                    break;
                }
            }
        }

        // R - Requiem: a stampede of the Soulbook; two runners stay behind to serve as thralls
        private IEnumerator Requiem()
        {
            var pool = new List<EnemyKind>();
            foreach (int k in book) pool.Add((EnemyKind)k);
            // Fewer than six reaped kinds are topped up with kinds of live enemies, stopping at
            // eight distinct kinds. An empty pool falls back to a single Wolf kind.
            if (pool.Count < 6) foreach (var e in Enemy.Active) if (e && !e.dead && !e.isProp && !pool.Contains(e.kind) && pool.Count < 8) pool.Add(e.kind);
            if (pool.Count == 0) pool.Add(EnemyKind.Wolf);
            Vector3 dir = Aim;
            // right is the aim direction turned 90° on the ground plane, the axis along which
            // runners are spread.
            Vector3 right = new Vector3(dir.z, 0, -dir.x);
            Vector3 origin = p.Pos - dir * 3.5f;
            ImpactFlash.Spawn(p.Pos + Vector3.up * 1.4f, Pale, 3f, 0.3f, true);
            Fx.Ring(p.Pos, Teal, 0.6f, 40, 10f, true, 0.16f);
            SoulSigil.Spawn(p.Pos, 6.5f, Teal, 1.8f, true, 2f);
            SoulPillar.Spawn(p.Pos, 9f, 1.2f, Pale, 0.9f);
            SoulVortex.Spawn(p.Pos, 5f, Pale, 0.8f);
            SoulTrial.Done("requiem");
            Sfx.Play("roar", 0.8f, 0.08f);
            Sfx.Play("soulwail", 1f, 0.08f);
            PixelCamera.Shake(0.3f);
            // Always six to ten runners, picked at random from the pool with repeats allowed.
            int n = Mathf.Clamp(pool.Count, 6, 10);
            var runners = new List<Enemy>();
            for (int i = 0; i < n; i++)
            {
                var kind = pool[Random.Range(0, pool.Count)];
                // Runners alternate sides and move outward every pair: i=0 at +0.4m, 1 at −0.4m, 2
                // at +1.5m, 3 at −1.5m, 4 at +2.6m.
                float off = (i % 2 == 0 ? 1f : -1f) * (0.4f + (i / 2) * 1.1f);
                Vector3 at = origin + right * off - dir * (Random.value * 1.5f);
                // The last runner is always exalted (tier 2). Otherwise indices 0, 4 and 8 are
                // greater (tier 1) and the rest tier 0.
                var e = Enemy.SpawnSoul(kind, at, p.level, i == n - 1 ? 2 : (i % 4 == 0 ? 1 : 0), SoulMode.Runner, this, 1.5f);
                e.Run(dir, 17f + Random.value * 3f);
                runners.Add(e);
                // Spawns are 0.06s apart, so ten runners take about 0.6s to all appear.
                yield return new WaitForSeconds(0.06f);
            }
            // The last runner has lived about 1.16s by this point, under its 1.5s lifetime.
            // Destroyed runners are skipped below.
            yield return new WaitForSeconds(1.1f);
            {
                // the last two runners stay to serve
                int stay = 0;
                // Walking backwards picks the newest live runners. Each one is dismissed and
                // replaced at its spot by a thrall of the same kind and tier.
                for (int i = runners.Count - 1; i >= 0 && stay < 2; i--)
                {
                    var e = runners[i];
                    if (!e) continue;
                    EnemyKind kind = e.kind;
                    int tier = e.soulTier;
                    Vector3 at = e.Pos;
                    e.SoulDismiss(true);
                    if (thralls.Count >= MaxThralls && thralls[0]) thralls[0].SoulDismiss(true);
                    thralls.RemoveAll(t => !t);
                    // These thralls live 6s plus 2s per tier, shorter than raised ones, and still
                    // respect the MaxThralls eviction above.
                    Enemy t = Enemy.SpawnSoul(kind, at, p.level, tier, SoulMode.Thrall, this, 6f + tier * 2f);
                    thralls.Add(t);
                    stay++;
                }
                ArrangeEscort();
            }
        }

        public void RunnerHit(Enemy runner, Unit u, Vector3 dir)
        {
            // Runner damage scales by tier: 1.2× greater and 1.4× exalted, times RequiemMul and
            // the Soulbook.
            float k = RequiemMul * BookMul * (runner.soulTier >= 2 ? 1.4f : (runner.soulTier == 1 ? 1.2f : 1f));
            // The hit direction mixes the runner's charge direction with 40% of a push away from
            // the runner.
            p.HitEnemy(u, 1.1f * k, dir + (u.Pos - runner.Pos).normalized * 0.4f, 7f, Element.Arcane, false, 0.03f, 0.2f, 0f, 0f, 0f, 1f);
        }

        public override void Riposte(Unit attacker, Hit h)
        {
            // The feedback and trial credit happen even if the attacker is already gone. The soul
            // and the counter-slash need a live attacker.
            p.CounterFeedback(Teal, "SOUL STOLEN!");
            SoulTrial.Done("ward");
            if (!attacker || attacker.dead) return;
            SoulFx.Burst(attacker.Pos, Teal, 1.2f);
            SoulPillar.Spawn(attacker.Pos, 4f, 0.4f + attacker.radius * 0.3f, Teal, 0.5f);
            // Only real enemies give a soul here. Soul copies that strike the ward are hit but
            // yield nothing.
            if (attacker is Enemy e && e.soulMode == SoulMode.None) AddSoul(e.kind, e.rare ? 2 : (e.elite ? 1 : 0), e.Pos + Vector3.up * e.height * 0.6f);
            Vector3 away = attacker.Pos - p.Pos; away.y = 0f;
            SlashFx.Spawn(attacker.Pos - away.normalized * 0.6f, away, 2f, 160f, Teal, 1f, 0.18f, attacker.height * 0.6f, 30f);
            SlashFx.Spawn(attacker.Pos - away.normalized * 0.6f, away, 2f, 160f, Pale, -1f, 0.18f, attacker.height * 0.6f, -30f);
            p.HitEnemy(attacker, 1.6f, away, 4f, Element.Arcane, true, 0.08f, 0.8f); // the soul tears out - stolen, not reaped
        }
        public override void CounterStart()
        {
            // Ending a lunge coil first keeps the form from being stuck mid-lunge when the ward
            // stance starts.
            VesselRelease();
            p.SetGlow(Teal * 0.6f);
            Fx.Ring(p.Pos, Teal, 0.6f, 16, 2f, false, 0.1f);
        }
        public override void HitFx(Unit u, Vector3 at, Vector3 dir, bool crit, float power)
        {
            // Hit sparks use the worn soul's tier colour while shifted and Teal otherwise. Crits
            // add a ring and a flash.
            Color c = vessel ? Enemy.SoulColor(shiftSoul.tier) : Teal;
            Fx.Glow(at, c, crit ? 5 : 2, 0.2f + power * 0.2f, 1f + power, 0.07f + power * 0.04f, 0.5f);
            if (crit) { Fx.Ring(u.Pos, c, 0.3f, 12, 4f, false, 0.08f); ImpactFlash.Spawn(at, Pale, 0.8f + power * 0.6f, 0.08f); }
        }
        public override void OnDamaged(float amount)
        {
            // Only the vessel flashes, because the player model is hidden while shifted.
            if (vessel && amount > 0f) vessel.Flash(0.08f);
        }
        // ---- save: the Soulbook is account progress; thralls and worn souls are in-run ----
        public static int[] SaveBook(Player p)
        {
            // Returns null when the player is missing, another class is active, or nothing has
            // been reaped.
            var k = (p ? p.kit as SoulreaperKit : null);
            if (k == null || k.book.Count == 0) return null;
            // Sorting gives a stable order, since HashSet iteration order is not defined.
            var l = new List<int>(k.book); l.Sort();
            return l.ToArray();
        }
        public static void LoadBook(Player p, int[] sb)
        {
            var k = (p ? p.kit as SoulreaperKit : null);
            if (k == null) return;
            // The book is cleared before the null check, so loading null leaves an empty Soulbook.
            // Values that are not defined EnemyKind members are dropped.
            k.book.Clear();
            if (sb == null) return;
            foreach (int v in sb) if (System.Enum.IsDefined(typeof(EnemyKind), v)) k.book.Add(v);
        }
    }
}
