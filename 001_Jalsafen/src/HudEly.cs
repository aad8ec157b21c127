/*
 * Draws the Ely-mode HUD with Unity IMGUI. It renders the Dawnlight and Ember chips above a
 * player, a dot ring around the touch Dash button, a beacon toward the shade position, and the
 * clock dial text; it also routes Ely banners and callouts. A separate class queues one-shot
 * tutorial tips. Clock time is in seconds, and every view branches on the same thresholds: 930,
 * 1020, 1065, 1590, 1680 and 1740, with the day wrapping at 1800. Drawing runs only in Repaint
 * events. Static fields such as guiT, the spark pool, banner timing and the tip queue carry state
 * between frames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public static class HudEly {
 /* Ely HUD chips, drawn in the IMGUI repaint pass */
 static readonly Color navy      = new Color(0.035f, 0.055f, 0.090f, 0.88f);
 static readonly Color frame     = new Color(0.180f, 0.200f, 0.320f, 0.90f);
 static readonly Color aqua      = new Color(0.498f, 0.910f, 0.878f);
 static readonly Color aquaCore  = new Color(0.784f, 0.984f, 1.000f);
 static readonly Color ember     = new Color(1.000f, 0.541f, 0.165f);
 static readonly Color emberCore = new Color(1.000f, 0.824f, 0.478f);
 static readonly Color sun       = new Color(1.000f, 0.882f, 0.550f);
 static readonly Color porcelain = new Color(0.949f, 0.918f, 0.847f);
 static readonly Color ivoryGold = new Color(1.000f, 0.957f, 0.839f);
 static readonly Color dim       = new Color(0.220f, 0.240f, 0.330f);
 static readonly Color clockGrey = new Color(0.659f, 0.690f, 0.784f);

 /// <summary>
 /// Advances only inside Draw, so the shade marker's pulse pauses whenever no player chip is being
 /// drawn.
 /// </summary>
 static float guiT;

 static float GuiDt {
   // Returns zero outside Repaint so the layout and input passes of the same frame cannot advance
   // timers a second time.
   get { return (Event.current != null && Event.current.type == EventType.Repaint) ? Time.unscaledDeltaTime : 0f; }
 }
 /// <summary>
 /// Tints the built-in white texture and restores GUI.color, so later IMGUI draws keep their own
 /// tint.
 /// </summary>
 static void Box(Rect r, Color c) { Color o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o; }
 static void Frame(Rect r, Color c) {
   // Draws four 1-pixel strips along the edges; the corner pixels are drawn twice, which only
   // matters for translucent colours.
   Box(new Rect(r.x, r.y, r.width, 1), c); Box(new Rect(r.x, r.yMax - 1, r.width, 1), c);
   Box(new Rect(r.x, r.y, 1, r.height), c); Box(new Rect(r.xMax - 1, r.y, 1, r.height), c);
 }
 // lazy "0".."999" cache so the number strings don't allocate every frame
 static readonly string[] numbers = new string[1000];
 /// <summary>
 /// Clamps to the cache range, so 1234 shows as "999" and -5 as "0".
 /// </summary>
 static string Num(int n) { n = Mathf.Clamp(n, 0, 999); return numbers[n] ?? (numbers[n] = n.ToString()); }

 static Texture2D disc, ring;
 static void Textures() {               // 16x16 circles: pie = filled disc, ring = outline
   // disc doubles as the built-once flag; both textures are created together.
   if (disc) return;
   Color32[] fill = new Color32[256], outline = new Color32[256];
   for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) {
     // Measures distance from the 16x16 centre (7.5, 7.5). For example, pixel (0,7) gives d = 7.5,
     // which lies outside the disc radius of 7.2 but inside the ring band of 6.2–7.6.
     float d = new Vector2(x - 7.5f, y - 7.5f).magnitude;
     fill[y * 16 + x] = new Color32(255, 255, 255, (byte)(d <= 7.2f ? 255 : 0));
     outline[y * 16 + x] = new Color32(255, 255, 255, (byte)(d <= 7.6f && d >= 6.2f ? 255 : 0));
   }
   // Point filtering keeps hard pixel edges, and HideAndDontSave keeps the textures out of the
   // hierarchy and out of scene unloads; Apply(false, true) then drops the CPU-side copy.
   disc = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "ElyHudDisc", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
   disc.SetPixels32(fill); disc.Apply(false, true);
   ring = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "ElyHudRing", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
   ring.SetPixels32(outline); ring.Apply(false, true);
 }
 static void Tex(Rect r, Texture2D t, Color c) { Color o = GUI.color; GUI.color = c; GUI.DrawTexture(r, t); GUI.color = o; }

 public static void Draw(Player p, float x, float y) {
   // Layout and input events are ignored; only the Repaint pass draws.
   if (p == null || p.ghost || !ElyRule.On || Event.current == null || Event.current.type != EventType.Repaint) return;
   Textures();
   float dt = GuiDt; guiT += dt;
   bool touch = TouchControls.Active;
   bool night = p.ElyNightHere; float tt = ElyClock.T;
   // The Ember chip appears while anything is banked, a shade is active, it is night here, or the
   // clock is between 1020 and 1740.
   bool risk = p.ElyBank > 0 || p.ElyShadeOn || night || (tt >= 1020f && tt < 1740f);
   float lw = touch ? 0f : 64f, rw = risk ? 92f : 0f, gap = (lw > 0 && rw > 0) ? 6f : 0f;
   // Chips are centred on x and sit 50 above y. With both chips shown the total width is 64+6+92 =
   // 162, so the left edge is x-81.
   float left = x - (lw + gap + rw) * 0.5f, top = y - 50f;
   if (lw > 0) DrawDawnlightChip(p, new Rect(left, top, lw, 20), night);
   if (rw > 0) DrawEmberChip(p, new Rect(left + lw + gap, top, rw, 20), dt);

   if (touch) DrawDashRing(p, night);

   if (p.ElyShadeOn) DrawShadeMarker(p.ElyShadePos);
 }
 static void DrawDawnlightChip(Player p, Rect r, bool night) {
   Box(r, navy); Frame(r, night ? new Color(aqua.r, aqua.g, aqua.b, 0.55f) : frame);
   // dl is read as a 0–100 value. The day icon fills a sun pie from the bottom, and the night icon
   // lights dots clockwise from the top.
   float f = Mathf.Clamp01(p.dl / 100f);
   Rect icon = new Rect(r.x + 4, r.y + 2, 16, 16);     // grey disc + sun pie, or aqua core + dot ring
   if (!night) {
     Tex(icon, disc, dim);
     // Texcoords (0,0,1,f) take the bottom fraction f of the disc and draw it into the bottom
     // fraction of the icon. For f = 0.5, the lower 8 pixels show the lower half of the circle.
     if (f > 0) { Color o2 = GUI.color; GUI.color = sun; GUI.DrawTextureWithTexCoords(new Rect(icon.x, icon.y + icon.height * (1 - f), icon.width, icon.height * f), disc, new Rect(0, 0, 1, f)); GUI.color = o2; }
   } else {
     Tex(new Rect(icon.x + 4, icon.y + 4, 8, 8), disc, f > 0 ? aquaCore : new Color(aquaCore.r, aquaCore.g, aquaCore.b, 0.45f));
     // The 0.001 stops float error from lighting an extra dot at exact multiples. dl 50 lights 8
     // dots, dl 1 lights 1, and dl 100 lights all 16.
     int lit = Mathf.CeilToInt(f * 16 - 0.001f);
     for (int i = 0; i < 16; i++) {
       // Starts at -π/2. Because GUI y grows downward, dot 0 sits at the top and the dots advance
       // clockwise.
       float ang = (i / 16f) * 6.2832f - 1.5708f;
       Box(new Rect(icon.center.x + Mathf.Cos(ang) * 7f - 1f, icon.center.y + Mathf.Sin(ang) * 7f - 1f, 2, 2), i < lit ? aqua : dim);
     }
   }
   PixelFont.Draw(r.x + 24, r.y + 4, Num(Mathf.RoundToInt(p.dl)), 1.6f, night ? aquaCore : sun, false, true, true);
 }
 // ~0.55-second pop per Ember gained (max 6 credited per draw frame);
 // drains are silent resnap
 struct Spark { public float t, x0; }
 static readonly Spark[] sparks = new Spark[8];
 /// <summary>
 /// Starts at -1 so the first draw adopts the current count instead of popping sparks for every
 /// Ember already gained.
 /// </summary>
 static int lastGains = -1;
 static void DrawEmberChip(Player p, Rect r, float dt) {
   Box(r, navy); Frame(r, new Color(ember.r, ember.g, ember.b, 0.45f));
   float ix = r.x + 6, iy = r.y + 3;                 // 8x12 teardrop
   Box(new Rect(ix + 3, iy, 2, 2), emberCore);
   Box(new Rect(ix + 2, iy + 2, 4, 3), ember);
   Box(new Rect(ix + 1, iy + 5, 6, 5), ember);
   Box(new Rect(ix + 3, iy + 6, 2, 3), emberCore);
   Box(new Rect(ix + 2, iy + 10, 4, 2), new Color(0.600f, 0.250f, 0.080f));
   // The banked count runs through Num, so the label caps at 999 while the bar below uses the raw
   // value.
   int bk = p.ElyBank;
   PixelFont.Draw(r.x + 18, r.y + 3, Num(bk), 1.5f, emberCore, false, true, true);
   if (p.ElyShadeOn) PixelFont.Draw(r.x + 50, r.y + 4, Num(p.ElyShade), 1.1f, new Color(0.620f, 0.500f, 0.420f), false, true, true);

   // Thresholds are read every draw with defaults 50, 180 and 360. The bar spans 0..t3, so with
   // the defaults the first two ticks sit at about 0.14 and 0.5 of its width.
   float t1 = LiveConfig.F("ely.ember.t1", 50f, 20f, 100f), t2 = LiveConfig.F("ely.ember.t2", 180f, 100f, 300f), t3 = LiveConfig.F("ely.ember.t3", 360f, 200f, 600f);
   Rect bar = new Rect(r.x + 18, r.yMax - 5, r.width - 24, 2);
   Box(bar, dim);
   Box(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(bk / t3), 2), ember);
   Tick(bar, t1 / t3, bk >= t1); Tick(bar, t2 / t3, bk >= t2); Tick(bar, 1f, bk >= t3);

   // spark-pop on Ember gains: credit deltas in the draw pass (max 6/frame)
   int gains = p.ElyEmberGains;
   if (lastGains < 0) lastGains = gains;
   if (gains > lastGains) {
     // Only free slots are claimed. If fewer than cred are free, the extra gains go unshown, yet
     // lastGains still jumps to gains. Starting ages 0.01, 0.07, 0.13 and so on stagger sparks
     // gained in the same frame.
     int cred = Mathf.Min(6, gains - lastGains);
     for (int i = 0, c = 0; i < sparks.Length && c < cred; i++) if (sparks[i].t <= 0f) { sparks[i].t = 0.01f + c * 0.06f; sparks[i].x0 = Random.Range(-14f, 14f); c++; }   // t>0 marks live
     lastGains = gains;
   } else if (gains < lastGains) lastGains = gains;   // silent resnap when gains drop
   for (int i = 0; i < sparks.Length; i++) {
     if (sparks[i].t <= 0f) continue;
     sparks[i].t += dt;
     // u runs 0→1 over 0.55 s. Each spark rises 24 px from r.y+30, its horizontal offset shrinks
     // toward r.x+26, and alpha fades from 1 to 0.3.
     float u = Mathf.Clamp01(sparks[i].t / 0.55f);
     if (u >= 1f) { sparks[i].t = 0f; continue; }
     float sx = r.x + 26f + sparks[i].x0 * (1f - u), sy = r.y + 30f - 24f * u;
     Box(new Rect(sx, sy, 2, 2), new Color(emberCore.r, emberCore.g, emberCore.b, 1f - u * 0.7f));
   }
 }
 static void Tick(Rect bar, float u, bool reached) {
   // The tick is 2 px wide and 6 px tall, centred on the bar's 2 px height, and turns ivory-gold
   // once the bank reaches that threshold.
   Box(new Rect(bar.x + bar.width * Mathf.Clamp01(u) - 1f, bar.y - 2f, 2, 6), reached ? ivoryGold : new Color(0.400f, 0.400f, 0.500f));
 }
 static void DrawDashRing(Player p, bool night) {      // 24 dots, lit per Dawnlight
   // Uses the same ceiling rule as the night chip, over 24 dots; dl 50 lights 12.
   int lit = Mathf.CeilToInt(Mathf.Clamp01(p.dl / 100f) * 24f - 0.001f);
   for (int bi = 0; bi < TouchControls.Buttons.Count; bi++) {
     TouchControls.Btn b = TouchControls.Buttons[bi];
     if (b.b != TouchControls.B.Dash) continue;
     // Every Dash button gets a ring 6 px outside its radius; other buttons are skipped.
     float rad = b.r + 6f;
     for (int i = 0; i < 24; i++) {
       float ang = (i / 24f) * 6.2832f - 1.5708f;
       Box(new Rect(b.c.x + Mathf.Cos(ang) * rad - 1.5f, b.c.y + Mathf.Sin(ang) * rad - 1.5f, 3, 3), i < lit ? (night ? aqua : sun) : new Color(dim.r, dim.g, dim.b, 0.6f));
     }
   }
 }
 static void DrawShadeMarker(Vector3 at) {             // Embers beacon: pulsing bar + shard, screen-clamped when off-camera
   Camera c = PixelCamera.I ? PixelCamera.I.cam : null;
   if (!c) return;
   // Projects a point 1.6 units above the shade position.
   Vector3 sp = c.WorldToScreenPoint(at + Vector3.up * 1.6f);
   // The inverse GUI matrix maps screen pixels into GUI space, so the clamping bounds follow any
   // GUI scaling.
   Matrix4x4 inv = GUI.matrix.inverse;                 // GUI-space bounds, computed per frame
   Vector3 lo = inv.MultiplyPoint3x4(Vector3.zero), hi = inv.MultiplyPoint3x4(new Vector3(Screen.width, Screen.height, 0));
   bool behind = sp.z <= 0;
   // Screen y grows upward, so it is flipped for GUI. For a point behind the camera (z <= 0), x is
   // reflected about the screen width to undo the projection's mirroring.
   Vector3 gp = inv.MultiplyPoint3x4(new Vector3(behind ? Screen.width - sp.x : sp.x, Screen.height - sp.y, 0));
   // Leaves a 28 px margin; anything behind the camera or inside that margin is pinned to the
   // edge.
   float m = 28f; bool off = behind || gp.x < lo.x + m || gp.x > hi.x - m || gp.y < lo.y + m || gp.y > hi.y - m;
   if (off) { gp.x = Mathf.Clamp(gp.x, lo.x + m, hi.x - m); gp.y = Mathf.Clamp(gp.y, lo.y + m, hi.y - m); }
   // Alpha pulses between 0.5 and 1.0 at 4 radians per second of guiT.
   float a = 0.75f + 0.25f * Mathf.Sin(guiT * 4f);
   Color bc = new Color(emberCore.r, emberCore.g, emberCore.b, a);
   Box(new Rect(gp.x - 1f, gp.y - 6f, 2, 12), bc);                           // the bar
   Box(new Rect(gp.x - 4f, gp.y - 3f, 8, 6), new Color(ember.r, ember.g, ember.b, a));   // the shard
   Box(new Rect(gp.x - 2f, gp.y - 1f, 4, 2), bc);
   // The label appears only when the marker is pinned to the screen edge.
   if (off) PixelFont.Draw(gp.x, gp.y + 9f, "EMBERS", 1.1f, bc, true, true, true);
 }

 // ---- banners / callouts for Ely events ----
 static float lastBannerAt = -99f;
 public static void Banner(string id) {
   if (ElyRule.Quiet) return;
   // Unknown ids fall to default and return without showing anything or stamping the time.
   switch (id) {
     case "vesper":    Hud.Banner("VESPER",    "Night falls on the Fields", Art.Hex("ffd27a")); break;
     case "nightfall": Hud.Banner("NIGHTFALL", SignLine(ElyClock.Sign),     Art.Hex("ffa040")); break;
     case "firstlight":Hud.Banner("FIRST LIGHT", "Night faces are Dawnstruck - finish them", Art.Hex("fff4d6")); break;
     case "absolution":  // within 5s of another banner it goes to the log instead
       if (Time.unscaledTime - lastBannerAt < 5f) { Hud.Log("Absolution: the night's Embers became a chest.", Art.Hex("fff4d6")); return; }
       Hud.Banner("ABSOLUTION", "The night's Embers became a chest", Art.Hex("fff4d6"));
       break;
     default: return;
   }
   lastBannerAt = Time.unscaledTime;
 }
 public static string SignLine(int sign) {
   // Signs 0–3 have their own lines; any other value, including negatives, gets the generic line.
   switch (sign) {
     case 0: return "Ember Moon - Embers burn brighter tonight";
     case 1: return "Gentle Night - the lanterns burn wider";
     case 2: return "Parade Night - the Night Parade walks twice";
     case 3: return "Restless Night - the Underfire stirs";
     default: return "The creatures show their other face";
   }
 }
 // one callout per broken/cut Turning or absolution tier
 public static void Callout(Vector3 at, string id) {
   if (ElyRule.Quiet) return;
   // Unknown ids are ignored silently.
   switch (id) {
     case "broken": Hud.Callout(at, "TURNING BROKEN!", porcelain, 1.4f); break;
     case "cut":    Hud.Callout(at, "CUT AT THE TURNING",  porcelain, 1.4f); break;
     case "absolution1": Hud.Callout(at, "ABSOLUTION I",  ivoryGold,  1.8f); break;
     case "absolution2": Hud.Callout(at, "ABSOLUTION II", ivoryGold,  1.8f); break;
     case "absolution3": Hud.Callout(at, "ABSOLUTION III",ivoryGold,  1.8f); break;
   }
 }

 /* clock dial: schedule text for the Ely day/night cycle */
 static readonly string[] nightAt = new string[60], morningAt = new string[60];
 static readonly string[] nightCount = new string[91], dawnCount = new string[91];
 /// <summary>
 /// Formats seconds as m:ss; for example, 85 gives "1:25".
 /// </summary>
 static string Clock2(int secs) { return (secs / 60) + ":" + (secs % 60).ToString("00"); }
 /// <summary>
 /// The double modulo wraps negatives into 0..59, so -5 gives ":55".
 /// </summary>
 static string NightAt(int m) { m = ((m % 60) + 60) % 60; return nightAt[m] ?? (nightAt[m] = "NIGHT AT :" + m.ToString("00")); }
 static string MorningAt(int m) { m = ((m % 60) + 60) % 60; return morningAt[m] ?? (morningAt[m] = "MORNING AT :" + m.ToString("00")); }
 /// <summary>
 /// Clamping to 0..90 matches the two 90-second countdown windows (930–1020 and 1590–1680).
 /// </summary>
 static string NightCount(int s) { s = Mathf.Clamp(s, 0, 90); return nightCount[s] ?? (nightCount[s] = "NIGHT " + Clock2(s)); }
 static string DawnCount(int s) { s = Mathf.Clamp(s, 0, 90); return dawnCount[s] ?? (dawnCount[s] = "FIRST LIGHT " + Clock2(s)); }
 public static string ScheduleText(float t) {
   // For example, t = 1000 gives ceil(20) = 20, which shows "NIGHT 0:20".
   if (t >= 930f && t < 1020f) return NightCount(Mathf.CeilToInt(1020f - t));
   if (t >= 1020f && t < 1065f) return "THE TURNING";
   if (t >= 1590f && t < 1680f) return DawnCount(Mathf.CeilToInt(1680f - t));
   if (t >= 1680f && t < 1740f) return "FIRST LIGHT";
   // otherwise name the minute of the next turn
   if (t >= 1065f && t < 1680f) return MorningAt(ElyClock.LocalDawnMinute);
   return NightAt(ElyClock.LocalTurnMinute);
 }
 public static string PhaseWord(ElyPhase ph) {
   // Any phase not listed here, including unexpected values, reads as DAY.
   return ph == ElyPhase.Vesper ? "VESPER" : ph == ElyPhase.Turning ? "THE TURNING" : ph == ElyPhase.Night ? "NIGHT" : ph == ElyPhase.FirstLight ? "FIRST LIGHT" : "DAY";
 }
 static Color SignColor(int sign) {
   switch (sign) {
     case 0: return new Color(0.820f, 0.250f, 0.350f);
     case 1: return aqua;
     case 2: return emberCore;
     case 3: return new Color(0.710f, 0.550f, 1.000f);
     default: return dim;
   }
 }
 // the disc sundial: by day a sun ring filling toward nightfall, by night a dark
 // disc in an ember ring; a sign dot follows when a sign is set. Returns the width used.
 static float DrawIcon(float x, float y, float h, float t) {
   Textures();
   float sz = Mathf.Max(7f, Mathf.Round(h));
   Rect ic = new Rect(x, y, sz, sz);
   if (!(t >= 1020f && t < 1680f)) {
     // The fill grows with t/1020 toward nightfall; t = 510 shows a half-filled sun. From 1680 on
     // the sun is full.
     float front = t < 1020f ? Mathf.Clamp01(t / 1020f) : 1f;
     Tex(ic, ring, sun);
     if (front > 0f) {
       Color o = GUI.color; GUI.color = new Color(sun.r, sun.g, sun.b, 0.85f);
       GUI.DrawTextureWithTexCoords(new Rect(ic.x, ic.y + ic.height * (1f - front), ic.width, ic.height * front), disc, new Rect(0, 0, 1, front));
       GUI.color = o;
     }
   } else {
     Tex(ic, disc, new Color(0.100f, 0.060f, 0.100f, 0.95f));
     Tex(ic, ring, ember);
   }
   int s = ElyClock.Sign;
   // A negative sign means none is set, and no dot is drawn.
   if (s >= 0) Box(new Rect(ic.xMax + 2, ic.y + sz * 0.5f - 2f, 3, 3), SignColor(s));
   return sz + 7f;
 }
 public static void DrawDial(Rect r) {
   if (Event.current == null || Event.current.type != EventType.Repaint) return;
   if (!ElyRule.On) {
     // With Ely off, this shows the plain day/night clock text scaled to the rect height.
     if (DayNight.I) PixelFont.Draw(r.x, r.y, DayNight.I.ClockText, Mathf.Clamp(r.height / 7f, 1f, 1.8f), clockGrey, false, true, true);
     return;
   }
   float t = ElyClock.T;
   float gx = DrawIcon(r.x, r.y, r.height, t);
   string s = ScheduleText(t);
   // The scale fits both the height (r.height/7) and the remaining width. The Max(1, …) guards
   // against division by zero on zero-width text, and the 0.8 floor below can let long text
   // overflow narrow rects.
   float f = Mathf.Min(r.height / 7f, (r.width - gx) / Mathf.Max(1f, PixelFont.Width(s, 1f)));
   // Highlights the dusk countdown through the Turning (930–1065) and the dawn countdown through
   // first light (1590–1740).
   bool warn = (((t >= 930f) && (t < 1065f)) || ((t >= 1590f) && (t < 1740f)));
   PixelFont.Draw(r.x + gx, r.y, s, Mathf.Max(0.8f, f), warn ? emberCore : clockGrey, false, true, true);
 }
 public static void DrawBadgeDial(Rect r) {             // compact dial: phase word, or the countdown while one runs
   if (Event.current == null || Event.current.type != EventType.Repaint || !ElyRule.On) return;
   float t = ElyClock.T;
   float gx = DrawIcon(r.x, r.y, r.height, t);
   // && binds tighter than ||, so this is true exactly inside either 90-second countdown.
   bool ramp = t >= 930f && t < 1020f || t >= 1590f && t < 1680f;     // the two countdowns
   string s = ramp ? ScheduleText(t) : PhaseWord(ElyClock.PhaseOf(t));
   float f = Mathf.Min(r.height / 7f, (r.width - gx) / Mathf.Max(1f, PixelFont.Width(s, 1f)));
   PixelFont.Draw(r.x + gx, r.y, s, Mathf.Max(0.8f, f), t >= 1020f && t < 1680f ? emberCore : porcelain, false, true, true);
 }

 // ---- first-explore card footer (rebuilt only when the seconds or phase change) ----
 static ElyPhase cardPhase;
 /// <summary>
 /// -1 forces a rebuild on the first call.
 /// </summary>
 static int cardSecs = -1;
 static string cardLine;
 public static string ZoneCardLine() {
   if (!ElyRule.On) return null;
   float t = ElyClock.T;
   ElyPhase ph = ElyClock.PhaseOf(t);
   int secs;
   // For Vesper and the Turning the counter is 0. Night counts to 1680. Day counts to 1020,
   // wrapping past 1800: t = 1750 gives 1800-1750+1020 = 1070, which prints "17:50".
   if (ph == ElyPhase.Vesper || ph == ElyPhase.Turning) secs = 0;
   else if (ph == ElyPhase.Night) secs = Mathf.CeilToInt(1680f - t);
   else secs = Mathf.CeilToInt(t < 1020f ? 1020f - t : 1800f - t + 1020f);
   // Returns the cached string while the whole second and the phase are unchanged, avoiding a new
   // string each call.
   if (secs == cardSecs && ph == cardPhase && cardLine != null) return cardLine;
   cardSecs = secs; cardPhase = ph;
   if (ph == ElyPhase.Vesper || ph == ElyPhase.Turning) cardLine = "The Turning · night is falling";
   else if (ph == ElyPhase.Night) cardLine = "Night in the Fields · first light in " + Clock2(secs);
   else cardLine = "Day in the Fields · night falls in " + Clock2(secs);
   return cardLine;
 }
}   // end HudEly

/* Ely tips: queued one-shot tutorial cards. */
public static class ElyTips {
 /// <summary>
 /// Holds at most 20 pending tips in FIFO order.
 /// </summary>
 static readonly Req[] queue = new Req[20];
 static int count = 0;
 /// <summary>
 /// Ids fired this session, or found already marked in PlayerPrefs; these are never queued again.
 /// </summary>
 static readonly HashSet<string> done = new HashSet<string>();
 struct Req { public string id, title, text, hex; }
 /// <summary>
 /// -99 lets the first tip fire without waiting out the 20 s gap.
 /// </summary>
 static float lastFired = -99f;

 // built-in tips, looked up by id in Want(id)
 static readonly string[] coreIds = new string[] { "ely_vesper","ely_turning","ely_broken","ely_dawnlight","ely_answer","ely_embers","ely_lantern","ely_dawn","ely_ford" };
 static readonly string[] coreTitles = new string[] { "VESPER","THE TURNING","TURNING BROKEN!","DAWNLIGHT","ANSWER THE NIGHT","EMBERS","VIGIL LANTERN","FIRST LIGHT","BURNING FORD" };
 static readonly string[] coreTexts = new string[] {
   "When the bells toll, night is 45 seconds away. It comes down the rivers from the Gate - watch the water.",
   "A monster can't move or fight back while it Turns, and takes 50% more damage. Kill it now: CUT AT THE TURNING.",
   "Hit it hard enough while it Turns and it keeps its day face until morning. No Embers - but your first each night drops an Unturned item.",
   "Your day kills became this circle of meadow. Night monsters inside it are Hushed: their night strength is gone. Fighting drains it.",
   "A perfect dodge or a riposte against a night monster gives back 5 Dawnlight.",
   "Night kills give Embers. When morning reaches you they become a chest. If you fall, half wait where you fell until dawn.",
   "Lanterns never go out. Inside, night monsters are Hushed and your Dawnlight refills. Day kills near one make it bigger tonight.",
   "Morning blooms out from the Lantern House. Night monsters it touches are Dawnstruck for 3 seconds: kills pay double Embers.",
   "At night the fords burn. Crossing drinks 4 Dawnlight a second; with none left, it burns you."
 };
 static readonly string[] coreHex = new string[] { "ffd27a","ffd27a","f2ead8","7fe8e0","7fe8e0","ffd27a","7fe8e0","fff4d6","ffd27a" };

 public static void Want(string id) {
   if (done.Contains(id)) return;
   // Ids without a built-in entry do nothing.
   for (int i = 0; i < coreIds.Length; i++) if (coreIds[i] == id) { Want(id, coreTitles[i], coreTexts[i], coreHex[i]); return; }
 }
 public static void Want(string id, string title, string text, string hex) {
   if (string.IsNullOrEmpty(id) || done.Contains(id) || ElyRule.Quiet) return;
   // A tip already waiting is not queued a second time.
   for (int i = 0; i < count; i++) if (queue[i].id == id) return;
   bool persisted = false;
   // Key "ps_tip_"+id with value 1 means the tip was seen; a failed read counts as unseen.
   try { persisted = PlayerPrefs.GetInt("ps_tip_" + id, 0) == 1; } catch {}
   if (persisted) { done.Add(id); return; }      // shown before: never re-fires
   // When the queue is full the request is dropped without being marked done, so a later call can
   // queue it.
   if (count >= queue.Length) return;
   queue[count++] = new Req{ id = id, title = title, text = text, hex = hex };
 }
 // arrival card: worded for the current phase `ph`
 public static void WantArrive(ElyPhase ph) {
   if (done.Contains("ely_arrive")) return;
   string text;
   if (ph == ElyPhase.Vesper || ph == ElyPhase.Turning) text = "Night is falling. A monster can't fight back while it Turns - hit it now.";
   else if (ph == ElyPhase.Night) text = "It is night: the creatures show their other face. Your Dawnlight is the circle of meadow at your feet. Morning comes at " + Pair(ElyClock.LocalDawnMinute) + ".";
   else text = "Everything here has two faces. By day you meet the gentle one, and every kill fills your Dawnlight. Night falls at " + Pair(ElyClock.LocalTurnMinute) + ".";
   Want("ely_arrive", "THE ELYSIAN FIELDS", text, "f2ead8");
 }
 /// <summary>
 /// Names both half-hour marks; m = 47 gives a = 17, b = 47, which reads ":17 and :47".
 /// </summary>
 static string Pair(int m) { int a = ((m % 30) + 30) % 30; int b = a + 30; return ":" + a.ToString("00") + " and :" + b.ToString("00"); }

 // the busy stretches of the clock, when tips hold back
 static bool ShowRunning(float t) {
   // Covers 975 to 1065 (late dusk countdown and the Turning) and 1680 to 1740 (first light).
   return (t >= 975f && t < 1065f) || (t >= 1680f && t < 1740f);
 }
 /// <summary>
 /// Fires at most one tip per call, no sooner than 20 s after the previous one. During busy
 /// stretches only ely_turning may fire, and only between 1020 and 1065; other tips stay queued in
 /// order.
 /// </summary>
 public static void Tick() {
   if (count == 0 || ElyRule.Quiet) return;
   float now = Time.unscaledTime;
   if (now - lastFired < 20f) return;           // at least 20s between tutorial cards
   float tt = ElyClock.T;
   bool show = ShowRunning(tt);
   for (int i = 0; i < count; i++) {
     bool gate = (queue[i].id == "ely_turning") && tt >= 1020f && tt < 1065f;   // the Turning tip may show during the Turning
     if (!show || gate) {
       Req rq = queue[i];
       // Shifts later entries down so FIFO order is kept, then clears the vacated last slot.
       for (int j = i; j < count - 1; j++) queue[j] = queue[j + 1];
       queue[--count] = default(Req);
       done.Add(rq.id); lastFired = now;
       Hud.Tip(rq.id, rq.title, rq.text, rq.hex);
       return;
     }
   }
 }
 // a new run starts with an empty queue
 public static void Reset() {
   for (int i = 0; i < count; i++) queue[i] = default(Req);
   count = 0; lastFired = -99f;
 }
}
}
