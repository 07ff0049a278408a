using UnityEngine;

[CreateAssetMenu(fileName = "NewInventoryCardID", menuName = "Card/ID/Inventory")]
public class InventoryCardID : ScriptableObject
{
    // Card Name
    public string cardName;

    // Inventory card ID #
    public int idNumber; // 10 dev bag, 11 dev backpack , 12 comp backpack, 101 Notebook Page, 102 field guide card, 103 bug jar card, 200 goldfish

    public GameObject cardPrefab;

    public bool isLocked;

    public int quantityCount;

    public bool isEmpty;

    public bool multiCardCheck;

    public Sprite multipleCards;

    public Sprite singleCard;

    public Sprite EmptyCard;
}
