/*
 * Assembles head pieces for style values 0 to 14, and any other style value takes a default
 * layout. Each branch calls shape methods on two AwCut targets. Hd receives the pieces for every
 * style. F is given a position, a spin and pieces only in styles 2, 3, 5 and 11, and only when m
 * is above zero. Within a style the base shapes come first, extra pieces are added as t reaches 1,
 * 2 and 3, and another set is added when m is positive, with t and m also stretching lengths and
 * link counts. Several styles set Hd.k and Hd.pivot before a group of calls and set k back to 1
 * afterward, so only that group sees the changed value.
 */
using System;
using System.Linq;
using UnityEngine;
namespace Jalsafen
{
	public static partial class ReferenceCharacterArt
	{
		/// <summary>
		/// Style picks the branch. t is compared against 1, 2 and 3 to add layers, m above zero
		/// adds the extra set and lengthens several pieces, and gr is read only in styles 2 and 8.
		/// Every path returns 2.
		/// </summary>
		private static int AwHeadCut(int style, int t, int gr, int m, ReferenceCharacterArt.AwCut Hd, ReferenceCharacterArt.AwCut F)
		{
			// Assigned and used only in style 5, where the box and prism delegates capture origin
			// and tilt.
			Vector3 origin;
			Quaternion tilt;
			// Grows by 6% per step of m, so m=2 gives 1.12 and m=0 gives 1. Styles 2 and 3
			// multiply it into their t>=3 scale, and style 6 uses it directly.
			float mythicScale = 1f + 0.06f * (float)m;
			// Passed as the glow argument to the paired chains in styles 0 and 1, and null below
			// t=3.
			string chainGlow = ((t >= 3) ? "glow" : null);
			switch (style)
			{
			case 0:
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwSpikes(Hd, "hair", 1.1f + 0.08f * (float)t, 1f);
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				Hd.Ring("main", 0.385f, -0.01f, 0.352f, 0.352f, 0.085f, 0.035f);
				Hd.B("main", 0f, 0.385f, -0.375f, 0.13f, 0.13f, 0.07f, 0f, 0f, 45f);
				// t=0 gives 3 links, t=1 or 2 gives 4, and t>=3 gives 5. The right chain uses one
				// link fewer than the left.
				int braidLinks = 3 + ((t >= 1) ? 1 : 0) + ((t >= 3) ? 1 : 0);
				Hd.Chain("main", -0.07f, 0.38f, -0.39f, 0.09f, 0.03f, 0.2f, braidLinks, 62f, -8f, -8f, 0.95f, 0f, chainGlow, 0f);
				Hd.Chain("main", 0.07f, 0.38f, -0.39f, 0.085f, 0.03f, 0.19f, braidLinks - 1, 80f, -8f, 9f, 0.95f, 0f, chainGlow, 0f);
				if (t >= 1)
				{
					Hd.B("plate", 0f, 0.385f, 0.365f, 0.18f, 0.12f, 0.03f, 0f, 0f, 0f);
					Hd.B("plate", 0f, 0.385f, 0.36f, 0.3f, 0.07f, 0.03f, 0f, 0f, 0f);
				}
				if (t >= 2)
				{
					Hd.P2("trim", 0.12f, 0.385f, 0.38f, 0.035f, 0.035f, 0.02f, 0f, 0f, 0f);
				}
				if (t >= 3)
				{
					Hd.B("glow", 0f, 0.385f, 0.385f, 0.08f, 0.08f, 0.02f, 0f, 0f, 45f);
				}
				if (m > 0)
				{
					// This chain pair and the matching pairs in styles 4, 7, 12 and the default
					// are mirrored: x is ±0.2 and the last angle argument is ±24.
					Hd.Chain("glow2", -0.2f, 0.4f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, -24f, 0.88f, 0f, null, 0f);
					Hd.Chain("glow2", 0.2f, 0.4f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, 24f, 0.88f, 0f, null, 0f);
					Hd.Spike("glow", 0f, 0.45f, 0.365f, 0.07f, 0.26f + 0.05f * (float)m, 0f, 0f, 4);
				}
				return 2;
			case 1:
				Hd.Pr("main", 0f, 0.37f, -0.01f, 0.38f, 0.37f, 0.13f, 8, 0f, 0f, 0f);
				Hd.Pr("main", 0f, 0.5f, -0.01f, 0.37f, 0.24f, 0.1f, 8, 0f, 0f, 0f);
				Hd.Pr("main", 0f, 0.6f, -0.01f, 0.24f, 0.1f, 0.04f, 8, 0f, 0f, 0f);
				Hd.Ring("shade", 0.36f, -0.01f, 0.357f, 0.357f, 0.05f, 0.03f);
				Hd.B("main", 0f, 0.4f, -0.375f, 0.14f, 0.13f, 0.08f, 0f, 0f, 45f);
				// t=0 gives 2 links, t=1 or 2 gives 3, and t>=3 gives 4. Both tail chains share
				// the same count.
				int tailLinks = ((t >= 3) ? 4 : (2 + ((t >= 1) ? 1 : 0)));
				Hd.Chain("main", -0.06f, 0.38f, -0.4f, 0.1f, 0.03f, 0.18f, tailLinks, 40f, -6f, -10f, 0.93f, 0f, chainGlow, 0f);
				Hd.Chain("main", 0.07f, 0.38f, -0.4f, 0.09f, 0.03f, 0.17f, tailLinks, 58f, -8f, 10f, 0.93f, 0f, chainGlow, 0f);
				Hd.B("hair", 0f, 0.22f, -0.27f, 0.46f, 0.18f, 0.07f, 0f, 0f, 0f);
				Hd.Spike("hair", -0.285f, 0.34f, 0.2f, 0.07f, 0.24f, 180f, 8f, 4);
				Hd.Spike("hair", 0.285f, 0.34f, 0.2f, 0.07f, 0.24f, 180f, -8f, 4);
				if (t >= 2)
				{
					Hd.Chain("trim", -0.33f, 0.2f, 0f, 0.04f, 0.04f, 0.07f, 3, 0f, 0f, 0f, 1f, 0f, null, 0f);
				}
				if (t >= 3)
				{
					Hd.Ring("glow", 0.385f, -0.01f, 0.357f, 0.357f, 0.025f, 0.03f);
				}
				if (m > 0)
				{
					Hd.Spike("glow", 0f, 0.6f, 0f, 0.12f, 0.4f + 0.06f * (float)m, -14f, 0f, 4);
					Hd.Spike("glow2", -0.14f, 0.56f, -0.06f, 0.09f, 0.3f, -24f, 24f, 4);
					Hd.Spike("glow2", 0.14f, 0.56f, -0.06f, 0.09f, 0.3f, -24f, -24f, 4);
				}
				return 2;
			case 2:
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				Hd.Spike("hair", -0.14f, 0.3f, -0.3f, 0.1f, 0.22f, -120f, 14f, 4);
				Hd.Spike("hair", 0.14f, 0.3f, -0.3f, 0.1f, 0.22f, -120f, -14f, 4);
				Hd.Spike("hair", 0f, 0.28f, -0.3f, 0.1f, 0.26f, -130f, 0f, 4);
				// At t>=3 this is 1.14*mythicScale (m=1 gives 1.14*1.06≈1.208). Below that it is
				// 1+0.03*gr (gr=2 gives 1.06). The five Pr calls and the t-gated pieces that
				// follow are issued under this value.
				Hd.k = ((t >= 3) ? (1.14f * mythicScale) : (1f + 0.03f * (float)gr));
				Hd.pivot = new Vector3(0f, 0.6f, -0.04f);
				Hd.Pr("main", 0f, 0.6f, -0.04f, 0.53f, 0.5f, 0.035f, 12, 0f, 0f, 0f);
				Hd.Pr("main", 0f, 0.575f, -0.04f, 0.5f, 0.53f, 0.025f, 12, 0f, 0f, 0f);
				Hd.Pr("main", 0f, 0.635f, -0.04f, 0.31f, 0.28f, 0.1f, 12, 0f, 0f, 0f);
				Hd.Pr("main", 0f, 0.735f, -0.04f, 0.28f, 0.15f, 0.06f, 12, 0f, 0f, 0f);
				Hd.Pr((t >= 1) ? "alt" : "shade", 0f, 0.633f, -0.04f, 0.325f, 0.32f, 0.055f, 12, 0f, 0f, 0f);
				if (t >= 2)
				{
					Hd.Pr("trim", 0f, 0.65f, 0.27f, 0.05f, 0.05f, 0.03f, 8, 90f, 0f, 0f);
				}
				if (t >= 3)
				{
					Hd.Pr("glow", 0f, 0.688f, -0.04f, 0.3f, 0.3f, 0.015f, 12, 0f, 0f, 0f);
					Hd.Chain("alt", -0.1f, 0.64f, -0.36f, 0.1f, 0.03f, 0.2f, 3, 30f, 8f, -8f, 0.92f, 0f, null, 0f);
					Hd.Chain("alt", 0.08f, 0.64f, -0.36f, 0.09f, 0.03f, 0.18f, 3, 46f, 8f, 8f, 0.92f, 0f, null, 0f);
				}
				// Reset before the m>0 block, so any later call on Hd sees k at 1 rather than the
				// crown value.
				Hd.k = 1f;
				if (m > 0)
				{
					F.pos = new Vector3(0f, 0.62f, -0.04f);
					F.spin = 24f;
					// Places six points 60 degrees apart on a circle of radius 0.72 around F.pos,
					// using sin for x and cos for z. For example, i=0 sits at (0, -0.08, 0.72).
					// Colours alternate between glow and glow2 by parity, and 0.017453292 converts
					// degrees to radians.
					for (int i = 0; i < 6; i++)
					{
						float angle = (float)i * 60f * 0.017453292f;
						F.Pr((i % 2 == 0) ? "glow" : "glow2", Mathf.Sin(angle) * 0.72f, -0.08f, Mathf.Cos(angle) * 0.72f, 0.06f, 0f, 0.22f, 4, 0f, 0f, 0f);
					}
				}
				return 2;
			case 3:
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				// Scales to 1.1*mythicScale at t>=3 and to 1 otherwise. Only the calls up to the
				// reset below see this value.
				Hd.k = ((t >= 3) ? (1.1f * mythicScale) : 1f);
				Hd.pivot = new Vector3(0f, 0.6f, -0.05f);
				// The first ArcH is centred at 0.59 minus half the drop: 0.36 for t<3 and 0.22 for
				// t>=3. The t>=1 band sits at 0.6 minus the full drop, which gives 0.14 or -0.14.
				float brimDrop = ((t >= 3) ? 0.74f : 0.46f);
				Hd.Pr("main", 0f, 0.59f, -0.05f, 0.56f, 0.2f, 0.17f, 12, 0f, 0f, 0f);
				Hd.Pr("alt", 0f, 0.76f, -0.05f, 0.2f, 0.16f, 0.06f, 12, 0f, 0f, 0f);
				Hd.Pr("alt", 0f, 0.572f, -0.05f, 0.57f, 0.57f, 0.02f, 12, 0f, 0f, 0f);
				Hd.ArcH("main", 0.59f - brimDrop / 2f, -0.05f, 0.385f, 0.43f, 55f, 180f, 12, brimDrop, 0.03f, -3f);
				if (t >= 1)
				{
					Hd.ArcH("alt", 0.6f - brimDrop, -0.05f, 0.445f, 0.445f, 55f, 180f, 12, 0.06f, 0.035f, -3f);
				}
				if (t >= 2)
				{
					Hd.Pr("trim", 0f, 0.82f, -0.05f, 0.07f, 0f, 0.12f, 8, 0f, 0f, 0f);
					Hd.Pr("trim", 0f, 0.56f, -0.05f, 0.58f, 0.58f, 0.015f, 12, 0f, 0f, 0f);
				}
				if (t >= 3)
				{
					Hd.Pr("glow", 0f, 0.75f, -0.05f, 0.215f, 0.215f, 0.02f, 12, 0f, 0f, 0f);
				}
				Hd.k = 1f;
				if (m > 0)
				{
					F.pos = new Vector3(0f, 0.92f, -0.05f);
					F.spin = 30f;
					// Six spikes on a radius of 0.2 around F.pos, with length 0.22+0.04*m. For
					// example, m=2 gives 0.30.
					for (int j = 0; j < 6; j++)
					{
						float angle = (float)j * 60f * 0.017453292f;
						F.Spike((j % 2 == 0) ? "glow" : "glow2", Mathf.Sin(angle) * 0.2f, 0f, Mathf.Cos(angle) * 0.2f, 0.07f, 0.22f + 0.04f * (float)m, 0f, 0f, 4);
					}
				}
				return 2;
			case 4:
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwSpikes(Hd, "hair", 1.15f + 0.06f * (float)t, 1f);
				Hd.B("main", 0f, 0.32f, 0.27f, 0.44f, 0.22f, 0.06f, 0f, 0f, 0f);
				Hd.B("main", 0f, 0.17f, 0.275f, 0.36f, 0.12f, 0.07f, 0f, 0f, 0f);
				Hd.B("main", 0f, 0.08f, 0.28f, 0.22f, 0.08f, 0.08f, 0f, 0f, 0f);
				Hd.Spike("main", -0.15f, 0.365f, 0.27f, 0.09f, (t >= 3) ? 0.3f : 0.2f, 0f, 12f, 4);
				Hd.Spike("main", 0.15f, 0.365f, 0.27f, 0.09f, (t >= 3) ? 0.3f : 0.2f, 0f, -12f, 4);
				Hd.P2((t >= 3) ? "glow" : "dark", 0.11f, 0.32f, 0.305f, 0.11f, 0.04f, 0.02f, 0f, 0f, 22.5f);
				Hd.P2("alt", 0.17f, 0.2f, 0.315f, 0.04f, 0.14f, 0.02f, 0f, 0f, 0f);
				Hd.B("alt", 0f, 0.4f, 0.305f, 0.05f, 0.1f, 0.02f, 0f, 0f, 0f);
				if (t >= 1)
				{
					Hd.Chain("dark", -0.08f, 0.3f, -0.36f, 0.09f, 0.03f, 0.18f, 2, 40f, -6f, -8f, 1f, 0f, null, 0f);
					Hd.Chain("dark", 0.08f, 0.3f, -0.36f, 0.09f, 0.03f, 0.18f, 2, 52f, -6f, 8f, 1f, 0f, null, 0f);
				}
				if (t >= 2)
				{
					Hd.B("trim", 0f, 0.39f, 0.3f, 0.46f, 0.03f, 0.03f, 0f, 0f, 0f);
					Hd.P2("trim", 0.23f, 0.32f, 0.29f, 0.03f, 0.22f, 0.03f, 0f, 0f, 0f);
				}
				if (m > 0)
				{
					Hd.Spike("glow2", -0.15f, 0.58f, 0.27f, 0.06f, 0.2f + 0.04f * (float)m, 0f, 12f, 4);
					Hd.Spike("glow2", 0.15f, 0.58f, 0.27f, 0.06f, 0.2f + 0.04f * (float)m, 0f, -12f, 4);
					Hd.Chain("glow", -0.2f, 0.4f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, -24f, 0.88f, 0f, null, 0f);
					Hd.Chain("glow", 0.2f, 0.4f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, 24f, 0.88f, 0f, null, 0f);
				}
				return 2;
			case 5:
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwSpikes(Hd, "hair", 1.1f + 0.06f * (float)t, 1f);
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				Hd.Ring("alt", 0.385f, -0.01f, 0.352f, 0.352f, 0.05f, 0.03f);
				// Multiplies both the positions and the sizes of every style 5 piece placed
				// through the delegates below.
				float scale = ((t >= 3) ? 1.35f : 1.1f);
				tilt = Quaternion.Euler(-22.5f, -45f, 0f);
				origin = new Vector3(-0.3f, 0.56f, 0.22f);
				// Scales the local point (x,y,z), rotates it by tilt and offsets it by origin. The
				// size is also scaled, and the rotation is tilt followed by an extra z roll ez.
				// For example, box("main",0,0.02,0,...) at scale 1.1 rotates (0,0.022,0) and adds
				// (-0.3,0.56,0.22).
				Action<string, float, float, float, float, float, float, float> box = delegate(string c, float x, float y, float z, float sx, float sy, float sz, float ez)
				{
					Hd.Bq(c, origin + tilt * (new Vector3(x, y, z) * scale), new Vector3(sx, sy, sz) * scale, tilt * Quaternion.Euler(0f, 0f, ez));
				};
				// Uses the same placement as box, but passes -22.5, -45 and 0 as angles, which
				// match the Euler angles used to build tilt, with 4 as the side count.
				Action<string, float, float, float, float, float> prism = delegate(string c, float x, float y, float z, float rr, float h)
				{
					Vector3 at = origin + tilt * (new Vector3(x, y, z) * scale);
					Hd.Pr(c, at.x, at.y, at.z, rr * scale, 0f, h * scale, 4, -22.5f, -45f, 0f);
				};
				box("main", 0f, 0.02f, 0f, 0.34f, 0.2f, 0.06f, 0f);
				box("main", 0f, -0.12f, 0f, 0.22f, 0.12f, 0.07f, 0f);
				box("main", 0f, -0.2f, 0.01f, 0.11f, 0.08f, 0.08f, 0f);
				prism("main", -0.11f, 0.1f, 0f, 0.1f, (t >= 3) ? 0.3f : 0.22f);
				prism("main", 0.11f, 0.1f, 0f, 0.1f, (t >= 3) ? 0.3f : 0.22f);
				box((t >= 3) ? "glow" : "dark", -0.085f, 0.02f, 0.035f, 0.1f, 0.04f, 0.02f, -22.5f);
				box((t >= 3) ? "glow" : "dark", 0.085f, 0.02f, 0.035f, 0.1f, 0.04f, 0.02f, 22.5f);
				if (t >= 1)
				{
					prism("alt", -0.11f, 0.14f, 0.025f, 0.055f, 0.13f);
					prism("alt", 0.11f, 0.14f, 0.025f, 0.055f, 0.13f);
					box("alt", 0f, -0.2f, 0.055f, 0.07f, 0.05f, 0.02f, 0f);
				}
				if (t >= 2)
				{
					box("trim", 0f, 0.09f, 0.035f, 0.07f, 0.07f, 0.02f, 45f);
					box("alt", -0.13f, -0.07f, 0.04f, 0.09f, 0.035f, 0.02f, 0f);
					box("alt", 0.13f, -0.07f, 0.04f, 0.09f, 0.035f, 0.02f, 0f);
				}
				if (m > 0)
				{
					F.pos = new Vector3(0f, 0.42f, 0f);
					F.spin = -34f;
					// The count is 3+m/2 with integer division, so m=1 gives 3, m=2 or 3 gives 4,
					// and m=4 gives 5. Points are spaced 2π/count apart at radius 0.66, and each
					// gets two Pr calls, the second flipped by 180 with height 0.08.
					for (int k = 0; k < 3 + m / 2; k++)
					{
						float angle = (float)k * 3.1415927f * 2f / (float)(3 + m / 2);
						F.Pr((k % 2 == 0) ? "glow" : "glow2", Mathf.Cos(angle) * 0.66f, 0f, Mathf.Sin(angle) * 0.66f, 0.08f, 0f, 0.26f, 4, 0f, 0f, 0f);
						F.Pr("glow2", Mathf.Cos(angle) * 0.66f, 0f, Mathf.Sin(angle) * 0.66f, 0.08f, 0f, 0.08f, 4, 180f, 0f, 0f);
					}
				}
				return 2;
			case 6:
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				Hd.B("hair", 0f, 0.28f, -0.27f, 0.46f, 0.26f, 0.07f, 0f, 0f, 0f);
				// Five spikes with x running from -0.24 to 0.24 in steps of 0.12. The middle spike
				// sits at y=0.42 and the ends at 0.34. Odd l spikes get 0.8 of the length, and the
				// yaw steps by -14 per step from the centre.
				for (int l = 0; l < 5; l++)
				{
					Hd.Spike("hair", (float)(l - 2) * 0.12f, 0.42f - Mathf.Abs((float)(l - 2)) * 0.04f, -0.26f, 0.1f, (0.3f + 0.05f * (float)t) * ((l % 2 == 0) ? 1f : 0.8f), -100f, (float)(l - 2) * -14f, 4);
				}
				// Set to mythicScale, which is 1 when m=0, and reset after the t>=3 block.
				Hd.k = mythicScale;
				Hd.pivot = new Vector3(0f, 0.56f, -0.02f);
				// PDark is passed in the slot where other Pr calls pass a side count such as 8 or
				// 12.
				Hd.Pr("main", 0f, 0.55f, -0.02f, 0.37f, 0.4f, 0.11f, PDark, 0f, 0f, 0f);
				Hd.Pr("main", 0f, 0.66f, -0.02f, 0.4f, 0.32f, 0.045f, PDark, 0f, 0f, 0f);
				Hd.Pr("dark", 0f, 0.5f, -0.02f, 0.385f, 0.385f, 0.06f, PDark, 0f, 0f, 0f);
				Hd.ArcH("dark", 0.5f, 0.02f, 0.4f, 0.47f, 0f, 31f, 12, 0.035f, 0.15f, 14f);
				if (t >= 1)
				{
					Hd.Pr("trim", 0f, 0.6f, 0.37f, 0.06f, 0.06f, 0.03f, 8, 90f, 0f, 0f);
				}
				if (t >= 2)
				{
					Hd.Pr("trim", 0f, 0.555f, -0.02f, 0.39f, 0.395f, 0.02f, PDark, 0f, 0f, 0f);
					Hd.Chain("trim", 0.36f, 0.5f, 0.16f, 0.045f, 0.045f, 0.08f, 4, 0f, 0f, 0f, 1f, 0f, null, 0f);
				}
				if (t >= 3)
				{
					Hd.Pr("glow", 0f, 0.6f, 0.385f, 0.035f, 0.035f, 0.02f, 8, 90f, 0f, 0f);
					// Three glow spikes at x = -0.16, 0 and 0.16, with yaw 16, 0 and -16.
					for (int n = 0; n < 3; n++)
					{
						Hd.Spike("glow", (float)(n - 1) * 0.16f, 0.52f, -0.3f, 0.08f, 0.4f, -82f, (float)(n - 1) * -16f, 4);
					}
				}
				Hd.k = 1f;
				if (m > 0)
				{
					// Five spikes with colours alternating glow2 on even indexes. x steps by 0.13,
					// yaw steps by -18, and the length is 0.5+0.07*m.
					for (int spikeIndex = 0; spikeIndex < 5; spikeIndex++)
					{
						Hd.Spike((spikeIndex % 2 == 0) ? "glow2" : "glow", (float)(spikeIndex - 2) * 0.13f, 0.6f, -0.3f, 0.1f, 0.5f + 0.07f * (float)m, -62f, (float)(spikeIndex - 2) * -18f, 4);
					}
				}
				return 2;
			case 7:
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				// Length grows with both t and m. For example, t=2 and m=1 give 1.1+0.2+0.1=1.4.
				ReferenceCharacterArt.AwBrush(Hd, "hair", 1.1f + 0.1f * (float)t + 0.1f * (float)m);
				Hd.Ring("main", 0.245f, -0.01f, 0.357f, 0.357f, 0.13f, 0.035f);
				Hd.ArcH("main", 0.1f, 0f, 0.33f, 0.34f, 0f, 180f, 8, 0.2f, 0.05f, 8f);
				if (t >= 1)
				{
					Hd.B("main", 0f, 0.245f, -0.375f, 0.12f, 0.12f, 0.07f, 0f, 0f, 45f);
					Hd.Chain("main", -0.06f, 0.23f, -0.39f, 0.09f, 0.03f, 0.17f, 2, 30f, -4f, -8f, 1f, 0f, null, 0f);
					Hd.Chain("main", 0.06f, 0.23f, -0.39f, 0.09f, 0.03f, 0.16f, 2, 46f, -4f, 8f, 1f, 0f, null, 0f);
				}
				if (t >= 2)
				{
					Hd.ArcH("trim", 0.215f, 0f, 0.345f, 0.355f, 0f, 180f, 8, 0.03f, 0.04f, 8f);
				}
				if (t >= 3)
				{
					Hd.B("glow", 0.11f, 0.245f, 0.38f, 0.12f, 0.05f, 0.02f, 0f, 0f, 0f);
					// A second brush in glow at a fixed 0.6, layered over the hair brush.
					ReferenceCharacterArt.AwBrush(Hd, "glow", 0.6f);
				}
				if (m > 0)
				{
					Hd.B("glow", -0.11f, 0.245f, 0.38f, 0.12f, 0.05f, 0.02f, 0f, 0f, 0f);
					Hd.Chain("glow2", -0.2f, 0.3f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, -24f, 0.88f, 0f, null, 0f);
					Hd.Chain("glow2", 0.2f, 0.3f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, 24f, 0.88f, 0f, null, 0f);
				}
				return 2;
			case 8:
			{
				float spikeLength;
				// t from 0 to 3 gives 1.3, 1.5, 1.75 and 2.1. Any other t, including a negative
				// one, takes the default of 2.4+0.12*m.
				switch (t)
				{
				case 0:
					spikeLength = 1.3f;
					break;
				case 1:
					spikeLength = 1.5f;
					break;
				case 2:
					spikeLength = 1.75f;
					break;
				case 3:
					spikeLength = 2.1f;
					break;
				default:
					spikeLength = 2.4f + 0.12f * (float)m;
					break;
				}
				// gr adds 0.04 per step, so t=2 with gr=3 gives 1.87. The t>=3 glow spikes reuse
				// this value at 62%.
				float spikeScale = spikeLength + 0.04f * (float)gr;
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwSpikes(Hd, "hair", spikeScale, 1f + 0.06f * (float)t);
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.32f);
				if (t >= 1)
				{
					Hd.Ring("alt", 0.385f, -0.01f, 0.352f, 0.352f, 0.05f, 0.03f);
				}
				if (t >= 2)
				{
					Hd.B("trim", 0f, 0.385f, 0.365f, 0.1f, 0.1f, 0.03f, 0f, 0f, 45f);
				}
				if (t >= 3)
				{
					ReferenceCharacterArt.AwSpikes(Hd, "glow", spikeScale * 0.62f, 0.5f);
				}
				if (m > 0)
				{
					Hd.Spike("glow2", 0f, 0.6f, -0.02f, 0.16f, 0.7f + 0.12f * (float)m, -20f, 0f, 4);
					Hd.Chain("glow2", -0.24f, 0.4f, -0.36f, 0.12f, 0.03f, 0.24f, 4, 125f, 12f, -26f, 0.86f, 0f, null, 0f);
					Hd.Chain("glow2", 0.24f, 0.4f, -0.36f, 0.12f, 0.03f, 0.24f, 4, 125f, 12f, 26f, 0.86f, 0f, null, 0f);
				}
				return 2;
			}
			case 9:
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				Hd.Pr("plate", 0f, 0.385f, -0.02f, 0.4f, 0.4f, 0.07f, PDark, 0f, 0f, 0f);
				Hd.Pr("plate", 0f, 0.5f, -0.02f, 0.4f, 0.22f, 0.15f, PDark, 0f, 0f, 0f);
				Hd.Pr("trim", 0f, 0.65f, -0.02f, 0.08f, 0.04f, 0.06f, 8, 0f, 0f, 0f);
				// Layer 0 sits at y 0.37 with radius 0.43, layer 1 at 0.285 with 0.485, and layer
				// 2 at 0.2 with 0.54. At t>=1 a thin main arc sits 0.035 lower and 0.03 wider
				// under each layer.
				for (int layer = 0; layer < 3; layer++)
				{
					Hd.ArcH("plate", 0.37f - (float)layer * 0.085f, -0.02f, 0.43f + (float)layer * 0.055f, 0.43f + (float)layer * 0.055f, 62f, 180f, 12, 0.09f, 0.05f, -16f);
					if (t >= 1)
					{
						Hd.ArcH("main", 0.335f - (float)layer * 0.085f, -0.02f, 0.46f + (float)layer * 0.055f, 0.46f + (float)layer * 0.055f, 62f, 180f, 12, 0.025f, 0.02f, -16f);
					}
				}
				Hd.ArcH("plate", 0.45f, 0.02f, 0.44f, 0.47f, 0f, 61f, 12, 0.04f, 0.14f, 14f);
				if (t >= 1)
				{
					Hd.Pr("trim", 0f, 0.5f, 0.37f, 0.07f, 0.07f, 0.03f, 8, 90f, 0f, 0f);
				}
				if (t >= 2)
				{
					// The t>=2 and t>=3 arcs stack. The m>0 arc sits above both, and its height
					// and reach grow by 0.04 per step of m.
					Hd.Arc("trim", 0f, 1.08f, 0.37f, 0.38f, 122f, 238f, 7, 0.1f, 0.04f);
				}
				if (t >= 3)
				{
					Hd.Arc("trim", 0f, 1.22f, 0.37f, 0.54f, 120f, 240f, 9, 0.09f, 0.04f);
					Hd.Pr("glow", 0f, 0.5f, 0.39f, 0.045f, 0.045f, 0.02f, 8, 90f, 0f, 0f);
				}
				if (m > 0)
				{
					Hd.Arc("glow", 0f, 1.36f + 0.04f * (float)m, 0.36f, 0.7f + 0.04f * (float)m, 122f, 238f, 9, 0.08f, 0.03f);
					Hd.Pr("glow2", 0f, 0.7f, -0.02f, 0.06f, 0f, 0.3f + 0.05f * (float)m, 4, 0f, 0f, 0f);
				}
				return 2;
			case 10:
			{
				// t=0 gives 3, t=1 gives 4, t=2 gives 5, and t>=3 gives 6. At t>=3 the call also
				// passes 8 and glow.
				int hairLength = 3 + Mathf.Min(t, 2) + ((t >= 3) ? 1 : 0);
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.46f);
				ReferenceCharacterArt.AwLongHair(Hd, "hair", hairLength, (t >= 3) ? 8f : 0f, (t >= 3) ? "glow" : null);
				Hd.Spike("hair", -0.1f, 0.56f, 0.1f, 0.11f, 0.22f, -64f, 30f, 4);
				Hd.Spike("hair", 0.1f, 0.56f, 0.1f, 0.11f, 0.22f, -64f, -30f, 4);
				Hd.Spike("hair", 0f, 0.58f, -0.04f, 0.12f, 0.26f, -80f, 0f, 4);
				if (t >= 1)
				{
					Hd.Ring("alt", 0.385f, -0.01f, 0.352f, 0.352f, 0.045f, 0.03f);
				}
				if (t >= 2)
				{
					Hd.P2("trim", 0.12f, 0.365f, 0.41f, 0.2f, 0.05f, 0.03f, 0f, 0f, 22.5f);
					Hd.B("trim", 0f, 0.37f, 0.42f, 0.08f, 0.08f, 0.03f, 0f, 0f, 45f);
				}
				if (t >= 3)
				{
					Hd.B("glow", 0f, 0.37f, 0.39f, 0.05f, 0.05f, 0.02f, 0f, 0f, 45f);
				}
				if (m > 0)
				{
					// Runs for side -1 and side 1 only, because the step is 2. Each chain has
					// 4+m/2 links.
					for (int side = -1; side <= 1; side += 2)
					{
						Hd.Chain("glow2", (float)side * 0.3f, 0.3f, -0.3f, 0.16f, 0.05f, 0.22f, 4 + m / 2, 60f, 14f, (float)side * 22f, 0.9f, 0f, null, 0f);
					}
					Hd.Spike("glow2", 0f, 0.6f, -0.02f, 0.1f, 0.34f, -30f, 0f, 4);
				}
				return 2;
			}
			case 11:
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwSpikes(Hd, "hair", 1f + 0.05f * (float)t, 1f);
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				Hd.Pr2("main", 0.36f, 0.28f, -0.02f, 0.13f, 0.13f, 0.1f, 8, 0f, 0f, -90f);
				Hd.Pr2("alt", 0.44f, 0.28f, -0.02f, 0.07f, 0.07f, 0.04f, 8, 0f, 0f, -90f);
				Hd.ArcH("alt", 0.44f, 0f, 0.365f, 0.42f, 0f, 62f, 12, 0.1f, 0.05f, 0f);
				Hd.ArcH((t >= 1) ? "glow" : "dark", 0.44f, 0f, 0.44f, 0.45f, 0f, 32f, 12, 0.05f, 0.02f, 0f);
				Hd.Chain("alt", 0.4f, 0.36f, -0.06f, 0.04f, 0.09f, 0.16f, 2, 160f, 10f, 0f, 1f, 0f, null, 0f);
				Hd.Chain("alt", -0.4f, 0.36f, -0.06f, 0.04f, 0.09f, 0.16f, 2, 160f, 10f, 0f, 1f, 0f, null, 0f);
				if (t >= 2)
				{
					Hd.Pr2("trim", 0.355f, 0.28f, -0.02f, 0.145f, 0.145f, 0.03f, 8, 0f, 0f, -90f);
					Hd.Chain("trim", 0.38f, 0.2f, 0.06f, 0.04f, 0.04f, 0.12f, 2, -70f, -20f, 0f, 1f, 0f, null, 0f);
				}
				if (t >= 3)
				{
					Hd.Chain("main", 0f, 0.5f, 0.4f, 0.09f, 0.05f, 0.16f, 3, 172f, 14f, 0f, 1f, 0f, null, 0f);
					Hd.Chain("main", 0.16f, 0.5f, 0.38f, 0.07f, 0.04f, 0.14f, 3, 165f, 14f, 34f, 1f, 0f, null, 0f);
					Hd.Chain("main", -0.16f, 0.5f, 0.38f, 0.07f, 0.04f, 0.14f, 3, 165f, 14f, -34f, 1f, 0f, null, 0f);
					Hd.B("glow", 0f, 0.49f, 0.385f, 0.06f, 0.06f, 0.02f, 0f, 0f, 45f);
				}
				if (m > 0)
				{
					// F is placed behind the head at (0, 0.5, -0.4), turned 90 degrees on x and
					// spun at 40. The outer arc's radius grows 0.03 per step of m, while the inner
					// arc stays at 0.3.
					F.pos = new Vector3(0f, 0.5f, -0.4f);
					F.rot = new Vector3(90f, 0f, 0f);
					F.spin = 40f;
					F.ArcH("glow", 0f, 0f, 0.46f + 0.03f * (float)m, 0.46f + 0.03f * (float)m, 0f, 180f, 12, 0.03f, 0.05f, 0f);
					F.ArcH("glow2", 0f, 0f, 0.3f, 0.3f, 0f, 180f, 12, 0.03f, 0.04f, 0f);
				}
				return 2;
			case 12:
			{
				// t=0 gives 5, t=1 gives 6, t=2 gives 7, and t=3 gives 9 because of the extra step
				// at t>=3.
				int tailLength = 5 + t + ((t >= 3) ? 1 : 0);
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.36f);
				Hd.Pr((t >= 2) ? "trim" : "alt", 0f, 0.58f, -0.16f, 0.11f, 0.1f, 0.07f, 8, -30f, 0f, 0f);
				ReferenceCharacterArt.AwPonytail(Hd, "hair", 0.62f, -0.2f, tailLength, 0.18f, (t >= 3) ? "glow" : null);
				Hd.P2("alt", 0.13f, 0.64f, -0.2f, 0.2f, 0.1f, 0.04f, -30f, 0f, 22.5f);
				if (t >= 1)
				{
					// Uses integer division, so t=1 gives 2 links and t=2 or 3 gives 3.
					Hd.Chain("alt", -0.08f, 0.6f, -0.24f, 0.08f, 0.03f, 0.18f, 2 + t / 2, 50f, -8f, -12f, 0.92f, 0f, null, 0f);
					Hd.Chain("alt", 0.08f, 0.6f, -0.24f, 0.08f, 0.03f, 0.17f, 2 + t / 2, 66f, -8f, 12f, 0.92f, 0f, null, 0f);
				}
				if (t >= 2)
				{
					Hd.B("trim", 0f, 0.62f, -0.18f, 0.44f, 0.035f, 0.04f, -30f, 0f, 0f);
				}
				if (t >= 3)
				{
					Hd.P2("glow", 0.22f, 0.62f, -0.18f, 0.05f, 0.05f, 0.05f, 0f, 0f, 45f);
				}
				if (m > 0)
				{
					Hd.Chain("glow2", 0f, 0.66f, -0.22f, 0.14f, 0.1f, 0.2f, 5 + m / 2, 150f, -14f, 0f, 0.95f, 0f, null, 0f);
					Hd.Chain("glow", -0.2f, 0.5f, -0.36f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, -24f, 0.88f, 0f, null, 0f);
					Hd.Chain("glow", 0.2f, 0.5f, -0.36f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, 24f, 0.88f, 0f, null, 0f);
				}
				return 2;
			}
			case 13:
			{
				float crestBase;
				// t from 0 to 3 gives 0.86, 0.94, 1.02 and 1.18. Any other t takes the default of
				// 1.3+0.05*m.
				switch (t)
				{
				case 0:
					crestBase = 0.86f;
					break;
				case 1:
					crestBase = 0.94f;
					break;
				case 2:
					crestBase = 1.02f;
					break;
				case 3:
					crestBase = 1.18f;
					break;
				default:
					crestBase = 1.3f + 0.05f * (float)m;
					break;
				}
				float crestScale = crestBase;
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				// The three crest prisms, the three spikes and the t>=3 glow prism are issued
				// under this k and pivot. k returns to 1 before the back spikes.
				Hd.k = crestScale;
				Hd.pivot = new Vector3(0f, 0.5f, 0f);
				Hd.Pr("hair", -0.21f, 0.62f, 0.02f, 0.17f, 0.17f, 0.42f, 8, 0f, 0f, -90f);
				Hd.Pr("hair", -0.17f, 0.67f, 0.2f, 0.15f, 0.15f, 0.34f, 8, 0f, 0f, -90f);
				Hd.Pr("hair", -0.12f, 0.68f, 0.36f, 0.1f, 0.1f, 0.24f, 8, 0f, 0f, -90f);
				Hd.Spike("hair", -0.2f, 0.56f, -0.08f, 0.11f, 0.34f, -84f, 20f, 4);
				Hd.Spike("hair", 0.2f, 0.56f, -0.08f, 0.11f, 0.34f, -84f, -20f, 4);
				Hd.Spike("hair", 0f, 0.62f, -0.1f, 0.12f, 0.36f, -76f, 0f, 4);
				if (t >= 3)
				{
					Hd.Pr("glow", -0.05f, 0.66f, 0.2f, 0.15f, 0.15f, 0.1f, 8, 0f, 0f, -90f);
				}
				Hd.k = 1f;
				Hd.Spike("hair", -0.1f, 0.32f, -0.3f, 0.1f, 0.26f, -130f, 12f, 4);
				Hd.Spike("hair", 0.1f, 0.32f, -0.3f, 0.1f, 0.26f, -130f, -12f, 4);
				Hd.Spike("hair", 0f, 0.4f, -0.3f, 0.11f, 0.3f, -110f, 0f, 4);
				if (t >= 1)
				{
					Hd.P2("alt", 0.39f, 0.34f, 0.02f, 0.02f, 0.08f, 0.3f, 0f, 0f, 0f);
				}
				if (t >= 2)
				{
					Hd.P2("trim", 0.39f, 0.42f, 0.12f, 0.03f, 0.05f, 0.14f, 0f, 0f, 0f);
				}
				if (m > 0)
				{
					Hd.Spike("glow2", 0f, 0.8f, 0.1f, 0.14f, 0.46f + 0.08f * (float)m, -30f, 0f, 4);
					Hd.Spike("glow", -0.16f, 0.74f, 0f, 0.1f, 0.34f, -34f, 26f, 4);
					Hd.Spike("glow", 0.16f, 0.74f, 0f, 0.1f, 0.34f, -34f, -26f, 4);
				}
				return 2;
			}
			case 14:
			{
				// For example, t=2 and m=1 give 1.25+0.32+0.1=1.67. AwSpikes receives 0.9 of this
				// value, and the grid and side spikes multiply it into their lengths.
				float spikeScale = 1.25f + 0.16f * (float)t + 0.1f * (float)m;
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.34f);
				ReferenceCharacterArt.AwSpikes(Hd, "hair", spikeScale * 0.9f, 1.1f);
				// A grid of 3 rows by 5 columns gives 15 spikes. Each row moves y down 0.1 and z
				// back 0.02, adds 0.06 to the base length and tilts the pitch 16 further. Each
				// column moves x by 0.15 and yaw by -15. At t>=3, row 2 columns -2, 0 and 2 use
				// glow, since -2%2 is 0 in C#.
				for (int row = 0; row < 3; row++)
				{
					for (int col = -2; col <= 2; col++)
					{
						Hd.Spike((t >= 3 && row == 2 && col % 2 == 0) ? "glow" : "hair", (float)col * 0.15f, 0.46f - (float)row * 0.1f, -0.24f - (float)row * 0.02f, 0.11f, (0.34f + (float)row * 0.06f) * spikeScale, -96f - (float)row * 16f, (float)col * -15f, 4);
					}
				}
				Hd.Spike("hair", -0.36f, 0.34f, -0.1f, 0.1f, 0.3f * spikeScale, -150f, 50f, 4);
				Hd.Spike("hair", 0.36f, 0.34f, -0.1f, 0.1f, 0.3f * spikeScale, -150f, -50f, 4);
				if (t >= 1)
				{
					Hd.Ring("alt", 0.385f, -0.01f, 0.352f, 0.352f, 0.05f, 0.03f);
				}
				if (t >= 2)
				{
					Hd.P2("trim", 0.2f, 0.2f, -0.36f, 0.1f, 0.08f, 0.08f, 0f, 0f, 0f);
				}
				if (m > 0)
				{
					// Runs for side -1, 0 and 1, giving three spikes with the centre one unyawed.
					for (int side = -1; side <= 1; side++)
					{
						Hd.Spike("glow2", (float)side * 0.2f, 0.58f, -0.1f, 0.12f, 0.6f + 0.1f * (float)m, -40f, (float)side * -24f, 4);
					}
				}
				return 2;
			}
			default:
			{
				ReferenceCharacterArt.AwHairCap(Hd, "hair");
				ReferenceCharacterArt.AwSpikes(Hd, "hair", 1.05f, 1f);
				ReferenceCharacterArt.AwBangs(Hd, "hair", 0.3f);
				Hd.Ring("alt", 0.385f, -0.01f, 0.352f, 0.352f, 0.05f, 0.03f);
				// t<=0 gives 2 links, t=1 or 2 gives 3, t=3 gives 4, and any higher t gives 5.
				int hornLinks = ((t <= 0) ? 2 : ((t <= 2) ? 3 : ((t == 3) ? 4 : 5)));
				float hornWidth = ((t >= 3) ? 0.13f : 0.105f);
				// Is glow whenever m>0 or t>=3, and trim at t=2 when m is 0. Otherwise it is null.
				string hornGlow = ((m > 0) ? "glow" : ((t >= 3) ? "glow" : ((t >= 2) ? "trim" : null)));
				// The two chains are mirrored: x, the yaw argument and the last argument all flip
				// sign.
				Hd.Chain("main", 0.19f, 0.44f, 0.3f, hornWidth, hornWidth, 0.14f, hornLinks, 176f, 0f, 18f, 0.82f, 0f, hornGlow, -9f);
				Hd.Chain("main", -0.19f, 0.44f, 0.3f, hornWidth, hornWidth, 0.14f, hornLinks, 176f, 0f, -18f, 0.82f, 0f, hornGlow, 9f);
				if (t >= 1)
				{
					Hd.B("alt", 0f, 0.385f, 0.365f, 0.1f, 0.1f, 0.03f, 0f, 0f, 45f);
				}
				if (t >= 2)
				{
					Hd.P2("trim", 0.19f, 0.47f, 0.3f, 0.15f, 0.04f, 0.15f, 0f, 0f, 0f);
				}
				if (m > 0)
				{
					Hd.Spike("glow2", 0f, 0.45f, 0.4f, 0.08f, 0.3f + 0.06f * (float)m, 8f, 0f, 4);
					Hd.Chain("glow2", -0.2f, 0.4f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, -24f, 0.88f, 0f, null, 0f);
					Hd.Chain("glow2", 0.2f, 0.4f, -0.4f, 0.1f, 0.03f, 0.22f, 4, 120f, 12f, 24f, 0.88f, 0f, null, 0f);
				}
				return 2;
			}
			}
		}
	}
}
