/*
 * Runs the ride on the tram, the hill bloom with its fleeing critter, and the evening door, plus
 * the cache that a latched door drops. Board, StepOff and EndRide share the static ride fields;
 * Seat places the rider, and LateTick places them again after the avatar's own write. BuildBloom
 * and BuildDoor create the hidden meshes that TickBloom and TickDoor then show, move and fade each
 * frame, driven by the cycle time t and the row values in rowV/rowUntil. A door that resolves as
 * latched can call LatchCache, and TickLatch pays it out once the player walks onto it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
  public static partial class ElyWorks
  {
    // ─── Door ───
    static int DoorNeed => Net.ElyShared ? 22 : (int)MathF.Round(Cfg("ely.door.units", 20f, 10f, 30f)) + 2;

    static void Seat()
    {
        if (!rider || !tram) return;
        // Seats 0..5 give six different spots, because seat % 2 picks the side (x = ∓0.55) and
        // seat % 3 picks the row (z = -2, 0 or 2). For example, seat 5 is on the right side in the
        // front row (x 0.55, z 2) and faces +90°.
        var p = tram.TransformPoint(new Vector3(seat % 2 == 0 ? -0.55f : 0.55f, 0, -2f + (seat % 3) * 2f));
        // Keeps the rider on the ground plane even if the tram itself sits above it.
        p.y = 0;
        rider.transform.position = p;
        rider.transform.rotation = tram.rotation * Quaternion.Euler(0, seat % 2 == 0 ? -90f : 90f, 0);
        // keep the mount clear of the proxy sits slot the avatar sets each frame
        if (rider.visual) rider.visual.localPosition = new Vector3(0, 1.3f, 0);
    }

    static void Board(Player p, int halt)
    {
        // Refuses a second boarding while a ride is running, so rider always names a single
        // player.
        if (riding || !p) return;
        riding = true;
        rider = p;
        rideMoved = false;
        stepHold = 0;
        // Picks a seat in the range 0..5 from the frame and the halt, so Seat can derive its
        // offsets.
        seat = (int)(HashU(Time.frameCount, halt) % 6u);
        p.StartChannel(90f, 0f);                              // frozen, not hidden
        Seat();
        Sfx.PlayAt("ui", p.Pos, 0.4f, 0.08f);
        if (!ElyRule.Quiet) Hud.Float(p.Pos + Vector3.up * 3.2f, "ALL ABOARD", Aqua, 0.9f);
    }

    static void StepOff(int halt)
    {
        // The rider has to be captured first, because EndRide clears it.
        var p = rider;
        EndRide(true);
        if (!p) return;
        // Halt indices outside 0..2 are clamped, so they cannot read past the three halts. The
        // nearest walkable point is then pushed out by the player's radius.
        var s = World.Resolve(World.NearestWalkable(MapLayout.ElyHalts[Mathf.Clamp(halt, 0, 2)], 60), p.radius);
        s.y = 0;
        // The second flattening is needed because ClampTeleport's result may carry a height again.
        if (Nav.SafeOn) { s = Nav.ClampTeleport(s, s, Nav.SizeOf(p.radius)); s.y = 0; }
        p.transform.position = s;
    }

    static void EndRide(bool natural)
    {
        var p = rider;
        // The ride fields are cleared before the null check, so a rider that has been destroyed
        // still ends the ride.
        riding = false;
        rider = null;
        stepHold = 0;
        if (!p) return;
        // Undoes the visual offset that Seat applied on every frame.
        if (p.visual) p.visual.localPosition = Vector3.zero;
        if (p.state == Player.State.Channel) p.state = Player.State.Free;
        // Only lowers invulnerability, never raises it: a natural step-off keeps at most 0.5, and
        // any other end removes it.
        p.invuln = Mathf.Min(p.invuln, natural ? 0.5f : 0f);
    }

    internal static void LateTick()
    {
        if (riding && rider && tram) Seat();                  // the avatar's write can land after our early Seat
    }

    static void BuildBloom()
    {
      var statue = MapLayout.ElyLandmark;
      var bm = M("burrow", 2, () =>
      {
        var b = new MeshBuilder().Tex(16);
        b.Sub(0); b.Blob(new Vector3(0, 0.12f, 0), new Vector3(0.9f, 0.32f, 0.8f), 2301, 0.18f, false);
        b.Sub(1); b.Prism(new Vector3(0, 0.18f, 0.42f), 0.3f, 0.26f, 0.06f, 7, 0, true);   // the lintel roof
        return b;
      });
      // The three burrows each face the statue and take prop ids 192..194.
      for (int k = 0; k < 3; k++)
      {
        Vector3 bp = MapLayout.ElyBurrows[k];
        var mo = Prop(192 + k, "Burrow", bp, 0.9f, 0.8f);
        var go = Obj("elyBurrow", bm, new string[] { "moss", "obsidian" }, mo.transform, bp, Yaw(bp, statue), true);
        Visual(mo, go.transform);
      }
      // the critter: one shape, scarved (winter colors) the whole hunt, lit with the bloom appliance
      var km = M("burrowkit", 3, () =>
      {
        var b = new MeshBuilder().Tex(16);
        b.Sub(0); b.Blob(new Vector3(0, 0.26f, 0), new Vector3(0.28f, 0.24f, 0.32f), 2311, 0.12f, false);
        for (int i = -1; i <= 1; i += 2) b.Box(new Vector3(i * 0.12f, 0.55f, 0.08f), new Vector3(0.08f, 0.2f, 0.06f), Quaternion.Euler(0, 0, i * 12f));   // the tipped ears
        b.Blob(new Vector3(0, 0.24f, -0.3f), new Vector3(0.1f, 0.1f, 0.1f), 2312, 0.1f, false);   // the scut
        b.Sub(1);
        for (int i = -1; i <= 1; i += 2) b.Box(new Vector3(i * 0.1f, 0.34f, 0.27f), new Vector3(0.05f, 0.05f, 0.03f));           // the emerald eyes
        b.Sub(2);
        for (int i = 0; i < 5; i++) b.Box(new Vector3(0, 0.22f, 0.36f) + Quaternion.Euler(0, 0, i * 72f) * new Vector3(0, 0.07f, 0), new Vector3(0.07f, 0.07f, 0.04f));   // the scarf brooch 5-petal star
        return b;
      });
      // The critter starts hidden; TickBloom shows it only while a hunt is running.
      critter = Art.MeshObject("elyBurrowkit", km, Mats(km, 0, new string[] { "porcelain", "obsidian", "wk_bloom" }, false), root, Vector3.zero).transform;
      critter.gameObject.SetActive(false);
      var cm = M("lastbloom", 2, () =>
      {
        var b = new MeshBuilder().Tex(16);
        b.Sub(0);
        for (int i = 0; i < 5; i++) b.Box(Quaternion.Euler(0, i * 72f, 0) * new Vector3(0, 0, 0.12f), new Vector3(0.1f, 0.03f, 0.16f), Quaternion.Euler(-20, i * 72f, 0));
        b.Sub(1); b.Box(new Vector3(0, -0.12f, 0), new Vector3(0.03f, 0.24f, 0.03f));
        return b;
      });
      carryIcon = Art.MeshObject("elyLastBloom", cm, Mats(cm, 0, new string[] { "wk_bloom", "stem" }, false), root, Vector3.zero, false).transform;
      carryIcon.gameObject.SetActive(false);
      // the carpet: sown along the hill by the landmark ping, never touched per frame after
      var gm = M("bloom_carpet", 2, () =>
      {
        var b = new MeshBuilder().Tex(16);
        const int P = 90;
        for (int i = 0; i < P; i++)
        {
          // The angle steps by about 137.5° while the radius grows with the square root of the
          // index, which spreads the 90 stalks evenly over a ring. That ring runs from about 4.8
          // at i = 0 to about 15 at i = 89.
          float a = i * 2.39996f;
          float rr = 4f + 11f * Mathf.Sqrt((i + 0.5f) / P);
          var q = new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
          // Unwalkable spots are left out while the mesh is built, so the carpet never grows
          // through walls.
          if (!World.Walkable(statue + q)) continue;
          b.Sub(1); b.Box(q + new Vector3(0, 0.12f, 0), new Vector3(0.04f, 0.24f, 0.04f));
          b.Sub(0); b.Box(q + new Vector3(0, 0.27f, 0), new Vector3(0.16f, 0.08f, 0.16f), Quaternion.Euler(0, i * 37f, 0));
        }
        return b;
      });
      carpet = Art.MeshObject("elyBloomCarpet", gm, Set(0, "wk_bloom", "stem"), root, Vector3.zero, false).transform;
      carpet.position = statue;
      carpet.gameObject.SetActive(false);
      var di = MapLayout.ElyCamp - statue;
      AddRing(1, 0, StandSpot(statue, di, 4.5f, 9f), 1.6f);
    }

    static void BloomApply(int v, bool restore)
    {
        // A row value of zero or less means there is no bloom to apply.
        if (v <= 0) return;
        var home = MapLayout.ElyLandmark;
        ShowBloom(true);
        // On a restore the carpet is shown without the burst, the sound or the callout.
        if (restore) return;
        carryBloom = false;
        // Scales the burst count by the effects setting with a floor of 6: a scale of 0.5 gives 12
        // bursts, and 0.2 rounds to 5 and is raised to 6.
        int n = Mathf.Max(6, Mathf.RoundToInt(24f * MobilePerf.FxScale));
        for (int i = 0; i < n; i++)
        {
            float a = i * 2.39996f, rr = 22f * Mathf.Sqrt((i + 0.5f) / n);
            Fx.Burst(home + new Vector3(Mathf.Cos(a) * rr, 0.4f, Mathf.Sin(a) * rr), WhiteGold, 6, 2.2f, 0.1f, 0.9f, 1.1f);
        }
        Fx.Glow(home + Vector3.up * 11f, WhiteGold, 18, 2.5f, 1.4f, 0.14f, 1.2f); Sfx.PlayAt("magic", home, 0.6f, 0.08f);
        // 1600 is the squared distance, so the callout only shows within 40 m.
        var p = Hero; if (!ElyRule.Quiet && p && D2(p.Pos, home) < 1600) Hud.Callout(home + Vector3.up * 6f, "THE HILL BLOOMS", WhiteGold, 1.5f);
    }

    static void ShowBloom(bool on)
    {
        // Returns early when nothing changes, so calling this every frame does not add and remove
        // the light again and again.
        if (on == bloomShown) return;
        bloomShown = on;
        if (carpet) carpet.gameObject.SetActive(on);
        if (bloomLight >= 0) { ElyLight.Remove(bloomLight); bloomLight = -1; }
        if (on && ElyRule.On)
        {
            var now = ElyClock.Now();
            var home = MapLayout.ElyLandmark;
            // The light window opens at cycle time 1020 shifted by the landmark's front offset and
            // closes at 1740.
            bloomLight = ElyLight.Add(new ElyLightSrc { kind = ElyLightKind.Statue, pos = home, radius = Cfg("ely.bloom.r", 12f, 8f, 16f), from = ElyClock.UtcOf(now, 1020f) + ElyClock.FrontSecs(home), until = ElyClock.UtcOf(now, 1740f) });
        }
    }

    static void StrikeBurrow(int k, Player p)
    {
        // The strike only counts when the critter has gone to ground in this very burrow and no
        // bloom is active. Every other strike just clanks.
        if (critterState != 2 || critterBurrow != k || rowV[BloomRow] > 0) { Clank(MapLayout.ElyBurrows[k]); return; }
        critterState = 3;
        carryBloom = true;
        carryUntil = Time.time + Cfg("ely.bloom.hold", 240f, 120f, 300f);
        var at = MapLayout.ElyBurrows[k];
        Fx.Burst(at + Vector3.up * 0.5f, WhiteGold, 14, 3f, 0.1f, 0.8f, 1.2f); Sfx.PlayAt("pickup", at, 0.6f, 0.08f);
        if (!ElyRule.Quiet) { Hud.Callout(p.Pos + Vector3.up * 3f, "THE LAST BLOOM", WhiteGold, 1.3f); Hud.Log("Bring the Last Bloom to the kneeling hero and stand still.", WhiteGold); }
    }

    static void TickBloom(float dt, double now, float t, int cyc, Player p)
    {
        var home = MapLayout.ElyLandmark;
        bool bloomed = rowV[BloomRow] > 0 && rowUntil[BloomRow] > now;
        ShowBloom(bloomed);
        if (critterCycle != cyc)
        {
            critterCycle = cyc;
            critterState = 0;
            // Each new cycle resets the hunt and uses the hash to pick a target burrow (0..2) and
            // a start spot (0..5).
            critterBurrow = (int)(HashU(cyc, 31) % 3);
            critterPos = MapLayout.ElyBurrowkits[(int)(HashU(cyc, 17) % 6u)];
        }
        var window = t >= 120f && t < 795f && !bloomed && On;
        // Outside the window, a critter that is already in its burrow (state 2) stays there. Past
        // t 795, or once bloomed, states 0 and 1 become 4 (missed); before t 120, or while the
        // rule is off, the state is left as it is. States 3 and above are never touched.
        if (!window && critterState < 3) critterState = critterState == 2 ? 2 : (t >= 795f || bloomed ? 4 : critterState);
        var shown = window && critterState <= 1;
        if (critter && critter.gameObject.activeSelf != shown) critter.gameObject.SetActive(shown);
        if (shown && critter)
        {
            var fTgt = MapLayout.ElyBurrows[critterBurrow];
            // D2 is a squared distance, so 100 means the critter starts to flee once the player is
            // within 10 m.
            if (critterState == 0 && p && D2(p.Pos, critterPos) < 100f) critterState = 1;             // 10m spring
            if (critterState == 1)
            {
                Vector3 d = fTgt - critterPos; d.y = 0;
                float dist = d.magnitude;
                // The speed cannot go above 6.08, whatever the config returns.
                float sp = Mathf.Min(Cfg("ely.bloom.flee", 6f, 4f, 7f), 6.08f);
                // Within 0.6 m of the burrow the critter goes to ground and can now be struck.
                if (dist < 0.6f)
                {
                    critterState = 2;
                    Fx.Dust(fTgt, 6, 1.5f, new Color(0.82f, 0.86f, 0.74f, 0.7f));
                }
                else
                {
                    // The step is the smaller of the remaining distance and sp × dt, so the
                    // critter never overshoots the burrow.
                    critterPos = World.Move(critterPos, d / dist * Mathf.Min(dist, sp * dt), 0.3f, out _);
                    // A small puff is spawned every 0.22 s while the critter runs.
                    if ((critterPuffT -= dt) <= 0) { critterPuffT = 0.22f; Fx.Burst(critterPos + Vector3.up * 0.05f, new Color(0.95f, 0.95f, 1f), 2, 0.6f, 0.07f, 0.9f, 0.2f); }
                    critter.rotation = Quaternion.LookRotation(d / dist);
                }
            }
            var hop = critterState == 1 ? Mathf.Abs(Mathf.Sin(Time.time * 14f)) * 0.25f : Mathf.Abs(Mathf.Sin(Time.time * 3f)) * 0.06f;
            critter.position = critterPos + Vector3.up * hop;
        }
        // The carried bloom is lost on timeout, when the player is missing, or when the bloom
        // lands by another way.
        if (carryBloom && (!p || Time.time > carryUntil || bloomed)) carryBloom = false;
        if (carryIcon)
        {
            var show = carryBloom && p;
            if (carryIcon.gameObject.activeSelf != show) carryIcon.gameObject.SetActive(show);
            if (show)
            {
                carryIcon.position = p.Pos + Vector3.up * (2.9f + Mathf.Sin(Time.time * 2f) * 0.08f);
                carryIcon.rotation = Quaternion.Euler(0, Time.time * 60f, 0);
            }
        }
        float dh = p ? D2(p.Pos, home) : 1e9f;
        // Hysteresis: the buff starts within 16 m (256) but only ends beyond 17 m (289), so
        // standing near the edge does not make it flicker.
        bool hb = bloomed && p && dh < (hillBuff ? (17f * 17f) : 256f);     // the buff holds through the statue's slide
        // Stats are recomputed only when the buff state changes.
        if (hb != hillBuff) { hillBuff = hb; Restat(); }
        if (hb && p.hp < p.maxHp) p.Heal(p.maxHp * 0.01f * dt, false);          // +1%/s, the kept flavor
        hillStand = hb ? hillStand + dt : 0f;
        // Standing on the hill for 3 s without a break gives dawnlight, at most once per cycle.
        if (hb && hillStand >= 3f && hillDlCycle != cyc) { hillDlCycle = cyc; ElyRule.GiveDawnlight(p, Cfg("ely.bloom.dl", 5f, 0f, 10f), 9050); }
    }

    static void BuildDoor()
    {
      var at = MapLayout.ElyDoor;
      var mm = M("door_arch", 3, () => {
        var b = new MeshBuilder().Tex(MirrorRow);
        b.Sub(0); b.Box(new Vector3(-2.1f, 0.3f, 0), new Vector3(1.6f, 0.6f, 1.6f)); b.Box(new Vector3(2.1f, 0.3f, 0), new Vector3(1.6f, 0.6f, 1.6f));
        b.Box(new Vector3(-2.1f, 8f, 0), new Vector3(1.1f, 15.4f, 1.1f)); b.Box(new Vector3(2.1f, 5.6f, 0), new Vector3(1.1f, 10.6f, 1.1f));
        for (int i = 0; i < 4; i++) { float a = i * Mathf.PI / 8f; b.Box(new Vector3(-Mathf.Cos(a) * 2.1f, 15.4f + Mathf.Sin(a) * 1.4f, 0), new Vector3(1f, 0.9f, 1.15f), Quaternion.Euler(0, 0, -a * Mathf.Rad2Deg + 90f)); }
        b.Box(new Vector3(3.6f, 0.4f, -1.8f), new Vector3(1.2f, 0.8f, 1.1f), Quaternion.Euler(0, 30f, 12f));
        b.Sub(1);
        b.Box(new Vector3(0, 0.06f, -0.3f), new Vector3(3.2f, 0.12f, 1.6f));
        b.Sub(2);
        b.Box(new Vector3(-1.55f, 1.2f, 0), new Vector3(0.12f, 0.3f, 0.3f)); b.Box(new Vector3(-1.55f, 3.4f, 0), new Vector3(0.12f, 0.3f, 0.3f));
        return b;
      });
      // The arch is built from three submeshes: the stone base and pillars, the threshold slab,
      // and the gold studs.
      TallPair("elyUnlatchedArch", mm, new string[] { "marble", "terrace", "gold" }, statics, at, 0f, 16f, 4f);
      var lm = M("door_leaf", 2, () => {
        var b = new MeshBuilder().Tex(MirrorRow);
        // The leaf spans x from 0.05 to 2.95 around its hinge origin, so rotating the hinge swings
        // it about the left edge.
        b.Sub(0); b.Box(new Vector3(1.5f, 2.2f, 0), new Vector3(2.9f, 4.4f, 0.22f));                            // the right leaf, hinged at its left edge
        b.Sub(1); b.Box(new Vector3(2.65f, 2.1f, -0.14f), new Vector3(0.16f, 0.16f, 0.08f));                   // the pull bar
        b.Box(new Vector3(1.5f, 4.32f, 0), new Vector3(2.94f, 0.12f, 0.26f));                                  // gold edge flush with the lintel underside
        return b;
      });
      var hinge = new GameObject("doorHinge").transform;
      hinge.SetParent(root, false);
      // The hinge sits 1.5 left of the door centre, so the leaf closes across the opening.
      hinge.position = at + new Vector3(-1.5f, 0, 0);
      ElyWorld.Face(Art.MeshObject("leaf", lm, Mats(lm, 0, new string[] { "porcelain", "gold" }, false), hinge, Vector3.zero).GetComponent<MeshRenderer>(),
        Mats(lm, 0, new string[] { "porcelain", "gold" }, false), Mats(lm, 1, new string[] { "porcelain", "gold" }, false), at);
      doorLeaf = hinge;
      // The tide and flood objects exist only when effect art is ready. TickDoor guards on tideMat
      // for the same reason.
      if (FxArt.Ready)
      {
        tideMat = FxArt.Mat(FxArt.Wind, false, 3f, 0.3f, 1f, 1f, 0.3f, 0.6f);
        tideMat.name = "ely_works_door_tide";
        // Both materials start with zero alpha; TickDoor fades them in.
        tideMat.SetColor(BaseColorId, new Color(RedViolet.r, RedViolet.g, RedViolet.b, 0));
        var tb = new MeshBuilder();
        // The strip is 3.6 wide and runs 14 back from the door, with v tiled 0..4 so the scroll
        // repeats along it.
        tb.QuadUV(new Vector3(-1.8f, 0.05f, 0), new Vector3(-1.8f, 0.05f, -14f), new Vector3(1.8f, 0.05f, -14f), new Vector3(1.8f, 0.05f, 0), new Vector2(0, 0), new Vector2(0, 4f), new Vector2(1f, 4f), new Vector2(1f, 0));
        tideT = Art.MeshObject("elyDoorTide", tb.Build("ely_works_door_tide"), tideMat, root, Vector3.zero, false).transform;
        tideT.position = MapLayout.ElyDoorRing + new Vector3(0, 0, 3.4f);
        floodMat = FxArt.Mat(FxArt.Field, false, 3f, 0.3f, 1f, 1f, 0.3f, 0.6f);
        floodMat.name = "ely_works_door_flood";
        floodMat.SetColor(BaseColorId, new Color(RedViolet.r, RedViolet.g, RedViolet.b, 0));
        var fb = new MeshBuilder();
        fb.DiscUV(Cfg("ely.door.r", 16f, 10f, 20f), 24, 0.06f);
        floodT = Art.MeshObject("elyDoorFlood", fb.Build("ely_works_door_flood"), floodMat, root, Vector3.zero, false).transform;
        floodT.position = at + new Vector3(0, 0, -6f);
        tideT.gameObject.SetActive(false); floodT.gameObject.SetActive(false);
      }
      AddRing(2, 0, MapLayout.ElyDoorRing, 2.5f);
    }

    static void DoorLatchedFx()
    {
      var rg = MapLayout.ElyDoorRing;
      Fx.Ring(rg + Vector3.up * 0.2f, Aqua, 3f, 18, 4f, false, 0.12f);
      Sfx.PlayAt("seal", rg, 0.5f, 0.08f);
      // Shows the callout only within 30 m (900 squared).
      var p = Hero; if (!ElyRule.Quiet && p && D2(p.Pos, rg) < 900) Hud.Callout(rg + Vector3.up * 3f, "LATCHED", Aqua, 1.3f);
    }

    static void TickDoor(float dt, double now, float t, int cyc, Player p)
    {
      var at = MapLayout.ElyDoor;
      var ring = MapLayout.ElyDoorRing;
      bool on = ElyRule.On;
      // The local door time is the cycle time 1020 shifted by the front offset of the door's
      // position.
      var cross = 1020f + ElyClock.FrontSecs(at);                       // cross maps to 17:00 local where the door sits
      var dawn = ElyClock.PlaceDawnAt(at, now);
      bool latched = rowV[DoorRow] >= DoorNeed && rowUntil[DoorRow] > now;
      float openT = 0f;
      // The leaf is opened 25° before the cross time, 6° after it if latched and 70° if not. This
      // holds only between t 975 and 1740, before dawn at the door; otherwise it closes to 0.
      if (on && t >= 975f && now < dawn && t < 1740f)
        openT = t < cross ? 25f : latched ? 6f : 70f;
      // At 14°/s, going from 25° to 70° takes about 3.2 s.
      doorOpen = Mathf.MoveTowards(doorOpen, openT, dt * 14f);
      if (doorLeaf) doorLeaf.localRotation = Quaternion.Euler(0, -doorOpen, 0);
      // The tide targets 0.34 alpha and rises at 0.25/s, so it takes about 1.4 s to reach full.
      float ta = (on && t >= 975f && t < cross + 2f) ? 0.34f : 0f;        // the ground wells up a breath before the latch chimes
      tideA = Mathf.MoveTowards(tideA, ta, dt * 0.25f);
      if (tideMat)
      {
        var showT = tideA > 0.005f;
        if (tideT.gameObject.activeSelf != showT) tideT.gameObject.SetActive(showT);
        if (showT) { tideMat.SetColor(BaseColorId, new Color(RedViolet.r, RedViolet.g, RedViolet.b, tideA)); tideMat.SetVector(ScrollId, new Vector4(0, -0.12f, 0, 0)); }
        // The flood holds 0.30 alpha for 20 s after a failed door, then fades at 0.4/s.
        float fa = Time.time < floodUntil ? 0.30f : 0f;
        floodA = Mathf.MoveTowards(floodA, fa, dt * 0.4f);
        var showF = floodA > 0.005f;
        if (floodT.gameObject.activeSelf != showF) floodT.gameObject.SetActive(showF);
        if (showF) floodMat.SetColor(BaseColorId, new Color(RedViolet.r, RedViolet.g, RedViolet.b, floodA));
      }
      // The visuals above run even while the rule is off, so they can fade out; everything below
      // needs the rule.
      if (!on) return;
      // Tip 4 is requested only within 25 m during t 975..1020.
      if (p && t >= 975f && t < 1020f && D2(p.Pos, at) < 625f) WantTip(4);
      // doorResolved makes the door resolve once per cycle, at any time between the cross time and
      // t 1680.
      if (doorResolved != cyc && t >= cross && t < 1680f)
      {
        doorResolved = cyc;
        // More than 3 s past the cross time counts as late. A late latched door still places its
        // light, but skips the ring, the callout and the cache; a late failed door does nothing.
        bool late = t > cross + 3f;
        // The light window starts at the cross time and lasts for the door.secs config value.
        double from = ElyClock.UtcOf(now, cross), until = from + Cfg("ely.door.secs", 60f, 30f, 90f);
        if (latched)
        {
          // The previous light is removed before a new one is added.
          if (doorLight >= 0) ElyLight.Remove(doorLight);
          if (now < until) doorLight = ElyLight.Add(new ElyLightSrc { kind = ElyLightKind.DoorPlaza, pos = at + new Vector3(0, 0, -6f), radius = Cfg("ely.door.r", 16f, 10f, 20f), from = from, until = until });
          if (!late)
          {
            Fx.Ring(at + Vector3.up * 0.3f, WhiteGold, Cfg("ely.door.r", 16f, 10f, 20f), Mathf.Max(Floats, Mathf.RoundToInt(36f * MobilePerf.FxScale)), 10f, false, 0.14f);
            if (!ElyRule.Quiet && p && D2(p.Pos, at) < 1600) Hud.Callout(at + Vector3.up * 5f, "A LITTLE MORNING", WhiteGold, 1.4f);
            // The cache needs this cycle's latcher and is given at most once per cycle.
            if (p && latcherCycle == cyc && latchCycle != cyc) { latchCycle = cyc; LatchCache(World.NearestWalkable(ring + new Vector3(1.8f, 0, -1.2f), 60), LevelAt(at, 244)); }
          }
        }
        else if (!late)
        {
          floodUntil = Time.time + 20f;
          Sfx.PlayAt("roar", at, 0.5f, 0.08f);
          if (!ElyRule.Quiet && p && D2(p.Pos, at) < 1600) Hud.Callout(at + Vector3.up * 5f, "SOMETHING STEPS THROUGH", Telegraph.EnemyColor, 1.4f);
          // Only the host spawns the guardians.
          if (Net.IsHost) SpawnGuardians(at);
        }
      }
    }

    static void SpawnGuardians(Vector3 door)
    {
      // The loop stops at whichever is smaller, the guard count or the spawn cap.
      int n = (int)MathF.Round(Cfg("ely.door.guards", 2f, 0f, 2f));
      int cap = (int)MathF.Round(Cfg("ely.spawnCap", 4f, 2f, 8f));
      int live = (int)MathF.Round(Cfg("ely.liveCap", 165f, 150f, 180f));
      // The level is read once, before the deferred spawns run.
      int lvl = LevelAt(door, 244);
      for (int i = 0; i < n && i < cap; i++)
      {
        // The first guardian is placed 2.4 to the left of the ring and the others 2.4 to the
        // right, 1.5 back.
        var o = MapLayout.ElyDoorRing + new Vector3(i == 0 ? -2.4f : 2.4f, 0, -1.5f);
        Spawner.Later(() =>
        {
          // Checked again when the deferred spawn runs: it is skipped if the map changed or the
          // local live count is within 4 of the cap. With 165, spawning stops at 161.
          if (World.Map != MapId.Elysium || Enemy.ElyLiveAt(o) >= live - 4) return;    // host cap: guardians stand back
          var at = World.NearestWalkable(o, 60);
          if (Nav.SafeOn) at = Nav.ClampTeleport(MapLayout.ElyDoorRing, at, NavSize.M);
          Enemy.Spawn(EnemyKind.VigilStatue, at, lvl, true);
        });
      }
    }

    static void LatchCache(Vector3 at, int lvl)
    {
      // Flattened so that the pickup distance and the marker both use the ground plane.
      at.y = 0;
      latchAt = at;
      latchLvl = lvl;
      latchOn = true;
      if (latchT)
      {
        latchT.position = at;
        // The marker turns to face the door ring.
        latchT.rotation = Quaternion.Euler(0, Yaw(at, MapLayout.ElyDoorRing), 0);
        latchT.gameObject.SetActive(true);
      }
      Fx.Glow(at + Vector3.up * 0.5f, Aqua, 14, 0.6f, 1.4f, 0.1f, 0.9f);
    }

    static void TickLatch(Player p)
    {
      // The pickup radius is 1.9 m, compared as a squared distance.
      if (!latchOn || !p || D2(p.Pos, latchAt) > 1.9f * 1.9f) return;
      // Cleared first, so the chest is given only once.
      latchOn = false;
      if (latchT) latchT.gameObject.SetActive(false);
      Sfx.PlayAt("pickup", latchAt, 0.6f, 0.08f);
      Sfx.PlayAt("gold", latchAt, 0.4f, 0.08f);
      Fx.Glow(latchAt + Vector3.up * 0.6f, WhiteGold, 16, 0.5f, 1.8f, 0.1f, 0.9f);
      ElyLoot.Chest(latchAt + Vector3.up * 0.5f, latchLvl, true);
      if (!ElyRule.Quiet) Hud.Float(latchAt + Vector3.up * 1.6f, "LATCH CACHE", WhiteGold, 0.9f);
    }
  }
}
