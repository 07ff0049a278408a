/*
 * Runs the opening letter scene as a chain of coroutines timed in unscaled seconds. Awake builds
 * the envelope and an optional ticket beside the letter and hides the letter at zero scale. Start
 * lands the envelope, enables tapping and begins loading the main scene without activating it. The
 * one button and the envelope both call OnLetterButton, which opens the letter on the first press
 * and continues on the next press once IsOpen is set. Continuing fades the text, refolds and flies
 * the letter, records completion in the save, and only then lets the preloaded scene activate.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The one-time opening sequence: an envelope rises into view from the bottom and
/// lands on the table. The player opens it, reads the letter and travel ticket, then continues.
/// Continuing folds the letter away and flies it toward the main camera before the
/// main scene is activated.
/// </summary>
public sealed class NewGameLetterCinematic : MonoBehaviour
{
    public const string SceneName = "NewGameBeginning";
    public const string CompletedKey = "NewGameLetter.Completed";

    /// <summary>
    /// The envelope and the folded letter use this scale; the letter grows from it to readingScale
    /// while opening.
    /// </summary>
    [Min(0.1f)] public float closedScale = 0.85f;
    [Min(0.1f)] public float readingScale = 1.25f;
    /// <summary>
    /// Unscaled seconds of empty table before the envelope starts arriving.
    /// </summary>
    [Min(0f)] public float blackLeadIn = 0.5f;
    [Min(0.01f)] public float scaleDuration = 1.2f;
    [Min(0.01f)] public float openingDuration = 0.85f;
    [Min(0.01f)] public float closingDuration = 0.55f;
    [Min(0.01f)] public float flyPastDuration = 0.85f;
    [Min(0f)] public float blackExitHold = 0.2f;

    /// <summary>
    /// The opening clip is sampled on this object; if it or the clip is missing the component
    /// disables itself in Awake.
    /// </summary>
    public Transform letter;
    public AnimationClip opening;
    public Button continueButton;
    public LetterSO personalLetter;
    public CanvasGroup readingContent;
    public TMP_Text greetingLabel;
    public TMP_Text bodyLabel;
    public TMP_Text signatureLabel;
    public Image letterPhoto;
    public Sprite ticketArtwork;

    /// <summary>
    /// Set only after the open animation and the text fade finish; it switches the shared button
    /// from opening to continuing.
    /// </summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// continuing stops ContinueToGame from running twice; readyToOpen and openingLetter let
    /// OpenLetter start only once.
    /// </summary>
    private bool continuing;
    private bool readyToOpen;
    private bool openingLetter;
    private TMP_Text buttonLabel;
    /// <summary>
    /// Main scene load held at activation until the cinematic ends; BeginWorldPreload creates it at
    /// most once.
    /// </summary>
    private AsyncOperation mainLoad;
    private OpeningEnvelope envelope;
    private OpeningTravelTicket travelTicket;
    private PhotoShakeSparklesGraphic revealStars;
    /// <summary>
    /// The letter's pose at clip time zero, used as both the start and the end of the extraction
    /// motion.
    /// </summary>
    private Vector3 readingPosition;

    private void Awake()
    {
        if (continueButton != null)
        {
            // Hide before Start sends its first button update, so there is never a
            // one-frame default prompt while the envelope is still arriving.
            continueButton.gameObject.SetActive(false);
            buttonLabel = continueButton.GetComponentInChildren<TMP_Text>(true);
            continueButton.onClick.AddListener(OnLetterButton);
        }

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        if (letter == null || opening == null)
        {
            enabled = false;
            return;
        }

        if (!opening.legacy && letter.GetComponent<Animator>() == null)
        {
            letter.gameObject.AddComponent<Animator>();
        }

        // Sampling time zero first means readingPosition is read from the closed pose.
        opening.SampleAnimation(letter.gameObject, 0f);
        readingPosition = letter.localPosition;
        // Both are created under the letter's parent; the ticket is skipped when no artwork is
        // assigned, which is why each later ticket call uses ?.
        travelTicket = ticketArtwork != null ? OpeningTravelTicket.Create(letter.parent, ticketArtwork) : null;
        envelope = OpeningEnvelope.Create(letter.parent, OnLetterButton);
        // The letter stays hidden until OpenLetter sets closedScale after the flap opens.
        letter.localScale = Vector3.zero;

        if (readingContent != null)
        {
            readingContent.alpha = 0f;
        }

        if (personalLetter != null)
        {
            if (greetingLabel != null) greetingLabel.text = personalLetter.senderName;
            if (bodyLabel != null) bodyLabel.text = personalLetter.bodyText;
            if (signatureLabel != null) signatureLabel.text = personalLetter.signOff;
            if (letterPhoto != null) letterPhoto.sprite = personalLetter.logoImage1;
        }
    }

    private IEnumerator Start()
    {
        // The table should be empty before the eased landing begins.
        yield return new WaitForSecondsRealtime(blackLeadIn);
        yield return envelope.Arrive(scaleDuration, closedScale);
        readyToOpen = true;
        envelope.SetInteractable(true);
        ShowButton("Tap to open");

        // Load the main scene while the opening is visible, without activating it.
        yield return null;
        BeginWorldPreload();
    }

    /// <summary>
    /// Repeat calls, such as the one in CloseAndFlyPast, reuse the running load instead of starting
    /// another.
    /// </summary>
    private void BeginWorldPreload()
    {
        if (mainLoad != null)
        {
            return;
        }

        mainLoad = SceneManager.LoadSceneAsync("Main", LoadSceneMode.Single);
        if (mainLoad != null)
        {
            // The load runs in the background but does not switch scenes until CloseAndFlyPast
            // sets this to true.
            mainLoad.allowSceneActivation = false;
        }
    }

    /// <summary>
    /// Shared handler for the button and the envelope; a press before the envelope lands or while
    /// the letter is opening does nothing.
    /// </summary>
    private void OnLetterButton()
    {
        if (IsOpen)
        {
            ContinueToGame();
        }
        else if (readyToOpen && !openingLetter)
        {
            StartCoroutine(OpenLetter());
        }
    }

    /// <summary>
    /// Three phases: unseal the flap, lift the letter 70 units while the ticket slides out, then
    /// lower the letter back to readingPosition while sampling the clip forward and growing it to
    /// readingScale. After each loop the values are set to their end state, because elapsed can
    /// stop short of the duration.
    /// </summary>
    private IEnumerator OpenLetter()
    {
        openingLetter = true;
        readyToOpen = false;
        if (continueButton != null) continueButton.gameObject.SetActive(false);
        yield return envelope.Unseal();
        letter.localScale = Vector3.one * closedScale;

        Vector3 extractedPosition = readingPosition + Vector3.up * 70f;
        float elapsed = 0f;
        while (elapsed < 0.55f)
        {
            // SmoothStep eases in and out; at 0.275 of 0.55 seconds, t is 0.5.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / 0.55f);
            letter.localPosition = Vector3.Lerp(readingPosition, extractedPosition, t);
            travelTicket?.Extract(t);
            yield return null;
            // Elapsed advances after the yield, so the first frame always draws t = 0.
            elapsed += Time.unscaledDeltaTime;
        }
        letter.localPosition = extractedPosition;
        travelTicket?.Extract(1f);

        elapsed = 0f;
        while (elapsed < openingDuration)
        {
            float normalized = Mathf.SmoothStep(0f, 1f, elapsed / openingDuration);
            envelope.MoveAway(normalized);
            travelTicket?.Present(normalized);
            letter.localPosition = Vector3.Lerp(extractedPosition, readingPosition, normalized);
            // Sampling by normalized time plays the clip from its first frame to its last over
            // openingDuration, whatever the clip's own length.
            opening.SampleAnimation(letter.gameObject, opening.length * normalized);
            letter.localScale = Vector3.one * Mathf.Lerp(closedScale, readingScale, normalized);
            yield return null;
            elapsed += Time.unscaledDeltaTime;
        }

        envelope.MoveAway(1f);
        travelTicket?.Present(1f);
        letter.localPosition = readingPosition;
        opening.SampleAnimation(letter.gameObject, opening.length);
        letter.localScale = Vector3.one * readingScale;
        PlayRevealStars();

        if (readingContent != null)
        {
            elapsed = 0f;
            while (elapsed < 0.30f)
            {
                readingContent.alpha = Mathf.Clamp01(elapsed / 0.30f);
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            readingContent.alpha = 1f;
        }

        // Set after the fade, so a Continue press can only arrive once the text is fully shown.
        IsOpen = true;
        travelTicket?.Show();
        openingLetter = false;
        ShowButton("Continue");
    }

    /// <summary>
    /// Builds the sparkle overlay on first use and reuses it; as a child of the letter it moves and
    /// scales with it.
    /// </summary>
    private void PlayRevealStars()
    {
        if (revealStars == null)
        {
            GameObject target = new GameObject(
                "Letter Reveal Star Poof",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasRenderer),
                typeof(PhotoShakeSparklesGraphic));
            target.transform.SetParent(letter, false);

            // Sorts one above the reading canvas so the stars draw over the text, or at order 11
            // on the default layer when there is no such canvas.
            Canvas source = readingContent != null ? readingContent.GetComponent<Canvas>() : null;
            Canvas overlay = target.GetComponent<Canvas>();
            overlay.renderMode = RenderMode.WorldSpace;
            overlay.worldCamera = Camera.main;
            overlay.overrideSorting = true;
            overlay.sortingLayerID = source != null ? source.sortingLayerID : 0;
            overlay.sortingOrder = (source != null ? source.sortingOrder : 10) + 1;

            revealStars = target.GetComponent<PhotoShakeSparklesGraphic>();
            revealStars.raycastTarget = false;
            revealStars.maskable = false;
            RectTransform canvasRect = revealStars.rectTransform;
            canvasRect.pivot = canvasRect.anchorMin = canvasRect.anchorMax = Vector2.one * 0.5f;
            canvasRect.sizeDelta = Vector2.one * 110f;
            // The y offset of -25 is the same as paperCentre in CloseAndFlyPast.
            canvasRect.localPosition = new Vector3(0f, -25f, -4f);
        }
        revealStars.BurstReveal();
    }

    private void ShowButton(string label)
    {
        if (buttonLabel != null)
        {
            buttonLabel.text = label;
        }
        if (continueButton != null)
        {
            continueButton.gameObject.SetActive(true);
            // Selecting gives the button keyboard and gamepad focus in the EventSystem.
            continueButton.Select();
        }
    }

    /// <summary>
    /// Returns unless the letter is fully open and not already continuing; clearing IsOpen makes
    /// any further press fall through OnLetterButton and do nothing.
    /// </summary>
    public void ContinueToGame()
    {
        if (!IsOpen || continuing)
        {
            return;
        }

        continuing = true;
        IsOpen = false;
        revealStars?.Clear();
        if (continueButton != null)
        {
            continueButton.interactable = false;
            continueButton.gameObject.SetActive(false);
        }
        StartCoroutine(CloseAndFlyPast());
    }

    /// <summary>
    /// Plays the opening in reverse: the text and ticket fade over 0.12 seconds, the clip is
    /// sampled from end to start, then the letter flies off and the scene switches.
    /// </summary>
    private IEnumerator CloseAndFlyPast()
    {
        if (readingContent != null)
        {
            float startAlpha = readingContent.alpha;
            for (float elapsed = 0f; elapsed < 0.12f; elapsed += Time.unscaledDeltaTime)
            {
                readingContent.alpha = Mathf.Lerp(startAlpha, 0f, elapsed / 0.12f);
                travelTicket?.PutAway(Mathf.Clamp01(elapsed / 0.12f));
                yield return null;
            }
            readingContent.alpha = 0f;
        }
        travelTicket?.PutAway(1f);

        for (float elapsed = 0f; elapsed < closingDuration; elapsed += Time.unscaledDeltaTime)
        {
            // One minus the eased value runs the clip backward, from opening.length to 0.
            float normalized = 1f - Mathf.SmoothStep(0f, 1f, elapsed / closingDuration);
            opening.SampleAnimation(letter.gameObject, opening.length * normalized);
            yield return null;
        }
        opening.SampleAnimation(letter.gameObject, 0f);

        // Fly the folded letter toward the main camera.
        Camera cinematicCamera = Camera.main;
        Vector3 startScale = letter.localScale;

        // The paper's centre sits below the letter's root, so the flight moves that
        // centre rather than the root itself.
        Vector3 paperCentre = new Vector3(0f, -25f, 0f);
        // World position of the paper centre when the flight begins.
        Vector3 startCentre = letter.TransformPoint(paperCentre);
        // Ends 20 units behind the camera along its forward axis, past the lens; without a camera
        // the letter travels 600 units along negative z.
        Vector3 destination = cinematicCamera != null
            ? cinematicCamera.transform.position - cinematicCamera.transform.forward * 20f
            : startCentre + Vector3.back * 600f;
        for (float elapsed = 0f; elapsed < flyPastDuration; elapsed += Time.unscaledDeltaTime)
        {
            float progress = Mathf.Clamp01(elapsed / flyPastDuration);
            // A quadratic ease-in approach. Only an orthographic camera needs the
            // letter scaled up; a perspective camera enlarges it by the approach itself.
            float eased = progress * progress;
            if (cinematicCamera == null || cinematicCamera.orthographic)
            {
                // Grows to 24 times the folded size; halfway through in time eased is 0.25, giving
                // 6.75 times.
                letter.localScale = startScale * Mathf.Lerp(1f, 24f, eased);
            }
            Vector3 target = Vector3.Lerp(startCentre, destination, eased);
            // Moves the root by the paper centre's error, so the centre lands on the target even
            // though scaling changes the offset from root to centre.
            letter.position += target - letter.TransformPoint(paperCentre);
            yield return null;
        }
        // Final placement, because the loop stops before progress reaches 1.
        letter.position += destination - letter.TransformPoint(paperCentre);
        letter.gameObject.SetActive(false);

        yield return null;
        yield return new WaitForSecondsRealtime(blackExitHold);

        // Completion is saved before scene activation is allowed.
        CardenSave.SetInt(CompletedKey, 1);
        CardenSave.Save();

        // Keep the screen black until the main scene has taken over.
        RenlaniaLoadingBlackout.Show();
        // Starts the load here if Start never did; otherwise the existing load is reused.
        BeginWorldPreload();
        if (mainLoad != null)
        {
            mainLoad.allowSceneActivation = true;
            yield return mainLoad;
        }
    }

    /// <summary>
    /// Removes the listener added in Awake; the envelope's listener is on the envelope's own
    /// Button.
    /// </summary>
    private void OnDestroy()
    {
        if (continueButton != null)
        {
            continueButton.onClick.RemoveListener(OnLetterButton);
        }
    }
}
