/*
 * Reads and writes the merchant's 0/1 progress flags in CardenSave and works out sale prices.
 * Thanks and the introduction request a checkpoint, but using the discount does not.
 */
using UnityEngine;

public static class BoatMerchantSales
{
    public const string ThanksKey = "Boat.Merchant.DockThanks.v1";
    public const string DiscountUsedKey = "Boat.Merchant.FirstPurchaseDiscountUsed.v1";
    public const string IntroductionKey = "Boat.Merchant.IntroductionComplete.v1";
    public static bool HasIntroducedBoat
    => CardenSave.GetInt(IntroductionKey, 0) == 1;
    public static bool HasThankedPlayer
    => CardenSave.GetInt(ThanksKey, 0) == 1;
    public static bool DiscountAvailable
    => CardenSave.GetInt(DiscountUsedKey, 0) == 0;
    /// <summary>
    /// Null when no PushPullLogic instance exists.
    /// </summary>
    public static BoatShoppingCart Cart
    => PushPullLogic.Instance != null
    ? PushPullLogic.Instance.GetComponent<BoatShoppingCart>()
    : null;
    /// <summary>
    /// Half the subtotal, rounded up. For example, 7 gives 3+1, which is 4.
    /// </summary>
    public static long Price(long subtotal, bool discounted)
    => discounted ? subtotal / 2 + subtotal % 2 : subtotal;
    public static void MarkThanked()
    {
        CardenSave.SetInt(ThanksKey, 1);
        CardenSave.RequestCheckpoint();
    }
    public static void ConsumeDiscount()
    => CardenSave.SetInt(DiscountUsedKey, 1);
    public static void CompleteIntroduction()
    {
        CardenSave.SetInt(IntroductionKey, 1);
        CardenSave.RequestCheckpoint();
    }
}
