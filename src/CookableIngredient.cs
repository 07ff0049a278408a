using System.Collections;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// One ingredient on a grill slot. During its flip window a flip cooks it; a window that closes
/// unflipped burns it. Collecting a cooked ingredient grants its cooked card once.
/// </summary>
public class CookableIngredient : MonoBehaviour
{
    public enum IngredientState { Raw, Cooked, Burnt }

    public CardID RawCard;      // Card spent to put it on the grill
    public CardID CookedCard;   // Card granted when it is collected cooked

    // One-based grill slot, set by CookingManager; the spatula animation flips this slot.
    public int slotIndex;
    public IngredientState state = IngredientState.Raw;
    public bool flipWindowOpen;
    public bool isCompleted;

    public string activeRawName => RawCard != null ? RawCard.cardName : name;

    BBQSlider Slider => GetComponentInParent<BBQSlider>();

    /// <summary>
    /// Opens the flip window for duration seconds. Flip or CancelCooking closes it early; if it
    /// is still open at the end, the ingredient burns.
    /// </summary>
    public IEnumerator RunFlipWindow(float duration)
    {
        if (state != IngredientState.Raw) yield break;
        flipWindowOpen = true;
        Slider?.RefreshBubbleState();
        yield return new WaitForSeconds(duration);
        if (!flipWindowOpen) yield break;
        flipWindowOpen = false;
        state = IngredientState.Burnt;
        Slider?.RefreshBubbleState();
    }

    /// <summary>Cooks the ingredient only while its flip window is open; other flips do nothing.</summary>
    public void Flip()
    {
        if (!flipWindowOpen) return;
        flipWindowOpen = false;
        state = IngredientState.Cooked;
        BBQSlider slider = Slider;
        if (slider != null && slider.BBQAnimator != null) slider.BBQAnimator.SetInteger("SpatulaFlip", slotIndex);
        transform.DOKill();
        transform.DOLocalRotate(transform.localEulerAngles + new Vector3(180f, 0f, 0f), .35f);
        slider?.RefreshBubbleState();
    }

    public void MarkCompleted()
    {
        if (isCompleted || state != IngredientState.Cooked) return;
        isCompleted = true;
        if (CardManager.Instance != null) CardManager.Instance.AddQuantityToCard(CookedCard, 1);
        NotificationManager.Instance?.NotifyCard(CookedCard);
    }

    public void CancelCooking()
    {
        flipWindowOpen = false;
        transform.DOKill();
    }
}
