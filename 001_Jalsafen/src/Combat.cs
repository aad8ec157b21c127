using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
/// <summary>
/// Query layer for melee and AoE. Every strike in the game resolves through these,
/// so adding a new attack pattern never means re-deriving hit logic. All queries
/// are flat-ground XZ checks with the target's radius baked in; height never matters
/// because the whole game plane is a floor.
/// </summary>
public static class Combat {
	/// <summary>Would an attack stop at this unit (alive and not on the attacker's team)?</summary>
	public static bool Hostile(Team attacker, Unit target)
		=> target && !target.dead && target.team != attacker;

	static readonly Stack<List<Unit>> snapshots = new(); // a hit can kill mid-iteration; snapshot first

	/// <summary>
	/// Lists are pooled on a stack so nested queries (an f that itself runs a query) each get their
	/// own list; Release must run for every Snapshot or the pool keeps allocating.
	/// </summary>
	internal static List<Unit> Snapshot() {
		var l = snapshots.Count > 0 ? snapshots.Pop() : new List<Unit>(256);
		l.AddRange(Unit.All);
		return l;
	}

	internal static void Release(List<Unit> l) {
		l.Clear();
		snapshots.Push(l);
	}

	/// <summary>
	/// Counts hostiles whose edge touches the XZ circle. Example: r 2 and unit radius 0.5 hits up
	/// to 2.5 from c.
	/// </summary>
	public static int Circle(Vector3 c, float r, Team attacker, Action<Unit> f) {
		int n = 0;
		var l = Snapshot();
		try {
			for (int i = 0; i < l.Count; i++) {
				var u = l[i];
				if (!Hostile(attacker, u)) continue;
				// Height is dropped so a unit standing on a step still counts.
				var d = u.Pos - c; d.y = 0;
				if (d.magnitude <= r + u.radius) { f(u); n++; }
			}
		} finally { Release(l); }
		return n;
	}

	public static int Rect(Vector3 origin, Vector3 dir, float len, float width, Team attacker, Action<Unit> f) {
		dir.y = 0; dir.Normalize();
		// Perpendicular to dir on the ground plane; only its absolute dot is used, so which side
		// it points to does not matter.
		var side = new Vector3(dir.z, 0, -dir.x);
		int n = 0;
		var l = Snapshot();
		try {
			for (int i = 0; i < l.Count; i++) {
				var u = l[i];
				if (!Hostile(attacker, u)) continue;
				var d = u.Pos - origin; d.y = 0;
				float along = Vector3.Dot(d, dir), across = Mathf.Abs(Vector3.Dot(d, side));
				// Extends the box by the unit radius on every side. Example: len 4, width 2,
				// radius 0.5 hits along -0.5..4.5 and across up to 1.5.
				if (along >= -u.radius && along <= len + u.radius && across <= width / 2 + u.radius) { f(u); n++; }
			}
		} finally { Release(l); }
		return n;
	}

	/// <summary>Cone facing <paramref name="dir"/>, <paramref name="angleDeg"/> is the full arc.</summary>
	public static int Cone(Vector3 origin, Vector3 dir, float r, float angleDeg, Team attacker, Action<Unit> f) {
		dir.y = 0; dir.Normalize();
		int n = 0;
		var l = Snapshot();
		try {
			for (int i = 0; i < l.Count; i++) {
				var u = l[i];
				if (!Hostile(attacker, u)) continue;
				var d = u.Pos - origin; d.y = 0;
				if (d.magnitude > r + u.radius) continue;
				// Units closer than 0.3 always count, since the angle to a near-zero vector is
				// unstable; the atan term widens the arc by the unit's angular half-size.
				if (d.magnitude > 0.3f && Vector3.Angle(dir, d) > angleDeg / 2 + Mathf.Rad2Deg * Mathf.Atan2(u.radius, d.magnitude)) continue;
				f(u); n++;
			}
		} finally { Release(l); }
		return n;
	}

	/// <summary>Closest hostile unit within <paramref name="maxDist"/>. Null if none.</summary>
	public static Unit Nearest(Vector3 p, Team attacker, float maxDist, Unit exclude = null) {
		Unit best = null;
		// Compares squared distances to skip a square root; this distance keeps height, unlike the
		// other queries.
		float bd = maxDist * maxDist;
		foreach (var u in Unit.All) {
			// Props are never picked, so homing and auto-aim ignore them.
			if (u == exclude || !Hostile(attacker, u) || u.isProp) continue;
			float d = (u.Pos - p).sqrMagnitude;
			if (d < bd) { bd = d; best = u; }
		}
		return best;
	}

	/// <summary>
	/// Allocates a new list on each call, so the caller may keep it.
	/// </summary>
	public static List<Unit> InRange(Vector3 p, Team attacker, float r) {
		var l = new List<Unit>();
		foreach (var u in Unit.All) {
			if (!Hostile(attacker, u)) continue;
			var d = u.Pos - p; d.y = 0;
			if (d.magnitude <= r + u.radius) l.Add(u);
		}
		return l;
	}
}
}
