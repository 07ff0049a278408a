/*
 * Drives one rod's animator, looping reel sound and timer bubble through four stages (Idle, Cast,
 * Nibble, caught), working with the FishingManager singleton. The manager registers the rod in
 * Start and calls in to start casting, schedule a random nibble, pass reel taps and cancel, while
 * Update runs the current stage each frame. During Nibble the timer and progress bar mirror each
 * other (bar = timer / nibbleDuration × 100): the timer drains at a rate that moves from the early
 * toward the final multiplier as the bar fills, taps refill it, zero lets the fish escape and 100
 * completes the catch. LateUpdate reads the animator's Reel layer to keep the reel sound's pitch
 * in step with the animation.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class FishingRod : MonoBehaviour
{
    [Header("References")]
    public Animator animator;
    public Transform lineSpawnPoint;
    public GameObject FishingTimerObj;
    public Slider progressBar;
    public Image bubble;
    private Image reelProgressFill;
    /// <summary>
    /// Set once, the first time a fill image is found, so the captured color is the untinted one.
    /// </summary>
    private bool hasReelProgressOriginalColor;

    private AudioSource reelSoundSource;
    private Sound reelSound;

    private Coroutine prematurePullRoutine;
    /// <summary>
    /// True while the player holds the reel input; it picks the reel direction while the fish
    /// controls the reel.
    /// </summary>
    private bool reelInputHeld;
    /// <summary>
    /// Remembers that UpdateReelDirection last put the animator in fish-controlled mode, so the
    /// exit reset runs once instead of every frame.
    /// </summary>
    private bool fishDrivenReel;
    /// <summary>
    /// Hashed once so the per-frame SetFloat calls avoid a string lookup.
    /// </summary>
    private static readonly int ReelDirection = Animator.StringToHash("ReelDirection");

    [Header("Sprites")]
    public Sprite CastingPowerBubble;
    public Sprite NibblingBubble;
    [Header("Stage Durations")]
    public float nibbleDuration = 10f;

    [Header("Reel Tap Difficulty")]
    [SerializeField, Min(0.1f)] private float earlyReelDrainMultiplier = 0.85f;
    [SerializeField, Min(0.1f)] private float finalReelDrainMultiplier = 2.1f;
    [SerializeField, Min(0.1f)] private float reelDrainCurve = 1.5f;

    [Header("Reel Progress Colors")]
    [SerializeField] private Color reelDangerColor = new Color32(244, 67, 54, 255);
    [SerializeField] private Color reelMidColor = new Color32(255, 205, 55, 255);
    [SerializeField] private Color reelCaughtColor = new Color32(76, 205, 92, 255);
    private Color reelProgressOriginalColor = Color.white;

    /// <summary>
    /// During Nibble this holds the bar's value expressed in seconds of nibbleDuration; at zero the
    /// fish escapes.
    /// </summary>
    private float timer;
    private bool goingUp = true;
    /// <summary>
    /// Gates the per-frame stage processing in Update.
    /// </summary>
    private bool timerActive = false;

    public enum FishingStage { Idle, Cast, Nibble, caught }
    private FishingStage currentStage = FishingStage.Idle;

    /// <summary>
    /// The fish controls the reel only while this is the manager's current rod, canReelFish is set
    /// and the state is Reeling or Nibbling. In that mode the direction is 1 with input held and
    /// -0.65 otherwise, so the reel runs backward. On leaving that mode the input flag is cleared,
    /// the direction goes back to forward and Reel is turned off. Outside that mode nothing is
    /// written, so Reel values set by other methods survive.
    /// </summary>
    private void UpdateReelDirection()
    {
        FishingManager manager = FishingManager.Instance;
        bool fishControlsReel = manager != null && manager.currentRod == this &&
            manager.canReelFish &&
            (manager.CurrentState == FishingManager.FishingState.Reeling ||
                manager.CurrentState == FishingManager.FishingState.Nibbling);

        if (animator == null)
        {
            return;
        }

        if (fishControlsReel)
        {
            fishDrivenReel = true;
            animator.SetFloat(ReelDirection, reelInputHeld ? 1f : -0.65f);
            animator.SetBool("Reel", true);
        }
        else if (fishDrivenReel)
        {
            fishDrivenReel = false;
            reelInputHeld = false;
            animator.SetFloat(ReelDirection, 1f);
            animator.SetBool("Reel", false);
        }
    }

    /// <summary>
    /// Re-evaluates at once so the reel turns backward on release instead of on the next Update.
    /// </summary>
    public void ReleaseReelInput()
    {
        reelInputHeld = false;
        UpdateReelDirection();
    }

    /// <summary>
    /// Reel sound plays only while the Reel layer's current state is named "Reel", the Reel bool is
    /// set, the layer weight is above zero and the game is not paused; any failed check stops the
    /// source.
    /// </summary>
    private void LateUpdate()
    {
        if (animator == null || !animator.isActiveAndEnabled)
        {
            StopReelSound();
            return;
        }

        int layerIndex = animator.GetLayerIndex("Reel");
        if (layerIndex < 0)
        {
            StopReelSound();
            return;
        }

        AnimatorStateInfo reelState = animator.GetCurrentAnimatorStateInfo(layerIndex);
        bool reeling = reelState.IsName("Reel") && animator.GetBool("Reel") && animator.GetLayerWeight(layerIndex) > 0f;
        if (!reeling || Time.timeScale == 0f)
        {
            StopReelSound();
            return;
        }

        soundManager manager = soundManager.Instance;
        if (manager == null)
        {
            StopReelSound();
            return;
        }

        if (reelSound == null)
        {
            // Cached after the first match; until a sound with this group and a clip exists, the
            // search repeats each frame and nothing plays.
            reelSound = manager.sounds.Find(s => s.groupId == "FishReelFast" && s.clip != null);
        }
        if (reelSound == null)
        {
            return;
        }

        if (reelSoundSource == null)
        {
            // Created lazily on first need as a looping, fully 2D source on the rod itself.
            reelSoundSource = gameObject.AddComponent<AudioSource>();
            reelSoundSource.playOnAwake = false;
            reelSoundSource.loop = true;
            reelSoundSource.spatialBlend = 0f;
        }

        // Clip, mixer group and volume are reapplied every frame, so changes in the sound manager
        // take effect while looping.
        reelSoundSource.clip = reelSound.clip;
        reelSoundSource.outputAudioMixerGroup = manager.sfxGroup;
        reelSoundSource.volume = reelSound.volume;
        float pitch = CalculateReelAudioPitch(reelSound.pitch, animator.speed * reelState.speed,
            reelState.speedMultiplier, Time.timeScale);
        // A zero pitch means paused or stopped motion, so the loop is stopped.
        if (pitch <= 0f)
        {
            StopReelSound();
            return;
        }

        reelSoundSource.pitch = pitch;

        // Starts only when not already playing, so the loop is not restarted each frame.
        if (!reelSoundSource.isPlaying)
        {
            reelSoundSource.Play();
        }
    }

    /// <summary>
    /// Returns 0 when paused or when either speed is zero; otherwise multiplies in two clamped
    /// steps, ignoring sign, so backward reeling keeps a positive pitch. Example: cue 1, animation
    /// 1, direction -0.65, timeScale 1 gives 1 then 0.65. Cue 1.2 with animation 3 gives 3.6,
    /// clamped to 3, then 3 × 1 = 3.
    /// </summary>
    public static float CalculateReelAudioPitch(float cuePitch, float animationSpeed,
        float directionSpeed, float timeScale)
    {
        if (timeScale <= 0f || animationSpeed == 0f || directionSpeed == 0f)
        {
            return 0f;
        }

        float basePitch = Mathf.Clamp(cuePitch * Mathf.Abs(animationSpeed), 0.01f, 3f);
        return Mathf.Clamp(basePitch * Mathf.Abs(directionSpeed) * timeScale, 0.01f, 3f);
    }

    private void StopReelSound()
    {
        if (reelSoundSource != null)
        {
            reelSoundSource.Stop();
        }
    }

    /// <summary>
    /// LateUpdate stops running while disabled, so the loop is stopped here to keep it from playing
    /// on.
    /// </summary>
    private void OnDisable()
    {
        StopReelSound();
    }

    private void Start()
    {
        // Caches the fill and its original color before any tint is applied.
        CacheReelProgressFill();
        FishingManager.Instance?.RegisterRod(this);
    }

    private void OnDestroy()
    {
        // Unregisters only if the manager still exists.
        FishingManager manager = FishingManager.Instance;
        if (manager != null)
        {
            manager.UnregisterRod(this);
        }
    }

    // ---------- Cast Animation Control ----------
    public void PlayCastAnim()
    {
        if (animator != null)
            animator.SetBool("Cast", true);
    }

    public void StopCastAnim()
    {
        if (animator != null)
            animator.SetBool("Cast", false);
    }

    // ---------- Animation Reset ----------
    public void ResetAnimations()
    {
        // Clearing fishDrivenReel skips the exit reset; if the fish still controls the reel, the
        // next Update enters fish mode again.
        StopReelSound();
        reelInputHeld = false;
        fishDrivenReel = false;
        if (animator != null)
        {
            animator.SetFloat(ReelDirection, 1f);
            animator.SetBool("Reel", false);
            animator.SetBool("FishPull", false);
            animator.SetBool("Cast", false);
        }
    }

    // ---------- Timer UI Handling ----------
    public void ShowFishingTimer()
    {
        if (FishingTimerObj == null)
            return;

        // Kills a running hide tween whose OnComplete would otherwise deactivate the timer after
        // it is shown.
        FishingTimerObj.transform.DOKill();

        // Pops in from zero only when hidden or mid-tween; an already full-size timer is left
        // alone.
        if (!FishingTimerObj.activeSelf || FishingTimerObj.transform.localScale != Vector3.one)
        {
            FishingTimerObj.SetActive(true);
            FishingTimerObj.transform.localScale = Vector3.zero;
            FishingTimerObj.transform.DOScale(1f, 0.5f).SetEase(Ease.OutBack);
        }
    }

    public void HideFishingTimer()
    {
        if (FishingTimerObj == null || !FishingTimerObj.activeSelf)
            return;

        FishingTimerObj.transform.DOKill();

        // Deactivation waits until the shrink finishes.
        FishingTimerObj.transform.DOScale(0f, 0.3f).SetEase(Ease.InBack)
            .OnComplete(() => FishingTimerObj.SetActive(false));

        // Returning to Idle stops Update from running Nibble; a caught stage is kept.
        if (currentStage != FishingStage.caught)
            SetStage(FishingStage.Idle);
    }

    // ---------- Fishing Flow ----------
    public void StartCastingTimer()
    {
        // progressBar must be assigned here; unlike CancelFishing there is no null check.
        ShowFishingTimer();
        timer = 0f;
        goingUp = true;
        progressBar.value = 0f;
        SetStage(FishingStage.Cast);
        RunCastStage();
    }

    public void RandomNibble(float minimumDelay = 2f, float maximumDelay = 12f)
    {
        // Stops every coroutine on this rod, including an earlier nibble wait and a premature-pull
        // pulse, so one nibble timer is pending at most.
        StopAllCoroutines();
        StartCoroutine(RandomizeNibbleTiming(minimumDelay, maximumDelay));
    }

    public void CancelFishing()
    {
        // Resets animations, stage, timer, bar and tint, and hides the timer at once without a
        // tween.
        StopAllCoroutines();
        ResetAnimations();
        SetStage(FishingStage.Idle);
        timer = 0f;

        if (progressBar != null)
            progressBar.value = 0f;

        RestoreReelProgressColor();

        if (FishingTimerObj != null)
        {
            FishingTimerObj.transform.DOKill();
            FishingTimerObj.SetActive(false);
        }
    }

    /// <summary>
    /// The manager checks run before and after the wait because the state can change meanwhile;
    /// after the wait the bobber must also be active. Delays are sanitized: (-1, 4) becomes 0..4
    /// and (5, 3) becomes exactly 5.
    /// </summary>
    IEnumerator RandomizeNibbleTiming(float minimumDelay, float maximumDelay)
    {
        FishingManager manager = FishingManager.Instance;
        if (manager == null || manager.currentRod != this ||
            manager.CurrentState != FishingManager.FishingState.Nibbling)
        {
            yield break;
        }

        float minimum = Mathf.Max(0f, minimumDelay);
        float maximum = Mathf.Max(minimum, maximumDelay);
        float randomTime = Random.Range(minimum, maximum);
        yield return new WaitForSeconds(randomTime);

        if (manager == null || manager.currentRod != this ||
            manager.CurrentState != FishingManager.FishingState.Nibbling || !manager.bobberActive)
        {
            yield break;
        }

        Debug.Log($"Waited {randomTime:F2} seconds before nibble stage.");
        // Enables fish-controlled reeling in UpdateReelDirection.
        FishingManager.Instance.canReelFish = true;
        ShowFishingTimer();
        SetStage(FishingStage.Nibble);
    }

    /// <summary>
    /// A repeated Nibble is ignored so a second trigger does not reset the bar to 50 or replay the
    /// nibble sound. Any stage other than Idle turns the timer on.
    /// </summary>
    public void SetStage(FishingStage newStage)
    {
        if (currentStage == FishingStage.Nibble && newStage == FishingStage.Nibble)
            return;

        currentStage = newStage;
        timerActive = newStage != FishingStage.Idle;

        switch (newStage)
        {
            case FishingStage.Cast:
                timer = 0f;
                goingUp = true;
                bubble.sprite = CastingPowerBubble;
                break;

            case FishingStage.Nibble:
                CardenSfx.Play(CardenSfxId.FishingNibble);
                bubble.sprite = NibblingBubble;
                // The bar starts half full, and the timer is set to match: with nibbleDuration 10
                // the timer becomes 5.
                progressBar.value = 50f;
                UpdateReelProgressColor(progressBar.value);
                timer = nibbleDuration * 0.5f;
                goingUp = false;
                timerActive = true;

                if (FishingManager.Instance.heldCard != null)
                    FishingManager.Instance.heldCard.sprite = FishingManager.Instance.reelCard;
                break;

            case FishingStage.caught:
                CardHandsAnimationLogic.Instance.HeldCardRefreshAnimation();
                // Needs heldCard to be set, unlike the Nibble branch, which checks it.
                FishingManager.Instance.heldCard.sprite = FishingManager.Instance.FishingRodSprite;
                break;
        }

        Debug.Log($"Stage changed to: {currentStage}");
    }

    void Update()
    {
        // Runs before the timer gate, so the reel direction follows the manager even when no stage
        // is active.
        UpdateReelDirection();

        if (!timerActive || progressBar == null)
            return;

        switch (currentStage)
        {
            case FishingStage.Cast:
                RunCastStage();
                break;
            case FishingStage.Nibble:
                RunNibbleStage();
                break;
        }
    }

    private void RunCastStage()
    {
    }

    private void RunNibbleStage()
    {
        // Escape path: turning timerActive off first makes it run once, then animations, bobber,
        // stage, timer UI, held card and reel permission are reset.
        if (timer <= 0f)
        {
            timerActive = false;
            animator.SetBool("FishPull", false);
            animator.SetBool("Reel", false);
            progressBar.value = 0f;
            Debug.Log("Fish escaped during nibble stage.");
            CardenSfx.Play(CardenSfxId.FishingEscape);
            FishingManager.Instance.ResetBobber();
            SetStage(FishingStage.Idle);
            HideFishingTimer();
            CardHandsAnimationLogic.Instance.HeldCardRefreshAnimation();
            FishingManager.Instance.heldCard.sprite = FishingManager.Instance.FishingRodSprite;
            FishingManager.Instance.canReelFish = false;
        }
        else
        {
            animator.SetBool("FishPull", true);
            // The bar's fill percent sets the drain rate. Example with defaults: nibbleDuration
            // 10, timer 5 gives 50%, a multiplier of about 1.29, so about 1.29 timer seconds drain
            // per real second.
            float elapsedPercent = Mathf.Clamp01(timer / Mathf.Max(0.01f, nibbleDuration)) * 100f;
            float reelDrainMultiplier = CalculateReelDrainMultiplier(elapsedPercent,
                earlyReelDrainMultiplier, finalReelDrainMultiplier, reelDrainCurve);
            timer -= Time.deltaTime * reelDrainMultiplier;
            // Clamping shows a timer that went below zero as an empty bar; the escape runs next
            // frame.
            float normalized = Mathf.Clamp01(timer / nibbleDuration);
            progressBar.value = normalized * 100f;
            UpdateReelProgressColor(progressBar.value);
        }
    }

    /// <summary>
    /// Raises the bar fraction to the curve power and lerps between the multipliers, each floored
    /// at 0.1. Example: 50% with curve 1.5 gives 0.5^1.5 ≈ 0.354, and 0.85 + (2.1 − 0.85) × 0.354 ≈
    /// 1.29; 0% gives 0.85, 100% gives 2.1.
    /// </summary>
    public static float CalculateReelDrainMultiplier(float progressPercent,
        float earlyMultiplier = 0.85f, float finalMultiplier = 2.1f, float curve = 1.5f)
    {
        float elapsedProgress = Mathf.Pow(Mathf.Clamp01(progressPercent / 100f), Mathf.Max(0.1f, curve));
        return Mathf.Lerp(Mathf.Max(0.1f, earlyMultiplier), Mathf.Max(0.1f, finalMultiplier),
            elapsedProgress);
    }

    private void CacheReelProgressFill()
    {
        // Skips the search once a fill is cached.
        if (progressBar == null || reelProgressFill != null)
        {
            return;
        }

        // Search order: an Image on the slider's fillRect, then one under fillRect, then the first
        // child image whose name contains "fill" in any letter case.
        if (progressBar.fillRect != null)
        {
            reelProgressFill = progressBar.fillRect.GetComponent<Image>();
            if (reelProgressFill == null)
            {
                reelProgressFill = progressBar.fillRect.GetComponentInChildren<Image>(true);
            }
        }

        if (reelProgressFill == null)
        {
            foreach (Image image in progressBar.GetComponentsInChildren<Image>(true))
            {
                if (image.name.ToLowerInvariant().Contains("fill"))
                {
                    reelProgressFill = image;
                    break;
                }
            }
        }

        if (reelProgressFill != null && !hasReelProgressOriginalColor)
        {
            reelProgressOriginalColor = reelProgressFill.color;
            hasReelProgressOriginalColor = true;
        }
    }

    private void UpdateReelProgressColor(float progress)
    {
        CacheReelProgressFill();
        if (reelProgressFill == null)
        {
            return;
        }

        // Anything at or below 50 is pure danger color. Example: 75 maps to 0.5, giving the mid
        // color; 90 maps to 0.8, lerping from mid to caught at 0.6.
        float normalized = Mathf.InverseLerp(50f, 100f, progress);
        reelProgressFill.color = normalized <= 0.5f
            ? Color.Lerp(reelDangerColor, reelMidColor, normalized * 2f)
            : Color.Lerp(reelMidColor, reelCaughtColor, (normalized - 0.5f) * 2f);
    }

    private void RestoreReelProgressColor()
    {
        // Does nothing until a fill and its original color have been captured.
        if (reelProgressFill != null && hasReelProgressOriginalColor)
        {
            reelProgressFill.color = reelProgressOriginalColor;
        }
    }

    public void ReelInFishAttempt(float addAmount)
    {
        // Taps count only during an active Nibble; a negative amount lowers the bar.
        if (currentStage == FishingStage.Nibble && timerActive)
        {
            progressBar.value = Mathf.Clamp(progressBar.value + addAmount, 0f, 100f);
            UpdateReelProgressColor(progressBar.value);
            // Re-syncs the timer to the bar: with nibbleDuration 10, 60 + 15 gives 75 and a timer
            // of 7.5.
            timer = (progressBar.value / 100f) * nibbleDuration;

            if (progressBar.value >= 100f)
            {
                progressBar.value = 100f;
                timerActive = false;
                animator.SetBool("FishPull", false);
                Debug.Log("Fish hooked! Fishing complete.");
                // Runs before CompleteCatch while the stage is still Nibble, so the rod is also
                // switched to Idle here.
                HideFishingTimer();
                FishingManager.Instance.CompleteCatch();
            }
        }
    }

    public void PlayReelAnim()
    {
        // Marks input held and updates direction first, then forces Reel and FishPull on whether
        // or not the fish controls the reel.
        reelInputHeld = true;
        UpdateReelDirection();
        if (animator != null)
        {
            animator.SetBool("Reel", true);
            animator.SetBool("FishPull", true);
        }
    }

    public void PlayPrematurePullAnim()
    {
        if (animator == null)
            return;

        // Stops an earlier pulse so its delayed Reel reset cannot cut the new pulse short.
        if (prematurePullRoutine != null)
            StopCoroutine(prematurePullRoutine);

        prematurePullRoutine = StartCoroutine(PrematurePullPulse());
    }

    public void SetWaitingReel(bool active)
    {
        if (animator != null)
        {
            animator.SetBool("Reel", active);
        }

        if (!active)
        {
            // Stops the sound right away instead of waiting for LateUpdate to see the animator
            // change.
            StopReelSound();
        }
    }

    /// <summary>
    /// Turns Reel on for 0.18 s of scaled time, then clears the handle so the next call starts
    /// fresh.
    /// </summary>
    IEnumerator PrematurePullPulse()
    {
        animator.SetBool("Reel", true);
        yield return new WaitForSeconds(0.18f);
        animator.SetBool("Reel", false);
        prematurePullRoutine = null;
    }

    public FishingStage GetCurrentStage() => currentStage;
}
