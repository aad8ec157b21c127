/*
 * Drives the hive-family enemies' chase logic and their attacks. AmberChase runs each chase step
 * and decrements hiveCd; Regina and Ambrosius are sent to their own routines, and every other kind
 * either starts an attack when atkCd is ready, the range fits and BeyondToken passes, or steers by
 * writing desired and spdMul through Approach, Kite or a guard post. Each attack calls
 * BeginAttack, captures origin and direction, and registers a telegraph whose callback applies
 * Combat damage, effects and sound at those captured points. Drones combine through TryMerge and
 * MergeSwarm into a Swarm Colossus. Assemblers start a golem with TryStartGolem, and the golem
 * then advances its own build in TickAssembly by counting nearby crew.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
  public partial class Enemy : Unit {

    /// <summary>
    /// recreating means the target is inside attackRange plus its own radius; with attackRange 2
    /// and radius 0.5, a dist of 2.5 still counts. hiveCd drops before the rare checks, so Regina
    /// and Ambrosius also see it tick.
    /// </summary>
    void AmberChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
      bool recreating = dist <= attackRange + target.radius;
      hiveCd -= dt;
      if (rareId == RareId.Regina) { ReginaChase(target, to, dist, dt, ref desired, ref spdMul); return; }
      if (rareId == RareId.Ambrosius) { TitanChase(target, to, dist, dt, ref desired, ref spdMul); return; }
      switch (kind) {
        case EnemyKind.Waxmason:
          // Wall window is 3 to 13 exclusive; when wall and recreating are both true, the wall
          // coroutine wins over the slam.
          bool wall = hiveCd <= 0f && dist > 3f && dist < 13f;
          if (atkCd <= 0f && (wall || recreating) && BeyondToken()) { if (wall) StartCoroutine(RaiseWaxWalls(target)); else TrowelSlam(target); }
          else desired = Approach(to, dist, attackRange, dt, ref spdMul);
          break;
        case EnemyKind.HiveDrone:
          if (merging) { desired = Vector3.zero; spdMul = 0f; break; }   // the gather coroutine drives the pose
          // DartSting depends only on atkCd and this 2.4–6.5 band, not on hiveCd, so drones dart
          // as often as their attack cooldown allows.
          bool bee = dist > 2.4f && dist < 6.5f;
          if (atkCd <= 0f && (bee || recreating) && BeyondToken()) DartSting(target);
          else {
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            // The sine and cosine phases are seeded by radius, so drones of different size wobble
            // out of step; each offset component stays within 0.6.
            desired += new Vector3(Mathf.Sin(Time.time * 5f + radius * 31f), 0f, Mathf.Cos(Time.time * 4.3f + radius * 17f)) * 0.6f;
            spdMul *= 1.05f;
          }
          break;
        case EnemyKind.SwarmColossus:
          // Nova has no lower bound, so whenever hiveCd is ready and the target is within 6.5, the
          // nova is chosen over SwarmPunch even at melee range.
          bool nova = hiveCd <= 0f && dist < 6.5f;
          if (atkCd <= 0f && (nova || recreating) && BeyondToken()) { if (nova) BuzzNova(); else SwarmPunch(target); }
          else desired = Approach(to, dist, attackRange, dt, ref spdMul);
          break;
        case EnemyKind.ResinAssembler:
          if (assembling) {
            desired = Vector3.zero; spdMul = 0f;
            // 1 - exp(-dt*6) keeps the turn rate independent of frame rate, about 0.095 of the
            // remaining angle at 60 fps. It faces the golem site when one is set, otherwise the
            // target direction.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(golemSite ? golemSite.Pos - Pos : to)), 1f - Mathf.Exp(-dt * 6f));
            break;
          }
          // A true result means a golem was spawned this step, so no attack or movement is issued.
          if (TryStartGolem(target)) break;
          if (atkCd <= 0f && dist <= attackRange && BeyondToken()) ResinSpit(target);
          else desired = Kite(to, dist, 6f, 9.5f, dt, ref spdMul);
          break;
        case EnemyKind.ResinGolem:
          bool waveF = hiveCd <= 0f && dist > 3f && dist < 8f;
          if (atkCd <= 0f && (waveF || recreating) && BeyondToken()) { if (waveF) ResinWave(target); else GolemSlam(target); }
          else desired = Approach(to, dist, attackRange, dt, ref spdMul);
          break;
        case EnemyKind.Combguard:
          if (atkCd <= 0f && recreating && BeyondToken()) SpearJab(target);
          else if (protectee && !protectee.dead && (protectee.Pos - Pos).sqrMagnitude < 144f) {
            // The post lies on the protectee's side facing the target, offset by both radii plus
            // 1.4, so the guard stands between them.
            Vector3 post = protectee.Pos + Flat(target.Pos - protectee.Pos) * (protectee.radius + radius + 1.4f);
            if (Nav.SafeOn) post = Nav.ClampTeleport(protectee.Pos, post, navSize, false);
            Vector3 d = post - Pos; d.y = 0f;
            // The 0.7 dead zone stops the guard jittering around its post; inside it the guard
            // only turns to face the target.
            desired = d.magnitude > 0.7f ? d : Vector3.zero;
            // Beyond 3 units it hurries at 1.1, otherwise it shuffles at 0.6.
            spdMul = d.magnitude > 3f ? 1.1f : 0.6f;
            if (desired == Vector3.zero) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(to)), 1f - Mathf.Exp(-dt * 8f));
          } else desired = Approach(to, dist, attackRange, dt, ref spdMul);
          break;
        case EnemyKind.PollenSower:
          // sowCd only counts down while this branch runs.
          sowCd -= dt;
          // Sowing accepts atkCd up to 0.4 and skips BeyondToken, so it can begin slightly before
          // a normal attack would.
          if (sowCd <= 0f && dist < 13f && atkCd <= 0.4f) {
            sowCd = UnityEngine.Random.Range(6f, 8.5f);
            StartCoroutine(SowBulbs(target));
          } else if (atkCd <= 0f && dist <= 6f && BeyondToken()) PollenPuff(target);
          else desired = Kite(to, dist, 5.5f, 9f, dt, ref spdMul);
          break;
        case EnemyKind.Bumblerider:
          // A mounted rider uses lance attacks on attackRange; unmounted it fights as a duelist
          // with fixed ranges.
          if (mounted) {
            bool gallop = hiveCd <= 0f && dist > 4.5f && dist < 15f;   // charges from mid-lance range out to 15m
            if (atkCd <= 0f && (gallop || recreating) && BeyondToken()) { if (gallop) LanceCharge(target); else LanceSweep(target); }
            else { desired = Approach(to, dist, attackRange, dt, ref spdMul); spdMul *= 1.05f; }
          } else if (atkCd <= 0f && dist <= 2.8f + target.radius && BeyondToken()) StartCoroutine(DuelistCombo(target));
          else { TryDodge(dt); desired = Approach(to, dist, 2.4f, dt, ref spdMul); spdMul *= 1.25f; }
          break;
        case EnemyKind.SealedWarden:
          bool spikes = hiveCd <= 0f && dist > 4f && dist < 14f;
          if (atkCd <= 0f && (spikes || recreating) && BeyondToken()) { if (spikes) StartCoroutine(AmberSpikes(target)); else HalberdCleave(target); }
          else { desired = Approach(to, dist, attackRange, dt, ref spdMul); spdMul *= meltT > 0f ? 0.75f : 1f; }
          break;
        case EnemyKind.RoyalHornet:
          // Dive window is 3.5 to 10 exclusive; closer than that with recreating set, it bites
          // instead.
          bool dive = hiveCd <= 0f && dist > 3.5f && dist < 10f;
          if (atkCd <= 0f && (dive || recreating) && BeyondToken()) { if (dive) StingDive(target); else HornetBite(target); }
          else desired = Approach(to, dist, attackRange, dt, ref spdMul);
          break;
      }
    }

    void TrowelSlam(Player target) {
      BeginAttack(target.Pos - Pos);
      // Origin and direction are captured at windup so the blow lands exactly where the cone was
      // shown, even if the enemy moves.
      Vector3 o = Pos, d = lockDir;
      tg = Telegraph.Cone(o, d, 3.8f, 100f, TallyWalk * 0.6f, TgColor, () => {
        ImpactFlash.Spawn(o + d * 2f + Vector3.up * 0.6f, Art.Hex("fff0c8"), 1.3f, 0.1f, true);
        Fx.Burst(o + d * 2f + Vector3.up * 0.3f, Art.Hex("f0d090"), 12, 5f, 0.12f, 0.45f, 0.6f);
        Combat.Cone(o, d, 3.8f, 100f, Team.Enemy, u => DealDamage(u, dmg * 1.1f, u.Pos - o, 6f));
        Snd("heavy", 0.6f, 0.08f);
        st = S.Recover; t = 0;
      }, this);
    }
    IEnumerator RaiseWaxWalls(Player target) {
      // The cooldown is set before the windup, so it is spent even if death or stun cancels the
      // walls.
      hiveCd = UnityEngine.Random.Range(8f, 10.5f);
      BeginAttack(target.Pos - Pos);
      // busy stays set for the 0.85 s windup only.
      busy = true;
      // five hex tiles around the player (one gap left open), or a 5-pillar wall across
      var spots = new List<Vector3>();
      bool cell = UnityEngine.Random.value < 0.5f;
      Vector3 tp = target.Pos; tp.y = 0f;
      if (cell) {
        int gap = UnityEngine.Random.Range(0, 6);
        // Tiles sit at half-step angles of 30, 90, 150 degrees and so on, 3.4 units from the
        // player; with gap 2 the 150-degree tile is left out, leaving five.
        for (int g = 0; g < 6; g++) { if (g == gap) continue; float ang = (g + 0.5f) / 6f * Mathf.PI * 2f; spots.Add(tp + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 3.4f); }
      } else {
        Vector3 mid = Vector3.Lerp(Pos, target.Pos, 0.5f);
        Vector3 perp = Vector3.Cross(Vector3.up, Flat(target.Pos - Pos));
        // i from -2 to 2 places five pillars at offsets of i*1.7 along the perpendicular, centred
        // on the midpoint between enemy and player.
        for (int i = -2; i <= 2; i++) spots.Add(mid + perp * (i * 1.7f));
      }
      // Filtering can leave fewer than five spots or none; the telegraph and spawn loops then
      // place only what remains.
      spots.RemoveAll(p => !World.Walkable(p) || World.InSafeZone(p) || World.Blocked(p, 0.3f));
      Color wc = new Color(0.95f, 0.8f, 0.45f, TgColor.a);
      foreach (Vector3 p in spots) Telegraph.Circle(p, 0.95f, 0.85f, wc);
      Hud.Float(Pos + Vector3.up * (height + 0.6f), cell ? "WAX CELL" : "WAX WALL", Art.Hex("f6c453"), 0.9f);
      Snd("magic", 0.4f, 0.08f);
      Hud.Tip("waxmason", "Waxmason", "Its hexagonal wax pillars stop your shots for a few seconds. Fire melts them at once - or just break one to get out.", "f6c453");
      float tt = 0f;
      // The wait ends early on death or stun; busy is cleared before the bail-out check so a
      // stunned mason is not left busy.
      while (tt < 0.85f && !dead && !Stunned) { tt += Time.deltaTime; yield return null; }
      busy = false;
      if (dead || Stunned) yield break;
      foreach (Vector3 p in spots) WaxPillar.Spawn(p, this);
      Snd("thud", 0.6f, 0.08f);
      PixelCamera.Shake(0.08f);
      st = S.Recover; t = 0f;
    }

    void DartSting(Player target) {
      BeginAttack(target.Pos - Pos);
      Vector3 o = Pos, d = lockDir;
      // The sting overshoots the target by 1.2 but is capped at 6.5; a target 3 units away gives
      // len 4.2.
      float len = Mathf.Min(6.5f, (target.Pos - Pos).magnitude + 1.2f);
      // The outer Max keeps at least min(1, len) even when OpenLength reports a shorter clear run.
      if (Nav.SafeOn) len = Mathf.Max(Mathf.Min(1f, len), Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S)));   // dart clips a wall, not the bee
      tg = Telegraph.Rect(o, d, len, 0.9f, 0.48f, TgColor,
      () => {
        Vector3 landAt = o + d * len;
        if (Nav.SafeOn) landAt = Nav.ClampTeleport(o, landAt, NavSize.S, false);   // dart dies against a wall, not through it
        // The landing point is snapped to walkable ground and resolved with the drone's radius so
        // it does not end inside geometry.
        Vector3 tp = World.Resolve(World.NearestWalkable(landAt, 60), radius);
        transform.position = tp;   // the dart: you're where the stinger hits, not where you stood
        // Damage uses the captured origin and len, so the hit strip matches the telegraph
        // regardless of the move above.
        Combat.Rect(o, d, len, 0.9f, Team.Enemy, u => DealDamage(u, dmg, d, 2f));
        for (int s = 1; s <= 4; s++) Fx.Glow(o + d * len * (s / 4f) + Vector3.up * 0.9f, Art.Hex("ffe070"), 1, 0.1f, 0.2f, 0.07f, 0.3f);
        Snd("slash", VesselBlowTime, 0.08f);
        st = S.Recover; t = 0;
      }, this);
    }

    void SwarmPunch(Player target) {
      BeginAttack(target.Pos - Pos);
      Vector3 o = Pos, d = lockDir;
      tg = Telegraph.Cone(o, d, 4.8f, 70f, 0.78f, TgColor,
      () => {
        ImpactFlash.Spawn(o + d * 3f + Vector3.up * 1.4f, Art.Hex("ffe070"), 1.5f, 0.12f, true);
        Fx.Burst(o + d * 3f + Vector3.up * 1.2f, Art.Hex("f2bc3a"), 18, 6f, 0.1f, 0.5f, 0.6f);
        Combat.Cone(o, d, 4.8f, 70f, Team.Enemy, u => DealDamage(u, dmg * 1.2f, u.Pos - o, 9f));
        Snd("heavy", 0.7f, 0.08f);
        st = S.Recover; t = 0;
      }, this);
    }

    /// <summary>Buzz Nova: a wide ring blast around the colossus that knocks everything back.</summary>
    void BuzzNova() {
      hiveCd = UnityEngine.Random.Range(8f, 11f);
      // No target is passed, so the attack is aimed along the current facing.
      BeginAttack(transform.forward);
      Vector3 o = Pos;
      tg = Telegraph.Circle(o, 6.2f, 1.1f, TgColor, () => {
        Fx.Ring(o + Vector3.up * 1.2f, Art.Hex("ffe070"), 1f, 40, 9f, true, 0.13f);
        Fx.Burst(o + Vector3.up * 2f, Art.Hex("f2bc3a"), 30, 9f, 0.1f, 0.6f, 0.6f);
        // The knockback points outward from the centre, so every victim is pushed away radially.
        Combat.Circle(o, 6.2f, Team.Enemy, u => DealDamage(u, dmg * 0.95f, u.Pos - o, 7f));
        Snd("zap", 0.6f, 0.08f);
        PixelCamera.Shake(0.12f);
        st = S.Recover; t = 0;
      }, this);
      Hud.Tip("swarmcolossus", "Swarm Colossus", "Six drones close together merge into a Swarm Colossus. Swat drones as they come - one hit each - before they gather.", "f2bc3a");
    }

    /// <summary>Drones coalesce: six of them within 3m, and the one furthest along -x (then -z) merges them.</summary>
    void TryMerge() {
      // Drones that are merging, split, puppets or illusions, and those whose st is Return or
      // Idle, never start a merge.
      if (merging || splitDrone || puppet || illusion || st == S.Return || st == S.Idle) return;
      mergeT -= Time.deltaTime;
      if (mergeT > 0f) return;
      // Each drone rechecks at most every 0.5 s.
      mergeT = 0.5f;
      var close = new List<Enemy>();
      // The scan also matches the calling drone itself at distance zero, so six includes the
      // leader.
      foreach (Enemy e in Active)
        if (e && !e.dead && e.kind == EnemyKind.HiveDrone && !e.merging && !e.splitDrone && !e.puppet && !e.rare
            && (e.Pos - Pos).sqrMagnitude < 9f) close.Add(e);   // 3m
      if (close.Count < 6) return;
      // Because each drone runs this check, only the one with the lowest x, then lowest z, gets
      // past it and starts the merge.
      foreach (Enemy e in close) if (e.Pos.x < Pos.x || (e.Pos.x == Pos.x && e.Pos.z < Pos.z)) return;  // only one drone leads the merge
      // Sorting by distance and trimming keeps the nearest six; the leader sorts first at distance
      // zero.
      close.Sort((a, b) => (a.Pos - Pos).sqrMagnitude.CompareTo((b.Pos - Pos).sqrMagnitude));
      if (close.Count > 6) close.RemoveRange(6, close.Count - 6);
      StartCoroutine(MergeSwarm(close));
    }

    IEnumerator MergeSwarm(List<Enemy> drones) {
      Vector3 c = Vector3.zero;
      // Flags are set before the first yield, so the other drones' TryMerge calls skip them at
      // once.
      foreach (Enemy e in drones) { e.merging = true; e.busy = true; c += e.Pos; }
      // The centroid is snapped to walkable ground with 1.5 clearance and flattened to y = 0.
      c /= drones.Count;
      c = World.Resolve(World.NearestWalkable(c, 60), 1.5f);
      c.y = 0f;
      Telegraph.Circle(c, 2.2f, TallyWalk, new Color(1f, 0.85f, 0.3f, TgColor.a));
      Hud.Float(c + Vector3.up * 3f, "THE SWARM GATHERS", Art.Hex("f6c453"), 1f);
      Snd("magic", 0.5f, 0.08f);
      float tt = 0f;
      var from = new List<Vector3>();
      foreach (Enemy e in drones) from.Add(e.Pos);
      while (tt < TallyWalk) {
        tt += Time.deltaTime;
        float p = tt / TallyWalk;
        int alive = 0;
        for (int i = 0; i < drones.Count; i++) {
          Enemy e = drones[i];
          if (!e || e.dead) continue;
          alive++;
          float ang = p * 9f + i;          // closing spiral of wings
          // p squared eases the pull, so at p = 0.5 a drone is only a quarter of the way in. The
          // spiral radius (1-p)*TallyWalk shrinks to zero, and +i staggers each drone's angle.
          e.transform.position = Vector3.Lerp(from[i], c, p * p) + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (1f - p) * TallyWalk;
        }
        // Merging needs at least four of the six alive; with fewer, the survivors are released and
        // no colossus appears.
        if (alive < 4) {                   // killed mid-gather: the swarm scatters
          foreach (Enemy e in drones) if (e && !e.dead) { e.merging = false; e.busy = false; }
          Hud.Float(c + Vector3.up * 3f, "SCATTERED!", Art.Hex("fff0c8"), 0.9f);
          yield break;
        }
        if (UnityEngine.Random.value < 0.5f) Fx.Glow(c + UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * 1.5f, Art.Hex("ffe070"), 1, VesselLungeTime, 0.4f, 0.08f, 0.4f);
        yield return null;
      }
      // The colossus starts at the leader's level, takes the highest surviving level, and is elite
      // if any survivor was.
      bool elite = false; int lvl = level;
      foreach (Enemy e in drones) if (e && !e.dead) { elite |= e.elite; lvl = Mathf.Max(lvl, e.level); }
      Enemy colossus = Spawn(EnemyKind.SwarmColossus, c, lvl, elite);
      // hiveCd 3 delays its first nova after forming.
      if (colossus) { colossus.Aggro(); colossus.hiveCd = 3f; }
      ImpactFlash.Spawn(c + Vector3.up * 2f, Art.Hex("ffe070"), 2.4f, 0.18f, true);
      Fx.Burst(c + Vector3.up * 2f, Art.Hex("f2bc3a"), 40, 8f, 0.1f, 0.7f, 0.6f);
      Snd("roar", 0.5f, 0.08f);
      PixelCamera.Shake(0.15f);
      foreach (Enemy e in drones) if (e && !e.dead) { e.absorbed = true; e.hp = 0; e.dead = true; e.Die(null); }   // body is gone; no scatter burst
    }

    void ResinSpit(Player target) {
      BeginAttack(target.Pos + target.vel * 0.3f - Pos);   // leads its mark
      Vector3 d = lockDir;
      tg = Telegraph.Rect(Pos, d, 10f, 0.7f, EmergeDur, TgColor,
      () => {
        var go = new GameObject("resinGlob");
        // The mesh and material are built only when their cached fields are unset, then reused.
        if (!resinSpitMesh) { var b = new MeshBuilder(); b.Blob(Vector3.zero, Vector3.one * 0.26f, 9551, 0.25f, false); resinSpitMesh = b.Build("resinSpit"); }
        if (!resinSpitMat) resinSpitMat = HiveKit.Resin();
        Art.MeshObject("glob", resinSpitMesh, resinSpitMat, go.transform, Vector3.zero, false);   // shared mesh and material for every glob
        Projectile m = Projectile.Spawn(go, Pos + d * 0.6f, d, 13f, 11f, Team.Enemy, this);
        m.radius = 0.35f; m.color = Art.Hex("e8901c");
        // The hit is dropped if this spitter no longer exists when the glob connects.
        m.onHit = (u, p) => { if (this) u.Damage(new Hit { amount = dmg * 0.9f, source = this, dir = p.vel, slow = 0.35f, slowDur = 1.6f, sfx = "squelch" }); };
        m.onEnd = p => {
          // Whatever ends the glob, honey is spilled at its ground projection.
          Vector3 ground = p.transform.position; ground.y = 0f;
          WorldGen.SpillHoney(ground, 1.5f, 5f);
          Fx.Burst(ground + Vector3.up * 0.3f, Art.Hex("e8901c"), 8, 3f, 0.1f, 0.4f, 0.6f);
        };
        Snd("squelch", 0.5f, 0.08f);
        st = S.Recover; t = 0;
      }, this);
    }

    /// <summary>When the pack has two assemblers free: the first starts building a golem at a point behind
    /// it, away from the player; kill or stun the builders to stop it.</summary>
    bool TryStartGolem(Player target) {
      // Puppets, packless assemblers and assemblers on hiveCd never start a build.
      if (puppet || pack == null || hiveCd > 0f) return false;
      var crew = new List<Enemy>();
      foreach (Enemy e in pack.alive) if (e && !e.dead && e.kind == EnemyKind.ResinAssembler) crew.Add(e);
      // Only the first assembler in pack.alive order can start a build, and only with at least one
      // partner.
      if (crew.Count < 2 || crew[0] != this) return false;
      foreach (Enemy e in crew) if (e.golemSite && !e.golemSite.dead) return false;   // already building one
      // A living golem in the pack blocks new builds and delays the next check by 15 s.
      foreach (Enemy e in pack.alive) if (e && !e.dead && e.kind == EnemyKind.ResinGolem) { hiveCd = 15f; return false; }
      // The site is 4.5 units behind the assembler on the side away from the target, snapped
      // walkable with 1.6 clearance.
      Vector3 site = World.Resolve(World.NearestWalkable(Pos + Flat(Pos - target.Pos) * 4.5f, 60), 1.6f);
      site.y = 0f;
      // A site inside a safe zone is abandoned and retried after 10 s.
      if (World.InSafeZone(site)) { hiveCd = 10f; return false; }
      Enemy golem = Spawn(EnemyKind.ResinGolem, site, level, elite);
      if (!golem) return false;
      // The golem starts busy and invulnerable with zero XP; TickAssembly clears all three when
      // progress reaches 1.
      golem.assembling = true; golem.busy = true; golem.buildProgress = 0f;   // never attacks mid-build
      golem.invuln = 9999f;   // invulnerable until the build is done
      golem.xpValue = 0;  // no XP until it's finished
      if (golem.Frig is ResinGolemRig m0) m0.building = 0f;
      golem.buildRing = BuildRingFx.Create(golem);
      if (pack != null) pack.alive.Add(golem);
      // Crew assembling is cleared here; TickAssembly sets it again for each builder that is
      // actually at the site.
      foreach (Enemy e in crew) { e.golemSite = golem; e.assembling = false; e.hiveCd = 20f; }   // next build fires once the team has recovered
      Hud.Float(site + Vector3.up * 3f, "A GOLEM IS BEING BUILT!", Art.Hex("e8901c"), 1.2f);
      Hud.Tip("assembler", "Resin Assemblers", "The crew builds a Resin Golem in 8 seconds - watch the ring fill. Kill or stun the builders to stop it.", "e8901c");
      Snd("magic", 0.5f, 0.08f);
      return true;
    }

    /// <summary>Build progress: speed scales with how many assemblers are at work; a finished build
    /// wakes the golem.</summary>
    void TickAssembly(float dt) {
      // Runs on the golem, which is why builders are matched by golemSite == this.
      int here = 0;
      foreach (Enemy e in Active)
        if (e && !e.dead && e.kind == EnemyKind.ResinAssembler && e.golemSite == this) {
          // A builder counts only within 4.2 units and while not stunned, staggered or winding up;
          // otherwise it is taken off the job.
          if ((e.Pos - Pos).magnitude < 4.2f && !e.Stunned && e.staggerT <= 0f && e.st != S.Windup) {
            e.assembling = true; here++;
            if (UnityEngine.Random.value < dt * 6f) Fx.Glow(e.Pos + Flat(Pos - e.Pos) * 1f + Vector3.up * 1f, Art.Hex("ffb040"), 1, VesselLungeTime, 0.4f, 0.08f, 0.4f);
          } else e.assembling = false;   // walked away / knocked back: off the job
        }
      if (here > 0) {
        buildIdleT = 0f;
        // Rate is dt over the configured build time times min(1, 0.45 + 0.28 per builder): one
        // builder works at 0.73, two reach 1.01 and are capped. With the default 8 s, two builders
        // finish in 8 s and one in about 11.
        buildProgress += dt / LiveConfig.F("amber.golembuild", 8f, 2f, 30f) * Mathf.Min(1f, 0.45f + here * 0.28f);   // two builders work at full speed
      } else buildIdleT += dt;
      var m = Frig as ResinGolemRig;
      if (m) m.building = buildProgress;
      if (buildRing) buildRing.progress = buildProgress;
      // The idle timer resets whenever any builder is present, so the build collapses only after
      // 3.5 s with nobody working.
      if (buildIdleT > 3.5f) {   // left unattended: it slumps back into resin
        Hud.Float(Pos + Vector3.up * 3f, "COLLAPSED!", Art.Hex("fff0c8"), 1f);
        WorldGen.SpillHoney(Pos, 3f, 8f);
        Fx.Burst(Pos + Vector3.up * 1.5f, Art.Hex("e8901c"), 24, 6f, 0.14f, 0.6f, 0.6f);
        absorbed = true; hp = 0; dead = true; Die(null);
        return;
      }
      if (buildProgress >= 1f) {
        assembling = false; busy = false; invuln = 0f;
        // A finished golem is worth 60 percent of its kind's XP.
        xpValue = Mathf.RoundToInt(Def(kind).xp * 0.6f);
        if (buildRing) { Destroy(buildRing.gameObject); buildRing = null; }
        // Every crew member pointing at this golem is released so a later build can start.
        foreach (Enemy e in Active) if (e && e.golemSite == this) { e.assembling = false; e.golemSite = null; }
        ImpactFlash.Spawn(Pos + Vector3.up * 2.2f, Art.Hex("ffc048"), 2.4f, 0.2f, true);
        Fx.Ring(Pos + Vector3.up * 0.2f, Art.Hex("ffb040"), 1f, 30, 8f, true, 0.14f);
        Hud.Float(Pos + Vector3.up * 4.5f, "RESIN GOLEM!", Art.Hex("ffb040"), 1.2f);
        Snd("roar", 0.6f, 0.08f);
        PixelCamera.Shake(0.2f);
        Aggro();
      }
    }

    void GolemSlam(Player target) {
      BeginAttack(target.Pos - Pos);
      // The slam centre is 2.2 units ahead along the locked direction, not on the golem.
      Vector3 c = Pos + lockDir * 2.2f;
      tg = Telegraph.Circle(c, 3.4f, 1f, TgColor,
      () => {
        ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("ffb040"), 1.8f, 0.14f, true);
        Fx.Ring(c + Vector3.up * 0.1f, Art.Hex("e8901c"), 0.8f, 24, 6f, true, 0.14f);
        Fx.Dust(c, 14, 5f, Game.CurrentMapDust);
        Combat.Circle(c, 3.4f, Team.Enemy, u => DealDamage(u, dmg * 1.25f, u.Pos - c, 8f, 0.3f));
        WorldGen.SpillHoney(c, 2.6f, 7f);
        Snd("heavy", 0.9f, 0.08f);
        PixelCamera.Shake(SquashDur);
        st = S.Recover; t = 0;
      }, this);
    }

    void ResinWave(Player target) {
      hiveCd = UnityEngine.Random.Range(7f, 9f);
      BeginAttack(target.Pos - Pos);
      Vector3 o = Pos, d = lockDir;
      tg = Telegraph.Cone(o, d, 8f, 60f, 1.15f, TgColor,
      () => {
        // Knockback follows the cone direction d rather than pointing away from the golem.
        Combat.Cone(o, d, 8f, 60f, Team.Enemy, u => DealDamage(u, dmg * 1.05f, d, 4f));
        for (int i = 1; i <= 3; i++) {
          // Puddles land at 2.4, 4.8 and 7.2 units, with radii 1.95, 2.3 and 2.65.
          Vector3 p = o + d * (i * 2.4f);
          WorldGen.SpillHoney(p, 1.6f + i * 0.35f, 6f);
          Fx.Burst(p + Vector3.up * 0.4f, Art.Hex("e8901c"), 10, 4f, 0.12f, 0.5f, 0.6f);
        }
        Snd("squelch", 0.8f, 0.08f);
        st = S.Recover; t = 0;
      }, this);
    }

    void SpearJab(Player target) {
      BeginAttack(target.Pos - Pos);
      Vector3 o = Pos, d = lockDir;
      // The length and width given to the telegraph are reused for Combat.Rect, so the hit covers
      // the shown strip.
      tg = Telegraph.Rect(o, d, 4.4f, 1.1f, 0.6f, TgColor,
      () => {
        Combat.Rect(o, d, 4.4f, 1.1f, Team.Enemy, u => DealDamage(u, dmg * 1.1f, d, 5f));
        Fx.Glow(o + d * 3.6f + Vector3.up * 1.4f, Art.Hex("fff0c8"), 4, 0.2f, 0.2f, 0.08f, 0.3f);
        Snd("slash", 0.5f, 0.08f);
        st = S.Recover; t = 0;
      }, this);
    }
  }
}
