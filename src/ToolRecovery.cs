/*
 * Decides whether the emergency craft of an axe or pickaxe is offered, and answers reachability
 * and stock queries for it. CanUseEmergency allows it only when the tool recipe is an unlocked
 * catalog entry, no usable tool of that type is carried or reachable in storage, and no normal
 * build plan exists. The recipe must also stay unbuildable after adding what the player could
 * reach: stored cards, loose basic pickups, camp supplies, shakable trees and breakable sources.
 * Every reachability test goes through CanReach, which computes a NavMesh path from the player.
 */
using UnityEngine;
using UnityEngine.AI;
using System.Collections.Generic;
using System.Linq;
using static ToolSystem;

public static class ToolRecovery
{
    public static bool IsBasicMaterial(CardID card)
        => card != null && card.idNumber >= 1 && card.idNumber <= 4;
    public static bool IsRecoveryTool(CardID card)
        => card != null && (card.toolType == ToolType.Axe || card.toolType == ToolType.PickAxe);

    public static bool CanUseEmergency(RecipeScriptable recipe, IEnumerable<RecipeScriptable> catalog,
        bool editorUnlocked)
    {
        if (!Application.isPlaying || recipe == null || !IsRecoveryTool(recipe.result) || recipe.resultQuantity != 1 ||
            catalog == null || CardManager.Instance == null || playerMovement.Instance == null ||
            CardenSave.WritesSuspended) return false;
        // Built once so both plan checks read the same list.
        var recipes = catalog.ToList();
        // An existing build plan or a usable tool of the wanted type means the normal route
        // already works.
        if (!craftingTable.IsCatalogRecipe(recipe, editorUnlocked) || !craftingTable.IsRecipeUnlocked(recipe) ||
            HasUsableTool(recipe.result.toolType) ||
            CraftingBuildPlan.TryCreate(recipe, recipes, editorUnlocked, out _)) return false;
        if (!NavMesh.SamplePosition(playerMovement.Instance.transform.position, out _, 8f, NavMesh.AllAreas))
            return false;

        // Reachable stock per card ID, each entry capped at 4096 by Add; the supply, tree and
        // breakable checks below set an ID straight to that cap.
        var available = new Dictionary<int, int>();
        foreach (var box in Object.FindObjectsByType<CardStorageBox>(FindObjectsInactive.Exclude))
            if (OwnedBox(box) && CanReach(box.transform.position))
                foreach (var card in CardManager.Instance.cardIDs)
                    if (card != null) Add(available, card.idNumber, box.StoredCount(card.idNumber));
        // Loose pickups count one each, and only for IDs 1 to 4 that have a Rigidbody above them
        // and are not shop stock.
        foreach (var pickup in Object.FindObjectsByType<cardInfo>(FindObjectsInactive.Exclude))
            if (IsBasicMaterial(pickup.cardID) &&
                pickup.GetComponentInParent<Rigidbody>() != null &&
                pickup.GetComponentInParent<BoatShopStockItem>() == null &&
                CanReach(pickup.transform.position)) Add(available, pickup.cardID.idNumber, 1);
        if (CampRecoverySupplies.Instance != null)
        {
            if (CampRecoverySupplies.Instance.HasReachableSupply(1)) available[1] = 4096;
            if (CampRecoverySupplies.Instance.HasReachableSupply(3)) available[3] = 4096;
        }
        foreach (var tree in Object.FindObjectsByType<TreeAppleDrop>(FindObjectsInactive.Exclude))
            if (!tree.IsPalm && tree.CanShake && CanReach(tree.transform.position))
            {
                available[1] = 4096;
                break;
            }
        // Trees count only when a usable axe exists and rocks only when a usable pickaxe exists; a
        // tree fills ID 2 and a rock fills ID 4.
        bool wood = HasUsableTool(ToolType.Axe), stone = HasUsableTool(ToolType.PickAxe);
        foreach (var source in Object.FindObjectsByType<breakableLogic>(FindObjectsInactive.Exclude))
            if (!source.hasTriggeredBreak && source.currentDurability > 0)
            {
                bool tree = wood && source.CompareTag("Tree-Interactive");
                bool rock = stone && source.CompareTag("Rock-Interactive");
                if ((tree || rock) && CanReach(source.transform.position))
                    available[tree ? 2 : 4] = 4096;
            }
        // Allowed only if the recipe still cannot be built with this stock. Held quantity below
        // zero counts as zero, and the sum is capped at the card's MaximumQuantity, worked in long
        // so it cannot overflow.
        return !CraftingBuildPlan.CanBuildFrom(recipe, recipes, editorUnlocked, card =>
        {
            if (card.IsCurrency)
                return coinFXScript.Balance;
            return (int)System.Math.Min((long)card.MaximumQuantity, (long)Mathf.Max(0, card.quantity)
                                    + (available.TryGetValue(card.idNumber, out int count) ? count : 0));
        });
    }

    static void Add(Dictionary<int, int> stock, int id, int count)
    {
        stock.TryGetValue(id, out int current);
        // Example: a current 4000 plus 200 stores 4096.
        stock[id] = (int)System.Math.Min(4096L, (long)current + count);
    }

    /// <summary>
    /// Leaves out daily supply boxes and boxes that belong to shop stock.
    /// </summary>
    static bool OwnedBox(CardStorageBox box)
        => !box.IsDailySupply && box.GetComponentInParent<BoatShopStockItem>() == null;

    /// <summary>
    /// Sums one ID across owned, reachable boxes, giving 0 when none hold it.
    /// </summary>
    public static int StoredBasics(int id)
        => Object.FindObjectsByType<CardStorageBox>(FindObjectsInactive.Exclude)
            .Where(box => OwnedBox(box) && box.StoredCount(id) > 0 && CanReach(box.transform.position))
            .Sum(box => box.StoredCount(id));

    public static bool HasUsableTool(ToolType type)
    {
        if (CardManager.Instance == null) return false;
        var boxes = Object.FindObjectsByType<CardStorageBox>(FindObjectsInactive.Exclude);
        foreach (var card in CardManager.Instance.cardIDs)
        {
            if (card == null || card.toolType != type) continue;
            // A carried tool needs a quantity above zero and usable durability; failing that, any
            // owned, reachable box storing a usable one counts.
            if (card.quantity > 0 && card.CanUseDurability) return true;   // carried tool
            foreach (var box in boxes)
                if (OwnedBox(box) && box.HasUsableStoredTool(card.idNumber) &&
                    CanReach(box.transform.position)) return true;         // reachable stored tool
        }
        return false;
    }

    public static bool CanReach(Vector3 point)
    {
        Transform player = playerMovement.Instance != null ? playerMovement.Instance.transform : null;
        // Fails when there is no player, when no NavMesh point lies within 8 units of the player,
        // or when MapRoutePath cannot choose route endpoints; each call computes a full path.
        if (player == null || !NavMesh.SamplePosition(player.position, out NavMeshHit navmeshHit, 8f, NavMesh.AllAreas)
            || !MapRoutePath.TryOrigin(navmeshHit.position, point, player, out Vector3 origin)
            || !MapRoutePath.TryDestination(point, origin, player, out Vector3 destination, 3f, true))
            return false;
        var path = new NavMeshPath();
        return NavMesh.CalculatePath(origin, destination, NavMesh.AllAreas, path)
            && path.status == NavMeshPathStatus.PathComplete
            && MapRoutePath.Build(path, player) != null;
    }
}
