using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Linq;
using TMPro;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Unity.Cinemachine;
#if UNITY_EDITOR
using UnityEditor;
#endif

public partial class HomeEditorManager : MonoBehaviour
{
    private static bool NonPointerConfirmPressed()
    {
        InputAction confirm = ActionMapManager.Instance?.RuntimeActions?.FindAction("HomeEditorMap/PlaceObject", false);
        return confirm != null && confirm.controls
            .OfType<ButtonControl>()
            .Any(button => !(button.device is Mouse) && button.wasPressedThisFrame);
    }

    public static Vector2 NavigationInput()
    {
        HomeEditorManager editor = Instance;
        InputAction navigation = ActionMapManager.Instance?.RuntimeActions?.FindAction("HomeEditorMap/Navigate", false);
        if (editor != null && editor.isEditorOpen)
        {
            // Reading a disabled generated action can lazily create from the
            // stale managed asset and bypass ActionMapManager's binding filters.
            if (navigation == null || !navigation.enabled) return Vector2.zero;
            Vector2 raw = Vector2.ClampMagnitude(navigation.ReadValue<Vector2>(), 1f);
            return navigation.activeControl?.device is Gamepad ? PrecisionStick(raw) : raw;
        }

        Vector2 movement = Gamepad.current != null ? Gamepad.current.leftStick.ReadValue() + Gamepad.current.dpad.ReadValue() : Vector2.zero;
        movement += new Vector2(
            (DemoKeyboardInput.MovementHeld("right") ? 1f : 0f) - (DemoKeyboardInput.MovementHeld("left") ? 1f : 0f),
            (DemoKeyboardInput.MovementHeld("up") ? 1f : 0f) - (DemoKeyboardInput.MovementHeld("down") ? 1f : 0f));
        if (Keyboard.current != null)
        {
            movement += new Vector2(
                (KeyHeld(Key.RightArrow) ? 1f : 0f) - (KeyHeld(Key.LeftArrow) ? 1f : 0f),
                (KeyHeld(Key.UpArrow) ? 1f : 0f) - (KeyHeld(Key.DownArrow) ? 1f : 0f));
        }
        return Vector2.ClampMagnitude(movement, 1f);
    }

    private void RememberEditorView()
    {
        if (UsesDeskInventory || UsesWallInventory || UsesFloorInventory) return;
        CinemachineCamera cam = currentZone != null && currentZone.editorCamera != null ? currentZone.editorCamera.GetComponent<CinemachineCamera>() : null;
        if (!isEditorOpen || cam == null) return;
        editorViews[(currentZone, ActiveCameraView)] = (cam.transform.position, cam.transform.rotation, cam.Lens);
    }

    private void RestoreEditorView(
        GameObject selected,
        CinemachineCamera cam,
        ref (Vector3 position, Quaternion rotation) pose)
    {
        // Editing must preserve the camera exactly as the current view left
        // it. Moving from a shelf to the room and back must not reopen a
        // stale amount of scroll zoom.
        if (UsesWallInventory || UsesFloorInventory) return;
        if (!editorViewOrigins.ContainsKey((currentZone, ActiveCameraView)))
        {
            editorViewOrigins[(currentZone, ActiveCameraView)] = pose.position;
        }
        if (!editorViews.TryGetValue((currentZone, ActiveCameraView), out (Vector3 position, Quaternion rotation, LensSettings lens) saved)) return;
        selected.transform.SetPositionAndRotation(saved.position, saved.rotation);
        cam.Lens = ApplyEditorZoom(saved.lens, 0f, UsesWallInventory);
        pose = (saved.position, saved.rotation);
    }

    public static LensSettings ApplyEditorZoom(LensSettings lens, float scroll, bool wallView)
    {
        if (lens.Orthographic)
            lens.OrthographicSize = Mathf.Clamp(lens.OrthographicSize - scroll * 0.4f, 1.5f, wallView ? 6f : 20f);
        else
            lens.FieldOfView = Mathf.Clamp(lens.FieldOfView - scroll * 3f, wallView ? 25f : 20f, wallView ? 55f : 85f);
        return lens;
    }

    private void HandleDirectEditorCamera()
    {
        if (CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening)
        {
            return;
        }

        if (UsesDeskInventory && !CenterPointerActive) return;
        if (currentZone == null || currentZone.editorCamera == null ||
            HQInteriorEditorView.PointerOverControls) return;
        CinemachineCamera cam = currentZone.editorCamera.GetComponent<CinemachineCamera>();
        if (cam == null) return;

        // The Carden exterior is also indoor-only. Do not route it through
        // the walkable interior's fixed-wall controller or its HQ wall limits.
        if (SupportsFreeEditorCamera)
        {
            HandleFurnitureCamera();
            return;
        }

        if (UsesWallInventory)
        {
            float wallScroll = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            if (Mathf.Abs(wallScroll) > 10f) wallScroll /= 120f;
            if (Focus == EditorFocus.Browse && Gamepad.current != null)
                wallScroll += (Gamepad.current.rightTrigger.ReadValue() - Gamepad.current.leftTrigger.ReadValue()) * Time.deltaTime * 8f;
            HandleWallPictureResize(wallScroll);
            return;
        }

        if (IsHQExteriorEditing) return;

        Vector2 look = Gamepad.current != null ? PrecisionStick(Gamepad.current.rightStick.ReadValue()) * (camMoveSpeed * Time.deltaTime) : Vector2.zero;
        if (CenterPointerActive)
        {
            look += (ActionMapManager.Instance?.RuntimeActions?
                .FindAction("HomeEditorMap/PointerDelta", false)?
                .ReadValue<Vector2>() ?? Vector2.zero) * 0.008f;
        }
        else if (Mouse.current != null && Mouse.current.middleButton.isPressed)
        {
            look -= Mouse.current.delta.ReadValue() * 0.008f;
        }

        Transform camT = cam.transform;
        Vector3 offset = (camT.right * look.x + camT.up * look.y) * PrecisionMultiplier;
        if (offset.sqrMagnitude > 0f)
        {
            Vector3 center = editorViewOrigins.TryGetValue((currentZone, ActiveCameraView), out Vector3 origin) ? origin : camT.position;
            camT.position = center + Vector3.ClampMagnitude(camT.position + offset - center, 8f);
        }

        float scroll = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
        if (Mathf.Abs(scroll) > 10f) scroll /= 120f;
        if (Focus == EditorFocus.Browse && Gamepad.current != null)
            scroll += (Gamepad.current.rightTrigger.ReadValue() - Gamepad.current.leftTrigger.ReadValue()) * Time.deltaTime * 8f;
        if (UsesWallInventory)
        {
            HandleWallPictureResize(scroll);
        }
        else if (!UsesDeskInventory)
            cam.Lens = ApplyEditorZoom(cam.Lens, scroll, false);

        cam.ForceCameraPosition(camT.position, camT.rotation);
        RememberEditorView();
    }

    private void HandleWallPictureResize(float scroll)
    {
        if (!WorldInputReady && !PlacementInputReady) return;
        // While the field guide is open, its own ScrollRect and keyboard scrolling must retain
        // exclusive ownership of these wheel and D-pad reads.
        if (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible) return;
        HQWallItemSelection wall = GetComponent<HQWallItemSelection>();
        bool movingLoosePicture = EditingObject == null
            && wall != null && (wall.IsMovingPhoto || wall.HasSelectedPhoto);
        if (movingLoosePicture && wall.IsMovingPhoto)
            scroll += ((DemoKeyboardInput.Held("RaiseObject") ? 1f : 0f)
                - (DemoKeyboardInput.Held("LowerObject") ? 1f : 0f)) * Time.unscaledDeltaTime * 8f;
        if (Mathf.Abs(scroll) < 0.0001f) return;
        // Logarithmic stepping keeps large paintings responsive without making
        // small objects jump to a fixed size at the minimum clamp.
        float factor = Mathf.Exp(scroll * 0.12f * PrecisionMultiplier);
        if (movingLoosePicture)
        {
            // Apply every resize tick to the held photo.
            wall.ResizePhoto(factor);
            return;
        }

        GameObject target = EditingObject != null ? EditingObject : wall?.SelectedItem;
        if (!HQWallFurnitureFacing.IsPicture(target)
            || !target.GetComponent<PlacedObject>().wallMounted) return;
        if (Focus == EditorFocus.Browse) ResumeEditingObject(target);
        if (EditingObject == target) HQWallFurnitureFacing.ResizeFrame(target, factor);
    }

    public int UndoCount => undoCommands.Count;
    public int RedoCount => redoCommands.Count;

    public void RecordPhotoEdit(HQWallPhotoDisplay wall, int slot,
        HQWallPhotoDisplay.PhotoEditState before,
        HQWallPhotoDisplay.PhotoEditState after)
    {
        // Only commit a transform when its confirmation or cancellation is
        // itself completed. Texture-load events in the middle of an open
        // confirmation must not erase the original undo snapshot.
        if (!isEditorOpen || wall == null || wall.interior != currentZone) return;
        if (before.Matches(after)
            || (before.path != after.path && !string.IsNullOrEmpty(after.path))) return;
        PushEditorCommand(new EditorCommand { zone = currentZone, photoWall = wall, photoSlot = slot, photoBefore = before, photoAfter = after });
    }

    private void RecordEditorPlacement(Vector3 landing)
    {
        EditorPose after = new EditorPose(currentObject) { position = landing };
        EditorPose before = new EditorPose(currentObject) { position = editStartPosition, rotation = editStartRotation,
            // Counter-mounted decorations edit local scale because their
            // world scale includes the exact inter-surface conversion. A
            // desk or fresh placement still stores its inventory world scale.
            scale = IsSurfaceDecoration(currentObject.GetComponent<PlacedObject>()?.cardID) || currentObject.GetComponent<CardStorageBox>() != null ? editStartWorldScale : editStartScale };
        PushEditorCommand(new EditorCommand { obj = currentObject, zone = currentZone, card = currentObject.GetComponent<PlacedObject>().cardID, before = before, after = after,
            beforePresent = editingExisting, afterPresent = true, stockDelta = pendingCard != null ? -1 : 0 });
    }

    private void RecordEditorDeletion(GameObject obj)
    {
        // Undo preserves the already-popped item. Finalize its scale before
        // cloning the pose and before the object becomes inactive.
        HQEditorItemPopAnimation.Complete(obj);
        obj.GetComponent<EditorFurnitureSettling>()?.CompleteImmediately();
        PushEditorCommand(new EditorCommand { obj = obj, zone = currentZone, card = obj.GetComponent<PlacedObject>().cardID,
            before = new EditorPose(obj), after = new EditorPose(obj), beforePresent = true, afterPresent = false,
            stockDelta = obj.GetComponent<PlacedObject>().cardID != null ? 1 : 0 });
    }

    private void PushEditorCommand(EditorCommand command)
    {
        redoCommands.Clear();
        undoCommands.Add(command);
        if (command.obj != null) historyObjects.Add(command.obj);
        if (command.tableGroup != null)
        {
            foreach (EditorCommand item in command.tableGroup) historyObjects.Add(item.obj);
        }
        // Bound long-session memory. Old undone furniture is destroyed later.
        if (undoCommands.Count > 30) undoCommands.RemoveAt(0);
        CleanupHistoryObjects();
    }

    private void CleanupHistoryObjects()
    {
        GameObject[] objects = historyObjects.ToArray();
        foreach (GameObject obj in objects)
        {
            if (obj != null && (undoCommands.Any(c => c.obj == obj
                || c.tableGroup != null && c.tableGroup.Any(e => e.obj == obj))
                || redoCommands.Any(c => c.obj == obj
                    || c.tableGroup != null && c.tableGroup.Any(e => e.obj == obj))))
                continue;
            // Furniture authored as active in the scene is layout data, not a
            // disposable creation or deletion record.
            if (obj != null && !obj.activeSelf && !IsAuthoredFloorFurniture(obj)) Destroy(obj);
            historyObjects.Remove(obj);
        }
    }

    private void ClearEditorHistory()
    {
        // Undo state is tied to the object bindings in the open editor scene.
        // Discard it on every close so cameras, zones and temporary objects
        // from one editor visit cannot be reused by the next one.
        undoCommands.Clear();
        redoCommands.Clear();
        CleanupHistoryObjects();
    }

    public bool UndoEditorAction()
    {
        return ApplyEditorHistory(undoCommands, redoCommands, false);
    }

    public bool RedoEditorAction()
    {
        return ApplyEditorHistory(redoCommands, undoCommands, true);
    }

    private bool ApplyEditorHistory(List<EditorCommand> source, List<EditorCommand> destination, bool redo)
    {
        StabilizeEditorItems();
        if (DeleteConfirmationPending) return false;
        bool movingPhoto = currentObject != null
            || GetComponent<HQWallItemSelection>()?.IsMovingPhoto == true;
        if (!isEditorOpen || movingPhoto || source.Count == 0
            || (TestingHand.Instance != null && TestingHand.Instance.IsTransitioning))
        {
            SetEditorStatus(movingPhoto
                ? "Finish or cancel the moving item first."
                : "No action available.");
            return false;
        }
        EditorCommand c = source[source.Count - 1];
        if (c.zone != currentZone) { return false; }
        if (c.photoWall != null)
        {
            if (!c.photoWall.TryApplyPhotoHistory(c.photoSlot,
                redo ? c.photoBefore : c.photoAfter,
                redo ? c.photoAfter : c.photoBefore))
            {
                SetEditorStatus("Photo changed or that position is blocked. History was preserved.");
                return false;
            }
            source.RemoveAt(source.Count - 1);
            destination.Add(c);
            SetEditorStatus(redo ? "Redone." : "Undone.");
            return true;
        }
        if (c.obj == null || c.zone != currentZone) { return false; }

        if (c.tintOnly)
        {
            (redo ? c.after : c.before).ApplyTint(c.obj);
            source.RemoveAt(source.Count - 1);
            destination.Add(c);
            SaveLayout();
            SetEditorStatus(redo ? "Colour redone." : "Colour undone.");
            return true;
        }

        if (c.tableGroup != null)
        {
            if (!ApplyTableRemoval(c, !redo)) return false;
            source.RemoveAt(source.Count - 1);
            destination.Add(c);
            SaveLayout();
            if (CatalogVisible) OpenCatalog(CatalogTab);
            SetEditorStatus(redo ? "Table and accessories returned to cards." : "Table and accessories restored.");
            return true;
        }

        if (c.beforePresent != c.afterPresent
            && (CardStorageSurface.BlocksMoving(c.obj)
                || (c.obj.GetComponent<CardStorageBox>() is CardStorageBox storage && storage.UsedSlots > 0)))
        {
            SetEditorStatus("Remove stored items before undoing or redoing this furniture.");
            return false;
        }

        int delta = redo ? c.stockDelta : -c.stockDelta;
        if ((delta < 0 && c.card.quantity < -delta) || (delta > 0 && !c.card.CanAcceptQuantity(delta)))
        {
            SetEditorStatus("Inventory quantity prevents this action.");
            return false;
        }

        bool wantPresent = redo ? c.afterPresent : c.beforePresent;
        if (!wantPresent && TableHasContents(c.obj))
        {
            SetEditorStatus("Remove tabletop items in desk editing first. History was preserved.");
            return false;
        }
        EditorPose targetPose = redo ? c.after : c.before;
        // The transform belongs to the main object. Complete and temporarily
        // synchronise contents so cancel restores an actual legal position.
        c.obj.GetComponent<EditorFurnitureSettling>()?.CompleteImmediately();
        AttachTabletopContents(c.obj);
        EditorPose current = new EditorPose(c.obj);
        bool wasActive = c.obj.activeSelf;
        targetPose.Apply(c.obj);
        c.obj.SetActive(wantPresent);
        if (wantPresent && (HasPlacementOverlap(c.obj)
            || (currentZone.interiorView != null && currentZone.interiorView.BlocksWallPlacement(c.obj, true))))
        {
            current.Apply(c.obj);
            c.obj.SetActive(wasActive);
            SetEditorStatus("That position is now blocked. History was preserved.");
            return false;
        }
        c.obj.GetComponent<PlacedObject>().isPlaced = wantPresent;
        bool wasPlaced = currentZone.placedObjects.Contains(c.obj);
        if (IsAuthoredFloorFurniture(c.obj))
        {
            if (!wasPlaced) currentZone.placedObjects.Add(c.obj);
            if (c.card != null && c.beforePresent != c.afterPresent)
            {
                if (wantPresent) CardManager.Instance.AddPlacedCount(c.card.idNumber, 1);
                else CardManager.Instance.RemovePlacedCount(c.card.idNumber, 1);
            }
        }
        else
        {
            if (wantPresent && !wasPlaced)
            {
                currentZone.placedObjects.Add(c.obj);
                CardManager.Instance.AddPlacedCount(c.card.idNumber, 1);
            }
            if (!wantPresent && wasPlaced)
            {
                currentZone.placedObjects.Remove(c.obj);
                CardManager.Instance.RemovePlacedCount(c.card.idNumber, 1);
            }
        }
        if (wantPresent) SetPhysicsState(c.obj, false);
        if (wantPresent) ReattachDecoration(c.obj);
        if (wantPresent && c.obj.GetComponent<CardStorageBox>() != null) ReattachWallStorageBoxes();
        if (delta != 0) c.card.SetQuantity(c.card.quantity + delta);

        source.RemoveAt(source.Count - 1);
        destination.Add(c);
        SaveLayout();
        if (CatalogVisible) OpenCatalog(CatalogTab);
        SetEditorStatus(redo ? "Redone." : "Undone.");
        return true;
    }

    public bool ItemActionsOpen => isEditorOpen
        && itemMenuTarget != null && itemMenu != null
        && itemMenu.gameObject.activeSelf;

    private bool CanColourItem(GameObject target)
    {
        return target != null
            && !HQEditorMap.IsMap(target.GetComponent<PlacedObject>()?.cardID)
            && !(GetComponent<HQWallItemSelection>()?.LoosePhotoSlot(target) >= 0);
    }

    private void OpenItemActions(GameObject target)
    {
        if (target == null || !WorldInputReady
            || currentObject != null) return;
        if (IsHQExteriorEditing)
        {
            // The exterior free view's own click ray already reduced a child
            // to its placed root. Preserve that context; walking a fixed HQ
            // wall from the current camera can select the wrong shelf/slot.
            target = ResolveExteriorItemContext(target);
            if (target == null) return;
        }
        if (itemMenu == null) itemMenu = HomeEditorItemMenu.Create(transform);
        itemMenuTarget = target;
        itemMenu.Show(target.GetComponent<PlacedObject>()?.cardID?.cardName ?? target.name,
            CanColourItem(target), delegate(Color colour) { ApplyItemColour(target, colour); },
            delegate { CloseItemActions(); RequestEditorRemoval(target, null); }, CloseItemActions);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }

    private void CloseItemActions()
    {
        itemMenuTarget = null; itemMenu?.Hide();
        // Ignore the same-frame Menu release Unity catches after Confirm.
        focusChangedFrame = Time.frameCount;
        // ConsumeMenu has already suspended map actions. Restore pointer UX
        // explicitly; that path does not run OnDisable.
        Cursor.lockState = CenterPointerActive ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !CenterPointerActive;
    }

    private void ApplyItemColour(GameObject target, Color colour)
    {
        if (!CanColourItem(target) || !target.activeInHierarchy
            || currentZone == null || !currentZone.placedObjects.Contains(target))
        {
            CloseItemActions();
            return;
        }
        EditorPose before = new EditorPose(target);
        HQEditorItemTint tint = target.GetComponent<HQEditorItemTint>();
        if (tint != null && tint.HasTint && tint.Tint == colour)
        {
            CloseItemActions(); return;
        }
        HQEditorItemTint.Apply(target, true, colour);
        PushEditorCommand(new EditorCommand { obj = target, zone = currentZone, card = target.GetComponent<PlacedObject>()?.cardID,
            before = before, after = new EditorPose(target), beforePresent = true, afterPresent = true, tintOnly = true });
        CloseItemActions();
        SaveLayout();
        SetEditorStatus("Colour saved. Undo is available in Options.");
    }
    public WallView SelectedWallView { get; private set; } = WallView.Room;
    public WallView ActiveCameraView
    {
        get
        {
            if (InventoryCategory == FurnitureCategory.Decorations || InventoryCategory == FurnitureCategory.Desk)
                return WallView.Room;
            // Walking HQ uses default inventory to enter Room mode first.
            // The wall toolbar may still be on its initial Left entry.
            if (!cameraViewOverride && InventoryCategory == FurnitureCategory.All)
                return WallView.Room;
            return SelectedWallView;
        }
    }
    public bool UsesWallInventory { get { return currentZone != null && currentZone.indoorOnly && ActiveCameraView != WallView.Room; } }
    public bool UsesDeskInventory { get { return currentZone != null && currentZone.indoorOnly && InventoryCategory == FurnitureCategory.Desk; } }
    public bool UsesDecorationInventory { get { return currentZone != null && currentZone.indoorOnly && (InventoryCategory == FurnitureCategory.Decorations || InventoryCategory == FurnitureCategory.Desk); } }
    public bool UsesFloorInventory { get { return currentZone != null && (currentZone.indoorOnly || (IsHQFieldsNavigationActive && !IsHQExteriorEditing)) && !UsesWallInventory && !UsesDecorationInventory; } }
    public FurnitureCategory InventoryCategory { get; private set; } = FurnitureCategory.All;

    public void SetWallView(WallView view)
    {
        // Left/Right editing and exterior wall editing use interior
        // Cinemachine cameras. A cached fixed exterior shot from an earlier
        // wall selection must not force those cameras on. Genuine room edits
        // still select the free HQ camera.
        exteriorFramedCamera = null;
        if (IsExteriorWallView(view)) ExteriorEditingWall = view;
        if (UsesDecorationInventory)
        {
            if (isEditorOpen) CancelPlacement();
            InventoryCategory = FurnitureCategory.All;
        }
        if (isEditorOpen && currentZone != null && currentZone.indoorOnly && view != ActiveCameraView)
            CancelPlacement();
        // Remember the previous framing before the new
        // wall camera is activated.
        RememberEditorView();
        bool preserveView = UsesWallInventory;
        SelectedWallView = view;
        // Turning to a wall must mean more than changing the inventory
        // filter. Return the first-person HQ interior camera to its
        // wall-framing state and clear any previous furniture-focus lock.
        FurnitureFreeLook = false;
        FurnitureCameraLocked = false;
        cameraViewOverride = true;
        if (isEditorOpen && currentZone != null && currentZone.indoorOnly)
        {
            ActivateZoneCamera(currentZone);
            HQWallFurnitureFacing.AlignPlaced(this);
            if (UsesWallInventory)
            {
                // A shelf camera always makes Item the useful destination.
                // Walking inventory uses a full-screen item grid; force its
                // invisible modal state closed so confirm/cancel/reopen work.
                CloseCatalog();
                GetComponent<HQWallItemSelection>()?.SelectFirstShelf();
            }
        }
        // After leaving a wall camera while the inventory is open, reopen
        // its inventory category for editing.
        if (isEditorOpen && !UsesWallInventory && preserveView != UsesWallInventory
            && TestingHand.Instance != null
            && TestingHand.Instance.CurrentState == TestingHand.HandState.InventoryOpen)
        {
            OpenCatalog(CatalogTab);
        }
    }
}
