/*
 * Removes placed items back into the card hand, opens and closes the home editor session, switches
 * the active zone, and provides the bounds and clamping math used while placing items. Removal
 * takes two calls: the first call arms a confirmation note, and a later call on a later frame for
 * the same object carries out the removal. EnterEditor picks and activates a zone, loads the
 * layout, freezes physics on every zone's placed items, and switches the HUD, hand and input map
 * into editor mode. ExitEditor saves the layout, clears undo history, restores camera priorities
 * and physics, and gives back the movement and look flags saved on entry. Shared state includes
 * isEditorOpen, currentZone, allZones, physicsDefaults and cameraDefaults, and CardManager's
 * placedObjects is pointed at the active zone's list.
 */
using Unity.Cinemachine;
using System.Collections.Generic;
using UnityEngine;

public partial class HomeEditorManager : MonoBehaviour
{
    /// <summary>
    /// Each guard at the top returns without changing any state: the editor must be open, the zone
    /// unlocked, the object non-null and no item may be carried in currentObject.
    /// </summary>
    void RequestEditorRemoval(GameObject obj, GameObject card)
    {
        if( !isEditorOpen || !IsZoneUnlocked(currentZone) || obj == null
            || currentObject != null )
        {
            return;
        }
        // Loose photos have their own removal path, and when it handles the object none of the
        // floor-item checks below run.
        if( RequestLoosePhotoRemoval( obj ) ) return;
        // Only objects listed in the current zone's placedObjects can be removed through this
        // path.
        if(!currentZone.placedObjects.Contains(obj)) return;
        if( !CanSelectFloorItem( obj ) ) return;
        if( IsMoveOnlyFurniture( obj ) )
        {
            CancelDeleteConfirmation();
            SetEditorStatus("Move only — this room furnishing cannot be removed.");
            return;
        }
        bool isTabletop = obj.TryGetComponent<CardStorageSurface>(out var removedStorage)
            && removedStorage.IsTabletop;
        EditorCommand tableRemovalCommand = null;
        // The table removal command is built before confirmation, so a failure cancels the note
        // with nothing removed. The same command object is applied and pushed later in this call.
        if( isTabletop && !PrepareTableRemoval( obj, out tableRemovalCommand ) )
        {
            CancelDeleteConfirmation();
            return;
        }
        CardID cardID = obj.GetComponent<PlacedObject>()?.cardID;
        if(cardID == null)
        {
            CancelDeleteConfirmation();
            SetEditorStatus("This item has no matching return card. Nothing was removed.");
            return;
        }
        // Removing the item adds one card to the hand, so that card must be able to take a
        // quantity of 1 before anything changes.
        if(cardID != null && !cardID.CanAcceptQuantity(1))
        {
            CancelDeleteConfirmation();
            SetEditorStatus("Make room for the returned card before removing it.");
            return;
        }
        // Storage that still holds items blocks removal. Tabletops skip this check because their
        // accessories are removed with them.
        if( !isTabletop && CardStorageSurface.BlocksMoving( obj ) )
        {
            SetEditorStatus("Remove the shelf contents first.");
            CancelDeleteConfirmation();
            return;
        }
        CardStorageBox storedBox = obj.GetComponent<CardStorageBox>();
        if(storedBox != null && storedBox.UsedSlots > 0)
        {
            SetEditorStatus("Empty the card box before removing it.");
            CancelDeleteConfirmation();
            Debug.Log("Empty the cardbox before deleting it; stored cards have been preserved.");
            CardenSfx.PlayEditorDenied();
            return;
        }
        // A first request, or a request for a different object, only arms the confirmation note
        // and returns. The second call for the same object falls through to the actual removal.
        if(!DeleteConfirmationPending || pendingDeleteObject != obj)
        {
            pendingDeleteObject = obj;
            pendingDeleteCard = card;
            // The stored frame stops the input that armed the note from also confirming it on the
            // same frame. For example, if the note is armed on frame 100, a repeat call on frame
            // 100 returns at the frame check, and a call on frame 101 proceeds.
            deleteRequestedFrame = Time.frameCount;
            deleteConfirmUntil = float.PositiveInfinity;
            if(deleteNotice == null)
            {
                deleteNotice = HomeEditorDeleteNotice.Create(transform);
            }
            PlacedObject placedDetails = obj.GetComponent<PlacedObject>();
            // The note shows the card name when the object has one and falls back to the object
            // name otherwise. The third argument is true when no hand card object was passed in.
            deleteNotice.Show(placedDetails != null && placedDetails.cardID != null
                ? placedDetails.cardID.cardName : obj.name,
                card == null, cardID != null, ConfirmEditorRemoval,
                CancelDeleteConfirmation, isTabletop);
            // Camera control is ended and the cursor freed so the buttons on the note can be
            // clicked.
            RelockCamera();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SetEditorStatus("Return this item to your hand? Confirm or Cancel on the note.");
            CardenUiSfx.Denied();
            return;
        }
        if(Time.frameCount <= deleteRequestedFrame) return;
        // Pending state is cleared before any removal step runs, so the note closes even if a
        // later step returns early.
        CancelDeleteConfirmation();
        if(isTabletop)
        {
            // If applying the command fails, nothing is pushed to undo and the layout is not
            // saved.
            if( !ApplyTableRemoval( tableRemovalCommand, false ) ) return;
            PushEditorCommand( tableRemovalCommand );
            CardenSfx.PlayEditorRemove();
            SaveLayout();
            // Reopening the catalog on its current tab refreshes it after the card counts have
            // changed.
            if(CatalogVisible) OpenCatalog(CatalogTab);
            SetEditorStatus("Table and tabletop accessories returned to cards. Undo restores them together.");
            return;
        }
        // Authored floor furniture is only deactivated and marked unplaced. This branch leaves it
        // in CardManager's list and in every zone list.
        if(IsAuthoredFloorFurniture(obj))
        {
            // Deletion is recorded while the object is still active and marked as placed.
            RecordEditorDeletion(obj);
            PlacedObject authoredPlaced = obj.GetComponent<PlacedObject>();
            authoredPlaced.isPlaced = false;
            obj.SetActive(false);
            if(authoredPlaced.cardID != null)
            {
                CardManager.Instance.RemovePlacedCount(authoredPlaced.cardID.idNumber, 1);
                // The placed count drops by one and the hand quantity rises by one, which moves a
                // single card from the room back to the hand.
                authoredPlaced.cardID.SetQuantity(authoredPlaced.cardID.quantity + 1);
            }
            CardenSfx.PlayEditorRemove();
            SaveLayout();
            SetEditorStatus(authoredPlaced.cardID != null ? authoredPlaced.cardID.cardName + " returned to your cards. Undo is available in Options." : "Crafting table removed. Undo is available in Options.");
            return;
        }
        // SetActiveZone makes this the same list object as the active zone's placedObjects, so
        // this removal and the zone loop below usually affect one list.
        if(CardManager.Instance.placedObjects.Contains(obj))
            CardManager.Instance.placedObjects.Remove(obj);

        PlacedObject placed = obj.GetComponent<PlacedObject>();
        if(placed != null && placed.cardID != null)
        {
            int cardIdNumber = placed.cardID.idNumber;
            CardManager.Instance.RemovePlacedCount(cardIdNumber, 1);
        }

        // The object is removed from every zone, because the same object can be listed in more
        // than one zone.
        foreach(ZoneEditor z in allZones)
        {
            if(z != null) z.placedObjects.Remove(obj);
        }

        if(currentObject == obj)
        {
            currentObject = null;
            isEditing = false;
            pendingCard = null;
            editingExisting = false;
        }

        RecordEditorDeletion(obj);

        if(placed.cardID != null)
        {
            placed.cardID.SetQuantity(placed.cardID.quantity + 1);
        }

        placed.isPlaced = false;
        obj.SetActive(false);
        CardenSfx.PlayEditorRemove();
        // The hand card object passed in is destroyed, and the hand's child array is rebuilt so it
        // stops referring to that card.
        if(card != null) Destroy(card);
        CardManager.Instance.CardHandsLogicScript.UpdateChildObjectsArray();
        SaveLayout();
        SetEditorStatus("Item returned to your hand. Undo is available in Options.");
    }

    /// <summary>
    /// Freezing saves each rigidbody's original isKinematic and useGravity once, and later freezes
    /// do not overwrite that saved state. Unfreezing restores only bodies that have a saved entry
    /// and then removes the entry.
    /// </summary>
    void SetPhysicsState(GameObject obj, bool enabled)
    {
        PlacedObject placed=obj.GetComponent<PlacedObject>();
        // Rugs, and any object whose PlacedObject is marked placed, are always frozen. As a
        // result, enabling physics only restores bodies on unplaced, non-rug objects.
        if(placed!=null && placed.IsRug) enabled=false;
        if(obj.TryGetComponent(out PlacedObject diskPlaced)&&diskPlaced.isPlaced) enabled=false;
        // Passing true includes rigidbodies on inactive children as well.
        foreach(Rigidbody rb in obj.GetComponentsInChildren<Rigidbody>(true))
        {
            if(!enabled)
            {
                if(!physicsDefaults.ContainsKey(rb))
                    physicsDefaults[rb] = (rb.isKinematic,rb.useGravity);
                rb.isKinematic = true;
                rb.useGravity = false;
            }
            else if(physicsDefaults.TryGetValue(rb,out var state))
            {
                rb.isKinematic = state.Item1;
                rb.useGravity = state.Item2;
                physicsDefaults.Remove(rb);
            }
        }
    }

    /// <summary>
    /// Player-facing refusals store a message in LastEntryFailure. An invalid zone, or an editor
    /// that is already open, returns without setting a message.
    /// </summary>
    public void EnterEditor(ZoneEditor zone)
    {
        // Authored floor furniture is registered before the zone search and before the layout
        // loads.
        RegisterAuthoredFloorFurniture();
        // Outside a Field Guide preview, edit the closest accessible zone.
        if(!fieldGuidePreviewSession)
        {
            ZoneEditor nearby=FindClosestAccessibleEditorZone(zone);
            if(nearby!=null) zone=nearby;
        }
        if( !CanAccessZone( zone ) ) return;
        if(zone == null || zone.zoneBounds == null || zone.spawnPoint == null ||
           zone.editorCamera == null) return;
        if(systemManager.Instance != null && (systemManager.Instance.isCameraOpen ||
            systemManager.Instance.mapOpen))
        {
            LastEntryFailure="Close the camera or map before editing.";
            return;
        }
        if(DialogueManager.Instance!=null && DialogueManager.Instance.IsDialogueRunning())
        {
            LastEntryFailure="Finish your conversation before editing.";
            return;
        }
        if(isEditorOpen) return;
        if(CardManager.Instance == null || TestingHand.Instance == null || ActionMapManager.Instance == null || HUDLogic.Instance == null || InventoryHandLabel == null)
        {
            LastEntryFailure="Editor is still loading. Try again in a moment.";
            Debug.LogWarning("Home Editor cannot open until the card hand and HUD are ready.", this);
            return;
        }
        if(systemManager.Instance != null && systemManager.Instance.IsFieldGuideOpen)
            systemManager.Instance.ToggleFieldGuide();

        hqFieldsModeActive = IsHQFieldZone(zone);
        // The zone ID "LeftZone" maps to view index 1, "HQRight" maps to 2, and any other ID maps
        // to 0.
        hqFieldsViewIndex = zone.zoneID == "LeftZone" ? 1 : zone.zoneID == "HQRight" ? 2 : 0;
        // The movement and look flags are saved so ExitEditor can restore them instead of forcing
        // them on.
        previousCanMove = playerMovement.Instance.CanMove;
        previousCanLook = playerMovement.Instance.CanLook;
        // Entering the wall photo display's interior resets the category, wall view and camera
        // flags. The exception is a Field Guide preview that already chose the Desk category.
        if(zone == HQWallPhotoDisplay.Instance?.interior)
        {
            bool previewingDesk = fieldGuidePreviewSession
                && InventoryCategory == FurnitureCategory.Desk;
            if(!previewingDesk)
            {
                InventoryCategory = FurnitureCategory.All;
                SelectedWallView = WallView.Back;
                cameraViewOverride = true;
                FurnitureFreeLook = false;
                FurnitureCameraLocked = false;
            }
        }
        // SetActiveZone runs while isEditorOpen is still false, so it skips the lock check and the
        // category reset and leaves the outline off. The outline is switched on a few lines below.
        SetActiveZone(zone);

        // The first position and rotation seen for each editor camera are stored as its default,
        // and later entries never overwrite them.
        foreach(ZoneEditor z in allZones)
        {
            if(z == null || z.editorCamera == null) continue;
            if(!cameraDefaults.ContainsKey(z.editorCamera))
                cameraDefaults[z.editorCamera] = (z.editorCamera.transform.position,
                    z.editorCamera.transform.rotation);
        }

        ActivateZoneCamera(zone);
        isEditorOpen = true;
        OptionsFocused = false;
        if(GetComponent<HQWallItemSelection>() == null)
            gameObject.AddComponent<HQWallItemSelection>();
        if(zone.interiorView != null) zone.interiorView.SetEditing(true);
        LastEntryFailure=null;
        HUDLogic.Instance.SetEditorWidgetBarHidden(true);
        // Editor mode, not raw room selection, is what reveals walk guides.
        if(zone.Outline != null) zone.Outline.SetActive(true);
        // The layout is loaded only after the active zone and camera are set, and wall-facing
        // furniture is aligned to match it.
        LoadLayout();
        HQWallFurnitureFacing.AlignPlaced(this);

        // Physics is frozen on placed items in every zone, not just the active one.
        foreach(ZoneEditor z in allZones)
        {
            if(z == null) continue;
            foreach(GameObject obj in z.placedObjects)
                if(obj != null) SetPhysicsState(obj, false);
        }
        playerMovement.Instance.CanMove = false;
        playerMovement.Instance.CanLook = false;
        // Both branches close the catalog first. Wall inventory then selects the first shelf,
        // while other inventories refresh the item list.
        if(UsesWallInventory)
        {
            CloseCatalog();
            GetComponent<HQWallItemSelection>()?.SelectFirstShelf();
        }
        else
        {
            CloseCatalog();
            GetComponent<HQWallItemSelection>()?.RefreshItems();
        }
        HUDLogic.Instance.MoveLeftSideHUD(true);
        HUDLogic.Instance.MoveBottomSideHUD(true);
        callWidgetEditorState();
        if(!UsesWallInventory) TestingHand.Instance.ShowInventoryLabel();
        TestingHand.Instance.inventoryLabelAnimator.SetBool("Editor", true);
        InventoryHandLabel.text = "EDITOR HAND";
        if(pictureFrameHUD != null) pictureFrameHUD.SetActive(false);
        ActionMapManager.Instance?.HomeEditorMapActive();
    }

    /// <summary>
    /// A null zone is ignored.
    /// </summary>
    public void SetActiveZone(ZoneEditor zone)
    {
        if(zone == null) return;
        // While the editor is open, a locked zone cannot become active. While it is closed, any
        // zone can.
        if(isEditorOpen && !IsZoneUnlocked(zone)) return;
        // Zones that are not indoorOnly get an interior view, reusing an existing component when
        // one is present.
        if(zone.interiorView == null && !zone.indoorOnly)
            zone.interiorView = zone.TryGetComponent(out HQInteriorEditorView existingView) ? existingView : zone.gameObject.AddComponent<HQInteriorEditorView>();
        foreach(ZoneEditor z in allZones) if(z != null && z.Outline != null) z.Outline.SetActive(false);
        // Switching to a different zone inside an open editor resets the category and drops the
        // camera view override.
        if(isEditorOpen && currentZone != zone)
        {
            InventoryCategory = FurnitureCategory.All;
            cameraViewOverride = false;
        }
        if(currentZone != zone && currentZone != null && currentZone.interiorView != null)
            currentZone.interiorView.SetEditing(false);
        currentZone = zone;
        if(isEditorOpen && zone.interiorView != null) zone.interiorView.SetEditing(true);
        // IndexOf returns -1 for a zone missing from allZones, and Mathf.Max turns that into index
        // 0.
        currentZoneIndex = Mathf.Max(0, allZones.IndexOf(zone));
        EditorSpawnPoint = zone.spawnPoint;
        if(zone.editorCamera != null && !cameraDefaults.ContainsKey(zone.editorCamera))
            cameraDefaults[zone.editorCamera] = (zone.editorCamera.transform.position, zone.editorCamera.transform.rotation);
        if(currentZone.Outline != null) currentZone.Outline.SetActive(isEditorOpen);
        // CardManager now holds the same list object as the zone, so additions or removals through
        // either one show up in both.
        if(CardManager.Instance != null) CardManager.Instance.placedObjects = zone.placedObjects;
    }

    /// <summary>
    /// This only acts while camera control is active: it ends camera control and shows and unlocks
    /// the cursor.
    /// </summary>
    public void RelockCamera()
    {
        if (!isCameraControlActive) return;
        isCameraControlActive = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void callWidgetEditorState()
    {
        HUDLogic.Instance.currentWidgetHUD = HUDLogic.WidgetHUDState.HomeEditor;
        HUDLogic.Instance.widgetBarUpdate();
        Debug.Log("Calling Widget Bar 1");
    }

    /// <summary>
    /// Calling this when the editor is not open does nothing. Item actions and placement are ended
    /// before the layout is saved.
    /// </summary>
    public void ExitEditor()
    {
        if(!isEditorOpen) return;

        CloseItemActions();
        CancelPlacement();
        SaveLayout();

        // Editor Undo only spans one open session. Leaving the Home is a save
        // boundary: items stay and the next edit starts from a clean history.
        ClearEditorHistory();
        editorViews.Clear();
        editorViewOrigins.Clear();

        OptionsFocused = false;

        isEditorOpen = false;
        hqFieldsModeActive = false;
        hqFieldsViewIndex = 0;
        FurnitureFreeLook = false;
        FurnitureCameraLocked = false;
        InventoryCategory = FurnitureCategory.All;
        cameraViewOverride = false;
        foreach(ZoneEditor interiorZone in allZones)
        {
            if(interiorZone != null && interiorZone.interiorView != null)
                interiorZone.interiorView.SetEditing(false);
        }
        HUDLogic hud = HUDLogic.Instance;
        if(hud != null) hud.SetEditorWidgetBarHidden(false);
        fieldGuidePreviewSession = false;
        isCameraControlActive = false;

        // Camera priorities are restored from cameraPriorities for each zone, and physics is
        // re-enabled on every zone's items.
        foreach(ZoneEditor z in allZones)
        {
            if(z == null) continue;
            if(z.Outline != null) z.Outline.SetActive(false);
            if(z.editorCamera != null)
            {
                z.editorCamera.SetActive(false);
                CinemachineCamera cam = z.editorCamera.GetComponent<CinemachineCamera>();
                if(cam != null && cameraPriorities.TryGetValue(cam, out PrioritySettings p))
                    cam.Priority = p;
            }
            // Placed items and rugs still stay frozen here, because SetPhysicsState forces enabled
            // to false for them.
            foreach(GameObject obj in z.placedObjects)
                if(obj != null) SetPhysicsState(obj, true);
        }

        if(CardManager.Instance != null) CardManager.Instance.spawnHand = 0;
        TestingHand testingHand = TestingHand.Instance;
        if(testingHand != null && testingHand.isActiveAndEnabled)
        {
            testingHand.CloseUtilityHandFinal();
            if(testingHand.inventoryLabelAnimator != null)
                testingHand.inventoryLabelAnimator.SetBool("Editor", false);
        }
        if(hud != null && hud.isActiveAndEnabled)
        {
            hud.MoveLeftSideHUD(false);
            hud.MoveBottomSideHUD(false);
            hud.currentWidgetHUD = HUDLogic.WidgetHUDState.Default;
            hud.widgetBarUpdate();
        }
        if(pictureFrameHUD != null) pictureFrameHUD.SetActive(false);
        EnableCameraFraming();
        if(ActionMapManager.Instance != null && ActionMapManager.Instance.isActiveAndEnabled) ActionMapManager.Instance.EnableDefaultMap();
        if(playerMovement.Instance != null)
        {
            playerMovement.Instance.CanMove = previousCanMove;
            playerMovement.Instance.CanLook = previousCanLook;
        }
        // The cursor is always locked and hidden on exit, whatever its state was before the editor
        // opened.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    public void editorCameraView()
    {
    }

    /// <summary>
    /// An open editor is closed properly here, so movement, look and the cursor are restored.
    /// Interior views are switched off even when the editor was already closed.
    /// </summary>
    void OnDisable()
    {
        entranceWalkway.Dispose();
        if(deskSlotRoot!=null) deskSlotRoot.SetActive(false);
        if(isEditorOpen) ExitEditor();
        foreach(ZoneEditor z in allZones) if(z != null && z.interiorView != null) z.interiorView.SetEditing(false);
    }

    /// <summary>
    /// This works through the static Instance rather than this object, and does nothing when no
    /// zones exist.
    /// </summary>
    public void ShowFirstZone()
    {
        HomeEditorManager manager=Instance;
        if(manager==null||manager.allZones.Count==0) return;
        manager.SetActiveZone(manager.allZones[0]);
    }

    /// <summary>
    /// Pop animations are finished on the carried object and on the current zone's items so that
    /// each one sits at its final transform.
    /// </summary>
    void StabilizeEditorItems()
    {
        HQEditorItemPopAnimation.Complete(currentObject);
        if(currentZone==null) return;
        foreach(GameObject item in currentZone.placedObjects)
            HQEditorItemPopAnimation.Complete(item);
    }

    /// <summary>
    /// Only direct children are checked, and their names must match exactly.
    /// </summary>
    static void HideEditorPlacementIndicators(GameObject item)
    {
        foreach(Transform child in item.transform)
            if(child.name=="Outline" || child.name=="Placement indicator")
                child.gameObject.SetActive(false);
    }

    /// <summary>
    /// This returns true only when no component is NaN or infinite.
    /// </summary>
    static bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.x)&&!float.IsInfinity(value.x)&&
            !float.IsNaN(value.y)&&!float.IsInfinity(value.y)&&
            !float.IsNaN(value.z)&&!float.IsInfinity(value.z);
    }

    /// <summary>
    /// The rug's ground height is bound so that its bottom sits 0.006 above the highest floor
    /// surface under its centre. The call does nothing for non-rugs or for zones without bounds.
    /// </summary>
    void SeatRugOnZoneFloor(GameObject obj)
    {
        PlacedObject placed=obj.GetComponent<PlacedObject>();
        if(placed?.IsRug!=true || currentZone?.zoneBounds==null) return;

        Bounds zoneBounds=PlacementBounds();
        // The starting floor height comes from PlacementBounds and already includes the zone's
        // minPlacementHeight.
        float floorTop=zoneBounds.min.y;
        Bounds footprint=HQWallFurnitureFacing.BoundsOf(obj);
        HQWallPhotoDisplay displayOwner=HQWallPhotoDisplay.Instance;

        // Inside the display's interior, meshes on hq3 that look like floor slabs can raise the
        // floor. A mesh counts when it is at most 0.75 tall, its top is within 0.75 above the
        // floor, it covers at least half the zone's width and depth, and the rug's centre lies
        // over it.
        if(currentZone==displayOwner?.interior && displayOwner.hq3!=null)
        {
            foreach(MeshRenderer renderer in displayOwner.hq3.GetComponentsInChildren<MeshRenderer>())
            {
                if(!renderer.enabled||renderer.GetComponentInParent<PlacedObject>()!=null)
                    continue;
                Bounds b=renderer.bounds;
                if(b.size.y>0.75f||b.max.y<zoneBounds.min.y||b.max.y>zoneBounds.min.y+0.75f
                   ||b.size.x<zoneBounds.size.x*0.5f||b.size.z<zoneBounds.size.z*0.5f)
                    continue;
                if(footprint.center.x<b.min.x||footprint.center.x>b.max.x
                   ||footprint.center.z<b.min.z||footprint.center.z>b.max.z)
                    continue;
                // Example: with the rug at y 1.0, a footprint bottom of 0.98 and a slab top at
                // 0.5, the bound ground height is 1.0 + (0.506 - 0.98) = 0.526.
                floorTop=Mathf.Max(floorTop,b.max.y);
            }
        }

        // Lift by ~6mm so the rug sits just above the floor surface.
        placed.BindRugGroundHeight(obj.transform.position.y
            + (floorTop+0.006f-footprint.min.y));
    }

    /// <summary>
    /// SyncTransforms makes collider bounds reflect transform changes made this frame. Authored
    /// furniture and rugs use their own bounds. Other objects use the union of their enabled,
    /// non-trigger colliders, and an object with no such collider gets zero-size bounds at its
    /// position.
    /// </summary>
    Bounds ObjectBounds(GameObject obj)
    {
        Physics.SyncTransforms();
        if(IsAuthoredFloorFurniture(obj)) return AuthoredFloorBounds(obj);
        if(obj.GetComponent<PlacedObject>()?.IsRug==true)
            return HQWallFurnitureFacing.BoundsOf(obj);
        Bounds bounds = new Bounds(obj.transform.position, Vector3.zero);
        bool hasBounds = false;
        foreach(Collider collider in obj.GetComponentsInChildren<Collider>())
        {
            if(!collider.enabled || collider.isTrigger) continue;
            // Placement helper colliders do not count toward the item's footprint.
            if((UsesFloorInventory || IsSurfaceDecoration(obj.GetComponent<PlacedObject>()?.cardID)) && collider.GetComponentInParent<PlacementProximity>()!=null)
                continue;
            if(!hasBounds) { bounds=collider.bounds; hasBounds=true; }
            else bounds.Encapsulate(collider.bounds);
        }
        return bounds;
    }

    /// <summary>
    /// The x and z extents come straight from the zone bounds, while y runs from floor plus
    /// minPlacementHeight to floor plus maxPlacementHeight. For example, a floor at 0 with heights
    /// 0 and 2.5 allows y from 0 to 2.5.
    /// </summary>
    Bounds PlacementBounds()
    {
        Bounds bounds=currentZone.zoneBounds.bounds;
        float floorY=bounds.min.y;
        Vector3 allowedMin=bounds.min;
        Vector3 allowedMax=bounds.max;
        allowedMin.y=floorY+currentZone.minPlacementHeight;
        allowedMax.y=floorY+currentZone.maxPlacementHeight;
        bounds.SetMinMax(allowedMin,allowedMax);
        return bounds;
    }

    bool IsInsideZone(GameObject obj)
    {
        if(currentZone == null || currentZone.zoneBounds == null) return false;
        if(TryExteriorGroundStrip(obj, out _, out bool exteriorAllowed) && !exteriorAllowed) return false;
        Bounds zoneBounds = PlacementBounds();
        // Expand adds half its amount to each side, which gives a 0.001 tolerance per face for
        // rounding.
        zoneBounds.Expand(0.002f);
        Bounds itemBounds = ObjectBounds(obj);
        // Front garden items whose floor footprint overlaps the interior zone are rejected.
        if(IsHQFrontGarden && HQWallPhotoDisplay.Instance?.interior?.zoneBounds
           && FloorFootprintsOverlap(itemBounds, HQWallPhotoDisplay.Instance.interior.zoneBounds.bounds))
            return false;
        // Floor items only need to fit within the zone horizontally.
        if(UsesFloorInventory)
            return itemBounds.min.x >= zoneBounds.min.x
                && itemBounds.max.x <= zoneBounds.max.x
                && itemBounds.min.z >= zoneBounds.min.z
                && itemBounds.max.z <= zoneBounds.max.z;
        // Items that are not floor items must fit on all three axes, which is checked through both
        // bounds corners.
        return zoneBounds.Contains(itemBounds.min) && zoneBounds.Contains(itemBounds.max);
    }

    /// <summary>
    /// The allowed range for the pivot is shifted by the pivot's offset from the bounds. Example:
    /// with a zone spanning x 0 to 10, item bounds from 2 to 4 and a pivot at 3, the range is 1 to
    /// 9, which keeps the bounds between 0 and 10.
    /// </summary>
    void ClampObjectToZone(GameObject target=null)
    {
        GameObject obj = target != null ? target : currentObject;
        if(obj == null || currentZone == null || currentZone.zoneBounds == null) return;

        Bounds itemBounds=ObjectBounds(obj);
        Bounds zoneBounds=PlacementBounds();
        Vector3 position=obj.transform.position;
        Vector3 min=zoneBounds.min+(position-itemBounds.min);
        Vector3 max=zoneBounds.max-(itemBounds.max-position);
        // An axis on which the footprint is larger than the room stays unclamped.
        if(min.x<=max.x) position.x=Mathf.Clamp(position.x,min.x,max.x);
        // Height is left unclamped for floor inventory and for rugs.
        if(!UsesFloorInventory
           && obj.GetComponent<PlacedObject>()?.IsRug!=true
           && min.y<=max.y) position.y=Mathf.Clamp(position.y,min.y,max.y);
        if(min.z<=max.z) position.z=Mathf.Clamp(position.z,min.z,max.z);

        // Floor snapping applies only to the carried item, and the snapped result is stored in
        // floorSnapAppliedPosition.
        if(UsesFloorInventory && obj==currentObject)
        {
            Vector3 center=currentZone.zoneBounds.bounds.center;
            position=SnapFloorPosition(position,center,min,max);
            // Keep the raw snap position inside the clamped range.
            if(floorSnapTarget==obj)
            {
                if(min.x<=max.x)
                    floorSnapRawPosition.x=Mathf.Clamp(floorSnapRawPosition.x,min.x,max.x);
                if(min.z<=max.z)
                    floorSnapRawPosition.z=Mathf.Clamp(floorSnapRawPosition.z,min.z,max.z);
            }
            floorSnapAppliedPosition=position;
        }
        obj.transform.position=position;
        // The exterior ground correction is added after clamping, so it can move the item outside
        // the clamped range.
        if(TryExteriorGroundStrip(obj, out Vector3 groundCorrection, out _))
            obj.transform.position += groundCorrection;
    }

    /// <summary>
    /// Every card's placedCount is reset to zero, and then each distinct placed object adds one to
    /// its card.
    /// </summary>
    void RebuildPlacedCounts()
    {
        foreach(CardID id in CardManager.Instance.cardIDs) if(id != null) id.placedCount = 0;
        // Multiple zones may intentionally contain the same authored furnishings.
        // De-dupe per object so placedCount reflects physical items, not lists.
        HashSet<GameObject> countedObjects=new HashSet<GameObject>();
        foreach(ZoneEditor z in allZones)
        {
            if(z == null) continue;
            foreach(GameObject obj in z.placedObjects)
            {
                // HashSet.Add returns false for an object that has already been counted, so it is
                // skipped.
                if(obj==null || !countedObjects.Add(obj)) continue;
                PlacedObject placed = obj.GetComponent<PlacedObject>();
                if(placed != null && placed.isPlaced && placed.cardID != null)
                    placed.cardID.placedCount++;
            }
        }
    }

}
