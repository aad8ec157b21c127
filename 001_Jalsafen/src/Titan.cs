/*
 * Runs a stone giant that walks a fixed line of 48 precomputed footprints during the event on the
 * SleepingGiants map. Spawn chooses a direction and start point, fills the footprints and builds
 * the mesh. Update advances the clock t, issues each footprint's telegraph Warn seconds before it
 * lands, and removes the titan when the event ends or the path nears its end. Pose derives every
 * body part from t alone through FootAt, and each telegraph calls Stomp as it fires, damaging
 * units in the foot circle.
 */
using UnityEngine;

namespace Jalsafen {
  // A titan walks a straight line across the map during its event, and each footfall
  // is a telegraphed stomp. Only one titan exists at a time.
  public class Titan : MonoBehaviour {
    const float Stride = 4.6f, StepTime = 1.5f, Side = 2.4f, FootR = 3.4f, Warn = 1.3f, Height = 11f;
    /// <summary>
    /// Footprint i lies i × 2.3 units along dir, even ones on +side and odd ones on −side, and
    /// lands at PlantTime(i).
    /// </summary>
    readonly Vector3[] plants = new Vector3[48];
    Vector3 start, dir, side;
    /// <summary>
    /// Seconds since spawn; drives both the telegraph schedule and the pose.
    /// </summary>
    float t;
    /// <summary>
    /// Index of the next footprint that has no telegraph yet.
    /// </summary>
    int nextPlan;
    Transform body, head, footL, footR, legL, legR, armL, armR;
    static Titan current;

    /// <summary>
    /// Read once when the titan is created; when true, Stomp leaves enemies unharmed.
    /// </summary>
    public bool replica = WorldEvents.ReplicaSpawn;

    public static void Spawn(Vector3 near, float sign = 0f) {
      if (current) return;                                   // one titan at a time
      var go = new GameObject("Titan"); go.transform.SetParent(WorldGen.DynRoot, true);
      var titan = go.AddComponent<Titan>(); current = titan;
      var meet = new Vector3(1, 0, 1).normalized;                // opposite the start door — he crosses the room
      titan.dir = new Vector3(1, 0, -1).normalized;              // straight corridor
      // A negative sign reverses the direction, zero picks one at random, and a positive sign
      // keeps it.
      if (sign < 0f || (sign == 0f && Random.value < 0.5f)) titan.dir = -titan.dir;
      titan.side = Vector3.Cross(Vector3.up, titan.dir);
      var cross = near + meet * 4.5f; cross.y = 0;
      // The path starts 20 units back along dir from the crossing point, so it passes that point
      // near footprint 9 (9 × 2.3 = 20.7).
      titan.start = cross - titan.dir * 20f;
      for (int i = 0; i < titan.plants.Length; i++)
        titan.plants[i] = titan.start + titan.dir * (i * Stride * 0.5f) + titan.side * (i % 2 == 0 ? Side : -2.4f);
      titan.Build();
    }

    Transform Part(string n, Vector3 size, Material m, int seed) {
      // Each part is a seeded blob mesh parented to the titan, so its shape repeats from run to
      // run.
      var mb = new MeshBuilder().Tex(32); mb.Blob(Vector3.zero, size, seed, 0.12f);
      return Art.MeshObject(n, mb.Build("titan" + n), m, transform).transform;
    }
    void Build() {
      var stone = Art.Mat("rock", Art.Hex("9a9488"), null, 0.05f);
      var dark = Art.Mat("rock", Art.Hex("6a6058"), null, 0.05f);
      var eye = Art.Mat("white", Art.Hex("ffc060"), new Color(3f, 1.6f, 0.3f), 0.05f);
      body = Part("Body", new Vector3(5, Stride, 3.6f), stone, 9201);    // 5m wide × 3.6m front-to-back
      head = Part("Head", new Vector3(2.2f, 2.2f, 2.2f), dark, 9202);
      footL = Part("FootL", new Vector3(Side, 1.1f, 3), dark, 9203);     // 1.1m tall × 3m long
      footR = Part("FootR", new Vector3(Side, 1.1f, 3), dark, 9204);
      legL = Part("LegL", new Vector3(StepTime, 5, StepTime), stone, 9205);
      legR = Part("LegR", new Vector3(StepTime, 5, StepTime), stone, 9206);
      armL = Part("ArmL", new Vector3(Warn, 5.5f, Warn), stone, 9207);
      armR = Part("ArmR", new Vector3(Warn, 5.5f, Warn), stone, 9208);
      // Glowing eye patches: one on the chest and two on the head.
      HumanoidRig.Part(body, new Vector3(0, 0.6f, -1.75f), new Vector3(1.4f, 1.4f, 0.2f), eye, false);
      HumanoidRig.Part(head, new Vector3(-.5f, .2f, -1), new Vector3(.35f, .25f, .2f), eye, false);
      HumanoidRig.Part(head, new Vector3(.5f, .2f, -1), new Vector3(.35f, .25f, .2f), eye, false);
      var l = body.gameObject.AddComponent<Light>(); l.type = LightType.Point; l.color = Art.Hex("ffb04a");
      l.range = 22f; l.intensity = 2f; l.shadows = LightShadows.None;
    }

    /// <summary>
    /// Footprint 0 lands at 1.5 s, footprint 1 at 3.0 s, and so on.
    /// </summary>
    static float PlantTime(int i) => (i + 1) * StepTime;
    void Update() {
      t += Time.deltaTime;
      bool battleOpen = WorldEvents.Running && World.Map == MapId.SleepingGiants;
      int last = Mathf.FloorToInt(t / StepTime);
      // Removal happens when the event stops, the map changes, or last + 2 reaches 48, which is at
      // t ≥ 69 s. current is cleared only if it still points here.
      if (!battleOpen || last + 2 >= plants.Length) {
        if (current == this) current = null;
        Destroy(gameObject); return;
      }
      // Catches up on every footprint whose warning time has passed: footprint 0 is telegraphed
      // once t reaches 0.2 and lands at 1.5. A late frame shortens the telegraph, but never below
      // 0.1 s.
      while (nextPlan < plants.Length && PlantTime(nextPlan) - Warn <= t) {
        // Copied into a loop-local so each Stomp callback keeps its own footprint. The telegraph
        // is not cancelled by stuns.
        Vector3 c = plants[nextPlan];
        // No stomps inside safe zones.
        if (!World.InSafeZone(c))
          Telegraph.Circle(c, FootR, Mathf.Max(0.1f, PlantTime(nextPlan) - t), Art.Hex("ffb04a"), () => Stomp(c)).cancelOnStun = false;
        nextPlan++;
      }
      Pose();
    }

    Vector3 FootAt(int parity, out float lift) {          // which plant this foot is on/leaving
      // Step index. The foot whose parity matches last % 2 is in flight toward plants[last],
      // landing exactly at PlantTime(last) when its stomp fires.
      int last = Mathf.FloorToInt(t / StepTime);
      lift = 0f;
      if (last % 2 == parity) {                              // moving this foot: LERP from the last plant → lift-stride-plant
        float f = (t - last * StepTime) / StepTime;
        // The first two steps have no earlier footprint, so they start a full stride behind.
        Vector3 from = last >= 2 ? plants[last - 2] : plants[last] - dir * Stride;
        // The lift peaks at 3 units midway through the step.
        lift = Mathf.Sin(f * Mathf.PI) * 3f;
        return Vector3.Lerp(from, plants[last], f);
      }
      // The other foot rests on the previous footprint, or a stride behind its first footprint
      // before it has ever planted.
      int plant = last - 1; if (plant < 0) return plants[parity] - dir * Stride;
      return plants[plant];                                  // planted on this one
    }
    void Pose() {
      float liftL, liftR;
      Vector3 fL = FootAt(0, out liftL), fR = FootAt(1, out liftR);
      footL.position = fL + Vector3.up * (0.6f + liftL); footR.position = fR + Vector3.up * (0.6f + liftR);
      Vector3 mid = (fL + fR) * 0.5f; mid.y = 0;
      // Phase of the walk: the body bobs 0.3 units at twice the step rate and rolls ±3° once per
      // step.
      float f = (t / StepTime) * Mathf.PI;
      body.position = mid + Vector3.up * (14.5f + Mathf.Sin(f * 2f) * 0.3f);   // 11 feet + 3.5 body centre
      var rot = Quaternion.LookRotation(dir);
      body.rotation = rot * Quaternion.Euler(6f, 0, Mathf.Sin(f) * 3f);         // little head-lead
      head.position = body.position + Vector3.up * 5.6f + dir * 1f;             // on the shoulders, clear of the chest blob
      head.rotation = rot;
      // Hips sit 1.6 units to each side and 3 units below the body. Each leg is centred between
      // foot and hip and turned from up toward that line.
      Vector3 hipL = body.position - side * 1.6f - Vector3.up * 3f, hipR = body.position + side * 1.6f - Vector3.up * 3f;
      legL.position = Vector3.Lerp(footL.position, hipL, 0.5f); legL.rotation = Quaternion.FromToRotation(Vector3.up, hipL - footL.position);
      legR.position = Vector3.Lerp(footR.position, hipR, 0.5f); legR.rotation = Quaternion.FromToRotation(Vector3.up, hipR - footR.position);
      float sw = Mathf.Sin(f) * 0.8f;                                           // arms swing opposite
      // The arms hang a stride's width out to the sides and swing in opposite directions along
      // dir.
      armL.position = body.position - side * Stride + dir * sw - Vector3.up * 3.6f; armL.rotation = rot * Quaternion.Euler(sw * 12f, 0, 8f);
      armR.position = body.position + side * Stride - dir * sw - Vector3.up * 3.6f; armR.rotation = rot * Quaternion.Euler(-sw * 12f, 0, -8f);
    }

    void Stomp(Vector3 c) {
      var p = Player.I;
      ImpactFlash.Spawn(c + Vector3.up, Art.Hex("e8c890"), 3.2f, 0.16f);
      Fx.Dust(c, 30, 7f, new Color(0.75f, 0.6f, 0.4f, 0.9f));
      Fx.Ring(c, Art.Hex("e8d0a0"), 0.6f, 26, 10f, false, 0.16f);
      GrassField.Impulse(c, 6f, 2f);
      Sfx.Play("boom", 0.8f);
      // Camera shake falls from 0.4 at the foot to 0.08 at 30 units: 15 units away gives 0.24.
      if (p) { float dp = (p.Pos - c).magnitude; if (dp < 30f) PixelCamera.Shake(Mathf.Lerp(0.4f, 0.08f, dp / 30f)); }
      // Everyone inside the foot zone is hit: the player takes the full scaled hit, non-rare enemies lose 70% health
      // plus the scaled hit and rares lose 8% (enemies only when not a replica); bosses and dummies are spared.
      var z = World.ZoneAt(c);
      // Level comes from the zone's max level, then the player's level, then 90. At level 20,
      // scaled is 105, so the player takes 168.
      int lvl = z != null ? z.maxLvl : p ? p.level : 90;
      float scaled = 15f + lvl * 4.5f;
      // Iterates a snapshot copy of Unit.All.
      foreach (var u in Unit.All.ToArray()) {
        if (!u || u.dead || u is TrainingDummy || u.isBoss) continue;
        var d = u.Pos - c; d.y = 0;
        // Reach grows with half the unit's radius: a unit of radius 1 is hit within 3.9 units.
        if (d.magnitude > FootR + u.radius * 0.5f) continue;            // inside the foot zone only
        // The player's knockback reuses the Height constant (11). A rare enemy with 1000 max
        // health loses 80, while a non-rare one loses 700 + scaled.
        if (u == p) p.Damage(new Hit { amount = scaled * 1.6f, element = Element.Physical, dir = d, knock = Height, stun = 0.6f, unblockable = true, sfx = "" });
        else if (u.team == Team.Enemy && !replica) u.Damage(new Hit { amount = u.rare ? u.maxHp * 0.08f : u.maxHp * 0.7f + scaled, source = p,
            element = Element.Physical, dir = d + Vector3.up, knock = 12f, stun = 1f, unblockable = true, sfx = "" });
      }
    }
  }
}
