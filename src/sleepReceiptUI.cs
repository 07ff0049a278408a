/*
 * Builds a daily recap receipt inside a scroll view created at runtime. Each time the object is
 * enabled, Populate wraps contentParent in a masked viewport, fits that viewport to a "Receipt
 * Card" image when one is the parent, then removes old rows. It adds sections for today's
 * activity, achievements, completed quests and a coin total, drawn from singleton sources, and
 * also sets the forecast sprite and the day label. EnsureScrollView must run first because it
 * creates recapScroll and replaces contentParent, which all later row building uses. Update then
 * scrolls the list down and up, pausing at each end and after mouse input.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;

public class sleepReceiptUI : MonoBehaviour
{
    [Header("UI Setup")]
    public GameObject achievementCellPrefab;
    public GameObject questCellPrefab;
    public Transform contentParent;
    public TextMeshProUGUI dayCountLbl;

    [Header("Forecast UI")]
    public UnityEngine.UI.Image forecastImage;
    public Sprite forecastClearSprite;
    public Sprite forecastRainSprite;

    
    /// <summary>
    /// Set on enable and cleared on disable, so each enabling rebuilds the receipt once; Update
    /// also skips auto-scrolling while it is false.
    /// </summary>
    private bool hasPopulated = false;
    
    void OnEnable()
    {
        
        if (!hasPopulated)
        {
            Populate();
            hasPopulated = true;
        }
    }

    void OnDisable()
    {
        
        hasPopulated = false;
    }

    public void Populate()
    {
        // EnsureScrollView must come first: ConfigureReceiptBounds reads recapScroll, and the wipe
        // below acts on the contentParent that EnsureScrollView swaps in.
        EnsureScrollView();
        ConfigureReceiptBounds();

        // 1. Wipe existing UI lists
        foreach (Transform child in contentParent)
        {
            // Destroy is deferred to the end of the frame. Deactivating first keeps old rows out
            // of the layout rebuild and out of the active-only DailyReceiptRow lookup further
            // down.
            child.gameObject.SetActive(false);
            Destroy(child.gameObject); 
        }

        // 2. Fetch the data
        var todaysAchievements = AchievementManager.Instance != null ? AchievementManager.Instance.GetTodaysAchievements() : new System.Collections.Generic.List<AchievementData>();
        var todaysQuests = QuestLog.Instance != null ? QuestLog.Instance.GetTodaysQuests() : new System.Collections.Generic.List<QuestSO>();

        var dailyActivity = DailyActivityRecap.Read();
        // Sorts entries by label, ignoring case, so activity rows appear alphabetically.
        dailyActivity.entries.Sort((a, b) => string.Compare(a.label, b.label, System.StringComparison.OrdinalIgnoreCase));
        int totalCoins = 0;
        Transform activitySection = null;
        foreach (var entry in dailyActivity.entries)
        {
            // The "coins" entry feeds the day total instead of becoming a row.
            if (entry.key == "coins") { totalCoins = entry.count; continue; }
            // The section is created only on the first non-coin entry, so a day with only coins
            // has no activity section.
            if (activitySection == null) activitySection = AddSection("Today's activity");
            // "N0" formats with group separators and no decimals, for example 12345 becomes
            // "12,345" in an English culture.
            AddRow(entry.label, entry.count.ToString("N0"), parent: activitySection);
        }

        Transform achievementSection = todaysAchievements.Count > 0 ? AddSection("Achievements") : null;
        foreach (var achieve in todaysAchievements)
        {
            AddRow(achieve.achievementName, "Earned", parent: achievementSection);
        }

        UpdateForecastIcon();
        // Day Counter Logic
        if (dayCountLbl != null && lightingManager.Instance != null)
        {
            dayCountLbl.text = $"DAY {lightingManager.Instance.GetCurrentDay()}";
        }

        Transform questSection = todaysQuests.Count > 0 ? AddSection("Completed quests") : null;
        foreach (var quest in todaysQuests)
        {
            AddRow(quest.questName, "Complete", completed: true, parent: questSection);
        }
        // Only a day with no activity, achievements or quests gets the placeholder row.
        if (activitySection == null && todaysAchievements.Count == 0 && todaysQuests.Count == 0)
            AddRow("A quiet day. Your next adventures will appear here.", parent: AddSection("Today's activity"));

        Transform totalSection = AddSection("Day total");
        AddRow("Total coins collected today", totalCoins.ToString("N0"), emphasized: true, parent: totalSection);
        // Renames the "-RECAP-" heading found under the scroll view's parent.
        foreach (TMP_Text label in recapScroll.transform.parent.GetComponentsInChildren<TMP_Text>(true))
            if (label.text == "-RECAP-") label.text = "DAILY INVOICE";

        // Rebuild layout immediately so prefabs have widths before anchors resolve.
        Canvas.ForceUpdateCanvases();
        // Rows refresh after the canvas update so they read real widths, and the content is
        // rebuilt afterwards to take their new sizes.
        foreach (DailyReceiptRow row in contentParent.GetComponentsInChildren<DailyReceiptRow>())
            row.RefreshLayout();
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)contentParent);
        // A normalized position of 1 is the top. Auto-scroll then moves downward after a 3-second
        // pause.
        recapScroll.verticalNormalizedPosition = 1f;
        scrollDirection = -1;
        scrollPauseUntil = Time.unscaledTime + 3f;
    }

    /// <summary>
    /// Created once by EnsureScrollView; being non-null makes later calls return early.
    /// </summary>
    UnityEngine.UI.ScrollRect recapScroll;
    float scrollPauseUntil;

    void EnsureScrollView()
    {
        if (recapScroll != null) return;

        RectTransform content = (RectTransform)contentParent;
        var oldLayout = content.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
        // The original layout group is disabled so it does not reposition the new viewport.
        if (oldLayout != null) oldLayout.enabled = false;

        RectTransform viewport = new GameObject("Recap Viewport", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Mask)).GetComponent<RectTransform>();
        viewport.SetParent(content, false);
        // Insets the viewport 6% from each side horizontally and 5% vertically.
        viewport.anchorMin = new Vector2(0.06f, 0.05f); viewport.anchorMax = new Vector2(0.94f, 0.95f);
        viewport.offsetMin = viewport.offsetMax = Vector2.zero;
        viewport.GetComponent<UnityEngine.UI.Mask>().showMaskGraphic = false;

        RectTransform viewportContent = new GameObject("Daily Activities", typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup), typeof(UnityEngine.UI.ContentSizeFitter)).GetComponent<RectTransform>();
        viewportContent.SetParent(viewport, false);
        // Anchored to the top edge with a top pivot, so the ContentSizeFitter grows the content's
        // height downward.
        viewportContent.anchorMin = new Vector2(0, 1); viewportContent.anchorMax = Vector2.one; viewportContent.pivot = new Vector2(0.5f, 1);
        viewportContent.sizeDelta = Vector2.zero;
        var layout = viewportContent.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
        layout.spacing = 18; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
        viewportContent.GetComponent<UnityEngine.UI.ContentSizeFitter>().verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;

        recapScroll = content.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
        recapScroll.viewport = viewport; recapScroll.content = viewportContent;
        recapScroll.horizontal = false; recapScroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
        recapScroll.inertia = false; recapScroll.scrollSensitivity = 45;
        // From here on, sections and rows go into the generated content object.
        contentParent = viewportContent;
    }

    /// <summary>
    /// Row height passed to each row: 128 by default, 64 once a receipt card is found.
    /// </summary>
    float receiptItemHeight = 128f;

    void ConfigureReceiptBounds()
    {
        // The scroll rect lives on the original content object, which the receipt image should
        // parent.
        RectTransform viewport = (RectTransform)recapScroll.transform;
        UnityEngine.UI.Image paper = viewport.parent != null ? viewport.parent.GetComponent<UnityEngine.UI.Image>() : null;
        if (paper == null || paper.name != "Receipt Card") return;

        Rect panel = paper.rectTransform.rect;
        // The inverse of the content's local transform maps points in the paper's space into the
        // content's space, where the viewport is positioned.
        Matrix4x4 papertoLocal = Matrix4x4.TRS(viewport.localPosition, viewport.localRotation, viewport.localScale).inverse;
        // The corners sit at 12.27% of the width and 88% of the height, and at 94% and 14%. For a
        // 1000×1000 panel centred at the origin, with identity content, topLeft is (-377.3, 380),
        // bottomRight is (440, -360), and the size is 817.3×740.
        Vector3 topLeft = papertoLocal.MultiplyPoint3x4(new Vector3(panel.xMin + panel.width * 0.12273437f, panel.yMin + panel.height * 0.88f, 0f));
        Vector3 bottomRight = papertoLocal.MultiplyPoint3x4(new Vector3(panel.xMin + panel.width * 0.94f, panel.yMin + panel.height * 0.14f, 0f));
        RectTransform receiptViewport = recapScroll.viewport;
        // With centred anchors, sizeDelta is the full size, and the top-left pivot puts that
        // corner at topLeft.
        receiptViewport.anchorMin = receiptViewport.anchorMax = new Vector2(.5f, .5f);
        receiptViewport.pivot = new Vector2(0, 1); receiptViewport.localPosition = topLeft;
        receiptViewport.sizeDelta = new Vector2(bottomRight.x - topLeft.x, topLeft.y - bottomRight.y);
        receiptItemHeight = 64f;
        contentParent.GetComponent<UnityEngine.UI.VerticalLayoutGroup>().spacing = 18f;
    }

    Transform AddSection(string title)
    {
        // A section is a vertical group holding a title and a tinted container; the container is
        // returned so rows go inside it.
        var group = new GameObject(title, typeof(RectTransform), typeof(UnityEngine.UI.VerticalLayoutGroup));
        group.transform.SetParent(contentParent, false);
        var layout = group.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
        layout.spacing = 10;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var headerObj = new GameObject("Section title", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(UnityEngine.UI.LayoutElement));
        headerObj.transform.SetParent(group.transform, false);
        var header = headerObj.GetComponent<TextMeshProUGUI>();
        // Borrows the font from the achievement prefab's first text, or else from the day label.
        var source = achievementCellPrefab != null ? achievementCellPrefab.GetComponentInChildren<TMP_Text>(true) : dayCountLbl;
        if (source != null) header.font = source.font;
        header.text = title.ToUpperInvariant(); header.fontSize = 56; header.fontStyle = FontStyles.Bold;
        header.color = new Color(.43f, .29f, .18f); header.raycastTarget = false;
        header.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight = 72;

        var contentObj = new GameObject("Content container", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.VerticalLayoutGroup));
        contentObj.transform.SetParent(group.transform, false);
        var background = contentObj.GetComponent<UnityEngine.UI.Image>();
        // Loads the sprite from a Resources folder and draws it sliced, so its borders keep their
        // size when the box stretches.
        background.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill"); background.type = UnityEngine.UI.Image.Type.Sliced;
        background.color = new Color(.68f, .55f, .36f, .18f); background.raycastTarget = false;
        var itemLayout = contentObj.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
        itemLayout.padding = new RectOffset(24, 24, 16, 16); itemLayout.spacing = 8;
        itemLayout.childControlWidth = itemLayout.childControlHeight = true; itemLayout.childForceExpandWidth = true; itemLayout.childForceExpandHeight = false;
        return contentObj.transform;
    }

    void AddRow(string label, string value = "", bool completed = false, Transform parent = null, bool emphasized = false)
    {
        // Rows are new objects built by DailyReceiptRow.Configure; achievementCellPrefab only
        // supplies a text style source.
        var cell = new GameObject("Activity", typeof(RectTransform), typeof(DailyReceiptRow));
        // A null parent puts the row directly in contentParent.
        cell.transform.SetParent(parent != null ? parent : contentParent, false);
        TMP_Text source = achievementCellPrefab != null ? achievementCellPrefab.GetComponentInChildren<TMP_Text>(true) : null;
        cell.GetComponent<DailyReceiptRow>().Configure(label, value, source, receiptItemHeight, completed, emphasized);
    }
    void Update()
    {
        if (recapScroll == null || !hasPopulated) return; // only once the recap is
                                                          // actually populated
        var mouse = UnityEngine.InputSystem.Mouse.current;
        // Pressing the left button or turning the wheel pauses auto-scroll for 4 seconds.
        if (mouse != null && (mouse.leftButton.isPressed || Mathf.Abs(mouse.scroll.ReadValue().y) > .01f))
            scrollPauseUntil = Time.unscaledTime + 4f;

        // Overflow is how many pixels the content exceeds the viewport; when it fits, no scrolling
        // happens.
        float overflow = recapScroll.content.rect.height - recapScroll.viewport.rect.height;
        if (overflow <= 0 || Time.unscaledTime < scrollPauseUntil) return;
        // Moves 24 pixels per second, converted to a normalized step. With 480 pixels of overflow
        // at 60 fps, each frame moves about 0.00083, so one pass takes 20 seconds.
        float next = Mathf.Clamp01(recapScroll.verticalNormalizedPosition + scrollDirection * 24f * Time.unscaledDeltaTime / overflow);
        recapScroll.verticalNormalizedPosition = next;
        // Reaching either end reverses the direction and pauses for 3 seconds.
        if (next <= 0 || next >= 1) { scrollDirection = -scrollDirection; scrollPauseUntil = Time.unscaledTime + 3f; }
    }
    /// <summary>
    /// -1 lowers the normalized position, which scrolls toward the bottom.
    /// </summary>
    int scrollDirection = -1;

    // --- FORECAST LOGIC ---
    private void UpdateForecastIcon()
    {
        // Without the image or the weather singleton, the current sprite is left as it is.
        if (forecastImage == null || WeatherLogic.Instance == null) return;

        WeatherLogic.WeatherType nextWeather = WeatherLogic.Instance.GetUpcomingForecast();

        // A rain forecast shows the rain sprite; every other forecast shows the clear sprite.
        if (WeatherLogic.Instance.IsRainForecast(nextWeather))
        {
            forecastImage.sprite = forecastRainSprite;
        }
        else
        {
            forecastImage.sprite = forecastClearSprite;
        }
    }
}
