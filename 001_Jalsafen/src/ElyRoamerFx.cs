/*
 * Shows two kinds of short-lived marker on the Elysium map: a spinning glyph above each of up to
 * four marked transforms, and a ground ring whose filled arc shows a 0..1 fraction. The static
 * Mark and Grace calls create one persistent instance on first use and only stamp expiry times.
 * LateUpdate then shows, places or hides the objects each frame, so a glyph disappears about 0.45
 * s and the ring about 0.2 s after its last call.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
	public sealed class ElyRoamerFx : MonoBehaviour
	{
		static ElyRoamerFx I;
		public static void Ensure() { if (!I) Build(); }

		/// <summary>
		/// Marking the same hero again extends its slot. Otherwise the first empty or expired slot
		/// is taken, and when all four are live the call is dropped.
		/// </summary>
		public static void Mark(Transform hero)
		{
			if (!hero) return;
			if (!I) Build();
			if (!I) return;
			int slot = -1;
			for (int i = 0; i < Marks; i++)
			{
				if (I.markOf[i] == hero) { I.markUntil[i] = Time.time + 0.45f; return; }
				if (slot < 0 && (!I.markOf[i] || Time.time >= I.markUntil[i])) slot = i;
			}
			if (slot < 0) return;
			I.markOf[slot] = hero;
			I.markUntil[slot] = Time.time + 0.45f;
		}

		public static void Grace(Vector3 at, float k)
		{
			if (!I) Build();
			if (!I) return;
			I.ringAt = at;
			// The clamp keeps the ring mesh index inside ringMeshes; for example, k 0.5 gives
			// RoundToInt(8), so 8 of 16 segments are drawn, which is half a ring.
			I.ringK = Mathf.Clamp01(k);
			I.ringUntil = Time.time + 0.20f;
		}

		const int Marks = 4;
		readonly Transform[] mark = new Transform[Marks];
		readonly Transform[] markOf = new Transform[Marks];
		readonly float[] markUntil = new float[Marks];
		const int RingSegs = 16;
		Transform ringT, trackT;
		MeshFilter ringF;
		int ringShown = -1;
		float ringUntil, ringK;
		Vector3 ringAt;
		static Mesh markMesh, trackMesh;
		/// <summary>
		/// Index 0 stays null; when the rounded count is 0, LateUpdate hides the ring rather than
		/// drawing it.
		/// </summary>
		static Mesh[] ringMeshes;   // 0..RingSegs segments
		static Material markMat, ringMat, trackMat;

		static void Build()
		{
			var go = new GameObject("ElyRoamerFx");
			DontDestroyOnLoad(go);
			I = go.AddComponent<ElyRoamerFx>();
			// Meshes and materials are static, so a later Build reuses them instead of rebuilding
			// them.
			if (!markMesh)
			{
				var mb = new MeshBuilder();
				mb.Box(new Vector3(-0.09f, 0.02f, 0), new Vector3(0.17f, 0.02f, 0.24f), Quaternion.Euler(0, 0, 16));
				mb.Box(new Vector3(0.09f, 0.02f, 0), new Vector3(0.17f, 0.02f, 0.24f), Quaternion.Euler(0, 0, -16));
				mb.Box(new Vector3(0, -0.005f, 0), new Vector3(0.03f, 0.03f, 0.25f));
				markMesh = mb.Build("elyLedgerMark");
			}
			if (!markMat) markMat = Art.UnlitMat("white", Art.Hex("ffb04a"));
			for (int i = 0; i < Marks; i++)
			{
				var o = Art.MeshObject("ely_ledger_mark" + i, markMesh, markMat, go.transform, Vector3.zero, false);
				o.SetActive(false);
				I.mark[i] = o.transform;
			}
			if (ringMeshes == null)
			{
				ringMeshes = new Mesh[RingSegs + 1];
				for (int n = 1; n <= RingSegs; n++) ringMeshes[n] = Ring(n, 0.95f, 1.12f, "elyGraceRing" + n);
				trackMesh = Ring(RingSegs, 0.98f, 1.09f, "elyGraceTrack");
			}
			if (!ringMat) ringMat = Art.UnlitMat("white", Art.Hex("7fe8e0"));
			if (!trackMat) trackMat = Art.UnlitMat("white", new Color(0.498f, 0.91f, 0.878f, 0.25f), true);
			var tr = Art.MeshObject("ely_grace_track", trackMesh, trackMat, go.transform, Vector3.zero, false);
			tr.SetActive(false); I.trackT = tr.transform;
			var ro = Art.MeshObject("ely_grace_ring", ringMeshes[1], ringMat, go.transform, Vector3.zero, false);
			ro.SetActive(false); I.ringT = ro.transform; I.ringF = ro.GetComponent<MeshFilter>();
		}

		static Mesh Ring(int n, float r0, float r1, string name)
		{
			var mb = new MeshBuilder();
			const int segs = 16;
			for (int i = 0; i < n; i++)
			{
				// Each step covers a sixteenth of a turn, and taking 0.04 radians off the end
				// angle leaves a gap between segments. A ring with n below 16 covers only the
				// first n sixteenths, starting from +Z.
				float a = i * Mathf.PI * 2f / segs, b = (i + 1) * Mathf.PI * 2f / segs - 0.04f;
				var v0 = new Vector3(Mathf.Sin(a) * r0, 0, Mathf.Cos(a) * r0);
				var v1 = new Vector3(Mathf.Sin(a) * r1, 0, Mathf.Cos(a) * r1);
				var v2 = new Vector3(Mathf.Sin(b) * r0, 0, Mathf.Cos(b) * r0);
				var v3 = new Vector3(Mathf.Sin(b) * r1, 0, Mathf.Cos(b) * r1);
				mb.QuadUV(v0, v1, v3, v2, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
			}
			return mb.Build(name);
		}

		void Update()
		{
			ElyWayfarer.Tick();
		}

		void LateUpdate()
		{
			bool onEnd = World.Map == MapId.Elysium;
			float now = Time.time;
			for (int i = 0; i < Marks; i++)
			{
			var m = mark[i];
			if (!m) continue;
			bool on = onEnd && markOf[i] && now < markUntil[i];
			if (m.gameObject.activeSelf != on) m.gameObject.SetActive(on);
			// Clearing an expired slot lets Mark reuse it; a live slot that is only hidden off-map
			// keeps its hero.
			if (!on) { if (now >= markUntil[i]) markOf[i] = null; continue; }
			var from = markOf[i].position;
			m.SetPositionAndRotation(from + Vector3.up * (2.75f + Mathf.Sin(now * 3f + i) * 0.06f),
				Quaternion.Euler(-20, Mathf.Repeat(now * 70f, 360f), 0)); // crown seen from above
		}
		bool on2 = onEnd && now < ringUntil;
		int seg = Mathf.Clamp(Mathf.RoundToInt(ringK * RingSegs), 0, RingSegs);
		bool ringOn = on2 && seg > 0;
		if (ringT && ringT.gameObject.activeSelf != ringOn) ringT.gameObject.SetActive(ringOn);
		if (trackT && trackT.gameObject.activeSelf != on2) trackT.gameObject.SetActive(on2);
		if (!on2) return;
		var c = ringAt + Vector3.up * 0.06f;
		// The track sits slightly below the ring so the filled arc draws over it.
		if (trackT) trackT.position = c + Vector3.down * 0.005f;
		if (!ringOn || !ringT) return;
		ringT.position = c;
		// Because ringShown starts at -1, the first visible frame always assigns a mesh.
		if (seg != ringShown && ringF) { ringShown = seg; ringF.sharedMesh = ringMeshes[seg]; }
		}
	}
}
