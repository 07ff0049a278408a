/*
 * Plans a multi-step craft. For each ingredient, Build asks Supply, and Supply covers any
 * shortfall by recursively building allowed recipes from a copied catalog. When a candidate recipe
 * fails, Supply rolls its state back and tries the next one. The plan simulates inventory in its
 * own dictionaries and changes no card until TryCommit, which first uses IsCurrent to recheck that
 * the snapshotted quantities and recipe permissions still hold. The TryCreate variants make full,
 * prerequisite-only or emergency plans, CanBuildFrom only answers whether a build would succeed
 * from a given inventory, and Describe renders the plan and its coin cost as rich text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
public sealed class CraftingBuildPlan
{
    /// <summary>
    /// One planned recipe run Batches times. Steps holds each recipe after the steps that make its
    /// ingredients, with the target step last.
    /// </summary>
    public sealed class Step { public RecipeScriptable Recipe; public int Batches; }
    List<RecipeScriptable> recipes;
    /// <summary>
    /// initial holds each card's quantity when the plan first read it, and remaining holds its
    /// simulated quantity after the planned steps. Available fills both lazily.
    /// </summary>
    Dictionary<CardID, int> initial = new Dictionary<CardID, int>(), remaining = new Dictionary<CardID, int>();
    /// <summary>
    /// Counts originally owned units that no step has consumed yet. Crafted output raises remaining
    /// but never stock, so min(stock, required) in Build gives how many owned units a step spends.
    /// </summary>
    Dictionary<CardID, int> stock = new Dictionary<CardID, int>();
    /// <summary>
    /// Holds the result cards of recipes being built on the current recursion path. Supply refuses
    /// any card in this set, which stops recipe cycles.
    /// </summary>
    readonly HashSet<CardID> visiting = new HashSet<CardID>();
    bool editorUnlocked, committed;
    /// <summary>
    /// When set, Available reads quantities from this delegate instead of the cards, which lets
    /// CanBuildFrom test a hypothetical inventory.
    /// </summary>
    Func<CardID, int> inventory;
    /// <summary>
    /// Marks plans made by CanBuildFrom, which IsCurrent rejects so they can never be committed.
    /// </summary>
    bool availabilityOnly;
    /// <summary>
    /// Owned units the target recipe itself took from stock, kept so TryCreatePrerequisites can
    /// return them when it drops the target step.
    /// </summary>
    readonly Dictionary<CardID, int> targetStockCosts = new Dictionary<CardID, int>();
    CraftingBuildPlan() { }
    public RecipeScriptable Target { get; private set; }
    public int TargetBatches { get; private set; } = 1;
    public bool PrerequisitesOnly { get; private set; }
    public readonly List<Step> Steps = new List<Step>();
    public readonly Dictionary<CardID, int> Costs = new Dictionary<CardID, int>();
    /// <summary>
    /// A full plan ends with the target step, so more than one step means sub-recipes were needed.
    /// A prerequisites-only plan has had the target removed, so any step counts.
    /// </summary>
    public bool HasMissingParts { get { return Steps.Count > (PrerequisitesOnly ? 0 : 1); } }
    public long InvoiceItemCount { get { long items = 0; foreach (var step in Steps) items += (long)step.Recipe.resultQuantity * step.Batches; return items; } }
    /// <summary>
    /// Emergency plans cost 100 plus 25 per supplied unit, e.g. 3 supplied units give 175. Other
    /// plans cost 5 coins per produced item once EnableInvoiceFee was called, e.g. steps making 2×3
    /// and 1×1 give 7 items and 35 coins, and cost 0 otherwise.
    /// </summary>
    public long InvoiceCoinFee { get { return IsEmergency ? 100L + EmergencySupplyCount * 25L : (invoiceFeeEnabled ? InvoiceItemCount * CoinsPerAutoCraftedItem : 0L); } }
    long EmergencySupplyCount { get { long supplies = 0; foreach (var free in EmergencySupplies) supplies += free.Value; return supplies; } }
    /// <summary>
    /// Only currency ingredients count here, since they are paid from the coin balance alongside
    /// the fee.
    /// </summary>
    long IngredientCoinCost { get { long cost = 0; foreach (var cost2 in Costs) if (cost2.Key.IsCurrency) cost += cost2.Value; return cost; } }
    /// <summary>
    /// Compares against the live balance, so the answer can change after the plan is created.
    /// </summary>
    public bool CanAffordInvoice { get { return InvoiceCoinFee + IngredientCoinCost <= coinFXScript.Balance; } }
    bool invoiceFeeEnabled;
    public void EnableInvoiceFee() { invoiceFeeEnabled = true; }
    public const int CoinsPerAutoCraftedItem = 5;
    /// <summary>
    /// Currency cards are counted from the coin balance, not from their quantity field.
    /// </summary>
    static int Quantity(CardID card) { return card.IsCurrency ? coinFXScript.Balance : card.quantity; }
    public static bool TryCreate(RecipeScriptable target, System.Collections.Generic.IEnumerable<RecipeScriptable> catalog, bool editorUnlocked, out CraftingBuildPlan plan) { return TryCreate(target, catalog, editorUnlocked, 1, out plan); }
    public static bool TryCreate(RecipeScriptable target, System.Collections.Generic.IEnumerable<RecipeScriptable> catalog, bool editorUnlocked, int batches, out CraftingBuildPlan plan)
    {
        plan = null; if (target == null || catalog == null) return false;
        // The catalog is copied so that later changes to the caller's collection do not alter what
        // Allowed accepts. A plan that fails to build is discarded, and plan stays null.
        var result = new CraftingBuildPlan { Target = target, TargetBatches = batches, editorUnlocked = editorUnlocked, recipes = new List<RecipeScriptable>(catalog) };
        if (!result.Build(target, batches)) return false;
        plan = result; return true;
    }
    public static bool CanBuildFrom(RecipeScriptable target, System.Collections.Generic.IEnumerable<RecipeScriptable> catalog, bool editorUnlocked, Func<CardID, int> inventory)
    {
        if (target == null || catalog == null || inventory == null) return false;
        // Builds one batch against the inventory delegate and returns only whether it succeeded.
        // The plan object is thrown away.
        var result = new CraftingBuildPlan { Target = target, editorUnlocked = editorUnlocked, recipes = new List<RecipeScriptable>(catalog), inventory = inventory, availabilityOnly = true };
        return result.Build(target, 1);
    }
    /// <summary>
    /// A recipe is usable only if it is in this plan's catalog copy, passes the crafting table's
    /// catalog and unlock checks, and does not produce the default hand or currency.
    /// </summary>
    bool Allowed(RecipeScriptable recipe) { return recipes.Contains(recipe) && craftingTable.IsCatalogRecipe(recipe, editorUnlocked) && craftingTable.IsRecipeUnlocked(recipe) && !recipe.result.IsDefaultHand && !recipe.result.IsCurrency; }

    public static bool TryCreatePrerequisites(RecipeScriptable target, System.Collections.Generic.IEnumerable<RecipeScriptable> catalog, bool editorUnlocked, int batches, out CraftingBuildPlan plan)
    {
        // Fails when the target needs no sub-recipes, since there are then no prerequisites to
        // show.
        if (!TryCreate(target, catalog, editorUnlocked, batches, out plan) || !plan.HasMissingParts) { plan = null; return false; }
        // The target step is last, so removing it leaves only the prerequisite steps.
        plan.Steps.RemoveAt(plan.Steps.Count - 1);
        // Undoes the target's effect on the simulation by subtracting its output and adding back
        // its merged ingredient amounts. remaining then shows the state after crafting only the
        // parts.
        plan.remaining[target.result] -= checked(target.resultQuantity * batches);
        foreach (var ingredient in RecipeScriptable.NormalizeIngredients(target.ingredients))
            plan.remaining[ingredient.card] = checked(plan.remaining[ingredient.card] + ingredient.requiredQuantity * batches);
        foreach (var stockCost in plan.targetStockCosts)
        {
            // Gives the target's owned units back to stock and takes them out of Costs. Entries
            // that reach zero are removed so Describe does not list them.
            plan.stock[stockCost.Key] += stockCost.Value;
            plan.Costs[stockCost.Key] -= stockCost.Value;
            if (plan.Costs[stockCost.Key] == 0) plan.Costs.Remove(stockCost.Key);
        }
        plan.PrerequisitesOnly = true; return true;
    }
    int Available(CardID card)
    {
        int value;
        // The first read of a card snapshots its quantity, clamped to at least 0, into initial,
        // stock and remaining. Later reads return the simulated remaining value.
        if (!remaining.TryGetValue(card, out value)) { value = Math.Max(0, inventory != null ? inventory(card) : Quantity(card)); initial[card] = stock[card] = remaining[card] = value; }
        return value;
    }
    bool Supply(CardID card, int needed)
    {
        if (card.IsDefaultHand) return false;
        // Example: needed 5 with 2 available gives missing 3, which the rest of the method tries
        // to cover. A value of 0 or less means the card already suffices.
        int missing = needed - Available(card); if (missing <= 0) return true;
        // Emergency plans cover a basic-material shortfall by adding it to remaining and recording
        // it in EmergencySupplies, which InvoiceCoinFee charges at 25 coins per unit.
        if (IsEmergency && ToolRecovery.IsBasicMaterial(card))
        {
            remaining[card] += missing;
            int supplied; EmergencySupplies.TryGetValue(card, out supplied); EmergencySupplies[card] = checked(supplied + missing);
            return true;
        }
        // Currency cannot be crafted, and a card already on the recursion path would form a cycle.
        if (card.IsCurrency || visiting.Contains(card)) return false;
        var choices = new List<RecipeScriptable>();
        // The card's own recipe is tried first when it produces that card and is allowed. Every
        // other allowed catalog recipe for the card follows, each only once.
        if (card.recipe != null && card.recipe.result == card && Allowed(card.recipe)) choices.Add(card.recipe);
        foreach (var recipe in recipes) if (recipe != null && recipe.result == card && Allowed(recipe) && !choices.Contains(recipe)) choices.Add(recipe);
        foreach (var recipe in choices)
        {
            // Snapshots all mutable state so a failed attempt can be rolled back before the next
            // candidate. Costs and EmergencySupplies are readonly fields, so they are refilled in
            // place rather than replaced.
            var beforeRemaining = new Dictionary<CardID, int>(remaining); var beforeStock = new Dictionary<CardID, int>(stock);
            var beforeCosts = new Dictionary<CardID, int>(Costs); var beforeEmergency = new Dictionary<CardID, int>(EmergencySupplies);
            // Batches are missing divided by output per batch, rounded up. For example, missing 5
            // with 2 per batch gives (5 + 1) / 2 = 3 batches, making 6.
            int stepCount = Steps.Count; long batches = ((long)missing + recipe.resultQuantity - 1) / recipe.resultQuantity;
            // The Available recheck catches steps inside the nested build that used up some of
            // this card again.
            if (batches <= int.MaxValue && Build(recipe, (int)batches) && Available(card) >= needed) return true;
            remaining = beforeRemaining; stock = beforeStock; Costs.Clear();
            foreach (var cost in beforeCosts) Costs.Add(cost.Key, cost.Value);
            EmergencySupplies.Clear();
            foreach (var supply in beforeEmergency) EmergencySupplies.Add(supply.Key, supply.Value);
            // Drops only the steps the failed attempt appended and keeps those planned before it.
            Steps.RemoveRange(stepCount, Steps.Count - stepCount);
        }
        return false;
    }
    bool Build(RecipeScriptable recipe, int batches)
    {
        // Rejects a disallowed recipe, non-positive batches, more than 256 steps, more than 64
        // nested levels, or a result already being built higher up. The finally block removes the
        // result from visiting on every exit.
        if (!Allowed(recipe) || batches <= 0 || Steps.Count >= 256 || visiting.Count >= 64 || !visiting.Add(recipe.result)) return false;
        try
        {
            var needs = new Dictionary<CardID, long>();
            // Duplicate ingredient entries are summed per card in long arithmetic, and a per-batch
            // total above int.MaxValue fails the build.
            foreach (var item in recipe.ingredients) { long current; needs.TryGetValue(item.card, out current); long total = current + item.requiredQuantity; if (total > int.MaxValue) return false; needs[item.card] = total; }
            foreach (var need in needs)
            {
                // Changes already made by this loop are not undone on failure. The calling Supply
                // restores its snapshot, or the whole plan is discarded.
                long required = need.Value * batches; if (required > int.MaxValue || !Supply(need.Key, (int)required)) return false;
                // Only units still in stock count as spent owned material, and the rest comes from
                // earlier steps' output. E.g. stock 2 and remaining 5 after a sub-step made 3,
                // with required 4, give deducted 2 and remaining 1.
                int deducted = Math.Min(stock[need.Key], (int)required);
                if (recipe == Target && deducted > 0) targetStockCosts[need.Key] = deducted;
                stock[need.Key] -= deducted; remaining[need.Key] -= (int)required;
                if (deducted > 0) { int current; Costs.TryGetValue(need.Key, out current); Costs[need.Key] = checked(current + deducted); }
            }
            // The output is added to whatever is left of the result card, and the build fails if
            // the sum would exceed the card's MaximumQuantity.
            long result = (long)recipe.resultQuantity * batches + Available(recipe.result); if (result > recipe.result.MaximumQuantity) return false;
            remaining[recipe.result] = (int)result; Steps.Add(new Step { Recipe = recipe, Batches = batches }); return true;
        }
        finally { visiting.Remove(recipe.result); }
    }
    public bool IsCurrent(bool currentEditorUnlocked)
    {
        // A plan is stale if it is availability-only, already committed, planned under a different
        // editor unlock mode, or its target is no longer allowed.
        if (availabilityOnly || committed || currentEditorUnlocked != editorUnlocked || !Allowed(Target)) return false;
        if (IsEmergency && !ToolRecovery.CanUseEmergency(Target, recipes, editorUnlocked)) return false;
        // Any card read during planning whose live quantity differs from its snapshot invalidates
        // the plan, because the simulated numbers no longer match.
        foreach (var starting in remaining) if (Quantity(starting.Key) != initial[starting.Key]) return false;
        foreach (var step in Steps) if (!Allowed(step.Recipe)) return false;
        return true;
    }
    public bool TryCommit(bool currentEditorUnlocked)
    {
        if (!IsCurrent(currentEditorUnlocked) || !CanAffordInvoice) return false;
        // Set before any change, so a repeated call fails IsCurrent and cannot apply the plan
        // twice.
        committed = true;
        // Example: a balance of 200, a fee of 35 and 10 coins of currency ingredients leave 155.
        int coinsAfter = coinFXScript.Balance - (int)(InvoiceCoinFee + IngredientCoinCost);
        // When a fee applies, every currency entry in remaining is overwritten with the
        // post-payment balance, which is also saved. The fee and the currency ingredients are thus
        // paid together.
        if (InvoiceCoinFee > 0) { foreach (var card in new List<CardID>(remaining.Keys)) if (card.IsCurrency) remaining[card] = coinsAfter; CardenSave.SetInt("CountDollar", coinsAfter); }
        var craftedCards = new HashSet<CardID>();
        var newlyUnlockedCards = new HashSet<CardID>();
        // Every planned card gets its final quantity first, so the unlock, durability and
        // SetQuantity passes below see the new values.
        foreach (var value in remaining) value.Key.quantity = value.Value;
        foreach (var step in Steps)
        {
            var card = step.Recipe.result;
            craftedCards.Add(card);
            if (card.isLocked)
                newlyUnlockedCards.Add(card);
            card.isLocked = false;
            card.hasBeenAcquired = true;
            // When none of a durable result's original units remain but some units are held, every
            // held unit is freshly crafted. Durability is therefore reset to maximum and the
            // broken flag cleared.
            if (stock[card] == 0 && remaining[card] > 0 && card.UsesDurability) { card.durability = card.MaximumDurability; card.isBroken = false; }
        }
        foreach (var value in remaining)
            if (value.Value != initial[value.Key] || craftedCards.Contains(value.Key))
            {
                // SetQuantity runs only for cards that changed or were crafted. A non-currency
                // card dropping from above 0 to 0 during play is also queued as depleted.
                value.Key.SetQuantity(value.Value);
                if (Application.isPlaying && initial[value.Key] > 0 && value.Value == 0
                    && !value.Key.IsCurrency)
                    CardManager.Instance?.QueueDepletedCard(value.Key);
            }
        // Each card that supplied owned material is acknowledged, then discovery rewards go to
        // results that were locked before this commit.
        foreach (var cost in Costs) PurchasedCardSheen.AcknowledgeUse(cost.Key);
        foreach (var unlocked in newlyUnlockedCards)
            CardenCardDiscoveryRewards.TryAward(
                unlocked, true);
        foreach (var step in Steps)
        {
            // A result is marked crafted only when more of it is held than remains of its original
            // stock. Every step's batches are reported for milestones.
            if (remaining[step.Recipe.result] > stock[step.Recipe.result])
                PurchasedCardSheen.MarkCrafted(
                    step.Recipe.result.idNumber);
            CardenMilestoneRewards.RecipeBatchCrafted(
                step.Recipe, step.Batches);
        }
        // Saves once after all changes, and refreshes balance views only when a fee was taken.
        CardenSave.Save();
        if (InvoiceCoinFee > 0) coinFXScript.RefreshBalanceViews();
        CardenSfx.Play(64);
        return true;
    }
    public bool IsEmergency { get; private set; }
    public readonly Dictionary<CardID, int> EmergencySupplies = new Dictionary<CardID, int>();
    public static bool TryCreateEmergency(RecipeScriptable target, System.Collections.Generic.IEnumerable<RecipeScriptable> catalog, bool editorUnlocked, out CraftingBuildPlan plan)
    {
        plan = null; if (!ToolRecovery.CanUseEmergency(target, catalog, editorUnlocked)) return false;
        var result = new CraftingBuildPlan { Target = target, editorUnlocked = editorUnlocked, recipes = new List<RecipeScriptable>(catalog), IsEmergency = true };
        // Keeps an emergency plan only if at least one material had to be supplied. Otherwise the
        // target needs no emergency help, and the method fails.
        if (!result.Build(target, 1) || result.EmergencySupplies.Count == 0) return false;
        plan = result; return true;
    }
    public string Describe()
    {
        if (IsEmergency)
        {
            // The emergency invoice lists owned materials used, supplied materials and the total.
            // A shortfall line is added when the balance is too low.
            var emergency = new StringBuilder("FOR: ").Append(Target.result.cardName).Append("\n\n<b>EMERGENCY REPLACEMENT</b>\nOne tool. Only when no free route remains.\n\n<b>USE OWNED MATERIALS</b>\n");
            if (Costs.Count == 0) emergency.Append("None\n");
            foreach (var cost in Costs) emergency.Append(cost.Key.cardName).Append(" × ").Append(cost.Value).Append('\n');
            emergency.Append("\n<b>SUPPLY MISSING MATERIALS</b>\n");
            foreach (var supply in EmergencySupplies) emergency.Append(supply.Key.cardName).Append(" × ").Append(supply.Value).Append('\n');
            emergency.Append("\n<b>TOTAL: ").Append(InvoiceCoinFee + IngredientCoinCost).Append(" COINS</b>\n100 service + 25 per missing material.\n");
            if (!CanAffordInvoice) emergency.Append("Need ").Append((InvoiceCoinFee + IngredientCoinCost) - coinFXScript.Balance).Append(" more coins.\n");
            return emergency.Append("Nothing spent until confirmed.").ToString();
        }
        var builder = new StringBuilder("FOR: ").Append(Target.result.cardName).Append("\n\n");
        // Prerequisite plans list each part with its output count, and plans with sub-recipes list
        // every step including the target. A single-step plan shows only the target.
        builder.Append(PrerequisitesOnly || HasMissingParts ? "<b>ITEMS TO CRAFT</b>\n" : "<b>ITEM TO CRAFT</b>\n");
        int number = 0;
        if (PrerequisitesOnly) foreach (var step in Steps) builder.Append((++number).ToString("00")).Append("  ").Append(step.Recipe.result.cardName).Append("\n    Make × ").Append((long)step.Recipe.resultQuantity * step.Batches).Append('\n');
        else if (HasMissingParts) foreach (var step in Steps) builder.Append((++number).ToString("00")).Append("  ").Append(step.Recipe.result.cardName).Append(" × ").Append((long)step.Recipe.resultQuantity * step.Batches).Append('\n');
        else builder.Append("01  ").Append(Target.result.cardName).Append("\n    Make × ").Append((long)Target.resultQuantity * TargetBatches).Append('\n');
        builder.Append("--------------------\n<b>MATERIAL COST</b>\n");
        number = 0; long materialCost = 0;
        // The materials total adds units across all cards, currency included, so it is a unit
        // count rather than a price.
        foreach (var cost in Costs) { builder.Append((++number).ToString("00")).Append("  ").Append(cost.Key.cardName).Append("\n    Required × ").Append(cost.Value).Append('\n'); materialCost += cost.Value; }
        builder.Append("--------------------\n<b>TOTAL MATERIALS: ").Append(materialCost).Append("</b>\n");
        if (invoiceFeeEnabled && !IsEmergency)
        {
            // The fee line appears only for non-emergency plans with the fee enabled, and uses
            // singular wording for exactly one item.
            builder.Append("<b>AUTO-CRAFT FEE: ").Append(InvoiceCoinFee).Append(" COINS</b>\n").Append(InvoiceItemCount).Append(InvoiceItemCount == 1 ? " item × " : " items × ").Append(CoinsPerAutoCraftedItem).Append(" coins\n");
            if (!CanAffordInvoice) builder.Append("<mark=#FFBAA880>Need ").Append((InvoiceCoinFee + IngredientCoinCost) - coinFXScript.Balance).Append(" more coins</mark>\n");
        }
        return builder.Append(PrerequisitesOnly ? "Return to recipe after crafting parts." : HasMissingParts ? "Extras are kept." : "Spent only on confirmation.").ToString();
    }
}
