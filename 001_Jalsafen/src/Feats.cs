using UnityEngine;

namespace Jalsafen
{
    // Feats (achievements). Each is a milestone evaluated from the player's real stats. Unlocking one pays
    // a gold bonus straight into your bag, announces itself with a toast + log line, and is remembered
    // on the character (Player.feats bitmask). New descriptors can be appended
    // ONLY at the end of the list - indices are how unlocks are remembered, so never reorder or remove.
    //
    // Accounts that already qualify get a one-time seed: their first check marks such feats earned
    // silently, paying nothing, so nobody gets a payday for progress they already made (Player.featsSeeded).
    public static class Feats
    {
        public struct Def { public string name, desc; public int gold; public Color c; }

        // LAUNCH ROSTER. Indices are the saved identity of a feat - never reorder or remove; append only.
        public static readonly Def[] All = new[]
        {
            new Def{name="First Blood",    desc="Slay your first monster",                                gold=10,   c=Art.Hex("e8dcc8")},
            new Def{name="Slayer",         desc="Slay 500 monsters",                                      gold=150,  c=Art.Hex("ff9a7a")},
            new Def{name="Exterminator",   desc="Slay 5,000 monsters",                                    gold=1500, c=Art.Hex("ff5a4a")},
            new Def{name="Seasoned",       desc="Reach level 10",                                         gold=100,  c=Art.Hex("ffe08a")},
            new Def{name="Veteran",        desc="Reach level 25",                                         gold=500,  c=Art.Hex("ffd34a")},
            new Def{name="Living Legend",  desc="Reach level 50",                                         gold=3000, c=Art.Hex("ffb02a")},
            new Def{name="Wayfarer",       desc="Fight in 4 different regions",                           gold=300,  c=Art.Hex("8ff3ff")},
            new Def{name="World Walker",   desc="Fight in every region",                                  gold=2000, c=Art.Hex("6ac8ff")},
            new Def{name="Rare Hunter",    desc="Defeat a rare monster",                                  gold=120,  c=Art.Hex("ffd34a")},
            new Def{name="Colossus Breaker",desc="Fell a Colossus",                                       gold=400,  c=Art.Hex("ff7a2a")},
            new Def{name="Renowned",       desc="Earn all 5 renown stars in a region",                    gold=600,  c=Art.Hex("c8a8ff")},
            new Def{name="Legendary Find", desc="Equip a legendary item",                                 gold=200,  c=Art.Hex("ff9a2e")},
            new Def{name="Mythic Bearer",  desc="Equip a mythic item",                                    gold=1000, c=Art.Hex("ff6a9a")},
            new Def{name="Fully Kitted",   desc="Wear rare or better gear in all 8 slots",                gold=500,  c=Art.Hex("ffe060")},
            new Def{name="Hoarder",        desc="Hold 10,000 gold",                                       gold=500,  c=Art.Hex("ffd34a")},
            new Def{name="Talented",       desc="Choose talents in 3 tiers",                              gold=300,  c=Art.Hex("b77bff")},
            new Def{name="Delver",         desc="Slay the Warden of the Depths",                          gold=500,  c=Art.Hex("9a6aff")},
            // Appended at launch (never reorder above):
            new Def{name="Gambler",        desc="Open 10 sealed curios from Orrin",                       gold=250,  c=Art.Hex("ffd27a")},
            new Def{name="Treasure Hunter",desc="Open 10 treasure chests (Depths or hidden in the wilds)", gold=400,  c=Art.Hex("e8b860")},
            new Def{name="Perfectionist",  desc="Wear an item with 90%+ roll quality",                    gold=350,  c=Art.Hex("c8a8ff")},
            new Def{name="Collector",      desc="Discover 10 powers in the Codex",                        gold=800,  c=Art.Hex("ff9a2e")},
            new Def{name="Unstoppable",    desc="Reach a 50 kill streak",                                 gold=700,  c=Art.Hex("ff4a8a")},
            // Lodestar Reaches feats (appended; indices are a save contract, never reorder):
            new Def{name="Lodestar Bestiary",desc="Slay every regular kind in the Lodestar Reaches",      gold=2000, c=Art.Hex("b48cff")},
            new Def{name="Strongest in the Reaches",desc="Become LODESTAR 100 times in the Lodestar Reaches", gold=1500, c=Art.Hex("5cffb0")},
            new Def{name="Unchained",      desc="Defeat the Meridian, Bearer of the Lodestar",             gold=1500, c=Art.Hex("ffd34a")},
            // Cartographer - count every Compass Shard lode in the Reaches (all kinds).
            new Def{name="Cartographer I", desc="Find 8 Compass Shards",                                  gold=500,  c=Art.Hex("b48cff")},
            new Def{name="Cartographer II",desc="Find 16 Compass Shards",                                 gold=750,  c=Art.Hex("b48cff")},
            new Def{name="Cartographer III",desc="Find all 24 Compass Shards",                            gold=1000, c=Art.Hex("ffd34a")},
        };

        // The adventurer who slew the Warden of the Depths this session - never saved.
        public static Player WardenBy;
        static float checkT;

        static int TotalKills(Player p) { int s=0; for (int i=0;i<24;i++) s+=p.renownKills[i]; return s; }
        static int Regions(Player p)    { int s=0; for (int i=0;i<24;i++) if (p.renownKills[i]>0) s++; return s; }
        static bool AnyFlag(Player p, int f) { for (int i=0;i<24;i++) if ((p.renownFlags[i]&f)!=0) return true; return false; }
        static bool Equipped(Player p, Rarity min) { foreach (var kv in p.inv.equipped) if (kv.Value!=null && (int)kv.Value.rarity>=(int)min) return true; return false; }
        static bool Kitted(Player p) { for (int i=0;i<8;i++) { var it=p.inv.Equipped((Slot)i); if (it==null || (int)it.rarity<(int)Rarity.Rare) return false; } return true; }
        static int TalentTiers(Player p) { int s=0; foreach (var t in p.talents) if (t>=0) s++; return s; }

        // Progress toward feat i as {current, needed} - the feats window draws these as a light bar.
        public static Vector2Int Progress(Player p, int i)
        {
            switch (i)
            {
                // Feats 0-2 sum renownKills over all 24 regions, so every kill anywhere counts
                // toward them.
                case 0:  return new Vector2Int(Mathf.Min(TotalKills(p),1), 1);
                case 1:  return new Vector2Int(Mathf.Min(TotalKills(p),500), 500);
                case 2:  return new Vector2Int(Mathf.Min(TotalKills(p),5000), 5000);
                case 3:  return new Vector2Int(Mathf.Min(p.level,10), 10);
                case 4:  return new Vector2Int(Mathf.Min(p.level,25), 25);
                case 5:  return new Vector2Int(Mathf.Min(p.level,50), 50);
                case 6:  return new Vector2Int(Mathf.Min(Regions(p),4), 4);
                // No cap here: the bar fills once kills have been logged in as many regions as
                // Regions.All holds, so it only completes if that count is at most 24.
                case 7:  return new Vector2Int(Regions(p), Jalsafen.Regions.All.Length);
                // Flag bits are read from any region: bit 2 for a rare kill, bit 4 for a Colossus.
                // Either one set anywhere satisfies the feat.
                case 8:  return new Vector2Int(AnyFlag(p,2)?1:0, 1);
                case 9:  return new Vector2Int(AnyFlag(p,4)?1:0, 1);
                // Takes the best star count over all regions, so a single region at 5 stars is
                // enough. Nothing is added across regions.
                case 10: { int s=0; for (int r=0;r<24;r++) s=Mathf.Max(s, Renown.Stars(p,(MapId)r)); return new Vector2Int(s,5); }
                case 11: return new Vector2Int(Equipped(p,Rarity.Legendary)?1:0, 1);
                case 12: return new Vector2Int(Equipped(p,Rarity.Mythic)?1:0, 1);
                case 13: { int n=0; for (int r=0;r<8;r++){ var it=p.inv.Equipped((Slot)r); if (it!=null && (int)it.rarity>=(int)Rarity.Rare) n++;} return new Vector2Int(n,8); }
                case 14: return new Vector2Int(Mathf.Min(p.inv.gold,10000), 10000);
                case 15: return new Vector2Int(Mathf.Min(TalentTiers(p),3), 3);
                // WardenBy is never saved, so after a restart this feat can only come from a new
                // Warden kill.
                case 16: return new Vector2Int(WardenBy==p?1:0, 1);
                case 17: return new Vector2Int(Mathf.Min(p.curios,10), 10);
                case 18: return new Vector2Int(Mathf.Min(p.chestsOpened,10), 10);
                case 19: { bool any=false; foreach (var kv in p.inv.equipped) if (kv.Value!=null && Loot.AvgRollQuality(kv.Value)>=0.9f) { any=true; break; } return new Vector2Int(any?1:0, 1); }
                case 20: return new Vector2Int(Mathf.Min(p.codex.Count,10), 10);
                case 21: return new Vector2Int(Mathf.Min(p.bestStreak,50), 50);
                // Lodestar Reaches (only beastKills 107..133 belong to the Reaches).
                case 22: { int s=0; if (p.beastKills!=null) for (int r=107;r<=133 && r<p.beastKills.Length;r++) if (p.beastKills[r]>0) s++; return new Vector2Int(s,27); }
                // Clamped at both ends so that a negative lodeCrowns can never make the bar go
                // backwards.
                case 23: return new Vector2Int(Mathf.Clamp(p.lodeCrowns,0,100),100);
                // Length and null are checked before reading renownFlags[22], since an older save
                // may hold a shorter array.
                case 24: return new Vector2Int((p.renownFlags!=null&&p.renownFlags.Length>22&&(p.renownFlags[22]&4)!=0)?1:0, 1);
                // Cartographer - distinct Compass Shard lodes found in the Reaches (lodeShards bits).
                case 25: return new Vector2Int(Mathf.Min(LodeWorks.ShardCount(p.lodeShards),8),8);
                case 26: return new Vector2Int(Mathf.Min(LodeWorks.ShardCount(p.lodeShards),16),16);
                // Not capped, so once all 24 shards are found the bar reads 24 of 24.
                case 27: return new Vector2Int(LodeWorks.ShardCount(p.lodeShards),24);
                // Cases 28-30 have no entry in All, and Tick only walks as far as All.Length, so
                // nothing unlocks them yet.
                case 28: return new Vector2Int(Bits30(p.ed & p.en), 30);
                case 29: return new Vector2Int(p.elyAbsolvedIII?1:0, 1);
                // Bit 30 of ed and en must both be set. For example, with ed = en = 1<<30 the
                // result is 1.
                case 30: return new Vector2Int((p.ed >> 30) & (p.en >> 30) & 1, 1);
                default: return new Vector2Int(0,1);
            }
        }

        /// <summary>
        /// feats is an int bitmask, so index 31 would land in the sign bit. Appending past about 31
        /// entries needs a wider field.
        /// </summary>
        public static bool Has(Player p, int i) { return (p.feats & (1<<i)) != 0; }
        /// <summary>
        /// Counts the set bits in the low 30 bits by clearing the lowest set bit each pass. For
        /// example, v = 0b1011 gives 3.
        /// </summary>
        static int Bits30(int v) { int n = 0; v &= 0x3FFFFFFF; while (v != 0) { v &= v - 1; n++; } return n; }
        public static int Count(Player p) { int n=0; for (int i=0;i<All.Length;i++) if (Has(p,i)) n++; return n; }

        // Checked at 1Hz (feats only move on progress). Unlocks pay gold and are announced one per check.
        public static void Tick(Player p, float dt)
        {
            // While checkT > 0, the dead, trial and missing-inventory cases also skip the
            // countdown, so no check builds up during them.
            if (Game.Trial || !p || p.dead || p.inv == null) return;
            checkT -= dt;
            if (checkT > 0f) return;
            // checkT is static and shared by every Player, so the one-second cadence is global and
            // not per character.
            checkT = 1f;
            p.CheckDailyRested();

            // featsSeeded is set after the loop, so only the very first check backfills. In that
            // pass every qualifying feat is marked without any pay or toast.
            bool seed = !p.featsSeeded;        // this check is the account's one-time roster backfill
            for (int i = 0; i < All.Length; i++)
            {
                if (Has(p, i)) continue;
                var pr = Progress(p, i);
                if (pr.x < pr.y) continue;
                // The bit is set before gold is paid. If the save after it fails, the feat still
                // cannot pay twice this session.
                p.feats |= 1 << i;
                if (!seed)
                {
                    var d = All[i];
                    p.inv.gold += d.gold;
                    Telemetry.Record("gold_source", d.gold, "feat");
                    Hud.FeatToast(i);
                    Hud.Tip("feats","Feats","Feats are long-term goals that pay gold. Press J to see them all and your progress.","b77bff");
                    Hud.Log("Feat unlocked: " + d.name + " (+" + d.gold + " gold)", d.c);
                    Sfx.Play("legendary",0.45f,0.05f);
                    if (p) Fx.Glow(p.Pos + Vector3.up, d.c, 18, 0.8f, 2f, 0.12f, 1.2f);
                    Online.SaveChar();
                    // With the break, only one paid unlock happens per second. In a seeding pass
                    // there is no break, so all qualifying feats are marked in a single pass.
                    break;  // one at a time; the next one lands on the next tick
                }
            }
            p.featsSeeded = true;
            // The feat count is submitted online, so only resubmit when it actually moves.
            int c = Count(p);
            // Submits only when the count has changed and at least 7 unscaled seconds have passed
            // since the last send. sentT starts at -99 so the first submit is never held back.
            if (c > 0 && c != sentCount && Time.unscaledTime - sentT > 7f)
            { Online.Submit("feats", c); sentCount = c; sentT = Time.unscaledTime; }
        }

        /// <summary>
        /// A sentCount of -1 never equals a real count, so the first nonzero count is always sent.
        /// </summary>
        static int sentCount = -1;
        static float sentT = -99f;
    }
}
