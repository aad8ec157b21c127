/*
 * Routes every Lode-Kind enemy to its family's handlers for stats, visuals, chase, damage, flair,
 * ecosystem, death and network stance, and falls back to generic rigs and placeholder attacks when
 * no family claims a kind. FamilyOf maps a kind to one of seven families, and the routers switch
 * on that result, so a kind with no case there skips every family handler. Rare overlays such as
 * LodeRareWire, LodeRareChase and LodeRareDamage get the first chance on most paths, ahead of the
 * family. The static lodeArcBusy flag is shared by every field-reaction hit. The Beyond section
 * chains the Ely, Lode, Amber and Rift tables ahead of its own later-tier stats and rare specials.
 */
using UnityEngine;

// THE LODESTAR REACHES — Lode-Kind routing: families, net stance bits,
// placeholder attacks for kinds no family owns yet, and the Beyond tables.
namespace Jalsafen
{
    public partial class Enemy
    {
        // ----------------------------------------------------------------
        // PUBLIC HOOKS
        // ----------------------------------------------------------------

        // Field reactions to a hit on `target`: fire detonates a burn wire within
        // 3m, arcane near a coil point splashes to everyone around that point.
        // The busy flag stops a burst's many simultaneous AoE hits from chain-reacting.
        public static void LodeMechanicHit(Unit target, Hit hit)
        {
            // Field reactions fire only in the Lodestar Reaches and only for direct hits with a
            // target. DoT ticks, ghost sources and a reentrant call made while a reaction is
            // already running are all ignored.
            if (lodeArcBusy || !target || Ghosts.Is(hit.source) || hit.isDot || World.Map != MapId.LodestarReaches) return;
            lodeArcBusy = true; // a hit whose effect reaches back must not recurse into a second field effect at the same moment
            try
            {
                // Every active prop slot is tested, so one fire hit detonates every burn wire
                // within 3m of the target. A unit standing near two coil points gets two splashes
                // from the same arcane hit.
                for (int i = 0; i < LodeProp.Slots.Length; i++)
                {
                    LodeProp p = LodeProp.Slots[i];
                    if (!p || !p.gameObject.activeSelf) continue;
                    if (hit.element == Element.Fire && p.type == 1 && (p.Pos - target.Pos).sqrMagnitude < 9f) // burn wire
                    {
                        // The network action is sent only when both wire ids are positive, but the
                        // wire is expired in either case.
                        if (p.CasterWireId > 0 && p.WireId > 0) Net.LodePropAction(p.CasterWireId, p.WireId, 1, p.Pos, p.direction); // detonate
                        p.Expire(false); // detonate = consume
                    }
                    // The coil check uses a 6m radius around the hit target (36 = 6²), while the
                    // splash itself reaches 3m around the coil point.
                    if (hit.element == Element.Arcane && p.type == 0 && (p.Pos - target.Pos).sqrMagnitude <= 36f) // coil point
                    {
                        // 40% splash to every unit within 3m of the coil point.
                        for (int u = Unit.All.Count - 1; u >= 0; u--)
                        {
                            // The list is walked from the end, so if Damage removes an entry at or
                            // after the current index, no remaining unit is skipped.
                            Unit t = Unit.All[u];
                            if (!t || t.dead || t == target || t.isProp || Ghosts.Is(t)) continue;
                            if ((t.Pos - p.Pos).sqrMagnitude > 9f || t == hit.source) continue;
                            if (hit.source && hit.source.team == Team.Player && t.team == Team.Player) continue; // a player's own hit must never splash their own party
                            // Puppets, illusions and bound souls don't resonate.
                            if (t is Enemy lm && (lm.puppet || lm.illusion || lm.soulMode != SoulMode.None)) continue;
                            // Example: a 200 arcane hit splashes 80 to each qualifying unit, with
                            // no knock, root or stun and no sound, and it can't be blocked.
                            Hit r = hit;
                            r.amount *= 0.4f;
                            r.knock = r.root = r.stun = 0f;
                            r.unblockable = true;
                            r.sfx = "";
                            t.Damage(r);
                        }
                    }
                }
            }
            finally { lodeArcBusy = false; }
        }

        /// <summary>
        /// This range test assumes every Lode kind sits between Scrapling and LodeMonolith in the
        /// EnemyKind enum.
        /// </summary>
        public static bool IsLodeKind(EnemyKind k) { return k >= EnemyKind.Scrapling && k <= EnemyKind.LodeMonolith; }
        /// <summary>
        /// Same ordering rule for rares: Gravemoor through Gloamhull must stay contiguous.
        /// </summary>
        public static bool IsLodeRare(RareId r) { return r >= RareId.Gravemoor && r <= RareId.Gloamhull; }
        /// <summary>
        /// This uses the same range test as IsLodeKind, applied to this enemy's own kind.
        /// </summary>
        public bool IsLode { get { return kind >= EnemyKind.Scrapling && kind <= EnemyKind.LodeMonolith; } }

        // Family of any Lode kind (None for non-Lode kinds).
        // One switch keeps the routers one-liners.
        public static LodeFamily FamilyOf(EnemyKind k)
        {
            // A kind inside the Lode range that has no case here maps to None. The routers then
            // skip it: LodeOwns returns false, so it uses the placeholder chase, and LodeVisual
            // builds the generic rig.
            switch (k)
            {
                case EnemyKind.Scrapling:
                case EnemyKind.Lodehound:
                case EnemyKind.Hookwright:
                case EnemyKind.Anchorite: return LodeFamily.Moorings;
                case EnemyKind.Ironshoal:
                case EnemyKind.FathomRay:
                case EnemyKind.Orehusk:
                case EnemyKind.BristleCrown: return LodeFamily.Filing;
                case EnemyKind.Coilsprout:
                case EnemyKind.Rodtender:
                case EnemyKind.GalvanicHeron:
                case EnemyKind.DynamoOx: return LodeFamily.Coil;
                case EnemyKind.Borealing:
                case EnemyKind.AuroraKite:
                case EnemyKind.PolarRam:
                case EnemyKind.Veilspinner:
                case EnemyKind.Sparkfall: return LodeFamily.Aurora;
                case EnemyKind.Counterpoise:
                case EnemyKind.PlumbAcolyte:
                case EnemyKind.Gimbal:
                case EnemyKind.Underhang:
                case EnemyKind.Crucibler:
                case EnemyKind.Ironclad: return LodeFamily.City;
                case EnemyKind.Scrapgnaw:
                case EnemyKind.Riggeress:
                case EnemyKind.Remora:
                case EnemyKind.Ballastback:
                case EnemyKind.GorgedScrapgnaw: return LodeFamily.Wreck;
                case EnemyKind.WanderingMonolith:
                case EnemyKind.LodeMonolith: return LodeFamily.Monolith;
                default: return LodeFamily.None;
            }
        }
        /// <summary>
        /// This is recomputed from kind on every read, with nothing cached.
        /// </summary>
        public LodeFamily LodeFam { get { return FamilyOf(kind); } }

        // Threat weight for the ecosystem census; non-Lode kinds weigh 0.
        public static int LodeBaseWeight(EnemyKind k)
        {
            // Sparkfall is a Lode kind but weighs 0, so it adds nothing to the census. Unlisted
            // Lode kinds such as Hookwright fall to the default and weigh 3.
            switch (k)
            {
                case EnemyKind.Sparkfall: return 0;
                case EnemyKind.Scrapling:
                case EnemyKind.Coilsprout:
                case EnemyKind.Borealing:
                case EnemyKind.PlumbAcolyte:
                case EnemyKind.Scrapgnaw:
                case EnemyKind.Remora: return 1;
                case EnemyKind.Ironshoal: return 2;
                case EnemyKind.Anchorite:
                case EnemyKind.BristleCrown:
                case EnemyKind.DynamoOx:
                case EnemyKind.Counterpoise:
                case EnemyKind.Gimbal:
                case EnemyKind.Ironclad:
                case EnemyKind.GorgedScrapgnaw: return 5;
                case EnemyKind.Ballastback: return 6;
                case EnemyKind.WanderingMonolith: return 8;
                case EnemyKind.LodeMonolith: return 9;
                default: return IsLodeKind(k) ? 3 : 0;
            }
        }

        // Remembers the last knock hit and when it landed.
        public void NoteLodeKnock(Hit h) { lodeKnockHit = h; lodeKnockT = UnityEngine.Time.time; }
        /// <summary>
        /// This returns the stance nibble last read by NetStance, bits 4–7 of the incoming int.
        /// </summary>
        public int LodeStanceIn { get { return lodeStanceIn; } }

        // ----------------------------------------------------------------
        // NET STANCE — one int
        // ----------------------------------------------------------------
        public int StanceFlags()
        {
            // Layout: burden (clamped 0–5) in bits 8–10, the chosen flag in bit 11, the low four
            // bits of the family stance in 12–15, lodeborn in bit 16, and plates (clamped 0–4) in
            // 17–19. Example: burden 3, chosen, stance 5, plates 2 gives 768 + 2048 + 20480 +
            // 262144 = 285440.
            if (!IsLode) return 0;
            int b = Mathf.Clamp(lodeBurden, 0, 5) << 8;
            if (LodeChosen) b |= 1 << 11;
            b |= (FamilyStance() & 15) << 12;
            if (lodeborn) b |= 1 << 16;
            b |= Mathf.Clamp(lodePlates, 0, 4) << 17;
            return b;
        }

        /// <summary>
        /// Reads burden from bits 0–2 (capped at 5), the chosen flag from bit 3, the stance from
        /// bits 4–7, lodeborn from bit 8 and plates from bits 9–11 (capped at 4). A burden of 5
        /// marks the enemy ascended.
        /// </summary>
        public void NetStance(int bits)
        {
            if (!IsLode) return;
            lodeBurden = Mathf.Min(5, bits & 7);
            lodeAscended = lodeBurden >= 5;
            lodeborn = (bits & (1 << 8)) != 0;
            bool ch = (bits & (1 << 3)) != 0;
            // The lease starts only on a false-to-true change, so repeated updates that keep the
            // flag set do not extend it.
            if (ch && !lodeChosenReplica) lodeChosenLease = Time.time + 8f; // a freshly replicated choice gets an 8s lease
            lodeChosenReplica = ch;
            if (!ch) { lodeChosenLease = 0f; lodeChosenBy = null; lodeChosenUntil = 0f; }
            lodePlates = Mathf.Min(4, (bits >> 9) & 7);
            lodeStanceIn = (bits >> 4) & 15;
            // The stance is applied before LodeWeight, so the weight is computed from the new
            // stance state.
            ApplyFamilyStance(lodeStanceIn); // rares take the bits first
            LodeWeight();
        }

        // Stance bits from the rare wire or the family. Unknown family → 0.
        int FamilyStance()
        {
            // When the rare wire yields a value, it replaces the family stance entirely.
            int ri; if (LodeRareWire(out ri)) return ri;
            switch (LodeFam)
            {
                case LodeFamily.Moorings: return MooringsStance();
                case LodeFamily.Filing: return FilingStance();
                case LodeFamily.Coil: return CoilStance();
                case LodeFamily.Aurora: return AuroraStance();
                case LodeFamily.City: return CityStance();
                case LodeFamily.Wreck: return WreckStance();
                case LodeFamily.Monolith: return MonolithStance();
            }
            return 0;
        }

        void ApplyFamilyStance(int bits)
        {
            // When the rare handler accepts the bits, the family never sees them.
            if (LodeApplyRareWire(bits)) return;
            switch (LodeFam)
            {
                case LodeFamily.Moorings: MooringsApplyStance(bits); break;
                case LodeFamily.Filing: FilingApplyStance(bits); break;
                case LodeFamily.Coil: CoilApplyStance(bits); break;
                case LodeFamily.Aurora: AuroraApplyStance(bits); break;
                case LodeFamily.City: CityApplyStance(bits); break;
                case LodeFamily.Wreck: WreckApplyStance(bits); break;
                case LodeFamily.Monolith: MonolithApplyStance(bits); break;
            }
        }

        // ----------------------------------------------------------------
        // FAMILY DISPATCH
        // ----------------------------------------------------------------
        static bool LodeDef(EnemyKind k, out EnemyDef d)
        {
            // Non-Lode kinds map to None, so they return false with a default def and BeyondDef
            // moves on to the next table.
            switch (FamilyOf(k))
            {
                case LodeFamily.Moorings: return MooringsDef(k, out d);
                case LodeFamily.Filing: return FilingDef(k, out d);
                case LodeFamily.Coil: return CoilDef(k, out d);
                case LodeFamily.Aurora: return AuroraDef(k, out d);
                case LodeFamily.City: return CityDef(k, out d);
                case LodeFamily.Wreck: return WreckDef(k, out d);
                case LodeFamily.Monolith: return MonolithDef(k, out d);
            }
            d = default(EnemyDef); return false;
        }

        /// <summary>
        /// This hands off only for rares in the Gravemoor–Gloamhull range and reports false for all
        /// others.
        /// </summary>
        static bool LodeRare(RareId r, out RareDef d)
        {
            if (IsLodeRare(r)) return LodeRareDef(r, out d);
            d = default(RareDef); return false;
        }

        /// <summary>
        /// When this is false, LodeChase uses the placeholder chase even if the kind has a family.
        /// </summary>
        static bool LodeOwns(EnemyKind k)
        {
            switch (FamilyOf(k))
            {
                case LodeFamily.Moorings: return MooringsOwns(k);
                case LodeFamily.Filing: return FilingOwns(k);
                case LodeFamily.Coil: return CoilOwns(k);
                case LodeFamily.Aurora: return AuroraOwns(k);
                case LodeFamily.City: return CityOwns(k);
                case LodeFamily.Wreck: return WreckOwns(k);
                case LodeFamily.Monolith: return MonolithOwns(k);
            }
            return false;
        }

        // variant 0 common,1 elite,3 rare,4 corrupted — the colour axis
        int LodeVariant { get { return rare ? 3 : corrupted ? 4 : elite ? 1 : 0; } }

        // ----------------------------------------------------------------
        // RIG HOSTS
        // ----------------------------------------------------------------
        bool LodeVisual(float scale)
        {
            // LodeInit runs before anything else, so both rare and family visuals see initialized
            // state.
            LodeInit();
            // A rare visual that succeeds skips the family and generic rigs.
            if (rare && IsLodeRare(rareId) && LodeRareVisual(scale)) return true;
            bool owned = false;
            switch (LodeFam)
            {
                case LodeFamily.Moorings: owned = MooringsVisual(scale); break;
                case LodeFamily.Filing: owned = FilingVisual(scale); break;
                case LodeFamily.Coil: owned = CoilVisual(scale); break;
                case LodeFamily.Aurora: owned = AuroraVisual(scale); break;
                case LodeFamily.City: owned = CityVisual(scale); break;
                case LodeFamily.Wreck: owned = WreckVisual(scale); break;
                case LodeFamily.Monolith: owned = MonolithVisual(scale); break;
            }
            // A family counts as handled only if it returned true and also left crig set.
            // Otherwise the generic rig replaces it.
            if (owned && crig) return true; // the family hull
            // no family rig → the generic rig
            crig = LodeGenericRig.Build(visual, kind, def.radius, def.height, scale, LodeVariant);
            // This always returns true, because the generic rig covers every Lode kind.
            return true;
        }

        // ----------------------------------------------------------------
        // CHASE
        // ----------------------------------------------------------------
        void LodeChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // sigCd counts down on every chase tick, whichever handler takes over below.
            sigCd -= dt;
            // While the highway timer is running, speed rises 15%, and this also applies to rares
            // and placeholder kinds.
            if (Time.time < lodeHighwayUntil) spdMul *= 1.15f;
            // A rare chase that returns true consumes the tick, and no family or placeholder logic
            // runs.
            if (rare && IsLodeRare(rareId) && LodeRareChase(target, to, dist, dt, ref desired, ref spdMul)) return;
            // Both LodeOwns and the switch derive the family from kind, so an owned kind always
            // reaches its family's case and returns.
            if (LodeOwns(kind))
            {
                switch (LodeFam)
                {
                    case LodeFamily.Moorings: MooringsChase(target, to, dist, dt, ref desired, ref spdMul); return;
                    case LodeFamily.Filing: FilingChase(target, to, dist, dt, ref desired, ref spdMul); return;
                    case LodeFamily.Coil: CoilChase(target, to, dist, dt, ref desired, ref spdMul); return;
                    case LodeFamily.Aurora: AuroraChase(target, to, dist, dt, ref desired, ref spdMul); return;
                    case LodeFamily.City: CityChase(target, to, dist, dt, ref desired, ref spdMul); return;
                    case LodeFamily.Wreck: WreckChase(target, to, dist, dt, ref desired, ref spdMul); return;
                    case LodeFamily.Monolith: MonolithChase(target, to, dist, dt, ref desired, ref spdMul); return;
                }
            }
            // This is reached when the kind is not owned, or when its family is None.
            LodePlaceholderChase(target, to, dist, dt, ref desired, ref spdMul);
        }

        // Generic chase for Lode kinds no family owns yet.
        void LodePlaceholderChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // With zero speed or zero damage, the enemy stops moving. With zero damage it also
            // never attacks. With zero speed but positive damage, it still attacks from where it
            // stands.
            if (def.speed <= 0f || def.dmg <= 0f)
            {
                desired = Vector3.zero; spdMul = 0f;
                if (def.dmg <= 0f) return;
            }
            // Ranged and Support archetypes kite; every other archetype closes in.
            bool stand = def.arch == Archetype.Ranged || def.arch == Archetype.Support;
            // Reach counts the target's radius, so larger players are engaged from farther away.
            bool react = dist <= attackRange + target.radius;
            // An attack needs the cooldown spent, the target in reach and a token from
            // BeyondToken. Without a token, the enemy just keeps moving.
            if (atkCd <= 0f && react && BeyondToken())
            {
                LodePlaceholderAttack(target, dist);
                return;
            }
            if (def.speed <= 0f) return;
            // The kite band scales with range: range 12 gives 6.6–10.8m, and range 4 hits the
            // floors of 3–5m.
            desired = stand ? Kite(to, dist, Mathf.Max(3f, attackRange * 0.55f), Mathf.Max(5f, attackRange * 0.9f), dt, ref spdMul) : Approach(to, dist, attackRange, dt, ref spdMul);
        }

        /// <summary>
        /// Each branch passes the same damage multiplier and knock to LodeDealAttackHit as to its
        /// local closure, so the two must be tuned together.
        /// </summary>
        void LodePlaceholderAttack(Player target, float dist)
        {
            // The telegraph colour is read once, before the archetype switch.
            Color col = TgColor;
            switch (def.arch) // every archetype gets an attack
            {
                case Archetype.Lunge:
                {
                    // BeginAttack runs first because the rectangle uses the lockDir it sets.
                    BeginAttack(target.Pos - Pos);
                    Vector3 o = Pos;
                    Vector3 d = lockDir;
                    // Cap reach to Nav.OpenLength so the lunge never commits into a ledge void; never below 1m unless the reach itself is shorter.
                    float len = Mathf.Min(attackRange + 5f, dist + 1.5f);
                    // The width covers the body plus 0.3m, with a 1.2m floor. Example: radius 0.65
                    // gives 1.6m.
                    float wid = Mathf.Max(1.2f, radius * 2f + 0.3f);
                    // Example for the length: range 3.4 at distance 2 gives min(8.4, 3.5) = 3.5m
                    // before the open-ground clamp.
                    if (Nav.SafeOn) len = Mathf.Max(Mathf.Min(1f, len), Mathf.Min(len, Nav.OpenLength(o, d, len, navSize)));
                    // The closure captures o, d, len and wid at telegraph time, so the damage zone
                    // stays where it was shown even if the enemy moves.
                    tg = Telegraph.Rect(o, d, len, wid, 0.7f, col, () =>
                    {
                        Player pl = Player.I;
                        if (pl.dead) return;
                        Vector3 rel = pl.Pos - o;
                        float along = Vector3.Dot(rel, d);
                        float across = (rel - d * along).magnitude;
                        // The hit test widens the rectangle by the enemy's radius on each side and
                        // lets it start one radius behind the origin.
                        if (along >= -radius && along <= len && across <= wid * 0.5f + radius)
                        {
                            // The closure only tests Player.I, the local player.
                            pl.Damage(new Hit(this, Dmg(1.1f), Element.Physical, 7f, d));
                            // A player left standing in a void after the hit is moved back onto
                            // walkable ground.
                            if (Nav.SafeOn && Nav.InVoid(pl.Pos)) Nav.RecoverSteps(pl.Pos, 48);
                        }
                    }, this, LodeDealAttackHit(1.1f, 7f, 0f, d, false));
                    break;
                }
                case Archetype.Slam:
                {
                    BeginAttack(target.Pos - Pos);
                    // The slam lands up to 0.5m beyond attack range along the locked direction,
                    // flattened to ground height.
                    Vector3 c = Pos + lockDir * Mathf.Min(dist, attackRange + 0.5f);
                    c.y = 0f;
                    // The radius is clamped to 2–3.6m. Example: radius 1.35 gives 2.75, and the
                    // damage check adds 0.3m.
                    float r = Mathf.Clamp(radius + 1.4f, 2f, 3.6f);
                    tg = Telegraph.Circle(c, r, 0.95f, col, () => DamageNear(c + Vector3.up * 0.5f, r + 0.3f, Dmg(1.25f), 8f, false, 0f, 0f), this, LodeDealAttackHit(1.25f, 8f, 0f, null, false));
                    break;
                }
                case Archetype.Hop:
                {
                    BeginAttack(target.Pos - Pos);
                    // A hop lands on where the target stood when the attack began, not on where it
                    // will move.
                    Vector3 c = target.Pos;
                    c.y = 0f;
                    // The 1.4m floor keeps small hoppers from having a tiny landing zone. Example:
                    // radius 0.5 gives 1.4m.
                    float r = Mathf.Max(1.4f, radius + 0.9f);
                    tg = Telegraph.Circle(c, r, 0.55f, col, () => DamageNear(c + Vector3.up * 0.5f, r + 0.3f, Dmg(1f), 4f, false, 0f, 0f), this, LodeDealAttackHit(1f, 4f, 0f, null, false));
                    break;
                }
                default: // ranged: a circle on the target's lead
                {
                    BeginAttack(target.Pos - Pos);
                    // The circle leads the target by 0.3s of its velocity. Example: moving at 6
                    // m/s, it lands 1.8m ahead.
                    Vector3 c = target.Pos + target.vel * 0.3f;
                    c.y = 0f;
                    // The damage radius of 2.1m is 0.3m wider than the drawn 1.8m circle, which
                    // matches the margin in the other branches.
                    tg = Telegraph.Circle(c, 1.8f, 0.85f, col, () => DamageNear(c + Vector3.up * 0.5f, 2.1f, Dmg(0.9f), 3f, false, 0f, 0f), this, LodeDealAttackHit(0.9f, 3f, 0f, null, false));
                    break;
                }
            }
        }

        // ----------------------------------------------------------------
        // HOLD
        // ----------------------------------------------------------------
        bool LodeHold(float dt)
        {
            // Dormant Lodes and the bound monolith hold their pose.
            if (lodeDormant || kind == EnemyKind.LodeMonolith) { SetAnim(0f); return true; }
            // An idle or returning Wandering Monolith never moves. It only aggros when the local
            // player, alive and not a ghost, is inside aggro range and CanJoinFight allows it.
            if (kind == EnemyKind.WanderingMonolith && (st == S.Idle || st == S.Return))
            {
                Player pl = Player.I;
                if (pl && !pl.dead && !pl.ghost && (pl.Pos - Pos).sqrMagnitude < def.aggro * def.aggro && CanJoinFight()) Aggro();
                SetAnim(0f); return true;
            }
            // An ecosystem hold takes priority over the busy check.
            if (LodeEcoHold(dt)) return true;
            // A return of false means the enemy is not held this frame.
            if (!busy) return false;
            SetAnim(0f);
            return true;
        }

        // ----------------------------------------------------------------
        // HURT PATH
        // ----------------------------------------------------------------
        void LodeDamage(ref Hit h)
        {
            // Plates come first and scale by 12% each, with a floor of 0.1. Example: 2 plates give
            // ×0.76, and 4 plates give ×0.52.
            if (lodePlates > 0)
            {
                h.amount *= Mathf.Max(0.1f, 1f - lodePlates * 0.12f);
                // A hit with knock of 6 or more sheds one plate and spawns a Scrapling 2m behind
                // the enemy, once per hit.
                if (h.knock >= 6f)
                {
                    lodePlates--;
                    LodeSpawn(EnemyKind.Scrapling, Pos - transform.forward * 2f, 1f); // a shed plate spawns a Scrapling
                }
            }
            // A linked shroud's shield absorbs damage first until it runs dry.
            if (lodeShroud != null && !lodeShroud.dead && Time.time < lodeShroud.lodeUntil)
            {
                // Example: a 100 hit against a 30 shield leaves 70. The shield drops to 0, and the
                // link is cleared on both sides.
                float take = Mathf.Min(h.amount, Mathf.Max(0f, lodeShroud.lodeShield));
                h.amount -= take; lodeShroud.lodeShield -= take;
                if (lodeShroud.lodeShield <= 0f) { lodeShroud.lodeUntil = 0f; lodeShroud.lodeHost = null; lodeShroud = null; }
            }
            // Exposed Lodes take extra damage (not the Wandering Monolith).
            if (Time.time < lodeExpose && kind != EnemyKind.WanderingMonolith) h.amount *= (kind == EnemyKind.Gimbal || kind == EnemyKind.Ironclad) ? 1.4f : 1.3f;
            // A busy Scrapgnaw takes extra damage.
            if (kind == EnemyKind.Scrapgnaw && busy) h.amount *= 1.3f;
            // A moored Lode near an anchoring Anchorite passes 30% of each hit to it.
            if (LodeMoored && h.amount > 0f && kind != EnemyKind.Anchorite)
            {
                // Order matters: the split sees damage already reduced by plates and shroud and
                // raised by exposure. Example: 100 with 2 plates and exposure gives 98.8, so 29.64
                // goes to the Anchorite and 69.16 stays.
                Enemy ac = LodeHeavy(6f, EnemyKind.Anchorite);
                if (ac && Time.time < ac.lodeAnchor)
                {
                    // The shared portion drops knock and stun, so the Anchorite isn't staggered by
                    // hits on others.
                    Hit share = h; share.amount = h.amount * 0.3f; share.knock = share.stun = 0f; // a shared link, not an independent blow
                    h.amount *= 0.7f;
                    ac.Damage(share);
                }
            }
            // Rare overlays react first.
            if (rare && IsLodeRare(rareId)) LodeRareDamage(ref h);
            // The family handler runs last and sees the hit after every shared adjustment and any
            // rare overlay.
            switch (LodeFam)
            {
                case LodeFamily.Moorings: MooringsDamage(ref h); break;
                case LodeFamily.Filing: FilingDamage(ref h); break;
                case LodeFamily.Coil: CoilDamage(ref h); break;
                case LodeFamily.Aurora: AuroraDamage(ref h); break;
                case LodeFamily.City: CityDamage(ref h); break;
                case LodeFamily.Wreck: WreckDamage(ref h); break;
                case LodeFamily.Monolith: MonolithDamage(ref h); break;
            }
        }

        /// <summary>
        /// Common flair runs before the family flair on every tick, and the ecosystem tick comes
        /// after both.
        /// </summary>
        void LodeFlair(float dt)
        {
            LodeCommonFlair(dt);
            switch (LodeFam)
            {
                case LodeFamily.Moorings: MooringsFlair(dt); break;
                case LodeFamily.Filing: FilingFlair(dt); break;
                case LodeFamily.Coil: CoilFlair(dt); break;
                case LodeFamily.Aurora: AuroraFlair(dt); break;
                case LodeFamily.City: CityFlair(dt); break;
                case LodeFamily.Wreck: WreckFlair(dt); break;
                case LodeFamily.Monolith: MonolithFlair(dt); break;
            }
            // The ecosystem only runs on a real, idle Lode in the Reaches —
            // never a puppet, illusion or bound soul.
            if (!puppet && !illusion && soulMode == SoulMode.None && (st == S.Idle || st == S.Return) && World.Map == MapId.LodestarReaches) LodeEco(dt);
        }

        // ----------------------------------------------------------------
        // ECOSYSTEM — per-family eco ticks
        // ----------------------------------------------------------------
        void LodeFamilyEco(float dt)
        {
            // Only the family handler runs here, so kinds with no family get no per-family eco
            // tick.
            switch (LodeFam)
            {
                case LodeFamily.Moorings: MooringsEco(dt); break;
                case LodeFamily.Filing: FilingEco(dt); break;
                case LodeFamily.Coil: CoilEco(dt); break;
                case LodeFamily.Aurora: AuroraEco(dt); break;
                case LodeFamily.City: CityEco(dt); break;
                case LodeFamily.Wreck: WreckEco(dt); break;
                case LodeFamily.Monolith: MonolithEco(dt); break;
            }
        }

        // ----------------------------------------------------------------
        // DEATH
        // ----------------------------------------------------------------
        bool LodeDieEarly()
        {
            // This returns the family's answer, and kinds with no family report false.
            switch (LodeFam)
            {
                case LodeFamily.Moorings: return MooringsDieEarly();
                case LodeFamily.Filing: return FilingDieEarly();
                case LodeFamily.Coil: return CoilDieEarly();
                case LodeFamily.Aurora: return AuroraDieEarly();
                case LodeFamily.City: return CityDieEarly();
                case LodeFamily.Wreck: return WreckDieEarly();
                case LodeFamily.Monolith: return MonolithDieEarly();
            }
            return false;
        }

        /// <summary>
        /// The credit flag passes unchanged to the family handler.
        /// </summary>
        void LodeDie(bool credit)
        {
            switch (LodeFam)
            {
                case LodeFamily.Moorings: MooringsDie(credit); break;
                case LodeFamily.Filing: FilingDie(credit); break;
                case LodeFamily.Coil: CoilDie(credit); break;
                case LodeFamily.Aurora: AuroraDie(credit); break;
                case LodeFamily.City: CityDie(credit); break;
                case LodeFamily.Wreck: WreckDie(credit); break;
                case LodeFamily.Monolith: MonolithDie(credit); break;
            }
        }

        /// <summary>
        /// Outside the Reaches, or when credit is already off, the flag is returned as is.
        /// </summary>
        bool LodeCredit(Unit killer, bool credit)
        {
            if (!credit || World.Map != MapId.LodestarReaches) return credit;
            // A missing killer or a puppet victim defers to LodeRule.Assist.
            if (ReferenceEquals(killer, null) || puppet) return LodeRule.Assist(this);
            // Kills by the player or the player team keep credit, while other killers defer to
            // LodeRule.Assist.
            if (killer is Player || killer.team == Team.Player) return credit;
            return LodeRule.Assist(this);
        }

        // ----------------------------------------------------------------
        // BEYOND — later-tier kinds and rares
        // ----------------------------------------------------------------
        public static bool IsBeyond(EnemyKind k) { return k >= EnemyKind.Pathwalker; }
        /// <summary>
        /// This uses the same threshold as IsBeyond, applied to this enemy's own kind.
        /// </summary>
        bool Beyond { get { return kind >= EnemyKind.Pathwalker; } }

        /// <summary>
        /// This is null when crig is not a FluidRig.
        /// </summary>
        FluidRig Frig { get { return crig as FluidRig; } }
        /// <summary>
        /// The chord counts as taut while chordT is positive.
        /// </summary>
        public bool ChordTaut { get { return chordT > 0f; } }
        /// <summary>
        /// Returns a horizontal unit vector. Anything shorter than 0.01m falls back to world
        /// forward instead of normalizing near zero.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// The tables are tried in order: Ely, Lode, Amber, Rift, then the local cases. A kind
        /// claimed by an earlier table never reaches a later one.
        /// </summary>
        public static bool BeyondDef(EnemyKind k, out EnemyDef d)
        {
            if (ElyDef(k, out d)) return true; if (LodeDef(k, out d)) return true; if (AmberDef(k, out d)) return true; if (RiftDef(k, out d)) return true;
            switch (k)
            {
                case EnemyKind.Pathwalker:     d = new EnemyDef { name = "Pathwalker", arch = Archetype.Lunge,   hp = 900f,  dmg = 108f, speed = 7.2f, range = 3.4f,  xp = 190f, radius = 0.65f, height = 2.6f, aggro = 16f, element = Element.Arcane }; return true;
                case EnemyKind.MimicSage:      d = new EnemyDef { name = "Mimic Sage",       arch = Archetype.Support, hp = 680f,  dmg = 92f,  speed = 4.6f, range = 12f,   xp = 175f, radius = 0.6f,  height = 2.2f, aggro = 16f, element = Element.Arcane }; return true;
                case EnemyKind.Mirrorshell:    d = new EnemyDef { name = "Mirrorshell Tortoise", arch = Archetype.Slam, hp = 1900f, dmg = 112f, speed = 3.3f, range = 3.4f, xp = 270f, radius = 1.35f, height = 2.2f, aggro = 12f }; return true;
                case EnemyKind.Glasswright:    d = new EnemyDef { name = "Glasswright",     arch = Archetype.Ranged,  hp = 760f,  dmg = 96f,  speed = 4.4f, range = 11f,   xp = 180f, radius = 0.6f,  height = 1.9f, aggro = 15f, element = Element.Fire }; return true;
                case EnemyKind.PrismArcher:    d = new EnemyDef { name = "Prism Archer",     arch = Archetype.Ranged,  hp = 640f,  dmg = 100f, speed = 5.6f, range = 13f,   xp = 170f, radius = 0.5f,  height = 2.3f, aggro = 17f, element = Element.Arcane }; return true;
                case EnemyKind.BoundTwin:      d = new EnemyDef { name = "Bound Twin",       arch = Archetype.Lunge,   hp = 820f,  dmg = 98f,  speed = 8f,   range = 2.6f,  xp = 185f, radius = 0.55f, height = 2.1f, aggro = 15f, element = Element.Arcane }; return true;
                case EnemyKind.PrismSentinel:  d = new EnemyDef { name = "Prism Sentinel",   arch = Archetype.Slam,    hp = 2600f, dmg = 124f, speed = 3f,   range = 4.2f,  xp = 380f, radius = 1.5f,  height = 3.8f, aggro = 13f, element = Element.Arcane }; return true;
                case EnemyKind.Glintmagpie:    d = new EnemyDef { name = "Glintmagpie",     arch = Archetype.Hop,     hp = 420f,  dmg = 60f,  speed = 9.5f, range = 2.2f,  xp = 120f, radius = 0.5f,  height = 1.4f, aggro = 12f }; return true;
                default: d = default(EnemyDef); return false;
            }
        }
        /// <summary>
        /// The same first-match chain applies to rares, but here there is no Rift table.
        /// </summary>
        public static bool BeyondRare(RareId r, out RareDef d)
        {
            if (ElyRare(r, out d)) return true; if (LodeRare(r, out d)) return true; if (AmberRare(r, out d)) return true;
            switch (r)
            {
                case RareId.Narcissa: d = new RareDef { name = "Narcissa, the Mirror Bride", kind = EnemyKind.Pathwalker, map = MapId.Mirrormere, hpMul = 13f, dmgMul = 1.8f, scale = 1.95f, glow = new Color(1.8f, 1.1f, 1.5f), mythic = Power.NarcissaFace }; return true;
                case RareId.Vitrea:   d = new RareDef { name = "Vitrea, the Glass Queen",   kind = EnemyKind.Glasswright, map = MapId.Mirrormere, hpMul = 13f, dmgMul = 1.8f, scale = 1.9f,  glow = new Color(1.2f, 1.6f, 2f),  mythic = Power.VitreaPrism }; return true;
                default: d = default(RareDef); return false;
            }
        }

        /// <summary>
        /// Ely, Lode and the two Amber rares hand off before the busy check, so their own ticks
        /// decide how to treat windups.
        /// </summary>
        void BeyondRareTick(float dt, Player target)
        {
            if (IsElyRare(rareId)) { ElyRareTick(dt, target); return; }
            if (IsLodeRare(rareId)) { LodeRareTick(dt, target); return; }
            if (rareId == RareId.Regina || rareId == RareId.Ambrosius) { AmberRareTick(dt, target); return; }
            // The Mirrormere specials never start while the enemy is busy or winding up.
            if (busy || st == S.Windup) return;
            switch (rareId)
            {
                case RareId.Narcissa: // THE MIRROR COURT — two illusions at the target's sides
                    // specialT is reset to 13s before the court spawns.
                    if (specialT <= 0f) { specialT = 13f; MirrorCourt(target); }
                    break;
                case RareId.Vitrea: // PRISM CAGE within 14m
                    // The cage only starts with the target inside 14m, and it resets the timer to
                    // 15s before the coroutine runs.
                    if (specialT <= 0f && (target.Pos - Pos).magnitude < 14f) { specialT = 15f; StartCoroutine(GlassCage(target)); }
                    break;
            }
        }

        void MirrorCourt(Player target)
        {
            Hud.Float(Pos + Vector3.up * (height + 0.8f), "MIRROR COURT", Art.Hex("ff9ac8"), 1.1f);
            Snd("teleport", 0.8f, 0.08f);
            // The side vector is horizontal and perpendicular to the enemy-to-target line.
            Vector3 side = Vector3.Cross(Vector3.up, Flat(target.Pos - Pos));
            // The loop runs with s = −1 and s = +1, giving one illusion 6m to each side of the
            // target.
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 at = target.Pos + side * s * 6f;
                // With safe navigation on, each spot is clamped from the target's position before
                // snapping to walkable ground.
                if (Nav.SafeOn) at = Nav.ClampTeleport(target.Pos, at, NavSize.S);
                Vector3 gp = World.Resolve(World.NearestWalkable(at, 60), radius);
                Enemy ill = Spawn(EnemyKind.Pathwalker, gp, level);
                ill.illusion = true; ill.illusionLife = 11f;
                // Illusions have 1 HP, deal 45% of the caster's damage and give no XP, and they
                // last 11s.
                ill.maxHp = ill.hp = 1f; ill.dmg = dmg * 0.45f; ill.xpValue = 0;
                ill.displayName = displayName; // the illusion carries its maker's name
                if (ill.visual) ill.visual.localScale = Vector3.one * 1.3f;
                ill.SetGlow(new Color(0.9f, 0.5f, 0.75f));
                // Staggered signature cooldowns of 1–2.5s keep the two illusions from attacking
                // together.
                ill.sigCd = Random.Range(1f, 2.5f); // the array doesn't fire as a bloc
                ill.Aggro();
                ShardBurst(gp, 16);
                ImpactFlash.Spawn(gp + Vector3.up * 1.5f, Art.Hex("ff9ac8"), 1.6f, 0.12f, false);
            }
        }
    }
}
