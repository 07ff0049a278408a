/*
 * Plays toggle animations on HUD elements with DOTween: each call squashes a target, pops it back
 * past its normal scale, then slides it either off its resting spot or back onto it. Three
 * independent groups each keep their own captured start positions, an initialized flag and an
 * in/out flag: one single target that drops down, a trio that spreads right, left and down, and a
 * controls target with a short downward slide. Because each flag flips on every call, successive
 * calls alternate between moving out and returning, so callers must pair them.
 */
using UnityEngine;
using DG;
using DG.Tweening;

public class mainHUDAnimationLogic : MonoBehaviour
{
    [Header("Quick Hand Animations")]
    [SerializeField] public PhotographyLogic PhotographyLogicScript;

    /// <summary>
    /// Resting position for the AnimateScale2 target, recorded on its first call and used as the
    /// return point afterwards.
    /// </summary>
    private Vector3 originalPositionDown2;
    private bool isInitialized2 = false;
    /// <summary>
    /// True after an odd number of AnimateScale2 calls; decides whether the next call moves out or
    /// returns.
    /// </summary>
    private bool isMovedOut2 = false;

    [Header("Top HUD Animation")]
    [SerializeField] private Vector3 normalScale2 = Vector3.one;
    /// <summary>
    /// Scale the target is first squashed to before it pops back; with the defaults the pop runs
    /// 0.5, then 1.1, then 1.0.
    /// </summary>
    [SerializeField] private Vector3 targetScale2 = new Vector3(0.5f, 0.5f, 0.5f);

    /// <summary>
    /// Resting positions of the three AnimateScale targets, all captured together on the first
    /// call.
    /// </summary>
    private Vector3 originalPositionRight;
    private Vector3 originalPositionLeft;
    private Vector3 originalPositionDown;

    [Header("Top HUD Animation")]
    [SerializeField] private Vector3 normalScale = Vector3.one;
    [SerializeField] private Vector3 targetScale = new Vector3(0.5f, 0.5f, 0.5f);
    private bool isInitialized = false;
    /// <summary>
    /// One flag covers all three AnimateScale targets, so they always move out or return together.
    /// </summary>
    private bool isMovedOut = false;

    [Header("Top HUD Animation")]
    [SerializeField] private Vector3 normalScale3 = Vector3.one;
    [SerializeField] private Vector3 targetScale3 = new Vector3(0.5f, 0.5f, 0.5f);

    private Vector3 originalPositionUp;
    private bool isInitialized3 = false;
    private bool isMovedOut3 = false;

    /// <summary>
    /// Toggles one target: a 0.4 s scale pop followed by a 0.2 s move, giving 0.6 s per call.
    /// </summary>
    public void AnimateScale2(Transform targetDown2)
    {
        if (!isInitialized2)
        {
            // Captured only once, so the target must be at its resting place on the first call;
            // later calls return it here wherever it was moved meanwhile.
            originalPositionDown2 = targetDown2.position;
            isInitialized2 = true;
        }

        // SetTarget lets tweens be found or killed by this transform, and SetLink ties the
        // sequence's lifetime to the GameObject so it does not outlive a destroyed object.
        var s2 = DOTween.Sequence()
            .SetTarget(targetDown2)
            .SetLink(targetDown2.gameObject);

        if (!isMovedOut2)
        {
            // Shrink with an OutBack overshoot, then scale to 1.1 times normal, then settle to
            // normal; each Append waits for the previous step.
            s2.Append(targetDown2.DOScale(targetScale2, 0.2f).SetEase(Ease.OutBack));
            s2.Append(targetDown2.DOScale(normalScale2 * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s2.Append(targetDown2.DOScale(normalScale2, 0.1f).SetEase(Ease.OutSine));

            // Worked example: a resting position of (0, 300, 0) gives a move-out target of (0,
            // -200, 0).
            Vector3 newPositionDown2 = originalPositionDown2 + new Vector3(0, -500f, 0);
            s2.Append(targetDown2.DOMove(newPositionDown2, 0.2f).SetEase(Ease.OutBack));
            // The flag flips when the sequence is built, not when it finishes, so a call made
            // mid-animation starts the reverse move at once.
            isMovedOut2 = true;
        }
        else
        {
            s2.Append(targetDown2.DOScale(targetScale2, 0.2f).SetEase(Ease.OutBack));
            s2.Append(targetDown2.DOScale(normalScale2 * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s2.Append(targetDown2.DOScale(normalScale2, 0.1f).SetEase(Ease.OutSine));

            // Returns to the captured position rather than adding +500, so repeated toggles cannot
            // drift.
            s2.Append(targetDown2.DOMove(originalPositionDown2, 0.2f).SetEase(Ease.OutBack));
            isMovedOut2 = false;
        }

        s2.Play();
    }

    /// <summary>
    /// Builds three parallel sequences, one per target, with the same pop-then-move pattern as
    /// AnimateScale2.
    /// </summary>
    public void AnimateScale(Transform targetRight, Transform targetLeft, Transform targetDown)
    {
        if (!isInitialized)
        {
            originalPositionRight = targetRight.position;
            originalPositionLeft = targetLeft.position;
            originalPositionDown = targetDown.position;
            isInitialized = true;
        }

        var s = DOTween.Sequence()
            .SetTarget(targetRight)
            .SetLink(targetRight.gameObject);
        var s1 = DOTween.Sequence()
            .SetTarget(targetLeft)
            .SetLink(targetLeft.gameObject);
        var s3 = DOTween.Sequence()
            .SetTarget(targetDown)
            .SetLink(targetDown.gameObject);

        if (!isMovedOut)
        {
            //button 1 animation
            s.Append(targetRight.DOScale(targetScale, 0.2f).SetEase(Ease.OutBack));
            s.Append(targetRight.DOScale(normalScale * 1.1f, 0.1f).SetEase(Ease.OutSine)); 
            s.Append(targetRight.DOScale(normalScale, 0.1f).SetEase(Ease.OutSine));

            // The right target moves +500 on x, the left one -500 on x and the down one -500 on y,
            // each from its own captured start.
            Vector3 newPositionRight = originalPositionRight + new Vector3(500f, 0, 0);
            s.Append(targetRight.DOMove(newPositionRight, 0.2f).SetEase(Ease.OutBack));

            //button 2 animation
            s1.Append(targetLeft.DOScale(targetScale, 0.2f).SetEase(Ease.OutBack)); 
            s1.Append(targetLeft.DOScale(normalScale * 1.1f, 0.1f).SetEase(Ease.OutSine)); 
            s1.Append(targetLeft.DOScale(normalScale, 0.1f).SetEase(Ease.OutSine));

            Vector3 newPositionLeft = originalPositionLeft + new Vector3(-500f, 0, 0);
            s1.Append(targetLeft.DOMove(newPositionLeft, 0.2f).SetEase(Ease.OutBack));
            
            // Third button animation
            s3.Append(targetDown.DOScale(targetScale, 0.2f).SetEase(Ease.OutBack));
            s3.Append(targetDown.DOScale(normalScale * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s3.Append(targetDown.DOScale(normalScale, 0.1f).SetEase(Ease.OutSine));

            Vector3 newPositionDown = originalPositionDown + new Vector3(0, -500f, 0);
            s3.Append(targetDown.DOMove(newPositionDown, 0.2f).SetEase(Ease.OutBack));

            isMovedOut = true;
        }
        else
        {
            // target animation
            s.Append(targetRight.DOScale(targetScale, 0.2f).SetEase(Ease.OutBack));
            s.Append(targetRight.DOScale(normalScale * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s.Append(targetRight.DOScale(normalScale, 0.1f).SetEase(Ease.OutSine));

            s.Append(targetRight.DOMove(originalPositionRight, 0.2f).SetEase(Ease.OutBack));

            // button 2 animation
            s1.Append(targetLeft.DOScale(targetScale, 0.2f).SetEase(Ease.OutBack));
            s1.Append(targetLeft.DOScale(normalScale * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s1.Append(targetLeft.DOScale(normalScale, 0.1f).SetEase(Ease.OutSine));

            s1.Append(targetLeft.DOMove(originalPositionLeft, 0.2f).SetEase(Ease.OutBack));

            // button 3 animation
            s3.Append(targetDown.DOScale(targetScale, 0.2f).SetEase(Ease.OutBack));
            s3.Append(targetDown.DOScale(normalScale * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s3.Append(targetDown.DOScale(normalScale, 0.1f).SetEase(Ease.OutSine));

            s3.Append(targetDown.DOMove(originalPositionDown, 0.2f).SetEase(Ease.OutBack));

            isMovedOut = false;
        }

        // All three sequences start in the same frame and each lasts 0.6 s, so the targets move in
        // step.
        s.Play();
        s1.Play();
        s3.Play();
    }

    // controls HUD

    public void AnimateControls(Transform targetUp)
    {
        if (!isInitialized3)
        {
            // Captured once, like the other groups; later calls always return here.
            originalPositionUp = targetUp.position;
            
            isInitialized3 = true;
        }

        var s3 = DOTween.Sequence()
            .SetTarget(targetUp)
            .SetLink(targetUp.gameObject);
        

        if (!isMovedOut3)
        {
            s3.Append(targetUp.DOScale(targetScale3, 0.2f).SetEase(Ease.OutBack));
            s3.Append(targetUp.DOScale(normalScale3 * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s3.Append(targetUp.DOScale(normalScale3, 0.1f).SetEase(Ease.OutSine));

            // A much shorter slide than the other groups: a start of (0, 400, 0) moves to (0, 320,
            // 0).
            Vector3 newPositionUp = originalPositionUp + new Vector3(0, -80f, 0);
            s3.Append(targetUp.DOMove(newPositionUp, 0.2f).SetEase(Ease.OutBack));
            isMovedOut3 = true;
        }
        else
        {
            s3.Append(targetUp.DOScale(targetScale3, 0.2f).SetEase(Ease.OutBack));
            s3.Append(targetUp.DOScale(normalScale3 * 1.1f, 0.1f).SetEase(Ease.OutSine));
            s3.Append(targetUp.DOScale(normalScale3, 0.1f).SetEase(Ease.OutSine));
            s3.Append(targetUp.DOMove(originalPositionUp, 0.2f).SetEase(Ease.OutBack));

            isMovedOut3 = false;
        }

        s3.Play();
    }
}
