/*
 * Builds per-rig equipment masks and swaps glowing item parts onto a shared aura shader.
 * ItemAuraMask17 walks a rig's mesh renderers and assigns each one an equipment slot. It merges
 * readable opaque geometry into one mesh per owner, code and layer, and draws a renderer directly
 * when its mesh is unreadable or the vertex budget is spent. ItemAuraOrnaments17 gives chosen
 * ornament renderers one light material per slot, remembers their original materials and restores
 * them when the component is destroyed. ItemAuraPalette17 packs a 2-bit colour choice for weapon,
 * offhand and body into one versioned code, and turns that code back into violet, blue or gold.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>
    /// The caller owns each instance and must Dispose it to free the generated meshes. Valid
    /// reports when the rig has changed enough that the mask should be rebuilt.
    /// </summary>
    internal sealed class ItemAuraMask17:IDisposable
    {
        /// <summary>
        /// One draw source. When mesh is set it is a merged mesh drawn with follow's matrix.
        /// Otherwise direct is drawn as-is over the listed submeshes. code is the slot index plus
        /// one, or 0 when that slot has no eligible item.
        /// </summary>
        internal sealed class Part
        {
            internal Transform follow;
            internal Mesh mesh;
            internal Renderer direct;
            internal int[] submeshes;
            internal int code,layer;
            /// <summary>
            /// A merged part counts as one draw. A direct part counts one draw per kept submesh, so
            /// three kept submeshes give 3.
            /// </summary>
            internal int Draws=>mesh?1:submeshes.Length;
        }

        internal int Draws{get;private set;}
        internal int SelectedDraws{get;private set;}
        internal int Vertices{get;private set;}
        /// <summary>
        /// Covers merged meshes only: 24 bytes per vertex for position plus normal, and 2 or 4
        /// bytes per index.
        /// </summary>
        internal long Bytes{get;private set;}
        internal int DirectFallbacks{get;private set;}
        internal readonly List<Part>parts=new List<Part>(32);
        /// <summary>
        /// sources and states run in parallel. states[i] records whether sources[i] was enabled and
        /// active at build time, including renderers that were then left out of the mask.
        /// </summary>
        readonly List<Renderer>sources=new List<Renderer>(64);
        readonly List<bool>states=new List<bool>(64);
        /// <summary>
        /// Parallel lists of every kept renderer with a non-zero code, whether merged or direct,
        /// used by BoundsFor.
        /// </summary>
        readonly List<Renderer>selectedSources=new List<Renderer>(32);
        readonly List<int>selectedCodes=new List<int>(32);

        /// <summary>
        /// An ornament entry wins, then the nearest ReferenceItemVisual parent, then whichever held
        /// geometry contains the renderer. A held slot (0 or 1) reached without an ornament entry
        /// is kept only if the renderer sits under that holder's geometry, so a visual parented
        /// elsewhere gets -1, meaning no slot.
        /// </summary>
        internal static PreviewBinding18 Binding18(HumanoidRig rig,Renderer renderer,
            Dictionary<Renderer,Slot>ornaments,bool includeInactive=false)
        {
            bool attached=ornaments.TryGetValue(renderer,out Slot slot);
            var origin=renderer.GetComponentInParent<ReferenceItemVisual>(includeInactive);
            int result=attached?(int)slot:origin?(int)origin.Slot:
                (int)HeldSlot(rig,renderer.transform);
            if(!attached&&result>=0&&result<=1&&!InHeldGeometry(rig,renderer.transform,result))
                result=-1;
            return new PreviewBinding18{slot=result,ornament=attached};
        }

        /// <summary>
        /// Live build: slots come from Binding18 against the rig and its ornament dictionary.
        /// </summary>
        internal ItemAuraMask17(HumanoidRig rig,GearLook gear,Dictionary<Renderer,Slot>ornaments):
            this(rig.transform,rig,gear,ornaments,null){}

        /// <summary>
        /// Preview build: slots come from the dictionary and no rig is used. Every renderer missing
        /// from the dictionary is skipped.
        /// </summary>
        internal ItemAuraMask17(Transform root,GearLook gear,
            Dictionary<Renderer,PreviewBinding18>preview):this(root,null,gear,null,preview){}

        ItemAuraMask17(Transform root,HumanoidRig rig,GearLook gear,
            Dictionary<Renderer,Slot>ornaments,Dictionary<Renderer,PreviewBinding18>preview)
        {
            // Merged geometry accumulates per (owner transform, code, layer), so each distinct
            // combination becomes one part.
            var groups=new Dictionary<(Transform,int,int),Group>();
            // Any failure, including the draw ceiling below, destroys the meshes built so far
            // before the exception propagates.
            try
            {
                // Inactive children are included so that their build-time state is recorded and a
                // later activation makes Valid fail.
                var renderers=root.GetComponentsInChildren<MeshRenderer>(true);
                for(int q=0;q<renderers.Length;q++)
                {
                    var renderer=renderers[q];
                    if(Skip(renderer))continue;
                    PreviewBinding18 preview18=default;
                    // In preview mode unlisted renderers are dropped before being recorded, so
                    // Valid never watches them.
                    if(preview!=null&&!preview.TryGetValue(renderer,out preview18))continue;
                    var filter=renderer.GetComponent<MeshFilter>();
                    if(!filter||!filter.sharedMesh)continue;
                    sources.Add(renderer);
                    bool st=renderer.enabled&&renderer.gameObject.activeInHierarchy;
                    states.Add(st);
                    // Disabled renderers stay in sources and states but contribute no geometry.
                    if(!st)continue;
                    if(preview==null)preview18=Binding18(rig,renderer,ornaments);
                    int code=0;int direct=preview18.slot;bool attachedOrnament=preview18.ornament;
                    // Only slots 0 to 5 with an eligible item get a code. Using slot+1 keeps 0
                    // free for unselected, so slot 2 with an eligible item gives code 3.
                    if(ItemAuraPalette17.Eligible(direct>=0&&direct<6
                        ?ItemAuraWorld17.ItemAt(gear,direct):null))
                        code=direct+1;
                    var mesh=filter.sharedMesh;
                    var materials=renderer.sharedMaterials;
                    var submeshes=new List<int>();
                    for(int submesh=0;submesh<mesh.subMeshCount;submesh++)
                    {
                        // Submeshes beyond the material array use its last material. A renderer
                        // with no materials gives null.
                        var material=materials.Length>0
                            ?materials[Mathf.Min(submesh,materials.Length-1)]:null;
                        // A submesh is kept when its material's render queue is below 2500, or
                        // when the renderer is an attached ornament of a selected slot, which
                        // keeps every submesh whatever its material. && binds tighter than ||.
                        if(material&& material.renderQueue<2500
                            ||code>0&&attachedOrnament)submeshes.Add(submesh);
                    }
                    if(submeshes.Count==0)continue;
                    // Selected renderers feed BoundsFor whether they end up merged or drawn
                    // directly.
                    if(code>0)
                    {
                        selectedSources.Add(renderer);
                        selectedCodes.Add(code);
                    }
                    // Merging copies vertex data on the CPU, so unreadable meshes go direct, and
                    // 250000 caps the merged total. With 249000 already merged, a 2000-vertex mesh
                    // goes direct. Vertices counts merged vertices only, so a later, smaller mesh
                    // can still merge.
                    if(!mesh.isReadable||Vertices+mesh.vertexCount>250000)
                    {
                        parts.Add(new Part{direct=renderer,follow=renderer.transform,
                            code=code,layer=renderer.gameObject.layer,
                            submeshes=submeshes.ToArray()});
                        DirectFallbacks++;continue;
                    }
                    string n=renderer.name;
                    // Renderers whose names carry one of these prefixes and contain "__" are
                    // merged under their parent, so sibling pieces share a group. A renderer
                    // without a parent, or with other names, groups under its own transform.
                    var owner=(n.StartsWith("ref05_",StringComparison.Ordinal)
                        ||n.StartsWith("eq05_",StringComparison.Ordinal))
                        &&n.Contains("__")&&renderer.transform.parent
                        ?renderer.transform.parent:renderer.transform;
                    var key=(owner,code,renderer.gameObject.layer);
                    if(!groups.TryGetValue(key,out var target))
                    {
                        target=new Group{follow=owner,code=code,layer=renderer.gameObject.layer};
                        groups.Add(key,target);
                    }
                    // Vertices are baked into the owner's local space so the merged part can be
                    // drawn with follow's matrix and move with it.
                    var localToOwner=owner.worldToLocalMatrix*renderer.localToWorldMatrix;
                    // The inverse-transpose keeps normals perpendicular to surfaces under
                    // non-uniform scale. Each result is renormalised below.
                    var normalMatrix=localToOwner.inverse.transpose;
                    var vertices=mesh.vertices;var normals=mesh.normals;
                    // Triangle indices of this mesh are shifted by the vertices already in the
                    // group. After 500 existing vertices, index 7 becomes 507.
                    int offset=target.vertices.Count;
                    for(int i=0;i<vertices.Length;i++)
                    {
                        target.vertices.Add(localToOwner.MultiplyPoint3x4(vertices[i]));
                        // A mesh whose normal count doesn't match its vertex count gets up-facing
                        // normals.
                        target.normals.Add(normalMatrix.MultiplyVector(
                            normals.Length==vertices.Length?normals[i]:Vector3.up).normalized);
                    }
                    foreach(int submesh in submeshes)
                        foreach(int t in mesh.GetTriangles(submesh))
                            target.triangles.Add(offset+t);
                    Vertices+=vertices.Length;
                }
                foreach(var g in groups.Values)
                {
                    // 16-bit indices can address only 65536 vertices, so larger groups switch to
                    // 32-bit.
                    var mesh=new Mesh{name="ItemAura17 private slot mask",
                        hideFlags=HideFlags.HideAndDontSave,
                        indexFormat=g.vertices.Count>65535
                            ?IndexFormat.UInt32:IndexFormat.UInt16};
                    mesh.SetVertices(g.vertices);mesh.SetNormals(g.normals);
                    mesh.SetTriangles(g.triangles,0);mesh.RecalculateBounds();
                    // For 1000 vertices and 3000 indices the estimate is 1000*24 + 3000*2 = 30000
                    // bytes.
                    Bytes+=g.vertices.Count*24L+g.triangles.Count*(g.vertices.Count>65535?4L:2L);
                    // Passing true frees the CPU copy, so the mask mesh is no longer readable
                    // afterwards.
                    mesh.UploadMeshData(true);
                    parts.Add(new Part{follow=g.follow,mesh=mesh,code=g.code,layer=g.layer});
                }
                // Totals are taken once all parts exist, merged and direct alike.
                foreach(var part in parts)
                {
                    Draws+=part.Draws;
                    if(part.code>0)SelectedDraws+=part.Draws;
                }
                // A rig needing more than 384 draws throws. The catch then disposes what was
                // built.
                if(Draws>384)throw new InvalidOperationException(
                    "Rig exceeds the equipment mask ceiling of384 draws.");
            }
            catch{Dispose();throw;}
        }

        /// <summary>
        /// The weapon holder is tested before the offhand, so a transform under both resolves to 0.
        /// </summary>
        static int HeldSlot(HumanoidRig rig,Transform part)
        {
            if(InHeldGeometry(rig,part,0))return 0;
            if(InHeldGeometry(rig,part,1))return 1;
            return -1;
        }
        /// <summary>
        /// Slot 0 uses rig.weapon and any other value uses rig.offhand. Membership is checked
        /// against the named geometry child if one exists, otherwise against the whole holder. A
        /// missing holder gives false.
        /// </summary>
        static bool InHeldGeometry(HumanoidRig rig,Transform part,int slot)
        {
            var holder=slot==0?rig.weapon:rig.offhand;
            if(!holder)return false;
            var geometry=holder.Find(slot==0?"WeaponGeometry":"OffhandGeometry");
            return part.IsChildOf(geometry?geometry:holder);
        }

        /// <summary>
        /// Excludes renderers named "outline" or starting with aura, asc16 or Fx_, plus any
        /// carrying WeaponAura or sitting under an AscendantAura16.Corona. A destroyed renderer
        /// also counts as skipped.
        /// </summary>
        internal static bool Skip(Renderer renderer,bool includeInactive=false)
        {
            if(!renderer)return true;
            string n=renderer.name;
            return n=="outline"||n.StartsWith("aura",StringComparison.OrdinalIgnoreCase)
                ||n.StartsWith("asc16",StringComparison.OrdinalIgnoreCase)
                ||n.StartsWith("Fx_",StringComparison.Ordinal)
                ||renderer.GetComponent<WeaponAura>()
                ||renderer.GetComponentInParent<AscendantAura16.Corona>(includeInactive);
        }
        /// <summary>
        /// Returns false as soon as any recorded renderer is destroyed or its enabled-and-active
        /// state differs from build time.
        /// </summary>
        internal bool Valid()
        {
            for(int i=0;i<sources.Count;i++)
                if(!sources[i]||states[i]!=(sources[i].enabled&&sources[i].gameObject.activeInHierarchy))
                    return false;
            return true;
        }
        /// <summary>
        /// Unions the world bounds of selected renderers that are currently enabled, active and on
        /// a layer set in cullingMask. With onlyCode at -1 every code counts. Returns false and
        /// default bounds when nothing qualifies.
        /// </summary>
        internal bool BoundsFor(int cullingMask,out Bounds bounds,int onlyCode=-1)
        {
            bounds=default;bool has=false;
            for(int i=0;i<selectedSources.Count;i++)
            {
                if(onlyCode>=0&&selectedCodes[i]!=onlyCode)continue;
                var r=selectedSources[i];
                if(!r||!r.enabled||!r.gameObject.activeInHierarchy
                    ||(cullingMask&(1<<r.gameObject.layer))==0)continue;
                if(!has){bounds=r.bounds;has=true;}else bounds.Encapsulate(r.bounds);
            }
            return has;
        }
        /// <summary>
        /// Destroy is used during play and DestroyImmediate in the editor, where Destroy isn't
        /// allowed. A second call finds empty lists and does nothing.
        /// </summary>
        public void Dispose()
        {
            foreach(var p in parts)
                if(p.mesh)
                {
                    if(Application.isPlaying)UnityEngine.Object.Destroy(p.mesh);
                    else UnityEngine.Object.DestroyImmediate(p.mesh);
                }
            parts.Clear();sources.Clear();states.Clear();
            selectedSources.Clear();selectedCodes.Clear();
        }

        /// <summary>
        /// Accumulates owner-space vertices, normals and rebased indices before the group becomes a
        /// single mesh.
        /// </summary>
        sealed class Group
        {
            internal Transform follow;
            internal int code,layer;
            internal readonly List<Vector3>vertices=new List<Vector3>();
            internal readonly List<Vector3>normals=new List<Vector3>();
            internal readonly List<int>triangles=new List<int>();
        }

        /// <summary>
        /// slot is -1 when no slot applies. ornament is true only when the slot came from the
        /// ornament dictionary.
        /// </summary>
        internal struct PreviewBinding18
        {
            internal int slot;
            internal bool ornament;
        }
    }

    /// <summary>
    /// Added to a rig on first Apply. It owns the per-slot light materials and the original
    /// materials and shadow modes of every renderer it changed.
    /// </summary>
    public sealed class ItemAuraOrnaments17:MonoBehaviour
    {
        static Shader shader;
        /// <summary>
        /// The shader is loaded once into the static field. Later checks reuse it and still require
        /// it to be supported.
        /// </summary>
        public static bool Available=>ItemLook16.On&&!LiveConfig.Off("ascendant")
            &&ItemAuraWorld17.Available
            &&(shader||(shader=Resources.Load<Shader>(
                "JalsafenArt/ItemAura17/ItemAuraOrnament17")))&&shader.isSupported;
        /// <summary>
        /// Keyed by renderer, these hold what OnDestroy writes back.
        /// </summary>
        readonly Dictionary<Renderer,Material[]>originals=new Dictionary<Renderer,Material[]>();
        readonly Dictionary<Renderer,ShadowCastingMode>shadows=
            new Dictionary<Renderer,ShadowCastingMode>();
        /// <summary>
        /// One light material per slot, shared by every renderer replaced for that slot.
        /// </summary>
        readonly Dictionary<Slot,Material>lights=new Dictionary<Slot,Material>();

        /// <summary>
        /// Does nothing for an inactive rig, unspecified equipment, a non-zero body glow, or when
        /// the aura is unavailable. Otherwise every mesh renderer is tested in branch order and the
        /// first matching branch decides its slot.
        /// </summary>
        public static void Attach(HumanoidRig rig,HumanoidStyle style,GearLook gear)
        {
            if(!rig||!rig.gameObject.activeInHierarchy)return;
            if(!gear.equipmentSpecified)return;
            if(style.bodyGlow.maxColorComponent>0.001f||!Available)return;
            var renderers=rig.GetComponentsInChildren<MeshRenderer>(true);
            for(int i=0;i<renderers.Length;i++)
            {
                var r=renderers[i];
                // Floaters directly under the torso take BodySlot. Shards under WeaponShards take
                // offhand when under the offhand, otherwise weapon. Scythe runes and flames need
                // an eligible item on the holder they sit under. Any other renderer under a
                // Legendary-or-better item visual has only its energy channels replaced.
                if(r.name=="Floater"&&r.transform.parent==rig.torso)
                    Apply(rig,r,gear,BodySlot(gear));
                else if(r.name=="shard"&&r.GetComponentInParent<WeaponShards>())
                    Apply(rig,r,gear,rig.offhand&&r.transform.IsChildOf(rig.offhand)
                        ?Slot.Offhand:Slot.Weapon);
                else if(style.weapon==WeaponKind.Scythe&&(r.name=="runes"||r.name=="flame"))
                {
                    if(rig.weapon&&r.transform.IsChildOf(rig.weapon)
                        &&ItemAuraPalette17.Eligible(gear.weaponItem))
                        Apply(rig,r,gear,Slot.Weapon);
                    else if(rig.offhand&&r.transform.IsChildOf(rig.offhand)
                        &&ItemAuraPalette17.Eligible(gear.offhandItem))
                        Apply(rig,r,gear,Slot.Offhand);
                }
                else
                {
                    var origin=r.GetComponentInParent<ReferenceItemVisual>();
                    if(origin&&origin.Item!=null&&origin.Item.rarity>=Rarity.Legendary)
                        Apply(rig,r,gear,origin.Slot,true);
                }
            }
            // Runs after Apply so that light materials made earlier also pick up the current gear
            // colours.
            Recolour(rig,gear);
        }

        /// <summary>
        /// Returns quietly when the rig has no aura component. Each slot's colour passes through
        /// ReaperSkinLight by ref before being written, and is converted to linear when the project
        /// uses linear colour space.
        /// </summary>
        public static void Recolour(HumanoidRig rig,GearLook gear)
        {
            var aura=rig?rig.GetComponent<ItemAuraOrnaments17>():null;
            if(!aura)return;
            foreach(var pair in aura.lights)
            {
                var color=ItemAuraPalette17.ColorFor(ItemAt(gear,pair.Key),gear);
                ReferenceCharacterArt.ReaperSkinLight(rig,pair.Key,ref color);
                pair.Value.SetColor("_BaseColor",QualitySettings.activeColorSpace==ColorSpace.Linear
                    ?color.linear:color);
            }
            // Lantern flames and their "lanternLight" lights are recoloured only when the offhand
            // is eligible and already has a light material.
            if(!ItemAuraPalette17.Eligible(gear.offhandItem)
                ||!aura.lights.ContainsKey(Slot.Offhand))return;
            foreach(var flame in rig.GetComponentsInChildren<SoulLanternFlame>(true))
            {
                flame.color=ItemAuraPalette17.ColorFor(gear.offhandItem,gear);
                foreach(var light in flame.GetComponentsInChildren<Light>(true))
                    if(light.name=="lanternLight")light.color=flame.color;
            }
        }

        /// <summary>
        /// Any slot not listed falls back to the chest item.
        /// </summary>
        static Item ItemAt(GearLook gear,Slot slot)
        {
            switch(slot)
            {
                case Slot.Offhand:return gear.offhandItem;
                case Slot.Helm:return gear.helmItem;
                case Slot.Gloves:return gear.handsItem;
                case Slot.Boots:return gear.feetItem;
                case Slot.Weapon:return gear.weaponItem;
                default:return gear.chestItem;
            }
        }

        /// <summary>
        /// A material counts as an energy channel by its name prefix, or when ReferenceCharacterArt
        /// reports that submesh of the mesh as one.
        /// </summary>
        static bool Energy(Renderer renderer,Material material,int submesh)
        {
            var filter=renderer.GetComponent<MeshFilter>();
            return material&&material.name.StartsWith("EraGlow|",StringComparison.Ordinal)
                ||filter&&ReferenceCharacterArt.IsEnergyChannel17(filter.sharedMesh,submesh);
        }

        /// <summary>
        /// Eligible body pieces win in chest, helm, gloves, boots order. Failing that, the rarest
        /// Legendary-or-better item of all six wins, ties broken by higher ilvl and then by array
        /// order. With only a legendary weapon at ilvl 80 and a legendary offhand at ilvl 90, the
        /// offhand's slot is returned. With no such item the result is Chest.
        /// </summary>
        public static Slot BodySlot(GearLook gear)
        {
            if(ItemAuraPalette17.Eligible(gear.chestItem))return Slot.Chest;
            if(ItemAuraPalette17.Eligible(gear.helmItem))return Slot.Helm;
            if(ItemAuraPalette17.Eligible(gear.handsItem))return Slot.Gloves;
            if(ItemAuraPalette17.Eligible(gear.feetItem))return Slot.Boots;
            Item r=null;
            var epics=new[]{gear.chestItem,gear.helmItem,gear.weaponItem,
                gear.handsItem,gear.feetItem,gear.offhandItem};
            for(int i=0;i<epics.Length;i++)
                if(epics[i]!=null&&epics[i].rarity>=Rarity.Legendary
                    &&(r==null||epics[i].rarity>r.rarity
                    ||epics[i].rarity==r.rarity&&epics[i].ilvl>r.ilvl))r=epics[i];
            return r!=null?r.slot:Slot.Chest;
        }

        /// <summary>
        /// With glowChannelsOnly, only energy-channel submeshes are swapped, and a renderer without
        /// any is left untouched.
        /// </summary>
        public static void Apply(HumanoidRig rig,Renderer renderer,GearLook gear,Slot slot,
            bool glowChannelsOnly=false)
        {
            if(!rig||!renderer||!rig.gameObject.activeInHierarchy||!Available)return;
            var materials=renderer.sharedMaterials;
            if(glowChannelsOnly)
            {
                bool found=false;
                for(int i=0;i<materials.Length;i++)found|=Energy(renderer,materials[i],i);
                if(!found)return;
            }
            if(!shader)shader=Resources.Load<Shader>("JalsafenArt/ItemAura17/ItemAuraOrnament17");
            if(!shader||!shader.isSupported)return;
            var aura=rig.GetComponent<ItemAuraOrnaments17>();
            if(!aura)aura=rig.gameObject.AddComponent<ItemAuraOrnaments17>();
            // Each renderer is replaced at most once, so the stored originals are never
            // overwritten with aura materials.
            if(aura.originals.ContainsKey(renderer))return;
            var item=ItemAt(gear,slot);
            // The first renderer of a slot creates its light material. Later ones share it, and
            // Recolour updates its colour.
            if(!aura.lights.TryGetValue(slot,out var light))
            {
                light=new Material(shader)
                {name="ItemAura17 energy "+slot,
                    hideFlags=HideFlags.HideAndDontSave};
                var color=ItemAuraPalette17.ColorFor(item,gear);
                ReferenceCharacterArt.ReaperSkinLight(rig,slot,ref color);
                light.SetColor("_BaseColor",QualitySettings.activeColorSpace
                    ==ColorSpace.Linear?color.linear:color);
                light.SetFloat("_Fill",0.2f);light.SetFloat("_RimAlpha",0.58f);
                light.SetFloat("_RimPower",1.6f);
                aura.lights.Add(slot,light);
            }
            // Originals and shadow mode are recorded before replacement so OnDestroy can restore
            // them.
            aura.originals.Add(renderer,materials);
            aura.shadows.Add(renderer,renderer.shadowCastingMode);
            var replacement=new Material[materials.Length];
            for(int i=0;i<replacement.Length;i++)
                replacement[i]=!glowChannelsOnly||Energy(renderer,materials[i],i)?light:materials[i];
            renderer.sharedMaterials=replacement;
            // Shadows are turned off only when the whole renderer becomes aura. Partial swaps keep
            // casting.
            if(!glowChannelsOnly)renderer.shadowCastingMode=ShadowCastingMode.Off;
            ItemAuraWorld17.RegisterOrnament(rig,renderer,slot);
        }

        /// <summary>
        /// Picks the slot with the same rules as Attach but reads source and writes only target.
        /// Nothing is recorded for restoring. The caller's lights dictionary receives and owns any
        /// new material.
        /// </summary>
        internal static bool CopyPreview18(HumanoidRig rig,Renderer source,Renderer target,GearLook gear,
            WeaponKind weaponKind,Dictionary<Slot,Material>lights,out Slot slot)
        {
            slot=Slot.Chest;bool multi=false;
            if(!rig||!source||!target||!Available)return false;
            if(source.name=="Floater"&&source.transform.parent==rig.torso)slot=BodySlot(gear);
            else if(source.name=="shard"&&source.GetComponentInParent<WeaponShards>(true))
                slot=rig.offhand&&source.transform.IsChildOf(rig.offhand)
                    ?Slot.Offhand:Slot.Weapon;
            else if(weaponKind==WeaponKind.Scythe
                &&(source.name=="runes"||source.name=="flame"))
            {
                if(rig.weapon&&source.transform.IsChildOf(rig.weapon)
                    &&ItemAuraPalette17.Eligible(gear.weaponItem))slot=Slot.Weapon;
                else if(rig.offhand&&source.transform.IsChildOf(rig.offhand)
                    &&ItemAuraPalette17.Eligible(gear.offhandItem))slot=Slot.Offhand;
                else return false;
            }
            else
            {
                var origin=source.GetComponentInParent<ReferenceItemVisual>(true);
                if(!origin||origin.Item==null||origin.Item.rarity<Rarity.Legendary)return false;
                slot=origin.Slot;multi=true;
            }
            var materials=source.sharedMaterials;
            bool energyOwner=false;
            for(int i=0;i<materials.Length;i++)
                energyOwner|=!multi||Energy(source,materials[i],i)
                    ||(materials[i]&&materials[i].shader==shader);
            if(!energyOwner)return false;
            if(!lights.TryGetValue(slot,out var light))
            {
                light=new Material(shader){name="ItemAura18 preview energy "+slot,
                    hideFlags=HideFlags.HideAndDontSave};
                var color=ItemAuraPalette17.ColorFor(ItemAt(gear,slot),gear);
                light.SetColor("_BaseColor",QualitySettings.activeColorSpace
                    ==ColorSpace.Linear?color.linear:color);
                light.SetFloat("_Fill",0.2f);light.SetFloat("_RimAlpha",0.58f);
                light.SetFloat("_RimPower",1.6f);lights.Add(slot,light);
            }
            var replacement=new Material[materials.Length];
            for(int i=0;i<replacement.Length;i++)
                replacement[i]=!multi||Energy(source,materials[i],i)
                    ||(materials[i]&&materials[i].shader==shader)?light:materials[i];
            target.sharedMaterials=replacement;
            return true;
        }

        /// <summary>
        /// Restores only renderers that still exist, then destroys the light materials this
        /// component created.
        /// </summary>
        void OnDestroy()
        {
            foreach(var p in originals)if(p.Key)p.Key.sharedMaterials=p.Value;
            foreach(var p in shadows)if(p.Key)p.Key.shadowCastingMode=p.Value;
            foreach(var m in lights.Values)if(m)Destroy(m);
            originals.Clear();shadows.Clear();lights.Clear();
        }
    }

    // Bundled palette, constrained to epic/mythic items.
    public static class ItemAuraPalette17
    {
        /// <summary>
        /// Bit 6 marks a captured code. Clean turns anything outside 64 to 127 into 0, meaning no
        /// captured choice.
        /// </summary>
        public const int VersionBit=64,MaxCode=127;
        /// <summary>
        /// Values 1, 2 and 3 force violet, blue and gold. Any other positive value forces violet,
        /// and 0 or below leaves colours to the code.
        /// </summary>
        public static int QaForce20;
        public static int Clean(int code)
        {
            return code<VersionBit||code>MaxCode?0:code;
        }
        /// <summary>
        /// Slots outside 0 to 5 are never eligible. Weapon and offhand need Legendary or better.
        /// Other slots need Mythic with ilvl of at least 100.
        /// </summary>
        public static bool Eligible(Item item)
        {
            if(item==null||(int)item.slot<0||(int)item.slot>=6)return false;
            return item.slot<=Slot.Offhand?item.rarity>=Rarity.Legendary
                :item.rarity==Rarity.Mythic&&!(item.ilvl<100);
        }
        /// <summary>
        /// Mixes slot, power, base index and design with FNV-1a style steps, folds the high half
        /// into the low half, and maps the result to 1 to 3. A non-null item therefore never yields
        /// 0, which stays free for none.
        /// </summary>
        public static int IdentityCode(Item item,PlayerClass cls)
        {
            if(item==null)return 0;
            var spec=ReferenceEquipmentCatalog.Resolve(item,cls,item.slot);
            uint h=2166136261u;
            h=(h^(uint)item.slot)*16777619u;
            h=(h^(uint)item.power)*16777619u;
            h=(h^(uint)spec.BaseIndex)*16777619u;
            h=(h^(uint)spec.Design)*16777619u;
            h^=h>>16;
            return 1+(int)(h%3u);
        }
        /// <summary>
        /// Weapon, offhand and body take 2 bits each at shifts 0, 2 and 4 under VersionBit. Weapon
        /// 2, offhand 3 and body 1 give 64|2|12|16 = 94. A null inventory gives 64, which decodes
        /// to no choice for every slot.
        /// </summary>
        public static int Capture(Inventory inventory)
        {
            if(inventory==null)return VersionBit;
            Item body=null;int weapon=0,offhand=0;
            for(int slot=0;slot<6;slot++)
            {
                var item=inventory.Equipped((Slot)slot);
                if(!Eligible(item))continue;
                if(slot==(int)Slot.Weapon)weapon=IdentityCode(item,inventory.cls);
                else if(slot==(int)Slot.Offhand)offhand=IdentityCode(item,inventory.cls);
                // Eligible slots from Helm upward compete for the body field through Stronger.
                if(slot>=(int)Slot.Helm&&Stronger(item,body))body=item;
            }
            int body2=body!=null?IdentityCode(body,inventory.cls):0;
            return VersionBit|weapon|(offhand<<2)|(body2<<4);
        }
        /// <summary>
        /// NaN and infinite scores become 0 so comparisons stay ordered.
        /// </summary>
        static float Score(Item item)
        {
            float v=item.Score();
            return float.IsNaN(v)||float.IsInfinity(v)?0f:v;
        }
        /// <summary>
        /// Higher score wins, then higher ilvl, then the lower slot value.
        /// </summary>
        static bool Stronger(Item candidate,Item current)
        {
            if(current==null)return true;
            float a=Score(candidate),b=Score(current);
            return a!=b?a>b:candidate.ilvl!=current.ilvl?candidate.ilvl>current.ilvl
                :candidate.slot<current.slot;
        }
        static readonly Color Violet=Art.Hex("b48cff");
        static readonly Color Blue=Art.Hex("65d8ff");
        static readonly Color Gold=Art.Hex("ffd175");
        /// <summary>
        /// Weapon reads bits 0-1, offhand bits 2-3, and every other item or null reads bits 4-5.
        /// With code 94 the weapon gives 2 (blue), the offhand (94&gt;&gt;2)&amp;3 = 3 (gold), and
        /// the body (94&gt;&gt;4)&amp;3 = 1 (violet).
        /// </summary>
        public static Color ColorFor(Item item,GearLook gear)
        {
            if(QaForce20>0)return QaForce20==1?Violet:QaForce20==2?Blue
                :QaForce20==3?Gold:Violet;
            int code=Clean(gear.itemAura17);
            int shift=item!=null&&item.slot==Slot.Weapon?0
                :item!=null&&item.slot==Slot.Offhand?2:4;
            int value=code==0?0:(code>>shift)&3;
            // A zero field falls back to an identity hash. The body uses FallbackBody, or the item
            // itself when none is eligible. With no item at all the value is 1, which is violet.
            if(value==0)
            {
                var fallback=shift==4?FallbackBody(gear):item;
                if(fallback==null)fallback=item;
                value=fallback==null?1:IdentityCode(fallback,fallback.forClass);
            }
            return value==3?Gold:value==2?Blue:Violet;
        }
        // helm,chest,gloves,boots: highest item level, then rarity, among eligible items.
        static Item FallbackBody(GearLook gear)
        {
            Item best=null;
            var items=new[]{gear.helmItem,gear.chestItem,
                gear.handsItem,gear.feetItem};
            for(int i=0;i<items.Length;i++)
            {
                var item=items[i];
                if(!Eligible(item))continue;
                // Ties on both ilvl and rarity keep the earlier item in helm, chest, gloves, boots
                // order. Null is returned when none is eligible.
                if(best==null||item.ilvl>best.ilvl
                    ||item.ilvl==best.ilvl&&item.rarity>best.rarity)best=item;
            }
            return best;
        }
    }

}
