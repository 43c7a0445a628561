/*
 * Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour),
 * written from the mod's calls. Objects carry a name and an instance id and compare equal to null
 * once destroyed. A GameObject keeps its components and its Transform the children; AddComponent
 * runs Awake and OnEnable at once as the engine does, and StandIn.Loop runs Start, the per-frame
 * messages and the coroutines. Instantiate copies a GameObject with its children and components.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int s_lastId;
        private int m_id = ++s_lastId;
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() { return m_id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override int GetHashCode() { return m_id; }

        private static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Copy(original, null, null, default); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Copy(original, parent, null, default); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Copy(original, parent, position, rotation);
        }

        // Copies a GameObject (or a component's GameObject, returning the copied component) with its
        // children; references inside the copy to objects of the original are re-pointed to the copy.
        // The copy is placed (at the given pose, else at the original's) before its Awake runs.
        private static Object Copy(Object original, Transform parent, Vector3? position, Quaternion rotation)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { Object plain = (Object)original.MemberwiseClone(); plain.m_id = ++s_lastId; return plain; }
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>().ToList()) Repoint(c, map);
            Transform t = copy.m_transform;
            t.m_parent = null;
            if (parent == null && position == null) { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; }
            if (parent != null) t.SetParent(parent, false);
            if (position != null) { t.position = position.Value; t.rotation = rotation; }
            copy.Wake();
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, false) { m_activeSelf = source.m_activeSelf, layer = source.layer };
            map[source] = copy;
            foreach (Component c in source.m_components)
            {
                // MemberwiseClone keeps every field, including private and [NonSerialized] ones,
                // where Unity's Instantiate copies only serialized fields and leaves the others at
                // their initial values.
                var clone = (Component)c.MemberwiseClone();
                clone.m_id = ++s_lastId;
                clone.m_gameObject = copy;
                if (clone is MonoBehaviour mb) { mb.m_awake = mb.m_started = mb.m_enabledCalled = false; mb.m_coroutines = new List<Coroutine>(); }
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            copy.m_transform = (Transform)map[source.m_transform];
            copy.m_transform.m_children = new List<Transform>();
            foreach (Transform child in source.m_transform.m_children)
            {
                Transform t = CopyTree(child.gameObject, map).m_transform;
                t.m_parent = copy.m_transform;
                copy.m_transform.m_children.Add(t);
            }
            return copy;
        }

        private static void Repoint(object target, Dictionary<object, object> map)
        {
            for (Type type = target.GetType(); type != typeof(Component); type = type.BaseType)
            {
                if (type == typeof(Transform) || type == typeof(MonoBehaviour)) continue;   // set up by CopyTree
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(target, CopyValue(f.GetValue(target), map));
            }
        }

        // A field's value in the copy: objects of the copied tree map to their copies; arrays, lists and
        // [Serializable] classes (not the runtime's own) are copied as the engine's serialiser does;
        // anything else is shared.
        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object || value is Delegate) return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (!type.IsSerializable || type.Assembly == typeof(object).Assembly) return value;
            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            map[value] = clone;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(clone, f.IsNotSerialized ? null : CopyValue(f.GetValue(clone), map));
            return clone;
        }

        /// <summary>
        /// Destroy acts at once in this stub, where Unity defers it to the end of the current
        /// frame, so the object still tests as alive until then.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }
        /// <summary>
        /// A Transform passed here destroys its whole GameObject, where Unity refuses to destroy a
        /// Transform on its own and logs an error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.Remove();
            else if (obj is Transform t) Destroy(t.gameObject);
            else if (obj is Component c) { c.m_gameObject.m_components.Remove(c); c.Gone(); }
            else obj.m_destroyed = true;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public int layer { get; set; }
        public GameObject() : this("") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            bool rect = components.Contains(typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            foreach (Type type in components) if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            s_all.Add(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // This stub gives the primitive the base Collider and an empty Mesh that holds only
            // the primitive's name, where Unity adds the shape's own collider type and real
            // geometry.
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), typeof(Collider));
            go.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            return go;
        }

        public GameObject gameObject => this;
        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (!was && activeInHierarchy) Wake();
            else if (was && !activeInHierarchy) Sleep();
        }

        // Awake and OnEnable of every behaviour that has come alive in this tree, as the engine calls them.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour mb in m_components.OfType<MonoBehaviour>().ToList()) mb.Wake();
            foreach (Transform child in m_transform.m_children.ToList()) child.gameObject.Wake();
        }

        internal void Sleep()
        {
            foreach (MonoBehaviour mb in m_components.OfType<MonoBehaviour>().ToList()) mb.Sleep();
            foreach (Transform child in m_transform.m_children.ToList()) child.gameObject.Sleep();
        }

        internal void Remove()
        {
            foreach (Transform child in m_transform.m_children.ToList()) child.gameObject.Remove();
            m_transform.m_parent?.m_children.Remove(m_transform);
            // Every behaviour hears OnDestroy while its siblings still stand; then all are gone.
            List<Component> parts = m_components.ToList();
            foreach (MonoBehaviour mb in parts.OfType<MonoBehaviour>()) mb.Leave();
            foreach (Component c in parts) c.Gone();
            m_destroyed = true;
            s_all.Remove(this);
        }

        private Component Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return m_components.FirstOrDefault(c => type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return m_components.OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.m_transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Inactive GameObjects are searched too, where Unity's GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        internal virtual void Gone() { m_destroyed = true; }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && mb.m_awake && gameObject.activeInHierarchy)
                {
                    if (value) mb.Wake();
                    else if (mb.m_enabledCalled) { mb.m_enabledCalled = false; mb.Send("OnDisable"); }
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started, m_enabledCalled;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        internal void Wake()
        {
            if (!m_awake) { m_awake = true; Loop.Live.Add(this); Send("Awake"); }
            if (enabled && !m_enabledCalled && !m_destroyed) { m_enabledCalled = true; Send("OnEnable"); }
        }

        internal void Sleep()
        {
            m_coroutines.Clear();
            if (m_enabledCalled) { m_enabledCalled = false; Send("OnDisable"); }
        }

        internal override void Gone()
        {
            if (m_destroyed) return;
            Leave();
            m_destroyed = true;
            Loop.Live.Remove(this);
        }

        private bool m_left;
        internal void Leave()
        {
            if (m_left) return;
            m_left = true;
            Sleep();
            if (m_awake) Send("OnDestroy");
        }

        internal void Send(string message) { Loop.Send(this, message); }

        // Runs the routine at once up to its first yield, then Loop steps it each frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts here even when the GameObject is inactive, where Unity refuses to
            // start it and logs an error.
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopAllCoroutines() { foreach (Coroutine co in m_coroutines) co.m_done = true; }
    }
}
