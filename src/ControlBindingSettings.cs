/*
 * Keeps player control remaps per device profile in CardenSave, runs an exclusive interactive
 * capture, and either refuses or swaps conflicting bindings. Load migrates the older single JSON
 * entry once, then applies the keyboard/mouse overrides and the current controller profile's
 * overrides. Save writes both back. Begin disables every enabled action and starts a rebinding
 * operation that routes the captured path through TryApply. Finish disposes the operation,
 * re-enables the suspended actions and reports a message. The capture operation, the suspended
 * list and ConflictingPath are static and shared, so Begin cancels any running capture first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Saved player remaps with exclusive capture and visible conflict swapping.</summary>
public static class ControlBindingSettings
{
    /// <summary>
    /// Legacy storage key, read only by the one-time migration in Load.
    /// </summary>
    public const string SaveKey = "Controls.BindingOverrides.v1";
    /// <summary>
    /// Actions that were enabled when a capture began; Finish re-enables exactly these and then
    /// empties the list.
    /// </summary>
    private static readonly List<InputAction> suspended = new List<InputAction>();
    /// <summary>
    /// The running capture, or null when idle.
    /// </summary>
    private static InputActionRebindingExtensions.RebindingOperation operation;

    public static bool IsListening { get; private set; }
    /// <summary>
    /// Set only when TryApply refuses because of a conflict; TryApply and Begin both clear it
    /// first.
    /// </summary>
    public static string ConflictingPath { get; private set; }
    public static string ControllerProfile { get; private set; } = "Generic";
    public static event Action Changed;

    const string ProfilePrefix = "Controls.Profiles.v2.";

    /// <summary>
    /// Any non-gamepad device maps to KeyboardMouse; gamepads are matched on their lowercased
    /// layout plus product name. "dualsense" is tested before "dualshock". PS4 also matches
    /// "wireless controller" when the text contains "ps4".
    /// </summary>
    public static string ProfileForDevice(InputDevice device)
    {
        if (!(device is Gamepad)) return "KeyboardMouse";
        string text = (device.layout + " " + device.description.product).ToLowerInvariant();
        if (text.Contains("dualsense")) return "PS5";
        if (text.Contains("dualshock") || (text.Contains("wireless controller") && text.Contains("ps4"))) return "PS4";
        if (text.Contains("xinput") || text.Contains("xbox")) return "Xbox";
        return "Generic";
    }
    /// <summary>
    /// All controller profiles cover the same &lt;Gamepad&gt; paths, so they differ only in which
    /// saved JSON is loaded; a binding with a null path belongs to no profile.
    /// </summary>
    static bool InProfile(InputBinding binding, string profile)
    {
        if (profile == "KeyboardMouse")
            return binding.path != null && (binding.path.StartsWith("<Keyboard>") || binding.path.StartsWith("<Mouse>"));
        return binding.path != null && binding.path.StartsWith("<Gamepad>");
    }
    public static void SelectControllerProfile(InputActionAsset asset, string profile)
    {
        // KeyboardMouse and unknown names are ignored, and reselecting the active profile raises
        // no Changed event.
        if (profile != "Xbox" && profile != "PS4" && profile != "PS5" && profile != "Generic") return;
        if (ControllerProfile == profile) return;
        // A running capture is cancelled before the switch so it cannot apply a binding to the old
        // profile.
        Cancel(); ControllerProfile = profile; LoadProfile(asset, profile); Changed?.Invoke();
    }
    public static void SyncController(PlayerInput input)
    {
        if (input == null || input.actions == null) return;
        // Prefers the player's device that is Gamepad.current, otherwise the first of its
        // gamepads; with no gamepad the profile stays as it is.
        Gamepad pad = input.devices.OfType<Gamepad>().FirstOrDefault(d => d == Gamepad.current)
            ?? input.devices.OfType<Gamepad>().FirstOrDefault();
        if (pad != null) SelectControllerProfile(input.actions, ProfileForDevice(pad));
    }
    static void SaveProfile(InputActionAsset asset, string profile)
    {
        // Works on a clone so that stripping the other profile's overrides before serializing
        // leaves the live asset untouched.
        InputActionAsset clone = UnityEngine.Object.Instantiate(asset);
        // The clone is destroyed even if serialization throws; outside play mode DestroyImmediate
        // is used, because Destroy is not allowed there.
        try {
            clone.LoadBindingOverridesFromJson(asset.SaveBindingOverridesAsJson());
            foreach (InputAction action in clone) for (int i = 0; i < action.bindings.Count; i++)
                if (!InProfile(action.bindings[i], profile)) action.RemoveBindingOverride(i);
            CardenSave.SetString(ProfilePrefix + profile, clone.SaveBindingOverridesAsJson());
        } finally { if (Application.isPlaying) UnityEngine.Object.Destroy(clone); else UnityEngine.Object.DestroyImmediate(clone); }
    }
    static void LoadProfile(InputActionAsset asset, string profile)
    {
        // Clears only this profile's overrides, then loads the saved JSON without removing
        // existing overrides, so the other profile's overrides survive. JSON that fails to load
        // logs a warning and leaves this profile on defaults.
        foreach (InputAction action in asset) for (int i = 0; i < action.bindings.Count; i++)
            if (InProfile(action.bindings[i], profile)) action.RemoveBindingOverride(i);
        string saved = CardenSave.GetString(ProfilePrefix + profile, "");
        try { if (!string.IsNullOrEmpty(saved)) asset.LoadBindingOverridesFromJson(saved, false); }
        catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { Debug.LogWarning("Saved " + profile + " controls could not be loaded; using defaults."); }
        SyncEditorInventory(asset);
    }
    /// <summary>
    /// Makes each binding of HomeEditorMap/PlacedObjects follow the first non-composite
    /// ToggleUtilityHandBtn binding of the same kind, gamepad or keyboard. For example, if the
    /// toggle's effective path is &lt;Keyboard&gt;/tab and the item's default is
    /// &lt;Keyboard&gt;/q, the item is overridden to tab. When the two paths already match, the
    /// override is removed. It does nothing if either action is missing, and skips a binding that
    /// has no matching toggle binding.
    /// </summary>
    public static void SyncEditorInventory(InputActionAsset asset)
    {
        InputAction toggle = asset?.FindAction("DefaultMap/ToggleUtilityHandBtn", false);
        InputAction place = asset?.FindAction("HomeEditorMap/PlacedObjects", false);
        if (toggle == null || place == null) return;
        for (int i = 0; i < place.bindings.Count; i++)
        {
            InputBinding item = place.bindings[i];
            bool controller = item.path.StartsWith("<Gamepad>");
            InputBinding primary = toggle.bindings.FirstOrDefault(b => !b.isComposite &&
                (controller ? b.path.StartsWith("<Gamepad>") : b.path.StartsWith("<Keyboard>")));
            if (string.IsNullOrEmpty(primary.path)) continue;
            if (primary.effectivePath == item.path) place.RemoveBindingOverride(i);
            else place.ApplyBindingOverride(i, primary.effectivePath);
        }
    }
    public static void Load(InputActionAsset asset)
    {
        if (asset == null) return;
        // The flag is written even when there is no legacy data, so migration runs once. Legacy
        // JSON is split into the keyboard/mouse profile and the current controller profile; if it
        // fails to load, all overrides are cleared instead.
        if (!CardenSave.HasKey("Controls.Profiles.v2.Migrated"))
        {
            string old = CardenSave.GetString(SaveKey, "");
            if (!string.IsNullOrEmpty(old))
            {
                try { asset.LoadBindingOverridesFromJson(old); SaveProfile(asset, "KeyboardMouse"); SaveProfile(asset, ControllerProfile); }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { asset.RemoveAllBindingOverrides(); }
            }
            CardenSave.SetInt("Controls.Profiles.v2.Migrated", 1); CardenSave.Save();
        }
        LoadProfile(asset, "KeyboardMouse"); LoadProfile(asset, ControllerProfile);
    }
    public static void Save(InputActionAsset asset)
    {
        // The editor inventory is synced first so that the PlacedObjects copy is stored along with
        // the ToggleUtilityHandBtn change.
        SyncEditorInventory(asset); SaveProfile(asset, "KeyboardMouse"); SaveProfile(asset, ControllerProfile);
        CardenSave.RequestCheckpoint(); Changed?.Invoke();
    }

    /// <summary>
    /// Comparison ignores case, so &lt;keyboard&gt;/Escape also counts as reserved.
    /// </summary>
    public static bool IsReserved(string path) => new[] {
        "<Keyboard>/escape", "<Keyboard>/f10", "<Keyboard>/equals", "<Gamepad>/start"
    }.Contains(path, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Composite heads, empty or reserved paths and the listed actions and maps cannot be edited.
    /// Only Button actions, or parts of a composite such as the up part of a 2D vector, can be
    /// remapped.
    /// </summary>
    public static bool IsEditable(InputAction action, int index)
    {
        var b = action.bindings[index];
        return !b.isComposite && !string.IsNullOrEmpty(b.path) && !IsReserved(b.path)
            && action.name != "Info" && action.name != "OnHoldTutorial" && action.name != "Developer"
            && action.name != "FullHand" && action.name != "Test"
            && action.actionMap.name != "HandSelectMap" && action.actionMap.name != "DeveloperMap"
            && (action.type == InputActionType.Button || b.isPartOfComposite);
    }

    /// <summary>
    /// Broader than IsEditable: reserved paths and non-button actions stay visible and so still
    /// count as conflicts. CameraMap/Select is hidden.
    /// </summary>
    public static bool IsVisible(InputAction action, int index)
    {
        var b = action.bindings[index];
        return !b.isComposite && !string.IsNullOrEmpty(b.path) && action.name != "Info"
            && action.name != "OnHoldTutorial" && action.name != "Developer" && action.name != "FullHand"
            && action.name != "Test" && action.actionMap.name != "HandSelectMap" && action.actionMap.name != "DeveloperMap"
            && !(action.actionMap.name == "CameraMap" && action.name == "Select");
    }

    /// <summary>
    /// Decides whether two maps can be active together, so that sharing a key between them is a
    /// real conflict. HomeEditorMap pairs only with itself, UtilityHandMap, MoveMap/Move and
    /// DefaultMap's ToggleUtilityHandBtn or Exit. DefaultMap pairs with every map except the five
    /// listed. For example, MoveMap with UseToolMap gives true, while UseToolMap with DialogueMap
    /// reaches the final false.
    /// </summary>
    static bool Coexist(InputAction first, InputAction second)
    {
        string a = first.actionMap.name, b = second.actionMap.name;
        if (a == "HomeEditorMap" || b == "HomeEditorMap")
        {
            InputAction other = a == "HomeEditorMap" ? second : first;
            return other.actionMap.name == "HomeEditorMap" || other.actionMap.name == "UtilityHandMap" ||
                (other.actionMap.name == "MoveMap" && other.name == "Move") ||
                (other.actionMap.name == "DefaultMap" && (other.name == "ToggleUtilityHandBtn" || other.name == "Exit"));
        }
        if (a == b) return true;
        if (a == "DefaultMap" || b == "DefaultMap")
            return !new[] { "FieldGuideMap", "MapMap", "CameraMap", "SleepMap", "StartMap" }
                .Contains(a == "DefaultMap" ? b : a);
        if (a == "MoveMap" || b == "MoveMap")
            return new[] { "UseToolMap", "DefaultMap", "CameraMap", "UtilityHandMap", "MapMap", "DialogueMap" }
                .Contains(a == "MoveMap" ? b : a);
        return false;
    }

    /// <summary>
    /// Actions in one family share a key across maps, so Close and Exit are rebound together.
    /// PlacedObjects joins the ToggleUtilityHandBtn family to match SyncEditorInventory.
    /// </summary>
    static string Family(InputAction action)
    {
        if (action.actionMap.name == "HomeEditorMap" && action.name == "PlacedObjects") return "ToggleUtilityHandBtn";
        if (action.name == "Select" || action.name == "UseAnyTool" || action.name == "TakePhoto" || action.name == "ContinueStory") return "Select";
        if (action.name == "Forward") return "Forward";
        if (action.name == "Backward" || action.name == "Back") return "Backward";
        if (action.name == "Close" || action.name == "Exit") return "Exit";
        return action.name;
    }

    public static bool TryApply(InputActionAsset asset, InputAction target, int index, string path,
        out string message, bool swapConflicts = false)
    {
        ConflictingPath = null;
        if (!IsEditable(target, index) || string.IsNullOrEmpty(path) || IsReserved(path))
        { message = "That control is reserved."; return false; }
        var original = target.bindings[index];
        bool pad = original.path.StartsWith("<Gamepad>");
        // Gamepad bindings accept only gamepad paths, and keyboard/mouse bindings accept keyboard
        // or mouse paths; for example, <Keyboard>/e cannot become <Gamepad>/buttonSouth.
        if (pad != path.StartsWith("<Gamepad>") || (!pad && !path.StartsWith("<Keyboard>") && !path.StartsWith("<Mouse>")))
        { message = "Choose a control from the same device type."; return false; }

        // The mirror is every editable binding with the target's default path, family and part
        // name, and it includes the target itself. Matching on the part name keeps composite parts
        // aligned, so an up part only mirrors another up part.
        var mirror = asset.SelectMany(a => Enumerable.Range(0, a.bindings.Count).Select(i => (Action: a, Index: i)))
            .Where(x => IsEditable(x.Action, x.Index) && x.Action.bindings[x.Index].path == original.path &&
                Family(x.Action) == Family(target) && x.Action.bindings[x.Index].name == original.name).ToList();
        var conflicts = new List<(InputAction Action, int Index)>();
        // A conflict is a visible, non-mirror binding already using the new path in a map that can
        // be active with some mirror action. Choosing the key the binding already has is never a
        // conflict. Without swapping, the first conflict found stops the method.
        foreach (var action in asset) for (int i = 0; i < action.bindings.Count; i++)
        {
            if (!IsVisible(action, i) || mirror.Any(c => ReferenceEquals(c.Action, action) && c.Index == i)) continue;
            if (action.bindings[i].isComposite || !string.Equals(action.bindings[i].effectivePath, path, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(original.effectivePath, path, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!mirror.Any(c => Coexist(c.Action, action))) continue;
            conflicts.Add((action, i));
            if (!swapConflicts) { ConflictingPath = path; message = "Used by " + action.name + ". Select this row again to swap, or choose another row."; return false; }
        }
        // Each editable binding on the new path whose family and part name match a found conflict
        // receives the target's previous effective path.
        if (swapConflicts) foreach (var action in asset) for (int i = 0; i < action.bindings.Count; i++)
        {
            if (action.bindings[i].isComposite || !string.Equals(action.bindings[i].effectivePath, path, StringComparison.OrdinalIgnoreCase) || !IsEditable(action, i) ||
                mirror.Any(c => ReferenceEquals(c.Action, action) && c.Index == i) ||
                !conflicts.Any(c => Family(c.Action) == Family(action) && c.Action.bindings[c.Index].name == action.bindings[i].name)) continue;
            action.ApplyBindingOverride(i, original.effectivePath);
        }
        // Mirror bindings are overridden only after the swap, and Save then persists both
        // profiles.
        foreach (var x in mirror) x.Action.ApplyBindingOverride(x.Index, path);
        Save(asset);
        message = "Saved. Shared menu controls updated too.";
        return true;
    }

    public static void Begin(InputActionAsset asset, InputAction target, int index, Action<string> finished)
    {
        Cancel(); ConflictingPath = null;
        // The whole asset is disabled during capture so the captured press does not also trigger
        // gameplay.
        suspended.AddRange(asset.Where(a => a.enabled));
        asset.Disable(); IsListening = true; string result = "Cancelled. Previous binding kept.";
        // If setup throws, Finish still restores the suspended actions and reports a message
        // before the exception is rethrown.
        try
        {
            // Escape cancels, and the capture times out after ten seconds. Start and F10 are
            // excluded because they are reserved. Because an OnApplyBinding handler is supplied,
            // the operation does not apply the binding itself.
            operation = target.PerformInteractiveRebinding(index)
                .WithExpectedControlType("Button")
                .WithCancelingThrough("<Keyboard>/escape")
                .WithTimeout(10f)
                .WithControlsExcluding("<Gamepad>/start")
                .WithControlsExcluding("<Keyboard>/f10")
                .OnApplyBinding((_, path) =>
                {
                    // Store gamepad bindings against the generic gamepad layout rather than the specific device.
                    if (target.bindings[index].path.StartsWith("<Gamepad>") && path.Contains(">"))
                        path = "<Gamepad>" + path.Substring(path.IndexOf('>') + 1);
                    // TryApply's message replaces the default result, and OnComplete reports it.
                    // For example, <XInputController>/buttonSouth arrives here as
                    // <Gamepad>/buttonSouth.
                    TryApply(asset, target, index, path, out result);
                }).OnCancel(_ => Finish(finished, "Cancelled. Previous binding kept."))
                .OnComplete(_ => Finish(finished, result));
            // The capture accepts only controls of the original binding's device kind, with mouse
            // controls also allowed on the keyboard side.
            if (target.bindings[index].path.StartsWith("<Gamepad>")) operation.WithControlsHavingToMatchPath("<Gamepad>");
            else { operation.WithControlsHavingToMatchPath("<Keyboard>"); operation.WithControlsHavingToMatchPath("<Mouse>"); }
            operation.Start();
        }
        catch { Finish(finished, "Could not start rebinding. Previous binding kept."); throw; }
    }

    static void Finish(Action<string> finished, string message)
    {
        // The field is cleared before Dispose, so a Begin or Cancel run from the callback never
        // sees the disposed operation.
        var operationToDispose = operation; operation = null; operationToDispose?.Dispose();
        // Recording the frame lets callers compare it with Time.frameCount.
        IsListening = false; LastCaptureFrame = Time.frameCount;
        foreach (var action in suspended) action.Enable(); suspended.Clear();
        finished?.Invoke(message);
    }

    /// <summary>Frame in which the last capture finished.</summary>
    public static int LastCaptureFrame { get; private set; } = -1;

    /// <summary>
    /// Does nothing when idle; otherwise the operation's OnCancel handler runs Finish.
    /// </summary>
    public static void Cancel() { operation?.Cancel(); }

    public static void Reset(InputActionAsset asset)
    {
        // Clears overrides for every profile in the asset, but Save rewrites only KeyboardMouse
        // and the current controller profile.
        Cancel(); asset.RemoveAllBindingOverrides(); Save(asset);
    }

    public static void ResetProfile(InputActionAsset asset, bool controller)
    {
        Cancel();
        // Only the chosen profile's overrides are removed and saved; the other profile's overrides
        // stay.
        string profile = controller ? ControllerProfile : "KeyboardMouse";
        foreach (InputAction action in asset) for (int i = 0; i < action.bindings.Count; i++)
            if (InProfile(action.bindings[i], profile)) action.RemoveBindingOverride(i);
        SaveProfile(asset, profile); CardenSave.RequestCheckpoint(); Changed?.Invoke();
    }
}
