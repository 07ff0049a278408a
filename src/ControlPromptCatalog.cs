/*
 * Decides which input actions get an on-screen prompt and what each prompt says. PromptKey folds
 * actions that share a role into one key, and Deduplicate uses that key to keep one action per
 * prompt. IsAvailable filters actions by game state read from scene singletons, and Caption picks
 * the label text. A ringing walkie-talkie overrides both the key and the caption. Every check
 * reads the singletons again on each call, so results follow the current game state and nothing is
 * cached between calls.
 */
using UnityEngine.InputSystem;

using System.Collections.Generic;

public static class ControlPromptCatalog
{
    /// <summary>
    /// Maps an action to the prompt slot it shares with others, so actions with the same role
    /// collapse into one. For example, "Exit", "Close" and "ReturnToHand" all give "Back", while an
    /// unlisted name such as "Jump" gives itself. A null action gives the empty string, so all null
    /// entries share one key.
    /// </summary>
    public static string PromptKey(InputAction action)
    {
        if (action == null) return "";
        // While the walkie-talkie rings, tool use and interact both become "AnswerCall". This is
        // checked before the switch, so ringing wins over "Primary" and over the plain name.
        if (WalkieTalkieManager.Instance != null && WalkieTalkieManager.Instance.IsRinging &&
            (action.name == "UseAnyTool" || action.name == "Interact")) return "AnswerCall";
        return action.name switch { "Exit" or "Close" or "ReturnToHand" => "Back", "Select" or "UseAnyTool" or "TakePhoto" or "ContinueStory" => "Primary", "Back" or "Backward" => "Previous", _ => action.name };
    }

    /// <summary>
    /// Compacts the list in place, keeping the first action for each prompt key in its original
    /// order, then trims the tail. Example: [Exit, Select, ReturnToHand] gives the keys Back,
    /// Primary, Back. The third action replaces Exit in slot 0, which leaves [ReturnToHand,
    /// Select].
    /// </summary>
    public static void Deduplicate(List<InputAction> actions)
    {
        var seen = new Dictionary<string, int>(System.StringComparer.Ordinal);
        int next = 0;
        for (int i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            string key = PromptKey(action);
            // On a repeated key, only a ReturnToHand action displaces the kept one, and it takes
            // that earlier slot rather than being appended. Any other duplicate is dropped.
            if (seen.TryGetValue(key, out int index))
            {
                if (action.name == "ReturnToHand") actions[index] = action;
                continue;
            }
            seen.Add(key, next);
            // next never passes i, so writing to actions[next] only overwrites entries that have
            // already been read.
            actions[next++] = action;
        }
        // Drops the leftover entries past the last kept one. With no duplicates, next equals Count
        // and nothing is removed.
        if (next < actions.Count) actions.RemoveRange(next, actions.Count - next);
    }

    /// <summary>
    /// Widget actions count as shortcuts only outside MapMap, where Widget3 is labelled as closing
    /// the map instead. An action with no map also counts, because the null-conditional name is not
    /// "MapMap".
    /// </summary>
    public static bool IsWidgetShortcut(InputAction action) =>
        action != null && action.actionMap?.name != "MapMap" && (action.name == "Widget1" || action.name == "Widget2" || action.name == "Widget3");

    /// <summary>
    /// Returns whether a prompt for this action should show now, using the controller or keyboard
    /// binding lookup. The checks run in order: hidden names, a disabled action or a missing
    /// binding; excluded maps and names; active dialogue, which leaves only ContinueStory; then
    /// per-action rules. Names without a case show whenever the earlier checks pass.
    /// </summary>
    public static bool IsAvailable(InputAction action, bool controller)
    {
        if (action == null || action.name == "Info" || action.name == "OnHoldTutorial" || !action.enabled || LiveControlPrompt.FindBinding(action, controller) < 0) return false;

        // Assumes the action belongs to a map, since actionMap is read here without a null check.
        string map = action.actionMap.name;
        bool editor = HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen;
        if (map == "HandSelectMap" || map == "StartMap" ||
            action.name == "Test" || action.name == "FullHand" || action.name == "Developer" || (map == "CameraMap" && action.name == "Select")) return false;
        // Either dialogue system counts. While one plays, every prompt except ContinueStory is
        // hidden, including the per-action cases below.
        bool blockingPresent =
            (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive) ||
            (DialogManager.Instance != null && DialogManager.Instance.dialogueIsPlaying);
        if (blockingPresent && action.name != "ContinueStory") return false;

        var movement = playerMovement.Instance;
        switch (action.name)
        {
            case "ReturnToHand":
                var logic = cardActionsLogic.Instance;
                var tools = ToolSystem.Instance;
                // Put-away shows only when something other than the bare default hand is out, the
                // hand is closed and not moving, and no menu or editor is open.
                return !editor && logic != null && CardManager.IsDefaultHandUnlocked(logic.HandCardID) && tools != null && (tools.currentTool != ToolSystem.ToolType.Hand || logic.HasArmedStationPlacement || (logic.ActiveCard != null && !logic.ActiveCard.IsDefaultHand)) && (TestingHand.Instance == null || (TestingHand.Instance.CurrentState == TestingHand.HandState.Closed && !TestingHand.Instance.IsTransitioning)) && (systemManager.Instance == null || !systemManager.Instance.IsAnyMenuOpen);
            case "UseAnyTool":
                // Tool use is hidden while the hand animates or is in any state but Closed.
                // Otherwise it shows if there is no movement component, if the player can move or
                // look, or while the fishing rod is held.
                if (TestingHand.Instance != null && (TestingHand.Instance.IsTransitioning || TestingHand.Instance.CurrentState != TestingHand.HandState.Closed)) return false;
                return movement == null || movement.CanMoveNow || movement.CanLook || (ToolSystem.Instance != null && ToolSystem.Instance.currentTool == ToolSystem.ToolType.FishingRod);
            // Unlike UseAnyTool, these need a movement instance, so a missing one hides them.
            case "Move":
            case "Sprint":
                return movement != null && movement.CanMoveNow;
            case "Look":
                return movement != null && movement.CanLook;
            case "Interact":
                return !editor && (movement == null || movement.CanMoveNow) && (TestingHand.Instance == null || (TestingHand.Instance.CurrentState == TestingHand.HandState.Closed && !TestingHand.Instance.IsTransitioning));
            case "NextCategory":
            case "PreviousCategory":
                // Category paging shows only on two specific field guide pages. A missing system
                // manager or guide hides it.
                var guide = systemManager.Instance != null ? systemManager.Instance.FieldGuideNavScript : null;
                return guide != null && (guide.currentPage == 6 || guide.currentPage == 7);
            case "Crouch":
                return playerMovement.CrouchUnlocked && movement != null && movement.CanMoveNow && !movement.isInWater;
            case "Jump":
                return TutorialResumeProgress.JumpUnlocked && movement != null && movement.CanMoveNow;
            case "ToggleUtilityHandBtn":
                // The inventory toggle stays visible while the inventory is open, even when
                // movement is blocked.
                return systemManager.IsInventoryUnlocked && (movement == null || movement.CanMoveNow || (TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen));
            case "Widget1":
            case "Widget2":
            case "Widget3":
                // Inside MapMap the widgets always show. Elsewhere they follow
                // CanOpenNavigationView.
                return map == "MapMap" || (systemManager.Instance != null && systemManager.Instance.CanOpenNavigationView);
            default:
                return true;
        }
    }

    /// <summary>
    /// Builds the upper-case label for a prompt, and the first matching rule wins. The order is:
    /// ringing overrides, the walkie-talkie tool label, fixed names, then the field guide, recipe
    /// browser and general tables, any of which may vary by map. Like IsAvailable, it needs a
    /// non-null action that has a map.
    /// </summary>
    public static string Caption(InputAction action)
    {
        string map = action.actionMap.name;
        if (WalkieTalkieManager.Instance != null && WalkieTalkieManager.Instance.IsRinging)
        {
            if (action.name == "UseAnyTool" || action.name == "Interact") return "ANSWER CALL";
            if (action.name == "Close" || action.name == "Exit") return "LATER";
        }
        if (action.name == "UseAnyTool" && ToolSystem.Instance != null && ToolSystem.Instance.currentTool == ToolSystem.ToolType.WalkieTalkie)
            return "CALL CECIL";
        if (action.name == "Interact") return "INTERACT / TALK";
        if (action.name == "NextSpread") return "DOWN";
        if (action.name == "PreviousSpread") return "UP";
        if (action.name == "NextCategory") return "NEXT CATEGORY";
        if (action.name == "PreviousCategory") return "PREVIOUS CATEGORY";
        if (map == "FieldGuideMap")
        {
            var nav = systemManager.Instance != null ? systemManager.Instance.FieldGuideNavScript : null;
            // While a photo is being picked for a frame, Select follows the photo view. Outside a
            // photo it offers to open one; inside a photo it names the highlighted action by
            // index, falling back to SELECT for an index outside 0 to 3.
            if (HQFramePhotoPicker.IsChoosing && nav != null)
            {
                if (action.name == "Exit" || action.name == "Close") return "RETURN TO FRAME";
                if (action.name == "Select")
                    return !nav.isViewingPhoto ? "VIEW PHOTO" : nav.SelectedPhotoActionIndex switch
                    { 0 => "DELETE PHOTO", 1 => "BACK TO ALBUM", 2 => "RENAME PHOTO", 3 => "PLACE IN FRAME", _ => "SELECT" };
            }
            // Any other field guide action is labelled SELECT, so unknown names in this map never
            // reach the general table below.
            return action.name switch
            { "HomePage" => "HOME", "Exit" or "Close" => "CLOSE", "Backward" or "Back" => "PREVIOUS", "Forward" => "NEXT", "PinToMap" => "PIN", _ => "SELECT" };
        }
        // Only recipe browsing relabels paging and Select. At other browser levels, CraftMap
        // actions fall through to the general table, where Select becomes CRAFT.
        if (map == "CraftMap" && craftingTable.Instance != null && craftingTable.Instance.BrowserLevel == craftingTable.CraftBrowserLevel.Recipes)
        {
            if (action.name == "Backward" || action.name == "Back") return "PREVIOUS CARD";
            if (action.name == "Forward") return "NEXT CARD";
            if (action.name == "Select") return "VIEW RECIPE";
        }
        // A name with no entry is shown as the name in upper case, so a new action still gets a
        // label. Exit and Close depend on which map ActionMapManager reports as its first map.
        return action.name switch
        {
            "ToggleUtilityHandBtn" => "INVENTORY",
            "PlacedObjects" => "EDITOR CARDS",
            "EditorOptions" => "EDITOR OPTIONS",
            "EditorCards" => "HQ EDITOR CARDS",
            "PhotoAction" => "PHOTO / POLAROID",
            "CatalogNext" or "CatalogPrevious" => "AVAILABLE / PLACED",
            "FineMovement" => "PRECISION",
            "EditorUndo" => "UNDO (CTRL/CMD)",
            "EditorRedo" => "REDO (CTRL/CMD)",
            "Inventory" => "AVAILABLE EDITOR CARDS",
            "UseAnyTool" => "USE TOOL",
            "ReturnToHand" => "PUT AWAY",
            "ContinueStory" => "CONTINUE / CHOOSE",
            "Forward" => map == "LetterMap" ? "NEXT STAMP" : "NEXT",
            "Backward" or "Back" => map == "LetterMap" ? "PREVIOUS STAMP" : "PREVIOUS",
            "Select" => map == "CraftMap" ? "CRAFT" : map == "SleepMap" ? "WAKE UP" : map == "LetterMap" ? "STAMP LETTER" : "SELECT",
            "Widget1" => "FIELD GUIDE",
            "Widget2" => "CAMERA",
            "Widget3" => map == "MapMap" ? "CLOSE MAP" : "MAP",
            "TakePhoto" => "TAKE PHOTO",
            "HomePage" => "HOME PAGE",
            "PinToMap" => "PIN / UNPIN",
            "Info" => "HELP",
            "Exit" or "Close" => ActionMapManager.Instance != null && ActionMapManager.Instance.actionMap1Name == "CraftMap" ? "LEAVE TABLE" : "BACK",
            _ => action.name.ToUpperInvariant(),
        };
    }
}
