using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
	// ---------------------------------------------------------------- PLANTED BLADES
	// a Prop, not an enemy: it stands where its keeper planted it, faces the way it was planted, breaks when a
	// player swings at it, and leaves the world when its keeper is gone or its ring's night ends
	public sealed class ElyPlantedBlade : Unit
	{
		public int keeper;          // the Enemy.NetId of the blade's keeper
		/// <summary>
		/// Slots run 0..3 because SlotFor builds a 4-bit mask from them.
		/// </summary>
		public int slot;            // 0..3 per keeper; the NEW blade wins a taken slot
		public int id;              // stable within keeper/slot, for the message that breaks one specific blade
		internal Enemy keeperRef;   // the owner holds this, everyone else has null and resolves lazily from the
		                            // same NetId once their own pool has the keeper
		internal bool resolved;     // has this client confirmed the keeper exists?
		internal bool sawNight;     // the ring's night has been its night
		internal float plantedAt, nextCheck;
		internal Vector3 at;
		internal float yaw;
		internal Transform look;

		internal float toppleT = -1f;   // >=0 while the blade is toppling

		public override bool Damage(Hit h)
		{
			// Ghosts are turned away before any other check, so they never trigger a break or its
			// network message.
			if (Ghosts.Is(h.source)) return false;      // a ghost must not break blades
			// Damage over time and toppling or hidden blades are ignored; one direct player hit is
			// enough to break it.
			if (dead || !gameObject.activeSelf || toppleT >= 0f || h.isDot) return false;
			if (!h.source || h.source.team != Team.Player) return false;
			ElyPlantedBlades.Break(this, true);
			return true;
		}
	}

	public static class ElyPlantedBlades
	{
		public const int PropPlanted = 4;   // a plant: right=at, angle=yaw, length=slot, radius=0
		public const int PropShard = 5;     // a burning shard: right=at, length=slot, radius=r*10, seconds=life

		private const int Max = 32;
		private static readonly ElyPlantedBlade[] pool = new ElyPlantedBlade[Max];
		private static readonly List<ElyPlantedBlade> live = new List<ElyPlantedBlade>(Max);
		private static int nextId = 1;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Register()
		{
			ElyWorks.RegisterProp(PropPlanted, OnProp);
			ElyWorks.RegisterProp(PropShard, ElyBladeHazards.OnProp);
		}

		public static int Count { get { Prune(); return live.Count; } }
		public static ElyPlantedBlade At(int i) { return i >= 0 && i < live.Count ? live[i] : null; }

		/// <summary>
		/// Walks backwards so RemoveAt does not skip the entry that slides into the freed index.
		/// </summary>
		private static void Prune() { for (int i = live.Count - 1; i >= 0; i--) if (!live[i] || live[i].dead) live.RemoveAt(i); }

		// the slots a keeper's live blades hold right now (a toppling blade has already freed its slot)
		public static int CountOf(int keeper)
		{
			Prune();
			int n = 0;
			for (int i = 0; i < live.Count; i++) if (live[i].keeper == keeper && live[i].toppleT < 0f) n++;
			return n;
		}

		// the slot the keeper's NEXT blade takes: a free one if there is, else the keeper's oldest
		public static int SlotFor(int keeper)
		{
			Prune();
			// With all four slots held the oldest planting is reused, e.g. slots planted at 5s,
			// 9s, 2s and 7s give slot 2 (planted at 2s).
			int mask = 0; float oldest = float.MaxValue; int who = 0;
			for (int i = 0; i < live.Count; i++)
			{
				var b = live[i];
				if (b.keeper != keeper || b.toppleT >= 0f) continue;
				mask |= 1 << b.slot;
				if (b.plantedAt < oldest) { oldest = b.plantedAt; who = b.slot; }
			}
			// A free slot always wins over replacing the oldest.
			for (int s = 0; s < 4; s++) if ((mask & (1 << s)) == 0) return s;
			return who;
		}

		private static ElyPlantedBlade Find(int keeper, int slot)
		{
			for (int i = 0; i < live.Count; i++)
			{
				var b = live[i];
				if (b && !b.dead && b.keeper == keeper && b.slot == slot && b.toppleT < 0f) return b;
			}
			return null;
		}

		public static ElyPlantedBlade ById(int id)
		{
			for (int i = 0; i < live.Count; i++)
			{
				var b = live[i];
				if (b && !b.dead && b.id == id && b.toppleT < 0f) return b;
			}
			return null;
		}

		// nearest living (keeper's, or any) blade within r
		public static ElyPlantedBlade NearestOf(int keeper, Vector3 p, float r) { return Nearest(keeper, p, r); }
		/// <summary>
		/// Keeper 0 means any keeper, since Nearest skips the keeper filter for 0.
		/// </summary>
		public static ElyPlantedBlade NearestAny(Vector3 p, float r) { return Nearest(0, p, r); }

		private static ElyPlantedBlade Nearest(int keeper, Vector3 p, float r)
		{
			// Starts at r squared, so a blade exactly r away still counts and anything farther
			// never does.
			ElyPlantedBlade best = null; float bestD = r * r;
			for (int i = 0; i < live.Count; i++)
			{
				var b = live[i];
				if (!b || b.dead || b.toppleT >= 0f) continue;
				if (keeper != 0 && b.keeper != keeper) continue;
				float dx = b.at.x - p.x, dz = b.at.z - p.z, d = dx * dx + dz * dz;
				if (d <= bestD) { bestD = d; best = b; }
			}
			return best;
		}

		public static ElyPlantedBlade Plant(int keeper, int slot, Vector3 p, float yaw, Enemy keeperRef, bool send)
		{
			if (World.Map != MapId.Elysium) return null;
			var root = ElyBladesRunner.Root;
			if (!root) return null;
			Prune(); slot = Mathf.Clamp(slot, 0, 3);
			// Topples the old blade before the pool search so its instance is freed and can be
			// handed back for the new one.
			var same = Find(keeper, slot);              // a re-plant of the same keeper+slot crumbles the OLD one
			if (same) Topple(same, true);               // (no two share a slot)
			ElyPlantedBlade b = null;
			// A slot is free when never built or hidden; with all 32 in use the plant fails and
			// returns null.
			for (int i = 0; i < Max; i++) if (!pool[i] || !pool[i].gameObject.activeSelf) { b = Make(i, root); break; }
			if (!b) return null;
			// Blades always stand at y=0, matching the mesh being authored with the ground at y=0.
			p.y = 0f;
			b.keeper = keeper; b.slot = slot; b.id = nextId++;
			// Only a plant with a known keeper starts resolved; the rest wait for Tick to find the
			// keeper before they can topple on its death.
			b.keeperRef = keeperRef; b.resolved = keeperRef;
			// Records whether it was planted during its ring's night, so the next day can topple
			// it.
			b.sawNight = ElyClock.Night(p);
			b.plantedAt = Time.time; b.toppleT = -1f; b.nextCheck = Time.time + 1f;
			b.at = p; b.yaw = yaw; b.dead = false; b.hp = b.maxHp = 1f; b.radius = 0.35f;
			// With no keeper reference the level falls back to 231.
			b.height = 1.4f; b.level = keeperRef ? keeperRef.level : 231;
			b.transform.position = p;
			b.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
			// a slight lean and roll, both derived from the yaw the sender already rolled (no extra network byte)
			b.look.localRotation = Quaternion.Euler(Mathf.Repeat(yaw * 3.1f, 14f) - 7f, 0f, Mathf.Repeat(yaw * 1.7f, 12f) - 6f);
			b.look.localScale = Vector3.one;
			b.gameObject.SetActive(true);
			live.Add(b);
			// The sub-code goes in the radius field: 0 plant, 1 broken by a hit, 2 consumed, 3 the
			// keeper's blades all go.
			if (send) Net.SendElyProp(keeper, PropPlanted, p, yaw, slot, 0, 15);
			return b;
		}

		private static ElyPlantedBlade Make(int i, Transform root)
		{
			var b = pool[i];
			if (!b)
			{
				var go = new GameObject("ElyPlantedBlade");
				go.SetActive(false); go.transform.SetParent(root, false);
				b = go.AddComponent<ElyPlantedBlade>();
				b.team = Team.Enemy; b.isProp = true; b.displayName = "Planted Blade";
				var pivot = Art.MeshObject("blade", ElyBladeArt.Blade, ElyBladeArt.BladeMats, go.transform,
					Vector3.zero, true);
				Art.AddOutline(pivot, 0.03f);
				b.look = pivot.transform;
				pool[i] = b;
			}
			return b;
		}

		// the physical break: dust + a soft sound; a hit tells the others which blade went
		public static void Break(ElyPlantedBlade b, bool byHit)
		{
			if (!b || b.dead) return;
			Fx.Burst(b.at + Vector3.up * 0.7f, Art.Hex("d4d8e2"), 8, 3.5f, 0.07f, 0.4f, 0.5f);
			Sfx.PlayAt("block", b.at, 0.35f, 0.08f);
			if (byHit)
			{
				// The keeper's owner sends the break as a Prop; any other client asks through a
				// hero-break message.
				if (OwnedHere(b)) Net.SendElyProp(b.keeper, PropPlanted, b.at, b.yaw, b.slot, 1, 15);
				else Net.SendElyHeroBreak(b.keeper, PropPlanted, b.at, b.yaw, b.slot);
			}
			Remove(b);
		}

		// the blade is used up: no effect, no sound
		public static void Consume(ElyPlantedBlade b)
		{
			if (!b || b.dead) return;
			if (OwnedHere(b)) Net.SendElyProp(b.keeper, PropPlanted, b.at, b.yaw, b.slot, 2, 15);
			Remove(b);
		}

		// every blade of one keeper: one topple, then gone
		public static void ClearKeeper(int keeper, bool send, Vector3 at)
		{
			bool any = false;
			for (int i = 0; i < live.Count; i++)
			{
				var b = live[i];
				if (!b || b.dead || b.keeper != keeper || b.toppleT >= 0f) continue;
				Topple(b, false);
				any = true;
			}
			// Keeper ids of 0 or less are never sent on the network.
			if (send && any && keeper > 0) Net.SendElyProp(keeper, PropPlanted, at, 0f, 0, 3, 15);
		}

		// leaving the map: every blade goes at once, no topple
		public static void ClearAll()
		{
			for (int i = live.Count - 1; i >= 0; i--)
			{
				var b = live[i];
				if (!b) continue;
				b.dead = true; b.hp = 0f; b.toppleT = -1f;
				b.gameObject.SetActive(false);
			}
			live.Clear();
		}

		private static bool OwnedHere(ElyPlantedBlade b)
		{
			var e = b.keeperRef;
			if (!e && Enemy.ByNet.TryGetValue(b.keeper, out var e2)) e = e2;
			// Offline, any live non-puppet keeper counts as owned here.
			return e && !e.puppet && !e.dead && (!Net.Connected || e.ownerId == Net.MyId);
		}

		private static void Topple(ElyPlantedBlade b, bool crumble)
		{
			if (!b || b.dead || b.toppleT >= 0f) return;
			if (crumble)
			{
				Fx.Burst(b.at + Vector3.up * 0.6f, Art.Hex("b8b0a0"), 6, 1.6f, 0.08f, 0.6f, 0.2f);
				Remove(b);
			}
			else b.toppleT = 0f;   // Tick owns the fall
		}

		private static void Remove(ElyPlantedBlade b)
		{
			if (!b) return;
			b.dead = true; b.hp = 0f; b.toppleT = -1f;
			b.gameObject.SetActive(false);
			live.Remove(b);
		}

		private static void OnProp(int owner, Vector3 p, float angle, int length, int radius, int seconds)
		{
			int slot = Mathf.Clamp(length, 0, 3);
			Enemy e; Enemy.ByNet.TryGetValue(owner, out e);
			switch (radius)
			{
				// A repeated plant for the same keeper and slot crumbles the old blade and
				// replaces it.
				case 0: Plant(owner, slot, p, angle, e, false); break;     // snapshot echoes are idempotent
				case 1: var b = Find(owner, slot);                         // broken by a hit, on either side
					// Only acts if the local blade is within 1.5 units (2.25 squared) of the sent
					// spot, so a blade already replaced in that slot elsewhere is left alone.
					if (b && Flat2(b.at, p) < 2.25f) Break(b, false);
					break;
				case 2: var c = Find(owner, slot);                         // consumed
					// Removed with a glow and no break sound, unlike a hit.
					if (c && Flat2(c.at, p) < 2.25f) { Fx.Glow(c.at + Vector3.up * 0.8f, Art.Hex("ffd27a"), 4, 0.3f, 1f, 0.07f, 0.5f); Remove(c); }
					break;
				case 3: ClearKeeper(owner, false, p); break;               // the keeper's blades all go
			}
		}

		private static float Flat2(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }

		public static void Tick(float dt)
		{
			float t = Time.time;
			for (int i = live.Count - 1; i >= 0; i--)
			{
				var b = live[i];
				if (!b || b.dead) { live.RemoveAt(i); continue; }
				if (b.toppleT >= 0f)             // falling: tip, shrink on the last part, free at the end
				{
					b.toppleT += dt;
					// The fall lasts 0.7s: the tip eases in as k squared up to 80 degrees, and the
					// scale holds at 1 until k=0.6, then drops to nothing (k=0.8 gives 0.5).
					float k = Mathf.Clamp01(b.toppleT / 0.7f);
					b.look.localRotation = Quaternion.Euler(k * k * 80f, 0f, 0f);
					b.look.localScale = Vector3.one * Mathf.Max(0.001f, k < 0.6f ? 1f : (1f - k) / 0.4f);
					if (k >= 1f) Remove(b);
					continue;
				}
				if (t < b.nextCheck) continue;
				// The (id & 7) * 0.05 offset spreads checks up to 0.35s apart, so blades planted
				// together are not all checked on the same frame.
				b.nextCheck = t + 1f + (b.id & 7) * 0.05f;
				// lazy keeper resolution
				if (!b.keeperRef && Enemy.ByNet.TryGetValue(b.keeper, out var e) && e) { b.keeperRef = e; b.resolved = true; }
				// A blade whose keeper was seen and is now gone or dead starts toppling; an
				// unresolved one waits.
				if (b.resolved && (!b.keeperRef || b.keeperRef.dead)) { b.toppleT = 0f; continue; }
				if (ElyClock.Night(b.at)) { b.sawNight = true; continue; }
				// Topples only once a night has been seen and it is day again, not on a blade
				// planted in daylight.
				if (b.sawNight) b.toppleT = 0f;   // a later day: the ring's clock moved past its night
			}
		}
	}

	// ---------------------------------------------------------------- BURNING SHARDS
	// a patch of burning ground with a blade standing in it; the local player standing in it takes its heat on a
	// slow tick. Every client builds its own copy from the Prop message
	public static class ElyBladeHazards
	{
		private const int Max = 12;

		private struct Hz
		{
			public bool on;
			public int owner;
			public Vector3 at;
			public float r, until, perSec, nextTick, born;
			public Transform t;
			public Transform blade;
		}

		private static readonly Hz[] hz = new Hz[Max];

		public static void Add(int owner, Vector3 c, float r, float secs, float perSec, bool send)
		{
			var root = ElyBladesRunner.Root;
			if (!root) return;
			c.y = 0f;
			// A free entry is taken first; with all 12 live the one ending soonest is reused.
			int slot = -1; float oldest = float.MaxValue;     // all live: the one ending soonest goes
			for (int i = 0; i < Max; i++)
			{
				if (!hz[i].on) { slot = i; break; }
				if (hz[i].until < oldest) { oldest = hz[i].until; slot = i; }
			}
			if (slot < 0) return;
			ref var h = ref hz[slot];
			if (!h.t)
			{
				var root2 = new GameObject("ElyBurningShard");
				root2.transform.SetParent(root, false);
				Art.MeshObject("crust", ElyBladeArt.Disc, ElyBladeArt.Crust, root2.transform, Vector3.zero, false);
				// the glowing core: a second, smaller disc just above the crust
				Art.MeshObject("hot", ElyBladeArt.Disc, ElyBladeArt.Hot, root2.transform, new Vector3(0f, 0.01f, 0f), false)
					.transform.localScale = new Vector3(0.45f, 1f, 0.45f);
				// the blade standing in it: same mesh, tilted
				var bl = Art.MeshObject("shard", ElyBladeArt.Blade, ElyBladeArt.BladeMats, root2.transform, Vector3.zero, false);
				h.blade = bl.transform;
				h.t = root2.transform;
			}
			h.on = true; h.owner = owner; h.at = c;
			// Radius is kept to 0.3..1.4 and life to 0.5..15 seconds.
			h.r = Mathf.Clamp(r, 0.3f, 1.4f); h.until = Time.time + Mathf.Clamp(secs, 0.5f, 15f);
			h.perSec = Mathf.Max(0f, perSec); h.nextTick = Time.time + 0.25f; h.born = Time.time;
			h.t.position = c;
			h.t.localScale = new Vector3(h.r, 1f, h.r);
			// Divides by r to cancel the parent's scale on X and Z, so the blade stays 0.55
			// whatever the patch size.
			h.blade.localScale = new Vector3(0.55f / h.r, 0.55f, 0.55f / h.r);
			h.blade.localRotation = Quaternion.Euler(18f, Random.value * 360f, 0f);
			h.t.gameObject.SetActive(true);
			Fx.Burst(c + Vector3.up * 0.3f, Art.Hex("ff9a34"), 6, 2.2f, 0.06f, 0.4f, 0.6f);
			// The radius goes as tenths rounded, e.g. 0.84 is sent as 8, and seconds are rounded
			// up.
			if (send) Net.SendElyProp(owner, ElyPlantedBlades.PropShard, c, 0f, 0, Mathf.RoundToInt(h.r * 10f), Mathf.CeilToInt(secs));
		}

		internal static void OnProp(int owner, Vector3 p, float angle, int length, int radius, int seconds)
		{
			Enemy o; float dps = 0f;
			// Damage comes from the owner's own dmg on this client; with no known owner dps stays
			// 0 and the patch only shows.
			if (Enemy.ByNet.TryGetValue(owner, out o) && o)
				dps = o.dmg * LiveConfig.F("ely.sheath.burn", 0.3f, 0.1f, 0.5f) * LiveConfig.F("ely.nightdmg", 1.1f, 1f, 1.3f);
			// Below 3 the radius is raised to 0.3, the same as Add's lower clamp.
			Add(owner, p, Mathf.Max(3, radius) / 10f, seconds, dps, false);
		}

		public static void Tick(float dt)
		{
			float t = Time.time;
			bool hereStand = Player.I && !Player.I.dead && !Player.I.ghost;
			for (int i = 0; i < Max; i++)
			{
				if (!hz[i].on) continue;
				if (!hz[i].t) { hz[i].on = false; continue; }
				if (t >= hz[i].until) { hz[i].on = false; hz[i].t.gameObject.SetActive(false); continue; }
				// a few rising sparks over the patch (sparse, cheap)
				if (Random.value < dt * 3f) Fx.Glow(hz[i].at + Vector3.up * 0.15f, Art.Hex("ff9a34"), 1, hz[i].r * 0.6f,
					0.6f, 0.05f, 0.5f);
				// Only the local player is hurt, and at most every 0.5s, for half the per-second
				// amount, e.g. perSec 6 gives 3 per tick.
				if (!hereStand || t < hz[i].nextTick || hz[i].perSec <= 0f) continue;
				var mine = Player.I.Pos - hz[i].at; mine.y = 0f;
				// Adds half the player's radius, so standing at the edge still counts.
				float rr = hz[i].r + Player.I.radius * 0.5f;
				if (mine.sqrMagnitude > rr * rr) continue;
				hz[i].nextTick = t + 0.5f;
				Enemy o; Enemy.ByNet.TryGetValue(hz[i].owner, out o);
				Player.I.Damage(new Hit { amount = hz[i].perSec * 0.5f, source = o ? o : null, dir = mine,
					knock = 0f, element = Element.Fire });
			}
		}
	}

	// ---------------------------------------------------------------- FLYING CARDS
	// pooled blade pieces in the air, using the blade mesh. mode 0 stand (hold, shrink out), 1 drop (gravity,
	// spin, settle), 2 fly (an arc from A to B while its telegraph lives)
	public static class ElyBladeCards
	{
		private const int Max = 16;

		private struct Card
		{
			public bool on;
			public int mode;
			public Transform t;
			public float age, life, scale, yaw;
			public float h;
			public Vector3 a, b, v;
			public Telegraph follow;    // the card flies only while this telegraph is alive
		}

		private static readonly Card[] cards = new Card[Max];

		private static int Take()
		{
			var root = ElyBladesRunner.Root;
			if (!root) return -1;
			int slot = -1; float oldest = -1f;
			for (int i = 0; i < Max; i++)
			{
				if (!cards[i].on) { slot = i; break; }
				// With all cards busy the oldest by age is reused.
				if (cards[i].age > oldest) { oldest = cards[i].age; slot = i; }
			}
			if (slot < 0) return -1;
			if (!cards[slot].t)
			{
				var go = Art.MeshObject("ElyBladeCard", ElyBladeArt.Blade, ElyBladeArt.BladeMats, root, Vector3.zero, false);
				cards[slot].t = go.transform;
			}
			return slot;
		}

		// a standing card at rest that shrinks out at the end of its life
		public static void Stand(Vector3 at, float yaw, float life, float scale)
		{
			int slot = Take();
			if (slot < 0) return;
			at.y = 0f;
			cards[slot] = new Card { on = true, mode = 0, t = cards[slot].t, age = 0f, life = life, scale = scale, yaw = yaw, a = at };
			cards[slot].t.position = at;
			cards[slot].t.rotation = Quaternion.Euler(8f, yaw, 6f);
			cards[slot].t.localScale = Vector3.one * scale;
			cards[slot].t.gameObject.SetActive(true);
		}

		public static void Spill(Vector3 from, int n)
		{
			for (int i = 0; i < n; i++)
			{
				int slot = Take();
				if (slot < 0) return;
				// Steps by about 2π/5 radians, so five cards spread evenly around, with a little
				// jitter.
				float yaw = i * 1.2566f + Random.value * 0.5f;
				Vector3 v = new Vector3(Mathf.Cos(yaw) * 1.6f, 2.2f + Random.value, Mathf.Sin(yaw) * 1.6f);
				cards[slot] = new Card { on = true, mode = 1, t = cards[slot].t, age = 0f, life = 3f,
					scale = 0.45f, a = from, v = v, yaw = yaw * 57f };
				cards[slot].t.position = from;
				cards[slot].t.localScale = Vector3.one * 0.45f;
				cards[slot].t.gameObject.SetActive(true);
			}
		}

		public static void Fly(Vector3 from, Vector3 to, float secs, float height, Telegraph follow)
		{
			int slot = Take();
			if (slot < 0) return;
			to.y = 0f;
			cards[slot] = new Card { on = true, mode = 2, t = cards[slot].t, age = 0f, life = Mathf.Max(0.2f, secs),
				scale = 0.5f, a = from, b = to, h = height, follow = follow };
			cards[slot].t.position = from;
			cards[slot].t.localScale = Vector3.one * 0.5f;
			cards[slot].t.gameObject.SetActive(true);
		}

		public static void Tick(float dt)
		{
			for (int s = 0; s < Max; s++)
			{
				if (!cards[s].on) continue;
				var tr = cards[s].t;
				if (!tr) { cards[s].on = false; continue; }
				cards[s].age += dt;
				float k = cards[s].age, life = cards[s].life;
				// A flying card vanishes as soon as its telegraph is gone, even mid-flight.
				if (k >= life || (cards[s].mode == 2 && !cards[s].follow))   // done, or the telegraph went
				{
					cards[s].on = false; tr.gameObject.SetActive(false); continue;
				}
				float shrink = Mathf.Clamp01((life - k) / 0.4f);     // the last 0.4s melt away
				switch (cards[s].mode)
				{
					case 0: // stand
						tr.localScale = Vector3.one * cards[s].scale * Mathf.Max(0.001f, shrink);
						break;
					case 1: // drop: gravity, spin, settle flat where it lands
					{
						var pos = tr.position;
						if (pos.y > 0.03f || cards[s].v.y > 0f)
						{
							cards[s].v.y -= 9.8f * dt;
							pos += cards[s].v * dt;
							if (pos.y < 0.03f) { pos.y = 0.03f; cards[s].v = Vector3.zero; }
							tr.position = pos;
							tr.rotation = Quaternion.Euler(k * 540f, cards[s].yaw, k * 200f);
						}
						else tr.rotation = Quaternion.Euler(90f, cards[s].yaw, 0f);   // settled pose
						tr.localScale = Vector3.one * cards[s].scale * Mathf.Max(0.001f, shrink);
						break;
					}
					default: // fly: an arc from a to b
					{
						float u = Mathf.Clamp01(k / life);
						var pos = Vector3.Lerp(cards[s].a, cards[s].b, u) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * cards[s].h);
						tr.position = pos;
						// The tiny upward bit keeps LookRotation from a zero vector when A and B
						// share a spot.
						tr.rotation = Quaternion.LookRotation(cards[s].b - cards[s].a + Vector3.up * 0.001f) * Quaternion.Euler(u * 720f, 0f, 0f);
						break;
					}
				}
			}
		}
	}

	// ---------------------------------------------------------------- HILTS
	// hilt spots on the flat, kept per dynamic root (a hilt is a position, not a synced object)
	public static class ElyBladeHilts
	{
		private static readonly List<Vector3> spots = new List<Vector3>(96);
		private static Transform madeFor;   // wiped on zone swap with the rest of this map's state

		public static void Add(Vector3 p)
		{
			// A new dynamic root drops the old map's spots before adding the new one.
			if (madeFor != WorldGen.DynRoot) { spots.Clear(); madeFor = WorldGen.DynRoot; }
			p.y = 0f;
			// Capped at 512; further spots are dropped silently.
			if (spots.Count < 512) spots.Add(p);
		}

		public static int Count => madeFor == WorldGen.DynRoot && madeFor ? spots.Count : 0;

		// nearest hilt spot (the map layout's own hilt included) within r on the flat
		public static bool Nearest(Vector3 from, float r, out Vector3 best)
		{
			best = from; float bestD = r * r; bool any = false;
			if (World.Map == MapId.Elysium)
			{
				// The layout's own hilt only counts on this map and is checked first.
				var old = MapLayout.ElyHilt;
				float dx = old.x - from.x, dz = old.z - from.z, dd = dx * dx + dz * dz;
				if (dd <= bestD) { bestD = dd; best = new Vector3(old.x, 0f, old.z); any = true; }
			}
			if (madeFor == WorldGen.DynRoot && madeFor)
				for (int i = 0; i < spots.Count; i++)
				{
					float dx = spots[i].x - from.x, dz = spots[i].z - from.z, dd = dx * dx + dz * dz;
					if (dd <= bestD) { bestD = dd; best = spots[i]; any = true; }
				}
			return any;
		}
	}
}
