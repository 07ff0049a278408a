/*
 * Runs a dock that is upgraded through three visual stages (basic, level2, level3) as logs, coal
 * and coins are added. Progress lives in upgradeData and is mirrored to CardenSave under
 * "Upgrades.Dock." keys: RestoreProgress reads it and RecordProgress writes it after changes.
 * Contributions go through TryAddResource, AddLogs or AddCoal into CompleteRequirements, which
 * raises the level once all three counts are met. CheckUpgrade then compares the stage for that
 * level with currentStage and starts the DelayedUpgrade cinematic. StartConstructionProject lifts
 * level 0 to level2Requirement, optionally through ConstructionIntro. Both cinematics set
 * isUpgrading and install a releaseConstruction delegate that restores cameras, player control and
 * HUD; it is run from their finally blocks or from OnDisable.
 */
using UnityEngine;
using Unity.Cinemachine;
using UnityEngine.UI;
using System.Collections;
using TMPro;
using UnityEngine.AI;

public class DockUpgradeTerminal : MonoBehaviour
{
    /// <summary>
    /// Holds the logs, coal and coins counts and upgradeLevel. Several entry points return early
    /// when it is null, but AddLogs, AddCoal, AddUpgradeProgress and ForceUpgradeToStage do not
    /// check it.
    /// </summary>
    public DockUpgradeData upgradeData;

    [Header("Settings")]
    public int addAmount = 1;
    [Header("Upgrade Requirements")]
    public int level2Requirement = 1;
    public int level3Requirement = 2;

    [Header("Requirements")]
    public int logsRequired = 5;
    public int coalRequired = 5;
    public int coinsRequired = 40;
    /// <summary>
    /// Set in Awake; a second terminal destroys its own GameObject.
    /// </summary>
    public static DockUpgradeTerminal Instance;

    /// <summary>
    /// Mirrors upgradeData.upgradeLevel after each level change.
    /// </summary>
    public int currentAmount;
    public GameObject DockUpgradeCamera;
    public GameObject DockBoatCam;
    public const float BoatArrivalCameraHoldSeconds = 2f;
    public GameObject DockTerminal;
    public bool IsBuilding => isUpgrading;

    /// <summary>
    /// Reads the save rather than upgradeData, so it can be checked before InitializeProgress runs.
    /// The level test uses the literal 2. A missing Instance counts as not building.
    /// </summary>
    public static bool IsReady =>
        CardenSave.GetInt(Key("Level"), 0) >= 2 &&
        CardenSave.GetInt(PendingRevealKey, 0) == 0 &&
        (Instance == null || !Instance.IsBuilding);

    /// <summary>
    /// Projects the offset from the terminal to approach onto the horizontal plane, steps 3 units
    /// from the terminal in that direction and samples the NavMesh within radius 3. For example,
    /// terminal (0,0,0) and approach (10,5,0) give direction (1,0,0) and sample point (3,0,0).
    /// </summary>
    public bool TryGetTutorialSkipArrival(Vector3 approach, out Vector3 arrival)
    {
        if (upgradeData == null) { arrival = default; return false; }
        Vector3 direction = Vector3.ProjectOnPlane(approach - transform.position, Vector3.up).normalized;
        // An approach straight above, below or at the terminal normalizes to a zero vector, so the
        // code falls back to Vector3.back.
        if (direction.sqrMagnitude < .01f) direction = Vector3.back;
        if (NavMesh.SamplePosition(transform.position + direction * 3f, out NavMeshHit hit, 3f, NavMesh.AllAreas))
        {
            arrival = hit.position;
            return true;
        }
        arrival = default;
        return false;
    }

    public IEnumerator BuildFromTutorialSkip()
    {
        // StartConstructionProject(false) moves the level to level2Requirement without the intro,
        // and does nothing if the level is already there. Filling every count to its requirement
        // then lets CheckAllRequirements, one frame later, complete the level and start
        // DelayedUpgrade.
        if (upgradeData == null || isUpgrading || upgradeData.upgradeLevel >= level3Requirement) yield break;
        StartConstructionProject(false);
        FillTutorialSkipRequirements(upgradeData, logsRequired, coalRequired, coinsRequired, level3Requirement);
        RecordProgress(); CardenSave.RequestCheckpoint(); UpdateSliders();
        yield return null; CheckAllRequirements();
    }

    /// <summary>
    /// Returns false and leaves data untouched when it is null or already at completedLevel.
    /// Negative amounts are stored as 0.
    /// </summary>
    public static bool FillTutorialSkipRequirements(DockUpgradeData data, int logs, int coal, int coins, int completedLevel)
    {
        if (data == null || data.upgradeLevel >= completedLevel) return false;
        data.logs = Mathf.Max(0, logs); data.coal = Mathf.Max(0, coal); data.coins = Mathf.Max(0, coins);
        return true;
    }
    /// <summary>
    /// Set to 1 when CompleteRequirements reaches the final level and deleted only after the final
    /// cinematic finishes. While it is nonzero, IsReady stays false and Start replays the reveal.
    /// </summary>
    public const string PendingRevealKey = "Upgrades.Dock.RevealPending.v1";

    [Header("UI")]
    public Slider logsSlider;
    public Slider coalSlider;
    public Slider coinsSlider;
    /// <summary>
    /// Set by SetAlertsInRange; it is only one of the conditions RefreshAlertVisibility checks each
    /// LateUpdate.
    /// </summary>
    bool alertsRequested;
    Transform alertOutline; Renderer[] chestRenderers;

    public void SetAlertsInRange(bool inRange) { alertsRequested = inRange; RefreshAlertVisibility(); }
    void LateUpdate() { RefreshAlertVisibility(); }
    /// <summary>
    /// Cleanup for a cinematic that is cut short.
    /// </summary>
    void OnDisable()
    {
        introTerrainBlend?.Dispose();
        introTerrainBlend = null;
        SetAlertsInRange(false);
        // The delegate is taken and cleared before it is invoked, so it runs at most once even if
        // a coroutine's finally later reaches releaseConstruction?.Invoke().
        var release = releaseConstruction;
        releaseConstruction = null;
        release?.Invoke();
        // Coroutines are stopped only when a cinematic was running.
        if (release != null) StopAllCoroutines();
    }
    void RefreshAlertVisibility()
    {
        // The Outline child and the chest renderers are looked up once and cached. A missing chest
        // caches an empty array, so it is not searched again and the outline stays hidden.
        if (alertOutline == null) alertOutline = transform.Find("Outline");
        if (alertOutline == null) return;
        if (chestRenderers == null) { var chest = transform.Find("AnimLayer/StorageChest"); chestRenderers = chest != null ? chest.GetComponentsInChildren<Renderer>(true) : new Renderer[0]; }
        bool hasVisibleChest = false;
        // A renderer counts only if it is enabled, not forced off, active in the hierarchy and has
        // nonzero scale volume. A lossyScale of (1,0,1) gives a product of 0 and counts as hidden.
        foreach (var item in chestRenderers) if (item != null && item.enabled && !item.forceRenderingOff && item.gameObject.activeInHierarchy)
            { var s = item.transform.lossyScale; if (Mathf.Abs(s.x * s.y * s.z) > 1e-6f) { hasVisibleChest = true; break; } }
        // The outline shows only during the construction stage, when level is at least
        // level2Requirement and below level3Requirement, and never during a cinematic.
        bool visible = alertsRequested && isActiveAndEnabled && !isUpgrading && hasVisibleChest && upgradeData != null &&
            upgradeData.upgradeLevel >= level2Requirement && upgradeData.upgradeLevel < level3Requirement;
        // SetActive is called only when the state changes.
        if (alertOutline.gameObject.activeSelf != visible) alertOutline.gameObject.SetActive(visible);
    }
    [Header("Visuals")]
    public GameObject basic;
    public GameObject level2;
    public GameObject level3;

    const string SavePrefix = "Upgrades.Dock.";
    /// <summary>
    /// For example, Key("Logs") gives "Upgrades.Dock.Logs".
    /// </summary>
    static string Key(string suffix) => SavePrefix + suffix;

    private int currentStage;
    private bool isUpgrading;
    /// <summary>
    /// releaseConstruction is the cleanup installed by the running cinematic and is null when idle.
    /// boatApproachRoutine runs on the boat's component, so it must be stopped there.
    /// </summary>
    bool progressInitialized; System.Action releaseConstruction; Coroutine boatApproachRoutine; DockBoatCameraShot boatCameraShot; DockCinematicRenderScope cinematicRendering;
    TerrainSafeCameraBlend introTerrainBlend, returnTerrainBlend;

    /// <summary>
    /// Saved values are clamped to their valid ranges. A saved coin count of 55 with coinsRequired
    /// 40 restores as 40, and the level is capped at level3Requirement.
    /// </summary>
    void RestoreProgress()
    {
        upgradeData.logs = Mathf.Clamp(CardenSave.GetInt(Key("Logs"), 0), 0, logsRequired);
        upgradeData.coal = Mathf.Clamp(CardenSave.GetInt(Key("Coal"), 0), 0, coalRequired);
        upgradeData.coins = Mathf.Clamp(CardenSave.GetInt(Key("Coins"), 0), 0, coinsRequired);
        upgradeData.upgradeLevel = Mathf.Clamp(CardenSave.GetInt(Key("Level"), 0), 0, level3Requirement);
    }

    /// <summary>
    /// Writes all four values but requests no checkpoint; callers do that. It also refreshes the
    /// dock quest loaded from "IslandJourney/Quest0".
    /// </summary>
    void RecordProgress()
    {
        CardenSave.SetInt(Key("Logs"), upgradeData.logs);
        CardenSave.SetInt(Key("Coal"), upgradeData.coal);
        CardenSave.SetInt(Key("Coins"), upgradeData.coins);
        CardenSave.SetInt(Key("Level"), upgradeData.upgradeLevel);
        QuestManager.Instance?.RefreshDockQuest(Resources.Load<QuestSO>("IslandJourney/Quest0"));
    }

    void CompleteRequirements()
    {
        // Nothing changes until all three counts meet their requirements.
        if (upgradeData.logs < logsRequired || upgradeData.coal < coalRequired || upgradeData.coins < coinsRequired) return;
        // The sum is computed in long so a huge addAmount cannot overflow before the cap. Level 1
        // with addAmount 5 and level3Requirement 2 gives min(2, 6) = 2.
        upgradeData.upgradeLevel = (int)System.Math.Min(level3Requirement, (long)upgradeData.upgradeLevel + Mathf.Max(1, addAmount));
        // The final reveal is marked pending so an interrupted one is replayed.
        if (upgradeData.upgradeLevel >= level3Requirement)
            CardenSave.SetInt(PendingRevealKey, 1);
        currentAmount = upgradeData.upgradeLevel;
        // Counts reset to 0 so the next level starts empty.
        upgradeData.logs = upgradeData.coal = upgradeData.coins = 0;
    }

    void Start()
    {
        InitializeProgress();
        // A construction interrupted after the checkpoint is recovered through
        // the same final reveal.
        if (CardenSave.GetInt(PendingRevealKey, 0) != 0) CheckUpgrade();
    }

    public void InitializeProgress()
    {
        // Guarded by progressInitialized, so calling it before Start makes Start's call a no-op.
        if (progressInitialized || upgradeData == null) return;
        progressInitialized = true;
        DockPlankLayout.Ensure(level3);
        ConfigureAlertOverlay(); RestoreProgress();
        // Slider maxima are set to the requirements before UpdateSliders writes the values.
        if (logsSlider != null) logsSlider.maxValue = logsRequired;
        if (coalSlider != null) coalSlider.maxValue = coalRequired;
        if (coinsSlider != null) coinsSlider.maxValue = coinsRequired;
        UpdateSliders(); currentAmount = upgradeData.upgradeLevel; currentStage = GetStageFromLevel(upgradeData.upgradeLevel);
        // With a reveal still pending, the stage 1 visuals stay shown. CheckUpgrade then sees a
        // change from stage 1 to stage 2 and replays the final cinematic.
        if (currentStage == 2 && CardenSave.GetInt(PendingRevealKey, 0) != 0) currentStage = 1;
        ApplyVisuals();
    }

    /// <summary>
    /// Raises the level directly, bypassing resource requirements, and does not record to
    /// CardenSave.
    /// </summary>
    public void AddUpgradeProgress()
    {
        if (isUpgrading) return;
        upgradeData.upgradeLevel += addAmount;
        currentAmount = upgradeData.upgradeLevel;
        Debug.Log("Dock Progress: " + upgradeData.upgradeLevel);
        CheckUpgrade();
    }

    private void Awake()
    {
        // Scales the gangway plank along local z so its far end stops 0.0003 below the top of the
        // seal plank. For seal z 1, mesh max z 0.5 and scale z 2, the top is 2. With gangway z 0.2
        // and mesh max z 0.9, scale.z = (2 - 0.0003 - 0.2) / 0.9 ≈ 1.9997.
        var gangway = transform.Find("AnimLayer/StorageChest/AnimLayer/Model/Body/Body_01_(2)");
        var sealPlank = transform.Find("AnimLayer/StorageChest/AnimLayer/Model/Body/Body_01_(4)");
        if (gangway != null && sealPlank != null)
        {
            var gangwayMesh = gangway.GetComponent<MeshFilter>();
            var sealPlankMesh = sealPlank.GetComponent<MeshFilter>();
            if (gangwayMesh != null && sealPlankMesh != null && gangwayMesh.sharedMesh != null && sealPlankMesh.sharedMesh != null)
            {
                Vector3 scale = gangway.localScale;
                float sealTop = sealPlank.localPosition.z + sealPlankMesh.sharedMesh.bounds.max.z * sealPlank.localScale.z;
                scale.z = (sealTop - 0.0003f - gangway.localPosition.z) / gangwayMesh.sharedMesh.bounds.max.z;
                gangway.localScale = scale;
            }
        }
        // The plank adjustment above runs even on a duplicate that is about to be destroyed.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void CheckUpgrade()
    {
        Debug.Log("Chcked Upgrade");
        // Only a change of stage starts the cinematic. A level change within one stage only logs.
        int newStage = GetStageFromLevel(upgradeData.upgradeLevel);
        if (newStage != currentStage)
            StartCoroutine(DelayedUpgrade(newStage));
        Debug.Log($"UpgradeLevel: {upgradeData.upgradeLevel}");
        Debug.Log($"NewStage: {newStage}");
        Debug.Log($"CurrentStage: {currentStage}");
    }

    /// <summary>
    /// Plays the cinematic from oldStage to newStage. Final values are saved before this runs, so
    /// an interruption leaves only the reveal to replay.
    /// </summary>
    IEnumerator DelayedUpgrade(int newStage)
    {
        // A second request while one cinematic runs is dropped.
        if (isUpgrading) yield break;
        Debug.Log("Chcked Delayted ");
        isUpgrading = true;

        // Player control is captured before it is disabled, so the release can restore it exactly.
        // No player counts as allowed.
        bool previouslyMovable = playerMovement.Instance == null || playerMovement.Instance.CanMove;
        bool previouslyLookable = playerMovement.Instance == null || playerMovement.Instance.CanLook;

        if (DockBoatCam != null)
            DockBoatCam.SetActive(false);

        if (playerMovement.Instance != null)
            playerMovement.Instance.CanMove = false;

        Debug.Log($"UpgradeLevel: {upgradeData.upgradeLevel}");
        Debug.Log($"NewStage: {newStage}");
        Debug.Log($"CurrentStage: {currentStage}");

        // currentStage is still the old stage here and is overwritten later, so it is copied now.
        int oldStage = currentStage;

        CinemachineCamera upgradeCamera = DockUpgradeCamera != null ? DockUpgradeCamera.GetComponent<CinemachineCamera>() : null;
        // The camera's priority, enabled state, parent, local pose and sibling index are recorded
        // so the release delegate can put the camera back as it was.
        PrioritySettings previousPriority = upgradeCamera != null ? upgradeCamera.Priority : default;
        bool previousCameraEnabled = upgradeCamera != null && upgradeCamera.enabled;
        Transform cameraTransform = DockUpgradeCamera != null ? DockUpgradeCamera.transform : null;
        Transform cameraParent = cameraTransform != null ? cameraTransform.parent : null;
        Vector3 cameraPosition = cameraTransform != null ? cameraTransform.localPosition : Vector3.zero;
        Quaternion cameraRotation = cameraTransform != null ? cameraTransform.localRotation : Quaternion.identity;
        Vector3 cameraScale = cameraTransform != null ? cameraTransform.localScale : Vector3.one;
        int cameraSibling = cameraTransform != null ? cameraTransform.GetSiblingIndex() : 0;
        // A camera parented under the level-3 visuals is moved to this object
        // for the cinematic and restored afterwards.
        bool detachCamera = cameraTransform != null && level3 != null && cameraTransform.IsChildOf(level3.transform);
        if (detachCamera) cameraTransform.SetParent(transform, true);
        // Disposed when the coroutine ends or stops, alongside the finally.
        using var upgradeBlend = new RevealCameraBlend(upgradeCamera, 1.2f, 1.1f);
        if (playerMovement.Instance != null) playerMovement.Instance.CanLook = false;
        cinematicRendering = new DockCinematicRenderScope(DockUpgradeCamera, DockBoatCam);
        // Undoes everything the cinematic touched, in any exit path. It stops the boat approach on
        // the boat's own component and clears isUpgrading last.
        releaseConstruction = () =>
        {
            releaseConstruction = null;
            returnTerrainBlend?.Dispose(); returnTerrainBlend = null;
            boatCameraShot?.Dispose(); boatCameraShot = null;
            cinematicRendering?.Dispose(); cinematicRendering = null;
            if (boatApproachRoutine != null && NPCBoatTest.Instance != null) NPCBoatTest.Instance.StopCoroutine(boatApproachRoutine);
            boatApproachRoutine = null;
            if (DockUpgradeCamera != null) DockUpgradeCamera.SetActive(false);
            if (DockBoatCam != null) DockBoatCam.SetActive(false);
            if (upgradeCamera != null) { upgradeCamera.Priority = previousPriority; upgradeCamera.enabled = previousCameraEnabled; }
            if (detachCamera && cameraTransform != null)
            {
                cameraTransform.SetParent(cameraParent, false);
                cameraTransform.localPosition = cameraPosition;
                cameraTransform.localRotation = cameraRotation;
                cameraTransform.localScale = cameraScale;
                cameraTransform.SetSiblingIndex(cameraSibling);
            }
            if (playerMovement.Instance != null) playerMovement.Instance.CanMove = previouslyMovable;
            if (playerMovement.Instance != null) playerMovement.Instance.CanLook = previouslyLookable;
            if (HUDLogic.Instance != null) HUDLogic.Instance.ShowAllHUD();
            isUpgrading = false;
        };
        try
        {
            yield return TestingHand.CloseTerminalHandBeforeCinematic();

            if (upgradeCamera != null)
            {
                upgradeCamera.Priority = 150;
                upgradeCamera.enabled = true;
            }

            int stageForVisualIndex = oldStage; // stage that currently has visuals
            GameObject visualStage = GetStageObject(stageForVisualIndex);

            if (DockUpgradeCamera != null)
                DockUpgradeCamera.SetActive(true);
            if (HUDLogic.Instance != null)
                HUDLogic.Instance.HideAllHUD();

            yield return RevealCameraBlend.WaitForArrival(upgradeCamera);
            // If the camera never arrives, the cinematic is abandoned. The finally still releases
            // control, but the stage is not advanced.
            if (!RevealCameraBlend.HasArrived(upgradeCamera))
            {
                yield break;
            }
            // The old stage's animators are reset only when that stage has visuals.
            if (visualStage != null)
            {
                if (level1Animator != null)
                {
                    level1Animator.SetBool("Close", false);
                }
                if (newStage == 2)
                {
                    hideLevel2Anim();
                }
                if (HUDLogic.Instance != null)
                    HUDLogic.Instance.HideAllHUD();
            }

            // PREPARE NEW STAGE BEFORE SHOWING
            currentStage = newStage;
            // Switches the active stage object to newStage.
            ApplyVisuals();

            // Start the boat's approach while the construction camera holds on the dock.
            NPCBoatTest boat = newStage == 2 ? NPCBoatTest.Instance : null;
            // Only the final stage brings the boat. Its 8-second approach runs during the
            // following 8-second wait.
            Coroutine approach = boat != null ? boat.StartCoroutine(boat.PrepareDockApproach(8f)) : null;
            boatApproachRoutine = approach;
            yield return new WaitForSeconds(8f);

            // Wait, up to a limit, for the completed dock's non-looping
            // animations to finish before the boat arrives.
            if (newStage == 2 && level3 != null)
            {
                const float maxBakeWait = 10f;
                float waited = 0f;
                Animator[] dockAnimators = level3.GetComponentsInChildren<Animator>();
                // Waits up to 10 seconds of frame time. An animator counts as busy while layer 0
                // is in a transition or in a non-looping state with normalizedTime below 1.
                // Inactive or uninitialized animators and looping states never block.
                while (waited < maxBakeWait)
                {
                    bool busy = false;
                    foreach (Animator anim in dockAnimators)
                    {
                        if (!anim.isActiveAndEnabled || !anim.isInitialized) continue;
                        AnimatorStateInfo info = anim.GetCurrentAnimatorStateInfo(0);
                        if (anim.IsInTransition(0) || (!info.loop && info.length > 0f && info.normalizedTime < 1f))
                            busy = true;
                    }
                    if (!busy) break;
                    yield return null;
                    waited += Time.deltaTime;
                }

                Transform dockAnchor = level3.transform.Find("BuiltDock/AnimLayer/Boat Dock");
                NPCBoatTest boatTest = NPCBoatTest.Instance;
                if (boatTest != null && dockAnchor != null)
                {
                    // The boat finishes its prepared approach before the docking shot is built
                    // from PreparedDockingPath.
                    if (approach != null) yield return approach;
                    DockBoatCameraShot shot = new DockBoatCameraShot(DockUpgradeCamera, DockBoatCam, boatTest.PreparedDockingPath);
                    boatCameraShot = shot;
                    // Make the arrival area visible before the boat camera blends in.
                    if (boatTest.PreparedDockingPath != null && DockBoatCam != null)
                    {
                        cinematicRendering?.EnsureVisibleBounds(DockBoatCam.GetComponent<CinemachineCamera>(), boatTest.PreparedDockingPath.GetArrivalBounds());
                        cinematicRendering?.EnsureVisibleTerrain(DockBoatCam.GetComponent<CinemachineCamera>());
                    }
                    try
                    {
                        using var boatBlend = new RevealCameraBlend(DockBoatCam != null ? DockBoatCam.GetComponent<CinemachineCamera>() : null, 1.1f, 1.1f);
                        CinemachineCamera boatCamera = DockBoatCam != null ? DockBoatCam.GetComponent<CinemachineCamera>() : null;
                        yield return RevealCameraBlend.WaitForArrival(boatCamera);
                        // If the boat camera does not arrive, docking is skipped. The inner
                        // finally disposes the shot, and the outer finally releases control.
                        if (!RevealCameraBlend.HasArrived(boatCamera))
                        {
                            yield break;
                        }
                        yield return boatTest.DockAtCompletedDock(dockAnchor, 3f);
                        yield return new WaitForSeconds(BoatArrivalCameraHoldSeconds);
                        DockArrivalConfetti.Play(boatTest.transform);
                        yield return new WaitForSeconds(2f);

                        yield return ReturnDockCameraToPlayer(DockBoatCam);
                    }
                    finally
                    {
                        shot.Dispose(); boatCameraShot = null;
                    }
                }
            }

            // After the boat sequence the upgrade camera may already be off, and then no second
            // return blend is played.
            if (DockUpgradeCamera != null && DockUpgradeCamera.activeInHierarchy)
            {
                yield return ReturnDockCameraToPlayer(DockUpgradeCamera);
            }

            CardenSfx.Play(CardenSfxId.DockConstructionComplete, transform.position);
            // Only the final upgrade clears the pending reveal and saves a checkpoint.
            if (newStage == 2)
            {
                // Clearing the key here means an interruption before this point replays the reveal
                // on the next Start.
                CardenSave.DeleteKey(PendingRevealKey);
                QuestManager.Instance?.RefreshDockQuest(Resources.Load<QuestSO>("IslandJourney/Quest0"));
                CardenSave.RequestCheckpoint();
            }
        }
        finally
        {
            releaseConstruction?.Invoke();
        }
    }

    /// <summary>
    /// Turning the shot camera off hands the view back to the player camera. The terrain-safe blend
    /// is exposed in returnTerrainBlend while the blend runs, so the release delegate can dispose
    /// it if the cinematic stops early.
    /// </summary>
    IEnumerator ReturnDockCameraToPlayer(GameObject shotObject)
    {
        CinemachineCamera shot = shotObject != null ? shotObject.GetComponent<CinemachineCamera>() : null;
        using TerrainSafeCameraBlend terrainBlend = new TerrainSafeCameraBlend(shot, 1f, 1f, 2f, true);
        returnTerrainBlend = terrainBlend;
        if (shotObject != null) shotObject.SetActive(false);
        yield return RevealCameraBlend.Wait(shot);
        returnTerrainBlend = null;
    }

    /// <summary>
    /// Re-enables movement unconditionally rather than restoring a saved state.
    /// </summary>
    IEnumerator DelayDockCameraDisable(float delay)
    {
        yield return new WaitForSeconds(delay);
        if (DockUpgradeCamera != null)
            DockUpgradeCamera.SetActive(false);
        if (playerMovement.Instance != null)
            playerMovement.Instance.CanMove = true;
    }

    /// <summary>
    /// Stages outside 0 to 2 have no object.
    /// </summary>
    GameObject GetStageObject(int stage)
    {
        if (stage == 0) return basic;
        if (stage == 1) return level2;
        if (stage == 2) return level3;
        return null;
    }

    int GetStageFromLevel(int level)
    {
        if (level >= level3Requirement) return 2;
        if (level >= level2Requirement) return 1;
        return 0;
    }

    void ApplyVisuals()
    {
        // All three are hidden first, so exactly the current stage ends up active; an unknown
        // stage leaves all of them hidden.
        if (basic != null) basic.SetActive(false);
        if (level2 != null) level2.SetActive(false);
        if (level3 != null) level3.SetActive(false);

        GameObject stage = GetStageObject(currentStage);
        if (stage != null) stage.SetActive(true);
    }

    void ConfigureAlertOverlay()
    {
        // Without the material the UI keeps its existing materials. Otherwise every Graphic under
        // each slider's parent, including inactive ones, takes the material.
        var mat = Resources.Load<Material>("UI/HQProgressOverlay");
        if (mat == null) return;
        foreach (var slider in new[] { logsSlider, coalSlider, coinsSlider })
        {
            if (slider == null || slider.transform.parent == null) continue;
            foreach (var g in slider.transform.parent.GetComponentsInChildren<Graphic>(true)) g.material = mat;
        }
    }
    // ---------------- SLIDERS ----------------

    public void UpdateSliders()
    {
        // Assumes upgradeData is not null.
        if (logsSlider != null) logsSlider.value = upgradeData.logs;
        if (coalSlider != null) coalSlider.value = upgradeData.coal;
        if (coinsSlider != null) coinsSlider.value = upgradeData.coins;
    }

    // ---------------- BUTTONS ----------------

    public void AddLogs()
    {
        // Stops adding once the requirement is reached. Saving and checkpointing happen in
        // CheckAllRequirements.
        if (upgradeData.logs >= logsRequired)
            return;

        upgradeData.logs += addAmount;
        UpdateSliders();

        CheckAllRequirements();
    }

    public void AddCoal()
    {
        if (upgradeData.coal >= coalRequired)
            return;

        upgradeData.coal += addAmount;
        UpdateSliders();

        CheckAllRequirements();
    }

    public void AddCoins()
    {
        // Adds a single coin through the same path as cards.
        TryAddFromCard("Coin");
    }

    // ---------------- UPGRADE CHECK ----------------

    public void CheckAllRequirements()
    {
        // Skips when data is missing, a cinematic runs or the dock is finished.
        // CompleteRequirements is a no-op unless every count is met, but progress is still saved
        // and checkpointed.
        if (upgradeData == null || isUpgrading || upgradeData.upgradeLevel >= level3Requirement) return;

        CompleteRequirements();
        RecordProgress();
        CardenSave.RequestCheckpoint();
        UpdateSliders();

        CheckUpgrade();
    }
    // ---------------- OPTIONAL: RESET ----------------

    void ResetResources()
    {
        // Clears the counts in memory and on the sliders only; nothing is written to the save.
        upgradeData.logs = 0;
        upgradeData.coal = 0;
        upgradeData.coins = 0;
        UpdateSliders();
    }

    // ---------------- CARD CHECKING LOGIC HERE ----------------

    public bool TryAddFromCard(string type)
    {
        // Cards add one unit; only coins can take a larger amount, through TryContributeCoins.
        return TryAddResource(type, 1);
    }

    public bool TryContributeCoins(int requestedAmount)
    {
        return TryAddResource("Coin", requestedAmount);
    }

    /// <summary>
    /// Logs and coal always add exactly 1. Coins add the least of the request, the remaining need
    /// and the coin balance: stored 25 of 40, request 30 and balance 12 give 12, so next becomes
    /// 37.
    /// </summary>
    bool TryAddResource(string type, int requestedAmount)
    {
        if (upgradeData == null || isUpgrading || upgradeData.upgradeLevel >= level3Requirement) return false;
        int required;
        int stored;
        switch (type)
        {
            case "Log": required = logsRequired; stored = upgradeData.logs; break;
            case "Coal": required = coalRequired; stored = upgradeData.coal; break;
            case "Coin": required = coinsRequired; stored = upgradeData.coins; break;
            default: return false;
        }
        if (stored >= required) return false;
        int amount = type == "Coin" ? Mathf.Min(Mathf.Max(0, requestedAmount), required - stored, coinFXScript.Balance) : 1;
        if (amount <= 0) return false;
        int next = stored + amount;
        // next is fixed before the callback, so the callback writes that total and then completes
        // and records progress.
        System.Action add = () => {
            switch (type) { case "Log": upgradeData.logs = next; break; case "Coal": upgradeData.coal = next; break; case "Coin": upgradeData.coins = next; break; }
            CompleteRequirements();
            RecordProgress();
        };
        // Coins are stored through the callback given to TrySpendCoins, and a refused spend
        // returns false. Logs and coal are stored at once and checkpointed here.
        if (type == "Coin") { if (!coinFXScript.TrySpendCoins(amount, add)) return false; }
        else { add(); CardenSave.RequestCheckpoint(); }
        UpdateSliders(); CheckUpgrade(); return true;
    }
    public void AddFromCard(string type)
    {
        TryAddFromCard(type);
    }

    public void StartConstructionProject(bool playIntro = true)
    {
        // Only runs from below level2Requirement, so it starts construction once.
        if (upgradeData == null || isUpgrading || upgradeData.upgradeLevel >= level2Requirement) return;
        WalkieTalkieManager.MarkDockExplanationComplete();
        // The level and stage are saved and checkpointed before any visuals change, so an
        // interrupted intro still leaves the project started.
        upgradeData.upgradeLevel = level2Requirement;
        currentAmount = upgradeData.upgradeLevel;
        currentStage = GetStageFromLevel(currentAmount);
        RecordProgress(); CardenSave.RequestCheckpoint();
        if (playIntro) { StartCoroutine(ConstructionIntro()); return; }
        ApplyVisuals();
        if (level2Animator != null) level2Animator.SetBool("Close", true);
        UpdateSliders();
    }

    IEnumerator ConstructionIntro()
    {
        // Blend to the project camera, reveal the construction stage, then
        // hand control back to the player.
        isUpgrading = true;
        // The implicit Unity bool treats a destroyed player as missing.
        bool previouslyMovable = !playerMovement.Instance || playerMovement.Instance.CanMove;
        bool previouslyLookable = !playerMovement.Instance || playerMovement.Instance.CanLook;
        CinemachineCamera introCamera = DockProjectStartCamera ? DockProjectStartCamera.GetComponent<CinemachineCamera>() : null;
        PrioritySettings previousPriority = introCamera ? introCamera.Priority : default;
        using var introBlend = new RevealCameraBlend(introCamera, 1.2f, 1.1f);
        // Restores the intro camera's priority, player control and HUD, clears isUpgrading, and
        // disposes the terrain blend held in introTerrainBlend so OnDisable can also reach it.
        releaseConstruction = () => { releaseConstruction = null; introTerrainBlend?.Dispose(); introTerrainBlend = null; if (DockProjectStartCamera) DockProjectStartCamera.SetActive(false); if (introCamera) introCamera.Priority = previousPriority; if (playerMovement.Instance) playerMovement.Instance.CanMove = previouslyMovable; if (playerMovement.Instance) playerMovement.Instance.CanLook = previouslyLookable; if (HUDLogic.Instance) HUDLogic.Instance.ShowAllHUD(); isUpgrading = false; };
        try
        {
            if (introCamera != null) introTerrainBlend = new TerrainSafeCameraBlend(introCamera, 1.25f, 1f, 0f, false);
            if (introCamera) { introCamera.Priority = 150; introCamera.enabled = true; }
            if (playerMovement.Instance) playerMovement.Instance.CanMove = false;
            if (playerMovement.Instance) playerMovement.Instance.CanLook = false;
            if (HUDLogic.Instance) HUDLogic.Instance.HideAllHUD();
            if (DockProjectStartCamera) DockProjectStartCamera.SetActive(true);
            yield return RevealCameraBlend.WaitForArrival(introCamera);
            // If the camera never arrives, construction stays recorded but its visuals are not
            // applied until ApplyVisuals runs again.
            if (!RevealCameraBlend.HasArrived(introCamera)) yield break;
            // The 0.2-second pause happens only when the poof actually plays.
            if (DockConstructionPoof.Play(basic)) yield return new WaitForSeconds(.2f);
            ApplyVisuals();
            if (level2Animator != null) level2Animator.SetBool("Close", true);
            UpdateSliders();
            yield return new WaitForSeconds(3f);
            if (DockProjectStartCamera) DockProjectStartCamera.SetActive(false);
            // Priority is restored before waiting so the blend back to the player plays inside the
            // try; the release then repeats the same restore.
            if (introCamera) introCamera.Priority = previousPriority;
            yield return RevealCameraBlend.Wait(introCamera);
        }
        finally { releaseConstruction?.Invoke(); }
    }

    // ---------------- FORCE BUTTONS (TESTING) ----------------

    public GameObject DockProjectStartCamera;
    public Animator level1Animator;
    public Animator level2Animator;
    Transform currentPlayer;

    /// <summary>
    /// Sets the construction animator's Close flag to false, as DelayedUpgrade does when moving to
    /// stage 2.
    /// </summary>
    public void hideLevel2Anim()
    {
        if (level2Animator != null)
            level2Animator.SetBool("Close", false);
    }

    /// <summary>
    /// Sets the level directly for stage 1 or 2. Any other stage leaves the level unchanged, and
    /// CheckUpgrade runs either way. Nothing is saved, and the pending-reveal key is not set.
    /// </summary>
    public void ForceUpgradeToStage(int stage)
    {
        if (isUpgrading) return;

        if (stage == 1)
        {
            upgradeData.upgradeLevel = level2Requirement;
        }
        else if (stage == 2)
        {
            upgradeData.upgradeLevel = level3Requirement;
        }

        CheckUpgrade();
    }
}
