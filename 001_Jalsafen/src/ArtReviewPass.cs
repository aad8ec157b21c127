/*
 * Sets up a local visual review scene and an on-screen panel for trying equipment on the player.
 * LocalEquipmentReview runs as a one-shot coroutine: it waits for the game, camera and world, then
 * either hands off to the hero selection review or places the player at noon with the camera on
 * it. When the gear flag is set, it adds LocalEquipmentReview before removing itself. That panel
 * keeps per-slot arrays of base, dye and quality, and builds a fresh preview Item from them on
 * every change. It tracks each preview in a set so that previews can be purged from the bag, and
 * Restore returns to the gear recorded when the panel woke.
 */
namespace Jalsafen
{
    using System.Collections;
    using UnityEngine;

    /// <summary>Local visual review: places a character at noon with the
    /// camera on it, and adds the equipment panel when asked for.</summary>
    public sealed class LocalArtReview : MonoBehaviour
    {
        /// <summary>
        /// Every path that gets past the flag check ends in Destroy(this), so the setup runs once
        /// per component.
        /// </summary>
        private IEnumerator Start()
        {
            if (!Online.LocalArtReview)
            { Object.Destroy(this); yield break; }
            while (!Game.I || !PixelCamera.I || WorldGen.B == null) yield return null;
            // A realtime wait is not stretched or frozen by Time.timeScale.
            yield return new WaitForSecondsRealtime(1f);
            // The heroes flag takes precedence over every other review flag and skips the
            // character setup entirely.
            if (Online.LocalReviewFlag("artreviewheroes"))
            {
                HeroSelectionReview.Setup();
                Destroy(this);
                yield break;
            }
            // The grass flag picks both the class and the default spot, and the city flag replaces
            // only the spot. For example, city plus grass gives a Ranger at World.Spawn.
            bool grass = Online.LocalReviewFlag("artreviewgrass");
            PlayerClass cls = grass ? PlayerClass.Ranger : PlayerClass.Taoist;
            Vector3 spawn = Online.LocalReviewFlag("artreviewcity") ? World.Spawn
                : grass ? new Vector3(18f, 0f, -52f) : new Vector3(39f, 0f, -47f);
            spawn = World.Resolve(spawn, 0.42f);
            // An existing player only has its class switched and is not moved to the resolved
            // spawn.
            Player player = Player.I;
            if (!player)
                player = Player.Create(spawn, cls);
            else
                player.SetClass(cls);
            player.invuln = 999f;
            // Rotating forward by 225 degrees about Y gives roughly (-0.71, 0, -0.71), and the aim
            // point lies 10 units along that direction.
            player.aimDir = Quaternion.Euler(0, 225, 0) * Vector3.forward;
            player.aimPoint = player.Pos + player.aimDir * 10f;
            // Clearing ChoosingClass matters to the equipment panel, whose OnGUI draws nothing
            // while it is set.
            player.FaceAim(); Game.ChoosingClass = false;
            Game.Paused = false;
            if (DayNight.I) DayNight.I.hour = 12f;
            PixelCamera.I.filterPreset = 1;
            PixelCamera.I.target = player.transform;
            PixelCamera.I.SnapTo(player.Pos);
            Hud.Banner("LOCAL VISUAL REVIEW", cls.ToString() + " · Lumen Vale · WASD to move", Art.Hex("ffe08a"));
            // The panel is added to the same GameObject before this component removes itself. Its
            // Awake checks the flags and Player.I again on its own.
            if (Online.LocalReviewFlag("artreviewgear"))
                gameObject.AddComponent<LocalEquipmentReview>();
            Destroy(this);
        }
    }

    /// <summary>Local review panel for trying equipment bases, qualities,
    /// colors and weapon signatures on the player.</summary>
    public sealed class LocalEquipmentReview : MonoBehaviour
    {
        /// <summary>
        /// Holds the single instance that draws and answers PointerOver. It is set in Awake and
        /// cleared only by that same instance on destroy.
        /// </summary>
        private static LocalEquipmentReview active;

        /// <summary>
        /// Width is in unscaled GUI units. Panel positions are divided by Scale, and OnGUI
        /// multiplies them back through GUI.matrix.
        /// </summary>
        private const float Width = 498f;

        /// <summary>
        /// Slots, SlotNames and the per-slot arrays share one index. Index 4 is Weapon, which is
        /// what every selected == 4 test refers to.
        /// </summary>
        private static readonly Slot[] Slots = { Slot.Helm, Slot.Chest, Slot.Gloves,
            Slot.Boots, Slot.Weapon, Slot.Offhand };

        private static readonly string[] SlotNames = {
            "Helmet", "Armor", "Gloves", "Boots", "Weapon", "Offhand" };

        /// <summary>
        /// The button order must match the PlayerClass values, since ChangeClass casts the index
        /// and OnGUI compares it with (int)cls.
        /// </summary>
        private static readonly string[] Classes = { "Ranger", "Warrior", "Duelist", "Taoist" };

        /// <summary>
        /// The entries are cast by position to Rarity, and the five of them match the % 5 wrap on
        /// the Piece button.
        /// </summary>
        private static readonly string[] Qualities = {
            "Common", "Magic", "Rare", "Legendary", "Mythic" };

        /// <summary>
        /// dyes[] stores indexes into this array, and index 0 (white) is the reset value.
        /// </summary>
        private static readonly Color[] Dyes = { Color.white, new Color(.25f, .48f, .27f),
            new Color(.29f, .42f, .75f), new Color(.69f, .16f, .16f), new Color(.54f, .23f, .69f) };

        /// <summary>
        /// For example, a 1920-wide screen gives 1.333, clamped to 1.25, and a 960-wide screen
        /// gives 0.667, raised to 0.75.
        /// </summary>
        private float Scale =>
            Mathf.Clamp(Screen.width / 1440f, 0.75f, 1.25f);

        /// <summary>
        /// Divides the mouse position by Scale so it lands in the same unscaled space as Panel. The
        /// result is false when no panel is active or the panel is disabled.
        /// </summary>
        public static bool PointerOver =>
            active && active.enabled && active.Panel
                .Contains(GameInput.MouseGUI / active.Scale);

        /// <summary>
        /// Base numbers are 1-based per slot, and Restore resets them to 1.
        /// </summary>
        private readonly int[] bases = { 1, 1, 1, 1, 1, 1 };
        private readonly int[] dyes = new int[6];
        private readonly Rarity[] qualities = new Rarity[6];
        /// <summary>
        /// Holds every preview item Equip has created, so that any of them lying in the bag can be
        /// removed by identity.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Item> fixtures =
            new System.Collections.Generic.HashSet<Item>();
        /// <summary>
        /// Records what each slot wore when the panel woke, which is what Restore goes back to.
        /// ChangeClass rewrites the weapon and offhand entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Slot, Item>
            initial = new System.Collections.Generic.Dictionary<Slot, Item>();
        private bool open = true;
        /// <summary>
        /// weaponSignature 0 means a plain rarity model, and 1 to 3 select an entry of the class's
        /// signature array.
        /// </summary>
        private int selected, weaponSignature;
        private GUIStyle text, title, button;

        private void Awake()
        {
            if (!Online.LocalArtReview
                || !Online.LocalReviewFlag("artreviewgear") || !Player.I) { Destroy(this); return; }
            // The panel draws only with explicit Rects, so Unity's layout pass is turned off.
            active = this; base.useGUILayout = false;
            foreach (Slot slot in Slots)
                initial[slot] = Player.I.inv.Equipped(slot);
        }

        private void OnDestroy()
        {
            if (active == this) active = null;
        }

        /// <summary>
        /// Centred horizontally in unscaled units. The height is 270 for the expanded weapon view,
        /// 238 for other slots and 30 when collapsed. At 1920x1080, Scale is 1.25, so x = (1536 -
        /// 498) / 2 = 519 and y = max(72, 74) / 1.25 = 59.2.
        /// </summary>
        private Rect Panel => new Rect((Screen.width / Scale - Width) * 0.5f,
            Mathf.Max(72f, 66f * Screen.height / 1080f + 8f) / Scale, Width,
            open ? selected == 4 ? 270f : 238f : 30f);

        /// <summary>
        /// Builds a new Item from the slot's arrays on every call. Rare and above get tier 3 and
        /// lower qualities get 0.
        /// </summary>
        private void Equip(int index)
        {
            Player player = Player.I;
            Slot target = Slots[index];
            var item = new Item { slot = target,
                name = "Preview " + SlotNames[index] + " " + bases[index],
                anyClass = false, forClass = player.cls, ilvl = 1,
                appearanceBase = bases[index], rarity = qualities[index],
                tier = qualities[index] >= Rarity.Rare ? 3 : 0,
                dye = Dyes[dyes[index]] };
            // A signature replaces the power, name and dye. The first entry is Legendary and the
            // other two are Mythic.
            if (target == Slot.Weapon && weaponSignature > 0)
            {
                Power[] signatures = player.cls == PlayerClass.Ranger
                    ? new[] { Power.Gale, Power.Stormcaller, Power.RelicDawnstring }
                    : player.cls == PlayerClass.Warrior
                    ? new[] { Power.WarlordCleaver, Power.Skybreaker, Power.RelicWorldsplitter }
                    : player.cls == PlayerClass.Duelist
                    ? new[] { Power.TwinFangs, Power.WintersBite, Power.RelicEclipseFang }
                    : new[] { Power.PhoenixStaff, Power.Sunforge, Power.RelicHeavensAxis };
                item.power = signatures[weaponSignature - 1];
                item.name = Loot.Def(item.power).name;
                item.rarity = weaponSignature == 1 ? Rarity.Legendary : Rarity.Mythic;
                // Writes the forced rarity back so the Piece button shows the rarity actually
                // worn.
                qualities[index] = item.rarity; item.tier = 3;
                item.dye = Loot.PowerColor(item.power);
            }
            if (target == Slot.Weapon)
                foreach (var stat in Loot.StarterWeapon(player.cls).stats) item.stats.Add(stat);
            // The item is registered before the inventory calls and unregistered if adding or
            // equipping it fails.
            fixtures.Add(item);
            if (!player.inv.Add(item) || !player.inv.Equip(item))
            {
                fixtures.Remove(item);
                return;
            }
            // After a success, every tracked preview lying in the bag is removed, so repeated
            // changes do not pile up items there.
            player.inv.bag.RemoveAll(old => fixtures.Contains(old));
        }

        /// <summary>
        /// Resets all per-slot choices to base 1, white and Common, and re-equips each recorded
        /// original that the current class can still use.
        /// </summary>
        private void Restore()
        {
            Player player = Player.I;
            weaponSignature = 0;
            player.inv.bag.RemoveAll(old => fixtures.Contains(old));
            for (int i = 0; i < Slots.Length; i++)
            {
                bases[i] = 1;
                dyes[i] = 0;
                qualities[i] = Rarity.Common;
                if (initial.TryGetValue(Slots[i], out Item original) && original != null
                    && original.CanUse(player.cls))
                {
                    if (player.inv.Equipped(Slots[i]) != original)
                        player.inv.Equip(original);
                }
                else if (Slots[i] == Slot.Weapon)
                    player.inv.Equip(Loot.StarterWeapon(player.cls));
                else if (Slots[i] == Slot.Offhand)
                    player.inv.Equip(Loot.StarterOffhand(player.cls));
                else
                    player.inv.Unequip(Slots[i]);
                // Purges again inside the loop, since each re-equip may leave a preview in the
                // bag.
                player.inv.bag.RemoveAll(old => fixtures.Contains(old));
            }
            fixtures.Clear();
        }

        private void ChangeClass(int index)
        {
            // Restores under the old class first, so the originals are re-equipped before SetClass
            // runs.
            Restore();
            Player.I.SetClass((PlayerClass)index);
            // Only the weapon and offhand are re-recorded after the switch. The armour slots keep
            // their Awake record.
            initial[Slot.Weapon] = Player.I.inv.Equipped(Slot.Weapon);
            initial[Slot.Offhand] = Player.I.inv.Equipped(Slot.Offhand);
        }

        private void CycleBase(int direction)
        {
            int count = ReferenceEquipmentCatalog.BaseCount(Slots[selected]);
            // Wraps within 1..count. Adding count keeps the left operand non-negative for C#'s %.
            // For example, with count 4, base 1 and direction -1, (0 - 1 + 4) % 4 + 1 = 4. Base 4
            // with +1 gives 1.
            bases[selected] = (bases[selected] - 1 + direction + count) % count + 1;
            if (Slots[selected] == Slot.Weapon) weaponSignature = 0;
            Equip(selected);
        }

        private void SetOutfitQuality(Rarity quality)
        {
            weaponSignature = 0;
            for (int i = 0; i < Slots.Length; i++)
            {
                qualities[i] = quality;
                Equip(i);
            }
        }

        /// <summary>
        /// Returns true only when all six slots are filled with that rarity, so one empty slot
        /// unlights every outfit button.
        /// </summary>
        private bool OutfitQuality(Rarity quality)
        {
            foreach (Slot slot in Slots)
            {
                Item item = Player.I.inv.Equipped(slot);
                if (item == null || item.rarity != quality) return false;
            }
            return true;
        }

        private bool Button(Rect r, string label, bool chosen = false)
        {
            // Tints the background gold for a chosen button, then puts the previous colour back so
            // later controls are unaffected.
            Color c = GUI.backgroundColor;
            if (chosen) GUI.backgroundColor = new Color(0.86f, 0.67f, 0.28f);
            bool clicked = GUI.Button(r, label, button);
            GUI.backgroundColor = c;
            return clicked;
        }

        private void OnGUI()
        {
            // Only the active instance draws, and nothing is drawn without a player or during
            // class choice.
            if (active != this || !Player.I || Game.ChoosingClass) return;
            // The styles are built lazily here because GUI.skin can only be read inside OnGUI.
            if (text == null)
            {
                text = new GUIStyle(GUI.skin.label) { fontSize = 12,
                    alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip };
                title = new GUIStyle(text) { fontSize = 13, fontStyle = FontStyle.Bold };
                button = new GUIStyle(GUI.skin.button) { fontSize = 12 };
            }
            Matrix4x4 matrix = GUI.matrix; int depth = GUI.depth;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * Scale);
            // A lower GUI.depth draws on top of other OnGUI callers. The finally block restores
            // the matrix and depth, even on the collapsed early return.
            GUI.depth = -30;
            try
            {
                Rect panel = Panel;
                Color backdrop = GUI.color;
                // Draws a tinted white texture as an almost opaque backdrop, then restores
                // GUI.color for the box and the controls.
                GUI.color = new Color(0.06f, 0.075f, 0.09f, 0.97f);
                GUI.DrawTexture(panel, Texture2D.whiteTexture);
                GUI.color = backdrop; GUI.Box(panel, "");
                float x = panel.x + 8f, y = panel.y + 5f;
                GUI.Label(new Rect(x, y, 390f, 22f), "TRY EQUIPMENT", title);
                if (Button(new Rect(panel.xMax - 96f, y, 88f, 22f), open ? "Collapse" : "Expand"))
                    open = !open;
                if (!open) return;
                y += 29f;
                for (int i = 0; i < 4; i++)
                {
                    if (Button(new Rect(x + i * 121, y, 116, 25),
                        Classes[i], (int)Player.I.cls == i))
                        ChangeClass(i);
                }
                y += 31f;
                GUI.Label(new Rect(x, y, 58f, 25f), "Outfit", text);
                // Each quality button lights up only when the whole outfit is worn at that rarity.
                for (int i = 0; i < Qualities.Length; i++)
                {
                    if (Button(new Rect(x + 59f + i * 85, y, 81f, 25f), Qualities[i],
                        OutfitQuality((Rarity)i)))
                        SetOutfitQuality((Rarity)i);
                }
                y += 32f;
                for (int i = 0; i < Slots.Length; i++)
                {
                    if (Button(new Rect(x + i * 80, y, 76, 25), SlotNames[i], selected == i)) selected = i;
                }
                y += 31f;
                int count = ReferenceEquipmentCatalog.BaseCount(Slots[selected]);
                if (Button(new Rect(x, y, 42, 26), "<")) CycleBase(-1);
                Item worn = Player.I.inv.Equipped(Slots[selected]);
                // Shows "Original" for an empty slot and the item name for a signature weapon.
                // Otherwise it shows the catalog family, with underscores turned into spaces.
                string baseName = worn == null ? "Original" : worn.power != Power.None ? worn.name
                    : ReferenceEquipmentCatalog.Resolve(worn, Player.I.cls, Slots[selected]).Family.Replace('_', ' ');
                GUI.Label(new Rect(x + 46, y, 210, 26), baseName + "  ·  " + bases[selected] + "/" + count, text);
                if (Button(new Rect(x + 260, y, 42, 26), ">")) CycleBase(1);
                if (Button(new Rect(x + 310, y, 170, 26), "Piece: " + Qualities[(int)qualities[selected]]))
                {
                    // Clears the signature first so the cycled rarity is not overridden by the
                    // signature's forced rarity.
                    if (selected == 4) weaponSignature = 0;
                    qualities[selected] = (Rarity)(((int)qualities[selected] + 1) % 5);
                    Equip(selected);
                }
                y += 32f;
                if (Button(new Rect(x, y, 122, 26), "Change color"))
                {
                    dyes[selected] = (dyes[selected] + 1) % Dyes.Length;
                    Equip(selected);
                }
                if (Button(new Rect(x + 129, y, 170, 26), "Apply to outfit"))
                {
                    // Copies the selected slot's base, dye and quality to every slot, clamping the
                    // base to each slot's count. For example, base 5 on a slot with 3 bases
                    // becomes 3.
                    int shared = bases[selected]; int color = dyes[selected]; Rarity tier = qualities[selected];
                    weaponSignature = 0;
                    for (int i = 0; i < Slots.Length; i++)
                    {
                        bases[i] = Mathf.Min(shared, ReferenceEquipmentCatalog.BaseCount(Slots[i]));
                        qualities[i] = tier; dyes[i] = color;
                        Equip(i);
                    }
                }
                if (Button(new Rect(x + 310, y, 170, 26), "Restore original"))
                    Restore();
                if (selected == 4)
                {
                    y += 32f;
                    string[] names = { "Rarity model", "Legendary signature",
                        "Elemental signature", "Mythic relic" };
                    // Cycles through four states, 0 to 3, and the label array is indexed by the
                    // same value.
                    if (Button(new Rect(x, y, 480, 26), names[weaponSignature] + "  >"))
                    {
                        weaponSignature = (weaponSignature + 1) % 4; Equip(selected);
                    }
                }
                GUI.Label(new Rect(x, y + 29f, 482f, 18f),
                    "WASD: move · click: attack · hold right click: ability", text);
            }
            finally { GUI.matrix = matrix; GUI.depth = depth; }
        }
    }
}
