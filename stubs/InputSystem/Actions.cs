// Stand-in for the Unity Input System package (actions, maps, assets, bindings): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding : IEquatable<InputBinding>
    {
        [Flags] public enum DisplayStringOptions { DontUseShortDisplayNames = 1, DontOmitDevice = 2, DontIncludeInteractions = 4, IgnoreBindingOverrides = 8 }
        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string overrideInteractions { get; set; }
        public string processors { get; set; }
        public string overrideProcessors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
        public string effectiveInteractions => overrideInteractions ?? interactions;
        public string effectiveProcessors => overrideProcessors ?? processors;
        public bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;
        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            this = default; this.path = path; this.action = action; this.groups = groups; this.processors = processors; this.interactions = interactions; this.name = name;
        }
        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };
        internal bool InGroup(string group) => string.IsNullOrEmpty(group) || (groups ?? "").Split(';').Any(g => string.Equals(g, group, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Only IgnoreBindingOverrides and DontOmitDevice change the result in this stub, and the
        /// control argument is ignored. In Unity, DontUseShortDisplayNames and
        /// DontIncludeInteractions also change the text.
        /// </summary>
        public string ToDisplayString(DisplayStringOptions options = default, InputControl control = null)
        {
            string p = (options & DisplayStringOptions.IgnoreBindingOverrides) != 0 ? path : effectivePath;
            if (string.IsNullOrEmpty(p) || isComposite) return "";
            return InputControlPath.ToHumanReadableString(p, (options & DisplayStringOptions.DontOmitDevice) != 0 ? 0 : InputControlPath.HumanReadableStringOptions.OmitDevice);
        }
        public bool Equals(InputBinding o) => effectivePath == o.effectivePath && effectiveInteractions == o.effectiveInteractions && groups == o.groups && action == o.action && name == o.name;
        public override bool Equals(object o) => o is InputBinding b && Equals(b);
        public override int GetHashCode() => (effectivePath ?? "").GetHashCode();
        public static bool operator ==(InputBinding a, InputBinding b) => a.Equals(b);
        public static bool operator !=(InputBinding a, InputBinding b) => !a.Equals(b);
        public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
    }

    // Shared bookkeeping: enabled actions in the order they were enabled, and a version that drops cached controls.
    internal static class InputActionState
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        internal static IEnumerable<InputAction> All => Enabled;
        internal static int Version;
        internal static void Evaluate()
        {
            foreach (var a in Enabled.ToArray()) if (a.enabled) a.Evaluate();
        }
    }

    public class InputAction : IDisposable
    {
        public string name { get; internal set; }
        public Guid id { get; internal set; } = Guid.NewGuid();
        public InputActionType type { get; internal set; }
        public string expectedControlType { get; set; }
        public string interactions { get; internal set; }
        public string processors { get; internal set; }
        public InputActionMap actionMap { get; internal set; }
        internal readonly List<InputBinding> list = new List<InputBinding>();
        public IReadOnlyList<InputBinding> bindings => list;
        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type; this.interactions = interactions; this.processors = processors; this.expectedControlType = expectedControlType;
            if (binding != null) AddBinding(binding);
        }
        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;
        public void Dispose() => Disable();

        // ---- state ----
        bool on, held, suppress, lastPressed; float holdStart; object value; float mag;
        int pressedFrame = -1, releasedFrame = -1, performedFrame = -1;
        public bool enabled => on;
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool triggered => performedFrame == InputDriverState.Frame;
        public InputControl activeControl { get; private set; }

        public void Enable()
        {
            if (on) return;
            InputDriverState.Init();
            on = true; phase = InputActionPhase.Waiting; InputActionState.Enabled.Add(this);
            Measure(out var v, out var m, out _);
            lastPressed = m >= PressPoint;
            suppress = type == InputActionType.Button && lastPressed; // a held button only fires after it is released and pressed again
            value = null; mag = 0;
            InputSystem.RaiseActionChange(this, InputActionChange.ActionEnabled);
        }
        public void Disable()
        {
            if (!on) return;
            bool live = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            on = false; InputActionState.Enabled.Remove(this);
            if (live) Fire(InputActionPhase.Canceled, null);
            phase = InputActionPhase.Disabled; value = null; mag = 0; activeControl = null; held = false;
            InputSystem.RaiseActionChange(this, InputActionChange.ActionDisabled);
        }

        internal void Kill() { on = false; phase = InputActionPhase.Disabled; value = null; mag = 0; activeControl = null; }

        static float PressPoint => InputSystem.settings.defaultButtonPressPoint;
        public bool IsPressed() => on && mag >= PressPoint;
        public bool IsInProgress() => phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
        public bool WasPressedThisFrame() => pressedFrame == InputDriverState.Frame;
        public bool WasReleasedThisFrame() => releasedFrame == InputDriverState.Frame;
        public bool WasPerformedThisFrame() => performedFrame == InputDriverState.Frame;
        public object ReadValueAsObject() => value;
        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(value);

        /// <summary>
        /// The stored value is converted between float, Vector2, bool, double and int by fixed
        /// rules, and never fails. For example, a Vector2 of (3,4) read as float gives 5, and a
        /// Vector2 read as int gives 0. In Unity, ReadValue throws an InvalidOperationException
        /// when the requested type does not match the value type of the control.
        /// </summary>
        internal static T Convert<T>(object v) where T : struct
        {
            if (v == null) return default;
            if (v is T t) return t;
            object r = null;
            if (typeof(T) == typeof(float)) r = v is Vector2 v2 ? v2.magnitude : 0f;
            else if (typeof(T) == typeof(Vector2)) r = v is float f ? new Vector2(f, 0) : Vector2.zero;
            else if (typeof(T) == typeof(bool)) r = (v is float f2 ? f2 : v is Vector2 v3 ? v3.magnitude : 0f) >= PressPoint;
            else if (typeof(T) == typeof(double)) r = (double)(v is float f3 ? f3 : 0f);
            else if (typeof(T) == typeof(int)) r = (int)(v is float f4 ? f4 : 0f);
            return r is T c ? c : default;
        }

        // Each binding (or composite) gives a value; the one with the largest magnitude drives the action.
        void Measure(out object v, out float m, out InputControl control)
        {
            v = null; m = 0; control = null;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b.isPartOfComposite) continue;
                object bv; float bm; InputControl bc;
                if (b.isComposite) { int end = i + 1; while (end < list.Count && list[end].isPartOfComposite) end++; Composite(b, i + 1, end, out bv, out bm, out bc); }
                else
                {
                    bv = null; bm = 0; bc = null;
                    foreach (var c in Resolved(i))
                    {
                        object cv = c.ReadValueAsObject(); float cm = c.magnitude;
                        if (cv is float f) cv = Process(b.effectiveProcessors, f);
                        if (bc == null || cm > bm) { bv = cv; bm = cm; bc = c; }
                    }
                }
                if (bc != null && (control == null || bm > m)) { v = bv; m = bm; control = bc; }
            }
            if (v == null) v = expectedControlType == "Vector2" || expectedControlType == "Stick" || expectedControlType == "Dpad" ? (object)Vector2.zero : null;
        }
        /// <summary>
        /// Only a processor string containing "invert" has an effect here, and it negates a float.
        /// Vector2 values reach this point unprocessed, and the action's own processors are never
        /// applied. Unity also runs scale, clamp, normalize, deadzone and the other processors,
        /// inverts vectors through its Vector2 invert processor, and applies processors set on the
        /// action.
        /// </summary>
        static float Process(string processors, float f) => processors != null && processors.Contains("invert") ? -f : f;

        void Composite(InputBinding c, int from, int to, out object v, out float m, out InputControl control)
        {
            var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            control = null; InputControl strongest = null; float best = -1;
            for (int i = from; i < to; i++)
            {
                float pv = 0; InputControl pc = null;
                foreach (var ctl in Resolved(i))
                {
                    float x = ctl is AxisControl a ? a.ReadValue() : ctl.magnitude;
                    if (pc == null || x > pv) { pv = x; pc = ctl; }
                }
                string n = list[i].name ?? "";
                parts[n] = Math.Max(parts.TryGetValue(n, out var old) ? old : 0, pv);
                if (pc != null && pv > best) { best = pv; strongest = pc; }
            }
            float P(string n) => parts.TryGetValue(n, out var x) ? x : 0;
            string kind = (c.path ?? "").Split('(')[0];
            switch (kind.ToLowerInvariant())
            {
                case "2dvector": case "dpad":
                    var vec = new Vector2(P("right") - P("left"), P("up") - P("down"));
                    // Normalization is skipped only for mode=2. Unity also leaves the vector
                    // unnormalized in its Digital mode, mode=1. So with up and right held under
                    // mode=1, this stub gives about (0.71, 0.71) where Unity gives (1, 1).
                    if (!(c.path ?? "").Contains("mode=2") && vec.magnitude > 1) vec = vec.normalized;
                    v = vec; m = vec.magnitude; break;
                case "1daxis": case "axis":
                    float ax = P("positive") - P("negative"); v = ax; m = Math.Abs(ax); break;
                case "buttonwithonemodifier": case "onemodifier":
                    float b1 = P("modifier") >= PressPoint ? Math.Max(P("button"), P("binding")) : 0; v = b1; m = b1; break;
                case "buttonwithtwomodifiers": case "twomodifiers":
                    float b2 = P("modifier1") >= PressPoint && P("modifier2") >= PressPoint ? Math.Max(P("button"), P("binding")) : 0; v = b2; m = b2; break;
                default: v = best < 0 ? 0f : best; m = Math.Max(best, 0); break;
            }
            control = m > 0 ? strongest : null;
        }

        float HoldDuration()
        {
            // Of the interactions, only Hold is recognized, together with its duration parameter.
            // An action with any other interaction, such as Tap, SlowTap, MultiTap or Press, runs
            // as a plain button or value action here. Unity implements each of those interactions
            // with its own phase rules.
            string s = list.Select(b => b.effectiveInteractions).FirstOrDefault(x => x != null && x.Contains("Hold")) ?? (interactions != null && interactions.Contains("Hold") ? interactions : null);
            if (s == null) return -1;
            int i = s.IndexOf("duration=", StringComparison.Ordinal);
            if (i < 0) return 0.4f;
            string num = new string(s.Substring(i + 9).TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
            return float.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0.4f;
        }

        // An action reset (disabled) by its own Started callback goes no further with that press.
        internal void Evaluate()
        {
            Measure(out var v, out var m, out var control);
            if (m <= 0) control = null; // at rest no control is actuated: a release reports the one that was
            bool pressed = m >= PressPoint;
            if (pressed && !lastPressed) pressedFrame = InputDriverState.Frame;
            if (!pressed && lastPressed) releasedFrame = InputDriverState.Frame;
            lastPressed = pressed;
            object prev = value; value = v; mag = m; if (control != null) activeControl = control;
            switch (type)
            {
                case InputActionType.Button:
                    if (suppress) { if (!pressed) suppress = false; value = null; mag = 0; return; }
                    float hold = HoldDuration(); float now = Time.unscaledTime;
                    if (hold >= 0)
                    {
                        if (phase == InputActionPhase.Waiting && pressed) { holdStart = now; held = false; Fire(InputActionPhase.Started, control); }
                        if (phase == InputActionPhase.Started && pressed && !held && now - holdStart >= hold) { held = true; Fire(InputActionPhase.Performed, control); phase = InputActionPhase.Performed; }
                        else if ((phase == InputActionPhase.Started || phase == InputActionPhase.Performed) && !pressed) { Fire(InputActionPhase.Canceled, control); phase = InputActionPhase.Waiting; }
                        return;
                    }
                    if (phase == InputActionPhase.Waiting && pressed) { Fire(InputActionPhase.Started, control); if (on && phase == InputActionPhase.Started) Fire(InputActionPhase.Performed, control); }
                    else if (phase == InputActionPhase.Performed && !pressed) { Fire(InputActionPhase.Canceled, control); if (on) phase = InputActionPhase.Waiting; }
                    break;
                case InputActionType.Value:
                    if (phase == InputActionPhase.Waiting && m > 0) { Fire(InputActionPhase.Started, control); if (on && phase == InputActionPhase.Started) Fire(InputActionPhase.Performed, control, InputActionPhase.Started); }
                    else if (phase == InputActionPhase.Started && m > 0 && !Equals(prev, v)) Fire(InputActionPhase.Performed, control, InputActionPhase.Started);
                    else if (phase == InputActionPhase.Started && m <= 0) { Fire(InputActionPhase.Canceled, control); if (on) phase = InputActionPhase.Waiting; }
                    break;
                default:
                    if (!Equals(prev ?? ZeroOf(v), v)) Fire(InputActionPhase.Performed, control);
                    break;
            }
        }
        // Each listener runs on its own, as in Unity: one that throws is logged and the others still run.
        internal static void Call(Action<CallbackContext> h, CallbackContext c)
        {
            if (h == null) return;
            foreach (Action<CallbackContext> d in h.GetInvocationList())
                try { d(c); } catch (Exception e) { Debug.LogException(e); }
        }
        static object ZeroOf(object v) => v is Vector2 ? Vector2.zero : (object)0f;

        void Fire(InputActionPhase p, InputControl control, InputActionPhase after = (InputActionPhase)(-1))
        {
            phase = p;
            if (p == InputActionPhase.Performed) performedFrame = InputDriverState.Frame;
            var ctx = new CallbackContext(this, p, control ?? activeControl, p == InputActionPhase.Canceled ? null : value);
            var handler = p == InputActionPhase.Started ? started : p == InputActionPhase.Performed ? performed : canceled;
            Call(handler, ctx); actionMap?.Triggered(ctx);
            InputSystem.RaiseActionChange(this, p == InputActionPhase.Started ? InputActionChange.ActionStarted : p == InputActionPhase.Performed ? InputActionChange.ActionPerformed : InputActionChange.ActionCanceled);
            if (!on) { phase = InputActionPhase.Disabled; return; }
            if (after >= 0) phase = after;
        }

        // ---- controls ----
        int cacheVersion = -1, resolvedVersion = -1; List<InputControl> cache; List<InputControl>[] resolved;
        List<InputControl> Resolved(int i)
        {
            if (resolved == null || resolvedVersion != InputActionState.Version || resolved.Length != list.Count)
            {
                resolved = list.Select(b => InputControlPath.Resolve(b.effectivePath).ToList()).ToArray();
                resolvedVersion = InputActionState.Version;
            }
            return resolved[i];
        }
        public IReadOnlyList<InputControl> controls
        {
            get
            {
                if (cache == null || cacheVersion != InputActionState.Version)
                {
                    cache = list.Where(b => !b.isComposite).SelectMany(b => InputControlPath.Resolve(b.effectivePath)).Distinct().ToList();
                    cacheVersion = InputActionState.Version;
                }
                return cache;
            }
        }

        // ---- setup ----
        internal void Changed() { InputActionState.Version++; cache = null; }
        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null) =>
            AddBinding(new InputBinding { path = path, interactions = interactions, processors = processors, groups = groups });
        public BindingSyntax AddBinding(InputBinding binding)
        {
            binding.action = name; if (binding.id == Guid.Empty) binding.id = Guid.NewGuid();
            list.Add(binding); Changed();
            return new BindingSyntax(this, list.Count - 1);
        }
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            AddBinding(new InputBinding { path = composite, interactions = interactions, processors = processors, isComposite = true, name = composite.Split('(')[0] });
            return new CompositeSyntax(this, list.Count - 1);
        }
        public BindingSyntax ChangeBinding(int index) => new BindingSyntax(this, index);
        public BindingSyntax ChangeBinding(InputBinding match) => new BindingSyntax(this, GetBindingIndex(match));
        internal void Set(int index, InputBinding b) { if (index >= 0 && index < list.Count) { b.action = name; list[index] = b; Changed(); } }

        public struct BindingSyntax
        {
            readonly InputAction action; readonly int index;
            internal BindingSyntax(InputAction a, int i) { action = a; index = i; }
            public bool valid => action != null && index >= 0 && index < action.list.Count;
            public int bindingIndex => index;
            public InputBinding binding => action.list[index];
            public BindingSyntax To(InputBinding b) { action.Set(index, b); return this; }
            public BindingSyntax WithPath(string p) { var b = action.list[index]; b.path = p; action.Set(index, b); return this; }
        }

        public struct CompositeSyntax
        {
            readonly InputAction action; readonly int index;
            internal CompositeSyntax(InputAction a, int i) { action = a; index = i; }
            public int bindingIndex => index;
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                int at = index + 1; while (at < action.list.Count && action.list[at].isPartOfComposite) at++;
                action.list.Insert(at, new InputBinding { name = name, path = binding, groups = groups, processors = processors, isPartOfComposite = true, action = action.name, id = Guid.NewGuid() });
                action.Changed();
                return this;
            }
        }

        // ---- overrides ----
        public void ApplyBindingOverride(int index, string path) { if (index < 0 || index >= list.Count) return; var b = list[index]; b.overridePath = path; list[index] = b; Changed(); }
        public void ApplyBindingOverride(int index, InputBinding o)
        {
            if (index < 0 || index >= list.Count) return;
            var b = list[index]; b.overridePath = o.overridePath; b.overrideInteractions = o.overrideInteractions; b.overrideProcessors = o.overrideProcessors;
            list[index] = b; Changed();
        }
        public void ApplyBindingOverride(string newPath, string group = null, string path = null)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].InGroup(group) && (path == null || list[i].path == path)) ApplyBindingOverride(i, newPath);
        }
        public void RemoveBindingOverride(int index) { if (index < 0 || index >= list.Count) return; var b = list[index]; b.overridePath = null; b.overrideInteractions = null; b.overrideProcessors = null; list[index] = b; Changed(); }
        public void RemoveAllBindingOverrides() { for (int i = 0; i < list.Count; i++) RemoveBindingOverride(i); }

        public int GetBindingIndex(InputBinding mask)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if ((mask.id == Guid.Empty || b.id == mask.id) && (mask.path == null || b.path == mask.path || b.effectivePath == mask.path)
                    && (mask.name == null || string.Equals(b.name, mask.name, StringComparison.OrdinalIgnoreCase))
                    && (mask.groups == null || mask.groups.Split(';').Any(g => b.InGroup(g)))) return i;
            }
            return -1;
        }
        public int GetBindingIndex(string group = null, string path = null) => GetBindingIndex(new InputBinding { groups = group, path = path });

        public string GetBindingDisplayString(int bindingIndex, InputBinding.DisplayStringOptions options = default)
        {
            if (bindingIndex < 0 || bindingIndex >= list.Count) return "";
            var b = list[bindingIndex];
            if (!b.isComposite) return b.ToDisplayString(options);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < list.Count && list[i].isPartOfComposite; i++) { var s = list[i].ToDisplayString(options); if (s != "") parts.Add(s); }
            return string.Join("/", parts);
        }
        public string GetBindingDisplayString(InputBinding.DisplayStringOptions options = default, string group = null)
        {
            var shown = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b.isPartOfComposite || (group != null && !(b.isComposite ? i + 1 < list.Count && list[i + 1].InGroup(group) : b.InGroup(group)))) continue;
                var s = GetBindingDisplayString(i, options); if (s != "") shown.Add(s);
            }
            return string.Join(" | ", shown);
        }

        public InputActionRebindingExtensions.RebindingOperation PerformInteractiveRebinding(int bindingIndex = -1) =>
            new InputActionRebindingExtensions.RebindingOperation().WithAction(this).WithTargetBinding(bindingIndex);

        // ---- callback context ----
        public struct CallbackContext
        {
            readonly InputAction act; readonly object val;
            /// <summary>
            /// The time recorded here is realtimeSinceStartup at the moment the callback is built.
            /// In Unity, the context time is the timestamp of the input event that caused the phase
            /// change.
            /// </summary>
            internal CallbackContext(InputAction a, InputActionPhase p, InputControl c, object v) { act = a; phase = p; control = c; val = v; time = Time.realtimeSinceStartup; }
            public InputAction action => act;
            public InputActionPhase phase { get; }
            public InputControl control { get; }
            /// <summary>
            /// This always returns null in the stub, even when a Hold interaction drives the
            /// action. Unity returns the interaction instance that triggered the callback, or null
            /// when none is involved.
            /// </summary>
            public object interaction => null;
            public double time { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(val);
            public object ReadValueAsObject() => val;
            public bool ReadValueAsButton() => Convert<float>(val) >= PressPoint;
            public override string ToString() => $"{{ action={act} phase={phase} }}";
        }
    }

    public class InputActionMap : IEnumerable<InputAction>
    {
        public string name { get; internal set; }
        public Guid id { get; internal set; } = Guid.NewGuid();
        public InputActionAsset asset { get; internal set; }
        internal readonly List<InputAction> list = new List<InputAction>();
        public IReadOnlyList<InputAction> actions => list;
        public IReadOnlyList<InputBinding> bindings => list.SelectMany(a => a.list).ToList();
        public bool enabled => list.Any(a => a.enabled);
        public event Action<InputAction.CallbackContext> actionTriggered;
        public InputActionMap(string name = null) { this.name = name; }
        // As in Unity, the action's own listeners (PlayerInput's events among them) run before the map's callbacks.
        internal void Triggered(InputAction.CallbackContext c) { asset?.Triggered(c); InputAction.Call(actionTriggered, c); }
        public void Enable() { foreach (var a in list.ToArray()) a.Enable(); }
        public void Disable() { foreach (var a in list.ToArray()) a.Disable(); }
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            var a = list.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault(x => nameOrId != null && nameOrId.Trim('{', '}') == x.id.ToString());
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{nameOrId}' in map '{name}'");
            return a;
        }
        public InputAction this[string nameOrId] => FindAction(nameOrId) ?? throw new KeyNotFoundException(nameOrId);
        public InputAction AddAction(string name, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var a = new InputAction(name, type, null, interactions, processors, expectedControlLayout) { actionMap = this };
            list.Add(a);
            if (binding != null) a.AddBinding(binding, groups: groups);
            InputActionState.Version++;
            return a;
        }
        public IEnumerator<InputAction> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => (asset != null ? asset.name + ":" : "") + name;
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        // A copy made by Instantiate shares these fields at first; it rebuilds its own maps from the original on first use.
        List<InputActionMap> maps = new List<InputActionMap>();
        List<(string name, string group, string[] devices)> schemes = new List<(string, string, string[])>();
        InputActionAsset owner;
        public event Action<InputAction.CallbackContext> onActionTriggered;

        List<InputActionMap> M
        {
            get
            {
                if (!ReferenceEquals(owner, this))
                {
                    var source = owner != null ? owner.ToJson() : null;
                    maps = new List<InputActionMap>(); schemes = new List<(string, string, string[])>(); owner = this; onActionTriggered = null;
                    if (source != null) Parse(source);
                }
                return maps;
            }
        }
        internal void Triggered(InputAction.CallbackContext c) => InputAction.Call(onActionTriggered, c);
        public IReadOnlyList<InputActionMap> actionMaps => M;
        public bool enabled => M.Any(m => m.enabled);
        public void Enable() { foreach (var m in M) m.Enable(); }
        public void Disable() { foreach (var m in M) m.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => M.SelectMany(m => m.list).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = M.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase))
                ?? M.FirstOrDefault(x => nameOrId != null && nameOrId.Trim('{', '}') == x.id.ToString());
            if (m == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            return m;
        }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction a = null;
            if (actionNameOrId != null)
            {
                int slash = actionNameOrId.IndexOf('/');
                if (slash >= 0) a = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
                else foreach (var m in M) if ((a = m.FindAction(actionNameOrId)) != null) break;
            }
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            return a;
        }
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId) ?? throw new KeyNotFoundException(actionNameOrId);
        public InputActionMap AddActionMap(string mapName)
        {
            var m = new InputActionMap(mapName) { asset = this }; M.Add(m); return m;
        }

        public void RemoveAllBindingOverrides() { foreach (var a in this) a.RemoveAllBindingOverrides(); }
        public string SaveBindingOverridesAsJson()
        {
            var arr = new JsonArray();
            foreach (var a in this)
                foreach (var b in a.list)
                    if (b.hasOverrides)
                        arr.Add(new JsonObject { ["action"] = a.ToString(), ["id"] = b.id.ToString(), ["path"] = b.overridePath ?? "", ["interactions"] = b.overrideInteractions ?? "", ["processors"] = b.overrideProcessors ?? "" });
            return new JsonObject { ["bindings"] = arr }.ToJsonString();
        }
        public void LoadBindingOverridesFromJson(string json, bool removeExisting = true)
        {
            if (removeExisting) RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(json)) return;
            JsonNode root;
            try { root = JsonNode.Parse(json); } catch (JsonException e) { throw new ArgumentException("Invalid binding overrides JSON", e); }
            if (!(root?["bindings"] is JsonArray arr)) return;
            foreach (var node in arr)
            {
                string id = (string)node?["id"], act = (string)node?["action"];
                string path = (string)node?["path"], inter = (string)node?["interactions"], proc = (string)node?["processors"];
                foreach (var a in this)
                    for (int i = 0; i < a.list.Count; i++)
                        if (a.list[i].id.ToString() == id?.Trim('{', '}') && (act == null || act == a.ToString() || act == a.name))
                        {
                            var b = a.list[i];
                            b.overridePath = path; b.overrideInteractions = string.IsNullOrEmpty(inter) ? null : inter; b.overrideProcessors = string.IsNullOrEmpty(proc) ? null : proc;
                            a.Set(i, b);
                        }
            }
        }

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.owner = asset;
            asset.Parse(json);
            return asset;
        }

        static string S(JsonNode n, string key) => n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        static bool B(JsonNode n, string key) => n?[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        static Guid G(JsonNode n, string key) => Guid.TryParse(S(n, key)?.Trim('{', '}'), out var g) ? g : Guid.NewGuid();
        static string Blank(string s) => string.IsNullOrEmpty(s) ? null : s;

        void Parse(string json)
        {
            var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (S(root, "name") != null) name = S(root, "name");
            foreach (var mn in root?["maps"] as JsonArray ?? new JsonArray())
            {
                var map = new InputActionMap(S(mn, "name")) { asset = this, id = G(mn, "id") };
                foreach (var an in mn["actions"] as JsonArray ?? new JsonArray())
                {
                    Enum.TryParse<InputActionType>(S(an, "type") ?? "Value", true, out var t);
                    map.list.Add(new InputAction(S(an, "name"), t, null, Blank(S(an, "interactions")), Blank(S(an, "processors")), Blank(S(an, "expectedControlType")))
                    { actionMap = map, id = G(an, "id") });
                }
                foreach (var bn in mn["bindings"] as JsonArray ?? new JsonArray())
                {
                    var a = map.FindAction(S(bn, "action"));
                    if (a == null) continue;
                    a.list.Add(new InputBinding
                    {
                        name = Blank(S(bn, "name")), id = G(bn, "id"), path = S(bn, "path") ?? "", interactions = Blank(S(bn, "interactions")),
                        processors = Blank(S(bn, "processors")), groups = Blank(S(bn, "groups")), action = a.name,
                        isComposite = B(bn, "isComposite"), isPartOfComposite = B(bn, "isPartOfComposite")
                    });
                }
                maps.Add(map);
            }
            foreach (var sn in root?["controlSchemes"] as JsonArray ?? new JsonArray())
                schemes.Add((S(sn, "name"), S(sn, "bindingGroup"), (sn["devices"] as JsonArray ?? new JsonArray()).Select(d => S(d, "devicePath")).ToArray()));
            InputActionState.Version++;
        }

        public string ToJson()
        {
            var mapsArr = new JsonArray();
            foreach (var m in M)
            {
                var acts = new JsonArray(); var binds = new JsonArray();
                foreach (var a in m.list)
                {
                    acts.Add(new JsonObject { ["name"] = a.name, ["type"] = a.type.ToString(), ["id"] = a.id.ToString(), ["expectedControlType"] = a.expectedControlType ?? "", ["processors"] = a.processors ?? "", ["interactions"] = a.interactions ?? "" });
                    foreach (var b in a.list)
                        binds.Add(new JsonObject { ["name"] = b.name ?? "", ["id"] = b.id.ToString(), ["path"] = b.path ?? "", ["interactions"] = b.interactions ?? "", ["processors"] = b.processors ?? "", ["groups"] = b.groups ?? "", ["action"] = a.name, ["isComposite"] = b.isComposite, ["isPartOfComposite"] = b.isPartOfComposite });
                }
                mapsArr.Add(new JsonObject { ["name"] = m.name, ["id"] = m.id.ToString(), ["actions"] = acts, ["bindings"] = binds });
            }
            var sch = new JsonArray();
            foreach (var s in schemes)
                sch.Add(new JsonObject { ["name"] = s.name, ["bindingGroup"] = s.group, ["devices"] = new JsonArray(s.devices.Select(d => (JsonNode)new JsonObject { ["devicePath"] = d, ["isOptional"] = false, ["isOR"] = false }).ToArray()) });
            return new JsonObject { ["name"] = name, ["maps"] = mapsArr, ["controlSchemes"] = sch }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
    }

    public class InputActionReference : ScriptableObject
    {
        InputAction act;
        public InputAction action => act;
        public InputActionAsset asset => act?.actionMap?.asset;
        public void Set(InputAction action) { act = action; name = action == null ? "" : action.ToString(); }
        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>(); r.Set(action); return r;
        }
        public static implicit operator InputAction(InputActionReference r) => r?.action;
    }

    public static class InputActionRebindingExtensions
    {
        // Waits for the host to actuate a control (InputDriver), then writes it as the binding's override path.
        public sealed class RebindingOperation : IDisposable
        {
            internal static readonly List<RebindingOperation> Live = new List<RebindingOperation>();
            InputAction target; int index = -1; float timeout; float startTime;
            readonly List<string> excluded = new List<string>(), cancel = new List<string>(), include = new List<string>();
            Action<RebindingOperation> onComplete, onCancel; Action<RebindingOperation, string> onApply;
            public InputAction action => target;
            public InputControl selectedControl { get; private set; }
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }
            public string expectedControlType { get; private set; }
            internal RebindingOperation WithAction(InputAction a) { target = a; return this; }
            internal RebindingOperation WithTargetBinding(int i) { index = i; return this; }
            /// <summary>
            /// The expected control type is only stored, because Check never filters candidates by
            /// it. Unity accepts only controls that match the expected layout.
            /// </summary>
            public RebindingOperation WithExpectedControlType(string t) { expectedControlType = t; return this; }
            public RebindingOperation WithCancelingThrough(string path) { cancel.Add(path); return this; }
            public RebindingOperation WithControlsExcluding(string path) { excluded.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { include.Add(path); return this; }
            public RebindingOperation WithTimeout(float seconds) { timeout = seconds; return this; }
            /// <summary>
            /// The wait time is ignored and the same operation is returned. As a result, Check
            /// completes on the first matching control. In Unity, the operation waits that many
            /// seconds after a match for a stronger candidate before completing.
            /// </summary>
            public RebindingOperation OnMatchWaitForAnother(float seconds) => this;
            public RebindingOperation OnComplete(Action<RebindingOperation> cb) { onComplete = cb; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> cb) { onCancel = cb; return this; }
            public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> cb) { onApply = cb; return this; }
            public RebindingOperation Start()
            {
                if (started) return this;
                started = true; completed = canceled = false; startTime = Time.unscaledTime; Live.Add(this);
                return this;
            }
            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true; Live.Remove(this); onCancel?.Invoke(this);
            }
            public void Dispose() { Live.Remove(this); started = false; }

            // Called by the frame loop with the buttons pressed this frame.
            internal void Check(IEnumerable<InputControl> pressed)
            {
                if (timeout > 0 && Time.unscaledTime - startTime > timeout) { Cancel(); return; }
                foreach (var c in pressed)
                {
                    if (cancel.Any(p => InputControlPath.Matches(p, c))) { Cancel(); return; }
                    if (excluded.Any(p => InputControlPath.MatchesPrefix(p, c))) continue;
                    if (include.Count > 0 && !include.Any(p => InputControlPath.MatchesPrefix(p, c))) continue;
                    if (c is Controls.KeyControl k && k.name == "anyKey") continue;
                    selectedControl = c;
                    string path = "<" + c.device.layout + ">/" + c.localPath;
                    if (onApply != null) onApply(this, path); else target?.ApplyBindingOverride(index, path);
                    completed = true; Live.Remove(this); onComplete?.Invoke(this);
                    return;
                }
            }
        }
    }
}
