using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Gives the pause menu its quick marker-stroke hover treatment. The texture is
/// stretched beneath a mostly transparent button, so it never changes button
/// layout or the authored vertical rhythm.
/// </summary>
[DisallowMultipleComponent]
public sealed class PauseMarkerHighlight : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    RawImage swipe;
    Button button;
    bool hovered;
    float amount;

    public void Configure(Texture texture, Color color)
    {
        button = GetComponent<Button>();
        // A serialized child survives editing, hot-reload, and rebuilds without
        // creating a second swipe. If none exists, create one exactly once.
        if (swipe == null)
        {
            // Reuse a child with this exact name so repeated Configure calls never duplicate it.
            var existing = transform.Find("Marker swipe");
            if (existing != null) swipe = existing.GetComponent<RawImage>();
            else
            {
                var item = new GameObject("Marker swipe", typeof(RectTransform), typeof(RawImage));
                item.transform.SetParent(transform, false);
                // As the first sibling it draws beneath the button's other graphics.
                item.transform.SetAsFirstSibling();
                swipe = item.GetComponent<RawImage>();
            }
        }
        swipe.texture = texture;
        swipe.color = color;
        // The swipe never takes raycasts, so hover and click still reach the button.
        swipe.raycastTarget = false;
        var rect = swipe.rectTransform;
        rect.anchorMin = new Vector2(.08f, .27f);
        rect.anchorMax = new Vector2(.92f, .73f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        // A left pivot makes the X scale grow from the left edge.
        rect.pivot = new Vector2(0f, .5f);
        rect.localRotation = Quaternion.Euler(0f, 0f, -1.2f);
        // Start fully trimmed at the left edge.
        rect.localScale = new Vector3(0f, 1f, 1f);
    }

    void Update()
    {
        if (swipe == null) return;
        var selected = EventSystem.current != null &&
            EventSystem.current.currentSelectedGameObject == gameObject;
        // A keyboard or gamepad selection lights the swipe the same as a pointer hover; disabled
        // buttons never do.
        float target = button != null && button.IsInteractable() &&
            (hovered || selected) ? 1f : 0f;
        amount = Mathf.MoveTowards(amount, target,
            Time.unscaledDeltaTime * 9f);
        swipe.rectTransform.localScale = new Vector3(amount, 1f, 1f);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
        // The navigate sound plays only for interactable buttons while the game is paused.
        if (button != null && button.IsInteractable() && CardenPauseMenu.IsPaused)
            CardenUiSfx.Navigate(true);
    }
    public void OnPointerExit(PointerEventData eventData) => hovered = false;

    void OnDisable()
    {
        hovered = false;
        // Reset to trimmed so re-enabling never starts mid-swipe.
        amount = 0f;
        if (swipe != null) swipe.rectTransform.localScale = new Vector3(0f,1f,1f);
    }
}
