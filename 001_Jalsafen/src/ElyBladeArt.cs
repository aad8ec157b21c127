using UnityEngine;

namespace Jalsafen
{
	// the planted blade: a long flat steel plate with a gold crossbar and the hilt sticking up, all authored at
	// build scale (y=0 at the ground) so the same mesh serves every planted blade, shard and flying card. Three
	// materials: steel, gold, and a cloth-wrapped shaft in the keeper's blue
	internal static class ElyBladeArt
	{
		private static Mesh blade;
		private static Mesh disc;
		private static Material[] bladeMats;
		private static Material crust, hot;

		public static Mesh Blade
		{
			get
			{
				// Built once and shared by every planted blade, shard and card; a destroyed mesh
				// reads as false and is rebuilt on the next read.
				if (blade) return blade;
				var b = new MeshBuilder().Tex(32);
				b.Sub(0);
				// the blade, a flat plate facing X
				b.Box(new Vector3(0f, 0.45f, 0f), new Vector3(0.12f, 1.10f, 0.03f));
				b.Box(new Vector3(0f, -0.06f, 0f), new Vector3(0.06f, 0.10f, 0.025f));   // the tang going into the ground
				b.Sub(1);
				b.Box(new Vector3(0f, 1.03f, 0f), new Vector3(0.42f, 0.06f, 0.08f));     // gold crossbar high up
				b.Sub(2);
				b.Box(new Vector3(0f, 1.18f, 0f), new Vector3(0.06f, 0.24f, 0.06f));     // hilt shaft
				b.Box(new Vector3(0f, 1.34f, 0f), new Vector3(0.10f, 0.10f, 0.10f));     // pommel
				blade = b.Build("elyPlantedBlade");
				return blade;
			}
		}

		public static Mesh Disc
		{
			get
			{
				if (disc) return disc;
				var b = new MeshBuilder();
				b.DiscUV(1f, 16, 0.04f);
				disc = b.Build("elyShardDisc");
				return disc;
			}
		}

		public static Material[] BladeMats
		{
			get
			{
				// Checks the first material as well as the array, so materials destroyed on a
				// scene swap are rebuilt instead of handed out dead.
				if (bladeMats != null && bladeMats[0]) return bladeMats;
				bladeMats = new Material[3];
				// steel: ely_metal when the pack is in, else Art.Mat
				bladeMats[0] = CyviraToonMat.Prop("ely_metal", Art.Hex("d4d8e2"), Art.Hex("3a3044"))
					?? Art.Mat("white", Art.Hex("d4d8e2"), null, 0.05f);
				// gold: ely_gold when present, else the plain gold metal
				bladeMats[1] = CyviraToonMat.Prop("ely_gold", Art.Hex("d8a83a"), Art.Hex("4a3a32"))
					?? Art.Metal("gold", Art.Hex("d8a83a"));
				// keeper blue cloth with its one orange stripe
				bladeMats[2] = CyviraToonMat.Prop("ely_cloth", Art.Hex("2a3a6a"), Art.Hex("4a3a32"), "white", Art.Hex("ffb04a"))
					?? Art.Mat("white", Art.Hex("2a3a6a"), null, 0.05f);
				return bladeMats;
			}
		}

		// the burning-shard trap: a flat disc of dark crust with a hot core on top
		public static Material Crust => crust ? crust : (crust = Art.UnlitMat("white", new Color(0.227f, 0.18f, 0.188f, 0.35f), true,
			false, false));
		public static Material Hot => hot ? hot : (hot = Art.UnlitMat("white", new Color(1f, 0.54f, 0.16f, 0.30f), true,
			false, false));
	}

	// owns the running tick for the blades: toppling blades, flying cards, burning shards. Only exists on the
	// Elysium map, so the idle cost elsewhere is nil
	public sealed class ElyBladesRunner : MonoBehaviour
	{
		private static ElyBladesRunner I;
		internal static Transform Root { get { Ensure(); return I ? I.transform : null; } }

		public static void Ensure()
		{
			// Does nothing off this map or before the dynamic root exists, so Root stays null
			// there and every spawn call bails out.
			if (I || World.Map != MapId.Elysium || !WorldGen.DynRoot) return;
			var go = new GameObject("ElyBladesRunner");
			go.transform.SetParent(WorldGen.DynRoot, false);
			I = go.AddComponent<ElyBladesRunner>();
		}

		private void Update()
		{
			// Leaving the map drops every blade at once, without any topple.
			if (World.Map != MapId.Elysium) { ElyPlantedBlades.ClearAll(); return; }
			// Clamped to 0.1s so a hitch frame cannot throw cards far or push a topple through in
			// one step.
			float dt = Mathf.Min(Time.deltaTime, 0.1f);
			ElyBladeCards.Tick(dt);
			ElyBladeHazards.Tick(dt);
			ElyPlantedBlades.Tick(dt);
		}

		/// <summary>
		/// Only the live instance clears the static, so a stray second copy being destroyed cannot
		/// orphan the real one.
		/// </summary>
		private void OnDestroy() { if (I == this) I = null; }
	}
}
