using DG.Tweening;
using System.Collections;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class SleepManager : MonoBehaviour
{
    public static SleepManager Instance;

    [Header("References")]
    public GameObject sleepUIRoot;
    public GameObject closeSmoke;
    public GameObject innerCam;
    public GameObject outterCam;
    public Animator HUDEyesAnim;

    // State
    public bool isSleeping = false;
    public bool CanWakeUp => isActiveAndEnabled && isSleeping && !sleepTransitionActive;
    bool sleepTransitionActive;
    bool wakeCommitted;
    bool independentSleep;
    int sleepNight = -1;

    GameObject selectedCamp;
    GameObject activeCamp;
    Coroutine alertRoutine;
    GameObject activatedSleepHUD;
    BoatWakeUpIntro sleepEyes;
    BoatWakeUpIntro SleepEyes
    {
        get
        {
            if (sleepEyes == null)
            {
                sleepEyes = gameObject.AddComponent<BoatWakeUpIntro>();
                sleepEyes.BindLegacyEyes(HUDEyesAnim);
            }
            return sleepEyes;
        }
    }
    public GameObject NoSleepHUD;
    public TextMeshProUGUI NoSleepText;

    public bool hasPlayerSlept = false;

    public const string CompletedSleepKey = "Tutorial.HasCompletedSleep.v1";

    public void CompleteSleep()
    {
        hasPlayerSlept = true;
        CardenSave.SetInt(CompletedSleepKey, 1);
        CardenSave.RequestCheckpoint();
    }

    void Start()
    {
        HQTentSleep.ConfigureHQ();
        RestoreSleepProgress();
    }

    // Awake can be ordered before Cecil's Start. This runs after scene objects
    // initialize, while preserving old peaceful/never-slept saves.
    public void RestoreSleepProgress()
    {
        // The stored key wins when present. Otherwise a save that is past tutorial phase 0 falls
        // back to Cecil's dialogue progress, where 7 or more on a version-1 state counts as having
        // slept.
        hasPlayerSlept = CardenSave.GetInt(CompletedSleepKey, 0) != 0;
        // Saves that already hold the key, or are still at phase 0, keep the value read from the
        // key. Missing keys there read as 0, meaning not slept.
        if (CardenSave.HasKey(CompletedSleepKey) ||
            TutorialResumeProgress.Phase == 0)
            return;

        NPCDialogueData cecil = TutorialDialogueManager.Instance != null
            ? TutorialDialogueManager.Instance.CecilDialogueData : null;
        if (cecil == null)
            return;

        try
        {
            NPCDialogueProgress.State state = JsonUtility.FromJson<NPCDialogueProgress.State>(
                CardenSave.GetString(NPCDialogueProgress.Key(cecil), ""));
            hasPlayerSlept = state != null && state.version == 1 &&
                             state.progress >= 7;
        }
        catch (System.Exception)
        {
            hasPlayerSlept = false;
        }
    }

    void Awake()
    {
        // Duplicates destroy their whole GameObject. Their OnDisable then sees Instance != this
        // and leaves the live manager untouched.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    public void BindSleepTarget(GameObject target)
    {
        // Retargeting must never reach into a sleeping/transitioning camp: the
        // finally block of WakeRoutine is the restoration path, and clearing
        // references mid-control-callback only guaranteed camera-bound actions.
        if (isSleeping)
            return;

        // Camp and cameras are cleared before the tag checks, so any rejected target leaves
        // nothing bound.
        selectedCamp = null;
        innerCam = outterCam = null;
        if (target == null || !target.CompareTag("SleepZone"))
            return;

        // Prefer HQ's explicit components; walking ancestors from a shared
        // HQ collider could attach Cecil's dialogue or an unrelated camp.
        HQTentSleep hq = target.GetComponentInParent<HQTentSleep>(true);
        if (hq != null)
        {
            selectedCamp = hq.gameObject;
            innerCam = hq.InnerCamera;
            outterCam = hq.OuterCamera;
            return;
        }

        // The walk goes from the hit object up to the nearest ancestor tagged Camp. The first
        // match wins.
        for (Transform candidate = target.transform;
             candidate != null;
             candidate = candidate.parent)
        {
            if (candidate.CompareTag("Camp"))
            {
                selectedCamp = candidate.gameObject;
                break;
            }
        }
        if (selectedCamp == null)
            return;

        // Inactive children are included. If several children share a name, the last one in
        // hierarchy order is kept.
        foreach (Transform child in selectedCamp.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "InnerCam")
                innerCam = child.gameObject;
            if (child.name == "CameraComp")
                outterCam = child.gameObject;
        }
    }

    public void EnterSleep() //Called from your Tool System or Input
    {
        // Re-entry is refused while sleeping or transitioning, so a second press cannot start
        // another SleepRoutine.
        if (!isActiveAndEnabled || sleepTransitionActive || isSleeping ||
            lightingManager.Instance == null)
            return;

        if (CecilEveningOuting.BlocksSleep)
        {
            // Only one alert runs at a time. Restarting it resets the hide timer so the notice
            // stays for its full duration.
            if (alertRoutine != null)
                StopCoroutine(alertRoutine);
            alertRoutine = StartCoroutine(ShowOutingAlert());
            return;
        }

        // Check if it is allowed to sleep
        if (!lightingManager.Instance.CanSleepNow)
        {
            if (alertRoutine != null) StopCoroutine(alertRoutine);
            alertRoutine = StartCoroutine(ShowDaytimeAlert());
            return;
        }

        // SleepZone is a polished sleep surface, but not a camp/cabin. Do not
        // retry the focus row after it; the authored surface is the sleep target.
        GameObject sleepTarget = RaycastShowAlert.Instance != null ? RaycastShowAlert.Instance.lastHitObject : null;
        // If the aimed object is not a SleepZone, the tool system's colliding object is used
        // instead.
        if (sleepTarget == null || !sleepTarget.CompareTag("SleepZone"))
            sleepTarget = ToolSystem.Instance != null ? ToolSystem.Instance.collidingObj : null;
        BindSleepTarget(sleepTarget);

        // This flow ENDS with StartSleep(). Every single thing it needs must be proven HERE, up front.
        // The checks inside StartSleep are too late: by then the eyes are closed over a black screen and
        // an undone sleep is a soft-lock nobody can escape with the HUD hidden. Proving it kills the class.
        if (selectedCamp == null || !selectedCamp.activeInHierarchy ||
            innerCam == null || outterCam == null || sleepUIRoot == null ||
            HUDLogic.Instance == null || ActionMapManager.Instance == null ||
            RaycastShowAlert.Instance == null)
        {
            return;
        }

        if (alertRoutine != null) StopCoroutine(alertRoutine);
        alertRoutine = null;

        if (NoSleepHUD != null)
            NoSleepHUD.SetActive(false);

        // Latch the camp here. WakeRoutine re-reads innerCam/outterCam as it
        // switches views, and prompt retargeting can rewrite those fields mid-sleep.
        activeCamp = selectedCamp;
        // The night is captured at bedtime because WakeUpNextDay advances currentDay before
        // TreeStumpRegrowth reads it. A value of -1 means no sleep is in progress.
        sleepNight = lightingManager.Instance.currentDay;
        // Whether this sleep counts as independent is decided at bedtime, not at wake. Waking
        // later cannot change the answer.
        independentSleep = WalkieTalkieManager.CanCountIndependentSleep;
        wakeCommitted = false;
        StartCoroutine(SleepRoutine());
    }

    IEnumerator ShowOutingAlert()
    {
        if (NoSleepHUD != null) NoSleepHUD.SetActive(true);
        if (NoSleepText != null)
            NoSleepText.text = CecilEveningOuting.SleepAdvice;

        // Realtime waits keep the notice timing correct even if timeScale is 0.
        yield return new WaitForSecondsRealtime(3f);

        if (NoSleepHUD != null) NoSleepHUD.SetActive(false);
        alertRoutine = null;
    }

    IEnumerator ShowDaytimeAlert()
    {
        if (NoSleepHUD != null) NoSleepHUD.SetActive(true);

        if (NoSleepText != null) NoSleepText.text = "You can sleep once dusk settles in";

        yield return new WaitForSecondsRealtime(2f);

        if (NoSleepHUD != null) NoSleepHUD.SetActive(false);
        alertRoutine = null;
    }

    IEnumerator SleepRoutine()
    {
        sleepTransitionActive = true;
        isSleeping = true;

        if (soundManager.Instance != null)
        {
            soundManager.Instance.SuspendMusicForSleep();
        }

        CardenQueuedSfx.Play("SleepRustle");
        // The eyes are put into the open state before the HUD is prepared, so the close tween
        // starts from open.
        SleepEyes.PrepareOpenEyes();
        PrepareSleepHUD();

        // Suspend gameplay + show sleeping camera
        HUDLogic.Instance.HideAllHUD();
        RaycastShowAlert.Instance.allowRaycast = false;
        ActionMapManager.Instance.SleepMapActive();
        innerCam.SetActive(true);
        var sleepingCamera = innerCam.GetComponent<CinemachineCamera>();
        yield return RevealCameraBlend.WaitForArrival(sleepingCamera);
        // If the camera never arrives, everything is undone before the eyes close. Nothing has
        // been saved or advanced at that point.
        if (!RevealCameraBlend.HasArrived(sleepingCamera))
        {
            RestoreGameplay();
            yield break;
        }

        // Eyes close and screen goes black
        yield return SleepEyes.CloseEyes();
        // This save happens while the screen is black, before any day advance. A quit now reloads
        // into the pre-wake day.
        CardenSave.SaveNow();
        if (innerCam != null) innerCam.SetActive(false);

        if (outterCam != null) outterCam.SetActive(true);
        var receiptCamera = outterCam != null ? outterCam.GetComponent<CinemachineCamera>() : null;
        yield return RevealCameraBlend.WaitForArrival(receiptCamera);
        // A failure here also restores gameplay. The day has not advanced yet, so the sleep is
        // simply abandoned.
        if (!RevealCameraBlend.HasArrived(receiptCamera))
        {
            RestoreGameplay();
            yield break;
        }
        if (sleepUIRoot != null)
            sleepUIRoot.SetActive(true);

        // Eyes open and screen fades in
        yield return SleepEyes.Play(waitForGameplayReady: false, keepLegacyHidden: true);
        // The wake path stays closed until the eyes have fully opened on the receipt view.
        sleepTransitionActive = false;
    }

    public void OnWakeUp(InputAction.CallbackContext context)
    {
        if (context.performed)
            TryWakeUp();
    }

    // Shared by the controller/keyboard `WakeUp` action and by the receipt's
    // own Click = Wake up prompt. There must be exactly one wake path; both
    // launch this single gated coroutine. Returns whether the request started,
    // so a prompt can honestly report that it is not possible yet.
    public bool TryWakeUp()
    {
        if (!CanWakeUp)
            return false;

        StartCoroutine(WakeRoutine());
        return true;
    }

    IEnumerator WakeRoutine()
    {
        // Remain in the Sleep map until restoration. Re-enabling Player here
        // would allow interact/tool/sprint/jump/run/aim to race the eye tweens.
        sleepTransitionActive = true;
        // The finally block runs on normal completion, on yield break, and when StopAllCoroutines
        // ends the routine. Restoration therefore happens exactly once on every exit.
        try
        {
            yield return SleepEyes.CloseEyes();

            // The camera is read before HideSleepView deactivates it, so the return blend can
            // still be awaited afterwards.
            var returningCamera = outterCam != null ? outterCam.GetComponent<CinemachineCamera>() : null;
            HideSleepView();

            // Without a lighting manager the day cannot advance. The finally block still restores
            // play with no progress recorded.
            if (lightingManager.Instance == null)
                yield break;
            TreeStumpRegrowth.OnCompletedNightSleep(sleepNight);
            // Capture before campfire extinction destroys its authored seat
            // and any suitcase/contents check that may test it.
            TentSuitcasePosition.Record(activeCamp);
            // The first-sleep flag and the checkpoint are recorded before the day advances. Their
            // order relative to WakeUpNextDay is fixed by this sequence.
            CompleteSleep();
            lightingManager.Instance.WakeUpNextDay();
            CecilMorningCheckIn.RecordWake(lightingManager.Instance.currentDay);
            // A day slept outside the independent grace window permanently
            // opts this save out, even if Cecil's cooldown later clears.
            if (independentSleep)
                WalkieTalkieManager.RecordIndependentSleep(lightingManager.Instance.currentDay);
            // From here on, Update no longer cancels when activeCamp goes missing, so the campfire
            // destroyed below does not trigger CancelSleep.
            wakeCommitted = true;
            // Only destroy the shared gameplay campfire after every restoration
            // step is safe. HQ camps are never consumed.
            if (activeCamp != null && ShouldConsumeCamp(activeCamp))
            {
                // The position and rotation are copied first because the camp is destroyed before
                // the smoke is spawned at its place.
                Vector3 campPosition = activeCamp.transform.position;
                Quaternion campRotation = activeCamp.transform.rotation;
                // Deactivating before Destroy hides the camp in the same frame. Destroy takes
                // effect only at the end of the frame.
                activeCamp.SetActive(false);
                Destroy(activeCamp);
                activeCamp = null;
                if (closeSmoke != null)
                {
                    Instantiate(closeSmoke, campPosition, campRotation);
                    CardenSfx.PlayPlacementPoof(campPosition);
                }
            }

            yield return new WaitForSecondsRealtime(0.5f);
            yield return RevealCameraBlend.Wait(returningCamera);

            // The second save comes after the day has advanced and any campfire has been consumed,
            // so the saved state matches the morning.
            CardenSave.SaveNow();
            CardenSfx.PlayWakeUp();
            yield return SleepEyes.Play(waitForGameplayReady: true, keepLegacyHidden: false);
        }
        finally
        {
            RestoreGameplay();
        }
    }

    void Update()
    {
        if (isSleeping && !wakeCommitted && (activeCamp == null || !activeCamp.activeInHierarchy))
            CancelSleep();
    }

    public static bool ShouldConsumeCamp(GameObject camp)
    {
        return camp != null && camp.GetComponent<HQTentSleep>() == null;
    }

    public void CancelSleep()
    {
        // This is captured before StopAllCoroutines. RestoreGameplay runs only if a sleep or
        // transition was actually under way, so an idle cancel leaves the player state alone.
        bool endingLocalTransition = isSleeping || sleepTransitionActive;

        // This also stops a running WakeRoutine, whose finally block then restores gameplay.
        StopAllCoroutines();
        alertRoutine = null;

        if (NoSleepHUD != null)
            NoSleepHUD.SetActive(false);

        if (endingLocalTransition)
            RestoreGameplay();
    }

    void HideSleepView()
    {
        if (sleepUIRoot != null) sleepUIRoot.SetActive(false);
        if (innerCam != null) innerCam.SetActive(false);
        if (outterCam != null) outterCam.SetActive(false);
    }

    void SetEyes(bool open)
    {
        if (HUDEyesAnim != null)
        {
            HUDEyesAnim.SetBool("EyesOpen", open);
        }
    }

    void PrepareSleepHUD()
    {
        if (sleepUIRoot != null)
        {
            foreach (Image image in sleepUIRoot.GetComponentsInChildren<Image>(true))
            {
                if (image.name == "Receipt Card")
                {
                    if (image.GetComponent<SleepRecapPaperStack>() == null)
                        image.gameObject.AddComponent<SleepRecapPaperStack>();

                    SleepWakePrompt prompt = image.GetComponent<SleepWakePrompt>();
                    if (prompt == null)
                        prompt = image.gameObject.AddComponent<SleepWakePrompt>();
                    prompt.Initialize(this);
                }
            }
        }

        // The parent HUD is forced on only if it holds the eyes animator and was off. Only that
        // forced activation is undone later.
        Transform hud = sleepUIRoot != null ? sleepUIRoot.transform.parent : null;
        if (hud != null && HUDEyesAnim != null &&
            HUDEyesAnim.transform.IsChildOf(hud) && !hud.gameObject.activeSelf)
        {
            // The fading mask may also be used during orientation pauses while
            // this HUD is closed. Keep only sleep's forced UI activation.
            activatedSleepHUD = hud.gameObject;
            activatedSleepHUD.SetActive(true);
        }

        if (HUDEyesAnim != null)
        {
            // Sleep owns the eyes, but broad reticle resets must not politely
            // reopen them over the first frame.
            HUDEyesAnim.updateMode = AnimatorUpdateMode.UnscaledTime;
            SetEyes(true);
        }
    }

    void RestoreSleepHUD()
    {
        if (activatedSleepHUD != null)
            activatedSleepHUD.SetActive(false);
        activatedSleepHUD = null;
    }

    void RestoreGameplay()
    {
        // This is read before the flags are cleared. Music, tools, raycast and the input map are
        // restored only when a sleep actually ended.
        bool endedGameplaySleep = isSleeping || sleepTransitionActive;
        isSleeping = false;
        sleepTransitionActive = false;
        sleepNight = -1;
        HideSleepView();
        // This uses the backing field, not the property, so a restore never creates the eyes
        // component just to release it.
        sleepEyes?.ReleaseBlackScreen(restoreLegacy: true);
        SetEyes(true);
        RestoreSleepHUD();
        // Bindings are cleared so the next EnterSleep has to re-prove its camp and cameras.
        selectedCamp = activeCamp = null;
        outterCam = innerCam = null;
        if (!endedGameplaySleep)
            return;

        if (soundManager.Instance != null)
        {
            soundManager.Instance.ResumeMusicAfterSleep();
        }

        // Only touch live player state after the sleep flag is false.
        ToolSystem.Instance?.OnClose();
        if (RaycastShowAlert.Instance != null)
            RaycastShowAlert.Instance.allowRaycast = true;
        HUDLogic.Instance?.ResetAllHUDAnimations();
        ActionMapManager.Instance?.EnableDefaultMap();
    }

    // If a new root scene starts before a queued wake finishes, the local
    // coroutine dies with its scene. Restore timeline-wide map/time state.
    void OnDisable()
    {
        // Only the registered instance cancels. Without this, input maps and HUD could stay in
        // sleep mode after the scene unloads mid-wake.
        if (Instance == this)
            CancelSleep();
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
