/*
 * Decorates a humanoid rig's ascendant gear with glowing effects. Attach hands the work to
 * ItemAuraWorld17 and ItemAuraOrnaments17 when that path is available and not switched off.
 * Otherwise it wraps two Corona shells around each ascendant body group and each ascendant weapon
 * or offhand, adds orbiting Comets to held items and a HelmHalo for an ascendant helm, and seeds
 * an AscendantAmbience16 with the chosen item. Hull meshes are cached in a static table shared by
 * every rig. Each component owns its material and destroys it, and animates in LateUpdate in
 * stepped ticks of at least 1/15 s.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen {
	// The Ascendant aura: a blazing corona that hugs what the hero wears and wields,
	// comets orbiting the weapon and a halo over an ascendant helm. Colours come from
	// the item. When ItemAuraWorld17 is available it takes over, with
	// ItemAuraOrnaments17 layered on top.
	public static class AscendantAura16 {
		public static void Attach(HumanoidRig r, HumanoidStyle st, GearLook g) {
			// The delegating branch returns before the body-glow, active and equipment checks
			// below, so those apply only to the fallback path.
			if (ItemLook16.On && !LiveConfig.Off("ascendant") && ItemAuraWorld17.Available) {
				ItemAuraWorld17.Attach(r, st, g);
				ItemAuraOrnaments17.Attach(r, st, g);
				return;
			}
			// Bails out when any body-glow channel exceeds 0.001, so a style that already glows
			// gets no corona.
			if (!ItemLook16.On || !r || !g.equipmentSpecified || st.bodyGlow.maxColorComponent > 1e-3f) return;
			if (!r.gameObject.activeInHierarchy) return;
			// A scale of zero or below is treated as 1 for the halo and ambience sizes.
			float ss = st.scale > 0f ? st.scale : 1f;
			Item best = null;
			// The weapon claims best first; the offhand only becomes best when the weapon is not
			// ascendant. Both pass st.weapon, but Held ignores the kind on the offhand path.
			if (ItemLook16.Ascendant(g.weaponItem)) { Held(Holder(r.weapon, "WeaponGeometry"), g.weaponItem, st.weapon, false); best = g.weaponItem; }
			if (ItemLook16.Ascendant(g.offhandItem)) { Held(Holder(r.offhand, "OffhandGeometry"), g.offhandItem, st.weapon, true); if (best == null) best = g.offhandItem; }
			var body = new Dictionary<Transform, List<MeshFilter>>();
			var bodyItem = new Dictionary<Transform, Item>();
			Item helmItem = null;
			// Inactive children are included. Visuals are grouped by their parent transform so
			// that pieces sharing a parent merge into one corona. The first item seen under a key
			// colours the whole group.
			foreach (var v in r.GetComponentsInChildren<ReferenceItemVisual>(true)) {
				Item it = v.Item;
				if (it == null || v.Slot == Slot.Weapon || v.Slot == Slot.Offhand || !ItemLook16.Ascendant(it)) continue;
				Transform key = v.transform.parent != null ? v.transform.parent : v.transform;
				List<MeshFilter> list;
				if (!body.TryGetValue(key, out list)) { list = new List<MeshFilter>(); body[key] = list; bodyItem[key] = it; }
				// Skip drops generated meshes such as the asc16Comets object, so existing effect
				// geometry is not wrapped again.
				foreach (var f in v.GetComponentsInChildren<MeshFilter>(true)) if (f.sharedMesh && !Skip(f)) list.Add(f);
				if (v.Slot == Slot.Helm) helmItem = it;
				// Best ends as the highest ilvl ascendant item; on a tie the earlier one stays, so
				// a weapon wins ties against armour.
				if (best == null || it.ilvl > best.ilvl) best = it;
			}
			foreach (var kv in body) {
				// A group whose meshes were all skipped has nothing to wrap.
				if (kv.Value.Count == 0) continue;
				// Inner shell: pushed 0.04 at full strength and emitting tongues. Outer shell:
				// pushed 0.085 at 0.55 strength with no tongues.
				Corona.Build(kv.Key, kv.Value, bodyItem[kv.Key], 0.04f, false, 1f, true);
				Corona.Build(kv.Key, kv.Value, bodyItem[kv.Key], 0.085f, false, 0.55f, false);
			}
			if (helmItem != null && r.head) HelmHalo.Build(r.head, helmItem, ss);
			if (best != null) r.gameObject.AddComponent<AscendantAmbience16>().Setup(r, best, ss);
		}

		/// <summary>
		/// Prefers the named geometry child and falls back to the pivot itself. A missing pivot
		/// yields null, which Held rejects.
		/// </summary>
		static Transform Holder(Transform pivot, string name) {
			if (!pivot) return null;
			Transform t = pivot.Find(name);
			return t ? t : pivot;
		}

		/// <summary>
		/// Matches outline, shard and Floater exactly, aura and asc16 as ordinal prefixes, or any
		/// object that carries a WeaponAura.
		/// </summary>
		internal static bool Skip(MeshFilter f) {
			string n = f.name;
			return n == "outline" || n.StartsWith("aura", System.StringComparison.Ordinal)
				|| n.StartsWith("asc16", System.StringComparison.Ordinal)
				|| n == "shard" || n == "Floater" || f.GetComponent<WeaponAura>();
		}

		static void Held(Transform holder, Item item, WeaponKind kind, bool offhand) {
			if (!holder) return;
			var list = new List<MeshFilter>();
			foreach (var f in holder.GetComponentsInChildren<MeshFilter>(true)) if (f.sharedMesh && !Skip(f)) list.Add(f);
			if (list.Count == 0) return;
			// Comets and the surge point are added only when the core shell was built. The outer
			// halo shell uses 0.14 push at 0.34 strength.
			var core = Corona.Build(holder, list, item, 0.075f, true, 1f, true);
			if (!core) return;
			Corona.Build(holder, list, item, 0.14f, true, 0.34f, false);
			// The bounds are in holder space, which is the same space the comet centre and
			// SetSurge expect.
			Bounds b = LocalBounds(holder, list);
			Vector3 at;
			Vector3 a1, a2;
			float radius;
			if (offhand) {
				// Offhand orbit lies in the XY plane. Example: extents x 0.2 and y 0.35 give a
				// radius of max(0.18, 0.45) = 0.45.
				at = b.center; a1 = Vector3.right; a2 = Vector3.up; radius = Mathf.Max(0.18f, Mathf.Max(b.extents.x, b.extents.y) + 0.1f);
			} else if (kind == WeaponKind.Staff) {
				// The staff orbit sits on the shaft axis 0.18 below the top, in the XZ plane.
				at = new Vector3(0f, b.max.y - 0.18f, 0f); a1 = Vector3.right; a2 = Vector3.forward; radius = 0.24f;
			} else if (kind == WeaponKind.Bow) {
				at = b.center; a1 = Vector3.right; a2 = Vector3.forward; radius = 0.26f;
			} else {
				// The blade orbit sits at 55% of max z. Example: max.z 1.0 puts it at z 0.55;
				// extents.x 0.02 gives radius max(0.17, 0.15) = 0.17.
				at = new Vector3(b.center.x, b.center.y, b.max.z * 0.55f); a1 = Vector3.right; a2 = Vector3.up; radius = Mathf.Max(0.17f, b.extents.x + 0.13f);
			}
			Comets.Build(holder, item, at, a1, a2, radius);
			core.SetSurge(at);
		}

		/// <summary>
		/// Projects the eight corners of each mesh's local bounds into holder space and grows a box
		/// around them. The first corner seeds the box so the origin is not pulled in. An empty
		/// list returns a zero box at the origin.
		/// </summary>
		static Bounds LocalBounds(Transform holder, List<MeshFilter> filters) {
			bool has = false;
			Bounds bounds = new Bounds();
			Matrix4x4 l2h = holder.worldToLocalMatrix;
			foreach (var f in filters) {
				Bounds b = f.sharedMesh.bounds;
				Matrix4x4 m = l2h * f.transform.localToWorldMatrix;
				for (int i = 0; i < 8; i++) {
					// The low three bits of i choose the sign per axis. Example: i = 5 (binary
					// 101) gives the corner (+x, -y, +z).
					Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
					if (!has) { bounds = new Bounds(p, Vector3.zero); has = true; }
					else bounds.Encapsulate(p);
				}
			}
			return bounds;
		}

		/// <summary>
		/// Returns 1 for the local hero or when no rig is found. Other rigs map Ghosts.OthersFx as
		/// follows: 0 or below gives 1, 1 gives 0.4, and 2 or more gives 0, which stops emission.
		/// </summary>
		internal static float ParticleShare(Transform t) {
			var rig = t ? t.GetComponentInParent<HumanoidRig>() : null;
			if (!rig || rig.localHero) return 1f;
			int budget = Ghosts.OthersFx;
			return budget >= 2 ? 0f : (budget == 1 ? 0.4f : 1f);
		}

		// Blazing corona: a welded hull of the gear mesh pushed outward, a stepped
		// shimmer that brightens on surges, and glowing tongues flaring off it.
		public sealed class Corona : MonoBehaviour {
			/// <summary>
			/// Keyed by source mesh and push in thousandths (0.075 becomes 75). An entry whose mesh
			/// was destroyed is rebuilt.
			/// </summary>
			static readonly Dictionary<(Mesh, int), Mesh> hulls = new Dictionary<(Mesh, int), Mesh>();
			Material mat;
			Mesh combined;
			Color colour;
			Color colour2;
			Vector3[] spots;
			/// <summary>
			/// t is the animation clock, step the tick accumulator, tongues the fractional count of
			/// pending tongues, surge a 0 to 1 flash level, nextSurge the countdown and rate the
			/// tongues per second.
			/// </summary>
			float t, step, tongues, surge, nextSurge, rate;
			bool held;
			bool hasSurge;
			Vector3 surgeAt;
			int seq;
			float strength = 1f;
			public Color Colour => colour;

			internal static Corona Build(Transform parent, List<MeshFilter> filters, Item item, float push, bool held, float strength, bool tongues) {
				List<CombineInstance> combine = new List<CombineInstance>();
				Matrix4x4 w2l = parent.worldToLocalMatrix;
				foreach (var f in filters) {
					// Each transform maps a filter into parent space, so the combined mesh sits
					// under parent at identity.
					combine.Add(new CombineInstance { mesh = Hull(f.sharedMesh, push), transform = w2l * f.transform.localToWorldMatrix });
				}
				if (combine.Count == 0) return null;
				Mesh mesh = new Mesh { name = "asc16Corona" };
				// 16-bit indices cannot address more than 65535 vertices, so larger totals switch
				// to 32-bit.
				if (CountVertices(combine) > 65000) mesh.indexFormat = IndexFormat.UInt32;
				mesh.CombineMeshes(combine.ToArray(), true, true);
				Color c = ItemLook16.AuraColor(item);
				Color c2 = ItemLook16.AuraColor2(item);
				Material m = FxArt.Ready
					? FxArt.Shell(c, held ? 0.34f : 0.28f, held ? 0.62f : 0.75f, held ? 1.55f : 1.35f, 0.38f)
					: Art.NewFadeMat("white", c * 0.35f, true);
				m.name = "asc16Corona";
				// Front-face culling draws only the back faces of the inflated hull.
				m.SetFloat("_Cull", (float)CullMode.Front);
				m.renderQueue = 3012;
				var go = Art.MeshObject("asc16Corona", mesh, m, parent, Vector3.zero, false);
				go.layer = parent.gameObject.layer;
				var corona = go.AddComponent<Corona>();
				corona.mat = m;
				corona.combined = mesh;
				corona.colour = c;
				corona.colour2 = c2;
				corona.held = held;
				corona.strength = strength;
				// Tongues per second: 14 on held items, 3.6 on body shells, 0 when tongues is
				// false.
				corona.rate = !tongues ? 0f : (held ? 14f : 3.6f);
				Vector3[] verts = mesh.vertices;
				corona.spots = new Vector3[Mathf.Min(64, verts.Length)];
				// Up to 64 sample vertices are spread across the mesh. Example: with 100 vertices,
				// i = 0 picks 13 and i = 1 picks 7932 % 100 = 32.
				for (int i = 0; i < corona.spots.Length; i++) corona.spots[i] = verts[(i * 7919 + 13) % verts.Length];
				int h = ItemLook16.Hash(item);
				// The item hash staggers the animation phase and the first surge. Example: h =
				// 1234 gives t = 234 × 0.0137 ≈ 3.21 and nextSurge = 1.2 + 10 × 0.13 = 2.5 s.
				corona.t = (h % 1000) * 0.0137f;
				corona.nextSurge = 1.2f + (h % 17) * 0.13f;
				return corona;
			}

			static int CountVertices(List<CombineInstance> parts) {
				int total = 0;
				foreach (var p in parts) total += p.mesh.vertexCount;
				return total;
			}

			/// <summary>
			/// Only Held calls this, so only weapon and offhand cores ever surge.
			/// </summary>
			internal void SetSurge(Vector3 local) {
				hasSurge = true;
				surgeAt = local;
			}

			/// <summary>
			/// Averages normals per 2 mm cell so that split vertices at hard edges move together
			/// and the shell stays closed. Example: a cube corner with normals x, y and z sums to
			/// (1,1,1); normalised, it moves each copy about 0.577 × push along every axis. When
			/// normals are missing, up is used.
			/// </summary>
			static Mesh Hull(Mesh m, float push) {
				var key = (m, Mathf.RoundToInt(push * 1000f));
				Mesh grown;
				if (hulls.TryGetValue(key, out grown) && grown) return grown;
				Vector3[] v = m.vertices;
				Vector3[] n = m.normals;
				var sum = new Dictionary<Vector3Int, Vector3>();
				for (int i = 0; i < v.Length; i++) {
					Vector3Int c = Cell(v[i]);
					Vector3 acc;
					sum.TryGetValue(c, out acc);
					sum[c] = acc + (n.Length == v.Length ? n[i] : Vector3.up);
				}
				var outV = new Vector3[v.Length];
				var outN = new Vector3[v.Length];
				for (int i = 0; i < v.Length; i++) {
					outN[i] = sum[Cell(v[i])].normalized;
					outV[i] = v[i] + outN[i] * push;
				}
				// Instantiate copies the triangles and UVs; only the positions and normals are
				// replaced.
				grown = Object.Instantiate(m);
				grown.name = m.name + "_asc16";
				grown.vertices = outV;
				grown.normals = outN;
				grown.RecalculateBounds();
				hulls[key] = grown;
				HumanoidRig.KeepForSession(grown);
				return grown;
			}

			static Vector3Int Cell(Vector3 p) {
				return new Vector3Int(Mathf.RoundToInt(p.x * 500f), Mathf.RoundToInt(p.y * 500f), Mathf.RoundToInt(p.z * 500f));
			}

			void LateUpdate() {
				float dt = Time.deltaTime;
				t += dt;
				step += dt;
				// Surge decays at 1.8 per second, so a full flash fades in about 0.56 s.
				surge = Mathf.MoveTowards(surge, 0f, dt * 1.8f);
				if (hasSurge) {
					nextSurge -= dt;
					// After the first surge, later surges fire every 3.1 to 3.9 s.
					if (nextSurge <= 0f) { nextSurge = 3.1f + Random.value * 0.8f; Surge(); }
				}
				if (step >= 1f / 15f) {
					// Resetting to zero drops the leftover time, so ticks come at most 15 times
					// per second.
					step = 0f;
					// Maps the sine wave to 0..1 and floors it to quarters. Example: a held core
					// at idle 0.5 with no surge glows at 0.58 + 0.11 = 0.69.
					float idle = Mathf.Floor((0.5f + Mathf.Sin(t * 2.1f) * 0.5f) * 4f) / 4f;
					float s = Mathf.Floor(surge * 4f) / 4f;
					float glow = ((held ? 0.58f : 0.6f) + idle * 0.22f + s * 0.5f) * strength;
					// With FxArt the glow drives alpha, capped at 1; otherwise it scales the fade
					// colour.
					if (mat) mat.SetColor("_BaseColor", FxArt.Ready ? new Color(colour.r, colour.g, colour.b, Mathf.Min(1f, glow)) : colour * (0.25f + glow * 0.3f));
				}
				if (rate <= 0f || spots == null || spots.Length == 0) return;
				Vector3 pos = transform.position;
				// The backlog is cleared while far from the viewer, so no burst fires on return.
				if (!ReferenceEquipmentFx.NearViewer(pos)) { tongues = 0f; return; }
				float share = AscendantAura16.ParticleShare(transform);
				if (share <= 0f) return;
				// Surge can double the rate. The 1.5 cap allows at most one tongue per frame.
				// Example: 14 per second at 60 fps adds about 0.23 per frame.
				tongues = Mathf.Min(1.5f, tongues + dt * rate * share * (1f + surge));
				while (tongues >= 1f) {
					tongues -= 1f;
					// A refused budget still consumes the tongue.
					if (!ReferenceEquipmentFx.TryBudget(pos)) continue;
					seq++;
					Vector3 from = transform.TransformPoint(spots[(seq * 37 + Random.Range(0, spots.Length)) % spots.Length]);
					// Every fourth tongue is whitened, other multiples of 3 use colour2 and the
					// rest use colour. Example: seq 12 is whitened and seq 9 uses colour2.
					Color c = seq % 4 == 0 ? Color.Lerp(colour, Color.white, 0.45f) : seq % 3 == 0 ? colour2 : colour;
					Fx.Glow(from, c, 1, 0.015f, held ? 1.2f : 0.85f, held ? 0.09f : 0.065f, held ? 0.7f : 0.6f);
				}
			}

			void Surge() {
				surge = 1f;
				// surgeAt is in holder space, the corona's parent.
				Vector3 pos = transform.parent ? transform.parent.TransformPoint(surgeAt) : transform.position;
				if (!ReferenceEquipmentFx.NearViewer(pos) || AscendantAura16.ParticleShare(transform) <= 0f) return;
				// Emits a ring and up to five glows, stopping at the first budget refusal.
				if (ReferenceEquipmentFx.TryBudget(pos)) RingWave.Burst(pos, Color.Lerp(colour, Color.white, 0.25f), 0.55f, 0.3f);
				for (int i = 0; i < 5; i++) {
					if (!ReferenceEquipmentFx.TryBudget(pos)) break;
					Fx.Glow(pos, i % 2 == 0 ? colour : colour2, 1, 0.12f, 0.9f, 0.06f, 0.45f);
				}
			}

			void OnDestroy() {
				// The cached hull meshes are not destroyed here; only the material and the
				// combined mesh are.
				if (mat) Destroy(mat);
				if (combined) Destroy(combined);
			}
		}

		// Comets of ascendant flame orbiting mid-weapon: billboarded comet strips
		// tracing two tilted loops around the point, each with its own tempo.
		public sealed class Comets : MonoBehaviour {
			Mesh mesh;
			Material mat;
			/// <summary>
			/// The centre and two axis pairs, one per loop, are all in holder space.
			/// </summary>
			Vector3 centre, a1, b1, a2, b2;
			float radius;
			float t;
			static readonly Vector2[] uvs = BuildUvs();
			static readonly int[] tris = BuildTris();
			/// <summary>
			/// Eight quads (two loops, each with a head and three tail pieces) at four vertices
			/// each.
			/// </summary>
			readonly Vector3[] verts = new Vector3[32];
			readonly Color[] cols = new Color[32];
			Color colour;
			Color colour2;
			float step;
			/// <summary>
			/// Maps a layer to a camera that renders it; the cache is cleared every 2 s of unscaled
			/// time.
			/// </summary>
			static readonly Dictionary<int, Camera> views = new Dictionary<int, Camera>();
			static float viewsAt = -10f;

			static Vector2[] BuildUvs() {
				var u = new Vector2[32];
				for (int i = 0; i < 8; i++) {
					u[i * 4] = new Vector2(0, 0); u[i * 4 + 1] = new Vector2(0, 1);
					u[i * 4 + 2] = new Vector2(1, 1); u[i * 4 + 3] = new Vector2(1, 0);
				}
				return u;
			}

			static int[] BuildTris() {
				// Two triangles per quad: 8 × 6 = 48 indices.
				var tri = new int[48];
				for (int i = 0; i < 8; i++) {
					int v = i * 4;
					int t = i * 6;
					tri[t] = v; tri[t + 1] = v + 1; tri[t + 2] = v + 2; tri[t + 3] = v; tri[t + 4] = v + 2; tri[t + 5] = v + 3;
				}
				return tri;
			}

			internal static void Build(Transform holder, Item item, Vector3 centre, Vector3 axisA, Vector3 axisB, float radius) {
				if (!FxArt.Ready) return;
				var go = new GameObject("asc16Comets");
				go.transform.SetParent(holder, false);
				go.layer = holder.gameObject.layer;
				var c = go.AddComponent<Comets>();
				c.centre = centre;
				c.radius = radius;
				// Rotating axisA about itself leaves it unchanged, so the loops differ only in b,
				// tilted ±35°. When the axes are parallel, the second loop keeps the untilted
				// plane.
				Vector3 cross = Vector3.Cross(axisA, axisB).normalized;
				c.a1 = Quaternion.AngleAxis(35f, axisA) * axisA;
				c.b1 = Quaternion.AngleAxis(35f, axisA) * axisB;
				c.a2 = Quaternion.AngleAxis(-35f, axisA) * axisA;
				c.b2 = Quaternion.AngleAxis(-35f, axisA) * axisB;
				if (cross.sqrMagnitude < 0.5f) { c.a2 = axisA; c.b2 = axisB; }
				c.colour = ItemLook16.AuraColor(item);
				c.colour2 = ItemLook16.AuraColor2(item);
				c.t = (ItemLook16.Hash(item) % 997) * 0.01f;
				c.mesh = new Mesh { name = "asc16Comets" };
				c.mesh.MarkDynamic();
				c.mat = FxArt.Mat(FxArt.Orb, true, 4f, 0.85f, 1.75f, 1.05f, 0f, 0f, true);
				c.mat.name = "asc16Comet";
				c.mat.renderQueue = 3014;
				var mr = go.AddComponent<MeshRenderer>();
				mr.sharedMaterial = c.mat;
				mr.shadowCastingMode = ShadowCastingMode.Off;
				mr.receiveShadows = false;
				go.AddComponent<MeshFilter>().sharedMesh = c.mesh;
				c.Place(true);
			}

			static Camera ViewFor(int layer) {
				// Uses the pixel camera or the main camera when it renders the layer. Otherwise it
				// looks for another camera that does, falling back to the own camera, which may be
				// null.
				Camera own = PixelCamera.I ? PixelCamera.I.cam : Camera.main;
				if (own && (own.cullingMask & (1 << layer)) != 0) return own;
				if (Time.unscaledTime - viewsAt > 2f) { views.Clear(); viewsAt = Time.unscaledTime; }
				Camera hit;
				if (views.TryGetValue(layer, out hit) && hit) return hit;
				hit = own;
				foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude)) {
					if (c && (c.cullingMask & (1 << layer)) != 0 && c != own) { hit = c; break; }
				}
				views[layer] = hit;
				return hit;
			}

			void Place(bool first) {
				var cam = ViewFor(gameObject.layer);
				Vector3 camRight = cam ? cam.transform.right : Vector3.right;
				Vector3 camUp = cam ? cam.transform.up : Vector3.up;
				var holder = transform;
				for (int loop = 0; loop < 2; loop++) {
					Vector3 a = loop == 0 ? a1 : a2;
					Vector3 b = loop == 0 ? b1 : b2;
					float speed = loop == 0 ? 2.6f : -2.1f;
					float phase = loop == 0 ? 0f : Mathf.PI;
					for (int i = 0; i < 4; i++) {
						// Loop two runs backwards and starts half a turn ahead. Each tail piece
						// trails 0.32 rad behind in the direction of motion.
						float ang = t * speed + phase - i * 0.32f * Mathf.Sign(speed);
						Vector3 p = centre + (a * Mathf.Cos(ang) + b * Mathf.Sin(ang)) * radius;
						Vector3 w = holder.TransformPoint(p);
						float half = (i == 0 ? 0.06f : i == 1 ? 0.045f : i == 2 ? 0.034f : 0.024f) * holder.lossyScale.x;
						// Quads shrink from head to tail, and f dims both colour and alpha: 1,
						// 0.6, 0.36, 0.2.
						float f = i == 0 ? 1f : i == 1 ? 0.6f : i == 2 ? 0.36f : 0.2f;
						// Example: loop 1, piece 2 starts at vertex (4 + 2) × 4 = 24.
						int v = (loop * 4 + i) * 4;
						// Corners are built from the camera axes in world space and mapped back,
						// so quads face the camera whatever the holder's rotation.
						verts[v] = holder.InverseTransformPoint(w - camRight * half - camUp * half);
						verts[v + 1] = holder.InverseTransformPoint(w - camRight * half + camUp * half);
						verts[v + 2] = holder.InverseTransformPoint(w + camRight * half + camUp * half);
						verts[v + 3] = holder.InverseTransformPoint(w + camRight * half - camUp * half);
						Color cc = i == 0 ? Color.Lerp(loop == 0 ? colour : colour2, Color.white, 0.45f) : (loop == 0 ? colour : colour2);
						cc = new Color(cc.r * f, cc.g * f, cc.b * f, f);
						cols[v] = cols[v + 1] = cols[v + 2] = cols[v + 3] = cc;
					}
				}
				mesh.vertices = verts;
				mesh.colors = cols;
				// The topology never changes, so UVs and triangles are set once, after the
				// vertices they index.
				if (first) { mesh.uv = uvs; mesh.triangles = tris; }
				mesh.RecalculateBounds();
			}

			void LateUpdate() {
				t += Time.deltaTime;
				step += Time.deltaTime;
				if (step < 1f / 15f) return;
				step = 0f;
				if (mesh) Place(false);
			}

			void OnDestroy() {
				if (mesh) Destroy(mesh);
				if (mat) Destroy(mat);
			}
		}

		// A star-ring crowns the head and slowly turns.
		public sealed class HelmHalo : MonoBehaviour {
			/// <summary>
			/// Shared unit-radius meshes are scaled per halo through localScale and rebuilt if
			/// destroyed.
			/// </summary>
			static Mesh band;
			static Mesh studs;
			Material mat;
			float t;
			float step;
			float ang;
			Color colour;

			internal static void Build(Transform head, Item item, float s) {
				if (!FxArt.Ready) return;
				Bounds b = HeadBounds(head, s);
				// Example: with s = 1 and extents x 0.12 and z 0.1, 0.9 × 0.12 = 0.108 is clamped
				// up to 0.16.
				float r = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) * 0.9f, 0.16f * s, 0.3f * s);
				if (!band) { band = Band(1f, 0.055f, 32, "asc16HaloBand"); HumanoidRig.KeepForSession(band); }
				if (!studs) { studs = Studs(1f, 4, 0.16f, 0.09f, "asc16HaloStuds"); HumanoidRig.KeepForSession(studs); }
				var go = new GameObject("asc16Halo");
				go.transform.SetParent(head, false);
				go.layer = head.gameObject.layer;
				// Sits 0.1 × s above the top of the head and is tipped back 10° about X.
				go.transform.localPosition = new Vector3(b.center.x, b.max.y + 0.1f * s, b.center.z);
				go.transform.localRotation = Quaternion.Euler(-10f, 0f, 0f);
				go.transform.localScale = Vector3.one * r;
				var h = go.AddComponent<HelmHalo>();
				h.colour = ItemLook16.AuraColor(item);
				h.mat = FxArt.Mat(FxArt.Line, true, 4f, 0.8f, 1.55f, 1.05f, 0f, 0f, false);
				h.mat.SetColor("_BaseColor", new Color(h.colour.r, h.colour.g, h.colour.b, 0.9f));
				h.mat.name = "asc16Halo";
				h.mat.renderQueue = 3012;
				Art.MeshObject("asc16HaloBand", band, h.mat, go.transform, Vector3.zero, false).layer = go.layer;
				Art.MeshObject("asc16HaloStuds", studs, h.mat, go.transform, Vector3.zero, false).layer = go.layer;
				h.t = (ItemLook16.Hash(item) % 911) * 0.01f;
			}

			/// <summary>
			/// Uses the same corner projection as LocalBounds over HeadGeometry. It falls back to a
			/// fixed box scaled by s when the geometry or its meshes are absent.
			/// </summary>
			static Bounds HeadBounds(Transform head, float s) {
				Transform geometry = head.Find("HeadGeometry");
				Bounds fallback = new Bounds(new Vector3(0f, 0.3f, 0f) * s, new Vector3(0.4f, 0.5f, 0.4f) * s);
				if (!geometry) return fallback;
				bool has = false;
				Bounds bounds = new Bounds();
				Matrix4x4 l2h = head.worldToLocalMatrix;
				foreach (var f in geometry.GetComponentsInChildren<MeshFilter>(true)) {
					if (!f.sharedMesh || AscendantAura16.Skip(f)) continue;
					Bounds meshBounds = f.sharedMesh.bounds;
					Matrix4x4 m = l2h * f.transform.localToWorldMatrix;
					for (int i = 0; i < 8; i++) {
						Vector3 p = m.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
						if (!has) { bounds = new Bounds(p, Vector3.zero); has = true; }
						else bounds.Encapsulate(p);
					}
				}
				return has ? bounds : fallback;
			}

			/// <summary>
			/// A flat ring of seg quads in the XZ plane between radius r - w and r + w. The inner
			/// edge gets UV 0 and the outer edge UV 1.
			/// </summary>
			static Mesh Band(float r, float w, int seg, string name) {
				var b = new MeshBuilder();
				for (int i = 0; i < seg; i++) {
					float a0 = i * Mathf.PI * 2f / seg;
					float a1 = (i + 1) * Mathf.PI * 2f / seg;
					Vector3 p0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
					Vector3 p1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
					b.QuadUV(p0 * (r - w), p1 * (r - w), p1 * (r + w), p0 * (r + w),
						new Vector2(0, 0), new Vector2(0, 0), new Vector2(1, 1), new Vector2(1, 1));
				}
				return b.Build(name);
			}

			/// <summary>
			/// n diamonds spaced around the ring, each spanning ±len radially and ±wid
			/// tangentially.
			/// </summary>
			static Mesh Studs(float r, int n, float len, float wid, string name) {
				var b = new MeshBuilder();
				for (int i = 0; i < n; i++) {
					float a = Mathf.PI * 0.25f + i * Mathf.PI * 2f / n; // corners between the cardinal arms
					Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
					Vector3 n2 = new Vector3(-d.z, 0f, d.x);
					Vector3 c = d * r;
					b.QuadUV(c - d * len, c + n2 * wid, c + d * len, c - n2 * wid,
						new Vector2(0, 0.5f), new Vector2(0.5f, 1), new Vector2(1, 0.5f), new Vector2(0.5f, 0));
				}
				return b.Build(name);
			}

			void LateUpdate() {
				t += Time.deltaTime;
				step += Time.deltaTime;
				if (step < 1f / 15f) return;
				step = 0f;
				// 2.4° per tick, at most 15 ticks per second, so a full turn takes at least 10 s.
				ang += 144f / 60f; // slow turn
				transform.localRotation = Quaternion.Euler(-10f, ang, 0f);
				// Alpha steps between 0.7 and 1.0 in quarters.
				float idle = Mathf.Floor((0.5f + Mathf.Sin(t * 1.7f) * 0.5f) * 4f) / 4f;
				if (mat) mat.SetColor("_BaseColor", new Color(colour.r, colour.g, colour.b, 0.7f + idle * 0.3f));
			}

			void OnDestroy() {
				// The band and stud meshes are shared, so only the material is destroyed.
				if (mat) Destroy(mat);
			}
		}
	}
}
