// Stand-in for the Unity Input System package (PlayerInput and the UI input module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Users;

namespace UnityEngine.InputSystem
{
    public enum PlayerNotifications { SendMessages, BroadcastMessages, InvokeUnityEvents, InvokeCSharpEvents }

    // Passed to On<Action>(InputValue) handlers under the SendMessages behaviour.
    public class InputValue
    {
        internal InputAction.CallbackContext ctx;
        public TValue Get<TValue>() where TValue : struct => ctx.ReadValue<TValue>();
        public object Get() => ctx.ReadValueAsObject();
        public bool isPressed => ctx.ReadValueAsButton();
    }

    public class PlayerInput : MonoBehaviour
    {
        static readonly List<PlayerInput> players = new List<PlayerInput>();
        public static IReadOnlyList<PlayerInput> all => players;
        internal static void ClearAll() => players.Clear();

        [Serializable] public class ActionEvent : UnityEvent<InputAction.CallbackContext>
        {
            public string actionId { get; internal set; }
            public string actionName { get; internal set; }
            public ActionEvent() { }
            public ActionEvent(InputAction action) { actionId = action.id.ToString(); actionName = action.ToString(); }
        }
        [Serializable] public class ControlsChangedEvent : UnityEvent<PlayerInput> { }

        InputActionAsset m_Actions; bool hooked;
        readonly List<InputDevice> paired = new List<InputDevice>();
        readonly List<ActionEvent> m_ActionEvents = new List<ActionEvent>();
        InputActionMap m_CurrentMap;

        public PlayerNotifications notificationBehavior { get; set; } = PlayerNotifications.InvokeUnityEvents;
        public string defaultControlScheme { get; set; }
        public string defaultActionMap { get; set; }
        public bool neverAutoSwitchControlSchemes { get; set; }
        public string currentControlScheme { get; private set; }
        /// <summary>
        /// The index is the player's current position in the static list, so it shifts when an
        /// earlier player is disabled or destroyed. In Unity, a player's index stays fixed while
        /// that player is active.
        /// </summary>
        public int playerIndex => players.IndexOf(this) < 0 ? -1 : players.IndexOf(this);
        public InputUser user => new InputUser { player = this };
        public IReadOnlyList<InputDevice> devices => paired;
        public List<ActionEvent> actionEvents => m_ActionEvents;
        public ControlsChangedEvent controlsChangedEvent { get; } = new ControlsChangedEvent();
        public event Action<PlayerInput> onControlsChanged;
        public event Action<InputAction.CallbackContext> onActionTriggered;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (ReferenceEquals(m_Actions, value)) return;
                Unhook(); m_Actions = value; m_CurrentMap = null;
                m_ActionEvents.Clear();
                if (value != null) foreach (var a in value) m_ActionEvents.Add(new ActionEvent(a));
                if (isActiveAndEnabled) Activate();
            }
        }

        public InputActionMap currentActionMap
        {
            get => m_CurrentMap;
            set { m_CurrentMap?.Disable(); m_CurrentMap = value; m_CurrentMap?.Enable(); }
        }
        public void SwitchCurrentActionMap(string mapNameOrId) => currentActionMap = m_Actions?.FindActionMap(mapNameOrId, true);
        public void ActivateInput() { if (m_CurrentMap == null && !string.IsNullOrEmpty(defaultActionMap)) SwitchCurrentActionMap(defaultActionMap); else m_CurrentMap?.Enable(); }
        public void DeactivateInput() => m_CurrentMap?.Disable();

        public ActionEvent EventFor(InputAction action)
        {
            string id = action.id.ToString();
            var e = m_ActionEvents.FirstOrDefault(x => x.actionId == id);
            if (e == null) { e = new ActionEvent(action); m_ActionEvents.Add(e); }
            return e;
        }

        public void SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            bool changed = controlScheme != currentControlScheme || !paired.SequenceEqual(devices ?? new InputDevice[0]);
            currentControlScheme = controlScheme;
            paired.Clear(); if (devices != null) paired.AddRange(devices.Where(d => d != null));
            if (changed) ControlsChanged();
        }
        void ControlsChanged()
        {
            if (notificationBehavior == PlayerNotifications.InvokeUnityEvents) controlsChangedEvent.Invoke(this);
            else if (notificationBehavior == PlayerNotifications.InvokeCSharpEvents) onControlsChanged?.Invoke(this);
            else if (notificationBehavior == PlayerNotifications.SendMessages) gameObject.SendMessage("OnControlsChanged", this, SendMessageOptions.DontRequireReceiver);
            else gameObject.BroadcastMessage("OnControlsChanged", this, SendMessageOptions.DontRequireReceiver);
        }

        // Keyboard and mouse are paired first, as on a desktop; a gamepad is paired when the scheme says so.
        void PairDefault()
        {
            // The scheme is picked only by the fixed names "Gamepad" and "Keyboard&Mouse". Unity
            // instead picks a control scheme from the asset's own schemes that matches the
            // available devices.
            string scheme = !string.IsNullOrEmpty(defaultControlScheme) ? defaultControlScheme : Gamepad.current != null && Keyboard.current == null ? "Gamepad" : "Keyboard&Mouse";
            currentControlScheme = scheme; paired.Clear();
            if (scheme == "Gamepad") { if (Gamepad.current != null) paired.Add(Gamepad.current); }
            else { paired.Add(Keyboard.current); paired.Add(Mouse.current); }
        }

        // Called each frame for devices that changed: switches scheme automatically unless told not to.
        internal void DeviceUsed(InputDevice d)
        {
            if (neverAutoSwitchControlSchemes || paired.Contains(d) || m_Actions == null) return;
            if (!d.allControls.Any(c => c is Controls.ButtonControl b ? b.isPressed : c.magnitude > 0.3f && !(d is Mouse && c.name != "scroll"))) return;
            if (d is Gamepad) SwitchCurrentControlScheme("Gamepad", d);
            else SwitchCurrentControlScheme("Keyboard&Mouse", Keyboard.current, Mouse.current);
        }

        void OnEnable()
        {
            if (!players.Contains(this)) players.Add(this);
            if (currentControlScheme == null) PairDefault();
            Activate();
        }
        void OnDisable() { players.Remove(this); Unhook(); DeactivateInput(); }
        internal override void OnStandInDestroyed() { players.Remove(this); Unhook(); }

        void Activate()
        {
            if (m_Actions == null || hooked) return;
            hooked = true; m_Actions.onActionTriggered += Dispatch;
            ActivateInput();
        }
        void Unhook() { if (hooked && m_Actions != null) m_Actions.onActionTriggered -= Dispatch; hooked = false; }

        void Dispatch(InputAction.CallbackContext ctx)
        {
            var action = ctx.action;
            switch (notificationBehavior)
            {
                case PlayerNotifications.InvokeUnityEvents:
                    string id = action.id.ToString();
                    foreach (var e in m_ActionEvents.ToArray()) if (e.actionId == id) e.Invoke(ctx);
                    break;
                case PlayerNotifications.InvokeCSharpEvents:
                    onActionTriggered?.Invoke(ctx); break;
                default:
                    if (!(ctx.performed || (ctx.canceled && action.type != InputActionType.Button))) return;
                    var value = new InputValue { ctx = ctx };
                    if (notificationBehavior == PlayerNotifications.SendMessages) gameObject.SendMessage("On" + action.name, value, SendMessageOptions.DontRequireReceiver);
                    else gameObject.BroadcastMessage("On" + action.name, value, SendMessageOptions.DontRequireReceiver);
                    break;
            }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Holds the UI actions (point, click, navigate, submit, cancel); they are enabled while the module is.
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionAsset actionsAsset { get; set; }
        public InputActionReference point { get; set; }
        public InputActionReference leftClick { get; set; }
        public InputActionReference rightClick { get; set; }
        public InputActionReference middleClick { get; set; }
        public InputActionReference scrollWheel { get; set; }
        public InputActionReference move { get; set; }
        public InputActionReference submit { get; set; }
        public InputActionReference cancel { get; set; }
        public bool deselectOnBackgroundClick { get; set; } = true;
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;

        IEnumerable<InputActionReference> Refs => new[] { point, leftClick, rightClick, middleClick, scrollWheel, move, submit, cancel }.Where(r => r != null && r.action != null);

        /// <summary>
        /// This builds a smaller asset than Unity's default UI actions, with only mouse, gamepad
        /// and arrow-key bindings and no touch, pen, tracked-device or WASD bindings. The module
        /// also sends no pointer or navigation events to the UI, unlike Unity's.
        /// </summary>
        public void AssignDefaultActions()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "DefaultInputActions";
            var ui = asset.AddActionMap("UI");
            InputActionReference Add(string n, InputActionType t, params string[] paths)
            {
                var a = ui.AddAction(n, t);
                foreach (var p in paths) a.AddBinding(p);
                return InputActionReference.Create(a);
            }
            point = Add("Point", InputActionType.PassThrough, "<Mouse>/position");
            leftClick = Add("Click", InputActionType.PassThrough, "<Mouse>/leftButton");
            rightClick = Add("RightClick", InputActionType.PassThrough, "<Mouse>/rightButton");
            middleClick = Add("MiddleClick", InputActionType.PassThrough, "<Mouse>/middleButton");
            scrollWheel = Add("ScrollWheel", InputActionType.PassThrough, "<Mouse>/scroll");
            move = Add("Navigate", InputActionType.PassThrough, "<Gamepad>/leftStick", "<Gamepad>/dpad");
            move.action.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            submit = Add("Submit", InputActionType.Button, "<Keyboard>/enter", "<Gamepad>/buttonSouth");
            cancel = Add("Cancel", InputActionType.Button, "<Keyboard>/escape", "<Gamepad>/buttonEast");
            actionsAsset = asset;
            if (isActiveAndEnabled) foreach (var r in Refs) r.action.Enable();
        }

        protected override void OnEnable() { base.OnEnable(); foreach (var r in Refs) r.action.Enable(); }
        protected override void OnDisable() { base.OnDisable(); foreach (var r in Refs) r.action.Disable(); }
    }
}
