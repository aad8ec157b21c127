using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {

/// <summary>
/// A ground ring/rect/cone that resolves after its fill time — the fairness contract
/// for every enemy attack: if you can read it, you can avoid it. When the fill
/// completes, the callback deals the attack.
/// </summary>
public class Telegraph : MonoBehaviour {
	public enum Shape { Circle, Rect, Cone }

	public static readonly Color EnemyColor = new(1f, 0.28f, 0.16f);
	public static readonly Color PlayerColor = new(0.35f, 0.9f, 1f);
	public static readonly Color BossColor = new(0.8f, 0.35f, 1f);
	public static readonly Color FrostColor = new(0.45f, 0.85f, 1f);
	public static readonly Color RareColor = new(1f, 0.78f, 0.2f);

	public Shape shape;
	public float duration, t;
	public System.Action onDone;
	static readonly Dictionary<int, Mesh> cones = new();
	Transform fill;
	Material outlineMat, fillMat;
	Color color;
	Light glow;
	float glowR;
	bool lighting;
	/// <summary>
	/// Glow lights are capped across all telegraphs; the count drops in OnDestroy.
	/// </summary>
	static int liveGlows; // see Projectile.lit: GPU cost is coverage x pixels, not lights
	static Mesh disc, quad;
	static float yJitter;

	// A delayed telegraph should resolve the effect it displayed, so the hit snapshot is
	// captured when the telegraph is made.
	Hit? lodeHit;
	// Set while a telegraph callback or ResolveLode runs.
	public static bool Resolving;
	/// <summary>
	/// Read by attack code that runs inside a telegraph callback to pick up the hit captured when
	/// the telegraph was made.
	/// </summary>
	public static Hit? ResolvingLodeHit { get; private set; }
	public float TimeLeft => duration - t;
	public bool cancelOnStun = true;
	public Unit owner;

	public static void ResolveLode(Hit snapshot, System.Action callback) {
		// Saves and restores the previous values so nested resolves leave the outer state in
		// place.
		bool previous = Resolving;
		Hit? previousHit = ResolvingLodeHit;
		Resolving = true;
		ResolvingLodeHit = snapshot;
		try { callback(); }
		finally {
			Resolving = previous;
			ResolvingLodeHit = previousHit;
		}
	}

	static Mesh Disc() {
		if (!disc) { var b = new MeshBuilder(); b.DiscUV(1f, 28); disc = b.Build("tgDisc"); }
		return disc;
	}
	static Mesh Quad() {
		if (!quad) {
			var b = new MeshBuilder();
			b.QuadUV(new Vector3(-.5f, 0, 0), new Vector3(-.5f, 0, 1), new Vector3(.5f, 0, 1), new Vector3(.5f, 0, 0),
				new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
			quad = b.Build("tgQuad");
		}
		return quad;
	}
	static Mesh ConeMesh(float angle) {
		// Cone meshes are cached per whole degree, so 59.6 and 60.4 share one mesh.
		int key = Mathf.RoundToInt(angle);
		if (cones.TryGetValue(key, out var m)) return m;
		var b = new MeshBuilder();
		// About one segment per 8 degrees, with at least 4. Example: 90 degrees gives 11.
		int segs = Mathf.Max(4, key / 8);
		float start = -angle / 2 * Mathf.Deg2Rad;
		for (int i = 0; i < segs; i++) {
			float a0 = start + angle * Mathf.Deg2Rad * i / segs, a1 = start + angle * Mathf.Deg2Rad * (i + 1) / segs;
			var p0 = new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0));
			var p1 = new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1));
			// Each segment is a degenerate quad (a triangle) from the apex to the unit arc; the
			// transform scale sets the radius.
			b.QuadUV(Vector3.zero, p0 * 1f, p1 * 1f, Vector3.zero,
				new Vector2(.5f, .5f), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, .5f));
		}
		m = b.Build("tgCone" + key);
		cones[key] = m;
		return m;
	}

	static Enemy Caster(Unit owner, Hit? profile = null) {
		// Only mirrored while online.
		if (!Net.Connected) return null;
		// An ownerless warning from an updating Lode body is not mirrored unless it carries a hit profile.
		if (owner == null && Enemy.Updating && Enemy.Updating.IsLode && !profile.HasValue) return null;
		// The caster is the owner, else the profile's source, else the enemy being updated.
		var e = owner as Enemy ?? (profile.HasValue ? profile.Value.source as Enemy : Enemy.Updating);
		// These two kinds are still mirrored after death when the hit is detached.
		bool detachedSourceStillVisible = profile.HasValue && profile.Value.lodeDetached && e &&
			(e.kind == EnemyKind.DynamoOx || e.kind == EnemyKind.Ballastback);
		if (!e || e.netId == 0 || e.puppet || (e.dead && !detachedSourceStillVisible) || e.illusion
			|| (e.IsLode && e.soulMode != SoulMode.None)) return null;
		return e;
	}

	static Telegraph Make(Shape s, Vector3 pos, Quaternion rot, Mesh mesh, string outlineTex, float time,
			Color col, System.Action done, Unit owner) {
		var go = new GameObject("Telegraph");
		// Two telegraphs that start together are the same height within float noise, and two
		// decals at near the same height blink against each other as the camera rotates. Each
		// instance steps up 3mm, wrapping inside a range shallow enough to read as one height.
		yJitter = (yJitter + .003f) % .03f;
		go.transform.position = new Vector3(pos.x, .04f + yJitter, pos.z);
		go.transform.rotation = rot;
		var tg = go.AddComponent<Telegraph>();
		// The duration floor of 0.05 keeps the division by duration in Update away from zero.
		tg.shape = s; tg.duration = Mathf.Max(.05f, time); tg.onDone = done; tg.owner = owner; tg.color = col;
		tg.outlineMat = Art.NewFadeMat(outlineTex, new Color(col.r, col.g, col.b, .5f), false);
		tg.fillMat = Art.NewFadeMat(s == Shape.Circle ? "disc" : "white", new Color(col.r, col.g, col.b, .14f), false);
		var o = Art.MeshObject("outline", mesh, tg.outlineMat, go.transform);
		o.GetComponent<MeshRenderer>().receiveShadows = false;
		var f = Art.MeshObject("fill", mesh, tg.fillMat, go.transform, new Vector3(0, .005f, 0));
		f.GetComponent<MeshRenderer>().receiveShadows = false;
		tg.fill = f.transform;
		if (World.Map == MapId.Elysium) DayNight.ElyInkRim(tg, mesh);
		int max = TouchControls.Active ? 3 : 4; // telegraphs decal the whole ground; phones get 3
		if (liveGlows < max) {
			var lo = new GameObject("tgLight"); lo.transform.SetParent(go.transform, false);
			tg.glow = lo.AddComponent<Light>(); tg.glow.type = LightType.Point;
			tg.glow.color = col; tg.glow.intensity = 0; tg.glow.shadows = LightShadows.None;
			liveGlows++; tg.lighting = true;
		}
		Sfx.PlayAt("telegraph", pos, .25f, .08f);
		return tg;
	}

	public static Telegraph Circle(Vector3 c, float r, float time, Color col, System.Action done = null, Unit owner = null, Hit? lodeHit = null) {
		var tg = Make(Shape.Circle, c, Quaternion.identity, Disc(), "circle", time, col, done, owner);
		tg.transform.localScale = new Vector3(r, 1, r);
		tg.lodeHit = lodeHit;
		var rep = Caster(owner, lodeHit);
		// Mirrored damage is the caster's dmg times 1.2. The first argument is the shape index: 0
		// circle, 1 rect, 2 cone.
		if (rep) Net.MirrorTelegraph(0, c, Vector3.forward, r, 0, 0, 0, time, rep.dmg * 1.2f, col, rep, lodeHit);
		tg.SetGlow(Vector3.zero, r);
		tg.fill.localScale = Vector3.zero;
		return tg;
	}

	public static Telegraph Rect(Vector3 origin, Vector3 dir, float len, float width, float time, Color col,
			System.Action done = null, Unit owner = null, Hit? lodeHit = null) {
		dir.y = 0; if (dir.sqrMagnitude < .0001f) dir = Vector3.forward;
		var tg = Make(Shape.Rect, origin, Quaternion.LookRotation(dir.normalized), Quad(), "frame", time, col, done, owner);
		tg.lodeHit = lodeHit;
		var rep = Caster(owner, lodeHit);
		if (rep) Net.MirrorTelegraph(1, origin, dir.normalized, 0, len, width, 0, time, rep.dmg * 1.2f, col, rep, lodeHit);
		tg.transform.localScale = new Vector3(width, 1, len);
		// The rect fill grows along z only, out from the origin edge; the quad runs from z 0 to 1.
		tg.fill.localScale = new Vector3(1, 1, 0);
		tg.SetGlow(new Vector3(0, 0, .5f), Mathf.Max(width, len) * .6f);
		return tg;
	}

	public static Telegraph Cone(Vector3 origin, Vector3 dir, float r, float angle, float time, Color col,
			System.Action done, Unit owner = null, Hit? lodeHit = null) {
		dir.y = 0; if (dir.sqrMagnitude < .0001f) dir = Vector3.forward;
		var tg = Make(Shape.Cone, origin, Quaternion.LookRotation(dir.normalized), ConeMesh(angle), "white", time, col, done, owner);
		tg.lodeHit = lodeHit;
		var rep = Caster(owner, lodeHit);
		if (rep) Net.MirrorTelegraph(2, origin, dir.normalized, r, 0,0,angle, time, rep.dmg * 1.2f, col, rep, lodeHit);
		tg.transform.localScale = new Vector3(r, 1, r);
		tg.fill.localScale = Vector3.zero;
		tg.SetGlow(new Vector3(0, 0, .5f), r * .8f);
		tg.outlineMat.SetColor("_BaseColor", new Color(col.r, col.g, col.b, .28f)); // cone wants a line not a band
		return tg;
	}

	void Update() {
		// Telegraphs made without an owner are never cancelled. A destroyed, dead or stunned owner
		// cancels this one silently, without calling onDone.
		if (owner is not null && (!owner || owner.dead || (cancelOnStun && owner.Stunned))) { Destroy(gameObject); return; }
		t += Time.deltaTime;
		float p = Mathf.Clamp01(t / duration);
		// Stepped growth (16 stages) reads as a mechanical countdown.
		float gp = Mathf.Floor(p * 16) / 16;
		if (shape == Shape.Rect) fill.localScale = new Vector3(1, 1, gp);
		else fill.localScale = new Vector3(gp, 1, gp);
		// Tension: the edge brightens over the final 12% of the fill
		float tension = Mathf.Clamp01((p - .88f) / .12f);
		outlineMat.SetColor("_BaseColor", new Color(color.r, color.g, color.b, (shape == Shape.Cone ? .32f : .42f) + tension * .2f));
		fillMat.SetColor("_BaseColor", new Color(color.r, color.g, color.b, .12f + gp * .08f + tension * .1f));
		if (glow) { glow.intensity = tension * .7f; glow.range = glowR * 1.3f; glow.enabled = tension > .01f; }
		if (t >= duration) {
			// onDone is cleared before the call, so it runs at most once, even if the callback
			// throws.
			var cb = onDone; onDone = null; Destroy(gameObject);
			if (cb != null) {
				// Expose the captured hit to the callback while it resolves.
				bool prev = Resolving; var prevHit = ResolvingLodeHit; Resolving = true; ResolvingLodeHit = lodeHit;
				try { cb(); } finally { Resolving = prev; ResolvingLodeHit = prevHit; }
			}
		}
	}

	void SetGlow(Vector3 localPos, float r) {
		glowR = Mathf.Max(1.5f, r);
		// The light height is divided by the y scale so it sits at 0.8 in world units.
		if (glow) glow.transform.localPosition = new Vector3(localPos.x, .8f / Mathf.Max(.1f, transform.localScale.y), localPos.z);
	}

	void OnDestroy() {
		if (lighting) liveGlows--;
		if (outlineMat) Destroy(outlineMat);
		if (fillMat) Destroy(fillMat);
	}
}

/// <summary>
/// Expanding ring that damages the local player once when its band crosses them.
/// Used by shockwaves, slam rings and boss pulses.
/// </summary>
public class Shockwave : MonoBehaviour {
	public float r, speed = 8, maxR = 20, thickness = 1.1f, damage = 25;
	public Unit owner;
	public Element element;
	Color col;
	Material mat;
	bool hitPlayer;
	static Mesh ring;
	ColossusFx13 visual13;
	ColossusIdentity14 identity14;

	public static Shockwave Spawn(Vector3 c, float speed, float maxR, float damage, Unit owner, Color col, Element element = Element.Physical) {
		if (!ring) {
			var b = new MeshBuilder();
			int segs = 48;
			for (int i = 0; i < segs; i++) {
				float a0 = i * Mathf.PI * 2 / segs, a1 = (i + 1) * Mathf.PI * 2 / segs;
				// The band runs from 0.9 to 1.0 of the radius, so the drawn width grows with
				// scale; the hit band uses thickness instead.
				var inner0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * .9f;
				var inner1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * .9f;
				var outer0 = inner0 / .9f;
				var outer1 = inner1 / .9f;
				b.QuadUV(inner0, inner1, outer1, outer0,
					Vector2.zero, Vector2.zero, Vector2.one, Vector2.one);
			}
			ring = b.Build("ring");
		}
		var go = new GameObject("Shockwave");
		go.transform.position = new Vector3(c.x, .06f, c.z);
		var s = go.AddComponent<Shockwave>();
		s.speed = speed; s.maxR = maxR; s.damage = damage; s.owner = owner; s.r = .5f; s.element = element; s.col = col;
		if (owner is Boss colossus) {
			s.visual13 = ColossusFx13.TryWave(go.transform, col);
			s.identity14 = ColossusIdentity14.CreateWave(go.transform, colossus.VisualBiome14);
		}
		if (!s.visual13) {
			s.mat = Art.NewFadeMat("white", new Color(col.r * 2, col.g * 2, col.b * 2, .85f));
			Art.MeshObject("ring", ring, s.mat, go.transform);
		}
		Sfx.PlayAt("boom", c, .6f, .08f);
		return s;
	}

	void Update() {
		r += speed * Time.deltaTime;
		float rOuter = r, rInner = r - thickness;
		transform.localScale = new Vector3(rOuter, 1, rOuter);
		if (visual13) visual13.PoseWave(r, maxR, thickness);
		// The last argument is the time since spawn, since r starts at 0.5 and grows at speed.
		if (identity14) identity14.PoseWave(r, maxR, thickness, (r - .5f) / Mathf.Max(.001f, speed));

		// Trail particles along the ring, every other frame
		int ps = Mathf.Clamp((int)(r * 2), 6, 40);
		var p = new Vector3(transform.position.x, 0, transform.position.z);
		if (Time.frameCount % 2 == 0) {
			if (element == Element.Fire) {
				for (int i = 0; i < ps / 3; i++) { float a = UnityEngine.Random.value * Mathf.PI * 2; Fx.Fire(p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (r - thickness * .5f), 1, .2f, 1.2f, .2f); }
			} else Fx.Ring(p, col, r - thickness * .5f, ps, .5f, true, .12f);
		}

		var pl = Player.I;
		if (!hitPlayer && pl && !pl.dead) {
			var d = pl.Pos - transform.position; d.y = 0;
			float dist = d.magnitude;
			// The player is hit while overlapping the band, with half their radius of leeway on
			// each side.
			if (dist < rOuter + pl.radius * .5f && dist > rInner - pl.radius * .5f) {
				var h = new Hit { amount = damage, source = owner, dir = d, knock = 9, unblockable = true, hitstop = .05f, sfx = "hurt", element = element };
				if (element == Element.Frost) { h.slow = .5f; h.slowDur = 2f; }
				if (element == Element.Fire) { h.burnDps = damage * .15f; h.burnDur = 3f; }
				// The wave stays armed until Damage reports a hit, so a blocked or dodged frame
				// still allows a later hit while the band covers the player.
				if (pl.Damage(h)) { hitPlayer = true; PixelCamera.Shake(.5f); }
			}
		}
		// Fades from 0.9 to 0.1 alpha as r approaches maxR.
		if (mat) mat.SetColor("_BaseColor", new Color(col.r * 2, col.g * 2, col.b * 2, Mathf.Lerp(.9f, .1f, r / maxR)));
		if (r >= maxR) Destroy(gameObject);
	}

	void OnDestroy() { if (mat) Destroy(mat); }
}
}
