using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
/// <summary>
/// All on-screen UI drawn with IMGUI, the pixel font and flat colour rects.
/// </summary>
public partial class Hud : MonoBehaviour {
  void Glyph7(string[] g, float x, float y, float px, Color c) {
    for (int r = 0; r < 7; r++) for (int cc = 0; cc < 7; cc++)
        if (g[r][cc] == '#') Rect(new Rect(x + cc * px, y + r * px, px, px), c);
  }

  // Inline star rating glyphs.
  void DrawStars(float x, float y, int n, float px, Color on, float alpha = 1f) {
    for (int i = 0; i < 5; i++) {
      Color c = i < n ? on : new Color(0.25f, 0.22f, 0.32f, 1f);
      c.a *= alpha;
      for (int r = 0; r < 5; r++) for (int cc = 0; cc < 5; cc++)
          if (starG[r][cc] == '#') Rect(new Rect(x + i * (px * 6f) + cc * px, y + r * px, px, px), c);
    }
  }

  void DrawTopLeft(Player p) { DrawRegionBadge(p); }

  // A region change is shown through the notice board.
  public static void RegionBanner(MapId m) { MapMeta mi = Regions.Meta(m); QueueNotice10("region:"+m, mi.title.ToUpperInvariant(), mi.levels, mi.color, 30, 3.4f, "region", (int)m,(int)m,0, null, 0.5f); }

  void DrawQuests() {
    if (UxDhudOn) { UxDhudQuests(); return; }
    List<Game.Quest> qs = Game.Quests;
    Player pl = Player.I;
    string starNext = null;
    int stars = 0;
    if (pl && !WorldGen.InDungeon(pl.Pos) && ShowDetail12(HudPart12.Missions)) {
      MapId star7Map = World.Map;
      stars = Renown.Stars(pl, star7Map);
      // This finds the first unfinished star in order. Only the first two stars show a kill
      // counter, capped at 50 and 200 so it never reads past the goal.
      for (int s = 0; s < 5 && starNext == null; s++)
        if (!Renown.StarDone(pl, star7Map, s))
          starNext = Renown.StarGoal[s] + (s < 2 ? "  (" + Mathf.Min(pl.renownKills[(int)star7Map], s == 0 ? 50 : 200) + "/" + (s == 0 ? 50 : 200) + ")" : "");
    }
    // There is nothing to draw when no quests are active and no star goal remains, which also
    // covers dungeons.
    if (qs.Count == 0 && starNext == null) return;
    float x = VW - 340, y = 340;
    // Stream Totem shares this top-right corner — open a gap under it
    // rather than drawing over it. Its rect is in device pixels, so it is
    // converted back to design units through ui.
    if (streamTotemVisible && streamTotemRectPixels.width > 0 && (x - 8) * ui < streamTotemRectPixels.xMax &&
        (x + 322) * ui > streamTotemRectPixels.xMin)
      y = Mathf.Max(y, (streamTotemRectPixels.yMax + 8f) / ui + 8);
    // The height adds 40 for the star line, plus a header of 18 + 16 and 50 per quest. For
    // example, two quests with no stars give 34 + 100 = 134.
    Rect q = new Rect(x - 8, y - 8, 330, (starNext != null ? 40 : 0) + (qs.Count > 0 ? 18 + 16 + qs.Count * 50 : 0));
    streamTotemQuestsRectPixels = RegionHudPixels(q);
    Panel(q, 0.86f);
    if (starNext != null) {
      Color col = Regions.Meta(World.Map).color;
      DrawStars(x + 4, y + 2, stars, 1.6f, col, 1f);
      Text(new Rect(x + 4, y + 14, 316, 18), "Next: " + starNext, 12, Art.Hex("d8d0c0"));
      y += 40;
      if (qs.Count == 0) return;
    }
    PixelFont.Draw(x + 6, y + 4, "BOUNTY CONTRACTS", 2f, Art.Hex("ffe08a"));
    y += 26;
    // Drop seen-progress entries once the table has grown large.
    if (questSeen.Count > 24) { questSeen.Clear(); questFlash.Clear(); }
    foreach (Game.Quest qq in qs) {
      // A progress value that changes for a quest already in the table flashes its row. A quest
      // seen for the first time is only recorded, so the rows do not all flash when the list first
      // fills or right after the table is cleared.
      if (!questSeen.TryGetValue(qq, out int prev) || prev != qq.progress) {
        if (questSeen.ContainsKey(qq)) questFlash[qq] = 1f;
        questSeen[qq] = qq.progress;
      }
      questFlash.TryGetValue(qq, out float flash);
      if (flash > 0) {
        Rect(new Rect(x - 4, y - 2, 322, 46), new Color(1f, 0.88f, 0.54f, flash * 0.18f));
        // The flash lasts about 0.83 s, since it falls at 1.2 per second, and peaks at 18% alpha.
        questFlash[qq] = Mathf.Max(0, flash - GuiDt * 1.2f);
      }
      Color c = qq.done ? Art.Hex("8affa0") : Color.white;
      if (qq.done) { Rect(new Rect(x + 4, y + 9, 3, 3), c); Rect(new Rect(x + 7, y + 12, 3, 3), c); Rect(new Rect(x + 10, y + 9, 3, 3), c); Rect(new Rect(x + 13, y + 6, 3, 3), c); }
      Text(new Rect(x + (qq.done ? 22 : 4), y, 290, 20), qq.title, 14, c);
      // A zero goal counts as a full bar, which also avoids dividing by zero.
      float f = qq.goal > 0 ? Mathf.Clamp01((float)qq.progress / qq.goal) : 1;
      Rect fb = new Rect(x + 4, y + 22, 200, 6);
      Rect(fb, new Color(0, 0, 0, 0.6f));
      Rect(new Rect(fb.x, fb.y, fb.width * f, fb.height), qq.done ? Art.Hex("6ae08a") : Art.Hex("ffc84a"));
      Text(new Rect(fb.xMax + 6, y + 16, 100, 18), qq.done ? "done" : qq.progress + " / " + qq.goal, 12, Art.Hex("c0b8a0"));
      Text(new Rect(x + 4, y + 30, 310, 16), qq.done ? "Reward on its way" : qq.rewardText, 11, Art.Hex("d8b860"));
      y += 50;
    }
  }

  // Looking at the map is an ordinary thing — it should not dismiss this
  // hint, but it also shouldn't wallpaper the whole screen when you come
  // back to the game. So it re-fires only after real separation: a
  // different zone, or this one after a meaningful gap.
  void DrawZoneCard(Player p) {
    if (p.dead || WorldGen.InDungeon(p.Pos)) return;
    Zone z = World.InSafeZone(p.Pos) ? null : World.ZoneAt(p.Pos);
    // zoneSeen is updated on every frame that gets past the early returns, so the card fires only
    // on a change of zone, including leaving it for a safe zone (null).
    if (z == zoneSeen) return;  // already shown for this zone
    // A zone with no level span has nothing to say.
    if (z != null && z.minLvl != z.maxLvl &&
        (z != zoneLastShown || Time.unscaledTime - zoneLastShownAt > 30f)) {
      zoneLastShown = z;
      zoneLastShownAt = Time.unscaledTime;
      int diff = z.maxLvl - p.level;                  // top of its recommended span vs yours
      // diff compares the zone's top level with yours. For example, a player at level 10 in a zone
      // topping out at 14 gets diff = 4, which is DANGEROUS, while 15 would be DEADLY.
      int c = diff <= -3 ? 0 : diff <= 1 ? 1 : diff <= 4 ? 2 : 3; // 0=easy 1=fair 2=hard 3=deadly
      string[] word = { "EASY FOR YOU", "FAIR", "DANGEROUS", "DEADLY" };
      Color tint = c == 2 ? Art.Hex("ff9a5a") : c == 1 ? Art.Hex("ffe08a") : c == 0 ? Art.Hex("8affc0") : Art.Hex("ff4a4a");
      string levelLine = "LV " + z.minLvl + "-" + z.maxLvl + "  ·  " + word[c];
      // In Elysium the card also names the threats around you.
      if (World.Map == MapId.Elysium) {
        string e = HudEly.ZoneCardLine();
        if (e != null) levelLine = levelLine + "  ·  " + e;
      }
      QueueNotice10("zone:" + World.Map + ":" + z.name, z.name.ToUpperInvariant(), levelLine, tint, 20, 3.2f, "zone", (int)World.Map, (int)World.Map, 12, null, 0.5f);
    }
    zoneSeen = z;
  }

  /// <summary>World event tracker — a live, ticking banner so a player who
  /// looked away from chat still knows the event is open and how long is
  /// left. Moves below the boss bar while a boss is engaged.</summary>
  void DrawEventTracker() {
    if (!WorldEvents.Running || WorldEvents.Name == null) return;
    if (UxOvOn) { UxOvEvent(); return; }
    bool bossUp = Boss.I && Boss.I.Engaged;
    Color tint = WorldEvents.Tint; tint.a = 1f;
    // The notice moves down to stay clear of a guest's sign-in nudge.
    bool nudge = Online.Guest && !Online.SignedIn;
    // The vertical offsets stack: 104 instead of 14 clears the boss bar, and a further 60 clears
    // the guest nudge.
    Rect r = new Rect(VW / 2f - 180, (bossUp ? 104 : 14) + (nudge ? 60 : 0), 360, 46);
    ReserveNotice10(r);
    // Deep violet panel, a tinted inner frame, an event-coloured beacon.
    // Unlike a toast it does not fade — it stays for as long as the event runs.
    Rect(r, new Color(0.03f, 0.025f, 0.05f, 0.82f));
    Frame(r, new Color(tint.r, tint.g, tint.b, 0.7f), 1);
    // This gives a square-wave blink at 1.5 Hz, with the value alternating between 0 and 1 every
    // third of a second.
    float blink = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 1.5f, 1f) * 2f);
    Rect(new Rect(r.x + 10, r.y + 10, 6, 6), blink > 0 ? tint : tint * 0.5f);
    // name first on its own line, the live countdown right-aligned beside it
    PixelFont.Draw(r.x + 24, r.y + 8, WorldEvents.Name.ToUpperInvariant(), 1.8f, tint);
    // Rounding up makes the display read 1s until the event really ends, not 0s.
    string tm = Mathf.CeilToInt(WorldEvents.Remaining) + "s";
    PixelFont.Draw(r.xMax - 10 - PixelFont.Width(tm, 1.6f), r.y + 9, tm, 1.6f, Art.Hex("e8dcc8"));
    if (ShowDetail12(HudPart12.Events))
      Text(new Rect(r.x + 10, r.y + 22, r.width - 20, 16), WorldEvents.Hint, 11, Art.Hex("c8c0b0"));
    // time-remaining bar along the bottom edge
    float f = Mathf.Clamp01(WorldEvents.Remaining / Mathf.Max(1f, WorldEvents.Duration));
    Rect(new Rect(r.x + 1, r.yMax - 4, (r.width - 2) * f, 3), tint);
  }

  // The exact moment a colossus steps out — watch for the rising edge of Engaged.
  void DrawBossIntro(Boss b) {
    bool engaged = b && b.Engaged;
    // This catches the rising edge only. A boss that stays engaged never replays the intro, and it
    // replays after a disengage followed by a fresh engage.
    if (engaged && !bossWasEngaged) bossIntroT = 0;
    bossWasEngaged = engaged;
    if (!engaged || bossIntroT > EmoteLife) return;
    // Time advances at half the GUI rate, and it advances before the visibility checks, so the
    // intro still expires on schedule while event UI is hidden.
    bossIntroT += GuiDt * 0.5f;
    if (!Show12(HudPart12.Events)) return;
    if (UxOvOn) { UxOvBossIntro(b, bossIntroT); return; }
    // Cinematic letterbox sweep — just timed bars and text over EmoteLife.
    float t = bossIntroT;
    // Fade-in reaches full alpha at t = 0.35 s and the fade-out starts 0.5 s before EmoteLife, so
    // the intro is fully opaque only between those two points; with EmoteLife under about 0.85 s
    // the two ramps overlap and it never reaches full alpha.
    float inA = Mathf.Clamp01(t / 0.35f), outA = Mathf.Clamp01((EmoteLife - t) / 0.5f);
    float a = Mathf.Min(inA, outA);
    // Ease-out cubic on the bar height, so the bars shoot in fast and then settle. At a = 0.5 the
    // height is 70 × (1 − 0.125) = 61.25, not 35.
    float barH = 70f * (1f - Mathf.Pow(1f - a, 3f));
    Rect(new Rect(0, 0, VW, barH), new Color(0, 0, 0, 0.92f));
    Rect(new Rect(0, VH - barH, VW, barH), new Color(0, 0, 0, 0.92f));
    Color tint = Regions.Meta(World.Map).color;
    string header = b.displayName.ToUpperInvariant();
    // Slam: oversized at t=0, settling to the real size over ~0.25s.
    float scale = 5f + (1f - Mathf.Clamp01(t / 0.25f)) * 2f;
    Color hc = Color.Lerp(Color.white, tint, 0.35f); hc.a = a;
    PixelFont.Draw(VW / 2f, VH * 0.36f, header, scale, hc, true);
    // Underline grows from center, draws in after the slam lands.
    float lw = Mathf.Min(PixelFont.Width(header, 5f) + 40f, VW - 80f) * Mathf.Clamp01((t - 0.15f) / 0.4f);
    Rect(new Rect(VW / 2f - lw / 2, VH * 0.36f + 46, lw, 2), new Color(tint.r, tint.g, tint.b, a));
    PixelFont.Draw(VW / 2f, VH * 0.36f + 58f, "COLOSSUS OF " + Regions.Meta(World.Map).title.ToUpperInvariant(),
        2f, new Color(0.85f, 0.8f, 0.9f, a * Mathf.Clamp01((t - 0.3f) / 0.3f)), true);
  }
  void DrawBoss() {
    Boss b = Boss.I;
    DrawBossIntro(b);  // cinematic first-reveal, independent of the HP bar
    // Resetting the ghost to −1 makes it snap to full on the next engagement rather than trail
    // down from the last fight's value.
    if (!b || !b.Engaged) { bossGhost = -1; return; }
    float w = 720f, x = VW / 2f - w / 2f, y = 46f;
    Rect r = new Rect(x, y, w, 26);
    Color bc = Regions.Meta(World.Map).color; // boss frame matches the region
    float frac = Mathf.Clamp01(b.HpFrac);
    // Damage-trail ghost: when HP first appears (or resets high), the ghost
    // snaps straight to the current HP; afterwards it lags behind — holding
    // for half a second after a hit, then sliding down slowly.
    if (bossGhost < 0 || frac > bossGhost) bossGhost = frac;
    // The 0.0005 tolerance keeps float jitter in HpFrac from re-arming the half-second hold on
    // every frame.
    if (frac < bossLastF - 0.0005f) bossGhostHold = 0.5f;
    bossLastF = frac;
    // OnGUI runs several times a frame, once per input event. Decaying only on Repaint keeps these
    // timers ticking once per frame instead of once per event.
    if (Event.current.type == EventType.Repaint) {
      if (bossGhostHold > 0) bossGhostHold -= Time.unscaledDeltaTime;
      else bossGhost = Mathf.MoveTowards(bossGhost, frac, Time.unscaledDeltaTime * 0.35f);
      bossPhaseFlash = Mathf.Max(0, bossPhaseFlash - Time.unscaledDeltaTime * 1.5f);
    }
    // Phase transition: flash the frame whenever the colossus changes phase.
    if (b.phase != bossPhaseSeen) {
      // bossPhaseSeen starts at or below zero, so the first phase seen only records a value. That
      // way a fresh boss does not flash on its first frame.
      if (bossPhaseSeen > 0) bossPhaseFlash = 1f;
      bossPhaseSeen = b.phase;
    }
    // The ghost, hold and phase-flash state above is kept up to date even while event UI is
    // hidden, so the bar is in sync the moment it becomes visible again.
    if (!Show12(HudPart12.Events)) return;
    if (UxOvOn) { UxOvBoss(b, frac); return; }
    Rect panel = new Rect(r.x - 10, r.y - 8, r.width + 20, r.height + 16);
    ReserveNotice10(panel);
    // A bounty-poster frame instead of a slab: deep violet with the region's
    // colour inside.
    Rect(panel, new Color(0.03f, 0.02f, 0.05f, 0.92f));
    Frame(panel, new Color(bc.r, bc.g, bc.b, 0.85f), 2);
    foreach (Vector2 cn in new[] { new Vector2(panel.x, panel.y), new Vector2(panel.xMax, panel.y), new Vector2(panel.x, panel.yMax), new Vector2(panel.xMax, panel.yMax) }) {
      Rect(new Rect(cn.x - 5f, cn.y - 5f, 10, 10), Color.black);  // black backing
      Rect(new Rect(cn.x - 3f, cn.y - 3f, 6, 6), bc);          // region-coloured pin
    }
    Rect(r, Art.Hex("1e1030"));
    Rect(new Rect(r.x, r.y, r.width * bossGhost, r.height), Art.Hex("e8d8a0"));
    // Phase 1 is pure violet, phase 2 is 45% of the way toward red, and phase 3 and above are
    // fully red.
    Color bar = Color.Lerp(Art.Hex("9a4aff"), Art.Hex("ff4a6a"), b.phase >= 3 ? 1f : (b.phase == 2 ? 0.45f : 0));
    Rect(new Rect(r.x, r.y, r.width * frac, r.height), bar);
    Rect(new Rect(r.x, r.y, r.width * frac, 4), Color.Lerp(bar, Color.white, 0.35f));
    if (bossPhaseFlash > 0) Rect(r, new Color(1, 1, 1, bossPhaseFlash * 0.6f));
    // Numeric readout — the precise truth for players who want it.
    Text(r, Mathf.CeilToInt(b.hp) + " / " + Mathf.CeilToInt(b.maxHp), 14, Color.white, TextAnchor.MiddleCenter);
    // Phase marks at the 66%/33% thresholds.
    foreach (float pm in new[] { 0.66f, 0.33f }) {
      float tx = r.x + r.width * pm;
      // A mark lights once HP is at or below its threshold. For example, frac = 0.5 lights II but
      // not III.
      bool reached = frac <= pm;
      Rect(new Rect(tx - 1, r.y, 2, r.height), Color.black);
      Color mc = reached ? bc : new Color(0.35f, 0.3f, 0.4f, 1f);
      Rect(new Rect(tx - 6, r.yMax + 1, 12, 4), Color.black);
      Rect(new Rect(tx - 4, r.yMax - 1, 8, 8), Color.black);
      Rect(new Rect(tx - 4, r.yMax + 2, 8, 2), mc);
      Rect(new Rect(tx - 2, r.yMax, 4, 6), mc);
      // Comparing against the same float literal is exact here, because pm comes straight from
      // that array.
      PixelFont.Draw(tx, r.yMax + 10, pm == 0.66f ? "II" : "III", 1.4f, mc, true);
    }
    float popScale = 1f + bossPhaseFlash * 0.3f; // brief pop on phase change
    PixelFont.Draw(r.center.x, r.y - 34, b.displayName.ToUpperInvariant(), 3f * popScale, Color.Lerp(Art.Hex("e0c0ff"), bc, 0.35f), true);
    PixelFont.Draw(r.xMax, r.y - 22, "PHASE " + b.phase, 1.6f, b.phase >= 3 ? Art.Hex("ff7a8a") : Art.Hex("c8b8e0"));
  }

  void DrawLog() {
    if (UxDhudOn) { UxDhudLog(); return; }
    // Stacked bottom-left.
    float x = 20, baseY = VH - 230;
    float now = Time.unscaledTime;
    for (int i = 0; i < log.Count; i++) {
      LogLine l = log[i];
      float age = now - l.t;
      // Lines stay fully opaque for 12 s, then fade out over 3 s. By 15 s they are skipped, but
      // they still take up their slot in the stack.
      float a = (age > 12) ? Mathf.Clamp01(1 - (age - 12) / 3) : 1;
      if (a <= 0) continue;
      Color c = l.color; c.a = a;
      Text(new Rect(x, baseY + i * 20, 760, 20), l.text, 14, c);
    }
  }

  void DrawBanner() {
    // Real-time clock for the active banner.
    bannerT = Time.unscaledTime - urgentBorn10;
    // Hidden when event UI is off (the fade timer still ticks).
    if (!Show12(HudPart12.Events)) return;
    // The one-line notice ticker owns announcements on desk only; mobile
    // keeps its modal card even with the flag on.
    if (UxOvOn && !TouchControls.Active) { UxOvBannerDesk(); return; }
    if (Notices16On && DrawEventBanner16()) return;
    if (TouchControls.Active) { DrawBannerToast(); return; }
    if (bannerT > 4 || bannerTitle == null) return;
    // Timeline: a 0.25 s fade-in, full alpha until 3 s, then a linear fade to zero at 4 s, which
    // is also where the early return above cuts it off.
    float a = bannerT < 0.25f ? bannerT / 0.25f : (bannerT > 3f ? 1 - (bannerT - 3f) : 1);
    // The zoom goes from 1.3 down to 1.0 over the first 0.15 s, since 1.3 − 0.15 × 2 = 1.0, so
    // there is no jump when it switches to 1f.
    float zoom = bannerT < 0.15f ? 1.3f - bannerT * 2f : 1f; // start bigger, settle to 1x
    Color c = bannerColor; c.a = a;
    float w = Mathf.Max(PixelFont.Width(bannerTitle, 7f) + 160, 760);
    // Soft halo behind the title.
    for (int pass = 0; pass < 5; pass++) {
      float grow = 1f - pass * 0.18f;
      Rect(new Rect(VW / 2f - w * grow / 2f, 184, w * grow, 112), new Color(0.02f, 0.02f, 0.05f, 0.075f * a));
    }
    if (bannerRegion != null) DrawSigil(bannerRegion.Value, VW / 2f, 140, 7f * zoom, a);
    float sc = Mathf.Round(7f * zoom);
    string bt = Loc.T(bannerTitle);
    // Forty characters a second, with at least one shown straight away. A 20-character title is
    // fully typed by 0.5 s.
    int vis = Mathf.Min(bt.Length, Mathf.FloorToInt(bannerT * 40f) + 1); // typewriter reveal
    // The text is padded back to full length so the centred draw keeps a fixed width and the title
    // does not drift sideways while it types.
    string typed = Loc.Raw(bt.Substring(0, vis).PadRight(bt.Length));
    PixelFont.Draw(VW / 2f, 196, typed, sc, c, true);
    // Name-plate bar that grows beneath the title as it appears.
    float wBar = PixelFont.Width(bannerTitle, sc) * Mathf.Clamp01(bannerT * 3f);
    Rect(new Rect(VW / 2f - wBar / 2f, 196 + 8 * sc, wBar, Mathf.Max(2, sc * 0.5f)), c);
    Text(new Rect(0, 258, VW, 30), bannerSub, 22, new Color(1, 1, 1, a), TextAnchor.MiddleCenter);
  }

  void DrawHelp(Player p) {
    if (TouchControls.Active) { DrawTouchHelp(p); return; }
    Rect r = new Rect(18, 110, 430, 560);
    Panel(r, 0.88f);
    // Help sheets follow the player's rebinds — a wrong key here is a lost player.
    System.Func<GameInput.K, string> L = Keybinds.Label;
    bool tao = p.cls == PlayerClass.Taoist;
    var rows = new List<string> {
      "CONTROLS", "",
      L(GameInput.K.W) + L(GameInput.K.A) + L(GameInput.K.S) + L(GameInput.K.D) + "  ·  move        Mouse  ·  aim",
      L(GameInput.K.Space) + "  ·  mobility (cancels anything, i-frames)",
      tao ? L(GameInput.K.F) + "  ·  INVOKE the spell your 3 orbs form" : L(GameInput.K.F) + "  ·  counter stance (block & punish)",
      L(GameInput.K.Shift) + " + ability  ·  EX version (costs energy)",
      L(GameInput.K.G) + "  ·  healing flask (kills refill it)",
      L(GameInput.K.I) + "  ·  inventory    " + L(GameInput.K.M) + "  ·  map    " + L(GameInput.K.Alt) + "  ·  show loot",
      L(GameInput.K.T) + "  ·  talents    " + L(GameInput.K.J) + "  ·  feats    " + L(GameInput.K.Lb) + "  ·  leaderboards    Enter  ·  chat",
      GameInput.Dev ? "Mouse wheel  ·  zoom    F2/F7  ·  pixel filter    F3  ·  +3h" : "Mouse wheel  ·  zoom    Esc > Settings  ·  rebind keys",
      "",
      p.kit.Title.ToUpper(),
    };
    for (int i = 0; i < p.abilities.Length; i++) rows.Add(Keybinds.SlotLabel(i) + "  ·  " + p.abilities[i].name);
    if (tao) rows.Add(L(GameInput.K.Spell2) + "  ·  Spell II (your previous invoked spell)");
    rows.Add(""); rows.Add("TIPS");
    rows.Add("· Red/blue zones on the ground = attack incoming.");
    rows.Add("· Elements react: Wet+Frost = FROZEN, Wet+Fire = STEAM,");
    rows.Add("  Burning+Frost = THERMAL SHOCK, Frozen+heavy = SHATTER.");
    rows.Add("· Golden light pillars mark RARE monsters (Mythic loot!).");
    rows.Add("· The Waystone travels between regions.");
    rows.Add("· F4 (debug) summons a rare monster for testing.");
    float yy = r.y + 14;
    foreach (string s in rows) {
      // Headings are detected by matching their text, so a plain row that happens to equal one of
      // these strings would also be styled as a heading.
      bool head = s == "CONTROLS" || s == "TIPS" || s == p.kit.Title.ToUpper();
      Text(new Rect(r.x + 16, yy, r.width - 30, 20), s, head ? 16 : 13, head ? Art.Hex("ffe08a") : Art.Hex("e8e0d0"));
      yy += head ? 22 : 19;
    }
  }

  /// <summary>The phone's skill guide — its own page, not a cramped desktop sheet.</summary>
  void DrawTouchHelp(Player p) {
    float w = Mathf.Min(960, VW - 32); Rect page = new Rect((VW - w) * 0.5f, 20, w, VH - 40);
    Block(new Rect(0, 0, VW, VH));
    Panel(page, 0.97f);
    float x = page.x + 22, contentW = page.width - 44;
    bool narrow = contentW < 580;
    Text(new Rect(x, page.y + 22, contentW - 98, 38), "SKILLS", 32, Art.Hex("ffe08a"));
    // Returning straight away skips drawing the rest of the page on the frame it closes.
    if (Button(new Rect(page.xMax - 104, page.y + 12, 82, 64), "X", 23)) { helpOpen = false; return; }
    if (!narrow)
      Text(new Rect(x, page.y + 68, contentW, 33), "Move with the stick. Drag a skill to aim. Tap EX to power your next skill.", 22, Art.Hex("d0c4e1"));
    int[] order = p.cls == PlayerClass.Taoist ? TaoDockOrder : StdDockOrder;
    // The selection is clamped back to 0 when the other class's dock is shorter.
    if (touchHelpSkill >= order.Length) touchHelpSkill = 0;
    // Four columns. Each row is 132 tall, so the detail box starts at gridY + 268, just below two
    // rows.
    float gap = 8, cw = (contentW - 3 * gap) / 4, gridY = page.y + (narrow ? 84 : 110);
    for (int i = 0; i < order.Length; i++) {
      Ability a = DockAbility(p, order[i]); if (a == null) continue;
      Rect cell = new Rect(x + i % 4 * (cw + gap), gridY + i / 4 * 132, cw, 124);
      if (Button(cell, "", 18)) { touchHelpSkill = i; touchHelpEx = false; }
      if (touchHelpSkill == i) Frame(cell, a.color, 3);
      float icon = Mathf.Min(68, cell.width - 8);
      GUI.DrawTexture(new Rect(cell.center.x - icon * 0.5f, cell.y + 42 - icon * 0.5f, icon, icon), Icon(a));
      // wordWrap lives on a shared style and is always set back to false after each wrapped draw,
      // so other text is not affected.
      style.wordWrap = true;
      Text(new Rect(cell.x + 6, cell.y + 78, cell.width - 12, 42), a.name, 21, Color.white, TextAnchor.MiddleCenter);
      style.wordWrap = false;
    }
    // Landscape phones arrive shorter, so the detail box is packed from the
    // available height instead of letting it run beneath the action buttons.
    float descBottom = page.yMax - (narrow ? 174 : 148);
    Ability sel = DockAbility(p, order[touchHelpSkill]);
    if (sel != null) {
      float detailY = gridY + 268;
      Rect detail = new Rect(x, detailY, contentW, descBottom - detailY - 16);
      Rect(detail, Art.Hex("171123")); Frame(detail, sel.color, 2);
      bool hasEx = !string.IsNullOrEmpty(sel.exDesc);
      bool compactDetail = narrow && hasEx;
      float titleW = detail.width - (compactDetail ? 128 : 32);
      style.wordWrap = narrow;
      Text(new Rect(detail.x + 16, detail.y + 8, titleW, narrow ? 48 : 36), sel.name, narrow ? 21 : 26, sel.color);
      style.wordWrap = false;
      if (compactDetail) {
        // On narrow pages only one description fits, so this button switches between the normal
        // and EX text.
        if (Button(new Rect(detail.xMax - 100, detail.y + 5, 92, 46), touchHelpEx ? "Normal" : "EX", 20)) touchHelpEx = !touchHelpEx;
      }
      string baseDesc = sel.desc ?? "";
      // An EX cost of 100 or more is labelled Ultimate.
      string exDesc = hasEx ? (sel.exCost >= 100 ? Loc.T("Ultimate") : "EX") + "  ·  " + StripExTag(Loc.T(sel.exDesc)) : "";
      style.wordWrap = true;
      if (compactDetail) {
        Text(new Rect(detail.x + 16, detail.y + 58, detail.width - 32, detail.height - 66), touchHelpEx ? exDesc : baseDesc, 21, Art.Hex("eee5d8"));
      } else {
        float baseH = hasEx ? 105 : detail.height - 56;
        Text(new Rect(detail.x + 16, detail.y + 48, detail.width - 32, baseH), baseDesc, 24, Art.Hex("eee5d8"));
        if (hasEx) Text(new Rect(detail.x + 16, detail.y + 158, detail.width - 32, detail.height - 165), exDesc, 22, Art.Hex("ffe08a"));
      }
      style.wordWrap = false;
    }
    // Pip's note: a taller slot on a narrow page, lined up against the buttons below.
    style.wordWrap = true;
    Text(new Rect(x, descBottom, contentW, narrow ? 81 : 55),
      "Pip bites enemies. Your active Elemental attacks and grants a bonus you can see in its book.", narrow ? 19 : 22, Art.Hex("d0c4e1"));
    style.wordWrap = false;
    float actionW = (contentW - 8) * 0.5f, actionY = page.yMax - 86;
    if (Button(new Rect(x, actionY, actionW, 74), Companion.I ? "Rest Pip" : "Summon Pip", 23)) Companion.Toggle(p);
    if (Button(new Rect(x + actionW + 8, actionY, actionW, 74), "ELEMENTALS", 23)) { helpOpen = false; OpenElementals(); }
  }

  void MenuIcon(int i, float x, float y, Color c) {
    // Out-of-range indices draw nothing.
    if (i < 0 || i >= menuIcons.Length) return;
    string[] g = menuIcons[i];
    for (int r = 0; r < 8; r++) for (int cc = 0; cc < 8; cc++)
      if (g[r][cc] == '#') Rect(new Rect(x + cc * 3, y + r * 3, 3, 3), c);
  }

}
}
