/*
 * Chooses the active PlayerInput control scheme by hand instead of relying on automatic switching.
 * Apply turns automatic switching off and installs one shared global event listener. If the
 * current scheme has no matching device, it falls back to the keyboard, then to the first usable
 * gamepad. From then on, the listener moves the first active PlayerInput to whichever unowned
 * keyboard, mouse or gamepad sends a deliberate press or a large enough movement.
 */
using UnityEngine;

using UnityEngine.InputSystem;

using UnityEngine.InputSystem.Controls;

using UnityEngine.InputSystem.LowLevel;

public static class ControllerInputPriority
{
    /// <summary>
    /// Guards against adding the event handler twice across repeated Apply calls.
    /// </summary>
    private static bool listening;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    // Domain reload keeps runtime statics; without this a new listener can join the old one.
    private static void Reset() { InputSystem.onEvent -= OnInputEvent; listening = false; }

    public static void Apply(PlayerInput input)
    {
        if (input == null || !input.isActiveAndEnabled) return;
        input.neverAutoSwitchControlSchemes = true;
        if (!listening) { InputSystem.onEvent += OnInputEvent; listening = true; }
        // While a rebinding is listening for input, the scheme is left unchanged.
        if (ControlBindingSettings.IsListening) return;

        // If any enabled device already fits the current scheme, nothing changes. For
        // Keyboard&Mouse, only a keyboard counts as fitting.
        foreach (var device in input.devices)
        {
            if (!device.added || !device.enabled) continue;
            if ((input.currentControlScheme == "Gamepad" && device is Gamepad)
             || (input.currentControlScheme == "Keyboard&Mouse" && device is Keyboard))
                return;
        }

        // Whenever a keyboard exists, it wins over gamepads as the fallback.
        if (Keyboard.current != null)
        {
            SwitchKeyboard(input, Keyboard.current);
            return;
        }

        foreach (var pad in Gamepad.all)
        {
            if (!pad.added || !pad.enabled) continue;
            input.SwitchCurrentControlScheme("Gamepad", pad);
            return;
        }
    }

    private static void OnInputEvent(InputEventPtr state, InputDevice device)
    {
        // Ignores events while paused, while rebinding, or during editor updates. It also ignores
        // any event that is not a state or delta-state event.
        if (!Application.isPlaying || CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening ||
            InputState.currentUpdateType == InputUpdateType.Editor || (!state.IsA<StateEvent>() && !state.IsA<DeltaStateEvent>())) return;
        // Only the first active PlayerInput with actions is considered, because every path through
        // the loop body returns after it. A device that input already owns keeps the current
        // scheme.
        foreach (PlayerInput input in PlayerInput.all)
        {
            if (!input.isActiveAndEnabled || input.actions == null) continue;
            foreach (var owned in input.devices) if (owned == device) return;
            if (!HasDeliberateInput(device, state)) return;
            if (device is Gamepad pad) input.SwitchCurrentControlScheme("Gamepad", pad);
            else if (device is Keyboard || device is Mouse) SwitchKeyboard(input, device);
            return;
        }
    }

    /// <summary>
    /// Thresholds filter out noise: a button must be pressed past half, a stick deflected past 0.3
    /// (0.09 squared), scroll past 0.1 (0.01 squared), and mouse movement past 6 units in one event
    /// (36 squared).
    /// </summary>
    private static bool HasDeliberateInput(InputDevice device, InputEventPtr state)
    {
        if (device is Gamepad gamepad)
        {
            foreach (var control in gamepad.allControls)
                if (control is ButtonControl button && button.ReadValueFromEvent(state) > .5f) return true;
            return gamepad.leftStick.ReadValueFromEvent(state).sqrMagnitude > .09f || gamepad.rightStick.ReadValueFromEvent(state).sqrMagnitude > .09f;
        }
        if (device is Keyboard keyboard)
        {
            foreach (var key in keyboard.allKeys) if (key.ReadValueFromEvent(state) > .5f) return true;
            return false;
        }
        if (device is Mouse mouse)
            return mouse.leftButton.ReadValueFromEvent(state) > .5f || mouse.rightButton.ReadValueFromEvent(state) > .5f ||
                   mouse.middleButton.ReadValueFromEvent(state) > .5f || mouse.scroll.ReadValueFromEvent(state).sqrMagnitude > .01f ||
                   ((Pointer)mouse).delta.ReadValueFromEvent(state).sqrMagnitude > 36f;
        return false;
    }

    /// <summary>
    /// Pairs a keyboard with a mouse for the Keyboard&amp;Mouse scheme. The device that was used
    /// fills its own role, and the current device fills the other. Without any keyboard, the switch
    /// is skipped.
    /// </summary>
    private static void SwitchKeyboard(PlayerInput input, InputDevice used)
    {
        var devices = new System.Collections.Generic.List<InputDevice>(2);
        var keyboard = used as Keyboard ?? Keyboard.current;
        if (keyboard == null) return;
        devices.Add(keyboard);
        var mouse = used as Mouse ?? Mouse.current;
        if (mouse != null && mouse.added) devices.Add(mouse);
        input.SwitchCurrentControlScheme("Keyboard&Mouse", devices.ToArray());
    }
}
