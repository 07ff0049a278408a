/*
 * Selects a card from cardIDList by index into currentCardData and logs its name and ID. An index
 * out of range logs an error and keeps the previous selection.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryCardUpgradeLogic : MonoBehaviour
{
    public InventoryHandsLogic InventoryHandsLogicScript;
    public InventoryCardID currentCardData;
    public List<InventoryCardID> cardIDList;
    public Transform cardParent;   // just a container for the card
    public Image mainCardImage;

    public void AssignCurrentCardData(int index)
    {
        if (index >= 0 && index < cardIDList.Count)
        {
            currentCardData = cardIDList[index];
            Debug.Log($"Current Card Data assigned: {currentCardData.cardName} (ID: {currentCardData.idNumber})");
        }
        else
        {
            Debug.LogError("Invalid card index selected.");
        }
    }

    /// <summary>
    /// Only reports a missing selection; it changes no state.
    /// </summary>
    private void HandleCardDepletion()
    {
        if (currentCardData == null)
        {
            Debug.LogError("currentCardData is not assigned.");
        }
    }
}
