/*
 * Places small decorations on furniture in the home editor and decides which tabletop or shelf
 * holds each one. TryDecorationSupport is the central query: it tries a desk slot first, then
 * scans the zone's placed surfaces, and for single-box items it hands off to
 * TrySingleBoxDecorationSlot, which picks a discrete slot and checks it with downward raycasts.
 * Tabletop items are parented to their table so they move with it, and
 * RecoverUnsupportedAccessories returns stranded accessories to the hand. Table removal gathers
 * the table and its contents into one grouped EditorCommand that only goes ahead if inventory can
 * absorb it. Most methods read currentZone.placedObjects, and the exterior pot navigation fields
 * carry hold state between calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using TMPro;
using Unity.Cinemachine;
using DG.Tweening;

public partial class HomeEditorManager : MonoBehaviour
{
    /// <summary>
    /// Steps the selected exterior pot between shelves on the edited wall (vertical input) and
    /// between the four slots of one shelf (horizontal input). A new pose is kept only if
    /// TrySingleBoxDecorationSlot accepts it; otherwise the previous pose is restored.
    /// </summary>
    private void MoveExteriorShelfPot(Vector2 navigation)
    {
        if (currentObject == null || currentZone == null) return;
        // Shelves are sorted bottom to top by bounds center height, so index + 1 is always the
        // next shelf up.
        CardStorageSurface[] shelves = currentZone.placedObjects
            .Where(o => o != null && o.activeInHierarchy &&
                o.GetComponent<CardStorageSurface>() is { IsExteriorShelf: true } &&
                o.GetComponent<PlacedObject>().wallView == ExteriorEditingWall)
            .Select(o => o.GetComponent<CardStorageSurface>())
            .OrderBy(s => HQWallFurnitureFacing.BoundsOf(s.gameObject).center.y).ToArray();
        if (shelves.Length == 0)
        {
            SetEditorStatus("Select an exterior shelf for this pot.");
            return;
        }
        // Clears the hold state when the selection changes, so the first press on a newly selected
        // pot acts at once instead of waiting for the old repeat timer.
        if (exteriorPotNavigationTarget != currentObject)
        {
            exteriorPotNavigationTarget = currentObject;
            exteriorPotNavigationHeld = false;
        }
        CardStorageSurface preferred = DefaultWallStorageShelf;
        CardStorageSurface current = currentObject.transform.parent?.GetComponentInParent<CardStorageSurface>();
        // Uses the shelf the pot is already parented under if it is on this wall, otherwise the
        // remembered default shelf, otherwise the lowest shelf.
        CardStorageSurface shelf = shelves.Contains(current) ? current : shelves.Contains(preferred)
            ? preferred : shelves[0];
        shelf.TryDecorationArea(out Vector3 center, out Vector2 half, out Quaternion rotation);
        Bounds shape = HQWallFurnitureFacing.BoundsOf(currentObject);
        // The current slot is whichever of the four row-1 slot points lies nearest the pot's
        // bounds center.
        int slot = Enumerable.Range(0, 4).OrderBy(i => (shelf.SlotPoint(center, rotation, 1, i) - shape.center)
            .sqrMagnitude).First();
        // A squared magnitude of 0.25 is a deadzone of 0.5 on the stick.
        bool moving = navigation.sqrMagnitude > 0.25f;
        if (!moving) exteriorPotNavigationHeld = false;
        // A fresh press acts immediately; a held stick repeats every 0.24 seconds of unscaled
        // time, so repeating still works while the game's time scale is changed.
        if (moving && (!exteriorPotNavigationHeld || Time.unscaledTime >= exteriorPotRepeatAt))
        {
            exteriorPotNavigationHeld = true;
            exteriorPotRepeatAt = Time.unscaledTime + 0.24f;
            if (Mathf.Abs(navigation.y) > Mathf.Abs(navigation.x))
            {
                int index = System.Array.IndexOf(shelves, shelf);
                // Wraps in both directions: up adds 1, and down adds Length - 1, which is -1
                // modulo Length. With three shelves at index 0, down gives (0 + 2) % 3 = 2, the
                // top shelf.
                shelf = shelves[(index + (navigation.y > 0 ? 1 : shelves.Length - 1)) % shelves.Length];
                RememberWallStorageShelf(shelf.gameObject);
                shelf.TryDecorationArea(out center, out half, out rotation);
            }
            else
            {
                float horizontal = navigation.x;
                // If the shelf's right axis points away from the camera's right, the input is
                // flipped so that pressing right moves the pot right on screen.
                if (currentZone.editorCamera != null &&
                    Vector3.Dot(rotation * Vector3.right, currentZone.editorCamera.transform.right) < 0f)
                    horizontal = -horizontal;
                // Adding 3 modulo 4 steps back one slot, so slot 0 wraps to slot 3.
                slot = (slot + (horizontal > 0 ? 1 : 3)) % 4;
            }
        }
        Vector3 previousPosition = currentObject.transform.position;
        Quaternion previousRotation = currentObject.transform.rotation;
        // Rotation is applied before the bounds are measured again, because rotating the pot
        // changes its bounds.
        currentObject.transform.rotation = SurfaceDecorationRotation(
            currentObject.GetComponent<PlacedObject>().cardID, rotation);
        shape = HQWallFurnitureFacing.BoundsOf(currentObject);
        Vector3 slotPoint = shelf.SlotPoint(center, rotation, 1, slot);
        // Moves the bounds center onto the slot point and then up by half the height plus 0.01, so
        // the bottom rests just above the slot. TrySingleBoxDecorationSlot then refines this and
        // checks occupancy.
        currentObject.transform.position += slotPoint - shape.center + Vector3.up *
            (shape.extents.y + 0.01f);
        if (TrySingleBoxDecorationSlot(currentObject, shelf, center, half,
            rotation, checkOccupancy: true, out Vector3 supportedPosition))
        {
            currentObject.transform.position = supportedPosition;
        }
        else currentObject.transform.SetPositionAndRotation(previousPosition, previousRotation);
    }

    // Place a small item inside the footprint of a solid vertical prop.
    public bool TryTabletopSupport(GameObject item, out CardStorageSurface support)
    {
        support = null;
        // Rugs never count as tabletop items.
        if (item == null || currentZone == null || item.GetComponent<PlacedObject>()?.IsRug == true) return false;
        CardStorageSurface parent = item.transform.parent != null
            ? item.transform.parent.GetComponentInParent<CardStorageSurface>() : null;
        // Fast path: an item already parented under an active tabletop in this zone keeps that
        // support without any geometry test.
        if (parent != null && parent.isActiveAndEnabled && parent.IsTabletop &&
            currentZone.placedObjects.Contains(parent.gameObject))
        {
            support = parent; return true;
        }
        // Surface decorations are measured with HQWallFurnitureFacing.BoundsOf, and other items
        // with ObjectBounds.
        Bounds item_bounds = IsSurfaceDecoration(item.GetComponent<PlacedObject>()?.cardID)
            ? HQWallFurnitureFacing.BoundsOf(item) : ObjectBounds(item);
        // Zero-size bounds cannot be tested against a footprint.
        if (item_bounds.size.sqrMagnitude < 0.000001f) return false;

        foreach (GameObject candidate in currentZone.placedObjects)
        {
            // Skips the item itself and its own children, since nothing parented to the item can
            // support it.
            if (candidate == null || candidate == item || !candidate.activeInHierarchy ||
                candidate.transform.IsChildOf(item.transform) ||
                !candidate.TryGetComponent(out CardStorageSurface surface) || !surface.IsTabletop ||
                !surface.TryDecorationArea(out Vector3 top_center, out Vector2 half,
                    out Quaternion rotation)) continue;
            // Expresses the offset in the surface's frame so local x is compared with half.x and
            // local z with half.y. Only the bounds center has to lie inside the footprint.
            Vector3 local = Quaternion.Inverse(rotation) * (item_bounds.center - top_center);
            // Items that need furniture support may sit up to 0.4 above or below the top; others
            // must be within 0.08. The first surface that passes wins, not the nearest.
            float height_limit = RequiresFurnitureSupport(item) ? 0.4f : 0.08f;
            if (Mathf.Abs(item_bounds.min.y - top_center.y) <= height_limit &&
                Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.y)
            {
                support = surface; return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Parents to the table every placed object or free CardStorageBox whose tabletop support
    /// resolves to this table. Boxes held by PushPullLogic are left out, and Distinct drops boxes
    /// that are already in the zone list.
    /// </summary>
    private void AttachTabletopContents(GameObject table)
    {
        if (table == null || currentZone == null || !table.TryGetComponent(out CardStorageSurface surface) ||
            !surface.IsTabletop) return;
        foreach (GameObject item in currentZone.placedObjects
            .Concat(FindObjectsByType<CardStorageBox>(FindObjectsSortMode.None)
                .Where(box => box != null && (PushPullLogic.Instance == null ||
                    !PushPullLogic.Instance.IsHolding(box.gameObject)))
                .Select(box => box.gameObject)).Distinct().ToArray())
        {
            // Items already under the table are skipped, and the support check must name this
            // exact surface, not just any tabletop.
            if (item == null || item == table || !item.activeInHierarchy ||
                item.transform.IsChildOf(table.transform) ||
                !TryTabletopSupport(item, out CardStorageSurface support) || support != surface) continue;
            // Settling may still be running. Resolve it before the item inherits the tabletop frame.
            item.GetComponent<EditorFurnitureSettling>()?.CompleteImmediately();
            // Accessories are dropped so their bounds bottom sits 0.006 above the tabletop center
            // height before they are parented.
            if (RequiresFurnitureSupport(item))
            {
                Bounds item_bounds = HQWallFurnitureFacing.BoundsOf(item);
                item.transform.position += Vector3.up *
                    (surface.TabletopCenter.y + 0.006f - item_bounds.min.y);
            }
            // Keeping the world pose while reparenting leaves the item where it is but makes it
            // follow the table from now on.
            item.transform.SetParent(table.transform, true);
        }
    }

    private void AttachAllTabletopContents()
    {
        if (currentZone == null) return;
        // Every placed object is passed in; anything that is not a tabletop returns at once.
        foreach (GameObject table in currentZone.placedObjects.ToArray()) AttachTabletopContents(table);
    }

    // Accessories and furnishings depend on a host.
    public static bool RequiresFurnitureSupport(GameObject item)
    {
        // True only for surface decorations that are not wall mounted and cannot stand on the
        // floor or ground.
        PlacedObject placement = item != null ? item.GetComponent<PlacedObject>() : null;
        return placement != null && !placement.wallMounted && IsSurfaceDecoration(placement.cardID) &&
            !placement.cardID.SupportsEditorSurface(CardID.EditorSurface.FloorOrGround);
    }

    public bool HasAccessorySupport(GameObject item)
    {
        // An item counts as supported if it is on a tabletop, or if a decoration surface would
        // rest it within 0.08 of its current height.
        return TryTabletopSupport(item, out _) || (TryDecorationSupport(item,
            out _, out Vector3 supported_position) &&
            Mathf.Abs(supported_position.y - item.transform.position.y) <= 0.08f);
    }

    // Return unreachable floor/rug accessories to hand. Rebuilding a room's
    // structure cannot silently destroy support decisions made earlier.
    public int RecoverUnsupportedAccessories()
    {
        // Does nothing and reports 0 while saving is suspended, while an object is being edited,
        // or while a photo is being moved.
        if (currentZone == null || CardManager.Instance == null || CardenSave.WritesSuspended ||
            EditingObject != null ||
            GetComponent<HQWallItemSelection>()?.IsMovingPhoto == true) return 0;
        // Attaching first lets TryTabletopSupport take its parent fast path for items already
        // sitting on tables.
        AttachAllTabletopContents();
        GameObject[] unsupported = currentZone.placedObjects.Where(item => item != null &&
            item.activeInHierarchy && item.GetComponent<PlacedObject>()?.isPlaced == true &&
            RequiresFurnitureSupport(item) && !HasAccessorySupport(item)).ToArray();
        if (unsupported.Length == 0)
        {
            return 0;
        }
        var groups = unsupported.GroupBy(item => item.GetComponent<PlacedObject>().cardID).ToArray();
        // All or nothing: if any card type cannot take its full count back, nothing is returned.
        // For example, three unsupported mugs with room for only two leaves all three placed.
        if (groups.Any(group => !group.Key.CanAcceptQuantity(group.Count())))
        {
            SetEditorStatus("Make room in your hand to recover unsupported desk accessories. Nothing was lost.");
            return 0;
        }
        // Quantities are credited before any object is destroyed. Each item is then removed from
        // the zone list and the manager list, and its placed count drops by one.
        foreach (var group in groups)
            group.Key.SetQuantity(group.Key.quantity + group.Count());
        foreach (GameObject item in unsupported)
        {
            PlacedObject placement = item.GetComponent<PlacedObject>();
            placement.isPlaced = false;
            // Deactivating removes the item from later activeInHierarchy checks at once, because
            // Unity's Destroy only takes effect at the end of the frame.
            item.SetActive(false);
            currentZone.placedObjects.Remove(item);
            CardManager.Instance.placedObjects.Remove(item);
            CardManager.Instance.RemovePlacedCount(placement.cardID.idNumber, 1);
            Destroy(item);
        }
        SaveLayout();
        SetEditorStatus("Unsupported desk accessories returned to your hand.");
        return unsupported.Length;
    }

    /// <summary>
    /// Attaches contents first, then reports true if any placed PlacedObject other than the table
    /// sits under it, or if any CardStorageBox does, even an empty one.
    /// </summary>
    private bool TableHasContents(GameObject table)
    {
        if (table == null || !table.TryGetComponent(out CardStorageSurface surface) || !surface.IsTabletop) return false;
        AttachTabletopContents(table);
        return table.GetComponentsInChildren<PlacedObject>()
            .Any(item => item.gameObject != table && item.isPlaced) ||
            table.GetComponentsInChildren<CardStorageBox>().Any();
    }

    /// <summary>
    /// A surface decoration needs a prefab and placement rules, must be in the desk decorations
    /// group or be wall art that allows desks, and must allow desks or shelves.
    /// </summary>
    public static bool IsSurfaceDecoration(CardID card)
    {
        return card != null && card.editorPrefab != null && card.HasEditorPlacementRules &&
               (card.editorGroup == CardID.EditorGroup.DeskDecorations ||
                (card.editorGroup == CardID.EditorGroup.WallArt && card.SupportsEditorSurface(CardID.EditorSurface.Desk)))
               && (card.SupportsEditorSurface(CardID.EditorSurface.Desk) ||
                   card.SupportsEditorSurface(CardID.EditorSurface.Shelf));
    }

    /// <summary>
    /// Exterior shelves take only exterior flower pots. Four-wide shelves need shelf support, and
    /// tabletops need tabletop support, or desk support if the surface accepts decorations. Any
    /// other surface kind is rejected.
    /// </summary>
    public static bool CanDecorateSurface(CardID card, CardStorageSurface surface)
    {
        return IsSurfaceDecoration(card) && surface != null && surface.isActiveAndEnabled &&
               surface.CanSupportItems && (!surface.IsExteriorShelf || IsExteriorFlowerPot(card)) &&
               (surface.IsFourWideShelf ? card.SupportsEditorSurface(CardID.EditorSurface.Shelf) :
               surface.IsTabletop && (card.SupportsEditorSurface(CardID.EditorSurface.Tabletop) ||
                (surface.AcceptsEditorDecorations && card.SupportsEditorSurface(CardID.EditorSurface.Desk))));
    }

    /// <summary>
    /// Returns the supporting surface and the position the item should move to. The order of checks
    /// is: frame check, desk inventory while editing, the current desk slot, a scan of candidate
    /// surfaces, and a final slot re-snap. On failure, support is null and position is the current
    /// position.
    /// </summary>
    public bool TryDecorationSupport(GameObject item, out CardStorageSurface support,
        out Vector3 position, IEnumerable<GameObject> additional = null)
    {
        support = null;
        Vector3 current_position = item != null ? item.transform.position : Vector3.zero;
        position = current_position;
        CardID card = item != null ? item.GetComponent<PlacedObject>()?.cardID : null;
        // Frames count as decorations only when they are desk mounted.
        if (item != null && HQWallFurnitureFacing.IsFrame(item) &&
            item.GetComponent<PlacedObject>()?.deskMounted != true) return false;
        if (!IsSurfaceDecoration(card) || currentZone == null) return false;
        // While the desk inventory is in use, the item being edited follows the selected desk
        // slot.
        if (UsesDeskInventory && item == EditingObject)
            return TryDeskSupport(item, SelectedDeskSlot, out support, out position, true);

        // Keep a tested desk slot whenever the item still fits it. This stops a
        // surface model from resting on a drawer/cabinet corner. Large models
        // may fail here and use the cabinet raycast below.
        int current_slot = DeskSlotForItem(item);
        // A single-box item being edited skips this step so it can leave its current slot.
        if (current_slot >= 0 && (item != EditingObject || !card.usesSingleCardBoxSlot))
        {
            if (TryDeskSlot(current_slot, out Vector3 slot_position, out _, out _))
            {
                Vector3 offset = ObjectBounds(item).center - slot_position;
                // The item keeps its slot only while its bounds center stays within 0.12 of the
                // slot point on both x and z.
                if (Mathf.Abs(offset.x) < 0.12f && Mathf.Abs(offset.z) < 0.12f &&
                    TryDeskSupport(item, current_slot, out support, out position, false)) return true;
            }
        }

        Bounds item_bounds = HQWallFurnitureFacing.BoundsOf(item);
        Vector3 item_size = item_bounds.size;
        if (item_size.sqrMagnitude < 0.000001f) return false;
        // One running best score serves both branches. Single-box cards score by squared distance
        // to a slot, and other cards by height gap. Because the card is fixed for the call, only
        // one kind of score is compared.
        float best_height_error = float.PositiveInfinity;
        foreach (GameObject candidate in currentZone.placedObjects.Concat(additional ?? System.Array
            .Empty<GameObject>()).Distinct())
        {
            if (candidate == null || candidate == item || !candidate.activeInHierarchy ||
                !candidate.TryGetComponent(out CardStorageSurface surface) ||
                !CanDecorateSurface(card, surface) ||
                (IsHQExteriorEditing && (!surface.IsExteriorShelf ||
                candidate.GetComponent<PlacedObject>().wallView != ExteriorEditingWall)) ||
                !surface.TryDecorationArea(out Vector3 top_center, out Vector2 half,
                    out Quaternion rotation)) continue;
            if (card.usesSingleCardBoxSlot)
            {
                // Occupancy is checked only for the item being edited, and only when no extra
                // candidates were passed in.
                if (TrySingleBoxDecorationSlot(item, surface, top_center, half, rotation,
                    additional == null && item == EditingObject, out Vector3 slot_position))
                {
                    Vector3 offset = slot_position - item.transform.position;
                    float score = offset.sqrMagnitude;
                    if (score < best_height_error)
                    {
                        best_height_error = score;
                        support = surface; position = slot_position;
                    }
                }
                continue;
            }
            Vector3 right = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;
            Vector3 offset_from_top = item_bounds.center - top_center;
            float horizontal_distance = Mathf.Abs(Vector3.Dot(offset_from_top, right));
            float vertical_distance = Mathf.Abs(Vector3.Dot(offset_from_top, forward));
            // Projects the bounds extents onto the surface axes to get footprint half-widths. For
            // a surface turned 90 degrees about y, right becomes (0, 0, -1), so horizontal_extent
            // is extents.z.
            float horizontal_extent = Vector3.Dot(item_bounds.extents,
                new Vector3(Mathf.Abs(right.x), 0f, Mathf.Abs(right.z)));
            float vertical_extent = Vector3.Dot(item_bounds.extents,
                new Vector3(Mathf.Abs(forward.x), 0f, Mathf.Abs(forward.z)));
            // The whole footprint must fit inside the area with a 0.01 margin, not just the
            // center.
            if (horizontal_distance + horizontal_extent > half.x - 0.01f ||
                vertical_distance + vertical_extent > half.y - 0.01f) continue;

            // Among the surfaces that fit, the one whose top is closest to the item's bottom wins.
            float height_error = Mathf.Abs(item_bounds.min.y - top_center.y);
            if (height_error >= best_height_error) continue;
            best_height_error = height_error;
            support = surface;
            // Places the bounds bottom 0.006 above the surface top.
            position = item.transform.position + Vector3.up * (top_center.y + 0.006f - item_bounds.min.y);
        }
        // A 1x4 shelf has one vertical lip per container. The correct cell is
        // the one nearest the candidate's horizontal bounds center, which alone
        // selects the shelf's left, inner-left, inner-right, or right slot.
        if (support != null && card.usesSingleCardBoxSlot && item == EditingObject)
        {
            // Sets the item's rotation as a side effect; this has to happen before the re-snap
            // because the slot search measures the rotated bounds.
            item.transform.rotation = SurfaceDecorationRotation(card, support.PlacementRotation);
            if (support.TryDecorationArea(out Vector3 slot_center, out Vector2 slot_half,
                out Quaternion slot_rotation))
                TrySingleBoxDecorationSlot(item, support, slot_center, slot_half, slot_rotation,
                    true, out position);
        }
        return support != null;
    }

    private static Quaternion SurfaceDecorationRotation(CardID card, Quaternion surfaceRotation)
    {
        // Exterior flower pots always get a -90 degree tilt about x; other cards use their
        // placement Euler angles, applied after the surface rotation.
        return surfaceRotation * Quaternion.Euler(IsExteriorFlowerPot(card)
            ? new Vector3(-90f, 0f, 0f) : card.editorPlacementEuler);
    }

    internal static Quaternion CardPreviewRotation(CardID card, Quaternion requestedRotation)
    {
        // Only the yaw of the requested rotation is kept. Mailboxes also keep their prefab's local
        // rotation.
        if (IsHQMailboxCard(card))
            return Quaternion.Euler(0f, requestedRotation.eulerAngles.y, 0f) *
                card.editorPrefab.transform.localRotation;
        return IsExteriorFlowerPot(card)
            ? SurfaceDecorationRotation(card, Quaternion.Euler(0f, requestedRotation.eulerAngles.y, 0f))
            : Quaternion.Euler(0f, requestedRotation.eulerAngles.y, 0f) * Quaternion.Euler(card.editorPlacementEuler);
    }

    /// <summary>
    /// Returns the position that moves the item's bounds onto the nearest legal slot of the
    /// surface. Exterior pots are also rotated to face the surface as a side effect.
    /// </summary>
    private bool TrySingleBoxDecorationSlot(GameObject item, CardStorageSurface surface,
        Vector3 center, Vector2 half, Quaternion rotation, bool checkOccupancy,
        out Vector3 position)
    {
        position = item.transform.position;
        CardID item_card = item.GetComponent<PlacedObject>()?.cardID;
        if (IsExteriorFlowerPot(item_card))
            item.transform.rotation = SurfaceDecorationRotation(item_card, rotation);
        // Syncs physics so the raycasts below hit colliders at the transforms' current poses,
        // including a rotation just applied.
        Physics.SyncTransforms();
        Bounds shape = IsExteriorFlowerPot(item_card)
            ? HQWallFurnitureFacing.BoundsOf(item) : ObjectBounds(item);
        Vector3 local = Quaternion.Inverse(rotation) * (shape.center - center);
        // Rejects the item if its center lies more than 0.15 outside the area, or if its bottom is
        // more than 0.65 from the surface height.
        if (Mathf.Abs(local.x) > half.x + 0.15f || Mathf.Abs(local.z) > half.y + 0.15f ||
            Mathf.Abs(shape.min.y - center.y) > 0.65f) return false;
        if (checkOccupancy && surface.IsSingleBoxTabletop && surface.HasOtherTabletopItem(item)) return false;
        // A four-wide shelf gives four row-1 points, a single-box tabletop gives its center, and
        // any other tabletop gives a row-by-column grid of points.
        var slots = new List<Vector3>();
        if (surface.IsFourWideShelf)
            for (int i = 0; i < 4; i++) slots.Add(surface.SlotPoint(center, rotation, 1, i));
        else if (surface.IsSingleBoxTabletop) slots.Add(center);
        else for (int r = 0; r < surface.TabletopRows; r++)
            for (int c = 0; c < surface.TabletopColumns; c++) slots.Add(surface.TabletopPoint(1, c, r));
        if (slots.Count == 0) return false;
        // A wide model can span several quarter-cells; rest it on the highest
        // legal table surface beneath its complete footprint, not on its center.
        Vector3 slot = slots.OrderBy(p => (p - shape.center).sqrMagnitude).First();
        const float offset_z_tolerance = 0.415f;
        const float rest_height = 0.01f, probe_height = 0.12f, probe_reach = 0.2f, level_tolerance = 0.045f;
        float highest = float.NegativeInfinity, lowest = float.PositiveInfinity;
        // Probes four corners at ±0.335 along the surface's x and ±0.415 along its z. Each ray
        // starts 0.12 above the slot and reaches 0.2 down, so it finds tops from 0.12 above to
        // 0.08 below the slot.
        for (int x = -1; x <= 1; x += 2)
        {
            for (int z = -1; z <= 1; z += 2)
            {
                // Do not inspect unrelated compartments inside a tall locker.
                // The opposite side can belong to another room, so every hit
                // must identify this exact furniture instance.
                RaycastHit[] hits = Physics.RaycastAll(slot + rotation * new Vector3(x * 0.335f,
                    probe_height, z * offset_z_tolerance), Vector3.down, probe_reach, ~0,
                    QueryTriggerInteraction.Ignore)
                    .Where(h => !h.transform.IsChildOf(item.transform) &&
                        h.collider.GetComponentInParent<CardStorageSurface>() == surface &&
                        !surface.IgnoresInteractionCollider(h.collider) &&
                        Vector3.Dot(h.normal, Vector3.up) > 0.98f).ToArray();
                // If any corner has no valid hit, the slot is rejected.
                if (hits.Length == 0) return false;
                float height = hits.Max(h => h.point.y);
                highest = Mathf.Max(highest, height);
                lowest = Mathf.Min(lowest, height);
            }
        }
        // Corner heights more than 0.045 apart mean the footprint straddles a step, so the slot is
        // rejected.
        if (highest - lowest > level_tolerance)
            return false;
        slot.y = highest;
        // Moves the bounds center onto the slot horizontally and the bottom to 0.01 above the
        // highest hit. For example, with a hit at 1.0 and the bottom at 1.2, y changes by 1.0 +
        // 0.01 - 1.2 = -0.19.
        position = position + new Vector3(slot.x - shape.center.x, slot.y + rest_height - shape.min.y,
            slot.z - shape.center.z);
        return true;
    }

    private void ReattachDecoration(GameObject item)
    {
        // Snaps and parents the item only when its supported position is within 0.08 of its
        // current height, so items far from any surface stay where they are.
        if (item == null || !IsSurfaceDecoration(item.GetComponent<PlacedObject>()?.cardID)) return;
        if (!TryDecorationSupport(item, out CardStorageSurface surface, out Vector3 supported_position) ||
            Mathf.Abs(supported_position.y - item.transform.position.y) > 0.08f) return;
        item.transform.position = supported_position;
        item.transform.SetParent(surface.transform, true);
    }

    public bool DecorationPlacementValid(GameObject item)
    {
        // With no decoration inventory in use, every placement counts as valid.
        return !UsesDecorationInventory ||
            TryDecorationSupport(item, out _, out _);
    }

    /// <summary>
    /// Builds one grouped command that removes the table and its placed contents together. It
    /// refuses if any box still holds cards or if any piece lacks a return card.
    /// GetComponentsInChildren includes the table's own PlacedObject, which is kept even when it is
    /// not marked as placed.
    /// </summary>
    private bool PrepareTableRemoval(GameObject table, out EditorCommand command)
    {
        command = null;
        AttachTabletopContents(table);
        if (table.GetComponentsInChildren<CardStorageBox>().Any(box => box.UsedSlots > 0))
        {
            SetEditorStatus("Empty the card boxes on this table first. Stored cards are safe.");
            return false;
        }
        var entries = new List<EditorCommand>();
        foreach (PlacedObject child in table.GetComponentsInChildren<PlacedObject>())
        {
            if (child.gameObject != table && !child.isPlaced) continue;
            if (child.cardID == null)
            {
                SetEditorStatus("A tabletop item has no return card. Nothing was removed.");
                return false;
            }
            // Do not record an intermediate settling pose. Apply the accessory's
            // final tabletop pose while handling the complete table command.
            child.GetComponent<EditorFurnitureSettling>()?.CompleteImmediately();
            // The before and after poses are the same; only presence changes. stockDelta is 1
            // because a null card has already returned above.
            entries.Add(new EditorCommand
            {
                obj = child.gameObject, zone = currentZone, card = child.cardID,
                before = new EditorPose(child.gameObject), after = new EditorPose(child.gameObject),
                beforePresent = true, afterPresent = false,
                stockDelta = child.cardID != null ? 1 : 0
            });
        }
        // Every box under the table must have its own entry, meaning a placed PlacedObject on the
        // same object; otherwise its card could not be returned.
        if (table.GetComponentsInChildren<CardStorageBox>().Any(box =>
            !entries.Any(e => e.obj == box.gameObject)))
        {
            SetEditorStatus("A tabletop box has no return card. Nothing was removed.");
            return false;
        }
        command = new EditorCommand { obj = table, zone = currentZone, tableGroup = entries.ToArray() };
        return TableRemovalInventoryFits(command, false);
    }

    /// <summary>
    /// With present false, the hand must accept each card's returned count. With present true (the
    /// Undo direction), stock must already hold that many to put back. Entries are grouped per
    /// card, so two identical mugs need room for 2.
    /// </summary>
    private bool TableRemovalInventoryFits(EditorCommand command, bool present)
    {
        foreach (var group in command.tableGroup.Where(e => e.card != null).GroupBy(e => e.card))
        {
            int change = group.Sum(e => e.stockDelta);
            if (present ? group.Key.quantity < change : !group.Key.CanAcceptQuantity(change))
            {
                SetEditorStatus("Make room for all returned cards, or restore the cards needed for Undo. Nothing changed.");
                return false;
            }
        }
        return true;
    }
}
