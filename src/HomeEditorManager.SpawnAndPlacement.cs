/*
 * Spawns catalog cards as editor previews, moves and rotates the active preview each frame,
 * commits it to the current zone, and switches between editor zones. TrySpawnByID checks editor
 * state, zone unlock and card rules, then instantiates the prefab at the spawn point, clamped to
 * the zone's XZ bounds. It consumes one unit of card quantity and sets the shared currentObject,
 * pendingCard and isEditing fields. HandleMovement, HandleRotation and HandlePlacement then act on
 * that shared currentObject, branching on the active inventory mode or mount type. PlaceObject
 * runs a chain of validity checks before it records the placement, clears the preview state and
 * saves the layout. SwitchEditorZone cancels any preview and saves the old zone's layout before it
 * activates the new zone and loads that zone's layout.
 */
using UnityEngine;

public partial class HomeEditorManager : MonoBehaviour
{
    /// <summary>
    /// Maps the zone to a progression area and asks WorldEditorProgression whether that area is
    /// unlocked. A null zone or null bounds counts as locked.
    /// </summary>
    public bool IsZoneUnlocked(ZoneEditor zone)
    {
        if (zone == null || zone.zoneBounds == null)
        {
            return false;
        }

        // The three fixed areas are recognised by bounds collider, editor camera or zone ID, and
        // any one match is enough. They are checked in the order Home, HQLeft, HQRight, and a zone
        // matching none falls back to its own editArea. The camera comparisons are guarded so a
        // null camera field cannot match a zone whose editorCamera is also null.
        WorldEditorArea area =
            zone.zoneBounds == PlayerBaseColliderBounds
            || (PlayerBaseEditorCam != null && zone.editorCamera == PlayerBaseEditorCam)
            || zone.zoneID == "PlayerBaseEditorZone"
                ? WorldEditorArea.Home
                : zone.zoneBounds == LeftHQColliderBounds
                || (HQEditorCamLeft != null && zone.editorCamera == HQEditorCamLeft)
                || zone.zoneID == "LeftZone"
                    ? WorldEditorArea.HQLeft
                    : zone.zoneBounds == RightHQColliderBounds
                        || (HQEditorCamRight != null && zone.editorCamera == HQEditorCamRight)
                        || zone.zoneID == "HQRight"
                            ? WorldEditorArea.HQRight
                            : zone.editArea;
        return WorldEditorProgression.IsAreaUnlocked(area);
    }
    /// <summary>
    /// Decides whether a card may be placed in the current editing context. The exclusion checks
    /// run first, so a mailbox, window planter or exterior wall item outside its mode is rejected
    /// before the exterior shortcut or the general rules can allow it.
    /// </summary>
    public bool IsCardAllowedInCurrentZone(CardID card)
    {
        if (card == null) return false;
        // Mailboxes use a separate exterior area and can never appear by accident in the rest of the editor.
        if (IsHQMailboxCard(card) && !IsHQExteriorEditing && !IsHQFieldsNavigationActive)
        {
            return false;
        }

        // Window planters need exterior editing and a wall side that FlowerBoxWindowMount accepts
        // for ExteriorEditingWall.
        if (card.editorGroup == CardID.EditorGroup.WindowPlanters
            && (!IsHQExteriorEditing || !FlowerBoxWindowMount.AllowsSide(ExteriorEditingWall)))
        {
            return false;
        }

        if (card.editorGroup == CardID.EditorGroup.ExteriorWallItems && !IsHQExteriorEditing)
        {
            return false;
        }

        // During exterior editing, any exterior editor card is allowed here without the
        // editor-rule or indoor checks below.
        if (IsHQExteriorEditing && IsExteriorEditorCard(card))
        {
            return true;
        }

        // Cards typed as Editor need placement rules and, when a zone is active, must accept its
        // indoor flag. Other cards are refused only when the zone is indoor-only and the card
        // cannot go indoors. With no current zone, both branches allow the card, apart from the
        // rules check for Editor cards.
        return card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.Editor)
            ? card.HasEditorPlacementRules && (currentZone == null || card.AllowsEditorEnvironment(currentZone.indoorOnly))
            : currentZone == null || !currentZone.indoorOnly || card.canPlaceIndoors;
    }

    /// <summary>
    /// Discards the result of TrySpawnByID.
    /// </summary>
    public void SpawnByID(int id)
    {
        TrySpawnByID(id);
    }

    /// <summary>
    /// Returns true when a preview for this card exists afterwards, including when the same card
    /// was already being previewed. Returns false without spawning when any gate fails.
    /// </summary>
    public bool TrySpawnByID(int id)
    {
        // A pending delete confirmation, a locked or missing zone, or a missing card manager or
        // spawn point stops spawning silently, with no denied sound.
        if (!isEditorOpen || DeleteConfirmationPending
            || !IsZoneUnlocked(currentZone)
            || currentZone == null || currentZone.zoneBounds == null
            || CardManager.Instance == null || EditorSpawnPoint == null)
        {
            return false;
        }

        var card = CardManager.Instance.GetCardById(id);
        // Progression can forbid the card in this area. The status text then depends on whether
        // the demo can already be finished.
        if (!GuidedIslandProgression.CanPlaceInArea(card, currentZone.editArea))
        {
            SetEditorStatus(DemoRequiredActivities.CanFinishDemo
                ? "Place Cecil's Letter Table inside HQ to finish your caretaker tasks."
                : "Finish your caretaker activities before placing the Letter Table.");
            CardenSfx.PlayEditorDenied();
            return false;
        }

        if (card == null)
        {
            Debug.LogWarning("Card not found: " + id);
            CardenSfx.PlayEditorDenied();
            return false;
        }

        // Locked cards, cards with no remaining quantity, cards not allowed in this zone and cards
        // outside the open inventory category are refused with only the denied sound.
        if (card.isLocked || card.quantity <= 0
            || !IsCardAllowedInCurrentZone(card) || !MatchesInventoryCategory(card))
        {
            CardenSfx.PlayEditorDenied();
            return false;
        }

        if (card.editorPrefab == null)
        {
            Debug.LogWarning("Editor prefab missing for: " + id);
            CardenSfx.PlayEditorDenied();
            return false;
        }

        StabilizeEditorItems();

        // Any photo move in progress is cancelled before a new preview takes over.
        GetComponent<HQWallItemSelection>()?.CancelPhotoMove();
        // Asking again for the card already being previewed keeps the existing preview. A
        // different card first goes through CancelPlacement before the new card consumes quantity.
        if (currentObject != null)
        {
            if (pendingCard == card)
            {
                return true;
            }
            CancelPlacement();
        }

        // Exterior editing needs a prepared card context; if PrepareExteriorCardContext fails,
        // nothing is instantiated.
        if (IsHQExteriorEditing && !PrepareExteriorCardContext(card))
        {
            return false;
        }

        // Exterior flower pots take the default wall shelf's placement rotation when that shelf
        // exists, and everything else uses the spawn point's rotation. Both are passed through
        // CardPreviewRotation.
        var pendingRotation = IsExteriorFlowerPot(card) && DefaultWallStorageShelf != null
            ? DefaultWallStorageShelf.PlacementRotation
            : EditorSpawnPoint.rotation;
        currentObject = Instantiate(card.editorPrefab, Vector3.zero,
            CardPreviewRotation(card, pendingRotation));
        LootPickup.SuppressRewards(currentObject);

        var proximity = currentObject.GetComponent<PlacementProximity>();

        // Centres the first child BoxCollider on the spawn point rather than the prefab root. For
        // example, if the box centre sits 0.5 to the right of the root, the root is placed 0.5 to
        // the left of the spawn point so the box lands on it. Without a BoxCollider, the root goes
        // straight to the spawn point.
        BoxCollider preparedBounds =
            currentObject.GetComponentInChildren<BoxCollider>();

        if (preparedBounds != null)
        {
            Vector3 preparedCenter =
                preparedBounds.transform.TransformPoint(preparedBounds.center);

            Vector3 offsetFromRoot =
                preparedCenter - currentObject.transform.position;

            currentObject.transform.position =
                EditorSpawnPoint.position - offsetFromRoot;
        }
        else
        {
            currentObject.transform.position =
                EditorSpawnPoint.position;
        }

        // Only X and Z are kept inside the zone bounds here; the height stays as derived from the
        // spawn point.
        if (currentZone?.zoneBounds != null)
        {
            Bounds zone =
                currentZone.zoneBounds.bounds;

            Vector3 position =
                currentObject.transform.position;

            position.x = Mathf.Clamp(
                position.x,
                zone.min.x,
                zone.max.x
            );

            position.z = Mathf.Clamp(
                position.z,
                zone.min.z,
                zone.max.z
            );

            currentObject.transform.position =
                position;
        }

        // PlacedObject links the instance back to its card, and it is added when the prefab lacks
        // one.
        var placed = currentObject.GetComponent<PlacedObject>();
        if (placed == null)
        {
            placed = currentObject.AddComponent<PlacedObject>();
        }
        placed.cardID = card;

        // Exterior ground items are grounded, then shifted horizontally so their world bounds
        // centre, not their pivot, sits over the spawn point. Y is left to the grounding.
        if (IsExteriorGroundCard(card))
        {
            // Each bush set is edited as one seamless unit.
            EditorBushGrounding.Prepare(currentObject);
            Vector3 origin = EditorSpawnPoint.position;
            Bounds originalBounds = ObjectBounds(currentObject);
            Vector3 offset = origin - originalBounds.center;
            offset.y = 0f;
            currentObject.transform.position += offset;
        }

        // The Outline child stays hidden while the item is only a preview.
        var outline = currentObject.transform.Find("Outline");

        if (outline != null)
        {
            outline.gameObject.SetActive(false);
        }

        // Physics is switched off on the preview. In decoration mode, every PlacementProximity
        // child is deactivated as well.
        SetPhysicsState(currentObject, false);
        if (UsesDecorationInventory)
        {
            foreach (var area in currentObject.GetComponentsInChildren<PlacementProximity>()) area.gameObject.SetActive(false);
        }

        // After zone clamping, rugs are seated on the zone floor and wall-hangable cards are
        // turned to face the active camera view in wall mode. Exterior ground items are grounded
        // again, since the clamp may have moved them.
        ClampObjectToZone();
        if (placed.IsRug)
        {
            SeatRugOnZoneFloor(currentObject);
        }
        if (UsesWallInventory && IsWallHangableCard(card))
        {
            HQWallFurnitureFacing.Align(currentObject, ActiveCameraView, true);
        }
        if (IsExteriorGroundCard(card))
        {
            EditorBushGrounding.Prepare(currentObject);
        }

        // On an exterior shelf with a decoration area, the pot's bounds centre moves to the area
        // centre and is lifted by half its height plus 0.006. Its base therefore rests 0.006 above
        // potCenter: a pot 0.2 tall gets its centre 0.106 above that point.
        if (IsHQExteriorEditing && IsExteriorFlowerPot(card)
            && DefaultWallStorageShelf != null
            && DefaultWallStorageShelf.IsExteriorShelf
            && DefaultWallStorageShelf.TryDecorationArea(
                out Vector3 potCenter,
                out Vector2 _potBounds,
                out Quaternion _potRotation))
        {
            Bounds potBounds = ObjectBounds(currentObject);
            currentObject.transform.position +=
                potCenter - potBounds.center
                + Vector3.up * (potBounds.extents.y + 0.006f);
        }

        // quantityBeforePreview keeps the count from before this preview consumes one unit, and
        // editingExisting false marks the item as new rather than an edit of a placed one.
        pendingCard = card;
        quantityBeforePreview = card.quantity;
        editingExisting = false;
        card.ConsumeQuantity(1);
        isEditing = true;
        // decorationAimHeight starts at the spawn height and is then driven by vertical input in
        // HandleMovement.
        decorationAimHeight = currentObject.transform.position.y;
        if (UsesDeskInventory)
        {
            PrepareDeskPreview(currentObject, false);
        }
        // HandlePlacement ignores input while Time.frameCount is at or before this frame, so place
        // or cancel input in the spawning frame is not acted on.
        placementStartFrame = Time.frameCount;

        return true;
    }

    /// <summary>
    /// Steps forward from currentZoneIndex, wrapping with modulo, to the first accessible zone
    /// other than the current one. For example, with 4 zones and index 2 it tries 3, 0, 1 in that
    /// order. If none is accessible, nothing changes.
    /// </summary>
    public void ChangeActiveEditorZone()
    {
        if (!isEditorOpen || allZones == null || allZones.Count == 0)
        {
            Debug.LogWarning("No zones assigned");
            return;
        }

        ZoneEditor nextZone = null;
        for (int step = 1; step < allZones.Count; step++)
        {
            ZoneEditor candidate = allZones[(currentZoneIndex + step) % allZones.Count];
            if (CanAccessZone(candidate))
            {
                nextZone = candidate;
                break;
            }
        }
        if (nextZone == null)
        {
            // The TAB helper is visually dimmed away, but keep direct/
            // keyboard activation equally harmless until all areas unlock.
            return;
        }

        SwitchEditorZone(nextZone);
    }

    public bool SwitchEditorZone(ZoneEditor nextZone)
    {
        // Returns false with no changes when the editor is closed, or when the target is null,
        // already current or not accessible.
        if (!isEditorOpen || nextZone == null || nextZone == currentZone
            || !CanAccessZone(nextZone))
        {
            return false;
        }

        ZoneEditor previousZone = currentZone;
        // The preview is cancelled, the view remembered and the layout saved while currentZone is
        // still the old zone, so the save goes to that zone. Undo history is then cleared so it
        // does not carry across zones.
        CancelPlacement();
        RememberEditorView();

        // Save current zone
        SaveLayout();
        ClearEditorHistory();

        // disable ALL cameras first
        foreach (var z in allZones)
        {
            // Every zone camera is switched off before the new zone is set, so other zones'
            // cameras do not stay active.
            if (z != null && z.editorCamera != null)
                z.editorCamera.SetActive(false);
        }

        // activate new zone
        SetActiveZone(nextZone);
        if (currentZone.editorCamera != null)
        {
            ActivateZoneCamera(currentZone);
        }

        // reset camera control every time zone changes
        isCameraControlActive = false;

        // Camera control is reset, and the cursor is unlocked and shown, on every zone change.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // Reset the previous camera to its default view. Placed pieces are kept.
        if (previousZone?.editorCamera != null
            && cameraDefaults.ContainsKey(previousZone.editorCamera))
        {
            // Only a previous camera with an entry in cameraDefaults is reset.
            var (position, rotation) = cameraDefaults[previousZone.editorCamera];
            previousZone.editorCamera.transform.position = position;
            previousZone.editorCamera.transform.rotation = rotation;
        }

        // Restore this default area's own saved layout
        LoadLayout();
        // Placed wall furniture is re-aligned once the new layout has loaded; after that the
        // catalog closes and the wall item selection refreshes.
        HQWallFurnitureFacing.AlignPlaced(this);

        CloseCatalog();

        GetComponent<HQWallItemSelection>()?.RefreshItems();
        Debug.Log("Switched to zone: " + currentZone.zoneID);
        return true;
    }

    /// <summary>
    /// Moves the preview by one frame of input. Desk, wall storage box, exterior shelf pot and
    /// window flower box modes hand off entirely to their own movers. Otherwise input is mapped
    /// onto the camera's flattened axes, scaled, clamped to the zone and then adjusted for the
    /// current mode.
    /// </summary>
    private void HandleMovement()
    {
        // Scene startup supplies the active data asset asynchronously. Until it
        // resolves, the transitional camera can exist without a selected area.
        if (currentZone == null || currentZone.editorCamera == null
            || currentZone.zoneBounds == null)
        {
            return;
        }

        if (UsesDeskInventory)
        {
            SnapDeskPreview(currentObject);
            return;
        }

        if (EditingWallStorageBox)
        {
            MoveWallStorageBox();
            return;
        }

        if (IsHQExteriorEditing
            && IsExteriorFlowerPot(
                currentObject.GetComponent<PlacedObject>()?.cardID))
        {
            MoveExteriorShelfPot(NavigationInput());
            return;
        }

        var flowerBoxMount = currentObject != null
            ? currentObject.GetComponent<FlowerBoxWindowMount>()
            : null;
        if (flowerBoxMount != null)
        {
            flowerBoxMount.Navigate(NavigationInput());
            return;
        }

        Vector3 move = Vector3.zero;

        // camera directions
        Vector3 camForward = currentZone.editorCamera.transform.forward;
        Vector3 camRight = currentZone.editorCamera.transform.right;

        // Dropping Y keeps movement horizontal whatever the camera's pitch.
        camForward.y = 0f;
        camRight.y = 0f;

        // A floor camera looking nearly straight down has an almost zero flattened forward vector.
        // Its up vector, projected onto the ground plane, is used instead so forward input still
        // has a usable direction.
        if (UsesFloorInventory && camForward.sqrMagnitude < 0.01f)
        {
            camForward =
                Vector3.ProjectOnPlane(
                    currentZone.editorCamera.transform.up,
                    Vector3.up);
        }

        camForward.Normalize();
        camRight.Normalize();

        // Mounted wall items move sideways along the wall's right axis and vertically on Y. That
        // axis is flipped when it opposes the camera's right, so pressing right still moves right
        // on screen. Ladders ignore the vertical input.
        if (EditingMountedWallItem)
        {
            // Mounted fixtures move only along the room wall they face.
            camForward = Vector3.up;
            if (HQWallFurnitureFacing.TrySurface(
                    currentObject.GetComponent<PlacedObject>().wallView,
                    out _,
                    out Vector3 gridNormal))
            {
                Vector3 surfaceRight = Vector3.Cross(Vector3.up, gridNormal);
                camRight = surfaceRight.normalized;
                if (Vector3.Dot(camRight, currentZone.editorCamera.transform.right) < 0f)
                {
                    camRight = -camRight;
                }
            }
            Vector2 wallInput = NavigationInput();
            move = camRight * wallInput.x
                + camForward * (FlowerLadderWallMount.IsLadder(currentObject) ? 0f : wallInput.y);
        }
        else
        {
            Vector2 input = NavigationInput();
            move = camRight * input.x + camForward * input.y;
        }
        // The raise and lower keys add vertical movement only for items that are not ladders,
        // floor-inventory items, rugs or wall pictures.
        if (!FlowerLadderWallMount.IsLadder(currentObject)
                && !UsesFloorInventory
                && currentObject.GetComponent<PlacedObject>()?.IsRug != true
                && !EditingWallPicture
                && DemoKeyboardInput.Held("RaiseObject"))
        {
            move += Vector3.up;
        }
        if (!FlowerLadderWallMount.IsLadder(currentObject)
                && !UsesFloorInventory
                && currentObject.GetComponent<PlacedObject>()?.IsRug != true
                && !EditingWallPicture
                && DemoKeyboardInput.Held("LowerObject"))
        {
            move -= Vector3.up;
        }

        Vector3 oldPosition = currentObject.transform.position;
        // The combined input is capped at length 1 so diagonal or raise-while-moving input is not
        // faster, then scaled by speed, precision and frame time. For example, moveSpeed 2,
        // precision 0.5 and deltaTime 0.02 give at most 0.02 units this frame.
        Vector3 movementThisFrame =
            Vector3.ClampMagnitude(move, 1f)
            * moveSpeed
            * PrecisionMultiplier
            * Time.deltaTime;
        Vector3 newPosition = oldPosition + movementThisFrame;

        // Height tools use the vertical input axis. Surface-suspended items
        // retain their actual underside height; decorations aim at a separate
        // surface altitude so shelves do not swallow them.
        if (UsesDecorationInventory && IsSurfaceDecoration(
                currentObject.GetComponent<PlacedObject>()?.cardID))
        {
            // Surface decorations keep a separate aim height driven by the uncapped vertical
            // input, and that height replaces the object's Y.
            decorationAimHeight += move.y * moveSpeed * PrecisionMultiplier
                * Time.deltaTime;
            newPosition.y = decorationAimHeight;
        }

        if (IsAuthoredFloorFurniture(currentObject))
        {
            // Starter HQ furniture remains at its authored baked location.
            newPosition.y = editStartPosition.y;
        }

        // clamp XZ to zone
        Bounds zone = currentZone.zoneBounds.bounds;
        newPosition.x = Mathf.Clamp(newPosition.x, zone.min.x, zone.max.x);
        newPosition.z = Mathf.Clamp(newPosition.z, zone.min.z, zone.max.z);

        Bounds objectBounds = ObjectBounds(currentObject);

        // Floor furniture keeps the exact footprint contact reached during its
        // original keyboard placement. Later XZ movement must translate that
        // contact, not snap to whichever terrain point happens below the anchor.
        // This also leaves terrain alone until the footprint moves off its top.
        if (UsesFloorInventory && !IsAuthoredFloorFurniture(currentObject)
            && currentObject.GetComponent<PlacedObject>()?.IsRug != true)
        {
            // Y is offset so the bounds bottom sits at the zone floor plus minPlacementHeight. For
            // example, an object at y 1.0 with bounds bottom 0.8, zone min 0 and
            // minPlacementHeight 0.1 gets 1.0 + 0 + 0.1 - 0.8 = 0.3, which puts its bottom at 0.1.
            newPosition.y = currentObject.transform.position.y
                + zone.min.y
                + currentZone.minPlacementHeight
                - objectBounds.min.y;
        }

        Vector3 objectSize = objectBounds.size;

        // For free-moving items, Y is clamped so the whole bounds stay between minPlacementHeight
        // and maxPlacementHeight above the zone floor. The two offsets measure how far the bounds
        // reach below and above the pivot. Objects with zero-size bounds skip this clamp.
        if (objectSize.sqrMagnitude > 0.000001f
            && !UsesFloorInventory && !EditingMountedWallItem
            && !IsAuthoredFloorFurniture(currentObject)
            && !UsesDecorationInventory)
        {
            float bottomOffset =
                currentObject.transform.position.y - objectBounds.min.y;

            float topOffset =
                objectBounds.max.y - currentObject.transform.position.y;

            float minimumY =
                zone.min.y
                + currentZone.minPlacementHeight
                + bottomOffset;

            float maximumY =
                zone.min.y
                + currentZone.maxPlacementHeight
                - topOffset;

            newPosition.y = Mathf.Clamp(
                newPosition.y,
                minimumY,
                maximumY);
        }

        // Floor items pass the frame's movement and computed height to AccumulateFloorMovement,
        // which returns their final position.
        if (UsesFloorInventory)
        {
            newPosition = AccumulateFloorMovement(
                oldPosition, movementThisFrame, newPosition.y);
        }

        currentObject.transform.position = newPosition;
        if (EditingMountedWallItem)
        {
            // Continue from the unsnapped position when the last snap is still applied, so the snap offset does not build up.
            if (wallSnapTarget == currentObject
                && (wallSnapAppliedPosition - oldPosition).sqrMagnitude < 0.000001f)
            {
                currentObject.transform.position = wallSnapRawPosition + movementThisFrame;
            }
            HomeEditorManager.WallView mountedView =
                currentObject.GetComponent<PlacedObject>().wallView;
            HQWallFurnitureFacing.Align(currentObject, mountedView, false);
            // The raw, unsnapped position is stored before snapping so the next frame can continue
            // from it.
            wallSnapRawPosition = currentObject.transform.position;
            // Snapping happens only at full precision; with a lower precision multiplier the item
            // moves unsnapped. A snap that leaves the shelf not fitting, overlapping another wall
            // item, or blocked by the photo display is reverted to the raw position.
            if (PrecisionMultiplier >= 1f)
            {
                currentObject.transform.position +=
                    HQWallFurnitureFacing.AlignmentOffset(
                        currentObject, currentZone, mountedView);
                if (currentObject.TryGetComponent(
                        out FlowerLadderWallMount wallMountedLadder))
                {
                    wallMountedLadder.SnapToGround();
                }
                if (!HQWallFurnitureFacing.ShelfFits(currentObject, mountedView)
                    || HQWallFurnitureFacing.OverlapsWallItem(
                        currentObject, currentZone)
                    || (HQWallPhotoDisplay.Instance != null
                        && HQWallPhotoDisplay.Instance.BlocksMapPlacement(
                            currentObject)))
                {
                    currentObject.transform.position = wallSnapRawPosition;
                }
            }
            // These two fields let the next frame tell that this snap is still in effect.
            // Physics.SyncTransforms pushes the moved transform to physics so later overlap
            // queries see it at once.
            wallSnapTarget = currentObject;
            wallSnapAppliedPosition = currentObject.transform.position;
            Physics.SyncTransforms();
        }
        else
        {
            // Items not mounted on a wall get the general zone clamp.
            ClampObjectToZone();
        }

        var movedPlaced = currentObject.GetComponent<PlacedObject>();
        // After each move, rugs are constrained to the ground and exterior ground items are
        // grounded again.
        movedPlaced?.ConstrainRugToGround();
        if (IsExteriorGroundCard(movedPlaced?.cardID))
        {
            EditorBushGrounding.Prepare(currentObject);
        }

        if (UsesFloorInventory)
        {
            // floorSnapAppliedPosition keeps the final floor position reached this frame.
            floorSnapAppliedPosition = currentObject.transform.position;
        }

        // Decorations and exterior shelf pots jump to their supporting surface when one is found;
        // without support they keep the moved position.
        if (UsesDecorationInventory
            || (IsHQExteriorEditing && IsExteriorFlowerPot(
                currentObject.GetComponent<PlacedObject>()?.cardID)))
        {
            if (TryDecorationSupport(currentObject, out var _, out Vector3 supportedPosition))
            {
                currentObject.transform.position = supportedPosition;
            }
        }
    }

    /// <summary>
    /// Exterior mailboxes, wall storage boxes and exterior shelf pots never rotate, and these
    /// checks run before the editor-state guard. Other items turn one step per key press, about
    /// their bounds centre.
    /// </summary>
    private void HandleRotation()
    {
        if (IsHQExteriorEditing
            && IsHQMailboxCard(currentObject
                ? currentObject.GetComponent<PlacedObject>()?.cardID
                : null))
        { return; }
        if (EditingWallStorageBox) return;
        if (IsHQExteriorEditing
            && IsExteriorFlowerPot(currentObject
                ? currentObject.GetComponent<PlacedObject>()?.cardID
                : null))
        {
            return;
        }
        if (!isEditorOpen
            || !isEditing
            || isCameraControlActive
            || currentObject == null)
        {
            return;
        }

        // Catalog decorations are post-placement surface objects; their done action commits
        // the already-settled preview instead of allowing free rotation after placement.
        if (UsesDeskInventory)
        {
            return;
        }

        if (EditingMountedShelf)
        {
            return;
        }

        // Wall pictures use raise and lower to scale the frame exponentially while held, and the
        // rotate keys to turn it by 45 degrees. The click plays only when RotateFrame reports
        // success. Holding raise for one second at precision 1 multiplies the size by about 2.72
        // in total.
        if (EditingWallPicture)
        {
            float frameChange =
                (DemoKeyboardInput.Held("RaiseObject") ? 1 : 0)
                - (DemoKeyboardInput.Held("LowerObject") ? 1 : 0);
            if (frameChange != 0f)
            {
                HQWallFurnitureFacing.ResizeFrame(
                    currentObject, Mathf.Exp(frameChange * Time.deltaTime
                                             * PrecisionMultiplier));
            }

            float frameTurn = DemoKeyboardInput.Pressed("RotateObject") ? 45
                : DemoKeyboardInput.Pressed("ReverseRotation") ? -45 : 0;
            if (frameTurn != 0f && HQWallFurnitureFacing.RotateFrame(currentObject, frameTurn))
            {
                CardenSfx.Play(CardenSfxId.UIClick, gain: 0.65f);
            }
            return;
        }

        // Both keys pressed in the same frame cancel out. NextUprightTurn gives the target
        // heading, and DeltaAngle turns it into the shortest signed turn, so the applied angle
        // stays within -180 to 180.
        float delta =
            (DemoKeyboardInput.Pressed("RotateObject") ? 1f : 0f)
            - (DemoKeyboardInput.Pressed("ReverseRotation") ? 1f : 0f);
        float currentHeading = currentObject.transform.eulerAngles.y;
        float appliedDelta = delta == 0f
            ? 0f
            : Mathf.DeltaAngle(
                currentHeading,
                HQWallFurnitureFacing.NextUprightTurn(currentHeading, delta));

        if (appliedDelta != 0f)
        {
            // Turning about the bounds centre rather than the pivot keeps off-centre prefabs
            // turning in place.
            currentObject.transform.RotateAround(
                HQWallFurnitureFacing.BoundsOf(currentObject).center,
                Vector3.up, appliedDelta);

            // The click sound plays for forward rotation only.
            if (DemoKeyboardInput.Pressed("RotateObject"))
            {
                CardenSfx.Play(CardenSfxId.UIClick, gain: 0.65f);
            }

            // Mounted wall items skip the zone clamp after turning. Other items are clamped, and
            // exterior ground items are grounded again.
            if (!EditingMountedWallItem)
            {
                ClampObjectToZone();
            }

            var rotated = currentObject != null
                ? currentObject.GetComponent<PlacedObject>()
                : null;
            if (IsExteriorGroundCard(rotated?.cardID))
            {
                EditorBushGrounding.Prepare(currentObject);
            }
        }
    }

    /// <summary>
    /// Combines a scroll amount, scaled by wheelRotationStep, with continuous held rotation at
    /// rotateSpeed per second. For example, held 1 at rotateSpeed 90 and deltaTime 0.1 adds 9 to
    /// the scroll part.
    /// </summary>
    private float RotationDelta(float scroll, float heldDirection, float deltaTime)
    {
        // With platform-specific scroll ranges, Windows reports 120 units per
        // wheel notch; scale that back to one step per notch.
        if (UnityEngine.InputSystem.InputSystem.settings.scrollDeltaBehavior
                == UnityEngine.InputSystem.InputSettings
                    .ScrollDeltaBehavior.KeepPlatformSpecificInputRange
            && (Application.platform == RuntimePlatform.WindowsEditor
                || Application.platform == RuntimePlatform.WindowsPlayer))
        {
            scroll /= 120f;
        }

        return scroll * wheelRotationStep + heldDirection * rotateSpeed * deltaTime;
    }

    private void HandlePlacement()
    {
        // Modal surfaces and mounted inventory rows share pointer events. The explicit blocker is the
        // shared guard; old desk-row ordering below remains as a fallback.
        if (HQInteriorEditorView.BlocksPointer) return;
        if (UsesDeskInventory && deskPointerFrame == Time.frameCount) return;
        // Skips the frame in which the preview was spawned, as recorded by TrySpawnByID.
        if (Time.frameCount <= placementStartFrame) return;

        // Place is handled before cancel, so if both are pressed in one frame, a successful
        // placement has already cleared currentObject when the cancel check runs.
        if (DemoKeyboardInput.Pressed("PlaceObject"))
        {
            PlaceObject();
        }

        if (DemoKeyboardInput.Pressed("CancelPlacement"))
        {
            // The removal sound plays only when a preview exists.
            if (currentObject != null) CardenSfx.PlayEditorRemove();
            CancelPlacement();
        }
    }
    /// <summary>
    /// Commits the current preview. Most failing checks set a status message, play the denied sound
    /// and return, leaving the preview active so it can be moved again. Only after every check
    /// passes is the object recorded, counted, saved and released.
    /// </summary>
    private void PlaceObject()
    {
        if (!isEditorOpen
            || !IsZoneUnlocked(currentZone)
            || currentObject == null || currentZone == null)
        {
            return;
        }

        StabilizeEditorItems();

        if (EditingWallStorageBox)
        {
            PlaceWallStorageBox();
            return;
        }

        if (BlocksEntranceWalkway(currentObject))
        {
            SetEditorStatus("Keep the entrance walkway clear. Place outside the grey lines.");
            CardenSfx.PlayEditorDenied();
            return;
        }

        if (currentObject.TryGetComponent<FlowerBoxWindowMount>(out FlowerBoxWindowMount windowMount))
        {
            if (!UsesExteriorWallInventory || !windowMount.Fits(ActiveCameraView))
            {
                SetEditorStatus("Flower Boxes fit only in the two exterior spots beneath each window.");
                CardenSfx.PlayEditorDenied();
                return;
            }
        }

        // Exterior ground items must snap to solid ground, and a failed snap refuses placement.
        if (IsExteriorGroundCard(currentObject.GetComponent<PlacedObject>()?.cardID))
        {
            var grounding = EditorBushGrounding.Prepare(currentObject);
            if (grounding == null || !grounding.SnapToGround(true))
            {
                SetEditorStatus("Choose solid ground for this item.");
                CardenSfx.PlayEditorDenied();
                return;
            }
        }
        currentObject.GetComponent<PlacedObject>()?.ConstrainRugToGround();

        // Authored floor furniture is exempt from the zone card check.
        if (!IsCardAllowedInCurrentZone(currentObject.GetComponent<PlacedObject>()?.cardID)
            && !IsAuthoredFloorFurniture(currentObject))
        {
            SetEditorStatus("This card is not allowed in this editing area. Return it to inventory to move it elsewhere.");
            CardenSfx.PlayEditorDenied();
            return;
        }

        CardStorageSurface storageSurface = null;
        bool isExteriorShelfPlacement = IsHQExteriorEditing
            && IsExteriorFlowerPot(currentObject.GetComponent<PlacedObject>()?.cardID);
        // Decorations, exterior shelf pots and single-card-box-slot cards look for a supporting
        // storage surface. A failed lookup refuses decorations and shelf pots. A single-slot card
        // outside decoration mode continues with storageSurface null and is checked like any other
        // item. On success, the item moves to the supported position.
        if (UsesDecorationInventory || isExteriorShelfPlacement || (currentObject.GetComponent<PlacedObject>()?.cardID?.usesSingleCardBoxSlot ?? false))
        {
            if (!TryDecorationSupport(currentObject, out storageSurface, out Vector3 supportedPosition))
            {
                if (UsesDecorationInventory || isExteriorShelfPlacement)
                {
                    SetEditorStatus(isExteriorShelfPlacement ? "Choose a free spot on an exterior shelf." : UsesDeskInventory ? "Choose an empty desk spot that fits this item." : "Choose a permitted table or shelf position.");
                    CardenSfx.PlayEditorDenied();
                    return;
                }
            }
            else
            {
                currentObject.transform.position = supportedPosition;
            }
        }

        // HQ keeps an outline around the uncoloured path and doorway entrances.
        if (currentZone.interiorView != null
            && currentZone.interiorView.BlocksWallPlacement(currentObject, true))
        {
            SetEditorStatus("Leave clear space around the item outline.");
            CardenSfx.PlayEditorDenied();
            return;
        }


        // ensure inside zone
        bool isMountedWallItem = EditingMountedWallItem;
        // Items held by a storage surface skip this bounds check. Mounted wall items must fit
        // their wall view, and all other items must lie inside the zone.
        if (storageSurface == null && !(
            isMountedWallItem
                ? HQWallFurnitureFacing.ShelfFits(
                    currentObject,
                    currentObject.GetComponent<PlacedObject>().wallView)
                : IsInsideZone(currentObject)))
        {
            SetEditorStatus(isMountedWallItem
                ? "Outside the wall area."
                : "Outside the editing area.");
            CardenSfx.PlayEditorDenied();
            return;
        }

        // Proximity checks apply only outside floor inventory, off storage surfaces and for
        // non-rugs. In the other cases the list is empty and only HasPlacementOverlap runs.
        PlacementProximity[] placementChecks =
            !UsesFloorInventory && storageSurface == null
            && currentObject.GetComponent<PlacedObject>()?.IsRug != true
                ? currentObject.GetComponentsInChildren<PlacementProximity>()
                : System.Array.Empty<PlacementProximity>();
        foreach (PlacementProximity area in placementChecks)
        {
            if (area.RefreshOverlap())
            {
                SetEditorStatus("Blocked by another solid. Move the item clear.");
                CardenSfx.PlayEditorDenied();
                return;
            }
        }

        if (HasPlacementOverlap(currentObject))
        {
            SetEditorStatus("Blocked by another solid. Move the item clear.");
            CardenSfx.PlayEditorDenied();
            return;
        }

        PlacedObject placed =
            currentObject.GetComponent<PlacedObject>();

        // With no PlacedObject, or no card unless the item is authored floor furniture, the method
        // returns with no status or sound.
        if (placed == null || (placed.cardID == null
            && !IsAuthoredFloorFurniture(currentObject)))
            return;

        Vector3 itemPosition = currentObject.transform.position;
        // Free-standing furniture needs a supporting surface beneath its placement bounds, and
        // TryFindSupport supplies the settled position that gets recorded. Rugs, exterior ground
        // items, surface-held items, mounted wall items and authored furniture keep their current
        // position.
        if (!placed.IsRug && !IsExteriorGroundCard(placed.cardID)
            && storageSurface == null && !isMountedWallItem
            && !IsAuthoredFloorFurniture(currentObject))
        {
            if (!EditorFurnitureSettling.TryFindSupport(
                    currentObject, PlacementBounds().min.y,
                    out itemPosition))
            {
                SetEditorStatus("No supporting surface beneath this item.");
                CardenSfx.PlayEditorDenied();
                return;
            }
        }

        RecordEditorPlacement(itemPosition);
        if (storageSurface != null)
        {
            // SetParent with worldPositionStays true keeps the item where it is, but it now
            // follows its storage surface.
            currentObject.transform.SetParent(storageSurface.transform, true);
        }

        HideEditorPlacementIndicators(currentObject);
        // Only the first placement adds the object to the zone list and raises the card's placed
        // count, so placing an already placed item again does not count it twice.
        if (!placed.isPlaced)
        {
            if (!currentZone.placedObjects.Contains(currentObject))
            {
                currentZone.placedObjects.Add(currentObject);
            }

            CardManager.Instance.AddPlacedCount(placed.cardID.idNumber, 1);
            placed.isPlaced = true;
        }

        SetPhysicsState(currentObject, false);
        // Settling starts from the support position found above, for the same set of free-standing
        // items that needed support.
        if (!placed.IsRug && !IsExteriorGroundCard(placed.cardID)
            && storageSurface == null && !isMountedWallItem
            && !IsAuthoredFloorFurniture(currentObject))
        {
            // Saved furniture always warms up at its final placed transform for a clean sleeping start.
            var settling = currentObject.GetComponent<EditorFurnitureSettling>();
            if (settling == null) settling = currentObject.AddComponent<EditorFurnitureSettling>();
            settling.Begin(itemPosition);
        }
        CardenSfx.Play(CardenSfxId.UIConfirm);
        // Milestones, trials and guided progression receive pendingCard before it is cleared.
        if (pendingCard != null) CardenMilestoneRewards.CardUsed(pendingCard);
        DemoSystemTrials.Decoration(pendingCard);
        GuidedIslandProgression.RecordPlacement(pendingCard);
        pendingCard = null;
        // The placed object is kept in a local because currentObject is cleared here.
        // focusChangedFrame marks the frame in which the preview ended.
        GameObject placedObject = currentObject;
        editingExisting = false;
        currentObject = null;
        isEditing = false;
        focusChangedFrame = Time.frameCount;

        // The layout is saved after the editing state is cleared. The card with idNumber 158 then
        // has its tabletop artwork aligned, and the pop animation plays on the placed object.
        SaveLayout();
        if (placedObject.GetComponent<PlacedObject>()?.cardID?.idNumber == 158)
        {
            LetterTableManager.AlignTabletopArtwork(placedObject);
        }

        HQEditorItemPopAnimation.Play(placedObject);
        SetEditorStatus("Placed. Undo is available in Options.");
    }
}
