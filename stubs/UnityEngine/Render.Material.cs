// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock; they keep the properties, keywords and tags set on them and hand them back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A named shader. Nothing is compiled; Find hands back one Shader per name.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        internal static readonly PropertyStore globals = new PropertyStore();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();

        Shader(string shaderName) { name = shaderName; }

        /// <summary>
        /// Always true, unlike Unity, where the answer depends on whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Always Geometry (2000), unlike Unity, where a shader's queue comes from its Queue tag.
        /// So a material whose queue is left at -1 reports 2000 even when its shader is a
        /// transparent one.
        /// </summary>
        public int renderQueue => (int)RenderQueue.Geometry;

        /// <summary>
        /// Any non-empty name gives a shader, which is made on first use and reused after that.
        /// Unity instead gives null for a shader it cannot find, so code that checks Find for null
        /// to pick a fallback never takes that branch here for a non-empty name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var s) || s == null) byName[name] = s = new Shader(name);
                return s;
            }
        }

        /// <summary>Stable ids: the same name always gives the same int within a run.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
                return id;
            }
        }

        internal static string IDToName(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : null; }

        public static void SetGlobalFloat(string name, float value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => globals.SetFloat(nameID, value);
        public static void SetGlobalInt(string name, int value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => globals.SetFloat(nameID, value);
        public static void SetGlobalInteger(string name, int value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInteger(int nameID, int value) => globals.SetFloat(nameID, value);
        public static void SetGlobalColor(string name, Color value) => globals.SetVector(PropertyToID(name), PropertyStore.ToVector(value));
        public static void SetGlobalColor(int nameID, Color value) => globals.SetVector(nameID, PropertyStore.ToVector(value));
        public static void SetGlobalVector(string name, Vector4 value) => globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.SetVector(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals.SetMatrix(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => globals.SetMatrix(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => globals.SetTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => globals.SetTexture(nameID, value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals.SetVectorArray(PropertyToID(name), values);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => globals.SetVectorArray(nameID, values);
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => globals.SetVectorArray(PropertyToID(name), values.ToArray());
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => globals.SetVectorArray(nameID, values.ToArray());
        public static void SetGlobalFloatArray(string name, float[] values) => globals.SetFloatArray(PropertyToID(name), values);
        public static void SetGlobalFloatArray(int nameID, float[] values) => globals.SetFloatArray(nameID, values);
        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => globals.SetMatrixArray(nameID, values);

        public static Vector4 GetGlobalVector(string name) => globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => globals.GetVector(nameID);

        public static void EnableKeyword(string keyword) { lock (globalKeywords) globalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (globalKeywords) globalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (globalKeywords) return globalKeywords.Contains(keyword); }
    }

    /// <summary>
    /// Typed property values by id, shared by Material, MaterialPropertyBlock, Renderer and the Shader globals.
    /// Kept in one list of entries (not dictionaries) so that Object.Instantiate's member-wise copy of a material
    /// copies its values instead of sharing them.
    /// </summary>
    [Serializable]
    internal sealed class PropertyStore
    {
        internal enum Kind { Float, Vector, Matrix, Texture, ST, Array }

        internal struct Entry
        {
            public int id;
            public Kind kind;
            public float f;
            public Vector4 v;
            public Matrix4x4 m;
            public Texture tex;
            public Array arr;
        }

        List<Entry> entries = new List<Entry>();

        int Find(int id, Kind kind)
        {
            for (int i = 0; i < entries.Count; i++) if (entries[i].id == id && entries[i].kind == kind) return i;
            return -1;
        }

        void Put(Entry e)
        {
            int i = Find(e.id, e.kind);
            if (i >= 0) entries[i] = e; else entries.Add(e);
        }

        bool TryGet(int id, Kind kind, out Entry e)
        {
            int i = Find(id, kind);
            e = i >= 0 ? entries[i] : default;
            return i >= 0;
        }

        public bool isEmpty => entries.Count == 0;
        public void Clear() => entries.Clear();
        public void CopyFrom(PropertyStore o) { if (!ReferenceEquals(o, this)) entries = new List<Entry>(o.entries); }

        public bool Has(int id)
        {
            foreach (var e in entries) if (e.id == id && e.kind != Kind.ST) return true;
            return false;
        }

        public void SetFloat(int id, float v) => Put(new Entry { id = id, kind = Kind.Float, f = v });
        public float GetFloat(int id) => TryGet(id, Kind.Float, out var e) ? e.f : 0f;
        public void SetVector(int id, Vector4 v) => Put(new Entry { id = id, kind = Kind.Vector, v = v });
        public Vector4 GetVector(int id) => TryGet(id, Kind.Vector, out var e) ? e.v : default;
        public void SetMatrix(int id, Matrix4x4 v) => Put(new Entry { id = id, kind = Kind.Matrix, m = v });
        public Matrix4x4 GetMatrix(int id) => TryGet(id, Kind.Matrix, out var e) ? e.m : default;
        public void SetTexture(int id, Texture v) => Put(new Entry { id = id, kind = Kind.Texture, tex = v });
        public Texture GetTexture(int id) => TryGet(id, Kind.Texture, out var e) ? e.tex : null;
        /// <summary>
        /// Here and in the two setters below, each set replaces the stored array with a copy at its
        /// new length. In Unity, a property block or global array keeps the length of its first
        /// set, and a longer array set later is cut to that length.
        /// </summary>
        public void SetVectorArray(int id, Vector4[] v) => Put(new Entry { id = id, kind = Kind.Array, arr = (Vector4[])v.Clone() });
        public void SetFloatArray(int id, float[] v) => Put(new Entry { id = id, kind = Kind.Array, arr = (float[])v.Clone() });
        public void SetMatrixArray(int id, Matrix4x4[] v) => Put(new Entry { id = id, kind = Kind.Array, arr = (Matrix4x4[])v.Clone() });

        /// <summary>Tiling (xy) and offset (zw) of a texture property; (1,1,0,0) until set.</summary>
        public Vector4 GetST(int id) => TryGet(id, Kind.ST, out var e) ? e.v : new Vector4(1f, 1f, 0f, 0f);
        public void SetScale(int id, Vector2 s) { var v = GetST(id); Put(new Entry { id = id, kind = Kind.ST, v = new Vector4(s.x, s.y, v.z, v.w) }); }
        public void SetOffset(int id, Vector2 o) { var v = GetST(id); Put(new Entry { id = id, kind = Kind.ST, v = new Vector4(v.x, v.y, o.x, o.y) }); }

        internal static Vector4 ToVector(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        internal static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public class Material : Object
    {
        // Properties that the stand-in takes as declared by the built-in shaders, by shader family.
        static readonly string[] urpProps = { "_BaseColor", "_BaseMap", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_QueueOffset" };
        static readonly string[] urpLitProps = { "_Smoothness", "_Metallic", "_EmissionColor", "_EmissionMap", "_BumpMap", "_OcclusionMap", "_SpecColor" };
        static readonly string[] legacyProps = { "_Color", "_MainTex" };

        internal readonly PropertyStore props = new PropertyStore();
        // Lists rather than sets, so that Object.Instantiate copies them (see PropertyStore).
        List<string> keywords = new List<string>();
        List<string> tagNames = new List<string>(), tagValues = new List<string>();
        List<string> disabledPasses = new List<string>();
        Shader shaderRef;
        int queue = -1;

        public Material(Shader shader) { shaderRef = shader; }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shaderRef = source.shaderRef;
            name = source.name;
            CopyAll(source);
        }

        public Shader shader { get => shaderRef; set => shaderRef = value; }

        /// <summary>-1 means the shader's own queue.</summary>
        public int renderQueue
        {
            get => queue >= 0 ? queue : shaderRef != null ? shaderRef.renderQueue : (int)RenderQueue.Geometry;
            set => queue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }

        bool IsUrp => shaderRef != null && shaderRef.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal);
        string MainColorName => IsUrp ? "_BaseColor" : "_Color";
        string MainTexName => IsUrp ? "_BaseMap" : "_MainTex";

        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexName); set => SetTextureScale(MainTexName, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexName); set => SetTextureOffset(MainTexName, value); }

        /// <summary>
        /// Plain rule: true for a property set on this material (or copied into it), and for the properties
        /// that the built-in shader families declare: URP shaders (_BaseColor, _BaseMap, blend/cull/surface
        /// settings; Lit adds _Smoothness, _Metallic, _Emission*, _BumpMap …), and legacy shaders
        /// (Standard, Unlit/*, Sprites/*: _Color, _MainTex). The game's own shaders declare nothing here.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID)
        {
            if (props.Has(nameID)) return true;
            string n = Shader.IDToName(nameID);
            if (n == null || shaderRef == null) return false;
            string s = shaderRef.name;
            if (IsUrp)
            {
                if (Array.IndexOf(urpProps, n) >= 0) return true;
                return s == "Universal Render Pipeline/Lit" && Array.IndexOf(urpLitProps, n) >= 0;
            }
            if (s == "Standard" || s.StartsWith("Unlit/", StringComparison.Ordinal) || s.StartsWith("Sprites/", StringComparison.Ordinal) || s.StartsWith("Legacy Shaders/", StringComparison.Ordinal))
                return Array.IndexOf(legacyProps, n) >= 0;
            return false;
        }

        public void SetFloat(string name, float value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public void SetInt(string name, int value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.SetFloat(nameID, value);
        public void SetInteger(string name, int value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => props.SetFloat(nameID, value);
        public void SetColor(string name, Color value) => props.SetVector(Shader.PropertyToID(name), PropertyStore.ToVector(value));
        public void SetColor(int nameID, Color value) => props.SetVector(nameID, PropertyStore.ToVector(value));
        public void SetVector(string name, Vector4 value) => props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => props.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.SetMatrix(nameID, value);
        public void SetTexture(string name, Texture value) => props.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => props.SetTexture(nameID, value);
        public void SetTextureScale(string name, Vector2 value) => props.SetScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => props.SetScale(nameID, value);
        public void SetTextureOffset(string name, Vector2 value) => props.SetOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) => props.SetOffset(nameID, value);

        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public int GetInt(string name) => (int)props.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)props.GetFloat(nameID);
        public int GetInteger(string name) => (int)props.GetFloat(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => (int)props.GetFloat(nameID);
        public Color GetColor(string name) => PropertyStore.ToColor(props.GetVector(Shader.PropertyToID(name)));
        public Color GetColor(int nameID) => PropertyStore.ToColor(props.GetVector(nameID));
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
        public Matrix4x4 GetMatrix(string name) => props.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => props.GetMatrix(nameID);
        public Texture GetTexture(string name) => props.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { var v = props.GetST(nameID); return new Vector2(v.x, v.y); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { var v = props.GetST(nameID); return new Vector2(v.z, v.w); }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); if (value != null) foreach (var k in value) EnableKeyword(k); }
        }

        public void SetOverrideTag(string tag, string val)
        {
            int i = tagNames.IndexOf(tag);
            if (i >= 0) { tagNames.RemoveAt(i); tagValues.RemoveAt(i); }
            if (!string.IsNullOrEmpty(val)) { tagNames.Add(tag); tagValues.Add(val); }
        }

        /// <summary>Only override tags are known (shaders are not read), so other tags give defaultValue.</summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") { int i = tagNames.IndexOf(tag); return i >= 0 ? tagValues[i] : defaultValue; }
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            string p = passName.ToUpperInvariant();
            disabledPasses.Remove(p);
            if (!enabled) disabledPasses.Add(p);
        }

        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName.ToUpperInvariant());

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            CopyAll(mat);
        }

        void CopyAll(Material source)
        {
            props.CopyFrom(source.props);
            keywords = new List<string>(source.keywords);
            tagNames = new List<string>(source.tagNames); tagValues = new List<string>(source.tagValues);
            disabledPasses = new List<string>(source.disabledPasses);
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore props = new PropertyStore();

        public bool isEmpty => props.isEmpty;
        public void Clear() => props.Clear();

        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => props.Has(nameID);

        public void SetFloat(string name, float value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public void SetInt(string name, int value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.SetFloat(nameID, value);
        public void SetInteger(int nameID, int value) => props.SetFloat(nameID, value);
        public void SetColor(string name, Color value) => props.SetVector(Shader.PropertyToID(name), PropertyStore.ToVector(value));
        public void SetColor(int nameID, Color value) => props.SetVector(nameID, PropertyStore.ToVector(value));
        public void SetVector(string name, Vector4 value) => props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => props.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.SetMatrix(nameID, value);
        public void SetTexture(string name, Texture value) => props.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => props.SetTexture(nameID, value);
        public void SetVectorArray(string name, Vector4[] values) => props.SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => props.SetVectorArray(nameID, values);
        public void SetVectorArray(int nameID, List<Vector4> values) => props.SetVectorArray(nameID, values.ToArray());
        public void SetFloatArray(string name, float[] values) => props.SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(int nameID, float[] values) => props.SetFloatArray(nameID, values);
        public void SetMatrixArray(string name, Matrix4x4[] values) => props.SetMatrixArray(Shader.PropertyToID(name), values);
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => props.SetMatrixArray(nameID, values);
        public void SetMatrixArray(int nameID, List<Matrix4x4> values) => props.SetMatrixArray(nameID, values.ToArray());

        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public int GetInt(int nameID) => (int)props.GetFloat(nameID);
        public Color GetColor(string name) => PropertyStore.ToColor(props.GetVector(Shader.PropertyToID(name)));
        public Color GetColor(int nameID) => PropertyStore.ToColor(props.GetVector(nameID));
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
        public Matrix4x4 GetMatrix(int nameID) => props.GetMatrix(nameID);
        public Texture GetTexture(string name) => props.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
    }
}
