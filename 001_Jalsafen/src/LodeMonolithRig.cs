/*
 * Builds and animates a crystal monolith creature, along with three small components that check
 * quality settings every half second and update visuals to match. Build uses an authored LodeKit
 * body when its art mesh exists. Otherwise it generates shared static meshes and attaches
 * materials, rings and an optional crater. With withCrater it also adds a spiral of motes in
 * either case. Animate throttles pose updates by player distance, drives core glow and shudder
 * from hatch and flinch, and switches to a sinking pose once deadPose is set.
 */
namespace Jalsafen
{
    using Jalsafen;
    using System.Collections.Generic;
    using UnityEngine;
    public class LodeMonolithRig : FluidRig
    {
        static readonly Color CoreBase=new Color(.94f,.91f,1f);
        public LodeBody authoredBody;
        bool ascended,corePink;
        /// <summary>
        /// Whenever ascension flips, corePink is first reset to asc, and pink|=asc keeps an
        /// ascended rig pink. Example: leaving ascension with pink true sets corePink false, then
        /// pink true differs, so SetCore(Pink, 1.15) runs.
        /// </summary>
        public void SetWeightState(bool asc,bool pink){if(ascended!=asc){ascended=asc;LodeKit.SetAscended(authoredBody,asc);corePink=asc;}pink|=asc;if(pink==corePink)return;corePink=pink;if(pink)LodeKit.SetCore(authoredBody,LodeKit.Pink,1.15f);else LodeKit.ResetCore(authoredBody);}
        protected override bool Fluid=>true;
        public float hatch;
        public int captured;
        Transform body,ringA,ringB,spiral;
        Material coreMat;
        float beat;
        /// <summary>
        /// Starts true so the near update rate applies until the first distance check.
        /// </summary>
        bool near=true;
        float nearT;
        Spring shudder;
        /// <summary>
        /// poseAcc collects time between pose ticks; poseBeat is state passed by ref to
        /// AnimClock.Due.
        /// </summary>
        float poseAcc;long poseBeat;
        bool prewarming;
        /// <summary>
        /// Keeps a zero-dt prewarm from running again until a frame with positive dt clears it.
        /// </summary>
        bool frozenSettled;
        /// <summary>
        /// Shared by every instance; BuildMeshes fills them once.
        /// </summary>
        static Mesh shaftMesh,coreMesh,shardMesh,ringMeshA,ringMeshB,craterMesh,spiralMesh;
        public static LodeMonolithRig Build(Transform parent,float scale,bool withCrater=true){
            var go=new GameObject("LodeMonolithRig");
            go.transform.SetParent(parent,false);
            var M=go.AddComponent<LodeMonolithRig>();
            M.s=scale;
            M.root=CreatureRig.Pivot(go.transform,Vector3.zero,"root");
            M.body=CreatureRig.Pivot(M.root,Vector3.zero,"body");
            M.body.localRotation=Quaternion.Euler(-11,0,7);
            // LodeKit.Build is only tried when the art mesh is found. A result without authored
            // content or a root falls through to the procedural path.
            var body=ArtAssets.TryMesh("lodestar_lodemonolith_body",out _)?LodeKit.Build(M.body,136,scale,0):null;
            if(body!=null&&body.authored&&body.root)
            {
                M.authoredBody=body;
                var ring0=body.Get("ring0");
                if(!withCrater&&ring0)ring0.gameObject.SetActive(false);
            }
            else
            {
                // Removes a partial non-authored body so it does not overlap the generated meshes.
                if(body!=null&&body.root)Object.DestroyImmediate(body.root.gameObject);
            BuildMeshes();
            M.coreMat=new Material(LodeKit.Glow(CoreBase,1.4f)){name="lodeMonolithCore"};
            var magnetite=LodeKit.SurfaceGlow("lode_magnetite",Color.white,Art.Hex("b26eff"),1f);
            var ivory=LodeKit.SurfaceGlow("lode_ivory",Color.white,Art.Hex("ffd34a"),.7f);
            var gold=Art.Mat("lode_gold",new Color(.91f,.86f,.76f),new Color(.24f,.18f,.05f),.3f);
            var starLit=LodeKit.Glow(Art.Hex("b26eff"),1.3f);
            var shaft=Art.MeshObject("shaft",shaftMesh,new[]{magnetite,ivory},M.body,Vector3.zero);
            shaft.transform.localScale=Vector3.one*scale;
            // Outline width shrinks as scale grows, with scale floored at 0.3: scale 1 gives
            // 0.0675, and scale 0.1 gives 0.0675/0.3 = 0.225.
            Art.AddOutline(shaft,.045f*1.5f/Mathf.Max(.3f,scale));
            Art.MeshObject("core",coreMesh,M.coreMat,M.body,Vector3.zero,false).transform.localScale=Vector3.one*scale;
            Art.MeshObject("coreShards",shardMesh,starLit,M.body,Vector3.zero,false).transform.localScale=Vector3.one*scale;
            M.ringA=Art.MeshObject("ringA",ringMeshA,gold,M.body,new Vector3(0,4.5f,-.1f)*scale).transform;
            M.ringA.localScale=Vector3.one*scale;
            M.ringB=Art.MeshObject("ringB",ringMeshB,gold,M.body,new Vector3(0,7,-.1f)*scale).transform;
            M.ringB.localScale=Vector3.one*scale;
            if(withCrater){
                var cr=Art.MeshObject("crater",craterMesh,new[]{LodeKit.Surface("lode_magnetite",Color.white),LodeKit.Surface("lode_ivory",Color.white),LodeKit.Surface("lode_rust",Color.white)},M.root);
                cr.transform.localScale=Vector3.one*scale;
                Art.AddOutline(cr,4e-2f/Mathf.Max(.3f,scale));
            }
            }
            // Runs after either branch, so authored bodies also get the mote spiral.
            if(withCrater){
                if(!spiralMesh)spiralMesh=Spiral();
                M.spiral=Art.MeshObject("motes",spiralMesh,LodeKit.Glow(Art.Hex("e8f0ff"),1.6f),M.root,Vector3.zero,false).transform;
                M.spiral.localScale=Vector3.one*scale;
            }
            return M;
        }
        static void BuildMeshes(){
            // shaftMesh stands in as the built flag for all seven meshes, since they are all
            // assigned in this one call.
            if(shaftMesh)return;
            var mb=new MeshBuilder().Tex(32);
            var prof=new[]{LodeMonoGeo.Oct(-3,-1.6f,1.6f,-1.3f,.25f,.42f),
                LodeMonoGeo.Oct(3.5f,-1.72f,1.72f,-1.52f,.24f,.45f),
                LodeMonoGeo.Oct(8.5f,-1.45f,1.45f,-1.2f,.2f,.4f)};
            LodeMonoGeo.Loft(mb,prof,new Vector3(0,3,-.5f));
            // Six heights give five plate segments, each spanning zs[k] to zs[k+1].
            float[] zs={-3,1.5f,3,5.2f,7,8.5f};
            float[][] rings={
                new[]{-.12f,-.5f,-.78f,-.48f,-.1f},
                new[]{.1f,.46f,.82f,.52f,.12f}};
            for(int side=0;side<2;side++){
                float sign=side==0?-1f:1f;
                for(int k=0;k<5;k++){
                    // Outer edge narrows with height: at -3 it is 1.65, at 7 about 1.483, mirrored
                    // by sign.
                    float outer=sign*(1.6f-.15f*(zs[k]/9f));
                    float inner=rings[side][k];
                    // Puts the smaller x first for both sides, e.g. left side -1.65 then -0.12.
                    float c0x=sign<0?outer:inner,c1x=sign<0?inner:outer;
                    var a=LodeMonoGeo.Oct(zs[k]+.02f,c0x,c1x,.2f,1.3f,.18f);
                    var b=LodeMonoGeo.Oct(zs[k+1]-.02f,c0x*.98f,c1x*.98f,.2f,1.25f,.18f);
                    LodeMonoGeo.Loft(mb,new[]{a,b},new Vector3((c0x+c1x)*.5f,(zs[k]+zs[k+1])*.5f,.75f));
                }
            }
            var caps=LodeMonoGeo.Oct(8.35f,-.45f,.95f,-1.15f,1.2f,.2f);
            LodeMonoGeo.Loft(mb,new[]{caps,Shrunk(caps,new Vector3(.3f,10.25f,.25f),.12f)},new Vector3(.25f,9,0));
            var capN=LodeMonoGeo.Oct(8.3f,-1.55f,-.3f,-1.25f,1.25f,.18f);
            LodeMonoGeo.Loft(mb,new[]{capN,Shrunk(capN,new Vector3(-.95f,11.1f,-.1f),.06f)},new Vector3(-.95f,9.2f,0),1,1);
            var capS=LodeMonoGeo.Oct(8.3f,.7f,1.55f,-1.2f,.7f,.15f);
            LodeMonoGeo.Loft(mb,new[]{capS,Shrunk(capS,new Vector3(1.15f,9.5f,-.45f),.06f)},new Vector3(1.12f,8.8f,-.25f),1,1);
            // Later geometry goes to submesh 1, which takes the second material (ivory) passed to
            // the shaft.
            mb.Sub(1);
            // Four spikes in total: two sides at heights 2.6 and 5.9. Reach uses the same taper as
            // the plates' outer edge.
            for(int side=-1;side<=1;side+=2)
            for(int k=0;k<2;k++){
                float fz=k==0?2.6f:5.9f;
                float reach=side*(1.62f-.15f*fz/9f);
                var spine=new Vector3(reach,fz,-.5f);
                var lean=new Vector3(side*.14f,0,0);
                var tip=spine-lean*3;
                var up=spine+Vector3.up*.85f;
                var dn=spine+Vector3.down*.85f;
                var ahead=spine+Vector3.forward*.55f;
                var behind=spine+Vector3.back*.55f;
                var outward=spine+lean;
                // Four triangles fan around the spine point, each meeting at the outward tip.
                LodeMonoGeo.Tri(mb,up,ahead,outward,tip);
                LodeMonoGeo.Tri(mb,ahead,dn,outward,tip);
                LodeMonoGeo.Tri(mb,dn,behind,outward,tip);
                LodeMonoGeo.Tri(mb,behind,up,outward,tip);
            }
            shaftMesh=mb.Build("lodeMonolithShaft");
            var cm=new MeshBuilder().Tex(32);
            cm.Blob(new Vector3(0,4,.72f),new Vector3(.58f,1.55f,.5f),6,.1f,true);
            coreMesh=cm.Build("lodeMonolithCore");
            var sh=new MeshBuilder().Tex(32);
            // Each row holds height, side sign (scaled to x by 0.25), spike length and tilt in
            // degrees.
            float[,] sp={{2.8f,1,.8f,30},{3.6f,-1,.9f,-35},{4.6f,1,.7f,25},
                {5.4f,-1,.75f,-28},{3.2f,0,.6f,0}};
            for(int i=0;i<5;i++){
                var at=new Vector3(sp[i,1]*.25f,sp[i,0],.85f);
                var aimed=(Quaternion.Euler(-20,0,-sp[i,3])*new Vector3(0,.4f,1)).normalized;
                LodeMonoGeo.Spike(sh,at,aimed,.16f,sp[i,2],5,i);}
            shardMesh=sh.Build("lodeMonolithShards");
            var tilt=Quaternion.Euler(16,0,-12);
            var rb=new MeshBuilder().Tex(32);
            // 6.2831855 is a full turn, so ring A is closed. Ring B below spans only 0.4 to 4.3
            // radians.
            LodeMonoGeo.Torus(rb,Vector3.zero,tilt,2.4f,.17f,.24f,26,0,6.2831855f);
            rb.Blob(tilt*new Vector3(2.4f,0,0),Vector3.one*.18f,3,.1f);
            rb.Blob(tilt*new Vector3(-2.4f,0,0),Vector3.one*.18f,3,.1f);
            ringMeshA=rb.Build("lodeMonolithRingA");
            var rbB=new MeshBuilder().Tex(32);
            LodeMonoGeo.Torus(rbB,Vector3.zero,Quaternion.Euler(-14,40,18),2.15f,.15f,.22f,18,.4f,4.3f);
            ringMeshB=rbB.Build("lodeMonolithRingB");
            var cb=new MeshBuilder().Tex(32);
            // Eighteen hashed crater slabs, spread evenly round the circle with up to ±0.125 rad
            // of jitter.
            for(int c=0;c<18;c++){
                float h=Art.Hash(c,9,77),ang=6.2831855f*c/18f+(h-.5f)*.25f;
                float d=3.9f+.8f*Art.Hash(c,10,77);
                float w=1.2f+.9f*Art.Hash(c,11,77);
                var rot=Quaternion.Euler(0,90-ang*Mathf.Rad2Deg,0)*Quaternion.Euler(-30-32*h,0,(h-.5f)*30);
                // The hash picks the submesh, matching the materials passed at crater creation:
                // below 0.62 magnetite, below 0.88 ivory, otherwise rust.
                cb.Sub(h<.62f?0:h<.88f?1:2);
                cb.Box(new Vector3(Mathf.Cos(ang)*d,0.3f,Mathf.Sin(ang)*d),
                    new Vector3(w,0.42f,1.1f+0.4f*h),rot);
            }
            for(int r=0;r<14;r++){
                float a=6.2831855f*r/14f+.3f,d=2.2f+4.2f*Art.Hash(r,12,77);
                // Every third rock uses ivory; the rest use magnetite.
                cb.Sub(r%3==0?1:0);
                cb.Blob(new Vector3(Mathf.Cos(a)*d,.18f,Mathf.Sin(a)*d),
                    Vector3.one*(.24f+.26f*Art.Hash(r,13,77)),900+r,.25f);
            }
            craterMesh=cb.Build("lodeMonolithCrater");
        }
        /// <summary>
        /// Moves each ring point to the apex height, then keeps only fraction k of its offset from
        /// the apex. With k 0.12, a point 1 unit out ends 0.12 from the apex.
        /// </summary>
        static Vector3[]Shrunk(Vector3[]ring,Vector3 apex,float k){var r=new Vector3[ring.Length];
            for(int i=0;i<ring.Length;i++)r[i]=Vector3.Lerp(apex,new Vector3(ring[i].x,apex.y,ring[i].z),k);return r;}
        static Mesh Spiral(){var b=new MeshBuilder().Tex(32);
            // Twelve motes over 2.25 turns. Radius falls from 5.2 and height rises from 1; the
            // last mote (f=11/12) sits at radius about 2.27 and height about 6.04.
            for(int i=0;i<12;i++){float f=i/12f,a=f*4.5f*Mathf.PI,rr=5.2f-3.2f*f,y=1+5.5f*f;
                b.Blob(new Vector3(Mathf.Cos(a)*rr,y,Mathf.Sin(a)*rr),new Vector3(.09f,.13f,.09f),400+i);}
            return b.Build("lodeMonolithMotes");}
        protected override void Animate(float dt){
            // A zero or negative dt is treated as a frozen frame that settles the pose once.
            if(dt<=0f){
                if(frozenSettled)return;
                frozenSettled=true;
                prewarming=true;
                // While the flag is set, Animate skips the update throttle and leaves
                // frozenSettled intact. The finally block clears it even if Prewarm throws.
                try{Prewarm();}
                finally{prewarming=false;}
                return;
            }
            if(!prewarming)frozenSettled=false;
            // Distance is rechecked every half second; 484 is 22 squared. With no player, the rig
            // counts as near.
            if((nearT-=dt)<=0f){nearT=.5f;var p=Player.I;near=!p||(p.Pos-transform.position).sqrMagnitude<484f;}
            if(!prewarming){
                poseAcc+=dt;
                float rate=LodeQuality.RigRate(near);
                if(!AnimClock.Due(poseAcc,rate,ref poseBeat,.07f))return;
                // Uses the accumulated time since the last pose, capped at 0.1 so long gaps do not
                // overshoot the spring.
                dt=Mathf.Min(poseAcc,.1f);
                poseAcc=0;
            }
            if(deadPose){
                // The death pose eases in over 1.4 seconds, sinking 6*s, tilting, and fading the
                // core from 3 to 0.
                float k=Mathf.SmoothStep(0,1,Mathf.Clamp01(deathT/1.4f));
                body.localPosition=Vector3.down*k*6f*s;
                body.localRotation=Quaternion.Euler(-11f-k*24f,0f,7f+k*10f);
                if(coreMat)coreMat.SetColor("_BaseColor",CoreBase*Mathf.Lerp(3f,0f,k));
                if(authoredBody!=null)LodeKit.SetCorePulse(authoredBody,Mathf.Lerp(3f,0f,k));
                // Scale is floored at 0.01 so the motes never reach zero scale.
                if(spiral)spiral.localScale=Vector3.one*s*Mathf.Max(.01f,1f-k);
                return;}
            float e=Mathf.Clamp01(hatch);
            // Beat rate grows with hatch squared: e 0.5 gives 1.1+3.1*0.25 = 1.875 cycles per
            // second.
            beat+=dt*Mathf.Lerp(1.1f,4.2f,e*e);
            float pulse=.5f+.5f*Mathf.Sin(beat*Mathf.PI*2);
            // At e 0 the core brightness swings 1.1 to 1.5; at e 1 it swings 2.3 to 3.6. The
            // authored body gets the same factor.
            if(coreMat)coreMat.SetColor("_BaseColor",Color.Lerp(CoreBase,new Color(1f,.6f,.88f),e*.5f)*(1.1f+e*1.2f+pulse*(.4f+e*.9f)));
            if(authoredBody!=null)LodeKit.SetCorePulse(authoredBody,1.1f+e*1.2f+pulse*(.4f+e*.9f));
            // Kicks again on every pose tick while flinch stays above 0.9.
            if(flinch>.9f)shudder.Kick(-8f);
            float rock=shudder.Step(0,3f,.3f,dt);
            // Tremble starts only above 0.75 hatch, reaching ±0.5 degrees at full hatch.
            float tremble=e>.75f?Mathf.Sin(t*37)*(e-.75f)*2f:0;
            body.localRotation=Quaternion.Euler(-11f+rock*.4f+tremble,0,7f+rock*.25f);
            if(ringA)ringA.localRotation=Quaternion.Euler(0,t*9f,0);
            if(ringB)ringB.localRotation=Quaternion.Euler(0,-t*6f,0);
            if(spiral){
                // captured counts up to 12: spin rises from 24 to 60 degrees per second, and scale
                // from 0.7 to 1.18 times s.
                spiral.localRotation=Quaternion.Euler(0,t*(24f+Mathf.Min(captured,12)*3f),0);
                spiral.localScale=Vector3.one*s*(.7f+Mathf.Min(captured,12)*.04f);
            }
        }
        /// <summary>
        /// coreMat is an instance created in Build, so this rig destroys it.
        /// </summary>
        void OnDestroy(){if(coreMat)Object.Destroy(coreMat);}
    }
    /// <summary>
    /// Rebuilds a shoal part through LodeKit when the ShoalFish quality count changes.
    /// </summary>
    public sealed class LodeShoalQuality:MonoBehaviour
    {
        LodeBody body;
        LodePart part;
        Mesh source;
        MeshFilter filter;
        MeshRenderer renderer;
        Material[] originals;
        readonly List<LodeGlowSlot> metadata=new List<LodeGlowSlot>(0);
        /// <summary>
        /// The ShoalFish value last applied; set in Init so nothing is rebuilt until the setting
        /// changes.
        /// </summary>
        int keep;
        float next;
        public void Init(LodeBody b,LodePart p,Mesh mesh,MeshFilter f,MeshRenderer r,Material[]mats){
            body=b;
            part=p;
            source=mesh;
            filter=f;
            renderer=r;
            originals=mats;
            keep=LodeQuality.ShoalFish;
        }
        void LateUpdate()
        {
            long _prof=0;
            try {
                Tick();
            } finally {
                QaProf.Add(QaProf.S.CreatureRig,_prof);
            }
        }
        void Tick()
        {
            // Polls every half second. Nothing happens until Init supplies a body, filter and
            // renderer.
            if (Time.time<next||body==null||!filter||!renderer)return;
            next=Time.time+.5f;
            int n=LodeQuality.ShoalFish;
            if(n==keep)return;
            keep=n;
            LodeKit.RefreshShoalQuality(body,part,source,filter,renderer,originals,metadata);
        }
    }
    /// <summary>
    /// Regenerates the orbital debris mesh when the MeridianDebris quality count changes, capped at
    /// the max given to Init.
    /// </summary>
    public sealed class LodeDebrisQuality:MonoBehaviour
    {
        MeshFilter filter;
        int max,seed,count;
        float radius,height;
        float next;
        /// <summary>
        /// Init must run before the first Tick, because it fetches the MeshFilter and sets the
        /// starting count.
        /// </summary>
        public void Init(int n,float r,float h,int s){max=n;radius=r;height=h;seed=s;count=Mathf.Min(max,LodeQuality.MeridianDebris);filter=GetComponent<MeshFilter>();}
        void LateUpdate()
        {
            long _prof=0;
            try {
                Tick();
            } finally {
                QaProf.Add(QaProf.S.CreatureRig,_prof);
            }
        }
        void Tick()
        {
            if (Time.time<next||!filter)return;
            next=Time.time+.5f;
            int n=Mathf.Min(max,LodeQuality.MeridianDebris);
            if(n==count)return;
            count=n;
            // The seed stays fixed, so only the debris count changes between rebuilds.
            filter.sharedMesh=LodeKit.OrbitalDebrisMesh(count,radius,height,seed);
        }
    }
    /// <summary>
    /// Turns the Light on this object on or off to follow the StarLight quality setting.
    /// </summary>
    public sealed class LodeLightQuality:MonoBehaviour
    {
        Light light;
        float next;
        /// <summary>
        /// Init is public so it can be called again after the Light component is added later.
        /// </summary>
        void Awake(){Init();}
        public void Init()
        {
            light=GetComponent<Light>();
            if(light)light.enabled=LodeQuality.StarLight;
        }
        void LateUpdate()
        {
            if(Time.time<next||!light)return;
            next=Time.time+.5f;
            // Set on every half-second poll without checking for a change.
            light.enabled=LodeQuality.StarLight;
        }
    }
    }
