/*
 * Runs the boss fight when several players share a room. Each client may ask the room to own the
 * fight (`Net.BossClaim`), and the room's answer arrives through `OnNetOwner`. The owner
 * (`RunsHere`) simulates the fight and sends `Net.BossState` snapshots. Every other client is a
 * replica: it applies snapshots in `OnNetState`, smooths them in `ReplicaTick`, plays the owner's
 * attacks from `OnNetAttack` and forwards its own hits in `ReplicaDamage`. `netOwner`, the
 * `claimSent`/`claimAt` pair (at most one claim per 2.5s), `respawnAt` and the `netHeardU`
 * liveness stamp tie these paths together.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        // ------------- shared fight -------------
        string TargetIdOf(Player p) {
            // A null player or the local player maps to our own id, or to "" when we have none
            // yet. Otherwise the id is the `Remotes` key whose puppet owns this ghost, with our
            // own id as the fallback.
            if (p == null || p == Player.I) return Net.MyId ?? "";
            foreach (var kv in Net.Remotes)
                if (kv.Value && kv.Value.HasGhostPlayer(p)) return kv.Key;
            return Net.MyId ?? "";
        }
        static Player HeroById(string id) {
            // An empty id or our own id gives the local player. An id missing from `Remotes`
            // leaves `rp` null, so the result is null.
            if (string.IsNullOrEmpty(id) || id == Net.MyId) return Player.I;
            Net.Remotes.TryGetValue(id, out RemotePlayer rp);
            return rp ? rp.GhostPlayer() : null;
        }
        // The watcher acts on ONE runner at a time: nearest hero, held 4-7s before it picks again.
        Player PickTarget() {
            Player me = Player.I;
            // Reset on every pick; `NearestHero` sets it again when it passes a dead hero in
            // range.
            targetsDown = false;
            if (!Shared) return me;
            var now = Time.time;
            var cur = string.IsNullOrEmpty(targetId) ? null : HeroById(targetId);
            // The current target is kept only while it is alive, within 7 units of the arena and
            // still inside its hold time.
            if (cur && !cur.dead && InArena(cur.Pos, 7) && (cur == me || targetId != Net.MyId)
                && now < targetUntil) return cur;
            // Heroes just inside the arena come first; the wider 7-unit margin is searched only
            // when nobody is within 1.
            var near = NearestHero(1f, out var nid);
            if (!near) near = NearestHero(7f, out nid);
            // A new hold time starts only when the target id changes. If the same hero is chosen
            // after its hold runs out, `targetUntil` stays in the past and the choice is made
            // again on each call. The result may be null.
            if (near && nid != targetId) {
                targetId = nid;
                targetUntil = now + Random.Range(4f, 7f);
            }
            return near;
        }
        Player NearestHero(float extra, out string id) {
            Player me = Player.I, best = null; id = "";
            // 1e9 is a sentinel that any real squared distance beats; squared distances are
            // compared, so no square root is taken.
            float bd = 1e9f;
            if (me && InArena(me.Pos, extra)) {
                // A dead local player still counts as a downed target but never becomes the best.
                if (me.dead) targetsDown = true;
                else { best = me; id = Net.MyId; bd = (me.Pos - Pos).sqrMagnitude; }
            }
            foreach (var kv in Net.Remotes) {
                var rp = kv.Value;
                if (!rp || !InArena(rp.Pos, extra)) continue;
                if (rp.dead) { targetsDown = true; continue; }
                float d = (rp.Pos - Pos).sqrMagnitude;
                // Distance is checked before the ghost lookup. A nearer remote without a ghost is
                // skipped, and the next remote must still beat the previous best.
                if (d < bd) {
                    var gp = rp.GhostPlayer();       // null before the puppet's first frame: neither the
                    if (!gp) continue;               // target nor the tether sees this avatar yet
                    bd = d; best = gp; id = kv.Key;
                }
            }
            return best;
        }
        // Aggro: offline the watcher awakens at once; in a shared room it asks the room for ownership.
        void Wake(Player p) {
            if (!Shared) {
                // Offline, the watcher is raised to the waking player's level when that level is
                // higher.
                if (p && p.level > level) Retune(p.level);
                StartCoroutine(Awaken());
                return;
            }
            // Claims are throttled: a new one goes out only 2.5s after the last.
            if (claimSent && Time.time - claimAt < 2.5f) return;
            if (Time.unscaledTime < respawnAt) return;            // a watcher just fell: the room hasn't heard yet
            claimSent = true; claimAt = Time.time;
            // The claim carries the higher of our level and the hero's level.
            Net.BossClaim(Mathf.Max(level, p ? p.level : level));
        }

        /// <summary>The room named the fight's owner (empty: nobody). A former owner settles its fight;
        /// a sleeping watcher wakes, or joins a fight that is already under way.</summary>
        public void OnNetOwner(string id, int lv, int bst = 0) {
            // Any owner answer allows a fresh claim.
            claimSent = false;
            id = id ?? "";
            // An id that belonged to an older identity of ours is treated as no owner.
            if (Net.WasMine(id)) id = "";
            var was = netOwner;
            netOwner = id;
            if (netOwner != was) netHeardU = Time.unscaledTime;        // owner turnover is host liveness too
            // We owned the fight and lost it. Jump to the steady fight state, and set `netAt` to
            // -1 so the next snapshot counts as the first one and snaps our position.
            if (was.Length > 0 && was == Net.MyId && netOwner != was)
                if (st == S.Fight || st == S.Awakening) { SettleFight(); netAt = -1; }
            // With no owner, the ownerless countdown restarts and nothing wakes.
            if (netOwner.Length == 0) { ownerGoneT = 0; return; }
            // a dead watcher whose respawn is due (or nearly): bring it back under the new owner
            if (st == S.Dead && netOwner != Net.MyId && respawnAt - Time.unscaledTime < 5f) {
                ResetBoss();
                visual.gameObject.SetActive(true);
                // The owner and the heard time are set again after `ResetBoss`.
                netOwner = id;
                netHeardU = Time.unscaledTime;
                respawnAt = 0;
            }
            ObserveSharedLoot();
            if (st == S.Idle) {
                if (lv > level) Retune(lv);            // caught up while asleep
                // Someone else owns it: join a fight in progress, or one we don't feel, without the intro.
                if (netOwner != Net.MyId) { if (bst == 2 || !FeelsIt) { JoinFight(); return; } }
                if (meridian) StartCoroutine(MeridianRise());
                else if (amberHeart && amberSealed) StartCoroutine(BreakSeal());
                else StartCoroutine(Awaken());
            } else if (netOwner == Net.MyId && was != Net.MyId) {
                // We just became owner of a watcher already awake: short attack and summon timers,
                // with the away timers cleared.
                nextAttack = 1.2f; summonT = 10f; leaveT = 0; awayT = 0;   // identity just handed over: settle in
            }
        }
        /// <summary>The current room list: an owner that is no longer in it, or one of our own old ids,
        /// is dropped.</summary>
        public void OnRoomJoined(HashSet<string> here) {
            // Only an owner other than ourselves can go stale here.
            if (netOwner.Length == 0 || netOwner == Net.MyId) return;
            bool mine = Net.WasMine(netOwner);
            if (!mine && here.Contains(netOwner)) return;
            netOwner = ""; ownerGoneT = 0; claimSent = false;
            // Our old identity owned a live fight: settle it locally, and let the next snapshot
            // snap position.
            if (mine && (st == S.Fight || st == S.Awakening)) { SettleFight(); netAt = -1; }
        }

        // ------------- awakening and awake settle: one place for awake/state changes -------------
        /// <summary>Enter a fight already under way in the settled state, announced once.</summary>
        void JoinFight() { SettleFight(); nextAttack = 1.2f; summonT = 12f;
            // Announced once per join through the HUD log.
            Hud.Log(TheName + " has awakened!", accent);
        }
        /// <summary>Arrive mid-fight in the steady state: intro done, seal off, no pose left, chains
        /// hidden and the phase look applied.</summary>
        void SettleFight() {
            // Stops every coroutine on this component, including an intro started by `Awaken`,
            // `MeridianRise` or `BreakSeal`, and clears all pose values.
            StopAllCoroutines(); busy = false; staggers = 0; raise = 0; slamPose = 0; lean = 0;
            if (amberHeart && amberSealed) { amberSealed = false; if (sealGem) sealGem.gameObject.SetActive(false); }
            if (lift) { lift.localPosition = Vector3.zero; lift.localRotation = Quaternion.identity; }
            st = S.Fight;
            if (meridian) {
                meridianRising = false;
                meridianTithe = 1f;
                // Rig height follows phase: 1 at phase 3, 0.55 at phase 2, 0.35 otherwise.
                if (meridianRig) meridianRig.Rise = phase == 3 ? 1f : phase == 2 ? 0.55f : 0.35f;
                for (int i = 0; i < meridianChains.Length; i++)
                    if (meridianChains[i]) meridianChains[i].enabled = false;
            }
            ApplyPhaseLook();
        }
        void ApplyPhaseLook() {
            // Only phase 3 and above changes the core colour; lower phases leave the current look.
            if (phase >= 3) SetCore(Art.Hex("ff4a3a"), new Color(4f, 0.6f, 0.3f));
        }

        // ------------- server-shaped state: the owner writes; everyone else reads the snapshot -------------
        public void OnNetState(float x, float z, float yaw, float hpv, float mh, int ph, int lv, int pb, int state, float w) {
            // The owner writes snapshots and never applies them.
            if (!Replica) return;
            // A negative `netAt` means no snapshot has arrived yet.
            bool first = netAt < 0f;
            netPos = new Vector3(x, 0f, z); netYaw = yaw; netAt = Time.time; netWalk = w;
            netHeardU = Time.unscaledTime;
            // Armour follows level: level 10 gives 20 + 20 = 40.
            if (lv > 0 && lv != level) { level = lv; armor = 20 + level * 2; }
            if (mh > 0f) maxHp = mh;
            // our own recent hits may not be in the owner's number yet: never heal back over them
            if (!dead) hp = Time.time < hpHoldUntil ? Mathf.Min(hp, Mathf.Max(1f, hpv)) : Mathf.Max(1f, hpv);
            // Phase only moves forward, caps at 3, and waits while the boss is held.
            if (ph > phase && ph <= 3 && !Held) { phase = ph; ApplyPhaseLook(); }
            if (meridian) ApplyMeridianPartMask(pb);
            if (amberHeart && pb != platesBroken) {
                for (int i = 0; i < 3; i++) {
                    int bit = 1 << i;
                    // Only newly broken plates play the burst. With `platesBroken` 0b001 and `pb`
                    // 0b101, only plate 2 bursts; bits are never cleared here.
                    if ((pb & bit) == 0 || (platesBroken & bit) != 0) continue;
                    platesBroken |= bit;
                    if (plates[i]) {
                        Fx.Burst(plates[i].position, Art.Hex("ffb040"), 30, 8f, 0.16f, 0.7f, 0.6f);
                        plates[i].gameObject.SetActive(false);
                    }
                }
            }
            if (state == 2) {
                if (st == S.Idle) JoinFight();
                else if (st == S.Awakening) SettleFight();
            }
            // The first snapshot teleports instead of sliding across the map.
            if (first && st == S.Fight && !Held) {           // first snapshot: snap into place
                transform.position = netPos;
                transform.rotation = Quaternion.Euler(0f, netYaw, 0f);
            }
        }
        void ReplicaTick(float dt) {
            if (netAt < 0f || Held) return;
            var to = netPos - Pos; to.y = 0f;
            float d = to.magnitude;
            // Gaps over 12 units snap. Smaller ones close exponentially: at 60 fps each frame
            // moves 1 - e^-0.1, about 9.5% of the gap.
            if (d > 12f) transform.position = netPos;
            else if (d > 0.02f) transform.position = Vector3.Lerp(Pos, netPos, 1f - Mathf.Exp(-6f * dt));
            // The walk cycle plays while the replica is still catching up or the owner reports
            // walking.
            if (d > 0.25f || netWalk > 0.5f) {
                float pace = phase == 3 ? 1.3f : 1f;
                walk = Mathf.MoveTowards(walk, 1f, dt * 5f);
                walkPhase += dt * Mathf.PI / 0.65f * pace;
                strideT -= dt * pace;
                if (strideT <= 0f) {
                    // Every 0.65s of paced time the stride switches sides and kicks up dust and a
                    // footstep.
                    strideT = 0.65f; strideSide = -strideSide; strideRoll = strideSide * 7f;
                    Fx.Dust(Pos + transform.right * strideSide * 1.3f, 10, 3.5f, Game.CurrentMapDust);
                    Sfx.PlayAt("heavy", Pos, 0.35f, 0.05f);
                }
            }
            // Yaw turns toward the owner's at up to 120 degrees per second.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, netYaw, 0f), 120f * dt);
        }
        // The owner went quiet for 3s while we stand in the arena: ask to take over.
        void ReplicaWatch() {
            // Nothing happens below `Net.RoomPv` 4, before any owner has been heard, or within 3
            // unscaled seconds of the last word from the owner.
            if (Net.RoomPv < 4 || netHeardU < 0f || Time.unscaledTime - netHeardU < 3f) return;
            var me = Player.I;
            if (!me || me.dead || !InArena(me.Pos, 7f)) return;
            if (claimSent && Time.time - claimAt < 2.5f) return;
            claimSent = true; claimAt = Time.time;
            Net.BossClaim(level);
        }
        // The owner chases someone else while it is itself out of the arena: hand the fight back after 3s.
        void RunnerAway(Player target, float dt) {
            var me = Player.I;
            // We count as away when we are missing, dead or more than 7 units outside the arena
            // while chasing a remote hero.
            bool away = Shared && Net.RoomPv >= 4 && target && target != me && (!me || me.dead || !InArena(me.Pos, 7f));
            // The timer only builds over consecutive away frames; one frame back resets it.
            awayT = away ? awayT + dt : 0f;
            if (awayT > 3f) { awayT = 0f; Net.BossRelease(); }
        }
        void OwnerlessTick(float dt) {
            // Only an awake watcher with no owner is handled.
            if (!Shared || st == S.Idle || st == S.Dead || netOwner.Length > 0) return;
            ownerGoneT += dt;
            var me = Player.I;
            if (me && !me.dead && InArena(me.Pos, 7f)) {
                // A living hero in the arena re-claims every 2.5s; with nobody present, the
                // watcher resets after 8 ownerless seconds.
                if (!claimSent || Time.time - claimAt > 2.5f) { claimSent = true; claimAt = Time.time; Net.BossClaim(level); }
            } else if (ownerGoneT > 8f) ResetBoss();
        }
        void SendState(float dt) {
            if (!Shared || !RunsHere) return;
            // Counted in unscaled time, so the time scale doesn't change the send rate.
            netSendT -= Time.unscaledDeltaTime;
            if (netSendT > 0f) return;
            // Ten snapshots a second in a fight, one a second otherwise. An idle watcher keeps the
            // timer running but sends nothing.
            netSendT = InFight ? 0.1f : 1f;
            if (st == S.Idle) return;
            Net.BossState(Pos.x, Pos.z, transform.eulerAngles.y, hp, maxHp, phase, level, platesBroken, (int)st, walk);
        }
        public bool EmitActivitySnapshot() {
            // Returns whether a snapshot went out; only a live, awake owner sends one.
            if (!Shared || !RunsHere || st == S.Idle || hp <= 0f || dead) return false;
            Net.BossState(Pos.x, Pos.z, transform.eulerAngles.y, hp, maxHp, phase, level, platesBroken, (int)st, walk);
            return true;
        }
        public void OnNetAttack(int id, int seed, string target, int ph, bool anchored, Vector3 mark, Vector3 from, float yaw, float elapsedMs) {
            if (!Replica || dead || st == S.Dead) return;
            if (st == S.Idle) JoinFight();
            else if (st == S.Awakening) SettleFight();
            // The reaction check runs before the phase update.
            bool reacting = Reaction(id);
            if (ph > phase && ph <= 3 && id != AtkPhase2 && id != AtkPhase3) { phase = ph; ApplyPhaseLook(); }
            if (!FeelsIt) {
                // A replica that doesn't feel the fight keeps only the phase changes carried by
                // the phase attacks and plays nothing.
                if (id == AtkPhase2 || id == AtkPhase3) { phase = Mathf.Max(phase, id - 90); ApplyPhaseLook(); }
                return;
            }
            // Attacks older than 1.2s are dropped.
            if (elapsedMs > 1200f) return;                     // too stale to play
            if (meridian && id == 48) { LodeNetReaction(seed); return; }
            if (!reacting) {
                // A held pose is cleared so the owner's attack can start at once.
                if (Held) { StopAllCoroutines(); busy = false; staggers = 0; raise = 0; slamPose = 0; lean = 0; ApplyPhaseLook(); }
                if (anchored) {
                    // Anchored attacks start from the owner's position and facing.
                    transform.position = new Vector3(from.x, 0f, from.z);
                    transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                }
            }
            var who = HeroById(target);
            if (!reacting) {
                if (anchored) SetAim(mark, who);
                else aimSet = false;
            }
            StartAttack(id, seed, who);
        }
        public void OnNetKilled(float riseMs) {
            // A watcher already dead only takes the new rise time, capped at 600s: a `riseMs` of
            // 30000 gives 30s.
            if (st == S.Dead && riseMs > 0f) respawnAt = Time.unscaledTime + Mathf.Min(riseMs / 1000f, 600f);
            if (dead || st == S.Dead) return;
            // `dead` is set before `Die(null)` so a second kill message stops at the check above.
            hp = 0f; dead = true;
            Die(null);
            if (riseMs > 0f) respawnAt = Time.unscaledTime + Mathf.Min(riseMs / 1000f, 600f);
        }
        public bool InFight => st == S.Fight || st == S.Awakening;
        public void OnNetReset() {
            if (st != S.Idle) ResetBoss();
        }
        public void OnNetDead(float ms) {
            // Clamped to 0–600s.
            float wait = Mathf.Clamp(ms / 1000f, 0f, 600f);
            respawnAt = Time.unscaledTime + wait;
            netOwner = ""; claimSent = false;
            if (st == S.Dead) return;
            // An idle watcher with less than 3s to wait stays idle and is not torn down.
            if (st == S.Idle && wait < 3f) return;
            StopAllCoroutines(); staggers = 0;
            ClearShards();
            if (meridian) { ClearMeridianTransient(); meridianRising = false; }
            busy = false; raise = 0; slamPose = 0; lean = 0;
            if (amberHeart) { amberSealed = false; if (sealGem) sealGem.gameObject.SetActive(false); }
            if (lift) { lift.localPosition = Vector3.zero; lift.localRotation = Quaternion.identity; }
            st = S.Dead; hp = 0f; dead = true;
            visual.gameObject.SetActive(false);
        }
        // Shards inside the arena and every summoned add go with the watcher.
        void ClearShards() {
            foreach (var e in Enemy.Active.ToArray()) {
                if (!e || e.dead || e.kind != EnemyKind.Shard) continue;
                // Only shards within `HalArenaR` of the arena centre are cleared.
                if ((e.Pos - center).magnitude > HalArenaR) continue;
                // Puppets are only forgotten locally; enemies this client simulates are reported
                // killed.
                if (e.netId != 0) {
                    if (e.puppet) Net.Forget(e.netId);
                    else Net.EnemyKilled(e.netId, false);
                }
                Destroy(e.gameObject);
            }
            foreach (var e in adds) {
                if (!e) continue;
                if (!e.puppet && !e.dead && e.netId != 0) Net.EnemyKilled(e.netId, false);
                Destroy(e.gameObject);
            }
            adds.Clear();
        }
        bool Participated {
            get {
                var me = Player.I;
                // Offline, every player has participated; in a room, the player must have landed a
                // hit in the last 90s or be alive within 4 units of the arena.
                return !Shared || Time.time - lastLocalHit < 90f || (me && !me.dead && InArena(me.Pos, 4f));
            }
        }
        // A replica applies hits locally (never below 1 hp) and forwards its own to the owner.
        bool ReplicaDamage(Hit h) {
            if (dead || invuln > 0f || st == S.Dead) return false;
            // Our own hits are those from a player-team source that is not a remote hand.
            bool mine = h.source && !Net.IsRemoteHand(h.source) && h.source.team == Team.Player;
            if (mine) {
                lastLocalHit = Time.time;
                // Hits that are not damage over time are forwarded; a DoT hit is forwarded only
                // when `Unit.StatusTick` is false.
                if (!h.isDot || !Unit.StatusTick) Net.HitBoss(h);
            }
            replicaHit = true;
            bool landed;
            // `replicaHit` is cleared in `finally`, so a throw in `base.Damage` can't leave it
            // set.
            try { landed = base.Damage(h); }
            finally { replicaHit = false; }
            // A replica never dies from its own hits; only the owner's kill message ends it.
            if (hp < 1f) { hp = 1f; dead = false; }
            // The hold is `Ping` × 0.002 + 0.25 clamped to 0.5–2: `Ping` 100 gives 0.45, raised to
            // 0.5; `Ping` 500 gives 1.25.
            hpHoldUntil = Time.time + Mathf.Clamp(Net.Ping * 0.002f + 0.25f, 0.5f, 2f);
            return landed;
        }
        public void OnNetHit(Hit h) {
            // Only the owner applies forwarded hits.
            if (RunsHere && !dead) Damage(h);
        }
        public bool SharedLootObserved { get; private set; }
        public void ObserveSharedLoot() {
            // Once set, the flag stays true; nothing here clears it.
            if (CoreSharedLoot.Available || Net.SharedLootRequired) {
                if (Net.Connected) SharedLootObserved = true;
            }
        }
        public MapId VisualBiome14 { get; private set; }
        public bool Engaged => (st == S.Fight || st == S.Awakening) && FeelsIt;

        void AddFloater(Transform t, Vector3 home, float phase, float spin, float amp = 0.1f) {
            t.localPosition = home; floaters.Add(new Floater { t = t, home = home, phase = phase, spin = spin, amp = amp }); }
        static GameObject Block(Transform parent, Vector3 c, Vector3 size, Material m, float outline, Vector3 euler = default) {
            var mb = new MeshBuilder().Tex(32);
            mb.Box(Vector3.zero, size);
            var b = Art.MeshObject("block", mb.Build("bossBlock"), m, parent, c, outline > 0f);
            b.transform.localRotation = Quaternion.Euler(euler);
            // The outline is added only for a positive width.
            if (outline > 0f) Art.AddOutline(b, outline);
            return b;
        }

        bool Held => busy || staggers > 0 || (meridian && Time.time < meridianStunUntil);
        /// <summary>
        /// "Colossus" becomes "The Colossus"; a name that already starts with "The " is kept.
        /// </summary>
        string TheName => displayName != null && displayName.StartsWith("The ", System.StringComparison.Ordinal) ? displayName : "The " + displayName;

        public static Boss Spawn(Vector3 c, MapId map) {
            // Spawns facing 180 degrees. `center` is set before `Build` and `ResetBoss` run.
            var go = new GameObject("Colossus") { transform = { position = c, rotation = Quaternion.Euler(0, 180, 0) } };
            var b = go.AddComponent<Boss>();
            b.center = c;
            b.Build(map);
            b.ResetBoss();
            return b;
        }
    }
}
