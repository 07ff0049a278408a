// Stand-in for the Unity Input System package (devices and controls): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        internal string localPath; // e.g. "leftStick/up"
        public string path => "/" + device.name + (localPath == null ? "" : "/" + localPath);
        public virtual string layout => GetType().Name.Replace("Control", "");
        public abstract object ReadValueAsObject();
        /// <summary>
        /// Controls without a magnitude of their own report 0 here, whereas Unity reports -1 for a
        /// control that cannot compute a magnitude.
        /// </summary>
        public virtual float magnitude => 0;
        public override string ToString() => path;

        internal T Add<T>(T child, string childName, string display = null) where T : InputControl
        {
            child.name = childName; child.displayName = display ?? childName; child.device = device ?? this as InputDevice;
            child.parent = this; child.localPath = localPath == null ? childName : localPath + "/" + childName;
            child.device.all.Add(child);
            if (child is Controls.Vector2Control v) v.Build();
            return child;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        // Events carry the device's new state, which the device already holds when listeners run.
        public TValue ReadValueFromEvent(InputEventPtr inputEvent) => ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    public abstract partial class InputDevice : InputControl
    {
        internal readonly List<InputControl> all = new List<InputControl>();
        readonly Dictionary<string, InputControl> byPath = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        internal string[] layouts;
        public override string layout => layouts[0];
        public IReadOnlyList<InputControl> allControls => all;
        public InputDeviceDescription description { get; internal set; }
        public int deviceId { get; internal set; }
        public bool added => InputSystem.devs.Contains(this);
        /// <summary>
        /// Always true in this stub; in Unity a device can be switched off with
        /// InputSystem.DisableDevice, which makes this false.
        /// </summary>
        public bool enabled => true;
        public override object ReadValueAsObject() => null;

        protected InputDevice(params string[] layouts)
        {
            this.layouts = layouts; device = this; name = layouts[0]; displayName = layouts[0];
            description = new InputDeviceDescription { product = layouts[0], interfaceName = "StandIn" };
        }
        internal InputControl Find(string local)
        {
            if (byPath.Count != all.Count) { byPath.Clear(); foreach (var c in all) byPath[c.localPath] = c; }
            return byPath.TryGetValue(local, out var found) ? found : null;
        }
        internal bool IsA(string layoutName) => layouts.Any(l => string.Equals(l, layoutName, StringComparison.OrdinalIgnoreCase));
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
        protected Pointer(params string[] layouts) : base(layouts)
        {
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new Vector2Control(), "delta", "Delta");
            press = Add(new ButtonControl(), "press", "Press");
        }
        public static Pointer current => Mouse.current;
    }

    public class Mouse : Pointer
    {
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Mouse() : base("Mouse", "Pointer")
        {
            scroll = Add(new Vector2Control(), "scroll", "Scroll");
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button");
            press.src = () => leftButton.ReadValue();
        }
        /// <summary>
        /// Creates and adds a mouse when none exists, so this is never null here, unlike Unity,
        /// where Mouse.current stays null until a mouse has been added.
        /// </summary>
        public static new Mouse current => InputSystem.Get<Mouse>(true);
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public Keyboard() : base("Keyboard")
        {
            var values = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[values.Length];
            foreach (Key k in values)
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                string control = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                string display = n.Length == 1 ? n : n.StartsWith("Digit") ? n.Substring(5) : Human(n);
                keys[(int)k] = Add(new KeyControl { keyCode = k }, control, display);
            }
            anyKey = Add(new ButtonControl(), "anyKey", "Any Key");
            shiftKey = Add(new ButtonControl { src = () => Math.Max(leftShiftKey.ReadValue(), rightShiftKey.ReadValue()) }, "shift", "Shift");
            anyKey.src = () => keys.Any(c => c != null && c.isPressed) ? 1 : 0;
        }
        static string Human(string n) => string.Concat(n.Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + ch : ch.ToString()));
        /// <summary>
        /// As with the mouse, a keyboard is created on first access, so this is never null, unlike
        /// Unity, where it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current => InputSystem.Get<Keyboard>(true);
        public KeyControl this[Key key] => keys[(int)key];
        public IReadOnlyList<KeyControl> allKeys => keys.Where(k => k != null).ToList();
        public KeyControl aKey => this[Key.A]; public KeyControl cKey => this[Key.C]; public KeyControl dKey => this[Key.D];
        public KeyControl jKey => this[Key.J]; public KeyControl pKey => this[Key.P]; public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S]; public KeyControl uKey => this[Key.U]; public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X]; public KeyControl f8Key => this[Key.F8]; public KeyControl f10Key => this[Key.F10];
        public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape]; public KeyControl tabKey => this[Key.Tab];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter]; public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl leftShiftKey => this[Key.LeftShift]; public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow];
    }

    public class Gamepad : InputDevice
    {
        public ButtonControl buttonSouth { get; } public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; } public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; } public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; } public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; } public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; } public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; } public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public Gamepad() : base("Gamepad")
        {
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "A"); buttonEast = Add(new ButtonControl(), "buttonEast", "B");
            buttonWest = Add(new ButtonControl(), "buttonWest", "X"); buttonNorth = Add(new ButtonControl(), "buttonNorth", "Y");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder"); rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger"); rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger");
            startButton = Add(new ButtonControl(), "start", "Start"); selectButton = Add(new ButtonControl(), "select", "Select");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press"); rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick");
            rightStick = Add(new StickControl(), "rightStick", "Right Stick");
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
        }
        public static Gamepad current => InputSystem.Get<Gamepad>(false);
        public static IReadOnlyList<Gamepad> all => InputSystem.devs.OfType<Gamepad>().ToList();
        /// <summary>
        /// Empty body: the requested speeds are dropped, while in Unity this drives the gamepad's
        /// rumble motors.
        /// </summary>
        public void SetMotorSpeeds(float low, float high) { }
    }

    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }
    public enum InputUpdateType { None = 0, Dynamic = 1, Fixed = 2, BeforeRender = 4, Editor = 8, Manual = 16 }

    public class InputSettings
    {
        public enum ScrollDeltaBehavior { UniformAcrossAllPlatforms, KeepPlatformSpecificInputRange }
        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; }
        public float defaultButtonPressPoint { get; set; } = 0.5f;
    }

    public static partial class InputSystem
    {
        static InputSystem() => InputDriverState.Init();
        internal static readonly List<InputDevice> devs = new List<InputDevice>();
        static readonly Dictionary<Type, InputDevice> currents = new Dictionary<Type, InputDevice>();
        static int nextId = 1;
        public static IReadOnlyList<InputDevice> devices => devs;
        public static InputSettings settings { get; set; } = new InputSettings();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action<InputEventPtr, InputDevice> onEvent;
        public static event Action<object, InputActionChange> onActionChange;

        // Keyboard and mouse are there from the start, as on a desktop; a gamepad joins when it is first used.
        internal static T Get<T>(bool create) where T : InputDevice, new()
        {
            if (currents.TryGetValue(typeof(T), out var d) && devs.Contains(d)) return (T)d;
            var found = devs.OfType<T>().LastOrDefault();
            if (found != null || !create) return found;
            return AddDevice<T>();
        }
        /// <summary>
        /// The name argument is ignored and the device keeps its layout-based name, unlike Unity,
        /// where a given name becomes the device's name.
        /// </summary>
        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var d = new T();
            d.deviceId = nextId++;
            if (devs.Any(x => x.name == d.name)) d.name += devs.Count(x => x.layouts[0] == d.layouts[0]);
            devs.Add(d); MakeCurrent(d);
            InputActionState.Version++;
            onDeviceChange?.Invoke(d, InputDeviceChange.Added);
            return d;
        }
        internal static void MakeCurrent(InputDevice d)
        {
            for (var t = d.GetType(); t != typeof(InputDevice); t = t.BaseType) currents[t] = d;
        }
        internal static void RaiseEvent(InputDevice d)
        {
            MakeCurrent(d);
            onEvent?.Invoke(new InputEventPtr(new InputEvent(StateEvent.Type, d.deviceId)), d);
        }
        internal static void RaiseActionChange(object o, InputActionChange c) => onActionChange?.Invoke(o, c);
        public static List<InputAction> ListEnabledActions() => InputActionState.All.Where(a => a.enabled).ToList();
        /// <summary>
        /// Empty body: values written through a control's Set take effect at once, whereas Unity's
        /// Update processes the input events queued since the last update.
        /// </summary>
        public static void Update() { }
        internal static void ResetAll()
        {
            devs.Clear(); currents.Clear(); nextId = 1; settings = new InputSettings();
            onDeviceChange = null; onEvent = null; onActionChange = null;
        }
    }

    public enum InputActionChange { ActionEnabled, ActionDisabled, ActionMapEnabled, ActionMapDisabled, ActionStarted, ActionPerformed, ActionCanceled, BoundControlsAboutToChange, BoundControlsChanged }

    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        // "<Keyboard>/e" -> ("Keyboard", "e"); "/Keyboard/e" -> ("Keyboard", "e") for a device's own name.
        internal static bool Split(string path, out string device, out string control, out bool byLayout)
        {
            device = control = null; byLayout = true;
            if (string.IsNullOrEmpty(path)) return false;
            path = path.Trim();
            if (path.StartsWith("<"))
            {
                int end = path.IndexOf('>'); if (end < 0) return false;
                device = path.Substring(1, end - 1);
                control = path.Length > end + 2 ? path.Substring(end + 2) : "";
            }
            else if (path.StartsWith("/"))
            {
                byLayout = false;
                int slash = path.IndexOf('/', 1);
                device = slash < 0 ? path.Substring(1) : path.Substring(1, slash - 1);
                control = slash < 0 ? "" : path.Substring(slash + 1);
            }
            else if (path.StartsWith("*/")) { device = "*"; control = path.Substring(2); }
            else return false;
            int brace = device.IndexOf('{'); if (brace >= 0) device = device.Substring(0, brace);
            return true;
        }

        /// <summary>
        /// Any gamepad matches a layout name containing Gamepad, Controller, DualShock or
        /// DualSense, while Unity matches a device only against its own layout and the layouts it
        /// derives from, so there a generic gamepad would not match a DualShock binding.
        /// </summary>
        internal static bool DeviceMatches(InputDevice d, string device, bool byLayout) =>
            device == "*" || (byLayout ? d.IsA(device) || (device != "Gamepad" && d is Gamepad && IsPadLayout(device)) : string.Equals(d.name, device, StringComparison.OrdinalIgnoreCase));
        static bool IsPadLayout(string l) => l.Contains("Gamepad") || l.Contains("Controller") || l.Contains("DualShock") || l.Contains("DualSense");

        public static bool Matches(string expected, InputControl control)
        {
            if (control == null || !Split(expected, out var dev, out var ctl, out var byLayout)) return false;
            return DeviceMatches(control.device, dev, byLayout) && string.Equals(ctl, control.localPath ?? "", StringComparison.OrdinalIgnoreCase);
        }
        public static bool MatchesPrefix(string expected, InputControl control)
        {
            if (control == null || !Split(expected, out var dev, out var ctl, out var byLayout)) return false;
            return DeviceMatches(control.device, dev, byLayout) && (ctl == "" || (control.localPath ?? "").StartsWith(ctl, StringComparison.OrdinalIgnoreCase));
        }
        internal static IEnumerable<InputControl> Resolve(string path)
        {
            if (!Split(path, out var dev, out var ctl, out var byLayout)) yield break;
            foreach (var d in InputSystem.devs)
            {
                if (!DeviceMatches(d, dev, byLayout)) continue;
                if (ctl == "") { yield return d; continue; }
                var c = d.Find(ctl);
                if (c != null) yield return c;
            }
        }

        static readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["leftButton"] = "Left Button", ["rightButton"] = "Right Button", ["middleButton"] = "Middle Button", ["delta"] = "Delta",
            ["scroll"] = "Scroll", ["position"] = "Position", ["buttonSouth"] = "Button South", ["buttonEast"] = "Button East",
            ["buttonWest"] = "Button West", ["buttonNorth"] = "Button North", ["leftShoulder"] = "Left Shoulder", ["rightShoulder"] = "Right Shoulder",
            ["leftTrigger"] = "Left Trigger", ["rightTrigger"] = "Right Trigger", ["start"] = "Start", ["select"] = "Select",
            ["leftStick"] = "Left Stick", ["rightStick"] = "Right Stick", ["leftStickPress"] = "Left Stick Press", ["rightStickPress"] = "Right Stick Press",
            ["dpad"] = "D-Pad", ["up"] = "Up", ["down"] = "Down", ["left"] = "Left", ["right"] = "Right",
        };

        // Readable name of a binding path without a live device, e.g. "<Keyboard>/leftShift" -> "Left Shift [Keyboard]".
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (!Split(path, out var dev, out var ctl, out _)) return path ?? "";
            string readable = string.Join("/", ctl.Split('/').Select(Part));
            if ((options & HumanReadableStringOptions.OmitDevice) != 0 || ctl == "") return ctl == "" ? dev : readable;
            return readable + " [" + dev + "]";
        }
        internal static string Part(string p)
        {
            if (names.TryGetValue(p, out var n)) return n;
            if (Enum.TryParse<Key>(p, true, out var k) && p.Length > 1) return string.Concat(k.ToString().Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + ch : ch.ToString()));
            return p.Length == 1 ? p.ToUpperInvariant() : char.ToUpperInvariant(p[0]) + p.Substring(1);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float raw;
        internal Func<float> src;
        internal Action<float> sink;
        public override float ReadValue() => src != null ? src() : raw;
        public override float magnitude => Math.Abs(ReadValue());
        internal void Set(float v)
        {
            if (sink != null) sink(v); else raw = v;
            InputDriverState.Touched(device);
        }
    }

    public class ButtonControl : AxisControl
    {
        internal int pressedFrame = -1, releasedFrame = -1; internal bool lastPressed;
        public bool isPressed => ReadValue() >= InputSystem.settings.defaultButtonPressPoint;
        public bool wasPressedThisFrame => pressedFrame == InputDriverState.Frame;
        public bool wasReleasedThisFrame => releasedFrame == InputDriverState.Frame;
        internal void Roll()
        {
            bool now = isPressed;
            if (now && !lastPressed) pressedFrame = InputDriverState.Frame;
            if (!now && lastPressed) releasedFrame = InputDriverState.Frame;
            lastPressed = now;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; protected set; }
        public AxisControl y { get; protected set; }
        internal virtual void Build() { x = Add(new AxisControl(), "x", "X"); y = Add(new AxisControl(), "y", "Y"); }
        public override Vector2 ReadValue() { return new Vector2(x.ReadValue(), y.ReadValue()); }
        public override float magnitude => ReadValue().magnitude;
        internal virtual void Set(Vector2 v) { x.Set(v.x); y.Set(v.y); }
    }

    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; } public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; } public ButtonControl right { get; private set; }
        internal override void Build()
        {
            base.Build();
            up = Add(new ButtonControl { src = () => Math.Max(0, y.ReadValue()), sink = v => y.raw = v }, "up", "Up");
            down = Add(new ButtonControl { src = () => Math.Max(0, -y.ReadValue()), sink = v => y.raw = -v }, "down", "Down");
            left = Add(new ButtonControl { src = () => Math.Max(0, -x.ReadValue()), sink = v => x.raw = -v }, "left", "Left");
            right = Add(new ButtonControl { src = () => Math.Max(0, x.ReadValue()), sink = v => x.raw = v }, "right", "Right");
        }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; } public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; } public ButtonControl right { get; private set; }
        internal override void Build()
        {
            up = Add(new ButtonControl(), "up", "Up"); down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left"); right = Add(new ButtonControl(), "right", "Right");
            x = Add(new AxisControl { src = () => right.ReadValue() - left.ReadValue() }, "x", "X");
            y = Add(new AxisControl { src = () => up.ReadValue() - down.ReadValue() }, "y", "Y");
        }
        internal override void Set(Vector2 v)
        {
            right.Set(v.x > 0 ? 1 : 0); left.Set(v.x < 0 ? 1 : 0); up.Set(v.y > 0 ? 1 : 0); down.Set(v.y < 0 ? 1 : 0);
        }
    }

}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
        public string version { get; set; }
        /// <summary>
        /// Only product and interfaceName are checked here; in Unity a description counts as empty
        /// only when all of its fields, including deviceClass, manufacturer, serial and version,
        /// are empty.
        /// </summary>
        public bool empty => string.IsNullOrEmpty(product) && string.IsNullOrEmpty(interfaceName);
    }
}

namespace UnityEngine.InputSystem.Users
{
    public struct InputUser
    {
        internal PlayerInput player;
        public bool valid => player != null;
        public uint id => player == null ? 0u : (uint)(player.playerIndex + 1);
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public class InputEvent
    {
        internal readonly int type; public int deviceId { get; }
        public double time { get; } = Time.realtimeSinceStartup;
        internal InputEvent(int type, int deviceId) { this.type = type; this.deviceId = deviceId; }
    }

    public struct InputEventPtr
    {
        readonly InputEvent ev;
        public InputEventPtr(InputEvent e) { ev = e; }
        public bool valid => ev != null;
        public int deviceId => ev?.deviceId ?? 0;
        public double time => ev?.time ?? 0;
        public bool IsA<T>() where T : struct
        {
            if (ev == null) return false;
            return typeof(T) == typeof(StateEvent) ? ev.type == StateEvent.Type : typeof(T) == typeof(DeltaStateEvent) && ev.type == DeltaStateEvent.Type;
        }
    }

    public struct StateEvent { internal const int Type = 1; }
    public struct DeltaStateEvent { internal const int Type = 2; }

    public static class InputState
    {
        /// <summary>
        /// Fixed to Dynamic in this stub, whereas Unity reports the kind of update actually
        /// running, such as Fixed or BeforeRender.
        /// </summary>
        public static InputUpdateType currentUpdateType => InputUpdateType.Dynamic;
    }
}
