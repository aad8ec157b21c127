/*
 * Keeps remote player records current from state snapshots and runs the client side of a
 * nonce-bound activity exchange with the room server. A "ready" message binds a nonce to the
 * current hero, token and binding generation. From then on, ActivityReady gates every send, and
 * every other incoming op must carry that nonce. Damage hooks send a one-time enemy or boss
 * snapshot and then per-hit packets. Loot drops are tagged with the origin of the active loot
 * scope, recorded when collected, and flushed as loot packets once the server has supplied a
 * source id. Drops and captures are resent every 3 s until acknowledged and discarded after 600 s.
 * Party XP binding and shared-loot admission helpers share the same signed-in and room checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
	public partial class Net : MonoBehaviour {
		/// <summary>
		/// Null states, states with no id and the local player's own id are ignored. Fields are
		/// copied on every call, but a RemotePlayer is only spawned once a state carries health or
		/// a non-origin position.
		/// </summary>
		void Upsert(Net.PState s, bool snap) {
			if (s == null || string.IsNullOrEmpty(s.id) || s.id == MyId) return;
			// Any eb other than 2 or 3 is stored as 0, so eb=1 or eb=5 both become 0.
			remoteEarlyBalances[s.id] = s.eb == 3 ? 3 : s.eb == 2 ? 2 : 0;
			RemotePlayer r;
			// The `!r` check uses Unity's destroyed-object test, so a destroyed RemotePlayer still
			// in the dictionary is respawned and replaced.
			if (!Remotes.TryGetValue(s.id, out r) || !r) {
				// A state with no max health at x=0, z=0 is parked in unplaced rather than spawned
				// at the origin. A later positioned state removes it from unplaced and spawns the
				// player.
				if (s.mh <= 0 && s.x == 0 && s.z == 0) {
					unplaced[s.id] = s;
					return;
				}
				unplaced.Remove(s.id);
				PlayerClass cls;
				// An unknown or unparseable class name falls back to Ranger.
				if (!Enum.TryParse(s.cls, out cls)) cls = PlayerClass.Ranger;
				r = RemotePlayer.Spawn(s.id, s.n, cls, s.lv, new Vector3(s.x, 0, s.z));
				Remotes[s.id] = r;
			}
			r.heroName = s.n;
			// Level is clamped to at least 1 and leaderboard rank to at least 0.
			r.level = Mathf.Max(1, s.lv);
			r.guest = s.g == 1;
			r.SetDepthsPkFlags(s.pvp, s.pva, s.pve);
			r.DepthsPvpSkillsCapable = s.pvc == 1;
			r.accountName = s.a ?? "";
			r.leaderboardRank = Mathf.Max(0, s.lr);
			// Guests pass 0 in place of va, and the next line never grants VIP to a guest.
			ReadAuraStamp05(s.id, s.g == 1 ? 0 : s.va, s.vak, s.vc);
			r.SetVip(s.vip == 1 && s.g != 1);
			// Season appearance is the fallback when no appearance payload is sent or
			// ApplyAppearance returns false.
			if (s.ap == null || !r.ApplyAppearance(s.av, s.ap, s.ia, s.bp, s.bpc, true)) r.ApplySeasonAppearance(s.bp, s.bpc);
			r.SetPet(s.pet);
			r.SetLoadout(s.lo);
			// Movement is only pushed while max health is positive, so parked or dead states do
			// not move the remote.
			if (s.mh > 0) r.Push(s.x, s.z, s.vx, s.vz, s.y, s.an, s.hp, s.mh, s.lv, -1f, .1f);
		}

		/// <summary>
		/// Requires the bound nonce to belong to the current hero, token and
		/// Activities.BindingGeneration. Switching character, re-authenticating or bumping the
		/// generation therefore stops all activity sends until the next "ready".
		/// </summary>
		static bool ActivityReady { get {
			return I && Connected && !Holding && I.roomMap == World.Map && !Game.Traveling && !string.IsNullOrEmpty(activityNonce) && Online.SignedIn && !Online.SeatLost &&
				activityHero == Online.CharId && activityAccount == Online.Token && activityBindingGeneration == Activities.BindingGeneration && !Online.LocalArtReview &&
				!ArtAssets.ValidationMode && !Game.Trial;
		} }

		/// <summary>
		/// Returns empty whenever sending is not allowed, so callers never see a nonce that the
		/// gate would reject.
		/// </summary>
		public static string SocialActivityNonce { get { return ActivityReady ? activityNonce : ""; } }
		/// <summary>
		/// Unlike ActivityReady, this needs no nonce. Being connected, reconnecting or held by
		/// shared admission is enough.
		/// </summary>
		public static bool NeedsCanonicalContractPolicy { get {
			return Online.SignedIn && !Online.LocalArtReview && !ArtAssets.ValidationMode && !Game.Trial
				&& (Connected || Reconnecting || SharedAdmissionHolding);
		} }
		/// <summary>
		/// Examples: ("enemy", 7, "abc") gives "enemy:7:abc", ("enemy", 7, null) gives "enemy:7:",
		/// and ("boss", 0) gives "boss:0". Only the contract and enemy kinds append the contract
		/// part.
		/// </summary>
		static string ActivitySourceKey(string kind, int entity, string contract = null) { return kind + ":" + entity + (kind == "contract" || kind == "enemy" ? ":" + contract : ""); }
		/// <summary>
		/// Drops the packet silently when not ready. Otherwise it stamps the bound nonce and hero
		/// onto it.
		/// </summary>
		static void ActivitySend(Net.ActivityPacket message) {
			if (!ActivityReady) return;
			message.n = activityNonce;
			message.cid = activityHero;
			I.Send(JsonUtility.ToJson(message));
		}
		/// <summary>
		/// Clearing the nonce closes ActivityReady until the next "ready". Pending drops and
		/// captures are kept.
		/// </summary>
		static void ResetActivityRoom() {
			ResetPartyXp32();
			activityNonce = ""; activityQuestSignature = ""; activityQuestAt = 0; activitySourceRequestAt = 0;
			activityBorn.Clear(); activitySources.Clear(); activityOrigin = null; activityBossActive = false; activityBossWitnessBorn = false;
		}
		/// <summary>
		/// Malformed JSON is swallowed. Only version 1 messages for the current character are
		/// handled, and "ready" is processed before the nonce check because it is what sets the
		/// nonce.
		/// </summary>
		void ActivityMessage(string raw) {
			Net.ActivityWire message;
			try { message = JsonUtility.FromJson<Net.ActivityWire>(raw); } catch { return; }
			if (message == null || message.v != 1 || !Online.SignedIn || message.cid != Online.CharId) return;
			if (message.op == "ready") {
				// Accepts nonces of 1 to 128 characters.
				if (string.IsNullOrEmpty(message.n) || message.n.Length > 128) return;
				// Pending drops are wiped and captures filtered only when the hero or token
				// changed since the last binding. A re-ready for the same hero keeps them.
				if (activityHero != Online.CharId || activityAccount != Online.Token) {
					activityDrops.Clear();
					activityCaptures.RemoveAll(x => x.hero != Online.CharId || x.account != Online.Token);
				}
				activityBindingGeneration = Activities.BindingGeneration;
				activityNonce = message.n;
				activityHero = Online.CharId;
				activityAccount = Online.Token;
				// Timers are zeroed, so the TickActivityWitness call below resends contracts at
				// once.
				activityBorn.Clear(); activitySources.Clear();
				activityQuestSignature = ""; activityQuestAt = 0; activitySourceRequestAt = 0;
				ConfigurePartyXp32(message.px, message.pxe, message.serverNow);
				TickActivityWitness(); return;
			}
			// Every remaining op must carry the currently bound nonce.
			if (!ActivityReady || message.n != activityNonce) return;
			if (message.op == "party_xp") { PartyXpMessage32(raw); return; }
			if ((message.op == "progress" || message.op == "ledger") && message.state != null) { Activities.AcceptProgress(message.state, message.op == "ledger", message.grantId); return; }
			if (message.op == "aura_progress") { VipAuraAccount05.ApplyProgress(message.progress, message.cid); return; }
			// Requires a 32-character instance. A local non-puppet enemy, or one already holding a
			// shared identity, keeps its first instance and ignores a different one.
			if (message.op == "entity" && !string.IsNullOrEmpty(message.c) && message.c.Length == 32) {
				Enemy enemy;
				Enemy.ByNet.TryGetValue(message.eid, out enemy);
				if (enemy && (!enemy.puppet || enemy.activitySharedIdentity) && enemy.activityInstance != message.c) return;
				if (enemy) {
					enemy.activityInstance = message.c; enemy.activitySharedIdentity = true; PartyXp32.Identity(enemy);
					// Drops from this enemy object in the current room that still lack a source
					// inherit the instance as their contract.
					foreach (KeyValuePair<Item, Net.ActivityDrop> d in activityDrops) {
						if (d.Value.origin.kind == "enemy" && d.Value.origin.map == roomMap && ReferenceEquals(d.Value.origin.enemy, enemy) && string.IsNullOrEmpty(d.Value.origin.source))
							d.Value.origin.contract = message.c;
					}
				} else {
					// Without a live enemy, the instance is resolved through the enemy reference
					// recorded on pending drops.
					PartyXp32.MissingIdentity(message.eid, message.c);
					BindUnresolvedActivityEnemy(message.eid, message.c, null);
				}
				return;
			}
			if (message.op == "source" && !string.IsNullOrEmpty(message.sid) && message.sid.Length <= 160 &&
				(message.sk == "enemy" || message.sk == "rift" || message.sk == "boss" || message.sk == "contract" || message.sk == "absolution")) {
				// At 2048 entries the whole source map is wiped instead of evicting single
				// entries.
				if (activitySources.Count >= 2048) activitySources.Clear();
				activitySources[ActivitySourceKey(message.sk, message.eid, message.c)] = message.sid;
				if (message.sk == "enemy" && !string.IsNullOrEmpty(message.c)) BindUnresolvedActivityEnemy(message.eid, message.c, message.sid);
				// A boss source ends the boss encounter, so the next
				// ActivityEncounterStart("boss") starts fresh.
				if (message.sk == "boss") activityBossActive = false;
				// Flushes at once so drops that were waiting on this source go out without waiting
				// for the next tick.
				FlushActivityDrops();
				Activities.RefreshSoon(); return;
			}
			if (message.op == "loot" && message.ok == 1) {
				activityRemove.Clear();
				// Keys are collected first because the dictionary cannot be modified while it is
				// being enumerated.
				foreach (KeyValuePair<Item, Net.ActivityDrop> p in activityDrops) if (p.Value.id == message.id) activityRemove.Add(p.Key);
				foreach (Item it in activityRemove) activityDrops.Remove(it);
				Activities.RefreshSoon(); return;
			}
			// Builds the same "slot:id;" signature that TickActivityWitness compares against. A
			// null entry, or a registered unfinished balance v2/v3 quest that is not yet
			// registered, leaves the signature empty so the contracts are resent.
			if (message.op == "contracts" && message.ok == 1 && message.qs != null) {
				string sig = "";
				bool complete = true;
				foreach (Net.ActivityQuestWire w in message.qs) {
					if (w == null) { complete = false; continue; }
					sig += w.s + ":" + w.c + ";";
					Game.AcceptContractPolicy(w.c, w.bv, w.bm, w.bl, w.bc, w.br, w.bx, w.bq);
					Game.Quest registered = Game.Quests.Find(x => x.activityId == w.c);
					if (registered != null && !registered.done && (registered.balanceVersion == 2 || registered.balanceVersion == 3) && !registered.balanceRegistered) complete = false;
				}
				activityQuestSignature = complete ? sig : ""; return;
			}
			// A pending capture is removed only when every field echoed by the server matches it.
			if (message.op == "capture" && message.ok == 1 && !string.IsNullOrEmpty(message.id))
				activityCaptures.RemoveAll(x => x.id == message.id && x.hero == activityHero && x.account == activityAccount && x.wild == message.wi && (int)x.map == message.mp && x.species == message.species && x.shiny == (message.sh == 1));
		}
		/// <summary>
		/// Drops for this entity in the current room without a contract must all reference one
		/// non-null enemy object, or nothing is bound. For example, two drops from entity 5 both
		/// pointing at enemy A resolve to A, while drops pointing at A and B abort.
		/// </summary>
		static void BindUnresolvedActivityEnemy(int entity, string instance, string source) {
			Enemy resolved = null; bool any = false;
			foreach (KeyValuePair<Item, Net.ActivityDrop> p in activityDrops) {
				Net.ActivityOrigin o = p.Value.origin;
				if (o.kind != "enemy" || o.entity != entity || o.map != I.roomMap || !string.IsNullOrEmpty(o.contract)) continue;
				if (ReferenceEquals(o.enemy, null) || (any && !ReferenceEquals(o.enemy, resolved))) return;
				resolved = o.enemy; any = true;
			}
			if (!any) return;
			Enemy live;
			// A different live enemy now holding this net id means the stored reference is stale,
			// so nothing is bound.
			if (Enemy.ByNet.TryGetValue(entity, out live) && !ReferenceEquals(live, resolved)) return;
			// Same first-instance-wins rule as the "entity" op.
			if (!resolved.puppet || resolved.activitySharedIdentity) {
				if (resolved.activityInstance != instance) return;
			}
			resolved.activityInstance = instance;
			resolved.activitySharedIdentity = true;
			// The second pass matches drops by enemy reference rather than entity id. A source
			// only overwrites when one was supplied.
			foreach (KeyValuePair<Item, Net.ActivityDrop> p in activityDrops) {
				Net.ActivityOrigin o = p.Value.origin;
				if (o.kind != "enemy" || o.map != I.roomMap || !ReferenceEquals(o.enemy, resolved) || !string.IsNullOrEmpty(o.contract)) continue;
				o.contract = instance;
				if (!string.IsNullOrEmpty(source)) o.source = source;
			}
		}
		/// <summary>
		/// Rebuilds contract wires at most once per second and assigns a 32-hex activityId to any
		/// quest lacking one. It then flushes drops and resends captures.
		/// </summary>
		public static void TickActivityWitness() {
			if (!ActivityReady) return;
			if (Time.unscaledTime >= activityQuestAt) {
				List<Net.ActivityQuestWire> wires = new List<Net.ActivityQuestWire>(3);
				string sig = "";
				for (int i = 0; i < Game.Quests.Count && i < 3; i++) {
					Game.Quest q = Game.Quests[i];
					if (string.IsNullOrEmpty(q.activityId)) q.activityId = Guid.NewGuid().ToString("N");
					Game.PrepareContractRegistration(q);
					wires.Add(new Net.ActivityQuestWire { s = i, k = (int)q.kind, e = (int)q.enemy, g = q.goal, c = q.activityId, bv = q.balanceVersion,
						bm = q.balanceVersion == 2 || q.balanceVersion == 3 ? q.sourceMap.ToString() : null, bl = q.sourceLevel, bc = q.createdLevel, br = q.rewardLevel });
					sig += i + ":" + q.activityId + ";";
				}
				// Nothing is sent with fewer than three quests, or when the signature equals the
				// last one acknowledged.
				if (wires.Count == 3 && sig != activityQuestSignature) ActivitySend(new Net.ActivityContractsPacket { op = "contracts", qs = wires.ToArray() });
				activityQuestAt = Time.unscaledTime + 1f;
			}
			FlushActivityDrops();
			// Iterates backwards so RemoveAt does not skip entries.
			for (int i = activityCaptures.Count - 1; i >= 0; i--) {
				Net.ActivityCapturePending c = activityCaptures[i];
				// Captures expire after 600 s or on a hero or token change. Otherwise they are
				// resent every 3 s until acknowledged, and sent=-100 makes the first tick send at
				// once.
				if (c.hero != Online.CharId || c.account != Online.Token || Time.unscaledTime - c.made > 600f) { activityCaptures.RemoveAt(i); continue; }
				if (Time.unscaledTime - c.sent >= 3f) {
					ActivitySend(new Net.ActivityCapturePacket { op = "capture", id = c.id, wi = c.wild, species = c.species, sh = c.shiny ? 1 : 0, mp = (int)c.map });
					c.sent = Time.unscaledTime;
				}
			}
		}
		/// <summary>
		/// Clearing the signature and timer forces the contracts to be resent immediately.
		/// </summary>
		public static void ActivityContractsChanged() { activityQuestSignature = ""; activityQuestAt = 0; TickActivityWitness(); }
		/// <summary>
		/// Returns false without sending unless the kind is chest or fortune, the id passes
		/// SharedLootClientState.Id, and both coordinates are finite and within ±4096.
		/// </summary>
		public static bool SendSharedInteraction(string kind, string id, Vector3 at) {
			if (!ActivityReady || !CoreSharedLoot.Available || (kind != "chest" && kind != "fortune") || !SharedLootClientState.Id(id) ||
				!float.IsFinite(at.x) || !float.IsFinite(at.z) || Mathf.Abs(at.x) > 4096f || Mathf.Abs(at.z) > 4096f) return false;
			ActivitySend(new Net.ActivityInteractionPacket { op = kind, id = id, x = R2(at.x), z = R2(at.z) });
			return true;
		}
		/// <summary>
		/// A boss start is ignored while one is already active. Otherwise it re-arms the boss
		/// snapshot, and any kind drops its entity-0 source so a previous encounter's source is not
		/// reused.
		/// </summary>
		static void ActivityEncounterStart(string kind) {
			if (kind == "boss") {
				if (activityBossActive) return;
				activityBossActive = true;
				activityBossWitnessBorn = false;
			}
			activitySources.Remove(ActivitySourceKey(kind, 0, null));
		}
		static void ActivityBossReset() { activityBossActive = activityBossWitnessBorn = false; activitySources.Remove(ActivitySourceKey("boss", 0, null)); }
		/// <summary>
		/// The boss snapshot is sent once per encounter, before the first damage. The flag is set
		/// only if emission succeeds, so a failed attempt retries on the next hit.
		/// </summary>
		public static void BeforeActivityBossDamage(Boss boss) {
			if (!ActivityReady || !boss || boss.Replica || boss.dead || boss.hp <= 0 || activityBossWitnessBorn) return;
			if (boss.EmitActivitySnapshot()) activityBossWitnessBorn = true;
		}
		/// <summary>
		/// Hits are reported only after the snapshot and only for positive finite damage.
		/// Non-personal hits are attributed to a validated peer id, taken from source or else
		/// HandFrom.
		/// </summary>
		public static void AfterActivityBossDamage(Boss boss, float damage, bool personal, string source = null, bool isDot = false) {
			if (!ActivityReady || !boss || boss.Replica || !activityBossWitnessBorn || damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return;
			Net.ActivityBossHitPacket a = new Net.ActivityBossHitPacket { op = "bosshit", d = damage, hp = Mathf.Max(0, boss.hp), p = personal ? 1 : 0, by = personal ? "" : ActivityPeer(source ?? HandFrom), dot = isDot ? 1 : 0 };
			ActivityHoneyEvidence(a, boss.Pos);
			ActivitySend(a);
		}
		public static void BeforeActivityEnemyDamage(Enemy enemy) {
			// The snapshot goes out once per net id until activityBorn is cleared by "ready" or a
			// room reset.
			if (!ActivityReady || !enemy || enemy.PersonalLootSource || enemy.puppet || enemy.dead || enemy.hp <= 0 || enemy.netId == 0 || activityBorn.Contains(enemy.netId)) return;
			List<float> v = new List<float>(12); PackEnemy(v, enemy, enemy.NetCodeOf(), Time.unscaledTime);
			I.Send(JsonUtility.ToJson(EnemyPacket(v.ToArray(), Time.unscaledTime))); activityBorn.Add(enemy.netId);
		}
		public static void AfterActivityEnemyDamage(Enemy enemy, float damage, bool personal, string source = null, bool isDot = false) {
			if (!ActivityReady || !enemy || enemy.PersonalLootSource || enemy.puppet || enemy.netId == 0 || damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return;
			// c carries activityInstance, which is only set by an "entity" message or drop-based
			// binding.
			Net.ActivityHitPacket a = new Net.ActivityHitPacket { op = "hit", eid = enemy.netId, c = enemy.activityInstance, d = damage, hp = Mathf.Max(0, enemy.hp), p = personal ? 1 : 0, by = personal ? "" : ActivityPeer(source ?? HandFrom), dot = isDot ? 1 : 0 };
			ActivityHoneyEvidence(a, enemy.Pos);
			ActivitySend(a);
		}
		/// <summary>
		/// The honey fields stay untouched unless shared loot is available and WorldGen reports
		/// evidence at the position.
		/// </summary>
		static void ActivityHoneyEvidence(Net.ActivityHoneyPacket packet, Vector3 position) {
			string identity; int quality; float x, z, remaining, magnitude;
			if (!CoreSharedLoot.Available || !WorldGen.TrySharedHoneyEvidence(position, out identity, out quality, out x, out z, out remaining, out magnitude)) return;
			packet.hpId = identity; packet.hq = quality; packet.hx = x; packet.hz = z; packet.hr = remaining; packet.ht = magnitude;
		}
		/// <summary>
		/// Accepts exactly 8 lowercase hex characters: "0a1b2c3d" is kept, while "0A1B2C3D" or a
		/// 7-character value yields "".
		/// </summary>
		static string ActivityPeer(string value) {
			if (value == null || value.Length != 8) return "";
			foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return "";
			return value;
		}
		/// <summary>
		/// Tries the hit's own source first, then HandFrom, then the local id if the local player
		/// dealt the hit.
		/// </summary>
		public static string ActivitySourceOf(Hit hit) {
			string s = ActivityPeer(hit.activitySource);
			if (s.Length > 0) return s;
			s = ActivityPeer(HandFrom);
			if (s.Length > 0) return s;
			return hit.source == Player.I ? ActivityPeer(MyId) : "";
		}
		public static bool ActivitySourceIsLocal(string source) { return !string.IsNullOrEmpty(source) && (source == MyId || WasMine(source)); }
		public static void ActivityCapture(int wildId, int species, bool shiny) {
			// At most 16 captures are pending, and the species must index into Pets. The tick
			// right after the add sends the new capture immediately.
			if (!Online.SignedIn || Online.CharId <= 0 || wildId <= 0 || species < 0 || species >= Pets.Count || activityCaptures.Count >= 16) return;
			activityCaptures.Add(new Net.ActivityCapturePending { id = Guid.NewGuid().ToString("N"), wild = wildId, species = species, shiny = shiny,
				hero = Online.CharId, account = Online.Token, map = World.Map, made = Time.unscaledTime, sent = -100 });
			TickActivityWitness();
		}
		public static IDisposable ActivityLootScope(string kind, int entity = 0, string contract = null, bool sharedSource = false) { return new Net.ActivityScope(kind, entity, contract, sharedSource); }
		public static bool SharedLootScopeRequired { get { return activityOrigin != null && activityOrigin.shared; } }
		/// <summary>
		/// Skipped for shared scopes, duplicates, missing scope, not-ready state, the 128-drop cap,
		/// and unsupported kinds. The origin is copied so later scope changes do not alter it, and
		/// its source may still be unknown here.
		/// </summary>
		public static void TrackActivityDrop(Item item) {
			if (item == null || SharedLootScopeRequired || activityDrops.ContainsKey(item) || activityOrigin == null || !ActivityReady || activityDrops.Count >= 128 ||
				(activityOrigin.kind != "enemy" && activityOrigin.kind != "rift" && activityOrigin.kind != "boss" && activityOrigin.kind != "contract" && activityOrigin.kind != "absolution")) return;
			Net.ActivityOrigin o = new Net.ActivityOrigin { kind = activityOrigin.kind, entity = activityOrigin.entity, contract = activityOrigin.contract, hero = activityOrigin.hero, map = activityOrigin.map, enemy = activityOrigin.enemy };
			activitySources.TryGetValue(ActivitySourceKey(o.kind, o.entity, o.contract), out o.source);
			activityDrops[item] = new Net.ActivityDrop { id = Guid.NewGuid().ToString("N"), origin = o, made = Time.unscaledTime, sent = -100 };
			// Asks for an absolution source only once per entity value, tracked in
			// activityAbsolutionAsked.
			if (o.kind == "absolution" && string.IsNullOrEmpty(o.source) && activityAbsolutionAsked != o.entity) { activityAbsolutionAsked = o.entity; ActivitySend(new Net.ActivityAbsolutionPacket { op = "absolution", cy = o.entity }); }
		}
		/// <summary>
		/// Only the first record for a tracked item counts, because collected blocks later calls.
		/// Gold is clamped to at least 0.
		/// </summary>
		public static void RecordActivityDrop(Item item, int disposition, int gold = 0) {
			Net.ActivityDrop drop;
			if (item == null || !activityDrops.TryGetValue(item, out drop) || drop.collected) return;
			drop.item = CharSave.PackActivityItem(item);
			drop.disposition = disposition; drop.gold = Mathf.Max(0, gold); drop.collected = true; FlushActivityDrops();
		}
		/// <summary>
		/// Drops for another hero, or older than 600 s, are removed. Uncollected drops, drops from
		/// another room and drops sent under 3 s ago are skipped.
		/// </summary>
		static void FlushActivityDrops() {
			if (!ActivityReady) return;
			activityRemove.Clear();
			List<Net.ActivitySourceWire> wanted = null;
			foreach (KeyValuePair<Item, Net.ActivityDrop> pair in activityDrops) {
				Net.ActivityDrop drop = pair.Value;
				// Example: a drop made at t=100 is discarded once t exceeds 700.
				if (drop.origin.hero != Online.CharId || Time.unscaledTime - drop.made > 600f) { activityRemove.Add(pair.Key); continue; }
				if (!drop.collected || drop.origin.map != I.roomMap || Time.unscaledTime - drop.sent < 3f) continue;
				if (string.IsNullOrEmpty(drop.origin.source)) activitySources.TryGetValue(ActivitySourceKey(drop.origin.kind, drop.origin.entity, drop.origin.contract), out drop.origin.source);
				// A drop without a source joins a request list of up to 16 distinct kind, entity
				// and contract triples. The list is sent at most once per 5 s.
				if (string.IsNullOrEmpty(drop.origin.source)) {
					if (Time.unscaledTime >= activitySourceRequestAt) {
						if (wanted == null) wanted = new List<Net.ActivitySourceWire>(16);
						if (wanted.Count < 16 && !wanted.Exists(x => x.sk == drop.origin.kind && x.eid == drop.origin.entity && x.c == drop.origin.contract))
							wanted.Add(new Net.ActivitySourceWire { sk = drop.origin.kind, eid = drop.origin.entity, c = drop.origin.contract });
					}
					continue;
				}
				ActivitySend(new Net.ActivityLootPacket { op = "loot", id = drop.id, sid = drop.origin.source, c = drop.origin.contract, dk = drop.disposition, gold = drop.gold, it = drop.item });
				drop.sent = Time.unscaledTime;
			}
			foreach (Item item in activityRemove) activityDrops.Remove(item);
			if (wanted != null && wanted.Count > 0) { ActivitySend(new Net.ActivitySourcesPacket { op = "sources", srcs = wanted.ToArray() }); activitySourceRequestAt = Time.unscaledTime + 5f; }
		}
		/// <summary>
		/// Party XP stays valid only while the account, hero, token, seat, nonce, binding
		/// generation and map all match the snapshot taken in ConfigurePartyXp32.
		/// </summary>
		static bool PartyXpBindingCurrent32 { get { return partyXpEnabled32 && Online.Account != null && Online.Account.id == partyXpAccount32 && Online.CharId == partyXpHero32 &&
			Online.Token == partyXpToken32 && Online.Seat == partyXpSeat32 && activityNonce == partyXpNonce32 && Activities.BindingGeneration == partyXpGeneration32 && World.Map == partyXpMap32; } }
		internal static bool PartyXpReady32 { get {
			bool v = PartyXpBindingCurrent32;
			// Reading this property resets party XP as a side effect once the binding goes stale.
			if (!v && partyXpEnabled32) ResetPartyXp32();
			return v && ActivityReady;
		} }
		internal static string PartyXpEpoch32 { get { return partyXpEpoch32; } }
		/// <summary>
		/// Estimates server time in ms. With clock 1,000,000 captured at realtime 50.0, a read at
		/// 52.5 gives 1,002,500, and Max stops a negative elapsed time.
		/// </summary>
		internal static long PartyXpServerNow32 { get { return partyXpClock32 + (long)(Math.Max(0.0, Time.realtimeSinceStartupAsDouble - partyXpClockAt32) * 1000.0); } }
		static void ConfigurePartyXp32(int capability, string epoch, long serverNow) {
			// A repeat "ready" with the same epoch and nonce keeps the existing clock.
			if (capability == 1 && PartyXpBindingCurrent32 && epoch == partyXpEpoch32 && activityNonce == partyXpNonce32) return;
			ResetPartyXp32();
			// Enabled only when every binding input is present and the epoch passes
			// PartyXp32.Epoch.
			if (capability != 1 || !PartyXp32.Epoch(epoch) || serverNow < 1 || Online.Account == null || Online.CharId <= 0 || string.IsNullOrEmpty(activityNonce) || string.IsNullOrEmpty(Online.Token) || string.IsNullOrEmpty(Online.Seat)) return;
			partyXpEnabled32 = true; partyXpEpoch32 = epoch; partyXpNonce32 = activityNonce; partyXpToken32 = Online.Token; partyXpSeat32 = Online.Seat;
			partyXpHero32 = Online.CharId; partyXpAccount32 = Online.Account.id; partyXpGeneration32 = Activities.BindingGeneration; partyXpMap32 = World.Map;
			partyXpClock32 = serverNow; partyXpClockAt32 = Time.realtimeSinceStartupAsDouble;
		}
		static void ResetPartyXp32() {
			partyXpEnabled32 = false; partyXpNonce32 = partyXpEpoch32 = partyXpToken32 = partyXpSeat32 = null;
			partyXpHero32 = partyXpAccount32 = partyXpGeneration32 = 0; partyXpClock32 = 0; PartyXp32.Reset();
		}
		static void PartyXpMessage32(string raw) {
			// Raw input is capped at 2048 characters, and every signal field must match the
			// current binding.
			if (!PartyXpReady32 || raw == null || raw.Length > 2048) return;
			PartyXpSignal32 signal;
			try { signal = JsonUtility.FromJson<PartyXpSignal32>(raw); } catch { return; }
			if (signal == null || signal.t != "av" || signal.op != "party_xp" || signal.v != 1 || signal.cid != partyXpHero32 || signal.n != partyXpNonce32 || signal.pxe != partyXpEpoch32) return;
			PartyXp32.Accept(signal, partyXpAccount32, partyXpHero32, true, null);
		}
		void SharedLootMessage(string raw) { CoreSharedLoot.RoomMessage(raw); }
		public static void ObserveSharedLootSources() {
			// Observes only while connected to a room whose map matches the current world map.
			if (!I || !Connected || !CoreSharedLoot.Available || I.roomMap != World.Map) return;
			SharedLootInteractions.ObserveWorld();
			foreach (Enemy e in Enemy.Active) if (e && !e.dead) e.ObserveSharedLoot();
			if (Boss.I && Boss.I.InFight) Boss.I.ObserveSharedLoot();
			if (Rift.Current) Rift.Current.ObserveSharedLoot();
			foreach (DepthsChest c in DepthsChest.All) if (c) c.ObserveSharedLoot();
			foreach (Shrine s in Shrine.All) if (s) s.ObserveSharedFortune();
		}
		public static bool SharedLootRequired { get { return I && !Online.Guest && Online.SignedIn && (I.sharedAdmission.RequiresShared || SharedLootInteractions.WorldObserved); } }
		public static bool SharedAdmissionHolding { get {
			// Any excluded state returns false. Otherwise the admission object decides from world
			// observation, connection state and activity readiness.
			if (!I || !Player.I || Online.Guest || !Online.SignedIn || Online.SeatLost || Game.ChoosingClass || Game.Traveling || Game.Trial || ArtAssets.ValidationMode || Online.LocalArtReview || !SharedRoomSpace(World.Map, Player.I.Pos)) return false;
			return I.sharedAdmission.HoldSimulation(SharedLootInteractions.WorldObserved, Connected, ActivityReady && CoreSharedLoot.Available);
		} }
		bool SharedRoomAdmitted() {
			bool guest = Online.Guest || !Online.SignedIn;
			// The sign-in notice is shown only once, guarded by sharedGuestNotice.
			if (guest && !sharedGuestNotice && Player.I && !Game.ChoosingClass && !Game.Trial) { sharedGuestNotice = true; AddChat(null, "Sign in to an account to play online.", false, true); }
			return sharedAdmission.Ready(guest, Online.Token, Online.CharId, Online.Seat);
		}
		void SharedRoomRejected(string error) {
			// When Reject returns false, nothing happens. Otherwise each notice appears once
			// before disconnecting.
			if (!sharedAdmission.Reject(error)) return;
			if (error == "update_required" && !sharedUpdateNotice) { sharedUpdateNotice = true; AddChat(null, "Update DrariRa to play online.", false, true); }
			if (error == "signin_required" && !sharedGuestNotice) { sharedGuestNotice = true; AddChat(null, "Sign in to an account to play online.", false, true); }
			Disconnect();
		}
		public static void SharedSessionRestored(string token, int charId, string seat) {
			// Restores admission only when the token, character and seat all match the current
			// session.
			if (!I || Online.Guest || !Online.SignedIn || Online.Token != token || Online.CharId != charId || Online.Seat != seat) return;
			I.sharedAdmission.Restored();
		}
	}
}
