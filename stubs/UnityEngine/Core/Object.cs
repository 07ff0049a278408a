// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityStandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int s_nextId;
        // Live objects in creation order; destroyed entries are nulled and compacted now and then.
        internal static readonly List<Object> s_live = new List<Object>();
        static int s_holes;
        internal int m_id, m_slot = -1;
        internal bool m_dead;
        string m_name = "";

        public Object() { m_id = ++s_nextId; Register(); }

        internal void Register() { m_slot = s_live.Count; s_live.Add(this); }
        internal void Unregister()
        {
            if (m_slot < 0 || m_slot >= s_live.Count || !ReferenceEquals(s_live[m_slot], this)) return;
            s_live[m_slot] = null; m_slot = -1;
            if (++s_holes > 256 && s_holes > s_live.Count / 2)
            {
                s_live.RemoveAll(o => o == null); s_holes = 0;
                for (int i = 0; i < s_live.Count; i++) s_live[i].m_slot = i;
            }
        }
        internal static IEnumerable<Object> Live() { for (int i = 0; i < s_live.Count; i++) { var o = s_live[i]; if (o is not null && !o.m_dead) yield return o; } }
        internal static void ClearRegistry() { s_live.Clear(); s_holes = 0; }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string v) => m_name = v ?? "";
        public HideFlags hideFlags { get; set; }
        public EntityId GetEntityId() => new EntityId(m_id);
        public override string ToString() => m_dead ? "null" : $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_dead;

        static bool Alive(Object o) => o is not null && !o.m_dead;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // ---- destroy ----
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal static readonly List<(Object obj, float at)> s_delayedDestroy = new List<(Object, float)>();
        internal bool m_destroyQueued;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { s_delayedDestroy.Add((obj, Time.time + t)); return; }
            if (obj.m_destroyQueued) return;
            obj.m_destroyQueued = true; s_pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.StandInDestroy(); }

        /// Runs OnDisable/OnDestroy as needed and marks the object dead.
        internal virtual void StandInDestroy() { MarkDead(); }
        internal void MarkDead() { if (m_dead) return; m_dead = true; Unregister(); }

        internal static void FlushDestroys(bool delayedToo)
        {
            if (delayedToo)
                for (int i = 0; i < s_delayedDestroy.Count; i++)
                    if (s_delayedDestroy[i].at <= Time.time) { var o = s_delayedDestroy[i].obj; s_delayedDestroy.RemoveAt(i--); Destroy(o); }
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray(); s_pendingDestroy.Clear();
                foreach (var o in batch) if (Alive(o)) o.StandInDestroy();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go = go.transform.root.gameObject;
            go.SetSceneRecursive(UnityEngine.SceneManagement.SceneManager.DontDestroyScene.handle);
        }

        // ---- instantiate ----
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        /// Called on a shallow copy of a non-GameObject object (e.g. to copy dictionaries it owns).
        internal virtual void OnStandInCopied() { }

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go is null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.m_id = ++s_nextId; copy.m_slot = -1; copy.m_destroyQueued = false; copy.Register();
                copy.m_name = original.name + "(Clone)";
                // Instance fields are deep-copied into the clone, including private ones without
                // SerializeField. Unity's Instantiate copies only serialized fields and leaves the
                // rest as the new instance's constructor sets them.
                GameObject.CopyOwnFields(copy);
                copy.OnStandInCopied();
                if (copy is ScriptableObject so) so.StandInCreated();
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = GameObject.CloneHierarchy(go, map);
            root.name = go.name + "(Clone)";
            Transform t = root.transform, ot = go.transform;
            int scene = parent != null ? parent.gameObject.m_scene : Host.s_assetDepth > 0 ? 0 : SceneManagement.SceneManager.ActiveHandle;
            root.SetSceneRecursive(scene);
            if (parent != null) t.SetParentRaw(parent);
            if (pos.HasValue) t.SetPositionAndRotation(pos.Value, rot.Value);
            else if (parent == null || worldStays)
            {
                // Keeps the original's world pose; with a parent and worldPositionStays false the local values stay.
                var ls = ot.lossyScale; var ps = parent != null ? parent.lossyScale : Vector3.one;
                t.localScale = new Vector3(ps.x == 0 ? 0 : ls.x / ps.x, ps.y == 0 ? 0 : ls.y / ps.y, ps.z == 0 ? 0 : ls.z / ps.z);
                t.SetPositionAndRotation(ot.position, ot.rotation);
            }
            GameObject.CopyFields(map);
            root.AddedHierarchy();
            return map[original];
        }

        // ---- find ----
        static bool Findable(Object o, bool includeInactive)
        {
            if (o is GameObject g) return g.IsInScene && (includeInactive || g.activeInHierarchy);
            if (o is Component c) return c.m_gameObject is not null && c.m_gameObject.IsInScene && (includeInactive || c.m_gameObject.activeInHierarchy);
            return true;
        }
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var o in Live())
                if (type.IsInstanceOfType(o) && Findable(o, includeInactive)) yield return o;
        }
        static T[] FindT<T>(bool inc) where T : Object => FindAll(typeof(T), inc).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>() where T : Object => FindT<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindT<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindT<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindT<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
    }
}
