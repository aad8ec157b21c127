/*
 * Runs the Warrior class kit, built around a FURY meter from 0 to 100. Melee hits, shield hits,
 * charge contact, counters and damage taken all fill the meter through AddFury, and slot 5 spends
 * a full meter on a ten-second Berserk state. Tick handles the combo timeout, idle fury decay and
 * the Berserk countdown. Fire hands each attack slot to its own routine, while the charge and the
 * shield block run in the Dash, Counter and Riposte overrides. The Berserk flag changes colours,
 * elements and stat multipliers, and RecalcStats is called on entry and exit so those changes take
 * effect.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
  /// <summary>Warrior: a berserker with a shield. Every hit and every hurt feeds the FURY meter — unleash it as BERSERK, faster, stronger and briefly burning everything you touch.</summary>
  public class WarriorKit : ClassKit {
    public override PlayerClass Class => PlayerClass.Warrior;
    public override string Title => "Warrior";
    public override string Role => "Melee · Bruiser · Berserk";
    public override string Lore => "A berserker of the Citadel. Every blow steps into the enemy and fills the FURY meter — unleash it to go Berserk: faster, stronger, burning.";
    public override WeaponKind Weapon => WeaponKind.Sword;
    public override OffhandKind Offhand => OffhandKind.Shield;
    /// <summary>
    /// Colours and multipliers below read Berserk each time, so they switch the moment berserkT
    /// crosses zero.
    /// </summary>
    public override Color HitColor => Berserk ? Ember : Steel;
    public override Color TrailColor => Berserk ? Ember : Art.Hex("ffe8c0");
    public override Color CounterColor => Art.Hex("ffd34a");
    public override float HpMul => 1.35f;
    public override float ArmorBonus => 25f;
    /// <summary>
    /// StartBerserk and EndBerserk both call p.RecalcStats, so anything derived from these four
    /// multipliers is recomputed at exactly those two moments.
    /// </summary>
    public override float DamageTakenMul => Berserk ? 0.75f : 0.9f;
    public override float DamageMul => Berserk ? 1.2f : 1f;
    public override float AttackSpeedMul => Berserk ? 1.5f : 1f;
    public override float MoveMulExtra => Berserk ? 1.25f : 1f;
    public override float BasicMoveMul => 0.6f;
    public override float CounterTime => 1f;
    public override float CounterMoveMul => 0.3f;

    const float BerserkDur = 10f;
    static readonly Color Ember = new Color(1f, 0.42f, 0.16f);
    static readonly Color Steel = new Color(1f, 0.88f, 0.7f);

    /// <summary>
    /// combo is the index (0, 1 or 2) of the next Cleave strike, and comboT is the seconds left
    /// before it falls back to 0.
    /// </summary>
    int combo;
    /// <summary>
    /// fury is kept in 0..100; furyIdle counts seconds since the last AddFury; berserkT is the
    /// Berserk time remaining.
    /// </summary>
    float comboT, fury, furyIdle, berserkT;
    /// <summary>
    /// Captured once when the leap starts, so the channel lerps between fixed points even as the
    /// player moves.
    /// </summary>
    Vector3 leapFrom, leapTo;
    /// <summary>
    /// Units already struck by the current charge; Dash clears it, so each charge hits a unit at
    /// most once.
    /// </summary>
    readonly HashSet<Unit> chargeHit = new HashSet<Unit>();
    /// <summary>
    /// Enemies scooped up by an EX charge; DashTick drags them along and DashEnd slams them, then
    /// clears the list.
    /// </summary>
    readonly List<Unit> carried = new List<Unit>();

    bool Berserk => berserkT > 0;
    /// <summary>
    /// True only with a full meter, outside Berserk, with slot 5 set up and reporting Ready.
    /// </summary>
    public bool UltimateReadyReadOnly => fury >= 100f && !Berserk && a[5] != null && a[5].Ready;
    public override string Status {
      get {
        if (Berserk) return "BERSERK  " + berserkT.ToString("0.0") + "s";
        // One filled box per 10 fury, e.g. fury 47 gives 4 filled and 6 empty boxes; fury stays in
        // 0..100, so the counts never go out of range.
        int bars = Mathf.FloorToInt(fury / 10f);
        return "FURY " + new string('■', bars) + new string('□', 10 - bars) + (fury >= 100f ? "  — press R!" : "");
      }
    }
    public override HumanoidStyle Style => new HumanoidStyle {
      reference05 = true,
      scale = 1.06f, skin = Art.Hex("e8b890"), tunic = Art.Hex("8a3a2a"), pants = Art.Hex("4a3a32"),
      accent = Art.Hex("c8a040"), hair = Art.Hex("3a2a1a"), head = HeadKind.Hair, pads = true, cape = true };

    public override void Init() {
      // Slots 0–6 are filled by index; CanStart, OnWindup and Fire all switch on these same
      // numbers, and slot 5 is the one gated on fury.
      a[0] = Ab("Cleave", "LMB", "sword", Steel, "Three-strike combo that steps into the enemy. The third strike is a leaping chop.\nRight after a dash: SHIELD RAM (stun).", 0f, 0.12f, 0.18f);
      a[0].scalesWithAttackSpeed = true;
      a[1] = Ab("Shield Toss", "RMB", "shield", Art.Hex("ffd34a"), "Hurl your shield: it ricochets between enemies, stuns, and boomerangs back through everything.", 5f, 0.16f, 0.22f);
      a[1].exCost = 25; a[1].exDesc = "EX (Shift): +2 ricochets and a 1.2s stun.";
      a[2] = Ab("Heroic Charge", "Space", "charge", Art.Hex("ff9a5a"), "Charge forward, bowling through enemies. Attack right after for a Shield Ram.", 5f, 0.15f, 0.2f);
      a[2].exCost = 25; a[2].exDesc = "EX (Shift+Space): JUGGERNAUT - a longer charge that scoops enemies up, carries them and slams them into the ground (stun).";
      a[3] = Ab("Whirlwind", "Q", "whirl", Art.Hex("e0e8ff"), "Spin for 1.4s, hitting and pulling everything around you. You move while spinning.", 8f, 0.06f, 0.15f);
      a[3].exCost = 25; a[3].exDesc = "EX (Shift): a blazing whirl with larger radius that ignites.";
      a[4] = Ab("Leap Slam", "E", "leap", Art.Hex("ffb04a"), "Leap to the target area and slam down, stunning everything you land on.", 7f, 0.1f, 0.25f);
      a[4].exCost = 25; a[4].exDesc = "EX (Shift): EARTHSPLITTER — the landing tears three fissures of fire.";
      a[5] = Ab("Berserk", "R", "berserk", Ember, "Needs a FULL Fury meter. For 10s: +50% attack speed, +25% speed, +20% damage, lifesteal, burning strikes, -25% damage taken.", 1f, 0.1f, 0.15f);
      a[6] = Ab("Bulwark", "F", "block", Art.Hex("ffd34a"), "Raise your shield: reflect projectiles and stun melee attackers.", 8f, 0.15f, 0.2f);
    }

    // ---------- fury ----------
    void AddFury(float f) {
      // Fury cannot build during Berserk; StartBerserk zeroes it, so the meter starts empty when
      // Berserk ends.
      if (Berserk) return;
      // Clamped at the top, e.g. 95 + 9 gives 100; any call during normal play also restarts the
      // idle timer.
      fury = Mathf.Min(100f, fury + f);
      furyIdle = 0;
      // Fires on only one frame in 20, so hits landing at full meter puff flame occasionally
      // rather than every hit.
      if (fury >= 100f && f > 0 && Time.frameCount % 20 == 0) Fx.Fire(Chest, 6, 0.4f, 1.5f, 0.2f);
    }
    /// <summary>
    /// For slot 5 outside Berserk, this fills the meter so the fury check in CanStart passes.
    /// </summary>
    public override void GhostVariant(int slot, int variant) { if (slot == 5 && !Berserk) fury = 100f; }
    public override bool CanStart(int slot, bool ex) {
      // Slot 5 is refused below a full meter, and the floating message appears only when R reads
      // as pressed; it is also refused while already berserk; every other slot is always allowed.
      if (slot == 5 && !Berserk && fury < 100f) {
        if (GameInput.Down(GameInput.K.R))
          Hud.Float(p.Pos + Vector3.up * 2.4f, "Fury not full (" + Mathf.FloorToInt(fury) + "%)", Ember, 0.8f);
        return false;
      }
      if (slot == 5 && Berserk) return false;
      return true;
    }

    // ---------- tick ----------
    public override void Tick(float dt) {
      // After a strike sets comboT to 0.9, no follow-up within 0.9s sends the next Cleave back to
      // the first strike.
      if (comboT > 0) { comboT -= dt; if (comboT <= 0) combo = 0; }
      furyIdle += dt;
      // After 4s without a fury change, the meter drains 6 per second, so a full 100 empties in
      // about 16.7s more.
      if (!Berserk && furyIdle > 4f) fury = Mathf.Max(0, fury - 6f * dt);
      // The chance per tick rises with fury, e.g. at 60 it is 0.6 × 0.35 = 0.21; below 60 the wisp
      // is steam, from 60 up it is an ember glow.
      if (!Berserk && fury > 20f && Random.value < fury / 100f * 0.35f) {
        Vector3 wisp = p.Pos + Vector3.up * 1.55f + p.transform.right * (Random.value < 0.5f ? -0.35f : 0.35f);
        if (fury < 60f) Fx.Steam(wisp, 1, 0.1f);
        else Fx.Glow(wisp, Ember, 1, 0.15f, 1.2f, 0.08f, 0.6f);
      }
      // While the meter is full and waiting, flames rise every fourth frame.
      if (fury >= 100f && !Berserk && Time.frameCount % 4 == 0)
        Fx.Fire(p.Pos + Vector3.up * 1.3f + Random.insideUnitSphere * 0.3f, 1, 0.2f, 1.2f, 0.14f);
      if (Berserk) {
        berserkT -= dt;
        if (Time.frameCount % 2 == 0) Fx.Fire(p.Pos + Vector3.up * Random.Range(0.3f, 1.8f) + Random.insideUnitSphere * 0.35f, 1, 0.15f, 1.6f, 0.18f);
        // The countdown ending is the only path into EndBerserk.
        if (berserkT <= 0) EndBerserk();
      }
    }

    // ---------- attacks ----------
    public override void OnWindup(int slot, bool ex, float dur) {
      // The pose must match what Fire will do, so slot 0 checks the same DashStrike and combo
      // values; strikes 0 and 1 swing from opposite sides and strike 2 is the overhead.
      switch (slot) {
        case 0:
          if (DashStrike) p.rig.Play(Pose.Block, dur + 0.2f, 1, -1);
          else if (combo == 2) p.rig.Play(Pose.Overhead, dur + 0.24f, 1, dur + 0.15f);
          else p.rig.Play(Pose.Slash, dur + 0.16f, combo == 0 ? 1 : -1, dur + 0.05f);
          break;
        case 1: p.rig.Play(Pose.Throw, dur + 0.2f, -1, dur); break;
        case 4:
          // The legacy animation clock gets a plain raise instead of the timed overhead.
          if (AnimClock.Legacy) p.rig.Play(Pose.Raise, dur + 0.45f, 1, -1);
          else p.rig.Play(Pose.Overhead, dur + 0.54f, 1, dur + 0.42f);
          break;
        case 5: p.rig.Play(Pose.Raise, dur + 0.4f, 1, -1); break;
      }
    }
    /// <summary>
    /// True for 0.4s after the last dash ended; this window turns the next basic attack into a
    /// Shield Ram.
    /// </summary>
    bool DashStrike => Time.time - p.dashEndTime < 0.4f;
    public override void Fire(int slot, bool ex) {
      switch (slot) {
        case 0: if (DashStrike) ShieldRam(); else Cleave(); break;
        case 1: ShieldToss(ex); break;
        case 3: Whirlwind(ex); break;
        case 4: LeapSlam(ex); break;
        case 5: StartBerserk(); break;
      }
    }

    /// <summary>
    /// Strikes 0 and 1 are stepping cone slashes that advance combo; strike 2 is the leaping chop
    /// with a circle hit that resets it. swingLanded is cleared so the first unit hit by this swing
    /// counts as the main hit.
    /// </summary>
    void Cleave() {
      bool star = combo == 2;
      swingLanded = false;
      if (!star) {
        Vector3 dir = p.AttackStep(1f, 4.5f, 0.09f, 70f);
        // Strike 0 sweeps from +1, strike 1 from −1, so consecutive slashes mirror each other.
        float side = combo == 0 ? 1f : -1f;
        p.StartCoroutine(Delayed(0.05f, () => {
          // The origin is read after the 0.05s delay, so the hit comes from where the attack step
          // has carried the player.
          Vector3 o = p.Pos;
          SlashFx.Spawn(o + dir * 0.3f, dir, 3.0f, 140f, HitColor, side, 0.16f, 1.05f, side * 12f);
          EchoArc(o + dir * 0.3f, dir, 3.0f, 140f, side, side * 12f, 1.05f);
          p.SwingTrail(0.18f, false);
          int hits = Combat.Cone(o, dir, 2.9f, 140f, Team.Player, u => HitMelee(u, 1f, u.Pos - o, 3f, 0.035f));
          Sfx.Play("slash", 0.7f, 0.08f);
          if (hits > 0) PixelCamera.Kick(dir, 0.25f);
          // Berserk adds a 4-step fire wave at half coefficient along the slash direction.
          if (Berserk) p.StartCoroutine(FireWave(o, dir, 4, 0.5f));
        }));
        // This runs at once, not in the delayed action, so a quick next click already sees the
        // advanced combo.
        comboT = 0.9f; combo++;
      } else {
        Vector3 dir = p.AttackStep(2.4f, 5.5f, 0.16f, 70f);
        p.StartCoroutine(Delayed(0.15f, () => {
          // The chop lands 1.3 units ahead of wherever the player is after the longer 2.4 step.
          Vector3 c = p.Pos + dir * 1.3f;
          SlashFx.Spawn(p.Pos + dir * 0.2f, dir, 3.4f, 170f, Art.Hex("fff4d8"), 1f, 0.22f, 0.35f);
          EchoArc(p.Pos + dir * 0.2f, dir, 3.4f, 170f, 1f, 0f, 0.35f);
          p.SwingTrail(0.2f, false);
          ImpactFlash.Spawn(c + Vector3.up * 0.3f, HitColor, 2.0f, 0.16f, true);
          Fx.Dust(c, 16, 4, Game.CurrentMapDust); Fx.Ring(c, HitColor, 0.6f, 24, 6, false, 0.2f);
          GroundMark.Crack(c, 1.3f + p.Prowess * 0.4f);
          if (Berserk) Fx.Fire(c, 20, 1.2f, 3, 0.2f);
          Combat.Circle(c, 2.6f, Team.Player, u => HitMelee(u, 1.8f, u.Pos - p.Pos, 8f, 0.06f));
          Sfx.Play("heavy", 0.9f, 0.08f); PixelCamera.Shake(0.25f); PixelCamera.Kick(dir, 0.45f);
          // The Warlord Cleaver power or Berserk extends the chop with a 7-step wave at 1.1
          // coefficient.
          if (p.Has(Power.WarlordCleaver) || Berserk) p.StartCoroutine(FireWave(c, dir, 7, 1.1f));
        }));
        combo = 0; comboT = 0;
      }
    }
    void ShieldRam() {
      // Hits a 110° cone with stun 1.0, and knocks everyone along the ram direction rather than
      // outward from the player.
      Vector3 dir = p.AttackStep(1.8f, 4f, 0.08f, 70f);
      p.StartCoroutine(Delayed(0.05f, () => {
        Vector3 o = p.Pos;
        ImpactFlash.Spawn(o + dir * 1.4f + Vector3.up, Art.Hex("ffd34a"), 2.2f, 0.18f, true);
        SlashFx.Spawn(o, dir, 3.2f, 100f, Art.Hex("ffd34a"), 1f, 0.2f, 0.9f);
        EchoArc(o, dir, 3.2f, 100f, 1f, 0f, 0.9f);
        Fx.Ring(o + dir, Art.Hex("ffd34a"), 0.4f, 20, 7, true, 0.16f);
        int hits = Combat.Cone(o, dir, 3.2f, 110f, Team.Player, u => HitMelee(u, 1.6f, dir, 11f, 0.07f, 1.0f));
        Sfx.Play("block", 1f, 0.08f); Sfx.Play("heavy", 0.6f, 0.08f); PixelCamera.Shake(0.3f); PixelCamera.Kick(dir, 0.5f);
        if (hits > 0) Hud.Float(p.Pos + Vector3.up * 2.5f, "SHIELD RAM!", Art.Hex("ffd34a"), 1f);
      }));
      // Resets the chain so the Cleave after a ram starts again from strike 0.
      combo = 0;
    }
    // Only the first strike of a swing gets the hitstop and the bigger FURY gain.
    bool swingLanded;
    bool HitMelee(Unit u, float coef, Vector3 dir, float knock, float hitstop = 0.035f, float stun = 0) {
      // The first call after swingLanded is cleared takes the main role whether or not its hit
      // lands; later calls in the same swing get no hitstop and 4 fury instead of 9.
      bool main = !swingLanded; swingLanded = true;
      bool ok = p.HitEnemy(u, main ? coef : coef, dir, knock, Berserk ? Element.Fire : Element.Physical, false, main ? hitstop : 0f, stun);
      if (ok) AddFury(main ? 9f : 4f);
      return ok;
    }
    /// <summary>
    /// Runs the action after t seconds on the player's coroutine runner.
    /// </summary>
    IEnumerator Delayed(float t, System.Action a) { yield return new WaitForSeconds(t); a(); }
    /// <summary>
    /// Advances one unit per step along dir and stops at the first blocked point; the per-wave set
    /// hits each unit once. Seven steps reach 7 units in about 0.25s.
    /// </summary>
    IEnumerator FireWave(Vector3 o, Vector3 dir, int steps, float coef) {
      var hit = new HashSet<Unit>();
      for (int i = 1; i <= steps; i++) {
        Vector3 c = o + dir * i;
        if (World.Blocked(c, 0.2f)) break;
        Fx.Fire(c + Vector3.up * 0.3f, 6, 0.6f, 2.5f, 0.24f);
        // A flash on every second step only.
        if (i % 2 == 0) ImpactFlash.Spawn(c + Vector3.up * 0.5f, Ember, 0.7f, 0.1f);
        Combat.Circle(c, 1.3f, Team.Player, u => { if (hit.Add(u)) p.HitEnemy(u, coef, dir, 3f, Element.Fire, false, 0f, 0f, 0f, 0f, 0f, 1f); });
        yield return new WaitForSeconds(0.035f);
      }
    }
    void ShieldToss(bool ex) {
      // Base 2 ricochets, +2 for EX and +2 for Oath Bulwark, so up to 6.
      int bounces = 2 + (ex ? 2 : 0) + (p.Has(Power.OathBulwark) ? 2 : 0);
      // 0.5s or 1.2s of stun, doubled by Oath Bulwark, so up to 2.4s.
      float stun = (ex ? 1.2f : 0.5f) * (p.Has(Power.OathBulwark) ? 2f : 1f);
      float range = 1.2f + (Berserk ? 0.4f : 0);
      // This third value goes into LaunchShield's coef parameter and 12f into its range, so
      // Berserk raises the shield's damage coefficient from 1.2 to 1.6. The new set is shared by
      // the whole ricochet chain.
      LaunchShield(p.Pos, Aim, 12f, bounces, stun, range, new HashSet<Unit>());
      Sfx.Play("dash", 0.5f);
    }
    GameObject ShieldVisual() {
      // the equipped shield if the rig can hand one over, otherwise a plain disc
      var eq = p.rig ? p.rig.GetComponent<ReferenceWeaponPose>() : null;
      // The rig's shield comes back named "EquippedShieldVis", which the spin code checks to tip
      // it flat.
      GameObject held = eq ? eq.CreateThrownOffhand() : null;
      if (held) {
        var sTrail = new GameObject("ShieldTrail"); sTrail.transform.SetParent(held.transform, false);
        p.NeonTrail(sTrail, Art.Hex("ffd34a"), 0.4f, 0.14f);
        return held;
      }
      var vis = new GameObject("ShieldVis");
      var mb = new MeshBuilder();
      mb.Prism(new Vector3(0, -0.04f, 0), 0.38f, 0.38f, 0.08f, 8, 0f, true);
      Art.MeshObject("disc", mb.Build("thrownShield"), Art.Mat("metal", Art.Hex("e8d8a0"), new Color(1.4f, 1f, 0.3f), 0.05f), vis.transform);
      p.NeonTrail(vis, Art.Hex("ffd34a"), 0.4f, 0.14f);
      return vis;
    }
    /// <summary>
    /// Spawns the shield at ground height, flying at 26 with no pierce. On a hit it damages the
    /// unit, then passes a new leg to the nearest untouched hostile within 7 units, one bounce
    /// fewer and coef ×0.9, e.g. 1.2, 1.08, 0.972.
    /// </summary>
    void LaunchShield(Vector3 from, Vector3 dir, float range, int bouncesLeft, float stun, float coef, HashSet<Unit> hit) {
      var vis = ShieldVisual();
      var proj = Projectile.Spawn(vis, new Vector3(from.x, 0, from.z) + dir * 0.6f, dir, 26f, range, Team.Player, p);
      proj.radius = 0.5f; proj.height = 1.1f; proj.pierce = 0;
      // The projectile travels at y 0, and the visual sits 1.1 up so it flies at chest height.
      vis.transform.localPosition = Vector3.up * 1.1f;
      proj.onTick = pr => {
        var gfx = pr.transform.GetChild(0);
        // Spins at 1400° per second; the equipped shield is first tipped 90° so it spins flat.
        gfx.localRotation = Quaternion.Euler(gfx.name == "EquippedShieldVis" ? 90 : 0, Time.time * 1400f, 0);
        if (Random.value < 0.5f) Fx.Magic(pr.transform.position + Vector3.up * 1.1f, Art.Hex("ffd34a"), 1, 0.2f, 0f, 0.08f);
      };
      // Per leg: a leg that handed off to a ricochet does not start a return, so only the last leg
      // of the chain flies home.
      bool bounced = false;
      proj.onHit = (u, pr) => {
        // The shared set blocks repeat hits on a unit anywhere in the chain.
        if (!hit.Add(u)) return;
        p.HitEnemy(u, coef, pr.vel, 4f, Element.Physical, false, 0.04f, stun);
        ImpactFlash.Spawn(u.Pos + Vector3.up, Art.Hex("ffd34a"), 1.2f, 0.12f, false);
        Sfx.Play("block", 0.6f, 0.08f);
        AddFury(6f);
        if (bouncesLeft > 0) {
          // ricochet to the nearest enemy not yet hit
          Unit next = null; float best = 49f;
          foreach (var o in Unit.All) {
            if (o == u || hit.Contains(o) || !Combat.Hostile(Team.Player, o)) continue;
            float d = (o.Pos - u.Pos).sqrMagnitude; if (d < best) { best = d; next = o; }
          }
          if (next != null) { bounced = true; Vector3 nd = next.Pos - u.Pos; nd.y = 0; LaunchShield(u.Pos, nd.normalized, nd.magnitude + 2f, bouncesLeft - 1, stun, coef * 0.9f, hit); }
        }
      };
      // The return hits at 0.6 × this leg's coefficient and is skipped if the player object is
      // gone.
      proj.onEnd = pr => { if (!bounced && p) p.StartCoroutine(ShieldReturn(pr.transform.position, coef * 0.6f)); };
    }
    // The shield flies back to you, hitting whatever it passes through; catching it
    // takes a second off the toss cooldown.
    IEnumerator ShieldReturn(Vector3 from, float coef) {
      var vis = ShieldVisual();
      // A 3s backstop; the loop lasts at most 1.2s and destroys the visual itself.
      Object.Destroy(vis, 3f);
      Vector3 pos = new Vector3(from.x, 0, from.z);
      var hit = new HashSet<Unit>();
      for (float t = 0; t < 1.2f; t += Time.deltaTime) {
        // Homes at 28 units per second toward the player's current position and counts as caught
        // within 0.8.
        Vector3 to = p.Pos - pos; to.y = 0;
        if (to.magnitude < 0.8f) break;
        pos += to.normalized * 28f * Time.deltaTime;
        vis.transform.position = pos + Vector3.up * 1.1f;
        // it keeps SPINNING all the way back - a shield still turning at your hand reads
        // as "here it is" instead of "there goes the shield"
        if (vis.name == "EquippedShieldVis") vis.transform.rotation = Quaternion.Euler(90, Time.time * 1400f, 0);
        else vis.transform.GetChild(0).localRotation = Quaternion.Euler(0, Time.time * 1400f, 0);
        // Its own hit set means the return can strike units the outbound flight already hit, but
        // each only once.
        Combat.Circle(pos, 0.7f, Team.Player, u => { if (hit.Add(u)) p.HitEnemy(u, coef, to, 3f, Element.Physical, false, 0.02f); });
        yield return null;
      }
      // Trails are detached and stop emitting so they fade out instead of vanishing with the
      // shield.
      foreach (var tr in vis.GetComponentsInChildren<TrailRenderer>()) { tr.transform.SetParent(null, true); tr.autodestruct = true; tr.emitting = false; }
      Object.Destroy(vis);
      Fx.Magic(Chest, Art.Hex("ffd34a"), 6, 0.4f, 0.5f, 0.1f);
      Sfx.Play("block", 0.4f, 0.08f);
      // Runs after the loop however it ended, including the 1.2s timeout, and never drops below
      // zero.
      a[1].cdLeft = Mathf.Max(0, a[1].cdLeft - 1f);
    }
    public override DashInfo Dash() {
      // Clearing both sets here is what limits each charge to one hit per unit and a fresh carry
      // list.
      chargeHit.Clear(); carried.Clear();
      // EX travels 12 units in 0.42s and is invulnerable the whole way; the normal charge covers
      // 8.5 in 0.3s with 0.12s invulnerability.
      if (p.dashEx) return new DashInfo { distance = 12f, time = 0.42f, invuln = 0.42f, towardAim = true };
      return new DashInfo { distance = 8.5f, time = 0.3f, invuln = 0.12f, towardAim = true };
    }
    public override void DashStart(Vector3 dir) {
      // Knockback is zeroed at the start and on every tick so incoming hits cannot shove the
      // charge off course.
      p.knockVel = Vector3.zero;
      Sfx.Play("roar", 0.25f);
      p.rig.Play(Pose.Block, 0.3f, 1, -1);
    }
    public override void DashTick(float t) {
      p.knockVel = Vector3.zero;
      // EX: wind up the slam over the last stretch of the charge
      if (p.dashEx && t >= 0.7f && !AnimClock.Legacy && p.rig.CurrentPose != Pose.Overhead) {
        float hold = (1f - t) * 0.42f;
        p.rig.Play(Pose.Overhead, hold + 0.12f, 1, hold);
      }
      // carried enemies ride above and ahead of you
      for (int i = carried.Count - 1; i >= 0; i--) {
        var c = carried[i];
        // Dead or destroyed units are dropped, and going ghost releases everyone.
        if (!c || c.dead || p.ghost) { carried.RemoveAt(i); continue; }
        Vector3 at = p.Pos + p.transform.forward * (1.1f + c.radius) + p.transform.right * ((i % 3) - 1) * 0.7f;
        c.transform.position = World.Resolve(new Vector3(at.x, 0, at.z), c.radius);
        c.knockVel = Vector3.zero;
      }
      if (Time.frameCount % 2 == 0) {
        Fx.Dust(p.Pos, 3, 2.5f, Game.CurrentMapDust);
        Fx.Magic(p.Pos + Vector3.up * 0.9f + Aim * 0.6f, Art.Hex("ffd34a"), 2, 0.3f, 0f, 0.1f);
      }
      // The contact zone sits 0.6 ahead with radius 1.4; an EX charge scoops any non-boss,
      // non-prop unit, and knockback mixes forward with half of the outward direction.
      Combat.Circle(p.Pos + p.transform.forward * 0.6f, 1.4f, Team.Player, u => {
        if (!chargeHit.Add(u)) return;
        if (p.dashEx && !u.isBoss && !u.isProp) carried.Add(u);
        p.HitEnemy(u, 0.9f, p.transform.forward + (u.Pos - p.Pos).normalized * 0.5f, 10f, Element.Physical, false, 0.05f, 0.5f);
        ImpactFlash.Spawn(u.Pos + Vector3.up, Art.Hex("ffd34a"), 1f, 0.1f, false); AddFury(6f);
        PixelCamera.Shake(0.15f);
      });
    }
    public override void DashEnd() {
      Fx.Ring(p.Pos, Art.Hex("ffe2b0"), 0.6f, 16, 4, false, 0.2f);
      // Only EX charges slam; the ring above plays for every charge.
      if (!p.dashEx) return;
      Vector3 at = p.Pos + p.transform.forward * 1.2f;
      if (p.rig.CurrentPose != Pose.Overhead) p.rig.Play(Pose.Overhead, 0.25f, 1, -1);
      Juice.Hitstop(0.06f); PixelCamera.Shake(0.5f);
      Sfx.Play("boom", 0.9f); ImpactFlash.Spawn(at + Vector3.up * 0.5f, Ember, 2.6f, 0.2f, true);
      Fx.Ring(at, Ember, 0.8f, 30, 9f, true, 0.16f); Fx.Dust(at, 20, 5f, Game.CurrentMapDust);
      GroundMark.Crack(at, 2f);
      // The slam hits a 3.2 radius 1.2 ahead; carried units take 1.6 coefficient and true for the
      // sixth argument, others 1.0.
      Combat.Circle(at, 3.2f, Team.Player, u => {
        bool carry = carried.Contains(u);
        p.HitEnemy(u, carry ? 1.6f : 1f, u.Pos - at, 7f, Element.Physical, carry, 0.05f, 1f);
      });
      // A flat 10 fury per EX slam, whether or not anything was caught.
      AddFury(10f);
      carried.Clear();
    }

    void Whirlwind(bool ex) {
      // Lasts 1.4s, or 2.1s with Whirling Gauntlets; EX widens the radius from 2.8 to 3.4.
      float dur = 1.4f * (p.Has(Power.WhirlingGauntlets) ? 1.5f : 1f);
      float r = ex ? 3.4f : 2.8f;
      float next = 0f;
      p.rig.Play(Pose.Spin, dur, 1, -1);
      p.SwingTrail(dur, false);
      Sfx.Play("slash", 0.8f);
      Color col = ex || Berserk ? Ember : Art.Hex("e0e8ff");
      int arcs = 0;
      p.StartChannel(dur, 0.85f, false, t => {
        // 18 arcs a second, and a pulse of damage every 0.2s
        float cursor = t * dur;
        // At most one arc per tick, so a slow frame lags behind the 18-per-second rate instead of
        // bursting.
        if (cursor * 18f >= arcs) {
          arcs++;
          Color c = p.Prowess >= 0.5f && arcs % 2 == 0 ? p.Aff.glow : col;
          SlashFx.Spawn(p.Pos, Quaternion.Euler(0, Time.time * 900, 0) * Vector3.forward, r, 140f, c, 1f, 0.13f, 1f, 0f);
          if (ex || Berserk) Fx.Fire(p.Pos + Vector3.up * 0.8f, 2, r * 0.7f, 1.2f, 0.2f);
          Fx.Dust(p.Pos, 1, 3f, Game.CurrentMapDust);
        }
        // Damage pulses every 0.2s of spin, about seven over a 1.4s whirl.
        if (cursor >= next) {
          next += 0.2f;
          Sfx.Play("slash", 0.4f, 0.2f);
          Combat.Circle(p.Pos, r, Team.Player, u => {
            Vector3 inw = p.Pos - u.Pos; inw.y = 0;
            // Units farther than 1.3 are pulled inward by 2, or 4 with the gauntlets; closer ones
            // are left in place.
            if (inw.magnitude > 1.3f && !p.ghost) u.knockVel += inw.normalized * (p.Has(Power.WhirlingGauntlets) ? 4f : 2f);
            // Each pulse that lands adds 3 fury.
            if (p.HitEnemy(u, 0.5f, u.Pos - p.Pos, 0.5f, ex || Berserk ? Element.Fire : Element.Physical, false, 0f, 0f, 0f, 0f, 0f, 1.2f)) AddFury(3f);
          });
        }
      }, null);
    }
    void LeapSlam(bool ex) {
      // The PvP intent is captured at cast time so the landing reports the same intent later.
      Net.DepthsPvpAttack pvp = p.DepthsPvpCastIntent;
      leapFrom = p.Pos;
      // The target is the aim point up to 8 away, passed through World.DashBody24 from the start
      // point.
      leapTo = World.DashBody24(leapFrom, AimPoint(8f), p.radius);
      Sfx.Play("roar", 0.4f); Fx.Dust(p.Pos, 10, 3, Game.CurrentMapDust);
      p.StartChannel(0.42f, 0f, true, t => {
        Vector3 a = Vector3.Lerp(leapFrom, leapTo, t);
        p.transform.position = World.DashBody24(p.Pos, a, p.radius);
        // The sine arc peaks at 2.4 above the ground halfway through and returns to 0 at landing.
        p.rig.hover = Mathf.Sin(t * Mathf.PI) * 2.4f;
        Vector3 h = leapTo - leapFrom; h.y = 0;
        if (h.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(h);
        if (Time.frameCount % 2 == 0) Fx.Magic(a + Vector3.up * (1f + p.rig.hover), ex ? Ember : Art.Hex("ffe8c0"), 2, 0.3f, -1f, 0.1f);
      }, () => {
        p.rig.hover = 0;
        Vector3 c = p.Pos;
        Juice.Hitstop(0.07f); PixelCamera.Shake(ex ? 0.7f : 0.45f);
        Sfx.Play("boom", 1f); ImpactFlash.Spawn(c + Vector3.up * 0.5f, ex ? Ember : Art.Hex("ffe2b0"), ex ? 3.5f : 2.6f, 0.22f, true);
        Fx.Ring(c, ex ? Ember : Art.Hex("ffe2b0"), 1f, 40, 10f, true, 0.16f);
        Fx.Dust(c, 24, 5f, Game.CurrentMapDust);
        GroundMark.Crack(c, (ex ? 2.8f : 2.2f) * (1f + p.Prowess * 0.25f));
        if (ex) GroundMark.Scorch(c, 2.2f, null, 3.5f);
        for (int k = 0; k < 8; k++) {
          // Eight dust bursts 45° apart on a circle of radius 2.
          float am = k * Mathf.PI / 4f;
          Fx.Burst(c + new Vector3(Mathf.Cos(am), 0.2f, Mathf.Sin(am)) * 2f, Art.Hex("b8a890"), 3, 5f, 0.2f, 0.5f, 0.6f);
        }
        // Reset so the first unit caught by the landing gets the main hit's hitstop and 9 fury.
        swingLanded = false;
        Net.RequestDepthsPvpImpact(p, pvp, c);
        Combat.Circle(c, 3.2f, Team.Player, u => HitMelee(u, ex ? 2.6f : 1.8f, u.Pos - c, 9f, 0.07f, 0.7f));
        if (ex) {
          Sfx.Play("fire", 0.8f);
          Fx.Fire(c, 40, 2.5f, 4f, 0.3f);
          // Three fissures at −35°, 0° and +35° around the aim direction at the moment of landing.
          for (int i = -1; i <= 1; i++) p.StartCoroutine(Fissure(c, Quaternion.Euler(0, i * 35f, 0) * Aim));
        }
      });
    }
    /// <summary>
    /// Six steps at 2.2, 3.4 and on up to 8.2 units out, 0.05s apart, each leaving a burning field;
    /// a wall stops the line and each unit is hit once per fissure.
    /// </summary>
    IEnumerator Fissure(Vector3 c, Vector3 dir) {
      var hit = new HashSet<Unit>();
      for (int i = 1; i <= 6; i++) {
        Vector3 at = c + dir * (1.2f * i + 1f);
        if (World.Blocked(at, 0.3f)) break;
        GroundField.Spawn(at, 0.9f, p.WeaponDamage * 0.9f, 4f, Element.Fire, Team.Player, p);
        Fx.Fire(at + Vector3.up * 0.2f, 10, 0.5f, 3, 0.26f);
        Fx.Dust(at, 4, 2);
        GroundMark.Scorch(at, 0.8f, null, 4f);
        Combat.Circle(at, 1.1f, Team.Player, u => { if (hit.Add(u)) p.HitEnemy(u, 1.2f, dir, 4f, Element.Fire, false, 0f, 0.4f); });
        yield return new WaitForSeconds(0.05f);
      }
    }

    // ---------- berserk ----------
    void StartBerserk() {
      // Emptying the meter here, with AddFury refusing gains during Berserk, keeps the meter empty
      // for the whole duration.
      berserkT = BerserkDur; fury = 0;
      p.SetGlow(new Color(0.9f, 0.18f, 0.05f));
      if (p.visual) p.visual.localScale = Vector3.one * 1.12f;
      Sfx.Play("roar", 1f, 0f);
      Juice.SlowMo(0.25f, 0.3f); PixelCamera.Shake(0.5f);
      ImpactFlash.Spawn(Chest + Vector3.up * 0.5f, Ember, 3.5f, 0.3f, true);
      Fx.Ring(p.Pos, Ember, 0.8f, 40, 10f, true, 0.16f);
      Fx.Fire(p.Pos, 40, 1.2f, 4, 0.3f);
      Hud.Banner("BERSERK!", "Faster · Stronger · Burning", Ember);
      // A flat 1-damage stagger: stun 1s and knockback 7 to everything within 5.
      Combat.Circle(p.Pos, 5f, Team.Player, u => u.Damage(new Hit { amount = 1f, source = p, stun = 1f, knock = 7f, dir = u.Pos - p.Pos, sfx = "" }));
      // "choices and consequences": the element you've been wearing (armor + perks)
      // changes what your wrath IS, not just its color.
      Affinity aff = Affinity.For(p);
      // The affinity's size scales the blast radius, e.g. size 1.2 gives 6.6.
      float r = 5.5f * aff.size;
      ImpactFlash.Spawn(p.Pos + Vector3.up * 0.4f, aff.core, 4 * aff.size, 0.3f, true);
      Fx.Ring(p.Pos + Vector3.up * 0.1f, aff.glow, 0.6f, 44, 11, true, 0.18f);
      Fx.Burst(p.Pos + Vector3.up, aff.glow, 36, 11f, 0.16f, 0.7f, 1.2f);
      Combat.Circle(p.Pos, r, Team.Player, u =>
        p.HitEnemy(u, 4f * aff.power, u.Pos - p.Pos, 8f, aff.el, false, 0.06f, aff.storm ? 0.6f : 0f, aff.el == Element.Frost ? 0.8f : 0f));
      // a ring of burning ground around you as you wake. Each inherits the aspect's
      // ground colour so an ice warrior's ground doesn't come up burning at them.
      for (int i = 0; i < 6; i++) {
        // Six fields 60° apart on a circle at 0.6 of the blast radius.
        float am = i * Mathf.PI / 3f;
        var f = GroundField.Spawn(p.Pos + new Vector3(Mathf.Cos(am), 0, Mathf.Sin(am)) * r * 0.6f,
                                  1.5f * aff.size, p.WeaponDamage * p.DmgMul * 0.7f * aff.power, 4f, aff.el, Team.Player, p);
        // Spawn can return nothing, hence the check before tinting.
        if (f) f.Tint(aff.deep);
      }
      // Stormcaller: chain lightning to every nearby enemy
      if (aff.storm) {
        // Bolt visuals reach enemies within 1.4 times the blast radius.
        foreach (var u in Enemy.Active) if (u && !u.dead && (u.Pos - p.Pos).magnitude < r * 1.4f)
          Bolt.Spawn(p.Pos + Vector3.up * 3f, u.Pos + Vector3.up, 0.18f, 0.2f);
      }
      // Must follow setting berserkT so the recomputed stats see Berserk active.
      p.RecalcStats();
    }
    void EndBerserk() {
      // Zeroing the timer ends Berserk at once, and RecalcStats below picks up the normal
      // multipliers.
      berserkT = 0; p.SetGlow(Color.black);
      if (p.visual) p.visual.localScale = Vector3.one;
      Fx.Smoke(p.Pos + Vector3.up, 12, 0.6f);
      Hud.Float(p.Pos + Vector3.up * 2.4f, "Berserk faded", Art.Hex("c8a080"), 0.8f);
      p.RecalcStats();
    }
    /// <summary>
    /// Static, so the per-frame cap is shared by every WarriorKit instance.
    /// </summary>
    static int killFrame, killCount;
    public override void OnKill(Unit u) {
      if (!u || u.isProp) return;
      if (Time.frameCount != killFrame) { killFrame = Time.frameCount; killCount = 0; }
      // Counts 0, 1 and 2 pass, so only the first three kills in a frame get effects.
      if (killCount++ >= 3) return;
      Vector3 c = u.Pos + Vector3.up * u.height * 0.5f;
      Fx.Burst(c, Berserk ? Ember : Steel, 10, 7f, 0.11f, 0.45f, 0.8f);
      if (!u.isBoss) GroundMark.Crack(u.Pos, 0.7f + u.radius * 0.4f);
      // the aspect echoes out of the kill - gated on having one (prowess>=.5).
      float pw = p.Prowess;
      if (pw >= 0.5f) {
        Affinity aff = p.Aff;
        Fx.Ring(u.Pos + Vector3.up * 0.1f, aff.glow, 0.3f, 14, 4f + pw * 2f, true, 0.1f);
        Fx.Glow(c, aff.core, 3, 0.4f, 1.6f, 0.1f, 0.6f);
      }
    }
    /// <summary>
    /// Scales by share of max health, e.g. 20 damage at 200 max HP gives 6; any hit gives at least
    /// 2 and at most 15.
    /// </summary>
    public override void OnDamaged(float amount) => AddFury(Mathf.Clamp(amount / p.maxHp * 60f, 2f, 15f));

    // ---------- the hit that lands (see ClassKit.HitFx) ----------
    static int sndFrame;
    public override void HitFx(Unit u, Vector3 at, Vector3 dir, bool crit, float power) {
      Vector3 flat = dir; flat.y = 0;
      flat = flat.sqrMagnitude > 0.01f ? flat.normalized : p.transform.forward;
      // Crits, or hits with power 0.5 or more, get the ring, the crack and the affinity extras.
      bool big = crit || power >= 0.5f;
      float aff = p.Prowess;
      // its own direction every time - one mirror per class means one answer for every
      // enemy, and that is what made the hit look mirrored every time
      float side = (Random.value < 0.5f ? 1f : -1f) * Random.Range(55f, 75f);
      SlashFx.Spawn(u.Pos - flat * 0.4f, flat, 0.85f + power * 0.75f, 60f, Berserk ? Ember : Steel, 1f, 0.09f, at.y, side);
      Fx.Spray(at, flat + Vector3.up * 0.55f, Berserk ? Ember : Art.Hex("fff1c8"), 3 + Mathf.RoundToInt(power * 5f), 6f + power * 4f, 0.45f, 0.09f, 0.35f);
      Fx.Dust(u.Pos, 2 + Mathf.RoundToInt(power * 4f), 2f + power * 2f, Game.CurrentMapDust);
      if (big) Fx.Ring(u.Pos, Berserk ? Ember : Steel, 0.25f, 12, 3.5f + power * 2.5f, false, 0.1f);
      // a sword finding bone is a KNOCK, not a chime: dull thud, grit in it, and the
      // stone gives - a crack joining the wounds already on it
      int now = Time.frameCount;
      if (now != sndFrame) {
        sndFrame = now;
        Sfx.Play("thud", 0.22f + power * 0.3f, 0.12f);
        if (big && !u.isBoss) GroundMark.Crack(u.Pos, 0.55f + power * 0.5f, null, 3f);
      }
      // Below 0.3 prowess only the plain impact plays.
      if (aff < 0.3f) return;                      // generic weapon: no affinity decoration
      Affinity x = p.Aff;
      Fx.Glow(at, x.glow, 2 + Mathf.RoundToInt(aff * 4f), 0.3f, 1.4f, 0.09f, 0.5f);
      // The second slash uses −side, so it crosses the first.
      if (big && aff >= 0.6f) SlashFx.Spawn(u.Pos - flat * 0.4f, flat, 0.75f + power * 0.6f, 50f, x.glow, -1f, 0.12f, at.y, -side);
      if (big && x.tier >= 4) ImpactFlash.Spawn(at, x.core, 0.8f, 0.1f);
    }
    /// <summary>
    /// While berserk, each hit dealt heals 6% of weapon damage.
    /// </summary>
    public override void OnHitDealt(Unit u, bool crit) { if (Berserk) p.Heal(p.WeaponDamage * 0.06f); }
    public override void CounterStart() {
      // a real bracing pose - a shield set low, not the attack flinch
      p.rig.Play(Pose.Block, CounterTime, 1f, -1f);
      // A gold glow for the brace; CounterEnd puts back the Berserk red or clears the glow.
      p.SetGlow(new Color(0.9f, 0.7f, 0.2f));
    }
    public override void CounterEnd(bool success) { p.SetGlow(Berserk ? new Color(0.9f, 0.18f, 0.05f) : Color.black); }
    public override void Riposte(Unit attacker, Hit h) {
      p.CounterFeedback(Art.Hex("ffd34a"), "BULWARK!");
      Sfx.Play("block", 1f);
      Vector3 d = attacker.Pos - p.Pos; d.y = 0;
      // Falls back to the aim direction when the attacker stands on top of the player.
      p.transform.rotation = Quaternion.LookRotation(d.sqrMagnitude > 0.01f ? d : Aim);
      // Within 4 units it bashes with a 1.4s stun; farther away it fires a fully homing bolt
      // instead.
      if (d.magnitude < 4f) {
        p.HitEnemy(attacker, 2f, d, 10f, Element.Physical, true, 0.06f, 1.4f);    // close: shield bash
        SlashFx.Spawn(p.Pos, d, 2.5f, 100f, Art.Hex("ffd34a"), 1f, 0.18f, 1f);
      } else {
        p.Bolt(d, 30f, 18f, Art.Hex("ffd34a"), 0.25f, 0, (u, pr) => p.HitEnemy(u, 2.2f, pr.vel, 6f, Element.Physical, true, 0.05f, 1f), Element.Arcane).homing = 360f;
      }
      // Gives 25 fury per riposte, though AddFury ignores it during Berserk.
      AddFury(25f);
    }
  }
}
