/*
 * Collects a pickup at most once per instance and plays a gather or pickup sound. For cards,
 * TryCollectCard first refuses unpaid shop stock, a full coin balance or a card with no room. Only
 * then does it pass TryCollect a callback that adds coins, or adds quantity and awards rewards.
 * SuppressRewards marks an object so card pickups on it or below it still add quantity but skip
 * CardenLootRewards.
 */
using UnityEngine;

public class LootPickup : MonoBehaviour
{   
   /// <summary>
   /// Once set it is never cleared, so each instance collects only once.
   /// </summary>
   bool isCollected = false;
    [SerializeField] bool rewardEligible = true;

    public static void SuppressRewards(GameObject item)
    {
        if (item == null)
            return;
        LootPickup pickup = item.GetComponent<LootPickup>();
        // The component is added if missing so the flag has somewhere to live.
        if (pickup == null)
            pickup = item.AddComponent<LootPickup>();
        pickup.rewardEligible = false;
    }

    public bool TryCollectCard(CardID card, System.Action onCollected = null)
    {
        BoatShopStockItem unpaid = GetComponentInParent<BoatShopStockItem>();
        if (unpaid != null && unpaid.IsUnpaid) return false;
        // Currency is refused when the balance is already int.MaxValue; other cards need room for
        // one more.
        if (card == null || !gameObject.activeInHierarchy ||
            (card.IsCurrency ? coinFXScript.Balance == int.MaxValue : !card.CanAcceptQuantity(1)))
            return false;
        bool eligible = true;
        // Any LootPickup on this object or its parents, including inactive ones, that has
        // rewardEligible false blocks the reward.
        foreach (LootPickup part in GetComponentsInParent<LootPickup>(true))
            if (!part.rewardEligible) eligible = false;
        return TryCollect(() =>
        {
            if (card.IsCurrency) coinFXScript.AwardCoins(1);
            else
            {
                card.AddAcquiredQuantity(1);
                if (eligible) CardenLootRewards.AwardCard(card, 1);
            }
            GetComponentInParent<CampRecoveryPickup>()?.RecordCollected();
            onCollected?.Invoke();
        });
    }

    /// <summary>
    /// Starts loot collection once. Callers own their inventory effects.
    /// </summary>
    public bool TryCollect(System.Action onCollected)
    {
        if (isCollected)
            return false;

        isCollected = true;
        onCollected?.Invoke();
        // A tag containing "mushroom", matched case-insensitively after lowercasing, plays the
        // Gather sound; any other tag plays Pickup.
        CardenSfx.Play(gameObject.tag.ToLowerInvariant().Contains("mushroom") ? CardenSfxId.Gather : CardenSfxId.Pickup);
        return true;
    }
}
