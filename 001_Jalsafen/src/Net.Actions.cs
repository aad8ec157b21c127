using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
public partial class Net : MonoBehaviour
{
    /// <summary>
    /// Creates one inactive Player-team Unit on first use and reuses it, moving it to the given
    /// point on every call. Its invuln of float.MaxValue and hp of 1e9 keep it from dying.
    /// </summary>
    static Unit Hand(Vector3 at)
    {
        if (!hand)
        {
            var go = new GameObject("AllyHand");
            go.SetActive(false);
            if (I)
            {
                go.transform.SetParent(I.transform, false);
            }

            hand = go.AddComponent<Unit>();
            hand.team = Team.Player;
            hand.displayName = "Ally";
            hand.invuln = float.MaxValue;
            hand.maxHp = hand.hp = 1e9f;
        }

        hand.transform.position = at;
        return hand;
    }

    /// <summary>
    /// Records when an enemy id was adopted. Old entries are pruned only once the map holds more
    /// than 256, and only those older than 12 s go. For example, with now = 100, an entry stamped
    /// 87 is removed (13 &gt; 12) and one stamped 89 stays. If none are stale, the map keeps
    /// growing past 256.
    /// </summary>
    void NoteAdopted(int eid, float now)
    {
        if (adoptedAt.Count > 256)
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            var stale = new List<int>();
            foreach (var p in adoptedAt)
            {
                if (now - p.Value > 12f)
                {
                    stale.Add(p.Key);
                }
            }

            foreach (var k in stale)
            {
                adoptedAt.Remove(k);
            }
        }

        adoptedAt[eid] = now;
    }

    /// <summary>
    /// Sends the current packed state of a locally simulated enemy named in a kill packet. A parse
    /// failure, eid 0, an unknown or destroyed enemy, a puppet, or a failed DepthsBindingCurrent25
    /// check sends nothing.
    /// </summary>
    void ReportBeforeKill(string killJson)
    {
        SKill sk = null;
        try
        {
            sk = JsonUtility.FromJson<SKill>(killJson);
        }
        catch
        {
        }

        if (sk == null || sk.eid == 0 || !Enemy.ByNet.TryGetValue(sk.eid, out var e) || !e || e.puppet)
        {
            return;
        }

        if (!DepthsBindingCurrent25(sk.dg, sk.eid))
        {
            return;
        }

        var a = new List<float>(12);
        PackEnemy(a, e, e.NetCodeOf(), Time.unscaledTime);
        Send(JsonUtility.ToJson(EnemyPacket(a.ToArray(), Time.unscaledTime)));
    }

    public static void EnemyKilled(int eid, bool takenBack = false)
    {
        activityBorn.Remove(eid);
        if (!I)
        {
            return;
        }

        I.MarkDead(eid, 5f);
        // sd is 1 only for an enemy still present, inside a dungeon, that has DepthsSelfDestruct25
        // set.
        bool sd = Enemy.ByNet.TryGetValue(eid, out var ek) && ek && WorldGen.InDungeon(ek.Pos) && ek.DepthsSelfDestruct25;
        var w = JsonUtility.ToJson(new SKill { eid = eid, tb = takenBack ? 1 : 0, sd = sd ? 1 : 0, dg = DepthsBinding25(eid) });
        if (Holding)
        {
            // The hold queue is capped at 96 entries. A kill past the cap is lost, and with
            // neither Holding nor Connected nothing is sent.
            if (I.heldHits.Count < 96)
            {
                I.heldHits.Add(w);
            }
        }
        else if (Connected)
        {
            // A guest whose last state send predates taking ownership sends the enemy's packed
            // state first, so that packet is queued ahead of the kill packet.
            if (!IsHost && Enemy.ByNet.TryGetValue(eid, out var dead) && dead && dead.netSentAt < dead.ownSince)
            {
                var b = new List<float>(12);
                PackEnemy(b, dead, dead.NetCodeOf(), Time.unscaledTime);
                I.Send(JsonUtility.ToJson(EnemyPacket(b.ToArray(), Time.unscaledTime)));
            }

            I.Send(w);
        }
    }

    // --- mirrored telegraphs: everyone sees the crowd's danger -------------

    public static void MirrorTelegraph(int shape, Vector3 pos, Vector3 dir, float r, float len, float width,
        float ang, float time, float dmg, Color c, Enemy caster = null, Hit? lodeHit = null, bool instant = false)
    {
        // Nothing is sent when no live remote player is within 60 units of the telegraph.
        if (!I || !Connected || !AnyoneNear(pos))
        {
            return;
        }

        if (LodeShared && caster && caster.IsLode && lodeHit == null)
        {
            // A Lode telegraph without a captured hit is not mirrored.
            return;
        }

        // The guard above means lodeHit has a value here whenever a Lode caster is involved, so
        // .Value cannot throw.
        var lodeWire = LodeShared && caster && caster.IsLode ? CaptureLodeAttack(caster, lodeHit.Value) : null;
        if (lodeWire != null)
        {
            I.PrimeLodeAttackCaster(caster);
        }

        if (lodeWire != null)
        {
            lodeWire.it = instant ? 1 : 0;
        }

        // The packet subtype is chosen in order: a Lode capture, then an Ely caster's packet, then
        // a plain STg. The shared fields below are filled the same way for each.
        STg w = lodeWire != null
            ? new SLodeTg { lh = lodeWire }
            : ElyShared && caster && caster.IsEly
                ? ElyTelegraphPacket(caster)
                : new STg();
        // Only x and z go out, so height is dropped. The colour's alpha is dropped too.
        w.sh = shape;
        w.x = pos.x;
        w.z = pos.z;
        w.dx = dir.x;
        w.dz = dir.z;
        w.r = r;
        w.l = len;
        w.w = width;
        w.ang = ang;
        w.tm = time;
        // For Lode attacks, the damage comes from the captured hit, not from the dmg argument.
        w.d = lodeWire != null ? lodeWire.d : dmg;
        w.crr = c.r;
        w.cg = c.g;
        w.cb = c.b;
        I.Send(JsonUtility.ToJson(w));
    }

    public static void MirrorProjectile(Vector3 pos, Vector3 dir, float speed, float range, float dmg, Color c,
        Enemy caster = null, Hit? lodeHit = null, float homing = 0f, string hero = null)
    {
        if (!I || !Connected || !AnyoneNear(pos))
        {
            return;
        }

        // Without a supplied hit, a Lode caster's default attack hit is captured instead.
        var lodeWire = LodeShared && caster && caster.IsLode
            ? CaptureLodeAttack(caster, lodeHit ?? caster.LodeAttackHit(1f, 2f, 0f, 0f, 0f, false, null))
            : null;
        if (lodeWire != null)
        {
            I.PrimeLodeAttackCaster(caster);
        }

        if (lodeWire != null)
        {
            lodeWire.q = NewLodeAttackId();
            lodeWire.hu = hero ?? "";
            // Homing is kept only for a named hero and a finite value, clamped to 0..360. For
            // example, homing 500 with hero "A" gives 360. A null hero, or NaN, gives 0.
            lodeWire.hm = lodeWire.hu.Length > 0 && float.IsFinite(homing)
                ? Mathf.Clamp(homing, 0f, 360f)
                : 0f;
        }

        SEp w = lodeWire != null
            ? new SLodeEp { lh = lodeWire }
            : ElyShared && caster && caster.IsEly
                ? ElyProjectilePacket(caster)
                : new SEp();
        w.x = pos.x;
        w.z = pos.z;
        w.dx = dir.x;
        w.dz = dir.z;
        w.sp = speed;
        w.rg = range;
        w.d = lodeWire != null ? lodeWire.d : dmg;
        w.crr = c.r;
        w.cg = c.g;
        w.cb = c.b;
        I.Send(JsonUtility.ToJson(w));
    }

    /// <summary>
    /// Compares squared distance against 60², which avoids a square root. Unlike
    /// SenderMonsterDamage, height difference counts here.
    /// </summary>
    static bool AnyoneNear(Vector3 at)
    {
        foreach (var r in Remotes.Values)
        {
            if (r && !r.dead && (r.Pos - at).sqrMagnitude < 60f * 60f)
            {
                return true;
            }
        }

        return false;
    }

    // Highest damage among the sender's live puppet monsters near the packet's
    // origin, or -1 if there is none.
    static float SenderMonsterDamage(string owner, Vector3 at)
    {
        // A packet without a sender id can never pass the check.
        if (string.IsNullOrEmpty(owner))
        {
            return -1f;
        }

        float best = -1f;
        foreach (var m in Enemy.Active)
        {
            if (!m || !m.puppet || m.dead || m.ownerId != owner)
            {
                continue;
            }

            var d = m.Pos - at;
            // Height is ignored, so only ground distance counts toward the 60-unit radius.
            d.y = 0f;
            if (d.sqrMagnitude < 60f * 60f && m.dmg > best)
            {
                best = m.dmg;
            }
        }

        return best;
    }

    static void RemoteTelegraph(Msg m)
    {
        // A Lode packet is fully handled or dropped here: it never falls through to the plain
        // path, even when LodeShared is off.
        var lodeWire = LodeAttackOf(m);
        if (lodeWire != null)
        {
            if (LodeShared)
            {
                RemoteLodeTelegraph(m, lodeWire);
            }

            return;
        }

        var pos = new Vector3(m.x, 0, m.z);
        var dir = new Vector3(m.dx, 0, m.dz);
        var c = new Color(m.crr, m.cg, m.cb);
        // The sender needs a live monster nearby; its damage caps the claim.
        float owner = SenderMonsterDamage(m.id, pos);
        // If the sender has no live puppet monster near the origin, the telegraph is not shown at
        // all.
        if (owner < 0f)
        {
            return;
        }

        // The claimed damage is capped from the sender's strongest nearby monster. For example,
        // owner 20 gives a cap of 20 × 2.5 + 5 = 55, so a claim of 80 lands as 55 and a claim of
        // 30 stays 30.
        float dmg = Mathf.Min(m.d, owner * 2.5f + 5f);
        int es = ElyStatusOf(m, out float esl, out float esd);
        // The callback is handed to Telegraph and re-checks the local player at the moment it
        // runs. A dead or missing player takes no hit.
        Action gut = () =>
        {
            var p = Player.I;
            if (!p || p.dead)
            {
                return;
            }

            var to = p.Pos - pos;
            to.y = 0f;
            bool hit = false;
            if (m.sh == 0)
            {
                // Circle: a hit when the flat distance is within the radius plus half the player's
                // radius.
                hit = to.magnitude <= m.r + p.radius * 0.5f;
            }
            else if (m.sh == 1)
            {
                // A near-zero direction falls back to world forward, which keeps the normalize
                // from producing a zero axis.
                var f = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
                float along = Vector3.Dot(to, f);
                float across = Vector3.Dot(to, Vector3.Cross(Vector3.up, f));
                // Rectangle: the length test pads both ends by a full player radius, but the width
                // test pads by only half a radius.
                hit = along >= -p.radius && along <= m.l + p.radius
                      && Mathf.Abs(across) <= m.w * 0.5f + p.radius * 0.5f;
            }
            else
            {
                var f = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
                // Any other shape is a cone. It allows 5° of slack past half its angle, so a 90°
                // cone accepts targets up to 50° off-axis.
                hit = to.magnitude <= m.r + p.radius * 0.5f
                      && Vector3.Angle(f, to) <= m.ang * 0.5f + 5f;
            }

            if (!hit)
            {
                return;
            }

            var h = new Hit { amount = dmg, dir = to, knock = 4f };
            if (es > 0)
            {
                ElyStatusHit(ref h, es, esl, esd);
            }

            // Status follow-up runs only when Damage reports that the hit was applied.
            if (p.Damage(h) && es > 0)
            {
                ElyStatusLanded(p, es, esd);
            }
        };
        if (m.sh == 0)
        {
            Telegraph.Circle(pos, m.r, m.tm, c, gut);
        }
        else if (m.sh == 1)
        {
            Telegraph.Rect(pos, dir, m.l, m.w, m.tm, c, gut);
        }
        else
        {
            Telegraph.Cone(pos, dir, m.r, m.ang, m.tm, c, gut);
        }
    }

    static void RemoteProjectile(Msg m)
    {
        var lodeWire = LodeAttackOf(m);
        if (lodeWire != null)
        {
            if (LodeShared)
            {
                RemoteLodeProjectile(m, lodeWire);
            }

            return;
        }

        // The origin is checked the same way as telegraphs, but the cap is owner × 2 + 5. For
        // example, owner 20 caps a claim at 45.
        float owner = SenderMonsterDamage(m.id, new Vector3(m.x, 0, m.z));
        if (owner < 0f)
        {
            return;
        }

        m.d = Mathf.Min(m.d, owner * 2f + 5f);
        var c = new Color(m.crr, m.cg, m.cb);
        // The orb mesh is built once and then cached in epMesh for every later mirrored
        // projectile.
        if (!epMesh)
        {
            var b = new MeshBuilder();
            b.Blob(Vector3.zero, new Vector3(0.22f, 0.22f, 0.22f), 33, 0.05f, false);
            epMesh = b.Build("ep");
        }

        // A plain white emissive material is used when FxArt.OrbShell returns null.
        var go = Art.MeshObject("ep", epMesh, FxArt.OrbShell(c) ?? Art.Mat("white", c, c * 2.5f, 0.05f), null);
        // Enemy team: only the local player can feel this one.
        var p = Projectile.Spawn(go, new Vector3(m.x, 0, m.z), new Vector3(m.dx, 0, m.dz), m.sp, m.rg,
            Team.Enemy, null, null);
        p.color = c;
        p.mirrored = true;
        // Damage is copied into a local before the closure captures it.
        float d = m.d;
        int es = ElyStatusOf(m, out float esl, out float esd);
        p.onHit = (u, pr) =>
        {
            // Only a Player can be hurt. Other units the projectile touches take nothing from this
            // handler.
            var rp = u as Player;
            if (!rp)
            {
                return;
            }

            var h = new Hit { amount = d, dir = pr.vel };
            if (es > 0)
            {
                ElyStatusHit(ref h, es, esl, esd);
            }

            if (rp.Damage(h) && es > 0)
            {
                ElyStatusLanded(rp, es, esd);
            }
        };
    }

    /// <summary>
    /// Falls back from the character name, to the account name when signed in, to "Guest".
    /// </summary>
    static string HeroName()
    {
        if (!string.IsNullOrEmpty(Online.CharName))
        {
            return Online.CharName;
        }

        return Online.SignedIn && !string.IsNullOrEmpty(Online.UserName) ? Online.UserName : "Guest";
    }

    // --- lifecycle ---------------------------------------------------------

    void Connect(MapId map, bool lodestarDepths)
    {
        // Without Integrity.Genuine, no connection is attempted and no state is reset.
        if (!Integrity.Genuine)
        {
            return;
        }

        string ws = Online.BaseUrl.StartsWith("https://")
            ? "wss://" + Online.BaseUrl.Substring(8)
            : Online.BaseUrl.StartsWith("http://")
                ? "ws://" + Online.BaseUrl.Substring(7)
                : Online.BaseUrl;
        string query = "map=" + map;
        // Token, seat and character id are added only for a signed-in player. A guest connects
        // with the map and platform alone.
        if (Online.SignedIn)
        {
            query += "&token=" + Online.Token
                                + "&seat=" + Online.Seat
                                + "&charId=" + Online.CharId;
        }

        string url = ws + "/api/ws?" + query + "&plat=" + Online.Platform + "&sl=1&slc=SHARED_LOOT_CLIENT_KEY";
        if (lodestarDepths)
        {
            url += "&ld=1";
        }

        // All room-scoped state is reset before wantRoom opens Send and before the transport
        // opens, so nothing from a previous room reaches the new one.
        sharedAdmission.BeginConnection();
        ResetActivityRoom();
        // Both Depths transports are reset before a fresh room.
        ResetDepthsTransport25();
        ResetDepthsPvpTransport();
        CoreSharedLoot.RoomEnded();
        roomMap = map;
        roomLodestarDepths = lodestarDepths;
        wantRoom = true;
        Connected = false;
        MyLeaderboardRank = 0;
        connectT = Time.unscaledTime;
        MyLeaderboardAccount = Online.SignedIn ? Online.UserName ?? "" : "";
        // Through the shared transport.
        TOpen(url);
    }

    /// <summary>
    /// Leaves the transport and wantRoom as they are, unlike Disconnect, and drops the room's
    /// shared state so play continues alone.
    /// </summary>
    void EndGrace()
    {
        graceUntil = -1f;
        rejoining = false;
        staleRejoin = false;
        sweepAt = -1f;
        // Only ids that were predicted dead are taken out of deadIds. This must happen before
        // predicted is cleared below.
        foreach (int e in predicted.Keys)
        {
            deadIds.Remove(e);
        }

        WorldEvents.OnPlaySolo();
        DropPuppets();
        HostId = "";
        MyId = null;
        pendingOwn.Clear();
        noHandBack.Clear();
        heldHits.Clear();
        predicted.Clear();
        handedAt.Clear();
        dots.Clear();
        adoptedAt.Clear();
        ClearRemotes();
        // The message depends on whether shared admission is still holding a reconnect.
        AddChat(null, SharedAdmissionHolding
                ? "Connection lost - reconnecting..."
                : "Could not reconnect - playing on your own for now.", false, true);
    }

    /// <summary>
    /// Full teardown. With wantRoom false, every later Send is silently dropped until Connect runs
    /// again.
    /// </summary>
    void Disconnect()
    {
        ResetDepthsTransport25();
        ResetDepthsPvpTransport();
        CoreSharedLoot.RoomEnded();
        TClose();
        graceUntil = -1f;
        rejoining = false;
        staleRejoin = false;
        sweepAt = -1f;
        heldHits.Clear();
        predicted.Clear();
        dots.Clear();
        DropPuppets();
        HostId = "";
        // Unlike EndGrace, every dead id is forgotten here.
        deadIds.Clear();
        pendingOwn.Clear();
        noHandBack.Clear();
        handedAt.Clear();
        adoptedAt.Clear();
        wantRoom = false;
        Connected = false;
        MyId = null;
        MyLeaderboardRank = 0;
        MyLeaderboardAccount = null;
        ClearRemotes();
        // A retry is allowed 0.3 s after the disconnect.
        retryAt = Time.unscaledTime + 0.3f;
    }

    void ClearRemotes()
    {
        ResetLodeTransport();
        foreach (var r in Remotes.Values)
        {
            // Entries whose object is already destroyed are skipped. The dictionary is cleared
            // only after every live object has been destroyed.
            if (r)
            {
                Destroy(r.gameObject);
            }
        }

        Remotes.Clear();
        unplaced.Clear();
        remoteEarlyBalances.Clear();
        ClearAuraStamps05();
    }

    /// <summary>
    /// Any id may own an ordinary enemy. An initial reward source, or any enemy whose
    /// EarlyNaturalVersion is 3, may be owned only by this client or by a remote that has reported
    /// an early balance version of 3. A remote with no report is refused.
    /// </summary>
    bool CanOwnEarlySource(Enemy enemy, string id)
    {
        if (!enemy.InitialRewardSource && enemy.EarlyNaturalVersion != 3)
        {
            return true;
        }

        if (id == MyId)
        {
            return true;
        }

        return !string.IsNullOrEmpty(id)
               && remoteEarlyBalances.TryGetValue(id, out int version)
               && version == 3;
    }

    // --- TCP transport -----------------------------------------------------

    void Send(string s)
    {
        // Packets are dropped, not queued, while no room is wanted.
        if (!wantRoom)
        {
            return;
        }

        TSend(s);
    }

    public static bool SendTelemetry(string packet)
    {
        try
        {
            // Refuses while holding, without a host, or when the transport state is anything other
            // than 1.
            if (!I || !Connected || Holding || string.IsNullOrEmpty(HostId)
                || !I.wantRoom || I.TState() != 1)
            {
                return false;
            }

            // Refuses if the account recorded at Connect differs from the current one. For
            // example, signing out after connecting turns the current value into "" and blocks
            // telemetry.
            if (MyLeaderboardAccount != (Online.SignedIn ? Online.UserName ?? "" : ""))
            {
                return false;
            }

            I.Send(packet);
            return true;
        }
        catch
        {
            return false;
        }
    }

    void SendAppearance(Player p)
    {
        // Appearance is examined at most every 0.25 s, and a packet goes out only when something
        // changed.
        appearanceT -= Time.unscaledDeltaTime;
        if (appearanceT > 0f)
        {
            return;
        }

        appearanceT = 0.25f;
        ReferenceAppearance.Fill(p, appearanceScratch);
        int pet = Pets.NetCode(p);
        var itemAura17 = ItemAuraPalette17.Capture(p.inv);
        var lo = p.LoadoutWords();
        // On the first call lastLoadout is null, and SameInts returns false for null, so the first
        // check always sends.
        if (ReferenceAppearance.Same(lastAppearance, appearanceScratch) &&
            pet == lastPet && itemAura17 == lastItemAura17 && SameInts(lastLoadout, lo))
        {
            return;
        }

        // The scratch array is refilled on each check, so the stored copy must be a clone to stay
        // a fair comparison.
        lastAppearance = (int[])appearanceScratch.Clone();
        lastPet = pet;
        lastLoadout = lo;
        lastItemAura17 = itemAura17;
        Send(JsonUtility.ToJson(new SAppearance { ap = lastAppearance, ia = itemAura17, pet = pet, lo = lo }));
    }

    // Position at up to 15 Hz, sent early on a change of action or heading,
    // with a heartbeat about once a second while idle.
    void SendState(Player p, bool force = false)
    {
        // A forced send leaves the timers untouched and skips both gates below.
        if (!force)
        {
            sendT -= Time.unscaledDeltaTime;
            idleT -= Time.unscaledDeltaTime;
            sinceSend += Time.unscaledDeltaTime;
        }

        // Action bits: 1 dead, 2 dashing, 8 in a safe zone.
        int an = (p.dead ? 1 : 0) | (p.IsDashing ? 2 : 0) | (World.InSafeZone(p.Pos) ? 8 : 0);
        var pv = p.vel;
        pv.y = 0f;
        // A change in action flags, moving/stopped, or a sharp turn goes out
        // early, but never more often than the minimum spacing.
        bool lagy = sinceSend >= 0.045f
                    && (an != lastSentAn ||
                        (pv.sqrMagnitude > 1f) != (lastSentVel.sqrMagnitude > 1f) ||
                        (pv.sqrMagnitude > 1f && lastSentVel.sqrMagnitude > 1f &&
                         Vector3.Angle(pv, lastSentVel) > 40f));
        if (!force && sendT > 0f && !lagy)
        {
            return;
        }

        // Movement counts only past 5 cm or a 4° yaw change. With neither, an early trigger or an
        // expired idle timer is still needed.
        bool moved = (p.Pos - lastSentPos).sqrMagnitude > 0.05f * 0.05f ||
                     Mathf.Abs(Mathf.DeltaAngle(lastSentYaw, p.transform.eulerAngles.y)) > 4f;
        if (!force && !moved && !lagy && idleT > 0f)
        {
            return;
        }

        // A regular send adds 1/15 s to the timer, so a late frame is made up, but the next gap is
        // never shorter than 1/30 s. For example, sendT = -0.01 gives 0.057, while sendT = -0.1
        // gives max(-0.033, 0.033) = 0.033.
        sendT = (lagy || force) ? (1f / 15f) : Mathf.Max(sendT + 1f / 15f, 1f / 30f);
        sinceSend = 0f;
        // After an early send, a follow-up is allowed within 0.12 s. Otherwise the idle heartbeat
        // is 1 s.
        idleT = lagy ? 0.12f : 1f;
        lastSentPos = p.Pos;
        lastSentYaw = p.transform.eulerAngles.y;
        lastSentAn = an;
        lastSentVel = pv;
        var state = new SState
        {
            x = p.Pos.x, z = p.Pos.z,
            vx = p.vel.x, vz = p.vel.z,
            y = p.transform.eulerAngles.y,
            an = an,
            hp = Mathf.CeilToInt(p.hp), mh = Mathf.CeilToInt(p.maxHp),
            lv = p.level,
            ts = Time.unscaledTime,
            vc = VipAuraStyle13.WireForRank(p.StyleRank),
        };
        Send(JsonUtility.ToJson(state));
    }

    // --- actions -----------------------------------------------------------

    public static void Cast(int slot, Vector3 aim, bool ex, float speed, Vector3 dashDir, int variant)
    {
        if (!I || !Connected)
        {
            return;
        }

        // Aim, speed and dash direction are rounded to two decimals by R2 to keep the JSON short.
        I.Send(JsonUtility.ToJson(new SCast
        {
            a = slot, x = R2(aim.x), z = R2(aim.z), ex = ex ? 1 : 0, w = R2(speed),
            dx = R2(dashDir.x), dz = R2(dashDir.z), vk = variant, ts = Time.unscaledTime,
        }));
    }

    public static void BossClaim(int lv)
    {
        if (!I || !Connected)
        {
            return;
        }

        // Shared loot is observed on the current boss before the claim goes out.
        if (Boss.I)
        {
            Boss.I.ObserveSharedLoot();
        }

        ActivityEncounterStart("boss");
        I.Send(JsonUtility.ToJson(new SBoss { t = "bw", lv = lv }));
    }

    public static void BossState(float x, float z, float yaw, float hpv, float mh, int ph, int lv, int pb, int st,
        float walk)
    {
        if (!I || !Connected)
        {
            return;
        }

        SBoss w;
        // With Lode sharing, the wedge position, active flag and reveal are attached. The reveal
        // is clamped to 0..12.
        if (LodeShared && Boss.I)
        {
            bool active;
            Vector3 wedge;
            float reveal;
            Boss.I.LodeBossCapture(out active, out wedge, out reveal);
            w = new SLodeBoss
            {
                lb = new LodeBossWire
                {
                    sf = active ? 1 : 0,
                    x = R2(wedge.x), z = R2(wedge.z), d = Mathf.Clamp(reveal, 0f, 12f),
                    hp = LodeWireLife(hpv, 0f), mh = LodeWireLife(mh, 1f),
                },
            };
        }
        else if (ElyShared && Boss.I)
        {
            w = ElyBossPacket(hpv, mh);
        }
        else
        {
            w = new SBoss();
        }

        // The base fields are set after the subtype is chosen, so every variant carries the same
        // core state.
        w.t = "bs";
        w.x = R2(x);
        w.z = R2(z);
        w.y = Mathf.Round(yaw);
        w.hp = WireInt(hpv);
        // Max hp is never sent below 1.
        w.mh = Mathf.Max(1, WireInt(mh));
        w.ph = ph;
        w.lv = lv;
        w.pb = pb;
        w.bst = st;
        w.w = R2(walk);
        I.Send(JsonUtility.ToJson(w));
    }

    // --- lockstep boss abilities ---------------------------------------------
    //
    // The host sends which attack fired, with its seed, target and origin, so
    // the guests can replay it.

    public static void BossAttack(int id, int seed, string target, int ph, Vector3 mark, Vector3 from, float yaw)
    {
        if (!I || !Connected)
        {
            return;
        }

        // A null target is sent as an empty string, and yaw is rounded to whole degrees.
        I.Send(JsonUtility.ToJson(new SBossAtk
        {
            a = id, sd = seed,
            tg = target ?? "", ph = ph,
            tx = R2(mark.x), tz = R2(mark.z),
            bx = R2(from.x), bz = R2(from.z),
            by = Mathf.Round(yaw),
        }));
    }

    // --- boss respawn + sharing --------------------------------------------

    public static void BossKilled()
    {
        if (!I)
        {
            return;
        }

        // Unlike other held packets, this one is queued even past 96 entries.
        var w = JsonUtility.ToJson(new SBoss { t = "bk" });
        if (Holding)
        {
            // Not capped: a boss kill must not be dropped.
            I.heldHits.Add(w);
        }
        else if (Connected)
        {
            I.Send(w);
        }
    }

    public static void BossReset()
    {
        // The local activity reset runs even when offline. Only the packet needs a connection.
        ActivityBossReset();
        if (I && Connected)
        {
            I.Send(JsonUtility.ToJson(new SBoss { t = "br" }));
        }
    }

    public static void BossRelease()
    {
        // These three boss messages are sent only when RoomPv is at least 4.
        if (I && Connected && RoomPv >= 4)
        {
            I.Send(JsonUtility.ToJson(new SBossRel()));
        }
    }

    public static void BossHeat(float d)
    {
        if (I && Connected && RoomPv >= 4)
        {
            // Heat is rounded to three decimals, so 0.12345 goes out as 0.123.
            I.Send(JsonUtility.ToJson(new SBossHeat { d = Mathf.Round(d * 1000f) / 1000f }));
        }
    }

    public static void BossBrazier(int i)
    {
        if (I && Connected && RoomPv >= 4)
        {
            I.Send(JsonUtility.ToJson(new SBossBrazier { a = i }));
        }
    }

    // --- rift events -------------------------------------------------------

    public static void RiftOpen(Vector3 at, int zone)
    {
        if (!I || !Connected)
        {
            return;
        }

        ActivityEncounterStart("rift");
        I.Send(JsonUtility.ToJson(new SRift { t = "ro", x = R2(at.x), z = R2(at.z), a = zone }));
    }

    // Queued during a host handover, like a hit.
    public static void RiftEvent(string what, int n)
    {
        if (!I)
        {
            return;
        }

        // The hold queue is capped at 96, the same as for kills.
        var w = JsonUtility.ToJson(new SRift { t = what, a = n });
        if (Holding)
        {
            if (I.heldHits.Count < 96)
            {
                I.heldHits.Add(w);
            }
        }
        else if (Connected)
        {
            I.Send(w);
        }
    }

    public static void HitBoss(Hit h)
    {
        if (!I)
        {
            return;
        }

        // Knockback direction is flattened and normalized. A near-zero direction is sent as is,
        // not divided by zero.
        var d = new Vector3(h.dir.x, 0, h.dir.z);
        if (d.sqrMagnitude > 0.0001f)
        {
            d.Normalize();
        }

        var w = JsonUtility.ToJson(new SBossHit
        {
            d = h.amount, cr = h.crit ? 1 : 0, el = (int)h.element, dot = h.isDot ? 1 : 0,
            dx = R2(d.x), dz = R2(d.z), kn = h.knock,
            slw = h.slow, sld = h.slowDur, bdp = h.burnDps, bdu = h.burnDur,
            ldp = h.bleedDps, ldu = h.bleedDur,
        });
        if (Holding)
        {
            // A DoT tick is not queued: a held burst of stale ticks would land
            // long after the fact.
            if (!h.isDot && I.heldHits.Count < 96)
            {
                I.heldHits.Add(w);
            }
        }
        else if (Connected)
        {
            I.Send(w);
        }
    }

    /// <summary>
    /// Needs a non-empty id that differs from MyId and is found in pastIds.
    /// </summary>
    public static bool WasMine(string id)
    {
        // An id this client had earlier, other than its current one.
        return !string.IsNullOrEmpty(id) && id != MyId && pastIds.Contains(id);
    }

    public static void Forget(int eid)
    {
        if (I)
        {
            // The dead mark lasts RoomDeathHold, where EnemyKilled uses 5 s.
            I.MarkDead(eid, RoomDeathHold);
        }
    }

    // Wild creatures: state, removal and hits are shared with the room.
    public static void WildState(int wid, int species, bool shiny, int lv, Vector3 at, float yaw, float hpv, float mh)
    {
        if (I && Connected)
        {
            // Position is rounded to two decimals, yaw to whole degrees, and hp and max hp upward
            // to whole numbers.
            I.Send(JsonUtility.ToJson(new SWild
            {
                t = "ws", wi = wid, a = species, sh = shiny ? 1 : 0, lv = lv,
                x = R2(at.x), z = R2(at.z), y = Mathf.Round(yaw), hpf = Mathf.Ceil(hpv), mhf = Mathf.Ceil(mh),
            }));
        }
    }

    public static void WildGone(int wid, bool killed)
    {
        if (I && Connected)
        {
            I.Send(JsonUtility.ToJson(new SWild { t = "wk", wi = wid, kl = killed ? 1 : 0 }));
        }
    }

    // Tell the player who owns the creature that it was hurt.
    public static void WildHit(string owner, int wid, Hit h)
    {
        if (!I || !Connected)
        {
            return;
        }

        var d = new Vector3(h.dir.x, 0, h.dir.z);
        if (d.sqrMagnitude > 0.0001f)
        {
            d.Normalize();
        }

        // Addressed to the owner through the to field. Direction handling matches HitBoss.
        I.Send(JsonUtility.ToJson(new SWild
        {
            t = "wh", to = owner, wi = wid, d = h.amount, cr = h.crit ? 1 : 0, el = (int)h.element,
            dot = h.isDot ? 1 : 0, dx = R2(d.x), dz = R2(d.z), kn = h.knock,
            slw = h.slow, sld = h.slowDur, bdp = h.burnDps, bdu = h.burnDur, ldp = h.bleedDps, ldu = h.bleedDur,
        }));
    }

    // Positions and kinds of the fossils to thaw, rounded for the wire.
    public static void ThawFossils(float[] pos, int[] kinds)
    {
        if (!I || !Connected)
        {
            return;
        }

        // Each entry of pos is rounded by R2. kinds is sent unchanged.
        var q = new float[pos.Length];
        for (int i = 0; i < pos.Length; i++)
        {
            q[i] = R2(pos[i]);
        }

        I.Send(JsonUtility.ToJson(new SThaw { fx = q, fk = kinds }));
    }

    // Event result (won/lost). Held back during a host handover, like every
    // other hit packet.
    public static void EventResult(int won)
    {
        if (!I)
        {
            return;
        }

        var w = JsonUtility.ToJson(new SRift { t = "er", a = won });
        if (Holding)
        {
            if (I.heldHits.Count < 96)
            {
                I.heldHits.Add(w);
            }
        }
        else if (Connected)
        {
            I.Send(w);
        }
    }

    // Announces an Epic-or-better drop, at most once every 0.4 s.
    public static void ShareDrop(Vector3 at, Item it)
    {
        // Items below Rarity.Legendary, and shares within 0.4 s of the previous one, are skipped.
        // lastDropShare is updated only when a packet is sent.
        if (!I || !Connected || it == null || it.rarity < Rarity.Legendary || Time.unscaledTime - lastDropShare < 0.4f)
        {
            return;
        }

        lastDropShare = Time.unscaledTime;
        I.Send(JsonUtility.ToJson(new SDrop { ra = (int)it.rarity, pw = (int)it.power, x = R2(at.x), z = R2(at.z) }));
    }

    public static void CastRelease(int slot, Vector3 aim)
    {
        if (!I || !Connected)
        {
            return;
        }

        // The same SCast packet as Cast, marked with ph = 1 and without the dash fields.
        I.Send(JsonUtility.ToJson(new SCast { a = slot, x = R2(aim.x), z = R2(aim.z), ph = 1, ts = Time.unscaledTime }));
    }

    /// <summary>
    /// Rounds to two decimals. For example, 3.14159 becomes 314.159, rounds to 314, and gives 3.14.
    /// </summary>
    static float R2(float v)
    {
        return Mathf.Round(v * 100f) / 100f;
    }

    static bool SameInts(int[] a, int[] b)
    {
        // Null on either side counts as different, even when both are null.
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    // --- chat --------------------------------------------------------------

    public static void Emote(int id)
    {
        // The ElyRootMax spacing applies before the connection check, so offline emotes are
        // throttled too.
        if (Time.unscaledTime - lastEmote < ElyRootMax)
        {
            return;
        }

        lastEmote = Time.unscaledTime;
        if (!I || !Connected)
        {
            // When offline, the emote is shown only over the local head.
            Hud.EmoteOverHead(id);
            return;
        }

        I.Send(JsonUtility.ToJson(new SChat { m = EmoteTag + id }));
    }

    public static void Say(string text)
    {
        // Text is cleaned to 120 characters before trimming. Whitespace-only input is dropped.
        text = ChatText09.Clean(text, 120).Trim();
        if (text.Length == 0)
        {
            return;
        }

        if (!I || !Connected)
        {
            AddChat(null, "Not connected - the message was not sent.", false, true);
            return;
        }

        I.Send(JsonUtility.ToJson(new SChat { m = text }));
    }

    static void AddChat(string name, string text, bool mine, bool system)
    {
        // System lines may be up to 1024 characters. Player lines are cut to 120.
        name = ChatText09.Clean(name, 64);
        text = ChatText09.Clean(text, system ? 1024 : 120);
        Chat.Add(new ChatLine { name = name, text = text, t = Time.unscaledTime, mine = mine, system = system });
        // Only the oldest single line is removed per add, which keeps the count at ChatKeep once
        // it is reached.
        if (Chat.Count > ChatKeep)
        {
            Chat.RemoveAt(0);
        }
    }
}
}
