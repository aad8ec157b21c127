using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    // The first journey. Four chapters, each a handful of steps the player can feel
    // making them stronger. Every step is a normal quest underneath, so a veteran with
    // progress already banked simply keeps it.
    //
    // The whole thing is remembered per character, steps arrive as toasts that pull
    // the hero on instead of interrupting them, common rewards are shown honestly and
    // luck arrives as a clearly-labelled bonus, and chapter chests are milestones
    // rather than the only thing the player can win.
    public static class Onboarding
    {
        public enum Goal
        {
            Move, Dummy, Dash, Skill, Gate, Kills, Loot,
            Equip, Level, Flask, Waykeeper, Travel
        }

        public sealed class Step
        {
            public string id;
            public string title;
            public string hint;       // detailed, for the folded panel
            public string touch;      // device-specific action line
            public int chapter;
            public int n;             // count goals
            public int outgrow;       // hero level at which comfortably done
            public Goal goal;
            public GameInput.K[] keys;
            public bool hasTarget;    // world point to point at
            public Vector3 target;
        }

        public static readonly string[] Chapters = { "FIRST STEPS", "BEYOND THE WALLS", "GROW STRONGER", "THE ROAD NORTH" };
        public static readonly string[] Numerals = { "I", "II", "III", "IV" };
        public static readonly Color[] ChapterColor =
            { Art.Hex("ffd34a"), Art.Hex("8ad06a"), Art.Hex("6ab8ff"), Art.Hex("b48cff") };

        public static readonly Rarity[] ChestRarity =
            { Rarity.Magic, Rarity.Rare, Rarity.Rare, Rarity.Legendary };

        // Where the dummies sit and where the world waits, from WorldGen's layout.
        static readonly Vector3 Dummies = new Vector3(-16.6f, 0, -9.5f);
        static readonly Vector3 SouthGate = new Vector3(0, 0, -27f);
        static readonly Vector3 Meadow = new Vector3(0, 0, -52f);
        static readonly Vector3 Lake = new Vector3(50, 0, -52f);
        static readonly Vector3 Woods = new Vector3(62, 0, 10f);
        static readonly Vector3 Heath = new Vector3(-56, 0, -46f);

        public static readonly Step[] Steps =
        {
            S("move", 0, Goal.Move, "Walk around the plaza",
                "Your hero always faces the mouse - move and aim at the same time.",
                "Drag your left thumb anywhere on the left side to walk.",
                new[] { GameInput.K.W, GameInput.K.A, GameInput.K.S, GameInput.K.D }, outgrow: 3),
            S("dummy", 0, Goal.Dummy, "Strike the training dummies",
                "Aim with the mouse and attack. Every hit fills your energy.",
                "Hold ATTACK - it aims at the nearest target by itself.",
                new[] { GameInput.K.Attack }, n: 3, outgrow: 3, target: true, at: Dummies),
            S("dash", 0, Goal.Dash, "Dash",
                "Dash out of danger. Dodge right as a hit lands for a Perfect Dodge.",
                "Tap DASH - you go where your thumb points.",
                new[] { GameInput.K.Space }, outgrow: 3),
            S("skill", 0, Goal.Skill, "Unleash a skill",
                "Your skills have cooldowns. With a full energy bar, hold Shift for a stronger EX version.",
                "Drag a skill button to aim it and release to cast.",
                new[] { GameInput.K.Cast, GameInput.K.Q, GameInput.K.E }, outgrow: 3),
            S("gate", 1, Goal.Gate, "Leave the citadel by the south gate",
                "The citadel is always safe. Monsters roam the meadow beyond the walls.",
                null, target: true, at: SouthGate),
            S("kills", 1, Goal.Kills, "Defeat 5 monsters in Lumen Meadow",
                "Red marks on the ground show where an attack will land - step out of them.",
                null, n: 5, outgrow: 4, target: true, at: Meadow),
            S("loot", 1, Goal.Loot, "Pick up your first loot",
                "Monsters drop gear and gold. The colour of the light beam shows how rare it is.",
                null, outgrow: 4, target: true, at: Meadow),
            S("equip", 1, Goal.Equip, "Equip a new piece of gear",
                "Open the bag and click an item to wear it. Hold Shift over an item to compare.",
                "Tap BAG, then tap an item to wear it.",
                new[] { GameInput.K.I }, outgrow: 5),
            S("level3", 2, Goal.Level, "Reach level 3 by Mirror Lake",
                "Every level makes you stronger and gives a talent point to spend.",
                null, new[] { GameInput.K.T }, n: 3, target: true, at: Lake),
            S("flask", 2, Goal.Flask, "Heal with your flask",
                "The flask refills as you defeat monsters. Drink it before things get close.",
                "Tap the red flask on the left to drink.",
                new[] { GameInput.K.G }, outgrow: 5),
            S("level5", 2, Goal.Level, "Reach level 5 in the Howling Woods",
                "Elites glow and carry extra powers. Rare monsters drop the best loot.",
                null, n: 5, target: true, at: Woods),
            S("level9", 2, Goal.Level, "Reach level 9 on Ashgrey Heath",
                "Frostfang Peaks opens at level 9. Biome events pay big rewards.",
                null, n: 9, target: true, at: Heath),
            S("waykeeper", 3, Goal.Waykeeper, "Return to the Waykeeper",
                "The Waykeeper by the fountain carries heroes between the regions.",
                null, target: true),
            S("travel", 3, Goal.Travel, "Travel to Frostfang Peaks",
                "Talk to the Waykeeper and choose Frostfang Peaks. Your journey goes on.",
                null),
        };

        static Step S(string id, int ch, Goal g, string title, string hint, string touch,
            GameInput.K[] keys = null, int n = 0, int outgrow = 0, bool target = false, Vector3 at = default)
        {
            return new Step
            {
                id = id, chapter = ch, goal = g, title = title, hint = hint,
                touch = touch, keys = keys, n = n, outgrow = outgrow, hasTarget = target, target = at
            };
        }

        // -- state ---------------------------------------------------------

        public static bool Active, Finished;
        public static bool Folded;
        public static int Index;
        public static float StepAt;
        public static float DoneAt = -99f;
        public static int JustDone = -1;
        public static bool AwaitChest;
        public static int ChestChapter = -1;
        public static int Have, Need;

        static string who;
        static Player hero;
        static double played0;
        static int killsAt, bagAt, goldAt, hits;
        static string gearAt;
        static float moveT, flaskAt, dealtAt;
        static bool invSeen;
        static JourneyChest chest;
        static bool chestOpened;

        public static Step Current
        {
            get { return Active && !Finished && Index >= 0 && Index < Steps.Length ? Steps[Index] : null; }
        }

        // -- on-screen cinema ----------------------------------------------
        //
        // Chapter banners and milestones now appear OVER the game - the banner
        // sweeps across the screen and holds still with its art around it, the
        // celebration is a real burst of light and gold on the hero - instead of
        // printing a line of text that was off in a corner of the HUD.

        public sealed class Cine
        {
            public string kicker, title, sub;
            public Color color;
            public float at;
            public bool sounded;
        }

        public sealed class Flyer
        {
            public bool gold;
            public int amount;
            public int baseXp;      // 0 = none; part of it is vocation-scaled when granted
            public float at;
            public bool granted;
            public bool lucky;
        }

        public static readonly Queue<Cine> Cines = new Queue<Cine>();
        public static readonly List<Flyer> Flyers = new List<Flyer>();
        public static void Show(string kicker, string title, string sub, Color c, float delay = 0f)
        {
            Cines.Enqueue(new Cine { kicker = kicker, title = title, sub = sub, color = c, at = Time.unscaledTime + delay });
        }

        // Rewards arrive as they do in a Diablo-style game: gold streams out of
        // the kill and gathers at the hero, and XP climbs their bar. Common
        // rewards never pause the journey, but the exact common payout is shown
        // first, and luck can add an explicitly labelled bonus afterwards.
        const float FlyTime = 0.8f;

        const float DoneHold = 1.5f;
        public static float LuckyAt = -99f;

        static float introDue = -1f, chestDue = -1f;
        static readonly float[] cdSeen = new float[8];

        static string Key { get { return Online.CharId > 0 ? "c" + Online.CharId : "g"; } }

        // Format: index|playtimeAtStart|foldedFlag
        static void Save()
        {
            try
            {
                // The record is kept per character key. A finished journey is saved as index -1,
                // which Adopt reads back as finished. While a chapter's chest is pending, the record
                // stays on the chapter's last step, so a restart in between replays that step and
                // the chest still arrives.
                PlayerPrefs.SetString("ps_ob_" + who,
                    (Finished ? -1 : AwaitChest ? Index - 1 : Index) + "|" + played0.ToString(CultureInfo.InvariantCulture) + "|" +
                    (Folded ? 1 : 0));
                PlayerPrefs.Save();
            }
            catch { }
        }

        static void Adopt(Player p, string key)
        {
            bool sameHero = hero == p && p != null;
            string previousChar = who;
            who = key;
            hero = p;

            // A character reaching the create-character screen is NOT a new
            // journey. Reconnecting signs the account in again and can rebuild the
            // same character object; treating that as switching heroes used to
            // restart the player's progress.
            if (sameHero && previousChar == "g" && key != "g" && Active)
            {
                Save();
                return;
            }

            // The reset has to run before the saved record is read, so a switch to a hero with no
            // record never inherits the previous hero's index, chest or flyers.
            Active = Finished = Folded = AwaitChest = false;
            Index = 0;
            JustDone = ChestChapter = -1;
            chestDue = -1f;
            chest = null;
            Cines.Clear();
            Flyers.Clear();

            string saved = null;
            try { saved = PlayerPrefs.GetString("ps_ob_" + key, ""); } catch { }
            if (!string.IsNullOrEmpty(saved))
            {
                string[] bits = saved.Split('|');
                int idx; double pl;
                if (bits.Length >= 3 && int.TryParse(bits[0], out idx)
                    && double.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pl))
                {
                    // An index outside the step table, including the -1 that Save writes once
                    // finished, means the journey is over. It ends here without calling Begin and
                    // without rewriting the record.
                    if (idx < 0 || idx >= Steps.Length) { Finished = true; return; }
                    Active = true;
                    Index = idx;
                    played0 = pl;
                    Folded = bits[2] == "1";
                    Begin(p, false);
                    return;
                }
            }

            // No record. A hero who has already settled into play is an existing
            // hero - younger than before the journey shipped, but still theirs.
            // Show them ONE thing rather than opening a whole journey over them.
            if (p.level > 2 || World.Map != MapId.LumenVale || p.played > 900)
            {
                Finished = true;
                Save();
                return;
            }

            Active = true;
            Index = 0;
            played0 = p.played;
            // The journey starts folded and without the intro banner when another character on the
            // account has reached level 10.
            Folded = VeteranAccount();
            Save();
            Track("start", p);
            if (!Folded) introDue = Time.unscaledTime + 5f;
            Begin(p, false);
        }

        // Another character on this account has already shown real play. That is
        // the receipt - a brand new account everyone must live through has no prior
        // hero to protect, so the journey opens up for them as before.
        static bool VeteranAccount()
        {
            if (Online.Chars == null) return false;
            foreach (var r in Online.Chars)
                if (r != null && r.id != Online.CharId && r.level >= 10) return true;
            return false;
        }

        static void Begin(Player p, bool announce)
        {
            StepAt = Time.unscaledTime;
            moveT = 0f;
            hits = 0;
            invSeen = false;
            killsAt = Game.Kills;
            bagAt = p.inv.bag.Count;
            goldAt = p.inv.gold;
            gearAt = Gear(p);
            flaskAt = p.flaskUsedAt;
            dealtAt = Session.lastDealtT;
            // These are baseline snapshots taken when a step starts. Met compares against them, so
            // progress made before the step began never counts toward it.
            for (int i = 0; i < cdSeen.Length; i++)
                cdSeen[i] = i < p.abilities.Length && p.abilities[i] != null ? p.abilities[i].cdLeft : 0f;

            // A fresh chapter begins with its banner, an instant after the previous
            // one's chest. Remaining inside an unfinished chapter is silence.
            var s = Current;
            // A chapter banner appears only when the new step's chapter differs from the one
            // before it. Resuming in the middle of a chapter, or calling with announce false,
            // stays silent.
            if (announce && s != null && Index > 0 && Steps[Index - 1].chapter != s.chapter)
                Show("CHAPTER " + Numerals[s.chapter], Chapters[s.chapter], s.title, ChapterColor[s.chapter], 0.3f);
        }

        static string Gear(Player p)
        {
            var b = new StringBuilder();
            // Equipped items are fingerprinted by slot and hash code. The Equip and Loot steps
            // detect a change only by comparing this string with the one taken at Begin.
            foreach (var kv in p.inv.equipped)
                if (kv.Value != null) b.Append((int)kv.Key).Append(':').Append(kv.Value.GetHashCode()).Append(';');
            return b.ToString();
        }

        // -- the watcher ----------------------------------------------------

        public static void Tick(Player p)
        {
            if (Game.Trial || p == null || Game.ChoosingClass || Online.LocalArtReview || Online.Studio) return;

            string key = Key;
            if (key != who || p != hero) Adopt(p, key);
            TickSeal(p);
            TickFlyers(p);

            float now = Time.unscaledTime;
            if (introDue > 0 && now >= introDue && Active && !Finished)
            {
                introDue = -1;
                var first = Current;
                if (first != null)
                    Show("CHAPTER " + Numerals[first.chapter], Chapters[first.chapter],
                         "Your journey begins - every step is rewarded", ChapterColor[first.chapter]);
            }
            if (!Active || Finished || Game.Traveling) return;

            if (chestDue > 0 && now >= chestDue && !p.dead)
            {
                chestDue = -1;
                DropChest(p, ChestChapter);
            }
            if (AwaitChest)
            {
                // There is still a reason to visit: the chest.
                if (chestDue > 0) return;
                // Unity's overloaded bool on an object is false once the chest is destroyed. So a
                // chest that vanished unopened falls through to direct delivery, and the chapter
                // can always finish.
                if (chest && !chestOpened) return;
                if (!chestOpened) GiveChestDirectly(p);
                AwaitChest = false;
                chest = null;
                // Index is already past the end here only after the last chapter's chest. That is
                // the single path that calls Complete.
                if (Index >= Steps.Length) { Complete(p); return; }
                Save();
                Begin(p, true);
                return;
            }

            var s = Current;
            if (s == null) return;

            if (JustDone == Index)
            {
                // A finished step stays on screen for DoneHold, or 0.5 s when it was a cascade,
                // before the index moves on. This lets its flyers and toast play out.
                if (now - DoneAt < (cascading ? 0.5f : DoneHold)) return;
                JustDone = -1;
                int was = s.chapter;
                Index++;
                // Moving past the last step or into a new chapter goes to ChapterDone rather than
                // Begin. The chest then decides when the next chapter starts.
                if (Index >= Steps.Length || Steps[Index].chapter != was)
                {
                    ChapterDone(p, was);
                    return;
                }
                Save();
                Begin(p, true);
                s = Current;
            }

            if (p.dead) return;
            Progress(p, s);
            // Outgrowing a step by level, or leaving Lumen Vale before chapter 3, counts as
            // finishing it. This keeps a hero who skips ahead from being stuck on an early step.
            if (Met(p, s) || (s.outgrow > 0 && p.level >= s.outgrow) || (s.chapter < 3 && World.Map != MapId.LumenVale))
                Achieve(p, s, now);
        }

        // A chapter finishing often finishes a step or two the same moment. Those
        // count, and the one that trips a reward trip the reward - but they do not
        // interrupt the player to say so. Only the last of a run gets announced.
        static bool cascading;

        static readonly float[] Notes = { 1f, 1.1225f, 1.2599f, 1.3348f, 1.4983f };

        static void Achieve(Player p, Step s, float now)
        {
            // A step met within 0.2 s of its start counts as a cascade, for example several Level
            // steps cleared by one level-up. Cascades get a quieter chime, a 0.5 s hold instead of
            // 1.5 s, no glow and no lucky roll.
            cascading = (now - StepAt) < 0.2f;
            JustDone = Index;
            DoneAt = now;
            Track(s.id, p);

            // PaidXp is the scaled figure shown on the flyer. The XP flyer also carries the
            // unscaled base, and TickFlyers grants the base through GainXpFromSource, which
            // applies its own scaling, so the scaling is not applied twice.
            Preview(p, out PaidXp, out PaidGold);
            int baseXp; int baseGold;
            BasePreview(p, out baseXp, out baseGold);
            Flyers.Add(new Flyer { gold = false, amount = PaidXp, baseXp = baseXp, at = now });
            Flyers.Add(new Flyer { gold = true, amount = PaidGold, at = now + 0.12f });
            Lucky = null;
            sinceLucky++;
            if (!cascading)
            {
                // There is a 25% chance per step, but the counter forces a roll on the fourth step
                // without one. Only 55% of rolls double the gold, so a roll can set LuckyAt while
                // Lucky stays null.
                if (UnityEngine.Random.value < 0.25f || sinceLucky >= 4)
                {
                    sinceLucky = 0;
                    LuckyAt = now + 0.35f;
                    if (UnityEngine.Random.value < 0.55f)
                    {
                        Lucky = "LUCKY!  GOLD x2";
                        // The bonus is a second gold flyer of the same amount, landing 0.5 s after
                        // the step, so the player sees the common payout first.
                        Flyers.Add(new Flyer { gold = true, amount = PaidGold, at = now + 0.5f, lucky = true });
                    }
                }
            }

            // Each step is a note higher, within its own chapter.
            int inChapter = 0;
            // The count covers earlier steps of the same chapter, so the pitch restarts at
            // Notes[0] each chapter. Notes is capped at its last entry, so the fourth and fifth
            // steps of chapter 2 share one pitch.
            for (int i = 0; i < Index; i++) if (Steps[i].chapter == s.chapter) inChapter++;
            Sfx.PlayPitch("chime", cascading ? 0.25f : 0.55f, Notes[Mathf.Min(inChapter, Notes.Length - 1)]);
            if (Lucky != null) Sfx.PlayPitch("chime", 0.45f, 2f);
            if (!cascading)
                Fx.Glow(p.Pos + Vector3.up * 1.2f, ChapterColor[s.chapter], 14, 0.5f, 1.4f, 0.12f, 1.2f);
        }

        public static string Lucky;
        static int sinceLucky;

        public static int PaidXp, PaidGold;

        // The step's payout: a share of the next level in XP, scaled for the
        // hero's level and origin, plus a little gold that grows with each step.
        public static void Preview(Player p, out int xp, out int gold)
        {
            BasePreview(p, out xp, out gold);
            xp = (int)Math.Min(int.MaxValue,
                EarlyJourneyBalance01.ScaleInitialOriginXp(EarlyJourneyBalance01.ScaleXp(xp, p.level), MapId.LumenVale, 3));
        }

        static void BasePreview(Player p, out int xp, out int gold)
        {
            var s = Current;
            int ch = s != null ? s.chapter : 0;
            // A step is a sample of the work, not the whole chapter - so each
            // worth well under a level on its own. A level still arrives every
            // one or two steps, and the chapter chest arrives at the END of
            // every chapter, so the total since the last payout is what the
            // player actually notices.
            float frac = ch == 0 ? 0.45f : ch == 1 ? 0.35f : ch == 2 ? 0.25f : 0.3f;
            // The reward has a floor of 10 XP. For example, 200 XP to the next level in chapter 0
            // gives round(200 × 0.45) = 90.
            xp = Mathf.Max(10, Mathf.RoundToInt(p.XpToNext * frac));
            // Gold grows by 4 per step index: step 0 pays 6 and step 13 pays 58.
            gold = 6 + (Index) * 4;
        }
                static void TickFlyers(Player p)
        {
            float now = Time.unscaledTime;
            for (int i = Flyers.Count - 1; i >= 0; i--)
            {
                var f = Flyers[i];
                // The loop walks backwards because RemoveAt shrinks the list. A flyer is granted
                // once, after FlyTime, and removed after 2 s, so it must already be granted by
                // then.
                if (!f.granted && now - f.at >= FlyTime)
                {
                    f.granted = true;
                    if (f.gold)
                    {
                        p.inv.gold += f.amount;
                        Sfx.Play("gold", 0.35f, 0.15f);
                    }
                    else
                    {
                        p.GainXpFromSource(f.baseXp > 0 ? f.baseXp : f.amount, MapId.LumenVale, 3);
                    }
                }
                if (now - f.at > 2f) Flyers.RemoveAt(i);
            }
        }

        static void ChapterDone(Player p, int ch)
        {
            ChestChapter = ch;
            AwaitChest = true;
            chestOpened = false;
            chest = null;
            Save();

            // The celebration is no longer a panel in the corner - it is a
            // banner that sweeps across the screen with the hero at its centre.
            Color c = ChapterColor[ch];
            Sfx.Play("legend", 0.6f, 0.08f);
            if (ch < 3)
            {
                Show("CHAPTER " + Numerals[ch] + " COMPLETE", Chapters[ch],
                     "A chest falls from the sky - walk up to it", c, 0.2f);
                // Chapters 0 to 2 drop their chest 1.6 s after the banner. The final chapter waits
                // 4 s so the later banner, delayed 2.4 s, shows first.
                chestDue = Time.unscaledTime + 1.6f;
            }
            else
            {
                Show("LUMEN VALE", "JOURNEY COMPLETE",
                     "A legendary chest lands beside you", Art.Hex("ffd34a"), 2.4f);
                chestDue = Time.unscaledTime + 4f;
            }
        }

        // The chest lands a few steps in front of the hero, on walkable ground.
        static void DropChest(Player p, int ch)
        {
            BuildChestLoot(p, ch);
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // A forward direction that is almost vertical or zero falls back to Vector3.back, so
            // normalizing it never produces a zero direction.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.back;
            Vector3 spot = World.NearestWalkable(p.Pos + fwd.normalized * 3.2f, 60);
            spot = World.Resolve(spot, 0.7f);
            spot.y = 0f;
            chest = JourneyChest.Drop(spot, ChestRarity[ch], ch, chestItems, chestGolds);
        }

        public static void ChestOpened(JourneyChest c)
        {
            if (Game.Trial || c != chest) return;
            chestOpened = true;

            var rolled = chestItems != null && chestItems.Count > 0 ? chestItems[chestItems.Count - 1] : null;
            // The chest's last rolled item is compared with the rarity the chapter promised. Only
            // a roll above the promise shows the upgrade banner.
            if (rolled != null && (int)rolled.rarity > (int)ChestRarity[Mathf.Clamp(c.chapter, 0, 3)])
                Show("UPGRADED!",
                     rolled.rarity >= Rarity.Legendary ? "LEGENDARY TREASURE"
                     : rolled.rarity == Rarity.Rare ? "RARE TREASURE" : "MAGIC TREASURE",
                     "The chest held more than it promised", rolled.Color, 0.6f);
            Track("chest" + (c.chapter + 1), hero);
        }

        // The fallback, and the path for a chest nobody ever reached: the journey
        // must be completable on its own. Clicking the chest opens it in style; the
        // chapter advances when the player is finished with it, not on a timer.
        // The chest's loot is rolled WHEN IT DROPS and carried on it to the click.
        static List<Item> chestItems;
        static List<int> chestGolds;

        static void GiveChestDirectly(Player p)
        {
            if (chestItems != null)
                foreach (var it in chestItems)
                    if (!p.inv.Add(it)) LootDrop.SpawnItem(p.Pos, it, true, "loot");
            if (chestGolds != null) foreach (var g in chestGolds) p.inv.gold += g;
            Hud.Log("Your chapter chest was delivered to your bag.", Art.Hex("ffd34a"));
        }

        // Honest rewards: the chest drops gear of the rarity the chapter
        // promises, gated by what the class can actually wear.
        static void BuildChestLoot(Player p, int ch)
        {
            // Item level is the hero's level plus one, kept between 1 and 8. For example, a level
            // 9 hero gets item level 8.
            int il = Mathf.Min(Mathf.Max(1, p.level + 1), 8);
            chestItems = new List<Item>();
            chestGolds = new List<int>();
            Item reward;
            switch (ch)
            {
                case 0: reward = ClassItem(p, il, Rarity.Magic, Slot.Weapon); Gold(40, 4); break;
                case 1: reward = ClassItem(p, il, Rarity.Rare, null); Gold(90, 5); break;
                case 2: reward = ClassItem(p, il, Rarity.Rare, Slot.Weapon); Gold(150, 6); break;
                default: reward = ClassItem(p, il, Rarity.Legendary, null); Gold(250, 8); break;
            }
            chestItems.Add(reward);
        }

        static void Gold(int total, int piles)
        {
            // The total is split by integer division into equal piles of at least 1. For example,
            // 250 in 8 piles gives 8 × 31 = 248.
            for (int i = 0; i < piles; i++) chestGolds.Add(Mathf.Max(1, total / piles));
        }

        static Item ClassItem(Player p, int il, Rarity r, Slot? slot)
        {
            Item it = null;
            // The loop tries up to 12 rolls to find an item the class can use. If none fits, the
            // last roll is returned anyway.
            for (int i = 0; i < 12; i++)
            {
                it = Loot.Generate(il, r, slot, Power.None);
                if (it.CanUse(p.cls)) break;
            }
            return it;
        }

        static void Complete(Player p)
        {
            Finished = true;
            Save();
            Track("done", p);
            Sfx.Play("legend", 0.7f, 0.08f);
            Fx.Glow(p.Pos + Vector3.up, ChapterColor[3], 60, 1.2f, 3f, 0.12f, 1.2f);
            Show("WHAT COMES NEXT", "EARN THE RENOWN OF " + World.MapName.ToUpperInvariant(),
                 "Every region has 5 Renown stars (top left) - each one makes you stronger everywhere",
                 Art.Hex("ffd34a"), DoneHold);
            Hud.Log("First journey complete. Next: the Renown stars of every region.", Art.Hex("ffd34a"));
        }

        static void Progress(Player p, Step s)
        {
            Have = 0; Need = 0;
            switch (s.goal)
            {
                case Goal.Dummy: Have = Mathf.Min(hits, s.n); Need = s.n; break;
                case Goal.Kills: Have = Mathf.Clamp(Game.Kills - killsAt, 0, s.n); Need = s.n; break;
                case Goal.Level: Have = Mathf.Min(p.level, s.n); Need = s.n; break;
            }
        }

        static bool Met(Player p, Step s)
        {
            switch (s.goal)
            {
                case Goal.Move:
                    if (GameInput.Move.sqrMagnitude > 0.1f) moveT += Time.unscaledDeltaTime;
                    return moveT > 1.4f;
                case Goal.Dummy:
                    if (Session.lastDealtT != dealtAt)
                    {
                        dealtAt = Session.lastDealtT;
                        if ((p.Pos - Dummies).sqrMagnitude < 14f * 14f) hits++;
                    }
                    return hits >= s.n;
                case Goal.Dash:
                    return p.IsDashing;
                case Goal.Skill:
                {
                    // Slots 0 and 2 are not skills. A cooldown visibly ticking up is
                    // the cast, in loadouts where the cast is mapped to mouse 1
                    // rather than a skill button.
                    bool cast = false;
                    foreach (int i in new[] { 1, 3, 4, 5 })
                    {
                        if (i >= p.abilities.Length || p.abilities[i] == null) continue;
                        float cd = p.abilities[i].cdLeft;
                        // The check needs a rise of more than 0.05 s over the last seen cooldown,
                        // because a cooldown that only counts down never signals a cast.
                        if (cd > cdSeen[i] + 0.05f) cast = true;
                        cdSeen[i] = cd;
                    }
                    return cast || (p.IsCasting && p.CurrentSlot != 0 && p.CurrentSlot != 2);
                }
                case Goal.Gate:
                    return !World.InSafeZone(p.Pos);
                case Goal.Kills:
                    return Game.Kills - killsAt >= s.n;
                case Goal.Loot:
                    // Gold still in flight is added to the baseline. Otherwise the step's own
                    // reward landing would count as loot being picked up.
                    return p.inv.bag.Count > bagAt || p.inv.gold > goldAt + Mathf.Max(0, PendingGold()) || Gear(p) != gearAt;
                case Goal.Equip:
                {
                    // Wearing is the goal, so finishing by merely OPENING the bag to
                    // look is not enough: the panel has to open AND close.
                    bool open = Hud.I && Hud.I.invOpen;
                    if (open) invSeen = true;
                    return Gear(p) != gearAt || (invSeen && !open);
                }
                case Goal.Level:
                    return p.level >= s.n;
                case Goal.Flask:
                    return p.flaskUsedAt != flaskAt && p.flaskUsedAt > 0;
                case Goal.Waykeeper:
                    return World.Map != MapId.LumenVale || (p.Pos - World.Waystone).sqrMagnitude < 6f * 6f;
                case Goal.Travel:
                    return World.Map != MapId.LumenVale;
            }
            return false;
        }

        static int PendingGold()
        {
            int g = 0;
            foreach (var f in Flyers) if (f.gold) g += f.amount;
            return g;
        }

        // -- pointing ----------------------------------------------------------

        // Where the hero should head, and nothing while the current step is done.
        public static bool Target(Player p, out Vector3 at)
        {
            at = Vector3.zero;
            // The chest outranks the compass: opening it is how the chapter ends.
            if (AwaitChest && chest && !chestOpened) { at = chest.Ground; return true; }
            var s = Current;
            // Nothing is pointed at while the step's done hold plays, or while a chest is due but
            // not yet landed.
            if (s == null || AwaitChest || JustDone == Index) return false;
            if (World.Map != MapId.LumenVale || WorldGen.InDungeon(p.Pos)) return false;
            if (s.goal == Goal.Waykeeper || s.goal == Goal.Travel) { at = World.Waystone; return true; }
            if (s.goal == Goal.Loot)
            {
                // Nearby drops are rescanned at most every 0.5 s, within a 30-unit radius. Between
                // scans the last result is kept.
                if (Time.unscaledTime > lootScan)
                {
                    lootScan = Time.unscaledTime + 0.5f;
                    lootSeen = false;
                    float best = 30f * 30f;
                    foreach (var d in LootDrop.All)
                    {
                        if (!d) continue;
                        float dd = (d.transform.position - p.Pos).sqrMagnitude;
                        if (dd < best) { best = dd; lootAt = d.transform.position; lootSeen = true; }
                    }
                }
                if (lootSeen) { at = lootAt; return true; }
            }
            if (!s.hasTarget) return false;
            at = s.target;
            return true;
        }

        static float lootScan;
        static Vector3 lootAt;
        static bool lootSeen;

        public static int StepsToChest()
        {
            var s = Current;
            if (s == null || AwaitChest) return 0;
            int n = 0;
            for (int i = Index; i < Steps.Length && Steps[i].chapter == s.chapter; i++) n++;
            // The count includes the current step, minus one while that step is holding as done.
            return n - (JustDone == Index ? 1 : 0);
        }

        public static void SetFolded(bool f)
        {
            if (Folded == f) return;
            Folded = f;
            Save();
            if (f && hero) Track("fold", hero);
        }

        // -- the Taoist ---------------------------------------------------------

        public const int TaoistLevel = 50;

        // Final level of the account's most-played hero - local when it is the one
        // being played (the same way the roster line above is).
        public static int BestHeroLevel()
        {
            int best = 0;
            if (Online.Chars != null)
                foreach (var r in Online.Chars)
                    if (r != null) best = Mathf.Max(best, r.level);
            if (Online.SignedIn && Online.CharId > 0 && Player.I != null)
                best = Mathf.Max(best, Player.I.level);
            return best;
        }

        // Real progress earns the class for every account; a VIP entitlement
        // opens it early.
        public static bool TaoistOpen { get { return Online.SignedIn && (BestHeroLevel() >= TaoistLevel || Entitlements.Vip); } }

        static string sealAccount;
        static bool sealWasOpen, sealSeenSent, sealClickSent;

        // The moment the account first crosses the line earns a sound and a line of
        // chat - one of the rare rewards worth a fanfare, not a thirtieth ching.
        static void TickSeal(Player p)
        {
            if (!Online.SignedIn || Online.CharId <= 0 || Online.Chars == null) return;
            string name = (Online.UserName ?? "").ToLowerInvariant();
            // The first tick for an account only records whether it was already open, so heroes
            // who crossed level 50 earlier get no fanfare. After that the check looks at the
            // current hero's level alone.
            if (name != sealAccount) { sealAccount = name; sealWasOpen = BestHeroLevel() >= TaoistLevel; return; }
            if (sealWasOpen || p.level < TaoistLevel) return;
            sealWasOpen = true;
            Track("tao_unlock", p);
            Sfx.Play("legend", FlyTime, 0.08f);
            Show("A NEW CLASS AWAKENS", "THE TAOIST",
                 "Frost, storm and flame answer you now - forge a Taoist from the hero screen",
                 Art.Hex("6ac8ff"), 1.4f);
            Hud.Log("The Taoist is unlocked: create one from the hero screen.", Art.Hex("6ac8ff"));
        }
        public static void SealSeen()
        { if (sealSeenSent) return; sealSeenSent = true; Track("tao_seen", null); }
        public static void SealClicked()
        { if (sealClickSent) return; sealClickSent = true; Track("tao_click", null); }
        public static void TaoistCreated() { Track("tao_create", null); }

        // The server stores only device identifiers shaped like this, so the value
        // falls back to unknown rather than sending high-entropy telemetry.
        internal static string TelemetryDevice
        {
            get
            {
                string d = Device;
                // Only 16 to 32 lowercase hex characters are sent. Anything else becomes empty,
                // and Track then sends nothing.
                if (string.IsNullOrEmpty(d) || d.Length < 16 || d.Length > 32) return "";
                for (int i = 0; i < d.Length; i++)
                {
                    char c = d[i];
                    if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return "";
                }
                return d;
            }
        }

        static string device;
        static string Device
        {
            get
            {
                if (device != null) return device;
                try
                {
                    device = PlayerPrefs.GetString("ps_dev", "");
                    // A stored ID shorter than 16 characters, including an empty one, is replaced
                    // with 24 random hex characters and saved.
                    if (device.Length < 16)
                    {
                        var b = new StringBuilder();
                        const string hex = "0123456789abcdef";
                        for (int i = 0; i < 24; i++) b.Append(hex[UnityEngine.Random.Range(0, 16)]);
                        device = b.ToString();
                        PlayerPrefs.SetString("ps_dev", device);
                        PlayerPrefs.Save();
                    }
                }
                catch { device = ""; }
                return device;
            }
        }

        // Each step is recorded once, best effort, so the server holds counts per
        // step - where people start, where they stop. It never blocks or fails play.
        static void Track(string step, Player p)
        {
            if (Application.isEditor || Debug.isDebugBuild || Online.LocalArtReview || !Online.I) return;
            try
            {
                // This is a local once-per-step flag per install. It is set before sending, so a
                // failed post is never retried.
                if (PlayerPrefs.GetInt("ps_obt_" + step, 0) == 1) return;
                PlayerPrefs.SetInt("ps_obt_" + step, 1);
                PlayerPrefs.Save();
            }
            catch { }
            if (string.IsNullOrEmpty(Device)) return;

            // Time is counted in played seconds since the journey began, never below 0. Without a
            // hero, level 1 and an empty class are reported.
            int t = p ? Mathf.Max(0, (int)(p.played - played0)) : 0;
            string cls = p ? p.cls.ToString() : "";
            int lv = p ? p.level : 1;
            Online.I.StartCoroutine(Post("{\"d\":\"" + Device + "\",\"s\":\"" + step + "\",\"c\":\"" + cls +
                "\",\"t\":" + t + ",\"lv\":" + lv + "}"));
        }

        static IEnumerator Post(string body)
        {
            var req = new UnityWebRequest(Online.BaseUrl + "/api/onboard", "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            if (Online.SignedIn) req.SetRequestHeader("Authorization", "Bearer " + Online.Token);
            req.timeout = 8;
            // Disposal waits until the request has finished. The response is ignored.
            using (req) yield return req.SendWebRequest();
        }
    }
}
