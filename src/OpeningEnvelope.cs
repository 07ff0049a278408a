/*
 * Builds a clickable envelope from UI objects at runtime and animates it through coroutines and a
 * progress setter. Create stacks a shadow panel, a white body that is the only raycast target, a
 * fold graphic and a flap pivoted at its top edge. It wires the body's Button to the supplied
 * callback and leaves the envelope at zero scale and not interactable. Arrive brings it in and
 * Unseal flips the flap. The caller then drives MoveAway each frame until progress reaches 1, when
 * the envelope deactivates itself. OpeningEnvelopeGraphic draws the triangles for both the folds
 * and the flap.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runtime-authored envelope used only by the one-time opening letter sequence.
/// It performs the spatial work that an image alone cannot: rising into the foreground,
/// opening its point-down flap, and dropping away as the reading view rises.
/// </summary>
public sealed class OpeningEnvelope : MonoBehaviour
{
    /// <summary>
    /// flap turns about its top-centre pivot; restingPosition is the landing spot and the reference
    /// point for MoveAway.
    /// </summary>
    private RectTransform rect;
    private RectTransform flap;
    private Button button;
    private Vector3 restingPosition;

    public static OpeningEnvelope Create(Transform parent, UnityEngine.Events.UnityAction open)
    {
        // The envelope is clickable, so the canvas needs a raycaster and a camera.
        Canvas canvas = parent.GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            if (canvas.GetComponent<GraphicRaycaster>() == null)
            {
                canvas.gameObject.AddComponent<GraphicRaycaster>();
            }
            if (canvas.worldCamera == null)
            {
                canvas.worldCamera = Camera.main;
            }
        }

        GameObject go = new GameObject("Opening Envelope", typeof(RectTransform), typeof(OpeningEnvelope));
        go.transform.SetParent(parent, false);
        OpeningEnvelope envelope = go.GetComponent<OpeningEnvelope>();
        envelope.rect = go.GetComponent<RectTransform>();
        envelope.rect.sizeDelta = new Vector2(104f, 56f);
        envelope.restingPosition = new Vector3(0f, 0f, -4f);

        Image shadow = MakePanel("Envelope Shadow", go.transform, new Vector2(107f, 59f), new Color(0f, 0f, 0f, 0.2f));
        // Slightly larger and offset down and to the right, so it reads as a drop shadow.
        shadow.rectTransform.anchoredPosition = new Vector2(1.2f, -1.4f);

        Image body = MakePanel("White Envelope", go.transform, new Vector2(104f, 56f), Color.white);
        // Only the body receives clicks; MakePanel turns raycasting off for every other panel.
        body.raycastTarget = true;

        GameObject foldsObject = new GameObject("Envelope Folds", typeof(RectTransform), typeof(OpeningEnvelopeGraphic));
        foldsObject.transform.SetParent(go.transform, false);
        foldsObject.GetComponent<RectTransform>().sizeDelta = new Vector2(104f, 56f);
        foldsObject.GetComponent<OpeningEnvelopeGraphic>().raycastTarget = false;

        GameObject flapObject = new GameObject("Envelope Flap", typeof(RectTransform), typeof(OpeningEnvelopeGraphic));
        flapObject.transform.SetParent(go.transform, false);
        envelope.flap = flapObject.GetComponent<RectTransform>();
        // Anchored and pivoted at the top centre, so turning it about x folds the flap over the
        // top edge.
        envelope.flap.anchorMin = envelope.flap.anchorMax = new Vector2(0.5f, 1f);
        envelope.flap.pivot = new Vector2(0.5f, 1f);
        envelope.flap.sizeDelta = new Vector2(104f, 30f);
        envelope.flap.anchoredPosition = Vector2.zero;
        OpeningEnvelopeGraphic flapGraphic = flapObject.GetComponent<OpeningEnvelopeGraphic>();
        flapGraphic.IsFlap = true;
        flapGraphic.raycastTarget = false;

        envelope.button = go.AddComponent<Button>();
        envelope.button.targetGraphic = body;
        envelope.button.transition = Selectable.Transition.None;
        // With no navigation, keyboard or gamepad focus never moves to the envelope; it responds
        // to clicks only.
        envelope.button.navigation = new Navigation { mode = Navigation.Mode.None };
        envelope.button.onClick.AddListener(open);
        // Stays disabled until Start enables it after Arrive.
        envelope.SetInteractable(false);
        envelope.rect.localScale = Vector3.zero;
        return envelope;
    }

    private static Image MakePanel(string name, Transform parent, Vector2 size, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Image image = go.GetComponent<Image>();
        image.rectTransform.sizeDelta = size;
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    public void SetInteractable(bool value)
    {
        button.interactable = value;
    }

    /// <summary>
    /// Slides in from 240 left and 65 below the rest point with a cubic ease-out. It adds a 35-unit
    /// arc that peaks halfway, grows from 55% of scale, and unwinds a -24 degree tilt. At t = 0.5,
    /// eased is 0.875, so scale is about 0.94 of full.
    /// </summary>
    public IEnumerator Arrive(float duration, float scale)
    {
        Vector3 from = restingPosition + new Vector3(-240f, -65f, 0f);
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            rect.localPosition = Vector3.Lerp(from, restingPosition, eased)
                + Vector3.up * Mathf.Sin(t * Mathf.PI) * 35f;
            rect.localScale = Vector3.one * Mathf.Lerp(scale * 0.55f, scale, eased);
            // The wobble term is zero at t = 0, 0.5 and 1 and shrinks as t rises.
            rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-24f, 0f, eased) + Mathf.Sin(t * Mathf.PI * 2f) * (1f - t) * 5f);
            yield return null;
        }
        // Sets the exact rest pose, since elapsed may not reach duration.
        rect.localPosition = restingPosition;
        rect.localScale = Vector3.one * scale;
        rect.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Clicks are disabled first so the envelope cannot be pressed again; the flap then turns 180
    /// degrees about x over 0.4 seconds.
    /// </summary>
    public IEnumerator Unseal()
    {
        SetInteractable(false);
        for (float elapsed = 0f; elapsed < 0.4f; elapsed += Time.unscaledDeltaTime)
        {
            flap.localRotation = Quaternion.Euler(Mathf.SmoothStep(0f, 180f, elapsed / 0.4f), 0f, 0f);
            yield return null;
        }
        flap.localRotation = Quaternion.Euler(180f, 0f, 0f);
    }

    public void MoveAway(float progress)
    {
        // Drops 180 units with a quadratic ease-in, 45 units at progress 0.5, while tilting toward
        // -8 degrees.
        rect.localPosition = restingPosition + Vector3.down * (180f * progress * progress);
        rect.localRotation = Quaternion.Euler(0f, 0f, -8f * progress);
        if (progress >= 1f)
        {
            // OpenLetter's closing MoveAway(1f) call is the one that hides the envelope.
            gameObject.SetActive(false);
        }
    }
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class OpeningEnvelopeGraphic : Graphic
{
    public bool IsFlap;

    /// <summary>
    /// Rebuilds the mesh in the rect's local space: a downward-pointing triangle for the flap, or
    /// three fold triangles meeting at the centre for the body.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect rect = rectTransform.rect;
        if (IsFlap)
        {
            // A grey edge under a slightly smaller white flap.
            Triangle(mesh, new Vector2(rect.xMin, rect.yMax), new Vector2(rect.xMax, rect.yMax), new Vector2(rect.center.x, rect.yMin), new Color(0.89f, 0.9f, 0.91f));
            Triangle(mesh, new Vector2(rect.xMin + 0.6f, rect.yMax), new Vector2(rect.xMax - 0.6f, rect.yMax), new Vector2(rect.center.x, rect.yMin + 0.8f), Color.white);
        }
        else
        {
            Triangle(mesh, new Vector2(rect.xMin, rect.yMin), new Vector2(rect.center.x, rect.center.y), new Vector2(rect.xMin, rect.yMax), new Color(0.95f, 0.96f, 0.97f));
            Triangle(mesh, new Vector2(rect.xMax, rect.yMax), new Vector2(rect.center.x, rect.center.y), new Vector2(rect.xMax, rect.yMin), new Color(0.95f, 0.96f, 0.97f));
            // The apex sits 1 unit above the centre so this triangle covers the point where the
            // side folds meet.
            Triangle(mesh, new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMax, rect.yMin), new Vector2(rect.center.x, rect.center.y + 1f), new Color(0.98f, 0.98f, 0.99f));
        }
    }

    /// <summary>
    /// Appends three vertices and one triangle, indexing from the current vertex count so repeated
    /// calls build into one mesh.
    /// </summary>
    private static void Triangle(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Color color)
    {
        int index = mesh.currentVertCount;
        mesh.AddVert(a, color, Vector2.zero);
        mesh.AddVert(b, color, Vector2.zero);
        mesh.AddVert(c, color, Vector2.zero);
        mesh.AddTriangle(index, index + 1, index + 2);
    }
}
