/*
 * Builds and runs a recipe index and a card reference sheet inside the guidebook's Recipes spread.
 * Prepare builds the UI through Build on first use, fills the card list from CardManager while it
 * is empty and indexes breakable gathering sources, then refilters and shows a card. Filter
 * rebuilds the filtered list and a pool of reusable row buttons. Highlight restyles tabs, back
 * button, search and rows from the shared focus fields indexFocus, focused, focusedTab and
 * category. ShowCard fills the sheet from DescribeReceipt's rich-text receipt, trims it, fits it
 * with FitReceipt and draws boxes behind sections, while the card art swaps through a DOTween
 * fade. Prepare must run before the public navigation methods, which return early while search is
 * null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public sealed class GuidebookRecipeBrowser : MonoBehaviour
{
    /// <summary>
    /// Ink is the default text and outline colour; its RGB is reused at lower alpha for
    /// placeholders, underlines and leader dots.
    /// </summary>
    private static readonly Color Ink = new Color32(112, 78, 51, 255);
    /// <summary>
    /// Tan fills the back button and, at low alpha, tints the focused search field and the item
    /// details box.
    /// </summary>
    private static readonly Color Tan = new Color32(185, 164, 128, 255);
    /// <summary>
    /// Every indexed card, deduplicated by idNumber and sorted again on each Prepare with
    /// discovered cards first.
    /// </summary>
    private readonly List<CardID> cards = new();
    /// <summary>
    /// Pooled row buttons. Filter adds to the pool but never removes from it; surplus rows are only
    /// deactivated.
    /// </summary>
    private readonly List<Button> rows = new();
    /// <summary>
    /// The cards that pass both the category and search filters. The focused index and the row
    /// click handlers index into this list.
    /// </summary>
    private readonly List<CardID> filtered = new();
    /// <summary>
    /// Maps a card to the names of the breakables whose break effects can drop it; the HashSet
    /// collapses repeated names.
    /// </summary>
    private readonly Dictionary<CardID, HashSet<string>> gatheringSources = new();
    private readonly List<Image> categoryTabs = new();
    /// <summary>
    /// The index region that pad or keyboard input currently targets; Highlight reads it to draw
    /// focus.
    /// </summary>
    private IndexFocus indexFocus = IndexFocus.Rows;
    private FieldGuideNav guide;
    private TMP_FontAsset font;
    private Sprite pill;
    private TMP_InputField search;
    private TMP_Text count;
    private TMP_Text details;
    private TMP_Text referenceTitle;
    private TMP_Text referenceDescription;
    private TMP_Text referenceRecipeStatus;
    private ScrollRect indexScroll;
    private ScrollRect detailScroll;
    private RectTransform content;
    private RectTransform referenceSheet;
    private RectTransform referenceContent;
    private Image referenceCard;
    private Image referenceCardIcon;
    private Image itemDetailsContainer;
    private Image ingredientContainer;
    /// <summary>
    /// Set when the details text had no visible glyphs to measure, so LateUpdate keeps retrying the
    /// section boxes.
    /// </summary>
    private bool receiptContainersPending;
    private CanvasGroup referenceGroup;
    /// <summary>
    /// Resting anchored position of the card art; the swap animation slides away from it and back
    /// to it.
    /// </summary>
    private Vector2 referenceCardRest;
    /// <summary>
    /// The running card swap sequence, or null. ShowCard reads it so it does not restart a swap to
    /// the same card.
    /// </summary>
    private Sequence referenceTransition;
    /// <summary>
    /// The card last passed to ShowCard. It survives refilters and is shown again on the next
    /// Prepare.
    /// </summary>
    private CardID selected;
    /// <summary>
    /// Index into filtered of the highlighted row; Filter clamps it into range.
    /// </summary>
    private int focused;
    /// <summary>
    /// Rows are 40 units tall and placed every 48 units, which leaves the same 8-unit gap as the
    /// layout group's spacing.
    /// </summary>
    private const float RowHeight = 40f;
    private const float RowStride = 48f;
    private IndexCategory category;
    /// <summary>
    /// The tab under the cursor while focus is on the tabs. It can differ from category until
    /// SelectFocused applies it.
    /// </summary>
    private int focusedTab;
    private Button backButton;
    private TMP_Text indexHeading;
    private RectTransform headingUnderline;
    /// <summary>
    /// The heading underline is fitted in LateUpdate, and only once the heading is active in the
    /// hierarchy.
    /// </summary>
    private bool headingFitPending;
    private RectTransform referenceNumberLock;
    private enum IndexCategory { All, Crafting, Cooking }
    private enum IndexFocus { Search, Categories, Rows, Back }

    public int CardCount => cards.Count;
    public int FilteredCount => filtered.Count;
    /// <summary>
    /// Returns an empty string until Build has created the details label.
    /// </summary>
    public string DetailText => details != null ? details.text : "";

    /// <summary>
    /// Called each time the recipe page opens. It builds the UI on first use and loads cards only
    /// while the list is empty. It then re-sorts the list, returns focus to the rows, reapplies the
    /// current search text and shows the previous selection or the first card.
    /// </summary>
    public void Prepare(FieldGuideNav owner)
    {
        guide = owner;
        if (search == null) Build();
        if (cards.Count == 0)
        {
            // Inactive objects are included, so a disabled CardManager is still found. With no
            // manager the list stays empty and the next Prepare tries again.
            CardManager manager = FindFirstObjectByType<CardManager>(FindObjectsInactive.Include);
            List<CardID> indexCards = manager != null ? manager.AllCardsPack : new List<CardID>();
            // Merges AllCardsPack with cardIDs, keeps demo cards other than idNumber 133, and
            // groups by idNumber keeping the first occurrence, so a card listed in both sources
            // appears once.
            cards.AddRange((indexCards.Concat(manager != null && manager.cardIDs != null ? manager.cardIDs : System.Array.Empty<CardID>()))
                .Where(c => BoatShopCatalog.IsDemoCard(c) && c.idNumber != 133)
                .GroupBy(c => c.idNumber).Select(group => group.First()));
            // Gathering sources are indexed only alongside the first load that produces cards.
            IndexGatheringSources();
        }
        // Discovered cards sort before undiscovered ones, and by ascending idNumber within each
        // group. For example, discovered #5 comes before undiscovered #2, and undiscovered #2
        // comes before undiscovered #9.
        cards.Sort((a, b) => a.IsDiscovered == b.IsDiscovered ? a.idNumber.CompareTo(b.idNumber) : b.IsDiscovered.CompareTo(a.IsDiscovered));
        // IndexOf gives -1 when the card is absent and Max lifts that to 0; Filter then clamps the
        // index into the filtered range.
        if (selected != null) focused = Mathf.Max(0, cards.IndexOf(selected));
        indexFocus = IndexFocus.Rows;
        focusedTab = (int)category;
        // Refiltering with the existing query keeps the search across reopens and rewrites the
        // rows in the new sort order.
        Filter(search.text);
        // The else branch shows the same card again, which ShowCard treats as unchanged and
        // applies without animation.
        if (selected == null && cards.Count > 0) ShowCard(cards[0]);
        else if (selected != null) ShowCard(selected);
    }

    /// <summary>
    /// Creates a fresh container in place of a page side's "Section information" text. The
    /// container takes that text's font, parent, scale, position and rotation, may be recentred on
    /// the page line sprite, and the text is then hidden. First throws if the side has no text by
    /// that name.
    /// </summary>
    private RectTransform Host(Transform side)
    {
        TMP_Text source = side.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Section information");
        font = source.font;
        Transform old = source.transform.parent.Find("Recipe browser");
        // A container left by an earlier build is hidden at once and then destroyed, deferred in
        // play mode and immediately in the editor, so each side keeps a single Recipe browser.
        if (old != null) { old.gameObject.SetActive(false); if (Application.isPlaying) Destroy(old.gameObject); else DestroyImmediate(old.gameObject); }
        RectTransform host = Rect("Recipe browser", source.transform.parent, new Vector2(330f, 570f));
        host.localScale = source.transform.localScale;
        host.localPosition = source.transform.localPosition;
        host.localRotation = source.transform.localRotation;
        SpriteRenderer page = side.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(renderer => renderer.name == "Page Line Detailing");
        if (page != null)
        {
            // The page sprite's bounds centre is passed through the matrix from
            // QuestPagePolish.RelativeLayout and becomes the host's x and y; the host keeps its
            // own z.
            Vector3 offset = QuestPagePolish.RelativeLayout(page.transform, host.parent).MultiplyPoint3x4(page.sprite != null ? page.sprite.bounds.center : Vector3.zero);
            host.localPosition = new Vector3(offset.x, offset.y, host.localPosition.z);
        }
        // The original text is only deactivated; the lookup above includes inactive children, so
        // it can still be found.
        source.gameObject.SetActive(false);
        return host;
    }

    /// <summary>
    /// Runs from the first Prepare and needs guide to be set. It builds the index page on the left
    /// host and the reference sheet on the right host. Sprites are copied from pause menu, quest
    /// and card vault visuals when they can be found, and each borrowed piece is skipped when they
    /// cannot.
    /// </summary>
    private void Build()
    {
        // pill is reused for tabs, the back button, lock pieces and section boxes; Resources.Load
        // returns null if no such asset exists.
        pill = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        GuidebookSpreadBook spreads = guide.GetComponent<GuidebookSpreadBook>();
        GuidebookSpreadBook.Spread recipes = spreads.Find(GuidebookSection.Recipes);
        RectTransform index = Host(recipes.left);
        RectTransform detail = Host(recipes.right);
        // Both hosts are resized here because Host creates them at 330 by 570.
        detail.sizeDelta = new Vector2(430f, 700f);
        referenceSheet = Rect("Reference sheet", detail, new Vector2(398f, 660f));
        CardenPauseMenu pause = FindAnyObjectByType<CardenPauseMenu>(FindObjectsInactive.Include);
        // The sheet borrows the pause menu's paper Image; without one, the sheet gets no
        // background image.
        Image paper = pause != null && pause.presentation != null && pause.presentation.menuContent != null ? pause.presentation.menuContent.parent.GetComponent<Image>() : null;
        if (paper != null && paper.sprite != null)
        {
            Image copy = referenceSheet.gameObject.AddComponent<Image>();
            copy.sprite = paper.sprite; copy.type = paper.type; copy.color = paper.color; copy.raycastTarget = false;
            PauseNoteStyle.ApplyPaper(copy, 580f);
        }
        // Title, description, status, details and card art go under this same-sized child, while
        // tape and clip are added directly to the sheet.
        referenceContent = Rect("Reference content", referenceSheet, referenceSheet.sizeDelta);
        index.sizeDelta = new Vector2(430f, 700f);
        TextMeshProUGUI heading = Label("Index heading", index, "ALL RECIPES", new Vector2(380f, 64f), new Vector2(0f, 309f), 42f);
        heading.alignment = TextAlignmentOptions.MidlineLeft;
        heading.fontStyle = FontStyles.Bold;
        // Tilts the heading 4.5 degrees counter-clockwise.
        heading.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 4.5f);
        Image underline = Rect("Underline", heading.transform, new Vector2(224f, 4f), new Vector2(-78f, -18f)).gameObject.AddComponent<Image>();
        // The underline copies the sprite and colour of the Quests heading's underline. If that
        // heading is not found, the underline has no sprite and uses Ink at half alpha.
        TMP_Text quests = guide.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.text == "QUESTS" && t.transform.Find("Underline") != null);
        Image questUnderline = quests != null ? quests.transform.Find("Underline").GetComponent<Image>() : null;
        underline.sprite = questUnderline != null ? questUnderline.sprite : null;
        underline.color = questUnderline != null ? questUnderline.color : new Color(Ink.r, Ink.g, Ink.b, .5f);
        underline.raycastTarget = false;
        indexHeading = heading; headingUnderline = underline.rectTransform;
        headingFitPending = true;

        RectTransform searchRect = Rect("Search cards", index, new Vector2(-40f, 44f));
        // With anchors stretched across the top and a width delta of -40, the field is inset 20
        // units on each side and hangs 98 units below the top edge.
        searchRect.anchorMin = new Vector2(0f, 1f); searchRect.anchorMax = new Vector2(1f, 1f); searchRect.pivot = new Vector2(0.5f, 1f); searchRect.anchoredPosition = new Vector2(0f, -98f);
        Image searchCell = searchRect.gameObject.AddComponent<Image>();
        // The cell stays transparent until Highlight tints it for search focus.
        searchCell.sprite = PauseNoteStyle.MarkerCellSprite; searchCell.color = Color.clear;
        Image searchUnderline = Rect("Search underline", searchRect, new Vector2(370f, 3f), new Vector2(0f, -22f)).gameObject.AddComponent<Image>();
        searchUnderline.sprite = PauseNoteStyle.SelectedQuestMarkerSprite;
        searchUnderline.color = new Color(Ink.r, Ink.g, Ink.b, .45f); searchUnderline.raycastTarget = false;
        search = searchRect.gameObject.AddComponent<TMP_InputField>();
        TextMeshProUGUI text = Label("Search text", searchRect, "", new Vector2(278f, RowStride), Vector2.zero, 24f);
        // Rich text is off for typed text, so tags typed into the search show literally.
        text.richText = false;
        TextMeshProUGUI placeholder = Label("Search placeholder", searchRect, "Search cards…", new Vector2(278f, RowStride), Vector2.zero, 24f);
        foreach (TextMeshProUGUI label in new[] { text, placeholder })
        {
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(5f, 7f); label.rectTransform.offsetMax = new Vector2(-5f, -7f);
        }
        placeholder.color = new Color(Ink.r, Ink.g, Ink.b, .65f);
        search.textViewport = text.rectTransform;
        search.textComponent = text;
        search.placeholder = placeholder;
        search.characterLimit = 64;
        search.lineType = TMP_InputField.LineType.SingleLine;
        // Every edit refilters the rows immediately.
        search.onValueChanged.AddListener(Filter);
        // Submitting closes the field and moves focus to the tabs; the navigation methods ignore
        // input while the field is focused.
        search.onSubmit.AddListener(_ => { search.DeactivateInputField(); indexFocus = IndexFocus.Categories; Highlight(); });

        // Tabs are added in enum order, so categoryTabs[i] matches the category with value i.
        // Their x positions are -130, 0 and 130 for All, Crafting and Cooking.
        foreach (IndexCategory item in System.Enum.GetValues(typeof(IndexCategory)))
        {
            RectTransform tab = Rect(item + " filter", index, new Vector2(118f, 38f), new Vector2(-130f + (int)item * 130f, 177f));
            Image tabImage = tab.gameObject.AddComponent<Image>(); tabImage.sprite = pill; tabImage.type = Image.Type.Sliced;
            categoryTabs.Add(tabImage);
            Outline tabOutline = tab.gameObject.AddComponent<Outline>();
            tabOutline.effectColor = new Color(Ink.r, Ink.g, Ink.b, .55f); tabOutline.effectDistance = new Vector2(1f, -1f);
            Button tabButton = tab.gameObject.AddComponent<Button>(); tabButton.targetGraphic = tabImage; tabButton.transition = Selectable.Transition.None;
            Label("Label", tab, item.ToString().ToUpperInvariant(), new Vector2(112f, 34f), default, 22f);
            // A foreach variable is fresh on each iteration in C#, so each listener sets its own
            // category.
            tabButton.onClick.AddListener(() => SetCategory(item));
        }
        count = Label("Card count", index, "", new Vector2(380f, 26f), new Vector2(0f, 137f), 18f);
        count.alignment = TextAlignmentOptions.MidlineLeft;
        RectTransform back = Rect("Index back", index, new Vector2(112f, 32f), new Vector2(-134f, -327f));
        Image backBackground = back.gameObject.AddComponent<Image>(); backBackground.sprite = pill; backBackground.type = Image.Type.Sliced; backBackground.color = Tan;
        backButton = back.gameObject.AddComponent<Button>(); backButton.targetGraphic = backBackground;
        // The outline starts disabled; Highlight turns it on only while focus is on Back.
        Outline backOutline = back.gameObject.AddComponent<Outline>(); backOutline.effectColor = Ink; backOutline.effectDistance = new Vector2(2f, -2f); backOutline.enabled = false;
        backButton.onClick.AddListener(() => guide.ReturnHomeFieldguide());
        Label("Label", back, "← BACK", new Vector2(106f, 30f), default, 21f);
        Label("Scroll hint", index, "Scroll to browse", new Vector2(185f, 24f), new Vector2(100f, -327f), 17f).color = new Color(Ink.r, Ink.g, Ink.b, .65f);
        // The scroll area is 390 by 430. Stretching the viewport with 8-unit insets leaves a
        // visible area of 374 by 414.
        indexScroll = Scroll("Card index", index, new Vector2(390f, 430f), new Vector2(0f, -94f), out content);
        indexScroll.viewport.anchorMin = Vector2.zero; indexScroll.viewport.anchorMax = Vector2.one; indexScroll.viewport.offsetMin = new Vector2(8f, 8f); indexScroll.viewport.offsetMax = new Vector2(-8f, -8f);
        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        // Padding of 4 and spacing of 8 match the manual placement that Filter applies after
        // forcing a layout rebuild.
        layout.spacing = 8f; layout.padding = new RectOffset(4, 4, 4, 4); layout.childControlWidth = true; layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The tape sprite comes from the image behind the pause menu's PAUSED label; no tape is
        // added without it.
        TMP_Text pausedLabel = paper != null ? paper.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.text == "PAUSED") : null;
        Image tapeSource = pausedLabel != null ? pausedLabel.transform.parent.GetComponent<Image>() : null;
        if (tapeSource != null && tapeSource.sprite != null)
        {
            Image tape = Rect("Reference tape", referenceSheet, new Vector2(108f, 30f), new Vector2(-158f, 307f)).gameObject.AddComponent<Image>();
            tape.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -32f);
            tape.sprite = tapeSource.sprite; tape.type = tapeSource.type; tape.color = tapeSource.color; tape.raycastTarget = false;
        }
        referenceTitle = Label("Reference item title", referenceContent, "", new Vector2(212f, 58f), new Vector2(-82f, 240f), 30f);
        referenceTitle.enableAutoSizing = true; referenceTitle.fontSizeMin = 15f; referenceTitle.fontSizeMax = 30f; referenceTitle.textWrappingMode = TextWrappingModes.NoWrap; referenceTitle.alignment = TextAlignmentOptions.MidlineLeft;
        // The number lock is created hidden, and ApplyCardDetails keeps it hidden.
        referenceNumberLock = LockIcon(referenceContent, "Card number lock", new Vector2(-177f, 240f));
        referenceNumberLock.gameObject.SetActive(false);
        referenceDescription = Label("Reference description", referenceContent, "", new Vector2(210f, 90f), new Vector2(-83f, 185f), 27f);
        referenceDescription.alignment = TextAlignmentOptions.TopLeft; referenceDescription.textWrappingMode = TextWrappingModes.Normal; referenceDescription.enableAutoSizing = true; referenceDescription.fontSizeMin = 22f; referenceDescription.fontSizeMax = 27f;
        referenceRecipeStatus = Label("Reference recipe status", referenceContent, "", new Vector2(210f, 52f), new Vector2(-83f, 130f), 20f);
        referenceRecipeStatus.alignment = TextAlignmentOptions.TopLeft; referenceRecipeStatus.textWrappingMode = TextWrappingModes.NoWrap; referenceRecipeStatus.enableAutoSizing = true; referenceRecipeStatus.fontSizeMin = 17f; referenceRecipeStatus.fontSizeMax = 20f;
        detailScroll = Scroll("Card information", referenceContent, new Vector2(390f, 430f), new Vector2(0f, -103f), out RectTransform detailBody);
        // The detail scroll is switched off and never scrolls vertically, so long receipts are
        // shrunk by FitReceipt rather than scrolled.
        detailScroll.vertical = false; detailScroll.enabled = false;
        // The viewport image exists for the Mask, but it is excluded from raycasts.
        detailScroll.viewport.GetComponent<Image>().raycastTarget = false;
        details = Label("Card details", detailBody, "", new Vector2(326f, 100f), default, 19f);
        details.rectTransform.anchorMin = new Vector2(0f, 1f); details.rectTransform.anchorMax = new Vector2(1f, 1f); details.rectTransform.pivot = new Vector2(.5f, 1f);
        // Anchored to the top and stretched horizontally with a -20 width delta, the label has
        // 10-unit side insets and starts 8 units below the top.
        details.rectTransform.sizeDelta = new Vector2(-20f, 100f); details.rectTransform.anchoredPosition = new Vector2(0f, -8f);
        details.alignment = TextAlignmentOptions.TopLeft; details.textWrappingMode = TextWrappingModes.Normal; details.color = new Color32(57, 37, 23, 255);
        details.paragraphSpacing = 0f; details.lineSpacing = 0f;
        // The card art copies the CardColor and Dashes images beside the first vault slot that has
        // an icon. If no such slot exists, referenceCard and its icon stay null, and ShowCard then
        // skips the animation.
        FieldGuideCardVaultLogic.VaultSlot visibleSlot = guide.cardVaultScript != null && guide.cardVaultScript.slots != null
            ? guide.cardVaultScript.slots.FirstOrDefault(s => s != null && s.iconImage != null) : null;
        Image questCardTile = visibleSlot != null
            ? visibleSlot.iconImage.transform.parent.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "CardColor") : null;
        if (questCardTile != null && questCardTile.sprite != null)
        {
            // The Card rect on the quest page, when present, sets the art size.
            RectTransform questCard = (guide.questDetailsScript != null && guide.questDetailsScript.NPCCardImage != null)
                ? guide.questDetailsScript.NPCCardImage.transform.parent.Find("Card") as RectTransform : null;
            Vector2 cardSize = new Vector2(146f, 214f);
            if (questCard != null)
            {
                Matrix4x4 cardLayout = QuestPagePolish.RelativeLayout(questCard, detail);
                // Each side of the quest card is transformed as a vector into the detail host's
                // space, and the vector's length gives that side's size there, so rotation does
                // not shrink it.
                cardSize = new Vector2(cardLayout.MultiplyVector(Vector3.right * questCard.rect.width).magnitude,
                    cardLayout.MultiplyVector(Vector3.up * questCard.rect.height).magnitude);
            }
            RectTransform sourceArt = Rect("Reference card", referenceContent, cardSize);
            // Anchors and pivot at the top-right corner pin the art there, moved 3 units left and
            // 4 up, then tilted 8 degrees clockwise.
            sourceArt.anchorMin = sourceArt.anchorMax = sourceArt.pivot = Vector2.one; sourceArt.anchoredPosition = new Vector2(-3f, 4f);
            sourceArt.localRotation = Quaternion.Euler(0f, 0f, -8f);
            referenceCard = sourceArt.gameObject.AddComponent<Image>();
            referenceCardRest = sourceArt.anchoredPosition;
            // The CanvasGroup fades the tile, icon and dashes together because they are all
            // children of the art.
            referenceGroup = sourceArt.gameObject.AddComponent<CanvasGroup>();
            referenceCard.sprite = questCardTile.sprite; referenceCard.preserveAspect = false; referenceCard.raycastTarget = false;
            // The icon is a square 0.67 times the card width; at the default width of 146 that is
            // about 97.8.
            referenceCardIcon = Rect("Icon", sourceArt, Vector2.one * cardSize.x * .67f).gameObject.AddComponent<Image>();
            referenceCardIcon.preserveAspect = true; referenceCardIcon.raycastTarget = false;
            Image questDashes = visibleSlot.iconImage.transform.parent.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "Dashes");
            // The dashed outline is 8 units larger than the card in each dimension.
            if (questDashes != null) { Image dashes = Rect("Dashes", sourceArt, sourceArt.sizeDelta + new Vector2(8f, 8f)).gameObject.AddComponent<Image>();
                dashes.sprite = questDashes.sprite; dashes.color = questDashes.color; dashes.preserveAspect = false; dashes.raycastTarget = false; }
        }
        // The paper clip copies the PaperClip sprite on the Card Vault spread's right page.
        SpriteRenderer spreadClip = guide.GetComponent<GuidebookSpreadBook>().Find(GuidebookSection.CardVault).right.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(renderer => renderer.name == "PaperClip");
        if (spreadClip != null && spreadClip.sprite != null)
        {
            Image clip = Rect("PaperClip", referenceSheet, new Vector2(62f, 110f)).gameObject.AddComponent<Image>();
            clip.rectTransform.anchorMin = clip.rectTransform.anchorMax = new Vector2(1f, 1f);
            clip.rectTransform.pivot = new Vector2(.5f, 1f);
            clip.rectTransform.anchoredPosition = new Vector2(-35f, 28f);
            clip.rectTransform.localRotation = Quaternion.identity;
            clip.sprite = spreadClip.sprite; clip.color = spreadClip.color;
            // The copied colour is darkened to 80% on each RGB channel, and its alpha is kept.
            clip.color = new Color(clip.color.r * 0.8f, clip.color.g * 0.8f, clip.color.b * 0.8f, clip.color.a);
            clip.preserveAspect = true;
            clip.raycastTarget = false;
        }
    }

    /// <summary>
    /// Rebuilds filtered from cards in their current order and grows the row pool to match. It
    /// writes names and two-digit numbers, hides surplus rows, updates the count and places rows by
    /// hand. Finally it scrolls to the top and redraws highlights. As the search field's change
    /// listener, it runs on every keystroke.
    /// </summary>
    private void Filter(string query)
    {
        filtered.Clear();
        filtered.AddRange(cards.Where(c => MatchesCategory(c) && MatchesSearch(c, query)));
        for (int i = 0; i < filtered.Count; i++)
        {
            // A new row is built only when the pool runs out; later calls reuse it with new text.
            if (i == rows.Count)
            {
                RectTransform row = Rect("Card row", content, new Vector2(300f, RowHeight));
                Image rowImage = row.gameObject.AddComponent<Image>();
                rowImage.sprite = PauseNoteStyle.MarkerCellSprite;
                rowImage.color = Color.clear;
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
                Button button = row.gameObject.AddComponent<Button>(); button.targetGraphic = rowImage; button.transition = Selectable.Transition.None;
                TextMeshProUGUI rowLabel = Label("Card name", row, "", new Vector2(276f, 38f), default, 28f);
                rowLabel.rectTransform.anchorMin = Vector2.zero;
                rowLabel.rectTransform.anchorMax = Vector2.one;
                // The name starts RowHeight (40) units in from the left to clear the row number,
                // and ends 34 units short of the right edge to leave room for the tick.
                rowLabel.rectTransform.offsetMin = new Vector2(RowHeight, 2f);
                rowLabel.rectTransform.offsetMax = new Vector2(-34f, -2f);
                rowLabel.enableAutoSizing = true;
                rowLabel.fontSizeMin = 18f;
                rowLabel.fontSizeMax = 28f;
                rowLabel.alignment = TextAlignmentOptions.MidlineLeft;
                TextMeshProUGUI operation = Label("Row number", row, "", new Vector2(32f, 36f), default, 17f);
                operation.rectTransform.anchorMax = operation.rectTransform.anchorMin = new Vector2(0, .5f);
                operation.rectTransform.anchoredPosition = new Vector2(18f, 0f);
                operation.color = new Color(Ink.r, Ink.g, Ink.b, .6f);
                // The lock shares the number's slot at x = 18; Filter keeps the lock hidden and
                // the number shown.
                RectTransform lockIcon = LockIcon(row, "Row lock", default);
                lockIcon.anchorMax = lockIcon.anchorMin = new Vector2(0, .5f);
                lockIcon.anchoredPosition = new Vector2(18f, 0f);
                Image tick = Rect("Selection tick", row, new Vector2(20f, 20f)).gameObject.AddComponent<Image>();
                // The tick uses the checkmark from a QuestFooterPresentation on the guide, or from
                // any one in the scene; without one, the tick has no sprite.
                QuestFooterPresentation rowQuestProgress = guide.TryGetComponent(out QuestFooterPresentation guideProgress) ? guideProgress : FindAnyObjectByType<QuestFooterPresentation>(FindObjectsInactive.Include);
                tick.sprite = rowQuestProgress != null ? rowQuestProgress.checkmark : null; tick.color = Ink; tick.preserveAspect = true; tick.raycastTarget = false;
                tick.rectTransform.anchorMax = tick.rectTransform.anchorMin = new Vector2(1, .5f);
                tick.rectTransform.anchoredPosition = new Vector2(-18f, 0f);
                // Copying i gives each listener its own fixed row index. The bounds check stops it
                // from indexing past a filtered list that has since become shorter.
                int row_ = i;
                button.onClick.AddListener(() => { if (row_ < filtered.Count) { indexFocus = IndexFocus.Rows; focused = row_; ShowCard(filtered[row_]); Highlight(); CardenUiSfx.Confirm(); } });
                rows.Add(button);
            }
            rows[i].gameObject.SetActive(true);
            rows[i].transform.Find("Card name").GetComponent<TMP_Text>().text = DisplayName(filtered[i]);
            // The "00" format pads to two digits: 1 becomes "01", 12 stays "12" and 100 stays
            // "100".
            rows[i].transform.Find("Row number").GetComponent<TMP_Text>().text = (i + 1).ToString("00");
            rows[i].transform.Find("Row number").gameObject.SetActive(true);
            rows[i].transform.Find("Row lock").gameObject.SetActive(false);
        }
        for (int i = filtered.Count; i < rows.Count; i++) rows[i].gameObject.SetActive(false);
        // With no matches this pins focused to 0; code that uses focused checks filtered.Count
        // first.
        focused = Mathf.Clamp(focused, 0, Mathf.Max(0, filtered.Count - 1));
        count.text = filtered.Count == 0 ? "No matching cards" : filtered.Count + " cards · select a card";
        // The forced rebuild brings content.rect up to date. The height is then set to 48 units
        // per row, so 10 matches give 480.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, filtered.Count * RowStride);
        // Row width is the content width minus the 8 units of horizontal padding.
        float rowWidth = content.rect.width - content.GetComponent<VerticalLayoutGroup>().padding.horizontal;
        for (int i = 0; i < filtered.Count; i++)
        {
            RectTransform row = (RectTransform)rows[i].transform;
            row.anchorMax = row.anchorMin = new Vector2(.5f, 1f);
            row.sizeDelta = new Vector2(rowWidth, RowHeight);
            // Row i is centred 24 + 48i below the top. Row 0 spans 4 to 44 units down and row 1
            // spans 52 to 92, which matches the 4-unit padding and 8-unit spacing.
            row.anchoredPosition = new Vector2(0f, -24f - i * RowStride);
        }
        // Each filter pass returns the list to the top.
        indexScroll.verticalNormalizedPosition = 1f;
        content.anchoredPosition = Vector2.zero;
        Highlight();
    }

    /// <summary>
    /// Restyles the page from the shared focus state; it never changes the selection.
    /// </summary>
    private void Highlight()
    {
        for (int i = 0; i < categoryTabs.Count; i++)
        {
            // The active category's tab is gold and the others are pale, wherever focus is.
            categoryTabs[i].color = i == (int)category ? new Color32(237, 191, 92, 255) : new Color32(207, 191, 155, 255);
            // A thicker outline marks the tab under the cursor, but only while focus is on the
            // tabs.
            categoryTabs[i].GetComponent<Outline>().effectDistance = indexFocus == IndexFocus.Categories && i == focusedTab ? new Vector2(2.5f, -2.5f) : new Vector2(1f, -1f);
        }
        if (backButton != null) backButton.GetComponent<Outline>().enabled = indexFocus == IndexFocus.Back;
        if (search != null) search.GetComponent<Image>().color = indexFocus == IndexFocus.Search ? new Color(Tan.r, Tan.g, Tan.b, .18f) : Color.clear;
        for (int i = 0; i < filtered.Count; i++)
        {
            Image background = rows[i].GetComponent<Image>();
            // The focused row keeps the selected marker sprite when focus is elsewhere, but its
            // fill and tick show only while focus is on the rows. The local selected is a row
            // flag, not the selected card field.
            background.sprite = i == focused ? PauseNoteStyle.SelectedQuestMarkerSprite : PauseNoteStyle.MarkerCellSprite;
            bool selected = indexFocus == IndexFocus.Rows && i == focused;
            background.color = selected ? new Color(.94f, .75f, .31f, .65f) : Color.clear;
            rows[i].transform.Find("Selection tick").gameObject.SetActive(selected);
        }
    }

    /// <summary>
    /// Applies a category from a tab click or SelectFocused. Focus stays on the tabs, the row
    /// cursor returns to the top, the rows refilter with the current query, and the first match is
    /// shown if there is one.
    /// </summary>
    private void SetCategory(IndexCategory next)
    {
        category = next; focusedTab = (int)next; indexFocus = IndexFocus.Categories; focused = 0; Filter(search.text);
        if (filtered.Count > 0) ShowCard(filtered[0]);
        CardenUiSfx.Confirm();
    }

    /// <summary>
    /// All accepts every card. Crafting accepts any card with a valid recipe, food included, using
    /// the vault's recipe or card.recipe when there is no vault. Cooking accepts only cards for
    /// which the vault returns a cooking ingredient.
    /// </summary>
    private bool MatchesCategory(CardID card)
    {
        if (category == IndexCategory.All) return true;
        RecipeScriptable cardRecipe = guide.cardVaultScript != null ? guide.cardVaultScript.RecipeFor(card) : card.recipe;
        if (category == IndexCategory.Crafting) return cardRecipe != null && cardRecipe.HasValidDefinition;
        return guide.cardVaultScript != null && guide.cardVaultScript.CookingIngredientFor(card) != null;
    }

    /// <summary>
    /// Steps the row cursor one place in the sign of direction, wrapping at both ends, then shows
    /// that card and scrolls it into view.
    /// </summary>
    public void Navigate(int direction)
    {
        // Ignored before Build, while the search field has focus, for a zero direction, or when
        // there are no rows.
        if (search == null || search.isFocused || direction == 0 || filtered.Count == 0) return;
        indexFocus = IndexFocus.Rows;
        // Adding the count keeps the sum non-negative before the modulo. With 5 rows, 4 + 1 wraps
        // to 0 and 0 - 1 becomes (0 - 1 + 5) % 5 = 4.
        focused = (focused + (direction > 0 ? 1 : -1) + filtered.Count) % filtered.Count;
        Highlight();
        ShowCard(filtered[focused]);
        ScrollFocusedIntoView();
    }

    /// <summary>
    /// Moves the cursor around a ring made of the three tabs plus Back as slot 3, without applying
    /// a category. It starts from Back, from the focused tab, or from the active category when
    /// focus was on the rows or the search.
    /// </summary>
    public void NavigateButtons(int direction)
    {
        if (search == null || search.isFocused || direction == 0) return;
        direction = direction > 0 ? 1 : -1;
        int current = indexFocus == IndexFocus.Back ? categoryTabs.Count : indexFocus == IndexFocus.Categories ? focusedTab : (int)category;
        // With 3 tabs the ring has 4 slots. From Back (3), +1 gives (3 + 1 + 4) % 4 = 0, the All
        // tab. From the rows with Cooking (2) active, +1 gives 3, which is Back.
        int next = (current + direction + categoryTabs.Count + 1) % (categoryTabs.Count + 1);
        indexFocus = next == categoryTabs.Count ? IndexFocus.Back : IndexFocus.Categories;
        if (indexFocus == IndexFocus.Categories) focusedTab = next;
        Highlight();
    }

    /// <summary>
    /// Content is pivoted at its top, so its anchored y is how far the list is scrolled down. The
    /// target keeps the focused row's 48-unit slot inside the viewport.
    /// </summary>
    private void ScrollFocusedIntoView()
    {
        // Forces a canvas update so the viewport and content rects are current before measuring.
        Canvas.ForceUpdateCanvases();
        float rowTop = focused * RowStride;
        float visibleTop = content.anchoredPosition.y;
        float viewportHeight = indexScroll.viewport.rect.height;
        float maxScroll = Mathf.Max(0f, content.rect.height - viewportHeight);
        // With a 414-unit viewport at offset 0, row 9 fills 432 to 480, which lies below 414, so
        // the target becomes 480 - 414 = 66. A row above the view scrolls to its own top, and a
        // row already visible leaves the offset unchanged.
        float target = rowTop < visibleTop ? rowTop : rowTop + RowStride > visibleTop + viewportHeight ? rowTop + RowStride - viewportHeight : visibleTop;
        // Clamping keeps the offset between the top and the last full screen of rows.
        content.anchoredPosition = new Vector2(0f, Mathf.Clamp(target, 0f, maxScroll));
    }

    /// <summary>
    /// Confirms whatever holds focus: it opens the search field, applies the focused tab, presses
    /// Back, or shows the focused row's card again.
    /// </summary>
    public void SelectFocused()
    {
        if (search == null || search.isFocused) return;
        if (indexFocus == IndexFocus.Search) { search.ActivateInputField(); return; }
        if (indexFocus == IndexFocus.Categories) { SetCategory((IndexCategory)focusedTab); return; }
        if (indexFocus == IndexFocus.Back) { backButton.onClick.Invoke(); return; }
        if (filtered.Count == 0) return;
        ShowCard(filtered[focused]);
        CardenUiSfx.Confirm();
    }

    /// <summary>
    /// Records the card as selected. A different card during play, with the sheet active and card
    /// art present, gets its text at once and an animated art swap. Any other call applies
    /// everything at once.
    /// </summary>
    public void ShowCard(CardID card)
    {
        if (card == null || details == null) return;
        // The first card ever shown counts as unchanged, so it never animates.
        bool changedCard = selected != null && selected != card;
        selected = card;
        // Showing the current card again while its swap is still running lets that swap finish.
        if (!changedCard && referenceTransition != null && referenceTransition.IsActive()) return;
        referenceTransition?.Kill();
        referenceTransition = null;
        if (!changedCard || !Application.isPlaying || !referenceSheet.gameObject.activeInHierarchy || referenceCard == null)
        {
            // Resetting position and alpha undoes any half-finished slide or fade left by a killed
            // sequence.
            if (referenceCard != null) referenceCard.rectTransform.anchoredPosition = referenceCardRest;
            if (referenceGroup != null) referenceGroup.alpha = 1f;
            ApplyCardDetails(card);
            return;
        }
        // The text updates immediately; only the art waits for the midpoint of the animation.
        ApplyCardDetails(card, false);
        AnimateCardDetails(card);
    }

    /// <summary>
    /// Slides the art 18 units down while fading it out over 0.16 s, swaps sprite and tint at that
    /// point, then slides it back to rest while fading it in over 0.22 s, for 0.38 s in total.
    /// </summary>
    private void AnimateCardDetails(CardID card)
    {
        // SetUpdate(true) makes the sequence ignore Time.timeScale, so it still plays while the
        // game is paused.
        referenceTransition = DOTween.Sequence().SetUpdate(true);
        referenceTransition.Append(referenceCard.rectTransform.DOAnchorPos(referenceCardRest + Vector2.down * 18f, .16f).SetEase(Ease.InSine));
        referenceTransition.Join(referenceGroup.DOFade(0f, .16f).SetEase(Ease.InSine));
        referenceTransition.AppendCallback(() => ApplyCardVisuals(card));
        referenceTransition.Append(referenceCard.rectTransform.DOAnchorPos(referenceCardRest, .22f).SetEase(Ease.OutCubic));
        referenceTransition.Join(referenceGroup.DOFade(1f, .22f).SetEase(Ease.OutSine));
        // Disabling the sheet kills the sequence, which can happen before the swap callback has
        // run.
        referenceTransition.SetLink(referenceSheet.gameObject, LinkBehaviour.KillOnDisable);
        // Clearing the field on completion lets ShowCard treat the next call as having no running
        // swap.
        referenceTransition.OnComplete(() => referenceTransition = null);
    }

    /// <summary>
    /// Kills any running swap, returns the art to rest at full opacity, and reapplies the selected
    /// card's full details, art included. A sequence stopped before its callback would otherwise
    /// leave the previous card's art showing.
    /// </summary>
    private void OnDisable()
    {
        referenceTransition?.Kill(); referenceTransition = null;
        // Returns early when Build has not created the reference content.
        if (referenceContent == null) return;
        if (referenceCard != null) referenceCard.rectTransform.anchoredPosition = referenceCardRest;
        if (referenceGroup != null) referenceGroup.alpha = 1f;
        if (selected != null && details != null) ApplyCardDetails(selected);
    }

    private void ApplyCardVisuals(CardID card)
    {
        if (referenceCardIcon != null)
        {
            // Undiscovered cards show the vault's default sprite on a grey tile.
            referenceCardIcon.sprite = card.IsDiscovered ? card.cardNormal : guide.cardVaultScript.defaultSprite;
            // The icon is disabled when there is no sprite to show, for example a discovered card
            // whose cardNormal is null.
            referenceCardIcon.enabled = referenceCardIcon.sprite != null;
            referenceCard.color = card.IsDiscovered ? card.childImageLayout.imageColor : new Color32(210, 210, 212, 255);
        }
    }

    /// <summary>
    /// Fills the title, description, status and details receipt for a card; refreshCard set to
    /// false leaves the art to the animation callback. The receipt is cut to begin at ITEM DETAILS
    /// because title and description have their own labels. Its RECIPES block is removed because
    /// the status label already shows it.
    /// </summary>
    private void ApplyCardDetails(CardID card, bool refreshCard = true)
    {
        if (refreshCard) ApplyCardVisuals(card);
        // Source names are sorted, so {Rock, Bush} gives "Gather/clear: Bush, Rock."; cards with
        // no entry get an empty string.
        string source = gatheringSources.TryGetValue(card, out HashSet<string> sources)
            ? "Gather/clear: " + string.Join(", ", sources.OrderBy(s => s)) + "."
            : "";
        referenceNumberLock.gameObject.SetActive(false);
        // The card number shows even for undiscovered cards; only the name turns into ????.
        referenceTitle.text = "<size=75%>Card #" + card.idNumber + "</size>  " + (card.IsDiscovered
            ? "<b><mark=#F5C65370>" + Escape(DisplayName(card).ToUpperInvariant()) + "</mark></b>"
            : "<b>????</b>");
        referenceDescription.text = "<b>DESCRIPTION</b>\n" + (card.IsDiscovered
            ? Escape(string.IsNullOrWhiteSpace(card.guideDescription) ? "Not available" : card.guideDescription)
            : "????");
        // The gathering line is passed as extra acquisition text, and ReceiptBody drops the
        // receipt's centred header.
        string receipt = ReceiptBody(DescribeReceipt(card, guide.cardVaultScript, source));
        RecipeScriptable cardRecipe = guide.cardVaultScript != null ? guide.cardVaultScript.RecipeFor(card) : card.recipe;
        // These lines repeat DescribeReceipt's rules. A valid recipe means Crafting unless the
        // card is food, and a food recipe or a vault cooking ingredient means Cooking.
        bool crafting = cardRecipe != null && cardRecipe.HasValidDefinition;
        bool food = crafting && card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.food);
        bool cooking = food
            || guide.cardVaultScript != null && guide.cardVaultScript.CookingIngredientFor(card) != null;
        referenceRecipeStatus.text = card.IsDiscovered
            ? "Crafting: " + (crafting && !food ? "<b>Available</b>" : "<b>None</b>") + "\nCooking: " + (cooking ? "<b>Available</b>" : "<b>None</b>")
            : "Crafting: ????\nCooking: ????";
        // Cuts off everything before ITEM DETAILS, which drops the description; a receipt without
        // that heading is kept whole.
        int body = receipt.IndexOf("<b>ITEM DETAILS</b>", System.StringComparison.Ordinal);
        details.text = body >= 0 ? receipt.Substring(body) : receipt;
        int recipeStart = details.text.IndexOf("<b>RECIPES</b>", System.StringComparison.Ordinal);
        if (recipeStart >= 0)
        {
            // If no later heading is found, the removal runs to the end of the text.
            int removalEnd = details.text.Length;
            // Cut every present section from the detail receipt, regardless of which blocks a card has.
            foreach (string blockStart in new[] { "<b>CRAFTING INGREDIENTS</b>", "<b>COOKING INGREDIENTS</b>",
                                                  "<align=center><b><mark=#F5C65370>NO RECIPE AVAILABLE",
                                                  "<b>HOW TO ACQUIRE</b>" })
            {
                // The earliest heading after RECIPES ends the cut. For a craftable item that
                // heading is CRAFTING INGREDIENTS, so only the RECIPES heading and its two status
                // rows are removed.
                int next = details.text.IndexOf(blockStart, recipeStart, System.StringComparison.Ordinal);
                if (next >= 0) removalEnd = Mathf.Min(removalEnd, next);
            }
            details.text = details.text.Remove(recipeStart, removalEnd - recipeStart);
        }
        // The detail content gets a fixed height of 430 and is reset to the top before the text is
        // fitted to 414 units.
        detailScroll.StopMovement(); detailScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 430f); detailScroll.content.anchoredPosition = Vector2.zero;
        FitReceipt(details, 414f);
        RefreshReceiptContainers();
    }
    /// <summary>
    /// Holds deferred work that needs active, laid-out text. It fits the index heading's underline
    /// once, and retries the receipt fit and section boxes each frame while the boxes are still
    /// pending and the label is active.
    /// </summary>
    private void LateUpdate()
    {
        if (headingFitPending && indexHeading != null && indexHeading.gameObject.activeInHierarchy)
        {
            QuestPagePolish.FitUnderlinedHeading(indexHeading, headingUnderline);
            headingFitPending = false;
        }
        if (!receiptContainersPending || details == null || !details.gameObject.activeInHierarchy) return;
        FitReceipt(details, 414f);
        RefreshReceiptContainers();
    }

    private void RefreshReceiptContainers()
    {
        // Glyph positions are usable only once the text has visible characters; until then the
        // boxes are skipped and stay pending.
        receiptContainersPending = details.textInfo.characterCount == 0 ||
            !details.textInfo.characterInfo.Take(details.textInfo.characterCount).Any(character => character.isVisible);
        if (receiptContainersPending) return;
        // The item details box ends at whichever block follows it: crafting or cooking
        // ingredients, the no-recipe banner, or else HOW TO ACQUIRE, falling back to the end of
        // the text when that heading is also missing.
        string ingredientHeading = details.text.Contains("CRAFTING INGREDIENTS") ? "CRAFTING INGREDIENTS" :
            details.text.Contains("COOKING INGREDIENTS") ? "COOKING INGREDIENTS" :
            details.text.Contains("NO RECIPE AVAILABLE") ? "NO RECIPE AVAILABLE" : "HOW TO ACQUIRE";
        FitReceiptContainer(ref itemDetailsContainer, "Item details container", "ITEM DETAILS", ingredientHeading,
            new Color(Tan.r, Tan.g, Tan.b, .20f));
        // The ingredient box runs from the ingredients heading to HOW TO ACQUIRE. When neither
        // ingredients heading is present, FitReceiptContainer finds nothing and hides the box.
        string requirementsHeading = details.text.Contains("CRAFTING INGREDIENTS") ? "CRAFTING INGREDIENTS" : "COOKING INGREDIENTS";
        FitReceiptContainer(ref ingredientContainer, "Ingredients container", requirementsHeading, "HOW TO ACQUIRE",
            new Color(.96f, .77f, .38f, .14f));
    }

    /// <summary>
    /// Sizes a tinted box behind the lines between a heading and the next heading, using TMP glyph
    /// bounds. The box is hidden when the heading is missing, has no line after it inside the
    /// section, or the section has no visible glyphs.
    /// </summary>
    private void FitReceiptContainer(ref Image image, string name, string heading, string nextHeading, Color tint)
    {
        int start = details.text.IndexOf(heading, System.StringComparison.Ordinal);
        if (start < 0) { if (image != null) image.gameObject.SetActive(false); return; }
        // The next heading is searched for only after this one; a missing next heading extends the
        // section to the end of the text.
        int end = details.text.IndexOf(nextHeading, start + heading.Length, System.StringComparison.Ordinal);
        if (end < 0) end = details.text.Length;
        int headingLineEnd = details.text.IndexOf('\n', start + heading.Length);
        if (headingLineEnd < 0 || headingLineEnd >= end) { if (image != null) image.gameObject.SetActive(false); return; }
        // The heading's own line is left out; the box starts at the character after its newline.
        start = headingLineEnd + 1;
        float top = float.NegativeInfinity;
        float bottom = float.PositiveInfinity;
        for (int i = 0; i < details.textInfo.characterCount; i++)
        {
            TMP_CharacterInfo character = details.textInfo.characterInfo[i];
            // Only visible characters whose source index lies inside the section count, and em
            // dashes are skipped.
            if (character.index < start || character.index >= end || !character.isVisible || character.character == '—') continue;
            // top collects the highest glyph top and bottom the lowest glyph bottom, both in the
            // label's local space.
            top = Mathf.Max(top, character.topLeft.y);
            bottom = Mathf.Min(bottom, character.bottomLeft.y);
        }
        if (float.IsInfinity(top) || float.IsInfinity(bottom)) { if (image != null) image.gameObject.SetActive(false); return; }
        if (image == null)
        {
            // The box is created on first use as a sibling of details and reused afterwards.
            image = Rect(name, details.transform.parent, Vector2.one).gameObject.AddComponent<Image>();
            image.sprite = pill; image.type = Image.Type.Sliced; image.raycastTarget = false;
            Outline outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(Ink.r, Ink.g, Ink.b, .16f);
            outline.effectDistance = new Vector2(.65f, -.65f);
        }
        image.gameObject.SetActive(true);
        image.color = tint;
        RectTransform imageRect = image.rectTransform;
        imageRect.pivot = new Vector2(.5f, 1f);
        imageRect.anchorMin = imageRect.anchorMax = new Vector2(.5f, 1f);
        // The box is 10 units wider than the text and 8 taller than the glyph span, with its top 4
        // units above the highest glyph. Glyphs from y -40 to -100 give a 68-unit box whose top
        // sits at -36 from the label's position.
        imageRect.sizeDelta = new Vector2(details.rectTransform.rect.width + 10f, top - bottom + 8f);
        imageRect.anchoredPosition = details.rectTransform.anchoredPosition + new Vector2(0f, top + 4f);
        // As first sibling the box draws behind the text.
        imageRect.SetAsFirstSibling();
    }

    /// <summary>
    /// Returns the receipt from the DESCRIPTION heading onward, or the whole receipt when that
    /// heading is absent.
    /// </summary>
    public static string ReceiptBody(string receipt)
    {
        int body = receipt.IndexOf("<b>DESCRIPTION</b>", System.StringComparison.Ordinal);
        return body < 0 ? receipt : receipt.Substring(body);
    }

    /// <summary>
    /// Lets TMP auto-sizing find the largest font size from 18 to 34 that fits the height, then
    /// fixes the font at 90% of it, so 24 becomes 21.6. Leader dots are then rebuilt at that final
    /// size.
    /// </summary>
    public static void FitReceipt(TMP_Text label, float height)
    {
        label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        label.fontSizeMin = 18f; label.fontSizeMax = 34f;
        label.enableAutoSizing = true; label.ForceMeshUpdate(true, true);
        float fittedSize = label.fontSize * 0.9f;
        label.enableAutoSizing = false; label.fontSize = fittedSize;
        FillReceiptLeaders(label);
        label.ForceMeshUpdate(true, true);
    }

    private static void FillReceiptLeaders(TMP_Text label)
    {
        // The usable line width is the rect width minus the left and right margins.
        float wrapWidth = label.rectTransform.rect.width - label.margin.x - label.margin.z;
        string[] lines = label.text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Lines without the <pos=225> marker that ReceiptRow writes are left unchanged.
            const string tab = "<pos=225>";
            int tabIndex = lines[i].IndexOf(tab, System.StringComparison.Ordinal);
            if (tabIndex < 0) continue;
            // The label part ends at the marker and drops ReceiptRow's placeholder dots, which
            // start with two spaces and a 75% size tag. A long label's value line starts with the
            // marker, so its label part is empty.
            string ruleFree = lines[i].Substring(0, tabIndex);
            int ruleStart = ruleFree.IndexOf("  <size=75%>", System.StringComparison.Ordinal);
            if (ruleStart >= 0) ruleFree = ruleFree.Substring(0, ruleStart);
            string value = lines[i].Substring(tabIndex + tab.Length);
            // The leader starts 5 units past the label's measured width.
            float labelEnd = label.GetPreferredValues(ruleFree, float.PositiveInfinity, float.PositiveInfinity).x + 5f;
            // The value is right-aligned, ending 2 units short of the usable width.
            float valueStart = wrapWidth - label.GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity).x - 2f;
            // One dot's width is measured as the width of two dots minus one dot, which cancels
            // any fixed overhead in the measurement; the 0.1 floor prevents division by zero.
            float dotWidth = Mathf.Max(0.1f, label.GetPreferredValues("<size=75%>··</size>", float.PositiveInfinity, float.PositiveInfinity).x
                - label.GetPreferredValues("<size=75%>·</size>", float.PositiveInfinity, float.PositiveInfinity).x);
            // With labelEnd 125, valueStart 284 and 6-unit dots, (284 - 125 - 5) / 6 = 25.67,
            // giving 25 dots. The count is kept between 0 and 400.
            int dots = Mathf.Clamp(Mathf.FloorToInt((valueStart - labelEnd - 5f) / dotWidth), 0, 400);
            // Invariant culture keeps a dot as the decimal separator inside the pos tags.
            lines[i] = ruleFree + "<pos=" + labelEnd.ToString("0.##", CultureInfo.InvariantCulture)
                + "><size=75%><color=#70553A80>" + new string('·', dots) + "</color></size><pos="
                + valueStart.ToString("0.##", CultureInfo.InvariantCulture) + ">" + value;
        }
        label.text = string.Join("\n", lines);
    }

    /// <summary>
    /// Scans every loaded BreakableScriptable that has a broken object and gives it a name. That
    /// name is recorded against each card carried by pickups in the object's particle bursts,
    /// spawnable and guaranteed, and in its farm drops, dirt and seeds.
    /// </summary>
    private void IndexGatheringSources()
    {
        foreach (BreakableScriptable breakable in Resources.FindObjectsOfTypeAll<BreakableScriptable>())
        {
            if (breakable.BrokeObject == null) continue;
            // The name is the first non-null prefab name, or else the asset name, with "(Clone)"
            // removed and underscores turned into spaces, so "Big_Rock(Clone)" becomes "Big Rock".
            string source = (breakable.AllRockPrefabs?.FirstOrDefault(p => p != null)?.name ?? breakable.name)
                .Replace("(Clone)", "").Replace("_", " ");
            foreach (particleLogic burst in breakable.BrokeObject.GetComponentsInChildren<particleLogic>(true))
                foreach (GameObject pickup in (burst.spawnableObjects ?? System.Array.Empty<GameObject>())
                    .Concat(burst.guaranteedObjects ?? System.Array.Empty<GameObject>()))
                    AddSource(pickup, source);
            foreach (FarmGatheringDrops farmDrops in breakable.BrokeObject.GetComponentsInChildren<FarmGatheringDrops>(true))
            {
                AddSource(farmDrops.dirtPickup, source);
                foreach (GameObject seed in farmDrops.cropSeedPickups ?? System.Array.Empty<GameObject>()) AddSource(seed, source);
            }
        }
    }

    /// <summary>
    /// Skips null pickups and pickups without a cardInfo or card, and keys the map by the CardID
    /// reference.
    /// </summary>
    private void AddSource(GameObject pickup, string source)
    {
        if (pickup == null) return;
        cardInfo info = pickup.GetComponentInChildren<cardInfo>(true);
        if (info == null || info.cardID == null) return;
        if (!gatheringSources.TryGetValue(info.cardID, out HashSet<string> list)) gatheringSources.Add(info.cardID, list = new HashSet<string>());
        list.Add(source);
    }

    /// <summary>
    /// Builds a heading-and-paragraph card description. Null or undiscovered cards get ???? in
    /// every field, and AppendCategory writes N/A for empty sections.
    /// </summary>
    public static string Describe(CardID card, FieldGuideCardVaultLogic vault, string acquisition = "")
    {
        StringBuilder text = new StringBuilder();
        if (card == null || !card.IsDiscovered)
        {
            text.Append("<b><size=29>????</size></b>\nCard #????\n\n");
            AppendCategory(text, "DESCRIPTION", "????");
            text.Append("Maximum durability: ????\nStackable: ????\nUpgradeable: ????\n\n");
            foreach (string hiddenSection in new[] { "CRAFTING RECIPE", "COOKING RECIPE", "HOW TO ACQUIRE", "OTHER SOURCES" })
                AppendCategory(text, hiddenSection, "????");
            return text.ToString();
        }
        text.Append("<b><size=29>").Append(Escape(DisplayName(card).ToUpperInvariant())).Append("</size></b>\nCard #")
            .Append(card.idNumber).Append("\n\n");
        AppendCategory(text, "DESCRIPTION", card.guideDescription);
        text.Append("Maximum durability: ").Append(card.UsesDurability ? card.MaximumDurability + " uses" : "N/A").Append("\n")
            .Append("Stackable: ").Append(card.isStackable ? "Yes" : "No").Append("\n")
            .Append("Upgradeable: ").Append(card.isUpgradable ? "Yes" : "No").Append("\n\n");
        RecipeScriptable recipe = vault != null ? vault.RecipeFor(card) : card.recipe;
        CardID cookingIngredient = vault != null ? vault.CookingIngredientFor(card) : null;
        string crafting = null, cooking = null, station = null;
        if (recipe != null && recipe.HasValidDefinition)
        {
            bool isFood = card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.food);
            StringBuilder ingredients = new StringBuilder();
            // Lists the normalized ingredients as bullets with quantities and ends with the
            // produced amount.
            foreach (RecipeScriptable.Ingredient ingredient in RecipeScriptable.NormalizeIngredients(recipe.ingredients))
                ingredients.Append("• ").Append(DisplayName(ingredient.card)).Append(" ×").Append(ingredient.requiredQuantity).Append("\n");
            ingredients.Append("\nProduces ").Append(recipe.resultQuantity).Append(" × ").Append(card.cardName).Append('.');
            // A valid food recipe counts as cooking, and any other valid recipe counts as
            // crafting.
            if (isFood) cooking = ingredients.ToString(); else crafting = ingredients.ToString();
            station = isFood ? "Prepare the ingredients at the crafting table; cook food that needs cooking on a BBQ."
                : "Combine these ingredients at a crafting table.";
        }
        else if (cookingIngredient != null)
        {
            cooking = "• " + DisplayName(cookingIngredient) + " ×1";
            station = "Cook on a BBQ and collect it before it burns.";
        }
        // guideAcquisition and the extra acquisition text are joined by a newline. Blank entries
        // are dropped and an identical pair is kept once.
        string source = string.Join("\n", new[] { card.guideAcquisition, acquisition }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        AppendCategory(text, "CRAFTING RECIPE", crafting);
        AppendCategory(text, "COOKING RECIPE", cooking);
        // With a station hint, HOW TO ACQUIRE shows the hint and the sources move to OTHER
        // SOURCES. Without one, the sources fill HOW TO ACQUIRE and OTHER SOURCES shows N/A.
        AppendCategory(text, "HOW TO ACQUIRE", station ?? source);
        AppendCategory(text, "OTHER SOURCES", station != null ? source : null);
        return text.ToString();
    }

    /// <summary>
    /// Builds the rich-text receipt used by the sheet. Headings follow a fixed order: DESCRIPTION,
    /// ITEM DETAILS, RECIPES, then ingredients or the no-recipe banner, then HOW TO ACQUIRE.
    /// ApplyCardDetails and RefreshReceiptContainers locate sections by these exact strings.
    /// </summary>
    public static string DescribeReceipt(CardID card, FieldGuideCardVaultLogic vault, string acquisition = "")
    {
        StringBuilder text = new StringBuilder();
        bool hidden = card == null || !card.IsDiscovered;
        // For hidden cards DisplayName already returns ????.
        text.Append("<align=center>Card #").Append(hidden ? "????" : card.idNumber.ToString()).Append("\n")
            .Append("<size=160%><b><mark=#F5C65370>").Append(Escape(DisplayName(card).ToUpperInvariant())).Append("</mark></b></size>\n")
            .Append("</align>").Append("<line-height=14px>\n</line-height>");
        text.Append("<b>DESCRIPTION</b>\n").Append(hidden ? "????" : Escape(string.IsNullOrWhiteSpace(card.guideDescription) ? "Not available" : card.guideDescription)).Append("\n")
            .Append("<line-height=14px>\n</line-height>").Append("<b>ITEM DETAILS</b>\n");
        ReceiptRow(text, "Maximum durability", hidden ? "????" : (card.UsesDurability ? card.MaximumDurability + " uses" : "N/A"), false);
        ReceiptRow(text, "Stackable", hidden ? "????" : (card.isStackable ? "Yes" : "No"), !hidden);
        ReceiptRow(text, "Upgradeable", hidden ? "????" : (card.isUpgradable ? "Yes" : "No"), !hidden);
        text.Append("<line-height=14px>\n</line-height>").Append("<b>RECIPES</b>\n");
        // Hidden cards stop after placeholder recipe rows and a placeholder HOW TO ACQUIRE.
        if (hidden)
        {
            ReceiptRow(text, "Crafting", "????", false);
            ReceiptRow(text, "Cooking", "????", false);
            text.Append("<line-height=14px>\n</line-height>").Append("<b>HOW TO ACQUIRE</b>\n????\n");
            return text.ToString();
        }
        RecipeScriptable recipe = vault != null ? vault.RecipeFor(card) : card.recipe;
        CardID cookingIngredient = vault != null ? vault.CookingIngredientFor(card) : null;
        bool craftable = recipe != null && recipe.HasValidDefinition;
        // Food status applies only to craftable cards, so a food card with only a cooking
        // ingredient still reports Cooking through cookingIngredient.
        bool food = craftable && card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.food);
        ReceiptRow(text, "Crafting", craftable && !food ? "Available" : "None", true);
        ReceiptRow(text, "Cooking", food || cookingIngredient != null ? "Available" : "None", true);
        if (craftable)
        {
            text.Append("<line-height=14px>\n</line-height>").Append("<b>").Append(food ? "COOKING INGREDIENTS" : "CRAFTING INGREDIENTS").Append("</b>\n");
            foreach (RecipeScriptable.Ingredient ingredient in RecipeScriptable.NormalizeIngredients(recipe.ingredients))
                ReceiptRow(text, DisplayName(ingredient.card), "×" + ingredient.requiredQuantity, true);
            text.Append("<line-height=14px>\n</line-height>").Append("<b><mark=#F5C65370>PRODUCES ").Append(recipe.resultQuantity).Append(" × ")
                .Append(Escape(card.cardName)).Append("</mark></b>\n");
        }
        else if (cookingIngredient != null)
        {
            text.Append("<line-height=14px>\n</line-height>").Append("<b>COOKING INGREDIENTS</b>\n");
            ReceiptRow(text, DisplayName(cookingIngredient), "×1", true);
            text.Append("Cook on a BBQ and collect before it burns.\n");
        }
        else text.Append("<line-height=14px>\n</line-height>").Append("<align=center><b><mark=#F5C65370>NO RECIPE AVAILABLE</mark></b></align>\n");
        string source = string.Join("\n", new[] { card.guideAcquisition, acquisition }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        // HOW TO ACQUIRE appears for craftable cards or when source text exists; otherwise the
        // receipt ends at the recipe block.
        if (craftable || !string.IsNullOrWhiteSpace(source))
        {
            text.Append("<line-height=14px>\n</line-height>").Append("<b>HOW TO ACQUIRE</b>\n");
            if (craftable) text.Append(food ? "Assemble at a crafting table; BBQ if needed.\n" : "Craft at a crafting table.\n");
            if (!string.IsNullOrWhiteSpace(source)) text.Append(Escape(source)).Append("\n");
        }
        return text.ToString();
    }

    /// <summary>
    /// Writes one "label, dots, value" line. The &lt;pos=225&gt; marker and placeholder dots are
    /// rewritten later by FillReceiptLeaders.
    /// </summary>
    private static void ReceiptRow(StringBuilder text, string label, string value, bool highlight)
    {
        text.Append(Escape(label));
        // A label longer than 24 characters puts its value on the next line. Shorter labels get
        // max(3, 28 - length) placeholder dots, so "Stackable" (9 characters) gets 19.
        if (label.Length > 24) text.Append("\n");
        else text.Append("  <size=75%><color=#70553A80>").Append(new string('·', Mathf.Max(3, 28 - label.Length))).Append("</color></size>");
        text.Append("<pos=225>");
        if (highlight) text.Append("<b><mark=#F5C65370>");
        text.Append(Escape(value));
        if (highlight) text.Append("</mark></b>");
        text.Append("\n");
    }

    private static void AppendCategory(StringBuilder text, string heading, string value)
    {
        // Blank values are written as N/A; values are escaped, but the heading is not.
        text.Append("<b>").Append(heading).Append("</b>\n").Append(string.IsNullOrWhiteSpace(value) ? "N/A" : Escape(value)).Append("\n\n");
    }

    /// <summary>
    /// Null and undiscovered cards read "????", and a null cardName reads as empty.
    /// </summary>
    public static string DisplayName(CardID card) { return card == null || !card.IsDiscovered ? "????" : card.cardName ?? ""; }

    /// <summary>
    /// Trims the query, then matches it case-insensitively against the display name, or exactly
    /// against a discovered card's number. "12" finds names containing 12 and discovered card #12,
    /// and "?" finds every undiscovered card because their name is "????".
    /// </summary>
    public static bool MatchesSearch(CardID card, string query)
    {
        if (card == null) return false;
        if (string.IsNullOrWhiteSpace(query)) return true;
        query = query.Trim();
        return DisplayName(card).IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0
            || (card.IsDiscovered && card.idNumber.ToString() == query);
    }

    /// <summary>
    /// Swaps angle brackets for single guillemets so card text cannot open TMP rich-text tags.
    /// </summary>
    private static string Escape(string text) { return text.Replace("<", "‹").Replace(">", "›"); }

    /// <summary>
    /// Creates a RectTransform child that keeps its local values and takes the parent's layer.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position = default)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false); rect.gameObject.layer = parent.gameObject.layer; rect.sizeDelta = size; rect.anchoredPosition = position;
        return rect;
    }

    /// <summary>
    /// Adds a sliced pill Image tinted with the given colour.
    /// </summary>
    private void Background(RectTransform rect, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = pill; image.type = Image.Type.Sliced; image.color = color;
    }

    /// <summary>
    /// Labels default to Ink, centred, unwrapped, with overflow allowed and no raycasts; the font
    /// is the one Host took from the page text.
    /// </summary>
    private TextMeshProUGUI Label(string name, Transform parent, string text, Vector2 size, Vector2 position, float fontSize)
    {
        TextMeshProUGUI label = Rect(name, parent, size, position).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font; label.fontSize = fontSize; label.color = Ink; label.text = text;
        label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false; label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Overflow;
        return label;
    }

    /// <summary>
    /// Draws a padlock from five pill pieces inside a 20 by 24 rect: three shackle bars, a body,
    /// and a light keyhole over the body.
    /// </summary>
    private RectTransform LockIcon(Transform parent, string name, Vector2 position)
    {
        RectTransform icon = Rect(name, parent, new Vector2(20f, 24f), position);
        foreach ((string pieceName, Vector2 size, Vector2 offset) in new[]
        {
            ("Shackle top", new Vector2(12f, 3f), new Vector2(0f, 8f)), ("Shackle left", new Vector2(3f, 9f), new Vector2(-4.5f, 4f)),
            ("Shackle right", new Vector2(3f, 9f), new Vector2(4.5f, 4f)), ("Body", new Vector2(16f, 12f), new Vector2(0f, -3f)),
            ("Keyhole", new Vector2(2f, 4f), new Vector2(0f, -3f))
        })
        {
            Image piece = Rect(pieceName, icon, size, offset).gameObject.AddComponent<Image>();
            piece.sprite = pill; piece.type = Image.Type.Sliced;
            piece.color = pieceName == "Keyhole" ? new Color32(237, 222, 191, 255) : Ink;
            piece.raycastTarget = false;
        }
        return icon;
    }

    /// <summary>
    /// Builds a vertical-only, clamped ScrollRect. Its viewport is masked by a hidden white image,
    /// and its content is stretched across the top at zero height for the caller to size.
    /// </summary>
    private ScrollRect Scroll(string name, Transform parent, Vector2 size, Vector2 position, out RectTransform body)
    {
        RectTransform scroll = Rect(name, parent, size, position);
        ScrollRect view = scroll.gameObject.AddComponent<ScrollRect>();
        RectTransform viewport = Rect("Viewport", scroll, size);
        viewport.gameObject.AddComponent<Image>().color = Color.white;
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        body = Rect("Content", viewport, Vector2.zero);
        body.anchorMin = new Vector2(0f, 1f); body.anchorMax = new Vector2(1f, 1f); body.pivot = new Vector2(.5f, 1f);
        view.viewport = viewport; view.content = body; view.horizontal = false; view.vertical = true;
        view.movementType = ScrollRect.MovementType.Clamped;
        view.scrollSensitivity = 30f;
        return view;
    }
}
