/*
 * Builds the Elysium landmarks from MeshBuilder primitives: an inn, a ring of statues, a bell,
 * ponds, a kneeling hero, a pagoda, a lattice ring and an altar. Each builder adds boxes and
 * prisms into numbered submeshes, then turns the mesh into a GameObject through Art.MeshObject or
 * ElyLandmark under the shared Root. It registers footprints with World.AddBox or World.AddCircle,
 * and most builders add a marker to pois or mapMarks. Animated pieces are passed to ElyWorld
 * (Shade, Statue, Bell, Face) or to ClockPart. BuildSoundingLattice relies on ElyFootOK to pick
 * its orientation.
 */
using UnityEngine;
using System;
using static Jalsafen.ElysiumArt;
using static Jalsafen.ElyWorld;
using static Jalsafen.MapLayout;
using Jalsafen;
namespace Jalsafen
{
	public static partial class WorldGen
	{
		private static void BuildLanternHouse(Vector3 at)
		{
			// The root holds every inn mesh, so its 0.92 x-scale narrows the body, windows and
			// shutters together. The collider box and map mark are given in world units and are
			// not scaled with it.
			Transform root = new GameObject("elyLanternHouse").transform;
			root.SetParent(Root, false);
			root.position = at;
			root.localScale = new Vector3(0.92f, 1f, 1f);
			// Submesh 0 is the plinth and stacked floors, 1 the four-sided roofs, and 2 the porch
			// posts, lintel and ramp. Set is given "ivory", "roof" and "wood" in that same order.
			MeshBuilder body = new MeshBuilder().Tex(32);
			body.Sub(0);
			body.Box(new Vector3(0f, 0.25f, 0f), new Vector3(10.6f, 0.5f, 7.6f));
			body.Box(new Vector3(0f, 2f, 0f), new Vector3(10f, 3f, 7f));
			body.Box(new Vector3(0f, 4.7f, PoolAlpha), new Vector3(7.6f, 2.2f, 5.2f));
			body.Box(new Vector3(0f, 7.1f, 0.6f), new Vector3(5f, 1.8f, 3.6f));
			body.Box(new Vector3(0f, 0.15f, -4.6f), new Vector3(6f, PoolAlpha, 1.8f));
			body.Box(new Vector3(0f, 0.08f, -6f), new Vector3(2.2f, 0.16f, 1.6f));
			body.Sub(1);
			body.Prism(new Vector3(0f, 3.5f, 0f), 7.7f, CombSlab, 1.1f, 4, (float)Math.PI / 4f, true);
			body.Prism(new Vector3(0f, 5.8f, PoolAlpha), 5.9f, 4f, 0.95f, 4, (float)Math.PI / 4f, true);
			body.Prism(new Vector3(0f, 8f, 0.6f), 4.1f, 0.4f, 2.6f, 4, (float)Math.PI / 4f, true);
			body.Prism(new Vector3(0f, 10.6f, 0.6f), 0.18f, 0.06f, 1.4f, 6, 0f, true);
			body.Sub(2);
			for (int post = -1; post <= 1; post += 2)
			{
				body.Box(new Vector3((float)post * 2.6f, 1.3f, -5.2f), new Vector3(0.25f, 2.6f, 0.25f));
			}
			body.Box(new Vector3(0f, 2.65f, -5.2f), new Vector3(5.8f, 0.2f, 0.4f));
			body.Box(new Vector3(-4f, 0.1f, -7.6f), new Vector3(1.2f, 0.12f, 3.2f), Quaternion.Euler(-6f, 0f, 0f));
			Art.MeshObject("innBody", body.Build("elyInn"), ElysiumArt.Set(0, new string[3] { "ivory", "roof", "wood" }), root).isStatic = true;
			// Ten openings share one loop. With i < 6 there are six ground-floor windows 1.5
			// apart, e.g. i=0 gives x=-3.75 and i=5 gives x=3.75, at y 2.1. With i ≥ 6 there are
			// four upper windows 1.8 apart, with slot i-6, so i=6 gives x=-2.7 and i=9 gives
			// x=2.7, at y 4.7.
			for (int i = 0; i < 10; i++)
			{
				bool side = i >= 6;
				int slot = (side ? (i - 6) : i);
				float x = (side ? (-2.7f + (float)slot * 1.8f) : (-3.75f + (float)slot * 1.5f));
				float y = (side ? 4.7f : 2.1f);
				float z = (side ? (-2.33f) : (-3.53f));
				MeshBuilder window = new MeshBuilder().Tex(16);
				window.Box(new Vector3(x, y, z), new Vector3(1f, 1.3f, 0.05f));
				MeshBuilder shutter = new MeshBuilder().Tex(16);
				// The shutter is slightly larger than the pane and sits 0.04 in front of it on z,
				// so it covers the glass.
				shutter.Box(new Vector3(x, y, z - 0.04f), new Vector3(1.1f, 1.4f, 0.06f));
				GameObject pane = Art.MeshObject("innWindow", window.Build("elyInnWindow"), ElysiumArt.Mat("glass"), root, default(Vector3), false);
				GameObject open = Art.MeshObject("innShutter", shutter.Build("elyInnShutter"), ElysiumArt.Mat("paper", 0), root, default(Vector3), false);
				// Each opening gets its own pair, stepped by 1.5 per index; i=3 gives from 979.5
				// and back 1764.5. The pane and shutter take the same pair with opposite flags.
				float from = 975f + (float)i * 1.5f;
				float back = 1760f + (float)i * 1.5f;
				ClockPart(pane.GetComponent<MeshRenderer>(), from, back, true);
				ClockPart(open.GetComponent<MeshRenderer>(), from, back, false);
			}
			Occlusion.Register(root.gameObject, 12f, 5.2f, 3.8f);
			World.AddBox(at + V(0f, PoolAlpha), new Vector2(9.4f, 7.4f));
			mapMarks.Add(new Vector4(at.x, at.z, 5f, 6f));
			// One fade material and one mesh are shared by all twelve figures, and the material
			// starts with alpha 0.
			Material stuff = Art.NewFadeMat("white", new Color(0.84f, 0.95f, 1f, 0f));
			MeshBuilder pip = new MeshBuilder().Tex(16);
			pip.Prism(Vector3.zero, 0.34f, 0.18f, 1.45f, 6, 0f, true);
			pip.Blob(new Vector3(0f, 1.62f, 0f), new Vector3(0.22f, 0.24f, 0.22f), 7, 0.1f, false);
			Mesh shade = pip.Build("elyShade");
			for (int i2 = 0; i2 < 12; i2++)
			{
				// The index is split two ways. i2 % 3 picks a lane of -0.55, 0 or 0.55, and i2 / 3
				// (integer division, 0..3) steps the start back 0.6 each row, e.g. i2=7 gives lane
				// 0 and row 2. k uses i2 % 4 and i2 % 2, so the twelve targets repeat over four x
				// positions from -2.4 to 2.4.
				float lane = ((float)(i2 % 3) - 1f) * 0.55f;
				Vector3 yarn = at + V(-3.7f + lane * 0.6f, -12.5f - (float)(i2 / 3) * 0.6f);
				Vector3 k = at + V(-2.4f + (float)(i2 % 4) * 1.6f, -4.6f + (float)(i2 % 2) * 0.5f);
				GameObject puppet = Art.MeshObject("elyGuestShade", shade, stuff, DynRoot, yarn, false);
				// Each figure is created inactive under DynRoot and handed to ElyWorld.Shade with
				// its start point yarn, its target k and the shared material.
				puppet.SetActive(false);
				ElyWorld.Shade(puppet.transform, yarn, k, stuff);
			}
		}
		private static void BuildVesperStatues()
		{
			Vector3 pulses = MapLayout.ElyVesperPond;
			// The five angles in degrees span 300° through 60°, an arc of 120° centred on 0. Sin
			// and cos of these place each statue 8 units from the pond centre.
			float[] toll = new float[5];
			toll[0] = 300f;
			toll[1] = 330f;
			toll[2] = 0f;
			toll[3] = 30f;
			toll[4] = 60f;
			for (int i = 0; i < 5; i++)
			{
				float angle = toll[i] * ((float)Math.PI / 180f);
				Vector3 at = pulses + V(Mathf.Sin(angle) * 8f, Mathf.Cos(angle) * 8f);
				Transform trust = new GameObject("elyVesperStatue").transform;
				trust.SetParent(Root, false);
				trust.position = at;
				MeshBuilder foot = new MeshBuilder().Tex(32);
				foot.Sub(0);
				foot.Box(new Vector3(0f, 0.2f, 0f), new Vector3(1f, 0.4f, 1f));
				foot.Prism(new Vector3(0f, 0.4f, 0f), 0.5f, 0.32f, 1.5f, 8, 0f, true);
				foot.Box(new Vector3(0f, 1.75f, 0f), new Vector3(0.9f, 0.22f, 0.45f));
				foot.Sub(1);
				foot.Box(new Vector3(0f, 1f, -0.36f), new Vector3(0.18f, 1.1f, 0.06f));
				Art.MeshObject("statueBody", foot.Build("elyStatue"), ElysiumArt.Set(0, new string[2] { "ivory", "gold" }), trust).isStatic = true;
				// The head is a separate child 1.9 up. Its transform alone goes to
				// ElyWorld.Statue, while the body stays static.
				Transform head = new GameObject("statueHead").transform;
				head.SetParent(trust, false);
				head.localPosition = new Vector3(0f, 1.9f, 0f);
				MeshBuilder hood = new MeshBuilder().Tex(16);
				hood.Box(new Vector3(0f, 0.28f, 0f), new Vector3(ShaftAlpha, 0.5f, ShaftAlpha));
				hood.Prism(new Vector3(0f, 0.5f, 0f), PoolAlpha, 0.05f, 0.35f, 6, 0f, true);
				Art.MeshObject("statueHood", hood.Build("elyStatueHead"), ElysiumArt.Mat("ivory", 0), head);
				MeshBuilder eyes = new MeshBuilder().Tex(16);
				eyes.Box(new Vector3(-0.1f, PoolAlpha, 0.22f), new Vector3(0.08f, 0.05f, 0.03f));
				eyes.Box(new Vector3(0.1f, PoolAlpha, 0.22f), new Vector3(0.08f, 0.05f, 0.03f));
				// ElyWorld.Tolls is read at the same index i, so it needs at least five entries.
				ClockPart(Art.MeshObject("statueEyes", eyes.Build("elyStatueEyes"), ElysiumArt.Mat("eye"), head, default(Vector3), false).GetComponent<MeshRenderer>(), ElyWorld.Tolls[i], 1740f, true);
				// Angles above 180° are mapped into the signed range, so 300 becomes -60. A
				// quarter of that offsets a base facing of 180: 300° gives 165 and 60° gives 195.
				float turn = ((toll[i] > 180f) ? (toll[i] - 360f) : toll[i]);
				float facing = 180f + turn * 0.25f;
				float head2 = 45f;
				ElyWorld.Statue(head, facing, head2);
				World.AddCircle(at, 0.5f);
			}
		}
		private static void BuildVesperBell(Vector3 at)
		{
			MeshBuilder yoke = new MeshBuilder().Tex(32);
			yoke.Sub(0);
			// Submesh 0 is the wooden frame: two posts at x ±1.3 plus a beam and cap. Submesh 1 is
			// the bronze bell and crown under the beam.
			yoke.Box(new Vector3(-1.3f, 1.8f, 0f), new Vector3(PoolAlpha, 3.6f, PoolAlpha));
			yoke.Box(new Vector3(1.3f, 1.8f, 0f), new Vector3(PoolAlpha, 3.6f, PoolAlpha));
			yoke.Box(new Vector3(0f, 3.7f, 0f), new Vector3(3.4f, 0.32f, ShaftAlpha));
			yoke.Box(new Vector3(0f, 4f, 0f), new Vector3(3.8f, 0.16f, 0.6f));
			yoke.Sub(1);
			yoke.Prism(new Vector3(0f, 1.75f, 0f), 0.85f, 0.55f, 1.4f, 10, 0f, true);
			yoke.Prism(new Vector3(0f, 3.15f, 0f), 0.55f, 0.2f, 0.35f, 10, 0f, true);
			GameObject bell = Art.MeshObject("elyVesperBell", yoke.Build("elyVesperBell"), ElysiumArt.Set(0, new string[2] { "wood", "bronze" }), Root, at);
			bell.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
			bell.isStatic = true;
			// The two collider circles use the same 1.3 offset as the posts, one on each side of
			// the bell.
			World.AddCircle(at + V(0f, -1.3f), PoolAlpha);
			World.AddCircle(at + V(0f, 1.3f), PoolAlpha);
			ElyWorld.Bell(at);
		}
		private static void BuildPond(Vector3 at, float r, string name)
		{
			MeshBuilder water = new MeshBuilder().Tex(64);
			water.Sub(0);
			// The water disc has radius r + 0.4 and sits 0.2 below the origin. Eighteen rim stones
			// then ring it at r + 0.55.
			water.Prism(new Vector3(0f, -0.2f, 0f), r + 0.4f, r + 0.4f, 0.08f, 20, 0f, true);
			water.Sub(1);
			for (int i = 0; i < 18; i++)
			{
				// The steps are 20° apart. Each stone is yawed by -when converted to degrees
				// (57.29578 per radian), which points its 0.8 local x-axis outward along the
				// radius.
				float when = (float)i * ((float)Math.PI * 2f) / 18f;
				water.Box(new Vector3(Mathf.Cos(when) * (r + 0.55f), 0.06f, Mathf.Sin(when) * (r + 0.55f)), new Vector3(0.8f, 0.16f, 0.5f), Quaternion.Euler(0f, (0f - when) * 57.29578f, 0f));
			}
			GameObject water2 = Art.MeshObject(name, water.Build(name), ElysiumArt.Set(0, new string[2] { "pond", "marble" }), Root, at, false);
			water2.isStatic = true;
			// ElyWorld.Face gets the renderer, both submesh materials from the same pond/marble
			// set (indices 0 and 1), and the pond centre.
			ElyWorld.Face(water2.GetComponent<MeshRenderer>(), ElysiumArt.Set(0, new string[2] { "pond", "marble" }), ElysiumArt.Set(1, new string[2] { "pond", "marble" }), at);
		}
		private static void BuildKneelingHero(Vector3 at)
		{
			MeshBuilder m = new MeshBuilder().Tex(32);
			m.Sub(0);
			m.Box(new Vector3(0f, 0.45f, 0f), new Vector3(5.2f, 0.9f, 5.2f));
			m.Box(new Vector3(0f, 1.05f, 0f), new Vector3(4.6f, PoolAlpha, 4.6f));
			m.Box(new Vector3(-0.8f, 2f, 0.6f), new Vector3(1.1f, 1.6f, 1.6f), Quaternion.Euler(-20f, 0f, 0f));
			m.Box(new Vector3(-0.8f, 1.55f, 1.5f), new Vector3(1f, 1f, 1f));
			m.Box(new Vector3(0.8f, 1.6f, -0.9f), new Vector3(1.1f, 1f, 2.4f));
			m.Box(new Vector3(0f, 3.6f, -0.2f), new Vector3(2.6f, 2.8f, 1.7f), Quaternion.Euler(12f, 0f, 0f));
			m.Box(new Vector3(-1.6f, 4.6f, 0.1f), new Vector3(1.2f, 0.9f, 1.4f));
			m.Box(new Vector3(1.6f, 4.6f, 0.1f), new Vector3(1.2f, 0.9f, 1.4f));
			m.Box(new Vector3(0f, 5.6f, 0.8f), new Vector3(1.2f, 1.3f, 1.3f), Quaternion.Euler(35f, 0f, 0f));
			m.Box(new Vector3(-0.6f, 4.2f, 1.2f), new Vector3(0.6f, 0.6f, 2f), Quaternion.Euler(-30f, 10f, 0f));
			m.Box(new Vector3(0.6f, 4.2f, 1.2f), new Vector3(0.6f, 0.6f, 2f), Quaternion.Euler(-30f, -10f, 0f));
			m.Gable(new Vector3(0f, 1.1f, -1.9f), 3f, 1.6f, 4f, 0.1f);
			m.Box(new Vector3(0f, 3.2f, 2.4f), new Vector3(0.55f, 4.4f, 0.16f));
			m.Sub(2);
			m.Box(new Vector3(0f, 5.5f, 2.4f), new Vector3(2.4f, 0.32f, 0.4f));
			m.Box(new Vector3(0f, 6.2f, 2.4f), new Vector3(0.36f, 1.1f, 0.36f));
			m.Box(new Vector3(0f, 6.9f, 2.4f), new Vector3(0.6f, 0.6f, 0.6f), Quaternion.Euler(45f, 0f, 45f));
			m.Prism(new Vector3(0f, 6.15f, 0.95f), 0.5f, 0.05f, 1.2f, 6, 0f, true);
			m.Sub(1);
			m.Box(new Vector3(0.4f, 3.4f, 0.64f), new Vector3(0.06f, 2.2f, 0.04f), Quaternion.Euler(0f, 0f, 18f));
			m.Box(new Vector3(-0.9f, 4f, 0.62f), new Vector3(0.05f, 1.4f, 0.04f), Quaternion.Euler(0f, 0f, -25f));
			m.Box(new Vector3(0.05f, 3f, 2.49f), new Vector3(0.05f, 3f, 0.04f));
			m.Box(new Vector3(1.2f, 0.95f, -2.62f), new Vector3(1.8f, 0.05f, 0.04f));
			// The 200° rotation given to ElyLandmark must match the angle given to World.AddBox,
			// or the collider would not line up with the turned statue.
			ElyLandmark(m, new string[3] { "marble", "crack", "gold" }, at, 200f, "elyKneelingHero", 7.5f, 2.8f);
			World.AddBox(at, new Vector2(5.2f, 5.2f), 200f);
			pois.Add(new Vector3(at.x, 6f, at.z));
		}
		private static void BuildPagoda(Vector3 at)
		{
			MeshBuilder m = new MeshBuilder().Tex(32);
			float floor = 0f;
			for (int i = 0; i < 5; i++)
			{
				float side = CombSlab - (float)i * 0.85f;
				float high = ((i == 0) ? 2.6f : 1.9f);
				m.Sub(0);
				m.Box(new Vector3(0f, floor + high * 0.5f, 0f), new Vector3(side, high, side));
				m.Sub(3);
				m.Box(new Vector3(0f, floor + high * 0.45f, (0f - side) * 0.5f - 0.02f), new Vector3(side * PoolAlpha, high * 0.55f, 0.05f));
				floor += high;
				m.Sub(1);
				// The octagonal roof is turned by π/8. The eight eave tips at (j + 0.5) × 45° fall
				// on its corners.
				m.Prism(new Vector3(0f, floor, 0f), side * 0.82f + 0.9f, side * 0.5f, 0.55f, 8, (float)Math.PI / 8f, true);
				for (int j = 0; j < 8; j++)
				{
					float when = ((float)j + 0.5f) * ((float)Math.PI / 4f);
					m.Box(new Vector3(Mathf.Cos(when) * (side * 0.72f + 0.7f), floor + 0.05f, Mathf.Sin(when) * (side * 0.72f + 0.7f)), new Vector3(0.5f, 0.12f, 0.9f), Quaternion.Euler(-15f, (0f - when) * 57.29578f + 90f, 0f));
				}
				m.Sub(4);
				// Submesh 4 holds two small cubes that hang just under each roof, 0.6 beyond the
				// tier's left and right faces.
				m.Box(new Vector3(side * 0.5f + 0.6f, floor - 0.05f, 0f), Vector3.one * 0.18f);
				m.Box(new Vector3((0f - side) * 0.5f - 0.6f, floor - 0.05f, 0f), Vector3.one * 0.18f);
				floor += 0.55f;
			}
			m.Sub(2);
			// The spire height is 16 - floor, about 3.05, so its tip reaches 16. This matches the
			// height passed to ElyLandmark. Changing tier counts or sizes changes floor, but the
			// tip height stays the same.
			m.Prism(new Vector3(0f, floor, 0f), PoolAlpha, 0.05f, 16f - floor, 8, 0f, true);
			for (int k = 0; k < 3; k++)
			{
				m.Prism(new Vector3(0f, floor + 0.6f + (float)k * 0.55f, 0f), ShaftAlpha - (float)k * 0.08f, ShaftAlpha - (float)k * 0.08f, 0.1f, 8, 0f, true);
			}
			ElyLandmark(m, new string[5] { "marble", "blossom", "gold", "wood", "bud" }, at, 15f, "elyPagoda", 16f, 3.2f);
			World.AddBox(at, new Vector2(5.6f, 5.6f), 15f);
			pois.Add(new Vector3(at.x, 6f, at.z));
		}
		private static void BuildSoundingLattice(Vector3 at)
		{
			float[] spin = new float[8] { 0f, 20f, -20f, 40f, -40f, 60f, -60f, 90f };
			float facing = 0f;
			bool opened = false;
			float[] array = spin;
			// The turns are tried in the order 0, ±20, ±40, ±60 and then 90. The first where both
			// feet, 4.6 either side, have 1.4 of open ground and pass ElyFootOK wins. If none
			// passes, facing stays 0 and opened stays false.
			foreach (float turn in array)
			{
				Vector3 across = Quaternion.Euler(0f, turn, 0f) * Vector3.right;
				Vector3 k = at + across * 4.6f;
				Vector3 vector = at - across * 4.6f;
				if (OpenAround(k, 1.4f) && OpenAround(vector, 1.4f) && ElyFootOK(k) && ElyFootOK(vector))
				{
					facing = turn;
					opened = true;
					break;
				}
			}
			MeshBuilder bar = new MeshBuilder().Tex(32);
			for (int i = 0; i < 16; i++)
			{
				// Sixteen bars sit every 22.5° on a vertical circle of radius 6.6 centred 10.2 up
				// in the local XY plane. Each is rolled by its angle so it lies along the circle.
				float around = (float)i * ((float)Math.PI * 2f) / 16f;
				Vector3 pt = new Vector3(Mathf.Cos(around) * 6.6f, 10.2f + Mathf.Sin(around) * 6.6f, 0f);
				Quaternion q = Quaternion.Euler(0f, 0f, around * 57.29578f);
				bar.Sub(0);
				bar.Box(pt, new Vector3(0.5f, 2.3f, 0.6f), q);
				bar.Sub(1);
				// The seam strip is pushed 0.27 along the bar's rotated x-axis, just past the
				// bar's 0.25 half-thickness, so it shows on the outer face.
				bar.Box(pt + q * new Vector3(27f / 100f, 0f, 0f), new Vector3(0.06f, 2.3f, 0.64f), q);
				// Only i = 0, 4, 8 and 12 get a diamond, at the quarter points of the ring.
				if (i % 4 == 0)
				{
					bar.Sub(2);
					bar.Box(pt + q * new Vector3(-0.5f, 0f, 0f), new Vector3(0.4f, 0.4f, 0.4f), q * Quaternion.Euler(45f, 0f, 0f));
				}
			}
			bar.Sub(0);
			for (int post = -1; post <= 1; post += 2)
			{
				// The two legs lean 14° inward toward the ring, each on a 1.6 square footing at x
				// ±4.6. This is the same 4.6 offset that was tested when choosing facing.
				bar.Box(new Vector3((float)post * 4.6f, 2.4f, 0f), new Vector3(0.9f, 4.8f, 0.9f), Quaternion.Euler(0f, 0f, (float)(-post) * 14f));
				bar.Box(new Vector3((float)post * 4.6f, 0.2f, 0f), new Vector3(1.6f, 0.4f, 1.6f));
			}
			bar.Sub(2);
			bar.Prism(new Vector3(0f, 17.7f, 0f), 0.5f, 0.05f, 1.2f, 6, 0f, true);
			bar.Sub(1);
			bar.Box(new Vector3(0f, 10.2f, 0f), new Vector3(0.18f, 3.2f, 0.18f));
			bar.Box(new Vector3(0f, 10.6f, 0f), new Vector3(2f, 0.18f, 0.18f));
			ElyLandmark(bar, new string[3] { "tile", "seam", "gold" }, at, facing, "elySoundingLattice", 17f, 6.8f);
			Vector3 abreast = Quaternion.Euler(0f, facing, 0f) * Vector3.right;
			// The foot colliders are added only when a turn passed every check. The mesh is still
			// built, at facing 0, when none did.
			if (opened)
			{
				World.AddCircle(at + abreast * 4.6f, 0.85f);
				World.AddCircle(at - abreast * 4.6f, 0.85f);
			}
			pois.Add(new Vector3(at.x, 6f, at.z));
		}
		/// <summary>
		/// Returns false if the point is closer than 3 to any Ely anchor or closer than 5.5 to any
		/// pack slot. If both arrays are empty, it returns true.
		/// </summary>
		private static bool ElyFootOK(Vector3 p)
		{
			Vector3[] array = ElyAnchors();
			foreach (Vector3 v in array)
			{
				if (Flat(p, v) < 3f)
				{
					return false;
				}
			}
			Vector3[] elyPackSlots = MapLayout.ElyPackSlots;
			foreach (Vector3 v2 in elyPackSlots)
			{
				if (Flat(p, v2) < 5.5f)
				{
					return false;
				}
			}
			return true;
		}
		private static void BuildAltarOfVows(Vector3 at)
		{
			MeshBuilder m = new MeshBuilder().Tex(32);
			m.Sub(0);
			// Submesh 0 is the floor disc, a central plinth, six columns 6 tall and a stepped roof
			// that starts at y 6, where the column tops end.
			m.Prism(Vector3.zero, 4.6f, 4.5f, 0.06f, 12, 0f, true);
			m.Prism(new Vector3(0f, 0.06f, 0f), 1.2f, 1f, 0.9f, 8, 0f, true);
			for (int i = 0; i < 6; i++)
			{
				// The columns stand at 60° steps on radius 3.8. The collider loop below repeats
				// these angles and radius with a 0.36 circle, slightly wider than the 0.32 column
				// base.
				float when = (float)i * ((float)Math.PI / 3f);
				m.Prism(new Vector3(Mathf.Cos(when) * 3.8f, 0f, Mathf.Sin(when) * 3.8f), 0.32f, 0.26f, 6f, 8, 0f, true);
			}
			m.Prism(new Vector3(0f, 6f, 0f), 4.4f, 4.4f, 0.4f, 12, 0f, true);
			m.Prism(new Vector3(0f, 6.4f, 0f), 4f, 2.2f, 1.4f, 12, 0f, true);
			m.Prism(new Vector3(0f, 7.8f, 0f), 2.2f, 0.6f, 1.2f, 12, 0f, true);
			m.Sub(1);
			m.Prism(new Vector3(0f, 9f, 0f), 0.4f, 0.04f, 3f, 8, 0f, true);
			m.Prism(new Vector3(0f, 5.85f, 0f), 4.5f, 4.5f, 0.15f, 12, 0f, true);
			m.Sub(2);
			for (int j = 0; j < 6; j++)
			{
				// The six plaques are offset by half a step, 30°, so they fall between columns.
				// Each is yawed by its angle plus 90°, which keeps its face tangent to the ring at
				// radius 3.9.
				float when2 = ((float)j + 0.5f) * ((float)Math.PI / 3f);
				m.Box(new Vector3(Mathf.Cos(when2) * 3.9f, 5.5f, Mathf.Sin(when2) * 3.9f), new Vector3(1.6f, 0.4f, 0.12f), Quaternion.Euler(0f, (0f - when2) * 57.29578f + 90f, 0f));
			}
			m.Sub(3);
			m.Box(new Vector3(0f, 0.98f, 0f), new Vector3(1.6f, 0.04f, 0.06f));
			ElyLandmark(m, new string[4] { "marble", "gold", "blossom", "crack" }, at, 0f, "elyAltarOfVows", 12f, 4.6f);
			for (int k = 0; k < 6; k++)
			{
				float when3 = (float)k * ((float)Math.PI / 3f);
				World.AddCircle(at + V(Mathf.Cos(when3) * 3.8f, Mathf.Sin(when3) * 3.8f), 0.36f);
			}
			pois.Add(new Vector3(at.x, 5f, at.z));
		}
	}
}
