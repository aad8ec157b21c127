/*
 * Runs the player's style meter and combo, perfect-dodge rewards, afterimages, early-area sustain
 * limits, spawning and class setup, and the gear-driven look. AddStyle raises style and the combo
 * on each scoring hit, and TickStyle drains style and ends the combo once comboT runs out. Any
 * gear change goes through inv.onChanged, which recalculates stats and compares EquipSignature
 * with lookSig. RebuildVisual runs only when they differ, and it rebuilds the rig from BuildLook.
 * RebuildVisual also stores lookSig and builtItemAura17, which the onChanged handler and
 * TickItemAura17 compare against later. Create must call SetClass before it fills hp, because
 * SetClass sets the class and recalculates stats.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Player : Unit {
        /// <summary>
        /// Adds style for a hit, keeps the combo timer alive and fires the milestone and rank cues.
        /// Style is capped at MaxEnergy, the same cap as energy. Each call counts exactly one combo
        /// hit, so every milestone is reached on its own call and none is skipped.
        /// </summary>
        void AddStyle(float amt, float dmg = 0f) {
            // switching skills between hits is worth extra; three switches in a row is a WEAVE
            if (lastCastSlot != lastStyleSlot) {
                // A cast from a different slot than the last scored one earns +3 style. For
                // example, casting slot 2 after slot 1 turns an amt of 5 into 8.
                amt += 3f;
                lastStyleSlot = lastCastSlot;
                // The weave counter rises only when the slot changes to a nonzero slot, and it
                // drops back to 0 as soon as it reaches 3.
                if (lastCastSlot != 0 && ++weave >= 3) { weave = 0; ComboTag("WEAVE", Art.Hex("b48cff"), 6f); }
            }
            style = Mathf.Min(MaxEnergy, style + amt);
            comboHits++; comboT = ComboWindow; comboDmg += dmg;
            // With BattleTrance, every FlaskKillsPerCharge-th combo hit also gives 8 energy,
            // capped at MaxEnergy.
            if (Talents.Has(this, TalentId.BattleTrance) && comboHits % FlaskKillsPerCharge == 0) {
                energy = Mathf.Min(MaxEnergy, energy + 8f);
                Fx.Glow(Pos + Vector3.up, Art.Hex("ffd34a"), 6, 0.4f, 1f, 0.12f);
            }
            // combo milestones: 25, 50, then every 50
            if (comboHits >= nextMilestone) {
                ComboTag("COMBO " + nextMilestone + "!", Art.Hex("ffd34a"), 4f);
                AddEnergy(10f);
                Heal(maxHp * 0.03f, false);
                Fx.Glow(Pos + Vector3.up, Art.Hex("ffd34a"), 12, 0.6f, 1.5f, 0.12f);
                if (Talents.Has(this, TalentId.ComboEngine))
                    foreach (var ab in abilities) if (ab != null) ab.cdLeft = Mathf.Max(0f, ab.cdLeft - 2f);
                // Milestones run 25, 50, 100, 150 and so on. Any value below 25 jumps to 25, any
                // value below 50 jumps to 50, and from then on each step adds 50.
                nextMilestone = nextMilestone < 25 ? 25 : nextMilestone < 50 ? 50 : nextMilestone + 50;
            }
            int r = StyleRank;
            // The cue plays only when the rank goes up. TickStyle lowers lastRank as style decays,
            // so climbing back to a rank plays its cue again.
            if (r > lastRank) {
                rankPop = 1f;
                Color rc = Hud.RankColor(r);
                Hud.Float(Pos + Vector3.up * 3f, RankNames[r] + (r == 5 ? "  STYLISH!" : ""), rc, 0.9f);
                if (r >= 4) { Fx.Glow(Pos + Vector3.up, rc, 14, 0.8f, 1.5f, 0.12f); Sfx.Play("levelup", 0.25f); }
            }
            lastRank = r;
        }

        /// <summary>
        /// Drains style every frame. While comboT is running, style drops 1.5 per second; once the
        /// window ends it drops 12 per second and the combo is closed. For example, Stylebound and
        /// Showstopper together give a decay factor of 0.5 × 0.6 = 0.3, so style drops 0.45 per
        /// second inside the window.
        /// </summary>
        void TickStyle(float dt) {
            if (rankPop > 0f) rankPop -= dt * 3f;
            float decay = (Has(Power.Stylebound) ? 0.5f : 1f) * (Talents.Has(this, TalentId.Showstopper) ? 0.6f : 1f);
            if (comboT > 0f) { comboT -= dt; style = Mathf.Max(0f, style - dt * 1.5f * decay); }
            else { style = Mathf.Max(0f, style - dt * 12f * decay); if (comboHits > 0) EndCombo(); }
            lastRank = Mathf.Min(lastRank, StyleRank);
            int r = StyleRank;
            // top ranks leave rank-coloured afterimages while moving
            if (r >= 4 && visual) {
                styleGhostT -= dt;
                Color rc = Hud.RankColor(r);
                // Afterimages need a squared speed above 9, which means moving faster than 3 units
                // per second. At rank 5 they spawn every 0.09 s, and at rank 4 every 0.15 s.
                if (styleGhostT <= 0f && vel.sqrMagnitude > 9f) { styleGhostT = r == 5 ? 0.09f : 0.15f; Afterimage.Spawn(visual, rc, 0.22f); }
                if (r == 5 && Random.value < 0.3f)
                    Fx.Glow(Pos + Vector3.up * Random.Range(0.5f, 1.8f) + Random.insideUnitSphere * 0.3f, rc, 1, 0.05f, 0.8f, 0.07f, 0.5f);
            }
        }

        /// <summary>
        /// Stays true for ComboWindow seconds after a perfect dodge, because PerfectDodge sets
        /// perfectT to that value.
        /// </summary>
        public bool Empowered => perfectT > 0f;
        /// <summary>
        /// Rewards a well-timed dodge with a callout, slow motion, energy, a free follow-up slide
        /// and the class counter from kit.OnPerfectDodge. The Perfectionist talent also resets the
        /// cooldown in slot 2 and adds 25 energy before the flat AddEnergy(20).
        /// </summary>
        void PerfectDodge(Unit from) {
            ComboTag("PERFECT DODGE", Art.Hex("e8f4ff"), 8f);
            perfectUsed = true;
            perfectT = ComboWindow;
            if (World.Map == MapId.Elysium) ElyOnPerfectDodge(from);
            if (Talents.Has(this, TalentId.Perfectionist)) { dashExtra = Mathf.Max(dashExtra, 1); abilities[2].cdLeft = 0f; energy = Mathf.Min(MaxEnergy, energy + 25f); }
            Juice.SlowMo(0.45f, 0.3f);
            AddEnergy(20f);
            dashExtra = 1; // a perfect dodge guarantees the follow-up slide
            Color pc = kit.TrailColor;
            Hud.Float(Pos + Vector3.up * 2.6f, "PERFECT DODGE", Color.white, 1.1f);
            ImpactFlash.Spawn(Pos + Vector3.up, pc, 2f, 0.2f);
            Fx.Ring(Pos, pc, 0.5f, 24, 6f);
            Fx.Glow(Pos + Vector3.up, pc, 16, 0.8f, 1.5f, 0.12f);
            if (visual)
                for (int i = 0; i < 3; i++) Afterimage.Spawn(visual, pc, 0.5f + i * 0.1f);
            Sfx.Play("parry", 0.8f);
            kit.OnPerfectDodge(from); // class-specific counter
            if (Has(Power.Perfectionist)) {
                Fx.Ring(Pos, Color.white, 1f, 30, 9f, true);
                // With the Perfectionist power, a burst hits every unit in a 4-unit circle around
                // the player, pushing each one away from the player's position.
                Combat.Circle(Pos, 4f, Team.Player, u => HitEnemy(u, 1.2f, u.Pos - Pos, 9f, Element.Arcane, false, 0.04f, 0.6f, 0f, 0f, 0f, 3f, 0f, true));
            }
        }

        // afterimages while dashing, lunging or simply moving very fast
        void TickGhosts(float dt) {
            // Speed is the distance moved since the previous call divided by the dt stored on that
            // call. The first call returns 0 because there is no earlier sample yet, and the
            // 0.0001 floor prevents division by zero.
            ghostT -= dt;
            float speed = ghostSampleReady ? (Pos - lastGhostPos).magnitude / Mathf.Max(0.0001f, lastGhostDt) : 0f;
            lastGhostPos = Pos; lastGhostDt = dt; ghostSampleReady = true;
            // Dashing, lunging or moving faster than 14 units per second spawns an afterimage
            // every 0.035 s.
            if ((state == State.Dashing || lungeT > 0f || speed > 14f) && ghostT <= 0f && visual) {
                ghostT = 0.035f;
                Afterimage.Spawn(visual, kit.TrailColor, 0.26f);
            }
        }

        /// <summary>
        /// Sorts a unit the player is fighting. Enemies marked as initial combat sources go into
        /// initialOpponents with a fresh timestamp; the list holds at most 16 and drops the oldest
        /// entry to add a new one. A boss or any non-illusion enemy instead grants a 5-second
        /// exemption window. Null units and props are ignored.
        /// </summary>
        void ObserveRecoveryCombat(Unit other) {
            if (!other || other.isProp) return;
            var e = other as Enemy;
            if (e && e.InitialCombatSource) {
                if (e.dead) return;
                for (int i = 0; i < initialOpponents.Count; i++)
                    if (initialOpponents[i].enemy == e) { initialOpponents[i] = new InitialOpponent { enemy = e, at = Time.time }; return; }
                if (initialOpponents.Count >= 16) initialOpponents.RemoveAt(0);
                initialOpponents.Add(new InitialOpponent { enemy = e, at = Time.time });
                return;
            }
            if (other is Boss || (e && !e.illusion)) exemptRecoveryUntil = Time.time + 5f;
        }

        /// <summary>
        /// Reading this property also prunes the list. It removes entries whose enemy is gone, no
        /// longer counts as an initial opponent, or was last seen more than 5 s ago. It walks
        /// backwards so that RemoveAt never skips an entry.
        /// </summary>
        float InitialCombatSustainMultiplier {
            get {
                bool engaged = false;
                for (int i = initialOpponents.Count - 1; i >= 0; i--) {
                    var o = initialOpponents[i];
                    if (!o.enemy || !o.enemy.InitialCombatOpponent || Time.time - o.at > 5f) initialOpponents.RemoveAt(i);
                    else engaged = true;
                }
                // The engaged flag counts only on LumenVale. The other two flags are the active
                // exemption window and being out of combat for more than 5 s.
                return EarlyJourneyBalance01.SustainMultiplier(World.Map == MapId.LumenVale && engaged, Time.time < exemptRecoveryUntil, Time.time - lastCombatTime > 5f);
            }
        }

        /// <summary>
        /// Counts combo hits that earn rewards, which are hits on non-illusion enemies or bosses.
        /// The initial counter follows the enemy's InitialRewardSource flag. When the unit is not
        /// an Enemy, the initial counter instead depends on whether the map is LumenVale.
        /// </summary>
        void RecordComboReward(Unit other) {
            if (!other || other.isProp) return;
            var e = other as Enemy;
            if ((e && !e.illusion) || other is Boss) {
                rewardedComboHits++;
                if (e ? e.InitialRewardSource : World.Map == MapId.LumenVale) initialRewardedComboHits++;
            }
        }

        void HealLifeOnHit() {
            // Life-on-hit can trigger at most once every 0.3 s, and it is scaled by the sustain
            // multiplier.
            if (LifeOnHit > 0f && Time.time >= lifeOnHitReady) {
                lifeOnHitReady = Time.time + 0.3f;
                Heal(LifeOnHit * InitialCombatSustainMultiplier, false);
            }
        }

        void TickRecovery(float dt) {
            bool outOfCombat = Time.time - lastCombatTime > 5f;
            // The regen rate multiplies several factors. For example, with Regen 2, out of combat,
            // inside a safe zone and a multiplier of 1, the rate is 2 × 4 × 3 = 24 hp per second.
            float rate = Regen * (outOfCombat ? 4f : 1f) * (World.InSafeZone(Pos) ? 3f : 1f) * InitialCombatSustainMultiplier;
            if (hp < maxHp) hp = Mathf.Min(maxHp, hp + rate * dt);
            // Safe zones add 2 energy per second up to MaxEnergy. The outer Max means energy that
            // is already above the cap is never pulled down.
            if (World.InSafeZone(Pos)) energy = Mathf.Max(energy, Mathf.Min(MaxEnergy, energy + dt * 2f));
            // Shield decays by 3% of max hp every second.
            if (shield > 0f) shield = Mathf.Max(0f, shield - maxHp * 0.03f * dt);
        }

        public float PickupBonus => 0f;

        /// <summary>Spawn the player at a position as the given class.</summary>
        public static Player Create(Vector3 pos, PlayerClass c) {
            var p = new GameObject("Player") { transform = { position = pos } }.AddComponent<Player>();
            p.SetClass(c);
            p.hp = p.maxHp;         // SetClass already recalced the real max hp
            // A new player starts with 30 energy.
            p.energy = 30f;
            return p;
        }

        void Awake() {
            // A ghost is a second Player for the PvP match — it must NOT steal the static.
            if (!spawningGhost) I = this;
            // Sets the player's base identity and body size, wires up the inventory callbacks and
            // builds the trail material the first time it is needed.
            team = Team.Player;
            displayName = "Hero";
            radius = 0.42f; height = 1.9f;
            // ANY change to gear (pickup, sell, salvage, socket, upgrade) recalcs stats and
            // rebuilds the visual when the equipped look changed.
            inv.onChanged = () => {
                RecalcStats();
                int s = EquipSignature();
                // Stats are recalculated on every change, but the visual is rebuilt only when the
                // equip signature actually differs.
                if (s != lookSig) { lookSig = s; RebuildVisual(); }
            };
            inv.onEquip = OnEquipItem;
            // NEON TRAIL MATERIAL — additive so it GLOWS, soft-cut so it never clutters
            if (!trailMat) {
                // Silk ribbon when FxArt loads.
                // Fallback is an additive white line.
                if (FxArt.Ready) trailMat = FxArt.Mat(FxArt.Trail, true, 4f, 0.7f, 1.6f, 1.15f, 0f, 0f, true);
                else {
                    trailMat = new Material(Art.ParticleUnlit);
                    trailMat.SetTexture("_BaseMap", Art.Tex("white"));
                    // Colour channels of 2.4 make the additive line brighter than plain white.
                    trailMat.SetColor("_BaseColor", new Color(2.4f, 2.4f, 2.4f, 1f));
                    Art.MakeTransparent(trailMat, additive: true);
                }
            }
        }

        /// <summary>
        /// Swaps the class kit and resets combat state such as the attack buffer, the current cast
        /// and any PvP charge. It then adapts the gear and rebuilds stats and the visual exactly
        /// once. Any class without its own case gets the Ranger kit.
        /// </summary>
        public void SetClass(PlayerClass c) {
            cls = c;
            switch (c) {
                case PlayerClass.Warrior: kit = new WarriorKit(); break;
                case PlayerClass.Duelist: kit = new DuelistKit(); break;
                case PlayerClass.Taoist: kit = new TaoistKit(); break;
                case PlayerClass.Soulreaper: kit = new SoulreaperKit(); break;
                case PlayerClass.Awakened: kit = new AwakenedKit(); break;
                default: kit = new RangerKit(); break;
            }
            kit.p = this;
            Stealthed = false;
            kit.Init();
            displayName = kit.Title;
            depthsPvpAttack = default;
            depthsPvpChargeOpen = false;
            state = State.Free;
            bufSlot = -1; bufUntil = 0;
            cur = -1;
            inv.cls = c;
            // SILENT readapt: onChanged is muted while the gear adapts; stats and the
            // visual are rebuilt once below.
            var prev = inv.onChanged;
            // Muting onChanged stops AdaptToClass from triggering a recalculation and rebuild for
            // every item it changes. The previous handler is restored afterwards, even if it was
            // null.
            inv.onChanged = null;
            // AdaptToClass (not bare cls=) so the main hand changes WEAPON TYPE to suit the new class.
            inv.AdaptToClass(c);
            inv.onChanged = prev;
            RecalcStats();
            RebuildVisual();
        }

        // Item → tier, tint and glow for the look (no item: -1, white, black)
        static void Look(Item it, out int tier, out Color tint, out Color glow) {
            if (it == null) { tier = -1; tint = Color.white; glow = Color.black; return; }
            tier = it.tier; tint = it.dye; glow = it.Glow;
        }
        /// <summary>
        /// Builds the look from what the wardrobe shows, which Wardrobe.Dress may take from a
        /// different inventory. The aura fields always come from the real inventory, so a cosmetic
        /// outfit cannot hide or fake a Legendary or Mythic aura. itemAura17 is also taken from the
        /// real inventory.
        /// </summary>
        public GearLook BuildLook() {
            int itemAura = ItemAuraPalette17.Capture(inv);
            var shown = Wardrobe.Dress(this, inv);
            var look = BuildLook(shown);
            if (shown != inv) { var real = BuildLook(inv); look.aura = real.aura; look.aura2 = real.aura2; look.auraCount = real.auraCount; look.auraMythic = real.auraMythic; }
            look.itemAura17 = itemAura;
            return look;
        }
        public static GearLook BuildLook(Inventory inv) {
            var look = GearLook.Empty;
            if (inv == null) return look;
            look.itemAura17 = ItemAuraPalette17.Capture(inv);
            var w = inv.Equipped(Slot.Weapon);
            look.equipmentSpecified = true;
            look.weaponItem = w;
            Look(w, out look.weaponTier, out look.weaponTint, out look.weaponGlow);
            // Weapon rank is 2 for Mythic, 1 for Legendary and 0 for anything else or for no
            // weapon. A ranked weapon with a black glow takes its power colour instead, or the
            // item colour if it has no power.
            look.weaponRank = w == null ? 0 : w.rarity == Rarity.Mythic ? 2 : w.rarity == Rarity.Legendary ? 1 : 0;
            if (look.weaponRank > 0 && look.weaponGlow == Color.black)
                look.weaponGlow = w.power != Power.None ? Loot.Def(w.power).color : w.Color;
            // An empty hand reports tier -1 from Look and is clamped to 0 here. Armour slots keep
            // -1.
            if (look.weaponTier < 0) look.weaponTier = 0;
            look.weaponElement = w != null ? w.ElementOf : Element.Physical;
            // powered gear with no element of its own reads as Arcane
            if (w != null && w.power != Power.None && look.weaponElement == Element.Physical) look.weaponElement = Element.Arcane;
            var o = inv.Equipped(Slot.Offhand);
            look.offhandItem = o;
            Look(o, out look.offTier, out look.offTint, out look.offGlow);
            if (look.offTier < 0) look.offTier = 0;
            // a legendary/mythic offhand SHOWS as one, matching the weapon.
            // Same colour rule as the weapon cue.
            look.offRank = o == null ? 0 : o.rarity == Rarity.Mythic ? 2 : o.rarity == Rarity.Legendary ? 1 : 0;
            if (look.offRank > 0 && look.offGlow == Color.black)
                look.offGlow = o.power != Power.None ? Loot.Def(o.power).color : o.Color;
            // the offhand shows its element too
            look.offElement = o != null ? o.ElementOf : Element.Physical;
            if (o != null && o.power != Power.None && look.offElement == Element.Physical) look.offElement = Element.Arcane;
            Item helm = inv.Equipped(Slot.Helm), chest = inv.Equipped(Slot.Chest), hands = inv.Equipped(Slot.Gloves), feet = inv.Equipped(Slot.Boots);
            look.helmItem = helm; look.chestItem = chest; look.handsItem = hands; look.feetItem = feet;
            Look(helm, out look.helmTier, out look.helmTint, out look.helmGlow);
            Look(chest, out look.chestTier, out look.chestTint, out look.chestGlow);
            Look(hands, out look.handsTier, out look.handsTint, out look.handsGlow);
            Look(feet, out look.feetTier, out look.feetTint, out look.feetGlow);
            // HIGH-RARITY WORN AURA: Legendary/Mythic pieces lend the silhouette their colour;
            // the rarest piece sets the main aura, the next one the second.
            look.aura = Color.black; look.aura2 = Color.black; look.auraCount = 0; look.auraMythic = false;
            var best = Rarity.Common;
            // Only Legendary and Mythic pieces count toward the aura. A piece whose rarity equals
            // or beats the best so far becomes the main aura and pushes the old main colour to
            // aura2. A rarer-than-best piece cannot appear later, so a lower piece can only fill
            // an empty aura2. For example, Legendary then Mythic gives aura = Mythic and aura2 =
            // Legendary, and Mythic then Legendary gives the same result.
            foreach (var kv in inv.equipped) { var it = kv.Value; if (it == null || it.rarity < Rarity.Legendary) continue; look.auraCount++; if (it.rarity == Rarity.Mythic) look.auraMythic = true;
                // colour = the item's power colour if it has one, else its glow/rarity colour
                Color ac = it.power != Power.None ? Loot.Def(it.power).color : it.Glow;
                if (ac == Color.black) ac = it.Color;
                // Among pieces of equal rarity, the last one in inv.equipped's iteration order
                // becomes the main aura.
                if (it.rarity >= best) { if (look.aura != Color.black) look.aura2 = look.aura; best = it.rarity; look.aura = ac; }
                else if (look.aura2 == Color.black) look.aura2 = ac; }
            return look;
        }

        /// <summary>
        /// Polls every 0.25 s of unscaled time, so it keeps running through slow motion. It
        /// rebuilds the visual when the item-aura capture no longer matches the one stored by the
        /// last RebuildVisual. Ghosts and players without a visual are skipped.
        /// </summary>
        void TickItemAura17() {
            if (ghost || !visual || Time.unscaledTime < itemAuraCheck17) return;
            itemAuraCheck17 = Time.unscaledTime + 0.25f;
            if (ItemAuraPalette17.Capture(inv) != builtItemAura17) RebuildVisual();
        }

        // Anything that changes what's on OR in the body rebuilds it: a new piece's tier,
        // shader, colour tint, tier glow, element AND power's sigil. If this missed a field,
        // "equip doesn't refresh" returned the moment two gear sets agreed on the rest.
        int EquipSignature() {
            // The signature combines the wardrobe signature and the item-aura capture with every
            // field below, using a multiply-by-31 hash. int arithmetic wraps on overflow by
            // default.
            int h = 17 + Wardrobe.Signature(this) + ItemAuraPalette17.Capture(inv);
            for (int s = 0; s < 8; s++) {
                var it = inv.Equipped((Slot)s);
                // The hash uses object identity, so swapping in a different item instance changes
                // the signature even when all of its fields match.
                h = h * 31 + (it != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(it) : 0);
                if (it != null) {
                    h = h * 31 + it.tier;
                    h = h * 31 + it.appearanceBase;
                    // Item level and name count only when the item has no appearance base, since
                    // only then can they change how the item looks.
                    if (it.appearanceBase <= 0) { h = h * 31 + it.ilvl; h = h * 31 + (it.name == null ? 0 : it.name.GetHashCode()); }
                    h = h * 31 + (int)it.rarity;
                    h = h * 31 + (int)it.power;
                    h = h * 31 + it.dye.GetHashCode();
                    h = h * 31 + it.Glow.GetHashCode();
                    h = h * 31 + (int)it.ElementOf;
                }
            }
            return h;
        }

        public void RebuildVisual() {
            // Storing the signature and aura capture first makes this build the baseline that the
            // onChanged handler and TickItemAura17 compare against.
            lookSig = EquipSignature();
            builtItemAura17 = ItemAuraPalette17.Capture(inv);
            // Deactivating first hides the old visual at once, because Unity's Destroy only takes
            // effect at the end of the frame.
            if (visual) { visual.gameObject.SetActive(false); Destroy(visual.gameObject); }
            var v = new GameObject("Visual");
            v.transform.SetParent(transform, false);
            v.AddComponent<PixelSnap>().anchor = transform;
            visual = v.transform;
            var style = kit.Style;
            style.weapon = kit.Weapon;
            style.offhand = kit.Offhand;
            rig = HumanoidRig.Build(visual, style, BuildLook());
            SeasonWardrobeArt.Attach(rig, cls, style.scale, SeasonWardrobe.Selection(this),
                                     SeasonWardrobe.Profile(this).dye, false, true);
            aura = rig.GetComponent<AuraFx>();
            // each kit owns its idle rhythm: 0 sway, 1 march, 2 spin, 3 dance, 4 stomp, 5 weightless
            rig.idleStyle = cls == PlayerClass.Ranger ? 0 : cls == PlayerClass.Warrior ? 1 : cls == PlayerClass.Duelist ? 2 : cls == PlayerClass.Soulreaper ? 4 : cls == PlayerClass.Awakened ? 5 : 3;
            // Footstep handler. The ground is checked in this order: safe zone, ice, bog,
            // Frostfang snow, then plain ground. Volume is 0.16 when the player moves faster than
            // 5 units per second and 0.1 otherwise, scaled by class heft; for example, a running
            // Warrior plays at 0.16 × 1.3 = 0.208.
            rig.onStep = (left) => { // shared feet: footsteps + the step's footfall — per CLASS, and per GROUND
                // PER-TILE footfalls: the floor under you changes the sound and the splash (stone, ice, mud, snow)
                var terrain = World.InSafeZone(Pos) ? "stepStone" : WorldGen.OnIce(Pos) ? "stepIce" : WorldGen.InBog(Pos) ? "stepMud" : World.Map == MapId.Frostfang ? "stepSnow" : "step";
                float heft = cls == PlayerClass.Warrior ? 1.3f : cls == PlayerClass.Duelist ? 0.55f : cls == PlayerClass.Soulreaper ? 0.75f : cls == PlayerClass.Awakened ? 0.8f : 1f; // slam vs stalk vs glide
                Sfx.Play(terrain, (vel.sqrMagnitude > 25f ? 0.16f : 0.1f) * heft, 0.15f);
                var f = Pos + transform.right * (left ? -0.14f : 0.14f);
                if (terrain == "stepMud") { Fx.Ring(f, new Color(0.55f, 0.5f, 0.35f, 0.8f), 0.15f, 8, 1.6f, size: 0.07f); Fx.Burst(f + Vector3.up * 0.1f, new Color(0.35f, 0.3f, 0.2f), 3, 2f, 0.07f, 0.3f, 0.8f); }
                else if (terrain == "stepSnow" && Random.value < 0.6f) Fx.Dust(f, 1, 0.9f, new Color(1, 1, 1, 0.8f));
                else if (World.Map == MapId.Emberfall && terrain == "step" && Random.value < 0.25f) Fx.Glow(f + Vector3.up * 0.05f, Art.Hex("ff8a3a"), 1, 0.05f, 0.6f, 0.06f, 0.5f);
                // Class-specific dust is skipped when walking slowly, in safe zones and on ice.
                // The ground splash above still plays in those cases.
                if (vel.sqrMagnitude < 25f || World.InSafeZone(Pos) || WorldGen.OnIce(Pos)) return;
                var side = transform.right * (left ? -0.14f : 0.14f);
                switch (cls) {
                    case PlayerClass.Warrior: // HEAVY: a bigger dust kick behind
                        Fx.Dust(Pos + side - transform.forward * 0.15f, 2, 1.9f, Game.CurrentMapDust);
                        break;
                    case PlayerClass.Duelist: // LIGHT: only an occasional puff
                        if (Random.value < 0.35f) Fx.Dust(Pos + side - transform.forward * 0.2f, 1, 1.1f, Game.CurrentMapDust);
                        break;
                    case PlayerClass.Taoist: // a faint spirit glow, else dust
                        if (Random.value < 0.3f) Fx.Glow(Pos + side + Vector3.up * 0.05f, kit.TrailColor, 1, 0.05f, 0.5f, 0.07f, 0.6f);
                        else Fx.Dust(Pos + side - transform.forward * 0.15f, 1, 1.2f, Game.CurrentMapDust);
                        break;
                    case PlayerClass.Soulreaper: // wraith feet: only an occasional draft at the heel
                        if (Random.value < 0.4f) Fx.Glow(Pos + side - transform.forward * 0.2f + Vector3.up * 0.06f, kit.TrailColor, 1, 0.08f, 0.35f, 0.08f, 0.7f);
                        break;
                    case PlayerClass.Awakened: // a faint glow at the heel, else dust
                        if (Random.value < 0.3f) Fx.Glow(Pos + side - transform.forward * 0.18f + Vector3.up * 0.05f, kit.TrailColor, 1, 0.05f, 0.45f, 0.07f, 0.5f);
                        else Fx.Dust(Pos + side - transform.forward * 0.15f, 1, 1.2f, Game.CurrentMapDust);
                        break;
                    default: Fx.Dust(Pos + side - transform.forward * 0.15f, 1, 1.4f, Game.CurrentMapDust); break; // ranger
                } };
            // The trail is the class colour, pulled toward the weapon's / offhand's power
            // colour when that piece carries a power.
            Color trailCol = kit.TrailColor, trailOffCol = kit.TrailColor;
            Item w0 = inv != null ? inv.Equipped(Slot.Weapon) : null, o0 = inv != null ? inv.Equipped(Slot.Offhand) : null;
            // A powered weapon or offhand moves its trail 60% of the way toward the power's
            // colour.
            if (w0 != null && w0.power != Power.None) trailCol = Color.Lerp(kit.TrailColor, Loot.Def(w0.power).color, 0.6f);
            if (o0 != null && o0.power != Power.None) trailOffCol = Color.Lerp(kit.TrailColor, Loot.Def(o0.power).color, 0.6f);
            // An unpowered weapon leans the trail toward its affinity glow, and the trail
            // widens with the affinity tier.
            var aff = Affinity.ForWeapon(w0);
            // An unpowered, non-plasma weapon moves the trails further toward its affinity glow as
            // the tier rises. For example, tier 2 moves the main trail 0.15 + 0.16 = 0.31 and the
            // offhand trail 0.22 of the way.
            if (w0 != null && w0.power == Power.None && !aff.plasma) { trailCol = Color.Lerp(trailCol, aff.glow, 0.15f + aff.tier * 0.08f); trailOffCol = Color.Lerp(trailOffCol, aff.glow, 0.10f + aff.tier * 0.06f); }
            float wpnScale = 1f + aff.tier * 0.09f, offScale = 1f + aff.tier * 0.12f;
            // Bows and staves get no main trail, and only a dagger offhand gets an offhand trail.
            // For example, widths at affinity tier 2 become 0.22 × 1.18 and 0.12 × 1.24.
            trailMain = rig.weaponTip && kit.Weapon != WeaponKind.Bow && kit.Weapon != WeaponKind.Staff ? NeonTrail(rig.weaponTip.gameObject, trailCol, 0.22f * wpnScale, 0.12f * offScale) : null;
            trailOff = rig.offTip && kit.Offhand == OffhandKind.Dagger ? NeonTrail(rig.offTip.gameObject, trailOffCol, 0.18f * wpnScale, 0.12f * offScale) : null;
            // New trails start with emitting turned off.
            if (trailMain) trailMain.emitting = false; if (trailOff) trailOff.emitting = false;
            if (dead) rig.deadPose = true;
            BuildMythicLook();
            CacheRenderers();  // only once the gear is built
        }

        // equipping gear pops a sound + a read-out, so you FEEL the upgrade
        void OnEquipItem(Item it) {
            // The equip cue uses the item's power colour if it has one, otherwise the item colour.
            // Legendary and Mythic items get a bigger flash and ring, a glow burst, a sound, an
            // aura ignite and a callout. Rare items only play a sound, and lower rarities get just
            // the flash and ring.
            Color c = it.power != Power.None ? Loot.Def(it.power).color : it.Color;
            ImpactFlash.Spawn(Pos + Vector3.up * 1.2f, c, it.rarity >= Rarity.Legendary ? 1.8f : 0.9f, 0.14f);
            Fx.Ring(Pos, c, 0.4f, it.rarity >= Rarity.Legendary ? 24 : 12, 5f, size: 0.12f);
            if (it.rarity >= Rarity.Legendary) {
                Fx.Glow(Pos + Vector3.up, c, 20, 0.6f, 2f, 0.12f);
                Sfx.Play(it.rarity == Rarity.Mythic ? "rare" : "legendary", 0.5f, 0f);
                if (aura) aura.Ignite();
                Hud.Callout(Pos + Vector3.up * 2.8f, it.rarity == Rarity.Mythic ? "MYTHIC POWER" : "LEGENDARY POWER", c, 1.3f);
            } else if (it.rarity == Rarity.Rare) Sfx.Play("charge", 0.3f);
        }

        // level up: a tall soul-lit pillar of light
        IEnumerator LevelPillar() {
            Color c = Art.Hex("ffe08a");
            // Runs about 18 steps of 0.05 s. Each step places three glow points 2.09 rad apart,
            // which is about a third of a turn, spinning at 14 rad per unit of t and rising 3
            // units per unit of t.
            for (float t = 0; t < 0.9f; t += 0.05f) {
                for (int i = 0; i < 3; i++) {
                    float a = t * 14 + i * 2.09f;
                    Fx.Glow(Pos + new Vector3(Mathf.Cos(a) * 0.55f, 0.1f + t * 3f, Mathf.Sin(a) * 0.55f), c, 1, 0.02f, 3f, 0.11f, 0.7f);
                }
                // The tolerance of 0.026 is just over half a step, so the ring fires once, on the
                // step nearest t = 0.45, despite float drift.
                if (Mathf.Abs(t - 0.45f) < 0.026f) Fx.Ring(Pos, Color.white, 0.4f, 24, 9f, size: 0.12f);
                yield return new WaitForSeconds(0.05f);
            }
        }

        static Material Glow(Color c, float k) {
            // The base colour sits halfway between white and c, and the emission is c scaled by k.
            return Art.Mat("white", Color.Lerp(Color.white, c, 0.5f), new Color(c.r * k, c.g * k, c.b * k), 0.05f);
        }

        // light-body shell per colour, cached; plain glow material when FxArt isn't loaded
        static Material LightBody(Color c, float k) {
            if (!FxArt.Ready) return Glow(c, k);
            // The cache is keyed by colour. A cached material that Unity has since destroyed
            // compares false and is re-created. k only affects the fallback path.
            if (!lightBodies.TryGetValue(c, out var m) || !m) {
                m = FxArt.Shell(c, 0.62f, 1.3f, 1.85f, 0.45f);
                lightBodies[c] = m;
            }
            return m;
        }

        /// <summary>
        /// Returns the bounds, in the bone's local space, of every mesh under the bone's child
        /// named container. Inactive children are included, and meshes named "outline" or with no
        /// mesh are skipped. The fallback is returned when the bone or container is missing, or
        /// when no mesh is found.
        /// </summary>
        static Bounds GeoBounds(Transform bone, string container, Bounds fallback) {
            var root = bone ? bone.Find(container) : null;
            if (!root) return fallback;
            bool any = false; var b = new Bounds();
            var toBone = bone.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true)) {
                if (!mf.sharedMesh || mf.name == "outline") continue;
                var mb = mf.sharedMesh.bounds; var local = toBone * mf.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, which gives all 8 corners of
                // the mesh bounds before they are moved into bone space.
                for (int i = 0; i < 8; i++) {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = local.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            return any ? b : fallback;
        }
    }
}
