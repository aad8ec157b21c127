/*
 * Builds and animates a six-legged creature rig with a hub, a body, a head, a spinning underside
 * pack and a fan of glowing threads with a veil sheet. Build first tries a prepared body and takes
 * its body, head and legs pivots; otherwise Concept assembles the parts from procedural meshes.
 * Each mesh is cached under a name through TryMesh and Keep, so later rigs reuse it instead of
 * rebuilding it. Threads then attaches the thread lines, a brighter copy and the veil. Each frame
 * Pose turns speed, Preparation, StrikeWeight and the recover phase into spring-smoothed offsets
 * and angles, and hands over to Dead once deadPose is set.
 */
using UnityEngine;
namespace Jalsafen
{
public class VeilspinnerRig:AuroralRig
{
 /// <summary>
 /// Leg pivots in the same index order as the three per-leg tables below; only Concept fills them.
 /// </summary>
 AuroralRig.Piv[]legs=new AuroralRig.Piv[6];
 /// <summary>
 /// Per-leg pitch in degrees, blended in by Preparation during the wind-up.
 /// </summary>
 static readonly float[]LegWind=new float[]{-58f,-58f,-8f,-8f,6f,6f};
 /// <summary>
 /// Per-leg pitch in degrees, blended in by StrikeWeight; the front pair tips up by 12 and the rear
 /// pair down by 6.
 /// </summary>
 static readonly float[]LegAtt=new float[]{12f,12f,4f,4f,-6f,-6f};
 /// <summary>
 /// Yaw around the hub for each leg, in mirrored pairs: front at ±38, side at ±95, rear at ±148
 /// degrees.
 /// </summary>
 static readonly float[]LegYaw=new float[]{38f,-38f,95f,-95f,148f,-148f};
 /// <summary>
 /// Half-profile of one lyre arm as (x, height) points; it is drawn twice with x mirrored. Its
 /// seven entries line up one to one with the radii in ArmR.
 /// </summary>
 static readonly Vector2[]Arm=new Vector2[]{new Vector2(.30f,.40f),new Vector2(.52f,.66f),new Vector2(.60f,.96f),new Vector2(.50f,1.24f),new Vector2(.44f,1.46f),new Vector2(.52f,1.68f),new Vector2(.66f,1.80f)};
 static readonly float[]ArmR=new float[]{.105f,.100f,.092f,.080f,.074f,.066f,.054f};
 public float weave;
 AuroralRig.Piv hub,body,head,pack;
 Transform threads,hotThreads,veil;
 Spring bP,bR,hP,hubY,bodyY,wv;
 float phase;
 public static VeilspinnerRig Build(Transform parent,float scale,bool elite,bool corrupt)
 {
  var go=new GameObject("VeilspinnerRig");go.transform.SetParent(parent,false);
  // The random start phase, from 0 to 6 radians, keeps rigs spawned together from rocking in step.
  var r=go.AddComponent<VeilspinnerRig>();r.s=scale;r.corruptLook=corrupt;r.phase=Random.value*6f;
  r.root=NewRoot(go,scale);
  r.lb=TryBody(r.root,EnemyKind.Veilspinner,elite,corrupt);
  // Without a prepared body the procedural parts are built instead. Only that path fills legs and
  // pack.
  if(r.lb!=null){r.body=Rest(r.lb.Get("body"));r.head=Rest(r.lb.Get("head"));r.hub=Rest(r.lb.Get("legs"));}else r.Concept(elite,corrupt);
  // This must follow body assignment, because Threads reads body.ok to pick its host.
  r.Threads(corrupt);
  r.Looks(new Vector3(0f,3.25f,.1f),1f,corrupt);
  return r;
 }
 // Concept: a weaver's shuttle. A bronze hub on six splayed wheel-legs, a dark
 // lens-body with the lyre crest, and the gossamer veils spun out behind it.
 void Concept(bool elite,bool corrupt)
 {
  var dark=AuroraKit.Surf("lode_slate",AuroraKit.Hx("c8d0e4"),corrupt);
  var bronze=AuroraKit.Surf("lode_frostiron",new Color(1.08f,1.08f,1.08f),corrupt);
  var azur=AuroraKit.Surf("lode_frostiron",AuroraKit.Hx("b4c0d8"),corrupt);
  var gilt=AuroraKit.Surf("lode_gold",AuroraKit.Hx("f4e6c4"),false);
  var pale=AuroraKit.Surf("lode_frostiron",AuroraKit.Hx("dce4f4"),corrupt);
  Mesh m;

  // hub — a hexagonal drum, the spool of the shuttle.
  var hubT=CreatureRig.Pivot(root,new Vector3(0f,1.0f,0f),"legs");
  hub=Rest(hubT);
  if(!AuroraKit.TryMesh("spin_hub",out m))
  {
   var B=new MeshBuilder().Tex(32);
   B.Prism(new Vector3(0f,-.10f,0f),.20f,.27f,.14f,6,0f,true);
   m=AuroraKit.Keep("spin_hub",B);
  }
  // The part is modelled facing +Z, and each leg pivot yaws it into place.
  AuroraKit.Part(hubT,"hub",m,dark,.040f,true);

  // six wheel-legs laid flat like a spinning top's ribs.
  Mesh kn;
  if(!AuroraKit.TryMesh("spin_leg",out m))
  {
   var B=new MeshBuilder().Tex(32);
   var H=new Vector3(0f,-.04f,.22f);var knee=new Vector3(0f,.30f,.58f);
   var sh=new Vector3(0f,-.36f,.86f);var foot=new Vector3(0f,-1f,1.04f);
   AuroraKit.Tube(B,new[]{H,knee},new[]{.056f,.048f},3,0f,true,false,false,default,1f,null,0);
   AuroraKit.Tube(B,new[]{knee,sh,foot+new Vector3(0f,.12f,-.02f)},new[]{.046f,.034f,.018f},3,0f,false,false,true,foot,1f,null,0);
   AuroraKit.Spike(B,knee+new Vector3(0f,.03f,-.02f),new Vector3(0f,1f,-.4f),.20f,.030f,3,0f);
   m=AuroraKit.Keep("spin_leg",B);
   var K=new MeshBuilder();AuroraKit.Crystal(K,knee+new Vector3(0f,0f,.02f),new Vector3(0f,1f,.25f),.068f,.08f,.06f,4,0f,0f,.5f);
   kn=AuroraKit.Keep("spin_knee",K);
  }
  else AuroraKit.TryMesh("spin_knee",out kn);
  var blue=AuroraKit.Light(AuroraKit.Ice,.9f,corrupt);
  for(int i=0;i<6;i++)
  {
   var lt=CreatureRig.Pivot(hubT,Vector3.zero,"leg"+i);
   lt.localRotation=Quaternion.Euler(0f,LegYaw[i],0f);
   AuroraKit.Part(lt,"leg",m,pale,.040f,true);
   AuroraKit.Light(lt,"knee",kn,blue);
   legs[i]=Rest(lt);
  }

  // lens-body — an 8-sided diamond the shuttle floats within.
  var bodyT=CreatureRig.Pivot(root,new Vector3(0f,1.02f,0f),"body");
  body=Rest(bodyT);
  // This squashes depth to 0.56, which flattens the body and the lyre into a lens.
  var flat=Matrix4x4.Scale(new Vector3(1f,1f,.56f));
  if(!AuroraKit.TryMesh("spin_box",out m))
  {
   var B=new MeshBuilder().Tex(32);B.xf=flat;
   B.Prism(new Vector3(0f,-.10f,0f),.22f,.40f,.22f,8,Mathf.PI/8f,true);
   B.Prism(new Vector3(0f,.12f,0f),.40f,.30f,.30f,8,Mathf.PI/8f,true);
   m=AuroraKit.Keep("spin_box",B);
  }
  AuroraKit.Part(bodyT,"body",m,dark,.0675f,true);
  // the lyre crest — a flat twinned harp gilded at its ends, the shuttle's emblem.
  if(!AuroraKit.TryMesh("spin_lyre",out m))
  {
   var B=new MeshBuilder().Tex(32);
   B.Sub(0);B.xf=flat;B.Prism(new Vector3(0f,.09f,0f),.425f,.425f,.06f,8,Mathf.PI/8f,false);
   B.xf=Matrix4x4.TRS(new Vector3(0f,.20f,.21f),AuroraKit.Basis(Vector3.forward),Vector3.one);
   B.Prism(new Vector3(0f,-.02f,0f),.16f,.16f,.045f,8,Mathf.PI/8f,false);
   B.xf=Matrix4x4.identity;
   for(int s=-1;s<=1;s+=2)
   {
    var pts=new Vector3[Arm.Length];for(int i=0;i<Arm.Length;i++)pts[i]=new Vector3(s*Arm[i].x,Arm[i].y,0f);
    // The sides take s = -1 and then s = +1, so x = .30 becomes -.30 and .30.
    AuroraKit.Tube(B,pts,ArmR,4,0f,false,false,false,default,1f,new[]{1,0,0,1,0,0},0);
   }
   B.Sub(1);
   AuroraKit.Bar(B,new Vector3(-.56f,1.56f,0f),new Vector3(.56f,1.56f,0f),.085f,.10f);
   var br=new[]{-.36f,-.17f,.17f,.36f};
   for(int i=0;i<4;i++)B.Box(new Vector3(br[i],1.63f,0f),new Vector3(.055f,.070f,.065f));
   B.Box(new Vector3(0f,.43f,.05f),new Vector3(.62f,.05f,.08f));
   m=AuroraKit.Keep("spin_lyre",B);
  }
  AuroraKit.Part(bodyT,"shell",m,new[]{bronze,gilt},.040f,true);
  // finials at the lyre's two high corners.
  if(!AuroraKit.TryMesh("spin_finials",out m))
  {
   var B=new MeshBuilder();
   // Each crystal at (±.70, 1.83) points down toward (±.70, .55), hanging from the lyre's upper
   // corners.
   for(int s=-1;s<=1;s+=2)AuroraKit.Crystal(B,new Vector3(s*.70f,1.83f,0f),new Vector3(s*.70f,0.55f,0f),.070f,.14f,.04f,4,0f,0f,0f);
   m=AuroraKit.Keep("spin_finials",B);
  }
  AuroraKit.Light(bodyT,"finials",m,AuroraKit.Light(AuroraKit.Ice,.95f,corrupt));
  // the focusing rose — the lens at the crest's centre.
  if(!AuroraKit.TryMesh("spin_rose",out m))
  {
   var B=new MeshBuilder();
   B.xf=Matrix4x4.TRS(new Vector3(0f,.20f,.21f),AuroraKit.Basis(Vector3.forward),Vector3.one);
   B.Prism(new Vector3(0f,-.01f,0f),.125f,.095f,.05f,6,Mathf.PI/6f,true);
   m=AuroraKit.Keep("spin_rose",B);
  }
  Core(AuroraKit.Light(bodyT,"core",m,AuroraKit.Light(AuroraKit.Core,1f,corrupt)));

  // the juice-pack: a spindle on the shuttle's underside with a glowing spool.
  var packT=CreatureRig.Pivot(bodyT,new Vector3(0f,-.46f,0f),"pack");
  pack=Rest(packT);
  if(!AuroraKit.TryMesh("spin_spindle",out m))
  {
   var B=new MeshBuilder().Tex(32);
   B.Prism(Vector3.zero,.13f,0f,.10f,6,0f,true);
   B.Prism(new Vector3(0f,-.10f,0f),0f,.13f,.10f,6,0f,true);
   m=AuroraKit.Keep("spin_spindle",B);
  }
  AuroraKit.Part(packT,"pack",m,azur,.040f,true);
  if(!AuroraKit.TryMesh("spin_spool",out m))
  {
   var B=new MeshBuilder();
   B.Prism(new Vector3(0f,-.03f,0f),.10f,.10f,.06f,6,0f,true);
   m=AuroraKit.Keep("spin_spool",B);
  }
  AuroraKit.Light(packT,"spool",m,AuroraKit.Light(AuroraKit.Lavender,.9f,corrupt));

  // head — a weaving's-cap on a little snout, with claw-hooks at the fore.
  var headT=CreatureRig.Pivot(bodyT,new Vector3(0f,1.74f,.06f),"head");
  head=Rest(headT);
  if(!AuroraKit.TryMesh("spin_head",out m))
  {
   var B=new MeshBuilder().Tex(32);
   B.Sub(0);B.xf=Matrix4x4.Scale(new Vector3(1f,1f,.9f));
   B.Prism(new Vector3(0f,-.04f,0f),.16f,.13f,.22f,5,-Mathf.PI/2f,true);
   B.xf=Matrix4x4.identity;
   B.Box(new Vector3(0f,.02f,.14f),new Vector3(.15f,.11f,.10f),Quaternion.Euler(16f,0f,0f));
   float[] hx={-.075f,.075f,0f},hy={.17f,.17f,.17f},hz={-.03f,-.03f,-.07f};
   // The third, centre spike is .10 longer (.36 against .26) and is set further back at z = -.07.
   for(int i=0;i<3;i++)AuroraKit.Spike(B,new Vector3(hx[i],hy[i],hz[i]),new Vector3(hx[i]*2.5f,1f,-.5f),.26f+(i==2?.10f:0f),.036f,4,i);
   B.Sub(1);
   for(int s=-1;s<=1;s+=2)AuroraKit.Spike(B,new Vector3(s*.065f,-.04f,.16f),new Vector3(s*.30f,-1f,.5f),.16f,.032f,4,0f);
   m=AuroraKit.Keep("spin_head",B);
  }
  AuroraKit.Part(headT,"head",m,new[]{bronze,dark},.040f,true);
  if(!AuroraKit.TryMesh("spin_eyes",out m))
  {
   var B=new MeshBuilder();
   for(int s=-1;s<=1;s+=2)B.Box(new Vector3(s*.065f,.06f,.185f),new Vector3(.065f,.032f,.020f));
   m=AuroraKit.Keep("spin_eyes",B);
  }
  AuroraKit.Light(headT,"eyes",m,AuroraKit.Light(AuroraKit.Core,1f,false));
  if(elite)AuroraKit.Part(headT,"plate9",AuroraKit.EliteCrown(.6f),AuroraKit.Surf("lode_gold",Color.white,false),.04f,true).localPosition=new Vector3(0f,.16f,-.02f);
 }

 // The gossamer veil: 7 thread lines in a thread-mesh fanned above, plus a translucent sheet.
 void Threads(bool corrupt)
 {
  // This falls back to root when the body pivot is unusable.
  var host=body.ok?body.t:root;
  Mesh m;
  if(!AuroraKit.TryMesh("spin_threads",out m))
  {
   var B=new MeshBuilder();
   // each thread is a narrow ribbon in the XY plane, the fan running across X.
   for(int i=0;i<7;i++)
   {
    // For i from 0 to 6, x runs from -.27 to +.27 in steps of .09. The lower end is pulled in by
    // .92, so the fan narrows toward its base.
    float x=-.27f+.09f*i;float w=.020f;
    var r=new Vector3(x*.92f,.45f,.04f);var t=new Vector3(x,1.52f,.02f);
    B.QuadUV(r+new Vector3(-w,0f,0f),t+new Vector3(-w,0f,0f),t+new Vector3(w,0f,0f),r+new Vector3(w,0f,0f),new Vector2(0f,0f),new Vector2(1f,0f),new Vector2(1f,1f),new Vector2(0f,1f));
   }
   // the spinneret thread rising from the juice-pack.
   B.QuadUV(new Vector3(-.012f,-.42f,0f),new Vector3(-.012f,-.10f,0f),new Vector3(.012f,-.10f,0f),new Vector3(.012f,-.42f,0f),new Vector2(0f,0f),new Vector2(1f,0f),new Vector2(1f,1f),new Vector2(0f,1f));
   m=AuroraKit.Keep("spin_threads",B);
  }
  var col=corrupt?LodeKit.CorruptViolet:AuroraKit.Lavender;
  threads=AuroraKit.Light(host,"shell_threads",m,AuroraKit.Line(col));
  hotThreads=AuroraKit.Light(host,"shell_threadsHot",m,AuroraKit.Line(Color.Lerp(col,Color.white,.5f)));
  // The bright copy is 1.6 times wider and starts hidden; Pose switches it on.
  hotThreads.localScale=new Vector3(1.6f,1f,1f);hotThreads.gameObject.SetActive(false);
  if(!AuroraKit.TryMesh("spin_veil",out m))
  {
   var B=new MeshBuilder();
   // a sheet spread above the shuttle, thin and translucent.
   var prof=new[]{new Vector2(.48f,.30f),new Vector2(.80f,.44f),new Vector2(1.10f,.40f),new Vector2(1.50f,.40f)};
   for(int i=0;i<3;i++)
   {
    // prof holds (height, half-width) pairs. Each quad spans from -half-width to +half-width
    // between two consecutive heights, so the sheet has three bands.
    Vector2 a=new Vector2(-prof[i].y,prof[i].x),b=new Vector2(-prof[i+1].y,prof[i+1].x),
     c=new Vector2(prof[i+1].y,prof[i+1].x),d=new Vector2(prof[i].y,prof[i].x);
    B.QuadUV(new Vector3(a.x,a.y,-.01f),new Vector3(b.x,b.y,-.01f),new Vector3(c.x,c.y,-.01f),new Vector3(d.x,d.y,-.01f),
     new Vector2(0f,(prof[i].x-.45f)/1.1f),new Vector2(0f,(prof[i+1].x-.45f)/1.1f),new Vector2(1f,(prof[i+1].x-.45f)/1.1f),new Vector2(1f,(prof[i].x-.45f)/1.1f));
   }
   m=AuroraKit.Keep("spin_veil",B);
  }
  veil=AuroraKit.Light(host,"shell_veil",m,AuroraKit.Veil(col,.7f));
 }

 protected override void Pose(float dt)
 {
  // k is the smoothed step from the base class, and every spring below takes it.
  Track(dt);float k=sdt;
  SpinCrown(dt);
  // Track and SpinCrown still run on the dead path, before Dead takes over.
  if(deadPose){Dead();return;}
  float P=Preparation,A=StrikeWeight;
  // The wind-up alone raises the weave target to at least 60 percent of Preparation, even when
  // weave is 0.
  float wv_=wv.Step(Mathf.Max(weave,P*.6f),3f,.7f,k);
  // rec is 1 when Recover begins and eases to 0 as AttackProgress reaches 1; it is 0 in every
  // other phase.
  float rec=AttackPhase==CreatureAttackPhase.Recover?1f-Mathf.SmoothStep(0,1,AttackProgress):0;
  // At scale 1 and speed 2, drift is 0.5; it reaches 1 at 4 units per second times scale.
  float drift=Mathf.Clamp01(speedNow/(4f*s));
  // Even at rest the phase keeps advancing at 0.3 radians per second.
  phase+=dt*(speedNow/(.5f*s)+.3f);
  // A flinch near full strength knocks the body-pitch spring by -50.
  if(flinch>.95f)bP.Kick(-50f);

  // The hub rises with drift and wind-up, dips with the strike and adds a gait bounce. With drift
  // 1, P 0, A 0 and |sin| 1, the target is .06.
  float hubBob=.04f*drift+.06f*P-.03f*A+Mathf.Abs(Mathf.Sin(phase))*.02f*drift;
  if(hub.ok)hub.t.localPosition=hub.p+new Vector3(0,hubY.Step(hubBob,3f,.6f,k),0);
  float bodyBob=.04f*drift+.08f*P-.03f*A;
  if(body.ok)body.t.localPosition=body.p+new Vector3(0,bodyY.Step(bodyBob,2.4f,.5f,k),0);
  // The sway grows from 5 to 8 degrees with drift and leans 5 degrees the other way at the start
  // of recovery.
  float wander=Mathf.Sin(t*1.7f+phase*.5f)*(5f+3f*drift)-5f*rec;
  Rot(ref body,new Vector3(bP.Step(3f*drift-11f*P+13f*A+5f*rec,1.8f,.45f,k),0,bR.Step(wander,1.2f,.35f,k)));
  Rot(ref head,new Vector3(hP.Step(6f-18f*P+10f*A+4f*rec,2f,.5f,k),Mathf.Sin(t*.6f)*12f*(1-P),-6f*drift*Mathf.Sin(phase)));
  if(pack.ok)Rot(ref pack,new Vector3(0f,t*140f,0f));

  // legs rock on alternating phase from the drift; lift and hold tripod-rigid at the
  // wind-up and planted-forward at the strike.
  for(int i=0;i<6;i++)
  {
   // Legs 0, 3 and 4 form one alternating tripod, and the rest run half a cycle later.
   bool tg=i==0||i==3||i==4;
   // Only the positive half of the sine is kept, so each leg lifts by up to 16 degrees times drift
   // and then rests at 0.
   float walk=Mathf.Max(0f,Mathf.Sin(phase+(tg?0f:Mathf.PI)))*-16f*drift;
   // The walk blends toward the wind-up pose by P and then toward the strike pose by A. During
   // recovery, legs 0 and 1 add up to -14 degrees.
   float L=Mathf.Lerp(walk,LegWind[i],P);L=Mathf.Lerp(L,LegAtt[i],A)+(i<2?-14f:0f)*rec;
   Rot(ref legs[i],new Vector3(L,0,0));
  }
  // the thread shimmer: hold each hot line briefly, brighten on the crest of the rhythm.
  if(hotThreads)hotThreads.gameObject.SetActive(wv_>.3f||((int)(t*6f)%9==0&&wv_>.05f));
  // The veil swells by up to 6 percent in width and 8 percent in height at full weave.
  if(veil)veil.localScale=new Vector3(1f+.06f*wv_,1f+.08f*wv_,1f);
 }
 void Dead()
 {
  // The body sinks and rolls over 0.9 seconds; the threads take 1.3 seconds.
  float p=Mathf.SmoothStep(0,1,deathT/.9f);
  if(hub.ok)hub.t.localPosition=hub.p+new Vector3(0,-.62f*p,0);
  if(body.ok)body.t.localPosition=body.p+new Vector3(0,-.66f*p,0);
  Rot(ref body,new Vector3(-20f*p,0,68f*p));
  for(int i=0;i<6;i++)Rot(ref legs[i],new Vector3(-50f*p,0,0));
  float u=Mathf.Clamp01(deathT/1.3f);
  // the thread collapses inward first — the shimmer goes out of it.
  if(threads){threads.localScale=new Vector3(Mathf.Max(.01f,1f-u),1f+1.6f*u,1f);threads.localPosition=new Vector3(0,.9f*u,0);}
  if(hotThreads)hotThreads.gameObject.SetActive(false);
  // The veil narrows 1.2 times as fast as the threads, so its width reaches the .01 floor at about
  // 1.08 seconds.
  if(veil){veil.localScale=new Vector3(Mathf.Max(.01f,1f-u*1.2f),1f+u,1f);veil.localPosition=new Vector3(0,1.2f*u,0);}
 }
}
}
