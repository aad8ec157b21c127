/*
 * Spawns and runs a hostile, ice-tinted copy of the player. Spawn picks a position, clones the
 * player's visual through BuildBody, and gives the copy the enemy team, the player's level and at
 * least 200 health. Each frame, Update first raises the body out of the ground, then counts down
 * its life, holds a class-dependent distance from the hero and starts the Strike coroutine, whose
 * attack follows the hero's class. Strike keeps busy set for its whole run, and while it is set
 * Update neither steers nor starts another attack. Shatter ends the copy on timeout or through
 * Die, and the static Count is kept in step by Spawn, Shatter and OnDestroy.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Jalsafen {
  // A mirrored, frozen copy of the hero. It fights with the hero's class moveset, looks like the hero,
  // hits scaled to its zone, and shatters on death or when its time runs out.
  public class HeroReflection : Unit {
    /// <summary>
    /// Seconds of active life; Update only counts it down once the rise has finished.
    /// </summary>
    float life = 14f;
    /// <summary>
    /// Number of live reflections: Spawn increments it, and either Shatter or OnDestroy decrements
    /// it, never below zero.
    /// </summary>
    public static int Count;
    Player hero;
    HumanoidRig rig;
    float rise;          // 0→1 ice-up
    bool busy;
    /// <summary>
    /// The first attack waits 1.6 s after the rise ends; Update rolls each later cooldown between
    /// 2.6 and 3.4 s.
    /// </summary>
    float atkCd = 1.6f;
    Vector3 vel;
    /// <summary>
    /// Created by the first BuildBody call and shared by every reflection after it.
    /// </summary>
    static Material glass, glassDark;

    public static HeroReflection Spawn(Player p) {
      if (!p || !p.visual) return null;
      // Pick a spot around the hero, next to unwalkable ground.
      Vector3 pos = Vector3.zero; bool placed = false;
      // Up to 24 random tries, each 6–11 units from the hero. A candidate must itself be
      // unwalkable, and its nearest walkable point must lie within 12 units of the hero and
      // outside a safe zone.
      for (int i = 0; i < 24; i++) {
        Vector3 c = p.Pos + Quaternion.Euler(0, Random.value * 360f, 0) * Vector3.forward * Random.Range(6f, 11f);
        if (World.Walkable(c)) continue;
        Vector3 n = World.NearestWalkable(c); if ((n - p.Pos).magnitude > 12f) continue;
        if (World.InSafeZone(n)) continue;
        pos = n; placed = true; break;
      }
      // Fallback after all tries fail: the nearest walkable point to a spot 8 units away, resolved
      // for the hero's radius. Spawning is abandoned only if that point is in a safe zone.
      if (!placed) { pos = World.Resolve(World.NearestWalkable(p.Pos + Quaternion.Euler(0, Random.value * 360f, 0) * Vector3.forward * 8f), p.radius); if (World.InSafeZone(pos)) return null; }
      pos.y = 0f;
      var go = new GameObject("Reflection");
      go.transform.position = pos; go.transform.rotation = Quaternion.LookRotation(Flat(p.Pos - pos));
      var r = go.AddComponent<HeroReflection>();
      r.hero = p; r.team = Team.Enemy; r.level = p.level;
      // Health scales with the hero's weapon but has a floor: WeaponDamage 40 gives 280, while 20
      // would give 140 and is raised to 200.
      r.maxHp = r.hp = Mathf.Max(200f, p.WeaponDamage * 7f); r.radius = p.radius; r.height = p.height;
      r.displayName = "Your Reflection"; r.BuildBody(p);
      Count++;
      ImpactFlash.Spawn(pos + Vector3.up, Art.Hex("dcecff"), 1.6f, 0.12f);
      Fx.Burst(pos + Vector3.up * 0.5f, Art.Hex("e8f4ff"), 14, 4f, 0.1f, 0.5f, 1f);
      // The splash only plays when the ring search succeeded.
      if (placed) Fx.Splash(pos, 10, 4f);
      Sfx.PlayAt("teleport", pos, 0.5f);
      return r;
    }
    /// <summary>
    /// A near-zero horizontal vector falls back to forward, so LookRotation never receives a zero
    /// direction.
    /// </summary>
    static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward; }

    void BuildBody(Player p) {
      if (!glass) {
        glass = Art.Mat("ice", Art.Hex("dcecff"), new Color(0.25f, 0.35f, 0.55f), 0.95f);
        glassDark = Art.Mat("ice", Art.Hex("8aa0c8"), new Color(0.1f, 0.14f, 0.3f), 0.95f);
      }
      // Clone the hero's prefab wholesale — coat, weapon, hat and all — minus its scripting, lights, trails and particles.
      var holder = new GameObject("reflectionHolder"); holder.SetActive(false);
      var body = Object.Instantiate(p.visual.gameObject, holder.transform);
      body.name = "ReflectionBody";
      foreach (var lt in body.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(lt);
      foreach (var tr in body.GetComponentsInChildren<TrailRenderer>(true)) Object.DestroyImmediate(tr);
      foreach (var ps in body.GetComponentsInChildren<ParticleSystem>(true)) if (ps) Object.DestroyImmediate(ps.gameObject);
      // HumanoidRig is the only script kept, so the clone still animates itself.
      foreach (var mb in body.GetComponentsInChildren<MonoBehaviour>(true)) if (mb && !(mb is HumanoidRig)) Object.DestroyImmediate(mb);
      // Reparented with worldPositionStays false and its local transform zeroed, so the body sits
      // exactly on this object; the empty holder is then destroyed.
      body.transform.SetParent(transform, false);
      body.transform.localPosition = Vector3.zero; body.transform.localRotation = Quaternion.identity;
      Object.Destroy(holder);
      // The clone animates itself; we drive its knobs.
      rig = body.GetComponentInChildren<HumanoidRig>(true);
      // Clears the step callback, the death pose and the hurt value the clone may have copied from
      // the hero.
      if (rig) { rig.onStep = null; rig.deadPose = false; rig.hurt = 0f; }
      // Recolor every mesh to a frozen palette: dark parts go graphite, the rest go glass.
      foreach (var rd in body.GetComponentsInChildren<Renderer>(true)) {
        // Renderers named "outline" keep their own materials.
        if (rd.gameObject.name == "outline") continue;
        var mats = rd.sharedMaterials;
        for (int i = 0; i < mats.Length; i++) {
          // A material without _BaseColor counts as white and becomes glass. A base color with
          // grayscale 0.2 falls below 0.35 and becomes glassDark.
          var c = mats[i] && mats[i].HasProperty("_BaseColor") ? mats[i].GetColor("_BaseColor") : Color.white;
          mats[i] = c.grayscale < 0.35f ? glassDark : glass;
        }
        rd.sharedMaterials = mats; rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
      }
      // The body starts flattened to 1% height, and Update grows it to full size.
      visual = body.transform; body.transform.localScale = new Vector3(1, 0.01f, 1); // rises from the ice
      CacheRenderers();
      SetGlow(new Color(0.15f, 0.22f, 0.4f));
    }

    void Update() {
      // Status effects tick even when the reflection is dead.
      float dt = Time.deltaTime; TickStatus(dt);
      if (dead) return;
      if (rise < 1f) {
        // The rise completes in about 0.45 s (2.2 per second). Height follows a cubic ease-out: at
        // rise 0.5 the scale is 1 − 0.5³ = 0.875.
        rise = Mathf.Min(1f, rise + dt * 2.2f);
        if (visual) visual.localScale = new Vector3(1, Mathf.Max(0.01f, 1f - Mathf.Pow(1f - rise, 3f)), 1);
        return;
      }
      life -= dt;
      // Ends without reward when life runs out, the hero is gone or dead, or, outside the Inverted
      // event, once life drops below 10, which is 4 s after the rise.
      if (life <= 0f || !hero || hero.dead || (!WorldEvents.Inverted && life < 10f)) { Shatter(false); return; }
      if (Random.value < dt * 6f) Fx.Glow(Pos + Vector3.up * Random.Range(0.3f, height), Art.Hex("e8f4ff"), 1, 0.2f, 0.4f, 0.07f, 0.4f);
      var to = hero.Pos - Pos; to.y = 0; float d = to.magnitude;
      atkCd -= dt;
      Vector3 move = Vector3.zero;
      if (!busy) {
        // Preferred distance from the hero per class; any class not listed uses 5.
        float keep = hero.cls == PlayerClass.Warrior ? 8f : hero.cls == PlayerClass.Taoist ? 2.6f : hero.cls == PlayerClass.Duelist ? 6f : 5f;
        // Attacks when the cooldown is ready and the hero is within keep + 2.5 (a Warrior's 8
        // gives 10.5). Otherwise it approaches at 5.5, backs off at 4 when closer than keep − 2,
        // and circles at 3 in between.
        if (atkCd <= 0f && d < keep + 2.5f) { StartCoroutine(Strike(hero)); atkCd = Random.Range(2.6f, 3.4f); }
        else if (d > keep) move = to.normalized * 5.5f;
        else if (d < keep - 2f) move = -to.normalized * 4f;
        else move = Vector3.Cross(Vector3.up, to.normalized) * 3f; // circle
        if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 540f * dt);
      }
      // Velocity eases toward the target at 30 units/s². While busy the target is zero, so the
      // reflection slows to a stop during strikes.
      vel = Vector3.MoveTowards(vel, move * SpeedMul, 30f * dt);
      transform.position = World.Resolve(Pos + (vel + knockVel) * dt, radius);
      // The walk animation is normalized to the 5.5 approach speed.
      if (rig) { rig.move = Mathf.Clamp01(vel.magnitude / 5.5f); rig.cadence = 1f; }
    }
    /// <summary>
    /// Damage comes from the zone's max level, or its own level outside any zone: maxLvl 20 gives
    /// 15 + 20 × 4.5 = 105.
    /// </summary>
    float Dmg { get { var z = World.ZoneAt(Pos); return 15f + (z != null ? z.maxLvl : level) * 4.5f; } }

    IEnumerator Strike(Player p) {
      // The start point and direction are captured once, so each attack aims where the hero stood
      // when the strike began.
      busy = true; var o = Pos; Vector3 dir = Flat(p.Pos - Pos);
      transform.rotation = Quaternion.LookRotation(dir);
      var ice = new Color(0.75f, 0.88f, 1f, 1f); float dmg = Dmg;
      switch (p.cls) {
        case PlayerClass.Warrior: {
          // Warrior move: after a 0.5 s windup it leaps to the hero's captured spot over 0.4 s,
          // arcing up to 2.2 units, then slams a 2.6-radius circle for 1.2× damage. Every wait
          // loop in Strike exits if the reflection dies.
          var c = p.Pos; c.y = 0;
          Telegraph.Circle(c, 2.6f, 0.9f, ice, null, this);
          float w = 0; while (w < 0.5f) { if (dead) yield break; yield return null; w += Time.deltaTime; }
          Vector3 s = Pos; float f = 0;
          while (f < 0.4f) { if (dead) yield break; float k = f / 0.4f;
            transform.position = World.Resolve(Vector3.Lerp(s, c, k), radius);
            if (visual) visual.localPosition = Vector3.up * (Mathf.Sin(k * Mathf.PI) * 2.2f); yield return null; f += Time.deltaTime; }
          if (visual) visual.localPosition = Vector3.zero;
          ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("dcecff"), 1.8f, 0.14f, true);
          Fx.Ring(c, Art.Hex("dcecff"), 0.4f, 20, 6f, true, 0.12f);
          Combat.Circle(c, 2.6f, Team.Enemy, u => u.Damage(new Hit { amount = dmg * 1.2f, source = this, dir = u.Pos - c, knock = 6f, element = Element.Arcane }));
          Sfx.PlayAt("heavy", c, 0.7f);
          break;
        }
        case PlayerClass.Ranger: {
          // gunshot version
          if (rig) { rig.aim = 1; rig.draw = 0; }
          Telegraph.Rect(o, dir, 13f, 0.9f, 0.8f, ice, null, this);
          // The rig's draw value ramps from 0 to 1 over the 0.8 s aim.
          float f2 = 0f; while (f2 < 0.8f) { if (dead) yield break; if (rig) rig.draw = f2 / 0.8f; yield return null; f2 += Time.deltaTime; }
          if (rig) { rig.draw = 0f; rig.aim = 0f; }
          // Tracer glows sit at 1, 3, 5, 7, 9 and 11 units along the shot.
          for (int i = 1; i <= 12; i += 2) Fx.Glow(o + dir * i + Vector3.up, Art.Hex("e8f4ff"), 2, 0.1f, 0.2f, 0.1f, 0.3f);
          Combat.Rect(o, dir, 13f, 0.9f, Team.Enemy, u => u.Damage(new Hit { amount = dmg, source = this, dir = dir, knock = 3f, element = Element.Arcane }));
          Sfx.PlayAt("shoot", o, 0.6f);
          break;
        }
        case PlayerClass.Duelist: {
          // The dash runs 3 units past the hero, capped at 12: a hero 5 units away gives an 8-unit
          // dash.
          float far = Mathf.Min(12f, (p.Pos - o).magnitude + 3f);
          Telegraph.Rect(o, dir, far, 1.4f, 0.65f, ice, null, this);
          float w = 0; while (w < 0.65f) { if (dead) yield break; yield return null; w += Time.deltaTime; }
          // The circle is tested every frame of the 0.2 s dash, and the set makes sure each unit
          // is hit only once.
          var hit = new HashSet<Unit>(); float f2 = 0;
          while (f2 < 0.2f) { if (dead) yield break;
            transform.position = World.Resolve(o + dir * far * (f2 / 0.2f), radius);
            Afterimage.Spawn(visual, Art.Hex("bcd8ff"));
            // The bleed deals 10% of the hit's damage per second for 2 s.
            Combat.Circle(Pos, 0.9f, Team.Enemy, u => { if (hit.Add(u)) u.Damage(new Hit { amount = dmg, source = this, dir = dir, knock = 4f, element = Element.Arcane, bleedDps = dmg * 0.1f, bleedDur = 2f }); }); yield return null; f2 += Time.deltaTime; }
          Sfx.PlayAt("dash", Pos, 0.6f);
          break;
        }
        default: {
          // frost nova around where it stood
          Telegraph.Circle(o, 3.4f, 0.9f, ice, null, this);
          float w = 0; while (w < 0.9f) { if (dead) yield break; yield return null; w += Time.deltaTime; }
          ImpactFlash.Spawn(o + Vector3.up, Art.Hex("bcd8ff"), 2f, 0.14f, true);
          Fx.Frost(o + Vector3.up * 0.5f, 18, 1.4f);
          Fx.Ring(o, Art.Hex("bcd8ff"), 0.5f, 24, 7f, true, 0.12f);
          // Any other class gets a frost nova: 0.9× damage plus a 0.4 slow for 1.5 s.
          Combat.Circle(o, 3.4f, Team.Enemy, u => u.Damage(new Hit { amount = dmg * 0.9f, source = this, dir = u.Pos - o, knock = 4f, element = Element.Frost, slow = 0.4f, slowDur = 1.5f }));
          Sfx.PlayAt("ice", o, 0.7f);
          break;
        }
      }
      // A 0.35 s recovery passes before busy clears and Update can steer again.
      yield return new WaitForSeconds(0.35f);
      busy = false;
    }

    void Shatter(bool byHero) {
      // A repeat timeout call on a dead reflection is ignored. The byHero path still runs, because
      // Die clears dead before calling Shatter.
      if (dead && !byHero) return;
      // dead is set before Destroy, so OnDestroy does not decrement Count a second time.
      dead = true; Count = Mathf.Max(0, Count - 1);
      Vector3 at = Pos + Vector3.up * height * 0.5f;
      Fx.Burst(at, Art.Hex("e8f4ff"), 26, 7f, 0.12f, 0.6f, 0.9f);
      Fx.Glow(at, Art.Hex("bcd8ff"), 10, 0.6f, 1.4f, 0.1f, 0.6f);
      ImpactFlash.Spawn(at, Color.white, 1.4f, 0.1f);
      Sfx.PlayAt("ice", Pos, 0.8f);
    // Reward for a kill: 6% of max health and 0.4% of XpToNext, at least 1. An XpToNext of 1000
    // gives 4 XP.
    if (byHero && hero && !hero.dead) {
      hero.Heal(hero.maxHp * 0.06f, true);
      hero.GainXp(Mathf.Max(1, Mathf.RoundToInt(hero.XpToNext * 0.004f)));
      Hud.Float(Pos + Vector3.up * (height + 0.4f), "SHATTERED", Art.Hex("e8f4ff"), 0.9f);
    }
      Destroy(gameObject);
    }
    /// <summary>
    /// Clears dead so that Shatter goes down its kill path and grants the reward.
    /// </summary>
    protected override void Die(Unit killer) { dead = false; Shatter(true); }  // shatter instead of a corpse
    /// <summary>
    /// Keeps Count correct when the object is destroyed without going through Shatter.
    /// </summary>
    void OnDestroy() { if (!dead) Count = Mathf.Max(0, Count - 1); }
  }
}
