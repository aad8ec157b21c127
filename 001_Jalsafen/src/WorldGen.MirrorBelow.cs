/*
 * Generation for two maps lives here: lode tile classes and lode set dressing, and the
 * Mirrormere's biome, zones and under-water scenery. It also builds the three-layer painted world
 * beneath other maps, inert mirrored copies of objects, and helpers that sample the sea. All
 * generated objects are parented to DynRoot. SetupMirror clears MirrorSurfaces, which NearMirror
 * then tests against. Reflect shares tinted materials through the reflectMats cache.
 * BuildPaintedBelow records the textures and materials it creates in paintedOwned and hands its
 * materials to a PaintedDepthFx.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
 public static partial class WorldGen
{
 static void ScatterLode()
 {
  ScatterLodeOriginals();
 }
 // 0 none, 1 track, 2 polish, 3 keystone, 4 plaza.
 static int LodeTile(Vector3 p)
 {
  // Unwalkable ground and anything inside a gate strip count as plaza before any floor check, so
  // these tests win over every floor code.
  if(!World.Walkable(p)||LodeGate.ContainsStrip(p)) return 4;
  int f=LodeFloorAt(p); if(f==7) return 3;
  // Floor code 0 or any point within 2 units of a road becomes polish; of the remaining floors,
  // only code 2 becomes track and all others become none.
  if(f==0||RoadDist(p)<2f) return 2;
  return f==2?1:0;
 }
 /// <summary>
 /// Order matters here: the occluder pass only sees machines already under DynRoot's "Lodestar
 /// machines" child when it runs.
 /// </summary>
 static void LodeFeatures()
 {
  LodeWorks.Spawn();
  LodeMachineOccluders();
  LodeWorldState.Attach(DynRoot);
  LodeSceneryFX.Attach(DynRoot);
 }
 static void LodeMachineOccluders()
 {
  // Without DynRoot or that child, no occluders are added.
  Transform machines=DynRoot?DynRoot.Find("Lodestar machines"):null;
  if(!machines) return;
  for(int i=0;i<machines.childCount;i++)
  {
   Transform t=machines.GetChild(i); if(!t.gameObject.activeInHierarchy) continue;
   string n=t.name.ToLowerInvariant();
   // Machines whose lowercase name contains any of these words are skipped; every other active
   // child gets an occluder of size 3.2.
   if(n.Contains("needle")||n.Contains("isle")||n.Contains("deck")||n.Contains("curtain")||
      n.Contains("shard")||n.Contains("sling")||n.Contains("chest")||n.Contains("plinth")) continue;
   LodeOccluder(t.gameObject,3.2f);
  }
 }
 public static bool NearMirror(Vector3 p)
 {
  // Each entry packs a circle: x and y hold the world x and z of the centre, and z holds the
  // radius.
  foreach(Vector3 m in MirrorSurfaces)
  {
   float dx=p.x-m.x, dz=p.z-m.y;
   // Squared distances are compared, so no square root is needed; a point exactly on the rim does
   // not count.
   if(dx*dx+dz*dz<m.z*m.z) return true;
  }
  return false;
 }
#region The Mirrormere
 static void SetupMirror()
 {
  World.MapName="Mirrormere";
  // The list is emptied before this map is set up, so circles from a previous map never leak into
  // NearMirror.
  MirrorSurfaces.Clear();
  Vector3 c=MapLayout.MirrorCamp;
  SetSafe(c,13f,false,"The Pilgrims' Pier");
  // Spawn sits 3 units in +z from the camp and the waystone 1.5 units in -z, both inside the
  // 13-unit safe circle.
  World.Spawn=c+new Vector3(0,0,3); World.Waystone=c+new Vector3(0,0,-1.5f);
  ArenaCenter=MapLayout.MirrorArena;
    Biome b=new Biome();
   b.ground=new[]{Art.Mat("g_salt"),Art.Mat("g_salt",Art.Hex("e6e0ea"),null,0.05f),
    Art.Mat("ashlar",Art.Hex("e6e2ee"),null,0.05f),Art.Mat("ashlar",Art.Hex("f6f2f8"),null,0.05f),
    Art.Mat("g_salt",Art.Hex("cfc6d6"),null,0.05f),
    Art.Mat("ice",Art.Hex("e4eef8"),new Color(0.18f,0.22f,0.3f),0.85f)};
   b.minimapBase=Art.Hex("dcd6da"); b.minimapDark=Art.Hex("cec8d0"); b.minimapPath=Art.Hex("b8b0c4");
   b.minimapPlaza=Art.Hex("ece6ee"); b.minimapShore=Art.Hex("c4bcc8");
   b.minimapIce=Art.Hex("e4eef8"); b.minimapLake=Art.Hex("9cc7e8"); b.minimapBorder=Art.Hex("6b5a88");
   b.treeBark=Art.Mat("bark",Art.Hex("f0ece8"),null,0.05f);
   b.treeLeaves=Art.Mat("foliage",Art.Hex("f0d4de"),null,0.05f);
   b.pineLeaves=Art.Mat("foliage",Art.Hex("e6d8e8"),null,0.05f);
   b.deadBark=Art.Mat("white",Art.Hex("ebe6ee"),null,0.05f);
   b.rock=Art.Mat("ice",Art.Hex("f2eef2"),new Color(0.07f,0.07f,0.09f),0.55f);
   b.cliff=Art.Mat("ice",Art.Hex("dcd4e4"),new Color(0.05f,0.05f,0.07f),0.55f);
   b.tuft=Art.Mat("ice",Art.Hex("f6f2f6"),new Color(0.16f,0.15f,0.2f),0.7f);
   b.treeDensity=0.0012f; b.pineChance=0;
   b.deadChance=1; b.crystals=true; b.crystalColor=MirrorSky;
   b.dust=new Color(0.97f,0.95f,0.98f,0.7f);
   B=b;
 {
  Vector3[] mz=MapLayout.MirrorZones;
    // The two integers on each zone chain end to start, 180 to 182, 182 to 184, and so on up to
    // 194; the throne zone uses 195 for both.
    World.Zones.Add(new Zone("The Salt Steps",mz[0],26,180,182,Art.Hex("ece4da")));
    World.Zones.Add(new Zone("Glasswright's Shore",mz[1],26,182,184,MirrorSky));
    World.Zones.Add(new Zone("The Drowned Belfry",mz[2],26,184,187,Art.Hex("b8a8d8")));
    World.Zones.Add(new Zone("Prism Fields",mz[3],26,187,190,MirrorGold));
    World.Zones.Add(new Zone("Hall of Echoes",mz[4],24,190,192,MirrorRose));
    World.Zones.Add(new Zone("The Mirror Gate",mz[5],24,192,194,Art.Hex("c8e8ff")));
    World.Zones.Add(new Zone("The Twofold Throne",ArenaCenter,22,195,195,Color.white));
 }
 }
 static void BuildMirrorBelow()
 {
  // The deep and the cloud quads extend 140 units past the world's half-size, so their edges lie
  // well beyond the playable area.
  float R=World.Half+140;
  // the painted sky deep: a banded vertical gradient with stepped clouds
  Texture2D skyo=Art.MakeTex("mirrorSky",512,512,(x,y)=>{
   float t=y/511f;
   Color sky=t<0.45f?Color.Lerp(Art.Hex("ffc2d4"),Art.Hex("bcd8ff"),t/0.45f)
     :Color.Lerp(Art.Hex("bcd8ff"),Art.Hex("8cc4ff"),(t-0.45f)/0.55f);
   // a soft apricot band low in the sky
   float gold=Mathf.Abs(t-0.2f); if(gold<0.12f) sky=Color.Lerp(sky,Art.Hex("ffe2b4"),Mathf.SmoothStep(0,1,1-gold/0.12f)*0.35f);
   float cd=Art.Fbm(x,y,7711,512,96,4);
   // Cloud cover is cut into quarter steps, so the point filter shows hard bands; for example,
   // cd=0.62 gives (0.1*5)=0.5, which stays 0.5.
   float cl=Mathf.Clamp01((cd-0.52f)*5); cl=Mathf.Floor(cl*4)/4;
   // Highlight comes from the difference between two offset noise samples, stepped into thirds.
   float wh=Mathf.Clamp01((Art.Fbm(x+6,y+9,7711,512,96,4)-cd)*12+0.5f); wh=Mathf.Floor(wh*3)/3;
   sky=Color.Lerp(sky,Color.Lerp(Art.Hex("e8e0f4"),Color.white,wh),cl*0.85f);
   return sky;});
  skyo.filterMode=FilterMode.Point; skyo.wrapMode=TextureWrapMode.Repeat;
  Material skyM=new Material(Art.Unlit); skyM.name="mirrorDeep";
  skyM.SetTexture("_BaseMap",skyo); skyM.mainTexture=skyo; skyM.SetColor("_BaseColor",Color.white);
  MeshBuilder mb=new MeshBuilder();
  // UVs run 0..2 over a 512 texture, so the painted sky repeats twice across the quad, as its wrap
  // mode is Repeat.
  mb.QuadUV(new Vector3(-R,0,-R),new Vector3(-R,0,R),new Vector3(R,0,R),new Vector3(R,0,-R),
   new Vector2(0,0),new Vector2(0,2),new Vector2(2,2),new Vector2(2,0));
  Art.MeshObject("MirrorDeep",mb.Build("mirrorDeep"),skyM,DynRoot,new Vector3(0,-36f,0),false);
  // a faint translucent film at the water surface
  float R2=World.Half+60;
  Material film=Art.UnlitMat("white",new Color(0.92f,0.95f,1f,0.16f),true,false,false);
  MeshBuilder fb=new MeshBuilder();
  fb.QuadUV(new Vector3(-R2,0,-R2),new Vector3(-R2,0,R2),new Vector3(R2,0,R2),new Vector3(R2,0,-R2),
   new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(1,0));
  Art.MeshObject("MirrorSurface",fb.Build("mirrorSurface"),film,DynRoot,new Vector3(0,MirrorSea,0),false);
  // cloud masses over the sea
  Texture2D cl=Art.MakeTex("mirrorClouds",128,128,(x,y)=>{
   float d=Art.Fbm(x,y,9113,128,32,3);
   // Alpha can only be 0, 0.133, 0.267 or 0.4, because the clamped value is floored into thirds
   // and then scaled by 0.4.
   float a=Mathf.Clamp01((d-0.58f)*4); a=Mathf.Floor(a*3)/3*0.4f; // hard-alpha flecks
   return new Color(1f,0.98f,1f,a);}); // white-pink cloud mass
  cl.filterMode=FilterMode.Point;
  Material cm=new Material(Art.Unlit); cm.name="mirrorClouds";
  cm.SetTexture("_BaseMap",cl); cm.mainTexture=cl; cm.SetColor("_BaseColor",Color.white);
  Art.MakeTransparent(cm,false);
  MeshBuilder cb=new MeshBuilder();
  cb.QuadUV(new Vector3(-R,0,-R),new Vector3(-R,0,R),new Vector3(R,0,R),new Vector3(R,0,-R),
   new Vector2(0,0),new Vector2(0,6),new Vector2(6,6),new Vector2(6,0));
  // The cloud quad sits at -32, four units above the deep at -36, so it draws as a separate layer
  // over it. MirrorSeaFx receives all three materials.
  MirrorSeaFx mfx=Art.MeshObject("MirrorClouds",cb.Build("mirrorClouds"),cm,DynRoot,new Vector3(0,-32f,0),false).AddComponent<MirrorSeaFx>();
  mfx.clouds=cm; mfx.deep=skyM; mfx.film=film;
  // salt skirts along the shallow water
  Material sk=Art.Mat("ice",Art.Hex("f2ecf0"),new Color(0.12f,0.1f,0.14f),0.7f);
  // This works out to CeilToInt(World.Half) cells per side.
  int w=Mathf.CeilToInt(World.Half*2f/2)/1;
  // Rows advance two cells at a time. The start column alternates between 0 and 1 every other row
  // (gz=0 starts at 0, gz=2 at 1, gz=4 at 0), which staggers the skirts.
  for(int gz=0;gz<w;gz+=2) for(int gx=gz/2%2;gx<w;gx+=2)
  {
   Vector3 p=CellCenter(gx,gz);
   // Skirts go only on water cells whose wild depth is at most 1, that is, the shallows.
   if(World.Walkable(p)||WildDepth(p)>1) continue;
   MeshBuilder m=new MeshBuilder().Tex(32); float h=0.8f+MapLayout.Noise(gx*0.7f,gz*0.7f,31)*1.6f;
   for(int i=0;i<3;i++){float a=i*2.1f+gx;
    // The three boxes shrink to h, 0.8h and 0.6h. Each is centred at -h/2, so the tallest box's
    // top meets the anchor and the clump hangs downward.
    m.Box(new Vector3(Mathf.Cos(a)*0.5f,-h*0.5f,Mathf.Sin(a)*0.5f),new Vector3(0.6f,h*(1-i*0.2f),0.6f),
     Quaternion.Euler(a*7,a*31,a*11));}
   // The yaw is derived from the cell; for example, gx=3 and gz=2 give (111+22)%360=133 degrees.
   Build(m,new[]{sk},p+Vector3.up*0.1f,(gx*37+gz*11)%360,"saltSkirt",false);
  }
 }
 // The painted world below a map: a deep, a living layer and a veil.
 static void BuildPaintedBelow(MapLayout.Wild wild)
 {
  // Elysium uses its own underworld when BuildElyBelow succeeds; if it returns false, Elysium
  // falls through to the generic painted world.
  if(World.Map==MapId.Elysium&&BuildElyBelow()){return;}
  int kind = wild==MapLayout.Wild.Lava?3:wild==MapLayout.Wild.Void?2
   :World.Map==MapId.StarweaveObservatory?1:0;
  // Each map gets a distinct seed, so maps that share a kind still paint different noise.
  int seed=5101+(int)World.Map*37;
  float top=kind==3?-7f:-30f, R=World.Half+(kind==3?70:140);
  Texture2D deep=Art.MakeTex("paintedDeep"+kind,512,512,(x,y)=>PaintDeep(kind,x,y,seed));
  Material deepM=new Material(Art.Unlit); deepM.name="paintedDeep"; deepM.SetTexture("_BaseMap",deep);
  deepM.mainTexture=deep; deepM.SetColor("_BaseColor",Color.white);
  // The deep texture repeats roughly once every 64 world units; for example, R=260 gives
  // 520/64=8.125, which rounds to 8 repeats.
  float tile=Mathf.Round(R*2f/64f); MeshBuilder db=new MeshBuilder();
  db.QuadUV(new Vector3(-R,0,-R),new Vector3(-R,0,R),new Vector3(R,0,R),new Vector3(R,0,-R),
   new Vector2(0,0),new Vector2(0,tile),new Vector2(tile,tile),new Vector2(tile,0));
  GameObject deepGo=Art.MeshObject("PaintedDeep",db.Build("paintedDeep"),deepM,DynRoot,new Vector3(0,top,0),false);
  ((Renderer)deepGo.GetComponent<MeshRenderer>()).receiveShadows=false;
  // The layer: one sparse paint of shafts/stars/motes/embers, over everything.
  Texture2D layer=Art.MakeTex("paintedLayer"+kind,128,128,(x,y)=>PaintLayer(kind,x,y,seed));
  Material layerM=new Material(Art.Unlit); layerM.name="paintedLayer"; layerM.SetTexture("_BaseMap",layer);
  layerM.mainTexture=layer; layerM.SetColor("_BaseColor",Color.white);
  bool alphaLayer = kind!=0;
  Art.MakeTransparent(layerM,alphaLayer);
  // Source blend 5 and destination blend 1 in Unity's BlendMode are SrcAlpha and One, so the
  // non-cloud layers add light instead of covering what is behind them.
  if (alphaLayer){ layerM.SetFloat("_SrcBlend",5); layerM.SetFloat("_DstBlend",1); }
  MeshBuilder lb=new MeshBuilder();
  // In the void, the layer covers only three quarters of the deep's extent; its texture repeats
  // about every 19.2 units.
  float horizon=R*(kind==2?0.75f:1f);
  float ltile=Mathf.Round(horizon*2f/19.2f);
  lb.QuadUV(new Vector3(-horizon,0,-horizon),new Vector3(-horizon,0,horizon),new Vector3(horizon,0,horizon),new Vector3(horizon,0,-horizon),
   new Vector2(0,0),new Vector2(0,ltile),new Vector2(ltile,ltile),new Vector2(ltile,0));
  // The lava layer floats only 0.2 above its crust, while other layers sit 5 units above the deep.
  GameObject layerGo=Art.MeshObject("PaintedLayer",lb.Build("paintedLayer"),layerM,DynRoot,new Vector3(0,top+(kind==3?0.2f:5f),0),false);
  ((Renderer)layerGo.GetComponent<MeshRenderer>()).receiveShadows=false;
  // The veil: a soft tinted fade over the depths.
  Color veilDay=kind==0?new Color(1f,0.965f,0.91f,0.26f):kind==1?new Color(0.17f,0.18f,0.42f,0.28f):kind==2?new Color(0.24f,0.11f,0.36f,0.28f):new Color(0.42f,0.2f,0.13f,0.2f);
  Material veil=Art.NewFadeMat("white",veilDay,false);
  float VR=World.Half+60; MeshBuilder vb=new MeshBuilder();
  vb.QuadUV(new Vector3(-VR,0,-VR),new Vector3(-VR,0,VR),new Vector3(VR,0,VR),new Vector3(VR,0,-VR),
   new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(1,0));
  GameObject veilGo=Art.MeshObject("DepthVeil",vb.Build("depthVeil"),veil,DynRoot,new Vector3(0,-1.2f,0),false);
  ((Renderer)veilGo.GetComponent<MeshRenderer>()).receiveShadows=false;
  paintedOwned.Add(deep); paintedOwned.Add(deepM); paintedOwned.Add(layer); paintedOwned.Add(layerM); paintedOwned.Add(veil);
  PaintedDepthFx fx=deepGo.AddComponent<PaintedDepthFx>();
  fx.kind=kind; fx.deep=deepM; fx.layer=layerM; fx.veil=veil;
  fx.layerR=layerGo.GetComponent<MeshRenderer>(); fx.veilDay=veilDay;
 }
// Pixels of the deep for each painted world.
 static Color PaintDeep(int kind,int x,int y,int seed)
 {
  // Seams appear only where the noise lies within 0.018 of 0.5, which gives thin contour lines
  // between plates; the plate shade is stepped into thirds.
  if(kind==3){ // the crust: plates, thin seams glowing in the gaps
   float d=Art.Fbm(x,y,seed,512,64,3);
   float gap=Mathf.Abs(d-0.5f);
   if(gap<0.018f) return CrustSeam;
   float shade=Mathf.Floor(Art.Fbm(x+31,y+17,seed+3,512,32,2)*3)/3f;
   return Color.Lerp(CrustDark,CrustLight,shade);
  }
  float cd=Art.Fbm(x,y,seed+50,512,256,2);
  // Noise below PoolAlpha gives zero brightness, and brightness reaches full strength 0.4 above
  // it.
  float bright=Mathf.Clamp01((cd-PoolAlpha)/0.4f);
  if(kind==0){
   Color cn=Color.Lerp(HeavenMid,HeavenHigh,bright*0.45f);
   float pool=Mathf.SmoothStep(0,1,Mathf.Clamp01((0.4f-bright)/0.4f));
   cn=Color.Lerp(cn,Color.Lerp(HeavenLow,HeavenGold,0.4f),pool*0.5f);
   float nd=Art.Fbm(x,y,seed,512,128,4);
   // This uses the same stepped-cloud recipe as the Mirrormere sky: coverage in quarters,
   // highlight in thirds, blended at up to 0.85.
   float cloud=Mathf.Floor(Mathf.Clamp01((nd-0.5f)*5)*4)/4f;
   if(cloud<=0) return cn;
   float th=Mathf.Floor(Mathf.Clamp01((Art.Fbm(x+6,y+9,seed,512,128,4)-nd)*12+0.5f)*3)/3f;
   return Color.Lerp(cn,Color.Lerp(HeavenCloud,Color.white,th),cloud*0.85f);
  }
  bool star=kind==1;
  Color low=Color.Lerp(star?StarLow:VoidLow,star?StarTop:VoidTop,PoolAlpha+0.5f*bright);
  float nebD=Art.Fbm(x,y,seed+11,512,128,3);
  float neb=Mathf.Floor(Mathf.Clamp01((nebD-0.45f)*3)*3)/3f;
  low=Color.Lerp(low,star?StarNebula:VoidNebula,neb*0.35f);
  // the sparse pixel star field
  if(Art.Hash(x,y,seed+29)>0.9965f) low=Color.Lerp(low,Art.Hash(x,y,seed+31)<0.6f?Color.white
   :(star?StarWarm:VoidStar),0.55f+0.45f*Art.Hash(x,y,seed+33));
  return low;
 }
// Pixels of the living layer for each painted world.
 static Color PaintLayer(int kind,int x,int y,int seed)
 {
  float grain=Art.Fbm(x,y,seed+101,128,32,3);
  switch(kind)
  {
   case 0: { // cloud masses
    float cl=Mathf.Floor(Mathf.Clamp01((grain-0.58f)*4)*3)/3f*0.45f;
    return new Color(1f,0.98f,0.96f,cl);
   }
   case 1: { // hard-alpha flecks
    float f=Mathf.Floor(Mathf.Clamp01((grain-0.6f)*4)*3)/3f*PoolAlpha;
    return new Color(0.62f,0.6f,1f,f);
   }
   case 2: { // falling stream rods in the void
    // Stripes follow the diagonal x+2y with a period of 32 pixels, bent by the grain. s is the
    // distance from the middle of each stripe.
    float s=Mathf.Abs(Mathf.Repeat((x+y*2f)/32f+grain*1.6f,1f)-0.5f);
    float fall=s<0.025f?0.5f:s<0.06f?0.22f:0f;
    // The mask is floored into halves, so each rod is hidden, at half strength or at full
    // strength.
    fall*=Mathf.Floor(Mathf.Clamp01((Art.Fbm(x,y,seed+7,128,64,2)-0.45f)*4)*2)/2f;
    // The tint is chosen once per 32×32 pixel block, so neighbouring rods share a colour.
    return Art.Hash(x/32,y/32,seed)<0.5f?new Color(1f,ShaftAlpha,1f,fall):new Color(0.56f,0.85f,1f,fall);
   }
   default: { // the crust: a heat shimmer
    float hz=Mathf.Abs(grain-0.5f);
    // Bands step down from the 0.5 contour: 0.85 at the core, then ShaftAlpha, then 0.16, and
    // nothing beyond 0.05 away.
    float sh=hz<0.014f?0.85f:hz<0.032f?ShaftAlpha:hz<0.05f?0.16f:0f;
    return hz<0.014f?new Color(1f,0.78f,0.45f,sh):new Color(1f,0.45f,0.14f,sh);
   }
  }
 }
 // A mirrored, inert duplicate of an object below the water plane.
 static GameObject Reflect(GameObject src)
 {
  if(!src) return null;
  GameObject m=UnityEngine.Object.Instantiate(src,DynRoot);
  m.name=src.name+"_reflection"; m.isStatic=false;
  Vector3 q=src.transform.position;
  // mirrored about the water plane
  m.transform.SetPositionAndRotation(
   new Vector3(q.x,(-0.7f)-q.y,q.z),src.transform.rotation);
  Vector3 ls=src.transform.lossyScale;
  // The source's world scale is written as local scale under DynRoot, with y negated to produce
  // the flip.
  m.transform.localScale=new Vector3(ls.x,-ls.y,ls.z); // world flip: negate the scale y
  // Object.Destroy takes effect at the end of the frame, so these components are still attached
  // when Reflect returns.
  foreach(Light l in m.GetComponentsInChildren<Light>(true)) UnityEngine.Object.Destroy(l);
  // inert: no behaviour of the copy runs
  foreach(MonoBehaviour mb in m.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.Destroy(mb);
  foreach(Renderer rr in m.GetComponentsInChildren<Renderer>(true))
  {
   rr.shadowCastingMode=ShadowCastingMode.Off;
   rr.receiveShadows=false;
   // sharedMaterials returns a copy of the array, so the edited array must be assigned back.
   Material[] shared=rr.sharedMaterials;
   for(int i=0;i<shared.Length;i++) shared[i]=ReflectMat(shared[i]);
   rr.sharedMaterials=shared;
  }
  return m;
 }
 // A mirrored material, cool-tinted, built once per distinct source and shared.
 static Material ReflectMat(Material m)
 {
  if(!m) return m;
  Material existing;
  // A cached material that has since been destroyed tests false in Unity, so it is rebuilt rather
  // than returned.
  if(reflectMats.TryGetValue(m,out existing)&&existing) return existing;
  Material cooled=new Material(m); cooled.name=m.name+"_mirror"; existing=cooled;
  if(existing.HasProperty("_BaseColor"))
  {
   Color c=existing.GetColor("_BaseColor");
   // Multiplying a Color by 0.92 scales alpha as well, so an opaque base colour of alpha 1 becomes
   // 0.92.
   existing.SetColor("_BaseColor",Color.Lerp(c,MirrorSky,0.22f)*0.92f);
  }
  if(existing.HasProperty("_EmissionColor"))
   existing.SetColor("_EmissionColor",existing.GetColor("_EmissionColor")*0.6f);
  reflectMats[m]=existing;
  return existing;
 }
 #endregion
 static bool ByTheSea(Vector3 p,float reach)
 {
  // The loop samples 12 bearings, 30 degrees apart, every 4 units out to reach. It returns true at
  // the first unwalkable sample, and it returns false without testing anything when reach is below
  // 4.
  for(int i=0;i<12;i++){
   float a=i*Mathf.PI/6; // twelve bearings
   for(float t=4;t<=reach;t+=4)
    if(!World.Walkable(p+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*t)) return true;
  }
  return false;
 }
 static Vector3 SeaPoint(int minDepth,int maxDepth)
 {
  float R=World.Half-6;
  // The method tries at most 40 random points within 6 units of the world edge, and accepts a
  // point only if it is unwalkable and its depth lies in the inclusive range.
  for(int i=0;i<40;i++)
  {
   Vector3 p=new Vector3(UnityEngine.Random.Range(-R,R),0,UnityEngine.Random.Range(-R,R));
   if(World.Walkable(p)) continue;
   int d=WildDepth(p);
   if(d>=minDepth&&d<=maxDepth) return p;
  }
  // If every try fails, the method returns the point (9999,0,9999), so callers must check for it.
  return new Vector3(9999,0,9999);
 }
}
}
