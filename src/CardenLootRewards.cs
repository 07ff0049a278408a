/*
 * Holds a coin table as a ScriptableObject loaded from Resources and cached in a static field.
 * Lookups map card IDs and catch IDs to coin values, and bug rarities to four inspector fields.
 * The static Award methods first record collection or recap events and then pay coins through
 * coinFXScript, so the events are still recorded when no asset loads. Coins are paid for every
 * award, but collection feedback plays at most once every 0.15 s of unscaled time.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Editable loot table. Coins always go through coinFXScript.
/// </summary>
[CreateAssetMenu(menuName = "Carden/Loot Coin Rewards")]
public sealed class CardenLootRewards : ScriptableObject
{
    [System.Serializable]
    public class Entry
    {
        /// <summary>
        /// No lookup reads label; only id and coins are matched and paid.
        /// </summary>
        public string label; public int id; [Min(0)] public int coins;
        public Entry(string label, int id, int coins) { this.label = label; this.id = id; this.coins = coins; }
    }

    [Tooltip("Inventory CardID values. Unknown items do not award coins until configured.")]
    public List<Entry> cards;
    [Tooltip("FishVarietiesManager IDs, including caught trash. Separate from CardIDs.")]
    public List<Entry> catches;

    [Header("Bug rarity")]
    [Min(0)] public int commonBug = 10;
    [Min(0)] public int uncommonBug = 20;
    [Min(0)] public int rareBug = 40;
    [Min(0)] public int ultraRareBug = 75;
    [Tooltip("Reserved for direct grass/weed inventory collection; existing grass drops pay for the actual seed/item collected.")]
    [Min(0)] public int grass = 1;

    /// <summary>
    /// If the asset is missing, this returns null and cached stays null, so every later access
    /// tries the load again.
    /// </summary>
    public static CardenLootRewards Settings
    {
        get
        {
            if (cached == null) cached = Resources.Load<CardenLootRewards>("CardenLootRewards");
            return cached;
        }
    }

    static CardenLootRewards cached;
    static float nextFeedbackAt;

    /// <summary>
    /// Statics are cleared at subsystem registration, so the cache and the throttle do not carry
    /// over between play sessions when domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntime() { cached = null; nextFeedbackAt = 0f; }

    /// <summary>
    /// These lists are the defaults for a newly created asset; values serialized in the asset
    /// replace them when it loads.
    /// </summary>
    public CardenLootRewards()
    {
        cards = new List<Entry>
        {
            new Entry("Dirt", 90, 1), new Entry("Sand", 7, 1), new Entry("Pebble", 3, 1),
            new Entry("Branch", 1, 1), new Entry("Seed", 5, 0), new Entry("Rock", 4, 1),
            new Entry("Nuts", 17, 2), new Entry("Berry", 15, 2), new Entry("Bamboo", 10, 2),
            new Entry("Log", 2, 3), new Entry("Apple", 16, 3), new Entry("Mushroom", 18, 3),
            new Entry("Coal", 12, 2), new Entry("Carrot", 29, 6), new Entry("Pepper", 138, 6),
            new Entry("Mushroom Seed", 73, 1), new Entry("Carrot Seed", 74, 1),
            new Entry("Pepper Seed", 75, 1), new Entry("Copper", 21, 15), new Entry("Zinc", 60, 15),
            new Entry("Crystal", 26, 30), new Entry("Diamond", 69, 75), new Entry("Coin", 132, 1)
        };
        catches = new List<Entry>
        {
            new Entry("Peach Fin", 81, 15), new Entry("Purple Perch", 83, 20),
            new Entry("Marsh Trout", 82, 25), new Entry("Swamptail Cod", 86, 30),
            new Entry("Rusty Can", 85, 5), new Entry("Old Boot", 84, 5), new Entry("Old Tire", 87, 10)
        };
    }

    /// <summary>
    /// The first matching id wins if ids repeat, and a negative value counts as 0. A null list or
    /// an unknown id also gives 0; for example, id 26 in cards gives 30.
    /// </summary>
    static int Find(List<Entry> entries, int id)
    {
        if (entries != null) foreach (var entry in entries)
            if (entry != null && entry.id == id) return Mathf.Max(0, entry.coins);
        return 0;
    }
    public int CardValue(int id) { return Find(cards, id); }
    public int CatchValue(int id) { return Find(catches, id); }
    /// <summary>
    /// Any rarity not listed here pays 0.
    /// </summary>
    public int BugValue(BugData.Rarity rarity)
    {
        switch (rarity)
        {
            case BugData.Rarity.Common:    return Mathf.Max(0, commonBug);
            case BugData.Rarity.Uncommon:  return Mathf.Max(0, uncommonBug);
            case BugData.Rarity.Rare:      return Mathf.Max(0, rareBug);
            case BugData.Rarity.UltraRare: return Mathf.Max(0, ultraRareBug);
        }
        return 0;
    }

    public static void AwardCard(CardID card, int amount = 1)
    {
        if (card == null || amount <= 0) return;
        CardenEarningEvents.Collected(card, amount);
        if (Settings == null) return;
        // The product is computed in long and capped, so a large amount cannot wrap to a negative
        // int and be dropped by Award's coins <= 0 check.
        Award((int)System.Math.Min(int.MaxValue, (long)Settings.CardValue(card.idNumber) * amount));
    }
    public static void AwardCatch(FishVarietiesManager fish)
    {
        if (fish != null)
        {
            // Two recap entries are written per catch: a shared fish or junk tally, and a
            // per-species entry keyed by "catch:" plus the ID.
            DailyActivityRecap.Record(fish.IsJunk ? "junk" : "fish", fish.IsJunk ? "Junk fished out" : "Fish caught", 1);
            DailyActivityRecap.Record("catch:" + fish.ID, fish.collectibleName + " caught", 1);
        }
        if (fish != null && Settings != null) Award(Settings.CatchValue(fish.ID));
    }
    public static void AwardBug(BugData bug)
    {
        if (bug != null) { DailyActivityRecap.Record("bugs", "Bugs caught", 1); DailyActivityRecap.Record("bug:" + bug.bugID, bug.bugName + " caught", 1); }
        if (bug != null && Settings != null) Award(Settings.BugValue(bug.rarity));
    }

    /// <summary>
    /// Zero values are ignored, so a 0-coin entry such as Seed neither pays nor plays feedback.
    /// Within 0.15 s of the last feedback, coins are still paid but feedback is skipped.
    /// </summary>
    static void Award(int coins)
    {
        if (coins <= 0) return;
        coinFXScript.AwardCoins(coins);
        // Feedback is throttled when many rewards arrive at once.
        if (Time.unscaledTime < nextFeedbackAt) return;
        nextFeedbackAt = Time.unscaledTime + .15f;
        coinFXScript.PlayCollectionFeedback(true);
    }
}
