/*
 * Drives the home editor's overhead furniture camera and decides which editor input layer handles
 * each frame. FrameFurnitureCamera resets free-look state and builds a top-down pose from the zone
 * bounds. ToggleFurnitureCamera, RotateFurnitureView and HandleFurnitureCamera then change side,
 * yaw, pitch or zoom, and all of them place the Cinemachine camera through ApplyFurnitureCamera.
 * The readiness properties compare focusChangedFrame and editorCancelConsumedFrame with the
 * current frame, so a press that changes focus is not handled again by the newly focused layer.
 * Catalog opening and closing save and restore a card index per tab, and ConfigureEditorBindings
 * extends the input asset while it is disabled.
 */
#region Usings

using UnityEngine; 
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using Unity.Cinemachine;
using System.IO;
using DG.Tweening; 
using System.Linq;
using TMPro;
using UnityEngine.Rendering.Universal;

#endregion

public partial class HomeEditorManager : MonoBehaviour {
    #region Variables
    public bool FurnitureFreeLook { get; private set; }
    public bool FurnitureCameraLocked { get; private set; }
    /// <summary>
    /// Wall and desk inventories take precedence: if either is in use the free camera is
    /// unavailable, even when floor inventory, the player camp or HQ fields navigation is also
    /// active.
    /// </summary>
    public bool SupportsFreeEditorCamera => !UsesWallInventory && !UsesDeskInventory && (UsesFloorInventory || IsPlayerCamp || IsHQFieldsNavigationActive);
    /// <summary>
    /// Follows the states that ToggleFurnitureCamera moves through: "Free look" before free look
    /// starts, "Lock view" while it is free and unlocked, and "Unlock view" once it is locked.
    /// </summary>
    public string FurnitureCameraAction => FurnitureFreeLook
        ? (FurnitureCameraLocked ? "Unlock view" : "Lock view")
        : "Free look";
    /// <summary>
    /// Quarter-turn index from 0 to 3, kept in range by RotateFurnitureView. The fixed view's yaw
    /// is the base yaw plus this value times 90 degrees.
    /// </summary>
    public int FurnitureCameraSide { get; private set; }
    /// <summary>
    /// The result scales the camera distance, so scrolling up moves the camera closer. For example,
    /// a zoom of 1 with a scroll of 1 gives 0.92. The clamp keeps the camera between half the
    /// framed distance and the full framed distance.
    /// </summary>
    public static float StepFreeLookZoom(float current, float scroll) =>
        Mathf.Clamp(current - scroll * .08f, .5f, 1f);
    /// <summary>
    /// Looks straight down unless HQ fields navigation is active with a view index other than 0, in
    /// which case the view tilts to 70 degrees.
    /// </summary>
    float FurnitureDefaultPitch => !IsHQFieldsNavigationActive || hqFieldsViewIndex == 0
        ? 90f
        : 70f;
    /// <summary>
    /// Clears free-look, lock and side state, then frames the zone from above. The caller's pose is
    /// overwritten through the ref parameter, and the selected object is moved to that pose.
    /// </summary>
    void FrameFurnitureCamera(GameObject selected, CinemachineCamera camera, ref (Vector3 position, Quaternion rotation) pose) {
        FurnitureFreeLook = false;
        FurnitureCameraLocked = false;
        FurnitureCameraSide = 0;
        furnitureCameraBaseYaw = 0f;
        // In the wall photo interior, the base yaw is set so the camera's forward follows the
        // negated horizontal part of the vector that TrySurface returns for the back wall.
        if (currentZone == HQWallPhotoDisplay.Instance?.interior &&
            HQWallFurnitureFacing.TrySurface(HomeEditorManager.WallView.Back, out _, out Vector3 wall)) {
            Vector3 flat = Vector3.ProjectOnPlane(-wall, Vector3.up);
            // A vertical vector projects to almost nothing on the ground plane and cannot give a
            // heading, so in that case the base yaw stays 0.
            if (flat.sqrMagnitude > .001f) furnitureCameraBaseYaw = Quaternion.LookRotation(flat, Vector3.up).eulerAngles.y;
        }
        // When the zone has no bounds, a 20-unit cube centred 25 units below the incoming pose
        // stands in for them.
        Bounds bounds = currentZone.zoneBounds != null
            ? currentZone.zoneBounds.bounds
            : new Bounds(pose.position - Vector3.up * 25f, Vector3.one * 20f);
        furnitureCameraCenter = bounds.center;
        // The aspect ratio is floored at 0.5 so very narrow screens don't inflate the radius
        // without limit. It falls back to 1.6 when there is no main camera.
        float aspect = Camera.main != null ? Mathf.Max(.5f, Camera.main.aspect) : 1.6f;
        // On screens narrower than they are tall, the larger horizontal extent is scaled by
        // 1/aspect so the width still fits, and 1 unit of margin is added. For example, extents
        // x=10 and z=6 at aspect 1.6 give 10*1+1 = 11; at aspect 0.5 they give 10*2+1 = 21.
        float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) * Mathf.Max(1f, 1f / aspect) + 1f;
        float vertical = 50f * Mathf.Deg2Rad;
        // This is the distance at which a 50 degree vertical field of view spans the radius. For
        // example, 11 / tan(25°) ≈ 11 / 0.466 ≈ 23.6 units.
        furnitureCameraDistance = radius / Mathf.Tan(vertical * .5f);
        furnitureCameraYaw = furnitureCameraBaseYaw;
        // The free-look pitch is seeded at 70 degrees, while the framed pose itself looks straight
        // down at 90 degrees.
        furnitureCameraPitch = 70f;
        // Sits directly above the centre at the computed distance. This matches what
        // ApplyFurnitureCamera produces for pitch 90 and the same yaw.
        pose = (furnitureCameraCenter + Vector3.up * furnitureCameraDistance, Quaternion.Euler(90f, furnitureCameraBaseYaw, 0f));
        selected.transform.SetPositionAndRotation(pose.position, pose.rotation);
        LensSettings lens = camera.Lens;
        lens.FieldOfView = 50f;
        // The orthographic size uses the same radius, so an orthographic lens frames the same area
        // as the perspective one.
        lens.OrthographicSize = radius;
        camera.Lens = lens;
    }
    /// <summary>
    /// The first accepted call enters unlocked free look with the zoom reset to 1; later calls only
    /// flip the lock. This method never leaves free look; only FrameFurnitureCamera clears it.
    /// </summary>
    public void ToggleFurnitureCamera() {
        if (!isEditorOpen || !SupportsFreeEditorCamera || CatalogVisible || DeleteConfirmationPending ||
            CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening ||
            (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible))
            return;
        if (!FurnitureFreeLook) {
            furnitureCameraZoom = 1f;
            FurnitureFreeLook = true;
            FurnitureCameraLocked = false;
            // For floor inventory, free look starts from the current quarter side so the view
            // doesn't snap back to the base yaw. The pitch is kept from its previous value.
            if (UsesFloorInventory) furnitureCameraYaw = furnitureCameraBaseYaw + FurnitureCameraSide * 90f;
        } else {
            FurnitureCameraLocked = !FurnitureCameraLocked;
        }
        // Stamping the frame makes the readiness properties reject input for the rest of this
        // frame, so the toggle press is not also handled as a world click.
        focusChangedFrame = Time.frameCount;
        ApplyFurnitureCamera(Vector2.zero);
    }
    /// <summary>
    /// Only the sign of direction counts. The call is ignored while the view is locked or any
    /// overlay is open.
    /// </summary>
    public void RotateFurnitureView(int direction) {
        if (!isEditorOpen || !UsesFloorInventory || direction == 0 || CatalogVisible || DeleteConfirmationPending ||
            CardenPauseMenu.IsPaused ||
            ControlBindingSettings.IsListening ||
            FurnitureCameraLocked ||
            (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible))
            return;
        int delta = direction > 0 ? 1 : -1;
        // Adding 4 keeps the operand non-negative, because C#'s % keeps the sign of the left side.
        // For example, side 0 with delta -1 gives (0-1+4)%4 = 3.
        FurnitureCameraSide = (FurnitureCameraSide + delta + 4) % 4;
        // In free look the yaw is accumulated rather than rebuilt from the side, so any mouse-look
        // offset survives a 90 degree turn.
        if (FurnitureFreeLook) furnitureCameraYaw += delta * 90f;
        ApplyFurnitureCamera(Vector2.zero);
    }
    /// <summary>
    /// Look input only applies in unlocked free look, and pitch is clamped to 25..85 degrees. The
    /// camera orbits the framed centre at a distance along the reverse of its forward direction.
    /// </summary>
    void ApplyFurnitureCamera(Vector2 look) {
        CinemachineCamera camera = currentZone?.editorCamera?.GetComponent<CinemachineCamera>();
        if (camera == null) return;
        if (FurnitureFreeLook && !FurnitureCameraLocked) {
            furnitureCameraYaw += look.x;
            furnitureCameraPitch = Mathf.Clamp(furnitureCameraPitch - look.y, 25f, 85f);
        }
        Quaternion rotation = FurnitureFreeLook
            ? Quaternion.Euler(furnitureCameraPitch, furnitureCameraYaw, 0f)
            : Quaternion.Euler(FurnitureDefaultPitch, furnitureCameraBaseYaw + FurnitureCameraSide * 90f, 0f);
        float cameraDistance = furnitureCameraDistance * (FurnitureFreeLook ? furnitureCameraZoom : 1f);
        // For example, at pitch 90 the forward direction points down, so the position becomes the
        // centre plus up times the distance, which is the pose FrameFurnitureCamera builds.
        Vector3 position = furnitureCameraCenter - rotation * Vector3.forward * cameraDistance;
        camera.transform.SetPositionAndRotation(position, rotation);
        // The pose is also passed to Cinemachine through ForceCameraPosition, so the virtual
        // camera's own state follows it and not only the transform.
        camera.ForceCameraPosition(position, rotation);
    }
    /// <summary>
    /// Each call in floor inventory or free look reapplies the pose, even when the look input is
    /// zero, so fixed-view changes take effect without other input.
    /// </summary>
    void HandleFurnitureCamera() {
        if (!UsesFloorInventory && !FurnitureFreeLook) return;
        Vector2 look = Vector2.zero;
        if (FurnitureFreeLook && !FurnitureCameraLocked && CenterPointerActive) {
            float scroll = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            // Scroll values above 10 are treated as raw wheel units of 120 per notch and scaled to
            // about 1. For example, 120 becomes 1 and the zoom drops by 0.08. Smaller values pass
            // through unchanged.
            if (Mathf.Abs(scroll) > 10f) scroll /= 120f;
            // The triggers zoom only in Browse focus. A fully pressed right trigger adds 8 scroll
            // units per second of unscaled time.
            if (Focus == EditorFocus.Browse && Gamepad.current != null)
                scroll += (Gamepad.current.rightTrigger.ReadValue() - Gamepad.current.leftTrigger.ReadValue()) * Time.unscaledDeltaTime * 8f;
            furnitureCameraZoom = StepFreeLookZoom(furnitureCameraZoom, scroll);
            // Pointer delta becomes 0.12 degrees per unit. The right stick goes through
            // PrecisionStick and turns at up to 90 degrees per second of Time.deltaTime.
            Vector2 mouse = ActionMapManager.Instance?.RuntimeActions?.FindAction("HomeEditorMap/PointerDelta", false)?.ReadValue<Vector2>() ?? Vector2.zero;
            look = mouse * .12f;
            if (Gamepad.current != null)
                look += PrecisionStick(Gamepad.current.rightStick.ReadValue()) * (90f * Time.deltaTime);
        }
        ApplyFurnitureCamera(look);
    }
    /// <summary>
    /// True only while the editor is open on a zone with no catalog, item menu, options focus,
    /// delete prompt, pause menu, rebinding, hand transition or field guide in the way. It is
    /// static and reads the shared Instance.
    /// </summary>
    public static bool CenterPointerActive {
        get {
            return Instance != null &&
                Instance.isEditorOpen &&
                Instance.currentZone != null &&
                !Instance.CatalogVisible &&
                !Instance.ItemActionsOpen &&
                !Instance.OptionsFocused &&
                !Instance.DeleteConfirmationPending &&
                !CardenPauseMenu.IsPaused &&
                !ControlBindingSettings.IsListening &&
                (TestingHand.Instance == null || !TestingHand.Instance.IsTransitioning) &&
                (systemManager.Instance == null || !systemManager.Instance.IsFieldGuideVisible);
        }
    }
    /// <summary>
    /// While the centre pointer is active, picking uses the middle of the screen. Otherwise it uses
    /// the mouse position, or zero when there is no mouse.
    /// </summary>
    public static Vector2 EditorPointerPosition => CenterPointerActive
        ? new Vector2(Screen.width * .5f, Screen.height * .5f)
        : (Mouse.current == null ? Vector2.zero : Mouse.current.position.ReadValue());
    /// <summary>
    /// Returns true when a shortcut was handled, so HandleEditorFocusInput stops there. The
    /// free-camera toggle is checked first; the wall and view keys work only in indoor-only zones
    /// or HQ fields navigation with an interior view.
    /// </summary>
    bool HandleEditorViewShortcuts() {
        if (!isEditorOpen || currentZone == null || CatalogVisible || OptionsFocused || DeleteConfirmationPending ||
            CardenPauseMenu.IsPaused ||
            (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible))
            return false;
        if (SupportsFreeEditorCamera && DemoKeyboardInput.Pressed("FurnitureCameraMode")) {
            ToggleFurnitureCamera();
            return true;
        }
        if (!currentZone.indoorOnly && !IsHQFieldsNavigationActive) return false;
        HQInteriorEditorView view = currentZone.interiorView;
        if (view == null) return false;
        // PreviousWall and NextWall share the bracket keys with the catalog tab actions. This
        // method returns early while the catalog is visible, so the brackets switch tabs there
        // instead.
        if (DemoKeyboardInput.Pressed("PreviousWall")) { view.CycleWall(-1); return true; }
        if (DemoKeyboardInput.Pressed("NextWall")) { view.CycleWall(1); return true; }
        if (DemoKeyboardInput.Pressed("FurnitureView")) { view.ShowOverheadFurniture(); return true; }
        if (DemoKeyboardInput.Pressed("DeskView")) { view.ShowDeskEditor(); return true; }
        if (DemoKeyboardInput.Pressed("WallView")) { view.ShowBackWall(); return true; }
        return false;
    }
    public bool OptionsFocused { get; private set; }
    public EditorCatalogTab CatalogTab { get; private set; }

    public bool CatalogVisible {
        get { return TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen; }
    }
    /// <summary>
    /// Priority runs from options, then the visible catalog (CardHand), then an object being edited
    /// or a loose photo being moved (MoveItem), and finally Browse.
    /// </summary>
    public EditorFocus Focus {
        get {
            if (OptionsFocused) return EditorFocus.Options;
            if (CatalogVisible) return EditorFocus.CardHand;
            bool movingLoosePhoto = GetComponent<HQWallItemSelection>()?.IsMovingPhoto ?? false;
            return EditingObject != null || movingLoosePhoto
                ? EditorFocus.MoveItem
                : EditorFocus.Browse;
        }
    }
    public string EditorStatus { get; private set; }
    /// <summary>
    /// The two frame comparisons block world clicks in the frame where focus changed or a cancel
    /// was consumed, so one press cannot act twice.
    /// </summary>
    public bool WorldInputReady {
        get {
            return isEditorOpen &&
                !ItemActionsOpen &&
                !DeleteConfirmationPending &&
                Focus == EditorFocus.Browse &&
                !isCameraControlActive &&
                focusChangedFrame != Time.frameCount &&
                editorCancelConsumedFrame != Time.frameCount && TestingHand.Instance != null &&
                !TestingHand.Instance.IsTransitioning;
        }
    }
    /// <summary>
    /// Always true while the editor is closed, so the hand works normally outside the editor.
    /// </summary>
    public bool HandInputReady => !isEditorOpen || (!ItemActionsOpen && !DeleteConfirmationPending && !OptionsFocused && focusChangedFrame != Time.frameCount);
    /// <summary>
    /// Like WorldInputReady, but for MoveItem focus, and it also requires the hand to be fully
    /// closed and the field guide hidden.
    /// </summary>
    public bool PlacementInputReady {
        get {
            return isEditorOpen &&
                !ItemActionsOpen &&
                !DeleteConfirmationPending &&
                Focus == EditorFocus.MoveItem &&
                !isCameraControlActive &&
                focusChangedFrame != Time.frameCount &&
                editorCancelConsumedFrame != Time.frameCount &&
                TestingHand.Instance != null &&
                TestingHand.Instance.CurrentState == TestingHand.HandState.Closed &&
                !TestingHand.Instance.IsTransitioning &&
                (systemManager.Instance == null || !systemManager.Instance.IsFieldGuideVisible);
        }
    }
    /// <summary>
    /// A factor of 0.2 while FineMovement, bound to left shift, is held.
    /// </summary>
    public float PrecisionMultiplier => DemoKeyboardInput.Held("FineMovement") ? .2f : 1f;
    /// <summary>
    /// Applies a 0.12 dead zone, rescales the remaining range to 0..1 and bends it by a power of
    /// 1.65. For example, a magnitude of 0.56 gives (0.44/0.88)^1.65 ≈ 0.32 along the same
    /// direction.
    /// </summary>
    public static Vector2 PrecisionStick(Vector2 input) {
        float raw = Mathf.Clamp01(input.magnitude);
        return raw < .12f ? Vector2.zero : input.normalized * Mathf.Pow((raw - .12f) / .88f, 1.65f);
    }
    /// <summary>
    /// Tells a tap from a hold. A press records the target and the unscaled time. Holding for 1
    /// second opens item actions and consumes the press. Releasing returns true only if the press
    /// was not consumed and the pointer is still on the original target. While the button is held
    /// the method always returns false.
    /// </summary>
    public bool PollItemSelectHold(GameObject target) {
        InputAction place = ActionMapManager.Instance?.RuntimeActions?.FindAction("HomeEditorMap/PlaceObject", false);
        if (place == null || !place.enabled || DeleteConfirmationPending || !WorldInputReady || CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening ||
            (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible)) { CancelItemSelectHold(); return false; }
        if (place.WasPressedThisFrame()) { itemPressTarget = target; itemPressStarted = Time.unscaledTime; itemPressConsumed = false; }
        // A negative start time means no press is being tracked.
        if (itemPressStarted < 0f) return false;
        // Moving onto another target consumes the press, and it stays consumed even if the pointer
        // returns.
        if (target != itemPressTarget) itemPressConsumed = true;
        if (place.IsPressed()) {
            if (!itemPressConsumed && target != null && Time.unscaledTime - itemPressStarted >= 1f) { itemPressConsumed = true; OpenItemActions(target); }
            return false;
        }
        bool selected = !itemPressConsumed && target == itemPressTarget;
        CancelItemSelectHold();
        return selected;
    }
    public void ConfirmEditorRemoval() {
        // Ignores a confirm in the same frame as the request, so the press that opened the prompt
        // cannot also confirm it.
        if (!DeleteConfirmationPending || Time.frameCount <= deleteRequestedFrame) return;
        RequestEditorRemoval(pendingDeleteObject, pendingDeleteCard);
    }
    /// <summary>
    /// Returns false only when the target is not a loose photo, leaving other objects to the
    /// caller. The first call on a placed photo opens the prompt; a second call on the same target
    /// in a later frame unpins it.
    /// </summary>
    bool RequestLoosePhotoRemoval(GameObject target) {
        int photoSlot = GetComponent<HQWallItemSelection>()?.LoosePhotoSlot(target) ?? -1;
        if (photoSlot < 0) return false;
        HQWallPhotoDisplay photos = HQWallPhotoDisplay.Instance;
        if (photos == null || !photos.IsPhotoPlaced(photoSlot)) return true;
        if (DeleteConfirmationPending && pendingDeleteObject == target) {
            if (Time.frameCount <= deleteRequestedFrame) return true;
            CancelDeleteConfirmation();
            if (photos.TryUnpinPhoto(photoSlot)) SetEditorStatus("Photo returned to your photo book.");
            return true;
        }
        pendingDeleteObject = target;
        pendingDeleteCard = null;
        deleteRequestedFrame = Time.frameCount;
        // With an infinite deadline the prompt never times out and waits for an explicit choice.
        deleteConfirmUntil = float.PositiveInfinity;
        if (deleteNotice == null) deleteNotice = HomeEditorDeleteNotice.Create(transform);
        deleteNotice.Show("Wall photo", true, false, ConfirmEditorRemoval, CancelDeleteConfirmation, false, true);
        // The cursor is freed so the notice can be clicked.
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        return true;
    }
    #endregion
    /// <summary>
    /// The whole asset is disabled while actions and bindings are added, and afterwards exactly the
    /// actions that were enabled before are enabled again. Navigate, PointerDelta and the enter
    /// binding are only added when missing, so repeated calls don't duplicate them.
    /// </summary>
    public static void ConfigureEditorBindings(InputActionAsset asset) {
        InputActionMap map = asset?.FindActionMap("HomeEditorMap", false);
        if (map == null) return;
        InputAction[] enabledActions = asset.Where(action => action.enabled).ToArray();
        asset.Disable();
        AddEditorAction(map, "EditorOptions", "<Keyboard>/o", "<Gamepad>/buttonNorth");
        AddEditorAction(map, "ToggleAllEditorCards", "<Keyboard>/v", "<Gamepad>/rightStickPress");
        AddEditorAction(map, "EditorCards", null, "<Gamepad>/buttonWest");
        AddEditorAction(map, "PhotoAction", "<Keyboard>/p", "<Gamepad>/leftStickPress");
        AddEditorAction(map, "CatalogPrevious", "<Keyboard>/leftBracket", "<Gamepad>/dpad/left");
        AddEditorAction(map, "CatalogNext", "<Keyboard>/rightBracket", "<Gamepad>/dpad/right");
        AddEditorAction(map, "FineMovement", "<Keyboard>/leftShift", null);
        AddEditorAction(map, "EditorUndo", "<Keyboard>/z", null);
        AddEditorAction(map, "EditorRedo", "<Keyboard>/y", null);
        AddEditorAction(map, "PreviousWall", "<Keyboard>/leftBracket", null);
        AddEditorAction(map, "NextWall", "<Keyboard>/rightBracket", null);
        AddEditorAction(map, "WallView", "<Keyboard>/f1", null);
        AddEditorAction(map, "FurnitureView", "<Keyboard>/f2", null);
        // The right stick press is shared with ToggleAllEditorCards. That action works only with
        // the catalog visible, while HandleEditorViewShortcuts returns early in that case.
        AddEditorAction(map, "FurnitureCameraMode", "<Keyboard>/l", "<Gamepad>/rightStickPress");
        AddEditorAction(map, "DeskView", "<Keyboard>/f3", null);
        AddKeyboardBinding(map, "EditorCards", "<Keyboard>/tab");
        AddKeyboardBinding(map, "CancelPlacement", "<Keyboard>/escape");
        if (map.FindAction("Navigate", false) == null) {
            InputAction navigate = map.AddAction("Navigate", InputActionType.Value, expectedControlLayout: "Vector2");
            // One 2D composite is built for WASD and one for the arrow keys.
            foreach (string[] keys in new[] { new[] { "w", "s", "a", "d" }, new[] { "upArrow", "downArrow", "leftArrow", "rightArrow" } })
                navigate.AddCompositeBinding("2DVector")
                    .With("Up", "<Keyboard>/" + keys[0])
                    .With("Down", "<Keyboard>/" + keys[1])
                    .With("Left", "<Keyboard>/" + keys[2])
                    .With("Right", "<Keyboard>/" + keys[3]);
            navigate.AddBinding("<Gamepad>/leftStick", groups: "Gamepad");
            navigate.AddBinding("<Gamepad>/dpad", groups: "Gamepad");
            // Gives every Navigate binding, including composite parts, an id from StableBindingId.
            // Bindings with no group are placed in Keyboard&Mouse; the stick and dpad bindings
            // already carry Gamepad.
            for (int i = 0; i < navigate.bindings.Count; i++) {
                InputBinding binding = navigate.bindings[i];
                binding.id = StableBindingId("Navigate." + i);
                if (string.IsNullOrEmpty(binding.groups)) binding.groups = "Keyboard&Mouse";
                navigate.ChangeBinding(i).To(binding);
            }
        }
        if (map.FindAction("PointerDelta", false) == null)
            map.AddAction("PointerDelta", InputActionType.PassThrough, expectedControlLayout: "Vector2")
                .AddBinding(new InputBinding { path = "<Mouse>/delta", groups = "Keyboard&Mouse", id = StableBindingId("PointerDelta.mouse") });
        RebindPath(map, "RotateObject", "<Keyboard>/r", "<Keyboard>/e");
        RebindPath(map, "ReverseRotation", "<Keyboard>/leftShift", "<Keyboard>/q");
        RebindPath(map, "RaiseObject", "<Keyboard>/upArrow", "<Keyboard>/pageUp");
        RebindPath(map, "LowerObject", "<Keyboard>/downArrow", "<Keyboard>/pageDown");
        InputAction place = map.FindAction("PlaceObject", false);
        if (place != null && !place.bindings.Any(binding => binding.path == "<Keyboard>/enter"))
            place.AddBinding(new InputBinding { path = "<Keyboard>/enter", groups = "Keyboard&Mouse", id = StableBindingId("PlaceObject.enter") });
        // Reading controls makes the input system resolve the changed bindings now, before the
        // actions are enabled again.
        _ = map.actions[0].controls;
        foreach (InputAction action in enabledActions) action.Enable();
    }
    public void SetEditorStatus(string message) {
        EditorStatus = message;
        // The message stays in FocusCaption for 5 seconds of unscaled time.
        statusUntil = Time.unscaledTime + 5f;
    }
    /// <summary>
    /// Builds text such as "Moving · " plus the card name, with the status on a second line while
    /// it is current. Names are not appended in CardHand focus, and authored floor furniture falls
    /// back to the object name.
    /// </summary>
    public string FocusCaption {
        get {
            GameObject selected = EditingObject != null ? EditingObject : GetComponent<HQWallItemSelection>()?.SelectedItem;
            CardID card = selected != null ? selected.GetComponent<PlacedObject>()?.cardID : null;
            string caption = Focus == EditorFocus.CardHand ? CatalogTab + " cards" : Focus == EditorFocus.MoveItem ? "Moving" : Focus.ToString();
            if (card != null && Focus != EditorFocus.CardHand) caption += " · " + card.cardName;
            else if (IsAuthoredFloorFurniture(selected) && Focus != EditorFocus.CardHand) caption += " · " + selected.name;
            if (Time.unscaledTime < statusUntil) caption += "\n" + EditorStatus;
            return caption;
        }
    }
    /// <summary>
    /// Stores the selected card's index for the current tab. Nothing is stored during a transition
    /// or when the selection isn't in the hand.
    /// </summary>
    void RememberCatalogSelection() {
        if (!CatalogVisible || TestingHand.Instance.IsTransitioning) return;
        GameObject selected = CardManager.Instance?.CardHandsLogicScript.CurrentSelectedObject;
        int index = TestingHand.Instance.cards.FindIndex(card => card != null && card.gameObject == selected);
        if (index >= 0) catalogIndices[CatalogTab] = index;
    }
    /// <summary>
    /// The old tab's selection is saved before CatalogTab changes, so each tab keeps its own
    /// cursor. restoreCatalogIndex defers restoring it until RestoreCatalogSelection finds the hand
    /// settled.
    /// </summary>
    public void OpenCatalog(EditorCatalogTab tab) {
        if (!isEditorOpen || DeleteConfirmationPending || CardManager.Instance == null || TestingHand.Instance == null || TestingHand.Instance.IsTransitioning)
            return;
        RememberCatalogSelection();
        OptionsFocused = false;
        RememberWallStorageShelf(GetComponent<HQWallItemSelection>()?.SelectedItem);
        currentZone?.interiorView?.FocusOptions(false);
        RelockCamera();
        CatalogTab = tab;
        if (tab == EditorCatalogTab.Available) CardManager.Instance.OpenHomeEditorHand();
        else CardManager.Instance.OpenPlacedObjectsHand();
        restoreCatalogIndex = true;
        focusChangedFrame = Time.frameCount;
        TestingHand.Instance.ShowInventoryLabel();
        TestingHand.Instance.inventoryLabelAnimator.SetBool("Editor", true);
        if (InventoryHandLabel != null)
            InventoryHandLabel.text = tab == EditorCatalogTab.Available ? (ShowAllEditorCards ? "ALL EDITOR CARDS" : "AVAILABLE CARDS") : "PLACED ITEMS";
        if (pictureFrameHUD != null) pictureFrameHUD.SetActive(false);
    }
    public void CloseCatalog() {
        RememberCatalogSelection();
        restoreCatalogIndex = false;
        focusChangedFrame = Time.frameCount;
        TestingHand.Instance?.CloseUtilityHandFinal();
    }
    public void ToggleCatalog() {
        if (CatalogVisible) CloseCatalog();
        else OpenCatalog(CatalogTab);
    }
    /// <summary>
    /// Clamps the remembered index to the current hand. For example, a stored 7 with 5 cards
    /// selects index 4. The flag is cleared even when the hand is empty.
    /// </summary>
    void RestoreCatalogSelection() {
        var hand = TestingHand.Instance;
        if (!restoreCatalogIndex || hand == null || hand.IsTransitioning || !CatalogVisible) return;
        restoreCatalogIndex = false;
        if (hand.cards.Count == 0) return;
        int index = catalogIndices.TryGetValue(CatalogTab, out int remembered)
            ? Mathf.Clamp(remembered, 0, hand.cards.Count - 1)
            : 0;
        hand.SelectIndex(index);
        CardManager.Instance.CardHandsLogicScript.SyncInteractionSelection(hand.cards[index]);
    }
    public void SetOptionsFocus(bool active)
    {
        if(!isEditorOpen) return;
        OptionsFocused = active;
        // Stamping the frame stops the same press from reaching the options or world input.
        focusChangedFrame = Time.frameCount;
        RelockCamera();
        currentZone?.interiorView?.FocusOptions(active);
    }
    /// <summary>
    /// Handles focus input in priority order and returns true when the frame's input is used up.
    /// Otherwise it returns whether focus changed this frame.
    /// </summary>
    bool HandleEditorFocusInput() {
        if (ItemActionsOpen) {
            // If the menu's target has been deactivated, the menu closes instead of reading input.
            if (!itemMenuTarget.activeInHierarchy) CloseItemActions();
            else itemMenu.HandleInput();
            return true;
        }
        if (DeleteConfirmationPending) {
            deleteNotice?.HandleInput();
            return true;
        }
        if (HandleEditorViewShortcuts()) return true;
        if (DemoKeyboardInput.Pressed("EditorOptions")) {
            if (HasHQViewSelector && currentZone?.interiorView != null) currentZone.interiorView.ToggleHQViewMenu();
            else SetOptionsFocus(!OptionsFocused);
            return true;
        }
        if (OptionsFocused) {
            if (DemoKeyboardInput.Pressed("CancelPlacement") || KeyPressed(Key.Escape)) TryCancelEditorAction();
            else {
                Vector2 navigation = NavigationInput();
                // Input whose squared size is below FloorGridStep resets the repeat timer, so the
                // next push acts at once. Held input repeats every 0.22 seconds.
                if (navigation.sqrMagnitude < FloorGridStep) nextFocusNavigation = 0f;
                else if (Time.unscaledTime >= nextFocusNavigation) {
                    currentZone?.interiorView?.NavigateOptions(navigation);
                    nextFocusNavigation = Time.unscaledTime + .22f;
                }
                // The confirm is skipped in a frame where focus just changed.
                if (focusChangedFrame != Time.frameCount && NonPointerConfirmPressed()) currentZone?.interiorView?.SubmitOption();
            }
            return true;
        }
        if (TestingHand.Instance != null && TestingHand.Instance.IsTransitioning) return true;
        if (CatalogVisible && CatalogTab == EditorCatalogTab.Available && DemoKeyboardInput.Pressed("ToggleAllEditorCards")) {
            ToggleAllEditorCards();
            return true;
        }
        if (CatalogVisible &&
            (DemoKeyboardInput.Pressed("CatalogPrevious") || DemoKeyboardInput.Pressed("CatalogNext"))) {
            OpenCatalog(CatalogTab == EditorCatalogTab.Available ? EditorCatalogTab.Placed : EditorCatalogTab.Available);
            return true;
        }
        // Keyboard undo and redo need Ctrl or Meta held; otherwise ControllerHeld must report the
        // same action as held. Holding Shift turns the undo key into redo.
        bool rapidUndo = KeyHeld(Key.LeftCtrl) || KeyHeld(Key.RightCtrl) || KeyHeld(Key.LeftMeta) || KeyHeld(Key.RightMeta);
        if ((rapidUndo || DemoKeyboardInput.ControllerHeld("EditorUndo")) && DemoKeyboardInput.Pressed("EditorUndo")) {
            if (KeyHeld(Key.LeftShift) || KeyHeld(Key.RightShift)) RedoEditorAction(); else UndoEditorAction();
            return true;
        }
        if ((rapidUndo || DemoKeyboardInput.ControllerHeld("EditorRedo")) &&
            DemoKeyboardInput.Pressed("EditorRedo")) {
            RedoEditorAction();
            return true;
        }
        return focusChangedFrame == Time.frameCount;
    }
}
