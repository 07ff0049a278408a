/*
 * Maps tutorial steps 4 to 7 to card ids, and the cameraFirst flag swaps which of steps 4 and 5
 * gives the camera card. It re-grants each card up to the collected step once, marking each with a
 * saved per-card receipt key.
 */
using UnityEngine;

public static class SuitcaseEditorRewards
{
    public const int CameraCardId = 160;
    public const string ReceiptPrefix = "Tutorial.SuitcaseEditorReward.v1.";

    public static int CardForStep(int step, bool cameraFirst)
    {
        switch (step)
        {
            case 4: return cameraFirst ? CameraCardId : 107;
            case 5: return cameraFirst ? 107 : CameraCardId;
            case 6: return 112;
            case 7: return 105;
            default: return -1;
        }
    }

    public static void RestoreCollected(int collectedStep, bool cameraFirst)
    {
        if (!Application.isPlaying || CardManager.Instance == null) return;
        bool changed = false;
        // Steps past 7 are capped, and a collectedStep below 4 grants nothing.
        for (int step = 4; step <= Mathf.Min(collectedStep, 7); step++)
        {
            int cardId = CardForStep(step, cameraFirst);
            string key = ReceiptPrefix + cardId;
            if (CardenSave.GetInt(key, 0) != 0)
                continue;
            var card = CardManager.Instance.GetCardById(cardId);
            if (card == null || !CardManager.IsEditorCard(card) ||
                card.editorPrefab == null || !card.CanAcceptQuantity(1))
                continue;
            int before = card.quantity;
            CardManager.Instance.UnlockCard(cardId, 1);
            // The receipt is written only when the unlock really raised the quantity by one, so a
            // refused unlock is retried on a later call.
            if (card.quantity != before + 1)
                continue;
            CardenSave.SetInt(key, 1);
            CardManager.Instance.AddCardById(cardId);
            changed = true;
        }
        if (changed) CardenSave.RequestCheckpoint();
    }
}
