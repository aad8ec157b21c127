/*
 * Picks a few visible equipment-aura owners for a camera and renders their auras in one URP
 * render-graph unsafe pass. Enqueue must run first: it sets the shared camera, world flag and
 * selected list that RecordRenderGraph and Execute then read. Execute draws each owner's mask
 * parts into its own square tile of a horizontal atlas (normals plus depth), turns each tile into
 * a detail atlas with a composite pass, and then composites every tile onto the camera colour. In
 * preview mode (world false), the colour is also resolved through a temporary texture. Static
 * counters keep the rig, draw and target-binding totals from the last execution.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    // URP 17 owns camera iteration, culling output, and render graph. The effect
    // is deliberately one fixed atlas, recorded as a single unsafe pass.
    sealed class ItemAuraPass17 : ScriptableRenderPass, IDisposable
    {
        /// <summary>
        /// Mask material draws parts into the atlas. Composite material supplies passes 0 to 4 used
        /// in Execute. Both are created lazily by Materials.
        /// </summary>
        Material mask;
        Material composite;
        Camera camera;
        readonly List<Candidate> candidates=new List<Candidate>(32);
        /// <summary>
        /// RecordRenderGraph stores a reference to this list, not a copy, so Execute reads it as it
        /// is at execution time.
        /// </summary>
        readonly List<ItemAuraWorld17> selected=new List<ItemAuraWorld17>(4);
        /// <summary>
        /// One block per part code 0 to 6, each preset with its slot value, indexed by part.code in
        /// Execute.
        /// </summary>
        readonly MaterialPropertyBlock[] maskProperties=new MaterialPropertyBlock[7];
        /// <summary>
        /// One block per atlas tile, indexed by the rendered count. This relies on Enqueue
        /// selecting at most four owners.
        /// </summary>
        readonly MaterialPropertyBlock[] rigProperties=new MaterialPropertyBlock[4];
        readonly List<RenderJob20> renderJobs=new List<RenderJob20>(4);
        /// <summary>
        /// True in gameplay. False selects the preview path: all owners get priority and detail,
        /// and the extra resolve runs.
        /// </summary>
        bool world;
        static readonly int[] colorIds=
        {
            Shader.PropertyToID("_AuraColor017"),
            Shader.PropertyToID("_AuraColor117"),
            Shader.PropertyToID("_AuraColor217"),
            Shader.PropertyToID("_AuraColor317"),
            Shader.PropertyToID("_AuraColor417"),
            Shader.PropertyToID("_AuraColor517")
        };
        static readonly int slotId=Shader.PropertyToID("_ItemSlot17");
        static readonly int tuningId=Shader.PropertyToID("_ItemTuning18");
        static readonly int atlasId=Shader.PropertyToID("_ItemAtlas17");
        static readonly int texelId=Shader.PropertyToID("_ItemTexel17");
        static readonly int rectId=Shader.PropertyToID("_ItemRect17");
        static readonly int radiusId=Shader.PropertyToID("_ItemRadius17");
        static readonly int lineStepId=Shader.PropertyToID("_ItemLineStep17");
        static readonly int timeId=Shader.PropertyToID("_ItemTime17");
        static readonly int detailedId=Shader.PropertyToID("_ItemDetailed17");
        static readonly int helmRectId=Shader.PropertyToID("_ItemHelmRect17");
        static readonly int sceneDepthId=Shader.PropertyToID("_ItemSceneDepth17");
        static readonly int sourceVpId=Shader.PropertyToID("_ItemSourceVP17");
        static readonly int maskVpId=Shader.PropertyToID("_ItemMaskVP17");
        static readonly int maskFootprintId=Shader.PropertyToID("_ItemMaskFootprint17");
        static readonly int normalId=Shader.PropertyToID("_ItemNormal17");
        static readonly int maskDepthId=Shader.PropertyToID("_ItemMaskDepth17");
        static readonly int detailId=Shader.PropertyToID("_ItemDetail17");
        static readonly int previewSourceId=Shader.PropertyToID("_ItemPreviewSource18");
        /// <summary>
        /// SetRenderTarget calls in the last Execute: 1 with no jobs, 3 with jobs, 5 when the
        /// preview resolve also runs.
        /// </summary>
        internal static int LastRenderTargetBindings20{get;private set;}

        internal ItemAuraPass17()
        {
            // The integer offset places the pass one event value after AfterRenderingTransparents.
            renderPassEvent=RenderPassEvent.AfterRenderingTransparents+1;
            // The pass samples the current scene depth.
            ConfigureInput(ScriptableRenderPassInput.Depth);
            for(int i=0;i<maskProperties.Length;i++)
            {
                MaterialPropertyBlock block=new MaterialPropertyBlock();
                // Slot value is code/8, so part code 3 reads 0.375. The direct-renderer path sets
                // the same value globally.
                block.SetFloat(slotId,i/8f);
                maskProperties[i]=block;
            }
            for(int i=0;i<rigProperties.Length;i++)
                rigProperties[i]=new MaterialPropertyBlock();
        }

        /// <summary>
        /// Returns true as soon as both materials exist. Otherwise it loads both shaders and
        /// returns false if either is missing or unsupported on this device.
        /// </summary>
        bool Materials()
        {
            if(mask&&composite) return true;
            Shader maskShader=Resources.Load<Shader>("JalsafenArt/ItemAura17/ItemAuraMask17");
            Shader compositeShader=Resources.Load<Shader>("JalsafenArt/ItemAura17/ItemAuraComposite17");
            if(!maskShader||!compositeShader||!maskShader.isSupported||!compositeShader.isSupported)
                return false;
            mask=CoreUtils.CreateEngineMaterial(maskShader);
            composite=CoreUtils.CreateEngineMaterial(compositeShader);
            return true;
        }

        /// <summary>
        /// Filters and ranks the owners for one camera, then enqueues this pass only if at least
        /// one owner survives.
        /// </summary>
        internal void Enqueue(Camera value,List<ItemAuraWorld17> all,bool gameplay)
        {
            UniversalAdditionalCameraData data;
            // Without materials or URP camera data, it returns before clearing, so state from the
            // previous call stays in place.
            if(!Materials()||!value.TryGetComponent(out data)) return;
            camera=value; world=gameplay; candidates.Clear(); selected.Clear();
            Vector3 eye=camera.transform.position;
            foreach(ItemAuraWorld17 owner in all)
            {
                if(!owner||!owner.initialized||!owner.isActiveAndEnabled) continue;
                Transform target=owner.VisualRoot17;
                if(!target) continue;
                bool local=owner.IsLocal;
                // In gameplay, remote owners are dropped entirely while Ghosts.OthersFx is 2 or
                // more.
                if(world&&!local&&Ghosts.OthersFx>=2) continue;
                // Projects a point one unit above the visual root. Accepts x in [-0.4,1.4] and y
                // in [-0.6,1.6], so owners somewhat off screen still qualify. Points nearer than
                // the near plane are rejected.
                Vector3 vp=camera.WorldToViewportPoint(target.position+Vector3.up);
                if(vp.z<camera.nearClipPlane||vp.x<-.4f||vp.x>1.4f||vp.y<-.6f||vp.y>1.6f) continue;
                // Priority is set for local owners, and for every owner when not in gameplay.
                // Distance is squared, which is enough for ordering.
                candidates.Add(new Candidate{owner=owner,priority=local||!world,
                    distance=(eye-owner.transform.position).sqrMagnitude});
            }
            candidates.Sort(Compare);
            // Built the same way as in Execute, so bounds tested here project the same way there.
            Matrix4x4 vp17=GL.GetGPUProjectionMatrix(camera.projectionMatrix,true)*camera.worldToCameraMatrix;
            // Mobile allows 2 owners and a 64-draw budget. Otherwise it allows 4 owners and 128
            // draws. Only non-priority owners spend the budget.
            int allowed=ItemAuraWorld17.Mobile?2:4;
            int draws=ItemAuraWorld17.Mobile?64:128,consumedDraws=0;
            foreach(Candidate candidate in candidates)
            {
                if(selected.Count>=allowed) break;
                ItemAuraWorld17 owner=candidate.owner;
                if(!owner.PrepareMask20()) continue;
                // Example: budget 128, 100 already consumed, owner needing 40 draws gives 140 >
                // 128, so it is skipped. The loop continues, so a cheaper later owner can still
                // fit.
                if(!candidate.priority&&owner.MaskDraws+consumedDraws>draws) continue;
                Rect rect;
                // BoundsFor writes owner.bounds, which Execute reprojects later. The owner's
                // screen rect must overlap the screen.
                if(!owner.mask.BoundsFor(camera.cullingMask,out owner.bounds)||!ScreenRect(vp17,owner.bounds,out rect)) continue;
                if(!candidate.priority) consumedDraws+=owner.MaskDraws;
                selected.Add(owner);
            }
            if(selected.Count>0) data.scriptableRenderer.EnqueuePass(this);
        }

        /// <summary>
        /// Sort order: priority owners first (true before false), then nearest first by squared
        /// distance.
        /// </summary>
        static int Compare(Candidate a,Candidate b)
        {
            int priority=b.priority.CompareTo(a.priority);
            return priority!=0?priority:a.distance.CompareTo(b.distance);
        }

        public override void RecordRenderGraph(RenderGraph graph,ContextContainer frameData)
        {
            // Nothing is recorded unless Enqueue chose a camera and owners for this frame.
            if(!camera||selected.Count==0) return;
            UniversalResourceData resource=frameData.Get<UniversalResourceData>();
            TextureHandle source=resource.cameraDepthTexture;
            // The pass needs the camera depth texture. If it is unavailable the frame is skipped.
            if(!source.IsValid()) return;
            // Atlas width is tile*limit. For example, four owners at 192 give 768x192, one square
            // tile per owner.
            int tile=ItemAuraWorld17.Mobile?128:192,limit=selected.Count;
            using(IUnsafeRenderGraphBuilder builder=graph.AddUnsafePass<Data>("Item aura17 dedicated equipment atlas",out Data data))
            {
                data.color=resource.activeColorTexture;data.sceneDepth=resource.cameraDepthTexture;
                if(!world)
                {
                    // The preview copy matches the camera colour description and is not cleared,
                    // because it is fully overwritten by the resolve.
                    TextureDesc previewDesc=graph.GetTextureDesc(data.color);
                    previewDesc.name="Item18 preview straight-alpha resolve";
                    previewDesc.clearBuffer=false;
                    data.preview18=graph.CreateTexture(previewDesc);
                    builder.UseTexture(data.preview18,AccessFlags.ReadWrite);
                }
                // Normals are sampled bilinearly. The detail atlas uses point filtering. The mask
                // depth is a 16-bit depth buffer. All three are cleared each frame.
                TextureDesc desc=new TextureDesc(tile*limit,
                    tile,false,false){name="Item17 normals and slot ID",
                    colorFormat=GraphicsFormat.R16G16B16A16_SFloat,clearBuffer=true,
                    clearColor=Color.clear,filterMode=FilterMode.Bilinear};
                data.normal=graph.CreateTexture(desc);
                desc=new TextureDesc(tile*limit,tile,false,false){
                    name="Item17 RGB light and relief seed",
                    colorFormat=GraphicsFormat.R16G16B16A16_SFloat,clearBuffer=true,
                    clearColor=Color.clear,filterMode=FilterMode.Point};
                data.detail=graph.CreateTexture(desc);
                desc=new TextureDesc(tile*limit,tile,false,false){name="Item17 mask depth",
                    depthBufferBits=DepthBits.Depth16,clearBuffer=true};
                data.depth=graph.CreateTexture(desc);
                data.camera=camera;data.mask=mask;data.composite=composite;
                data.owners=selected;data.tile=tile;data.limit=limit;data.world=world;
                builder.UseTexture(data.color,AccessFlags.ReadWrite);
                builder.UseTexture(data.sceneDepth,AccessFlags.Read);
                builder.UseTexture(data.normal,AccessFlags.ReadWrite);
                builder.UseTexture(data.detail,AccessFlags.ReadWrite);
                builder.UseTexture(data.depth,AccessFlags.ReadWrite);
                // The render function sets global textures, matrices and floats, so global state
                // modification is allowed. Culling is disabled so the graph always keeps the pass.
                builder.AllowPassCulling(false);builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc<Data>((Data d,UnsafeGraphContext context)=>Execute(d,context));
            }
        }

        /// <summary>
        /// Runs three phases: mask parts into normal and depth tiles, composite pass 0 into detail
        /// tiles, then a composite of each tile onto the colour target, plus the preview resolve
        /// when not in gameplay.
        /// </summary>
        void Execute(Data data,UnsafeGraphContext context)
        {
            CommandBuffer native=CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
            Matrix4x4 vp=GL.GetGPUProjectionMatrix(data.camera.projectionMatrix,true)*data.camera.worldToCameraMatrix;
            int rendered=0,maskDraws=0,targets=0;
            bool ascendant=LiveConfig.Off("ascendant");
            int forced=Ghosts.OthersFx;

            // Time is quantized to 1/15 s steps. For example, 1.10 s gives floor(16.5)/15, which
            // is about 1.0667.
            float pulseTime=Mathf.Floor(Time.unscaledTime*15f)/15f;
            Vector4 tuning=new Vector4(LiveConfig.F("itemaura.halo",1.45f,.25f,2f),
                LiveConfig.F("itemaura.relief",2.4f,.5f,3f),
                LiveConfig.F("itemaura.helm",ReferenceCharacterArt.Mythic20?.25f:1f,.2f,1f),0);
            // A positive x in PixelLook20.AuraTuning replaces the whole config-derived tuning
            // vector.
            if(PixelLook20.AuraTuning.x>0) tuning=PixelLook20.AuraTuning;            renderJobs.Clear();
            foreach(ItemAuraWorld17 owner in data.owners)
            {
                Rect rect;
                // Owners that were destroyed or disabled since Enqueue are skipped. Because
                // rendered counts only kept owners, tiles stay packed from the left with no gaps.
                if(!owner||!owner.isActiveAndEnabled||owner.mask==null||!ScreenRect(vp,owner.bounds,out rect)) continue;
                // px is the owner's on-screen height in pixels. The radius is 3.3% of it, clamped
                // to 2–18 px, so 300 px gives 9.9.
                float px=(float)rect.height*data.camera.pixelHeight;
                float radius=Mathf.Clamp(px*.033f,2f,18f);
                // Each side grows by radius+3 pixels, converted to viewport units. For example,
                // 12.9/1920 is about 0.0067, then the rect is clamped to the screen.
                float dilateX=(radius+3)/Mathf.Max(1,data.camera.pixelWidth);
                float dilateY=(radius+3)/Mathf.Max(1,data.camera.pixelHeight);
                rect=Rect.MinMaxRect(Mathf.Max(0f,rect.xMin-dilateX),Mathf.Max(0f,rect.yMin-dilateY),
                    Mathf.Min(1f,rect.xMax+dilateX),Mathf.Min(1f,rect.yMax+dilateY));
                if(rect.width<.0001f||rect.height<.0001f) continue;
                // Remaps the rect from clip space to the full [-1,1] range. For example, with xMin
                // 0.25 and width 0.5, clip -0.5 maps to -1 and clip 0.5 maps to 1.
                Matrix4x4 convex=Matrix4x4.identity;
                convex.m00=1f/rect.width;convex.m11=1f/rect.height;
                convex.m03=(1f-rect.xMin*2f)/rect.width-1f;
                convex.m13=(1f-rect.yMin*2f)/rect.height-1f;
                // Tile n occupies pixels n*tile to (n+1)*tile horizontally in every atlas.
                Rect viewport=new Rect(rendered*data.tile,0,data.tile,data.tile);
                // Pooled blocks are cleared each time so values from a previous frame or owner
                // cannot leak in.
                MaterialPropertyBlock properties=rigProperties[rendered];
                properties.Clear();
                properties.SetVector(tuningId,tuning);
                // This tile's UV offset and width in the atlas. For example, tile 1 of 4 gives
                // (0.25, 0, 0.25, 1).
                properties.SetVector(atlasId,new Vector4((float)rendered/data.limit,0,1f/data.limit,1));
                properties.SetVector(texelId,new Vector4(1f/(data.tile*data.limit),
                    1f/data.tile,1f/data.tile,data.tile));
                properties.SetVector(rectId,new Vector4(rect.x,rect.y,rect.width,rect.height));
                // Converts screen-pixel radius to tile pixels by dividing by the rect's pixel size
                // and multiplying by tile.
                properties.SetVector(radiusId,new Vector4(radius/Mathf.Max(1,rect.width*data.camera.pixelWidth)*data.tile,
                    radius/Mathf.Max(1,rect.height*data.camera.pixelHeight)*data.tile,0,0));
                // Line step is 1.2% of screen height, clamped to 1.4–4.2 px, then converted to
                // tile pixels like the radius.
                float lineStep=Mathf.Clamp(px*.012f,1.4f,4.2f);
                properties.SetVector(lineStepId,new Vector4(lineStep/Mathf.Max(1,rect.width*data.camera.pixelWidth)*data.tile,
                    lineStep/Mathf.Max(1,rect.height*data.camera.pixelHeight)*data.tile,0,0));
                properties.SetFloat(timeId,pulseTime);
                // Full detail applies in preview, for the local owner, or for everyone when
                // OthersFx is 0.
                bool detailed=!data.world||owner.IsLocal||forced==0;
                properties.SetFloat(detailedId,detailed?1:0);
                for(int i=0;i<colorIds.Length;i++)
                {
                    Vector4 color=owner.colours[i];
                    // When LiveConfig.Off("ascendant") is true, colours 2 to 5 keep RGB but get
                    // zero alpha.
                    if(i>=2&&ascendant) color.w=0f;
                    properties.SetVector(colorIds[i],color);
                }
                // Defaults to the whole tile. When found, it is the projected bounds from
                // BoundsFor(…,3), expressed relative to the owner rect.
                Vector4 helmRect=new Vector4(0,0,1,1);
                if(detailed&&owner.mask.BoundsFor(data.camera.cullingMask,out Bounds helmBounds,3)
                    &&ScreenRect(vp,helmBounds,out Rect helmScreen))
                    helmRect=new Vector4((helmScreen.x-rect.x)/rect.width,(helmScreen.y-rect.y)/rect.height,
                        helmScreen.width/rect.width,helmScreen.height/rect.height);
                properties.SetVector(helmRectId,helmRect);
                // Footprint is tile pixels per screen pixel along each axis.
                renderJobs.Add(new RenderJob20{owner=owner,viewport=viewport,maskVp=convex*vp,
                    footprint=new Vector4(data.tile/Mathf.Max(1,rect.width*data.camera.pixelWidth),
                        data.tile/Mathf.Max(1,rect.height*data.camera.pixelHeight),0,0),
                    properties=properties});
                rendered++;
            }
            context.cmd.SetGlobalTexture(sceneDepthId,data.sceneDepth);
            native.SetGlobalMatrix(sourceVpId,vp);
            if(renderJobs.Count>0)
            {
                // Per-tile viewport and scissor confine each owner's parts to its own tile of the
                // shared normal and depth targets.
                context.cmd.SetRenderTarget(data.normal,data.depth);targets++;
                foreach(RenderJob20 job in renderJobs)
                {
                    native.SetViewport(job.viewport);native.EnableScissorRect(job.viewport);
                    native.SetGlobalMatrix(maskVpId,job.maskVp);
                    native.SetGlobalVector(maskFootprintId,job.footprint);
                    foreach(ItemAuraMask17.Part part in job.owner.mask.parts)
                    {
                        // Skips parts with no follow transform, inactive parts, and parts on
                        // layers the camera does not render.
                        if(!part.follow||!part.follow.gameObject.activeInHierarchy||(data.camera.cullingMask&(1<<part.layer))==0) continue;
                        if(part.mesh)
                        {
                            // Mesh parts get their slot through the pooled block. DrawRenderer
                            // parts receive it through a global float instead, once per part
                            // before their submeshes.
                            native.DrawMesh(part.mesh,part.follow.localToWorldMatrix,data.mask,0,0,maskProperties[part.code]);
                            maskDraws++;
                        }
                        else if(part.direct&&part.direct.enabled)
                        {
                            native.SetGlobalFloat(slotId,part.code/8f);
                            foreach(int submesh in part.submeshes)
                            {
                                native.DrawRenderer(part.direct,data.mask,submesh,0);
                                maskDraws++;
                            }
                        }
                    }
                }
                // The mask outputs become globals before the detail phase, which runs composite
                // pass 0 as a 6-vertex quad per tile.
                context.cmd.SetGlobalTexture(normalId,data.normal);
                context.cmd.SetGlobalTexture(maskDepthId,data.depth);
                context.cmd.SetRenderTarget(data.detail);targets++;
                foreach(RenderJob20 job in renderJobs)
                {
                    native.SetViewport(job.viewport);native.EnableScissorRect(job.viewport);
                    native.DrawProcedural(Matrix4x4.identity,data.composite,0,
                        MeshTopology.Triangles,6,1,job.properties);
                }
            }
            // Scissor is disabled and the viewport reset to the full camera size before
            // compositing onto colour.
            native.DisableScissorRect();
            context.cmd.SetRenderTarget(data.color);targets++;
            native.SetViewport(new Rect(0,0,data.camera.pixelWidth,data.camera.pixelHeight));
            if(renderJobs.Count>0)
            {
                context.cmd.SetGlobalTexture(detailId,data.detail);
                foreach(RenderJob20 job in renderJobs)
                {
                    // Gameplay uses composite pass 1 and preview uses pass 2, once per job with
                    // that job's properties.
                    native.DrawProcedural(Matrix4x4.identity,data.composite,data.world?1:2,
                        MeshTopology.Triangles,6,1,job.properties);
                }
            }
            // Pass 3 reads colour into preview18, then pass 4 writes it back, so colour is never
            // sampled while it is the bound target.
            if(!data.world&&rendered>0)
            {
                context.cmd.SetGlobalTexture(previewSourceId,data.color);
                context.cmd.SetRenderTarget(data.preview18);targets++;
                native.DrawProcedural(Matrix4x4.identity,data.composite,3,
                    MeshTopology.Triangles,6,1);
                context.cmd.SetGlobalTexture(previewSourceId,data.preview18);
                context.cmd.SetRenderTarget(data.color);targets++;
                native.DrawProcedural(Matrix4x4.identity,data.composite,4,
                    MeshTopology.Triangles,6,1);
            }
            // Counts come only from this execution, so skipped owners and parts are not included.
            ItemAuraWorld17.LastRenderedRigs=rendered;ItemAuraWorld17.LastMaskDraws=maskDraws;
            LastRenderTargetBindings20=targets;
        }

        /// <summary>
        /// Projects all eight bounds corners to viewport UV and returns their enclosing rect, which
        /// may extend past [0,1]. Corner i uses bits 0, 1 and 2 for x, y and z signs, so i=5 is
        /// (+,-,+). Any corner with w ≤ 0.001 fails the whole test. Otherwise the result is true
        /// only if the rect overlaps the screen.
        /// </summary>
        static bool ScreenRect(Matrix4x4 vp,Bounds bounds,out Rect rect)
        {
            Vector2 min=Vector2.one*float.PositiveInfinity,max=Vector2.one*float.NegativeInfinity;
            for(int i=0;i<8;i++)
            {
                Vector3 corner=bounds.center+Vector3.Scale(bounds.extents,new Vector3(
                    (i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                Vector4 clip=vp*new Vector4(corner.x,corner.y,corner.z,1);
                if(clip.w<=.001f){rect=default;return false;}
                Vector2 uv=new Vector2(clip.x,clip.y)/clip.w*.5f+Vector2.one*.5f;
                min=Vector2.Min(min,uv);max=Vector2.Max(max,uv);
            }
            rect=Rect.MinMaxRect(min.x,min.y,max.x,max.y);
            return rect.Overlaps(new Rect(0,0,1,1));
        }

        /// <summary>
        /// Destroys both materials and clears the lists. The next Enqueue would recreate the
        /// materials through Materials.
        /// </summary>
        public void Dispose()
        {
            CoreUtils.Destroy(mask);CoreUtils.Destroy(composite);
            mask=composite=null;selected.Clear();candidates.Clear();renderJobs.Clear();
            LastRenderTargetBindings20=0;
        }

        /// <summary>
        /// Carries the texture handles and frame settings from recording into Execute.
        /// </summary>
        sealed class Data
        {
            internal TextureHandle normal,detail,depth,sceneDepth,color,preview18;
            internal Camera camera;
            internal Material mask,composite;
            internal List<ItemAuraWorld17> owners;
            internal int tile,limit;
            internal bool world;
        }
        struct Candidate { internal ItemAuraWorld17 owner;internal float distance;internal bool priority; }
        /// <summary>
        /// Precomputed per-owner draw state shared by the mask, detail and composite phases.
        /// </summary>
        struct RenderJob20 { internal ItemAuraWorld17 owner;internal Rect viewport;internal Matrix4x4 maskVp;internal Vector4 footprint;internal MaterialPropertyBlock properties; }
    }
}
