/*
 * Draws several HUD pieces with immediate-mode GUI: a five-slot pass set picker, a corner shortcut
 * that opens the Battle Pass, and helpers for a chat panel drawn inside a clipped pixel frame. The
 * shortcut icon and the set seal are textures built pixel by pixel on first use and then reused
 * from static fields. Each frame the shortcut first runs TickBattlePassShortcut, which watches
 * mission progress. It then pulses, shows a badge and fills in its tooltip while a mission has
 * just been completed or a reward can be claimed. The chat helpers all assume DrawChat09Pixels has
 * set chat09Frame and begun the clip, because Chat09Local turns screen rectangles into frame-local
 * ones. Bubble and line-layout caches are capped and cleared whole when they grow too large.
 */
using UnityEngine;

namespace Jalsafen
{
public partial class Hud : MonoBehaviour
{
    void DrawPassSetSelector(Rect area)
    {
        // Splits the area into five equal columns, but never narrower than MobileTouch or wider
        // than 58, so a wide area leaves unused space to the right rather than stretching the
        // cards.
        float w = Mathf.Clamp(area.width / 5f, MobileTouch, 58f);
        for (int i = 0; i < 5; i++)
        {
            Rect card = new Rect(area.x + i * w, area.y, w, area.height), b = new Rect(card.center.x - 21f, card.center.y - 21f, 42f, 42f);
            // A set counts as owned if either the local passSets collection or the battle pass
            // client reports it, so the check mark appears as soon as one of them knows.
            bool selected = i == passSetIndex, owned = passSets.Contains(PassSetKeys[i]) || battlePass.HasSet(PassSetKeys[i]);
            // Drawing happens only on Repaint, while the click test below runs for every event so
            // input is still handled.
            if (Event.current.type == EventType.Repaint)
            {
                Color a = PassSetAccents[i];
                MobilePassTint(b, PassSetSeal(), selected ? a : new Color(0.5f, 0.39f, 0.76f, 0.88f));
                ClassSelectionArt03.DrawFeature(PassInset(b, 7f), (int)PassSetClasses[i], 0);
                if (owned) PassLabel(new Rect(b.xMax - 14f, b.yMax - 15f, 15f, 16f), "✓", 14, MobileLight, true, TextAnchor.MiddleCenter, false);
            }
            // The whole column is the hit area, not just the 42-pixel icon, so the target stays as
            // wide as the column.
            if (PassClick(card))
                passSetIndex = i;
        }
    }
    static Texture2D PassSetSeal()
    {
        // Built once and cached; HideAndDontSave keeps the texture out of the hierarchy and alive
        // across scene loads.
        if (passSetSeal) return passSetSeal;
        passSetSeal = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        passSetSeal.name = "Forge class seal";
        passSetSeal.wrapMode = TextureWrapMode.Clamp;
        passSetSeal.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color32[4096];
        Vector2 centre = new Vector2(31.5f, 31.5f);
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            float d = Vector2.Distance(centre, new Vector2(x, y));
            // Alpha falls linearly from 1 at radius 29.5 to 0 at 30.5, giving a one-pixel soft
            // edge to the disc.
            float alpha = Mathf.Clamp01(30.5f - d);
            // Rings from outside in: full white beyond radius 26.5, a dim band from 24.5 to 26.5,
            // then a fill that brightens from 0.2 at the top row to 0.34 at the bottom;
            // MobilePassTint colours this grey mask.
            float brightness = d > 26.5f ? 1f : d > 24.5f ? 0.37f : 0.2f + 0.14f * y / 63f;
            pixels[y * 64 + x] = new Color(brightness, brightness, brightness, alpha);
        }
        // Apply with makeNoLongerReadable true uploads the pixels and frees the CPU copy, so the
        // texture cannot be read or edited afterwards.
        passSetSeal.SetPixels32(pixels); passSetSeal.Apply(false, true);
        return passSetSeal;
    }
    static Texture2D PassShortcutTexture()
    {
        if (passShortcutTex) return passShortcutTex;
        passShortcutTex = new Texture2D(50, 50, TextureFormat.RGBA32, false);
        passShortcutTex.name = "Pass shortcut";
        passShortcutTex.filterMode = FilterMode.Point;
        passShortcutTex.wrapMode = TextureWrapMode.Clamp;
        passShortcutTex.hideFlags = HideFlags.HideAndDontSave;
        var clear = new Color(0, 0, 0, 0);
        var ink = Art.Hex("1c0f30");
        var inkTop = Art.Hex("17102b");
        var violet = Art.Hex("2a1a52");
        var goldPale = Art.Hex("ffe9a8");
        var gold = Art.Hex("d9a441");
        var goldDeep = Art.Hex("8a5a1c");
        var goldWarm = Art.Hex("fff0a8");
        var goldSun = Art.Hex("ffcf5a");
        var goldHot = Art.Hex("e08a2c");
        var goldShadow = Art.Hex("a85a1a");
        var violetBright = Art.Hex("7a3df0");
        var violetLight = Art.Hex("e4d2ff");
        var violetDark = Art.Hex("4a1fb0");
        var star = Art.Hex("fff6d8");
        const int blend = 2;
        // A -16 degree rotation used to tilt the inner emblem shape; its cosine and sine are
        // computed once for every lambda call.
        float tilt = -16f * Mathf.Deg2Rad, cos = Mathf.Cos(tilt), sin = Mathf.Sin(tilt);
        // Tests a pixel against the emblem shape in rotated coordinates around (24.5, 25.5): a 34
        // by 21 box with its corners clipped, minus a circle of radius 3.4 (3.4 squared is 11.56)
        // centred 17.6 from the middle along each end of the long axis.
        System.Func<int, int, bool> inMoon = (px, py) =>
        {
            float x = px - 24.5f, y = py - 25.5f, rx = x * cos - y * sin, ry = x * sin + y * cos;
            if (Mathf.Abs(rx) > 17f || Mathf.Abs(ry) > 10.5f) return false;
            if (Mathf.Abs(rx) > 15.5f && Mathf.Abs(ry) > 9f) return false;
            float a = Mathf.Abs(rx) - 17.6f; return a * a + ry * ry >= 11.56f;
        };
        // Flat list of x,y pairs; a background pixel is painted as a star when it matches one
        // pair.
        int[] stars = { 40, 9, 39, 9, 41, 9, 40, 8, 40, 10, 9, 41, 8, 41, 10, 41, 9, 40, 9, 42, 12, 10 };
        for (int y = 0; y < 50; y++)
        for (int x = 0; x < 50; x++)
        {
            // Clamping to 7..42 finds the nearest point of the inner square, so cornerDist is zero
            // along the straight edges and grows only in the corners, giving corners of radius 7.
            int cx = Mathf.Clamp(x, 7, 42), cy = Mathf.Clamp(y, 7, 42);
            float cornerDist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            // Rows run top-down here because SetPixel below writes to row 49 - y, so x + y < 44
            // means the upper-left half.
            int border = Mathf.Min(Mathf.Min(x, y), Mathf.Min(49 - x, 49 - y));
            Color c;
            // Layers from outside in: clear beyond radius 7, a dark outline, a gold frame lit on
            // the upper-left and shaded on the lower-right, a second dark line, then the interior.
            if (cornerDist > 7f) c = clear;
            else if (cornerDist > 6f || border == 0) c = ink;
            else if (cornerDist > 4.2f || border < 3) c = x + y < 44 && (border == 1 || cornerDist > 5.2f) ? goldPale : x + y > 56 ? goldDeep : gold;
            else if (cornerDist > 3.4f || border < 4) c = ink;
            else
            {
                // Interior goes from violet at the centre to the darker ink colour 22 pixels out.
                c = Color.Lerp(violet, inkTop, Mathf.Sqrt((x - 24.5f) * (x - 24.5f) + (y - 24.5f) * (y - 24.5f)) / 22f);
                if (inMoon(x, y))
                {
                    float mx = x - 24.5f, my = y - 25.5f, ax = mx * cos - my * sin, ay = mx * sin + my * cos;
                    // A pixel whose four neighbours are not all inside the shape is an edge pixel
                    // and gets the dark outline.
                    bool inside = inMoon(x + 1, y) && inMoon(x - 1, y) && inMoon(x, y + 1) && inMoon(x, y - 1);
                    if (!inside) c = ink;
                    else
                    {
                        // Vertical gradient in the rotated frame: at ay = -10 it is the warm gold,
                        // at ay = -1 the sun gold, then it moves to the hot gold by ay = 10.
                        c = ay < -1f ? Color.Lerp(goldWarm, goldSun, (ay + 10f) / 9f) : Color.Lerp(goldSun, goldHot, (ay + 1f) / 11f);
                        // Pixels within two of the top or left edge are highlighted and those
                        // within two of the bottom or right edge are shaded, lighting the shape
                        // from the upper left.
                        if (!inMoon(x, y - 2) || !inMoon(x - 2, y)) c = goldWarm;
                        else if (!inMoon(x, y + blend) || !inMoon(x + blend, y)) c = goldShadow;
                        // Adding 20 keeps the value positive before the cast and modulo, giving a
                        // repeating three-row pattern for the stripe bands below.
                        int rule = (int)(ay + 20f) % 3;
                        if (ax is > 7.2f and < 8.6f && rule != 0) c = goldShadow;
                        if (ax is > 10f and < 14f && Mathf.Abs(ay) < 5f && rule == 1) c = goldShadow;
                        // Distance with exponent 0.62 gives a four-pointed star-like shape centred
                        // at ax = -3.5; for example offset 5, ay 0 gives about 2.71, inside the
                        // 7.4 limit (about 3.46) and between the 2.6 and 6.2 thresholds (about
                        // 1.81 and 3.10), so it takes the blended colour.
                        float offset = ax + 3.5f; float d = Mathf.Pow(Mathf.Abs(offset), 0.62f) + Mathf.Pow(Mathf.Abs(ay), 0.62f);
                        if (d < Mathf.Pow(7.4f, 0.62f))
                            c = d > Mathf.Pow(6.2f, 0.62f) ? violetDark : d < Mathf.Pow(2.6f, 0.62f) ? violetLight : offset - ay < 1f ? violetBright : Color.Lerp(violetBright, violetDark, 0.45f);
                    }
                }
                else
                {
                    for (int i = 0; i < stars.Length; i += 2) if (stars[i] == x && stars[i + 1] == y) c = star;
                }
            }
            // Flips rows so the top-down loop maps onto Unity's bottom-up texture rows.
            passShortcutTex.SetPixel(x, 49 - y, c);
        }
        passShortcutTex.Apply(false, true); return passShortcutTex;
    }
    /// <summary>
    /// A mission is done once claimed or once its count reaches a positive target; a null mission
    /// or empty id never counts, so it cannot enter the done set.
    /// </summary>
    static bool PassMissionDone(BattlePassClient.Mission mission) =>
        mission != null && !string.IsNullOrEmpty(mission.id) && (mission.claimed || (mission.target > 0 && mission.count >= mission.target));
    void TickBattlePassShortcut()
    {
        // When the pass is unavailable all tracking resets, so missions already done are recorded
        // silently once it becomes available again.
        if (!battlePass.Available)
        {
            passShortcutKey = null; passShortcutNew = false;
            passShortcutDone.Clear(); return;
        }
        var state = battlePass.Current;
        string key = state.seasonId + ":" + state.charId;
        // A new season or character primes the done set: missions already complete are recorded
        // without notices, so only completions seen afterwards are announced.
        bool prime = key != passShortcutKey;
        if (prime) { passShortcutKey = key; passShortcutNew = false; passShortcutDone.Clear(); }
        if (state.missions == null) return;
        // HashSet.Add returns false for an id already recorded, so each mission is announced at
        // most once. Completions made while the pass is open are still recorded, so they never
        // notify later.
        foreach (var mission in state.missions) if (PassMissionDone(mission) && passShortcutDone.Add(mission.id) && !prime && !battlePassOpen)
        {
            passShortcutNew = true;
            // Queued under a per-mission key; the text and points come from the mission, falling
            // back to the Portuguese title when no English one exists.
            QueueNotice10("pass:" + mission.id, Loc.Raw(PassText("MISSÃO DO PASSE COMPLETA", "PASS MISSION COMPLETE")),
                Loc.Raw(PassText(mission.title, string.IsNullOrEmpty(mission.titleEn) ? mission.title : mission.titleEn) + "  ·  +" + mission.points + " " + PassText("pontos", "points")),
                Art.Hex("ffd66b"), 60, 5f);
        }
    }
    bool PassRewardWaiting()
    {
        var state = battlePass.Current;
        // Null state or null rewards means nothing is waiting; claims must also be open.
        if (state?.rewards == null || !battlePass.ClaimsOpen) return false;
        foreach (var reward in state.rewards)
            if (reward != null && reward.level <= state.earnedLevel && !string.IsNullOrEmpty(reward.free?.kind) && !battlePass.HasClaimed(reward.level)) return true;
        return false;
    }
    // Universal entry to the Battle Pass: mission-complete pulse + reward-waiting badge.
    bool DrawBattlePassShortcut(Player p)
    {
        // Ticking before the availability and player checks keeps mission tracking current even
        // while the shortcut is hidden.
        TickBattlePassShortcut();
        if (!battlePass.Available || !p || p.dead || Game.ChoosingClass || Game.Traveling) return false;
        float pixelRatio = Mathf.Max(0.1f, PauseDisplayMetrics.PixelRatio);
        const float side = 50f;
        // Placed by fixed offsets from the right edge of the virtual width, shifted further left
        // for touch controls and when a stream entry is live.
        float x = VW - 230f - 18f - 8f - side - 12f;
        if (TouchControls.Active) x -= TouchControls.StreamHudSideInset;
        Rect rect = new Rect(x - side - (StreamEntryLive01 ? 26 : 10), 138f + RegionHudMinimapOffset, side, side);
        // Clamps into the screen with a 4-pixel margin; the Max keeps the upper bound from falling
        // below the lower one on a tiny screen.
        rect.x = Mathf.Clamp(rect.x, 4f, Mathf.Max(4f, VW - rect.width - 4f));
        rect.y = Mathf.Clamp(rect.y, 4f, Mathf.Max(4f, VH - rect.height - 4f));
        // On touch the hit square is at least 44 physical pixels, converted to GUI units through
        // the pixel ratio and ui scale, but never smaller than the 50-unit icon.
        float touch = TouchControls.Active ? Mathf.Max(side, 44f * pixelRatio / ui) : side;
        Rect clickRect = new Rect(rect.center.x - touch * 0.5f, rect.center.y - touch * 0.5f, touch, touch);
        bool gui = GUI.enabled;
        bool hover = gui && rect.Contains(mouse) || (TouchControls.Active && gui && clickRect.Contains(mouse));
        bool waiting = PassRewardWaiting();
        bool pendingPass = passShortcutNew || waiting;
        float now = Time.unscaledTime;
        if (Event.current.type == EventType.Repaint)
        {
            // Eases the hover value in about 0.14 seconds; capping delta at 0.05 keeps a long
            // frame from jumping straight to the end.
            passShortcutHover = Mathf.MoveTowards(passShortcutHover, hover || battlePassOpen ? 1f : 0f,
                Mathf.Min(Time.unscaledDeltaTime, 0.05f) / 0.14f);
            Color amber = Art.Hex("ffd66b");
            // Pulse runs between 0 and 1, fast when something is pending and slow otherwise.
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * (pendingPass ? 5.2f : 1.7f));
            if (pendingPass)
            {
                // Every 1.6 seconds a ring grows from 3 to 23 units beyond the icon while fading
                // from 0.65 alpha to zero.
                float ring = Mathf.Repeat(now / 1.6f, 1f);
                float expand = 3f + ring * 20f;
                Frame(new Rect(rect.x - expand, rect.y - expand, rect.width + expand * 2f, rect.height + expand * 2f), new Color(amber.r, amber.g, amber.b, 0.65f * (1f - ring)), 2f);
            }
            float glowExpand = rect.width * (pendingPass ? 1.5f + pulse * 0.15f : 1.3f + pulse * 0.06f);
            MobilePassTint(new Rect(rect.center.x - glowExpand * 0.5f, rect.center.y - glowExpand * 0.5f, glowExpand, glowExpand),
                MobilePassAura(), new Color(amber.r, amber.g, amber.b,
                    pendingPass ? 0.3f + pulse * 0.4f : 0.12f + pulse * 0.1f + passShortcutHover * 0.18f));
            // Rounded to whole pixels so the icon grows in crisp steps: up to 2 from hover plus up
            // to 2 from the pulse while pending.
            float press = Mathf.Round(passShortcutHover * 2f + (pendingPass ? pulse * 2f : 0f));
            Color prev = GUI.color;
            GUI.color = pendingPass ? Color.Lerp(new Color(0.8f, 0.8f, 0.8f, 1f), Color.white, pulse)
                : Color.Lerp(new Color(0.93f, 0.93f, 0.93f, 1f), Color.white, passShortcutHover);
            GUI.DrawTexture(new Rect(rect.x - press, rect.y - press, rect.width + press * 2f, rect.height + press * 2f), PassShortcutTexture());
            GUI.color = prev;
            // A 3-unit shine bar crosses the icon during the first 16% of each 4.5 second cycle
            // (0.72 seconds), its alpha rising and falling as a sine.
            float sweep = Mathf.Repeat(now / 4.5f, 1f);
            if (sweep < 0.16f)
            {
                float u = sweep / 0.16f, sx = rect.x + 6f + u * (rect.width - 16f);
                Rect(new Rect(Mathf.Round(sx), rect.y + 12f, 3f, rect.height - 24f),
                    new Color(1f, 1f, 1f, 0.34f * Mathf.Sin(u * Mathf.PI)));
            }
            if (pendingPass)
            {
                Rect badge = new Rect(rect.xMax - 9f, rect.y - 5f, 14f, 14f);
                Rect(badge, Color.black);
                Rect(new Rect(badge.x + 2f, badge.y + 2f, 10f, 10f), Color.Lerp(Art.Hex("ff4a5a"), Art.Hex("ff9aa6"), pulse));
            }
        }
        // Block gets the touch-sized rectangle, not the drawn one.
        Block(clickRect);
        if (hover)
            Tooltip(new Vector2(Mathf.Max(8f, rect.x - 300f), rect.yMax + 8f), Loc.Raw(passShortcutNew ? PassText("Passe de Batalha  ·  missão completa", "Battle Pass  ·  mission complete")
                : waiting ? PassText("Passe de Batalha  ·  recompensa esperando", "Battle Pass  ·  reward waiting")
                : PassText("Passe de Batalha  ·  missões e recompensas", "Battle Pass  ·  missions and rewards")), Art.Hex("ffd66b"), false);
        if (hover && clicked && clickButton == 0)
        {
            // Clearing clicked consumes the click so other controls drawn later in the frame do
            // not also react.
            clicked = false;
            Sfx.Play("ui", 0.5f, 0.08f);
            if (battlePassOpen)
            {
                CloseBattlePass();
            }
            else
            {
                // Decided before opening, since the flag is reset afterwards; a waiting reward
                // wins, so the Rewards tab stays selected.
                bool missionHandoff = passShortcutNew && !waiting;
                OpenBattlePass(PassTab.Rewards);
                // Switches tabs only if opening succeeded.
                if (battlePassOpen && missionHandoff)
                    SelectPassTab(PassTab.Missions);
                passShortcutNew = false;
            }
        }
        return hover;
    }
    System.Collections.Generic.IList<Net.ChatLine> Chat09Source
    {
        get
        {
            // While the fixture flag is set the panel shows the fixture lines instead of the live
            // chat list.
            if (!chat09FixtureActive) return Net.Chat;
            return chat09Fixture;
        }
    }
    void PruneChat09Bubbles(float now)
    {
        // Runs at most once every 5 seconds and drops bubbles not used for over 30 seconds.
        if (now - chat09BubblePruned < 5f) return;
        chat09BubblePruned = now;
        chat09BubbleExpired.Clear();
        foreach (var entry in chat09BubbleCache)
            if (now - entry.Value.used > 30f) chat09BubbleExpired.Add(entry.Key);
        // Expired keys are gathered first because a dictionary cannot be changed while it is
        // enumerated.
        foreach (string key in chat09BubbleExpired) chat09BubbleCache.Remove(key);
        chat09BubbleExpired.Clear();
    }
    Chat09BubbleCached FindChat09Bubble(string raw, Chat09BubbleContext context, float now)
    {
        // A change of context clears the whole cache, since bubbles built for another context
        // cannot be reused.
        if (!chat09BubbleContext.Same(context))
        {
            chat09BubbleCache.Clear();
            chat09BubbleContext = context;
        }
        PruneChat09Bubbles(now);
        if (!chat09BubbleCache.TryGetValue(raw, out var cached)) return null;
        // A hit refreshes the timestamp so bubbles in use are not pruned.
        cached.used = now;
        return cached;
    }
    void StoreChat09Bubble(string raw, Chat09BubbleCached cached, float now)
    {
        // When 32 entries are reached the whole cache is cleared instead of evicting one entry.
        if (chat09BubbleCache.Count >= 32) chat09BubbleCache.Clear();
        cached.used = now;
        chat09BubbleCache[raw] = cached;
    }
    void Chat09Styles(bool touch, float density)
    {
        // Base size 19 on touch and 18 otherwise, scaled by density but never below 1; density 0.5
        // gives 19 on touch and density 2 gives 38.
        int size = Mathf.RoundToInt((touch ? 19 : 18) * Mathf.Max(1f, density));
        Font font = GUI.skin.label.font ? GUI.skin.label.font : GUI.skin.font;
        // Styles are rebuilt only when size or font changes, keeping GUIStyle allocation out of
        // every frame.
        if (chat09Body != null && size == chat09Size && font == chat09Font) return;
        chat09Size = size;
        chat09Font = font;
        chat09Body = new GUIStyle(GUI.skin.label)
        {
            font = font, fontSize = size, fontStyle = FontStyle.Normal, richText = false, wordWrap = false,
            clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), margin = new RectOffset(),
            contentOffset = Vector2.zero, fixedWidth = 0f, fixedHeight = 0f
        };
        chat09Heading = new GUIStyle(chat09Body) { fontStyle = FontStyle.Bold };
        chat09Field = new GUIStyle(GUI.skin.textField)
        {
            font = font, fontSize = size, fontStyle = FontStyle.Normal, richText = false, wordWrap = false,
            clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 2, 2), margin = new RectOffset(),
            contentOffset = Vector2.zero
        };
        chat09Body.normal.textColor = Color.white;
        chat09Heading.normal.textColor = Color.white;
        Color fieldText = Art.Hex("f0e8d8");
        chat09Field.normal.textColor = chat09Field.hover.textColor = chat09Field.active.textColor = chat09Field.focused.textColor = fieldText;
        // Cached layouts were measured with the old style, and their cache check compares size but
        // not font, so they are all dropped here.
        chat09Cache.Clear();
    }
    Rect Chat09Local(Rect r)
    {
        // Drawing happens inside GUI.BeginClip(frame), which moves the origin to the frame's
        // corner, so screen rectangles are shifted by the frame position.
        r.position -= chat09Frame.position;
        return r;
    }
    void Chat09Fill(Rect r, Color color)
    {
        // Only Repaint draws; on other events this does nothing.
        if (Event.current.type != EventType.Repaint) return;
        Color prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(Chat09Local(r), Texture2D.whiteTexture);
        GUI.color = prev;
    }
    void Chat09Border(Rect r, Color color, float width = 1f)
    {
        // Four strips of the given width drawn inside the rectangle, so the border does not
        // enlarge it.
        Chat09Fill(new Rect(r.x, r.y, r.width, width), color);
        Chat09Fill(new Rect(r.x, r.yMax - width, r.width, width), color);
        Chat09Fill(new Rect(r.x, r.y, width, r.height), color);
        Chat09Fill(new Rect(r.xMax - width, r.y, width, r.height), color);
    }
    void Chat09Label(string role, Rect r, string original, string shown, Color color, GUIStyle drawStyle = null, int lines = 1, bool clipped = false)
    {
        GUIStyle style = drawStyle ?? chat09Body;
        Color prev = GUI.color;
        GUI.color = color;
        // A null shown string is drawn as empty; the colour is restored after drawing.
        GUI.Label(Chat09Local(r), shown ?? "", style);
        GUI.color = prev;
    }
    string Chat09Text(Net.ChatLine c)
    {
        // System lines are localized and given a 1024 length limit; player lines get the VIP
        // prefix, a 64 limit for the name and 120 for the text.
        if (c.system) return ChatText09.Clean(Loc.T(c.text), 1024);
        return (c.vip ? "[VIP] " : "") + ChatText09.Clean(c.name, 64) + ": " + ChatText09.Clean(c.text, 120);
    }
    Color Chat09Color(Net.ChatLine c, float a = 1f)
    {
        // Colour priority: link lines, then system, then the local player's own lines, then
        // everyone else.
        Color color = c.url != null ? new Color(0.72f, 0.55f, 1f, a) : c.system ? new Color(0.6f, 0.9f, 1f, a)
            : c.mine ? new Color(1f, 0.9f, 0.6f, a) : new Color(0.95f, 0.93f, 0.88f, a);
        // Old lines are dimmed to 72% on red and green, 78% on blue and 85% alpha.
        if (c.old) color = new Color(color.r * 0.72f, color.g * 0.72f, color.b * 0.78f, a * 0.85f);
        return color;
    }
    Chat09Cached Chat09Layout(Net.ChatLine c, float width)
    {
        string locale = Loc.Current.ToString();
        // Layouts are keyed by the line object and rebuilt when the text, name, VIP flag, system
        // flag, width, font size or locale differs from the cached copy.
        if (!chat09Cache.TryGetValue(c, out var cached) || cached.raw != c.text || cached.name != c.name || cached.vip != c.vip || cached.system != c.system
            || cached.width != width || cached.size != chat09Size || cached.locale != locale)
        {
            string text = Chat09Text(c);
            cached = new Chat09Cached
            {
                raw = c.text, name = c.name, vip = c.vip, system = c.system, width = width, size = chat09Size, locale = locale,
                text = text, layout = ChatText09.Wrap(text, chat09Body, width, 0)
            };
            // Past 200 entries the whole cache is cleared before the new layout is stored.
            if (chat09Cache.Count > 200) chat09Cache.Clear();
            chat09Cache[c] = cached;
        }
        return cached;
    }
    bool Chat09Button(Rect r, string text, bool enabled = true)
    {
        // Hot means enabled and under the chat pointer; the fill and border brighten on hover and
        // fade when disabled.
        bool hot = enabled && r.Contains(chat09Pointer);
        Chat09Fill(r, new Color(hot ? 0.22f : 0.08f, 0.06f, hot ? 0.31f : 0.14f, enabled ? 0.96f : 0.5f));
        Chat09Border(r, new Color(0.7f, 0.5f, 1f, enabled ? 0.65f : 0.2f));
        string label = Loc.T(text);
        string shown = ChatText09.FitLine(label, chat09Body, r.width - 12f);
        Chat09Label("button", new Rect(r.x + 6f, r.y, r.width - 12f, r.height), label, shown, enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f));
        // Fixture drawing never reports clicks, so fixture buttons never act; a real click is
        // consumed so it fires once.
        if (chat09DrawingFixture || !hot || !clicked || clickButton != 0) return false;
        clicked = false;
        return true;
    }
    void Chat09Link(Net.ChatLine c, Rect r, bool enabled, float alpha = 1f)
    {
        if (c.url == null) return;
        // Lines with a link get a violet bar on the left; hover sets badgeHover and underlines the
        // line.
        Chat09Fill(new Rect(r.x, r.y, 2f, r.height), new Color(0.57f, 0.27f, 1f, alpha));
        if (!enabled || !r.Contains(chat09Pointer)) return;
        badgeHover = true;
        Chat09Fill(new Rect(r.x + 5f, r.yMax - 2f, r.width - 10f, 1f), new Color(0.85f, 0.75f, 1f, alpha));
        if (!chat09DrawingFixture && clicked && clickButton == 0)
        {
            clicked = false;
            Sfx.Play("ui", 0.5f, 0.08f);
            Online.OpenLink(c.url);
        }
    }
    void DrawChat09Pixels(Rect frame, bool touch, bool history, float density, Matrix4x4 pixelsToGui)
    {
        // Frames smaller than 120 by 100 are skipped entirely.
        if (frame.width < 120f || frame.height < 100f) return;
        Matrix4x4 prevMatrix = GUI.matrix;
        Color prevColor = GUI.color;
        bool prevEnabled = GUI.enabled;
        chat09Frame = frame;
        // Panel, viewport and input rectangles are reset each call so values from an earlier draw
        // are not reused.
        chat09Panel = chat09Viewport = chat09Input = default;
        // Styles must be ready before the line height is measured from chat09Body.
        Chat09Styles(touch, density);
        density = Mathf.Max(1f, density);
        // At least 1.24 times the font size, rounded up; size 18 gives 22.32, so 23 unless the
        // style's own line height is larger.
        float lineHeight = Mathf.Ceil(Mathf.Max(chat09Body.lineHeight, chat09Size * 1.24f));
        try
        {
            GUI.matrix = pixelsToGui;
            GUI.color = Color.white;
            GUI.BeginClip(frame);
            if (history) DrawChat09History(touch, density, lineHeight);
            else DrawChat09Closed(touch, density, lineHeight);
        }
        finally
        {
            GUI.EndClip();
            GUI.matrix = prevMatrix;
            GUI.color = prevColor;
            GUI.enabled = prevEnabled;
        }
    }
}
}
