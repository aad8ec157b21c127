using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Jalsafen {
public static partial class WorldGen {
  /* Ely below: two painted back layers give the hole its depth, each with a day and a night material,
     under a depth veil. */
  static bool BuildElyBelow() {
    // Returns false without building anything when QaElyToy.On is set or there is no elyCls grid.
    // The flag is set before any building, so every later call returns true at once and the layers
    // are made only once.
    if (QaElyToy.On || elyCls == null) return false;
    if (elyBelowBuilt) return true; elyBelowBuilt = true;
    // S is the half-size of both back quads, 140 units beyond World.Half. E is how many times the
    // day texture repeats across the full width of 2S, one repeat per 64 units. For example,
    // World.Half of 200 gives S=340 and E=round(680/64)=11.
    float S = World.Half+140;
    float E = Mathf.Round(S*2/64f);
    var eMat=new Material(Art.Unlit); eMat.name="elyBelowDay"; Texture2D dayTex=Art.Tex("ely_below_day"); eMat.SetTexture("_BaseMap",dayTex); eMat.mainTexture=dayTex; eMat.SetColor("_BaseColor",Color.white);
    // The night copy starts with a base alpha of 0, so it draws nothing until its alpha is raised.
    // It is handed to ElyWorld.Below. Queue 2999 sorts it just before the standard transparent
    // queue of 3000.
    var eNT=new Material(Art.Unlit); eNT.name="elyBelowNight"; Texture2D nightTex=Art.Tex("ely_below_night"); eNT.SetTexture("_BaseMap",nightTex); eNT.mainTexture=nightTex; eNT.SetColor("_BaseColor",new Color(1,1,1,0)); Art.MakeTransparent(eNT,false); eNT.renderQueue=2999;
    var eMb=new MeshBuilder(); eMb.QuadUV(new Vector3(-S,0,-S),new Vector3(-S,0,S),new Vector3(S,0,S),new Vector3(S,0,-S),new Vector2(0,0),new Vector2(0,E),new Vector2(E,E),new Vector2(E,0));
    var eMesh=eMb.Build("elyBelow");
    // Both objects share one mesh. The night quad sits 0.05 above the day quad so the two surfaces
    // do not coincide.
    var eGo=Art.MeshObject("PaintedDeep",eMesh,eMat,DynRoot,new Vector3(0,-30,0),false); var eGoN=Art.MeshObject("PaintedDeepNight",eMesh,eNT,DynRoot,new Vector3(0,-29.95f,0),false);
    eGo.GetComponent<MeshRenderer>().receiveShadows=false; eGoN.GetComponent<MeshRenderer>().receiveShadows=false;
    // The second layer covers the same area but repeats every 19.2 units, so its pattern is finer
    // than the deep layer's 64. For S=340 that gives E2=round(680/19.2)=35.
    float S2=S; float E2=Mathf.Round(S2*2/19.2f);
    var eMb2=new MeshBuilder(); eMb2.QuadUV(new Vector3(-S2,0,-S2),new Vector3(-S2,0,S2),new Vector3(S2,0,S2),new Vector3(S2,0,-S2),new Vector2(0,0),new Vector2(0,E2),new Vector2(E2,E2),new Vector2(E2,0));
    var eMesh2=eMb2.Build("elyBelowLayer");
    var eMat2=new Material(Art.Unlit); eMat2.name="elyBelowLayer"; Texture2D layerTex=Art.Tex("ely_below_layer2"); eMat2.SetTexture("_BaseMap",layerTex); eMat2.mainTexture=layerTex; eMat2.SetColor("_BaseColor",Color.white); Art.MakeTransparent(eMat2,false);
    // A _SrcBlend value of 5 is UnityEngine.Rendering.BlendMode.SrcAlpha, which weights this layer
    // by its own alpha as it blends.
    var eNM2=new Material(Art.Unlit); eNM2.name="elyBelowLayerNight"; Texture2D nightLayerTex=Art.Tex("ely_below_layer2_night"); eNM2.SetTexture("_BaseMap",nightLayerTex); eNM2.mainTexture=nightLayerTex; eNM2.SetColor("_BaseColor",new Color(1,1,1,0)); Art.MakeTransparent(eNM2,true); eNM2.SetFloat("_SrcBlend",5f);
    var eLo=Art.MeshObject("PaintedLayer",eMesh2,eMat2,DynRoot,new Vector3(0,-25,0),false); var eLoN=Art.MeshObject("PaintedLayerNight",eMesh2,eNM2,DynRoot,new Vector3(0,-24.95f,0),false);
    eLo.GetComponent<MeshRenderer>().receiveShadows=false; eLoN.GetComponent<MeshRenderer>().receiveShadows=false;
    // The depth veil over all of it.
    var veilMat=Art.NewFadeMat("white",new Color(1f,0.965f,0.91f,0.22f),false);
    // The veil is smaller than the back layers (World.Half+60) and uses 0..1 UVs, so its texture
    // is stretched once rather than tiled. It sits at -1.2, far above the layers at -25 and -30.
    float veilHalf=World.Half+60f; var vMb=new MeshBuilder(); vMb.QuadUV(new Vector3(-veilHalf,0,-veilHalf),new Vector3(-veilHalf,0,veilHalf),new Vector3(veilHalf,0,veilHalf),new Vector3(veilHalf,0,-veilHalf),new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(1,0));
    var veilGo=Art.MeshObject("DepthVeil",vMb.Build("elyDepthVeil"),veilMat,DynRoot,new Vector3(0,-1.2f,0),false); veilGo.GetComponent<MeshRenderer>().receiveShadows=false;
    // All five materials made here are added to paintedOwned.
    paintedOwned.Add(eMat); paintedOwned.Add(eNT); paintedOwned.Add(eMat2); paintedOwned.Add(eNM2); paintedOwned.Add(veilMat);
    // ElyWorld.Below gets the three materials whose colour can vary (both night materials and the
    // day layer), the layer renderers and the veil. The deep day material is not passed.
    ElyWorld.Below(eNT,eMat2,eNM2,eLo.GetComponent<MeshRenderer>(),eLoN.GetComponent<MeshRenderer>(),veilMat);
    // drifting motes in the down: the below's own life.
    var mgo=new GameObject("BelowMotes"); mgo.transform.SetParent(DynRoot,false); mgo.transform.position=new Vector3(0,-29,0);
    // EnvLook.On("motes") chooses between two setups: kind 4 at rate 8, or kind 3 at rate 30. Both
    // use a radius of 60 and holesOnly.
    var em=mgo.AddComponent<AmbientEmitter>(); em.kind= EnvLook.On("motes")?(byte)4:(byte)3; em.radius=60; em.rate= EnvLook.On("motes")? 8f:30f; em.holesOnly=true;
    em.color=Art.Hex("fff4d0");
    return true; }

  /* ===================== ELY'S GROVE ===================== */
  struct Round { public int from,to; public Vector3 a,b; }
  /// <summary>
  /// The kind is clamped before indexing, so 7 reads GroveHex[4] and -1 reads GroveHex[0]. Only the
  /// first hex of the entry is used.
  /// </summary>
  public static Color GroveLeaf(int kind){return Art.Hex(GroveHex[Mathf.Clamp(kind,0,4)][0]);}
  static void GroveReset(){
    // The cast makes == use UnityEngine.Object equality, so a destroyed earlier root counts as
    // null and no longer matches a live DynRoot. Planted-tree state is cleared only when the root
    // changes.
    if ((UnityEngine.Object)groveRoot==DynRoot) return;
    groveRoot=DynRoot; grovePlanted=0; ElyGrove.Clear(); ElyBoughs.Clear(); // a new field → leaf count 0
  }
  static Material BlossomMat(Color tint){
    // The texture is built once and reused by every blossom material. The (bool) test also
    // rebuilds it if it has been destroyed.
    if (!(bool)blossomTex) blossomTex=Art.MakeTex("elyBlossom",32,32,
      (int x,int y)=>{ float cb=Art.Hash(x/4,y/4,911),st=Art.Hash(x/2,y/2,912);
        // Shades are picked from hashes over 4×4 and 2×2 pixel blocks, giving 0.8, 0.86, 0.93 or
        // 1.0 grey. The 2×2 test overrides the 4×4 result when it falls outside 0.05..0.94.
        float v=(cb<PoolAlpha)?0.86f:(cb>0.7f?1f:0.93f); if (st>0.94f) v=1f; else if (st<0.05f) v=0.8f;
        return new Color(v,v,v,1f); }, false);
    // A _Cull value of 0 is CullMode.Off, so both faces of each leaf quad render.
    var m=new Material(Art.Mat("white",tint,null,0.05f)); m.name="elyBlossom"; m.SetTexture("_BaseMap",blossomTex); m.SetFloat("_Cull",0);
    return m;
  }
  // DAY: [bark · leaf · body · shade · deep shade · green].
  static Material[] GroveDayMats(int kind){
    // Materials are cached per kind. The set is rebuilt if its first material has been destroyed.
    if (groveDayMats[kind]!=null && (bool)groveDayMats[kind][0]) return groveDayMats[kind];
    string[] h=GroveHex[kind]; Color body=Art.Hex(h[0]);
    // The array order is the submesh order that GroveDayMesh and GroveTrunkMesh rely on: 0 wood,
    // then 1 shade, 2 body, 3 lit and 4 accent for LeafCloud, and 5 stray green. The shade entry
    // is the body colour lerped 38% toward a fixed purple.
    var mats=new[]{
      Art.Mat("bark",Art.Hex("7a5a44")),
      BlossomMat(Color.Lerp(body,Art.Hex("4a2f7a"),0.38f)),
      BlossomMat(body),
      BlossomMat(Art.Hex(h[1])),
      BlossomMat(Art.Hex(h[2])),
      BlossomMat(Art.Hex(kind==4? "3f9a55":"5fae5a")),
    };
    return groveDayMats[kind]=mats; }
  // NIGHT: bark charcoal, a muted leaf and a glowing orange.
  static Material[] GroveNightMats(){
    if (groveNightMats!=null && (bool)groveNightMats[0]) return groveNightMats;
    Color pink=Art.Hex("ff8a2a");
    // The indices match GroveNightMesh's submeshes: 0 is the wood from GroveWood, 1 the hanging
    // leaves, and 2 the sparks, stars and base boxes. The orange's third argument is the same
    // colour scaled by 2.4.
    var mats=new[]{ Art.Mat("bark",Art.Hex("2e2228")), BlossomMat(Art.Hex("6a5560")), Art.Mat("white",pink,pink*2.4f) };
    return groveNightMats=mats; }

  static void Limb(MeshBuilder mb,Vector3 a,Vector3 b,float r0,float r1,int sides=6){
    // Limbs shorter than 0.001 are skipped, so no degenerate prism and no normal range is
    // recorded.
    Vector3 d=b-a; float len=d.magnitude; if (len<1e-3f) return;
    Matrix4x4 save=mb.xf;
    // The builder transform is composed with a move to a and a rotation of +Y onto the limb
    // direction. This lets Prism build along local up with height len, and the original transform
    // is restored afterwards.
    mb.xf=save*Matrix4x4.TRS(a,Quaternion.FromToRotation(Vector3.up,d),Vector3.one);
    int f0=mb.VertexCount; mb.Prism(Vector3.zero,r0,r1,len,sides,0f,true);
    // The recorded vertex range and the endpoints a and b, given in the coordinates passed in, let
    // BuildRound re-aim these vertices' normals.
    mb.xf=save; groveRound.Add(new Round{from=f0,to=mb.VertexCount,a=a,b=b});
  }

  // Builds the mesh and gives every limb's vertices a smooth normal pointing out from the limb's axis.
  static Mesh BuildRound(MeshBuilder mb,string name){
    Mesh mesh=mb.Build(name);
    Vector3[] v=mesh.vertices; Vector3[] n=mesh.normals;
    // Each vertex is projected onto its limb segment, with t clamped to 0..1. Its normal becomes
    // the direction away from the nearest axis point. For a=(0,0,0), b=(0,2,0) and v=(0.3,1,0):
    // t=0.5, the axis point is (0,1,0) and the normal is (1,0,0). Vertices that lie on the axis
    // keep their built normal.
    foreach (var r in groveRound) for (int i=r.from;i<r.to && i<v.Length;i++){
      Vector3 d=r.b-r.a; float t=Mathf.Clamp01(Vector3.Dot(v[i]-r.a,d)/d.sqrMagnitude);
      Vector3 rad=v[i]-(r.a+d*t); if (rad.sqrMagnitude>1e-8f) n[i]=rad.normalized;
    }
    // The ranges are cleared so that the next mesh does not reuse these vertex indices.
    mesh.normals=n; groveRound.Clear();
    return mesh;
  }

  static Vector3 HDir(int seed,int k,int salt){
    // For u within -1..1 the result has unit length, because (q·cos t)² + (q·sin t)² + u² = q² +
    // u² = 1. Max(0, …) keeps the square root defined.
    float u=Hh(seed,k,salt)*2-1,t=Hh(seed,k,salt+1)*Mathf.PI*2,q=Mathf.Sqrt(Mathf.Max(0,1-u*u));
    return new Vector3(Mathf.Cos(t)*q,u,Mathf.Sin(t)*q);
  }
  // a leaf CLOUD: leaves biased toward the centre, shaded by their facing against the sun.
  static void LeafCloud(MeshBuilder mb,Vector3 c,Vector3 r,Vector3 heart,int count,int seed,
      float size,int subShade,int subBody,int subLit,int subAccent,int subGreen,int accentEvery,bool both,
      float depth){
    Vector3 sun=new Vector3(0.35f,0.85f,-0.4f).normalized; // top-left sun
    for (int k=0;k<count;k++){
      Vector3 dir=HDir(seed,k,301); float t=Hh(seed,k,303);
      // tcore is the leaf's fraction of the cloud radius, pulled inward by depth·t²·2.2. For depth
      // 0.5 and t 0.8, tcore = 1 − 0.704 = 0.296. Values below 0.25 are replaced by a hashed value
      // starting at 0.25.
      float tcore=1-depth*t*t*2.2f;
      if (tcore<0.25f) tcore=0.25f+Hh(seed,k,304)*PoolAlpha;
      Vector3 pC=c+Vector3.Scale(dir*tcore,r);
      Vector3 o=pC-heart; if (o.sqrMagnitude<1e-4f) o=Vector3.up; o.Normalize();
      // Brightness adds the facing toward the sun, a bonus for leaves beyond 0.8 of the radius,
      // and a hashed jitter. A leaf facing straight at the sun with tcore 0.8 and a hash of 0.5
      // scores 0.75.
      float lit=Vector3.Dot(o,sun)*0.75f+(tcore-0.8f)*1.2f+(Hh(seed,k,305)-0.5f)*0.7f;
      // A GREEN SUB: stray leaves in the kind's own green, on their own hash stream.
      bool gS=subGreen>=0 && Hh(seed,k,306)<0.16f;
      // A stray green leaf, which needs subGreen ≥ 0 and its hash under 0.16, overrides
      // brightness. Otherwise lit < −0.12 picks shade, lit > 0.5 picks lit, and anything in
      // between picks body.
      mb.Sub(gS?subGreen:lit<-0.12f?subShade:lit>0.5f?subLit:subBody);
      Vector3 f1=(o*0.7f+Vector3.down*(0.25f+Hh(seed,k,307)*0.5f)+HDir(seed,k,308)*0.55f).normalized,
              f2=(o+Vector3.up*0.9f+HDir(seed,k,310)*0.6f).normalized;
      // When f1 and f2 are nearly parallel their cross product collapses, so +X is crossed with f1
      // instead.
      Vector3 across=Vector3.Cross(f1,f2); if (across.sqrMagnitude<1e-3f) across=Vector3.Cross(f1,Vector3.right); across.Normalize();
      // The leaf length runs from 0.75×size upward by a hashed amount, and the width is 34% of the
      // length.
      float L=size*(0.75f+Hh(seed,k,312)*0.6f),W=L*0.34f;
      Vector3 tip=pC+f1*L*ShaftAlpha+Vector3.Cross(across,f1)*L*0.07f;
      Vector3 nrm=(o*0.75f+Vector3.up*0.55f).normalized;
      mb.Leaf(pC,tip-across*W,pC+f1*L,tip+across*W,nrm,both);
      // Accents need a valid submesh and a positive accentEvery, which also guards the modulo.
      // They go on every accentEvery-th leaf, and only in the outer part of the cloud (tcore >
      // 0.7).
      if (subAccent>=0 && accentEvery>0 && k%accentEvery==0 && tcore>0.7f){
        mb.Sub(subAccent); Vector3 a=pC+o*0.06f;
        Vector3 ow=Vector3.Cross(o,across).normalized; float w=size*PoolAlpha;
        mb.Leaf(a-across*w,a+ow*w*0.4f,a+across*w,a-ow*w*0.4f,Vector3.up,both); // the ＋ ribs
        mb.Leaf(a-ow*w,a+across*w*0.4f,a+ow*w,a-across*w*0.4f,Vector3.up,both);
      }
    }
  }
  /// <summary>
  /// A tuft is a leaf-cloud anchor: its position, which third of the boughs (0..2) owns it, and a
  /// size multiplier.
  /// </summary>
  struct GvTuft { public Vector3 at; public int part; public float size; }
  // The growth as written data. `part`: -1 trunk only · 0..2 a THIRD of the boughs · 3 the whole tree.
  static List<GvTuft> GroveWood(MeshBuilder mb,int shape,int part,out Vector3 heart){
    // Shape 0, 1 and 2 give a lean of −0.35, 0 and +0.35. Shape 1 is the tall narrow crown (hgt
    // 1.3, crownK 0.8), and shape 2 is the short wide one.
    int tr=7100+shape*37; float lean=(shape-1)*0.35f;
    float hgt=shape==2?0.82f:shape==1?1.3f:1.05f, crownK=shape==2?1.3f:shape==1?0.8f:1f;
    // The trunk joints rise to 0.864, 1.728 and 2.4, and drift sideways toward the lean. The crown
    // heart sits 1.7×crownK above the trunk top, which is 3.76 for shape 1.
    Vector3 b0=new Vector3(lean*0.2f,36*0.024f,0.08f),b1=new Vector3(lean*0.8f,72*0.024f,-0.05f),b2=new Vector3(lean,2.4f,0.02f);
    heart=new Vector3(lean,2.4f+1.7f*crownK,0);
    // The trunk and roots are built for part −1 (the trunk-only mesh) and part 3 (the whole night
    // tree). Parts 0..2 build only their branches.
    var tufts=new List<GvTuft>(); bool whole=part==-1, own3=whole||part==3;
    mb.Sub(0);
    if (own3){
      Limb(mb,Vector3.zero,b0,0.34f,0.25f,7); Limb(mb,b0,b1,0.25f,0.2f,7); Limb(mb,b1,b2,0.2f,0.17f,7);
      // Four roots at roughly quarter turns run from radius 0.6 on the ground in to 0.1, at 0.4
      // height. They widen from 0.08 to 0.15 toward the trunk.
      for (int k=0;k<4;k++){
        float an=k*Mathf.PI*0.5f+Hh(tr,k,61)*0.9f;
        Limb(mb,new Vector3(Mathf.Cos(an)*0.6f,0,Mathf.Sin(an)*0.6f),new Vector3(Mathf.Cos(an)*0.1f,0.4f,Mathf.Sin(an)*0.1f),0.08f,0.15f,5);
      }
    }
    // There are seven branches, and branch k belongs to third k%3: third 0 holds k=0,3,6, third 1
    // holds 1,4 and third 2 holds 2,5. Tufts are still returned for every branch, even unowned
    // ones, so callers must filter by part.
    for (int k=0;k<=6;k++){
      int pt=k%3; bool own=part==3||part==pt;
      Vector3 tip,m,f0,up,sp,ss,bud;
      // Branch 6 is the central leader. It rises through a midpoint near the trunk top to crownK
      // above the heart.
      if (k==6){ up=new Vector3(0.2f,0,0.1f); m=Vector3.Lerp(b2,heart,0.5f)+new Vector3(-0.15f,0,0.1f); tip=heart+Vector3.up*1*crownK; }
      else {
        // Branches 0..5 fan out at about 60° steps with a hashed offset. Their reach is 1.25..1.75
        // scaled by hgt when the hash lies in 0..1.
        float an=k*Mathf.PI*2/6f+Hh(tr,k,62)*0.6f,len=(1.25f+Hh(tr,k,63)*0.5f)*hgt;
        up=new Vector3(Mathf.Cos(an),0,Mathf.Sin(an));
        m=b2+up*len*0.5f+Vector3.up*(0.55f+Hh(tr,k,64)*0.5f)*crownK;
        tip=b2+up*len+Vector3.up*(1.2f+Hh(tr,k,65)*1.1f)*crownK;
      }
      // f0 is the branch direction turned 90° in the horizontal plane, used to push forks and buds
      // sideways.
      f0=new Vector3(-up.z,0,up.x);
      ss=tip+up*0.55f*hgt+Vector3.up*0.55f*crownK+f0*0.35f; // the side fork: OFF the spine, short
      sp=tip-f0*0.75f*hgt+Vector3.up*PoolAlpha*crownK;         // the Y: two posts spread off the crown
      bud=m+f0*0.8f*hgt+up*0.35f+Vector3.up*0.5f*crownK;       // the side bud off the branch's middle
      if (own){
        Limb(mb,b2,m,0.13f,0.09f);                                       // this branch's own part owns it
        Limb(mb,m,tip,0.09f,0.05f); Limb(mb,tip,ss,0.045f,0.015f,4); Limb(mb,tip,sp,0.045f,0.015f,4);
        Limb(mb,m,bud,0.05f,0.015f,4);                                   // the side twig
      }
      // Each branch yields four tufts (tip 1.0, side fork 0.8, Y post 0.8, bud 0.85), so there are
      // 28 in all.
      tufts.Add(new GvTuft{at=tip,part=pt,size=1f}); tufts.Add(new GvTuft{at=ss,part=pt,size=0.8f});
      tufts.Add(new GvTuft{at=sp,part=pt,size=0.8f}); tufts.Add(new GvTuft{at=bud,part=pt,size=0.85f});
    }
    return tufts;
  }
  static Mesh GroveTrunkMesh(int shape){
    if ((bool)groveTrunk[shape]) return groveTrunk[shape];
    // The limb ranges are cleared first so that stale entries cannot re-aim this mesh's normals.
    var mb=new MeshBuilder().Tex(32); groveRound.Clear(); Vector3 _h; GroveWood(mb,shape,-1,out _h);
    return groveTrunk[shape]=BuildRound(mb,"elyGroveTrunk"+shape);
  }
  static Mesh GroveDayMesh(int kind,int shape,int part){
    // Kind (0..4), shape (0..2) and part (0..2) map to a unique slot from 0 to 44. For example,
    // kind 2, shape 1, part 0 gives (6+1)×3+0 = 21.
    int id=(kind*3+shape)*3+part;
    if ((bool)groveDay[id]) return groveDay[id];
    var mb=new MeshBuilder().Tex(32); groveRound.Clear();
    Vector3 _h; var tufts=GroveWood(mb,shape,part,out _h);
    // These factors set each leaf cloud's half-extents, horizontally and vertically. The cloud's
    // centre is lowered 0.6 below the heart.
    float own3=shape==2?0.85f:shape==1?1.25f:1.05f, crownK=shape==2?1.2f:shape==1?0.8f:1f;
    int ls=8300+id*41;
    for (int k=0;k<tufts.Count;k++) if (tufts[k].part==part){
      float ts=tufts[k].size;
      var hi=new Vector3(0.95f*own3,0.7f*crownK,0.95f*own3)*ts;
      // The leaf count scales with tuft size: 74 at size 1, 59 at 0.8 and 63 at 0.85. Each tuft
      // gets its own seed, ls + 7k.
      LeafCloud(mb,tufts[k].at+Vector3.up*0.1f,hi,_h-Vector3.up*0.6f,
        Mathf.RoundToInt(74*ts),(int)(ls+k*7),kind==4?0.36f:0.32f,
        subShade:1,subBody:2,subLit:3,subAccent:4,subGreen:5,
        accentEvery:kind==4?9:kind==1?6:5,both:false,depth:PoolAlpha);
      // pendants hanging from the tufts
      if (kind==2 || kind==3) for (int st=0;st<3;st++){
        // Kinds 2 and 3 get three hanging strands per tuft. Each strand starts 0.25 below the
        // tuft, spread horizontally by up to 0.6×size either way when the hash lies in 0..1.
        Vector3 a0=tufts[k].at+new Vector3((Hh(ls,k*5+st,71)-0.5f)*1.2f*ts,-0.25f,(Hh(ls,k*5+st,72)-0.5f)*1.2f*ts);
        float dl=0.7f+Hh(ls,k*5+st,73)*0.7f;
        for (int q=0;q<7;q++){
          // Seven leaves step down the strand, and their width tapers from 0.14 at the top to
          // 0.035 at the end.
          float u=q/6f,wq=0.14f*(1-u*0.75f);
          Vector3 p0=a0+Vector3.down*(dl*u);
          // The side direction is flattened to horizontal, with +X as the fallback when it is
          // almost vertical.
          Vector3 sd=HDir(ls+q,k*5+st,75); sd.y=0; sd=sd.sqrMagnitude<0.01f?Vector3.right:sd.normalized;
          // Submeshes cycle through lit, body and accent (3, 2, 4) down the strand.
          mb.Sub(q%3==0?3:q%3==1?2:4);
          mb.Leaf(p0+Vector3.up*wq*0.6f,p0-sd*wq,p0-Vector3.up*wq,p0+sd*wq,(sd+Vector3.up).normalized,false);
        }
      }
    }
    return groveDay[id]=BuildRound(mb,"elyGroveDay"+id);
  }
  // NIGHT: the whole wood, hanging leaves, sparks round the bough and stars over the tufts.
  static Mesh GroveNightMesh(int shape){
    if ((bool)groveNight[shape]) return groveNight[shape];
    var mb=new MeshBuilder().Tex(32); groveRound.Clear();
    // Part 3 gives the full trunk, the roots and all seven branches in submesh 0.
    Vector3 _h; var tufts=GroveWood(mb,shape,3,out _h); // night one-piece
    int ns=7900+shape*53;
    // Each tuft can have up to three hanging leaves, and each one is kept only when its hash is at
    // least 0.45.
    for (int k=0;k<tufts.Count;k++) for (int st=0;st<3;st++) if (Hh(ns,k*4+st,81)>=0.45f){
      Vector3 p0=tufts[k].at+new Vector3((Hh(ns,k*4+st,82)-0.5f)*0.7f,-0.1f,(Hh(ns,k*4+st,83)-0.5f)*0.7f);
      var s=new Vector3(Mathf.Cos(k+st),0,Mathf.Sin(k+st));
      mb.Sub(1); mb.Leaf(p0,p0+Vector3.down*0.14f-s*0.07f,p0+Vector3.down*0.34f,p0+Vector3.down*0.14f+s*0.07f,(s+Vector3.up).normalized,false);
    }
    // Everything from here on uses the glowing submesh 2. The lean matches GroveWood's, so the
    // sparks follow the trunk.
    mb.Sub(2); float lean=(shape-1)*0.35f;
    // sparks ringing the bough
    for (int k=0;k<7;k++){
      // an is the height of each spark. u = an/2.4 measures it against the trunk top, so the
      // lean·u² term moves the ring toward x = lean, where b2 sits. The ring radius blends toward
      // 0.19 as u rises.
      float an=0.4f+k*PoolAlpha,w=Hh(ns,k,84)*Mathf.PI*2,u=Mathf.Clamp01(an/2.4f);
      mb.Box(new Vector3(lean*u*u+Mathf.Cos(w)*Mathf.Lerp(PoolAlpha,0.19f,u),an,Mathf.Sin(w)*Mathf.Lerp(PoolAlpha,0.19f,u)),
        new Vector3(0.05f,PoolAlpha,0.05f),Quaternion.Euler(Hh(ns,k,85)*24-12,w*57,Hh(ns,k,86)*24-12));
    }
    // stars over every other tuft
    for (int k=0;k<tufts.Count;k++) if (k%2==0)
      mb.Box(tufts[k].at,Vector3.one*0.09f,Quaternion.Euler(45,k*31,45));
    // Six small boxes sit just above the ground at radius 0.8. Their angles step by 1.15 radians,
    // offset by the shape.
    for (int k=0;k<6;k++){
      float an=k*1.15f+shape;
      mb.Box(new Vector3(Mathf.Cos(an)*0.8f,0.04f,Mathf.Sin(an)*0.8f),new Vector3(0.13f,0.07f,0.1f),Quaternion.Euler(0,an*40,0));
    }
    return groveNight[shape]=BuildRound(mb,"elyGroveNight"+shape);
  }
  static bool ElyTree(Vector3 c,int seed,float scale){
    // The reset runs before the cap check, so grovePlanted counts only trees on the current root.
    // When the cap is reached, no object is made and the method returns false.
    GroveReset(); if (grovePlanted>=GroveCap) return false;
    // For non-negative products, the modulo keeps kg in 0..4 and sh in 0..2, matching the cache
    // sizes used by the mesh builders.
    int kg=Mathf.FloorToInt(Hh(seed,5,91)*5)%5, sh=Mathf.FloorToInt(Hh(seed,6,92)*3)%3;
    var go=new GameObject("elyTree"); var gt=go.transform; gt.SetParent(DynRoot,false);
    gt.position=c; gt.rotation=Quaternion.Euler(0,Hh(seed,7,93)*360f,0); gt.localScale=Vector3.one*scale;
    var dm=GroveDayMats(kg);
    // The trunk mesh has only submesh 0, so it gets only the bark material.
    var trunk=Art.MeshObject("trunk",GroveTrunkMesh(sh),dm[0],gt,Vector3.zero,true);
    ElyWorld.DayPart(trunk.GetComponent<MeshRenderer>(),c);
    for (int pt=0;pt<3;pt++){
      // each day bough is its own child of the tree root
      var bough=Art.MeshObject("bough"+pt,GroveDayMesh(kg,sh,pt),dm,gt,Vector3.zero,!TouchControls.Active);
      ElyWorld.DayPart(bough.GetComponent<MeshRenderer>(),c); ElyBoughs.Add(bough.transform);
    }
    ElyWorld.NightPart(Art.MeshObject("night",GroveNightMesh(sh),GroveNightMats(),gt,Vector3.zero,true).GetComponent<MeshRenderer>(),c);
    Foliage.Add(go,1,6.4f*scale,GroveLeaf(kg));
    // The grove record packs x, z, a radius of 5.2×scale and the kind as a float in w.
    ElyGrove.Add(new Vector4(c.x,c.z,5.2f*scale,kg)); grovePlanted++; return true;
  }

  // ===================== ELY FLOOR =====================
  static void ElyLipPlan(){
    // elyLipMat is cleared so that ElyGroundMat builds the lip material again for this plan.
    elyLipMat=null; int n=elyN;
    var lipCells=new bool[n*n]; var baseCells=new bool[n*n];
    // Cells of class 3 are lip cells and cells of class 0 are base cells. Both flag arrays cover
    // the full n×n grid.
    for (int i=0;i<n*n;i++){ lipCells[i]=elyCls[i]==3; baseCells[i]=elyCls[i]==0; }
    // The lip is built active only outside QaElyToy and when the live config value "ely.lip" is at
    // least 0.5.
    bool on=!QaElyToy.On && LiveConfig.F("ely.lip",1f,0f,1f)>=0.5f;
    ElyLipCore.Build(lipCells,baseCells,n,World.Half,on);
  }
  static string[] ElyGroundSubs(){
    // The array is built once: 13 floor ids followed by the lip id at index 13, which matches
    // Sub(13) in ElyLipCell.
    if (elyGroundSubs==null){
      var subs=new string[14];
      for (int i=0;i<13;i++) subs[i]=ElyFloorIds[i];
      subs[13]=ElyLipId; elyGroundSubs=subs; }
    return elyGroundSubs; }
  static Material ElyGroundMat(Material[] mats,string id){
    // The id must be the lip id or one of ElyFloorIds. The lip material is derived from mats[4] on
    // first use and then cached.
    if (id==ElyLipId){
      if (!(bool)elyLipMat) elyLipMat=ElyLipMaterial(mats[4]); return elyLipMat; }
    return mats[Array.IndexOf(ElyFloorIds,id)]; }
  static bool ElyLipCell(MeshBuilder mb,int i,float x,float z,float y,int floor,int texW){
    // Rects fills elyLipRect with four offsets per rectangle (x0, z0, x1, z1) and elyLipFlag with
    // one flag each, and returns the count. A count of 0 means no lip geometry and a false return.
    int n=ElyLipCore.Rects(ElyLipCore.BitsAt(i),elyLipRect,elyLipFlag); if (n==0) return false;
    for (int j=0;j<n;j++){
      // Flagged rectangles draw with the lip submesh 13, and the rest draw with the cell's own
      // floor submesh.
      mb.Sub(elyLipFlag[j]?13:floor).Tex(texW);
      float p0=x+elyLipRect[j*4],q0=z+elyLipRect[j*4+1],p1=x+elyLipRect[j*4+2],q1=z+elyLipRect[j*4+3];
      mb.Quad(new Vector3(p0,y,q0),new Vector3(p0,y,q1),new Vector3(p1,y,q1),new Vector3(p1,y,q0)); }
    return true; }
  static Material ElyLipMaterial(Material bed){
    // The floor material is returned unchanged if it has been destroyed, lacks either lip
    // property, or ElyLipCore is not ready.
    if (!(bool)bed || !bed.HasProperty(ElyLipNightMapId) || !bed.HasProperty(ElyLipFloorId) || !ElyLipCore.Ready) return bed;
    // A 4×4 point-filtered texture filled with one colour at alpha 0. Apply(false, true) skips
    // mipmaps and frees the CPU copy.
    var nm=new Texture2D(4,4,TextureFormat.RGBA32,false); nm.name="g_ely_lip_night"; nm.filterMode=FilterMode.Point; nm.wrapMode=TextureWrapMode.Repeat;
    var frame=new Color32[16]; for (int i=0;i<frame.Length;i++) frame[i]=new Color32(154,144,172,0);
    nm.SetPixels32(frame); nm.Apply(false,true);
    // A copy of the floor material with the night map and both lip switches set. It and its
    // texture go into paintedOwned.
    var lip=new Material(bed); lip.name="Terrain|"+ElyLipId; Material m=lip;
    m.SetTexture(ElyLipNightMapId,nm); m.SetFloat(ElyLipNightId,1); m.SetFloat(ElyLipFloorId,1);
    paintedOwned.Add(m); paintedOwned.Add(nm); return m; }
  /// <summary>
  /// Builds a ground-plane point with y fixed at 0.
  /// </summary>
  static Vector3 V(float x,float z){return new Vector3(x,0,z);}
}}
