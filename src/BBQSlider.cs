/*
 * Runs a grill's cook cycle: a coroutine fills the main slider over mainDuration seconds, optional
 * flip windows fill a second slider one ingredient at a time, and a bubble sprite and timer
 * reflect the state. When the main slider fills, confetti and a sound play and control passes to a
 * CookingManager on the same object, or to CloseBBQ if none. CancelTimers stops every coroutine
 * this component owns; CloseBBQ and OnDisable build on it to return to idle.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

public class BBQSlider : MonoBehaviour
{
    public Animator BBQAnimator;
    public GameObject Confetti;
    public GameObject ConfettiSpawnPoint;

    public GameObject BBQTimer;

    [Header("Settings")]
    public float mainDuration = 20f;

    [Header("Sliders")]
    public Slider mainSlider;
    public Slider FlipSlider;
    public Image BBQBubbleImage;   // Drag your child Image here

    public Sprite FlipBubble;
    public Sprite CookingBubble;
    public Sprite DefaultBubble;

    // Public flags for the running state and main timer completion
    public bool isRunning;
    /// <summary>
    /// Set only when the main slider fills; isRunning stays true afterwards until CancelTimers
    /// clears both.
    /// </summary>
    public bool TimerComplete { get; private set; } = false;

    // Acceleration multiplier (normally 1, can be increased by tools like NewFork)
    private float acceleration = 1f;
    private float currentElapsed;
    /// <summary>
    /// Set by SpeedUpMainTimer; only while it is true does RunMainSlider multiply frame time by
    /// acceleration.
    /// </summary>
    private bool forceComplete;
    /// <summary>
    /// When found, visibility is toggled on this canvas rather than only on the image.
    /// </summary>
    private Canvas bubbleCanvas;

    void LateUpdate()
    {
        RefreshBubbleVisibility();
    }

    private void RefreshBubbleVisibility()
    {
        ToolSystem toolSystem = ToolSystem.Instance;
        bool currentlySelected = toolSystem != null
            && toolSystem.collidingObj == gameObject
            && (toolSystem.isInteractingWithObject
                || (toolSystem.collidingObjCamera != null
                    && toolSystem.collidingObjCamera.activeInHierarchy));
        // Shows while cooking runs, or while this grill is the tool system's colliding object and
        // it is either interacting or its camera object is active; a component that is not active
        // and enabled always hides them.
        bool shouldBeVisible = isActiveAndEnabled && (isRunning || currentlySelected);

        if (BBQTimer != null && BBQTimer.activeSelf != shouldBeVisible)
            BBQTimer.SetActive(shouldBeVisible);

        if (BBQBubbleImage != null)
        {
            if (!BBQBubbleImage.gameObject.activeSelf && shouldBeVisible)
                BBQBubbleImage.gameObject.SetActive(true);
            BBQBubbleImage.enabled = shouldBeVisible;
        }

        if (bubbleCanvas != null)
        {
            if (bubbleCanvas.enabled != shouldBeVisible)
                bubbleCanvas.enabled = shouldBeVisible;
        }
        else if (BBQBubbleImage != null)
        {
            BBQBubbleImage.enabled = shouldBeVisible;
        }
    }

    public void StartBBQCookTimer()
    {
        // A second call while running is ignored, and completion leaves isRunning true, so a new
        // cook needs CancelTimers first (directly, via CloseBBQ, or by disabling).
        if (isRunning)
            return; // already running, skip
            
        isRunning = true;
        TimerComplete = false;
        acceleration = 1f;
        if (BBQTimer != null)
            BBQTimer.SetActive(true);

        mainSlider.value = 0f;
        FlipSlider.value = 0f;
        StartCoroutine(RunMainSlider());
        RefreshBubbleState();
    }

    // Main BBQ slider coroutine
    private IEnumerator RunMainSlider()
    {
        currentElapsed = 0f;
        forceComplete = false;

        // Example: with mainDuration 20, 5 s in the slider reads 25; if SpeedUpMainTimer(4) is
        // then called, each frame adds four times its delta, so the remaining 15 s pass in 3.75 s.
        while (currentElapsed < mainDuration)
        {
            if (forceComplete)
                currentElapsed += Time.deltaTime * acceleration; // race to 100%
            else
                currentElapsed += Time.deltaTime;

            float progress = Mathf.Clamp01(currentElapsed / mainDuration);
            mainSlider.value = progress * 100f;
            yield return null;
        }

        // Already 100 after the last loop step, but when mainDuration is zero or less the loop
        // never runs and this is the only update.
        mainSlider.value = 100f;
        Debug.Log("Main timer ended!");

        // Get the CookingManager component on the same GameObject
        CookingManager manager = GetComponent<CookingManager>();

        if (Confetti != null && ConfettiSpawnPoint != null)
            Instantiate(Confetti,
                ConfettiSpawnPoint.transform.position,
                Quaternion.identity);

        // Set before the hand-off below so it already reads true while the manager collects the
        // food.
        TimerComplete = true;

        // Play the completion cue and stop the grill's cooking loop.
        CardenSfx.Play(CardenSfxId.GrillTimerComplete);
        if (CookingManager.Instance != null)
            CardenSfxLoop.Set(CookingManager.Instance.gameObject,
                              CardenSfxId.GrillCookingLoop, false);

        if (manager != null)
            manager.CollectCookedFood();   // Update prefabs to cooked
        else
            CloseBBQ(); // Fallback if no manager
    }

    // FLip slider coroutine
    public IEnumerator RunRandomSlider(float duration)
    {
        if (FlipSlider != null)
            FlipSlider.gameObject.SetActive(false);
        if (FlipSlider != null)
            FlipSlider.gameObject.SetActive(true);

        FlipSlider.value = 0f;
        float elapsed = 0f;
        // Fills FlipSlider from 0 to 100 over duration seconds, then hides it and re-picks the
        // sprite, which leaves the flip sprite once no ingredient has its flip window open.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            FlipSlider.value = progress * 100f;
            yield return null;
        }
        if (FlipSlider != null)
            FlipSlider.gameObject.SetActive(false);

        RefreshBubbleState();
    }

    // -------------------------
    // Full cancel of all timers
    // -------------------------
    public void CancelTimers()
    {
        // Also stops flip sequences and every ingredient flip window started through RunFlipStep,
        // because those coroutines were started on this component.
        StopAllCoroutines();   // stops ALL coroutines on this object
        isRunning = false;
        TimerComplete = false;
        forceComplete = false;
        currentElapsed = 0f;

        // Reset sliders visually
        if (mainSlider != null) mainSlider.value = 0f;
        if (FlipSlider != null)
        {
            FlipSlider.value = 0f;
            FlipSlider.gameObject.SetActive(false);
        }

    }

    void OnDisable()
    {
        CancelTimers(); // Automatically cancel timers if disabled
        if (ToolSystem.Instance != null)
            ToolSystem.Instance.ExitBBQInteraction(gameObject);
        // Hides the timer and bubble now that the component is being disabled and isRunning has
        // been cleared.
        RefreshBubbleVisibility();
    }

    // Close out BBQ timer
    public void CloseBBQ()
    {
        // Cancelling first clears isRunning, so RefreshBubbleState below picks the default sprite
        // unless an ingredient still has its flip window open.
        CancelTimers();
        CookingManager manager = GetComponent<CookingManager>();
        if (manager != null)
            manager.ResetState();

        // Reset slider and flipping animation
        if (BBQAnimator != null)
            BBQAnimator.SetInteger("SpatulaFlip", 0);
        if (ToolSystem.Instance != null)
            ToolSystem.Instance.ExitBBQInteraction(gameObject);
        RefreshBubbleState();
        RefreshBubbleVisibility();
        Debug.Log("BBQ closed out!");
    }

    public void SetBubbleImage(Sprite newSprite)
    {
        if (BBQBubbleImage != null && newSprite != null)
        {
            BBQBubbleImage.sprite = newSprite;
        }
    }

    void Awake()
    {
        if (BBQBubbleImage != null)
            bubbleCanvas = BBQBubbleImage.GetComponentInParent<Canvas>(true);
        RefreshBubbleState();
        RefreshBubbleVisibility();
    }

    // Method to run the sequence of flips for multiple ingredients
    public IEnumerator RunFlipSequence(CookableIngredient[] ingredients, float durationPerIngredient)
    {
        // Runs one flip window after another; e.g. three ingredients at 4 s each take a 4 s
        // initial wait plus 3 × 4 s, 16 s in all.
        for (int i = 0; i < ingredients.Length; i++)
        {
            CookableIngredient ingredient = ingredients[i];

            if (ingredient == null)
                continue;

            // Wait once before the first flip window opens.
            if (i == 0)
                yield return new WaitForSeconds(durationPerIngredient);

            yield return StartCoroutine(RunFlipStep(ingredient, durationPerIngredient));
        }

        Debug.Log("All flip windows finished!");
    }

    // Starts one independent flip window, refreshes the bubble, then waits.
    private IEnumerator RunFlipStep(CookableIngredient ingredient, float duration)
    {
        // Not yielded on, so the ingredient's window runs alongside the slider; StartCoroutine
        // runs it up to its first yield before returning, so RefreshBubbleState below already sees
        // any state it sets before yielding.
        StartCoroutine(ingredient.RunFlipWindow(duration));

        RefreshBubbleState();
        yield return StartCoroutine(RunRandomSlider(duration));
    }

    public void RefreshBubbleState()
    {
        RefreshBubbleVisibility();

        CookableIngredient[] ingredients = GetComponentsInChildren<CookableIngredient>();
        bool anyFlipWindowOpen = false;
        foreach(CookableIngredient ingredient in ingredients)
        {
            if (ingredient.flipWindowOpen)
            {
                anyFlipWindowOpen = true;
                break;
            }
        }

        // An open flip window takes priority over cooking, which takes priority over idle.
        if (anyFlipWindowOpen)
            SetBubbleImage(FlipBubble);
        else if (isRunning)
            SetBubbleImage(CookingBubble);
        else
            SetBubbleImage(DefaultBubble);   // Idle state
    }

    // SpeedUpMainTimer method for tools like NewFork
    public void SpeedUpMainTimer(float speedMultiplier)
    {
        if (!isRunning) return;

        // Values below 1 are raised to 1, so SpeedUpMainTimer(0.5) sets forceComplete but leaves
        // the pace unchanged; calls while not running are ignored above.
        acceleration = Mathf.Max(1f, speedMultiplier); // Force at least 1x
        forceComplete = true;

        Debug.Log("BBQ timer acceleration enabled!");
    }

}
