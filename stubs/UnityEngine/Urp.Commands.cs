// Stand-in for the Unity engine: command buffers, render target handles, CoreUtils, Blitter and GPU readback. Nothing is drawn; commands are kept as recorded.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    // What a render target names: a texture (directly or through an RTHandle) or an id.
    public struct RenderTargetIdentifier
    {
        public readonly Texture texture;
        public readonly int nameID;

        public RenderTargetIdentifier(Texture tex) { texture = tex; nameID = -1; }
        public RenderTargetIdentifier(int nameID) { texture = null; this.nameID = nameID; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        public override string ToString() => texture != null ? "RenderTargetIdentifier(" + texture.name + ")" : "RenderTargetIdentifier(id " + nameID + ")";
    }

    // A recorded command list. Executing it draws nothing here; it keeps the commands in order.
    public class CommandBuffer
    {
        internal readonly struct Command
        {
            internal readonly string name;
            internal readonly object[] args;
            internal Command(string name, object[] args) { this.name = name; this.args = args; }
            public override string ToString() => name + "(" + string.Join(", ", args) + ")";
        }

        readonly List<Command> commands = new List<Command>();

        public string name { get; set; } = "Unnamed command buffer";
        internal IReadOnlyList<Command> Commands => commands;

        internal void Record(string command, params object[] args) => commands.Add(new Command(command, args));

        public void Clear() => commands.Clear();
        /// <summary>
        /// Release only empties the recorded list here, and the buffer stays usable; Unity's
        /// Release frees the native command buffer.
        /// </summary>
        public void Release() => commands.Clear();

        public void SetRenderTarget(RenderTargetIdentifier rt) => Record(nameof(SetRenderTarget), rt);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Record(nameof(SetRenderTarget), color, depth);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Record(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);
        public void SetViewport(Rect pixelRect) => Record(nameof(SetViewport), pixelRect);
        public void EnableScissorRect(Rect scissor) => Record(nameof(EnableScissorRect), scissor);
        public void DisableScissorRect() => Record(nameof(DisableScissorRect));

        public void SetGlobalFloat(int nameID, float value) => Record(nameof(SetGlobalFloat), nameID, value);
        public void SetGlobalFloat(string name, float value) => SetGlobalFloat(Shader.PropertyToID(name), value);
        public void SetGlobalVector(int nameID, Vector4 value) => Record(nameof(SetGlobalVector), nameID, value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Record(nameof(SetGlobalMatrix), nameID, value);
        public void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobalMatrix(Shader.PropertyToID(name), value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Record(nameof(SetGlobalTexture), nameID, value);
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => SetGlobalTexture(Shader.PropertyToID(name), value);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, null);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
            => Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties);

        public void DrawRenderer(Renderer renderer, Material material) => DrawRenderer(renderer, material, 0, -1);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
            => Record(nameof(DrawRenderer), renderer, material, submeshIndex, shaderPass);

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount)
            => DrawProcedural(matrix, material, shaderPass, topology, vertexCount, instanceCount, null);
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties)
            => Record(nameof(DrawProcedural), matrix, material, shaderPass, topology, vertexCount, instanceCount, properties);

        public void Blit(Texture source, RenderTargetIdentifier dest) => Record(nameof(Blit), new RenderTargetIdentifier(source), dest);

        public override string ToString() => name;
    }

    // A render texture wrapped for the render pipeline.
    public class RTHandle
    {
        internal RTHandle(RenderTexture rt)
        {
            this.rt = rt;
            nameID = new RenderTargetIdentifier(rt);
        }

        public RenderTexture rt { get; private set; }
        public RenderTargetIdentifier nameID { get; private set; }

        // Drops the wrapper. A wrapped RenderTexture stays its owner's to destroy.
        public void Release()
        {
            rt = null;
            nameID = default;
        }

        public static implicit operator RenderTargetIdentifier(RTHandle handle) => handle != null ? handle.nameID : default;
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(RenderTexture texture) => new RTHandle(texture);
    }

    public static class CoreUtils
    {
        // A material hidden from the scene, as the pipeline's own effects use.
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null)
            {
                Debug.LogError("Cannot create required material because shader is null");
                return null;
            }
            return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static void Destroy(Object obj)
        {
            // This always calls Object.Destroy; Unity's CoreUtils.Destroy uses DestroyImmediate in
            // the editor outside play mode.
            if (obj != null) Object.Destroy(obj);
        }
    }

    public static class Blitter
    {
        /// <summary>
        /// Only the call is recorded; Unity's Blitter draws a full-screen pass through the material
        /// into the bound target.
        /// </summary>
        public static void BlitTexture(RenderGraphModule.RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass)
            => cmd.native.Record(nameof(BlitTexture), (RenderTargetIdentifier)source, scaleBias, material, pass);
    }

    // A finished readback. Nothing renders into GPU textures here, so a RenderTexture reads back cleared (zero) pixels;
    // a Texture2D reads back its own pixels.
    public struct AsyncGPUReadbackRequest
    {
        byte[] data;
        int layerBytes;
        int layerCount;

        internal AsyncGPUReadbackRequest(byte[] data, int layerBytes, int layerCount, bool error)
        {
            this.data = data;
            this.layerBytes = layerBytes;
            this.layerCount = layerCount;
            hasError = error;
        }

        public bool hasError { get; }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError || data == null) throw new InvalidOperationException("Cannot access the data as it is not available");
            if (layer < 0 || layer >= layerCount) throw new ArgumentException("Layer index is out of range " + layer + " / " + layerCount);
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            var result = new T[layerBytes / size];
            var bytes = new ReadOnlySpan<byte>(data, layer * layerBytes, layerBytes);
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes).Slice(0, result.Length).CopyTo(result);
            return new NativeArray<T>(result, Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            // The callback runs before Request returns and gets a request that is already
            // finished; in Unity the readback completes on a later frame, and the callback comes
            // then.
            AsyncGPUReadbackRequest request = Read(src, mipIndex, x, width, y, height, z, depth, dstFormat);
            callback?.Invoke(request);
            return request;
        }

        static AsyncGPUReadbackRequest Read(Texture src, int mip, int x, int width, int y, int height, int z, int depth, TextureFormat format)
        {
            int bpp = BytesPerPixel(format);
            if (src == null || bpp == 0 || width <= 0 || height <= 0 || depth <= 0 || x < 0 || y < 0
                || x + width > Math.Max(1, src.width >> mip) || y + height > Math.Max(1, src.height >> mip))
                return new AsyncGPUReadbackRequest(null, 0, 0, true);
            int layerBytes = width * height * bpp;
            var data = new byte[layerBytes * depth];
            // Real pixels are copied only for a Texture2D read at mip 0 as RGBA32; any other
            // format or mip leaves the buffer at zeros, where Unity would read and convert the
            // texture's data.
            if (src is Texture2D tex && mip == 0 && format == TextureFormat.RGBA32)
            {
                Color32[] pixels = tex.GetPixels32();
                int w = tex.width;
                for (int row = 0; row < height; row++)
                    for (int col = 0; col < width; col++)
                    {
                        Color32 c = pixels[(y + row) * w + x + col];
                        int o = (row * width + col) * 4;
                        data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a;
                    }
            }
            return new AsyncGPUReadbackRequest(data, layerBytes, depth, false);
        }

        static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.RG16: case TextureFormat.R16: case TextureFormat.RHalf: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: case TextureFormat.RFloat: case TextureFormat.RGHalf: return 4;
                case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 0;
            }
        }
    }
}
