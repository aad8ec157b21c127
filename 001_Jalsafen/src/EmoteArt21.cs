/*
 * Draws seven small looping animations in code and turns each frame into a 32×32 point-filtered
 * texture. Frame fills a per-id cache on first use by calling Bake at 16 evenly spaced times. Bake
 * runs Build, which clears and refills the shared splats, sparks and sparkColor state, and then
 * Raster reads that state into pixels. Build's shape helpers append soft elliptical splats with a
 * depth, and Spin turns splats already added in 3D. Raster blends the splats into colour, a height
 * field, shading and an outline. Because this state is static, a shape must be rastered before the
 * next Build or Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen{
	public static class EmoteArt21{
		public const int S = 32;
		public const int Frames = 16;
		/// <summary>
		/// At 12 frames per second the 16 frames loop every 16/12 ≈ 1.33 seconds.
		/// </summary>
		public const float Fps = 12f;
		/// <summary>
		/// Ids 0 to 6 are accepted; id 4 has no case in Build and takes its default branch.
		/// </summary>
		public const int Count = 7;

		/// <summary>
		/// Holds one array of Frames textures per id, built on the first request for that id and
		/// then reused.
		/// </summary>
		static readonly Texture2D[][] cache = new Texture2D[Count][];
		static readonly List<Splat> splats = new List<Splat>(512);
		/// <summary>
		/// Each entry holds a pixel x and y, with z used as a flag: above 0.5 it adds a four-pixel
		/// cross in sparkColor around the white centre.
		/// </summary>
		static readonly List<Vector3> sparks = new List<Vector3>(16);
		internal static Color sparkColor;
		internal static int SplatCount{get{return splats.Count;}}

		/// <summary>
		/// Returns null for ids outside 0..Count-1. The index is time×Fps wrapped into [0, Frames):
		/// time 2.0 gives 24, which wraps to frame 8, and negative times wrap forward too.
		/// </summary>
		public static Texture2D Frame(int id, float time){
			if(id < 0 || id >= cache.Length) return null;
			if(cache[id] == null){
				var a = new Texture2D[Frames];
				// Baking at t = i/16 runs each animation's phase from 0 up to just short of a full
				// cycle, so frame 15 leads back into frame 0.
				for(int i = 0; i < Frames; i++) a[i] = Bake(id, i / (float)Frames);
				cache[id] = a;
			}
			return cache[id][(int)Mathf.Repeat(time * Fps, Frames)];
		}

		/// <summary>
		/// Lets other code start a fresh shape for Raster without going through Build.
		/// </summary>
		internal static void Clear(){ splats.Clear(); sparks.Clear(); sparkColor = Color.white; }
		/// <summary>
		/// Any big of 1 or more gives the cross, since Raster tests z &gt; 0.5.
		/// </summary>
		internal static void Spark(float x, float y, int big){ sparks.Add(new Vector3(x, y, big)); }

		/// <summary>
		/// w scales the Gaussian before Raster raises it to the fourth power, so w below 1 fades
		/// fast and w above 1 takes over pixels from its neighbours. z lifts the height and also
		/// weights the colour blend. Kind 1 adds colour but no height and skips shading, and kind 2
		/// gets a flatter dome.
		/// </summary>
		internal static void Oval(float x, float y, float rx, float ry, Color c, float w = 1f, float z = 0f, int kind = 0){
			splats.Add(new Splat(){x = x, y = y, z = z, rx = rx, ry = ry, c = c, w = w, kind = kind});
		}
		internal static void Dot(float x, float y, float r, Color c, float w = 1f, float z = 0f, int kind = 0){
			Oval(x, y, r, r, c, w, z, kind);
		}
		// 一段线。粗细和深度都逐个焦点过渡。
		internal static void Seg(float x0, float y0, float x1, float y1, float r0, float r1, Color c,
			float w = 1f, float z0 = 0f, float z1 = 0f, int kind = 0){
			// The dot count keeps neighbouring dots at most 1.1 pixels apart. A length of 5 gives
			// ceil(4.55)+1 = 6 dots at u = 0, 0.2, …, 1, and a zero-length segment still gets 2
			// dots.
			float len = Mathf.Sqrt((x1-x0)*(x1-x0) + (y1-y0)*(y1-y0));
			int n = Mathf.Max(2, Mathf.CeilToInt(len / 1.1f) + 1);
			for(int i = 0; i < n; i++){
				float u = i / (float)(n - 1);
				Dot(Mathf.Lerp(x0,x1,u), Mathf.Lerp(y0,y1,u), Mathf.Lerp(r0,r1,u), c, w,
					Mathf.Lerp(z0,z1,u), kind);
			}
		}
		/// <summary>
		/// Fills a disc with a square grid of dots of radius 2.1 spaced 1.9 apart. Centres stay
		/// within R - 1.7 so the dot edges land near R, and each z is the hemisphere height times
		/// 0.8. For R 10.6 that gives steps 6, a 13×13 grid and a cutoff of 8.9² = 79.21.
		/// </summary>
		internal static void Ball(float cx, float cy, float R, Color c){
			int steps = (int)(R / 1.9f) + 1;
			float r2 = (R - 1.7f) * (R - 1.7f);
			for(int dy = -steps; dy <= steps; dy++)
			for(int dx = -steps; dx <= steps; dx++){
				float x = dx * 1.9f, y = dy * 1.9f;
				float r = x*x + y*y;
				if(r > r2) continue;
				// With kind 2, Raster uses only 0.3 of each dot's radius for its bump, so the
				// height follows the sphere rather than the single dots.
				Dot(cx + x, cy + y, 2.1f, c, 1f, Mathf.Sqrt(Mathf.Max(0f, R*R - r)) * 0.8f, 2);
			}
		}
		// 球面上 (x,y) 这个方向的深度，再抬一点。
		internal static float On(float R, float x, float y, float lift = 0.5f){
			// Uses Ball's 0.8 scale, so a feature sits lift above the ball's surface; off the disc
			// only lift remains. For example On(10.6, 8, -4.4, 0.5) = sqrt(112.36 - 64 -
			// 19.36)·0.8 + 0.5 ≈ 4.81.
			return Mathf.Sqrt(Mathf.Max(0f, R*R - x*x - y*y)) * 0.8f + lift;
		}
		/// <summary>
		/// Turns each splat from index start onward about (cx, cy, 0). Yaw first mixes x with z,
		/// then pitch mixes y with the new z. Only centres move; rx and ry stay as they are, and
		/// sparks are never turned.
		/// </summary>
		internal static void Spin(float yaw, float pitch, float cx, float cy, int start = 0){
			float cy2 = Mathf.Cos(yaw), sy = Mathf.Sin(yaw);
			float cp = Mathf.Cos(pitch), sp = Mathf.Sin(pitch);
			for(int i = start; i < splats.Count; i++){
				Splat s = splats[i];
				float dx = s.x - cx, dy = s.y - cy, dz = s.z;
				float rx = dx*cy2 + dz*sy;
				float rz = -dx*sy + dz*cy2;
				float ry = dy*cp - rz*sp;
				float rd = dy*sp + rz*cp;
				s.x = cx + rx; s.y = cy + ry; s.z = rd;
				// Splat is a struct, so the indexer returns a copy that has to be written back.
				splats[i] = s;
			}
		}

		static Vector2 Turn(float x, float y, float angle, float px, float py){
			float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
			return new Vector2(px + x*c - y*s, py + x*s + y*c);
		}
		static void Build(int id, float t){
			// Gives a Gaussian pulse of width 0.09 at each whole number of eb, seen only from the
			// rising side. At fraction 0 it is 1, at 0.09 it is e⁻¹ ≈ 0.37, and just below the
			// next integer it is near 0.
			float Thump(float eb){ float u = Mathf.Repeat(eb, 1f) / 0.09f; return Mathf.Exp(-u*u); }
			splats.Clear(); sparks.Clear(); sparkColor = Color.white;
			// t lies in [0, 1), so motions that use whole multiples of ph close their loop.
			float ph = t * Mathf.PI * 2f;
			switch(id){

				case 0: {
					Color body = Art.Hex("ffd98a"), bell = Art.Hex("8a4dff");
					float rock = Mathf.Sin(ph) * 0.42f;
					// Every part here is placed through Turn about the pivot (16, 27), so rock
					// swings the whole figure by up to 0.42 rad.
					Vector2 h = Turn(0f, -10.5f, rock, 16f, 27f);
					Oval(h.x, h.y, 4.6f, 4.4f, body, 1f, 1.6f);
					for(int a = 0; a < 4; a++){
						float sway = Mathf.Sin(ph - 0.7f) * 0.16f;
						Vector2 p = Turn(new[]{-4.2f, -1.45f, 1.45f, 4.2f}[a], -13.2f, rock, 16f, 27f);
						Vector2 f = Turn(new[]{-4.2f, -1.45f, 1.45f, 4.2f}[a] * 1.12f,
							new[]{-19.5f, -21.6f, -21.1f, -18.6f}[a], rock + sway, 16f, 27f);
						Seg(p.x, p.y, f.x, f.y, 1.3f, 1.12f, body, 1f, 1.2f, 0.2f);
					}
					Vector2 le = Turn(3.8f, -8.6f, rock, 16f, 27f);
					Vector2 kr = Turn(8.6f, -12.6f, rock, 16f, 27f);
					Seg(le.x, le.y, kr.x, kr.y, 1.4f, 1.15f, body, 1f, 1.4f, 0.4f);
					Vector2 o0 = Turn(-3f, -3.4f, rock*0.5f, 16f, 27f);
					Vector2 o1 = Turn( 3f, -3.4f, rock*0.5f, 16f, 27f);
					Seg(o0.x, o0.y, o1.x, o1.y, 2.1f, 2.1f, bell, 1f, 1f, 1f);
					Spin(Mathf.Cos(ph) * 0.5f, 0f, 16f, 16f);
					sparkColor = Art.Hex("bff6ff");
					// Across the 16 frames this holds at frames 3 to 5 and 11 to 13, and sd puts
					// the sparks on the side rock has swung toward.
					if(Mathf.Abs(Mathf.Sin(ph)) > 0.8f){
						float sd = Mathf.Sign(Mathf.Sin(ph));
						sparks.Add(new Vector3(16f + sd*12.5f, 9f, 1f));
						sparks.Add(new Vector3(16f + sd*14f,  15f, 0f));
					}
					break;
				}

				case 1: {
					Color feather = Art.Hex("8affc0"), flutter = Art.Hex("5fe0ff");
					for(int w = 0; w < 2; w++){
						// Uses a half-wave sine offset by π per group, so the two groups flutter
						// in turn and each rests for half the loop.
						float flutterAmount = Mathf.Max(0f, Mathf.Sin(ph + w*Mathf.PI));
						float px = w == 0 ? 8.6f : 22.4f;
						float py = 18.5f - flutterAmount*4.2f;
						Color c = w == 0 ? feather : flutter;
						// Recording the count lets the Spin below turn only this group, about its
						// own point, with the sign mirrored for the second group.
						int start = splats.Count;
						for(int k = 0; k < 13; k++){
							float a = Mathf.Deg2Rad * (42f + k*23f);
							Dot(px + Mathf.Cos(a)*5.2f, py - Mathf.Sin(a)*5.8f, 1.35f, c, 1f, 0.6f);
						}
						Seg(px + 1f, py + 0.8f, px + 5.2f, py + 0.8f, 1.3f, 1.3f, c, 1f, 0.6f, 0.6f);
						Seg(px + 5.2f, py + 0.8f, px + 5.2f, py + 3.4f, 1.3f, 1.3f, c, 1f, 0.6f, 0.6f);
						Spin((flutterAmount - 0.3f) * 0.7f * (w == 0 ? 1f : -1f), -flutterAmount*0.25f, px, py, start);
					}
					Color[] dusty = {Art.Hex("ffd34a"), Art.Hex("ff7ab8"), Art.Hex("c5a0ff"), Color.white};
					// Seven dots are staggered by about 1/7 of the loop; each falls from y 1.5 to
					// 9.5 while w drops to 0.55. z -2 keeps their colour weight low.
					for(int i = 0; i < 7; i++){
						float u = Mathf.Repeat(t + i*0.143f, 1f);
						Dot(3.5f + i*4.3f + Mathf.Sin(ph + i)*1.2f, 1.5f + u*8f, 0.8f,
							dusty[i % 4], 1f - u*0.45f, -2f, 1);
					}
					break;
				}

				case 2: {
					Color a = Art.Hex("ff5a5a");
					float cx = Mathf.Sin(ph*3f) * 1.3f;
					float scale = 1f + Mathf.Sin(ph*2f) * 0.09f;
					Seg(16f + cx, 5.5f, 16f + cx*0.4f, 18.2f, 3f*scale, 1.8f*scale, a, 1f, 1.5f, 0.8f);
					Dot(16f + cx*0.2f, 24.8f, 2.5f*scale, a, 1f, 1.4f);
					Spin(Mathf.Sin(ph) * 0.45f, 0f, 16f, 16f);
					float u = Mathf.Repeat(t*2f, 1f);
					for(int i = 0; i < 12; i++){
						// With Fps at 12, twelve dots spaced 2π/12 close a full ring. u runs twice
						// per loop, growing the ring from radius 9.5 to 15 as it fades.
						float ang = i*Mathf.PI*2f/Fps;
						float rr = 9.5f + u*5.5f;
						Dot(16f + Mathf.Cos(ang)*rr, 16f + Mathf.Sin(ang)*rr*0.95f,  0.85f, a, 1f - u*0.5f, -2f, 1);
					}
					sparkColor = Art.Hex("ffe0d0");
					// z 0 draws a single white pixel with no cross.
					sparks.Add(new Vector3(15f + cx, 7f, 0));
					break;
				}

				case 3: {
					Color fur = Art.Hex("ff4d7a"), pale = Art.Hex("ff9ac0");
					// The two pulses beat at t 0 and 0.22, so every offset and radius swells by up
					// to about 16% twice per loop.
					float amp = 1f + (Thump(t) + Thump(t-0.22f)*0.7f)*0.16f;
					for(int e = -1; e <= 1; e += 2){
						Dot(16f + e*3.9f*amp, 16.2f - 3.6f*amp, 4.5f*amp, fur, 1f, 2.4f);
						Seg(16f + e*6.2f*amp, 16.2f - 0.6f*amp, 16f, 16.2f + 8.8f*amp, 2.7f*amp, 1f*amp, fur, 1f, 0.6f, -0.4f);
					}
					Dot(16f, 16.2f + 0.6f*amp, 5f*amp, fur, 1f, 3f);
					Dot(16f, 16.2f + 4.6f*amp, 2.7f*amp, fur, 1f, 1.8f);
					Spin(Mathf.Sin(ph) * 0.55f, Mathf.Sin(ph*2f) * 0.12f, 16f, 16.2f);
					for(int i = 0; i < 3; i++){
						float u = Mathf.Repeat(t + i*0.33f, 1f);
						float sd = i % 2 == 0 ? -1f : 1f;
						float sx = 16f + sd*(11.5f + Mathf.Sin(ph + i)*1.2f), sy = 24f - u*19f, rr = 0.95f*(1f - u*0.5f);
						Dot(sx - rr*0.8f, sy, rr, pale, 1f - u*0.6f, -2f, 1);
						Dot(sx + rr*0.8f, sy, rr, pale, 1f - u*0.6f, -2f, 1);
						Dot(sx, sy + rr, rr*0.9f, pale, 1f - u*0.6f, -2f, 1);
					}
					sparkColor = Art.Hex("ffd0e0");
					// Thump(t) stays above 0.5 only while the fraction is below about 0.075, which
					// is true at frames 0 and 1.
					if(Thump(t) > 0.5f){ sparks.Add(new Vector3(6f, 6f, 1f)); sparks.Add(new Vector3(26.5f, 8f, 0)); }
					break;
				}

				case 5: {
					Color ice = Art.Hex("7fb2ff"), ink = Art.Hex("1c2550"), sparkle = Art.Hex("e6f8ff");
					float edd = Mathf.Repeat(t - 0.5f, 1f) / 0.08f;
					// Peaks at frame 8, where the centre drops 1.1 pixels; by frame 9 the drop is
					// about 0.6.
					float blink = Mathf.Exp(-edd*edd) * 1.1f;
					float cx = 16f, cy = 15.4f + Mathf.Sin(ph)*0.5f + blink;
					Ball(cx, cy, 10.6f, ice);
					for(int e = -1; e <= 1; e += 2){
						// Each feature's z comes from On, so it sits just above the ball's surface
						// and is carried along when the final Spin turns everything.
						Seg(cx + e*8f,   cy - 4.4f, cx + e*3f,   cy - 7.2f, 0.85f, 0.85f, ink,     2.8f,  On(10.6f, e*8f,   -4.4f, 0.5f), On(10.6f, e*3f,   -7.2f, 0.5f), 1);
						// Weights near 3 multiply mass about 81-fold, so these features win the
						// colour and outline where they overlap the ball.
						Oval(cx + e*4.6f, cy - 1.6f, 1.75f, 2.2f, ink,     3f, On(10.6f, e*4.6f, -1.6f, 0.5f));
						Dot (cx + e*4.6f - 0.7f, cy - 2.6f, 0.75f, sparkle, 3.8f, On(10.6f, e*4.6f, -2.6f, 0.9f), 1);
						Oval(cx + e*4.6f, cy + 0.5f, 1.5f, 0.7f, sparkle, 2.1f, On(10.6f, e*4.6f, 0.5f, 0.7f), 1);
					}
					float flick = Mathf.Sin(ph*4f) * 0.3f;
					for(int i = 0; i < 7; i++){
						float ang = Mathf.Deg2Rad * (212f + i*19.3f);
						float bx = Mathf.Cos(ang)*3.4f, by = 8f + Mathf.Sin(ang)*2.5f + (i%2 == 1 ? flick : -flick);
						Dot(cx + bx, cy + by, 0.78f, ink, 2.8f, On(10.6f, bx, by, 0.5f), 1);
					}
					sparkColor = Art.Hex("bfe8ff");
					for(int sd = 0; sd < 2; sd++){
						// The two sides run half a loop apart. Below u 0.55 a drop slides down
						// beside the ball; after that it falls along p², and a spark marks y 30
						// near the end.
						float sx = sd == 0 ? -1f : 1f, u = Mathf.Repeat(t + sd*0.5f, 1f);
						if(u < 0.55f){
							float p = u/0.55f, x = sx*(4.8f + p*1.5f), yy = 1.6f + p*7.6f;
							Seg(cx+x-sx*0.2f, cy+yy-2.2f, cx+x, cy+yy, 0.5f, 1.3f, sparkle, 2.3f,
								On(10.6f, x, yy-2.2f, 0.8f), On(10.6f, x, yy, 1.2f));
						}else{
							float p = (u - 0.55f)/0.45f;
							float ex = cx + sx*6.3f, ey = cy + 9.2f + p*p*6.4f;
							Seg(ex, ey-1.7f, ex, ey, 0.45f, 1.15f*(1f - p*0.3f), sparkle, 2f, 1f, 1f);
							if(p > 0.8f) sparks.Add(new Vector3(ex, 30f, 0));
						}
					}
					Spin(Mathf.Sin(ph) * 0.32f, 0.16f + Mathf.Sin(ph*2f) * 0.06f, cx, cy);
					break;
				}

				case 6: {
					Color boxA = Art.Hex("ff5238"), boxB = Art.Hex("ff8a3c"), dark = Art.Hex("3a0c12");
					Color paper = Art.Hex("fff0a8"), hot = Art.Hex("f4f0ff");
					// pop rises above 0.9 only at frames 2 and 10, which are the frames that get
					// the spark below.
					float pop = 0.5f + 0.5f*Mathf.Sin(ph*2f);
					Ball(15.4f, 17.6f, 10.2f, Color.Lerp(boxA, boxB, pop*0.45f));
					const float boxZ = 6.4f;
					float yaw = Mathf.Sin(ph * 3f) * 0.3f;
					for(int e = -1; e <= 1; e += 2){
						Seg(15.4f+e*8.2f, 17.6f-boxZ, 15.4f+e*1.6f, 21.6f-boxZ, 1.2f, 1.45f, dark, 2f, On(10.2f, e*8.2f, -boxZ, 1f), On(10.2f, e*1.6f, 4f -boxZ, 1.4f));
						Oval(15.4f+e*4.6f, 17.2f, 1.7f, 1.05f, paper, 2.1f, On(10.2f, e*4.6f, -0.4f, 0.5f), 1);
						Dot (15.4f+e*4.2f, 17.2f, 0.7f, dark,  2.6f, On(10.2f, e*4.2f, -0.4f, 0.7f), 1);
						Seg(15.4f+e*5f, 23.2f, 15.4f+e*6.2f, 24.8f, 1f, 0.7f, dark, 2f, On(10.2f, e*5f, 5.6f, 0.5f), On(10.2f, e*6.2f, 7.2f, 0.5f), 1);
					}
					Seg(10.4f, 23.2f, 20.4f, 23.2f, 1.5f, 1.5f, dark, 2f, On(10.2f, -5, 5.6f, 0.5f), On(10.2f, 5, 5.6f, 0.5f), 1);
					for(int e = -2; e <= 2; e++)
						Oval(15.4f+e*2.1f, 23.2f, 0.72f, 0.95f, paper, 2.5f, On(10.2f, e*2.1f, 5.6f, 0.7f), 1);
					
					// Called before the rising dots and the ring are added, so those stay unturned
					// while the ball and its features turn.
					Spin(yaw, -0.1f, 15.4f, 17.6f);
					for(int i = 0; i < 4; i++){
						float u = Mathf.Repeat(t*1.5f + i*0.25f, 1f), sd = i % 2 == 0 ? -1f : 1f, rr = 1.25f*(1f - u*0.5f);
						Dot(15.4f + sd*(6f + u*3f), 6.6f - u*6f, rr, hot, 1f - u*0.6f, -2f, 1);
					}
					float ringX = 27f, ringY = 6.4f;
					float cpop = 1f + pop*0.3f;
					for(int i = 0; i < 4; i++){
						float a = Mathf.PI*0.25f + i*Mathf.PI*0.5f;
						float cx = Mathf.Cos(a), sy = Mathf.Sin(a);
						Seg(ringX + cx*1.3f*cpop, ringY + sy*1.3f*cpop, ringX + cx*3.3f*cpop, ringY + sy*3.3f*cpop, 0.9f, 0.65f, Art.Hex("ff2a3a"), 1.4f, -2, -2, 1);
					}
					sparkColor = Art.Hex("ffd0a0");
					if(pop > 0.9f) sparks.Add(new Vector3(4f, 26f, 0));
					break;
				}

				default:{
					Color ice = Art.Hex("6ff3ff"), deep = Art.Hex("3aa8ff");
					// SmoothStep carries the offset from -3.5 to 4 over the first 55% of the loop
					// and back over the rest.
					float along = t < 0.55f ? Mathf.SmoothStep(-3.5f, 4, t/0.55f) :
						Mathf.Lerp(4f, -3.5f, Mathf.SmoothStep(0, 1, (t-0.55f)/0.45f));
					float cx = 14.5f + along;
					Seg(cx-8.5f, 16f, cx+4.5f, 16f, 2f, 2.2f, ice, 1f, 1f, 1.4f);
					Seg(cx+3.2f, 9.4f, cx+10.6f, 16f, 1.8f, 1.8f, ice, 1, 0.4f, 1.6f);
					Seg(cx+3.2f, 22.6f, cx+10.6f, 16f, 1.8f, 1.8f, ice, 1, 0.4f, 1.6f);
					Dot(cx+6.2f, 16f, 2.7f, ice, 1f, 1.8f);
					Spin(0, Mathf.Sin(ph) * 0.5f, 16f, 16f);
					for(int i = 0; i < 3; i++){
						float u = Mathf.Repeat(t*2f + i*0.33f, 1f);
						Dot(cx - 11f - u*5f, 16f + (i-1)*4.2f, 1f*(1f - u*0.6f), deep, 1f - u*0.5f, -2, 1);
					}
					// Holds at frames 7 to 9; sparkColor is still white from the reset, so the
					// cross is white.
					if(t > 0.4f && t < 0.62f) sparks.Add(new Vector3(cx+13.5f, 16f, 1));
					break;
				}
			}
		}

		static Texture2D Bake(int id, float t){ Build(id, t); return Raster(S, "emote21 "+id, false); }
		const float BoundaryOn = 0.607f;

		/// <summary>
		/// The parameter S hides the class constant, so other sizes can be rastered. fine raises
		/// mass to the eighth power and adds more shading bands and crease lines.
		/// </summary>
		internal static Texture2D Raster(int S, string name, bool fine){
			int n = S * S;
			float[] mass = new float[n];
			float[] colSum = new float[n];
			Vector3[] col = new Vector3[n];
			float[] restLit = new float[n];
			float[] topLit = new float[n];
			foreach(Splat s in splats){
				if(s.rx <= 0.05f || s.ry <= 0.05f || s.w <= 0f) continue;
				// rad is a dome added on top of z in the height field.
				float rad = (s.rx + s.ry) * 0.5f * (s.kind == 2 ? 0.3f : 1.1f);
				// Three radii reach the Gaussian down to exp(-4.5) ≈ 0.011 before the power, and
				// the box is clamped to the texture.
				int minX = Mathf.Max(0, (int)(s.x - s.rx * 3f)), maxX = Mathf.Min(S-1, (int)(s.x + s.rx * 3f) + 1);
				int minY = Mathf.Max(0, (int)(s.y - s.ry * 3f)), maxY = Mathf.Min(S-1, (int)(s.y + s.ry * 3f) + 1);
				for(int y = minY; y <= maxY; y++)
				for(int x = minX; x <= maxX; x++){
					float dx = (x+0.5f - s.x)/s.rx, dy = (y+0.5f - s.y)/s.ry;
					float g = Mathf.Exp(-0.5f*(dx*dx + dy*dy));
					float m = s.w * g;
					m *= m; m *= m;
					if(fine) m *= m;
					if(m < (fine ? 0.00002f : 0.0005f)) continue;
					int at = y*S + x;
					mass[at] += m;
					// exp(0.9z) lets higher splats dominate the colour: z 3 weighs about 14.9 and
					// z -2 about 0.17.
					float bright = m * Mathf.Exp(s.z * 0.9f);
					colSum[at] += bright;
					col[at] += new Vector3(s.c.r, s.c.g, s.c.b) * bright;
					// restLit sums exp(1.1·(z + rad·g)), so the log(sum)/1.1 below is a soft
					// maximum of the splat heights. The min(1, 4m) factor damps faint edges.
					if(s.kind == 1) topLit[at] += bright;
					else restLit[at] += Mathf.Exp(1.1f * (s.z + rad*g)) * Mathf.Min(1f, m * (fine ? 8f : 4f));
				}
			}
			float[] density = new float[n], hgt = new float[n];
			for(int i = 0; i < n; i++){
				// The roots undo the power taken above, so density equals g for w 1. BoundaryOn is
				// then reached where dx² + dy² ≈ 1, and the splat fills its rx-by-ry ellipse.
				density[i] = fine ? Mathf.Sqrt(Mathf.Sqrt(Mathf.Sqrt(mass[i]))) : Mathf.Sqrt(Mathf.Sqrt(mass[i]));
				hgt[i] = restLit[i] > 1e-12f ? Mathf.Log(restLit[i]) / 1.1f : -9f;
			}
			Func<int,int,bool> In = (x, y) => x >= 0 && y >= 0 && x < S && y < S && density[y*S + x] >= BoundaryOn;
			// A neighbour outside the shape counts as 1.6 below the pixel, so edges slope away and
			// get normals that face outward.
			Func<int,int,int,int,float> H = (x, y, ox, oy) => !In(x, y) ? hgt[oy*S + ox] - 1.6f : hgt[y*S + x];
			Vector3 light = new Vector3(-0.52f, -0.62f, 0.59f).normalized;
			Vector3 half = (light + Vector3.forward).normalized;
			Color32[] px = new Color32[n];
			Color proud = Art.Hex("120c22"), deep = new Color(0.16f, 0.08f, 0.34f), epaulet = new Color(1f, 0.97f, 0.84f);
			for(int y = 0; y < S; y++)
			for(int x = 0; x < S; x++){
				int at = y*S + x;
				float a = density[at];
				float m = colSum[at];
				// Colour is the bright-weighted mean of splat colours; empty pixels stay clear.
				Color obj = m > 1e-12f ? new Color(col[at].x/m, col[at].y/m, col[at].z/m, 1f) : Color.clear;
				if(a >= BoundaryOn){
					float hx = (H(x+1, y, x, y) - H(x-1, y, x, y))*0.5f,
						hy = (H(x, y+1, x, y) - H(x, y-1, x, y))*0.5f;
					Vector3 nm = new Vector3(-hx, -hy, 1.15f).normalized;
					float front = Vector3.Dot(nm, light), sh = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(nm, half)), 60f);
					// topLit/m is the share of colour weight from kind 1 splats; above 0.5 the
					// pixel keeps its flat colour.
					if(fine && topLit[at]/m <= 0.5f){
						if(front < 0.16f) obj = Color.Lerp(Color.Lerp(obj, deep, 0.58f), proud, 0.16f);
						else if(front < 0.36f) obj = Color.Lerp(obj, deep, 0.34f);
						else if(front < 0.6f) obj = Color.Lerp(obj, deep, 0.1f);
						else if(front >= 0.82f){
							obj = Color.Lerp(obj, epaulet, 0.36f);
							if(sh > 0.6f) obj = Color.Lerp(obj, Color.white, 0.82f);
						}
						float hh = hgt[at];
						// A 4-neighbour more than 1.25 higher darkens this pixel as a crease where
						// shapes overlap.
						if((In(x + 1, y) && hgt[at + 1] - hh > 1.25f) || (In(x - 1, y) && hgt[at - 1] - hh > 1.25f) ||
							(In(x, y + 1) && hgt[at + S] - hh > 1.25f) || (In(x, y - 1) && hgt[at - S] - hh > 1.25f))
							obj = Color.Lerp(Color.Lerp(obj, deep, 0.5f), proud, 0.3f);
					}else if(topLit[at]/m <= 0.5f){
						if(front < 0.22f) obj = Color.Lerp(Color.Lerp(obj, deep, 0.5f), proud, 0.12f);
						else if(front < 0.46f) obj = Color.Lerp(obj, deep, 0.26f);
						else if(front >= 0.78f){
							obj = Color.Lerp(obj, epaulet, 0.34f);
							if(sh > 0.6f) obj = Color.Lerp(obj, Color.white, 0.8f);
						}
					}
					obj.a = 1f;
				}else if(In(x+1, y) || In(x-1, y) || In(x, y+1) || In(x, y-1)){
					obj = Color.Lerp(proud, obj, 0.16f);
					obj.a = 1f;
				}else if(fine){
					obj = a >= 0.4f ? new Color(obj.r, obj.g, obj.b, 0.34f) : Color.clear;
				}else if(a >= 0.36f) obj = new Color(obj.r, obj.g, obj.b, 0.5f);
				else if(a >= 0.2f) obj = new Color(obj.r, obj.g, obj.b, 0.22f);
				else obj = Color.clear;
				// Texture rows start at the bottom, so splat row y goes to S-1-y and y 0 is the
				// top of the image.
				px[(S-1-y)*S + x] = obj;
			}
			// Sparks are drawn after shading and overwrite pixels; off-texture ones are dropped.
			foreach(Vector3 s in sparks){
				int sx = Mathf.RoundToInt(s.x), sy = Mathf.RoundToInt(s.y);
				void w(int ax, int ay, Color colr){
					if(ax < 0 || ay < 0 || ax >= S || ay >= S) return;
					px[(S-1-ay)*S + ax] = colr;
				}
				w(sx, sy, Color.white);
				if(s.z > 0.5f){ w(sx-1, sy, sparkColor); w(sx+1, sy, sparkColor); w(sx, sy-1, sparkColor); w(sx, sy+1, sparkColor); }
			}
			// No mipmaps, and linear false selects sRGB.
			Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false, false);
			tex.name = name; tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
			tex.hideFlags = HideFlags.DontSave;
			tex.SetPixels32(px); tex.Apply(false, false);
			return tex;
		}

		struct Splat{ public float x, y, z, rx, ry; public Color c; public float w; public int kind; }
	}
}
