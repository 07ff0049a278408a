// Stand-in for UnityEngine (animation module): plain replacement so the game's scripts run without Unity.
// An Animator keeps its parameters and, per layer, the state it was told to play; the state's
// normalized time advances each frame (after Update) by deltaTime * speed / clip length, firing the
// events of the clip it passes and writing the values of its clip's curves. States change through
// Play/Rebind and through the controller's transitions, each taken when its bool (or trigger) parameter
// holds the value it asks for, or with no parameter once its state has played through; there is no blending.
using System;
using System.Collections.Generic;
using System.Text;
using UnityStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Everything runs in-process with no asset loading. Animators register when added and are
    /// dropped on reset. A static hook advances each active animator once per frame. Hashes map
    /// back to names through a shared table, so clip and state lookups work from hashes alone.
    /// </summary>
    public enum AnimatorUpdateMode { Normal = 0, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    // A call that a clip makes at its time (seconds) to the methods of that name on the Animator's GameObject.
    public class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();
        readonly List<(string path, Type type, string property, AnimationCurve curve)> m_Curves = new List<(string, Type, string, AnimationCurve)>();
        public float length { get; set; } = 1f; // a setting: the clip's length in seconds
        public bool legacy { get; set; }
        public bool isLooping { get; set; } // a setting: whether the clip loops
        internal bool hasCurves => m_Curves.Count > 0;
        /// <summary>
        /// Any clip takes curves here, unlike Unity, where SetCurve at runtime works only on legacy
        /// clips.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            m_Curves.RemoveAll(c => c.path == (relativePath ?? "") && c.type == type && c.property == propertyName);
            if (curve != null) m_Curves.Add((relativePath ?? "", type, propertyName, curve));
        }
        public void ClearCurves() => m_Curves.Clear();
        // Writes each curve's value at the time (seconds) to what it names on the object at its path:
        // a Transform's localPosition/localScale/localEulerAngles .x/.y/.z, a GameObject's m_IsActive, or
        // a float or bool property of the component type (m_Alpha and alpha both name CanvasGroup.alpha).
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, type, property, curve) in m_Curves.ToArray())
            {
                Transform t = path == "" ? go.transform : go.transform.Find(path);
                if (t == null) continue;
                float v = curve.Evaluate(time);
                string name = property.StartsWith("m_") && property.Length > 2 ? char.ToLowerInvariant(property[2]) + property.Substring(3) : property;
                if (type == typeof(GameObject)) { if (name == "isActive") t.gameObject.SetActive(v > .5f); continue; }
                if (typeof(Transform).IsAssignableFrom(type))
                {
                    int dot = name.IndexOf('.'); int axis = dot < 0 ? -1 : "xyz".IndexOf(name[dot + 1]);
                    if (axis < 0) continue;
                    switch (name.Substring(0, dot))
                    {
                        case "localPosition": { var p = t.localPosition; p[axis] = v; t.localPosition = p; break; }
                        case "localScale": { var p = t.localScale; p[axis] = v; t.localScale = p; break; }
                        case "localEulerAngles": { var p = t.localEulerAngles; p[axis] = v; t.localEulerAngles = p; break; }
                    }
                    continue;
                }
                var component = t.GetComponent(type);
                var member = component != null ? type.GetProperty(name) : null;
                if (member != null && member.CanWrite) member.SetValue(component, member.PropertyType == typeof(bool) ? v > .5f : (object)v);
            }
        }
        public AnimationEvent[] events { get => m_Events.ToArray(); set { m_Events.Clear(); if (value != null) m_Events.AddRange(value); } }
        public void AddEvent(AnimationEvent evt) { if (evt != null) m_Events.Add(evt); }
    }

    // What the controller asset would declare: parameters, layers and the states of each layer
    // (empty lists mean "not declared": any parameter or state name is then accepted).
    public class RuntimeAnimatorController : Object
    {
        public class State { public string name; public int layer; public AnimationClip clip; public float speed = 1f; public bool loop; }
        // Goes to a state when a bool (or trigger) parameter holds a value, or with no parameter once the state it
        // leaves has played through (its exit time), from the named state or (null) any other.
        public class Transition { public string from, to, parameter; public bool value = true; public int layer; }
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public List<string> layers = new List<string> { "Base Layer" };
        public List<State> states = new List<State>();
        public List<Transition> transitions = new List<Transition>();
        internal State Find(int layer, int hash)
        {
            foreach (var s in states)
                if (s.layer == layer && (Animator.StringToHash(s.name) == hash || Animator.StringToHash(LayerName(layer) + "." + s.name) == hash)) return s;
            return null;
        }
        internal string LayerName(int layer) => layer >= 0 && layer < layers.Count ? layers[layer] : "";
    }

    public struct AnimatorStateInfo
    {
        internal int m_Short, m_Full; internal float m_Time, m_Length, m_Speed; internal bool m_Loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_Short || h == m_Full; }
        public int fullPathHash => m_Full;
        public float normalizedTime => m_Time;
        public float length => m_Length;
        public bool loop => m_Loop;
        public float speed => m_Speed;
        public float speedMultiplier => 1f; // no speed-multiplier parameter is bound to a state
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip; internal float m_Weight;
        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    public class Animator : Behaviour
    {
        class Layer { public int shortHash, fullHash; public float time, weight; public RuntimeAnimatorController.State state; }
        static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();
        static readonly List<Animator> all = new List<Animator>();
        static Animator()
        {
            Host.AfterUpdate += () =>
            {
                foreach (var a in all.ToArray())
                    if (a != null && a.isActiveAndEnabled)
                        a.Advance(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            };
            Host.Resetting += () => all.Clear();
        }

        // Stable across runs: FNV-1a of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) { h ^= b; h *= 16777619; }
            lock (hashNames) hashNames[(int)h] = name;
            return (int)h;
        }

        RuntimeAnimatorController controller;
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly Dictionary<int, Layer> layerStates = new Dictionary<int, Layer>(); // not copied by Instantiate: a copy starts fresh

        public float speed { get; set; } = 1f;
        /// <summary>
        /// Stored only: root motion never moves the transform here, unlike Unity, where this flag
        /// lets the clip's root motion move the GameObject.
        /// </summary>
        public bool applyRootMotion { get; set; }
        /// <summary>
        /// Fixed is not run in the physics step here. Every mode except UnscaledTime advances with
        /// Time.deltaTime after Update, unlike Unity, where the physics mode animates in the
        /// fixed-update loop.
        /// </summary>
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>
        /// Stored only: animators advance whether or not they are seen, unlike Unity, where the
        /// culling modes pause or reduce updates of offscreen animators.
        /// </summary>
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { if (controller == value) return; controller = value; Rebind(); }
        }
        public bool isInitialized => controller != null && gameObject.activeInHierarchy;
        public AnimatorControllerParameter[] parameters => controller != null ? controller.parameters.ToArray() : Array.Empty<AnimatorControllerParameter>();
        public int layerCount => controller != null ? Math.Max(1, controller.layers.Count) : 0;

        internal override void OnStandInAdded() { base.OnStandInAdded(); all.Add(this); }
        internal override void OnStandInDestroyed() { base.OnStandInDestroyed(); all.Remove(this); }

        Layer L(int layer)
        {
            if (layer < 0 || layer >= Math.Max(1, layerCount)) return null;
            if (!layerStates.TryGetValue(layer, out var l)) layerStates[layer] = l = new Layer { weight = layer == 0 ? 1 : 0 };
            return l;
        }

        // ---- parameters ----
        AnimatorControllerParameter Param(int hash)
        {
            if (controller == null) return null;
            foreach (var p in controller.parameters) if (p.nameHash == hash) return p;
            return null;
        }
        bool Accepts(int hash) => controller == null || controller.parameters.Count == 0 || Param(hash) != null;

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { if (Accepts(id)) floats[id] = value; }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float cur = GetFloat(id);
            SetFloat(id, dampTime <= 0 ? value : cur + (value - cur) * (1f - MathF.Exp(-deltaTime / dampTime)));
        }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : Param(id)?.defaultFloat ?? 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) { if (Accepts(id)) ints[id] = value; }
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { if (Accepts(id)) bools[id] = value; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) ? v : Param(id)?.defaultBool ?? false;
        public void SetTrigger(string name) => SetBool(name, true);
        public void SetTrigger(int id) => SetBool(id, true);
        public void ResetTrigger(string name) => SetBool(name, false);
        public void ResetTrigger(int id) => SetBool(id, false);

        // ---- states ----
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (layer < 0)
            {
                layer = 0;
                if (controller != null) foreach (var s in controller.states) if (controller.Find(s.layer, stateNameHash) == s) { layer = s.layer; break; }
            }
            var l = L(layer); if (l == null) return;
            bool same = l.shortHash == stateNameHash || l.fullHash == stateNameHash;
            Enter(l, layer, stateNameHash);
            if (!float.IsNegativeInfinity(normalizedTime)) l.time = normalizedTime;
            else if (!same) l.time = 0;
        }
        void Enter(Layer l, int layer, int hash)
        {
            var st = controller?.Find(layer, hash);
            string name = st?.name;
            if (name == null) lock (hashNames) hashNames.TryGetValue(hash, out name);
            if (name != null)
            {
                string layerName = controller?.LayerName(layer) ?? (layer == 0 ? "Base Layer" : "");
                string shortName = st != null ? name : name.Substring(name.LastIndexOf('.') + 1);
                l.shortHash = StringToHash(shortName);
                l.fullHash = st != null || name.IndexOf('.') < 0 ? StringToHash(layerName + "." + shortName) : StringToHash(name);
            }
            else { l.shortHash = hash; l.fullHash = hash; }
            l.state = st;
        }
        public bool HasState(int layerIndex, int stateID) =>
            controller != null && layerIndex >= 0 && layerIndex < layerCount && (controller.states.Count == 0 || controller.Find(layerIndex, stateID) != null);

        AnimationClip ClipOf(Layer l)
        {
            if (l.state?.clip != null) return l.state.clip;
            if (controller == null) return null;
            string name; lock (hashNames) hashNames.TryGetValue(l.shortHash, out name);
            if (name == null) return null;
            foreach (var c in controller.animationClips) if (c != null && c.name == name) return c;
            return null;
        }
        float LengthOf(Layer l) { var c = ClipOf(l); return c != null && c.length > 0 ? c.length : 1f; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = L(layerIndex); if (l == null) return default;
            var c = ClipOf(l);
            return new AnimatorStateInfo
            {
                m_Short = l.shortHash, m_Full = l.fullHash, m_Time = l.time, m_Length = LengthOf(l),
                m_Speed = l.state?.speed ?? 1f, m_Loop = l.state?.loop ?? c?.isLooping ?? false,
            };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        /// <summary>
        /// Always false here, since a state change takes effect at once, while Unity reports true
        /// for the length of a transition's blend.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var l = L(layerIndex); var c = l != null ? ClipOf(l) : null;
            return c != null ? new[] { new AnimatorClipInfo { m_Clip = c, m_Weight = 1 } } : Array.Empty<AnimatorClipInfo>();
        }
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();

        public float GetLayerWeight(int layerIndex) => L(layerIndex)?.weight ?? 0f;
        /// <summary>
        /// The weight is only stored. Advance plays and samples every layer alike, unlike Unity,
        /// where a layer's weight scales its effect and zero leaves it without effect.
        /// </summary>
        public void SetLayerWeight(int layerIndex, float weight) { var l = L(layerIndex); if (l != null) l.weight = weight; }
        public string GetLayerName(int layerIndex) => controller?.LayerName(layerIndex) ?? "";
        public int GetLayerIndex(string layerName) => controller != null ? controller.layers.IndexOf(layerName) : -1;

        // Back to the controller's defaults: parameters reset, each layer in its first declared state.
        public void Rebind()
        {
            floats.Clear(); ints.Clear(); bools.Clear();
            layerStates.Clear();
            if (controller == null) return;
            for (int i = 0; i < layerCount; i++)
            {
                var first = controller.states.Find(s => s.layer == i);
                if (first != null) Enter(L(i), i, StringToHash(first.name));
            }
        }
        public void Update(float deltaTime) => Advance(deltaTime);
        void Advance(float dt)
        {
            if (controller == null) return;
            for (int i = 0; i < layerCount; i++)
            {
                var l = L(i);
                Transit(l, i);
                float from = l.time;
                l.time += dt * speed * (l.state?.speed ?? 1f) / LengthOf(l);
                FireEvents(l, from, l.time);
                var clip = ClipOf(l);
                if (clip != null && clip.hasCurves)
                    clip.SampleAnimation(gameObject, (l.state?.loop ?? clip.isLooping ? l.time - Mathf.Floor(l.time) : Mathf.Min(l.time, 1f)) * LengthOf(l));
            }
        }
        // The first transition of the layer whose condition holds enters its state (a trigger is used up).
        void Transit(Layer l, int layer)
        {
            foreach (var tr in controller.transitions)
            {
                if (tr.layer != layer || tr.from != null && l.state?.name != tr.from) continue;
                int hash = StringToHash(tr.parameter);
                var to = controller.Find(layer, StringToHash(tr.to));
                if (to == null || to == l.state || (tr.parameter == null ? l.time < 1f : GetBool(hash) != tr.value)) continue;
                if (Param(hash)?.type == AnimatorControllerParameterType.Trigger) bools[hash] = false;
                Enter(l, layer, StringToHash(to.name));
                l.time = 0;
                return;
            }
        }
        // Each event whose time the state's clip passed in (from, to] (a state's start counts) calls its
        // function on this GameObject; a looping state passes it once a cycle.
        void FireEvents(Layer l, float from, float to)
        {
            var clip = ClipOf(l);
            if (clip == null || to <= from) return;
            bool loop = l.state?.loop ?? clip.isLooping;
            float len = LengthOf(l);
            foreach (var e in clip.events)
            {
                float at = e.time / len;
                for (float cycle = loop ? Mathf.Floor(from) : 0f; cycle + at <= to && (loop || cycle == 0f); cycle++)
                    if (cycle + at > from || from == 0 && at == 0) gameObject.SendMessage(e.functionName, null, SendMessageOptions.RequireReceiver);
            }
        }
    }
}
