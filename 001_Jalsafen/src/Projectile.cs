using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
/// <summary>
/// A straight-line ground projectile. It moves and hits entirely in code so there is
/// exactly one hit-resolution path; hitting walls or the target can kill it, pierce,
/// bounce, home, or deal a second payload on impact (onHit gets the target).
/// </summary>
public class Projectile : MonoBehaviour {
	public static readonly List<Projectile> All = new();
	static readonly List<Unit> hitBuf = new();
	static readonly List<TrailRenderer> trailBuf = new();
	readonly HashSet<Unit> hitSet = new();

	public float range = 14, radius = 0.3f, travelled;
	public Team team;
	public Unit owner;
	public Vector3 vel;
	public int pierce;
	public bool hitsWalls = true;
	public Color color = Color.white;
	public float height = 1;
	public bool reflectable = true;
	public Action<Unit, Projectile> onHit;
	public Action<Projectile> onEnd;
	/// <summary>Fires every simulation frame while flying, so trail-laying or orbiting projectiles can spawn ground state.</summary>
	public Action<Projectile> onTick;
	// Ricochet plumbing: when hitsWalls is on, a wall hit offers itself to Ricochet first.
	public int bounces, maxBounces;
	public bool mirrored;
	// Homing: turns toward the nearest hostile, or toward the point of the named hero
	// when one is set. With nothing to chase it flies straight.
	public float homing;
	public string lodeHomingHero;
	bool ended, lit;
	bool lighting;
	Light glow;
	// Every bullet could carry a real Light, and each Light is a pass over every pixel it
	// lands on, so only a handful of live bolts at a time get one.
	static int liveLights;

	void OnEnable() => All.Add(this);
	void OnDisable() => All.Remove(this);
	void OnDestroy() { if (lighting) liveLights--; }

	/// <summary>Fire one projectile. Returns it so callers can tweak (e.g. set <see cref="onHit"/>).</summary>
	public static Projectile Spawn(GameObject visual, Vector3 pos, Vector3 dir, float speed, float range,
			Team team, Unit owner, Hit? lodeHit = null, float lodeHoming = 0f, string lodeHero = null) {
		var go = new GameObject("Projectile");
		go.transform.position = new Vector3(pos.x, 0, pos.z);
		var p = go.AddComponent<Projectile>();
		dir.y = 0; dir.Normalize();
		p.vel = dir * speed; p.range = range; p.team = team; p.owner = owner;
		p.homing = lodeHoming; p.lodeHomingHero = lodeHero;
		if (visual) { visual.transform.SetParent(go.transform, false); visual.transform.localPosition = Vector3.up * p.height; }
		go.transform.rotation = Quaternion.LookRotation(dir);
		if (team == Team.Enemy && Net.Connected) {
			// Enemy shots are mirrored to peers, coloured by the shooter's element.
			if (owner is Enemy e && e && e.netId != 0 && !e.puppet && !e.illusion) {
				var pc = e.def.element != Element.Physical ? Elements.Color(e.def.element) : Art.Hex("ff8a4a");
				Net.MirrorProjectile(pos, dir, speed, range, e.dmg, pc, e, lodeHit, lodeHoming, lodeHero);
			}
		}
		return p;
	}

	static Mesh boltMesh;
	/// <summary>An enemy bolt built from its damage: an orb in the element's colour (or the given
	/// one) when no visual is passed, damage on contact, frost slowing and fire burning.</summary>
	public static Projectile Spawn(Vector3 pos, Vector3 dir, float speed, float dmg, Element element, Team team,
			GameObject visual, Unit owner, bool frost = false, bool fire = false, bool poison = false, Color? color = null) {
		Color c = color ?? Elements.Color(element);
		if (!visual) {
			visual = new GameObject("orb");
			if (!boltMesh) { var mb = new MeshBuilder(); mb.Blob(Vector3.zero, Vector3.one * 0.22f, 3, 0.10f, false); boltMesh = mb.Build("orb"); }
			Art.MeshObject("orb", boltMesh, FxArt.OrbShell(c) ?? Art.Mat("white", Color.white, new Color(c.r * 3f, c.g * 3f, c.b * 3f), 0.05f),
				visual.transform, Vector3.zero, false);
		}
		var p = Spawn(visual, pos, dir, speed, 13f, team, owner);
		p.color = c;
		p.onHit = (u, pp) => {
			// A shot that outlives its shooter does nothing on contact.
			if (!owner) return;
			var h = new Hit { amount = dmg, source = owner, dir = pp.vel, knock = 3f, element = element, projectile = true };
			if (frost) { h.slow = 0.3f; h.slowDur = 1.5f; }
			if (fire) { h.burnDps = dmg * 0.12f; h.burnDur = 3f; }
			u.Damage(h);
		};
		p.onEnd = (pp) => Fx.Element(poison ? Element.Poison : element, pp.transform.position + Vector3.up, 6, 0.3f);
		return p;
	}

	void Update() {
		if (ended) return;
		float dt = Time.deltaTime;
		if (!lit) {
			lit = true;
			// The cap is checked only once, on the first frame; a bolt that misses the budget
			// never gets a light later.
			int max = TouchControls.Active ? 4 : 6; // phones get 4, desktop keeps its 6
			if (liveLights < max) {
				lighting = true;
				var lo = new GameObject("pLight"); lo.transform.SetParent(transform, false);
				lo.transform.localPosition = Vector3.up * (height + 0.2f);
				glow = lo.AddComponent<Light>(); glow.type = LightType.Point; glow.shadows = LightShadows.None;
				// Scales HDR colours down so the brightest channel is 1 and the hue is kept.
				// Example: (2, 1, 0) becomes (1, 0.5, 0).
				var lc = color; float lm = Mathf.Max(lc.r, Mathf.Max(lc.g, lc.b)); if (lm > 1) lc /= lm;
				glow.color = lc; glow.range = 3.6f; glow.intensity = 1.7f;
				liveLights++;
			}
		}
		if (glow) glow.intensity = 1.5f + 0.3f * Mathf.Sin(Time.time * 30);
		// Homing steers toward the nearest hostile within reach, or toward the named
		// hero's point when one is set.
		if (homing > 0) {
			Vector3 lpTarget = Vector3.zero;
			bool lodePlayerTarget = !string.IsNullOrEmpty(lodeHomingHero);
			// When a hero name is set the nearest-hostile search is skipped entirely.
			var seek = lodePlayerTarget ? null : Combat.Nearest(transform.position, team, 7f);
			bool hasPlayer = lodePlayerTarget && Net.LodeHomingPoint(lodeHomingHero, out lpTarget);
			if (!lodePlayerTarget) lpTarget = seek ? seek.Pos : Vector3.zero;
			if (seek || hasPlayer) {
				var want = lpTarget - transform.position; want.y = 0;
				// Turns at most homing degrees per second and keeps the speed; the last 0 leaves
				// the magnitude unchanged.
				vel = Vector3.RotateTowards(vel, want.normalized * vel.magnitude, homing * Mathf.Deg2Rad * dt, 0);
			}
		}
		if (onTick != null) using (Ghosts.Enter(owner as Player)) onTick(this);

		// Fast shots are moved in sub-steps no longer than their radius, so they cannot
		// skip over a target in one frame. Candidates are gathered once per frame.
		var frame = vel * dt;
		// Step length is at most max(0.15, radius). Example: speed 30 at dt 0.02 with radius 0.3
		// gives 0.6 per frame, so 2 steps.
		int steps = Mathf.Max(1, Mathf.CeilToInt(frame.magnitude / Mathf.Max(0.15f, radius)));
		var step = frame / steps;
		var from = transform.position;
		// Gathers every hostile that could be touched anywhere along this frame's path, with 1.5
		// of slack for movement during it.
		var span = frame.magnitude + radius + 1.5f;
		hitBuf.Clear();
		for (int j = 0; j < Unit.All.Count; j++) {
			var u = Unit.All[j];
			if (!Combat.Hostile(team, u)) continue;
			var p = u.Pos;
			float dx = p.x - from.x, dz = p.z - from.z, reach = span + u.radius;
			if (dx * dx + dz * dz <= reach * reach) hitBuf.Add(u);
		}

		for (int s = 0; s < steps && !ended; s++) {
			var before = transform.position;
			var next = before + step;
			transform.position = next;
			travelled += step.magnitude;
			if (hitsWalls && World.Blocked(next, 0.08f)) {
				// A ricochet changes vel, so the remaining step is recomputed from the new
				// direction.
				if (Ricochet.Try(this, before)) { step = vel * dt / steps; continue; }
				Foliage.Poke(next); End(); return;
			}
			for (int i = 0; i < hitBuf.Count; i++) {
				var u = hitBuf[i];
				// Hostility is checked again because a previous hit in this step may have killed a
				// unit; hitSet keeps each unit from being hit twice.
				if (!Combat.Hostile(team, u) || hitSet.Contains(u)) continue;
				var up = u.Pos;
				float dx = up.x - next.x, dz = up.z - next.z, tr = radius + u.radius;
				if (dx * dx + dz * dz > tr * tr) continue;
				hitSet.Add(u);
				if (onHit != null) using (Ghosts.Enter(owner as Player)) onHit(u, this);
				// onHit may end the bolt itself, for example by calling End.
				if (ended) return;
				// pierce is the number of extra targets. Starting at 0, the first hit ends the
				// bolt.
				if (pierce-- <= 0) { End(); return; }
				// onHit may have moved the bolt, so later overlap checks use its current position.
				next = transform.position; // re-centre the cast on wherever the bolt ended up
			}
			if (travelled >= range) { End(); return; }
		}
		if (vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(vel);
	}

	/// <summary>Change allegiance mid-flight (Reflect). Restarts the range budget.</summary>
	public void Reflect(Team newTeam, Unit newOwner, Vector3 newDir) {
		// Clearing hitSet lets the bolt hit units it already passed, now on the new team's side.
		team = newTeam; owner = newOwner; travelled = 0; hitSet.Clear();
		vel = newDir.normalized * vel.magnitude * 1.3f;
	}

	public void End() {
		// Guards against a second End call from onHit or onEnd running the callback and cleanup
		// twice.
		if (ended) return;
		ended = true;
		if (onEnd != null) using (Ghosts.Enter(owner as Player)) onEnd(this);
		// Detach trails on the way out: a detached trail finishes its tail and destroys
		// itself instead of vanishing together with the shot.
		GetComponentsInChildren(trailBuf);
		// Trails are unparented in world space so they stay where they were, and they stop
		// emitting.
		foreach (var t in trailBuf) { t.transform.SetParent(null, true); t.autodestruct = true; t.emitting = false; }
		trailBuf.Clear();
		Destroy(gameObject);
	}
}
}
