/// <summary>
/// Pays coins once per card id when a card that was locked is no longer locked. Value uses fixed
/// amounts for listed ids, 5 for tool or editor cards and for cards whose valid recipe produces
/// themselves, and 3 otherwise. A flag saved under Prefix plus the id blocks repeat awards.
/// </summary>
public static class CardenCardDiscoveryRewards
{
    public const string Prefix = "CardDiscovery.v1.";
    public static int Value(CardID card)
    {
        if (card == null || card.idNumber <= 0 || card.idNumber == 133 || CardManager.StartsDiscovered(card)) return 0;
        switch (card.idNumber)
        {
            case 26: case 32: case 69: case 101: case 104: return 20;
            case 19: case 21: case 27: case 43: case 60: case 76: case 78: return 10;
            case 77: case 79: return 5;
        }
        if (card.cardTypes != null && (card.cardTypes.Contains(CardID.CardType.Tool) || card.cardTypes.Contains(CardID.CardType.Editor))) return 5;
        if (card.recipe != null && card.recipe.HasValidDefinition && card.recipe.result == card &&
            card.idNumber != 1 && card.idNumber != 2 && card.idNumber != 3 && card.idNumber != 4) return 5;
        return 3;
    }

    public static bool TryAward(CardID card, bool wasLocked)
    {
        // Outside play mode only test saves can award, and suspended writes block any award.
        if (!UnityEngine.Application.isPlaying && !CardenSave.IsTest || CardenSave.WritesSuspended || !wasLocked || card == null || card.isLocked) return false;
        int amount = Value(card); string key = Prefix + card.idNumber;
        // A zero value or an existing flag means no coins; for example, card 26 pays 20 only the
        // first time.
        if (amount <= 0 || CardenSave.GetInt(key, 0) != 0) return false;
        CardenSave.SetInt(key, 1); coinFXScript.AwardCoins(amount);
        CardenSave.RequestCheckpoint();
        return true;
    }
}
