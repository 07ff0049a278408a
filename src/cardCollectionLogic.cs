/*
 * Pages through two card catalogs eight cards at a time: the utility cards (list 0) and the
 * inventory cards (list 1). Both are copied into one working list, which drives eight image/text
 * pairs and a pulsing highlight on one of eight slot objects. plusOne moves the selected slot from
 * 1 to 8 and rolls into the next group after 8. ShowNextGroup and ShowPreviousGroup step the group
 * index and switch to the other catalog when they run past either end, which rebuilds the working
 * list. FillFreeSlots pads a short last group with cards from the other catalog before
 * UpdateCardDisplay redraws from currentGroupIndex and currentCardList.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class cardCollectionLogic : MonoBehaviour
{

    /// <summary>
    /// Source for list index 0; a null list loads as an empty group.
    /// </summary>
    public List<CardID> AllUtilityCardIds;
    /// <summary>
    /// Source for list index 1, and the padding source when list 0 is showing.
    /// </summary>
    public List<InventoryCardID> AllInventoryCardIds;
    /// <summary>
    /// Paired by index with cardNumberTexts: UpdateCardDisplay loops over this list's count and
    /// uses the same index into the text list, so that list needs at least as many entries.
    /// </summary>
    public List<Image> cardImages;
    public List<TextMeshProUGUI> cardNumberTexts;
    /// <summary>
    /// Typed as object so it can hold both card types; rebuilt by LoadCurrentCardList and appended
    /// to by FillFreeSlots.
    /// </summary>
    private List<object> currentCardList;
    /// <summary>
    /// Only ever 0 or 1, toggled with % 2 when paging past either end.
    /// </summary>
    private int currentListIndex;
    /// <summary>
    /// Zero-based; the group's first card sits at currentGroupIndex * 8 in currentCardList.
    /// </summary>
    private int currentGroupIndex;
    private const int cardsPerGroup = 8;
    /// <summary>
    /// One-based slot within the current group (1 to 8); at 0 no switch case matches, so no slot
    /// pulses.
    /// </summary>
    public int currentSelectedCard;
    public Image CurrentHighlightCard;
    public GameObject slot1;
    public GameObject slot2;
    public GameObject slot3;
    public GameObject slot4;
    public GameObject slot5;
    public GameObject slot6;
    public GameObject slot7;
    public GameObject slot8;
    /// <summary>
    /// The card at the selected slot, or null when the slot points past the end of currentCardList.
    /// </summary>
    public ScriptableObject CurrentSelectedCardObject;

    private void Start()
    {
        currentListIndex = 0;
        LoadCurrentCardList();
        // UpdateSlotSelection is not called here, so no slot pulses until the first plusOne.
        UpdateCardDisplay(); // Zeigt die erste Gruppe beim Start
    }


    /// <summary>
    /// Length of one leg of the yoyo pulse, so a full shrink-and-grow cycle takes twice this.
    /// </summary>
    public float duration = 0.3f;

    public void plusOne()
    {
        currentSelectedCard++;

        // Example: slot 8 becomes 9, which wraps to slot 1 and pages to the next group, possibly
        // switching catalogs.
        if (currentSelectedCard > cardsPerGroup)
        {
            currentSelectedCard = 1;
            ShowNextGroup();
        }

        // Example: group 2, slot 3 gives 2 * 8 + 2 = 18.
        int selectedCardIndex = currentGroupIndex * cardsPerGroup + (currentSelectedCard - 1);

        if (selectedCardIndex >= 0 && selectedCardIndex < currentCardList.Count)
        {

            object selectedCard = currentCardList[selectedCardIndex];

            // CardID is tried first, then InventoryCardID; any other entry clears the selection.
            CardID utilityCard = selectedCard as CardID;
            if (utilityCard != null)
            {
                CurrentSelectedCardObject = utilityCard;
            }
            else
            {
                InventoryCardID inventoryCard = selectedCard as InventoryCardID;
                if (inventoryCard != null)
                {
                    CurrentSelectedCardObject = inventoryCard;
                }
                else
                {
                    CurrentSelectedCardObject = null;
                }
            }
        }


        else
        {
            CurrentSelectedCardObject = null;
        }
        // Runs even when the selection is null, so the pulse always follows the slot number.
        UpdateSlotSelection();

    }

    private void UpdateSlotSelection()
    {

        // Stops every slot first so only the newly selected slot ever pulses.
        ResetAllSlotTweens();

        switch (currentSelectedCard)
        {
            case 1:
                // Scales to 0.8 and back forever (-1 loops, yoyo) until ResetAllSlotTweens kills
                // it.
                slot1.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
            case 2:
                slot2.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
            case 3:
                slot3.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
            case 4:
                slot4.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
            case 5:
                slot5.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
            case 6:
                slot6.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
            case 7:
                slot7.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
            case 8:
                slot8.transform.DOScale(0.8f, duration)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
                break;
        }
    }

    private void ResetAllSlotTweens()
    {
        slot1.transform.DOKill();
        slot2.transform.DOKill();
        slot3.transform.DOKill();
        slot4.transform.DOKill();
        slot5.transform.DOKill();
        slot6.transform.DOKill();
        slot7.transform.DOKill();
        slot8.transform.DOKill();


        // Killing a tween leaves the scale wherever it stopped, so each slot is snapped back to
        // full size.
        slot1.transform.localScale = Vector3.one;
        slot2.transform.localScale = Vector3.one;
        slot3.transform.localScale = Vector3.one;
        slot4.transform.localScale = Vector3.one;
        slot5.transform.localScale = Vector3.one;
        slot6.transform.localScale = Vector3.one;
        slot7.transform.localScale = Vector3.one;
        slot8.transform.localScale = Vector3.one;
    }
    //Lädt die Liste abhängig vom aktuellen Index
    private void LoadCurrentCardList()
    {
        // A fresh list drops any padding FillFreeSlots appended to the previous one.
        currentCardList = new List<object>();


        int index = currentListIndex;  // der aktuelle Wischzustand

        if (index == 0)
        {
            if (AllUtilityCardIds != null)
            {

                currentCardList.AddRange(AllUtilityCardIds);
            }
        }
        else if (index == 1)
        {
            if (AllInventoryCardIds != null)
            {

                currentCardList.AddRange(AllInventoryCardIds);
            }
        }
    }

    public void ShowNextGroup()
    {
        // With an empty working list, paging does nothing, so the view cannot move on to the other
        // catalog from here.
        if (currentCardList == null || currentCardList.Count == 0)
        {
            return;
        }
        // Vor-Inkrement des Gruppen-Index

        currentGroupIndex++;

        // Example with 20 cards: groups 0 to 2 exist; moving from group 2 to 3 gives 24 >= 20, so
        // the other catalog loads at group 0.
        if (currentGroupIndex * cardsPerGroup >= currentCardList.Count)
        {
            currentListIndex = (currentListIndex + 1) % 2;
            currentGroupIndex = 0;
            LoadCurrentCardList();
        }

        // Padding must come before the redraw so the empty slots of a short group show filler
        // cards.
        FillFreeSlots();
        UpdateCardDisplay();
    }
    public void ShowPreviousGroup()
    {
        if (currentCardList == null || currentCardList.Count == 0)
        {

            return;
        }
        // Vor-Dekrement des Gruppen-Index

        currentGroupIndex--;

        if (currentGroupIndex < 0)
        {
            currentListIndex = (currentListIndex + 1) % 2;
            LoadCurrentCardList();
            // Lands on the last group of the other list; 20 cards give ceil(20 / 8) - 1 = 2. An
            // empty list gives 0.
            currentGroupIndex = Mathf.Max(0, Mathf.CeilToInt(currentCardList.Count / (float)cardsPerGroup) - 1);
        }
        // Same padding and redraw order as in ShowNextGroup.
        FillFreeSlots();
        UpdateCardDisplay();
    }

    private void UpdateCardDisplay()
    {
        // An empty list returns without hiding anything, so the slots keep whatever they last
        // showed.
        if (currentCardList == null || currentCardList.Count == 0)
        {
            return;
        }

        int startIndex = currentGroupIndex * cardsPerGroup;

        for (int i = 0; i < cardImages.Count; i++)
        {
            int cardIndex = startIndex + i;
            // Positions past the end hide both the image and its text.
            if (cardIndex < currentCardList.Count)
            {
                object card = currentCardList[cardIndex];

                CardID cardID = card as CardID;
                if (cardID != null)
                {
                    cardImages[i].sprite = cardID.cardNormal;
                    cardNumberTexts[i].text = cardID.cardName;
                }
                else
                {
                    InventoryCardID invID = card as InventoryCardID;
                    if (invID != null)
                    {
                        cardImages[i].sprite = invID.singleCard;
                        cardNumberTexts[i].text = invID.cardName;
                    }
                }

                cardImages[i].gameObject.SetActive(true);
                cardNumberTexts[i].gameObject.SetActive(true);
            }
            else
            {
                cardImages[i].gameObject.SetActive(false);
                cardNumberTexts[i].gameObject.SetActive(false);
            }
        }
    }
    private void FillFreeSlots()
    {

        // Padding is appended, so it only lands at the right positions because the missing indices
        // are contiguous at the end of the list.
        int startIndex = currentGroupIndex * cardsPerGroup;

        for (int i = 0, total = cardsPerGroup; i < total; i++)
        {
            // Example: 20 cards and group 2 covering 16 to 23; slots i = 4 to 7 are missing, so
            // list 0 appends inventory cards [4 % n] to [7 % n]. The padding stays in
            // currentCardList until the next reload, which raises Count for later bounds checks.
            if ((startIndex + i) >= currentCardList.Count)
            {
                if (currentListIndex == 0 && AllInventoryCardIds != null && AllInventoryCardIds.Count > 0)
                {
                    // Utility-Gruppe: einfach im Inventory nachladen
                    InventoryCardID filler = AllInventoryCardIds[i % AllInventoryCardIds.Count];
                    currentCardList.Add(filler);
                }
                else if (currentListIndex == 1 && AllUtilityCardIds != null && AllUtilityCardIds.Count > 0)
                {
                    CardID filler = AllUtilityCardIds[i % AllUtilityCardIds.Count];
                    currentCardList.Add(filler);
                }
            }

        }
    }
}
