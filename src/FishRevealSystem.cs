using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;

public class FishRevealSystem : MonoBehaviour
{
    public CardHandsAnimationLogic CardHandsAnimationLogicScript;

    public List<FishVarietiesManager> fishList; // Holds all legal fish profiles.

    [Header("UI References")]
    public TextMeshProUGUI fishNameLabel;
    public TextMeshProUGUI fishDescriptionLabel;
    public TextMeshProUGUI timesCaughtLabel;
    public Image mainImage;

    // Reveals the locked catch and displays it in the UI.
    public void DisplayRandomFish()
    {
        FishVarietiesManager lockedCatch = FishingManager.Instance != null ? FishingManager.Instance.LockedCatch : null;
        if (lockedCatch == null)
        {
            Debug.LogWarning("Invalid fish data.");
            return;
        }

        Debug.Log($"Revealing locked catch: {lockedCatch.collectibleName} (ID: {lockedCatch.ID})");
        // The reveal can still be refused here; nothing is awarded unless TryRevealCatch succeeds,
        // so a repeat call does not award rewards twice.
        if (FishingManager.Instance == null || !FishingManager.Instance.TryRevealCatch())
            return;
        CardenLootRewards.AwardCatch(lockedCatch);
        CardenMilestoneRewards.FishDiscovered(lockedCatch);
        if (lockedCatch.FishType == "Fish" && playerMovement.Instance != null)
            CecilEveningOuting.RecordFish(playerMovement.Instance.transform.position);
        ShowFish(lockedCatch);
    }
    // Displays the selected fish’s information in the UI.
    private void ShowFish(FishVarietiesManager fishData)
    {
        // First catch only: runs the new-catch alert and notification once per fish profile.
        if (!fishData.hasBeenCaught)
        {
            fishData.hasBeenCaught = true; // Mark as caught in the Pokédex persistent across scenes.
            
            CardHandsAnimationLogicScript.newCatchAlert();
            NotificationManager.Instance.ShowQuestDropDown();
            NotificationManager.Instance.PlayQuestNotificationComplete("");
        }

        if (fishData.FishType == "Fish")
        {
            // Card 36 goes up by one per caught Fish only when it has room for it; quest progress
            // is reported only when the card accepts it.
            CardID card = CardManager.Instance != null ? CardManager.Instance.GetCardById(36) : null;
            if (card != null && card.CanAcceptQuantity(1))
            {
                card.AddAcquiredQuantity(1);
                if (QuestManager.Instance != null)
                    QuestManager.Instance.OnItemCollected(card.cardName, 1);
            }
        }

        if (NotificationManager.Instance != null)
        {
            
            NotificationManager.Instance.InstantiatePrefab(fishData.collectibleName, fishData.mainImage);

           

        }

        // Counted before FieldGuideProgress.Record and before the label update, so both see the
        // new total.
        fishData.timesCaught++; // Increment the count of times caught this specific item.
        FieldGuideProgress.Record(fishData);

        // Update UI with fish details.
        fishNameLabel.text = fishData.collectibleName;
        fishDescriptionLabel.text = fishData.shortInfo;
        timesCaughtLabel.text = fishData.timesCaught.ToString();
        mainImage.sprite = fishData.mainImage;

        // Achievement tracking based on fish type
        Debug.Log($"JORDAN: Checking fish type for {fishData.collectibleName}, FishType = {fishData.FishType}");

        // FishType is compared as exact, case-sensitive text; any other value counts toward no
        // achievement.
        if (fishData.FishType == "Fish")
        {
            AchievementManager.Instance.IncrementByType(AchievementData.AchievementType.Fish, 1);
        }
        else if (fishData.FishType == "Trash")
        {
            AchievementManager.Instance.IncrementByType(AchievementData.AchievementType.WaterTrash, 1);
        }
        else if (fishData.FishType == "Tire")
        {
            AchievementManager.Instance.IncrementByType(AchievementData.AchievementType.Tire, 1);
        }
    }
    // Public method that is tied to the input system of caughReel.
    public void RevealFish()
    {
        Debug.Log("RevealFish triggered");
        DisplayRandomFish(); // The only place new catch data is created: after the reel decides the fish exists.

        // Only allow advance after a successful Caught outcome, and only once per visit.
        if (FishingManager.Instance != null &&
            FishingManager.Instance.CurrentState == FishingManager.FishingState.Caught &&
            FishingManager.Instance.CatchRevealed)
        {
            if (FishingManager.Instance.FishRevealMenu != null)
            {
                FishingManager.Instance.FishRevealMenu.SetActive(true);
                FishingManager.Instance.callCaghtReel();
            }
            if (FishingManager.Instance.FishRevealAnim != null)
            {
                FishingManager.Instance.FishRevealAnim.SetBool("Reveal", true);
            }
            
        }
    }
}
