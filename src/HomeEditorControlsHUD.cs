/*
 * Builds and styles the on-screen control hints for the home editor. StyleTutorialControls finds
 * every canvas that holds the tutorial row. It sizes each chip to a fixed size in canvas units by
 * dividing by the row's scale relative to its canvas, applies the shared pill look and attaches
 * live prompt components. HintsFor reads the editor manager's state (open editor, focus, inventory
 * mode, selection, camera flags) and turns it into an ordered list of captions, each formatted by
 * a local helper. Refresh shows or hides an instance and sets the static CameraMode, which is
 * cleared on disable and at startup.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

/// <summary>
/// The instance only toggles its own GameObject and the static flag; hint content comes from static
/// methods, so callers can query it without an instance.
/// </summary>
public sealed class HomeEditorControlsHUD : MonoBehaviour
{
    /// <summary>Similar chips for the dedicated tutorial HUD; it does not reparent
    /// the conversation UI or change either controller's input.</summary>
    public static void StyleTutorialControls()
    {
        // Inactive objects are included so the manager's label font is found even while the editor
        // is closed; a missing manager or label falls back to the TMP default font.
        var manager = FindFirstObjectByType<HomeEditorManager>(FindObjectsInactive.Include);
        TMP_FontAsset font = manager != null && manager.InventoryHandLabel != null
            ? manager.InventoryHandLabel.font
            : TMP_Settings.defaultFontAsset;
        // Scans every canvas, inactive ones included; a canvas without a row at this relative path
        // is skipped, so the styling applies to as many rows as exist.
        foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var row = canvas.transform.Find("Tutorial-OnlyHUD/AnimLayer") as RectTransform;
            if (row == null) continue;
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            // scale is the row's x scale relative to its canvas, and sizes divided by it come out
            // constant in canvas units. Example: row lossy x 0.5, canvas 1 → scale 0.5, so the
            // chip's sizeDelta becomes 452×88 and shows as 226×44. Abs handles a mirrored row, and
            // the 0.01 floor keeps a zero-scale row from dividing by zero.
            float scale = Mathf.Max(0.01f, Mathf.Abs(row.lossyScale.x / canvas.transform.lossyScale.x));
            if (layout != null)
            {
                layout.spacing = 8f / scale;
                // With child control, expand and scale off, the layout group only positions chips
                // and does not override the sizeDelta set below.
                layout.childControlWidth = layout.childControlHeight = false;
                layout.childForceExpandWidth = layout.childForceExpandHeight = false;
                layout.childScaleWidth = layout.childScaleHeight = false;
            }
            foreach (Transform child in row)
            {
                var background = child.GetComponent<Image>();
                var label = child.GetComponentInChildren<TextMeshProUGUI>(true);
                // Children without an Image or a TMP label (searched including inactive) are left
                // untouched.
                if (background == null || label == null) continue;
                var chip = (RectTransform)child;
                // Scale is reset so the apparent size comes only from the sizeDelta division, not
                // from any scale authored on the chip.
                chip.localScale = Vector3.one;
                chip.sizeDelta = new Vector2(226f, 44f) / scale;
                // ApplyPillStyle turns autosizing off and sets a fixed size, so the lines after it
                // must come later: they turn autosizing back on between 14 and 24 canvas units so
                // long captions shrink instead of wrapping.
                ApplyPillStyle(background, label, font, scale);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.enableAutoSizing = true;
                label.fontSizeMin = 14f / scale;
                label.fontSizeMax = 24f / scale;
                // The guard makes repeated calls safe: chips are restyled, but no second prompt
                // component is added.
                if (label.GetComponent<LiveControlPrompt>() == null)
                {
                    // The key is the text before the first '-', trimmed and upper-cased; "e -
                    // Interact" gives "E", and text without '-' is used whole.
                    string key = label.text.Split('-')[0].Trim().ToUpperInvariant();
                    label.gameObject.AddComponent<LiveControlPrompt>().Initialize(label, key);
                }
            }
            // Marks the row so the new spacing and sizes take effect on the next layout pass.
            LayoutRebuilder.MarkLayoutForRebuild(row);
            // Added at most once per row, like the per-label component above.
            if (row.GetComponent<LiveControlPromptRow>() == null)
                row.gameObject.AddComponent<LiveControlPromptRow>();
        }
    }

    /// <summary>
    /// Sizes and padding are divided by scale the same way as the chips; the default of 1 means raw
    /// canvas units. The label is stretched over the background, inset 12 horizontally and 4
    /// vertically.
    /// </summary>
    static void ApplyPillStyle(Image background, TextMeshProUGUI text, TMP_FontAsset font, float scale = 1f)
    {
        // A sliced sprite keeps its corners undistorted when the chip size changes.
        background.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        background.type = Image.Type.Sliced;
        background.color = new Color(0.08f, 0.1f, 0.09f, 0.93f);
        // Neither the background nor the text takes raycasts, so chips never block pointer clicks
        // on the UI beneath them.
        background.raycastTarget = false;
        text.rectTransform.localScale = Vector3.one;
        text.rectTransform.localRotation = Quaternion.identity;
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = new Vector2(12f, 4f) / scale;
        text.rectTransform.offsetMax = new Vector2(-12f, -4f) / scale;
        var handFont = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        // Font priority: the hand-font resource, then the passed font, then the TMP default.
        text.font = handFont != null ? handFont : font != null ? font : TMP_Settings.defaultFontAsset;
        // The shared material is set to the chosen font's own material so the label does not keep
        // a material built for another font atlas.
        text.fontSharedMaterial = text.font.material;
        text.fontStyle = FontStyles.Bold;
        // Fixed size here; StyleTutorialControls turns autosizing back on after this call.
        text.enableAutoSizing = false;
        text.fontSize = 24f / scale;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(1f, 0.96f, 0.86f, 1f);
        text.raycastTarget = false;
    }

    /// <summary>
    /// Static, so it reflects the last Refresh of whichever HUD ran it; it is true only when that
    /// call made the HUD visible with camera mode requested.
    /// </summary>
    public static bool CameraMode { get; private set; }

    /// <summary>
    /// Runs at subsystem registration, so the static is false at the start of each play session,
    /// even when static state would otherwise carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetMode() => CameraMode = false;

    /// <summary>
    /// The new object is parented with worldPositionStays false, so it takes the owner's local UI
    /// space instead of keeping a world position.
    /// </summary>
    public static HomeEditorControlsHUD Create(Transform owner, TMP_FontAsset font)
    {
        var go = new GameObject("Home Editor Controls", typeof(RectTransform));
        go.transform.SetParent(owner, false);
        return go.AddComponent<HomeEditorControlsHUD>();
    }

    public void Refresh(bool visible, bool cameraMode)
    {
        gameObject.SetActive(visible);
        // Hiding always clears CameraMode, whatever cameraMode was passed.
        CameraMode = visible && cameraMode;
    }

    /// <summary>
    /// Returns a new list on each call, in display order. controller switches captions between
    /// gamepad and keyboard wording.
    /// </summary>
    public static IReadOnlyList<string> HintsFor(bool cameraMode, bool controller)
    {
        var editor = HomeEditorManager.Instance;
        // The editor-specific list is built only when the editor is open and camera mode is not
        // requested; otherwise control falls through to the generic placement/camera list below.
        if (editor != null && editor.isEditorOpen && !cameraMode)
        {
            var visibleEditor = new List<string>();
            // During a hand transition the single "changing" caption is the whole result.
            if (TestingHand.Instance != null && TestingHand.Instance.IsTransitioning)
            {
                visibleEditor.Add("Cards changing…");
                return visibleEditor;
            }
            var pointer = editor.GetComponent<HQWallItemSelection>();
            // Item actions, delete confirmation and options focus are checked in this order. Each
            // returns three hints and skips the shared tail (Cards, Options, camera hints).
            if (editor.ItemActionsOpen)
            {
                visibleEditor.Add(Navigate("Choose colour / remove"));
                visibleEditor.Add(HeldGridAction("PlaceObject", "Select option"));
                visibleEditor.Add(HeldGridAction("CancelPlacement", "Back / close"));
                return visibleEditor;
            }
            if (editor.DeleteConfirmationPending)
            {
                visibleEditor.Add(Navigate("Confirm / Cancel"));
                visibleEditor.Add(HeldGridAction("PlaceObject", "Choose note option"));
                visibleEditor.Add(HeldGridAction("CancelPlacement", "Cancel return"));
                return visibleEditor;
            }
            if (editor.Focus == HomeEditorManager.EditorFocus.Options)
            {
                visibleEditor.Add(controller ? "Left stick / D-pad   Choose option" : HeldGridAction("Navigate", "Choose option"));
                visibleEditor.Add(HeldGridAction("PlaceObject", "Select option"));
                visibleEditor.Add(HeldGridAction("CancelPlacement", "Back to editor"));
                return visibleEditor;
            }
            if (editor.Focus == HomeEditorManager.EditorFocus.CardHand)
            {
                // In the card hand the first hint depends on the tab: on Available it toggles the
                // card filter, with the caption showing the state it will switch to; on Placed it
                // is the hold-to-return action.
                if (editor.CatalogTab == HomeEditorManager.EditorCatalogTab.Available)
                    visibleEditor.Add(HeldGridAction("ToggleAllEditorCards", editor.ShowAllEditorCards
                        ? "Show valid cards only" : "Show all editor cards"));
                else
                    visibleEditor.Add(HeldGridAction("DeleteObject", "Hold 1s: return to hand"));
                visibleEditor.Add(HeldGridAction("UtilityHandMap/Back", "Previous card"));
                visibleEditor.Add(HeldGridAction("UtilityHandMap/Forward", "Next card"));
                visibleEditor.Add(HeldGridAction("UtilityHandMap/Select", "Choose card"));
                visibleEditor.Add(HeldGridAction("CancelPlacement", "Close cards"));
            }
            else if (editor.UsesDeskInventory)
            {
                visibleEditor.Add(controller ? "Left stick / D-pad   Choose desk spot" : HeldGridAction("Navigate", "Choose desk spot"));
                // Caption priority: an object being moved → place; the pointer's selection needs a
                // photo → add photo; otherwise edit spot.
                visibleEditor.Add(HeldGridAction("PlaceObject", editor.EditingObject != null ? "Place in spot"
                    : HQFramePhotoPicker.NeedsPhoto(pointer?.SelectedItem) ? "Add photo" : "Edit spot / choose card"));
                // The frame checked for the photo Edit hint is the object being moved if there is
                // one, else the pointer's selection.
                var selectedFrame = editor.EditingObject != null ? editor.EditingObject : pointer?.SelectedItem;
                if (HQWallFurnitureFacing.IsFrame(selectedFrame) && !HQFramePhotoPicker.NeedsPhoto(selectedFrame))
                    visibleEditor.Add(HeldGridAction("PhotoAction", "Edit"));
                visibleEditor.Add(HeldGridAction("EditorCards", "Desk cards"));
                // PlaceObject appears twice: once for a press and once for a one-second hold on a
                // selected item.
                if (pointer?.SelectedItem != null) visibleEditor.Add(HeldGridAction("PlaceObject", "Hold 1s: colours / remove"));
                visibleEditor.Add(HeldGridAction("CancelPlacement", editor.EditingObject != null ? "Cancel move" : "Leave desk editor"));
            }
            else if (editor.Focus == HomeEditorManager.EditorFocus.MoveItem)
            {
                // " (or arrows)" is appended only for keyboard input while the wall inventory is
                // in use.
                visibleEditor.Add(Navigate(editor.EditingWallStorageBox ? "Choose shelf slot" : "Move item")
                    + (!controller && editor.UsesWallInventory ? " (or arrows)" : ""));
                bool movingPhoto = pointer?.IsMovingPhoto ?? false;
                var current = editor.EditingObject;
                var selectedPlaced = current != null ? current.GetComponent<PlacedObject>() : null;
                bool mailbox = editor.IsHQExteriorEditing && HomeEditorManager.IsHQMailboxCard(selectedPlaced != null ? selectedPlaced.cardID : null);
                // A mailbox card on the HQ exterior, a wall storage box, or a wall-mounted shelf
                // being moved counts as compact, and compact items get no rotate hints.
                bool compactShelf = mailbox || editor.EditingWallStorageBox
                    || (current != null && HQWallFurnitureFacing.IsShelf(current) && selectedPlaced != null && selectedPlaced.wallMounted);
                if (!movingPhoto && !compactShelf)
                {
                    visibleEditor.Add(HeldGridAction("RotateObject", "Rotate +"));
                    visibleEditor.Add(HeldGridAction("ReverseRotation", "Rotate −"));
                }
                // Raise/lower is skipped for mailboxes, photos, floor inventory, storage boxes and
                // authored floor furniture. With the wall inventory it appears only on a
                // controller while a wall picture is edited, captioned as enlarge/shrink. A moving
                // photo gets its own pair, on controller only.
                if (!mailbox && !movingPhoto && !editor.UsesFloorInventory && !editor.EditingWallStorageBox
                    && !editor.IsAuthoredFloorFurniture(current)
                    && (!editor.UsesWallInventory || (controller && editor.EditingWallPicture)))
                {
                    visibleEditor.Add(HeldGridAction("RaiseObject", editor.EditingWallPicture ? "Enlarge" : "Raise"));
                    visibleEditor.Add(HeldGridAction("LowerObject", editor.EditingWallPicture ? "Shrink" : "Lower"));
                }
                else if (movingPhoto && controller)
                {
                    visibleEditor.Add(HeldGridAction("RaiseObject", "Enlarge photo"));
                    visibleEditor.Add(HeldGridAction("LowerObject", "Shrink photo"));
                }
                visibleEditor.Add(HeldGridAction("PlaceObject", movingPhoto ? "Place photo" : "Place"));
                visibleEditor.Add(HeldGridAction("CancelPlacement", "Cancel move"));
            }
            else
            {
                visibleEditor.Add(Navigate("Select item"));
                // A pending wall change takes priority. On the floor inventory its sign chooses
                // the caption (-1 → rotate left, +1 → right); otherwise it reads "Change wall".
                // After that come add photo, move photo and move selected.
                visibleEditor.Add(HeldGridAction("PlaceObject",
                    pointer != null && pointer.SelectedWallChange != 0
                        ? (editor.UsesFloorInventory ? (pointer.SelectedWallChange < 0 ? "Rotate view left" : "Rotate view right") : "Change wall")
                        : HQFramePhotoPicker.NeedsPhoto(pointer?.SelectedItem) ? "Add photo"
                        : pointer?.HasSelectedPhoto == true ? "Move photo" : "Move selected"));
                // Move-only furniture gets no colour/remove or return-to-hand hints.
                if (pointer?.SelectedItem != null && !editor.IsMoveOnlyFurniture(pointer.SelectedItem))
                {
                    visibleEditor.Add(HeldGridAction("PlaceObject", "Hold 1s: colours / remove"));
                    visibleEditor.Add(HeldGridAction("DeleteObject", "Hold 1s: return to hand"));
                }
                visibleEditor.Add(HeldGridAction("CancelPlacement", "Leave editor"));
            }
            // Shared tail for Browse and MoveItem (and for the card hand and desk, minus Cards and
            // the camera hints); Options is always appended.
            if (editor.Focus != HomeEditorManager.EditorFocus.CardHand && !editor.UsesDeskInventory)
                visibleEditor.Add(HeldGridAction("EditorCards", "Cards"));
            visibleEditor.Add(HeldGridAction("EditorOptions", "Options / history"));
            // True when a photo is being moved or is selected, or when the object being edited
            // (else the selection) is a picture. It only gates the trigger hint further down.
            bool picture = pointer?.IsMovingPhoto == true || pointer?.HasSelectedPhoto == true
                || HQWallFurnitureFacing.IsPicture(editor.EditingObject != null ? editor.EditingObject : pointer?.SelectedItem);
            if (editor.Focus != HomeEditorManager.EditorFocus.CardHand && !editor.UsesDeskInventory)
            {
                // With a free camera, the caption of the camera action comes from the editor.
                // Keyboard rotate-view hints need the floor inventory and an unlocked camera, and
                // orbit/zoom hints need free look and an unlocked camera; a controller's trigger
                // zoom is listed there only in Browse focus.
                if (editor.SupportsFreeEditorCamera)
                {
                    visibleEditor.Add(HeldGridAction("FurnitureCameraMode", editor.FurnitureCameraAction));
                    if (editor.UsesFloorInventory && !controller && !editor.FurnitureCameraLocked)
                    {
                        visibleEditor.Add(HeldGridAction("PreviousWall", "Rotate view left"));
                        visibleEditor.Add(HeldGridAction("NextWall", "Rotate view right"));
                    }
                    if (editor.FurnitureFreeLook && !editor.FurnitureCameraLocked)
                    {
                        visibleEditor.Add(controller ? "Right stick   Orbit view" : "Mouse   Orbit view");
                        if (!controller) visibleEditor.Add("Mouse wheel   Zoom view");
                        else if (editor.Focus == HomeEditorManager.EditorFocus.Browse)
                            visibleEditor.Add(ControlPromptIcons.DisplayName("<Gamepad>/leftTrigger", ControlBindingSettings.ControllerProfile) + " / "
                                + ControlPromptIcons.DisplayName("<Gamepad>/rightTrigger", ControlBindingSettings.ControllerProfile) + "   Zoom view");
                    }
                }
                else if (!editor.UsesWallInventory && !editor.IsHQExteriorEditing)
                    visibleEditor.Add(controller ? "Right stick   Aim view"
                        : (HomeEditorManager.CenterPointerActive ? "Mouse   Aim center pointer" : "MMB drag   Pan view"));
            }
            // Controller trigger hint in Browse focus, excluding desk and floor inventories. On
            // the HQ exterior it needs the wall inventory, and with the wall inventory it needs a
            // picture involved, where it reads "Resize picture".
            if (controller && !editor.UsesDeskInventory && !editor.UsesFloorInventory
                && (!editor.IsHQExteriorEditing || editor.UsesWallInventory)
                && editor.Focus == HomeEditorManager.EditorFocus.Browse && (!editor.UsesWallInventory || picture))
                visibleEditor.Add(ControlPromptIcons.DisplayName("<Gamepad>/leftTrigger", ControlBindingSettings.ControllerProfile) + " / "
                    + ControlPromptIcons.DisplayName("<Gamepad>/rightTrigger", ControlBindingSettings.ControllerProfile)
                    + (editor.UsesWallInventory ? "   Resize picture" : "   Zoom view"));
            return visibleEditor;
        }
        // Generic list: Move always comes first, and its caption follows cameraMode.
        List<string> visible = new List<string> { HeldGridAction("MoveMap/Move", cameraMode ? "Move camera" : "Move object") };
        if (cameraMode)
        {
            visible.Add(HeldGridAction("RaiseCamera", "Camera up"));
            visible.Add(HeldGridAction("LowerCamera", "Camera down"));
            visible.Add(controller ? HeldGridAction("MoveMap/Look", "Look") : "Mouse   Look");
            visible.Add(HeldGridAction("CancelPlacement", "Leave editor"));
        }
        else
        {
            visible.Add(HeldGridAction("RotateObject", "Rotate"));
            visible.Add(HeldGridAction("ReverseRotation", "Reverse"));
            // Instance is null-checked here because this path also runs when no editor exists.
            bool selectedWallFrame = HomeEditorManager.Instance != null
                && HomeEditorManager.Instance.EditingWallFrame;
            visible.Add(HeldGridAction("RaiseObject", selectedWallFrame ? "Enlarge frame" : "Raise"));
            visible.Add(HeldGridAction("LowerObject", selectedWallFrame ? "Shrink frame" : "Lower"));
            visible.Add(HeldGridAction("PlaceObject", "Place"));
            visible.Add(HeldGridAction("CancelPlacement", "Cancel"));
        }
        // Trailing hints shared by both modes; the available-cards hint is added only for a
        // controller.
        visible.Add(HeldGridAction("CameraMode", cameraMode ? "Lock camera" : "Camera mode"));
        visible.Add(HeldGridAction("DefaultMap/ToggleUtilityHandBtn", "Placed objects"));
        visible.Add(HeldGridAction("DeleteObject", controller ? "Hold 1s: delete selected" : "Delete selected"));
        visible.Add(HeldGridAction("ChangeArea", "Change area"));
        if (controller) visible.Add(HeldGridAction("Inventory", "Available editor cards"));
        return visible;

        // Local helper capturing controller. The last argument is true only for keyboard input
        // with PlaceObject, CancelPlacement or any UtilityHandMap action.
        string HeldGridAction(string action, string caption)
            => DemoKeyboardInput.Hint(action, caption, controller,
                !controller && (action == "PlaceObject" || action == "CancelPlacement" || action.StartsWith("UtilityHandMap/")));

        // It reads editor without a null check, which holds because it is only called inside the
        // open-editor branch. With a controller and the wall inventory, it returns a fixed
        // stick/D-pad caption instead of a binding lookup.
        string Navigate(string caption)
            => !controller || !editor.UsesWallInventory
                ? HeldGridAction("Navigate", caption)
                : "Left stick / D-pad   " + caption;
    }

    /// <summary>
    /// Disabling the HUD by any means clears the static flag, so a hidden HUD never leaves camera
    /// mode reported.
    /// </summary>
    void OnDisable() => CameraMode = false;
}
