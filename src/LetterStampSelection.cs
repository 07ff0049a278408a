/*
 * Lets the player pick between two stamps on the postal table and confirm one through the owning
 * table manager. Initialize finds each stamp's renderers by child name under the table animation
 * object and builds a hidden screen-space overlay with one ring and label per stamp. While the
 * manager allows a choice, each LateUpdate reads A/D or d-pad input, projects each stamp's bounds
 * to the screen and shows the ring only around the selected stamp. Tap and ChooseOrConfirm select
 * a stamp and pass index 0 as true to ConfirmStamp, and AcceptOnly limits everything to index 0.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Adds selectable highlights to the postal table's existing accept and decline
/// stamps.
/// </summary>
public sealed class LetterStampSelection : MonoBehaviour
{
    /// <summary>
    /// For each stamp index, the renderers whose bounds place its ring; an empty array disables
    /// that stamp.
    /// </summary>
    private readonly Renderer[][] renderers = new Renderer[2][];
    private readonly UnityEngine.UI.Image[] rings = new UnityEngine.UI.Image[2];
    private readonly TMPro.TextMeshProUGUI[] labels = new TMPro.TextMeshProUGUI[2];
    private LetterTableManager owner;
    private GameObject overlay;
    /// <summary>
    /// Either 0 or 1; starts at 0 and is reset to 0 whenever the component is disabled.
    /// </summary>
    public int Selected { get; private set; }

    public void Initialize(LetterTableManager manager)
    {
        owner = manager;
        Transform accept = owner.LetterTableAnim != null ? owner.LetterTableAnim.transform.Find("Stamp(Decline)") : null;
        // Makes sure this stamp object is active, so its renderers can count as visible.
        if (accept != null) accept.gameObject.SetActive(true);
        for (int index = 0; index < 2; index++)
        {
            Transform stamp = owner.LetterTableAnim != null
                ? owner.LetterTableAnim.transform.Find(index == 0 ? "Stamp(Decline)" : "Stamp(Approved)")
                : null;
            // Renderers are gathered again on each call, but the overlay below is built only once.
            renderers[index] = stamp != null ? stamp.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }
        if (overlay != null) return;

        overlay = new GameObject("Stamp Selection", typeof(RectTransform), typeof(Canvas));
        overlay.transform.SetParent(transform, false);
        Canvas canvas = overlay.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The overlay canvas has no scaler, so its units are screen pixels and projected positions
        // can be used directly.
        canvas.sortingOrder = 150;
        for (int index = 0; index < 2; index++)
        {
            GameObject ring = new GameObject(index == 0 ? "Accept Selection" : "Decline Selection",
                typeof(RectTransform), typeof(UnityEngine.UI.Image));
            ring.transform.SetParent(overlay.transform, false);
            rings[index] = ring.GetComponent<UnityEngine.UI.Image>();
            rings[index].sprite = Resources.Load<Sprite>("UI/LetterStampDash");
            rings[index].preserveAspect = true;
            rings[index].raycastTarget = false;
            // Anchoring at the bottom-left corner makes anchoredPosition match a screen position
            // from WorldToScreenPoint.
            rings[index].rectTransform.anchorMin = rings[index].rectTransform.anchorMax = Vector2.zero;
            GameObject labelObject = new GameObject("Action Hint", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            labelObject.transform.SetParent(ring.transform, false);
            labels[index] = labelObject.GetComponent<TMPro.TextMeshProUGUI>();
            labels[index].font = owner.bodyLabel != null ? owner.bodyLabel.font : TMPro.TMP_Settings.defaultFontAsset;
            labels[index].fontSize = 17f;
            labels[index].alignment = TMPro.TextAlignmentOptions.Center;
            labels[index].raycastTarget = false;
            // The label hangs below the ring: its pivot is at its top centre, anchored to the
            // ring's bottom centre and 7 units lower.
            labels[index].rectTransform.anchorMin = labels[index].rectTransform.anchorMax = new Vector2(0.5f, 0f);
            labels[index].rectTransform.pivot = new Vector2(0.5f, 1f);
            labels[index].rectTransform.sizeDelta = new Vector2(180f, 55f);
            labels[index].rectTransform.anchoredPosition = new Vector2(0f, -7f);
        }
        overlay.SetActive(false);
    }

    private void LateUpdate()
    {
        if (owner == null || overlay == null) return;
        bool active = owner.CanChooseStamp;
        // Overlay visibility follows CanChooseStamp every frame.
        overlay.SetActive(active);
        if (!active) return;
        if (Keyboard.current != null)
        {
            if (Keyboard.current.aKey.wasPressedThisFrame) Navigate(-1);
            if (Keyboard.current.dKey.wasPressedThisFrame) Navigate(1);
        }
        if (Gamepad.current != null)
        {
            if (Gamepad.current.dpad.left.wasPressedThisFrame) Navigate(-1);
            if (Gamepad.current.dpad.right.wasPressedThisFrame) Navigate(1);
        }
        Camera camera = Camera.main;
        // Without a main camera nothing can be projected, so the overlay is hidden.
        if (camera == null) { overlay.SetActive(false); return; }
        for (int index = 0; index < 2; index++)
        {
            if (owner.AcceptOnly && index != 0)
            {
                rings[index].gameObject.SetActive(false);
                continue;
            }
            if (renderers[index].Length == 0) { rings[index].gameObject.SetActive(false); continue; }
            Vector2 minimum = Vector2.positiveInfinity;
            Vector2 maximum = Vector2.negativeInfinity;
            bool found = false;
            foreach (Renderer targetRenderer in renderers[index])
            {
                if (targetRenderer == null || !targetRenderer.enabled || !targetRenderer.gameObject.activeInHierarchy) continue;
                Bounds bounds = targetRenderer.localBounds;
                // Visits all eight corners of the local bounds, using bits 0, 1 and 2 of the
                // corner index as the x, y and z signs.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 screen = camera.WorldToScreenPoint(targetRenderer.transform.TransformPoint(local));
                    // Corners behind the camera are skipped; if all of them are, the stamp counts
                    // as not found and its ring is hidden.
                    if (screen.z <= 0f) continue;
                    found = true; minimum = Vector2.Min(minimum, screen); maximum = Vector2.Max(maximum, screen);
                }
            }
            // Position and size are still computed for the unselected stamp, so Tap can test
            // against it.
            rings[index].gameObject.SetActive(found && Selected == index);
            if (!found) continue;
            rings[index].rectTransform.anchoredPosition = (minimum + maximum) * 0.5f;
            // The ring is a square whose side is the larger dimension of the projected box plus 24
            // pixels; a 100 by 60 box gives 124 by 124.
            rings[index].rectTransform.sizeDelta = Vector2.one * (Mathf.Max((maximum - minimum).x, (maximum - minimum).y) + 24f);
            rings[index].color = new Color(1f, 0.91f, 0.63f, 1f);
            labels[index].text = index == 0 ? "APPROVE" : "DECLINE";
        }
    }

    /// <summary>
    /// A stamp is hit when the position lies within half the ring's width of its centre, using the
    /// last size LateUpdate computed; the first hit in index order wins.
    /// </summary>
    public void Tap(Vector2 screenPosition)
    {
        if (owner == null || !owner.CanChooseStamp) return;
        for (int index = 0; index < 2; index++)
        {
            // Either shown stamp can be tapped, not only the selected one whose ring is drawn.
            if (!overlay.activeInHierarchy || (owner.AcceptOnly && index != 0) || renderers[index].Length == 0) continue;
            if (Vector2.Distance(screenPosition, rings[index].rectTransform.anchoredPosition)
                <= rings[index].rectTransform.rect.width * 0.5f)
            {
                ChooseOrConfirm(index);
                return;
            }
        }
    }

    /// <summary>
    /// Out-of-range indices, and index 1 under AcceptOnly, are ignored; a valid index is selected
    /// and confirmed in one step.
    /// </summary>
    public void ChooseOrConfirm(int index)
    {
        if (owner == null || !owner.CanChooseStamp || index < 0 || index > 1) return;
        if (owner.AcceptOnly && index != 0) return;
        SelectStamp(index);
        owner.ConfirmStamp(index == 0);
    }

    public void ConfirmSelected() => ChooseOrConfirm(Selected);
    public void Navigate(int direction)
    {
        if (owner == null || !owner.CanChooseStamp || direction == 0) return;
        if (owner.AcceptOnly) { SelectStamp(0); return; }
        // With two stamps, any nonzero direction toggles between them, so from 0 either key moves
        // to 1 and back again.
        SelectStamp(Selected < 0 ? (direction <= 0 ? 1 : 0) : 1 - Selected);
    }

    private void SelectStamp(int index)
    {
        // The selection sound plays only when the selection actually changes.
        if (Selected == index) return;
        Selected = index;
        CardenSfx.PlayLetterStampSelection();
    }

    public void ResetSelection()
    {
        Selected = 0;
        if (overlay != null) overlay.SetActive(false);
    }

    /// <summary>
    /// Disabling resets to stamp 0 without playing the sound, since ResetSelection sets the
    /// property directly.
    /// </summary>
    private void OnDisable() => ResetSelection();
    private void OnDestroy()
    {
        if (overlay != null) Destroy(overlay);
    }
}
