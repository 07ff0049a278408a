/*
 * Copies each listed card's normal sprite onto the "Icon" image of every hand card with the same
 * idNumber, once at start and again whenever the in-use flag is toggled.
 */
using UnityEngine;
using UnityEngine.UI;

public class cardUpgradeImageManager : MonoBehaviour
{
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;

    public CardID[] cardIDs;

    public bool isCardInUse;

    private void Start()
    {
        UpdateAllCardImages();
    }

    public void UpdateAllCardImages()
    {
        // With no array nothing is updated; null entries are skipped one by one.
        if (cardIDs == null)
            return;

        foreach (CardID cardID in cardIDs)
            UpdateCardImage(cardID);
    }

    // Sets the card's normal art on every matching card in the hand and returns it.
    public Sprite UpdateCardImage(CardID cardID)
    {
        if (cardID == null)
            return null;

        Sprite sprite = cardID.cardNormal;

        TestingHand hand = TestingHand.Instance;
        if (hand != null)
        {
            foreach (RectTransform handCard in hand.cards)
            {
                if (handCard == null)
                    continue;

                cardInfo handCardInfo = handCard.GetComponentInChildren<cardInfo>(true);
                // Cards are matched by idNumber, so different CardID assets sharing a number also
                // match.
                if (handCardInfo == null || handCardInfo.cardID == null || handCardInfo.cardID.idNumber != cardID.idNumber)
                    continue;

                // Find searches direct children only; cards without an "Icon" child are skipped.
                Image icon = handCard.Find("Icon")?.GetComponent<Image>();
                if (icon != null)
                    icon.sprite = sprite;
            }
        }

        // The sprite is returned even when no hand exists or no card matched.
        return sprite;
    }

    public void ToggleCardInUse()
    {
        isCardInUse = !isCardInUse;
        UpdateAllCardImages();
    }
}
