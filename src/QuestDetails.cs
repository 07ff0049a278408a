/*
 * Shows one quest on a details panel: its name, description, difficulty stars, photo, progress
 * bar, and a giver-specific portrait, sticker, tab icon and card colour. The giver is found by
 * matching text inside the quest's giver name. ShowDetails and SetQuest store the quest, fill two
 * different label sets, then call RefreshPresentation, and ClearDetails nulls the quest and blanks
 * everything. While enabled, the panel listens to QuestLog.onQuestChange, so any log change
 * restyles it and refreshes the progress bar. Giver checks run in the order fisherman, community,
 * clark, default, so a name that matches several takes the first.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestDetails : MonoBehaviour
{
    public TextMeshProUGUI QuestNameLabel;
    public TextMeshProUGUI QuestDescriptionLabel;
    public TextMeshProUGUI NPCNameLabel;
    public TextMeshProUGUI ProgressCountLabel;

    [Header("Difficulty Stars")]
    public Image[] stars;

    [Header("Star Sprites")]
    public Sprite filledStar;
    public Sprite emptyStar;
    public Image NPCCardImage;
    public Image giverCardBackground;
    public Sprite cecilPortrait, fishermanPortrait;
    public Image giverSticker;
    public Sprite cecilSticker;
    public Sprite captainSticker, communitySticker;
    public Sprite communityPortrait, clarkSticker;
    public Color cecilCardColor = new Color(0f, 0.688f, 1f);
    public Color fishermanCardColor = new Color(0.18f, 0.66f, 0.54f);
    public Color communityCardColor = new Color(0.58f, 0.78f, 0.90f);
    public Color clarkCardColor = new Color(0.58f, 0.39f, 0.23f);
    public static bool IsCommunityQuest(QuestSO quest) => HasGiver(quest, "community");
	public static bool IsClarkQuest(QuestSO quest) => HasGiver(quest, "clark");
	/// <summary>
	/// Case-insensitive substring match. A null or destroyed quest gives false, and a null giver
	/// name is treated as empty, so it matches nothing and falls to the default giver.
	/// </summary>
	static bool HasGiver(QuestSO quest, string name) => quest && (quest.QuestGiverName ?? "").IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// Precedence decides overlaps: a giver named "Community Captain" gets captainSticker because
    /// the fisherman test runs first.
    /// </summary>
    public Sprite GiverIcon(QuestSO quest) => IsFishermanQuest(quest) ? captainSticker : IsCommunityQuest(quest) ? communitySticker : IsClarkQuest(quest) ? clarkSticker : cecilSticker;
    /// <summary>
    /// Either "fisherman" or "captain" anywhere in the giver name counts.
    /// </summary>
    public static bool IsFishermanQuest(QuestSO quest) => quest && ((quest.QuestGiverName ?? "").IndexOf("fisherman", System.StringComparison.OrdinalIgnoreCase) >= 0 || (quest.QuestGiverName ?? "").IndexOf("captain", System.StringComparison.OrdinalIgnoreCase) >= 0);
    void RefreshPresentation()
    {
		QuestPagePolish.Apply(this);
		// With no quest this is false, so the name labels get the not-complete style.
		bool complete = currentQuest && currentQuest.IsQuestComplete;
		QuestCompletionStyle.Apply(QuestNameLabel, complete);
		// Both name labels are styled because ShowDetails fills one and SetQuest fills the other.
		QuestCompletionStyle.Apply(questNameText, complete);
		bool fisher = IsFishermanQuest(currentQuest);
		bool community = IsCommunityQuest(currentQuest);
        bool clark = IsClarkQuest(currentQuest);
		Sprite giverIcon = GiverIcon(currentQuest);
        if (NPCCardImage != null)
        {
            // Clark quests have no portrait field, so the card reuses the giver sticker sprite.
            NPCCardImage.sprite = fisher ? fishermanPortrait : community ? communityPortrait : clark ? giverIcon : cecilPortrait;
			// Displayed height includes the scale's magnitude, so a horizontally or vertically
			// flipped card still yields a positive size.
			float size = NPCCardImage.rectTransform.rect.height * Mathf.Abs(NPCCardImage.transform.localScale.y);
			QuestPagePolish.SquareIcon(NPCCardImage, size);
			// Taking Abs before applying the sign makes repeated refreshes idempotent: community
			// cards stay mirrored rather than toggling each call.
			Vector3 scale = NPCCardImage.transform.localScale; scale.x = Mathf.Abs(scale.x) * (community ? -1 : 1); NPCCardImage.transform.localScale = scale;
		}
        if (giverCardBackground != null) giverCardBackground.color = fisher ? fishermanCardColor : community ? communityCardColor : clark ? clarkCardColor : cecilCardColor;
		// Found by hierarchy path; if any name on the path changes, Find returns null and this
		// block is skipped.
		Image type = transform.Find("Quest Selected Tab/Quest Type Icon/Image (2)")?.GetComponent<Image>();
		if (type != null)
		{
			type.sprite = giverIcon;
			RectTransform tab = (RectTransform)type.transform.parent;
			// Square icon at 1.6 times the tab height, e.g. a 50-unit tab gives an 80-unit icon,
			// re-centred on its anchor.
			QuestPagePolish.SquareIcon(type, tab.rect.height * 1.6f);
			type.rectTransform.anchoredPosition = Vector2.zero;
		}
        if (giverSticker != null)
        {
            Sprite stickerSprite = giverIcon;
            giverSticker.sprite = stickerSprite;
			RectTransform rect = giverSticker.rectTransform;
			float size = rect.rect.height * Mathf.Abs(rect.localScale.y);
			Vector2 scale = QuestPagePolish.LayoutScale(rect.parent); rect.sizeDelta = Vector2.one * size;
			// Divides out the parent's layout stretch so the square looks square, e.g. parent
			// scale (2,1) gives x scale 0.5, keeping the existing flip signs.
			rect.localScale = new Vector3(Mathf.Sign(rect.localScale.x) * scale.y / scale.x, Mathf.Sign(rect.localScale.y), 1);
			rect.localRotation = Quaternion.identity;
            giverSticker.type = Image.Type.Simple;
            giverSticker.preserveAspect = true;
        }
    }
    void OnEnable()
	{
		// Subscribing here and unsubscribing in OnDisable keeps the static event from calling a
		// disabled or destroyed panel.
		QuestLog.onQuestChange += OnQuestChanged;
		RefreshPresentation();
    }

    void OnDisable() => QuestLog.onQuestChange -= OnQuestChanged;

	/// <summary>
	/// The list arguments are not used; the refresh reads currentQuest instead.
	/// </summary>
	void OnQuestChanged(System.Collections.Generic.List<QuestSO> active, System.Collections.Generic.List<QuestSO> completed)
	{
		RefreshPresentation();
		if (questProgressBarScript != null) questProgressBarScript.RefreshUI();
	}


    [Header("Extra References")]
    [SerializeField] private QuestProgressBar questProgressBarScript;

    public QuestSO CurrentQuest => currentQuest;

    public void ClearDetails()
    {
        currentQuest = null;
		GetComponent<QuestPinControl>()?.Refresh();
		RefreshPresentation();
		// Blanks both label sets, since either may have been filled.
		foreach (TextMeshProUGUI label in new[] { QuestNameLabel, QuestDescriptionLabel, NPCNameLabel, ProgressCountLabel, questNameText, questDescriptionText })
			if (label != null) label.text = "";

		// Skipped when the photo and portrait are the same Image, so the giver portrait set above
		// is not overwritten.
		if (questPhoto != null && questPhoto != NPCCardImage) questPhoto.sprite = defaultPhoto;
        foreach (var star in stars)
            if (star != null) star.gameObject.SetActive(false);
        if (questProgressBarScript != null) questProgressBarScript.SetQuest(null);
    }


    public void ShowDetails(QuestSO quest)
    {
        // A null quest leaves the previous quest showing; ClearDetails is the way to empty the
        // panel.
        if (quest == null) return;

        currentQuest = quest;
        QuestPinControl.Attach(this);
        QuestNameLabel.text = quest.questName;
		RefreshPresentation();
		QuestDescriptionLabel.text = QuestDescriptionPresentation.Format(quest);

		if (questPhoto != null && questPhoto != NPCCardImage && quest.questPhoto != null)
		{
			questPhoto.sprite = quest.questPhoto;
		}
		else if (questPhoto != null && questPhoto != NPCCardImage)
		{
			questPhoto.sprite = defaultPhoto;
		}

        for (int i = 0; i < stars.Length; i++)
        {
            stars[i].gameObject.SetActive(true);
            // Stars below the difficulty are filled, e.g. difficulty 2 with 5 stars gives 2 filled
            // and 3 empty; difficulty 0 leaves all empty.
            stars[i].sprite = i < quest.difficulty ? filledStar : emptyStar;
        }

        if (questProgressBarScript != null)
            questProgressBarScript.SetQuest(quest);

    }

    [Header("UI")]
    public TextMeshProUGUI questNameText;        // assign in Inspector
    public TextMeshProUGUI questDescriptionText; // assign in Inspector

    [Header("Quest Photo")]
    public Image questPhoto;            // big card image
    public Sprite defaultPhoto;         // optional fallback sprite

    private QuestSO currentQuest;


    /// <summary>
    /// Unlike ShowDetails, this accepts null (it stores it and returns without clearing text), and
    /// it does not touch stars or the progress bar.
    /// </summary>
    public void SetQuest(QuestSO quest)
    {
        currentQuest = quest;
        QuestPinControl.Attach(this);
        if (currentQuest == null) return;

        questNameText.text = currentQuest.questName;
		RefreshPresentation();
		questDescriptionText.text = QuestDescriptionPresentation.Format(currentQuest);
		if (questPhoto != null && questPhoto != NPCCardImage && currentQuest.questPhoto != null)
		{
			questPhoto.sprite = currentQuest.questPhoto;
		}
		else if (questPhoto != null && questPhoto != NPCCardImage)
		{
			questPhoto.sprite = defaultPhoto;
		}

    }


}
