using System.Collections.Generic;

namespace Jalsafen
{
    // Gear loadouts: up to 3 saved rigs. Store() looks at what you're wearing now; Wear() equips each
    // piece that is still in the bag.
    //
    // Only items are checked: if one is sold or consumed, Wear skips THAT slot and equips the rest.
    // Wear fires the wearer's onChanged once at the end so the renderer refreshes.
    public static class GearSets
    {
        public const int Count = 3, Slots = 8;

        // The loadouts belong to the hero that built them, not to whoever opens the wardrobe next.
        static Player owner;
        /// <summary>
        /// If a different Player comes in, all three sets are wiped so one hero can never wear
        /// another hero's items.
        /// </summary>
        static void Own(Player p)
        {
            if (owner == p) return;
            owner = p;
            for (int i = 0; i < Count; i++) sets[i] = null;
        }

        /// <summary>
        /// k must be in 0..Count-1. Nothing here checks the range.
        /// </summary>
        public static bool Has(Player p, int k) { Own(p); return sets[k] != null; }

        public static void Store(Player p, int k)
        {
            Own(p);
            var o = new Item[Slots];
            // Empty slots are stored as null, and Wear leaves those slots as they are without
            // clearing them.
            for (int i = 0; i < Slots; i++) o[i] = p.inv.Equipped((Slot)i);
            sets[k] = o;
            Online.SaveChar();
        }

        // Swap the slots to the loadout; returns how many slots actually changed.
        public static int Wear(Player p, int k)
        {
            Own(p);
            var o = sets[k]; if (o == null) return 0;
            // The callback is detached so that each Equip call skips its own refresh. It is
            // restored afterwards even if no slot changed.
            var cb = p.inv.onChanged; p.inv.onChanged = null;   // one refresh at the end, not eight
            int n = 0;
            for (int i = 0; i < Slots; i++)
            {
                var it = o[i];
                if (it == null) continue;
                if (p.inv.Equipped((Slot)i) == it) continue;
                // A piece that is already worn counts as in place. Any other piece must still be
                // in the bag, or the slot is skipped.
                if (!p.inv.bag.Contains(it)) continue;          // sold/gone: skip this slot, equip the rest
                if (p.inv.Equip(it)) n++;
            }
            p.inv.onChanged = cb;
            // The callback fires once, and only when at least one slot actually changed.
            if (n > 0 && cb != null) cb();
            return n;
        }

        // Save: for each set, the bag index of each of its 8 pieces (-1 = empty / piece gone).
        public static int[] Save(Player p, Dictionary<Item, int> index)
        {
            Own(p);
            bool any = false;
            int[] gs = new int[Count * Slots];
            for (int k = 0; k < Count; k++)
                for (int i = 0; i < Slots; i++)
                {
                    // A piece missing from the index, such as one sold since Store, is saved as
                    // -1, and the rest of the set is kept.
                    gs[k * Slots + i] = (sets[k] != null && sets[k][i] != null && index.TryGetValue(sets[k][i], out int id)) ? id : -1;
                    if (sets[k] != null) any = true;
                }
            // Returns null when all three sets are empty, so nothing is written for heroes without
            // loadouts.
            return any ? gs : null;
        }

        // Load: `unpacked` is the bag list in save order, so each index points back to the same item.
        public static void Load(Player p, int[] gs, Item[] unpacked)
        {
            // The owner is set directly, so the Own check that follows does not wipe the sets that
            // were just loaded.
            owner = p;
            for (int k = 0; k < Count; k++)
            {
                sets[k] = null;
                // A short or missing array leaves the later sets empty and does not throw.
                if (gs == null || gs.Length < (k + 1) * Slots) continue;
                var o = new Item[Slots]; bool any = false;
                for (int i = 0; i < Slots; i++)
                {
                    int id = gs[k * Slots + i];
                    if (id >= 0 && id < unpacked.Length && unpacked[id] != null) { o[i] = unpacked[id]; any = true; }
                }
                // A set whose indices all fail to resolve stays null, so Has reports it as empty.
                if (any) sets[k] = o;
            }
        }

        static readonly Item[][] sets = new Item[Count][];
    }
}
