/*
 * Decides which items the boat shop offers and which cards a mystery pack gives, both driven by
 * the HQ tier read from the save. Every path first filters the catalog through EligibleItems, then
 * draws with PickWeighted, which picks a tier bucket by that tier's Distribution weights and then
 * an item uniformly inside the bucket. Daily stock and per-slot picks seed System.Random from the
 * day (and slot), so the same day, tier, editor state and catalog give the same items. Mystery
 * packs draw four cards from a generator the caller supplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Boat/Shop Catalog")]
public sealed class BoatShopCatalog : ScriptableObject
{
    public enum StockTier { Good = 1, Better = 2, Best = 3 }

    [Serializable]
    public sealed class Distribution
    {
        [Min(0)] public int good, better, best;
        public Distribution(int good, int better, int best){ this.good=good; this.better=better; this.best=best; }
        /// <summary>
        /// Tier 1 reads good, tier 2 reads better and any other value reads best; negative weights
        /// count as 0.
        /// </summary>
        public int Weight(int tier) => Mathf.Max(0, tier==1 ? good : tier==2 ? better : best);
    }

    [Serializable]
    public sealed class Item
    {
        public bool mysteryPack;
        public CardID card;
        public GameObject displayPrefab;
        [Min(1)] public int coins = 1, quantity = 1;
        [Tooltip("Shop-only rotation applied after sizing; does not modify the source prefab.")]
        public Vector3 displayEuler;
        public bool orientationReviewed;
        [Tooltip("The minimum HQ tier required. Higher tiers retain lower-tier supplies.")]
        public StockTier minimumTier = StockTier.Good;
    }

    public List<Item> items = new List<Item>();
    [Min(1)] public int dailySlots = 4;
    [Header("Relative tier weights at each HQ level")] public Distribution hq1Distribution = new Distribution(100,0,0);
    public Distribution hq2Distribution = new Distribution(40,60,0); public Distribution hq3Distribution = new Distribution(20,30,50);

    /// <summary>
    /// A saved HQ level of 0 or less gives Good, 1 gives Better, and 2 or more gives Best.
    /// </summary>
    public static StockTier CurrentTier => TierForCompletedHQUpgrades(CardenSave.GetInt("Upgrades.HQ.Level",0));
    public static StockTier TierForCompletedHQUpgrades(int completedUpgrades) => (StockTier)(Mathf.Clamp(completedUpgrades,0,2)+1);
    private List<Item> EligibleItems(StockTier tier, bool editorUnlocked)
    {
        int level=Mathf.Clamp((int)tier,(int)StockTier.Good,(int)StockTier.Best);
        // Items whose minimumTier is at or below the clamped level pass, so a Best shop still
        // stocks Good and Better items; a minimumTier below Good counts as Good.
        return items.FindAll(item=>item != null && IsDemoCard(item.card) && item.displayPrefab != null && item.coins>0 && item.quantity>0
            && !item.card.IsCurrency && Mathf.Max((int)StockTier.Good,(int)item.minimumTier)<=level
            && IsEditorStockAvailable(item.card,editorUnlocked));
    }
    public static bool RequiresEditor(CardID card) => card!=null && (card.editorPrefab!=null || (card.cardTypes!=null && card.cardTypes.Contains(CardID.CardType.Editor)));
    public static bool IsDemoCard(CardID card) => card!=null && card.cardTypes!=null && card.cardTypes.Contains(CardID.CardType.Demo);
    public static bool IsAllowedOffer(Item offer) => offer!=null && (offer.mysteryPack || IsDemoCard(offer.card));

    public List<PurchasedCardPacks.Entry> RollMysteryPack(System.Random random)
    {
        StockTier tier=CurrentTier;
        List<Item> pool=EligibleItems(tier,WorldEditorProgression.IsUnlocked);
        // Default-hand cards and cards without a card prefab are never pack rewards.
        pool.RemoveAll(item=>item.card.IsDefaultHand || item.card.cardPrefab==null);
        List<PurchasedCardPacks.Entry> entries=new List<PurchasedCardPacks.Entry>();
        // Picks are not removed from the pool, so one card can appear several times in a pack.
        for(int i=0;i<4 && pool.Count>0;i++){
            Item picked=PickWeighted(pool,tier,random);
            entries.Add(new PurchasedCardPacks.Entry{cardId=picked.card.idNumber,quantity=1});
        }
        // Fewer than four entries happens when the pool is empty, and the caller then gets null.
        return entries.Count==4 ? entries : null;
    }

    public static bool IsEditorStockAvailable(CardID card,bool editorUnlocked)
        => !RequiresEditor(card) || editorUnlocked;
    public bool IsMysteryRewardAvailable(CardID card,StockTier tier,bool editorUnlocked)
    {
        // Repeats the EligibleItems and RollMysteryPack filters for one card; any catalog entry
        // for that card that meets the tier rule is enough.
        if(!IsDemoCard(card) || card.IsCurrency || card.IsDefaultHand || card.cardPrefab==null || !IsEditorStockAvailable(card,editorUnlocked)) return false;
        int level=Mathf.Clamp((int)tier,(int)StockTier.Good,(int)StockTier.Best);
        return items.Exists(item=>item!=null && item.card==card && item.displayPrefab!=null && item.coins>0 && item.quantity>0 && Mathf.Max((int)StockTier.Good,(int)item.minimumTier)<=level);
    }
    public static bool IsAllowedMysteryReward(CardID card)
    {
        // Loads the catalog from Resources on every call; if the asset is missing, every card is
        // disallowed.
        BoatShopCatalog catalog=Resources.Load<BoatShopCatalog>("Story/BoatShopCatalog");
        return catalog!=null && catalog.IsMysteryRewardAvailable(card,CurrentTier,WorldEditorProgression.IsUnlocked);
    }
    private Item PickWeighted(List<Item> pool,StockTier tier,System.Random random)
    {
        if(pool.Count==0) return null;
        Distribution distribution=tier==StockTier.Good?hq1Distribution:tier==StockTier.Better?hq2Distribution:hq3Distribution;
        int[] counts=new int[3];
        foreach(Item item in pool) counts[Mathf.Clamp((int)item.minimumTier,(int)StockTier.Good,(int)StockTier.Best)-1]++;
        double total=0;
        // Only buckets that hold items add their weight, so an empty bucket's share goes to the
        // others: at Best (20/30/50) with no Best items, Good gets 20 of 50 and Better gets 30 of
        // 50.
        for(int tierIndex=0;tierIndex<3;tierIndex++) if(counts[tierIndex]>0) total+=distribution?.Weight(tierIndex+1) ?? 0;
        // All-zero weights, or a null distribution, fall back to a uniform pick over the whole
        // pool.
        if(total<=0) return pool[random.Next(pool.Count)];
        double point=random.NextDouble()*total;
        for(int tierIndex=0;tierIndex<3;tierIndex++)
        {
            if(counts[tierIndex]==0) continue;
            int weight=distribution.Weight(tierIndex+1);
            // Walks the buckets subtracting weights: with 40/60/0 and point 55, Good's 40 is
            // subtracted and the remaining 15 lands in Better, whose items are then picked
            // uniformly.
            if(point>=weight){point-=weight;continue;}
            int picked=random.Next(counts[tierIndex]);
            foreach(Item item in pool) if(Mathf.Clamp((int)item.minimumTier,1,3)==tierIndex+1 && picked--==0) return item;
        }
        return null;
    }
    public Item PickForSlot(int day,int slot)
       =>PickForSlot(day,slot,CurrentTier);
    public Item PickForSlot(int day,int slot,StockTier tier)
       =>PickForSlot(day,slot,tier,WorldEditorProgression.IsUnlocked);
   public Item PickForSlot(int day,int slot,StockTier tier,bool editorUnlocked)
    {
        List<Item> pool=EligibleItems(tier,editorUnlocked);
        if(pool.Count==0) return null;
        // Days below 1 seed as day 1; with slot 0 the seed equals SelectForDay's, so for the same
        // tier and editor state slot 0 repeats that day's first pick.
        System.Random random=new System.Random(Mathf.Max(1,day)*73856093 ^ slot*19349663);
        return PickWeighted(pool,(StockTier)Mathf.Clamp((int)tier,(int)StockTier.Good,(int)StockTier.Best),random);
    }
    public List<Item> SelectForDay(int day)
      =>SelectForDay(day,CurrentTier);
    public List<Item> SelectForDay(int day,StockTier tier)
    {
        List<Item> remaining=EligibleItems(tier,WorldEditorProgression.IsUnlocked);
        List<Item> selected=new List<Item>();
        if(remaining.Count==0) return selected;
        System.Random random=new System.Random(Mathf.Max(1,day)*73856093);
        // At least one item is drawn even if dailySlots is below 1, and never more than the
        // eligible count.
        int count=Mathf.Min(Mathf.Max(1,dailySlots),remaining.Count);
        for(int i=0;i<count;i++)
        {
            Item pick=PickWeighted(remaining,(StockTier)Mathf.Clamp((int)tier,(int)StockTier.Good,(int)StockTier.Best),random);
            selected.Add(pick);
            // Removing each pick keeps the day's list free of repeats.
            remaining.Remove(pick);
        }
        return selected;
    }
}
