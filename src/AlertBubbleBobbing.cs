/*
 * Makes an object bob upward and gently shrink and regrow forever while enabled, using two looping
 * DOTween tweens built from the pose captured on enable; disabling kills both and snaps the
 * transform back to that pose.
 */
using UnityEngine;
using DG.Tweening;

public class AlertBubbleBobbing : MonoBehaviour
{
    [Header("Float Settings")]
    [Min(0f)] public float floatHeight = 0.12f;       // Upwards distance from rest pose
    [Min(0.1f)] public float floatDuration = 2.5f;    // Full float cycle time in seconds
    
    [Header("Breathe Settings")]
    public float scaleAmount = 0.05f;     // Fraction of scaling intensity (5% shrink)
    public float scaleDuration = 2f;      // Duration per inhale or exhale phase
    public Ease scaleEase = Ease.InOutSine;

    private Tween moveTween;
    private Tween scaleTween;
    private Vector3 restPosition;
    private Vector3 restScale;
    private bool hasRestPose;

    void OnEnable()
    {
        restPosition = transform.localPosition;
        restScale = transform.localScale;
        hasRestPose = true;

        // The rise is in world units: converting world up into parent space keeps the visible rise
        // at floatHeight, e.g. 0.12 under a parent scaled 2 becomes a local offset of 0.06.
        Vector3 localOffset = Vector3.up * floatHeight;
        if (transform.parent != null)
            localOffset = transform.parent.InverseTransformVector(localOffset);

        moveTween = transform
            .DOLocalMove(restPosition + localOffset, Mathf.Max(.1f, floatDuration))
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo);

        // Yoyo with -1 loops alternates forever; scaleAmount 0.05 shrinks to 95% over
        // scaleDuration, then regrows over the same time.
        scaleTween = transform
            .DOScale(restScale * (1f - scaleAmount), scaleDuration)
            .SetEase(scaleEase)
            .SetLoops(-1, LoopType.Yoyo);
    }

    void OnDisable()
    {
        if (moveTween != null && moveTween.IsActive()) moveTween.Kill();
        if (scaleTween != null && scaleTween.IsActive()) scaleTween.Kill();
        moveTween = null;
        scaleTween = null;
        if (hasRestPose)
        {
            transform.localPosition = restPosition;
            transform.localScale = restScale;
            hasRestPose = false;
        }
    }
}
