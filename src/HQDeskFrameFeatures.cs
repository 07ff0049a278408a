/*
 * Holds several editor helpers for furniture on the headquarters walls and desk. A flower box
 * builds two hanging slots under each qualifying window of an exterior wall, then snaps to, checks
 * or steps between those slots. A ladder keeps itself on walkable ground with downward raycasts
 * and tests which windows it covers. Unlit artwork is re-tinted every frame between the lighting
 * manager's day and night colours. A desk frame gets a tilt and a generated kickstand, and an
 * edited item can play a short scale pop. Most of these rely on HQWallFurnitureFacing.BoundsOf for
 * world bounds and TrySurface for a wall's plane point and outward normal.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// The mountable flower box: snaps below the windows of the left, right or front
/// exterior wall, in two slots per window.
/// </summary>
public sealed class FlowerBoxWindowMount : MonoBehaviour
{
    /// <summary>
    /// center is the top-middle point on the wall side of where the box hangs, and width is the
    /// horizontal span the box is scaled to fill.
    /// </summary>
    private struct Slot { public Vector3 center; public float width; }
    /// <summary>
    /// Rebuilt from scratch by every Collect call; Nearest, Apply and Navigate only read it after
    /// Collect has returned true.
    /// </summary>
    private readonly List<Slot> slots = new List<Slot>();
    /// <summary>
    /// Wall view of the last Apply, which Navigate reuses because it receives no view of its own.
    /// </summary>
    private HomeEditorManager.WallView side;
    /// <summary>
    /// repeatAt and held throttle a held stick to one slot step per repeat interval.
    /// </summary>
    private float repeatAt;
    private bool held;

    public static bool AllowsSide(HomeEditorManager.WallView view) =>
        view == HomeEditorManager.WallView.ExteriorLeft ||
        view == HomeEditorManager.WallView.ExteriorRight ||
        view == HomeEditorManager.WallView.ExteriorFront;

    /// <summary>
    /// Clears and refills slots for the given view and reports whether any exist; it returns false
    /// with an empty list for a side wall it does not allow, missing zone or scene data, or no wall
    /// surface.
    /// </summary>
    private bool Collect(HomeEditorManager.WallView view)
    {
        slots.Clear();
        var manager = HQWallPhotoDisplay.Instance;
        if (!AllowsSide(view) || manager?.interior?.zoneBounds == null ||
            manager.hq3 == null || !HQWallFurnitureFacing.TrySurface(view, out var plane, out var normal))
            return false;
        // Horizontal axis running along the wall, perpendicular to the outward normal.
        var across = Vector3.Cross(Vector3.up, normal).normalized;
        var zone = manager.interior.zoneBounds.bounds;
        foreach (var window in FindObjectsByType<HQ3WindowInteraction>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (window.gameObject.scene != manager.hq3.scene) continue;
            var closed = window.ClosedPlacementBounds;
            // Full window width along the wall; a window 1.2 wide passes the shallowness test with
            // a depth of up to 0.54.
            float width = Extent(closed, across) * 2f;
            // Only windows that are wide enough, shallow, on the outer half of
            // the zone and close to the wall plane get slots.
            if (width < 0.3f || Extent(closed, normal) > width * 0.45f ||
                Vector3.Dot(closed.center - zone.center, normal) < Extent(zone, normal) * 0.5f ||
                Mathf.Abs(Vector3.Dot(closed.center - plane, normal)) > 2f) continue;
            // Two slots per window at a quarter width either side of its centre: a 1.2-wide window
            // at 0 gives centres at -0.3 and +0.3, each 0.5 wide, leaving a 0.1 gap between the
            // boxes.
            for (int i = 0; i < 2; i++)
            {
                var slot = closed.center + across * (width * (i == 0 ? -.25f : .25f));
                // Outermost of the wall plane and the window's outer face along the normal, so the
                // box clears windows that stick out past the wall.
                float closedFace = Mathf.Max(Vector3.Dot(plane, normal), Vector3.Dot(closed.center, normal) + Extent(closed, normal));
                // Replaces only the slot's component along the normal with that face plus 0.035,
                // keeping its position along the wall.
                slot += normal * (closedFace + 0.035f - Vector3.Dot(slot, normal));
                // The box top hangs 0.08 below the bottom of the closed window.
                slot.y = closed.min.y - 0.08f;
                slots.Add(new Slot { center = slot, width = width * .5f - .1f });
            }
        }
        // Sorting along the wall makes neighbouring indices neighbouring slots, which Navigate's
        // plus or minus one steps depend on.
        slots.Sort((a, b) => Vector3.Dot(a.center, across).CompareTo(Vector3.Dot(b.center, across)));
        return slots.Count > 0;

        // Half-length of an axis-aligned box projected onto a unit axis, found from the dot
        // product of its extents with the absolute axis.
        float Extent(Bounds b, Vector3 axis) => Vector3.Dot(
            b.extents, new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)));
    }

    /// <summary>
    /// Squared distances are compared, ties keep the earlier index, and an empty list returns 0, so
    /// callers run it only after Collect succeeds.
    /// </summary>
    private int Nearest(Vector3 point)
    {
        int best = 0; float distance = float.PositiveInfinity;
        for (int i = 0; i < slots.Count; i++)
        {
            float d = (slots[i].center - point).sqrMagnitude;
            if (d < distance) { best = i; distance = d; }
        }
        return best;
    }

    /// <summary>
    /// Expects slots filled by Collect for this view and an index inside them.
    /// </summary>
    private void Apply(int index, HomeEditorManager.WallView view)
    {
        EnsureModelVisible();
        var slot = slots[index];
        HQWallFurnitureFacing.TrySurface(view, out var plane, out var normal);
        var card = GetComponent<PlacedObject>().cardID;
        // Scale the model to the slot width, hang it from the slot and push it
        // out from the wall by its own depth.
        transform.localScale = card.editorPrefab.transform.localScale;
        transform.rotation = Quaternion.LookRotation(normal, Vector3.up);
        var basis = HQWallFurnitureFacing.BoundsOf(gameObject);
        var across = Vector3.Cross(Vector3.up, normal); var horizontal = across.normalized;
        // Current width along the wall; with a slot width of 0.5 and a span of 0.8 the scale is
        // multiplied by 0.625.
        float span = 2 * Vector3.Dot(basis.extents, new Vector3(Mathf.Abs(horizontal.x), 0, Mathf.Abs(horizontal.z)));
        if (span > 0.001f) transform.localScale *= slot.width / span;
        // Bounds are measured again because scaling changed both the height and the depth used
        // below.
        basis = HQWallFurnitureFacing.BoundsOf(gameObject);
        float depth = Vector3.Dot(basis.extents,
            new Vector3(Mathf.Abs(normal.x), 0, Mathf.Abs(normal.z)));
        var desired = slot.center - Vector3.up * basis.extents.y + normal * depth;
        // Moving by the gap between desired and current bounds centres places the box the same way
        // whatever its pivot offset.
        transform.position += desired - basis.center;
        var placed = GetComponent<PlacedObject>();
        // Marks the placement as wall mounted and remembers the side for later navigation.
        placed.wallMounted = true; placed.wallView = view; side = view;
    }

    /// <summary>
    /// Re-enables the named model child if it was switched off; every public entry and Start call
    /// it first.
    /// </summary>
    public void EnsureModelVisible()
    {
        var stale = transform.Find("Supplied Flower Box model");
        if (stale != null && !stale.gameObject.activeSelf) stale.gameObject.SetActive(true);
    }

    /// <summary>
    /// A box loaded as wall mounted re-snaps to the slot nearest its current bounds.
    /// </summary>
    private void Start()
    {
        EnsureModelVisible();
        var placed = GetComponent<PlacedObject>();
        if (placed != null && placed.wallMounted) Snap(placed.wallView, false);
    }

    /// <summary>
    /// Returns false and leaves the transform untouched when the view yields no slots; a new spawn
    /// picks the slot nearest the editor camera instead of the box's current position.
    /// </summary>
    public bool Snap(HomeEditorManager.WallView view, bool spawn)
    {
        EnsureModelVisible();
        if (!Collect(view)) return false;
        var point = HQWallFurnitureFacing.BoundsOf(gameObject).center;
        if (spawn && HomeEditorManager.Instance?.currentZone?.editorCamera != null)
            point = HomeEditorManager.Instance.currentZone.editorCamera.transform.position;
        Apply(Nearest(point), view);
        return true;
    }

    /// <summary>
    /// Whether this box, mounted on the given view, still sits in one of the
    /// current window slots.
    /// </summary>
    public bool Fits(HomeEditorManager.WallView view)
    {
        EnsureModelVisible();
        var placed = GetComponent<PlacedObject>();
        if (placed == null || !placed.wallMounted || placed.wallView != view) return false;
        if (!Collect(view)) return false;
        var basis = HQWallFurnitureFacing.BoundsOf(gameObject);
        HQWallFurnitureFacing.TrySurface(view, out _, out var normal);
        float depth = Vector3.Dot(basis.extents,
            new Vector3(Mathf.Abs(normal.x), 0, Mathf.Abs(normal.z)));
        // Reverses Apply's offset to turn the box's bounds back into its slot point; the 4e-4
        // squared limit means within 0.02 units.
        var desired = basis.center + Vector3.up * basis.extents.y - normal * depth;
        return (slots[Nearest(desired)].center - desired).sqrMagnitude < 4e-4f;
    }

    /// <summary>
    /// A stick magnitude under 0.5 counts as released and resets the repeat, so the next push moves
    /// at once.
    /// </summary>
    public void Navigate(Vector2 navigation)
    {
        if (navigation.sqrMagnitude < .25f) { held = false; return; }
        // && binds tighter than ||, so this returns during the repeat delay or when no slots can
        // be collected.
        if (held && Time.unscaledTime < repeatAt || !Collect(side)) return;
        held = true; repeatAt = Time.unscaledTime + .24f;
        // The dominant stick axis picks the direction; right or up steps forward in slot order.
        int step = Mathf.Abs(navigation.x) >= Mathf.Abs(navigation.y)
            ? (navigation.x > 0 ? 1 : -1) : (navigation.y > 0 ? 1 : -1);
        // The step flips when the wall's along axis points against the camera's right, so pushing
        // right moves right on screen.
        if (HomeEditorManager.Instance?.currentZone?.editorCamera != null &&
            HQWallFurnitureFacing.TrySurface(side, out _, out var normal) &&
            Vector3.Dot(Vector3.Cross(Vector3.up, normal),
                HomeEditorManager.Instance.currentZone.editorCamera.transform.right) < 0) step = -step;
        var bounds = HQWallFurnitureFacing.BoundsOf(gameObject);
        int current = Nearest(bounds.center);
        // Adding the count keeps the modulo non-negative: with four slots, stepping back from slot
        // 0 lands on slot 3.
        Apply((current + step + slots.Count) % slots.Count, side);
    }
}
/// <summary>
/// Keeps a ladder standing on the ground while placing it on a wall view. Rays
/// are cast downward across its footprint; only terrain or ordinary Ground-layer
/// surfaces count, so placed furniture and storage never do.
/// </summary>
public sealed class FlowerLadderWallMount : MonoBehaviour
{
    /// <summary>
    /// Gap left between the ladder's lowest bound and the ground.
    /// </summary>
    private const float GroundClearance = .006f;
    /// <summary>
    /// Reused hit buffer; a ray hitting more than 64 colliders reports only the first 64.
    /// </summary>
    private readonly RaycastHit[] groundHits = new RaycastHit[64];

    /// <summary>
    /// Casts three rays, at the centre and 0.35 either side along the ladder's right axis, from 20
    /// above its top for 100 units; height is the highest per-ray ground, and false means no ray
    /// found any.
    /// </summary>
    public bool TryGroundHeight(out float height)
    {
        height = float.NegativeInfinity;
        var bounds = HQWallFurnitureFacing.BoundsOf(gameObject);
        for (int i = -1; i <= 1; i++)
        {
            var origin = bounds.center + transform.right * (i * .35f);
            origin.y = bounds.max.y + 20f;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, groundHits,
                100f, ~0, QueryTriggerInteraction.Ignore);
            float terrain = float.NegativeInfinity, geometry = float.NegativeInfinity;
            for (int j = 0; j < count; j++)
            {
                var hit = groundHits[j]; var collider = hit.collider;
                // Ground counts only where it is walkable: terrain, or a
                // Ground-layer surface that is not furniture or storage. A
                // rug under the ladder would otherwise read as the floor.
                if (collider == null || collider.transform.IsChildOf(transform) || hit.normal.y < .6f) continue;
                if (collider is TerrainCollider) terrain = Mathf.Max(terrain, hit.point.y);
                else if (LayerMask.LayerToName(collider.gameObject.layer) == "Ground" &&
                    collider.GetComponentInParent<PlacedObject>() == null &&
                    collider.GetComponentInParent<CardStorageSurface>() == null)
                    geometry = Mathf.Max(geometry, hit.point.y);
            }
            // Terrain, where hit, wins over ordinary ground geometry.
            height = Mathf.Max(height, float.IsNegativeInfinity(terrain) ? geometry : terrain);
        }
        return !float.IsNegativeInfinity(height);
    }

    public bool SnapToGround()
    {
        if (!TryGroundHeight(out float height)) return false;
        // Shifts only vertically, putting the lowest bound the clearance above the found height.
        transform.position += Vector3.up * (height + GroundClearance -
            HQWallFurnitureFacing.BoundsOf(gameObject).min.y);
        return true;
    }

    /// <summary>
    /// True when the ladder sits at its clearance height within 0.01.
    /// </summary>
    public bool IsGrounded => TryGroundHeight(out float height) &&
        Mathf.Abs(HQWallFurnitureFacing.BoundsOf(gameObject).min.y - height - GroundClearance) < .01f;

    private void Start() => SnapToGround();

    public static bool IsLadder(GameObject item) => item != null && item.GetComponent<FlowerLadderWallMount>() != null;

    /// <summary>
    /// A window counts as overlapped when it lies within 2.5 along the normal, is not deeper than
    /// it is wide, and overlaps the item along the wall and vertically with a 0.04 margin each way.
    /// </summary>
    private static bool Overlaps(GameObject item, HQ3WindowInteraction window, Vector3 normal)
    {
        var bounds = HQWallFurnitureFacing.BoundsOf(item);
        var closed = window.ClosedPlacementBounds;
        if (Mathf.Abs(Vector3.Dot(bounds.center - closed.center, normal)) > 2.5f) return false;
        var across = Vector3.Cross(Vector3.up, normal).normalized;
        float Extent(Bounds b) => Vector3.Dot(b.extents,
            new Vector3(Mathf.Abs(across.x), 0f, Mathf.Abs(across.z)));
        bool depthfulWindow = Vector3.Dot(closed.extents,
            new Vector3(Mathf.Abs(normal.x), 0f, Mathf.Abs(normal.z))) > Extent(closed);
        return !depthfulWindow && Mathf.Abs(Vector3.Dot(bounds.center - closed.center, across)) <
            Extent(bounds) + Extent(closed) + .04f && bounds.max.y > closed.min.y - .04f && bounds.min.y < closed.max.y + .04f;
    }

    /// <summary>
    /// Whether the ladder stands over at least one window on this exterior wall
    /// and every such window is closed and still. The back wall always passes.
    /// </summary>
    public static bool WindowClear(GameObject item, HomeEditorManager.WallView side)
    {
        // Non-exterior views always fail.
        if (!HomeEditorManager.IsExteriorWallView(side)) return false;
        if (side == HomeEditorManager.WallView.ExteriorBack) return true;
        if (!HQWallFurnitureFacing.TrySurface(side, out _, out var normal)) return false;
        bool found = false;
        foreach (var window in FindObjectsByType<HQ3WindowInteraction>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (window.gameObject.scene != item.scene || !Overlaps(item, window, normal)) continue;
            found = true;
            // Any open or animating overlapped window fails the whole check at once.
            if (window.IsOpen || window.IsAnimating) return false;
        }
        return found;
    }

    /// <summary>
    /// Pushes the wall plane out to the outer face of every window the item
    /// overlaps, so the item rests in front of those windows.
    /// </summary>
    public static void ClearWindowFace(GameObject item, ref Vector3 plane, Vector3 normal)
    {
        // The face starts at the wall plane's offset along the normal and only ever grows.
        float face = Vector3.Dot(plane, normal);
        foreach (var window in FindObjectsByType<HQ3WindowInteraction>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (window.gameObject.scene != item.scene || !Overlaps(item, window, normal)) continue;
            var closed = window.ClosedPlacementBounds;
            face = Mathf.Max(face, Vector3.Dot(closed.center, normal) +
                Vector3.Dot(closed.extents, new Vector3(Mathf.Abs(normal.x), 0f, Mathf.Abs(normal.z))));
        }
        // Moves the plane point only along the normal so its offset equals the outermost face
        // found.
        plane += normal * (face - Vector3.Dot(plane, normal));
    }

    /// <summary>
    /// True when any active, placed, wall-mounted ladder in the window's scene overlaps it on its
    /// recorded wall view.
    /// </summary>
    public static bool BlocksOpening(HQ3WindowInteraction window)
    {
        foreach (var mount in FindObjectsByType<FlowerLadderWallMount>(FindObjectsSortMode.None))
        {
            var placed = mount.GetComponent<PlacedObject>();
            if (placed == null || !placed.isPlaced || !placed.wallMounted ||
                mount.gameObject.scene != window.gameObject.scene ||
                !HQWallFurnitureFacing.TrySurface(placed.wallView, out _, out var normal)) continue;
            if (Overlaps(mount.gameObject, window, normal)) return true;
        }
        return false;
    }
}
/// <summary>
/// Tints unlit artwork between the lighting manager's day and night world-UI
/// colours. Only the colour changes, through the sprite colour or a property
/// block; the authored colour comes back when the component is disabled.
/// </summary>
[DefaultExecutionOrder(1100)]
public sealed class HQArtworkNightLighting : MonoBehaviour
{
    /// <summary>
    /// Walks every renderer under root, inactive ones included, and adds the tint component only to
    /// qualifying renderers that lack one, so calling it again adds no duplicates.
    /// </summary>
    public static void Install(GameObject root)
    {
        if (root == null) return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.name.Contains("Outline") || PlacementProximity.IsProxyRenderer(renderer)) continue;
            var materials = renderer.sharedMaterials;
            // Only single-material unlit renderers that are not world UI get tinted.
            if (materials.Length != 1 || materials[0] == null || materials[0].shader == null ||
                materials[0].shader.name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Materials listed as world UI by the lighting manager are left alone.
            var lighting = lightingManager.Instance;
            if (lighting != null && lighting.worldUIMaterials != null &&
                System.Array.IndexOf(lighting.worldUIMaterials, materials[0]) >= 0) continue;
            if (renderer.GetComponent<HQArtworkNightLighting>() == null)
                renderer.gameObject.AddComponent<HQArtworkNightLighting>();
        }
    }

    private Renderer target;
    private SpriteRenderer sprite;
    private MaterialPropertyBlock block;
    private Material source;
    private int colourProperty;
    private Color daytime;
    private Color applied;
    private bool hasApplied;

    /// <summary>
    /// Caches the renderer and its shared material; the colour property is _BaseColor when the
    /// shader has it, otherwise _Color.
    /// </summary>
    private void Awake()
    {
        target = GetComponent<Renderer>();
        sprite = target as SpriteRenderer;
        source = target != null ? target.sharedMaterial : null;
        block = new MaterialPropertyBlock();
        colourProperty = Shader.PropertyToID(source != null && source.HasProperty("_BaseColor") ? "_BaseColor" : "_Color");
    }

    /// <summary>
    /// Each frame reads the current colour, takes a value not set by this component as the new
    /// daytime colour, and writes the tinted result.
    /// </summary>
    private void LateUpdate()
    {
        if (target == null || source == null) return;
        target.GetPropertyBlock(block);
        // A sprite's own colour wins, then a property block colour, then the shared material's
        // colour.
        Color author = sprite != null ? sprite.color :
            block.HasColor(colourProperty) ? block.GetColor(colourProperty) : source.GetColor(colourProperty);
        // A colour changed elsewhere becomes the new daytime colour.
        if (!hasApplied || author != applied) daytime = author;
        var lighting = lightingManager.Instance;
        Color tint = lighting != null
            ? Color.Lerp(lighting.worldUIDayColor, lighting.worldUINightColor, Mathf.Clamp01(lighting.NightBlend)) : Color.white;
        // Forcing tint alpha to 1 keeps the daytime alpha: daytime (1,1,1,0.5) under tint
        // (0.4,0.4,0.6) gives (0.4,0.4,0.6,0.5).
        tint.a = 1;
        applied = daytime * tint;
        hasApplied = true;
        if (sprite != null) sprite.color = applied;
        else { block.SetColor(colourProperty, applied); target.SetPropertyBlock(block); }
    }

    // Restore the daytime colour unless the colour was changed since it was tinted.
    private void OnDisable()
    {
        if (!hasApplied || target == null) return;
        if (sprite != null) { if (sprite.color == applied) sprite.color = daytime; }
        else
        {
            target.GetPropertyBlock(block);
            if (block.GetColor(colourProperty) == applied)
            {
                block.SetColor(colourProperty, daytime);
                target.SetPropertyBlock(block);
            }
        }
        // Cleared so the next enable takes the current colour as daytime instead of comparing it
        // with a stale applied value.
        hasApplied = false;
    }
}
/// <summary>
/// Sets a frame up to stand on a desk: tilted back when newly placed and
/// propped by a generated kickstand.
/// </summary>
public sealed class HQDeskFrame : MonoBehaviour
{
    /// <summary>
    /// EnsureStand looks for a child with this name, so repeated Prepare calls build only one
    /// stand.
    /// </summary>
    public const string StandName = "Desk frame kickstand";
    /// <summary>
    /// Ignores non-frames, marks the placement as desk mounted, tilts back 12 degrees about local x
    /// only on a new placement, and makes sure the component and stand exist.
    /// </summary>
    public static void Prepare(GameObject frame, Quaternion facing, bool newPlacement)
    {
        if (!HQWallFurnitureFacing.IsFrame(frame)) return;
        var placed = frame.GetComponent<PlacedObject>();
        placed.deskMounted = true; placed.wallMounted = false;
        if (newPlacement) frame.transform.rotation = facing * Quaternion.Euler(-12f, 0, 0);
        (frame.TryGetComponent<HQDeskFrame>(out var deskFrame) ? deskFrame : frame.AddComponent<HQDeskFrame>()).EnsureStand();
    }

    private void EnsureStand()
    {
        if (transform.Find(StandName) != null) return;
        var body = GetComponent<BoxCollider>(); if (body == null) return;
        // Frame bounds in its own local space, taken from the box collider's centre and size.
        var bounds = new Bounds(body.center, body.size);
        // The stand's upper end sits 15% of the height above centre and 0.012 behind the back face
        // at min z.
        var top = new Vector3(bounds.center.x, bounds.center.y + bounds.size.y * .15f, bounds.min.z - .012f);
        var foot = new Vector3(bounds.center.x, bounds.min.y + .005f, bounds.min.z - bounds.size.y * .4f);
        // The foot sits 40% of the height behind the back and is raised by tan 12 degrees times
        // that distance plus 0.008; for a height of 0.3 it is 0.12 back and about 0.034 above the
        // bottom.
        foot.y = bounds.min.y - Mathf.Tan(12f * Mathf.Deg2Rad) * (foot.z - bounds.min.z) + .008f;
        var stand = GameObject.CreatePrimitive(PrimitiveType.Cube);
        stand.name = StandName; stand.transform.SetParent(transform, false);
        // Centres a cube between both ends, turns its up axis along them, and stretches its height
        // to their distance, 22% of the frame width wide and 0.025 thick.
        stand.transform.localPosition = (top + foot) * .5f;
        stand.transform.localRotation = Quaternion.FromToRotation(Vector3.up, top - foot);
        stand.transform.localScale = new Vector3(bounds.size.x * .22f, Vector3.Distance(top, foot), .025f);
        // Borrows the material of the first mesh renderer that is not the stand, an outline or
        // under a PlacementProximity.
        var source = GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(renderer =>
            renderer.gameObject != stand && !renderer.name.Contains("Outline") &&
            renderer.GetComponentInParent<PlacementProximity>() == null);
        if (source != null) stand.GetComponent<MeshRenderer>().sharedMaterial = source.sharedMaterial;
        // Shares the frame's layer.
        stand.layer = gameObject.layer;
    }
}
/// <summary>
/// Reversible cosmetic acknowledgement for an accepted edited item. The item's
/// grid footprint, storage, mount, and rest pose remain under its existing
/// placement route; this component touches only the item's local scale.
/// </summary>
public sealed class HQEditorItemPopAnimation : MonoBehaviour
{
    private Sequence sequence;
    private Vector3 restingScale;

    /// <summary>
    /// Adds the component on first use, then starts or restarts the pop.
    /// </summary>
    public static void Play(GameObject item)
    {
        if (item == null) return;
        var pop = item.GetComponent<HQEditorItemPopAnimation>();
        if (pop == null) pop = item.AddComponent<HQEditorItemPopAnimation>();
        pop.Play();
    }

    /// <summary>
    /// Does nothing unless a pop is running; otherwise it kills it and snaps straight to the
    /// resting scale.
    /// </summary>
    public static void Complete(GameObject item)
    {
        var pop = item != null ? item.GetComponent<HQEditorItemPopAnimation>() : null;
        if (pop == null || pop.sequence == null || !pop.sequence.IsActive()) return;
        pop.sequence.Kill();
        pop.sequence = null;
        item.transform.localScale = pop.restingScale;
    }

    private void Play()
    {
        // Restarting mid-pop restores the resting scale first, so a squashed or enlarged scale is
        // never captured as the new rest.
        if (sequence != null && sequence.IsActive())
        {
            sequence.Kill();
            transform.localScale = restingScale;
        }
        else restingScale = transform.localScale;

        // Runs on unscaled time for 0.29 seconds in total: down to 88%, overshoot to 108% with
        // OutBack, then back to rest.
        sequence = DOTween.Sequence().SetUpdate(true).SetTarget(this)
            .Append(transform.DOScale(restingScale * 0.88f, 0.07f).SetEase(Ease.OutQuad))
            .Append(transform.DOScale(restingScale * 1.08f, 0.10f).SetEase(Ease.OutBack))
            .Append(transform.DOScale(restingScale, 0.12f).SetEase(Ease.OutQuad))
            .OnComplete(() => { if (this != null) transform.localScale = restingScale; });
    }

    /// <summary>
    /// Kill(false) stops the sequence without running its completion callback.
    /// </summary>
    private void OnDestroy()
    {
        if (sequence != null && sequence.IsActive()) sequence.Kill(false);
    }
}
