/*
 * Records recipe discovery as persistent integer flags in CardenSave and queues one-at-a-time
 * discovery notices. Initialize fills a shared recipe list once. It is called directly or through
 * EnsureInitialized, which gathers recipes from CardManager cards and the crafting table. At that
 * point it silently flags recipes that are already satisfiable or whose result is owned. Acquired
 * depends on that list and flags recipes using the newly acquired card once every ingredient is
 * held. If the result is still new, it enqueues the recipe, and AdvanceNotice later pops these
 * notices. ResetRuntime clears all static state at subsystem registration, so nothing carries over
 * between play sessions when domain reload is skipped.
 */
using System.Collections.Generic;
using UnityEngine;

/// Session discovery is stored separately from acquisition so consuming an intermediate cannot remove it from the Book.
public static class RecipeDiscovery
{
    /// <summary>
    /// Every saved key is this prefix plus Identity, so changing it leaves earlier saved flags
    /// unread.
    /// </summary>
    private const string Prefix = "Crafting.Discovered.v1.";
    /// <summary>
    /// Filled only by Initialize, deduplicated by reference; Acquired scans only these recipes.
    /// </summary>
    private static readonly List<RecipeScriptable> recipes = new List<RecipeScriptable>();
    private static readonly Queue<RecipeScriptable> pending = new Queue<RecipeScriptable>();
    /// <summary>
    /// Once true, Initialize and EnsureInitialized return at once until ResetRuntime clears it.
    /// </summary>
    private static bool initialized;
    private static RecipeScriptable current;
    private static float visibleSeconds;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void ResetRuntime()
    {
        recipes.Clear();
        pending.Clear();
        initialized = false;
        current = null;
        visibleSeconds = 0f;
    }

    /// <summary>
    /// Example: with an empty MilestoneId and a result idNumber of 42, the flag key is the prefix
    /// followed by "Card.42"; a stored 0 or a missing key both mean undiscovered.
    /// </summary>
    public static bool IsDiscovered(RecipeScriptable recipe) => recipe != null && recipe.HasValidDefinition && CardenSave.GetInt(Prefix + Identity(recipe), 0) != 0;

    private static string Identity(RecipeScriptable recipe)
        => !string.IsNullOrEmpty(recipe.MilestoneId) ? recipe.MilestoneId : "Card." + recipe.result.idNumber;

    public static bool HasIngredients(RecipeScriptable recipe)
    {
        if (recipe == null || !recipe.HasValidDefinition) return false;
        foreach (var requirement in RecipeScriptable.NormalizeIngredients(recipe.ingredients))
            if ((long)requirement.card.quantity < requirement.requiredQuantity) return false;
        return true;
    }

    /// Startup pass for resumed saves that already contain intermediates.
    public static void Initialize(IEnumerable<RecipeScriptable> catalog, bool editorUnlocked)
    {
        // Returning while saves are suspended leaves initialized false, so a later call can still
        // run the pass.
        if (initialized || catalog == null || CardenSave.WritesSuspended) return;
        initialized = true;
        foreach (var recipe in catalog)
        {
            if (recipe == null || !recipe.HasValidDefinition || recipes.Contains(recipe)) continue;
            recipes.Add(recipe);
            if (!craftingTable.IsCatalogRecipe(recipe, editorUnlocked)) continue;
            // Flags the recipe without enqueuing a notice, because this pass only catches up a
            // resumed save.
            if (HasIngredients(recipe) || recipe.result.hasBeenAcquired || recipe.result.quantity > 0)
                CardenSave.SetInt(Prefix + Identity(recipe), 1);
        }
    }

    public static void EnsureInitialized()
    {
        if (initialized || CardManager.Instance?.cardIDs == null) return;
        var combined = new List<RecipeScriptable>();
        foreach (var card in CardManager.Instance.cardIDs)
            if (card != null && card.recipe != null) combined.Add(card.recipe);
        if (craftingTable.Instance?.allRecipes != null) combined.AddRange(craftingTable.Instance.allRecipes);
        // With no recipes found, initialized stays false and a later call retries.
        if (combined.Count > 0) Initialize(combined, WorldEditorProgression.IsUnlocked);
    }

    /// Live pass for existing unlocks; full ingredients are mandatory.
    public static void Acquired(CardID ingredient, bool editorUnlocked)
    {
        if (!initialized || ingredient == null || CardenSave.WritesSuspended) return;
        foreach (var recipe in recipes)
        {
            if (!craftingTable.IsCatalogRecipe(recipe, editorUnlocked) || IsDiscovered(recipe)) continue;
            bool matches = false;
            // Matches by reference against the raw ingredient entries; HasIngredients then checks
            // the full quantities.
            foreach (var requirement in recipe.ingredients) matches |= requirement.card == ingredient;
            if (!matches || !HasIngredients(recipe)) continue;
            CardenSave.SetInt(Prefix + Identity(recipe), 1);
            // The flag is always written, but a notice is queued only when the result is unowned,
            // none are held, and neither CecilPhaseTwo check reports it.
            if (!recipe.result.hasBeenAcquired && recipe.result.quantity == 0 && !CecilPhaseTwo.HasBeenCrafted(recipe.result)
                && !CecilPhaseTwo.RecipeReceived(recipe.result.idNumber))
                pending.Enqueue(recipe);
        }
    }

    /// Returns one five-second notice at a time; overlapping discovery intent stays queued.
    public static RecipeScriptable AdvanceNotice(float elapsed, bool canShow)
    {
        if (!canShow) return null;
        // Time accrues only on calls with canShow true. Example: with elapsed 2 per call, a notice
        // returns three times (2, 4, 6 seconds), and the fourth call moves to the next queued
        // recipe or null.
        if (current != null && visibleSeconds >= 5f) { current = null; visibleSeconds = 0f; }
        while (current == null && pending.Count > 0) current = pending.Dequeue();
        // Negative elapsed values are clamped so visible time never runs backwards.
        if (current != null) visibleSeconds += Mathf.Max(0f, elapsed);
        return current;
    }
}
