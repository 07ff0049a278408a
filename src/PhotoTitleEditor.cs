using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Titles for gallery photos: the caption under each polaroid, and the modal panel on the
/// enlarged-photo HUD where the viewed photo is renamed (typed, or with the controller keyboard).
/// </summary>
public sealed class PhotoTitleEditor : MonoBehaviour
{
    const string Unrevealed = "TAP TO REVEAL!";
    FieldGuideNav guide;
    RectTransform panel;
    TMP_InputField input;
    PhotoTitleControllerKeyboard controllerKeyboard;
    string path;

    public bool IsEditing => panel != null && panel.gameObject.activeSelf;

    /// <summary>The editor lives on the gallery photo HUD; it is added there on first use.</summary>
    public static PhotoTitleEditor Ensure(FieldGuideNav guide)
    {
        var hud = guide.PhotographyLogicScript.galleryPhotoHUD;
        var editor = hud.GetComponent<PhotoTitleEditor>();
        if (editor == null) editor = hud.AddComponent<PhotoTitleEditor>();
        editor.guide = guide;
        return editor;
    }

    /// <summary>Opens the panel on the viewed photo's current title.</summary>
    public void BeginEditing()
    {
        var photos = guide.PolaroidPhotoManagerScript;
        var paths = photos.GalleryPhotoPaths;
        int index = guide.PhotographyLogicScript.MasterGalleryIndex;
        if (IsEditing || index < 0 || index >= paths.Count) return;
        path = paths[index];
        if (panel == null) BuildPanel();
        panel.gameObject.SetActive(true);
        input.characterLimit = PolaroidPhotoManager.MaxTitleLength;
        input.text = photos.GetPhotoTitle(path);
        if (PhotoTitleControllerKeyboard.ConnectedController != null) controllerKeyboard.Open(input, Save, Cancel);
        else { input.ActivateInputField(); input.Select(); }
    }

    public void Cancel()
    {
        if (!IsEditing) return;
        controllerKeyboard.Close();
        input.DeactivateInputField();
        panel.gameObject.SetActive(false);
    }

    void Save()
    {
        if (!IsEditing) return;
        // A failed save keeps the panel open with the typed text, so nothing is lost.
        if (!guide.PolaroidPhotoManagerScript.TrySetPhotoTitle(path, input.text)) return;
        Cancel();
        var logic = guide.PhotographyLogicScript;
        SetCaption(logic.EnlargedPhoto, guide.PolaroidPhotoManagerScript, path);
        logic.LoadPhotosForCurrentPage();
    }

    void BuildPanel()
    {
        var font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        panel = Rect("Photo Title Panel", transform, new Vector2(520f, 300f), Vector2.zero);
        panel.gameObject.AddComponent<Image>().color = new Color(0.96f, 0.93f, 0.86f);
        Label(panel, "Heading", "Name this photo", 34f, new Vector2(0f, 100f), font);
        var field = Rect("Title Input", panel, new Vector2(440f, 56f), new Vector2(0f, 30f));
        field.gameObject.AddComponent<Image>().color = Color.white;
        input = field.gameObject.AddComponent<TMP_InputField>();
        input.textComponent = Label(field, "Text", "", 28f, Vector2.zero, font);
        input.onSubmit.AddListener(_ => Save());
        var hint = Rect("Keyboard Typing Hint", panel, new Vector2(440f, 30f), new Vector2(0f, -20f));
        hint.gameObject.AddComponent<PhotoTitleKeyboardGlyph>().rectTransform.sizeDelta = new Vector2(30f, 20f);
        Label(hint, "Typing Prompt", "Type your title", 20f, Vector2.zero, font);
        Button(panel, "Save", new Vector2(-110f, -90f), font).onClick.AddListener(Save);
        Button(panel, "Cancel", new Vector2(110f, -90f), font).onClick.AddListener(Cancel);
        Label(panel, "Hint", "Up to " + PolaroidPhotoManager.MaxTitleLength + " letters", 18f, new Vector2(0f, -130f), font);
        controllerKeyboard = panel.gameObject.AddComponent<PhotoTitleControllerKeyboard>();
        panel.gameObject.SetActive(false);
    }

    static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    static TMP_Text Label(Transform parent, string name, string text, float size, Vector2 position, TMP_FontAsset font)
    {
        var label = Rect(name, parent, new Vector2(420f, 44f), position).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) label.font = font;
        label.text = text;
        label.fontSize = size;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(0.24f, 0.21f, 0.18f);
        label.raycastTarget = false;
        return label;
    }

    static Button Button(Transform parent, string name, Vector2 position, TMP_FontAsset font)
    {
        var rect = Rect(name, parent, new Vector2(180f, 50f), position);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        image.type = Image.Type.Sliced;
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        Label(rect, "Label", name, 24f, Vector2.zero, font).rectTransform.sizeDelta = rect.sizeDelta;
        return button;
    }

    /// <summary>A mouse press lands on the enlarged photo's caption (where the title is written).</summary>
    public static bool IsTitlePointer(FieldGuideNav guide, Vector2 screenPoint)
    {
        var caption = CaptionPaper(guide.PhotographyLogicScript.EnlargedPhoto);
        return caption != null && caption.gameObject.activeInHierarchy &&
            RectTransformUtility.RectangleContainsScreenPoint(caption, screenPoint, null);
    }

    /// <summary>The delete confirmation is written in the guide's hand, like the titles.</summary>
    public static void StyleDeleteConfirmation(FieldGuideNav guide)
    {
        var font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        if (guide.trashConfirmHUD == null || font == null) return;
        foreach (var text in guide.trashConfirmHUD.GetComponentsInChildren<TMP_Text>(true)) text.font = font;
    }

    /// <summary>Writes the polaroid caption: the prompt while undeveloped, else the saved title.</summary>
    public static void SetCaption(Image photo, PolaroidPhotoManager photos, string path)
    {
        var caption = CaptionPaper(photo)?.Find("Photo Caption")?.GetComponent<TMP_Text>();
        if (caption == null) return;
        caption.text = string.IsNullOrEmpty(path) ? "" : photos.IsPhotoDeveloped(path) ? photos.GetPhotoTitle(path) : Unrevealed;
        // An unrevealed caption carries the Select control that reveals it.
        var prompt = caption.GetComponent<PhotoRevealControl>();
        if (prompt == null) prompt = caption.gameObject.AddComponent<PhotoRevealControl>();
        prompt.Configure(caption, caption.text == Unrevealed);
        // The gallery shows an unrevealed prompt only on the selected photo; a title always shows.
        if (caption.text == Unrevealed) return;
        caption.fontStyle = FontStyles.Normal;
        caption.gameObject.SetActive(true);
    }

    /// <summary>The enlarged photo is square and its caption paper spans its width just below it.</summary>
    public static void LayoutPolaroidViewer(Image photo)
    {
        LayoutSquareGalleryPhoto(photo);
        var caption = CaptionPaper(photo);
        if (caption == null) return;
        var rect = photo.rectTransform;
        caption.sizeDelta = new Vector2(rect.sizeDelta.x, caption.sizeDelta.y);
        caption.anchoredPosition = new Vector2(rect.anchoredPosition.x, rect.anchoredPosition.y - (rect.sizeDelta.y + caption.sizeDelta.y) * 0.5f);
    }

    /// <summary>Photos are shown square, the shorter side of their slot on both axes.</summary>
    public static void LayoutSquareGalleryPhoto(Image photo)
    {
        var rect = photo.rectTransform;
        float side = Mathf.Min(rect.rect.width, rect.rect.height);
        if (side <= 0f) return;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, side);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, side);
    }

    /// <summary>
    /// One of the transform's local axes as a vector in the space of another transform (world space
    /// when none), keeping scale, so its length is how far one local unit reaches there.
    /// </summary>
    public static Vector3 RelativeAxis(Transform transform, Vector3 axis, Transform space)
    {
        Vector3 world = transform.TransformVector(axis);
        return space == null ? world : space.InverseTransformVector(world);
    }

    static RectTransform CaptionPaper(Image photo) =>
        photo == null ? null : photo.transform.parent?.Find("Polaroid Caption Paper") as RectTransform;
}
