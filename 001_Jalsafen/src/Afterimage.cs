using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Fading ghost copy of a moving object's meshes; at most 22 live at once.
    public class Afterimage : MonoBehaviour
    {
        Material mat;
        private static readonly List<CombineInstance> parts = new List<CombineInstance>();
        Mesh mesh;
        float t,life;
        Color col;
        private static readonly int BaseColorId=Shader.PropertyToID("_BaseColor");
        private static readonly int AgeId=Shader.PropertyToID("_Age");
        MeshRenderer rend;
        static Material rimMat;               // white rim, vertex colored
        static MaterialPropertyBlock rimMpb;
        static int liveGhosts;
        // Source -> {x, y, z, time} of its last spawn. A source that spawned
        // within 0.25 s and has barely moved gets no new ghost.
        private static readonly Dictionary<Transform, Vector4> lastGhost
            =new Dictionary<Transform, Vector4>();
        public static void Spawn(Transform source,Color c,float life=0.28f)
        {
            // Destroyed or missing sources are ignored, so a caller may pass a transform that has
            // just died.
            if(!source)return;
            Vector3 now=source.position;
            if(lastGhost.TryGetValue(source,out Vector4 prev)&&Time.time-prev.w<0.25f)
            {
                if((new Vector3(prev.x,prev.y,prev.z)-now).sqrMagnitude<0.55f*0.55f)
                    return;
            }
            // The cap is checked after the throttle test but before anything is allocated;
            // liveGhosts is only lowered in OnDestroy.
            if(liveGhosts>=22)return;
            // Clearing the whole map only loses throttling for one spawn per source, which is
            // cheaper than tracking removals.
            if(lastGhost.Count>64)lastGhost.Clear();   // mobs/players come and go
            lastGhost[source]=new Vector4(now.x,now.y,now.z,Time.time);
            // Into the pooled scratch buffer to avoid allocating per ghost.
            parts.Clear();
            int verts=0;
            foreach(MeshFilter f in source.GetComponentsInChildren<MeshFilter>())
            {
                if(f.gameObject.name=="outline")continue; // the swing whoosh - drawn separately
                if(f.gameObject.name.StartsWith("aura"))continue; // protection/rage halo, not a body part
                if(!f.sharedMesh)continue;
                MeshRenderer r=f.GetComponent<MeshRenderer>();
                if(!r||!r.enabled||r.forceRenderingOff)continue;
                Mesh src=f.sharedMesh;
                // Meshes with several submeshes are flattened into one so the
                // ghost draws them in a single pass; unreadable ones fall back
                // to one part per submesh.
                Mesh flat=src.subMeshCount>1?Flat(src):src;
                if(flat)
                {
                    verts+=flat.vertexCount;
                    parts.Add(new CombineInstance{mesh=flat,subMeshIndex=0,
                        transform=f.transform.localToWorldMatrix});
                    continue;
                }
                // Each submesh of a mesh that could not be flattened is counted at the full vertex
                // count, so this estimate runs high and errs toward the 32-bit index format.
                verts+=src.vertexCount*src.subMeshCount;
                for(int s=0;s<src.subMeshCount;s++)
                    parts.Add(new CombineInstance{mesh=src,subMeshIndex=s,
                        transform=f.transform.localToWorldMatrix});
            }
            if(parts.Count==0)return;
            var go=new GameObject("Afterimage");
            var ai=go.AddComponent<Afterimage>();
            ai.life=life;ai.col=c;
            liveGhosts++;
            if(FxArt.Ready)
            {
                if(!rimMat)
                {
                    rimMat=FxArt.Mat(null,true,3,0.45f,1.4f,1.05f,0.35f,0,false);
                    rimMat.SetFloat("_Rim",1f);
                    rimMat.SetFloat("_RimPow",1.7f);
                    rimMat.SetFloat("_RimFill",0.12f);
                    rimMat.SetFloat("_Cull",(float)UnityEngine.Rendering.CullMode.Back);
                    rimMpb=new MaterialPropertyBlock();
                }
            }
            else
            {
                ai.mat=Art.NewFadeMat("white",new Color(c.r*1.6f,c.g*1.6f,c.b*1.6f,0.5f),true);
                ai.mat.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }
            ai.mesh=new Mesh{name="afterimage"};
            // Above about 65k vertices a 16-bit index buffer overflows; 60000 leaves some margin
            // for the estimate.
            if(verts>60000)ai.mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
            // CombineMeshes can throw, for example on non-readable meshes; the ghost is then
            // dropped, and OnDestroy still balances the liveGhosts increment made above.
            try{ai.mesh.CombineMeshes(parts.ToArray(),true,true);}
            catch(System.Exception){parts.Clear();Object.Destroy(go);return;}
            parts.Clear();
            // The rim shader needs normals.
            if(!ai.mat && !ai.mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Normal))
                ai.mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh=ai.mesh;
            MeshRenderer mr=go.AddComponent<MeshRenderer>();
            // With no fallback material, every ghost shares the one rim material and differs only
            // by its property block.
            mr.sharedMaterial=ai.mat?ai.mat:rimMat;
            mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows=false;
            ai.rend=mr;
            // Sets the starting colour at once so the first frame does not draw with the shared
            // block's last values.
            if(!ai.mat)ai.Rim(0);
        }
        // Submesh-free copy of a readable mesh, cached per source mesh. A mesh
        // that is currently deforming gets its vertices refreshed. Returns null
        // for non-readable meshes. Past 96 entries the cache is cleared.
        private static readonly Dictionary<Mesh,Mesh> flat=new Dictionary<Mesh,Mesh>();
        static Mesh Flat(Mesh m)
        {
            // Deforming meshes have a cached copy whose vertex positions would be out of date, so
            // they are copied again on every use.
            bool whoosh=SeasonSkirtFollow.Moving(m);
            if(flat.TryGetValue(m,out Mesh f)&&f)
            {
                if(whoosh)f.vertices=m.vertices;
                return f;
            }
            if(!m.isReadable)return null;
            // Cached copies are hidden and kept across scene loads, so they must be destroyed
            // explicitly before the map is dropped.
            if(flat.Count>96)
            {
                foreach(KeyValuePair<Mesh,Mesh> e in flat)
                    if(e.Value)Object.Destroy(e.Value);
                flat.Clear();
            }
            f=new Mesh{name=m.name+" (flat)",hideFlags=HideFlags.HideAndDontSave,
                indexFormat=m.indexFormat};
            f.vertices=m.vertices;
            Vector3[] ns=m.normals;
            // Normals are copied only when they match the vertex count; otherwise the ghost
            // recalculates them after combining.
            if(ns!=null&&ns.Length==m.vertexCount)f.normals=ns;
            f.triangles=m.triangles;
            flat[m]=f;
            return f;
        }
        // Stepped fade of the rim ghost; darker tints keep more alpha.
        private void Rim(float p)
        {
            if(!rend||rimMpb==null)return;
            // This is the darkest channel of the tint: black gives 0.7 alpha, white gives 0.42.
            float peak=System.Math.Min(col.r,System.Math.Min(col.g,col.b));
            rimMpb.SetColor(BaseColorId,new Color(col.r,col.g,col.b,
                Mathf.Ceil((1-p)*4)/4*Mathf.Lerp(0.7f,0.42f,peak)));
            rimMpb.SetFloat(AgeId,p);
            rend.SetPropertyBlock(rimMpb);
        }
        void Update()
        {
            t+=Time.deltaTime;float a=t/life;
            if(a>=1){Object.Destroy(gameObject);return;}
            if(!mat){Rim(a);return;}
            // The fallback fade rounds down instead of up, so its first step is already below full
            // 0.5 alpha. For example, a=0.1 gives floor(3.6)/4*0.5=0.375.
            mat.SetColor("_BaseColor",new Color(col.r*1.6f,col.g*1.6f,col.b*1.6f,
                Mathf.Floor((1-a)*4)/4*0.5f));
        }
        void OnDestroy()
        {
            // This runs for every ghost, including one destroyed after a failed combine.
            liveGhosts--;
            if(mat)Destroy(mat);
            if(mesh)Object.Destroy(mesh);
        }
    }
}
