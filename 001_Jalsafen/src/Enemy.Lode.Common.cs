/*
 * Shared Lode-ruleset behaviour for the partial Enemy class: weight and mooring state, attack
 * helpers, hit builders, mote handling, spawning, feeding and removal. LodeCommonFlair is the
 * per-frame entry. It refreshes rig visuals and counts cooldowns down, then recomputes LodeWeight
 * every quarter second so the weight rule and the pink marker follow plates, meals, burden and
 * nearby Anchorites and Remoras. Each attack helper claims a token through LodeToken and starts a
 * telegraph. The telegraph's callback deals damage through LodeHit or projectile snapshots and
 * then calls LodeFinish to enter recovery. Most ally scans walk the static Active list and filter
 * with LodePartner.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
public partial class Enemy : Unit
{
    /// <summary>
    /// Recomputes the override weight, extra weight, mooring, mote suppression and the pink marker.
    /// In the else-if chain the first matching case wins, and -1 stays when none matches, so a
    /// Borealis rare gets 0 even while an Anchorite timer runs.
    /// </summary>
    void LodeWeight()
    {
        // feared behaviour and big phenomena outrank the smallest first-place override
        LodeWeightOverride = -1;
        if (rareId == RareId.Borealis || Time.time < lodeWeightlessUntil) LodeWeightOverride = 0;
        else if (kind == EnemyKind.Anchorite && Time.time < lodeAnchor) LodeWeightOverride = 10;
        else if (kind == EnemyKind.Counterpoise && Time.time < lodeExpose) LodeWeightOverride = 3;
        else if (kind == EnemyKind.Counterpoise && lodeMode == 1) LodeWeightOverride = 8;
        // Example: 2 plates, a DynamoOx with 3 stacks, 1 meal, 0 tanks, bell on, not chosen and
        // crucible shut gives 2+3+1-0+2 = 8. Tanks subtract, so the sum can go below zero.
        LodeExtraWeight = lodePlates + (kind == EnemyKind.DynamoOx ? lodeStacks : 0)
            + lodeMeals - lodeTanks + (lodeBell ? 2 : 0) + (LodeChosen ? 2 : 0)
            + (LodeCrucibleOpen ? 4 : 0);
        // Reset before the scan, so mooring holds only while some ally Anchorite with a live
        // anchor timer stands within 6 units (36 is the squared distance).
        LodeMoored = false;
        for (int i = 0; i < Active.Count; i++)
        {
            var e = Active[i];
            // This filter is looser than LodePartner: puppets still count here.
            if (!e || e == this || e.dead || e.illusion
                || e.soulMode != SoulMode.None || e.isProp || e.ownerId != ownerId) continue;
            if (e.kind == EnemyKind.Anchorite && Time.time < e.lodeAnchor
                && (e.Pos - Pos).sqrMagnitude <= 36f) LodeMoored = true;
            // Each Remora attached to this enemy adds one to the extra weight.
            if (e.kind == EnemyKind.Remora && e.lodeHost == this) LodeExtraWeight++;
        }
        LodeNoMotes = LodeSuppressMotes || Time.time < lodeWeightlessUntil;
        // keep the old pink tell on the enemy who currently holds first place; the numeric
        // contest above remains the effective rule for every claimant.
        lodeRulePink = lodeAscended || LodeChosen || Time.time < lodeAnchor
            || LodeRule.Heaviest(Pos, 14f) == this;
        // Several of these rig checks can apply in one call; each receives the same marker value.
        if (lodeRig) lodeRig.SetWeighted(lodeRulePink);
        if (crig is AuroralRig au) au.SetWeighted(lodeRulePink);
        if (crig is WanderingMonolithRig mono) mono.SetWeightState(lodeAscended, lodeRulePink);
        if (crig is LodeMonolithRig lm) lm.SetWeightState(lodeAscended, lodeRulePink);
    }

    /// <summary>
    /// An ally counts as a partner only if it is a live, real, non-puppet, non-prop unit with no
    /// soul mode and the same owner, and it is not this enemy.
    /// </summary>
    bool LodePartner(Enemy e) => e && e != this && !e.dead && !e.puppet && !e.illusion
        && e.soulMode == SoulMode.None && !e.isProp && e.ownerId == ownerId;

    /// <summary>
    /// Returns the partner within r with the highest score, optionally limited to one kind; the
    /// default kind of -1 disables that filter. A plain search scores by LodeRule.Weight. The hurt
    /// search scores missing health plus 0.4 for ascended or belled allies: HpFrac 0.5 with a bell
    /// scores 0.9. A candidate must beat -1 and the best so far strictly, so on a tie the earlier
    /// one in Active is kept.
    /// </summary>
    Enemy LodeHeavy(float r, EnemyKind only = (EnemyKind)(-1), bool hurt = false)
    {
        Enemy best = null; float bestScore = -1f;
        float r2 = r * r;
        for (int i = 0; i < Active.Count; i++)
        {
            var e = Active[i];
            if (!LodePartner(e) || (e.Pos - Pos).sqrMagnitude > r2) continue;
            if ((int)only >= 0 && e.kind != only) continue;
            float score = hurt ? 1f - e.HpFrac + (e.lodeAscended || e.lodeBell ? .4f : 0f)
                               : LodeRule.Weight(e);
            // In the hurt search, allies at 99% health or more are never picked.
            if (hurt && e.HpFrac >= .99f) continue;
            if (score > bestScore) { bestScore = score; best = e; }
        }
        return best;
    }

    /// Heaviest unit in range. In shared Lode sessions remote heroes compete with the local
    /// pick by weight, then by distance, then by id.
    Unit LodeHeaviest(float r)
    {
        // Without a shared session the local pick is final. Otherwise each remote hero in range
        // can replace it by being heavier, or equally heavy and closer by more than 0.001 squared
        // units.
        var local = LodeRule.Heaviest(Pos, r, this);
        if (!Net.LodeShared) return local;
        int score = local ? LodeRule.Weight(local) : -1;
        float dist = local ? (local.Pos - Pos).sqrMagnitude : float.MaxValue;
        // The id tiebreak works only once the current pick has an id. While a non-player local
        // pick holds, a remote that exactly ties it on weight and distance is skipped, and the
        // local pick stays.
        string localId = local == (Unit)Player.I ? Net.MyId : null;
        foreach (var kv in Net.Remotes)
        {
            var remote = kv.Value;
            if (!remote || remote.dead || remote.Silent || (remote.Pos - Pos).sqrMagnitude > r * r) continue;
            int w = Net.LodeHeroWeight(kv.Key);
            float d = (remote.Pos - Pos).sqrMagnitude;
            // Example: a local pick of weight 3 at squared distance 4 loses to a remote of weight
            // 3 at 2.25. A remote of weight 2 never wins. When weight and distance tie, the key
            // that sorts first by ordinal comparison wins.
            if (w < score || (w == score && (d > dist + 0.001f
                || (Mathf.Abs(d - dist) <= .001f
                && (localId == null || string.CompareOrdinal(kv.Key, localId) >= 0))))) continue;
            var ghost = remote.GhostPlayer();
            // A remote with no live ghost is passed over and the previous pick stands.
            if (!ghost || ghost.dead) continue;
            // The winning remote becomes the new baseline, so later remotes compare against it,
            // including its key.
            local = ghost; score = w; dist = d; localId = kv.Key;
        }
        return local;
    }

    /// True if this authority should consume a released mote and destroy the missile.
    public bool LodeInterceptMote(Vector3 launch)
    {
        // Only a Scrapling with empty hands within 4 units of the launch point, or a dormant
        // Orehusk within 3 units, intercepts the mote.
        if (!LodeLive || !LodeRule.CanReceive(this)) return false;
        float d2 = (launch - Pos).sqrMagnitude;
        return (kind == EnemyKind.Scrapling && !lodeCarry && d2 <= 16f)
            || (kind == EnemyKind.Orehusk && lodeDormant && d2 <= 9f);
    }

    /// Applies a mote received by LodeInterceptMote. If no valid internal delivery exists,
    /// it returns false so the source may keep the mote in transit.
    public bool ReceiveLodeMote()
    {
        // Returning true here consumes the mote with no effect.
        if (!LodeLive || LodeNoMotes) return true; // magnetic cancellation
        if (kind == EnemyKind.Scrapling) { lodeCarry = true; return true; }
        if (kind == EnemyKind.Orehusk && lodeDormant)
        {
            LodeRule.AddBurden(this, 1);
            // A dormant Orehusk wakes and aggros once lodeBurden reaches 5 after the add. Example:
            // burden 4 plus one mote gives 5, and it wakes.
            if (lodeBurden >= 5) { lodeDormant = false; Aggro(); }
            return true;
        }
        if (kind == EnemyKind.Crucibler) { lodeBank++; return true; }
        // A LodeMonolith also brings its hatch time 2 seconds closer with each mote.
        if (kind == EnemyKind.LodeMonolith) { lodeBank++; lodeHatchAt -= 2f; return true; }
        // For other kinds, false leaves the mote with its source.
        return false;
    }

    /// <summary>
    /// Strips magnetic state and sheds every plate as a Scrapling along the right axis at offsets
    /// i-1.5. With 4 plates the offsets are -1.5, -0.5, 0.5 and 1.5. Plates are zeroed even if
    /// LodeSpawn refuses some spawns at the zone cap. LodeWeight runs at the end so the change
    /// shows before the next quarter-second tick.
    /// </summary>
    public void LodeDemagnetize()
    {
        if (!IsLode) return;
        lodeAnchor = 0f; lodeCarry = false;
        int plate = lodePlates; lodePlates = 0;
        for (int i = 0; i < plate; i++)
            LodeSpawn(EnemyKind.Scrapling, Pos + transform.right * (i - 1.5f), 1f);
        // An Anchorite is stunned for at least 2 seconds and pushes the unmoor effect onto nearby
        // partners.
        if (kind == EnemyKind.Anchorite) { stunT = Mathf.Max(stunT, 2f); LodeUnmoor(); }
        LodeWeight();
    }

    public bool LodeAcceptsHit(Hit h)
    {
        // Non-Lode enemies accept every hit.
        if (!IsLode) return true;
        if (Ghosts.Is(h.source)) return false;
        // An attached Ironshoal ignores hits while its host lives and its attach window lasts.
        if (kind == EnemyKind.Ironshoal && lodeHost && !lodeHost.dead && Time.time < lodeUntil) return false;
        if ((lodeHidden || lodeSubmerged) && h.projectile && !h.unblockable) return false;
        // The shroud blocks only hits no larger than its remaining shield. Shield 10 and a hit of
        // 4 leave 6 and block the hit. A hit of 12 lands in full and leaves the shield untouched.
        if (lodeShroud && !lodeShroud.dead && Time.time < lodeShroud.lodeUntil
                && h.amount <= lodeShroud.lodeShield)
        {
            var s = lodeShroud; s.lodeShield -= Mathf.Max(0f, h.amount);
            // Once the shield is spent, both sides of the shroud link are cleared.
            if (s.lodeShield <= 0f) { s.lodeHost = null; s.lodeUntil = 0f; lodeShroud = null; }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Gates every attack helper. Rares skip the token system. A non-rare heavy attack with no free
    /// heavy slot sets a 0.25 s retry cooldown. The heavy slot is taken only after BeyondToken has
    /// passed.
    /// </summary>
    bool LodeToken(bool heavy, float windup)
    {
        if (!LodeLive || Stunned || atkCd > 0f || busy) return false;
        if (!rare && heavy && !AttackTokens.HeavyFree(this)) { atkCd = .25f; return false; }
        if (!rare && !BeyondToken()) return false;
        if (!rare && heavy) AttackTokens.TakeHeavy(this, windup);
        return true;
    }

    void LodeFinish(float cooldown = 1.6f)
    {
        if (dead) return;
        // The recovery cooldown is divided by haste: the default 1.6 with one attached Remora
        // gives 1.6 / 1.25 = 1.28 s.
        busy = false; st = S.Recover; t = 0; atkCd = cooldown / LodeHaste();
    }

    float LodeHaste()
    {
        // TallyWalk applies only inside the haste window. Each attached partner Remora then
        // multiplies by 1.25, so two Remoras alone give 1.5625.
        float h = Time.time < lodeHasteUntil ? TallyWalk : 1f;
        for (int i = 0; i < Active.Count; i++)
        {
            var e = Active[i];
            if (LodePartner(e) && e.kind == EnemyKind.Remora && e.lodeHost == this) h *= 1.25f;
        }
        return h;
    }

    bool LodeHit(Unit u, float mult, Vector3 dir, float knock = 0, float stun = 0, float bleed = 0)
    {
        // Only the Lode owner deals damage. For players, only the local, non-ghost player is hit
        // here.
        if (!LodeOwner || !u || u.dead || Ghosts.Is(u) || u == this) return false;
        if (u is Player p && (p != Player.I || p.ghost)) return false;
        // Other enemies are hit only if they are partners, which covers friendly-fire area and
        // lane hits.
        if (u is Enemy other && !LodePartner(other)) return false;
        var hit = new Hit
        {
            source = this, amount = dmg * mult * (LodeChosen ? 1.25f : 1f), dir = dir,
            knock = knock, stun = stun, element = def.element, unblockable = true,
            bleedDps = bleed > 0 ? dmg * .12f : 0, bleedDur = bleed,
            slow = def.element == Element.Frost ? .3f : 0, slowDur = def.element == Element.Frost ? 1.5f : 0,
            burnDps = def.element == Element.Fire ? dmg * .15f : 0, burnDur = def.element == Element.Fire ? 3 : 0
        };
        // While a telegraph of this enemy resolves a baked hit, hits on players take the
        // telegraph's baked base, element and root. The damage then reflects burden and area
        // scaling from cast time rather than the current dmg. Burn and bleed durations keep the
        // values set above.
        var target = Telegraph.ResolvingLodeHit;
        if (u is Player && target is { source: var owner } && owner == this
            && target.Value.lodeOutgoingBaked)
        {
            hit.amount = target.Value.lodeDamageBase * mult;
            hit.lodeOutgoingBaked = true;
            hit.element = target.Value.element;
            hit.root = target.Value.root;
            hit.burnDps = hit.element == Element.Fire ? target.Value.lodeDamageBase * .15f : 0;
            hit.bleedDps = bleed > 0 ? target.Value.lodeDamageBase * .12f : 0;
        }
        return u.Damage(hit);
    }

    public Hit LodeAttackHit(float mult, float knock = 0, float stun = 0, float bleed = 0,
        float root = 0, bool detached = false, Vector3? direction = null, int mechanic = 0)
    {
        // Chosen enemies deal 1.25 times damage. With LodeRule on, burden (clamped 0 to 5) times a
        // live config value (default 0.06, range 0 to 0.2) plus area scaling adds on top. Example:
        // dmg 20, chosen, burden 3 and zero area scaling gives 25 × 1.18 = 29.5. With mult 2 the
        // amount is 59 and the stored base stays 29.5.
        float baked = dmg * (LodeChosen ? 1.25f : 1f);
        if (LodeRule.On) baked *= 1f + Mathf.Clamp(lodeBurden, 0, 5) * LiveConfig.F("lode.burdenDmg", .06f, 0f, .2f)
            + LodeWorks.ScaleDamage(Pos);
        // Every call draws a fresh network attack id. A positive mechanic also gets a 0.5 s
        // duration.
        return new Hit
        {
            source = this, amount = baked * mult, lodeDamageBase = baked,
            lodeOutgoingBaked = true, lodeDetached = detached, lodeMechanic = mechanic,
            lodeTicket = Net.NewLodeAttackId(), lodeAnchor = Pos, lodeDuration = mechanic > 0 ? .5f : 0f,
            dir = direction.HasValue ? Flat(direction.Value).normalized : Vector3.zero,
            knock = knock, stun = stun, root = root,
            element = def.element, unblockable = true, sfx = "",
            slow = def.element == Element.Frost ? .3f : 0f, slowDur = def.element == Element.Frost ? 1.5f : 0f,
            burnDps = def.element == Element.Fire ? baked * .15f : 0f,
            burnDur = def.element == Element.Fire ? 3 : 0,
            bleedDps = bleed > 0 ? baked * .12f : 0f, bleedDur = bleed
        };
    }

    /// <summary>
    /// Applies a snapshot built when the attack fired, so later changes to this enemy's stats do
    /// not alter it. It uses the same target filter as LodeHit.
    /// </summary>
    public void LodeApplyHit(Unit target, Hit snapshot, Vector3 direction)
    {
        if (!LodeOwner || !target || target.dead || Ghosts.Is(target)) return;
        if (target is Player hp && (hp != Player.I || hp.ghost)) return;
        if (target is Enemy foe && !LodePartner(foe)) return;
        snapshot.source = this; snapshot.dir = direction; target.Damage(snapshot);
    }

    public static float LodeDealLevelFactor(int monsterLevel, int heroLevel)
    {
        // Adds 0.06 per level the monster is above the hero, capped at 0.3. Three levels above
        // gives 1.18, five or more gives 1.3, and equal or lower gives 1.
        return 1f + Mathf.Min(.3f, .06f * Mathf.Max(0, monsterLevel - heroLevel));
    }

    public static Hit LodeDealForTarget(Hit hit, int monsterLevel, Unit target)
    {
        // Only deal-damage hits on players are scaled, and only on maps ordered at or after
        // LodestarReaches in the enum. Durations are left unchanged.
        if (!hit.lodeDealDamage || !(target is Player) || World.Map < MapId.LodestarReaches) return hit;
        float k = LodeDealLevelFactor(monsterLevel, target.level);
        hit.amount *= k; hit.burnDps *= k; hit.bleedDps *= k; hit.lodeDamageBase *= k;
        return hit;
    }

    public Hit LodeDealAttackHit(float mult, float knock = 0, float stun = 0,
        Vector3? direction = null, bool ignoreStun = false)
    {
        var hit = BuildDealDamageHit(null, dmg * mult,
            direction.HasValue ? Flat(direction.Value).normalized : Vector3.zero, knock, stun);
        // Here the base includes mult but is recorded before the chosen, burden and area
        // multipliers. LodeAttackHit works the other way: its base includes those multipliers and
        // excludes mult.
        hit.lodeDamageBase = hit.amount;
        float baked = (LodeChosen ? 1.25f : 1f)
            * (LodeRule.On ? 1f + Mathf.Clamp(lodeBurden, 0, 5) * LiveConfig.F("lode.burdenDmg", .06f, 0f, .2f)
                + LodeWorks.ScaleDamage(Pos) : 1f);
        hit.amount *= baked; hit.burnDps *= baked; hit.bleedDps *= baked;
        hit.lodeOutgoingBaked = true;
        hit.lodeDealDamage = true;
        hit.lodeIgnoreStun = ignoreStun;
        hit.lodeTicket = Net.NewLodeAttackId();
        return hit;
    }

    /// <summary>
    /// Carries only a visual id and a fresh ticket; every other field keeps its default, so the
    /// amount is 0.
    /// </summary>
    public Hit LodeVisualAttack(int visual)
    {
        return new Hit
        {
            source = this, lodeVisual = visual,
            lodeOutgoingBaked = true, lodeTicket = Net.NewLodeAttackId()
        };
    }

    /// Soft pull toward the caster, no damage.
    public static Vector3 LodeVortexVelocity(Vector3 caster, Vector3 hero)
    {
        // The pull acts only between 1.5 and 7 units, at 3.2 speed per unit capped at 22. At 5
        // units the speed is 16; at 7 it would be 22.4, so it is capped to 22.
        Vector3 d = caster - hero; d.y = 0f; float m = d.magnitude;
        return m > 7f || m < 1.5f ? Vector3.zero : d.normalized * Mathf.Min(22f, m * 3.2f);
    }

    void LodeArea(Vector3 c, float r, float mult, float knock, float friendly = 0, float stun = 0)
    {
        for (int i = Unit.All.Count - 1; i >= 0; i--)
        {
            var u = Unit.All[i];
            if (!u || u.dead || u == this) continue;
            // The range test adds each unit's own radius.
            if ((u.Pos - c).sqrMagnitude > (r + u.radius) * (r + u.radius)) continue;
            // Player-team units take full damage; enemies take damage only when friendly is
            // positive, scaled by it, and LodeHit still drops non-partners.
            if (u.team == Team.Player) LodeHit(u, mult, u.Pos - c, knock, stun);
            else if (friendly > 0 && u is Enemy) LodeHit(u, mult * friendly, u.Pos - c, knock, stun);
        }
        Fx.Ring(c, TgColor, .4f, 16, r);
        // A resolved Counterpoise event leaves a ground stamp.
        if (kind == EnemyKind.Counterpoise) LodeWorldState.Stamp(c, 3f, LodeStamp.Starburst, 25f);
    }
    void LodeCircle(Vector3 c, float r, float windup, float mult, float knock = 0,
        float friendly = 0, float stun = 0, int prop = -1)
    {
        // The radius is scaled before the heavy test, so a scaled radius of 4 or more claims a
        // heavy token.
        float telegraph = LodeRule.TelegraphScale(this); r *= telegraph;
        if (!LodeToken(r >= 4f, windup)) return;
        BeginAttack(c - Pos); lodeAt = c;
        tg = Telegraph.Circle(c, r, windup, TgColor,
            () => { if (!LodeLive) return;
                LodeArea(c, r, mult, knock, friendly, stun);
                if (prop >= 0) Enemy.LodeProp.Make(this, prop, c, Vector3.forward, r, 4, false, 0);
                LodeFinish(); }, this, LodeAttackHit(mult, knock, stun));
    }
    void LodeCone(Unit target, float r, float angle, float windup, float mult, float knock = 0, float bleed = 0)
    {
        if (!target || !LodeToken(r >= 4f, windup)) return;
        // Origin and direction are fixed at cast, so a moving target cannot steer the cone. The
        // heavy test above uses the unscaled radius.
        Vector3 o = Pos, d = Flat(target.Pos - o); r *= LodeRule.TelegraphScale(this);
        BeginAttack(d);
        tg = Telegraph.Cone(o, d, r, angle, windup, TgColor, () =>
        { if (!LodeLive) return;
          Combat.Cone(o, d, r, angle, Team.Enemy, u => LodeHit(u, mult, u.Pos - o, knock, 0, bleed));
          SlashFx.Spawn(o, d, r, angle, TgColor);
          LodeFinish(); }, this, LodeAttackHit(mult, knock, 0, bleed));
    }
    void LodeLane(Unit target, float len, float w, float windup, float mult, float knock = 0,
        bool charge = false, float friendly = 0, float bleed = 0)
    {
        if (!target || !LodeToken(len >= 9f, windup)) return;
        Vector3 o = Pos, d = Flat(target.Pos - o); float telegraph = LodeRule.TelegraphScale(this);
        len *= telegraph; w *= telegraph;
        // A charging lane is cut to the open navigation length, with a floor of 0.5.
        if (charge) len = Mathf.Max(.5f, Nav.OpenLength(o, d, len, Nav.SizeOf(radius)));
        BeginAttack(d); lodeDir = d;
        tg = Telegraph.Rect(o, d, len, w, windup, TgColor, () =>
        { if (!LodeLive) return;
          Combat.Rect(o, d, len, w, Team.Enemy, u => LodeHit(u, mult, d, knock, 0, bleed));
          if (friendly > 0)
          {
              for (int i = Active.Count - 1; i >= 0; i--)
              {
                  var e = Active[i];
                  if (!LodePartner(e)) continue;
                  var rel = e.Pos - o;
                  // A partner is inside the lane when its forward projection lies between 0 and
                  // len and its sideways distance is under half the width plus its radius.
                  if (Vector3.Dot(rel, d) >= 0 && Vector3.Dot(rel, d) <= len
                      && Mathf.Abs(Vector3.Dot(rel, Vector3.Cross(Vector3.up, d))) < w * .5f + e.radius)
                      LodeHit(e, mult * friendly, d, knock);
              }
          }
          // A charge moves the enemy to the lane's end less its radius; LodeTravel calls
          // LodeFinish, so finishing here would run twice.
          if (charge) StartCoroutine(LodeTravel(o, o + d * Mathf.Max(0, len - radius), VesselBlowTime));
          else LodeFinish(); }, this, LodeAttackHit(mult, knock, 0, bleed, 0, false, d));
    }
    IEnumerator LodeTravel(Vector3 a, Vector3 b, float t)
    {
        // The lunge stops early on stun, loss of LodeLive or a collision reported by World.Move.
        // LodeFinish runs in every case.
        busy = true; st = S.Lunge; float e = 0;
        b = Nav.ClampTeleport(a, b, Nav.SizeOf(radius));
        while (e < t && LodeLive && !Stunned)
        {
            e += Time.deltaTime;
            var p = Vector3.Lerp(a, b, Mathf.Clamp01(e / t));
            transform.position = World.Move(Pos, p - Pos, radius, out bool hit);
            SetAnim(1f);
            if (hit) break; yield return null;
        }
        LodeFinish();
    }
    void LodeBolt(Unit target, float speedBolt, float windup, float mult, int shots = 1, float homing = 0)
    {
        // Bolts never take a heavy token.
        if (!target || !LodeToken(false, windup)) return;
        Vector3 d = Flat(target.Pos - Pos); BeginAttack(d);
        tg = Telegraph.Circle(Pos, .55f, windup, TgColor, () =>
        {
            if (!LodeLive) return;
            for (int i = 0; i < shots; i++)
            {
                // Shots fan out 9 degrees apart, centred on the aim: 3 shots go at -9, 0 and 9
                // degrees.
                var dir = Quaternion.Euler(0, (i - (shots - 1) * .5f) * 9f, 0) * d;
                var go = HumanoidRig.Part(null, Vector3.zero, new Vector3(.16f, .16f, .5f), LodeKit.Glow(TgColor, 1.4f), false);
                // Each shot gets its own snapshot and attack id.
                var snap = LodeAttackHit(mult, 2f);
                var p = Projectile.Spawn(go, Pos + dir * (radius + .1f), dir, speedBolt, 22, Team.Enemy, this, snap,
                    homing, Net.LodeHeroId(target));
                p.homing = homing;
                p.onHit = (u, q) => LodeApplyHit(u, snap, q.vel);
            }
            LodeFinish(); }, null);
    }

    // ------------------------------------------------------------ helpers
    Vector3 LodeSafe(Vector3 at) =>
        Nav.ClampTeleport(Pos, World.NearestWalkable(at, 60), Nav.SizeOf(radius));

    bool LodeSpawn(EnemyKind k, Vector3 p, float stun = 0, int extraBurden = 0)
    {
        if (!LodeLive) return false;
        // The cap counts spawn-born enemies in this enemy's zone plus spawns already queued for
        // it. The config cap defaults to 4 (range 1 to 10).
        int zoneCount = 0;
        var zone = World.ZoneAt(Pos);
        int zi = 6;
        // Only the first six zones get their own queue slot; every other zone shares index 6.
        for (int i = 0; i < World.Zones.Count && i < 6; i++) if (World.Zones[i] == zone) { zi = i; break; }
        for (int i = 0; i < Active.Count; i++)
        {
            var e = Active[i];
            if (e && !e.dead && e.lodeBornSpawn && World.ZoneAt(e.Pos) == zone) zoneCount++;
        }
        if (zoneCount + lodeSpawnQueued[zi] >= Mathf.RoundToInt(LiveConfig.F("lode.spawnCap", 4f, 1f, 10f))) return false;
        // Level and corruption are captured now because the spawn runs later.
        var at = LodeSafe(p); int lv = level; bool corr = corrupted;
        var mapRoot = WorldGen.Root;
        // Counting the queued spawn right away stops a burst of calls from passing the cap before
        // any spawn lands.
        lodeSpawnQueued[zi]++;
        Spawner.Later(() =>
        {
            // The slot is released first, so a spawn that is dropped below still frees its place.
            lodeSpawnQueued[zi] = Mathf.Max(0, lodeSpawnQueued[zi] - 1);
            // If the map root was rebuilt or the map changed, the spawn is dropped.
            if (!mapRoot || WorldGen.Root != mapRoot || World.Map != MapId.LodestarReaches) return;
            var e = Spawn(k, at, lv, false, corr, RareId.None);
            e.lodeBornSpawn = true; e.stunT = stun;
            if (extraBurden > 0) LodeRule.AddBurden(e, extraBurden);
            e.Aggro();
        });
        return true;
    }

    bool LodeBuildRig(float scale)
    {
        LodeInit();
        // Non-rares pass RareId.None so only rares get rare variants.
        lodeRig = LodeRig.Build(visual, kind, rare ? rareId : RareId.None, scale, LodeVariant);
        crig = lodeRig;
        return crig != null;
    }

    bool LodeGone()
    {
        // All cases, old or new, leave the field through one path.
        if (lodeMirror) { lodeAbsorbed = true; LodeSuppressMotes = true; }
        if (!lodeAbsorbed) return false;
        // The network hears of the kill only from a non-puppet with a net id.
        if (!puppet && netId != 0) Net.EnemyKilled(netId, true);
        if (tg) Destroy(tg.gameObject); Active.Remove(this); Destroy(gameObject); return true;
    }

    void LodeCommonFlair(float dt)
    {
        // Rig visuals update even when the enemy is not live.
        LodeInit(); LodeRuntimeTick();
        if (lodeRig)
        {
            lodeRig.stance = FamilyStance(); lodeRig.pose = lodeMode; lodeRig.meter = lodeStacks;
            // For Gloamhull the broken mask is lodeFins with its low four bits flipped; other
            // kinds show none broken.
            lodeRig.broken = rareId == RareId.Gloamhull ? (lodeFins ^ 15) : 0;
            lodeRig.SetAscended(lodeAscended);
            // A Scrapgnaw grows 12% per meal, so 5 meals give scale 1.6.
            float scale = kind == EnemyKind.Scrapgnaw ? 1 + lodeMeals * 0.12f
                        : LodeChosen ? TallyWalk : 1f;
            lodeRig.transform.localScale = Vector3.one * scale;
            // The shoal visual refresh is throttled to once every 0.25 s.
            if (kind == EnemyKind.Ironshoal && Time.time >= lodeShoalAt)
            { lodeShoalAt = Time.time + .25f;
              LodeKit.SetShoalState(lodeRig.body, HpFrac, lodeRig.flinch); }
        }
        if (!LodeLive) return; // lingering props stop mutating seed/host state
        // Cooldowns keep falling below zero; readers test against zero.
        lodeCd -= dt; lodeCd2 -= dt; lodeCd3 -= dt;
        if (Time.time >= lodeStateAt) { lodeStateAt = Time.time + .25f; LodeWeight(); }
    }

    void LodeEat(Enemy prey, float heal, int burden, float portion = 1f)
    {
        // Meals need a partner prey, an idle enemy, a gap since the last meal (config default 20
        // s, range 5 to 60) and an eco lease at this position.
        if (!LodeLive || !LodePartner(prey)
            || busy || Time.time - lodeMealAt < LiveConfig.F("lode.ecoMeal", 20f, 5f, 60f)
            || !LodeEcoLease(Pos)) return;
        // The meal time is stamped before the coroutine, so a meal that is cut short still waits
        // out the full interval.
        lodeMealAt = Time.time; StartCoroutine(LodeMeal(prey, heal, burden, portion));
    }

    IEnumerator LodeMeal(Enemy prey, float heal, int burden, float portion)
    {
        // The dash heads for a walkable point near the prey and lasts VesselBlowTime, ending early
        // on stun, death or loss of the prey.
        busy = true; var from = Pos; var to = LodeSafe(prey.Pos);
        float t = 0;
        while (t < VesselBlowTime && LodeLive && !Stunned && LodePartner(prey))
        {
            t += Time.deltaTime;
            var p = Vector3.Lerp(from, to, Mathf.Clamp01(t / VesselBlowTime));
            transform.position = World.Move(Pos, p - Pos, radius, out _);
            yield return null;
        }
        // The bite lands only if the prey is still a partner within 4 units.
        if (LodeLive && !Stunned && LodePartner(prey) && (prey.Pos - Pos).sqrMagnitude < 16f)
        {
            float amount = prey.maxHp * portion;
            // A full portion deals far more than the prey's maximum health. A partial one scales
            // by armor: armor 60 turns a portion of 100 into 150 damage.
            prey.Damage(new Hit { source = this, amount = portion >= 1f ? prey.maxHp * 10000f
                : amount * (1f + prey.armor / 120f), unblockable = true });
            // A partial meal heals the unscaled portion; a full meal heals heal times this enemy's
            // maximum health.
            Heal(portion < 1f ? amount : maxHp * heal);
            if (burden > 0) LodeRule.AddBurden(this, burden);
        }
        LodeFinish(.7f);
    }

    void LodeAbsorb()
    {
        if (!LodeLive) return;
        // The absorbed flag and mote suppression are set before Die, so death handling already
        // sees them.
        lodeAbsorbed = true; LodeSuppressMotes = true;
        hp = 0f; dead = true; Die(this);
    }

    void LodeUnmoor()
    {
        for (int i = 0; i < Active.Count; i++)
        {
            var e = Active[i]; if (!LodePartner(e)) continue;
            if ((e.Pos - Pos).sqrMagnitude > 8f * 8f) continue;
            // Each partner within 8 units is stunned for at least 0.6 s and exposed for 3 s;
            // LodeWeight reads that exposure as override 3 for a Counterpoise.
            e.stunT = Mathf.Max(e.stunT, .6f); e.lodeExpose = Time.time + 3f;
        }
        Hud.Float(Pos + Vector3.up * height, "UNMOORED!", Art.Hex("ff5cc8"), .8f);
    }

    void LodeBakeLip()
    {
        Vector3 edge = Pos; float best = 1e9f;
        for (int i = 0; i < 24; i++)
        {
            float a = i * Mathf.PI / RmWideAfter;
            var p = Pos + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 5;
            // A sample counts as a lip only if it is walkable and the point 2 units further out is
            // not.
            if (!World.Walkable(p) || World.Walkable(p + (p - Pos).normalized * 2)) continue;
            if ((p - Pos).sqrMagnitude < best) { edge = p; best = (p - Pos).sqrMagnitude; }
        }
        var tangent = Vector3.Cross(Vector3.up, (edge - Pos).normalized);
        // If no lip is found, edge stays at Pos and the cross product is zero, so the right axis
        // is used instead.
        if (tangent.sqrMagnitude < .1f) tangent = transform.right;
        // Twelve points, 1 unit apart from -5.5 to 5.5 along the edge, each moved to a safe
        // walkable spot.
        for (int i = 0; i < 12; i++) lodeLip[i] = LodeSafe(edge + tangent * (i - 5.5f));
    }

    /// Reads a stable re-freeze warning without requiring attack/projectile ownership.
    public static bool LodeInverted(Vector3 at)
    {
        for (int i = 0; i < Active.Count; i++)
        {
            var e = Active[i];
            // Any live UpturnedKing within 15 units with its timer running makes the point count
            // as inverted.
            if (e && !e.dead && e.rareId == RareId.UpturnedKing && Time.time < e.lodeUntil
                && (e.Pos - at).sqrMagnitude <= 15f * 15f) return true;
        }
        return false;
    }
}
}
