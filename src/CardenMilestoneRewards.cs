/*
 * Pays coins once per category and id, marking each claim with a CardenSave flag under a versioned
 * prefix and asking for a checkpoint after each payout. The card, tool, fish, bug and recipe entry
 * points report to other tracking systems before calling TryAward, so those reports are made on
 * repeats too. Only the coins and the discovery sound depend on the first claim.
 */
using UnityEngine;

/// <summary>First successful discoveries award coins. Repeats and denied actions are deliberately rejected.</summary>
public static class CardenMilestoneRewards
{
    /// <summary>
    /// Claimed keys include this prefix, so changing it makes GetInt find no earlier claims.
    /// </summary>
    const string Prefix = "Milestones.v1.";

    /// <summary>
    /// For example, ("Fish", "81", 15) uses key "Milestones.v1.Fish.81" and returns true only on
    /// its first call. The flag is saved before coins are paid.
    /// </summary>
    public static bool TryAward(string category, string id, int coins)
    {
        if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(id) || coins <= 0) return false;
        string key = Prefix + category + "." + id;
        if (CardenSave.GetInt(key, 0) != 0) return false;
        CardenSave.SetInt(key, 1);
        coinFXScript.AwardCoins(coins);
        CardenSave.RequestCheckpoint();
        return true;
    }

    public static bool CardUsed(CardID card)
    {
        // CecilPhaseTwo.RecordUsed runs before the menu-card filter below, so menu cards are still
        // recorded.
        if (card == null || card.idNumber < 0 || card.idNumber == 24 || card.idNumber == 133) return false;
        CecilPhaseTwo.RecordUsed(card);
        // Tool cards, identified by id 30 or 31 or by the Tool type, pay 10 coins; other cards pay
        // 5.
        bool tool = card.idNumber == 31 || card.idNumber == 30 || (card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.Tool));
        if (!tool && card.idNumber != 132 && card.cardTypes != null && card.cardTypes.Contains(CardID.CardType.menu)) return false;
        return TryAward("Card", card.idNumber.ToString(), tool ? 10 : 5);
    }
    /// <summary>
    /// Returns false when CardManager.Instance is null.
    /// </summary>
    public static bool CardUsed(int id) { return CardUsed(CardManager.Instance != null ? CardManager.Instance.GetCardById(id) : null); }

    /// <summary>Rewards the card behind the currently active hand tool.</summary>
    public static bool ActiveToolUsed()
    {
        var tools = ToolSystem.Instance;
        if (tools == null || tools.currentTool == ToolSystem.ToolType.None) return false;
        // The active card is preferred, with TestingHand as a fallback. The card counts only if
        // its toolType matches the current tool, or if it is id 30 while the slingshot is active.
        CardID card = cardActionsLogic.Instance != null ? cardActionsLogic.Instance.ActiveCard : null;
        if (card == null && TestingHand.Instance != null) card = TestingHand.Instance.CurrentSelectedCard;
        if (card != null && (card.toolType == tools.currentTool || (card.idNumber == 30 && tools.currentTool == ToolSystem.ToolType.SlingShot)))
            return CardUsed(card);
        return false;
    }

    public static bool FishDiscovered(FishVarietiesManager fish)
    {
        // Only FishType "Fish" qualifies, so junk catches earn no discovery.
        if (fish == null || fish.FishType != "Fish") return false;
        CecilPhaseTwo.ActivityCompleted(35);
        CardenEarningEvents.Species(true, fish.ID.ToString());
        bool awarded = TryAward("Fish", fish.ID.ToString(), 15);
        if (awarded) CardenQueuedSfx.Play("SpeciesDiscovered", null, 1f);
        return awarded;
    }
    public static bool BugDiscovered(BugData bug)
    {
        if (bug == null) return false;
        CecilPhaseTwo.ActivityCompleted(88);
        CardenEarningEvents.Species(false, bug.bugID.ToString());
        bool awarded = TryAward("Bug", bug.bugID.ToString(), 15);
        if (awarded) CardenQueuedSfx.Play("SpeciesDiscovered", null, 1f);
        return awarded;
    }
    public static bool RecipeCrafted(RecipeScriptable recipe) { return RecipeBatchCrafted(recipe, 1); }
    /// <summary>
    /// The recap counts every batch, but the milestone is keyed by MilestoneId, so the 10 coins are
    /// paid once per recipe whatever the batch count.
    /// </summary>
    public static bool RecipeBatchCrafted(RecipeScriptable recipe, int batches)
    {
        if (recipe == null || batches <= 0) return false;
        CecilPhaseTwo.RecordCrafted(recipe.result);
        DailyActivityRecap.Record("crafts", "Recipes crafted", batches);
        return TryAward("Recipe", recipe.MilestoneId, 10);
    }
}
