/*
 * Rebuilds the pause menu's settings page as a fixed-size paper receipt that sits on the Pause
 * panel, then keeps its labels and frame-rate buttons in step with the current settings. Apply
 * moves the page, styles it, hides its old text and builds headings, three volume rows and two
 * frame-rate buttons through find-or-create helpers. Those helpers look up each child by name and
 * reuse it, so Apply can run again without duplicating objects. Refresh and Navigation find the
 * same children by the same names, so a renamed child drops out of both. Refresh must follow any
 * change made outside the controls built here.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class PauseMusicSettingsPresentation
{
    /// <summary>
    /// Shared brown used for every label, the container outlines and the rules.
    /// </summary>
    private static readonly Color Ink = new(0.42f, 0.29f, 0.17f);

    public static void Apply(CardenPauseMenu menu, RectTransform content)
    {
        RectTransform page = menu.settingsPage.transform as RectTransform;
        // The first value label only exists after an earlier Apply, so this flag records a repeat
        // run and stops the percentage listener from being added to the sliders a second time.
        bool refinedLayout = page.Find("Volume value 0") != null;

        // Move the already-working editable document onto the Pause panel.
        page.SetParent(menu.menu.transform, false);
        // The 600 by 940 size matches the reference size PauseSettingsInvoiceFit divides by, so
        // the fit scale maps this page onto 92% of the parent's smaller fitting dimension.
        Place(page, Vector2.zero, new Vector2(600f, 940f));
        // Last sibling draws above the rest of the Pause panel's children.
        page.SetAsLastSibling();

        // The parent of the passed content supplies the paper look; without an Image there, the
        // document keeps whatever sprite and colour it already had.
        Image paper = content.parent.GetComponent<Image>();
        Image document = page.GetComponent<Image>();
        if (document == null) document = page.gameObject.AddComponent<Image>();
        if (paper != null)
        {
            document.sprite = paper.sprite;
            document.type = paper.type;
            document.color = paper.color;
        }
        // A raycast target here stops pointer events at the document instead of reaching elements
        // behind it.
        document.raycastTarget = true;

        PauseNoteStyle.ApplyPaper(
            document,
            840f,
            null);

        PauseSettingsInvoiceFit invoiceFit = page.GetComponent<PauseSettingsInvoiceFit>();
        if (invoiceFit == null) invoiceFit = page.gameObject.AddComponent<PauseSettingsInvoiceFit>();
        // Fit is called directly because the page has just been reparented; the component also
        // refits on enable and on size changes.
        invoiceFit.Fit();

        // Remove the editable placeholders from the receipt and replace them with
        // compact settings rows. Navigation buttons retain their own labels.
        foreach (TMP_Text text in page.GetComponentsInChildren<TMP_Text>(true))
        {
            // Text under a Button is kept, so the back button keeps its label; labels built later
            // are switched back on by Label.
            if (text.GetComponentInParent<Button>() == null)
                text.gameObject.SetActive(false);
        }

        FieldGuideNav nav = Object.FindAnyObjectByType<FieldGuideNav>(FindObjectsInactive.Include);
        Slider source100 = nav != null ? nav.MasterMusicSlider : null;
        Sprite checkSprite = null;
        // The style source is optional; without it the check sprite stays null and the sliders
        // keep their own track and handle sprites.
        if (source100 != null)
            foreach (Image image in source100.transform.parent.GetComponentsInChildren<Image>(true))
                if (image.sprite != null && image.sprite.name == "DialodSelectButton")
                    checkSprite = image.sprite;

        // Only this text's font is reused by every label built below.
        TMP_Text template = menu.backButton.GetComponentInChildren<TMP_Text>(true);
        Slider[] sliders = { menu.masterSlider, menu.musicSlider, menu.sfxSlider };
        string[] titles = { "OVERALL VOLUME", "MUSIC", "SOUND EFFECTS" };

        // Both containers are moved to first sibling, so they draw behind the rows placed over
        // them.
        Container(page, "Sound content container", new Vector2(0f, 70f), new Vector2(504f, 318f));
        Container(page, "Display content container", new Vector2(0f, -218f), new Vector2(504f, 128f));

        // Typographic receipt hierarchy: run header, primary section, subsection.
        InvoiceLabel(page, "Receipt caption", "CARDEN  /  PREFERENCES", template,
            390f, 34f, 22f, false, true);
        // Positions are offsets from the page centre because Place centres anchors and pivot.
        InvoiceLabel(page, "Receipt title", "SETTINGS", template,
            338f, 64f, 42f, true, true);
        Rule(page, "Header rule", 294f);

        InvoiceLabel(page, "Sound heading", "01   MUSIC & SOUND", template,
            260f, 48f, 28f, true);
        InvoiceLabel(page, "Frame rate title", "02   DISPLAY", template,
            -120f, 48f, 28f, true);
        InvoiceLabel(page, "Display description", "FRAME RATE", template,
            -178f, 36f, 24f, false);

        Rule(page, "Footer rule", -310f);
        InvoiceLabel(page, "Receipt footer", "Preferences save automatically.", template,
            -341f, 36f, 24f, false, true);

        for (int index = 0; index < sliders.Length; index++)
        {
            Slider source = sliders[index];
            // Rows are spaced 104 apart, giving y of 174, 70 and -34; titles sit 24 above and
            // sliders 20 below each y.
            float y = 174f - index * 104f;

            // Keep the continuously wide control, add a separate percentage column.
            TMP_Text title = Label(page, "Volume title " + index, titles[index], template,
                new Vector2(-42f, y + 24f), new Vector2(352f, 44f), TextAlignmentOptions.Left);
            title.fontStyle = FontStyles.Normal;
            title.fontSizeMin = title.fontSizeMax = title.fontSize = 28f;
            // The value label starts empty and is filled by the listener below or by Refresh.
            Label(page, "Volume value " + index, "", template,
                new Vector2(176f, y + 24f), new Vector2(84f, 44f), TextAlignmentOptions.Right).fontSize = 28f;

            RectTransform sliderRect = source.transform as RectTransform;
            sliderRect.SetParent(page, false);
            // The slider spans x from -164 to 164, leaving room for the 44-wide step buttons
            // centred at -202 and 202.
            Place(sliderRect, new Vector2(0f, y - 20f), new Vector2(328f, 44f));
            source.transition = Selectable.Transition.None;
            source.minValue = 0f;
            // With a 0 to 10 whole-number range, each step is one tenth; a value of 7 shows as
            // 70%.
            source.maxValue = 10f;
            source.wholeNumbers = true;

            Image track = (source.transform.Find("Background") ?? source.transform.Find("Track"))?.GetComponent<Image>();
            if (track != null)
            {
                // With a style source this takes its Background sprite, which can come out null if
                // that child or Image is missing.
                track.sprite = source100 != null
                    ? source100.transform.Find("Background")?.GetComponent<Image>()?.sprite
                    : track.sprite;
                track.type = Image.Type.Sliced;
                track.color = new Color(0.29803923f, 0.18431373f, 0.11372549f, 0.5f);
                track.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                track.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                track.rectTransform.sizeDelta = new Vector2(0f, 12f);
                track.rectTransform.anchoredPosition = Vector2.zero;
            }

            // The native value slider remains the state model, but its coloured fill
            // is hidden. One round handle is the only progress indicator.
            if (source.fillRect != null) source.fillRect.gameObject.SetActive(false);
            if (source.handleRect != null)
            {
                RectTransform handleTrack = source.handleRect.parent as RectTransform;
                handleTrack.anchorMin = Vector2.zero;
                handleTrack.anchorMax = Vector2.one;
                // The 17 inset on each side is half the 34 handle size, so at 0 or 10 the handle's
                // outer edge meets the slider's edge instead of overhanging.
                handleTrack.offsetMin = new Vector2(17f, 0f);
                handleTrack.offsetMax = new Vector2(-17f, 0f);
                Image handle = source.handleRect.GetComponent<Image>();
                if (source100 != null && source100.handleRect != null)
                    handle.sprite = source100.handleRect.GetComponent<Image>().sprite;
                handle.type = Image.Type.Simple;
                handle.preserveAspect = true;
                handle.color = new Color(0.65f, 0.47f, 0.3f, 1f);
                // Only the y anchors are fixed to the middle; the x anchors are left alone because
                // the slider moves the handle through them.
                source.handleRect.anchorMin = new Vector2(source.handleRect.anchorMin.x, 0.5f);
                source.handleRect.anchorMax = new Vector2(source.handleRect.anchorMax.x, 0.5f);
                source.handleRect.sizeDelta = Vector2.one * 34f;
                source.handleRect.anchoredPosition = Vector2.zero;
            }

            // Step buttons change the slider by one unit, which is 10% in the label.
            StepButton(page, "Volume minus " + index, "−", source, -1, checkSprite, template,
                new Vector2(-202f, y - 20f), 44f, new Color(0.42f, 0.64f, 0.70f));
            StepButton(page, "Volume plus " + index, "+", source, 1, checkSprite, template,
                new Vector2(202f, y - 20f), 44f, new Color(0.42f, 0.64f, 0.70f));

            // The label created above is looked up by name so the lambda captures this row's text
            // object.
            TMP_Text value = page.Find("Volume value " + index).GetComponent<TMP_Text>();
            if (!refinedLayout)
                source.onValueChanged.AddListener(v => value.text = Mathf.RoundToInt(v * 10f) + "%");
        }

        FrameButton(menu, page, 30, checkSprite, template, new Vector2(-112f, -234f), new Vector2(200f, 56f));
        // The two buttons span x from -212 to -12 and from 12 to 212, leaving a 24 gap at the
        // centre.
        FrameButton(menu, page, 60, checkSprite, template, new Vector2(112f, -234f), new Vector2(200f, 56f));

        Place(menu.backButton.transform as RectTransform, new Vector2(0f, -398f), new Vector2(380f, 58f));
        TMP_Text backText = menu.backButton.GetComponentInChildren<TMP_Text>(true);
        if (backText != null)
        {
            backText.text = "BACK";
            backText.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            backText.color = Ink;
            backText.fontSizeMax = 34f;
        }

        // Fills in the percentages and frame-rate selection for the current values, since no
        // slider has changed yet.
        Refresh(menu);
    }

    public static void SetVisible(CardenPauseMenu menu, bool visible)
    {
        // Only the page's active state changes here; labels are not refreshed.
        menu.settingsPage.SetActive(visible);

        // The music modal covers the Pause panel and owns all navigation while
        // visible. Keep the document resident so its navigation references stay valid.
        if (menu.presentation != null && menu.presentation.menuContent != null)
            menu.presentation.menuContent.parent.gameObject.SetActive(!visible);
    }

    private static void Container(RectTransform page, string name, Vector2 position, Vector2 size)
    {
        RectTransform item = page.Find(name) as RectTransform;
        if (item == null)
            item = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Outline)).transform as RectTransform;

        item.SetParent(page, false);
        Place(item, position, size);
        item.SetAsFirstSibling();

        Image image = item.GetComponent<Image>();
        // The pill sprite is loaded by resource path; if that load fails, the sprite is null.
        image.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        image.type = Image.Type.Sliced;
        image.color = new Color(0.68f, 0.55f, 0.36f, 0.18f);
        image.raycastTarget = false;

        Outline outline = item.GetComponent<Outline>();
        outline.effectColor = new Color(Ink.r, Ink.g, Ink.b, 0.16f);
        outline.effectDistance = new Vector2(0.65f, -0.65f);
    }

    private static void Rule(RectTransform page, string name, float y)
    {
        RectTransform rule = page.Find(name) as RectTransform;
        if (rule == null)
            rule = new GameObject(name, typeof(RectTransform), typeof(Image)).transform as RectTransform;
        rule.SetParent(page, false);
        // A 480-wide, 2-high strip centred at the given y.
        Place(rule, new Vector2(0f, y), new Vector2(480f, 2f));

        Image image = rule.GetComponent<Image>();
        image.sprite = PauseNoteStyle.SelectedQuestMarkerSprite;
        image.color = new Color(Ink.r, Ink.g, Ink.b, 0.35f);
        image.raycastTarget = false;
    }

    private static void InvoiceLabel(
        RectTransform page,
        string name,
        string text,
        TMP_Text template,
        float y,
        float height,
        float size,
        bool bold = false,
        bool centered = false)
    {
        TMP_Text label = Label(
            page,
            name,
            text,
            template,
            new Vector2(0f, y),
            new Vector2(436f, height),
            centered ? TextAlignmentOptions.Center : TextAlignmentOptions.Left);
        label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        label.fontSizeMax = label.fontSize = size;
        // Narrows Label's autosize range to two points below the requested size, so a size of 42
        // can only shrink to 40.
        label.fontSizeMin = size - 2f;
    }

    public static void Refresh(CardenPauseMenu menu)
    {
        Slider[] sliders = { menu.masterSlider, menu.musicSlider, menu.sfxSlider };
        for (int index = 0; index < sliders.Length; index++)
        {
            // A missing value label is skipped, so Refresh also runs before Apply has built the
            // rows.
            TMP_Text value = menu.settingsPage.transform.Find("Volume value " + index)?.GetComponent<TMP_Text>();
            // Same conversion as the listener: a slider value of 4 shows as 40%.
            if (value != null) value.text = Mathf.RoundToInt(sliders[index].value * 10) + "%";
        }

        foreach (int target in new[] { 30, 60 })
        {
            Transform row = menu.settingsPage.transform.Find("Frame rate " + target);
            // Rows that Apply has not built are skipped.
            if (row == null) continue;
            bool selected = CardenDisplaySettings.Target == target;
            // Reads the first text under the row, which is the label FrameButton creates; with a
            // target of 60, the selected button reads "[ 60 FPS ]".
            row.GetComponentInChildren<TMP_Text>(true).text = selected ? "[ " + target + " FPS ]" : target + " FPS";
            Button button = row.GetComponent<Button>();
            ColorBlock colors = button.colors;
            // Only the normal colour marks the selection; highlighted and selected colours stay as
            // FrameButton set them.
            colors.normalColor = selected
                ? new Color(0.68f, 0.83f, 0.87f)
                : new Color(0.86f, 0.77f, 0.60f);
            button.colors = colors;
        }
    }

    public static Selectable[] Navigation(CardenPauseMenu menu)
    {
        List<Selectable> selectables = new();
        // Order is minus then plus for each volume row, then 30, then 60, then back, giving up to
        // nine entries; missing buttons are skipped.
        for (int index = 0; index < 3; index++)
        {
            Button down = menu.settingsPage.transform.Find("Volume minus " + index)?.GetComponent<Button>();
            Button up = menu.settingsPage.transform.Find("Volume plus " + index)?.GetComponent<Button>();
            if (down != null) selectables.Add(down);
            if (up != null) selectables.Add(up);
        }

        foreach (int target in new[] { 30, 60 })
        {
            Button button = menu.settingsPage.transform.Find("Frame rate " + target)?.GetComponent<Button>();
            if (button != null) selectables.Add(button);
        }

        // The back button is added unconditionally, even when none of the built buttons exist.
        selectables.Add(menu.backButton);
        return selectables.ToArray();
    }

    private static void FrameButton(
        CardenPauseMenu menu,
        RectTransform parent,
        int target,
        Sprite sprite,
        TMP_Text template,
        Vector2 position,
        Vector2 size)
    {
        string id = "Frame rate " + target;
        RectTransform button = parent.Find(id) as RectTransform;
        if (button == null)
            button = new GameObject(id, typeof(RectTransform), typeof(Image), typeof(Button)).transform as RectTransform;
        button.SetParent(parent, false);
        Place(button, position, size);

        Image image = button.GetComponent<Image>();
        // Falls back to the pill sprite when no check sprite was found.
        image.sprite = sprite != null ? sprite : Resources.Load<Sprite>("UI/HomeEditorControlPill");
        image.type = Image.Type.Sliced;
        image.color = Color.white;

        Button b = button.GetComponent<Button>();
        b.targetGraphic = image;
        // Clearing first keeps a repeated Apply from stacking duplicate click handlers.
        b.onClick.RemoveAllListeners();
        // A click stores the target, updates both buttons' text and colours through Refresh, then
        // plays the confirm sound.
        b.onClick.AddListener(() => { CardenDisplaySettings.SetTarget(target); Refresh(menu); CardenUiSfx.Confirm(); });

        ColorBlock colors = b.colors;
        Color highlighted = new(1f, 0.88f, 0.53f);
        colors.highlightedColor = highlighted;
        colors.selectedColor = highlighted;
        b.colors = colors;

        // The label fills the whole button and is found again by Refresh as the button's child
        // text.
        Label(button, "Label", target + " FPS", template, Vector2.zero, size, TextAlignmentOptions.MidlineGeoAligned);
    }

    private static void StepButton(
        RectTransform parent,
        string name,
        string symbol,
        Slider slider,
        int step,
        Sprite sprite,
        TMP_Text template,
        Vector2 position,
        float size,
        Color color)
    {
        RectTransform button = parent.Find(name) as RectTransform;
        if (button == null)
            button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)).transform as RectTransform;
        button.SetParent(parent, false);
        Place(button, position, Vector2.one * size);

        Image image = button.GetComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        image.preserveAspect = false;
        Button b = button.GetComponent<Button>();
        b.targetGraphic = image;
        // Clearing first keeps repeated runs from stepping the slider more than once per click.
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(() =>
        {
            // Clamped to the slider's range, so pressing plus at 10 leaves it at 10. Setting the
            // value raises onValueChanged, which updates the percentage label through the
            // listener.
            slider.value = Mathf.Clamp(slider.value + step, slider.minValue, slider.maxValue);
        });

        TMP_Text glyph = Label(button, "Symbol", symbol, template, Vector2.zero, Vector2.one * size, TextAlignmentOptions.MidlineGeoAligned);
        glyph.color = Color.white;
        // Caps the symbol at 65% of the button size, for example 28.6 for a 44 button.
        glyph.fontSizeMax = size * 0.65f;

        ColorBlock colors = b.colors;
        colors.selectedColor = new Color(1f, 0.76f, 0.35f);
        b.colors = colors;
    }

    private static TMP_Text Label(RectTransform parent, string name, string text, TMP_Text template,
        Vector2 position, Vector2 size, TextAlignmentOptions alignment)
    {
        RectTransform rect = parent.Find(name) as RectTransform;
        if (rect == null)
            rect = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).transform as RectTransform;
        rect.SetParent(parent, false);
        Place(rect, position, size);

        TMP_Text label = rect.GetComponent<TMP_Text>();
        // Reactivates labels hidden by Apply's text sweep when the object is reused.
        label.gameObject.SetActive(true);
        label.font = template.font;
        label.text = text;
        label.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
        label.color = Ink;
        label.alignment = alignment;
        label.margin = Vector4.zero;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.enableAutoSizing = true;
        label.fontSizeMin = 18f;
        // Default cap is 65% of the box height, so a 44-high box gets 28.6; callers override this
        // afterwards.
        label.fontSizeMax = size.y * 0.65f;
        label.fontSize = label.fontSizeMax;

        // A fixed invoice uses a uniform size; autosizing can reduce different
        // percentages to different sizes.
        if (name.StartsWith("Volume value ")) label.enableAutoSizing = false;
        // Labels never take pointer events, so clicks on button labels reach the buttons.
        label.raycastTarget = false;
        return label;
    }

    private static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Centred anchors and pivot make the position an offset from the parent's centre and the
        // size an absolute size.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        // Resetting scale and rotation undoes transforms carried over from an earlier parent.
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }
}
