/*
 * Restyles the quest detail page, the selected-quest tab and the quest-count selector at runtime
 * by adjusting TextMeshPro text, UI images and a sprite renderer, drawing rounded pill and circle
 * sprites in code and caching them by aspect ratio. The layout helpers multiply or compose local
 * transforms up the hierarchy, so icons stay square and circles stay round under non-uniform or
 * mirrored parents. QuestPinControl sits on the QuestDetails object and adds a "Pin Quest" button
 * plus a P or gamepad-west action. Its Update refreshes the caption every frame. A press either
 * parks an activity through CecilPhaseTwo or calls QuestPins.Toggle. QuestPins saves one pinned
 * quest's RewardId and a collapsed flag through CardenSave, and lists the visible requirements of
 * pinned quests as Objective entries.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>Code-authored paper treatment for the quest page and tab.</summary>
public static class QuestPagePolish
{
    /// <summary>
    /// Multiplies the absolute local scale of the transform and each ancestor, per axis, to get the
    /// total stretch applied on screen. Axes at or below 0.00001 are skipped, so a flattened level
    /// does not zero the product. Mirror signs are dropped. Example: a parent at (2, 1) and a child
    /// at (-0.5, 1) give (1, 1).
    /// </summary>
    public static Vector2 LayoutScale(Transform transform)
    {
        Vector2 scale = Vector2.one;
        for (Transform probe = transform; probe != null; probe = probe.parent)
        {
            Vector3 local = probe.localScale;
            if (Mathf.Abs(local.x) > 0.00001f) scale.x *= Mathf.Abs(local.x);
            if (Mathf.Abs(local.y) > 0.00001f) scale.y *= Mathf.Abs(local.y);
        }
        return scale;
    }

    /// <summary>
    /// Composes each level's TRS from the transform up to the root, placing each parent's matrix on
    /// the left, so the result maps local coordinates into root space. Near-zero scale axes, z
    /// included, are replaced by 1 so the matrix stays invertible.
    /// </summary>
    static Matrix4x4 LayoutMatrix(Transform transform)
    {
        Matrix4x4 result = Matrix4x4.identity;
        for (Transform probe = transform; probe != null; probe = probe.parent)
        {
            Vector3 local = probe.localScale;
            if (Mathf.Abs(local.x) < 0.00001f) local.x = 1f;
            if (Mathf.Abs(local.y) < 0.00001f) local.y = 1f;
            if (Mathf.Abs(local.z) < 0.00001f) local.z = 1f;
            result = Matrix4x4.TRS(probe.localPosition, probe.localRotation, local) * result;
        }
        return result;
    }

    /// <summary>Maps a source object's local geometry into another parent by composition, including mirrors.</summary>
    public static Matrix4x4 RelativeLayout(Transform source, Transform target)
    {
        // Maps source-local points to root space, then back through the inverse of the target's
        // root matrix into target-local space. Negative scales survive here, unlike in
        // LayoutScale.
        return LayoutMatrix(target).inverse * LayoutMatrix(source);
    }

    public static void SquareIcon(Image image, float side)
    {
        RectTransform rect = image.rectTransform;
        Vector2 effectiveScale = LayoutScale(rect.parent);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = Vector2.one * side;
        // Setting x scale to the parent's y/x stretch ratio cancels the parent's non-uniform
        // scaling while keeping the existing mirror signs. Example: parent stretch (2, 1) gives x
        // scale 0.5, so the drawn width is 2 × 0.5 × side, which equals the drawn height.
        rect.localScale = new Vector3(Mathf.Sign(rect.localScale.x) * effectiveScale.y / effectiveScale.x, Mathf.Sign(rect.localScale.y), 1f);
        rect.localRotation = Quaternion.identity;
        image.type = Image.Type.Simple;
        image.preserveAspect = true;
    }

    /// <summary>
    /// Sprite cache keyed by the width/height ratio in percent, shared by every image with that
    /// ratio. An entry whose sprite has been destroyed compares equal to null and is rebuilt.
    /// </summary>
    private static readonly Dictionary<int, Sprite> pills = new Dictionary<int, Sprite>();

    public static void RoundImage(Image image)
    {
        RectTransform rect = image.rectTransform;
        // Measures the rect's own scale as well as its ancestors', so the ratio reflects the size
        // actually drawn.
        Vector2 effectiveScale = LayoutScale(rect);
        float width = Mathf.Abs(rect.rect.width * effectiveScale.x);
        float height = Mathf.Abs(rect.rect.height * effectiveScale.y);
        // A zero or negative size leaves the image's current sprite untouched.
        if (width <= 0f || height <= 0f) return;
        // Example: 120 × 40 on screen gives 300. Images taller than wide clamp to 100 and get the
        // circle sprite, which Simple mode then stretches to fit the rect. The ratio is capped at
        // 1600.
        int ratioPercent = Mathf.Clamp(Mathf.RoundToInt(width / height * 100f), 100, 1600);
        if (!pills.TryGetValue(ratioPercent, out Sprite pill) || pill == null)
        {
            int textureHeight = 64;
            // The height is fixed at 64 texels, so a ratio of 300 gives a width of 192.
            int textureWidth = Mathf.RoundToInt(textureHeight * ratioPercent / 100f);
            Texture2D texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontSave };
            Color[] pixels = new Color[textureWidth * textureHeight];
            for (int y = 0; y < textureHeight; y++)
            {
                for (int x = 0; x < textureWidth; x++)
                {
                    Vector2 point = new Vector2(x + .5f, y + .5f);
                    // Nearest point on the horizontal segment joining the centres of the two end
                    // caps, at y = 32 and x between 32 and width - 32. The distance to that
                    // segment traces a capsule.
                    Vector2 nearest = new Vector2(Mathf.Clamp(point.x, textureHeight * .5f, textureWidth - textureHeight * .5f), textureHeight * .5f);
                    float distance = Vector2.Distance(point, nearest);
                    // Alpha is the radius minus the distance, clamped to 0..1. This gives a
                    // one-texel soft edge: a texel centre 31.5 from the segment gets alpha 0.5.
                    pixels[y * textureWidth + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(textureHeight * .5f - distance));
                }
            }
            texture.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, which drops its
            // CPU-side pixel copy.
            texture.Apply(false, true);
            pill = Sprite.Create(texture, new Rect(0f, 0f, textureWidth, textureHeight), new Vector2(.5f, .5f), 100f);
            pill.name = ratioPercent == 100 ? "Quest circle" : "Quest fitted pill";
            pill.hideFlags = HideFlags.DontSave;
            pills[ratioPercent] = pill;
        }
        image.sprite = pill;
        image.type = Image.Type.Simple;
        // Aspect preservation is off so the pill stretches exactly to the rect whose ratio chose
        // it.
        image.preserveAspect = false;
    }

    /// <summary>
    /// Sizes the image so it appears height × height on screen. The width is multiplied by the
    /// parent's |y/x| stretch and the local scale is reset to one, so RoundImage then measures a
    /// ratio near 100 and picks the circle sprite. Child texts are stretched over the circle with a
    /// 10% inset and autosize between 15% and 50% of the height.
    /// </summary>
    static void Circle(Image image, float height)
    {
        RectTransform rect = image.rectTransform;
        Vector2 scale = LayoutScale(rect.parent);
        float mirrored = Mathf.Abs(scale.y / scale.x);
        rect.localScale = Vector3.one;
        rect.sizeDelta = new Vector2(height * mirrored, height);
        RoundImage(image);
        foreach (TMP_Text text in image.GetComponentsInChildren<TMP_Text>(true))
        {
            RectTransform part = text.rectTransform;
            // Normalises child text scale to ±1, keeping any mirror, so font sizes are not further
            // scaled.
            part.localScale = new Vector3(Mathf.Sign(part.localScale.x), Mathf.Sign(part.localScale.y), 1f);
            part.pivot = new Vector2(.5f, .5f);
            part.localRotation = Quaternion.identity;
            part.anchorMin = Vector2.zero;
            part.anchorMax = Vector2.one;
            // The x inset uses the compensated rect width, not the height, so both insets are 10%
            // of the on-screen size.
            part.offsetMin = new Vector2(rect.rect.width * .1f, height * .1f);
            part.offsetMax = -part.offsetMin;
            text.margin = Vector4.zero;
            text.alignment = TextAlignmentOptions.Midline;
            text.enableAutoSizing = true;
            text.fontSizeMin = height * .15f;
            text.fontSizeMax = height * .5f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
        }
    }

    static void Regular(TMP_Text text)
    {
        // Clears only the bold flag, leaving other style flags. A null text is ignored.
        if (text != null) text.fontStyle &= ~FontStyles.Bold;
    }

    public static void Apply(QuestDetails details)
    {
        // Any text reading SUMMARY in any letter case has its child named "Image" fitted as an
        // underline.
        foreach (TMP_Text text in details.GetComponentsInChildren<TMP_Text>(true))
        {
            if (string.Equals(text.text, "SUMMARY", System.StringComparison.OrdinalIgnoreCase))
                FitUnderlinedHeading(text, text.transform.Find("Image") as RectTransform);
        }
        if (details.stars != null)
        {
            foreach (Image star in details.stars)
            {
                if (star != null)
                {
                    // SquareIcon recentres anchors and pivot, which can shift the star, so
                    // localPosition is saved here and restored below.
                    Vector3 localPosition = star.transform.localPosition;
                    // SquareIcon resets |y scale| to 1, so the y scale is folded into the side to
                    // keep the drawn height. Example: height 20 at y scale 0.5 gives a side of 10.
                    float side = star.rectTransform.rect.height * Mathf.Abs(star.transform.localScale.y);
                    SquareIcon(star, side);
                    star.transform.localPosition = localPosition;
                }
            }
        }
        Regular(details.QuestNameLabel);
        Regular(details.questNameText);
        Regular(details.QuestDescriptionLabel);
        Regular(details.questDescriptionText);

        // Both description fields get identical wrapping, margins and 16 to 22 point autosizing.
        // Missing ones are skipped.
        foreach (TextMeshProUGUI description in new[] { details.QuestDescriptionLabel, details.questDescriptionText })
        {
            if (description == null) continue;
            description.alignment = TextAlignmentOptions.MidlineLeft;
            description.margin = new Vector4(12f, 8f, 12f, 8f);
            description.lineSpacing = 0f;
            description.paragraphSpacing = 4f;
            description.enableAutoSizing = true;
            description.fontSizeMin = 16f;
            description.fontSizeMax = 22f;
            description.textWrappingMode = TextWrappingModes.Normal;
            description.overflowMode = TextOverflowModes.Ellipsis;
        }

        Transform selected = details.transform.Find("Quest Selected Tab");
        if (selected != null)
        {
            SpriteRenderer panel = selected.GetComponent<SpriteRenderer>();
            if (panel != null && panel.sprite != null && panel.sprite.name != "Quest banner pill")
            {
                // Bounds are read before the swap so the new pill sprite is built for the panel's
                // current local extent.
                Vector2 bounds = panel.localBounds.size;
                panel.sprite = PauseNoteStyle.BannerPillSprite(bounds);
                panel.drawMode = SpriteDrawMode.Simple;
                panel.color = new Color(.72f, .6f, .42f, .65f);
            }
            foreach (TMP_Text title in selected.GetComponentsInChildren<TMP_Text>(true))
                if (title.name == "Main Quest Title")
                    Regular(title);
            // Each Image named "Image" under the selected tab becomes a 3.9-unit circle with dark
            // digits. When a panel exists, the circle is pinned to whichever end of the pill it
            // already sits nearer.
            foreach (Image ellipse in selected.GetComponentsInChildren<Image>(true))
            {
                if (ellipse.name != "Image") continue;
                Circle(ellipse, 3.9f);
                foreach (TMP_Text digit in ellipse.GetComponentsInChildren<TMP_Text>(true))
                    digit.color = new Color(.32f, .2f, .1f, 1f);
                if (panel != null)
                {
                    Bounds pill = panel.localBounds;
                    Vector2 pillScale = LayoutScale(selected);
                    // The extra value is half the vertical gap between the pill and the circle.
                    // Converted to x units by the tab's stretch ratio, it insets the circle from
                    // the pill's end by the same amount as from its top and bottom. Example: pill
                    // height 5, circle 3.9 wide and tall, uniform scale: extra = 0.55, radius =
                    // 2.5, so a left-side circle lands at pill.min.x + 2.5.
                    float extra = Mathf.Max(0f, (pill.size.y - ellipse.rectTransform.rect.height) * .5f);
                    float radius = ellipse.rectTransform.rect.width * .5f + extra * pillScale.y / pillScale.x;
                    Vector3 position = ellipse.transform.localPosition;
                    position.x = position.x < pill.center.x ? pill.min.x + radius : pill.max.x - radius;
                    position.y = pill.center.y;
                    ellipse.transform.localPosition = position;
                }
                ellipse.color = new Color(1f, .76f, .16f, 1f);
            }
        }

        Transform reward = details.transform.Find("Coin Reward");
        Image icon = reward != null ? reward.Find("Image (1)")?.GetComponent<Image>() : null;
        if (icon != null) icon.enabled = false;
        // Places the reward number to the left of the coin, 3 units apart when both pivots are
        // centred. Example: coin width 20 and number width 40 at scale 1 put the number 33 units
        // left of the coin.
        RectTransform coin = reward != null ? reward.Find("Image") as RectTransform : null;
        RectTransform number = reward != null ? reward.Find("Coin Reward (1)") as RectTransform : null;
        if (coin != null && number != null)
        {
            float coinHalf = coin.rect.width * Mathf.Abs(coin.localScale.x) * .5f;
            float numberHalf = number.rect.width * Mathf.Abs(number.localScale.x) * .5f;
            number.anchoredPosition = new Vector2(coin.anchoredPosition.x - coinHalf - numberHalf - 3f,
                coin.anchoredPosition.y);
        }
    }

    /// <summary>Keeps the selector quantity legible without editing its saved page artwork.</summary>
    public static void ApplyCount(FieldGuideNav nav)
    {
        // The heading is looked up by a fixed hierarchy path. If any step is missing, the lookup
        // yields null, which FitQuestHeading ignores.
        FitQuestHeading(nav.transform.Find("Section Spreads/Quests/Left Page/Page Artwork/Quest-Panel/QuestPanel/AvailableQuests/Text (TMP)")?.GetComponent<TMP_Text>());
        TextMeshProUGUI count = nav.questTotalCount;
        if (count == null) return;
        count.fontStyle |= FontStyles.Bold;
        count.alignment = TextAlignmentOptions.Midline;
        count.enableAutoSizing = true;
        count.fontSizeMin = 20f;
        count.fontSizeMax = 30f;

        // The underline belongs to this count only if it sits within 1 unit of the count's
        // anchoredPosition. After the loop, both share (-45, -32) from the top-right corner, so a
        // later call still finds the pair. The day/night component is reused or added, then
        // applied once using the current night blend, or 0 when no lighting manager exists.
        foreach (Image image in count.transform.parent.GetComponentsInChildren<Image>(true))
        {
            if (image.name != "Underline") continue;
            if (Vector2.Distance(image.rectTransform.anchoredPosition, count.rectTransform.anchoredPosition) >= 1f) continue;
            Circle(image, 48f);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one;
            image.rectTransform.pivot = new Vector2(.5f, .5f);
            image.rectTransform.anchoredPosition = new Vector2(-45f, -32f);
            count.rectTransform.anchorMin = count.rectTransform.anchorMax = Vector2.one;
            count.rectTransform.sizeDelta = new Vector2(40f, 40f);
            count.rectTransform.pivot = new Vector2(.5f, .5f);
            count.rectTransform.anchoredPosition = image.rectTransform.anchoredPosition;
            count.margin = Vector4.zero;
            count.alignment = TextAlignmentOptions.Midline;
            QuestCountDayNightColor night = image.GetComponent<QuestCountDayNightColor>();
            if (night == null) night = image.gameObject.AddComponent<QuestCountDayNightColor>();
            night.circle = image;
            night.number = count;
            night.Apply(lightingManager.Instance != null ? lightingManager.Instance.NightBlend : 0f);
        }
        // The caption is placed 41 units below the circle's centre at a fixed 12 points, with
        // autosizing off.
        foreach (TMP_Text label in count.transform.parent.GetComponentsInChildren<TMP_Text>(true))
        {
            if (label.text != "QUEST COUNT") continue;
            label.fontStyle &= ~FontStyles.Bold;
            label.enableAutoSizing = false;
            label.fontSize = 12f;
            label.alignment = TextAlignmentOptions.Center;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.pivot = new Vector2(.5f, .5f);
            label.rectTransform.anchoredPosition = new Vector2(-45f, -73f);
            label.rectTransform.sizeDelta = new Vector2(84f, 24f);
        }
    }

    public static void FitQuestHeading(TMP_Text heading)
    {
        if (heading != null)
            FitUnderlinedHeading(heading, heading.transform.Find("Underline") as RectTransform);
    }

    public static void FitUnderlinedHeading(TMP_Text heading, RectTransform line)
    {
        if (heading == null) return;
        // Bold is set before ForceMeshUpdate so the measured bounds include the wider bold glyphs.
        heading.fontStyle |= FontStyles.Bold;
        heading.ForceMeshUpdate(true, true);
        if (line == null) return;

        Bounds extents = heading.textBounds;
        float width = extents.size.x;
        float center = extents.center.x;
        float baseline = extents.min.y;
        // When textBounds has no width, the preferred width and the rect edges stand in.
        // Left-aligned text centres the line after the left margin. Any other alignment uses the
        // rect centre.
        if (width <= 0f)
        {
            width = heading.GetPreferredValues(heading.text, float.PositiveInfinity, float.PositiveInfinity).x;
            Rect rect = heading.rectTransform.rect;
            center = heading.horizontalAlignment == HorizontalAlignmentOptions.Left
                ? rect.xMin + heading.margin.x + width * .5f
                : rect.center.x;
            baseline = rect.yMin + heading.margin.w;
        }
        Vector3 scale = line.localScale;
        scale.x = Mathf.Sign(scale.x);
        scale.y = 1f;
        line.localScale = scale;
        // The line is a child of the heading, so its localPosition shares the textBounds space. It
        // spans the text plus 4 units, is 3.5 thick and sits 2.75 below the lowest glyph.
        line.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width + 4f);
        line.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 3.5f);
        Vector3 position = line.localPosition;
        position.x = center;
        position.y = baseline - 2.75f;
        line.localPosition = position;
    }
}

/// <summary>
/// Lives on the QuestDetails object and links to the FieldGuideNav that owns those details. Update
/// calls Refresh every frame, but lastCaption limits prompt rebinding to caption changes.
/// </summary>
public sealed class QuestPinControl : MonoBehaviour
{
    QuestDetails details;
    Button button;
    TMP_Text label;
    InputAction pin;
    LiveControlPrompt prompt;
    FieldGuideNav owner;
    string lastCaption;

    void OnEnable()
    {
        if (!Application.isPlaying) return;
        // The action is created once and reused across enable cycles. The binding count check adds
        // the gamepad binding only on the first enable.
        pin ??= new InputAction("PinQuest", type: InputActionType.Button, binding: "<Keyboard>/p");
        if (pin.bindings.Count == 1) pin.AddBinding("<Gamepad>/buttonWest");
        pin.performed += OnPin;
        pin.Enable();
    }

    void OnDisable()
    {
        if (pin == null) return;
        // Unsubscribing here keeps OnEnable's += from stacking handlers across disable and enable
        // cycles.
        pin.performed -= OnPin;
        pin.Disable();
    }

    void OnDestroy()
    {
        pin?.Dispose();
    }

    void OnPin(InputAction.CallbackContext context)
    {
        Toggle();
    }

    /// <summary>
    /// Safe to call repeatedly: the component is reused and the owner is searched for once among
    /// all FieldGuideNav objects, inactive ones included. If none matches, owner stays null and
    /// Toggle does nothing.
    /// </summary>
    public static QuestPinControl Attach(QuestDetails owner)
    {
        QuestPinControl control = owner.GetComponent<QuestPinControl>();
        if (control == null) control = owner.gameObject.AddComponent<QuestPinControl>();
        control.details = owner;
        if (control.owner == null)
        {
            foreach (FieldGuideNav candidate in Object.FindObjectsByType<FieldGuideNav>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (candidate.questDetailsScript == owner) { control.owner = candidate; break; }
            }
        }
        control.EnsureButton();
        control.Refresh();
        return control;
    }

    void EnsureButton()
    {
        // Builds the button only once, and only when a quest-name label exists, because the
        // label's font is copied.
        if (button != null || details == null || details.QuestNameLabel == null) return;
        GameObject child = new GameObject("Pin Quest", typeof(RectTransform), typeof(Image), typeof(Button));
        child.layer = gameObject.layer;
        child.transform.SetParent(transform, false);
        RectTransform rect = (RectTransform)child.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(65f, 100f);
        rect.sizeDelta = new Vector2(88f, 20f);
        rect.localScale = new Vector3(-1f, 1f, 1f);
        rect.localPosition = new Vector3(rect.localPosition.x, rect.localPosition.y, -1f);
        Image image = child.GetComponent<Image>();
        image.sprite = PauseNoteStyle.MarkerCellSprite;
        image.color = new Color(.76f, .63f, .43f, .9f);
        button = child.GetComponent<Button>();
        button.onClick.AddListener(Toggle);
        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.layer = gameObject.layer;
        labelObject.transform.SetParent(rect, false);
        label = labelObject.GetComponent<TextMeshProUGUI>();
        label.font = details.QuestNameLabel.font;
        label.fontSize = label.fontSizeMax = 16f;
        label.fontSizeMin = 12f;
        label.enableAutoSizing = true;
        label.color = new Color(.25f, .16f, .09f);
        label.alignment = TextAlignmentOptions.Midline;
        // The label ignores raycasts so clicks reach the button's image, which IsPointerOver looks
        // for by name.
        label.raycastTarget = false;
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.offsetMin = new Vector2(1f, 0f);
        label.rectTransform.offsetMax = new Vector2(-1f, 0f);
        prompt = labelObject.AddComponent<LiveControlPrompt>();
        prompt.Initialize(label, "Pin quest");
    }

    public void Toggle()
    {
        // A parkable quest that is neither pinned nor already parked gets parked on the first
        // press instead of being pinned. Otherwise QuestPins.Toggle runs, and the sound and
        // refresh happen only when it reports a change.
        if (owner == null || !owner.CanPinSelectedQuest || details == null) return;
        CecilPhaseTwo.Invitation invitation = CecilPhaseTwo.QuestInvitation(details.CurrentQuest);
        if (CecilPhaseTwo.CanParkQuest(details.CurrentQuest) && !QuestPins.IsPinned(details.CurrentQuest) && !CecilPhaseTwo.IsParked(invitation))
        {
            CecilPhaseTwo.ParkQuest(details.CurrentQuest, true);
            CardenUiSfx.Confirm();
            Refresh();
            return;
        }
        if (QuestPins.Toggle(details.CurrentQuest))
        {
            CardenUiSfx.Confirm();
            Refresh();
        }
    }

    public void Refresh()
    {
        if (button == null) return;
        // The button hides whenever the current quest cannot be pinned. Parkable quests replace
        // the pin wording with park or resume wording.
        button.gameObject.SetActive(details != null && QuestPins.CanPin(details.CurrentQuest));
        string caption = QuestPins.IsPinned(details.CurrentQuest) ? "Unpin quest" : "Pin quest";
        if (CecilPhaseTwo.CanParkQuest(details.CurrentQuest)) caption = CecilPhaseTwo.IsParked(CecilPhaseTwo.QuestInvitation(details.CurrentQuest)) ? "Resume activity" : "Park activity";
        if (lastCaption == caption) return;
        lastCaption = caption;
        // With an action, the prompt is bound to it and the caption. The action is null only when
        // OnEnable ran outside play mode, and then the caption gets a plain "P" prefix instead.
        if (pin != null) prompt.Bind(pin, caption);
        else label.text = "P  " + caption;
    }

    void Update()
    {
        Refresh();
    }

    /// <summary>True while the opened task-detail card owns this click, so dismiss cannot also run.</summary>
    public static bool IsPointerOver(FieldGuideNav nav)
    {
        // Raycasts all UI at the mouse position. A hit counts only if it is an object named "Pin
        // Quest" under a control belonging to the given nav. Without an EventSystem or a mouse,
        // the result is false.
        EventSystem events = EventSystem.current;
        if (events == null || Mouse.current == null) return false;
        PointerEventData data = new PointerEventData(events) { position = Mouse.current.position.ReadValue() };
        List<RaycastResult> results = new List<RaycastResult>();
        events.RaycastAll(data, results);
        foreach (RaycastResult result in results)
            if (result.gameObject.name == "Pin Quest" && result.gameObject.GetComponentInParent<QuestPinControl>()?.owner == nav) return true;
        return false;
    }
}

public static class QuestPins
{
    /// <summary>
    /// One pinned quest is stored, by RewardId, so pinning another overwrites the previous one.
    /// </summary>
    const string SelectedKey = "Quest.Pinned.v1.Selected";
    const string CollapsedKey = "Quest.Pinned.v1.Collapsed";

    /// <summary>
    /// A missing key reads as 0, meaning expanded.
    /// </summary>
    public static bool IsCollapsed => CardenSave.GetInt(CollapsedKey, 0) != 0;

    public static bool ToggleCollapsed()
    {
        // While saves are suspended, nothing is written and false tells the caller the toggle did
        // not happen.
        if (CardenSave.WritesSuspended) return false;
        CardenSave.SetInt(CollapsedKey, IsCollapsed ? 0 : 1);
        CardenSave.RequestCheckpoint();
        return true;
    }

    public static bool CanPin(QuestSO quest)
    {
        return quest != null && quest.QuestEnabled && !CecilQuestSkip.IsSkipped(quest)
               && !QuestManager.HasCompletedQuest(quest) && QuestManager.IsQuestUnlocked(quest);
    }

    public static bool IsPinned(QuestSO quest)
    {
        // A quest that completes or becomes skipped reads as unpinned even though its RewardId is
        // still saved.
        return CanPin(quest) && CardenSave.GetString(SelectedKey, "") == quest.RewardId;
    }

    /// <summary>Returns whether the saved value changed.</summary>
    public static bool Toggle(QuestSO quest)
    {
        // Before pinning, any other active quest that reads as pinned is parked. The quest itself
        // is then passed wasPinned, so unpinning calls ParkQuest with true and pinning with false.
        // Pinning also expands the collapsed panel.
        if (!CanPin(quest) || CardenSave.WritesSuspended) return false;
        bool wasPinned = IsPinned(quest);
        if (!wasPinned && QuestManager.Instance != null)
            foreach (QuestSO other in QuestManager.Instance.activeQuests)
                if (other != quest && IsPinned(other)) CecilPhaseTwo.ParkQuest(other, true);
        CecilPhaseTwo.ParkQuest(quest, wasPinned);
        CardenSave.SetString(SelectedKey, wasPinned ? "" : quest.RewardId);
        if (!wasPinned) CardenSave.SetInt(CollapsedKey, 0);
        CardenSave.RequestCheckpoint();
        return true;
    }

    public static void FillObjectives(IEnumerable<QuestSO> quests, List<Objective> result)
    {
        // The list is cleared even for null input. Duplicate quests are added once, and
        // requirements needing zero or fewer items are left out.
        result.Clear();
        if (quests == null) return;
        HashSet<QuestSO> visited = new HashSet<QuestSO>();
        foreach (QuestSO quest in quests)
            if (IsPinned(quest) && visited.Add(quest)) foreach (QuestRequirement requirement in QuestStagePresentation.VisibleRequirements(quest))
                if (requirement != null && requirement.requiredAmount > 0) result.Add(new Objective { quest = quest, requirement = requirement });
    }

    public sealed class Objective
    {
        public QuestSO quest;
        public QuestRequirement requirement;
        /// <summary>
        /// Delivery quests with a delivery card count the card's quantity, and others use
        /// currentAmount. The count is clamped to 0..requiredAmount (or 0 if that is negative)
        /// before QuestStagePresentation adjusts it. Example: required 5 and quantity 7 give 5.
        /// </summary>
        public int Current => QuestStagePresentation.Current(quest, requirement,
            Mathf.Clamp(quest.deliveryQuest && requirement.deliveryCard != null ? requirement.deliveryCard.quantity : requirement.currentAmount,
                0, Mathf.Max(0, requirement.requiredAmount)));
        public string Name
        {
            get
            {
                // An authored name wins. Otherwise "cecil:craft:" ids with a numeric suffix are
                // looked up as card ids. Then a fixed set of ids map to the labels shown, and
                // anything else falls back to the generic requirement name. A null itemId is
                // treated as empty.
                string authored = QuestStagePresentation.RequirementName(quest, requirement);
                if (authored != null) return authored;
                string id = requirement.itemId ?? "";
                int craftCard;
                if (id.StartsWith("cecil:craft:") && int.TryParse(id.Substring("cecil:craft:".Length), out craftCard))
                {
                    CardID card = CardManager.Instance?.GetCardById(craftCard);
                    if (card != null) return "Craft " + card.cardName;
                }
                return id == "cecil:phase2:76" ? "Repair a fence" : id == "cecil:phase2:32" ? "Cook a meal"
                    : id == "cecil:phase2:35" ? "Catch a fish" : id == "cecil:phase2:88" ? "Catch bugs"
                    : id == "cecil:phase2:45" ? "Mine a rock" : id == "cecil:phase2:49" ? "Dig a patch"
                    : id == "cecil:phase2:70" ? "Plant a crop" : id == "cecil:phase2:59" ? "Water planted crops"
                    : QuestDescriptionPresentation.RequirementName(requirement);
            }
        }
    }
}
