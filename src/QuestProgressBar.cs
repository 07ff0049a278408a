/*
 * Lays out and fills one progress card for each quest requirement. SetQuest stores the quest and
 * calls RefreshUI. RefreshUI shows as many slots as both the requirements and the serialized UI
 * slots allow, and hides the rest. For each shown slot it sizes the enclosing pill to the
 * QuestDescription child and places the cards in a centred row. One requirement gets one wide card
 * with the slider left and the label right, while several get narrower cards with the slider above
 * the label. Slider values and label text then come from the requirement, and unfinished delivery
 * quests show the held card quantity.
 */
using UnityEngine;
using UnityEngine.UI;

public class QuestProgressBar : MonoBehaviour
{
    [Header("Requirement Progress Bars")]
    [SerializeField] private RequirementUI[] requirementUI;
    [System.Serializable]
    public class RequirementUI
    {
        public Image icon;
        public Slider slider;
        public TMPro.TextMeshProUGUI requirementLabel;
    }
    private QuestSO questData;

    public void SetQuest(QuestSO newQuest)
    {
        questData = newQuest;
        RefreshUI();
    }


    public void RefreshUI()
    {
        if (requirementUI == null)
            return;

        // For example, 3 requirements and 2 slots give 2. With no quest the count is 0, so every
        // slot is hidden.
        int activeRequirementCount = questData != null
            ? Mathf.Min(questData.requirements.Count, requirementUI.Length)
            : 0;

        for (int i = 0; i < requirementUI.Length; i++)
        {
            var ui = requirementUI[i];
            if (ui == null || ui.slider == null)
                continue;

            // The slider's parent is the card, and the card's parent is the pill that spans the
            // row.
            RectTransform cardTransform = ui.slider.transform.parent as RectTransform;
            if (cardTransform != null) cardTransform.gameObject.SetActive(i < activeRequirementCount);
            ui.slider.gameObject.SetActive(i < activeRequirementCount);
            // Hidden slots skip all layout and value updates, and questData is only read past this
            // point.
            if (i >= activeRequirementCount) continue;

            var req = questData.requirements[i];
            if (cardTransform != null)
            {
                if (cardTransform.parent is RectTransform pill)
                {
                    // The pill takes the description's width, converted into the pill's local
                    // space through the RelativeLayout matrix, and is centred on the description
                    // along x.
                    var descriptionRect = transform.Find("QuestDescription") as RectTransform;
                    if (descriptionRect != null)
                    {
                        var layout = QuestPagePolish.RelativeLayout(descriptionRect, pill);
                        var localWidth = layout.MultiplyVector(Vector3.right * descriptionRect.rect.width);
                        // Only the magnitude of x is used, so a mirrored transform still gives a
                        // positive width.
                        pill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Abs(localWidth.x));
                        var position = pill.localPosition;
                        var pillLayout = QuestPagePolish.RelativeLayout(descriptionRect, pill.parent);
                        position.x = pillLayout.MultiplyPoint3x4(descriptionRect.rect.center).x;
                        pill.localPosition = position;
                    }
                    var pillImage = cardTransform.GetComponent<Image>();
                    if (pillImage != null)
                    {
                        // A single requirement uses the sliced quest-pill sprite with a stronger
                        // tint, while several use the plain marker-cell sprite with a paler tint.
                        pillImage.sprite = activeRequirementCount == 1 ? PauseNoteStyle.QuestPillSprite : PauseNoteStyle.MarkerCellSprite;
                        pillImage.type = activeRequirementCount == 1 ? Image.Type.Sliced : Image.Type.Simple;
                        pillImage.color = activeRequirementCount == 1
                            ? new Color(0.58f, 0.46f, 0.30f, 0.55f)
                            : new Color(0.72f, 0.60f, 0.42f, 0.25f);
                        pillImage.preserveAspect = false;
                    }
                    float pillWidth = Mathf.Max(1f, pill.rect.width);
                    bool singleRequirement = activeRequirementCount == 1;
                    // For example, a 400-wide pill with three requirements gives (400 - 2*8) / 3 =
                    // 128, which is under the 180 cap. The total width is then 3*128 + 2*8 = 400.
                    float requirementWidth = singleRequirement
                        ? pillWidth
                        : Mathf.Min(180f, (pillWidth - 8f * (activeRequirementCount - 1)) / activeRequirementCount);
                    float totalWidth = activeRequirementCount * requirementWidth
                        + (activeRequirementCount - 1) * 8f;
                    cardTransform.anchorMin = cardTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    cardTransform.pivot = new Vector2(0.5f, 0.5f);
                    cardTransform.localScale = Vector3.one;
                    cardTransform.sizeDelta = new Vector2(requirementWidth, singleRequirement ? 84f : 92f);
                    if (singleRequirement && pillImage != null) QuestPagePolish.RoundImage(pillImage);
                    // The row is centred on the pill. With the numbers above, the x positions are
                    // -136, 0 and 136.
                    cardTransform.anchoredPosition = new Vector2(
                        -totalWidth * 0.5f + requirementWidth * 0.5f + i * (requirementWidth + 8f),
                        0f);
                    var sliderRect = (RectTransform)ui.slider.transform;
                    var sliderScale = QuestPagePolish.LayoutScale(cardTransform);
                    // The aspect comes from the card's layout scale, so the slider width is
                    // derived from its height.
                    float sliderAspect = sliderScale.y / sliderScale.x;
                    float sliderHeight = singleRequirement
                        ? 68f
                        : Mathf.Min(54f, (requirementWidth - 8f) / Mathf.Max(0.01f, sliderAspect));
                    float sliderWidth = sliderHeight * sliderAspect;
                    sliderRect.anchorMin = sliderRect.anchorMax = new Vector2(0.5f, singleRequirement ? 0.5f : 0.68f);
                    sliderRect.pivot = new Vector2(0.5f, 0.5f);
                    sliderRect.localScale = Vector3.one;
                    sliderRect.localRotation = Quaternion.identity;
                    sliderRect.anchoredPosition = singleRequirement
                        ? new Vector2(-requirementWidth * 0.5f + 8f + sliderWidth * 0.5f, 0f)
                        : Vector2.zero;
                    sliderRect.sizeDelta = new Vector2(sliderWidth, sliderHeight);
                    // Every slider image except the icon is stretched to fill the slider rect
                    // exactly.
                    foreach (var image in ui.slider.GetComponentsInChildren<Image>(true))
                    {
                        if (image == ui.icon) continue;
                        var imageRect = image.rectTransform;
                        imageRect.localScale = Vector3.one;
                        imageRect.localRotation = Quaternion.identity;
                        imageRect.anchorMin = Vector2.zero;
                        imageRect.anchorMax = Vector2.one;
                        imageRect.offsetMin = imageRect.offsetMax = Vector2.zero;
                        image.preserveAspect = false;
                    }
                    if (ui.icon != null)
                    {
                        var iconRect = ui.icon.rectTransform;
                        // The icon is reparented onto the slider, centred at 65% of the slider
                        // size, and drawn last so it sits on top.
                        iconRect.SetParent(sliderRect, false);
                        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                        iconRect.pivot = new Vector2(0.5f, 0.5f);
                        iconRect.localScale = Vector3.one;
                        iconRect.localRotation = Quaternion.identity;
                        iconRect.anchoredPosition = Vector2.zero;
                        iconRect.sizeDelta = new Vector2(sliderWidth, sliderHeight) * 0.65f;
                        iconRect.SetAsLastSibling();
                    }
                    if (ui.requirementLabel != null)
                    {
                        var labelRect = ui.requirementLabel.rectTransform;
                        // The label is reparented onto the card. For a single requirement it sits
                        // to the right of the slider in the remaining width less 28.
                        labelRect.SetParent(cardTransform, false);
                        labelRect.anchorMin = labelRect.anchorMax = new Vector2(0.5f, singleRequirement ? 0.5f : 0.24f);
                        labelRect.pivot = new Vector2(0.5f, 0.5f);
                        labelRect.localScale = Vector3.one;
                        labelRect.localRotation = Quaternion.identity;
                        float labelWidth = singleRequirement ? Mathf.Max(1f, requirementWidth - sliderWidth - 28f) : requirementWidth - 8f;
                        labelRect.anchoredPosition = singleRequirement
                            ? new Vector2(sliderWidth * 0.5f + 6f, 0f)
                            : Vector2.zero;
                        labelRect.sizeDelta = new Vector2(labelWidth, singleRequirement ? 56f : 38f);
                        ui.requirementLabel.textWrappingMode = TMPro.TextWrappingModes.Normal;
                        ui.requirementLabel.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                        ui.requirementLabel.enableAutoSizing = true;
                        ui.requirementLabel.fontSizeMin = singleRequirement ? 14f : 8f;
                        ui.requirementLabel.fontSizeMax = singleRequirement ? 22f : 14f;
                        var labelStyle = ui.requirementLabel;
                        // Clears only the bold flag and keeps any other font styles.
                        labelStyle.fontStyle &= ~TMPro.FontStyles.Bold;
                        ui.requirementLabel.alignment = TMPro.TextAlignmentOptions.Center;
                    }
                }
            }
            // The maximum is at least 1, so a zero requirement still gives the slider a non-empty
            // range.
            ui.slider.maxValue = Mathf.Max(1, req.requiredAmount);
            // An unfinished delivery quest with a delivery card shows that card's quantity instead
            // of the stored count.
            int shownAmount = questData.deliveryQuest
                && !questData.IsQuestComplete
                && req.deliveryCard != null
                    ? req.deliveryCard.quantity
                    : req.currentAmount;
            // Amounts above the target show as a full bar.
            ui.slider.value = Mathf.Clamp(shownAmount, 0, req.requiredAmount);
            if (ui.requirementLabel != null)
            {
                var label = ui.requirementLabel;
                string requirementName = QuestDescriptionPresentation.RequirementName(req);
                string progress = $"{Mathf.Min(shownAmount, req.requiredAmount)} of {req.requiredAmount}";
                string together = $"{requirementName}  {progress}";
                // The font is set to its maximum before measuring, so the fit test uses the
                // largest size.
                label.fontSize = label.fontSizeMax;
                float available = label.rectTransform.rect.width
                    - label.margin.x
                    - label.margin.z;
                // Only a single requirement may use one line, and only when the text's preferred
                // width fits inside the rect width minus the left and right margins. Otherwise the
                // name and progress go on two lines.
                bool fitsTogether = activeRequirementCount == 1
                    && label.GetPreferredValues(together, float.PositiveInfinity, float.PositiveInfinity).x <= available;
                label.text = fitsTogether
                    ? together
                    : $"{requirementName}\n{progress}";
                // The label is styled as complete when the quest is complete or the shown amount
                // reaches the target.
                QuestCompletionStyle.Apply(
                    ui.requirementLabel,
                    questData.IsQuestComplete || shownAmount >= req.requiredAmount);
            }
            if (ui.icon != null)
            {
                ui.icon.sprite = req.requireentBubble;
                // The icon is hidden when the requirement has no sprite.
                ui.icon.enabled = ui.icon.sprite != null;
                ui.icon.preserveAspect = true;
            }
        }
    }
}
