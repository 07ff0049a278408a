using DG.Tweening;
using UnityEngine;
using System.Linq;
using System;
using UnityEngine.InputSystem.Controls;
using Unity.Cinemachine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using Ink.Runtime;

public partial class HomeEditorManager : MonoBehaviour
{
    #region Inventory Filtering

    public bool MatchesInventoryCategory(CardID card)
    {
        if (card == null || card.editorPrefab == null)
            return false;
        // The authored HQ map entry is a physical exterior-only object. Keep it out
        // of indoor/wall inventories and room selection; exterior mode alone allows it.
        if ((IsHQMailboxCard(card)) && !IsHQExteriorEditing && !IsHQFieldsNavigationActive)
            return false;
        // Editor is a mode, not a shelving preference. Group-less Editor
        // cards are deliberately not in the inventory until assigned
        // to Floor/Surface or Wall.
        if (card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.Editor)
            && card.editorGroup == CardID.EditorGroup.Unassigned)
            return false;
        if (card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.Editor)
            && !card.HasEditorPlacementRules)
            return false;
        // Exterior editing is a pure physical registry. Its cards need neither zone
        // tags nor indoor surface layouts, and none should pass the interior fallback.
        if (IsHQExteriorEditing)
            return IsExteriorEditorCard(card)
                && (card.editorGroup != CardID.EditorGroup.WindowPlanters
                    || FlowerBoxWindowMount.AllowsSide(ExteriorEditingWall));

        string prefab = card.editorPrefab.name;
        bool isShelf =
            card.editorGroup == CardID.EditorGroup.WallShelves ||
            prefab.StartsWith("FloatingShelf", StringComparison.OrdinalIgnoreCase) ||
            prefab.StartsWith("BracedShelf", StringComparison.OrdinalIgnoreCase) ||
            prefab.StartsWith("ScalopShelf", StringComparison.OrdinalIgnoreCase);
        bool isFrame =
            card.editorGroup == CardID.EditorGroup.WallArt && !HQEditorMap.IsMap(card) ||
            prefab.StartsWith("Frame", StringComparison.OrdinalIgnoreCase);
        // Inventory modes are checked in a fixed order: wall, then desk, then decoration, then
        // floor. The first one that applies decides the result.
        if (UsesWallInventory)
            return IsWallHangableCard(card) || IsStorageBoxCard(card);
        if (UsesDeskInventory)
            return IsDeskCard(card);
        if (UsesDecorationInventory)
            // Decorations are one flat miscellaneous category; there are no subtypes.
            return IsSurfaceDecoration(card);
        if (UsesFloorInventory)
            // Authored floor/surface tags are strict, but zones that predate
            // the tag metadata retain their previous catch-all inventory as a
            // fallback. A surface placement may choose the matching furniture
            // card or the generic zone piece with its explicit 3x3 setting.
            return card.SupportsEditorSurface(CardID.EditorSurface.FloorOrGround)
                && !IsWallHangableCard(card)
                && (!IsSurfaceDecoration(card) || card.usesSingleCardBoxSlot);
        // In outdoor zones, Editor cards that reach this point are filtered only by floor support,
        // and the category filter below is skipped.
        if (currentZone != null && !currentZone.indoorOnly
            && card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.Editor))
            return card.SupportsEditorSurface(CardID.EditorSurface.FloorOrGround);
        // The shelf and frame prefab prefixes are matched without regard to case.
        return InventoryCategory == FurnitureCategory.All ||
               (InventoryCategory == FurnitureCategory.WallShelves && isShelf) ||
               (InventoryCategory == FurnitureCategory.PictureFrames && isFrame);
    }

    public static bool IsWallHangableCard(CardID card)
    {
        if (card == null || card.editorPrefab == null)
            return false;
        // Group membership decides the result before any prefab name check, so grouped cards never
        // depend on their name.
        if (card.editorGroup == CardID.EditorGroup.WindowPlanters ||
            card.editorGroup == CardID.EditorGroup.ExteriorWallItems)
            return true;
        if (card.editorGroup == CardID.EditorGroup.WallShelves ||
            card.editorGroup == CardID.EditorGroup.WallArt)
            return true;
        string prefab = card.editorPrefab.name;
        return prefab.StartsWith("Frame", StringComparison.OrdinalIgnoreCase) ||
               HQEditorMap.IsMap(card) ||
               prefab.StartsWith("FloatingShelf", StringComparison.OrdinalIgnoreCase) ||
               prefab.StartsWith("BracedShelf", StringComparison.OrdinalIgnoreCase) ||
               prefab.StartsWith("ScalopShelf", StringComparison.OrdinalIgnoreCase);
    }

    public void SetInventoryCategory(FurnitureCategory category)
    {
        // Any pending placement is cancelled before the inventory switches, so a held object from
        // the old category is never left behind.
        if (isEditorOpen)
            CancelPlacement();
        // The current view is saved before the category changes, so the saved state belongs to the
        // category being left.
        RememberEditorView();
        InventoryCategory = category;
        FurnitureFreeLook = false;
        FurnitureCameraLocked = false;
        cameraViewOverride = false;
        // Only the All category uses the Room view. Any other category falls back to the Back
        // wall.
        if (category != FurnitureCategory.All && SelectedWallView == WallView.Room)
            SelectedWallView = WallView.Back;
        if (isEditorOpen && CardManager.Instance != null)
        {
            // Rebuild the hand with the other surface's inventory. Cycling
            // Room > Floor > Front Garden is therefore immediate.
            if (CatalogVisible)
                OpenCatalog(CatalogTab);
            if (currentZone != null)
                ActivateZoneCamera(currentZone);
        }
    }
    #endregion
    #region Initialization & Singleton Setup

    public static HomeEditorManager Instance { get; private set; }
    /// <summary>Last specific reason TryEnterEditor or its prompt refused.</summary>
    public string LastEntryFailure { get; private set; }

    /// <summary>
    /// Shows the picture frame HUD used while framing an editor camera and
    /// hides the objects that are only shown outside of framing.
    /// </summary>
    public void EnableEditorCameraFraming()
    {
        pictureFrameHUD.SetActive(true);

        // Hide the inventory label during camera framing.
        if (TestingHand.Instance.inventoryLabelAnimator.GetBool("Editor"))
        {
            TestingHand.Instance.inventoryLabelAnimator.SetBool("Editor", false);
            TestingHand.Instance.inventoryLabelAnimator.SetBool("InventoryLabel", false);
        }

        foreach (var go in CameraEditorFramingShow)
        {
            if (go != null)
                go.SetActive(false);
        }

    }

    public void EnableCameraFraming()
    {
        foreach (var go in CameraEditorFramingShow)
        {
            if (go != null)
                go.SetActive(true);
        }
    }
    private void Awake()
    {
        // A duplicate manager destroys itself and keeps the first instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }
    #endregion
    #region Restore Camera Values

    /// <summary>
    /// Snaps every editor camera back to the transform / lens / priority recorded
    /// when it first activated in the editor. Does nothing while the editor is closed.
    /// </summary>
    public void RestoreAuthoredCameraSettings()
    {
        // All three lookups are filled only by ActivateZoneCamera, so cameras that were never
        // activated are left alone.
        if (!isEditorOpen)
            return;

        foreach (var camera in cameraDefaults)
            if (camera.Key != null)
                camera.Key.transform.SetPositionAndRotation(camera.Value.Position, camera.Value.Rotation);

        foreach (var camera in cameraLenses)
            if (camera.Key != null)
                camera.Key.Lens = camera.Value;

        foreach (var camera in cameraPriorities)
            if (camera.Key != null)
                camera.Key.Priority = camera.Value;
    }

    #endregion
    #region Camera System

    /// <summary>
    /// Activates only the selected zone camera and hides the others.
    /// </summary>
    private void ActivateZoneCamera(ZoneEditor zone)
    {
        // Disable all zone cameras first and restore their recorded priority
        foreach (var editorZone in allZones)
        {
            if (editorZone == null || editorZone.editorCamera == null)
                continue;

            editorZone.editorCamera.SetActive(false);

            // Reset to authored default priority if we modified it
            var cinemachineCam = editorZone.editorCamera.GetComponent<CinemachineCamera>();
            // Only cameras whose priority was recorded get it back; a camera that was never
            // activated keeps its current priority.
            if (cinemachineCam != null && cameraPriorities.TryGetValue(cinemachineCam, out var priority))
                cinemachineCam.Priority = priority;
        }

        // Restore the selected camera to its authored transform
        GameObject selectedCamera = zone.editorCamera;
        // The first activation records the transform as it is at that moment, and that pose
        // becomes the authored default from then on. Later activations and
        // RestoreAuthoredCameraSettings return to it.
        if (!cameraDefaults.TryGetValue(selectedCamera, out var defaultTransform))
        {
            defaultTransform = (
                selectedCamera.transform.position,
                selectedCamera.transform.rotation
            );

            cameraDefaults[selectedCamera] = defaultTransform;
        }

        selectedCamera.transform.SetPositionAndRotation(
            defaultTransform.Position,
            defaultTransform.Rotation
        );

        // Restore the selected camera's authored lens so dolly/exit zooming
        // from other zones can never leak into this one
        var selectedCinemachineCam = selectedCamera.GetComponent<CinemachineCamera>();
        if (selectedCinemachineCam != null)
        {
            // The lens is recorded only once, so zoom changes made later are never stored as the
            // default.
            if (!cameraLenses.ContainsKey(selectedCinemachineCam))
                cameraLenses[selectedCinemachineCam] = selectedCinemachineCam.Lens;
            selectedCinemachineCam.Lens = cameraLenses[selectedCinemachineCam];
            HQWallPhotoDisplay wallPhotoDisplay = HQWallPhotoDisplay.Instance;
            bool frameInterior = zone.indoorOnly
                && ActiveCameraView != WallView.Room
                && wallPhotoDisplay != null
                && (IsExteriorWallView(SelectedWallView)
                    ? FrameExteriorWallCamera(selectedCinemachineCam, SelectedWallView)
                    : SelectedWallView == WallView.Back
                    ? wallPhotoDisplay.FrameWallEditorCamera(selectedCinemachineCam)
                    : wallPhotoDisplay.FrameLowerSideWallCamera(
                        selectedCinemachineCam,
                        SelectedWallView == WallView.LowerLeft));
            if (frameInterior)
                defaultTransform = (selectedCamera.transform.position, selectedCamera.transform.rotation);
            // The camera's focus view is also an inventory-selection zoom: only
            // its matching wall or side wall is shown opaque, never both sides.
            if (frameInterior && IsExteriorWallView(SelectedWallView))
                zone.interiorView?.FocusWalls(zone.interiorView.walls, "Exterior walls");
            else if (frameInterior && SelectedWallView != WallView.Back)
                zone.interiorView?.FocusWalls(wallPhotoDisplay.SideWallFocusSurfaces(
                    SelectedWallView == WallView.LowerLeft),
                    SelectedWallView == WallView.LowerLeft ? "Lower left wall" : "Lower right wall");
            else
                zone.interiorView?.FocusWall(frameInterior ? wallPhotoDisplay.BackWall : null);
            // Direct HQ exterior cycling owns its own four authored camera poses.
            // Leave both the current focus and altitude unchanged while moving.
            if (!IsHQExteriorEditing)
                RestoreEditorView(selectedCamera, selectedCinemachineCam, ref defaultTransform);
            // The Front Garden camera occupies its own corridor: clear of the
            // house hull, wall-mounted flower boxes, stair rails and walkway.
            if (IsHQFrontGarden && !IsHQFieldsOverview)
            {
                FrameHQFrontCamera(selectedCinemachineCam);
                // Front Garden framing moves the camera, so the base pose is read again from the
                // moved transform.
                defaultTransform = (selectedCamera.transform.position, selectedCamera.transform.rotation);
            }
            // The room inventory keeps the standard wall view. Floor/Surface
            // furniture uses the follow framing that was used before.
            if (UsesFloorInventory && !IsHQFieldsNavigationActive)
                FrameFurnitureCamera(selectedCamera, selectedCinemachineCam, ref defaultTransform);
            // Connected exterior areas always show the entire composite yard.
            if (IsHQFieldsNavigationActive && !IsHQExteriorEditing)
            {
                FrameHQFieldsCamera(selectedCinemachineCam);
                // As with the Front Garden, the fields overview framing sets the pose used by the
                // later steps.
                defaultTransform = (selectedCamera.transform.position, selectedCamera.transform.rotation);
            }
            if (UsesDeskInventory)
                FrameSelectedDeskCamera(selectedCinemachineCam, ref defaultTransform);
            if (IsPlayerCamp)
            {
                FurnitureFreeLook = false;
                FurnitureCameraLocked = false;
                // The orbit pivot sits in front of the authored camera, at least
                // as far away as the zone's center.
                furnitureCameraDistance = Mathf.Max(2f,
                    Vector3.Distance(defaultTransform.Position, zone.zoneBounds.bounds.center));
                furnitureCameraYaw = furnitureCameraBaseYaw = defaultTransform.Rotation.eulerAngles.y;
                // Euler x is 0..360; DeltaAngle maps it to -180..180, so a pitch of 350 reads as
                // -10, which the clamp then lifts to 25.
                furnitureCameraPitch = Mathf.Clamp(
                    Mathf.DeltaAngle(0f, defaultTransform.Rotation.eulerAngles.x), 25f, 85f);
                furnitureCameraCenter = defaultTransform.Position
                    + defaultTransform.Rotation * Vector3.forward * furnitureCameraDistance;
            }

            // Store the camera's theoretical default priority for this zone
            if (!cameraPriorities.ContainsKey(selectedCinemachineCam))
                cameraPriorities[selectedCinemachineCam] = selectedCinemachineCam.Priority;

            // Start from the recorded authored priority, not the current one, so repeated
            // activations do not keep raising the value. Each other active camera on a shared
            // output channel bumps this up to one above it; for example, authored 10 against
            // active 10 and 14 gives 15.
            int activatedPriority = cameraPriorities[selectedCinemachineCam].Value;

            // Outrank every other active camera sharing this camera's output channel.
            foreach (var cinemachineCam in UnityEngine.Object.FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None))
            {
                if (cinemachineCam != selectedCinemachineCam
                    && cinemachineCam.isActiveAndEnabled
                    && (cinemachineCam.OutputChannel & selectedCinemachineCam.OutputChannel) != 0)
                    activatedPriority = Mathf.Max(activatedPriority, cinemachineCam.Priority.Value + 1);
            }

            selectedCinemachineCam.Priority = new PrioritySettings
            {
                Enabled = true,
                Value = activatedPriority
            };

            // Force Cinemachine to acquire the authored framing before free-look
            // movement begins. Otherwise its first rendered frame can use the
            // previous zone's brain state, causing a brief outside-the-house view.
            selectedCinemachineCam.PreviousStateIsValid = false;
            selectedCinemachineCam.ForceCameraPosition(
                defaultTransform.Position, defaultTransform.Rotation);
        }

        camYaw = defaultTransform.Rotation.eulerAngles.y;
        camPitch = Mathf.DeltaAngle(0f, defaultTransform.Rotation.eulerAngles.x);
        isCameraControlActive = false;
        // Cinemachine cameras are activated last, after priority and forced position are set, so
        // the first frame already uses the final pose. Any overview or desk framing steps before
        // this point have already updated defaultTransform, so yaw and pitch follow the framed
        // view and not the authored pose.
        selectedCamera.SetActive(true);
    }
    #endregion



    public GameObject EditingObject => currentObject;

    /// <summary>
    /// The current selection is a pending deck copy of this card. The deck itself is
    /// intentionally never decremented while placing.
    /// </summary>
    public int ReservedQuantity(CardID card) =>
        card != null && pendingCard == card ? 1 : 0;

    /// <summary>The held shelf object; its attachment does not depend on the option label.</summary>
    bool EditingMountedShelf =>
        currentObject != null && HQWallFurnitureFacing.IsShelf(currentObject)
        && currentObject.GetComponent<PlacedObject>().wallMounted;
    /// <summary>True when the piece being moved/rotated is a mounted picture frame.</summary>
    public bool EditingWallFrame =>
        currentObject != null && HQWallFurnitureFacing.IsFrame(currentObject)
        && currentObject.GetComponent<PlacedObject>().wallMounted;

    /// <summary>True when the piece being moved/rotated is a mounted picture.</summary>
    public bool EditingWallPicture =>
        currentObject != null && HQWallFurnitureFacing.IsPicture(currentObject)
        && currentObject.GetComponent<PlacedObject>().wallMounted;

    bool EditingMountedWallItem =>
        EditingMountedShelf || EditingWallFrame
        || (currentObject != null && HQEditorMap.IsMap(currentObject.GetComponent<PlacedObject>()?.cardID)
            && currentObject.GetComponent<PlacedObject>().wallMounted);

    /// <summary>True while a placed object is waiting for another delete
    /// press to confirm its removal.</summary>
    public bool DeleteConfirmationPending =>
        isEditorOpen && pendingDeleteObject != null && currentZone != null
        && (currentZone.placedObjects.Contains(pendingDeleteObject)
            || (GetComponent<HQWallItemSelection>()?.LoosePhotoSlot(pendingDeleteObject) ?? -1) >= 0)
        && Time.unscaledTime < deleteConfirmUntil && CardManager.Instance != null
        && (pendingDeleteCard == null
            || CardManager.Instance.CardHandsLogicScript.CurrentSelectedObject == pendingDeleteCard);

    static bool KeyHeld(Key key) => Keyboard.current != null && Keyboard.current[key].isPressed;
    static bool KeyPressed(Key key) => Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;
    static bool PadPressed(ButtonControl button) => button != null && button.wasPressedThisFrame;

    #region Update Loop
    private void Update()
    {
        // The entrance walkway is shown while editing or overviewing the HQ exterior.
        entranceWalkway.Refresh(HQWallPhotoDisplay.Instance,
            isEditorOpen && (IsHQExteriorEditing || IsHQFieldsOverview) && !CardenPauseMenu.IsPaused);
        RefreshAllEditorCardsToggle();

        if (CardenPauseMenu.IsPaused)
        {
            ResetControllerDeleteHold(true);
            return;
        }

        if (isEditorOpen && controlsHUD == null)
        {
            controlsHUD = HomeEditorControlsHUD.Create(transform,
                InventoryHandLabel != null ? InventoryHandLabel.font : null);
        }
        if (controlsHUD != null)
            controlsHUD.Refresh(isEditorOpen, isCameraControlActive);

        if (!isEditorOpen || ControlBindingSettings.IsListening)
        {
            ResetControllerDeleteHold(true);
            return;
        }

        // The menu's Cancel button has just closed the editor. Unity input events
        // are independent of gamepad polling, so the same button press must not
        // continue into this new frame and process the editor's cancellation.
        if (editorCancelConsumedFrame == Time.frameCount)
        {
            ResetControllerDeleteHold(true);
            return;
        }

        // If the zone becomes locked while the editor is open, the editor closes on the next
        // frame.
        if (!IsZoneUnlocked(currentZone))
        {
            ExitEditor();
            return;
        }

        RestoreCatalogSelection();

        if (HandleEditorFocusInput())
            return;

        // Camera and placement input wait until the hand transition finishes. Deletion also waits
        // for it.
        if (TestingHand.Instance != null && TestingHand.Instance.IsTransitioning)
            return;

        // Drop a delete confirmation whose target or card is no longer highlighted.
        if (pendingDeleteObject != null || pendingDeleteCard != null ||
            (deleteNotice != null && deleteNotice.gameObject.activeSelf))
        {
            // The confirmation expires once its time window ends, once the highlighted card
            // changes, or once the target leaves the zone.
            if (!DeleteConfirmationPending)
                CancelDeleteConfirmation();
        }

        bool deleteRequested = PollDeleteRequest();
        // While a confirmation is pending, every other editor input is skipped this frame.
        if (DeleteConfirmationPending)
        {
            if (DemoKeyboardInput.Pressed("CancelPlacement"))
                CancelDeleteConfirmation();
            else if (deleteRequested)
                DeleteHighlightedCardAndObject();
            return;
        }

        if (DemoKeyboardInput.Pressed("EditorCards"))
        {
            ToggleCatalog();
            return;
        }

        if (UsesDeskInventory)
            HandleDeskInput();
        // Movement, rotation and placement run in that order, so a placement in this frame uses
        // the pose that was just updated.
        if (isEditing && currentObject != null && PlacementInputReady)
        {
            HandleMovement();
            HandleRotation();
            HandlePlacement();
        }

        if (deleteRequested)
            DeleteHighlightedCardAndObject();

        if (DemoKeyboardInput.Pressed("ChangeArea"))
        {
            CardManager.Instance.CloseCurrentHand();
            ChangeActiveEditorZone();

            Debug.Log("Editor Call");

            TestingHand.Instance.HideInventoryLabel();
            TestingHand.Instance.inventoryLabelAnimator.SetBool("Editor", false);
            TestingHand.Instance.inventoryLabelAnimator.SetBool("InventoryLabel", false);
        }

        if (isCameraControlActive)
        {
            HandleCameraMovement();
            HandleCameraTilt();
        }
        else if (!CatalogVisible)
        {
            HandleDirectEditorCamera();
        }
    }

    private void ResetControllerDeleteHold(bool requireRelease = false)
    {
        controllerDeleteHoldStarted = -1f;
        controllerDeleteHoldCard = null;
        controllerDeleteHoldConsumed = requireRelease;
    }

    private bool PollDeleteRequest()
    {
        // Deletion needs the DeleteObject action held for one second on a
        // permanently placed object.
        InputAction action = ActionMapManager.Instance?.RuntimeActions?.FindAction(
            "HomeEditorMap/DeleteObject", false);
        if (action == null)
        {
            // Passing true means the button must be released before a later press can start a
            // hold.
            ResetControllerDeleteHold(true);
            return false;
        }

        if (!action.IsPressed())
        {
            // Releasing clears the consumed flag. This is the only path that allows the next press
            // to count.
            ResetControllerDeleteHold(false);
            return false;
        }

        // One physical press may request deletion once. The next deliberate
        // press after release is therefore required for confirmation.
        if (controllerDeleteHoldConsumed)
            return false;

        GameObject selectedCard = CatalogVisible
            ? CardManager.Instance?.CardHandsLogicScript.CurrentSelectedObject : null;
        PlacedCardLink link = selectedCard != null
            ? selectedCard.GetComponent<PlacedCardLink>() : null;
        GameObject target = link != null ? link.linkedObject
            : (CatalogVisible ? null : GetComponent<HQWallItemSelection>()?.SelectedItem);
        GameObject hold = CatalogVisible ? selectedCard : target;
        // Only objects in the zone's placed list or in a loose photo slot can be deleted. Pending
        // placements and scene objects reset the hold.
        bool permanentTarget = target != null && currentZone != null
            && (currentZone.placedObjects.Contains(target)
                || GetComponent<HQWallItemSelection>()?.LoosePhotoSlot(target) >= 0);
        if (target == null || currentZone == null || !permanentTarget)
        {
            ResetControllerDeleteHold(true);
            return false;
        }

        if (controllerDeleteHoldStarted < 0f)
        {
            controllerDeleteHoldStarted = Time.unscaledTime;
            controllerDeleteHoldCard = hold;
        }
        else if (controllerDeleteHoldCard != hold)
        {
            ResetControllerDeleteHold(true);
            return false;
        }

        // The hold is timed with unscaled time, so it takes one real second even when timeScale is
        // changed.
        if (Time.unscaledTime - controllerDeleteHoldStarted < 1f)
            return false;

        controllerDeleteHoldConsumed = true;
        return true;
    }

    private void ToggleCameraControl()
    {
        if (!isEditorOpen || currentZone == null || currentZone.editorCamera == null || IsHQExteriorEditing)
            return;

        isCameraControlActive = !isCameraControlActive;

        if (isCameraControlActive)
        {
            CardManager.Instance.CloseCurrentHand();
        }
        // Sync internal yaw/pitch from the camera's current rotation
        Vector3 currentEuler = currentZone.editorCamera.transform.eulerAngles;
        camYaw = currentEuler.y;
        // Euler x above 180 is mapped to a negative pitch, so looking up 10 reads as -10 and not
        // 350.
        camPitch = currentEuler.x > 180f ? currentEuler.x - 360f : currentEuler.x;

        Cursor.lockState = isCameraControlActive ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible   = !isCameraControlActive;

        Debug.Log($"Camera control: {(isCameraControlActive ? "ON" : "OFF")}");

        EnableEditorCameraFraming();

    }

    private void HandleCameraMovement()
    {
    if (currentZone == null || currentZone.editorCamera == null)
        return;

    Transform cam = currentZone.editorCamera.transform;

    // Camera-relative directions
    Vector3 input = Vector3.zero;

    if (DemoKeyboardInput.MovementHeld("up"))
        input += cam.forward;

    if (DemoKeyboardInput.MovementHeld("down"))
        input -= cam.forward;

    if (DemoKeyboardInput.MovementHeld("left"))
        input -= cam.right;

    if (DemoKeyboardInput.MovementHeld("right"))
        input += cam.right;

    if (DemoKeyboardInput.Held("RaiseCamera"))
        input += Vector3.up;

    if (DemoKeyboardInput.Held("LowerCamera"))
        input -= Vector3.up;

    if (Gamepad.current != null)
    {
        Vector2 pad = Gamepad.current.leftStick.ReadValue();
        input += cam.forward * pad.y + cam.right * pad.x;
    }

    // Clamping the summed input to length 1 keeps diagonal, vertical and stick input from adding
    // up past camMoveSpeed.
    Vector3 delta = Vector3.ClampMagnitude(input, 1f) * camMoveSpeed * Time.deltaTime;

    Vector3 newPos = cam.position + delta;

    // This needs a recorded default for the zone camera, which ActivateZoneCamera sets. Without
    // one, the indexer throws.
    Vector3 defaultPos = cameraDefaults[currentZone.editorCamera].Position;

    newPos.x = Mathf.Clamp(
        newPos.x,
        defaultPos.x - camMaxLeft,
        defaultPos.x + camMaxRight
    );

    newPos.y = Mathf.Clamp(
        newPos.y,
        defaultPos.y - camMaxDown,
        defaultPos.y + camMaxUp
    );

    newPos.z = Mathf.Clamp(
        newPos.z,
        defaultPos.z - camMaxBack,
        defaultPos.z + camMaxForward
    );

    cam.position = newPos;
    }

    private void HandleCameraTilt()
    {
        if (currentZone == null || currentZone.editorCamera == null)
            return;

        Vector2 mouseDelta = Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;

        // Stick input is scaled by the inverse of sensitivity here, because the sum is multiplied
        // by camLookSensitivity below. Stick turn speed therefore stays about 120 per second at
        // any sensitivity, while mouse speed still scales with it.
        if (Gamepad.current != null)
            mouseDelta += Gamepad.current.rightStick.ReadValue() * (120f * Time.deltaTime / Mathf.Max(0.01f, camLookSensitivity));

        // Bring the yaw into the default yaw's -180..180 range first, so the clamp
        // cannot break when the default is 179° but the mouse gives 181°.
        float defaultYaw = cameraDefaults[currentZone.editorCamera].Rotation.eulerAngles.y;
        // The yaw is re-expressed near defaultYaw before the delta is added. For example, a
        // default of 179 and a yaw of -179 becomes 181, so the ±camYawClamp window is not crossed
        // by wraparound.
        camYaw = defaultYaw + Mathf.DeltaAngle(defaultYaw, camYaw);

        camYaw   += mouseDelta.x * camLookSensitivity;
        camPitch -= mouseDelta.y * camLookSensitivity;

        camPitch = Mathf.Clamp(camPitch, -camPitchClamp, camPitchClamp);

        camYaw   = Mathf.Clamp(camYaw, defaultYaw - camYawClamp, defaultYaw + camYawClamp);

        currentZone.editorCamera.transform.rotation = Quaternion.Euler(camPitch, camYaw, 0f);
    }
    #endregion

    #region Hand Inventory System

    public void EnterEditor()
    {
        ZoneEditor zone = FindClosestAccessibleEditorZone(null);
        if (zone != null)
            EnterEditor(zone);
    }

    private ZoneEditor FindClosestAccessibleEditorZone(ZoneEditor preferredOnTie)
    {
        playerMovement player = playerMovement.Instance;
        if (player == null || allZones == null)
            return null;

        Vector3 playerPosition = player.transform.position;
        ZoneEditor accessibleZone = null;
        float nearestDistanceSq = float.PositiveInfinity;
        foreach (ZoneEditor candidate in allZones)
        {
            if (!CanAccessZone(candidate) || candidate.spawnPoint == null || candidate.editorCamera == null)
                continue;

            Bounds bounds = candidate.zoneBounds.bounds;
            // Measure horizontal distance only, ignoring the player's standing
            // height above the floor.
            Vector3 horizontalPlayer = playerPosition;
            // The player's height is set to the bounds' center height, so only horizontal offset
            // counts toward the distance. A player inside the bounds in XZ measures 0.
            horizontalPlayer.y = bounds.center.y;
            float distanceSq = bounds.SqrDistance(horizontalPlayer);
            // Equidistant zones go to the preferred zone; otherwise an indoor
            // zone wins, then the one with the smaller footprint.
            bool preferable = distanceSq < nearestDistanceSq - 0.0001f;
            bool tie = Mathf.Abs(distanceSq - nearestDistanceSq) <= 0.0001f;
            bool containingOverride = tie && candidate == preferredOnTie;
            // Ties are broken as follows: the preferred zone always wins. Otherwise an indoor zone
            // beats an outdoor one, then the smaller XZ footprint wins. A preferred zone already
            // held is never displaced by a tie.
            bool steadierTie = tie && accessibleZone != null && candidate != preferredOnTie
                && accessibleZone != preferredOnTie
                && (candidate.indoorOnly && !accessibleZone.indoorOnly
                    || candidate.indoorOnly == accessibleZone.indoorOnly
                        && bounds.size.x * bounds.size.z
                            < accessibleZone.zoneBounds.bounds.size.x
                                * accessibleZone.zoneBounds.bounds.size.z);
            if (preferable || containingOverride || steadierTie)
            {
                accessibleZone = candidate;
                nearestDistanceSq = distanceSq;
            }
        }
        return accessibleZone;
    }

    /// <summary>
    /// Pause-page entry for a complete field guide.
    /// </summary>
    public void EnterEditorFromFieldGuide()
    {
        TryEnterEditorFromFieldGuide(out _);
    }

    public bool TryEnterEditorFromFieldGuide(out string failure)
    {
        return TryEnterAreaFromFieldGuide(null, out failure);
    }

    /// <summary>
    /// Returns the discoverable, currently unlocked areas in stable list order.
    /// </summary>
    public ZoneEditor[] AvailableFieldGuideZones()
    {
        // The list keeps allZones order, so repeated calls list the zones in the same order.
        return allZones.FindAll(zone =>
            WorldEditorProgression.IsEditorAvailable && zone != null
            && zone.gameObject.activeInHierarchy && zone.zoneBounds != null
            && zone.spawnPoint != null && zone.editorCamera != null
            && IsZoneUnlocked(zone)).ToArray();
    }

    public bool TryEnterAreaFromFieldGuide(ZoneEditor requestedZone, out string failure)
    {
        failure = null;
        LastEntryFailure = null;
        // Returns success with no failure text when the editor is already open.
        if (isEditorOpen)
            return true;
        if (!WorldEditorProgression.IsEditorAvailable)
        {
            failure = LastEntryFailure = "Receive your field guide to unlock camp editing.";
            return false;
        }
        if (requestedZone != null
            && !Array.Exists(AvailableFieldGuideZones(), zone => zone == requestedZone))
        {
            failure = LastEntryFailure = "That editing area is not available yet.";
            return false;
        }

        // The field guide session lets the editor open without the player
        // standing in the area; it is cleared if the editor did not open.
        fieldGuidePreviewSession = true;
        try
        {
            if (requestedZone != null)
                EnterEditor(requestedZone);
            else
                EnterEditor();
            if (isEditorOpen)
                return true;
            failure = LastEntryFailure ?? "No unlocked editing area is available.";
            return false;
        }
        finally
        {
            if (!isEditorOpen)
                fieldGuidePreviewSession = false;
        }
    }

    private bool CanAccessZone(ZoneEditor zone)
    {
        if (zone == null || zone.zoneBounds == null || !zone.gameObject.activeInHierarchy
            || playerMovement.Instance == null)
            return false;
        if (!IsZoneUnlocked(zone))
            return false;
        // The connected camps may be entered from exterior selector buttons even
        // though the player may be standing inside a different (possibly disabled)
        // interior floor volume. Any HQ destination bypasses player containment.
        if (isEditorOpen && HasHQViewSelector && IsHQSelectorDestination(zone))
            return true;
        // Field guide entry remains available without walking inside the area.
        if (fieldGuidePreviewSession)
            return true;

        Bounds bounds = zone.zoneBounds.bounds;
        Vector3 p = playerMovement.Instance.transform.position;
        // Add a small tolerance around the bounds, but retain an explicit
        // per-zone height ceiling so a shared floor or outdoor volume does not
        // make every storey of one home editable at once.
        return p.x >= bounds.min.x - 3f && p.x <= bounds.max.x + 3f
            && p.z >= bounds.min.z - 3f && p.z <= bounds.max.z + 3f
            && p.y >= bounds.min.y - 3f && p.y <= bounds.min.y + zone.maxPlacementHeight + 3f;
    }
    #endregion
}
