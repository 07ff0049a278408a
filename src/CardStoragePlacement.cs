/*
 * Works out where a card storage box may rest on a storage surface, commits it there, and draws a
 * grid of that footprint. CardStoragePlacement turns a view ray into a Preview: it finds a surface
 * by raycast, sphere sweep or box overlap, builds a pose in TryBuildPreview, and checks that pose
 * with CanFit's corner probes and overlap box. Commit reparents the box to the chosen surface.
 * Remember records the in-scene transform for reverting and saves a JSON world pose in CardenSave
 * under the box's save key, and RestoreSaved reads that pose back later. CardStoragePlacementGrid
 * takes a Preview and draws its outline and inner lines from pooled LineRenderers, on the top or
 * underside depending on the camera height.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class CardStoragePlacement
{
// Keep authored scene placement for easier recovery when no compatible shelf is directly below.
private Transform lastParent;
/// <summary>
/// Local transform values captured by Remember and reapplied by PlaceOrReturn when a held box
/// cannot be committed; remembered marks that they hold real data.
/// </summary>
private Vector3 lastPosition, lastScale;
private Quaternion lastRotation;
private bool remembered;
/// <summary>
/// Owning box; it supplies the transform, save key, section count and colliders used by the queries
/// below.
/// </summary>
private readonly CardStorageBox box;
/// <summary>
/// JSON shape written by Remember, where position is the box origin in world space; RestoreSaved
/// accepts version 1 as well, but only version 2 uses the rotation.
/// </summary>
[System.Serializable] private sealed class SavedPlacement { public int version = 2; public Vector3 position, rotation; }
public CardStoragePlacement(CardStorageBox owner) { box = owner; }
/// <summary>
/// Captures the local pose for reverting, then serializes the world position and Euler angles; a
/// checkpoint is requested only when the text differs from what is stored, so repeated calls with
/// an unchanged pose write nothing.
/// </summary>
public void Remember()
{
    lastParent = box.transform.parent; lastPosition = box.transform.localPosition;
    lastRotation = box.transform.localRotation; lastScale = box.transform.localScale; remembered = true;
    string key = box.saveKey + ".Placement";
    string value = JsonUtility.ToJson(new SavedPlacement { position = box.transform.position, rotation = box.transform.eulerAngles });
    if (CardenSave.GetString(key, "") != value) { CardenSave.SetString(key, value); CardenSave.RequestCheckpoint(); }
}
public void RestoreSaved()
{
    // Missing or empty data, unknown versions and non-finite coordinates all return early, leaving
    // the authored scene placement untouched.
    string saved = CardenSave.GetString(box.saveKey + ".Placement", "");
    if (string.IsNullOrEmpty(saved)) return;
    try
    {
        SavedPlacement value = JsonUtility.FromJson<SavedPlacement>(saved);
        if (value == null || (value.version != 1 && value.version != 2) || !float.IsFinite(value.position.x) || !float.IsFinite(value.position.y) || !float.IsFinite(value.position.z)) return;
        Vector3 target = value.position;
        if (value.version == 2)
        {
            if (!float.IsFinite(value.rotation.x) || !float.IsFinite(value.rotation.y) || !float.IsFinite(value.rotation.z)) return;
            // Shifts the saved origin to the world bounds center by scaling the collider center
            // with lossy scale and rotating it by the saved rotation; e.g. local center (0,0.1,0)
            // at scale 2 with no rotation raises the target by 0.2.
            if (TryLocalBounds(out Bounds localForSave)) target += Quaternion.Euler(value.rotation) * Vector3.Scale(localForSave.center, box.transform.lossyScale);
        }
        // SyncTransforms lets physics queries see transforms moved this frame; the ray starts 0.3
        // above the target and looks down for a surface.
        Physics.SyncTransforms(); Ray ray = new Ray(target + Vector3.up * 0.3f, Vector3.down);
        // A version 2 pose that lands on a tabletop is reapplied exactly if it still fits, and
        // otherwise is left unrestored; every other case falls through to TryPlace along the same
        // ray.
        if (value.version == 2 && TryGetPreview(ray, out Preview tabletopPreview) && tabletopPreview.surface.IsTabletop && TryLocalBounds(out Bounds localBounds))
        {
            Quaternion rotation = Quaternion.Euler(value.rotation);
            Vector3 worldSize = Vector3.Scale(localBounds.size, box.transform.lossyScale);
            Vector3 savedHalf = new Vector3(Mathf.Abs(worldSize.x), Mathf.Abs(worldSize.y), Mathf.Abs(worldSize.z)) * 0.5f;
            Vector3 savedCenter = target;
            // savedOrigin is the footprint bottom: the center minus half the height and the 0.005
            // clearance that TryBuildPreview adds above a surface.
            Vector3 savedOrigin = savedCenter - Vector3.up * (savedHalf.y + 0.005f);
            // A single-box tabletop that already holds another box is skipped.
            if (!tabletopPreview.surface.IsSingleBoxTabletop || !tabletopPreview.surface.HasOtherTabletopBox(box))
            {
            if (CanFit(tabletopPreview.surface, savedOrigin, savedCenter, savedHalf, rotation))
            {
                // Position keeps the saved origin rather than center minus offset, so the
                // committed transform matches the saved one.
                tabletopPreview.position = value.position; tabletopPreview.center = savedCenter; tabletopPreview.half = savedHalf; tabletopPreview.rotation = rotation; tabletopPreview.valid = true;
                Commit(tabletopPreview); Remember();
            }
            }
        }
        else if (TryPlace(ray)) Remember();
    }
    catch (System.ArgumentException)
    { Debug.LogWarning("Storage placement needs recovery; retaining the authored desk position."); }
}
/// <summary>
/// Drops the held box at the surface previewed along the camera's forward ray, or returns it to the
/// last remembered local transform. In either case the rigidbody is frozen, kinematic and without
/// gravity, so it stays where it is put.
/// </summary>
public bool PlaceOrReturn(Camera camera)
{
    // Without a prior Remember the revert values would be defaults, so the current pose is
    // captured first.
    if (!remembered) Remember();
    bool placed = camera != null && TryGetHeldPreview(new Ray(camera.transform.position, camera.transform.forward), out Preview preview) && preview.valid && Commit(preview);
    // Reverting restores the parent and the local values, which undoes any reparenting done while
    // the box was held.
    if (!placed) { box.transform.SetParent(lastParent, false); box.transform.localPosition = lastPosition; box.transform.localRotation = lastRotation; box.transform.localScale = lastScale; }
    Rigidbody body = box.GetComponent<Rigidbody>();
    // Velocities are cleared only on a body that is still dynamic, before it is switched to
    // kinematic.
    if (body != null) { if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } body.useGravity = false; body.isKinematic = true; body.constraints = RigidbodyConstraints.FreezeAll; }
    // A successful drop becomes both the new revert pose and the saved pose.
    if (placed) Remember();
    return placed;
}
/// <summary>
/// Commits at the first surface hit along the ray when its preview is legal; otherwise returns
/// false and moves nothing.
/// </summary>
public bool TryPlace(Ray ray)
{
    if (!TryGetPreview(ray, out Preview preview) || !preview.valid) return false;
    return Commit(preview);
}
/// <summary>
/// The box is unparented and given its former lossy scale as local scale, so its world size
/// survives the parent change. It is then reparented to the surface keeping its world pose. Always
/// returns true.
/// </summary>
bool Commit(Preview preview)
{
    box.PreparePlacementPhysics(preview);
    Vector3 previousScale = box.transform.lossyScale;
    box.transform.SetParent(null); box.transform.SetPositionAndRotation(preview.position, preview.rotation);
    box.transform.localScale = previousScale;
    box.transform.SetParent(preview.surface.transform, true);
    return true;
}
/// <summary>
/// Search order for a held box: tabletop contact by overlap first, then the first surface along the
/// ray with tabletop hits dropped, then a sphere sweep for magnetic shelves. A direct hit on a
/// non-magnetic surface is returned even when invalid, while an invalid magnetic hit lets the sweep
/// look for a better candidate.
/// </summary>
public bool TryGetHeldPreview(Ray ray, out Preview preview)
{
    if (TryGetTableContactPreview(ray, out preview)) return true;
    bool found = TryGetPreview(ray, out preview, ray.origin);
    if (found && preview.surface.IsTabletop) { found = false; preview = default; }
    if (found && (preview.valid || !preview.surface.IsMagnetic)) return true;
    // Close inward-facing shelf backs can hide every otherwise legal face. Keep that as a fallback so clear outside
    // hits still win, while containing back panels participate in the ordinary nearest-front-surface search.
    // Use more than a point ray, otherwise its width incorrectly cancels highlighting for the contained section.
    RaycastHit[] touched = Physics.SphereCastAll(ray, 0.65f, 5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    // Sorting by distance means the first surviving candidate is the nearest one.
    System.Array.Sort(touched, (a, b) => a.distance.CompareTo(b.distance));
    // Each surface is scored once, even when the sweep touched several of its colliders.
    HashSet<CardStorageSurface> seen = new HashSet<CardStorageSurface>();
    bool exterior = false;
    float bestScore = float.PositiveInfinity;
    Preview best = default;
    // Shape sweeps can include a box edge by which the held box will rest without its origin ray reaching either face.
    foreach (RaycastHit hit in touched)
    {
        if (hit.collider.transform.IsChildOf(box.transform)) continue;
        CardStorageSurface surface = hit.collider.GetComponentInParent<CardStorageSurface>();
        if (surface == null || !surface.isActiveAndEnabled || !surface.IsMagnetic || surface.IsTabletop || !seen.Add(surface)) continue;
        BoxCollider surfaceCollider = surface.GetComponent<BoxCollider>();
        if (!surface.IsTabletop && (surfaceCollider == null || !surfaceCollider.enabled)) continue;
        // Do not require a perpendicular hit: a box edge can be swept before its central ray reaches the exterior face.
        Vector3 normal = surface.PlacementRotation * Vector3.forward;
        Vector3 sideAxis = Vector3.Cross(Vector3.up, normal);
        Vector3 receiverCenter = surface.IsTabletop ? surface.TabletopCenter : surfaceCollider.bounds.center;
        // raisedPoint is the point on the ray nearest the receiver center, limited to the 5-unit
        // sweep length.
        Vector3 raisedPoint = ray.GetPoint(Mathf.Clamp(Vector3.Dot(receiverCenter - ray.origin, ray.direction), 0f, 5f));
        // The guide slides along the shelf's side axis toward that point, capped at 1.35 each way,
        // and sits 0.43 out along the placement normal; its height is then set to the collider
        // top.
        Vector3 guide = receiverCenter + sideAxis * Mathf.Clamp(Vector3.Dot(raisedPoint - receiverCenter, sideAxis), -1.35f, 1.35f) + normal * 0.43f;
        if (surface.IsTabletop) guide = raisedPoint;
        guide.y = surface.IsTabletop ? receiverCenter.y : surfaceCollider.bounds.max.y;
        // Candidates more than 5 from the eye, or hidden behind other geometry, are discarded.
        if (!TryBuildPreview(surface, guide, surface.IsTabletop ? receiverCenter.y - 0.06f : surfaceCollider.bounds.min.y, out Preview candidate, ray.origin) || Vector3.Distance(ray.origin, candidate.center) > 5f || !VisibleFrom(ray.origin, candidate.center, surface)) continue;
        // The nearest surviving candidate, valid or not, becomes the fallback only when the direct
        // ray found nothing.
        if (!found) { preview = candidate; found = true; }
        if (!candidate.valid) continue;
        float distance = Mathf.Max(0f, Vector3.Dot(candidate.center - ray.origin, ray.direction));
        // The score is the squared distance from the candidate center to the ray plus a small
        // depth term. For example, a center 0.1 off the ray at depth 2 scores 0.01 + 0.02 = 0.03,
        // so lateral offset dominates and depth breaks near ties.
        float score = (candidate.center - ray.GetPoint(distance)).sqrMagnitude + distance * 0.01f;
        if (score >= bestScore) continue;
        bestScore = score; best = candidate; exterior = true;
    }
    // A valid swept candidate overrides any invalid direct hit.
    if (exterior) { preview = best; return true; }
    return found;
}
/// <summary>
/// Runs only while PushPullLogic reports the box as held. It overlaps the box's current world
/// bounds, padded by 0.018 per side, against tabletop surfaces and keeps the valid preview whose
/// center is nearest the box center.
/// </summary>
bool TryGetTableContactPreview(Ray ray, out Preview preview)
{
    preview = default;
    if (PushPullLogic.Instance == null || !PushPullLogic.Instance.IsHolding(box.gameObject) || !TryLocalBounds(out Bounds localBounds)) return false;
    Vector3 scale = box.transform.lossyScale;
    Vector3 localSize = Vector3.Scale(localBounds.size, scale);
    Vector3 half = new Vector3(Mathf.Abs(localSize.x), Mathf.Abs(localSize.y), Mathf.Abs(localSize.z)) * 0.5f;
    Vector3 center = box.transform.TransformPoint(localBounds.center);
    HashSet<CardStorageSurface> seen = new HashSet<CardStorageSurface>();
    bool found = false;
    float bestScore = float.PositiveInfinity;
    Collider[] overlaps = Physics.OverlapBox(center, half + Vector3.one * 0.018f, box.transform.rotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    foreach (Collider overlap in overlaps)
    {
        CardStorageSurface surface = overlap.GetComponentInParent<CardStorageSurface>();
        if (surface == null || !surface.isActiveAndEnabled || !surface.IsTabletop || surface.IgnoresInteractionCollider(overlap) || !seen.Add(surface)) continue;
        if (!TryBuildPreview(surface, center, surface.TabletopCenter.y - 0.06f, out Preview candidate, ray.origin)) continue;
        // The diagonal on-screen offset is a stable screen-relative orientation. Only reject impossible far reaches.
        Vector3 towardReceiver = candidate.center - ray.origin;
        // Rejects candidates more than 5 from the eye (25 squared), behind the camera, or out of
        // line of sight.
        if (towardReceiver.sqrMagnitude > 25f || Vector3.Dot(towardReceiver, ray.direction) <= 0f || !VisibleFrom(ray.origin, candidate.center, surface)) continue;
        float score = (candidate.center - center).sqrMagnitude;
        if (!candidate.valid) continue;
        if (!found || score < bestScore) { preview = candidate; bestScore = score; found = true; }
    }
    return found;
}
/// <summary>
/// Returns true when each hit on the segment belongs to the held box, the target surface, an
/// interaction volume or the player. Any other collider blocks sight, and so does any such hit when
/// there is no player instance.
/// </summary>
bool VisibleFrom(Vector3 origin, Vector3 target, CardStorageSurface surface)
{
    Vector3 delta = target - origin;
    RaycastHit[] hits = Physics.RaycastAll(origin, delta.normalized, delta.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    foreach (RaycastHit hit in hits)
    {
        if (hit.collider.transform.IsChildOf(box.transform) || hit.collider.GetComponentInParent<CardStorageSurface>() == surface || IsInteractionVolume(hit.collider)) continue;
        playerMovement player = playerMovement.Instance;
        if (player == null || !hit.collider.transform.IsChildOf(player.transform)) return false;
    }
    return true;
}
/// <summary>
/// Builds a four-wide shelf preview for an explicit aim point, with the guide raised to the
/// collider top; other surface kinds and disabled colliders give false.
/// </summary>
public bool TryGetShelfPreview(CardStorageSurface surface, Vector3 aim, out Preview preview)
{
    preview = default;
    BoxCollider collider = surface == null ? null : surface.GetComponent<BoxCollider>();
    if (surface == null || !surface.IsFourWideShelf || collider == null || !collider.enabled) return false;
    aim.y = collider.bounds.max.y;
    return TryBuildPreview(surface, aim, collider.bounds.min.y, out preview);
}
public bool TryGetPreview(Ray ray, out Preview preview) { return TryGetPreview(ray, out preview, null); }
/// <summary>
/// Uses the nearest hit that is neither the box itself nor an interaction volume. If that collider
/// is not part of an active surface, or belongs to another storage box, the search stops with false
/// instead of looking further.
/// </summary>
bool TryGetPreview(Ray ray, out Preview preview, Vector3? viewer)
{
    preview = default;
    RaycastHit[] hits = Physics.RaycastAll(ray, 5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
    foreach (RaycastHit hit in hits)
    {
        if (hit.collider.transform.IsChildOf(box.transform) || IsInteractionVolume(hit.collider)) continue;
        CardStorageSurface surface = hit.collider.GetComponentInParent<CardStorageSurface>();
        if (surface == null || !surface.isActiveAndEnabled || hit.collider.GetComponentInParent<CardStorageBox>()) return false;
        Vector3 guide = hit.point;
        // A face that is not nearly facing up, such as a side or edge, has its guide lifted to the
        // collider's top.
        if (Vector3.Dot(hit.normal, Vector3.up) < 0.98f) guide.y = hit.collider.bounds.max.y;
        return TryBuildPreview(surface, guide, hit.collider.bounds.min.y, out preview, viewer);
    }
    return false;
}
/// <summary>
/// Turns a guide point into a Preview for one surface and decides validity by surface kind.
/// Tabletops clamp the point and face the viewer, four-wide shelves snap to section slots, and
/// other surfaces test the point as given. It returns false only for surfaces that cannot hold
/// items, exterior shelves, or a box without bounds, so an illegal spot still returns true with
/// valid false and can be shown.
/// </summary>
bool TryBuildPreview(CardStorageSurface surface, Vector3 point, float underside, out Preview preview, Vector3? viewer = null)
{
    preview = default;
    if (!surface.CanSupportItems || surface.IsExteriorShelf || !TryLocalBounds(out Bounds localBounds)) return false;
    Quaternion placementRotation = surface.PlacementRotation;
    if (surface.IsTabletop && viewer.HasValue)
    {
        Vector3 toViewer = Vector3.ProjectOnPlane(viewer.Value - point, Vector3.up);
        // Tabletop boxes turn horizontally to face the viewer; a near-zero offset keeps the
        // surface rotation so no degenerate look direction is built.
        if (toViewer.sqrMagnitude > 0.001f) placementRotation = Quaternion.LookRotation(toViewer, Vector3.up);
    }
    Vector3 scaledSize = Vector3.Scale(localBounds.size, box.transform.lossyScale);
    Vector3 rotatedCenter = placementRotation * Vector3.Scale(localBounds.center, box.transform.lossyScale);
    Vector3 half = new Vector3(Mathf.Abs(scaledSize.x), Mathf.Abs(scaledSize.y), Mathf.Abs(scaledSize.z)) * 0.5f;
    bool valid;
    if (surface.IsTabletop)
    {
        point.y = surface.TabletopCenter.y;
        Vector3 candidatePoint = surface.ClampTabletopPoint(point, half, placementRotation);
        if (viewer.HasValue)
        {
            // Facing depends on the clamped point and clamping depends on facing, so the two steps
            // are alternated a fixed 8 times.
            const int tabletopOrientationIterations = 8;
            for (int i = 0; i < tabletopOrientationIterations; i++)
            {
                Vector3 toViewer = Vector3.ProjectOnPlane(viewer.Value - candidatePoint, Vector3.up);
                if (toViewer.sqrMagnitude > 0.001f) placementRotation = Quaternion.LookRotation(toViewer, Vector3.up);
                candidatePoint = surface.ClampTabletopPoint(point, half, placementRotation);
            }
            rotatedCenter = placementRotation * Vector3.Scale(localBounds.center, box.transform.lossyScale);
        }
        Vector3[] candidates = { candidatePoint };
        Vector3 bestCandidate = candidatePoint; bool bestValid = false;
        foreach (Vector3 candidate in candidates)
        {
            Vector3 adjustedCandidate = candidate;
            float highestBox = float.NegativeInfinity;
            // A short downward ray, from 0.1 above the candidate to 0.1 below it, finds the
            // tabletop's top face.
            RaycastHit[] ground = Physics.RaycastAll(candidate + Vector3.up * 0.1f, Vector3.down, 0.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in ground)
            {
                if (hit.collider.transform.IsChildOf(box.transform) || IsInteractionVolume(hit.collider)
                    || hit.collider.GetComponentInParent<CardStorageSurface>() != surface
                    || hit.collider.GetComponentInParent<CardStorageBox>() != null) continue;
                PlacedObject underPlaced = hit.collider.GetComponentInParent<PlacedObject>();
                // Cards that use a single-card box slot are ignored here, so a box can sit over
                // them.
                if (underPlaced != null && underPlaced.cardID?.usesSingleCardBoxSlot == true) continue;
                if (Vector3.Dot(hit.normal, Vector3.up) > 0.98f) highestBox = Mathf.Max(highestBox, hit.point.y);
            }
            // The candidate moves to the highest upward-facing hit on this surface; with no such
            // hit it keeps the tabletop center height.
            if (!float.IsNegativeInfinity(highestBox)) adjustedCandidate.y = highestBox;
            // A taken single-box tabletop or a failed fit leaves the preview invalid at the
            // clamped point.
            if (surface.IsSingleBoxTabletop && surface.HasOtherTabletopBox(box)
                || !CanFit(surface, adjustedCandidate, adjustedCandidate + Vector3.up * (half.y + 0.005f), half, placementRotation)) continue;
            bestCandidate = adjustedCandidate; bestValid = true;
            break;
        }
        point = bestValid ? bestCandidate : candidatePoint;
        valid = bestValid;
    }
    else if (surface.IsFourWideShelf)
    {
        // span is the number of shelf sections the box covers, and offsets 0 through 4 minus span
        // are its possible starting sections; e.g. span 2 tries offsets 0, 1 and 2.
        int span = box.SectionCount;
        Vector3 bestGuide = surface.SlotPoint(point, placementRotation, span, 0);
        float bestGuideScore = float.PositiveInfinity; float bestScore = float.PositiveInfinity;
        Vector3 best = bestGuide; valid = false;
        for (int offset = 0; offset <= 4 - span; offset++)
        {
            Vector3 candidate = surface.SlotPoint(point, placementRotation, span, offset);
            float guideScore = (candidate - point).sqrMagnitude;
            if (guideScore < bestGuideScore) { bestGuide = candidate; bestGuideScore = guideScore; }
            // A box wider than 0.68 per covered section never fits; e.g. span 2 allows a width of
            // at most 1.36.
            if (half.x * 2f > span * 0.68f || !CanFit(surface, candidate, candidate + Vector3.up * (half.y + 0.005f), half, placementRotation)) continue;
            if (guideScore < bestScore) { best = candidate; bestScore = guideScore; valid = true; }
        }
        // An invalid preview still snaps to the nearest slot, so the grid shows where the box
        // would go.
        point = valid ? best : bestGuide;
    }
    else valid = CanFit(surface, point, point + Vector3.up * (half.y + 0.005f), half, placementRotation);
    // The center sits half the height plus 0.005 clearance above the surface point. topY records
    // the surface height, and undersideY records the bottom of the rendered slab at that point.
    preview = new Preview
    {
        surface = surface,
        center = point + Vector3.up * (half.y + 0.005f),
        half = half,
        rotation = placementRotation,
        topY = point.y,
        undersideY = SurfaceUnderside(surface, point, underside)
    };
    // The transform origin is found by removing the rotated, scaled collider center from the world
    // center.
    preview.position = preview.center - rotatedCenter;
    preview.valid = valid;
    return true;
}
bool TryLocalBounds(out Bounds bounds)
{
    // Use the stored collider even while the mesh is parented with runtime scale. This keeps
    // both preview and committed world size in the same coordinate system.
    BoxCollider collider = box.GetComponent<BoxCollider>();
    // Falls back to the shared mesh bounds when there is no BoxCollider, and returns false when
    // neither exists.
    if (collider != null) { bounds = new Bounds(collider.center, collider.size); return true; }
    MeshFilter mesh = box.GetComponent<MeshFilter>();
    bounds = mesh && mesh.sharedMesh ? mesh.sharedMesh.bounds : default;
    return mesh && mesh.sharedMesh;
}
/// <summary>
/// Treats a collider as pass-through when its parent surface says to ignore it for interaction.
/// </summary>
static bool IsInteractionVolume(Collider collider)
{
    CardStorageSurface surface = collider.GetComponentInParent<CardStorageSurface>();
    return surface != null && surface.IgnoresInteractionCollider(collider);
}
/// <summary>
/// Among enabled renderers whose top lies within 0.08 of the point height and whose horizontal
/// bounds contain the point (with a 0.01 margin), takes the highest bottom as the slab underside.
/// Proximity helpers and outline renderers are skipped, and the collider-based fallback is used
/// when nothing matches.
/// </summary>
static float SurfaceUnderside(CardStorageSurface surface, Vector3 point, float fallback)
{
    float lowest = float.NegativeInfinity;
    Renderer[] renderers = surface.GetComponentsInChildren<Renderer>();
    foreach (Renderer renderer in renderers)
    {
        if (!renderer.enabled || renderer.GetComponentInParent<PlacementProximity>() != null || renderer.name.Contains("Outline")) continue;
        Bounds bounds = renderer.bounds;
        if (Mathf.Abs(bounds.max.y - point.y) >= 0.08f || point.x < bounds.min.x - 0.01f || point.x > bounds.max.x + 0.01f
            || point.z < bounds.min.z - 0.01f || point.z > bounds.max.z + 0.01f) continue;
        lowest = Mathf.Max(lowest, bounds.min.y);
    }
    return float.IsNegativeInfinity(lowest) ? fallback : lowest;
}
/// <summary>
/// Legal only when all four footprint corners are supported and the box volume is empty. Each hit
/// under a corner must be an upward face of this same surface, not a storage box or a placed card
/// with a single-card box slot, and within 0.045 (tabletop) or 0.025 of the point height; any other
/// hit fails the fit.
/// </summary>
bool CanFit(CardStorageSurface surface, Vector3 point, Vector3 center, Vector3 half, Quaternion rotation)
{
    for (int x = -1; x <= 1; x += 2)
        for (int z = -1; z <= 1; z += 2)
        {
            // Each probe starts 0.08 above a rotated corner and reads 0.12 down; e.g. half (0.2,
            // _, 0.1) probes at ±0.2 and ±0.1 in the placement frame.
            Vector3 probe = point + rotation * new Vector3(x * half.x, 0.08f, z * half.z);
            bool supported = false;
            RaycastHit[] hits = Physics.RaycastAll(probe, Vector3.down, 0.12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.transform.IsChildOf(box.transform) || IsInteractionVolume(hit.collider)) continue;
                PlacedObject contact = hit.collider.GetComponentInParent<PlacedObject>();
                // A deliberately placed box can fill this card: the card remains available for draw/hover.
                if (hit.collider.GetComponentInParent<CardStorageBox>() == null
                    && (contact == null || contact.cardID?.usesSingleCardBoxSlot != true)
                    && hit.collider.GetComponentInParent<CardStorageSurface>() == surface
                    && Vector3.Dot(hit.normal, Vector3.up) > 0.98f
                    && Mathf.Abs(hit.point.y - point.y) < (surface.IsTabletop ? 0.045f : 0.025f)) supported = true;
                else return false;
            }
            // A corner over empty space also fails the fit.
            if (!supported) return false;
        }
    // The overlap box is shrunk by 0.01 per side, down to a minimum of 0.001, so the supporting
    // face and touching neighbours do not count; anything except the box itself or an interaction
    // volume fails.
    Collider[] overlaps = Physics.OverlapBox(center, Vector3.Max(half - Vector3.one * 0.01f, Vector3.one * 0.001f), rotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    foreach (Collider overlap in overlaps)
    {
        if (overlap.transform.IsChildOf(box.transform) || IsInteractionVolume(overlap)) continue;
        return false;
    }
    return true;
}
/// <summary>
/// position is the transform origin, center the world bounds center and half the world
/// half-extents; valid false means the spot can be shown but not committed.
/// </summary>
public struct Preview { public CardStorageSurface surface; public Vector3 position, center, half; public Quaternion rotation; public float topY, undersideY; public bool valid; }
}

// Renders the footprint grid of a storage box placement preview. The grid belongs to
// the presentation layer only; CardStoragePlacement continues to decide whether it is legal.
public sealed class CardStoragePlacementGrid : System.IDisposable
{
/// <summary>
/// Pooled line renderers reused across Show calls; surplus lines are deactivated, not destroyed.
/// </summary>
readonly List<LineRenderer> lines = new List<LineRenderer>();
/// <summary>
/// Created lazily on the first Show with DontSave so they are not written into the scene; Dispose
/// destroys them.
/// </summary>
GameObject root; Material material;
public bool Visible => root != null && root.activeSelf;
public bool OnUnderside { get; private set; }
public bool Valid { get; private set; }
public Vector3 Center { get; private set; }
public void Hide() { if (root != null) root.SetActive(false); }
/// <summary>
/// Draws the preview footprint as a border with an inner grid at 0.2 spacing, green when valid and
/// red when not.
/// </summary>
public void Show(CardStoragePlacement.Preview preview, Camera camera)
{
    if (root == null)
    {
        root = new GameObject("Held card-box shelf placement grid");
        root.hideFlags = HideFlags.DontSave;
        // The shader is loaded by name from Resources; every line shares this material, so one
        // color change recolors the whole grid.
        material = new Material(Resources.Load<Shader>("CardStoragePlacementGrid")); material.hideFlags = HideFlags.DontSave;
    }
    // A camera below the surface top sees the grid 0.012 under the slab's underside; otherwise the
    // grid sits 0.012 above the top.
    OnUnderside = camera.transform.position.y < preview.topY;
    Valid = preview.valid;
    const float offset = 0.012f;
    Center = new Vector3(preview.center.x, OnUnderside ? preview.undersideY - offset : preview.topY + offset, preview.center.z);
    Color color = Valid ? new Color(0.25f, 1f, 0.45f) : new Color(1f, 0.25f, 0.2f);
    // Uses _BaseColor when the shader has that property, and _Color otherwise.
    material.SetColor(material.HasProperty("_BaseColor") ? "_BaseColor" : "_Color", color);
    root.SetActive(true);
    int used = 0;
    // Takes the next pooled renderer and creates one when the pool is used up; used counts the
    // lines drawn in this call.
    void Line(Vector3 a, Vector3 b, bool border)
    {
        if (used == lines.Count)
        {
            GameObject child = new GameObject("Footprint grid line"); child.transform.SetParent(root.transform, false);
            LineRenderer renderer = child.AddComponent<LineRenderer>(); renderer.sharedMaterial = material;
            renderer.useWorldSpace = true; renderer.positionCount = 2;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            lines.Add(renderer);
        }
        LineRenderer line = lines[used++];
        line.gameObject.SetActive(true);
        line.startWidth = line.endWidth = border ? 0.014f : 0.006f;
        line.SetPosition(0, a); line.SetPosition(1, b);
    }
    // Maps footprint coordinates on the grid plane to world space using the preview rotation.
    Vector3 P(float x, float z) { return Center + preview.rotation * new Vector3(x, 0f, z); }
    const float spacing = 0.2f;
    Vector3 h = preview.half;
    Line(P(-h.x, -h.z), P(h.x, -h.z), true);
    Line(P(h.x, -h.z), P(h.x, h.z), true);
    Line(P(h.x, h.z), P(-h.x, h.z), true);
    Line(P(-h.x, h.z), P(-h.x, -h.z), true);
    // Inner lines start 0.2 in from one edge; the 0.01 margin stops a line landing on the far
    // border, so half x 0.3 draws lines at -0.1 and 0.1 only.
    for (float x = -h.x + spacing; x < h.x - 0.01f; x += spacing) Line(P(x, -h.z), P(x, h.z), false);
    for (float z = -h.z + spacing; z < h.z - 0.01f; z += spacing) Line(P(-h.x, z), P(h.x, z), false);
    // Renderers left over from a larger earlier footprint are hidden.
    for (int i = used; i < lines.Count; i++) lines[i].gameObject.SetActive(false);
}
public void Dispose()
{
    // Destroying the root also removes its child lines; later calls find null fields and do
    // nothing.
    if (root != null) Object.Destroy(root);
    if (material != null) Object.Destroy(material);
    lines.Clear(); root = null; material = null;
}
}
