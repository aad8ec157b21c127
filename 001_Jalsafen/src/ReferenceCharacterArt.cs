/*
 * Builds the curved "awakened" blade, its per-power ornaments, and bracer, fist and band pieces,
 * and declares the colour tables, caches and lookup tables this part of the class holds.
 * AwakenedMeshes and ArsenalMeshes each build their meshes once into static fields, and one of
 * their meshes serves as the built marker. BladeY and BladeZ give one shared curve, so blade
 * segments, wraps, seal papers and petals all follow the same line. BuildAwakenedBlade then
 * creates child objects under a holder transform and tints them with a ki colour taken from the
 * weapon's element and dye. The weapon's tier, rank and power decide which extra parts appear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
	public static partial class ReferenceCharacterArt
	{
		/// <summary>
		/// Built once by AwakenedMeshes; a non-null awBlade is the sign that every mesh in this
		/// group already exists.
		/// </summary>
		static Mesh awBlade, awSpine, awEdge, awChannel, awGuard, awHandle, awWraps, awPommel, awTeeth,
			awTassel, awBracer, awStraps, awPlates, awPalm, awKnuckle, awBand, awBandPlate, awBandTails;
		/// <summary>
		/// Built only on demand by ArsenalMeshes; awSealWraps being set is its built marker, so
		/// these stay null until a powered weapon is built.
		/// </summary>
		static Mesh awSealWraps, awSealPapers, awSealInk, awSealRing, awPetals, awSunGuard, awSunRays,
			awFistPlates, awFistKnuckles, awSpiralRing;

		public const int AwForms = 12;

		public static System.Func<HumanoidRig, GearLook, AwakenedSkinChoice> AwakenedSkinFor;

		static readonly Dictionary<string, Material> awShells = new Dictionary<string, Material>();
		static Shader awLightShader;
		static bool awLightLooked;
		static Material awGold, awGoldPale, awGoldGod;
		static Mesh awEyes;
		static float awEyesZ;
		static Mesh awgCoatBack, awgCoatTails, awgBackTrim, awgTailTrim, awgBackCrystal, awgFlap,
			awgFlapTrim, awgCollar, awgCollarRim, awgLapels, awgClasp, awgSash, awgKnot,
			awgPauldron, awgPauldronRim, awgCuff, awgHair, awgHairTips, awgStuds, awgKasa,
			awgKasaBand, awgKasaCords, awgKasaSeal, awgMask, awgMaskMarks, awgMaskSlits, awgHorns, awgHalo,
			awgHaloRays, awgCrest, awgTrim2, awgDawnHem, awgDawnFlap, awgWeights, awgRivets,
			awgTabi, awgTabiToe, awgTabiStitch, awgBand, awgBandTails, awgBandPlate, awgEyeSet, awgEye,
			awgEyeRays;
		static readonly Color AwgWhite = Art.Hex("eee7da"), AwgShade = Art.Hex("cdc4ba"), AwgNavy = Art.Hex("242a3a"),
			AwgHair = Art.Hex("d8d2cc"), AwgViolet = Art.Hex("6a3a8c");

		static bool? wardrobe20Set;
		public const int AwChestStyles = 16;
		public const int AwHeadStyles = 16;
		/// <summary>
		/// Four rows of three chest style indices; every entry lies in 0..15, so each one is a
		/// valid index under AwChestStyles.
		/// </summary>
		static readonly int[,] awChestByBase = {
			{ 0, 15, 12 }, { 2, 10, 1 }, { 6, 7, 5 }, { 8, 9, 11 } };
		/// <summary>
		/// Same shape as the chest table; every entry is in 0..15, inside AwHeadStyles, and each
		/// row starts with 0.
		/// </summary>
		static readonly int[,] awHeadByBase = {
			{ 0, 0, 5 }, { 0, 10, 1 }, { 0, 7, 12 }, { 0, 6, 15 } };
		static readonly Dictionary<string, AwPartMesh[]> awWardrobe = new Dictionary<string, AwPartMesh[]>();
		static readonly Color AwInk = Art.Hex("131018"), AwStraw = Art.Hex("cfb47a"), AwKhaki = Art.Hex("a89468"),
			AwWood = Art.Hex("6b4a35"), AwSaffron = Art.Hex("d49a3a"), AwCrimson = Art.Hex("8a2a1c"),
			AwBone = Art.Hex("d9d0be"), AwSteelBlue = Art.Hex("8f9aaa");

		/// <summary>
		/// Maps hair names to an int mode; several names share -1 and the rest map to distinct
		/// values.
		/// </summary>
		static readonly Dictionary<string, int> awHairMode = new Dictionary<string, int> {
			{ "queue", -1 }, { "babyface", -1 }, { "no_hair", 4 }, { "queue2", 0 }, { "bun", 1 },
			{ "centrepart", 2 }, { "bun2", 3 }, { "messy2", 5 }, { "messy", 7 }, { "sideshave_left", 8 },
			{ "sideshave_right", 9 }, { "noblemalehair", 11 }, { "noblefemalehairextra", 13 },
			{ "ponytail2", 15 }, { "ponytail", 22 }, { "undercut", 23 }
		};

		const string Leaf = "ref05_cloth_green", Straw = "ref05_straw", WarPaint = "era_redpaint", Shade = "ref05_dark";
		static bool? mythic20Set;
		static bool? crowns20Set;
		static bool? gems20Set;
		static Color gemColor20;
		static readonly Dictionary<Color, Material> gemMats20 = new Dictionary<Color, Material>();
		static Material gemLight20;
		static readonly string[] GemHex20 = {
			"a87cff", "e8f2ff", "ff7ab0", "ffb454", "ffd860", "8ad86a", "75d0ff", "3fe0c2"
		};
		static int asc20, ascTier20;
		static bool ascOrganic20;
		const string Ivory20 = "asc20_ivory";
		const string Gold20 = "era_aurum";
		const string Dark20 = "asc20_night";
		const string Cloth20 = "ref05_cloth_cream";
		const string Fur20 = "asc20_fur";

		const int Hard = 0, Trim = 1, Soft = 2, Glow = 3;
		static readonly Dictionary<string, Mesh> ornamentMeshes = new Dictionary<string, Mesh>();
		public static bool Voxel;

		static readonly Dictionary<string, Material> glowMaterials = new Dictionary<string, Material>();

		const float F = 1f;

		static readonly Dictionary<Mesh, string[]> ornamentChannels = new Dictionary<Mesh, string[]>();
		static Mesh reaperHaft, reaperBlade, reaperEdge, reaperSpine, reaperTrim, reaperGem, reaperRings,
			reaperRunes, reaperSoulGem, reaperChain;
		static Mesh lanternFrame, lanternGlass, lanternFlame, lanternTrim;
		static readonly Dictionary<Color, Material> glassMats = new Dictionary<Color, Material>();
		static readonly Dictionary<Color, Material> flameMats = new Dictionary<Color, Material>();
		/// <summary>
		/// Part slot indices into PropPartNames; PCount equals that array's length of 13, and the
		/// names follow the same order as the constants.
		/// </summary>
		const int PHaft = 0, PWrap = 1, PRing = 2, PBlade = 3, PSpine = 4, PEdge = 5, PRune = 6,
			PGem = 7, PChain = 8, PBone = 9, PDark = 10, PGlass = 11, PWax = 12, PCount = 13;
		static readonly string[] PropPartNames = { "haft", "wrap", "ring", "blade", "spine", "edge", "rune", "gem", "chain", "bone", "dark", "glass", "wax" };
		/// <summary>
		/// Each reaper and lantern texture table below holds eight keys, so one index picks a
		/// matching key for every part.
		/// </summary>
		static readonly string[] ReaperHaftTex = { "ref05_wood", "ref05_wood", "era_bone", "era_spiritwood", "era_iron", "era_silver", "era_starmetal", "lode_iron" };
		static readonly string[] ReaperRingTex = { "era_bone", "era_horn", "era_bone", "era_crystal", "ref05_quality_bronze", "ref05_gold", "era_aurum", "lode_frostiron" };
		static readonly string[] ReaperSpineTex = { "era_bone", "era_bone", "era_chitin", "era_runestone", "era_iron", "era_silver", "era_starmetal", "lode_magnetite" };
		static readonly string[] LanternFrameTex = { "ref05_wood", "era_horn", "era_bone", "era_crystal", "era_iron", "ref05_gold", "era_aurum", "lode_iron" };
		static readonly Dictionary<string, Mesh[]> reaperProps = new Dictionary<string, Mesh[]>();
		static readonly string[] ReaperBoneTex = { "era_bone", "era_bone", "era_bone", "era_bone", "era_bone", "era_bone", "era_bone", "lode_ivory" };
		static readonly string[] ReaperHornTex = { "era_horn", "era_horn", "era_horn", "era_horn", "era_horn", "era_horn", "era_horn", "lode_ivory" };
		static readonly string[] ReaperEdgeTex = { "era_flint", "era_bone", "era_flint", "era_crystal", "ref05_steel", "era_silver", "era_starmetal", "lode_magnetite" };
		static readonly string[] ReaperCordTex = { "era_rope", "era_rope", "era_rope", "era_rope", "era_rope", "era_rope", "era_rope", "lode_navycloth" };
		static readonly string[] ReaperChainTex = { "era_iron", "era_iron", "era_iron", "era_silver", "era_iron", "era_silver", "era_aurum", "lode_iron" };
		static bool reaperGearWarned;
		static bool? reaper20Set;
		/// <summary>
		/// Fifteen entries repeating purple, red, cream, so index i yields the same cloth as i % 3.
		/// </summary>
		static readonly string[] ReaperPalette20 = { "ref05_cloth_purple", "ref05_cloth_red", "ref05_cloth_cream", "ref05_cloth_purple", "ref05_cloth_red", "ref05_cloth_cream",
			"ref05_cloth_purple", "ref05_cloth_red", "ref05_cloth_cream", "ref05_cloth_purple", "ref05_cloth_red", "ref05_cloth_cream", "ref05_cloth_purple", "ref05_cloth_red", "ref05_cloth_cream" };
		static int reaperMap20;
		static bool reaperWard20;
		public static System.Func<HumanoidRig, GearLook, ReaperSkin> ReaperSkinFor;
		static ReaperSkin reaperSkinNow;
		static Item reaperSkinHelm;
		static Item reaperSkinChest;
		static readonly Color ReaperSkinLight1;
		static readonly Color ReaperSkinAura1;
		// The authored Reference05 textures (32x32 PNGs): the material markers that a model's surfaces may carry.
		static readonly HashSet<string> textureKeys = new HashSet<string> {
			"ref05_skin", "ref05_hair_brown", "ref05_hair_lavender", "ref05_dark", "ref05_straw", "ref05_wood",
			"ref05_leather", "ref05_leather_soul", "ref05_cloth_green", "ref05_cloth_red", "ref05_cloth_purple",
			"ref05_cloth_cream", "ref05_cloth_soul", "ref05_steel", "ref05_gold", "ref05_quality_steel_blue",
			"ref05_quality_bronze", "ref05_quality_obsidian", "ref05_quality_jade"
		};
		static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
		static readonly Dictionary<string, Mesh> outlineMeshes = new Dictionary<string, Mesh>();
		static readonly Dictionary<string, QualityGeometry> qualityMeshes = new Dictionary<string, QualityGeometry>();
		static readonly Dictionary<Mesh, string[]> qualitySurfaceKeys = new Dictionary<Mesh, string[]>();
		static Mesh stringUnit;
		internal const string BodyBindingPrefix = "body|";
		// Per class (Ranger, Warrior, Duelist, Taoist): the head's half-width and top in head space, where the
		// season helm frame that matches the reference helms sits (SeasonWardrobeArt.Helm).
		static readonly float[] HeadHalf = { .28f, .28f, .28f, .40f };
		/// <summary>
		/// Four entries, one per class in the order given above; only the last class has a wider
		/// half-width and a slightly higher top.
		/// </summary>
		static readonly float[] HeadTop = { .49f, .49f, .49f, .505f };

		/// <summary>
		/// Vertical drop of the blade curve at fraction km along its length: quadratic, so km 0.5
		/// gives 0.0275 and km 1 gives 0.11.
		/// </summary>
		static float BladeY(float km) {
			return km * km * 0.11f;
		}

		/// <summary>
		/// Forward distance at fraction km: linear from 0.06 at the guard to 1.18 at km 1.
		/// </summary>
		static float BladeZ(float km) {
			return 0.06f + km * 1.12f;
		}

		/// <summary>
		/// Lazily builds the power ornament meshes; BuildAwakenedBlade calls it only when the
		/// weapon has a power, so unpowered blades never pay for these meshes.
		/// </summary>
		static void ArsenalMeshes() {
			if (awSealWraps) return;

			var wraps = new MeshBuilder();
			// Seven wraps at km 0.12 to 0.78 in steps of 0.11, tilted alternately +14 and -14
			// degrees about Z to suggest a crossed binding.
			for (int i = 0; i < 7; i++) {
				float km = 0.12f + i * 0.11f;
				wraps.Box(new Vector3(0f, BladeY(km), BladeZ(km)), new Vector3(0.05f, 0.125f, 0.05f),
					Quaternion.Euler(0f, 0f, i % 2 == 0 ? 14f : -14f));
			}
			awSealWraps = wraps.Build("awSealWraps");

			var papers = new MeshBuilder();
			var ink = new MeshBuilder();
			// Two paper seals at km 0.3 and 0.62, hung 0.07 below the curve; each gets three ink
			// strokes that step 0.045 down and shrink in depth from 0.04 to 0.032 to 0.024.
			foreach (float km in new float[] { 0.3f, 0.62f }) {
				Vector3 at = new Vector3(0f, BladeY(km) - 0.07f, BladeZ(km));
				Quaternion tilt = Quaternion.Euler(8f, 0f, 4f);
				papers.Box(at + new Vector3(0f, -0.1f, 0f), new Vector3(0.012f, 0.17f, 0.075f), tilt);
				for (int i = 0; i < 3; i++)
					ink.Box(at + new Vector3(0.008f, -0.05f - i * 0.045f, 0f), new Vector3(0.006f, 0.018f, 0.04f - i * 0.008f), tilt);
			}
			awSealPapers = papers.Build("awSealPapers");
			awSealInk = ink.Build("awSealInk");

			var ring = new MeshBuilder();
			// Ten cubes around a 0.075 circle in the XY plane at z 0.135, each turned by its own
			// angle so they face outward along the ring.
			for (int i = 0; i < 10; i++) {
				float angle = i * Mathf.PI * 2f / 10f;
				ring.Box(new Vector3(Mathf.Cos(angle) * 0.075f, Mathf.Sin(angle) * 0.075f + 0.004f, 0.135f),
					new Vector3(0.03f, 0.03f, 0.03f), Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg));
			}
			awSealRing = ring.Build("awSealRing");

			var petals = new MeshBuilder();
			// Eleven petal pairs from km 0.06 to 0.86. The drop eases from 0.11 to 0.065 along the
			// blade, so km 0.46 gives about 0.089 and sits 0.053 below the curve. The two prisms
			// swap their first two size values to mirror each other about the point.
			for (int i = 0; i < 11; i++) {
				float km = 0.06f + i * 0.08f;
				float drop = Mathf.Lerp(0.11f, 0.065f, km);
				Vector3 at = new Vector3(0f, BladeY(km) - drop * 0.6f, BladeZ(km));
				petals.Prism(at + new Vector3(0f, -0.05f, 0f), 0f, 0.055f, 0.07f, 4, Mathf.PI / 4f, true);
				petals.Prism(at + new Vector3(0f, 0.02f, 0f), 0.055f, 0f, 0.05f, 4, Mathf.PI / 4f, true);
			}
			awPetals = petals.Build("awPetals");

			var sunGuard = new MeshBuilder();
			// A single twelve-sided disc 0.03 thick, centred just behind the origin at z -0.015.
			sunGuard.Prism(new Vector3(0f, 0f, -0.015f), 0.12f, 0.12f, 0.03f, 12, 0f, true);
			awSunGuard = sunGuard.Build("awSunGuard");

			var sunRays = new MeshBuilder();
			// Eight rays 45 degrees apart, offset by 22.5 degrees so none lies on an axis, each
			// placed 0.16 out and turned to point along its angle.
			for (int i = 0; i < 8; i++) {
				float angle = i * Mathf.PI / 4f + Mathf.PI / 8f;
				sunRays.Box(new Vector3(Mathf.Cos(angle) * 0.16f, Mathf.Sin(angle) * 0.16f, 0f),
					new Vector3(0.05f, 0.022f, 0.026f), Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg));
			}
			awSunRays = sunRays.Build("awSunRays");

			var fistPlates = new MeshBuilder();
			// Four finger plates at x -0.06, -0.02, 0.02 and 0.06, then two wider blocks stacked
			// above them.
			for (int i = 0; i < 4; i++)
				fistPlates.Box(new Vector3(-0.06f + i * 0.04f, -0.67f, 0.035f), new Vector3(0.036f, 0.1f, 0.08f));
			fistPlates.Box(new Vector3(0f, -0.56f, 0f), new Vector3(0.2f, 0.09f, 0.18f));
			fistPlates.Box(new Vector3(0f, -0.47f, 0f), new Vector3(0.19f, 0.05f, 0.17f));
			awFistPlates = fistPlates.Build("awFistPlates");

			var fistKnuckles = new MeshBuilder();
			fistKnuckles.Box(new Vector3(0f, -0.62f, 0.085f), new Vector3(0.2f, 0.05f, 0.05f));
			// Knuckle studs reuse the plate x positions so each one sits over a finger plate;
			// rotating 45 degrees about Z turns each cube into a diamond.
			for (int i = 0; i < 4; i++)
				fistKnuckles.Box(new Vector3(-0.06f + i * 0.04f, -0.62f, 0.125f), new Vector3(0.022f, 0.022f, 0.05f),
					Quaternion.Euler(0f, 0f, 45f));
			awFistKnuckles = fistKnuckles.Build("awFistKnuckles");

			var spiral = new MeshBuilder();
			// Twelve segments on a flat 0.15 ring, plus a second 0.12 ring leaned 62 degrees about
			// X; each box is yawed by minus its angle so its long side follows the circle.
			for (int i = 0; i < 12; i++) {
				float angle = i * Mathf.PI * 2f / 12f;
				spiral.Box(new Vector3(Mathf.Cos(angle) * 0.15f, 0f, Mathf.Sin(angle) * 0.15f),
					new Vector3(0.07f, 0.024f, 0.03f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
				Quaternion lean = Quaternion.Euler(62f, 0f, 0f);
				spiral.Box(lean * new Vector3(Mathf.Cos(angle) * 0.12f, 0f, Mathf.Sin(angle) * 0.12f),
					new Vector3(0.055f, 0.02f, 0.025f), lean * Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
			}
			awSpiralRing = spiral.Build("awSpiralRing");
		}

		/// <summary>
		/// Element to ki colour; any element without a case, including ones added later, falls to
		/// the default colour.
		/// </summary>
		public static Color AwakenedKi(Element e) {
			switch (e) {
			case Element.Fire: return Art.Hex("ff9a3a");
			case Element.Frost: return Art.Hex("6fd6ff");
			case Element.Water: return Art.Hex("5aa8ff");
			case Element.Poison: return Art.Hex("8aff6a");
			default: return Art.Hex("a46bff");
			}
		}

		/// <summary>
		/// Builds the blade, hilt, bracer and band meshes once; every later call returns at the
		/// awBlade check.
		/// </summary>
		static void AwakenedMeshes() {
			if (awBlade) return;

			var blade = new MeshBuilder();
			var spine = new MeshBuilder();
			var edge = new MeshBuilder();
			var channel = new MeshBuilder();
			var teeth = new MeshBuilder();
			// Twelve segments along km 0 to 1; each box sits at its segment's middle and stretches
			// 0.012 past its span, so neighbours overlap instead of leaving seams.
			for (int i = 0; i < 12; i++) {
				float from = i / 12f, to = (i + 1) / 12f, mid = (from + to) * 0.5f;
				float z0 = BladeZ(from), z1 = BladeZ(to);
				float depth = Mathf.Lerp(0.085f, 0.05f, mid);
				// The taper starts above mid 0.86 and affects only the last two segments: mid
				// 0.875 keeps about 92 percent depth, while mid 0.958 keeps about 47 percent,
				// narrowing the tip.
				float taper = mid > 0.86f ? (mid - 0.86f) / 0.14f : 0f;
				depth *= 1f - taper * 0.75f;
				// Pitch grows with distance along the blade; at mid 0.5 it is atan(0.11), about
				// 6.3 degrees.
				Quaternion curve = Quaternion.Euler(-(Mathf.Atan2(0.22f * mid, 1f) * Mathf.Rad2Deg), 0f, 0f);
				Vector3 at = new Vector3(0f, BladeY(mid), (z0 + z1) * 0.5f);
				float length = z1 - z0 + 0.012f;
				blade.Box(at, new Vector3(0.026f, depth, length), curve);
				spine.Box(at + curve * new Vector3(0f, depth * 0.5f + 0.006f, 0f), new Vector3(0.034f, 0.014f, length), curve);
				edge.Box(at + curve * new Vector3(0f, -depth * 0.5f - 0.004f, 0f), new Vector3(0.018f, 0.012f, length), curve);
				// The channel stops before the tip, so only segments 0 to 9 (mid up to 0.79) get
				// one.
				if (mid < 0.8f)
					channel.Box(at + curve * new Vector3(0f, depth * 0.08f, 0f), new Vector3(0.03f, 0.018f, length * 0.92f), curve);
				// Only odd segments with mid between 0.16 and 0.78 get a tooth, which gives three
				// teeth, at segments 3, 5 and 7; each tooth sits on the spine and is raked back 35
				// degrees.
				if (i % 2 == 1 && mid > 0.16f && mid < 0.78f)
					teeth.Box(at + curve * new Vector3(0f, depth * 0.5f + 0.03f, 0f), new Vector3(0.03f, 0.05f, 0.04f),
						curve * Quaternion.Euler(-35f, 0f, 0f));
			}
			awBlade = blade.Build("awBlade");
			awSpine = spine.Build("awSpine");
			awEdge = edge.Build("awEdge");
			awChannel = channel.Build("awChannel");
			awTeeth = teeth.Build("awTeeth");

			// Two crossed boxes form the guard's outline, and a small block projects forward at z
			// 0.04 as a collar.
			var guard = new MeshBuilder();
			guard.Box(Vector3.zero, new Vector3(0.17f, 0.15f, 0.028f));
			guard.Box(Vector3.zero, new Vector3(0.13f, 0.19f, 0.028f));
			guard.Box(new Vector3(0f, 0.005f, 0.04f), new Vector3(0.04f, 0.1f, 0.05f));
			awGuard = guard.Build("awGuard");

			// Handle runs backward from z -0.02 to -0.32; wraps, pommel and tassel are placed
			// along this same negative Z axis.
			var handle = new MeshBuilder();
			handle.Box(new Vector3(0f, 0f, -0.17f), new Vector3(0.045f, 0.055f, 0.3f));
			awHandle = handle.Build("awHandle");

			var hiltWraps = new MeshBuilder();
			for (int i = 0; i < 6; i++)
				hiltWraps.Box(new Vector3(0f, 0f, -0.05f - i * 0.045f), new Vector3(0.056f, 0.064f, 0.016f),
					Quaternion.Euler(0f, 0f, i % 2 == 0 ? 45f : -45f));
			awWraps = hiltWraps.Build("awWraps");

			var pommel = new MeshBuilder();
			pommel.Box(new Vector3(0f, 0f, -0.335f), new Vector3(0.06f, 0.07f, 0.03f));
			pommel.Box(new Vector3(0f, 0f, -0.355f), new Vector3(0.04f, 0.05f, 0.016f));
			awPommel = pommel.Build("awPommel");

			var tassel = new MeshBuilder();
			tassel.Box(new Vector3(0f, -0.05f, -0.36f), new Vector3(0.012f, 0.08f, 0.012f));
			tassel.Box(new Vector3(0f, -0.11f, -0.36f), new Vector3(0.03f, 0.05f, 0.03f));
			awTassel = tassel.Build("awTassel");

			var bracer = new MeshBuilder();
			bracer.Box(new Vector3(0f, -0.36f, 0f), new Vector3(0.15f, 0.26f, 0.15f));
			bracer.Box(new Vector3(0f, -0.5f, 0f), new Vector3(0.165f, 0.05f, 0.165f));
			awBracer = bracer.Build("awBracer");

			var straps = new MeshBuilder();
			foreach (float y in new float[] { -0.27f, -0.36f, -0.45f })
				straps.Box(new Vector3(0f, y, 0f), new Vector3(0.17f, 0.022f, 0.17f));
			awStraps = straps.Build("awStraps");

			var plates = new MeshBuilder();
			plates.Box(new Vector3(0f, -0.36f, 0.085f), new Vector3(0.11f, 0.2f, 0.022f));
			plates.Box(new Vector3(0.085f, -0.36f, 0f), new Vector3(0.022f, 0.18f, 0.09f));
			plates.Box(new Vector3(-0.085f, -0.36f, 0f), new Vector3(0.022f, 0.18f, 0.09f));
			awPlates = plates.Build("awPlates");

			var palm = new MeshBuilder();
			palm.Prism(new Vector3(0f, -0.6f, 0.07f), 0.045f, 0f, 0.075f, 4, Mathf.PI / 4f, true);
			palm.Prism(new Vector3(0f, -0.65f, 0.07f), 0f, 0.045f, 0.05f, 4, Mathf.PI / 4f, true);
			awPalm = palm.Build("awPalm");

			var knuckle = new MeshBuilder();
			knuckle.Box(new Vector3(0f, -0.6f, 0f), new Vector3(0.13f, 0.06f, 0.11f));
			awKnuckle = knuckle.Build("awKnuckle");

			// Four thin strips form a closed rectangle at height 0.3, about 0.45 by 0.42, around
			// the origin.
			var band = new MeshBuilder();
			band.Box(new Vector3(0f, 0.3f, 0.2f), new Vector3(0.45f, 0.06f, 0.025f));
			band.Box(new Vector3(0f, 0.3f, -0.2f), new Vector3(0.45f, 0.06f, 0.025f));
			band.Box(new Vector3(0.22f, 0.3f, 0f), new Vector3(0.025f, 0.06f, 0.42f));
			band.Box(new Vector3(-0.22f, 0.3f, 0f), new Vector3(0.025f, 0.06f, 0.42f));
			awBand = band.Build("awBand");

			var bandTails = new MeshBuilder();
			bandTails.Box(new Vector3(0.05f, 0.27f, -0.27f), new Vector3(0.05f, 0.04f, 0.16f), Quaternion.Euler(30f, 18f, 0f));
			bandTails.Box(new Vector3(-0.04f, 0.25f, -0.29f), new Vector3(0.05f, 0.04f, 0.2f), Quaternion.Euler(40f, -14f, 0f));
			awBandTails = bandTails.Build("awBandTails");

			var bandPlate = new MeshBuilder();
			bandPlate.Box(new Vector3(0f, 0.3f, 0.215f), new Vector3(0.14f, 0.075f, 0.02f));
			awBandPlate = bandPlate.Build("awBandPlate");
		}

		/// <summary>
		/// Picks the offhand colours when off is true. The offhand uses offElement only when
		/// equipmentSpecified is set, and otherwise borrows the weapon's element.
		/// </summary>
		static Color AwakenedGlow(GearLook g, bool off) {
			Color dyed = off ? g.offGlow : g.weaponGlow;
			Element element = off ? (g.equipmentSpecified ? g.offElement : g.weaponElement) : g.weaponElement;
			Color ki = AwakenedKi(element);
			// A dye with no channel above 0.001, or a NaN dye, leaves the pure element colour;
			// otherwise the dye pulls it 45 percent, so a ki channel of 1 with a dye channel of 0
			// becomes 0.55.
			if (!(dyed.maxColorComponent > 0.001f)) return ki;
			return Color.Lerp(ki, dyed, 0.45f);
		}

		/// <summary>
		/// Creates every blade part under holder, with materials driven by tier (clamped 0..3),
		/// rank (used unclamped), element glow, dye and power.
		/// </summary>
		static void BuildAwakenedBlade(Transform holder, HumanoidStyle st, GearLook g) {
			AwakenedMeshes();
			int tier = Mathf.Clamp(g.weaponTier, 0, 3);
			int rank = g.weaponRank;
			Color ki = AwakenedGlow(g, false);
			// With no weapon item the dye is white, so the steel takes only an 8 percent white
			// shift.
			Color dye = g.weaponItem != null ? g.weaponItem.dye : Color.white;
			Color steel = Color.Lerp(Art.Hex("e8e2d4"), dye, 0.08f);

			Art.MeshObject("blade", awBlade, Art.Metal("steel", steel, ki * 0.02f), holder, Vector3.zero, false);
			Art.MeshObject("spine", awSpine, Art.Metal("steel", Art.Hex("8f96a6"), null), holder, Vector3.zero, false);
			// The ki edge jumps from a faint tint to a strong glow at rank 1: the colour mix rises
			// from 0.2 to 0.55 and the emission scale from 0.18 to 1.1.
			Art.MeshObject("kiEdge", awEdge, Art.Mat("white", Color.Lerp(Color.white, ki, rank >= 1 ? 0.55f : 0.2f),
				ki * (rank >= 1 ? 1.1f : 0.18f), 0.05f), holder, Vector3.zero, false);
			// Channel emission adds up tier and rank: tier 3, rank 2 gives 0.35 + 0.84 + 0.5 =
			// 1.69 times ki.
			Art.MeshObject("kiChannel", awChannel, Art.Mat("white", ki, ki * (0.35f + tier * 0.28f + rank * 0.25f), 0.05f),
				holder, Vector3.zero, false);
			// Tier 2 and above swap the dark steel guard for gold.
			Art.MeshObject("guard", awGuard, tier >= 2 ? Art.Metal("gold", Color.white, null) : Art.Metal("steel", Art.Hex("4a5060"), null),
				holder, Vector3.zero, false);
			Art.MeshObject("handle", awHandle, Art.Mat("cloth", Art.Hex("1c2244"), null, 0.05f), holder, Vector3.zero, false);
			Art.MeshObject("wraps", awWraps, Art.Mat("cloth", Art.Hex("efe6d2"), null, 0.05f), holder, Vector3.zero, false);
			Art.MeshObject("pommel", awPommel, Art.Metal("gold", Color.white, null), holder, Vector3.zero, false);
			// Rank 1 adds the tassel, and rank 2 also adds the glowing teeth.
			if (rank >= 1)
				Art.MeshObject("tassel", awTassel, Art.Mat("cloth", Color.Lerp(Art.Hex("a46bff"), ki, 0.5f), null, 0.05f),
					holder, Vector3.zero, false);
			if (rank >= 2)
				Art.MeshObject("teeth", awTeeth, Art.Mat("white", Color.Lerp(Art.Hex("c8a8ff"), ki, 0.4f), ki * 1.3f, 0.05f),
					holder, Vector3.zero, false);

			// Only a known power adds ornaments; a power without a case below leaves the base
			// blade as it is.
			Power power = g.weaponItem != null ? g.weaponItem.power : Power.None;
			if (power != Power.None) ArsenalMeshes();
			switch (power) {
			case Power.SealedRiftblade:
				Art.MeshObject("sealWraps", awSealWraps, Art.Mat("cloth", Art.Hex("efe6d2"), null, 0.05f), holder, Vector3.zero, false);
				Art.MeshObject("sealPapers", awSealPapers, Art.Mat("cloth", Art.Hex("f6edcf"), null, 0.05f), holder, Vector3.zero, false);
				Art.MeshObject("sealInk", awSealInk, Art.Mat("cloth", Art.Hex("2a1630"), null, 0.05f), holder, Vector3.zero, false);
				Art.MeshObject("sealRing", awSealRing, Art.Mat("white", Art.Hex("b48cff"), Art.Hex("8a3ff0") * 0.9f, 0.05f),
					holder, Vector3.zero, false);
				break;
			case Power.ThousandPetalEdge:
				Art.MeshObject("petals", awPetals, Art.Mat("white", Art.Hex("e48cff"), Art.Hex("b84aff") * 0.9f, 0.05f),
					holder, Vector3.zero, false);
				break;
			case Power.RisingSunEdge:
				// Recolours parts that already exist by object name, so this must run after they
				// are created above, and the names here must match those given to MeshObject. The
				// guard renderer is only disabled, so its object stays in the hierarchy.
				foreach (MeshRenderer part in holder.GetComponentsInChildren<MeshRenderer>()) {
					string name = part.gameObject.name;
					if (name == "spine")
						part.sharedMaterial = Art.Metal("gold", Color.white, null);
					else if (name == "kiEdge" || name == "kiChannel")
						part.sharedMaterial = Art.Mat("white", Art.Hex("ffd08a"), Art.Hex("ff9a2a") * 1.2f, 0.05f);
					else if (name == "guard")
						part.enabled = false;
				}
				// The sun disc and rays take over from the hidden guard.
				Art.MeshObject("sunGuard", awSunGuard, Art.Metal("gold", Color.white, Art.Hex("ffb84a") * 0.15f),
					holder, Vector3.zero, false);
				Art.MeshObject("sunRays", awSunRays, Art.Mat("white", Art.Hex("ffd34a"), Art.Hex("ff9a2a") * 1.1f, 0.05f),
					holder, Vector3.zero, false);
				break;
			}
		}
	}
}
