/*
 * Maps each EnemyKind to the stat block for that kind of enemy. Def switches on the kind, and each
 * listed kind returns a newly built EnemyDef holding a display name, an archetype, hp, dmg, speed,
 * range, xp, radius, height, aggro and, for some kinds, an element. A kind with no case drops out
 * of the switch and goes to BeyondDef, whose out value is returned when it reports true; otherwise
 * a generic entry named "?" comes back, so every kind gets some entry. Def writes no state, so
 * callers can use it in any order. Many entries take values from shared names such as RmWideAfter,
 * TallyWalk and RmSeen instead of literals, which ties those entries together.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Def gets its result in three steps: one switch with a return per case, then the
        /// BeyondDef lookup, then a fallback. C# rejects duplicate case labels, so each EnemyKind
        /// maps to at most one literal entry here. Every call evaluates a fresh object initializer,
        /// so a caller that edits the returned EnemyDef does not change what the next call returns.
        /// Fields an initializer leaves out, such as element on many kinds or arch on the fallback,
        /// keep whatever default EnemyDef gives them.
        /// </summary>
        public static EnemyDef Def(EnemyKind k)
        {
            // The switch has no default branch, so a kind without a case leaves it without
            // returning and goes on to BeyondDef below. A new EnemyKind therefore needs a case
            // here or handling in BeyondDef, or it ends up with the "?" entry.
            switch (k)
            {
                // Slime's hp comes from RmSeen. The same name sets Fire Imp's hp, Totem's xp, Dune
                // Stalker's xp and the fallback's hp, so editing RmSeen changes all five at once.
                case EnemyKind.Slime:
                    return new EnemyDef
                    {
                        name = "Slime", arch = Archetype.Hop, hp = RmSeen, dmg = 7f,
                        speed = 3.1f, range = 1.7f, xp = 10f, radius = 0.5f,
                        height = 1f, aggro = 8.5f,
                    };
                // Grey Wolf's height uses TallyWalk. That name also sets the height of Frostfang
                // Wolf, Tusked Boar, Gale Hound and Sand Shark, and the radius of Shellback
                // Juggernaut, Orrery Warden, Scalebreaker and Halo Sentinel. Changing it therefore
                // moves two different fields across nine entries.
                case EnemyKind.Wolf:
                    return new EnemyDef
                    {
                        name = "Grey Wolf", arch = Archetype.Lunge, hp = 42f, dmg = 8f,
                        speed = 6.6f, range = 4.6f, xp = 14f, radius = 0.55f,
                        height = TallyWalk, aggro = 10f,
                    };
                // Goblin Bomber and Goblin Archer (the GoblinArcher case) share arch Ranged, range
                // 10, radius 0.4, height 1.4 and aggro 11. The Bomber differs only in hp (38
                // against 34), dmg (11 against 9), speed (4.5 against 4.3) and xp (16 against 14).
                case EnemyKind.GoblinBomber:
                    return new EnemyDef
                    {
                        name = "Goblin Bomber", arch = Archetype.Ranged, hp = 38f, dmg = 11f,
                        speed = 4.5f, range = 10f, xp = 16f, radius = 0.4f,
                        height = 1.4f, aggro = 11f,
                    };
                // Mire Lurker is the first Burrow entry. Every Burrow entry in the table (Mire
                // Lurker, Lava Serpent, Lantern Angler, Bone Crawler, Sand Shark, Sand Wraith)
                // pairs a speed of 6.5 or more with a range of at least 9, or RmWideAfter.
                case EnemyKind.MireLurker:
                    return new EnemyDef
                    {
                        name = "Mire Lurker", arch = Archetype.Burrow, hp = 95f, dmg = 16f,
                        speed = 6.5f, range = 9f, xp = 30f, radius = 0.6f,
                        height = 1.6f, aggro = 9f, element = Element.Poison,
                    };
                // Glacier Golem and Yeti share arch Slam, element Frost, range 3, height 2.8 and
                // aggro 9. The Golem is slower (3.1 against 3.6) but has more hp (210 against
                // 170), more dmg (23 against 21) and more xp (55 against 46).
                case EnemyKind.GlacierGolem:
                    return new EnemyDef
                    {
                        name = "Glacier Golem", arch = Archetype.Slam, hp = 210f, dmg = 23f,
                        speed = 3.1f, range = 3f, xp = 55f, radius = 0.95f,
                        height = 2.8f, aggro = 9f, element = Element.Frost,
                    };
                // Cinder Salamander is a Fire Lunge. Compared with the Grey Wolf it is faster (7.4
                // against 6.6), reaches further (6.5 against 4.6) and has 55 hp against 42.
                case EnemyKind.Salamander:
                    return new EnemyDef
                    {
                        name = "Cinder Salamander", arch = Archetype.Lunge, hp = 55f, dmg = 13f,
                        speed = 7.4f, range = 6.5f, xp = 22f, radius = 0.55f,
                        height = 0.9f, aggro = 11f, element = Element.Fire,
                    };
                // Bog Toad's dmg comes from RmWideAfter, the name used most often in this table.
                // It also fills xp, aggro, range or hp on many other entries, so a change to
                // RmWideAfter moves all of those fields together.
                case EnemyKind.BogToad:
                    return new EnemyDef
                    {
                        name = "Bog Toad", arch = Archetype.Ranged, hp = 70f, dmg = RmWideAfter,
                        speed = 3.8f, range = 9f, xp = 22f, radius = 0.7f,
                        height = 1.1f, aggro = 10f, element = Element.Poison,
                    };
                // The Archer keeps the Bomber's range 10 and aggro 11 but is the weaker of the two
                // goblins on every differing number.
                case EnemyKind.GoblinArcher:
                    return new EnemyDef
                    {
                        name = "Goblin Archer", arch = Archetype.Ranged, hp = 34f, dmg = 9f,
                        speed = 4.3f, range = 10f, xp = 14f, radius = 0.4f,
                        height = 1.4f, aggro = 11f,
                    };
                // Orc Brute is a Slam with no element. Its hp of 150 is below the Yeti's 170 and
                // the Glacier Golem's 210, and its range of 2.8 is a little shorter than their 3.
                case EnemyKind.Brute:
                    return new EnemyDef
                    {
                        name = "Orc Brute", arch = Archetype.Slam, hp = 150f, dmg = 20f,
                        speed = 3.4f, range = 2.8f, xp = 42f, radius = 0.8f,
                        height = 2.6f, aggro = 8.5f,
                    };
                // Rune Shard pairs a Hop archetype with aggro 40, the largest literal aggro in the
                // table; the next is Spiderling's 25. It pays only 6 xp against Slime's 10.
                case EnemyKind.Shard:
                    return new EnemyDef
                    {
                        name = "Rune Shard", arch = Archetype.Hop, hp = 55f, dmg = 10f,
                        speed = 4.2f, range = 1.8f, xp = 6f, radius = 0.5f,
                        height = 1f, aggro = 40f, element = Element.Arcane,
                    };
                // Frostfang Wolf is the Grey Wolf entry with element Frost and small raises: hp 44
                // against 42, speed 6.9 against 6.6, range 4.8 against 4.6 and xp 15 against 14.
                // Its dmg 8, radius 0.55, height TallyWalk and aggro 10 are unchanged.
                case EnemyKind.FrostWolf:
                    return new EnemyDef
                    {
                        name = "Frostfang Wolf", arch = Archetype.Lunge, hp = 44f, dmg = 8f,
                        speed = 6.9f, range = 4.8f, xp = 15f, radius = 0.55f,
                        height = TallyWalk, aggro = 10f, element = Element.Frost,
                    };
                // The Yeti trades 40 hp and 2 dmg from the Glacier Golem for 0.5 more speed.
                case EnemyKind.Yeti:
                    return new EnemyDef
                    {
                        name = "Yeti", arch = Archetype.Slam, hp = 170f, dmg = 21f,
                        speed = 3.6f, range = 3f, xp = 46f, radius = 0.9f,
                        height = 2.8f, aggro = 9f, element = Element.Frost,
                    };
                // Ice Wisp shares range 10 and aggro 11 with the two goblin Ranged entries and
                // adds element Frost. Star Wisp, further down, raises every combat number over it:
                // hp 40 against 32, dmg 13 against 9 and range 11 against 10.
                case EnemyKind.IceWisp:
                    return new EnemyDef
                    {
                        name = "Ice Wisp", arch = Archetype.Ranged, hp = 32f, dmg = 9f,
                        speed = 4f, range = 10f, xp = 15f, radius = 0.45f,
                        height = 1.6f, aggro = 11f, element = Element.Frost,
                    };
                // Magma Slime's xp comes from RmWideAfter rather than a literal like Slime's 10,
                // so its reward follows that shared name and not this entry alone.
                case EnemyKind.MagmaSlime:
                    return new EnemyDef
                    {
                        name = "Magma Slime", arch = Archetype.Hop, hp = 36f, dmg = 8f,
                        speed = 3.2f, range = 1.8f, xp = RmWideAfter, radius = 0.55f,
                        height = 1f, aggro = 9f, element = Element.Fire,
                    };
                // Wraith's aggro is taken from RmWideAfter, unlike the literal 11 used by most of
                // the earlier Ranged entries.
                case EnemyKind.Wraith:
                    return new EnemyDef
                    {
                        name = "Wraith", arch = Archetype.Ranged, hp = 40f, dmg = 10f,
                        speed = 4.4f, range = 9f, xp = 18f, radius = 0.45f,
                        height = 1.8f, aggro = RmWideAfter, element = Element.Arcane,
                    };
                // Fire Imp's hp is RmSeen, the same value as Slime's hp, so the two always start
                // with equal hp whatever RmSeen is set to.
                case EnemyKind.FireImp:
                    return new EnemyDef
                    {
                        name = "Fire Imp", arch = Archetype.Ranged, hp = RmSeen, dmg = 10f,
                        speed = 4.6f, range = 9f, xp = 16f, radius = 0.4f,
                        height = 1.6f, aggro = 11f, element = Element.Fire,
                    };
                // Obsidian Brute's speed is RmLaneWide, the only use of that name in this table,
                // so RmLaneWide changes this one field here. The other numbers sit just above the
                // Yeti: hp 180 against 170 and dmg 22 against 21.
                case EnemyKind.ObsidianBrute:
                    return new EnemyDef
                    {
                        name = "Obsidian Brute", arch = Archetype.Slam, hp = 180f, dmg = 22f,
                        speed = RmLaneWide, range = 2.9f, xp = 48f, radius = 0.85f,
                        height = 2.7f, aggro = 9f, element = Element.Fire,
                    };
                // Tusked Boar is a Lunge whose range of 8.5 is close to twice the Grey Wolf's 4.6,
                // while its speed of 5.2 is lower than the wolf's 6.6.
                case EnemyKind.Boar:
                    return new EnemyDef
                    {
                        name = "Tusked Boar", arch = Archetype.Lunge, hp = 60f,
                        dmg = 11f, speed = 5.2f, range = 8.5f, xp = 18f,
                        radius = 0.65f, height = TallyWalk, aggro = 9f,
                    };
                // Sporecap Shaman is the first Support entry. Every Support entry in the table has
                // a range of 9 or more, or RmWideAfter, and the Oracle of Ruin reaches 13.
                case EnemyKind.Shaman:
                    return new EnemyDef
                    {
                        name = "Sporecap Shaman", arch = Archetype.Support, hp = 40f,
                        dmg = 7f, speed = 3.6f, range = 9f, xp = 20f,
                        radius = 0.4f, height = 1.5f, aggro = 10f,
                        element = Element.Poison,
                    };
                // Blastcap Beetle is the first Kamikaze entry. All four Kamikaze entries (Blastcap
                // Beetle, Cinder Tick, Sporeling, Gilded Scarab) use range 2.2 and radius 0.45,
                // with speeds from 7.2 to 7.8.
                case EnemyKind.Blastcap:
                    return new EnemyDef
                    {
                        name = "Blastcap Beetle", arch = Archetype.Kamikaze, hp = 20f,
                        dmg = 14f, speed = 7.2f, range = 2.2f, xp = 10f,
                        radius = 0.45f, height = 0.7f, aggro = RmWideAfter,
                        element = Element.Poison,
                    };
                // Cinder Tick's hp is GoblinChase. That name also sets Glass Scorpion's xp and the
                // dmg of Gilded Lancer and Gilded Scarab, and this entry's xp and aggro come from
                // RmWideAfter. Only its dmg 17, speed 7.6, range, radius and height are literals.
                case EnemyKind.CinderTick:
                    return new EnemyDef
                    {
                        name = "Cinder Tick", arch = Archetype.Kamikaze, hp = GoblinChase,
                        dmg = 17f, speed = 7.6f, range = 2.2f, xp = RmWideAfter,
                        radius = 0.45f, height = 0.7f, aggro = RmWideAfter,
                        element = Element.Fire,
                    };
                // Rimeguard Sentinel is a Lunge with speed 3.6, the lowest speed of any Lunge
                // entry; the next lowest is the Tusked Boar at 5.2.
                case EnemyKind.Rimeguard:
                    return new EnemyDef
                    {
                        name = "Rimeguard Sentinel", arch = Archetype.Lunge, hp = 120f,
                        dmg = 16f, speed = 3.6f, range = 5.5f, xp = 40f,
                        radius = 0.7f, height = 2.2f, aggro = 9f,
                        element = Element.Frost,
                    };
                // Totem is the only entry with Archetype.Totem and the only one with speed 0. Its
                // range is 0, which it shares only with the Treasure Goblin entry. Its dmg and
                // aggro use RmWideAfter and its xp uses RmSeen.
                case EnemyKind.Totem:
                    return new EnemyDef
                    {
                        name = "Totem", arch = Archetype.Totem, hp = 70f,
                        dmg = RmWideAfter, speed = 0f, range = 0f, xp = RmSeen,
                        radius = 0.6f, height = 2.2f, aggro = RmWideAfter,
                    };
                // Rime Spider is a Frost Ranged entry with range 9. At speed 5 it is faster than
                // every earlier Ranged entry.
                case EnemyKind.IceSpider:
                    return new EnemyDef
                    {
                        name = "Rime Spider", arch = Archetype.Ranged, hp = 46f,
                        dmg = 9f, speed = 5f, range = 9f, xp = 18f,
                        radius = 0.6f, height = 0.9f, aggro = 10f,
                        element = Element.Frost,
                    };
                // Spiderling is the only entry whose hp uses RmWideAfter. Its aggro of 25 is
                // second only to Rune Shard's 40 among the literals, and its radius of 0.3 is the
                // smallest in the table, shared with Bat.
                case EnemyKind.Spiderling:
                    return new EnemyDef
                    {
                        name = "Spiderling", arch = Archetype.Hop, hp = RmWideAfter,
                        dmg = 4f, speed = 6.2f, range = 1.3f, xp = 3f,
                        radius = 0.3f, height = 0.5f, aggro = 25f,
                        element = Element.Frost,
                    };
                // Lava Serpent is the only Burrow entry whose range is a shared name (RmWideAfter)
                // rather than a literal.
                case EnemyKind.LavaSerpent:
                    return new EnemyDef
                    {
                        name = "Lava Serpent", arch = Archetype.Burrow, hp = 90f,
                        dmg = 16f, speed = 7.5f, range = RmWideAfter, xp = 40f,
                        radius = 0.7f, height = 2.6f, aggro = 13f,
                        element = Element.Fire,
                    };
                // Glass Scorpion is a Lunge with no element whose xp comes from GoblinChase, so it
                // is tied to Cinder Tick's hp and to two dmg fields elsewhere.
                case EnemyKind.GlassScorpion:
                    return new EnemyDef
                    {
                        name = "Glass Scorpion", arch = Archetype.Lunge, hp = 70f,
                        dmg = 14f, speed = 6.8f, range = 6f, xp = GoblinChase,
                        radius = 0.65f, height = 0.9f, aggro = 11f,
                    };
                // Star Wisp's range of 11 is longer than any earlier literal range in the table.
                // Its aggro uses RmWideAfter.
                case EnemyKind.StarWisp:
                    return new EnemyDef
                    {
                        name = "Star Wisp", arch = Archetype.Ranged, hp = 40f,
                        dmg = 13f, speed = 4.4f, range = 11f, xp = 22f,
                        radius = 0.45f, height = 1.6f, aggro = RmWideAfter,
                        element = Element.Arcane,
                    };
                // Both of Dune Stalker's reward-side numbers are shared names: xp is RmSeen and
                // aggro is RmWideAfter.
                case EnemyKind.DuneStalker:
                    return new EnemyDef
                    {
                        name = "Dune Stalker", arch = Archetype.Lunge, hp = 85f,
                        dmg = 16f, speed = 7.2f, range = 7f, xp = RmSeen,
                        radius = 0.5f, height = 1.8f, aggro = RmWideAfter,
                    };
                // Sporeling's dmg of 20 is above Blastcap Beetle's 14 and Cinder Tick's 17, with
                // hp 26 and xp 14.
                case EnemyKind.Sporeling:
                    return new EnemyDef
                    {
                        name = "Sporeling", arch = Archetype.Kamikaze, hp = 26f,
                        dmg = 20f, speed = 7.4f, range = 2.2f, xp = 14f,
                        radius = 0.45f, height = 0.8f, aggro = RmWideAfter,
                        element = Element.Poison,
                    };
                // Root Horror's hp is GoblinLinger, a name shared only with Astral Seer's hp, so
                // those two always start with the same hp.
                case EnemyKind.RootHorror:
                    return new EnemyDef
                    {
                        name = "Root Horror", arch = Archetype.Slam, hp = GoblinLinger,
                        dmg = 26f, speed = 3.2f, range = 3.2f, xp = 62f,
                        radius = 1f, height = 3f, aggro = 9f,
                        element = Element.Poison,
                    };
                // Lantern Angler's range of 11 is the longest literal range among the Burrow
                // entries.
                case EnemyKind.LanternAngler:
                    return new EnemyDef
                    {
                        name = "Lantern Angler", arch = Archetype.Burrow, hp = 110f,
                        dmg = 19f, speed = 7f, range = 11f, xp = 42f,
                        radius = 0.7f, height = 2f, aggro = RmWideAfter,
                        element = Element.Poison,
                    };
                // Thunder Harpy matches Star Wisp's range of 11 but has more hp (55 against 40)
                // and a literal aggro of 13.
                case EnemyKind.ThunderHarpy:
                    return new EnemyDef
                    {
                        name = "Thunder Harpy", arch = Archetype.Ranged, hp = 55f,
                        dmg = 15f, speed = 5.2f, range = 11f, xp = 28f,
                        radius = 0.5f, height = 1.8f, aggro = 13f,
                        element = Element.Arcane,
                    };
                // Storm Golem is the first Slam entry past 250 hp (260), with dmg 28 and xp 68.
                case EnemyKind.StormGolem:
                    return new EnemyDef
                    {
                        name = "Storm Golem", arch = Archetype.Slam, hp = 260f,
                        dmg = 28f, speed = 3.4f, range = 3.2f, xp = 68f,
                        radius = 1f, height = 3f, aggro = 9f,
                        element = Element.Arcane,
                    };
                // Gale Hound reaches speed 8 with a height of TallyWalk and aggro from
                // RmWideAfter, and has no element.
                case EnemyKind.GaleHound:
                    return new EnemyDef
                    {
                        name = "Gale Hound", arch = Archetype.Lunge, hp = 70f,
                        dmg = 15f, speed = 8f, range = 7f, xp = 26f,
                        radius = 0.55f, height = TallyWalk, aggro = RmWideAfter,
                    };
                // Void Stalker raises Gale Hound's speed to 8.2 and its range to 7.5, and adds
                // element Arcane.
                case EnemyKind.VoidStalker:
                    return new EnemyDef
                    {
                        name = "Void Stalker", arch = Archetype.Lunge, hp = 95f,
                        dmg = 20f, speed = 8.2f, range = 7.5f, xp = 38f,
                        radius = 0.6f, height = 1.3f, aggro = 13f,
                        element = Element.Arcane,
                    };
                // Rift Weaver is a Support entry with range 10 and aggro from RmWideAfter.
                case EnemyKind.RiftWeaver:
                    return new EnemyDef
                    {
                        name = "Rift Weaver", arch = Archetype.Support, hp = 70f,
                        dmg = 14f, speed = 4f, range = 10f, xp = 40f,
                        radius = 0.45f, height = 1.8f, aggro = RmWideAfter,
                        element = Element.Arcane,
                    };
                // Shard Horror takes the Slam hp up to 300, with radius 1.05 and height 3.1.
                case EnemyKind.ShardHorror:
                    return new EnemyDef
                    {
                        name = "Shard Horror", arch = Archetype.Slam, hp = 300f,
                        dmg = 32f, speed = 3.6f, range = 3.4f, xp = 80f,
                        radius = 1.05f, height = 3.1f, aggro = 10f,
                        element = Element.Arcane,
                    };
                // Glowmoth Matron is a Poison Support entry whose aggro, like the Rift Weaver's,
                // comes from RmWideAfter.
                case EnemyKind.GlowMoth:
                    return new EnemyDef
                    {
                        name = "Glowmoth Matron", arch = Archetype.Support, hp = 60f,
                        dmg = 12f, speed = 4.4f, range = 10f, xp = 34f,
                        radius = 0.6f, height = 2.2f, aggro = RmWideAfter,
                        element = Element.Poison,
                    };
                // Echo Phantom is a Ranged entry matching Glowmoth Matron's hp 60 and height 2.2,
                // with dmg 17 against 12.
                case EnemyKind.EchoPhantom:
                    return new EnemyDef
                    {
                        name = "Echo Phantom", arch = Archetype.Ranged, hp = 60f,
                        dmg = 17f, speed = 4.8f, range = 10f, xp = 34f,
                        radius = 0.5f, height = 2.2f, aggro = 13f,
                        element = Element.Arcane,
                    };
                // Clockwork Sentinel shares the Shard Horror's radius 1.05 and height 3.1 but has
                // no element and higher hp (340 against 300).
                case EnemyKind.ClockworkSentinel:
                    return new EnemyDef
                    {
                        name = "Clockwork Sentinel", arch = Archetype.Slam, hp = 340f,
                        dmg = 36f, speed = 3.4f, range = 3.4f, xp = 92f,
                        radius = 1.05f, height = 3.1f, aggro = 10f,
                    };
                // Gilded Lancer's dmg is GoblinChase rather than a literal.
                case EnemyKind.GildedLancer:
                    return new EnemyDef
                    {
                        name = "Gilded Lancer", arch = Archetype.Lunge, hp = 120f,
                        dmg = GoblinChase, speed = 6.4f, range = 7f, xp = 48f,
                        radius = 0.6f, height = 2.1f, aggro = 13f,
                        element = Element.Fire,
                    };
                // Sun Priest is a Fire Support entry with hp 90 and xp 52.
                case EnemyKind.SunPriest:
                    return new EnemyDef
                    {
                        name = "Sun Priest", arch = Archetype.Support, hp = 90f,
                        dmg = 18f, speed = 4f, range = 10f, xp = 52f,
                        radius = 0.45f, height = 1.9f, aggro = 13f,
                        element = Element.Fire,
                    };
                // Gilded Scarab's dmg is GoblinChase, the same value as Gilded Lancer's dmg above.
                case EnemyKind.GildedScarab:
                    return new EnemyDef
                    {
                        name = "Gilded Scarab", arch = Archetype.Kamikaze, hp = 34f,
                        dmg = GoblinChase, speed = 7.8f, range = 2.2f, xp = 18f,
                        radius = 0.45f, height = 0.7f, aggro = 13f,
                        element = Element.Fire,
                    };
                // Oni Warden is the first entry past 100 xp (110), with hp 420 and no element.
                case EnemyKind.OniWarden:
                    return new EnemyDef
                    {
                        name = "Oni Warden", arch = Archetype.Slam, hp = 420f,
                        dmg = 44f, speed = 3.5f, range = 3.4f, xp = 110f,
                        radius = 1.1f, height = 3.2f, aggro = 10f,
                    };
                // Fox Spirit is a Fire Lunge with hp 140, dmg 28 and speed 7.6.
                case EnemyKind.FoxSpirit:
                    return new EnemyDef
                    {
                        name = "Fox Spirit", arch = Archetype.Lunge, hp = 140f,
                        dmg = 28f, speed = 7.6f, range = 7f, xp = 56f,
                        radius = 0.6f, height = 1.3f, aggro = 13f,
                        element = Element.Fire,
                    };
                // Ink Shade has less hp than Fox Spirit (130 against 140) but more dmg (32 against
                // 28) and speed (8 against 7.6).
                case EnemyKind.InkShade:
                    return new EnemyDef
                    {
                        name = "Ink Shade", arch = Archetype.Lunge, hp = 130f,
                        dmg = 32f, speed = 8f, range = 7f, xp = 60f,
                        radius = 0.5f, height = 1.9f, aggro = 13f,
                        element = Element.Poison,
                    };
                // Mirror Monk is a Slam with radius 0.55, the smallest literal radius of any Slam
                // entry; the next is the Orc Brute at 0.8.
                case EnemyKind.MirrorMonk:
                    return new EnemyDef
                    {
                        name = "Mirror Monk", arch = Archetype.Slam, hp = 220f,
                        dmg = 34f, speed = 4.4f, range = 3f, xp = 70f,
                        radius = 0.55f, height = 2f, aggro = 11f,
                        element = Element.Arcane,
                    };
                // Grave Knight is a Frost Slam with hp 460, dmg 46 and xp 120.
                case EnemyKind.GraveKnight:
                    return new EnemyDef
                    {
                        name = "Grave Knight", arch = Archetype.Slam, hp = 460f,
                        dmg = 46f, speed = 3.6f, range = 3.2f, xp = 120f,
                        radius = 0.9f, height = 2.6f, aggro = 10f,
                        element = Element.Frost,
                    };
                // Wailing Banshee is an Arcane Ranged entry with hp 150 and dmg 34.
                case EnemyKind.Banshee:
                    return new EnemyDef
                    {
                        name = "Wailing Banshee", arch = Archetype.Ranged, hp = 150f,
                        dmg = 34f, speed = 4.8f, range = 10f, xp = 64f,
                        radius = 0.5f, height = 2f, aggro = 13f,
                        element = Element.Arcane,
                    };
                // Soulbinder is an Arcane Support entry with hp 170 and xp 80.
                case EnemyKind.Soulbinder:
                    return new EnemyDef
                    {
                        name = "Soulbinder", arch = Archetype.Support, hp = 170f,
                        dmg = 26f, speed = 4f, range = 10f, xp = 80f,
                        radius = 0.5f, height = 2f, aggro = 13f,
                        element = Element.Arcane,
                    };
                // Bone Crawler is a Burrow with no element, hp 200 and the lowest height of the
                // later Burrow entries (1.1).
                case EnemyKind.BoneCrawler:
                    return new EnemyDef
                    {
                        name = "Bone Crawler", arch = Archetype.Burrow, hp = 200f,
                        dmg = 38f, speed = 7f, range = 9f, xp = 66f,
                        radius = 0.7f, height = 1.1f, aggro = 11f,
                    };
                // Stonehide Giant has radius 1.3 and height 4, the largest literal radius and
                // height in the table.
                case EnemyKind.StoneGiant:
                    return new EnemyDef
                    {
                        name = "Stonehide Giant", arch = Archetype.Slam, hp = 620f,
                        dmg = 54f, speed = 3.2f, range = 3.8f, xp = 140f,
                        radius = 1.3f, height = 4f, aggro = 11f,
                    };
                // Steppe Lancer is a Lunge with no element, range 8 and hp 200.
                case EnemyKind.SteppeLancer:
                    return new EnemyDef
                    {
                        name = "Steppe Lancer", arch = Archetype.Lunge, hp = 200f,
                        dmg = 36f, speed = 7.2f, range = 8f, xp = 72f,
                        radius = 0.6f, height = 2.1f, aggro = 13f,
                    };
                // Carrion Roc is a Ranged entry with no element and speed 6, high among the Ranged
                // entries.
                case EnemyKind.CarrionRoc:
                    return new EnemyDef
                    {
                        name = "Carrion Roc", arch = Archetype.Ranged, hp = 170f,
                        dmg = 38f, speed = 6f, range = 10f, xp = 70f,
                        radius = 0.7f, height = 2.2f, aggro = 14f,
                    };
                // Runeweaver closely follows Soulbinder's numbers, with hp 190 against 170 and xp
                // 84 against 80.
                case EnemyKind.Runeweaver:
                    return new EnemyDef
                    {
                        name = "Runeweaver", arch = Archetype.Support, hp = 190f,
                        dmg = 28f, speed = 4f, range = 10f, xp = 84f,
                        radius = 0.5f, height = 2f, aggro = 13f,
                        element = Element.Arcane,
                    };
                // Shellback Juggernaut is the first of the two entries with element Water; the
                // other is Wreck Siren. Its display name differs from its kind name ShellbackCrab,
                // because the name field is set separately from the case label. Its radius is
                // TallyWalk.
                case EnemyKind.ShellbackCrab:
                    return new EnemyDef
                    {
                        name = "Shellback Juggernaut", arch = Archetype.Slam, hp = 760f,
                        dmg = 58f, speed = 3.8f, range = 3.4f, xp = 150f,
                        radius = TallyWalk, height = 2f, aggro = 11f,
                        element = Element.Water,
                    };
                // Wreck Siren is a Water Support entry with range 10 and aggro 14.
                case EnemyKind.Siren:
                    return new EnemyDef
                    {
                        name = "Wreck Siren", arch = Archetype.Support, hp = 210f,
                        dmg = 40f, speed = 4.6f, range = 10f, xp = 90f,
                        radius = 0.5f, height = 2.1f, aggro = 14f,
                        element = Element.Water,
                    };
                // Sand Shark is a Burrow with speed 8.5, a height of TallyWalk and no element.
                case EnemyKind.SandShark:
                    return new EnemyDef
                    {
                        name = "Sand Shark", arch = Archetype.Burrow, hp = 260f,
                        dmg = 52f, speed = 8.5f, range = 10f, xp = 84f,
                        radius = 0.8f, height = TallyWalk, aggro = 13f,
                    };
                // Deadeye Corsair's range is RmWideAfter, unlike the literal 10 or 11 of most
                // Ranged entries.
                case EnemyKind.Corsair:
                    return new EnemyDef
                    {
                        name = "Deadeye Corsair", arch = Archetype.Ranged, hp = 230f,
                        dmg = 44f, speed = 5f, range = RmWideAfter, xp = 86f,
                        radius = 0.5f, height = 2f, aggro = 14f,
                        element = Element.Fire,
                    };
                // Starstep Hunter is an Arcane Lunge with hp 300, dmg 56 and speed 8.4.
                case EnemyKind.StarHunter:
                    return new EnemyDef
                    {
                        name = "Starstep Hunter", arch = Archetype.Lunge, hp = 300f,
                        dmg = 56f, speed = 8.4f, range = 8f, xp = 96f,
                        radius = 0.6f, height = 1.6f, aggro = 14f,
                        element = Element.Arcane,
                    };
                // Orrery Warden is an Arcane Slam with hp 880 whose radius is TallyWalk.
                case EnemyKind.OrreryWarden:
                    return new EnemyDef
                    {
                        name = "Orrery Warden", arch = Archetype.Slam, hp = 880f,
                        dmg = 62f, speed = 3.4f, range = 3.6f, xp = 165f,
                        radius = TallyWalk, height = 3f, aggro = 11f,
                        element = Element.Arcane,
                    };
                // Comet Wisp's range is also RmWideAfter, as is the Corsair's.
                case EnemyKind.CometWisp:
                    return new EnemyDef
                    {
                        name = "Comet Wisp", arch = Archetype.Ranged, hp = 200f,
                        dmg = 48f, speed = 5.6f, range = RmWideAfter, xp = 88f,
                        radius = 0.5f, height = 2f, aggro = 15f,
                        element = Element.Fire,
                    };
                // Astral Seer's hp is GoblinLinger, the same value as Root Horror's hp.
                case EnemyKind.AstralSeer:
                    return new EnemyDef
                    {
                        name = "Astral Seer", arch = Archetype.Support, hp = GoblinLinger,
                        dmg = 44f, speed = 4.4f, range = 11f, xp = 98f,
                        radius = 0.5f, height = 2.1f, aggro = 14f,
                        element = Element.Arcane,
                    };
                // Vine Lasher is a Poison Slam with hp 900 and aggro from RmWideAfter.
                case EnemyKind.VineLasher:
                    return new EnemyDef
                    {
                        name = "Vine Lasher", arch = Archetype.Slam, hp = 900f,
                        dmg = 64f, speed = 3.8f, range = 3.4f, xp = 170f,
                        radius = 1f, height = 2.8f, aggro = RmWideAfter,
                        element = Element.Poison,
                    };
                // Spore Strider is a Hop with hp 320, far above the early Hop entries, but it
                // keeps the short Hop range of 2.4.
                case EnemyKind.SporeStrider:
                    return new EnemyDef
                    {
                        name = "Spore Strider", arch = Archetype.Hop, hp = 320f,
                        dmg = 54f, speed = 6.5f, range = 2.4f, xp = 98f,
                        radius = 0.8f, height = 1.6f, aggro = 14f,
                        element = Element.Poison,
                    };
                // Mantis Reaver is a Lunge with no element, hp 360 and speed 8.2.
                case EnemyKind.MantisReaver:
                    return new EnemyDef
                    {
                        name = "Mantis Reaver", arch = Archetype.Lunge, hp = 360f,
                        dmg = 62f, speed = 8.2f, range = 7f, xp = 104f,
                        radius = 0.6f, height = 2.2f, aggro = 14f,
                    };
                // Bloom Mother is a Poison Support entry with range 11.
                case EnemyKind.BloomMother:
                    return new EnemyDef
                    {
                        name = "Bloom Mother", arch = Archetype.Support, hp = 300f,
                        dmg = 46f, speed = 3.6f, range = 11f, xp = 108f,
                        radius = 0.8f, height = 2.6f, aggro = 14f,
                        element = Element.Poison,
                    };
                // Grinning Jester is an Arcane Lunge with speed 8.6 and aggro 15.
                case EnemyKind.Jester:
                    return new EnemyDef
                    {
                        name = "Grinning Jester", arch = Archetype.Lunge, hp = 380f,
                        dmg = 64f, speed = 8.6f, range = 7f, xp = 110f,
                        radius = 0.5f, height = 1.8f, aggro = 15f,
                        element = Element.Arcane,
                    };
                // Marionette Knight is a Slam with no element, hp 980 and aggro from RmWideAfter.
                case EnemyKind.MarionetteKnight:
                    return new EnemyDef
                    {
                        name = "Marionette Knight", arch = Archetype.Slam, hp = 980f,
                        dmg = 70f, speed = 4.4f, range = 3.4f, xp = 180f,
                        radius = 0.9f, height = 2.6f, aggro = RmWideAfter,
                    };
                // Balloon Bomber's range is RmWideAfter.
                case EnemyKind.BalloonBomber:
                    return new EnemyDef
                    {
                        name = "Balloon Bomber", arch = Archetype.Ranged, hp = 280f,
                        dmg = 56f, speed = 5.6f, range = RmWideAfter, xp = 100f,
                        radius = 0.6f, height = 2.4f, aggro = 15f,
                        element = Element.Fire,
                    };
                // Puppeteer's range is RmWideAfter; it is one of four Support entries whose range
                // is that shared name.
                case EnemyKind.Puppeteer:
                    return new EnemyDef
                    {
                        name = "Puppeteer", arch = Archetype.Support, hp = 340f,
                        dmg = 50f, speed = 4.2f, range = RmWideAfter, xp = 120f,
                        radius = 0.5f, height = 2.3f, aggro = 15f,
                        element = Element.Arcane,
                    };
                // Chrono Sentry is the first entry past 1000 hp (1080).
                case EnemyKind.ChronoSentry:
                    return new EnemyDef
                    {
                        name = "Chrono Sentry", arch = Archetype.Slam, hp = 1080f,
                        dmg = 76f, speed = 3.8f, range = 3.6f, xp = 190f,
                        radius = 1.05f, height = 3f, aggro = RmWideAfter,
                        element = Element.Arcane,
                    };
                // Sand Wraith is a Burrow with speed 8.8, the fastest Burrow entry, and no
                // element.
                case EnemyKind.SandWraith:
                    return new EnemyDef
                    {
                        name = "Sand Wraith", arch = Archetype.Burrow, hp = 420f,
                        dmg = 68f, speed = 8.8f, range = 10f, xp = 120f,
                        radius = 0.6f, height = 2f, aggro = 14f,
                    };
                // Hourglass Golem is a Support entry, unlike the Glacier, Storm and Forge Golem
                // entries, which are Slam. Its range is RmWideAfter.
                case EnemyKind.HourglassGolem:
                    return new EnemyDef
                    {
                        name = "Hourglass Golem", arch = Archetype.Support, hp = 520f,
                        dmg = 58f, speed = 3.6f, range = RmWideAfter, xp = 130f,
                        radius = 0.9f, height = 2.8f, aggro = 14f,
                        element = Element.Arcane,
                    };
                // Echo Blade is a Lunge with no element and speed 8.8.
                case EnemyKind.EchoBlade:
                    return new EnemyDef
                    {
                        name = "Echo Blade", arch = Archetype.Lunge, hp = 420f,
                        dmg = 70f, speed = 8.8f, range = 8f, xp = 122f,
                        radius = 0.55f, height = 2f, aggro = 15f,
                    };
                // Forge Golem is a Fire Slam with hp 1240 and radius 1.15.
                case EnemyKind.ForgeGolem:
                    return new EnemyDef
                    {
                        name = "Forge Golem", arch = Archetype.Slam, hp = 1240f,
                        dmg = 84f, speed = 3.6f, range = 3.8f, xp = 205f,
                        radius = 1.15f, height = 3.1f, aggro = RmWideAfter,
                        element = Element.Fire,
                    };
                // Hammer Warden is a Lunge with no element and range 9.
                case EnemyKind.HammerWarden:
                    return new EnemyDef
                    {
                        name = "Hammer Warden", arch = Archetype.Lunge, hp = 620f,
                        dmg = 82f, speed = 6.8f, range = 9f, xp = 140f,
                        radius = 0.75f, height = 2f, aggro = 14f,
                    };
                // Cinder Drake is a Fire Ranged entry with range 11 and hp 480.
                case EnemyKind.CinderDrake:
                    return new EnemyDef
                    {
                        name = "Cinder Drake", arch = Archetype.Ranged, hp = 480f,
                        dmg = 70f, speed = 6.2f, range = 11f, xp = 132f,
                        radius = 0.8f, height = 2.2f, aggro = 15f,
                        element = Element.Fire,
                    };
                // Slag Priest is a Fire Support entry with range RmWideAfter.
                case EnemyKind.SlagPriest:
                    return new EnemyDef
                    {
                        name = "Slag Priest", arch = Archetype.Support, hp = 560f,
                        dmg = 62f, speed = 3.8f, range = RmWideAfter, xp = 140f,
                        radius = 0.55f, height = 2.2f, aggro = 15f,
                        element = Element.Fire,
                    };
                // Drake Rider is a Fire Lunge with hp 760, dmg 90 and speed 8.8.
                case EnemyKind.DrakeRider:
                    return new EnemyDef
                    {
                        name = "Drake Rider", arch = Archetype.Lunge, hp = 760f,
                        dmg = 90f, speed = 8.8f, range = 9f, xp = 160f,
                        radius = 0.8f, height = 2.4f, aggro = 15f,
                        element = Element.Fire,
                    };
                // Scalebreaker is a Slam with no element, hp 1420, and both radius (TallyWalk) and
                // aggro (RmWideAfter) taken from shared names.
                case EnemyKind.Scalebreaker:
                    return new EnemyDef
                    {
                        name = "Scalebreaker", arch = Archetype.Slam, hp = 1420f,
                        dmg = 96f, speed = 3.8f, range = 3.8f, xp = 225f,
                        radius = TallyWalk, height = 3f, aggro = RmWideAfter,
                    };
                // Ember Whelp is a Fire Hop with hp 300 and speed 7.6.
                case EnemyKind.EmberWhelp:
                    return new EnemyDef
                    {
                        name = "Ember Whelp", arch = Archetype.Hop, hp = 300f,
                        dmg = 64f, speed = 7.6f, range = 2.4f, xp = 70f,
                        radius = 0.55f, height = 1.1f, aggro = 15f,
                        element = Element.Fire,
                    };
                // Wyrm Cultist is a Fire Support entry with range RmWideAfter.
                case EnemyKind.WyrmCultist:
                    return new EnemyDef
                    {
                        name = "Wyrm Cultist", arch = Archetype.Support, hp = 620f,
                        dmg = 70f, speed = 4.2f, range = RmWideAfter, xp = 150f,
                        radius = 0.5f, height = 2.1f, aggro = 15f,
                        element = Element.Fire,
                    };
                // Seraph Knight is the first entry with dmg over 100 (104), and its aggro of 16
                // ties the Oracle of Ruin for the highest aggro outside Rune Shard and Spiderling.
                case EnemyKind.SeraphKnight:
                    return new EnemyDef
                    {
                        name = "Seraph Knight", arch = Archetype.Lunge, hp = 880f,
                        dmg = 104f, speed = 8.6f, range = 9f, xp = 180f,
                        radius = 0.7f, height = 2.4f, aggro = 16f,
                        element = Element.Arcane,
                    };
                // Halo Sentinel holds the largest literal hp (1620), dmg (108) and xp (250) in the
                // table. Its radius is TallyWalk.
                case EnemyKind.HaloSentinel:
                    return new EnemyDef
                    {
                        name = "Halo Sentinel", arch = Archetype.Slam, hp = 1620f,
                        dmg = 108f, speed = 3.6f, range = 3.8f, xp = 250f,
                        radius = TallyWalk, height = 3.2f, aggro = 13f,
                        element = Element.Arcane,
                    };
                // Shattered Penitent is a Hop with no element, hp 520 and range 2.4.
                case EnemyKind.Penitent:
                    return new EnemyDef
                    {
                        name = "Shattered Penitent", arch = Archetype.Hop, hp = 520f,
                        dmg = 84f, speed = 6.8f, range = 2.4f, xp = 110f,
                        radius = 0.6f, height = 1.6f, aggro = 15f,
                    };
                // Oracle of Ruin has range 13, the longest literal range in the table, and aggro
                // 16.
                case EnemyKind.Oracle:
                    return new EnemyDef
                    {
                        name = "Oracle of Ruin", arch = Archetype.Support, hp = 700f,
                        dmg = 90f, speed = 4.4f, range = 13f, xp = 170f,
                        radius = 0.55f, height = 2.3f, aggro = 16f,
                        element = Element.Arcane,
                    };
                // The Vagrant case is the only entry with Archetype.Flee, and its dmg of 0 is the
                // only zero dmg in the table. Its display name differs from the kind name. It pays
                // 60 xp, and its aggro comes from RmWideAfter.
                case EnemyKind.Vagrant:
                    return new EnemyDef
                    {
                        name = "Treasure Goblin", arch = Archetype.Flee, hp = 60f,
                        dmg = 0f, speed = 5.4f, range = 0f, xp = 60f,
                        radius = 0.45f, height = 1.4f, aggro = RmWideAfter,
                    };
                // The small hop kinds sit beside Slime, Magma Slime and Spiderling: a Chicken is a
                // lighter Slime, a Mushroom a poison Magma Slime, a Skeleton a bony hopper a little
                // tougher than a Slime, and a Bat a Spiderling on wings.
                case EnemyKind.Chicken:
                    // Chicken is faster than the Slime (4.2 against 3.1) but has a shorter range
                    // (1.5 against 1.7) and pays 6 xp against 10.
                    return new EnemyDef
                    {
                        name = "Chicken", arch = Archetype.Hop, hp = 20f, dmg = 5f,
                        speed = 4.2f, range = 1.5f, xp = 6f, radius = 0.35f,
                        height = 0.7f, aggro = 8.5f,
                    };
                case EnemyKind.Mushroom:
                    return new EnemyDef
                    {
                        name = "Mushroom", arch = Archetype.Hop, hp = 36f, dmg = 8f,
                        speed = 3.2f, range = 1.8f, xp = RmWideAfter, radius = 0.55f,
                        height = 1f, aggro = 9f, element = Element.Poison,
                    };
                // Skeleton has literal hp 44, dmg 9 and speed 4.2, against the Slime's RmSeen hp,
                // dmg 7 and speed 3.1.
                case EnemyKind.Skeleton:
                    return new EnemyDef
                    {
                        name = "Skeleton", arch = Archetype.Hop, hp = 44f, dmg = 9f,
                        speed = 4.2f, range = 1.8f, xp = 14f, radius = 0.45f,
                        height = 1.6f, aggro = 10f,
                    };
                // Bat keeps the Spiderling's speed 6.2 and radius 0.3. It has a slightly longer
                // range (1.4 against 1.3), aggro 12 against 25, and no element.
                case EnemyKind.Bat:
                    return new EnemyDef
                    {
                        name = "Bat", arch = Archetype.Hop, hp = 24f, dmg = 5f,
                        speed = 6.2f, range = 1.4f, xp = 6f, radius = 0.3f,
                        height = 0.6f, aggro = 12f,
                    };
            }

            // BeyondDef is reached only for kinds the switch did not return. Its bool result
            // controls whether the out value is used, so whatever it writes to beyond is ignored
            // when it returns false.
            if (BeyondDef(k, out EnemyDef beyond))
            {
                return beyond;
            }

            // The fallback gives no arch or element, so those keep EnemyDef's defaults. Its hp is
            // RmSeen, the same as the Slime, and its other numbers are small: dmg 5, speed 3,
            // range 1.5, xp 5 and aggro 8, with the Slime's radius 0.5 and height 1.
            return new EnemyDef
            {
                name = "?", hp = RmSeen, dmg = 5f,
                speed = 3f, range = 1.5f, xp = 5f, radius = 0.5f,
                height = 1f, aggro = 8f,
            };
        }
    }
}
