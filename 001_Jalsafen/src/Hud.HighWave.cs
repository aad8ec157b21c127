/*
 * Draws a set of HUD pieces for the partial Hud class in immediate-mode GUI: the session summary
 * card, the touch item menu, the F5 test panel, the low-health vignette, the talent badge, the
 * touch target brackets, emotes and chat bubbles over the hero and nearby remote players. The draw
 * methods run on every GUI event and share class fields such as mouse, clicked and clickButton.
 * Where one of them acts on a click it sets clicked to false, so widgets drawn later in the same
 * event don't act on it too. The static entry points Hurt, SayOverHead, EmoteOverHead and
 * TopArrival only set fields or queue a notice, and the draw methods later read and count them
 * down. HeroChanged clears per-hero fields when the same Hud is reused for another hero.
 */
using UnityEngine;

using System.Collections.Generic;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The card slides in from the left as ease rises. At ease 0 it is shifted 60 pixels left
        /// and fully transparent, and at ease 1 it sits at c.x. Session.Ensure runs before any
        /// Session field is read.
        /// </summary>
        void DrawSessionCard(Rect c, float ease)
        {
            Player p = Player.I; if (!p) return;
            Session.Ensure(p);
            // Example: ease 0.5 draws the card 30 pixels left of its resting x.
            c.x -= (1 - ease) * 60;
            Rect(c, new Color(0.035f, 0.03f, 0.06f, 0.92f * ease));
            Frame(c, new Color(0.72f, 0.48f, 1f, 0.5f * ease), 1);
            PixelFont.Draw(c.x + 16, c.y + 14, "THIS SESSION", 2, new Color(1f, 0.83f, 0.29f, ease));
            Text(new Rect(c.x + 16, c.y + UxSdSep, c.width - 32, 20), Session.Duration(), 13, WithPauseAlpha(Art.Hex("a09880"), ease), TextAnchor.UpperRight);
            // Gold shows the change since the session began, so it can go negative. With 500 now
            // and 650 at the start it prints -150 with no plus sign, and no change prints +0.
            // Levels print a bare 0 instead.
            int gold = p.inv.gold - Session.goldStart;
            // names, vals and cols are parallel arrays indexed by the same i, so an added row
            // needs an entry in all three, in the same place.
            string[] names = { "Monsters slain", "Experience", "Levels gained", "Gold", "Rares found", "Legendaries", "Deaths", "Peak DPS", "Day streak" };
            string[] vals = { Session.kills.ToString(), "+" + Session.xp, Session.levels > 0 ? "+" + Session.levels : "0",
                (gold >= 0 ? "+" : "") + gold, Session.rares.ToString(), Session.legendaries.ToString(), Session.deaths.ToString(),
                Mathf.RoundToInt(Session.peakDps).ToString(), p.dayStreak + " / 7" };
            Color[] cols = { Color.white, Art.Hex("c8a8ff"), Art.Hex("ffe08a"), Art.Hex("ffd34a"),
                Loot.RarityColor(Rarity.Rare), Loot.RarityColor(Rarity.Legendary),
                Session.deaths > 0 ? Art.Hex("ff8a6a") : Art.Hex("8affc0"), Art.Hex("ffd9a0"), Art.Hex("ffd34a") };
            // Rows start 40 pixels below the card top and step 22 pixels. The label is
            // left-aligned in a 160-wide rect and the value is right-aligned across the full width
            // of the same row.
            float y = c.y + 40;
            for (int i = 0; i < names.Length; i++)
            {
                Text(new Rect(c.x + 16, y, 160, 20), names[i], 13, WithPauseAlpha(Art.Hex("c8c0b0"), ease));
                Text(new Rect(c.x + 16, y, c.width - 32, 20), vals[i], 14, WithPauseAlpha(cols[i], ease), TextAnchor.UpperRight);
                y += 22;
            }
            // The best-find line is drawn under the last stat row only when a best item exists.
            if (Session.best != null)
            {
                Rect(new Rect(c.x + 16, y + 4, c.width - 32, 1), new Color(1, 1, 1, NpcPromptOutTime * ease));
                Text(new Rect(c.x + 16, y + 8, c.width - 32, 20), "Best find", 12, WithPauseAlpha(Art.Hex("a09880"), ease));
                Text(new Rect(c.x + 16, y + MobileTrackDivider, c.width - 32, 20), Session.best.name, 14, WithPauseAlpha(Session.best.Color, ease));
            }
        }
        bool LeftTap(Event e)
        {
            // Without touch, a left-button press counts at once. With touch, the tap counts on
            // release, and a release that ended a recent long press does not count.
            if (!TouchControls.Active) return e.type == EventType.MouseDown && e.button == 0;
            // Taps inside the open touch item menu are refused here so they don't also hit what
            // lies beneath it.
            if (touchMenuItem != null && touchMenuRect.Contains(mouse)) return false;
            return e.type == EventType.MouseUp && e.button == 0 && !TouchControls.LongRecent;
        }

        bool LongTap()
        {
            // Counts only on touch screens while a forced screen is open. A pending button-1 click
            // is consumed by clearing clicked, so the long tap is reported once.
            if (TouchControls.Active && forcedScreen != null && clicked && clickButton == 1)
            { clicked = false; return true; }
            return false;
        }

        void DrawTouchItemMenu(Player p, bool stashHere)
        {
            Item it = touchMenuItem; if (it == null) return;
            // Four rows (equip, stash, sell, close) when a stash is at hand, otherwise three. Each
            // row is 46 pixels plus 12 pixels of padding, so four rows give a height of 196.
            int rows = stashHere ? 4 : 3;
            Rect m = new Rect(touchMenuAt.center.x - 80, touchMenuAt.yMax + 6, 160, rows * 46 + 12);
            // If the menu would end within 10 pixels of the bottom edge, it flips above the tapped
            // slot instead of below it.
            if (m.yMax > VH - 10) m.y = touchMenuAt.y - m.height - 6;
            // LeftTap reads the stored rect to ignore taps that land on the menu.
            touchMenuRect = m;
            Panel(m, 0.98f);
            Frame(m, Loot.RarityColor(it.rarity), 2);
            float y = m.y + 8;
            // Each action clears touchMenuItem and returns at once, so the remaining buttons are
            // not drawn for an item that has already moved.
            if (Button(new Rect(m.x + 8, y, m.width - 16, UxPauseSessionTile), "EQUIP"))
            { EquipWithFeedback(p, it); touchMenuItem = null; return; }
            y += 46;
            if (stashHere)
            {
                if (Button(new Rect(m.x + 8, y, m.width - 16, UxPauseSessionTile), "STASH"))
                { if (!p.inv.ToStash(it)) Log("Your stash is full.", Art.Hex("ff8a6a")); touchMenuItem = null; return; }
                y += 46;
            }
            // Selling takes two taps. The first tap arms this item, and the second within 3
            // seconds on the unscaled clock sells it. SellByHand updates the arm fields through
            // ref.
            bool arm = sellArmed == it && Time.unscaledTime - sellArmedAt <= 3f;
            if (Button(new Rect(m.x + 8, y, m.width - 16, UxPauseSessionTile), arm ? "TAP TO SELL" : "SELL +" + p.inv.SalvageValue(it)))
                if (SellByHand(p, it, ref sellArmed, ref sellArmedAt, 3f) || sellAsk != null) { touchMenuItem = null; return; }
            y += 46;
            if (Button(new Rect(m.x + 8, y, m.width - 16, UxPauseSessionTile), "CLOSE", 13))
                touchMenuItem = null;
        }

        static void SortItems(List<Item> list)
        {
            // Orders by rarity, highest first, then slot number, lowest first, then Score, highest
            // first. Example: two Rare weapons scoring 40 and 55 come out as 55 then 40. List.Sort
            // is not stable, so items equal on all three keys may swap.
            list.Sort((a, b) =>
            {
                int c = ((int)b.rarity).CompareTo((int)a.rarity);
                if (c == 0) c = ((int)a.slot).CompareTo((int)b.slot);
                return c != 0 ? c : b.Score().CompareTo(a.Score());
            });
        }

        // Equip with an Item Score comparison floating up above the hero.
        static float GearScore(Player p)
        {
            float s = 0;
            // Slots 0 through 7 are read by casting the index to Slot. Empty slots add nothing.
            for (int i = 0; i < 8; i++) { Item it = p.inv.Equipped((Slot)i); if (it != null) s += it.Score(); }
            return s;
        }
        void EquipWithFeedback(Player p, Item it)
        {
            // An item the class can't use is still passed to Equip, but with no score comparison
            // or effects.
            if (!it.CanUse(p.cls)) { p.inv.Equip(it); return; }
            float before = GearScore(p);
            p.inv.Equip(it);
            // If the slot doesn't hold this item after Equip, the equip did not take, so no
            // effects or score float are shown.
            if (p.inv.Equipped(it.slot) != it) return;
            // Example: a score of 300.2 before and 318.9 after gives 18.7, which rounds to +19
            // Gear Score in green.
            int delta = Mathf.RoundToInt(GearScore(p) - before);
            // Alpha is forced to 1 so the ring and glow are opaque whatever alpha the item colour
            // carries.
            Color c = it.Color; c.a = 1;
            Fx.Ring(p.Pos + Vector3.up * 0.1f, c, 0.6f, 20, 3.5f, false, NpcPromptOutTime);
            // Legendary and any rarity above it in the enum get the larger glow, the reward burst
            // and the level-up sound.
            Fx.Glow(p.Pos + Vector3.up * 0.8f, c, it.rarity >= Rarity.Legendary ? VipGlyphSize07 : 10, 0.6f, 2f, NpcPromptOutTime, 1.2f);
            if (it.rarity >= Rarity.Legendary)
            {
                VisualFx.Reward(p.Pos + Vector3.up, c, 1.4f, 0.18f, true);
                Sfx.Play("levelup", 0.35f, 0.1f);
            }
            // An unchanged score shows no float.
            if (delta != 0)
                Float(p.Pos + Vector3.up * 2.6f, (delta > 0 ? "+" : "") + delta + " Gear Score",
                    delta > 0 ? Art.Hex("6aff8a") : Art.Hex("ff7a6a"), 0.9f);
        }

        // Another hero reuses this same object, so per-hero HUD state must not carry over.
        public void HeroChanged()
        {
            Tip01Close(false);
            tip01Models.Clear();
            // The gold and XP trackers go back to -1 and empty, so gains counted for the old hero
            // don't show for the new one.
            goldSeen = -1; goldGain = 0; goldGainT = 0;
            xpSeenLevel = -1; xpGains.Clear();
            // The seen-item sets are emptied and the init flag reset, so the new hero's items are
            // all seen fresh.
            seenInit = false; seenItems.Clear(); shownLast.Clear();
            invSel = null;
            // The previous hero's queued notices and banner go with it, as for a new player object.
            notices10.Clear(); bannerTitle = null; bannerT = 99f; urgentBorn10 = -100f;
        }

        // ----- Dev / test panel (F5) -------------------------------------------

        bool DrawDev(Player p)
        {
            Rect r = new Rect(16, UxSdTextMin, 430, 820);
            Panel(r, 0.94f);
            Text(new Rect(r.x, r.y + 8, r.width, 24), "TEST PANEL  (F5)", 20, Art.Hex("ffd34a"), TextAnchor.MiddleCenter);
            // Spawns land where the cursor points, so you test in context instead
            // of pacing across the map. Shift spawns it as an elite.
            Text(new Rect(r.x, r.y + UxHdAccount, r.width, UxPauseSessionTitle), "Spawns appear at your cursor · Shift-click = elite", 12,
                Art.Hex("c8c0b0"), TextAnchor.MiddleCenter);
            Zone z = World.ZoneAt(p.aimPoint);
            // Spawns use the top level of the zone under the cursor, or the player's level when no
            // zone is there.
            int lvl = z != null ? z.maxLvl : p.level;
            float fy = r.y + 54, col = 132, bh = MobileTrackDivider;

            Text(new Rect(r.x + UxSdSep, fy, 200, 20), "MONSTERS", 14, Art.Hex("8ff3ff"));
            fy += 22;
            // Buttons fill a three-column grid. c is the column, and after the third button the
            // row wraps down by bh + 4.
            EnemyKind[] kinds = (EnemyKind[])System.Enum.GetValues(typeof(EnemyKind));
            int c = 0;
            foreach (EnemyKind k in kinds)
            {
                // Vagrant and Shard get no button.
                if (k == EnemyKind.Vagrant || k == EnemyKind.Shard) continue;
                Rect br = new Rect(r.x + UxSdSep + c * (col + 6), fy, col, bh);
                if (Button(br, Enemy.Def(k).name, UxPauseN))
                    Enemy.Spawn(k, World.Resolve(p.aimPoint, 0.6f), lvl,
                        GameInput.Held(GameInput.K.Shift)).Aggro();
                if (++c == 3) { c = 0; fy += bh + 4; }
            }
            // A partly filled last row still moves fy past it.
            if (c != 0) fy += bh + 4;
            fy += 6;

            Text(new Rect(r.x + UxSdSep, fy, 200, 20), "RARES", 14, Art.Hex("ff9a5a"));
            fy += 22; c = 0;
            foreach (RareId rid in System.Enum.GetValues(typeof(RareId)))
            {
                if (rid == RareId.None) continue;
                Rect br = new Rect(r.x + UxSdSep + c * (col + 6), fy, col, bh);
                string nm = Enemy.Rare(rid).name; int comma = nm.IndexOf(',');
                // Only the part of a rare's name before the first comma is shown, so "Name, Title"
                // becomes "Name". A name that begins with a comma is left whole.
                if (comma > 0) nm = nm.Substring(0, comma);
                // Rares spawn one level above the monster level chosen above.
                if (Button(br, nm, UxPauseN)) Spawner.SpawnRare(rid, World.Resolve(p.aimPoint, 1f), lvl + 1);
                if (++c == 3) { c = 0; fy += bh + 4; }
            }
            if (c != 0) fy += bh + 4;
            fy += 6;

            Text(new Rect(r.x + UxSdSep, fy, 200, 20), "PLAYER & WORLD", 14, Art.Hex("8affc0"));
            fy += 22;
            float wf = 199;
            // XpToNext is read anew on each of the five calls, so each call grants the amount
            // asked at that moment.
            if (Button(new Rect(r.x + UxSdSep, fy, wf, bh), "+5 levels", 12)) for (int i = 0; i < 5; i++) p.GainXp(p.XpToNext);
            if (Button(new Rect(r.x + UxSdSep + wf * 2 + UxSdSep, fy, UxSdTextMin, bh), "Spawn relic", 12)) Loot.MaybeRelic(p.Pos + p.transform.forward * 2f, p.level, 1f, "relic");
            if (Button(new Rect(r.x + UxPauseSessionTitle + wf, fy, wf, bh), "3 random mythics", 12))
            {
                List<RareId> ids = new List<RareId>();
                // Every RareId except None is a candidate, and the three picks may repeat. Each
                // drop lands within 2 units of the hero.
                foreach (RareId x in System.Enum.GetValues(typeof(RareId))) if (x != RareId.None) ids.Add(x);
                for (int i = 0; i < 3; i++)
                {
                    Item it = Loot.Mythic(Enemy.Rare(ids[Random.Range(0, ids.Count)]).mythic, p.level);
                    Vector2 o = Random.insideUnitCircle * 2f;
                    LootDrop.SpawnItem(p.Pos + new Vector3(o.x, 0, o.y), it);
                }
            }
            fy += bh + 4;
            if (Button(new Rect(r.x + UxSdSep, fy, wf * 2 + 6, bh), "Elemental boss mythics (all 5)", 12))
            {
                Power[] elements = { Power.Stormcaller, Power.Skybreaker, Power.WintersBite, Power.Sunforge, Power.LeviathanTide };
                for (int i = 0; i < elements.Length; i++)
                {
                    // The five items sit 1.25 radians apart on a circle of radius 2.5 around the
                    // hero.
                    float ang = i * 1.25f;
                    LootDrop.SpawnItem(p.Pos + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 2.5f,
                        Loot.Mythic(elements[i], p.level));
                }
            }
            fy += bh + 4;
            if (Button(new Rect(r.x + UxSdSep, fy, wf, bh), "Full life & energy", 12)) { p.hp = p.maxHp; p.energy = 100; }
            if (Button(new Rect(r.x + UxPauseSessionTitle + wf, fy, wf, bh), "Start biome event", 12)) WorldEvents.ForceStart();
            fy += bh + 4;
            if (Button(new Rect(r.x + UxSdSep, fy, wf, bh), "Offer a rift blessing", 12)) Boons.Offer();
            if (Button(new Rect(r.x + UxPauseSessionTitle + wf, fy, wf, bh), "Clear blessings", 12)) Boons.Clear(null);
            fy += bh + 4;
            if (Button(new Rect(r.x + UxSdSep, fy, wf, bh), "Kill monsters nearby", 12))
            {
                // The loop walks a snapshot array, so it does not enumerate Unit.All while Damage
                // runs. Only living enemies within 20 units are hit, with an unblockable 999999
                // hit sourced from the player.
                Unit[] all = Unit.All.ToArray();
                foreach (Unit u in all)
                    if (u is Enemy && !u.dead && (u.Pos - p.Pos).magnitude < 20f)
                        u.Damage(new Hit { amount = 999999f, source = p, unblockable = true });
            }
            if (Button(new Rect(r.x + UxPauseSessionTitle + wf, fy, wf, bh), "Teleport to boss arena", 12))
            {
                // The hero moves 13 units toward negative z from the arena centre, resolved for
                // the hero's radius. The camera snaps so it doesn't pan across the map.
                p.transform.position = World.Resolve(WorldGen.ArenaCenter + new Vector3(0, 0, -13), p.radius);
                PixelCamera.I.SnapTo(p.Pos);
            }
            fy += bh + 4;

            MapId[] regions = Regions.All;
            // Region buttons use four equal columns and as many rows as needed, with column and
            // row taken from i % 4 and i / 4.
            float w = (r.width - 24 - UxPauseSessionTitle) / 4f;
            for (int i = 0; i < regions.Length; i++)
            {
                // The label is the first word of the title after removing "The ", so "The Sunken
                // Vale" becomes "Sunken".
                string nm = Regions.Meta(regions[i]).title.Replace("The ", "").Split(' ')[0];
                int cx = i % 4; int cy = i / 4;
                // The button for the current map gets false as its last argument.
                if (Button(new Rect(r.x + UxSdSep + cx * (w + 6), fy + cy * (bh + 4), w, bh), nm, 12, World.Map != regions[i]))
                    Game.Travel(regions[i]);
            }
            return r.Contains(mouse);
        }

        /// <summary>
        /// Keeps the stronger of the current and new flash. k = 0 gives 0.35, k = 1 gives 1.0, and
        /// k = 0.5 gives 0.675.
        /// </summary>
        public static void Hurt(float k) => hurtK = Mathf.Max(hurtK, 0.35f + k * 0.65f);

        void DrawVignette(Player p)
        {
            // Decay runs only on Repaint, so it happens once per frame instead of once per GUI
            // event. At 2.2 per second, a full flash fades in about 0.45 seconds.
            if (Event.current.type == EventType.Repaint)
                hurtK = Mathf.Max(0, hurtK - Time.unscaledDeltaTime * 2.2f);
            // low is 0 at 30% health or more and rises to 1 at zero health. For example, 15%
            // health gives 0.5. A dead hero gets no low-health tint.
            float low = p.dead ? 0 : Mathf.Clamp01((0.30f - p.hp / p.maxHp) / 0.30f);
            // Raising the clipped sine to the sixth power turns it into short, sharp beats about 7
            // radians per second apart, scaled by low.
            float pulse = low > 0 ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.unscaledTime * 7f)), 6) * low : 0;
            // Example: low 0.5 between beats gives 0.225 unless a recent hurt flash is stronger.
            float a = Mathf.Max(hurtK, low * 0.45f + pulse * 0.5f);
            if (a <= 0.01f) return;
            // Four overlapping border bands, 14, 28, 42 and 56 pixels thick, with alpha factors
            // 0.50, 0.39, 0.28 and 0.17. Because they stack, the edge is darkest. The side strips
            // fill only between the top and bottom bands.
            for (int i = 0; i < 4; i++)
            {
                int t = 14 + i * 14; Color c = new Color(0.75f, 0.05f, 0.08f, a * (0.50f - i * 0.11f));
                Rect(new Rect(0, 0, VW, t), c); Rect(new Rect(0, VH - t, VW, t), c);
                Rect(new Rect(0, t, t, VH - t * 2), c); Rect(new Rect(VW - t, t, t, VH - t * 2), c);
            }
        }
        // ----- Talent unlocks ---------------------------------------------------

        static int PendingTalents(Player p)
        {
            int n = 0;
            // Counts tiers whose unlock level is reached but whose choice is still negative,
            // meaning not picked.
            for (int i = 0; i < 6; i++)
                if (p.level >= Talents.UnlockLevel[i] && p.talents[i] < 0) n++;
            return n;
        }

        // A clickable "talent ready" badge above the hero that opens the tree.
        void DrawTalentBadge(Player p, Vector2 at)
        {
            int n = PendingTalents(p);
            if (n == 0) return;
            float pulse = (Mathf.Sin(Time.unscaledTime * 5f) + 1) * 0.5f;
            bool mobile = TouchControls.Active; float sc = mobile ? 2.2f : 1.8f;
            // Example: two pending talents on desktop read "TALENTS x2" followed by the key label
            // in brackets. On touch screens the key hint is dropped.
            string label = "TALENT" + (n > 1 ? "S x" + n : "") + (mobile ? "" : "  [" + Keybinds.Label(GameInput.K.T) + "]");
            float w = PixelFont.Width(label, sc) + UxPauseSessionTitle, bh = mobile ? 28 : 20f;
            Rect r = new Rect(at.x - w / 2, at.y - (mobile ? 6 : 0), w, bh);
            Block(r);
            Rect(r, new Color(0.25f, NpcPromptOutTime, 0.35f, 0.9f));
            Frame(r, Color.Lerp(Art.Hex("b48cff"), Color.white, pulse), 2);
            PixelFont.Draw(r.center.x, r.y + (bh - 7 * sc) / 2f, label, sc, Color.Lerp(Art.Hex("e0c8ff"), Color.white, pulse), true);
            // A left click on the badge is consumed and opens the talent tree.
            if (r.Contains(mouse) && clicked && clickButton == 0) { clicked = false; talentsOpen = true; }
        }
        // ----- Chat -------------------------------------------------------------
        static void SendChat()
        {
            // The frame stamp stops a second send in the same frame, and a closed chat sends
            // nothing.
            if (chatSentFrame == Time.frameCount || !chatOpen) return;
            chatSentFrame = Time.frameCount;
            // The draft is cut to 120 characters and trimmed. An empty result is not sent, but the
            // box still clears and closes, and keyboard focus is dropped.
            string msg = ChatText09.Clean(chatDraft, 120).Trim();
            if (msg.Length > 0) Net.Say(msg);
            chatDraft = ""; chatOpen = false; GUI.FocusControl(null);
        }

        public static void SayOverHead(string text)
        {
            // The hero's own bubble stays for 5 seconds, counted down in DrawRemotes.
            myBubble = ChatText09.Clean(text, 120);
            myBubbleT = 5f;
        }

        // Pulsing corner brackets around whatever the hero has locked onto.
        void DrawTouchTarget()
        {
            if (!TouchControls.Active) return;
            Unit u = TouchControls.Target;
            if (!u) return;
            Vector2 at = ToGUI(u.Pos + Vector3.up * u.height * 0.5f);
            if (at.x < -900) return;                  // behind the camera
            // Bracket distance is radius times MobileTrackDivider plus height times 8, clamped to
            // 22 to 70. A 3-pixel step is added during every other sixth of a second, which gives
            // the pulse.
            float bk = Mathf.Round(Mathf.Clamp(u.radius * MobileTrackDivider + u.height * 8f, 22f, 70f) + Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 3f, 1f) * 2f) * 3f);
            // Rare wins over elite, and elite wins over a plain target, for the colour.
            Color c = u.rare ? Art.Hex("ffd34a") : u.elite ? Art.Hex("ff9a5a") : Art.Hex("ff5a5a");
            float L = 10, T = 3;
            // The four sign pairs pick the corners. Each corner gets an L-by-T bar and a T-by-L
            // bar that run inward from the corner point.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    float cx = at.x + sx * bk, cy = at.y + sy * bk;
                    Rect(new Rect(sx < 0 ? cx : cx - L, sy < 0 ? cy : cy - T, L, T), c);
                    Rect(new Rect(sx < 0 ? cx : cx - T, sy < 0 ? cy : cy - L, T, L), c);
                }
        }

        // The hero's polished title. A lode title, when set, wins outright;
        // otherwise it comes from gameplay state: the element of the weapon in
        // hand leads, the class names its animal, and mythic gear claims the
        // exalted steps at the front. It re-reads itself the instant you change
        // weapon or slip on a mythic.
        public static string HeroTitle(Player p)
        {
            if (!p) return "";
            if (!string.IsNullOrEmpty(p.LodeTitle)) return p.LodeTitle;
            Item w = p.inv.Equipped(Slot.Weapon);
            // With no weapon the element counts as Physical, which gives "Iron". Any class not
            // listed gives "Hawk".
            Element el = w != null ? w.ElementOf : Element.Physical;
            string lead = el == Element.Poison ? "Venom" : el == Element.Arcane ? "Star"
                        : el == Element.Frost ? "Frost" : el == Element.Fire ? "Ember"
                        : el == Element.Water ? "Tide" : "Iron";
            string animal = p.cls == PlayerClass.Warrior ? "Lion" : p.cls == PlayerClass.Duelist ? "Wolf"
                          : p.cls == PlayerClass.Taoist ? "Sage" : p.cls == PlayerClass.Soulreaper ? "Raven"
                          : p.cls == PlayerClass.Awakened ? "Tiger" : "Hawk";
            int mythics = 0;
            // Mythics are counted across every Slot value. Example: a Duelist with a Fire weapon
            // and one mythic is "the Mythic Ember Wolf", and three or more mythics give "Undying".
            foreach (Slot s in System.Enum.GetValues(typeof(Slot)))
            { Item it = p.inv.Equipped(s); if (it != null && it.rarity == Rarity.Mythic) mythics++; }
            string exalt = mythics >= 3 ? "Undying " : mythics >= 1 ? "Mythic " : "";
            return "the " + exalt + lead + " " + animal;
        }

        // Who rules the realm. Called when the top three changes. The toast
        // names a player and a rank.
        public static void TopArrival(string name, int rank, string title, bool mine)
        {
            // Ranks outside 1 to 3 queue nothing.
            if (rank < 1 || rank > 3) return;
            Color col = rank == 1 ? Art.Hex("ffd34a") : rank == 2 ? Art.Hex("dfe6f2") : Art.Hex("e09a5a");
            // The name is cleaned to at most 64 characters before it is shown.
            string head = Loc.Raw("#" + rank + "  " + ChatText09.Clean(name, 64));
            string line = (string.IsNullOrEmpty(title) ? "" : title + "  ·  ")
                          + (mine ? "you enter " : "has entered ") + World.MapName;
            // A stable key per map, player and rank.
            QueueNotice10("arrival:" + World.Map + ":" + name + ":" + rank,
                        head, line, col, 20, ToastLife, null, (int)World.Map, -1, 15d,
                        rank == 1 ? "legendary" : "ui", rank == 1 ? 0.6f : 0.5f);
        }

        void DrawArrival()
        {
        }

        // ----- Emotes & chat bubbles ------------------------------------------

        public static string EmoteVerb(int id, bool you = false)
        {
            // The id is clamped, so an out-of-range id yields the first or last verb instead of
            // throwing.
            int i = Mathf.Clamp(id, 0, EmoteVerbs.Length - 1);
            return you ? EmoteVerbsYou[i] : EmoteVerbs[i];
        }

        public static void EmoteOverHead(int id)
        {
            // The emote timer starts at EmoteLife and counts down in DrawRemotes.
            myEmote = id; myEmoteT = EmoteLife;
        }

        // An emote pops in with a bounce, bobs gently, then fades out.
        void DrawEmote(Vector2 at, int id, float left)
        {
            if (!Show12(HudPart12.Speech)) return;
            // An id outside the emote tables draws nothing.
            if (id < 0 || id >= EmoteNames.Length) return;
            float age = EmoteLife - left;
            // The scale grows from 0 to 1.25 over NpcPromptOutTime. It then eases back toward 1
            // until age 0.24 and stays at 1 after that.
            float s = age < NpcPromptOutTime ? age / NpcPromptOutTime * 1.25f : age < 0.24f ? 1.25f - (age - NpcPromptOutTime) / NpcPromptOutTime * 0.25f : 1f;
            // Alpha fades out over the last 0.4 seconds of life.
            float a = Mathf.Clamp01(left / 0.4f);
            Color c = Art.Hex(EmoteHex[id]); c.a = a;
            float sz = Mathf.Round(UxSdBar * s);
            float bob = Mathf.Round(Mathf.Sin(age * 3.2f) * 2f);
            // The icon rises 4 pixels per second of age and bobs by up to 2 pixels. Positions are
            // rounded to whole pixels.
            Rect r = new Rect(Mathf.Round(at.x - sz / 2f), Mathf.Round(at.y - 66 - age * 4 - sz / 2f + bob), sz, sz);
            Texture2D tex = EmoteArt21.Frame(id, age);
            // The texture is drawn only on Repaint, with GUI.color tinted for alpha and restored
            // afterwards.
            if (tex && Event.current.type == EventType.Repaint)
            {
                Color p0 = GUI.color; GUI.color = new Color(1, 1, 1, a);
                GUI.DrawTexture(r, tex); GUI.color = p0;
            }
            PixelFont.Draw(r.center.x, r.yMax + 8, EmoteNames[id], 1.5f, c, true);
        }

        bool DrawEmoteBar()
        {
            if (emoteBarT <= 0) return false;
            // The bar closes itself when its timer reaches zero.
            emoteBarT -= GuiDt * 0.5f;
            int n = EmoteNames.Length; float cw = 92, ch = UxCdFeatureTilesH, gap = 10;
            // Example: five emotes give 5 × 92 + 4 × 10 = 500 pixels, centred on the screen.
            float total = n * cw + (n - 1) * gap;
            Rect bar = new Rect(VW / 2f - total / 2f, VH * 0.6f, total, ch);
            // The hover area extends 10 pixels past each side, so the return value stays true near
            // the bar's edges.
            bool over = new Rect(bar.x - 10, bar.y - UxHdAccount, bar.width + 20, bar.height + 40).Contains(mouse);
            PixelFont.Draw(VW / 2f, bar.y - 22, TouchControls.Active ? "TAP AN EMOTE" : "EMOTE  -  CLICK ONE (1 TO 5)", 1.6f, Art.Hex("c8c0d8"), true);
            for (int i = 0; i < n; i++)
            {
                Rect r = new Rect(bar.x + i * (cw + gap), bar.y, cw, ch);
                Color c = Art.Hex(EmoteHex[i]);
                bool hover = r.Contains(mouse);
                Rect(r, new Color(0.04f, 0.035f, 0.07f, hover ? 0.97f : 0.88f));
                Frame(r, hover ? Color.white : c, hover ? 2 : 1);
                Texture2D tex = EmoteArt21.Frame(i, Time.unscaledTime * (hover ? 1.4f : 0.8f) + i * 0.21f);
                if (tex && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(new Rect(Mathf.Round(r.center.x - 32), r.y, UxSdBar, UxSdBar), tex);
                PixelFont.Draw(r.center.x, r.yMax - UxPauseSessionTitle, EmoteNames[i], 1.4f, c, true);
                if (!TouchControls.Active)
                    PixelFont.Draw(r.x + 8, r.y + 6, (i + 1).ToString(), 1.4f, new Color(1, 1, 1, 0.40f));
                if (hover && clicked && clickButton == 0)
                { clicked = false; Net.Emote(i); emoteBarT = 0f; }
            }
            return over;
        }

        // A round, soft-edged bubble. Fixed design size times the camera zoom, so
        // it reads crisp at any zoom and never shrinks with distance.
        void Bubble(Vector2 at, string text, float alpha)
        {
            if (!Show12(HudPart12.Speech)) return;
            Matrix4x4 m = GUI.matrix;
            // The point is moved through the current GUI matrix into screen space. The bubble is
            // then drawn with the identity matrix and a scale of at least 1 taken from the
            // matrix's x scale.
            Vector3 sp = m.MultiplyPoint3x4(new Vector3(at.x, at.y, 0f));
            DrawChatBubble09(new Vector2(sp.x, sp.y), text, alpha, SafeFrame.Frame, TouchControls.Active, Mathf.Max(1f, Mathf.Abs(m.m00)), Matrix4x4.identity);
        }

        void DrawRemotes(Player p)
        {
            foreach (RemotePlayer r in Net.Remotes.Values)
            {
                if (!r) continue;
                float d = (r.Pos - p.Pos).magnitude;
                // Remotes farther than 45 units are skipped. The rest fade from fully visible at
                // 37 units to invisible at 45.
                if (d > 45f) continue;
                Vector2 at = HeroPlateAnchor(r.Pos, r.Rig); if (at.x < -100) continue;
                float fade = Mathf.Clamp01((45f - d) / 8f);
                // Guests get rank 0 and no live-channel badge.
                int elo = r.guest ? 0 : HeroPlateRank(r.accountName, r.leaderboardRank, false);
                Rect plate = Show12(HudPart12.WorldLabels) ? DrawHeroPlate(at, r.heroName, r.level, r.cls, fade, elo, false, r.vip, !r.guest) : new Rect(at.x, at.y - 25f, 0, 0);
                string ch = r.guest ? null : TwitchLink.LiveChannel(r.accountName);
                if (Show12(HudPart12.WorldLabels) && ch != null) LiveBadge(at.x, plate.y - 3f, ch, fade, 1.8f, LiveClicks, TwitchLink.LiveSite(r.accountName));
                if (Show12(HudPart12.WorldLabels))
                {
                    // The health bar is hidden only for a remote that is both safe and at full
                    // health. Its 58-pixel fill scales with the health fraction, and maxHp is
                    // floored at 1 to avoid dividing by zero.
                    if (!r.safe || !(r.hp >= r.maxHp))
                    {
                        Rect bar = new Rect(at.x - UxHdAccount, plate.yMax + 3, 60, 5);
                        Rect(bar, new Color(0, 0, 0, 0.75f * fade));
                        Rect(new Rect(bar.x + 1, bar.y + 1, 58 * Mathf.Clamp01(r.hp / Mathf.Max(1f, r.maxHp)), 3), new Color(0.9f, 0.25f, 0.25f, fade));
                    }
                }
                if (Show12(HudPart12.WorldLabels))
                {
                    if (r.dead) PixelFont.Draw(at.x, plate.yMax + UxSdSep, "FALLEN", 1.5f, new Color(1f, 0.4f, 0.35f, fade), true);
                    DrawDepthsRemotePk(p, r, plate, fade);
                }
                if (r.bubbleT > 0 && !string.IsNullOrEmpty(r.bubble))
                    Bubble(new Vector2(at.x, plate.y - 4), Loc.Raw(r.bubble), Mathf.Clamp01(r.bubbleT) * fade);
                if (r.emoteT > 0)
                {
                    // Emote timers tick at half GuiDt, while the bubble timer below ticks at full
                    // GuiDt.
                    r.emoteT -= GuiDt * 0.5f;
                    DrawEmote(new Vector2(at.x, at.y - 6), r.emote, r.emoteT);
                }
            }
            // While the hero is dead, its own emote is neither drawn nor counted down.
            if (myEmoteT > 0 && !p.dead)
            {
                myEmoteT -= GuiDt * 0.5f;
                Vector2 at = ToGUI(p.Pos + Vector3.up * 2.6f);
                DrawEmote(new Vector2(at.x, at.y - 4), myEmote, myEmoteT);
            }
            if (myBubbleT > 0 && !string.IsNullOrEmpty(myBubble))
            {
                myBubbleT -= GuiDt;
                Vector2 at = ToGUI(p.Pos + Vector3.up * 2.6f);
                Bubble(new Vector2(at.x, at.y - 28), Loc.Raw(myBubble), Mathf.Clamp01(myBubbleT));
            }
        }
    }
}
