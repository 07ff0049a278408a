/*
 * Prepares the tool cards a quest activity needs. It checks whether each tool is already usable,
 * writes dialogue saying which missing tools are gifted and which must be crafted, and queues
 * one-time gifts. WithTools only builds text and changes nothing, while GiveMissing queues the
 * cards, grants recipes and requests a save checkpoint. ToolsForActivity maps activity numbers to
 * tool card ids for GiveForActivity.
 */
using System.Linq;
using UnityEngine;
using static PurchasedCardPacks;

public static class QuestToolPreparation
{
    public const string GiftPrefix = "Cecil.ToolGift.v1.";
    /// <summary>
    /// A tool is giftable only while its card exists and its own save key, GiftPrefix plus the id,
    /// still reads 0.
    /// </summary>
    public static bool CanGive(int id) =>
        CardManager.Instance?.GetCardById(id) != null && CardenSave.GetInt(GiftPrefix + id, 0) == 0;

    /// <summary>
    /// Only id 46 takes "an"; every other id gets "a", including unknown ids that fall back to
    /// "tool".
    /// </summary>
    private static string Article(int id) => id == 46 ? "an Axe" : "a " + ToolName(id);
    public static string ToolName(int id) => id switch
    {
        46 => "Axe",
        45 => "Pickaxe",
        49 => "Shovel",
        88 => "Net",
        35 => "Fishing Rod",
        32 => "BBQ Pit",
        59 => "Water Can",
        76 => "Hammer",
        34 => "Crafting Table",
        _ => "tool"
    };

    public static bool Available(int id)
    {
        // A tool counts as available if any of these holds: copies are pending; an owned card is
        // usable (quantity above 0, not broken, and durability left when it uses durability); a
        // crafting table is placed, for id 34; or a placed BBQ qualifies, for id 32. Before outing
        // stage 4 any BBQ qualifies, and after that only one within 15 units of the waterfall.
        if (PendingQuantity(id) > 0) return true;
        var card = CardManager.Instance?.GetCardById(id);
        if (card != null && card.quantity > 0 && !card.isBroken && (!card.UsesDurability || card.durability > 0)) return true;
        if (id == 34 && Object.FindAnyObjectByType<craftingTable>() != null) return true;
        if (id == 32)
            foreach (var bbq in Object.FindObjectsByType<BBQSlider>(FindObjectsSortMode.None))
                if (CecilEveningOuting.Stage < 4 || Vector3.Distance(bbq.transform.position, CecilEveningOuting.Waterfall) < 15f) return true;
        return false;
    }

    public static string WithTools(string activity, params int[] tools)
    {
        if (CardManager.Instance == null) return activity;
        int[] missing = tools.Distinct().Where(id => !Available(id)).ToArray();
        if (missing.Length == 0) return activity;
        int[] gifts = missing.Where(CanGive).ToArray(), craft = missing.Where(id => !CanGive(id)).ToArray();
        string intro = gifts.Length == 0 ? "" : "I've got " + string.Join(" and ", gifts.Select(Article)) + " for you to get started. " + (gifts.All(id => id == 34) ? "Place it on clear ground to craft tools from the recipes in your field guide. " : "If you need another later, you can craft one at your crafting table. The recipe is in your field guide. ");
        if (craft.Length != 0)
        {
            // The table hint depends on whether a table is already placed, only a table card is
            // held, or neither.
            string table = Object.FindAnyObjectByType<craftingTable>() != null ? "Use your crafting table" : (CardManager.Instance.GetCardById(34)?.quantity ?? 0) > 0 ? "Place your crafting table on clear ground" : "Unpack your suitcase to get your crafting table card, then place the table on clear ground";
            if (craft.Contains(34)) intro += "Pick up the crafting table where you placed it, or check your suitcase for its card. ";
            // The crafting table is taken out of the craft list after its own pick-up hint, so it
            // is never told to be crafted at a table.
            craft = craft.Where(id => id != 34).ToArray();
            if (craft.Length != 0) intro += table + ", open the recipe and craft " + string.Join(" and ", craft.Select(Article)) + ". Check Recipes in your field guide for the materials. ";
        }
        return intro + activity;
    }

    public static int[] ToolsForActivity(int activity) => activity switch
    {
        1 => new[] { 46 },
        2 => new[] { 45 },
        3 or 13 => new[] { 49 },
        4 => new[] { 34 },
        5 => new[] { 49, 59 },
        6 => new[] { 88 },
        7 => new[] { 35 },
        8 => new[] { 32 },
        12 => new[] { 76 },
        14 => new[] { 59 },
        _ => System.Array.Empty<int>(),
    };
    public static void GiveForActivity(int activity) => GiveMissing(ToolsForActivity(activity));
    public static void GiveMissing(params int[] tools)
    {
        // Does nothing while save writes are suspended, when there is no card manager, or outside
        // play mode unless the save is in test mode.
        if (CardenSave.WritesSuspended || CardManager.Instance == null ||
            !Application.isPlaying && !CardenSave.IsTest) return;
        foreach (int id in tools.Distinct())
        {
            // Skips tools that are already usable or already gifted. Queue is given the same key
            // that CanGive reads.
            if (Available(id) || !CanGive(id)) continue;
            var c = CardManager.Instance.GetCardById(id);
            if (CecilCardGifts.Queue(c, 1, GiftPrefix + id))
            {
                // The recipe and the checkpoint follow only when Queue reports success.
                CecilPhaseTwo.ReceiveRecipe(c);
                CardenSave.RequestCheckpoint();
            }
        }
    }
}
