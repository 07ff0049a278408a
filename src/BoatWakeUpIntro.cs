/*
 * Covers the screen with black eyelids at startup and opens them once gameplay has settled. After
 * each scene load, a scene named "Main" or one holding a playerMovement gets a new instance. That
 * instance copies eye settings from any intro already in the scene, builds the overlay, waits a
 * frame and runs Play, then resumes the tutorial conversation and destroys itself. Play locks
 * movement and look and lets gravity settle the player while it waits. It then animates the
 * opening, restores the locks and removes the overlay. The HUD eyes animator stays disabled and
 * hidden until release.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Black screen that opens like waking eyes.
/// Movement and look stay locked until the player has settled on the ground for two
/// consecutive ready frames after action maps and the HUD finish initialising.
/// </summary>
public sealed class BoatWakeUpIntro : MonoBehaviour
{
    [SerializeField] Animator eyes;
    [SerializeField] AnimationClip wakeUpClip;
    public bool IsPlaying { get; private set; }
    public bool HasOpenedFully { get; private set; }
    /// <summary>
    /// Set by PrepareBlackScreen and Play; only the instance held in gateOwner clears it, so one
    /// instance's release does not lift another's block.
    /// </summary>
    public static bool BlocksConversation { get; private set; }
    static BoatWakeUpIntro gateOwner;
    BoatWakeEyelids eyelids;
    bool legacySuppressed;
    bool legacyWasEnabled;
    CanvasVisibilityGate legacyVisibility;

    /// <summary>
    /// Clears the static gate before scenes load, so a value left from an earlier play session does
    /// not carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetGate() { BlocksConversation = false; gateOwner = null; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void RegisterStartupCover()
    {
        // Removing the handler first keeps it from being registered twice.
        SceneManager.sceneLoaded -= CoverFirstFrame;
        SceneManager.sceneLoaded += CoverFirstFrame;
    }

    static void CoverFirstFrame(Scene scene, LoadSceneMode mode)
    {
        bool hasPlayer = false;
        BoatWakeUpIntro source = null;
        foreach (var root in scene.GetRootGameObjects())
        {
            hasPlayer |= root.GetComponentInChildren<playerMovement>(true) != null;
            // Inactive children are searched too; the first intro found lends its animator and
            // clip to the new cover.
            if (source == null) source = root.GetComponentInChildren<BoatWakeUpIntro>(true);
        }
        if (!NeedsStartupCover(scene.name, hasPlayer)) return;
        RemoveStaleCovers(scene);
        var coverObject = new GameObject("Startup Eyes Opening");
        SceneManager.MoveGameObjectToScene(coverObject, scene);
        var cover = coverObject.AddComponent<BoatWakeUpIntro>();
        cover.CopyLegacyEyesFrom(source);
        cover.PrepareBlackScreen();
        cover.StartCoroutine(cover.PlayResume());
    }

    public static bool NeedsStartupCover(string sceneName, bool hasPlayer) => sceneName == "Main" || hasPlayer;

    public static int RemoveStaleCovers(Scene scene)
    {
        int removed = 0;
        foreach (var root in scene.GetRootGameObjects())
        {
            // Only root objects with the overlay's name that hold eyelids are removed, and the
            // overlay of the current owner is kept.
            if (root.name != "Morning Wake-Up Blackout" || root.GetComponentInChildren<BoatWakeEyelids>(true) == null) continue;
            if (gateOwner != null && gateOwner.eyelids != null && gateOwner.eyelids.transform.IsChildOf(root.transform)) continue;
            root.SetActive(false);
            if (Application.isPlaying) Destroy(root); else DestroyImmediate(root);
            removed++;
        }
        return removed;
    }

    void CopyLegacyEyesFrom(BoatWakeUpIntro source)
    {
        if (source == null) return;
        eyes = source.eyes;
        wakeUpClip = source.wakeUpClip;
    }

    IEnumerator PlayResume()
    {
        yield return null;
        yield return Play(true, false);
        TutorialResumeProgress.ResumeConversation();
        Destroy(gameObject);
    }

    public void PrepareBlackScreen()
    {
        if (eyelids != null) return;
        // A screen-space overlay at the highest short sorting order draws above canvases with
        // lower order. DontSave keeps the overlay out of saved scenes. An opening of 0 is fully
        // black.
        var canvasObject = new GameObject("Morning Wake-Up Blackout", typeof(RectTransform), typeof(Canvas));
        canvasObject.hideFlags = HideFlags.DontSave;
        SceneManager.MoveGameObjectToScene(canvasObject, gameObject.scene);
        var canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = short.MaxValue;
        var overlay = new GameObject("Eyelids", typeof(RectTransform), typeof(CanvasRenderer), typeof(BoatWakeEyelids));
        overlay.transform.SetParent(canvasObject.transform, false);
        var rect = overlay.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        eyelids = overlay.GetComponent<BoatWakeEyelids>();
        eyelids.color = Color.black; eyelids.SetOpening(0f);
        // Whichever instance built the latest overlay decides when conversation is unblocked.
        gateOwner = this; BlocksConversation = true;
    }

    public void ReleaseBlackScreen(bool restoreLegacy = true)
    {
        IsPlaying = false;
        if (restoreLegacy) RestoreLegacyEyes();
        if (eyelids != null)
        {
            // The canvas is deactivated first so it vanishes this frame, because Destroy takes
            // effect later.
            var canvasObject = eyelids.transform.parent.gameObject; canvasObject.SetActive(false);
            if (Application.isPlaying) Destroy(canvasObject); else DestroyImmediate(canvasObject);
        }
        eyelids = null;
        if (gateOwner == this) { gateOwner = null; BlocksConversation = false; }
    }

    /// <summary>
    /// A second release finds no eyelids and no suppressed eyes, so repeating it changes nothing.
    /// </summary>
    void OnDestroy() { ReleaseBlackScreen(); }
    void OnDisable() { ReleaseBlackScreen(); }

    static bool SettleOnGround(playerMovement player, CharacterController controller, float deltaTime)
    {
        if (player == null || controller == null || !controller.enabled || Time.timeScale <= 0f) return false;
        float step = Mathf.Clamp(deltaTime, 0f, 0.05f);
        // When grounded, a small -2 speed keeps contact. Otherwise gravity acts over a step capped
        // at 0.05 s, with fall speed capped at -30. With a gravity of 20, each capped step lowers
        // the speed by 1.
        player.verticalVelocity = controller.isGrounded ? -2f : Mathf.Max(player.verticalVelocity - player.gravity * step, -30f);
        controller.Move(Vector3.up * (player.verticalVelocity * step));
        return controller.isGrounded;
    }

    /// <summary>
    /// Adds the frame time only for ready frames no longer than 0.15 s, and otherwise restarts from
    /// 0. For example, 0.1 plus a ready 0.016 frame gives 0.116, while a 0.2 s hitch resets the
    /// total.
    /// </summary>
    public static float AccumulateReadyTime(float settledTime, bool ready, float frameTime) =>
        ready && frameTime > 0f && frameTime <= 0.15f ? settledTime + frameTime : 0f;

    public static float OpeningAtTime(float seconds)
    {
        // A rise to 0.62, a brief blink back to 0.45, then a settling ease to full.
        if (seconds <= 0.7f) return Mathf.SmoothStep(0f, 0.62f, Mathf.Clamp01(seconds / 0.7f));
        // At 0.35 s the opening is 0.31, at 0.95 s it is 0.45, and from 1.25 s on it is 1.
        if (seconds <= 0.95f) return Mathf.SmoothStep(0.62f, 0.45f, (seconds - 0.7f) / 0.25f);
        return Mathf.SmoothStep(0.45f, 1f, Mathf.Clamp01((seconds - 0.95f) / 0.3f));
    }

    /// <summary>
    /// Eases from open (1) to closed (0) over 0.45 s; at 0.225 s the value is 0.5.
    /// </summary>
    public static float ClosingAtTime(float seconds) => Mathf.SmoothStep(1f, 0f, Mathf.Clamp01(seconds / 0.45f));

    public void BindLegacyEyes(Animator animator) => eyes = animator;

    /// <summary>
    /// Shows the overlay fully open, and so invisible, with the HUD eyes hidden, so that a later
    /// CloseEyes starts from open. It does nothing while an animation is running.
    /// </summary>
    public void PrepareOpenEyes()
    {
        if (IsPlaying) return;
        PrepareBlackScreen();
        SuppressLegacyEyes();
        eyelids.SetOpening(1f);
    }

    // Closes the eyelids over unscaled time, so it also runs while gameplay is paused.
    public IEnumerator CloseEyes()
    {
        if (IsPlaying) yield break;
        // The overlay is left closed at the end, and nothing here releases it.
        PrepareBlackScreen(); SuppressLegacyEyes(); IsPlaying = true; HasOpenedFully = false;
        try
        {
            for (float elapsed = 0f; elapsed < 0.45f; elapsed += Time.unscaledDeltaTime)
            { eyelids.SetOpening(ClosingAtTime(elapsed)); yield return null; }
            eyelids.SetOpening(0f);
        }
        finally { IsPlaying = false; }
    }

    // Opens the eyes; with waitForGameplayReady the screen stays black until gameplay is ready.
    public IEnumerator Play(bool waitForGameplayReady = true, bool keepLegacyHidden = false)
    {
        if (IsPlaying) yield break;
        PrepareBlackScreen();
        if (eyes == null && defaultMapNav.Instance != null) eyes = defaultMapNav.Instance.HUDEyesAnim;
        var player = playerMovement.Instance;
        var controller = player != null ? player.GetComponent<CharacterController>() : null;
        // The current locks are saved so the finally block restores them rather than forcing them
        // on.
        bool movement = player != null && player.CanMove, look = player != null && player.CanLook;
        IsPlaying = true; HasOpenedFully = false; BlocksConversation = true;
        SuppressLegacyEyes();
        try
        {
            if (player != null) { player.CanMove = false; player.CanLook = false; }
            eyelids.SetOpening(0f);
            SetLegacyEyesFullyOpen(); yield return null;
            int readyFrames = 0; float guard = 0f;
            // Needs two ready frames in a row, and any failed check resets the count. After 8 s of
            // unscaled time the wait ends even if gameplay never became ready.
            while (waitForGameplayReady && readyFrames < 2 && guard < 8f)
            {
                // Apply gravity every frame during the black screen so the player settles onto the ground.
                if (player != null) { player.CanMove = false; player.CanLook = false; }
                var input = ActionMapManager.Instance; var camera = Camera.main;
                readyFrames = SettleOnGround(player, controller, Time.deltaTime) && player != null && player.isActiveAndEnabled &&
                    ToolSystem.Instance != null && ToolSystem.Instance.isActiveAndEnabled && HUDLogic.Instance != null &&
                    HUDLogic.Instance.isActiveAndEnabled && input != null && input.isActiveAndEnabled &&
                    !string.IsNullOrEmpty(input.actionMap1Name) && camera != null && camera.isActiveAndEnabled &&
                    gameObject.scene.isLoaded && Time.timeScale > 0f ? readyFrames + 1 : 0;
                guard += Time.unscaledDeltaTime;
                eyelids.SetOpening(0f);
                yield return null;
            }
            // The 1.25 s span equals the end of OpeningAtTime (0.95 + 0.3). Because elapsed grows
            // after each yield, the first frame shows opening 0.
            float elapsed = 0f;
            while (elapsed < 1.25f)
            {
                if (waitForGameplayReady) SettleOnGround(player, controller, Time.deltaTime);
                eyelids.SetOpening(OpeningAtTime(elapsed));
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            // HasOpenedFully becomes true one frame after the fully open state is shown.
            if (eyelids != null)
            {
                eyelids.SetOpening(1f);
                yield return null;
                HasOpenedFully = true;
            }
        }
        finally
        {
            // Runs when the iterator finishes or is disposed. With keepLegacyHidden set, the HUD
            // eyes stay hidden.
            if (player != null) { player.CanMove = movement; player.CanLook = look; }
            IsPlaying = false;
            ReleaseBlackScreen(!keepLegacyHidden);
        }
    }

    void SuppressLegacyEyes()
    {
        if (eyes == null && defaultMapNav.Instance != null) eyes = defaultMapNav.Instance.HUDEyesAnim;
        if (eyes == null || legacySuppressed) return;
        // Runs once per suppression. The animator's enabled state is saved for RestoreLegacyEyes,
        // and the eyes are hidden through a gate entry keyed to this instance, with a CanvasGroup
        // added if none exists.
        legacyWasEnabled = eyes.enabled; legacySuppressed = true;
        eyes.enabled = false; SetLegacyEyesFullyOpen();
        var visibility = eyes.GetComponent<CanvasGroup>();
        if (visibility == null) visibility = eyes.gameObject.AddComponent<CanvasGroup>();
        legacyVisibility = CanvasVisibilityGate.For(visibility);
        legacyVisibility.SetHidden(this, true, 0f);
    }

    void RestoreLegacyEyes()
    {
        if (!legacySuppressed) return;
        legacySuppressed = false;
        if (eyes == null) { legacyVisibility?.SetHidden(this, false, 0f); legacyVisibility = null; return; }
        SetLegacyEyesFullyOpen();
        // Plays EyesOpen from its start and updates at zero time so the open pose applies at once,
        // before the saved enabled state returns.
        if (eyes.gameObject.activeInHierarchy && eyes.runtimeAnimatorController != null)
        { eyes.SetBool("EyesOpen", true); eyes.Play("EyesOpen", 0, 0f); eyes.Update(0f); }
        eyes.enabled = legacyWasEnabled;
        legacyVisibility?.SetHidden(this, false, 0f);
        legacyVisibility = null;
    }

    void SetLegacyEyesFullyOpen()
    {
        if (eyes == null) return;
        // With a clip assigned, its last frame is sampled; otherwise the first frame of the
        // controller's clip named EyeAnimations is used.
        if (wakeUpClip != null)
        {
            wakeUpClip.SampleAnimation(eyes.gameObject, wakeUpClip.length);
        }
        else if (eyes.runtimeAnimatorController != null)
        {
            foreach (var clip in eyes.runtimeAnimatorController.animationClips)
                if (clip.name == "EyeAnimations") { clip.SampleAnimation(eyes.gameObject, 0f); break; }
        }
    }
}
