/*
 * Turns a map's layout spec into collision and art. ApplyLayout runs first: it builds the spec
 * from the four lowest-level ranged zones, removes crypts that crowd keeps or roads, bakes a 2 m
 * walkable mask, carves trails until key sites are open, and stores the spec in Layout and the
 * wall footprint in wallCell. BuildLayoutEdges reads that shared state later to dress blocked
 * cells next to open ground, then raises the masonry and the scenery below the holes. All grid
 * code shares one convention: 2 m cells, index iz * n + ix, cell 0 starting at -World.Half. The
 * Lodestar helpers build cached rim lips, terraces and floor materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen {

// Programmatic world dressing: the collision under every mesh is the gameplay
// truth, and the art is generated to match it.
public static partial class WorldGen {

	// Pick a layout for the current map, rebuild the walkable mask around it and
	// mark the cells its walls cover.
	static void ApplyLayout(MapId map) {
		// Cleared first so that a map whose layout is refused below is left with Layout null, and
		// BuildLayoutEdges then does nothing.
		Layout = null; wallCell = null;
		// Only zones whose min and max levels differ count; sorting by min level makes the first
		// four the lowest ones, and their centres become the keep ring used as spec input and
		// reachability targets.
		var lv = World.Zones.FindAll(q => q.minLvl != q.maxLvl);
		lv.Sort((a, b) => a.minLvl.CompareTo(b.minLvl));
		if (lv.Count < 4) return;
		var ring = new Vector3[4]; for (int i = 0; i < 4; i++) ring[i] = lv[i].center;

		var spec = MapLayout.For(map, World.SafeCenter, ArenaCenter, ring, ArenaR);
		if (spec == null) return; // pure maps keep the generic terrain mask
		// The landmark is kept, with radius 9, only when its x is below 9000; EnsureReachable
		// applies the same test.
		if (Landmark.x < 9000f) spec.Keep(Landmark, 9f);
		// Runs after Keep, so the landmark keep also clears crypts from around itself.
		DropCryptsOnKeeps(spec);
		if (spec.clearLakes) Lakes.Clear();
		Lakes.AddRange(spec.lakes);

		int n;
		// Bake rasterises the spec at 2 m per cell and reports the cells per side in n.
		var mask = MapLayout.Bake(spec, World.Half, 2f, World.Spawn, out n);
		// EnsureReachable may add trails and rewrites this same array in place, so SetMask
		// receives the repaired mask and the roads copied below include the carved trails.
		EnsureReachable(spec, mask, n, ring);
		World.SetMask(mask, n);
		// Hole-style layouts let shots pass over blocked cells.
		World.MaskBlocksShots = !spec.HoleStyle;
		roads.Clear(); roads.AddRange(spec.roads);

		Layout = spec; // BuildLayoutMasonry reads Layout
		// BuildLayoutEdges skips cells marked here, so no rock or cliff is placed where masonry
		// will stand.
		wallCell = new bool[n * n];
		for (int iz = 0; iz < n; iz++) for (int ix = 0; ix < n; ix++) {
			// mirror MapLayout.Bake's own test so the fill agrees with its verdict
			Vector3 p = CellCenter(ix, iz);
			foreach (var w in spec.walls) if (MapLayout.Inside(w, p, spec.seed) < 0.6f) { wallCell[iz * n + ix] = true; break; }
		}
	}

	// A crypt rect whose body reaches into a keep or lies within 4 m of a road
	// would block a solved stop: drop it. Other wall shapes keep their bodies.
	static void DropCryptsOnKeeps(MapLayout.Spec s) {
		// Each rect crypt is tested at nine points: its centre, edge midpoints and corners. For
		// centre (10, 10) and half (3, 2) the corners are (7, 8) and (13, 12). One point with a
		// keep score under 2.5, or within 4 m of a road, drops the crypt.
		s.walls.RemoveAll(w => {
			if (w.kind != MapLayout.Kind.Rect) return false;
			var c = w.pts[0];
			for (int ox = -1; ox <= 1; ox++) for (int oz = -1; oz <= 1; oz++) {
				var p = c + new Vector3(ox * w.half.x, 0, oz * w.half.y);
				foreach (var k in s.keep) if (MapLayout.Inside(k, p, s.seed) < 2.5f) return true;
				if (RoadDistTo(s, p) < 4f) return true;
			}
			return false;
		});
	}

	/// <summary>
	/// Shortest horizontal distance from p to any road segment: p is projected onto each segment
	/// with t clamped to 0..1. For a = (0, 0), b = (10, 0) and p = (4, 3), t = 0.4, q = (4, 0) and
	/// the distance is 3. With no roads it returns float.MaxValue, so a 4 m test never drops a
	/// crypt.
	/// </summary>
	static float RoadDistTo(MapLayout.Spec s, Vector3 p) {
		float best = float.MaxValue;
		foreach (var r in s.roads) for (int i = 0; i + 1 < r.Length; i++) {
			Vector3 a = r[i], d = r[i + 1] - a; d.y = 0;
			// Segments shorter than 0.1 m use their start point, which avoids dividing by a
			// near-zero length.
			float t = d.sqrMagnitude > 0.01f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0;
			Vector3 q = a + d * t; q.y = 0;
			Vector3 e = p - q; e.y = 0;
			best = Mathf.Min(best, e.magnitude);
		}
		return best;
	}

	/// <summary>
	/// With Half = 100, cell 0 is centred at -99 and cell 1 at -97.
	/// </summary>
	static Vector3 CellCenter(int ix, int iz) { float half = World.Half, cell = 2f; return new Vector3(-half + (ix + 0.5f) * cell, 0, -half + (iz + 0.5f) * cell); }

	// Every keep, the arena, the waystone and the landmark must stand on open
	// ground. Any that doesn't gets a 3 m trail to the nearest open cell and the
	// mask is baked again, for up to six rounds.
	static void EnsureReachable(MapLayout.Spec s, bool[] mask, int n, Vector3[] keeps) {
		// Targets are the keep ring, the arena and the waystone.
		var tgt = new List<Vector3>(keeps); tgt.Add(ArenaCenter); tgt.Add(World.Waystone);
		if (Landmark.x < 9000f) tgt.Add(Landmark);
		for (int iter = 0; iter < 6; iter++) {
			bool moved = false;
			foreach (var p in tgt) {
				int idx = Idx(p, n);
				// A target outside the grid gets index -1 and is treated as blocked.
				if (idx >= 0 && mask[idx]) continue;
				int best = -1; float bd = float.MaxValue;
				// Linear scan over every cell for the open cell centre nearest the target,
				// compared by squared distance.
				for (int i = 0; i < mask.Length; i++) if (mask[i]) { float d = (CellCenter(i % n, i / n) - p).sqrMagnitude; if (d < bd) { bd = d; best = i; } }
				if (best < 0) continue;
				var a = CellCenter(best % n, best / n);
				// The trail is bridged 3 m wide in the spec and also stored as a road, so
				// DropCryptsOnKeeps-style road tests and the later road copy see it.
				s.Bridge(3f, new[] { p, a }); s.roads.Add(new[] { p, a });
				Debug.LogWarning("[MapLayout] " + s.name + ": carved a trail to " + p);
				moved = true;
			}
			// A round that carves nothing ends the loop; a target still blocked after its trail is
			// tried again next round, up to six rounds in all.
			if (!moved) break;
			// The new bake is copied into the caller's array instead of replacing it, so the
			// caller's reference stays valid; the copy assumes the bake keeps the same size.
			System.Array.Copy(MapLayout.Bake(s, World.Half, 2f, World.Spawn, out _), mask, mask.Length);
		}
	}

	static int Idx(Vector3 p, int n) {
		// Inverse of CellCenter: x = -99 with Half = 100 gives ix = 0.
		int ix = Mathf.FloorToInt((p.x + World.Half) / 2f), iz = Mathf.FloorToInt((p.z + World.Half) / 2f);
		return ix < 0 || iz < 0 || ix >= n || iz >= n ? -1 : iz * n + ix;
	}
	/// <summary>
	/// Cells outside the grid count as closed.
	/// </summary>
	static bool CellOpen(int ix, int iz, int n) { return ix >= 0 && iz >= 0 && ix < n && iz < n && World.Walkable(CellCenter(ix, iz)); }

	// True when `p` and eight points at distance `m` around it are all walkable;
	// always true while there is no mask.
	public static bool OpenAround(Vector3 p, float m) {
		if (!World.HasMask) return true;
		if (!World.Walkable(p)) return false;
		// Samples at multiples of 45 degrees.
		for (int k = 0; k < 8; k++) { float a = k * 3.1415927f / 4f; if (!World.Walkable(p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * m)) return false; }
		return true;
	}

	// How far `p` lies from open ground: the first ring (1-4, 2 m apart, eight
	// samples each) that reaches walkable ground, or 5 when none does.
	static int WildDepth(Vector3 p) {
		// Rings are 2, 4, 6 and 8 m out; if the first walkable sample lies on the 6 m ring the
		// result is 3.
		for (int o = 1; o <= 4; o++) for (int k = 0; k < 8; k++) { float a = k * 3.1415927f / 4f; if (World.Walkable(p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (o * 2f))) return o; }
		return 5;
	}

	// Dress every blocked cell that touches open ground (away from the map rim)
	// with a rock, a tree or a cliff blob, chosen by the layout's wild style.
	static void BuildLayoutEdges() {
		if (Layout == null) return;
		// Lodestar always uses its own edges; Elysium falls through to the generic pass when
		// BuildElyEdges returns false.
		if (World.Map == MapId.LodestarReaches) { BuildLodeEdges(); return; }
		if (World.Map == MapId.Elysium && BuildElyEdges()) return;
		var s = Layout;
		// Cells per side are recomputed from World.Half with the same 2 m cell size.
		int n = Mathf.CeilToInt(World.Half * 2f / 2f);
		bool holes = s.HoleStyle;
		var cliffMats = new[] { B.cliff };
		Color rockCol = MatCol(B.rock);
		var rockMats = new[] { Art.Mat("rock", Color.Lerp(rockCol, Color.black, s.wild == MapLayout.Wild.Void ? 0.65f : 0.3f), null, 0.05f) };
		var pineMats = new[] { B.treeBark, B.pineLeaves };
		bool look = EnvLook.On("cliffs");
		int count = 0;
		for (int iz = 0; iz < n; iz++) for (int ix = 0; ix < n; ix++) {
			Vector3 p = CellCenter(ix, iz);
			// Open cells and cells within 2 m of the map rim are skipped.
			if (World.Walkable(p) || Mathf.Abs(p.x) > World.Half - 2f || Mathf.Abs(p.z) > World.Half - 2f) continue;
			bool edge = false;
			// A blocked cell is an edge when any of its eight neighbours is open.
			for (int dz = -1; dz <= 1 && !edge; dz++) for (int dx = -1; dx <= 1 && !edge; dx++) if ((dx != 0 || dz != 0) && CellOpen(ix + dx, iz + dz, n)) edge = true;
			if (!edge) continue;
			if (wallCell != null && wallCell[iz * n + ix]) continue;
			// Collision is added to every edge cell, including Amberhold's, which gets no edge art
			// here and receives its comb later instead.
			World.AddCircle(p, 1.25f);
			if (World.Map == MapId.Amberhold) continue;
			float nz = MapLayout.Noise(ix * 0.37f, iz * 0.37f, 77);
			Vector3 jit = new Vector3(MapLayout.Noise(ix * 1.3f, iz * 1.3f, 5) - 0.5f, 0, MapLayout.Noise(ix * 1.3f, iz * 1.3f, 6) - 0.5f) * 1.2f;
			if (holes) {
				// (ix + iz * 3) has the same parity as ix + iz, so rocks go on a checkerboard;
				// Mirrormere gets none.
				if (((ix + iz * 3) & 1) == 0 && World.Map != MapId.Mirrormere) {
					float sc = 1.1f + nz * 1.2f;
					// Each rock is sunk by 0.55 plus 0.35 of its scale so that its base sits below
					// the ground.
					Place(rocks[(ix * 7 + iz) % rocks.Length], rockMats, p + jit + Vector3.down * (0.55f + sc * 0.35f), (ix * 53 + iz * 31) % 360, sc, false);
					count++;
				}
			} else if (s.wild == MapLayout.Wild.Forest && (ix + iz) % 2 == 0) {
				// Noise above 0.5 selects a pine with pine materials and the value 2 in place of
				// 1; otherwise a round tree.
				var set = nz > 0.5f ? pines : roundTrees;
				Tree(set[(ix * 3 + iz) % set.Length], nz > 0.5f ? pineMats : new[] { B.treeBark, B.treeLeaves }, p + jit, (ix * 41 + iz * 17) % 360, 1f + nz * 0.5f, nz > 0.5f ? 2 : 1, MatCol(B.treeLeaves));
				count++;
			} else if ((ix * 5 + iz * 3) % 2 == 0) {
				// push the blob away from its open neighbours so it faces the walkable side
				Vector3 away = Vector3.zero;
				// Each open neighbour adds its opposite offset: a single open cell at dx = 1 gives
				// away = (-1, 0, 0). Opposite neighbours cancel, and a near-zero sum leaves the
				// blob unshifted.
				for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++) if ((dx != 0 || dz != 0) && CellOpen(ix + dx, iz + dz, n)) away -= new Vector3(dx, 0, dz);
				away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.zero;
				float size = 1.9f + nz * 1.9f;
				var mb = new MeshBuilder().Tex(32);
				mb.Blob(new Vector3(0, size * 0.3f, 0), new Vector3(size, size * (0.75f + nz * 0.55f), size), ix * 131 + iz * 17, 0.3f, true);
				Vector3 at = p + jit * 0.5f + away * size * 0.55f;
				GameObject go = Build(mb, look ? RockShade(cliffMats, at) : cliffMats, at, (ix * 37 + iz * 11) % 360, "cliffwall", true);
				// Cliff cells already have an even ix + iz, and the bit-2 test keeps only those
				// with ix + iz divisible by 4, so about half of them get a tuft, parented to the
				// blob.
				if (look && B.tuft && ((ix + iz) & 2) == 0) {
					float top = TopNear(go.GetComponent<MeshFilter>().sharedMesh, size * 0.3f);
					Place(tufts[(ix * 5 + iz) % 3], new[] { B.tuft }, at + Vector3.up * (top - 0.06f), (ix * 29 + iz * 13) % 360, 1.3f + nz * 0.7f, false).transform.SetParent(go.transform, true);
				}
				// Only blobs larger than 2.8 register as occluders.
				if (size > 2.8f) Occlusion.Register(go, size * 1.3f, size * 0.8f, -1f);
				count++;
			}
		}
		BuildLayoutMasonry();
		if (World.Map == MapId.Amberhold) BuildAmberComb();
		if (holes) BuildBelow(s.wild);
		Debug.Log("[MapLayout] " + s.name + ": " + count + " edge pieces");
	}

	// Highest vertex within `r` of the mesh's vertical axis; the bounds' top if none.
	static float TopNear(Mesh m, float r) {
		float top = float.MinValue;
		// The radius test compares squared distances from the vertical axis, so no square root is
		// needed.
		foreach (var v in m.vertices) if (v.x * v.x + v.z * v.z < r * r && v.y > top) top = v.y;
		return top > float.MinValue ? top : m.bounds.max.y;
	}

	// Crypts for rect walls; fort walls with crenels and an end tower per point
	// for the rest. Each piece gets its collision and a map mark.
	static void BuildLayoutMasonry() {
		var s = Layout;
		// Masonry only runs from BuildLayoutEdges, after the null check on Layout.
		if (s.walls.Count == 0) return;
		bool hell = World.Map == MapId.HellforgeBastion;
		Material stone = hell ? Art.Mat("brick", Art.Hex("4a3a36"), null, 0.05f) : Art.Mat("brick", Art.Hex("8a9aa0"), null, 0.05f);
		Material trim = hell ? Art.Mat("metal", Art.Hex("3a2c2a"), new Color(0.11f, 0.026f, 0.004f), 0.05f) : Art.Mat("brick", Art.Hex("5a6a70"), null, 0.05f);
		Material glow = hell ? Art.Mat("white", Art.Hex("ff7a2a"), new Color(2.6f, 0.8f, 0.15f), 0.05f) : Art.Mat("white", Art.Hex("5ff0e0"), new Color(0.3f, 2f, 1.8f), 0.05f);
		foreach (var w in s.walls) {
			if (w.kind == MapLayout.Kind.Rect) {
				Vector3 c = w.pts[0]; Vector2 h = w.half;
				// Crypt height is 3.2 plus 1.6 times position noise, so nearby crypts differ.
				float tall = 3.2f + MapLayout.Noise(c.x * 0.2f, c.z * 0.2f, 3) * 1.6f;
				var mb = new MeshBuilder().Tex(32);
				mb.Sub(0);
				// Submesh 0 is a plinth 0.6 m wider than the body, submesh 1 two caps, submesh 2 a
				// glowing panel just outside the -z face; the three materials follow that order.
				mb.Box(new Vector3(0, 0.25f, 0), new Vector3(h.x * 2f + 0.6f, 0.5f, h.y * 2f + 0.6f));
				mb.Box(new Vector3(0, tall * 0.5f + 0.5f, 0), new Vector3(h.x * 2f, tall, h.y * 2f));
				mb.Sub(1);
				mb.Box(new Vector3(0, tall + 0.7f, 0), new Vector3(h.x * 2f + 0.4f, 0.4f, h.y * 2f + 0.4f));
				mb.Box(new Vector3(0, tall + 1.1f, 0), new Vector3(h.x * 1.4f, 0.4f, h.y * 1.4f));
				mb.Sub(2);
				mb.Box(new Vector3(0, 1.4f, -h.y - 0.03f), new Vector3(1.4f, 1.8f, 0.06f));
				Occlusion.Register(Build(mb, new[] { stone, trim, glow }, c, 0f, "crypt", true), tall + 1.3f, Mathf.Max(h.x, h.y), -1f);
				// The collision box covers the body's full footprint, not the wider plinth.
				World.AddBox(c, new Vector2(h.x * 2f, h.y * 2f), 0f);
				mapMarks.Add(new Vector4(c.x, c.z, Mathf.Max(h.x, h.y), 6f));
				continue;
			}
			for (int i = 0; i + 1 < w.pts.Length; i++) {
				Vector3 a = w.pts[i], b = w.pts[i + 1], d = b - a; d.y = 0;
				float len = d.magnitude;
				// Segments shorter than 0.5 m get no wall and no towers.
				if (len < 0.5f) continue;
				// Yaw comes from atan2(dx, dz) in degrees, so the wall's local z axis runs along
				// the segment.
				float yaw = Mathf.Atan2(d.x, d.z) * 57.29578f, thick = w.r * 2f, hgt = 4.6f;
				var wall = new MeshBuilder().Tex(32);
				wall.Sub(0);
				wall.Box(new Vector3(0, hgt * 0.5f, 0), new Vector3(thick, hgt, len));
				wall.Sub(1);
				// Crenels every 1.8 m: for len = 6 they sit at t = -2.1, -0.3 and 1.5, and 3.3
				// passes the 2.5 limit.
				for (float t = -len * 0.5f + 0.9f; t < len * 0.5f - 0.5f; t += 1.8f) wall.Box(new Vector3(0, hgt + 0.35f, t), new Vector3(thick + 0.15f, 0.7f, 0.9f));
				wall.Box(new Vector3(0, hgt * 0.62f, 0), new Vector3(thick + 0.12f, 0.25f, len));
				Vector3 mid = (a + b) * 0.5f;
				Occlusion.Register(Build(wall, new[] { stone, trim }, mid, yaw, "fortwall", true), hgt + 0.7f, len * 0.5f, thick * 0.5f + 0.5f);
				World.AddBox(mid, new Vector2(thick, len), yaw);
				// Towers are built at both ends of every segment, so a point shared by two
				// segments receives one tower from each.
				foreach (var end in new[] { a, b }) {
					var tw = new MeshBuilder().Tex(32);
					tw.Sub(0);
					tw.Prism(Vector3.zero, 2.2f, 1.9f, hgt + 1.8f, 8, 0f, true);
					tw.Sub(1);
					tw.Prism(new Vector3(0, hgt + 1.8f, 0), 2.5f, 2.5f, 0.6f, 8, 0f, true);
					tw.Sub(2);
					tw.Box(new Vector3(0, hgt * 0.7f, 1.95f), new Vector3(0.6f, 1.1f, 0.08f));
					Occlusion.Register(Build(tw, new[] { stone, trim, glow }, end, yaw, "tower", true), hgt + 2.4f, 2.4f, -1f);
					World.AddCircle(end, 2.1f);
				}
				mapMarks.Add(new Vector4(mid.x, mid.z, 1.5f, 6f));
			}
		}
	}

	// What shows through the holes of a hole-style layout: water, lava, sky or
	// void, with clouds or floating rocks and drifting motes.
	static void BuildBelow(MapLayout.Wild wild) {
		if (World.Map == MapId.Mirrormere) { BuildMirrorBelow(); return; }
		// The plane extends 30 m beyond the map edge on every side.
		float ext = World.Half + 30f;
		var plane = new MeshBuilder().Tex(32);
		plane.Quad(new Vector3(-ext, 0, -ext), new Vector3(-ext, 0, ext), new Vector3(ext, 0, ext), new Vector3(ext, 0, -ext));
		Material mat; float y;
		switch (wild) {
		case MapLayout.Wild.Water:
			// The shared water material is created once and reused on later calls.
			if (!WaterMat) WaterMat = new Material(Art.Mat("water", Color.white, Art.Hex("0b2236"), 0.6f));
			mat = World.Map == MapId.SunkenMire ? Art.Mat("water", Art.Hex("3a4a2e"), Art.Hex("0a1408"), 0.5f) : WaterMat;
			y = -0.3f;
			if (EnvLook.On("sea")) mat = WaterArt.Sea(World.Map, ext, mat);
			break;
		case MapLayout.Wild.Lava:
			mat = Art.Mat("obsidian", Art.Hex("5a4a4a"), new Color(0.9f, 0.25f, 0.05f), 0.05f);
			y = -5f;
			break;
		case MapLayout.Wild.Sky:
			mat = Art.Mat("white", Art.Hex("9fb4d8"), new Color(0.12f, 0.15f, 0.24f), 0.05f);
			y = -9f;
			break;
		default:
			mat = Art.Mat("white", Art.Hex("040208"), new Color(0.015f, 0.004f, 0.03f), 0.05f);
			y = -8f;
			break;
		}
		// Starweave replaces whatever material its style chose.
		if (World.Map == MapId.StarweaveObservatory) mat = Art.Mat("white", Art.Hex("0a0c1e"), new Color(0.02f, 0.025f, 0.07f), 0.05f);
		// The painted version replaces the plane only for non-water styles; y is still used below
		// for the motes.
		if (wild != MapLayout.Wild.Water && EnvLook.On("below")) BuildPaintedBelow(wild);
		else Art.MeshObject("Below", plane.Build("below"), mat, DynRoot, new Vector3(0, y, 0), false);

		if (wild == MapLayout.Wild.Sky || wild == MapLayout.Wild.Void) {
			bool clouds = wild == MapLayout.Wild.Sky && World.Map != MapId.StarweaveObservatory;
			Material cloud = Art.Mat("white", Color.white, new Color(0.35f, 0.35f, 0.4f), 0.05f);
			Material obsid = Art.Mat("obsidian", Art.Hex("2a1e3a"), new Color(0.12f, 0.03f, 0.18f), 0.05f);
			Material crystal = Art.Mat("white", Color.Lerp(Color.white, B.crystalColor, 0.6f), B.crystalColor * 1.4f, 0.05f);
			// Up to 70 pieces from at most 900 random tries, spread over a square 20 m wider than
			// the map; UnityEngine.Random is not seeded here, so placement can differ between
			// builds.
			for (int placed = 0, tries = 0; placed < 70 && tries < 900; tries++) {
				var p = new Vector3(Random.Range(-World.Half - 20f, World.Half + 20f), 0, Random.Range(-World.Half - 20f, World.Half + 20f));
				// Rejects open points and points with open ground on the 2 m or 4 m ring.
				if (World.Walkable(p) || WildDepth(p) < 3) continue;
				placed++;
				var mb = new MeshBuilder().Tex(32);
				if (clouds) {
					float sz = Random.Range(5f, 11f);
					for (int b = 0; b < 4; b++) mb.Blob(new Vector3(Random.Range(-1f, 1f) * sz, 0, Random.Range(-1f, 1f) * sz * 0.6f), new Vector3(sz, sz * 0.35f, sz * 0.8f) * Random.Range(0.6f, 1f), placed * 13 + b, 0.25f, false);
					Art.MeshObject("cloudbank", mb.Build("cloud"), cloud, DynRoot, p + Vector3.down * Random.Range(3.5f, 7f), false);
				} else {
					float sz = Random.Range(1.2f, 3.6f);
					mb.Sub(0);
					mb.Blob(Vector3.zero, new Vector3(sz, sz * 0.7f, sz), placed * 17, 0.35f, true);
					mb.Sub(1);
					mb.Prism(new Vector3(0, sz * 0.4f, 0), sz * 0.25f, 0f, sz * 1.4f, 4, 0f, true);
					Art.MeshObject("voidrock", mb.Build("voidrock"), new[] { obsid, crystal }, DynRoot, p + Vector3.down * Random.Range(2f, 7f), false).transform.rotation = Quaternion.Euler(Random.Range(-25f, 25f), Random.value * 360f, Random.Range(-25f, 25f));
				}
			}
		}

		if (wild != MapLayout.Wild.Water) {
			bool soft = EnvLook.On("motes");
			var go = new GameObject("BelowMotes");
			go.transform.SetParent(DynRoot, false);
			go.transform.position = new Vector3(0, y + 1f, 0);
			var em = go.AddComponent<AmbientEmitter>();
			// Kind 1 is used for lava, 4 for the soft look and 3 otherwise; the soft look also
			// lowers the rate from 30 to 8.
			em.kind = wild == MapLayout.Wild.Lava ? 1 : soft ? 4 : 3;
			em.radius = 60f;
			em.rate = soft ? 8f : 30f;
			em.holesOnly = true;
			em.color = wild == MapLayout.Wild.Lava ? Art.Hex("ff7a2a") : World.Map == MapId.StarweaveObservatory ? Art.Hex("d8d0ff") : wild == MapLayout.Wild.Sky ? Art.Hex("fff4d0") : Art.Hex("b48cff");
		}
	}

	// One lip mesh per corner-walkability case: every segment pair gets a
	// two-riser lip, faced both ways; the variant picks the deeper drop.
	static Mesh LodeRimCase(int bits, int variant) {
		// Cache key: each of the 16 corner patterns has two variants, so the key is bits * 2 +
		// variant.
		int key = bits * 2 + variant;
		if (lodeRimCases[key] != null) return lodeRimCases[key];
		var mb = new MeshBuilder().Tex(32);
		int[] seg = LodeRimSegments[bits];
		float drop = variant == 0 ? 0.66f : 0.92f;
		// Each pair of segment midpoints becomes a lip of two risers: one from just below the edge
		// to 0.16 m out and 0.27 m down, then one to 0.08 m out at the drop depth.
		for (int s = 0; s < seg.Length; s += 2) {
			Vector3 a = LodeRimMid[seg[s]], b = LodeRimMid[seg[s + 1]];
			Vector3 tan = Vector3.Cross(b - a, Vector3.up).normalized;
			Vector3 bottom = a + Vector3.down * 0.04f, otherBottom = b + Vector3.down * 0.04f;
			Vector3 a2 = a + tan * 0.16f + Vector3.down * 0.27f, b2 = b + tan * 0.16f + Vector3.down * 0.27f;
			Vector3 floor = a + tan * 0.08f + Vector3.down * drop;
			Vector3 otherFloor = b + tan * 0.08f + Vector3.down * drop;
			// Each quad is added twice with reversed winding, so the lip shows from both sides.
			mb.Quad(bottom, a2, b2, otherBottom);
			mb.Quad(otherBottom, b2, a2, bottom);
			mb.Quad(a2, floor, otherFloor, b2);
			mb.Quad(b2, otherFloor, floor, a2);
		}
		return lodeRimCases[key] = mb.Build("LodeRimCase" + bits + "v" + variant);
	}

	static void BuildLodeRimLips(Material[] materials) {
		if (!EnvLook.On("loderims")) return;
		// Rim lips sit on grid vertices, the corner shared by four cells, hence n - 1 per axis.
		int n = Mathf.RoundToInt(World.Half * 2f / 2f);
		int step = 8; // 16 m batches
		var batches = new Dictionary<int, List<CombineInstance>>();
		for (int iz = 0; iz < n - 1; iz++) for (int ix = 0; ix < n - 1; ix++) {
			Vector3 c = new Vector3(-World.Half + (ix + 1) * 2f, 0, -World.Half + (iz + 1) * 2f);
			if (LodeGate.ContainsStrip(c)) continue;
			// The four cells around the vertex are sampled 1 m away diagonally: bit 1 at (-,-), 2
			// at (+,-), 4 at (+,+), 8 at (-,+).
			int bits = (World.Walkable(c + new Vector3(-1f, 0, -1f)) ? 1 : 0)
				| (World.Walkable(c + new Vector3(1f, 0, -1f)) ? 2 : 0)
				| (World.Walkable(c + new Vector3(1f, 0, 1f)) ? 4 : 0)
				| (World.Walkable(c + new Vector3(-1f, 0, 1f)) ? 8 : 0);
			// All open or all blocked means no rim at this vertex.
			if (bits == 0 || bits == 15) continue;
			int floor = LodeFloorAt(c);
			// Batch key packs the 16 m block and the floor: ix = 17, iz = 9, floor 2 gives 20012.
			// key % 10 recovers the floor to pick the material, which holds only while floor
			// indices stay below 10.
			int b = (ix / step) * 10000 + (iz / step) * 10 + floor;
			List<CombineInstance> lodeBatch;
			if (!batches.TryGetValue(b, out lodeBatch)) batches[b] = lodeBatch = new List<CombineInstance>();
			lodeBatch.Add(new CombineInstance { mesh = LodeRimCase(bits, Art.Hash(ix, iz, 55) > 0.5f ? 1 : 0), transform = Matrix4x4.Translate(c) });
		}
		foreach (var kv in batches) {
			var mesh = new Mesh { name = "LodeRimLips" + kv.Key }; mesh.CombineMeshes(kv.Value.ToArray(), true, true);
			// Each batch becomes one combined static mesh.
			Art.MeshObject(mesh.name, mesh, materials[kv.Key % 10], Root, Vector3.zero, true).isStatic = true;
		}
	}

	// Seven frost terraces on an arc around the fourth Lodestar zone, each
	// skipped where the ground isn't open.
	static void BuildLodeTerraces() {
		for (int i = 0; i < 7; i++) {
			// Angle is 38 degrees plus 17 per terrace, with up to 3 degrees of hash jitter; radius
			// is 22 m plus 4 times a hash.
			float ang = 38f + i * 17f + 6f * (Art.Hash(i, 2, 1) - 0.5f), rad = 22f + 4f * Art.Hash(i, 1, 1);
			Vector3 site = MapLayout.LodeZones[3] + new Vector3(Mathf.Cos(ang * 0.017453292f) * rad, 0, Mathf.Sin(ang * 0.017453292f) * rad);
			if (!LodeScatterOpen(site, 5.5f)) continue;
			// Yaw follows the negated arc angle plus up to 9 degrees of jitter.
			float scale = 0.75f + 0.45f * Art.Hash(i, 4, 1), yaw = -ang + 18f * (Art.Hash(i, 3, 1) - 0.5f);
			LodestarArt.Kit kit = new LodestarArt.Kit(32); LodestarArt.FrostTerrace(kit, scale, Art.Hash(i, 5, 1) >= 0.5f);
			Occlusion.Register(LodeKitObject("lodeFrostTerrace" + i, kit, site, yaw, 1f, true), 2.3f, 4f * scale, -1f);
			// Collision is a box 7 by 4.9 m scaled with the terrace.
			World.AddBox(site, new Vector2(7 * scale, 4.9f * scale), yaw);
			lodeDecorSites.Add(site);
		}
	}

	/// <summary>
	/// In the code shown these counts are only reset to zero, in PrepareLodeFloors.
	/// </summary>
	public static int LodeAuthoredCount { get; private set; }
	public static int LodeDecorCount { get; private set; }
	public static int LodeGroundCellCount { get; private set; }

	static void PrepareLodeFloors() {
		// Counters and decor sites reset on every call, even when the materials are reused.
		LodeGroundCellCount = LodeDecorCount = LodeAuthoredCount = 0;
		lodeDecorSites.Clear();
		// Materials are built once; when the first entry exists the whole set is kept.
		if (lodeFloors != null && lodeFloors[0]) return;
		lodeFloors = new Material[LodeFloorIds.Length];
		for (int i = 0; i < lodeFloors.Length; i++) {
			string id = LodeFloorIds[i], glow = LodestarSpec.GroundGlow(id);
			var floor = new Material(Art.Mat(id, Color.white, null, 0.05f));
			floor.name = "LodeGround|" + id;
			// Emission is added only when the floor id has a glow colour and a real glow texture
			// exists.
			if (glow != null && LodestarArt.RealTex(id + "_glow")) {
				floor.SetTexture("_EmissionMap", Art.Tex(id + "_glow"));
				floor.SetColor("_EmissionColor", Art.Hex(glow) * 1.45f);
				floor.EnableKeyword("_EMISSION");
			}
			// Each floor gets its own seed, 9914 plus 29 per index.
			lodeFloors[i] = TerrainArt.Ground(floor, 9914 + i * 29);
		}
	}
}
}
