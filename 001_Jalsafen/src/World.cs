/*
 * Builds and runs interactive world props in a Unity scene: an environment feature switch,
 * erupting vents, buff shrines, brush that rustles when walked through, and pods that explode when
 * destroyed. Spawners create a GameObject under WorldGen.DynRoot, build procedural meshes through
 * MeshBuilder and Art, add a point light, and for vents and shrines reserve a footprint with
 * World.AddCircle. Per-frame Update methods drive visuals from Player.I, and blasts scan a
 * snapshot of Unit.All to hand out Hit values. The Shrine of Fortune can defer its buff to a
 * networked request that is resent on a timer and finished by AcceptSharedFortune.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Jalsafen{
public static class EnvLook{
    static bool read,allOld;
    /// <summary>
    /// Runs its body at most once, because the read flag is set on the first call and checked on
    /// every later one.
    /// </summary>
    static void Read(){
        if(read)return;
        read=true;
    }
    /// True unless this feature is switched off.
    public static bool On(string feature){
        Read();
        if(allOld)return false;
        // Uses ordinal string equality, so a feature is reported off only when its name matches an
        // entry in off exactly, including case.
        for(int i=0;i<off.Length;i++)if(off[i]==feature)return false;
        return true;
    }
    static string[] off=new string[0];
}
// Unstable geothermal vent — periodic eruptions on a telegraph.
public class Vent:MonoBehaviour{
    public Element element;
    public float radius=2.2f,damage=40f;
    float timer;
    Light glow;
    public static Vent Spawn(Vector3 at,Element e,float damage){
        var go=new GameObject("Vent_"+e);go.transform.position=at;go.transform.SetParent(WorldGen.DynRoot,true);
        // The first eruption comes 2 to 8 seconds after spawning, so vents spawned together do not
        // erupt together.
        var v=go.AddComponent<Vent>();v.element=e;v.damage=damage;v.timer=UnityEngine.Random.Range(2f,8f);
        var mb=new MeshBuilder().Tex(32);
        for(int i=0;i<7;i++){float a=i*Mathf.PI*2/7f;mb.Blob(new Vector3(Mathf.Cos(a),0.15f,Mathf.Sin(a))*0.75f,new Vector3(0.32f,0.28f,0.32f),900+i,0.25f);}
        var mat=e==Element.Fire?Art.Mat("obsidian",Color.white,new Color(0.5f,0.12f,0.03f),0.05f):e==Element.Frost?Art.Mat("frostrock"):Art.Mat("rock");
        Art.MeshObject("rim",mb.Build("ventRim"),mat,go.transform);
        // glowing vent pit
        var pit=new MeshBuilder();pit.DiscUV(0.55f,10,0.05f);
        var ec=Elements.Color(e);
        Art.MeshObject("core",pit.Build("ventCore"),Art.Mat("white",ec,new Color(ec.r*1.5f,ec.g*1.5f,ec.b*1.5f),0.05f),go.transform);
        v.glow=go.AddComponent<Light>();v.glow.type=LightType.Point;v.glow.color=ec;
        v.glow.range=4f;v.glow.intensity=0.8f;v.glow.shadows=LightShadows.None;
        World.AddCircle(at,0.9f);
        return v;
    }
    void Update(){
        var p=Player.I;
        // Skips everything, including the countdown, while a player exists more than 40 units away
        // (1600 is 40 squared). With no player, the vent keeps running.
        if(p&&(p.Pos-transform.position).sqrMagnitude>1600f)return;
        timer-=Time.deltaTime;
        var c=transform.position;
        if(UnityEngine.Random.value<0.15f){
            if(element==Element.Fire)Fx.Fire(c+Vector3.up*0.2f,1,0.3f,1f);
            else if(element==Element.Frost)Fx.Frost(c+Vector3.up*0.3f,1,0.3f);
            else Fx.Smoke(c+Vector3.up*0.3f,1,0.3f,new Color(0.45f,0.75f,0.25f,0.5f));
        }
        // Glow brightens over the last 1.4 seconds before an eruption. At timer 0.4, intensity is
        // 0.8 + 1.0 × 2 = 2.8.
        if(timer>0){glow.intensity=0.8f+Mathf.Max(0,1.4f-timer)*2f;return;}
        // Resets to 6 to 9 seconds before starting the warning. The blast position is captured
        // now, so the 1.1-second telegraph and the eruption use the same spot.
        timer=UnityEngine.Random.Range(6f,9f);
        Telegraph.Circle(c,radius,1.1f,Elements.Color(element),()=>Erupt(c),null).cancelOnStun=false;
    }
    void Erupt(Vector3 c){
        var ec=Elements.Color(element);
        ImpactFlash.Spawn(c+Vector3.up,ec,2.2f,0.18f);
        if(element==Element.Fire){Fx.FireSpray(c,Vector3.up,40,12f,0.35f,0.3f);Sfx.Play("fire",0.6f,0.08f);}
        else if(element==Element.Frost){Fx.Frost(c+Vector3.up,30,1f);for(int i=0;i<5;i++)IceSpike.Spawn(c+UnityEngine.Random.insideUnitSphere*1.6f,1f,1.1f);Sfx.Play("ice",0.6f,0.08f);}
        else{Fx.Smoke(c+Vector3.up,30,1.2f,new Color(0.45f,0.75f,0.25f,0.7f));Sfx.Play("water",0.5f,0.08f);}
        Sfx.Play("boom",0.4f,0.08f);
        var p=Player.I;if(p&&(p.Pos-c).magnitude<14)PixelCamera.Shake(0.2f);
        // Iterates a snapshot array rather than Unit.All itself, so the loop is unaffected if
        // damage changes that collection.
        foreach(var u in Unit.All.ToArray()){
            if(!u||u.dead||u is TrainingDummy)continue;
            var en=u as Enemy;if(en!=null&&en.puppet)continue;
            var d=u.Pos-c;d.y=0;
            // The range test is horizontal only and adds the unit's own radius. With radius 2.2, a
            // unit of radius 0.5 is hit up to 2.7 units away.
            if(d.magnitude>radius+u.radius)continue;
            // Player-team units take the base damage and every other team takes 2.5 times as much.
            // Base 40 gives 100 to an enemy.
            float dmg=u.team==Team.Player?damage:damage*2.5f;
            var hit=new Hit{amount=dmg,dir=d,knock=8f,unblockable=true,element=element,sfx=""};
            if(element==Element.Fire){hit.burnDps=dmg*0.2f;hit.burnDur=3f;}
            if(element==Element.Frost)hit.root=1.2f;
            if(element==Element.Poison){hit.slow=0.5f;hit.slowDur=3f;}
            // Enemy damage is credited to the player when one exists; hits on other teams carry no
            // source.
            if(u.team==Team.Enemy&&p)hit.source=p;
            u.Damage(hit);
        }
    }
}
public class Shrine:MonoBehaviour{
    public enum Kind{Fury,Haste,Fortune,Renewal}
    public Kind kind;
    /// <summary>
    /// Registry of enabled shrines, kept in step by OnEnable and OnDisable.
    /// </summary>
    public static readonly List<Shrine> All=new List<Shrine>();
    float cooldown;
    Transform gem;Light glow;
    /// <summary>
    /// sharedFortuneMap records the map when shared mode was observed, so replies and resends are
    /// tied to that map. fortuneOperation is empty when no request is pending.
    /// </summary>
    string sharedFortuneMap="";
    bool sharedFortune;string fortuneOperation="";
    float fortuneRetryAt;SharedLootContext fortuneActor;
    void OnEnable(){All.Add(this);}
    void OnDisable(){All.Remove(this);}
    public bool Ready=>cooldown<=0;
    public static string Desc(Kind k)=>k switch{
        Kind.Fury=>"+40% DAMAGE · 30S",
        Kind.Haste=>"+30% SPEED · 30S",
        Kind.Fortune=>"+100% LOOT FIND · 60S",
        _=>"FULL HEAL · 3X REGEN · 30S"};
    public static Color Col(Kind k)=>k switch{
        Kind.Fury=>Art.Hex("ff5a3a"),
        Kind.Haste=>Art.Hex("6affb0"),
        Kind.Fortune=>Art.Hex("ffd34a"),
        _=>Art.Hex("6ac8ff")};
    public static string Name(Kind k)=>k switch{
        Kind.Fury=>"Shrine of Fury",
        Kind.Haste=>"Shrine of Haste",
        Kind.Fortune=>"Shrine of Fortune",
        _=>"Shrine of Renewal"};
    public static Shrine Spawn(Vector3 at,Kind k){
        var go=new GameObject("Shrine_"+k);go.transform.position=at;go.transform.SetParent(WorldGen.DynRoot,true);
        var s=go.AddComponent<Shrine>();s.kind=k;
        var mb=new MeshBuilder().Tex(32);
        mb.Sub(0);mb.Prism(Vector3.zero,1.2f,1.0f,0.3f,6);
        for(int i=0;i<3;i++){float a=i*Mathf.PI*2/3;mb.Box(new Vector3(Mathf.Cos(a)*0.8f,1.1f,Mathf.Sin(a)*0.8f),new Vector3(0.25f,1.6f,0.25f),Quaternion.Euler(0,-a*Mathf.Rad2Deg,Mathf.Cos(a)*10));}
        var mat=Art.Mat("brick",Art.Hex("d8d0c0"));
        var col=Col(k);mb.Sub(1);
        for(int i=0;i<3;i++){float a=i*Mathf.PI*2/3;mb.Box(new Vector3(Mathf.Cos(a)*0.86f,1.3f,Mathf.Sin(a)*0.86f),new Vector3(0.08f,0.6f,0.08f));}
        Art.AddOutline(Art.MeshObject("base",mb.Build("shrine"),new[]{mat,Art.Mat("white",col,new Color(col.r*2,col.g*2,col.b*2),0.05f)},go.transform),0.04f);
        var gb=new MeshBuilder();gb.Blob(Vector3.zero,new Vector3(0.3f,0.45f,0.3f),77,0.08f);
        s.gem=Art.MeshObject("gem",gb.Build("shrineGem"),Art.Mat("white",Color.Lerp(Color.white,col,0.6f),new Color(col.r*3,col.g*3,col.b*3),0.05f),go.transform,Vector3.up*2.2f).transform;
        s.glow=go.AddComponent<Light>();s.glow.type=LightType.Point;s.glow.color=col;s.glow.range=7f;s.glow.intensity=2f;
        World.AddCircle(at,0.9f);
        return s;
    }
    void Update(){
        var col=Col(kind);
        ObserveSharedFortune();
        RetrySharedFortune();
        if(cooldown>0){
            cooldown-=Time.deltaTime;gem.gameObject.SetActive(false);glow.intensity=0.3f;return;
        }
        gem.gameObject.SetActive(true);
        glow.intensity=2f+Mathf.Sin(Time.time*3)*0.5f;
        // Gem bob is snapped to sixteenths: sin × 3 rounds to -3 through 3, giving an offset of up
        // to ±0.1875.
        gem.localPosition=Vector3.up*(2.2f+Mathf.Round(Mathf.Sin(Time.time*2)*3)/16f);
        // Spin advances in 9-degree steps ten times a second for a stepped look.
        gem.localRotation=Quaternion.Euler(0,Mathf.Floor(Time.time*10)*9,0);
        if(UnityEngine.Random.value<0.3f)Fx.Magic(transform.position+Vector3.up*1.2f,col,1,1f,0.8f,0.09f);
        var p=Player.I;
        if(!p||p.dead||(p.Pos-transform.position).magnitude>2.2f)return;
        // A Fortune shrine in shared mode returns here every frame the player stands close. The
        // buff is granted only later through AcceptSharedFortune.
        if(TrySharedFortune())return;
        PresentShrine(p,60f);
    }
    /// <summary>
    /// Grants the buff and starts a 120-second cooldown. Callers that pass less than 60 seconds
    /// shorten the Fortune buff to the time the server allows.
    /// </summary>
    void PresentShrine(Player p,float fortuneRemaining){
        var col=Col(kind);
        cooldown=120f;
        p.ApplyShrine(kind);
        if(kind==Kind.Fortune&&fortuneRemaining<60f){
            // Overrides the timer ApplyShrine set, then recalculates stats so the shorter buff
            // takes effect at once.
            p.fortuneBuffT=Mathf.Clamp(fortuneRemaining,0,60);
            p.RecalcStats();
        }
        ImpactFlash.Spawn(transform.position+Vector3.up*2,col,2.6f,0.25f);
        Fx.Ring(transform.position,col,0.6f,30,7f);
        Fx.Glow(p.Pos,col,30,1f,3f,0.12f,life: 1.2f);
        Sfx.Play("legendary",0.6f,0.08f);
        Hud.Banner(Name(kind).ToUpper(),kind==Kind.Fury?"+40% damage for 30s":kind==Kind.Haste?"+30% attack & move speed for 30s":kind==Kind.Fortune?"+100% magic & gold find for 60s":"Life and energy restored, +regeneration",col);
    }
    public void ObserveSharedFortune(){
        // Once set, sharedFortune is never cleared here. The map string is refreshed each time the
        // conditions still hold.
        if(kind==Kind.Fortune&&CoreSharedLoot.Available&&Net.Connected){sharedFortune=true;sharedFortuneMap=World.Map.ToString();}
    }
    bool TrySharedFortune(){
        // While the network holds shared admission, the Fortune shrine neither sends a request nor
        // grants the buff locally.
        if(kind==Kind.Fortune&&Net.SharedAdmissionHolding)return true;
        ObserveSharedFortune();
        if(kind!=Kind.Fortune||!sharedFortune)return false;
        // Creates one 32-hex-digit operation id per request and reuses it for every resend.
        // fortuneRetryAt of 0 makes the first send immediate.
        if(fortuneOperation.Length==0){
            fortuneOperation=Guid.NewGuid().ToString("N");
            fortuneActor=CoreSharedLoot.CaptureContext();
            fortuneRetryAt=0;
        }
        RetrySharedFortune();
        return true;
    }
    void RetrySharedFortune(){
        // Runs every frame from Update but sends at most once every 2 unscaled seconds, so pausing
        // or slowing game time does not stall resends.
        if(fortuneOperation.Length==0||Time.unscaledTime<fortuneRetryAt)return;
        // Drops the pending request when the captured loot context is no longer current, so a
        // stale id is never sent again.
        if(!CoreSharedLoot.Current(fortuneActor)){fortuneOperation="";return;}
        // Waits without sending while the map differs from the one recorded or shared loot is
        // unavailable. The request stays pending.
        if(World.Map.ToString()!=sharedFortuneMap||!CoreSharedLoot.Available)return;
        fortuneRetryAt=Time.unscaledTime+2f;
        Net.SendSharedInteraction("fortune",fortuneOperation,transform.position);
    }
    public bool AcceptSharedFortune(SharedLootReply reply){
        // Returns false for replies that do not match this shrine's pending id, map and
        // still-current context, and leaves its state untouched.
        if(kind!=Kind.Fortune||fortuneOperation.Length==0||reply.id!=fortuneOperation||reply.map!=sharedFortuneMap||!CoreSharedLoot.Current(fortuneActor))return false;
        // Accepts only an expiry in the future and at most 60,000 ms ahead, which matches the
        // buff's 60-second maximum.
        if(reply.accepted&&reply.expiresAt>CoreSharedLoot.ServerNow&&reply.expiresAt-CoreSharedLoot.ServerNow<=60000){
            fortuneOperation="";
            float remaining=(reply.expiresAt-CoreSharedLoot.ServerNow)/1000f;
            // Example: expiry 45,000 ms ahead gives 45 seconds of buff. Cooldown is then 45 + 60 =
            // 105, replacing the 120 that PresentShrine set.
            if(Player.I){PresentShrine(Player.I,remaining);cooldown=Mathf.Clamp(remaining+60f,0,120f);}
        }else if(!string.IsNullOrEmpty(reply.error))fortuneRetryAt=Time.unscaledTime+2f;
        return true;
    }
}
public class BrushPatch:MonoBehaviour{
    public float r;
    float rustle;
    void Update(){
        var p=Player.I;if(!p)return;
        var d=p.Pos-transform.position;d.y=0;
        // Rustles only while the player is inside radius r horizontally and moving faster than 1
        // unit per second.
        if(d.magnitude<r&&p.vel.sqrMagnitude>1f){
            rustle=1f;
            if(UnityEngine.Random.value<0.25f)Fx.Glow(p.Pos+Vector3.up*0.6f,Art.Hex("8ac870"),1,0.4f,0.5f,0.07f,life: 0.6f);
        }
        // Rustle decays to zero in half a second after the player stops or leaves.
        rustle=Mathf.MoveTowards(rustle,0,Time.deltaTime*2);
        // Height is floored to sixteenths. A full rustle squashes about 15%: 0.85 × 16 = 13.6
        // floors to 13, giving 0.8125 before the small sway.
        float tall=Mathf.Floor((1f-rustle*0.15f+Mathf.Sin(Time.time*1.3f+transform.position.x)*0.03f)*16)/16f;
        transform.localScale=new Vector3(1f,tall,1f);
    }
}
// Volatile — detonates with its element when destroyed.
public class VolatilePod:Unit{
    Element element;
    Transform body;
    float wobble;
    public static VolatilePod Spawn(Vector3 at,MapId map){
        var go=new GameObject("Pod");go.transform.position=at;go.transform.SetParent(WorldGen.DynRoot,true);
        var p=go.AddComponent<VolatilePod>();
        // Mirrormere pods use Arcane. Any map not listed falls through to Poison.
        bool prism=map==MapId.Mirrormere;
        // Maps other than Emberfall, Frostfang and Mirrormere fall through to Poison, which also
        // selects the spore look and name below.
        p.element=map==MapId.Emberfall?Element.Fire:map==MapId.Frostfang?Element.Frost:prism?Element.Arcane:Element.Poison;
        p.team=Team.Enemy;p.isProp=true;p.level=1;p.maxHp=p.hp=30;p.radius=0.55f;p.height=1.2f;
        p.displayName=map==MapId.Emberfall?"Ember Pod":map==MapId.Frostfang?"Frost Crystal":prism?"Prism Geode":"Spore Pod";
        var vis=new GameObject("Visual");vis.transform.SetParent(go.transform,false);p.visual=vis.transform;
        p.body=HumanoidRig.Pivot("body",vis.transform,new Vector3(0,0,0));
        {
            var ec2=Elements.Color(p.element);
            var shell=map==MapId.Frostfang
                ?Art.Mat("ice",Art.Hex("a6d8f2"),new Color(ec2.r*0.3f,ec2.g*0.3f,ec2.b*0.3f))
                :prism?Art.Mat("ice",Art.Hex("e0d0ff"),new Color(ec2.r*0.25f,ec2.g*0.25f,ec2.b*0.3f),0.9f)
                :map==MapId.Emberfall?Art.Mat("obsidian",Color.white,new Color(ec2.r*0.6f,ec2.g*0.6f,ec2.b*0.6f))
                :Art.Mat("leaves",Art.Hex("6a8a3a"),new Color(0.2f,0.35f,0.05f));
            var bodyMb=new MeshBuilder().Tex(32);
            if(map==MapId.Frostfang||prism)
                // crystal cluster
                for(int i=0;i<5;i++){float a=i*Mathf.PI*2/5;
                    // Each of the five prisms is placed through xf, which is reset to identity
                    // below so the core and later meshes are not transformed.
                    bodyMb.xf=Matrix4x4.TRS(new Vector3(Mathf.Cos(a)*0.2f,0,Mathf.Sin(a)*0.2f),Quaternion.Euler(Mathf.Sin(a)*20,0,-Mathf.Cos(a)*20),Vector3.one);
                    bodyMb.Prism(Vector3.zero,0.16f,0f,0.8f+i%2*0.4f,5);}
            else bodyMb.Blob(new Vector3(0,0.5f,0),new Vector3(0.5f,0.55f,0.5f),990,0.18f);
            bodyMb.xf=Matrix4x4.identity;
            Art.AddOutline(Art.MeshObject("pod",bodyMb.Build("pod"+p.element),shell,p.body),0.04f);
        }
        // exposed core glows
        var cb=new MeshBuilder();cb.Blob(Vector3.zero,Vector3.one*0.22f,991,0.05f);
        var ec=Elements.Color(p.element);
        Art.MeshObject("core",cb.Build("podCore"),Art.Mat("white",ec,new Color(ec.r*3,ec.g*3,ec.b*3),0.05f),p.body,Vector3.up*((map==MapId.Frostfang||prism)?0.5f:0.55f));
        var l=go.AddComponent<Light>();l.type=LightType.Point;l.color=ec;l.range=3.5f;l.intensity=1f;l.shadows=LightShadows.None;
        p.CacheRenderers();
        return p;
    }
    public override bool Damage(Hit h){
        // Hits whose source Ghosts.Is reports are ignored entirely.
        if(Ghosts.Is(h.source))return false;
        // Clears knockback, stun, root, burn and bleed so the pod stays in place and takes only
        // direct damage.
        h.knock=0;h.stun=0;h.root=0;h.burnDur=0;h.bleedDur=0;
        bool ok=base.Damage(h);
        if(ok)wobble=1;
        return ok;
    }
    void Update(){
        if(dead)return;
        wobble=Mathf.MoveTowards(wobble,0,Time.deltaTime*3);
        float s=Mathf.Round((1f+Mathf.Sin(Time.time*3+transform.position.x)*0.04f+wobble*0.15f)*16)/16f;
        if(body){body.localScale=Vector3.one*s;body.localRotation=Quaternion.Euler(Mathf.Sin(Time.time*30)*10*wobble,0,0);}
        if(UnityEngine.Random.value<0.04f)Fx.Element(element,transform.position+Vector3.up*0.8f,1,0.3f);
    }
    float R=3.2f;
    /// <summary>
    /// Damage is 20 plus 4 per player level. At level 5 that is 40: 120 to non-prop enemies, 999 to
    /// other props so nearby pods chain-detonate, and 24 to everything else, including the player.
    /// </summary>
    protected override void Die(Unit killer){
        var pos=transform.position;var ec=Elements.Color(element);
        ImpactFlash.Spawn(pos+Vector3.up,ec,2.6f,0.2f);
        Fx.Ring(pos,ec,0.6f,26,8f,false);
        Fx.Element(element,pos+Vector3.up*0.6f,30,1.5f);
        // Arcane pods take the smoke branch and the water sound below, and their hit carries no
        // status effect.
        if(element==Element.Fire)Fx.FireSpray(pos,Vector3.up,30,10f,0.4f,0.3f);
        else if(element==Element.Frost)
            for(int i=0;i<6;i++){float a=i*Mathf.PI/3;IceSpike.Spawn(pos+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*1.8f,0.8f,1.1f);}
        else Fx.Smoke(pos+Vector3.up*0.6f,26,1.6f,new Color(0.45f,0.85f,0.25f,0.7f));
        Sfx.Play("boom",0.6f,0.08f);Sfx.Play(element==Element.Fire?"fire":element==Element.Frost?"ice":"water",0.5f,0.08f);
        var p=Player.I;if(p&&(p.Pos-pos).magnitude<14)PixelCamera.Shake(0.25f);
        float dmg=20f+(p?p.level*4f:0f);
        foreach(var u in Unit.All.ToArray()){
            // Skips itself so the dying pod is not damaged again.
            if(!u||u.dead||u==this||u is TrainingDummy)continue;
            var d=u.Pos-pos;d.y=0;if(d.magnitude>R+u.radius)continue;
            bool foe=u.team==Team.Enemy&&!u.isProp;
            var h=new Hit{amount=foe?dmg*3:(u.isProp?999:dmg*0.6f),dir=d,knock=7,element=element,unblockable=true,sfx=""};
            if(element==Element.Fire){h.burnDps=dmg*0.3f;h.burnDur=3;}
            if(element==Element.Frost)h.root=1.5f;
            if(element==Element.Poison){h.slow=0.5f;h.slowDur=3;}
            if(foe&&p)h.source=p;
            u.Damage(h);
        }
        if(element==Element.Poison)
            GroundField.Spawn(pos,R*0.8f,dmg*0.5f,4,Element.Poison,Team.Player,p,false,true);
        Destroy(gameObject);
    }
}
}
