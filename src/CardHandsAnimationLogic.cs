/*
 * Drives DOTween and Animator animations for a card-hand UI: it slides a utility panel and a
 * held-card panel by a multiple of their parent's height, plays select, pulse, destroy and eat
 * feedback on cards, and pop-scales a confirm drop-down. The open and close methods pair an open
 * flag with an animating flag. The animating flag is set when a tween starts and cleared in its
 * OnComplete, so repeated calls cannot stack moves. When a TestingHand instance exists, those
 * methods hand off to it and only record the open flag. SetHandContext switches between the hands,
 * and a coroutine closes and then reopens the held hand to refresh it. One component claims the
 * static Instance in Awake and OnEnable and releases it in OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CardHandsAnimationLogic : MonoBehaviour
{
    #region Variables
    public ActionMapManager ActionMapManagerScript;
    public CardHandsLogic CardHandsLogicScript;
    public PhotographyLogic PhotographyLogicScript;
    public HelpOverLayLogic HelpOverLayLogicScript;
    public systemManager SystemManagerScript;
    public ToolSystem ToolSystemScript;
    public float targetWidth = 300f;
    public float duration = 0.35f;
    public float delay = 5f;

    //helper bool
    public bool isConfirmOpen;

    private bool isRunning = false;

    [Header("Basic Animations")]
    public RectTransform UtilityRectTransform;
    public RectTransform HeldCardMenuRectTransform;
    [Header("Hand Speeds")]
    public float utilityHandDuration = 0.25f;
    public float heldHandDuration = 0.35f;

    // --- NEW STATE MACHINE ---
    public enum HandContext { None, HeldCard, Utility }
    /// <summary>
    /// Starts as HeldCard, so a first SetHandContext(HeldCard) returns at the equality check
    /// without moving anything.
    /// </summary>
    public HandContext CurrentContext { get; private set; } = HandContext.HeldCard;

    private bool isCardFeedbackRunning = false;
    /// <summary>
    /// Kept so that a new select animation can kill the previous one. isCardFeedbackRunning acts as
    /// its lock and is cleared by OnKill or OnComplete.
    /// </summary>
    private Sequence cardFeedbackSequence;

    // We could kep this around for debugging or initial load state
    [SerializeField] private bool isUtilityHandOpen = false;
    /// <summary>
    /// Starts true, so Start calls OpenHeldCardHand. Without TestingHand, that call returns at the
    /// already-open guard and the panel stays where the scene placed it. With TestingHand, the held
    /// card is set visible.
    /// </summary>
    [SerializeField] private bool isHeldCardMenuOpen = true;

    // Public getter so other scripts know the state
    public bool IsUtilityHandOpen => isUtilityHandOpen;

    // --- NEW SETTER WITH LOOP PROTECTION ---
    public void SetHandContext(HandContext context)
    {
        // Prevent infinite loop: If we are already in this context, stop!
        if (CurrentContext == context) return;

        // The hand is opened before CurrentContext is stored. Opening Utility also closes the held
        // hand on the tween path. Opening HeldCard does not close the utility hand. None only
        // records the context and moves no panel.
        switch (context)
        {
            case HandContext.Utility:
                OpenUtilityHand();
                CurrentContext = HandContext.Utility;
                break;

            case HandContext.HeldCard:
                OpenHeldCardHand();
                CurrentContext = HandContext.HeldCard;
                break;

            case HandContext.None:
                CurrentContext = HandContext.None;
                break;
        }
    }
    /// <summary>
    /// Only the registered instance resets. Clearing the pending and animating flags keeps the
    /// open, close and refresh guards from rejecting calls after the component is enabled again.
    /// </summary>
    void OnDisable()
    {
        if (Instance != this) return;
        StopAllCoroutines();
        heldCardRefreshPending = false;
        isHeldCardAnimating = isUtilityAnimating = false;
    }
    void Start()
    {

        if (isHeldCardMenuOpen)
        {
            OpenHeldCardHand();
        }

    }

    // ============================================================
    // UTILITY HAND CONTROLS
    // ============================================================

    public void OpenUtilityHand()
    {

        // With a TestingHand present, the open is delegated to it. Only the local flag is set, so
        // the tween, the held-hand close and the overlay and system flags below are all skipped on
        // this path.
        if (TestingHand.Instance != null)
        {
            TestingHand.Instance.OpenUtilityHandFinal();
            isUtilityHandOpen = true;
            return;
        }

        if (UtilityRectTransform == null) return;
        
        // Rejects a call while the hand is already open or still moving. Because isUtilityHandOpen
        // flips before the tween starts, a second call during the slide hits this guard.
        if (isUtilityHandOpen || isUtilityAnimating) return;

        // Mutex Logic

        isUtilityAnimating = true;
        isUtilityHandOpen = true;

        // ANIMATION
        UtilityRectTransform.DOAnchorPosY(UtilityRectTransform.anchoredPosition.y + GetMoveAmount(), utilityHandDuration)
            .OnComplete(() =>
            {
                isUtilityAnimating = false;
            });

        // Opening the utility hand hides the held hand. The overlay and system-manager flags
        // mirror the open state so that those scripts can read it.
        CloseHeldCardHand();
        HelpOverLayLogicScript.isShowingUtilityHand = true;
        SystemManagerScript.isUtilityHandOpen = true;
        
    }

    public void CloseUtilityHand()
    {

        if (TestingHand.Instance != null)
        {
            TestingHand.Instance.CloseUtilityHandFinal();
            isUtilityHandOpen = false;
            return;
        }

        if (UtilityRectTransform == null) return;
        
        // Mirrors the open guard: closing is ignored when the hand is already closed or still
        // moving.
        if (!isUtilityHandOpen || isUtilityAnimating) return;

        
        isUtilityAnimating = true;
        isUtilityHandOpen = false;

        if (UtilityRectTransform != null)
            UtilityRectTransform.DOKill();

        // ANIMATION
        UtilityRectTransform.DOAnchorPosY(UtilityRectTransform.anchoredPosition.y - GetMoveAmount(), utilityHandDuration)
            .OnComplete(() =>
            {
                isUtilityAnimating = false;
            });

        // Clears the same overlay and system flags that OpenUtilityHand set. The held hand is not
        // reopened here.
        HelpOverLayLogicScript.isShowingUtilityHand = false;
        SystemManagerScript.isUtilityHandOpen = false;
    }

    /// <summary>
    /// Returns the target parent's rect height times 7, using the utility panel when no target is
    /// passed. For example, a parent height of 150 gives 1050. If the target or a RectTransform
    /// parent is missing, the result is 0, so the tween moves nothing but the flags still change.
    /// </summary>
    float GetMoveAmount(RectTransform target = null)
    {
        if (target == null) target = UtilityRectTransform;

        var parent = target != null ? target.parent as RectTransform : null;
        if (parent == null) return 0f;

        return parent.rect.height * 7f;
    }

    // ============================================================
    // HELD CARD CONTROLS
    // ============================================================

    public void CloseHeldCardHand()
    {
        // TestingHand path: it records the closed state and hides the held card through
        // TestingHand, with no local tween or animating flag.
        if (TestingHand.Instance != null)
        {
            isHeldCardMenuOpen = false;
            TestingHand.Instance.SetHeldCardVisible(false);
            return;
        }

        if (HeldCardMenuRectTransform == null) return;
        
        // Closing is ignored when the menu is already closed or a held-hand tween is running. The
        // refresh coroutine waits on the same isHeldCardAnimating flag.
        if (!isHeldCardMenuOpen || isHeldCardAnimating) return;

        // Mutex Logic
        isHeldCardAnimating = true;
        isHeldCardMenuOpen = false;
        TestingHand.Instance?.NotifyHeldCardVisibility(false);

        // ANIMATION
        HeldCardMenuRectTransform.DOAnchorPosY(HeldCardMenuRectTransform.anchoredPosition.y - GetMoveAmount(HeldCardMenuRectTransform), heldHandDuration)
            .OnComplete(() =>
            {
                isHeldCardAnimating = false;
            });
    }

    public void OpenHeldCardHand()
    {
        if (TestingHand.Instance != null)
        {
            isHeldCardMenuOpen = true;
            TestingHand.Instance.SetHeldCardVisible(true);
            return;
        }

        if (HeldCardMenuRectTransform == null) return;
        
        // Same mutex as the close path: an open request during a running held-hand tween is
        // dropped, not queued.
        if (isHeldCardMenuOpen || isHeldCardAnimating) return;

        // Mutex Logic <a lock and key to another function>
        isHeldCardAnimating = true;
        isHeldCardMenuOpen = true;
        TestingHand.Instance?.NotifyHeldCardVisibility(true);

        // ANIMATION
        HeldCardMenuRectTransform.DOAnchorPosY(HeldCardMenuRectTransform.anchoredPosition.y + GetMoveAmount(HeldCardMenuRectTransform), heldHandDuration)
            .OnComplete(() =>
            {
                isHeldCardAnimating = false;
            });
    }

    #endregion

    //flip animation functions
    public void TweenWidth(RectTransform rectTransform, float targetWidth, float duration, float delay)
    {
        // Only the width changes. The y component is copied from the current sizeDelta so the
        // height stays as it is. The parameters shadow the fields of the same names, so the values
        // passed in are used.
        rectTransform.DOSizeDelta(new Vector2(targetWidth, rectTransform.sizeDelta.y), duration)
            .SetEase(Ease.OutSine)
            .SetDelay(delay);
    }

    /// <summary>
    /// Captured in StartPulsing and restored in StopPulsing. Because the fields are shared,
    /// StopPulsing always restores the values of the most recently started target.
    /// </summary>
    private Vector3 originalScale2;
    private Quaternion originalRotation2;
    [Header("Current Selected Card Pulse + Shake")]
    public float initialShrinkScale = 0.8f; // Scale factor for initial shrink
    public float initialShrinkDuration = 0.2f; // Duration for initial shrink
    public float pulseScale = 1.2f; // Scale factor for pulsing
    public float pulseDuration = 1f; // Duration for one pulse cycle
    public Ease pulseEase = Ease.InOutSine; // Ease for pulsing animation
    public float rockAngle = 10f; // Angle for rocking animation
    public float rockDuration = 1f; // Duration for one rock cycle
    public Ease rockEase = Ease.InOutSine; // Ease for rocking animation
    private Sequence pulseSequence;
    private Tweener rockTweener;

    public GameObject targetObject;
    public GameObject currentCard;

    public void StartPulsing(Transform targetTransform)
    {
        
        if (targetTransform != null)
        {
            // Store original scale and rotation
            originalScale2 = targetTransform.localScale;
            originalRotation2 = targetTransform.localRotation;

            // Kill any existing animations
            pulseSequence?.Kill();
            rockTweener?.Kill();

            // Initial Shrink Animation
            pulseSequence = DOTween.Sequence()
                .Append(targetTransform.DOScale(initialShrinkScale, initialShrinkDuration).SetEase(Ease.OutQuad));

            // Pulsing Animation
            pulseSequence.Append(targetTransform.DOScale(pulseScale, pulseDuration)
                .SetEase(pulseEase).SetLoops(-1, LoopType.Yoyo));

            // Rocking Animation
            rockTweener = targetTransform.DORotate(new Vector3(0, 0, rockAngle), rockDuration)
                .SetEase(rockEase).SetLoops(-1, LoopType.Yoyo);

        
        }
        else
        {
            Debug.LogError("TargetTransform is null.");
        }
    }


    public void StopPulsing(Transform targetTransform)
    {
        // The transform is restored before the pop is built, so SimulateSoftPopEffect reads the
        // original scale and pops relative to it. The pulse and rock tweens are killed afterwards.
        // The pop uses its own tween objects, so it keeps running.
        if (targetTransform != null)
        {
            // Optional: Reset to original or final state
            targetTransform.localScale = originalScale2; // or any target scale you prefer
            targetTransform.rotation = originalRotation2; // or any target rotation you prefer

            // Soft pop effect when deselecting
            SimulateSoftPopEffect(targetTransform);


            pulseSequence?.Kill();
            rockTweener?.Kill();
        }
        else
        {
            Debug.LogError("TargetTransform is null.");
        }
    }

    private void SimulateSoftPopEffect(Transform targetTransform)
    {
        // Worked example: a final scale of 1 grows to 1.1 over 0.2 s, then settles back to 1 over
        // 0.5 s with an elastic ease. That is 0.7 s in total.
        Vector3 finalScale = targetTransform.localScale;

        DOTween.Sequence()
            .SetTarget(targetTransform)
            .SetLink(targetTransform.gameObject, LinkBehaviour.KillOnDestroy) // Kill if GameObject is destroyed
            .Append(targetTransform.DOScale(finalScale * 1.1f, 0.2f).SetEase(Ease.OutQuad)) // Slightly larger scale
            .Append(targetTransform.DOScale(finalScale, 0.5f).SetEase(Ease.OutElastic)); // Settle with an elastic wobble
    }

    public void ApplyScaleEffect(GameObject targetObject)
    {
        if (targetObject == null) return;

        // GetComponentsInChildren also returns the root itself, which is why the loop skips it.
        // Each descendant then loops between its own scale and 98 percent of it every 2 seconds,
        // linked so the tween dies with that object.
        Transform[] childTransforms = targetObject.GetComponentsInChildren<Transform>();
        
        foreach (Transform child in childTransforms)
        {
            if (child != targetObject.transform) // Skip the root
            {
                Vector3 originalScale = child.localScale;
                Vector3 shrinkScale = originalScale * 0.98f; // Scales down by 2%

                child.DOScale(shrinkScale, 2f)
                     .SetLoops(-1, LoopType.Yoyo)
                     .SetEase(Ease.InOutSine)
                     .SetLink(child.gameObject);
            }
        }
    }

    // HELD CARD ANIMS
    #region HeldCardRefreshAnims

    // ============================================================
    // HELD CARD SWAP ANIMATION
    // ============================================================
    public void HeldCardRefreshAnimation()
    {
        // The pending flag keeps several refresh requests from starting overlapping coroutines. It
        // is cleared in the coroutine's finally block, and in OnDisable.
        if (HeldCardMenuRectTransform == null || heldCardRefreshPending) return;
        heldCardRefreshPending = true;
        StartCoroutine(DelayAndRefreshCoroutine(0.25f));
    }

    /// <summary>
    /// Waits for any running held tween, then closes the hand. It pauses for the larger of
    /// delayTime and the move duration, for example max(0.25, 0.35) = 0.35 s, waits again and
    /// reopens. The null checks after each wait stop the sequence if the panel reference was
    /// cleared meanwhile.
    /// </summary>
    IEnumerator DelayAndRefreshCoroutine(float delayTime)
    {
        try
        {
            while (isHeldCardAnimating) yield return null;
            if (HeldCardMenuRectTransform == null) yield break;

            CloseHeldCardHand();
            yield return new WaitForSeconds(Mathf.Max(
                delayTime,
                TestingHand.Instance != null ? TestingHand.Instance.HeldCardMoveDuration : heldHandDuration));

            while (isHeldCardAnimating) yield return null;
            if (HeldCardMenuRectTransform == null) yield break;

            OpenHeldCardHand();
            while (isHeldCardAnimating) yield return null;
        }
        finally
        {
            heldCardRefreshPending = false;
        }
    }

    // ============================================================
    // LEGACY / SPECIFIC CARD ANIMATIONS
    // ============================================================

    public void destroyCardHandCard()
    {
        // The root shrink sequence lasts 0.1+0.15+0.2+0.15+0.1+0.3+0.4 = 1.4 s, which matches the
        // delay before Destroy.
        ShrinkToZero(CardHandsLogicScript.previouslySelectedObject, 0.5f);
        StartCoroutine(destroyHandCardDelay());
    }

    IEnumerator destroyHandCardDelay()
    {
        yield return new WaitForSeconds(1.4f);
        // The field is read again after the wait, so the object destroyed is whatever
        // previouslySelectedObject holds at that moment.
        Destroy(CardHandsLogicScript.previouslySelectedObject);
    }

    public void ShrinkToZero(GameObject target, float duration)
    {
        if (target == null)
        {
            Debug.LogWarning("Target GameObject is not assigned.");
            return;
        }

        Vector3 originalScale = target.transform.localScale;
        // The world rotation is captured so that the wobble of 15, −10 and 5 degrees ends back at
        // the starting angle.
        Quaternion originalRotation = target.transform.rotation;
        // The card dips to 80 percent of its scale before the final collapse to zero. For example,
        // scale 1 → 1.1 → 0.8 → 0.
        Vector3 finalScale = originalScale * 0.8f;

        Sequence destroySequence = DOTween.Sequence();

        destroySequence.Append(target.transform.DOScale(originalScale * 1.1f, 0.1f)
            .SetEase(Ease.OutBack));

        destroySequence.Append(target.transform.DORotate(new Vector3(0, 0, 15f), 0.15f)
            .SetEase(Ease.OutQuad));

        destroySequence.Append(target.transform.DORotate(new Vector3(0, 0, -10f), 0.2f)
            .SetEase(Ease.InOutQuad));

        destroySequence.Append(target.transform.DORotate(new Vector3(0, 0, 5f), 0.15f)
            .SetEase(Ease.InOutQuad));

        destroySequence.Append(target.transform.DORotate(originalRotation.eulerAngles, 0.1f)
            .SetEase(Ease.OutQuad));

        destroySequence.Append(target.transform.DOScale(finalScale, 0.3f)
            .SetEase(Ease.OutBack));

        SpriteRenderer targetRenderer = target.GetComponent<SpriteRenderer>();
        if (targetRenderer != null)
        {
            // Join starts the fade together with the 0.8 scale step. With duration 0.5, the fade
            // lasts 0.45 s and overlaps the start of the collapse step that follows.
            destroySequence.Join(targetRenderer
                .DOFade(0, duration * 0.9f)
                .SetEase(Ease.OutQuad));
        }

        destroySequence.Append(target.transform.DOScale(Vector3.zero, 0.4f)
            .SetEase(Ease.InOutQuad));

        // Each child gets its own sequence, which runs alongside the root one and lasts 0.8 s.
        // Both relative targets are computed from the child's scale at build time, before any
        // tween has run.
        Transform[] childTransforms = target.GetComponentsInChildren<Transform>();
        foreach (Transform child in childTransforms)
        {
            if (child != target.transform)
            {
                Sequence childSequence = DOTween.Sequence();
                childSequence.Append(child.DOScale(child.localScale * 1.1f, 0.1f)
                    .SetEase(Ease.OutBack));
                childSequence.Append(child.DOScale(child.localScale * 0.9f, 0.3f)
                    .SetEase(Ease.OutQuad));
                childSequence.Append(child.DOScale(Vector3.zero, 0.4f)
                    .SetEase(Ease.InOutQuad));

                SpriteRenderer childRenderer = child.GetComponent<SpriteRenderer>();
                if (childRenderer != null)
                {
                    childSequence.Join(childRenderer.DOFade(0, duration * 0.9f)
                        .SetEase(Ease.OutQuad));
                }
            }
        }
    }


    public void SuccessfullyEatFoodCardAnimation(GameObject target, float duration)
    {
        if (target == null)
        {
            Debug.LogWarning("Target GameObject is not assigned.");
            return;
        }

        Vector3 originalScale = target.transform.localScale;

        // Squash and stretch come from the starting scale. For example, (1,1,1) goes to
        // (1.2,0.6,1), then (0.9,1.2,1), then back to (1,1,1) over 0.65 s in total.
        Vector3 whippedSquishScale = new Vector3(originalScale.x * 1.2f, originalScale.y * 0.6f, originalScale.z);
        Vector3 whippedStretchScale = new Vector3(originalScale.x * 0.9f, originalScale.y * 1.2f, originalScale.z);

        Sequence whippedSequence = DOTween.Sequence();

        whippedSequence.Append(target.transform.DOScale(whippedSquishScale, 0.15f)
            .SetEase(Ease.InQuad));

        whippedSequence.Append(target.transform.DOScale(whippedStretchScale, 0.2f)
            .SetEase(Ease.OutQuad));

        whippedSequence.Append(target.transform.DOScale(originalScale, 0.3f)
            .SetEase(Ease.OutElastic));

        Transform[] childTransforms = target.GetComponentsInChildren<Transform>();
        foreach (Transform child in childTransforms)
        {
            if (child != target.transform)
            {
                // The children get a milder version of the same squash and stretch. Each target is
                // computed from the child's scale when the sequence is built, so the last step
                // returns to that scale.
                Sequence childSequence = DOTween.Sequence();

                childSequence.Append(child.DOScale(new Vector3(child.localScale.x * 1.1f, child.localScale.y * 0.7f, child.localScale.z), 0.15f)
                    .SetEase(Ease.InQuad));

                childSequence.Append(child.DOScale(new Vector3(child.localScale.x * 0.95f, child.localScale.y * 1.1f, child.localScale.z), 0.2f)
                    .SetEase(Ease.OutQuad));

                childSequence.Append(child.DOScale(child.localScale, 0.3f)
                    .SetEase(Ease.OutElastic));
            }
        }
    }


    public Animator heldCardAnimator;
        public Animator caughtFishCardAnimator;
    public void fishingCardAnimOpen()
    {
        // Sets only CardOpen; the other Animator bools keep their values.
        caughtFishCardAnimator.SetBool("CardOpen", true);
    }

    public void fishingCardRevealFlip()
    {
        caughtFishCardAnimator.SetBool("CardOpen", true);
        caughtFishCardAnimator.SetBool("FishIconResize", true);
    }

    public void fishingCardClose()
    {
        // Only CardOpen and Reveal are cleared here. FishIconResize and newCatchAlert, which the
        // other methods in this region set, keep their values.
        caughtFishCardAnimator.SetBool("CardOpen", false);
        caughtFishCardAnimator.SetBool("Reveal", false);
        
    }

    public void newCatchAlert()
    {
        caughtFishCardAnimator.SetBool("newCatchAlert", true);
    }
    #endregion
    #region cardHandSelectAnim

    public void cardHandSelectAnim(GameObject targetCard)
    {
        // The lock drops a new select request while the previous feedback sequence is still
        // playing.
        if (isCardFeedbackRunning) return;
        RectTransform tObj = targetCard.GetComponent<RectTransform>();
        if (tObj == null) return;

        // Get references and values
        Canvas canvas = tObj.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        CanvasScaler canvasScaler = canvas.GetComponent<CanvasScaler>();
        if (canvasScaler == null) return;

        isCardFeedbackRunning = true;

        // Calculate distance
        float cardDropDistance = canvasScaler.referenceResolution.y * 0.55f;
        Vector2 originalPosition = tObj.anchoredPosition;
        Vector2 positionAfterAppearance = new Vector2(originalPosition.x, originalPosition.y - cardDropDistance);

        // Kill existing
        cardFeedbackSequence?.Kill();

        // Create the sequence once, store the reference
        cardFeedbackSequence = DOTween.Sequence()
            .SetTarget(tObj)
            .SetLink(targetCard, LinkBehaviour.KillOnDestroy)  // KillOnDestroy is safer for UI
            .OnKill(() => isCardFeedbackRunning = false);      // Ensure lock releases even if killed


        cardFeedbackSequence.Append(tObj.DOAnchorPos(positionAfterAppearance, 0.25f).SetEase(Ease.InOutQuad));
        // The scale joined here starts with the return move, so the card grows to 1.2 while it
        // springs back. The sequence lasts 0.25+0.25+0.1+0.1+0.2 = 0.9 s.
        cardFeedbackSequence.Append(tObj.DOAnchorPos(originalPosition, 0.25f).SetEase(Ease.OutBack));

        // Join scale
        cardFeedbackSequence.Join(tObj.DOScale(new Vector3(1.2f, 1.2f, 1f), 0.15f));

        // Squash/Stretch
        cardFeedbackSequence.Append(tObj.DOScale(new Vector3(0.9f, 1.1f, 1f), 0.1f));
        // The card ends at scale one whatever scale it had before the animation.
        cardFeedbackSequence.Append(tObj.DOScale(Vector3.one, 0.1f));

        // Shake
        cardFeedbackSequence.Append(tObj.DOShakeAnchorPos(0.2f, new Vector2(10, 10), 6, 15, false, true));

        // The safety unlock (Doesn't reset the position!)
        cardFeedbackSequence.OnComplete(() => isCardFeedbackRunning = false);
    }
    #endregion
    public void PlayPopEnlargePhoto()
    {
        // Zeroing the scale first makes the photo always grow from nothing to full size, even if
        // it was already visible.
        PhotographyLogicScript.EnlargedPhoto.transform.localScale = Vector3.zero;

        PhotographyLogicScript.EnlargedPhoto.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutBack);
    }

    public void SelectFirstCardViaAnimation()
    {
        if (CardHandsLogicScript != null)
        {
            CardHandsLogicScript.AssignFirstCard();
        }
        else
        {
            Debug.LogWarning("CardHandsLogicScript reference is missing.");
        }
    }

    #region ConfirmDropDown Inventory Functions

    [SerializeField] private GameObject dropDownConfirm;
    /// <summary>
    /// The confirm pops past full size, reaching 1.1 at 0.15 s, and settles to 1 at 0.25 s.
    /// </summary>
    public void ScaleUpWithPop()
    {
        // Create a DOTween sequence for a strong "pop" effect
        Sequence popSequence = DOTween.Sequence();

        // Step 1: Scale up beyond 1.0 (e.g., to 1.1) with an overshoot effect
        popSequence.Append(dropDownConfirm.transform.DOScale(new Vector3(1.1f, 1.1f, 1.1f), 0.15f)
            .SetEase(Ease.OutBack)); // Ease.OutBack adds the overshoot

        // Step 2: Settle back to 1.0
        popSequence.Append(dropDownConfirm.transform.DOScale(new Vector3(1f, 1f, 1f), 0.1f)
            .SetEase(Ease.InOutSine));

        // The flag is set as soon as the tween starts, not when it completes.
        isConfirmOpen = true;

    }

    public void ScaleDownWithPop()
    {
        // The drop-down grows to 1.1 in 0.1 s, then shrinks to zero in 0.15 s. isConfirmOpen is
        // cleared immediately.
        Sequence popSequence = DOTween.Sequence();

        // Step 1: Grow slightly to 1.1 before shrinking
        popSequence.Append(dropDownConfirm.transform.DOScale(new Vector3(1.1f, 1.1f, 1.1f), 0.1f)
            .SetEase(Ease.OutSine));

        // Step 2: Scale down to zero, pulling back before collapsing
        popSequence.Append(dropDownConfirm.transform.DOScale(new Vector3(0f, 0f, 0f), 0.15f)
            .SetEase(Ease.InBack));

        isConfirmOpen = false;

    }
    #endregion

    private void OnDestroy()
    {
        // Only the registered instance clears the static slot, so destroying a rejected duplicate
        // leaves the active one in place.
        if (Instance == this) Instance = null;
    }

    void OnEnable()
    {
        // Claims the slot if it is empty, so a component enabled after the previous instance was
        // destroyed becomes the active one.
        if (Instance == null) Instance = this;
    }

    void Awake()
    {
        // A duplicate disables itself. Its OnDisable then returns early because Instance is not
        // this component.
        if (Instance != null && Instance != this) { enabled = false; return; }
        Instance = this;
    }

    public static CardHandsAnimationLogic Instance { get; private set; }

    /// <summary>
    /// Unlike OpenUtilityHand, this path does not close the held hand and does not touch the
    /// overlay or system flags.
    /// </summary>
    public void OpenInventoryHandOnly()
    {
        // With a TestingHand present, this falls through to OpenUtilityHand. In that case it only
        // delegates and sets the flag, so the held hand is not closed on that path either.
        if (TestingHand.Instance != null)
        {
            OpenUtilityHand();
            return;
        }

        if (UtilityRectTransform == null) return;
        // Same guard and tween as OpenUtilityHand, sharing its flags, so CloseUtilityHand can
        // reverse this open normally.
        if (isUtilityHandOpen || isUtilityAnimating) return;
        isUtilityAnimating = true;
        isUtilityHandOpen = true;
        
        UtilityRectTransform.DOAnchorPosY(UtilityRectTransform.anchoredPosition.y + GetMoveAmount(), utilityHandDuration)
            .OnComplete(() =>
            {
                isUtilityAnimating = false;
            });
    }
    /// <summary>
    /// CurrentContext is set to HeldCard here, so a later SetHandContext call sees the new
    /// context.
    /// </summary>
    public void ForceHeldCardContext()
    {
        // Skips SetHandContext's equality check, so it runs even when the context is already
        // HeldCard. The close or the open may still be dropped by its guard while a tween is
        // running, but CurrentContext is set regardless.
        CloseUtilityHand();
        OpenHeldCardHand();
        CurrentContext = HandContext.HeldCard;
    }
    /// <summary>
    /// Each animating flag is set when its tween starts and cleared in OnComplete. The refresh
    /// coroutine polls isHeldCardAnimating.
    /// </summary>
    bool isHeldCardAnimating = false;
    bool heldCardRefreshPending = false;
    bool isUtilityAnimating = false;
}
