/*
 * Recipe asset holding ingredient amounts and a result. TryCraft checks affordability and capacity
 * through TryGetCosts, spends the ingredients, adds the output and reports the craft.
 * NormalizeIngredients gives other code a merged ingredient list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Defines a recipe for crafting.
/// </summary>
[CreateAssetMenu(fileName = "NewRecipe", menuName = "Crafting/Recipe")]
public class RecipeScriptable : ScriptableObject
{
    [Serializable]
    public class Ingredient
    {
        public CardID card;

        [Min(1)]
        public int requiredQuantity;
    }

    public Ingredient[] ingredients;

    public CardID result;

    [Min(1)]
    public int resultQuantity = 1;

    [Tooltip("Unfinished authoring data; never shown or executed as a recipe.")]
    public bool isPlaceholder;
    [SerializeField, HideInInspector] string milestoneId;

    /// <summary>
    /// A recipe counts only if it is not a placeholder, has a result and positive output, and every
    /// ingredient has a card and a positive amount. Cards with idNumber 133 are excluded as result
    /// or ingredient.
    /// </summary>
    public bool HasValidDefinition =>
        !isPlaceholder && result != null && result.idNumber != 133
        && resultQuantity > 0 && ingredients != null && ingredients.Length > 0
        && Array.TrueForAll(ingredients, entry =>
            entry != null && entry.card != null
            && entry.card.idNumber != 133
            && entry.requiredQuantity > 0);
    public string MilestoneId => milestoneId;
    /// <summary>
    /// Sums duplicate ingredient entries with an overflow guard and fails if any card holds less
    /// than its total. It then checks capacity: the result's count, minus any of it used as an
    /// ingredient, plus the output must stay within MaximumQuantity, e.g. 9 − 1 + 2 = 10.
    /// </summary>
    bool TryGetCosts(out Dictionary<CardID, int> costs)
    {
        costs = new Dictionary<CardID, int>();
        if (!HasValidDefinition) return false;
        foreach (var entry in ingredients)
        {
            if (entry == null || entry.card == null || entry.requiredQuantity <= 0)
                return false;
            costs.TryGetValue(entry.card, out int qty);
            if (qty > int.MaxValue - entry.requiredQuantity) return false;
            costs[entry.card] = qty + entry.requiredQuantity;
        }
        foreach (var cost in costs)
            if (cost.Key.quantity < cost.Value) return false;
        costs.TryGetValue(result, out int used);
        return (long)result.quantity - used + resultQuantity
            <= result.MaximumQuantity;
    }

    public bool CanCraft()
    {
        if (!TryGetCosts(out _)) return false;
        return true;
    }

    /// <summary>
    /// Skips null or non-positive entries and merges duplicates into new Ingredient objects,
    /// leaving the input array's entries unchanged. Sums saturate at int.MaxValue.
    /// </summary>
    public static List<Ingredient> NormalizeIngredients(Ingredient[] rawIngredients)
    {
        var normalized = new List<Ingredient>();
        if (rawIngredients == null) return normalized;
        foreach (var ingredient in rawIngredients)
        {
            if (ingredient == null || ingredient.card == null || ingredient.requiredQuantity <= 0) continue;
            var existing = normalized.Find(entry => entry.card == ingredient.card);
            if (existing == null) normalized.Add(new Ingredient { card = ingredient.card, requiredQuantity = ingredient.requiredQuantity });
            else existing.requiredQuantity = (int)Math.Min(int.MaxValue, (long)existing.requiredQuantity + ingredient.requiredQuantity);
        }
        return normalized;
    }

    public void Craft()
    {
        TryCraft();
    }

    public bool TryCraft()
    {
        // On failure, sound 65 plays and nothing is spent. On success, ingredients are consumed
        // before the output is added.
        if (!TryGetCosts(out var costs))
        {
            CardenSfx.Play(65);
            return false;
        }
        foreach (var cost in costs) cost.Key.ConsumeQuantity(cost.Value);
        PurchasedCardSheen.MarkCrafted(result.idNumber);
        result.AddAcquiredQuantity(resultQuantity);
        CardenMilestoneRewards.RecipeCrafted(this);
        CardenSfx.Play(64);
        return true;
    }
}
