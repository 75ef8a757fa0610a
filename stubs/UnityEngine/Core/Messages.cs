// Stand-in for the Unity engine: Unity messages found by reflection, coroutines, Invoke and object cloning.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        // The most derived parameterless method of that name, any access level, declared on the type or a base.
        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            Cache[(type, name)] = m;
            return m;
        }
        internal static MethodInfo FindByName(Type type, string name, object arg)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(Flags))
                    if (m.Name == name && m.GetParameters().Length == (arg == null ? 0 : 1)) return m;
            if (arg != null) return FindByName(type, name, null);
            return null;
        }
        internal static bool Has(MonoBehaviour b, string name) => Find(b.GetType(), name) != null;

        internal static void Call(MonoBehaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            if (m != null) Invoke(b, m, null);
        }
        internal static void CallPlain(Object o, string name)
        {
            MethodInfo m = Find(o.GetType(), name);
            if (m != null) Invoke(o, m, null);
        }
        internal static void CallByName(MonoBehaviour b, string name, object arg)
        {
            MethodInfo m = FindByName(b.GetType(), name, arg);
            if (m != null) Invoke(b, m, m.GetParameters().Length == 1 ? new[] { arg } : null);
        }
        static void Invoke(Object target, MethodInfo m, object[] args)
        {
            try
            {
                object r = m.Invoke(target, args);
                // Only an IEnumerator Start runs as a coroutine, as in Unity.
                if (r is IEnumerator e && target is MonoBehaviour mb && m.Name == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, target); }
            catch (Exception ex) { Debug.LogException(ex, target); }
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable up to date with its object's state.
        internal static void Refresh(MonoBehaviour b)
        {
            if (b._dead || b._go == null) return;
            bool active = b._go.activeInHierarchy;
            if (active && !b._awoken)
            {
                b._awoken = true;
                Call(b, "Awake");
                if (b._dead || b._go == null) return;
                active = b._go.activeInHierarchy;
            }
            bool want = active && b._enabled && b._awoken;
            if (want && !b._onEnabled) { b._onEnabled = true; Call(b, "OnEnable"); }
            else if (!want && b._onEnabled) { b._onEnabled = false; Call(b, "OnDisable"); }
            if (!active) Coroutines.Stop(b, c => true);
        }
        internal static void RefreshTree(Transform t)
        {
            if (t == null) return;
            foreach (Component c in t._go._comps.ToArray()) if (c is MonoBehaviour mb) Refresh(mb);
            foreach (Transform ch in t._children.ToArray()) RefreshTree(ch);
        }
        internal static void Disable(MonoBehaviour b)
        {
            if (b._onEnabled) { b._onEnabled = false; Call(b, "OnDisable"); }
            Coroutines.Stop(b, c => true);
            Invokes.Cancel(b, null);
        }
        internal static void CallDestroy(MonoBehaviour b)
        {
            if (!b._awoken || b._dead) return;
            b._awoken = false;
            Call(b, "OnDestroy");
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
        public override void Reset() { _until = -1f; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _p;
        public WaitUntil(Func<bool> predicate) { _p = predicate; }
        public override bool keepWaiting => !_p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _p;
        public WaitWhile(Func<bool> predicate) { _p = predicate; }
        public override bool keepWaiting => _p();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal string Method;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal object Wait;
        internal int ResumeFrame;
        internal float Until;
        internal Coroutine(MonoBehaviour owner, IEnumerator root) { Owner = owner; Root = root; Stack.Push(root); }
    }

    internal enum Phase { Fixed, Update, EndOfFrame }

    internal static class Coroutines
    {
        static readonly List<Coroutine> All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner._dead || owner._go == null || !owner._go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine) { Method = routine.GetType().Name };
            int lt = c.Method.IndexOf('<'), gt = c.Method.IndexOf('>');
            if (lt >= 0 && gt > lt) c.Method = c.Method.Substring(lt + 1, gt - lt - 1);
            All.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Predicate<Coroutine> which)
        {
            foreach (Coroutine c in All) if (ReferenceEquals(c.Owner, owner) && !c.Done && which(c)) c.Done = true;
        }

        static void Advance(Coroutine c)
        {
            while (!c.Done)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, c.Owner); c.Done = true; return; }
                if (c.Done) return;
                if (!more)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) { c.Done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator sub && !(y is CustomYieldInstruction)) { c.Stack.Push(sub); continue; }
                c.Wait = y;
                c.ResumeFrame = EngineLoop.Frame + 1;
                if (y is WaitForSeconds w) c.Until = Time.time + w.m_Seconds;
                return;
            }
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            object w = c.Wait;
            if (w is WaitForFixedUpdate) return phase == Phase.Fixed;
            if (w is WaitForEndOfFrame) return phase == Phase.EndOfFrame;
            if (phase != Phase.Update || EngineLoop.Frame < c.ResumeFrame) return false;
            switch (w)
            {
                case WaitForSeconds _: return Time.time >= c.Until;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case Coroutine other: return other.Done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal static void Run(Phase phase)
        {
            if (All.Count == 0) return;
            foreach (Coroutine c in All.ToArray())
            {
                if (c.Done) continue;
                MonoBehaviour o = c.Owner;
                if (o._dead || o._go == null || !o._go.activeInHierarchy) { c.Done = true; continue; }
                bool ready;
                try { ready = Ready(c, phase); }
                catch (Exception ex) { Debug.LogException(ex, o); c.Done = true; continue; }
                if (ready) Advance(c);
            }
            All.RemoveAll(c => c.Done);
        }
    }

    internal static class Invokes
    {
        sealed class Entry { public MonoBehaviour Owner; public string Name; public float At, Repeat; public bool Gone; }
        static readonly List<Entry> All = new List<Entry>();
        internal static void Add(MonoBehaviour b, string name, float delay, float repeat) => All.Add(new Entry { Owner = b, Name = name, At = Time.time + delay, Repeat = repeat });
        internal static void Cancel(MonoBehaviour b, string name) { foreach (Entry e in All) if (ReferenceEquals(e.Owner, b) && (name == null || e.Name == name)) e.Gone = true; }
        internal static bool Has(MonoBehaviour b, string name) => All.Exists(e => !e.Gone && ReferenceEquals(e.Owner, b) && (name == null || e.Name == name));
        internal static void Run()
        {
            if (All.Count == 0) return;
            foreach (Entry e in All.ToArray())
            {
                if (e.Gone) continue;
                if (e.Owner._dead) { e.Gone = true; continue; }
                if (Time.time < e.At || !e.Owner._go.activeInHierarchy) continue;
                if (e.Repeat > 0f) e.At += e.Repeat; else e.Gone = true;
                Messages.CallByName(e.Owner, e.Name, null);
            }
            All.RemoveAll(e => e.Gone);
        }
    }

    // Instantiate: copies a GameObject tree with its components' public and [SerializeField] fields.
    internal static class Cloner
    {
        const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Assembly Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original._dead) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?._go;
            if (srcGo == null)
            {
                var copy = (Object)original.ShallowCopy();
                copy._id = Object.NextId();
                copy._dead = false;
                copy.name = original.name + "(Clone)";
                World.TrackAsset(copy);
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(srcGo._tr, map);
            root.name = srcGo.name + "(Clone)";
            Transform rt = root._tr, st = srcGo._tr;
            if (parent != null)
            {
                rt._parent = parent;
                parent._children.Add(rt);
            }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldStays)
            {
                // Keeps the original's place in the world.
                Vector3 ls = st.lossyScale, ps = parent == null ? Vector3.one : parent.lossyScale;
                rt.position = st.position;
                rt.rotation = st.rotation;
                rt._ls = new Vector3(ps.x == 0 ? 0 : ls.x / ps.x, ps.y == 0 ? 0 : ls.y / ps.y, ps.z == 0 ? 0 : ls.z / ps.z);
            }
            foreach (var kv in map)
                if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);
            foreach (var kv in map)
                if (kv.Value is GameObject g) g.name = ReferenceEquals(g, root) ? root.name : ((GameObject)kv.Key).name;
            Messages.RefreshTree(rt);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CopyTree(Transform src, Dictionary<object, object> map)
        {
            GameObject s = src._go;
            var g = new GameObject(s.name, false) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            g._activeSelf = s._activeSelf;
            map[s] = g;
            foreach (Component c in s._comps)
            {
                if (c._dead) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                if (n is Transform nt)
                {
                    nt._lp = src._lp; nt._lr = src._lr; nt._ls = src._ls;
                    g._tr = nt;
                }
                if (c is Behaviour b) ((Behaviour)n)._enabled = b._enabled;
                map[c] = n;
                g.AttachRaw(n);
            }
            foreach (Transform ch in src._children)
            {
                GameObject cg = CopyTree(ch, map);
                cg._tr._parent = g._tr;
                g._tr._children.Add(cg._tr);
            }
            return g;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform) && t != typeof(Object); t = t.BaseType)
            {
                bool engineType = t.Assembly == Engine;
                foreach (FieldInfo f in t.GetFields(Flags))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!engineType && ((!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || !Kept(f.FieldType))) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                }
            }
        }

        // Field types Unity serializes; a clone keeps its own initial value of any other.
        static bool Kept(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Kept(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Kept(t.GetGenericArguments()[0]);
            // Custom classes and structs pass this check without needing the [Serializable]
            // attribute that Unity requires, so a clone here copies fields that Unity would leave
            // at their initial value.
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsGenericType) return false;
            // Plain data types of the game and engine count as serializable; library collections do not.
            return t.Namespace == null || !t.Namespace.StartsWith("System", StringComparison.Ordinal);
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            // Past this depth the value is returned as it is, so the clone shares the original's
            // object; Unity copies serialized plain data by value and never shares it between
            // original and clone.
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType || depth > 6 || v is Delegate) return v;
            if (v is Array a)
            {
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var n = (IList)Activator.CreateInstance(t);
                foreach (object x in src) n.Add(CopyValue(x, map, depth + 1));
                return n;
            }
            // A class with no public parameterless constructor also falls through to the shared
            // reference below, whereas Unity gives the clone its own copy of serializable class
            // data.
            if (Kept(t) && t.GetConstructor(Type.EmptyTypes) != null)
            {
                object n = Activator.CreateInstance(t);
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(Flags))
                        if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null))
                            f.SetValue(n, CopyValue(f.GetValue(v), map, depth + 1));
                return n;
            }
            return v;
        }
    }
}
