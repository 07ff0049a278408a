/*
 * Lays out and animates the Field Guide's photo gallery spread. Configure runs once per owner: it
 * restyles each photo card's select prompt and adds a selection corner, fade, nested Canvas and
 * GraphicRaycaster. It records each card's pose and canvas state in a Slot. The static helpers
 * restyle the heading, stickers and annotations. FitPageArtwork scales every card to one common
 * photo width, places the cards on the page through PlacePhoto, and then mirrors the left page's
 * layout onto the right page. Each frame, LateUpdate eases the selected slot forward, draws it in
 * front and dims the other undeveloped photos. RestoreSelection returns every slot to its recorded
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Keeps the rendered Field Guide gallery readable: styles the spread, gives every photo one
/// uniform fit, then reproduces the left page's layout symmetrically on the opposite page.
/// </summary>
public sealed class GalleryPhotoPresentation : MonoBehaviour {
    /// <summary>
    /// Per-photo record built by Configure. position, scale, rotation and alpha are the baseline
    /// that LateUpdate blends away from and RestoreSelection returns to. The canvas and raycaster
    /// fields keep the values SetFrontLayer overrides while the photo is selected.
    /// </summary>
    private sealed class Slot {
        public Transform card;
        /// <summary>
        /// lift is an offset in the card parent's local space, from SelectionLift. The card's pose
        /// in LateUpdate is position plus lift times weight.
        /// </summary>
        public Vector3 position, scale, lift;
        public Quaternion rotation;
        public float alpha;
        public CanvasGroup group;
        public GalleryCompositeFade fade;
        public Image photo;
        public PhotoDevelopmentView development;
        public Transform paper;
        public TMP_Text caption;
        public GallerySelectionCorner corner;
        public GameObject prompt;
        public Image pill;
        public TMP_Text promptLabel;
        public Image icon, mouseButton;
        public TMP_Text key;
        /// <summary>
        /// Selection blend from 0 to 1. It moves at 5 per unscaled second, so a full rise or fall
        /// takes 0.2 seconds.
        /// </summary>
        public float weight;
        /// <summary>
        /// Index into owner.galleryDisplayPoints and guide.galleryMenu, compared against
        /// guide.gallerySelected. Skipped photos leave gaps, so it can differ from the slot's place
        /// in the list.
        /// </summary>
        public int index;
        // Canvas state restored when the photo is no longer selected.
        public Canvas canvas, parentCanvas;
        public bool canvasEnabled, overrideSorting;
        public int sortingOrder, sortingLayer;
        // Front GraphicRaycaster while selected, restored when the photo is not.
        public GraphicRaycaster raycaster;
        public bool raycasterEnabled;
    }
    /// <summary>
    /// Filled only by Configure. An empty list turns LateUpdate into a no-op.
    /// </summary>
    private readonly List<Slot> slots = new List<Slot>();
    private FieldGuideNav guide;
    private GuidebookSpreadBook book;
    private PhotographyLogic photography;
    private ControlPromptIcons icons;
    private Sprite pillSprite;
    /// <summary>
    /// Unscaled time after which LateUpdate next calls RefreshBindings.
    /// </summary>
    private float nextRefresh;

    /// <summary>
    /// RestoreSelection has to run before slots.Clear; otherwise cards lifted or brought to the
    /// front under the previous setup would keep that state with no slot left to undo it.
    /// </summary>
    public void Configure(PhotographyLogic owner) {
        RestoreSelection();
        slots.Clear();
        photography = owner; guide = owner.FieldGuideNavScript;
        // Without a guide the slots stay empty, and LateUpdate returns at once.
        if (guide == null) return;
        book = guide.GetComponent<GuidebookSpreadBook>();
        StyleHeading(owner);
        StyleStickers(owner);
        // The icon set and pill sprite are kept in fields because RefreshBindings reuses them for
        // every slot on each refresh.
        icons = Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
        pillSprite = Resources.Load<Sprite>("UI/HomeEditorControlPill"); var font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        for (int i = 0; i < owner.galleryDisplayPoints.Count; i++) {
            var photo = owner.galleryDisplayPoints[i];
            // Photo i is paired with galleryMenu entry i, so photos beyond the menu's length get
            // no slot.
            if (photo == null || i >= guide.galleryMenu.Count) continue;
            // The card is the photo's grandparent. Frame, Polaroid Caption Paper and Photo Caption
            // are looked up under the photo's direct parent.
            var card = photo.transform.parent.parent;
            var tape = card.Find("Tape")?.GetComponent<Image>();
            // Tints the tape grey but keeps its existing alpha.
            if (tape != null) tape.color = new Color(0.82f, 0.82f, 0.82f, tape.color.a);
            var paper = photo.transform.parent.Find("Polaroid Caption Paper") as RectTransform;
            var prompt = guide.galleryMenu[i];
            if (paper == null || prompt == null) continue;
            var rect = prompt.GetComponent<RectTransform>();
            var background = prompt.GetComponent<Image>();
            var key = prompt.GetComponentInChildren<TMP_Text>(true);
            if (rect == null || background == null || key == null) continue;
            // Size the prompt plate from the caption paper and set it just below it.
            Bounds pb = LocalBounds(paper, card); float pw = pb.size.x * 0.58f, ph = pw * 0.29f;
            // The x scale keeps its existing sign, so a prompt authored mirrored stays mirrored.
            rect.sizeDelta = new Vector2(460f, 134f); rect.localScale = new Vector3(Mathf.Sign(rect.localScale.x) * pw / 460f, ph / 134f, rect.localScale.z);
            // Centred under the paper, with its centre 0.65 plate heights below the paper's bottom
            // edge.
            rect.localPosition = new Vector3(pb.center.x, pb.min.y - ph * 0.65f, rect.localPosition.z);
            var tilt = prompt.GetComponent<DialogueArtworkNightTint>();
            if (tilt != null) tilt.enabled = false;
            background.sprite = pillSprite; background.type = Image.Type.Sliced; background.material = null; background.color = new Color(0.025f, 0.025f, 0.025f, 0.96f);
            // The 90-unit left offset leaves room for the input icon, which sits at x 70 inside
            // that strip.
            key.text = "Select"; if (font != null) key.font = font; key.fontStyle = FontStyles.Normal; key.fontSize = 76; key.enableAutoSizing = false; key.color = Color.white; key.alignment = TextAlignmentOptions.Center; key.textWrappingMode = TextWrappingModes.NoWrap; RectTransform tr = key.rectTransform; tr.localScale = Vector3.one; tr.localRotation = Quaternion.identity; tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = new Vector2(90f, 8f); tr.offsetMax = new Vector2(-24f, -8f);
            var icon = ChildImage(rect, "Photo Select Control"); icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0f, 0.5f); icon.rectTransform.anchoredPosition = new Vector2(70f, 0f);
            var button = ChildImage(icon.transform, "Pressed Mouse Button"); button.rectTransform.sizeDelta = new Vector2(20f, 30f);
            // The Binding Label is reused if one exists, so Configure can run again without
            // stacking duplicates. It holds the text binding when no glyph or mouse icon applies.
            var keyText = icon.transform.Find("Binding Label"); var legendKey = (keyText != null ? keyText.gameObject : new GameObject("Binding Label", typeof(RectTransform), typeof(TextMeshProUGUI))); legendKey.transform.SetParent(icon.transform, false); var legendText = legendKey.GetComponent<TMP_Text>(); legendText.font = key.font; legendText.fontSize = 38f; legendText.color = Color.black; legendText.alignment = TextAlignmentOptions.Center; legendText.raycastTarget = false; legendText.rectTransform.anchorMin = Vector2.zero; legendText.rectTransform.anchorMax = Vector2.one; legendText.rectTransform.offsetMin = legendText.rectTransform.offsetMax = Vector2.zero;
            // The plate, label and icon start hidden, and LateUpdate hides them again every frame.
            // The prompt object's active state still acts as the selection signal there.
            background.enabled = key.enabled = false; icon.gameObject.SetActive(false);
            // A CanvasGroup is added when missing so the slot always has an alpha to record and
            // restore.
            var group = card.GetComponent<CanvasGroup>(); if (group == null) group = card.gameObject.AddComponent<CanvasGroup>();
            var corner = card.GetComponentInChildren<GallerySelectionCorner>(true);
            // An existing GallerySelectionCorner anywhere under the card is reused; otherwise a
            // new one is created.
            var cornerObject = corner != null ? corner.gameObject : new GameObject("Selected Blue Corner", typeof(RectTransform), typeof(CanvasRenderer), typeof(GallerySelectionCorner));
            // Falls back to the caption paper when the photo has no Frame child.
            var frame = (photo.transform.parent.Find("Frame") as RectTransform) ?? paper;
            cornerObject.transform.SetParent(frame, false); cornerObject.transform.SetAsLastSibling();
            var cornerImage = cornerObject.GetComponent<GallerySelectionCorner>(); var cornerRect = cornerImage.rectTransform;
            // The corner's side depends on the frame's direction relative to the camera while remaining on the image plane.
            bool right = Camera.main == null || Vector3.Dot(PhotoTitleEditor.RelativeAxis(frame, Vector3.right, null), Camera.main.transform.right) < 0f;
            // stretch is the frame's x axis length over its y axis length. Example: frame width
            // 300 gives length 25.5. With an x axis twice as long as y, width is 51, and both arms
            // of the corner come out equally long on screen.
            float length = frame.rect.width * 0.085f, stretch = (PhotoTitleEditor.RelativeAxis(frame, Vector3.right, null).magnitude) / Mathf.Max(0.00001f, PhotoTitleEditor.RelativeAxis(frame, Vector3.up, null).magnitude), width = length * stretch;
            // Inset and line width are compensated the same way: width 300 gives inset 5.4 and
            // lineWidth 10.8 when stretch is 2.
            float inset = frame.rect.width * 0.018f, lineWidth = inset * stretch;
            cornerRect.anchorMax = cornerRect.anchorMin = new Vector2(0.5f, 0.5f); cornerRect.pivot = new Vector2(0f, 1f);
            cornerRect.sizeDelta = new Vector2(length, width); cornerRect.localRotation = Quaternion.identity;
            cornerRect.localScale = new Vector3(right ? -1f : 1f, 1f, 1f);
            // With the pivot at the top-left, this puts the corner's outer point one inset in from
            // the top corner. The x flip makes it grow leftward from the right edge.
            cornerRect.localPosition = new Vector3(right ? frame.rect.xMax - inset : frame.rect.xMin + inset, frame.rect.yMax - lineWidth, 0f);
            cornerImage.color = new Color(0.16f, 0.52f, 0.83f);
            // The outline sprite owns its fixed thickness and bevel; only the bounding box drives the shadow.
            cornerImage.raycastTarget = false; var shadow = cornerObject.GetComponent<Shadow>(); if (shadow == null) shadow = cornerObject.AddComponent<Shadow>(); shadow.effectColor = new Color(0.035f, 0.18f, 0.32f, 0.32f); shadow.effectDistance = new Vector2(length * 0.045f, -width * 0.045f); shadow.useGraphicAlpha = true; cornerObject.SetActive(false);
            var fade = card.GetComponent<GalleryCompositeFade>(); if (fade == null) fade = card.gameObject.AddComponent<GalleryCompositeFade>();
            fade.Configure(prompt.transform, cornerObject.transform);
            // The search starts at card.parent so the card's own Canvas is not found.
            // SetFrontLayer uses this parent canvas's root for sorting and camera.
            Canvas parentCanvas = card.parent.GetComponentInParent<Canvas>(), renderer = card.GetComponent<Canvas>();
            // A nested Canvas is added when missing. Its original enabled and sorting values are
            // captured in the slot so deselection can put them back.
            if (renderer == null) renderer = card.gameObject.AddComponent<Canvas>(); var raycaster = card.GetComponent<GraphicRaycaster>();
            if (raycaster == null) raycaster = card.gameObject.AddComponent<GraphicRaycaster>();
            // The baseline is captured after the prompt and corner are styled. The lift is
            // computed once here from the current main camera and is not recomputed later.
            slots.Add(new Slot { index = i, card = card, position = card.localPosition, scale = card.localScale, rotation = card.localRotation, group = group, alpha = group.alpha, corner = cornerImage, fade = fade, paper = paper, photo = photo, lift = SelectionLift(card, paper, Camera.main), prompt = prompt, icon = icon, mouseButton = button, key = legendText, pill = background, promptLabel = key, canvas = renderer, parentCanvas = parentCanvas, canvasEnabled = renderer.enabled, overrideSorting = renderer.overrideSorting, sortingOrder = renderer.sortingOrder, sortingLayer = renderer.sortingLayerID, raycaster = raycaster, raycasterEnabled = raycaster.enabled });
        }
        StylePhotoAnnotations(owner);
        // Applied at once so the prompts are correct before LateUpdate's first timed refresh.
        RefreshBindings();
    }

    /// <summary>
    /// Places an arrow and a "Photo N" label beside each of the first four photos, in the wider
    /// horizontal gap between the photo's frame and its page's BackgroundGrid. Photos 0 and 1 use
    /// the left page, 2 and 3 the right. Named children are reused, so repeated calls update
    /// objects instead of duplicating them.
    /// </summary>
    public static void StylePhotoAnnotations(PhotographyLogic owner) {
        var page = owner.FieldGuideNavScript?.GetComponent<GuidebookSpreadBook>()?.Find(GuidebookSection.Gallery); if (page == null) return;
        var font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
        var color = new Color32(44, 111, 137, 255);
        for (int photoIndex = 0; photoIndex < Mathf.Min(4, owner.galleryDisplayPoints.Count); photoIndex++) {
            var source = owner.galleryDisplayPoints[photoIndex];
            var parent = photoIndex < 2 ? page.left : page.right;
            if (source == null || parent == null) continue;
            var baseImage = parent.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image.name == "BackgroundGrid");
            var paper = source.transform.parent.Find("Frame") as RectTransform; if (baseImage == null || paper == null) continue;
            var space = baseImage.transform.parent;
            var gridBounds = AnnotationBounds(baseImage.rectTransform, space, parent); var paperBounds = AnnotationBounds(paper, space, parent);
            // Example: grid spans x -100 to 100 and the frame -20 to 60. Then margin is 5,
            // leftSpace 80 and rightSpace 40, so the area goes on the left from -95 to -25, width
            // 70.
            float margin = gridBounds.size.x * 0.025f, leftSpace = paperBounds.min.x - gridBounds.min.x, rightSpace = gridBounds.max.x - paperBounds.max.x;
            bool left = leftSpace > rightSpace; float min = left ? gridBounds.min.x + margin : paperBounds.max.x + margin, max = left ? paperBounds.min.x - margin : gridBounds.max.x - margin;
            // No usable gap beside the frame means no annotation for that photo.
            float width = max - min; if (width <= 0f) continue;
            string name = "Photo Annotation " + (photoIndex + 1);
            var area = space.Find(name) as RectTransform; if (area == null) { area = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); area.SetParent(space, false); }
            area.localScale = Vector3.one; area.localRotation = Quaternion.identity;
            // Centred in the gap, slightly above the frame's centre, with a height of 38 percent
            // of the frame's.
            area.localPosition = new Vector3((min + max) * 0.5f, paperBounds.center.y + paperBounds.size.y * 0.12f, baseImage.transform.localPosition.z); area.sizeDelta = new Vector2(width, paperBounds.size.y * 0.38f);
            var arrowTransform = area.Find("Drawn Arrow"); var arrow = arrowTransform != null ? arrowTransform.GetComponent<GalleryDrawnArrow>() : new GameObject("Drawn Arrow", typeof(RectTransform), typeof(CanvasRenderer), typeof(GalleryDrawnArrow)).GetComponent<GalleryDrawnArrow>();
            // The arrow takes 68 percent of the area width. PointRight is given whether the area
            // lies left of the photo.
            arrow.transform.SetParent(area, false); arrow.rectTransform.sizeDelta = new Vector2(width * 0.68f, paperBounds.size.y * 0.24f); arrow.rectTransform.localPosition = Vector3.zero; arrow.color = new Color32(158, 126, 94, 255); arrow.raycastTarget = false; arrow.PointRight(left);
            var numberTransform = area.Find("Photo Number"); var number = numberTransform != null ? numberTransform.GetComponent<TMP_Text>() : new GameObject("Photo Number", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            number.transform.SetParent(area, false);
            // lift is the y to x axis length ratio of the annotation space. It multiplies the
            // label's x scale and divides its width, so text keeps even proportions under a
            // non-uniform parent. Example: x axis twice y gives lift 0.5.
            float lift = PhotoTitleEditor.RelativeAxis(space, Vector3.up, null).magnitude / Mathf.Max(0.000001f, PhotoTitleEditor.RelativeAxis(space, Vector3.right, null).magnitude);
            // Follows the sign of the caption's right axis, so the label is mirrored the same way
            // as the caption. When no caption is found, it defaults to -1.
            var sourceTitle = source.transform.parent.Find("Polaroid Caption Paper")?.Find("Photo Caption"); float textScale = sourceTitle != null ? Mathf.Sign(PhotoTitleEditor.RelativeAxis(sourceTitle, Vector3.right, space).x) : -1f;
            // Even photos tilt 4 degrees and odd ones -3, and textScale flips both when mirrored.
            number.rectTransform.localScale = new Vector3(textScale * lift, 1f, 1f); number.rectTransform.localRotation = Quaternion.Euler(0f, 0f, textScale * (photoIndex % 2 == 0 ? 4f : -3f)); number.rectTransform.sizeDelta = new Vector2(width / lift, paperBounds.size.y * 0.10f); number.rectTransform.localPosition = new Vector3(0f, paperBounds.size.y * 0.19f, 0f);
            // Base size is 8.5 percent of the frame height, and auto-sizing may shrink it to 60
            // percent of that to fit on one line.
            number.text = "Photo " + (photoIndex + 1); if (font != null) number.font = font; number.fontStyle = FontStyles.Normal; number.fontSize = paperBounds.size.y * 0.085f; number.enableAutoSizing = true; number.fontSizeMin = number.fontSize * 0.6f; number.fontSizeMax = number.fontSize; number.textWrappingMode = TextWrappingModes.NoWrap; number.alignment = TextAlignmentOptions.Midline; number.color = color; number.raycastTarget = false;
        }
    }

    /// <summary>
    /// Returns the axis-aligned box of rect's corners in parent's space. Both transforms are first
    /// taken up to side, which is excluded, and the rect's chain is then mapped back through the
    /// inverse of parent's chain.
    /// </summary>
    private static Bounds AnnotationBounds(RectTransform rect, Transform parent, Transform side) {
        Matrix4x4 ToPage(Transform source) {
            Matrix4x4 matrix = Matrix4x4.identity;
            // Each ancestor's TRS is multiplied on the left, so the result maps from source's
            // local space outward to side's space.
            for (Transform current = source; current != null && current != side; current = current.parent) matrix = Matrix4x4.TRS(current.localPosition, current.localRotation, current.localScale) * matrix;
            return matrix;
        }
        var local = ToPage(parent).inverse * ToPage(rect);
        var corners = new Vector3[4]; rect.GetLocalCorners(corners);
        // The box is seeded from the first corner with zero size, so the origin is not pulled in.
        var bounds = new Bounds(local.MultiplyPoint3x4(corners[0]), Vector3.zero);
        for (int i = 1; i < corners.Length; i++) bounds.Encapsulate(local.MultiplyPoint3x4(corners[i]));
        return bounds;
    }

    /// <summary>Makes the Gallery spread's title label the page heading.</summary>
    public static void StyleHeading(PhotographyLogic owner) {
        // Only the Gallery section's root is searched; the method returns if that section or its
        // root is absent.
        var page = owner.FieldGuideNavScript?.GetComponent<GuidebookSpreadBook>()?.Find(GuidebookSection.Gallery);
        if (page == null || page.root == null) return;
        // Inactive labels are included, and every TMP_Text named Title gets the same treatment.
        foreach (var title in page.root.GetComponentsInChildren<TMP_Text>(true)) {
            if (title.name != "Title") continue;
            title.text = "PHOTO GALLERY";
            // Keep the authored gradient while the PatrickHand SDF face supplies the legible stroke.
            title.fontStyle = FontStyles.Bold | FontStyles.UpperCase; title.textWrappingMode = TextWrappingModes.NoWrap; title.enableAutoSizing = true; title.fontSizeMax = 32.55f; title.fontSizeMin = 26.04f;
            title.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -4f);
            // Forces the mesh to rebuild with the new text and auto-size, so textBounds below
            // reflects the final glyphs.
            title.ForceMeshUpdate(true, true);
            // Set the divider just beneath this title.
            var dash = title.transform.Find("Dash") as RectTransform; if (dash == null) continue;
            Bounds bounds = title.textBounds;
            dash.anchorMin = dash.anchorMax = new Vector2(0.5f, 0.5f);
            dash.pivot = new Vector2(0.5f, 0.5f);
            dash.localRotation = Quaternion.identity;
            var dashScale = dash.localScale;
            // Thin the divider to a narrow stroke.
            dashScale.y = 0.08f;
            dash.localScale = dashScale;
            // Example: text 200 wide at font size 30 with dash x scale 0.5 gives 203.6 / 0.5 =
            // 407.2 layout width. The rendered stroke is then 203.6, slightly wider than the text.
            dash.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (bounds.size.x + title.fontSize * 0.12f) / Mathf.Max(0.0001f, Mathf.Abs(dashScale.x)));
            // Centred on the text, 8 percent of the font size above the text's lower bound.
            dash.localPosition = new Vector3(bounds.center.x, bounds.min.y + title.fontSize * 0.08f, dash.localPosition.z);
        }
    }

    /// <summary>
    /// Returns an offset in the card parent's local space that pushes the card along its surface
    /// normal toward the camera. The distance is 0.00065 times the paper's width, taken along the
    /// axis RelativeAxis reports with no reference.
    /// </summary>
    private static Vector3 SelectionLift(Transform card, RectTransform paper, Camera camera) {
        // outward is the normalised cross product of the card's right and up axes.
        Vector3 side = PhotoTitleEditor.RelativeAxis(card, Vector3.right, null), up = PhotoTitleEditor.RelativeAxis(card, Vector3.up, null), outward = Vector3.Cross(side, up).normalized;
        // The card's local surface normal can face away under any Gallery turn. Point it toward
        // the reader while preserving its incline, so the selected card consistently rises
        // toward the camera without changing its authored tilt, rotation, or place on the spread.
        if (camera != null && Vector3.Dot(outward, camera.transform.position - card.position) < 0f) outward = -outward;
        // The lift scales with the paper's rendered width.
        float target = PhotoTitleEditor.RelativeAxis(paper, Vector3.right, null).magnitude * paper.rect.width;
        Transform parent = card.parent; Matrix4x4 basis = Matrix4x4.identity;
        // The basis columns are the parent's axes as RelativeAxis reports them. Its inverse
        // converts the offset into the parent's local units. With no parent, the identity leaves
        // it unchanged.
        if (parent != null) { basis.SetColumn(0, PhotoTitleEditor.RelativeAxis(parent, Vector3.right, null)); basis.SetColumn(1, PhotoTitleEditor.RelativeAxis(parent, Vector3.up, null)); basis.SetColumn(2, PhotoTitleEditor.RelativeAxis(parent, Vector3.forward, null)); }
        return basis.inverse.MultiplyVector(outward * target * 0.00065f);
    }

    /// <summary>
    /// Resizes every sticker image on both Gallery pages to a fixed share of its sibling
    /// BackgroundGrid's width: 14 percent for FieldGuideStickers_2 and 10 percent for the others.
    /// Height follows the sprite's aspect, so repeated calls give the same size.
    /// </summary>
    public static void StyleStickers(PhotographyLogic owner) {
        var page = owner.FieldGuideNavScript?.GetComponent<GuidebookSpreadBook>()?.Find(GuidebookSection.Gallery); if (page == null) return;
        foreach (var parent in new[] { page.left, page.right }) {
            if (parent == null) continue;
            foreach (var image in parent.GetComponentsInChildren<Image>(true)) {
                if (image.sprite == null || !image.sprite.name.StartsWith("FieldGuideStickers_")) continue;
                var grid = image.transform.parent.Find("BackgroundGrid") as RectTransform; if (grid == null) continue;
                var rect = image.rectTransform;
                // Example: grid width 1000 with an axis length of 1 gives a target of 100 for an
                // ordinary sticker.
                float target = grid.rect.width * PhotoTitleEditor.RelativeAxis(grid, Vector3.right, parent).magnitude * (image.sprite.name == "FieldGuideStickers_2" ? 0.14f : 0.10f);
                float x = PhotoTitleEditor.RelativeAxis(rect, Vector3.right, parent).magnitude;
                float y = PhotoTitleEditor.RelativeAxis(rect, Vector3.up, parent).magnitude;
                // Skips stickers whose axes have collapsed, to avoid dividing by zero.
                if (x < 0.000001f || y < 0.000001f) continue;
                float aspect = image.sprite.rect.width / image.sprite.rect.height;
                // Dividing by the sticker's own axis lengths turns the target into layout units.
                // Example: target 100, x 0.5 and a sprite 200 by 100 give width 200 and height 50
                // / y.
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target / x);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, target / aspect / y);
                // Aspect preservation is turned off because the size already carries the sprite's
                // aspect.
                image.type = Image.Type.Simple; image.preserveAspect = false;
            }
        }
    }

    /// <summary>
    /// Fits the four gallery cards in two passes. The first pass finds each page's free band,
    /// clamps each card to fit, places it and records the common photo width that every card could
    /// reach. The second pass rescales each card to that width and places it again, and the right
    /// page is then mirrored from the left.
    /// </summary>
    public static void FitPageArtwork(PhotographyLogic owner) {
        var guide = owner.FieldGuideNavScript;
        var book = guide?.GetComponent<GuidebookSpreadBook>();
        var page = book?.Find(GuidebookSection.Gallery);
        if (page == null) return;
        // Per-page paper bounds and vertical limits, reused by the second pass and by
        // MirrorRightPage. A page missing here is skipped later.
        var backgrounds = new Dictionary<Transform, (Bounds paper, float margin, float top, float bottom)>();
        // maxBefore only shows whether any photo was measured. uniform is the smallest photo width
        // found that still fits.
        float maxBefore = 0f; float uniform = float.PositiveInfinity;
        // Styling is mutable; finish it before reading bounds so pinned sticker art cannot
        // change the uniform fit underneath the final placement pass.
        StyleHeading(owner); StyleStickers(owner);
        for (int side = 0; side < 2; side++) {
            var parent = side == 0 ? page.left : page.right;
            if (parent == null) continue;
            var imagesOnPage = parent.GetComponentsInChildren<Image>(true); RectTransform backgroundRect = null;
            foreach (var candidate in imagesOnPage) if (candidate.name == "BackgroundGrid") { backgroundRect = candidate.rectTransform; break; }
            if (backgroundRect == null) continue;
            var pageBounds = LocalBounds(backgroundRect, parent);
            // The margin is 1 percent of the page height. top and bottom start at the grid edges
            // and can only shrink inward.
            float margin = pageBounds.size.y * 0.010f, top = pageBounds.max.y - margin, bottom = pageBounds.min.y + margin;
            foreach (var text in parent.GetComponentsInChildren<TMP_Text>(true)) {
                // The band's top sits below any Title, and its bottom sits above the page-number
                // labels.
                if (text.name == "Title") top = Mathf.Min(top, LocalBounds(text.rectTransform, parent).min.y - margin);
                // Page-number labels bound the artwork from below.
                if (text.name == "PN Left" || text.name == "PN Right") bottom = Mathf.Max(bottom, LocalBounds(text.rectTransform, parent).max.y + margin);
            }
            // Count any sticker that would otherwise cross the upper boundary.
            foreach (var sticker in imagesOnPage) {
                if (sticker.sprite == null || !sticker.sprite.name.StartsWith("FieldGuideStickers_")) continue;
                var stickerBounds = LocalBounds(sticker.rectTransform, parent);
                // Only stickers centred in the upper half lower the top; stickers lower on the
                // page are ignored.
                if (stickerBounds.center.y > pageBounds.center.y) top = Mathf.Min(top, stickerBounds.min.y - margin);
            }
            // Pages with no band left get no entry and no photo fit.
            float paperHeight = top - bottom; if (paperHeight <= 0f) continue;
            backgrounds[parent] = (pageBounds, margin, top, bottom);
            // Each of the two rows may take 49.3 percent of the band height.
            float target = paperHeight * 0.493f;
            for (int photoIndex = 0; photoIndex < 2; photoIndex++) {
                // The left page holds photos 0 and 1 and the right page holds 2 and 3; photoIndex
                // is the row.
                int i = side * 2 + photoIndex;
                if (i >= owner.galleryDisplayPoints.Count || owner.galleryDisplayPoints[i] == null) continue;
                var photo = owner.galleryDisplayPoints[i]; var card = photo.transform.parent.parent; var frame = photo.transform.parent.Find("Frame") as RectTransform; var tape = card.Find("Tape") as RectTransform; if (frame == null) continue;
                var bounds = LocalBounds(frame, parent); if (tape != null) bounds.Encapsulate(LocalBounds(tape, parent));
                // Capped at 1, so this pass only shrinks. Example: band 400 gives a target of
                // 197.2, and a card 250 tall scales by 0.789 unless the width limit is smaller.
                float ratio = Mathf.Min(1f, target / bounds.size.y, (pageBounds.size.x - margin * 2f) / bounds.size.x);
                card.localScale = new Vector3(card.localScale.x * ratio, card.localScale.y * ratio, card.localScale.z);
                // Measured again after scaling, because PlacePhoto needs the card's new bounds.
                bounds = LocalBounds(frame, parent); if (tape != null) bounds.Encapsulate(LocalBounds(tape, parent));
                PlacePhoto(card, bounds, parent, pageBounds, margin, top, bottom, photoIndex, side == 0);
                // Once uniform, every normal photo has the same final width on the page.
                float before = ((photo.transform as RectTransform).rect.width * PhotoTitleEditor.RelativeAxis(photo.transform, Vector3.right, book.transform).magnitude);
                maxBefore = Mathf.Max(maxBefore, before);
                // before * target / height is the width this photo would have when scaled to
                // exactly fill its row, and likewise for page width. Keeping the minimum across
                // photos gives a width that all of them can take.
                uniform = Mathf.Min(uniform, before * target / bounds.size.y, before * (pageBounds.size.x - margin * 2f) / bounds.size.x);
            }
        }
        // Nothing was measured, so the second pass and the mirror are skipped.
        if (maxBefore <= 0f) return;
        float scaleCap = uniform;
        for (int i = 0; i < owner.galleryDisplayPoints.Count; i++) {
            // Index 0 and 1 go to the left page and every later index to the right page. The row
            // is i % 2.
            var parent = i < 2 ? page.left : page.right;
            if (parent == null || !backgrounds.TryGetValue(parent, out var background)) continue;
            var photo = owner.galleryDisplayPoints[i]; if (photo == null) continue;
            var card = photo.transform.parent.parent;
            float before = ((photo.transform as RectTransform).rect.width * PhotoTitleEditor.RelativeAxis(photo.transform, Vector3.right, book.transform).magnitude);
            if (before <= 0f) continue;
            // Example: a common width of 120 and a current width of 150 give a ratio of 0.8. This
            // pass can enlarge as well as shrink.
            float ratio = scaleCap / before;
            card.localScale = new Vector3(card.localScale.x * ratio, card.localScale.y * ratio, card.localScale.z);
            var frame = photo.transform.parent.Find("Frame") as RectTransform; if (frame == null) continue;
            var bounds = LocalBounds(frame, parent); var tape = card.Find("Tape") as RectTransform; if (tape != null) bounds.Encapsulate(LocalBounds(tape, parent));
            PlacePhoto(card, bounds, parent, background.paper, background.margin, background.top, background.bottom, i % 2, i < 2);
        }
        // Mirror the left page's pair onto the right page.
        if (page.left != null && page.right != null && backgrounds.TryGetValue(page.left, out var left) && backgrounds.TryGetValue(page.right, out var right))
            MirrorRightPage(owner, book.transform, page.left, page.right, left.paper, right.paper, right.margin, right.top, right.bottom);
    }

    /// <summary>
    /// For rows 0 and 1, copies left photo row onto right photo row + 2. It reflects the card's
    /// angle, matches the photo's width, and puts the card at the mirrored offset from the page
    /// centre, kept inside the right page's margins and band.
    /// </summary>
    private static void MirrorRightPage(PhotographyLogic owner, Transform book, Transform leftPage, Transform rightPage, Bounds leftPaper, Bounds rightPaper, float margin, float top, float bottom) {
        for (int row = 0; row < 2; row++) {
            int left = row, right = row + 2; if (right >= owner.galleryDisplayPoints.Count) continue;
            var leftPhoto = owner.galleryDisplayPoints[left]; var rightPhoto = owner.galleryDisplayPoints[right];
            if (leftPhoto == null || rightPhoto == null) continue;
            var leftCard = leftPhoto.transform.parent.parent; var rightCard = rightPhoto.transform.parent.parent;
            var leftFrame = leftPhoto.transform.parent.Find("Frame") as RectTransform;
            var rightFrame = rightPhoto.transform.parent.Find("Frame") as RectTransform;
            if (leftFrame == null || rightFrame == null) continue;
            // Preserve the authored mirror angle by reflecting it into spread space.
            Matrix4x4 mirror = Matrix4x4.identity;
            // Builds the chain from the right card's parent up to the right page. Its inverse
            // turns page-space vectors into the card parent's space.
            for (var br = rightCard.parent; br != null && br != rightPage; br = br.parent)
                mirror = Matrix4x4.TRS(br.localPosition, br.localRotation, br.localScale) * mirror;
            Vector3 leftSide = PhotoTitleEditor.RelativeAxis(leftCard, Vector3.right, leftPage);
            // Negating y turns an angle θ into -θ. Example: a left card tilted 5 degrees gives the
            // right card -5 degrees.
            Vector3 spreadReflected = new Vector3(leftSide.x, -leftSide.y, leftSide.z);
            Vector3 localReflected = mirror.inverse.MultiplyVector(spreadReflected);
            // Only a z rotation is set, so any x or y rotation on the right card is replaced.
            rightCard.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(localReflected.y, localReflected.x) * Mathf.Rad2Deg);
            // A mirrored placement may have received an inverted aspect. Compute this after every rotation.
            PhotoTitleEditor.LayoutSquareGalleryPhoto(rightPhoto);
            float leftSize = ((leftPhoto.transform as RectTransform).rect.width * PhotoTitleEditor.RelativeAxis(leftPhoto.transform, Vector3.right, book).magnitude);
            float rightSize = ((rightPhoto.transform as RectTransform).rect.width * PhotoTitleEditor.RelativeAxis(rightPhoto.transform, Vector3.right, book).magnitude);
            if (rightSize <= 0f) continue;
            // Example: left photo width 120 and right 100 give a ratio of 1.2. This runs after the
            // square layout, which can change the width.
            float ratio = leftSize / rightSize;
            rightCard.localScale = new Vector3(rightCard.localScale.x * ratio, rightCard.localScale.y * ratio, rightCard.localScale.z);
            var leftBounds = LocalBounds(leftFrame, leftPage); var rightBounds = LocalBounds(rightFrame, rightPage);
            var leftTape = leftCard.Find("Tape") as RectTransform; var rightTape = rightCard.Find("Tape") as RectTransform;
            if (leftTape != null) leftBounds.Encapsulate(LocalBounds(leftTape, leftPage));
            if (rightTape != null) rightBounds.Encapsulate(LocalBounds(rightTape, rightPage));
            // Example: left paper centre x -300 and card centre -350 give an offset of -50. On a
            // right paper centred at 300 of equal width, the card goes to 350. x is reflected, y
            // is copied, and both are scaled by the ratio of paper sizes.
            float mirroredX = rightPaper.center.x - (leftBounds.center.x - leftPaper.center.x) * rightPaper.size.x / leftPaper.size.x;
            float mirroredY = rightPaper.center.y + (leftBounds.center.y - leftPaper.center.y) * rightPaper.size.y / leftPaper.size.y;
            mirroredX = Mathf.Clamp(mirroredX, rightPaper.min.x + margin + rightBounds.extents.x, rightPaper.max.x - margin - rightBounds.extents.x);
            // The vertical clamp uses the right page's band limits, not the raw paper edges.
            mirroredY = Mathf.Clamp(mirroredY, bottom + rightBounds.extents.y, top - rightBounds.extents.y);
            var delta = new Vector3(mirroredX, mirroredY, rightBounds.center.z) - rightBounds.center;
            // Only the translation is applied, converted through the inverse chain into the card
            // parent's local units.
            rightCard.localPosition += mirror.inverse.MultiplyVector(delta);
        }
    }

    /// <summary>
    /// Moves a card, whose bounds are given in side's space, into its row. Row 0 touches the band's
    /// top and any other row touches the bottom.
    /// </summary>
    private static void PlacePhoto(Transform card, Bounds bounds, Transform side, Bounds page, float margin, float top, float bottom, int row, bool leftPage) {
        float y = row == 0 ? top - bounds.extents.y : bottom + bounds.extents.y;
        float x = bounds.center.x;
        if (leftPage) {
            // The sign of the page centre's x tells which way the page lies from side's origin.
            // Row 0 moves that way and row 1 the opposite way.
            float outer = Mathf.Sign(page.center.x);
            // Example: page centre -300 and width 500 give x -337.5 for row 0 and -262.5 for row
            // 1. Right-page cards keep their current x.
            x = page.center.x + outer * page.size.x * (row == 0 ? 0.075f : -0.075f);
        }
        // Keeps the whole card inside the page's horizontal margins.
        float clampedX = Mathf.Clamp(x, page.min.x + margin + bounds.extents.x, page.max.x - margin - bounds.extents.x);
        Matrix4x4 spreadToParent = Matrix4x4.identity;
        for (var t = card.parent; t != null && t != side; t = t.parent)
            spreadToParent = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * spreadToParent;
        // The offset is converted with MultiplyVector, so only the parent chain's rotation and
        // scale affect it, not its translation.
        card.localPosition += spreadToParent.inverse.MultiplyVector(new Vector3(clampedX - bounds.center.x, y - bounds.center.y, 0f));
    }

    private static Image ChildImage(Transform parent, string name) {
        var existing = parent.Find(name);
        // Reuses the named child when there is one. Raycasting is turned off so the image never
        // takes pointer input.
        var go = existing != null ? existing.gameObject : new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false); var image = go.GetComponent<Image>(); image.raycastTarget = false; return image;
    }

    /// <summary>Bounds of a rect's corners, expressed relative to the given transform.</summary>
    private static Bounds LocalBounds(RectTransform rect, Transform relativeTo) {
        // Each corner is carried from rect's own space up through every transform until
        // relativeTo, which is excluded. rect's own TRS is included because GetLocalCorners is in
        // rect's local space.
        var c = new Vector3[4]; rect.GetLocalCorners(c);
        Bounds bounds = default;
        for (int i = 0; i < c.Length; i++) {
            Vector3 p = c[i];
            for (Transform t = rect.transform; t != null && t != relativeTo; t = t.parent)
                p = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale).MultiplyPoint3x4(p);
            // The first corner seeds the box, so the default box at the origin is never included.
            if (i == 0) bounds = new Bounds(p, Vector3.zero);
            else bounds.Encapsulate(p);
        }
        return bounds;
    }

    /// <summary>
    /// Reads the FieldGuideMap/Select binding and sets every slot's icon. A gamepad glyph is used
    /// when the first PlayerInput is on the Gamepad scheme and a matching icon exists; a mouse icon
    /// is used for left or right mouse-button paths; otherwise a pill with the binding's display
    /// text is shown.
    /// </summary>
    private void RefreshBindings() {
        var action = ActionMapManager.Instance?.RuntimeActions?.FindAction("FieldGuideMap/Select");
        bool gamepad = PlayerInput.all.Count > 0 && PlayerInput.all[0].currentControlScheme == "Gamepad";
        int resolved = action != null ? LiveControlPrompt.FindBinding(action, gamepad) : -1;
        // An unresolved binding gives an empty path, which leads to no glyph, no mouse icon and a
        // "—" label.
        var path = resolved >= 0 ? action.bindings[resolved].effectivePath : "";
        // A resolved controller prompt selects its gamepad glyph; mouse paths stay pill/mouse-specific.
        Sprite icon = gamepad && icons != null && !string.IsNullOrEmpty(path) ? icons.Find(ControlPromptIcons.IconName(path, ControlBindingSettings.ControllerProfile)) : null;
        bool mouse = path == "<Mouse>/leftButton" || path == "<Mouse>/rightButton";
        foreach (var slot in slots) {
            slot.icon.sprite = icon != null ? icon : pillSprite; slot.icon.type = icon != null ? Image.Type.Simple : Image.Type.Sliced;
            // A glyph keeps its aspect; otherwise the pill plate carries the binding label.
            slot.icon.preserveAspect = icon != null; var pill = icon != null;
            slot.icon.color = Color.white; slot.icon.rectTransform.sizeDelta = pill ? new Vector2(96f, 96f) : (mouse ? new Vector2(62f, 88f) : new Vector2(96f, 72f));
            slot.mouseButton.gameObject.SetActive(mouse); slot.mouseButton.color = new Color(0.35f, 0.35f, 0.35f, 1f);
            // The pressed-button mark sits 14 units right for the right button and 14 left for any
            // other path.
            slot.mouseButton.rectTransform.anchoredPosition = new Vector2(path == "<Mouse>/rightButton" ? 14f : -14f, 20f);
            // The text label shows only for bindings that are neither mouse buttons nor glyphs.
            slot.key.gameObject.SetActive(!mouse && icon == null); slot.key.text = resolved >= 0 ? action.GetBindingDisplayString(resolved) : "—";
        }
    }

    private void LateUpdate() {
        // Does nothing before Configure has produced slots.
        if (guide == null || slots.Count == 0) return;
        // Leave the card's pose, fade, corner, and pill untouched while the wall pin menu
        // is choosing a slot.
        if (GalleryWallPinMenu.Current != null && GalleryWallPinMenu.Current.IsChoosingSlot) return;
        // Selection visuals apply only while the Field Guide is open and no photo is being viewed
        // or removed. They also require that the book is not turning or opening, when there is a
        // book.
        bool active = photography.systemManagerScript != null && photography.systemManagerScript.IsFieldGuideOpen && !guide.isViewingPhoto && !guide.IsRemovingGalleryPhoto && (book == null || (!book.IsTurning && !book.IsOpening));
        // Any inactive frame puts every slot back, so a page turn or closing never leaves a card
        // lifted or drawn in front.
        if (!active) { RestoreSelection(); return; }
        // Bindings are re-read at most every 0.15 unscaled seconds, which picks up scheme changes
        // without polling every frame.
        if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + 0.15f; RefreshBindings(); }
        float wobble = Mathf.Sin(Time.unscaledTime * 1.8479956f);
        // The non-selected, undeveloped photographs dim while any prompt is shown;
        // a deselect restores them.
        bool anySelected = slots.Exists(slot => slot.prompt.activeInHierarchy);
        for (int i = 0; i < slots.Count; i++) {
            // A slot counts as selected only when its index matches the guide's selection and its
            // prompt is active.
            var slot = slots[i]; bool selected = guide.gallerySelected == slot.index && slot.prompt.activeInHierarchy;
            // Called every frame for every slot, so a change of selection moves the front canvas
            // at once.
            SetFrontLayer(slot, selected);
            // before keeps the previous weight so the pose is still written on the frame the
            // weight reaches 0.
            float before = slot.weight; slot.weight = Mathf.MoveTowards(slot.weight, selected ? 1f : 0f, Time.unscaledDeltaTime * 5f);
            // The caption is looked up lazily and cached, and the lookup repeats while none is
            // found.
            if (slot.caption == null) slot.caption = slot.paper.Find("Photo Caption")?.GetComponent<TMP_Text>();
            bool unrevealedCaption = slot.caption != null && slot.caption.text == "TAP TO REVEAL!";
            // The plate, label and icon are hidden every frame, overriding anything else that
            // shows them.
            slot.pill.enabled = false; slot.promptLabel.enabled = false;
            slot.icon.gameObject.SetActive(false);
            // An unrevealed caption is shown in bold only while its photo is selected.
            if (unrevealedCaption) { slot.caption.fontStyle = FontStyles.Bold; if (slot.caption.gameObject.activeSelf != selected) { slot.caption.gameObject.SetActive(selected); slot.fade.Invalidate(); } }
            // Alpha goes back to the recorded baseline; dimming is done through the fade instead.
            slot.group.alpha = slot.alpha;
            if (slot.development == null) slot.development = slot.photo.GetComponent<PhotoDevelopmentView>();
            bool developed = slot.development != null && slot.development.IsDeveloped;
            // Undeveloped photos that are not selected drop to 0.55 opacity while any prompt is
            // active. Developed photos always stay at 1.
            slot.fade.SetOpacity(anySelected && !selected && !developed ? 0.55f : 1f);
            slot.corner.gameObject.SetActive(selected);
            // Idle cards with zero weight are not written to. The first zero-weight frame after a
            // deselect still writes, snapping the card exactly back to its baseline.
            if (before != 0f || slot.weight != 0f) {
                slot.card.localScale = slot.scale;
                // The tilt swings up to 0.65 degrees around the recorded rotation, scaled by
                // weight.
                slot.card.localRotation = slot.rotation * Quaternion.Euler(0f, 0f, slot.weight * wobble * 0.65f);
                slot.card.localPosition = slot.position + slot.lift * slot.weight;
            }
        }
    }

    /// <summary>
    /// Puts each slot's canvas, alpha, fade, corner and unrevealed caption back, and resets its
    /// weight. With no slots it does nothing.
    /// </summary>
    public void RestoreSelection() {
        foreach (var slot in slots) {
            SetFrontLayer(slot, false);
            // The pose is only rewritten for slots that were raised, so cards placed by
            // FitPageArtwork after Configure are not overwritten on every call.
            if (slot.card != null && slot.weight > 0f) { slot.card.localPosition = slot.position; slot.card.localScale = slot.scale; slot.card.localRotation = slot.rotation; }
            if (slot.group != null) slot.group.alpha = slot.alpha;
            if (slot.fade != null) slot.fade.Restore();
            if (slot.corner != null) slot.corner.gameObject.SetActive(false);
            // Unrevealed captions are hidden, matching LateUpdate, which shows them only on the
            // selected photo.
            if (slot.caption != null && slot.caption.text == "TAP TO REVEAL!") slot.caption.gameObject.SetActive(false);
            slot.weight = 0f;
        }
    }

    /// <summary>Changes only the photograph renderer and its own input head.</summary>
    private static void SetFrontLayer(Slot slot, bool selected) {
        // Slots without a canvas are left alone.
        if (slot.canvas == null) return;
        if (selected) {
            // Match the root canvas's render camera and shader channels when there is one.
            var rootCanvas = slot.parentCanvas != null ? slot.parentCanvas.rootCanvas : null;
            slot.canvas.enabled = true; slot.canvas.overrideSorting = true;
            // Draw only this renderer in front without repositioning or resorting the page.
            slot.canvas.sortingLayerID = rootCanvas != null ? rootCanvas.sortingLayerID : slot.sortingLayer;
            // Ten above the base order keeps the selected card in front. Example: root order 3
            // gives 13.
            slot.canvas.sortingOrder = (rootCanvas != null ? rootCanvas.sortingOrder : slot.sortingOrder) + 10;
            if (rootCanvas != null) { slot.canvas.worldCamera = rootCanvas.worldCamera; slot.canvas.additionalShaderChannels = rootCanvas.additionalShaderChannels; }
            if (slot.raycaster != null) slot.raycaster.enabled = true;
        }
        else { slot.canvas.overrideSorting = slot.overrideSorting; slot.canvas.sortingOrder = slot.sortingOrder; slot.canvas.sortingLayerID = slot.sortingLayer; slot.canvas.enabled = slot.canvasEnabled; if (slot.raycaster != null) slot.raycaster.enabled = slot.raycasterEnabled; }
    }

    /// <summary>
    /// Disabling the component while a card is lifted or drawn in front returns it to its recorded
    /// state.
    /// </summary>
    private void OnDisable() { RestoreSelection(); }
}
