/*
 * Runs the client side of depths player-versus-player combat and of shared Elysium state. Incoming
 * JSON is validated field by field and only then copied into fields that the static properties
 * read back. Outgoing toggle, hit, impact, trap and Ely messages are sent only after local
 * eligibility checks. For combat, ReceiveDepthsPvp adopts server life, revision, hp and exposure,
 * and sends trap messages on to ReceiveDepthsTrap. TryAimDepthsPvp picks a foe or an impact point,
 * and TryGetDepthsPvpTarget or RequestDepthsPvpImpact re-checks it before a hit is sent. The Ely
 * senders share the ElyToken rate limit, and some of them queue into pending slots instead of
 * sending at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen {
  public partial class Net : MonoBehaviour {
    // Depths PvP is forwarded and then reconciled; never decide damage or death locally.
    void ReceiveDepthsPvp(string raw) {
      if (!DepthsPvpRoomCurrent()) return;
      DepthsPvpMessage message;
      // Malformed JSON is swallowed and the message is dropped. A null result or any version other
      // than 1 is dropped on the next line.
      try { message = JsonUtility.FromJson<DepthsPvpMessage>(raw); } catch { return; }
      if (message == null || message.v != 1) return;
      // "pvx" hides the health display and clears the toggle wait, so DepthsPkPending turns false
      // at once.
      if (message.t == "pvx") { depthsPvpVisible = false; depthsPkPendingUntil = 0; return; }
      if (message.t == "pvg" || message.t == "pgr") { ReceiveDepthsTrap(message); return; }
      // Past the trap routing, only "pvd" (damage) and "pvs" (state) messages continue.
      bool damage = message.t == "pvd";
      if (!damage && message.t != "pvs") return;
      bool exactLife = IsLowerHex(message.life, 32);
      // A message is accepted whole or not at all. Life must be 32 lowercase hex characters, mh
      // must equal DepthsPvpMaxHp, hp must lie in 0..mh and revision must not be negative. dead
      // must be 1 exactly when hp is 0, and a dead message also needs a 32-character deathId.
      // Damage further needs an 8-character sender other than MyId, a 32-character hitId and d in
      // 1..mh.
      if (!exactLife || message.mh != DepthsPvpMaxHp || message.hp < 0 ||
          message.hp > message.mh || message.revision < 0 ||
          message.dead != (message.hp == 0 ? 1 : 0) ||
          (message.dead == 1 && !IsLowerHex(message.deathId, 32)) ||
          (damage && (!IsLowerHex(message.from, 8) || message.from == MyId ||
            !IsLowerHex(message.hitId, 32) || message.d <= 0 || message.d > message.mh))) return;
      bool sameLife = message.life == depthsPvpLife;
      // A different life is adopted only when none is stored yet, or when it is a state message
      // with a higher revision. Damage for another life is never adopted once a life is stored.
      if (!sameLife && depthsPvpLife != null && (damage || message.revision <= depthsPvpRevision)) return;
      // Within the same life, older revisions are dropped, and an equal revision passes only as a
      // state message with the same hp. For example, with revision 5 and hp 80 stored: "pvs" 5/80
      // passes, "pvd" 5 is dropped, "pvs" 5/70 is dropped, and anything at revision 6 passes.
      if (sameLife && (message.revision < depthsPvpRevision ||
          (message.revision == depthsPvpRevision && (damage || message.hp != depthsPvpHp)))) return;
      depthsPvpLife = message.life;
      depthsPvpRevision = message.revision;
      depthsPvpHp = message.hp;
      depthsPvpVisible = true;
      depthsPkArmed = message.armed == 1;
      // Only the gap between the two server timestamps is used, so the local clock never has to
      // match the server's. A gap of 5000 ms gives 5 s. A gap of 40000 ms is capped at 31 s.
      float exposureSeconds = message.exposed == 1 && message.serverNow > 0 &&
        message.exposedUntil > message.serverNow
        ? Mathf.Min(31f, (message.exposedUntil - message.serverNow) / 1000f) : 0;
      depthsPkExposedUntil = Time.unscaledTime + exposureSeconds;
      // A state message ends the toggle wait. A damage message leaves any wait in place.
      if (!damage) depthsPkPendingUntil = 0;
      // The shared fields are already updated at this point; the rest needs a local player.
      Player p = Player.I; if (!p) return;
      if (message.dead == 1) {
        // deathId removes repeats, so ConfirmDepthsPvpDefeat runs once per death even when the
        // dead state is sent again.
        if (message.deathId == lastDepthsPvpDeath) return;
        lastDepthsPvpDeath = message.deathId;
        // The sender name is cleaned to at most 24 characters. If it ends up empty, the remote's
        // heroName is used; from may be null on a state message, hence the empty-string key.
        string source = ChatText09.Clean(message.n, 24);
        if (string.IsNullOrEmpty(source) && Remotes.TryGetValue(message.from ?? "", out RemotePlayer remote) && remote)
          source = remote.heroName;
        p.ConfirmDepthsPvpDefeat(source);
        return;
      }
      // Root and damage feedback apply only while the player is alive on the depths floor. The
      // confirmed position keeps the local y, since the message carries only x and z.
      if (!p.dead && WorldGen.DepthsFloor(p.Pos)) {
        Vector3 confirmed = new(message.px, p.Pos.y, message.pz);
        // A root is honoured only for 1..1800 ms at an eligible spot; for example, 900 ms becomes
        // a 0.9 s root.
        if (message.rootMs > 0 && message.rootMs <= 1800 &&
            EligibleDepthsPvpPosition(confirmed)) p.ConfirmDepthsPvpRoot(confirmed, message.rootMs / 1000f);
        if (damage && !staleDrain)
          Hud.Float(p.Pos + Vector3.up * 1.8f, "-" + message.d, Art.Hex("ff8a72"), .65f);
      }
    }
    /// <summary>
    /// All three properties read false or 0 while DepthsPvpRegionReady is false.
    /// </summary>
    internal static bool DepthsPkArmed => DepthsPvpRegionReady && I.depthsPkArmed;
    /// <summary>
    /// The exposure time left is rounded up, so 0.2 s remaining shows as 1.
    /// </summary>
    internal static int DepthsPkExposureLeft => DepthsPvpRegionReady
      ? Mathf.Max(0, Mathf.CeilToInt(I.depthsPkExposedUntil - Time.unscaledTime)) : 0;
    internal static bool DepthsPkPending => DepthsPvpRegionReady && Time.unscaledTime < I.depthsPkPendingUntil;
    internal static bool SetDepthsPkArmed(Player player, bool armed) {
      // A toggle is refused when there is no visible health or hp is 0, when the player is dead or
      // at an ineligible spot, or while a toggle is pending. It is also refused when nothing would
      // change, or when disarming while exposure remains.
      if (!TryGetDepthsPvpHealth(player, out int hp, out _) || hp <= 0 ||
          player.dead || !EligibleDepthsPvpPosition(player.Pos) || DepthsPkPending ||
          armed == I.depthsPkArmed || (!armed && DepthsPkExposureLeft > 0)) return false;
      // The armed flag itself changes only when a later state message arrives. Until then, further
      // toggles are blocked for 2 s, or until a state or "pvx" message clears the wait.
      I.depthsPkPendingUntil = Time.unscaledTime + 2;
      I.Send(JsonUtility.ToJson(new DepthsPkToggle { on = armed ? 1 : 0 }));
      return true;
    }
    internal static bool TryGetDepthsPvpHealth(Player p, out int hp, out int maxHp) {
      // maxHp is always DepthsPvpMaxHp, even when the method returns false.
      hp = 0; maxHp = DepthsPvpMaxHp;
      // Health counts as known only after a state message has made it visible and while the player
      // stands on the depths floor.
      if (!p || !DepthsPvpRegionReady || !I.depthsPvpVisible || !WorldGen.DepthsFloor(p.Pos)) return false;
      hp = I.depthsPvpHp; return true;
    }
    static bool IsLowerHex(string value, int length) {
      // Null or the wrong length fails. Only '0'-'9' and 'a'-'f' are allowed, so uppercase hex is
      // rejected.
      if (value == null || value.Length != length) return false;
      foreach (char c in value) {
        bool digit = c >= '0' && c <= '9';
        bool hex = c >= 'a' && c <= 'f';
        if (!digit && !hex) return false;
      }
      return true;
    }
    internal static void RequestDepthsPvpTrap(Player player, Vector3 point) {
      // Only the living, non-ghost local Ranger with known positive hp can place a trap, and both
      // its own position and the point must be eligible.
      if (player != Player.I || !player || player.ghost || player.cls != PlayerClass.Ranger || player.dead ||
          !TryGetDepthsPvpHealth(player, out int hp, out _) || hp <= 0 ||
          !EligibleDepthsPvpPosition(player.Pos) || !EligibleDepthsPvpPosition(point)) return;
      // Only x and z are sent; the marker appears when the server echoes a "pvg" message.
      I.Send(JsonUtility.ToJson(new DepthsTrapPlacement { x = point.x, z = point.z }));
    }
    void ReceiveDepthsTrap(DepthsPvpMessage message) {
      // Every trap message needs a 32-character id. A removal needs nothing more, and unknown ids
      // are ignored.
      if (!IsLowerHex(message.id, 32)) return;
      if (message.t == "pgr") { RemoveDepthsTrap(message.id); return; }
      // The height is fixed at .065 because the message carries only x and z.
      Vector3 point = new(message.x, .065f, message.z);
      // Arm delay must be 0..450 ms, life 1..22000 ms, and the arm delay no longer than the life.
      if (!IsLowerHex(message.from, 8) || message.armMs < 0 || message.armMs > 450 ||
          message.lifeMs <= 0 || message.lifeMs > 22000 || message.armMs > message.lifeMs ||
          !EligibleDepthsPvpPosition(point)) return;
      float now = Time.unscaledTime;
      // Expired markers are cleared before the lookup and the limit check, so their slots free up
      // for this message.
      TickDepthsTraps(now);
      if (depthsTrapMarkers.TryGetValue(message.id, out var existing)) {
        // Zone replays repeat state; never reset progress or extend its life.
        existing.armedAt = Mathf.Min(existing.armedAt, now + message.armMs / 1000f);
        existing.expiresAt = Mathf.Min(existing.expiresAt, now + message.lifeMs / 1000f);
        return;
      }
      // New traps beyond DepthsPvpTrapLimit are dropped without notice.
      if (depthsTrapMarkers.Count >= DepthsPvpTrapLimit) return;
      // The ring mesh is built once, on first use, and shared by every marker.
      if (!depthsTrapMesh) {
        MeshBuilder builder = new(); builder.DiscUV(DepthsPvpTrapRadius, 24);
        depthsTrapMesh = builder.Build("Depths Thorn Trap Ring");
      }
      bool armed = message.armMs == 0;
      // A trap counts as friendly when it is the player's own or belongs to a party member. This
      // is decided once, when the marker is created.
      bool friendly = message.from == MyId ||
        (Remotes.TryGetValue(message.from, out RemotePlayer owner) && owner &&
         IsLocalPvpPartyMember(owner.accountName));
      var marker = Art.MeshObject("Depths Thorn Trap", depthsTrapMesh, DepthsTrapMaterial(armed, friendly), null, point);
      var renderer = marker.GetComponent<MeshRenderer>(); renderer.receiveShadows = false;
      depthsTrapMarkers.Add(message.id, new DepthsTrapMarker {
        point = marker, renderer = renderer, armed = armed, friendly = friendly,
        armedAt = now + message.armMs / 1000f, expiresAt = now + message.lifeMs / 1000f
      });
    }
    static Material DepthsTrapMaterial(bool armed, bool friendly) {
      // A friendly trap keeps one colour whether armed or not. Hostile traps change colour on
      // arming, and all traps turn more opaque when armed (.9 against .55).
      Color color = friendly ? Art.Hex("68d4ed") : (armed ? Art.Hex("ff7356") : Art.Hex("ffd17d"));
      color.a = armed ? .9f : .55f;
      return Art.UnlitMat("circle", color, true);
    }
    void TickDepthsTraps(float now) {
      if (depthsTrapMarkers.Count == 0) return;
      foreach (var pair in depthsTrapMarkers) {
        var marker = pair.Value;
        // Destroyed or expired markers are only collected here. They are removed after the loop,
        // because the dictionary cannot change while it is being enumerated.
        if (!marker.point || now >= marker.expiresAt) expiredDepthsTraps.Add(pair.Key);
        else if (!marker.armed && now >= marker.armedAt) {
          marker.armed = true;
          marker.renderer.sharedMaterial = DepthsTrapMaterial(true, marker.friendly);
        }
      }
      foreach (var id in expiredDepthsTraps) RemoveDepthsTrap(id);
      expiredDepthsTraps.Clear();
    }
    void RemoveDepthsTrap(string id) {
      if (!depthsTrapMarkers.TryGetValue(id, out var marker)) return;
      // The GameObject is destroyed only if it still exists; the entry is removed either way.
      if (marker.point) Destroy(marker.point);
      depthsTrapMarkers.Remove(id);
    }
    internal static bool DepthsPvpSkillsReady => DepthsPvpRegionReady && I.depthsPvpSkills;
    internal static bool TryAimDepthsPvp(Player p, Vector3 cursor, int slot, bool ex, int variant,
        out DepthsPvpAttack attack, float charge = -1) {
      attack = default;
      if (!TryGetDepthsPvpHealth(p, out int hp, out _) || hp <= 0 || p.dead ||
          !EligibleDepthsPvpPosition(p.Pos)) return false;
      // An action with a null Id means this class, slot, ex flag and variant have no PvP action.
      var action = DepthsPvpActionFor(p.cls, slot, ex, variant, charge);
      // Movement skills are refused while the player is rooted.
      if (action.Id == null || (p.DepthsPvpRooted && DepthsPvpMovementSkill(action.Id))) return false;
      bool touch = GameInput.Touch; Vector3 direction = Vector3.zero;
      if (touch) {
        Vector2 move = TouchControls.Move;
        Vector2 drag = TouchControls.DepthsPvpDrag(slot, charge >= 0);
        // The 324 threshold is 18 squared, so a drag counts only when it is longer than 18.
        if (drag.sqrMagnitude > 324) {
          // A spent drag may rotate the horizontal screen line to face the
          // foe, but it must not invert the meaning of either stick axis.
          Vector2 orientAxis = new Vector2(drag.x, -drag.y).normalized; move = orientAxis;
        }
        // A stick shorter than .2 (.04 squared) aborts the aim.
        if (move.sqrMagnitude < .04f) return false;
        var cam = PixelCamera.I;
        // The stick maps onto the camera's horizontal axes, or onto world x/z when there is no
        // camera.
        direction = cam ? cam.Right * move.x + cam.Forward * move.y : new Vector3(move.x, 0, move.y);
        direction.y = 0; direction.Normalize();
      }
      if (action.AtImpact) {
        Vector3 dragged = cursor - p.Pos; dragged.y = 0;
        if (touch) {
          Vector2 drag = TouchControls.DepthsPvpDrag(slot, false);
          // A drag of length 60 gives Clamp01(0.5), so 3 + 9 × 0.5 = 7.5. Without a long drag the
          // throw distance is 6.
          float throwDistance = drag.sqrMagnitude > 324 ? Mathf.Lerp(3f, 12f, Mathf.Clamp01(drag.magnitude / 120f)) : 6f;
          dragged = direction * throwDistance;
        }
        // heavens-lance rejects an out-of-reach point; every other impact action is clamped to
        // Reach instead.
        if (action.Id == "heavens-lance" && dragged.sqrMagnitude > action.Reach * action.Reach) return false;
        Vector3 impact = p.Pos + Vector3.ClampMagnitude(dragged, action.Reach);
        if (!EligibleDepthsPvpPosition(impact) ||
            !TouchControls.ClearShot(p.Pos, impact, DepthsPvpTargetRadius)) return false;
        // Unless armed, the player may cast an impact only where it would catch some foe that
        // CanTargetDepthsPvp accepts, which then means an exposed foe.
        if (!DepthsPkArmed && !HasDepthsRetaliationForImpact(action, p.Pos, impact)) return false;
        attack = new DepthsPvpAttack(null, action, impact, p.Pos);
        return true;
      }
      // The lowest score wins. On touch the score is the squared distance plus a misalignment
      // penalty scaled by reach². With reach 10, a foe 6 away at alignment .9 scores 36 + .1 × 100
      // = 46.
      float reach = action.Reach, best = float.PositiveInfinity;
      string target = null;
      Vector3 aim = cursor;
      foreach (var pair in Remotes) {
        var remote = pair.Value;
        // The primary attack (slot 0) may target foes that are not skills-capable; every other
        // slot may not.
        if (!CanTargetDepthsPvp(pair.Key, remote) || (slot != 0 && !remote.DepthsPvpSkillsCapable)) continue;
        Vector3 delta = remote.Pos - p.Pos; delta.y = 0;
        float distance = delta.sqrMagnitude;
        // Foes closer than .05 or beyond reach are skipped.
        if (distance < .0025f || distance > reach * reach) continue;
        float score;
        Vector3 against;
        if (touch) {
          float alignment = distance > .01f ? Vector3.Dot(direction, delta / Mathf.Sqrt(distance)) : 1;
          // Without KeepsAim, a foe more than about 35° off the stick direction (alignment below
          // .82) is ignored.
          if (!action.KeepsAim && alignment < .82f) continue;
          score = distance + (1 - alignment) * reach * reach; against = action.KeepsAim ? p.Pos + direction * 4 : remote.Pos;
        } else {
          Vector3 cursorDelta = remote.Pos - cursor; cursorDelta.y = 0;
          score = cursorDelta.sqrMagnitude;
          // With a mouse, a foe must be within 1.75 of the cursor unless the action keeps its aim.
          if (!action.KeepsAim && score > 1.75f * 1.75f) continue;
          against = action.KeepsAim ? cursor : remote.Pos;
        }
        // The score check comes first, so the containment and line-of-sight tests run only for a
        // foe that would win.
        if (score >= best || !action.Contains(p.Pos, against, remote.Pos) ||
            !TouchControls.ClearShot(p.Pos, remote.Pos, DepthsPvpTargetRadius)) continue;
        best = score; target = pair.Key; aim = against;
      }
      if (target == null) return false;
      attack = new DepthsPvpAttack(target, action, aim, p.Pos);
      return true;
    }
    // Re-check the local cone and shot line as the wind-up finishes.
    internal static bool TryGetDepthsPvpTarget(Player p, DepthsPvpAttack attack, out Vector3 position) {
      position = default;
      // The attack must still be current and must name a target.
      if (attack.Target == null || !attack.Current) return false;
      int hp;
      if (!TryGetDepthsPvpHealth(p, out hp, out _) || hp <= 0 || p.dead ||
          !EligibleDepthsPvpPosition(p.Pos) || !Remotes.TryGetValue(attack.Target, out RemotePlayer remote) ||
          !CanTargetDepthsPvp(attack.Target, remote)) return false;
      // The primary attack follows the player: the aim keeps its offset from the cast origin but
      // moves to the current position. With origin (0,0,0), aim (0,0,4) and the player now at
      // (1,0,0), the impact becomes (1,0,4).
      bool point = attack.Action.Id == "primary";
      Vector3 origin = point ? p.Pos : attack.Origin;
      Vector3 impact = point ? origin + attack.Aim - attack.Origin : attack.Aim;
      // Skills stay anchored at the cast origin. They also need skills still enabled, a clear line
      // from the current position, and a target that is still skills-capable.
      if ((!point && (!I.depthsPvpSkills || !remote.DepthsPvpSkillsCapable)) ||
          (p.DepthsPvpRooted && DepthsPvpMovementSkill(attack.Action.Id)) ||
          !attack.Action.Contains(origin, impact, remote.Pos) ||
          !TouchControls.ClearShot(origin, remote.Pos, DepthsPvpTargetRadius) ||
          (!point && !TouchControls.ClearShot(p.Pos, remote.Pos, DepthsPvpTargetRadius))) return false;
      position = remote.Pos;
      return true;
    }
    internal static void RequestDepthsPvpHit(Player p, DepthsPvpAttack attack) {
      // Only the action id and target id are sent; the server decides the damage.
      if (TryGetDepthsPvpTarget(p, attack, out _))
        I.Send(JsonUtility.ToJson(new DepthsPvpHit { a = attack.Action.Id, to = attack.Target }));
    }
    internal static void RequestDepthsPvpImpact(Player player, DepthsPvpAttack attack, Vector3 center) {
      if (!attack.Action.AtImpact || !attack.Current || !DepthsPvpSkillsReady ||
          !TryGetDepthsPvpHealth(player, out int hp, out _) || hp <= 0 || player.dead ||
          !EligibleDepthsPvpPosition(player.Pos) || !EligibleDepthsPvpPosition(center)) return;
      bool movement = attack.Action.Id == "leap-slam";
      float originWindow = movement ? 10.25f : 11f;
      // The player must still be within 11 of the cast origin, or 10.25 for leap-slam. Leap-slam
      // also needs the landing within 2.25 of the aimed point and no root.
      if (HorizontalDistanceSquared(player.Pos, attack.Origin) > originWindow * originWindow ||
          (movement && (player.DepthsPvpRooted ||
          HorizontalDistanceSquared(attack.Aim, center) > 2.25f * 2.25f)))
        return;
      string target = null; float best = float.PositiveInfinity;
      foreach (var pair in Remotes) {
        var remote = pair.Value;
        // Leap-slam checks only its landing area. Other impacts also need the foe inside the
        // action shape from the origin and in clear line from the player.
        if (!CanTargetDepthsPvp(pair.Key, remote) || !remote.DepthsPvpSkillsCapable ||
            !attack.Action.InsideImpact(center, remote.Pos) ||
            (!movement && !attack.Action.Contains(attack.Origin, attack.Aim, remote.Pos)) ||
            !TouchControls.ClearShot(center, remote.Pos, DepthsPvpTargetRadius) ||
            (!movement && !TouchControls.ClearShot(player.Pos, remote.Pos, DepthsPvpTargetRadius))) continue;
        // The foe nearest the impact centre on the horizontal plane is chosen.
        float score = HorizontalDistanceSquared(center, remote.Pos);
        if (score >= best) continue;
        best = score; target = pair.Key;
      }
      if (target == null) return;
      // For leap-slam, the player's state is sent before the hit message.
      if (movement) I.SendState(player, true);
      I.Send(JsonUtility.ToJson(new DepthsPvpHit { a = attack.Action.Id, to = target }));
    }
    static bool HasDepthsRetaliationForImpact(DepthsPvpAction action, Vector3 origin, Vector3 center) {
      foreach (var pair in Remotes) {
        var remote = pair.Value;
        if (!CanTargetDepthsPvp(pair.Key, remote) || !remote.DepthsPvpSkillsCapable) continue;
        // Leap-slam tests the landing area around the centre; other actions test their shape from
        // the origin toward the centre.
        if (action.Id == "leap-slam" ? action.InsideImpact(center, remote.Pos)
            : action.Contains(origin, center, remote.Pos)) return true;
      }
      return false;
    }
    static float HorizontalDistanceSquared(Vector3 a, Vector3 b) {
      Vector3 delta = a - b;
      // Height is ignored: only x and z count.
      return delta.x * delta.x + delta.z * delta.z;
    }
    /// <summary>
    /// Targeting needs the local player armed or the foe exposed. The foe must also not be a guest
    /// or silent, must have an 8-character id other than MyId, must stand at an eligible spot, and
    /// must not be in the party.
    /// </summary>
    static bool CanTargetDepthsPvp(string key, RemotePlayer remote) => remote &&
      remote.DepthsPvpTargetable && (DepthsPkArmed || remote.DepthsPvpExposed) && !remote.guest && !remote.Silent &&
      IsLowerHex(key, 8) && key != MyId && EligibleDepthsPvpPosition(remote.Pos) &&
      !IsLocalPvpPartyMember(remote.accountName);
    /// <summary>
    /// Unlike targeting, a rival shows when the remote itself is armed or exposed, whatever the
    /// local armed state.
    /// </summary>
    internal static bool ShowDepthsPkRival(Player player, RemotePlayer remote) =>
      remote.DepthsPvpTargetable && (remote.DepthsPvpExposed || remote.DepthsPkArmed) &&
      TryGetDepthsPvpHealth(player, out int hp, out _) && hp > 0 &&
      EligibleDepthsPvpPosition(player.Pos) && !IsLocalPvpPartyMember(remote.accountName);
    static bool DepthsPvpInReach(Player player, RemotePlayer remote) {
      Vector3 delta = remote.Pos - player.Pos; delta.y = 0;
      // Only primary-attack reach is used here, whatever skills the class has.
      float reach = DepthsPvpPrimaryReach(player.cls);
      return delta.sqrMagnitude <= reach * reach &&
        TouchControls.ClearShot(player.Pos, remote.Pos, DepthsPvpTargetRadius);
    }
    internal static bool DepthsPkHasRetaliationTarget(Player player) {
      foreach (var pair in Remotes)
        if (pair.Value && pair.Value.DepthsPvpExposed &&
            CanTargetDepthsPvp(pair.Key, pair.Value) && DepthsPvpInReach(player, pair.Value))
          return true;
      return false;
    }
    /// <summary>
    /// Classes not listed get reach 0, so their primary cone finds no foe.
    /// </summary>
    static float DepthsPvpPrimaryReach(PlayerClass cls) => cls switch {
      PlayerClass.Ranger => 12, PlayerClass.Taoist => 10,
      PlayerClass.Warrior or PlayerClass.Duelist => 3.6f, PlayerClass.Soulreaper => 4.2f,
      PlayerClass.Awakened => 4, _ => 0
    };
    static DepthsPvpAction DepthsPvpActionFor(PlayerClass cls, int slot, bool ex, int variant, float charge) {
      // ex is accepted only for the Taoist's slot 1. default has a null Id, which callers treat as
      // no action.
      if (ex && !(cls == PlayerClass.Taoist && slot == 1)) return default;
      // Slot 0 is always the primary cone; every other slot also needs depthsPvpSkills.
      if (slot == 0) return DepthsPvpAction.Cone("primary", DepthsPvpPrimaryReach(cls), .68f);
      if (!I.depthsPvpSkills) return default;
      return (cls, slot) switch {
        (PlayerClass.Ranger, 1) when charge >= 0 => DepthsPvpAction.Lane("power-shot", 12 + 6 * charge, .7f + .2f * charge),
        (PlayerClass.Ranger, 3) => DepthsPvpAction.Cone("volley", 11.5f, .87f),
        (PlayerClass.Warrior, 1) => DepthsPvpAction.Lane("shield-toss", 12, 1.15f),
        (PlayerClass.Warrior, 3) => DepthsPvpAction.Circle("whirlwind", 3.4f),
        (PlayerClass.Warrior, 4) => DepthsPvpAction.Impact("leap-slam", 8, 3.2f),
        (PlayerClass.Duelist, 1) => DepthsPvpAction.Lane("shadow-lunge", 6, DepthsPvpTrapRadius),
        (PlayerClass.Duelist, 4) => DepthsPvpAction.Circle("blade-flurry", 6),
        (PlayerClass.Taoist, 1) => variant switch {
          1 => DepthsPvpAction.Ground("invoked-spell", 10, 2.5f),
          3 => DepthsPvpAction.Wall("invoked-spell", 7),
          4 => DepthsPvpAction.Impact("thunder-seal", 14, 3.2f),
          5 => DepthsPvpAction.Lane("invoked-spell", 14, 1.6f),
          7 => DepthsPvpAction.Impact("heavens-lance", 16, 2.25f),
          9 => DepthsPvpAction.Impact("falling-star", 11, 2.2f),
          10 => DepthsPvpAction.Cone("invoked-spell", 9, .866f),
          _ => default
        },
        (PlayerClass.Soulreaper, 1) => DepthsPvpAction.Lane("soul-chain", 8, 1.2f),
        (PlayerClass.Awakened, 1) when charge >= 0 && (variant & 3) == 0 =>
          charge >= .99f ? DepthsPvpAction.Lane("spirit-wave", 14, 1.55f)
          : charge >= .33f ? DepthsPvpAction.Lane("spirit-wave", 11.5f, 1.15f)
          : DepthsPvpAction.Lane("spirit-wave", 9, .8f),
        (PlayerClass.Awakened, 3) when (variant & 1) == 0 => DepthsPvpAction.Cone("spirit-guardian", 5.5f, .82f),
        (PlayerClass.Awakened, 4) when (variant & 1) == 0 => DepthsPvpAction.Lane("crystal-clap", 9, 1.25f),
        _ => default
      };
    }
    /// <summary>
    /// These skills are refused while rooted, both at aim time and when the target is re-checked.
    /// </summary>
    static bool DepthsPvpMovementSkill(string id) => id == "shadow-lunge" ||
      id == "blade-flurry" || id == "leap-slam";
    /// <summary>
    /// A spot is eligible when it is on the depths floor and outside the sanctuary.
    /// </summary>
    static bool EligibleDepthsPvpPosition(Vector3 pos) =>
      WorldGen.DepthsFloor(pos) && !WorldGen.DepthsPvpSanctuary(pos);
    static bool IsLocalPvpPartyMember(string account) {
      var party = CoreSocial.State?.members;
      // With no party, no member list or an empty account name, nobody counts as a member. Names
      // are compared without regard to case.
      if (!CoreSocial.HasParty || party == null || string.IsNullOrEmpty(account)) return false;
      foreach (var member in party)
        if (member != null && string.Equals(account, member.account,
            System.StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }
    /// <summary>
    /// Ely messages need room protocol 6 or higher and the Elysium map.
    /// </summary>
    public static bool ElyShared => I && Connected && RoomPv >= 6 && World.Map == MapId.Elysium;
    public static bool ElyRestoring { get; private set; }
    public static string ElySenderId { get; private set; }
    public static float ElyMachineCool { get; private set; }
    public static int ElyPropStatus { get; private set; }
    public static float ElyPropSlow { get; private set; }
    public static float ElyPropSlowSecs { get; private set; }
    public static float ElyVigil { get; private set; }
    public static ElyBossWire ElyBossRemote { get; private set; }
    public static float ElyBossRemoteAt { get; private set; }
    bool ElyToken() {
      float now = Time.unscaledTime;
      // The bucket refills at 6 tokens per second, up to 12, and each send costs one. With 0.5
      // tokens left, 0.2 s later there are 1.7, so a send passes and leaves 0.7.
      elyTokens = Mathf.Min(12f, elyTokens + Mathf.Max(0, now - elyTokenAt) * 6f);
      elyTokenAt = now;
      if (elyTokens < 1f) return false;
      elyTokens--;
      return true;
    }
    static bool ElyCanSend => ElyShared && Player.I && !Player.I.ghost;
    public static void SendElyMachine(int i, int v, float d) => SendElyMachine(i, v, d, 0f);
    public static void SendElyMachine(int i, int v, float d, float c) {
      // Only indices 16..63 are accepted, and 24 is excluded. d and c are clamped to 0..1800.
      if (!ElyCanSend || i < 16 || i > 63 || i == 24 || !float.IsFinite(d) || !float.IsFinite(c)) return;
      // The entry is queued by index rather than sent here, and it replaces any earlier entry for
      // that index.
      I.elyMachines[i] = new ElyPendingMachine {
        on = true, v = Mathf.Clamp(v, 0, 255), d = Mathf.Clamp(d, 0f, 1800f), c = Mathf.Clamp(c, 0f, 1800f), at = Time.unscaledTime
      };
    }
    public static void SendElyProp(int owner, int i, Vector3 p, float a, int l, int r, int tm) =>
      SendElyProp(owner, i, p, a, l, r, tm, 0, 0, 0);
    // status 1..15, 0=none; slow 0..0.6 and slowSecs 0..4.
    public static void SendElyProp(int owner, int i, Vector3 p, float a, int l, int r, int tm,
      int status, float slow, float slowSecs) {
      if (!ElyCanSend || owner <= 0 || i < 0 || i > 15 || tm <= 0 ||
        !float.IsFinite(p.x) || !float.IsFinite(p.z) || !float.IsFinite(a)) return;
      // Props are accepted only for a live, non-puppet, non-illusion Ely enemy whose ownerId is
      // MyId.
      if (!Enemy.ByNet.TryGetValue(owner, out Enemy e) || !e || e.puppet || e.illusion ||
        !e.IsEly || e.ownerId != MyId) return;
      // The entry goes into the first free slot (owner 0). When every slot is taken, the prop is
      // dropped.
      for (int n = 0; n < I.elyProps.Length; n++) if (I.elyProps[n].owner == 0) {
        I.elyProps[n] = new ElyPendingProp {
          owner = owner, type = i, at = p, angle = a, length = Mathf.Clamp(l, 0, 20),
          radius = Mathf.Clamp(r, 0, 14), until = Time.unscaledTime + Mathf.Clamp(tm, 0, 15),
          status = status is >= 1 and <= 15 ? status : 0,
          slow = float.IsFinite(slow) ? Mathf.Clamp(slow, 0f, .6f) : 0f,
          slowSecs = float.IsFinite(slowSecs) ? Mathf.Clamp(slowSecs, 0f, 4f) : 0f
        };
        break;
      }
    }
    public static void SendElyHeroBreak(int owner, int type, Vector3 p, float a, int l) {
      // Only types 4 and 6 are accepted, and the owner need not be local here.
      if (!ElyCanSend || owner <= 0 || type is not 4 and not 6 ||
        !float.IsFinite(p.x) || !float.IsFinite(p.z) || !float.IsFinite(a)) return;
      if (!Enemy.ByNet.TryGetValue(owner, out Enemy e) || !e || e.illusion || !e.IsEly) return;
      var player = Player.I;
      if (!player || player.ghost) return;
      float dx = player.Pos.x - p.x, dz = player.Pos.z - p.z;
      // The break point must be within 30 of the player (900 = 30²). It is sent at once, with r
      // fixed at 1 and tm fixed at 15.
      if (dx * dx + dz * dz > 900f || !I.ElyToken()) return;
      I.Send(JsonUtility.ToJson(new SElyProp {
        o = owner, i = type, x = R2(p.x), z = R2(p.z), a = Mathf.Round(a),
        l = Mathf.Clamp(l, 0, 20), r = 1f, tm = 15
      }));
    }
    public static void SendElyHero(int r, int s, int o, int u) {
      if (!ElyCanSend) return;
      var m = I.elyHero;
      m.r = Mathf.Clamp(r, 0, 175); m.s = Mathf.Clamp(s, 0, 3);
      // o is kept only when s is nonzero, and cu only when s is 3.
      m.o = m.s == 0 ? 0 : Mathf.Max(0, o); m.cu = m.s == 3 ? Mathf.Clamp(u, 0, 20) : 0;
      I.elyHeroPending = true;
      // Without a token the message stays pending in elyHero for a later FlushElyHero, and newer
      // calls overwrite it.
      if (I.ElyToken()) I.FlushElyHero();
    }
    void FlushElyHero() { elyHeroPending = false; Send(JsonUtility.ToJson(elyHero)); }
    public static void SendElyTend(int i) {
      // Indices 0..15 and 24 are accepted, so elyTendAt needs at least 25 entries.
      if (!ElyCanSend || (i < 0 || i > 15) && i != 24) return;
      float now = Time.unscaledTime, min = i == 24 ? .45f : 3.9f;
      // Each index has its own cooldown: 3.9 s, or .45 s for index 24.
      if (I.elyTendAt[i] > 0 && now - I.elyTendAt[i] < min) return;
      if (!I.ElyToken()) return;
      // The time is recorded only after a token is taken, so a throttled call can be retried at
      // once.
      I.elyTendAt[i] = now;
      I.Send(JsonUtility.ToJson(new SElyTend { i = i, d = ElyUntilMorning() }));
    }
    static float ElyUntilMorning() {
      // For example, T = 1000 gives 740, and T = 1750 gives -10, which wraps to 1790.
      float until = 1740 - ElyClock.T;
      if (until < 1) until += 1800;
      return Mathf.Clamp(until, 1f, 1800f);
    }
    public static void SendElyPulse(int i, Vector3 p) {
      if (!ElyCanSend || i < 0 || i > 15 || !float.IsFinite(p.x) || !float.IsFinite(p.z)) return;
      float now = Time.unscaledTime;
      // Pulses share a single .45 s gap across all indices and also need a token.
      if (now - I.elyPulseAt < .45f || !I.ElyToken()) return;
      I.elyPulseAt = now;
      I.Send(JsonUtility.ToJson(new SElyPulse { i = i, x = R2(p.x), z = R2(p.z) }));
    }
  }
}
