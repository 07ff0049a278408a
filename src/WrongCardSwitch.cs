/*
 * When the interaction press targets something the held card cannot handle, this picks a usable
 * card that can and swaps to it after a short rejection shake. Handle decides on press start and
 * captures the target from the active terminal or the last raycast hit. It then runs Swap as a
 * coroutine on the ToolSystem. busy and consumePress swallow input until the coroutine ends and
 * that press is released. Cancel and Reset clear the shared static state.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Shared invalid-item -> correct-item action. The target is captured on press;
/// a rejection shake plays first, and the swap only happens if the target and
/// selected card are unchanged afterwards.
/// </summary>
public static class WrongCardSwitch
{
    /// <summary>
    /// busy lasts while Swap runs. consumePress lasts until the starting press is canceled, so its
    /// release reaches no other handler.
    /// </summary>
    static bool busy, consumePress;
    static ToolSystem runner;
    static Coroutine routine;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { busy = consumePress = false; runner = null; routine = null; }

    public static void Cancel(ToolSystem owner)
    {
        // Only the ToolSystem hosting the coroutine may stop it; other callers are ignored.
        if (runner != owner) return;
        if (routine != null && owner != null) owner.StopCoroutine(routine);
        Reset();
    }

    public static bool IsUsable(CardID card)
    {
        // Currency cards count while the coin balance is positive. Other cards need to be the
        // default hand or have a positive quantity.
        return card && !card.isLocked && card.cardPrefab && card.CanUseDurability &&
               (card.IsDefaultHand || (card.IsCurrency ? coinFXScript.Balance > 0 : card.quantity > 0));
    }

    /// <summary>Returns a different card valid for the captured target.</summary>
    public static CardID Resolve(ToolSystem tool, GameObject target, CardID current)
    {
        if (tool == null || target == null || !target.activeInHierarchy || CardManager.Instance == null) return null;

        // Upgrade terminals want whichever resource is still missing.
        var hq = target.GetComponentInParent<HQUpgradeTerminal>();
        var dock = target.GetComponentInParent<DockUpgradeTerminal>();
        bool upgradeTarget = hq != null || dock != null;
        if (upgradeTarget)
        {
            // An upgrade that is building, has no data, or has reached level3Requirement needs
            // nothing, so no switch is offered.
            bool hqDone = hq != null && (hq.IsBuilding || hq.upgradeData == null || hq.upgradeData.upgradeLevel >= hq.level3Requirement);
            bool dockDone = dock != null && (dock.IsBuilding || dock.upgradeData == null || dock.upgradeData.upgradeLevel >= dock.level3Requirement);
            if (hqDone || dockDone) return null;
            int logDeficit = hq != null ? hq.logsRequired - hq.upgradeData.logs : dock.logsRequired - dock.upgradeData.logs;
            int coalDeficit = hq != null ? hq.coalRequired - hq.upgradeData.coal : dock.coalRequired - dock.upgradeData.coal;
            int coinDeficit = hq != null ? hq.coinsRequired - hq.upgradeData.coins : dock.coinsRequired - dock.upgradeData.coins;
            // order[i] is paired with needs[i]. With needs {0, 2, 5}, id 2 is skipped and id 12 is
            // returned if usable.
            int[] order = { 2, 12, 132 };
            int[] needs = { logDeficit, coalDeficit, coinDeficit };
            // A held card that is already one of these ids with an unmet need is kept, returning
            // null.
            if (current != null)
                for (int i = 0; i < order.Length; i++)
                    if (current.idNumber == order[i] && needs[i] > 0 && IsUsable(current)) return null;
            for (int i = 0; i < order.Length; i++)
            {
                CardID card = CardManager.Instance.GetCardById(order[i]);
                if (needs[i] > 0 && IsUsable(card)) return card;
            }
            return null;
        }

        // A stump under the axe switches to a shovel when the stump accepts one.
        if (IsStumpAxe(tool, target))
        {
            if (!tool.IsValidToolTarget(ToolSystem.ToolType.Shovel, target)) return null;
            return System.Linq.Enumerable.FirstOrDefault(CardManager.Instance.cardIDs,
                x => IsUsable(x) && x.toolType == ToolSystem.ToolType.Shovel && x != current);
        }
        // If the current tool already fits the target, null means no switch is needed.
        if (tool.IsValidToolTarget(tool.currentTool, target)) return null;
        ToolSystem.ToolType[] priority = {
            ToolSystem.ToolType.Axe, ToolSystem.ToolType.PickAxe, ToolSystem.ToolType.Shovel,
            ToolSystem.ToolType.Hammer, ToolSystem.ToolType.WaterCan, ToolSystem.ToolType.Net,
            ToolSystem.ToolType.FishingRod, ToolSystem.ToolType.Hand,
        };
        // The first type in priority that the target accepts and that has a usable card wins, and
        // Hand matches only the default hand card. A match equal to current moves on to the next
        // type.
        foreach (ToolSystem.ToolType type in priority)
        {
            if (!tool.IsValidToolTarget(type, target)) continue;
            CardID found = System.Linq.Enumerable.FirstOrDefault(CardManager.Instance.cardIDs,
                x => IsUsable(x) && x.toolType == type && (type != ToolSystem.ToolType.Hand || x.IsDefaultHand));
            if (found != null && found != current) return found;
        }
        return null;
    }

    /// <summary>Press handler; returns true when it owns and consumes the input.</summary>
    public static bool Handle(InputAction.CallbackContext context)
    {
        // Every phase of a press that started a swap is consumed until its cancel event clears the
        // flag.
        if (consumePress) { if (context.canceled) consumePress = false; return true; }
        if (busy) return true;
        if (!context.started || CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu || ToolSystem.IsCraftingInteraction) return false;

        var tool = ToolSystem.Instance;
        var hand = TestingHand.Instance;
        if (tool == null || hand == null || hand.IsTransitioning ||
            (tool.ActiveTerminal == null && tool.IsPerformingAction)) return false;

        // A fixed terminal wins over the raycast target. It also lets the swap start while the
        // hand is open.
        GameObject target = tool.ActiveTerminal ?? RaycastShowAlert.Instance?.lastHitObject;
        bool fixedTerminal = tool.ActiveTerminal != null;
        if (hand.CurrentState != TestingHand.HandState.Closed && !fixedTerminal) return false;
        CardID desired = Resolve(tool, target, hand.CurrentSelectedCard);
        // A stump under the axe starts Swap even with no replacement, so the rejection shake still
        // plays.
        if (desired == null && !IsStumpAxe(tool, target)) return false;

        consumePress = busy = true;
        runner = tool;
        routine = tool.StartCoroutine(Swap(tool, hand, target, hand.CurrentSelectedCard, desired));
        return true;
    }

    public static bool IsStumpAxe(ToolSystem tool, GameObject target)
    {
        return tool != null && tool.currentTool == ToolSystem.ToolType.Axe &&
            target != null && target.activeInHierarchy && target.GetComponent<TreeStumpRegrowth>() != null;
    }

    static IEnumerator Swap(ToolSystem tool, TestingHand hand, GameObject target, CardID previous, CardID card)
    {
        RectTransform view = hand.InteractionRejectionView;
        // The rotation captured before the shake is restored after it and again in finally, so a
        // tween ended early leaves no tilt.
        Quaternion rotation = view != null ? view.localRotation : Quaternion.identity;
        Tween shake = null;
        try
        {
            if (view != null)
            {
                shake = CreateNoShake(view);
                yield return shake.WaitForCompletion();
            }
            if (view != null) view.localRotation = rotation;

            // After the shake, the swap only happens if the card is still usable, the selection is
            // unchanged, no menu blocks, and the same target is still aimed at.
            bool stillSameTarget = tool != null && hand != null && IsUsable(card) &&
                hand.CurrentSelectedCard == previous &&
                !CardenPauseMenu.IsPaused && !CardenPauseMenu.IsConversationBlockingMenu &&
                ((tool.ActiveTerminal ?? RaycastShowAlert.Instance?.lastHitObject) == target);
            if (stillSameTarget)
                cardActionsLogic.Instance?.EquipInteractionCard(card, tool.ActiveTerminal != null);
        }
        finally
        {
            // Kill(false) stops the tween without completing it. The flags are cleared however the
            // block exits.
            shake?.Kill(false);
            if (view != null) view.localRotation = rotation;
            busy = false; runner = null; routine = null;
        }
    }

    static Tween CreateNoShake(RectTransform view)
    {
        // Each step rotates relative to the start: +8, -8, +5 and -3 degrees on z, then back, over
        // 0.24 seconds in total. SetUpdate(true) runs it on unscaled time, and SetLink kills it if
        // the view is destroyed.
        Quaternion restore = view.localRotation;
        return DOTween.Sequence().SetUpdate(true).SetLink(view.gameObject, LinkBehaviour.KillOnDestroy)
            .Append(view.DOLocalRotateQuaternion(restore * Quaternion.Euler(0f, 0f, 8f), .04f))
            .Append(view.DOLocalRotateQuaternion(restore * Quaternion.Euler(0f, 0f, -8f), .07f))
            .Append(view.DOLocalRotateQuaternion(restore * Quaternion.Euler(0f, 0f, 5f), .06f))
            .Append(view.DOLocalRotateQuaternion(restore * Quaternion.Euler(0f, 0f, -3f), .04f))
            .Append(view.DOLocalRotateQuaternion(restore, .03f));
    }
}
