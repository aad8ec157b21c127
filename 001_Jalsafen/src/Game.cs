/*
 * Runs the game's top-level flow: one Game component is created before the first scene, builds the
 * starting map, and then handles hero selection, saved-character entry, guest-to-account
 * migration, map travel and contract bookkeeping through static entry points. Every map change
 * goes through LoadMap, which tears down the old map's objects and per-region systems before
 * generating and baking the new one; TravelRoutine wraps that rebuild in a fade. Contracts live in
 * the shared static Quests list: kills, rifts and boss kills advance them through Progress,
 * Complete either pays them or parks them until the server confirms, and Update later swaps
 * finished ones for new ones. The Qa methods set up test scenes and do nothing outside debug
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    /// <summary>Orchestrates maps, travel, and quests/bounties.</summary>
    public class Game : MonoBehaviour
    {
        /// <summary>
        /// Set to the component in Awake; Travel, TravelFree and EnterCharacter return early while
        /// it is null, and ForgetAccountHero needs it to run its coroutine.
        /// </summary>
        public static Game I;
        /// <summary>
        /// Awake and every hero entry path reset these; Update holds back the per-hero ticks and
        /// the autosave while ChoosingClass is true.
        /// </summary>
        public static bool Paused, ChoosingClass = true;
        /// <summary>
        /// While Trial is set, Update skips all world ticks, ChooseClass with a hero ends the
        /// trial, and MigrateGuest and SwitchCharacter end it instead of going on; EnterCharacter
        /// clears it.
        /// </summary>
        public static bool Trial;
        /// <summary>
        /// True for the whole of TravelRoutine, from the fade-out to the end of the fade-in; Travel
        /// and TravelFree calls made in that time are dropped.
        /// </summary>
        public static bool Traveling;
        /// <summary>
        /// Raised by every OnEnemyKilled call, Shards and Totems included, and zeroed in Awake.
        /// </summary>
        public static int Kills;
        /// <summary>
        /// Cleared by every exit of MigrateGuest and by EnterCharacter and ForgetAccountHero;
        /// nothing in this class sets it true.
        /// </summary>
        public static bool PendingMigration;
        /// <summary>
        /// True only after EnterCharacter with a positive row id or after a successful
        /// MigrateGuest; MigrateGuest refuses a hero that already has it, and ForgetAccountHero
        /// destroys the hero only when it is set.
        /// </summary>
        public static bool AccountHero;

        /// <summary>
        /// One contract entry in Quests. The fields from balanceVersion down are filled only by
        /// FutureContract, for maps that EarlyJourneyBalance01 includes, and are rewritten by
        /// AcceptContractPolicy when the server confirms. A quest left at balanceVersion 0 pays its
        /// own xp and gold and drops an item one level above the hero.
        /// </summary>
        public class Quest
        {
            /// <summary>
            /// activityId is a new GUID in 32-hex-digit "N" form for each quest; it matches server
            /// confirmations and tags the reward drop. Only KillKind reads enemy, and the other
            /// kinds are built with Slime there.
            /// </summary>
            public string title; public string activityId; public QuestKind kind; public EnemyKind enemy;
            /// <summary>
            /// progress counts up toward goal; done marks a paid quest that CycleQuests will
            /// replace.
            /// </summary>
            public int goal, progress, xp, gold; public bool done;
            public Rarity reward;
            public string rewardText;
            /// <summary>
            /// 0 for an unversioned quest, and 2 or 3 for a versioned contract (3 only for
            /// contracts sourced in LumenVale); VersionedContract tests for exactly those two
            /// values.
            /// </summary>
            public int balanceVersion;
            public int sourceLevel;
            public int createdLevel;
            /// <summary>
            /// Item level of the reward drop for versioned contracts; unversioned ones use the
            /// hero's level + 1 at payout time.
            /// </summary>
            public int rewardLevel;
            /// <summary>
            /// The unscaled base XP given to FutureContract, kept so that AcceptContractPolicy can
            /// recompute the expected XP for the confirmed created level.
            /// </summary>
            public int balanceBaseXp;
            public MapId sourceMap;
            /// <summary>
            /// balanceConfirmed gates payment. balanceRegistered marks a contract the server has
            /// already accepted, so PrepareContractRegistration leaves it alone. rewardPending
            /// marks a contract that reached its goal while unconfirmed; it is paid as soon as
            /// confirmation arrives.
            /// </summary>
            public bool balanceConfirmed;
            public bool balanceRegistered;
            public bool rewardPending;
            /// <summary>
            /// Set only for the three opening contracts from SetupQuests; it lets a version-3 kill
            /// contract keep its item reward.
            /// </summary>
            public bool startingContract;
            /// <summary>
            /// ContractItemCount lowers this to 0 only for version-3 kill contracts that are not
            /// starting contracts; every other path leaves one item.
            /// </summary>
            public int rewardItems = 1;
        }
        /// <summary>
        /// Each kind has one caller that advances it: KillAny, KillKind, Elite and Rare through
        /// OnEnemyKilled, Boss through OnBossKilled, and Rift through OnRiftClosed.
        /// </summary>
        public enum QuestKind { KillAny, KillKind, Elite, Rift, Boss, Rare }

        /// <summary>The dust tint of the current map's biome, with a fallback
        /// while no biome is built.</summary>
        public static UnityEngine.Color CurrentMapDust
        {
            // The fallback is a pale sand colour at 0.7 alpha, returned whenever WorldGen.B is
            // null.
            get { return WorldGen.B == null ? new UnityEngine.Color(0.82f, 0.76f, 0.62f, 0.7f) : WorldGen.B.dust; }
        }
        /// <summary>
        /// Shared static list. SetupQuests fills it with three entries, and every later change
        /// replaces entries in place (CycleQuests, LocalizeBounties), so its count and the index
        /// Complete passes to the loot scope stay stable.
        /// </summary>
        public static readonly List<Quest> Quests = new List<Quest>();

        /// <summary>
        /// Seconds until CycleQuests runs. Complete sets it back to 3 on each payout, so payouts
        /// that land close together are cycled in a single pass.
        /// </summary>
        float questRewardDelay;
        /// <summary>
        /// Only ever rises; NewQuest uses its remainder modulo 5 to rotate the quest types.
        /// </summary>
        int questCounter;
        static GameObject qaElementals;

        /// <summary>
        /// Creates the Game before the first scene loads, unless one already
        /// exists there.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // If a scene already placed the MonoBehaviour, let it retain ownership.
            if (UnityEngine.Object.FindAnyObjectByType<Game>() != null) return;

            // Disable any cameras, directional lights, volumes and listeners
            // already in the scene, so only the game's own world is rendered.
            var legacyCameras = UnityEngine.Object.FindObjectsByType<UnityEngine.Camera>();
            for (int i = 0; i < legacyCameras.Length; i++) legacyCameras[i].gameObject.SetActive(false);
            var lights = UnityEngine.Object.FindObjectsByType<UnityEngine.Light>();
            for (int i = 0; i < lights.Length; i++) if (lights[i].type == UnityEngine.LightType.Directional) lights[i].gameObject.SetActive(false);
            var volumes = UnityEngine.Object.FindObjectsByType<UnityEngine.Rendering.Volume>();
            for (int i = 0; i < volumes.Length; i++) volumes[i].gameObject.SetActive(false);
            var listeners = UnityEngine.Object.FindObjectsByType<UnityEngine.AudioListener>();
            // Listeners are disabled as components rather than by deactivating their objects, so
            // any other components on those objects stay active.
            for (int i = 0; i < listeners.Length; i++) listeners[i].enabled = false;

            // The intro runs first, then creates the game object.
            StudioIntro21.Begin(() => new GameObject("JALSAFEN_Game").AddComponent<Game>());
        }

        void Awake()
        {
            I = this;
            GameInput.SetApplicationFocus(Application.isFocused);
            GameInput.SetApplicationPaused(false);
            // These statics are reset here as well as in their initializers, because static values
            // outlive any single Game instance.
            Paused = false; Kills = 0; ChoosingClass = true; Traveling = false;
            // Web and touch builds leave the frame rate to the platform.
            if (Application.platform == RuntimePlatform.WebGLPlayer || TouchControls.Active) Application.targetFrameRate = -1; else Application.targetFrameRate = 144;
            // The static registries are emptied before any map is built, so entries from an
            // earlier Game cannot reach LoadMap's teardown or the new map.
            Unit.All.Clear(); Projectile.All.Clear(); LootDrop.All.Clear(); DayNight.Torches.Clear(); GroundField.All.Clear();
            Fx.Init(); Sfx.Init(gameObject);
            Online.Boot(); Net.Boot();
            gameObject.AddComponent<DayNight>();
            // Create the pixel camera BEFORE the first map builds.
            var camGo = new GameObject("PixelCamera");
            camGo.AddComponent<PixelCamera>();
            gameObject.AddComponent<Hud>();
            // The game always opens in LumenVale. No hero exists yet, so LoadMap only builds the
            // world; ChooseClass or EnterCharacter creates the hero later.
            LoadMap(MapId.LumenVale);
            // With no hero to follow, the camera is snapped to a point 4 units along +z from the
            // spawn.
            PixelCamera.I.SnapTo(World.Spawn + new Vector3(0f, 0f, 4f));
            // SetupQuests runs after LoadMap; with no hero yet, its contracts are built at level
            // 1.
            SetupQuests();
            if (Online.LocalArtReview) gameObject.AddComponent<LocalArtReview>();
            // Batch, art-review and studio runs skip Discord presence.
            if (!Application.isBatchMode && !Online.LocalArtReview && !Online.Studio) gameObject.AddComponent<DiscordRichPresence>();
        }

        /// <summary>
        /// Handles a class pick in one of three ways. During a trial with a hero, it only ends the
        /// trial. With no hero, it creates one at the spawn, points the camera at it, greets it
        /// outside a trial and applies the debug URL options. With a hero, it changes that hero's
        /// class in place, unpauses and shows a class banner.
        /// </summary>
        public static void ChooseClass(PlayerClass c)
        {
            // During a trial with a hero present, choosing ends the trial.
            if (Trial && Player.I)
            {
                SoulTrial.End(); return;
            }
            Sfx.Play("levelup", 0.6f);
            if (!Player.I)
            {
                var p = Player.Create(World.Spawn, c);
                PixelCamera.I.target = p.transform;
                PixelCamera.I.SnapTo(p.transform.position);
                // Clearing ChoosingClass lets Update start the hero's per-frame ticks on the next
                // frame.
                ChoosingClass = false;
                MetaTrialTelemetry.GuestCreated(p);
                // A trial hero gets no banner and no tutorial lines.
                if (!Trial)
                {
                    Hud.ProgressBanner("DRARIRA", p.kit.Title, Art.Hex("ffe08a"), null);
                    Hud.Log("Welcome to the Jalsafen Citadel, " + p.kit.Title + ".", Art.Hex("8ff3ff"));
                    Hud.Log("Try your skills on the training dummies (south-west of the plaza).", Color.white);
                    Hud.Log("The Waystone south of the fountain travels to Frostfang Peaks and Emberfall Caldera.", Color.white);
                }
                // Only a newly created hero gets the debug URL options; changing the class of an
                // existing hero skips them.
                QaJump(p);
                return;
            }
            Player.I.SetClass(c);
            ChoosingClass = false;
            Paused = false;
            Fx.Glow(Player.I.Pos, Art.Hex("ffe08a"), 40, 1f, 3f);
            ImpactFlash.Spawn(Player.I.Pos + Vector3.up, Art.Hex("ffe08a"), 2.5f, 0.3f, true);
            Hud.ProgressBanner(Player.I.kit.Title.ToUpper(), Player.I.kit.Role, Art.Hex("ffe08a"), null);
        }

        /// <summary>Play as a specific character (used for logged-in players).</summary>
        public static void EnterCharacter(Online.CharRow row)
        {
            // Does nothing when the Game or the row is missing. A null parse alone is not fatal:
            // when CharSave.Readable accepts the data, d stays null and the row is played as a
            // brand-new hero. Only data that neither parses nor reads counts as a failed load.
            if (I == null || row == null) return;
            var d = CharSave.Parse(row.data);
            if (d == null && !CharSave.Readable(row.data))
            {
                // Corrupt or newer-than-this-build data: refuse to play on top of
                // it. Do NOT wipe Online.CharId, do NOT create a replacement.
                Debug.LogWarning("[Jalsafen] hero " + row.id + ": save could not be read, left untouched");
                Hud.Banner("LOAD FAILED",
                    "This hero could not be loaded. Nothing was changed. Try again, or contact us on Discord.",
                    Art.Hex("ff9a5a"));
                return;
            }
            // Entering a saved hero ends trial mode before anything else changes.
            Trial = false;
            PlayerClass cls;
            // A class name that is not a PlayerClass member falls back to Ranger.
            if (!Enum.TryParse(row.cls, out cls)) cls = PlayerClass.Ranger;
            // Without save data the hero starts in the first town.
            var map = d != null ? (MapId)CharSave.MapOf(d) : MapId.LumenVale;
            // CharId and CharName are set before the map load and hero setup, so the SaveChar call
            // at the end of this method and later autosaves go to this row.
            Online.CharId = row.id;
            Online.CharName = row.name;

            // Hero switching must not leave another character's loot loose.
            if (Player.I)
            {
                // Only drops whose items are in the outgoing hero's lastLost list are destroyed;
                // other loot on the ground stays.
                foreach (var drop in LootDrop.All.ToArray())
                    if (drop && drop.item != null && Player.I.lastLost.Contains(drop.item))
                        UnityEngine.Object.Destroy(drop.gameObject);
                Player.I.lastLost.Clear(); Player.I.deathDrops.Clear();
            }

            // The map is rebuilt when the saved map differs from the current one, and also
            // whenever no hero exists, even if the map is the same.
            if (World.Map != map || !Player.I) I.LoadMap(map);
            var p = Player.I;
            // With no hero, a new one is created at the spawn. Otherwise the existing object is
            // reused: revived if dead, moved to the spawn, stopped, and given the row's class.
            if (!p)
            {
                p = Player.Create(World.Spawn, cls);
                PixelCamera.I.target = p.transform;
            }
            else
            {
                if (p.dead) p.Respawn();
                p.transform.position = World.Spawn;
                p.vel = Vector3.zero;
                if (d == null) ResetHero(p);
                p.SetClass(cls);
            }
            // Streaks from the previous hero are zeroed before the save data is applied.
            p.streak = 0; p.bestStreak = 0;
            Feats.WardenBy = null; // any kill attribution belonged to the previous hero
            // CharSave.Apply fills the hero from the save. With no save, the hero is reset to a
            // level-1 hero of the chosen class at full health, with no cosmetics or gear sets.
            if (d != null) CharSave.Apply(p, d);
            else
            {
                ResetHero(p);
                p.SetClass(cls);
                p.hp = p.maxHp;
                // A new hero has no cosmetic save either; clear what a previous
                // hero may have worn.
                Wardrobe.Load(p, null, null);
                GearSets.Load(p, null, null);
            }

            // Only real heroes (positive ids) count as linked to an account.
            AccountHero = row.id > 0;

            p.displayName = row.name;
            // A short invulnerability window covers the arrival.
            p.invuln = 2f;
            string note = null;
            int offlineLost = 0;
            // A saved position is used only when the save has one. A safe position is restored
            // silently. An unsafe one is restored with a warning if the row was updated less than
            // 86,400,000 ms (24 hours) ago. Otherwise the hero stays at World.Spawn and loses a
            // tenth of its gold by integer division: 1,234 gold costs 123 and leaves 1,111, while
            // 9 gold costs nothing.
            if (d != null && d.hasPos)
            {
                // The age is the current UTC Unix time in milliseconds minus row.updated, so
                // row.updated must be in the same unit.
                long age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - row.updated;
                var at = new Vector3(d.px, 0f, d.pz);
                // The saved point is moved to the nearest walkable spot and then passed through
                // World.Resolve with the hero's radius.
                if (d.safe) p.transform.position = World.Resolve(World.NearestWalkable(at), p.radius);
                else if (age < 86400000L)
                {
                    p.transform.position = World.Resolve(World.NearestWalkable(at), p.radius);
                    note = "You wake where you left off. The wilds were not kind while you were away.";
                }
                else
                {
                    int pen = p.inv.gold / 10;
                    p.inv.gold -= pen;
                    offlineLost = pen;
                    note = "You were away from the city for over a day and the wilds claimed you" +
                        (pen > 0 ? " (-" + pen + " gold)" : "") + ". You rise again at the waystone.";
                }
            }
            // Put the hero's saved loot back on the ground.
            CharSave.RestoreGround(p, true);
            // The camera snaps only after every position branch above has chosen the final spot.
            PixelCamera.I.SnapTo(p.transform.position);
            ChoosingClass = false;
            Paused = false;
            PendingMigration = false;
            Session.Restart(p);
            if (Hud.I) Hud.I.HeroChanged();
            if (offlineLost > 0) Telemetry.Record("gold_sink", offlineLost, "offline_timeout");
            // Restarts the 20-second autosave countdown, so the first autosave comes a full
            // interval after entry.
            autosaveT = 20f;
            Sfx.Play("levelup", 0.6f);
            Fx.Glow(p.Pos, Art.Hex("8ff3ff"), 40, 1f, 3f);
            ImpactFlash.Spawn(p.Pos + Vector3.up, Art.Hex("8ff3ff"), 2.5f, 0.3f, true);
            // fresh means the row had no parsable save; it picks the banner wording and triggers
            // an immediate save below.
            bool fresh = d == null;
            // Character names are user-supplied - never a format template.
            Hud.ProgressBanner(Loc.Raw(row.name.ToUpper()),
                fresh ? "A new legend begins - " + p.kit.Title
                      : "Welcome back - Level " + p.level + " " + p.kit.Title,
                Art.Hex("ffe08a"), null);
            // Loc.T translates only the fixed phrases; the user's name is joined in untranslated
            // and the whole line is passed through Loc.Raw.
            Hud.Log(Loc.Raw(fresh
                ? Loc.T("Welcome to ") + Loc.T(World.SafeName) + ", " + row.name + "."
                : row.name + Loc.T(" returns to ") + Loc.T(World.MapName) + "."), Art.Hex("8ff3ff"));
            if (note != null) Hud.Log(note, Art.Hex("ffb08a"));
            // Only a fresh hero saves at once, so the new row gets data; a loaded hero waits for
            // the autosave.
            if (fresh) Online.SaveChar();
            Online.Submit("level", p.level);
        }

        /// <summary>
        /// Forgets the account-linked hero entirely (and erases its loot on the
        /// ground) so the next name/class choice creates a brand-new character.
        /// </summary>
        public static void ForgetAccountHero()
        {
            // The flag is cleared on every path, but the hero is destroyed only when it was
            // account-linked and exists.
            var p = Player.I;
            if (!AccountHero || !p) { AccountHero = false; return; }
            AccountHero = false;
            // As in EnterCharacter, only drops holding items from the hero's lastLost list are
            // destroyed.
            foreach (var drop in LootDrop.All.ToArray())
                if (drop && drop.item != null && p.lastLost.Contains(drop.item))
                    UnityEngine.Object.Destroy(drop.gameObject);
            p.lastLost.Clear(); p.deathDrops.Clear();
            // Remove the hero now so the next class choice cannot restore it.
            UnityEngine.Object.Destroy(p.gameObject);
            // Returning to the class screen means the next pick goes through ChooseClass's no-hero
            // path and creates a new hero.
            ChoosingClass = true; Paused = false; PendingMigration = false;
            // BackToTown runs as a coroutine on the Game, so it is skipped when no Game exists.
            if (I) I.StartCoroutine(I.BackToTown());
        }

        System.Collections.IEnumerator BackToTown()
        {
            yield return null; // let the hero's Destroy land first
            // Travel back skips the level check, and happens only when the world is not already
            // LumenVale and no new hero has appeared in the waiting frame.
            if (World.Map != MapId.LumenVale && !Player.I) TravelFree(MapId.LumenVale);
        }

        /// <summary> Clears a hero's entire save payload, leaving a true level-1.
        /// The inventory change hook stays suppressed while it runs. </summary>
        static void ResetHero(Player p)
        {
            var reg = p.inv.onChanged;
            p.inv.onChanged = null;
            p.inv.bag.Clear(); p.inv.stash.Clear(); p.inv.equipped.Clear(); p.inv.gold = 0;
            for (int i = 0; i < p.talents.Length; i++) p.talents[i] = -1;
            // Only the first 24 renown entries are zeroed; both arrays must hold at least that
            // many.
            for (int i = 0; i < 24; i++) { p.renownKills[i] = 0; p.renownFlags[i] = 0; }
            p.feats = 0; p.featsSeeded = true;
            p.curios = 0;
            // Loot pity and the shared-loot binding go back to zero and empty values for this
            // hero.
            Loot.RestorePity(0); CoreSharedLoot.Bind(p, 0, "", 0, "", 0, false);
            p.restedXp = 0; p.restedDay = "";
            p.chestsOpened = 0;
            p.codex.Clear();
            // beastKills and pets are replaced with new arrays sized from Mastery.Kinds and
            // Pets.Count rather than cleared in place.
            p.beastKills = new int[Mastery.Kinds];
            p.dayStreak = 0; p.played = 0;
            p.lodeShards = p.lodeCrowns = 0; p.LodeReset();
            p.preferredRelic = Power.None;
            p.pets = new int[Pets.Count]; p.activePet = -1; p.petMiss = 0;
            // The hook is restored before level and xp are set, so only the inventory clears above
            // run without it.
            p.inv.onChanged = reg;
            p.level = 1; p.xp = 0;
        }

        /// <summary>
        /// A guest adopts an account. The hero, inventory AND position move
        /// over verbatim - the player keeps the hero they had, best weapon
        /// included, and simply stops being a guest.
        /// </summary>
        public static void MigrateGuest(Action<string> failed)
        {
            // Every early exit clears PendingMigration. failed is called only when the hero is
            // already linked or when the server call returns no row. A trial hero is not migrated;
            // the trial ends instead.
            var p = Player.I;
            if (!p) { PendingMigration = false; return; }
            if (Trial)
            {
                PendingMigration = false;
                EndTrial();
                return;
            }
            if (AccountHero) { PendingMigration = false; failed("This hero is already linked to an account."); return; }
            // Build a sanitised name from the signed-in player's username.
            string n = Online.UserName ?? "Hero";
            // Anything other than ASCII letters, digits, space, underscore and hyphen is removed.
            n = Regex.Replace(n, "[^A-Za-z0-9 _-]", "");
            // A name shorter than two characters, or one not starting with a letter, gets "Hero"
            // in front: an empty result becomes "Hero", and "7x" becomes "Hero7x".
            if (n.Length < 2 || !char.IsLetter(n[0])) n = "Hero" + n;
            // The limit is applied after the prefix, so "Hero" plus a 14-character name is cut to
            // 16 characters.
            if (n.Length > 16) n = n.Substring(0, 16);

            // The hero's current save, level and map name are uploaded unchanged, so nothing is
            // reset; every account-side change waits for the callback.
            Online.CreateChar(n, p.cls, CharSave.ToJson(p), p.level, World.Map.ToString(), (row, err) =>
            {
                // PendingMigration clears inside the callback on both success and failure.
                PendingMigration = false;
                if (row == null) { failed(err); return; }
                // From here on the new row is the active character, so Update's autosave (which
                // needs CharId > 0) goes to it.
                Online.CharId = row.id; Online.CharName = row.name;
                Online.TakeSeat();
                AccountHero = true;
                p.displayName = row.name;
                ChoosingClass = false; Paused = false;
                Hud.ProgressBanner("HERO LINKED", row.name + " is now bound to your account", Art.Hex("8affc0"));
                Hud.Log("Your hero is linked to your account. Progress syncs automatically.", Art.Hex("8affc0"));
            });
        }

        public static void StartTrial(PlayerClass c)
        {
            SoulTrial.Begin(c);
        }

        public static void EndTrial()
        {
            // Does nothing outside a trial.
            if (Trial) SoulTrial.End();
        }

        public static void SwitchCharacter()
        {
            // The trial has no character roster.
            if (Trial) { EndTrial(); return; }
            // Leave the hero first, then return to the roster.
            Online.BeginHeroExit(() =>
            {
                // Runs only when BeginHeroExit calls back. Clearing CharId stops Update's
                // autosave, and ChoosingClass brings back the selection state before the roster is
                // refreshed.
                Online.CharId = 0; Online.CharName = null;
                Paused = false; ChoosingClass = true;
                Online.RefreshChars();
            });
        }

        /// <summary>
        /// Plays the same glow and flash at the departure point and again at the arrival point.
        /// World.BodyLanding24 picks the landing spot from the target, the current position and the
        /// hero's radius. Both velocities are zeroed so no movement or knockback carries over.
        /// </summary>
        public static void TeleportTo(Vector3 pos, Color c)
        {
            var p = Player.I; if (!p) return;
            Fx.Glow(p.Pos + Vector3.up, c, 24, 0.8f, 2.5f);
            ImpactFlash.Spawn(p.Pos + Vector3.up, c, 2f, 0.2f);
            p.transform.position = World.BodyLanding24(pos, p.Pos, p.radius);
            p.vel = p.knockVel = Vector3.zero;
            p.invuln = 1.5f;
            // The camera is snapped only when one exists.
            if (PixelCamera.I) PixelCamera.I.SnapTo(p.transform.position);
            Fx.Glow(p.Pos + Vector3.up, c, 24, 0.8f, 2.5f);
            ImpactFlash.Spawn(p.Pos + Vector3.up, c, 2f, 0.2f);
            Sfx.Play("teleport", 0.8f, 0f);
        }

        /// <summary>
        /// Together these make StudioTick's item layout run once, after 1.5 seconds of frame time
        /// have passed with a hero present.
        /// </summary>
        bool studioDone;
        float studioT;

        /// <summary>
        /// Studio mode: picks a class if needed, then after a short wait lays
        /// out one item of each rarity beside the hero for the camera.
        /// </summary>
        void StudioTick()
        {
            // On the class screen with no hero, it picks Ranger and returns; the waiting and the
            // layout start on later frames.
            if (ChoosingClass && !Player.I) { ChooseClass(PlayerClass.Ranger); return; }
            var p = Player.I; if (!p) return;
            if (studioDone) return;

            // The wait adds up scaled frame time, so slowed time lengthens it.
            studioT += Time.deltaTime;
            if (studioT < 1.5f) return;
            studioDone = true;
            var rarities = new[] { Rarity.Common, Rarity.Magic, Rarity.Rare, Rarity.Legendary };

            // Midday regardless of where we spawned.
            if (DayNight.I) DayNight.I.hour = 13f;
            // Offset from the hero so the studio camera lands beside them.
            var site = p.Pos + new Vector3(-9, 0, 6);
            var all = new List<Item>();
            // All items are level 20: one per rarity in the list, then a Mythic with a Stormcaller
            // power, then a Legendary with no power that MakePrimal is applied to, six items in
            // all.
            foreach (var r in rarities) all.Add(Loot.Generate(20, r));
            all.Add(Loot.Mythic(Power.Stormcaller, 20));
            all.Add(Loot.Generate(20, Rarity.Legendary, null, Power.None)); Loot.MakePrimal(all[all.Count - 1]);
            // Items sit 3.6 units apart along +x, so the sixth lies 18 units from the site.
            for (int i = 0; i < all.Count; i++)
                LootDrop.SpawnItem(site + new Vector3(i * 3.6f, 0, 0), all[i]);
            Hud.Banner("STUDIO", "Common · Magic · Rare · Legendary · Mythic · Primal", Art.Hex("ffe08a"));
        }

        void OnApplicationFocus(bool focused)
        {
            GameInput.SetApplicationFocus(focused);
            Store.ForegroundChanged(focused);
        }
        void OnApplicationPause(bool paused)
        {
            GameInput.SetApplicationPaused(paused);
            // The store counts the game as in the foreground only when it is unpaused and focused.
            Store.ForegroundChanged(!paused && Application.isFocused);
            // The tab being hidden cannot be trusted later.
            if (paused) Online.SaveCharFinal();
        }
        /// <summary>
        /// Quitting makes the same final save as a pause.
        /// </summary>
        void OnApplicationQuit() { Online.SaveCharFinal(); }

        /// <summary>Wall-clock cost of the newest map build, in ms.</summary>
        public static double QaMapLoadMs { get; private set; }

        /// <summary>
        /// Tears down the old map and builds the new one in a fixed order. It destroys every
        /// non-player unit, projectile, loot drop, ground field, telegraph, trap and shockwave;
        /// resets the per-region systems; generates the world; sets up spawns, the boss and
        /// bounties; bakes navigation; and finally resets per-map world state. The hero object is
        /// kept, so callers must place it afterwards.
        /// </summary>
        void LoadMap(MapId map)
        {
            foreach (var u in Unit.All.ToArray()) if (u && !(u is Player)) Destroy(u.gameObject);
            foreach (var pr in Projectile.All.ToArray()) if (pr) Destroy(pr.gameObject);
            // All loot on the ground is removed, the hero's own included; EnterCharacter puts
            // saved loot back afterwards through CharSave.RestoreGround.
            foreach (var l in LootDrop.All.ToArray()) if (l) Destroy(l.gameObject);
            foreach (var f in GroundField.All.ToArray()) if (f) Destroy(f.gameObject);
            // Also clear telegraphs and traps so telegraphs from one zone can't strike in another.
            foreach (var t in FindObjectsByType<Telegraph>()) Destroy(t.gameObject);
            foreach (var tr in FindObjectsByType<Trap>()) Destroy(tr.gameObject);
            // Leftover shockwaves go too.
            foreach (var sw in FindObjectsByType<Shockwave>()) Destroy(sw.gameObject);
            Rift.ResetTimer();
            WorldEvents.Reset();
            Boons.Clear("you left the region");
            Enemy.EchoThieves.Clear();
            BiomeHazards.Reset();
            GroundMark.Clear();
            Debris.Clear();
            LodeGate.Clear(); LodeWorks.Clear(); LodeMotes.Clear(); LodeField.Clear();
            Enemy.LodeEcoReset();
            AttackTokens.Clear();
            ElyWorldState.Clear(); ElyLight.Clear(); ElyTurn.Clear(); ElyWorks.Clear();
            Enemy.ElyEcoReset();
            // Generation comes after every reset above, so the per-region systems start empty on
            // the new map.
            WorldGen.Generate(map);
            Spawner.Setup(map);
            // WorldGen.ArenaCenter is read only after Generate has built this map.
            Boss.Spawn(WorldGen.ArenaCenter, map);
            // Runs on every map load, so outstanding kill contracts follow the map that was just
            // built.
            LocalizeBounties();
            // LumenVale gets three training dummies 2.4 units apart, at x = -19, -16.6 and -14.2
            // with z = -9.5.
            if (map == MapId.LumenVale)
                for (int i = 0; i < 3; i++) TrainingDummy.Spawn(new Vector3(-19f + i * 2.4f, 0f, -9.5f));
            // Bake nav after everything is spawned so the carve pass sees full procedural clutter.
            Nav.Bake();
            // Per-map world state resets after the bake.
            LodeWorld.Reset(map);
            ElyWorld.Reset(map);
        }

        /// <summary>
        /// Screenshot QA deep-link. In a debug build, URL options such as
        /// ?qamap=Elysium level the hero as needed and travel to that map.
        /// Ignored in non-debug builds.
        /// </summary>
        static void QaJump(Player p)
        {
            // Only debug builds read the URL; if reading it throws, all options are treated as
            // absent.
            if (!Debug.isDebugBuild) return;
            string url = "";
            try { url = Application.absoluteURL ?? ""; } catch { }
            int k;
            // Each option is found by its name anywhere in the URL and ends at the next '&' or at
            // the end of the URL. For example, qalevel=12 grants one full level of XP per step
            // until level 12, and stops after 400 steps.
            k = url.IndexOf("qalevel=");
            if (k >= 0)
            {
                string token = url.Substring(k + 8);
                int end = token.IndexOf('&');
                if (end >= 0) token = token.Substring(0, end);
                if (int.TryParse(token, out int level))
                    for (int i = 0; i < 400 && p.level < level; i++) p.GainXp(p.XpToNext);
            }
            k = url.IndexOf("qapet=");
            if (k >= 0)
            {
                string token = url.Substring(k + 6); int end = token.IndexOf('&'); if (end >= 0) token = token.Substring(0, end);
                // Every pet slot is set to 3, with 16 also set on odd indices, before the chosen
                // pet is activated. An unparsable index picks pet 0, and numbers are clamped to -1
                // .. Pets.Count-1.
                for (int i = 0; i < Pets.Count; i++) p.pets[i] = 3 | (i % 2 == 1 ? 16 : 0);
                p.activePet = int.TryParse(token, out int pi) ? Mathf.Clamp(pi, -1, Pets.Count - 1) : 0;
                p.RecalcStats();
            }
            k = url.IndexOf("qastars=");
            // qastars reads exactly one character after the '=', and the value is clamped to 1..5.
            if (k >= 0 && int.TryParse(url.Substring(k + 8, 1), out int stars)) ElementalAspect.QaStars = Mathf.Clamp(stars, 1, 5);
            // qazoo=1 schedules QaZooNow 1.5 seconds later through Invoke, which needs the Game
            // instance.
            if (url.Contains("qazoo=1") && I) I.Invoke(nameof(QaZooNow), 1.5f);
            k = url.IndexOf("qabook=");
            if (k >= 0)
            {
                string t = url.Substring(k + 7); int e = t.IndexOf('&'); if (e >= 0) t = t.Substring(0, e);
                if (int.TryParse(t, out int tab)) Hud.QaOpenBook(tab);
            }
            if (url.Contains("qabag=1"))
            {
                // qabag=1 adds up to 22 items whose rarity cycles through this seven-entry list,
                // stopping early when the bag is full, and adds 1,250 gold.
                var rs = new[] { Rarity.Common, Rarity.Magic, Rarity.Magic, Rarity.Rare, Rarity.Rare, Rarity.Legendary, Rarity.Mythic };
                for (int i = 0; i < 22 && p.inv.bag.Count < Inventory.BagSize; i++) p.inv.bag.Add(Loot.Generate(Mathf.Max(1, p.level), rs[i % rs.Length]));
                p.inv.gold += 1250;
                if (Hud.I) Hud.I.invOpen = true;
            }
            k = url.IndexOf("qasettings=");
            // qasettings also reads a single character, and only acts when a Hud exists.
            if (k >= 0 && Hud.I && int.TryParse(url.Substring(k + 11, 1), out int pane)) Hud.I.QaOpenSettings(pane);

            if (url.Contains("qastick=fixed")) TouchControls.Style = TouchControls.StickStyle.Fixed;
            if (url.Contains("qastick=floating")) TouchControls.Style = TouchControls.StickStyle.Floating;
            k = url.IndexOf("qamap=");
            if (k < 0) return;
            string value = url.Substring(k + 6);
            int end2 = value.IndexOf('&'); if (end2 >= 0) value = value.Substring(0, end2);
            if (!Enum.TryParse(value, out MapId map)) return;
            // Level the hero past the map's waystone gate, then travel the
            // ordinary way.
            int needed = Waykeeper.MinLevel[Mathf.Clamp((int)map, 0, Waykeeper.MinLevel.Length - 1)] + 4;
            for (int i = 0; i < 200 && p.level < needed; i++) p.GainXp(p.XpToNext);
            // Uses Travel rather than TravelFree, so the normal level gate still applies after the
            // levelling.
            Travel(map);
        }

        /// <summary>
        /// Debug commands: "ult" fills energy, "dummy" replaces nearby dummies, and "dps" logs the
        /// best nearby dummy reading; each of these returns at once. "souls:" and "spawn:" add
        /// souls or enemies and end with the status log.
        /// </summary>
        public void QaSoul(string a)
        {
            if (!Debug.isDebugBuild) return;
            var p = Player.I; if (p == null) return;
            var k = p.kit as SoulreaperKit;
            if (a == "ult") { p.energy = 100f; return; }
            if (a == "dummy")
            {
                // Dummies within 40 units (1600 is 40 squared) are removed. A new one is placed 3
                // units to the camera's right, or along +x with no camera, and the hero gets full
                // health and long invulnerability.
                foreach (var d in FindObjectsByType<TrainingDummy>()) if (d && (d.Pos - p.Pos).sqrMagnitude < 1600f) Destroy(d.gameObject);
                var d0 = PixelCamera.I ? PixelCamera.I.Right : Vector3.right;
                TrainingDummy.Spawn(World.Resolve(p.Pos + d0 * 3f, 0.6f));
                p.invuln = 9999f; p.hp = p.maxHp;
                return;
            }
            if (a == "dps")
            {
                // Only dummies within 20 units (400 squared distance) are read; -1 is logged when
                // none is near.
                float best = -1; foreach (var d in FindObjectsByType<TrainingDummy>()) if (d && (d.Pos - p.Pos).sqrMagnitude < 400f) best = Mathf.Max(best, d.Dps);
                Debug.Log("[QASOUL] dps cls=" + p.cls + " lv=" + p.level + " weapon=" + p.WeaponDamage.ToString("0") + " dummy=" + best.ToString("0.0"));
                return;
            }
            if (a.StartsWith("souls:") && k != null)
            {
                foreach (var t in a.Substring(6).Split(','))
                {
                    // Trailing '!' characters set AddSoul's second argument, capped at 2:
                    // "Wolf!!!" passes Wolf with 2, and "Wolf" passes it with 0.
                    var e = t.TrimEnd('!');
                    int fine = t.Length - e.Length;
                    if (Enum.TryParse(e, out EnemyKind kind)) k.AddSoul(kind, Mathf.Min(2, fine), p.Pos + Vector3.up * 2f, true);
                }
            }
            if (a.StartsWith("spawn:"))
            {
                // The format is "kind,count,extra". count defaults to 3; extra "c" spawns cursed
                // enemies, and any other extra is parsed as a RareId. Enemies appear 7 units along
                // the aim direction, spaced 1.8 apart in x and alternating 0 and 1.6 in z: with
                // count 3 the x offsets are -1.8, 0 and 1.8.
                var t = a.Substring(6).Split(',');
                int count = 3;
                if (t.Length > 1) int.TryParse(t[1], out count);
                bool cursed = t.Length > 2 && t[2] == "c";
                RareId rare = RareId.None;
                if (t.Length > 2 && !cursed) Enum.TryParse(t[2], out rare);
                if (Enum.TryParse(t[0], out EnemyKind kind))
                    for (int i = 0; i < count; i++)
                        Enemy.Spawn(kind, p.Pos + p.aimDir * 7f + new Vector3((i - count / 2) * 1.8f, 0, (i % 2) * 1.6f), p.level, false, cursed, rare);
            }
            // The null-conditional operators print -1 and false when the hero's kit is not a
            // SoulreaperKit.
            Debug.Log("[QASOUL] souls=" + (k?.souls.Count ?? -1) + " thralls=" + (k?.thralls.Count ?? -1) + " shifted=" + (k != null && k.Shifted) + " book=" + (k?.book.Count ?? -1));
        }

        public void QaLode(string a)
        {
        }

        public void QaEly(string a) { }

        public void QaNav(string a) { }

        /// <summary>Debug-only: moves the hero next to the tree at the given
        /// grid cell and sets the camera zoom. Format: "x,z,zoom".</summary>
        public void QaTree(string a)
        {
            if (!Debug.isDebugBuild) return;
            string[] parts = a.Split(',');
            if (parts.Length < 3 || !int.TryParse(parts[0], out int tx) ||
                !int.TryParse(parts[1], out int tz) ||
                !float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float zoom)) return;
            var p = Player.I; if (!p) return;
            var tree = Foliage.TreeAt(tx, tz);
            // A Vector3.zero result from Foliage.TreeAt is treated as no tree at that cell.
            if (tree == Vector3.zero) return;
            // The hero is placed 0.6 units along x and 2.2 units toward -z from the tree, moved to
            // walkable ground with a search argument of 60.
            p.transform.position = World.Resolve(World.NearestWalkable(
                tree + new Vector3(0.6f, 0f, -2.2f), 60), p.radius);
            p.hp = p.maxHp;
            p.invuln = 600f;
            // Zoom is parsed with the invariant culture, so "1.5" reads the same in every locale,
            // and is clamped to 0.30..8.
            PixelCamera.QaZoom = Mathf.Clamp(zoom, 0.30f, 8f);
            Foliage.QaGust();
        }

        /// <summary>Debug-only skill test: finds a walkable spot outside the safe
        /// zone, clears nearby non-boss monsters, makes the hero invulnerable and
        /// places a training dummy beside them.</summary>
        public void QaSkills(string a)
        {
            if (!Debug.isDebugBuild) return;
            var p = Player.I; if (p == null) return;
            // "refill" restores health, energy and every ability cooldown, then exits without
            // moving the hero.
            if (a == "refill") { p.hp = p.maxHp; p.energy = 100f; foreach (var ab in p.abilities) if (ab != null) ab.cdLeft = 0f; return; }
            if (a == "flash") { Debug.Log("[QASKILLS] flashes " + ImpactFlash.QaState()); return; }
            var anchor = World.Spawn;
            Vector3 site = Vector3.zero; bool ready = false;
            // An optional ":radius" suffix sets the first search radius.
            float start = 58f;
            int colon = a.IndexOf(':');
            if (colon > 0) float.TryParse(a.Substring(colon + 1), out start);
            // Rings are tried outward from the start radius in 6-unit steps up to 160, each at 16
            // bearings 22.5 degrees apart; the default start of 58 gives 17 rings. A point
            // qualifies when it is walkable, outside the safe zone, and the point 4 units to the
            // camera's right is also walkable, which is where the dummy goes.
            for (float radius = start; radius <= 160f && !ready; radius += 6f)
                for (int i = 0; i < 16 && !ready; i++)
                {
                    float an = i * Mathf.PI * 2f / 16f;
                    var candidate = anchor + new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an)) * radius;
                    if (!World.Walkable(candidate) || World.InSafeZone(candidate)) continue;
                    var lateral = PixelCamera.I ? PixelCamera.I.Right : Vector3.right;
                    if (!World.Walkable(candidate + lateral * 4f)) continue;
                    site = candidate; ready = true;
                }
            if (!ready) { Debug.Log("[QASKILLS] {\"ready\":false}"); return; }
            // Non-boss enemies within 30 units of the site are destroyed; bosses stay.
            foreach (var e in Enemy.Active.ToArray())
                if (e && !e.isBoss && (e.Pos - site).sqrMagnitude < 30f * 30f) Destroy(e.gameObject);
            p.transform.position = World.Resolve(site, p.radius);
            if (PixelCamera.I) PixelCamera.I.SnapTo(p.Pos);
            p.invuln = 9999f; p.hp = p.maxHp; p.energy = 100f;
            var side = PixelCamera.I ? PixelCamera.I.Right : Vector3.right;
            TrainingDummy.Spawn(World.Resolve(site + side * 4f, 0.6f));
            // The result is logged as a small JSON object with whole-number coordinates.
            Debug.Log("[QASKILLS] {\"ready\":true,\"x\":" + site.x.ToString("0") + ",\"z\":" + site.z.ToString("0") + "}");
        }

        public void QaFx(string a) { }

        /// <summary>Performance probe. Inert outside debug builds.</summary>
        public void QaStats(string tag)
        {
            if (!Debug.isDebugBuild) return;
            int drawn = 0, hurt = 0;
            // drawn counts living enemies whose visual object is active; hurt counts those damaged
            // in the last 5 seconds.
            foreach (var e in Enemy.Active)
            {
                if (!e || e.dead) continue;
                if (e.visual && e.visual.gameObject.activeSelf) drawn++;
                if (Time.time - e.lastHurtTime < 5f) hurt++;
            }
            // The fps figure comes from smoothDeltaTime, with a 0.001 floor that avoids dividing
            // by zero and caps the reading at 1000.
            Debug.Log("QASTATS " + tag + " map=" + World.Map + " host=" + Net.IsHost +
                " packs=" + Spawner.Packs.Count + " monsters=" + Enemy.Active.Count + " drawn=" + drawn +
                " hurt=" + hurt + " hunting=" + Enemy.HuntingLocal + "/" + Enemy.EngageCap +
                " fps=" + Mathf.RoundToInt(1f / Mathf.Max(0.001f, Time.smoothDeltaTime)));
            Debug.Log("QAPROF " + tag + " " + QaProf.Report());
            // Shifting right by 20 turns byte counts into whole mebibytes.
            Debug.Log("QAMEM " + tag +
                " meshes=" + Resources.FindObjectsOfTypeAll<Mesh>().Length +
                " materials=" + Resources.FindObjectsOfTypeAll<Material>().Length +
                " textures=" + Resources.FindObjectsOfTypeAll<Texture2D>().Length +
                " monoMB=" + (UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() >> 20) +
                " monoHeapMB=" + (UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() >> 20));
            // monstersNear uses a 15-unit radius, offFloor counts dungeon enemies that are not on
            // a depths floor, and strayEdge counts enemies whose x lies between World.Half - 3 and
            // 400.
            if (Player.I)
                Debug.Log("QAHERO " + tag + " pos=" + Player.I.Pos.ToString("0") +
                    " depths=" + WorldGen.InDungeon(Player.I.Pos) +
                    " dps=" + Mathf.RoundToInt(Session.Dps) +
                    " monstersNear=" + Enemy.Active.FindAll(e => e && !e.dead && (e.Pos - Player.I.Pos).sqrMagnitude < 15f * 15f).Count +
                    " heroOnFloor=" + (!WorldGen.InDungeon(Player.I.Pos) || WorldGen.DepthsFloor(Player.I.Pos)) +
                    " depthsMonsters=" + Enemy.Active.FindAll(e => e && !e.dead && WorldGen.InDungeon(e.Pos)).Count +
                    " offFloor=" + Enemy.Active.FindAll(e => e && !e.dead && WorldGen.InDungeon(e.Pos) && !WorldGen.DepthsFloor(e.Pos)).Count +
                    " strayEdge=" + Enemy.Active.FindAll(e => e && !e.dead && e.Pos.x > World.Half - 3f && e.Pos.x < 400f).Count);
        }

        /// <summary>
        /// Uses the qastars setting from the URL when it was given, and 3 otherwise.
        /// </summary>
        void QaZooNow() => QaElementals("stars=" + (ElementalAspect.QaStars > 0 ? ElementalAspect.QaStars : 3));

        public void QaElementals(string a) { }

        public void QaEnterSave(string json) { }

        /// <summary>Debug-only pet test. "wild" spawns a wild pet, "tame" resets
        /// the hero's pets and tames one; anything else lines up every pet in
        /// rows of eight in front of the hero.</summary>
        public void QaPets(string mode)
        {
            if (!Debug.isDebugBuild) return;
            var p = Player.I; if (!p) return;
            // Every live wild pet is removed first, in every mode.
            foreach (var w in WildPet.Live.ToArray()) if (w) Destroy(w.gameObject);
            if (mode == "wild") { Pets.TrySpawnWild(p, true); return; }
            if (mode == "tame")
            {
                // "tame" clears all owned pets, spawns pet index 2 three units along +x, and hits
                // it for fifty times its maximum health while QaForceTame is set; the flag is
                // cleared right after the hit.
                for (int i = 0; i < Pets.Count; i++) p.pets[i] = 0;
                p.activePet = -1;
                p.RecalcStats();
                var wild = WildPet.Spawn(2, false, World.Resolve(p.Pos + Vector3.right * 3f, 0.6f), p.level);
                if (wild)
                {
                    Pets.QaForceTame = true;
                    wild.Damage(new Hit { amount = wild.maxHp * 50f, source = p, dir = Vector3.right });
                    Pets.QaForceTame = false;
                }
                return;
            }
            for (int i = 0; i < Pets.Count; i++)
            {
                // Pets are laid out in a grid with columns 1.8 apart starting at x = -6.3 and rows
                // 2.4 apart starting at z = 2.2. Pet 9 is row 1, column 1, at (-4.5, 4.6) from the
                // hero. Each spawned pet is set calm and turned to face -z.
                int row = i / 8, col = i % 8;
                var at = p.Pos + new Vector3(-6.3f + col * 1.8f, 0f, 2.2f + row * 2.4f);
                var pet = WildPet.Spawn(i, false, World.Resolve(at, 0.6f), p.level);
                if (pet)
                {
                    pet.calm = true;
                    pet.transform.rotation = Quaternion.LookRotation(Vector3.back);
                }
            }
        }

        public void QaMobs(string a) { }

        public void QaStudio(string a) { }

        public void QaGear(string a) { }

        public void QaNpc(string a) { }

        public void QaVip(string a) { }

        public void QaBoss(string a) { }

        public void QaView(string a)
        {
            if (!Debug.isDebugBuild) return;
            // "depths" teleports the hero to the dungeon start with full health and long
            // invulnerability, and sets zoom to 1.
            if (a.StartsWith("depths"))
            {
                // A dev frame of the dungeon's entrance.
                var pd = Player.I; if (pd == null) return;
                TeleportTo(WorldGen.DungeonStart, Color.white);
                pd.hp = pd.maxHp; pd.invuln = 600f;
                PixelCamera.QaZoom = 1.0f;
                return;
            }
            // qalandmark[,zoom] frames the current map's landmark directly.
            if (a.StartsWith("landmark"))
            {
                // A landmark with x above 9000 makes this command do nothing.
                var pl = Player.I; if (pl == null || WorldGen.Landmark.x > 9000f) return;
                pl.transform.position = World.Resolve(World.NearestWalkable(WorldGen.Landmark + new Vector3(0, 0, -9)), pl.radius);
                pl.hp = pl.maxHp; pl.invuln = 600f;
                var lp = a.Split(',');
                // The landmark zoom is optional and clamped to 0.5..8.
                if (lp.Length > 1 && float.TryParse(lp[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float lz))
                    PixelCamera.QaZoom = Mathf.Clamp(lz, 0.5f, 8f);
                if (PixelCamera.I) PixelCamera.I.SnapTo(pl.Pos);
                return;
            }
            // Any other argument is read as "x,z,zoom[,hour]"; an unparsable number stops the
            // command before the hero is moved.
            var parts = a.Split(',');
            if (parts.Length < 3) return;
            var p = Player.I; if (p == null) return;
            if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z) ||
                !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float zoom))
                return;
            p.transform.position = World.Resolve(World.NearestWalkable(new Vector3(x, 0, z)), p.radius);
            p.hp = p.maxHp;
            // Zoom is clamped to 0.5..8. The optional hour is wrapped with Mathf.Repeat, so 25
            // becomes 1 and -2 becomes 22.
            PixelCamera.QaZoom = Mathf.Clamp(zoom, 0.5f, 8f);
            // Frame timing: an optional 4th argument sets the hour (0-24), so a
            // capture can choose day, dusk, night or dawn where it stands.
            if (parts.Length > 3 && DayNight.I &&
                float.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float hh))
                DayNight.I.hour = Mathf.Repeat(hh, 24f);
        }

        /// <summary>
        /// Compares the hero's level with the destination's waystone minimum, with the map index
        /// clamped into the table. Dev input bypasses the check, and with no hero there is nothing
        /// to check. Calls made during a trip are dropped.
        /// </summary>
        public static void Travel(MapId map)
        {
            if (Traveling || I == null) return;
            int needed = Waykeeper.MinLevel[Mathf.Clamp((int)map, 0, Waykeeper.MinLevel.Length - 1)];
            if (Player.I && Player.I.level < needed && !GameInput.Dev)
            { Hud.Log("The waystones refuse you: reach level " + needed + " first.", Art.Hex("ff7a6a")); return; }
            I.StartCoroutine(I.TravelRoutine(map));
        }
        /// <summary>Travel without the level block.</summary>
        public static void TravelFree(MapId map)
        {
            // Skips only the level check; the Traveling and instance checks still apply.
            if (Traveling || I == null) return;
            I.StartCoroutine(I.TravelRoutine(map));
        }

        /// <summary>
        /// Runs a trip over several frames: departure effects and a dissolve, a 0.45-second fade to
        /// black, one frame held at full black, the map rebuild with the hero moved to the new
        /// spawn, asset unloading while still black, a 0.6-second fade back, then the arrival
        /// messages and a save. Both fades use unscaled time, so slow motion or a changed time
        /// scale does not stretch them.
        /// </summary>
        System.Collections.IEnumerator TravelRoutine(MapId map)
        {
            // The map is captured before LoadMap changes World.Map; the Elysium banking check and
            // the arrival telemetry both need it.
            var previousMap = World.Map;
            Traveling = true;
            // Leaving Elysium banks the hero's Elysium gains to the chest.
            if (previousMap == MapId.Elysium && map != MapId.Elysium && Player.I)
                Player.I.ElyBankToChest("travel");
            Sfx.Play("teleport", 1f, 0f);
            if (Player.I)
            {
                // Portal sparkles rise off the body, not out of the feet.
                Fx.Magic(Player.I.Pos + Vector3.up, Art.Hex("8ff3ff"));
                ImpactFlash.Spawn(Player.I.Pos + Vector3.up, Art.Hex("8ff3ff"), 3f, 0.3f, true);
                Player.I.StartCoroutine(Player.I.Dissolve(Art.Hex("8ff3ff")));
            }
            float t = 0f;
            // The fade rises linearly: 0.225 seconds in, Hud.Fade is 0.5.
            while (t < 0.45f) { Hud.Fade = t / 0.45f; yield return null; t += Time.unscaledDeltaTime; }
            Hud.Fade = 1f;
            // Expose the black at full opacity for one whole frame: without this
            // LoadMap runs in the SAME frame the overlay reaches its peak, and
            // Unity can composite the partially-rebuilt world before the hide.
            yield return null;
            LoadMap(map);
            var p = Player.I;
            if (p)
            {
                // The hero is placed here because LoadMap keeps the hero object but does not move
                // it.
                p.transform.position = World.Spawn;
                p.vel = Vector3.zero;
                p.invuln = 2f;
                PixelCamera.I.SnapTo(p.transform.position);
            }
            // Unload the old map's unused assets while the overlay is still opaque.
            yield return null;
            // Unloading is awaited, so the fade back begins only after it finishes.
            yield return Resources.UnloadUnusedAssets();
            t = 0f;
            while (t < 0.6f) { Hud.Fade = 1f - t / 0.6f; yield return null; t += Time.unscaledDeltaTime; }
            Hud.Fade = 0f;
            // Traveling clears only after the fade, so Update keeps the spawner and world ticks
            // off for the whole trip.
            Traveling = false;
            MetaTrialTelemetry.Arrived(previousMap, map);
            Hud.RegionBanner(map);
            if (p) VipFx.Arrive(p.Pos);
            Hud.Log("You arrived at " + World.SafeName + ", " + World.MapName + ".", Art.Hex("8ff3ff"));
            // Every arrival saves the character.
            Online.SaveChar();
        }

        void Update()
        {
            QaProf.Frame();
            MobilePerf.Tick();
            Juice.Tick();
            CityMusic.Tick();
            float dt = Time.deltaTime;
            // Pending language changes are applied only when no live play is on screen: on the
            // class screen, while paused, with no hero, or during a trip at full black.
            if (Loc.HasPending && (ChoosingClass || Paused || !Player.I || (Traveling && Hud.Fade >= 1f)))
                Loc.ApplyPending(); // start-screen/settings language switch
            // No deferred spawns while a map is being swapped.
            if (!Traveling) Spawner.DrainLater();
            if (!Traveling && !Trial) // a trial has no world ticks
            {
                // Rift and hero-field ticks need a hero; the spawner and world events run without
                // one.
                Spawner.Tick(dt); if (Player.I) Rift.Tick(dt); WorldEvents.Tick(dt); if (Player.I) HeroField.Tick(Player.I, dt);
                if (World.Map == MapId.LodestarReaches) { LodeWorld.Tick(dt); LodeField.Tick(dt); }
                if (World.Map == MapId.Elysium) { ElyWorld.Tick(dt); ElyLight.Tick(dt); ElyTurn.Tick(dt); ElyRule.TickHush(dt); }
                // Lodestar motes also tick on other maps while LodeRule.Anywhere is set.
                if (World.Map == MapId.LodestarReaches || LodeRule.Anywhere) LodeMotes.Tick(dt);
            }
            // World animation, studio mode, biome hazards and the store run every frame, even
            // during travel or a trial.
            WorldGen.Animate();
            if (Online.Studio) StudioTick();
            BiomeHazards.Tick(Time.deltaTime);
            Store.Tick();
            // A non-empty Store.Delivered shows one banner and is then set back to empty, so each
            // delivery is announced once. Any name other than VIP or AWAKENED is thanked as the
            // Soulreaper.
            if (Store.Delivered.Length > 0)
            {
                bool vip = Store.Delivered == "VIP";
                Hud.ProgressBanner(vip ? "VIP UNLOCKED" : Store.Delivered + " UNLOCKED",
                    vip ? "Thank you! Every VIP perk is on." : "Thank you! The " + (Store.Delivered == "AWAKENED" ? "Awakened" : "Soulreaper") + " is yours forever.",
                    Art.Hex("c3a6ff"));
                Sfx.Play("levelup", 0.8f);
                Store.Delivered = "";
            }
            if (Player.I && !ChoosingClass) { Renown.Tick(Player.I, Time.deltaTime); Feats.Tick(Player.I, Time.deltaTime); Pets.Tick(Player.I, Time.deltaTime); CloudShadows.Ensure(); HeroRing.Ensure(Player.I); }
            // Autosave every 20s while a character is active - so a crash or close
            // loses at most 20s - and the login/offline timestamp stays current.
            if (Player.I && !ChoosingClass && Online.CharId > 0)
            {
                // Unscaled time keeps the 20 seconds from stretching under slow motion.
                autosaveT -= Time.unscaledDeltaTime;
                if (autosaveT <= 0f) { autosaveT = 20f; Online.SaveChar(); }
            }
            // Counts down with scaled time; when it crosses zero, CycleQuests replaces every
            // finished quest at once.
            if (questRewardDelay > 0f) { questRewardDelay -= dt; if (questRewardDelay <= 0f) CycleQuests(); }
        }
        /// <summary>
        /// Static, so the countdown carries across Game instances; EnterCharacter sets it back to
        /// 20.
        /// </summary>
        static float autosaveT = 20f;

        /// <summary>
        /// Builds an unversioned quest with a new activity id. Its rewardText always names an item,
        /// and FutureContract may rewrite it. For example, xp 220, gold 40 and Magic give "220 XP,
        /// 40 gold, magic item".
        /// </summary>
        static Quest Q(string t, QuestKind k, EnemyKind e, int goal, int xp, int gold, Rarity r)
            => new Quest
            {
                title = t, activityId = Guid.NewGuid().ToString("N"), kind = k, enemy = e, goal = goal, xp = xp, gold = gold,
                reward = r, rewardText = xp + " XP, " + gold + " gold, " + r.ToString().ToLower() + " item"
            };

        /// <summary>
        /// Turns q into a versioned contract when its source map (origin, or World.Map when origin
        /// is omitted) is included by EarlyJourneyBalance01; otherwise q comes back unchanged.
        /// LumenVale gets version 3 and other maps version 2. XP and reward level are recomputed
        /// from baseXp and the hero's level, replacing the scaled XP given to Q, while gold stays.
        /// When the network needs canonical policy, the contract starts unconfirmed with a waiting
        /// text.
        /// </summary>
        private static Quest FutureContract(Quest q, int baseXp, int heroLevel, MapId? origin = null, bool starting = false)
        {
            MapId map = origin ?? World.Map;
            if (!EarlyJourneyBalance01.Includes(map)) return q;
            q.balanceVersion = map == MapId.LumenVale ? 3 : 2;
            q.sourceMap = map;
            q.sourceLevel = EarlyJourneyBalance01.SourceLevel(map, q.balanceVersion);
            q.startingContract = starting;
            q.rewardItems = ContractItemCount(q, q.balanceVersion);
            q.createdLevel = heroLevel;
            q.balanceBaseXp = baseXp;
            q.balanceConfirmed = !Net.NeedsCanonicalContractPolicy;
            q.rewardLevel = EarlyJourneyBalance01.ContractRewardLevel(heroLevel, map, q.balanceVersion);
            q.xp = EarlyJourneyBalance01.ContractXp(baseXp, heroLevel, map, q.balanceVersion);
            q.rewardText = q.balanceConfirmed
                ? ContractRewardText(q)
                : "Waiting for server confirmation...";
            return q;
        }

        // Version-3 kill contracts that are not starting contracts pay no item;
        // every other contract keeps its one drop.
        static int ContractItemCount(Quest q, int version)
        {
            // For example, a non-starting version-3 KillKind bounty gets 0 items, while a starting
            // one, or any version-3 Rift, Boss or Elite contract, gets 1.
            return version == 3 && !q.startingContract && (q.kind == QuestKind.KillAny || q.kind == QuestKind.KillKind) ? 0 : 1;
        }

        static string ContractRewardText(Quest q)
        {
            // Any version other than 3 always lists an item, whatever rewardItems holds.
            int items = q.rewardItems > 0 || q.balanceVersion != 3 ? 1 : 0;
            return q.xp + " XP, " + q.gold + " gold" + (items > 0 ? ", " + q.reward.ToString().ToLower() + " item" : "");
        }

        private static bool VersionedContract(Quest q)
            => q != null && (q.balanceVersion == 2 || q.balanceVersion == 3);

        public static void PrepareContractRegistration(Quest q)
        {
            // Skips unversioned, finished and already registered contracts. Any other contract is
            // held unconfirmed, so reaching its goal before confirmation only sets rewardPending.
            if (!VersionedContract(q) || q.done || q.balanceRegistered) return;
            // Progress stays local, but no versioned reward may be paid until
            // the server confirms the contract's policy.
            q.balanceConfirmed = false;
            q.rewardText = "Waiting for server confirmation...";
        }

        /// <summary>Confirms one still-active contract and its level snapshot
        /// against the server's policy values; any mismatch is refused.</summary>
        public static bool AcceptContractPolicy(string activityId, int version, string mapName,
            int sourceLevel, int createdLevel, int rewardLevel, int xp, int itemCount = 1)
        {
            // Rejects an empty id, a created level outside 1..400, or XP below 1. IsDefined is
            // checked as well because Enum.TryParse also accepts numeric strings that name no
            // member.
            if (string.IsNullOrEmpty(activityId) || createdLevel < 1 || createdLevel > 400 || xp < 1)
                return false;
            MapId source;
            if (!Enum.TryParse(mapName, out source) || !Enum.IsDefined(typeof(MapId), source))
                return false;
            int canonical = EarlyJourneyBalance01.SourceLevel(source, version);
            // For versions 2 and 3, the source map must have a positive canonical level equal to
            // sourceLevel, and rewardLevel must equal ContractRewardLevel for the created level;
            // version 3 also requires LumenVale. The only other accepted version is 0, whose map
            // must have canonical level 0, with sourceLevel 0 and rewardLevel one above
            // createdLevel, for example 8 for a contract created at level 7.
            if (version == 2 || version == 3)
            {
                if (version == 3 && source != MapId.LumenVale) return false;
                // Every versioned contract names its source map's required
                // level and the level-dependent reward fields.
                if (canonical <= 0 || sourceLevel != canonical ||
                    rewardLevel != EarlyJourneyBalance01.ContractRewardLevel(
                        createdLevel, source, version)) return false;
            }
            else if (version != 0 || canonical != 0 || sourceLevel != 0 ||
                rewardLevel != createdLevel + 1) return false;
            // The quest must still be waiting: same id, not done, versioned and unconfirmed. The
            // first such match that fails a check ends the call with false, without trying other
            // quests.
            foreach (var q in Quests)
            {
                if (q.activityId != activityId || q.done || !VersionedContract(q) || q.balanceConfirmed)
                    continue;
                // A version-0 policy may confirm only a version-2 contract; any
                // other version mismatch is refused.
                if (version != q.balanceVersion && !(q.balanceVersion == 2 && version == 0)) return false;
                if (q.balanceVersion == 3 && source != q.sourceMap) return false;
                // XP is recomputed from the contract's own base XP at the confirmed created level,
                // and only that exact value is accepted.
                if (q.balanceBaseXp < 1 || xp != EarlyJourneyBalance01.ContractXp(
                    q.balanceBaseXp, createdLevel, source, version)) return false;
                int expectedItems = ContractItemCount(q, version);
                // The item count is compared only for version 3; other versions take the count
                // from ContractItemCount without a comparison.
                if (version == 3 && itemCount != expectedItems) return false;
                q.balanceVersion = version;
                q.sourceMap = source;
                q.sourceLevel = sourceLevel;
                q.createdLevel = createdLevel;
                q.rewardLevel = rewardLevel;
                q.xp = xp;
                q.rewardItems = expectedItems;
                q.balanceConfirmed = true;
                q.balanceRegistered = true;
                q.rewardText = ContractRewardText(q);
                // A contract that reached its goal while waiting is paid at once.
                if (q.rewardPending || q.progress >= q.goal) Complete(q);
                return true;
            }
            // When no quest is waiting on this id, the result is false.
            return false;
        }

        /// <summary>
        /// Replaces the list with the three starting contracts, all sourced in LumenVale and marked
        /// as starting contracts, built at the hero's level or at 1 with no hero: slay 12 Slimes,
        /// slay 25 monsters of any kind, seal one rift. Each base XP equals the XP given to Q, so
        /// FutureContract recomputes from the same numbers.
        /// </summary>
        void SetupQuests()
        {
            Quests.Clear();
            Quests.Add(FutureContract(Q("Clear the Meadow: slay Slimes", QuestKind.KillKind, EnemyKind.Slime, 12, 220, 40, Rarity.Magic),
                220, Player.I ? Player.I.level : 1, MapId.LumenVale, true));
            Quests.Add(FutureContract(Q("Monster Hunter: slay any monsters", QuestKind.KillAny, EnemyKind.Slime, 25, 350, 60, Rarity.Magic),
                350, Player.I ? Player.I.level : 1, MapId.LumenVale, true));
            Quests.Add(FutureContract(Q("Seal a Shadow Rift", QuestKind.Rift, EnemyKind.Slime, 1, 700, 120, Rarity.Rare),
                700, Player.I ? Player.I.level : 1, MapId.LumenVale, true));
            Net.ActivityContractsChanged();
        }

        /// <summary>
        /// Any map without its own entry uses the last pool.
        /// </summary>
        static EnemyKind[] BountyPool(MapId map) => map switch
        {
            MapId.Elysium => new[] { EnemyKind.Puffseed, EnemyKind.Mochihare, EnemyKind.Skimstrider,
                EnemyKind.Sheathling, EnemyKind.Vesperwing, EnemyKind.Tessera, EnemyKind.Masquer,
                EnemyKind.Lilyhippo, EnemyKind.Sheafback, EnemyKind.Cairnwyrm, EnemyKind.Pyrehowdah,
                EnemyKind.WrathTally },
            MapId.Mirrormere => new[] { EnemyKind.Pathwalker, EnemyKind.MimicSage, EnemyKind.Mirrorshell,
                EnemyKind.Glasswright, EnemyKind.PrismArcher, EnemyKind.BoundTwin },
            MapId.AurumSanctum => new[] { EnemyKind.ClockworkSentinel, EnemyKind.GildedLancer, EnemyKind.SunPriest },
            MapId.ShatteredRift => new[] { EnemyKind.VoidStalker, EnemyKind.RiftWeaver, EnemyKind.ShardHorror },
            MapId.StormspireHeights => new[] { EnemyKind.ThunderHarpy, EnemyKind.StormGolem, EnemyKind.GaleHound },
            MapId.GloomrootHollow => new[] { EnemyKind.Sporeling, EnemyKind.RootHorror, EnemyKind.LanternAngler },
            MapId.StarfallWastes => new[] { EnemyKind.GlassScorpion, EnemyKind.StarWisp, EnemyKind.DuneStalker },
            MapId.SunkenMire => new[] { EnemyKind.BogToad, EnemyKind.Shaman, EnemyKind.Wraith },
            MapId.Emberfall => new[] { EnemyKind.MagmaSlime, EnemyKind.FireImp, EnemyKind.ObsidianBrute },
            MapId.Frostfang => new[] { EnemyKind.FrostWolf, EnemyKind.Yeti, EnemyKind.IceWisp },
            MapId.LodestarReaches => new[] { EnemyKind.Scrapling, EnemyKind.Lodehound, EnemyKind.Coilsprout,
                EnemyKind.PolarRam, EnemyKind.PlumbAcolyte, EnemyKind.Scrapgnaw, EnemyKind.Anchorite,
                EnemyKind.DynamoOx, EnemyKind.Counterpoise, EnemyKind.Ballastback },
            MapId.Amberhold => new[] { EnemyKind.Waxmason, EnemyKind.ResinAssembler, EnemyKind.Combguard,
                EnemyKind.PollenSower, EnemyKind.Bumblerider, EnemyKind.SealedWarden },
            MapId.FallenHeaven => new[] { EnemyKind.SeraphKnight, EnemyKind.HaloSentinel, EnemyKind.Penitent, EnemyKind.Oracle },
            MapId.WyrmspinePeaks => new[] { EnemyKind.DrakeRider, EnemyKind.Scalebreaker, EnemyKind.EmberWhelp, EnemyKind.WyrmCultist },
            MapId.HellforgeBastion => new[] { EnemyKind.ForgeGolem, EnemyKind.HammerWarden, EnemyKind.CinderDrake, EnemyKind.SlagPriest },
            MapId.SandsOfAeon => new[] { EnemyKind.ChronoSentry, EnemyKind.SandWraith, EnemyKind.HourglassGolem, EnemyKind.EchoBlade },
            MapId.MidnightCarnival => new[] { EnemyKind.Jester, EnemyKind.MarionetteKnight, EnemyKind.BalloonBomber, EnemyKind.Puppeteer },
            MapId.ThornheartJungle => new[] { EnemyKind.VineLasher, EnemyKind.SporeStrider, EnemyKind.MantisReaver, EnemyKind.BloomMother },
            MapId.StarweaveObservatory => new[] { EnemyKind.StarHunter, EnemyKind.OrreryWarden, EnemyKind.CometWisp, EnemyKind.AstralSeer },
            MapId.TidewreckShoals => new[] { EnemyKind.ShellbackCrab, EnemyKind.Siren, EnemyKind.SandShark, EnemyKind.Corsair },
            MapId.SleepingGiants => new[] { EnemyKind.StoneGiant, EnemyKind.SteppeLancer, EnemyKind.CarrionRoc, EnemyKind.Runeweaver },
            MapId.HollowcrownNecropolis => new[] { EnemyKind.GraveKnight, EnemyKind.Banshee, EnemyKind.Soulbinder, EnemyKind.BoneCrawler },
            MapId.PetalfallShrines => new[] { EnemyKind.OniWarden, EnemyKind.FoxSpirit, EnemyKind.InkShade, EnemyKind.MirrorMonk },
            _ => new[] { EnemyKind.Wolf, EnemyKind.GoblinArcher, EnemyKind.Brute },
        };

        // Heavy foes need 5 kills for a bounty; everything else needs 10.
        static Quest Bounty(float k)
        {
            var pool = BountyPool(World.Map);
            // Integer Random.Range excludes its upper bound, so every pool entry can be picked and
            // no index goes past the end.
            var e = pool[UnityEngine.Random.Range(0, pool.Length)];
            int n = e == EnemyKind.Brute || e == EnemyKind.Yeti || e == EnemyKind.ObsidianBrute || e == EnemyKind.RootHorror ||
                    e == EnemyKind.StormGolem || e == EnemyKind.ShardHorror || e == EnemyKind.ClockworkSentinel ||
                    e == EnemyKind.OniWarden || e == EnemyKind.GraveKnight || e == EnemyKind.StoneGiant ||
                    e == EnemyKind.ShellbackCrab || e == EnemyKind.OrreryWarden || e == EnemyKind.VineLasher ||
                    e == EnemyKind.MarionetteKnight || e == EnemyKind.ChronoSentry ||
                    e == EnemyKind.ForgeGolem || e == EnemyKind.Scalebreaker || e == EnemyKind.HaloSentinel
                    || e == EnemyKind.WanderingMonolith
                    || e == EnemyKind.Lilyhippo
                    || e == EnemyKind.Sheafback
                    || e == EnemyKind.Cairnwyrm
                    || e == EnemyKind.Pyrehowdah
                    || e == EnemyKind.WrathTally
                    || e == EnemyKind.Anchorite || e == EnemyKind.DynamoOx
                    || e == EnemyKind.Counterpoise || e == EnemyKind.Ballastback
                    ? 5 : 10;
            // Irregular plurals are spelled out; every other kind adds "s" to its definition's
            // name.
            string nm = e == EnemyKind.Tessera ? "Tesserae" : e == EnemyKind.WrathTally ? "Wrath Tallies" : e == EnemyKind.Riggeress
                ? "Riggeresses"
                : e == EnemyKind.DynamoOx
                ? "Dynamo Oxen"
                : Enemy.Def(e).name + "s";
            // The base figures of 600 XP and 100 gold are scaled by k and rounded, so k = 2.5
            // gives 1500 XP and 250 gold with a Rare item. On an included map, FutureContract then
            // replaces the XP with a value computed from the base 600.
            return FutureContract(Q("Bounty: slay " + nm, QuestKind.KillKind, e, n,
                Mathf.RoundToInt(600 * k), Mathf.RoundToInt(100 * k), Rarity.Rare), 600,
                Player.I ? Player.I.level : 1);
        }

        /// <summary>
        /// Bounties are re-pitched the moment the hero changes region, from the
        /// foes that live where they now stand. Only outstanding kill-kind hunts
        /// move; other quests stay.
        /// </summary>
        static void LocalizeBounties()
        {
            // k is 1 plus 0.15 per hero level, so a level-4 hero gets k = 1.6.
            var pool = BountyPool(World.Map);
            float k = 1 + (Player.I ? Player.I.level : 1) * 0.15f;
            for (int i = 0; i < Quests.Count; i++)
            {
                var q = Quests[i];
                if (q.done || q.kind != QuestKind.KillKind) continue;
                // Hunts already aimed at a foe from this map's pool are left alone.
                if (Array.IndexOf(pool, q.enemy) >= 0) continue;
                if (World.Map == MapId.LumenVale && q.enemy == EnemyKind.Slime) continue; // the start quest
                // The replacement goes into the same slot, with a new id and zero progress, so
                // progress on the old hunt is dropped.
                Quests[i] = Bounty(k);
            }
            // The network is notified even when nothing was replaced.
            Net.ActivityContractsChanged();
        }

        /// <summary>
        /// questCounter is raised before the switch, so a fresh Game runs bounty, rift, boss,
        /// any-kill, elite, and then repeats. At hero level 10, k = 2.5, and an elite contract asks
        /// for 3 elites for 2250 XP and 375 gold before FutureContract adjusts the XP.
        /// </summary>
        Quest NewQuest()
        {
            questCounter++;
            int lv = Player.I ? Player.I.level : 1;
            float k = 1 + lv * 0.15f;
            switch (questCounter % 5)
            {
                case 0:
                    return FutureContract(Q("Elite Hunter: defeat elites", QuestKind.Elite, EnemyKind.Slime, 3,
                        Mathf.RoundToInt(900 * k), Mathf.RoundToInt(150 * k), Rarity.Rare), 900, lv);
                case 1:
                    return Bounty(k);
                case 2:
                    return FutureContract(Q("Seal a Shadow Rift", QuestKind.Rift, EnemyKind.Slime, 1,
                        Mathf.RoundToInt(700 * k), Mathf.RoundToInt(120 * k), Rarity.Rare), 700, lv);
                case 3:
                    return FutureContract(Q("Legend of the Altar: defeat a Colossus", QuestKind.Boss, EnemyKind.Slime, 1,
                        Mathf.RoundToInt(2500 * k), Mathf.RoundToInt(500 * k), Rarity.Legendary), 2500, lv);
                default:
                    return FutureContract(Q("Monster Hunter: slay any monsters", QuestKind.KillAny, EnemyKind.Slime, 30,
                        Mathf.RoundToInt(400 * k), Mathf.RoundToInt(70 * k), Rarity.Magic), 400, lv);
            }
        }

        /// <summary>
        /// Adds one to every open quest the predicate accepts; quests that are done or waiting for
        /// confirmation do not move. Reaching goal calls Complete, which either pays at once or
        /// parks the quest as pending.
        /// </summary>
        static void Progress(Predicate<Quest> match)
        {
            foreach (var q in Quests)
            {
                if (q.done || q.rewardPending || !match(q)) continue;
                q.progress++;
                if (q.progress >= q.goal) Complete(q);
            }
        }

        static void Complete(Quest q)
        {
            // Because of this check, a second call for the same quest does nothing.
            if (q.done) return;
            // An unconfirmed versioned contract waits for the server before it
            // can pay.
            if (VersionedContract(q) && !q.balanceConfirmed)
            {
                // Progress is capped at goal while the reward waits.
                q.progress = Mathf.Min(q.progress, q.goal);
                q.rewardPending = true;
                q.rewardText = "Waiting for server confirmation...";
                Net.ActivityContractsChanged();
                return;
            }
            q.rewardPending = false;
            q.done = true;
            var p = Player.I;
            Sfx.Play("levelup", 0.6f);
            Hud.ProgressBanner("CONTRACT COMPLETE", q.title, Art.Hex("88ff88"));
            Hud.Log("Contract complete: " + q.title + " (+" + q.xp + " XP, +" + q.gold + " gold)", Art.Hex("88ff88"));
            if (p)
            {
                // Versioned contracts credit XP to their source map and version; others credit the
                // current map with version 2.
                p.GainXpFromSource(q.xp, VersionedContract(q) ? q.sourceMap : World.Map,
                    VersionedContract(q) ? q.balanceVersion : 2);
                p.inv.gold += q.gold;
                Telemetry.Record("gold_source", q.gold, "bounty");
                Activities.Record("bounty", 1);
                // The item is skipped only for version-3 contracts with zero reward items.
                // Versioned contracts drop it at their fixed reward level; others at one above the
                // hero's level at payout.
                if (q.rewardItems > 0 || q.balanceVersion != 3)
                {
                    // The reward drop is attributed to this contract.
                    using (Net.ActivityLootScope("contract", Quests.IndexOf(q), q.activityId))
                    {
                        LootDrop.SpawnItem(p.Pos,
                        Loot.Generate(VersionedContract(q) ? q.rewardLevel : p.level + 1, q.reward), false, "bounty");
                    }
                }
            }
            // Swap the spent quest for a fresh one shortly after the reward pops.
            I.questRewardDelay = 3f;
        }

        void CycleQuests()
        {
            // Finished quests are replaced in place by NewQuest, keeping the list's order and
            // count.
            for (int i = 0; i < Quests.Count; i++)
                if (Quests[i].done) Quests[i] = NewQuest();
            Net.ActivityContractsChanged();
        }

        /// <summary>Kill credit from players AND beasts (any kill that is not a thrall's).</summary>
        public static void OnEnemyKilled(Enemy e)
        {
            // Activities counts a kill only when the enemy is not a Shard or Totem and its level
            // is at least the hero's level minus 10, never below 1; a level-25 hero needs an enemy
            // of level 15 or above.
            MetaTrialTelemetry.KillCredit(e);
            if (e && Player.I && e.kind != EnemyKind.Shard && e.kind != EnemyKind.Totem && e.level >= Mathf.Max(1, Player.I.level - 10)) { Activities.Record("kills", 1); if (e.elite) Activities.Record("elites", 1); }
            // Kills and the session count every call, Shards and Totems included.
            Kills++;
            Session.Kill();
            if (e != null) VipFx.Kill(e.Pos, e.rare || e.isBoss || e.elite);

            // Weapon veteran tiers count kills.
            var p = Player.I;
            // Shards and Totems add nothing to the equipped weapon's kill count. When the count
            // moves the weapon to a higher VetTier, the hero gets a callout, a log line stating
            // +2% damage per tier, a tip and a stat recalculation.
            Item w = p && p.inv != null ? p.inv.Equipped(Slot.Weapon) : null;
            if (w != null && e.kind != EnemyKind.Shard && e.kind != EnemyKind.Totem) { int before = w.VetTier; w.kills++; if (w.VetTier > before) { string vn = Item.VetName[w.VetTier].ToUpperInvariant(); Hud.Callout(p.Pos + Vector3.up * 3.4f, "WEAPON " + vn + "!", Art.Hex("ff9a7a"), 1.4f); Hud.Log(w.name + " is now " + Item.VetName[w.VetTier] + ": +" + (w.VetTier * 2) + "% damage (" + w.kills + " kills).", Art.Hex("ff9a7a")); Hud.Tip("veteran", "Veteran weapon", "Your weapon counts its kills: 100 / 500 / 1500 / 5000 earn titles and up to +8% damage. It is saved with the weapon.", "ff9a7a"); Sfx.Play("legendary", 0.4f, 0.1f); Player.I.RecalcStats(); } }

            // Revenge: the hero who fled has put it down.
            if (p && p.nemesis == e && Time.time < p.nemesisUntil)
            {
                // Revenge pays only while nemesisUntil is still ahead of Time.time, and clearing
                // nemesis makes it pay once. The XP is twice the enemy's value, but never below
                // 10.
                p.nemesis = null;
                Hud.Callout(p.Pos + Vector3.up * 3.4f, "REVENGE!", Art.Hex("ff4a3a"), 1.8f);
                Hud.Log("Revenge! " + e.displayName + " paid for it.", Art.Hex("ff6a5a"));
                p.GainXpFromSource(Mathf.Max(10, e.xpValue * 2), e.RewardSourceMap, e.EnemyRewardVersion);
                // Five gold piles scaled to the enemy's level.
                for (int i = 0; i < 5; i++) LootDrop.SpawnGold(e.Pos, Loot.GoldAmount(e.level, 4f, 8f));
                ImpactFlash.Spawn(e.Pos + Vector3.up, Art.Hex("ff4a3a"), 2.6f, 0.25f, true);
                Fx.Ring(e.Pos, Art.Hex("ff6a5a"), 0.5f, 30, 8f, true);
                Sfx.Play("legendary", 0.6f, 0f);
                Juice.SlowMo(0.3f, 0.30f);
            }

            if (p && e.kind != EnemyKind.Shard && e.kind != EnemyKind.Totem) p.StreakKill();
            // Rare or elite kills feed the flask with 3 and others with 1; Shards count here too.
            if (p) p.FlaskKill(e.rare ? 3 : e.elite ? 3 : 1);
            // A Shard stops here, with no mastery, renown or contract progress; Totems continue.
            if (e.kind == EnemyKind.Shard) return;
            Mastery.OnKill(p, e);
            if (e.rare) Renown.Flag(p, 2);
            Renown.OnKill(p);
            // One kill can advance several contracts: a rare elite Wolf counts toward any-kill
            // contracts, Wolf hunts, elite contracts and rare contracts.
            Progress(q => q.kind == QuestKind.KillAny);
            Progress(q => q.kind == QuestKind.KillKind && q.enemy == e.kind);
            if (e.elite) Progress(q => q.kind == QuestKind.Elite);
            if (e.rare) Progress(q => q.kind == QuestKind.Rare);
        }

        public static void OnBossKilled()
        {
            Telemetry.Record("boss_credit", 1, "local_colossus");
            Renown.Flag(Player.I, 4);
            Progress(q => q.kind == QuestKind.Boss);
            // The running total returned by AddStat drives both the submitted score and the feed
            // check.
            long n = Online.AddStat("bosses", 1);
            Online.Submit("bosses", n);
            // The feed is posted on the first boss kill and on every 25th after it, at counts 1,
            // 25, 50 and so on.
            if (n == 1 || n % 25 == 0)
                DiscordLink.Feed("boss", null, null,
                    n == 1 ? "a Colossus" : n + " Colossi", 0, false,
                    Regions.Meta(World.Map).title);
        }

        public static void OnRiftClosed()
        {
            // Each closed rift adds one to every open Rift contract.
            Progress(q => q.kind == QuestKind.Rift);
        }
    }
}
