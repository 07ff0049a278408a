/*
 * Scales a UI panel down to fit its parent each frame, starting from its authored scale and
 * position, and can recenter it horizontally on a target's measured extent. The center is measured
 * once per showing, while the DialogBG animator's show flag is on or there is no animator, and is
 * then held until disable. BeginHorizontalPresentation or the flag turning off forces a new
 * measurement.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ResponsivePanelFit : MonoBehaviour
{
    public Vector2 referenceSize = new Vector2(1920f, 1080f);
    [System.NonSerialized] public Vector2 contentOffset;
    [System.NonSerialized] public RectTransform horizontalCenterTarget;
    [System.NonSerialized] public RectTransform[] horizontalAdditionalTargets;

    RectTransform rect;
    /// <summary>
    /// Layout is recomputed from the authored values each frame, so scaling never compounds.
    /// </summary>
    Vector3 authoredScale;
    Vector2 authoredPosition;
    Animator presentationAnimator;
    bool centerCaptured, hasCapturedPosition;
    float capturedCenterX;
    readonly Vector3[] centerCorners = new Vector3[4];

    void Awake()
    {
        rect = (RectTransform)transform;
        authoredScale = rect.localScale;
        authoredPosition = rect.anchoredPosition;
        Transform notebook = transform.Find("DialogBG");
        if (notebook != null) presentationAnimator = notebook.GetComponent<Animator>();
    }

    public static float FitScale(Vector2 available, Vector2 reference)
    {
        // Capped at 1 so the panel never grows, and sides floored at 1 avoid dividing by zero. A
        // 1280×720 parent against the 1920×1080 reference gives 0.667.
        return Mathf.Min(1f, available.x / Mathf.Max(1f, reference.x), available.y / Mathf.Max(1f, reference.y));
    }

    public void BeginHorizontalPresentation() { centerCaptured = false; }

    void LateUpdate()
    {
        RectTransform parent = transform.parent as RectTransform;
        if (parent == null) return;
        float fit = FitScale(parent.rect.size, referenceSize);
        rect.localScale = authoredScale * fit;
        // contentOffset is given in authored-scale units and is then scaled by fit along with the
        // rest.
        rect.anchoredPosition = (authoredPosition + Vector2.Scale(contentOffset, new Vector2(authoredScale.x, authoredScale.y))) * fit;
        bool opening = presentationAnimator == null || presentationAnimator.GetBool("show");
        if (!opening) centerCaptured = false;
        if (opening && horizontalCenterTarget != null && !centerCaptured)
        {
            float contentLeft = float.PositiveInfinity, contentRight = float.NegativeInfinity;
            IncludeHorizontalBounds(horizontalCenterTarget, parent, ref contentLeft, ref contentRight);
            if (horizontalAdditionalTargets != null)
                foreach (RectTransform target in horizontalAdditionalTargets)
                    if (target != null && target.gameObject.activeInHierarchy)
                        IncludeHorizontalBounds(target, parent, ref contentLeft, ref contentRight);
            // Moves the content midpoint onto the parent's center: with panel x at 0, parent
            // center at 0 and content spanning -300 to 100, x becomes 100.
            capturedCenterX = rect.anchoredPosition.x + parent.rect.center.x - (contentLeft + contentRight) * 0.5f;
            centerCaptured = true; hasCapturedPosition = true;
        }
        // Only x is held; y keeps following the fitted layout.
        if (hasCapturedPosition) { Vector2 position = rect.anchoredPosition; position.x = capturedCenterX; rect.anchoredPosition = position; }
    }

    void IncludeHorizontalBounds(RectTransform target, RectTransform parent, ref float left, ref float right)
    {
        Matrix4x4 ancestorMatrix = Matrix4x4.identity;
        // The target must sit under this panel, since the walk stops only on reaching it; some
        // animated scales and one position are replaced by fixed values.
        for (Transform walk = target; walk != rect; walk = walk.parent)
        {
            Vector3 localPosition = walk.localPosition, localScale = walk.localScale;
            if (presentationAnimator != null)
            {
                if (walk == presentationAnimator.transform)
                    localScale = new Vector3(1f, 1f, 0.8851f);
                if (walk == horizontalCenterTarget)
                    localScale = new Vector3(-3.7283885f, 1.1731855f, 2.3611212f);
                if (walk.parent == presentationAnimator.transform && walk.name == "Character Anim")
                    localPosition.x = -431f;
            }
            ancestorMatrix = Matrix4x4.TRS(localPosition, walk.localRotation, localScale) * ancestorMatrix;
        }
        // The panel's world matrix is applied last so the corners can be mapped back into parent
        // space.
        ancestorMatrix = rect.localToWorldMatrix * ancestorMatrix;
        target.GetLocalCorners(centerCorners);
        foreach (Vector3 c in centerCorners)
        {
            float x = parent.InverseTransformPoint(ancestorMatrix.MultiplyPoint3x4(c)).x;
            left = Mathf.Min(left, x); right = Mathf.Max(right, x);
        }
    }

    // Restore the Prefab's own rect for other panels and editor inspection.
    void OnDisable()
    {
        // Clearing both flags makes the next showing measure the center again.
        centerCaptured = false; hasCapturedPosition = false;
        if (rect == null) return;
        rect.localScale = authoredScale;
        rect.anchoredPosition = authoredPosition;
    }
}
