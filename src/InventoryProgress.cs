using System;
using System.Collections.Generic;
using UnityEngine;

// Saves and restores the owned state of inventory cards: quantity,
// durability, stage, locked, broken and acquired.
public sealed class InventoryProgress : MonoBehaviour
{
    public const string SaveKey = "Inventory.v1";

    private CardID[] cards;

    private string lastSaved;
    private bool valid = true;
    private bool initialized;
    private static readonly HashSet<InventoryProgress> active = new HashSet<InventoryProgress>();

    [Serializable] public sealed class Entry { public int id, quantity, durability, stage; public bool locked, broken, acquired; }
    [Serializable] public sealed class Snapshot
    {
        public int version = 1;
        public List<Entry> cards = new List<Entry>();
    }

    // Credits/coins are progression currency on a card row, not a physical
    // collectible: currency cards and the old credits row (ID 97) are never
    // saved, restored or counted as an owned card.
    public static bool Owns(CardID card) => card != null && !card.IsCurrency && card.idNumber != 97;

    public void Initialize(CardID[] inventory)
    {
        cards = inventory;
        string data = CardenSave.GetString(SaveKey, "");
        // In tutorial phase 0 the main save is ignored and the boat snapshot is loaded instead, so
        // the first run records the current owned cards as that snapshot.
        if (TutorialResumeProgress.Phase == 0)
        {
            data = CardenSave.GetString("Tutorial.Resume.BoatInventory.v1", "");
            if (string.IsNullOrEmpty(data))
            {
                Snapshot boat = new Snapshot();
                foreach (CardID card in cards ?? Array.Empty<CardID>())
                {
                    if (!Owns(card)) continue;
                    boat.cards.Add(new Entry { id = card.idNumber, quantity = card.quantity, durability = card.durability,
                        locked = card.isLocked, broken = card.isBroken, stage = card.currentStage,
                        acquired = card.hasBeenAcquired });
                }
                data = JsonUtility.ToJson(boat);
                CardenSave.SetString("Tutorial.Resume.BoatInventory.v1", data);
            }
        }
        // Marked initialized before parsing, so even a failed restore lets CaptureAll reach this
        // host, which CaptureAll reports by throwing once the other hosts are captured.
        initialized = true;
        if (string.IsNullOrEmpty(data)) return;
        try
        {
            Snapshot snapshot = JsonUtility.FromJson<Snapshot>(data);
            // Any malformed snapshot, a negative quantity or durability, or a duplicate id rejects
            // the whole save, not just the bad entry.
            if (snapshot == null || snapshot.version != 1 || snapshot.cards == null)
                throw new InvalidOperationException("Unsupported inventory save.");
            Dictionary<int, Entry> saved = new Dictionary<int, Entry>();
            foreach (Entry entry in snapshot.cards)
            {
                if (entry == null || entry.quantity < 0 || entry.durability < 0 || saved.ContainsKey(entry.id))
                    throw new InvalidOperationException("Invalid inventory entry.");
                saved.Add(entry.id, entry);
            }
            foreach (CardID card in cards ?? Array.Empty<CardID>())
            {
                // Cards missing from the save keep their current in-memory values.
                if (!Owns(card) || !saved.TryGetValue(card.idNumber, out Entry entry)) continue;
                card.quantity = entry.quantity;
                // A card counts as acquired if the entry says so, it has copies, or a separate
                // discovery flag was stored for its id.
                card.hasBeenAcquired = entry.acquired || entry.quantity > 0 || CardenSave.GetInt("CardDiscovery.v1." + card.idNumber, 0) != 0;
                card.durability = Mathf.Clamp(entry.durability, 0, card.MaximumDurability);
                // Tools with durability derive self-consistent broken state.
                card.isBroken = card.UsesDurability ? card.durability == 0 : entry.broken;
                // A card is locked only with zero copies and when it does not start discovered.
                card.isLocked = entry.locked && entry.quantity == 0 && !CardManager.StartsDiscovered(card);
                card.currentStage = entry.stage;
            }
            // Storing the loaded text lets an unchanged inventory skip its first write.
            lastSaved = data;
        }
        catch (Exception exception)
        {
            // After a failed restore every save path is blocked, so the unread save is never
            // overwritten with defaults.
            valid = false;
            Debug.LogError("Inventory save could not be restored: " + exception.Message);
        }
    }

    public void SaveNow() { if (Capture()) CardenSave.Save(); }

    // Captures every active, initialized inventory host, e.g. on quit or pause. A host whose restore
    // failed is skipped and then reported by a throw, so callers such as storage transfers are blocked.
    public static void CaptureAll()
    {
        bool failed = false;
        foreach (InventoryProgress host in active)
            if (host != null && host.initialized) { if (host.valid) host.Capture(); else failed = true; }
        if (failed) throw new InvalidOperationException("Inventory save needs recovery before saving.");
    }

    private bool Capture()
    {
        if (!valid) throw new InvalidOperationException("Inventory save needs recovery before saving.");
        if (cards == null) return false;
        Snapshot snapshot = new Snapshot();
        HashSet<int> ids = new HashSet<int>();
        foreach (CardID card in cards)
        {
            // Only the first card of each id is written, matching the restore step, which rejects
            // duplicate ids.
            if (!Owns(card) || !ids.Add(card.idNumber)) continue;
            int storedForHome = HomeEditorManager.Instance != null
                ? HomeEditorManager.Instance.ReservedQuantity(card) : 0;
            snapshot.cards.Add(new Entry
            {
                id = card.idNumber,
                // Copies reserved by the Home Editor still belong to the
                // player, so they are counted in the saved quantity.
                quantity = checked((int)Math.Min(int.MaxValue, (long)Mathf.Max(0, card.quantity) + storedForHome)),
                durability = Mathf.Clamp(card.durability, 0, card.MaximumDurability),
                stage = card.currentStage, locked = card.isLocked, broken = card.isBroken,
                acquired = card.hasBeenAcquired
            });
        }
        string json = JsonUtility.ToJson(snapshot);
        // Identical JSON is not rewritten, so SaveNow only flushes when something changed.
        if (json == lastSaved) return false;
        CardenSave.SetString(SaveKey, json);
        lastSaved = json;
        return true;
    }

    /// <summary>
    /// The pause and quit hooks check valid first, because Capture throws when the restore failed.
    /// </summary>
    void OnApplicationPause(bool paused) { if (paused && valid) SaveNow(); }

    void OnEnable() => active.Add(this);

    void OnDisable()
    {
        // Save when the host is disabled during play, e.g. on a scene change.
        if (Application.isPlaying && valid && initialized) SaveNow();
        active.Remove(this);
    }

    void OnApplicationQuit() { if (valid) SaveNow(); }
}
