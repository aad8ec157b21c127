/*
 * Runs the per-tick special behaviour of rare enemies, choosing one branch by rareId. Most
 * branches mix two kinds of trigger. One is a health phase: splitStage or howlStage counts the
 * thresholds already passed, so each phase fires once and adds join the fight. The other is a
 * cooldown attack: specialT counts down by dt every tick, and when it reaches zero it is reset and
 * an attack is laid out. Each attack queues Telegraph warnings whose callbacks deal the damage
 * later. Those callbacks read positions captured when the attack was cast, so dodging the marked
 * ground avoids the hit.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Jalsafen {
// Rare specials.
public partial class Enemy : Unit {
  // Rare enemy specials.
  void RareTick(float dt, Player target) {
    // The timer is decremented before the Beyond check, so it keeps counting down whichever branch
    // runs this tick.
    specialT -= dt;
    // Beyond enemies skip every case below and use their own tick instead.
    if (Beyond) { BeyondRareTick(dt, target); return; }
    switch (rareId) {
      case RareId.Glimmerback: // Hoard Guard: splits into 3 gilded slimes at 75/50/25%
        // The threshold drops by 0.25 per stage already taken: 0.75, then 0.5, then 0.25. Only one
        // split happens per tick, so a hit that drops health from 0.8 to 0.2 gives three splits
        // over the next three ticks, because the condition still holds each time.
        if (splitStage < 3 && HpFrac < 0.75f - splitStage * 0.25f) {
          splitStage++;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "SPLIT!", Art.Hex("ffd34a"), TallyWalk);
          Snd("gold", 1f); Snd("boom", 0.4f);
          for (int i = 0; i < 3; i++) {
            // Each split adds three slimes within 2 units at the rare's own level, so three splits
            // give nine droplets in all.
            var s = Spawn(EnemyKind.Slime, Pos + Random.insideUnitSphere * 2f, level);
            s.SetGlow(new Color(1f, 0.75f, 0.15f) * 0.4f);
            s.displayName = "Gilded Droplet";
            // The droplet's XP is doubled on top of whatever the spawned slime already has.
            s.xpValue *= 2;
            // The death callback captures this rare's level, not the droplet's, for the gold
            // amount.
            s.onDeath = x => LootDrop.SpawnGold(x.Pos, Loot.GoldAmount(level, 8f, 14f));
            s.Aggro();
          }
          // Three more gold drops appear at the rare's own position on every split, separate from
          // the droplets' death gold.
          for (int i = 0; i < 3; i++) LootDrop.SpawnGold(Pos, Loot.GoldAmount(level, 4f, 8f));
        }
        break;
      case RareId.Greymaw: // Alpha Wolf: howl summons the pack at 66/33%
        // Two thresholds: 0.66 at stage 0 and 0.33 at stage 1. Each one summons three wolves
        // within 4 units at the same level.
        if (howlStage < 2 && HpFrac < 0.66f - howlStage * 0.33f) {
          howlStage++;
          Hud.Banner("GREYMAW HOWLS!", "The pack answers its alpha", Art.Hex("ff5a4a"));
          Snd("roar", 0.9f);
          Fx.Ring(Pos, Art.Hex("ff5a4a"), 1f, 30, 8f, true, 0.16f);
          for (int i = 0; i < 3; i++) Spawn(EnemyKind.Wolf, Pos + Random.insideUnitSphere * 4f, level).Aggro();
        }
        break;
      case RareId.Yorrik: // The First: ice nova on cooldown
        // The ice nova's cooldown starts when the telegraph is placed, so the next nova comes 6.5
        // seconds after the warning begins, not after it resolves.
        if (specialT <= 0f) {
          specialT = 6.5f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "ICE NOVA", Elements.Color(Element.Frost), 1.1f);
          Snd("roar", 0.6f);
          Telegraph.Circle(Pos, 7.5f, 0.9f, TgColor, () => {
            // The shockwave is cancelled if the caster died during the 0.9 second warning. It
            // spawns at Pos as read when the callback runs.
            if (dead) return;
            Shockwave.Spawn(Pos, 7.5f, 16f, dmg * 0.9f, this, Elements.Color(Element.Frost), Element.Frost);
          }, this);
        }
        break;
      case RareId.Shardmother: { // fires a full ring of ice orbs
        // Nothing happens until the cooldown runs out. After that it resets to 5 seconds.
        if (specialT > 0f) break;
        specialT = 5f;
        if (wsp) wsp.cast = 1f;
        Fx.Ring(Pos + Vector3.up * TallyWalk, Art.Hex("c07aff"), 2.4f, 18, -3f, false, 0.12f);
        // A single random offset is taken once per cast, and both the warning lines and the orbs
        // use it.
        float off = Random.value * RmSeen;
        for (int i = 0; i < 12; i++) // wedge lines warn where the orbs fire
          Telegraph.Rect(Pos, Quaternion.Euler(0, i * RmSeen + off, 0) * Vector3.forward, 7f, 0.6f, 0.75f, TgColor, null, this);
        Telegraph.Circle(Pos, 2.2f, 0.75f, TgColor, () => {
          if (dead) return;
          Snd("ice", 0.9f);
          // The orbs use the same angles as the wedges above because off is captured in the
          // closure, so each orb flies down its warned line.
          for (int i = 0; i < 12; i++) FireOrb(Quaternion.Euler(0, i * RmSeen + off, 0) * Vector3.forward);
        }, this);
        break; }
      case RareId.Aurelion: { // two phases: choir at 66%, God at 33%
        // These use the same two-step thresholds as Greymaw. Stage 1 adds HaloSentinels and stage
        // 2 adds SeraphKnights, at three levels below the rare but never under 1.
        if (howlStage < 2 && HpFrac < 0.66f - howlStage * 0.33f) {
          howlStage++;
          Hud.Banner(howlStage == 1 ? "THE CHOIR SINGS" : "THE GOD STIRS", "Aurelion calls the seraphs", Art.Hex("ffe08a"));
          Snd("roar", 1f);
          for (int i = 0; i < 2; i++)
            Spawn(howlStage == 1 ? EnemyKind.HaloSentinel : EnemyKind.SeraphKnight,
              Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 3)).Aggro();
        }
        // The attack waits until the target is within 16 units. Until then specialT stays at or
        // below zero, so it fires on the first tick the target comes close.
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 16f) {
          specialT = 7.5f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "DIVINE SENTENCE", Art.Hex("ffe08a"), 1.1f);
          // The cross centre is flattened to y = 0 and frozen at cast time. Moving away during the
          // warnings is how the player escapes.
          Vector3 c = target.Pos; c.y = 0f;
          float baseAng = Random.value * 90f; // two perpendicular beams form a cross
          for (int k = 0; k < 2; k++) {
            Vector3 dir = Quaternion.Euler(0f, baseAng + k * 90f, 0f) * Vector3.forward;
            // Each beam starts 9 units behind c and runs 18 units along dir, so it is centred on
            // c. A baseAng of 30 gives beams at 30° and 120°.
            Telegraph.Rect(c - dir * 9f, dir, 18f, 1.6f, 1f, TgColor, () => {
              for (int s = -8; s <= 8; s += 2) // the beam is visible the whole damage window
                Fx.Glow(c + dir * s + Vector3.up, Art.Hex("fff4d0"), 2, 0.1f, 0.5f, 0.12f, VesselBlowTime);
              foreach (var u in HostilesIn(c, 9f)) {
                // corridor math: only units inside the beam's width are hit
                Vector3 q = u.Pos - c; q.y = 0f;
                float along = Vector3.Dot(q, dir);
                // The hit test measures perpendicular distance to the beam line. With dir forward
                // and a unit at offset (3,0,1), along is 1 and the side distance is 3, so the unit
                // is missed unless its radius is over 2.2. There is no along limit; only the
                // 9-unit HostilesIn radius bounds the reach.
                if ((q - dir * along).magnitude < 0.8f + u.radius) DealDamage(u, dmg * 0.9f, dir, 4f);
              }
            }, this).cancelOnStun = false;
          }
          for (int i = 0; i < 10; i++) { // lances rain in a ring around the player
            // Ten lances sit 36° apart on a 5-unit circle around c. Their 1.8 second warning ends
            // after the beams' 1 second.
            float a = i / 10f * Mathf.PI * 2f;
            Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 5f;
            Telegraph.Circle(p, 1.3f, 1.8f, TgColor, () => {
              Fx.Glow(p + Vector3.up, Art.Hex("ffe08a"), 3, 0.3f, 1f, 0.12f, 0.4f);
              // Knockback points away from the cross centre c, not from the lance.
              foreach (var u in HostilesIn(p, 1.3f)) DealDamage(u, dmg * 0.85f, u.Pos - c, 4f);
            }, this).cancelOnStun = false;
          }
          // The centre strike lands last, at 2.6 seconds, after the beams at 1 second and the
          // lances at 1.8 seconds.
          Telegraph.Circle(c, 2f, 2.6f, TgColor, () => { // judgment drops dead center
            ImpactFlash.Spawn(c + Vector3.up, Art.Hex("fff4d0"), 2.6f, 0.14f, true);
            foreach (var u in HostilesIn(c, 2f)) DealDamage(u, dmg * TallyWalk, Vector3.up, 6f, 0.4f);
            Snd("boom", 0.6f);
          }, this).cancelOnStun = false;
        }
        break; }
      case RareId.Ignaroth: { // two phases: brood at 50%, drakes overhead; spiral barrages
        // There is a single 0.5 threshold. The brood is three EmberWhelps plus one DrakeRider.
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE BROOD ANSWERS", "Ignaroth calls the whelps and the riders", Art.Hex("ff7a2a"));
          Snd("roar", 1f);
          for (int i = 0; i < 3; i++) Spawn(EnemyKind.EmberWhelp, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 3)).Aggro();
          Spawn(EnemyKind.DrakeRider, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 3)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 16f) {
          specialT = 8f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "WYRMFIRE SPIRAL", Art.Hex("ff7a2a"), 1.1f);
          // The spiral is anchored to where Ignaroth stands at cast time, not to the target.
          Vector3 c = Pos;
          float baseAng = Random.value * 90f; // four arms, three waves turning 22° each
          // This makes 12 rects: four arms 90° apart, three waves each turned 22° further. The
          // waves resolve at 1.1, 1.7 and 2.3 seconds.
          for (int w = 0; w < 3; w++) for (int k = 0; k < 4; k++) {
            Vector3 dir = Quaternion.Euler(0f, baseAng + w * 22f + k * 90f, 0f) * Vector3.forward;
            Telegraph.Rect(c, dir, 14f, 1.6f, 1.1f + w * 0.6f, TgColor, () => {
              for (int s = 1; s <= 13; s += 2) Fx.Fire(c + dir * s + Vector3.up * 0.4f, 2, 0.3f, 1.4f, 0.12f);
              foreach (var u in HostilesIn(c, 14f)) { // corridor dodge, same as the sentence
                Vector3 q = u.Pos - c; q.y = 0f;
                float along = Vector3.Dot(q, dir); // only the live strip burns, not the pivot
                // Unlike the Aurelion beam, the hit only counts for 0 < along < 14, so units
                // behind the pivot or past the arm's end are safe.
                if (along > 0f && along < 14f && (q - dir * along).magnitude < 0.8f + u.radius) {
                  // The burn timer is reset to 3 seconds. Burn DPS only rises, so a stronger burn
                  // already on the unit is kept.
                  DealDamage(u, dmg * 0.9f, dir, 4f); u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.1f);
                }
              }
              Snd("fire", 0.3f);
            }, this).cancelOnStun = false;
          }
        }
        break; }
      case RareId.Vulkhar: { // two phases: guard at 50%; anvil rain walls
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE FORGE ROARS", "Vulkhar calls the golems from the furnace", Art.Hex("ff7a2a"));
          Snd("roar", 1f);
          for (int i = 0; i < 2; i++)
            Spawn(EnemyKind.ForgeGolem, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 3)).Aggro();
        }
        // The rain centres on the target's flattened position at cast time, within 15 units.
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 15f) {
          specialT = 7f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "ANVIL RAIN", Art.Hex("ffb04a"), 1.1f);
          Vector3 c0 = target.Pos; c0.y = 0f;
          for (int w = 0; w < 2; w++) for (int k = 0; k < 4; k++) {
            // Wave 0 uses 0°, 90°, 180° and 270°; wave 1 is turned 45°, making a star of eight
            // arms.
            Vector3 dir = Quaternion.Euler(0f, w * 45f + k * 90f, 0f) * Vector3.forward;
            for (int s = 0; s <= 3; s++) { // the shared center drops only once
              // The s = 0 point is the centre for every arm, so only arm 0 places it. That gives
              // one centre circle per wave, 13 circles per wave and 26 in all.
              if (s == 0 && k > 0) continue;
              Vector3 p = c0 + dir * (s * 2.4f);
              // Arm points sit 0, 2.4, 4.8 and 7.2 units out. Wave 0 lands at 1.1 seconds and wave
              // 1 at 2.1 seconds.
              Telegraph.Circle(p, 1.3f, 1.1f + w * 1f, TgColor, () => {
                ImpactFlash.Spawn(p + Vector3.up * 0.4f, Art.Hex("ffb04a"), 1.3f, 0.08f, false);
                Fx.Dust(p, 5, 3f, Game.CurrentMapDust);
                foreach (var u in HostilesIn(p, 1.3f)) DealDamage(u, dmg * 0.8f, u.Pos - p, 4f, VesselLungeTime);
              }, this).cancelOnStun = false;
            }
          }
          Snd("heavy", 0.6f);
        }
        break; }
      case RareId.Aeonarch: { // two phases: echoes at 50%; converging washes collapse inward
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("TIME FRACTURES", "Aeonarch tears echoes out of the hours", Art.Hex("ffe08a"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.EchoBlade, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 15f) {
          specialT = 8f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "REWIND", Art.Hex("ffe08a"), 1.1f);
          Vector3 c0 = target.Pos; c0.y = 0f;
          // One random start angle is chosen. Each following point turns 1.05 radians, close to a
          // sixth of a circle.
          float a0 = Random.value * Mathf.PI * 2f;
          for (int k = 0; k < 6; k++) { // twin washes: the past advances, the future closes
            Vector3 c = c0 + new Vector3(Mathf.Cos(a0 + k * 1.05f), 0f, Mathf.Sin(a0 + k * 1.05f)) * 3.6f;
            for (int b = 0; b < 2; b++) {
              bool back = b == 1;
              // Forward washes land in order k = 0..5 at 0.9 to 1.8 seconds. Back washes land in
              // reverse order at 2.2 (k = 5) to 3.1 (k = 0) seconds, so the second wave replays
              // the first backwards.
              float delay = back ? 2.2f + (5 - k) * 0.18f : 0.9f + k * 0.18f;
              Telegraph.Circle(c, 1.25f, delay, back ? Art.Hex("8ff3ff") : TgColor, () => {
                ImpactFlash.Spawn(c + Vector3.up * 0.5f, back ? Art.Hex("8ff3ff") : Art.Hex("ffe08a"), 1.4f, 0.1f, false);
                // Knockback points away from the shared centre c0, not from each wash.
                foreach (var u in HostilesIn(c, 1.25f)) DealDamage(u, dmg * 0.85f, u.Pos - c0, 4f);
                Snd(back ? "magic" : "hit", 0.3f);
              }, this).cancelOnStun = false;
            }
          }
          // The centre strike resolves at 1.9 seconds, between the forward and back waves.
          Telegraph.Circle(c0, 2.2f, 1.9f, Telegraph.RareColor, () => {
            ImpactFlash.Spawn(c0 + Vector3.up * 0.6f, Art.Hex("fff4c8"), 2.2f, 0.12f, true);
            foreach (var u in HostilesIn(c0, 2.2f))
              DealDamage(u, dmg * 1.1f, Vector3.up, 5f, 0.3f);
            Snd("boom", 0.4f);
          }, this).cancelOnStun = false;
        }
        break; }
      case RareId.Grinwick: { // two phases: marionettes at 50%; a ring of blasts with one gap
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE SHOW MUST GO ON", "Grinwick raises his marionettes", Art.Hex("d86aff"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 3; i++) {
            var m = Spawn(EnemyKind.MarionetteKnight, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2));
            m.risen = true; m.Aggro();
          }
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 15f) {
          specialT = 7f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "GRAND FINALE", Art.Hex("ffd34a"), 1.1f);
          Vector3 c0 = target.Pos; c0.y = 0f;
          int n = 10;
          // One of the ten seats around the player is skipped, so there is always a 36° opening in
          // the ring.
          int gap = Random.Range(0, n); // one empty seat: this finale is dodgeable
          for (int k = 0; k < n; k++) {
            if (k == gap) continue;
            float a = k / (float)n * Mathf.PI * 2f;
            Vector3 c = c0 + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4.3f;
            // Seats sit 4.3 units out and land one after another at 1.0 to 1.63 seconds. The 1.6
            // unit centre strike lands at 1.6 seconds.
            Telegraph.Circle(c, 1.4f, 1.0f + k * 0.07f, Art.Hex("ff4a8a"), () => {
              Fx.Glow(c + Vector3.up * 1.5f, Random.value < 0.5f ? Art.Hex("ffd34a") : Art.Hex("d86aff"), 14, 1f, 3f, 0.12f, 0.6f);
              ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ff8ae0"), 1.6f, 0.1f, false);
              foreach (var u in HostilesIn(c, 1.4f)) DealDamage(u, dmg * 0.9f, u.Pos - c0, 5f);
              Snd("boom", 0.3f);
            }, this).cancelOnStun = false;
          }
          Telegraph.Circle(c0, 1.6f, 1.6f, Art.Hex("ffd34a"), () => { // the footlight drop
            // The centre hit at c0 launches units upward with knock 6, while ring hits push
            // outward from c0.
            foreach (var u in HostilesIn(c0, 1.6f)) DealDamage(u, dmg * 1.1f, Vector3.up, 6f);
            Fx.Glow(c0 + Vector3.up, Art.Hex("ffd34a"), 18, 1f, 3f, 0.14f, 0.7f);
          }, this).cancelOnStun = false;
        }
        break; }
      case RareId.Veridia: { // two phases: reavers at 50%; maws at and ahead of the player
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE BLOOM HUNGERS", "Veridia calls the reavers", Art.Hex("ff6ad8"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.MantisReaver, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 15f) {
          specialT = 7f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "DEVOURING BLOOM", Art.Hex("ff6ad8"), 1.1f);
          Vector3 c0 = target.Pos; c0.y = 0f;
          // one maw under the player, one where they are heading
          JungleMaw.Spawn(c0, 1.3f, dmg * 1.6f, this);
          // The second maw leads the target by 1.6 seconds of current velocity. A target moving at
          // 5 units per second gets it 8 units ahead, and a standing target gets both maws
          // stacked.
          Vector3 c1 = target.Pos + target.vel * 1.6f; c1.y = 0f;
          JungleMaw.Spawn(c1, 2.1f, dmg * 1.6f, this);
        }
        break; }
      case RareId.Akane: { // two phases: foxes at 50%; rotating split-wall lanes
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE NINE TAILS BURN", "Akane calls her foxes", Art.Hex("ff9ad8"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.FoxSpirit, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 14f) {
          // The cooldown is 9 seconds before the fox phase and 7 seconds after, because howlStage
          // only goes from 0 to 1 here.
          specialT = howlStage > 0 ? 7f : 9f; // desperate after the fox howl
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "NINE TAILS", Art.Hex("ff9ad8"), 1.1f);
          var o = Pos; o.y = 0f;
          float a0 = Random.Range(0f, 40f); // the two wings interleave, dodge with the lane
          // Nine lanes 40° apart cover the full circle. After the phase, a second wing is added,
          // turned 20° so its lanes fall between the first, and it resolves 0.9 seconds later
          // (1.85 instead of 0.95).
          for (int w = 0; w < (howlStage == 0 ? 1 : 2); w++)
            for (int k = 0; k < 9; k++) {
              var dir = Quaternion.Euler(0f, a0 + k * 40f + w * 20f, 0f) * Vector3.forward;
              Telegraph.Rect(o, dir, RmWideAfter, 1.3f, 0.95f + w * 0.9f, Telegraph.RareColor, () => {
                // Lanes cancel if Akane died during the warning, but the origin o stays frozen at
                // cast time.
                if (dead) return;
                for (int s = 1; s <= 5; s++) Fx.Fire(o + dir * (s * 2.2f), 2, 0.4f, 1f, 0.16f);
                foreach (var u in HostilesIn(o, RmWideAfter)) {
                  Vector3 q = u.Pos - o; q.y = 0f;
                  float along = Vector3.Dot(q, dir);
                  // The same corridor test as the other lane attacks: strictly ahead of o, shorter
                  // than RmWideAfter, and within 0.65 plus the unit's radius of the lane line.
                  if (along > 0f && along < RmWideAfter && (q - dir * along).magnitude < 0.65f + u.radius) {
                    DealDamage(u, dmg * 0.9f, dir, 3f); u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.12f);
                  }
                }
              }, this).cancelOnStun = false;
            }
          Snd("magic", 0.6f);
        }
        break; }
      case RareId.Ankharos: { // two phases: gilded guard at 50%; the sundial sweep
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE ENGINE OVERCLOCKS", "Ankharos calls the gilded guard", Art.Hex("ffd34a"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.GildedLancer, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 15f) {
          specialT = howlStage > 0 ? 7f : 9f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "SUNDIAL", Art.Hex("ffd34a"), 1.1f);
          // The sweep runs as a coroutine with 4 steps before the phase and 6 after. The cooldown
          // counts from its start, not from its end.
          StartCoroutine(Sundial(target, howlStage == 0 ? 4 : 6)); // heavier after 50%
        }
        break; }
      case RareId.Nullwyrm: { // two phases: stalkers at 50%; a shrinking bullseye of null
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE VOID HUNGERS", "Nullwyrm tears open the dark", Art.Hex("b04aff"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.VoidStalker, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 16f) {
          specialT = howlStage > 0 ? 7f : 9f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "NULL COLLAPSE", Art.Hex("b04aff"), 1.1f);
          // The collapse runs as a coroutine, so its timing lives there. Only the cooldown and the
          // range gate are set here.
          StartCoroutine(NullCollapse(target));
        }
        break; }
      case RareId.Tempestus: { // two phases: gale hounds at 50%; chasing storm bursts
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE STORM BREAKS", "Tempestus calls the gale hounds", Art.Hex("8fd8ff"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.GaleHound, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 16f) {
          specialT = howlStage > 0 ? 6f : 8f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "STATIC CHASE", Art.Hex("8fd8ff"), 1.1f);
          // The chase uses 4 bursts before the phase and 6 after. The cooldown also drops from 8
          // to 6 seconds.
          StartCoroutine(StaticChase(target, howlStage == 0 ? 4 : 6));
        }
        break; }
      case RareId.Mycelia: { // two phases: the brood at 50%; a ring of spores closes around you
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE HOLLOW MOTHER STIRS", "Mycelia wakes her brood", Art.Hex("6affc0"));
          Snd("roar", 0.9f);
          // Four Sporelings spawn within 4 units, each with a smoke puff at its own spawn point.
          for (int i = 0; i < 4; i++) { var sp = Spawn(EnemyKind.Sporeling, Pos + Random.insideUnitSphere * 4f, Mathf.Max(1, level - 2)); sp.Aggro(); Fx.Smoke(sp.Pos + Vector3.up * 0.4f, 8, 1.5f, new Color(0.4f, 0.9f, 0.75f, 0.7f)); } // brood burst
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 15f) {
          specialT = howlStage > 0 ? 6f : 8f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "SPORE BLOOM", Art.Hex("6affc0"), 1.1f);
          Vector3 c0 = target.Pos; c0.y = 0f;
          int n = 6;
          // Six pods sit 60° apart, 3.4 units from the player, and one random index is left out to
          // form the exit.
          int gap = Random.Range(0, n); // one pod stays shut: the way out
          for (int k = 0; k < n; k++) {
            if (k == gap) continue;
            float a = k / (float)n * Mathf.PI * 2f;
            Vector3 c = c0 + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.4f;
            Fx.Smoke(c + Vector3.up * 0.3f, 4, 0.6f, new Color(0.4f, 0.9f, 0.75f, 0.6f));
            // Pods open in turn, each 0.05 seconds after the one before, on top of a TallyWalk
            // base delay.
            Telegraph.Circle(c, 1.5f, TallyWalk + k * 0.05f, TgColor, () => {
              Fx.Smoke(c + Vector3.up * 0.5f, 12, 2f, new Color(0.4f, 0.9f, 0.75f, 0.75f));
              ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("6affc0"), 1.3f, 0.1f, false);
              foreach (var u in HostilesIn(c, 1.5f)) DealDamage(u, dmg * 0.8f, u.Pos - c0, 3f);
              // Each opened pod leaves a poison ground field that lasts after the burst. Its owner
              // is null, unlike most fields spawned by this class.
              GroundField.Spawn(c, 1.4f, dmg * 0.3f, 3f, Element.Poison, Team.Enemy, null);
              Snd("water", 0.25f);
            }, this).cancelOnStun = false;
          }
        }
        break; }
      case RareId.Solaris: { // two phases: wisps at 50%; a comet trail walks toward the player
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE STAR BURNS BRIGHTER", "Solaris calls down its fallen kin", Art.Hex("ffe08a"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.StarWisp, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 16f) {
          specialT = howlStage > 0 ? 5.5f : 7f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "COMET TRAIL", Art.Hex("ffe08a"), 1.1f);
          // strikes walk outward from Solaris toward the player, the last one largest
          Vector3 here = Pos; here.y = 0f;
          Vector3 away = target.Pos - here; away.y = 0f;
          // If the target stands almost on Solaris (squared distance at most 0.01), the facing
          // direction is used so the normalise never runs on a zero vector.
          away = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
          // This rotates away by 90° in the ground plane, giving the sideways axis for the weave.
          Vector3 side = new Vector3(-away.z, 0f, away.x);
          int n = howlStage == 0 ? 7 : 9;
          for (int k = 0; k < n; k++) {
            // Strikes step 2 units further out each time from 2.2 units, so with n = 7 they reach
            // 14.2. They weave sideways along sin(k * 0.9), scaled by TallyWalk.
            Vector3 c = here + away * (2.2f + k * 2f) + side * Mathf.Sin(k * 0.9f) * TallyWalk;
            bool last = k == n - 1;
            // Warnings are staggered by 0.14 seconds, so the trail walks outward. The last strike,
            // at 1.74 or 2.02 seconds, has a larger 2.6 radius and deals 1.3 times damage.
            Telegraph.Circle(c, last ? 2.6f : 1.7f, 0.9f + k * 0.14f, Telegraph.RareColor, () => {
              Bolt.Spawn(c + Vector3.up * 14f + Random.insideUnitSphere, c + Vector3.up * 0.1f, SquashDur, VesselLungeTime);
              ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("fff0a0"), last ? 2.4f : 1.5f, 0.12f, true);
              Fx.Ring(c, Art.Hex("ffe08a"), 0.3f, 14, last ? 9f : 6f, true, 0.1f);
              foreach (var u in HostilesIn(c, last ? 2.6f : 1.7f)) DealDamage(u, dmg * (last ? 1.3f : 0.85f), u.Pos - c + Vector3.up, 5f);
              Snd("boom", last ? 0.6f : 0.3f);
              // Only the last strike shakes the camera, and only when the player is within 16
              // units of it.
              if (last && Player.I && (Player.I.Pos - c).magnitude < 16f) PixelCamera.Shake(0.25f);
            }, this).cancelOnStun = false;
          }
        }
        break; }
      case RareId.Astrolos: { // two phases: hunters at 50%; rings of moons fan out
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE SPHERES ALIGN", "Astrolos calls the star hunters", Art.Hex("b8a8ff"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.StarHunter, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 15f) {
          specialT = 8f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "ECLIPSE", Art.Hex("b8a8ff"), 1.1f);
          Vector3 o = Pos;
          for (int ring = 0; ring < 3; ring++) {
            // The rings have radii 5, 7.6 and 10.2 and hold 10, 15 and 20 moons, 45 circles in
            // all, every one resolving together at 1.5 seconds.
            float rr = 5f + ring * 2.6f;
            int n = 10 + ring * 5;
            for (int k = 0; k < n; k++) { // each ring is offset by half a step
              // The angle adds ring * 0.5 to the index before dividing by n. Ring 1 therefore
              // shifts half of its own step, and ring 2 shifts a whole step.
              float a = (k + ring * 0.5f) / n * Mathf.PI * 2f;
              Vector3 c = o + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr;
              // Only the first moon of the inner ring plays the boom and shakes the camera, so the
              // 45 simultaneous hits make a single sound.
              bool first = ring == 0 && k == 0;
              Telegraph.Circle(c, 1.6f, 1.5f, TgColor, () => {
                Fx.Magic(c + Vector3.up * 0.3f, Art.Hex("b8a8ff"), 4, 0.6f, 2f);
                foreach (var u in HostilesIn(c, 1.6f)) DealDamage(u, dmg * 0.9f, u.Pos - o + Vector3.up, 5f, 0.3f);
                if (first) { Snd("boom", 0.7f); if (Player.I && (Player.I.Pos - o).magnitude < 18f) PixelCamera.Shake(0.3f); }
              }, this).cancelOnStun = false;
            }
          }
        }
        break; }
      case RareId.Brinemaw: { // two phases: crew at 50%; cannon fire scatters around the player
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("ALL HANDS ON DECK", "Brinemaw calls his drowned crew", Art.Hex("3ad8e8"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 3; i++) {
            var c = Spawn(EnemyKind.Corsair, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2));
            c.risen = true; c.displayName = "Drowned Deckhand"; c.Aggro();
            Fx.Splash(c.Pos, 12, 4f);
          }
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 16f) {
          specialT = 7f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "CANNON STORM", Art.Hex("ffb04a"), 1.1f);
          Vector3 c0 = target.Pos;
          for (int k = 0; k < 11; k++) {
            // Shot 0 lands exactly on the player's cast-time position. The other ten scatter in a
            // 14 by 14 square around it and land one after another at 1.0 to 1.9 seconds.
            Vector3 c = c0 + (k == 0 ? Vector3.zero : new Vector3(Random.Range(-7f, 7f), 0f, Random.Range(-7f, 7f)));
            c.y = 0f;
            Telegraph.Circle(c, 1.8f, 1.0f + k * 0.09f, Art.Hex("ff7a2a"), () => {
              ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("ffb04a"), 1.8f, 0.1f, false);
              Fx.FireSpray(c, Vector3.up, 12, 7f, 0.25f, 0.25f);
              foreach (var u in HostilesIn(c, 1.8f)) DealDamage(u, dmg * 0.9f, u.Pos - c, 5f);
              Snd("boom", VesselBlowTime);
            }, this).cancelOnStun = false;
          }
        }
        break; }
      case RareId.Gorrath: { // two phases: steppe riders at 50%; the quake rolls outward
        if (howlStage < 1 && HpFrac < 0.5f) {
          howlStage++;
          Hud.Banner("THE MOUNTAIN WAKES", "Gorrath calls the steppe riders", Art.Hex("ffb04a"));
          Snd("roar", 1f);
          // The speed boost is applied once, inside the phase guard, so it does not stack over
          // ticks.
          speed *= 1.25f;
          for (int i = 0; i < 2; i++)
            Spawn(EnemyKind.SteppeLancer, Pos + Random.insideUnitSphere * 5f, Mathf.Max(1, level - 2)).Aggro();
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 13f) {
          specialT = 8f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "QUAKE STOMP", Art.Hex("ffb04a"), 1.1f);
          if (hr) hr.Play(Pose.Overhead, 1.0f);
          var o = Pos;
          for (int w = 0; w < 2; w++) { // inner ring closes fast on top of you
            // The inner ring has 8 points at 4.6 units, landing at 1.0 seconds. The outer ring has
            // 13 points at 10 units, landing at 1.6 seconds and turned half a step.
            int n = w == 0 ? 8 : 13;
            float rr = w == 0 ? 4.6f : 10f;
            for (int k = 0; k < n; k++) {
              float a = (k + w * 0.5f) / n * Mathf.PI * 2f;
              Vector3 c = o + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr;
              // first is true for k = 0 in each ring, so the boom and the shake happen twice, once
              // per ring.
              bool first = k == 0;
              Telegraph.Circle(c, TallyWalk, w == 0 ? 1.0f : 1.6f, TgColor, () => {
                Fx.Dust(c, 6, 3f, Game.CurrentMapDust);
                foreach (var u in HostilesIn(c, TallyWalk)) DealDamage(u, dmg * 0.9f, u.Pos - o + Vector3.up, 6f, 0.3f);
                if (first) { Snd("boom", 0.6f); if (Player.I && (Player.I.Pos - o).magnitude < 16f) PixelCamera.Shake(0.28f); }
              }, this).cancelOnStun = false;
            }
          }
        }
        break; }
      case RareId.MorVael: { // two phases: honor guard at 66/33%; death rays fan from the Lament
        // Same 0.66 and 0.33 thresholds as Greymaw. Each stage raises two GraveKnights renamed
        // Royal Guard.
        if (howlStage < 2 && HpFrac < 0.66f - howlStage * 0.33f) {
          howlStage++;
          Hud.Banner("THE DEAD ANSWER", "Mor'Vael calls his royal guard", Art.Hex("5ff0e0"));
          Snd("roar", 0.9f);
          for (int i = 0; i < 2; i++) {
            var g = Spawn(EnemyKind.GraveKnight, Pos + Random.insideUnitSphere * 4f, Mathf.Max(1, level - 2));
            g.risen = true; g.displayName = "Royal Guard"; g.Aggro();
            Fx.Magic(g.Pos + Vector3.up * 0.5f, Art.Hex("5ff0e0"), 18, 1.4f, 2f);
          }
        }
        if (specialT <= 0f && target && (target.Pos - Pos).magnitude < 14f) {
          specialT = 7f;
          // splitStage is not used for splitting in this branch, only as a cast counter. It is
          // incremented before the offset is read.
          splitStage++; // alternates the lane offset
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "ROYAL DECREE", Art.Hex("8ffff0"), 1.1f);
          Vector3 o = Pos;
          // Odd counts give 45° and even counts give 0°, so successive decrees alternate between a
          // plus and an X.
          float off = (splitStage % 2) * 45f;
          for (int k = 0; k < 4; k++) {
            Vector3 dir = Quaternion.Euler(0f, off + k * 90f, 0f) * Vector3.forward;
            Telegraph.Rect(o, dir, 13f, 1.8f, 1.15f, Telegraph.FrostColor, () => {
              for (int s = 1; s <= 12; s += 2) Fx.Frost(o + dir * s + Vector3.up * 0.5f, 3, 0.4f);
              foreach (var u in HostilesIn(o, 13f)) {
                // corridor dodge
                Vector3 q = u.Pos - o; q.y = 0f;
                float along = Vector3.Dot(q, dir);
                // Rays reach 13 units forward from the cast-time origin and are 0.9 plus the
                // unit's radius wide on each side.
                if (along > 0f && along < 13f && (q - dir * along).magnitude < 0.9f + u.radius) DealDamage(u, dmg * 1.1f, dir, 5f);
              }
              Snd("boom", 0.4f);
            }, this).cancelOnStun = false;
          }
        }
        break; }
      case RareId.Bristleback: { // calls the herd at 50%
        // Once the single 0.5 threshold has been passed, the branch exits at once every tick
        // afterwards.
        if (howlStage >= 1 || HpFrac >= 0.5f) break;
        howlStage++;
        Hud.Banner("THE HERD STAMPEDES!", "Bristleback calls its sounder", Art.Hex("ffb04a"));
        Snd("roar", 0.9f);
        for (int i = 0; i < 3; i++) Spawn(EnemyKind.Boar, Pos + Random.insideUnitSphere * 4f, level).Aggro();
        break; }
      case RareId.Arachna: { // spins five web lines and a nest web
        if (specialT > 0f) break;
        specialT = 6f;
        if (spr) spr.cast = 1f;
        Hud.Float(Pos + Vector3.up * (height + 0.8f), "BROOD", Art.Hex("cfe8ff"), 1.1f);
        Snd("trap", 0.8f);
        // The web fan is aimed at the target's flattened direction at cast time.
        Vector3 webDir = (target.Pos - Pos); webDir.y = 0f; webDir.Normalize();
        var webCol = new Color(0.92f, 0.95f, 1f, 1f); // silk telegraph
        // Five rays run from -40° to +40° in 20° steps around webDir. The warning rects and the
        // WebShots below use the same five angles.
        for (int i = 0; i < 5; i++)
          Telegraph.Rect(Pos, Quaternion.Euler(0, -40f + i * 20f, 0) * webDir, 11f, 0.9f, 0.7f, webCol, null, this);
        Vector3 nest = Pos;
        // The shots and the nest field only appear after the 0.7 second hub warning, and not at
        // all if Arachna has died by then.
        Telegraph.Circle(nest, 4f, 0.7f, TgColor, () => { // the threads fire with the hub
          if (dead) return;
          for (int i = 0; i < 5; i++) WebShot(Quaternion.Euler(0, -40f + i * 20f, 0) * webDir);
          var nestWeb = GroundField.Spawn(nest, 4f, dmg * 0.3f, 5f, Element.Frost, Team.Enemy, this);
          // The nest field also slows, at 0.5, in addition to its frost damage.
          nestWeb.slow = 0.5f;
        }, this);
        // forget brood that is already gone
        riftAdds.RemoveAll(a => !a || a.dead);
        // At most three spiderlings are added per cast, stopping once six are alive. With five
        // still alive, only one spawns.
        for (int i = 0; i < 3 && riftAdds.Count < 6; i++) { // at most 6 brood alive
          var spawnling = Spawn(EnemyKind.Spiderling, Pos + Random.insideUnitSphere * 2f, level);
          spawnling.Aggro();
          riftAdds.Add(spawnling);
        }
        break; }
      case RareId.Vharzul: // Deeproot: leaves magma pools, erupts every ~7s
        // trailT is a separate timer and runs down every tick, whether or not the rare is
        // burrowed.
        trailT -= dt;
        if (burrowed && trailT <= 0f) {
          // While burrowed, a magma pool is left every VesselBlowTime seconds at the current
          // position.
          trailT = VesselBlowTime;
          GroundField.Spawn(Pos, 1.3f, dmg * VesselBlowTime, 4.5f, Element.Fire, Team.Enemy, this);
        }
        // The eruption only starts while surfaced. specialT keeps counting down while burrowed, so
        // it fires the moment the rare surfaces if the cooldown has passed.
        if (!burrowed && specialT <= 0f) {
          specialT = 7f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "MAGMA BLOOM", Elements.Color(Element.Fire), 1.1f);
          Snd("roar", 0.8f);
          // two staggered rings
          Vector3 c0 = Pos;
          for (int ring = 0; ring < 2; ring++) {
            int n = ring == 0 ? 8 : 14;
            float rr = ring == 0 ? 3.5f : 7.5f;
            // The outer ring is turned half a step so its 14 points fall between the inner ring's
            // 8. The outer ring lands 0.6 seconds later.
            float off = ring * 0.5f;
            for (int k = 0; k < n; k++) {
              float a = (k + off) / n * Mathf.PI * 2f;
              Vector3 c = c0 + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr;
              Telegraph.Circle(c, 1.5f, 0.9f + ring * 0.6f, Telegraph.RareColor, () => {
                ImpactFlash.Spawn(c + Vector3.up, Elements.Color(Element.Fire), 1.1f, 0.12f, false);
                Fx.FireSpray(c, Vector3.up, 10, 8f, 0.3f, 0.25f);
                // This hit goes through Combat.Circle with a Hit carrying its own burn and
                // unblockable settings, not through DealDamage.
                Combat.Circle(c, 1.5f, Team.Enemy, u => u.Damage(new Hit { amount = dmg * 0.9f, source = this, element = Element.Fire,
                  burnDps = dmg * VesselLungeTime, burnDur = 3f, unblockable = true, dir = u.Pos - c, knock = 6f }));
              }, this).cancelOnStun = false;
            }
          }
          Snd("fire", 0.7f);
        }
        break;
      case RareId.Mirrorwraith: // mirror images
        // The whole effect lives in MirrorImage. This branch only keeps the 9 second cooldown.
        if (specialT <= 0f) { specialT = 9f; MirrorImage(target); }
        break;
      case RareId.OldGulp: // Deepbelly: belly flop while chasing
        // The cooldown is only reset while chasing. In any other state the timer stays expired,
        // and the flop fires as soon as the chase resumes.
        if (specialT <= 0f && st == S.Chase) { specialT = 7f; BellyFlop(target); }
        break;
      case RareId.Skrag: { // Warlord Skrag: war drums at 50%; carpet mortar volleys
        // The war drums trigger when health drops below EmergeDur, once, guarded by howlStage.
        if (howlStage < 1 && HpFrac < EmergeDur) {
          howlStage++;
          Hud.Banner("WAR DRUMS!", "Skrag calls the war band", Art.Hex("ffb04a"));
          Snd("roar", 0.8f);
          // Totems are placed exactly 4 units away, along a normalised random direction, and then
          // passed through World.Resolve before spawning.
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.Totem, World.Resolve(Pos + Random.insideUnitSphere.normalized * 4f, 0.8f), level).Aggro();
          for (int i = 0; i < 2; i++) Spawn(EnemyKind.GoblinBomber, Pos + Random.insideUnitSphere * 3f, level).Aggro();
        }
        if (specialT <= 0f && st == S.Chase) {
          specialT = 7f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "CARPET BOMB!", Art.Hex("ffb04a"), 1.1f);
          Snd("shoot", 0.8f);
          Vector3 along = target.vel; along.y = 0f;
          // If the target moves faster than 1 unit per second, the line follows its movement.
          // Otherwise it runs across the line from Skrag to the target.
          Vector3 side = along.sqrMagnitude > 1f ? along.normalized : Vector3.Cross(Vector3.up, (target.Pos - Pos).normalized);
          for (int k = -3; k <= 3; k++) {
            // Seven shells land at offsets k * 2.4 + 1.5 for k = -3..3, so from -5.7 to 8.7 units
            // along that line, each snapped by World.Resolve.
            Vector3 c = World.Resolve(target.Pos + side * (k * 2.4f + 1.5f), 0.5f);
            // Fuses grow by 0.12 seconds per shell, from 1.0 to 1.72, so the volley sweeps along
            // the line.
            float fuse = 1f + (k + 3) * 0.12f;
            // The lobbed shell and its telegraph share the same fuse, so the visible bomb arrives
            // as the circle resolves.
            Lob.Spawn(Pos + Vector3.up * 1.6f, c, fuse, Art.Mat("white", Art.Hex("2a2a30"), new Color(0.6f, 0.25f, 0.05f), 0.05f), 0.3f, 5f);
            Telegraph.Circle(c, 1.8f, fuse, Telegraph.RareColor, () => {
              ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffb04a"), 1.4f, 0.12f, false);
              Fx.FireSpray(c, Vector3.up, 12, 8f, 0.3f, 0.25f);
              Snd("boom", 0.4f);
              Combat.Circle(c, 1.8f, Team.Enemy, u => u.Damage(new Hit { amount = dmg * 0.9f, source = this, element = Element.Fire,
                burnDps = dmg * 0.15f, burnDur = 2f, dir = u.Pos - c, knock = 6f }));
            }, this).cancelOnStun = false;
          }
        }
        break; }
      case RareId.Glacius: // snow leviathan: rolls an avalanche at the player
        // Only the cooldown is handled here; AvalancheRoll does the rest. Like OldGulp, it only
        // starts while chasing.
        if (specialT <= 0f && st == S.Chase) { specialT = 9f; StartCoroutine(AvalancheRoll(target)); }
        break;
      case RareId.Ignis: // Cinderhoof: meteors around the player
        if (specialT <= 0f) {
          specialT = 6f;
          Hud.Float(Pos + Vector3.up * (height + 0.8f), "CINDERFALL", Elements.Color(Element.Fire), 1.1f);
          Snd("roar", 0.5f);
          for (int i = 0; i < 6; i++) {
            // The first meteor falls exactly on the target. The other five fall randomly inside a
            // 6-unit disc around it.
            var aim = i == 0 ? Vector2.zero : Random.insideUnitCircle * 6f;
            Vector3 c = target.Pos + new Vector3(aim.x, 0f, aim.y);
            // Each meteor gets its own random warning of 0.9 to 1.4 seconds, so impacts are uneven
            // in time, and this telegraph is given no owner.
            Telegraph.Circle(c, 1.8f, Random.Range(0.9f, 1.4f), Telegraph.RareColor, () => {
              ImpactFlash.Spawn(c + Vector3.up, Elements.Color(Element.Fire), 1.3f, 0.14f, true);
              Fx.Fire(c, 18, 1f, 3f, VesselLungeTime);
              Snd("fire", 0.4f);
              Combat.Circle(c, 1.8f, Team.Enemy, u => u.Damage(new Hit { amount = dmg, source = this, element = Element.Fire,
                burnDps = dmg * VesselLungeTime, burnDur = 3f, unblockable = true, dir = u.Pos - c, knock = 4f }));
            }, null).cancelOnStun = false;
          }
        }
        break;
    }
  }
}
}
