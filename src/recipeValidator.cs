using System.Collections.Generic;
using UnityEngine;

public class recipeValidator : MonoBehaviour
{

    public craftingTable craftingTableScript; // Reference to the crafting table script
    /// <summary>
    /// This list is never read; CanCraft checks each card's own quantity instead.
    /// </summary>
    public List<CardID> playerInventory; // The player's inventory
    public RecipeScriptable recipeToCheck; // The recipe to check
    // Method to check if the recipe can be crafted
    public bool CheckRecipe()
    {
        // A null recipe counts as not craftable, but the failure animation plays only for a recipe
        // that is set and cannot be made.
        bool recipeResult = recipeToCheck != null && recipeToCheck.CanCraft();
        if (!recipeResult && recipeToCheck != null && HUDLogic.Instance != null) HUDLogic.Instance.CraftTableFailedAnim();
        return recipeResult;
    }

    // Method to update the recipe to check based on the currently selected recipe in the crafting table
    public void UpdateRecipeToCheck()
    {
        if (craftingTableScript == null)
        {
            Debug.LogWarning("Crafting table script is null.");
            // Clears the recipe so a later check fails instead of using a stale one.
            recipeToCheck = null;
            return;
        }

        // Retrieve the currently selected recipe from the crafting table
        recipeToCheck = craftingTableScript.CurrentRecipe;
    }

    // Method to update and check the recipe of the currently selected card
    public void AddCurrentSelected()
    {
        if (craftingTableScript == null)
        {
            Debug.LogError("Crafting table script is not assigned.");
            return;
        }

        // Fetch the currently selected recipe from the crafting table
        recipeToCheck = craftingTableScript.CurrentRecipe;

        if (recipeToCheck == null)
        {
            // With no recipe selected, the check and its failure animation are skipped.
            return;
        }

        // Check the selected recipe
        CheckRecipe();
    }
}
