/*
 * When it starts, sets the first Image under each listed card prefab to a stack or single-card
 * sprite based on that card's quantityCount.
 */
using UnityEngine;
using UnityEngine.UI;

public class inventoryImage_Manager : MonoBehaviour
{
    public InventoryCardID[] cardIDs;

    void Start()
    {
        UpdateAllCardImages();
    }

    public void UpdateAllCardImages()
    {
        foreach (InventoryCardID cardID in cardIDs)
        {
            UpdateCardImage(cardID);
        }
    }

    private void UpdateCardImage(InventoryCardID cardID)
    {
        if (cardID.cardPrefab != null)
        {
            Image cardImage = cardID.cardPrefab.GetComponentInChildren<Image>();
            if (cardImage != null)
            {
                // A quantity of 2 or more shows multipleCards; 0 or 1, including negative values,
                // shows singleCard.
                if (cardID.quantityCount >= 2)
                {
                    cardImage.sprite = cardID.multipleCards;
                }
                else
                {
                    cardImage.sprite = cardID.singleCard;
                }
            }
        }
    }
}
