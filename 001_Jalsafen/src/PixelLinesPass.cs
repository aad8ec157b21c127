/*
 * Draws outlines over the camera image. It reads the active colour target and renders it through
 * the line material into a new texture with the same description, then makes that texture the
 * camera colour for later passes. Outline strengths, widths and the depth step are copied from
 * PixelLook20's static fields each time the pass is recorded. When depth lines are on and a depth
 * texture exists, a raster pass also publishes the depth texture globally. Otherwise a plain
 * material blit is used. The static stamp lets other code ask, through Ran, whether the pass was
 * recorded recently.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {
    public class PixelLinesPass : ScriptableRenderPass {
        /// <summary>
        /// Null or destroyed material skips the whole pass, so the camera colour is left untouched.
        /// </summary>
        public Material mat;
        /// <summary>
        /// Used as the size of one screen texel in UV units, so 1 / texel.y gives the screen height
        /// in pixels.
        /// </summary>
        public Vector2 texel;
        /// <summary>
        /// The start value is far enough back that Ran reads false before the first recording. Ran
        /// then stays true for the recording frame and the two frames after it.
        /// </summary>
        public static int lastFrame = -10;
        public static bool Ran => Time.frameCount - lastFrame <= 2;
        class LineData {
            public TextureHandle src, depth;
            public Material mat;
        }

        public PixelLinesPass() { renderPassEvent = RenderPassEvent.BeforeRenderingTransparents; }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) {
            if (!mat) return;
            var resources = frameData.Get<UniversalResourceData>();
            // The backbuffer cannot serve as a blit source
            if (resources.isActiveTargetBackBuffer) return;
            TextureHandle src = resources.activeColorTexture;
            if (!src.IsValid()) return;
            var desc = renderGraph.GetTextureDesc(src);
            desc.name = "PixelLines";
            // Not cleared, because the full-screen blit supplies the contents.
            desc.clearBuffer = false;
            TextureHandle dst = renderGraph.CreateTexture(desc);
            mat.SetVector("_LineTexel", new Vector4(texel.x, texel.y, 0, 0));
            mat.SetFloat("_LumaK", PixelLook20.LumaLines);
            mat.SetFloat("_DepthK", PixelLook20.DepthLines);
            var camera = frameData.Get<UniversalCameraData>().camera;
            // Line width in screen pixels, taking the camera's actual viewing
            // span into account
            float scr = PixelLook20.LineWorld * (1f / Mathf.Max(1e-6f, texel.y))
                        / (2f * Mathf.Max(0.01f, camera.orthographicSize));
            // Example: texel.y = 1/1080 and orthographicSize 5 give 1080 / 10 = 108 pixels per
            // world unit. 0.031 × 108 ≈ 3.35 px. With DepthWidth 1, ×0.5 gives 1.67, which rounds
            // to 2. The result is clamped to 1..8.
            mat.SetFloat("_DepthW", Mathf.Clamp(Mathf.Round(scr * PixelLook20.DepthWidth * 0.5f), 1f, 8f));
            mat.SetFloat("_DepthT", PixelLook20.DepthStep);

            var depthTex = resources.cameraDepthTexture;
            if (PixelLook20.DepthLines > 0f && depthTex.IsValid()) {
                var camData = frameData.Get<UniversalCameraData>();
                mat.SetFloat("_DepthRange", camData.camera.farClipPlane - camData.camera.nearClipPlane);
                using var pass = renderGraph.AddRasterRenderPass<LineData>("Jalsafen Pixel Lines (depth)", out LineData data);
                data.src = src; data.depth = depthTex; data.mat = mat;
                // Both inputs are declared as reads so the graph keeps them alive and orders this
                // pass after whatever writes them.
                pass.UseTexture(src); pass.UseTexture(depthTex);
                pass.SetRenderAttachment(dst, 0);
                // Required because the render function sets a global texture; the graph rejects
                // global state changes without it.
                pass.AllowGlobalStateModification(true);
                pass.SetRenderFunc((LineData d, RasterGraphContext c) => {
                    c.cmd.SetGlobalTexture("_LineDepth", d.depth);
                    // Scale-bias (1,1,0,0) samples the whole source without offset, using shader
                    // pass 0.
                    Blitter.BlitTexture(c.cmd, d.src, new Vector4(1, 1, 0, 0), d.mat, 0);
                });
            } else RenderGraphUtils.AddBlitPass(renderGraph, new RenderGraphUtils.BlitMaterialParameters(src, dst, mat, 0), "Jalsafen Pixel Lines");
            // Later passes this frame read dst as the camera colour; src is no longer the active
            // target.
            resources.cameraColor = dst;
            // Stamped only when one of the two passes was actually added, not on the early
            // returns.
            lastFrame = Time.frameCount;
        }
    }
}
