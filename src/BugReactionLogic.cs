/*
 * Decides how one bug reacts to the player, and keeps its alert marker and data copy. Configure
 * makes a private copy of baseData, adds the audio and spacing components, and finds the alert
 * marker. bugReaction turns the player's crouch, sprint and move flags into a requested state,
 * with a single escape roll per close approach. SetState stops the running coroutines, and
 * bugReactionCheck then starts the new state's timed behaviour. RepathCount drops by one on each
 * Run, and it selects both the alert sprite and the catch odds used by CatchBugCheckSystem. A
 * failed catch or escape sets escaping and removes the bug after three seconds.
 */
using System.Collections;
using UnityEngine;

public class BugReactionLogic : MonoBehaviour
{
    /// <summary>
    /// Target world size of the marker sprite's larger edge, applied by NormalizeAlertScale.
    /// </summary>
    private const float AlertWorldDiameter = 0.55f;
    /// <summary>
    /// Gap above the top of the combined body bounds where CreateAlertBubble places a new marker.
    /// </summary>
    private const float NewAlertHeightPadding = 0.35f;

    public enum BugState
    {
        Wander,
        Alert,
        Run
    }

    /// <summary>
    /// Set on entering Alert or Run. It raises the walking escape chance from 0.10 to 1/3, and
    /// Configure, ResetRepathTrigger and a non-suspended OnDisable clear it.
    /// </summary>
    public bool hasRepathedOnce = false;
    private FlyingBugWander flyingBugWander;

    public BugData baseData;
    public BugData runtimeData;
    /// <summary>
    /// The clone this component created, and the only data object it destroys; runtimeData is
    /// public and may point elsewhere.
    /// </summary>
    private BugData ownedRuntimeData;
    public BugState currentState = BugState.Wander;

    private Coroutine runRoutine;
    private Coroutine alertRoutine;

    /// <summary>
    /// Set when BugFailedCatch starts. It blocks SetState, bugReaction, bugReactionCheck and
    /// CatchBugCheckSystem until OnDisable clears it.
    /// </summary>
    private bool escaping = false;
    // Tracks whether the bug has taken its single chance to flee during the
    // player's current close approach, and whether that chance came from running.
    private bool approachEscapeChecked = false;
    private bool runningEscapeChecked = false;
    // True while the whole animal area pauses far-bug AI. Prevents the area's
    // disable/enable cycle from resetting per-cast final-repath flags.
    private bool areaSuspended = false;

    // Runtime-owned alert marker used only while this individual bug is actively reacting.
    private GameObject ownAlert;
    private SpriteRenderer ownAlertImage;

    /// <summary>
    /// True only for calm ground bugs that have a GroundBugGrounding component and are not escaping
    /// or marked for destruction.
    /// </summary>
    public bool CanBeObserved =>
        isActiveAndEnabled && runtimeData != null && !runtimeData.isFlying && !runtimeData.shouldDestroy && !escaping
        && currentState == BugState.Wander && GetComponent<GroundBugGrounding>() != null;

    public bool CanBeObservedInFlight =>
        isActiveAndEnabled && runtimeData != null && runtimeData.isFlying && !runtimeData.shouldDestroy && !escaping
        && currentState == BugState.Wander;

    /// <summary>
    /// While this holds, SetState and bugReaction return without doing anything.
    /// </summary>
    private bool IsObserved => GetComponent<CecilObservedBug>() != null && GetComponent<CecilObservedBug>().IsHeld;

    public void SetAreaSuspended(bool suspended)
    {
        areaSuspended = suspended;
    }

    /// <summary>
    /// Every read runs EnsureAlertBubble, so reading the property re-enables the cached image and
    /// rescales the marker.
    /// </summary>
    public GameObject AlertBubble
    {
        get
        {
            EnsureAlertBubble();
            return ownAlert;
        }
    }

    public SpriteRenderer AlertImage
    {
        get
        {
            EnsureAlertBubble();
            return ownAlertImage;
        }
    }

    private void Awake()
    {
        flyingBugWander = GetComponent<FlyingBugWander>();
        // Passing the serialized baseData makes dataChanged false, so the clone is made only
        // because runtimeData is still null.
        Configure(baseData);
    }

    /// <summary>
    /// Creates a new clone only when there is no runtime data or a different non-null asset
    /// arrives, and then resets RepathCount to RepathMax and the escape flags. A null argument
    /// keeps the current baseData. Each component addition is guarded, so repeated calls add
    /// nothing twice.
    /// </summary>
    public void Configure(BugData data)
    {
        bool dataChanged = data != null && baseData != data;
        if (data != null)
            baseData = data;
        if (baseData != null && baseData.bugName == "Ant")
            BugRuntimeSetup.ConfigureAntCatchVolume(gameObject);

        if ((runtimeData == null || dataChanged) && baseData != null)
        {
            if (ownedRuntimeData != null)
                Destroy(ownedRuntimeData);
            runtimeData = ownedRuntimeData = Instantiate(baseData);
            runtimeData.RepathCount = runtimeData.RepathMax;
            runtimeData.shouldDestroy = false;
            hasRepathedOnce = false;
            approachEscapeChecked = false;
            runningEscapeChecked = false;
        }

        flyingBugWander = GetComponent<FlyingBugWander>();

        // Ground-bug footsteps, added here so they also reach bugs that are
        // already in the scene.
        if (baseData != null && !baseData.isFlying && GetComponent<CardenGroundBugAudio>() == null)
            gameObject.AddComponent<CardenGroundBugAudio>();

        // Wing sound for flying bugs: bees, wasps, flies and mosquitoes get the
        // buzz loop; any other flyer with an animator gets the wing-beat loop.
        if (baseData != null && baseData.isFlying && !string.IsNullOrEmpty(baseData.bugName))
        {
            // For example, "Honey Bee" becomes "honey bee" and gets the buzz, while "firefly"
            // contains none of the words and is not equal to "fly", so it gets the flap loop if it
            // has an animator.
            string flyName = baseData.bugName.ToLowerInvariant();
            if (flyName.Contains("bee") || flyName.Contains("wasp") || flyName == "fly" || flyName.Contains("mosquito"))
            {
                if (GetComponent<CardenBugBuzz>() == null)
                    gameObject.AddComponent<CardenBugBuzz>();
            }
            else if (GetComponentInChildren<Animator>(true) != null
                && GetComponent<CardenFlyingBugFlapAudio>() == null)
                gameObject.AddComponent<CardenFlyingBugFlapAudio>();
        }

        if (GetComponent<BugSpacing>() == null)
            gameObject.AddComponent<BugSpacing>();

        EnsureAlertBubble();
    }

    /// <summary>
    /// After the first success, each call re-enables the image and rescales the marker. The first
    /// search picks the first child named Bubble or Alert (any case) that has a SpriteRenderer
    /// beneath it, deactivates later matches, hides every renderer inside the pick and leaves the
    /// marker inactive.
    /// </summary>
    private void EnsureAlertBubble()
    {
        if (ownAlert != null)
        {
            if (ownAlertImage != null)
                ownAlertImage.enabled = true;
            NormalizeAlertScale(ownAlert.transform);
            return;
        }

        // Prefab references can be shared. Prefer a marker parented to this
        // component instance, then suppress any shared marker found elsewhere.
        Transform selected = null;
        foreach (Transform marker in GetComponentsInChildren<Transform>(true))
        {
            if (marker == transform)
                continue;
            if (!marker.name.Equals("Bubble", System.StringComparison.OrdinalIgnoreCase)
                && !marker.name.Equals("Alert", System.StringComparison.OrdinalIgnoreCase))
                continue;
            if (marker.GetComponentInChildren<SpriteRenderer>(true) == null)
                continue;
            if (selected == null)
                selected = marker;
            else
                marker.gameObject.SetActive(false);
        }

        // With no marker nothing is cached, so every later AlertBubble read repeats this search.
        if (selected == null)
            return;

        ownAlert = selected.gameObject;
        ownAlertImage = ownAlert.GetComponentInChildren<SpriteRenderer>(true);
        foreach (SpriteRenderer renderer in ownAlert.GetComponentsInChildren<SpriteRenderer>(true))
            renderer.enabled = false;
        // A missing sprite is filled from the current repath stage.
        if (ownAlertImage != null && ownAlertImage.sprite == null)
            ownAlertImage.sprite = CurrentAlertSprite();

        if (ownAlert.GetComponent<FaceCamera>() == null)
            ownAlert.AddComponent<FaceCamera>();
        if (ownAlert.GetComponent<AlertBubbleBobbing>() == null)
            ownAlert.AddComponent<AlertBubbleBobbing>();
        // Scaling reads a SpriteRenderer on the marker itself, so a marker whose sprite sits on a
        // child keeps its scale.
        NormalizeAlertScale(selected);
        ownAlert.SetActive(false);
    }

    /// <summary>
    /// Builds a marker parented to the bug with sortingOrder 100 above the body, and returns null
    /// when the stage has no sprite.
    /// </summary>
    private Transform CreateAlertBubble()
    {
        Sprite sprite = CurrentAlertSprite();
        if (sprite == null)
            return null;

        GameObject marker = new GameObject("Bubble");
        marker.transform.SetParent(transform, false);
        marker.transform.position = FindAlertWorldPosition();

        SpriteRenderer renderer = marker.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.sortingOrder = 100;
        return marker.transform;
    }

    /// <summary>
    /// RepathCount of 3 or more picks sprite 3, 2 picks sprite 2, and 1 or 0 picks sprite 1.
    /// </summary>
    private Sprite CurrentAlertSprite()
    {
        BugData data = runtimeData != null ? runtimeData : baseData;
        if (data == null)
            return null;

        return data.RepathCount >= 3 ? data.repathSprite3
            : data.RepathCount == 2 ? data.repathSprite2
            : data.repathSprite1;
    }

    /// <summary>
    /// Joins the bounds of all child renderers, inactive ones included. For example, a body top at
    /// y 0.4 puts the marker at y 0.75 over the bounds centre; with no renderers it goes one unit
    /// above the pivot.
    /// </summary>
    private Vector3 FindAlertWorldPosition()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        bool hasBody = false;
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        foreach (Renderer renderer in renderers)
        {
            // Only a renderer on the marker's own transform is skipped; renderers on its children
            // still count as body.
            if (renderer == null || renderer.transform == ownAlert?.transform)
                continue;

            if (!hasBody)
            {
                bounds = renderer.bounds;
                hasBody = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        return hasBody
            ? new Vector3(bounds.center.x, bounds.max.y + NewAlertHeightPadding, bounds.center.z)
            : transform.position + Vector3.up;
    }

    /// <summary>
    /// Example: a 1.1 x 0.5 sprite gives desired 0.5, and a parent lossyScale of 2 gives localScale
    /// 0.25, so the world width is 0.55. The clamps avoid division by zero, and markers with no
    /// parent are left alone.
    /// </summary>
    private static void NormalizeAlertScale(Transform marker)
    {
        if (marker == null || marker.parent == null)
            return;

        SpriteRenderer renderer = marker.GetComponent<SpriteRenderer>();
        if (renderer == null || renderer.sprite == null)
            return;

        Vector3 size = renderer.sprite.bounds.size;
        float desired = AlertWorldDiameter / Mathf.Max(size.x, size.y, 0.001f);
        Vector3 parent = marker.parent.lossyScale;
        marker.localScale = new Vector3(
            desired / Mathf.Max(Mathf.Abs(parent.x), 0.0001f),
            desired / Mathf.Max(Mathf.Abs(parent.y), 0.0001f),
            desired / Mathf.Max(Mathf.Abs(parent.z), 0.0001f));
    }

    public void SetState(BugState newState)
    {
        // A transition always goes through StopRunRoutine and StopAlertRoutine, which also hides
        // the marker, before bugReactionCheck starts the new state.
        if (currentState == newState || escaping || !isActiveAndEnabled || IsObserved)
            return;

        StopRunRoutine();
        StopAlertRoutine();

        currentState = newState;
        bugReactionCheck();
    }

    public void bugReaction()
    {
        playerMovement player = playerMovement.Instance;
        if (player == null || runtimeData == null || escaping || IsObserved)
            return;

        // 36 is 6 squared; PlayerIsFollowing and LateUpdate use the same threshold.
        bool playerNear = (player.transform.position - transform.position).sqrMagnitude < 36f; // ~6.0 u

        // Approach a still-calm bug: one random test per close approach. A
        // crouching approach cannot fail, so it can skip the test without
        // using up the chance for a later crouch. A running approach is stepped
        // above normal movement and checked once; changing to a crouch does not
        // discard that already-resolved running check. Fail state: Run, same as
        // the reaction to a failed catch attempt.
        if (playerNear && TryGetApproachEscapeChance(player.isCrouching, player.isSprinting, out float approachEscapeChance)
            && Random.value < approachEscapeChance)
        {
            // A successful roll flees at once through the failed-catch path, whatever the current
            // state.
            StartCoroutine(BugFailedCatch());
            return;
        }

        // Once a bug is fully committed to running, leave that behaviour to
        // its own 3s chase + follow logic. Do not re-enter Run every time the
        // player briefly pauses on the next frame, or the ready spin/FOV
        // remains suspended for the rest of the chase.
        if (currentState == BugState.Run && PlayerIsFollowing())
            return;

        // Crouching wins over sprinting. Sprinting gives Run, other movement gives Alert, and
        // standing still gives Wander.
        SetState(player.isCrouching
            ? BugState.Wander
            : player.isSprinting
                ? BugState.Run
                : player.isMoving
                    ? BugState.Alert
                    : BugState.Wander);
    }

    /// <summary>
    /// Returns false when no roll is due. Sprinting rolls 2/3, and walking rolls 0.10, or 1/3 after
    /// an earlier Alert or Run. Example: walking in uses the 0.10 roll, a later sprint gets its 2/3
    /// roll, and nothing more rolls until LateUpdate rearms the flags at six units.
    /// </summary>
    private bool TryGetApproachEscapeChance(bool isCrouching, bool isRunning, out float chance)
    {
        chance = 0f;
        if (isCrouching)
            return false;

        if (isRunning)
        {
            if (runningEscapeChecked)
                return false; // alert -> run -> still running never rerolls the same approach.

            // Consume the ordinary approach check as well. Otherwise walking
            // fast can convert a failed running test into another normal roll.
            runningEscapeChecked = approachEscapeChecked = true;
            chance = 2f / 3f;
            return true;
        }

        // Walking slowly: a hesitating creeping approach still rolls, then a
        // later running entry can get its own roll. One walking, one running.
        if (approachEscapeChecked)
            return false;

        approachEscapeChecked = true;
        chance = hasRepathedOnce ? 1f / 3f : 0.10f;
        return true;
    }

    /// <summary>
    /// Applies currentState. Wander stops both routines and picks a calm destination. Alert shows
    /// the marker, or goes straight to Run once RepathCount is 0. Run spends one repath, never
    /// going below zero.
    /// </summary>
    public void bugReactionCheck()
    {
        if (runtimeData == null || escaping || !isActiveAndEnabled)
            return;

        switch (currentState)
        {
            case BugState.Wander:
                StopRunRoutine();
                StopAlertRoutine();
                if (flyingBugWander != null)
                {
                    flyingBugWander.SetRunMode(false);
                    flyingBugWander.PickNewDestination();
                }
                break;

            case BugState.Alert:
                // Keeps a repeated Alert request from restarting the three-second marker timer.
                if (alertRoutine != null)
                    return;

                if (flyingBugWander != null)
                {
                    flyingBugWander.SetRunMode(false);
                    flyingBugWander.PickNewDestination();
                }

                hasRepathedOnce = true;

                if (runtimeData.RepathCount > 0)
                {
                    alertRoutine = StartCoroutine(ToggleAlertBubble());
                }
                else
                {
                    // alertRoutine is still null here, so the nested SetState has nothing of Alert
                    // to stop.
                    SetState(BugState.Run);
                }
                break;

            case BugState.Run:
                if (runRoutine != null)
                    return;

                // Example with RepathMax 3: the first Run leaves 2, which switches to sprite 2 and
                // 4-in-5 catch odds.
                runtimeData.RepathCount = Mathf.Max(0, runtimeData.RepathCount - 1);
                hasRepathedOnce = true;

                runRoutine = StartCoroutine(RunThenCalmDown());
                break;
        }
    }

    /// <summary>
    /// Flees for three seconds, then checks every 0.25 s and keeps running while the player stays
    /// near and moving upright.
    /// </summary>
    IEnumerator RunThenCalmDown()
    {
        if (flyingBugWander != null)
        {
            flyingBugWander.SetRunMode(true);
            flyingBugWander.PickNewDestination();
        }

        yield return new WaitForSeconds(3f);
        while (PlayerIsFollowing())
            yield return new WaitForSeconds(0.25f);

        // Clearing the handle first means StopRunRoutine inside SetState finds nothing to stop.
        runRoutine = null;
        SetState(BugState.Wander);
    }

    // True when the player is moving toward/near this bug right now.
    private bool PlayerIsFollowing()
    {
        playerMovement player = playerMovement.Instance;
        if (player == null || !player.isMoving || player.isCrouching)
            return false;

        // The player's facing is not checked, only distance and movement.
        return (player.transform.position - transform.position).sqrMagnitude < 36f;
    }

    private void StopRunRoutine()
    {
        if (runRoutine != null)
            StopCoroutine(runRoutine);
        runRoutine = null;
    }

    /// <summary>
    /// Hiding goes through AlertBubble, so a marker that has not been found yet is searched for
    /// here.
    /// </summary>
    private void StopAlertRoutine()
    {
        if (alertRoutine != null)
            StopCoroutine(alertRoutine);
        alertRoutine = null;

        if (AlertBubble != null)
            AlertBubble.SetActive(false);
    }

    private static bool NetIsHeld =>
        ToolSystem.Instance != null && ToolSystem.Instance.currentTool == ToolSystem.ToolType.Net;

    /// <summary>
    /// Runs every frame, independent of state. It hides the marker as soon as the net stops being
    /// the current tool, and rearms both approach rolls once the player is at least six units away.
    /// </summary>
    private void LateUpdate()
    {
        // The alert marker belongs to the net tell/chase sequence. Once the
        // net is stowed, expire it immediately; later equip delay, re-slope of
        // an already active bug, or leaving range must not bring it back.
        if (!NetIsHeld && ownAlert != null && ownAlert.activeSelf)
            ownAlert.SetActive(false);

        // The approach chances belong to one close-range encounter, not the
        // bug's entire life. Rearm them once the player has really stepped away.
        playerMovement player = playerMovement.Instance;
        if (player != null && (player.transform.position - transform.position).sqrMagnitude >= 36f)
        {
            approachEscapeChecked = false;
            runningEscapeChecked = false;
        }
    }

    /// <summary>
    /// The marker shows only if the net is held when the routine starts. After three seconds it
    /// hides, and the bug returns to Wander only if nothing else changed its state meanwhile.
    /// </summary>
    IEnumerator ToggleAlertBubble()
    {
        GameObject bubble = AlertBubble; // Ensures a bubble on instances created before Configure ran.
        if (bubble != null)
            bubble.SetActive(NetIsHeld);

        yield return new WaitForSeconds(3f);

        if (bubble != null)
            bubble.SetActive(false);
        alertRoutine = null;

        if (currentState == BugState.Alert)
            SetState(BugState.Wander);
    }

    /// <summary>
    /// Random.Range with integers excludes the upper bound. Stage 3 or more catches 9 in 10, stage
    /// 2 catches 4 in 5, stage 1 catches 1 in 3, and stage 0 never catches. A miss, or a missing
    /// detector, triggers the escape.
    /// </summary>
    public void CatchBugCheckSystem()
    {
        if (runtimeData == null || escaping || !gameObject.activeInHierarchy)
            return;

        int stage = runtimeData.RepathCount;
        bool caught =
            (stage >= 3 && Random.Range(1, 11) != 1) ||
            (stage == 2 && Random.Range(1, 6) != 1) ||
            (stage == 1 && Random.Range(1, 4) == 1);

        if (caught && PlayerBugDetector.Instance != null)
            PlayerBugDetector.Instance.TryCatchBug(gameObject);
        else
            StartCoroutine(BugFailedCatch());
    }

    public void ResetRepathTrigger()
    {
        hasRepathedOnce = false;
    }

    /// <summary>
    /// Guarded against a second start. It flees in run mode and sets shouldDestroy, which makes
    /// both CanBeObserved properties false, then after three seconds hands the bug to the detector
    /// or destroys it.
    /// </summary>
    IEnumerator BugFailedCatch()
    {
        if (escaping || runtimeData == null)
            yield break;

        escaping = true;
        StopRunRoutine();
        StopAlertRoutine();
        CardenSfx.Play(CardenSfxId.BugEscapeSnap, transform.position, 1f);

        if (flyingBugWander != null)
        {
            flyingBugWander.SetRunMode(true);
            flyingBugWander.PickNewDestination();
        }

        runtimeData.shouldDestroy = true;

        yield return new WaitForSeconds(3f);

        if (PlayerBugDetector.Instance != null)
        {
            PlayerBugDetector.Instance.DestroyBug(this);
        }
        else
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Stops every coroutine, including a pending escape, and returns the bug to calm Wander. The
    /// roll flags survive only while the area is suspended.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();

        runRoutine = null;
        alertRoutine = null;
        currentState = BugState.Wander;
        escaping = false;
        // Losing the area gets a newly spawned bug deserved first-reaction
        // rolls. Disabling only its AI (for a temporary tool range) does not.
        if (!areaSuspended)
        {
            hasRepathedOnce = false;
            approachEscapeChecked = false;
            runningEscapeChecked = false;
        }

        if (flyingBugWander != null)
        {
            flyingBugWander.SetRunMode(false);
        }

        if (PlayerBugDetector.Instance != null)
        {
            PlayerBugDetector.Instance.OnBugExit(gameObject);
        }
    }

    /// <summary>
    /// Only the clone made in Configure is destroyed; shared baseData assets are left alone.
    /// </summary>
    private void OnDestroy()
    {
        if (ownedRuntimeData != null)
            Destroy(ownedRuntimeData);
    }
}
