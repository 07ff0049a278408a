/*
 * Tracks a 0–100 hunger value that drains over time and drives the player's speeds, a rotating
 * gauge needle, stomach growls and a heartbeat-timed black vignette. Start loads and re-saves the
 * value. Update drains it and eases walk and sprint speeds toward the current band's goal.
 * LateUpdate turns the needle, schedules growls, shakes the gauge and held card during a growl,
 * and fades the vignette, whose pulses are started by footstep calls into PulseHungryStep. Bands
 * split at 66% and 33%, and audio sources, the overlay canvas and scene lookups are all created or
 * found on first use and cached.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;


/// <summary>
/// Fills its rect with a black grid mesh whose vertex alpha is 0 in the middle and 1 along every
/// edge; the owner fades the whole mesh through canvasRenderer alpha.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class HungerStepEdge : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = GetPixelAdjustedRect();
        const int steps = 24;
        const int rows = 16;

        for (int row = 0; row <= rows; row++)
        {
            for (int col = 0; col <= steps; col++)
            {
                float nx = col / (float)steps;
                float ny = row / (float)rows;
                // The eighth power keeps the middle nearly clear: nx = 0.75 gives 0.5^8 ≈ 0.004,
                // while nx = 0 or 1 gives 1.
                float horizontal = Mathf.Pow(Mathf.Abs(nx * 2f - 1f), 8f);
                float vertical = Mathf.Pow(Mathf.Abs(ny * 2f - 1f), 8f);
                // Fade in from every edge, including the bottom corners.
                float alpha = 1f - (1f - horizontal) * (1f - vertical);
                // Stay soft, but dense enough that the corners actually read.
                mesh.AddVert(
                    new Vector3(r.xMin + r.width * nx, r.yMin + r.height * ny),
                    new Color(0f, 0f, 0f, alpha),
                    new Vector2(nx, ny)
                );

                // The last row and column only supply vertices, because each quad also uses the
                // vertex to its right and the vertex one row further on.
                if (col < steps && row < rows)
                {
                    // Vertices are added row by row, so i is this quad's first corner and i +
                    // steps + 1 is the same column in the next row, which the loop adds later;
                    // every index exists once both loops finish.
                    int i = row * (steps + 1) + col;
                    mesh.AddTriangle(i, i + steps + 1, i + 1);
                    mesh.AddTriangle(i + 1, i + steps + 1, i + steps + 2);
                }
            }
        }
    }
}

public class HungerMeter : MonoBehaviour
{
        [Header("Clamp Range (inclusive)")]
        [SerializeField]
        private float minHunger = 0f;
        /// <summary>
        /// LoadHunger reads this inspector value once to rescale an older save and then overwrites
        /// both bounds with 0 and 100.
        /// </summary>
        [SerializeField]
        public float maxHunger = 100f;
    public playerMovement PlayerMovementScript;
    public hungerData hungerData;
    
    // Current hunger as a percentage of a full stomach.
    public float currentHunger;
    /// <summary>
    /// Fraction of a decay tick still owed; TrackHungerDecay carries the remainder between frames
    /// and LoadHunger zeroes it.
    /// </summary>
    public float elapsedDecayTime;

    // Save key
    public const string HungerKey = "CurrentHunger";

    // Optional: For visualization (e.g., rotating Image, sprite, etc.)
    public GameObject objectToRotate;

    // Needle angles for an empty and a full stomach.
    private const float EmptyNeedleAngle = 13.49f;
    /// <summary>
    /// The two angles are 180° apart, so the needle sweeps a half circle from empty to full.
    /// </summary>
    private const float FullNeedleAngle = 193.49f;
    private Image hungerNeedle;
    /// <summary>
    /// Captured when the needle is first found; it is the base of the red warning lerp and is
    /// restored on disable.
    /// </summary>
    private Color restingNeedleColor;
    private Transform hungerMeterFrame;
    private Quaternion restingMeterRotation;
    private systemManager hungerSystem;
    private Quaternion heldCardBaseRotation;
    private Quaternion heldCardAppliedRotation;
    private Transform shakingHeldCard;
    /// <summary>
    /// True only between UpdateHeldCardShake writing a wobble and the next RestoreHeldCardShake.
    /// </summary>
    private bool heldCardShakeApplied;

    /// <summary>
    /// Normalised hunger at or below this counts as hungry; the lowest band uses 0.33 written
    /// inline.
    /// </summary>
    private const float YellowBandThreshold = 0.66f;

    private const string HungerBalanceVersionKey = "HungerBalanceVersion";
    private TutorialDialogueManager hungerTutorial;
    private DialogueManager hungerDialogue;
    /// <summary>
    /// Next unscaled time at which HungerDrainPaused may search the scene again.
    /// </summary>
    private float nextHungerReferenceCheck;

    // Soft vignette built on first use; pulsed every few footsteps once
    // hunger drops into the yellow band.
    private HungerStepEdge stepEdge;
    private int hungryStepCount;
    private float stepEdgeStrength;
    /// <summary>
    /// Starting at 10 s, past the longest 2 s pulse, keeps the vignette invisible until
    /// PulseHungryStep resets it to 0.
    /// </summary>
    private float stepEdgeTime = 10f;
    private float stepEdgeDuration = 1.4f;

    public static HungerMeter Instance { get; private set; }
    private AudioSource heartbeatVoice;
    private soundManager hungerAudioManager;

    void OnDestroy()
    {
        // Clear the singleton when this instance goes away.
        if (Instance == this) Instance = null;
    }

    void Awake()
    {
        // A second meter destroys its own GameObject, so the first one keeps the singleton.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }


    void Start()
    {
        LoadHunger();
    }

    void Update()
    {
        TrackHungerDecay();
        UpdateMovementSpeeds(Time.deltaTime);
    }

    /// <summary>
    /// For example hunger 66 gives 0.66 and counts as yellow, while 67 does not.
    /// </summary>
    public bool IsYellowOrLower => Mathf.InverseLerp(minHunger, maxHunger, currentHunger) <= YellowBandThreshold;

    void LateUpdate()
    {
        RotateObject();
        UpdateHungerSound();
        UpdateHungerWarning();
        UpdateStepEdge();
    }

    /// <summary>
    /// The needle is looked up under objectToRotate as "HungerLine"; until it is found this method
    /// returns early, so no needle tint, gauge shake or card shake happens.
    /// </summary>
    private void UpdateHungerWarning()
    {
        if (hungerNeedle == null)
        {
            if (objectToRotate == null)
            {
                return;
            }

            Transform needle = objectToRotate.transform.Find("HungerLine");
            if (needle == null || !needle.TryGetComponent(out hungerNeedle))
            {
                return;
            }

            restingNeedleColor = hungerNeedle.color;
        }

        if (hungerMeterFrame == null && objectToRotate != null)
        {
            hungerMeterFrame = objectToRotate.transform.parent;
            if (hungerMeterFrame != null)
            {
                restingMeterRotation = hungerMeterFrame.localRotation;
            }
        }

        float pulse = 0f;
        // The pulse rises over the first 35% of the growl and falls over the rest: a 2 s growl at
        // 0.35 s has phase 0.175 and pulse SmoothStep(0, 1, 0.5) = 0.5.
        if (growling && growlDuration > 0f)
        {
            float phase = Mathf.Clamp01(growlElapsed / growlDuration);
            pulse = phase < 0.35f
                ? Mathf.SmoothStep(0f, 1f, phase / 0.35f)
                : Mathf.SmoothStep(1f, 0f, (phase - 0.35f) / 0.65f);
        }

        UpdateHeldCardShake(pulse);

        Color warning = new Color(1f, 0.12f, 0.08f, restingNeedleColor.a);
        // Even at full pulse the needle only moves 55% of the way toward red.
        hungerNeedle.color = Color.Lerp(restingNeedleColor, warning, pulse * 0.55f);

        if (hungerMeterFrame != null)
        {
            float shake = Mathf.Sin(growlElapsed * 30f) * 2f * pulse;
            // The wobble is applied to the saved rest rotation rather than accumulated, so when
            // the pulse returns to 0 the frame sits exactly at rest; the peak is ±2°.
            hungerMeterFrame.localRotation = restingMeterRotation * Quaternion.Euler(0f, 0f, shake);
        }
    }

    private void RestoreHeldCardShake()
    {
        // The wobble is undone only if the card still holds the rotation written last frame, so a
        // rotation set by something else since then is kept.
        if (heldCardShakeApplied && shakingHeldCard != null &&
            Quaternion.Angle(shakingHeldCard.localRotation, heldCardAppliedRotation) < 0.01f)
        {
            shakingHeldCard.localRotation = heldCardBaseRotation;
        }

        heldCardShakeApplied = false;
    }

    private void UpdateHeldCardShake(float pulse)
    {
        // Restoring first means the base captured below is the unshaken rotation, so wobbles never
        // compound from frame to frame.
        RestoreHeldCardShake();

        if (pulse <= 0f) return;

        if (hungerSystem == null) hungerSystem = FindAnyObjectByType<systemManager>();

        RectTransform heldCard = hungerSystem != null ? hungerSystem.heldCardMenu : null;
        if (heldCard == null || !heldCard.gameObject.activeInHierarchy) return;

        shakingHeldCard = heldCard;
        heldCardBaseRotation = shakingHeldCard.localRotation;
        heldCardAppliedRotation = heldCardBaseRotation * Quaternion.Euler(0f, 0f,
            Mathf.Sin(growlElapsed * 30f) * 1.6f * pulse);
        shakingHeldCard.localRotation = heldCardAppliedRotation;
        heldCardShakeApplied = true;
    }

    private AudioSource hungerVoice;
    private float growlWait;
    private float growlElapsed;
    private float growlDuration;
    private int previousHungerBand;
    private bool growling;

    // Call from PlayerMovement on each footstep while walking.
    public void PulseHungryStep(float stepInterval = 0.47f)
    {
        float t = Mathf.InverseLerp(minHunger, maxHunger, currentHunger);
        if (!isActiveAndEnabled || Time.timeScale <= 0f || t > YellowBandThreshold) return;
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning()) return;

        // Yellow gives the body time to register; brown gives it fewer steps.
        int requiredSteps = t <= 0.33f ? 3 : 9;
        // In the lowest band every third hungry footstep starts a pulse, in the middle band every
        // ninth; the default 0.47 s interval gives a 1.41 s pulse, within the 0.6–2 s clamp.
        if (++hungryStepCount < requiredSteps) return;
        hungryStepCount = 0;

        // Keep the reaction to three alternating steps short enough that it
        // cannot outlive brief stillness between strides.
        stepEdgeDuration = Mathf.Clamp(stepInterval * 3f, 0.6f, 2f);

        // Built once as a child of this object; stretched anchors with zero offsets fill the
        // screen, and alpha starts at 0 so nothing shows until UpdateStepEdge fades it.
        if (stepEdge == null)
        {
            // Static canvas: the edges stay anchored across camera motion,
            // pause, and dialogue instead of following the player's transform.
            GameObject rootGo = new GameObject("Hunger Step Edges", typeof(RectTransform), typeof(Canvas));
            rootGo.transform.SetParent(transform, false);
            Canvas c = rootGo.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below menus, prompts, and dialogue.
            c.sortingOrder = -10;
            GameObject go = new GameObject("Soft Black Edge", typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(rootGo.transform, false);
            stepEdge = go.AddComponent<HungerStepEdge>();
            // Keeps the overlay from catching clicks meant for the UI beneath it.
            stepEdge.raycastTarget = false;
            RectTransform rect = stepEdge.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            stepEdge.canvasRenderer.SetAlpha(0f);
        }
        // The lowest band pulses darker than the middle band.
        stepEdgeStrength = t <= 0.33f ? 0.276f : 0.1955f;
        // Resetting the clock to 0 replays the attack and release envelope in UpdateStepEdge.
        stepEdgeTime = 0f;
        PlayHungerHeartbeat();
    }

    private void PlayHungerHeartbeat()
    {
        if (hungerAudioManager == null)
        {
            hungerAudioManager = soundManager.Instance != null ? soundManager.Instance : FindAnyObjectByType<soundManager>();
        }
        // With no sound manager, no SFX group or paused audio, the vignette still pulses but
        // silently.
        if (hungerAudioManager == null || hungerAudioManager.sfxGroup == null || AudioListener.pause) return;

        if (heartbeatVoice == null)
        {
            // The clip is loaded and the source built only once, then reused for every pulse.
            AudioClip clip = Resources.Load<AudioClip>("Audio/HungerHeartbeat");
            if (clip == null) return;

            GameObject go = new GameObject("Hunger Heartbeat Audio");
            go.transform.SetParent(transform, false);
            heartbeatVoice = go.AddComponent<AudioSource>();
            heartbeatVoice.playOnAwake = false;
            heartbeatVoice.loop = false;
            heartbeatVoice.spatialBlend = 0f;
            heartbeatVoice.clip = clip;
        }

        heartbeatVoice.outputAudioMixerGroup = hungerAudioManager.sfxGroup;
        // Starts silent because UpdateStepEdge sets the volume from the same envelope as the
        // vignette, so the heartbeat swells and fades with it; Stop before Play restarts a clip
        // that is still sounding.
        heartbeatVoice.volume = 0f;
        heartbeatVoice.pitch = 1f;
        heartbeatVoice.Stop();
        heartbeatVoice.Play();
    }

    private void UpdateStepEdge()
    {
        // Any of these conditions cancels the pulse: a time of 10 s pushes the envelope past its
        // end and the footstep count starts over.
        if (Time.timeScale <= 0f || AudioListener.pause || PlayerMovementScript == null ||
            !PlayerMovementScript.gameObject.activeInHierarchy ||
            Mathf.InverseLerp(minHunger, maxHunger, currentHunger) > YellowBandThreshold ||
            (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning()))
        {
            stepEdgeTime = 10f;
            hungryStepCount = 0;
            if (heartbeatVoice != null) heartbeatVoice.Stop();
        }
        if (stepEdge == null) return;
        // Unscaled time keeps the fade running at the same speed regardless of time scale.
        stepEdgeTime += Time.unscaledDeltaTime;
        // Attack is 15% of the pulse: a 1.41 s pulse rises for 0.21 s and falls for 1.2 s, and
        // because SmoothStep clamps, any time past the duration gives 0.
        float attack = stepEdgeDuration * 0.15f;
        float t = stepEdgeTime < attack
            ? Mathf.SmoothStep(0f, 1f, stepEdgeTime / attack)
            : Mathf.SmoothStep(1f, 0f, (stepEdgeTime - attack) / (stepEdgeDuration - attack));
        stepEdge.canvasRenderer.SetAlpha(t * stepEdgeStrength);

        if (heartbeatVoice != null)
        {
            // The heartbeat peaks at volume 0.04 together with the vignette's peak.
            heartbeatVoice.volume = 0.04f * t;
            if (stepEdgeTime >= stepEdgeDuration) heartbeatVoice.Stop();
        }
    }

    // Random wait until the next stomach growl; shorter in the lowest band.
    private static float NextGrowlDelay(int band)
    {
        return band == 2 ? Random.Range(25f, 38f) : Random.Range(105f, 150f);
    }

    private void UpdateHungerSound()
    {
        float t = Mathf.InverseLerp(minHunger, maxHunger, currentHunger);
        // Band 0 is full, 1 the middle band, 2 the lowest band.
        int band = t > HungerMeter.YellowBandThreshold ? 0 : (t <= 0.33f ? 2 : 1);
        bool movingForAudio = PlayerMovementScript != null && PlayerMovementScript.gameObject.activeInHierarchy;
        bool dialogueActive = DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueRunning();

        // While the player is inactive or the game or audio is paused the growl stops and the band
        // is not updated, so a band change is handled after resuming.
        if (!movingForAudio || Time.timeScale <= 0f || AudioListener.pause)
        {
            StopHungerSound();
            return;
        }

        // Full to middle waits 15–27 s and full to lowest 5–9 s; returning to full zeroes the
        // wait, though no growl starts while full.
        if (band != previousHungerBand)
        {
            // Leaving the full band schedules the first growl soon; other
            // band changes fall back to the band's regular delay.
            growlWait = band == 0 ? 0f : previousHungerBand == 0
                ? Random.Range(5f, 9f) * (band == 1 ? 3f : 1f)
                : NextGrowlDelay(band);
            previousHungerBand = band;
        }

        if (growling)
        {
            // Reaching full or starting dialogue jumps the growl into its last 0.2 s, so it fades
            // out through the release instead of cutting off.
            if (band == 0 || dialogueActive)
            {
                growlElapsed = Mathf.Max(growlElapsed, growlDuration - 0.2f);
            }

            growlElapsed += Time.unscaledDeltaTime;
            if (hungerVoice == null || growlElapsed >= growlDuration)
            {
                StopHungerSound();
                return;
            }

            // The smaller of a 0.12 s fade-in and a 0.2 s fade-out wins: a 2 s growl at 1 s
            // elapsed gives min(1, 5) = 1 and the full volume 0.162.
            float envelope = Mathf.Min(
                Mathf.Clamp01(growlElapsed / 0.12f),
                Mathf.Clamp01((growlDuration - growlElapsed) / 0.2f));
            hungerVoice.volume = 0.162f * Mathf.SmoothStep(0f, 1f, envelope);
            return;
        }

        if (band == 0 || dialogueActive) return;

        // The wait counts scaled time, while a playing growl advances on unscaled time.
        growlWait -= Time.deltaTime;
        if (growlWait > 0f) return;
        // The next delay is chosen before the manager and clip checks, so a missing manager or
        // clip waits a full delay before trying again.
        growlWait = NextGrowlDelay(band);

        soundManager manager = soundManager.Instance;
        if (manager == null || manager.sfxGroup == null) return;

        if (hungerVoice == null)
        {
            AudioClip clip = Resources.Load<AudioClip>("Audio/HungerGrowl");
            if (clip == null) return;  // future asset drops in without wiring

            GameObject go = new GameObject("Hunger Growl Audio");
            go.transform.SetParent(transform, false);
            hungerVoice = go.AddComponent<AudioSource>();
            hungerVoice.playOnAwake = false;
            hungerVoice.loop = false;
            hungerVoice.spatialBlend = 0f;
            hungerVoice.clip = clip;
        }

        hungerVoice.outputAudioMixerGroup = manager.sfxGroup;
        // Growls are capped at 2 s even for longer clips; playback starts at volume 0 and the
        // envelope above raises it from the next frame.
        growlDuration = Mathf.Min(2f, hungerVoice.clip.length);
        growlElapsed = 0f;
        hungerVoice.volume = 0f;
        hungerVoice.Play();
        growling = true;
    }

    private void StopHungerSound()
    {
        if (hungerVoice != null) hungerVoice.Stop();
        growling = false;
    }

    void OnDisable()
    {
        RestoreHeldCardShake();

        if (heartbeatVoice != null) heartbeatVoice.Stop();
        if (stepEdge != null) stepEdge.canvasRenderer.SetAlpha(0f);
        stepEdgeTime = 10f;
        hungryStepCount = 0;
        StopHungerSound();
        // Resetting to the full band means re-enabling while hungry counts as leaving full and
        // schedules a growl soon.
        previousHungerBand = 0;
        if (hungerMeterFrame != null)
        {
            hungerMeterFrame.localRotation = restingMeterRotation;
        }
        if (hungerNeedle != null)
        {
            hungerNeedle.color = restingNeedleColor;
        }
    }
    public bool CanSprint => currentHunger > 0f;

    // Hunger only drains while the player can move; dialogue, unfinished
    // tutorials and open menus pause it.
    private bool HungerDrainPaused()
    {
        // Returning true when PlayerMovementScript is null lets TrackHungerDecay use it without
        // its own check.
        if (Time.timeScale <= 0f || PlayerMovementScript == null ||
            !PlayerMovementScript.gameObject.activeInHierarchy ||
            !PlayerMovementScript.CanMoveNow)
            return true;

        // Look the scene systems up at most once a second.
        if (Time.unscaledTime >= nextHungerReferenceCheck)
        {
            // Lookups run at most once a second, and each reference is searched again only while
            // it is still null.
            nextHungerReferenceCheck = Time.unscaledTime + 1f;
            if (hungerDialogue == null) hungerDialogue = FindAnyObjectByType<DialogueManager>();
            if (hungerTutorial == null) hungerTutorial = FindAnyObjectByType<TutorialDialogueManager>();
            if (hungerSystem == null) hungerSystem = FindAnyObjectByType<systemManager>();
        }

        return (hungerDialogue != null && hungerDialogue.IsDialogueActive) ||
            (hungerTutorial != null && !hungerTutorial.isTutorialComplete) ||
            (hungerSystem != null && hungerSystem.IsAnyMenuOpen);
    }

    // Elapsed time receives exactly the same amount regardless of FPS or frame
    // boundaries. Reducing the current level only happens after a whole elapsed
    // rate completes while hunger is draining.
    private void TrackHungerDecay()
    {
        if (HungerDrainPaused() || currentHunger <= 0f) return;

        // Seconds per hunger point: 36 while idle, and by default 30 walking or 20 sprinting;
        // sprinting only counts while CanSprint.
        float decayTime = !PlayerMovementScript.isMoving ? 36f :
            (PlayerMovementScript.isSprinting && CanSprint ?
                (hungerData != null ? hungerData.hungerDecayRateSprinting : 20f) :
                (hungerData != null ? hungerData.hungerDecayRateWalking : 30f));
        // The 0.1 s floor keeps the division finite and positive if an asset holds 0 or a negative
        // rate.
        decayTime = Mathf.Max(0.1f, decayTime);

        // Walking at 30 s per point adds 1/30 each second, so after 30 s the accumulator reaches 1
        // and one point is lost; a long frame can yield several ticks at once.
        elapsedDecayTime += Time.deltaTime / decayTime;
        int decayTicks = Mathf.FloorToInt(elapsedDecayTime);
        if (decayTicks <= 0) return;

        elapsedDecayTime -= decayTicks;
        ReduceHunger(decayTicks);
        // Saves only when at least one point was lost, not every frame.
        SaveHunger();
    }

    private Vector2 speedStart;
    private Vector2 speedTarget;
    private float speedBlendTime = 1f;

    /// <summary>
    /// Goals are keyed to raw hunger points, which equal percentages because LoadHunger fixes the
    /// range to 0–100; a new blend starts only when the goal changes, from whatever speeds the
    /// player holds at that moment.
    /// </summary>
    public void currentWalkSprintSpeed()
    {
        if (PlayerMovementScript == null) return;

        // A new hunger BAND changes the goal. A travelling hunger level
        // therefore eases between goals instead of replaying a new blend at
        // each band boundary. An idle, still meter is already at its goal.
        Vector2 target = currentHunger <= 0f ? new Vector2(6.5f, 6.5f) :
            (currentHunger <= 33f ? new Vector2(7.5f, 14f) :
            (currentHunger <= 66f ? new Vector2(8.5f, 18f) : new Vector2(9f, 20f)));
        // Dropping from 34 to 33 switches the goal from (8.5, 18) to (7.5, 14) and starts one
        // blend; later frames in the same band leave it running.
        if (target != speedTarget)
        {
            speedStart = new Vector2(
                PlayerMovementScript.walkSpeed,
                PlayerMovementScript.sprintSpeed);
            speedTarget = target;
            speedBlendTime = 0f;
        }

        // At zero hunger the sprint flag is cleared, matching the equal walk and sprint goal of
        // 6.5.
        if (!CanSprint)
        {
            PlayerMovementScript.isSprinting = false;
        }
    }

    // One speed per hunger BAND. A changed band starts a fresh 1-second blend
    // from the current values, so speeds ease instead of snapping.
    private void UpdateMovementSpeeds(float deltaTime)
    {
        if (PlayerMovementScript == null) return;

        currentWalkSprintSpeed();

        // Scaled delta holds the blend while time is stopped; at 0.5 s SmoothStep gives 0.5, so
        // walking between 8.5 and 7.5 sits at 8.0.
        speedBlendTime = Mathf.Min(1f, speedBlendTime + deltaTime);
        Vector2 speeds = Vector2.Lerp(speedStart, speedTarget, Mathf.SmoothStep(0f, 1f, speedBlendTime));
        // These writes happen every frame, so any other change to the player's speeds is
        // overridden here.
        PlayerMovementScript.walkSpeed = speeds.x;
        PlayerMovementScript.sprintSpeed = speeds.y;
    }

    public void ReduceHunger(float amount)
    {
        // Does not save; TrackHungerDecay saves after calling it.
        currentHunger -= amount;
        currentHunger = Mathf.Clamp(currentHunger, minHunger, maxHunger);
        Debug.Log($"Hunger reduced. Current Hunger: {currentHunger}");

        currentWalkSprintSpeed(); // Update walk/sprint speed whenever hunger changes
        RotateObject();
    }

    public void RestoreHunger(float amount)
    {
        currentHunger += amount;
        currentHunger = Mathf.Clamp(currentHunger, minHunger, maxHunger);
        // Unlike ReduceHunger, a restore is saved immediately.
        SaveHunger();
        Debug.Log($"Hunger restored. Current Hunger: {currentHunger}");

        currentWalkSprintSpeed(); // Update walk/sprint speed whenever hunger changes
        RotateObject();
    }

    public void AddHungerBasic()
    {
        // With the range fixed at 0–100, 10 points equal the 10% shown in the log.
        float restoreAmount = 10f; // Example restore amount
        RestoreHunger(restoreAmount);
        DemoSystemTrials.Record("eat");

        Debug.Log($"Hunger increased by 10%. Current Hunger: {currentHunger}");
    }

    public void AddHungerGrown()
    {
        float restoreAmount = 20f; // Example restore amount
        RestoreHunger(restoreAmount);
        DemoSystemTrials.Record("eat");

        Debug.Log($"Hunger increased by 20%. Current Hunger: {currentHunger}");
    }

    public void AddHungerCooked()
    {
        float restoreAmount = 50f; // Example restore amount
        RestoreHunger(restoreAmount);
        DemoSystemTrials.Record("eat");

        Debug.Log($"Hunger increased by 50%. Current Hunger: {currentHunger}");
    }

    private void LoadHunger()
    {
        // Captured before maxHunger is reset below, so the inspector value can still drive the
        // rescale.
        float balanceMax = maxHunger;
        bool savedHunger = CardenSave.HasKey(HungerKey);

        currentHunger = savedHunger ? CardenSave.GetFloat(HungerKey, 0f) : 100f;
        // One-time rescale of a save made under a larger cap: an inspector max of 200 with a saved
        // 150 becomes 75; with no save at all hunger starts full at 100.
        if (savedHunger && !CardenSave.HasKey(HungerBalanceVersionKey) && balanceMax > 100f)
        {
            currentHunger = (currentHunger / balanceMax) * 100f;
        }

        minHunger = 0f;
        maxHunger = 100f;
        currentHunger = Mathf.Clamp(currentHunger, 0f, maxHunger);
        // Drops any partial tick so a fresh session starts a whole period before its first loss.
        elapsedDecayTime = 0f;
        // Marks the save as rescaled, so later loads skip the conversion.
        CardenSave.SetInt(HungerBalanceVersionKey, 1);
        SaveHunger();

        Debug.Log($"Hunger Loaded. Current Hunger: {currentHunger}");

        currentWalkSprintSpeed(); // Update walk/sprint speed on load
        RotateObject();
    }

    private void SaveHunger()
    {
        CardenSave.SetFloat(HungerKey, currentHunger);
        // Both writes run on every call, so each decay tick and each restore triggers a save.
        CardenSave.Save();
    }

    private void RotateObject()
    {
        if (objectToRotate != null)
        {
            // Maps the hunger percentage linearly onto the needle's sweep.
            float ratio = Mathf.InverseLerp(minHunger, maxHunger, currentHunger);
            // Hunger 50 gives ratio 0.5 and an angle of 103.49°; 0 gives 13.49°.
            float angle = Mathf.Lerp(EmptyNeedleAngle, FullNeedleAngle, ratio);
            objectToRotate.transform.localRotation = Quaternion.Euler(0, 0, angle);
        }
    }
}
