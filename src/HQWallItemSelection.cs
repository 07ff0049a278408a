/*
 * Keeps track of which placed item the home editor's selection points at, and draws a world-space
 * rectangle outline around it every frame. Each LateUpdate rebuilds the candidate list from the
 * current zone or the exterior items, filtered by wall, camera frustum and editor mode. It sorts
 * that list and restores the selection remembered for the zone and view. It then handles input
 * (photo actions, stick and button navigation, mouse hover, hold-to-edit) and finally draws
 * outlines. In camera-arrow-loop mode the navigation sequence has one extra slot before the items
 * and one after, which stand for switching walls and are tracked by SelectedWallChange. The two
 * wall photo slots of HQWallPhotoDisplay join the list and have their own moving-photo state for
 * dragging, rotating, resizing and confirming or cancelling.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.InputSystem;

/// <summary>
/// Expects a HomeEditorManager on the same GameObject, which Awake looks up.
/// </summary>
public sealed class HQWallItemSelection : MonoBehaviour
{
    /// <summary>
    /// Set once in Awake; members that run after contextActive is true assume it is non-null.
    /// </summary>
    HomeEditorManager editor;
    /// <summary>
    /// Candidate list rebuilt and re-sorted by every RefreshItems call; navigation indices and the
    /// wall-change sequence are positions in this list.
    /// </summary>
    readonly List<GameObject> items = new List<GameObject>();
    /// <summary>
    /// Scratch list used in DrawOutlines: the items plus the object being edited, if it is not
    /// already among them.
    /// </summary>
    readonly List<GameObject> outlinedItems = new List<GameObject>();
    /// <summary>
    /// One outline per outlined item, parented under that item; entries are destroyed and removed
    /// once their item leaves outlinedItems or is destroyed.
    /// </summary>
    readonly Dictionary<GameObject, GuidebookStickerOutline> outlines = new Dictionary<GameObject, GuidebookStickerOutline>();
    /// <summary>
    /// Keys are collected here first so the outlines dictionary is not modified while it is being
    /// enumerated.
    /// </summary>
    readonly List<GameObject> obsoleteOutlines = new List<GameObject>();
    /// <summary>
    /// Shared buffer for GetComponentsInChildren in VisualBounds and LocalOutlineBounds, so neither
    /// of them may call the other while iterating it.
    /// </summary>
    readonly List<Renderer> boundsRenderers = new List<Renderer>();
    /// <summary>
    /// A ray that fills all 32 slots is treated as obscured, because further blockers may have been
    /// dropped.
    /// </summary>
    readonly RaycastHit[] outlineSightHits = new RaycastHit[32];
    readonly Vector3[] outlineCorners = new Vector3[4];
    readonly Plane[] frustumPlanes = new Plane[6];
    /// <summary>
    /// Together with lastZone, this forms the key under which the outgoing selection is saved; it
    /// is reset to Room when the editor context ends.
    /// </summary>
    HomeEditorManager.WallView lastView = HomeEditorManager.WallView.Room;
    /// <summary>
    /// SelectedColor marks the plain selection; MovingColor and InvalidColor mark a moved photo or
    /// the edited object, depending on whether its preview is valid or blocked.
    /// </summary>
    public static readonly Color SelectedColor = new Color(0.35f, 1f, 0.48f);
    public static readonly Color MovingColor = new Color(1f, 0.82f, 0.18f);
    public static readonly Color InvalidColor = new Color(1f, 0.30f, 0.25f);
    /// <summary>
    /// Remembers the last selection for each zone and view pair, so switching back to a wall
    /// restores it; SelectFirstShelf removes the entry for the current pair.
    /// </summary>
    readonly Dictionary<(ZoneEditor zone, HomeEditorManager.WallView view), GameObject> viewSelections =
        new Dictionary<(ZoneEditor, HomeEditorManager.WallView), GameObject>();
    /// <summary>
    /// Slot (0 or 1) of the photo currently being moved; -1 when no photo is moving.
    /// </summary>
    int movingPhoto = -1;
    /// <summary>
    /// Slot pressed by the mouse. Releasing the button toggles the photo style, while holding it
    /// for 0.18 s starts a drag; -1 when nothing is pressed.
    /// </summary>
    int pressedPhoto = -1;
    /// <summary>
    /// Created lazily from a Resources shader the first time an outline is drawn, and destroyed in
    /// OnDestroy.
    /// </summary>
    Material selectionOverlayMaterial;
    ZoneEditor lastZone;
    public GameObject SelectedItem { get; private set; }
    /// <summary>
    /// -1 or +1 while the wall-switch slot before or after the items is chosen, and 0 otherwise;
    /// whenever it is non-zero, SelectedItem is null.
    /// </summary>
    public int SelectedWallChange { get; private set; }
    /// <summary>
    /// True only when the zone has an interior view and the editor is in wall inventory, exterior
    /// editing, or floor inventory with the furniture camera unlocked.
    /// </summary>
    public bool UsesCameraArrowLoop => editor != null && editor.currentZone?.interiorView != null &&
        (editor.UsesWallInventory || editor.IsHQExteriorEditing || editor.UsesFloorInventory && !editor.FurnitureCameraLocked);
    public int ItemCount => items.Count;
    /// <summary>
    /// Written by RefreshItems; false means no open editor, zone or enabled editor, and everything
    /// is cleared.
    /// </summary>
    bool contextActive;
    /// <summary>
    /// Unscaled time before which a held stick does not step again; it is reset to 0 when the stick
    /// is released, so the next push acts at once.
    /// </summary>
    float nextNavigation;
    /// <summary>
    /// Set by SelectFirstShelf so that RefreshItems picks the first shelf in the list; it is
    /// dropped once a shelf is found or defaultSelectionDeadline has passed.
    /// </summary>
    bool preferFirstShelf;
    float defaultSelectionDeadline;
    /// <summary>
    /// Buffer for the downward support ray; hits beyond 64 are not seen.
    /// </summary>
    readonly RaycastHit[] floorSupportHits = new RaycastHit[64];

    /// <summary>
    /// Samples 8 points on the selected outline (the 4 corners and the midpoint of each edge).
    /// Returns true when any point is behind the camera, outside the viewport, or has a visible
    /// renderer or terrain between it and the camera. Returns false when there is no camera, no
    /// selection, or no active outline.
    /// </summary>
    public bool SelectedOutlineObscured(Camera camera)
    {
        if (camera == null || SelectedItem == null ||
            !outlines.TryGetValue(SelectedItem, out var outline) || !outline.gameObject.activeInHierarchy) return false;
        outline.rectTransform.GetWorldCorners(outlineCorners);
        for (int edge = 0; edge < 4; edge++)
            for (int sample = 0; sample < 2; sample++)
            {
                // Sample 0 is the corner and sample 1 is halfway to the next corner; for edge 3
                // the % 4 wraps back to corner 0.
                var point = Vector3.Lerp(outlineCorners[edge], outlineCorners[(edge + 1) % 4], sample * 0.5f);
                var viewport = camera.WorldToViewportPoint(point);
                if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
                    return true;
                var ray = camera.ViewportPointToRay(viewport);
                // The distance along the ray to the point is shortened by 2.5 cm, so the surface
                // right behind the outline does not count as a blocker; a point at or behind the
                // ray origin is skipped.
                float distance = Vector3.Dot(point - ray.origin, ray.direction) - 0.025f;
                if (distance <= 0f) continue;
                int count = Physics.RaycastNonAlloc(ray, outlineSightHits, distance, camera.cullingMask,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    var blocker = outlineSightHits[i].collider;
                    // Colliders that belong to the player never hide the outline.
                    if (blocker == null || blocker.GetComponentInParent<playerMovement>() != null) continue;
                    var blockerRend = blocker.GetComponent<Renderer>();
                    if (blockerRend == null) blockerRend = blocker.GetComponentInChildren<Renderer>();
                    // A hit blocks only if it has an enabled, rendered, non-proxy renderer on
                    // itself or a child, or is terrain; invisible colliders are ignored.
                    if ((blockerRend != null && blockerRend.enabled && !blockerRend.forceRenderingOff &&
                         !PlacementProximity.IsProxyRenderer(blockerRend)) ||
                        blocker.GetComponent<Terrain>() != null) return true;
                }
                // A full hit buffer means some hits may have been dropped, so the point is
                // reported as obscured rather than assumed clear.
                if (count == outlineSightHits.Length) return true;
            }
        return false;
    }

    /// <summary>
    /// Clears any wall-switch slot and the remembered selection for this zone and view, then asks
    /// RefreshItems to prefer a shelf for up to one unscaled second. A pending photo action with a
    /// frame chosen in the picker takes priority and ends the call early.
    /// </summary>
    public void SelectFirstShelf()
    {
        SelectedWallChange = 0;
        SelectedItem = null;
        if (editor != null && editor.currentZone != null)
            viewSelections.Remove((editor.currentZone, editor.ActiveCameraView));
        preferFirstShelf = true;
        defaultSelectionDeadline = Time.unscaledTime + 1f;
        RefreshItems();
        // Uses the same input gates as CanBrowse, except that placement-input readiness is also
        // accepted and the hand state is not checked.
        bool canUseFile = editor != null && !CardenPauseMenu.IsPaused && !ControlBindingSettings.IsListening &&
            (editor.WorldInputReady || editor.PlacementInputReady) &&
            (systemManager.Instance == null || !systemManager.Instance.IsFieldGuideVisible);
        if (canUseFile && HQFramePhotoPicker.SelectedFrame(editor) != null && HandlePhotoAction())
        { DrawOutlines(); return; }
        // The editor's default wall storage shelf overrides whatever RefreshItems picked, but only
        // if that shelf is in the current list.
        var firstShelf = editor?.DefaultWallStorageShelf;
        if (firstShelf != null && items.Contains(firstShelf.gameObject))
        {
            SelectedItem = firstShelf.gameObject;
            preferFirstShelf = false;
        }
        if (editor != null && editor.UsesDeskInventory) { DrawOutlines(); return; }
    }

    /// <summary>
    /// Gate for all browsing input. editor.WorldInputReady is read only after contextActive is
    /// true, so editor is non-null by then. The TestingHand must exist, be closed and not be
    /// transitioning.
    /// </summary>
    bool CanBrowse => contextActive && !CardenPauseMenu.IsPaused && !ControlBindingSettings.IsListening && editor.WorldInputReady &&
        (systemManager.Instance == null || !systemManager.Instance.IsFieldGuideVisible) &&
        TestingHand.Instance != null && TestingHand.Instance.CurrentState == TestingHand.HandState.Closed &&
        !TestingHand.Instance.IsTransitioning;

    void Awake() { editor = GetComponent<HomeEditorManager>(); }

    /// <summary>
    /// Order matters: the list is refreshed first, desk inventory skips all input, and a moving
    /// photo takes input exclusively before any browsing. Every path ends in DrawOutlines, so
    /// outlines follow the state of this frame.
    /// </summary>
    void LateUpdate()
    {
        RefreshItems();
        if (editor != null && editor.UsesDeskInventory) { DrawOutlines(); return; }
        if (HandleMovingPhoto()) { DrawOutlines(); return; }
        if (CanBrowse)
        {
            if (HandlePhotoAction()) { DrawOutlines(); return; }
            if (HandlePhotoRotation()) { DrawOutlines(); return; }
            Vector2 navigation = HomeEditorManager.NavigationInput();
            // A held stick steps at most once every 0.24 s; no navigation happens while an
            // item-select hold is in progress.
            if (navigation.sqrMagnitude < 0.1f) nextNavigation = 0f;
            else if (!editor.ItemSelectHoldActive && Time.unscaledTime >= nextNavigation)
            {
                NavigateSpatial(navigation);
                nextNavigation = Time.unscaledTime + 0.24f;
            }
            // The rotate actions step through the list only when DemoKeyboardInput.ControllerHeld
            // also reports the action.
            if (!editor.ItemSelectHoldActive && DemoKeyboardInput.ControllerHeld("RotateObject") &&
                DemoKeyboardInput.Pressed("RotateObject"))
                Navigate(1);
            else if (!editor.ItemSelectHoldActive && DemoKeyboardInput.ControllerHeld("ReverseRotation") &&
                DemoKeyboardInput.Pressed("ReverseRotation"))
                Navigate(-1);
            // Hovering runs only on mouse movement or a click this frame, so a still cursor does
            // not undo stick navigation. It is skipped over UI controls and while the center
            // pointer is used in wall inventory.
            if (!editor.ItemSelectHoldActive && (!editor.UsesWallInventory || !HomeEditorManager.CenterPointerActive) && Mouse.current != null &&
                (Mouse.current.delta.ReadValue().sqrMagnitude > 0.1f || Mouse.current.leftButton.wasPressedThisFrame) &&
                !HQInteriorEditorView.PointerOverControls)
                HoverItem();
            // PollItemSelectHold tracks a press-and-hold on the current selection and, once it
            // completes, the selection is edited. A hold is cancelled while the interior view
            // blocks the pointer, and also outside browsing unless a delete confirmation is
            // waiting.
            if (!HQInteriorEditorView.BlocksPointer && editor.PollItemSelectHold(SelectedItem)) EditSelected();
            else if (HQInteriorEditorView.BlocksPointer) editor.CancelItemSelectHold();
        }
        else if (!editor.DeleteConfirmationPending) editor.CancelItemSelectHold();
        DrawOutlines();
    }

    /// <summary>
    /// Rebuilds items, saves the outgoing selection under the old zone and view, and picks the new
    /// selection with this priority: edited object, then the previous or remembered selection, then
    /// the first item. It also resolves the first-shelf preference and clears the item when a
    /// wall-switch slot is active.
    /// </summary>
    public void RefreshItems()
    {
        // When the context ends, the list, the selection and the wall slot are cleared and the
        // outlines are hidden but kept.
        contextActive = editor != null && editor.isActiveAndEnabled && editor.isEditorOpen && editor.currentZone != null;
        if (!contextActive)
        {
            SelectedWallChange = 0;
            items.Clear();
            SelectedItem = null;
            HideOutlines();
            lastView = HomeEditorManager.WallView.Room;
            return;
        }
        var previous = SelectedItem;
        var view = editor.IsHQExteriorEditing ? editor.ExteriorEditingWall : editor.ActiveCameraView;
        // A wall-switch slot survives only while the arrow loop applies and the zone and view are
        // unchanged.
        if (!UsesCameraArrowLoop || lastZone != editor.currentZone || lastView != view) SelectedWallChange = 0;
        // The outgoing selection is stored before the key changes, so returning to that zone and
        // view brings it back.
        if (lastZone != null && previous != null) viewSelections[(lastZone, lastView)] = previous;
        // After a zone or view change, the remembered item for the new key becomes the candidate;
        // it is used only if it is still in the rebuilt list.
        if ((lastZone != editor.currentZone || lastView != view) &&
            viewSelections.TryGetValue((editor.currentZone, view), out var remembered)) previous = remembered;
        items.Clear();
        var camera = Camera.main;
        // Frustum planes are needed only for the visibility filter outside wall inventory.
        if (camera != null && !editor.UsesWallInventory)
            GeometryUtility.CalculateFrustumPlanes(camera, frustumPlanes);
        var candidates = !editor.IsHQExteriorEditing ? editor.currentZone.placedObjects : editor.ExteriorEditorItems();
        foreach (var item in candidates)
        {
            // Candidates are dropped when they are inactive, have no placed PlacedObject, are
            // non-hangable non-box cards in interior wall inventory, or are refused by
            // CanSelectFloorItem. Exterior items on the other side are also dropped. In the
            // interior, an item off the current wall (wall inventory) or outside the camera
            // frustum is dropped, but the object being edited skips these two tests.
            if (item == null || !item.activeInHierarchy) continue;
            var info = item.GetComponent<PlacedObject>();
            if (info == null || !info.isPlaced) continue;
            if (!editor.IsHQExteriorEditing &&
                editor.UsesWallInventory && !HomeEditorManager.IsWallHangableCard(info.cardID) &&
                !HomeEditorManager.IsStorageBoxCard(info.cardID)) continue;
            if (!editor.CanSelectFloorItem(item)) continue;
            if (editor.IsHQExteriorEditing && !editor.OnExteriorEditingSide(item)) continue;
            if (!editor.IsHQExteriorEditing && item != editor.EditingObject &&
                ((editor.UsesWallInventory && !OnCurrentWall(item)) ||
                 (!editor.UsesWallInventory && camera != null && !GeometryUtility.TestPlanesAABB(frustumPlanes, VisualBounds(item))))) continue;
            items.Add(item);
        }
        // Wall photos are appended after filtering, so they take part in the sort like any other
        // item.
        AddWallPhotos();
        var wallNormal = Vector3.forward;
        // When no wall surface can be found, the wall sort is skipped and items are ordered by
        // screen x instead.
        bool wallCoordinatesValid = editor.IsHQExteriorEditing
            ? editor.TryExteriorGardenPlane(view, out _, out wallNormal)
            : HQWallFurnitureFacing.TrySurface(editor.ActiveCameraView, out _, out wallNormal);
        if ((editor.UsesWallInventory || editor.IsHQExteriorEditing) && wallCoordinatesValid)
        {
            // Sort along the wall, then top to bottom, then by a stable id.
            var horizontal = Vector3.Cross(wallNormal, Vector3.up);
            // Example: a wall normal of (0,0,1) crossed with up gives (-1,0,0), so ascending dot
            // products list items from larger world x to smaller.
            var across = horizontal.normalized;
            items.Sort((a, b) =>
            {
                var surfaceA = VisualBounds(a).center;
                var surfaceB = VisualBounds(b).center;
                int comparison = Vector3.Dot(surfaceA, across).CompareTo(Vector3.Dot(surfaceB, across));
                // Items at the same position along the wall are ordered higher first, because B's
                // height is compared against A's.
                if (comparison == 0) comparison = surfaceB.y.CompareTo(surfaceA.y);
                // The entity-id tie-break keeps the order the same from frame to frame, since
                // List.Sort is not a stable sort.
                return comparison != 0 ? comparison : string.CompareOrdinal(
                    a.GetEntityId().ToString(), b.GetEntityId().ToString());
            });
        }
        else if (camera != null) items.Sort((a, b) =>
            camera.WorldToViewportPoint(a.transform.position).x.CompareTo(camera.WorldToViewportPoint(b.transform.position).x));
        // Becomes null when the list is empty.
        SelectedItem = editor.EditingObject != null && items.Contains(editor.EditingObject) ? editor.EditingObject :
            items.Contains(previous) ? previous : items.FirstOrDefault();
        // The preference is retried on every refresh until a shelf appears in the list or one
        // second has passed since SelectFirstShelf.
        if (preferFirstShelf)
        {
            var shelf = items.FirstOrDefault(HQWallFurnitureFacing.IsShelf);
            if (shelf != null) { SelectedItem = shelf; preferFirstShelf = false; }
            else if (Time.unscaledTime >= defaultSelectionDeadline) preferFirstShelf = false;
        }
        lastView = view;
        lastZone = editor.currentZone;
        // With a wall-switch slot chosen, no item is selected, whatever was picked above.
        if (SelectedWallChange != 0) SelectedItem = null;
    }

    /// <summary>
    /// Desk-mounted items are never on a wall. A storage box under a wall-mounted shelf follows
    /// that shelf's wall, and a wall-mounted item follows its own wallView. Any other item counts
    /// for the interior wall it is nearest to.
    /// </summary>
    bool OnCurrentWall(GameObject obj)
    {
        var info = obj.GetComponent<PlacedObject>();
        if (info != null && info.deskMounted) return false;
        if (obj.GetComponent<CardStorageBox>() != null && obj.transform.parent != null)
        {
            var shelf = obj.transform.parent.GetComponentInParent<PlacedObject>();
            if (shelf != null && shelf.wallMounted) return shelf.wallView == editor.ActiveCameraView;
        }
        if (info != null && info.wallMounted) return info.wallView == editor.ActiveCameraView;
        // Unmounted items belong to whichever interior wall they sit closest to.
        if (editor.UsesExteriorWallInventory) return false;
        var wall = HQWallPhotoDisplay.Instance;
        // Frame 0's forward direction serves as the back-wall normal, so at least one frame and
        // the back wall are needed.
        if (wall == null || wall.BackWall == null || wall.frames == null || wall.frames.Length == 0) return false;
        var center = VisualBounds(obj).center;
        var normal = wall.frames[0].transform.forward;
        var right = Vector3.Cross(Vector3.up, normal).normalized;
        // Distance to a side wall is measured across the room along right, using the nearest of
        // that side's renderer centers; with no renderers it is infinite, so that side never wins.
        float SideWallDistance(bool left)
        {
            var renderers = wall.SideWallRenderers(left);
            return renderers.Length > 0 ? renderers.Min(r =>
                Mathf.Abs(Vector3.Dot(center - r.bounds.center, right))) : float.PositiveInfinity;
        }
        float back = Mathf.Abs(Vector3.Dot(center - wall.BackWall.bounds.center, normal));
        float lower = SideWallDistance(true), upper = SideWallDistance(false);
        // The Room view uses the back wall and LowerLeft uses the left side walls; every other
        // view uses the right side walls.
        float distance = editor.ActiveCameraView == HomeEditorManager.WallView.Room ? back :
            editor.ActiveCameraView == HomeEditorManager.WallView.LowerLeft ? lower : upper;
        // The item must be within 1.5 units and no farther than the nearest wall plus 0.01.
        // Example: back 0.4, lower 0.9, upper 2.0 passes in Room but fails in LowerLeft, since 0.9
        // > 0.41.
        return distance < 1.5f && distance <= Mathf.Min(back, Mathf.Min(lower, upper)) + 0.01f;
    }

    public void Navigate(int direction)
    {
        if (!CanBrowse) return;
        if (UsesCameraArrowLoop)
        {
            // The sequence is slot 0 for the previous wall, slots 1..n for the items, and slot n+1
            // for the next wall. Example with 3 items: items[2] is slot 3, forward gives slot 4
            // (next wall, SelectedWallChange 1), and forward again wraps to slot 0 (previous wall,
            // -1).
            int sequenceCount = items.Count + 2;
            // With no item selected and no wall slot, IndexOf gives -1 and current becomes 0, so
            // the first forward step lands on items[0].
            int current = SelectedWallChange < 0 ? 0 : SelectedWallChange > 0 ? sequenceCount - 1 : items.IndexOf(SelectedItem) + 1;
            current = (current + (direction < 0 ? -1 : 1) + sequenceCount) % sequenceCount;
            SelectedWallChange = current == 0 ? -1 : current == sequenceCount - 1 ? 1 : 0;
            SelectedItem = SelectedWallChange == 0 ? items[current - 1] : null;
            // The sound receives the new position and the sequence length.
            CardenSfx.PlayCardNavigation(current, sequenceCount, direction);
            return;
        }
        if (items.Count == 0) return;
        int index = items.IndexOf(SelectedItem);
        // Steps wrap around the list; from no selection (-1), forward lands on index 0.
        index = (index + (direction < 0 ? -1 : 1) + items.Count) % items.Count;
        SelectedItem = items[index];
        CardenSfx.PlayCardNavigation(index, items.Count, direction);
    }

    /// <summary>Choose the nearest item in a screen direction.</summary>
    public void NavigateSpatial(Vector2 direction)
    {
        // In arrow-loop mode the stronger axis decides a single step: positive x or y steps
        // forward, negative steps backward.
        if (direction.sqrMagnitude < 0.1f) return;
        if (UsesCameraArrowLoop)
        {
            float step = Mathf.Abs(direction.x) >= Mathf.Abs(direction.y) ? direction.x : direction.y;
            Navigate(step < 0f ? -1 : 1);
            return;
        }
        // At least two items are needed; with nothing selected, the first item is taken and no
        // search runs.
        if (!CanBrowse || items.Count < 2 || Camera.main == null) return;
        if (SelectedItem == null) { SelectedItem = items[0]; return; }
        var main = Camera.main;
        var origin = (Vector2)main.WorldToViewportPoint(VisualBounds(SelectedItem).center);
        GameObject best = null;
        float score = float.PositiveInfinity;
        foreach (var candidate in items)
        {
            if (candidate == SelectedItem) continue;
            var delta = (Vector2)main.WorldToViewportPoint(VisualBounds(candidate).center) - origin;
            // Only candidates ahead of the selection along the pushed direction are considered.
            float forward = Vector2.Dot(delta, direction.normalized);
            if (forward <= 0.001f) continue;
            float cross = Mathf.Abs(delta.x * direction.y - delta.y * direction.x);
            // Sideways offset costs 2.5 times as much as distance ahead. Example pushing right:
            // (0.3, 0) scores 0.3 and beats (0.1, 0.1), which scores 0.1 + 0.25 = 0.35.
            float distance = forward + cross * 2.5f;
            if (distance < score) { score = distance; best = candidate; }
        }
        // When nothing lies ahead, navigation falls back to a sequential step, going backward for
        // a negative x or y.
        if (best != null) SelectedItem = best;
        else Navigate(direction.x < 0f || direction.y < 0f ? -1 : 1);
    }

    /// <summary>
    /// A photo under the pointer wins over everything else. Otherwise, raycast hits are walked
    /// nearest first and the first one whose PlacedObject is listed is selected. A visible renderer
    /// that is not a candidate ends the search, so items behind it cannot be picked through it.
    /// </summary>
    void HoverItem()
    {
        var camera = Camera.main;
        if (camera == null) return;
        int photo = HQWallPhotoDisplay.Instance != null
            ? HQWallPhotoDisplay.Instance.PhotoAtPointer(HomeEditorManager.EditorPointerPosition) : -1;
        var photoObject = PhotoObject(photo);
        if (photoObject != null && items.Contains(photoObject))
        {
            SelectedWallChange = 0;
            SelectedItem = photoObject;
            return;
        }
        foreach (var hit in Physics.RaycastAll(camera.ScreenPointToRay(HomeEditorManager.EditorPointerPosition),
            100f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var info = hit.collider.GetComponentInParent<PlacedObject>();
            if (info != null && items.Contains(info.gameObject))
            {
                SelectedWallChange = 0; SelectedItem = info.gameObject; return;
            }
            var renderer = hit.collider.GetComponent<Renderer>();
            if (renderer != null && renderer.enabled && !renderer.forceRenderingOff) return;
        }
    }

    /// <summary>
    /// A wall-switch slot cycles the interior wall view instead of editing. Exterior editing swaps
    /// in the resolved context object and stops when there is none. A photo starts moving, and any
    /// other item is handed to ResumeEditingObject.
    /// </summary>
    public void EditSelected()
    {
        if (!CanBrowse) return;
        if (UsesCameraArrowLoop && SelectedWallChange != 0)
        {
            editor.currentZone.interiorView?.CycleWall(SelectedWallChange);
            return;
        }
        if (SelectedItem == null) return;
        if (editor.IsHQExteriorEditing)
        {
            var context = editor.ResolveExteriorItemContext(SelectedItem);
            if (context == null) return;
            SelectedItem = context;
        }
        int photoSlot = PhotoSlot(SelectedItem);
        if (photoSlot >= 0) { BeginMovingPhoto(photoSlot); return; }
        editor.ResumeEditingObject(SelectedItem);
    }

    /// <summary>
    /// The list is refreshed first so membership is current. A null item clears the selection, and
    /// an item not in the list leaves the selection RefreshItems chose.
    /// </summary>
    public void SelectItem(GameObject item)
    {
        SelectedWallChange = 0;
        RefreshItems();
        if (item == null) { SelectedItem = null; return; }
        if (item != null && items.Contains(item)) SelectedItem = item;
    }

    /// <summary>
    /// Unselected outlined items get white; note that only the edited or selected outline is ever
    /// activated in DrawOutlines.
    /// </summary>
    public Color OutlineColor(GameObject obj)
    {
        if (IsMovingPhoto && obj == PhotoObject(movingPhoto))
            return HQWallPhotoDisplay.Instance.IsPreviewValid ? MovingColor : InvalidColor;
        if (obj == editor.EditingObject)
            return editor.IsPlacementPreviewBlocked(obj) ? InvalidColor : MovingColor;
        return obj == SelectedItem ? SelectedColor : Color.white;
    }

    /// <summary>
    /// World-space bounds of what is visibly drawn. Particles, trails, proxy renderers and
    /// renderers named with "Outline" are excluded. When nothing qualifies, a 0.1-unit cube at the
    /// pivot is returned.
    /// </summary>
    Bounds VisualBounds(GameObject obj)
    {
        if (editor.IsAuthoredFloorFurniture(obj)) return editor.AuthoredFloorBounds(obj);
        // Inactive children are skipped, and the shared buffer is filled in place.
        obj.GetComponentsInChildren(false, boundsRenderers);
        var bounds = new Bounds(obj.transform.position, Vector3.one * 0.1f);
        bool found = false;
        foreach (var renderer in boundsRenderers)
        {
            if (!renderer.enabled ||
                renderer is ParticleSystemRenderer || renderer is TrailRenderer ||
                PlacementProximity.IsProxyRenderer(renderer) || renderer.name.Contains("Outline")) continue;
            if (!found) { bounds = renderer.bounds; found = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        return bounds;
    }

    /// <summary>
    /// Forces off the renderers of proxies nested inside the item, including inactive ones; nothing
    /// in this class turns them back on.
    /// </summary>
    static void HidePlacementProxyGraphics(GameObject item)
    {
        foreach (var proxy in item.GetComponentsInChildren<PlacementProximity>(true))
        {
            // Proxies on the item itself or on nested movable objects stay visible.
            if (proxy.gameObject == item || proxy.GetComponent<PlacedObject>() != null || proxy.GetComponent<CardStorageBox>() != null) continue;
            foreach (var renderer in proxy.GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff = true;
        }
    }

    void DrawOutlines()
    {
        if (!contextActive) { HideOutlines(); return; }
        // Camera framing follows the edited object, or else the selection, and the shelf is
        // remembered only while nothing is being edited and the catalog is closed.
        editor.FrameExteriorSelection(editor.EditingObject != null ? editor.EditingObject : SelectedItem);
        if (editor.EditingObject == null && !editor.CatalogVisible) editor.RememberWallStorageShelf(SelectedItem);
        // Outlines are hidden while paused or while the field guide is shown.
        bool visible = !CardenPauseMenu.IsPaused &&
            (systemManager.Instance == null || !systemManager.Instance.IsFieldGuideVisible);
        outlinedItems.Clear();
        outlinedItems.AddRange(items);
        var editing = editor.EditingObject;
        if (editing != null && editing.activeInHierarchy && !outlinedItems.Contains(editing))
            outlinedItems.Add(editing);
        obsoleteOutlines.Clear();
        // Destroyed keys compare equal to null under Unity's equality, so their outlines are
        // removed too.
        foreach (var pair in outlines)
            if (pair.Key == null || !outlinedItems.Contains(pair.Key)) obsoleteOutlines.Add(pair.Key);
        foreach (var key in obsoleteOutlines)
        {
            if (outlines[key] != null) Destroy(outlines[key].gameObject);
            outlines.Remove(key);
        }
        var camera = Camera.main;
        // Without a main camera all outlines are hidden, after the stale ones have been destroyed.
        if (camera == null) { HideOutlines(); return; }
        foreach (var item in outlinedItems)
        {
            HidePlacementProxyGraphics(item);
            if (!outlines.TryGetValue(item, out var outline))
            {
                // A new outline is a child of the item with its own world-space canvas sorted at
                // 49, so it draws over ordinary UI at lower orders.
                var outlineObject = new GameObject("Editor item Outline: " + item.name, typeof(RectTransform), typeof(Canvas), typeof(GuidebookStickerOutline));
                outlineObject.transform.SetParent(item.transform, false);
                outline = outlineObject.GetComponent<GuidebookStickerOutline>();
                var canvas = outlineObject.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.worldCamera = camera;
                canvas.overrideSorting = true;
                canvas.sortingOrder = 49;
                // The dominant axis of the camera direction, in item space, picks the box face to
                // outline. Example: (0.2, 0.1, -3) selects the -z face. This orientation is fixed
                // at creation and reused later.
                var relativeViewpoint = item.transform.InverseTransformDirection(
                    camera.transform.position - VisualBounds(item).center);
                var outwardFace = Mathf.Abs(relativeViewpoint.y) > Mathf.Abs(relativeViewpoint.x) &&
                    Mathf.Abs(relativeViewpoint.y) > Mathf.Abs(relativeViewpoint.z) ? Vector3.up * Mathf.Sign(relativeViewpoint.y) :
                    Mathf.Abs(relativeViewpoint.x) > Mathf.Abs(relativeViewpoint.z) ?
                        Vector3.right * Mathf.Sign(relativeViewpoint.x) : Vector3.forward * Mathf.Sign(relativeViewpoint.z);
                // For top or bottom faces the up hint switches to forward, because up would be
                // parallel to the look direction.
                outlineObject.transform.localRotation = Quaternion.LookRotation(
                    outwardFace,
                    Mathf.Abs(outwardFace.y) > 0.5f ? Vector3.forward : Vector3.up);
                outline.raycastTarget = false;
                outlines.Add(item, outline);
            }
            outline.SetRectangleDashScale(2.4f);
            outline.SetRectangleDashLengthScale(4f);
            outline.SetSolidRectangle(true);
            // If the shader cannot be loaded, the material stays null and loading is retried on
            // each call.
            if (selectionOverlayMaterial == null)
            {
                var selectionOverlayShader = Resources.Load<Shader>("UI/HQEditorSelectionOverlay");
                if (selectionOverlayShader != null)
                    selectionOverlayMaterial = new Material(selectionOverlayShader) { hideFlags = HideFlags.HideAndDontSave };
            }
            outline.material = selectionOverlayMaterial;
            outline.maskable = false;
            var bounds = LocalOutlineBounds(item);
            // Half-size of the local box along a signed unit axis; since the outline axes are ± x,
            // y or z, this picks that axis's extent.
            float Extent(Vector3 axis) => Vector3.Dot(bounds.extents,
                new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)));
            var rect = outline.rectTransform;
            var plane = rect.localRotation * Vector3.right;
            var up = rect.localRotation * Vector3.up;
            var normal = rect.localRotation * Vector3.forward;
            var scale = item.transform.lossyScale;
            // Cancels the item's largest world scale so that one rect unit is about 0.01 world
            // units. Example: a lossyScale of (2,1,1) gives 0.005.
            float dimensionScale = 0.01f / Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(scale.x),
                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
            var selectionRect = rect;
                rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one * 0.5f;
                selectionRect.localScale = Vector3.one * dimensionScale;
                // Sits just outside the chosen face, 2 × dimensionScale beyond the box along its
                // normal.
                selectionRect.localPosition = bounds.center + normal * (Extent(normal) + dimensionScale * 2f);
                // Full width and height in rect units plus 8 units of padding. Example: an extent
                // of 0.5 with dimensionScale 0.01 gives 108.
                rect.sizeDelta = new Vector2(Extent(plane), Extent(up)) * (2f / dimensionScale) +
                    Vector2.one * 8f;

                // The generic face placement above stays in effect when PlaceMountedWallOutline
                // declines.
                if (item.GetComponent<FlowerBoxWindowMount>() != null)
                    PlaceFlowerBoxOutline(item, rect, bounds);
                else if (!PlaceFloorOutline(item, rect, bounds)) PlaceMountedWallOutline(item, rect);

                outline.color = OutlineColor(item);
                var activeEditedItem = editor.EditingObject != null ? editor.EditingObject : SelectedItem;
                // Every outlined item keeps a positioned outline, but only the edited (or else
                // selected) one is shown, and only with the catalog and options closed.
                outline.gameObject.SetActive(visible && item.activeInHierarchy && item == activeEditedItem &&
                    !editor.CatalogVisible && !editor.OptionsFocused);
        }
    }

    /// <summary>
    /// Lies flat against the box's local +z face, 1.5 cm out in world terms. Dividing by each
    /// axis's world scale makes one rect unit 1 cm, and 4 units of padding are added.
    /// </summary>
    static void PlaceFlowerBoxOutline(GameObject obj, RectTransform rect, Bounds bounds)
    {
        float ScaleAlong(Vector3 axis) => Mathf.Max(0.0001f, obj.transform.TransformVector(axis).magnitude);
        float xScale = ScaleAlong(Vector3.right), yScale = ScaleAlong(Vector3.up), zScale = ScaleAlong(Vector3.forward);
        rect.localRotation = Quaternion.identity;
        rect.localPosition = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z + 0.015f / zScale);
        rect.localScale = new Vector3(0.01f / xScale, 0.01f / yScale, 0.01f / zScale);
        rect.sizeDelta = new Vector2(bounds.size.x * xScale, bounds.size.y * yScale) * 100f + Vector2.one * 4f;
    }

    /// <summary>
    /// Returns false unless the item is an exterior ground card or flower pot, or the editor is in
    /// floor inventory with zone bounds. The 8 local box corners are projected onto the floor axes,
    /// and a flat rectangle covering them is laid at the support height.
    /// </summary>
    bool PlaceFloorOutline(GameObject obj, RectTransform rect, Bounds bounds)
    {
        float AxisScale(Vector3 axis) => Mathf.Max(0.0001f, obj.transform.TransformVector(rect.localRotation * axis).magnitude);
        bool onGround = HomeEditorManager.IsExteriorGroundCard(obj.GetComponent<PlacedObject>()?.cardID);
        bool flowerPot = HomeEditorManager.IsExteriorFlowerPot(obj.GetComponent<PlacedObject>()?.cardID);
        if (!onGround && !flowerPot && (!editor.UsesFloorInventory || editor.currentZone.zoneBounds == null)) return false;
        var floorRight = Vector3.ProjectOnPlane(obj.transform.right, Vector3.up).normalized;
        // An item whose right axis is nearly vertical falls back to world right.
        if (floorRight.sqrMagnitude < 0.5f) floorRight = Vector3.right;
        var floorForward = Vector3.Cross(floorRight, Vector3.up);
        var planMin = Vector2.one * float.PositiveInfinity;
        var planMax = Vector2.one * float.NegativeInfinity;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner choose the sign on x, y and z, enumerating all 8 box
            // corners.
            var sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
            var world = obj.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, sign));
            var planPoint = new Vector2(Vector3.Dot(world, floorRight), Vector3.Dot(world, floorForward));
            planMin = Vector2.Min(planMin, planPoint); planMax = Vector2.Max(planMax, planPoint);
        }
        var planCenter = (planMin + planMax) * 0.5f;
        var grounding = onGround ? obj.GetComponent<EditorBushGrounding>() : null;
        // Flower pots sit 1 cm above their visual bottom. Ground cards sit 2 cm above the grounded
        // height, or above their bottom when not grounded. Anything else sits 2 cm above
        // FloorSupportHeight.
        float supportHeight = flowerPot ? VisualBounds(obj).min.y + 0.01f :
            onGround ? (grounding != null && grounding.IsGrounded
                ? grounding.GroundHeight : VisualBounds(obj).min.y) + 0.02f :
            FloorSupportHeight(obj, VisualBounds(obj)) + 0.02f;
        rect.SetPositionAndRotation(floorRight * planCenter.x +
            floorForward * planCenter.y + Vector3.up * supportHeight,
            Quaternion.LookRotation(Vector3.up, floorForward));
        // AxisScale reads the rect's rotation after it is set, so each rect unit becomes 1 cm in
        // world; the 0.08 margin adds 4 cm on each side.
        rect.localScale = new Vector3(0.01f / AxisScale(Vector3.right),
            0.01f / AxisScale(Vector3.up), 0.01f / AxisScale(Vector3.forward));
        rect.sizeDelta = (planMax - planMin + Vector2.one * 0.08f) * 100f;
        return true;
    }

    /// <summary>
    /// Casts down from 10 cm above the visual bottom at its center and keeps the highest
    /// upward-facing hit. Hits count only if their normal.y is at least 0.6 and they belong to none
    /// of: this item, placed objects, proxies, character controllers or the player. With no such
    /// hit the visual bottom is used.
    /// </summary>
    float FloorSupportHeight(GameObject obj, Bounds visible)
    {
        float support = float.NegativeInfinity;
        int count = Physics.RaycastNonAlloc(
            new Vector3(visible.center.x, visible.min.y + 0.1f, visible.center.z),
            Vector3.down, floorSupportHits, 100f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var hit = floorSupportHits[i];
            if (hit.normal.y < 0.6f || hit.transform.IsChildOf(obj.transform) ||
                hit.collider.GetComponentInParent<PlacedObject>() != null ||
                hit.collider.GetComponentInParent<PlacementProximity>() != null ||
                hit.collider is CharacterController || hit.collider.GetComponentInParent<playerMovement>() != null) continue;
            support = Mathf.Max(support, hit.point.y);
        }
        return float.IsNegativeInfinity(support) ? visible.min.y : support;
    }

    /// <summary>
    /// Applies only to wall-mounted shelves or maps whose wall surface resolves; otherwise it
    /// returns false and the generic placement stays.
    /// </summary>
    bool PlaceMountedWallOutline(GameObject obj, RectTransform rect)
    {
        float AxisScale(Vector3 axis) => Mathf.Max(0.0001f, obj.transform.TransformVector(rect.localRotation * axis).magnitude);
        var info = obj.GetComponent<PlacedObject>();
        if (info == null || !info.wallMounted || (!HQWallFurnitureFacing.IsShelf(obj) && !HQEditorMap.IsMap(info.cardID)) ||
            !HQWallFurnitureFacing.TrySurface(info.wallView, out var origin, out var normal)) return false;
        var right = Vector3.Cross(Vector3.up, normal).normalized;
        var footprint = HQWallFurnitureFacing.WallFootprint(obj, right);
        // Sit the outline just in front of the wall surface.
        var planePoint = origin + right * (footprint.center.x - Vector3.Dot(origin, right)) +
            Vector3.up * (footprint.center.y - origin.y) + normal * 0.015f;
        rect.SetPositionAndRotation(planePoint, Quaternion.LookRotation(normal, Vector3.up));
        rect.localScale = new Vector3(0.01f / AxisScale(Vector3.right),
            0.01f / AxisScale(Vector3.up), 0.01f / AxisScale(Vector3.forward));
        // The footprint size is scaled by 100 into rect units, which AxisScale made 1 cm each.
        rect.sizeDelta = footprint.size * 100f;
        return true;
    }

    /// <summary>
    /// Box in the item's local space that encloses every qualifying renderer's local bounds
    /// corners. The corners are mapped through each renderer's transform, so rotated children are
    /// covered. With no renderer the result is a zero box at the origin.
    /// </summary>
    Bounds LocalOutlineBounds(GameObject obj)
    {
        obj.GetComponentsInChildren(false, boundsRenderers);
        bool found = false;
        var bounds = new Bounds(Vector3.zero, Vector3.zero);

        foreach (var renderer in boundsRenderers)
        {
            if (!renderer.enabled ||
                renderer is ParticleSystemRenderer || renderer is TrailRenderer ||
                PlacementProximity.IsProxyRenderer(renderer) || renderer.name.Contains("Outline")) continue;

            var local = renderer.localBounds;
            for (int i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f,
                    (i & 2) == 0 ? -1f : 1f,
                    (i & 4) == 0 ? -1f : 1f));
                var parentSpace = obj.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                if (!found) { bounds = new Bounds(parentSpace, Vector3.zero); found = true; }
                else bounds.Encapsulate(parentSpace);
            }
        }
        return bounds;
    }

    void HideOutlines()
    {
        foreach (var outline in outlines.Values)
            if (outline != null) outline.gameObject.SetActive(false);
    }

    /// <summary>
    /// Ending a photo move here keeps the wall preview from outliving this component's state.
    /// </summary>
    void OnDisable()
    {
        CancelPhotoMove();
        HideOutlines();
    }

    void OnDestroy()
    {
        if (selectionOverlayMaterial != null) Destroy(selectionOverlayMaterial);
        foreach (var outline in outlines.Values)
            if (outline != null) Destroy(outline.gameObject);
        outlines.Clear();
    }

    public bool IsMovingPhoto => movingPhoto >= 0;
    public bool HasSelectedPhoto => PhotoSlot(SelectedItem) >= 0;
    public int LoosePhotoSlot(GameObject item) => PhotoSlot(item);
    public bool SelectedPhotoHasFrame => HQWallPhotoDisplay.Instance != null && HQWallPhotoDisplay.Instance.IsPolaroid(PhotoSlot(SelectedItem));

    /// <summary>
    /// Consumed only when a photo is selected or moving and a rotate action is pressed, turning by
    /// 45 degrees either way. A selected photo is first lifted into a move, because rotation acts
    /// on the preview.
    /// </summary>
    bool HandlePhotoRotation()
    {
        if (!HasSelectedPhoto && !IsMovingPhoto) return false;
        float delta = DemoKeyboardInput.Pressed("RotateObject") ? 45
            : DemoKeyboardInput.Pressed("ReverseRotation") ? -45 : 0;
        if (delta == 0) return false;
        if (!IsMovingPhoto && !BeginMovingPhoto(PhotoSlot(SelectedItem))) return false;
        HQWallPhotoDisplay.Instance?.RotatePreview(delta);
        return true;
    }

    bool HandlePhotoAction()
    {
        if (!DemoKeyboardInput.Pressed("PhotoAction")) return false;
        return PerformSelectedPhotoAction();
    }

    /// <summary>
    /// A moving or selected photo toggles its style. With no photo, the frame picker opens only if
    /// a frame is chosen.
    /// </summary>
    public bool PerformSelectedPhotoAction()
    {
        int photo = IsMovingPhoto ? movingPhoto : PhotoSlot(SelectedItem);
        if (photo >= 0) return HQWallPhotoDisplay.Instance != null && HQWallPhotoDisplay.Instance.TogglePhotoStyle(photo);
        return HQFramePhotoPicker.SelectedFrame(editor) != null && HQFramePhotoPicker.Begin(editor);
    }

    /// <summary>
    /// The photo item is the parent of the frame's transform; an out-of-range slot, including -1,
    /// yields null.
    /// </summary>
    GameObject PhotoObject(int slot)
    {
        var wall = HQWallPhotoDisplay.Instance;
        return wall != null && slot >= 0 && slot < wall.frames.Length && wall.frames[slot] != null ? wall.frames[slot].transform.parent.gameObject : null;
    }
    /// <summary>
    /// Only slots 0 and 1 exist; a non-photo or null object gives -1.
    /// </summary>
    int PhotoSlot(GameObject obj) { for (int slot = 0; slot < 2; slot++) if (obj != null && PhotoObject(slot) == obj) return slot; return -1; }

    void AddWallPhotos()
    {
        var wall = HQWallPhotoDisplay.Instance;
        // Photos join the list only in interior wall inventory on the Room view, and only when
        // they are placed and active.
        if (!editor.UsesWallInventory || editor.ActiveCameraView != HomeEditorManager.WallView.Room || wall == null) return;
        for (int slot = 0; slot < 2; slot++) if (wall.IsPhotoPlaced(slot)) { var item = PhotoObject(slot); if (item != null && item.activeInHierarchy) items.Add(item); }
    }

    /// <summary>
    /// A press on a listed photo selects it and arms pressedPhoto. Release over the same photo
    /// toggles its style, while holding for 0.18 s starts a move and drag. Returns true while it is
    /// handling the press.
    /// </summary>
    bool HandlePhotoPointer()
    {
        if (HomeEditorManager.CenterPointerActive) return false;
        var mouse = Mouse.current; var wall = HQWallPhotoDisplay.Instance;
        if (mouse == null || wall == null) return false;
        var pointer = mouse.position.ReadValue();
        if (mouse.leftButton.wasPressedThisFrame && !HQInteriorEditorView.PointerOverControls)
        {
            int slot = wall.PhotoAtPointer(pointer);
            if (items.Contains(PhotoObject(slot))) { pressedPhoto = slot; photoPressedAt = Time.unscaledTime; SelectedItem = PhotoObject(slot); return true; }
        }
        if (pressedPhoto < 0) return false;
        int pressed = pressedPhoto;
        if (!mouse.leftButton.isPressed)
        {
            pressedPhoto = -1;
            if (wall.PhotoAtPointer(pointer) == pressed) wall.TogglePhotoStyle(pressed);
        }
        else if (Time.unscaledTime - photoPressedAt >= 0.18f && BeginMovingPhoto(pressed))
        {
            draggingPhoto = true;
            // The grab offset keeps the photo at its place relative to the pointer instead of
            // jumping its center to the cursor.
            if (wall.TryGetWallPoint(pointer, out var start)) photoGrabOffset = wall.PreviewPosition - start;
            pressedPhoto = -1;
        }
        return true;
    }

    public bool BeginMovingPhoto(int slot)
    {
        var wall = HQWallPhotoDisplay.Instance;
        // All checks must pass, including the wall accepting the preview, before any moving state
        // is set.
        if (!CanBrowse || !items.Contains(PhotoObject(slot)) || wall == null || !wall.BeginExistingPhotoPreview(slot)) return false;
        // photoMoveFrame lets HandleMovingPhoto ignore input on this same frame.
        movingPhoto = slot; photoMoveFrame = Time.frameCount; wall.SetMovingHighlight(true); editor.SetEditorStatus("Move photo · Select to place · Back to cancel");
        return true;
    }

    public bool ResizePhoto(float factor)
    {
        // Non-finite or non-positive factors are rejected. Example: a factor of 0.8 on a preview
        // scale of 1.5 requests 1.2, and the wall may still refuse it.
        if (!float.IsFinite(factor) || factor <= 0f) return false;
        if (!IsMovingPhoto && !BeginMovingPhoto(PhotoSlot(SelectedItem))) return false;
        var wall = HQWallPhotoDisplay.Instance;
        return wall != null && wall.SetPreviewScale(wall.PreviewScale * factor);
    }

    bool HandleMovingPhoto()
    {
        // Returns true whenever it owns the frame's input, even when it does nothing, so
        // LateUpdate skips browsing. Leaving the context or the Room view cancels the move.
        if (!IsMovingPhoto) return false;
        var wall = HQWallPhotoDisplay.Instance;
        if (!contextActive || wall == null || editor.ActiveCameraView != HomeEditorManager.WallView.Room) { CancelPhotoMove(); return false; }
        // While paused, rebinding, or with placement input not ready, input is swallowed without
        // acting.
        if (CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening || !editor.PlacementInputReady) return true;
        if (DemoKeyboardInput.Pressed("CancelPlacement")) { CancelPhotoMove(); return true; }
        if (HandlePhotoAction()) return true;
        if (HandlePhotoRotation()) return true;
        // Ignore input on the frame the photo was picked up.
        if (Time.frameCount == photoMoveFrame) return true;
        var mouse = Mouse.current;
        // A blocked pointer drops any pending press or drag.
        if (HQInteriorEditorView.BlocksPointer) { pressedPhoto = -1; draggingPhoto = false; return true; }
        if (!HomeEditorManager.CenterPointerActive && !draggingPhoto && mouse != null)
        {
            var pointer = mouse.position.ReadValue();
            if (mouse.leftButton.wasPressedThisFrame && !HQInteriorEditorView.PointerOverControls && wall.PhotoAtPointer(pointer) == movingPhoto)
            { pressedPhoto = movingPhoto; photoPressedAt = Time.unscaledTime; return true; }
            if (pressedPhoto >= 0)
            {
                // Releasing over the same photo toggles its style; a hold of 0.18 s or more turns
                // the press into a drag.
                if (!mouse.leftButton.isPressed) { if (wall.PhotoAtPointer(pointer) == pressedPhoto) wall.TogglePhotoStyle(pressedPhoto); pressedPhoto = -1; }
                else if (Time.unscaledTime - photoPressedAt >= 0.18f)
                {
                    draggingPhoto = true; pressedPhoto = -1;
                    if (wall.TryGetWallPoint(pointer, out var start)) photoGrabOffset = wall.PreviewPosition - start;
                }
                return true;
            }
        }
        if (draggingPhoto && mouse != null)
        {
            if (wall.TryGetWallPoint(mouse.position.ReadValue(), out var point)) wall.SetPreviewPosition(point + photoGrabOffset);
            // Releasing the button ends the drag and tries to confirm; if the preview is invalid
            // the photo stays in move mode.
            if (!mouse.leftButton.isPressed) { draggingPhoto = false; ConfirmPhotoMove(); }
        }
        else
        {
            // Stick movement is frame-rate independent: at 60 fps with precision 1 it moves about
            // 3.5/60 ≈ 0.058 per frame.
            wall.MovePreview(HomeEditorManager.NavigationInput() * (3.5f * Time.unscaledDeltaTime * editor.PrecisionMultiplier));
            if (DemoKeyboardInput.Pressed("PlaceObject") || DemoKeyboardInput.Pressed("UtilityHandMap/Select"))
                ConfirmPhotoMove();
        }
        return true;
    }

    public bool ConfirmPhotoMove()
    {
        var wall = HQWallPhotoDisplay.Instance;
        // Stays in move mode unless the preview is valid and TryEditPhoto accepts the new position
        // and scale.
        if (!IsMovingPhoto || wall == null || !wall.IsPreviewValid || !wall.TryEditPhoto(movingPhoto, wall.PreviewPosition, wall.PreviewScale)) return false;
        movingPhoto = -1; pressedPhoto = -1; draggingPhoto = false; wall.EndPlacementPreview(); return true;
    }

    public bool CancelPhotoMove()
    {
        // Clears a pending press even when no photo is moving; returns false in that case.
        pressedPhoto = -1;
        if (!IsMovingPhoto) return false;
        movingPhoto = -1; draggingPhoto = false; HQWallPhotoDisplay.Instance?.EndPlacementPreview(); return true;
    }
    /// <summary>
    /// Frame number of the pickup, compared in HandleMovingPhoto.
    /// </summary>
    int photoMoveFrame;
    /// <summary>
    /// Unscaled time of the mouse press, measured against the 0.18 s drag threshold.
    /// </summary>
    float photoPressedAt;
    bool draggingPhoto;
    /// <summary>
    /// Preview position minus the pointer's wall point at drag start, added back on each drag
    /// frame.
    /// </summary>
    Vector2 photoGrabOffset;
}
