/*
 * Decides whether Cecil should radio once about missing coal during the Dock phase, and queues or
 * cancels that call. CanDeliver holds only while the dock terminal is idle between its level 2 and
 * level 3 requirements and has enough logs and coins but no coal, and the player holds none of
 * cards 12 or 45. Finish sets DeliveredKey, which keeps CanDeliver false from then on.
 */
using UnityEngine;

public static class CecilDockCoalReminder
{
    public const string CallId = "Cecil.DockCoal";
    public const string DeliveredKey = "Cecil.DockCoal.Delivered.v1";
    public static TextAsset Story => Resources.Load<TextAsset>("IslandJourney/CecilDockCoal");
    public static bool CanDeliver
    {
        get
        {
            if (CardenSave.WritesSuspended || CardenSave.GetInt(DeliveredKey, 0) != 0 || !GuidedIslandProgression.Active || GuidedIslandProgression.Current != GuidedIslandProgression.Phase.Dock)
                return false;
            var terminal = DockUpgradeTerminal.Instance;
            var cards = CardManager.Instance;
            var data = terminal != null ? terminal.upgradeData : null;
            // The positive-cost checks stop an unset zero requirement from counting as met.
            return data != null && cards != null && !terminal.IsBuilding && data.upgradeLevel >= terminal.level2Requirement && data.upgradeLevel < terminal.level3Requirement && terminal.logsRequired > 0 && terminal.coinsRequired > 0 && terminal.coalRequired > 0 && data.logs >= terminal.logsRequired && data.coins >= terminal.coinsRequired && data.coal == 0 && (cards.GetCardById(12)?.quantity ?? 0) == 0 && (cards.GetCardById(45)?.quantity ?? 0) == 0;
        }
    }
    public static void QueuePending(WalkieTalkieManager radio)
    {
        if (radio == null) return;
        // A call that is already ringing is left alone; any other queued copy is cancelled.
        if (!CanDeliver) { if (radio.ActiveCallId != CallId || radio.currentState != WalkieTalkieManager.WalkieState.InIncomingCall) radio.CancelIncomingCall(CallId); return; }
        int walkies = CardManager.Instance?.GetCardById(89)?.quantity ?? 0;
        // The call is scheduled with a 3 s delay only if the player holds card 89.
        if (walkies > 0) radio.ScheduleIncomingCall(CallId, 3f);
    }
    public static void Finish() { CardenSave.SetInt(DeliveredKey, 1); GuidedIslandProgression.MorningHelpDelivered(); CardenSave.RequestCheckpoint(); }
}
