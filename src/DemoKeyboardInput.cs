/*
 * Routes Input System callbacks and hardware polling into the game's shortcuts, Back handling,
 * world interaction and field-guide paging, and renders binding hints from the live runtime asset.
 * Initialize subscribes OnAction to every action map, and OnAction then dispatches by map name,
 * action name and phase. TryBack and TryReturnToHand share the static BackConsumedFrame stamp, so
 * a single key press that reaches several callbacks in one frame closes at most one layer of UI.
 * The polling helpers resolve actions through a cache tied to the current runtime asset and return
 * false while the game is paused or a rebinding capture is in progress.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

/// <summary>
/// Stable application shortcuts and menu navigation over the generated runtime asset.
/// </summary>
public sealed class DemoKeyboardInput : MonoBehaviour
{
    /// <summary>
    /// Asset whose maps OnAction is subscribed to; OnDestroy uses it to unsubscribe the same maps.
    /// </summary>
    private InputActionAsset actions;
    /// <summary>
    /// Frame on which a Back was last handled or claimed. The -1 start value cannot equal any
    /// Time.frameCount, so nothing is consumed before the first stamp.
    /// </summary>
    public static int BackConsumedFrame { get; private set; } = -1;
    /// <summary>
    /// Lookup cache keyed by the name exactly as callers pass it, so "X" and "HomeEditorMap/X" are
    /// stored as separate entries.
    /// </summary>
    private static readonly Dictionary<string, InputAction> polledActions =
        new Dictionary<string, InputAction>(System.StringComparer.Ordinal);
    /// <summary>
    /// Asset that polledActions was filled from; a different asset instance invalidates the cache.
    /// </summary>
    static InputActionAsset polledAsset;

    /// <summary>
    /// Marks Back as used for the current frame, so any TryBack later in the same frame returns
    /// true without closing anything.
    /// </summary>
    public static void ConsumeBackThisFrame() =>
        BackConsumedFrame = Time.frameCount;

    /// <summary>
    /// Adds the runtime-safe canonical return binding without renaming the Q action
    /// already used by reviewed prefabs and asset serializations.
    /// </summary>
    public static void ConfigureHandShortcut(InputActionAsset asset)
    {
        // Returns without changes when the map is missing or ReturnToHand already exists, so
        // repeated calls add only one action.
        var map = asset?.FindActionMap("DefaultMap", false);
        if (map == null || map.FindAction("ReturnToHand", false) != null) return;
        // Disabling the asset disables every action, so the ids of the actions that were enabled
        // are recorded first to restore the previous state afterwards.
        var previouslyEnabled = new HashSet<System.Guid>(
            asset.Where(action => action.enabled).Select(action => action.id));
        var enabledMaps = asset.actionMaps.Where(actionMap => actionMap.enabled).ToArray();
        // The Input System does not allow adding actions to an enabled map, so the whole asset is
        // disabled first.
        asset.Disable();
        try
        {
            var action = map.AddAction("ReturnToHand", InputActionType.Button);
            action.AddBinding("<Keyboard>/q", groups: "Keyboard&Mouse");
        }
        finally
        {
            // Runs even when adding the action throws. Enabling a map enables all of its actions,
            // so each action that was off beforehand is turned off again, except the new
            // ReturnToHand, which stays live wherever its map was enabled.
            foreach (var actionMap in enabledMaps)
            {
                actionMap.Enable();
                foreach (var child in actionMap.actions)
                    if (child.name != "ReturnToHand" && !previouslyEnabled.Contains(child.id))
                        child.Disable();
            }
        }
    }

    /// <summary>
    /// Must be called once per asset. actionTriggered fires for the started, performed and canceled
    /// phases, so every handler in OnAction filters by phase itself.
    /// </summary>
    public void Initialize(InputActionAsset asset)
    {
        actions = asset;
        foreach (var map in actions.actionMaps)
            map.actionTriggered += OnAction;
    }

    /// <summary>
    /// Removes the same handlers that Initialize added; does nothing when Initialize was never
    /// called.
    /// </summary>
    void OnDestroy()
    {
        if (actions == null) return;
        foreach (var map in actions.actionMaps)
            map.actionTriggered -= OnAction;
    }

    /// <summary>
    /// Branches are checked in order, and most of them return, so each callback triggers at most
    /// one of the main behaviours. The Escape stamp is the exception: it stamps the frame and lets
    /// the callback continue.
    /// </summary>
    void OnAction(InputAction.CallbackContext context)
    {
        // A paused game or an active rebinding capture swallows every action.
        if (CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening) return;
        var action = context.action;
        if (action.actionMap.name == "DefaultMap" && action.name == "ReturnToHand" && context.started)
        {
            // One raw key press can advance both the legacy runtime action and
            // the newly added canonical action in the same input update.
            TryReturnToHand();
            return;
        }
        // Handled on performed, and only while the home editor is open; otherwise CancelPlacement
        // falls through to the checks below.
        if (action.actionMap.name == "HomeEditorMap" && action.name == "CancelPlacement" &&
            context.performed && HomeEditorManager.Instance != null &&
            HomeEditorManager.Instance.isEditorOpen)
        {
            // The editor Cancel action may also fire for the same Escape key; this shared path keeps
            // one press from closing two menus.
            TryBack();
            return;
        }
        // An Escape press on an Exit or Close action, or on any MapMap action outside the gameplay
        // maps, claims Back for the frame so later TryBack calls in this frame do nothing.
        if (context.started &&
            ReferenceEquals(context.control, Keyboard.current?.escapeKey) &&
            (action.name == "Exit" || action.name == "Close" || action.actionMap.name == "MapMap") &&
            action.actionMap.name != "DefaultMap" && action.actionMap.name != "UseToolMap")
        {
            BackConsumedFrame = Time.frameCount;
        }
        if (action.name == "Interact")
        {
            // The storage box sees every phase first; only started presses that it does not take
            // continue.
            if (CardStorageBox.HandleWorldInput(context)) return;
            if (!context.started) return;
            // The incoming call is a modal radio/call interaction. Its Interact
            // button has to win before the normal world-tool path.
            if (WalkieTalkieManager.Instance != null && WalkieTalkieManager.Instance.IsRinging)
            {
                WalkieTalkieManager.Instance.AnswerIncomingCall();
                return;
            }
            // World interaction is refused while a conversation, crafting, the editor or a hand
            // that is moving or not closed owns input.
            var tools = ToolSystem.Instance;
            if (tools == null || CardenPauseMenu.IsConversationBlockingMenu ||
                ToolSystem.IsCraftingInteraction ||
                (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
                (TestingHand.Instance != null && (TestingHand.Instance.IsTransitioning ||
                TestingHand.Instance.CurrentState != TestingHand.HandState.Closed))) return;
            // With the bare hand, Interact becomes a menu select; with any other tool it acts on
            // the world.
            if (tools.currentTool == ToolSystem.ToolType.Hand) defaultMapNav.Instance?.OnSelect(context);
            else tools.InteractWorld();
            return;
        }
        // The remaining handlers react only to performed.
        if (!context.performed) return;
        var fieldGuide = systemManager.Instance != null ? systemManager.Instance.FieldGuideNavScript : null;
        // Only FieldGuideMap actions page the guide, and only when the guide's navigation script
        // exists.
        if (fieldGuide == null || action.actionMap.name != "FieldGuideMap") return;
        // +1 moves forward and -1 moves back, both for spreads and for categories.
        if (action.name == "NextSpread") fieldGuide.NavigatePhysicalSpread(1);
        if (action.name == "PreviousSpread") fieldGuide.NavigatePhysicalSpread(-1);
        if (action.name == "NextCategory") fieldGuide.NavigateCategory(1);
        if (action.name == "PreviousCategory") fieldGuide.NavigateCategory(-1);
    }

    /// <summary>
    /// Returns true when Back was handled or suppressed, and false only when no layer accepted it.
    /// The else-if chain closes the first matching layer, from a ringing call down to
    /// return-to-hand.
    /// </summary>
    public static bool TryBack()
    {
        if (DeveloperMenuView.OwnsNavigation) return true;
        if (ControlBindingSettings.IsListening || ControlBindingSettings.LastCaptureFrame == Time.frameCount) return true;
        // One keyboard event can advance the generated runtime action and its canonical copy.
        // Guard the router so every UI checkpoint cannot close one menu and then the one beneath it.
        if (BackConsumedFrame == Time.frameCount) return true;
        var system = systemManager.Instance;
        var tools = ToolSystem.Instance;
        // The empty editor branch relies on TryCancelEditorAction having already done the work;
        // when it returns false, the chain falls through to the inventory check and then to
        // ExitEditor.
        bool closedSomething = true;
        if (WalkieTalkieManager.Instance != null && WalkieTalkieManager.Instance.IsRinging)
            WalkieTalkieManager.Instance.DeferIncomingCall();
        else if (CardStorageBox.Active != null) CardStorageBox.Active.Back();
        else if (GalleryWallPinMenu.Current != null && GalleryWallPinMenu.Current.IsChoosingSlot)
            GalleryWallPinMenu.Current.Cancel();
        else if (system != null && system.IsFieldGuideVisible)
        {
            // When the guide is visible but not open, nothing toggles, yet closedSomething stays
            // true and the frame is still claimed.
            if (system.IsFieldGuideOpen) system.ToggleFieldGuide();
        }
        else if (system != null && system.isCameraOpen) system.QuitCamera();
        else if (system != null && system.mapOpen) system.OnMapOpen();
        else if (ToolSystem.IsCraftingInteraction) tools.ExitCraftTable();
        else if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen &&
            HomeEditorManager.Instance.TryCancelEditorAction()) { }
        else if (TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen)
            TestingHand.Instance.CloseUtilityHandFinal();
        else if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen)
            HomeEditorManager.Instance.ExitEditor();
        // A focused world object is a local detail view; Back closes it
        // before any return-to-hand handling.
        else if (tools != null && tools.isInteractingWithObject) tools.OnClose();
        else if (!TryReturnToHand()) closedSomething = false;
        // Stamping here makes any second TryBack in this frame return true without closing the
        // next layer.
        if (closedSomething) BackConsumedFrame = Time.frameCount;
        return closedSomething;
    }

    /// <summary>
    /// The return-to-hand shortcut is allowed only on gameplay maps, with no
    /// blocking UI and an equipped unlocked hand; otherwise it is ignored entirely.
    /// </summary>
    public static bool CanReturnToHand(string map, bool blocked, bool handUnlocked, bool equipped) =>
        !blocked && handUnlocked && equipped &&
               (map == "DefaultMap" || map == "UseToolMap" || map == "MoveMap");

    /// <summary>
    /// Returns false without side effects when CanReturnToHand rejects; otherwise it claims Back
    /// for the frame and closes the current tool interaction.
    /// </summary>
    public static bool TryReturnToHand()
    {
        var tools = ToolSystem.Instance;
        var cards = cardActionsLogic.Instance;
        var testingHand = TestingHand.Instance;
        var system = systemManager.Instance;
        // Any open menu, capture, focus, storage box, developer view, editor or non-closed hand
        // blocks the shortcut.
        var blocked = CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu ||
            ControlBindingSettings.IsListening ||
            ControlBindingSettings.LastCaptureFrame == Time.frameCount ||
            (system != null && system.IsAnyMenuOpen) ||
            BoatPurchasePack.IsFocused ||
            CardStorageBox.Active != null ||
            (defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen) ||
            (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) ||
            (testingHand != null && (testingHand.IsTransitioning ||
                testingHand.CurrentState != TestingHand.HandState.Closed));
        // Counts as equipped when a non-hand tool is selected, or when the hand holds an armed
        // station placement or a non-default active card.
        var equipped = tools != null && (tools.currentTool != ToolSystem.ToolType.Hand ||
            (cards != null && (cards.HasArmedStationPlacement ||
                (cards.ActiveCard != null && !cards.ActiveCard.IsDefaultHand))));
        // A null map name matches none of the allowed maps, so the shortcut is refused. For
        // example, "MoveMap" with nothing blocked, an unlocked hand and a tool equipped passes.
        if (!CanReturnToHand(ActionMapManager.Instance?.actionMap1Name, blocked,
            cards != null && CardManager.IsDefaultHandUnlocked(cards.HandCardID), equipped))
            return false;
        // Claimed before closing, so a TryBack from the same key press does nothing more. tools is
        // non-null here because equipped requires it.
        ConsumeBackThisFrame();
        tools.TryDisconnectObjectInteraction();
        tools.OnClose();
        return true;
    }

    // The runtime asset lookup is cached per runtime asset instance.
    // This avoids redundant map/action name searches on steady frames, while a
    // replaced asset clears the cache.
    static InputAction PolledAction(string name)
    {
        var asset = ActionMapManager.Instance?.RuntimeActions;
        // The reference check also covers a null asset, which empties the cache.
        if (!ReferenceEquals(polledAsset, asset))
        {
            polledActions.Clear();
            polledAsset = asset;
        }
        if (asset == null) return null;
        if (polledActions.TryGetValue(name, out var action)) return action;
        // Names without a slash resolve inside HomeEditorMap, so "Foo" looks up
        // "HomeEditorMap/Foo".
        action = asset.FindAction(name.Contains("/") ? name : "HomeEditorMap/" + name, false);
        // Only successful lookups are cached, so an unknown name is searched again on every call.
        if (action != null) polledActions.Add(name, action);
        return action;
    }

    /// <summary>
    /// Held means any device, Controller means gamepad only, Keyboard means any non-gamepad device
    /// (mouse included), and Pressed means the rising edge on any device.
    /// </summary>
    private enum ButtonPoll { Held, Pressed, Controller, Keyboard }

    private static bool PollButton(string name, ButtonPoll poll)
    {
        // A menu-capture frame may already have executed this action through the
        // shared callback. Polling again would duplicate tools at one Update edge.
        if (CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening ||
            ControlBindingSettings.LastCaptureFrame == Time.frameCount) return false;
        var action = PolledAction(name);
        if (action == null) return false;
        // Returns at the first bound button control that satisfies the mode. Controls that are not
        // buttons, such as sticks, never match.
        foreach (var control in action.controls)
            if (control is ButtonControl button && (poll == ButtonPoll.Pressed
                ? button.wasPressedThisFrame
                : button.isPressed && (poll == ButtonPoll.Held ||
                     (poll == ButtonPoll.Controller && button.device is Gamepad) ||
                     (poll == ButtonPoll.Keyboard && !(button.device is Gamepad))))) return true;
        return false;
    }

    /// <summary>Polls a runtime button from current hardware, including Held composites whose state never produces Performed.</summary>
    public static bool Held(string name) => PollButton(name, ButtonPoll.Held);

    /// <summary>Polls a button press only on its current-frame rising edge.</summary>
    public static bool Pressed(string name) => PollButton(name, ButtonPoll.Pressed);
    public static bool ControllerHeld(string name) => PollButton(name, ButtonPoll.Controller);
    public static bool KeyboardHeld(string name) => PollButton(name, ButtonPoll.Keyboard);
    /// <summary>Rising edge of the card menu's utility-hand toggle action.</summary>
    public static bool InventoryPressed() => PollButton("DefaultMap/ToggleUtilityHandBtn", ButtonPoll.Pressed);

    /// <summary>Polls a single physical key in a runtime composite without coupling to rebind state.</summary>
    public static bool MovementHeld(string part)
    {
        // The action follows the editor state: the editor's Navigate while the editor is open,
        // otherwise MoveMap/Move.
        var action = PolledAction(
            HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen
                ? "HomeEditorMap/Navigate"
                : "MoveMap/Move");
        // Unlike PollButton, this path only checks for a rebinding capture; a paused game is not
        // checked.
        if (action == null || ControlBindingSettings.IsListening) return false;
        foreach (var binding in action.bindings)
        {
            // Only composite parts whose name matches part, ignoring case, and whose effective
            // path is on a keyboard or mouse are considered; gamepad parts are ignored.
            if (!binding.isPartOfComposite || !string.Equals(binding.name, part,
                     System.StringComparison.OrdinalIgnoreCase) ||
                (!(binding.effectivePath?.StartsWith("<Keyboard>") ?? false) &&
                 !(binding.effectivePath?.StartsWith("<Mouse>") ?? false))) continue;
            // For example, part "up" bound to "<Keyboard>/w" returns true while W is held.
            foreach (var control in action.controls)
                if (control is ButtonControl button && button.isPressed &&
                    InputControlPath.Matches(binding.effectivePath, button)) return true;
        }
        return false;
    }

    /// <summary>Renders the actual runtime binding for control prose instead of hard-coded key names.</summary>
    public static string Hint(string name, string caption, bool controller = false, bool nonPointer = false)
    {
        // Uses the same HomeEditorMap default as PolledAction, but is looked up fresh on every
        // call without the cache.
        var action = ActionMapManager.Instance?.RuntimeActions?.FindAction(name.Contains("/") ? name : "HomeEditorMap/" + name, false);
        // Keyboard hints for Navigate list the four keyboard composite parts, for example "W/A/S/D
        // caption", and use "Unbound" for each part that has no key.
        if (!controller && action != null && action.name == "Navigate")
        {
            string part(string child) => action.bindings.FirstOrDefault(b => b.isPartOfComposite &&
                string.Equals(b.name, child, System.StringComparison.OrdinalIgnoreCase) &&
                (b.effectivePath?.StartsWith("<Keyboard>") ?? false)) is { effectivePath: { Length: > 0 } p}
                ? InputControlPath.ToHumanReadableString(p, InputControlPath.HumanReadableStringOptions.OmitDevice) : "Unbound";
            return $"{part("up")}/{part("left")}/{part("down")}/{part("right")}   {caption}";
        }
        string bindings;
        if (controller)
        {
            // FindBinding returns an index or -1. A missing action or binding passes a null path
            // to DisplayName.
            int i = action != null ? LiveControlPrompt.FindBinding(action, true) : -1;
            return $"{ControlPromptIcons.DisplayName(i >= 0 ? action.bindings[i].effectivePath : null, ControlBindingSettings.ControllerProfile)}   {caption}";
        }
        // nonPointer joins only keyboard bindings with "/"; otherwise the display string of the
        // Keyboard&Mouse group is used, and a missing action becomes "?".
        bindings = action != null
            ? nonPointer
                ? string.Join("/", Enumerable.Range(0, action.bindings.Count)
                    .Where(i => action.bindings[i].effectivePath?.StartsWith("<Keyboard>") ?? false)
                    .Select(i => action.GetBindingDisplayString(i)))
                : action.GetBindingDisplayString(default(InputBinding.DisplayStringOptions), "Keyboard&Mouse")
            : "?";
        if (nonPointer && string.IsNullOrWhiteSpace(bindings)) bindings = "Unbound";
        // Fallback for Move when no display string was produced. Part names are matched exactly
        // here, and both keyboard and mouse paths are accepted.
        if (action != null && action.name == "Move" && string.IsNullOrWhiteSpace(bindings))
            bindings = string.Join("/", new[] { "up", "left", "down", "right" }.Select(part => action.bindings
                .FirstOrDefault(b => b.isPartOfComposite && b.name == part &&
                    ((b.effectivePath?.StartsWith("<Keyboard>") ?? false) || (b.effectivePath?.StartsWith("<Mouse>") ?? false)))
                .effectivePath is { Length: > 0 } p ? InputControlPath.ToHumanReadableString(p, InputControlPath.HumanReadableStringOptions.OmitDevice) : "Unbound"));
        return $"{bindings}   {caption}";
    }
}
