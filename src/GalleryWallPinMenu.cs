using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Menu on the gallery photo HUD that hangs a photo on one of the two HQ3 wall frames
/// (HQ3.WallPhotos.Left / Right). Open pins the viewed gallery photo; OpenExisting works on the
/// photos already hanging, so choosing a wall moves one, and choosing its own wall takes it down.
/// </summary>
public sealed class GalleryWallPinMenu : MonoBehaviour
{
    static readonly string[] SlotNames = { "Left wall", "Right wall" };
    public static GalleryWallPinMenu Current { get; private set; }

    PhotographyLogic logic;
    FieldGuideNav Guide => Logic.FieldGuideNavScript;
    PhotographyLogic Logic
    {
        get
        {
            if (logic == null) logic = FindAnyObjectByType<PhotographyLogic>();
            return logic;
        }
    }
    RectTransform panel;
    TMP_Text heading;
    readonly Button[] slots = new Button[2];
    string photo;
    int focused;

    public bool IsChoosingSlot => panel != null && panel.gameObject.activeSelf;

    void OnDestroy()
    {
        if (Current == this) Current = null;
    }

    public void Open()
    {
        var paths = Guide.PolaroidPhotoManagerScript.GalleryPhotoPaths;
        int index = Logic.MasterGalleryIndex;
        if (index < 0 || index >= paths.Count) return;
        Show(paths[index]);
    }

    /// <summary>Opens on the first photo already on a wall; nothing hangs, nothing opens.</summary>
    public void OpenExisting()
    {
        string pinned = Pinned(0);
        if (pinned.Length == 0) pinned = Pinned(1);
        if (pinned.Length > 0) Show(pinned);
    }

    /// <summary>Steps to the photo on the other wall, when this menu is about a hanging one.</summary>
    public void CycleExistingPhoto(int direction)
    {
        int side = Side(photo);
        if (side < 0 || direction == 0) return;
        string other = Pinned(1 - side);
        if (other.Length > 0) Show(other);
    }

    public void Navigate(int direction)
    {
        focused = (focused + direction % 2 + 2) % 2;
        Refresh();
        CardenUiSfx.Navigate(direction > 0);
    }

    public void SelectPointer(Vector2 screenPoint)
    {
        for (int i = 0; i < slots.Length; i++)
            if (Contains(slots[i], screenPoint)) { focused = i; SelectFocused(); return; }
    }

    public bool IsPointerOverAction(Vector2 screenPoint) =>
        IsChoosingSlot && (Contains(slots[0], screenPoint) || Contains(slots[1], screenPoint));

    public void SelectFocused()
    {
        if (!IsChoosingSlot) return;
        // The wall display pins and unpins, so the wall shows the change at once.
        var wall = HQWallPhotoDisplay.Instance;
        int from = Side(photo);
        // The photo the chosen wall held moves to the wall this one leaves (or back to the gallery).
        string replaced = Pinned(focused);
        if (wall == null || !(from == focused ? wall.TryUnpinPhoto(focused) : wall.TryPinPhoto(focused, photo)))
        {
            CardenUiSfx.Denied();
            return;
        }
        if (from >= 0 && from != focused)
        {
            if (replaced.Length > 0) wall.TryPinPhoto(from, replaced);
            else wall.TryUnpinPhoto(from);
        }
        CardenUiSfx.Confirm();
        Cancel();
        // The gallery lists every photo but the hanging ones, so it is reloaded around the change.
        Guide.isViewingPhoto = false;
        gameObject.SetActive(false);
        Guide.galleryOpenLogic();
    }

    public void Cancel()
    {
        if (IsChoosingSlot) panel.gameObject.SetActive(false);
    }

    void Show(string path)
    {
        Current = this;
        photo = path;
        if (panel == null) Build();
        panel.gameObject.SetActive(true);
        int side = Side(path);
        focused = side < 0 ? 0 : side;
        heading.text = side < 0 ? "Hang this photo on which wall?" : "Move this photo, or choose its wall to take it down";
        Refresh();
    }

    void Refresh()
    {
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i].GetComponent<Image>().color = i == focused ? new Color(0.2549f, 0.4117f, 0.8824f) : new Color(0.24f, 0.21f, 0.18f);
            slots[i].GetComponentInChildren<TMP_Text>(true).text = SlotNames[i] + (i == Side(photo) ? " (take down)" : Pinned(i).Length > 0 ? " (swap)" : "");
        }
    }

    void Build()
    {
        var font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        // The menu sits beside the photo HUD, so it also opens while the HUD is hidden (empty gallery).
        panel = Rect("Wall Pin Menu", transform.parent != null ? transform.parent : transform, new Vector2(560f, 220f), Vector2.zero);
        panel.gameObject.AddComponent<Image>().color = new Color(0.96f, 0.93f, 0.86f);
        heading = Label(panel, "Heading", font, new Vector2(0f, 60f));
        for (int i = 0; i < slots.Length; i++)
        {
            int slot = i;
            var rect = Rect(SlotNames[i], panel, new Vector2(240f, 60f), new Vector2(i == 0 ? -130f : 130f, -30f));
            rect.gameObject.AddComponent<Image>().sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
            slots[i] = rect.gameObject.AddComponent<Button>();
            slots[i].onClick.AddListener(() => { focused = slot; SelectFocused(); });
            Label(rect, "Label", font, Vector2.zero).color = Color.white;
        }
        panel.gameObject.SetActive(false);
    }

    static string Key(int side) => side == 0 ? HQWallPhotoDisplay.LeftKey : HQWallPhotoDisplay.RightKey;
    static string Pinned(int side) => CardenSave.GetString(Key(side), "");
    static int Side(string path) => string.IsNullOrEmpty(path) ? -1 : Pinned(0) == path ? 0 : Pinned(1) == path ? 1 : -1;

    static bool Contains(Button button, Vector2 screenPoint) => button != null && button.gameObject.activeInHierarchy &&
        RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform, screenPoint, null);

    static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    static TMP_Text Label(Transform parent, string name, TMP_FontAsset font, Vector2 position)
    {
        var label = Rect(name, parent, new Vector2(520f, 50f), position).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) label.font = font;
        label.fontSize = 26f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(0.24f, 0.21f, 0.18f);
        label.raycastTarget = false;
        return label;
    }
}
