/*
 * Each frame, this finds the one gameplay object under the screen-centre crosshair and runs its
 * enter, stay and exit reactions, mostly by setting ToolSystem's current target and switching
 * highlight children on or off. Update first binds the player, camera and ToolSystem and sets the
 * reach for the held tool. RunRaycastLogic then casts a 0.15-radius sphere, or a special net,
 * shovel or storage cast, and maps the hit collider to its owning object through
 * ResolveRaycastTarget. It compares that object with lastHitObject to decide between RaycastEnter,
 * RaycastStay and RaycastExit, and a short miss grace rides over brief gaps. A static Instance
 * elects one active copy, and other code can test terminal, water-refill and net reach against the
 * same crosshair ray.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;

/// <summary>
/// Several copies can exist in a scene, under the player or elsewhere. Update returns at once on
/// any copy that is not the elected Instance, so only one copy drives targets in a given frame.
/// </summary>
public class RaycastShowAlert : MonoBehaviour
{
    /// <summary>
    /// Backing field for the elected owner. The Instance getter and RegisterOwner write it, and
    /// OnDestroy and OnDisable clear it.
    /// </summary>
    private static RaycastShowAlert instance;
    /// <summary>
    /// Re-elects an owner whenever the cached one is missing or its object has gone inactive. This
    /// lets a copy under a re-spawned or re-activated player take over without any explicit
    /// hand-off.
    /// </summary>
    public static RaycastShowAlert Instance
    {
        get
        {
            // Reuse the cached instance only while its object is active.
            if (instance != null && instance.gameObject.activeInHierarchy)
                return instance;

            // Cleared before the search, so the getter returns null when no active, enabled copy
            // is found below.
            instance = null;

            // Prefer an active instance under the player, then any active one in the scene.
            playerMovement playerMove = playerMovement.Instance;
            if (playerMove != null && playerMove.gameObject.activeInHierarchy)
            {
                // Inactive children are included in the search, but the loop still accepts only a
                // copy that isActiveAndEnabled. The first such copy in hierarchy order wins.
                var playerScripts = playerMove.GetComponentsInChildren<RaycastShowAlert>(true);
                for (int i = 0; i < playerScripts.Length; i++)
                    if (playerScripts[i].isActiveAndEnabled)
                    {
                        instance = playerScripts[i];
                        return instance;
                    }
            }

            // Scene-wide fallback. The first active, enabled copy in the order the engine returns
            // becomes the owner.
            var scripts = FindObjectsByType<RaycastShowAlert>();
            for (int i = 0; i < scripts.Length; i++)
                if (scripts[i].isActiveAndEnabled)
                {
                    instance = scripts[i];
                    break;
                }

            return instance;
        }
    }
    [Header("Cabin Pack Items")]
    [SerializeField] List<GameObject> CabinPackItems = new List<GameObject>();
    /// <summary>
    /// Walks up from the hit collider to an HQUpgradeTerminal or DockUpgradeTerminal. The
    /// component's object must be active and carry the matching tag. The HQUpgradeTerminal check
    /// runs first, so a collider under both resolves to that one. A null collider, or a wrong tag,
    /// gives null.
    /// </summary>
    public static GameObject ResolveTerminalTarget(Collider hit)
    {
        if (hit == null)
            return null;

        var hq = hit.GetComponentInParent<HQUpgradeTerminal>();
        if (hq != null && hq.gameObject.activeInHierarchy && hq.CompareTag("HQUpgradeTerminal"))
            return hq.gameObject;

        var dock = hit.GetComponentInParent<DockUpgradeTerminal>();
        if (dock != null && dock.gameObject.activeInHierarchy && dock.CompareTag("DockUpgradeTerminal"))
            return dock.gameObject;

        return null;
    }

    /// <summary>
    /// Casts its own sphere with the hand reach, whatever tool is held. For example, with hand set
    /// to 3, a terminal counts only within 3 units even while the slingshot's 25-unit reach is
    /// active. RunRaycastLogic calls this after the miss grace, so a terminal in reach replaces
    /// whatever the tool cast chose that frame.
    /// </summary>
    public bool TryGetTerminalTarget(out GameObject terminal)
    {
        terminal = null;
        // Raycasts switched off, or the pause menu open, give false with terminal left null.
        if (!allowRaycast || CardenPauseMenu.IsPaused)
            return false;

        // Uses Camera.main when no camera has been bound yet or the cached one was destroyed.
        Camera cam = raycastCamera != null ? raycastCamera : Camera.main;
        if (cam == null)
            return false;

        // Screen centre in pixels. On a 1920x1080 screen this is (960, 540), the same point
        // RunRaycastLogic aims from.
        Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
        float distance = toolDistances.hand;
        if (!Physics.SphereCast(ray, 0.15f, out RaycastHit hit, distance, interactableLayers, QueryTriggerInteraction.Collide))
            return false;

        terminal = ResolveTerminalTarget(hit.collider);
        return terminal != null;
    }

    /// <summary>
    /// Overload for callers that need only the water object, not the hit point.
    /// </summary>
    public bool TryGetWaterRefillTarget(out GameObject water)
    {
        return TryGetWaterRefillTarget(out water, out _);
    }

    /// <summary>
    /// Hands the crosshair ray to the shared WaterRefillAim with the water-can reach. A negative
    /// configured reach is clamped to 0 by Mathf.Max. It shares the same allowRaycast and pause
    /// gates as the terminal check.
    /// </summary>
    public bool TryGetWaterRefillTarget(out GameObject water, out Vector3 point)
    {
        water = null;
        point = default;

        if (!allowRaycast || CardenPauseMenu.IsPaused)
            return false;

        Camera cam = raycastCamera != null ? raycastCamera : Camera.main;
        if (cam == null)
            return false;

        Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
        // The player's transform is passed when a player is bound; otherwise null is passed.
        Transform sphere = playerMove != null ? playerMove.transform : null;
        return waterRefillAim.TryFind(ray, Mathf.Max(0f, toolDistances.waterCan), sphere, out water, out point);
    }

    /// <summary>
    /// One reusable WaterRefillAim per component, used by both water-refill overloads.
    /// </summary>
    private readonly WaterRefillAim waterRefillAim = new WaterRefillAim();

    [Header("Raycast Settings")]
    public float defaultRayDistance = 10f;
    /// <summary>
    /// When false, RunRaycastLogic only hides a craft-table or stock-item highlight and stops, and
    /// the public terminal, water and net helpers return false. ResetToolTarget sets it back to
    /// true.
    /// </summary>
    public bool allowRaycast = true;

    /// <summary>
    /// Per-tool reach in world units, edited in the Inspector. UpdateRayDistance copies one of
    /// these into currentRayDistance each frame. The hand value also bounds the terminal check, and
    /// the net value bounds IsWithinNetReach.
    /// </summary>
    [System.Serializable]
    public class ToolRayDistances
    {
        public float axe = 4f;
        public float pickAxe = 5f;
        public float shovel = 4f;
        public float hand = 3f;
        public float slingshot = 25f;
        public float fishingRod = 12f;
        public float waterCan = 6f;
        public float seed = 3f;
        public float net = 3f;
        public float hammer = 3f;
        public float helpSign = 6f;
    }
    [SerializeField] public ToolRayDistances toolDistances = new ToolRayDistances();
    /// <summary>
    /// The player, camera and ToolSystem are cached here and rebound by BindRuntimeReferences
    /// whenever a cached one is null or inactive.
    /// </summary>
    private playerMovement playerMove;
    private Camera raycastCamera;
    private ToolSystem toolSystem;
    [Header("Raycast Layers")]
    [SerializeField]
    private LayerMask interactableLayers;

    /// <summary>
    /// Tool held on the previous frame. When it differs from the current tool, Update forces an
    /// exit on the current target.
    /// </summary>
    private ToolSystem.ToolType lastTool;

    /// <summary>
    /// Object currently between RaycastEnter and RaycastExit. RaycastExit,
    /// DismissSignForConversation and the simulate helpers also write it.
    /// </summary>
    public GameObject lastHitObject;
    public bool blockCabinPackItems;
    /// <summary>
    /// Counts consecutive frames with no target. With MISS_GRACE_FRAMES at 3, frames one and two
    /// return early and keep the old target; on the third missed frame the count reaches 3 and the
    /// exit goes ahead. A target therefore survives two empty frames. Craft tables skip this grace.
    /// </summary>
    private int missFrameCount;
    private const int MISS_GRACE_FRAMES = 3;

    [Header("General Control")]
    private bool helpSignShown = false;
    public GameObject RightHUDWidget1;
    public GameObject RightHUDWidget2;
    public GameObject RightHUDWidget3;
    /// <summary>
    /// Reach for this frame, set by UpdateRayDistance before the cast. CastShovelAim,
    /// PreferVineOverGate and the gizmos read it as well. It stays 0 until the first owned Update.
    /// </summary>
    private float currentRayDistance;

    /// <summary>
    /// Both Awake and OnEnable try to claim the static slot. A claim succeeds only when no owner
    /// with an active object is held.
    /// </summary>
    private void Awake()
    {
        RegisterOwner();
    }

    private void OnEnable()
    {
        RegisterOwner();
        BindRuntimeReferences();
    }

    private void RegisterOwner()
    {
        if (isActiveAndEnabled && (instance == null || !instance.gameObject.activeInHierarchy))
            instance = this;
    }

    /// <summary>
    /// Returns true only when a player, camera and ToolSystem are all found. Update skips the whole
    /// frame otherwise, so the cast never runs against a missing ToolSystem.
    /// </summary>
    private bool BindRuntimeReferences()
    {
        if (playerMove == null || !playerMove.gameObject.activeInHierarchy)
            playerMove = playerMovement.Instance;
        if (raycastCamera == null || !raycastCamera.isActiveAndEnabled)
            raycastCamera = Camera.main;
        if (toolSystem == null || !toolSystem.gameObject.activeInHierarchy)
            toolSystem = ToolSystem.Instance;

        return playerMove != null && raycastCamera != null && toolSystem != null;
    }

    /// <summary>
    /// Releases the slot only if this copy holds it, so destroying a non-owner leaves the elected
    /// owner in place.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Logs each missing reference. A missing ToolSystem returns before lastTool is set, so
    /// lastTool keeps its default until Update sees a tool change.
    /// </summary>
    void Start()
    {
        playerMove = playerMovement.Instance;
        if (playerMove == null)
            Debug.LogError("playerMovement.Instance is null in RaycastShowAlert.");

        blockCabinPackItems = true;
        // Adds these layers even if the Inspector mask lacks them, so pickups and placed objects
        // can be targeted.
        EnsureTutorialPickupLayersIncluded();

        raycastCamera = Camera.main;
        if (raycastCamera == null)
            Debug.LogError("Main camera is missing in RaycastShowAlert.");

        toolSystem = ToolSystem.Instance;
        if (toolSystem == null)
        {
            Debug.LogError("ToolSystem.Instance is null in RaycastShowAlert.");
            return;
        }

        lastTool = toolSystem.currentTool;
    }

    private void EnsureTutorialPickupLayersIncluded()
    {
        AddLayerToInteractableMask("PlacedObject");
        AddLayerToInteractableMask("PickUp");
    }

    private void AddLayerToInteractableMask(string layerName)
    {
        // NameToLayer returns -1 for an unknown name, so a missing layer is skipped. For example,
        // layer 9 sets bit 1 << 9 = 512 in the mask.
        int layer = LayerMask.NameToLayer(layerName);
        if (layer >= 0)
            interactableLayers.value |= 1 << layer;
    }

    /// <summary>
    /// Order per frame: ownership and bindings, the storage-box freeze, the help-sign dismissal,
    /// reach for the held tool, the tool-change exit, the cast, then the NPC release.
    /// </summary>
    private void Update()
    {
        // Non-owner copies stop here, and so does a frame where any binding is missing.
        if (Instance != this || !BindRuntimeReferences())
            return;

        // While a storage box is open, nothing is cast and no enter or exit runs, so the current
        // target stays frozen until the box closes.
        if (CardStorageBox.Active != null)
            return;

        // A conversation menu over a help sign drops the sign target without running its exit
        // handling.
        if (CardenPauseMenu.IsConversationBlockingMenu
            && lastHitObject != null
            && lastHitObject.CompareTag("HelpSign"))
            DismissSignForConversation();

        // The reach has to match the current tool before RunRaycastLogic casts with it.
        UpdateRayDistance();

        // A tool change exits the current target before the cast. With lastHitObject null, the
        // next RunRaycastLogic calls RaycastEnter again under the new tool's rules. For example,
        // bug highlighting appears only once the net is held.
        if (toolSystem.currentTool != lastTool)
        {
            if (lastHitObject != null)
            {
                RaycastExit(lastHitObject);
                lastHitObject = null;
            }
            lastTool = toolSystem.currentTool;
        }
        RunRaycastLogic();

        // Release the NPC focus once the NPC is no longer interactable.
        if (lastHitObject != null && lastHitObject.CompareTag("NPC"))
        {
            // Checked after the cast, so an NPC that stops being interactable while it is still
            // aimed at is released in the same frame.
            var npc = lastHitObject.GetComponent<NPCMoveTest>();
            if (npc != null && !npc.IsInteractable())
            {
                RaycastExit(lastHitObject);
                lastHitObject = null;
            }
        }
    }

    /// <summary>
    /// Two-stage test. First, the camera's distance to the target's nearest collider point must be
    /// within the net reach plus the 0.15 sphere radius. Then the crosshair net cast must land on
    /// the target. With net at 3, a closest point at 3.1 passes the first stage and one at 3.2
    /// fails.
    /// </summary>
    public bool IsWithinNetReach(GameObject target)
    {
        if (target == null || !target.activeInHierarchy || !allowRaycast)
            return false;

        Camera cam = raycastCamera != null ? raycastCamera : Camera.main;
        if (cam == null || toolDistances == null)
            return false;

        Collider targetCollider = target.GetComponent<Collider>();
        // A missing or disabled collider falls back to the target's pivot position for the
        // distance test.
        Vector3 closestPoint = targetCollider != null && targetCollider.enabled
            ? targetCollider.ClosestPoint(cam.transform.position)
            : target.transform.position;

        if (Vector3.Distance(cam.transform.position, closestPoint) >
            Mathf.Max(0f, toolDistances.net) + 0.15f)
            return false;

        // Use the same eye ray as the crosshair.
        Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f,
                                                   Screen.height * 0.5f,
                                                   0f));
        // The distance test alone is not enough; the nearest net hit along the crosshair must also
        // belong to the target.
        if (!CastNetAim(ray, Mathf.Max(0f, toolDistances.net), out RaycastHit hit))
            return false;

        // A bug must be hit on its own BugReactionLogic root; otherwise only a
        // liftable rock that the aim resolves to exactly is accepted.
        BugReactionLogic bug = target.GetComponentInParent<BugReactionLogic>();
        // A target with no bug ancestor passes only when ToolSystem reports it as a liftable rock
        // and the net hit resolves to exactly this object.
        if (bug == null)
            return toolSystem != null &&
                   toolSystem.IsLiftableRock(target) &&
                   ResolveRaycastTarget(hit.collider) == target;
        // The nearest net hit must sit under the same BugReactionLogic, so a different bug in
        // front makes this fail.
        return bug != null &&
               hit.collider.GetComponentInParent<BugReactionLogic>() == bug;
    }
    /// <summary>
    /// One 64-entry buffer per cast, so a nested cast in the same frame does not overwrite another
    /// cast's results. The net, storage and gate-vine casts treat a completely full buffer as no
    /// usable result.
    /// </summary>
    private readonly RaycastHit[] netAimHits = new RaycastHit[64];
    private readonly RaycastHit[] storageAimHits = new RaycastHit[64];
    private readonly RaycastHit[] shovelAimHits = new RaycastHit[64];
    private readonly RaycastHit[] gateVineHits = new RaycastHit[64];

    /// <summary>
    /// True only when a CardStorageSurface ancestor reports this collider as one it ignores for
    /// interaction. A null collider, or no surface, gives false through the ?. and == true.
    /// </summary>
    private static bool IsStorageInteractionVolume(Collider collider)
    {
        return collider != null
               && collider.GetComponentInParent<CardStorageSurface>()
                          ?.IgnoresInteractionCollider(collider) == true;
    }

    /// <summary>
    /// A radius above 0 casts a sphere; 0 casts a thin ray. The player, EditorZone colliders, zone
    /// triggers and storage interaction volumes are skipped, and the nearest remaining hit is kept.
    /// </summary>
    private bool CastPastStorageInteractionVolumes(Ray ray, float radius,
                                                   float distance,
                                                   out RaycastHit nearestHit)
    {
        nearestHit = default;
        int count = radius > 0f
            ? Physics.SphereCastNonAlloc(ray, radius, storageAimHits, distance,
                                         interactableLayers,
                                         QueryTriggerInteraction.Collide)
            : Physics.RaycastNonAlloc(ray, storageAimHits, distance,
                                      interactableLayers,
                                      QueryTriggerInteraction.Collide);
        // The non-alloc results are unordered and capped at the buffer size, so a full buffer may
        // not hold the true nearest hit and the cast reports a miss.
        if (count == storageAimHits.Length)
            return false;

        // Infinity marks that nothing has been kept yet. It is still infinity at the end only when
        // every hit was skipped.
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit candidate = storageAimHits[i];
            // The last condition folds the nearest-hit search into the skip, so only a closer
            // candidate replaces the kept one.
            if (candidate.collider.GetComponentInParent<playerMovement>() != null ||
                candidate.collider.CompareTag("Player") ||
                candidate.collider.CompareTag("EditorZone") ||
                candidate.collider.GetComponentInParent<ZoneTrigger>() != null ||
                IsStorageInteractionVolume(candidate.collider) ||
                candidate.distance >= nearest)
                continue;

            nearest = candidate.distance;
            nearestHit = candidate;
        }
        return !float.IsPositiveInfinity(nearest);
    }

    /// <summary>
    /// Same filtering as the storage cast, but without skipping storage volumes, using a fixed 0.15
    /// radius and the caller's distance.
    /// </summary>
    private bool CastNetAim(Ray ray, float distance,
                            out RaycastHit nearestHit)
    {
        nearestHit = default;
        int count = Physics.SphereCastNonAlloc(
            ray, 0.15f, netAimHits, distance, interactableLayers,
            QueryTriggerInteraction.Collide);
        if (count == netAimHits.Length)
            return false;

        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit candidate = netAimHits[i];
            // Skip the player, editor zones and zone triggers; keep the nearest hit.
            if (candidate.collider.GetComponentInParent<playerMovement>() != null ||
                candidate.collider.CompareTag("Player") ||
                candidate.collider.CompareTag("EditorZone") ||
                candidate.collider.GetComponentInParent<ZoneTrigger>() != null ||
                candidate.distance >= nearest)
                continue;

            nearest = candidate.distance;
            nearestHit = candidate;
        }
        return !float.IsPositiveInfinity(nearest);
    }

    /// <summary>
    /// Casts with the current reach and skips the player. A trigger collider counts only when its
    /// resolved object is a valid shovel target, while solid colliders count regardless. Hits
    /// within 0.001 of the nearest are treated as ties and go to the lower hash of the resolved
    /// object's entity id, so the choice stays stable between frames. For example, hits at 2.0004
    /// and 2.0 tie, and the lower id wins.
    /// </summary>
    private bool CastShovelAim(Ray ray, out RaycastHit best)
    {
        best = default;
        // Same sphere radius as the net aim
        int count = Physics.SphereCastNonAlloc(ray, 0.15f, shovelAimHits,
                                               currentRayDistance, interactableLayers,
                                               QueryTriggerInteraction.Collide);
        bool found = false;
        float nearest = float.PositiveInfinity;
        int nearestId = int.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit c = shovelAimHits[i];
            if (c.collider == null) continue;
            if (c.collider.GetComponentInParent<playerMovement>() != null) continue;
            // Resolves to the gameplay object first, so the shovel validity check and the
            // tie-break both apply to the owning object rather than a child collider.
            GameObject target = ResolveRaycastTarget(c.collider);
            // Trigger colliders count only when they resolve to a valid shovel target.
            if (c.collider.isTrigger && !toolSystem.IsValidToolTarget(ToolSystem.ToolType.Shovel, target))
                continue;
            int id = target.GetEntityId().GetHashCode();
            if (c.distance < nearest - 0.001f ||
                (Mathf.Abs(c.distance - nearest) <= 0.001f && id < nearestId))
            {
                best = c;
                nearest = c.distance;
                nearestId = id;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Builds objectInCenter from the tool's cast, then filters it by reach, NPC state, water
    /// refill, dialogue, the miss grace and terminals, in that order. It then compares the result
    /// with lastHitObject to choose exit, enter or stay.
    /// </summary>
    private void RunRaycastLogic()
    {
        // Only the craft-table outline or stock-item aim is cleared here; lastHitObject and
        // ToolSystem's target are left as they are.
        if (!allowRaycast)
        {
            HideCraftingOutline(lastHitObject);
            return;
        }

        if (raycastCamera == null)
        {
            raycastCamera = Camera.main;
            if (raycastCamera == null)
            {
                HideCraftingOutline(lastHitObject);
                return;
            }
        }

        //From Hammer stuff
        if (toolSystem.currentTool == ToolSystem.ToolType.Hammer
            && toolSystem.isInteractingWithObject
            && toolSystem.collidingObj != null
            && toolSystem.collidingObj.activeInHierarchy
            && toolSystem.collidingObj.CompareTag("BrokenFence"))
            return;
        // While the hammer is working a broken fence, or the shovel is working any active object,
        // the frame ends before the cast. lastHitObject, the miss counter and ToolSystem's target
        // stay frozen until that interaction ends.
        if (toolSystem.currentTool == ToolSystem.ToolType.Shovel
            && toolSystem.isInteractingWithObject
            && toolSystem.collidingObj != null
            && toolSystem.collidingObj.activeInHierarchy)
            return;

        GameObject objectInCenter = null;

        // Screen centre, the same point as width and height times 0.5 used by the other helpers.
        Ray ray = raycastCamera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
        float sphereRadius = 0.15f;
        // Hand casts twice as far; hits beyond the hand reach are filtered below.
        bool handTool = toolSystem.currentTool == ToolSystem.ToolType.Hand;
        // With hand reach 3 the cast goes to 6. The reach check below then drops hits beyond 3,
        // except on record players and storage boxes.
        float castDistance = handTool ? currentRayDistance * 2f : currentRayDistance;

        RaycastHit hit;
        bool didHit;
        // The net and shovel use their own filtered casts; every other tool takes the first sphere
        // hit.
        if (toolSystem.currentTool == ToolSystem.ToolType.Net)
            didHit = CastNetAim(ray, currentRayDistance, out hit);
        else if (toolSystem.currentTool == ToolSystem.ToolType.Shovel)
            didHit = CastShovelAim(ray, out hit);
        else
            didHit = Physics.SphereCast(ray, sphereRadius, out hit, castDistance, interactableLayers, QueryTriggerInteraction.Collide);
        // With the hand, a hit on a storage interaction volume is recast while ignoring such
        // volumes, so whatever lies behind or inside the volume is targeted instead. If nothing
        // else is hit, there is no hit.
        if (didHit && handTool && IsStorageInteractionVolume(hit.collider))
            didHit = CastPastStorageInteractionVolumes(ray, sphereRadius,
                                                       castDistance, out hit);
        RaycastHit boxHit;
        // When the sphere touches a storage box or surface, a thin ray checks what lies exactly
        // under the crosshair. If that ray hits a CardStorageBox, its hit replaces the sphere hit;
        // otherwise the sphere hit stands. For the hand, the thin ray also skips storage volumes.
        if (didHit
            && (hit.collider.GetComponentInParent<CardStorageBox>() != null
                || hit.collider.GetComponentInParent<CardStorageSurface>() != null)
            && (handTool
                ? CastPastStorageInteractionVolumes(ray, 0f, castDistance, out boxHit)
                : Physics.Raycast(ray, out boxHit, castDistance,
                                  interactableLayers,
                                  QueryTriggerInteraction.Collide))
            && boxHit.collider.GetComponentInParent<CardStorageBox>() != null)
            hit = boxHit;
        if (didHit && handTool && hit.distance > currentRayDistance)
        {
            // Allowed hand reach for a hit beyond the base reach, with hand at 3. A record player
            // is allowed 6; a storage box is allowed max(3, min(6, 10)) = 6; anything else stays
            // at 3 and is dropped. With hand at 7, a box would get max(7, min(14, 10)) = 10.
            float allowedDistance = hit.collider.GetComponentInParent<RecordPlayerInteraction>() != null
                ? currentRayDistance * 2f
                : hit.collider.GetComponentInParent<CardStorageBox>() != null
                    ? Mathf.Max(currentRayDistance,
                                Mathf.Min(currentRayDistance * 2f, 10f))
                    : currentRayDistance;
            if (hit.distance > allowedDistance)
                didHit = false;
        }
        if (didHit)
        {
            // Lets an overlapping vine win over a gate before the hit is resolved.
            hit = PreferVineOverGate(ray, hit);
            GameObject candidate = ResolveRaycastTarget(hit.collider);
            // An NPC becomes the target only if it is interactable or is a captain in merchant
            // mode. Otherwise objectInCenter stays null and the frame counts as a miss.
            if (candidate.CompareTag("NPC"))
            {
                // Only interactable NPCs or a captain in merchant mode become the target.
                var npc = candidate.GetComponent<NPCMoveTest>();
                var boatCaptain = candidate.GetComponentInParent<BoatCaptainMovement>();
                if ((npc != null && npc.IsInteractable()) ||
                    (boatCaptain != null && boatCaptain.IsMerchantMode))
                    objectInCenter = candidate;
            }
            else
            {
                objectInCenter = candidate;
            }
        }

        GameObject terminalHit;
        // With the water can, a refill target, when one is found, replaces whatever the cast
        // chose.
        if (toolSystem.currentTool == ToolSystem.ToolType.WaterCan
            && TryGetWaterRefillTarget(out GameObject water))
        {
            objectInCenter = water;
        }

        // A help sign is not targeted while a dialogue is active.
        if (objectInCenter != null && objectInCenter.CompareTag("HelpSign") &&
            DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive)
            objectInCenter = null;

        // The grace starts only when something was targeted before. A craft table skips it and
        // exits on the first empty frame. An early return also skips the terminal check and the
        // stay call for that frame.
        if (objectInCenter == null && lastHitObject != null && !lastHitObject.CompareTag("CraftTable"))
        {
            missFrameCount++;
            if (missFrameCount < MISS_GRACE_FRAMES) return;
        }
        else
        {
            missFrameCount = 0;
        }

        // Runs after the grace, so a terminal within hand reach replaces the tool's choice,
        // including a miss.
        if (TryGetTerminalTarget(out terminalHit))
            objectInCenter = terminalHit;

        if (lastHitObject != null && objectInCenter != lastHitObject)
        {
            // Clear the target before the exit runs so exit handlers don't see it as still aimed.
            GameObject exiting = lastHitObject;
            lastHitObject = null;
            RaycastExit(exiting);
        }

        // After an exit above, lastHitObject is null, so a changed target always reaches
        // RaycastEnter here. An unchanged target goes to RaycastStay below.
        if (objectInCenter != null && objectInCenter != lastHitObject)
        {
            RaycastEnter(objectInCenter);
        }

        if (objectInCenter != null && objectInCenter == lastHitObject)
        {
            RaycastStay(objectInCenter);
        }

        // A null here marks the end of targeting and resets the enter/stay comparison for the next
        // frame.
        lastHitObject = objectInCenter;
    }

    /// <summary>
    /// When showing, every ancestor between a projector and the bug root is activated first so the
    /// projector can render. When hiding, only the projectors and the alert bubble are switched
    /// off, and those ancestors stay active. A null bug, such as a QuickGroundBug-tagged object
    /// with no component, does nothing.
    /// </summary>
    private static void SetBugHighlight(BugReactionLogic bug, bool visible)
    {
        if (bug == null) return;
        foreach (DecalProjector projector in bug.GetComponentsInChildren<DecalProjector>(true))
        {
            if (visible)
                for (Transform parent = projector.transform.parent;
                     parent != null && parent != bug.transform;
                     parent = parent.parent)
                    parent.gameObject.SetActive(true);
            projector.gameObject.SetActive(visible);
        }
        if (bug.AlertBubble != null)
            bug.AlertBubble.SetActive(visible);
    }

    // When the nearest hit is a gate, prefer an active vine whose bounds overlap it,
    // unless another solid collider lies in front of that vine.
    private RaycastHit PreferVineOverGate(Ray ray, RaycastHit nearest)
    {
        // A missing collider, a hit already on a vine, or a hit on anything other than a gate
        // keeps the original hit.
        if (nearest.collider == null) return nearest;
        if (nearest.collider.GetComponentInParent<VineAxeCuttable>() != null) return nearest;
        if (nearest.collider.GetComponentInParent<GateInteract>() == null) return nearest;

        // Recasts with the current reach to see every collider along the path, not just the
        // nearest one.
        int count = Physics.SphereCastNonAlloc(ray, 0.15f, gateVineHits,
            currentRayDistance, interactableLayers,
            QueryTriggerInteraction.Collide);
        // A full buffer may hide hits, so the gate is kept.
        if (count == gateVineHits.Length)
            return nearest;

        // Starts from the gate hit, so returning vine without a match would still give the gate.
        RaycastHit vine = nearest;
        float vineDist = float.PositiveInfinity;
        GateInteract nearestGate = nearest.collider.GetComponentInParent<GateInteract>();

        for (int i = 0; i < count; i++)
        {
            RaycastHit h = gateVineHits[i];
            VineAxeCuttable c = h.collider.GetComponentInParent<VineAxeCuttable>();
            if (c == null || !c.isActiveAndEnabled || h.distance >= vineDist)
                continue;
            // Axis-aligned world bounds, so a vine counts when its box overlaps the gate's box
            // even if the meshes do not touch. The closest such vine wins.
            if (h.collider.bounds.Intersects(nearest.collider.bounds))
            {
                vine = h;
                vineDist = h.distance;
            }
        }

        // No active vine overlaps the gate, so the gate stays selected.
        if (float.IsPositiveInfinity(vineDist))
            return nearest;

        // Any other solid obstacle in front of the vine keeps the gate selected.
        for (int i = 0; i < count; i++)
        {
            // Example: gate at 2.0, overlapping vine at 2.3, and a solid crate at 2.1. The crate
            // is closer than the vine and belongs to neither the vine, the same gate nor the
            // player, so the gate is returned.
            RaycastHit h = gateVineHits[i];
            if (h.distance >= vineDist || h.collider.isTrigger) continue;
            if (h.collider.GetComponentInParent<VineAxeCuttable>() != null) continue;
            // A collider with no gate ancestor gives null, which does not equal the gate, so it
            // still counts as an obstacle.
            if (h.collider.GetComponentInParent<GateInteract>() == nearestGate) continue;
            if (h.collider.GetComponentInParent<playerMovement>() != null) continue;
            return nearest;
        }

        return vine;
    }

    // Resolve a hit collider to the gameplay object it belongs to; colliders often
    // sit on child objects while tags and logic live on an ancestor.
    private GameObject ResolveRaycastTarget(Collider hitCollider)
    {
        // The suitcase currently being unpacked, as provided by the lighting manager, is checked
        // before anything else.
        GameObject unpackTarget = ToolSystem.ResolveUnpackingSuitcaseTarget(
            hitCollider.gameObject,
            lightingManager.Instance != null ? lightingManager.Instance.unPackSuitCase : null);
        if (unpackTarget != null)
            return unpackTarget;

        CardStorageBox discardsBox = hitCollider.GetComponentInParent<CardStorageBox>();
        if (discardsBox != null)
            return discardsBox.gameObject;

        RecordPlayerInteraction record = hitCollider.GetComponentInParent<RecordPlayerInteraction>();
        if (record != null)
            return record.gameObject;

        HQ3WindowInteraction windowLatch = hitCollider.GetComponentInParent<HQ3WindowInteraction>();
        if (windowLatch != null)
            return windowLatch.gameObject;

        CardStorageSurface deskSurface = hitCollider.GetComponentInParent<CardStorageSurface>();
        // Only the centre desk's storage surface resolves to the surface; other surfaces continue
        // down the chain.
        if (HomeEditorManager.IsCenterDeskSurface(deskSurface))
            return deskSurface.gameObject;

        BoatShopStockItem boatShopStockItem = hitCollider.GetComponentInParent<BoatShopStockItem>();
        if (boatShopStockItem != null)
            return boatShopStockItem.gameObject;

        BoatCaptainMovement boatCaptain = hitCollider.GetComponentInParent<BoatCaptainMovement>();
        // A captain resolves here only in merchant mode; otherwise the checks below apply.
        if (boatCaptain != null && boatCaptain.IsMerchantMode)
            return boatCaptain.gameObject;

        // Fixed furniture resolves to the collider's own object, not to an ancestor.
        if (BoatDockFurniture.IsFixedFurniture(hitCollider.gameObject))
            return hitCollider.gameObject;

        TreeStumpRegrowth stump = hitCollider.GetComponentInParent<TreeStumpRegrowth>();
        if (stump != null) return stump.gameObject;

        VineAxeCuttable vine = hitCollider.GetComponentInParent<VineAxeCuttable>();
        if (vine != null) return vine.gameObject;

        GateInteract gate = hitCollider.GetComponentInParent<GateInteract>();
        if (gate != null) return gate.gameObject;

        // Bugs resolve to their BugReactionLogic root.
        BugReactionLogic bug = hitCollider.GetComponentInParent<BugReactionLogic>();
        if (bug != null) return bug.gameObject;

        // Walks from the collider upward. The first object that matches any rule on this step is
        // returned before its parent is tested.
        Transform current = hitCollider.transform;
        while (current != null)
        {
            GameObject o = current.gameObject;

            if (o.CompareTag("CraftTable") || o.CompareTag("LetterTable"))
                return o;

            if (o.GetComponent<breakableLogic>() != null) return o;

            if (o.CompareTag("SleepZone"))
                return o;

            // A camp resolves to its enabled sleep zone collider.
            if (o.CompareTag("Camp"))
            {
                // A camp resolves to an enabled SleepZone-tagged collider among its children. With
                // none, the walk carries on to the camp's parent.
                foreach (Collider campCollider in o.GetComponentsInChildren<Collider>())
                {
                    if (campCollider.enabled && campCollider.CompareTag("SleepZone"))
                        return campCollider.gameObject;
                }
            }

            if (o.CompareTag("WaterPoint")) return o;
            if (o.GetComponent<TreeAppleDrop>() != null) return o;
            if (o.CompareTag("EmptyHole-Interactive") || o.CompareTag("Water-Dirt-Interactive")) return o;
            if (o.CompareTag("BrokenFence")) return o;
            // With the shovel held, any ancestor that ToolSystem accepts as a shovel target is
            // returned.
            if (toolSystem != null && toolSystem.currentTool == ToolSystem.ToolType.Shovel &&
                toolSystem.IsValidToolTarget(ToolSystem.ToolType.Shovel, o)) return o;
            if (IsPickupOrTutorialTarget(o) || o.GetComponent<PlotFinalSetupLogic>() != null ||
                o.CompareTag("FarmConstructionRow") ||
                o.CompareTag("Farm4SalePlot")) return o;

            current = current.parent;
        }
        // Nothing matched on the way up, so the top-level object is the target.
        return hitCollider.transform.root.gameObject;
    }

    private bool IsPickupOrTutorialTarget(GameObject obj)
    {
        // NPC is in this list, so an NPC's child collider resolves to its NPC-tagged ancestor.
        return obj.CompareTag("NPC") ||
               obj.CompareTag("PickUp") ||
               obj.CompareTag("BoatItem") ||
               obj.CompareTag("CabinItem") ||
               obj.CompareTag("TrashItem") ||
               obj.CompareTag("Pots") ||
               obj.CompareTag("PickUp-SuitCase") ||
               obj.CompareTag("PickUp-SuitCaseItem") ||
               obj.CompareTag("PickUp-SuitCaseCam") ||
               obj.CompareTag("PickUp-FieldGuide") ||
               obj.CompareTag("PickUp-SuitCaseRadio") ||
               obj.CompareTag("PickUp-SuitCaseMap");
    }

    /// <summary>
    /// Dispatches on components first, then on tags in an else-if chain. Most branches make the
    /// object ToolSystem's target and switch on its first child as the highlight. The two terminal
    /// tags are checked after the chain, so they run in addition to whichever branch matched.
    /// </summary>
    private void RaycastEnter(GameObject obj)
    {
        // Seed planting presentations are told they are aimed before any early return, even for
        // fixed furniture.
        if (obj.TryGetComponent(out SeedPlantingPresentation planting))
            planting.SetAimed(true);
        if (BoatDockFurniture.IsFixedFurniture(obj))
            return;

        BoatShopStockItem boatShopStockItem = obj.GetComponent<BoatShopStockItem>();
        if (boatShopStockItem != null)
        {
            boatShopStockItem.SetAimed(true);
            toolSystem.collidingObj = obj;
            return;
        }

        string objTag = obj.tag;

        // A water point becomes the target only with the water can. With another tool it falls
        // through to the later tag checks and ends up in HandleToolEnter.
        if (obj.CompareTag("WaterPoint") && toolSystem.currentTool == ToolSystem.ToolType.WaterCan)
        {
            toolSystem.collidingObj = obj;
            toolSystem.ShowWaterRefillWidget();
            return;
        }

        // Bugs are highlighted and targeted only while the net is held.
        BugReactionLogic bug = obj.GetComponent<BugReactionLogic>();
        // Without the net, the highlight is turned off and the object stops being ToolSystem's
        // target if it was one.
        if (bug != null || objTag == "QuickGroundBug")
        {
            bool catchable = toolSystem.currentTool == ToolSystem.ToolType.Net;
            SetBugHighlight(bug, catchable);
            if (catchable)
                toolSystem.collidingObj = obj;
            else if (toolSystem.collidingObj == obj)
                toolSystem.collidingObj = null;
            return;
        }

        // A merchant captain becomes the target along with its NPC logic. A plain NPC must have an
        // NPCMoveTest that is interactable; then the talk flag is set and the compass locator is
        // hidden.
        if (objTag == "NPC")
        {
            BoatCaptainMovement boatCaptain = obj.GetComponentInParent<BoatCaptainMovement>();
            if (boatCaptain != null && boatCaptain.IsMerchantMode)
            {
                toolSystem.collidingObj = obj;
                toolSystem.currentNPC = obj.GetComponent<NPCSharedLogic>();
                return;
            }

            NPCMoveTest npcMove = obj.GetComponentInParent<NPCMoveTest>();
            if (npcMove == null) { return; }

            // An NPC that is not interactable is not targeted.
            if (!npcMove.IsInteractable()) { return; }

            toolSystem.collidingObj = obj;
            toolSystem.isTalkingToNPC = true;
            NPCCompassBar.Instance.NPCLocatorHide();
        }
        else if (obj.CompareTag("PickUp-SuitCase") || obj.CompareTag("PickUp-SuitCaseItem")
                 || obj.CompareTag("PickUp-SuitCaseCam") || obj.CompareTag("PickUp-FieldGuide")
                 || obj.CompareTag("PickUp-SuitCaseRadio") || obj.CompareTag("PickUp-SuitCaseMap"))
        {
            HandleSuitCaseTutorialUnPack(obj);
        }
        else if (obj.CompareTag("Farm4SalePlot"))
        {
            ToolSystem.Instance.collidingObj = obj;
            Collider farmCol = obj.GetComponent<Collider>();
            if (farmCol != null)
                FarmToolSystem.Instance.FarmRayEnter(obj, farmCol);
        }
        else if (obj.CompareTag("FarmConstructionRow") || obj.CompareTag("FarmConstructionPot") ||
                 obj.CompareTag("FarmConstructionBed") || obj.CompareTag("FarmFinalRow") ||
                 obj.CompareTag("FarmFinalPot") || obj.CompareTag("FarmFinalBed"))
        {
            // With the water can, a plot carrying PlotFinalSetupLogic only notifies ToolSystem.
            // Any tool other than the hand leaves every farm object untargeted.
            ToolSystem ts = ToolSystem.Instance;
            if (ts.currentTool == ToolSystem.ToolType.WaterCan &&
                obj.GetComponent<PlotFinalSetupLogic>() != null)
            {
                ts.OnRaycastTriggerEnter(obj);
                return;
            }

            if (ts.currentTool != ToolSystem.ToolType.Hand)
                return;

            ts.collidingObj = obj;
            Collider farmCol = obj.GetComponent<Collider>();
            if (farmCol != null)
                FarmToolSystem.Instance.FarmRayEnter(obj, farmCol);
            // The highlight of a bug on the same object is cleared, since the hand cannot catch
            // it.
            SetBugHighlight(obj.GetComponent<BugReactionLogic>(), false);
        }
        else if (objTag == "SleepZone")
        {
            ToolSystem ts = ToolSystem.Instance;
            ts.collidingObj = obj;
            ts.OnRaycastTriggerEnter(obj);
            ts.showOutline();
            SleepManager.Instance?.BindSleepTarget(obj);
        }
        else if (objTag == "BBQFire")
        {
            ToolSystem ts = ToolSystem.Instance;
            // Re-entering the BBQ that is already the target does nothing, so the camera and timer
            // are not set up twice.
            if (ts.collidingObj == obj) return;
            ts.collidingObj = obj;
            ts.assignCollisionCam(obj.GetComponent<Collider>());
            ActionMapManager.Instance.UseToolMapActive();
            if (obj.transform.childCount > 0) obj.transform.GetChild(0).gameObject.SetActive(true);
            BBQSlider bbqSlider = obj.GetComponent<BBQSlider>();
            if (bbqSlider != null && bbqSlider.BBQTimer != null) bbqSlider.BBQTimer.SetActive(true);
        }
        else if (objTag == "CraftTable")
        {
            ToolSystem ts = ToolSystem.Instance;
            ts.collidingObj = obj;
            // Tells ToolSystem which kind of table is in use before the collision camera is
            // assigned.
            ts.currentUseState = ToolSystem.ToolUsageState.CraftTable;
            ts.assignCollisionCam(obj.GetComponent<Collider>());
            if (obj.transform.childCount > 0) obj.transform.GetChild(0).gameObject.SetActive(true);
            ActionMapManager.Instance.UseToolMapActive();
        }
        else if (objTag == "LetterTable")
        {
            ToolSystem ts = ToolSystem.Instance;
            ts.collidingObj = obj;
            ts.currentUseState = ToolSystem.ToolUsageState.LetterTable;
            ts.assignCollisionCam(obj.GetComponent<Collider>());
            if (obj.transform.childCount > 0) obj.transform.GetChild(0).gameObject.SetActive(true);
            ActionMapManager.Instance.UseToolMapActive();
        }
        else if (objTag == "MailBox")
        {
            // Set the mailbox as the target and show its outline.
            ToolSystem.Instance.collidingObj = obj;
            if (obj.transform.childCount > 0) obj.transform.GetChild(0).gameObject.SetActive(true);
            ActionMapManager.Instance.UseToolMapActive();
        }
        else if (objTag == "HelpSign")
        {
            // No sign is opened while a dialogue runs.
            if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive)
                return;

            HelpSign helpSign = obj.GetComponent<HelpSign>();
            if (helpSign != null)
            {
                // Hide the held card while the sign is shown.
                TestingHand.Instance?.SetSignHeldCardHidden(true);

                // Sign id 13 shows the help sign; every other id shows the location note with the
                // full location sign and raises the dialogue HUD.
                if (helpSign.signId == 13)
                {
                    helpSign.ShowHelpSign();
                }
                else
                {
                    DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.LocationSign);
                    helpSign.ShowFullLocationSign();
                    DialogueManager.Instance.DialogHUDAnimator.SetBool("show", true);
                }
            }
        }
        else
        {
            // All remaining tags go through the per-tool rules. An Editor-Bush additionally gets
            // its highlight child switched on.
            HandleToolEnter(obj);

            if (obj.CompareTag("Editor-Bush"))
            {
                if (obj.transform.childCount > 0)
                    obj.transform.GetChild(0).gameObject.SetActive(true);
            }
        }

        // Checked outside the else-if chain, so a terminal becomes the target whatever branch ran
        // above.
        if (obj.CompareTag("HQUpgradeTerminal"))
        {
            ToolSystem.Instance.collidingObj = obj;
            if (obj.transform.childCount > 0)
                obj.transform.GetChild(0).gameObject.SetActive(true);
        }

        if (obj.CompareTag("DockUpgradeTerminal"))
        {
            ToolSystem.Instance.collidingObj = obj;
            var targetDock = obj.GetComponent<DockUpgradeTerminal>();
            if (targetDock != null)
                targetDock.SetAlertsInRange(true);
        }
    }

    /// <summary>
    /// Runs every frame the same object stays targeted. Most tags return at once, so only seed
    /// presentations, stock items and signs with id 13 do per-frame work here.
    /// </summary>
    private void RaycastStay(GameObject obj)
    {
        if (obj.TryGetComponent(out SeedPlantingPresentation planting))
            planting.SetAimed(true);
        if (BoatDockFurniture.IsFixedFurniture(obj))
            return;

        // Stock items are re-marked as aimed each frame.
        if (obj.TryGetComponent(out BoatShopStockItem boatShopStockItem))
        {
            boatShopStockItem.SetAimed(true);
            return;
        }

        if (obj.CompareTag("WaterPoint"))
            return;

        string objTag = obj.tag;

        if (objTag == "Farm4SalePlot")
            return;

        if (objTag == "SleepZone")
            return;

        if (objTag == "BBQFire")
            return;

        if (objTag == "MailBox")
            return;

        // The help sign's controls come on while it is read from the walking controls, so not over
        // an open view or hand, and again once such a view or hand is closed in front of it.
        if (objTag == "HelpSign" && obj.GetComponent<HelpSign>()?.signId == 13 &&
            ActionMapManager.Instance.actionMap1Name == "UseToolMap")
            ActionMapManager.Instance.SignMapActive();

        // Objects that get past every early return reach the per-tool stay hook.
        HandleToolStay(obj);
    }

    /// <summary>
    /// Mirrors RaycastEnter. Farm targets are released first, then the handling is chosen by
    /// component and tag. Tags without a branch fall through to a plain ToolSystem exit at the end.
    /// </summary>
    private void RaycastExit(GameObject obj)
    {
        if (obj.TryGetComponent(out SeedPlantingPresentation planting))
            planting.SetAimed(false);
        if (BoatDockFurniture.IsFixedFurniture(obj))
            return;

        if (obj.TryGetComponent(out BoatShopStockItem boatShopStockItem))
        {
            boatShopStockItem.SetAimed(false);
            if (toolSystem.collidingObj == obj)
                toolSystem.collidingObj = null;
            return;
        }

        // FarmToolSystem is released for any object it holds, before the tag checks.
        if (FarmToolSystem.Instance != null &&
            FarmToolSystem.Instance.collidingObj == obj)
            FarmToolSystem.Instance.FarmRayExit();

        string objTag = obj.tag;

        // A water point is released only if it is the current target, and no other exit work runs.
        if (obj.CompareTag("WaterPoint"))
        {
            if (ToolSystem.Instance.collidingObj == obj)
                ToolSystem.Instance.collidingObj = null;
            Debug.Log("Exited WaterPoint");
            return;
        }

        // Bugs: clear the highlight and release the target.
        BugReactionLogic bug = obj.GetComponent<BugReactionLogic>();
        if (bug != null || objTag == "QuickGroundBug")
        {
            SetBugHighlight(bug, false);
            if (ToolSystem.Instance != null &&
                ToolSystem.Instance.collidingObj == obj)
                ToolSystem.Instance.collidingObj = null;
            return;
        }

        // The use state is reset only when the mailbox is the current target, while the ToolSystem
        // exit notice is sent in every case.
        if (objTag == "MailBox")
        {
            // Hide the outline and release the mailbox if it was the current target.
            if (obj.transform.childCount > 0)
                obj.transform.GetChild(0).gameObject.SetActive(false);
            ToolSystem mailTs = ToolSystem.Instance;
            if (mailTs.collidingObj == obj)
            {
                mailTs.collidingObj = null;
                mailTs.isInteractingWithObject = false;
                mailTs.currentUseState = ToolSystem.ToolUsageState.None;
            }
            ToolSystem.Instance.OnRaycastTriggerExit(obj);
            return;
        }
        else if (obj.CompareTag("Editor-Bush"))
        {
            if (obj.transform.childCount > 0)
                obj.transform.GetChild(0).gameObject.SetActive(false);
            return;
        }
        else if (objTag == "NPC")
        {
            // The NPC target and dialogue visual are cleared only if this NPC is the current
            // target.
            if (obj.GetComponentInParent<NPCMoveTest>() != null ||
                obj.GetComponentInParent<BoatCaptainMovement>() != null)
            {
                if (ToolSystem.Instance.collidingObj == obj)
                {
                    ToolSystem.Instance.collidingObj = null;
                    ToolSystem.Instance.isTalkingToNPC = false;
                    DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.None);
                }
            }
            return;
        }
        else if (objTag == "HelpSign")
        {
            Debug.Log("GOTTEM 2");
            // The HUD is hidden only while no dialogue is running, so a conversation that replaced
            // the sign keeps its visuals.
            if (MapManager.Instance != null)
                MapManager.Instance.isHelpMenuActive = false;
            if (DialogueManager.Instance != null && !DialogueManager.Instance.IsDialogueActive)
            {
                DialogueManager.Instance.ShowDialogVisual(DialogueManager.DialogVisualType.None);

                DialogueManager.Instance.DialogHUDAnimator.SetBool("show", false);
            }
            TestingHand.Instance?.SetSignHeldCardHidden(false);
            // Goes back to the default map only while the sign map set in RaycastStay is still
            // active.
            if (obj.TryGetComponent(out HelpSign helpSign) && helpSign.signId == 13 && ActionMapManager.Instance.actionMap1Name == "SignMap")
                ActionMapManager.Instance.EnableDefaultMap();
            return;
        }
        else if (objTag == "CraftTable")
        {
            if (obj.transform.childCount > 0)
                obj.transform.GetChild(0).gameObject.SetActive(false);
            ToolSystem.Instance.OnRaycastTriggerExit(obj);
            return;
        }
        else if (obj.CompareTag("LetterTable"))
        {
            if (obj.transform.childCount > 0)
                obj.transform.GetChild(0).gameObject.SetActive(false);
            ToolSystem letterTs = ToolSystem.Instance;
            if (letterTs.collidingObj == obj)
            {
                letterTs.collidingObj = null;
                letterTs.isInteractingWithObject = false;
                letterTs.currentUseState = ToolSystem.ToolUsageState.None;
            }
            ToolSystem.Instance.OnRaycastTriggerExit(obj);
            return;
        }
        else if (objTag == "SleepZone")
        {
            ToolSystem ts = ToolSystem.Instance;
            ts.OnRaycastTriggerExit(obj);
            if (ts.collidingObj == obj)
            {
                ts.collidingObj = null;
                ts.isInteractingWithObject = false;
            }
            return;
        }
        else if (obj.CompareTag("Farm4SalePlot") ||
                 obj.CompareTag("FarmConstructionRow") || obj.CompareTag("FarmConstructionPot") ||
                 obj.CompareTag("FarmConstructionBed") || obj.CompareTag("FarmFinalRow"))
        {
            // For these farm tags the target is cleared without checking which object it is, the
            // open hand is closed and the default map is restored.
            ToolSystem ts = ToolSystem.Instance;
            ts.collidingObj = null;
            ts.isInteractingWithObject = false;
            CardManager.Instance.CloseCurrentHand();
            ActionMapManager.Instance.EnableDefaultMap();
            if (obj.CompareTag("FarmConstructionRow") || obj.CompareTag("FarmConstructionPot") ||
                obj.CompareTag("FarmConstructionBed") || obj.CompareTag("FarmFinalRow"))
            {
                if (obj.transform.childCount > 0)
                    obj.transform.GetChild(0).gameObject.SetActive(false);
            }
            return;
        }
        else if (objTag == "BBQFire")
        {
            if (obj.transform.childCount > 0) obj.transform.GetChild(0).gameObject.SetActive(false);
            return;
        }
        else if (objTag == "BrokenFence")
        {
            ToolSystem hammerTS = ToolSystem.Instance;
            // While the hammer is working this exact fence, the exit is ignored and the fence
            // stays the target.
            if (hammerTS != null &&
                hammerTS.currentTool == ToolSystem.ToolType.Hammer &&
                hammerTS.isInteractingWithObject &&
                hammerTS.collidingObj == obj)
                return;

            if (obj.transform.childCount > 0) obj.transform.GetChild(0).gameObject.SetActive(false);
            // Cleared here because HandleToolEnter can call this exit directly, outside
            // RunRaycastLogic's own bookkeeping.
            if (lastHitObject == obj) lastHitObject = null;
            if (hammerTS != null && hammerTS.collidingObj == obj)
            {
                hammerTS.hideCameraAndUI();
                hammerTS.OnRaycastTriggerExit(obj);
            }
            return;
        }
        else if (obj.CompareTag("HQUpgradeTerminal"))
        {
            // The close call for the chest runs only when the terminal has a highlight child to
            // hide.
            if (obj.transform.childCount > 0)
            {
                obj.transform.GetChild(0).gameObject.SetActive(false);

                if (ToolSystem.Instance.HQTerminal != null)
                    CardenSfx.CloseTerminalChest(ToolSystem.Instance.HQTerminal);
            }
            return;
        }
        else if (obj.CompareTag("DockUpgradeTerminal"))
        {
            // Dock alerts are turned off before the highlight child is hidden.
            var targetDock = obj.GetComponent<DockUpgradeTerminal>();
            if (targetDock != null)
                targetDock.SetAlertsInRange(false);

            if (obj.transform.childCount > 0)
            {
                obj.transform.GetChild(0).gameObject.SetActive(false);

                if (ToolSystem.Instance.DockTerminal != null)
                    CardenSfx.CloseTerminalChest(ToolSystem.Instance.DockTerminal);
            }
            return;
        }

        // Any tag without a branch above gets only the ToolSystem exit notice.
        ToolSystem.Instance.OnRaycastTriggerExit(obj);
    }


    /// <summary>
    /// Uses ToolSystem.Instance rather than the cached field. The hammer targets only broken fences
    /// and exits a previous target that is not one. For other tools, the pickaxe and seed check tag
    /// lists and the rest ask IsValidToolTarget. Tools not listed, such as the slingshot, are never
    /// handled and only send an exit notice.
    /// </summary>
    private void HandleToolEnter(GameObject obj)
    {
        ToolSystem toolSystem = ToolSystem.Instance;
        string objTag = obj.tag;

        if (toolSystem.currentTool == ToolSystem.ToolType.Hammer)
        {
            var brokenFence = obj.GetComponent<breakableLogic>();
            if (brokenFence != null && obj.CompareTag("BrokenFence"))
            {
                // Setup runs once per fence, so a repeated enter on the current fence does not
                // reassign the camera.
                if (toolSystem.collidingObj != obj)
                {
                    toolSystem.OnRaycastTriggerEnter(obj);
                    toolSystem.collidingObj = obj;
                    toolSystem.showOutline();
                    toolSystem.assignCollisionCam(obj.GetComponent<Collider>());
                    if (obj.transform.childCount > 0)
                        obj.transform.GetChild(0).gameObject.SetActive(true);
                }
                return;
            }

            if (toolSystem.collidingObj == obj) { RaycastExit(obj); }
            return;
        }

        bool shouldHandle =
            (toolSystem.currentTool == ToolSystem.ToolType.Axe &&
            toolSystem.IsValidToolTarget(ToolSystem.ToolType.Axe, obj)) ||
            (toolSystem.currentTool == ToolSystem.ToolType.PickAxe &&
            toolSystem.interactivePickAxeTags.Contains(objTag)) ||
            (toolSystem.currentTool == ToolSystem.ToolType.Shovel &&
            toolSystem.IsValidToolTarget(ToolSystem.ToolType.Shovel, obj)) ||
            (toolSystem.currentTool == ToolSystem.ToolType.Hand &&
            toolSystem.IsValidToolTarget(ToolSystem.ToolType.Hand, obj)) ||
            (toolSystem.currentTool == ToolSystem.ToolType.WaterCan &&
            toolSystem.IsValidToolTarget(ToolSystem.ToolType.WaterCan, obj)) ||
            (toolSystem.currentTool == ToolSystem.ToolType.Seed &&
            toolSystem.interactiveSeedTags.Contains(objTag)) ||
            (toolSystem.currentTool == ToolSystem.ToolType.Net &&
            toolSystem.IsValidToolTarget(ToolSystem.ToolType.Net, obj));

        if (shouldHandle)
        {
            toolSystem.OnRaycastTriggerEnter(obj);
            toolSystem.collidingObj = obj;
            toolSystem.showOutline();
            if (obj.transform.childCount > 0)
                obj.transform.GetChild(0).gameObject.SetActive(true);
        }
        else
        {
            toolSystem.OnRaycastTriggerExit(obj);
        }
    }

    /// <summary>
    /// Clears the target without running RaycastExit, so ToolSystem's target is left as it is. It
    /// also turns raycasts back on, and the next frame enters whatever is under the crosshair
    /// afresh.
    /// </summary>
    public void ResetToolTarget()
    {
        if (lastHitObject != null && lastHitObject.TryGetComponent(out SeedPlantingPresentation planting))
            planting.SetAimed(false);
        HideCraftingOutline(lastHitObject);
        if (lastHitObject != null) SetBugHighlight(lastHitObject.GetComponent<BugReactionLogic>(), false);
        lastHitObject = null;
        missFrameCount = 0;
        allowRaycast = true;
    }

    // Drops a help-sign target when a conversation opens over it and restores the held card.
    public void DismissSignForConversation()
    {
        // Clearing lastHitObject directly skips the sign's exit handling, so no map switch or HUD
        // hiding runs here.
        if (lastHitObject != null && lastHitObject.CompareTag("HelpSign"))
        {
            lastHitObject = null;
            missFrameCount = 0;
        }
        TestingHand.Instance?.SetSignHeldCardHidden(false);
    }

    /// <summary>
    /// Static and null-safe, so callers can pass lastHitObject when it may be null. It only clears
    /// stock-item aim and a craft table's first child.
    /// </summary>
    public static void HideCraftingOutline(GameObject target)
    {
        if (target != null && target.GetComponent<BoatShopStockItem>() is BoatShopStockItem boatShopStockItem)
            boatShopStockItem.SetAimed(false);

        if (target != null && target.CompareTag("CraftTable") && target.transform.childCount > 0)
        {
            target.transform.GetChild(0).gameObject.SetActive(false);
        }
    }

    void OnDisable()
    {
        // The slot is released only when the whole object went inactive. Disabling just the
        // component keeps it cached, and the getter keeps returning it while the object stays
        // active.
        if (instance == this && !gameObject.activeInHierarchy)
            instance = null;

        // Restore the held card and clear the current target.
        TestingHand.Instance?.SetSignHeldCardHidden(false);
        HideCraftingOutline(lastHitObject);
        lastHitObject = null;
        missFrameCount = 0;
    }


    private void HandleToolStay(GameObject obj)
    {
    }

    /// <summary>
    /// With the pickaxe at 5, currentRayDistance becomes 5 for this frame. A tool type not listed,
    /// including a value added later, uses defaultRayDistance.
    /// </summary>
    private void UpdateRayDistance()
    {
        switch (toolSystem.currentTool)
        {
            case ToolSystem.ToolType.Axe:
                currentRayDistance = toolDistances.axe;
                break;
            case ToolSystem.ToolType.PickAxe:
                currentRayDistance = toolDistances.pickAxe;
                break;
            case ToolSystem.ToolType.Shovel:
                currentRayDistance = toolDistances.shovel;
                break;
            case ToolSystem.ToolType.Hand:
                currentRayDistance = toolDistances.hand;
                break;
            case ToolSystem.ToolType.SlingShot:
                currentRayDistance = toolDistances.slingshot;
                break;
            case ToolSystem.ToolType.FishingRod:
                currentRayDistance = toolDistances.fishingRod;
                break;
            case ToolSystem.ToolType.WaterCan:
                currentRayDistance = toolDistances.waterCan;
                break;
            case ToolSystem.ToolType.Seed:
                currentRayDistance = toolDistances.seed;
                break;
            case ToolSystem.ToolType.Net:
                currentRayDistance = toolDistances.net;
                break;
            case ToolSystem.ToolType.Hammer:
                currentRayDistance = toolDistances.hammer;
                break;
            default:
                currentRayDistance = defaultRayDistance;
                break;
        }
    }

    public void HandleSuitCaseTutorialUnPack(GameObject obj)
    {
    }

    #region Public methods (e.g. simulation)
    /// <summary>
    /// Invoke a simulated raycast enter event as if the object had been hit.
    /// </summary>
    public void SimulateRaycastEnter(GameObject obj)
    {
        // lastHitObject is set after the enter, so the next real frame treats the object as the
        // current target and either stays on it or exits it, with the miss grace applying.
        RaycastEnter(obj);
        lastHitObject = obj;
    }

    /// <summary>
    /// Invoke a simulated raycast exit event as if the object is no longer hit.
    /// </summary>
    public void SimulateRaycastExit(GameObject obj)
    {
        // lastHitObject is cleared after the exit, so a later real hit on the same object runs a
        // fresh enter.
        RaycastExit(obj);
        lastHitObject = null;
    }
    #endregion

    #region Debugging

    /// <summary>
    /// Draws 11 spheres evenly along the current reach: with reach 3 they sit 0.3 apart from the
    /// ray origin. They are green while a target is held and red otherwise. Before the first owned
    /// Update the reach is 0, so all the spheres sit at the origin.
    /// </summary>
    void OnDrawGizmos()
    {
        Camera cam = raycastCamera != null ? raycastCamera : Camera.main;
        if (cam == null)
            return;

        Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
        Gizmos.color = lastHitObject != null ? Color.green : Color.red;

        // Visualize the SphereCast path
        float sphereRadius = 0.15f;
        int steps = 10;
        for (int i = 0; i <= steps; i++)
        {
            float dist = (currentRayDistance / steps) * i;
            Gizmos.DrawWireSphere(ray.origin + ray.direction * dist, sphereRadius);
        }

        // Draw final endpoint
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(ray.origin + ray.direction * currentRayDistance, sphereRadius);

        // Draw line to the hit target
        if (lastHitObject != null)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(cam.transform.position, lastHitObject.transform.position);
            Gizmos.DrawWireSphere(lastHitObject.transform.position, 0.3f);
        }
    }
    #endregion
}
