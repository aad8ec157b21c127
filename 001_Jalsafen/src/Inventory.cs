/*
 * Holds a character's bag, stash and equipped items, plus gold, and moves items between them. Each
 * move checks capacity and membership before changing any list, and refuses items the player has
 * already queued to drop, but only when this inventory is the current player's. Successful changes
 * play a sound, send a telemetry event and then raise onChanged so listeners can refresh. Selling
 * items converts them to gold through one shared pricing formula.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public class Inventory
    {
        public const int StashSize = 40, PageSize = 30, MaxBag = 120;
        public static int BagSize => Entitlements.BagSize;
        public readonly List<Item> bag = new List<Item>();
        public readonly List<Item> stash = new List<Item>();
        public readonly Dictionary<Slot, Item> equipped = new Dictionary<Slot, Item>();
        int goldValue;
        /// <summary>
        /// Negative values become 0, but a value below int.MinValue / 2 becomes int.MaxValue
        /// instead, so an addition that wraps past the maximum saturates; for example int.MaxValue
        /// + 10 wraps near int.MinValue and is stored as int.MaxValue.
        /// </summary>
        public int gold { get => goldValue; set => goldValue = value < 0 ? value < int.MinValue / 2 ? int.MaxValue : 0 : value; }
        public Action onChanged;
        public Action<Item> onEquip;
        public PlayerClass cls;
        /// <summary>
        /// The drop check applies only to the player's own inventory; other inventories never
        /// report a pending drop.
        /// </summary>
        bool IsPendingPlayerDrop(Item it) { return Player.I && Player.I.inv == this && CoreSharedLoot.PlayerDropPending(it); }
        /// <summary>
        /// bag.Remove both tests membership and takes the item out, so the stash is only added to
        /// once the bag has given the item up.
        /// </summary>
        public bool ToStash(Item it) { if (IsPendingPlayerDrop(it)) return false; if (stash.Count >= StashSize || !bag.Remove(it)) return false; stash.Add(it); Sfx.Play("pickup", 0.4f, 0.08f); Telemetry.InventoryEvent(this, "loot_stashed", it, 1); onChanged?.Invoke(); return true; }
        public bool FromStash(Item it) { if (bag.Count >= BagSize || !stash.Remove(it)) return false; bag.Add(it); Sfx.Play("pickup", 0.4f, 0.08f); Telemetry.InventoryEvent(this, "loot_unstashed", it, 1); onChanged?.Invoke(); return true; }
        public bool Add(Item it) { if (bag.Count >= BagSize) return false; bag.Add(it); onChanged?.Invoke(); return true; }
        public Item Equipped(Slot s) => equipped.TryGetValue(s, out var it) ? it : null;
        public bool Equip(Item it)
        {
            if (it == null || IsPendingPlayerDrop(it)) return false;
            if (!it.CanUse(cls)) { Hud.Log($"Requires {it.forClass}.", Color.red); Sfx.Play("ui"); return false; }
            bag.Remove(it);
            // The replaced item goes back to the bag, and re-equipping the same item leaves it in
            // its slot.
            if (equipped.TryGetValue(it.slot, out var prev) && prev != null && prev != it) bag.Add(prev);
            equipped[it.slot] = it;
            if (Player.I && Player.I.inv == this) Wardrobe.Learn(Player.I, it);
            Telemetry.InventoryEvent(this, "loot_equipped", it, 1);
            Sfx.Play("pickup", 0.6f);
            onChanged?.Invoke(); onEquip?.Invoke(it); return true;
        }
        public void Unequip(Slot s)
        {
            if (!equipped.TryGetValue(s, out var it) || it == null) return;
            // The weapon slot can never be emptied this way; only Equip replaces it.
            if (s == Slot.Weapon) { Hud.Log("Your hero always keeps a weapon - equip another one to swap it.", Art.Hex("ffb08a")); Sfx.Play("ui"); return; }
            if (bag.Count >= BagSize) { Hud.Log("Your bag is full - sell or stash something first.", Art.Hex("ffb08a")); Sfx.Play("ui"); return; }
            equipped.Remove(s); bag.Add(it); onChanged?.Invoke();
        }
        // Switching class re-fits the hand-slots: keep a usable item, fall back to the best usable one in the
        // bag, or - if neither exists - the new class's basic issue (a class can never be left unarmed).
        public void AdaptToClass(PlayerClass c)
        {
            cls = c;
            foreach (var s in new[] { Slot.Weapon, Slot.Offhand })
            {
                var cur = Equipped(s);
                if (cur == null || !cur.CanUse(c))
                {
                    if (cur != null) { equipped.Remove(s); if (bag.Count < BagSize) bag.Add(cur); }
                    Item best = null;
                    foreach (var it in bag)
                        if (it.slot == s && it.CanUse(c) && !IsPendingPlayerDrop(it) && (best == null || it.Score() > best.Score())) best = it;
                    if (best != null) { bag.Remove(best); equipped[s] = best; }
                    else equipped[s] = s == Slot.Weapon ? Loot.StarterWeapon(c) : Loot.StarterOffhand(c);
                }
            }
            onChanged?.Invoke();
        }
        /// <summary>
        /// Price grows linearly with ilvl and with rarity's enum index; for ilvl 10 and rarity
        /// index 2 it is (3 + 20) * (1 + 3) = 92.
        /// </summary>
        public int SalvageValue(Item it) => Mathf.RoundToInt((3 + it.ilvl * 2) * (1f + (int)it.rarity * 1.5f));
        public int SalvageMany(List<Item> items)
        {
            int total = 0;
            foreach (var it in items)
            {
                // Items that are queued to drop or are not in the bag are skipped without any
                // sale.
                if (IsPendingPlayerDrop(it) || !bag.Remove(it)) continue;
                int gained = SalvageValue(it);
                total += gained;
                Telemetry.InventoryEvent(this, "loot_sold", it, 1, "sale");
            }
            // Gold, the gold telemetry, the sound and onChanged happen once for the whole batch,
            // and only if something was sold.
            if (total <= 0) return 0;
            gold += total;
            Telemetry.InventoryEvent(this, "gold_source", null, total, "sale");
            Sfx.Play("gold", 0.7f);
            onChanged?.Invoke();
            return total;
        }
        /// <summary>
        /// Prices an item that never entered the bag; it plays no sound and raises no onChanged.
        /// </summary>
        public int SellUnbagged(Item it)
        {
            int gained = SalvageValue(it);
            gold += gained;
            Telemetry.InventoryEvent(this, "loot_sold", it, 1, "auto_sale");
            Telemetry.InventoryEvent(this, "gold_source", null, gained, "sale");
            return gained;
        }
        public void Salvage(Item it)
        {
            if (IsPendingPlayerDrop(it)) return;
            if (!bag.Remove(it)) return;
            int gained = SalvageValue(it);
            gold += gained;
            Telemetry.InventoryEvent(this, "loot_sold", it, 1, "sale");
            Telemetry.InventoryEvent(this, "gold_source", null, gained, "sale");
            Sfx.Play("gold", 0.6f);
            onChanged?.Invoke();
        }
        /// <summary>
        /// Totals one stat across all non-null equipped items.
        /// </summary>
        public float Sum(Stat s) { float x = 0; foreach (var kv in equipped) if (kv.Value != null) x += kv.Value.Get(s); return x; }
        public bool Has(Power p) { foreach (var kv in equipped) if (kv.Value != null && kv.Value.power == p) return true; return false; }
    }
}
