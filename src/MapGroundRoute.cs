/*
 * Builds a walking route over the NavMesh from a player transform to a target, lays pooled decal
 * dashes along it at even spacing, and keeps the route current while the player walks. Begin
 * checks the request and calls Rebuild, which snaps both ends to the NavMesh, gets endpoints and
 * corners from MapRoutePath, and hands the corners to RenderRoute. Update then rechecks the
 * request every frame and clears the route on arrival. Every half second it consumes passed
 * dashes, re-paths the tail if the target moved, or reconnects a walker who drifted off.
 * routePoints and markerDistances are the shared state that these steps trim and rebuild; Clear
 * resets all of it, and TryGetCompassTarget reads the same points to give a heading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Draws a contiguous dashed walking-map trail and points the compass at it.</summary>
public sealed class MapGroundRoute : MonoBehaviour
{
    /// <summary>
    /// Reasons a trail may be requested. Only the four values accepted by IsAllowedReason can start
    /// a route or keep one alive; the other two values make Begin return false.
    /// </summary>
    public enum TrailReason
    {
        None,
        FirstWakeCecil,
        TutorialHQMeeting,
        MapSelection,
        NewDockPin,
        CecilRadioMeetup
    }

    /// <summary>
    /// Set by Begin on success and reset to None by Clear.
    /// </summary>
    public TrailReason Reason { get; private set; }
    public static bool IsAllowedReason(TrailReason reason) => reason == TrailReason.TutorialHQMeeting
        || reason == TrailReason.MapSelection
        || reason == TrailReason.NewDockPin
        || reason == TrailReason.CecilRadioMeetup;
    /// <summary>
    /// Caller-supplied predicates. requestStillValid must keep returning true or Update clears the
    /// route. arrivalReached, when set, must also return true before being within arrivalDistance
    /// counts as arrival.
    /// </summary>
    Func<bool> requestStillValid;
    Func<bool> arrivalReached;

    /// <summary>
    /// Shared decal material, created lazily from the first marker's projector in CreateMarker and
    /// destroyed in OnDestroy.
    /// </summary>
    [SerializeField, HideInInspector] Material routeMaterial;
    [SerializeField, HideInInspector] GameObject startFlag;
    /// <summary>
    /// Pool of instantiated dash objects, reused across renders. It grows one entry at a time up to
    /// MaxMarkers, and surplus entries are hidden rather than destroyed.
    /// </summary>
    [SerializeField, HideInInspector] List<GameObject> markers = new List<GameObject>();
    const int MaxMarkers = 192;
    const float MarkerDrawDistance = 80f;
    /// <summary>
    /// Indexed in parallel with markers: the distance of each placed dash along the current route,
    /// shifted down by ConsumePassedDashes as the walker advances.
    /// </summary>
    readonly List<float> markerDistances = new List<float>();
    NavMeshPath path;
    /// <summary>
    /// Current route polyline, ending at the destination. ConsumePassedDashes moves its first point
    /// to the walker's projected spot.
    /// </summary>
    List<Vector3> routePoints;
    float nextRouteCheck, nextReconnectAttempt;
    float nextDestinationRefresh;
    Vector3 routedDestination;
    /// <summary>
    /// The destination must move at least 2 units before its tail is re-pathed, and refreshes are
    /// spaced at least 1.5 seconds apart.
    /// </summary>
    const float DestinationMoveDistance = 2f, DestinationRefreshInterval = 1.5f;
    /// <summary>
    /// The walker must be farther than this from the nearest route point before TryReconnect paths
    /// back.
    /// </summary>
    const float OffRouteDistance = 6f;
    MapManager map;
    Transform walker, destination;
    GameObject prefab;
    /// <summary>
    /// Horizontal arrival radius; Begin clamps it to at least 1.
    /// </summary>
    float arrivalDistance = 30f;
    /// <summary>
    /// controlsWalkingMap decides whether this route toggles the walking map and plays the arrival
    /// feedback.
    /// </summary>
    bool following, controlsWalkingMap = true;
    systemManager menuManager;
    /// <summary>
    /// Base_Map texture cached from the prefab's projector and reapplied to the shared route
    /// material.
    /// </summary>
    Texture originalDashTexture;

    public int PooledMarkerCount => markers.Count;
    public int VisibleMarkerCount { get; private set; }
    public bool IsFollowing(Transform target) => following && destination == target;

    /// <summary>
    /// Starts a route and returns whether one is now being followed. Clear runs first, so a call
    /// always discards any previous route. Example: a stopDistance of 0.5 becomes an
    /// arrivalDistance of 1.
    /// </summary>
    public bool Begin(MapManager owner, Transform player, Transform target, GameObject marker,
                      bool showWalkingMap = true, float stopDistance = 30f,
                      TrailReason reason = TrailReason.None,
                      Func<bool> stillValid = null, Func<bool> arrivalReached = null)
    {
        Clear();
        if (!IsAllowedReason(reason) || stillValid == null || !stillValid() || player == null || target == null ||
            !target.gameObject.activeInHierarchy || marker == null) return false;
        Reason = reason;
        requestStillValid = stillValid;
        this.arrivalReached = arrivalReached;
        // Assigned before SetWalkingMap and Clear run, because both read it.
        controlsWalkingMap = showWalkingMap;
        arrivalDistance = Mathf.Max(1f, stopDistance);
        map = owner; walker = player; destination = target; prefab = marker;
        following = Rebuild();
        SetWalkingMap(following);
        // On failure this resets every field assigned above.
        if (!following) Clear();
        return following;
    }

    /// <summary>
    /// Computes a whole route from scratch, snapping both ends within 8 units of the NavMesh and
    /// passing TryDestination the smaller of 16 and arrivalDistance. Any failed step hides every
    /// dash, logs a warning and returns false without changing routePoints.
    /// </summary>
    bool Rebuild()
    {
        if (walker == null || destination == null || prefab == null) return false;
        if (path == null) path = new NavMeshPath();
        NavMeshHit from, to;
        const float navigationSearchRadius = 8f;
        if (!NavMesh.SamplePosition(walker.position, out from, navigationSearchRadius, NavMesh.AllAreas) ||
            !NavMesh.SamplePosition(destination.position, out to, navigationSearchRadius, NavMesh.AllAreas) ||
            !MapRoutePath.TryOrigin(from.position, to.position, walker, out var routeStart) ||
            !MapRoutePath.TryDestination(to.position, routeStart, walker, out var routeEnd, Mathf.Min(16f, arrivalDistance), true) ||
            !NavMesh.CalculatePath(routeStart, routeEnd, NavMesh.AllAreas, path) ||
            path.status != NavMeshPathStatus.PathComplete)
        { HideFrom(0); Debug.LogWarning("No complete walking route to the selected map location."); return false; }
        var builtPoints = MapRoutePath.Build(path, walker);
        if (builtPoints == null)
        { HideFrom(0); Debug.LogWarning("No unobstructed map route could be drawn."); return false; }
        // The target position is recorded so TryRefreshDestination can measure how far the target
        // has moved since.
        routePoints = builtPoints; routedDestination = destination.position;
        nextDestinationRefresh = Time.time + DestinationRefreshInterval;
        RenderRoute(builtPoints);
        nextRouteCheck = Time.time + 0.5f;
        return true;
    }

    /// <summary>
    /// Places dashes at one fixed interval along the corner polyline. The interval is length / 190,
    /// but at least 2. The phase starts at length % interval, so the leftover gap falls at the
    /// start and a dash lands on the end. Example: a single segment of length 100 gives interval 2
    /// and phase 0, which becomes 2, so dashes sit at 2, 4, … 100, which makes 50 dashes.
    /// </summary>
    void RenderRoute(List<Vector3> corners)
    {
        ConfigureRouteMaterial();

        float length = 0f; for (int i = 1; i < corners.Count; i++) length += Vector3.Distance(corners[i - 1], corners[i]);
        float interval = Mathf.Max(2f, length / (MaxMarkers - 2)), phase = length % interval;
        // A near-zero phase is pushed one interval ahead so the first dash does not sit on the
        // start point.
        if (phase < 0.1f) phase += interval;

        int count = 0; float traversed = 0f;
        markerDistances.Clear();
        for (int i = 1; i < corners.Count; i++)
        {
            Vector3 segment = corners[i] - corners[i - 1];
            float segmentLength = segment.magnitude;
            if (segmentLength < 0.001f) continue;
            Vector3 dir = segment / segmentLength;
            // phase is the distance into the current segment of the next dash. Placement stops
            // once MaxMarkers dashes are placed.
            while (phase <= segmentLength && count < MaxMarkers)
            {
                // A spot with no flat ground only skips that dash; the next one is tried one
                // interval on, so gaps can appear.
                if (!TryFitDash(corners[i - 1] + dir * phase, dir, out var grounded, out var normal)) { phase += interval; continue; }
                Vector3 project = Vector3.ProjectOnPlane(dir, normal);
                // Orients the dash along the route projected onto the surface, falling back to the
                // prefab rotation when the route runs along the normal.
                var rotation = project.sqrMagnitude > 0.001f ? Quaternion.LookRotation(project, normal) : prefab.transform.rotation;
                if (count == markers.Count) markers.Add(CreateMarker());
                // Added at the same index as the marker taken next, so the two lists stay aligned.
                markerDistances.Add(traversed + phase);
                var marker = markers[count++];
                foreach (var projectTemplate in marker.GetComponentsInChildren<UnityEngine.Rendering.Universal.DecalProjector>(true))
                    ConfigureProjection(projectTemplate);
                marker.transform.SetPositionAndRotation(grounded + normal * 0.15f, rotation);
                foreach (var projector in marker.GetComponentsInChildren<UnityEngine.Rendering.Universal.DecalProjector>(true))
                {
                    // Rotating 90 degrees about X turns the projector's forward axis from the
                    // route direction to point into the surface.
                    projector.transform.SetPositionAndRotation(marker.transform.position,
                        rotation * Quaternion.Euler(90f, 0f, 0f));
                    TerrainDashProjection.Configure(projector);
                }
                marker.SetActive(true);
                phase += interval;
            }
            // The remainder carries over so spacing stays even across corners.
            phase -= segmentLength; traversed += segmentLength;
        }
        // Hides the unused pool entries and sets VisibleMarkerCount to the number placed.
        HideFrom(count);
        if (startFlag != null) startFlag.SetActive(false);
    }

    // Scan a small forward pattern for a flat surface that fits the whole dash.
    static bool TryFitDash(Vector3 point, Vector3 direction, out Vector3 grounded, out Vector3 normal)
    {
        Vector3 forward = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
        // Attempt 0 tests the point itself. Attempts 1 to 12 alternate sides along the horizontal
        // direction: +0.12, −0.12, +0.24, −0.24, up to ±0.72.
        for (int forwardAttempt = 0; forwardAttempt < 13; forwardAttempt++)
        {
            float offset = forwardAttempt == 0 ? 0f : Mathf.Sign(forwardAttempt % 2 == 1 ? 1f : -1f) * ((forwardAttempt + 1) / 2) * 0.12f;
            if (!TryDashGround(point + forward * offset, out grounded, out normal)) continue;
            Vector3 surfaceForward = Vector3.ProjectOnPlane(direction, normal).normalized;
            Vector3 side = Vector3.Cross(normal, surfaceForward);
            bool fits = true;
            // 3×3 grid over the dash footprint, at ±0.32 along the route and ±0.14 across it.
            // Every sample must lie within 0.07 of the centre's plane and have a normal whose dot
            // product with it exceeds 0.97 (about 14 degrees).
            for (int f = -1; f <= 1 && fits; f++)
            for (int s = -1; s <= 1 && fits; s++)
            {
                if (!TryDashGround(grounded + surfaceForward * (f * 0.32f) + side * (s * 0.14f), out var sample, out var sampleNormal) ||
                    Mathf.Abs(Vector3.Dot(sample - grounded, normal)) >= 0.07f || Vector3.Dot(sampleNormal, normal) <= 0.97f) fits = false;
            }
            if (fits) return true;
        }
        // On failure the outputs are the input point and an up normal.
        grounded = point; normal = Vector3.up;
        return false;
    }

    /// <summary>
    /// Casts down from 0.6 above the point over 2 units, so it finds surfaces from 0.6 above to 1.4
    /// below. It keeps the hit nearest in height, ignores surfaces steeper than 60 degrees
    /// (normal.y &lt; 0.5) and the Water layer, and lifts the result 0.045 along the normal.
    /// </summary>
    static bool TryDashGround(Vector3 point, out Vector3 ground, out Vector3 normal)
    {
        ground = point; normal = Vector3.up;
        int hitCount = Physics.RaycastNonAlloc(point + Vector3.up * 0.6f, Vector3.down, dashGroundHits, 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (hitCount == dashGroundHits.Length) return false; // saturation is not proof of accurate support discovery
        float bestVerticalDistance = float.PositiveInfinity;
        int waterLayer = LayerMask.NameToLayer("Water");
        for (int i = 0; i < hitCount; i++)
        {
            var hit = dashGroundHits[i];
            float verticalDistance = Mathf.Abs(hit.point.y - point.y);
            if (hit.normal.y < 0.5f || verticalDistance >= bestVerticalDistance || hit.collider.gameObject.layer == waterLayer) continue;
            bestVerticalDistance = verticalDistance; normal = hit.normal; ground = hit.point + normal * 0.045f;
        }
        return !float.IsPositiveInfinity(bestVerticalDistance);
    }

    /// <summary>
    /// Sets fades and the draw distance, and makes the projection box 0.4 deep with its pivot at
    /// half depth. The box then spans from the projector forward; with the 0.15 lift, it reaches
    /// 0.25 below the ground.
    /// </summary>
    static void ConfigureProjection(UnityEngine.Rendering.Universal.DecalProjector projector)
    {
        projector.fadeFactor = 0.8f; projector.startAngleFade = 45f; projector.endAngleFade = 70f;
        projector.drawDistance = MarkerDrawDistance; projector.fadeScale = 0.75f;
        var size = projector.size; size.z = 0.4f; projector.size = size;
        var pivot = projector.pivot; pivot.z = size.z * 0.5f; projector.pivot = pivot;
    }

    /// <summary>
    /// Applies the draw order and the prefab's dash texture to the shared material. The texture is
    /// read from the prefab only once and then cached.
    /// </summary>
    void ConfigureRouteMaterial()
    {
        if (routeMaterial == null) return;
        if (routeMaterial.HasProperty("_DrawOrder")) routeMaterial.SetFloat("_DrawOrder", 100f);
        if (originalDashTexture == null && prefab != null)
        {
            var sourceProjector = prefab.GetComponentInChildren<UnityEngine.Rendering.Universal.DecalProjector>(true);
            if (sourceProjector != null && sourceProjector.material != null && sourceProjector.material.HasProperty("Base_Map"))
                originalDashTexture = sourceProjector.material.GetTexture("Base_Map");
        }
        if (originalDashTexture != null && routeMaterial.HasProperty("Base_Map")) routeMaterial.SetTexture("Base_Map", originalDashTexture);
    }

    /// <summary>
    /// Instantiates the prefab under this object. The first projector that has a material seeds
    /// routeMaterial, with instancing enabled, and every projector then uses that shared material.
    /// </summary>
    GameObject CreateMarker()
    {
        var routedMarker = Instantiate(prefab, transform);
        foreach (var projector in routedMarker.GetComponentsInChildren<UnityEngine.Rendering.Universal.DecalProjector>(true))
        {
            if (routeMaterial == null && projector.material != null)
                routeMaterial = new Material(projector.material) { name = "Map Route Shared Decal", enableInstancing = true };
            if (routeMaterial != null)
            {
                ConfigureRouteMaterial();
                projector.material = routeMaterial;
            }
            ConfigureProjection(projector);
        }
        return routedMarker;
    }

    void HideFrom(int count)
    {
        // Null checks cover pooled markers that were destroyed elsewhere.
        for (int i = count; i < markers.Count; i++) if (markers[i]) markers[i].SetActive(false);
        VisibleMarkerCount = count;
    }

    void Update()
    {
        // While idle, makes sure no dash is left visible.
        if (!following)
        {
            if (VisibleMarkerCount != 0) HideFrom(0);
            return;
        }
        // A lost precondition ends the route through Clear alone, without arrival feedback.
        if (!IsAllowedReason(Reason) || requestStillValid == null || !requestStillValid() || walker == null || destination == null || !destination.gameObject.activeInHierarchy)
        { Clear(); return; }

        // Arrival ignores height. With arrivalDistance 30, a walker 20 units east and 25 units
        // above the target has arrived.
        Vector3 toDestination = Vector3.ProjectOnPlane(walker.position - destination.position, Vector3.up);
        if (toDestination.sqrMagnitude <= arrivalDistance * arrivalDistance && (arrivalReached == null || arrivalReached()))
        {
            Clear();
            // Clear has already switched the walking map off; the sound, the map refresh and the
            // hand call happen only when this route controls the map.
            if (!controlsWalkingMap) return;
            CardenQueuedSfx.PlayExisting("RouteArrival", "Audio/UI/DailyTaskComplete", null, 1f);
            if (menuManager != null && menuManager.mapOpen) menuManager.OnMapOpen();
            var handController = cardActionsLogic.Instance != null ? cardActionsLogic.Instance : FindAnyObjectByType<cardActionsLogic>();
            if (handController != null) handController.callHandCard();
            return;
        }
        // The checks below run at most every 0.5 seconds.
        if (Time.time < nextRouteCheck) return;
        nextRouteCheck = Time.time + 0.5f;
        // Keep progress anchored to the original route: accept only drift near the
        // current segment so unrelated map/world changes cannot consume markers.
        ConsumePassedDashes();
        // A successful refresh has just re-rendered, so reconnecting waits for the next check.
        if (TryRefreshDestination()) return;
        if (Time.time >= nextReconnectAttempt) TryReconnect();
    }

    /// <summary>
    /// Re-paths only the tail after the target moves. It cuts 12 units back from the route end to a
    /// connector point, paths from there to the new target and appends the result. Example: with
    /// final segments of 10 then 5, the 5 is removed (7 left), and the end of the 10 moves 7 back.
    /// </summary>
    bool TryRefreshDestination()
    {
        if (destination == null || walker == null || this.routePoints == null) return false;
        if (this.routePoints.Count < 2 || Time.time < nextDestinationRefresh || (destination.position - routedDestination).sqrMagnitude < DestinationMoveDistance * DestinationMoveDistance) return false;
        // Set before pathfinding so a failure waits 3 seconds; a success lowers the wait to 1.5 at
        // the end.
        nextDestinationRefresh = Time.time + DestinationRefreshInterval * 2f; // back off before pathfinding tracking movement
        var destinationPosition = destination.position;
        var updatedPoints = new List<Vector3>(this.routePoints);
        float retarget = 12f;
        while (updatedPoints.Count > 1)
        {
            int end = updatedPoints.Count - 1;
            float segment = Vector3.Distance(updatedPoints[end - 1], updatedPoints[end]);
            if (segment > retarget) { updatedPoints[end] = Vector3.MoveTowards(updatedPoints[end], updatedPoints[end - 1], retarget); break; }
            retarget -= segment; updatedPoints.RemoveAt(end);
        }
        var connector = updatedPoints[updatedPoints.Count - 1];
        if (path == null) path = new NavMeshPath();
        // The connector must lie within 0.75 of the NavMesh, and the new target within 8.
        if (!NavMesh.SamplePosition(connector, out var start, 0.75f, NavMesh.AllAreas) ||
            !NavMesh.SamplePosition(destinationPosition, out var endHit, 8f, NavMesh.AllAreas) ||
            !MapRoutePath.TryDestination(endHit.position, start.position, walker, out var refreshEnd, 2f, false) ||
            !NavMesh.CalculatePath(start.position, refreshEnd, NavMesh.AllAreas, path) ||
            path.status != NavMeshPathStatus.PathComplete) return false;
        var refreshedRoute = MapRoutePath.Build(path, walker);
        if (refreshedRoute == null || refreshedRoute.Count < 2) return false;
        // Rejects the new path when MapRoutePath.HasColliderClearance fails between the connector
        // and its first point.
        if (!MapRoutePath.HasColliderClearance(connector, refreshedRoute[0], walker)) return false;

        // Points within 0.01 of the current last point are skipped to avoid zero-length segments.
        foreach (var point in refreshedRoute)
            if ((updatedPoints[updatedPoints.Count - 1] - point).sqrMagnitude > 0.0001f) updatedPoints.Add(point);
        routePoints = updatedPoints;
        routedDestination = destinationPosition;
        nextDestinationRefresh = Time.time + DestinationRefreshInterval;
        RenderRoute(routePoints);
        return true;
    }

    /// <summary>
    /// Projects the walker onto the nearest route point, drops the corners before that segment, and
    /// starts the route at the projection. It rebases every dash distance so that point becomes 0
    /// and hides dashes more than 1 unit behind. Example: after advancing 10, a dash at 9.5 becomes
    /// −0.5 and stays visible, while one at 8 becomes −2 and is hidden.
    /// </summary>
    void ConsumePassedDashes()
    {
        if (routePoints == null || routePoints.Count < 2 || !NavMesh.SamplePosition(walker.position, out var located, 8f, NavMesh.AllAreas)) return;
        float best = float.PositiveInfinity, traversed = 0f, beforeProjection = 0f; int insertIndex = 0; Vector3 projected = routePoints[0];
        for (int i = 0; i < routePoints.Count - 1; i++)
        {
            var segment = routePoints[i + 1] - routePoints[i]; float length = segment.magnitude;
            float along = length < 0.001f ? 0f : Mathf.Clamp01(Vector3.Dot(located.position - routePoints[i], segment) / segment.sqrMagnitude);
            Vector3 candidate = routePoints[i] + segment * along;
            float distance = (located.position - candidate).sqrMagnitude;
            if (distance < best) { best = distance; projected = candidate; beforeProjection = traversed + length * along; insertIndex = i; }
            traversed += length;
        }
        // Acts only when the walker is within 3 units (9 squared) of the route and has advanced at
        // least 0.25 along it.
        if (best > 9f || beforeProjection < 0.25f) return;
        if (insertIndex > 0) routePoints.RemoveRange(0, insertIndex);
        routePoints[0] = projected;
        for (int i = 0; i < markerDistances.Count; i++)
        {
            markerDistances[i] -= beforeProjection;
            if (markerDistances[i] < -1f && markers[i] && markers[i].activeSelf)
            { markers[i].SetActive(false); VisibleMarkerCount--; }
        }
    }

    /// <summary>
    /// When the walker is more than 6 units off the route, this paths from the walker to the
    /// nearest route point. It accepts the path only if the link from there to the next corner is
    /// clear, then keeps the old route from that corner on.
    /// </summary>
    bool TryReconnect()
    {
        if (routePoints == null || routePoints.Count < 2 || !NavMesh.SamplePosition(walker.position, out var drifted, 8f, NavMesh.AllAreas)) return false;
        int bestSegment = -1; Vector3 bestPoint = default; float best = float.PositiveInfinity;
        for (int i = 0; i < routePoints.Count - 1; i++)
        {
            Vector3 from = routePoints[i], segment = routePoints[i + 1] - from;
            float along = segment.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(drifted.position - from, segment) / segment.sqrMagnitude);
            Vector3 point = from + along * segment;
            float verticalAdjustedDistance = (drifted.position - point).sqrMagnitude;
            if (verticalAdjustedDistance < best) { best = verticalAdjustedDistance; bestSegment = i; bestPoint = point; }
        }
        // Within 6 units counts as on the route: nothing is done and no cooldown is set.
        if (bestSegment < 0 || best <= OffRouteDistance * OffRouteDistance) return false;
        // Failed reconnect searches can consume frame time; never retry every route check.
        nextReconnectAttempt = Time.time + 3f;
        if (path == null) path = new NavMeshPath();
        if (!NavMesh.SamplePosition(bestPoint, out var start, 0.75f, NavMesh.AllAreas) ||
            !NavMesh.CalculatePath(drifted.position, start.position, NavMesh.AllAreas, path) ||
            path.status != NavMeshPathStatus.PathComplete) return false;
        var refreshed = MapRoutePath.Build(path, walker);
        if (refreshed == null || refreshed.Count < 2) return false;
        Vector3 connectorEnd = routePoints[bestSegment + 1];
        // NavMesh.Raycast returns true when it hits an edge, so the link must be unblocked both on
        // the NavMesh and by colliders.
        if (NavMesh.Raycast(start.position, connectorEnd, out _, NavMesh.AllAreas) ||
            !MapRoutePath.HasColliderClearance(start.position, connectorEnd, walker)) return false;
        // The old route before bestSegment + 1 is dropped; later corners are appended, skipping
        // duplicates.
        for (int i = bestSegment + 1; i < routePoints.Count; i++) if ((refreshed[refreshed.Count - 1] - routePoints[i]).sqrMagnitude > 0.0001f) refreshed.Add(routePoints[i]);
        routePoints = refreshed; RenderRoute(routePoints); return true;
    }

    /// <summary>
    /// Finds the nearest route point in the horizontal plane. If it is farther than 3 units, that
    /// point is the target; otherwise the target moves 4 units further along the route. Returns
    /// false only when there is no active route.
    /// </summary>
    public bool TryGetCompassTarget(Vector3 position, out Vector3 target)
    {
        target = default;
        if (!following || routePoints == null || routePoints.Count < 2) return false;
        float best = float.PositiveInfinity; int nearest = 0;
        for (int i = 0; i < routePoints.Count - 1; i++)
        {
            Vector3 start = routePoints[i];
            Vector3 segment = Vector3.ProjectOnPlane(routePoints[i + 1] - start, Vector3.up);
            Vector3 relative = Vector3.ProjectOnPlane(position - start, Vector3.up);
            float along = segment.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(relative, segment) / segment.sqrMagnitude);
            // Lerp uses the unflattened points, so the target keeps the route's height.
            Vector3 projected = Vector3.Lerp(start, routePoints[i + 1], along);
            float distance = Vector3.ProjectOnPlane(position - projected, Vector3.up).sqrMagnitude;
            if (distance < best) { best = distance; nearest = i; target = projected; }
        }
        // Away from the trail, point back at its nearest spot instead of looking ahead.
        if (best > 9f) return true;

        // Example: if the next corner is 1 unit ahead, the target moves to it with 3 units left,
        // then 3 units along the next segment. If the route ends sooner, the target is its last
        // point.
        float lookAhead = 4f;
        for (int i = nearest + 1; i < routePoints.Count; i++)
        {
            float distance = Vector3.Distance(target, routePoints[i]);
            if (distance >= lookAhead) { target = Vector3.MoveTowards(target, routePoints[i], lookAhead); return true; }
            lookAhead -= distance; target = routePoints[i];
        }
        return true;
    }

    /// <summary>
    /// Does nothing when this route does not control the walking map; caches the systemManager
    /// lookup.
    /// </summary>
    void SetWalkingMap(bool active)
    {
        if (!controlsWalkingMap) return;
        if (menuManager == null) menuManager = systemManager.Instance != null ? systemManager.Instance : FindAnyObjectByType<systemManager>();
        if (menuManager != null) menuManager.SetMapNavigationActive(active);
    }

    /// <summary>
    /// Resets every route field but keeps the pooled dashes and the material. The walking map is
    /// switched off only when a route was running or a walker was set. Also clears the owner's
    /// currentNavPoint.
    /// </summary>
    public void Clear()
    {
        bool routeWasRunning = following || walker != null;
        following = false; HideFrom(0); Reason = TrailReason.None;
        requestStillValid = null; arrivalReached = null;
        routePoints = null; markerDistances.Clear(); nextReconnectAttempt = 0f;
        nextDestinationRefresh = 0f; routedDestination = default;
        if (routeWasRunning) SetWalkingMap(false);
        if (startFlag != null) startFlag.SetActive(false);
        if (map != null) map.currentNavPoint = null;
        walker = null; destination = null; nextRouteCheck = 0f;
    }

    void Awake() => Clear();
    void OnDisable() => Clear();
    /// <summary>
    /// Destroys the pooled dashes, the shared material and the start flag, all of which this
    /// component owns.
    /// </summary>
    void OnDestroy()
    {
        foreach (var marker in markers) if (marker) Destroy(marker);
        if (routeMaterial != null) Destroy(routeMaterial);
        if (startFlag != null) Destroy(startFlag);
    }

    /// <summary>
    /// One hit buffer shared by every instance. TryDashGround treats a completely full buffer as a
    /// failure.
    /// </summary>
    static readonly RaycastHit[] dashGroundHits = new RaycastHit[32];
}
