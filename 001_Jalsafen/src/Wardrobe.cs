using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Transmog wardrobe: a static wardrobe of the character's own appearance gear per
    // slot. You pick one look per slot to WEAR while your real, stat-bearing gear stays
    // underneath (Dress hands out a visual copy, never touching the real Inventory).
    //
    // Look source = items the character has worn (Learn). VIP alone is the on/off gate.
    //
    // Bound to the CHARACTER (saved in CharSave), so one character's cosmetics never
    // carry over to the next character even though the static storage is shared.
    //
    // Only the first VisibleSlots slots of the Slot enum keep looks.
    public static class Wardrobe
    {
        public const int PerSlot = 16;     // most gear pieces a single slot remembers
        public const int VisibleSlots = 6; // the first slots of the Slot enum

        static readonly List<Item>[] looks = new List<Item>[VisibleSlots];
        static readonly int[] chosen = { -1, -1, -1, -1, -1, -1 }; // per slot, -1 = wear the real gear
        static Player owner; // the character the lists belong to

        static void Own(Player p)
        {
            // Switching to a different character clears all looks and choices, so the shared
            // static storage never mixes characters.
            if (owner == p) return;
            owner = p;
            for (int s = 0; s < VisibleSlots; s++) { looks[s] = new List<Item>(); chosen[s] = -1; }
        }

        // The menu's list: that character's learned looks for this slot.
        public static List<Item> Looks(Player p, Slot s) { Own(p); return (int)s < VisibleSlots ? looks[(int)s] : null; }
        /// <summary>
        /// Slots past VisibleSlots always report -1.
        /// </summary>
        public static int Chosen(Player p, Slot s) { Own(p); return (int)s < VisibleSlots ? chosen[(int)s] : -1; }
        public static bool Active(Player p)
        {
            // Without VIP nothing overrides, even if choices are stored.
            if (!Entitlements.Vip || !p) return false;
            Own(p);
            foreach (int c in chosen) if (c >= 0) return true;
            return false;
        }

        // Two equipped items are "the same look" when everything that shapes the look
        // matches. Gear with an appearance base keys on that base instead of its name
        // and item level band.
        static bool Same(Item a, Item b)
        {
            // ilvl / 10 groups levels in bands of ten: 23 and 27 match, but 29 and 30 do not.
            return a.slot == b.slot && a.rarity == b.rarity && a.tier == b.tier && a.power == b.power
                && a.appearanceBase == b.appearanceBase && a.forClass == b.forClass && a.dye == b.dye
                && (a.appearanceBase > 0 || (a.name == b.name && a.ilvl / 10 == b.ilvl / 10));
        }

        public static void Learn(Player p, Item it)
        {
            if (!p || it == null || (int)it.slot >= VisibleSlots) return;
            Own(p);
            List<Item> list = looks[(int)it.slot];
            foreach (Item e in list) if (Same(e, it)) return; // already wardrobed
            list.Add(LookOf(it));
            if (list.Count > PerSlot)
            {
                // Full: retire the oldest non-chosen look (a favourite survives).
                int keep = chosen[(int)it.slot], drop = keep == 0 ? 1 : 0;
                list.RemoveAt(drop);
                // Only a choice after the removed entry moves down one so it keeps pointing at the
                // same look.
                if (keep > drop) chosen[(int)it.slot] = keep - 1;
            }
        }

        // The bare appearance of a piece. Not a clone: only the fields that shape the
        // look are copied, so no lists are shared with the real item.
        static Item LookOf(Item it)
        {
            return new Item { name = it.name, slot = it.slot, rarity = it.rarity, ilvl = it.ilvl,
                power = it.power, forClass = it.forClass, anyClass = it.anyClass,
                tier = it.tier, appearanceBase = it.appearanceBase, dye = it.dye };
        }
        public static void Choose(Player p, Slot s, int index)
        {
            Own(p);
            if ((int)s >= VisibleSlots) return;
            // Any out-of-range index, including a negative one, falls back to -1 (real gear).
            chosen[(int)s] = index >= 0 && index < looks[(int)s].Count ? index : -1;
            p.RebuildVisual();
            Online.SaveChar();
        }

        // The dressed copy: the REAL inventory with each chosen look swapped in
        // (cosmetics only; stats stay on the real gear). Returns the real inventory
        // untouched when there is nothing to override.
        public static Inventory Dress(Player p, Inventory real)
        {
            if (!Active(p)) return real;
            Inventory d = new Inventory { cls = real.cls };
            // Copy the dictionary so that swapping looks never changes the real equipped gear.
            foreach (KeyValuePair<Slot, Item> kv in real.equipped) d.equipped[kv.Key] = kv.Value;
            for (int s = 0; s < VisibleSlots; s++)
            {
                int c = chosen[s];
                if (c < 0 || c >= looks[s].Count) continue;
                if (real.Equipped((Slot)s) == null) continue; // you don't wear that slot
                Item look = looks[s][c];
                // A look this class cannot use leaves the real piece visible.
                if (look.CanUse(real.cls)) d.equipped[(Slot)s] = look; // else your real gear shows
            }
            return d;
        }

        // Cheap change-detector for the chosen looks.
        public static int Signature(Player p)
        {
            if (!Active(p)) return 0;
            int h = 7;
            // Unchecked int math, so overflow wraps instead of throwing. An unchanged choice
            // always gives the same value.
            for (int s = 0; s < VisibleSlots; s++) h = h * 31 + chosen[s];
            return h;
        }

        // ---- persistence: the CHARACTER's looks, saved with its gear ----
        public static CharSave.SItem[] SaveLooks(Player p, out int[] choice)
        {
            Own(p);
            List<CharSave.SItem> all = new List<CharSave.SItem>();
            choice = new int[VisibleSlots];
            for (int s = 0; s < VisibleSlots; s++)
            {
                choice[s] = -1;
                for (int i = 0; i < looks[s].Count; i++)
                {
                    // choice holds a position in the flat saved array, not a per-slot index. Load
                    // matches it against the array position n.
                    if (chosen[s] == i) choice[s] = all.Count;
                    all.Add(CharSave.PackLook(looks[s][i]));
                }
            }
            // Null when no looks are stored for any slot.
            return all.Count > 0 ? all.ToArray() : null;
        }
        public static void Load(Player p, CharSave.SItem[] wd, int[] wt)
        {
            // Owner is set directly so the next Own call for this player keeps the loaded lists
            // instead of wiping them.
            owner = p;
            for (int s = 0; s < VisibleSlots; s++) { looks[s] = new List<Item>(); chosen[s] = -1; }
            if (wd == null) return;
            for (int n = 0; n < wd.Length; n++)
            {
                CharSave.SItem e = wd[n];
                if (e == null || e.slot < 0 || e.slot >= VisibleSlots) continue;
                if (looks[e.slot].Count >= PerSlot) continue;
                // Set before Add, so Count is exactly the index the look is about to take. Entries
                // past PerSlot are skipped before this, so a choice that pointed at them is
                // dropped.
                if (wt != null && e.slot < wt.Length && wt[e.slot] == n) chosen[e.slot] = looks[e.slot].Count;
                looks[e.slot].Add(CharSave.UnpackLook(e));
            }
        }
    }
}
