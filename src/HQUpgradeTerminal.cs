/*
 * Runs a headquarters upgrade site that collects logs, coal and coins, saves that progress through
 * CardenSave, and plays a camera cinematic when the upgrade level crosses a stage threshold.
 * Contributions arrive through the Add and TryAdd methods and converge on TryAddResource or
 * CheckAllRequirements. Once all three resources are full, CompleteRequirements raises
 * upgradeLevel and zeroes the resources, then RecordProgress saves the result and CheckUpgrade
 * compares the stage derived from the level with currentStage. A differing stage starts
 * DelayedUpgrade, which swaps the basic, level2 and level3 objects behind the isUpgrading lock.
 * Reaching stage 2 removes the terminal for good, both at the end of the cinematic and when a save
 * is loaded.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Unity.Cinemachine;
using System.Collections;

public class HQUpgradeTerminal : MonoBehaviour
{
    public HQUpgradeData upgradeData; // assign your data in Inspector
    [Header("Settings")]
    public int addAmount = 1;
    [Header("Upgrade Requirements")]
    public int level2Requirement = 1;
    public int level3Requirement = 2;

    /// <summary>
    /// Index of the visible stage object (0 basic, 1 level2, 2 level3). It changes only in
    /// RestoreSavedSceneState and midway through DelayedUpgrade.
    /// </summary>
    private int currentStage;

    [Header("Requirements")]
    public int logsRequired = 5;
    public int coalRequired = 5;
    public int coinsRequired = 60;

    /// <summary>
    /// Mirrors upgradeData.upgradeLevel after each change.
    /// </summary>
    public int currentAmount;

    public GameObject HQUpgradeCamera;
    [SerializeField] private GameObject completionSmoke;
    /// <summary>
    /// One-shot guard so RemoveCompletedTerminal spawns smoke and destroys the object at most once.
    /// </summary>
    private bool terminalRemoved;

    [Header("UI")]
    public Slider logsSlider;
    public Slider coalSlider;
    public Slider coinsSlider;
    
    [Header("Visuals")]
    public GameObject basic;
    public GameObject level2;
    public GameObject level3;
    [SerializeField] private GameObject h23Accessories;
    public bool IsBuilding => isUpgrading;
    /// <summary>
    /// True for the whole cinematic. While it is set, contributions, restores and new cinematics
    /// are refused.
    /// </summary>
    private bool isUpgrading;
    public Animator level1Animator;
    private Transform currentPlayer;

    private const string SavePrefix = "Upgrades.HQ.";
    private const string CecilDemoKey = "Story.Cecil.HQDemoContributed";
    private const string H23AccessoriesUnlockedKey = "Upgrades.HQ.H23AccessoriesUnlocked";

    /// <summary>
    /// Grants the one-time story contribution. It reloads saved progress first so the bonus is
    /// added on top of saved values, then saves them and sets the flag key so later calls return at
    /// once.
    /// </summary>
    public void DemonstrateCecilContribution()
    {
        if (upgradeData == null || CardenSave.GetInt(CecilDemoKey, 0) != 0)
            return;

        RestoreProgress();
        ApplyCecilDemo(upgradeData, logsRequired, coalRequired, false);
        RecordProgress();
        CardenSave.SetInt(CecilDemoKey, 1);
        CardenSave.RequestCheckpoint();
        UpdateSliders();
    }

    /// <summary>
    /// Adds up to two logs and two coal, but only at upgrade level 0 and only when not already
    /// contributed. It returns whether anything was applied.
    /// </summary>
    public static bool ApplyCecilDemo(HQUpgradeData data, int logRequirement, int coalRequirement, bool alreadyContributed)
    {
        if (data == null || alreadyContributed || data.upgradeLevel != 0) return false;
        data.logs = ResolveDemoAmount(data.logs, logRequirement);
        data.coal = ResolveDemoAmount(data.coal, coalRequirement);
        return true;
    }

    /// <summary>
    /// Adds up to 2 but always leaves the resource at least one short of the requirement, so the
    /// demo alone cannot fill it. With required 5: current 0 gives 0+min(2,4)=2, current 3 gives
    /// 3+min(2,1)=4, current 4 or 5 stays unchanged because max(0, …) is 0.
    /// </summary>
    private static int ResolveDemoAmount(int current, int required)
    {
        return current + Mathf.Min(2, Mathf.Max(0, required - current - 1));
    }

    void Awake()
    {
        // Stage references and thresholds have to be set before anything reads them.
        ConfigureStages();
        if (level2 != null)
            foreach (var body in level2.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.useGravity = false;
            }

        var signParent = transform.Find("Sign parent");
        // Runs only while the sign still carries the construction-row tag. Retagging it makes the
        // block run once, and the combined sign is then shown.
        if (signParent != null && signParent.CompareTag("FarmConstructionRow"))
        {
            signParent.gameObject.tag = "Untagged";
            var combinedSign = signParent.Find("Sign");
            if (combinedSign != null) combinedSign.gameObject.SetActive(true);
        }
    }

    private void ConfigureStages()
    {
        // Falls back to a scene root named exactly "H23Accessories" when nothing is assigned. Only
        // root objects are searched.
        if (h23Accessories == null)
            foreach (var root in gameObject.scene.GetRootGameObjects())
                if (root.name == "H23Accessories") { h23Accessories = root; break; }

        level2Requirement = 1;
        level3Requirement = 2;
        addAmount = 1;

        // Picks up the third stage from a sibling of the basic model when it is not assigned.
        if (level3 == null && basic != null && basic.transform.parent != null)
        {
            var sibling = basic.transform.parent.Find("HQ-003");
            if (sibling != null) level3 = sibling.gameObject;
        }
    }

    /// <summary>
    /// Loads the saved values clamped into valid ranges, so a missing key gives 0 and an oversized
    /// save is cut down. A saved coin count of 90 with 60 required loads as 60. Callers must check
    /// upgradeData for null first.
    /// </summary>
    private void RestoreProgress()
    {
        upgradeData.logs = Mathf.Clamp(CardenSave.GetInt(SavePrefix + "Logs", 0), 0, logsRequired);
        upgradeData.coal = Mathf.Clamp(CardenSave.GetInt(SavePrefix + "Coal", 0), 0, coalRequired);
        upgradeData.coins = Mathf.Clamp(CardenSave.GetInt(SavePrefix + "Coins", 0), 0, coinsRequired);
        // The level is capped at level3Requirement (2), the highest stage.
        upgradeData.upgradeLevel = Mathf.Clamp(CardenSave.GetInt(SavePrefix + "Level", 0), 0, level3Requirement);
    }

    private void RecordProgress()
    {
        CardenSave.SetInt(SavePrefix + "Logs", upgradeData.logs);
        CardenSave.SetInt(SavePrefix + "Coal", upgradeData.coal);
        CardenSave.SetInt(SavePrefix + "Coins", upgradeData.coins);
        CardenSave.SetInt(SavePrefix + "Level", upgradeData.upgradeLevel);
    }

    /// <summary>
    /// Does nothing unless all three resources have reached their requirements. It then advances
    /// the level by at least one, capped at the final threshold. The long arithmetic keeps a huge
    /// addAmount from overflowing before Min applies. From level 0 with addAmount 1 the result is
    /// min(2, 1) = 1, and from level 1 it is 2.
    /// </summary>
    private void CompleteRequirements()
    {
        if (upgradeData.logs < logsRequired || upgradeData.coal < coalRequired || upgradeData.coins < coinsRequired)
            return;

        upgradeData.upgradeLevel = (int)System.Math.Min(level3Requirement, (long)upgradeData.upgradeLevel + Mathf.Max(1, addAmount));
        currentAmount = upgradeData.upgradeLevel;
        // Each upgrade needs a fresh set of resources.
        upgradeData.logs = upgradeData.coal = upgradeData.coins = 0;
    }

    void Start()
    {
        // A save already at stage 2 has no use for the terminal, so it is removed without smoke.
        RestoreSavedSceneState();
        if (upgradeData != null && currentStage == 2)
            RemoveCompletedTerminal(false);
    }

    /// <summary>
    /// Rebuilds this object's state and the scene visuals from the save. It is skipped during the
    /// cinematic so the stage swap in progress is not undone.
    /// </summary>
    public void RestoreSavedSceneState()
    {
        if (upgradeData == null || isUpgrading) return;

        ConfigureStages();
        RestoreProgress();
        if (logsSlider != null) logsSlider.maxValue = logsRequired;
        if (coalSlider != null) coalSlider.maxValue = coalRequired;
        if (coinsSlider != null) coinsSlider.maxValue = coinsRequired;
        // The slider refresh only runs when this object is active in the hierarchy.
        if (gameObject.activeInHierarchy)
            UpdateSliders();
        currentAmount = upgradeData.upgradeLevel;
        currentStage = GetStageFromLevel(upgradeData.upgradeLevel);
        ApplyVisuals();
    }

    /// <summary>
    /// Raises the level directly, without checking resources, and lets CheckUpgrade start the
    /// cinematic when the stage changes. Progress made here is not written by RecordProgress.
    /// </summary>
    public void AddUpgradeProgress()
    {
        if (isUpgrading) return;

        upgradeData.upgradeLevel += addAmount;
        currentAmount = upgradeData.upgradeLevel;

        Debug.Log("HQ Progress: " + upgradeData.upgradeLevel);

        CheckUpgrade();
    }

    /// <summary>
    /// Compares only stages, so a level change inside the same stage starts no cinematic.
    /// </summary>
    void CheckUpgrade()
    {
        int targetStage = GetStageFromLevel(upgradeData.upgradeLevel);

        if (targetStage != currentStage)
        {
            StartCoroutine(DelayedUpgrade(targetStage));
        }
    }

    /// <summary>
    /// Only one cinematic can run at a time. A second call made while isUpgrading is set exits at
    /// once.
    /// </summary>
    IEnumerator DelayedUpgrade(int newStage)
    {
        if (isUpgrading) yield break;
        isUpgrading = true;
        // Records the current movement and look permissions so the finally block can put back what
        // was there, rather than turning both on. With no player instance the value counts as
        // enabled.
        bool wasMovementEnabled = playerMovement.Instance == null || playerMovement.Instance.CanMove;
        bool wasLookEnabled = playerMovement.Instance == null || playerMovement.Instance.CanLook;
        CinemachineCamera revealCamera = HQUpgradeCamera != null
            ? HQUpgradeCamera.GetComponent<CinemachineCamera>()
            : null;
        // Held until the coroutine finishes.
        using var revealBlend = new RevealCameraBlend(revealCamera, 1.1f, 1.1f);

        try
        {
            if (playerMovement.Instance != null)
                playerMovement.Instance.CanLook = false;
            if (playerMovement.Instance != null)
                playerMovement.Instance.CanMove = false;

            yield return TestingHand.CloseTerminalHandBeforeCinematic();

            if (ToolSystem.Instance != null)
            {
                ToolSystem.Instance.isInteractingWithObject = false;
                if (ToolSystem.Instance.SystemManagerScript != null)
                    ToolSystem.Instance.SystemManagerScript.isUtilityHandOpen = false;
                if (ToolSystem.Instance.HQTerminal != null)
                    CardenSfx.CloseTerminalChest(ToolSystem.Instance.HQTerminal);
            }

            int oldStage = currentStage;
            GameObject oldObject = GetStageObject(oldStage);

            if (HQUpgradeCamera != null)
                HQUpgradeCamera.SetActive(true);

            if (HUDLogic.Instance != null)
                HUDLogic.Instance.HideAllHUD();

            // If the reveal camera never arrives, the coroutine ends here. The finally block still
            // restores the player and HUD, but currentStage keeps the old value and the stage
            // objects stay as they were.
            yield return RevealCameraBlend.WaitForArrival(revealCamera);
            if (!RevealCameraBlend.HasArrived(revealCamera))
                yield break;

            if (oldObject != null && oldStage == 0 && level1Animator != null)
                level1Animator.SetBool("Close", true);

            // Going from stage 1 to 2 plays the opening clip backwards instead of using the flat
            // two-second pause.
            if (oldStage == 1 && newStage == 2)
                yield return ReverseStageTwo(oldObject);
            else
                yield return new WaitForSeconds(2f);

            // ReverseStageTwo may already have hidden this object. Hiding it again does no harm.
            if (oldObject != null)
                oldObject.SetActive(false);

            // The stage is committed before the reveal, so later checks see the new stage even
            // while the animation plays.
            currentStage = newStage;

            GameObject newObject = GetStageObject(newStage);
            yield return RevealStage(newObject, newStage);

            // Reaching stage 1 unlocks and saves the accessories flag.
            if (newStage == 1)
                UnlockStageAccessories();

            if (HQUpgradeCamera != null)
                HQUpgradeCamera.SetActive(false);

            // Waits for the blend away from the reveal camera before playing the completion sound.
            yield return RevealCameraBlend.Wait(revealCamera);
            CardenSfx.Play(CardenSfxId.HQUpgradeComplete, transform.position);

            oldObject = null;
        }
        finally
        {
            if (HQUpgradeCamera != null)
                HQUpgradeCamera.SetActive(false);

            if (playerMovement.Instance != null)
            {
                playerMovement.Instance.CanMove = wasMovementEnabled;
                playerMovement.Instance.CanLook = wasLookEnabled;
            }

            if (HUDLogic.Instance != null)
                HUDLogic.Instance.ShowAllHUD();

            isUpgrading = false;
        }
        // Sits after the finally block, so the terminal is removed only when the cinematic reached
        // its end.
        if (newStage == 2) RemoveCompletedTerminal(true);
    }

    /// <summary>
    /// Finds the first animator whose controller contains the "HQ2Open" clip and plays that clip in
    /// reverse by sampling it manually. The stairs shrink to nothing over the first 0.35 seconds.
    /// With a 1.5 s clip at elapsed 0.175 s, it samples time 1.325 and the stairs are at half
    /// scale.
    /// </summary>
    private static IEnumerator ReverseStageTwo(GameObject stage)
    {
        if (stage == null) yield break;
        Animator animator = null;
        AnimationClip clip = null;
        foreach (var candidate in stage.GetComponentsInChildren<Animator>(true))
        {
            if (candidate.runtimeAnimatorController == null) continue;
            foreach (var current in candidate.runtimeAnimatorController.animationClips)
            {
                if (current.name != "HQ2Open") continue;
                animator = candidate;
                clip = current;
                break;
            }
            if (clip != null) break;
        }
        // Without the clip, the wait matches the default two-second pause.
        if (clip == null)
        {
            yield return new WaitForSeconds(2f);
            yield break;
        }
        bool wasEnabled = animator.enabled;
        var stairs = stage.transform.Find("Worn Stone Replacement");
        Vector3 stairScale = stairs != null ? stairs.localScale : Vector3.one;
        // The animator is disabled so it cannot overwrite the manually sampled pose each frame.
        animator.enabled = false;
        try
        {
            for (float elapsed = 0f; elapsed < clip.length; elapsed += Time.deltaTime)
            {
                clip.SampleAnimation(animator.gameObject, Mathf.Max(0f, clip.length - elapsed));
                if (stairs != null) stairs.localScale = stairScale * (1f - Mathf.Clamp01(elapsed / 0.35f));
                yield return null;
            }
            clip.SampleAnimation(animator.gameObject, 0f);
            stage.SetActive(false);
        }
        finally
        {
            if (animator != null) clip.SampleAnimation(animator.gameObject, clip.length);
            if (animator != null) animator.enabled = wasEnabled;
            if (stairs != null) stairs.localScale = stairScale;
        }
    }

    /// <summary>
    /// Shows the new stage object. Stage 2 pops up from zero scale with smoke and confetti, while
    /// the other stages appear at once, and for stage 1 the stairs scale in later.
    /// </summary>
    private static IEnumerator RevealStage(GameObject stage, int stageIndex)
    {
        if (stage == null) yield break;
        if (stageIndex == 2)
        {
            // Freezes the final HQ3Anim pose before the pop so the stage does not play its own
            // animation while it scales.
            FreezeCompletedStagePose(stage, stageIndex);
            Vector3 scale = stage.transform.localScale;
            // Covers only enabled renderers whose names start with "Body_". If none match, a
            // one-unit box at the stage position is used as the effect anchor.
            Bounds constructionShape = new Bounds(stage.transform.position, Vector3.one);
            bool foundConstructionShape = false;
            foreach (var renderer in stage.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.enabled || !renderer.name.StartsWith("Body_", System.StringComparison.Ordinal)) continue;
                if (!foundConstructionShape) { constructionShape = renderer.bounds; foundConstructionShape = true; }
                else constructionShape.Encapsulate(renderer.bounds);
            }
            var windows = stage.GetComponent<HQ3WindowSet>()?.windows;
            Tween pop = null;
            try
            {
                stage.transform.localScale = Vector3.zero;
                stage.SetActive(true);
                if (windows != null) windows.SetActive(false);
                // OutBack with overshoot 1.15 lets the scale go briefly past full size before it
                // settles. Linking to the stage kills the tween if the stage is destroyed.
                pop = stage.transform.DOScale(scale, 0.9f)
                    .SetEase(Ease.OutBack, 1.15f)
                    .SetLink(stage, LinkBehaviour.KillOnDestroy);
                while (pop.IsActive() && !pop.IsComplete()) yield return null;
                // Setting the recorded scale explicitly guards against an early-killed tween
                // leaving a partial size.
                stage.transform.localScale = scale;
                if (windows != null) windows.SetActive(true);
                PlayStageThreeCelebration(constructionShape);
                yield return new WaitForSeconds(2f);
            }
            finally
            {
                if (pop != null && pop.IsActive()) pop.Kill();
                if (stage != null) stage.transform.localScale = scale;
                if (windows != null && stage != null) windows.SetActive(stage.activeInHierarchy);
            }
        }
        else
        {
            var stairs = stageIndex == 1 ? stage.transform.Find("Worn Stone Replacement") : null;
            // The stairs build-in runs only for stage 1 and only when the stairs object is active
            // on its own. Otherwise the stage simply shows for three seconds.
            bool showConstructionTimeline = stairs != null && stairs.gameObject.activeSelf;
            Vector3 stairScale = stairs != null ? stairs.localScale : Vector3.one;
            if (showConstructionTimeline) stairs.gameObject.SetActive(false);
            if (stageIndex == 1)
                foreach (var animator in stage.GetComponentsInChildren<Animator>(true))
                {
                    if (animator.runtimeAnimatorController == null) continue;
                    foreach (var clip in animator.runtimeAnimatorController.animationClips)
                    {
                        if (clip.name != "HQ2Open") continue;
                        // An animator that is already enabled is left alone. A disabled one, such
                        // as one frozen by FreezeCompletedStagePose, is re-enabled and rebound so
                        // the opening clip plays from its start when the stage activates.
                        if (animator.enabled) break;
                        animator.enabled = true;
                        animator.Rebind();
                        break;
                    }
                }
            stage.SetActive(true);
            if (showConstructionTimeline)
            {
                // Two seconds plus one matches the three-second wait of the plain path.
                yield return new WaitForSeconds(2f);
                stairs.localScale = Vector3.zero;
                stairs.gameObject.SetActive(true);
                stairs.DOScale(stairScale, 0.35f).SetEase(Ease.OutCubic).SetLink(stairs.gameObject, LinkBehaviour.KillOnDestroy);
                yield return new WaitForSeconds(1f);
            }
            else yield return new WaitForSeconds(3f);
        }
    }

    /// <summary>
    /// Spawns three smoke puffs across the base of the building and one confetti burst above it,
    /// and does nothing outside play mode. With the Body_ bounds 10 units wide, the puffs sit at x
    /// offsets of -2.2, 0 and +2.2 from the center, 1 unit above the bottom of the bounds.
    /// </summary>
    private static void PlayStageThreeCelebration(Bounds bounds)
    {
        if (!Application.isPlaying) return;
        Vector3 center = new Vector3(bounds.center.x, bounds.min.y + 1f, bounds.center.z);
        GameObject smokePrefab = SleepManager.Instance?.closeSmoke;
        if (smokePrefab != null)
            for (int side = -1; side <= 1; side++)
            {
                var puff = Object.Instantiate(smokePrefab, center + Vector3.right * (bounds.size.x * 0.22f * side), Quaternion.identity);
                puff.name = "HQ3 construction smoke";
                puff.transform.localScale *= 5f;
                foreach (var particle in puff.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particle.main;
                    main.loop = false;
                    // Hierarchy scaling makes the fivefold transform scale also enlarge the
                    // particles. Turning looping off lets the puff end before it is destroyed at
                    // 15 seconds.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                Object.Destroy(puff, 15f);
            }
        var confettiPrefab = Resources.Load<GameObject>("Story/DockArrivalConfetti");
        if (confettiPrefab != null)
        {
            var confetti = Object.Instantiate(confettiPrefab, center + Vector3.up * 4f, Quaternion.identity);
            confetti.name = "HQ3 upgrade celebration confetti";
            // Destroys the confetti after the lifetime returned by DockArrivalConfetti.Configure.
            float lifetime = DockArrivalConfetti.Configure(confetti);
            confetti.transform.localScale *= 2f;
            foreach (var particle in confetti.GetComponentsInChildren<ParticleSystem>(true))
            {
                var renderer = particle.GetComponent<ParticleSystemRenderer>();
                // Only particle systems that are active and have an enabled renderer are started,
                // without their children.
                if (particle.gameObject.activeInHierarchy && renderer != null && renderer.enabled) particle.Play(false);
            }
            Object.Destroy(confetti, lifetime);
        }
        CardenSfx.PlayPlacementPoof(center);
    }

    /// <summary>
    /// Removes the finished terminal. With playSmoke set, a smoke puff and poof sound are placed at
    /// the center of the chest's combined renderer bounds. The prefab is the assigned
    /// completionSmoke, or else the SleepManager's closeSmoke.
    /// </summary>
    private void RemoveCompletedTerminal(bool playSmoke)
    {
        if (terminalRemoved) return;
        terminalRemoved = true;
        if (playSmoke)
        {
            GameObject smokePrefab = completionSmoke != null ? completionSmoke : (SleepManager.Instance != null ? SleepManager.Instance.closeSmoke : null);
            Transform chest = transform.Find("StorageChest/AnimLayer/Model/Body");
            Vector3 smokePosition = chest != null ? chest.position : transform.position;
            if (chest != null)
            {
                var chestRenderers = chest.GetComponentsInChildren<MeshRenderer>(true);
                if (chestRenderers.Length > 0)
                {
                    Bounds bounds = chestRenderers[0].bounds;
                    foreach (var renderer in chestRenderers) bounds.Encapsulate(renderer.bounds);
                    smokePosition = bounds.center;
                }
            }
            if (smokePrefab != null)
            {
                GameObject puff = Instantiate(smokePrefab, smokePosition, Quaternion.identity);
                CardenSfx.PlayPlacementPoof(smokePosition);
                Destroy(puff, 10f);
            }
        }
        if (logsSlider != null)
        {
            // The progress HUD is taken to be the sliders' grandparent. It is destroyed only when
            // it carries HQTerminalProgressUI, so an unrelated parent is left alone.
            Transform hud = logsSlider.transform.parent.parent;
            if (hud.GetComponent<HQTerminalProgressUI>() != null)
            {
                hud.gameObject.SetActive(false);
                Destroy(hud.gameObject);
            }
        }
        // Clears the tool and alert singletons' references so they do not keep pointing at this
        // object after it is destroyed.
        if (ToolSystem.Instance != null && ToolSystem.Instance.collidingObj == gameObject)
            ToolSystem.Instance.collidingObj = null;
        if (RaycastShowAlert.Instance != null && RaycastShowAlert.Instance.lastHitObject == gameObject)
            RaycastShowAlert.Instance.lastHitObject = null;
        // Deactivating first hides the terminal at once, because Destroy only takes effect at the
        // end of the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Waits the given delay, then hides the upgrade camera and turns player movement back on, no
    /// matter what it was before.
    /// </summary>
    private IEnumerator DelayHQCameraDisable(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (HQUpgradeCamera != null)
        {
            HQUpgradeCamera.SetActive(false);
        }

        if (playerMovement.Instance != null)
            playerMovement.Instance.CanMove = true;
    }

    /// <summary>
    /// Any index other than 0, 1 or 2 gives null, and callers skip null objects.
    /// </summary>
    GameObject GetStageObject(int stage)
    {
        if (stage == 0) return basic;
        if (stage == 1) return level2;
        if (stage == 2) return level3;
        return null;
    }

    /// <summary>
    /// Checks the highest threshold first. With the forced thresholds 1 and 2, level 0 gives stage
    /// 0, level 1 gives stage 1, and level 2 or more gives stage 2.
    /// </summary>
    int GetStageFromLevel(int level)
    {
        if (level >= level3Requirement) return 2;
        if (level >= level2Requirement) return 1;
        return 0;
    }

    /// <summary>
    /// Saves the unlock before showing the accessories, so a reload keeps them visible.
    /// </summary>
    private void UnlockStageAccessories()
    {
        CardenSave.SetInt(H23AccessoriesUnlockedKey, 1);
        CardenSave.RequestCheckpoint();
        if (h23Accessories != null)
            h23Accessories.SetActive(true);
        HomeEditorManager.Instance?.RefreshHQStageAccessories();
    }

    /// <summary>
    /// Hides all three stage objects, then shows only the current one in its finished pose.
    /// </summary>
    void ApplyVisuals()
    {
        // Sets the accessories flag for any save already at stage 1 or higher, even if the flag
        // was never written.
        if (currentStage >= 1 && CardenSave.GetInt(H23AccessoriesUnlockedKey, 0) == 0)
            CardenSave.SetInt(H23AccessoriesUnlockedKey, 1);
        if (h23Accessories != null)
            h23Accessories.SetActive(CardenSave.GetInt(H23AccessoriesUnlockedKey, 0) != 0);
        if (basic != null) basic.SetActive(false);
        if (level2 != null) level2.SetActive(false);
        if (level3 != null) level3.SetActive(false);

        GameObject current = GetStageObject(currentStage);

        if (current != null)
        {
            current.SetActive(true);
            FreezeCompletedStagePose(current, currentStage);
        }
    }

    /// <summary>
    /// Holds an animated stage in its final pose. The animator is disabled and the last frame of
    /// HQ2Open (stage 1) or HQ3Anim (stage 2) is sampled, so re-enabling the object does not replay
    /// the animation. Stage 0 is left as it is.
    /// </summary>
    private static void FreezeCompletedStagePose(GameObject stage, int stageIndex)
    {
        string finalClip = stageIndex == 2 ? "HQ3Anim" : stageIndex == 1 ? "HQ2Open" : null;
        if (stage == null || finalClip == null) return;
        foreach (var animator in stage.GetComponentsInChildren<Animator>(true))
        {
            if (animator.runtimeAnimatorController == null) continue;
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip.name != finalClip) continue;
                animator.enabled = false;
                clip.SampleAnimation(animator.gameObject, clip.length);
                break;
            }
        }
    }

    /// <summary>
    /// Sets up the progress UI, then copies the current resource counts into any sliders that
    /// exist.
    /// </summary>
    public void UpdateSliders()
    {
        HQTerminalProgressUI.Configure(this);
        if (logsSlider != null)
            logsSlider.value = upgradeData.logs;

        if (coalSlider != null)
            coalSlider.value = upgradeData.coal;

        if (coinsSlider != null)
            coinsSlider.value = upgradeData.coins;
    }

    /// <summary>
    /// Adds addAmount (forced to 1) straight to the logs while they are below the requirement.
    /// CheckAllRequirements then saves and may complete the upgrade.
    /// </summary>
    public void AddLogs()
    {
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

    /// <summary>
    /// Contributes one coin through the same path as cards.
    /// </summary>
    public void AddCoins()
    {
        TryAddFromCard("Coin");
    }

    /// <summary>
    /// Does nothing once the final level is reached, so a finished terminal writes no more saves.
    /// </summary>
    public void CheckAllRequirements()
    {
        if (upgradeData == null) return;
        if (isUpgrading) return;
        if (upgradeData.upgradeLevel >= level3Requirement) return;

        CompleteRequirements();

        RecordProgress();
        CardenSave.RequestCheckpoint();
        UpdateSliders();
        CheckUpgrade();
    }

    /// <summary>
    /// Zeroes the three resources in memory and refreshes the sliders without saving.
    /// </summary>
    void ResetResources()
    {
        upgradeData.logs = 0;
        upgradeData.coal = 0;
        upgradeData.coins = 0;

        UpdateSliders();
    }

    /// <summary>
    /// Cards always contribute exactly one unit of "Log", "Coal" or "Coin". Any other type returns
    /// false.
    /// </summary>
    public bool TryAddFromCard(string type)
    {
        return TryAddResource(type, 1);
    }

    /// <summary>
    /// Contributes up to requestedAmount coins in one call, limited as in TryAddResource.
    /// </summary>
    public bool TryContributeCoins(int requestedAmount)
    {
        return TryAddResource("Coin", requestedAmount);
    }

    /// <summary>
    /// Adds resources and reports success. It refuses during the cinematic, at the final level, for
    /// unknown types, and when the resource is already full.
    /// </summary>
    private bool TryAddResource(string type, int requestedAmount)
    {
        if (upgradeData == null || isUpgrading || upgradeData.upgradeLevel >= level3Requirement) return false;
        int required;
        int current;
        switch (type)
        {
            case "Log":
                required = logsRequired;
                current = upgradeData.logs;
                break;
            case "Coal":
                required = coalRequired;
                current = upgradeData.coal;
                break;
            case "Coin":
                required = coinsRequired;
                current = upgradeData.coins;
                break;
            default:
                return false;
        }

        if (current >= required)
            return false;

        // Coins take the smallest of the requested amount (negative counts as 0), the remaining
        // need and the wallet balance. With 60 required, 50 held, 25 requested and a balance of 8,
        // that is 8. Logs and coal always add exactly 1.
        int amount = type == "Coin"
            ? Mathf.Min(Mathf.Max(0, requestedAmount), required - current, coinFXScript.Balance)
            : 1;
        if (amount <= 0) return false;
        // The target value is worked out now, so the update applies the same total whenever it
        // runs.
        int next = current + amount;
        System.Action apply = () =>
        {
            switch (type)
            {
                case "Log": upgradeData.logs = next; break;
                case "Coal": upgradeData.coal = next; break;
                case "Coin": upgradeData.coins = next; break;
            }
            CompleteRequirements();
            RecordProgress();
        };
        // For coins, the update is handed to coinFXScript.TrySpendCoins, which decides when it
        // runs. If that call returns false, the method stops without refreshing the UI.
        if (type == "Coin")
        {
            if (!coinFXScript.TrySpendCoins(amount, apply)) return false;
        }
        else
        {
            apply();
            // On the log and coal path, the save checkpoint is requested right after the update.
            CardenSave.RequestCheckpoint();
        }

        UpdateSliders();
        CheckUpgrade();
        return true;
    }
    /// <summary>
    /// Same as TryAddFromCard, with the result discarded.
    /// </summary>
    public void AddFromCard(string type)
    {
        TryAddFromCard(type);
    }
}
