// Stand-in for the Unity Input System package (the host's input driver, Unity's old Input class and KeyCode): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Frame bookkeeping shared by devices and actions; hooked to the host's frame loop.
    internal static class InputDriverState
    {
        internal static int Frame;
        static readonly HashSet<InputDevice> changed = new HashSet<InputDevice>();
        internal static readonly List<(InputControl control, int framesLeft)> Pending = new List<(InputControl, int)>();

        internal static void Init()
        {
            UnityStandIn.Host.EarlyFrame -= OnFrame; UnityStandIn.Host.EarlyFrame += OnFrame;
            UnityStandIn.Host.Resetting -= OnReset; UnityStandIn.Host.Resetting += OnReset;
        }
        internal static void Touched(InputDevice d) { if (d != null) changed.Add(d); }

        static void OnFrame()
        {
            Frame++;
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var (c, left) = Pending[i];
                if (left > 0) { Pending[i] = (c, left - 1); continue; }
                Pending.RemoveAt(i);
                if (c is AxisControl a) a.Set(0); else if (c is Vector2Control v) v.Set(Vector2.zero);
            }
            foreach (var d in InputSystem.devs) foreach (var c in d.all) if (c is ButtonControl b) b.Roll();
            var used = changed.Where(d => InputSystem.devs.Contains(d)).ToList(); changed.Clear();
            foreach (var d in used)
            {
                InputSystem.RaiseEvent(d);
                foreach (var p in PlayerInput.all.ToArray()) if (p != null && p.isActiveAndEnabled) p.DeviceUsed(d);
            }
            if (InputActionRebindingExtensions.RebindingOperation.Live.Count > 0)
            {
                var pressed = InputSystem.devs.SelectMany(d => d.all).OfType<ButtonControl>().Where(b => b.wasPressedThisFrame && b.src == null).Cast<InputControl>().ToList();
                foreach (var op in InputActionRebindingExtensions.RebindingOperation.Live.ToArray()) op.Check(pressed);
            }
            InputActionState.Evaluate();
        }

        static void OnReset()
        {
            foreach (var a in InputActionState.Enabled.ToArray()) a.Kill();
            InputActionState.Enabled.Clear(); InputActionState.Version++;
            InputActionRebindingExtensions.RebindingOperation.Live.Clear();
            Pending.Clear(); changed.Clear();
            PlayerInput.ClearAll(); InputSystem.ResetAll();
        }
    }
}

namespace UnityStandIn
{
    /// <summary>
    /// The host's hands on the input devices. Control paths are written as in bindings:
    /// "&lt;Keyboard&gt;/e", "&lt;Mouse&gt;/leftButton", "&lt;Gamepad&gt;/buttonSouth", "&lt;Gamepad&gt;/leftStick".
    /// Keyboard and mouse always exist; the gamepad is plugged in on its first use.
    /// Changes take effect at the start of the next frame, when actions fire from them.
    /// </summary>
    public static class InputDriver
    {
        public static InputControl Control(string path)
        {
            InputDriverState.Init();
            if (!InputControlPath.Split(path, out var dev, out var ctl, out _)) throw new ArgumentException("Not a control path: " + path);
            InputDevice device = dev.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
                : dev.Equals("Mouse", StringComparison.OrdinalIgnoreCase) || dev.Equals("Pointer", StringComparison.OrdinalIgnoreCase) ? Mouse.current
                : (InputDevice)Gamepad.current ?? InputSystem.AddDevice<Gamepad>();
            return (ctl == "" ? device : device.Find(ctl)) ?? throw new ArgumentException("No control " + path);
        }

        /// <summary>Down for the next frame, released on the one after.</summary>
        public static void Press(string path) { var c = Control(path); SetOne(c, 1); InputDriverState.Pending.Add((c, 1)); }
        /// <summary>Down until Release.</summary>
        public static void Hold(string path) => SetOne(Control(path), 1);
        public static void Release(string path) => SetOne(Control(path), 0);
        /// <summary>A trigger or axis value.</summary>
        public static void SetValue(string path, float value) => SetOne(Control(path), value);
        /// <summary>Sticks, dpad and mouse position; mouse delta and scroll last one frame.</summary>
        public static void SetValue(string path, Vector2 value)
        {
            var c = Control(path) as Vector2Control ?? throw new ArgumentException(path + " is not a Vector2 control");
            c.Set(value);
            if (c.device is Mouse m && (c == m.delta || c == m.scroll)) InputDriverState.Pending.Add((c, 1));
        }
        public static void ReleaseAll()
        {
            InputDriverState.Pending.Clear();
            foreach (var d in InputSystem.devs) foreach (var c in d.all) if (c is AxisControl a && a.src == null && !(d is Mouse m && (c.parent == m.position))) a.Set(0);
        }

        static void SetOne(InputControl c, float v)
        {
            if (c is AxisControl a) a.Set(v);
            else if (c is Vector2Control vc) vc.Set(new Vector2(0, v));
        }

        /// <summary>
        /// Wires a PlayerInput's Unity events the way the scene did: every action of the map calls the
        /// target's public method named On&lt;Action&gt;(InputAction.CallbackContext), when it has one.
        /// </summary>
        public static void Wire(PlayerInput input, string map, params object[] targets)
        {
            var m = input.actions?.FindActionMap(map, true);
            foreach (var action in m)
                foreach (var t in targets)
                {
                    var method = t.GetType().GetMethod("On" + action.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(InputAction.CallbackContext) }, null);
                    if (method != null) input.EventFor(action).AddListener((UnityAction<InputAction.CallbackContext>)Delegate.CreateDelegate(typeof(UnityAction<InputAction.CallbackContext>), t, method));
                }
        }
        /// <summary>Wires one action ("Map/Action") to a handler of any name.</summary>
        public static void Wire(PlayerInput input, string action, UnityAction<InputAction.CallbackContext> handler) =>
            input.EventFor(input.actions.FindAction(action, true)).AddListener(handler);
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Only a subset of Unity's KeyCode members is declared here; the members that are present keep
    /// Unity's numeric values.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    // Unity's old input class, reading the same devices as the Input System.
    public static class Input
    {
        static ButtonControl Button(KeyCode k)
        {
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2) return Mouse(k - KeyCode.Mouse0);
            string n = k.ToString();
            Key key = k switch
            {
                KeyCode.Return => Key.Enter, KeyCode.RightControl => Key.RightCtrl, KeyCode.LeftControl => Key.LeftCtrl,
                _ when k == KeyCode.Alpha0 => Key.Digit0,
                _ when k >= KeyCode.Alpha1 && k <= KeyCode.Alpha9 => Key.Digit1 + (k - KeyCode.Alpha1),
                _ => Enum.TryParse<Key>(n, out var parsed) ? parsed : Key.None
            };
            return key == Key.None ? null : Keyboard.current[key];
        }
        static ButtonControl Mouse(int b) => b == 0 ? InputSystem.Mouse.current.leftButton : b == 1 ? InputSystem.Mouse.current.rightButton : InputSystem.Mouse.current.middleButton;
        public static bool GetKey(KeyCode k) => Button(k)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode k) => Button(k)?.wasPressedThisFrame ?? false;
        public static bool GetKeyUp(KeyCode k) => Button(k)?.wasReleasedThisFrame ?? false;
        public static bool GetMouseButton(int b) => Mouse(b).isPressed;
        public static bool GetMouseButtonDown(int b) => Mouse(b).wasPressedThisFrame;
        public static bool GetMouseButtonUp(int b) => Mouse(b).wasReleasedThisFrame;
        /// <summary>
        /// Only the left and right mouse buttons count here, while Unity's anyKey and anyKeyDown
        /// count any mouse button.
        /// </summary>
        public static bool anyKey => Keyboard.current.anyKey.isPressed || GetMouseButton(0) || GetMouseButton(1);
        public static bool anyKeyDown => Keyboard.current.allKeys.Any(k => k.wasPressedThisFrame) || GetMouseButtonDown(0) || GetMouseButtonDown(1);
        public static Vector3 mousePosition { get { var p = InputSystem.Mouse.current.position.ReadValue(); return new Vector3(p.x, p.y, 0); } }
        public static Vector2 mouseScrollDelta => InputSystem.Mouse.current.scroll.ReadValue();
        /// <summary>
        /// Here GetAxisRaw returns exactly what GetAxis returns. In Unity, GetAxis is smoothed by
        /// the Input Manager's gravity and sensitivity settings and only GetAxisRaw skips that
        /// smoothing.
        /// </summary>
        public static float GetAxisRaw(string axis) => GetAxis(axis);
        public static float GetAxis(string axis)
        {
            var kb = Keyboard.current; var pad = Gamepad.current;
            float Keys(Key neg, Key neg2, Key pos, Key pos2) => (kb[pos].isPressed || kb[pos2].isPressed ? 1 : 0) - (kb[neg].isPressed || kb[neg2].isPressed ? 1 : 0);
            // An axis name not listed below gives 0 in this stub, whereas Unity throws an
            // ArgumentException for an axis that is not set up in the Input Manager.
            float v = axis switch
            {
                "Horizontal" => Keys(Key.A, Key.LeftArrow, Key.D, Key.RightArrow) + (pad?.leftStick.x.ReadValue() ?? 0),
                "Vertical" => Keys(Key.S, Key.DownArrow, Key.W, Key.UpArrow) + (pad?.leftStick.y.ReadValue() ?? 0),
                "Mouse X" => InputSystem.Mouse.current.delta.x.ReadValue() * 0.05f,
                "Mouse Y" => InputSystem.Mouse.current.delta.y.ReadValue() * 0.05f,
                "Mouse ScrollWheel" => InputSystem.Mouse.current.scroll.y.ReadValue() / 120f,
                _ => 0
            };
            return Mathf.Clamp(v, -1f, 1f);
        }
    }
}
