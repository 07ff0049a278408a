using System.Collections.Generic;

/// <summary>
/// Cards Cecil hands over arrive as a wrapped pack in the player's hand. Each gift key is granted
/// once; while a gift pack waits unopened, radio calls hold off.
/// </summary>
public static class CecilCardGifts
{
    const string RewardPrefix = "Cecil.Gift:";

    public static bool HasPending => PurchasedCardPacks.FindRewardPrefix(RewardPrefix) >= 0;

    /// <summary>False when the card is missing, the key was already granted or the hand has no room.</summary>
    public static bool Queue(CardID card, int amount, string key)
    {
        if (card == null || amount <= 0 || string.IsNullOrEmpty(key) || CardenSave.WritesSuspended
            || CardenSave.GetInt(key, 0) != 0) return false;
        var cards = new Dictionary<CardID, long> { { card, amount } };
        if (!PurchasedCardPacks.CanEnqueue(cards)) return false;
        PurchasedCardPacks.Enqueue(cards, true, RewardPrefix + key);
        CardenSave.SetInt(key, 1);
        CardenSave.RequestCheckpoint();
        return true;
    }
}
