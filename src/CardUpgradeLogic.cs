using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class CardUpgradeLogic : MonoBehaviour
{
    public CardHandsLogic CardHandsLogicScript;
    public CardID currentCardData; // Assign a CardID object from the Inspector

    public List<CardID> cardIDList; // Holds all card scriptable objects assigned in the Inspector
    public Transform cardParent; //put cardparent here so you can access it. 
    #region card data in inspector
    // Card scriptable object references (all variables kept)
    public CardID axeScriptable;
    public CardID pickAxeScriptable;
    public CardID shovelScriptable;
    public CardID fishingRodScriptable;
    #endregion
    /* Function to dynamically assign CardID from a list */
    public void AssignCurrentCardData(int index)
    {
        // Bounds check keeps a bad index from throwing; on failure currentCardData keeps its
        // previous value rather than being cleared.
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

    /* Function to handle a card when it is broken and durability is 0 */
    private void HandleCardDepletion()
    {
        // Only reports a missing card; nothing else happens here when the card breaks.
        if (currentCardData == null)
        {
            Debug.LogError("currentCardData is not assigned.");
        }
    }
    /* Function to refresh durability */
    public void durabilityRefresh()
    {
        if (currentCardData == null)
        {
            Debug.LogError("currentCardData is null! Make sure to assign it before calling durabilityRefresh().");
            return;
        }
        // Cards that do not use durability never log or become broken, whatever their durability
        // value.
        if (!currentCardData.UsesDurability)
        {
            return;
        }

        // This method does not change durability; it only reads the value already stored, so the
        // log reports it after some other code has lowered it.
        Debug.Log($"{currentCardData.cardName} (ID: {currentCardData.idNumber}) durability decreased to {currentCardData.durability}");


        /*if statement you are about to witness simply states that the durability may not be above zero. If the durability of the currentCardData is 0 or less, the if block executes */
        if (currentCardData.durability <= 0)
        {
            Debug.Log(currentCardData.cardName + " has no durability left.");
            // The broken flag is set on the shared CardID asset itself, so every holder of that
            // reference sees it.
            currentCardData.isBroken = true;
            /* Handles card depletion */
            HandleCardDepletion();
        }

    }
}
