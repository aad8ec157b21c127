/*
 * Routes each per-enemy behaviour of the Elysium saints to a special rare's handler or to one of
 * nine family handlers. When a family has no entry of its own, it falls back to shared per-kind
 * tables. Kinds map to table rows by subtracting 141 from the enum value, so the parallel arrays
 * must line up with that enum range. Stance travels as packed bits: ElyStanceFlags packs local
 * flags plus an 8-bit family stance, and ElyNetStance unpacks a compact reported form, rebuilding
 * the face through ElySetFace and the family apply hook. The treasure goblin's per-frame tick, hit
 * reaction and one-time sighting also live here, sharing goblinClock and goblinSeenAt.
 */
using UnityEngine;

namespace Jalsafen
{
    // Living Elysium. Nine families give each saint a day face and an Eldritch night face; special rares
    // route through the same hooks before the families get their turn.
    public partial class Enemy
    {
        // ------------------------------------------------------------------ table

        /// <summary>Night shape of an Elysium kind: the family's own entry first, the shared table second.</summary>
        public static bool ElyNightOf(EnemyKind k, out ElyNightDef n)
        {
            // Non-Elysium kinds return false with a default def before any family lookup, so
            // callers can use the result as a plain test.
            if (!IsElyKind(k)) { n = default(ElyNightDef); return false; }
            bool found;
            // Each family gets the first try. A kind whose family is none of the eight named cases
            // goes to BornNight, so Born is the catch-all here, while in the other dispatchers the
            // default does nothing.
            switch (ElyFamilyOf(k))
            {
                case ElyFamily.Meadow: found = MeadowNight(k, out n); break;
                case ElyFamily.Shallows: found = ShallowsNight(k, out n); break;
                case ElyFamily.Blades: found = BladesNight(k, out n); break;
                case ElyFamily.Lotus: found = LotusNight(k, out n); break;
                case ElyFamily.Lattice: found = LatticeNight(k, out n); break;
                case ElyFamily.Door: found = DoorNight(k, out n); break;
                case ElyFamily.Brink: found = BrinkNight(k, out n); break;
                case ElyFamily.Roamers: found = RoamersNight(k, out n); break;
                default: found = BornNight(k, out n); break;
            }
            // When the family has no entry, the shared index table supplies one; that table itself
            // fails for kinds outside its range.
            if (found) return true;
            return ElyFallbackNight(k, out n);
        }

        /// <summary>
        /// Same two-stage lookup as for night shapes: a non-Elysium rare fails at once, the
        /// specific definition wins otherwise, and ElyFallbackRare covers only the seven rares it
        /// lists.
        /// </summary>
        static bool ElyRare(RareId r, out RareDef d)
        {
            if (!IsElyRare(r)) { d = default(RareDef); return false; }
            if (ElyRareDef(r, out d)) return true;
            return ElyFallbackRare(r, out d);
        }

        /// <summary>Stats from the shared Elysium tables (kinds start at 141), by archetype, tier and nav size.</summary>
        static bool ElyFallbackDef(EnemyKind k, out EnemyDef d)
        {
            // Row index into the parallel ely* arrays: kind 141 is row 0, kind 150 is row 9. The
            // bound check uses elyDayNames, so every other per-kind array read below must be at
            // least as long.
            int i = (int)k - 141;
            if (i < 0 || i >= elyDayNames.Length) { d = default(EnemyDef); return false; }
            Archetype arch = elyArch[i];
            int nav = elyNav[i];
            int tier = elyTier[i];
            // Tier 3 marks a boss, and tier also indexes the hp, damage and XP tables, which
            // therefore need at least four entries.
            bool boss = tier == 3;
            float speed;
            // Boss speed ignores archetype: Longwalker moves at 1.4 and every other boss at 2.6.
            if (boss) speed = k == EnemyKind.Longwalker ? 1.4f : 2.6f;
            else
            {
                switch (arch)
                {
                    case Archetype.Support: speed = 4.2f; break;
                    case Archetype.Ranged: speed = 4.4f; break;
                    case Archetype.Lunge: speed = 7f; break;
                    case Archetype.Hop: speed = 6.6f; break;
                    // Slam and any unlisted archetype: tier 2 and above slow to 3.6, lighter tiers
                    // use 4.4.
                    default: speed = tier >= 2 ? 3.6f : 4.4f; break;
                }
            }
            float range;
            // Range depends on archetype even for bosses; the melee default reaches 3.8 for nav
            // size 2 and 3 otherwise.
            switch (arch)
            {
                case Archetype.Support: range = 10f; break;
                case Archetype.Ranged: range = 11f; break;
                case Archetype.Lunge: range = 3.4f; break;
                case Archetype.Hop: range = 2.4f; break;
                default: range = nav == 2 ? 3.8f : 3f; break;
            }
            // Example: a non-boss tier-1 Ranged kind gets speed 4.4, range 11, aggro 15, and hp,
            // damage and XP from index 1 of the tier tables; nav size picks radius and height.
            d = new EnemyDef
            {
                name = elyDayNames[i], arch = arch, hp = elyTierHp[tier], dmg = elyTierDmg[tier], speed = speed, range = range,
                xp = elyTierXp[tier], radius = elyNavRadius[nav], height = elyNavHeight[nav], aggro = boss ? 14f : 15f, element = elyDayEl[i]
            };
            return true;
        }

        static bool ElyFallbackNight(EnemyKind k, out ElyNightDef n)
        {
            // Same 141 offset as the day table, but bounded by elyNightNames, whose length may
            // differ from the day table's.
            int i = (int)k - 141;
            if (i < 0 || i >= elyNightNames.Length) { n = default(ElyNightDef); return false; }
            Archetype arch = elyArch[i];
            // Slam (melee) and lunge saints move 8% faster at night; all others keep their speed.
            float speed = arch == Archetype.Slam || arch == Archetype.Lunge ? 1.08f : 1f;
            // Window, role and element come straight from the per-kind tables; the overlay key is
            // built lazily on first use.
            n = new ElyNightDef { name = elyNightNames[i], overlay = ElyOverlayKey(i), speed = speed, window = elyWindow[i], role = elyRole[i], element = elyNightEl[i] };
            return true;
        }

        static string ElyOverlayKey(int i)
        {
            // Built once on the first call and cached for every day-table row, each entry formed
            // from the lowercased enum name between "ely_" and "_night".
            if (elyOverlayKeys == null)
            {
                elyOverlayKeys = new string[elyDayNames.Length];
                for (int j = 0; j < elyOverlayKeys.Length; j++)
                    elyOverlayKeys[j] = "ely_" + ((EnemyKind)(141 + j)).ToString().ToLowerInvariant() + "_night";
            }
            // The array is sized by the day table while the caller checked the night table, so
            // both tables need to stay at least as long as each other for this read.
            return elyOverlayKeys[i];
        }

        /// <summary>
        /// Hard-coded fallback for seven rares. Each ties the rare to a host kind, Elysium, health
        /// and damage multipliers, scale, glow colour, a mythic power and a zone label. Any other
        /// id yields a default def and false.
        /// </summary>
        static bool ElyFallbackRare(RareId r, out RareDef d)
        {
            switch (r)
            {
                case RareId.Thistlemane:
                    d = new RareDef { name = "Thistlemane, the Seed King", kind = EnemyKind.Mochihare, map = MapId.Elysium, hpMul = 15f, dmgMul = 1.85f, scale = 1.9f, glow = new Color(1.8f, 1.5f, 0.7f), mythic = Power.PruningShears, zone = "The Asphodel Meadows" };
                    return true;
                case RareId.Riverbright:
                    d = new RareDef { name = "Riverbright, the Gate-Leaper", kind = EnemyKind.Gatekoi, map = MapId.Elysium, hpMul = 15f, dmgMul = 1.85f, scale = 2.6f, glow = new Color(0.8f, 1.1f, 2f), mythic = Power.GlasshuskMantle, zone = "The Mirror Shallows" };
                    return true;
                case RareId.Myriad:
                    d = new RareDef { name = "Myriad, the Unclaimed", kind = EnemyKind.Tallykeeper, map = MapId.Elysium, hpMul = 15f, dmgMul = 1.9f, scale = 1.9f, glow = new Color(1.8f, 1.7f, 1.4f), mythic = Power.PruningShears, zone = "The Unclaimed Blades" };
                    return true;
                case RareId.StillwaterSaint:
                    d = new RareDef { name = "The Stillwater Saint", kind = EnemyKind.LotusSaint, map = MapId.Elysium, hpMul = 16f, dmgMul = 1.9f, scale = 1.8f, glow = new Color(TallyWalk, 1.6f, 1.3f), mythic = Power.StillwaterStep, zone = "The Lotus Garden" };
                    return true;
                case RareId.Penumbra:
                    d = new RareDef { name = "Penumbra", kind = EnemyKind.Stellate, map = MapId.Elysium, hpMul = 15f, dmgMul = 1.9f, scale = 2f, glow = new Color(TallyWalk, 0.9f, 1.8f), mythic = Power.PenumbraRing, zone = "The Lattice of Halos" };
                    return true;
                case RareId.ManyDoored:
                    d = new RareDef { name = "The Many-Doored", kind = EnemyKind.Doorwarden, map = MapId.Elysium, hpMul = 16f, dmgMul = 1.95f, scale = 2f, glow = new Color(1.9f, 0.9f, 0.4f), mythic = Power.BrimstoneCovenant, zone = "The Unlatched Door" };
                    return true;
                case RareId.VesperBride:
                    d = new RareDef { name = "The Vesper Bride", kind = EnemyKind.Masquer, map = MapId.Elysium, hpMul = 15f, dmgMul = 1.9f, scale = 1.9f, glow = new Color(1.9f, TallyWalk, 1f), mythic = Power.RelicTurningGate, zone = "The Brink of Morning" };
                    return true;
                default:
                    d = default(RareDef);
                    return false;
            }
        }

        /// <summary>Display name of an enemy for the given face; the day name when the kind has no night name.</summary>
        public string ElyFaceName(bool night)
        {
            // The day face always uses the base def name.
            if (!night) return Def(kind).name;
            ElyNightDef n;
            // Falls back to the day name both when no night shape exists and when the night
            // shape's name is empty.
            if (!ElyNightOf(kind, out n) || string.IsNullOrEmpty(n.name)) return Def(kind).name;
            return n.name;
        }

        /// <summary>
        /// Switches a saint between faces. The shown face is night only when night is asked for and
        /// the saint is not unturned, while elyNight still records the request. An unturned saint
        /// therefore keeps its night state yet shows the day body, name and element.
        /// </summary>
        public void ElySetFace(bool night)
        {
            if (!IsEly) return;
            elyNight = night;
            bool turned = night && !elyUnturned;
            if (elyBlockout != null) elyBlockout.Face(turned);
            // Rares keep their own display name. Prefix order is "Corrupted " (skipped for rift
            // kinds), then the elite affix, then the face name, e.g. a corrupted elite with affix
            // Swift shown turned reads "Corrupted Swift " plus the night name.
            if (!rare) displayName = (corrupted && !IsRiftKind(kind) ? "Corrupted " : "") + (elite ? affix + " " : "") + (turned ? ElyFaceName(true) : ElyFaceName(false));
            // Element follows the shown face: the night element only when turned and a night shape
            // exists, otherwise the day element from the base table.
            ElyNightDef nd; def.element = turned && ElyNightOf(kind, out nd) ? nd.element : Def(kind).element;
            // Elysium rares handle the face change themselves and skip the family hooks.
            if (ElyIsRare) { ElyRareOnFace(turned); return; }
            switch (ElyFam)
            {
                default: break;
                case ElyFamily.Meadow: MeadowOnFace(turned); break;
                case ElyFamily.Shallows: ShallowsOnFace(turned); break;
                case ElyFamily.Blades: BladesOnFace(turned); break;
                case ElyFamily.Lotus: LotusOnFace(turned); break;
                case ElyFamily.Lattice: LatticeOnFace(turned); break;
                case ElyFamily.Door: DoorOnFace(turned); break;
                case ElyFamily.Brink: BrinkOnFace(turned); break;
                case ElyFamily.Roamers: RoamersOnFace(turned); break;
                case ElyFamily.Born: BornOnFace(turned); break;
            }
        }

        // ------------------------------------------------------------------ stance snapshot

        /// <summary>Night, window/turn, unturned and dormant flags, with the family stance from bit 12.</summary>
        public int ElyStanceFlags()
        {
            if (!IsEly) return 0;
            int bits = 0;
            // Flags sit at bits 8 to 11 and the family stance at bits 12 to 19; the low eight bits
            // stay zero here.
            if (elyNight) bits |= 256;
            // The window bit is set while a timed window is still running (a negative elyWindowEnd
            // means none) or while a turn is in progress.
            if ((elyWindowEnd >= 0f && Time.time < elyWindowEnd) || ElyTurn.Busy(this)) bits |= 512;
            if (elyUnturned) bits |= 1024;
            if (elyDormant) bits |= 2048;
            // Only the low 8 bits of the family stance are kept. Example: night and dormant with
            // stance 3 gives 256 + 2048 + (3 << 12) = 6400.
            bits |= (ElyFamilyStance() & 255) << 12;
            return bits;
        }

        /// <summary>A peer's host reported this saint's stance. Face changes rebuild the face; the rising edge
        /// of the window flag plays the turn here too.</summary>
        public void ElyNetStance(int bits12)
        {
            if (!IsEly) return;
            // This reads a different layout from ElyStanceFlags: night, window, unturned and
            // dormant at bits 0 to 3, and the family stance at bits 4 to 11.
            bool night = (bits12 & 1) != 0;
            // Rising edge only: the window bit must be set now and clear in the previously
            // received value, so a repeated report does not replay the turn. It must be read
            // before elyStanceIn is overwritten.
            bool subTurn = (bits12 & 2) != 0 && (elyStanceIn & 2) == 0;
            elyStanceIn = bits12;
            bool unturned = (bits12 & 4) != 0;
            // Only a change of night or unturned rebuilds the face; a dormant change alone does
            // not.
            bool changed = night != elyNight || unturned != elyUnturned;
            elyUnturned = unturned;
            elyDormant = (bits12 & 8) != 0;
            if (changed) ElySetFace(night);
            ElyApplyFamilyStance((bits12 >> 4) & 255);
            // The turn request gets the inverse of the reported night flag and the shared clock's
            // current time.
            if (subTurn) ElyTurn.Request(this, !night, ElyClock.Now());
            // Runs after every report, whether or not anything changed.
            ElyRule.ComposeTaken(this);
        }

        public int ElyStanceIn => elyStanceIn;

        /// <summary>
        /// The rare flag alone is not enough: only rares whose id is an Elysium rare use the rare
        /// hooks, and other rares fall through to family dispatch.
        /// </summary>
        bool ElyIsRare => rare && IsElyRare(rareId);

        int ElyFamilyStance()
        {
            // Rares supply their own stance; kinds outside the nine families report 0.
            if (ElyIsRare) return ElyRareStance();
            switch (ElyFam)
            {
                case ElyFamily.Meadow: return MeadowStance();
                case ElyFamily.Shallows: return ShallowsStance();
                case ElyFamily.Blades: return BladesStance();
                case ElyFamily.Lotus: return LotusStance();
                case ElyFamily.Lattice: return LatticeStance();
                case ElyFamily.Door: return DoorStance();
                case ElyFamily.Brink: return BrinkStance();
                case ElyFamily.Roamers: return RoamersStance();
                case ElyFamily.Born: return BornStance();
                default: return 0;
            }
        }

        void ElyApplyFamilyStance(int bits)
        {
            if (ElyIsRare) { ElyRareApplyStance(bits); return; }
            switch (ElyFam)
            {
                default: break;
                case ElyFamily.Meadow: MeadowApplyStance(bits); break;
                case ElyFamily.Shallows: ShallowsApplyStance(bits); break;
                case ElyFamily.Blades: BladesApplyStance(bits); break;
                case ElyFamily.Lotus: LotusApplyStance(bits); break;
                case ElyFamily.Lattice: LatticeApplyStance(bits); break;
                case ElyFamily.Door: DoorApplyStance(bits); break;
                case ElyFamily.Brink: BrinkApplyStance(bits); break;
                case ElyFamily.Roamers: RoamersApplyStance(bits); break;
                case ElyFamily.Born: BornApplyStance(bits); break;
            }
        }

        // ------------------------------------------------------------------ visuals

        int ElyVariant
        {
            get
            {
                // Precedence: rare beats corrupted, and corrupted beats elite. The values passed
                // to the blockout rig are 0, 1, 3 and 4; 2 never comes from here.
                if (rare) return 3;
                if (corrupted) return 4;
                return elite ? 1 : 0;
            }
        }

        /// <summary>Family body first, with the generic blockout body only as a last resort.</summary>
        bool ElyVisual(float scale)
        {
            // The starting face is picked before any body is built, from the saint's home and its
            // netId; an unturned saint always starts on day.
            elyNight = !elyUnturned && ElyRule.FaceAtSpawn(ElyTurn.HomeOf(this), netId);
            bool built = false;
            // A rare body that fails to build falls through to the family builder.
            if (rare && IsElyRare(rareId)) built = ElyRareVisual(scale);
            if (!built)
            {
                switch (ElyFam)
                {
                    default: break;
                    case ElyFamily.Meadow: built = MeadowVisual(scale); break;
                    case ElyFamily.Shallows: built = ShallowsVisual(scale); break;
                    case ElyFamily.Blades: built = BladesVisual(scale); break;
                    case ElyFamily.Lotus: built = LotusVisual(scale); break;
                    case ElyFamily.Lattice: built = LatticeVisual(scale); break;
                    case ElyFamily.Door: built = DoorVisual(scale); break;
                    case ElyFamily.Brink: built = BrinkVisual(scale); break;
                    case ElyFamily.Roamers: built = RoamersVisual(scale); break;
                    case ElyFamily.Born: built = BornVisual(scale); break;
                }
            }
            // Also falls back when a builder reported success but left no rig. The blockout then
            // becomes crig, and its overlays are prebuilt under the kind's stem.
            if (!built || crig == null)
            {
                elyBlockout = ElyBlockoutRig.Build(visual, this, kind, def.radius, def.height, scale, ElyVariant);
                crig = elyBlockout;
                ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
            }
            // Applies name, element and face hooks for the chosen face. The method always reports
            // success because the blockout is the last resort.
            ElySetFace(elyNight);
            return true;
        }

        bool ElyHold(float dt)
        {
            // True means the saint holds still this frame with animation speed 0: during a turn,
            // while dormant, or while busy. False lets normal movement run.
            if (ElyTurn.Busy(this)) { SetAnim(0f); return true; }
            if (elyDormant) { SetAnim(0f); return true; }
            if (!busy) return false;
            SetAnim(0f);
            return true;
        }

        void ElyChase(Player t, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // The signature cooldown counts down on every chase frame, whichever handler runs.
            sigCd -= dt;
            // The rare chase runs first and can decline by returning false, in which case the
            // family chase runs; unlisted families use the placeholder chase.
            if (!rare || !IsElyRare(rareId) || !ElyRareChase(t, to, dist, dt, ref desired, ref spdMul))
            {
                switch (ElyFam)
                {
                    case ElyFamily.Meadow: MeadowChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Shallows: ShallowsChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Blades: BladesChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Lotus: LotusChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Lattice: LatticeChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Door: DoorChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Brink: BrinkChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Roamers: RoamersChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    case ElyFamily.Born: BornChase(t, to, dist, dt, ref desired, ref spdMul); break;
                    default: ElyPlaceholderChase(t, to, dist, dt, ref desired, ref spdMul); break;
                }
            }
            // Rule and ecology multipliers stack on whatever the handler chose, so a handler that
            // zeroes spdMul keeps the saint stopped.
            spdMul *= ElyRule.SpeedMul(this);
            spdMul *= ElyEcoMul(ElyEcoStat.Move);
            // Only the surplus over 1 applies here: a multiplier of 1.5 takes an extra 0.5·dt off
            // atkCd, 0.8 adds 0.2·dt back, and exactly 1 changes nothing.
            if (atkCd > 0f) atkCd -= dt * (ElyEcoMul(ElyEcoStat.AttackSpeed) - 1f);
        }

        void ElyPlaceholderChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            if (def.speed <= 0f || def.dmg <= 0f)
            {
                // stationary or harmless: no movement, and no attack when harmless
                desired = Vector3.zero; spdMul = 0f;
                // A stationary but harmful saint goes on to the attack check with zero movement.
                if (def.dmg <= 0f) return;
            }
            bool ranged = def.arch == Archetype.Ranged || def.arch == Archetype.Support;
            // Reach counts the target's radius, so larger targets are hit from farther away.
            bool inRange = dist <= attackRange + target.radius;
            // The Eldritch face only attacks when its signature is allowed.
            bool canAtk = elyNight && !elyUnturned ? ElyRule.SignatureAllowed(this) : ElyRule.CanStartAttack(this);
            // All four gates must pass, BeyondToken included. An attack ends this frame's chase
            // without setting desired.
            if (atkCd <= 0f && inRange && canAtk && BeyondToken())
            {
                ElyPlaceholderAttack(target, dist);
                return;
            }
            // A stationary saint that could not attack stays put with the zeroed movement from
            // above.
            if (def.speed <= 0f) return;
            // Ranged and support kinds kite between a near bound with a floor of 3 and a far bound
            // of at least 5 or 90% of attack range; melee kinds simply approach to attack range.
            desired = ranged
                ? Kite(to, dist, Mathf.Max(3f, attackRange * EmergeDur), Mathf.Max(5f, attackRange * 0.9f), dt, ref spdMul)
                : Approach(to, dist, attackRange, dt, ref spdMul);
        }

        void ElyPlaceholderAttack(Player target, float dist)
        {
            Color tgColor = TgColor;
            // This wind-up multiplier scales every telegraph duration below.
            float wu = ElyRule.WindupMul(this);
            switch (def.arch)
            {
                case Archetype.Lunge:
                    BeginAttack(target.Pos - Pos);
                    Vector3 lo = Pos, ld = lockDir;
                    // Lunge lane length is the shorter of range + 5 and distance + 1.5, e.g. range
                    // 3.4 at distance 2 gives 3.5.
                    float llen = Mathf.Min(attackRange + 5f, dist + 1.5f);
                    float lw = Mathf.Max(TallyWalk, radius * 2f + 0.3f);
                    // With nav checks on, the lane is clipped to open ground but kept at least 1
                    // long, or its own length when that is shorter than 1.
                    if (Nav.SafeOn) { llen = Mathf.Max(Mathf.Min(1f, llen), Mathf.Min(llen, Nav.OpenLength(lo, ld, llen, navSize))); }
                    // Origin and direction are captured at wind-up start, so the hit lands where
                    // it was telegraphed; the busy check drops the hit if the attack ended in the
                    // meantime.
                    tg = Telegraph.Rect(lo, ld, llen, lw, 0.7f * wu, tgColor, delegate { if (busy) Game.I.StartCoroutine(MeleeRect(lo, ld, llen, lw, 0.09f, DmgFrom, FromEnemy)); }, this);
                    break;
                case Archetype.Slam:
                    BeginAttack(target.Pos - Pos);
                    // Slam radius is body radius + 1.4 clamped to 2–3.6, centred up to range + 0.5
                    // along the locked direction and flattened to the ground plane.
                    float r = Mathf.Clamp(radius + 1.4f, 2f, 3.6f);
                    Vector3 c = Pos + lockDir * Mathf.Min(dist, attackRange + 0.5f); c.y = 0f;
                    tg = Telegraph.Circle(c, r, 0.95f * wu, tgColor, delegate { if (busy) MeleeRadial(c, r, 0.09f, DmgFrom, FromEnemy); }, this);
                    break;
                case Archetype.Hop:
                    BeginAttack(target.Pos - Pos);
                    float hr = Mathf.Max(1.4f, radius + 0.9f);
                    // The hop lands on the target's position as it was at wind-up start.
                    Vector3 hc = target.Pos;
                    hc.y = 0f;
                    tg = Telegraph.Circle(hc, hr, EmergeDur * wu, tgColor, delegate { if (busy) MeleeRadial(hc, hr, 0.09f, DmgFrom, FromEnemy); }, this);
                    break;
                default:
                    BeginAttack(target.Pos - Pos);
                    // Other archetypes aim 0.3 s ahead along the target's velocity with a fixed
                    // 1.8 radius.
                    Vector3 tc = target.Pos + target.vel * 0.3f; tc.y = 0f;
                    tg = Telegraph.Circle(tc, 1.8f, 0.85f * wu, tgColor, delegate { if (busy) MeleeRadial(tc, 1.8f, 0.11f, DmgFrom, FromEnemy); }, this);
                    break;
            }
        }

        /// <summary>Hands an incoming hit to the rare's or the family's damage hook.</summary>
        void ElyDamage(ref Hit h)
        {
            // Rares take the hit in their own hook; unlisted families leave it unchanged.
            if (ElyIsRare) { ElyRareDamage(ref h); return; }
            switch (ElyFam)
            {
                default: break;
                case ElyFamily.Meadow: MeadowDamage(ref h); break;
                case ElyFamily.Shallows: ShallowsDamage(ref h); break;
                case ElyFamily.Blades: BladesDamage(ref h); break;
                case ElyFamily.Lotus: LotusDamage(ref h); break;
                case ElyFamily.Lattice: LatticeDamage(ref h); break;
                case ElyFamily.Door: DoorDamage(ref h); break;
                case ElyFamily.Brink: BrinkDamage(ref h); break;
                case ElyFamily.Roamers: RoamersDamage(ref h); break;
                case ElyFamily.Born: BornDamage(ref h); break;
            }
        }

        /// <summary>Per-family ticking, then the ecology tick.</summary>
        void ElyFlair(float dt)
        {
            // Rares skip the family tick, but the ecology check below still runs for them.
            if (!ElyIsRare)
            {
                switch (ElyFam)
                {
                    default: break;
                    case ElyFamily.Meadow: MeadowFlair(dt); break;
                    case ElyFamily.Shallows: ShallowsFlair(dt); break;
                    case ElyFamily.Blades: BladesFlair(dt); break;
                    case ElyFamily.Lotus: LotusFlair(dt); break;
                    case ElyFamily.Lattice: LatticeFlair(dt); break;
                    case ElyFamily.Door: DoorFlair(dt); break;
                    case ElyFamily.Brink: BrinkFlair(dt); break;
                    case ElyFamily.Roamers: RoamersFlair(dt); break;
                    case ElyFamily.Born: BornFlair(dt); break;
                }
            }
            // Ecology only for a free saint that is idle or returning, and only in Elysium.
            if (!puppet && !illusion && soulMode == 0 && (st == S.Idle || st == S.Return) && World.Map == MapId.Elysium) ElyEco(dt);
        }

        void ElyFamilyEco(float dt)
        {
            // Rares have no family ecology.
            if (ElyIsRare) return;
            switch (ElyFam)
            {
                default: break;
                case ElyFamily.Meadow: MeadowEco(dt); break;
                case ElyFamily.Shallows: ShallowsEco(dt); break;
                case ElyFamily.Blades: BladesEco(dt); break;
                case ElyFamily.Lotus: LotusEco(dt); break;
                case ElyFamily.Lattice: LatticeEco(dt); break;
                case ElyFamily.Door: DoorEco(dt); break;
                case ElyFamily.Brink: BrinkEco(dt); break;
                case ElyFamily.Roamers: RoamersEco(dt); break;
                case ElyFamily.Born: BornEco(dt); break;
            }
        }

        /// <summary>Die() asks the family first whether it handles the death itself. Default: normal return.</summary>
        bool ElyDieEarly()
        {
            // Rares never take over their own death here; false means Die proceeds normally.
            if (ElyIsRare) return false;
            switch (ElyFam)
            {
                case ElyFamily.Meadow: return MeadowDieEarly();
                case ElyFamily.Shallows: return ShallowsDieEarly();
                case ElyFamily.Blades: return BladesDieEarly();
                case ElyFamily.Lotus: return LotusDieEarly();
                case ElyFamily.Lattice: return LatticeDieEarly();
                case ElyFamily.Door: return DoorDieEarly();
                case ElyFamily.Brink: return BrinkDieEarly();
                case ElyFamily.Roamers: return RoamersDieEarly();
                case ElyFamily.Born: return BornDieEarly();
                default: return false;
            }
        }

        /// <summary>Family-specific hooks at death.</summary>
        void ElyDie(bool credit)
        {
            if (ElyIsRare) return;
            switch (ElyFam)
            {
                default: break;
                case ElyFamily.Meadow: MeadowDie(credit); break;
                case ElyFamily.Shallows: ShallowsDie(credit); break;
                case ElyFamily.Blades: BladesDie(credit); break;
                case ElyFamily.Lotus: LotusDie(credit); break;
                case ElyFamily.Lattice: LatticeDie(credit); break;
                case ElyFamily.Door: DoorDie(credit); break;
                case ElyFamily.Brink: BrinkDie(credit); break;
                case ElyFamily.Roamers: RoamersDie(credit); break;
                case ElyFamily.Born: BornDie(credit); break;
            }
        }

        /// <summary>Shared host clock for the special-rare eras and signatures.</summary>
        void ElyRareTick(float dt, Player t) { ElyRareTickImpl(dt, t); }

        /// <summary>The credit gate: in Elysium, kills by nobody, by a puppet or by a non-player unit go
        /// through the assist rule.</summary>
        bool ElyCredit(Unit killer, bool credit)
        {
            // Outside Elysium, for non-Elysium enemies, or when credit is already denied, the
            // input passes straight through.
            if (!credit || World.Map != MapId.Elysium || !IsEly) return credit;
            if ((object)killer == null || puppet) return ElyRule.Assist(this);
            // Kills by the player or by any player-team unit keep their credit; every other killer
            // goes to the assist rule.
            if (killer is Player || killer.team == Team.Player) return credit;
            return ElyRule.Assist(this);
        }

        /// <summary>Whether a stance turn may be played on this saint now; relaxed only rules out a wind-up or lunge.</summary>
        internal bool ElyTurnSafe(bool relaxed)
        {
            // Never while dead, puppeted, an illusion or in a soul mode, nor while busy, rolling,
            // airborne, burrowed or emerging.
            if (dead || puppet || illusion || soulMode != 0) return false;
            if (busy || rolling || airborne || burrowed || emergeT > 0f) return false;
            // Relaxed mode stops here, so stun, knockdown and stagger do not block the turn.
            if (relaxed) return st != S.Windup && st != S.Lunge;
            if (Stunned || knockdownT > 0f || staggerT > 0f) return false;
            // Strict mode allows only these four calm states.
            return st == S.Idle || st == S.Chase || st == S.Recover || st == S.Return;
        }

        internal void ElyTurnHoldAttacks(float secs)
        {
            // Raises each cooldown to at least secs and never shortens a longer one.
            if (atkCd < secs) atkCd = secs;
            if (sigCd < secs) sigCd = secs;
            if (specialAtkCd < secs) specialAtkCd = secs;
        }

        // ------------------------------------------------------------------ the Jest

        float GoblinEscapesIn => goblinSeenAt < 0f ? -1f : Mathf.Max(0f, GoblinChase - (goblinClock - goblinSeenAt));
        /// <summary>
        /// Before a sighting, leaving starts once goblinClock passes GoblinLinger; after a
        /// sighting, once more than GoblinChase seconds have passed since goblinSeenAt.
        /// </summary>
        bool GoblinLeaving => goblinSeenAt >= 0f ? (goblinClock - goblinSeenAt) > GoblinChase : goblinClock > GoblinLinger;

        /// <summary>Distance to the host's own hero or the NEAREST remote one, a huge value with nobody around.</summary>
        static float LocalOrRemoteHeroDistance(Vector3 at)
        {
            // Compares squared distances and takes one square root at the end; with no live hero
            // it returns the root of float.MaxValue.
            float best = float.MaxValue;
            Player mine = Player.I;
            if (mine && !mine.dead) best = (mine.Pos - at).sqrMagnitude;
            // Dead or destroyed remotes are skipped.
            foreach (RemotePlayer rp in Net.Remotes.Values) if (rp && !rp.dead) best = Mathf.Min(best, (rp.Pos - at).sqrMagnitude);
            return Mathf.Sqrt(best);
        }

        void GoblinTick(float dt)
        {
            // goblinClock is the goblin's own timer that sighting and leaving are measured
            // against.
            goblinClock += dt;
            // The banner, log and sounds play only on the first tick.
            if (!goblinAnnounced)
            {
                goblinAnnounced = true;
                string zone = World.ZoneName(Pos);
                Hud.EventBanner("n_goblin", "TREASURE GOBLIN!", "Something giggles in " + zone + "... follow the gold!", GoblinGold);
                Hud.Log("A Treasure Goblin is loose in " + zone + "! Catch it before it escapes.", GoblinGold);
                Sfx.Play("rare", 1f, 0f);
                Sfx.Play("giggle", EmergeDur, 0.03f);
            }
            float dist = LocalOrRemoteHeroDistance(Pos);
            // The first hero within 14 m triggers the sighting, passed as not caused by the local
            // player.
            if (goblinSeenAt < 0f && dist < 14f) GoblinSighted(false);
            // Chatter decays toward 0 at 1.6 per second. The body rig is looked up lazily,
            // inactive children included, and decay starts the frame after it is found.
            if (goblinBody != null) goblinBody.chatter = Mathf.MoveTowards(goblinBody.chatter, 0f, dt * 1.6f);
            else if (visual != null) goblinBody = visual.GetComponentInChildren<MobHumanoidBodyRig>(true);
            // Gold footprints: one every so often while it's actually moving, never while standing still.
            Vector3 vflat = vel; vflat.y = 0f; float vSq = vflat.sqrMagnitude;
            // Moving means a flat speed above the square root of 2, about 1.41.
            if (vSq > 2f)
            {
                Vector3 dir = vflat / Mathf.Sqrt(vSq);
                // Horizontal perpendicular to the heading, used to step prints left and right.
                Vector3 side = new Vector3(dir.z, 0f, -dir.x);
                // The print timer drains by distance travelled rather than time, so a print lands
                // every 0.42 units at any speed; goblinFoot flips sign to alternate feet.
                goblinPrintT -= dt * Mathf.Sqrt(vSq);
                if (goblinPrintT <= 0f)
                {
                    goblinPrintT = 0.42f;
                    goblinFoot = -goblinFoot;
                    Vector3 p = Pos + side * goblinFoot * 0.1f - dir * 0.1f;
                    GoblinPrint.Spawn(p, dir, 0.36f);
                    // The glow is added only when the cosmetic budget allows it at that spot.
                    if (CosmeticFxBudget.TrySpend(p, 1))
                        Fx.Glow(p + Vector3.up * 0.05f, GoblinGold, 1, 0.08f, 0.6f, 0.07f, 0.8f);
                }
                if (AmbientFx(ref ambientFxA, 0.16f, dt, 2))
                    Fx.Burst(Pos + Vector3.up * height * 1.08f - transform.forward * 0.32f, Random.value < 0.75f ? GoblinGold : Art.Hex("fff1b0"), 2, 3.2f, 0.10f, 0.75f, 1.4f);
                if (AmbientFx(ref ambientFxB, 0.05f, dt, 1))
                    Fx.Magic(Pos + Vector3.up * height * 0.9f - transform.forward * 0.4f, GoblinGold, 1, VesselBlowTime, 0.4f, 0.08f);
                goblinCoinT -= dt;
                Player mine = Player.I;
                // Coins drop only after a sighting and while the local hero is alive within 30 m
                // (900 is 30 squared), every 1.4 to 2.2 s.
                if (goblinCoinT <= 0f && goblinSeenAt >= 0f && mine && !mine.dead && (mine.Pos - Pos).sqrMagnitude < 900f)
                {
                    goblinCoinT = Random.Range(1.4f, 2.2f);
                    LootDrop.SpawnGold(Pos - dir * 0.6f, Loot.GoldAmount(level, 1f, 2f), "goblin", 0);
                    Snd("gold", VesselBlowTime, VesselLungeTime);
                }
                goblinGiggleT -= dt;
                // While moving it giggles every 3.5 to 6 s, and only with a hero within 22 m.
                if (goblinGiggleT <= 0f && dist < 22f)
                {
                    goblinGiggleT = Random.Range(3.5f, 6f);
                    GoblinGiggle(0.75f);
                }
            }
            else if (goblinSeenAt < 0f)
            {
                // Unseen and standing still, it gives a faint glow, and its rarer giggles play
                // only with a hero closer than RmSeen.
                if (AmbientFx(ref ambientFxA, 0.03f, dt, 1))
                    Fx.Glow(Pos + Vector3.up * height * 1.05f - transform.forward * 0.3f, GoblinGold, 1, VesselLungeTime, 0.5f, 0.08f, 0.8f);
                goblinGiggleT -= dt;
                if (goblinGiggleT <= 0f)
                {
                    goblinGiggleT = Random.Range(7f, RmWideAfter);
                    if (dist < RmSeen) GoblinGiggle(0.5f);
                }
            }
        }

        void GoblinStruck(Hit h)
        {
            // Only direct hero hits on the Vagrant count as a sighting, with byMe true when the
            // local player struck it. A flat hit direction longer than 0.1 is stored with its time
            // for GoblinShot.
            if (rareId == RareId.Vagrant && !h.isDot && HeroHit(h.source))
            {
                GoblinSighted(h.source == Player.I);
                Vector3 gsd = h.dir; gsd.y = 0f;
                if (gsd.sqrMagnitude > 0.01f) { goblinStruckDir = gsd.normalized; goblinStruckAt = Time.time; }
            }
            // DoTs never spill gold or sparkle; a direct hit goes on only when the random roll
            // falls below VesselBlowTime.
            if (h.isDot || Random.value >= VesselBlowTime) return;
            Fx.Burst(Pos + Vector3.up * height, GoblinGold, 6, 4f, 0.10f, 0.6f, 1.3f);
            // The burst shows for any source, but gold drops only for player hits.
            if (h.source is Player) LootDrop.SpawnGold(Pos, Loot.GoldAmount(level, 2f, 4f), "goblin", 0);
            if (rareId == RareId.Vagrant && Random.value < 0.4f) GoblinGiggle(0.7f);
        }

        /// <summary>Noticing happens only once: it giggles, floats a taunt and shows the tip to a nearby hero.</summary>
        void GoblinSighted(bool byMe)
        {
            // The sighting is recorded once; later calls do nothing.
            if (goblinSeenAt >= 0f) return;
            goblinSeenAt = goblinClock;
            GoblinGiggle(1f);
            Hud.Float(Pos + Vector3.up * (height + 0.5f), "hee hee!", GoblinGold, 1f);
            if (Player.I && (byMe || (Player.I.Pos - Pos).sqrMagnitude < 324f))     // 18m: close enough to see the scare
                Hud.Tip("goblin", "TREASURE GOBLIN", "It never fights back - it runs, and opens a portal soon after it sees you. Catch it: Legendaries, always a Mythic, sometimes a Relic.", "ffe08a");
        }

        /// <summary>
        /// True for 2 s after the last hit direction stored on the Vagrant.
        /// </summary>
        bool GoblinShot => rareId == RareId.Vagrant && Time.time - goblinStruckAt < 2f;

        void GoblinGiggle(float vol)
        {
            // Also sets the body's chatter to full, which GoblinTick then decays.
            Snd("giggle", vol, 0.06f);
            if (goblinBody != null) goblinBody.chatter = 1f;
        }
    }
}
