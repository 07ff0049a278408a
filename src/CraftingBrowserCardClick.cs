using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Routes a click on one of the crafting cards already laid out by
/// <see cref="craftingTable"/>. It intentionally contains no layout or recipe logic.
/// </summary>
public sealed class CraftingBrowserCardClick : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
{
    public craftingTable Owner;
    public int SlotIndex;

    public void OnPointerEnter(PointerEventData data)
    {
        // Hover is forwarded even without a click so the table can preview the card.
        Owner?.HoverBrowserCard(SlotIndex);
    }

    public void OnPointerClick(PointerEventData data)
    {
        // Only left clicks act, and only while an owner is set.
        if (data.button != PointerEventData.InputButton.Left || Owner == null) return;
        // On the ingredient level a plain card click only inspects.
        if (Owner.BrowserLevel == craftingTable.CraftBrowserLevel.Ingredients)
            Owner.InspectIngredient(SlotIndex);
        else Owner.ClickBrowserCard(SlotIndex);
    }
}
