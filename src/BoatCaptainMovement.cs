/*
 * Animates a boat captain NPC in two modes. Outside merchant mode, Start launches a coroutine that
 * randomly alternates the Idle and Fishing animator bools. That cycle pauses while he waves,
 * celebrates, holds the tutorial helm pose or a departure preview runs, and a separate coroutine
 * pulses Blink throughout. SetMerchantMode swaps in a merchant controller loaded from Resources
 * and records his home spot and rotation in the boat's local space. Update then walks him between
 * deck spots, greets nearby players and, during his boat introduction, walks toward the boarding
 * player. LateUpdate re-seats his foot sprites on the deck unless the helm pose is active.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Drives the boat captain's idle/fishing animation states and blinking.
///
/// The boolean names used to drive the animator MUST match the Parameters
/// defined on the BoatCaptain Animator controller exactly. If you rename a
/// parameter in the controller asset, update it here too.
/// </summary>
public class BoatCaptainMovement : MonoBehaviour
{
    /// <summary>
    /// Start and SetMerchantMode fill this from children when it is left unassigned.
    /// </summary>
    [Header("Animator")]
    [SerializeField] public Animator animator;

    /// <summary>
    /// Each blink waits a random 2.5 to 6 seconds by default, then holds Blink true for
    /// blinkDuration.
    /// </summary>
    [Header("Blink Settings")]
    [SerializeField] private float blinkMinDelay = 2.5f;
    [SerializeField] private float blinkMaxDelay = 6f;
    [SerializeField] private float blinkDuration = 0.15f;

    [Header("Idle / Fishing Settings")]
    [SerializeField] private float stateMinDuration = 4f;
    [SerializeField] private float stateMaxDuration = 8f;
    /// <summary>
    /// Compared against Random.value, so with 0.7 about seven picks in ten set Idle and the rest
    /// set Fishing.
    /// </summary>
    [Range(0f, 1f)]
    [SerializeField] private float idleWeight = 0.7f; // 0..1 chance for Idle, else Fishing

    [Header("Approach State")]
    [SerializeField] private bool isApproachable = false;

    [Header("Lower-deck merchant routine")]
    [SerializeField, Min(0.1f)] private float walkingSpeed = 2;
    /// <summary>
    /// Rest time between merchant walks is drawn between these bounds after each walk ends.
    /// </summary>
    [SerializeField, Min(1f)] private float merchantWaitMin = 8;
    [SerializeField, Min(1f)] private float merchantWaitMax = 16;
    /// <summary>
    /// World distance from the player below which the merchant stops and waves.
    /// </summary>
    [SerializeField, Min(1f)] private float greetingDistance = 4.5f;

    /// <summary>
    /// Handle to the running StateRoutine, or null; checked before starting another so only one
    /// cycle runs.
    /// </summary>
    private Coroutine stateRoutine;
    /// <summary>
    /// Captured on the first entry to merchant mode and restored when merchant mode is left.
    /// </summary>
    private RuntimeAnimatorController originalController;
    /// <summary>
    /// The transform whose local space holds deckHome and destination, so walks follow the moving
    /// boat.
    /// </summary>
    private Transform boat;
    /// <summary>
    /// Home spot in boat-local space; GroundFeetOnDeck shifts its y to keep it level with the deck.
    /// </summary>
    private Vector3 deckHome;
    private Quaternion homeRotation;
    /// <summary>
    /// Boat-local target of the current merchant walk.
    /// </summary>
    private Vector3 destination;
    /// <summary>
    /// Seconds left before the next walk; counted down only while not walking or greeting.
    /// </summary>
    private float merchantWait;
    private bool walking;
    /// <summary>
    /// True only when the starboard corner (index 3) was picked, so he fishes on arrival there.
    /// </summary>
    private bool fishOnArrival;
    private bool greeting;
    /// <summary>
    /// Set by CelebrateSuccessfulPurchase and consumed by Update once no dialogue or menu is open.
    /// </summary>
    private bool purchaseCelebrationPending;
    /// <summary>
    /// Shown only while the merchant animation is fishing; stays null if the child path is absent.
    /// </summary>
    private Transform fishingRod;
    /// <summary>
    /// Ensures home position, rotation and controller are captured once, so later entries keep the
    /// first home.
    /// </summary>
    private bool deckHomeCaptured;
    /// <summary>
    /// Non-null while the helm pose owns the arms; StateRoutine and SetApproachable defer to it.
    /// </summary>
    private BoatCaptainHelmPose tutorialHelmPose;
    /// <summary>
    /// Foot sprites and deck colliders cached for measuredBoat and rebuilt when the grounding
    /// parent changes.
    /// </summary>
    private SpriteRenderer[] deckFeet;
    private Collider[] deckSupports;
    private Transform measuredBoat;

    public static BoatCaptainMovement Instance { get; private set; } // Static instance for external access

    public bool IsMerchantMode { get; private set; } // Flag to indicate if the captain is in deck-walking merchant mode

    public void CelebrateSuccessfulPurchase() => purchaseCelebrationPending = true;

    public bool IsAtTutorialHelm => tutorialHelmPose != null;
    /// <summary>
    /// Looked up on every call; false when no NPCSharedLogic is attached.
    /// </summary>
    private bool IsCelebrating => GetComponent<NPCSharedLogic>()?.IsCelebrating == true;

    /// <summary>
    /// Runs after the animator has updated, so the helm arm pose and the deck grounding override
    /// animated positions for this frame.
    /// </summary>
    private void LateUpdate()
    {
        if (IsCelebrating)
            return;

        tutorialHelmPose?.ApplyArms(Time.time);
        if (!IsAtTutorialHelm)
            GroundFeetOnDeck();
    }

    // Lifts or lowers the captain so the lowest point of his foot sprites rests on the
    // nearest upward-facing deck collider below them.
    public bool GroundFeetOnDeck()
    {
        // Uses the boat found in merchant mode, otherwise the direct parent; without either
        // nothing can be measured.
        Transform group = boat != null ? boat : transform.parent;
        if (group == null)
            return false;

        // Rebuilding only on a parent change keeps the child searches out of the per-frame path.
        if (measuredBoat != group || deckFeet == null)
        {
            measuredBoat = group;
            // Inactive colliders are cached too; activity is checked again on each raycast.
            deckSupports = group.GetComponentsInChildren<Collider>(true);
            var feet = new System.Collections.Generic.List<SpriteRenderer>();
            // Foot sprites are found by the ordinal name prefix "Foot-".
            foreach (SpriteRenderer candidate in GetComponentsInChildren<SpriteRenderer>(true))
                if (candidate.name.StartsWith("Foot-", System.StringComparison.Ordinal))
                    feet.Add(candidate);
            deckFeet = feet.ToArray();
        }

        // Heights are measured along the boat's up axis, so a tilted boat is handled the same as a
        // level one.
        Vector3 axis = group.up;
        Vector3 absAxis = new(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
        float lift = float.NegativeInfinity;
        foreach (SpriteRenderer foot in deckFeet)
        {
            if (foot == null || !foot.enabled || !foot.gameObject.activeInHierarchy)
                continue;
            Bounds bounds = foot.bounds;
            // Dotting extents with the absolute axis gives the box's half-height along that axis,
            // e.g. axis (0,1,0) and extents (0.1,0.2,0.1) give 0.2, putting feet at the bottom of
            // the bounds.
            Vector3 feet = bounds.center - axis * Vector3.Dot(bounds.extents, absAxis);
            // Starting 0.75 above the foot and casting 1.5 down finds surfaces from 0.75 above to
            // 0.75 below it.
            var ray = new Ray(feet + axis * 0.75f, -axis);
            float nearest = float.PositiveInfinity, along = 0f;
            foreach (Collider support in deckSupports)
            {
                // Skips triggers, the captain's own colliders, inactive ones, misses and surfaces
                // tilted more than about 26 degrees (normal dot below 0.9).
                if (support == null || !support.enabled || support.isTrigger
                    || support.transform.IsChildOf(transform)
                    || !support.gameObject.activeInHierarchy
                    || !support.Raycast(ray, out RaycastHit hit, 1.5f)
                    || Vector3.Dot(hit.normal, axis) < 0.9f)
                    continue;

                // Signed height: positive means the deck surface is above the foot's bottom, so
                // the captain must rise.
                float height = Vector3.Dot(hit.point - feet, axis);
                // Keeps the hit closest to this foot and ignores anything more than 0.65 away.
                if (Mathf.Abs(height) >= nearest || Mathf.Abs(height) > 0.65f)
                    continue;
                nearest = Mathf.Abs(height);
                along = height;
            }
            // A foot with no qualifying surface does not vote; the others still decide the lift.
            if (!float.IsPositiveInfinity(nearest))
                lift = Mathf.Max(lift, along);
        }

        // When no foot found a deck, the position is left untouched and false is returned.
        if (float.IsNegativeInfinity(lift))
            return false;

        // The largest lift wins: a foot 0.1 below the deck and another 0.05 above give heights 0.1
        // and -0.05, so he rises 0.1 and the lower foot lands on the deck.
        Vector3 shift = axis * lift;
        transform.position += shift;
        // Mirrors the shift into boat-local home and destination so the next walk step does not
        // pull him back off the deck.
        if (deckHomeCaptured)
        {
            float localShift = group.InverseTransformVector(shift).y;
            deckHome.y += localShift;
            destination.y += localShift;
        }
        return true;
    }

    // Deck offsets from the captain's home spot; index 0 is the home spot itself.
    public static Vector3 DeckOffset(int index) =>
        index == 3 ? new Vector3(0.55f, 0f, 0f) // starboard corner
        : index == 2 ? new Vector3(-0.35f, 0f, -0.55f) // bow grid cell
        : index == 1 ? new Vector3(0f, 0f, -0.55f) // lower/stern grid cell
        : Vector3.zero;

    /// <summary>
    /// Entering releases the helm pose and activates the object first; a call with the current mode
    /// only refreshes the interaction collider.
    /// </summary>
    public void SetMerchantMode(bool enabled)
    {
        if (enabled)
            ReleaseTutorialHelm();

        if (enabled && !gameObject.activeSelf)
            gameObject.SetActive(true);

        if (IsMerchantMode == enabled)
        {
            EnsureMerchantInteractionCollider(enabled);
            return;
        }
        IsMerchantMode = enabled;
        EnsureMerchantInteractionCollider(enabled);

        if (animator == null)
            animator = GetComponentInChildren<Animator>(true);
        if (animator == null)
            return;

        if (enabled)
        {
            // Prefers an NPCBoatTest ancestor as the boat, falling back to the parent.
            boat = GetComponentInParent<NPCBoatTest>()?.transform;
            if (boat == null)
                boat = transform.parent;
            if (boat == null)
                return;

            if (!deckHomeCaptured)
            {
                deckHome = boat.InverseTransformPoint(transform.position);
                // Stored relative to the boat so it can be restored as boat.rotation *
                // homeRotation when merchant mode ends.
                homeRotation = Quaternion.Inverse(boat.rotation) * transform.rotation;
                originalController = animator.runtimeAnimatorController;
                deckHomeCaptured = true;
            }

            // If this resource is missing, an error is logged and setup stops with IsMerchantMode
            // already true.
            RuntimeAnimatorController walkingGreeting = Resources.Load<RuntimeAnimatorController>("Story/BoatCaptainMerchant");
            if (walkingGreeting == null)
            {
                Debug.LogError("Captain merchant animation controller is missing.");
                return;
            }
            // Stopping the cycle keeps it from writing Idle or Fishing over the merchant animation
            // bools.
            if (stateRoutine != null)
            {
                StopCoroutine(stateRoutine);
                stateRoutine = null;
            }
            animator.runtimeAnimatorController = walkingGreeting;
            fishingRod = animator.transform.Find("Arm Pivot-Forward/FishingRod");
            isApproachable = false;
            walking = greeting = false;
            // Initial rest before the first walk.
            merchantWait = Random.Range(merchantWaitMin, merchantWaitMax);
            SetMerchantAnimation(false, false, false);
        }
        else
        {
            // Leaving: SetApproachable(false) now runs the non-merchant branch, clearing
            // Approachable and restarting the idle/fishing cycle if the object is active.
            walking = greeting = false;
            if (originalController != null)
                animator.runtimeAnimatorController = originalController;
            if (boat != null)
                transform.rotation = boat.rotation * homeRotation;
            SetApproachable(false);
        }
    }

    /// <summary>
    /// Order matters: celebration and preview gates, then a pending celebration, a boarding
    /// conversation, the introduction walk, greeting or holding still, and finally walking or
    /// resting.
    /// </summary>
    private void Update()
    {
        if (IsCelebrating)
            return;

        if (BoatDeparturePreview.IsActive)
            return;

        if (!IsMerchantMode || boat == null || animator == null)
            return;

        bool conversationActive = DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive;
        // && binds tighter than ||, so this is paused, or a system manager exists with a menu
        // open.
        bool menuOpen = CardenPauseMenu.IsPaused || systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen;
        playerMovement player = playerMovement.Instance;
        DialogueManager dialogueManager = DialogueManager.Instance;
        // A purchase celebration waits until dialogue and menus are closed, then takes over this
        // frame.
        if (purchaseCelebrationPending && !conversationActive && !menuOpen)
        {
            purchaseCelebrationPending = false;
            walking = greeting = false;
            SetMerchantAnimation(false, false, false);
            var npc = GetComponent<NPCSharedLogic>();
            if (npc != null) npc.Celebrate();
            return;
        }
        // Tried only while HasIntroducedBoat is false, at least 0.5 seconds after the last
        // conversation ended and with the player aboard; TryStartCaptainBoardingConversation is
        // evaluated last, only when every other check passes.
        if (!conversationActive && !menuOpen && player != null && player.CanMoveNow
            && !BoatMerchantSales.HasIntroducedBoat
            && !BoatWakeUpIntro.BlocksConversation
            && dialogueManager != null && Time.time - dialogueManager.LastConversationEndedAt > 0.5f
            && BoatDailyMerchantRoutine.IsPlayerAboard(boat, player)
            && ToolSystem.Instance != null
            && ToolSystem.Instance.TryStartCaptainBoardingConversation(this))
        {
            walking = false;
            conversationActive = true;
        }
        // During the captain's boat introduction, when the speaking NPC is this captain or one of
        // his children, he walks toward the player instead of standing.
        if (conversationActive && !menuOpen && dialogueManager != null && dialogueManager.IsCaptainBoatIntroduction
            && dialogueManager.ActiveConversationNPC != null && dialogueManager.ActiveConversationNPC.transform.IsChildOf(transform) && player != null)
        {
            WalkToBoardingGuest(player.transform.position, Time.deltaTime);
            return;
        }
        // Greeting range is measured in world space from the captain's own position.
        bool playerInGreetingRange = player != null && Vector3.Distance(player.transform.position, transform.position) < greetingDistance;
        if (conversationActive || menuOpen || playerInGreetingRange)
        {
            // Terminate the walk, stay put, and hold the greeting for the whole dialogue.
            walking = false;
            // Resetting to 3 means he rests 3 seconds after a conversation, menu or nearby player
            // goes away before walking again.
            merchantWait = 3;
            // Waves only when the player is close and no menu is open; a distant conversation
            // leaves him idle.
            SetMerchantAnimation(false, false, playerInGreetingRange && !menuOpen);
            if (playerInGreetingRange && !menuOpen)
                Face(player.transform.position);
            greeting = playerInGreetingRange;
            return;
        }
        // Clears the wave once when the greeting ends.
        if (greeting)
        {
            greeting = false;
            SetMerchantAnimation(false, false, false);
        }

        if (walking)
        {
            // Recomputed each frame from boat-local coordinates so the target moves with the boat.
            Vector3 goal = boat.TransformPoint(destination);
            Vector3 next = Vector3.MoveTowards(transform.position, goal, walkingSpeed * Time.deltaTime);
            if (!CanStand(next) || IsBlocked(next))
            { // failsafe: never leave him stranded mid-step
                FinishWalk(false);
                return;
            }
            Face(goal);
            transform.position = next;
            // A squared distance below 0.0001 means within 0.01 units of the goal.
            if ((next - goal).sqrMagnitude < 0.0001f)
                FinishWalk(fishOnArrival);
        }
        else
        {
            merchantWait -= Time.deltaTime;
            if (merchantWait > 0f)
                return;
            // The integer overload excludes the upper bound, giving 0 to 3, matching DeckOffset.
            int index = Random.Range(0, 4); // home, stern, bow, or starboard corner
            destination = deckHome + DeckOffset(index);
            fishOnArrival = index == 3;
            // An unreachable spot ends the walk before it starts and draws a new rest time.
            if (!CanStand(boat.TransformPoint(destination)))
            {
                FinishWalk(false);
                return;
            }
            walking = true;
            SetMerchantAnimation(true, false, false);
        }
    }

    /// <summary>
    /// Clamps the player's position into a boat-local rectangle at deck height, e.g. local (3, 0.5,
    /// -5) becomes (1.35, deckHome.y, -3.65), and walks there.
    /// </summary>
    private void WalkToBoardingGuest(Vector3 guest, float deltaTime)
    {
        Vector3 local = boat.InverseTransformPoint(guest);
        local.y = deckHome.y;
        local.x = Mathf.Clamp(local.x, -1.35f, 1.35f);
        local.z = Mathf.Clamp(local.z, -3.65f, 1.1f);

        Vector3 goal = boat.TransformPoint(local);
        Vector3 offset = goal - transform.position;
        // Within 2.5 units of the clamped goal he stops and waves at the player.
        if (offset.magnitude <= 2.5f)
        {
            walking = false;
            SetMerchantAnimation(false, false, true);
            Face(guest);
            return;
        }

        // Mathf.Max keeps a negative delta from moving him backwards.
        Vector3 next = Vector3.MoveTowards(transform.position, goal, walkingSpeed * Mathf.Max(0f, deltaTime));
        if (!CanStand(next) || IsBlocked(next))
        {
            walking = false;
            SetMerchantAnimation(false, false, true);
            Face(guest);
            return;
        }

        walking = true;
        SetMerchantAnimation(true, false, false);
        Face(goal);
        transform.position = next;
    }

    /// <summary>
    /// Ends any walk: draws a new rest time and, when fishing, turns toward the boat's right side.
    /// </summary>
    private void FinishWalk(bool fishing)
    {
        walking = false;
        merchantWait = Random.Range(merchantWaitMin, merchantWaitMax);
        SetMerchantAnimation(false, fishing, false);
        if (fishing)
            Face(transform.position + boat.right * 4f);
    }

    // Turns toward the target within the deck plane at a limited turn rate.
    private void Face(Vector3 target)
    {
        // Projected onto the deck plane so he never pitches; near-zero offsets are skipped because
        // LookRotation needs a non-zero direction.
        Vector3 flat = Vector3.ProjectOnPlane(target - transform.position, boat.up);
        if (flat.sqrMagnitude > 0.001f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat, boat.up), 120 * Time.deltaTime);
    }

    /// <summary>
    /// Passes when any hit within 1 unit above or below belongs to the boat but not the captain,
    /// tilts at most 25 degrees, and lies within 0.65 of the feet height.
    /// </summary>
    private bool CanStand(Vector3 feet)
    {
        foreach (RaycastHit hit in Physics.RaycastAll(feet + boat.up, -boat.up, 2, ~0, QueryTriggerInteraction.Ignore))
            if (hit.collider.transform.IsChildOf(boat) && !hit.collider.transform.IsChildOf(transform) && Vector3.Angle(hit.normal, boat.up) <= 25
                && Mathf.Abs(Vector3.Dot(hit.point - feet, boat.up)) < 0.65f)
                return true;
        return false;
    }

    /// <summary>
    /// Sweeps a 0.4-radius sphere at 1.6 units above his current position along the step plus 0.1;
    /// any collider outside the captain blocks, and a near-zero step never does.
    /// </summary>
    private bool IsBlocked(Vector3 feet)
    {
        Vector3 motion = feet - transform.position;
        if (motion.sqrMagnitude < 0.000001f)
            return false;
        foreach (RaycastHit hit in Physics.SphereCastAll(transform.position + boat.up * 1.6f, 0.4f, motion.normalized, motion.magnitude + 0.1f, ~0, QueryTriggerInteraction.Ignore))
            if (!hit.collider.transform.IsChildOf(transform))
                return true;
        return false;
    }

    /// <summary>
    /// Idle is set only when moving, fishing and waving are all false.
    /// </summary>
    private void SetMerchantAnimation(bool moving, bool fishing, bool waving)
    {
        animator.SetBool("Walking", moving);
        animator.SetBool("Idle", !moving && !fishing && !waving);
        animator.SetBool("Fishing", fishing);
        animator.SetBool("Approachable", waving);
        if (fishingRod != null)
            fishingRod.gameObject.SetActive(fishing);
    }

    // Tool inputs target the object entered by the player's trigger. Keep a trigger child sized to
    // the captain's rendered bounds so a boat tap selects the NPC rather than the whole vessel.
    private void EnsureMerchantInteractionCollider(bool enabled)
    {
        // The interaction child is found by name, so it is reused across calls rather than
        // duplicated.
        Transform existing = transform.Find("Merchant Interaction");
        if (!enabled)
        {
            if (existing != null)
                existing.gameObject.SetActive(false);
            return;
        }

        var isValid = false;
        var corners = default(Bounds);
        foreach (SpriteRenderer renderer in GetComponentsInChildren<SpriteRenderer>(true))
        {
            // The alert bubble is excluded so the box covers only the captain's own sprites.
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy
                || renderer.sprite == null || renderer.name == "Alert Bubble")
                continue;
            Bounds local = renderer.localBounds;
            // Bits 0, 1 and 2 pick the x, y and z sign; corner 5 (binary 101) is (+x, -y, +z).
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 localCorner = local.center + Vector3.Scale(local.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                // Converted into captain space, matching the child's identity local transform, so
                // rotated or scaled sprites still fit the box.
                Vector3 captainLocal = transform.InverseTransformPoint(renderer.transform.TransformPoint(localCorner));
                if (!isValid)
                {
                    corners = new Bounds(captainLocal, Vector3.zero);
                    isValid = true;
                }
                else corners.Encapsulate(captainLocal);
            }
        }
        // With no visible sprite, nothing is created or updated.
        if (!isValid)
            return;

        Transform interactor = existing;
        if (interactor == null)
        {
            interactor = new GameObject("Merchant Interaction").transform;
            interactor.SetParent(transform, false);
        }
        interactor.gameObject.layer = gameObject.layer;
        interactor.localPosition = Vector3.zero;
        interactor.localRotation = Quaternion.identity;
        interactor.localScale = Vector3.one;
        var collider = interactor.GetComponent<BoxCollider>();
        if (collider == null)
            collider = interactor.gameObject.AddComponent<BoxCollider>();
        collider.center = corners.center;
        // The 0.05 floor gives the box depth when flat sprites have zero thickness.
        collider.size = Vector3.Max(corners.size, Vector3.one * 0.05f);
        collider.isTrigger = true;
        collider.enabled = true;
        interactor.gameObject.SetActive(true);
    }

    /// <summary>
    /// A second captain destroys its whole GameObject, not only this component.
    /// </summary>
    private void Awake()
    {
        // Singleton pattern to ensure only one instance exists.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    /// <summary>
    /// Blinking always starts; merchant mode set before Start skips the idle/fishing cycle
    /// entirely.
    /// </summary>
    void Start()
    {
        if (animator == null)
            animator = GetComponentInChildren<Animator>(true);
        StartCoroutine(BlinkRoutine());

        if (IsMerchantMode) return;

        // If the helm pose cannot start because there is no NPCBoatTest ancestor, Start falls
        // through to the normal cycle.
        if (TutorialDialogueManager.Instance != null && TutorialDialogueManager.Instance.IsBoatTutorialActive)
        {
            BeginTutorialHelm();
            if (IsAtTutorialHelm) return;
        }

        if (!isApproachable)
            stateRoutine = StartCoroutine(StateRoutine());
        else
            ForceIdleFishingOff();
    }

    // Allows external control (e.g., when the boat is near) to toggle wave vs idle/fish states.
    public void SetApproachable(bool value)
    {
        // In merchant mode the value drives the wave directly; at the helm only the field is
        // stored.
        isApproachable = value;
        if (animator == null) return;

        if (IsMerchantMode)
        {
            SetMerchantAnimation(false, false, value);
            return;
        }

        if (IsAtTutorialHelm) return; // the tutorial pose owns this flag until the helm is released

        animator.SetBool("Approachable", value);

        if (isApproachable)
        {
            // Ensure we don't flip back to idle/fishing while waving
            if (stateRoutine != null)
            {
                StopCoroutine(stateRoutine);
                stateRoutine = null;
            }
            ForceIdleFishingOff();
        }
        else
        {
            // Resume idle/fishing cycle
            if (stateRoutine == null && isActiveAndEnabled)
                stateRoutine = StartCoroutine(StateRoutine());
        }
    }

    /// <summary>
    /// Loops for the object's lifetime; a missing animator skips that blink but keeps the timer
    /// going.
    /// </summary>
    private IEnumerator BlinkRoutine()
    {
        while (true)
        {
            float wait = Random.Range(blinkMinDelay, blinkMaxDelay);
            yield return new WaitForSeconds(wait);

            if (animator == null) continue;

            animator.SetBool("Blink", true);
            yield return new WaitForSeconds(blinkDuration);
            animator.SetBool("Blink", false);
        }
    }

    /// <summary>
    /// Polls every frame while blocked, so the cycle resumes on the first frame the blockers clear.
    /// </summary>
    private IEnumerator StateRoutine()
    {
        while (true)
        {
            if (IsCelebrating || isApproachable || IsAtTutorialHelm || BoatDeparturePreview.IsActive)
            {
                yield return null;
                continue;
            }
            float wait = Random.Range(stateMinDuration, stateMaxDuration);
            bool idle = Random.value <= idleWeight;
            SetIdleFishingState(idle);
            yield return new WaitForSeconds(wait);
        }
    }

    /// <summary>
    /// Guarded again so a pick cannot override waving, celebrating or the helm pose.
    /// </summary>
    private void SetIdleFishingState(bool idle)
    {
        if (IsCelebrating || isApproachable || IsAtTutorialHelm || BoatDeparturePreview.IsActive)
            return;

        animator.SetBool("Idle", idle);
        animator.SetBool("Fishing", !idle);
    }

    private void ForceIdleFishingOff()
    {
        animator.SetBool("Idle", false);
        animator.SetBool("Fishing", false);
    }

    // During the boat tutorial the captain holds the helm pose until ReleaseTutorialHelm() is
    // called. The generic state routine is stopped so nothing picks idle or fishing up meanwhile.
    private void BeginTutorialHelm()
    {
        // Stops the idle/fishing cycle before creating the pose so the two never write the same
        // bools.
        if (IsMerchantMode || IsAtTutorialHelm) return;
        NPCBoatTest ship = GetComponentInParent<NPCBoatTest>();
        if (ship == null) return;
        if (stateRoutine != null) { StopCoroutine(stateRoutine); stateRoutine = null; }
        tutorialHelmPose = new BoatCaptainHelmPose(transform, animator, ship.transform);
    }

    // Entering merchant mode ends the tutorial helm pose.
    private void ReleaseTutorialHelm()
    {
        // Disposes the pose before dropping it; harmless when no pose is active.
        tutorialHelmPose?.Dispose();
        tutorialHelmPose = null;
    }

    private void OnDestroy()
    {
        tutorialHelmPose = null;
        // Clears Instance only when it refers to this captain.
        if (Instance == this)
            Instance = null;
    }
}
