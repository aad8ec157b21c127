// Stand-in for the Unity engine: the render graph (textures, passes, builders, contexts) and ContextContainer. Nothing runs a pass; the graph keeps what the passes declare.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public enum DepthBits
    {
        None = 0,
        Depth8 = 8,
        Depth16 = 16,
        Depth24 = 24,
        Depth32 = 32,
    }

    // One block of per-frame data that a ContextContainer holds, one instance per type.
    public abstract class ContextItem
    {
    }

    public class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> items = new Dictionary<Type, ContextItem>();

        // The item of type T, made on first use.
        public T Get<T>() where T : ContextItem, new()
        {
            // A missing item is made here on first use; Unity's Get throws for a type that was not
            // created first.
            if (!items.TryGetValue(typeof(T), out ContextItem item))
            {
                item = new T();
                items.Add(typeof(T), item);
            }
            return (T)item;
        }
    }

    public static class CommandBufferHelpers
    {
        public static CommandBuffer GetNativeCommandBuffer(UnsafeCommandBuffer baseBuffer) => baseBuffer.native;
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        Discard = 4,
        WriteAll = Write | Discard,
        ReadWrite = Read | Write,
    }

    public struct TextureDesc
    {
        public int width;
        public int height;
        public string name;
        public bool clearBuffer;
        public Color clearColor;
        public GraphicsFormat colorFormat;
        public DepthBits depthBufferBits;
        public FilterMode filterMode;

        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false)
        {
            this = default;
            this.width = width;
            this.height = height;
            clearColor = Color.black;
            filterMode = FilterMode.Point;
            name = "";
        }
    }

    // A texture the graph knows: made from a description or imported from an RTHandle.
    internal sealed class TextureResource
    {
        static int lastId = -1;
        // Graph textures that wrap no RTHandle are named in command lists by this id (below zero, apart from shader property ids).
        internal readonly int id = --lastId;
        internal TextureDesc desc;
        internal RTHandle imported;
    }

    public readonly struct TextureHandle
    {
        internal readonly TextureResource resource;

        internal TextureHandle(TextureResource resource) { this.resource = resource; }

        public bool IsValid() => resource != null;

        /// <summary>
        /// Only an imported handle converts to an RTHandle here, and a handle from CreateTexture
        /// gives null; in Unity, inside a running pass, such a handle gives the texture allocated
        /// for it.
        /// </summary>
        public static implicit operator RTHandle(TextureHandle texture) => texture.resource?.imported;
        public static implicit operator RenderTargetIdentifier(TextureHandle texture)
        {
            if (texture.resource == null) return default;
            return texture.resource.imported != null ? (RenderTargetIdentifier)texture.resource.imported : new RenderTargetIdentifier(texture.resource.id);
        }
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    // What a pass declared while it was recorded.
    internal sealed class RenderGraphPass
    {
        internal RenderGraphPass(string name, object data) { this.name = name; this.data = data; }

        public string name { get; }
        public object data { get; }
        public bool raster { get; internal set; }
        public Delegate renderFunc { get; internal set; }
        public bool allowPassCulling { get; internal set; } = true;
        public bool allowGlobalStateModification { get; internal set; }
        public List<(TextureHandle texture, AccessFlags flags)> textures { get; } = new List<(TextureHandle, AccessFlags)>();
        public Dictionary<int, (TextureHandle texture, AccessFlags flags)> colorAttachments { get; } = new Dictionary<int, (TextureHandle, AccessFlags)>();
        public (TextureHandle texture, AccessFlags flags) depthAttachment { get; internal set; }
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.ReadWrite);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public interface IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new();
    }

    sealed class RenderGraphBuilder : IRasterRenderGraphBuilder, IUnsafeRenderGraphBuilder
    {
        readonly RenderGraphPass pass;
        bool disposed;

        internal RenderGraphBuilder(RenderGraphPass pass) { this.pass = pass; }

        void Check()
        {
            if (disposed) throw new InvalidOperationException("The builder of pass " + pass.name + " was used after it was disposed.");
        }

        public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read)
        {
            Check();
            if (!input.IsValid()) throw new ArgumentException("Trying to use an invalid texture in pass " + pass.name + ".");
            pass.textures.Add((input, flags));
        }

        public void AllowPassCulling(bool value) { Check(); pass.allowPassCulling = value; }
        public void AllowGlobalStateModification(bool value) { Check(); pass.allowGlobalStateModification = value; }

        public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write)
        {
            Check();
            pass.colorAttachments[index] = (tex, flags);
        }

        public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.ReadWrite)
        {
            Check();
            pass.depthAttachment = (tex, flags);
        }

        public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
        {
            Check();
            pass.renderFunc = renderFunc;
        }

        public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new()
        {
            Check();
            pass.renderFunc = renderFunc;
        }

        public void Dispose() { disposed = true; }
    }

    public class RenderGraph
    {
        readonly List<RenderGraphPass> passes = new List<RenderGraphPass>();

        internal IReadOnlyList<RenderGraphPass> recordedPasses => passes;

        public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle(new TextureResource { desc = desc });

        public TextureHandle ImportTexture(RTHandle rt)
        {
            var desc = new TextureDesc(0, 0);
            RenderTexture texture = rt?.rt;
            if (texture != null)
            {
                desc.width = texture.width;
                desc.height = texture.height;
                desc.colorFormat = texture.graphicsFormat;
                desc.filterMode = texture.filterMode;
                desc.name = texture.name;
            }
            return new TextureHandle(new TextureResource { desc = desc, imported = rt });
        }

        public TextureDesc GetTextureDesc(in TextureHandle texture)
        {
            if (!texture.IsValid()) throw new ArgumentException("The texture handle is not valid.");
            return texture.resource.desc;
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var pass = new RenderGraphPass(passName, passData) { raster = true };
            // The pass is only added to the list: no code in this class calls its render function
            // or clears the list, so passes pile up across frames. Unity's render graph compiles,
            // culls and runs the recorded passes, and resets each frame.
            passes.Add(pass);
            return new RenderGraphBuilder(pass);
        }

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var pass = new RenderGraphPass(passName, passData);
            passes.Add(pass);
            return new RenderGraphBuilder(pass);
        }
    }

    // Command lists handed to render functions; each keeps its commands in a native CommandBuffer.
    public class RasterCommandBuffer
    {
        internal readonly CommandBuffer native;
        internal RasterCommandBuffer(CommandBuffer native) { this.native = native; }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => native.ClearRenderTarget(clearDepth, clearColor, backgroundColor);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
            => native.DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, properties);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => native.DrawRenderer(renderer, material, submeshIndex, shaderPass);
        public void SetGlobalFloat(string name, float value) => native.SetGlobalFloat(name, value);
        public void SetGlobalTexture(string name, TextureHandle value) => native.SetGlobalTexture(name, value);
    }

    public class UnsafeCommandBuffer
    {
        internal readonly CommandBuffer native;
        internal UnsafeCommandBuffer(CommandBuffer native) { this.native = native; }

        public void SetGlobalTexture(int nameID, TextureHandle value) => native.SetGlobalTexture(nameID, value);
        public void SetGlobalTexture(string name, TextureHandle value) => native.SetGlobalTexture(name, value);
        public void SetRenderTarget(TextureHandle color) => native.SetRenderTarget(color);
        public void SetRenderTarget(TextureHandle color, TextureHandle depth) => native.SetRenderTarget(color, depth);
    }

    public class RasterGraphContext
    {
        internal RasterGraphContext(CommandBuffer native) { cmd = new RasterCommandBuffer(native); }
        public RasterCommandBuffer cmd { get; }
    }

    public class UnsafeGraphContext
    {
        internal UnsafeGraphContext(CommandBuffer native) { cmd = new UnsafeCommandBuffer(native); }
        public UnsafeCommandBuffer cmd { get; }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static class RenderGraphUtils
    {
        public struct BlitMaterialParameters
        {
            public TextureHandle source;
            public TextureHandle destination;
            public Material material;
            public int shaderPass;

            public BlitMaterialParameters(TextureHandle source, TextureHandle destination, Material material, int shaderPass)
            {
                this.source = source;
                this.destination = destination;
                this.material = material;
                this.shaderPass = shaderPass;
            }
        }

        sealed class BlitData
        {
            public BlitMaterialParameters parameters;
        }

        // Records a raster pass that reads the source and writes the destination through the material.
        public static void AddBlitPass(RenderGraph graph, BlitMaterialParameters blitParameters, string passName = "Blit Pass Utility w. Material")
        {
            using (var builder = graph.AddRasterRenderPass(passName, out BlitData data))
            {
                data.parameters = blitParameters;
                builder.UseTexture(blitParameters.source);
                builder.SetRenderAttachment(blitParameters.destination, 0);
                builder.SetRenderFunc((BlitData d, RasterGraphContext context) =>
                    Blitter.BlitTexture(context.cmd, d.parameters.source, new Vector4(1, 1, 0, 0), d.parameters.material, d.parameters.shaderPass));
            }
        }
    }
}
