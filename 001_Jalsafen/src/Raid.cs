/*
 * Five self-running world-event hazards, each created by a static Spawn that builds its meshes and
 * seeds the fields Update reads, then advanced by a per-frame timer until it destroys its own
 * GameObject. Four of them (all but Meteor) are parented under WorldGen.DynRoot, scan a copy of
 * Unit.All for units inside a corridor, strip or circle, and damage the player or enemies. Damage
 * scales with the zone's maxLvl, falling back to the player's level and then to a fixed level.
 * When the replica flag is set, enemies take no damage while the player still does. Meteor only
 * animates and hits nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
	// 1) Leviathan: 16-segment serpent with glowing fin spikes on every other
	//    segment arcs up out of the ground along a line, crushing what it passes.
	public class LeviathanBreach : MonoBehaviour
	{
		/// <summary>
		/// Read from WorldEvents.ReplicaSpawn when AddComponent creates the component, so the flag
		/// must be set before Spawn is called.
		/// </summary>
		public bool replica = WorldEvents.ReplicaSpawn;
		const int Segs = 16;
		const float Dur = 1.6f, Arc = 9f;
		readonly Transform[] seg = new Transform[Segs];
		/// <summary>
		/// Keeps the crush to one hit per unit for the whole breach, however many frames it stays
		/// inside the corridor.
		/// </summary>
		readonly HashSet<Unit> hit = new HashSet<Unit>();
		/// <summary>
		/// Static buffer shared by every breach, cleared before each use, so the scan walks a copy
		/// of Unit.All rather than the live collection.
		/// </summary>
		static readonly List<Unit> crushBuf = new List<Unit>();
		Vector3 o, dir;
		float len, t;
		public static void Spawn(Vector3 o, Vector3 dir, float len)
		{
			var go = new GameObject("LeviathanBreach");
			go.transform.SetParent(WorldGen.DynRoot, true);
			var x = go.AddComponent<LeviathanBreach>();
			x.o = o; x.dir = dir; x.len = len;
			var mBody = Art.Mat("rock", Art.Hex("2a5a6a"), new Color(0.05f, 0.35f, 0.4f), 0.05f);
			var gFin = Art.Mat("white", Art.Hex("8ff3ff"), new Color(0.6f, 2.4f, 2.6f), 0.05f);
			for (int i = 0; i < Segs; i++)
			{
				// Body thickness peaks near segment 5. The head gets 1 - 4.8/16 = 0.7, giving a
				// mesh scale of 0.55 + 0.7*0.8 = 1.11, and the tail (i=15) gets 0.36, giving a
				// scale of 0.84.
				float swell = 1f - Mathf.Abs(i - 4.8f) / Segs;
				var b = new MeshBuilder().Tex(32);
				b.Blob(Vector3.zero, new Vector3(1.8f, 1.8f, 2.2f) * (0.55f + swell * 0.8f), 9300 + i, 0.12f, true);
				// Segments start 20 units below the ground, so nothing shows before the first
				// Update places them.
				x.seg[i] = Art.MeshObject("seg" + i, b.Build("levSeg" + i), mBody, go.transform, Vector3.down * 20, false).transform;
				if (i % 2 == 0) HumanoidRig.Part(x.seg[i], new Vector3(0, 1.3f * (0.55f + swell * 0.8f), 0), new Vector3(0.25f, 0.9f, 0.9f), gFin, false);
			}
			// glowing eyes on the head segment
			var head = x.seg[0];
			// The eyes' forward offset reuses Dur (1.6), so changing Dur also moves the eyes.
			HumanoidRig.Part(head, new Vector3(-0.7f, 0.5f, Dur), new Vector3(0.4f, 0.3f, 0.3f), gFin, false);
			HumanoidRig.Part(head, new Vector3(0.7f, 0.5f, Dur), new Vector3(0.4f, 0.3f, 0.3f), gFin, false);
			Fx.Splash(o, 30, 9);
			ImpactFlash.Spawn(o + Vector3.up, Art.Hex("8ff3ff"), 3, 0.16f);
			Sfx.Play("roar", 0.8f, 0.08f); Sfx.Play("water", 0.9f, 0.08f); PixelCamera.Shake(0.35f);
		}
		void Update()
		{
			t += Time.deltaTime;
			var p = Player.I;
			// r is the head's travel distance. At t = Dur it reaches len + 25.6, which is past len
			// + 15*1.6, so the tail segment has also dived back under by the end.
			float r = t / Dur * (len + 25.6f);
			for (int i = 0; i < Segs; i++)
			{
				// Segments trail the head at 1.6-unit spacing (again the value of Dur). Example:
				// with len=20 and r=22.8, segment 5 sits at d=14.8.
				float d = r - i * Dur;
				// A segment that has not emerged yet, or has already passed the far end, is pinned
				// to the nearer end and hidden 20 units down.
				if (d < 0 || d > len) { seg[i].position = o + dir * Mathf.Clamp(d, 0, len) + Vector3.down * 20; continue; }
				float s = d / len;
				// Height follows half a sine, -1 at both ends and Arc-1 = 8 at the midpoint.
				var pos = o + dir * d + Vector3.up * (Mathf.Sin(s * Mathf.PI) * Arc - 1.0f);
				// This is the derivative of that height with respect to d, so the segment is
				// pitched along the arc's tangent: nose up while rising and nose down while
				// diving.
				float dArc = Mathf.Cos(s * Mathf.PI) * Arc * Mathf.PI / len;
				seg[i].position = pos;
				seg[i].rotation = Quaternion.LookRotation(dir + Vector3.up * dArc, Vector3.up);
				if (i == 0 && Random.value < 0.5f) Fx.Glow(pos, Art.Hex("bff8ff"), 2, 0.6f, -1f);
			}
			// Crush wave follows the head: each target is hit once when the head passes it
			if (r < len * 1.05f)
			{
				// The scan stops once the head is 5% past len. Before then it covers everything
				// from the origin to the head, so a unit that steps in behind the head is still
				// caught once.
				crushBuf.Clear(); crushBuf.AddRange(Unit.All);
				foreach (var u in crushBuf)
				{
					if (!u || u.dead || u.isBoss || u is TrainingDummy || hit.Contains(u) || World.InSafeZone(u.Pos)) continue;
					var w = u.Pos - o; w.y = 0;
					float along = Vector3.Dot(w, dir);
					if (along < 0 || along > r) continue;
					// Perpendicular distance from the line on the flat plane. The half-width is
					// 2.3 plus half the unit's radius, for example 2.8 for a radius of 1.
					if ((w - dir * along).magnitude > 2.3f + u.radius * 0.5f) continue;
					hit.Add(u);
					var z = World.ZoneAt(u.Pos);
					// At level 20 the damage is 15 + 20*4.5 = 105. The player takes 1.8 times
					// that, or 189.
					int lvl = z != null ? z.maxLvl : p ? p.level : 100;
					float dmg = 15 + lvl * 4.5f;
					Vector3 p2 = Vector3.Cross(Vector3.up, dir) + Vector3.up;
					// Rare enemies lose 8% of their maxHp, other enemies lose 75% of maxHp plus
					// dmg, and both stay wet for at least 5 s. A unit of another team is still
					// marked hit and splashed but takes no damage.
					if (u == (Unit)p) p.Damage(new Hit { amount = dmg * 1.8f, element = Element.Water, dir = p2, knock = 12, stun = 0.5f, unblockable = true, sfx = "" });
					else if (!replica && u.team == Team.Enemy) { u.Damage(new Hit { amount = u.rare ? u.maxHp * .08f : u.maxHp * .75f + dmg, source = p, element = Element.Water, dir = p2, knock = 14, stun = 1, unblockable = true, sfx = "" }); u.wetT = Mathf.Max(u.wetT, 5f); }
					Fx.Splash(u.Pos, 10, 5);
				}
			}
			// Edge check that fires on exactly one frame, when t crosses 0.92*Dur, splashing the
			// far end.
			if (t > Dur * 0.92f && t - Time.deltaTime <= Dur * 0.92f)
			{
				Fx.Splash(o + dir * len, 30, 9); Sfx.Play("water", 0.8f, 0.08f); PixelCamera.Shake(0.25f);
			}
			if (t > Dur + 0.2f) Destroy(gameObject);
		}
	}

	// 2) Blade Carousel: rises out of the ground under a striped canopy and spins
	//    two bladed arms three turns, striking everything they sweep.
	public class BladeCarousel : MonoBehaviour
	{
		public bool replica = WorldEvents.ReplicaSpawn;
		/// <summary>
		/// Spin is the spin duration in seconds, but it is also used as the 4.5-per-level damage
		/// factor. Rise is the rise time, but it is also the player's damage multiplier. Changing
		/// either one changes the damage too.
		/// </summary>
		const float Reach = 8.5f, Hub = 1.6f, Rise = 1.3f, Spin = 4.5f, Turns = 3;
		/// <summary>
		/// Time of each unit's last hit. A unit stays immune for 0.6 s after being struck.
		/// </summary>
		readonly Dictionary<Unit, float> lastHit = new Dictionary<Unit, float>();
		Vector3 c; float t; Transform top, arms;
		public static void Spawn(Vector3 at)
		{
			at.y = 0;
			var go = new GameObject("BladeCarousel"); go.transform.SetParent(WorldGen.DynRoot, true);
			go.transform.position = at + Vector3.down * 5;
			var x = go.AddComponent<BladeCarousel>();
			x.c = at;
			// The warning ring has radius Reach and lasts exactly the rise time.
			Telegraph.Circle(at, Reach, Rise, Art.Hex("ffd34a"), () => { }).cancelOnStun = false;
			var mGold = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.4f, 0.3f, 0.06f), 0.05f);
			var mCanopy = Art.Mat("wood", Art.Hex("c83a4a"), null, 0.05f);
			var mCap = Art.Mat("wood", Art.Hex("f0e8e0"), null, 0.05f);
			var gSteel = Art.Mat("white", Art.Hex("e8f0ff"), new Color(0.8f, 0.9f, 1.4f), 0.05f);
			// gold pole up to the canopy
			var pole = new MeshBuilder().Tex(16);
			pole.Prism(Vector3.zero, 0.35f, 0.35f, 4.2f, 8, 0, true);
			Art.MeshObject("pole", pole.Build("carouselPole"), mGold, go.transform, Vector3.zero, true);
			// striped canopy of twelve alternating wedges on top of the pole
			var canopy = new MeshBuilder().Tex(16);
			for (int i = 0; i < 12; i++)
			{
				// Wedges alternate submeshes 0 and 1, which map to mCanopy and mCap, every 30
				// degrees.
				canopy.Sub(i % 2);
				float a = i / 12f * Mathf.PI * 2;
				canopy.xf = Matrix4x4.TRS(new Vector3(0, 4.2f, 0), Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0), Vector3.one);
				canopy.Prism(new Vector3(0, 0, 0), 2.2f, 0.05f, Hub, 3, 0, true);
			}
			canopy.xf = Matrix4x4.identity;
			x.top = Art.MeshObject("canopy", canopy.Build("carouselTop"), new[] { mCanopy, mCap }, go.transform, Vector3.zero, true).transform;
			// rotating arm rack
			x.arms = new GameObject("arms").transform; x.arms.SetParent(go.transform, false);
			x.arms.localPosition = Vector3.up * 0.9f;
			for (int i = 0; i < 2; i++)
			{
				var a = new MeshBuilder().Tex(16);
				// The bar is centered at 5.05 and 6.9 long, so it spans 1.6 to 8.5, matching the
				// Hub-to-Reach hit strip.
				a.Sub(0); a.Box(new Vector3(0, 0, 5.05f), new Vector3(0.18f, 0.18f, 6.9f));
				a.Sub(1);
				for (int j = 0; j < 6; j++) a.Prism(new Vector3(0, 0, 2.2f + j * 1.15f), 0.45f, 0.02f, 0.12f, 4, Mathf.PI / 4, true);
				Art.MeshObject("arm" + i, a.Build("carouselArm" + i), new[] { mGold, gSteel }, x.arms, Vector3.zero, false)
					.transform.localRotation = Quaternion.Euler(0, i * 180f, 0);
			}
			var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = Art.Hex("ffd34a"); l.range = 14; l.intensity = 2; l.shadows = LightShadows.None;
			Sfx.Play("legendary", 0.5f, 0.08f);
		}
		void Update()
		{
			t += Time.deltaTime;
			var p = Player.I;
			float rise = Mathf.Clamp01(t / Rise);
			// The rise eases out quadratically from 5 units below. Halfway through the rise it is
			// still (1-0.25)*5 = 3.75 units down.
			transform.position = c + Vector3.down * (1 - rise * rise) * 5;
			// During the rise it only throws dust and deals no damage.
			if (t < Rise) { if (Random.value < 0.4f) Fx.Dust(c + Random.insideUnitSphere * 2f, 2, 3, new Color(0.8f, 0.7f, 0.5f, 0.8f)); return; }
			float spin = t - Rise;
			// After a 0.8 s pause the carousel sinks with a speed that grows by 8 per second each
			// second. It is destroyed 0.8 s later, at t = 1.3 + 4.5 + 1.6 = 7.4 s.
			if (spin > Spin + 0.8f)
			{
				transform.position += Vector3.down * (spin - Spin - 0.8f) * 8f * Time.deltaTime;
				if (spin > Spin + 1.6f) Destroy(gameObject);
				return;
			}
			if (spin > Spin) return;
			// Three turns in 4.5 s is 240 degrees per second. At spin 2.25 the angle is 540.
			float ang = spin / Spin * Turns * 360f;
			arms.localRotation = Quaternion.Euler(0, ang, 0);
			// The canopy turns at a quarter of the arms' rate.
			if (top) top.localRotation = Quaternion.Euler(0, ang * 0.25f, 0);
			for (int i = 0; i < 2; i++)
			{
				var dir = Quaternion.Euler(0, ang + i * 180f, 0) * Vector3.forward;
				// spark trail on the arm
				if (Random.value < 0.6f)
					Fx.Glow((c + dir * Random.Range(Hub, Reach)) + Vector3.up * 0.9f,
						Random.value < 0.5f ? Art.Hex("ffd34a") : Color.white, 1, 0.05f, 0.4f, 0.08f, 0.25f);
				foreach (var u in Unit.All.ToArray())
				{
					// Only the player and enemies can be struck.
					if (!u || u.dead || u.isBoss || u is TrainingDummy || World.InSafeZone(u.Pos) || (u != (Unit)p && u.team != Team.Enemy)) continue;
					var w = u.Pos - c; w.y = 0;
					float along = Vector3.Dot(w, dir);
					if (along < Hub || along > Reach || (w - dir * along).magnitude > 0.7f + u.radius * 0.5f) continue;
					// Each arm repeats a sweep every 1.5 s and the two arms are 0.75 s apart. The
					// 0.6 s cooldown stops repeat hits within one sweep but still allows hits from
					// the next arm.
					if (lastHit.TryGetValue(u, out float ts) && Time.time - ts < 0.6f) continue;
					lastHit[u] = Time.time;
					var z = World.ZoneAt(u.Pos);
					int lvl = z != null ? z.maxLvl : p ? p.level : 130;
					float dmg = 15 + lvl * Spin;
					Vector3 p2 = Vector3.Cross(Vector3.up, dir);
					// At level 20 the damage is 105. The player takes 136.5 plus 10.5 bleed per
					// second for 2 s. Enemy hits here are not unblockable.
					if (u == (Unit)p) p.Damage(new Hit { amount = dmg * Rise, element = Element.Physical, dir = p2, knock = 9, stun = 0, unblockable = true, bleedDps = dmg * 0.1f, bleedDur = 2, sfx = "" });
					else if (!replica && u.team == Team.Enemy) u.Damage(new Hit { amount = u.rare ? u.maxHp * .05f : u.maxHp * .45f + dmg, source = p, element = Element.Physical, dir = p2, knock = 10, stun = 0, sfx = "" });
					ImpactFlash.Spawn(u.Pos + Vector3.up, Color.white, 1, 0.08f, false);
					Sfx.Play("hit", 0.5f, 0.08f);
				}
			}
		}
	}

	// 3) Jungle Maw — mine variant. A vine stem rises and two jaws snap shut when the warning ends.
	public class JungleMaw : MonoBehaviour
	{
		public bool replica = WorldEvents.ReplicaSpawn;
		const float R = 3.2f;
		/// <summary>
		/// A non-null owner is never hurt by the snap, and it also turns off damage to enemies.
		/// </summary>
		Vector3 at; float t, warn, dmg; Unit owner; Transform jawA, jawB, stem; bool snapped;
		public static void Spawn(Vector3 at, float warn, float dmg, Unit owner = null)
		{
			at.y = 0;
			var go = new GameObject("JungleMaw"); go.transform.SetParent(WorldGen.DynRoot, true);
			go.transform.position = at;
			var x = go.AddComponent<JungleMaw>();
			x.at = at; x.warn = warn; x.dmg = dmg; x.owner = owner;
			Telegraph.Circle(at, R, warn, Art.Hex("ff4ad8"), () => { }).cancelOnStun = false;
			var mStem = Art.Mat("leaves", Art.Hex("3a9a4a"));
			var mJaw = Art.Mat("white", Art.Hex("ff6ad8"), new Color(1.4f, 0.25f, 1.1f), 0.05f);
			var st = new MeshBuilder().Tex(16);
			st.Prism(Vector3.zero, 0.7f, 0.5f, 3, 8, 0, true);
			x.stem = Art.MeshObject("stem", st.Build("mawStem"), mStem, go.transform, Vector3.down * 6, true).transform;
			// two clamping jaws hinged at the stem top
			for (int i = 0; i < 2; i++)
			{
				var b = new MeshBuilder().Tex(16);
				b.Sub(0); b.Blob(new Vector3(0, 0, 1.4f), new Vector3(2.6f, 0.6f, 1.6f), 9800 + i, 0.1f, true);
				b.Sub(1);
				for (int j = 0; j < 6; j++) b.Prism(new Vector3(-2 + j * 0.8f, 0, 0.1f), 0.18f, 0.01f, 0.7f, 4, 0, true);
				var jaw = Art.MeshObject("jaw" + i, b.Build("mawJaw" + i), new[] { mStem, mJaw }, go.transform, Vector3.down * 6, true).transform;
				if (i == 0) x.jawA = jaw; else x.jawB = jaw;
			}
		}
		void Update()
		{
			t += Time.deltaTime;
			// The stem shoots up during the window from warn-0.35 to warn-0.15. With warn=1, it
			// moves between t=0.65 and t=0.85.
			float rise = Mathf.Clamp01((t - (warn - 0.35f)) / 0.2f);
			// The jaws stay open until warn, then shut in 0.08 s.
			float open = t < warn ? 1 : Mathf.Clamp01(1f - (t - warn) / 0.08f);
			var stemTop = at + Vector3.up * Mathf.Lerp(-6f, 2.4f, rise);
			if (stem) stem.position = at + Vector3.up * Mathf.Lerp(-6f, -0.4f, rise);
			// A pitch of -20 degrees means open and -90 means clamped. jawB is mirrored by a
			// 180-degree yaw so that the two jaws close toward each other.
			if (jawA) { jawA.position = stemTop; jawA.rotation = Quaternion.Euler(-90 + open * 70f, 0, 0); }
			if (jawB) { jawB.position = stemTop; jawB.rotation = Quaternion.Euler(0, 180, 0) * Quaternion.Euler(-90 + open * 70f, 0, 0); }
			if (t > warn - 0.3f && t - Time.deltaTime <= warn - 0.3f) { Fx.Dust(at, 18, 4, new Color(0.45f, 0.35f, 0.25f, 0.9f)); Sfx.Play("trap", 0.6f, 0.08f); }
			// The snapped flag makes Snap run exactly once even if frames skip past warn.
			if (!snapped && t >= warn) { snapped = true; Snap(); }
			if (t > warn + 1.1f)
			{
				// The sinking adds f*0.3 every frame, so the drop depends on frame rate. The
				// object is destroyed at warn + 1.6.
				float f = (t - warn - 1.1f) / 0.5f;
				if (jawA) jawA.position += Vector3.down * f * 0.3f;
				if (jawB) jawB.position += Vector3.down * f * 0.3f;
				if (f >= 1) Destroy(gameObject);
			}
		}
		void Snap()
		{
			var p = Player.I;
			ImpactFlash.Spawn(at + Vector3.up * 2f, Art.Hex("ff6ad8"), 2.6f, 0.14f);
			Fx.Glow(at + Vector3.up * 2f, Art.Hex("8aff6a"), 14, 1, 2, 0.14f, 0.6f);
			Sfx.Play("boom", 0.7f, 0.08f); Sfx.Play("hit", 0.7f, 0.08f);
			if (p && (p.Pos - at).magnitude < 20) PixelCamera.Shake(0.3f);
			foreach (var u in Unit.All.ToArray())
			{
				if (!u || u.dead || u.isBoss || u is TrainingDummy || u == (Unit)owner) continue;
				var w = u.Pos - at; w.y = 0;
				// Simple radial test on the flat plane: R plus half the unit's radius.
				if (w.magnitude > R + u.radius * 0.5f) continue;
				if (u == (Unit)p) p.Damage(new Hit { amount = dmg, element = Element.Poison, dir = Vector3.up + w, knock = 6, stun = 0.5f, unblockable = true, sfx = "" });
				else if (u.team == Team.Enemy && owner == null && !replica) { u.Damage(new Hit { amount = u.rare ? u.maxHp * .1f : u.hp + 1f, source = p, element = Element.Poison, dir = Vector3.up, unblockable = true, sfx = "" }); Hud.Float(u.Pos + Vector3.up * 2, "DEVOURED", Art.Hex("ff6ad8"), 0.8f); }
			}
		}
	}

	// 4) Meteor — burning rock falling from the sky onto a point
	public class Meteor : MonoBehaviour
	{
		Vector3 from, to;
		float t, dur;
		public static void Spawn(Vector3 at, float dur)
		{
			var go = new GameObject("Meteor");
			var x = go.AddComponent<Meteor>();
			// The rock falls from 22 up along a fixed diagonal offset to 0.3 above the target
			// point.
			x.to = at + Vector3.up * 0.3f;
			x.from = at + new Vector3(-6, 22, 4);
			x.dur = dur;
			go.transform.position = x.from;
			var m = new MeshBuilder();
			m.Blob(Vector3.zero, Vector3.one * 0.5f, Random.Range(0, 999), 0.2f);
			var el = Elements.Color(Element.Fire);
			// The emission is the Fire element colour boosted 2.5 times.
			Art.Owns(Art.MeshObject("rock", m.Build("meteor"), Art.Mat("obsidian", Color.white, new Color(el.r * 2.5f, el.g * 2.5f, el.b * 2.5f)), go.transform));
			if (Player.I) Player.I.NeonTrail(go, el, 0.5f, 0.6f);
		}
		void Update()
		{
			t += Time.deltaTime;
			float p = Mathf.Clamp01(t / dur);
			// Squaring p makes the fall accelerate. Halfway through the time, the rock has covered
			// a quarter of the distance.
			transform.position = Vector3.Lerp(from, to, p * p);
			if (Random.value < 0.6f) Fx.Fire(transform.position, 1, 0.2f);
			// The meteor is purely visual and disappears on landing.
			if (p >= 1) Destroy(gameObject);
		}
	}

	// 5) Dragon Flight — 9-segment wyrm flies along a lane and breathes a 28m
	//    flame corridor, leaving burning ground fields behind.
	public class DragonFlight : MonoBehaviour
	{
		public bool replica = WorldEvents.ReplicaSpawn;
		/// <summary>
		/// The wyrm crosses 80 units in 3.2 s (25 per second) at height Alt. The flame corridor
		/// starts Lane = 14 behind mid and is 28 long, so it is centered on mid.
		/// </summary>
		const float Dur = 3.2f, Span = 40f, Alt = 9, Lane = 14;
		Transform[] seg = new Transform[9];
		Transform wingL, wingR;
		Vector3 mid, dir; float t; bool breathed;
		public static void Spawn(Vector3 mid, Vector3 dir)
		{
			var go = new GameObject("DragonFlight");
			go.transform.SetParent(WorldGen.DynRoot, true);
			var x = go.AddComponent<DragonFlight>();
			x.mid = mid; x.dir = dir;
			// The warning rectangle lasts 1.6 s, the same moment Update triggers Breath.
			Telegraph.Rect(mid - dir * Lane, dir, 28, 3.6f, 1.6f, Art.Hex("ff5a1a"), () => { }).cancelOnStun = false;
			var mBody = Art.Mat("rock", Art.Hex("8a2a1a"), new Color(0.3f, 0.06f, 0.02f), 0.05f);
			var mBack = Art.Mat("rock", Art.Hex("e8b860"));
			var mWing = Art.Mat("leather", Art.Hex("5a1a14"));
			for (int i = 0; i < x.seg.Length; i++)
			{
				// The head is 1.3. The body shrinks from 1.5 toward 0.4, for example 1.38 at i=1
				// and 0.52 at i=8.
				float sc = i == 0 ? 1.3f : Mathf.Lerp(1.5f, 0.4f, i / (float)x.seg.Length);
				var b = new MeshBuilder().Tex(16);
				b.Sub(0); b.Blob(Vector3.zero, new Vector3(1.2f, 1, 1.6f) * sc, 9400 + i * 3, 0.1f, true);
				b.Sub(1); b.Box(new Vector3(0, -0.5f * sc, 0), new Vector3(0.9f, 0.2f, 1.2f) * sc);
				x.seg[i] = Art.MeshObject("seg" + i, b.Build("dragonSeg" + i), new[] { mBody, mBack }, go.transform, Vector3.down * 30, true).transform;
			}
			// glowing eyes on the head
			HumanoidRig.Part(x.seg[0], new Vector3(-0.5f, 0.4f, 1.2f), new Vector3(0.3f, 0.2f, 0.2f), Art.Mat("white", Art.Hex("ffe04a"), new Color(3, 2, 0.3f)), false);
			HumanoidRig.Part(x.seg[0], new Vector3(0.5f, 0.4f, 1.2f), new Vector3(0.3f, 0.2f, 0.2f), Art.Mat("white", Art.Hex("ffe04a"), new Color(3, 2, 0.3f)), false);
			// wings hinge off segment 2
			for (int i = 0; i < 2; i++)
			{
				var b = new MeshBuilder().Tex(16);
				float sgn = i == 0 ? -1 : 1;
				b.Box(new Vector3(sgn * 3.5f, 0, 0), new Vector3(7f, 0.15f, 3.4f));
				b.Box(new Vector3(sgn * 6.5f, 0, -1.2f), new Vector3(2.4f, 0.12f, 2.2f));
				// The wings are parented to segment 2, so they follow its position and facing.
				var w = Art.MeshObject(i == 0 ? "wingL" : "wingR", b.Build("dragonWing" + i), mWing, x.seg[2], Vector3.zero, true).transform;
				if (i == 0) x.wingL = w; else x.wingR = w;
			}
			Sfx.Play("roar", 0.9f, 0.08f);
		}
		void Update()
		{
			t += Time.deltaTime;
			float p = t / Dur;
			// At t = 1.6 the head is exactly over mid, so the breath fires as it passes the
			// center.
			Vector3 head = mid + dir * Mathf.Lerp(-Span, Span, p);
			for (int i = 0; i < seg.Length; i++)
			{
				var pos = head - dir * (i * 1.8f);
				pos += Vector3.Cross(Vector3.up, dir) * Mathf.Sin(t * 5 - i * 0.7f) * 0.5f;
				// Altitude is absolute, not relative to mid.y.
				pos.y = Alt + Mathf.Sin(t * 2.4f - i * 0.5f) * 0.6f;
				seg[i].position = pos;
				seg[i].rotation = Quaternion.LookRotation(dir);
			}
			float flap = Mathf.Sin(t * 7) * 35f;
			if (wingL) wingL.localRotation = Quaternion.Euler(0, 0, flap);
			if (wingR) wingR.localRotation = Quaternion.Euler(0, 0, -flap);
			// Fires once, at half of Dur.
			if (!breathed && t >= 1.6f) { breathed = true; Breath(); }
			if (t > Dur) Destroy(gameObject);
		}
		void Breath()
		{
			var p = Player.I;
			var start = mid - dir * Lane;
			for (int i = 0; i <= 28; i += 2)
				Fx.FireSpray(start + dir * i, Vector3.up, 6, 7f, 0.3f);
			// burning ground fields along the corridor
			for (int i = 2; i <= 26; i += 4)
				GroundField.Spawn(start + dir * i, 1.6f, 30, 4f, Element.Fire, Team.Enemy, null, false, true);
			ImpactFlash.Spawn(mid + Vector3.up, Art.Hex("ff9a3a"), 3, 0.16f);
			Sfx.Play("fire", 1f, 0.08f); Sfx.Play("boom", 0.6f, 0.08f);
			if (p && (p.Pos - mid).magnitude < 20) PixelCamera.Shake(0.35f);
			var z = World.ZoneAt(mid);
			// The fallback level is 160. At level 20 the damage is 105, and the player takes 178.5
			// plus 12.6 burn per second for 4 s.
			float dmg = 15 + (z != null ? z.maxLvl : p ? p.level : 160) * 4.5f;
			foreach (var u in Unit.All.ToArray())
			{
				if (!u || u.dead || u.isBoss || u is TrainingDummy) continue;
				var w = u.Pos - start; w.y = 0;
				float along = Vector3.Dot(w, dir);
				if (along < 0 || along > 28) continue;
				// The corridor half-width is 1.8 plus half the unit's radius.
				if ((w - dir * along).magnitude > 1.8f + u.radius * 0.5f) continue;
				if (u == (Unit)p) p.Damage(new Hit { amount = dmg * 1.7f, element = Element.Fire, dir = Vector3.Cross(Vector3.up, dir), knock = 7, burnDps = dmg * 0.12f, burnDur = 4, unblockable = true, sfx = "" });
				else if (!replica && u.team == Team.Enemy) { u.Damage(new Hit { amount = u.rare ? u.maxHp * .06f : u.maxHp * .6f + dmg, source = p, element = Element.Fire, dir = Vector3.up, knock = 6, unblockable = true, sfx = "" }); u.burnT = 4; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.2f); }
			}
		}
	}
}
