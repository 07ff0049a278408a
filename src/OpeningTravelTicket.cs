/*
 * Creates a ticket image at runtime and poses it from progress values that the cinematic supplies
 * each frame. Extract and Present keep it invisible while moving it from inside the envelope to
 * above it, then to its reading spot. Show makes it visible, and PutAway fades and shrinks it
 * toward the centre, deactivating it at progress 1.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The travel ticket drawn out of the envelope with the letter and shown beside
/// the reading text once the letter is open.
/// </summary>
public sealed class OpeningTravelTicket : MonoBehaviour
{
    private RectTransform rect;
    private CanvasGroup visibility;
    private Vector3 readingPosition;
    private float readingScale;

    public static OpeningTravelTicket Create(Transform parent, Sprite artwork)
    {
        GameObject go = new GameObject(
            "Caretaker Travel Ticket",
            typeof(RectTransform),
            typeof(CanvasGroup),
            typeof(OpeningTravelTicket));
        go.transform.SetParent(parent, false);
        OpeningTravelTicket ticket = go.GetComponent<OpeningTravelTicket>();
        ticket.rect = go.GetComponent<RectTransform>();
        // Width is fixed at 70 and height follows the sprite's aspect: a 200 by 100 sprite gives
        // 70 by 35.
        ticket.rect.sizeDelta = new Vector2(70f, 70f * artwork.rect.height / artwork.rect.width);
        ticket.visibility = go.GetComponent<CanvasGroup>();
        ticket.visibility.alpha = 0f;
        ticket.visibility.interactable = false;
        ticket.visibility.blocksRaycasts = false;
        Image image = go.AddComponent<Image>();
        image.sprite = artwork;
        image.preserveAspect = true;
        image.raycastTarget = false;
        // Begins at the first extraction pose, hidden.
        ticket.SetReadingLayout();
        ticket.Extract(0f);
        return ticket;
    }

    private void SetReadingLayout()
    {
        readingScale = 0.8f;
        readingPosition = new Vector3(26f, -55f, -5f);
    }

    /// <summary>
    /// Ends at the pose Present starts from, so the two phases join without a jump.
    /// </summary>
    public void Extract(float progress)
    {
        visibility.alpha = 0f;
        rect.localPosition = Vector3.Lerp(new Vector3(0f, -5f, -3f), new Vector3(8f, 44f, -3f), progress);
        rect.localScale = Vector3.one * 0.75f;
        rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, -8f, progress));
    }

    public void Present(float progress)
    {
        // Reapplies the layout on every call; PutAway later moves away from the same
        // readingPosition and readingScale.
        SetReadingLayout();
        visibility.alpha = 0f;
        rect.localPosition = Vector3.Lerp(new Vector3(8f, 44f, -3f), readingPosition, progress);
        rect.localScale = Vector3.one * Mathf.Lerp(0.75f, readingScale, progress);
        rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-8f, -4f, progress));
    }

    public void Show()
    {
        visibility.alpha = 1f;
    }

    public void PutAway(float progress)
    {
        visibility.alpha = 1f - progress;
        rect.localPosition = Vector3.Lerp(readingPosition, new Vector3(0f, 0f, -3f), progress);
        rect.localScale = Vector3.one * readingScale * Mathf.Lerp(1f, 0.6f, progress);
        if (progress >= 1f)
        {
            gameObject.SetActive(false);
        }
    }
}
