// Stand-in for the Unity engine: GameObject with its components, Component, Behaviour, Collider; activation drives the
// MonoBehaviour lifecycle (Awake/OnEnable/OnDisable/OnDestroy) through Loop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a scene of game objects, each holding a component list whose first entry is its
    /// Transform, plus a static list of root objects that scene-wide lookups walk with parents
    /// before children. Changing activeSelf, adding a MonoBehaviour, enabling a Behaviour or
    /// destroying an object compares activeInHierarchy before and after, and hands each affected
    /// MonoBehaviour to Loop for its activation, deactivation or destruction callbacks. Cloning
    /// takes two steps. CloneHierarchy builds the copied tree while its objects count as inactive
    /// and maps each original to its copy. FinishClone then copies component fields through that
    /// map, registers the new behaviours and activates the tree. PrimitiveType offers only Cube,
    /// where Unity also has Sphere, Capsule, Cylinder, Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Cube = 3 }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> roots = new List<GameObject>();
        [ThreadStatic] internal static GameObject constructingFor;

        internal readonly List<Component> ComponentList = new List<Component>();
        bool activeSelfValue = true;
        bool building;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }

        GameObject(string name, bool forClone)
        {
            building = forClone;
            this.name = name;
            roots.Add(this);
            AttachNew(typeof(Transform));
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)ComponentList[0];
        /// <summary>
        /// Any integer is stored here, while Unity accepts only layers 0 to 31 and reports an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelfValue || t.gameObject.building) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            HierarchyActiveChanged(was);
        }

        /// <summary>Runs Awake/OnEnable or OnDisable over the subtree if its activeInHierarchy changed from <paramref name="was"/>.</summary>
        internal void HierarchyActiveChanged(bool was)
        {
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) Activate(); else Deactivate();
        }

        void Activate()
        {
            if (!activeSelfValue || building || destroyed) return;
            foreach (var c in ComponentList.ToArray())
            {
                if (!activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.destroyed) Loop.Activated(mb);
            }
            foreach (var child in transform.ChildrenSnapshot())
                if (activeInHierarchy) child.gameObject.Activate();
        }

        void Deactivate()
        {
            if (!activeSelfValue || building) return;
            foreach (var c in ComponentList.ToArray())
                if (c is MonoBehaviour mb) Loop.Deactivated(mb);
            foreach (var child in transform.ChildrenSnapshot()) child.gameObject.Deactivate();
        }

        internal static void RootsChanged(GameObject go, bool isRoot)
        {
            roots.Remove(go);
            if (isRoot && !go.destroyed) roots.Add(go);
        }
        internal static List<GameObject> Roots => roots;

        /// <summary>Every game object of the scene, parents before children.</summary>
        internal static List<GameObject> AllInScene()
        {
            var list = new List<GameObject>();
            foreach (var r in roots.ToArray()) Collect(r.transform, list);
            return list;
        }
        static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), list);
        }

        // ---- components ------------------------------------------------------------------------------------

        Component AttachNew(Type type)
        {
            var prev = constructingFor;
            constructingFor = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { constructingFor = prev; }
            if (c.gameObject != this) c.Bind(this);
            ComponentList.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a component type.");
            if (componentType == typeof(Transform)) return transform;
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
                foreach (var e in ComponentList)
                    if (componentType.IsInstanceOfType(e) || e.GetType().IsAssignableFrom(componentType))
                    {
                        Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added.");
                        return null;
                    }
            var c = AttachNew(componentType);
            if (c is MonoBehaviour mb)
            {
                Loop.Register(mb);
                if (activeInHierarchy) Loop.Activated(mb);
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in ComponentList)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in ComponentList)
                if (!c.destroyed && c.GetType().Name == type) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !o);
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in ComponentList)
                if (!c.destroyed && c is T t) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in ComponentList)
                if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var own = GetComponent(type);
            if (own != null) return own;
            for (int i = 0; i < transform.childCount; i++)
            {
                var c = transform.GetChild(i).gameObject.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }
        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in ComponentList)
                if (!c.destroyed && c is T t) results.Add(t);
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.CollectInChildren(includeInactive, results);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectInChildren(includeInactive, list);
            return list.FindAll(type.IsInstanceOfType).ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.ComponentList)
                        if (!c.destroyed && c is T x) list.Add(x);
            return list.ToArray();
        }

        internal void RemoveComponent(Component c) => ComponentList.Remove(c);

        // ---- lookup, primitives ----------------------------------------------------------------------------

        /// <summary>The first active game object named <paramref name="name"/> (or matching a path "a/b/c").</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (var go in AllInScene())
            {
                if (!go.activeInHierarchy) continue;
                if (slash < 0) { if (go.name == path) return go; continue; }
                if (go.transform.parent != null || go.name != path.Substring(0, slash)) continue;
                var t = go.transform.Find(path.Substring(slash + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            filter.sharedMesh = CubeMesh();
            return go;
        }

        /// <summary>A unit cube about the origin: four vertices per face, so each face has its own normal and 0..1 UVs.</summary>
        static Mesh CubeMesh()
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            Vector3[] faces = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var n in faces)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 side = Vector3.Cross(u, n);
                int b = verts.Count;
                verts.Add((n - side - u) * 0.5f); verts.Add((n + side - u) * 0.5f);
                verts.Add((n + side + u) * 0.5f); verts.Add((n - side + u) * 0.5f);
                for (int i = 0; i < 4; i++) normals.Add(n);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                // Clockwise seen from outside, Unity's front face.
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
            }
            var mesh = new Mesh { name = "Cube" };
            mesh.vertices = verts.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- destroy, clone --------------------------------------------------------------------------------

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate();
            DestroyTree();
            var p = transform.parent;
            if (p != null) p.RemoveChild(transform);
            roots.Remove(this);
        }

        void DestroyTree()
        {
            foreach (var c in ComponentList.ToArray())
                if (c is MonoBehaviour mb) Loop.Destroyed(mb);
            foreach (var child in transform.ChildrenSnapshot()) child.gameObject.DestroyTree();
            foreach (var c in ComponentList) c.destroyed = true;
            roots.Remove(this);
            destroyed = true;
        }

        /// <summary>A copy of the hierarchy under <paramref name="src"/>, not yet awake (see <see cref="FinishClone"/>).</summary>
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var copy = new GameObject(src.name, true);
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.activeSelfValue = src.activeSelfValue;
            copy.layer = src.layer; copy.tag = src.tag; copy.isStatic = src.isStatic; copy.hideFlags = src.hideFlags;
            copy.transform.CopyLocal(src.transform);
            foreach (var c in src.ComponentList)
                if (!(c is Transform) && !c.destroyed)
                {
                    var nc = copy.AttachNew(c.GetType());
                    nc.hideFlags = c.hideFlags;
                    if (c is Behaviour b) ((Behaviour)nc).enabledSelf = b.enabledSelf;
                    map[c] = nc;
                }
            foreach (var child in src.transform.ChildrenSnapshot())
            {
                var cc = CloneHierarchy(child.gameObject, map);
                cc.transform.AttachTo(copy.transform);
            }
            return copy;
        }

        /// <summary>Copies component fields (references into the cloned hierarchy point at the clones), then wakes the copy.</summary>
        internal void FinishClone(Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<object, object>>(map);
            foreach (var kv in pairs)
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map);
            foreach (var kv in pairs)
                if (kv.Value is GameObject g) g.building = false;
            foreach (var kv in pairs)
                if (kv.Value is MonoBehaviour mb) Loop.Register(mb);
            if (activeInHierarchy) Activate();
        }
    }

    public class Component : Object
    {
        GameObject owner;

        protected Component()
        {
            if (GameObject.constructingFor != null) owner = GameObject.constructingFor;
        }

        internal void Bind(GameObject go) => owner = go;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);
        internal override string GetName() => owner != null ? owner.name : base.GetName();
        internal override void SetName(string value) { if (owner != null) owner.name = value; else base.SetName(value); }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public Component GetComponent(string type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => owner.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => owner.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => owner.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => owner.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the Transform component of " + name + " is not allowed; destroy the GameObject."); return; }
            if (this is MonoBehaviour mb)
            {
                if (owner.activeInHierarchy) Loop.Deactivated(mb);
                Loop.Destroyed(mb);
            }
            owner.RemoveComponent(this);
            destroyed = true;
        }
    }

    /// <summary>A physics shape. Nothing simulates physics here; primitives carry one as in Unity, and the game removes it.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour mb && !destroyed && gameObject.activeInHierarchy) Loop.EnabledChanged(mb);
            }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }
}
