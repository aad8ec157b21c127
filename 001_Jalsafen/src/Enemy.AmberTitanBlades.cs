/*
 * Amber-region and blades-kind behaviour for Enemy. Attack routines telegraph first and resolve
 * damage in the telegraph callback or at the end of a coroutine. Incoming hits pass by ref through
 * AmberDamage or BladesDamage, which rewrite amount, knock, stun and sfx per kind. The per-frame
 * flair methods drive rig parameters and timers. For blades kinds, a small per-kind state is
 * packed into an int by BladesStance and restored by BladesApplyStance; BladesFlair runs that
 * state every frame and a heavier tick every quarter second.
 */
using System.Collections;
using UnityEngine;
namespace Jalsafen {
  public partial class Enemy : Unit {
    /// <summary>
    /// Resets hiveCd to a random 7–9 s, then locks direction. Position and direction are copied
    /// into locals so the delayed ChargeRun starts from where the telegraph was drawn, not from
    /// wherever the enemy is when it fires; the 15 passed to the rect and to ChargeRun keeps the
    /// shown lane and the run the same length.
    /// </summary>
    void HornCharge(Player target) {
      hiveCd = Random.Range(7f, 9f);
      BeginAttack(target.Pos - Pos);
      Vector3 o = Pos; Vector3 d = lockDir;
      tg = Telegraph.Rect(o, d, 15, 3, 1.1f, TgColor, () => StartCoroutine(ChargeRun(o, d, 15)), this);
      Hud.Float(Pos + Vector3.up * (height + 0.6f), "HORN CHARGE", Art.Hex("ffb040"), 0.9f);
      Snd("roar", 0.5f); }
    void ClawSweep(Player target) {
      BeginAttack(target.Pos - Pos);
      Vector3 o = Pos; Vector3 d = lockDir;
      // Bits 2 and 4 are titan parts 1 and 2, the side parts picked in HitTitanPart; each broken
      // one cuts the sweep by 30%. With dmg 100 and both broken: 100 × 1.3 × 0.49 = 63.7.
      float mul = (((partsBroken & 2) != 0) ? 0.7f : 1f) * (((partsBroken & 4) != 0) ? 0.7f : 1f);
      tg = Telegraph.Cone(o, d, 5.6f, 140, 0.85f, TgColor, () => {
        SlashFx.Spawn(o, d, 5.2f, 140, Art.Hex("ffc070"), 1.0f, 0.20f, 1.3f);
        Combat.Cone(o, d, 5.6f, 140, Team.Enemy, u => DealDamage(u, dmg * 1.3f * mul, u.Pos - o, 8));
        // Damage, sound and the switch to Recover all happen only when the cone telegraph
        // completes.
        Snd("heavy", 0.8f); st = S.Recover; t = 0; }, this);
    }
    /// <summary>
    /// Coroutine that holds busy for its whole run and clears it on every exit, including the early
    /// death exit, so other attacks stay blocked until the slam ends.
    /// </summary>
    IEnumerator ElytraSlam(Player target) {
      BeginAttack(target.Pos - Pos);
      busy = true;
      var fr = Frig;
      Hud.Float(Pos + Vector3.up * (height + 0.8f), "IT TAKES WING", Art.Hex("ffb040"), 1f); Snd("dash", 0.6f);
      float tt = 0;
      // Lift phase: fr.flight ramps 0→1 over 0.6 s.
      while (tt < 0.6f && !dead) { tt += Time.deltaTime; if (fr) fr.flight = tt / 0.6f; yield return null; }
      if (dead) { busy = false; yield break; }
      // The landing point is taken from the target only after the lift and flattened to y = 0, so
      // moving during the lift changes where it lands.
      Vector3 a = target.Pos; a.y = 0; var cc = a;
      // cancelOnStun is false, so the marker is not cancelled by a stun.
      Telegraph.Circle(cc, 5.2f, 1.3f, TgColor, null, this).cancelOnStun = false;
      Vector3 from = Pos;
      tt = 0;
      while (tt < 1.3f && !dead) {
        tt += Time.deltaTime;
        // SmoothStep eases the glide over 1.3 s, and World.Resolve keeps each frame's position out
        // of blocked space for this radius.
        transform.position = World.Resolve(Vector3.Lerp(from, cc, Mathf.SmoothStep(0, 1, tt / 1.3f)), radius);
        yield return null; }
      if (fr) fr.flight = 0;
      if (!dead) {
        var center = cc;
        ImpactFlash.Spawn(center + Vector3.up, Art.Hex("ffb040"), 2.6f, 0.2f);
        Fx.Ring(center + Vector3.up * 0.2f, Art.Hex("e8901c"), 1f, 36, 9f, true, 0.16f);
        Fx.Dust(center, 24, 6f, Game.CurrentMapDust);
        Combat.Circle(center, 5.2f, Team.Enemy, u => DealDamage(u, dmg * 1.6f, u.Pos - center, 10, 0.4f));
        for (int s = 0; s < 5; s++) {
          // Steps of 1.26 rad (about 72°) give five spikes near-evenly around the landing point at
          // radius 3.8.
          float ang = s * 1.26f;
          AmberSpike.Spawn(center + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 3.8f);
        }
        Snd("heavy"); Snd("boom", 0.5f); PixelCamera.Shake(0.35f);
        st = S.Recover; t = 0;
      }
      busy = false;
    }

    /// <summary>
    /// Returns false and does nothing unless absorbed. Otherwise it removes the telegraph and build
    /// ring, reports the kill through Net when this is not a puppet and has a net id, destroys the
    /// object and returns true.
    /// </summary>
    bool AmberDieEarly() {
      if (!absorbed) return false;
      if (tg) Destroy(tg.gameObject);
      if (buildRing) Destroy(buildRing.gameObject);
      if (!puppet && netId != 0) Net.EnemyKilled(netId, false);
      Destroy(gameObject);
      return true;
    }
    void AmberDie(bool credit) {
      if (territoryFx) Destroy(territoryFx.gameObject);
      if (buildRing) Destroy(buildRing.gameObject);
      // Only a non-puppet Swarm Colossus reacts: a royal one notifies its queen, any other splits
      // into six drones.
      if (kind == EnemyKind.SwarmColossus && !puppet) {
        if (royalSwarm) { if (queen) queen.SwarmBroken(); }
        else {
          // Level is copied before the deferred spawns, so the drones use the level at death.
          int lv = level;
          for (int i = 0; i < 6; i++) {
            float ang = i / 6f * Mathf.PI * 2;
            // Six points 60° apart at distance 2, each snapped to the nearest walkable spot and
            // resolved for a 0.4 radius.
            Vector3 p = World.Resolve(World.NearestWalkable(Pos + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 2f, 60), 0.4f);
            // Split drones give no XP and are aggroed at once.
            Spawner.Later(() => { var d = Spawn(EnemyKind.HiveDrone, p, lv); if (d) { d.splitDrone = true; d.xpValue = 0; d.Aggro(); } });
          }
          Hud.Float(Pos + Vector3.up * 3, "IT BURSTS APART!", Art.Hex("f6c453"), 1f);
        }
      }
    }

    /// <summary>
    /// Rewrites the hit in place before it is applied. Regina and Ambrosius return early, so the
    /// kind switch below never runs for them.
    /// </summary>
    void AmberDamage(ref Hit h) {
      if (rareId == RareId.Regina) {
        if (ShieldedBySwarm() && !h.isDot) {
          // While the swarm shields her, direct hits deal 2% with no knock or stun. reflectMsgT
          // throttles the floating text to once per 1.4 s.
          h.amount *= 0.02f; h.knock = 0; h.stun = 0; h.sfx = "block";
          if (Time.time > reflectMsgT) { reflectMsgT = Time.time + 1.4f;
            Hud.Float(Pos + Vector3.up * (height + 0.5f), "PROTECTED BY HER SWARM", Art.Hex("f6c453"), 0.9f); }
        } else if (swarmExposedT > 0) {
          h.amount *= 1.3f;
          h.crit = true;
        }
        return;
      }
      if (rareId == RareId.Ambrosius) {
        if (!h.isDot) HitTitanPart(ref h);
        return;
      }
      // DoT hits skip all kind rules except the Sealed Warden's.
      if (h.isDot && kind != EnemyKind.SealedWarden) return;
      // Direction toward the attacker, falling back to the reverse hit direction when there is no
      // source, flattened so only the horizontal angle counts.
      Vector3 toSrc = (bool)h.source ? h.source.Pos - Pos : -h.dir; toSrc.y = 0;
      switch (kind) {
        case EnemyKind.HiveDrone:
          // Any direct hit on a non-rare drone is raised to more than its hp, so it always dies in
          // one hit.
          if (!rare && !h.isDot) { h.amount = hp + 999; h.knock = 0; }
          break;
        case EnemyKind.ResinGolem:
          if (assembling) { h.amount = 0; h.knock = 0; h.stun = 0; h.sfx = "block";
            if (Time.time > reflectMsgT) { reflectMsgT = Time.time + 1.6f;
              Hud.Float(Pos + Vector3.up * 3, "STOP THE BUILDERS!", Art.Hex("e8901c"), 0.9f); }
          }
          break;
        case EnemyKind.Combguard:
          // Blocks only direct hits arriving within 65° of the guard's facing while it is neither
          // staggered nor stunned. It keeps 15% while guardUpT runs, otherwise 30%, and knockback
          // drops to 20%.
          if (staggerT <= 0 && !Stunned && toSrc.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, toSrc) < 65f && !h.isDot) {
            h.amount *= guardUpT > 0 ? 0.15f : 0.3f; h.knock *= 0.2f; h.sfx = "block";
            Fx.Burst(Pos + Vector3.up * 1.4f + transform.forward * 0.8f, Art.Hex("ffe070"), 5, 3, 0.08f, 0.3f, 0.6f);
            if (Time.time > reflectMsgT) { reflectMsgT = Time.time + 1.6f;
              Hud.Float(Pos + Vector3.up * (height + 0.4f), "SHIELD - get around it", Art.Hex("f2c75e"), 0.85f); }
          }
          break;
        case EnemyKind.Bumblerider:
          // A hit that would take a mounted rider below maxHp × EmergeDur unhorses it and is
          // clamped to land exactly on that line. With maxHp 1000, a line at 500, hp 600 and a 300
          // hit, the amount becomes 100.
          if (mounted && !puppet && hp - h.amount < maxHp * EmergeDur && !h.isDot) {
            Unhorse(); h.amount = Mathf.Max(0, hp - maxHp * EmergeDur);
          }
          break;
        case EnemyKind.SealedWarden:
          if (meltT > 0) {
            // While melted, direct hits deal 1.4× and show as crits.
            if (!h.isDot) { h.amount *= 1.4f; h.crit = true; }
          } else {
            bool fire = h.element == Element.Fire;
            // Heat grows with the hit's share of maxHp, taken before the reduction below, times a
            // config factor (default 9 for fire, 1.6 otherwise), plus 0.08 for a direct fire hit.
            // Against maxHp 1000, a 50 fire hit adds 0.05 × 9 + 0.08 = 0.53.
            heat += h.amount / Mathf.Max(1f, maxHp) * (fire ? LiveConfig.F("amber.heatfire", 9f, 1f, 40f) : LiveConfig.F("amber.heatother", 1.6f, 0f, 10f)) + (fire && !h.isDot ? 0.08f : 0);
            h.amount *= fire ? 0.6f : 0.15f; h.knock *= 0.3f;
            if (!fire) h.sfx = "block";
            if (!sealHint && h.source is Player) { sealHint = true;
              Hud.Tip("sealedwarden", "Sealed Warden", "Sealed in amber, it barely feels your blows. Fire melts the seal fast (hard work does it slowly) - then it takes heavy damage for a few seconds.", "ffb040"); }
            if (!fire && Time.time > reflectMsgT) { reflectMsgT = Time.time + 1.8f;
              Hud.Float(Pos + Vector3.up * (height + 0.4f), "SEALED - burn it!", Art.Hex("ffb040"), 0.85f); }
            // Reaching heat 1 triggers Melt on the owning side only; puppets never melt
            // themselves.
            if (heat >= 1f && !puppet) Melt();
          }
          break;
        default: break;
      }
    }

    /// <summary>
    /// Per-frame upkeep by kind: mostly rig parameters, plus the timer ticks that only non-puppets
    /// run.
    /// </summary>
    void AmberFlair(float dt) {
      var fr = Frig;
      switch (kind) {
        case EnemyKind.Waxmason:
          if (fr) fr.cast = busy ? 1 : Mathf.MoveTowards(fr.cast, 0, dt * 3);
          break;
        case EnemyKind.HiveDrone:
          if (!puppet && !dead) TryMerge();
          break;
        case EnemyKind.ResinAssembler:
          if (fr) fr.cast = assembling ? 1 : 0;
          // Forgets a dead golem site so the assembler stops casting.
          if (golemSite && golemSite.dead) { golemSite = null; assembling = false; }
          break;
        case EnemyKind.ResinGolem:
          if (assembling && !puppet && !dead) TickAssembly(dt);
          break;
        case EnemyKind.Combguard:
          if (guardUpT > 0) guardUpT -= dt;
          if (!puppet && !dead && st != S.Idle) GuardTick(dt);
          if (fr) { fr.guard = (guardUpT > 0 || (protectee && st == S.Chase)) ? 1 : 0.35f;
            // flight is raised only while more than 0.9 s of guard-up remains, right after it
            // starts.
            fr.flight = guardUpT > 0.9f ? 1 : 0; }
          break;
        case EnemyKind.PollenSower:
          if (fr) fr.cast = busy ? 1 : 0;
          break;
        case EnemyKind.Bumblerider:
          if (fr) fr.loaded = mounted;
          break;
        case EnemyKind.SealedWarden:
          if (meltT > 0) {
            meltT -= dt;
            // About one frame in four emits fire while melted.
            if (Random.value < 0.25f) Fx.Fire(Pos + Vector3.up * Random.Range(0.4f, height), 1, radius * 0.6f, 1, 0.14f);
            if (meltT <= 0) {
              if (fr) fr.shell = 1;
              Fx.Glow(Pos + Vector3.up * height * 0.5f, Art.Hex("ffc060"), 14, radius, 1, 0.12f, 0.6f);
              Hud.Float(Pos + Vector3.up * (height + 0.4f), "RESEALED", Art.Hex("ffb040"), 0.8f);
            }
          } else {
            // Standing on caramel or burning adds 0.22 heat per second, so about 4.5 s from cold
            // to a melt.
            if (WorldGen.OnCaramel(Pos) || burnT > 0) heat += dt * 0.22f;
            // The shell fades only to 0.75 at heat 1, then snaps back to 1 on reseal.
            if (fr) fr.shell = Mathf.Clamp01(1f - heat * 0.25f);
            if (heat >= 1f && !puppet) Melt();
          }
          break;
        case EnemyKind.RoyalHornet:
          if (rareId == RareId.None && !puppet && !dead) TerritoryTick(dt);
          break;
        case EnemyKind.SwarmColossus:
          break;
      }
    }

    /// <summary>
    /// Part pools are made on first use, four of maxHp × config (default 0.1) each. Part damage is
    /// tracked alongside h.amount, which is left unchanged, so main hp still takes the full hit.
    /// </summary>
    void HitTitanPart(ref Hit h) {
      if (partHp == null) { partHp = new float[4]; for (int i = 0; i < 4; i++) partHp[i] = maxHp * LiveConfig.F("amber.titanpart", 0.1f, 0.02f, 0.5f); }
      Vector3 toSrc = h.source ? h.source.Pos - Pos : -h.dir; toSrc.y = 0;
      // Hits with no horizontal direction can't pick a part and are ignored.
      if (toSrc.sqrMagnitude < 0.01f) return;
      Vector3 loc = transform.InverseTransformDirection(toSrc.normalized);
      // Uses the attacker's direction in local space: z < -0.25 is part 3 (rear), |x| < 0.35 is
      // part 0 (front), else part 1 (left) or 2 (right). For example, local (0.6, 0, 0.1) gives
      // part 2, and (0.1, 0, -0.5) gives part 3.
      int p = loc.z < -0.25f ? 3 : (Mathf.Abs(loc.x) < 0.35f ? 0 : (loc.x < 0 ? 1 : 2));
      // An already broken part takes no more pool damage; hits from that side deal 15% more
      // instead.
      if ((partsBroken & (1 << p)) != 0) { h.amount *= 1.15f; return; }
      partHp[p] -= h.amount;
      if (partHp[p] > 0) return;
      partsBroken |= 1 << p;
      var tb = (object)Frig as TitanBeetleRig;
      if (tb != null) tb.broken = partsBroken;
      // Max keeps any longer stagger already running.
      staggerT = Mathf.Max(staggerT, 2.2f);
      Vector3 bp = Pos + Vector3.up * height * 0.6f + toSrc.normalized * radius;
      ImpactFlash.Spawn(bp, Art.Hex("ffb040"), 2.4f, 0.2f);
      Fx.Burst(bp, Art.Hex("e8901c"), 30, 8, 0.16f, 0.8f, 0.6f);
      Fx.Burst(bp, Art.Hex("e8dcc0"), 16, 6, 0.14f, 0.7f, 0.6f);
      Hud.Float(Pos + Vector3.up * (height + 0.8f), PartBroken[p], Art.Hex("ffb040"), 1.3f);
      Snd("boom", 0.6f); Snd("crit", 0.5f); PixelCamera.Shake(0.25f);
      LootDrop.SpawnGold(bp, Loot.GoldAmount(level, 4, 7), "loot");
      Hud.Tip("ambrosius", "Ambrosius", "Its horn, claws and elytra break off under enough blows from that side. Each break staggers it and takes a move away.", "ffb040");
    }
    /// <summary>
    /// Drop multiplier for a non-elite dying on honey in Amberhold: config default 1.3, range 1–2;
    /// 1 everywhere else.
    /// </summary>
    float SweetMul() {
      if (World.Map != MapId.Amberhold || elite) return 1f;
      if (!WorldGen.HoneyUnder(Pos)) return 1f;
      Hud.Tip("sweetkill", "Sweet kills", "Monsters that fall in honey or on caramel drop gear more often. Burst a honey vat under the pack!", "f6c453");
      return LiveConfig.F("amber.sweet", 1.3f, 1, 2);
    }
    /// <summary>
    /// Builds a new list on each call.
    /// </summary>
    public static System.Collections.Generic.List<RareId> AmberRares() { return new() { RareId.Regina, RareId.Ambrosius }; }

    public bool DepthsSelfDestruct25 { get { return selfDestruct; } }
    internal bool CanStageDepths25 {
      get {
        // Only a full-health, idle, unengaged ordinary enemy with no telegraph qualifies; bomber,
        // mantis and star-hunter kinds also need their special cooldown at zero.
        return !dead && !puppet && !illusion && !rare && !depthsLegacy25 && depthsGeneration25 == 0 && st == S.Idle
          && !Engaged && !busy && !burrowed && !tg && hp >= maxHp
          && ((kind != EnemyKind.BalloonBomber && kind != EnemyKind.MantisReaver && kind != EnemyKind.StarHunter) || specialAtkCd <= 0f);
      }
    }

    /// <summary>
    /// Relies on the blades kinds being declared contiguously from Sheathling to WrathTally in
    /// EnemyKind.
    /// </summary>
    bool IsBladesKind => kind >= EnemyKind.Sheathling && kind <= EnemyKind.WrathTally;
    Color BlCol => rare ? Telegraph.RareColor : Telegraph.EnemyColor;
    bool BlNight => elyNight && !elyUnturned;
    bool BlReady => atkCd <= 0 && !busy && !elyDawnstruck && ElyRule.CanStartAttack(this) && !ElyTurn.HoldsAttacks(this);
    /// <summary>
    /// blNumber rounded and clamped to 0–100.
    /// </summary>
    public int BladesNumber { get { return Mathf.Clamp(Mathf.RoundToInt(blNumber), 0, 100); } }

    /// <summary>
    /// Returns false with a default def for any kind outside the four blades kinds.
    /// </summary>
    static bool BladesDef(EnemyKind k, out EnemyDef d) {
      switch (k) {
        case EnemyKind.Sheathling: d = new EnemyDef { name = "Sheathling", arch = Archetype.Hop,
          hp = 340, dmg = 64, speed = 6.6f, range = 1.8f, xp = 82, radius = 0.45f, height = 1.1f,
          aggro = 13, element = Element.Physical }; return true;
        case EnemyKind.Tallykeeper: d = new EnemyDef { name = "Tallykeeper", arch = Archetype.Support,
          hp = 1600, dmg = 86, speed = 3.4f, range = 10f, xp = 340, radius = 0.7f, height = 3.6f,
          aggro = 14, element = Element.Physical }; return true;
        case EnemyKind.Sheafback: d = new EnemyDef { name = "Sheafback", arch = Archetype.Slam,
          hp = 4000, dmg = 158, speed = 3.6f, range = 3f, xp = 580, radius = 1.3f, height = 3f,
          aggro = 13, element = Element.Physical }; return true;
        case EnemyKind.WrathTally: d = new EnemyDef { name = "Wrath Tally", arch = Archetype.Slam,
          hp = 4300, dmg = 165, speed = 3f, range = 3.2f, xp = 680, radius = 1.3f, height = 3f,
          aggro = RmWideAfter, element = Element.Fire }; return true;
      }
      d = default; return false;
    }

    static bool BladesNight(EnemyKind k, out ElyNightDef n) {
      switch (k) {
        case EnemyKind.Sheathling: n = new ElyNightDef { name = "Drawn Sheathling",
          overlay = "ely_sheathling", speed = 1.0606061f, window = 1f, role = ElyRole.Swarm, element = Element.Fire }; return true;
        case EnemyKind.Tallykeeper: n = new ElyNightDef { name = "Tallykeeper, hollow",
          overlay = "ely_tallykeeper", speed = 1f, window = 1.3f, role = ElyRole.Standard, element = Element.Arcane }; return true;
        case EnemyKind.Sheafback: n = new ElyNightDef { name = "Bladewheel",
          overlay = "ely_sheafback", speed = 0.8333334f, window = 1.4f, role = ElyRole.Heavy, element = Element.Physical }; return true;
        case EnemyKind.WrathTally: n = new ElyNightDef { name = "Wrath Tally, split",
          overlay = "ely_wrathtally", speed = 1f, window = TallyWalk, role = ElyRole.Heavy, element = Element.Fire }; return true;
      }
      n = default; return false;
    }

    /// <summary>
    /// Night scale per kind, config default 1, range 0.8–1.2; BladesKit applies values below 1 to
    /// attack and values above 1 to movement.
    /// </summary>
    static float BladesNightTake(EnemyKind k) {
      switch (k) {
        case EnemyKind.Sheathling: return LiveConfig.F("ely.sheath.nightTake", 1f, 0.8f, 1.2f);
        case EnemyKind.Tallykeeper: return LiveConfig.F("ely.keeper.nightTake", 1f, 0.8f, 1.2f);
        case EnemyKind.Sheafback: return LiveConfig.F("ely.sheaf.nightTake", 1f, 0.8f, 1.2f);
        case EnemyKind.WrathTally: return LiveConfig.F("ely.wrath.nightTake", 1f, 0.8f, 1.2f);
      }
      return 1f;
    }

    /// <summary>
    /// Upper bound of the random Tallykeeper plant delay chosen in BladesOnFace.
    /// </summary>
    static float PlantSecs { get { return LiveConfig.F("ely.tally.plant", 15f, 10f, RmSeen); } }

    /// <summary>
    /// Returns false when no rig can be built. WrathTally gets a 16-slot track and a zeroed number;
    /// Tallykeeper gets two hand slots and a first plant 4–10 s out.
    /// </summary>
    bool BladesVisual(float scale) {
      blRig = ElyRigs.BuildBlades(visual, this, kind, scale, corrupted);
      if (blRig == null) return false;
      crig = blRig;
      ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
      ElyBladesRunner.Ensure();
      if (kind == EnemyKind.WrathTally) {
        blTrack = new Enemy[16];
        blRig.SetNumber(0);
      }
      if (kind == EnemyKind.Tallykeeper) {
        blHands = new Enemy[2];
        blPlantAt = Time.time + Random.Range(4f, 10f);
      }
      return true;
    }

    /// <summary>
    /// Resets all per-encounter blade state. WrathTally keeps its number at night and zeroes it by
    /// day, and clears the dawn marker to -1.
    /// </summary>
    void BladesOnFace(bool night) {
      if (blRig) blRig.ResetDrives();
      blReload = 0; blReloadT = 0; blRaiseUntil = 0; blDizzyUntil = 0; blRows = 0; blSharp = 0; blHasHilt = false; blPealing = false;
      blSharpIds[0] = blSharpIds[1] = blSharpIds[2] = 0;
      if (kind == EnemyKind.WrathTally) { if (!night) blNumber = 0f; blHpSeen = hp; blDawnSeen = -1f;
        if (blRig) blRig.SetNumber(BladesNumber); }
      if (kind == EnemyKind.Tallykeeper && !night) blPlantAt = Time.time + Random.Range(3f, PlantSecs);
      if (!puppet) BladesKit();
    }

    /// <summary>
    /// Night take 0.9 gives atk 0.9; take 1.1 gives mov 1.1; dizziness adds ×1.3 by default to
    /// movement. The key is stored so BladesFlair reapplies only when night or dizziness changes.
    /// </summary>
    void BladesKit() {
      if (puppet || !IsBladesKind) return;
      float atk = 1f, mov = 1f;
      bool night = BlNight;
      bool dizzy = Time.time < blDizzyUntil;
      if (night) {
        float take = BladesNightTake(kind);
        if (take < 1f) atk *= take; else mov *= take;
      }
      if (dizzy) mov *= LiveConfig.F("ely.sheaf.dizzy", 1.3f, 1.1f, 1.5f);
      blKitKey = BlKitKeyNow;
      ElyRule.SetKit(this, atk, mov);
    }

    /// <summary>
    /// Bit 1 is night, bit 2 is dizzy.
    /// </summary>
    int BlKitKeyNow { get { return (BlNight ? 1 : 0) | (Time.time < blDizzyUntil ? 2 : 0); } }

    /// <summary>
    /// Packs visible state: bit 0 is a per-kind flag; Sheafback adds rows in bits 4–5 and sharp in
    /// bits 6–7, each capped at 3; WrathTally uses WrathEncode for the whole value.
    /// </summary>
    int BladesStance() {
      int bits = 0; float now = Time.time;
      switch (kind) {
        case EnemyKind.Sheathling:
          if (BlNight && blReload != 0) bits |= 0x1;
          break;
        case EnemyKind.Tallykeeper:
          if (now < blRaiseUntil) bits |= 0x1;
          break;
        case EnemyKind.Sheafback:
          if (now < blDizzyUntil) bits |= 0x1;
          bits |= (Mathf.Min(3, blRows) & 0x3) << 4;
          bits |= (Mathf.Min(3, blSharp) & 0x3) << 6;
          break;
        case EnemyKind.WrathTally:
          bits = WrathEncode(BladesNumber);
          break;
      }
      return bits;
    }

    /// <summary>
    /// Spreads n's seven bits in reverse order over bits 0, 1, 2, 4, 5, 6, 7, skipping bit 3. For n
    /// = 100 (1100100b), n6, n5 and n2 land in bits 0, 1 and 5, giving 35; WrathDecode(35) returns
    /// 100.
    /// </summary>
    static int WrathEncode(int n) {
      n = Mathf.Clamp(n, 0, 127);
      return (((n >> 6) & 1) << 0) | (((n >> 5) & 1) << 1) | (((n >> 4) & 1) << 2) | (((n >> 3) & 1) << 4)
           | (((n >> 2) & 1) << 5) | (((n >> 1) & 1) << 6) | (((n >> 0) & 1) << 7);
    }
    static int WrathDecode(int b) {
      return (((b >> 0) & 1) << 6) | (((b >> 1) & 1) << 5) | (((b >> 2) & 1) << 4) | (((b >> 4) & 1) << 3)
           | (((b >> 5) & 1) << 2) | (((b >> 6) & 1) << 1) | (((b >> 7) & 1) << 0);
    }

    /// <summary>
    /// Inverse of BladesStance. Timed flags are re-armed for 0.5 s from now rather than restoring
    /// the original deadline, so they last only while set bits keep arriving; reload is restored as
    /// 2 whatever its value was.
    /// </summary>
    void BladesApplyStance(int bits) {
      float now = Time.time;
      switch (kind) {
        case EnemyKind.Sheathling:
          blReload = (bits & 0x1) != 0 ? 2 : 0;
          break;
        case EnemyKind.Tallykeeper:
          blRaiseUntil = (bits & 0x1) != 0 ? now + 0.5f : 0;
          break;
        case EnemyKind.Sheafback:
          blDizzyUntil = (bits & 0x1) != 0 ? now + 0.5f : 0;
          blRows = (bits >> 4) & 0x3;
          blSharp = (bits >> 6) & 0x3;
          break;
        case EnemyKind.WrathTally:
          blNumber = Mathf.Min(100, WrathDecode(bits));
          break;
      }
    }

    /// <summary>
    /// Visual parameters update for puppets too; cooldowns, per-kind frames and the throttled tick
    /// run only for non-puppets.
    /// </summary>
    void BladesFlair(float dt) {
      if (!blRig) return;
      float now = Time.time;
      bool night = BlNight;
      if (!blWashCleared) {
        blWashCleared = true;
        // Runs once: a non-rare elite or corrupted enemy loses any glow colour.
        if (!rare && (elite || corrupted) && glowColor != Color.black) SetGlow(Color.black);
      }
      blRig.reloading = kind == EnemyKind.Sheathling && night && blReload != 0;
      blRig.point = Mathf.MoveTowards(blRig.point, now < blRaiseUntil ? 1f : 0f, dt * 5f);
      blRig.dizzy = now < blDizzyUntil;
      blRig.rows = night ? blRows : 0;
      blRig.sharp = night ? blSharp : 0;
      if (now >= blRecoilUntil) blRig.recoil = Mathf.MoveTowards(blRig.recoil, 0, dt * 6f);
      if (kind == EnemyKind.WrathTally) {
        if (elyDawnstruck) { if (blDawnSeen < 0f) blDawnSeen = now; } else blDawnSeen = -1f;
        float shown = blNumber;
        // After dawnstruck, the shown number fades linearly to 0 over 3 s; a number of 60 shows 30
        // at 1.5 s.
        if (blDawnSeen >= 0f) shown *= 1f - Mathf.Clamp01((now - blDawnSeen) / 3f);
        blRig.SetNumber(Mathf.Clamp(Mathf.RoundToInt(shown), 0, 100));
      }
      if (puppet) return;
      blCdA -= dt; blCdB -= dt; blCdC -= dt; blCdD -= dt;
      switch (kind) {
        case EnemyKind.Sheathling: SheathReloadFrame(dt, night); break;
        case EnemyKind.WrathTally: WrathFrame(dt, night); break;
      }
      blTickT -= dt;
      if (blTickT > 0f) return;
      // About four ticks per second, offset by up to 0.03 s using the low bits of netId so enemies
      // don't all tick on the same frame.
      blTickT = 0.25f + ((netId & 3) * 0.01f);
      if (BlKitKeyNow != blKitKey) BladesKit();
      switch (kind) {
        case EnemyKind.Tallykeeper:
          KeeperTick(night); break;
        case EnemyKind.Sheafback:
          if (night) SheafSharpen(); break;
        case EnemyKind.WrathTally:
          WrathDeaths(); break;
      }
    }

    /// <summary>
    /// Kinds without their own chase fall back to the placeholder.
    /// </summary>
    void BladesChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
      switch (kind) {
        case EnemyKind.Sheathling: SheathChase(p, to, dist, dt, ref desired, ref spdMul); break;
        case EnemyKind.Tallykeeper: KeeperChase(p, to, dist, dt, ref desired, ref spdMul); break;
        case EnemyKind.Sheafback: SheafChase(p, to, dist, dt, ref desired, ref spdMul); break;
        case EnemyKind.WrathTally: WrathChase(p, to, dist, dt, ref desired, ref spdMul); break;
        default: ElyPlaceholderChase(p, to, dist, dt, ref desired, ref spdMul); break;
      }
    }

    void BladesDamage(ref Hit h) {
      // Only player-team sources that are not ghosts count as hero hits.
      bool heroHit = h.source && h.source.team == Team.Player && !Ghosts.Is(h.source);
      if (kind == EnemyKind.Sheafback) {
        if (h.crit && blRig) blRig.curlKick = 1f;
        // At night, while dizzy, each direct hero hit adds one row, up to 3.
        if (BlNight && heroHit && !h.isDot && Time.time < blDizzyUntil && blRows < 3) {
          blRows++; Fx.Burst(Pos + Vector3.up * 1.8f, Art.Hex("f2ead8"), 6, 2.4f, 0.09f, 0.6f, 0.5f); Snd("parry", 0.25f, 0.08f);
        }
      }
    }

    bool BladesDieEarly() { return false; }
  }
}
