using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    // The whole character as one JSON record on the account: class, level and
    // experience, gold, gear wherever it is kept, talents, renown, pets, pity and
    // activity receipts, and where the character stood. Everything read back is
    // clamped - the record is a field the client owns.
    public static class CharSave
    {
        /// <summary>
        /// One stat roll on a saved item; imp keeps whether the roll was implicit so it comes back
        /// as the same kind.
        /// </summary>
        [Serializable] public class SStat { public int s; public float v; public bool imp; }
        public static float PlayedThisSession;
        [Serializable] public class SItem
        {
            /// <summary>
            /// Every field stays public and serializable because JsonUtility writes only those, and
            /// a rename changes the record's key.
            /// </summary>
            public string n;
            public string lootId;
            public int slot, rar, ilvl, pow, fc, tier;
            public int k;
            public bool any;
            public bool eq;
            public bool sh;
            public bool gr; // lost on the ground and not picked up again
            public int appearanceBase;
            public SStat[] st;
            public float r = 1f, g = 1f, b = 1f, a = 1f;
            public float gx, gz;
            // Lying at its resting point on the ground.
            public bool gp;
        }
        [Serializable] public class Data
        {
            // Save format version.
            public int v = 4;
            public int cls;
            public int level = 1;
            public long xp;
            public int gold;
            public SItem[] items;
            public long played;
            public float hp = 1f;
            public float px, pz;      // now, not where you started
            public bool safe;         // in a safe zone when saved
            public bool hasPos;       // false when saved dead
            public int[] tal, rk, rf; // RF_* flags
            public int ft, fs, cu, pl, ch;
            public int[] cx;          // item codex - ids you've worn or owned
            public int[] bk;          // beast kills, by kind - the lifetime tally feeds Mastery
            public int ds;            // consecutive days played - the daily login gift's streak
            public long rx;           // rested XP banked - extra xp on a future kill, to the cap
            public string rd;         // the day it was last banked
            public int[] pt;          // pets owned, by Pets kind
            public int pa, pm;        // active pet + 1 (0 none), mishap steps
            public int preferredRelic; // persistent preferred Relic family: 0 automatic, else Power ordinal
            public int[] sb;          // soul-reaper book
            public int[] gs;          // gear-set slots, as indexes into items
            public SItem[] wd;        // the look of remembered gear, stripped of the effects it no longer has
            public int[] wt;          // each remembered look's tier, aligned with wd
            public int lp, lc, em;    // lode shards, lode crowns, em
            public int ec, ed, en, eu, ep;
            public int ar;            // activity revision
            public string aq;         // activity receipt
            public long lr;           // shared-loot revision
            public string lq;         // shared-loot receipt
            public int pr;            // personal pity revision
            public string pq;         // personal pity receipt
            public string pe;         // personal pity epoch
            public int ps;            // personal pity sequence
            public string map = "LumenVale";
        }
        public static SItem PackLook(Item it)
        {
            // A look keeps name, slot, rarity, dye and appearance, but its stats, kill count and
            // loot id are cleared so nothing but the appearance survives.
            var data = Pack(it, false);
            data.st = null;
            data.k = 0;
            data.lootId = null;
            return data;
        }
        public static Item UnpackLook(SItem saved) { return Unpack(saved); }
        public static SItem PackActivityItem(Item it) { return Pack(it, false); }
        static SItem Pack(Item it, bool equipped)
        {
            var s = new SItem { n = it.name, lootId = it.lootId, slot = (int)it.slot, rar = (int)it.rarity, ilvl = it.ilvl, pow = (int)it.power, fc = (int)it.forClass, tier = it.tier, k = it.kills, appearanceBase = it.appearanceBase, any = it.anyClass, eq = equipped,
                r = it.dye.r, g = it.dye.g, b = it.dye.b, a = it.dye.a };
            s.st = new SStat[it.stats.Count];
            for (int i = 0; i < it.stats.Count; i++) s.st[i] = new SStat { s = (int)it.stats[i].stat, v = it.stats[i].value, imp = it.stats[i].implicitStat };
            return s;
        }
        static Item Unpack(SItem s)
        {
            // Kill count and appearance base are floored at zero, since a negative value read back
            // would reach whatever indexes or counts with them.
            var it = new Item { name = s.n, lootId = s.lootId, slot = (Slot)s.slot, rarity = (Rarity)s.rar, ilvl = s.ilvl, power = (Power)s.pow, forClass = (PlayerClass)s.fc, tier = s.tier, kills = Mathf.Max(0, s.k), appearanceBase = Mathf.Max(0, s.appearanceBase), anyClass = s.any,
                dye = new Color(s.r, s.g, s.b, s.a) };
            // A null stat array reads as an item with no stats, never as a failure.
            if (s.st != null) foreach (var st in s.st) it.stats.Add(new StatRoll { stat = (Stat)st.s, value = st.v, implicitStat = st.imp });
            return it;
        }

        public static Data Capture(Player p)
        {
            // The record is built in one initializer, then the items are appended, because the
            // item indexes must exist before GearSets can refer to them.
            var d = new Data
            {
                cls = (int)p.cls, level = p.level, xp = p.xp, gold = p.inv.gold,
                hp = p.maxHp > 0 ? Mathf.Clamp01(p.hp / p.maxHp) : 1,
                map = World.Map.ToString(),
                px = p.Pos.x, pz = p.Pos.z, safe = World.InSafeZone(p.Pos),
                // A dead character's position is not kept.
                hasPos = !p.dead,
                tal = (int[])p.talents.Clone(), rk = (int[])p.renownKills.Clone(), rf = (int[])p.renownFlags.Clone(),
                ft = p.feats, fs = p.featsSeeded ? 1 : 0, cu = p.curios, pl = Loot.rollsSinceLegendary, rx = p.restedXp, rd = p.restedDay, ch = p.chestsOpened,
                cx = new List<int>(p.codex).ToArray(), bk = p.beastKills != null ? (int[])p.beastKills.Clone() : null,
                ds = p.dayStreak, played = (long)p.played,
                pt = p.pets != null ? (int[])p.pets.Clone() : null, pa = p.activePet + 1, pm = p.petMiss,
                preferredRelic = Loot.Def(p.preferredRelic).relic ? (int)p.preferredRelic : 0,
                sb = SoulreaperKit.SaveBook(p),
                // Clamp on the way out as well as the way in: a client is not trusted to obey its own guards.
                lp = p.lodeShards & 0x3FFFFFFF, lc = Mathf.Clamp(p.lodeCrowns, 0, 100), em = Mathf.Clamp(p.em, 0, 999),
                ec = Mathf.Max(0, p.ec), ed = p.ed & 0x7FFFFFFF, en = p.en & 0x7FFFFFFF, eu = p.eu & 0x3FFFFFFF, ep = p.ep & 0x0FFFFFFF,
                ar = Activities.RevisionFor(p), aq = Activities.ReceiptFor(p), lr = CoreSharedLoot.RevisionFor(p), lq = CoreSharedLoot.ReceiptFor(p),
                pr = CoreSharedLoot.PityRevisionFor(p), pq = CoreSharedLoot.PityReceiptFor(p), pe = CoreSharedLoot.PersonalPityEpochFor(p), ps = CoreSharedLoot.PersonalPitySequenceFor(p),
            };
            var items = new List<SItem>();
            // Keyed by item identity, so the same object in two places keeps the index of
            // whichever pass saw it last.
            var ids = new Dictionary<Item, int>();
            // Equipped pieces first, then the bag; ids maps each item to its index for GearSets.
            foreach (var kv in p.inv.equipped) if (kv.Value != null) { ids[kv.Value] = items.Count; items.Add(Pack(kv.Value, true)); }
            foreach (var it in p.inv.bag) if (it != null) { ids[it] = items.Count; items.Add(Pack(it, false)); }
            // The stash travels too.
            foreach (var it in p.inv.stash) if (it != null) { ids[it] = items.Count; var ss = Pack(it, false); ss.sh = true; items.Add(ss); }
            d.gs = GearSets.Save(p, ids);
            d.wd = Wardrobe.SaveLooks(p, out var wardrobeTiers);
            d.wt = wardrobeTiers;
            // Lost pieces still on the ground are saved with the place they rest.
            foreach (var loot in LootDrop.All)
            {
                // Only pieces the character lost are saved, and never one already saved from the
                // inventory, so a lost piece cannot come back twice.
                if (loot && loot.item != null && p.lastLost.Contains(loot.item) && !ids.ContainsKey(loot.item))
                {
                    var g = Pack(loot.item, false); var rest = loot.Rest; g.gr = true; g.gp = true; g.gx = rest.x; g.gz = rest.z; items.Add(g);
                }
            }
            // Ground pieces come after equipped, bag and stash, so the indexes handed to GearSets
            // stay valid.
            d.items = items.ToArray();
            return d;
        }

        public static string ToJson(Player p) { return JsonUtility.ToJson(Capture(p)); }
        public static Data Parse(string json)                                  // null on malformed input
        {
            // Empty text and an empty object both mean no record at all, not a broken one.
            if (string.IsNullOrEmpty(json) || json == "{}") return null;       // nothing on record: a first login
            try { return JsonUtility.FromJson<Data>(json); }
            catch { return null; }                                             // a malformed record reads as none
        }
        // True when a save can be restored - found, or absent altogether. False means
        // a character's record exists but cannot be read. Callers that are about to
        // overwrite one of those must refuse: the record is the only copy left.
        public static bool Readable(string json)
        {
            // Same empty checks as Parse: a blank record is readable, while one that is present
            // but fails to parse is not.
            return string.IsNullOrEmpty(json) || json == "{}" || Parse(json) != null;
        }

        public static void Apply(Player p, Data d)
        {
            // Cleared before the null check as well, so a failed read cannot keep the previous
            // character's drops.
            ground.Clear(); // built fresh every apply: a re-login must not reconstruct its drops twice
            if (d == null) return;                                       // first login, or a read that failed
            // The relic preference is checked against the relic table again on the way in.
            p.preferredRelic = Loot.Def((Power)d.preferredRelic).relic ? (Power)d.preferredRelic : Power.None;
            Activities.Bind(p, d.ar, d.aq);
            CoreSharedLoot.Bind(p, d.lr, d.lq, d.pr, d.pq, d.pl, false);
            // Clamp everything that feeds a loop or a count: the save is a web field the client owns.
            p.level = Mathf.Max(1, d.level);
            p.xp = System.Math.Max(0L, d.xp);
            p.inv.gold = Mathf.Max(0, d.gold);
            // An empty item list leaves the current inventory untouched instead of wiping it.
            if (d.items != null && d.items.Length > 0)
            {
                // Silence the change hooks while the inventory is rebuilt.
                var on = p.inv.onChanged; var onEquip = p.inv.onEquip;
                // Hooks stay off while the inventory is cleared and refilled, and are put back
                // afterwards.
                p.inv.onChanged = null; p.inv.onEquip = null;
                p.inv.bag.Clear(); p.inv.stash.Clear(); p.inv.equipped.Clear();
                // Indexed like d.items, with null for ground pieces, so the gear-set indexes line
                // up with the saved order.
                var fresh = new Item[d.items.Length];
                for (int i = 0; i < d.items.Length; i++)
                {
                    var s = d.items[i];
                    if (s.gr) { ground.Add(new Ground { item = Unpack(s), at = new Vector3(s.gx, 0f, s.gz), placed = s.gp }); continue; }
                    var it = Unpack(s);
                    fresh[i] = it;
                    // The stash holds at most 40; any beyond that are dropped on load.
                    if (s.sh) { if (p.inv.stash.Count < 40) p.inv.stash.Add(it); continue; }
                    // The first equipped piece for a slot wins; a duplicate goes to the bag, which
                    // holds at most 120.
                    if (s.eq && !p.inv.equipped.ContainsKey(it.slot)) p.inv.equipped[it.slot] = it;
                    else if (p.inv.bag.Count < 120) p.inv.bag.Add(it);
                }
                // Wield is mandatory. A missing/corrupt record cannot leave a character unarmed.
                if (!p.inv.equipped.ContainsKey(Slot.Weapon)) p.inv.equipped[Slot.Weapon] = Loot.StarterWeapon(p.cls);
                GearSets.Load(p, d.gs, fresh);
                Wardrobe.Load(p, d.wd, d.wt);
                // Every carried piece is taught to the wardrobe after the remembered looks load,
                // so the looks cannot overwrite them.
                foreach (var kv in p.inv.equipped) Wardrobe.Learn(p, kv.Value);
                foreach (var it in p.inv.bag) Wardrobe.Learn(p, it);
                foreach (var it in p.inv.stash) Wardrobe.Learn(p, it);
                p.inv.onChanged = on; p.inv.onEquip = onEquip;
            }
            // Talents outside -1..2 are clamped, and missing entries read as -1.
            for (int i = 0; i < p.talents.Length; i++) p.talents[i] = d.tal != null && i < d.tal.Length ? Mathf.Clamp(d.tal[i], -1, 2) : -1;
            // Renown arrays are 24 long; 0x7 keeps only the three low flag bits.
            for (int i = 0; i < 24; i++)
            {
                p.renownKills[i] = d.rk != null && i < d.rk.Length ? Mathf.Max(0, d.rk[i]) : 0;
                p.renownFlags[i] = d.rf != null && i < d.rf.Length ? d.rf[i] & 0x7 : 0;
            }
            // Only the low 28 feat bits survive: 1 << 28 minus 1 is 0x0FFFFFFF.
            p.feats = d.ft & (1 << 28) - 1;
            p.featsSeeded = d.fs == 1;
            p.curios = Mathf.Max(0, d.cu);
            Loot.RestorePity(d.pl);
            p.restedXp = System.Math.Max(0L, d.rx); p.restedDay = d.rd ?? ""; p.chestsOpened = Mathf.Max(0, d.ch);
            p.codex.Clear(); if (d.cx != null) foreach (var id in d.cx) p.codex.Add(id);
            p.dayStreak = Mathf.Clamp(d.ds, 0, 7); p.played = System.Math.Max(0L, d.played);
            // Clamp on every path - a save is a web field the client owns.
            p.beastKills = new int[Mastery.Kinds];
            if (d.bk != null) for (int i = 0; i < d.bk.Length && i < p.beastKills.Length; i++) p.beastKills[i] = Mathf.Max(0, d.bk[i]);
            p.pets = new int[Pets.Count];
            // The low four bits are a level clamped to 0..5; bit 0x10 is carried through as a
            // separate flag.
            if (d.pt != null) for (int i = 0; i < d.pt.Length && i < p.pets.Length; i++) p.pets[i] = Mathf.Clamp(d.pt[i] & 0xF, 0, 5) | (d.pt[i] & 0x10);
            // The active pet is stored plus one, so 0 means none; an id out of range or not owned
            // falls back to -1.
            p.activePet = d.pa - 1 >= 0 && d.pa - 1 < Pets.Count && Pets.Owned(p, d.pa - 1) ? d.pa - 1 : -1;
            p.petMiss = Mathf.Clamp(d.pm, 0, 40);
            SoulreaperKit.LoadBook(p, d.sb);
            p.lodeShards = d.lp & 0x3FFFFFFF; p.lodeCrowns = Mathf.Clamp(d.lc, 0, 100); p.em = Mathf.Clamp(d.em, 0, 999);
            p.ec = Mathf.Max(0, d.ec); p.ed = d.ed & 0x7FFFFFFF; p.en = d.en & 0x7FFFFFFF; p.eu = d.eu & 0x3FFFFFFF; p.ep = d.ep & 0x0FFFFFFF;
            // Every power the character carries counts toward the codex.
            foreach (var kv in p.inv.equipped) if (kv.Value != null && kv.Value.power != Power.None) p.codex.Add((int)kv.Value.power);
            foreach (var it in p.inv.bag) if (it.power != Power.None) p.codex.Add((int)it.power);
            foreach (var it in p.inv.stash) if (it.power != Power.None) p.codex.Add((int)it.power);
            // Stats are recalculated first because the health below is scaled by the new max.
            p.RecalcStats(); p.RebuildVisual();
            // Clamped up off the floor: a login must never open with the character dead.
            p.hp = Mathf.Max(1f, p.maxHp * Mathf.Clamp(d.hp, 0.25f, 1f));
        }

        // Lost gear comes back: pieces resting on the ground are dropped again where they
        // rested; the rest go into the bag or stash, or at the character's feet when both are full.
        public static void RestoreGround(Player p, bool onGround = true)
        {
            // With no player, the pending pieces are discarded and not kept for a later call.
            if (!p || ground.Count == 0) { ground.Clear(); return; }     // nothing fell, or no hero to find it by
            int dropped = 0, back = 0;
            foreach (var g in ground)
            {
                // With onGround false, every piece goes for the inventory first, including ones
                // that had a resting place.
                if (!onGround || !g.placed)
                {
                    if (p.inv.bag.Count < Inventory.BagSize || p.inv.stash.Count < 40)   // a full character finds it at its feet instead
                    {
                        if (p.inv.bag.Count < Inventory.BagSize) p.inv.bag.Add(g.item); else p.inv.stash.Add(g.item);
                        Wardrobe.Learn(p, g.item);
                        if (g.item.power != Power.None) p.codex.Add((int)g.item.power);
                        back++; continue;
                    }
                }
                // A piece with a resting place goes back near it, searching a radius of 60 for
                // walkable ground; all others fall at the player's feet.
                var at = g.placed && onGround ? World.NearestWalkable(g.at, 60) : p.Pos;
                LootDrop.restoring = true;
                // The restoring flag is reset in finally, so an exception while spawning cannot
                // leave it stuck on.
                try { LootDrop.SpawnItem(at, g.item, true, "loot"); }
                finally { LootDrop.restoring = false; }
                // Marked lost again so the next save keeps it on the ground.
                p.lastLost.Add(g.item);
                dropped++;
            }
            ground.Clear();
            if (dropped > 0) Hud.Log(dropped == 1 ? "Your dropped gear still lies where you fell."
                : dropped + " pieces of your dropped gear still lie where you fell.", Art.Hex("ffb08a"));
            if (back > 0) Hud.Log(back == 1 ? "Gear you dropped when you fell is back in your bag."
                : back + " pieces of gear you dropped when you fell are back in your bag.", Art.Hex("8affc0"));
        }
        struct Ground { public Item item; public Vector3 at; public bool placed; }
        static readonly List<Ground> ground = new List<Ground>();
        // The map the character was saved on. A save from another build may name a map
        // this one doesn't know; that falls back to the start map.
        public static MapId MapOf(Data d) { MapId m; return d != null && !string.IsNullOrEmpty(d.map) && Enum.TryParse(d.map, out m) ? m : MapId.LumenVale; }
    }
}
