// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
using UnityStandIn;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal Transform m_transform;
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal int m_scene;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_scene = Host.s_assetDepth > 0 ? 0 : SceneManager.ActiveHandle;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            if (components != null) foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        internal GameObject(bool bare) { }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy { get { for (var t = m_transform; t is not null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false; return true; } }
        /// <summary>
        /// Any string is stored as the tag here, including one the project never defines, and null
        /// becomes Untagged; Unity reports an error when a tag that is not defined is assigned.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;
        /// <summary>
        /// Any int is kept as the layer here, while Unity accepts only 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => new Scene(m_scene);
        internal bool IsInScene => m_scene != 0 && !m_dead;
        /// Messages run only for objects of a loaded scene that are active in the hierarchy.
        internal bool Live => IsInScene && activeInHierarchy;

        internal void SetSceneRecursive(int handle)
        {
            m_scene = handle;
            foreach (var c in m_transform.m_children) c.m_gameObject.SetSceneRecursive(handle);
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasLive = Live;
            if (!value && wasLive) Host.Deactivate(this);
            m_activeSelf = value;
            if (value && Live) Host.Activate(this);
        }

        // ---- components ----
        void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && m_transform is not RectTransform) m_transform.ReplaceWithRect();
                return m_transform;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            Component c = Component.Create(componentType, this);
            m_components.Add(c);
            Host.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in m_components) if (!c.m_dead && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(l); return l.ToArray(); }

        void Collect<T>(List<T> l) { foreach (var c in m_components) if (!c.m_dead && c is T t) l.Add(t); }
        void CollectDown<T>(List<T> l, bool inactive)
        {
            if (!inactive && !m_activeSelf) return;
            Collect(l);
            foreach (var ch in m_transform.m_children) ch.m_gameObject.CollectDown(l, inactive);
        }
        void CollectUp<T>(List<T> l, bool inactive)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (inactive || t.m_gameObject.activeInHierarchy) t.m_gameObject.Collect(l);
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        // The object called on is always searched; its children only when active, unless includeInactive.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return includeInactive || activeInHierarchy ? FirstDown<T>(includeInactive) : GetComponent<T>();
        }
        T FirstDown<T>(bool inactive)
        {
            if (!inactive && !m_activeSelf) return default;
            foreach (var c in m_components) if (!c.m_dead && c is T t) return t;
            foreach (var ch in m_transform.m_children) { var r = ch.m_gameObject.FirstDown<T>(inactive); if (r != null) return r; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            if (includeInactive || activeInHierarchy) CollectDown(results, includeInactive); else Collect(results);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy)
                    foreach (var c in t.m_gameObject.m_components) if (!c.m_dead && c is T r) return r;
            return default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) { var l = new List<T>(); CollectUp(l, includeInactive); return l.ToArray(); }

        // ---- messages (by reflection; private methods count; 0 or 1 argument) ----
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool got = false;
            foreach (var c in m_components.ToArray()) if (c is Behaviour && !c.m_dead) got |= Host.Send(c, methodName, value);
            if (!got && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool got = false;
            void Walk(GameObject g)
            {
                if (!g.activeInHierarchy) return;
                foreach (var c in g.m_components.ToArray()) if (c is Behaviour && !c.m_dead) got |= Host.Send(c, methodName, parameter);
                foreach (var ch in g.m_transform.m_children.ToArray()) Walk(ch.m_gameObject);
            }
            Walk(this);
            if (!got && options == SendMessageOptions.RequireReceiver) Debug.LogError($"BroadcastMessage {methodName} has no receiver!");
        }

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var o in Live())
                if (o is GameObject g && g.IsInScene && g.activeInHierarchy && (name.IndexOf('/') < 0 ? g.name == name : g.PathIs(name))) return g;
            return null;
        }
        bool PathIs(string path)
        {
            var parts = path.Trim('/').Split('/'); var t = m_transform;
            for (int i = parts.Length - 1; i >= 0; i--, t = t.m_parent) if (t is null || t.m_gameObject.name != parts[i]) return false;
            return !path.StartsWith("/") || t is null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Live().OfType<GameObject>().Where(g => g.IsInScene && g.activeInHierarchy && g.m_tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // A Cylinder gets a MeshCollider in this stub, unlike Unity, which gives it a
            // CapsuleCollider. No mesh or material is assigned here. A collider or renderer type
            // that this assembly does not define is skipped without notice.
            foreach (var n in new[] { "MeshFilter", "MeshRenderer", type == PrimitiveType.Sphere ? "SphereCollider" : type == PrimitiveType.Capsule ? "CapsuleCollider" : type == PrimitiveType.Cube ? "BoxCollider" : "MeshCollider" })
            {
                var t = typeof(GameObject).Assembly.GetType("UnityEngine." + n);
                if (t != null && typeof(Component).IsAssignableFrom(t)) go.AddComponent(t);
            }
            return go;
        }

        // ---- destroy ----
        internal override void StandInDestroy()
        {
            if (m_dead) return;
            m_transform.m_parent?.RemoveChild(m_transform);
            m_transform.m_parent = null;
            if (Live) Host.Deactivate(this);
            DestroyTree();
        }
        void DestroyTree()
        {
            foreach (var c in m_components.ToArray()) c.DestroyNow(false);
            foreach (var ch in m_transform.m_children.ToArray()) ch.m_gameObject.DestroyTree();
            m_transform.MarkDead();
            MarkDead();
        }

        // ---- instantiate ----
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(true) { name = src.name, tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            g.m_activeSelf = src.m_activeSelf;
            map[src] = g;
            var st = src.m_transform;
            var t = (Transform)Activator.CreateInstance(st.GetType(), true);
            g.Attach(t); g.m_transform = t; map[st] = t;
            t.CopyFrom(st);
            foreach (var c in src.m_components)
            {
                if (c == st || c.m_dead) continue;
                var copy = Component.Create(c.GetType(), g);
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                g.m_components.Add(copy); map[c] = copy;
            }
            foreach (var ch in st.m_children) { var cc = CloneHierarchy(ch.m_gameObject, map); cc.m_transform.m_parent = t; t.m_children.Add(cc.m_transform); }
            return g;
        }
        internal void AddedHierarchy()
        {
            var all = new List<Component>();
            void Walk(GameObject g) { all.AddRange(g.m_components); foreach (var ch in g.m_transform.m_children) Walk(ch.m_gameObject); }
            Walk(this);
            foreach (var c in all) Host.Added(c, false);
            if (Live) Host.Activate(this);
        }

        // Field copy for Instantiate: serialisable values are deep-copied, references into the original hierarchy remapped.
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(RectTransform) && t != typeof(ScriptableObject); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_fields[type] = list.ToArray();
        }
        /// Deep-copies the serialisable fields of a shallow copy (Instantiate of a ScriptableObject and kin).
        internal static void CopyOwnFields(Object copy)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var f in FieldsOf(copy.GetType())) CopyField(f, copy, copy, map, seen);
        }
        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var kv in map.ToArray())
            {
                if (kv.Key is GameObject || kv.Key is Transform && kv.Key.GetType() == typeof(Transform)) continue;
                foreach (var f in FieldsOf(kv.Key.GetType())) CopyField(f, kv.Key, kv.Value, map, seen);
            }
        }
        static void CopyField(FieldInfo f, object from, object to, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            if (!Copyable(f.FieldType)) return;
            try { f.SetValue(to, CopyValue(f.GetValue(from), map, seen)); }
            catch (Exception e) when (e is ArgumentException || e is FieldAccessException || e is NotSupportedException || e is InvalidCastException) { }
        }
        static bool Copyable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) || t.IsInterface || t == typeof(object)
            || t.IsClass && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true;
        static object CopyValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            // A null reference stays null here, whereas Unity's serializer gives a null field of a
            // serializable class type a fresh instance in the copy, and a null array or list an
            // empty one.
            if (v is null || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (v is Delegate d) return d.Target is Object to && map.TryGetValue(to, out var nt) && d.GetInvocationList().Length == 1 ? Delegate.CreateDelegate(d.GetType(), nt, d.Method) : d;
            // The seen map makes shared references and cycles point at one shared copy. Unity's
            // serializer instead copies plain class instances inline by value, so two fields that
            // share an object end up holding separate copies.
            if (seen.TryGetValue(v, out var done)) return done;
            // Multidimensional arrays get a shallow clone here, while Unity does not serialize
            // them and so does not carry them into an Instantiate copy.
            if (v is Array ma && ma.Rank > 1) return ma.Clone();
            if (v is Array a)
            {
                var na = Array.CreateInstance(type.GetElementType(), a.Length); seen[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, seen), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v; var nl = (IList)Activator.CreateInstance(type, src.Count); seen[v] = nl;
                foreach (var e in src) nl.Add(CopyValue(e, map, seen));
                return nl;
            }
            if (type.IsValueType ? !HasRefs(type) : !(type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true)) return v;
            object copy = type.IsValueType ? v : RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType) seen[v] = copy;
            foreach (var f in AllFields(type)) f.SetValue(copy, CopyValue(f.GetValue(v), map, seen));
            return copy;
        }
        static readonly Dictionary<Type, bool> s_hasRefs = new Dictionary<Type, bool>();
        static bool HasRefs(Type t)
        {
            if (s_hasRefs.TryGetValue(t, out var r)) return r;
            s_hasRefs[t] = false;
            return s_hasRefs[t] = !t.IsPrimitive && !t.IsEnum && AllFields(t).Any(f => !f.FieldType.IsValueType || f.FieldType != t && HasRefs(f.FieldType));
        }
        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] static GameObject s_creating;
        internal GameObject m_gameObject;
        internal bool m_awoken, m_enableCalled, m_started, m_standInAdded;

        public Component() { m_gameObject = s_creating; }
        internal static Component Create(Type type, GameObject go)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException($"AddComponent: {type} is not a concrete Component");
            var prev = s_creating; s_creating = go;
            try { var c = (Component)Activator.CreateInstance(type, true); c.m_gameObject = go; return c; }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { s_creating = prev; }
        }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);
        internal override string GetName() => m_gameObject?.name ?? "";
        internal override void SetName(string v) { if (m_gameObject is not null) m_gameObject.name = v; }

        /// Stand-in hooks: right after AddComponent (before Awake) and when the component is destroyed.
        internal virtual void OnStandInAdded() { }
        internal virtual void OnStandInDestroyed() { }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void StandInDestroy()
        {
            if (m_dead) return;
            // Destroying a Transform destroys its whole GameObject in this stub; Unity refuses and
            // logs an error asking for the GameObject to be destroyed instead.
            if (this is Transform) { if (m_gameObject is not null) m_gameObject.StandInDestroy(); return; }
            DestroyNow(true);
        }
        internal void DestroyNow(bool alone)
        {
            if (m_dead) return;
            if (m_enableCalled) { m_enableCalled = false; Host.Send(this, "OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (m_awoken) Host.Send(this, "OnDestroy");
            if (m_standInAdded) try { OnStandInDestroyed(); } catch (Exception e) { Debug.LogException(e); }
            if (alone) m_gameObject?.m_components.Remove(this);
            MarkDead();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_dead || m_gameObject is null || !m_gameObject.Live || !m_awoken) return;
                if (value && !m_enableCalled) { m_enableCalled = true; Host.Send(this, "OnEnable"); Host.QueueStart(this); }
                else if (!value && m_enableCalled) { m_enableCalled = false; Host.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_dead && m_gameObject is not null && m_gameObject.Live && m_awoken;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_dead || m_gameObject is null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Coroutine.s_all.ToArray()) if (c.m_owner == this && c.m_root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in Coroutine.s_all.ToArray()) if (c.m_owner == this) c.Stop(); }
        public static void print(object message) => Debug.Log(message);
    }
}
