/*
 * Lets a placed object act as a support surface in one of two modes: a four-wide shelf whose own
 * BoxCollider top is the surface, or a tabletop whose area is a Bounds in the local space of a
 * separate frame transform. Whether items may be placed depends on the enabled state, the instance
 * flag, the rug check and the object's card. Geometry helpers all build on PlacementRotation and
 * TabletopCenter. Occupancy checks combine child components with Physics.OverlapBox scans and
 * ignore anything PushPullLogic is holding. Tabletop members read tabletopFrame directly, so
 * ConfigureTabletop or serialized fields must supply it first.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class CardStorageSurface : MonoBehaviour {
    public const int ShelfCapacity = 4;
    /// <summary>
    /// Four slots of this width span 2.72, just inside ShelfWidth; SlotPoint, TabletopPoint and
    /// TabletopColumns all space columns by it.
    /// </summary>
    public const float ShelfUnitWidth = 0.68f;
    public const float BoxSlotDepth = 0.84f;

    public const float ShelfWidth = 2.80f;
    public const float ShelfDepth = 0.88f;

    [SerializeField, Tooltip("Instance-level permission to place other items here. The furniture card must also permit support.")]
    private bool supportsItems = true;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the shelf flag alone is enough, while a tabletop needs
    /// a frame, a support collider and a local area wider than 0.0001 on both x and z.
    /// </summary>
    public bool HasSupportGeometry => fourWideShelf || tabletopFrame != null && tabletopSupport != null &&
        tabletopArea.size.x > .0001f && tabletopArea.size.z > .0001f;

    public bool CanSupportItems {
        get {
            // Checks run cheapest first; rugs never support items even when everything else allows
            // it.
            if (!enabled || !supportsItems || !HasSupportGeometry) return false;
            PlacedObject placed = GetComponent<PlacedObject>();
            if (placed?.IsRug == true) return false;
            CardID card = placed?.cardID;
            // The cast makes this a plain reference comparison, so an object without a card allows
            // support and a present card decides.
            return (object)card == null || card.CanSupportItems;
        }
    }

    public void ConfigureItemSupport(bool allowed) => supportsItems = allowed;

    [SerializeField] private bool fourWideShelf;
    /// <summary>
    /// Unlike IsExteriorShelf below, this also requires the support permission.
    /// </summary>
    public bool IsFourWideShelf => CanSupportItems && fourWideShelf;
    public bool IsExteriorShelf {
        get {
            if (!fourWideShelf) return false;
            PlacedObject p = GetComponent<PlacedObject>();
            return p != null && p.wallMounted && HomeEditorManager.IsExteriorWallView(p.wallView);
        }
    }

    [SerializeField] private Transform tabletopFrame;
    [SerializeField] private Bounds tabletopArea; [SerializeField] private Collider tabletopSupport; [SerializeField] private Collider[] tabletopInteractionColliders = System.Array.Empty<Collider>();
    [SerializeField] private bool singleBoxTabletop;
    public bool IsTabletop => CanSupportItems && tabletopFrame != null && tabletopSupport != null;
    public bool IsSingleBoxTabletop => IsTabletop && singleBoxTabletop;
    public bool IsMagnetic => IsFourWideShelf || IsTabletop;
    public bool AcceptsEditorDecorations { get; private set; }
    public void ConfigureEditorDecorations(bool allowed) => AcceptsEditorDecorations = allowed;

    /// <summary>
    /// Gives the surface top centre, half extents in world units and the yaw rotation; rotation is
    /// filled even when false is returned. With a tabletop area 1.36 wide at lossyScale 1, half.x
    /// is 0.68.
    /// </summary>
    public bool TryDecorationArea(out Vector3 center, out Vector2 half, out Quaternion rotation) {
        rotation = PlacementRotation; center = default; half = default;
        if (!isActiveAndEnabled || !CanSupportItems) return false;
        if (IsTabletop) {
            center = TabletopCenter;
            half = new Vector2(tabletopArea.size.x * Mathf.Abs(tabletopFrame.lossyScale.x), tabletopArea.size.z * Mathf.Abs(tabletopFrame.lossyScale.z)) * 0.5f;
            return true;
        }
        if (!fourWideShelf) return false;
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null || !box.enabled) return false;
        // Raises the centre to the top face of the collider's world bounds.
        center = box.bounds.center; center.y = box.bounds.max.y;
        half = new Vector2(box.size.x * Mathf.Abs(transform.lossyScale.x), box.size.z * Mathf.Abs(transform.lossyScale.z)) * 0.5f;
        return true;
    }

    /// <summary>
    /// Yaw-only rotation; the shelf branch falls back to world forward when its forward is nearly
    /// vertical, meaning a projected squared length of 0.01 or less.
    /// </summary>
    public Quaternion PlacementRotation => IsTabletop
        ? Quaternion.LookRotation(Vector3.ProjectOnPlane(tabletopFrame.forward, Vector3.up), Vector3.up)
        : Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up).sqrMagnitude > .01f ? Vector3.ProjectOnPlane(transform.forward, Vector3.up) : Vector3.forward, Vector3.up);

    public Vector3 TabletopCenter => tabletopFrame.TransformPoint(tabletopArea.center);

    /// <summary>
    /// Keeps a rotated item inside the tabletop. The item's half extents are projected onto the
    /// surface axes, an oriented-box extent, and the offset from the centre is clamped per axis
    /// with a 0.01 margin. For a 2.0-wide table and an aligned item with half.x 0.3, limitX is
    /// 1.0-0.3-0.01=0.69, so an offset of 1.2 becomes 0.69. An oversized item clamps to the centre.
    /// The vertical offset is dropped.
    /// </summary>
    public Vector3 ClampTabletopPoint(Vector3 point, Vector3 half, Quaternion rotation) {
        Quaternion surface = PlacementRotation;
        Vector3 surfaceX = surface * Vector3.right, surfaceZ = surface * Vector3.forward;
        Vector3 xAxis = rotation * Vector3.right, zAxis = rotation * Vector3.forward;
        float extentX = Mathf.Abs(Vector3.Dot(surfaceX, xAxis)) * half.x + Mathf.Abs(Vector3.Dot(surfaceX, zAxis)) * half.z;
        float extentZ = Mathf.Abs(Vector3.Dot(surfaceZ, xAxis)) * half.x + Mathf.Abs(Vector3.Dot(surfaceZ, zAxis)) * half.z;
        Vector3 scale = Vector3.Scale(tabletopArea.size, tabletopFrame.lossyScale);
        float limitX = Mathf.Max(0f, Mathf.Abs(scale.x) * .5f - extentX - .01f), limitZ = Mathf.Max(0f, Mathf.Abs(scale.z) * .5f - extentZ - .01f);
        Vector3 offset = point - TabletopCenter;
        return TabletopCenter + surfaceX * Mathf.Clamp(Vector3.Dot(offset, surfaceX), -limitX, limitX) + surfaceZ * Mathf.Clamp(Vector3.Dot(offset, surfaceZ), -limitZ, limitZ);
    }

    /// <summary>
    /// Whole slots only: a 1.5-wide area gives 1.5/0.68=2.2, so 2 columns.
    /// </summary>
    public int TabletopColumns => Mathf.Max(0, Mathf.FloorToInt(tabletopArea.size.x * Mathf.Abs(tabletopFrame.lossyScale.x) / ShelfUnitWidth));
    public int TabletopRows => Mathf.Max(0, Mathf.FloorToInt(tabletopArea.size.z * Mathf.Abs(tabletopFrame.lossyScale.z) / BoxSlotDepth));

    public void ConfigureTabletop(Transform frame, Bounds area, Collider support, Collider[] interactionColliders, bool singleBox = false) {
        tabletopFrame = frame; tabletopArea = area; tabletopSupport = support; tabletopInteractionColliders = interactionColliders; singleBoxTabletop = singleBox;
    }

    public bool HasOtherTabletopBox(CardStorageBox placing) => HasOtherTabletopItem(placing != null ? placing.gameObject : null);

    /// <summary>
    /// Counts as occupied only an active box, or an item whose card uses the single-card box slot,
    /// that is neither the object being placed nor held. Child PlacedObjects and boxes are checked
    /// first. A physics box over the area then catches unparented items; it spans from 0.05 below
    /// to 1.05 above the centre.
    /// </summary>
    public bool HasOtherTabletopItem(GameObject placing) {
        bool Occupied(GameObject item) => item != null && item != placing && item.activeInHierarchy &&
            (item.GetComponent<CardStorageBox>() != null || item.GetComponent<PlacedObject>()?.cardID?.usesSingleCardBoxSlot == true) &&
            (PushPullLogic.Instance == null || !PushPullLogic.Instance.IsHolding(item));
        foreach (PlacedObject item in GetComponentsInChildren<PlacedObject>()) if (Occupied(item.gameObject)) return true;
        foreach (CardStorageBox item in GetComponentsInChildren<CardStorageBox>()) if (Occupied(item.gameObject)) return true;
        Vector3 scale = Vector3.Scale(tabletopArea.size, tabletopFrame.lossyScale);
        Vector3 half = new Vector3(Mathf.Abs(scale.x) * .5f, .55f, Mathf.Abs(scale.z) * .5f);
        foreach (Collider hit in Physics.OverlapBox(TabletopCenter + Vector3.up * .5f, half, PlacementRotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) {
            CardStorageBox box = hit.GetComponentInParent<CardStorageBox>();
            PlacedObject item = hit.GetComponentInParent<PlacedObject>();
            // When a collider sits under both, its CardStorageBox parent is tested rather than its
            // PlacedObject.
            if (Occupied(box != null ? box.gameObject : item != null ? item.gameObject : null)) return true;
        }
        return false;
    }

    /// <summary>
    /// Listed colliders are ignored only while this acts as a tabletop.
    /// </summary>
    public bool IgnoresInteractionCollider(Collider collider) => isActiveAndEnabled && IsTabletop && System.Array.IndexOf(tabletopInteractionColliders, collider) >= 0;

    /// <summary>
    /// Centre of a run of units columns starting at column, in the given row. With 4 columns, units
    /// 2 and column 1 give (1+1-2)*0.68=0, the middle; row 0 of 2 gives (0.5-1)*0.84=-0.42.
    /// </summary>
    public Vector3 TabletopPoint(int units, int column, int row) => TabletopCenter + PlacementRotation * new Vector3(
        (column + units * .5f - TabletopColumns * .5f) * ShelfUnitWidth, 0, (row + .5f - TabletopRows * .5f) * BoxSlotDepth);

    public void ConfigureFourWideShelf() => fourWideShelf = true;

    /// <summary>
    /// The list is always cleared, so the caller reuses it. Child boxes are added first, then boxes
    /// found by the overlap above the collider; AddShelfBox removes duplicates.
    /// </summary>
    public void GetShelfBoxes(List<CardStorageBox> results) {
        results.Clear();
        if (!fourWideShelf) return;
        foreach (CardStorageBox box in GetComponentsInChildren<CardStorageBox>()) AddShelfBox(box, results);

        BoxCollider field = GetComponent<BoxCollider>();
        if (field == null || !field.enabled) return;
        Vector3 scale = Vector3.Scale(field.size, transform.lossyScale);
        Vector3 overlapCenter = field.bounds.center;
        overlapCenter.y = field.bounds.max.y + .15f;
        // A 0.3-tall slab resting on the collider top, inset 0.015 on each side so neighbours
        // touching the edge are not picked up.
        Vector3 half = new Vector3(Mathf.Max(.001f, Mathf.Abs(scale.x) * .5f - .015f), .15f, Mathf.Max(.001f, Mathf.Abs(scale.z) * .5f - .015f));
        foreach (Collider overlap in Physics.OverlapBox(overlapCenter, half, PlacementRotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) {
            // Accepts only colliders whose bottom lies between 0.025 below and 0.08 above the
            // shelf top, meaning things resting on it.
            if (overlap.bounds.min.y < field.bounds.max.y - .025f || overlap.bounds.min.y > field.bounds.max.y + .08f) continue;
            AddShelfBox(overlap.GetComponentInParent<CardStorageBox>(), results);
        }
    }

    private static void AddShelfBox(CardStorageBox box, List<CardStorageBox> results) {
        if (box != null && box.isActiveAndEnabled && !results.Contains(box) &&
            (PushPullLogic.Instance == null || !PushPullLogic.Instance.IsHolding(box.gameObject))) results.Add(box);
    }
    /// <summary>
    /// True if any active, unheld child box or child PlacedObject exists, or if the overlap slab
    /// finds any resting collider. Here any collider counts, not only boxes, apart from the
    /// exclusions below.
    /// </summary>
    public bool HasItems {
        get {
            if (!fourWideShelf) return false;
            PushPullLogic pp = PushPullLogic.Instance;
            foreach (CardStorageBox box in GetComponentsInChildren<CardStorageBox>()) {
                if (!box.isActiveAndEnabled) continue;
                if (pp == null || !pp.IsHolding(box.gameObject)) return true;
            }
            foreach (PlacedObject child in GetComponentsInChildren<PlacedObject>()) {
                if (child.gameObject == gameObject || !child.gameObject.activeInHierarchy) continue;
                if (pp == null || !pp.IsHolding(child.gameObject)) return true;
            }

            BoxCollider field = GetComponent<BoxCollider>();
            if (field == null || !field.enabled) return false;
            Vector3 center = field.bounds.center;
            float plateMaxY = field.bounds.max.y;
            center.y = plateMaxY + .15f;
            Vector3 scale = Vector3.Scale(field.size, transform.lossyScale);
            Vector3 half = new Vector3(Mathf.Max(.001f, Mathf.Abs(scale.x) * .5f - .015f), .15f,
                Mathf.Max(.001f, Mathf.Abs(scale.z) * .5f - .015f));
            // Same yaw rotation as the shelf branch of PlacementRotation, built inline.
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            foreach (Collider overlap in Physics.OverlapBox(center, half, Quaternion.LookRotation(forward),
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) {
                // Skips the shelf's own collider, placement proximity volumes and character
                // controllers, so the shelf itself or a player standing nearby never counts as an
                // item.
                if (overlap.transform == transform || overlap.GetComponentInParent<PlacementProximity>() != null ||
                    overlap is CharacterController) continue;
                CardStorageBox box = overlap.GetComponentInParent<CardStorageBox>();
                if (box != null && pp != null && pp.IsHolding(box.gameObject)) continue;
                if (overlap.bounds.min.y < plateMaxY - .025f || overlap.bounds.min.y > plateMaxY + .08f) continue;
                return true;
            }
            return false;
        }
    }

    public static bool BlocksMoving(GameObject obj) {
        CardStorageSurface shelf = obj != null ? obj.GetComponent<CardStorageSurface>() : null;
        // A null object, or one without this component, never blocks.
        if (shelf == null || !shelf.HasItems) return false;
        Debug.Log("Remove all items from the shelf before moving or deleting it.");
        CardenSfx.PlayEditorDenied(); return true;
    }

    /// <summary>Point of a whole-unit row starting at the given shelf slot.</summary>
    public Vector3 SlotPoint(Vector3 aim, Quaternion rotation, int units, int start) {
        BoxCollider field = GetComponent<BoxCollider>();
        Vector3 center = field != null ? field.bounds.center : transform.position;
        Vector3 across = rotation * Vector3.right;
        // Offset from the collider centre, where 2 is half of ShelfCapacity: units 1 at start 0
        // gives (0.5-2)*0.68=-1.02, and units 4 at start 0 gives 0.
        float offset = (start + units * .5f - 2f) * ShelfUnitWidth;
        // Height comes from aim, not from the shelf.
        Vector3 point = center + across * offset; point.y = aim.y; return point;
    }
}
