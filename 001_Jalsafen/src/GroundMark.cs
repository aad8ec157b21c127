/*
 * Draws fading ground decals from a fixed ring of reused objects, which the first Crack, Cut or
 * Scorch call builds along with the shared meshes. Each public call picks a mesh and hands it to
 * Take, then disturbs nearby foliage, grass or pebbles. Take reuses the next slot in turn,
 * overwriting that mark even if it is still fading. All marks share one of two materials, and each
 * mark's own color reaches its renderer through one shared MaterialPropertyBlock.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Decal marks on the ground plane: cracks, cut streaks and scorch discs.
    // Pooled flat quads with their own material.
    // Fades hold for 55% of the life, then step down to zero.
    public class GroundMark : MonoBehaviour
    {
        const int Max=24;
        static GroundMark[] pool;
        static int next;
        static Mesh[] cracks;
        static Mesh streak,disc,burnDisc;
        static Material mat,burnMat;
        MeshFilter mf;MeshRenderer mr;
        float t,life,alpha;
        Color col;
        static MaterialPropertyBlock mpb;

        /// <summary>
        /// Adds a flat strip from a to b, ignoring height, with half-width wa at a tapering to wb
        /// at b; side is the direction turned 90° in the XZ plane. Near-zero segments are skipped
        /// so normalizing never divides by almost nothing.
        /// </summary>
        static void Seg(MeshBuilder mb,Vector3 a,Vector3 b,float wa,float wb)
        {
            Vector3 d=b-a;d.y=0;
            if(d.sqrMagnitude<1e-5f)return;
            Vector3 side=new Vector3(-d.z,0,d.x).normalized;
            Vector3 al=a+side*wa,ar=a-side*wa,br=b-side*wb,bl=b+side*wb;
            mb.Quad(al,ar,br,bl);          // double-sided
            mb.Quad(bl,br,ar,al);
        }

        static void Init()
        {
            // pool doubles as the done flag and is assigned only after every mesh is built.
            if(pool!=null)return;
            mat=Art.UnlitMat("white",Color.white,true,false,false);
            mpb=new MaterialPropertyBlock();
            // If FxArt is not ready at first Init, burnMat stays null and Take keeps drawing
            // scorches with the plain disc and material.
            if(FxArt.Ready)
            {
                burnMat=FxArt.Mat(FxArt.Scorch,false,3,0,1,1,0,0,false);
                MeshBuilder bb=new MeshBuilder();
                bb.DiscUV(1,20,0);
                burnDisc=bb.Build("scorchUV");
            }
            // The fixed seed makes the four crack shapes identical on every run.
            var rng=new System.Random(77);
            Func<float> rnd=()=>(float)rng.NextDouble();
            cracks=new Mesh[4];
            for(int v=0;v<4;v++)
            {
                // Arm counts for the four variants come out as 5, 6, 7 and 5.
                var m=new MeshBuilder();int arms=5+v%3;
                for(int i=0;i<arms;i++)
                {
                    // Arms are evenly spaced with up to 0.6 of a slot of jitter; arm 2 of 5 lands
                    // between 144° and about 187°.
                    float a=((i+rnd()*0.6f)/arms)*Mathf.PI*2;
                    Vector3 dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                    Vector3 side=new Vector3(-dir.z,0,dir.x);
                    float len=0.55f+rnd()*0.45f;
                    Vector3 mid=dir*len*0.5f+side*(rnd()-0.5f)*0.18f;
                    Vector3 tip=dir*len+side*(rnd()-0.5f)*0.25f;
                    // Arms start 0.06 out from the centre and taper from 0.07 to 0.006 across the
                    // two segments.
                    Seg(m,dir*0.06f,mid,0.07f,0.04f);
                    Seg(m,mid,tip,0.04f,0.006f);
                    if(rnd()<0.5f)
                    {
                        Vector3 f=dir+side*(rnd()<0.5f?0.8f:-0.8f);
                        Seg(m,mid,mid+f.normalized*len*0.3f,0.025f,0.004f);
                    }
                }
                cracks[v]=m.Build("crack"+v);
            }
            // Cut streak: a diamond pointing along local +Z, double-sided.
            var st=new MeshBuilder();
            Vector3 back=new Vector3(0,0,-0.5f),right=new Vector3(0.5f,0,-0.1f),
                tipZ=new Vector3(0,0,0.5f),left=new Vector3(-0.5f,0,-0.1f);
            st.Quad(back,left,tipZ,right);
            st.Quad(right,tipZ,left,back);
            streak=st.Build("cutStreak");
            // Scorch disc: ragged edge.
            var d=new MeshBuilder();
            for(int i=0;i<10;i++)
            {
                float a0=(i)*Mathf.PI*2/10,a1=(i+1)*Mathf.PI*2/10;
                // Radii cycle through 0.85, 0.93 and 1.01; r1 uses the same formula as the next
                // r0, so adjacent wedges meet on a shared spoke.
                float r0=0.85f+((i*7)%3)*0.08f,r1=0.85f+((i+1)*7)%3*0.08f;  // edge wobble
                Vector3 p0=new Vector3(Mathf.Cos(a0)*r0,0,Mathf.Sin(a0)*r0);
                Vector3 p1=new Vector3(Mathf.Cos(a1)*r1,0,Mathf.Sin(a1)*r1);
                d.Tri(Vector3.zero,p1,p0);d.Tri(Vector3.zero,p0,p1);  // both sides
            }
            disc=d.Build("scorch");
            pool=new GroundMark[Max];
            var holder=new GameObject("GroundMarks");
            // The holder survives scene loads, so marks persist until Clear hides them or they
            // expire.
            DontDestroyOnLoad(holder);
            for(int i=0;i<Max;i++)
            {
                var go=new GameObject("mark");
                go.transform.SetParent(holder.transform,false);
                var g=go.AddComponent<GroundMark>();
                g.mf=go.AddComponent<MeshFilter>();
                g.mr=go.AddComponent<MeshRenderer>();
                g.mr.sharedMaterial=mat;
                g.mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                g.mr.receiveShadows=false;
                go.SetActive(false);
                pool[i]=g;
            }
        }

        static GroundMark Take(Mesh mesh,Vector3 at,Quaternion rot,Vector3 scale,Color c,float life)
        {
            Init();
            // With 24 slots, the 25th mark reuses the first slot.
            GroundMark go=pool[next];next=(next+1)%Max;
            bool burn=mesh==disc&&burnMat;
            go.mf.sharedMesh=burn?burnDisc:mesh;
            go.mr.sharedMaterial=burn?burnMat:mat;
            // Each slot gets a slightly different lift above the ground so overlapping marks don't
            // z-fight; because next is already advanced, heights run from 0.03 to 0.0645.
            go.transform.SetPositionAndRotation(new Vector3(at.x,at.y+0.03f+next*0.0015f,at.z),rot);
            go.transform.localScale=scale;
            // alpha keeps the starting alpha that the fade in Update scales down.
            go.col=c;go.alpha=c.a;go.life=life;go.t=0;
            go.gameObject.SetActive(true);
            // Applied now because Update sets the color only after the hold period.
            go.Apply(c.a);
            return go;
        }

        public static void Clear()
        {
            if(pool==null)return;
            foreach(GroundMark g in pool)if(g)g.gameObject.SetActive(false);
        }
        void Apply(float a)
        {
            // The shared block is refilled and then copied into this renderer, so marks don't
            // overwrite each other's colors.
            mpb.SetColor("_BaseColor",new Color(col.r,col.g,col.b,a));
            mr.SetPropertyBlock(mpb);
        }

        // Cracks radiate around a point, with pebbles thrown up and the
        // foliage and grass around it disturbed.
        public static void Crack(Vector3 at,float size,Color? tint=null,float life=3f)
        {
            Color c=tint??new Color(0.06f,0.05f,0.05f,0.55f);
            Init();
            Take(cracks[UnityEngine.Random.Range(0,4)],at,
                Quaternion.Euler(0,UnityEngine.Random.value*360,0),Vector3.one*size,c,life);
            Vector3 node=at;
            // For size 1 this throws 9 pebbles with a jump of 0.95.
            int n=4+Mathf.RoundToInt(size*5);
            float jump=0.6f+size*0.35f;
            Debris.Pebbles(node,n,jump,null);
            Foliage.Cut(at,size*0.9f,Vector3.zero,360);
            GrassField.Impulse(at,size*2.2f,1.4f);
        }
        // A cut mark: dark streak along the path of the blow; foliage along
        // the path is cut too.
        public static void Cut(Vector3 at,Vector3 dir,float length,float width,Color? tint=null,float life=2.2f)
        {
            // A flat or zero direction falls back to forward so LookRotation gets a usable vector.
            dir.y=0;if(dir.sqrMagnitude<0.001f)dir=Vector3.forward;
            Color c=tint??new Color(0.10f,0.05f,0.14f,0.5f);
            Init();
            // The streak mesh spans one unit on X and Z, so scale sets its width and length
            // directly.
            Take(streak,at,Quaternion.LookRotation(dir.normalized),new Vector3(width,1,length),c,life);
            // Foliage is cut at three points: the centre and a third of the length either way
            // along dir.
            for(int s=-1;s<=1;s++)
                Foliage.Cut(at+dir.normalized*length*0.33f*s,Mathf.Max(0.55f,width*1.6f),dir,360);
        }

        // Burn scorch under artillery and damaging AoE hits.
        public static void Scorch(Vector3 at,float radius,Color? tint=null,float life=3.5f)
        {
            Color c=tint??new Color(0.08f,0.05f,0.04f,0.45f);
            Init();
            Take(disc,at,Quaternion.Euler(0,UnityEngine.Random.value*360,0),Vector3.one*radius,c,life);
            Foliage.Cut(at,radius*0.85f,Vector3.zero,360);
        }

        void Update()
        {
            t+=Time.deltaTime;
            if(t>=life){gameObject.SetActive(false);return;}
            float hold=life*0.55f;
            // Example: life 2 gives a hold of 1.1; at t=1.5 the remaining fraction is 0.556,
            // 0.556×4 rounds up to 3, and the alpha becomes 0.75 of the start.
            if(t>hold)Apply(alpha*Mathf.Ceil((1-(t-hold)/(life-hold))*4)/4);
        }
    }
}
