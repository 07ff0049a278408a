/*
 * Notes the first time a tool that uses durability breaks and later has Cecil radio about it.
 * Record sets a one-time Recorded flag and a Pending flag; QueuePending schedules the call while
 * Pending is set and card 89 is held; Finish clears Pending. Text picks advice based on whether
 * the crafting table was reached or is held.
 */
using UnityEngine;

public static class CecilFirstToolBreak
{
    public const string CallId = "Cecil.FirstToolBreak";
    public const string RecordedKey = "Cecil.FirstToolBreak.Recorded.v1";
    public const string PendingKey = "Cecil.FirstToolBreak.Pending.v1";

    public static bool Pending => CardenSave.GetInt(PendingKey) != 0;
    public static bool HasCraftingTable =>
        CardenSave.GetInt("Milestones.v1.Card.34") != 0
        || (CardManager.Instance?.GetCardById(34)?.quantity ?? 0) > 0;
    public static bool CanDeliver => Pending;
    public static TextAsset Story => Resources.Load<TextAsset>("IslandJourney/CecilFirstToolBreak");

    public static void Record(CardID tool)
    {
        // Only a tool that uses durability but can no longer use it counts, and only once, because
        // RecordedKey is never cleared.
        if (CardenSave.WritesSuspended || tool == null || !tool.UsesDurability || tool.CanUseDurability
            || CardenSave.GetInt(RecordedKey) != 0) return;
        CardenSave.SetInt(RecordedKey, 1);
        CardenSave.SetInt(PendingKey, 1);
        CardenSave.RequestCheckpoint();
    }

    public static void QueuePending(WalkieTalkieManager radio)
    {
        if (!Pending || radio == null || CardManager.Instance == null || (CardManager.Instance.GetCardById(89)?.quantity ?? 0) <= 0) return;
        radio.ScheduleIncomingCall(CallId, 0);
    }

    public static void Finish()
    {
        // Only Pending is removed, so the call can't repeat.
        CardenSave.DeleteKey(PendingKey);
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// The saved milestone for card 34 is checked first, so the place-it branch is reached only
    /// when the table is held without that milestone.
    /// </summary>
    public static string Text => "Oh no! It appears you broke your tool. No worries! "
        + (CardenSave.GetInt("Milestones.v1.Card.34") != 0
            ? "Use your crafting table to craft a new one."
            : HasCraftingTable
                ? "Place your crafting table down anywhere on clear ground to craft a new one."
                : "You can craft a replacement at a crafting table.")
        + "\nOut of supplies? Look for fallen branches and loose stones around camp. You can pick those up by hand!";
}
