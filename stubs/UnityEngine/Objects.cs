// Stand-in for Unity's object model (UnityEngine: Object, GameObject, Component, Behaviour,
// MonoBehaviour, coroutines, attributes): not the engine, only the rules the project's scripts rely on —
// destroyed objects equal null, Destroy at the end of the frame, Awake/OnEnable on activation, Start
// before the first Update, Instantiate as a deep copy with references inside the copy remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public partial class Object
    {
        string m_Name = "";
        internal bool m_Destroyed;
        static int s_NextId;
        readonly int m_Id = ++s_NextId;

        public virtual string name { get => m_Name; set => m_Name = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => m_Id;
        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().Name})";

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) FrameLoop.QueueDestroy(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static Object Instantiate(Object original)
        {
            // A null original falls through to the default case and throws a
            // NullReferenceException from MemberwiseClone, whereas Unity throws an
            // ArgumentException saying the object to instantiate is null.
            switch (original)
            {
                case GameObject go:
                    return Cloner.CloneHierarchy(go, out _);
                case Component c:
                    Cloner.CloneHierarchy(c.gameObject, out var map);
                    return (Object)map[c];
                default:
                    // This shallow copy also copies the readonly m_Id, so the clone has the same
                    // hash code as its original, unlike Unity, which gives every instantiated
                    // object a new instance ID.
                    return (Object)original.MemberwiseClone();
            }
        }

        internal virtual void OnDestroyed() { }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool m_Active = true;
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var t in types)
            {
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            }
        }

        internal GameObject(bool active) { m_Active = active; }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            components.Add(c);
        }

        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool before = activeInHierarchy;
            m_Active = value;
            FrameLoop.ActivationChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) FrameLoop.Wake(b);
            return c;
        }

        IEnumerable<Component> Live => components.Where(c => !c.m_Destroyed);

        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.Live.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, result);
        }

        /// <summary>Calls the named method on every MonoBehaviour of this object, as the host's message does.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            bool found = false;
            foreach (var b in Live.OfType<MonoBehaviour>().ToArray())
            {
                var m = FrameLoop.FindMethod(b.GetType(), methodName, value == null ? -1 : 1);
                if (m == null) continue;
                found = true;
                var args = m.GetParameters().Length == 0 ? null : new[] { value };
                FrameLoop.Invoke(b, m, args);
            }
            if (!found) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);
    }

    public partial class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        internal bool awoken, started, enabledCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (awoken && gameObject.activeInHierarchy) FrameLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal double resumeAt;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// This stub runs the routine even when the GameObject is inactive, whereas Unity refuses
        /// and logs that the coroutine couldn't be started because the game object is inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            FrameLoop.Step(co);
            if (!co.done) FrameLoop.coroutines.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) => routine.done = true;
    }

    /// <summary>Instantiate's deep copy: copies serialized state, remapping references into the copy.</summary>
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject CloneHierarchy(GameObject original, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            var root = CloneObject(original, null, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, src.GetType(), map);
            if (root.activeInHierarchy) FrameLoop.ActivationChanged(root, false);
            return root;
        }

        static GameObject CloneObject(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            // The copy keeps the original's name unchanged, while Unity's Instantiate appends
            // "(Clone)" to it.
            var dst = new GameObject(src.activeSelf) { name = src.name, tag = src.tag };
            map[src] = dst;
            foreach (var c in src.components.Where(c => !c.m_Destroyed))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            dst.transform.AttachTo(parent);
            foreach (var child in src.transform.children) CloneObject(child.gameObject, dst.transform, map, pairs);
            return dst;
        }

        /// <summary>
        /// Readonly fields also pass this test and get copied through SetValue, whereas Unity's
        /// serialization skips readonly fields.
        /// </summary>
        static bool Serialized(FieldInfo f) =>
            !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Fields))
                {
                    if (!Serialized(f)) continue;
                    var value = f.GetValue(src);
                    if (TryRemap(value, map, out var copy)) f.SetValue(dst, copy);
                }
            }
        }

        static bool TryRemap(object value, Dictionary<object, object> map, out object result)
        {
            result = value;
            switch (value)
            {
                case null:
                    return true;
                case Object o:
                    result = map.TryGetValue(o, out var m) ? m : o;
                    return true;
                case string _:
                    return true;
                // Public or SerializeField delegate fields are copied here, with targets remapped
                // into the copy, whereas Unity does not serialize plain delegate fields, so its
                // clone keeps whatever the field initializer gives.
                case Delegate d:
                    result = Delegate.Combine(d.GetInvocationList().Select(x =>
                        x.Target != null && map.TryGetValue(x.Target, out var target)
                            ? Delegate.CreateDelegate(x.GetType(), target, x.Method) : x).ToArray());
                    return true;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) { TryRemap(a.GetValue(i), map, out var e); arr.SetValue(e, i); }
                    result = arr;
                    return true;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) { TryRemap(item, map, out var e); newList.Add(e); }
                    result = newList;
                    return true;
            }
            var type = value.GetType();
            if (type.IsValueType) return true;
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, type, map);
                result = copy;
                return true;
            }
            return false;
        }
    }
}
