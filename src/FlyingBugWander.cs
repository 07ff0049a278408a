using UnityEngine;
using UnityEngine.AI;
using System.Collections;

/// <summary>
/// Makes a flying creature pick a random point, fly to it, then pick another
/// one after a short delay.
///
/// To ADD THIS TO A CREATURE IN THE SCENE:
///   1. Select that creature in the Hierarchy window.
///   2. In the Inspector, click "Add Component" and type "FlyingBugWander".
/// Leave wanderRadius and wanderSpeed alone at first - they already have sensible
/// values.
/// </summary>
public class FlyingBugWander : MonoBehaviour
{
    /// <summary>Optional visual model that is kept level with the body.</summary>
    public Transform flightVisual;

    // Radius of the sphere used for obstacle checks, measured from the body on first use.
    private float obstacleRadius;
    private float nextObstacleRepath;

    /// <summary>
    /// Shared fixed-size buffers; a query that fills one is treated as blocked rather than trusted.
    /// </summary>
    private readonly RaycastHit[] flightHits = new RaycastHit[64];
    private readonly Collider[] obstacleOverlaps = new Collider[64];
    private readonly RaycastHit[] obstacleHits = new RaycastHit[64];
    [Header("Movement Settings")]
    public float wanderRadius = 3f;
    [Min(3.5f)] public float minimumFlightHeight = 3.5f;
    [Min(3.5f)] public float flightHeight = 5.5f;
    public float wanderSpeed = 1.5f;
    public float runSpeed = 3.5f;
    public float turnSpeed = 3f;
    public float waitTime = 2f;
    [Header("Runtime Flags")]
    public bool allowWander = true;
    [Header("Escape")]
    [Min(0.1f)]
    public float fleeRepathInterval = 0.5f;
    [Min(0.1f)]
    public float fleeDistance = 3.5f;

    private Vector3 origin;
    private Vector3 targetPosition;
    private GroundBugGrounding grounding;
    private BugSpacing spacing;
    private bool running;
    private float nextFleeRepath;
    private float moveSpeed;
    private bool initialized;

    private bool IsObstacle(Collider collider) =>
        collider != null &&
        !collider.transform.IsChildOf(transform) &&
        collider.GetComponentInParent<BugSpacing>() == null;

    /// <summary>
    /// True if a sphere around the point is free of colliders other than this flier
    /// and other bugs.
    /// </summary>
    private bool FlightSpaceClear(Vector3 point)
    {
        // The radius is measured lazily on the first check, with a 0.25 floor for tiny bodies.
        if (obstacleRadius <= 0f)
            obstacleRadius = Mathf.Max(0.25f, BugSpacing.MeasureRadius(gameObject));

        int count = Physics.OverlapSphereNonAlloc(point, obstacleRadius, obstacleOverlaps, ~0, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped an obstacle, so the point counts as blocked.
        if (count == obstacleOverlaps.Length)
            return false; // Too busy to trace safely.

        for (int i = 0; i < count; i++)
            if (IsObstacle(obstacleOverlaps[i]))
                return false;

        return true;
    }

    /// <summary>
    /// True if the flier can move from start to end without touching colliders.
    /// Its own colliders and other bugs are ignored; any other collider along the
    /// route is an obstacle.
    /// </summary>
    public bool IsFlightPathClear(Vector3 start, Vector3 end)
    {
        // The end point is checked first, which also guarantees obstacleRadius is measured before
        // the sweep below.
        if (!FlightSpaceClear(end)) return false;

        Vector3 offset = end - start;
        float distance = offset.magnitude;
        // Start and end coincide, so there is no sweep direction to normalize.
        if (distance < 0.0001f) return true;

        // The extra 0.05 makes the sweep reach slightly past the end point.
        int count = Physics.SphereCastNonAlloc(start, obstacleRadius, offset / distance, obstacleHits, distance + 0.05f, ~0, QueryTriggerInteraction.Ignore);
        if (count == obstacleHits.Length)
            return false; // Too busy to trace safely.

        for (int i = 0; i < count; i++)
            if (IsObstacle(obstacleHits[i].collider)) return false;
        return true;
    }

    private void InitializeMovement()
    {
        if (initialized) return;

        grounding = GetComponent<GroundBugGrounding>();
        // Only fliers get their heights clamped and are lifted into the flight band at start.
        if (grounding == null)
        {
            minimumFlightHeight = Mathf.Max(3.5f, minimumFlightHeight);
            flightHeight = Mathf.Max(5.5f, Mathf.Max(minimumFlightHeight, flightHeight));
            if (TryFlightPoint(transform.position, true, out Vector3 airborne))
            {
                transform.position = airborne;
            }
        }
        initialized = true;
        // Set after any lift so wandering is anchored at the airborne position.
        origin = targetPosition = transform.position;
        moveSpeed = wanderSpeed;

        // A NavMeshAgent would fight this controller for the transform, so disable it.
        NavMeshAgent navMeshAgent = GetComponent<NavMeshAgent>();
        if (navMeshAgent != null) navMeshAgent.enabled = false;
    }

    private void OnEnable()
    {
        // Runs before the coroutine starts so origin and speed are set on the first pick.
        InitializeMovement(); // no-op after the first call
        // When this bug (or its parent) wakes, start a new loop
        StartCoroutine(WanderRoutine());
    }

    private void OnDisable()
    {
        // Stops the wander loop; OnEnable starts a fresh one, so loops never stack.
        StopAllCoroutines();
    }

    /// <summary>
    /// Runs while the GameObject is active: after each wait it picks a new destination
    /// if wandering is allowed and the bug is not fleeing.
    /// </summary>
    private IEnumerator WanderRoutine()
    {
        while (true)
        {
            if (allowWander && !running)
            {
                PickNewDestination();
            }
            // Adds up to 2 seconds of random delay so bugs do not repick in lockstep.
            yield return new WaitForSeconds(waitTime + Random.Range(0f, 2f));
        }
    }

    private void Update()
    {
        if (running && Time.time >= nextFleeRepath) PickEscapeDestination();
        MoveToTarget();
    }

    /// <summary>Chooses a destination within the wander radius; while fleeing
    /// it picks an escape target instead.</summary>
    public void PickNewDestination()
    {
        InitializeMovement();
        if (running)
        {
            PickEscapeDestination();
            return;
        }
        if (spacing == null) spacing = GetComponent<BugSpacing>();
        // When the current spot is crowded, the bug searches around itself with a radius of at
        // least 5 instead of around its origin.
        bool localCluster = spacing != null && !spacing.PrefersDestination(transform.position);
        Vector3 center = localCluster ? transform.position : origin;
        float radius = localCluster ? Mathf.Max(5f, wanderRadius) : wanderRadius;
        for (int attempt = 0; attempt < 12; attempt++)
        {
            Vector3 candidate = center + new Vector3(Random.Range(-radius, radius), 0f, Random.Range(-radius, radius));
            Vector3 point;
            bool reachable = grounding != null ? grounding.TryDestination(candidate, out point) : TryFlightPoint(candidate, true, out point);
            // Ground bugs rely on their grounding for reachability; only fliers need a clear
            // sweep.
            if (reachable && (spacing == null || spacing.PrefersDestination(point)) && (grounding != null || IsFlightPathClear(transform.position, point)))
            {
                targetPosition = point; return;
            }
        }
        // After 12 failed tries the bug holds still until the next pick.
        targetPosition = transform.position; // nowhere valid for this area
    }

    /// <summary>
    /// Builds a flight point above the highest terrain or water surface below the
    /// given point and checks that the space there is clear.
    /// </summary>
    public bool TryFlightPoint(Vector3 point, bool randomHeight, out Vector3 airborne)
    {
        airborne = point;
        // Casts from 20 above down 100, so floors up to 80 below the point are found.
        int count = Physics.RaycastNonAlloc(point + Vector3.up * 20f, Vector3.down, flightHits, 100f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
        // A full buffer may hide the terrain hit, so the sample is skipped.
        if (count == flightHits.Length)
            return false; // Too dense to evaluate safely; skip this worst-case sample.

        float floor = float.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            // Clutter/stairs can sit above bare terrain; terrain and water decide the lane.
            if (flightHits[i].collider is TerrainCollider) floor = Mathf.Max(floor, flightHits[i].point.y);
        }
        if (FishingWaterZone.TryGetSurfaceHeight(point, out float water))
            floor = Mathf.Max(floor, water);
        // With no terrain or water below, the bug must not invent a height.
        if (float.IsNegativeInfinity(floor)) return false; // no ground or water known: do not guess

        // The band sits 3.5 to 5.5 above the floor at minimum, whatever the inspector values.
        float low = floor + Mathf.Max(3.5f, minimumFlightHeight);
        float high = floor + Mathf.Max(5.5f, Mathf.Max(minimumFlightHeight, flightHeight));
        // Random height gives a varied destination; clamping keeps the current height when it is
        // already inside the band.
        airborne.y = randomHeight ? Random.Range(low, high) : Mathf.Clamp(point.y, low, high);
        return FlightSpaceClear(airborne);
    }

    /// <summary>Keeps the visual model level with the body and the flier inside its flight band.</summary>
    private void LateUpdate()
    {
        // Ground bugs skip the flight-band correction entirely.
        if (grounding != null) return; // ground bugs are positioned by their grounding

        if (flightVisual != null)
        {
            // Keep the visual model level with the body
            Vector3 shadow = flightVisual.localPosition;
            shadow.y = 0f;
            flightVisual.localPosition = shadow;
        }

        Vector3 point;
        // Runs each frame to pull the flier back into the band, for example when the terrain under
        // it rises.
        if (TryFlightPoint(transform.position, false, out point)
            && IsFlightPathClear(transform.position, point))
        {
            transform.position = point;
        }
    }

    /// <summary>Moves and points towards the current target, limited by moveSpeed.</summary>
    private void MoveToTarget()
    {
        Vector3 goal = targetPosition;
        // Keeps ground bugs from steering up or down toward a flier-style height.
        if (grounding != null) goal.y = transform.position.y; // ground travel ignores height targets

        Vector3 desired = Vector3.MoveTowards(transform.position, goal, moveSpeed * Time.deltaTime);

        if (grounding == null)
        {
            Vector3 point;
            if (!TryFlightPoint(desired, false, out point)) return;
            // A height change over 0.5 in one step means the floor changed abruptly, such as at a
            // cliff edge.
            if (Mathf.Abs(point.y - transform.position.y) > 0.5f)
            {
                // Height would jump too far in one step, abort moving and clear target
                targetPosition = transform.position;
                return;
            }
            desired = point;
            if (!IsFlightPathClear(transform.position, desired))
            {
                // Stop at the obstacle; clearing the target avoids a feedback loop
                targetPosition = transform.position;

                // Repick briefly after the failed attempt instead of every frame.
                if (Time.time >= nextObstacleRepath)
                {
                    // Limits repicks after a blocked step to at most one every 0.5 seconds.
                    nextObstacleRepath = Time.time + 0.5f;
                    PickNewDestination();
                }
                return;
            }
        }
        transform.position = desired;

        Vector3 direction = (goal - transform.position).normalized;
        if (direction != Vector3.zero)
        {
            Quaternion lookRot = Quaternion.LookRotation(direction);
            transform.rotation = Quaternion.Slerp(transform.rotation, lookRot, Time.deltaTime * turnSpeed);
        }
    }

    /// <summary>Repicks an escape target away from the player at the flee repath interval.</summary>
    private void PickEscapeDestination()
    {
        // The interval is floored at 0.1 so Update cannot repick every frame.
        nextFleeRepath = Time.time + Mathf.Max(0.1f, fleeRepathInterval);
        playerMovement player = playerMovement.Instance;
        if (player != null) FleeFrom(player.transform.position, fleeDistance);
        else targetPosition = transform.position;
    }

    /// <summary>
    /// Picks a target away from the threat position, up to the given distance.
    /// Fliers stay in their flight band; ground bugs use their grounding.
    /// </summary>
    public void FleeFrom(Vector3 threatPosition, float distance = 5f)
    {
        InitializeMovement();
        if (spacing == null) spacing = GetComponent<BugSpacing>();
        Vector3 outward = Vector3.ProjectOnPlane(transform.position - threatPosition, Vector3.up);
        // When the threat is directly above or below, the flat direction is undefined, so a random
        // heading is used.
        if (outward.sqrMagnitude < 0.0001f)
            outward = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
        outward.Normalize();

        for (int attempt = 0; attempt < 12; attempt++)
        {
            // Spreads attempts within 75 degrees of directly away, at 55 to 100 percent of the
            // distance.
            Vector3 angled = Quaternion.Euler(0f, Random.Range(-75f, 75f), 0f) * outward;
            float distanceToTravel = Mathf.Max(0.1f, distance) * Random.Range(0.55f, 1f);
            Vector3 candidate = transform.position + angled * distanceToTravel;
            if (grounding == null)
            {
                if (TryFlightPoint(candidate, true, out Vector3 airborne) && IsFlightPathClear(transform.position, airborne) && (spacing == null || spacing.PrefersDestination(airborne)))
                {
                    targetPosition = airborne;
                    return;
                }
            }
            else if (grounding.TryReachableDestination(candidate, out Vector3 ground))
            {
                if (spacing == null || spacing.PrefersDestination(ground))
                {
                    targetPosition = ground;
                    return;
                }
            }
        }
        // If no escape point works, the bug stays in place until the next repath.
        targetPosition = transform.position;
    }

    /// <summary>Sends a ground bug a short walk away from the observer; fliers return false.</summary>
    public bool WalkAwayFrom(Vector3 observerPosition)
    {
        InitializeMovement();
        if (grounding == null) return false;
        Vector3 flat = Vector3.ProjectOnPlane(transform.position - observerPosition, Vector3.up);
        Vector3 away = flat.normalized;
        if (away.sqrMagnitude < 0.001f) away = transform.forward;
        for (int i = 0; i < 8; i++)
        {
            // Alternates sides at widening angles: 0, 0, 25, -25, 50, -50, 75, -75 degrees.
            Vector3 rotatedOutward = Quaternion.AngleAxis((i % 2 == 0 ? 1 : -1) * (i / 2) * 25f, Vector3.up) * away;
            Vector3 candidate = transform.position + rotatedOutward * 2f;
            if (grounding.TryReachableDestination(candidate, out Vector3 point))
            {
                if (spacing != null && !spacing.PrefersDestination(point)) continue;
                // Ends fleeing and re-anchors wandering at the new spot.
                running = false; moveSpeed = wanderSpeed; targetPosition = origin = point; return true;
            }
        }
        PickNewDestination();
        return false;
    }

    /// <summary>Changes the bee to run or walk; resets its anchor so it stays near the new spot.</summary>
    public void SetRunMode(bool isRunning)
    {
        InitializeMovement();
        bool wasRunning = running;
        running = isRunning;
        moveSpeed = running ? runSpeed : wanderSpeed;
        // Only the switch into running picks an escape target, so repeated calls do not repick.
        if (running && !wasRunning) PickEscapeDestination();
        // Only the switch out of running re-anchors, so wandering resumes around where the flight
        // ended.
        if (!running && wasRunning) origin = targetPosition = transform.position;
    }
}
