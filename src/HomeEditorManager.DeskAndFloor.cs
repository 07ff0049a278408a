/*
 * Drives the HQ editor's desk mode and its floor furniture. Each frame, desk input moves a
 * selection across desks laid out as fixed spots, and LateUpdate draws dashed outlines over the
 * spots of the active desk. Desk changes reframe a top-down Cinemachine camera and carry the held
 * item's rotation to the new desk. Floor helpers snap positions to a grid, detect footprint
 * overlaps and decide which items count as floor furniture. Named scene furniture is registered
 * with per-item save keys whose saved poses are restored on registration and written back by
 * SaveAuthoredFloorFurniture; the remaining members are zone and view predicates.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using System.Collections.Generic;
using Unity.Cinemachine; 
using System.Linq;
using UnityEngine.Rendering.Universal;

public partial class HomeEditorManager : MonoBehaviour
{
    private void HandleDeskInput()
    {
        // While input is blocked, any hold that has started is cancelled so it cannot finish once
        // input returns.
        if ((!WorldInputReady && !PlacementInputReady) || OptionsFocused || HQInteriorEditorView.BlocksPointer)
        {
            CancelItemSelectHold();
            return;
        }
        Vector2 axis = NavigationInput();
        // Releasing the stick clears the repeat timer, so the next push moves at once instead of
        // waiting out the delay.
        if (axis.sqrMagnitude < FloorGridStep) nextDeskNavigation = 0f;
        else if (!ItemSelectHoldActive && Time.unscaledTime >= nextDeskNavigation)
        {
            SelectDeskSlot(NextDeskSlot(axis));
            // Holding a direction repeats the move every 0.24 seconds of unscaled time, so it
            // still works while timeScale is zero.
            nextDeskNavigation = Time.unscaledTime + .24f;
        }
        var pointer = UnityEngine.InputSystem.Mouse.current;
        if (pointer != null && pointer.leftButton.wasPressedThisFrame && Camera.main != null
            && TryDeskLayout(out Vector3 surfaceOrigin, out Vector2 area, out Quaternion clickFacing, out _))
        {
            // The click ray is cast onto a horizontal plane through the desk surface origin, and
            // the hit point is then turned into a slot index.
            Plane plane = new Plane(Vector3.up, surfaceOrigin);
            Ray ray = Camera.main.ScreenPointToRay(EditorPointerPosition);
            if (plane.Raycast(ray, out float clickedDistance))
            {
                int clicked = DeskSlotAt(ray.GetPoint(clickedDistance), false);
                // Clicks are ignored on slots of other desks and on the slot that is already
                // selected.
                if (clicked >= 0 && clicked / SlotsPerDesk == ActiveDeskIndex && clicked != SelectedDeskSlot)
                {
                    SelectDeskSlot(clicked);
                    deskPointerFrame = Time.frameCount;
                    // While an item is held, the click only moves it to the new slot, and the
                    // occupant handling below is skipped for that frame.
                    if (currentObject != null) return;
                }
            }
        }
        GameObject occupant = DeskOccupant(SelectedDeskSlot, currentObject);
        if (currentObject == null)
        {
            GetComponent<HQWallItemSelection>()?.SelectItem(occupant);
            // With nothing held, completing the hold either picks up the slot's occupant for
            // editing or opens the Available catalog tab for an empty slot.
            if (PollItemSelectHold(occupant))
            {
                if (occupant != null) ResumeEditingObject(occupant);
                else OpenCatalog(EditorCatalogTab.Available);
            }
        }
    }
    /// <summary>
    /// The desk count comes from AvailableDeskSlotCount / SlotsPerDesk. A target slot without a
    /// layout is refused, and the selection stays where it is.
    /// </summary>
    private int NextDeskSlot(Vector2 direction)
    {
        int candidate = NavigateDeskSpot(SelectedDeskSlot, direction,
                                         AvailableDeskSlotCount / SlotsPerDesk);
        return TryDeskSlot(candidate, out _, out _, out _) ? candidate : SelectedDeskSlot;
    }
    /// <summary>
    /// Uses a layout of two desks.
    /// </summary>
    public static int NavigateDeskSpot(int slot, Vector2 direction)
    {
        return NavigateDeskSpot(slot, direction, 2);
    }
    /// <summary>
    /// Within a desk, spots 0 and 1 form the left column, spots 2 and 3 the right column, even
    /// spots the back row and spot 4 the center. Moves past an edge wrap to the next or previous
    /// desk modulo deskCount. Example with two desks: slot 2 (desk 0, spot 2) pushed right is not
    /// below 2, so desk becomes 1 and next becomes 0, which returns SlotsPerDesk.
    /// </summary>
    public static int NavigateDeskSpot(int slot, Vector2 direction, int deskCount)
    {
        if (deskCount <= 0) return 0;
        // An out-of-range slot is clamped before it is decoded. With a direction inside the dead
        // zone, only the clamped slot is returned.
        slot = Mathf.Clamp(slot, 0, deskCount * SlotsPerDesk - 1);
        if (direction.sqrMagnitude < FloorGridStep) return slot;

        int desk = slot / SlotsPerDesk;
        int spot = slot % SlotsPerDesk;
        int next;
        // The dominant axis wins, and a tie counts as horizontal.
        if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
        {
            bool right = direction.x > 0f;
            if (spot == 4) next = right ? 2 : 0;
            else if (right ? spot < 2 : spot >= 2) next = 4;
            else
            {
                // Adding deskCount - 1 instead of subtracting 1 keeps the modulo non-negative when
                // stepping back from desk 0.
                desk = (desk + (right ? 1 : deskCount - 1)) % deskCount;
                next = right ? spot - 2 : spot + 2;
            }
        }
        else
        {
            bool back = direction.y > 0f;
            if (spot == 4)
            {
                // Moving vertically from the center spot goes to the center of the neighbouring
                // desk: back steps to the next desk, forward to the previous one.
                desk = (desk + (back ? 1 : deskCount - 1)) % deskCount;
                next = 4;
            }
            else if (back ? spot % 2 == 1 : spot % 2 == 0) next = back ? spot - 1 : spot + 1;
            else
            {
                // Leaving the back row backwards lands on the front row of the next desk, and
                // leaving the front row forwards lands on the back row of the previous desk.
                desk = (desk + (back ? 1 : deskCount - 1)) % deskCount;
                next = back ? spot + 1 : spot - 1;
            }
        }
        return desk * SlotsPerDesk + next;
    }
    private void FrameSelectedDeskCamera(CinemachineCamera camera,
                                         ref (Vector3 position, Quaternion rotation) pose)
    {
        // Returns without changes when there is no camera, no desk layout or no decoration area
        // for the active desk.
        if (camera == null || !TryDeskLayout(out Vector3 surface, out Vector2 area, out _, out var storages)
            || ActiveDeskIndex >= storages.Length
            || !storages[ActiveDeskIndex].TryDecorationArea(out Vector3 center, out Vector2 extents,
                                                            out Quaternion facing)) return;
        // The aspect is floored at 0.5. Without a main camera, 1.6 is assumed.
        float aspect = Camera.main != null ? Mathf.Max(.5f, Camera.main.aspect) : 1.6f;
        const float fov = 50f;
        // The half-size fits both the depth and the width, divided by the aspect, plus a 0.55
        // margin. Example: extents (1.2, 0.4) at aspect 1.6 give max(0.95, 1.3) = 1.3, so the
        // camera sits 3.38 above the center.
        float size = Mathf.Max(extents.y + .55f,
                               extents.x / aspect + .55f);
        // The camera looks straight down with the desk's forward direction as screen up, so the
        // desk reads the same way on every desk.
        pose = (center + Vector3.up * (size * 2.6f),
                Quaternion.LookRotation(Vector3.down, facing * Vector3.forward));
        camera.transform.SetPositionAndRotation(pose.position, pose.rotation);
        // The pose is forced on Cinemachine as well as on the transform, so the camera jumps
        // instead of blending from its old pose.
        camera.ForceCameraPosition(pose.position, pose.rotation);
        var lens = camera.Lens;
        // Both the field of view and the orthographic size are set, so framing holds under either
        // projection.
        lens.FieldOfView = fov; lens.OrthographicSize = size;
        camera.Lens = lens;
    }
    public void SelectDeskSlot(int slot)
    {
        // The desk index and the old facing are read before SelectedDeskSlot changes, so the check
        // below can spot a move to another desk.
        int previousDesk = ActiveDeskIndex;
        bool hadLayout = TryDeskSlot(SelectedDeskSlot, out _, out _, out Quaternion previousFacing);
        // With no available slots, the selection clamps to 0.
        SelectedDeskSlot = Mathf.Clamp(slot, 0, Mathf.Max(0, AvailableDeskSlotCount - 1));
        if (previousDesk != ActiveDeskIndex)
        {
            // Carry the held item's orientation over to the new desk's facing.
            if (currentObject != null && hadLayout
                && TryDeskSlot(SelectedDeskSlot, out _, out _, out Quaternion nextFacing))
                currentObject.transform.rotation = nextFacing * Quaternion.Inverse(previousFacing) * currentObject.transform.rotation;
            if (UsesDeskInventory && currentZone?.editorCamera != null)
            {
                var camera = currentZone.editorCamera.GetComponent<CinemachineCamera>();
                var pose = (currentZone.editorCamera.transform.position,
                            currentZone.editorCamera.transform.rotation);
                // The pose passed in starts from the editor camera's current transform.
                FrameSelectedDeskCamera(camera, ref pose);
            }
        }
        SnapDeskPreview(currentObject);
        SetEditorStatus("DESK · " + DeskSlotLabel(SelectedDeskSlot)
                        + (DeskOccupant(SelectedDeskSlot, currentObject) != null ? " · occupied" : " · empty"));
    }
    private void LateUpdate()
    {
        // Outlines show only while the desk editor is open, nothing is held, the game is not
        // paused and the field guide is hidden.
        bool visible = isEditorOpen && UsesDeskInventory && currentObject == null
                       && !CardenPauseMenu.IsPaused
                       && (systemManager.Instance == null || !systemManager.Instance.IsFieldGuideVisible);
        if (!visible)
        {
            if (deskSlotRoot != null) deskSlotRoot.SetActive(false);
            return;
        }
        if (deskSlotRoot == null)
        {
            // A world-space canvas is created once and kept. Sorting order 48 with overrideSorting
            // draws the outlines above other canvases with a lower order.
            deskSlotRoot = new GameObject("Desks · five spots each", typeof(RectTransform), typeof(Canvas));
            deskSlotRoot.transform.SetParent(transform, false);
            Canvas canvas = deskSlotRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 48;
        }
        int slotCount = AvailableDeskSlotCount;
        // The outline pool only grows, and outlines beyond the current slot count are hidden
        // below.
        while (deskSlots.Count < slotCount)
        {
            var go = new GameObject(DeskSlotLabel(deskSlots.Count), typeof(RectTransform), typeof(GuidebookStickerOutline));
            go.transform.SetParent(deskSlotRoot.transform, false);
            GuidebookStickerOutline outline = go.GetComponent<GuidebookStickerOutline>();
            outline.raycastTarget = false;
            outline.SetRectangleDashScale(1.4f);
            outline.SetRectangleDashLengthScale(4f);
            deskSlots.Add(outline);
        }
        deskSlotRoot.SetActive(true);
        for (int index = 0; index < deskSlots.Count; index++)
        {
            // Only slots of the active desk that have a layout are shown.
            if (index >= slotCount || index / SlotsPerDesk != ActiveDeskIndex
                || !TryDeskSlot(index, out Vector3 position, out Vector2 area, out Quaternion normal))
            {
                deskSlots[index].gameObject.SetActive(false);
                continue;
            }
            RectTransform rect = deskSlots[index].rectTransform;
            rect.gameObject.SetActive(true);
            // The outline is lifted 0.035 above the slot and laid flat by the 90-degree X turn.
            rect.SetPositionAndRotation(position + Vector3.up * .035f,
                                        normal * Quaternion.Euler(90f, 0f, 0f));
            // A scale of 0.01 with sizeDelta = area × 100 makes one rect unit one world unit: a
            // slot 0.3 wide gets a sizeDelta of 30 and measures 0.3 in the world.
            rect.localScale = Vector3.one * .01f;
            rect.sizeDelta = area * 100f;
            deskSlots[index].color = index == SelectedDeskSlot
                ? (currentObject == null || DecorationPlacementValid(currentObject)
                    ? HQWallItemSelection.SelectedColor : HQWallItemSelection.InvalidColor)
                : Color.white;
        }
    }
    /// <summary>
    /// Snaps X and Z to a grid anchored at origin with spacing FloorGridStep, clamped to the grid
    /// points inside [min, max]. Y passes through unchanged.
    /// </summary>
    public static Vector3 SnapFloorPosition(Vector3 position, Vector3 origin, Vector3 min, Vector3 max)
    {
        float Snap(float value, float start, float low, float high)
        {
            // Example with a step of 0.5, start 0 and high 1.2: value 1.3 rounds to count 3 (1.5),
            // but last is floor(2.4001) = 2, so the result is 1.0.
            float count = Mathf.Round((value - start) / HomeEditorManager.FloorGridStep);
            // The 0.0001 tolerance keeps a bound lying exactly on a grid point inside the range
            // despite float error.
            float first = Mathf.Ceil((low - start) / HomeEditorManager.FloorGridStep - .0001f);
            float last = Mathf.Floor((high - start) / HomeEditorManager.FloorGridStep + .0001f);
            // When no grid point lies between low and high, the rounded count is left unclamped.
            if (first <= last) count = Mathf.Clamp(count, first, last);
            return start + count * HomeEditorManager.FloorGridStep;
        }
        return new Vector3(Snap(position.x, origin.x, min.x, max.x), position.y,
                           Snap(position.z, origin.z, min.z, max.z));
    }
    private Vector3 AccumulateFloorMovement(Vector3 start, Vector3 delta, float height)
    {
        // The unsnapped position is kept between frames, so small deltas add up past a grid step
        // instead of each being lost to the snap. It continues only for the same object, and only
        // while start is within 0.001 of the last snapped position; otherwise it restarts from
        // start.
        Vector3 raw = floorSnapTarget == currentObject
            && Vector3.SqrMagnitude(floorSnapAppliedPosition - start) < .000001f
            ? floorSnapRawPosition + delta : start + delta;
        // The height is forced on every call, so vertical drift never accumulates.
        raw.y = height; floorSnapTarget = currentObject; floorSnapRawPosition = raw;
        return raw;
    }
    public bool IsAuthoredFloorFurniture(GameObject item)
    { return item != null && authoredFloorKeys.ContainsKey(item); }
    public bool IsMoveOnlyFurniture(GameObject item)
    {
        return false;
    }
    private void CorrectLetterTablePose(GameObject item)
    {
        // Applies only to card number 158 when it has an editor prefab.
        CardID card = item != null ? item.GetComponent<PlacedObject>()?.cardID : null;
        if (card == null || card.idNumber != 158 || card.editorPrefab == null) return;
        // This is the local axis that the prefab's authored rotation points straight up, the
        // table's top normal.
        Vector3 authoredNormal = Quaternion.Inverse(card.editorPrefab.transform.rotation) * Vector3.up;
        // A dot product above 0.999 means the top already faces up, within about 2.6 degrees, so
        // only the artwork is realigned.
        if (Vector3.Dot(item.transform.rotation * authoredNormal, Vector3.up) > .999f)
        {
            LetterTableManager.AlignTabletopArtwork(item);
            return;
        }
        Bounds before = ObjectBounds(item);
        item.transform.rotation = CardPreviewRotation(card, item.transform.rotation);
        Bounds after = ObjectBounds(item);
        // After the rotation, the item is shifted so its bounds keep the same XZ center and the
        // same bottom height, keeping it in place on the floor.
        item.transform.position += new Vector3(before.center.x - after.center.x,
                                               before.min.y - after.min.y,
                                               before.center.z - after.center.z);
        LetterTableManager.AlignTabletopArtwork(item);
    }
    private bool HasFloorFootprintOverlap(GameObject item)
    {
        // Authored furniture is measured by its visible renderers, and every other item by
        // HQWallFurnitureFacing.BoundsOf.
        Bounds selected = IsAuthoredFloorFurniture(item)
                          ? AuthoredFloorBounds(item) : HQWallFurnitureFacing.BoundsOf(item);
        foreach (GameObject other in currentZone.placedObjects)
        {
            // The item itself, its own children and inactive objects are never counted as
            // obstacles.
            if (other == null || other == item || !other.activeInHierarchy || other.transform.IsChildOf(item.transform)) continue;
            PlacedObject state = other.GetComponent<PlacedObject>();
            // Rugs, wall- or desk-mounted items and anything nested under another PlacedObject are
            // left out, so only freestanding floor pieces block.
            if (state == null || state.IsRug || state.wallMounted || state.deskMounted
                || (other.transform.parent != null && other.transform.parent.GetComponentInParent<PlacedObject>() != null)) continue;
            Bounds bounds = IsAuthoredFloorFurniture(other)
                            ? AuthoredFloorBounds(other) : HQWallFurnitureFacing.BoundsOf(other);
            if (FloorFootprintsOverlap(selected, bounds)) return true;
        }
        return false;
    }
    /// <summary>
    /// Compares only the XZ footprints. Both axes must overlap by more than 0.02, so pieces that
    /// touch or overlap slightly do not count: a.x 0..1 against b.x 0.99..2 overlaps by 0.01 and
    /// passes.
    /// </summary>
    public static bool FloorFootprintsOverlap(Bounds a, Bounds b)
    {
        return Mathf.Min(a.max.x, b.max.x) - Mathf.Max(a.min.x, b.min.x) > .02f
            && Mathf.Min(a.max.z, b.max.z) - Mathf.Max(a.min.z, b.min.z) > .02f;
    }
    public Bounds AuthoredFloorBounds(GameObject item)
    {
        // A child named "Model" is preferred as the measuring root. Without one, the whole item is
        // measured.
        Transform model = item.transform.Find("Model"); if (model == null) model = item.transform;
        Bounds bounds = new Bounds(item.transform.position, Vector3.zero); bool found = false;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            bool outline = false;
            // Any renderer with an ancestor below the item whose name contains "Outline"
            // (case-insensitive) is left out, so highlight meshes do not enlarge the bounds.
            for (Transform t = renderer.transform; t != null && t != item.transform; t = t.parent)
                if (t.name.IndexOf("Outline", System.StringComparison.OrdinalIgnoreCase) >= 0) { outline = true; break; }
            if (renderer.enabled && !outline)
            {
                if (!found) { bounds = renderer.bounds; found = true; } else bounds.Encapsulate(renderer.bounds);
            }
        }
        // When no renderer qualifies, a zero-size box at the item's position is returned.
        return bounds;
    }
    public bool CanSelectFloorItem(GameObject item)
    {
        // The order of checks sets the mode: exterior editing, then tabletop exclusion, garden
        // bushes, desk slots, surface decorations and finally floor rules.
        if (IsHQExteriorEditing)
            return item != null && OnExteriorEditingSide(item);
        if (!UsesDeskInventory && TryTabletopSupport(item, out CardStorageSurface tabletopTable)) return false;
        if (IsHQFrontGarden && !IsHQFieldsOverview)
            return item != null && IsBushCard(item.GetComponent<PlacedObject>()?.cardID);
        if (UsesDeskInventory)
        {
            int slot = DeskSlotForItem(item);
            // In desk mode, only items in a slot of the active desk can be selected.
            return slot >= 0 && slot / SlotsPerDesk == ActiveDeskIndex;
        }
        if (UsesDecorationInventory)
            return item != null && IsSurfaceDecoration(item.GetComponent<PlacedObject>()?.cardID);
        if (!UsesFloorInventory) return true;
        if (item == null) return false;
        PlacedObject selected = item.GetComponent<PlacedObject>();
        if (selected == null || selected.wallMounted || IsWallHangableCard(selected.cardID)) return false;
        // Rugs are intentionally placeable under other furniture.
        if (selected.IsRug) return true;
        Transform selectedParent = item.transform.parent;
        // Items parented under a storage surface or another placed object are not floor items.
        if (selectedParent != null
            && (selectedParent.GetComponentInParent<CardStorageSurface>() != null
                || selectedParent.GetComponentInParent<PlacedObject>() != null)) return false;
        if (IsAuthoredFloorFurniture(item)) return true;
        Bounds bounds = ObjectBounds(item);
        Vector3 origin = bounds.center; origin.y = bounds.min.y + .04f;
        // Casts down from 0.04 above the item's bottom for 0.2, finding supports up to 0.16 below
        // it. Hits beyond the length of floorSupportHits are not seen.
        int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, floorSupportHits, .2f,
                                               ~0, QueryTriggerInteraction.Ignore);
        for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
        {
            Collider surface = floorSupportHits[hitIndex].collider;
            // Resting on a rug is ordinary floor placement.
            if (surface != null && !surface.transform.IsChildOf(item.transform)
                && !(surface.GetComponentInParent<PlacedObject>()?.IsRug ?? false)
                && (surface.GetComponentInParent<CardStorageSurface>() != null
                    || surface.GetComponentInParent<PlacedObject>() != null)) return false;
        }
        return true;
    }
    private void RegisterAuthoredFloorFurniture()
    {
        var photo = HQWallPhotoDisplay.Instance;
        // Interior furniture is registered under the photo display's hq3 object into its interior
        // zone.
        if (photo != null && photo.hq3 != null && photo.interior != null)
            RegisterAuthoredFloorFurniture(photo.hq3.transform, photo.interior);
        var gardenZone = HQGardenZone; if (gardenZone == null) return;
        foreach (GameObject root in gameObject.scene.GetRootGameObjects())
        {
            // In the garden, only scene roots named "H23Accessories" are scanned, as shared
            // accessories.
            if (root.name != "H23Accessories") continue;
            RegisterAuthoredFloorFurniture(root.transform, gardenZone, sharedAccessories: true);
        }
    }
    // Refresh the runtime authored-furniture registry after bespoke HQ
    // accessories (desk, clothesline, table, etc.) appear or are recreated.
    public void RefreshHQStageAccessories()
    {
        RegisterAuthoredFloorFurniture();
    }
    private void RegisterAuthoredFloorFurniture(Transform root, ZoneEditor zone, bool sharedAccessories = false)
    {
        // Destroyed entries are purged first, so the Contains checks below see live objects only.
        zone.placedObjects.RemoveAll(item => item == null);
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            string name = transform.name;
            // Shared accessory roots register only their FirePit and ClothingLine.
            if (sharedAccessories && name != "FirePit"
                && name != "ClothingLine") continue;
            // Only craft tables, letter tables, "Table 1" variants, fires, clotheslines and
            // anything whose name contains "rug" qualify.
            if (name != "Craft-Table" && name != "LetterTable" && !name.StartsWith("Table 1", System.StringComparison.Ordinal)
                && name != "Camp Fire" && name != "FirePit" && name != "ClothingLine"
                && name.IndexOf("rug", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Skip descendants of an object that already carries its own PlacedObject.
            if (transform.GetComponentInParent<PlacedObject>() != null
                && transform.GetComponent<PlacedObject>() == null) continue;
            GameObject item = transform.gameObject;
            if (name.IndexOf("rug", System.StringComparison.OrdinalIgnoreCase) >= 0)
                (item.TryGetComponent(out PlacedObject rug) ? rug : item.AddComponent<PlacedObject>()).MarkAsRug();
            if (item.TryGetComponent(out CardStorageSurface authoredStorage))
                authoredStorage.ConfigureEditorDecorations(name == "Table 1 (3)" || name == "Table 1 (4)");
            PlacedObject state = item.TryGetComponent(out PlacedObject placed) ? placed
                                 : item.AddComponent<PlacedObject>();
            if (state.cardID == null && CardManager.Instance != null)
            {
                // Fires map to card 156 and the clothesline to card 95. Other names fall back to a
                // lookup by editor prefab name.
                int cardId = name == "Camp Fire" || name == "FirePit" ? 156
                             : name == "ClothingLine" ? 95 : -1;
                if (cardId >= 0) state.cardID = CardManager.Instance.cardIDs?
                    .FirstOrDefault(card => card != null && card.idNumber == cardId);
                if (state.cardID == null)
                {
                    string prefabName = name == "Craft-Table" ? "HQCraftingTable"
                        : name == "LetterTable" ? "HQLetterTable"
                        : name.IndexOf("rug", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "HQRug" : null;
                    if (prefabName != null) state.cardID = CardManager.Instance.cardIDs?
                        .FirstOrDefault(card => card != null && card.editorPrefab != null
                            && card.editorPrefab.name == prefabName);
                }
            }
            // Once the save flag "IslandJourney.v1.Started" is nonzero, the letter table is
            // hidden, marked unplaced and removed from the zone.
            if (name == "LetterTable" && CardenSave.GetInt("IslandJourney.v1.Started", 0) != 0)
            {
                state.isPlaced = false; item.SetActive(false); zone.placedObjects.Remove(item); continue;
            }
            // An item registered earlier only gets its zone-list entry restored, and its saved
            // pose is not reloaded over the live one.
            if (authoredFloorKeys.ContainsKey(item))
            {
                if (!zone.placedObjects.Contains(item)) zone.placedObjects.Add(item); continue;
            }
            if (state.wallMounted || IsWallHangableCard(state.cardID)) continue;
            state.isPlaced = true;
            // The key is the chain of name[siblingIndex] from the root down, so renaming or
            // reordering objects in the hierarchy orphans an existing save.
            var path = new Stack<string>();
            for (Transform current = transform; current != null && current != root; current = current.parent)
                path.Push($"{current.name}[{current.GetSiblingIndex()}]");
            string key = "EDITOR_SAVE_" + zone.zoneID + ".AuthoredFloor."
                         + (sharedAccessories ? "H23Accessories/" : "") + string.Join("/", path);
            authoredFloorKeys[item] = key;
            if (!zone.placedObjects.Contains(item)) zone.placedObjects.Add(item);
            if (!CardenSave.HasKey(key)) continue;
            try
            {
                var pose = JsonUtility.FromJson<AuthoredFloorPose>(CardenSave.GetString(key, ""));
                // Non-finite values or a zone without bounds leave the scene pose untouched.
                if (pose == null || !IsFinite(pose.position) || !IsFinite(pose.rotation) || zone.zoneBounds == null) continue;
                Vector3 oldPosition = transform.position;
                Quaternion oldRotation = transform.rotation;
                // The saved pose is applied before the check, because the renderer bounds must be
                // measured at the new pose.
                transform.SetPositionAndRotation(pose.position, Quaternion.Euler(pose.rotation));
                Bounds limits = zone.zoneBounds.bounds;
                Vector3 low = limits.min, high = limits.max;
                // The check box spans the zone horizontally, and vertically from
                // minPlacementHeight to maxPlacementHeight above the zone floor. With a floor at
                // 0, 0.1 and 2 give 0.1..2.
                low.y += zone.minPlacementHeight; high.y = limits.min.y + zone.maxPlacementHeight;
                limits.SetMinMax(low, high);
                // A saved pose that puts a non-shared item's center outside the zone is discarded,
                // and the old transform is restored.
                if (!sharedAccessories && !limits.Contains(AuthoredFloorBounds(item).center)) {
                    transform.SetPositionAndRotation(oldPosition, oldRotation); continue;
                }
                // A removed flag hides the item and marks it unplaced.
                bool hidden = pose.removed && !IsMoveOnlyFurniture(item);
                state.isPlaced = !hidden; item.SetActive(!hidden);
                HQEditorItemTint.Apply(item, pose.hasTint, pose.tint);
            }
            catch (System.ArgumentException)
            {
                // A corrupt saved pose keeps the original placement.
                Debug.LogWarning("Invalid authored furniture pose; original retained.");
            }
        }
    }
    private void SaveAuthoredFloorFurniture()
    {
        // Only items still listed in the current zone are written. Keys for other zones' items
        // keep their last saved value.
        foreach (var authored in authoredFloorKeys)
        {
            if (authored.Key != null && currentZone.placedObjects.Contains(authored.Key))
            {
                CardenSave.SetString(authored.Value, JsonUtility.ToJson(new AuthoredFloorPose
                {
                    position = authored.Key.transform.position,
                    rotation = authored.Key.transform.eulerAngles,
                    removed = !authored.Key.activeSelf || !authored.Key.GetComponent<PlacedObject>().isPlaced,
                    hasTint = authored.Key.GetComponent<HQEditorItemTint>()?.HasTint ?? false,
                    tint = authored.Key.GetComponent<HQEditorItemTint>()?.Tint ?? Color.white
                }));
                // Storage boxes inside the item also record their own placement.
                foreach (CardStorageBox storage in authored.Key.GetComponentsInChildren<CardStorageBox>(true))
                    storage.RememberPlacement();
            }
        }
    }
    /// <summary>
    /// The walkway check runs only in the front garden.
    /// </summary>
    private bool BlocksEntranceWalkway(GameObject item)
    { return IsHQFrontGarden && entranceWalkway.Blocks(item, HQWallPhotoDisplay.Instance); }

    /// <summary>
    /// Index 1 is "Left", 2 is "Right", and any other value reads as "Overview".
    /// </summary>
    public string HQFieldsViewName => hqFieldsViewIndex switch {
        1 => "Left", 2 => "Right",
        _ => "Overview" };
    public static bool IsExteriorWallView(WallView view)
    {
        return view == WallView.ExteriorBack || view == WallView.ExteriorLeft
               || view == WallView.ExteriorRight || view == WallView.ExteriorFront;
    }
    // Fixed mounting slot for a camera view.
    public static bool IsMountedWallView(WallView view)
    {
        // All four exterior views count as mounted as well.
        return view == WallView.Back || view == WallView.LowerLeft || view == WallView.LowerRight
               || IsExteriorWallView(view);
    }
    public bool UsesExteriorWallInventory => UsesWallInventory && IsExteriorWallView(ActiveCameraView);
    public bool IsHQFrontGarden => currentZone != null && !currentZone.indoorOnly && currentZone.zoneID == "HQ Front Garden";
    public bool IsHQFieldsOverview => hqFieldsModeActive && hqFieldsViewIndex == 0 && IsHQFrontGarden;
    private bool IsPlayerCamp => currentZone != null && currentZone.zoneID == "PlayerBaseEditorZone";
    private static bool IsHQFieldZone(ZoneEditor zone)
    {
        return zone != null && (zone.zoneID == "LeftZone" || zone.zoneID == "HQRight"
                                || zone.zoneID == "HQ Front Garden");
    }
    private bool IsHQSelectorDestination(ZoneEditor zone)
    {
        return zone != null && (zone == HQWallPhotoDisplay.Instance?.interior || zone.zoneID == "PlayerBaseEditorZone"
                                || IsHQFieldZone(zone));
    }
    public bool IsHQExteriorEditing
    {
        // True for exterior wall inventory, or for the front garden outside its overview.
        get { return UsesExteriorWallInventory || (IsHQFrontGarden && !IsHQFieldsOverview); }
    }
    public bool IsHQFieldsNavigationActive
    {
        get { return hqFieldsModeActive && IsHQFieldZone(currentZone); }
    }
    /// <summary>
    /// Returns the first outdoor zone with the ID "HQ Front Garden", or null when there is none.
    /// </summary>
    public ZoneEditor HQGardenZone => allZones.FirstOrDefault(z => z != null && z.zoneID == "HQ Front Garden" && !z.indoorOnly);
}
