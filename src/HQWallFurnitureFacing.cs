/*
 * Fits wall-hangable items such as shelves, frames, maps and ladders onto the walls of a room.
 * Positions are measured in wall coordinates: `across = Cross(up, outward)` is the horizontal axis
 * along the wall and world Y is the vertical. TrySurface gives a wall view's outer face point and
 * outward normal. TryMountArea and TryItemMountArea turn the zone bounds into an allowed
 * rectangle. Align turns the object to face outward, fits and clamps it inside that rectangle,
 * then sets its depth against the face. BoundsOf supplies every measurement, and ResizeFrame,
 * RotateFrame and AlignPlaced each finish by calling Align.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>Makes wall furniture face outward and stand on its wall mount.</summary>
public static class HQWallFurnitureFacing
{
    /// <summary>
    /// Padding added to every side of each footprint in WallFootprint, so two items count as
    /// overlapping whenever the gap between them is under 2 × 0.08 = 0.16.
    /// </summary>
    public const float WallItemClearance = 0.08f;
    /// <summary>
    /// Starting bound for snap offsets in AlignmentOffset; only a difference strictly smaller in
    /// magnitude is accepted.
    /// </summary>
    public const float AlignmentSnapDistance = 0.12f;
    /// <summary>
    /// Picture scale limits, as multiples of the prefab's own localScale; ResizeFrame uses them for
    /// frames and the range 0.25 to 3 for maps.
    /// </summary>
    public const float FrameMinimumScale = 0.5f;
    public const float FrameMaximumScale = 6f;

    /// <summary>
    /// Returns a world offset that would line up the item's center or edges with a nearby item on
    /// the same wall; each axis snaps on its own, and Vector3.zero comes back when there is no
    /// surface.
    /// </summary>
    public static Vector3 AlignmentOffset(GameObject item, ZoneEditor zone, HomeEditorManager.WallView view)
    {
        if (item == null || zone == null || !TrySurface(view, out Vector3 _, out Vector3 outward))
            return Vector3.zero;
        // For outward (0,0,1) this gives across (1,0,0), so positive values run along the wall to
        // the right of the outward normal.
        Vector3 across = Vector3.Cross(Vector3.up, outward).normalized;
        Bounds shape = BoundsOf(item);
        // Dotting extents with |across| gives the half width of the axis-aligned box along the
        // wall.
        float x = Vector3.Dot(shape.center, across), half = Vector3.Dot(shape.extents,
            new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z)));
        // Each accepted candidate replaces dx or dy, which tightens the bound, so the result is
        // the smallest difference found under 0.12.
        float dx = AlignmentSnapDistance, dy = AlignmentSnapDistance;
        bool snapX = false, snapY = false;

        // Tries center-to-center, left-to-left and right-to-right along the wall, and center,
        // bottom and top vertically; e.g. x=1.00, half=0.2 against ox=1.05, otherHalf=0.3 gives
        // 0.05, -0.05 and 0.15, so dx becomes 0.05.
        void Consider(Bounds other)
        {
            float ox = Vector3.Dot(other.center, across);
            float otherHalf = Vector3.Dot(other.extents,
                new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z)));
            X(ox - x);
            X((ox - otherHalf) - (x - half));
            X((ox + otherHalf) - (x + half));
            Y(other.center.y - shape.center.y);
            Y(other.min.y - shape.min.y);
            Y(other.max.y - shape.max.y);
        }
        void X(float value)
        {
            // A candidate with the same magnitude does not replace an earlier one, so in the
            // example above -0.05 loses to 0.05.
            if (Mathf.Abs(value) >= Mathf.Abs(dx)) return;
            dx = value;
            snapX = true;
        }
        void Y(float value)
        {
            if (Mathf.Abs(value) >= Mathf.Abs(dy)) return;
            dy = value;
            snapY = true;
        }
        foreach (var other in zone.placedObjects)
        {
            if (other == null || other == item || !other.activeInHierarchy) continue;
            var placed = other.GetComponent<PlacedObject>();
            // Only placed, non-desk, wall-hangable items count, and an item that is not
            // wall-mounted is treated as being on the Back wall.
            if (placed == null || placed.deskMounted || !placed.isPlaced
                || !HomeEditorManager.IsWallHangableCard(placed.cardID) || (placed.wallMounted
                    ? placed.wallView : HomeEditorManager.WallView.Back) != view) continue;
            Consider(BoundsOf(other));
        }
        // The display's two photo frames also count on the Back wall of the display's zone; each
        // is measured through its parent object and skipped when that parent is the item itself.
        var wallDisplay = HQWallPhotoDisplay.Instance;
        if (view == HomeEditorManager.WallView.Back && wallDisplay != null
            && wallDisplay.interior == zone)
            for (int i = 0; i < 2; i++)
                if (wallDisplay.IsPhotoPlaced(i) && wallDisplay.frames[i].transform.parent.gameObject != item)
                    Consider(BoundsOf(wallDisplay.frames[i].transform.parent.gameObject));
        // Ladders never get a vertical snap; only the offset along the wall applies to them.
        return across * (snapX ? dx : 0f) + (snapY && !FlowerLadderWallMount.IsLadder(item) ? Vector3.up * dy : Vector3.zero);
    }

    /// <summary>
    /// Returns true when the item's padded footprint meets the footprint of any other active
    /// wall-hangable item on the same wall; unlike AlignmentOffset, items that are not placed count
    /// too.
    /// </summary>
    public static bool OverlapsWallItem(GameObject item, ZoneEditor zone)
    {
        var placed = item != null ? item.GetComponent<PlacedObject>() : null;
        if (placed == null || placed.deskMounted || !HomeEditorManager.IsWallHangableCard(placed.cardID)
            || zone == null) return false;
        var view = placed.wallMounted ? placed.wallView : HomeEditorManager.WallView.Back;
        if (!TrySurface(view, out _, out Vector3 surfaceOutward)) return false;
        Vector3 across = Vector3.Cross(Vector3.up, surfaceOutward).normalized;
        var footprint = WallFootprint(item, across);
        foreach (var other in zone.placedObjects)
        {
            if (other == null || other == item || !other.activeInHierarchy) continue;
            var otherPlaced = other.GetComponent<PlacedObject>();
            if (otherPlaced == null || otherPlaced.deskMounted || !HomeEditorManager.IsWallHangableCard(otherPlaced.cardID))
                continue;
            var otherView = otherPlaced.wallMounted ? otherPlaced.wallView : HomeEditorManager.WallView.Back;
            if (otherView != view || !footprint.Overlaps(WallFootprint(other, across))) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a Rect with x along the wall and y as world height; e.g. center 2, half 0.3 and
    /// heights 1 to 1.5 give x 1.62 to 2.38 and y 0.92 to 1.58.
    /// </summary>
    public static Rect WallFootprint(GameObject item, Vector3 across)
    {
        var bounds = BoundsOf(item);
        float center = Vector3.Dot(bounds.center, across);
        float half = Vector3.Dot(bounds.extents,
            new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z)));
        return Rect.MinMaxRect(center - half - WallItemClearance, bounds.min.y - WallItemClearance,
            center + half + WallItemClearance, bounds.max.y + WallItemClearance);
    }

    /// <summary>
    /// A frame is recognised only by its prefab name starting with "Frame", ignoring case.
    /// </summary>
    public static bool IsFrame(GameObject obj)
    {
        var prefab = obj != null ? obj.GetComponent<PlacedObject>()?.cardID?.editorPrefab : null;
        return prefab != null && prefab.name.StartsWith("Frame", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPicture(GameObject obj) =>
        IsFrame(obj) || (obj != null
            && HQEditorMap.IsMap(obj.GetComponent<PlacedObject>()?.cardID));

    /// <summary>Next or previous multiple of 45°, wrapping around the full circle.</summary>
    public static float NextUprightTurn(float angle, float direction)
    {
        // The 0.0001 nudge treats angles a hair off a multiple as that multiple. For example,
        // 89.999 going up floors to 2 and gives 135. An angle of 90 going down gives ceil(2 -
        // 0.0001) - 1 = 1, so 45. An angle of 0 going down gives -45, which wraps to 315.
        angle = Mathf.Repeat(angle, 360f);
        float step = direction > 0f
            ? Mathf.Floor(angle / 45f + 0.0001f) + 1f
            : Mathf.Ceil(angle / 45f - 0.0001f) - 1f;
        return Mathf.Repeat(step * 45f, 360f);
    }

    /// <summary>
    /// Scales a wall-mounted frame or map by a factor, limits it to its scale range and the upper
    /// mount area, keeps its center, and then re-aligns it. Returns false when nothing is done or
    /// when the scale ends up unchanged.
    /// </summary>
    public static bool ResizeFrame(GameObject obj, float factor)
    {
        if (!IsPicture(obj) || !float.IsFinite(factor) || factor <= 0f) return false;
        var placed = obj.GetComponent<PlacedObject>();
        if (!placed.wallMounted || !TryMountArea(placed.wallView, true,
                out Rect display, out Vector3 across)) return false;
        Vector3 originalScale = obj.transform.localScale;
        Vector3 previousCenter = BoundsOf(obj).center;
        bool picture = IsFrame(obj);
        float normalized = originalScale.x / placed.cardID.editorPrefab.transform.localScale.x;
        float target = Mathf.Clamp(normalized * factor, picture ? FrameMinimumScale : 0.25f,
            picture ? FrameMaximumScale : 3f);
        obj.transform.localScale = placed.cardID.editorPrefab.transform.localScale * target;

        Bounds bounds = BoundsOf(obj);
        float width = Vector3.Dot(bounds.size,
            new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z)));
        // Shrink factor needed to fit the mount rectangle, never above 1; e.g. target 2 with a
        // width of 3 in a 1.5-wide area gives fitting 0.5.
        float fitting = Mathf.Min(1f, display.width / Mathf.Max(0.001f, width),
            display.height / Mathf.Max(0.001f, bounds.size.y));
        // For frames, a result below the 0.5 minimum restores the original scale and refuses,
        // rather than fitting below the limit.
        if (picture && target * fitting < 0.49999f)
        {
            obj.transform.localScale = originalScale;
            return false;
        }
        obj.transform.localScale *= fitting;
        // Scaling pivots on the transform origin, so the bounds center is moved back to where it
        // was before.
        obj.transform.position += previousCenter - BoundsOf(obj).center;
        Align(obj, placed.wallView);
        return Vector3.Distance(originalScale, obj.transform.localScale) > 0.000001f;
    }

    /// <summary>
    /// Only the sign of degrees is used. The item turns to the next multiple of 45° about the wall
    /// normal, around its bounds center; e.g. at 30° a positive turn moves 15° to 45°, and at 0° a
    /// negative turn goes to 315°, which DeltaAngle applies as -45°.
    /// </summary>
    public static bool RotateFrame(GameObject obj, float degrees)
    {
        if (!IsPicture(obj) || !float.IsFinite(degrees)
            || Mathf.Approximately(degrees, 0f)) return false;
        var placed = obj.GetComponent<PlacedObject>();
        if (!placed.wallMounted || !TrySurface(placed.wallView,
                out Vector3 _, out Vector3 outward)) return false;
        // Current roll is the signed angle from world up to the item's up, after that up is
        // flattened onto the wall plane.
        float current = Vector3.SignedAngle(Vector3.up,
            Vector3.ProjectOnPlane(obj.transform.up, outward), outward);
        float step = NextUprightTurn(current, degrees);
        obj.transform.RotateAround(BoundsOf(obj).center, outward,
            Mathf.DeltaAngle(current, step));
        // Align keeps this roll because it rebuilds a picture's up from its current transform.
        Align(obj, placed.wallView);
        return true;
    }

    /// <summary>
    /// Shelves are three named prefabs plus flower-box window mounts and ladders.
    /// </summary>
    public static bool IsShelf(GameObject obj)
    {
        var prefab = obj != null ? obj.GetComponent<PlacedObject>()?.cardID?.editorPrefab : null;
        return prefab != null && (prefab.name == "FloatingShelf" || prefab.name == "BracedShelf"
            || prefab.name == "ScalopShelf"
            || prefab.GetComponent<FlowerBoxWindowMount>() != null
            || FlowerLadderWallMount.IsLadder(obj));
    }

    /// <summary>
    /// For side walls it keeps only renderers whose depth along the frames' forward axis exceeds
    /// half the zone depth, and falls back to all side renderers when none qualify.
    /// </summary>
    private static Renderer[] WallSurfaces(HomeEditorManager.WallView view)
    {
        var display = HQWallPhotoDisplay.Instance;
        if (display == null || display.BackWall == null) return Array.Empty<Renderer>();
        if (view == HomeEditorManager.WallView.Back) return new[] { display.BackWall };
        var faces = display.SideWallRenderers(view == HomeEditorManager.WallView.LowerLeft);
        var forward = display.frames[0].transform.forward;
        var absolute = new Vector3(Mathf.Abs(forward.x), 0f, Mathf.Abs(forward.z));
        float depth = Vector3.Dot(display.interior.zoneBounds.bounds.size, absolute);
        var innerFaces = faces.Where(r => Vector3.Dot(r.bounds.size, absolute) > depth * 0.5f).ToArray();
        return innerFaces.Length > 0 ? innerFaces : faces;
    }

    /// <summary>The direction an object should continue pointing once mounted upright.</summary>
    public static Vector3 LocalUp(GameObject obj)
    {
        // BracedShelf prefabs are mounted with local up pointing down; all others use up.
        var prefab = obj.GetComponent<PlacedObject>()?.cardID;
        return prefab != null && prefab.editorPrefab != null
               && prefab.editorPrefab.name == "BracedShelf"
            ? Vector3.down : Vector3.up;
    }

    /// <summary>Outer face of a rendered wall surface and its outward normal.</summary>
    public static bool TrySurface(HomeEditorManager.WallView view, out Vector3 point,
        out Vector3 outward)
    {
        // Both outputs are zeroed first, so every false return leaves them at Vector3.zero.
        outward = Vector3.zero;
        point = Vector3.zero;
        // ExteriorFront borrows the Back wall's outward normal and places the point on the zone
        // bounds' face in that direction.
        if (view == HomeEditorManager.WallView.ExteriorFront)
        {
            var exteriorZone = HQWallPhotoDisplay.Instance?.interior;
            if (exteriorZone?.zoneBounds == null
                || !TrySurface(HomeEditorManager.WallView.Back, out _, out outward))
                return false;
            var card = exteriorZone.zoneBounds.bounds;
            point = card.center + outward * Vector3.Dot(card.extents,
                new Vector3(Mathf.Abs(outward.x), 0f, Mathf.Abs(outward.z)));
            return true;
        }

        bool exterior = HomeEditorManager.IsExteriorWallView(view);
        if (exterior) view = view switch
        {
            HomeEditorManager.WallView.ExteriorBack => HomeEditorManager.WallView.Back,
            HomeEditorManager.WallView.ExteriorLeft => HomeEditorManager.WallView.LowerLeft,
            _ => HomeEditorManager.WallView.LowerRight,
        };
        var display = HQWallPhotoDisplay.Instance;
        // The Room view has no wall surface; the frames array must hold at least one frame because
        // its forward defines every wall direction.
        if (display == null || display.BackWall == null || display.frames == null
            || display.frames.Length == 0 || view == HomeEditorManager.WallView.Room) return false;
        var forward = display.frames[0].transform.forward;
        Renderer[] visibleFaces;
        if (view == HomeEditorManager.WallView.Back)
        {
            outward = -forward;
            visibleFaces = new[] { display.BackWall };
        }
        else
        {
            var side = Vector3.Cross(Vector3.up, forward).normalized;
            // LowerLeft faces +Cross(up, forward) and the other side wall faces the negative of
            // that.
            outward = view == HomeEditorManager.WallView.LowerLeft ? side : -side;
            visibleFaces = WallSurfaces(view);
        }
        if (visibleFaces.Length == 0) return false;
        if (exterior)
            outward = -outward;
        var shell = visibleFaces[0].bounds;
        foreach (var face in visibleFaces) shell.Encapsulate(face.bounds);
        var absoluteOutward = new Vector3(Mathf.Abs(outward.x), Mathf.Abs(outward.y), Mathf.Abs(outward.z));
        // Point on the shell's face along outward: its center pushed out by the half extent in
        // that direction.
        point = shell.center + outward * Vector3.Dot(shell.extents, absoluteOutward);
        float inset = 0f;
        // The ray starts 1 unit outside the face and looks back inward for 2 units, so it reaches
        // hits up to 1 unit behind the face.
        var insetRay = new Ray(point + outward, -outward);
        if (display.hq3 != null)
            foreach (Transform child in display.hq3.transform)
            {
                // Only children named with the Body_ prefix can push the face out.
                if (!child.name.StartsWith("Body_", StringComparison.Ordinal)) continue;
                // A hit counts only when its normal faces mostly outward (dot above 0.5); the
                // deepest such hit sets the inset.
                if (child.TryGetComponent<Collider>(out var hitter)
                    && hitter.Raycast(insetRay, out var hit, 2f)
                    && Vector3.Dot(hit.normal, outward) > 0.5f)
                    inset = Mathf.Max(inset, Vector3.Dot(hit.point - point, outward));
                if (view == HomeEditorManager.WallView.Back && child.TryGetComponent<Renderer>(out var body))
                {
                    var bodyBounds = body.bounds;
                    var side = Vector3.Cross(Vector3.up, outward).normalized;
                    var absoluteSide = new Vector3(Mathf.Abs(side.x), 0f, Mathf.Abs(side.z));
                    float depth = Vector3.Dot(bodyBounds.center - point, outward)
                        + Vector3.Dot(bodyBounds.extents, absoluteOutward);
                    // On the Back wall, a body part also counts when it spans at least 75% of the
                    // wall's width, crosses the wall's mid-height and protrudes between 0 and 0.5
                    // beyond the face.
                    if (Vector3.Dot(bodyBounds.size, absoluteSide) >= Vector3.Dot(shell.size, absoluteSide) * 0.75f
                        && bodyBounds.min.y <= shell.center.y && bodyBounds.max.y >= shell.center.y
                        && depth > 0f && depth <= 0.5f)
                        inset = Mathf.Max(inset, depth);
                }
            }
        // Inset starts at 0 and only grows, so the point never moves inward from the shell face.
        point += outward * inset;
        return true;
    }

    public static bool TryShelfArea(HomeEditorManager.WallView view, out Rect area, out Vector3 across)
    {
        // Shelves use the lower mount area, whose ceiling comes from the placement height rather
        // than the photo mount top.
        return TryMountArea(view, false, out area, out across);
    }

    private static bool TryItemMountArea(GameObject item, HomeEditorManager.WallView view,
        out Rect area, out Vector3 across)
    {
        // Ladders mount only on exterior views, in a rectangle spanning the zone width and the
        // back wall height, each inset by 0.15, whatever the view.
        if (FlowerLadderWallMount.IsLadder(item))
        {
            area = default;
            across = Vector3.zero;
            var exteriorDisplay = HQWallPhotoDisplay.Instance;
            if (!HomeEditorManager.IsExteriorWallView(view) || exteriorDisplay?.interior?.zoneBounds == null
                || exteriorDisplay.BackWall == null
                || !TrySurface(view, out _, out Vector3 exteriorOutward)) return false;
            var room = Vector3.Cross(Vector3.up, exteriorOutward).normalized;
            var zone = exteriorDisplay.interior.zoneBounds.bounds;
            float centre = Vector3.Dot(zone.center, room);
            float half = Vector3.Dot(zone.extents, new Vector3(Mathf.Abs(room.x), 0f, Mathf.Abs(room.z)));
            float setback = exteriorDisplay.BackWall.bounds.min.y + 0.15f;
            area = Rect.MinMaxRect(centre - half + 0.15f, setback,
                centre + half - 0.15f, exteriorDisplay.BackWall.bounds.max.y - 0.15f);
            across = room;
            return area.width > 0f && area.height > 0f;
        }
        // Frames and maps get the upper ceiling; all other items get the lower one.
        return TryMountArea(view, IsFrame(item) || HQEditorMap.IsMap(item.GetComponent<PlacedObject>()?.cardID), out area, out across);
    }

    private static bool TryMountArea(HomeEditorManager.WallView view, bool upperBackWall,
        out Rect area, out Vector3 across)
    {
        area = default;
        across = Vector3.zero;
        if (!TrySurface(view, out Vector3 _, out Vector3 outward)) return false;
        var display = HQWallPhotoDisplay.Instance;
        var zone = display.interior;
        across = Vector3.Cross(Vector3.up, outward).normalized;
        var absolute = new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z));
        var bounds = zone.zoneBounds.bounds;
        float center = Vector3.Dot(bounds.center, across);
        float half = Vector3.Dot(bounds.extents, absolute);
        // Floor sits 0.15 above the lowest allowed placement; e.g. a zone bottom of 0 with
        // minPlacementHeight 0.5 gives 0.65.
        float floor = bounds.min.y + zone.minPlacementHeight + 0.15f;
        float ceiling = upperBackWall
            ? display.PhotoMountTop
            : Mathf.Min(display.BackWall.bounds.max.y, bounds.min.y + zone.maxPlacementHeight) - 0.15f;
        // Every view other than Back is capped at SideWallMountTop, including the exterior views.
        if (view != HomeEditorManager.WallView.Back) ceiling = Mathf.Min(ceiling, display.SideWallMountTop);
        // Fails when the area would be empty: the ceiling is not above the floor, or the 0.15 side
        // margins use up the width.
        if (ceiling <= floor || half <= 0.15f) return false;
        area = Rect.MinMaxRect(center - half + 0.15f, floor, center + half - 0.15f, ceiling);
        return true;
    }

    public static Bounds BoundsOf(GameObject obj)
    {
        // Measures only the object's own renderers. It skips disabled, particle, trail, proxy and
        // "Outline" renderers, and any renderer under another PlacedObject. It also skips anything
        // under a CardStorageBox unless the object itself is that storage box.
        PlacedObject owner = obj.GetComponent<PlacedObject>();
        bool storageRoot = obj.GetComponent<CardStorageBox>() != null;
        Renderer[] renderers = obj.GetComponentsInChildren<Renderer>()
            .Where(r => r.enabled && !(r is ParticleSystemRenderer) && !(r is TrailRenderer)
                && !PlacementProximity.IsProxyRenderer(r) && !r.name.Contains("Outline")
                && (owner == null || r.GetComponentInParent<PlacedObject>() == owner)
                && (storageRoot || r.GetComponentInParent<CardStorageBox>() == null)).ToArray();
        // With no renderers left, a 0.01 box at the transform position stands in, so callers
        // always get a usable bounds.
        var bounds = new Bounds(obj.transform.position, Vector3.one * 0.01f);
        if (renderers.Length > 0)
        {
            bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
        }

        return bounds;
    }

    /// <summary>
    /// Turns the object to face outward, moves it so its back face is 0.035 from the surface, and
    /// for shelves, frames and maps also fits and clamps it into the mount area and records the
    /// view. Flower-box mounts use their own Snap instead.
    /// </summary>
    public static bool Align(GameObject obj, HomeEditorManager.WallView view, bool spawnAtCenter = false)
    {
        if (obj != null && obj.TryGetComponent<FlowerBoxWindowMount>(out _))
            return obj.GetComponent<FlowerBoxWindowMount>().Snap(view, spawnAtCenter);
        if (obj == null || !TrySurface(view, out Vector3 point, out Vector3 outward)) return false;

        Vector3 targetCenter = BoundsOf(obj).center;
        // New spawns are centered on the surface point, at the editor camera's height when there
        // is a camera.
        if (spawnAtCenter)
        {
            targetCenter = point;
            var camera = HomeEditorManager.Instance?.currentZone?.editorCamera;
            if (camera != null) targetCenter.y = camera.transform.position.y;
        }
        obj.GetComponent<EditorFurnitureSettling>()?.CompleteImmediately();
        bool shelfUp = IsShelf(obj);
        bool pictureUp = IsPicture(obj) && !spawnAtCenter;
        Vector3 localUp = pictureUp
            ? Vector3.ProjectOnPlane(obj.transform.up, outward).normalized : LocalUp(obj);
        if (localUp.sqrMagnitude < 0.01f) localUp = Vector3.up;
        // Shelves are reset to their prefab scale before measuring.
        if (shelfUp) obj.transform.localScale = obj.GetComponent<PlacedObject>().cardID.editorPrefab.transform.localScale;
        obj.transform.rotation = Quaternion.LookRotation(outward, localUp);
        Bounds bounds = BoundsOf(obj);
        // Rotating moves the bounds, so the object is shifted to put its center back on the
        // target.
        obj.transform.position += targetCenter - bounds.center;

        bounds = BoundsOf(obj);
        if (FlowerLadderWallMount.IsLadder(obj))
            FlowerLadderWallMount.ClearWindowFace(obj, ref point, outward);
        Vector3 absolute = new Vector3(Mathf.Abs(outward.x), Mathf.Abs(outward.y), Mathf.Abs(outward.z));
        // Gap from the surface to the object's back face; e.g. a center 0.5 out with a depth
        // extent of 0.1 gives 0.4, and the move of -0.365 leaves exactly 0.035.
        float surfaceDistance = Vector3.Dot(bounds.center - point, outward)
            - Vector3.Dot(bounds.extents, absolute);
        obj.transform.position += outward * (0.035f - surfaceDistance);

        // The braced block belongs to the inner if, so it runs only when a mount area exists.
        if (IsShelf(obj) || IsFrame(obj) || HQEditorMap.IsMap(obj.GetComponent<PlacedObject>()?.cardID))
            if (TryItemMountArea(obj, view, out Rect area, out Vector3 across))
        {
            bounds = BoundsOf(obj);
            Vector3 absoluteAcross = new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z));
            if (IsPicture(obj))
            {
                float width = Vector3.Dot(bounds.size, absoluteAcross);
                float fit = Mathf.Min(1f, area.width / Mathf.Max(0.001f, width),
                    area.height / Mathf.Max(0.001f, bounds.size.y));
                // Pictures too large for the area shrink about their bounds center; the 0.99999
                // threshold skips scaling by a factor of about 1.
                if (fit < 0.99999f)
                {
                    Vector3 pictureCentre = bounds.center;
                    obj.transform.localScale *= fit;
                    obj.transform.position += pictureCentre - BoundsOf(obj).center;
                    bounds = BoundsOf(obj);
                }
            }
            float halfWidth = Vector3.Dot(bounds.extents, absoluteAcross);
            float minCenter = Vector3.Dot(bounds.center, across);
            // An item wider than the area is centered on it; otherwise its center is clamped so
            // both edges stay inside. Vertically the same rule applies, but ladders keep their
            // height.
            float inwardCenter = halfWidth * 2f > area.width ? area.center.x
                : Mathf.Clamp(minCenter, area.xMin + halfWidth, area.xMax - halfWidth);
            float ceilingCenter = FlowerLadderWallMount.IsLadder(obj) ? bounds.center.y
                : bounds.size.y > area.height ? area.center.y
                : Mathf.Clamp(bounds.center.y, area.yMin + bounds.extents.y, area.yMax - bounds.extents.y);
            obj.transform.position += across * (inwardCenter - minCenter)
                                      + Vector3.up * (ceilingCenter - bounds.center.y);

            bounds = BoundsOf(obj);
            if (FlowerLadderWallMount.IsLadder(obj))
                FlowerLadderWallMount.ClearWindowFace(obj, ref point, outward);
            // The in-plane move and ClearWindowFace can change the depth gap, so the 0.035
            // standoff is measured and applied again.
            surfaceDistance = Vector3.Dot(bounds.center - point, outward)
                - Vector3.Dot(bounds.extents, absolute);
            obj.transform.position += outward * (0.035f - surfaceDistance);
            var record = obj.GetComponent<PlacedObject>();
            // Only items that reach a mount area are marked wall-mounted on this view.
            record.wallMounted = true;
            record.wallView = view;
        }
        if (obj.TryGetComponent<FlowerLadderWallMount>(out var attainableMount))
            attainableMount.SnapToGround();
        // Pushes the transform changes to physics so colliders and raycasts see the new pose at
        // once.
        Physics.SyncTransforms();
        return true;
    }

    /// <summary>
    /// Checks whether an item already sits correctly. Each edge must be inside the mount area
    /// within 0.003, the bottom must be at or above the floor (or the ladder grounded), and the
    /// depth gap must be within 0.005 of 0.035.
    /// </summary>
    public static bool ShelfFits(GameObject obj, HomeEditorManager.WallView view)
    {
        if (obj != null && obj.TryGetComponent<FlowerBoxWindowMount>(out _))
            return obj.GetComponent<FlowerBoxWindowMount>().Fits(view);
        if (FlowerLadderWallMount.IsLadder(obj) && !FlowerLadderWallMount.WindowClear(obj, view))
            return false;
        if ((!IsShelf(obj) && !IsFrame(obj) && !HQEditorMap.IsMap(obj.GetComponent<PlacedObject>()?.cardID))
            || !TryItemMountArea(obj, view, out Rect area, out Vector3 across)
            || !TrySurface(view, out Vector3 point, out Vector3 outward)) return false;
        if (FlowerLadderWallMount.IsLadder(obj))
            FlowerLadderWallMount.ClearWindowFace(obj, ref point, outward);
        Bounds b = BoundsOf(obj);
        float center = Vector3.Dot(b.center, across);
        float halfWidth = Vector3.Dot(b.extents,
            new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z)));
        // The outward distance here drops the y component of |outward|, while Align's includes it.
        float floorCenter = Vector3.Dot(b.center - point, outward);
        float surfaceDistance = floorCenter - Vector3.Dot(b.extents,
            new Vector3(Mathf.Abs(outward.x), 0f, Mathf.Abs(outward.z)));
        bool grounded = obj.TryGetComponent<FlowerLadderWallMount>(out var attainable)
            ? attainable.IsGrounded : b.min.y >= area.yMin - 0.003f;
        return center - halfWidth >= area.xMin - 0.003f && center + halfWidth <= area.xMax + 0.003f
               && grounded && b.max.y <= area.yMax + 0.003f
               && Mathf.Abs(surfaceDistance - 0.035f) < 0.005f;
    }

    /// <summary>
    /// Re-aligns each placed wall item belonging to the active camera view, skipping the object
    /// being edited; it does nothing unless the editor uses wall inventory and the view has a
    /// surface.
    /// </summary>
    public static void AlignPlaced(HomeEditorManager editor)
    {
        if (!editor.UsesWallInventory || !TrySurface(editor.ActiveCameraView,
                out Vector3 surfacePoint, out Vector3 exteriorOutward)) return;
        foreach (GameObject obj in editor.currentZone.placedObjects)
        {
            if (obj == null || obj == editor.EditingObject) continue;
            var placed = obj.GetComponent<PlacedObject>();
            if (placed == null || !placed.isPlaced || placed.deskMounted
                || !HomeEditorManager.IsWallHangableCard(placed.cardID)) continue;
            // An item not yet wall-mounted counts for this view when it is within 1.5 of the
            // surface along outward; with exterior inventory, or when farther away,
            // IsLegacySideMount decides instead.
            bool legacy = !placed.wallMounted;
            if (legacy && (editor.UsesExteriorWallInventory
                || !(Mathf.Abs(Vector3.Dot(BoundsOf(obj).center - surfacePoint, exteriorOutward)) < 1.5f)))
                legacy = IsLegacySideMount(obj, editor.ActiveCameraView, exteriorOutward);
            if (!(placed.wallMounted ? placed.wallView == editor.ActiveCameraView : legacy))
                continue;
            Align(obj, editor.ActiveCameraView);
        }
    }

    /// <summary>
    /// Accepts only unmounted shelves on a non-Back view that face outward within about 8° (dot
    /// 0.99) and whose back face sits within 0.15 of the 0.035 standoff from the side wall shell.
    /// </summary>
    private static bool IsLegacySideMount(GameObject obj, HomeEditorManager.WallView view, Vector3 outward)
    {
        if (!IsShelf(obj) || obj.GetComponent<PlacedObject>().wallMounted
            || view == HomeEditorManager.WallView.Back
            || Vector3.Dot(obj.transform.forward, outward) < 0.99f) return false;
        var faces = HQWallPhotoDisplay.Instance.SideWallRenderers(view == HomeEditorManager.WallView.LowerLeft);
        if (faces.Length == 0) return false;
        Bounds shell = faces[0].bounds;
        foreach (var face in faces) shell.Encapsulate(face.bounds);
        Vector3 absolute = new Vector3(Mathf.Abs(outward.x), 0f, Mathf.Abs(outward.z));
        Vector3 surface = shell.center + outward * Vector3.Dot(shell.extents, absolute);
        Bounds itemBounds = BoundsOf(obj);
        return Mathf.Abs(Vector3.Dot(itemBounds.center - surface, outward)
                         - Vector3.Dot(itemBounds.extents, absolute) - 0.035f) < 0.15f;
    }
}
