/*
 * Extends the partial Enemy class with late-game special attacks, cosmetic flair building,
 * creature-rig attack posing and a throttle for ambient effects. SpecialAttack either starts a
 * bull rush, starts a telegraphed Yeti or ObsidianBrute special, or hands off to LateSpecial. The
 * telegraph callbacks close over local copies and set st to S.Recover when their hit resolves, so
 * the windup ends with the effect and not by timer. BuildLateParts and BuildAurumParts attach
 * parts and lights under the visual, rig or root transforms and keep handles in flairA, flairB,
 * flairParts and flairLight, which the whole class shares. DriveCreatureAttack maps the attack
 * state, or the networked code for puppets, onto the creature rig on each call.
 */
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy:Unit {
        /// <summary>
        /// Returns true only when a telegraphed special has started; the bull rush below starts its
        /// own timers but still returns false.
        /// </summary>
        private bool SpecialAttack(Player target,float dist)
        {
            // Bull rush gate: Slam archetype, not rare, bullCd expired, base speed under 4, and
            // distance strictly between 7 and 14. A distance of 10 with speed 3 passes; a distance
            // of exactly 7 fails.
            if(def.arch==Archetype.Slam&&!rare&&bullCd<=0&&dist>7f&&dist<14f&&def.speed<4f){
                // Sets a 7 to 10 second bull cooldown and a 1.3 second rush timer. The method then
                // returns false, so the caller does not count this as a started special.
                bullCd=Random.Range(7f,10f);bullRushT=1.3f;
                Hud.Float(Pos+Vector3.up*(height+.5f),"RAAH!",Art.Hex("ff8a5a"),.7f);Snd("roar",.4f,.08f);
                Fx.Dust(Pos,12,3.5f,Game.CurrentMapDust);Fx.Ring(Pos,Art.Hex("ffb08a"),.4f,12,5,false,.1f);
                if(hr)hr.Play(Pose.Raise,.25f);
                return false;}
            // Specials need specialAtkCd at zero or below. Non-rare enemies pass this check. Rare
            // enemies pass only if their rareId is one of these eleven.
            if(specialAtkCd>0||(rare&&rareId!=RareId.Kragmaw&&rareId!=RareId.Mycelia&&rareId!=RareId.Tempestus&&rareId!=RareId.Nullwyrm&&rareId!=RareId.Ankharos&&rareId!=RareId.Akane&&rareId!=RareId.Brinemaw&&rareId!=RareId.Veridia&&rareId!=RareId.Vulkhar&&rareId!=RareId.Ignaroth&&rareId!=RareId.Aurelion))return false;
            // Upthrust window is 6 < dist < 13, so it only fires at mid range.
            if(kind==EnemyKind.Yeti&&dist>6&&dist<13){ // BULWARK 2.0 tusk upthrust
                specialAtkCd=Random.Range(5f,7f);st=S.Windup;t=0;
                lockDir=target.Pos-Pos;lockDir.y=0;lockDir.Normalize();
                // The aim point leads the target by 0.6 seconds of its velocity and is flattened
                // to the ground. A target at (10,0,0) moving at (5,0,0) gives c = (13,0,0).
                Vector3 c=target.Pos+target.vel*.6f;c.y=0;
                if(hr)hr.Play(Pose.Raise,.5f);
                Snd("roar",.35f,.08f);
                // h is the lob's start point at head height. boom captures c, so the strike lands
                // where it was aimed even if the target moves.
                Vector3 h=Pos+Vector3.up*height;System.Action boom=()=>{
                    ImpactFlash.Spawn(c+Vector3.up,Elements.Color(Element.Frost),1.6f,.14f,true);
                    Fx.Frost(c+Vector3.up*.5f,22,TallyWalk);Fx.Dust(c,10,4,Game.CurrentMapDust);
                    for(int i=0;i<4;i++)IceSpike.Spawn(c+Random.insideUnitSphere*1.4f,.8f);
                    Snd("boom",.5f,.08f);Snd("ice",.5f,.08f);
                    if(Player.I&&(Player.I.Pos-c).magnitude<RmWideAfter)PixelCamera.Shake(.25f);
                    // Deals 1.1×dmg to units of the other team within 2.2 of c, pushing them away
                    // from the impact point.
                    Combat.Circle(c,2.2f,Team.Enemy,u=>DealDamage(u,dmg*1.1f,u.Pos-c,7,0));
                    // Ends the windup only when the telegraph fires, which moves the state machine
                    // into recovery.
                    st=S.Recover;t=0;};
                // The 1.15 s telegraph duration matches the lob's 1.15 s flight below, so the
                // projectile arrives as the circle resolves. cancelOnStun is false, so stunning
                // the Yeti does not cancel the strike.
                tg=Telegraph.Circle(c,2.2f,1.15f,Telegraph.FrostColor,boom,this);tg.cancelOnStun=false;
                Lob.Spawn(h,c,1.15f,Art.Mat("ice",Color.white,new Color(.3f,.8f,TallyWalk)),VesselBlowTime+VesselLungeTime,6f);return true;}
            // Breath window is 3 < dist < 9, a closer band than the Yeti's.
            if(kind==EnemyKind.ObsidianBrute&&dist<9&&dist>3){ // BULWARK 2.0 fire breath cone
                specialAtkCd=Random.Range(6f,8f);st=S.Windup;t=0;
                lockDir=target.Pos-Pos;lockDir.y=0;lockDir.Normalize();
                if(hr)hr.Play(Pose.Overhead,.7f);
                // o and d are struct copies, so the closures keep the cast-time origin and
                // direction even if Pos or lockDir change before they fire.
                Vector3 o=Pos,d=lockDir;
                // The 0.9 s rectangle only ends the windup and plays the sound. All of the damage
                // comes from the circles below.
                tg=Telegraph.Rect(o,d,10.8f,2.4f,.9f,TgColor,()=>{st=S.Recover;t=0;Snd("boom",.5f,.08f);},this);
                // Six circles are spaced 1.6 apart along d, reaching 1.6 to 9.6, inside the 10.8
                // rectangle. Their durations rise from 0.98 at i=1 to 1.38 at i=6, so the puffs go
                // off outward one after another once the rectangle ends.
                for(int i=1;i<=6;i++){Vector3 c=o+d*(i*1.6f);float r=.9f+i*.08f;Telegraph.Circle(c,TallyWalk,r,TgColor,()=>{
                    Fx.FireSpray(c,Vector3.up,8,8,.3f,.25f);ImpactFlash.Spawn(c+Vector3.up*.5f,Elements.Color(Element.Fire),.9f,.1f,false);
                    // Each puff deals 0.8×dmg with an upward push and leaves a fire GroundField at
                    // its centre. These telegraphs also ignore stuns.
                    Combat.Circle(c,TallyWalk,Team.Enemy,u=>DealDamage(u,dmg*.8f,u.Pos-c+Vector3.up,5,0));GroundField.Spawn(c,.9f,dmg*.25f,2.5f,Element.Fire,Team.Enemy,this);},this).cancelOnStun=false;}
                return true;}
            // Kinds without a special in this method fall through to LateSpecial.
            return LateSpecial(target,dist);
        }
        /// <summary>
        /// The third colour is the base colour times k. For example, k=2 turns (0.5,0.2,0.1) into
        /// (1,0.4,0.2).
        /// </summary>
        private static Material Glow(string tex,Color c,float k)=>Art.Mat(tex,c,new Color(c.r*k,c.g*k,c.b*k));
        /// <summary>
        /// Uses FxArt.OrbShell when it returns a material and falls back to a Glow on the white
        /// texture when it returns null.
        /// </summary>
        private static Material LightGlow(Color c,float k)=>FxArt.OrbShell(c)??Glow("white",c,k);
        /// <summary>
        /// Each `when` guard skips a kind whose required rig (spr, sr, ser, wr, crig or hr) is
        /// missing, so no parts are built for it.
        /// </summary>
        private void BuildLateParts(float scale){
            // The FoxSpirit tails in BuildAurumParts size themselves from flairScale rather than
            // their own scale argument, so this value has to be set first.
            flairScale=scale;
            switch(kind){
                case EnemyKind.GlassScorpion when spr: // cat-ear double spikes
                    var gl=Art.Mat("ice",Art.Hex("c8b0f0"),new Color(.3f,.15f,.5f),.7f);
                    // Four spike offsets along the back. In the loop their sizes shrink by .04 per
                    // step, from .26 to .14.
                    Vector3[] sp={new(0,.35f,-.45f),new(0,.62f,-.58f),new(0,.88f,-.48f),new(0,1,-.24f)};
                    for(int i=0;i<sp.Length;i++)HumanoidRig.Part(spr.body,sp[i]*scale,Vector3.one*(.26f-i*.04f)*scale,gl,true);
                    flairA=HumanoidRig.Part(spr.body,new Vector3(0,.98f,-.02f)*scale,new Vector3(.1f,.22f,.1f)*scale,Glow("white",Art.Hex("ff6aff"),2.4f),false).transform;
                    // s takes the values -1 and +1, mirroring each pair of parts onto both sides.
                    for(int s=-1;s<=1;s+=2){HumanoidRig.Part(spr.body,new Vector3(s*.32f,.16f,.5f)*scale,new Vector3(.14f,.12f,.3f)*scale,gl,true);HumanoidRig.Part(spr.body,new Vector3(s*.38f,.16f,.72f)*scale,new Vector3(.18f,.1f,.16f)*scale,gl,true);}
                    break;
                case EnemyKind.StarWisp:{ Material g=LightGlow(Art.Hex("ffe08a"),2.6f);
                    // All four orbs are created at the same point above the visual.
                    for(int i=0;i<4;i++)flairParts.Add(HumanoidRig.Part(visual,Vector3.up*1.4f*scale,Vector3.one*.12f*scale,g,false).transform);
                    flairLight=AddFlairLight(Art.Hex("ffe08a"),6f,1.6f,1.4f*scale);
                    break;}
                case EnemyKind.Sporeling when sr: // toadstool cap
                    var capM=new MeshBuilder();capM.Blob(Vector3.zero,new Vector3(.5f,.24f,.5f)*scale,81,.1f,true);
                    flairA=Art.MeshObject("sporecap",capM.Build("sporecap"),Glow("cloth",Art.Hex("2aa890"),.6f),sr.body,new Vector3(0,.62f,0)*scale,true).transform;
                    // Six dots are placed at i×1.05 radians on a 0.3 ring. That is about 6.3
                    // radians in total, so they cover one full turn under the cap.
                    for(int i=0;i<6;i++){float b=i*1.05f;HumanoidRig.Part(flairA,new Vector3(Mathf.Cos(b)*.3f,.14f,Mathf.Sin(b)*.3f)*scale,Vector3.one*.07f*scale,Glow("white",Art.Hex("c8fff0"),1.4f),false);}
                    break;
                // The guard repeats the trunk lookup (crig path first, hr torso second), so this
                // case matches only when a trunk transform exists.
                case EnemyKind.RootHorror when (Transform)(crig? crig.transform.Find("root/trunk"):hr? hr.torso:null)!=null:{ // tremor crown — visual only; hit geometry stays the same.
                    Transform trunk=crig? crig.transform.Find("root/trunk"):hr.torso;
                    var dirt=Art.Mat("wood",Art.Hex("4a3a2a"));Material crystal=Glow("white",Art.Hex("6affc0"),2);
                    // Six roots spread in x from -0.35 to 0.35. Height and tilt alternate with
                    // i%2, and length cycles with i%3.
                    for(int i=0;i<6;i++)CharacterArt.Part("creature_trunk",trunk,new Vector3((i-2.5f)*.14f,1.9f+i%2*.1f,-.2f)*scale,new Vector3(.1f,.55f+i%3*.15f,.1f)*scale,dirt,true).transform.localRotation=Quaternion.Euler(-25+i%2*15,0,(i-2.5f)*14);
                    for(int i=0;i<5;i++)CharacterArt.Part("creature_rock",trunk,new Vector3((i-2)*.15f,.7f+i%3*.3f,.44f)*scale,new Vector3(.22f,.09f,.15f)*scale,crystal,false);
                    flairLight=AddFlairLight(Art.Hex("6affc0"),5,1,1.6f*scale);
                    break;}
                case EnemyKind.LanternAngler when ser: // preserved willowisp lure
                    HumanoidRig.Part(ser.head,new Vector3(0,.45f,.1f)*scale,new Vector3(.04f,.5f,.04f)*scale,Art.Mat("fur",Art.Hex("1a3a4a")),false).transform.localRotation=Quaternion.Euler(35,0,0);
                    flairA=HumanoidRig.Part(ser.head,new Vector3(0,.75f,.42f)*scale,Vector3.one*.2f*scale,Glow("white",Art.Hex("b0fff0"),3),false).transform;
                    // The point light is added to the lure part itself, not through AddFlairLight,
                    // so it stays with the lure.
                    flairLight=flairA.gameObject.AddComponent<Light>();flairLight.type=LightType.Point;flairLight.color=Art.Hex("6affe0");flairLight.range=7;flairLight.intensity=2.4f;flairLight.shadows=LightShadows.None;
                    break;
                // Both wing tips must be found, or no feathers are built.
                case EnemyKind.ThunderHarpy when (Transform)(crig? crig.transform.Find("root/body/wingL/tip"):null)!=null && (Transform)(crig? crig.transform.Find("root/body/wingR/tip"):null)!=null: // bird wings retarget the feather-blade creature mesh.
                    Transform lt=crig.transform.Find("root/body/wingL/tip"),rt=crig.transform.Find("root/body/wingR/tip");var blade=Art.Mat("cloth",Art.Hex("3a4a7a"),new Color(.05f,.1f,.25f));
                    flairA=CharacterArt.Part("bird_feather",lt,new Vector3(-.38f,.025f,.1f)*scale,new Vector3(.55f,.035f,.18f)*scale,blade,true).transform;
                    flairB=CharacterArt.Part("bird_feather",rt,new Vector3(.38f,.025f,.1f)*scale,new Vector3(.55f,.035f,.18f)*scale,blade,true).transform;
                    break;
                case EnemyKind.StormGolem when (Transform)(crig? crig.transform.Find("root"):hr? hr.torso:null)!=null:{ // gauntlet totems → body-local
                    Transform body2=crig? crig.transform.Find("root"):hr.torso;var earthw=Art.Mat("rock",Art.Hex("5a6078"));
                    // Two totems are placed at x = ±0.7 and also added to flairParts.
                    for(int s=-1;s<=1;s+=2)flairParts.Add(CharacterArt.Part("creature_rock",body2,new Vector3(s*.7f,2.1f,0)*scale,Vector3.one*.32f*scale,earthw,true).transform);
                    flairLight=AddFlairLight(Art.Hex("8fd8ff"),6,TallyWalk,2f*scale);
                    break;}
                case EnemyKind.VoidStalker when wr: // shadow tines wave behind (visual only)
                    Material blk=Glow("ice",Art.Hex("b04aff"),1.8f);
                    for(int i=0;i<5;i++)HumanoidRig.Part(wr.body,new Vector3(0,.35f,.3f-i*.17f)*scale,new Vector3(.06f,.28f-Mathf.Abs(i-2)*.05f,.06f)*scale,blk,false).transform.localRotation=Quaternion.Euler(-30,0,0);
                    break;
                case EnemyKind.RiftWeaver:{ // unstable ground seam
                    Material seam=Art.UnlitMat("white",new Color(2.2f,.6f,2.6f,.7f));
                    flairA=Art.MeshObject("riftRing",AuraFx.RingMesh(10,1.1f,.05f),seam,visual,Vector3.up*.06f,false).transform;
                    Material gly=Glow("ice",Art.Hex("ff8aff"),2.2f);
                    for(int i=0;i<3;i++)flairParts.Add(HumanoidRig.Part(visual,Vector3.up*1.5f,new Vector3(.1f,.28f,.1f),gly,false).transform);
                    flairLight=AddFlairLight(Art.Hex("ff6aff"),6,1.4f,TallyWalk);
                    break;}
                case EnemyKind.ShardHorror:{ // dorsal crystal crest → creature body
                    Transform body=crig? crig.transform.Find("root/body"):hr? hr.torso:null;
                    // The missing-body check happens inside this case; the break leaves the
                    // ShardHorror with no crest or light.
                    if(!body)break;
                    Material cr=Glow("ice",Art.Hex("c86aff"),1.6f);
                    // Seven shards are centred on i=3. They fan in z-rotation by 10 degrees each,
                    // from -30 to 30.
                    for(int i=0;i<7;i++)CharacterArt.Part("crystal_shard",body,new Vector3((i-3)*.13f,.35f+i%3*.14f,-.25f)*scale,new Vector3(.18f,.5f+i%3*.12f,.18f)*scale,cr,false).transform.localRotation=Quaternion.Euler(-35,0,(i-3)*10);
                    flairLight=AddFlairLight(Art.Hex("c86aff"),6,TallyWalk,2f*scale);
                    break;}
            }
        }
        private void BuildAurumParts(float scale){
            switch(kind){
                case EnemyKind.Totem:{var hex=Art.GlowMat("white",new Color(1.6f,.5f,.3f,.35f));
                    // This ring is parented to the enemy's root transform rather than to visual.
                    flairA=Art.MeshObject("totemReach",AuraFx.RingMesh(CrumbCap,8f,.08f),hex,transform,Vector3.up*.05f,false).transform;break;}
                case EnemyKind.ClockworkSentinel:{ // porthole face gear
                    MeshBuilder b=new MeshBuilder();b.Prism(Vector3.zero,.9f,.9f,.18f,10,0,true);
                    // Ten teeth sit on a unit circle at steps of π/5 (36°).
                    for(int i=0;i<10;i++){float a=i*Mathf.PI/5f;b.Box(new Vector3(Mathf.Cos(a)*1,.09f,Mathf.Sin(a)*1),new Vector3(.28f,.18f,.28f));}
                    // Scale is applied twice, to the gear's position and to its localScale. The
                    // 90° X rotation turns the gear to face along z.
                    var gear=Art.MeshObject("gear",b.Build("sentinelGear"),Art.Mat("metal",Art.Hex("e8b84a"),new Color(.4f,.28f,.06f)),visual,new Vector3(0,2.4f,-.7f)*scale,false);gear.transform.localRotation=Quaternion.Euler(90,0,0);gear.transform.localScale=Vector3.one*scale;flairA=gear.transform;
                    flairLight=AddFlairLight(Art.Hex("ffd34a"),6,TallyWalk,2);break;}
                case EnemyKind.SunPriest when hr:{ // halo
                    Material halo=Art.UnlitMat("white",new Color(2.2f,1.7f,.6f,.85f));
                    var hm=Art.MeshObject("halo",AuraFx.RingMesh(16,.42f,.07f),halo,hr.head,new Vector3(0,.25f,-.22f)*scale,false);hm.transform.localRotation=Quaternion.Euler(90,0,0);flairA=hm.transform;
                    flairLight=AddFlairLight(Art.Hex("ffe08a"),6,1.3f,2);break;}
                case EnemyKind.GildedLancer:
                    flairLight=AddFlairLight(Art.Hex("ffd34a"),4,.8f,1.4f);break;
                case EnemyKind.FoxSpirit when wr:{ // kitsune tails
                    // A rareId of Akane switches the colour and the tail count.
                    Material foxfire=LightGlow(rareId==RareId.Akane?Art.Hex("ff8ae0"):Art.Hex("ffb04a"),2.2f);
                    // There are 5 tails for Akane and 3 otherwise, centred on the middle index.
                    // With 5 tails, (i-2)×0.16 gives offsets from -0.32 to 0.32.
                    for(int i=0;i<(rareId==RareId.Akane?5:3);i++)flairParts.Add(HumanoidRig.Part(wr.body,new Vector3((i-(rareId==RareId.Akane?2:1))*.16f,.55f,-.6f-i*.06f)*flairScale,Vector3.one*.16f*flairScale,foxfire,false).transform);
                    flairLight=AddFlairLight(Art.Hex("ff9a3a"),5,1.1f,.9f);break;}
                case EnemyKind.MirrorMonk:{ // mirror ring
                    Material m=Art.UnlitMat("white",new Color(2.4f,2.2f,2.6f,.8f));
                    // The mirror ring starts at zero scale.
                    flairA=Art.MeshObject("mirrorRing",AuraFx.RingMesh(20,1.7f,.07f),m,visual,Vector3.up*.06f,false).transform;flairA.localScale=Vector3.zero;break;}
                case EnemyKind.BalloonBomber:{
                    var bm=new MeshBuilder().Tex(16);bm.Blob(Vector3.zero,new Vector3(.55f,.68f,.55f)*scale,91,.04f,false);
                    flairA=Art.MeshObject("balloon",bm.Build("carnivalBalloon"),Art.Mat("cloth",Art.Hex("ff4a6a"),new Color(.5f,.08f,.15f)),visual,new Vector3(0,2.6f,0)*scale,true).transform;
                    HumanoidRig.Part(flairA,new Vector3(0,0,0),new Vector3(1.04f,.18f,1.04f),Art.Mat("cloth",Art.Hex("fff0c8")),false);
                    HumanoidRig.Part(visual,new Vector3(0,1.85f,0)*scale,new Vector3(.02f,.75f,.02f)*scale,Art.Mat("white",Art.Hex("e8e0d0")),false);
                    break;}
                case EnemyKind.OrreryWarden:{ // orbiting planet things
                    Color[] cs={Art.Hex("ff9a5a"),Art.Hex("8ad8ff"),Art.Hex("ffe08a"),Art.Hex("c8a8ff")};
                    // An Astrolos gets four planets, others three. The colours are indexed by i%4,
                    // so each planet has its own colour.
                    int n=rareId==RareId.Astrolos?4:3;
                    for(int i=0;i<n;i++){var mb=new MeshBuilder();mb.Blob(Vector3.zero,Vector3.one*(.5f+i*.08f)*scale,60+i,.08f,false);
                        // Each planet gets its own mesh seed (60+i) and its own built mesh name.
                        // It is parented to the root transform one unit up.
                        var pm=Art.MeshObject("planet"+i,mb.Build("orreryPlanet"+i),Art.Mat("white",cs[i%4],cs[i%4]*1.4f),transform,Vector3.up,false).transform;flairParts.Add(pm);}
                    flairLight=AddFlairLight(Art.Hex("b8a8ff"),6,TallyWalk,1.6f);break;}
                case EnemyKind.Soulbinder when hr:{
                    // Three orbs are created together at height+0.3 and collected in flairParts.
                    Material orb=LightGlow(Art.Hex("5ff0e0"),2.4f);for(int h=0;h<3;h++)flairParts.Add(HumanoidRig.Part(visual,new Vector3(0,height+.3f,0),Vector3.one*.18f*scale,orb,false).transform);
                    flairLight=AddFlairLight(Art.Hex("5ff0e0"),5,TallyWalk,TallyWalk);break;}
                case EnemyKind.Banshee:
                    flairLight=AddFlairLight(Art.Hex("a8fff4"),4,.9f,1.4f);break;
                case EnemyKind.StoneGiant when hr&&hr.torso: // hollow-body lantern
                    Material eye=Glow("white",Art.Hex("ffb04a"),2.6f);
                    // R is at least 0.3. A radius of 1 gives 0.8, and a radius of 0.2 gives 0.3.
                    float R=Mathf.Max(.3f,radius*.8f);
                    // The point is computed in visual space, behind the body at two-thirds height,
                    // and then converted into torso-local space. This keeps the eye at the back
                    // even though it is parented to the torso.
                    flairA=HumanoidRig.Part(hr.torso,hr.torso.InverseTransformPoint(visual.TransformPoint(new Vector3(0,height*.66f,-R))),new Vector3(.34f,.34f,.04f)*scale,eye,false).transform;
                    flairA.localRotation=Quaternion.Euler(0,0,45);
                    HumanoidRig.Part(flairA,Vector3.zero,new Vector3(.5f,.5f,.6f),Glow("white",Art.Hex("fff0c0"),3),false);break;
            }
        }
        /// <summary>
        /// Creates a shadowless point light as a child of visual at local height y and returns it
        /// for the caller to store.
        /// </summary>
        private Light AddFlairLight(Color c,float range,float intensity,float y){
            var g=new GameObject("flairLight");g.transform.SetParent(visual,false);g.transform.localPosition=Vector3.up*y;
            var L=g.AddComponent<Light>();L.type=LightType.Point;L.color=c;L.range=range;L.intensity=intensity;L.shadows=LightShadows.None;return L;}
        void DriveCreatureAttack(){
            if(!crig)return;
            // When puppet is set, phase and time come from netCode and codeT instead of the local
            // st and t.
            int phase=puppet?netCode:(int)st;
            // The windup-to-recover flag changes only on a phase transition, so it holds for the
            // whole Recover phase that follows.
            if(phase!=creatureState){creatureRecoverFromWindup=phase==(int)S.Recover&&creatureState==(int)S.Windup;creatureState=phase;}
            float time=puppet?codeT:t;
            // Death or stun overrides every phase with the idle pose.
            if(dead||Stunned){crig.DriveAttack(CreatureAttackPhase.Idle,0);return;}
            if(phase==(int)S.Windup){crig.DriveAttack(CreatureAttackPhase.Windup,CoilProgress);return;}
            if(phase==(int)S.Lunge){crig.DriveAttack(CreatureAttackPhase.Active,0);return;}
            if(phase==(int)S.Recover){ // preserve any pre-hit delay; start visible release immediately post-hit.
                // A 0.1 s release runs only when Recover came directly from Windup. With
                // ShownRecoverTime 0.6, a time of 0.05 gives Active 0.5, and a time of 0.35 gives
                // Recover (0.25/0.5) = 0.5.
                float release=creatureRecoverFromWindup?.1f:0;
                if(time<release){crig.DriveAttack(CreatureAttackPhase.Active,time/release);return;}
                // The Max with 0.05 keeps the divisor positive when ShownRecoverTime is at or
                // below the release time.
                crig.DriveAttack(CreatureAttackPhase.Recover,(time-release)/Mathf.Max(.05f,ShownRecoverTime-release));return;}
            crig.DriveAttack(CreatureAttackPhase.Idle,0);
        }
        /// <summary>
        /// Converts a per-frame chance at 60 Hz into a per-second rate for the clock. Because of
        /// the short-circuit `&amp;&amp;`, budget is spent only when the clock is due.
        /// </summary>
        bool AmbientFx(ref CosmeticEmissionClock clock,float probabilityAt60Hz,float dt,int cost=1)=>
            clock.Due(probabilityAt60Hz*60f,dt)&&CosmeticFxBudget.TrySpend(Pos,cost);
    }
}
