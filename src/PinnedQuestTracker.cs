/*
 * Shows a HUD card for the quest of the first pinned objective, taking its parent and width from
 * the tutorial checklist panel the first time Refresh builds it. Refresh fills the objective list
 * from QuestPins and sets the title. Unless the card is collapsed, it adds one line per objective
 * with finished ones struck through, then sizes the card with QuestHudLayout. While the card is
 * visible, Update watches for J and opens a CecilQuestOptions component on this object for the
 * shown quest when CecilQuestSkip allows it.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// HUD card for the quest pinned in the field guide: its title and objective counts, placed
/// beside the tutorial checklist. While collapsed only the title shows. J opens Cecil's options
/// for a quest the player may skip.
/// </summary>
public sealed class PinnedQuestTracker : MonoBehaviour
{
    RectTransform card;
    TMP_Text title, body;
    QuestSO shown;
    readonly List<QuestPins.Objective> objectives = new List<QuestPins.Objective>();

    /// <summary>Shows the pinned quest; false (and hidden) when nothing is pinned.</summary>
    public bool Refresh(TutorialCollectionChecklist checklist)
    {
        // Without a QuestManager, null is passed as the quest list.
        QuestPins.FillObjectives(QuestManager.Instance != null ? QuestManager.Instance.activeQuests : null, objectives);
        // Hides the card when there is nothing pinned or no checklist panel to place it beside.
        if (objectives.Count == 0 || checklist == null || checklist.panel == null) { Hide(); return false; }
        if (card == null) Build(checklist);
        // Only the first objective's quest supplies the title and the quest used for skipping.
        shown = objectives[0].quest;
        title.text = QuestStagePresentation.Title(shown);
        var lines = new StringBuilder();
        if (!QuestPins.IsCollapsed)
            foreach (QuestPins.Objective objective in objectives)
                lines.Append(objective.Current >= objective.requirement.requiredAmount ? "<s>" + objective.Name + "</s>" : objective.Name)
                    .Append("  ").Append(objective.Current).Append('/').Append(objective.requirement.requiredAmount).Append('\n');
        // TrimEnd removes the newline left after the last objective.
        body.text = lines.ToString().TrimEnd('\n');
        card.gameObject.SetActive(true);
        // Example: three objectives give 52 + 3 × 34 = 154; collapsed, the height is 52.
        QuestHudLayout.Fit(card, null, 52f + (QuestPins.IsCollapsed ? 0 : objectives.Count) * 34f, false);
        return true;
    }

    public void HideForRecipeNotice() => Hide();

    /// <summary>Collapses the card at once, leaving only the title.</summary>
    public void CollapseDirect()
    {
        // Does nothing if the card is already collapsed. The body is cleared only when
        // ToggleCollapsed reports success.
        if (!QuestPins.IsCollapsed && QuestPins.ToggleCollapsed() && body != null) body.text = string.Empty;
    }

    void Hide()
    {
        shown = null;
        if (card != null) card.gameObject.SetActive(false);
    }

    void Update()
    {
        if (card == null || !card.gameObject.activeInHierarchy || CecilQuestOptions.IsOpen
            || Keyboard.current == null || !Keyboard.current.jKey.wasPressedThisFrame || !CecilQuestSkip.CanSkip(shown)) return;
        // Reuses the CecilQuestOptions component if one is already present, so repeated presses do
        // not stack components.
        var options = TryGetComponent(out CecilQuestOptions existing) ? existing : gameObject.AddComponent<CecilQuestOptions>();
        options.Show(this, shown, card, title.font);
    }

    void Build(TutorialCollectionChecklist checklist)
    {
        var template = (RectTransform)checklist.panel.transform;
        card = new GameObject("Pinned Quest Tracker", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        card.SetParent(template.parent, false);
        // Anchored and pivoted at the top-right corner of the checklist panel's parent.
        card.anchorMin = card.anchorMax = card.pivot = Vector2.one;
        // Copies the panel's width, or falls back to 320 when the panel's rect has no width yet.
        card.sizeDelta = new Vector2(template.rect.width > 0f ? template.rect.width : 320f, 52f);
        card.GetComponent<Image>().color = new Color(0.96f, 0.91f, 0.8f, 0.94f);
        title = Label(card, "Title", 24f, 0f);
        title.fontStyle = FontStyles.Bold;
        // The body starts 44 units lower than the title, below the title line.
        body = Label(card, "Objectives", 20f, 44f);
        if (checklist.heading != null) title.font = body.font = checklist.heading.font;
    }

    static TMP_Text Label(RectTransform parent, string name, float size, float top)
    {
        var text = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        var rect = text.rectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(16f, 8f);
        // The top inset is 8 plus top, which pushes the label down by that amount inside the card.
        rect.offsetMax = new Vector2(-16f, -8f - top);
        text.fontSize = size;
        text.color = new Color(0.27f, 0.16f, 0.08f);
        text.raycastTarget = false;
        return text;
    }
}
