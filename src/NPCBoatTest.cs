/*
 * Drives one boat object: it loops horizontally through waypoints, or heads for an exit
 * destination, with a small rocking rotation layered on top each frame. It switches into a docking
 * mode where coroutines move it along a BoatDockingPath to a berth pose loaded from Resources.
 * Update strips the previous frame's rocking before moving and LateUpdate applies a fresh offset,
 * so movement and docking always start from the unrocked pose. After docking, OpenDockedBoarding
 * and its static helpers swap accessory groups, disable dock-facing colliders (remembering them as
 * merchant boarding barriers) and build a ramp collider with fitted plank copies. The crane's yaw
 * is pinned to the approach angle until docking releases it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class NPCBoatTest : MonoBehaviour
{
    /// <summary>
    /// Filled only by OpenDockFacingColliders with the colliders it disables;
    /// SetMerchantBoardingLocked later toggles exactly these, skipping entries whose collider has
    /// been destroyed.
    /// </summary>
    private readonly List<Collider> merchantBoardingBarriers = new List<Collider>();

    [Header("Movement")]
    [SerializeField] public float moveSpeed = 2f;
    [SerializeField] private float rotateSpeed = 5f;
    /// <summary>
    /// Squared once in Awake, so later changes to this field have no effect on arrival checks.
    /// </summary>
    [SerializeField] private float arriveDistance = 0.25f;

    [Header("Gentle Rocking")]
    [SerializeField, Range(0f, 2f)] private float rollDegrees = 0.65f;
    [SerializeField, Range(0f, 1f)] private float pitchDegrees = 0.2f;
    /// <summary>
    /// Seconds per roll cycle; RockingOffset also clamps it to at least 1.
    /// </summary>
    [SerializeField, Min(1f)] private float rockingPeriod = 5.5f;

    [Header("Loop Waypoints (1 → 2 → 3 → loop)")]
    [SerializeField] private Transform[] loopWaypoints;

    public GameObject boatWalls;

    [Header("Exit Settings")]
    public bool exitLoop;
    [SerializeField] private Transform exitDestination;

    /// <summary>
    /// Advances only while rocking is applied, so rocking resumes where it paused after a dock is
    /// left.
    /// </summary>
    private float rockingTime;
    private int currentIndex;
    private Transform currentTarget;
    private float arriveDistanceSqr;
    private bool hasArrivedAtExit;
    /// <summary>
    /// Set by BeginCabinTransport; while true the boat keeps steering onto the exit point but
    /// MainArrival is not triggered.
    /// </summary>
    private bool waitForPackingCompletion;
    /// <summary>
    /// While true, Update skips all movement and LateUpdate skips rocking, leaving the transform to
    /// the docking coroutines or the restored dock pose. Only SetExitDestination clears it.
    /// </summary>
    private bool dockingAtBuiltDock;
    /// <summary>
    /// Once true, HoldUndockedCrane stops forcing the approach yaw; nothing in this class sets it
    /// back to false.
    /// </summary>
    private bool craneReleasedAtDock;
    /// <summary>
    /// Cached lazily by HoldUndockedCrane; stays null if the boat has no crane child.
    /// </summary>
    private Transform dockingCrane;
    private BoatDockingPath preparedDockingPath;
    /// <summary>
    /// Set when PrepareDockApproach finishes its approach leg; DockAtCompletedDock consumes and
    /// clears it to play the arrival leg of preparedDockingPath.
    /// </summary>
    private bool dockApproachReady;
    /// <summary>
    /// The exact rotation last multiplied into localRotation, kept so RemoveRocking can undo it
    /// precisely.
    /// </summary>
    private Quaternion appliedRock = Quaternion.identity;
    /// <summary>
    /// Local Y angles in degrees for the crane pivot: held at the approach yaw while sailing,
    /// turned to the docked yaw over CraneTurnSeconds.
    /// </summary>
    public const float CraneApproachYaw = 63.193f;
    public const float CraneDockedYaw = -18f;
    public const float CraneTurnSeconds = 2f;
    /// <summary>
    /// Set by the first instance to run Awake; later instances destroy their own GameObject.
    /// </summary>
    public static NPCBoatTest Instance { get; private set; }
    /// <summary>
    /// true enables the recorded dock-side colliders so they block boarding; false disables them
    /// again.
    /// </summary>
    public void SetMerchantBoardingLocked(bool locked)
    {
        foreach (Collider barrier in merchantBoardingBarriers)
            if (barrier != null) barrier.enabled = locked;
    }
    /// <summary>
    /// Runs on every enable, so each AddComponent is guarded by a GetComponent check to avoid
    /// stacking duplicates.
    /// </summary>
    private void OnEnable()
    {
        if (GetComponent<BoatDailyMerchantRoutine>() == null)
            gameObject.AddComponent<BoatDailyMerchantRoutine>();
        HoldUndockedCrane();
        BoatDockFurniture.Ensure(transform);
        BoatPropCollision.Ensure(transform);
        if (GetComponent<BoatDeckPuddles>() == null)
            gameObject.AddComponent<BoatDeckPuddles>();

        Transform cooler = transform.Find("cooler");
        if (cooler != null)
        {
            // The blocker is sized from the cooler meshes before any bounds colliders are added
            // below.
            EnsureCoolerJumpBlocker(cooler);
            foreach (MeshFilter filter in cooler.GetComponentsInChildren<MeshFilter>(true))
            {
                // A mesh counts as covered only by an enabled, non-trigger collider on its own
                // object; otherwise it gets a box matching its mesh bounds, which line up because
                // the collider sits on the same transform. On later enables the added box counts
                // as covered.
                if (filter.sharedMesh == null) continue;
                bool hasCollider = false;
                foreach (Collider collider in filter.GetComponents<Collider>())
                    if (collider.enabled && !collider.isTrigger)
                        hasCollider = true;
                if (hasCollider) continue;

                BoxCollider boundsCollider = filter.gameObject.AddComponent<BoxCollider>();
                boundsCollider.center = filter.sharedMesh.bounds.center;
                boundsCollider.size = filter.sharedMesh.bounds.size;
                boundsCollider.isTrigger = false;
            }
        }

        if (GetComponent<BoatWakeTrail>() == null)
            gameObject.AddComponent<BoatWakeTrail>();
        if (GetComponent<BoatFishSchools>() == null)
            gameObject.AddComponent<BoatFishSchools>();
        if (GetComponent<BoatFishingLineOcclusion>() == null)
            gameObject.AddComponent<BoatFishingLineOcclusion>();
    }
    /// <summary>
    /// Merges the bounds of every cooler mesh into boat-local space, then keeps one reusable solid
    /// box on a "Cooler Jump Blocker" child that covers the cooler and reaches about 3 world units
    /// above it. Returns without creating anything when the cooler has no meshes.
    /// </summary>
    private void EnsureCoolerJumpBlocker(Transform cooler)
    {
        Bounds localBounds = new Bounds();
        bool foundBounds = false;
        foreach (MeshFilter filter in cooler.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            Bounds meshBounds = filter.sharedMesh.bounds;
            // Each of the 8 corners takes its sign from one bit: bit 0 picks -x or +x, bit 1 y,
            // bit 2 z; corner 5 (binary 101) is (+x, -y, +z). Corners are transformed individually
            // so rotated child meshes still give correct boat-space bounds.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 localPoint = meshBounds.center + Vector3.Scale(meshBounds.extents,
                    new Vector3((corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                Vector3 boatPoint = transform.InverseTransformPoint(filter.transform.TransformPoint(localPoint));
                if (!foundBounds)
                {
                    // The first corner seeds a zero-size box, so the default Bounds at the origin
                    // never gets merged in.
                    localBounds = new Bounds(boatPoint, Vector3.zero);
                    foundBounds = true;
                }
                else localBounds.Encapsulate(boatPoint);
            }
        }
        if (!foundBounds) return;

        Transform blocker = transform.Find("Cooler Jump Blocker");
        if (blocker == null)
        {
            blocker = new GameObject("Cooler Jump Blocker").transform;
            blocker.SetParent(transform, false);
        }
        // The child's local pose is reset to identity so collider space equals the boat-local
        // space the bounds were computed in.
        blocker.gameObject.layer = 0;
        blocker.localPosition = Vector3.zero;
        blocker.localRotation = Quaternion.identity;
        blocker.localScale = Vector3.one;
        // Converts 3 world units into boat-local Y units: if the boat's up axis is scaled by 2 in
        // world space, this gives 1.5. The Max avoids dividing by zero on a zero scale.
        float uprightAtLocalY = 3f / Mathf.Max(transform.TransformVector(Vector3.up).magnitude, 0.001f);
        BoxCollider collider = blocker.GetComponent<BoxCollider>();
        if (collider == null) collider = blocker.gameObject.AddComponent<BoxCollider>();
        // The size grows by the full height and the center rises by half of it, so the bottom
        // stays put: bounds y 0..1 with height 1.5 gives center 1.25 and size 2.5, spanning
        // 0..2.5.
        collider.center = localBounds.center + Vector3.up * (uprightAtLocalY * 0.5f);
        collider.size = localBounds.size + Vector3.up * uprightAtLocalY;
        collider.isTrigger = false;
        collider.enabled = true;
    }
    public BoatDockingPath PreparedDockingPath => preparedDockingPath;
    public bool TutorialCheckpointsHidden { get; private set; }
    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        arriveDistanceSqr = arriveDistance * arriveDistance;
    }

    /// <summary>
    /// Restores tutorial checkpoint and barrier state, trims seed stands, and picks the first loop
    /// target.
    /// </summary>
    private void Start()
    {
        foreach (CheckpointTrigger checkpoint in GetComponentsInChildren<CheckpointTrigger>(true))
            checkpoint.RestoreBarrierProgress();

        BoatTableStock.RemoveUpperSeedStands(transform);
        if (TutorialResumeProgress.Phase == TutorialResumeProgress.Start)
            RestoreTutorialBoatVisuals();

        // With fewer than two waypoints the component disables itself, which also stops rocking
        // and crane holding.
        if (loopWaypoints == null || loopWaypoints.Length < 2)
        {
            Debug.LogError("Boat needs at least 2 loop waypoints.");
            enabled = false; return;
        }
        // With at least two waypoints this is always 1, so the boat first heads for the second
        // waypoint.
        currentIndex = 1 % loopWaypoints.Length;
        currentTarget = loopWaypoints[currentIndex];
    }

    /// <summary>
    /// While the departure preview is active nothing runs, not even rocking removal, so the
    /// transform stays as the preview left it.
    /// </summary>
    private void Update()
    {
        if (BoatDeparturePreview.IsActive)
            return;

        // Rocking must be removed before moving so that MoveTowards slerps from the boat's real
        // heading.
        RemoveRocking();
        if (dockingAtBuiltDock) return;
        // Exit movement needs both the flag and a destination; with exitLoop set but no
        // destination, the boat keeps looping.
        if (exitLoop && exitDestination != null) MoveTowardsExit();
        else MoveLoop();
    }

    /// <summary>
    /// Runs after Update's movement, so the rocking offset sits on top of this frame's pose and is
    /// stripped again at the start of the next Update.
    /// </summary>
    private void LateUpdate()
    {
        if (BoatDeparturePreview.IsActive)
            return;

        // Reapplied every frame while the crane is still held, overriding any other change to its
        // yaw.
        HoldUndockedCrane();
        if (dockingAtBuiltDock) return;

        rockingTime += Time.deltaTime;
        appliedRock = RockingOffset(rockingTime, rollDegrees, pitchDegrees, rockingPeriod);
        transform.localRotation *= appliedRock;
    }

    /// <summary>
    /// Clears this boat's dock-loop hiding on the fish schools and leaves the disabled boat in its
    /// unrocked pose.
    /// </summary>
    private void OnDisable() { BoatFishSchools.SetDockLoopHidden(this, false); RemoveRocking(); }
    /// <summary>
    /// Right-multiplying the inverse cancels the offset LateUpdate appended; resetting to identity
    /// makes a second call a no-op.
    /// </summary>
    private void RemoveRocking()
    {
        transform.localRotation *= Quaternion.Inverse(appliedRock);
        appliedRock = Quaternion.identity;
    }
    /// <summary>
    /// The angle advances 2π every period seconds. Roll follows that sine, and pitch follows a sine
    /// at 0.73 of its frequency, so the two drift out of phase. Example: period 5.5 and time 1.375
    /// give angle π/2, full roll and about 0.91 of the pitch amplitude.
    /// </summary>
    public static Quaternion RockingOffset(float time, float roll, float pitch, float period)
    {
        float angle = time * (Mathf.PI * 2f / Mathf.Max(1f, period));
        return Quaternion.Euler(Mathf.Sin(angle * 0.73f) * pitch, 0f, Mathf.Sin(angle) * roll);
    }

    // ── Loop movement ────────────────────────────────────────────────
    private void MoveLoop()
    {
        // A destroyed waypoint stops loop movement, because the target stays null.
        if (currentTarget == null) return;
        if (MoveTowards(currentTarget))
        {
            // Wraps after the last waypoint; with three waypoints the target order is 1, 2, 0, 1
            // and so on.
            AdvanceLoopIndex();
            currentTarget = loopWaypoints[currentIndex];
        }
    }

    // ── Exit movement ────────────────────────────────────────────────
    private void MoveTowardsExit()
    {
        // hasArrivedAtExit makes MainArrival fire once per destination; SetExitDestination resets
        // it.
        if (hasArrivedAtExit) return;
        if (MoveTowards(exitDestination) && !waitForPackingCompletion)
        { hasArrivedAtExit = true; MainArrival(); }
    }

    /// <summary>
    /// Moves only in the XZ plane, keeping the boat's own height, and returns true once the
    /// horizontal distance is within arriveDistance. A frame that moves returns false, so arrival
    /// is reported on the following call at the earliest.
    /// </summary>
    private bool MoveTowards(Transform target)
    {
        Vector3 toTarget = target.position - transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude <= arriveDistanceSqr) return true;

        Vector3 direction = toTarget.normalized;
        Vector3 nextPos = new Vector3(target.position.x, transform.position.y, target.position.z);
        // Steps at moveSpeed world units per second without overshooting the target.
        transform.position = Vector3.MoveTowards(transform.position, nextPos, moveSpeed * Time.deltaTime);

        if (direction.sqrMagnitude > 0.0001f)
        {
            Quaternion targetRot = Quaternion.LookRotation(direction);
            // rotateSpeed * deltaTime is used as the slerp fraction each frame, so the turn eases
            // toward the heading; a fraction of 1 or more snaps straight to it.
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, rotateSpeed * Time.deltaTime);
        }
        return false;
    }

    private void AdvanceLoopIndex()
    {
        currentIndex++;
        if (currentIndex >= loopWaypoints.Length) currentIndex = 0;
    }

    /// <summary>
    /// Clears the docking and packing flags so Update resumes exit movement and LateUpdate resumes
    /// rocking. craneReleasedAtDock is left as it is, so a crane that was released stays free.
    /// </summary>
    public void SetExitDestination(Transform destination)
    {
        dockingAtBuiltDock = false;
        waitForPackingCompletion = false;
        exitDestination = destination;
        exitLoop = true;
        hasArrivedAtExit = false;
    }

    /// <summary>
    /// Coroutine that sails to the authored berth, opens boarding and turns the crane. It bails out
    /// on a null edge, or when a docking is already running without a finished approach (&amp;&amp;
    /// binds tighter than ||). It can therefore follow a completed PrepareDockApproach.
    /// </summary>
    public IEnumerator DockAtCompletedDock(Transform dockEdge, float duration = 3f)
    {
        if (dockEdge == null || dockingAtBuiltDock && !dockApproachReady) yield break;
        BoatDockPose berth = Resources.Load<BoatDockPose>("Story/BoatDockPose");
        if (berth == null) { Debug.LogError("Authored boat berth is missing."); yield break; }

        dockingAtBuiltDock = true;
        RemoveRocking();
        Transform crane = FindDockingCrane(transform);
        // Still held at this point; the crane is released only after the boat arrives.
        HoldUndockedCrane();
        Transform nonExitPoint = transform.Find("Upper Deck/NonExitPoint");
        if (nonExitPoint != null) nonExitPoint.gameObject.SetActive(true);

        Vector3 start = transform.position;
        Quaternion startRotation = transform.rotation;
        // A finished prepared approach plays its arrival leg over a fixed 8 seconds. Otherwise a
        // fresh path from the current pose is used, taking the longer of the requested duration
        // and route.Duration; for example, 3 s requested with a 6 s route gives 6 s.
        bool prepared = dockApproachReady && preparedDockingPath != null;
        BoatDockingPath route = prepared
            ? preparedDockingPath
            : new BoatDockingPath(start, startRotation, berth.position, berth.rotation);
        // Cleared right away so a later call cannot reuse the same prepared path.
        dockApproachReady = false;
        float elapsed = 0f;
        duration = prepared ? 8f : Mathf.Max(duration, route.Duration);
        BoatFishSchools.SetDockLoopHidden(this, true);
        try
        {
            while (elapsed < duration)
            {
                // Yields before sampling, so the first pose change happens a frame later. On the
                // last frame progress can exceed 1; the pose is then snapped exactly onto the
                // berth after the loop.
                yield return null;
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;
                Vector3 arrivalPosition;
                Quaternion arrivalRotation;
                if (prepared)
                    route.SampleArrival(progress, out arrivalPosition, out arrivalRotation);
                else
                    route.Sample(progress, out arrivalPosition, out arrivalRotation);
                transform.SetPositionAndRotation(arrivalPosition, arrivalRotation);
            }
            transform.SetPositionAndRotation(berth.position, berth.rotation);
        }
        finally { BoatFishSchools.SetDockLoopHidden(this, false); }
        // Searches the boat's descendants first, then only top-level scene objects, by exact name.
        GameObject boards = null;
        foreach (Transform child in transform.GetComponentsInChildren<Transform>(true))
            if (child.name == "Walk on Boards") { boards = child.gameObject; break; }
        if (boards == null)
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                if (root.name == "Walk on Boards") { boards = root; break; }
        OpenDockedBoarding(transform, boards);

        // Marks the exit as already reached, so exit movement cannot trigger MainArrival if
        // docking is later cleared. Also releases the crane from HoldUndockedCrane before its turn
        // coroutine starts.
        exitLoop = true;
        hasArrivedAtExit = true;
        waitForPackingCompletion = false;
        craneReleasedAtDock = true;
        GetComponent<BoatDailyMerchantRoutine>()?.OpenAfterDocking();
        if (crane != null) StartCoroutine(TurnCraneAtDock(crane));
    }

    /// <summary>
    /// Public entry that runs the approach on the frame clock; the private variant takes the
    /// per-frame delta as a delegate.
    /// </summary>
    public IEnumerator PrepareDockApproach(float constructionSeconds)
    {
        return PrepareDockApproachWithClock(constructionSeconds, () => Time.deltaTime);
    }

    /// <summary>
    /// Blocks loop movement by setting dockingAtBuiltDock, then moves the boat along the approach
    /// leg of a new path over the construction time. Finally it sets dockApproachReady so
    /// DockAtCompletedDock continues with the arrival leg. A DockAtCompletedDock started before
    /// this finishes exits immediately.
    /// </summary>
    private IEnumerator PrepareDockApproachWithClock(float constructionSeconds, Func<float> frameDelta)
    {
        if (dockingAtBuiltDock) yield break;
        BoatDockPose berth = Resources.Load<BoatDockPose>("Story/BoatDockPose");
        if (berth == null) { Debug.LogError("Authored boat berth is missing."); yield break; }
        dockingAtBuiltDock = true;
        RemoveRocking();
        HoldUndockedCrane();
        Transform nonExitPoint = transform.Find("Upper Deck/NonExitPoint");
        if (nonExitPoint != null) nonExitPoint.gameObject.SetActive(true);
        preparedDockingPath = new BoatDockingPath(
            transform.position, transform.rotation, berth.position, berth.rotation);
        // Guards against division by zero: 0 seconds becomes 0.1.
        float duration = Mathf.Max(0.1f, constructionSeconds);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            yield return null;
            elapsed += frameDelta();
            preparedDockingPath.SampleApproach(
                elapsed / duration, out Vector3 offsetPosition, out Quaternion offsetRotation);
            transform.SetPositionAndRotation(offsetPosition, offsetRotation);
        }
        dockApproachReady = true;
        Debug.Log("Boat reached offshore turning entry during dock construction.");
    }

    public static Transform FindDockingCrane(Transform boat)
    {
        if (boat == null) return null;
        // The "Boat CraneTurn" pivot is preferred; "Crane" is the fallback, and null is returned
        // when neither exists.
        Transform pivot = boat.Find("Boat Surface/Boat CraneTurn");
        return pivot != null ? pivot : boat.Find("Boat Surface/Crane");
    }

    private void HoldUndockedCrane()
    {
        if (craneReleasedAtDock) return;
        if (dockingCrane == null) dockingCrane = FindDockingCrane(transform);
        if (dockingCrane == null) return;
        // Only the Y angle changes; the crane's X and Z tilt are kept.
        Vector3 angles = dockingCrane.localEulerAngles;
        angles.y = CraneApproachYaw;
        dockingCrane.localEulerAngles = angles;
    }

    /// <summary>
    /// Turns from whatever yaw the crane has to CraneDockedYaw over CraneTurnSeconds and stops
    /// quietly if the crane is destroyed. A final sample at 1 lands exactly on the docked angle.
    /// </summary>
    private IEnumerator TurnCraneAtDock(Transform crane)
    {
        Vector3 start = crane.localEulerAngles;
        float elapsed = 0f;
        while (elapsed < CraneTurnSeconds && crane != null)
        {
            yield return null;
            elapsed += Time.deltaTime;
            if (crane != null) crane.localEulerAngles = SampleCraneEuler(start, elapsed / CraneTurnSeconds);
        }
        if (crane != null) crane.localEulerAngles = SampleCraneEuler(start, 1f);
    }

    /// <summary>
    /// SmoothStep eases the clamped progress, and LerpAngle takes the shorter way round. From
    /// 63.193 to -18 that is a turn of about -81.2 degrees, so progress 0.5 gives a yaw of about
    /// 22.6.
    /// </summary>
    public static Vector3 SampleCraneEuler(Vector3 start, float progress)
    {
        start.y = Mathf.LerpAngle(
            start.y, CraneDockedYaw, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress)));
        return start;
    }

    /// <summary>
    /// Static, so it works on any boat transform. It hides tutorial checkpoints, opens dock-facing
    /// colliders, swaps the start and docked accessory groups, hides exit blockers and side rails,
    /// and gives the boards colliders and a ramp. All affected renderer bounds are collected in one
    /// list for a single Play call. Returns the number of SideRail objects hidden.
    /// </summary>
    public static int OpenDockedBoarding(Transform boat, GameObject boards)
    {
        BoatDockFurniture.Ensure(boat);
        var excludedRenderers = new List<Bounds>();
        if (boat != null)
        {
            NPCBoatTest boatLoop = boat.GetComponent<NPCBoatTest>();
            if (boatLoop != null) boatLoop.HideTutorialCheckpoints();
            // Falls back to a "Boat Safe Walls" child when the component is missing or has no
            // walls assigned.
            GameObject walls = boatLoop != null ? boatLoop.boatWalls : null;
            if (walls == null)
            {
                Transform safeWalls = boat.Find("Boat Safe Walls");
                if (safeWalls != null) walls = safeWalls.gameObject;
            }
            OpenDockFacingColliders(boat, boards, walls);
            BoatDockAccessoryPoof.SetGroup(
                boat.Find("StartAccessories"), false, excludedRenderers);
            BoatDockAccessoryPoof.SetGroup(
                boat.Find("Docked-Accessories"), true, excludedRenderers);
        }
        int hiddenSideRails = 0;
        if (boat != null)
        {
            foreach (Transform child in boat.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "NonExitPoint")
                    BoatDockAccessoryPoof.SetItem(
                        child.gameObject, false, excludedRenderers);
                // SideRail matching ignores case, so every variant of the name is hidden and
                // counted.
                if (string.Equals(child.name, "SideRail", StringComparison.OrdinalIgnoreCase))
                {
                    BoatDockAccessoryPoof.SetItem(
                        child.gameObject, false, excludedRenderers);
                    hiddenSideRails++;
                }
            }
        }
        if (boards != null)
        {
            BoatDockAccessoryPoof.SetItem(boards, true, excludedRenderers);
            foreach (MeshFilter filter in boards.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                // Meshes under the ramp support are skipped, since the support has its own box
                // collider.
                Transform support = boards.transform.Find("Continuous Boarding Support");
                if (support != null && filter.transform.IsChildOf(support)) continue;
                Renderer renderer = filter.GetComponent<Renderer>();
                // Meshes whose renderers are hidden get no collider.
                if (renderer != null && !renderer.enabled) continue;
                bool hasCollider = false;
                // Colliders on child objects also count, so a mesh covered by a child collider is
                // left alone.
                foreach (Collider existing in filter.GetComponentsInChildren<Collider>(true))
                    if (existing.enabled && !existing.isTrigger) { hasCollider = true; break; }
                if (hasCollider) continue;
                MeshCollider collider = filter.gameObject.AddComponent<MeshCollider>();
                collider.sharedMesh = filter.sharedMesh;
                collider.convex = false;
                collider.isTrigger = false;
            }
            EnsureBoardingSupport(boat, boards.transform);
        }
        BoatDockAccessoryPoof.Play(excludedRenderers, boat != null ? boat.position : Vector3.zero);
        return hiddenSideRails;
    }
    /// <summary>
    /// Reactivates both side rail name variants and re-blocks the boat exit barrier. The exit point
    /// is shown only once jumping is unlocked or that barrier was released earlier.
    /// </summary>
    public void RestoreTutorialBoatVisuals()
    {
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
            if (child.name == "Side Rail Hidden" ||
                string.Equals(child.name, "SideRail", StringComparison.OrdinalIgnoreCase))
                child.gameObject.SetActive(true);
        Transform nonExitPoint = transform.Find("Upper Deck/NonExitPoint");
        Transform exitPoint = transform.Find("Upper Deck/ExitPoint");
        if (nonExitPoint != null)
            TutorialBarrierProgress.SetBlocked(
                nonExitPoint.gameObject,
                "Tutorial.BarrierReleased.v1.BoatExit",
                true);
        if (exitPoint != null)
            exitPoint.gameObject.SetActive(
                TutorialResumeProgress.JumpUnlocked ||
                TutorialBarrierProgress.IsReleased(
                    "Tutorial.BarrierReleased.v1.BoatExit"));
    }

    /// <summary>
    /// Builds or refits the "Continuous Boarding Support" box that bridges from the deck edge to
    /// the dock. The boards are measured in boat space, ignoring the existing support, and the span
    /// reaches the nearest matching completed-dock plank if one is in range. Returns null when
    /// either transform is missing or the boards have no meshes.
    /// </summary>
    public static BoxCollider EnsureBoardingSupport(Transform boat, Transform boards)
    {
        if (boat == null || boards == null) return null;
        Bounds bounds = new Bounds(); bool found = false;
        Transform oldSupport = boards.Find("Continuous Boarding Support");
        foreach (MeshFilter filter in boards.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            if (oldSupport != null && filter.transform.IsChildOf(oldSupport)) continue;
            Bounds local = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = local.center + Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 boatPoint = boat.InverseTransformPoint(filter.transform.TransformPoint(p));
                if (!found) { bounds = new Bounds(boatPoint, Vector3.zero); found = true; }
                else bounds.Encapsulate(boatPoint);
            }
        }
        if (!found) return null;

        Transform support = oldSupport;
        if (support == null)
            support = new GameObject("Continuous Boarding Support").transform;
        // Resetting the pose under the boat, then reparenting to the boards while keeping world
        // pose, makes the support's scale match the boat's, whatever the boards' own transform is.
        support.SetParent(boat, false);
        support.localPosition = Vector3.zero;
        support.localRotation = Quaternion.identity;
        support.localScale = Vector3.one;
        support.SetParent(boards, true);
        support.gameObject.layer = 0;

        // Mathf.Sign returns 1 for 0, so boards centered on the boat count as the +X side.
        float dockSide = Mathf.Sign(bounds.center.x);
        // World length of one boat-local X unit and one Z unit, used to turn world distances into
        // boat-local offsets.
        float localForwardScale = Mathf.Max(0.001f, boat.TransformVector(Vector3.right).magnitude);
        float localRampForwardScale = Mathf.Max(0.001f, boat.TransformVector(Vector3.forward).magnitude);
        // The deck end sits at a fixed world inset: at scale 1 this is dockSide * 0.35 local
        // units, at scale 2 dockSide * 0.725.
        float deckEdge = dockSide * (1.10f - 0.75f / localForwardScale);
        // The default dock end lies 2 world units past the boards' outer side, used when no dock
        // plank qualifies.
        float dockEdge = (dockSide > 0f ? bounds.max.x : bounds.min.x) + dockSide * (2f / localForwardScale);
        float topSurface = bounds.max.y;
        float nearestSpan = float.PositiveInfinity;

        // Reach the nearest completed-dock plank within range; otherwise extend past the walkway.
        foreach (MeshFilter filter in UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // A candidate must be an active mesh named with the "Board" prefix, outside the boat,
            // with an ancestor named "BuiltDock".
            if (filter.sharedMesh == null || filter.transform.IsChildOf(boat) || !filter.name.StartsWith("Board")) continue;
            bool fromCompletedDock = false;
            for (Transform p = filter.transform.parent; p != null; p = p.parent)
                if (p.name == "BuiltDock") { fromCompletedDock = true; break; }
            if (!fromCompletedDock) continue;

            Bounds candidate = new Bounds(); Bounds local = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = local.center + Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 boatPoint = boat.InverseTransformPoint(filter.transform.TransformPoint(p));
                if (i == 0) candidate = new Bounds(boatPoint, Vector3.zero);
                else candidate.Encapsulate(boatPoint);
            }
            // The plank must cover the boards' center along Z, with 0.5 world units of slack at
            // each end.
            if (bounds.center.z < candidate.min.z - 0.5f / localRampForwardScale ||
                bounds.center.z > candidate.max.z + 0.5f / localRampForwardScale) continue;
            // The plank must lie beyond the deck edge on the dock side.
            if (candidate.center.x * dockSide < deckEdge * dockSide) continue;
            // Skips planks more than 2.5 world units above or below the boards' top.
            if (Mathf.Abs(candidate.max.y - bounds.max.y) * boat.lossyScale.y > 2.5f) continue;
            float span = Mathf.Abs(candidate.center.x - bounds.center.x) * localForwardScale;
            // Keeps the nearest plank by horizontal X distance in world units, and only within 20.
            if (span >= nearestSpan || span > 20f) continue;
            nearestSpan = span;
            // The dock end is set 0.75 world units past the plank's center toward the dock side,
            // at the plank's top height.
            dockEdge = candidate.center.x + dockSide * 0.75f / localForwardScale;
            topSurface = candidate.max.y;
        }

        // World width: the boards' Z extent plus 1 unit.
        float plankWidth = bounds.size.z * localRampForwardScale + 1f;
        Vector3 deckWorld = boat.TransformPoint(new Vector3(deckEdge, -0.89f, bounds.center.z));
        Vector3 dockWorld = boat.TransformPoint(new Vector3(dockEdge, topSurface, bounds.center.z));
        Vector3 dockDirection = dockWorld - deckWorld;
        // The cross product of the boat's forward and the ramp direction is normal to the ramp; it
        // is flipped when it points downward.
        Vector3 rampUp = Vector3.Cross(boat.forward, dockDirection).normalized;
        if (Vector3.Dot(rampUp, Vector3.up) < 0) rampUp = -rampUp;
        // Centered between the two ends and sunk 0.28 along the ramp normal.
        support.position = (deckWorld + dockWorld) * 0.5f - rampUp * 0.28f;
        support.rotation = Quaternion.LookRotation(dockDirection.normalized, rampUp);
        foreach (MeshCollider oldCollider in support.GetComponents<MeshCollider>())
        {
            oldCollider.enabled = false;
            // Each collider is disabled first because Destroy only takes effect at the end of the
            // frame; DestroyImmediate is used outside play mode.
            if (Application.isPlaying) Destroy(oldCollider); else DestroyImmediate(oldCollider);
        }
        BoxCollider collider = support.GetComponent<BoxCollider>();
        if (collider == null) collider = support.gameObject.AddComponent<BoxCollider>();
        Vector3 lossy = support.lossyScale;
        collider.center = Vector3.zero;
        // World sizes divided by lossy scale: plank width, 0.5 thick, and the ramp length plus
        // 1.5, which leaves 0.75 of overhang at each end around the centered support.
        collider.size = new Vector3(plankWidth / Mathf.Abs(lossy.x), 0.5f / Mathf.Abs(lossy.y),
            (dockDirection.magnitude + 1.5f) / Mathf.Abs(lossy.z));
        collider.isTrigger = false;
        collider.enabled = true;
        FitBoardingPlanks(boards, support, deckWorld, dockWorld, plankWidth, rampUp);
        return collider;
    }
    /// <summary>
    /// Makes two plank copies under the support from the boards' meshes, using the first two or the
    /// first one twice. It stretches them side by side along the ramp, then hides the original
    /// boards' renderers and colliders.
    /// </summary>
    private static void FitBoardingPlanks(Transform boards, Transform support,
        Vector3 start, Vector3 end, float width, Vector3 up)
    {
        var planks = new List<MeshFilter>();
        foreach (MeshFilter filter in boards.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh != null && filter.GetComponent<Renderer>() != null &&
                !filter.transform.IsChildOf(support))
                planks.Add(filter);
        if (planks.Count == 0) return;

        Vector3 direction = end - start;
        // The copies' Z axis becomes the ramp normal and their Y axis runs along the ramp, so mesh
        // Y is stretched to the length and mesh Z flattened to 0.24 thick.
        Quaternion rotation = Quaternion.LookRotation(up, direction.normalized);
        Vector3 across = rotation * Vector3.right;
        for (int i = 0; i < 2; i++)
        {
            Transform copy = support.Find("Boarding Plank " + (i + 1));
            if (copy == null)
            {
                copy = new GameObject("Boarding Plank " + (i + 1),
                    typeof(MeshFilter), typeof(MeshRenderer)).transform;
                copy.SetParent(support, false);
            }
            MeshFilter source = planks[Mathf.Min(i, planks.Count - 1)];
            Mesh mesh = source.sharedMesh;
            copy.GetComponent<MeshFilter>().sharedMesh = mesh;
            copy.GetComponent<MeshRenderer>().sharedMaterials = source.GetComponent<Renderer>().sharedMaterials;
            copy.gameObject.layer = boards.gameObject.layer;
            copy.rotation = rotation;
            // Scale is set to one first so TransformVector measures only inherited scale. Each
            // axis is target world size / (mesh size * world length of a unit axis). Each copy
            // takes half the width minus 0.025 to leave a gap.
            copy.localScale = Vector3.one;
            Vector3 size = mesh.bounds.size;
            copy.localScale = new Vector3(
                (width * 0.5f - 0.025f) / (size.x * copy.TransformVector(Vector3.right).magnitude),
                (direction.magnitude + 1.5f) / (size.y * copy.TransformVector(Vector3.up).magnitude),
                0.24f / (size.z * copy.TransformVector(Vector3.forward).magnitude));
            // Offsets of -width/4 and +width/4 across the ramp for copies 0 and 1, lowered 0.15
            // along the normal.
            Vector3 targetCenter = (start + end) * 0.5f + across * ((i - 0.5f) * width * 0.5f) - up * 0.15f;
            // Subtracts the scaled mesh bounds center so the mesh's visual center lands on the
            // target, wherever its pivot is.
            copy.position = targetCenter - copy.TransformVector(mesh.bounds.center);
        }
        // Copies under the support were excluded from the list, so only the original boards are
        // hidden here.
        foreach (MeshFilter plank in planks)
        {
            Component p = plank;
            p.GetComponent<Renderer>().enabled = false;
            foreach (Collider collider in p.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
        }
    }

    public void HideTutorialCheckpoints()
    {
        TutorialCheckpointsHidden = true;
        foreach (boatTutorialManager tutorial in GetComponentsInChildren<boatTutorialManager>(true))
            tutorial.HideCheckpoints();
        foreach (CheckpointTrigger checkpoint in GetComponentsInChildren<CheckpointTrigger>(true))
            checkpoint.gameObject.SetActive(false);
    }
    /// <summary>
    /// Puts the boat straight into the docked state without moving it: rocking off, movement
    /// blocked, crane snapped to the docked yaw, boarding opened. Unlike DockAtCompletedDock, the
    /// boards are searched only among the boat's descendants.
    /// </summary>
    public void RestoreMerchantDockPose()
    {
        RemoveRocking();
        dockingAtBuiltDock = true;
        exitLoop = true;
        hasArrivedAtExit = true;
        craneReleasedAtDock = true;
        Transform crane = FindDockingCrane(transform);
        if (crane != null)
        {
            Vector3 euler = crane.localEulerAngles;
            euler.y = CraneDockedYaw;
            crane.localEulerAngles = euler;
        }
        GameObject boards = null;
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
            if (child.name == "Walk on Boards") { boards = child.gameObject; break; }
        OpenDockedBoarding(transform, boards);
    }
    /// <summary>
    /// The dock side comes from which side of the boat's local X the boards sit on. Thin, tall,
    /// long box colliders on the boat root past 1.4 local X on that side are disabled and recorded.
    /// The walls object is activated and each of its boxes is re-evaluated, so boxes that do not
    /// face the dock are enabled again.
    /// </summary>
    public static void OpenDockFacingColliders(Transform boat, GameObject boards, GameObject walls)
    {
        if (boat == null || boards == null) return;
        float dockSide = Mathf.Sign(boat.InverseTransformPoint(boards.transform.position).x);
        if (dockSide == 0) dockSide = 1f;
        NPCBoatTest boatLoop = boat.GetComponent<NPCBoatTest>();
        foreach (BoxCollider collider in boat.GetComponents<BoxCollider>())
        {
            // Uses the raw local size and center of colliders on the boat object itself: under 0.5
            // in X, over 1 in Y, over 2 in Z.
            if (collider.isTrigger || collider.size.x >= 0.5f || collider.size.y <= 1f ||
                collider.size.z <= 2f || collider.center.x * dockSide <= 1.4f) continue;
            if (boatLoop != null && !boatLoop.merchantBoardingBarriers.Contains(collider))
                boatLoop.merchantBoardingBarriers.Add(collider);
            collider.enabled = false;
        }

        if (walls == null || walls == boat.gameObject) return;
        walls.SetActive(true);
        foreach (BoxCollider colliderToSkip in walls.GetComponentsInChildren<BoxCollider>(true))
        {
            Vector3 localCenter = boat.InverseTransformPoint(
                colliderToSkip.transform.TransformPoint(colliderToSkip.center));
            // Measures the box's Z depth in boat-local units; dock-facing boxes must be deeper
            // than 4 and centered past 1.4 on the dock side.
            float localDepth = boat.InverseTransformVector(
                colliderToSkip.transform.TransformVector(Vector3.forward * colliderToSkip.size.z)).magnitude;
            bool dockFacing = localCenter.x * dockSide > 1.4f && localDepth > 4f;
            if (dockFacing && boatLoop != null &&
                !boatLoop.merchantBoardingBarriers.Contains(colliderToSkip))
                boatLoop.merchantBoardingBarriers.Add(colliderToSkip);
            colliderToSkip.enabled = !dockFacing;
        }
    }
    /// <summary>
    /// One-off sample of a freshly built path; no path is kept between calls.
    /// </summary>
    public static void SampleDockingPose(Vector3 start, Quaternion startRotation,
        Vector3 end, Quaternion endRotation, float progress,
        out Vector3 position, out Quaternion rotation)
    {
        new BoatDockingPath(start, startRotation, end, endRotation)
            .Sample(progress, out position, out rotation);
    }
    /// <summary>
    /// Progress is clamped and eased with SmoothStep: 0.25 becomes 0.15625, and anything at or
    /// above 1 returns end.
    /// </summary>
    public static Vector3 DockingPosition(Vector3 start, Vector3 end, float progress)
    {
        return Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress)));
    }

    /// <summary>
    /// Same as SetExitDestination, but the boat holds at the destination without arriving until the
    /// wait is cleared.
    /// </summary>
    public void BeginCabinTransport(Transform destination)
    { SetExitDestination(destination); waitForPackingCompletion = true; }

    /// <summary>
    /// Expects boatWalls and MainStoryManager.Instance to be set. The player is detached a frame
    /// later, not immediately.
    /// </summary>
    public void MainArrival()
    {
        boatWalls.SetActive(false);
        StartCoroutine(UnparentNextFrame());
        MainStoryManager.Instance.SetPhase(MainStoryManager.StoryPhase.ArriveIsland);
    }

    /// <summary>
    /// Waits one frame, then detaches the player from any parent while keeping its world pose.
    /// </summary>
    private IEnumerator UnparentNextFrame()
    {
        yield return null;
        if (playerMovement.Instance != null)
        {
            Transform player = playerMovement.Instance.transform;
            if (player.parent != null)
            {
                player.SetParent(null, true);
                Debug.Log("Player unparented 1 frame after arrival.");
            }
        }
    }
}
