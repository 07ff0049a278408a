using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

// Coordinates concurrent opacity owners using an overlay-stack pattern rather
// than copying and later restoring each UI panel independently.
// The transition that starts the first active hide owns the whole visual,
// interaction, and blocking baseline.  Later hides only request the hidden
// state.  The final restore returns that single captured baseline; individual
// release order cannot poison or prematurely unblock another chain's hit
// testing.  Owners removed before the baseline is captured contribute no
// restore, so cancelled requests cannot create spurious state jumps.
[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
public sealed class CanvasVisibilityGate : MonoBehaviour
{
    readonly HashSet<object> owners = new HashSet<object>();
    CanvasGroup group;
    Tween fade;
    bool hasBaseline;
    float baselineAlpha;
    bool baselineInteractable;
    bool baselineRaycasts;

    /// <summary>
    /// Reuses the gate already on the group's object so every caller shares one owner set and
    /// baseline.
    /// </summary>
    public static CanvasVisibilityGate For(CanvasGroup group)
    {
        if (group == null) throw new ArgumentNullException(nameof(group));
        CanvasVisibilityGate gate = group.GetComponent<CanvasVisibilityGate>();
        return gate != null ? gate : group.gameObject.AddComponent<CanvasVisibilityGate>();
    }

    public void SetHidden(object owner, bool hidden, float duration = 0f)
    {
        if (this == null || owner == null) return;
        if (group == null) group = GetComponent<CanvasGroup>();
        if (group == null) return;

        if (hidden)
        {
            // The baseline is captured before the owner is added, so only the first hide since the
            // last full restore records the visible state.
            if (!hasBaseline)
            {
                baselineAlpha = group.alpha;
                baselineInteractable = group.interactable;
                baselineRaycasts = group.blocksRaycasts;
                hasBaseline = true;
            }

            // A repeated hide from the same owner with a duration is ignored so it does not
            // restart the fade; an instant repeat still snaps to hidden.
            if (!owners.Add(owner) && duration > 0f) return;
            fade?.Kill();
            fade = null;
            group.interactable = group.blocksRaycasts = false;
            if (duration > 0f)
                fade = group.DOFade(0f, duration).SetUpdate(true);
            else
                group.alpha = 0f;
            return;
        }

        if (!owners.Remove(owner)) return;
        fade?.Kill();
        fade = null;
        // Other owners still hold the hide, so releasing one only cancels any fade and keeps the
        // panel hidden and unblocking.
        if (owners.Count > 0)
        {
            group.alpha = 0f;
            group.interactable = group.blocksRaycasts = false;
            return;
        }

        group.interactable = baselineInteractable;
        group.blocksRaycasts = baselineRaycasts;
        if (duration > 0f)
        {
            // The baseline stays held until the fade completes; a hide arriving mid-fade reuses it
            // instead of capturing a half-faded alpha.
            fade = group.DOFade(baselineAlpha, duration).SetUpdate(true).OnComplete(() =>
            {
                fade = null;
                hasBaseline = false;
            });
        }
        else
        {
            group.alpha = baselineAlpha;
            hasBaseline = false;
        }
    }

    void OnDestroy() { fade?.Kill(); }
}
