/*
 * Builds merged equipment meshes and the cached outline hulls drawn around attached character
 * modules. BuildQualityGeometry loads one or two source models and sorts their submeshes by
 * material marker. It can reshape surfaces through MorphQualityMesh, which uses MorphPoint and
 * MorphNormal, and merges the result into one submesh per material. It then registers the material
 * list in qualitySurfaceKeys. Attach instantiates a model, assigns one surface per renderer and
 * calls AddModuleOutline, which reads qualitySurfaceKeys, prunes hair and hat islands, extrudes
 * the hull and caches it in outlineMeshes. A quality mesh must be registered before its outline is
 * built; otherwise every submesh takes the marker from the mesh name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public static partial class ReferenceCharacterArt {
    /// <summary>
    /// Loads the key model, plus familyModel when it is non-null, and throws unless each holds
    /// exactly one MeshFilter with a mesh. Returns one mesh with one submesh per distinct material,
    /// in first-seen order, with textures as the parallel marker array. Loaded objects and
    /// intermediate meshes are destroyed in the finally block, whether the method returns or
    /// throws.
    /// </summary>
    static ReferenceCharacterArt.QualityGeometry BuildQualityGeometry(ReferenceEquipmentSpec spec,string key,string part,string familyModel){
        // Repeated material markers are merged into one mesh per visual
        // channel; this keeps an authored decorative switch from adding one
        // flat draw per texture-bearing submesh.
        var sources=new List<GameObject>(); var names=new List<string>();
        // names[i] and groups[i] stay index-aligned: groups[i] collects every surface that renders
        // with names[i]. temporary holds meshes that exist only while building.
        var groups=new List<List<CombineInstance>>(); var temporary=new List<Mesh>();
        try{
            // The key model is processed first, so its materials are already in names when the
            // family insert's steel surface is remapped to the primary metal and looked up.
            foreach(var sourceKey in familyModel==null?new[]{key}:new[]{key,familyModel}){
                var root=ArtAssets.TryModel(sourceKey,null,Vector3.zero,Quaternion.identity,Vector3.one,null);
                if(!root)throw new System.InvalidOperationException("Reference05 quality source missing: "+sourceKey);
                // Deactivated at once so the loaded copy never renders; only its mesh data and
                // transforms are read.
                root.SetActive(false); sources.Add(root);
                var filters=root.GetComponentsInChildren<MeshFilter>(true);
                if(filters.Length!=1)throw new System.InvalidOperationException("Quality source must contain one authored rigid mesh: "+sourceKey);
                var filter=filters[0]; var source=filter.sharedMesh;
                if(!source)throw new System.InvalidOperationException("Quality source has no mesh: "+sourceKey);
                Mesh family=null;
                // Bakes any nesting inside the asset into one matrix from the filter's mesh space
                // to the root's local space.
                Matrix4x4 toRoot=root.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
                for(int surface=0;surface<source.subMeshCount;surface++){
                    var material=ReferenceEquipmentCatalog.QualityMaterialKey(sourceKey,surface,source.subMeshCount);
                    // Every surface must carry a marker from textureKeys; an unknown one aborts
                    // the whole build.
                    if(!textureKeys.Contains(material))throw new System.InvalidOperationException("Quality material marker invalid: "+sourceKey);
                    // The insert's steel surface takes the spec's primary metal, which must
                    // already be one of the key model's materials. It therefore joins that group
                    // rather than adding a material, so the insert does not raise the count
                    // checked against the budget.
                    if(sourceKey==familyModel&&material=="ref05_steel"){
                        var metal=ReferenceEquipmentCatalog.QualityPrimaryMetal(spec);
                        if(metal==null||!names.Contains(metal))throw new System.InvalidOperationException("Quality family insert has no authored primary metal: "+key);
                        material=metal;
                    }
                    // Surfaces with the same marker, within one model or across both, land in the
                    // same group and later become one submesh.
                    int localReplacement=names.IndexOf(material);
                    if(localReplacement<0){localReplacement=names.Count;names.Add(material);groups.Add(new List<CombineInstance>());}
                    Mesh sourceMesh=source;
                    Matrix4x4 matrix=toRoot;
                    // Only the key model's own surfaces are reshaped; hair and skin surfaces keep
                    // the plain toRoot placement.
                    if(sourceKey==key&&!material.StartsWith("ref05_hair_",System.StringComparison.Ordinal)&&material!="ref05_skin"){
                        ReferenceEquipmentMorph morph;
                        if(ReferenceEquipmentCatalog.TryQualityMorph(spec,part,out morph)){
                            // The morphed copy is built at most once per source model (family is
                            // reset for each model) and shared by its later surfaces. Its vertices
                            // are already in root space, so the matrix becomes identity.
                            if(!family){family=MorphQualityMesh(source,toRoot,morph);temporary.Add(family);}
                            sourceMesh=family;matrix=Matrix4x4.identity;
                        }else{
                            // Without a morph, the catalog transform is applied after toRoot
                            // because it multiplies from the left.
                            matrix=ReferenceEquipmentCatalog.QualityFamilyTransform(spec,part)*matrix;
                        }
                    }else if(sourceKey==familyModel){
                        // The family insert is only translated, never morphed or scaled here.
                        matrix=Matrix4x4.Translate(ReferenceEquipmentCatalog.FamilyInsertOffset(spec))*matrix;
                    }
                    // subMeshIndex still addresses the right surface when sourceMesh is the
                    // morphed copy, because that copy is instantiated from source and keeps its
                    // submesh layout.
                    groups[localReplacement].Add(new CombineInstance{mesh=sourceMesh,subMeshIndex=surface,transform=matrix});
                }
            }
            // A Warrior or Duelist helm may use three materials; every other slot and class allows
            // two. Example: a Taoist helm with three distinct markers throws.
            int maximumMaterials=spec.Slot==Slot.Helm&&(spec.Class==PlayerClass.Warrior||spec.Class==PlayerClass.Duelist)?3:2;
            if(names.Count<1||names.Count>maximumMaterials)throw new System.InvalidOperationException("Quality module exceeds its authored material budget: "+key);
            var submeshes=new CombineInstance[groups.Count];
            for(int index=0;index<groups.Count;index++){
                var partial=new Mesh();partial.name=key+"__"+names[index];temporary.Add(partial);
                // Merges every piece of one material into a single-submesh mesh, applying each
                // piece's transform.
                partial.CombineMeshes(groups[index].ToArray(),true,true);
                submeshes[index]=new CombineInstance{mesh=partial,transform=Matrix4x4.identity};
            }
            var mesh=new Mesh();mesh.name=key+"__b"+spec.BaseIndex+"__quality";
            // mergeSubMeshes is false here, so submesh i of the result keeps partial i and
            // therefore renders with names[i].
            mesh.CombineMeshes(submeshes,false,true);mesh.RecalculateBounds();
            // Helms are shrunk to the head after bounds are known, because FitHelmShell measures
            // them.
            if(spec.Slot==Slot.Helm)FitHelmShell(mesh,spec.Class);
            var names_=names.ToArray();
            // Lets AddModuleOutline read each submesh's marker from this dictionary. The final
            // mesh is not in temporary, so it outlives the cleanup below.
            qualitySurfaceKeys[mesh]=names_;
            return new ReferenceCharacterArt.QualityGeometry{mesh=mesh,textures=names_};
        }finally{
            // Runs on success and on failure, so a thrown validation error leaves no loaded source
            // objects behind.
            foreach(var temp in temporary)Object.Destroy(temp);
            foreach(var source in sources)Object.Destroy(source);
        }
    }
    /// <summary>
    /// Shrinks a helm uniformly about an anchor at 55% of the class head top. The scale is the
    /// smaller of two limits: one keeps the widest side within 1.4 times HeadHalf, the other keeps
    /// the top within HeadTop+.26. Taoist helms are left as authored, and the class index is
    /// clamped to 0..3.
    /// </summary>
    static void FitHelmShell(Mesh m,PlayerClass cls){
        if(cls==PlayerClass.Taoist)return;
        int cid=Mathf.Clamp((int)cls,0,3);
        var b=m.bounds;float sideReach=Mathf.Max(Mathf.Abs(b.min.x),Mathf.Abs(b.max.x));
        var anchor=new Vector3(0f,HeadTop[cid]*.55f,b.center.z);
        // Example: HeadHalf .2 and sideReach .35 give .28/.35 = .8. With HeadTop 1 the anchor y is
        // .55, and if max.y is 1.5 the height limit is (1.26-.55)/(1.5-.55) ≈ .747, which the
        // clamp raises to .75.
        float scale=Mathf.Min(1f,HeadHalf[cid]*1.4f/Mathf.Max(.01f,sideReach));
        if(b.max.y>anchor.y)scale=Mathf.Min(scale,(HeadTop[cid]+.26f-anchor.y)/(b.max.y-anchor.y));
        scale=Mathf.Clamp(scale,.75f,1f);
        // Anything above .995 counts as no change and leaves the vertices untouched. Normals need
        // no update because the scale is uniform.
        if(scale>.995f)return;
        var vertices=m.vertices;
        for(int i=0;i<vertices.Length;i++)vertices[i]=anchor+(vertices[i]-anchor)*scale;
        m.vertices=vertices;m.RecalculateBounds();
    }
    static Vector3 MorphPoint(Vector3 p,ReferenceEquipmentMorph f){
        // Points outside the enabled height band are returned unchanged.
        if(p.y<f.EnabledMinY||p.y>f.EnabledMaxY)return p;
        // h is the 0..1 progress away from AnchorY in Direction over ExtentY. Example: AnchorY 1,
        // ExtentY .5, Direction -1 and p.y .75 give h = .25/.5 = .5, so the width lies halfway
        // between WidthTop and WidthEnd.
        float h=Mathf.Clamp01(f.Direction*(p.y-f.AnchorY)/f.ExtentY);
        float width=Mathf.Lerp(f.WidthTop,f.WidthEnd,h);
        float side=p.x>0f?1:(p.x<0f?-1:0);
        float len=p.y>f.AnchorY?f.UpperLength:f.Length;
        // x is scaled and pushed outward by Spread*h on its own side; x of exactly 0 is never
        // pushed. y stretches about the anchor by UpperLength above it and Length below, is tilted
        // by HemSlope*x*h and is clamped to MinY..MaxY. z is scaled by Depth.
        var morphed=new Vector3(p.x*width+side*f.Spread*h,Mathf.Clamp(f.AnchorY+(p.y-f.AnchorY)*len+f.HemSlope*p.x*h,f.MinY,f.MaxY),p.z*f.Depth);
        // Blends the morph in over FadeY at both edges of the band, so points at the band limits
        // stay in place. Example: EnabledMinY .5, FadeY .1 and p.y .55 give a fade of .5. A FadeY
        // of 0 or less applies the full morph.
        float fade=f.FadeY>0f?Mathf.Min(Mathf.Clamp01((p.y-f.EnabledMinY)/f.FadeY),Mathf.Clamp01((f.EnabledMaxY-p.y)/f.FadeY)):1f;
        return Vector3.LerpUnclamped(p,morphed,fade);
    }
    static Vector3 MorphNormal(Vector3 p,Vector3 normal,ReferenceEquipmentMorph f){
        // Renormalize from the transformed neighborhood.
        if(normal.sqrMagnitude<.000001f)return normal;
        // The helper axis switches to up when the normal is mostly along x, so the cross product
        // is never near zero.
        var axis=Mathf.Abs(normal.x)<.8f?Vector3.right:Vector3.up;
        // Because tangent × bitangent equals the normal, the cross of the morphed differences
        // below keeps the normal's outward sense.
        Vector3 tangent=Vector3.Cross(normal,axis).normalized,bitangent=Vector3.Cross(normal,tangent);
        // Central differences with a .0001 step push the tangent plane through MorphPoint; the
        // cross product of the two morphed edges is the new normal.
        var cross=Vector3.Cross(MorphPoint(p+.0001f*tangent,f)-MorphPoint(p-.0001f*tangent,f),MorphPoint(p+.0001f*bitangent,f)-MorphPoint(p-.0001f*bitangent,f));
        float magnitude=cross.magnitude;
        // A morph that collapses the neighbourhood yields a near-zero cross product, so the
        // original normal is kept.
        return magnitude>1e-12f?cross/magnitude:normal;
    }
    /// <summary>
    /// Works on an instantiated copy, so the shared source mesh is never edited. The returned mesh
    /// is in root space, and the caller owns it and destroys it.
    /// </summary>
    static Mesh MorphQualityMesh(Mesh source,Matrix4x4 sourceToRoot,ReferenceEquipmentMorph profile){
        var working=Object.Instantiate(source);working.name=source.name+"__construction";
        var vertices=working.vertices;var normals=working.normals;
        // The morph needs one normal per vertex; meshes without one get recalculated normals
        // first.
        if(normals.Length!=vertices.Length){working.RecalculateNormals();normals=working.normals;}
        // Normals go through the inverse transpose so they stay perpendicular to surfaces under
        // non-uniform scale in sourceToRoot.
        var inverseTranspose=sourceToRoot.inverse.transpose;
        for(int i=0;i<vertices.Length;i++){
            var root=sourceToRoot.MultiplyPoint3x4(vertices[i]);
            var rootNormal=inverseTranspose.MultiplyVector(normals[i]).normalized;
            vertices[i]=MorphPoint(root,profile);
            // The normal is derived from the unmorphed root-space point, because MorphNormal runs
            // MorphPoint on that point's neighbourhood itself.
            normals[i]=MorphNormal(root,rootNormal,profile);
        }
        working.vertices=vertices;working.normals=normals;working.RecalculateBounds();
        return working;
    }
    /// <summary>
    /// Does nothing unless equipment was specified. The weapon slot reads weaponItem and any other
    /// slot reads offhandItem, and a null item throws instead of producing an empty prop.
    /// </summary>
    static void BindEquipment(Transform holder,Transform geometry,GearLook gear,Slot slot,string model,HumanoidStyle st,PlayerClass cls){
        if(!gear.equipmentSpecified)return;
        var item=slot==Slot.Weapon?gear.weaponItem:gear.offhandItem;
        if(item==null)throw new System.InvalidOperationException("An empty equipment slot cannot create a reference prop.");
        holder.gameObject.AddComponent<ReferenceItemVisual>().Bind(item,slot,model,null);
        AttachQuality(geometry,item,slot,st,gear,cls,null,Vector3.zero);
    }
    /// <summary>
    /// An empty key means no module and returns null, but a named model that cannot be loaded
    /// throws. The offset is multiplied by scale so it follows the module's size.
    /// </summary>
    static GameObject Attach(string key,Transform pivot,float scale,HumanoidStyle st,GearLook gear,string slot,float yOffset=0,bool outline=true,Vector3 offset=default){
        if(string.IsNullOrEmpty(key))return null;
        // Do not substitute a primitive here.
        var art=ArtAssets.TryModel(key,pivot,(Vector3.up*yOffset+offset)*scale,Quaternion.identity,Vector3.one*scale,null);
        if(!art)throw new System.InvalidOperationException("Reference05 required model missing: "+key);
        foreach(var r in art.GetComponentsInChildren<MeshRenderer>(true)){
            var filter=r.GetComponent<MeshFilter>();
            var material=MaterialKey(r.name);
            // The marker comes from the renderer's name, with the mesh name as a fallback when the
            // renderer's name gives no known marker.
            if(!textureKeys.Contains(material)&&filter&&filter.sharedMesh)material=MaterialKey(filter.sharedMesh.name);
            if(!textureKeys.Contains(material))throw new System.InvalidOperationException("Reference05 unrecognised material marker: "+r.name);
            // Each renderer must draw exactly one submesh, because one sharedMaterial is assigned
            // per renderer.
            if(!filter||!filter.sharedMesh||filter.sharedMesh.subMeshCount!=1)throw new System.InvalidOperationException("Reference05 module must have one submesh per named material: "+r.name);
            r.sharedMaterial=Surface(material,slot,st,gear,false);
            r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;r.receiveShadows=true;
        }
        if(outline)AddModuleOutline(key,art);
        return art;
    }
    /// <summary>
    /// Keys starting with ref05_gear_ get no outline. The hull is built once per cache key and
    /// shared by every later instance, which only gets PlaceOutline. The energy variant is cached
    /// under its own key because it leaves out the shard mesh.
    /// </summary>
    static void AddModuleOutline(string key,GameObject instance){
        if(key.StartsWith("ref05_gear_",System.StringComparison.Ordinal))return;
        bool energyActive=instance.activeInHierarchy
            &&ItemAuraOrnaments17.Available
            &&instance.GetComponentInChildren<WeaponShards>(true);
        var outlineKey=energyActive?key+"|energy17":key;
        if(!outlineMeshes.TryGetValue(outlineKey,out var hull)){
            bool keepHairTop=key.EndsWith("_head",System.StringComparison.Ordinal);
            var combine=new List<CombineInstance>();var temporaryMeshes=new List<Mesh>();int outlineVertices=0;
            foreach(var filter in instance.GetComponentsInChildren<MeshFilter>(true)){
                var mesh=filter.sharedMesh;
                if(!mesh)continue;
                // Skips outline children that already exist, so a hull never wraps another hull.
                if(((Object)filter).name=="outline")continue;
                // Generated ornaments have their own channel-specific outline
                // below.
                if(((Object)filter).name=="Ornament")continue;
                // While the energy effect is active, the separate shard mesh
                // is left out of this outline.
                if(energyActive&&((Object)filter).name=="shard"
                    &&filter.GetComponentInParent<WeaponShards>())continue;
                // Expresses each mesh in the instance root's space, the same space in which
                // PlaceOutline puts the hull at the origin.
                var sourceToHead=instance.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
                bool qualityGeometry=qualitySurfaceKeys.TryGetValue(mesh,out var surfaceKeys);
                // On head modules, non-quality meshes whose marker equals Shade are left out of
                // the silhouette.
                if(keepHairTop&&!qualityGeometry&&MaterialKey(mesh.name)==Shade)continue;
                bool cleanTaoistCrown=key=="ref05_taoist_head"
                    ||(keepHairTop&&key.StartsWith("eq05_taoist_",System.StringComparison.Ordinal));
                var cleanDuelistCrownCap=keepHairTop&&(key.StartsWith("eq05_duelist_",System.StringComparison.Ordinal)
                    ||key.StartsWith("ref05_duelist_",System.StringComparison.Ordinal));
                for(int i=0;i<mesh.subMeshCount;i++){
                    // Quality meshes give each submesh its own marker; other meshes use the single
                    // marker from the mesh name for every submesh.
                    string material=qualityGeometry?surfaceKeys[i]:MaterialKey(mesh.name);
                    Mesh meshForCombine=mesh;
                    int sourceSubmesh=i;
                    if(keepHairTop){
                        if(material=="ref05_hair_brown"||material=="ref05_hair_lavender"){
                            // Hair submeshes are replaced by the pruned hair shell, which has a
                            // single submesh, so the index becomes 0.
                            meshForCombine=HairOutlineShell(mesh,i,sourceToHead,cleanDuelistCrownCap);
                            sourceSubmesh=0;temporaryMeshes.Add(meshForCombine);
                        }
                    }
                    if(cleanTaoistCrown&&material==Straw){
                        // HatOutlineShell reads all of a mesh's triangles. A quality mesh is
                        // therefore first cut down to its straw submesh, while a non-quality mesh
                        // is all straw by its name.
                        if(qualityGeometry){
                            var materialMesh=new Mesh();materialMesh.name="Reference05_HatStrawProxy";meshForCombine=materialMesh;
                            meshForCombine.CombineMeshes(new[]{new CombineInstance{mesh=mesh,subMeshIndex=i,transform=Matrix4x4.identity}},true,true);
                            temporaryMeshes.Add(meshForCombine);
                        }
                        meshForCombine=HatOutlineShell(meshForCombine);sourceSubmesh=0;temporaryMeshes.Add(meshForCombine);
                    }
                    // Example: two meshes of 40000 vertices each total 80000, above the 16-bit
                    // index limit of 65535, so the hull switches to 32-bit indices.
                    outlineVertices+=meshForCombine.vertexCount;
                    combine.Add(new CombineInstance{mesh=meshForCombine,subMeshIndex=sourceSubmesh,transform=sourceToHead});
                }
            }
            // When nothing remains, no hull is cached and the method returns before PlaceOutline
            // and AddOrnamentOutline, so the next call scans the instance again.
            if(combine.Count==0)return;
            var combined=new Mesh();combined.name="Reference05_Outline_"+key;hull=combined;
            if(outlineVertices>65535)hull.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
            // Merging into one submesh lets the whole hull draw with the single Outline material.
            hull.CombineMeshes(combine.ToArray(),true,true);
            foreach(var temporary in temporaryMeshes)Object.Destroy(temporary);
            // Body modules get a thicker rim than props.
            float thickness=key.EndsWith("_head",System.StringComparison.Ordinal)||key.EndsWith("_torso",System.StringComparison.Ordinal)||key.EndsWith("_hips",System.StringComparison.Ordinal)||key.Contains("_arm_")||key.Contains("_leg_")?.03f:(key=="ref05_seal"||key.StartsWith("eq05_taoist_offhand_b01",System.StringComparison.Ordinal)?.012f:.018f);
            ExtrudeHull(hull,thickness);
            outlineMeshes[outlineKey]=hull;
        }
        PlaceOutline(hull,instance);
        AddOrnamentOutline(instance);
    }
    static void PlaceOutline(Mesh hull,GameObject instance){
        // Parents a child named outline at the instance origin, which is why earlier scans skip
        // that name; it takes the instance's layer.
        var instanced=Art.MeshObject("outline",hull,Art.Outline,instance.transform,Vector3.zero,false);
        instanced.layer=instance.layer;
        // The outline hull is drawn flat, without shadows or probe lighting.
        var outlineRenderer=instanced.GetComponent<MeshRenderer>();
        outlineRenderer.receiveShadows=false;
        outlineRenderer.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;
        outlineRenderer.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }
    // Move every shared vertex along its accumulated normal. Unlike scaling the
    // mesh about a centre, this keeps the hull a constant distance from the
    // surface, also across material seams.
    static void ExtrudeHull(Mesh hull,float thickness){
        // Positions are snapped to a 1e-5 grid so copies of a vertex split at seams share one
        // entry. Example: two copies of a corner with normals (1,0,0) and (0,1,0) both move along
        // (.707,.707,0)*thickness, so the seam stays closed.
        var vertices=hull.vertices;
        if(hull.normals.Length!=vertices.Length)hull.RecalculateNormals();
        var normals=hull.normals;
        var sum=new Dictionary<Vector3Int,Vector3>();
        for(int i=0;i<vertices.Length;i++){
            var quantized=Vector3Int.RoundToInt(vertices[i]*100000f);
            sum.TryGetValue(quantized,out var current);
            sum[quantized]=current+normals[i];
        }
        for(int i=0;i<vertices.Length;i++){
            var averaged=sum[Vector3Int.RoundToInt(vertices[i]*100000f)];
            // When the summed normals cancel out, the vertex falls back to its own normal so
            // normalizing never divides by zero.
            if(averaged.sqrMagnitude<.000001f)averaged=normals[i];
            vertices[i]+=averaged.normalized*thickness;
        }
        hull.vertices=vertices;hull.RecalculateBounds();
    }
    /// <summary>
    /// Gathers the Ornament meshes that AddModuleOutline skipped. The cache key lists their mesh
    /// names in order, plus an energy prefix, so different ornament sets never share a hull.
    /// </summary>
    static void AddOrnamentOutline(GameObject instance){
        var ornaments=new List<MeshFilter>();
        foreach(var filter in instance.GetComponentsInChildren<MeshFilter>(true))
            if(filter.sharedMesh&&((Object)filter).name=="Ornament")ornaments.Add(filter);
        if(ornaments.Count==0)return;

        // Leave glow out, and energy channels while the energy effect is active.
        bool hasEnergy=false;
        foreach(var filter in ornaments)
            for(int submesh=0;submesh<filter.sharedMesh.subMeshCount;submesh++)
                hasEnergy|=IsEnergyChannel17(filter.sharedMesh,submesh);
        bool energyActive=hasEnergy&&instance.activeInHierarchy
            &&ItemAuraOrnaments17.Available;
        var key=new System.Text.StringBuilder(energyActive
            ?"ornament_outline_energy17":"ornament_outline");
        foreach(var filter in ornaments)key.Append('|').Append(filter.sharedMesh.name);
        if(!outlineMeshes.TryGetValue(key.ToString(),out var hull)){
            var combine=new List<CombineInstance>();
            foreach(var filter in ornaments){
                var mesh=filter.sharedMesh;
                ornamentChannels.TryGetValue(mesh,out var channels);
                // A submesh without a channel record is outlined rather than
                // omitted.
                var sourceToRoot=instance.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
                for(int submesh=0;submesh<mesh.subMeshCount;submesh++){
                    string channel=channels!=null&&submesh<channels.Length?channels[submesh]:null;
                    bool energyChannel=channel!=null
                        &&channel.StartsWith("#energy:",System.StringComparison.Ordinal);
                    // Strips the 8-character #energy: prefix. Example: #energy:#glow becomes #glow
                    // and is always dropped, while #energy:x is dropped only while the energy
                    // effect is active.
                    if(energyChannel)channel=channel.Substring(8);
                    if(channel=="#glow"||(energyActive&&energyChannel))continue;
                    combine.Add(new CombineInstance{mesh=mesh,subMeshIndex=submesh,transform=sourceToRoot});
                }
            }
            if(combine.Count==0)return;
            var combined=new Mesh();combined.name="Reference05_OrnamentOutline";hull=combined;
            hull.CombineMeshes(combine.ToArray(),true,true);
            // Ornaments use the same fixed .018 rim as ordinary props.
            ExtrudeHull(hull,.018f);
            outlineMeshes[key.ToString()]=hull;
        }
        PlaceOutline(hull,instance);
    }
    // Build a silhouette from the hair islands that define the head outline;
    // the small loose back curtain is dropped.
    static Mesh HairOutlineShell(Mesh source,int submesh,Matrix4x4 sourceToHead,bool cleanDuelistCrownCap){
        // Groups this submesh's vertices into islands with union-find, welding them by snapped
        // position and then by shared triangles. It measures each island's bounds in head space
        // and keeps every island except the low, shallow back curtain. The output keeps
        // source-local coordinates, so the caller still applies sourceToHead.
        var vertices=source.vertices;var normals=source.normals;var triangles=source.GetTriangles(submesh);
        var parent=new int[vertices.Length];var quantized=new Dictionary<Vector3Int,int>();
        for(int i=0;i<parent.Length;i++)parent[i]=i;
        // Only vertices referenced by this submesh's triangles are welded, so the other hair
        // submeshes do not merge into these islands.
        foreach(int i in triangles){
            var key=Vector3Int.RoundToInt(vertices[i]*100000f);
            if(quantized.TryGetValue(key,out int other))Join(parent,i,other);else quantized[key]=i;
        }
        for(int tri=0;tri<triangles.Length;tri+=3){
            Join(parent,triangles[tri],triangles[tri+1]);
            Join(parent,triangles[tri],triangles[tri+2]);
        }
        var bounds=new Dictionary<int,Bounds>();
        foreach(int i in triangles){
            int root=Root(parent,i);
            // Classify islands in the shared head outline space, not in each
            // native hair asset's local offset.
            var point=sourceToHead.MultiplyPoint3x4(vertices[i]);
            if(!bounds.TryGetValue(root,out var box))box=new Bounds(point,Vector3.zero);else box.Encapsulate(point);
            bounds[root]=box;
        }
        var crown=new HashSet<int>();
        var topDisk=new HashSet<int>();
        foreach(var item in bounds){
            var box=item.Value;
            // The duelist crown cap is recognised by its measured bounds.
            if(cleanDuelistCrownCap
                &&Mathf.Abs(box.min.y-.38905f)<=.001f
                &&box.size.x>=.5f&&box.size.x<=.65f
                &&box.size.y>=.16f&&box.size.y<=.23f
                &&box.size.z>=.45f&&box.size.z<=.55f)topDisk.Add(item.Key);
            // The loose back curtain lives below and behind the face.
            if(!(box.center.z>.1f&&box.min.y<.4f&&box.size.y<=.21f&&box.size.z<=.11f))crown.Add(item.Key);
        }
        // Preserve the kept islands' original triangles, local vertices and
        // normals.
        var remap=new Dictionary<int,int>();var outVertices=new List<Vector3>();var outNormals=new List<Vector3>();var outTriangles=new List<int>();
        for(int tri=0;tri<triangles.Length;tri+=3){
            int island=Root(parent,triangles[tri]);
            if(!crown.Contains(island))continue;
            if(topDisk.Contains(island)){
                var a=sourceToHead.MultiplyPoint3x4(vertices[triangles[tri]]);
                var b=sourceToHead.MultiplyPoint3x4(vertices[triangles[tri+1]]);
                var c=sourceToHead.MultiplyPoint3x4(vertices[triangles[tri+2]]);
                // top holds the island's minimum y, the height that the flat-face test compares
                // against.
                float top=bounds[island].min.y;var headspaceNormal=Vector3.Cross(b-a,c-a);
                // Drop only the cap's flat faces at its lowest height that
                // point straight down.
                if(Mathf.Abs(a.y-top)<=.00001f&&Mathf.Abs(b.y-top)<=.00001f
                    &&Mathf.Abs(c.y-top)<=.00001f&&headspaceNormal.sqrMagnitude>1e-12f
                    &&headspaceNormal.normalized.y<-.995f)continue;
            }
            for(int corner=0;corner<3;corner++){
                int old=triangles[tri+corner];
                if(!remap.TryGetValue(old,out int added)){
                    added=outVertices.Count;remap[old]=added;outVertices.Add(vertices[old]);
                    // Sources without matching normals get an up vector, because ExtrudeHull needs
                    // a normal per vertex.
                    outNormals.Add(normals.Length==vertices.Length?normals[old]:Vector3.up);
                }
                outTriangles.Add(added);
            }
        }
        // Throws rather than returning an empty mesh when every island was removed.
        if(outTriangles.Count==0)throw new System.InvalidOperationException("Hair silhouette must retain its broad crown/side locks.");
        var hull=new Mesh();hull.name="Reference05_HairSilhouette";
        hull.SetVertices(outVertices);hull.SetNormals(outNormals);hull.SetTriangles(outTriangles,0);
        hull.RecalculateBounds();return hull;
    }
    // Keep the hat's large crown and brim islands, dropping small pieces and
    // the flat faces lying inside the hat along its main axis.
    static Mesh HatOutlineShell(Mesh source){
        // Welds every vertex of the single-submesh input by snapped position and by triangles,
        // then drops islands whose largest extent is below .3. Example: an island measuring .2 by
        // .1 by .25 is removed.
        var vertices=source.vertices;
        var triangles=source.triangles;
        var parent=new int[vertices.Length];
        var quantized=new Dictionary<Vector3Int,int>();
        for(int i=0;i<parent.Length;i++)parent[i]=i;
        for(int i=0;i<vertices.Length;i++){
            var key=Vector3Int.RoundToInt(vertices[i]*100000f);
            if(quantized.TryGetValue(key,out int other))Join(parent,i,other);
            else quantized[key]=i;
        }
        for(int tri=0;tri<triangles.Length;tri+=3){
            Join(parent,triangles[tri],triangles[tri+1]);
            Join(parent,triangles[tri],triangles[tri+2]);
        }
        var bounds=new Dictionary<int,Bounds>();
        for(int i=0;i<vertices.Length;i++){
            int root=Root(parent,i);
            if(!bounds.TryGetValue(root,out var box))box=new Bounds(vertices[i],Vector3.zero);else box.Encapsulate(vertices[i]);
            bounds[root]=box;
        }
        var kept=new List<int>();
        for(int tri=0;tri<triangles.Length;tri+=3){
            var node=bounds[Root(parent,triangles[tri])];
            var size=node.size;
            if(Mathf.Max(size.x,Mathf.Max(size.y,size.z))<.3f)continue;
            kept.Add(triangles[tri]);kept.Add(triangles[tri+1]);kept.Add(triangles[tri+2]);
        }
        if(kept.Count==0)throw new System.InvalidOperationException("Taoist hat outline has no crown or brim.");
        // Use the largest face's normal as the hat's main axis.
        var secant=Vector3.zero;float best=0;
        for(int tri=0;tri<kept.Count;tri+=3){
            var candidate=Vector3.Cross(vertices[kept[tri+1]]-vertices[kept[tri]],vertices[kept[tri+2]]-vertices[kept[tri]]);
            float sqr=candidate.sqrMagnitude;
            if(sqr>best){best=sqr;secant=candidate.normalized;}
        }
        float minP=float.PositiveInfinity,maxP=float.NegativeInfinity;
        foreach(int i in kept){
            float p=Vector3.Dot(vertices[i],secant);
            minP=Mathf.Min(minP,p);maxP=Mathf.Max(maxP,p);
        }
        var remap=new Dictionary<int,int>();
        var outVertices=new List<Vector3>();
        var outTriangles=new List<int>();
        for(int tri=0;tri<kept.Count;tri+=3){
            var a=vertices[kept[tri]];var b=vertices[kept[tri+1]];var c=vertices[kept[tri+2]];
            var triangleNormal=Vector3.Cross(b-a,c-a).normalized;
            float centerP=Vector3.Dot((a+b+c)/3f,secant);
            // Drop faces facing along the axis that lie strictly inside the
            // hat's extent; every other face is kept as authored.
            bool caimouTerminal=Mathf.Abs(Vector3.Dot(triangleNormal,secant))>.995f
                &&centerP>minP+0.0005f&&centerP<maxP-0.0005f;
            if(caimouTerminal)continue;
            for(int corner=0;corner<3;corner++){
                int oldIndex=kept[tri+corner];
                if(!remap.TryGetValue(oldIndex,out int added)){
                    added=outVertices.Count;remap[oldIndex]=added;outVertices.Add(vertices[oldIndex]);
                }
                outTriangles.Add(added);
            }
        }
        var hull=new Mesh();hull.name="Reference05_HatSilhouette";
        hull.SetVertices(outVertices);hull.SetTriangles(outTriangles,0);
        // Only positions were copied, so normals are rebuilt from the kept triangles.
        hull.RecalculateNormals();hull.RecalculateBounds();
        return hull;
    }
    static int Root(int[] parent,int index){
        // Path halving points each visited node at its grandparent, keeping later lookups short.
        while(parent[index]!=index){parent[index]=parent[parent[index]];index=parent[index];}
        return index;
    }
    /// <summary>
    /// Puts a's root under b's root; joining two members of the same island changes nothing.
    /// </summary>
    static void Join(int[] parent,int a,int b){parent[Root(parent,a)]=Root(parent,b);}
    // Recover the material marker that follows the last double underscore of
    // a renderer or mesh name.
    static string MaterialKey(string name){
        // Example: a name like Hat__a__ref05_steel yields ref05_steel, because the last double
        // underscore wins. A name without one yields an empty string.
        int index=name.LastIndexOf("__",System.StringComparison.Ordinal);
        return index<0?"":name.Substring(index+2);
    }
}
}
