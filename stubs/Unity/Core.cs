// Stand-in for Unity's object model (UnityEngine): Object with Unity's null rules, GameObject,
// Component, Behaviour, MonoBehaviour, Transform, ScriptableObject, Time and Input. Unity cannot be
// had here; the lifecycle is driven by StandIn.Engine, the host's clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string name_ = "";
        public virtual string name { get => name_; set => name_ = value; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Returns the bare name, unlike Unity, whose ToString adds the type in parentheses after
        /// the name.
        /// </summary>
        public override string ToString() => name;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Cloner.Clone(go, parent);
            // A component is copied here on its own, field by field, and the copy keeps the same
            // gameObject. Unity instead clones the component's whole GameObject and returns the
            // matching component of the clone.
            var copy = (Object)original.MemberwiseClone();
            copy.id = ++nextId;
            return (T)copy;
        }
        /// <summary>
        /// Destruction happens at once, with OnDisable and OnDestroy run inside this call, unlike
        /// Unity, which defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }


    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed, with no Awake or OnEnable call, unlike Unity's
        /// CreateInstance, which runs both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf_ = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (var type in types) AddComponent(type);
        }
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!GetComponent(r.type)) AddComponent(r.type);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c && c is T);
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeSelf) return;
            result.AddRange(go.components.Where(c => c).OfType<T>());
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }
        /// <summary>
        /// Walks up every parent without checking whether each GameObject is active, unlike Unity,
        /// whose GetComponentInParent skips inactive GameObjects by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null && (found as Object)) return found;
            }
            return default;
        }
        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            bool before = activeInHierarchy;
            activeSelf_ = value;
            Engine.ActiveChanged(this, before);
        }
        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.ToArray().SelectMany(c => c.gameObject.Tree()));
        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var go in Tree().Reverse().ToArray())
            {
                foreach (var c in go.components.ToArray()) c.DestroyComponent();
                go.destroyed = true;
            }
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name => gameObject is null ? base.name : gameObject.name;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal virtual void DestroyComponent()
        {
            if (destroyed) return;
            Engine.Kill(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set { if (enabled_ == value) return; enabled_ = value; Engine.EnabledChanged(this); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }


    public sealed class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parent_;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parent_;
        public Transform root => parent_ ? parent_.root : this;
        public IEnumerator<Transform> GetEnumerator() => children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            if (ReferenceEquals(value, parent_)) return;
            Vector3 position = this.position, scale = lossyScale; Quaternion rotation = this.rotation;
            bool before = gameObject.activeInHierarchy;
            parent_?.children.Remove(this);
            parent_ = value;
            value?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position; this.rotation = rotation;
                var parentScale = value ? value.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (!gameObject.destroyed) Engine.ActiveChanged(gameObject, before);
        }

        public Matrix4x4 localToWorldMatrix => parent_ ? parent_.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent_ ? parent_.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent_ ? parent_.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent_ ? parent_.rotation * localRotation : localRotation;
            set => localRotation = parent_ ? Quaternion.Inverse(parent_.rotation) * value : value;
        }
        public Vector3 lossyScale => parent_ ? Vector3.Scale(parent_.lossyScale, localScale) : localScale;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public bool IsChildOf(Transform other) { for (var t = this; t; t = t.parent_) if (t == other) return true; return false; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) => this.order = order; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type type; public RequireComponent(Type type) => this.type = type; }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; } = Engine.Step;
        public static float fixedDeltaTime { get; set; } = Engine.Step;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { F7 = 288, F8 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>
        /// A key reads as pressed only from Engine.Press until the Update phase of the next Frame
        /// ends, because Frame clears the set before LateUpdate. In Unity, GetKeyDown stays true
        /// for the whole frame, LateUpdate included.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    /// <summary>Instantiate's deep copy: the hierarchy is rebuilt, serialized fields are copied
    /// as Unity copies them, and references into the copied hierarchy point at the copies.</summary>
    static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            var copy = Copy(original, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, (Component)pair.Value, map);
            var t = copy.transform; var o = original.transform;
            t.localPosition = o.localPosition; t.localRotation = o.localRotation; t.localScale = o.localScale;
            bool active = copy.activeSelf;
            copy.SetActiveSilently(false);
            if (parent) t.SetParent(parent, false);
            copy.SetActive(active);
            return copy;
        }

        static GameObject Copy(GameObject original, Dictionary<object, object> map)
        {
            // The copy keeps the original's name, unlike Unity, which appends "(Clone)" to the
            // name of an instantiated root GameObject.
            var go = new GameObject(original.name) { layer = original.layer };
            go.SetActiveSilently(original.activeSelf);
            map[original] = go; map[original.transform] = go.transform;
            foreach (var c in original.components)
                if (c && !(c is Transform))
                {
                    var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                    go.Attach(clone);
                    if (c is Behaviour b && !b.enabled) ((Behaviour)clone).SetEnabledSilently(false);
                    map[c] = clone;
                }
            foreach (var child in original.transform.children)
            {
                var childCopy = Copy(child.gameObject, map);
                var ct = childCopy.transform;
                ct.SetParentSilently(go.transform);
                ct.localPosition = child.localPosition; ct.localRotation = child.localRotation; ct.localScale = child.localScale;
            }
            return go;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        yield return f;
        }

        static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray && Serializable(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]))
            || (t.IsClass && t.IsSerializable && t.Namespace?.StartsWith("System") != true && !typeof(Delegate).IsAssignableFrom(t));

        static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            foreach (var f in Fields(source.GetType())) f.SetValue(target, Remap(f.GetValue(source), map));
        }

        internal static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Object || value is Delegate) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is System.Collections.IList list && type.IsGenericType)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (type.IsValueType)
            {
                if (type.Namespace == "UnityEngine" && type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => f.FieldType.IsPrimitive)) return value;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(value, Remap(f.GetValue(value), map));
                return value;
            }
            if (type.IsSerializable && type.Namespace?.StartsWith("System") != true)
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }

    static class Silent
    {
        static readonly FieldInfo activeField = typeof(GameObject).GetField("activeSelf_", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo enabledField = typeof(Behaviour).GetField("enabled_", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo parentField = typeof(Transform).GetField("parent_", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static void SetActiveSilently(this GameObject go, bool value) => activeField.SetValue(go, value);
        internal static void SetEnabledSilently(this Behaviour b, bool value) => enabledField.SetValue(b, value);
        internal static void SetParentSilently(this Transform t, Transform parent) { parentField.SetValue(t, parent); parent.children.Add(t); }
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>The host's player loop: wakes components, and runs FixedUpdate, Update and
    /// LateUpdate in DefaultExecutionOrder on each step of the clock.</summary>
    public static class Engine
    {
        public const float Step = 0.02f;
        static readonly List<Behaviour> live = new List<Behaviour>();
        static readonly HashSet<Behaviour> awake = new HashSet<Behaviour>(), started = new HashSet<Behaviour>(), enabled = new HashSet<Behaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static GameObject prefabs;
        internal static IEnumerable<Behaviour> Live => live;

        /// <summary>An inactive holder: prefabs live under it, so they never wake.</summary>
        public static Transform Prefabs
        {
            get
            {
                if (!prefabs) { prefabs = new GameObject("Prefabs"); prefabs.SetActive(false); }
                return prefabs.transform;
            }
        }

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        internal static void Call(Behaviour b, string name)
        {
            var m = Method(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || awake.Contains(b) || !c || !c.gameObject.activeInHierarchy) return;
            awake.Add(b); live.Add(b);
            Call(b, "Awake");
            if (b && b.enabled && b.gameObject.activeInHierarchy) { enabled.Add(b); Call(b, "OnEnable"); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!awake.Contains(b) || !b.gameObject.activeInHierarchy) return;
            if (b.enabled && enabled.Add(b)) Call(b, "OnEnable");
            else if (!b.enabled && enabled.Remove(b)) Call(b, "OnDisable");
        }

        internal static void ActiveChanged(GameObject root, bool before)
        {
            bool now = root.activeInHierarchy;
            if (now == before) return;
            foreach (var go in root.Tree().ToArray())
                foreach (var c in go.components.ToArray())
                {
                    if (!(c is Behaviour b) || !b) continue;
                    if (now && go.activeInHierarchy)
                    {
                        if (!awake.Contains(b)) Wake(b);
                        else if (b.enabled && enabled.Add(b)) Call(b, "OnEnable");
                    }
                    else if (!now && enabled.Remove(b)) Call(b, "OnDisable");
                }
        }

        internal static void Kill(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (enabled.Remove(b)) Call(b, "OnDisable");
            if (awake.Contains(b)) Call(b, "OnDestroy");
            awake.Remove(b); started.Remove(b); live.Remove(b);
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Behaviour b)
        {
            var type = b.GetType();
            if (!orders.TryGetValue(type, out var order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        static void Phase(string name)
        {
            foreach (var b in live.OrderBy(Order).ToArray())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (started.Add(b)) { Call(b, "Start"); if (!b || !b.enabled) continue; }
                Call(b, name);
            }
        }

        /// <summary>One frame: a fixed step, then Update and LateUpdate.</summary>
        public static void Frame()
        {
            // Each frame runs exactly one fixed step and advances both clocks by the fixed Step.
            // In Unity, frame time varies and a frame may run zero or several FixedUpdate steps.
            Time.deltaTime = Time.fixedDeltaTime = Step;
            Time.fixedTime += Step;
            Phase("FixedUpdate");
            Time.time += Step;
            Time.frameCount++;
            Phase("Update");
            Input.pressed.Clear();
            Phase("LateUpdate");
        }

        public static void Press(KeyCode key) => Input.pressed.Add(key);
    }
}
