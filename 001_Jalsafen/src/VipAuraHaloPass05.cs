/*
 * A URP render pass that draws halos after transparents, with scene depth as an input. Enqueue
 * loads the three materials on demand and queues the pass with the current camera and owner list.
 * RecordRenderGraph allocates per-frame atlas textures with one square tile per owner it can draw.
 * For each qualifying owner, Execute renders the mask parts into that owner's body tile, using a
 * projection stretched over the owner's padded screen rect. It then renders composite pass 1 and
 * the flame mesh into the coverage tile, and composites pass 0 onto the camera colour. At most one
 * owner is drawn on mobile and two elsewhere, within a shared draw-call budget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    /// <summary>
    /// Renders each visible owner's body mask and flame coverage into a small atlas tile, then
    /// composites an outer halo ring around that owner onto the camera colour.
    /// </summary>
    internal sealed class VipAuraHaloPass05 : ScriptableRenderPass, IDisposable
    {
        private Material mask;
        private Material composite;
        private Material coverageMaterial;
        private Camera camera;
        /// <summary>
        /// Held as a reference set by Enqueue and read again during recording and execution.
        /// </summary>
        private List<VipAuraWorld05.Instance> owners;
        private readonly MaterialPropertyBlock coverageProperties = new();
        private readonly MaterialPropertyBlock haloProperties = new();

        internal VipAuraHaloPass05()
        {
            renderPassEvent = RenderPassEvent.AfterRenderingTransparents;
            ConfigureInput(ScriptableRenderPassInput.Depth);
        }

        /// <summary>
        /// Returns true once all three materials exist. Otherwise it tries to load the shaders
        /// again on each call and creates nothing unless all three load and are supported.
        /// </summary>
        private bool Materials()
        {
            if (mask && composite && coverageMaterial) return true;
            var maskShader = Resources.Load<Shader>("JalsafenArt/VipAura05/VipAuraWorldMask05");
            var haloShader = Resources.Load<Shader>("JalsafenArt/VipAura05/VipAuraWorldHalo05");
            var flameShader = Resources.Load<Shader>("JalsafenArt/VipAura03/VipAuraFlame03");
            if (!maskShader || !haloShader || !flameShader || !maskShader.isSupported || !haloShader.isSupported || !flameShader.isSupported)
                return false;
            mask = CoreUtils.CreateEngineMaterial(maskShader);
            composite = CoreUtils.CreateEngineMaterial(haloShader);
            coverageMaterial = CoreUtils.CreateEngineMaterial(flameShader);
            // The flame shader is put into coverage-only mode here, and the per-draw properties
            // set the same flag again.
            coverageMaterial.SetFloat("_CoverageOnly", 1f);
            coverageMaterial.SetTexture("_AuraNoise", VipAuraWorld05.SharedNoise);
            return true;
        }

        /// <summary>
        /// Uses the same owner filter as Execute's first skip test: the owner is visible, has a
        /// mask with at least one draw, and is either not remote or has Ghosts.OthersFx equal to 0.
        /// </summary>
        internal static bool HasMaskOwners(List<VipAuraWorld05.Instance> list)
        {
            if (list == null) return false;
            foreach (var owner in list)
                if (owner.Visible && owner.mask != null && owner.mask.Draws > 0
                    && (!owner.remote || Ghosts.OthersFx == 0))
                    return true;
            return false;
        }

        internal void Enqueue(Camera value, List<VipAuraWorld05.Instance> list)
        {
            // Returns quietly if the shaders are not available or the camera has no URP camera
            // data, so no pass is queued that frame.
            if (!Materials() || !value.TryGetComponent(out UniversalAdditionalCameraData data)) return;
            camera = value;
            owners = list;
            data.scriptableRenderer.EnqueuePass(this);
        }

        public override void RecordRenderGraph(RenderGraph graph, ContextContainer frameData)
        {
            // When nothing qualifies or scene depth is missing, no pass is recorded and no atlas
            // textures are allocated.
            if (!camera || !HasMaskOwners(owners)) return;
            var resources = frameData.Get<UniversalResourceData>();
            if (!resources.cameraDepthTexture.IsValid()) return;
            // The atlas is limit tiles wide and one tile high: 384×192 on desktop and 128×128 on
            // mobile.
            var tile = VipAuraWorld05.Mobile ? 128 : 192;
            var limit = VipAuraWorld05.Mobile ? 1 : 2;
            using (var builder = graph.AddUnsafePass<Data>("VIP aura05 bounded silhouette atlas", out var data))
            {
                data.color = resources.activeColorTexture;
                data.sceneDepth = resources.cameraDepthTexture;
                data.body = graph.CreateTexture(new TextureDesc(tile * limit, tile, false, false)
                {
                    name = "VIP05 dedicated RGB body",
                    colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                    clearBuffer = true,
                    clearColor = Color.clear,
                    filterMode = FilterMode.Bilinear
                });
                data.coverage = graph.CreateTexture(new TextureDesc(tile * limit, tile, false, false)
                {
                    name = "VIP05 dedicated RGB coverage",
                    colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                    clearBuffer = true,
                    clearColor = Color.clear,
                    filterMode = FilterMode.Bilinear
                });
                // A depth buffer used only for the mask, separate from scene depth; scene depth is
                // bound as a global texture for the shaders.
                data.maskDepth = graph.CreateTexture(new TextureDesc(tile * limit, tile, false, false)
                {
                    name = "VIP05 mask-only depth",
                    depthBufferBits = DepthBits.Depth16,
                    clearBuffer = true
                });
                data.camera = camera;
                data.mask = mask;
                data.composite = composite;
                data.coverageMaterial = coverageMaterial;
                data.owners = owners;
                data.tile = tile;
                data.limit = limit;
                // Read-write because the halo is drawn onto the existing camera colour.
                builder.UseTexture(data.color, AccessFlags.ReadWrite);
                builder.UseTexture(data.sceneDepth);
                builder.UseTexture(data.body, AccessFlags.ReadWrite);
                builder.UseTexture(data.coverage, AccessFlags.ReadWrite);
                builder.UseTexture(data.maskDepth, AccessFlags.ReadWrite);
                builder.AllowPassCulling(false);
                // Needed because Execute sets global textures and matrices.
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((Data d, UnsafeGraphContext ctx) => Execute(d, ctx));
            }
        }

        private void Execute(Data data, UnsafeGraphContext context)
        {
            // The native buffer provides viewport, scissor, DrawMesh, DrawRenderer and
            // DrawProcedural calls.
            var command = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
            // The camera's world-to-clip matrix, with the projection adjusted for rendering into a
            // texture on the current graphics API.
            var view = GL.GetGPUProjectionMatrix(data.camera.projectionMatrix, true) * data.camera.worldToCameraMatrix;
            var composites = 0;
            var draws = 0;
            // A draw-call budget shared by every owner composited this frame.
            var maskBudget = VipAuraWorld05.Mobile ? 48 : 96;
            context.cmd.SetGlobalTexture("_VipSceneDepth05", data.sceneDepth);
            command.SetGlobalMatrix("_VipSourceVP05", view);
            foreach (var owner in data.owners)
            {
                if (composites >= data.limit) break;
                if (!owner.Visible || owner.mask == null || owner.mask.Draws == 0 || owner.remote && Ghosts.OthersFx != 0)
                    continue;
                // A local owner may reserve more than the base budget, up to 192. On desktop, a
                // local mask of 150 draws reserves max(96, min(192, 150)) = 150 and fits when no
                // draws have been made yet, while a remote mask of 150 is skipped.
                var drawReserve = owner.local ? Mathf.Max(maskBudget, Mathf.Min(192, owner.mask.Draws)) : maskBudget;
                // Owners that are skipped do not use a tile, so the next qualifying owner can
                // still take it.
                if (owner.mask.Draws + draws > drawReserve || !ScreenRect(view, owner.bounds, out var rect)) continue;
                // The rect height in viewport units times the screen height gives the owner's
                // on-screen height in pixels.
                var pixelRadius = rect.height * data.camera.pixelHeight;
                var ramp = Mathf.Lerp(.75f, 1f, owner.combo);
                var radius = VipAuraTuning18.Radius(pixelRadius, owner.combo);
                // Pad the rect by the halo radius plus three pixels.
                var paddingX = (radius + 3f) / Mathf.Max(1f, data.camera.pixelWidth);
                var paddingY = (radius + 3f) / Mathf.Max(1f, data.camera.pixelHeight);
                // The padded rect is clamped to the [0, 1] viewport.
                rect = Rect.MinMaxRect(Mathf.Max(0f, rect.xMin - paddingX), Mathf.Max(0f, rect.yMin - paddingY),
                    Mathf.Min(1f, rect.xMax + paddingX), Mathf.Min(1f, rect.yMax + paddingY));
                // A rect clamped to zero size would make the 1/width terms below blow up.
                if (rect.width <= .0001f || rect.height <= .0001f) continue;
                // Remaps the viewport range [xMin, xMax] to NDC [-1, 1], and likewise for y: ndc'
                // = 2(u - xMin)/width - 1. For a rect from 0.4 to 0.6, the centre u = 0.5 gives
                // 2·0.1/0.2 - 1 = 0.
                var ndc = Matrix4x4.identity;
                ndc.m00 = 1f / rect.width;
                ndc.m11 = 1f / rect.height;
                ndc.m03 = (1f - rect.xMin * 2f) / rect.width - 1f;
                ndc.m13 = (1f - rect.yMin * 2f) / rect.height - 1f;
                var matrix = ndc * view;
                context.cmd.SetRenderTarget(data.body, data.maskDepth);
                // The viewport places that stretched NDC range on this owner's tile, and the
                // scissor keeps drawing inside the tile.
                command.SetViewport(new Rect(composites * data.tile, 0, data.tile, data.tile));
                command.EnableScissorRect(new Rect(composites * data.tile, 0, data.tile, data.tile));
                command.SetGlobalMatrix("_VipMaskVP05", matrix);
                foreach (var part in owner.mask.parts)
                {
                    // Parts whose follow is destroyed or inactive in the hierarchy are skipped,
                    // and they are not counted toward draws.
                    if (!part.follow || !part.follow.gameObject.activeInHierarchy) continue;
                    if (part.mesh)
                    {
                        // Baked meshes are placed by the follow transform's current world matrix.
                        command.DrawMesh(part.mesh, part.follow.localToWorldMatrix, data.mask, 0, 0);
                        draws++;
                    }
                    else if (part.direct && part.direct.enabled)
                        foreach (var submesh in part.submeshes)
                        {
                            // A direct part redraws the original renderer with the mask material,
                            // once per kept submesh.
                            command.DrawRenderer(part.direct, data.mask, submesh, 0);
                            draws++;
                        }
                }
                command.DisableScissorRect();
                // The coverage tile is drawn with the same mask depth buffer still bound.
                context.cmd.SetRenderTarget(data.coverage, data.maskDepth);
                command.SetViewport(new Rect(composites * data.tile, 0, data.tile, data.tile));
                command.EnableScissorRect(new Rect(composites * data.tile, 0, data.tile, data.tile));
                // Composite pass 1 reads the body atlas drawn just above.
                context.cmd.SetGlobalTexture("_VipBody05", data.body);
                haloProperties.Clear();
                // Offset and width of this tile in atlas UV; with limit 2 and composites 1, this
                // gives (0.5, 0, 0.5, 1).
                haloProperties.SetVector("_VipAtlas05", new Vector4((float)composites / data.limit, 0f, 1f / data.limit, 1f));
                command.DrawProcedural(Matrix4x4.identity, data.composite, 1, MeshTopology.Triangles, 6, 1, haloProperties);
                // The flame coverage is drawn with the owner's explicit VP so it lands in this owner's atlas tile.
                coverageProperties.Clear();
                coverageProperties.SetVector("_AuraState", new Vector4(VipAuraTuning18.Flame(owner.combo), owner.combo, owner.gold, owner.flow));
                coverageProperties.SetFloat("_CoverageOnly", 1f);
                coverageProperties.SetFloat("_UseExplicitVP", 1f);
                coverageProperties.SetMatrix("_PreviewVP", matrix);
                var flameMesh = owner.flame.GetComponent<MeshFilter>().sharedMesh;
                command.DrawMesh(flameMesh, owner.flame.localToWorldMatrix, data.coverageMaterial, 0, 0, coverageProperties);
                command.DisableScissorRect();
                // Back on the full-screen camera colour for the halo composite.
                context.cmd.SetRenderTarget(data.color);
                command.SetViewport(new Rect(0, 0, data.camera.pixelWidth, data.camera.pixelHeight));
                context.cmd.SetGlobalTexture("_VipCoverage05", data.coverage);
                context.cmd.SetGlobalTexture("_VipBodyDepth05", data.maskDepth);
                // Tells the composite where the tile's content sits on screen.
                haloProperties.SetVector("_VipScreenRect05", new Vector4(rect.x, rect.y, rect.width, rect.height));
                // Converts the halo radius from screen pixels to tile texels; a radius of 20 px
                // over a rect 400 px wide, with a 192 tile, gives 9.6 texels.
                var texelX = radius / Mathf.Max(1f, rect.width * data.camera.pixelWidth) * data.tile;
                var texelY = radius / Mathf.Max(1f, rect.height * data.camera.pixelHeight) * data.tile;
                // The first two components are the size of one texel of the whole atlas.
                haloProperties.SetVector("_VipTexel05", new Vector4(1f / (data.tile * data.limit), 1f / data.tile, texelX, texelY));
                haloProperties.SetVector("_HaloState", new Vector4(texelY, owner.combo, ramp, owner.gold));
                haloProperties.SetFloat("_HaloTime", owner.flow);
                haloProperties.SetFloat("_HaloGain18", VipAuraTuning18.Halo(owner.combo));
                command.DrawProcedural(Matrix4x4.identity, data.composite, 0, MeshTopology.Triangles, 6, 1, haloProperties);
                // Counts only owners actually composited, which picks the next free tile and
                // enforces the limit.
                composites++;
            }
            // Leaves the scissor off and the camera colour bound at full viewport after the last
            // owner.
            command.DisableScissorRect();
            context.cmd.SetRenderTarget(data.color);
            command.SetViewport(new Rect(0, 0, data.camera.pixelWidth, data.camera.pixelHeight));
        }

        /// <summary>
        /// Projects the eight corners of the bounds and returns their bounding rect in viewport
        /// space. It fails if any corner is at or behind the camera plane (clip w ≤ 0.001), or if
        /// the rect does not overlap the screen.
        /// </summary>
        private static bool ScreenRect(Matrix4x4 vp, Bounds bounds, out Rect rect)
        {
            var minimum = Vector2.one * float.PositiveInfinity;
            var maximum = Vector2.one * float.NegativeInfinity;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z; i = 5 gives (+, -, +).
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var clip = vp * new Vector4(corner.x, corner.y, corner.z, 1f);
                if (clip.w <= .001f) { rect = default; return false; }
                // Perspective divide, then maps NDC [-1, 1] to [0, 1].
                var point = new Vector2(clip.x, clip.y) / clip.w * .5f + Vector2.one * .5f;
                minimum = Vector2.Min(minimum, point);
                maximum = Vector2.Max(maximum, point);
            }
            rect = Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y);
            return rect.Overlaps(new Rect(0, 0, 1, 1));
        }

        public void Dispose()
        {
            CoreUtils.Destroy(mask);
            CoreUtils.Destroy(composite);
            CoreUtils.Destroy(coverageMaterial);
        }

        /// <summary>
        /// Everything the render function needs, captured when the pass is recorded.
        /// </summary>
        private sealed class Data
        {
            internal TextureHandle body;
            internal TextureHandle coverage;
            internal TextureHandle maskDepth;
            internal TextureHandle sceneDepth;
            internal TextureHandle color;
            internal Camera camera;
            internal Material mask;
            internal Material composite;
            internal Material coverageMaterial;
            internal List<VipAuraWorld05.Instance> owners;
            internal int tile;
            internal int limit;
        }
    }
}
