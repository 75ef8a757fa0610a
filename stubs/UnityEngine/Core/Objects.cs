// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour and the object registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every GameObject, behaviour and other Object in static lists in World, so component
    /// lookups, Find calls and destruction all walk those lists. A destroyed object is only flagged
    /// _dead, and the == operator and bool conversion then treat it as null.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public class Object
    {
        static int _nextId;
        internal int _id;
        internal static int NextId() => System.Threading.Interlocked.Increment(ref _nextId);
        internal bool _dead;
        string _name = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            _id = NextId();
            if (!(this is GameObject) && !(this is Component)) World.TrackAsset(this);
        }

        public string name { get => this is Component c && c._go != null ? c._go.name : _name; set { if (this is Component c && c._go != null) c._go.name = value; else _name = value ?? ""; } }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _dead;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null || x._dead, yn = y is null || y._dead;
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !(exists is null) && !exists._dead;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj._dead) return;
            World.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed either way, unlike Unity,
        /// which refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => World.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // The root of whatever object is given is moved, unlike Unity, which accepts only root
            // GameObjects (or components on them) and warns otherwise.
            go.transform.root.gameObject._sceneHandle = SceneManager.DontDestroyHandle;
        }

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { T[] a = World.Find<T>(includeInactive); return a.Length > 0 ? a[0] : null; }
        public static T FindFirstObjectByType<T>() where T : Object { T[] a = World.Find<T>(false); return a.Length > 0 ? a[0] : null; }
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => World.Find<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => World.Find<T>(includeInactive);
        /// <summary>
        /// sortMode is ignored, so results come in GameObject creation order and then component
        /// order, unlike Unity, which sorts by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => World.Find<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => World.Find<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsOfType(Type type) => World.Find(type, false);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);

        internal object ShallowCopy() => MemberwiseClone();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            so.name = "";
            Messages.CallPlain(so, "Awake");
            Messages.CallPlain(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        internal Transform _tr;
        internal bool _activeSelf = true;
        internal int _sceneHandle;
        string _tag = "Untagged";
        int _layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            _sceneHandle = SceneManager.ActiveHandle;
            World.GameObjects.Add(this);
            if (withTransform) { _tr = new Transform(); AttachRaw(_tr); }
        }

        public GameObject gameObject => this;
        public Transform transform => _tr;
        /// <summary>
        /// Any int is stored, unlike Unity, which rejects layers outside 0 to 31.
        /// </summary>
        public int layer { get => _layer; set => _layer = value; }
        /// <summary>
        /// Any string is accepted and null becomes Untagged, unlike Unity, which throws for a tag
        /// not defined in the tag manager.
        /// </summary>
        public string tag { get => _tag; set => _tag = value ?? "Untagged"; }
        /// <summary>
        /// A plain string comparison, so an undefined tag just gives false, where Unity also
        /// reports that the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;
        public bool activeSelf => _activeSelf;
        // A prefab asset (scene handle 0) is in no scene: never active in a hierarchy, so it gets no messages.
        internal bool IsAsset => (_tr != null ? _tr.root._go._sceneHandle : _sceneHandle) == 0;
        public bool activeInHierarchy => !_dead && !IsAsset && ActiveChain;
        internal bool ActiveChain
        {
            get
            {
                for (Transform t = _tr; t != null; t = t._parent) if (!t._go._activeSelf) return false;
                return true;
            }
        }
        public Scene scene => new Scene(_tr != null ? _tr.root._go._sceneHandle : _sceneHandle);
        public void SetActive(bool value)
        {
            if (_activeSelf == value || _dead) return;
            _activeSelf = value;
            Messages.RefreshTree(_tr);
        }

        internal void AttachRaw(Component c)
        {
            c._go = this;
            _comps.Add(c);
            c.Attached();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (_dead) return null;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            // DisallowMultipleComponent is not checked, so a second copy is added, unlike Unity,
            // which refuses to add it.
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform nt)
            {
                // A Transform subtype (RectTransform) takes the place of the plain one.
                Transform old = _tr;
                _comps.Remove(old);
                nt.TakeOver(old);
                _tr = nt;
                _comps.Insert(0, nt);
                nt._go = this;
                old._dead = true;
                nt.Attached();
                return nt;
            }
            AttachRaw(c);
            if (c is MonoBehaviour mb) Messages.Refresh(mb);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in _comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in _comps) if (type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (Component c in _comps) if (c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (Component c in _comps) if (c is T t) l.Add(t); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in _comps) if (c is T t) results.Add(t); }
        public Component[] GetComponents(Type type) { var l = new List<Component>(); foreach (Component c in _comps) if (type.IsInstanceOfType(c)) l.Add(c); return l.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { T[] a = Collect<T>(_tr, includeInactive, true); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInChildren<T>() => Collect<T>(_tr, false, false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(_tr, includeInactive, false);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(Collect<T>(_tr, includeInactive, false)); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { foreach (Component c in Collect<Component>(_tr, includeInactive, false)) if (type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _tr; t != null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy || t._go.IsAsset) { T c = t._go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<T>();
            for (Transform t = _tr; t != null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy || t._go.IsAsset) l.AddRange(t._go.GetComponents<T>());
            return l.ToArray();
        }

        static T[] Collect<T>(Transform root, bool includeInactive, bool firstOnly)
        {
            var l = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !(t._go.IsAsset ? t._go.ActiveChain : t._go.activeInHierarchy)) return;
                foreach (Component c in t._go._comps) if (c is T x) { l.Add(x); if (firstOnly) return; }
                foreach (Transform ch in t._children) { Walk(ch); if (firstOnly && l.Count > 0) return; }
            }
            if (root != null) Walk(root);
            return l.ToArray();
        }

        public static GameObject Find(string name)
        {
            // The whole name is compared, so a path with '/' matches only an object named exactly
            // so, unlike Unity, which follows such a path down the hierarchy.
            foreach (GameObject g in World.GameObjects.ToArray()) if (!g._dead && g.activeInHierarchy && g.name == name) return g;
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The MeshFilter gets no mesh, unlike Unity's primitives, which come with their
            // built-in mesh.
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: case PrimitiveType.Plane: { var m = g.AddComponent<MeshCollider>(); m.sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : new Vector3(10, 0, 10)) }; break; }
                // Cylinder and Cube land here, so a Cylinder gets a BoxCollider, unlike Unity,
                // which gives it a CapsuleCollider.
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }
        public void SendMessage(string methodName) => SendMessage(methodName, null);
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in _comps.ToArray()) if (c is MonoBehaviour mb) Messages.CallByName(mb, methodName, value);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject _go;
        internal virtual void Attached() { }
        internal virtual void Detached() { }
        public GameObject gameObject => _go;
        public Transform transform => _go?._tr;
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string tag) => _go.CompareTag(tag);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _go.GetComponents(results);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => _go.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => _go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => _go.SendMessage(methodName, null);
        public void SendMessage(string methodName, object value) => _go.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb && _go != null) Messages.Refresh(mb); }
        }
        public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _onEnabled, _started;
        internal override void Attached() => World.Behaviours.Add(this);
        internal override void Detached() => World.Behaviours.Remove(this);

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Messages.FindByName(GetType(), methodName, value);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, value == null ? null : new[] { value }));
        }
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, c => c.Root == routine);
        public void StopCoroutine(string methodName) => Coroutines.Stop(this, c => c.Method == methodName);

        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);
        public void CancelInvoke() => Invokes.Cancel(this, null);
        public void CancelInvoke(string methodName) => Invokes.Cancel(this, methodName);
        public bool IsInvoking() => Invokes.Has(this, null);
        public bool IsInvoking(string methodName) => Invokes.Has(this, methodName);
        public static void print(object message) => Debug.Log(message);
    }

    // Every live GameObject, behaviour and asset-like object, and the destroy queue.
    internal static class World
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<WeakReference<Object>> Assets = new List<WeakReference<Object>>();
        static int _assetAdds;
        static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();

        internal static void TrackAsset(Object o)
        {
            Assets.Add(new WeakReference<Object>(o));
            if (++_assetAdds % 2048 == 0) Assets.RemoveAll(w => !w.TryGetTarget(out Object x) || x._dead);
        }

        internal static T[] Find<T>(bool includeInactive) where T : Object => Array.ConvertAll(Find(typeof(T), includeInactive), o => (T)o);
        // Scene objects; withAssets adds prefab assets (Resources.FindObjectsOfTypeAll).
        internal static Object[] Find(Type type, bool includeInactive, bool withAssets = false)
        {
            var l = new List<Object>();
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject g in GameObjects.ToArray())
            {
                if (g._dead || (!includeInactive && !g.activeInHierarchy) || (!withAssets && g.IsAsset)) continue;
                if (wantGo) l.Add(g);
                foreach (Component c in g._comps) if (!c._dead && type.IsInstanceOfType(c)) l.Add(c);
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject)) l.AddRange(FindAssets(type));
            return l.ToArray();
        }
        internal static List<Object> FindAssets(Type type)
        {
            var l = new List<Object>();
            foreach (var w in Assets.ToArray()) if (w.TryGetTarget(out Object o) && !o._dead && type.IsInstanceOfType(o)) l.Add(o);
            return l;
        }

        internal static void QueueDestroy(Object o, float delay)
        {
            foreach (var p in Pending) if (ReferenceEquals(p.obj, o) && delay <= 0f) return;
            Pending.Add((o, delay > 0f ? Time.time + delay : float.NegativeInfinity));
        }
        internal static void RunDestroyQueue()
        {
            if (Pending.Count == 0) return;
            float now = Time.time;
            var due = Pending.FindAll(p => p.at <= now);
            Pending.RemoveAll(p => p.at <= now);
            foreach (var p in due) DestroyNow(p.obj);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o._dead) return;
            if (o is GameObject g) { DestroyGameObject(g); return; }
            if (o is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
                if (c is MonoBehaviour mb) { Messages.Disable(mb); Messages.CallDestroy(mb); }
                c._go?._comps.Remove(c);
                c.Detached();
                c._dead = true;
                return;
            }
            // Only OnDestroy is called, unlike Unity, which calls OnDisable on a ScriptableObject
            // before OnDestroy.
            if (o is ScriptableObject) Messages.CallPlain(o, "OnDestroy");
            o._dead = true;
        }

        static void DestroyGameObject(GameObject g)
        {
            var all = new List<GameObject>();
            void Walk(Transform t) { all.Add(t._go); foreach (Transform ch in t._children) Walk(ch); }
            Walk(g._tr);
            foreach (GameObject x in all) foreach (Component c in x._comps.ToArray()) if (c is MonoBehaviour mb) Messages.Disable(mb);
            foreach (GameObject x in all) foreach (Component c in x._comps.ToArray()) if (c is MonoBehaviour mb) Messages.CallDestroy(mb);
            g._tr.DetachFromParent();
            foreach (GameObject x in all)
            {
                foreach (Component c in x._comps) { c.Detached(); c._dead = true; }
                x._dead = true;
                GameObjects.Remove(x);
            }
        }
    }
}
