/*
 * Builds and maintains the enemy camps and rare monsters of the current map. Setup destroys the
 * previous map's bodies and fills the shared Packs list. Plain maps use zone-name tables through
 * Add, while Lodestar Reaches and Elysium use fixed coordinates. Setup then appends dungeon and
 * vampire slime packs, spawns the packs and scatters pods. Tick runs each frame: on the host it
 * advances at most one staged pack spawn, respawns emptied camps after a quiet delay, retries
 * deferred Elysium rares and rolls a rare or a wandering goblin once per minute. Elysium also has
 * night-only camps, which ElyNightPacks starts instead of the normal respawn, and it sends rare
 * spawns to fixed per-area sites.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen{
public static class Spawner{
    /// <summary>
    /// Night-only Elysium camps, in the order they were added; index i pairs with slot i of the
    /// four arrays below, and entries past NightSlots are never checked.
    /// </summary>
    readonly static List<Pack> elyNight=new List<Pack>(NightSlots);
    const int NightSlots=4;
    /// <summary>
    /// The ElyClock cycle that each slot's count and death time belong to; int.MinValue after setup
    /// forces a reset on the first check.
    /// </summary>
    readonly static int[] elyNightCycle=new int[NightSlots];
    /// <summary>
    /// Night spawns begun for each slot in the current cycle, compared against the per-night cap.
    /// </summary>
    readonly static int[] elyNightCount=new int[NightSlots];
    /// <summary>
    /// Whether a slot had live or spawning bodies at the previous check, so the moment it empties
    /// is caught exactly once.
    /// </summary>
    readonly static bool[] elyNightAlive=new bool[NightSlots];
    /// <summary>
    /// ElyClock time at which the slot's last body died, or -1 when none has died this cycle; it
    /// gates any repeat spawn within a night.
    /// </summary>
    readonly static float[] elyNightDeathT=new float[NightSlots];
    /// <summary>
    /// Countdown that limits ElyNightPacks to one pass every 2 seconds of the dt it is given.
    /// </summary>
    static float elyNightCheck;
    /// <summary>
    /// Deferred Elysium rares waiting to spawn; a slot counts as free when it holds RareId.None,
    /// and when all four are taken further deferrals are dropped.
    /// </summary>
    readonly static RareId[] elyRarePend=new RareId[4];
    /// <summary>
    /// Time.time at which the matching pending rare is next tried.
    /// </summary>
    readonly static float[] elyRarePendAt=new float[4];
    /// <summary>
    /// Rare level for each Elysium area index 0 to 6, read through the clamp in ElyRareLevel.
    /// </summary>
    readonly static int[] elyRareLevels={229,232,235,238,241,245,248};
    /// <summary>
    /// True only while ElyRareTick spawns a deferred rare, so that ElyRareRoute lets that call
    /// through instead of deferring or refusing it again.
    /// </summary>
    internal static bool ElyRareDirect;
    /// <summary>
    /// Chance per MaybeRareAt call that a pack spawns a rare at its center.
    /// </summary>
    const float RarePackChance=0.006f;
    /// <summary>
    /// Chance per 60-second roll in Tick of a rare at a random wild point; when it misses, the
    /// wandering goblin roll is tried instead.
    /// </summary>
    const float RareRollChance=0.035f;
    /// <summary>
    /// Scales every Add count; for example a count of 7 becomes round(7*0.72)=5 when the other
    /// multipliers are 1.
    /// </summary>
    public const float PackDensity=0.72f;
    /// <summary>
    /// Seconds until the next rare roll, counted down with Tick's dt and reset to 60 after each
    /// roll and by Setup.
    /// </summary>
    static float rareTimer=60f;
    /// <summary>
    /// Every camp of the current map; Setup rebuilds it and Tick walks it in order, so list order
    /// decides which staged spawn advances first.
    /// </summary>
    public static readonly List<Pack> Packs=new List<Pack>();
    /// <summary>
    /// Live rare bodies, pruned of null and dead entries before each roll and spawn, and destroyed
    /// by Setup.
    /// </summary>
    public static readonly List<Enemy> Rares=new List<Enemy>();
    /// <summary>
    /// Amberhold camps by zone name; the lone Royal Hornet packs get a lower elite chance than the
    /// mixed packs of their zone.
    /// </summary>
    static void AmberPacks(){
        var W=EnemyKind.Waxmason;var D=EnemyKind.HiveDrone;var A2=EnemyKind.ResinAssembler;var Com=EnemyKind.Combguard;var P=EnemyKind.PollenSower;var Br=EnemyKind.Bumblerider;var Sw=EnemyKind.SealedWarden;var Hm=EnemyKind.RoyalHornet;
        Add("The Brood Cells",6,new[]{D,D,D,D,D,D,W},0.36f);Add("The Brood Cells",3,new[]{W,W,P},0.36f);
        Add("Waxwright's Gallery",5,new[]{A2,A2,A2,Com},0.37f);Add("Waxwright's Gallery",3,new[]{W,Com,P},0.37f);
        Add("The Pollen Vaults",6,new[]{P,P,Com,D,D,D},0.38f);Add("The Pollen Vaults",2,new[]{Hm},0.2f);
        Add("Honeyfall Terraces",5,new[]{Br,Br,P},0.39f);Add("Honeyfall Terraces",3,new[]{A2,A2,A2,Br},0.39f);
        Add("The Fossil Choir",5,new[]{Sw,Com,P},0.4f);Add("The Fossil Choir",3,new[]{Sw,W,D,D,D,D,D,D},0.4f);Add("The Fossil Choir",1,new[]{Hm},0.2f);
        Add("The Royal Approach",5,new[]{Sw,Br,Com,P},0.42f);Add("The Royal Approach",3,new[]{A2,A2,A2,Sw,Com},0.42f);Add("The Royal Approach",1,new[]{Hm},0.25f);
    }
    /// <summary>
    /// Elysium camps at fixed slot positions, each with an explicit level band. With QaElyToy on,
    /// only three test packs with no elite chance are placed, and the method returns before any
    /// night camp is added, so elyNight stays empty and ElyNightPacks does nothing.
    /// </summary>
    static void ElyPacks(){
        elyNight.Clear();
        if(QaElyToy.On){Vector3[] t=MapLayout.ElyToyPacks;
            ElyAddAt(t[0],225,228,new[]{EnemyKind.Puffseed,EnemyKind.Puffseed,EnemyKind.Puffseed,EnemyKind.Puffseed,EnemyKind.Puffseed},0,3);
            ElyAddAt(t[1],225,228,new[]{EnemyKind.Mochihare,EnemyKind.Mochihare,EnemyKind.Mochihare},0,3);
            ElyAddAt(t[2],225,228,new[]{EnemyKind.Mossward},0,3);
            return;
        }
        // Slot indices are used out of order; each line ties one composition and level band to one
        // MapLayout slot, so the line order sets the order in Packs but not the placement.
        Vector3[] c=MapLayout.ElyPackSlots;
        ElyAddAt(c[3],225,228,new[]{EnemyKind.Puffseed,EnemyKind.Puffseed,EnemyKind.Puffseed,EnemyKind.Puffseed,EnemyKind.Puffseed},.25f,3);
        ElyAddAt(c[2],225,228,new[]{EnemyKind.Mochihare,EnemyKind.Mochihare,EnemyKind.Mochihare},.25f,3);
        ElyAddAt(c[4],225,228,new[]{EnemyKind.Chimeback,EnemyKind.Mochihare,EnemyKind.Mochihare},.28f,3);
        ElyAddAt(c[0],225,228,new[]{EnemyKind.Mossward,EnemyKind.Puffseed,EnemyKind.Puffseed},.2f,3);
        ElyAddAt(c[1],225,228,new[]{EnemyKind.Mossward,EnemyKind.Chimeback,EnemyKind.Puffseed,EnemyKind.Puffseed},.3f,3);
        ElyAddAt(c[5],225,228,new[]{EnemyKind.Chimeback,EnemyKind.Mochihare,EnemyKind.Mochihare,EnemyKind.Mochihare},.3f,3);
        ElyAddAt(c[10],228,231,new[]{EnemyKind.Skimstrider,EnemyKind.Skimstrider,EnemyKind.Skimstrider,EnemyKind.Skimstrider},.25f,3);
        ElyAddAt(c[11],228,231,new[]{EnemyKind.Gatekoi,EnemyKind.Gatekoi},.28f,3);
        ElyAddAt(c[8],228,231,new[]{EnemyKind.FerryWarden,EnemyKind.Skimstrider,EnemyKind.Skimstrider},.28f,3);
        ElyAddAt(c[6],228,231,new[]{EnemyKind.Lilyhippo,EnemyKind.Skimstrider,EnemyKind.Skimstrider},.28f,3);
        ElyAddAt(c[7],228,231,new[]{EnemyKind.Gatekoi,EnemyKind.Gatekoi,EnemyKind.Skimstrider,EnemyKind.Skimstrider},.3f,3);
        ElyAddAt(c[9],228,231,new[]{EnemyKind.FerryWarden,EnemyKind.Lilyhippo,EnemyKind.Gatekoi,EnemyKind.Gatekoi},.3f,3);
        ElyAddAt(c[16],231,234,new[]{EnemyKind.Sheathling,EnemyKind.Sheathling,EnemyKind.Sheathling,EnemyKind.Sheathling},.25f,3);
        ElyAddAt(c[14],231,234,new[]{EnemyKind.Tallykeeper,EnemyKind.Sheathling,EnemyKind.Sheathling,EnemyKind.Sheathling},.28f,3);
        ElyAddAt(c[17],231,234,new[]{EnemyKind.Sheafback,EnemyKind.Sheathling,EnemyKind.Sheathling},.28f,3);
        ElyAddAt(c[15],231,234,new[]{EnemyKind.WrathTally,EnemyKind.Sheathling,EnemyKind.Sheathling,EnemyKind.Sheathling},.28f,3);
        ElyAddAt(c[13],231,234,new[]{EnemyKind.Tallykeeper,EnemyKind.WrathTally,EnemyKind.Sheafback},.3f,3);
        ElyAddAt(c[12],231,234,new[]{EnemyKind.Sheathling,EnemyKind.Sheathling,EnemyKind.Sheathling,EnemyKind.Sheafback},.3f,3);
        ElyAddAt(c[19],234,237,new[]{EnemyKind.Vesperwing,EnemyKind.Vesperwing,EnemyKind.Vesperwing},.25f,3);
        ElyAddAt(c[20],234,237,new[]{EnemyKind.Mandragore,EnemyKind.Mandragore,EnemyKind.Mandragore},.2f,3);
        ElyAddAt(c[18],234,237,new[]{EnemyKind.LotusSaint,EnemyKind.Mandragore,EnemyKind.Mandragore},.28f,3);
        ElyAddAt(c[22],234,237,new[]{EnemyKind.TopiaryStag,EnemyKind.TopiaryStag,EnemyKind.Vesperwing},.28f,3);
        ElyAddAt(c[21],234,237,new[]{EnemyKind.LotusSaint,EnemyKind.LotusSaint,EnemyKind.TopiaryStag},.3f,3);
        ElyAddAt(c[24],237,240,new[]{EnemyKind.Tessera,EnemyKind.Tessera,EnemyKind.Tessera,EnemyKind.Tessera},.25f,3);
        ElyAddAt(c[25],237,240,new[]{EnemyKind.Stellate,EnemyKind.Tessera,EnemyKind.Tessera},.28f,3);
        ElyAddAt(c[27],237,240,new[]{EnemyKind.LivingHalo,EnemyKind.Cairnwyrm},.28f,3);
        ElyAddAt(c[26],237,240,new[]{EnemyKind.Cairnwyrm,EnemyKind.Tessera,EnemyKind.Tessera},.28f,3);
        ElyAddAt(c[28],237,240,new[]{EnemyKind.Stellate,EnemyKind.Stellate,EnemyKind.LivingHalo,EnemyKind.Tessera,EnemyKind.Tessera},.3f,3);
        ElyAddAt(c[23],237,240,new[]{EnemyKind.Cairnwyrm,EnemyKind.LivingHalo,EnemyKind.Stellate},.3f,3);
        ElyAddAt(c[30],240,244,new[]{EnemyKind.Papercrane,EnemyKind.Papercrane,EnemyKind.Papercrane,EnemyKind.Papercrane,EnemyKind.Papercrane},.25f,3);
        ElyAddAt(c[29],240,244,new[]{EnemyKind.VigilStatue,EnemyKind.VigilStatue,EnemyKind.VigilStatue},.2f,3);
        ElyAddAt(c[31],240,244,new[]{EnemyKind.Doorwarden,EnemyKind.Papercrane,EnemyKind.Papercrane},.28f,3);
        ElyAddAt(c[32],240,244,new[]{EnemyKind.SleepingCoffer,EnemyKind.SleepingCoffer},.2f,3);
        ElyAddAt(c[33],240,244,new[]{EnemyKind.Doorwarden,EnemyKind.VigilStatue,EnemyKind.VigilStatue,EnemyKind.Papercrane,EnemyKind.Papercrane},.3f,3);
        ElyAddAt(c[38],243,247,new[]{EnemyKind.Masquer,EnemyKind.Masquer,EnemyKind.Masquer},.28f,3);
        ElyAddAt(c[36],243,247,new[]{EnemyKind.Pipechoir,EnemyKind.Masquer,EnemyKind.Masquer,EnemyKind.Masquer},.3f,3);
        ElyAddAt(c[34],243,247,new[]{EnemyKind.Ruewheel,EnemyKind.Ruewheel,EnemyKind.Ruewheel},.28f,3);
        ElyAddAt(c[37],243,247,new[]{EnemyKind.Pyrehowdah,EnemyKind.Ruewheel,EnemyKind.Ruewheel},.3f,3);
        ElyAddAt(c[35],243,247,new[]{EnemyKind.Pyrehowdah,EnemyKind.Pipechoir,EnemyKind.Masquer,EnemyKind.Masquer,EnemyKind.Ruewheel},.35f,3);
        // Single-body roaming camps placed at their homes rather than at pack slots, with no elite
        // chance.
        ElyAddAt(MapLayout.ElyRoamerHomes[0],238,241,new[]{EnemyKind.Gnomon},0,3);
        ElyAddAt(MapLayout.ElyRoamerHomes[1],236,239,new[]{EnemyKind.Longwalker},0,3);
        ElyAddAt(MapLayout.ElyRoamerHomes[2],240,243,new[]{EnemyKind.Longwalker},0,3);
        // These two camps have a band of exactly 248 to 248.
        ElyAddAt(c[39],248,248,new[]{EnemyKind.Pyrehowdah,EnemyKind.Masquer,EnemyKind.Masquer,EnemyKind.Masquer},.3f,3);
        ElyAddAt(c[40],248,248,new[]{EnemyKind.Pipechoir,EnemyKind.Ruewheel,EnemyKind.Masquer,EnemyKind.Masquer},.3f,3);
        // Everything added after this point is a night camp; keeping the count lets the loop below
        // collect only those.
        int _end=Packs.Count;
        // Phase mask 2 makes ElyPackActive return false, so Setup does not spawn these and Tick
        // never respawns them; only ElyNightPacks starts them. If ElyAddAt drops one for landing
        // in the safe zone, fewer night slots are in use.
        ElyAddAt(MapLayout.ElyNightCamps[0],240,244,new[]{EnemyKind.Unmasked},0,2);
        ElyAddAt(MapLayout.ElyNightCamps[1],231,234,new[]{EnemyKind.Unmasked},0,2);
        for(int i=_end;i<Packs.Count;i++)elyNight.Add(Packs[i]);
        // Reset all four slots, including unused ones, so counts and death times from an earlier
        // Elysium visit do not carry over.
        for(int i=0;i<NightSlots;i++){elyNightCycle[i]=int.MinValue;elyNightCount[i]=0;elyNightAlive[i]=false;elyNightDeathT[i]=-1f;}
    }
    /// <summary>
    /// Places one pack at a random free point of the named zone and uses that zone's level band; an
    /// unknown zone name or an empty kinds list adds nothing. Packs of five or more bodies get the
    /// wider 4.2 radius.
    /// </summary>
    static void ElyAdd(string zone,EnemyKind[] k,float elite){if(k==null||k.Length==0)return;Zone z=null;for(int i=0;i<World.Zones.Count;i++){if(World.Zones[i].name==zone){z=World.Zones[i];break;}}if(z==null)return;Packs.Add(new Pack{center=FreePoint(z,3f),radius=k.Length>4?4.2f:3.5f,kinds=k,minL=z.minLvl,maxL=z.maxLvl,eliteChance=elite});}
    /// <summary>
    /// Places a pack at a fixed point flattened to y=0, and moves it to the nearest walkable spot
    /// when the point is unwalkable or blocked within 1.5. The pack is dropped if it then lies in
    /// the safe zone. A hi below lo is raised to lo. Only the two low mask bits are kept: 1 means
    /// day only, 2 means started only by the night driver, 3 or 0 means always.
    /// </summary>
    static void ElyAddAt(Vector3 p,int lo,int hi,EnemyKind[] k,float elite,int phaseMask=3){if(k==null||k.Length==0)return;p.y=0f;if(!World.Walkable(p)||World.Blocked(p,1.5f))p=World.Resolve(World.NearestWalkable(p,60),1.5f);if(World.InSafeZone(p))return;Packs.Add(new Pack{center=p,radius=k.Length>4?4.2f:3.5f,kinds=k,minL=lo,maxL=Mathf.Max(lo,hi),eliteChance=elite,elyPhases=phaseMask&3});}
    /// <summary>
    /// The basic early kinds return false, so Elysium dungeon rosters draw only from the map's own
    /// monsters; every other kind returns true.
    /// </summary>
    static bool ElyDepthsKind(EnemyKind k){switch(k){case EnemyKind.Slime:case EnemyKind.Bat:case EnemyKind.Wolf:case EnemyKind.Wraith:case EnemyKind.Brute:case EnemyKind.GoblinArcher:case EnemyKind.Shaman:return false;}return true;}
    /// <summary>
    /// Seven ids, one per Elysium area; ElyRareRoute converts between area and id with an offset of
    /// 41, so area k uses RareId value 41+k.
    /// </summary>
    static RareId[] ElyRares(){return new[]{RareId.Thistlemane,RareId.Riverbright,RareId.Myriad,RareId.StillwaterSaint,RareId.Penumbra,RareId.ManyDoored,RareId.VesperBride};}
    /// <summary>
    /// Decides whether a pack may spawn or respawn now. Mask 1 is active only while ElyClock
    /// reports day at the pack center, and mask 2 is never active because ElyNightPacks starts
    /// those packs directly. Masks 0 and 3 are always active, and so are toy mode and a null pack.
    /// </summary>
    static bool ElyPackActive(Pack p){
        if(p==null||QaElyToy.On)return true;
        int ph=p.elyPhases&3;
        if(ph==1)return !ElyClock.Night(p.center);
        if(ph==2)return false;
        return true;
    }
    /// <summary>
    /// Drives the night camps every 2 seconds: every peer tracks when a camp empties, but only the
    /// host starts spawns. A spawn needs the clock inside the night window and the night cap not
    /// reached. It also needs 240 seconds since the last death on a repeat, no hero within 12
    /// units, room under the live-enemy cap and no matching bodies already at the camp.
    /// </summary>
    internal static void ElyNightPacks(float dt){
        if(elyNight.Count==0||QaElyToy.On)return;
        if((elyNightCheck-=dt)>0f)return;
        elyNightCheck=2f;
        float t=ElyClock.T;
        int c=ElyClock.Cycle;
        int s=ElyClock.Sign;
        bool host=Net.IsHost;
        // The slot index is the elyNight index, and at most NightSlots camps are handled.
        for(int pi=0;pi<elyNight.Count && pi<NightSlots;pi++){
            Pack pk=elyNight[pi];
            // A new cycle clears the count and the death time, so each night gets a fresh cap.
            if(elyNightCycle[pi]!=c){elyNightCycle[pi]=c;elyNightCount[pi]=0;elyNightDeathT[pi]=-1f;}
            int alive=0;
            for(int i=0;i<pk.alive.Count;i++)if(pk.alive[i]&&!pk.alive[i].dead)alive++;
            // A spawn in progress counts as alive, so the camp is not started twice.
            if(alive>0||pk.Spawning){elyNightAlive[pi]=true;continue;}
            // The death time is recorded only on the change from alive to empty, so it marks when
            // the last body fell.
            if(elyNightAlive[pi]){elyNightAlive[pi]=false;elyNightDeathT[pi]=t;}
            if(!host)continue;
            // Night window in ElyClock seconds, shifted by the camp position. Example: with
            // FrontSecs and DawnSecs both 0 and Sign not 1, the window runs from 1040 to 1680;
            // Sign 1 moves the start 180 later, to 1220.
            float nightLo=1020f+ElyClock.FrontSecs(pk.center)+20f+(s==1?180f:0f);
            float nightHi=1680f+ElyClock.DawnSecs(pk.center);
            if(t<nightLo||t>=nightHi)continue;
            // Base spawns per night from live config: default 1, clamped to 0..2 and then rounded.
            int deckPer=Mathf.RoundToInt(LiveConfig.F("ely.unmasked.perNight",1f,0f,2f));
            // Sign 3 adds one spawn when the base is above zero, and the total never exceeds 2.
            // Example: a base of 1 under sign 3 gives 2, while a base of 0 gives 0 and the camp
            // never spawns.
            int cap=Mathf.Min(2,deckPer+(s==3 && deckPer>0?1:0));
            if(elyNightCount[pi]>=cap)continue;
            // A repeat spawn waits until a death has been recorded and 240 clock seconds have
            // passed since it.
            if(elyNightCount[pi]>=1 && (elyNightDeathT[pi]<0f || t-elyNightDeathT[pi]<240f))continue;
            if(HeroWithin(pk.center,12f))continue;
            // Skip when the live count around the camp is within 4 of the configured cap; with the
            // default of 165 that means 161 or more.
            if(Enemy.ElyLiveAt(pk.center)>=Mathf.RoundToInt(LiveConfig.F("ely.liveCap",165f,150f,180f))-4)continue;
            // Occupied also adopts stray matching bodies into the pack, and those then count as
            // alive on the next pass.
            if(Occupied(pk))continue;
            pk.BeginSpawn();
            elyNightCount[pi]++;
        }
    }
    /// <summary>
    /// Horizontal-only proximity test against the local player, skipped when that player is dead,
    /// and against every remote player; the distance must be strictly below r.
    /// </summary>
    static bool HeroWithin(Vector3 c,float r){float r2=r*r;Player me=Player.I;if(me&&!me.dead){Vector3 d=me.Pos-c;d.y=0f;if(d.sqrMagnitude<r2)return true;}
        foreach(var kv in Net.Remotes){RemotePlayer rp=kv.Value;if(!rp)continue;Vector3 d=rp.Pos-c;d.y=0f;if(d.sqrMagnitude<r2)return true;}
        return false;
    }
    /// <summary>
    /// Index of the nearest of the first seven Elysium zone anchors on the XZ plane; ties keep the
    /// lower index, and an empty anchor array yields 0.
    /// </summary>
    internal static int ElyRareArea(Vector3 p){Vector3[] z=MapLayout.ElyZones;int b=0;float bd=float.MaxValue;for(int i=0;i<z.Length && i<7;i++){float dx=p.x-z[i].x,dz=p.z-z[i].z;float d=dx*dx+dz*dz;if(d<bd){bd=d;b=i;}}return b;}
    /// <summary>
    /// An area outside 0..6 is clamped, so it uses the first or the last level.
    /// </summary>
    internal static int ElyRareLevel(int area){return elyRareLevels[Mathf.Clamp(area,0,6)];}
    /// <summary>
    /// Fixed rare site for the area, flattened and moved to walkable ground by the same rule as
    /// ElyAddAt, but without a safe-zone check.
    /// </summary>
    static Vector3 ElyRareSite(int area)
    {
        Vector3 q=MapLayout.ElyRareSites[Mathf.Clamp(area,0,6)];q.y=0f;
        if(!World.Walkable(q)||World.Blocked(q,1.5f))q=World.Resolve(World.NearestWalkable(q,60),1.5f);
        return q;
    }
    /// <summary>
    /// Counts live Elysium rares among the active enemies; callers compare the result against a cap
    /// of two.
    /// </summary>
    static int ElyRaresAlive(){int n=0;for(int i=0;i<Enemy.Active.Count;i++){Enemy e=Enemy.Active[i];if(e&&!e.dead&&e.rare&&Enemy.IsElyRare(e.rareId))n++;}return n;}
    /// <summary>
    /// Rewrites an Elysium rare request before SpawnRare uses it. A false result lets SpawnRare
    /// continue, possibly with id, near and level changed; a true result makes SpawnRare return
    /// null because the rare was refused or deferred. Example: a None request at a point nearest
    /// area 2 becomes RareId 43 and moves to area 2's site at level 235. It is deferred if a hero
    /// stands within 25 units of that site.
    /// </summary>
    internal static bool ElyRareRoute(ref RareId id,ref Vector3 near,ref int level)
    {
        // The direct flag, other maps and the Vagrant goblin pass through untouched.
        if(ElyRareDirect||World.Map!=MapId.Elysium||id==RareId.Vagrant)return false;
        if(id==RareId.None)id=(RareId)(41+ElyRareArea(near));
        // A rare id that is not an Elysium one passes through with its position and level as
        // given.
        if(!Enemy.IsElyRare(id))return false;
        // Refuse a duplicate, or a third Elysium rare alive at the same time.
        if(RareAlive(id)||ElyRaresAlive()>=2)return true;
        int area=(int)id-41;Vector3 cell=ElyRareSite(area);
        near=cell;level=ElyRareLevel(area);
        // With a hero within 25 units of the site, the spawn is queued for ElyRareTick instead of
        // happening now.
        if(HeroWithin(cell,25f)){ElyRareDefer(id);return true;}
        return false;
    }
    /// <summary>
    /// Queues each id at most once; the first free slot gets a retry time 10 seconds ahead, and
    /// when all four slots are busy the request is dropped.
    /// </summary>
    static void ElyRareDefer(RareId id)
    {
        for(int i=0;i<elyRarePend.Length;i++)if(elyRarePend[i]==id)return;
        for(int i=0;i<elyRarePend.Length;i++)if(elyRarePend[i]==RareId.None){elyRarePend[i]=id;elyRarePendAt[i]=Time.time+10f;return;}
    }
    /// <summary>
    /// Retry loop for deferred Elysium rares; off Elysium or on a client the queue is emptied. A
    /// due entry is dropped if its rare or two Elysium rares are already alive. It is pushed back
    /// 10 seconds while a hero is within 25 units of the site, and is otherwise spawned.
    /// </summary>
    internal static void ElyRareTick()
    {
        if(World.Map!=MapId.Elysium||!Net.IsHost){for(int i=0;i<elyRarePend.Length;i++)elyRarePend[i]=RareId.None;return;}
        float t=Time.time;
        for(int i=0;i<elyRarePend.Length;i++){RareId id=elyRarePend[i];if(id==RareId.None||t<elyRarePendAt[i])continue;
            int area=(int)id-41;
            if(RareAlive(id)||ElyRaresAlive()>=2){elyRarePend[i]=RareId.None;continue;}
            Vector3 cell=ElyRareSite(area);
            if(HeroWithin(cell,25f)){elyRarePendAt[i]=t+10f;continue;}
            elyRarePend[i]=RareId.None;
            // The slot is cleared before spawning, and the finally block resets ElyRareDirect even
            // if SpawnRare throws, so later requests are routed normally.
            ElyRareDirect=true;try{SpawnRare(id,cell,ElyRareLevel(area));}finally{ElyRareDirect=false;}
        }
    }
    /// <summary>
    /// Lodestar Reaches camps at fixed coordinates, with level bands rising from 210 to 212 up to
    /// 221 to 224.
    /// </summary>
    static void LodePacks(){
        LodeAddAt(new Vector3(-77.4f,0,-91.9f),210,212,new EnemyKind[]{EnemyKind.Scrapling,EnemyKind.Scrapling,EnemyKind.Scrapling,EnemyKind.Scrapling,EnemyKind.Scrapling},.25f);
        LodeAddAt(new Vector3(-62.9f,0,-85.2f),210,212,new EnemyKind[]{EnemyKind.Lodehound,EnemyKind.Lodehound,EnemyKind.Lodehound},.25f);
        LodeAddAt(new Vector3(-61.5f,0,-69.2f),210,212,new EnemyKind[]{EnemyKind.Hookwright,EnemyKind.Hookwright,EnemyKind.Scrapling,EnemyKind.Scrapling},.28f);
        LodeAddAt(new Vector3(-74.6f,0,-60.1f),210,212,new EnemyKind[]{EnemyKind.Anchorite,EnemyKind.Scrapling,EnemyKind.Scrapling,EnemyKind.Scrapling},.28f);
        LodeAddAt(new Vector3(-89.1f,0,-66.8f),210,212,new EnemyKind[]{EnemyKind.Anchorite,EnemyKind.Lodehound,EnemyKind.Lodehound,EnemyKind.Lodehound},.3f);
        LodeAddAt(new Vector3(-90.5f,0,-82.8f),210,212,new EnemyKind[]{EnemyKind.Hookwright,EnemyKind.Hookwright,EnemyKind.Anchorite},.3f);
        LodeAddAt(new Vector3(-122.7f,0,-1.4f),212,215,new EnemyKind[]{EnemyKind.Ironshoal,EnemyKind.Ironshoal},.25f);
        LodeAddAt(new Vector3(-109.1f,0,-9f),212,215,new EnemyKind[]{EnemyKind.FathomRay,EnemyKind.FathomRay},.28f);
        LodeAddAt(new Vector3(-94.6f,0,-3f),212,215,new EnemyKind[]{EnemyKind.Orehusk},.2f);
        LodeAddAt(new Vector3(-90.2f,0,12f),212,215,new EnemyKind[]{EnemyKind.BristleCrown,EnemyKind.Ironshoal},.28f);
        LodeAddAt(new Vector3(-99.2f,0,24.7f),212,215,new EnemyKind[]{EnemyKind.BristleCrown,EnemyKind.Orehusk,EnemyKind.Ironshoal,EnemyKind.Ironshoal},.28f);
        LodeAddAt(new Vector3(-114.8f,0,25.6f),212,215,new EnemyKind[]{EnemyKind.FathomRay,EnemyKind.FathomRay,EnemyKind.Ironshoal,EnemyKind.BristleCrown},.3f);
        LodeAddAt(new Vector3(-125.3f,0,14f),212,215,new EnemyKind[]{EnemyKind.Lodehound,EnemyKind.Lodehound,EnemyKind.Lodehound,EnemyKind.Lodehound},.25f);
        LodeAddAt(new Vector3(-79.4f,0,92.6f),214,217,new EnemyKind[]{EnemyKind.Coilsprout,EnemyKind.Coilsprout,EnemyKind.Coilsprout,EnemyKind.Coilsprout,EnemyKind.Coilsprout},.25f);
        LodeAddAt(new Vector3(-76.4f,0,77.3f),214,217,new EnemyKind[]{EnemyKind.Rodtender,EnemyKind.Coilsprout,EnemyKind.Coilsprout,EnemyKind.Coilsprout},.28f);
        LodeAddAt(new Vector3(-62.6f,0,70f),214,217,new EnemyKind[]{EnemyKind.GalvanicHeron,EnemyKind.GalvanicHeron,EnemyKind.Coilsprout,EnemyKind.Coilsprout},.28f);
        LodeAddAt(new Vector3(-48.3f,0,76.3f),214,217,new EnemyKind[]{EnemyKind.DynamoOx,EnemyKind.Coilsprout,EnemyKind.Coilsprout},.28f);
        LodeAddAt(new Vector3(-44.3f,0,91.4f),214,217,new EnemyKind[]{EnemyKind.Rodtender,EnemyKind.DynamoOx,EnemyKind.Coilsprout,EnemyKind.Coilsprout,EnemyKind.Coilsprout},.3f);
        LodeAddAt(new Vector3(-53.6f,0,103.9f),214,217,new EnemyKind[]{EnemyKind.GalvanicHeron,EnemyKind.GalvanicHeron,EnemyKind.Rodtender},.25f);
        LodeAddAt(new Vector3(-69.3f,0,104.5f),214,217,new EnemyKind[]{EnemyKind.BristleCrown,EnemyKind.Coilsprout,EnemyKind.Coilsprout,EnemyKind.Coilsprout},.25f);
        LodeAddAt(new Vector3(20.4f,0,120.3f),216,219,new EnemyKind[]{EnemyKind.PolarRam,EnemyKind.PolarRam,EnemyKind.PolarRam},.25f);
        LodeAddAt(new Vector3(10.1f,0,105.6f),216,219,new EnemyKind[]{EnemyKind.AuroraKite,EnemyKind.AuroraKite},.28f);
        LodeAddAt(new Vector3(17.6f,0,89.3f),216,219,new EnemyKind[]{EnemyKind.Sparkfall,EnemyKind.Sparkfall,EnemyKind.Sparkfall,EnemyKind.Sparkfall,EnemyKind.DynamoOx},.28f);
        LodeAddAt(new Vector3(35.6f,0,87.7f),216,219,new EnemyKind[]{EnemyKind.Veilspinner,EnemyKind.AuroraKite},.28f);
        LodeAddAt(new Vector3(45.9f,0,102.4f),216,219,new EnemyKind[]{EnemyKind.Borealing,EnemyKind.PolarRam,EnemyKind.PolarRam,EnemyKind.PolarRam},.28f);
        LodeAddAt(new Vector3(38.4f,0,118.7f),216,219,new EnemyKind[]{EnemyKind.Veilspinner,EnemyKind.PolarRam,EnemyKind.PolarRam,EnemyKind.PolarRam,EnemyKind.Borealing},.3f);
        LodeAddAt(new Vector3(100f,0,24f),219,222,new EnemyKind[]{EnemyKind.Counterpoise,EnemyKind.Counterpoise},.28f);
        LodeAddAt(new Vector3(86f,0,30f),219,222,new EnemyKind[]{EnemyKind.PlumbAcolyte,EnemyKind.Counterpoise},.28f);
        LodeAddAt(new Vector3(84f,0,52f),219,222,new EnemyKind[]{EnemyKind.Gimbal,EnemyKind.PlumbAcolyte},.28f);
        LodeAddAt(new Vector3(126f,0,34f),219,222,new EnemyKind[]{EnemyKind.Underhang,EnemyKind.Underhang},.25f);
        LodeAddAt(new Vector3(106f,0,46f),219,222,new EnemyKind[]{EnemyKind.Crucibler,EnemyKind.Crucibler,EnemyKind.Counterpoise},.28f);
        LodeAddAt(new Vector3(96f,0,48f),219,222,new EnemyKind[]{EnemyKind.PlumbAcolyte,EnemyKind.Gimbal,EnemyKind.Counterpoise,EnemyKind.Crucibler},.3f);
        LodeAddAt(new Vector3(100f,0,68f),219,222,new EnemyKind[]{EnemyKind.Borealing,EnemyKind.PolarRam,EnemyKind.PolarRam},.25f);
        LodeAddAt(new Vector3(115.4f,0,-41.4f),221,224,new EnemyKind[]{EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw},.28f);
        LodeAddAt(new Vector3(99f,0,-28f),221,224,new EnemyKind[]{EnemyKind.Riggeress,EnemyKind.Riggeress,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw},.3f);
        LodeAddAt(new Vector3(81.2f,0,-39.5f),221,224,new EnemyKind[]{EnemyKind.Ballastback,EnemyKind.Remora,EnemyKind.Remora},.3f);
        LodeAddAt(new Vector3(92f,0,-38f),221,224,new EnemyKind[]{EnemyKind.Ballastback,EnemyKind.Remora,EnemyKind.Remora,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw},.35f);
        LodeAddAt(new Vector3(107.8f,0,-61.1f),221,224,new EnemyKind[]{EnemyKind.Underhang,EnemyKind.Riggeress,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw},.3f);
        // Two lone monolith camps with no elite chance; AddDepthsPacks leaves monoliths out of its
        // roster.
        LodeAddAt(new Vector3(-108f,0,9f),220,224,new EnemyKind[]{EnemyKind.WanderingMonolith},0);
        LodeAddAt(new Vector3(98f,0,46f),220,224,new EnemyKind[]{EnemyKind.WanderingMonolith},0);
        // The four camps added after this point sit at mirrored positions around the origin, use a
        // 224 to 225 band and are flagged lodeClamp, which shortens their respawn delay in Tick to
        // 20 seconds.
        int _lode=Packs.Count;
        LodeAddAt(new Vector3(-19.091885f,0,-19.091885f),224,225,new EnemyKind[]{EnemyKind.Anchorite,EnemyKind.Lodehound,EnemyKind.Lodehound},0);
        LodeAddAt(new Vector3(19.091885f,0,19.091885f),224,225,new EnemyKind[]{EnemyKind.Counterpoise,EnemyKind.Scrapling,EnemyKind.Scrapling,EnemyKind.Scrapling},0);
        LodeAddAt(new Vector3(-19.091885f,0,19.091885f),224,225,new EnemyKind[]{EnemyKind.Gimbal,EnemyKind.PlumbAcolyte,EnemyKind.Scrapling,EnemyKind.Scrapling},0);
        LodeAddAt(new Vector3(19.091885f,0,-19.091885f),224,225,new EnemyKind[]{EnemyKind.Ballastback,EnemyKind.Scrapgnaw,EnemyKind.Scrapgnaw},0);
        for(int i=_lode;i<Packs.Count;i++)Packs[i].lodeClamp=true;
    }
    /// <summary>
    /// Same zone-based placement as ElyAdd, for Lodestar Reaches.
    /// </summary>
    static void LodeAdd(string zone,EnemyKind[] k,float elite){if(k==null||k.Length==0)return;Zone z=null;for(int i=0;i<World.Zones.Count;i++){if(World.Zones[i].name==zone){z=World.Zones[i];break;}}if(z==null)return;Packs.Add(new Pack{center=FreePoint(z,3f),radius=k.Length>4?4.2f:3.5f,kinds=k,minL=z.minLvl,maxL=z.maxLvl,eliteChance=elite});}
    /// <summary>
    /// Same fixed-point placement as ElyAddAt but with no phase mask, so elyPhases keeps the Pack
    /// default.
    /// </summary>
    static void LodeAddAt(Vector3 p,int lo,int hi,EnemyKind[] k,float elite){if(k==null||k.Length==0)return;p.y=0f;if(!World.Walkable(p)||World.Blocked(p,1.5f))p=World.Resolve(World.NearestWalkable(p,60),1.5f);if(World.InSafeZone(p))return;Packs.Add(new Pack{center=p,radius=k.Length>4?4.2f:3.5f,kinds=k,minL=lo,maxL=Mathf.Max(lo,hi),eliteChance=elite});}
    static RareId[] LodeRares(){return new[]{RareId.Gravemoor,RareId.Ninefathom,RareId.Galvane,RareId.Borealis,RareId.UpturnedKing,RareId.Gloamhull};}
    /// <summary>
    /// Mirrormere camps; the lone Glintmagpie packs carry a low 0.1 elite chance.
    /// </summary>
    static void MirrorPacks()
    {
        var P=EnemyKind.Pathwalker;var M=EnemyKind.MimicSage;var MS=EnemyKind.Mirrorshell;var G=EnemyKind.Glasswright;var PA=EnemyKind.PrismArcher;var BT=EnemyKind.BoundTwin;var PS=EnemyKind.PrismSentinel;var Gm=EnemyKind.Glintmagpie;
        Add("The Salt Steps",7,new[]{P,P,M},0.36f);Add("The Salt Steps",2,new[]{Gm},0.1f);
        Add("Glasswright's Shore",6,new[]{G,MS,P},0.37f);Add("Glasswright's Shore",2,new[]{G,G,M},0.37f);
        Add("The Drowned Belfry",6,new[]{BT,BT,M},0.38f);Add("The Drowned Belfry",3,new[]{P,BT,BT},0.38f);
        Add("Prism Fields",6,new[]{PA,PA,MS},0.39f);Add("Prism Fields",3,new[]{PA,G,P},0.39f);Add("Prism Fields",2,new[]{Gm},0.1f);
        Add("Hall of Echoes",6,new[]{M,BT,BT,PA},0.4f);Add("Hall of Echoes",2,new[]{MS,M,M},0.4f);
        Add("The Mirror Gate",5,new[]{PS,P,PA},0.42f);Add("The Mirror Gate",3,new[]{PS,BT,BT,M},0.42f);
    }
    /// <summary>
    /// Chance, checked each 60-second roll after the rare roll misses, of a wandering goblin; live
    /// config with a default of 0.01, clamped to 0..1.
    /// </summary>
    static float GoblinChance => LiveConfig.F("goblin.chance",0.01f,0f,1f);
    // Open ground only,             beyond the town wall, outside any lake.
    static Vector3 FreePoint(Zone z,float minFromCenter=0){for(int t=0;t<90;t++){Vector2 d=UnityEngine.Random.insideUnitCircle*(z.radius-4f);Vector3 p=z.center+new Vector3(d.x,0,d.y);if(d.magnitude<minFromCenter)continue;if(World.Blocked(p,2f)||World.InSafeZone(p))continue;if(!WorldGen.OpenAround(p,4.5f))continue;Vector3 so=p-World.SafeCenter;so.y=0;if((World.SafeIsSquare?Mathf.Max(Mathf.Abs(so.x),Mathf.Abs(so.z)):so.magnitude)<World.SafeHalf+8f)continue;bool lake=false;foreach(var l in WorldGen.Lakes)if((p-l.center).magnitude<l.r+3f&&l.kind!=1){lake=true;break;}if(lake)continue;if(Mathf.Abs(p.x)>World.Half-6f||Mathf.Abs(p.z)>World.Half-6f)continue;return p;}
        return z.center;}
    /// <summary>
    /// Adds a scaled number of identical packs to a named zone; an unknown name adds nothing. The
    /// count becomes max(1, round(count*0.72*spawn.density*AreaMul*thin)), where thin is 0.95 for
    /// zones up to level 12 and 1 above. Example: count 7 in a level-5 zone with the other factors
    /// at 1 gives round(4.788)=5. All packs from one call share the same kinds array.
    /// </summary>
    static void Add(string zone,int count,EnemyKind[] kinds,float elite=0.08f)
    {
        Zone z=World.Zones.Find(q=>q.name==zone);
        if(z==null)return;
        float thin=z.maxLvl<=6 ? 0.95f : z.maxLvl<=12 ? 0.95f : 1f;
        count=Mathf.Max(1,Mathf.RoundToInt(count*PackDensity*LiveConfig.F("spawn.density",1f,0.3f,2f)*World.AreaMul*thin));
        int cap=z.maxLvl<=6?5:99;if(kinds.Length>cap){var trim=new EnemyKind[cap];Array.Copy(kinds,trim,cap);kinds=trim;}// early map never fields a 6-body pack
        // No radius is set here, so these packs keep the Pack default radius, unlike the
        // fixed-point adders.
        for(int n=0;n<count;n++)Packs.Add(new Pack{center=FreePoint(z,3f),kinds=kinds,minL=z.minLvl,maxL=z.maxLvl,eliteChance=elite});
    }
    // vampire slime drifters: a 60 % chance on some maps
    static void AddVampireSlimes(MapId map)
    {
        bool open=map==MapId.SunkenMire || map==MapId.GloomrootHollow || map==MapId.ShatteredRift || map==MapId.HollowcrownNecropolis
            || map==MapId.PetalfallShrines || map==MapId.TidewreckShoals;
        if(!open)return;
        // Roll against the live config value slime.vampire, default 0.6.
        if(UnityEngine.Random.value>=LiveConfig.F("slime.vampire",0.6f,0f,1f))return;
        // Only leveled zones outside the dungeon are candidates; if none exist, no slimes are
        // added.
        var zs=World.Zones.FindAll(z=>z.maxLvl>0 && !WorldGen.InDungeon(z.center));
        if(zs.Count==0)return;
        EnemyKind sk=EnemyKind.Slime;
        // Two packs 35 % of the time, otherwise one; zones are picked independently, so both may
        // land in the same zone.
        int n=UnityEngine.Random.value<0.35f?2:1;
        for(int i=0;i<n;i++){Zone z=zs[UnityEngine.Random.Range(0,zs.Count)];
            Packs.Add(new Pack{center=FreePoint(z,3),kinds=new[]{sk,sk,sk},minL=z.minLvl,maxL=z.maxLvl,eliteChance=0.15f});}
    }
    /// <summary>
    /// Builds dungeon packs from the kinds already in Packs, so it must run after the map tables
    /// have filled Packs. It needs at least three rooms. Room 0 and the boss room get no ordinary
    /// pack; every other room gets 3 to 5 random roster kinds at levels DepthsLevel to
    /// DepthsLevel+2. The boss room gets the highest-hp roster kind plus two random ones, all at
    /// DepthsLevel+2 with eliteChance 1.
    /// </summary>
    static void AddDepthsPacks()
    {
        if(WorldGen.DungeonRooms.Count<3)return;
        var roster=new List<EnemyKind>();
        foreach(var p in Packs)foreach(var k in p.kinds)
        {
            // Totems and monoliths never enter the dungeon roster.
            if(k==EnemyKind.Totem||k==EnemyKind.WanderingMonolith||k==EnemyKind.LodeMonolith)continue;
            if(World.Map==MapId.Elysium && !ElyDepthsKind(k))continue;
            if(!roster.Contains(k))roster.Add(k);
        }
        if(roster.Count==0)return;
        EnemyKind boss=roster[0];
        // Only a strictly higher hp replaces the boss, so on a tie the kind seen first in Packs
        // stays.
        foreach(var k in roster)if(Enemy.Def(k).hp>Enemy.Def(boss).hp)boss=k;
        int dl=WorldGen.DepthsLevel;
        for(int i=1;i<WorldGen.DungeonRooms.Count;i++)
        {
            Vector3 c=WorldGen.DungeonRooms[i];
            if(c==WorldGen.DungeonBossRoom)continue;
            // Random.Range with ints excludes the top value, so a room gets 3, 4 or 5 bodies.
            int cnt=UnityEngine.Random.Range(3,6);
            var kinds=new EnemyKind[cnt];
            for(int k=0;k<cnt;k++)kinds[k]=roster[UnityEngine.Random.Range(0,roster.Count)];
            // depthsRoom25 holds the room index; Tick holds these packs back until
            // Net.DepthsCampReady25 is set.
            Packs.Add(new Pack{center=c,radius=2.5f,kinds=kinds,minL=dl,maxL=dl+2,eliteChance=0.3f,depthsRoom25=i});
        }
        var br=WorldGen.DungeonBossRoom;
        // The boss pack uses radius 0.5 rather than the 2.5 of ordinary rooms; its room index
        // comes from IndexOf, which gives -1 if the boss room is not in the list.
        Packs.Add(new Pack{center=br,radius=0.5f,kinds=new[]{boss,roster[UnityEngine.Random.Range(0,roster.Count)],roster[UnityEngine.Random.Range(0,roster.Count)]},
            minL=dl+2,maxL=dl+2,eliteChance=1f,depthsRoom25=WorldGen.DungeonRooms.IndexOf(br)});
    }
    /// <summary>
    /// Deferred build actions, run one per DrainLater call and discarded by Setup.
    /// </summary>
    static readonly Queue<Action> later=new Queue<Action>();
    public static void Later(Action build) => later.Enqueue(build);
    /// <summary>
    /// Runs the oldest queued action. An exception is logged and the action is not retried, so the
    /// rest of the queue keeps draining on later calls.
    /// </summary>
    public static void DrainLater()
    {
        if(later.Count==0)return;
        Action a=later.Dequeue();
        try{a();}catch(Exception ex){Debug.LogException(ex);}
    }
    /// <summary>
    /// Resets everything for a new map, and the order matters. Old bodies are destroyed before the
    /// lists are cleared, and the map tables fill Packs before AddDepthsPacks reads them. The
    /// vampire slime packs come after that read, so the dungeon roster never sees them. Maps
    /// without a case still get dungeon and vampire packs.
    /// </summary>
    public static void Setup(MapId map)
    {
        later.Clear();
        // Only bodies held in pack alive lists or in Rares are destroyed here.
        foreach(var p in Packs)foreach(var e in p.alive)if(e)UnityEngine.Object.Destroy(e.gameObject);
        foreach(var e in Rares)if(e)UnityEngine.Object.Destroy(e.gameObject);
        Packs.Clear();Rares.Clear();rareTimer=60f;// next map: a fresh 60 s clock, do not carry the old one over
        const EnemyKind slime=EnemyKind.Slime,wolf=EnemyKind.Wolf,gob=EnemyKind.GoblinArcher,brute=EnemyKind.Brute;
        switch(map)
        {
            case MapId.LumenVale:
                Add("Lumen Meadow",7,new[]{slime,slime,slime,slime,slime},0.08f);Add("Lumen Meadow",2,new[]{EnemyKind.Boar,EnemyKind.Boar},0.08f);
                Add("Ashgrey Heath",3,new[]{EnemyKind.Boar,EnemyKind.Boar,EnemyKind.Shaman},0.12f);
                Add("Mirror Lake",4,new[]{slime,slime,slime,slime},0.08f);Add("Mirror Lake",1,new[]{wolf,wolf,wolf},0.08f);
                Add("Howling Woods",5,new[]{wolf,wolf,wolf,wolf},0.12f);Add("Howling Woods",3,new[]{gob,gob,EnemyKind.Shaman},0.08f);Add("Howling Woods",2,new[]{EnemyKind.GoblinBomber,gob,wolf,wolf},0.08f);
                Add("Ruins of Kael",3,new[]{EnemyKind.GoblinBomber,EnemyKind.GoblinBomber,gob,brute},0.12f);
                Add("Brute's Clearing",2,new[]{EnemyKind.GoblinBomber,brute,brute},0.14f);
                Add("Ruins of Kael",2,new[]{gob,brute,EnemyKind.Shaman,EnemyKind.Shaman},0.14f);
                Add("Ashgrey Heath",3,new[]{wolf,wolf,wolf},0.08f);Add("Ashgrey Heath",3,new[]{brute,wolf,wolf},0.12f);
                Add("Ruins of Kael",4,new[]{gob,gob,gob,brute},0.14f);Add("Ruins of Kael",3,new[]{EnemyKind.Blastcap,EnemyKind.Blastcap,gob,gob},0.1f);
                Add("Howling Woods",2,new[]{EnemyKind.Blastcap,EnemyKind.Blastcap,EnemyKind.Blastcap},0.08f);
                Add("Brute's Clearing",3,new[]{brute,brute,gob,gob},0.15f);Add("Brute's Clearing",2,new[]{EnemyKind.Totem,brute,gob,gob},0.12f);
                Add("Ruins of Kael",2,new[]{EnemyKind.Totem,gob,gob,wolf,wolf},0.12f);
                break;
            case MapId.Frostfang:
                const EnemyKind fw=EnemyKind.FrostWolf,yet=EnemyKind.Yeti,wisp=EnemyKind.IceWisp;
                Add("Whitepine Woods",7,new[]{fw,fw,fw,fw},0.1f);Add("Whitepine Woods",2,new[]{wisp,wisp,fw},0.08f);
                Add("Glacier Lake",5,new[]{yet,fw,fw},0.12f);Add("Shard Hollow",6,new[]{wisp,wisp,wisp,wisp},0.14f);
                Add("Shard Hollow",3,new[]{EnemyKind.IceSpider,EnemyKind.IceSpider,wisp},0.14f);
                Add("Whitepine Woods",3,new[]{EnemyKind.IceSpider,EnemyKind.IceSpider,fw},0.12f);
                Add("Howling Ridge",6,new[]{yet,yet,wisp,fw},0.15f);Add("Glacier Lake",3,new[]{EnemyKind.Rimeguard,wisp,wisp},0.12f);Add("Glacier Lake",2,new[]{EnemyKind.GlacierGolem,fw,fw},0.12f);
                Add("Shard Hollow",3,new[]{EnemyKind.GlacierGolem,wisp,wisp},0.14f);Add("Howling Ridge",3,new[]{EnemyKind.Rimeguard,EnemyKind.Rimeguard,fw,fw},0.15f);
                Add("Howling Ridge",2,new[]{EnemyKind.Totem,yet,fw,fw},0.12f);Add("Glacier Lake",1,new[]{EnemyKind.Totem,EnemyKind.Rimeguard,wisp},0.12f);
                break;
            case MapId.Emberfall:
                const EnemyKind ms=EnemyKind.MagmaSlime,ifk=EnemyKind.FireImp,ob=EnemyKind.ObsidianBrute;
                Add("Ashen Fields",7,new[]{ms,ms,ms,ms,ms},0.1f);Add("Lava Rivers",5,new[]{ms,ms,ifk,ifk},0.12f);
                Add("Lava Rivers",3,new[]{EnemyKind.LavaSerpent,ms,ms},0.12f);Add("Obsidian Flats",2,new[]{EnemyKind.LavaSerpent,EnemyKind.LavaSerpent},0.15f);
                Add("Burning Grove",6,new[]{ifk,ifk,ifk,ms},0.14f);Add("Ashen Fields",3,new[]{EnemyKind.CinderTick,EnemyKind.CinderTick,ms,ms},0.1f);
                Add("Obsidian Flats",3,new[]{EnemyKind.CinderTick,EnemyKind.CinderTick,ob},0.14f);Add("Obsidian Flats",2,new[]{EnemyKind.Totem,ob,ifk,ifk},0.12f);
                Add("Burning Grove",2,new[]{EnemyKind.Totem,ifk,ifk,ms},0.12f);Add("Obsidian Flats",7,new[]{ob,ob,ifk,ifk},0.15f);Add("Ashen Fields",4,new[]{EnemyKind.Salamander,EnemyKind.Salamander,ms},0.12f);
                Add("Burning Grove",3,new[]{EnemyKind.Salamander,ifk,ifk},0.14f);
                break;
            case MapId.SunkenMire:
                const EnemyKind bg=EnemyKind.BogToad,shm=EnemyKind.Shaman,cap=EnemyKind.Blastcap,wr=EnemyKind.Wraith;
                Add("Rotting Fen",7,new[]{bg,bg,cap,cap},0.1f);Add("Rotting Fen",3,new[]{shm,bg,bg},0.12f);
                Add("Drowned Grove",6,new[]{bg,wr,wr,shm},0.12f);Add("Drowned Grove",2,new[]{EnemyKind.Totem,bg,bg,cap},0.12f);
                Add("Witchlight Hollow",6,new[]{wr,wr,wr,shm},0.14f);Add("Toadstool Marsh",6,new[]{bg,bg,bg,cap,cap},0.15f);
                Add("Rotting Fen",3,new[]{EnemyKind.MireLurker,bg,cap},0.12f);Add("Drowned Grove",3,new[]{EnemyKind.MireLurker,EnemyKind.MireLurker},0.14f);
                Add("Toadstool Marsh",2,new[]{EnemyKind.MireLurker,bg,bg},0.14f);
                Add("Toadstool Marsh",3,new[]{EnemyKind.Totem,EnemyKind.GoblinBomber,EnemyKind.GoblinBomber,bg},0.14f);
                break;
            case MapId.StarfallWastes:
                const EnemyKind gs=EnemyKind.GlassScorpion,sw=EnemyKind.StarWisp,ds=EnemyKind.DuneStalker;
                Add("Glass Dunes",7,new[]{gs,gs,ds,gs},0.16f);Add("Glass Dunes",3,new[]{sw,sw,gs},0.16f);
                Add("Crater Fields",6,new[]{gs,sw,sw,ds},0.18f);Add("Crater Fields",2,new[]{EnemyKind.Totem,gs,gs,sw},0.18f);
                Add("Shimmering Sea",6,new[]{sw,sw,ds,ds},0.18f);Add("Comet's Grave",7,new[]{ds,ds,gs,sw,sw},0.2f);
                break;
            case MapId.GloomrootHollow:
                const EnemyKind sp=EnemyKind.Sporeling,rh=EnemyKind.RootHorror,la=EnemyKind.LanternAngler,gm=EnemyKind.GlowMoth;
                Add("Glowcap Forest",7,new[]{sp,sp,gm,sp},0.16f);Add("Glowcap Forest",3,new[]{rh,sp,sp},0.18f);
                Add("Spore Wastes",6,new[]{sp,sp,sp,gm,la},0.18f);Add("Lantern Deep",6,new[]{la,la,sp},0.18f);
                Add("Rootmaze",6,new[]{rh,gm,sp,sp},0.2f);Add("Rootmaze",2,new[]{EnemyKind.Totem,rh,sp,sp},0.2f);
                break;
            case MapId.StormspireHeights:
                const EnemyKind th=EnemyKind.ThunderHarpy,sg=EnemyKind.StormGolem,gh=EnemyKind.GaleHound;
                Add("Windswept Steppe",7,new[]{gh,gh,gh,th},0.18f);Add("Thunderfield",6,new[]{th,th,gh,sg},0.2f);
                Add("Shattered Spires",6,new[]{sg,th,th},0.2f);Add("Shattered Spires",2,new[]{EnemyKind.Totem,gh,gh,th},0.2f);
                Add("The Lightning Rod",7,new[]{sg,sg,th,gh,gh},0.22f);
                break;
            case MapId.ShatteredRift:
                const EnemyKind vs=EnemyKind.VoidStalker,rw=EnemyKind.RiftWeaver,sh=EnemyKind.ShardHorror,ep=EnemyKind.EchoPhantom;
                Add("Fractured Isles",7,new[]{vs,vs,rw,vs},0.2f);Add("Void Shore",6,new[]{vs,ep,ep,rw},0.22f);
                Add("Crystal Labyrinth",6,new[]{sh,rw,vs},0.22f);Add("Crystal Labyrinth",2,new[]{EnemyKind.Totem,vs,vs,rw},0.22f);
                Add("The Severance",7,new[]{sh,sh,rw,vs,vs},0.25f);
                break;
            case MapId.Mirrormere: MirrorPacks(); break;
            case MapId.Amberhold: AmberPacks(); break;
            case MapId.LodestarReaches: LodePacks(); break;
            case MapId.Elysium: ElyPacks(); break;
            case MapId.FallenHeaven:
                const EnemyKind serk=EnemyKind.SeraphKnight,hals=EnemyKind.HaloSentinel,pen=EnemyKind.Penitent,orc=EnemyKind.Oracle;
                Add("The Shattered Steps",7,new[]{pen,pen,serk,pen},0.36f);Add("Halo Field",6,new[]{hals,orc,pen},0.38f);
                Add("The Weeping Choir",6,new[]{orc,serk,serk,pen},0.38f);Add("The Weeping Choir",2,new[]{EnemyKind.Totem,hals,serk},0.38f);
                Add("The God Corpse",7,new[]{hals,hals,orc,serk,pen,pen},0.41f);
                break;
            case MapId.WyrmspinePeaks:
                const EnemyKind drr=EnemyKind.DrakeRider,sb=EnemyKind.Scalebreaker,wh=EnemyKind.EmberWhelp,wc=EnemyKind.WyrmCultist;
                Add("Ash Slopes",7,new[]{wh,wh,drr,wh},0.34f);Add("The Bone Nests",6,new[]{sb,wh,wc,wh},0.36f);Add("Cult Terraces",6,new[]{wc,drr,drr},0.36f);
                Add("Cult Terraces",2,new[]{EnemyKind.Totem,sb,drr},0.36f);Add("The Wyrm Throne",7,new[]{sb,sb,wc,drr,wh,wh},0.39f);
                break;
            case MapId.HellforgeBastion:
                const EnemyKind fg=EnemyKind.ForgeGolem,hw=EnemyKind.HammerWarden,cd=EnemyKind.CinderDrake,slg=EnemyKind.SlagPriest;
                Add("Slag Fields",7,new[]{hw,cd,hw},0.32f);Add("The Anvil Halls",6,new[]{fg,slg,hw},0.34f);Add("Ember Bridges",6,new[]{cd,cd,slg,hw},0.34f);
                Add("Ember Bridges",2,new[]{EnemyKind.Totem,fg,hw},0.34f);Add("The Great Furnace",7,new[]{fg,fg,slg,hw,cd},0.37f);
                break;
            case MapId.SandsOfAeon:
                const EnemyKind cs=EnemyKind.ChronoSentry,sand=EnemyKind.SandWraith,hg=EnemyKind.HourglassGolem,eb=EnemyKind.EchoBlade;
                Add("Glass Dunes",7,new[]{sand,eb,sand},0.3f);Add("The Stopped Market",6,new[]{cs,hg,eb},0.32f);Add("Hanging Ruins",6,new[]{eb,eb,hg,sand},0.32f);
                Add("Hanging Ruins",2,new[]{EnemyKind.Totem,cs,eb},0.32f);Add("The Last Hour",7,new[]{cs,cs,hg,eb,sand},0.35f);
                break;
            case MapId.MidnightCarnival:
                const EnemyKind jst=EnemyKind.Jester,mk=EnemyKind.MarionetteKnight,bb=EnemyKind.BalloonBomber,pp=EnemyKind.Puppeteer;
                Add("Ticket Row",7,new[]{jst,bb,jst},0.28f);Add("The Puppet Stage",6,new[]{pp,mk,mk},0.3f);Add("Hall of Mirrors",6,new[]{jst,jst,bb,pp},0.3f);
                Add("Hall of Mirrors",2,new[]{EnemyKind.Totem,mk,jst},0.3f);Add("The Big Top",7,new[]{pp,mk,mk,jst,bb},0.33f);
                break;
            case MapId.ThornheartJungle:
                const EnemyKind vl=EnemyKind.VineLasher,spr=EnemyKind.SporeStrider,mr=EnemyKind.MantisReaver,bm=EnemyKind.BloomMother;
                Add("Fern Shallows",7,new[]{mr,spr,mr},0.26f);Add("The Snapping Grove",6,new[]{vl,spr,bm},0.28f);Add("Mantis Hollow",6,new[]{mr,mr,bm,spr},0.28f);
                Add("Mantis Hollow",2,new[]{EnemyKind.Totem,vl,mr},0.28f);Add("The Heartwood",7,new[]{vl,vl,bm,mr,spr},0.31f);
                break;
            case MapId.StarweaveObservatory:
                const EnemyKind sth=EnemyKind.StarHunter,ow=EnemyKind.OrreryWarden,cw=EnemyKind.CometWisp,ase=EnemyKind.AstralSeer;
                Add("Comet Terrace",7,new[]{sth,cw,sth},0.24f);Add("The Orrery",6,new[]{ow,cw,ase},0.26f);Add("Lens Gardens",6,new[]{ase,sth,cw,sth},0.26f);
                Add("Lens Gardens",2,new[]{EnemyKind.Totem,ow,sth},0.26f);Add("The Event Horizon",7,new[]{ow,ow,ase,sth,cw},0.29f);
                break;
            case MapId.TidewreckShoals:
                const EnemyKind sc=EnemyKind.ShellbackCrab,sir=EnemyKind.Siren,ss=EnemyKind.SandShark,cor=EnemyKind.Corsair;
                Add("Glass Shallows",7,new[]{ss,cor,ss},0.22f);Add("Wreck Row",6,new[]{cor,cor,sir,sc},0.24f);Add("Siren Reef",6,new[]{sir,ss,sc},0.24f);
                Add("Siren Reef",2,new[]{EnemyKind.Totem,sc,cor},0.24f);Add("Leviathan Spine",7,new[]{sc,sc,sir,ss,cor},0.27f);
                break;
            case MapId.SleepingGiants:
                const EnemyKind stg=EnemyKind.StoneGiant,sl=EnemyKind.SteppeLancer,cr=EnemyKind.CarrionRoc,rnw=EnemyKind.Runeweaver;
                Add("Ember Grass",7,new[]{sl,cr,sl},0.2f);Add("Ribcage Hollow",6,new[]{cr,cr,rnw,sl},0.22f);Add("Standing Stones",6,new[]{stg,rnw,sl},0.22f);
                Add("Standing Stones",2,new[]{EnemyKind.Totem,stg,cr},0.22f);Add("The Giant's Spine",7,new[]{stg,stg,rnw,sl,cr},0.25f);
                break;
            case MapId.HollowcrownNecropolis:
                const EnemyKind gk=EnemyKind.GraveKnight,ba=EnemyKind.Banshee,bn=EnemyKind.Soulbinder,bc=EnemyKind.BoneCrawler;
                Add("Weeping Fields",7,new[]{ba,bc,ba,bn},0.2f);Add("Ossuary Rows",6,new[]{gk,bc,bn,bc},0.22f);Add("Lantern Crypts",6,new[]{gk,ba,bn},0.22f);
                Add("Lantern Crypts",2,new[]{EnemyKind.Totem,gk,ba,bn},0.22f);Add("The King's Road",7,new[]{gk,gk,bn,ba,bc},0.25f);
                break;
            case MapId.PetalfallShrines:
                const EnemyKind on=EnemyKind.OniWarden,fx=EnemyKind.FoxSpirit,ink=EnemyKind.InkShade,mnk=EnemyKind.MirrorMonk;
                Add("Blossom Terraces",7,new[]{fx,fx,mnk,fx},0.2f);Add("Koi Gardens",6,new[]{mnk,fx,ink,fx},0.22f);Add("Thousand Gates",6,new[]{on,mnk,fx},0.22f);
                Add("Thousand Gates",2,new[]{EnemyKind.Totem,on,ink,fx},0.22f);Add("Inkwash Hollow",7,new[]{ink,ink,on,mnk,fx},0.25f);
                break;
            case MapId.AurumSanctum:
                const EnemyKind clk=EnemyKind.ClockworkSentinel,gil=EnemyKind.GildedLancer,sun=EnemyKind.SunPriest,scr=EnemyKind.GildedScarab;
                Add("Gilded Dunes",7,new[]{scr,scr,scr,gil,scr},0.2f);Add("Oasis of Mirrors",6,new[]{gil,gil,sun,scr,scr},0.22f);
                Add("Hall of Gears",6,new[]{clk,sun,scr,scr},0.22f);Add("Hall of Gears",2,new[]{EnemyKind.Totem,clk,gil,sun},0.22f);
                Add("Sunward Causeway",7,new[]{clk,gil,gil,sun,scr},0.25f);
                break;
        }
        AddDepthsPacks();
        AddVampireSlimes(map);
        // On Elysium a pack spawns only if ElyPackActive allows it, which leaves night camps
        // unspawned, and day-only camps too when it is night at their center. Every other map
        // spawns all its packs.
        foreach(var p in Packs) { if(World.Map!=MapId.Elysium || ElyPackActive(p)) p.SpawnAll(); }
        // Outside Elysium about 45 % of packs get one volatile pod on a ring 2.5 to 5 units from
        // the center. Up to six spots are tried, each clear of obstacles and the safe zone; if all
        // six fail, that pack gets none.
        if(map!=MapId.Elysium)foreach(var p in Packs)
        {
            if(UnityEngine.Random.value>0.45f)continue;
            for(int t=0;t<6;t++)
            {
                Vector2 d=UnityEngine.Random.insideUnitCircle.normalized*UnityEngine.Random.Range(2.5f,5f);
                Vector3 at=p.center+new Vector3(d.x,0,d.y);
                if(World.Blocked(at,0.7f) || World.InSafeZone(at))continue;
                VolatilePod.Spawn(at,map);break;
            }
        }
    }
    /// <summary>
    /// Rare pool per map. An id listed twice, as OldGulp is for Sunken Mire, has double weight in
    /// SpawnRare's random pick. Maps without a case, such as Lumen Vale, use the default pool.
    /// </summary>
    static RareId[] MapRares(MapId m){
        switch(m){
            case MapId.Frostfang: return new[]{RareId.Yorrik,RareId.Shardmother,RareId.Arachna,RareId.Mirrorwraith,RareId.Glacius};
            case MapId.Emberfall: return new[]{RareId.Ignis,RareId.Kragmaw,RareId.Vharzul,RareId.Mirrorwraith};
            case MapId.SunkenMire: return new[]{RareId.OldGulp,RareId.OldGulp,RareId.Mirrorwraith,RareId.Arachna};
            case MapId.StarfallWastes: return new[]{RareId.Solaris};
            case MapId.GloomrootHollow: return new[]{RareId.Mycelia};
            case MapId.StormspireHeights: return new[]{RareId.Tempestus};
            case MapId.ShatteredRift: return new[]{RareId.Nullwyrm};
            case MapId.AurumSanctum: return new[]{RareId.Ankharos};
            case MapId.PetalfallShrines: return new[]{RareId.Akane};
            case MapId.HollowcrownNecropolis: return new[]{RareId.MorVael};
            case MapId.SleepingGiants: return new[]{RareId.Gorrath};
            case MapId.TidewreckShoals: return new[]{RareId.Brinemaw};
            case MapId.StarweaveObservatory: return new[]{RareId.Astrolos};
            case MapId.ThornheartJungle: return new[]{RareId.Veridia};
            case MapId.MidnightCarnival: return new[]{RareId.Grinwick};
            case MapId.SandsOfAeon: return new[]{RareId.Aeonarch};
            case MapId.HellforgeBastion: return new[]{RareId.Vulkhar};
            case MapId.WyrmspinePeaks: return new[]{RareId.Ignaroth};
            case MapId.FallenHeaven: return new[]{RareId.Aurelion};
            case MapId.Mirrormere: return new[]{RareId.Narcissa,RareId.Vitrea};
            case MapId.Amberhold: return new[]{RareId.Regina,RareId.Ambrosius};
            case MapId.LodestarReaches: return LodeRares();
            case MapId.Elysium: return ElyRares();
            default: return new[]{RareId.Glimmerback,RareId.Greymaw,RareId.Bristleback,RareId.Mirrorwraith,RareId.Skrag};
        }
    }
    /// <summary>
    /// A 0.6 % roll outside the dungeon spawns a random rare at the pack center, one level above
    /// the pack's band.
    /// </summary>
    public static void MaybeRareAt(Pack pk) { if(UnityEngine.Random.value<RarePackChance && !WorldGen.InDungeon(pk.center))SpawnRare(RareId.None,pk.center,pk.maxL+1); }
    public static void RareGone(Enemy e) { Rares.Remove(e); }
    /// <summary>
    /// Checks the active enemies first, then the Rares list.
    /// </summary>
    static bool RareAlive(RareId id){foreach(var e in Enemy.Active)if(e && !e.dead && e.rareId==id)return true;return Rares.Exists(r=>r && !r.dead && r.rareId==id);}
    // level = nearest zone's max + 1
    public static int WildLevel(Vector3 at)
    {
        // Inside a zone, that zone is used; otherwise the zone whose edge is nearest (center
        // distance minus radius) is used. With no zones at all, the level is the local player's
        // level with a minimum of 5, or 5 when there is no player.
        Zone z=World.ZoneAt(at);
        if(z==null)
        {
            float best=float.MaxValue;
            foreach(var c in World.Zones)
            {
                float d=Mathf.Sqrt((at-c.center).sqrMagnitude)-c.radius;
                if(d<best){best=d;z=c;}
            }
        }
        if(z!=null)return z.maxLvl+1;
        return Player.I ? Mathf.Max(5,Player.I.level) : 5;
    }
    /// <summary>
    /// Spawns a rare after Elysium routing. A None id is picked at random from the map's pool minus
    /// those already alive, and the method returns null when every one is alive; an explicit id
    /// skips that filter. Every rare but the Vagrant goblin gets a banner, a log line and a sound.
    /// </summary>
    public static Enemy SpawnRare(RareId id,Vector3 near,int level)
    {
        if(ElyRareRoute(ref id,ref near,ref level))return null;// deferred or refused
        // Prune dead rares first, so Rares holds only live bodies when the new one is added.
        Rares.RemoveAll(r=>r==null||r.dead);System.Collections.Generic.List<RareId> ms=new System.Collections.Generic.List<RareId>(MapRares(World.Map));
        ms.RemoveAll(RareAlive);// already alive on the map: no twin
        if(id==RareId.None){if(ms.Count==0)return null;id=ms[UnityEngine.Random.Range(0,ms.Count)];}
        RareDef rd=Enemy.Rare(id);
        Enemy e=Enemy.Spawn(rd.kind,near,level,false,false,id);e.SetEarlyNaturalBalance(true,3);Rares.Add(e);
        if(id==RareId.Vagrant)return e;// a goblin wanders by, no fanfare
        string zone=World.ZoneName(e.Pos);
        Hud.EventBanner("n_rare","RARE MONSTER",rd.name+" stirs in "+zone+"!",Art.Hex("ffd34a"));
        Hud.Log("A rare presence: "+rd.name+" has appeared in "+zone+". Follow the golden light!",Art.Hex("ffd34a"));
        Sfx.Play("rare");
        return e;
    }
    static Vector3 RandomWildPoint()
    {   // open ground in a zone proper, never the safezone/towns/a depth
        // Zones whose min and max level differ and which lie outside the dungeon.
        var zs=World.Zones.FindAll(z=>z.minLvl!=z.maxLvl && !WorldGen.InDungeon(z.center));
        return FreePoint(zs[UnityEngine.Random.Range(0,zs.Count)]);
    }
    /// <summary>
    /// Reports whether any matching body stands within radius+6 of the center, counting only bodies
    /// that are not rare, illusion or prop. The body must belong to this pack, or, if it has no
    /// pack, call this camp home according to HomeCamp. Matching packless bodies that are not
    /// puppets are adopted into this pack's alive list, so Tick treats them as the camp's bodies
    /// from then on. Puppets count toward the result but are never adopted.
    /// </summary>
    static bool Occupied(Pack p)
    {
        if(p.kinds==null)return false;
        bool hit=false;float r2=(p.radius+6)*(p.radius+6);
        foreach(var e in Enemy.Active)
            if(e && !e.dead && !e.illusion && !e.isProp && e.rareId==RareId.None
               && (e.Pos-p.center).sqrMagnitude<=r2
               && Array.IndexOf(p.kinds,e.kind)>=0
               && (e.pack!=null ? e.pack==p : HomeCamp(e,p)))
            { hit=true; if(!e.puppet && e.pack==null){e.pack=p;p.alive.Add(e);} }
        return hit;
    }
    // Does e really call camp p home? It must home to THIS camp (within its band), not merely sit
    // near it, and no other camp's home must be nearer: otherwise one strayed overlapping two camps
    // claims both (then the empty one starves) and bounce-homes its way back and forth indefinitely.
    static bool HomeCamp(Enemy e,Pack p)
    {
        // Home is compared at the pack's height, so only horizontal distance counts; reach is
        // radius+4.
        Vector3 h=e.home;h.y=p.center.y;
        float dist=(h-p.center).sqrMagnitude, reach=p.radius+4f;
        if(dist>reach*reach)return false;
        // Any other pack that includes e's kind and whose center is strictly nearer to the home
        // takes the body; at exactly equal distance both packs accept it.
        for(int i=0;i<Packs.Count;i++)
        {
            Pack q=Packs[i];
            if(q==p || q.kinds==null)continue;
            if((h-new Vector3(q.center.x,h.y,q.center.z)).sqrMagnitude < dist &&
               Array.IndexOf(q.kinds,e.kind)>=0)return false;   // a closer pack's body — not ours
        }
        return true;
    }
    /// <summary>
    /// Per-frame driver. Respawn timers use unscaled time and do not advance when dt is zero or
    /// below, so a paused frame adds nothing; the rare timer uses dt itself. Clients keep the
    /// timers running but cancel staged spawns and never begin one.
    /// </summary>
    public static void Tick(float dt)
    {
        bool host=Net.IsHost;
        float idt=dt>0f?UnityEngine.Time.unscaledDeltaTime:0f;
        bool begun=false;
        for(int i=0;i<Packs.Count;i++){
            Pack p=Packs[i];
            // Dungeon packs are skipped entirely, with no pruning or timers, until the dungeon
            // camps are ready.
            if(p.depthsRoom25>=0&&!Net.DepthsCampReady25)continue;
            if(p.Spawning){
                // Across all packs the host advances only one staged spawn per frame, by one
                // SpawnNext step, and the others wait for later frames. Clients cancel any staged
                // spawn and then fall through to the normal bookkeeping.
                if(host){if(begun||p.AwaitingDepths25)continue;p.SpawnNext();begun=true;continue;}
                p.CancelSpawn();
            }
            p.alive.RemoveAll(e=>e==null||e.dead);
            // A live camp resets its timers, and zeroing respawnProbeT makes the first empty frame
            // probe Occupied at once.
            if(p.alive.Count>0){p.respawnT=0f;p.respawnProbeT=0f;p.respawnOccupied=true;continue;}
            // Otherwise the Occupied scan runs at most once a second per pack.
            p.respawnProbeT-=idt;if(p.respawnProbeT<=0f){p.respawnProbeT=1f;p.respawnOccupied=Occupied(p);}
            if(p.respawnOccupied){p.respawnT=0f;continue;}
            if(World.Map==MapId.Elysium && !ElyPackActive(p)){p.respawnT=0f;continue;}
            p.respawnT+=idt;if(!host)continue;
            // Example: an emptied, unoccupied camp respawns after 35 seconds, or after 20 for a
            // lodeClamp camp on Lodestar Reaches.
            float need=World.Map==MapId.LodestarReaches && p.lodeClamp ? 20f : 35f;
            if(p.respawnT<need)continue;
            // Check again right before spawning, because the cached probe can be up to a second
            // old.
            if(Occupied(p)){p.respawnT=0f;p.respawnProbeT=1f;p.respawnOccupied=true;continue;}
            p.BeginSpawn();
        }
        if(!host)return;
        if(World.Map==MapId.Elysium)ElyRareTick();
        // Once every 60 seconds of dt comes the rare roll, and only if it misses, the goblin roll.
        rareTimer-=dt;if(rareTimer>0f)return;
        rareTimer=60f;
        Rares.RemoveAll(r=>r==null||r.dead);
        if(UnityEngine.Random.value<RareRollChance){Vector3 rp=RandomWildPoint();SpawnRare(RareId.None,rp,WildLevel(rp));return;}
        Vector3 gp;
        // The goblin needs no Vagrant already alive and a point from Enemy.GoblinPoint.
        if(UnityEngine.Random.value<GoblinChance && !RareAlive(RareId.Vagrant) && Enemy.GoblinPoint(out gp))SpawnRare(RareId.Vagrant,gp,WildLevel(gp));
    }
}
}
