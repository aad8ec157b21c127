/*
 * Adds the extra procedural parts that mark each rare enemy variant, turns an enemy into an Echo
 * Thief when it takes the hero's gold, and builds the tall beacon beam shown over rares and
 * thieves. BuildRareArt only attaches parts to whichever rig field is set, so a variant whose rig
 * is missing simply gets no extras. StealEcho and the rare setup both go through BuildBeam, which
 * stores the result in beam. LateUpdate then keeps that beam upright beside the enemy and pushes
 * live local enemies back out of the safe zone.
 */
using UnityEngine;

namespace Jalsafen {
/// <summary>Patrols, spots the hero in sight, chases, and hits hard. All art is procedural.</summary>
public partial class Enemy : Unit {
    void BuildRareArt(float scale) {
        Color eye = Rare(rareId).glow;
        var iceMat = Art.Mat("ice", Color.Lerp(Color.white, eye, VesselBlowTime),
            eye * VesselBlowTime, 0.05f);
        var bone = Art.Mat("white", Art.Hex("e8dcc0"), null, 0.05f);
        var brass = Art.Mat("metal", Art.Hex("e8c870"), null, 0.05f);
        // Sizes the humanoid extras from the head height relative to 0.62, so a head at 0.93 gives
        // ex 1.5; rigs without hr fall back to scale.
        float ex = hr ? hr.head.localPosition.y / 0.62f : scale;
        switch (rareId) {
            case RareId.OldGulp:
                // Five parts sit on a ring of radius 0.26 spaced 72 degrees apart, each tilted 18
                // degrees outward along its own angle.
                if (sr) for (int i = 0; i < 5; i++) { float a = i * Mathf.PI * 2 / 5f; var sh = CharacterArt.Part(
                    rareId == RareId.Glimmerback ? "crystal_shard" : "creature_rock", sr.body,
                    new Vector3(Mathf.Cos(a) * 0.26f, 0.94f, Mathf.Sin(a) * 0.26f) * scale,
                    new Vector3(0.16f, rareId == RareId.Glimmerback ? 0.34f : 0.16f, 0.16f) * scale,
                    rareId == RareId.Glimmerback ? brass : Art.Mat("fur", Art.Hex("a2b458"), null, 0.05f), true, 0.025f);
                    sh.transform.localRotation = Quaternion.Euler(Mathf.Sin(a) * 18f, 0, -Mathf.Cos(a) * 18f); }
                break;
            case RareId.Greymaw:
            case RareId.Bristleback:
            case RareId.Nullwyrm:
                // Five spines run down the back from z 0.40 to -0.36 in 0.19 steps, with odd ones
                // 0.12 taller so heights alternate 0.35 and 0.47.
                if (wr) for (int i = 0; i < 5; i++) { var sp = CharacterArt.Part("crystal_shard", wr.body,
                    new Vector3(0, 0.31f, 0.40f - i * 0.19f) * scale,
                    new Vector3(0.18f, 0.35f + i % 2 * 0.12f, 0.2f) * scale,
                    rareId == RareId.Nullwyrm ? iceMat : Art.Mat("fur", rareId == RareId.Greymaw ?
                    Art.Hex("aaa09a") : Art.Hex("3a2118"), null, 0.05f), true, 0.025f);
                    sp.transform.localRotation = Quaternion.Euler(-28, 0, (i % 2 == 0 ? -1 : 1) * 8f); }
                // Only Bristleback and Nullwyrm get the mirrored pair of head horns; s is -1 then
                // 1 for the left and right sides.
                if (wr && rareId != RareId.Greymaw) for (int s = -1; s <= 1; s += 2) { var sp = CharacterArt.Part(
                    "crystal_shard", wr.head, new Vector3(s * 0.23f, 0.04f, 0.44f) * scale,
                    new Vector3(0.10f, 0.36f, 0.10f) * scale, rareId == RareId.Nullwyrm ? iceMat : bone,
                    true, 0.025f); sp.transform.localRotation = Quaternion.Euler(32, 0, -s * 25f); }
                break;
            case RareId.Arachna:
                // Two mirrored rows of three shards, each further back and shorter: heights 0.40,
                // 0.34, 0.28.
                if (spr) for (int s = -1; s <= 1; s += 2)
                    for (int i = 0; i < 3; i++) { var sp = CharacterArt.Part("crystal_shard", spr.body,
                        new Vector3(s * 0.34f, 0.30f, -0.22f - i * 0.16f) * scale,
                        new Vector3(0.16f, 0.40f - i * 0.06f, 0.16f) * scale, iceMat, true, 0.025f);
                        sp.transform.localRotation = Quaternion.Euler(-20, 0, -s * 34f); }
                break;
            case RareId.Vharzul:
                if (ser) for (int s = -1; s <= 1; s += 2) { var sp = CharacterArt.Part("crystal_shard", ser.head,
                    new Vector3(s * 0.33f, 0.25f, -0.07f) * scale, new Vector3(0.18f, 0.66f, 0.2f) * scale,
                    Art.Mat("obsidian", Art.Hex("4a2530"), eye * 0.2f, 0.05f), true, 0.025f);
                    sp.transform.localRotation = Quaternion.Euler(-25, 0, -s * 24f); }
                break;
            case RareId.Shardmother:
            case RareId.Solaris:
                // Six shards on a 0.44 ring in the XY plane; rotating by -a degrees turns each
                // shard's long axis outward, so at a = 90 degrees the shard at (0.44, 0) points
                // along +x.
                if (wsp) for (int i = 0; i < 6; i++) { float a = i * Mathf.PI * 2 / 6f; var sp =
                    CharacterArt.Part("crystal_shard", wsp.core,
                    new Vector3(Mathf.Sin(a) * 0.44f, Mathf.Cos(a) * 0.44f, 0) * scale,
                    new Vector3(0.14f, 0.42f, 0.12f) * scale, rareId == RareId.Solaris ? brass : iceMat,
                    true, 0.025f); sp.transform.localRotation = Quaternion.Euler(0, 0, -a * Mathf.Rad2Deg); }
                break;
            case RareId.Mycelia: // moss shelf under the canopy
                // The canopy is found by hierarchy path; if that path is absent, no shelf is
                // added.
                if (crig) { var canopy = crig.transform.Find("root/trunk/canopy"); if (canopy)
                    for (int s = -1; s <= 1; s += 2) CharacterArt.Part("creature_rock", canopy,
                        new Vector3(s * 0.8f, -0.4f, 0.35f) * scale, new Vector3(0.85f, 0.25f, 0.7f) * scale,
                        Art.Mat("cloth", Art.Hex("6aaca0"), eye * 0.15f, 0.05f), true, 0.025f); }
                break;
            case RareId.Tempestus: // crystal spines on the head
                if (crig) { var head = crig.transform.Find("root/head"); if (head)
                    for (int i = 0; i < 3; i++) CharacterArt.Part("crystal_shard", head,
                        new Vector3((i - 1) * SquashDur, 0.41f, -0.05f) * scale,
                        new Vector3(0.15f, 0.50f + (i == 1 ? 0.25f : 0), 0.15f) * scale, iceMat,
                        true, 0.025f); }
                break;
            default:
                // Wing and shoulder offsets use ex rather than scale so they follow the measured
                // body size.
                if (hr && (rareId == RareId.Ignis || rareId == RareId.Mirrorwraith))
                    for (int s = -1; s <= 1; s += 2) CharacterArt.Part("wing_fan", hr.torso,
                        new Vector3(s * 0.58f, 0.4f, -0.22f) * ex, new Vector3(0.85f, 0.06f, 0.48f) * ex,
                        Art.Mat("cloth", rareId == RareId.Ignis ? Art.Hex("b04424") : Art.Hex("b4a0ce"),
                        eye * 0.18f, 0.05f), true, 0.025f).transform.localRotation = Quaternion.Euler(55, s * -20f, s * -30f);
                if (hr && (rareId == RareId.Yorrik || rareId == RareId.Kragmaw || rareId == RareId.Glacius))
                    for (int s = -1; s <= 1; s += 2) CharacterArt.Part("rig_shoulder", hr.torso,
                        new Vector3(s * 0.45f, EmergeDur, 0) * ex, new Vector3(0.42f, 0.38f, 0.50f) * ex,
                        rareId == RareId.Kragmaw ? Art.Mat("obsidian", Color.white, eye * 0.12f, 0.05f)
                        : iceMat, true, 0.025f);
                if (hr && rareId == RareId.Skrag)
                    for (int i = 0; i < 3; i++) CharacterArt.Part("rig_bevel", hr.torso,
                        new Vector3((i - 1) * 0.18f, 0.48f, -0.71f) * ex, new Vector3(0.14f, 0.23f, 0.05f) * ex,
                        Art.Mat("metal", Art.Hex("7a5a42"), null, 0.05f), false, 0.025f);
                break;
        }
    }

    public void StealEcho(int gold) {
        bool first = echoGold == 0;
        if (first) SetEarlyNaturalBalance(false, 3);
        echoGold += gold;
        if (!first) { Hud.Log(displayName + " grows stronger on your echoes.",
            Art.Hex("6ae8ff")); return; }
        EchoThieves.Add(this);
        displayName = "Echo Thief " + displayName;
        // First theft buffs the enemy: a 100 max HP enemy becomes 150 and heals to full, damage
        // rises 15 percent and level goes up one.
        maxHp *= 1.5f; hp = maxHp; dmg *= 1.15f; level++;
        // Raises the leash to at least 30 so the thief can range further, but never shrinks a
        // larger one.
        leashR = Mathf.Max(leashR, 30f);
        SetGlow(new Color(0.2f, 0.9f, 1.1f));
        // An enemy that already has a beam keeps it, so a rare that steals keeps its gold beam.
        if (!beam) BuildBeam(new Color(0.35f, 0.95f, 1f)); // a urgent cyan pillar, not the rare gold one
        Hud.Log(displayName + " stole your echo (" + gold + " gold). Take it back!",
            Art.Hex("6ae8ff"));
    }

    void BuildBeam() => BuildBeam(new Color(1f, 0.82f, 0.30f));
    /// <summary>Tall point of light for rares and Echo Thieves — same language as loot beacons,
    /// tinted per use.</summary>
    void BuildBeam(Color c) {
        // The beam is a child object so it is destroyed with the enemy, though LateUpdateInner
        // overrides its world position each frame.
        var root = new GameObject("RareBeam");
        root.transform.SetParent(transform, false);
        float len = 14f;
        // Falls back to a hand-built shaft when BeaconShaft reports false: two crossed quads at 45
        // and 135 degrees, 0.7 wide and 14 tall.
        if (!LootDrop.BeaconShaft(root.transform, c, len, 0.36f, 0.78f)) {
            var mb = new MeshBuilder();
            for (int i = 0; i < 2; i++) {
                var rot = Quaternion.Euler(0, 45 + i * 90, 0);
                Vector3 a = rot * new Vector3(-0.35f, 0, 0), b2 = rot * new Vector3(0.35f, 0, 0);
                mb.QuadUV(a, a + Vector3.up * len, b2 + Vector3.up * len, b2,
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                // The second quad repeats the first with reversed winding so each plane is visible
                // from both sides.
                mb.QuadUV(b2, b2 + Vector3.up * len, a + Vector3.up * len, a,
                    new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
            }
            Art.MeshObject("beam", mb.Build("rareBeam"), Art.GlowMat("beam",
                new Color(c.r * 1.6f, c.g * 1.6f, c.b * 1.6f, 0.8f)), root.transform, Vector3.zero, false);
        }
        bool elyRare = rare && IsEly; // session: tuned ely.rareBeam; old flow keeps 2.4
        var ll = new GameObject("light"); ll.transform.SetParent(root.transform, false);
        // For rares on the ely path the light sits 2.5 above the enemy's height and its intensity
        // comes from LiveConfig; otherwise it sits at 2 with a fixed 2.4.
        ll.transform.localPosition = Vector3.up * (elyRare ? height + 2.5f : 2f);
        var lt = ll.AddComponent<Light>(); lt.type = LightType.Point; lt.color = c;
        lt.range = 8f; lt.intensity = elyRare ? LiveConfig.F("ely.rareBeam", 1.0f, 0, 2.4f) : 2.4f;
        // Assigned last, after the shaft and light exist; StealEcho checks this field to avoid
        // building a second beam.
        beam = root.transform;
    }
    /// <summary>
    /// Enemies being spawned as souls or running in a soul mode are kept out of Active, while
    /// disabling always removes the enemy.
    /// </summary>
    protected override void OnEnable() { base.OnEnable(); if (!spawningSoul && soulMode == SoulMode.None) Active.Add(this); }
    protected override void OnDisable() { base.OnDisable(); Active.Remove(this); }

    /// <summary>The hero, unless hidden beyond point-blank range and not recently hurt,
    /// dead, inside the safe zone or stealthed.</summary>
    Player Target {
        get {
            var p = Player.I;
            // During Windup the hidden check is skipped, so an attack already winding up keeps its
            // target.
            if (p && Player.Hidden && st != S.Windup) {
                float hd = (p.Pos - Pos).magnitude;
                // A hidden hero is only seen within 3.5 units or within 2.5 seconds of this enemy
                // last being hurt.
                if (hd > 3.5f && UnityEngine.Time.time - lastHurtTime > 2.5f) return null;
            }
            return p && !p.dead && !World.InSafeZone(p.Pos) && !Player.Stealthed ? p : null;
        }
    }

    void Update() {
        long _qt0 = QaProf.On ? QaProf.T() : 0;
        // Updating names the enemy whose update is running; the finally block clears it and
        // records profiling time even if UpdateInner throws.
        Updating = this;
        try { UpdateInner(); } finally { Updating = null; QaProf.Add(QaProf.S.EnemyUpdate, _qt0); }
    }
    void LateUpdate() {
        long _qt0 = QaProf.On ? QaProf.T() : 0;
        try { LateUpdateInner(); }
        finally { QaProf.Add(QaProf.S.EnemyLate, _qt0); }
    }
    void LateUpdateInner() {
        // Placed in world space with identity rotation so the beam stays vertical whatever the
        // enemy's facing, offset past its radius toward the camera.
        if (beam) beam.SetPositionAndRotation(transform.position +
            (PixelCamera.I ? PixelCamera.I.Forward : Vector3.forward) * (radius + 0.45f),
            Quaternion.identity); // nudged toward the camera
        if (soulMode != SoulMode.None) SoulLateGlue();
        DriveCreatureAttack();
        if (!puppet) TickViewLag(Time.deltaTime);
        // Puppets feed the motion driver the networked state code and timer instead of local st
        // and t; for them net codes 6 and 7 also count as stunned.
        if (mobMotion) mobMotion.SyncRuntime((int)(puppet ? (S)netCode : st), puppet ? codeT : t,
            CoilProgress, ShownRecoverTime, dead, Stunned || puppet && (netCode == 6 || netCode == 7), puppet);
        // Only live, locally simulated, non-prop enemies outside soul mode are pushed out of the
        // safe zone.
        if (dead || puppet || isProp || soulMode != SoulMode.None) return;
        if (!World.InSafeZone(Pos)) return;
        Vector3 c = World.SafeCenter, d = Pos - c; d.y = 0;
        // An enemy exactly at the centre gets a fixed push direction, since a zero vector cannot
        // be normalized.
        if (d.sqrMagnitude < 0.01f) d = Vector3.back;
        Vector3 dest;
        if (World.SafeIsSquare) {
            // a square zone: projecting radially would leave it inside near the corners;
            // project the chebyshev distance out instead
            float e = World.SafeHalf + radius + 0.2f;
            // Pushes along the dominant axis only: with SafeHalf 10, radius 0.5 and d = (3, 0,
            // -1), x wins and dest.x = c.x + 10.7 while z stays put.
            dest = Mathf.Abs(d.x) > Mathf.Abs(d.z)
                ? new Vector3(c.x + Mathf.Sign(d.x) * e, 0, Pos.z)
                : new Vector3(Pos.x, 0, c.z + Mathf.Sign(d.z) * e);
        } else dest = c + d.normalized * (World.SafeHalf + radius + 0.30f);
        // Resolve takes the enemy's radius so the placed position fits its size.
        transform.position = World.Resolve(dest, radius);
        // Chasing or lunging enemies switch to Return and stop searching so they do not walk
        // straight back into the zone.
        if (st == S.Chase || st == S.Lunge) { st = S.Return; searching = false; }
    }
}
}
