/*
 * Decides whether a held or previewed editor item may be placed, cancels placements and other
 * editor actions, picks up placed items for re-editing, and saves and restores each zone's layout
 * as JSON. IsPlacementPreviewBlocked sends each item to the check for its inventory mode, and
 * several of those checks end in the physics query of HasPlacementOverlap. ResumeEditingObject
 * records the pick-up transform, and CancelPlacement restores it on cancel. SaveLayout writes the
 * zone's user-placed objects under a per-zone key. LoadLayout validates and instantiates every
 * saved entry before it replaces the current objects, so a single bad entry leaves the existing
 * layout untouched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Cinemachine;

public partial class HomeEditorManager : MonoBehaviour
{
    /// <summary>
    /// Returns true when obj intrudes on something it may not touch. Rugs never count as
    /// overlapping. Next come the cheaper footprint, wall-item and wall-photo checks, and any one
    /// of them decides the result. Only after that does each solid collider of obj get a
    /// world-space box query.
    /// </summary>
    bool HasPlacementOverlap(GameObject obj)
    {
        PlacedObject marker = obj.GetComponent<PlacedObject>();
        if (marker?.IsRug == true)
            return false;
        if (UsesFloorInventory && HasFloorFootprintOverlap(obj))
        {
            return true;
        }

        if (HQWallFurnitureFacing.OverlapsWallItem(obj, currentZone))
        {
            return true;
        }
        if (HQWallPhotoDisplay.Instance != null
            && HQWallPhotoDisplay.Instance.BlocksMapPlacement(obj))
        {
            return true;
        }

        // The preview may have moved this frame, so transforms are pushed to the physics scene
        // first; without this the bounds and overlap queries below could read the previous pose.
        Physics.SyncTransforms();
        foreach (Collider inspected in obj.GetComponentsInChildren<Collider>())
        {
            // Disabled and trigger colliders on the item never block.
            if (!inspected.enabled || inspected.isTrigger)
                continue;
            // In floor mode, and for surface decorations, the item's own proximity volumes are not
            // physical bodies and are skipped.
            if (UsesFloorInventory && inspected.GetComponentInParent<PlacementProximity>() != null)
                continue;
            if (IsSurfaceDecoration(obj.GetComponent<PlacedObject>()?.cardID)
                && inspected.GetComponentInParent<PlacementProximity>() != null)
                continue;

            Bounds b = inspected.bounds;
            // Shrink only enough that touching walls/shelves is allowed.
            Vector3 halfExtents =
                Vector3.Max(b.extents - Vector3.one * 0.02f, Vector3.one * 0.001f);
            // The box uses Quaternion.identity, so a rotated collider is tested by its
            // axis-aligned world bounds. The ~0 mask queries every layer. Example: extents (0.5,
            // 0.3, 0.5) shrink to (0.48, 0.28, 0.48), while a 0.01 extent would drop below zero
            // and is clamped to 0.001.
            Collider[] hits = Physics.OverlapBox(
                b.center,
                halfExtents,
                Quaternion.identity,
                ~0,
                QueryTriggerInteraction.Ignore);

            foreach (Collider other in hits)
            {
                // The item's own children and terrain never block.
                if (other.transform.IsChildOf(obj.transform) || other is TerrainCollider)
                    continue;
                // Other placed rugs are outside the floor-item occupancy model.
                if (other.GetComponentInParent<PlacedObject>()?.IsRug == true)
                    continue;
                // Zone volumes on the EditorZone layer only mark the editable area.
                if (other.gameObject.layer == LayerMask.NameToLayer("EditorZone"))
                    continue;
                // Floor items ignore the player, proximity volumes, storage interaction colliders,
                // and anything whose top is within 0.08 of the placement floor. Example: with the
                // floor at y 0, a mat topped at 0.05 is ignored, while a box topped at 0.10 is
                // tested.
                if (UsesFloorInventory
                    && (other.GetComponentInParent<playerMovement>() != null
                        || other.GetComponentInParent<PlacementProximity>() != null
                        || other.GetComponentInParent<CardStorageSurface>()
                               ?.IgnoresInteractionCollider(other) == true
                        || currentZone != null
                            && currentZone.zoneBounds != null
                            && other.bounds.max.y
                                <= PlacementBounds().min.y + 0.08f))
                {
                    continue;
                }
                // Decorations and single card-box items may be placed while overlapping the
                // player.
                if ((UsesDecorationInventory
                        || obj.GetComponent<PlacedObject>()?.cardID
                               ?.usesSingleCardBoxSlot == true)
                    && other.GetComponentInParent<playerMovement>() != null)
                {
                    continue;
                }
                // A surface decoration may sit inside a storage surface's interaction collider.
                if (IsSurfaceDecoration(obj.GetComponent<PlacedObject>()?.cardID)
                    && other.GetComponentInParent<CardStorageSurface>()
                           ?.IgnoresInteractionCollider(other) == true)
                {
                    continue;
                }
                // Non-convex colliders block on any contact; convex and primitive
                // colliders block only on a genuine penetration.
                if (!(inspected is BoxCollider || inspected is SphereCollider
                        || inspected is CapsuleCollider
                        || (inspected is MeshCollider meshCollider && meshCollider.convex)))
                {
                    return true;
                }
                // Each collider is placed at its own transform's pose. Penetrations up to 0.02
                // count as contact, the same margin as the box shrink, so an object sunk 0.015
                // into a shelf is still accepted.
                if (Physics.ComputePenetration(
                        inspected,
                        inspected.transform.position,
                        inspected.transform.rotation,
                        other,
                        other.transform.position,
                        other.transform.rotation,
                        out Vector3 direction,
                        out float distance)
                    && distance > 0.02f)
                {
                    return true;
                }
            }
        }

        // No collider of obj produced a blocking hit.
        return false;
    }

    /// <summary>
    /// Returns true when the item must not be placed here, and a missing object or zone also counts
    /// as blocked. The branches run in order and the first one that matches decides. The entrance
    /// walkway check therefore overrides every mode, and the plain zone and overlap test is only
    /// the fallback.
    /// </summary>
    public bool IsPlacementPreviewBlocked(GameObject obj)
    {
        if (obj == null || currentZone == null)
            return true;
        if (BlocksEntranceWalkway(obj))
            return true;
        // A window box is only valid in exterior wall mode, and only when it fits the current
        // camera view. Otherwise it falls through to the later checks.
        if (obj.TryGetComponent(out FlowerBoxWindowMount windowBox))
        {
            if (!UsesExteriorWallInventory || !windowBox.Fits(ActiveCameraView))
                return true;
        }
        // For the held item the wall storage preview aims where the player points. For any other
        // item it aims at the item's own bounds centre.
        if (UsesWallInventory && obj.GetComponent<CardStorageBox>() != null)
        {
            Vector3 aim = obj == currentObject
                ? wallStorageAim
                : HQWallFurnitureFacing.BoundsOf(obj).center;
            return !TryWallStoragePreview(obj, aim, out CardStoragePlacement.Preview preview)
                || !preview.valid;
        }
        // Testing a rug also snaps its pose to the ground, so this query changes the rug's
        // transform as a side effect.
        if (obj.GetComponent<PlacedObject>()?.IsRug == true)
        {
            // Rugs are horizontal floor planes, not Y-billboarded cutouts.
            obj.GetComponent<PlacedObject>().ConstrainRugToGround();
            return !IsInsideZone(obj);
        }
        // Exterior flower pots need a supporting surface under them and no overlap.
        if (IsHQExteriorEditing
            && IsExteriorFlowerPot(obj.GetComponent<PlacedObject>()?.cardID))
        {
            return !TryDecorationSupport(obj, out _, out _, null)
                || HasPlacementOverlap(obj);
        }
        // Decorations must pass their own placement test, must not overlap, and must not be
        // refused by the room's interior wall view.
        if (UsesDecorationInventory)
        {
            return !DecorationPlacementValid(obj)
                || HasPlacementOverlap(obj)
                || currentZone.interiorView != null
                && currentZone.interiorView.BlocksWallPlacement(obj, true);
        }
        // Mounted wall items are judged only by shelf fit on their saved wall view and by the
        // interior view; there is no overlap query.
        if (EditingMountedWallItem)
        {
            return !HQWallFurnitureFacing.ShelfFits(obj, obj.GetComponent<PlacedObject>().wallView)
                || currentZone.interiorView != null
                && currentZone.interiorView.BlocksWallPlacement(obj, false);
        }
        // Outside floor mode, any proximity volume that reports an overlap blocks the item. Any()
        // stops at the first true, so later volumes are not refreshed.
        if (IsInsideZone(obj)
            && (UsesFloorInventory
                || !obj.GetComponentsInChildren<PlacementProximity>()
                    .Any(proximity => proximity.RefreshOverlap())))
        {
            return HasPlacementOverlap(obj);
        }
        return true;
    }

    /// <summary>
    /// Restores an existing item to its pick-up transform, or destroys a new preview, then refunds
    /// the card reservation and clears all placement state. With nothing held it only clears state,
    /// so callers can use it as a reset before starting other work.
    /// </summary>
    internal void CancelPlacement()
    {
        HQEditorItemPopAnimation.Complete(currentObject);
        GetComponent<HQWallItemSelection>()?.CancelPhotoMove();
        focusChangedFrame = Time.frameCount;
        CancelDeleteConfirmation();
        if (currentObject != null)
        {
            if (editingExisting)
            {
                currentObject.transform.localScale = editStartScale;
                currentObject.transform.SetPositionAndRotation(editStartPosition, editStartRotation);
                HideEditorPlacementIndicators(currentObject);
            }
            else
            {
                // Destroy takes effect at the end of the frame, so the preview is deactivated
                // first to drop it from rendering and queries at once.
                currentObject.SetActive(false);
                Destroy(currentObject);
            }
        }

        // The pending card is cleared before its refund, and the stored pre-preview quantity is
        // passed back and then reset to zero.
        CardID card = pendingCard;
        pendingCard = null;
        if (card != null)
            card.RefundEditorReservation(quantityBeforePreview);
        quantityBeforePreview = 0;
        editingExisting = false;
        currentObject = null;
        isEditing = false;
    }

    /// <summary>
    /// Each cancel press undoes only the topmost layer: item menu, delete prompt, options, hand
    /// transition, catalog, photo move, free camera, then the held item. When it consumes the press
    /// it records the frame and returns true, and it returns false when there was nothing to
    /// cancel.
    /// </summary>
    public bool TryCancelEditorAction()
    {
        if (ItemActionsOpen)
        {
            itemMenu.Back();
            editorCancelConsumedFrame = Time.frameCount;
            return true;
        }
        // Same-frame confirmation dialog cancel. Do not also close the live
        // catalog or drop the held item off the same keypress.
        if (DeleteConfirmationPending)
        {
            CancelDeleteConfirmation();
            editorCancelConsumedFrame = Time.frameCount;
            return true;
        }
        if (OptionsFocused)
        {
            SetOptionsFocus(false);
            editorCancelConsumedFrame = Time.frameCount;
            return true;
        }
        // While the hand is transitioning the press is swallowed with no other effect.
        if (TestingHand.Instance != null && TestingHand.Instance.IsTransitioning)
        {
            editorCancelConsumedFrame = Time.frameCount;
            return true;
        }
        if (CatalogVisible)
        {
            CloseCatalog();
            editorCancelConsumedFrame = Time.frameCount;
            return true;
        }
        // A photo being moved has priority over normal selection.
        if (GetComponent<HQWallItemSelection>()?.CancelPhotoMove() == true)
        {
            editorCancelConsumedFrame = Time.frameCount;
            return true;
        }
        if (isCameraControlActive)
        {
            RelockCamera();
            editorCancelConsumedFrame = Time.frameCount;
            return true;
        }
        // With nothing held there is nothing to cancel, and the press is left for other handlers.
        if (!isEditing || currentObject == null)
            return false;

        CancelPlacement();
        editorCancelConsumedFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Clears both pending delete references and hides the notice. When the editor is open it
    /// relocks the camera and sets the cursor to match the pointer mode: locked and hidden for the
    /// center pointer, free and visible otherwise.
    /// </summary>
    public void CancelDeleteConfirmation()
    {
        pendingDeleteObject = pendingDeleteCard = null;
        if (deleteNotice != null)
            deleteNotice.Hide();
        focusChangedFrame = Time.frameCount;
        if (isEditorOpen)
        {
            RelockCamera();
            Cursor.lockState = CenterPointerActive
                ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !CenterPointerActive;
        }
    }

    /// <summary>
    /// Picks a placed item back up as the held object. Exterior items are resolved to their editing
    /// context first, so the guards below check the resolved object. Re-selecting the object
    /// already held does nothing.
    /// </summary>
    public void ResumeEditingObject(GameObject obj)
    {
        if (IsHQExteriorEditing && obj != null)
            obj = ResolveExteriorItemContext(obj);
        if (!isEditorOpen
            || !IsZoneUnlocked(currentZone)
            || obj == null
            || currentZone == null
            || currentObject == obj)
        {
            return;
        }

        PlacedObject marker = obj.GetComponent<PlacedObject>();
        // Only objects that are marked placed and listed in this zone can be picked up.
        if (marker == null
            || !marker.isPlaced
            || !currentZone.placedObjects.Contains(obj))
        {
            return;
        }
        if (!CanSelectFloorItem(obj))
            return;
        StabilizeEditorItems();
        // A frame that still needs a photo opens the photo picker instead of being moved. If the
        // picker cannot start, the player gets a status message.
        if (HQFramePhotoPicker.NeedsPhoto(obj))
        {
            if (!HQFramePhotoPicker.BeginForFrame(this, obj))
                SetEditorStatus("Add a photo to this frame before moving it.");
            return;
        }

        // Any previous preview is put back or destroyed, and its reservation refunded, before this
        // object is adopted.
        CancelPlacement();
        obj.GetComponent<EditorFurnitureSettling>()?.CompleteImmediately();
        CorrectLetterTablePose(obj);
        AttachTabletopContents(obj);
        // Boxes on a four-wide shelf are reparented to it so they travel with the shelf.
        // worldPositionStays keeps them where they are.
        if (obj.TryGetComponent(out CardStorageSurface shelf)
            && shelf.IsFourWideShelf)
        {
            List<CardStorageBox> shelfBoxes = new List<CardStorageBox>();
            shelf.GetShelfBoxes(shelfBoxes);
            foreach (CardStorageBox box in shelfBoxes)
            {
                if (!box.transform.IsChildOf(obj.transform))
                    box.transform.SetParent(obj.transform, true);
            }
        }
        wallSnapTarget = null;
        floorSnapTarget = null;
        currentObject = obj;
        // The start position, rotation and scales recorded here are what CancelPlacement restores
        // if the edit is abandoned.
        decorationAimHeight = obj.transform.position.y;
        editingExisting = true;
        editStartPosition = obj.transform.position;
        editStartRotation = obj.transform.rotation;
        editStartScale = obj.transform.localScale;
        editStartWorldScale = obj.transform.lossyScale;
        isEditing = true;
        placementStartFrame = Time.frameCount;
        focusChangedFrame = Time.frameCount;

        // Disable physics while dragging the item
        SetPhysicsState(obj, false);

        Transform outlineChild = obj.transform.Find("Outline");
        if (outlineChild != null)
            outlineChild.gameObject.SetActive(false);
        // Decorations hide their proximity volumes while they are held.
        if (UsesDecorationInventory)
        {
            foreach (PlacementProximity proximity
                     in obj.GetComponentsInChildren<PlacementProximity>())
            {
                proximity.gameObject.SetActive(false);
            }
        }
        if (UsesDeskInventory)
            PrepareDeskPreview(obj, true);

        CardenSfx.PlayEditorPickup();
        HQEditorItemPopAnimation.Play(obj);
    }

    /// <summary>
    /// Writes the active zone's user-placed objects as JSON under EDITOR_SAVE_ plus the zone ID,
    /// the same key LoadLayout reads. Because the held preview is cancelled first, an item being
    /// moved is saved at its pick-up pose.
    /// </summary>
    public void SaveLayout()
    {
        StabilizeEditorItems();
        if (currentZone == null)
        {
            Debug.LogWarning("SaveLayout failed: No active zone");
            return;
        }

        // Saving drops the current preview
        CancelPlacement();
        SaveAuthoredFloorFurniture();
        // Save the table and its letter as one authored arrangement.
        AttachAllTabletopContents();

        HomeEditorSaveData saveData = new HomeEditorSaveData();

        // Authored floor furniture is saved separately above, and objects with no card cannot be
        // recreated, so both are skipped.
        foreach (GameObject obj in currentZone.placedObjects)
        {
            if (obj == null || IsAuthoredFloorFurniture(obj))
                continue;

            PlacedObject pObj = obj.GetComponent<PlacedObject>();
            if (pObj == null || pObj.cardID == null)
                continue;

            PlacedObjectData d = new PlacedObjectData();
            d.cardID = pObj.cardID.idNumber;
            EditorFurnitureSettling settling = obj.GetComponent<EditorFurnitureSettling>();
            // If the object has a settling component, its saved position is written instead of the
            // live transform.
            d.position = settling != null ? settling.SavedPosition : obj.transform.position;
            d.rotation = obj.transform.eulerAngles;
            // Maps, surface decorations and storage boxes store their world scale, and other items
            // store their local scale.
            d.scale =
                HQEditorMap.IsMap(pObj.cardID) || IsSurfaceDecoration(pObj.cardID)
                || obj.GetComponent<CardStorageBox>() != null
                ? obj.transform.lossyScale : obj.transform.localScale;
            d.wallMounted = pObj.wallMounted;
            d.deskMounted = pObj.deskMounted;
            d.wallView = pObj.wallView;
            d.storageKey = obj.GetComponent<CardStorageBox>()?.saveKey;
            d.photoPath = pObj.photoPath;
            HQEditorItemTint tint = obj.GetComponent<HQEditorItemTint>();
            d.hasTint = tint != null && tint.HasTint;
            d.tint = tint != null ? tint.Tint : Color.white;
            // Every storage box inside the object, including inactive ones, records its own
            // placement.
            foreach (CardStorageBox box
                     in obj.GetComponentsInChildren<CardStorageBox>(true))
            {
                box.RememberPlacement();
            }

            saveData.placedObjects.Add(d);
        }

        string json = JsonUtility.ToJson(saveData);
        string key = "EDITOR_SAVE_" + currentZone.zoneID;
        CardenSave.SetString(key, json);
        CardenSave.RequestCheckpoint();
        Debug.Log("Saved Layout: " + key);
    }

    /// <summary>
    /// Restores a zone in two passes. First every saved entry is checked and instantiated, and then
    /// the old user-placed objects are swapped out. A failure at any point returns with the
    /// existing layout in place.
    /// </summary>
    public void LoadLayout()
    {
        if (currentZone == null)
            return;
        if (IsHQFrontGarden)
            PrepareExteriorGardenBounds();

        string key = "EDITOR_SAVE_" + currentZone.zoneID;
        // Migration runs before the key check, so a migrated layout can create the key that is
        // then loaded.
        HQEditorMap.MigrateLayout(currentZone, key);
        if (!CardenSave.HasKey(key))
            return;

        HomeEditorSaveData loaded;
        try
        {
            // Malformed JSON throws ArgumentException here, and the current layout is kept.
            loaded = JsonUtility.FromJson<HomeEditorSaveData>(CardenSave.GetString(key, ""));
        }
        catch (ArgumentException)
        {
            Debug.LogWarning("Invalid editor save; current layout preserved.");
            return;
        }
        if (loaded == null || loaded.placedObjects == null)
            return;
        // Sorting by card ID makes the restore order deterministic. It also fixes which earlier
        // clones already exist when decoration support is tested. The index pairing with restored
        // later relies on this same order.
        loaded.placedObjects = loaded.placedObjects.OrderBy(d => d.cardID).ToList();

        foreach (PlacedObjectData data in loaded.placedObjects)
        {
            CardID card = data == null ? null : CardManager.Instance.GetCardById(data.cardID);
            // Rejects the whole save on any bad entry. A zero scale means keep the prefab scale,
            // but any other scale must be finite and positive on all three axes. Wall items need
            // an indoor zone and a mounted wall view. Desk items must not also be wall mounted,
            // must be desk cards, and need a prefab whose name starts with Frame.
            if (card == null || card.editorPrefab == null
                || !IsFinite(data.position) || !IsFinite(data.rotation)
                || (data.scale != Vector3.zero
                    && (!IsFinite(data.scale) || data.scale.x <= 0
                        || data.scale.y <= 0 || data.scale.z <= 0))
                || data.wallMounted && (!currentZone.indoorOnly
                    || !IsMountedWallView(data.wallView))
                || data.deskMounted && (data.wallMounted || !IsDeskCard(card)
                    || !card.editorPrefab.name.StartsWith(
                        "Frame", StringComparison.OrdinalIgnoreCase)))
            {
                Debug.LogWarning("Invalid editor placement; current layout preserved.");
                return;
            }
        }
        // The scene is only touched after every entry has passed validation.
        CancelPlacement();
        currentZone.interiorView?.RestoreRoomObjects();
        // Instantiate and validate first.
        List<GameObject> restored = new List<GameObject>();
        foreach (PlacedObjectData data in loaded.placedObjects)
        {
            CardID card = CardManager.Instance.GetCardById(data.cardID);
            GameObject clone = Instantiate(card.editorPrefab, data.position,
                                           Quaternion.Euler(data.rotation));
            PlacedObject restoredMarker = clone.GetComponent<PlacedObject>();
            if (restoredMarker == null)
                restoredMarker = clone.AddComponent<PlacedObject>();
            // Set the semantic category before wall/rug normalization reads it.
            restoredMarker.cardID = card;
            restoredMarker.wallMounted = data.wallMounted;
            restoredMarker.wallView = data.wallView;
            restoredMarker.deskMounted = data.deskMounted;
            // A zero saved scale leaves the prefab's instantiated scale as it is.
            if (data.scale != Vector3.zero)
            {
                // Cards that use a single card box slot keep their prefab scale.
                clone.transform.localScale = card.usesSingleCardBoxSlot
                    ? card.editorPrefab.transform.localScale
                    : data.scale;
            }
            CorrectLetterTablePose(clone);
            if (restoredMarker.IsRug)
            {
                clone.transform.rotation = CardPreviewRotation(
                    card, clone.transform.rotation);
                SeatRugOnZoneFloor(clone);
            }
            if (IsExteriorGroundCard(card))
                EditorBushGrounding.Prepare(clone);
            if (data.deskMounted)
                HQDeskFrame.Prepare(clone, Quaternion.identity, false);
            // A wall flag on a card that cannot hang on walls is treated as a floor placement.
            bool wallMounted = data.wallMounted && IsWallHangableCard(card);
            bool storageBox = IsStorageBoxCard(card);
            // Storage boxes and decorations resting on a supporting surface keep
            // their saved position and skip the zone clamp and fit check.
            bool savedStoragePushReady = storageBox
                || IsSurfaceDecoration(card)
                    && TryDecorationSupport(clone, out var saveSurface,
                                            out var saveTop, restored)
                    && Mathf.Abs(saveTop.y - clone.transform.position.y) < 0.08f;
            if (wallMounted)
                HQWallFurnitureFacing.Align(clone, data.wallView, false);
            else if (!savedStoragePushReady)
                ClampObjectToZone(clone);
            // One object that cannot fit fails the whole restore.
            bool blocked = !savedStoragePushReady
                && (wallMounted
                    ? !HQWallFurnitureFacing.ShelfFits(clone, data.wallView)
                    : !IsInsideZone(clone));
            // Rollback destroys this clone and every clone made so far in this load.
            if (blocked)
            {
                clone.SetActive(false);
                Destroy(clone);
                foreach (GameObject created in restored)
                {
                    created.SetActive(false);
                    Destroy(created);
                }
                Debug.LogWarning(
                    "Saved object cannot fit this zone; current layout preserved.");
                return;
            }
            restored.Add(clone);
        }

        // Authored furniture is kept aside and put back at the front of the rebuilt list.
        GameObject[] authored = currentZone.placedObjects
            .Where(IsAuthoredFloorFurniture).ToArray();
        // Replace the user-placed objects only after every saved entry
        // has validated.
        foreach (GameObject old in currentZone.placedObjects.ToList())
        {
            if (old == null || IsAuthoredFloorFurniture(old))
                continue;
            // Boxes nested below an old object's direct children are moved to the first restored
            // object with the same card before the old object is destroyed. If there is no match,
            // the box is detached to the scene root.
            CardStorageBox[] contained = old.GetComponentsInChildren<CardStorageBox>(true)
                .Where(box => box.transform.parent != old.transform).ToArray();
            if (contained.Length > 0)
            {
                PlacedObject oldIdentity = old.GetComponent<PlacedObject>();
                GameObject parent = restored.Find(
                    candidate => candidate.GetComponent<PlacedObject>()?.cardID
                                 == oldIdentity?.cardID);
                foreach (CardStorageBox box in contained)
                {
                    Transform replacement = parent != null ? parent.transform : null;
                    if (replacement != null
                        && box.transform.parent != old.transform)
                    {
                        // Preserve the relative child chain (for example a
                        // cubby's internal column → drawer → storage box). A
                        // direct-parent lookup would wrongly promote a box that
                        // automatic containment had correctly nested inside a
                        // drawer or another storage box.
                        Stack<string> relative = new Stack<string>();
                        for (Transform cursor = box.transform.parent;
                             cursor != null && cursor != old.transform;
                             cursor = cursor.parent)
                        {
                            relative.Push(cursor.name);
                        }
                        replacement = replacement.Find(string.Join("/", relative))
                                      ?? replacement;
                    }
                    box.transform.SetParent(replacement, true);
                }
            }
            // Physics defaults cached for the old bodies are dropped along with them.
            foreach (Rigidbody body in old.GetComponentsInChildren<Rigidbody>(true))
                physicsDefaults.Remove(body);
            old.SetActive(false);
            Destroy(old);
        }
        currentZone.placedObjects.Clear();
        currentZone.placedObjects.AddRange(authored);
        // restored[i] was built from loaded.placedObjects[i], so the same index pairs each clone
        // with its data.
        for (int i = 0; i < loaded.placedObjects.Count; i++)
        {
            PlacedObjectData data = loaded.placedObjects[i];
            CardID card = CardManager.Instance.GetCardById(data.cardID);
            GameObject clone = restored[i];
            clone.GetComponent<CardStorageBox>()?.RestoreEditorIdentity(data.storageKey);
            HQEditorItemTint.Apply(clone, data.hasTint, data.tint);
            // Restoring a container is arrangement state. Do not let plate/letter
            // reward proximity count the same golden letter as newly collected.
            LootPickup.SuppressRewards(clone);

            PlacedObject marker = clone.GetComponent<PlacedObject>();
            if (marker == null)
                marker = clone.AddComponent<PlacedObject>();
            marker.cardID = card;
            marker.isPlaced = true;
            if (!string.IsNullOrEmpty(data.photoPath)
                && HQWallFurnitureFacing.IsFrame(clone))
            {
                (clone.TryGetComponent(out HQFramePhoto framePhoto) ? framePhoto : clone.AddComponent<HQFramePhoto>())
                    .SetPhoto(data.photoPath);
            }
            SetPhysicsState(clone, false);
            HideEditorPlacementIndicators(clone);

            currentZone.placedObjects.Add(clone);
        }

        // The card manager is given the same list instance, not a copy.
        CardManager.Instance.placedObjects = currentZone.placedObjects;
        // Reattach decorations after every surface exists.
        foreach (GameObject obj in currentZone.placedObjects)
            ReattachDecoration(obj);
        AttachAllTabletopContents();
        ReattachWallStorageBoxes();
        RebuildPlacedCounts();
        RecoverUnsupportedAccessories();
    }

    /// <summary>
    /// Authored furniture is registered first, so that LoadLayout's authored-furniture filter
    /// recognises it.
    /// </summary>
    void Start()
    {
        RegisterAuthoredFloorFurniture();
        // Outlines must never outlive an editor session.
        foreach (ZoneEditor zone in allZones)
        {
            if (zone != null && zone.Outline != null)
                zone.Outline.SetActive(false);
        }
        // The first zone becomes active so that the camera defaults and layouts below start from a
        // known zone.
        if (allZones != null && allZones.Count > 0)
            SetActiveZone(allZones[0]);

        // Cache camera defaults while the editor is in its freshly-loaded state.
        foreach (ZoneEditor zone in allZones)
        {
            if (zone != null && zone.editorCamera != null)
            {
                cameraDefaults[zone.editorCamera] = (
                    zone.editorCamera.transform.position,
                    zone.editorCamera.transform.rotation
                );
            }
        }

        // LoadLayout only works on the current zone, so each zone is made active in turn. The zone
        // that was active before the loop is restored afterwards.
        var activeZone = currentZone;
        foreach (var zone in allZones)
        {
            if (zone == null) continue;

            SetActiveZone(zone);
            LoadLayout();
        }

        if (activeZone != null)
            SetActiveZone(activeZone);
    }


    /// <summary>
    /// With the catalog open, the target is the object linked to the selected card; otherwise it is
    /// the wall selection. The card is passed only when it is linked.
    /// </summary>
    void DeleteHighlightedCardAndObject()
    {
        if (!isEditorOpen || !IsZoneUnlocked(currentZone))
            return;

        var logic = CardManager.Instance.CardHandsLogicScript;
        GameObject selectedCard = CatalogVisible
            ? logic.CurrentSelectedObject : null;
        PlacedCardLink link = selectedCard != null
            ? selectedCard.GetComponent<PlacedCardLink>() : null;
        GameObject target = link != null
            ? link.linkedObject : GetComponent<HQWallItemSelection>()?.SelectedItem;
        RequestEditorRemoval(target, link != null ? selectedCard : null);
    }

    /// <summary>
    /// Same target rule as the delete action: the catalog card's linked object when the catalog is
    /// visible, otherwise the wall selection. It is null when neither exists.
    /// </summary>
    public GameObject SelectedRemovalTarget
    {
        get
        {
            if (!CatalogVisible)
                return GetComponent<HQWallItemSelection>()?.SelectedItem;
            GameObject selected = CardManager.Instance?.CardHandsLogicScript?.CurrentSelectedObject;
            return selected == null ? null
                : selected.GetComponent<PlacedCardLink>()?.linkedObject;
        }
    }

    // UI entry point for the confirmation.
    public void RequestSelectedRemoval()
    {
        // The selected catalog card goes with the request only while the catalog is visible.
        GameObject card = CatalogVisible
            ? CardManager.Instance?.CardHandsLogicScript?.CurrentSelectedObject : null;
        RequestEditorRemoval(SelectedRemovalTarget, card);
    }
}
