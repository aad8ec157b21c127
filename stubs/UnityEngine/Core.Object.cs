// Stand-in for the Unity engine: the base object (names, ids, lifetime, `== null` for destroyed objects,
// Destroy at the end of the frame, Instantiate, the Find* queries), ScriptableObject, Resources (blank placeholder
// models and textures and text assets from the game's Resources folder; no other assets ship) and TextAsset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    /// <summary>The id of a live object; equal ids name the same object.</summary>
    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int value;
        internal EntityId(int value) { this.value = value; }
        public static EntityId None => default;
        public bool IsValid() => value != 0;
        public bool Equals(EntityId other) => value == other.value;
        public override bool Equals(object obj) => obj is EntityId e && e.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
        public static bool operator ==(EntityId a, EntityId b) => a.value == b.value;
        public static bool operator !=(EntityId a, EntityId b) => a.value != b.value;
        public static implicit operator int(EntityId id) => id.value;
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    public class Object
    {
        static int nextId;
        static readonly ConditionalWeakTable<Object, object> all = new ConditionalWeakTable<Object, object>();

        int id;
        string objName = "";
        internal bool destroyed;
        internal bool destroyQueued;

        public Object()
        {
            id = System.Threading.Interlocked.Increment(ref nextId);
            all.Add(this, null);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName;
        internal virtual void SetName(string value) => objName = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public EntityId GetEntityId() => new EntityId(id);
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => Alive(this) ? name + " (" + GetType().FullName + ")" : "null";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static implicit operator bool(Object exists) => Alive(exists);

        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null) return !Alive(b);
            if ((object)b == null) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // ---- lifetime ----------------------------------------------------------------------------------------

        /// <summary>Destroys the object at the end of the current frame (or after <paramref name="t"/> seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!Alive(obj)) return;
            Loop.QueueDestroy(obj, t);
        }

        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, and any live object, asset or not, is
        /// ended at once. Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>Ends the object: components and game objects run their OnDisable/OnDestroy first.</summary>
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is one scene and it is never unloaded, so every object already outlives scene loads.
            if ((object)target == null) throw new ArgumentNullException(nameof(target));
        }

        // ---- Instantiate -------------------------------------------------------------------------------------

        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Clone(original, null, false, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Clone(original, parent, false, (position, rotation));

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? place)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject src = original is GameObject g ? g : ((Component)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = GameObject.CloneHierarchy(src, map);
                Transform t = copy.transform;
                if (place.HasValue)
                {
                    if (parent != null) t.SetParent(parent, false);
                    t.SetPositionAndRotation(place.Value.pos, place.Value.rot);
                }
                else if (parent != null) t.SetParent(parent, worldStays);
                copy.name = src.name + "(Clone)";
                copy.FinishClone(map);
                return original is GameObject ? copy : (Object)map[original];
            }
            Object o = (Object)original.MemberwiseClone();
            o.id = System.Threading.Interlocked.Increment(ref nextId);
            o.destroyQueued = false;
            all.Add(o, null);
            CopyFields(original, o, null);
            o.objName = original.name + "(Clone)";
            return o;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static readonly HashSet<Type> coreBases = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(object) };

        /// <summary>Instance fields of <paramref name="t"/> and its bases, less the engine's own bookkeeping in the core bases.</summary>
        internal static FieldInfo[] FieldsBelow(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (Type c = t; c != null && !coreBases.Contains(c); c = c.BaseType)
                    list.AddRange(c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return fieldCache[t] = list.ToArray();
            }
        }

        /// <summary>
        /// Member-wise copy of the fields (<see cref="FieldsBelow"/>): arrays, lists, dictionaries and sets are copied (not shared),
        /// [Serializable] plain classes are copied one level deep, and references to objects of a cloned hierarchy are
        /// pointed at their clones (<paramref name="map"/>).
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in FieldsBelow(from.GetType()))
            {
                if (f.IsInitOnly && f.DeclaringType.IsValueType) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map != null && map.TryGetValue(uo, out var m) ? m : v;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 4) return v;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                if (!t.GetElementType().IsPrimitive)
                    for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var c = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var e in src) c.Add(CopyValue(e, map, depth + 1));
                return c;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                // The copy constructor taking (source, comparer), so the copy keeps the comparer too.
                var args = t.GetGenericArguments();
                Type source = args.Length == 2 ? typeof(IDictionary<,>).MakeGenericType(args) : typeof(IEnumerable<>).MakeGenericType(args);
                Type comparer = typeof(IEqualityComparer<>).MakeGenericType(args[0]);
                return t.GetConstructor(new[] { source, comparer }).Invoke(new[] { v, t.GetProperty("Comparer").GetValue(v) });
            }
            if (!t.IsValueType && t.IsDefined(typeof(SerializableAttribute), false) && !(v is Delegate))
            {
                object c = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, c, map);
                return c;
            }
            return v;
        }

        // ---- queries -----------------------------------------------------------------------------------------

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsInterface)
            {
                foreach (var go in GameObject.AllInScene())
                    if (inactive || go.activeInHierarchy)
                        foreach (var c in go.ComponentList)
                            if (c is T tc && !c.destroyed) found.Add(tc);
            }
            else if (typeof(T).IsAssignableFrom(typeof(GameObject)))
            {
                foreach (var go in GameObject.AllInScene())
                    if ((inactive || go.activeInHierarchy) && go is T tg) found.Add(tg);
            }
            else
                foreach (var o in AllLoaded<T>()) found.Add(o);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.id.CompareTo(b.id));
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindFirstObjectByType<T>(findObjectsInactive);
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var all = FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.InstanceID);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>Every live object of type T, scene objects and assets alike, inactive ones included.</summary>
        internal static List<T> AllLoaded<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var kv in all)
                if (kv.Key is T t && !t.destroyed) list.Add(t);
            list.Sort((a, b) => a.id.CompareTo(b.id));
            return list;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Loop.Invoke(so, "Awake");
            Loop.Invoke(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            Loop.Invoke(this, "OnDisable");
            Loop.Invoke(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => (byte[])data.Clone();
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    /// <summary>Loads what the game's Resources folder holds (see Root); anything else is not found. Built-in resources are made on request.</summary>
    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> builtin = new Dictionary<(Type, string), Object>();

        /// The game's Resources folder (Unity gathers every Assets/**/Resources folder): "Resources" beside the program.
        /// No art ships; the files there are blank placeholder models, `<path>.prefab` (an empty model, or one holding
        /// the one rigid mesh that its text names), blank textures, `<path>.png`, and text assets, `<path>.txt`.
        public static string Root = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
        static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            string text = System.IO.Path.Combine(Root, path + ".txt"), png = System.IO.Path.Combine(Root, path + ".png");
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)) && System.IO.File.Exists(text))
                return new TextAsset(System.IO.File.ReadAllText(text)) { name = System.IO.Path.GetFileName(path) };
            if (systemTypeInstance.IsAssignableFrom(typeof(Texture2D)) && System.IO.File.Exists(png))
            {
                var texture = new Texture2D(1, 1) { name = System.IO.Path.GetFileName(path) };
                return texture.LoadImage(System.IO.File.ReadAllBytes(png)) ? texture : null;
            }
            if (!systemTypeInstance.IsAssignableFrom(typeof(GameObject))) return null;
            if (models.TryGetValue(path, out var model) && model) return model;
            string prefab = System.IO.Path.Combine(Root, path + ".prefab");
            if (!System.IO.File.Exists(prefab)) return null;
            model = new GameObject(System.IO.Path.GetFileName(path));
            // "one rigid mesh of N surfaces": the model holds one mesh, empty, with N submeshes.
            string blank = System.IO.File.ReadAllText(prefab);
            var surfaces = System.Text.RegularExpressions.Regex.Match(blank, @"one rigid mesh of (\d+) surface");
            if (surfaces.Success)
            {
                var mesh = model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = model.name, subMeshCount = int.Parse(surfaces.Groups[1].Value) };
                // "one triangle on the first": a unit triangle on surface 0, for the code that measures that surface.
                if (blank.Contains("one triangle on the first")) { mesh.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }; mesh.SetTriangles(new[] { 0, 1, 2 }, 0); }
            }
            Object.DontDestroyOnLoad(model);
            return models[path] = model;
        }
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        /// <summary>
        /// Both LoadAll overloads always return an empty array in this stub, whatever the path.
        /// Unity returns every asset under that Resources folder, limited to type T in the generic
        /// form.
        /// </summary>
        public static Object[] LoadAll(string path) => new Object[0];
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        /// <summary>
        /// Any type and path yield an object here. It is a blank T made through its non-public
        /// constructor, named after the file name without its extension, and cached per (type,
        /// path) until it is destroyed. Unity instead logs an error and returns null for a name it
        /// does not hold.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (builtin.TryGetValue((typeof(T), path), out var o) && o) return (T)o;
            var made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = System.IO.Path.GetFileNameWithoutExtension(path);
            builtin[(typeof(T), path)] = made;
            return made;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLoaded<T>().ToArray();

        /// <summary>
        /// This does nothing in this stub, while Unity frees the asset's loaded data from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        /// <summary>
        /// The operation is already done when it is returned: a blocking GC.Collect is the only
        /// unloading done, isDone is true at once, and the completed handlers are posted to the
        /// frame loop. In Unity the unload runs over later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
