/*
 * Decides whether to drop a recovery log: only when card 2 is not held, stored, lying loose and
 * reachable, or craftable, no usable axe exists, and the player is near the navmesh.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TreeLogRecovery
{
    public static GameObject LogPrefab => Resources.Load<GameObject>("ToolRecovery/Log");

    public static bool ShouldDrop(bool usableAxe, bool accessibleLog, bool craftableLog) => !usableAxe && !accessibleLog && !craftableLog;

    public static bool NeedsLog()
    {
        if (!Application.isPlaying || CardManager.Instance == null || playerMovement.Instance == null || CardenSave.WritesSuspended) return false;
        CardID owned = CardManager.Instance.GetCardById(2);
        if (owned == null || owned.quantity > 0 || ToolRecovery.HasUsableTool(ToolSystem.ToolType.Axe)) return false;
        if (!UnityEngine.AI.NavMesh.SamplePosition(playerMovement.Instance.transform.position, out _, 8f, UnityEngine.AI.NavMesh.AllAreas)) return false;
        var loose = new Dictionary<int, int>(); var loosePieces = new HashSet<Rigidbody>();
        // Each Rigidbody is counted once, and it is marked even when it is unreachable; pieces
        // inside shop stock are ignored.
        foreach (var c in Object.FindObjectsByType<cardInfo>(FindObjectsInactive.Exclude))
        { var body = c.GetComponentInParent<Rigidbody>(); if (ToolRecovery.IsBasicMaterial(c.cardID) && body != null && c.GetComponentInParent<BoatShopStockItem>() == null && loosePieces.Add(body) && ToolRecovery.CanReach(c.transform.position)) { loose.TryGetValue(c.cardID.idNumber, out int n); loose[c.cardID.idNumber] = n + 1; } }
        if (ToolRecovery.StoredBasics(2) > 0 || loose.ContainsKey(2)) return false;
        var selected = craftingTable.Instance != null ? craftingTable.Instance.allRecipes : null;
        // Craftability counts held, stored and loose pieces per card, capped at the card's
        // maximum, and uses the coin balance for currency; without a crafting table only this
        // card's recipe is offered.
        bool craftable = owned.recipe != null && owned.recipe.result == owned && CraftingBuildPlan.CanBuildFrom(owned.recipe, selected ?? new List<RecipeScriptable> { owned.recipe },
            WorldEditorProgression.IsUnlocked,
            card => card.IsCurrency ? coinFXScript.Balance : (int)System.Math.Min(card.MaximumQuantity, (long)Mathf.Max(0, card.quantity) + ToolRecovery.StoredBasics(card.idNumber) + (loose.TryGetValue(card.idNumber, out int pieces) ? pieces : 0)));
        return ShouldDrop(false, false, craftable);
    }
}
