/*
 * Keeps the field guide book centred and sized in front of the active camera every frame, whatever
 * the screen shape. Awake stores the authored local pose, and each LateUpdate starts again from
 * that pose. CaptureOpenFrame records the book's mesh corners and the reading page's axes.
 * LateUpdate turns the book so the page faces the camera, fits it to the viewport, refines the fit
 * three times and applies the book's presentation scale. Nothing happens while the book is
 * opening, and OnDisable puts the authored pose back.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[DefaultExecutionOrder(10000)]
public sealed class FieldGuideAspectFit : MonoBehaviour
{
    private Vector3 authoredPosition, authoredScale;
    private Quaternion authoredRotation;
    private Camera view;
    private MeshRenderer[] bookMeshes;
    private Vector3[] framingPoints;
    private GuidebookSpreadBook book;
    /// <summary>
    /// frameCentre and the framing points are in this object's local space. The reading axes are in
    /// the book's local space.
    /// </summary>
    private Vector3 frameCentre, readingRight, readingUp;
    private bool hasReadingAxes;
    /// <summary>
    /// This is the minimum distance from the camera to the frame centre. CentreInFrontOfCamera uses
    /// near clip plus 0.8 instead when that is larger.
    /// </summary>
    private float viewingDistance = 1.2f;

    public void PrepareForOpening()
    {
        transform.localPosition = authoredPosition;
        transform.localScale = authoredScale;
        transform.localRotation = authoredRotation;
    }

    public void CaptureOpenFrame()
    {
        var points = new List<Vector3>();
        foreach (MeshRenderer renderer in bookMeshes)
        {
            // Only renderers that are enabled and active count, so the frame reflects what is
            // visible when the capture runs.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            Bounds local = renderer.localBounds;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1,
                    (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                points.Add(transform.InverseTransformPoint(renderer.transform.TransformPoint(
                    local.center + Vector3.Scale(local.extents, sign))));
            }
        }
        framingPoints = points.ToArray();
        // frameCentre is updated only when at least one corner was found, otherwise it keeps its
        // previous value.
        if (framingPoints.Length > 0)
        {
            Bounds bounds = new Bounds(framingPoints[0], Vector3.zero);
            foreach (Vector3 point in framingPoints) bounds.Encapsulate(point);
            frameCentre = bounds.center;
        }
        // The reading axes come from the canvas on the right page of the Settings section.
        Canvas readingPage = book == null ? null : book.Find(GuidebookSection.Settings)?.right.GetComponentInChildren<Canvas>(true);
        if (readingPage != null && book.transform.lossyScale.sqrMagnitude > 0.000001f)
        {
            Matrix4x4 toGuide = book.transform.worldToLocalMatrix * readingPage.transform.localToWorldMatrix;
            readingRight = toGuide.MultiplyVector(Vector3.right).normalized;
            readingUp = toGuide.MultiplyVector(Vector3.up).normalized;
            // hasReadingAxes stays false when either axis came out zero after normalising, so no
            // rotation is applied.
            hasReadingAxes = readingRight.sqrMagnitude > 0.5f && readingUp.sqrMagnitude > 0.5f;
        }
    }

    private void Awake()
    {
        authoredPosition = transform.localPosition;
        authoredScale = transform.localScale;
        authoredRotation = transform.localRotation;
        bookMeshes = GetComponentsInChildren<MeshRenderer>(true);
        book = GetComponentInChildren<GuidebookSpreadBook>(true);
    }

    private void LateUpdate()
    {
        // The book's own opening motion is left alone until it finishes.
        if (book != null && book.IsOpening) return;
        if (view == null || !view.isActiveAndEnabled) view = Camera.main;
        if (view == null || transform.parent == null) return;

        transform.localPosition = authoredPosition;
        transform.localScale = authoredScale;
        transform.localRotation = authoredRotation;

        // The rotation below moves the page's right, up and normal directions onto the camera's
        // right, up and forward.
        if (hasReadingAxes && book != null && book.transform.lossyScale.sqrMagnitude > 0.000001f)
        {
            Vector3 right = book.transform.TransformVector(readingRight).normalized;
            Vector3 up = book.transform.TransformVector(readingUp).normalized;
            Quaternion currentToReading = Quaternion.LookRotation(Vector3.Cross(right, up), up);
            transform.rotation = view.transform.rotation * Quaternion.Inverse(currentToReading) * transform.rotation;
        }

        if (framingPoints == null || framingPoints.Length == 0) CaptureOpenFrame();
        CentreInFrontOfCamera();
        if (!TryViewportBounds(out Bounds bounds)) return;

        // The fit uses 94% of the viewport width and 88% of its height. Example: bounds of 0.47 by
        // 0.3 give min(2, 2.93) = 2, so the book doubles in size.
        float scale = Mathf.Min(0.94f / bounds.size.x, 0.88f / bounds.size.y);
        transform.localScale = authoredScale * scale;
        CentreInFrontOfCamera();

        // Keep the front cover centred across portrait, square, and widescreen gameplay views.
        for (int iteration = 0; iteration < 3; iteration++)
        {
            if (!TryViewportBounds(out bounds)) break;
            Vector3 point = bounds.center;
            Vector3 target = new Vector3(0.5f, 0.5f, point.z);
            float correction = Mathf.Min(0.94f / bounds.size.x, 0.88f / bounds.size.y);
            Vector3 current = view.ViewportToWorldPoint(point);
            // This scales the offset from the bounds centre by the correction and puts that centre
            // at the screen middle. Perspective makes one pass inexact, which is why it runs three
            // times.
            transform.position = view.ViewportToWorldPoint(target) + (transform.position - current) * correction;
            transform.localScale *= correction;
        }

        // Reapply the book's presentation scale around the final viewport centre,
        // preserving framing for every aspect.
        if (book != null && TryViewportBounds(out bounds))
        {
            float opening = book.PresentationScale;
            Vector3 centre = view.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, bounds.center.z));
            // The scale is applied about the screen-centre point at the book's depth, so the book
            // grows or shrinks without moving off centre.
            transform.position = centre + (transform.position - centre) * opening;
            transform.localScale *= opening;
        }
    }

    private void CentreInFrontOfCamera()
    {
        float distance = Mathf.Max(viewingDistance, view.nearClipPlane + 0.8f);
        // The object moves so that its frameCentre lands on the camera's forward axis at that
        // distance.
        transform.position += (view.transform.position + view.transform.forward * distance) - transform.TransformPoint(frameCentre);
    }

    private bool TryViewportBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        bool found = false;
        // Framing points are captured on first use if LateUpdate has not done it yet.
        if (framingPoints == null || framingPoints.Length == 0) CaptureOpenFrame();
        foreach (Vector3 local in framingPoints)
        {
            Vector3 point = view.WorldToViewportPoint(transform.TransformPoint(local));
            // Viewport z is depth, so corners behind the camera are left out.
            if (point.z <= 0f) continue;
            if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; } else bounds.Encapsulate(point);
        }
        // The bounds fail when they are empty or almost zero in size, which keeps the scale
        // divisions above finite.
        return found && bounds.size.x > 0.0001f && bounds.size.y > 0.0001f;
    }

    private void OnDisable()
    {
        transform.localPosition = authoredPosition;
        transform.localScale = authoredScale;
        transform.localRotation = authoredRotation;
    }
}
