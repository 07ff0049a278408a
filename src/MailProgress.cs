/*
 * Stores mailbox and card progress together as one JSON record under one save key. Each save reads
 * the stored record first and overwrites only the parts for the arguments it was given, so saving
 * a mailbox alone keeps the card fields. Deliver adds at most one letter per later day. Collect
 * moves every waiting letter onto the card and saves. Send spends one card copy and saves. The
 * Restore methods load the record back into a mailbox or card, and treat an unreadable record as
 * empty.
 */
using System;
using UnityEngine;

/// <summary>
/// Persists the three independent halves of mail: undelivered mailbox letters, the
/// letters that already exist in inventory, and one-time day generation.
/// </summary>
public static class MailProgress
{
    /// <summary>
    /// Serialized record; Read rejects any record whose version is not 1.
    /// </summary>
    [Serializable]
    private class State
    {
        public int version = 1;
        public int pending;
        public int owned;
        public int lastDay;
        public bool acquired;
    }

    private const string Key = "Mail.v1";

    /// <summary>
    /// Returns null instead of throwing when nothing is stored, the JSON fails to parse, the
    /// version is not 1 or any count is negative; callers treat null as a fresh start.
    /// </summary>
    private static State Read()
    {
        try
        {
            string raw = CardenSave.GetString(Key, "");
            State value = string.IsNullOrEmpty(raw) ? null : JsonUtility.FromJson<State>(raw);
            return value != null && value.version == 1 && value.pending >= 0 && value.owned >= 0 && value.lastDay >= 0
                ? value
                : null;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not load mail: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Without a readable record the mailbox is reset to empty, with no generated day.
    /// </summary>
    public static void RestoreMailbox(MailBoxSO box)
    {
        if (box == null)
        {
            return;
        }

        State saved = Read();
        if (saved == null)
        {
            box.letterCount = 0;
            box.lastGeneratedDay = 0;
            box.isMailReady = false;
            return;
        }

        // Clamps to the mailbox's current cap: 7 saved letters with maxLetters 5 restores 5, and a
        // negative cap gives 0.
        box.letterCount = Mathf.Min(saved.pending, Mathf.Max(0, box.maxLetters));
        box.lastGeneratedDay = saved.lastDay;
        box.isMailReady = false;
    }

    /// <summary>
    /// Leaves the card untouched when no readable record exists.
    /// </summary>
    public static void RestoreInventory(CardID card)
    {
        if (card == null || card.idNumber != 97)
        {
            return;
        }

        State saved = Read();
        if (saved == null)
        {
            return;
        }

        card.SetQuantity(saved.owned);
        // Owning any copies marks the card as acquired even if the saved flag was false.
        card.hasBeenAcquired = saved.acquired || saved.owned > 0;
        if (saved.owned > 0)
        {
            card.isLocked = false;
        }
    }

    public static void Save(MailBoxSO box, CardID card)
    {
        // Starting from the stored record keeps the fields for a null mailbox, or for a card whose
        // idNumber is not 97, as they were.
        State state = Read() ?? new State();
        if (box != null)
        {
            state.pending = Mathf.Max(0, box.letterCount);
            state.lastDay = Mathf.Max(0, box.lastGeneratedDay);
        }
        if (card != null && card.idNumber == 97)
        {
            state.owned = Mathf.Max(0, card.quantity);
            state.acquired = card.hasBeenAcquired;
        }

        CardenSave.SetString(Key, JsonUtility.ToJson(state));
        CardenSave.Save();
    }

    public static bool Deliver(MailBoxSO box, int day)
    {
        if (box == null || day < 1)
        {
            return false;
        }

        box.isMailReady = false;
        // A day yields at most one letter; repeating a day or going back only clears the ready
        // flag.
        if (day <= box.lastGeneratedDay)
        {
            return false;
        }

        box.lastGeneratedDay = day;
        int before = box.letterCount;
        // Returns false when the mailbox is already full, e.g. 10 of 10, yet the day still counts
        // as generated.
        box.letterCount = Mathf.Clamp(before + 1, 0, Mathf.Max(0, box.maxLetters));
        return box.letterCount > before;
    }

    public static int Collect(MailBoxSO box, CardID card)
    {
        if (box == null || card == null || card.idNumber != 97 || box.letterCount <= 0)
        {
            return 0;
        }

        int currentQuantity = Mathf.Max(0, card.quantity);
        int delivered = box.letterCount;
        // Refuses the whole collection rather than overflow int, and the letters stay in the
        // mailbox.
        if (currentQuantity > int.MaxValue - delivered)
        {
            return 0;
        }

        // Captured before unlocking so the discovery reward can tell whether this collection
        // unlocked the card.
        bool wasLocked = card.isLocked;
        box.letterCount = 0;
        card.quantity = currentQuantity + delivered;
        DemoSystemTrials.Record("mail");
        card.hasBeenAcquired = true;
        card.isLocked = false;
        // The new count is saved before the discovery award and the notification run.
        Save(box, card);
        CardenCardDiscoveryRewards.TryAward(card, wasLocked);
        // Notify through the store's owning setter after the save; the quantity
        // itself does not change.
        card.SetQuantity(card.quantity);
        return delivered;
    }

    /// <summary>
    /// Returns false with no change unless the card has copies, RequireCompletion returns true and
    /// the store allows consuming one.
    /// </summary>
    public static bool Send(CardID card, MailBoxSO box)
    {
        if (card == null || card.idNumber != 97 || card.quantity <= 0 || !DemoRequiredActivities.RequireCompletion())
        {
            return false;
        }

        // Consume only once the store approves, then save the new count.
        if (!card.ConsumeQuantity(1))
        {
            return false;
        }

        GuidedIslandProgression.RecordLetterSent();
        Save(box, card);
        return true;
    }
}
