/*
 * Builds and runs the interactive machines of the Lodestar Reaches map, along with their decor,
 * bridge decks, sling pads, scales, plinths and collectible shards. All state is static, and each
 * machine is addressed by a fixed id from 0 to 25. Ids 0 to 25 are, in order: winch 0, anchors
 * 1-4, buoys 5-10, coils 11-14, loom 15, lifts 16-18, heart 19, wreck gate 20 and pylons 21-25.
 * Spawn must run first, because Ready needs the root object. After that, player hits (Hit),
 * monster use, and timers and proximity (Tick) all funnel into OnMachine. OnMachine sets a
 * machine's value and timers, toggles LodeGate gates, schedules telegraphed blasts and broadcasts
 * through Net, except when RestoreMachine is replaying network state. Clear destroys the root and
 * bumps a generation counter, so callbacks scheduled before it do nothing.
 */
using System;
using UnityEngine;
namespace Jalsafen{
public static class LodeWorks{
    /// <summary>
    /// Runtime state of one machine. A value of 0 means idle. until is the absolute time an active
    /// value expires, and 0 means it never expires. readyAt ends the cooldown. hold accumulates
    /// standing time. stored counts pylon motes. activator is the unit credited for damage, and
    /// relay is the machine's own LodeMachine component.
    /// </summary>
    sealed class Machine{
        public int id,value,hits,stored;
        public float until,readyAt,nextPulse,hold;
        public Vector3 at;public Transform visual;public Unit activator,relay;
    }
    /// <summary>
    /// The slot index equals the machine id. Slots stay null before Spawn and after Clear, which is
    /// why every accessor checks for null.
    /// </summary>
    static readonly Machine[] machines=new Machine[26];
    /// <summary>
    /// There are six entries per zone. Index i lines up across plinths, scales, the sling pads,
    /// caches, cacheTide and the per-zone timers below.
    /// </summary>
    static readonly Vector3[] plinths={P(-67.5f,-72.9f),P(-100.2f,4.5f),P(-60.4f,79.1f),P(22.2f,97.1f),P(89f,46),P(92.2f,-39.1f)};
    static readonly Vector3[] scales={P(-71.9f,-64.7f),P(-96.7f,13.1f),P(-51.6f,82),P(30.1f,92.2f),P(90.3f,36.8f),P(86,-46)};
    /// <summary>
    /// These are the authored sling pad spots. Spawn runs each one through PadSpot into
    /// slingA/slingB, and Tick, the models and the chests read only the adjusted copies.
    /// </summary>
    static readonly Vector3[] slingA0={P(-116.8f,-116.8f),P(-132,24),P(-76.3f,108.3f),P(30,128),P(123,62.5f),P(123,-58)};
    static readonly Vector3[] slingB0={P(-128.5f,-130.2f),P(-147.5f,37.8f),P(-88.2f,125.3f),P(31.8f,146),P(139.4f,65.3f),P(139.4f,-65.3f)};
    static readonly Vector3[] slingA=new Vector3[6],slingB=new Vector3[6];
    static readonly Vector3[] anvils={P(90,40),P(105,49),P(112,65)};
    /// <summary>
    /// Four boss clamp points. Tick passes each one's index i to Boss.LodeClampFeed.
    /// </summary>
    static readonly Vector3[] clamp={P(19.1f,19.1f),P(-19.1f,19.1f),P(-19.1f,-19.1f),P(19.1f,-19.1f)};
    /// <summary>
    /// Shard i*4+k belongs to zone i and is owned when bit i*4+k of the player's lodeShards is set.
    /// Bits 24 to 29 mark plinth attunement instead.
    /// </summary>
    static readonly Vector3[] shardPositions=new Vector3[24];
    static readonly Transform[] shards=new Transform[24];
    /// <summary>
    /// scaleUntil holds the absolute time until which a scale stays tipped. scaleHold is the
    /// seconds stood on it. slingReady is the time its pad pair works again.
    /// </summary>
    static readonly float[] scaleUntil=new float[6],scaleHold=new float[6],slingReady=new float[6];
    /// <summary>
    /// Holds the LodeWorld.TideIndex at which plinth i last spawned its cache. The starting -1 lets
    /// the first visit spawn one, and after that at most one spawns per tide.
    /// </summary>
    static readonly int[] cacheTide={-1,-1,-1,-1,-1,-1};
    static readonly DepthsChest[] caches=new DepthsChest[6];
    static readonly float[] clampHold=new float[4],clampReady=new float[4];
    /// <summary>
    /// A fixed set of enemies currently inside the loom curtain. An enemy is damaged only when it
    /// first gets a slot. If all 128 slots are taken, it is still slowed but not damaged.
    /// </summary>
    static readonly Enemy[] loomInside=new Enemy[128];
    static readonly Transform[] decks=new Transform[9];
    static readonly int[] deckGate=new int[9];
    /// <summary>
    /// Starting at -99 lets the first player crossing pass the 3-second spacing check.
    /// </summary>
    static float loomHeroAt=-99f;
    static readonly Vector3 isleRest=P(-49f,-25),isleDock=P(-29.1f,-46.6f);
    /// <summary>
    /// Set only inside RestoreMachine. It suppresses the Net echo and world stamps, makes lifts
    /// open at once without a blast, and stops the heart from blasting.
    /// </summary>
    static bool restoringNetwork;
    static Transform root,needle,isle,loom,loomCurtain,trophy;
    static float monsterUseAt;
    /// <summary>
    /// Spawn and Clear both increment this. Telegraph callbacks capture it and return early if it
    /// has changed since they were scheduled.
    /// </summary>
    static int generation;
    static bool loomHeroInside;
    static Mesh curtainMesh;
    static Material curtainMat;
    /// <summary>
    /// Turns map coordinates (x,z) into a ground-plane point with y=0.
    /// </summary>
    static Vector3 P(float x,float z){return new Vector3(x,0,z);}
    /// <summary>
    /// A pad fits when its center and eight points on a 1.25-radius ring, 45 degrees apart, are all
    /// walkable.
    /// </summary>
    static bool PadFits(Vector3 c){
        if(!World.Walkable(c)) return false;
        for(int i=0;i<8;i++){float a=i*Mathf.PI*.25f;if(!World.Walkable(c+P(Mathf.Cos(a)*1.25f,Mathf.Sin(a)*1.25f))) return false;}
        return true;
    }
    /// <summary>
    /// Searches rings from radius 0.5 to 5 in steps of 0.5, with 16 angles each (22.5 degrees
    /// apart), and returns the first fitting point in that order. The final fallback checks only
    /// the single nearest walkable point within 60, not the whole ring.
    /// </summary>
    static Vector3 PadSpot(Vector3 authored){
        if(PadFits(authored)) return authored;
        for(float r=.5f;r<=5;r+=.5f) for(int i=0;i<16;i++){
            float a=i*Mathf.PI/8;Vector3 c=authored+P(Mathf.Cos(a)*r,Mathf.Sin(a)*r);if(PadFits(c)) return c;
        }
        return World.NearestWalkable(authored,60);
    }
    /// <summary>
    /// Clear nulls root, so this turns false immediately after Clear.
    /// </summary>
    public static bool Ready=>root && World.Map==MapId.LodestarReaches;
    public static Transform Needle=>needle;
    /// <summary>
    /// Returns 0 when not ready, when the index is out of range or when the machine is idle. An
    /// active buoy (5-10) weighs 8 and an active pylon (21-25) weighs 20. For example, index 7 with
    /// value 1 gives 8, while index 3 with value 1 gives 0.
    /// </summary>
    public static int Weight(int index){
        if(!Ready || index<0 || index>=26 || machines[index]==null || machines[index].value==0)return 0;
        if(index<21){return index<5||index>10?0:8;}
        return 20;
    }
    /// <summary>
    /// Does nothing off this map or when already spawned. LodeGate.Plan runs before the decks read
    /// gate state, and ApplyPlan runs only after all nine decks are registered.
    /// </summary>
    public static void Spawn(){
        if(World.Map!=MapId.LodestarReaches || root)return;
        var node=new GameObject("Lodestar machines");root=node.transform;root.SetParent(WorldGen.DynRoot,false);generation++;
        LodeGate.Plan();
        // The pads are resolved before the pad models, the chest near pad B and the k=3 shard use
        // them.
        for(int i=0;i<6;i++){slingA[i]=PadSpot(slingA0[i]);slingB[i]=PadSpot(slingB0[i]);}
        Add(0,"Great Winch","capstan",P(-68,-40));
        var chants=new[]{P(-110,-76),P(-100.05f,-100.05f),P(-76,-110),P(-117.8f,-93.3f)};
        for(int i=0;i<4;i++) Add(1+i,"Chain Anchor","chain_anchor",chants[i]);
        var buoy=new[]{P(-90.7f,19),P(-108,29),P(-125.3f,19),P(-125.3f,-1),P(-108,-11),P(-90.7f,-1)};
        for(int i=0;i<6;i++) Add(5+i,"Lode Buoy","buoy",buoy[i]);
        var coil=new[]{P(-45,88),P(-62,105),P(-79,88),P(-62,71)};
        for(int i=0;i<4;i++) Add(11+i,"Great Coil","great_coil",coil[i]);
        // The loom pylon model is kept separately from the machine visual, so OnMachine can rotate
        // it along with the curtain.
        Add(15,"Aurora Loom","prism_crank",P(26,100));loom=Model("loom_pylon",P(26,100));
        // The curtain mesh and material are static and built only once. Clear does not reset them,
        // so later spawns reuse them.
        if(!curtainMesh){
            var mesh=new Mesh{name="LodeLoomCurtain"};curtainMesh=mesh;
            // The quad is 26 wide along local z and 5 tall. Yaw by value*22.5 degrees maps local z
            // onto the (sin, cos) axis that LoomCrossings tests with a half-length of 13.
            curtainMesh.vertices=new[]{new Vector3(0,0,-13),new Vector3(0,0,13),new Vector3(0,5,13),new Vector3(0,5,-13)};
            curtainMesh.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)};
            curtainMesh.triangles=new[]{0,1,2,0,2,3};curtainMesh.RecalculateBounds();curtainMesh.RecalculateNormals();
        }
        // Setting _Cull to 0 (CullMode.Off) lets the single-sided quad render from both sides.
        if(!curtainMat){curtainMat=FxArt.Mat(FxArt.Wind,false,4,.7f,.8f,.5f,.45f);curtainMat.SetColor("_BaseColor",new Color(.7f,.51f,.95f,.4f));curtainMat.SetFloat("_Cull",0);}
        loomCurtain=Art.MeshObject("Aurora Loom curtain",curtainMesh,curtainMat,root,P(26,100),false).transform;
        var lifts=new[]{P(106,31),P(106,63),P(112,50)};
        // Each counterweight sits 5 units east of its lever. OnMachine centers the lift blast at
        // the same m.at+P(5,0).
        for(int i=0;i<3;i++){Add(16+i,"Counterweight Lift","lift_lever",lifts[i]);Model("counterweight",lifts[i]+P(5,0)+Vector3.up*10f);}
        Add(19,"Leviathan Heart","heart",P(92,-38));
        Add(20,"Wreck Gate","wreck_gate",P(74.2f,-65.9f));
        var pylons=new[]{P(-90,-62),P(-66,-94),P(-74,98),P(31,0),P(-31,0)};
        for(int i=0;i<5;i++) Add(21+i,"Lodestone Pylon","pylon",pylons[i]);
        for(int i=0;i<6;i++){
            Model("compass_plinth",plinths[i]);Model("scale_a"+(i+1),scales[i]);Model("sling_pad",slingA[i]);Model("sling_pad",slingB[i],180);
            DepthsChest.Spawn(World.NearestWalkable(slingB[i]+P(1,1),60),0,Art.Hex("b26eff"),210+i*2,root,false,false,false);
            // Shards k=0..2 sit at 30, 130 and 230 degrees around the zone center, at radii 13, 17
            // and 21. For example, k=1 lands at offset (-10.9, 13.0) before snapping to walkable
            // ground. Shard k=3 sits beside sling pad B.
            for(int k=0;k<4;k++){
                var o=k==3?slingB[i]+P(-1.5f,1.5f):MapLayout.LodeZones[i]+P(
                    Mathf.Cos((k*100+30)*Mathf.Deg2Rad)*(13+k*4),Mathf.Sin((k*100+30)*Mathf.Deg2Rad)*(13+k*4));
                o=World.NearestWalkable(o,60);shardPositions[i*4+k]=o;
                var shardMesh=new MeshBuilder();shardMesh.Prism(Vector3.zero,.13f,.19f,.5f,4,0,true);
                var go=Art.MeshObject("Compass Shard",shardMesh.Build("lodeShard"),LodeKit.Glow(Art.Hex("c4b5ff")),root,o+Vector3.up*.6f,false);
                shards[i*4+k]=go.transform;
            }
        }
        for(int i=0;i<anvils.Length;i++) Model("anvil",anvils[i]);
        var horse=LodestarArt.Cached("cartographer_horseshoe",new LodestarArt.Builder(LodestarArt.Horseshoe));
        // Starts hidden. Tick shows it once the player owns all 24 shard bits.
        trophy=Art.MeshObject("Cartographer horseshoe trophy",horse.mesh,horse.mats,root,P(5,-128),false).transform;trophy.gameObject.SetActive(false);
        // Model returns null when the authored asset is absent. The isle then falls back to a
        // runtime-built mesh, while the needle stays null.
        isle=Model("tow_isle",isleRest);needle=Model("tide_needle",Vector3.zero);
        if(!isle){var p=LodestarArt.Cached("tow_isle_runtime",new LodestarArt.Builder(LodestarArt.TowIsle));isle=Art.MeshObject("Tow Isle",p.mesh,p.mats,root,isleRest,false).transform;}
        // For example, slot 0 runs from (-15.9,-25.4) to (-42.4,-67.8). That is exactly 50 units,
        // so Deck builds 42 planks.
        Deck(0,LodeGate.Tow,P(-15.9f,-25.4f),P(-42.4f,-67.8f),8f);
        Deck(1,LodeGate.Chains[0],P(-102,-76),P(-118,-76),4.8f);
        Deck(2,LodeGate.Chains[1],P(-95.1f,-95.1f),P(-105,-105),4.8f);
        Deck(3,LodeGate.Chains[2],P(-76,-102),P(-76,-118),4.8f);
        Deck(4,LodeGate.Chains[3],P(-121.5f,-84.3f),P(-114.1f,-102.3f),4.8f);
        Deck(5,LodeGate.Lifts[0],P(111,31),P(111,43),7);
        Deck(6,LodeGate.Lifts[1],P(111,52),P(111,63),7);
        Deck(7,LodeGate.Lifts[2],P(115,48),P(126,48),7);
        Deck(8,LodeGate.Wreck,P(68,-71),P(81,-60),13);
        LodeGate.ApplyPlan();
    }
    /// <summary>
    /// Clears isStatic on every child, so these objects can be moved or rotated at runtime.
    /// </summary>
    static Transform Model(string key,Vector3 p,float yaw=0){
        var m=LodestarArt.Authored(key,root,p,yaw);if(!m)return null;
        foreach(var t in m.GetComponentsInChildren<Transform>(true))t.gameObject.isStatic=false;
        return m.transform;
    }
    /// <summary>
    /// Builds seg = ceil(d/1.2) planks along local z, each d/seg long minus a 0.06 gap, with side
    /// rails and a post every third plank. At d=50 this gives 42 planks about 1.13 long. The deck
    /// sits at the midpoint facing from a to b, and starts active only if its gate is open.
    /// </summary>
    static void Deck(int slot,int gate,Vector3 a,Vector3 b,float width){
        var m=new MeshBuilder().Tex(32);float d=(b-a).magnitude;int seg=Mathf.CeilToInt(d/1.2f);
        m.Sub(0);for(int i=0;i<seg;i++)m.Box(new Vector3(0,-.15f,(i+.5f)*d/seg-d*.5f),new Vector3(width,.3f,d/seg-.06f));
        m.Sub(1);for(int side=-1;side<=1;side+=2){m.Box(new Vector3(side*(width*.5f-.18f),.3f,0),new Vector3(.18f,.25f,d));for(int i=0;i<=seg;i+=3)m.Box(new Vector3(side*(width*.5f-.18f),.3f,i*d/seg-d*.5f),new Vector3(.3f,.7f,.3f));}
        var go=Art.MeshObject("Lode bridge deck",m.Build("lodeBridgeDeck"),new[]{LodestarArt.Get(LodestarArt.Mt.Rust),LodestarArt.Get(LodestarArt.Mt.Iron)},root,(a+b)*.5f,false);
        go.transform.rotation=Quaternion.LookRotation(b-a);decks[slot]=go.transform;deckGate[slot]=gate;go.SetActive(LodeGate.IsOpen(gate));
    }
    /// <summary>
    /// The relay is an enemy-team prop with a huge hp pool. Its radius is 2 for the heart and 0.8
    /// otherwise. A hexagonal prism stands in when the authored model is missing.
    /// </summary>
    static void Add(int id,string name,string model,Vector3 at){
        var m=new Machine{id=id,at=at};machines[id]=m;
        var go=new GameObject(name);go.transform.SetParent(root,false);go.transform.position=at;
        var r=go.AddComponent<LodeMachine>();m.relay=r;r.index=id;r.displayName=name;r.team=Team.Enemy;r.isProp=true;r.radius=id==19?2:.8f;r.height=2;r.maxHp=r.hp=1e9f;
        var m2=LodestarArt.Authored(model,go.transform,at);if(!m2){var p=new MeshBuilder().Tex(32);p.Prism(Vector3.up*.6f,.8f,.6f,1.2f,6,0,true);m2=Art.MeshObject("machine fallback",p.Build("lodeMachine"),LodestarArt.Get(LodestarArt.Mt.Iron),go.transform,Vector3.zero,false);}m.visual=m2.transform;r.visual=m.visual;r.CacheRenderers();foreach(var t in m2.GetComponentsInChildren<Transform>(true))t.gameObject.isStatic=false;
    }
    /// <summary>
    /// Only direct, non-DoT hits from the living, non-ghost local player count. A charged pylon
    /// discharges on any hit regardless of cooldown. A dropped anchor (value&gt;0) ignores hits.
    /// </summary>
    public static void Hit(int id,Hit h){
        if(!Ready||id<0||id>=26||h.isDot||h.source!=Player.I||!Player.I||Player.I.ghost||Player.I.dead)return;
        var m=machines[id];if(m==null)return;
        if(id>=21&&m.value>0){Discharge(m);return;}
        if(Time.time<m.readyAt||(id<=4&&m.value>0))return;
        if(id>=21){OnMachine(id,1,10);return;}
        if(id==15){OnMachine(id,(m.value+1)%8,0);return;}
        // The wreck gate opens only when the player stands on the side of it that faces the point
        // (98,-46), meaning the dot product is positive.
        if(id==20){if(Vector3.Dot(Player.I.Pos-m.at,P(98,-46)-m.at)>0)OnMachine(id,1,0);return;}
        // Hits needed: winch 12, anchors 3, buoys 1 for a Lodestar player and 3 otherwise, coils
        // 6, lifts 1, heart 30. Anchors also need knock of at least 4, and an Arcane hit counts 3
        // on a coil, so two Arcane hits fire a coil.
        int need=id==0?12:id<=4?3:id<=10?(Player.I.Lodestar?1:3):id<=14?6:id<=18?1:30;
        if(id>=1&&id<=4&&h.knock<4f)return;
        m.hits+=id>=11&&id<=14&&h.element==Element.Arcane?3:1;
        // Below the target, it floats a progress text such as "2/3". On reaching it, hits reset
        // and the machine activates for winch 10, anchors 20, buoys 12, coils 10, lifts 60 or
        // heart 3 seconds.
        if(m.hits<need)Hud.Float(m.at+Vector3.up*2f,Progress(m.hits,need),Art.Hex("e8b840"),.75f);
        else{m.hits=0;OnMachine(id,id==0?1:1,id==0?10:id<=4?20:id<=10?12:id<=14?10:id<=18?60:3);}
    }
    static string Progress(int hits,int need){return hits+"/"+need;}
    /// <summary>
    /// Halves a cooldown when the machine lies in the zone that Area numbers as
    /// LodeWorld.TrueNorth.
    /// </summary>
    static float Cooldown(Machine m,float seconds){return Area(m.at)==LodeWorld.TrueNorth?seconds*.5f:seconds;}
    /// <summary>
    /// The central setter for all machines. The value is clamped to 0..255, and d&gt;0 sets an
    /// expiry of at most 120 seconds, while d&lt;=0 means no expiry. Remote replays credit the
    /// relay instead of the player. Non-negative cooldown or pulse arguments override the timers
    /// set per type. The network message carries the remaining cooldown and pulse times, not
    /// absolute ones.
    /// </summary>
    public static void OnMachine(int i,int v,float d,float cooldown=-1,float pulse=-1){
        if(!Ready||i<0||i>=26||machines[i]==null)return;
        var m=machines[i];m.value=Mathf.Clamp(v,0,255);m.hold=0;m.until=d>0?Time.time+Mathf.Clamp(d,0,120):0;
        m.activator=Net.ReplayingLode&&Net.LodeSenderId!=Net.MyId&&!Net.WasMine(Net.LodeSenderId)?m.relay:Player.I;
        // Winch: a value of 2 locks it docked and opens the tow gate. A value of 1 winds for at
        // most 10 seconds, after which Tick promotes it to 2. A value of 0 closes the gate.
        if(i==0)
        {
            if(v>=2){m.value=2;LodeGate.Set(LodeGate.Tow,true);}
            else if(v>0)m.until=Time.time+Mathf.Clamp(d,0,10);
            else LodeGate.Set(LodeGate.Tow,false);
        }
        else if(i<=4){LodeGate.Set(LodeGate.Chains[i-1],v==0,v>0,m.activator);}
        else if(i<=10){if(v>0)m.readyAt=Time.time+Cooldown(m,20);}
        else if(i<=14){
            // Setting nextPulse to now makes Tick pulse the coil on its next pass.
            m.nextPulse=Time.time;if(v>0){m.readyAt=Time.time+Cooldown(m,30);}
        }
        else if(i==15){m.value=v%8;if(loom)loom.localRotation=Quaternion.Euler(0,m.value*22.5f,0);if(loomCurtain)loomCurtain.rotation=Quaternion.Euler(0,m.value*22.5f,0);}
        else if(i<=18){
            if(v>0){m.readyAt=Time.time+Cooldown(m,45);}
            if(v>0){
                if(restoringNetwork)LodeGate.Set(LodeGate.Lifts[i-16],true);
                else{
                var p=m.at+P(5,0);var g=generation;
                Telegraph.Circle(p,5f,2.2f,Telegraph.EnemyColor,()=>{
                    if(!Ready||generation!=g)return;
                    Blast(p,5,.3f,.12f,2,true,1014f,m.activator);LodeGate.Set(LodeGate.Lifts[i-16],true);
                },null).cancelOnStun=false;
                }
            }
            else LodeGate.Set(LodeGate.Lifts[i-16],false);
        }
        else if(i==19){if(v>0)m.readyAt=Time.time+Cooldown(m,90);
            // The heart's blast has radius 18 after a 3-second telegraph. Network restores skip
            // it.
            if(v>0&&!restoringNetwork){var g=generation;var c=m.at;Telegraph.Circle(c,18,3,Telegraph.EnemyColor,()=>{if(Ready&&generation==g)Blast(c,18,.25f,.1f,1.5f,true,507f,m.activator);}).cancelOnStun=false;}}
        else if(i==20)LodeGate.Set(LodeGate.Wreck,v>0);
        else{m.stored=Mathf.Clamp(v-1,0,6);m.readyAt=Time.time+Cooldown(m,25);}
        if(cooldown>=0)m.readyAt=Time.time+Mathf.Clamp(cooldown,0,120);
        if(pulse>=0)m.nextPulse=Time.time+Mathf.Clamp(pulse,0,1.5f);
        // The world stamp lasts at least 5 seconds. It is type 1 for coils and type 0 for every
        // other machine.
        if(v>0&&!restoringNetwork)LodeWorldState.Stamp(m.at,5,(LodeStamp)(i>=11&&i<=14?1:0),Mathf.Max(5,d));
        if(!restoringNetwork)Net.LodeMachine(i,m.value,d,Mathf.Max(0,m.readyAt-Time.time),Mathf.Max(0,m.nextPulse-Time.time));
    }
    /// <summary>
    /// Restores the previous flag in finally, so a nested call or an exception cannot leave
    /// network-restore mode stuck on.
    /// </summary>
    public static void RestoreMachine(int i,int v,float remaining,float cooldown=0,float pulse=0){bool old=restoringNetwork;restoringNetwork=true;try{OnMachine(i,v,remaining,cooldown,pulse);}finally{restoringNetwork=old;}}
    public static void NetworkTiming(int index,float cooldown,float pulse){
        if(!Ready||index<0||index>=machines.Length||machines[index]==null)return;
        machines[index].readyAt=Time.time+Mathf.Clamp(cooldown,0,120);
        machines[index].nextPulse=Time.time+Mathf.Clamp(pulse,0,1.5f);
    }
    /// <summary>
    /// Resets every machine to idle with no cooldowns through the restore path, so none of the
    /// resets are sent back out. This also closes the tow gate and reopens the chain gates.
    /// </summary>
    public static void NetworkWelcome(){if(!Ready)return;for(int i=0;i<machines.Length;i++)RestoreMachine(i,0,0,0,0);}
    /// <summary>
    /// Walks the enemy list from the end, which tolerates the current entry leaving it. Credit
    /// applies to any known enemy hit by the local player, but only owned enemies take damage,
    /// equal to maxHp*fraction*(1+armor/120). For example, with fraction 0.3, maxHp 1000 and armor
    /// 60, the damage is 450.
    /// </summary>
    static void Blast(Vector3 center,float radius,float normal,float elite,float stun,bool hero,float hazard,Unit source){
        var hero2=Player.I;
        for(int i=Enemy.Active.Count-1;i>=0;i--){
            var e=Enemy.Active[i];if(!LodeRule.Known(e))continue;var offset=e.Pos-center;if(offset.sqrMagnitude>radius*radius)continue;
            if(source==hero2)LodeRule.MachineCredit(e);
            if(!LodeRule.Owned(e))continue;
            float p=e.rare||e.elite?elite:normal;
            e.Damage(new Hit{source=source,amount=e.maxHp*p*(1+e.armor/120f),unblockable=true,stun=stun,element=Element.Arcane,sfx=""});
        }
        // The hero takes flat hazard damage only when hero is true and they stand strictly inside
        // the radius.
        if(hero&&hero2&&!hero2.ghost&&!hero2.dead){var off=hero2.Pos-center;if(off.sqrMagnitude<radius*radius)hero2.Damage(new Hit{amount=hazard,unblockable=true,element=Element.Physical,sfx=""});}
        Fx.Ring(center,Art.Hex("b26eff"),.5f,16,radius,false);Sfx.PlayAt("boom",center,.6f,.08f);
    }
    /// <summary>
    /// Chains up to three links. Each link searches within 12 of the current center, starting at
    /// the coil and then moving to the last target. bestD never shrinks, so it acts only as the
    /// range limit. The highest LodeRule.Weight wins, and the nearer enemy breaks a tie. Excluding
    /// the first and the previous target means no enemy is hit twice in one pulse.
    /// </summary>
    static void Coil(Machine m){
        const int maxCount=3;Unit previous=null,first=null;var center=m.at;
        for(int link=0;link<maxCount;link++){
            Enemy best=null;int priority=-1;float bestD=12*12;
            for(int i=0;i<Enemy.Active.Count;i++){
                var e=Enemy.Active[i];if(!LodeRule.Known(e)||e==previous||e==first)continue;
                float d=(e.Pos-center).sqrMagnitude;int p=LodeRule.Weight(e);
                if(d<bestD&&(p>priority||(p==priority&&best&&(e.Pos-center).sqrMagnitude<(best.Pos-center).sqrMagnitude))){best=e;priority=p;}
            }
            if(!best)break;
            // Damage is 6% of max hp for normal enemies, 2.5% for elites and 1% for rares, scaled
            // by armor.
            float share=best.rare?.01f:best.elite?.025f:.06f;
            if(m.activator==Player.I)LodeRule.MachineCredit(best);
            if(LodeRule.Owned(best))best.Damage(new Hit{amount=best.maxHp*share*(1+best.armor/120f),source=m.activator,element=Element.Arcane,unblockable=true,sfx=""});
            Fx.Spray(center+Vector3.up,best.Pos-center,Art.Hex("b8a8ff"),5,12,.06f,.06f,.2f);
            if(link==0)first=best;
            previous=best;center=best.Pos;
        }
    }
    /// <summary>
    /// In a shared session it only requests the discharge and pushes until 1 second ahead. If the
    /// pylon is still charged then, Tick calls Discharge again, so the request repeats each second.
    /// </summary>
    static void Discharge(Machine m){
        if(Net.LodeShared){Net.LodePylon(m.id,0);m.until=Time.time+1;}
        else ApplyPylon(m.id,m.stored,0,Mathf.Max(0,m.readyAt-Time.time),true,Net.MyId);
    }
    /// <summary>
    /// A discharge zeroes stored and value. Otherwise value becomes stored+1 and expires after at
    /// most 10 seconds. The blast deals 6% per mote, so 4 motes give 24%, and it never harms the
    /// hero. Motes return only to the local hero.
    /// </summary>
    public static void ApplyPylon(int index,int stored,float remaining,float cooldown,bool discharge,string sender){
        if(!Ready||index<21||index>=26||machines[index]==null)return;
        var m=machines[index];stored=Mathf.Clamp(stored,0,6);
        m.activator=Net.LodeShared&&sender!=Net.MyId&&!Net.WasMine(sender)?m.relay:Player.I;
        m.readyAt=Time.time+Mathf.Clamp(cooldown,0,120);
        m.stored=discharge?0:stored;m.value=discharge?0:stored+1;m.until=discharge?0:Time.time+Mathf.Clamp(remaining,0,10);
        if(!discharge||stored<=0)return;
        Blast(m.at,5f,.06f*stored,.06f*stored,1.5f,false,0,m.activator);
        if(!Net.LodeShared||Net.LodePylonHero==Net.MyId||Net.WasMine(Net.LodePylonHero))LodeMotes.ReleaseToHero(m.at+Vector3.up,stored);
    }
    /// <summary>
    /// Releases up to six motes at the pylon.
    /// </summary>
    public static void PylonOverflow(int index,int count){
        if(!Ready||index<21||index>=26||machines[index]==null)return;
        LodeMotes.Release(machines[index].at+Vector3.up,Mathf.Clamp(count,0,6),null,.35f);
    }
    /// <summary>
    /// Pylons are checked in id order, and the first active one within 10 takes the motes. A shared
    /// session requests at most six and releases the rest. A local pylon takes up to 6-stored. For
    /// example, with 4 stored and 5 arriving, it takes 2, fills to 6, discharges at once and
    /// releases 3. Returns false when no active pylon is in range.
    /// </summary>
    public static bool StoreMotes(Vector3 at,int count){
        if(!Ready||count<=0)return false;
        for(int i=21;i<26;i++){
            var m=machines[i];if(m==null||m.value==0||(m.at-at).sqrMagnitude>10*10)continue;
            if(Net.LodeShared){
                int take=Mathf.Min(count,6);Net.LodePylon(i,take);
                if(count>take)LodeMotes.Release(at,count-take,null,.35f);
                return true;
            }
            int stored=Mathf.Min(count,6-m.stored);m.stored+=stored;m.value=m.stored+1;
            if(m.stored>=6)Discharge(m);
            if(count>stored)LodeMotes.Release(at,count-stored,null,.35f);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Pull sources are active buoys (range 14), the heart (range 18) and pylons (range 10), each
    /// needing an open line. The nearest wins and yields a flat pull of 0.8, 2.5 or 0.9.
    /// </summary>
    public static Vector3 Attraction(Vector3 at,float radius){
        if(!Ready)return Vector3.zero;
        Machine best=null;float bestD=float.MaxValue;
        for(int i=5;i<26;i++){
            var m=machines[i];if(m==null||m.value==0||(i>10&&i<19)||i==20)continue;
            float r=i==19?18:i>=21?10:14;var d=(m.at-at).sqrMagnitude;
            if(d<r*r&&d<bestD&&Nav.LineOpen(at,m.at,Nav.SizeOf(radius)))
                {best=m;bestD=d;}
        }
        if(best==null)return Vector3.zero;
        var v=best.at-at;v.y=0;return v.normalized*(best.id==19?2.5f:best.id>=21?.9f:.8f);
    }
    /// <summary>
    /// True if any active buoy lies strictly within r of p.
    /// </summary>
    public static bool BuoyFlippedNear(Vector3 p,float r){
        if(!Ready)return false;
        for(int i=5;i<=10;i++)if(machines[i]!=null&&machines[i].value>0&&(machines[i].at-p).sqrMagnitude<r*r)return true;
        return false;
    }
    /// <summary>
    /// bestD starts at 100, so only active buoys within 10 count. Returns a horizontal unit vector
    /// toward the nearest one, flipped when Enemy.LodeBuoysReversed is set.
    /// </summary>
    public static Vector3 BuoyFlow(Vector3 p){
        if(!Ready||!LodeRule.On)return Vector3.zero;
        Machine best=null;float bestD=100;
        for(int i=5;i<=10;i++){
            var m=machines[i];if(m==null||m.value==0)continue;float d=(m.at-p).sqrMagnitude;
            if(d<bestD){best=m;bestD=d;}
        }
        if(best==null)return Vector3.zero;
        var v=best.at-p;v.y=0;return v.normalized*(Enemy.LodeBuoysReversed?-1:1);
    }
    /// <summary>
    /// Affects only the local non-ghost player and owned enemies. Moving with the buoy flow
    /// multiplies speed by 1.3 (1.6 for a FathomRay), moving against it by 0.8, and perpendicular
    /// motion or no buoy leaves it unchanged.
    /// </summary>
    public static Vector3 CurrentVelocity(Unit u,Vector3 velocity){
        if(!u||u.dead||velocity.sqrMagnitude<.0001f)return velocity;
        var hero=u as Player;var e=u as Enemy;
        if(hero?hero!=Player.I||hero.ghost:!LodeRule.Owned(e))return velocity;
        var current=BuoyFlow(u.Pos);var along=Vector3.Dot(velocity,current);
        if(along>.0001f)return velocity*(e&&e.kind==EnemyKind.FathomRay?1.6f:1.3f);
        return along<-.0001f?velocity*.8f:velocity;
    }
    /// <summary>
    /// On equal distance, the earlier anvil is kept.
    /// </summary>
    public static Vector3 NearestAnvil(Vector3 p){var r=anvils[0];for(int i=1;i<anvils.Length;i++)if((anvils[i]-p).sqrMagnitude<(r-p).sqrMagnitude)r=anvils[i];return r;}
    /// <summary>
    /// The 4-second cooldown is shared by every monster and both kinds. Kind 0 cuts 4 seconds from
    /// the first active coil within 6, but not below now. Kind 1 turns the loom toward the player.
    /// </summary>
    public static bool TryMonsterUse(Enemy e,int kind){
        if(!Ready||!LodeRule.Owned(e)||Time.time<monsterUseAt)return false;
        if(kind==0){
            for(int i=11;i<=14;i++){var m=machines[i];if(m!=null&&m.value>0&&(m.at-e.Pos).sqrMagnitude<=36){m.until=Mathf.Max(Time.time,m.until-4);monsterUseAt=Time.time+4;return true;}}
        }else if(kind==1&&machines[15]!=null&&Player.I&&(e.Pos-machines[15].at).sqrMagnitude<144){
            // The bearing is folded into 0..180 degrees and rounded to a step. For example, a
            // player due east (90 degrees) gives step 4, while 179 degrees rounds to 8 and wraps
            // to 0.
            var d=Player.I.Pos-machines[15].at;int step=Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(d.x,d.z)*Mathf.Rad2Deg,180)/22.5f)%8;
            // The activator is set after OnMachine, which would otherwise credit the player or
            // relay, so later loom damage is credited to this enemy.
            OnMachine(15,step,0,-1,-1);machines[15].activator=e;monsterUseAt=Time.time+4;return true;
        }
        return false;
    }
    /// <summary>
    /// Projects each raised anchor (value 0) onto the move segment, with t clamped to 0..1 and
    /// denom guarding zero-length moves. Coming within radius+1 drops that anchor for 20 seconds
    /// and reports a collision.
    /// </summary>
    public static bool TryAnchorCollision(Enemy e,Vector3 from,Vector3 wanted){
        if(!Ready||!LodeRule.Owned(e))return false;
        var travel=wanted-from;float denom=Mathf.Max(.0001f,travel.sqrMagnitude);
        for(int i=1;i<=4;i++){
            var m=machines[i];if(m==null||m.value>0)continue;
            var t=Mathf.Clamp01(Vector3.Dot(m.at-from,travel)/denom);
            if((from+travel*t-m.at).sqrMagnitude<=(e.radius+1)*(e.radius+1)){OnMachine(i,1,20,-1,-1);return true;}
        }
        return false;
    }
    /// <summary>
    /// Returns 1 near (within 14) any scale that is not currently tipped. ScaleDamage turns that
    /// into 0.15.
    /// </summary>
    public static int ScaleWeight(Vector3 p){
        if(!Ready)return 0;
        for(int i=0;i<6;i++)if(Time.time>=scaleUntil[i]&&(scales[i]-p).sqrMagnitude<14*14)return 1;
        return 0;
    }
    public static float ScaleDamage(Vector3 p){return ScaleWeight(p)>0?.15f:0;}
    /// <summary>
    /// Returns 1..6 for the nearest zone center, with ties keeping the lower zone.
    /// </summary>
    public static int Area(Vector3 p){
        int area=1;float best=float.MaxValue;
        for(int i=0;i<6;i++){float d=(p-MapLayout.LodeZones[i]).sqrMagnitude;if(d<best){best=d;area=i+1;}}
        return area;
    }
    /// <summary>
    /// Per frame, this syncs the trophy and decks, expires and animates machines, handles standing
    /// activation, then runs the player-only checks.
    /// </summary>
    public static void Tick(float dt){
        if(!Ready)return;var p=Player.I;
        if(trophy&&p)trophy.gameObject.SetActive(ShardCount(p.lodeShards)>=24);
        for(int i=0;i<decks.Length;i++)if(decks[i]){bool open=LodeGate.IsOpen(deckGate[i]);if(decks[i].gameObject.activeSelf!=open)decks[i].gameObject.SetActive(open);}
        for(int i=0;i<26;i++){
            var m=machines[i];if(m==null)continue;
            // On expiry the winch docks, a pylon discharges, and any other machine resets through
            // OnMachine, which also broadcasts the reset.
            if(m.value>0&&m.until>0&&Time.time>=m.until){
                if(i==0){m.value=2;m.until=0;LodeGate.Set(LodeGate.Tow,true);}
                else if(i>=21){Discharge(m);}
                else{OnMachine(i,0,0);m.until=0;}
            }
            // f = 1-(until-now)/10 over the wind. For example, with 4 seconds left, f=0.6 and
            // SmoothStep gives 0.648 of the way to the dock. At value 2 the isle stays docked.
            if(i==0&&isle&&m.value>0){float f=m.value==2?1:1-(m.until-Time.time)/10f;isle.position=Vector3.Lerp(isleRest,isleDock,Mathf.SmoothStep(0,1,f));}
            if(i>=11&&i<=14&&m.value>0&&Time.time>=m.nextPulse){m.nextPulse=Time.time+1.5f;Coil(m);}
            // A Lodestar player standing within 4 of an idle, ready winch or heart for 3 seconds
            // activates it. The continue skips the hold reset below while they stay there.
            if(p&&!p.dead&&!p.ghost&&p.Lodestar&&(i==0||i==19)){
                if(m.value==0&&Time.time>=m.readyAt&&(p.Pos-m.at).sqrMagnitude<16){m.hold+=dt;if(m.hold>=3){OnMachine(i,1,i==0?10:3);}continue;}
            }
            if(i==0||i==19)m.hold=0;
        }
        // Everything below needs a living, non-ghost local player.
        if(!p||p.dead||p.ghost)return;
        LoomCrossings(p);
        for(int i=0;i<4;i++)
        {
            // A clamp needs a Lodestar player within 3. During an engaged boss fight, standing
            // there for 1.5 seconds feeds it once, after which that clamp waits 30 seconds.
            // Otherwise it feeds 12 per second.
            if(!p.Lodestar||(p.Pos-clamp[i]).sqrMagnitude>=3*3){clampHold[i]=0;continue;}
            if(Boss.I&&Boss.I.Engaged){
                if(Time.time<clampReady[i])continue;
                clampHold[i]+=dt;if(clampHold[i]<1.5f)continue;
                Boss.LodeClampFeed(i,0,p);clampHold[i]=0;clampReady[i]=Time.time+30;
            }
            else Boss.LodeClampFeed(i,12f*dt,p);
        }
        for(int i=0;i<6;i++){
            // 1<<24+i parses as 1<<(24+i), the attunement bit. Only the TrueNorth plinth spawns a
            // cache, at most once per tide index.
            if((p.Pos-plinths[i]).sqrMagnitude<6.25f){int bit=1<<24+i;if((p.lodeShards&bit)==0){p.lodeShards|=bit;Hud.Float(plinths[i]+Vector3.up*2,"COMPASS ATTUNED",LodeKit.Mint,.9f);}if(i+1==LodeWorld.TrueNorth&&cacheTide[i]!=LodeWorld.TideIndex){cacheTide[i]=LodeWorld.TideIndex;caches[i]=DepthsChest.Spawn(World.NearestWalkable(plinths[i]+P(2,0),60),0,LodeKit.Needle,p.level,root,false,true,false);}}
            if(Time.time>=scaleUntil[i]&&(p.Pos-scales[i]).sqrMagnitude<3*3){
                // Tipping needs either no heaviest unit nearby or the player outweighing it.
                // Holding for 2 seconds tips the scale for 300 seconds and unmoors owned enemies
                // within 14.
                var heavy=LodeRule.Heaviest(scales[i],14f,p);
                if(!heavy||LodeRule.Weight(p)>LodeRule.Weight(heavy)){
                    scaleHold[i]+=dt;
                    if(scaleHold[i]>=2){scaleUntil[i]=Time.time+300;scaleHold[i]=0;p.LodeTip(60);
                        for(int k=0;k<Enemy.Active.Count;k++){var e=Enemy.Active[k];if(LodeRule.Owned(e)&&(e.Pos-scales[i]).sqrMagnitude<14*14)LodeRule.Unmoor(e,3);}
                        Hud.Float(scales[i]+Vector3.up*2,"TIPPED",LodeKit.Mint,1);
                    }
                }else scaleHold[i]=0;
            }else scaleHold[i]=0;
            // A free player within 1.2 of either pad is launched to the other pad, after which
            // that pair rests for 6 seconds.
            if(p.state==Player.State.Free&&Time.time>=slingReady[i]){
                if((p.Pos-slingA[i]).sqrMagnitude<1.2f*1.2f){slingReady[i]=Time.time+6;p.LodeLaunch(slingB[i]);}
                else if((p.Pos-slingB[i]).sqrMagnitude<1.2f*1.2f){slingReady[i]=Time.time+6;p.LodeLaunch(slingA[i]);}
            }
        }
        // Owned shards are hidden. Unowned ones spin in 15-degree steps, eight times a second, and
        // touching one within 1.5 sets its bit and saves the character.
        for(int i=0;i<24;i++)if(shards[i]){bool owned=(p.lodeShards&(1<<i))!=0;shards[i].gameObject.SetActive(!owned);if(!owned){
            shards[i].localRotation=Quaternion.Euler(0,Mathf.Floor(Time.time*8)*15,0);
            if((p.Pos-shardPositions[i]).sqrMagnitude<1.5f*1.5f){p.lodeShards|=1<<i;Hud.Float(shardPositions[i]+Vector3.up*1.5f,"COMPASS SHARD",Art.Hex("c4b5ff"),.9f);Online.SaveChar();}
        }}
    }
    /// <summary>
    /// The curtain is tested as a 26 by 2.5 rectangle around the loom along its current axis. A
    /// player entering it gains one ascent, at most once every 3 seconds.
    /// </summary>
    static void LoomCrossings(Player p){
        var m=machines[15];if(m==null)return;
        var axis=P(Mathf.Sin(m.value*22.5f*Mathf.Deg2Rad),Mathf.Cos(m.value*22.5f*Mathf.Deg2Rad));var side=P(axis.z,-axis.x);
        var off=p.Pos-m.at;
        bool inside=Mathf.Abs(Vector3.Dot(off,axis))<13&&Mathf.Abs(Vector3.Dot(off,side))<1.25f;
        if(inside&&!loomHeroInside&&Time.time-loomHeroAt>=3){p.AddAscent(1);loomHeroAt=Time.time;}loomHeroInside=inside;
        // Frees the slots of enemies that died or left the curtain, so they can be damaged again
        // on their next entry.
        for(int i=0;i<loomInside.Length;i++){
            var e=loomInside[i];
            if(e){if(e.dead)loomInside[i]=null;else{off=e.Pos-m.at;if(!(Mathf.Abs(Vector3.Dot(off,axis))<13&&Mathf.Abs(Vector3.Dot(off,side))<1.25f))loomInside[i]=null;}}
        }
        for(int i=0;i<Enemy.Active.Count;i++)
        {
            // Known enemies within 14 and inside the curtain are handled. Owned ones are slowed by
            // at least 50% for 2 seconds. Only a newly slotted enemy takes 3% max-hp Frost damage.
            var e=Enemy.Active[i];if(!e)continue;off=e.Pos-m.at;off.y=0;if(off.sqrMagnitude>14*14||!LodeRule.Known(e))continue;
            if(!(Mathf.Abs(Vector3.Dot(off,axis))<13&&Mathf.Abs(Vector3.Dot(off,side))<1.25f))continue;
            if(LodeRule.Owned(e)){e.slowT=Mathf.Max(e.slowT,2);e.slowAmt=Mathf.Max(e.slowAmt,.5f);}
            int free=-1,existing=-1;
            for(int k=0;k<loomInside.Length;k++){if(loomInside[k]==e){existing=k;break;}if(!loomInside[k]&&free<0)free=k;}
            if(existing<0&&free>=0){
                loomInside[free]=e;
                if(m.activator==p)LodeRule.MachineCredit(e);
                if(LodeRule.Owned(e))e.Damage(new Hit{amount=e.maxHp*.03f*(1+e.armor/120f),source=m.activator,element=Element.Frost,unblockable=true,sfx=""});
            }
        }
    }
    /// <summary>
    /// Counts only the 24 shard bits and ignores the attunement bits.
    /// </summary>
    public static int ShardCount(int bits){int count=0;for(int i=0;i<24;i++)if((bits&(1<<i))!=0)count++;return count;}
    /// <summary>
    /// True when an attuned zone still has an unowned shard within 22 of the player.
    /// </summary>
    public static bool HasShardHint(Player p){
        if(!Ready||!p)return false;
        for(int tower=0;tower<6;tower++)if((p.lodeShards&(1<<24+tower))!=0)for(int i=0;i<4;i++){int s=tower*4+i;if((p.lodeShards&(1<<s))==0&&(p.Pos-shardPositions[s]).sqrMagnitude<22*22)return true;}
        return false;
    }
    /// <summary>
    /// Increments generation first so that pending telegraph callbacks return early. The curtain
    /// mesh and material survive for reuse. Destroy completes later in the frame, but root is
    /// nulled immediately, so Ready is false at once.
    /// </summary>
    public static void Clear(){
        generation++;
        if(root)UnityEngine.Object.Destroy(root.gameObject);
        trophy=null;loomCurtain=null;loom=null;
        isle=null;needle=null;
        root=null;loomHeroInside=false;loomHeroAt=-99;monsterUseAt=0;
        for(int i=0;i<26;i++)machines[i]=null;
        for(int i=0;i<24;i++)shards[i]=null;for(int i=0;i<4;i++)clampHold[i]=clampReady[i]=0;
        for(int i=0;i<loomInside.Length;i++)loomInside[i]=null;
        for(int i=0;i<decks.Length;i++)decks[i]=null;
        for(int i=0;i<6;i++){scaleUntil[i]=scaleHold[i]=slingReady[i]=0;cacheTide[i]=-1;caches[i]=null;}
    }
}
}
