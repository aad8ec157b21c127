/*
 * Builds the ruin grove, the safe-zone camp and two themed landmarks (crystal hollow and obsidian
 * spires), along with the notice board and lamp props they use. Each piece is assembled in a
 * MeshBuilder, whose Sub index picks the slot in the material array later passed to Build. Some
 * pieces first try an Authored asset and fall back to the procedural mesh when that returns
 * nothing. Every placed piece then registers a footprint through World.AddBox or World.AddCircle,
 * and usually an Occlusion entry and a mapMarks entry. The builders share static state: Landmark,
 * mapMarks, pois and Unity's global Random sequence.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Jalsafen {
public static partial class WorldGen{

  static void NoticeBoard(Vector3 p,float yaw,Material wood){
    // Sub 0, 1 and 2 line up with the three materials given to Build below: wood, plaster notes
    // and the gold strip.
    var b=new MeshBuilder().Tex(32); b.Sub(0);
    // posts + backboard + roof
    b.Box(new Vector3(-0.9f,1f,0f),new Vector3(0.14f,2f,0.14f));
    b.Box(new Vector3( 0.9f,1f,0f),new Vector3(0.14f,2f,0.14f));
    b.Box(new Vector3(0,1.45f,0f),new Vector3(1.9f,1f,0.1f));
    b.Gable(new Vector3(0,2f,0f),2.2f,0.6f,0.4f,0.1f);
    // parchment notes pinned to the board
    b.Sub(1);
    // Notes step 0.32 across, from x=-0.65 to 0.63. Odd indices sit 0.18 higher, and the tilt runs
    // (i-2)*5, from -10° to +10°, so the middle note is upright. z=-0.07 places them just in front
    // of the 0.1-deep board.
    for(int i=0;i<5;i++) b.Box(new Vector3(-0.65f+i*0.32f,1.4f+(i%2)*0.18f,-0.07f),new Vector3(0.24f,0.3f,0.02f),Quaternion.Euler(0,0,(i-2)*5));
    // little gold pin strip
    b.Sub(2); b.Box(new Vector3(0,1.9f,-0.08f),new Vector3(0.5f,0.12f,0.02f));
    Build(b,new[]{wood,Art.Mat("plaster",Art.Hex("f0e6c8"),null,0.05f),Art.Mat("white",Art.Hex("ffd34a"),new Color(.6f,.45f,.1f))},p,yaw,"noticeBoard");
    // Only the posts and board get a footprint, a 2 by 0.3 box turned by the same yaw as the mesh.
    World.AddBox(p,new Vector2(2f,0.3f),yaw);
    mapMarks.Add(new Vector4(p.x,p.z,0.8f,7));
  }

  static void Lamp(Vector3 p,bool post){
    var b=new MeshBuilder().Tex(32); b.Sub(0);
    // The post flag only changes the shaft height. The lantern box, cap and light all follow h.
    float h=post?2.6f:2.2f;
    b.Prism(Vector3.zero,0.12f,0.1f,h,4,Mathf.PI/4,true);
    b.Box(new Vector3(0,h+0.05f,0),new Vector3(0.5f,0.1f,0.5f));
    b.Sub(1); b.Box(new Vector3(0,h+0.35f,0),new Vector3(0.32f,0.45f,0.32f));
    Build(b,new[]{Art.Mat("metal",Art.Hex("3a3a44")),Art.Mat("white",Art.Hex("ffcf7a"),new Color(2.2f,1.3f,.5f))},p,0,"lamp");
    // The light sits at h+0.4, inside the lantern box centred at h+0.35, so it rises and falls
    // with the post height.
    AddLight(p+Vector3.up*(h+0.4f),Art.Hex("ffb35a"),10.5f,Root,true); World.AddCircle(p,0.2f);
  }

  // --- ruin grove landmark: authored pillars, broken walls and a central arch ---
  static void BuildRuins(){
    // BuildRuins overwrites Landmark, as do the themed builders, so whichever runs last sets it.
    Landmark=ruinsCenter;
    var brick=Art.Mat("brick",Art.Hex("cfc6b6")); int pillarVariant=0;
    // ring of crumbled pillars: some tall, some broken low
    for(int i=0;i<16;i++){
      // Pillar angle divides the index by the pillar count, so the 16 pillars spread evenly around
      // a full turn. Distance cycles 10, 14, 18 m by index, with ±1 m jitter.
      float a=i/16f*Mathf.PI*2, d=10+i%3*4+Random.Range(-1f,1f);
      Vector3 p=ruinsCenter+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*d;
      var b=new MeshBuilder().Tex(32);
      float h=Random.Range(1.2f,5.5f);
      // The pillar index is passed where other Prism calls pass an angle, which varies each
      // pillar's facet orientation.
      b.Prism(Vector3.zero,0.75f,0.65f,h,6,i,true);
      b.Box(new Vector3(0,0.2f,0),new Vector3(1.8f,0.4f,1.8f));                 // plinth
      // Only pillars taller than 4.2 m, out of the 1.2–5.5 m range, get a capital.
      if(h>4.2f) b.Box(new Vector3(0,h+0.2f,0),new Vector3(1.6f,0.4f,1.6f));   // capital
      float yaw=Random.value*360;
      int variant=pillarVariant++%3;
      // The authored pillar is scaled vertically to the rolled height plus the plinth. The divisor
      // is 3.4, 3.95 or 4.5 by variant. For example, h=3 with variant 0 gives 3.4/3.4=1, and h=5.5
      // with variant 2 gives 5.9/4.5≈1.31.
      var pillar=Authored($"env_ruin_pillar_{variant}",new[]{brick},p,yaw,new Vector3(1f,(h+0.4f)/(3.4f+variant*0.55f),1f));
      // The procedural mesh b is always built but is only used when no authored pillar is
      // returned.
      if(!pillar) pillar=Build(b,new[]{brick},p,yaw,"pillar");
      // The height h+0.7 clears a capital top at h+0.4.
      Occlusion.Register(pillar,h+0.7f,0.9f);
      World.AddCircle(p,0.85f);
      mapMarks.Add(new Vector4(p.x,p.z,0.9f,6));
    }
    // a few broken walls as cover lines
    for(int i=0;i<6;i++){
      Vector3 p=ruinsCenter+new Vector3(Random.Range(-16f,16f),0,Random.Range(-16f,16f));
      // Spots within 6 m of the centre are dropped rather than re-rolled, so fewer than six walls
      // can appear.
      if((p-ruinsCenter).magnitude<6f) continue;
      var b=new MeshBuilder().Tex(32);
      float w=Random.Range(3f,7f);
      b.Box(new Vector3(0,1.1f,0),new Vector3(w,2.2f,0.9f));
      // Merlons sit every 1.1 m from 0.5 m inside the left edge. For w=3, x is -1.0, 0.1 and 1.2,
      // and the next step at 2.3 fails x<1.5. Each merlon rises by a random 0–0.8 m.
      for(float x=-w/2+0.5f;x<w/2;x+=1.1f) b.Box(new Vector3(x,2.2f+Random.Range(0f,0.8f),0),new Vector3(0.8f,0.9f,0.9f));
      float yaw=Random.value*180;
      Build(b,new[]{brick},p,yaw,"ruinwall");
      World.AddBox(p,new Vector2(w,0.9f),yaw);
      mapMarks.Add(new Vector4(p.x,p.z,w*0.4f,6));
    }
    // central arch — the map landmark
    var ab=new MeshBuilder().Tex(32);
    ab.Box(new Vector3(-2.4f,2.5f,0),new Vector3(1.2f,5,1.2f));
    ab.Box(new Vector3( 2.4f,1.6f,0),new Vector3(1.2f,3.2f,1.2f));
    ab.Box(new Vector3(-0.6f,5.3f,0),new Vector3(4.2f,0.9f,1.2f),Quaternion.Euler(0,0,-8));
    var arch=Authored("env_ruin_arch",new[]{brick},ruinsCenter,30f);
    if(!arch) arch=Build(ab,new[]{brick},ruinsCenter,30f,"arch");
    Occlusion.Register(arch,5.5f,3f);
    RuinShards.Create(ruinsCenter);
    // The pier offsets are turned by the arch's 30° yaw so the two colliders sit under the piers
    // and the opening between them stays walkable.
    World.AddBox(ruinsCenter+Quaternion.Euler(0,30,0)*new Vector3(-2.4f,0,0),new Vector2(1.2f,1.2f),30f);
    World.AddBox(ruinsCenter+Quaternion.Euler(0,30,0)*new Vector3( 2.4f,0,0),new Vector2(1.2f,1.2f),30f);
  }

  // safe-zone palisade ring with a gap, campfire, log seats, tents
  static void BuildCamp(Vector3 c,bool volcanic){
    // The palisade radius is the safe-zone half size. The lamps, map mark and poi below reuse it.
    float r=World.SafeHalf;
    bool aurum=World.Map==MapId.AurumSanctum, mirror=World.Map==MapId.Mirrormere,
         amber=World.Map==MapId.Amberhold, lodestar=World.Map==MapId.LodestarReaches,
         elysium=World.Map==MapId.Elysium;
    // The volcanic flag is tested first, so it overrides every map-specific material.
    Material wood=volcanic?B.cliff:elysium?Art.Mat("white",Art.Hex("f2ead8")):lodestar?Art.Mat("metal",Art.Hex("3a4048")):amber?Art.Mat("wax",Art.Hex("e8c070")):mirror?Art.Mat("ashlar",Art.Hex("efe9e6")):aurum?Art.Mat("plaster",Art.Hex("ece4d4")):World.Map==MapId.StarfallWastes?Art.Mat("rock",Art.Hex("b8a8d0")):World.Map==MapId.GloomrootHollow?Art.Mat("bark",Art.Hex("6a9a88")):Art.Mat("wood",Art.Hex("a08870"));
    // The default glow is bronze tinted 18% toward the region colour.
    Material glow=elysium?Art.Mat("white",Art.Hex("c8fbff"),new Color(.5f,.9f,.95f)):lodestar?Art.Mat("white",Art.Hex("ffb440"),new Color(2,1.1f,.25f)):amber?Art.Mat("white",Art.Hex("ffc060"),new Color(1.8f,.9f,.18f)):mirror?Art.Mat("ice",Art.Hex("dcecff"),new Color(.55f,.7f,.95f),.9f):aurum?Art.Mat("metal",Art.Hex("e8b84a"),new Color(.35f,.24f,.05f)):Art.Metal("bronze",Color.Lerp(Art.Hex("e4c8a0"),Regions.Meta(World.Map).color,.18f));
    // posts around, leaving a gap at +z
    for(int i=0;i<34;i++){
      float a=i/34f*Mathf.PI*2;
      // Posts are about 10.59° apart. i=8 (84.7°) and i=9 (95.3°) fall within 14° of 90° and are
      // skipped, while i=7 and i=10 (each 15.9° off) remain, leaving 32 posts.
      if(Mathf.Abs(Mathf.DeltaAngle(a*Mathf.Rad2Deg,90f))<14f)continue; // gap facing +z
      Vector3 p=c+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*r;
      var b=new MeshBuilder().Tex(32);
      // On the four themed maps only even indices get a post, which is 16 of the 32. Other maps
      // use all 32.
      if(!(aurum||mirror||amber||lodestar)||i%2==0){
        // Volcanic rocks are checked before the themed branches and use the seed 300+i, so each
        // post gets a distinct blob.
        if(volcanic) b.Blob(new Vector3(0,1.4f,0),new Vector3(0.9f,1.6f,0.9f),300+i);
        else if(aurum){ // colonnade of golden columns
          b.Sub(0);b.Prism(Vector3.zero,ShaftAlpha,0.38f,3f,8,0f,true);b.Box(new Vector3(0,0.12f,0),new Vector3(1,0.24f,1));
          b.Sub(1);b.Box(new Vector3(0,3.15f,0),new Vector3(1f,0.3f,1));
        }else if(amber){ // wax honeycomb posts
          b.Sub(0);b.Prism(Vector3.zero,0.5f,0.44f,2.4f,6,0,true);b.Prism(new Vector3(0,0.6f,0),0.54f,0.54f,0.12f,6,0,true);b.Prism(new Vector3(0,2.4f,0),0.5f,0.5f,0.12f,6,0,true);
          b.Sub(1);b.Prism(new Vector3(0,2.52f,0),0.26f,0.3f,0.36f,6,0,true);b.Prism(new Vector3(0,2.88f,0),0.3f,0f,0.3f,6,0,true);
        }else if(lodestar){ // mooring bollards
          b.Sub(0);b.Prism(Vector3.zero,ShaftAlpha,0.34f,2.2f,8,0,true);b.Prism(new Vector3(0,2.2f,0),0.5f,0.5f,0.16f,8,0,true);b.Box(new Vector3(0,1.2f,0),new Vector3(0.95f,0.14f,0.95f));
          b.Sub(1);b.Box(new Vector3(0,2.62f,0),new Vector3(0.34f,0.44f,0.34f));
        }else if(mirror){ // crystal salt obelisks
          b.Sub(0);b.Prism(Vector3.zero,0.4f,0.24f,2.7f,6,0,true);b.Box(new Vector3(0,0.1f,0),new Vector3(0.9f,0.2f,0.9f));b.Prism(new Vector3(0,3.2f,0),0.22f,0,0.55f,6,0,true);
          b.Sub(1);b.Prism(new Vector3(0,2.7f,0),0.2f,0.22f,0.5f,6,0,true);
        }else {
          b.Prism(Vector3.zero,0.35f,0.3f,2.8f+i%3*0.3f,5,i,true);
          b.Prism(new Vector3(0,2.8f+i%3*0.3f,0),0.3f,0f,0.5f,5,i,true);
        }
        // Themed posts are unrotated, and plain posts get a random yaw.
        float yaw=(aurum||mirror||amber||lodestar)?0:Random.value*360;
        // Authored posts are only tried for Lodestar and the non-themed maps.
        var p2=(aurum||mirror||amber)?null:Authored("env_camp_post_"+ArtTheme(World.Map),new[]{wood,glow},p,yaw);
        // Themed meshes use Sub 0 and 1 and so get both materials. The plain palisade mesh uses
        // only wood.
        if(!p2) p2=Build(b,(aurum||mirror||amber||lodestar)?new[]{wood,glow}:new[]{wood},p,yaw,aurum?"aurumColumn":mirror?"saltObelisk":amber?"waxPost":lodestar?"mooringPost":"palisade");
        Occlusion.Register(p2,3.4f,0.65f);
        World.AddCircle(p,0.6f);
      }
    }
    // campfire
    Vector3 f=c+new Vector3(-4,0,2);
    var fb=new MeshBuilder().Tex(32);
    // Eight stones, 45° apart on a 0.8 m ring, with seeds 400–407. Two logs crossed at 30° and
    // -40° fill the middle.
    for(int i=0;i<8;i++){float a=i*Mathf.PI*2/8;fb.Blob(new Vector3(Mathf.Cos(a),0.15f,Mathf.Sin(a))*0.8f,Vector3.one*0.25f,400+i);}
    fb.Box(new Vector3(0,0.2f,0),new Vector3(1,0.15f,0.15f),Quaternion.Euler(0,30,0));
    fb.Box(new Vector3(0,0.25f,0),new Vector3(1,0.15f,0.15f),Quaternion.Euler(0,-40,0));
    Build(fb,new[]{Art.Mat("rock")},f,0,"campfire");
    World.AddCircle(f,0.9f);
    // campfire embers, sharing the object with its flickering light
    var emberObj=new GameObject("Campfire"); emberObj.transform.SetParent(DynRoot,false); emberObj.transform.position=f;
    var embers=emberObj.AddComponent<AmbientEmitter>(); embers.kind=1; embers.radius=0.35f; embers.rate=30f;
    // The intensity is set after AddLight returns, replacing whatever it chose.
    Light fl=AddLight(f+Vector3.up*1.2f,Art.Hex("ff9a4a"),12f,DynRoot,false);fl.intensity=2.6f;
    var flick=emberObj.AddComponent<Flicker>();flick.l=fl;
    // tent colours
    var beds=lodestar?new[]{Art.Hex("c8a878"),Art.Hex("8a6a48")}:amber?new[]{Art.Hex("f4e2b0"),Art.Hex("d88a1c")}:aurum?new[]{Art.Hex("f0e8d8"),Art.Hex("3fb8b0")}:mirror?new[]{Art.Hex("f2ece6"),Art.Hex("d8a8bc")}:new[]{Color.Lerp(Regions.Meta(World.Map).color,Art.Hex("4a4a55"),.6f),Color.Lerp(Regions.Meta(World.Map).color2,Art.Hex("5a4a40"),.65f)};
    Vector3[]spots={c+new Vector3(5,0,3),c+new Vector3(6,0,-4),c+new Vector3(-6,0,-5)};
    bool cold=World.Map==MapId.Frostfang||World.Map==MapId.WyrmspinePeaks;
    var fabric=Art.Mat("wood",Art.Hex("6e5238"));
    var inner=Art.Mat("white",Art.Hex("eef4ff"),new Color(.06f,.08f,.11f));
    for(int i=0;i<spots.Length;i++){
      var t=new MeshBuilder().Tex(16);
      // campsites reuse the existing gable-tent footprint: 3.2 x 2.6m, ridge along x.
      const float hw=1.7f, wallH=1.4f;
      t.Sub(0); t.Gable(Vector3.zero,3.2f,2.6f,2.1f,0.1f);
      t.Sub(1);
      // A flat triangle just beyond the +x end, drawn in the darker cloth of slot 1.
      t.Tri(new Vector3(hw+0.03f,0f,-0.55f),new Vector3(hw+0.03f,1.35f,0f),new Vector3(hw+0.03f,0f,0.55f));
      t.Sub(2); t.Box(new Vector3(0,wallH+0.72f,0),new Vector3(4.1f,0.09f,0.09f));
      // Four poles cross in pairs above each ridge end, at x=±(hw+0.06), leaning ±24° about x.
      for(int sx=-1;sx<=1;sx+=2)for(int sz=-1;sz<=1;sz+=2)
        t.Box(new Vector3(sx*(hw+0.06f),wallH+0.82f,sz*0.12f),new Vector3(0.08f,0.62f,0.08f),Quaternion.Euler(sz*24f,0,0));
      // The list order matches Sub 0–2. The lining is appended as slot 3 only in the cold branch,
      // the only place Sub(3) is used.
      var fabricMats=new List<Material>{Art.Mat("cloth",beds[i%2]),Art.Mat("cloth",Color.Lerp(beds[i%2],Color.black,.55f)),fabric};
      if(cold){
        t.Sub(3);
        // For each slope side s=±1, a lining quad runs from 45% of the way between the eave and
        // the ridge up to the ridge. It is nudged 0.05 along o and spans x=±1.65.
        for(int s=-1;s<=1;s+=2){
          var e=new Vector3(0,0,s*wallH);
          var p=new Vector3(0,wallH+0.7f,0);
          var o=new Vector3(0,wallH,s*2.1f).normalized*0.05f;
          var m=Vector3.Lerp(e,p,0.45f)+o;
          var q=p+o+Vector3.up*0.02f;
          var l=new Vector3(-hw+0.05f,0,0);
          var rt=new Vector3(hw-0.05f,0,0);
          // The vertex order is reversed on the -z side, which mirrors the winding so both quads
          // face the same way relative to their own slope.
          if(s<0)t.Quad(l+m,l+q,rt+q,rt+m); else t.Quad(rt+m,rt+q,l+q,l+m);
        }
        fabricMats.Add(inner);
      }
      // The tents are turned 0°, 70° and 140°, with matching footprint boxes.
      Build(t,fabricMats.ToArray(),spots[i],i*70,"tent");
      World.AddBox(spots[i],new Vector2(3.2f,2.6f),i*70);
    }
    // log seats around fire
    for(int i=0;i<3;i++){
      // Seat angles are 0.5, 2.7 and 4.9 rad (about 126° apart), on a 1.9 m ring around the fire.
      float a=i*2.2f+0.5f;
      Vector3 p=f+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*1.9f;
      // The prism runs from -0.7 to 0.7 so it is centred on its origin, which lets the roll below
      // lay it flat without shifting it.
      var b=new MeshBuilder().Tex(16);b.Prism(new Vector3(0,-0.7f,0),0.22f,0.22f,1.4f,6,0,true);
      var logObj=Build(b,new[]{Art.Mat("bark",Art.Hex("6a4e36"))},p,a*Mathf.Rad2Deg+90,"logSeat");
      // This overrides the transform set by Build: the 90° roll lays the log on its side, and the
      // 0.22 lift equals its radius, so it rests on the ground.
      logObj.transform.rotation=Quaternion.Euler(0,a*Mathf.Rad2Deg+90,90);logObj.transform.position=p+Vector3.up*0.22f;
      World.AddCircle(p,0.45f);
    }
    // crates/barrels
    for(int i=0;i<6;i++){
      Vector3 p=c+new Vector3(Random.Range(-8f,8f),0,Random.Range(-8f,8f));
      // Rejected spots are not retried, so up to six props appear, alternating in the Barrel flag.
      if((p-c).magnitude<4||World.Blocked(p,0.8f))continue;
      Barrel(p,Art.Mat("wood"),i%2==0);
    }
    // lamps at gap corners
    for(int i=-1;i<=1;i+=2) Lamp(c+new Vector3(i*3.2f,0,r-0.5f),true);
    pois.Add(new Vector3(c.x,r+4,c.z));
    mapMarks.Add(new Vector4(c.x,c.z,r,9));
  }

  // === THEMATIC LANDMARKS ===
  static void BuildCrystalHollow(Vector3 c){
    Landmark=c;
    var ice=Art.Mat("ice",Color.white,new Color(.4f,1f,1.6f),0.6f);
    // Rejected spots use up an iteration, so n is an upper bound on the crystal count.
    int n=26;
    for(int i=0;i<n;i++){
      Vector2 off=Random.insideUnitCircle*18f; Vector3 p=c+new Vector3(off.x,0,off.y);
      if(World.Blocked(p,1.2f))continue;
      float s=Random.Range(0.9f,2.2f);
      // Crystal meshes cycle by attempt index. The scale s also sizes the collider and the map
      // mark.
      Place(crystalMeshes[i%crystalMeshes.Length],new[]{ice},p,Random.value*360,s);
      World.AddCircle(p,0.45f*s);
      mapMarks.Add(new Vector4(p.x,p.z,0.6f*s,8));
      // Lights go on indices 0, 5, 10, 15, 20 and 25 when those spots are not blocked, so at most
      // six.
      if(i%5==0) AddLight(p+Vector3.up*1.5f,Art.Hex("8fe0ff"),7,Root,false).intensity=1.6f;
    }
    var motes=new GameObject("HollowMotes"); motes.transform.SetParent(DynRoot,false); motes.transform.position=c;
    // The motes cover ArenaR around the hollow centre.
    var m=motes.AddComponent<AmbientEmitter>(); m.kind=2; m.radius=ArenaR; m.rate=12; m.color=Art.Hex("8fe0ff");
    RuinShards.Create(c,Art.Mat("ice",Color.white,new Color(.3f,.7f,1.1f),.6f),Art.Mat("white",Art.Hex("bff4ff"),new Color(.5f,1.4f,2f)),Art.Hex("8fe0ff"),5.5f);
  }

  static void BuildObsidianSpires(Vector3 c){
    Landmark=c;
    var ob=Art.Mat("obsidian",Color.white,new Color(.5f,.12f,.03f));
    for(int i=0;i<18;i++){
      Vector2 off=Random.insideUnitCircle*18f; Vector3 p=c+new Vector3(off.x,0,off.y);
      if(World.Blocked(p,1.5f))continue;
      var b=new MeshBuilder().Tex(32);
      float h=Random.Range(2.5f,6f);
      // The main spire tapers to 0.05. A half-height shard is added at the offset (0.7, 0, 0.3).
      b.Prism(Vector3.zero,Random.Range(0.6f,1.1f),0.05f,h,5,Random.value*3,true); // jagged spire
      b.Prism(new Vector3(0.7f,0,0.3f),0.4f,0.03f,h*0.5f,4,0,true); // secondary shard
      float spireYaw=Random.value*360;
      // The authored spire is scaled by h/5.1, so h=5.1 keeps its native height.
      var spire=Authored("env_focal_ember_spire",new[]{ob},p,spireYaw,new Vector3(1f,h/5.1f,1f));
      if(!spire) spire=Build(b,new[]{ob},p,spireYaw,"spire");
      Occlusion.Register(spire,h+0.3f,1.1f);
      World.AddCircle(p,0.9f);
      mapMarks.Add(new Vector4(p.x,p.z,1,6));
    }
    RuinShards.Create(c,Art.Mat("obsidian",Color.white,new Color(.35f,.08f,.02f),.05f),Art.Mat("white",Art.Hex("ffb04a"),new Color(2.6f,.9f,.15f)),Art.Hex("ff8a3a"),7);
    var emb=new GameObject("SpireEmbers"); emb.transform.SetParent(DynRoot,false); emb.transform.position=c;
    var e=emb.AddComponent<AmbientEmitter>(); e.kind=0; e.radius=12; e.rate=10;
  }
}
}
