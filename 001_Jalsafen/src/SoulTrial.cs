/*
 * Runs a trial in which the current hero is put aside for a prepared Soulreaper or Awakened
 * character who must use each ability once. Begin snapshots or detaches the hero and destroys it;
 * a frame later Arrive creates and dresses the trial body and travels to the trial map. End
 * destroys the trial body, and a frame later Return rebuilds the saved hero or opens the class
 * picker. Ability hooks feed AwakenedCast, Shifted and Done, which record ids in a set that each
 * Begin clears.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>A timed proving ground for the Soulreaper or the Awakened: every
    /// ability is a task to complete. The hero is swapped out for the trial
    /// and restored afterwards. Progress is per-run only.</summary>
    public static class SoulTrial
    {
        /// <summary>
        /// Ids pair by index with TaskText; ActiveTasks and ActiveTaskText pick the pair of arrays
        /// for the trial class.
        /// </summary>
        public static readonly string[] Tasks =
        {
            "harvest", "chain", "gate", "raise", "raise3",
            "shift3", "requiem", "ward"
        };
        public static readonly string[] TaskText =
        {
            "Land a HARVEST - every third scythe blow",
            "Catch a monster with the SOUL CHAIN",
            "Snap back through a SOUL GATE",
            "RAISE a soul as your thrall",
            "Lead 3 thralls at once",
            "SOULSHIFT into 3 different monsters",
            "Unleash the REQUIEM",
            "Steal a soul with the SOUL WARD",
        };

        public static SoulTrialGrounds Grounds;
        /// <summary>
        /// Snapshot of a local hero taken in Begin and used once by Return; hadHero marks whether
        /// one was taken.
        /// </summary>
        static string savedHero;
        static PlayerClass savedClass;
        static MapId savedMap;
        static bool hadHero;
        public static PlayerClass TrialClass { get; private set; } = PlayerClass.Soulreaper;
        public static bool IsAwakened => TrialClass == PlayerClass.Awakened;
        public static readonly string[] AwakenedTasks = { "aw_river", "aw_wave", "aw_step",
            "aw_guardian", "aw_crystal", "aw_vital", "aw_awaken", "aw_fist" };
        public static readonly string[] AwakenedTaskText =
        {
            "Strike with RIVER EDGE", "Release a SPIRIT WAVE", "Blink with THUNDER STEP",
            "Summon the SPIRIT GUARDIAN", "Raise crystals with CRYSTAL CLAP",
            "Enter the VITAL POINT counter stance", "Transform with AWAKEN",
            "Release the FINAL FIST while awakened"
        };
        public static string[] ActiveTasks => IsAwakened ? AwakenedTasks : Tasks;
        public static string[] ActiveTaskText => IsAwakened ? AwakenedTaskText : TaskText;

        /// <summary>
        /// Done adds only ids from the active list, so the count reaching that list's length means
        /// the trial is complete.
        /// </summary>
        public static readonly HashSet<string> done = new HashSet<string>();
        /// <summary>
        /// Distinct enemy kinds shifted into this run, so repeating a kind does not count twice.
        /// </summary>
        static readonly HashSet<int> shiftKinds = new HashSet<int>();
        /// <summary>
        /// Unscaled time of completion, or -1 while unfinished; Begin resets it.
        /// </summary>
        public static float CompletedAt = -1f;

        public static Color TrialColor => IsAwakened ? AwakenedKit.Ki : SoulreaperKit.Teal;

        public static void AwakenedCast(Player actor, int slot)
        {
            // Counts only the local player's own casts, while not a ghost and of the Awakened
            // class, during an Awakened trial.
            if (!Game.Trial || !IsAwakened || !actor || actor != Player.I || actor.ghost || actor.cls != PlayerClass.Awakened) return;
            // Slot 5 counts as the final fist when the kit is already awakened and as the
            // transformation otherwise; unlisted slots count for nothing.
            string id = slot switch
            {
                0 => "aw_river",
                1 => "aw_wave",
                2 => "aw_step",
                3 => "aw_guardian",
                4 => "aw_crystal",
                6 => "aw_vital",
                5 => (actor.kit as AwakenedKit)?.Awakened == true ? "aw_fist" : "aw_awaken",
                _ => null,
            };
            if (id != null) Done(id);
        }

        public static void Done(string id)
        {
            // Ignores ids outside the active list and repeats, since HashSet.Add returns false for
            // an id already present; the sound plays once per new task.
            if (!Game.Trial || System.Array.IndexOf(ActiveTasks, id) < 0 || !done.Add(id)) return;
            var p = Player.I;
            Sfx.Play("levelup", 0.35f, 0.08f);
            // The CompletedAt check keeps the completion burst to once per run.
            if (done.Count == ActiveTasks.Length && CompletedAt < 0f)
            {
                CompletedAt = Time.unscaledTime;
                if (p) SoulFx.Burst(p.Pos, SoulreaperKit.Pale, 3f);
            }
        }

        public static void Shifted(EnemyKind k)
        {
            if (!Game.Trial) return;
            // Awakened trials record kinds too, but Done then drops shift3 because it is not an
            // Awakened task.
            shiftKinds.Add((int)k);
            // The third distinct kind completes the task; later calls reach Done and are ignored
            // as repeats.
            if (shiftKinds.Count >= 3) Done("shift3");
        }

        public static int ShiftCount => shiftKinds.Count;

        /// <summary>Replaces the hero with a trial character of the given class;
        /// End restores them.</summary>
        public static void Begin(PlayerClass c)
        {
            // Refuses to start during a trial, while travelling or without the game instance, and
            // for any other class.
            if (Game.Trial || Game.Traveling || !Game.I)
                return;
            if (c != PlayerClass.Soulreaper && c != PlayerClass.Awakened) return;
            TrialClass = c;
            Game.PendingMigration = false;
            Game.Paused = false;
            done.Clear(); shiftKinds.Clear(); CompletedAt = -1f;
            var p = Player.I;
            // A local snapshot is kept only when signed out; a signed-in hero is saved online
            // instead and returns to the picker afterwards.
            hadHero = p && !Online.SignedIn;
            if (hadHero)
            {
                savedHero = CharSave.ToJson(p);   // snapshot of the hero to restore
                savedClass = p.cls;
                savedMap = World.Map;
            }
            if (Online.SignedIn && Online.CharId > 0)
                Online.SaveChar();                // commit before the swap
            // Object.Destroy completes at the end of the frame, so creating the trial body waits
            // for Arrive.
            if (p) Object.Destroy(p.gameObject);
            Game.AccountHero = false;
            // Set before the swap so Done and the other hooks accept events from the trial body.
            Game.Trial = true;
            // detach the online character so the trial body never saves over it
            if (Online.SignedIn) { Online.CharId = 0; Online.CharName = null; }
            Game.I.StartCoroutine(Arrive(c));
        }

        static System.Collections.IEnumerator Arrive(PlayerClass c)
        {
            yield return null;                    // later Update hooks settle first
            Game.ChooseClass(c);
            var p = Player.I;
            if (!p) yield break;
            Dress(p);
            // Created only if none exists; End destroys it, so each trial gets a fresh one.
            if (!Grounds) Grounds = new GameObject("SoulGarden").AddComponent<SoulTrialGrounds>();
            Game.TravelFree(MapId.HollowcrownNecropolis);
        }

        /// <summary>Level 40 with generated gear; weapon and offhand forced to the
        /// trial class so the hands always match the build.</summary>
        static void Dress(Player p)
        {
            // The change callback is detached during the bulk changes and restored before stats
            // and visuals are rebuilt once.
            p.level = 40; p.xp = 0;
            var cb = p.inv.onChanged;
            p.inv.onChanged = null;
            p.inv.bag.Clear();
            // Weapon, offhand and chest carry class-specific powers; the five other slots get
            // generated items with no power.
            Equip(p, Slot.Weapon, p.cls == PlayerClass.Awakened ? Power.SealedRiftblade : Power.ReapersCrescent);
            Equip(p, Slot.Offhand, p.cls == PlayerClass.Awakened ? Power.HundredBlows : Power.DrownedLantern);
            Equip(p, Slot.Chest, p.cls == PlayerClass.Awakened ? Power.WhiteCaptainHaori : Power.GravewardShroud);
            foreach (var s in new[] { Slot.Helm, Slot.Gloves, Slot.Boots, Slot.Ring, Slot.Amulet })
                Equip(p, s, Power.None);
            p.inv.onChanged = cb;
            p.RecalcStats();
            p.RebuildVisual();
            // Health and energy are filled after RecalcStats so maxHp reflects the new gear.
            p.hp = p.maxHp;
            p.energy = 100f;
        }

        static void Equip(Player p, Slot s, Power pw)
        {
            Item it = null;
            // Rolls up to 12 items, rerolling while the roll is null or a weapon or offhand
            // belongs to another class; other slots take the first non-null roll. Powerless slots
            // roll Rare, powered ones Legendary.
            for (int tries = 0; tries < 12 && (it == null ||
                ((s == Slot.Weapon || s == Slot.Offhand) && it.forClass != p.cls)); tries++)
                it = Loot.Generate(40, pw == Power.None ? Rarity.Rare : Rarity.Legendary, s, pw);
            if (it == null) return;
            if (s == Slot.Weapon || s == Slot.Offhand)
            {
                // Even when every roll missed the class, weapon and offhand are bound to the trial
                // class here.
                it.anyClass = false;                  // forClass carries the line
                it.forClass = p.cls;
            }
            // Soulreaper gear is dyed in three groups: chest and helm, gloves and boots, and
            // everything else.
            if (p.cls == PlayerClass.Soulreaper)
                it.dye = s == Slot.Chest || s == Slot.Helm ? Art.Hex("2f5a5c")
                      : s == Slot.Gloves || s == Slot.Boots ? Art.Hex("3a3e4a")
                      : Art.Hex("5a6c74");
            p.inv.equipped[s] = it;
        }

        public static void End()
        {
            // Cleared first so events during teardown no longer count toward tasks.
            Game.Trial = false;
            if (Grounds) Object.Destroy(Grounds.gameObject);
            var trial = Player.I;
            if (trial) Object.Destroy(trial.gameObject);
            Game.I.StartCoroutine(Return());
        }

        static System.Collections.IEnumerator Return()
        {
            // Waits a frame for the trial body and grounds to be destroyed before another player
            // is created.
            yield return null;
            // Signed-in players always return to the character picker with a refreshed list, since
            // Begin detached their online character.
            if (Online.SignedIn)
            {
                Game.Paused = false;
                Game.ChoosingClass = true;       // back to the character picker
                Online.RefreshChars();
                Game.TravelFree(MapId.LumenVale);
                yield break;
            }
            if (hadHero && !string.IsNullOrEmpty(savedHero))
            {
                // Cleared first so the snapshot is restored only once.
                hadHero = false;
                var d = CharSave.Parse(savedHero);
                // The hero is rebuilt at World.Spawn with the saved class, filled from the
                // snapshot and given full health; the camera then follows it and the game travels
                // to its saved map.
                var np = Player.Create(World.Spawn, savedClass);
                CharSave.Apply(np, d);
                CharSave.RestoreGround(np, false);
                np.RecalcStats();
                np.RebuildVisual();
                np.hp = np.maxHp;
                PixelCamera.I.target = np.transform;
                Game.ChoosingClass = false;
                Game.Paused = false;
                Game.TravelFree(savedMap);
            }
            else
            {
                // Without a snapshot the player chooses a new class in LumenVale.
                Game.Paused = false;
                Game.ChoosingClass = true;
                Game.TravelFree(MapId.LumenVale);
            }
        }
    }
}
