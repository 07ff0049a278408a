/*
 * Fills one quest-list row: title with completion styling, coin reward, giver icon and background.
 * The highlight state is remembered so SetQuest picks the matching background when it rebinds the
 * row.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestLogEntry : MonoBehaviour
{
    [Header("UI References")]
    public TextMeshProUGUI questNameLabel;
    public TextMeshProUGUI questDescriptionLabel;
    public QuestSO questData;

    [Header("Quest Icon")]
    public Image questIcon;
    public Sprite defaultIcon;
    public Image rowBackground;
	private bool highlighted;

	public void SetHighlighted(bool selected)
	{
		highlighted = selected;
		if (rowBackground != null)
			rowBackground.sprite = selected ? PauseNoteStyle.SelectedQuestMarkerSprite : PauseNoteStyle.MarkerCellSprite;
		if (rowBackground != null) rowBackground.color = selected ? new Color(0.82f, 0.59f, .25f, .85f) : new Color(.35f, .25f, .17f, .12f);
	}

    public void SetQuest(QuestSO quest)
    {
        questData = quest;
		if (rowBackground != null)
		{
			rowBackground.sprite = highlighted ? PauseNoteStyle.SelectedQuestMarkerSprite : PauseNoteStyle.MarkerCellSprite;
			rowBackground.type = Image.Type.Simple;
			rowBackground.preserveAspect = false;
		}

        if (questNameLabel != null)
		{
			questNameLabel.text = QuestStagePresentation.Title(quest);
			QuestCompletionStyle.Apply(questNameLabel, quest.IsQuestComplete);
		}

        if (questDescriptionLabel != null)
            questDescriptionLabel.text = "+" + quest.coinCount;

        if (questIcon != null)
        {
			// Borrows giver-icon selection from any QuestDetails in the scene, inactive included,
			// and falls back to defaultIcon when none exists.
			QuestDetails details = FindAnyObjectByType<QuestDetails>(FindObjectsInactive.Include);
			questIcon.sprite = details != null ? details.GiverIcon(quest) : defaultIcon;
			bool fisherman = QuestDetails.IsFishermanQuest(quest);
			// Fisherman icons are 48 units square and tilted -35 degrees; others are 44 and
			// upright.
			QuestPagePolish.SquareIcon(questIcon, fisherman ? 48 : 44);
			questIcon.rectTransform.anchoredPosition = Vector2.zero;
			questIcon.rectTransform.localRotation = Quaternion.Euler(0, 0, fisherman ? -35 : 0);
			if (questIcon.transform.parent is RectTransform icon)
			{
				// The icon's parent is pinned to the row's left middle, 20 units in.
				icon.anchorMin = icon.anchorMax = new Vector2(0, 0.5f);
				icon.pivot = new Vector2(.5f, .5f);
				icon.anchoredPosition = new Vector2(20, 0);
			}
        }
    }
}
