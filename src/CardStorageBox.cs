/*
 * Keeps each box's stored card stacks as JSON in the save store, lets the player move cards
 * between their hand and those stacks through an on-screen storage view, and lets the box itself
 * be picked up and placed in the world. A world press on an aimed box is claimed by
 * HandleWorldInput and BeginWorldPress, and Update then either opens the view on release or picks
 * the box up once the press outlasts PickupHoldSeconds. While a box is open, the static Active
 * points at it, and input handlers route through TryDeposit and TryWithdraw, which validate, edit
 * contents and call Commit to write the JSON and request a checkpoint. Reload fills contents and
 * the valid flag from the save, and a box that fails validation refuses deposits, withdrawals,
 * restocks and opening. In daily-supply mode the box is filled by RestockDailySupply, and cards go
 * to a shopping cart through reservations that stay in memory until FinishShopCard settles them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

public sealed class CardStorageBox : MonoBehaviour
{
    /// <summary>
    /// Each section holds at most this many distinct entries. Seeding and restocking place list
    /// index i in section i / 10, so index 23 lands in section 2.
    /// </summary>
    public const int SlotsPerSection = 10;
    /// <summary>
    /// Upper bound for one entry's count. Reload treats any saved count above it as corrupt, and
    /// Limit uses it for stackable cards.
    /// </summary>
    public const int StackLimit = 64;
    /// <summary>
    /// Opening requires the player within 10 units, while Update closes only beyond CloseDistance,
    /// so a box opened at exactly 10 units stays open until the player passes 11.
    /// </summary>
    public const float InteractionDistance = 10f;
    public const float CloseDistance = 11f;

    /// <summary>
    /// Frame number in which a storage box claimed a world press or release. HandleWorldInput and
    /// OwnsWorldInput treat every other input in that same frame as already consumed; -1 matches no
    /// frame.
    /// </summary>
    static int consumedWorldFrame = -1;
    [Range(1, 3)] public int sectionCount = 1;
    /// <summary>
    /// Key under which this box's JSON is saved, and the prefix of its daily-supply day key.
    /// EnsureIndependentKey may replace a blank key or append a suffix when another live box
    /// already owns it.
    /// </summary>
    public string saveKey = "HQ3.CardStorage.v1";
    [Tooltip("Optional name shown when looking at this storage box.")]
    public string boxName = "";
    [HideInInspector] public Vector2[] selectionRimProfile;
    public Material interactionOutlineMaterial;
    /// <summary>
    /// Number of cards currently in the shopping cart per (cardId, section). These counts are never
    /// saved; FinishShopCard adds the pending ones back into the JSON it writes after a purchase.
    /// </summary>
    readonly Dictionary<(int cardId, int section), int> shopReservations = new();

    /// <summary>
    /// Shared by every box: maps a save key to the box that claimed it, so two enabled boxes never
    /// read and write the same saved list.
    /// </summary>
    static readonly Dictionary<string, CardStorageBox> keyOwners = new();
    string registeredKey;
    /// <summary>
    /// Set once saved placement has been restored (or skipped for boxes with PlacedObject), so
    /// re-enabling does not restore again.
    /// </summary>
    bool placementRestored;
    /// <summary>
    /// Inspector value clamped into 1..3, so 5 reads as 3 and 0 as 1. Capacity follows from it,
    /// e.g. 3 sections give 30 entries.
    /// </summary>
    public int SectionCount => Mathf.Clamp(sectionCount, 1, 3);
    public int Capacity => SectionCount * SlotsPerSection;
    public bool IsDailySupply { get; private set; }
    /// <summary>
    /// Last restocked day number, 0 when the box was never restocked.
    /// </summary>
    public int DailyStockDay => CardenSave.GetInt(saveKey + ".DailySupply.v1.Day", 0);

    /// <summary>
    /// Rebuilds the box as a day's shop shelf: after validation each card gets `copies` copies (or
    /// its clamped remainder), the JSON and the new day are saved, and a checkpoint is requested.
    /// With copies 3, a remainder of 5 gives 3, and a remainder of 0 leaves that card out. Returns
    /// false without changing stock when the day is not newer than the saved one.
    /// </summary>
    public bool RestockDailySupply(IReadOnlyList<CardID> cards, int copies, int day,
        IReadOnlyDictionary<int, int> initialRemainder = null)
    {
        // Set before any check, so even a rejected restock puts the box in shop mode, where
        // TryDeposit and TryWithdraw refuse.
        IsDailySupply = true;
        EnsureIndependentKey();
        // Rejects more cards than Capacity, a copy count outside 1..64, null cards, and repeated
        // card ids.
        if (CardenSave.WritesSuspended || !valid || day < 1 || cards == null || cards.Count > Capacity ||
            copies < 1 || copies > StackLimit || cards.Any(card => card == null) ||
            cards.Select(card => card.idNumber).Distinct().Count() != cards.Count)
            return false;
        string dayKey = saveKey + ".DailySupply.v1.Day";
        // The day must strictly increase. A second call for the same day returns false and keeps
        // the current shelf.
        if (CardenSave.GetInt(dayKey, 0) >= day) return false;
        // Carts from an earlier day lose their reservations here. FinishShopCard also ignores them
        // because their day no longer matches DailyStockDay.
        shopReservations.Clear();
        contents = new();
        for (int i = 0; i < cards.Count; i++)
        {
            int count = initialRemainder != null && initialRemainder.TryGetValue(cards[i].idNumber, out int restored)
                ? Mathf.Clamp(restored, 0, copies) : copies;
            // A skipped card still consumed its list position, so later cards keep the section
            // given by i / 10.
            if (count <= 0) continue;
            contents.slots.Add(new Entry
            {
                cardId = cards[i].idNumber, count = count, section = i / SlotsPerSection,
                durability = cards[i].MaximumDurability, broken = false
            });
        }
        // The contents are saved before the day stamp. If the day were saved first and the
        // contents write failed, the same day could not restock again.
        CardenSave.SetString(saveKey, JsonUtility.ToJson(contents));
        CardenSave.SetInt(dayKey, day);
        CardenSave.RequestCheckpoint();
        // An open view may show a quantity prompt for stock that has just been replaced, so the
        // prompt is dismissed before the redraw.
        if (Active == this)
        {
            DismissTransferPrompt();
            RefreshHUD();
        }
        return true;
    }

    /// <summary>Loads initial shelf stock only for a box that has no saved state, so
    /// an explicit editor comparison never replaces remembered storage.</summary>
    public bool SeedInitialStock(IReadOnlyList<CardID> cards, int copies)
    {
        // Registering the key first means the HasKey check below looks at this box's own save
        // slot.
        EnsureIndependentKey();
        if (CardenSave.WritesSuspended || !valid || cards == null || cards.Count > Capacity ||
            copies < 1 || copies > StackLimit || cards.Any(card => card == null) ||
            cards.Select(card => card.idNumber).Distinct().Count() != cards.Count)
            return false;
        // Existing saved storage always wins: the box loads it and reports that nothing was
        // seeded.
        if (CardenSave.HasKey(saveKey)) { Reload(); return false; }
        contents = new();
        for (int i = 0; i < cards.Count; i++)
            contents.slots.Add(new Entry
            {
                cardId = cards[i].idNumber, count = copies, section = i / SlotsPerSection,
                durability = cards[i].MaximumDurability, broken = false
            });
        // Only the JSON is written here; no checkpoint is requested.
        CardenSave.SetString(saveKey, JsonUtility.ToJson(contents));
        return true;
    }
    /// <summary>Reserves one boxed stock card for the player's cart;
    /// it is never saved until paid.</summary>
    public bool ReserveShopCard(int id, int section, int day)
    {
        // Only a daily-supply box whose stock belongs to the caller's day can reserve.
        if (!IsDailySupply || !valid || CardenSave.WritesSuspended || DailyStockDay != day) return false;
        var entry = contents.slots.Find(e => e.cardId == id && e.section == section);
        if (entry == null || entry.count < 1) return false;
        var key = (id, section);
        shopReservations.TryGetValue(key, out int reserved);
        // A missing key reads as 0 through TryGetValue, so the first reservation stores 1.
        shopReservations[key] = reserved + 1;
        // Only the in-memory count drops. The save keeps the pre-reservation count until
        // FinishShopCard writes after a purchase, and an emptied entry is removed so it no longer
        // occupies a section slot.
        if (--entry.count == 0) contents.slots.Remove(entry);
        if (Active == this) RefreshHUD();
        return true;
    }

    /// <summary>Completes a shop-preview card after purchase or cancellation while
    /// preserving ordinary boxed stock that was taken separately from the same shelf.</summary>
    public void FinishShopCard(int id, int section, int day, bool purchased)
    {
        var key = (id, section);
        // Calls for another day, or for a card that has no open reservation, do nothing.
        if (DailyStockDay != day || !shopReservations.TryGetValue(key, out int reserved)) return;
        if (--reserved == 0) shopReservations.Remove(key);
        else shopReservations[key] = reserved;
        // On cancellation the card goes back into live contents only. Nothing is saved, because
        // the save never lost it.
        if (!purchased)
        {
            var restored = contents.slots.Find(e => e.cardId == id && e.section == section);
            if (restored != null) restored.count++;
            else contents.slots.Add(new Entry { cardId = id, section = section, count = 1, durability = Card(id)?.MaximumDurability ?? 0 });
        }
        else
        {
            // A JSON round-trip makes an independent copy, so adding still-pending reservations
            // does not change live contents. Example: a shelf of 3 with two cards in the cart is
            // live 1 with 2 reserved; buying one leaves 1 reserved, so the save becomes 1 + 1 = 2.
            var buyerContents = JsonUtility.FromJson<Contents>(JsonUtility.ToJson(contents));
            foreach (var pending in shopReservations)
            {
                var remaining = buyerContents.slots.Find(e => e.cardId == pending.Key.cardId && e.section == pending.Key.section);
                if (remaining != null) remaining.count += pending.Value;
                else buyerContents.slots.Add(new Entry { cardId = pending.Key.cardId, section = pending.Key.section, count = pending.Value, durability = Card(pending.Key.cardId)?.MaximumDurability ?? 0 });
            }
            CardenSave.SetString(saveKey, JsonUtility.ToJson(buyerContents));
            CardenSave.RequestCheckpoint();
        }
        if (Active == this) RefreshHUD();
    }
    public int StoredCountInSection(int cardId, int section) =>
        contents.slots.Find(e => e.cardId == cardId && e.section == section)?.count ?? 0;
    /// <summary>
    /// Returns the section of the first entry for this card, or -1 when none is stored.
    /// </summary>
    public int StoredSection(int cardId) => contents.slots.Find(e => e.cardId == cardId)?.section ?? -1;
    public int UsedSlotsInSection(int section) => contents.slots.Count(e => e.section == section);
    /// <summary>
    /// Lowest-numbered section with fewer than 10 entries, or -1 when every section is full.
    /// </summary>
    int AvailableSection()
    {
        for (int i = 0; i < SectionCount; i++)
            if (UsedSlotsInSection(i) < SlotsPerSection) return i;
        return -1;
    }

    /// <summary>
    /// One stored stack: card id, count, section index, and the durability and broken state copied
    /// from a deposited tool.
    /// </summary>
    [Serializable]
    public sealed class Entry { public int cardId, count, durability, section; public bool broken; }
    /// <summary>
    /// Serialized form of a box. Reload accepts versions 1 to 3 and sets the in-memory version to
    /// 3, which is what the next write stores.
    /// </summary>
    [Serializable]
    sealed class Contents
    { public int version = 3; public List<Entry> slots = new(); }

    public string LastMessage { get; private set; } = "";
    Contents contents = new();
    /// <summary>
    /// Cleared by a failed Reload. It blocks transfers, opening, restocking, seeding and reserving
    /// until a later Reload succeeds.
    /// </summary>
    bool valid = true;
    /// <summary>
    /// Frame of the last ToggleHand, so two bindings firing in one frame toggle only once.
    /// </summary>
    int lastToggleFrame = -1;
    /// <summary>
    /// Unscaled time at which holding + began, -1 while it is not held. Update uses it for the
    /// half-second jump to the maximum.
    /// </summary>
    float plusHeldAt = -1f;
    int transferAmount = 1;
    /// <summary>
    /// Frame of the last Back, so a second Back in the same frame does not also close the view.
    /// </summary>
    int lastBackFrame = -1;

    /// <summary>
    /// Stackable cards that do not use durability and are not marked nonStackingCard stack to 64;
    /// every other card gets entries of 1, so each stored tool keeps its own condition.
    /// </summary>
    public static int Limit(CardID card) =>
        card != null && card.isStackable && !card.UsesDurability &&
        card.cardTypes?.Contains(CardID.CardType.nonStackingCard) != true ? StackLimit : 1;

    /// <summary>Carry-free storage may preserve any physical game card the
    /// player owns, including opening tools. Only the profile's currency
    /// object and shared service controls are artificial navigation UI.</summary>
    static bool IsStorageItem(CardID card) => card != null && !card.IsDefaultHand && !card.IsCurrency &&
        !card.IsFarmPlotChoice && card.cardTypes?.Contains(CardID.CardType.menu) != true &&
        (!CardManager.IsEditorCard(card) || card.editorPrefab != null);
    /// <summary>
    /// Storable means a real storage item that the player owns, holds at least one of, and has not
    /// locked.
    /// </summary>
    public static bool CanStoreCard(CardID card) => IsStorageItem(card) && card.quantity > 0 &&
        !card.isLocked && InventoryProgress.Owns(card);

    /// <summary>
    /// Claims saveKey for this box in keyOwners. A blank key becomes a new random key, and a key
    /// held by another enabled box gets a random suffix, which gives this box a separate, initially
    /// empty save. A key held by a disabled or destroyed box is simply taken over.
    /// </summary>
    void EnsureIndependentKey()
    {
        // Fast path when this box already holds its current key.
        if (registeredKey == saveKey && keyOwners.TryGetValue(saveKey, out var current) && current == this) return;
        // Drops the previous registration when saveKey has changed since the last claim.
        if (registeredKey != null && keyOwners.TryGetValue(registeredKey, out var oldOwner) && oldOwner == this) keyOwners.Remove(registeredKey);
        if (string.IsNullOrWhiteSpace(saveKey)) saveKey = "CardStorage." + Guid.NewGuid().ToString("N");
        if (keyOwners.TryGetValue(saveKey, out var owner) && owner != null && owner != this && owner.isActiveAndEnabled)
            saveKey += "." + Guid.NewGuid().ToString("N");
        keyOwners[saveKey] = this;
        registeredKey = saveKey;
    }

    /// <summary>Restores the prefab's stable key after a load, allowing placement-derived keys
    /// to survive a natural scene move without copying another room's contents.</summary>
    public void RestoreEditorIdentity(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        saveKey = key;
        // Reload claims the new key through EnsureIndependentKey, which can still append a suffix
        // if another enabled box holds it.
        Reload();
    }

    void Start() => Reload();
    /// <summary>
    /// The key is claimed before anything else, so the first Reload from Start reads this box's own
    /// save.
    /// </summary>
    void OnEnable()
    {
        EnsureIndependentKey();
        PrepareCurrentPlacementPhysics();
        if (!placementRestored) StartCoroutine(RestorePlacementWhenReady());
    }

    /// <summary>
    /// Uses the collider's world-aligned bounds with no rotation as the volume for ignoring
    /// overlapping surface colliders.
    /// </summary>
    void PrepareCurrentPlacementPhysics()
    {
        var collider = GetComponent<Collider>();
        if (collider != null && collider.enabled)
            PreparePlacementPhysics(new CardStoragePlacement.Preview
            { center = collider.bounds.center, half = collider.bounds.extents, rotation = Quaternion.identity });
    }

    /// <summary>
    /// Resumes two frames after enabling, by which point Start has run Reload.
    /// </summary>
    System.Collections.IEnumerator RestorePlacementWhenReady()
    {
        yield return null;
        yield return null;
        PrepareCurrentPlacementPhysics();
        // Boxes with PlacedObject skip saved-placement restore and are only marked done.
        if (GetComponent<PlacedObject>() != null) { placementRestored = true; yield break; }
        placement ??= new(this);
        placement.RestoreSaved();
        placementRestored = true;
    }

    /// <summary>
    /// Returns null when no CardManager exists, and the callers treat that as an unknown card.
    /// </summary>
    CardID Card(int id) => CardManager.Instance == null ? null : CardManager.Instance.GetCardById(id);

    /// <summary>
    /// Reads the saved JSON and accepts it only if every check passes. An empty save gives an
    /// empty, valid box. On failure valid is cleared, the message asks for recovery, the previous
    /// in-memory contents stay, and the save is not touched.
    /// </summary>
    public void Reload()
    {
        EnsureIndependentKey();
        // An open view is closed before contents change under it.
        if (Active == this) Close();
        string json = CardenSave.GetString(saveKey, "");
        valid = true;
        if (string.IsNullOrEmpty(json)) { contents = new(); return; }
        try
        {
            var parsed = JsonUtility.FromJson<Contents>(json);
            // Rejects unknown versions, a missing list, more entries than Capacity, and any count
            // outside 1..64 or negative durability.
            if (parsed == null || parsed.version < 1 || parsed.version > 3 || parsed.slots == null ||
                parsed.slots.Count > Capacity ||
                parsed.slots.Any(e => e == null || e.count < 1 || e.count > StackLimit || e.durability < 0))
                throw new InvalidOperationException("Invalid box contents");
            // Version 1 entries get their section from list position, so index 14 lands in section
            // 1.
            if (parsed.version == 1)
                for (int i = 0; i < parsed.slots.Count; i++) parsed.slots[i].section = i / SlotsPerSection;
            // Section range is checked against the current SectionCount, so lowering sectionCount
            // makes a save with entries in the removed sections invalid. Also rejects duplicate
            // card/section pairs and sections over 10 entries.
            if (parsed.slots.Any(e => e.section < 0 || e.section >= SectionCount) ||
                parsed.slots.GroupBy(e => new { e.cardId, e.section }).Any(g => g.Count() > 1) ||
                parsed.slots.GroupBy(e => e.section).Any(g => g.Count() > SlotsPerSection))
                throw new InvalidOperationException("Invalid storage section contents");
            // Ids that no longer resolve to a card pass this check; only known cards that are not
            // storage items fail it.
            if (parsed.slots.Any(e => { var card = Card(e.cardId); return card != null && !IsStorageItem(card); }))
                throw new InvalidOperationException("Storage contains a navigation or wallet control; recovery required");
            contents = parsed;
            contents.version = 3;
        }
        catch (Exception e)
        {
            valid = false; LastMessage = "Storage needs recovery; contents have not been overwritten.";
            Debug.LogWarning(e.Message);
        }
    }

    bool Reject(string message) { LastMessage = message; return false; }
    /// <summary>
    /// Transfers need a valid box, writable saves and a CardManager. Inventory progress is captured
    /// first, and an exception there blocks the transfer before any count changes.
    /// </summary>
    bool CanTransfer
    {
        get
        {
            if (!valid || CardenSave.WritesSuspended || CardManager.Instance == null) return false;
            try { InventoryProgress.CaptureAll(); return true; }
            catch (Exception e) { Debug.LogWarning("Storage transfer blocked: " + e.Message); return false; }
        }
    }

    /// <summary>
    /// Moves `amount` copies of a held card into the box. It finds or creates an entry, bounds the
    /// count by Limit, lowers the hand quantity and commits. Every failure returns false with
    /// LastMessage set.
    /// </summary>
    public bool TryDeposit(CardID card, int amount = 1)
    {
        // Daily-supply boxes never accept deposits.
        if (IsDailySupply) return Reject("Take cards from this box; store yours in your own box.");
        // CanStoreCard rejects null before card.idNumber is read. The identity check requires the
        // manager's registered CardID instance itself.
        if (!CanTransfer || !CanStoreCard(card) || Card(card.idNumber) != card || amount < 1 || card.quantity < amount) return Reject("That card cannot be stored.");
        // With the view open on a multi-section box, deposits go only to the selected section.
        // Otherwise they go to any existing entry for the card, or to the first section with
        // space.
        bool chosenSection = Active == this && SectionCount > 1;
        var entry = contents.slots.Find(e => e.cardId == card.idNumber && (!chosenSection || e.section == SelectedSection));
        // An existing entry keeps its section. Otherwise the selected section is used if it has
        // room, or else the first free section.
        int section = entry != null ? entry.section : chosenSection
            ? (UsedSlotsInSection(SelectedSection) < SlotsPerSection ? SelectedSection : -1) : AvailableSection();
        if (section < 0)
            return Reject(chosenSection ? "Section " + (SelectedSection + 1) + " is full (10 unique cards)." : "Box full: 10 unique cards per section (" + Capacity + " total).");
        // Room left in the target stack. For example, 60 stored of a 64 limit leaves 4, so
        // depositing 5 is rejected.
        int free = Limit(card) - (entry != null ? entry.count : 0);
        if (amount > free) return Reject(Limit(card) == 1 ? "That card cannot stack in the box." : "This stack is full (64 maximum).");
        if (entry == null)
        {
            // A new entry copies the deposited card's current durability, clamped to at least 0,
            // and its broken state.
            entry = new() { cardId = card.idNumber, durability = Mathf.Max(0, card.durability), broken = card.isBroken, section = section };
            // Inserting before the first entry of a higher section keeps slots ordered by section,
            // which section browsing, digit keys and RefreshHUD rely on.
            int insertAt = contents.slots.FindIndex(e => e.section > section);
            if (insertAt < 0) contents.slots.Add(entry);
            else contents.slots.Insert(insertAt, entry);
        }
        entry.count += amount; card.quantity -= amount;
        // When the player still holds copies of a durability card after depositing, the held
        // card's state is set to full durability and not broken.
        if (card.UsesDurability && card.quantity > 0) { card.durability = card.MaximumDurability; card.isBroken = false; }
        DemoSystemTrials.Deposit(card);
        Commit(card);
        // A deposit that fills the selected section moves the selection to the next section with
        // room.
        if (chosenSection) AdvanceFromFullSection();
        LastMessage = "Stored " + card.cardName + ".";
        return true;
    }

    /// <summary>A newly chosen full section should not leave Return into the old page,
    /// which would later appear to store cards into the wrong preview.</summary>
    void AdvanceFromFullSection()
    {
        if (SectionCount < 2 || UsedSlotsInSection(SelectedSection) < SlotsPerSection) return;
        for (int offset = 1; offset < SectionCount; offset++)
        {
            // Tries the following sections in wrapping order. With 3 sections and section 2
            // selected, it checks 0 and then 1.
            int next = (SelectedSection + offset) % SectionCount;
            if (UsedSlotsInSection(next) < SlotsPerSection)
            {
                SelectedSection = next;
                // The slot becomes -1 when the new section is still empty.
                selectedSlot = contents.slots.FindIndex(e => e.section == next);
                RefreshHUD();
                return;
            }
        }
    }

    /// <summary>
    /// Moves `amount` copies from the entry at `slot`, an index into the whole slots list, back
    /// into the hand and commits.
    /// </summary>
    public bool TryWithdraw(int slot, int amount = 1)
    {
        if (IsDailySupply) return Reject("Select this card for your shopping hand, then pay the captain.");
        if (!CanTransfer || slot < 0 || slot >= UsedSlots || amount < 1) return Reject("Choose a stored card.");
        var entry = contents.slots[slot]; var card = Card(entry.cardId);
        // IsStorageItem is false for null, so entries whose card id no longer resolves are refused
        // before the card is used.
        if (!IsStorageItem(card) || amount > entry.count) return Reject("Cannot return that card yet.");
        if (!card.CanAcceptQuantity(amount)) return Reject("Your hand stack is full (64 maximum). Store some cards first.");
        // The hand card has a single durability field. While copies are held, only a
        // full-condition, unbroken stored tool can join them.
        if (card.UsesDurability && card.quantity > 0 && (entry.broken || entry.durability != card.MaximumDurability))
            return Reject("Use or store the held copy first to keep this tool's condition.");
        // With none held, the hand card takes on the stored tool's condition.
        if (card.UsesDurability && card.quantity == 0) { card.durability = entry.durability; card.isBroken = entry.broken; }
        card.quantity += amount; card.isLocked = false; card.hasBeenAcquired = true;
        // Removing an emptied entry shifts every later slot index down by one.
        entry.count -= amount; if (entry.count == 0) contents.slots.RemoveAt(slot);
        DemoSystemTrials.Withdraw(card);
        Commit(card);
        LastMessage = "Returned " + card.cardName + ".";
        return true;
    }

    /// <summary>
    /// Writes the JSON first, then captures inventory and requests a checkpoint. The final
    /// SetQuantity only refreshes the card's own state, so an exception there is logged and nothing
    /// is rolled back.
    /// </summary>
    void Commit(CardID card)
    {
        CardenSave.SetString(saveKey, JsonUtility.ToJson(contents));
        InventoryProgress.CaptureAll();
        CardenSave.RequestCheckpoint();
        try { card.SetQuantity(card.quantity); }
        catch (Exception e) { Debug.LogException(e); }
    }

    bool CanOpenFromWorld()
    {
        var hand = TestingHand.Instance;
        // Opening requires the box to be enabled and valid, saves writable, no pause,
        // conversation, editor, field guide, map or camera open, nothing held, the hand not
        // transitioning, and the player within InteractionDistance.
        return isActiveAndEnabled && valid && !CardenSave.WritesSuspended && !CardenPauseMenu.IsPaused && !CardenPauseMenu.IsConversationBlockingMenu &&
               (PushPullLogic.Instance == null || !PushPullLogic.Instance.IsCurrentlyHolding()) &&
               hand != null && !hand.IsTransitioning && CardManager.Instance != null &&
               (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen) &&
               (systemManager.Instance == null || (!systemManager.Instance.IsFieldGuideVisible && !systemManager.Instance.mapOpen && !systemManager.Instance.isCameraOpen)) &&
               playerMovement.Instance != null && Vector3.Distance(playerMovement.Instance.transform.position, transform.position) <= InteractionDistance;
    }

    /// <summary>
    /// The aim outline is refreshed every frame. The placement grid appears only while this
    /// particular box is held and no menu or pause blocks it.
    /// </summary>
    void LateUpdate()
    {
        RefreshAimIndicator();

        var cam = Camera.main;
        if (cam == null || !isActiveAndEnabled || CardenPauseMenu.IsPaused || Time.timeScale <= 0f || ControlBindingSettings.IsListening ||
            CardenPauseMenu.IsConversationBlockingMenu || (systemManager.Instance != null && (systemManager.Instance.IsFieldGuideVisible || systemManager.Instance.mapOpen || systemManager.Instance.isCameraOpen)) ||
            PushPullLogic.Instance == null || !PushPullLogic.Instance.IsHolding(gameObject)) { placementGrid?.Hide(); return; }

        placement ??= new CardStoragePlacement(this);
        // The preview comes from a ray along the camera's forward axis. When no preview is
        // available the grid is hidden.
        if (!placement.TryGetHeldPreview(new Ray(cam.transform.position, cam.transform.forward), out var preview)) { placementGrid?.Hide(); return; }
        placementGrid ??= new CardStoragePlacementGrid();
        placementGrid.Show(preview, cam);
    }

    /// <summary>
    /// Created lazily by whichever path first needs placement.
    /// </summary>
    CardStoragePlacement placement;
    CardStoragePlacementGrid placementGrid;
    DG.Tweening.Tween placementFeedback;
    /// <summary>
    /// Scale and collider size taken before the tween so CancelPlacementFeedback can put them back
    /// exactly.
    /// </summary>
    Vector3 feedbackScale, feedbackColliderSize, feedbackColliderCenter;
    BoxCollider feedbackCollider;
    /// <summary>
    /// Collider pairs this box disabled collision for, so RestorePlacementPhysics re-enables only
    /// those.
    /// </summary>
    readonly List<(Collider, Collider)> placementCollisionPairs = new();
    /// <summary>
    /// Surface colliders already handled, so repeated preview checks do not process them again.
    /// </summary>
    readonly HashSet<Collider> ignoredPlacementVolumes = new();
    public bool IsPlacementGridVisible => placementGrid != null && placementGrid.Visible;
    public bool PlacementGridOnUnderside => placementGrid != null && placementGrid.OnUnderside;
    public bool PlacementGridValid => placementGrid != null && placementGrid.Valid;
    public Vector3 PlacementGridCenter => placementGrid != null ? placementGrid.Center : Vector3.zero;
    public void RememberPlacement() { placement ??= new(this); placement.Remember(); }

    /// <summary>Returns true after the current preview is applied. A blocked
    /// drop remains held; older interactables use their ordinary release path.</summary>
    public bool PlaceOrReturn()
    {
        // Resets any running squash first, so placement measures the box at its normal scale.
        CancelPlacementFeedback();
        placementGrid?.Hide();
        placement ??= new CardStoragePlacement(this);
        bool placed = placement.PlaceOrReturn(Camera.main);
        if (placed) PlayPlacementFeedback();
        return placed;
    }

    /// <summary>
    /// Plays a short squash: scale goes from 1 to 0.94 over 0.08 s and back over 0.18 s. Apply
    /// divides the BoxCollider's size and center by the same factor, so its world size stays fixed;
    /// at 0.94, scale × 0.94 and size / 0.94 cancel.
    /// </summary>
    public void PlayPlacementFeedback()
    {
        void Apply(float factor)
        {
            transform.localScale = feedbackScale * factor;
            if (feedbackCollider != null)
            {
                feedbackCollider.size = feedbackColliderSize / factor;
                feedbackCollider.center = feedbackColliderCenter / factor;
            }
        }

        CancelPlacementFeedback();
        // A disabled box gets no tween, but any earlier one is still reset by the cancel above.
        if (!isActiveAndEnabled) return;
        feedbackScale = transform.localScale;
        feedbackCollider = GetComponent<BoxCollider>();
        if (feedbackCollider != null)
        {
            feedbackColliderSize = feedbackCollider.size;
            feedbackColliderCenter = feedbackCollider.center;
        }

        placementFeedback = DOTween.Sequence()
            .Append(DOVirtual.Float(1f, 0.94f, 0.08f, Apply).SetEase(Ease.OutQuad))
            .Append(DOVirtual.Float(0.94f, 1f, 0.18f, Apply).SetEase(Ease.OutCubic))
            .OnComplete(CancelPlacementFeedback)
            .SetTarget(this);
    }

    /// <summary>
    /// Kill(false) stops without firing completion. The saved baseline is then restored, and
    /// because OnComplete also calls this method, a finished tween leaves exact values too.
    /// </summary>
    public void CancelPlacementFeedback()
    {
        if (placementFeedback == null) return;
        placementFeedback.Kill(false);
        placementFeedback = null;
        transform.localScale = feedbackScale;
        if (feedbackCollider != null)
        {
            feedbackCollider.size = feedbackColliderSize;
            feedbackCollider.center = feedbackColliderCenter;
        }
        feedbackCollider = null;
    }

    /// <summary>Stops the box from colliding with the interaction colliders of the
    /// storage surfaces it overlaps.</summary>
    public void PreparePlacementPhysics(CardStoragePlacement.Preview preview)
    {
        foreach (var hit in Physics.OverlapBox(preview.center, preview.half, preview.rotation,
                     ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
        {
            // Handles only colliders that their surface reports as ignorable interaction
            // colliders. HashSet.Add returning false skips ones already handled.
            if (hit.GetComponentInParent<CardStorageSurface>()?.IgnoresInteractionCollider(hit) != true ||
                !ignoredPlacementVolumes.Add(hit)) continue;
            foreach (var ownCollider in GetComponentsInChildren<Collider>())
            {
                // Pairs that were already ignored are skipped and not recorded, so restoring later
                // never re-enables collisions set up elsewhere.
                if (ownCollider == hit || Physics.GetIgnoreCollision(ownCollider, hit)) continue;
                Physics.IgnoreCollision(ownCollider, hit, true);
                placementCollisionPairs.Add((ownCollider, hit));
            }
        }
    }

    void RestorePlacementPhysics()
    {
        // Destroyed or inactive colliders are skipped. Both lists are cleared either way.
        foreach (var pair in placementCollisionPairs)
            if (pair.Item1 != null && pair.Item2 != null &&
                pair.Item1.gameObject.activeInHierarchy && pair.Item2.gameObject.activeInHierarchy)
                Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
        placementCollisionPairs.Clear();
        ignoredPlacementVolumes.Clear();
    }

    /// <summary>Gives the pose of the held shelf on a magnetic surface
    /// when the current preview is valid.</summary>
    public bool TryGetHeldShelfPose(Camera camera, out Vector3 position, out Quaternion rotation)
    {
        position = default; rotation = Quaternion.identity;
        // Returns false while paused, frozen, rebinding controls, or with blocking menus open,
        // leaving position at default.
        if (camera == null || CardenPauseMenu.IsPaused || Time.timeScale <= 0f || ControlBindingSettings.IsListening ||
            CardenPauseMenu.IsConversationBlockingMenu || (systemManager.Instance != null &&
            (systemManager.Instance.IsFieldGuideVisible || systemManager.Instance.mapOpen || systemManager.Instance.isCameraOpen))) return false;
        placement ??= new CardStoragePlacement(this);
        if (!placement.TryGetHeldPreview(new Ray(camera.transform.position, camera.transform.forward), out var preview) ||
            !preview.valid || !preview.surface.IsMagnetic) return false;
        // As a side effect, the shelf's own colliders stop colliding with the surface volumes it
        // overlaps.
        PreparePlacementPhysics(preview);
        position = preview.position; rotation = preview.rotation;
        return true;
    }
    /// <summary>
    /// The single box with a world press in progress; every other box ignores new presses until it
    /// clears.
    /// </summary>
    static CardStorageBox pressedBox;
    /// <summary>
    /// Button that dropped a held box. Its later events are swallowed until it is released.
    /// </summary>
    static ButtonControl placementRelease;
    public const float PickupHoldSeconds = .55f;
    ButtonControl worldPress;
    float worldPressAt;
    bool worldPressHandled;

    /// <summary>Claims world presses aimed at a storage box or releasing a held one,
    /// so they do not become hand/card activations.</summary>
    public static bool HandleWorldInput(InputAction.CallbackContext context)
    {
        // The press that dropped a box keeps being claimed until its cancel, which also marks the
        // frame consumed.
        if (placementRelease != null && context.control == placementRelease)
        {
            if (context.canceled) { placementRelease = null; consumedWorldFrame = Time.frameCount; }
            return true;
        }
        // Input in a frame where a box already consumed a press, or while another box's press is
        // in progress, is claimed so the hand does not act on it.
        if (consumedWorldFrame == Time.frameCount) return true;
        if (pressedBox != null) return true;
        // Only fresh presses count, and none while a storage view is open.
        if (!context.started || Active != null) return false;
        var physics = PushPullLogic.Instance;
        // Any new press while a box is held force-drops it and remembers the button so its release
        // is also swallowed.
        if (physics != null && physics.objTransform != null && physics.IsCurrentlyHolding() &&
            physics.objTransform.GetComponent<CardStorageBox>() != null)
        {
            placementRelease = context.control as ButtonControl;
            physics.ForceDrop();
            consumedWorldFrame = Time.frameCount;
            return true;
        }
        // Otherwise the press belongs to a box only if the raycast's last hit object is a storage
        // box that accepts BeginWorldPress.
        var ray = RaycastShowAlert.Instance;
        var box = ray != null && ray.allowRaycast && ray.lastHitObject != null
            ? ray.lastHitObject.GetComponent<CardStorageBox>() : null;
        return box != null && box.BeginWorldPress(context.control as ButtonControl);
    }

    public bool BeginWorldPress(ButtonControl button)
    {
        // Starts only when the hand is closed, the box can open, and no other box holds a press.
        if (button == null || pressedBox != null || !CanOpenFromWorld() || TestingHand.Instance.CurrentState != TestingHand.HandState.Closed) return false;
        worldPress = button;
        worldPressAt = Time.unscaledTime;
        worldPressHandled = false;
        pressedBox = this;
        return true;
    }

    /// <summary>
    /// Runs every frame from Update on every box. Releasing before PickupHoldSeconds opens the box;
    /// holding 0.55 s, for example from t=2.00 to t=2.55, picks it up instead, and the later
    /// release just ends the press.
    /// </summary>
    void UpdateWorldPress()
    {
        if (worldPress == null) return;
        var ray = RaycastShowAlert.Instance;
        bool holding = PushPullLogic.Instance != null && PushPullLogic.Instance.IsHolding(gameObject);
        // Before pickup the press stays relevant only while the box is still aimed at and
        // openable. After pickup it stays relevant while the box is held.
        bool stillRelevant = !CardenPauseMenu.IsPaused && !ControlBindingSettings.IsListening && Time.timeScale > 0f &&
            ((worldPressHandled && holding) || (CanOpenFromWorld() && ray != null && ray.allowRaycast && ray.lastHitObject == gameObject));
        if (!stillRelevant) { EndWorldPress(); return; }
        if (!worldPress.isPressed)
        {
            // The press is cleared before TryOpen, so pressedBox no longer blocks other input once
            // the view opens.
            bool open = !worldPressHandled; EndWorldPress(); if (open) TryOpen(); return;
        }
        if (!worldPressHandled && Time.unscaledTime - worldPressAt >= PickupHoldSeconds)
        { worldPressHandled = true; PushPullLogic.Instance?.TryPickUp(gameObject); RefreshAimIndicator(); }
    }

    void EndWorldPress()
    {
        worldPress = null;
        if (pressedBox == this) pressedBox = null;
        // Marks the frame consumed so the release does not reach the hand.
        consumedWorldFrame = Time.frameCount;
    }

    /// <summary>
    /// True while a press or release is pending, a press was consumed this frame, or any storage
    /// box is being held.
    /// </summary>
    public static bool OwnsWorldInput => pressedBox != null || placementRelease != null || consumedWorldFrame == Time.frameCount ||
        (PushPullLogic.Instance != null && PushPullLogic.Instance.IsCurrentlyHolding() &&
         PushPullLogic.Instance.objTransform != null &&
         PushPullLogic.Instance.objTransform.GetComponent<CardStorageBox>() != null);
    public bool IsHoverHintVisible => hoverHint != null && hoverHint.Visible;
    public bool IsSelectionGridVisible => baseOutline != null && baseOutline.GridVisible;
    public bool IsPickupHoldInProgress => worldPress != null && !worldPressHandled;
    CardStorageBaseOutline baseOutline;
    CardStorageHoverHint hoverHint;

    public bool IsAimIndicatorVisible => baseOutline != null && baseOutline.Visible;

    /// <summary>
    /// Outline and hover hint are created only when first needed. After that, Show with false hides
    /// them, so one that was never created needs no hiding.
    /// </summary>
    public void RefreshAimIndicator()
    {
        var ray = RaycastShowAlert.Instance;
        bool canSee = Active == null && CanOpenFromWorld() && Time.timeScale > 0f && TestingHand.Instance.CurrentState == TestingHand.HandState.Closed &&
                      ray != null && ray.allowRaycast && ray.lastHitObject == gameObject &&
                      (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive) &&
                      (ToolSystem.Instance == null || !ToolSystem.Instance.isInteractingWithObject);
        if (canSee && baseOutline == null) baseOutline = new CardStorageBaseOutline();
        baseOutline?.Show(this, interactionOutlineMaterial, canSee);
        if (canSee && hoverHint == null) hoverHint = new CardStorageHoverHint();
        hoverHint?.Show(this, canSee);
    }

    /// <summary>
    /// Captures cursor, hand group, filter and hand position for Close to restore, switches the
    /// hand into the storage view, and builds the HUD and presentation on first use.
    /// </summary>
    public bool TryOpen()
    {
        if (!CanOpenFromWorld()) return false;
        var hand = TestingHand.Instance;
        // Closing the other box first lets it restore the cursor and hand before this box captures
        // them.
        if (Active != null) Active.Close();
        previousCursorLock = Cursor.lockState;
        previousCursorVisible = Cursor.visible;
        Active = this;
        previousGroup = CardManager.Instance.spawnHand;
        previousFilter = CardManager.Instance.CurrentFilter;
        IsHandHidden = false;
        CardManager.Instance.SetFilter(default(CardID.CardType?));
        // Input is ignored for 0.8 s of unscaled time after opening.
        readyAt = Time.unscaledTime + .8f;
        CardHandGroups.Shared.Close();
        CardManager.Instance.spawnHand = 30;
        ActionMapManager.Instance?.UtilityHandMapActive();
        previousHandOpenPosition = hand.openPosition;
        CardManager.Instance.LoadNewCardGroup();
        hand.OpenUtilityHandFinal();
        hand.ShowInventoryLabel();
        SelectedSection = 0;
        IsSelectingSection = SectionCount > 1;
        // The hand starts hidden when there are stored cards to browse or sections to pick.
        if (UsedSlots > 0 || IsSelectingSection) HideHand();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.InventoryHandLabel != null)
            HomeEditorManager.Instance.InventoryHandLabel.text = "STORE CARDS";
        if (presentation == null) presentation = gameObject.AddComponent<CardStoragePresentation>();
        presentation.Open();
        selectedSlot = 0;
        if (hud == null) CreateHUD();
        hud.SetActive(true);
        RefreshHUD();
        RefreshAimIndicator();
        return true;
    }

    /// <summary>
    /// The one open storage box, or null. TryOpen closes any other before taking over.
    /// </summary>
    public static CardStorageBox Active { get; private set; }
    public bool IsHandHidden { get; private set; }
    public bool IsSelectingSection { get; private set; }
    public int SelectedSection { get; private set; }
    public bool IsChoosingQuantity => transferPrompt != null && transferPrompt.activeSelf;
    CursorLockMode previousCursorLock;
    bool previousCursorVisible;
    int previousGroup; CardID.CardType? previousFilter; Vector2 previousHandOpenPosition;
    /// <summary>
    /// Unscaled time before which hand toggles, selects and browsing are ignored.
    /// </summary>
    float readyAt;
    /// <summary>
    /// Index into the whole slots list, not section-relative. It is -1 when the selected section
    /// has no entries.
    /// </summary>
    int selectedSlot;
    public int UsedSlots => contents.slots.Count;
    public int TotalCardCount => contents.slots.Sum(entry => entry.count);
    /// <summary>
    /// Counts distinct card ids, so one card stored in two sections counts once.
    /// </summary>
    public int UniqueCardCount => contents.slots.Where(entry => entry.count > 0).Select(entry => entry.cardId).Distinct().Count();
    public int StoredCount(int cardId) => contents.slots.Where(e => e.cardId == cardId).Sum(e => e.count);
    public bool HasUsableStoredTool(int cardId) => contents.slots.Any(e =>
        e.cardId == cardId && e.count > 0 && !e.broken && e.durability > 0);
    GameObject hud;
    CardStoragePresentation presentation;
    GameObject transferPrompt;
    TMP_Text transferQuestion, transferQuantity, transferConfirmLabel;
    Button subtractQuantity, addQuantity;
    /// <summary>
    /// True when the pending prompt stores cards into the box, false when it returns them to the
    /// hand.
    /// </summary>
    bool depositing, plusHoldApplied;
    int pendingCardId, pendingSection, promptOpenedFrame;

    /// <summary>
    /// Closes an open quantity prompt first. Otherwise it hides the hand, or, when the hand is
    /// hidden, either opens the section being chosen or shows the hand again.
    /// </summary>
    public void ToggleHand()
    {
        var hand = TestingHand.Instance;
        if (Active != this || CardenPauseMenu.IsPaused || hand == null || hand.IsTransitioning || Time.unscaledTime < readyAt || lastToggleFrame == Time.frameCount) return;
        lastToggleFrame = Time.frameCount;
        if (IsChoosingQuantity) { DismissTransferPrompt(); return; }
        if (!IsHandHidden) HideHand();
        else
        {
            if (IsSelectingSection) { OpenSection(true); return; }
            RestoreHandVisibility(true);
            hand.ShowInventoryLabel();
        }
        // Forgets the press that toggled, so its release does not deposit or take a card.
        depositButton = null; pressedDepositCard = null;
        readyAt = Time.unscaledTime + .15f;
        RefreshHUD();
    }
    CanvasGroup handVisibility;
    float handAlpha; bool handInteractable, handBlocksRaycasts;

    /// <summary>
    /// Hides the hand through a CanvasGroup, adding one if needed, and remembers its alpha,
    /// interactable and raycast values for RestoreHandVisibility.
    /// </summary>
    void HideHand()
    {
        var hand = TestingHand.Instance;
        handVisibility = hand.handParent.GetComponent<CanvasGroup>();
        if (handVisibility == null) handVisibility = hand.handParent.gameObject.AddComponent<CanvasGroup>();
        handAlpha = handVisibility.alpha; handInteractable = handVisibility.interactable;
        handBlocksRaycasts = handVisibility.blocksRaycasts;
        handVisibility.alpha = 0f; handVisibility.interactable = handVisibility.blocksRaycasts = false;
        IsHandHidden = true;
        hand.HideInventoryLabel();
    }

    /// <summary>
    /// Restores saved values only if this box hid the hand. With reveal, it also makes sure a live,
    /// active card is selected before showing the hand.
    /// </summary>
    void RestoreHandVisibility(bool reveal = false)
    {
        if (IsHandHidden && handVisibility != null)
        {
            handVisibility.alpha = handAlpha;
            handVisibility.interactable = handInteractable;
            handVisibility.blocksRaycasts = handBlocksRaycasts;
        }
        IsHandHidden = false; handVisibility = null;
        if (reveal)
        {
            var hand = TestingHand.Instance;
            if (hand != null && (hand.selectedCard == null || !hand.cards.Contains(hand.selectedCard) ||
                !hand.selectedCard.gameObject.activeInHierarchy))
                CardHandsLogic.Instance?.SelectOpeningCard();
            hand?.RevealStorageHand();
        }
    }
    /// <summary>
    /// Set when a prompt closes with the confirm button still down, so that button's release is
    /// ignored once.
    /// </summary>
    bool suppressSelectRelease;
    /// <summary>
    /// Control and card captured at press time. A release acts only if it comes from the same
    /// control, and only on the card selected at the press.
    /// </summary>
    InputControl depositButton;
    CardID pressedDepositCard;

    /// <summary>Storage owns the select button while a box is open so presses do not
    /// leak through the hand's card or Close bindings and select a held card.</summary>
    public void HandleHandSelect(InputAction.CallbackContext context)
    {
        var hand = TestingHand.Instance;
        if (context.started)
        {
            depositButton = null;
            pressedDepositCard = null;
            if (Active != this || IsChoosingQuantity || CardenPauseMenu.IsPaused || hand == null || hand.IsTransitioning || Time.unscaledTime < readyAt) return;
            suppressSelectRelease = false;
            // With the hand shown, a deposit needs a selected card.
            if (!IsHandHidden && hand.selectedCard == null) return;
            depositButton = context.control;
            pressedDepositCard = hand.selectedCard != null
                ? hand.selectedCard.GetComponentInChildren<cardInfo>()?.cardID ?? hand.CurrentSelectedCard
                : null;
            return;
        }
        if (!context.canceled) return;
        // Comparing controls means a release whose press was rejected or cleared does nothing.
        bool ownsRelease = depositButton == context.control;
        var pressedCard = pressedDepositCard;
        depositButton = null;
        pressedDepositCard = null;
        if (IsChoosingQuantity) return;
        if (suppressSelectRelease) { suppressSelectRelease = false; return; }
        if (!ownsRelease || Active != this || CardenPauseMenu.IsPaused || Time.unscaledTime < readyAt ||
            hand == null || hand.IsTransitioning) return;
        // On release: while picking a section it opens that section; with the hand hidden it takes
        // the selected stored card; otherwise it deposits.
        if (IsSelectingSection) { OpenSelectedSection(); return; }
        if (IsHandHidden) { TakeSlot(selectedSlot); return; }
        // A stack of more than one asks for a quantity, while a single card is stored at once. A
        // null card fails inside TryDeposit.
        if (pressedCard != null && pressedCard.quantity > 1) AskDeposit(pressedCard);
        else if (TryDeposit(pressedCard, 1)) { CardenUiSfx.Confirm(); RefreshHand(); }
        else CardenUiSfx.Denied();
        RefreshHUD();
    }

    RectTransform HandCardAtPointer(Vector2 point)
    {
        var hand = TestingHand.Instance;
        if (hand == null) return null;
        RectTransform topmost = null;
        foreach (var card in hand.cards)
        {
            if (card == null || !card.gameObject.activeInHierarchy) continue;
            var main = card.Find("MainColor") as RectTransform;
            var owner = card.GetComponentInParent<Canvas>();
            Camera uiCamera = owner != null && owner.renderMode != RenderMode.ScreenSpaceOverlay ? owner.worldCamera : null;
            if (main == null || !RectTransformUtility.RectangleContainsScreenPoint(main, point, uiCamera)) continue;
            // Overlapping dealt cards resolve to the topmost sibling, so the
            // highlighted face and chosen slot agree.
            if (topmost == null || card.GetSiblingIndex() > topmost.GetSiblingIndex()) topmost = card;
        }
        return topmost;
    }

    /// <summary>
    /// In shop mode this puts the chosen shelf card into the cart as a reservation object.
    /// Otherwise it opens the withdraw prompt for that entry. It does nothing unless the hand is in
    /// the inventory state.
    /// </summary>
    void TakeSlot(int index)
    {
        if (Active != this || IsChoosingQuantity || Time.unscaledTime < readyAt || CardenPauseMenu.IsPaused || index < 0 || index >= UsedSlots) return;
        var hand = TestingHand.Instance;
        if (hand == null || hand.IsTransitioning || hand.CurrentState != TestingHand.HandState.InventoryOpen) return;
        if (IsDailySupply)
        {
            var entry = contents.slots[index];
            var card = Card(entry.cardId);
            var cart = BoatShoppingCart.ForHand(PushPullLogic.Instance);
            if (card == null || cart == null) return;
            var offer = BoatEditorCardStock.OfferFor(card);
            // Affordability is checked before any reservation object exists.
            if (!cart.CanAfford(offer.coins)) { Reject("Not enough coins for this shopping hand."); CardenUiSfx.Denied(); return; }
            // Reserve the card immediately so it cannot also be stored elsewhere or
            // sold again; buying stores the remaining total, while shopping leaving
            // the menu restores any card the player did not pay for.
            var proxy = new GameObject("Boxed shop card reservation");
            proxy.transform.SetParent(transform, false);
            var item = proxy.AddComponent<BoatShopStockItem>();
            item.InitializeBoxStock(this, entry.section, offer);
            if (cart.TryAdd(item)) CardenUiSfx.Confirm();
            else { Destroy(proxy); CardenUiSfx.Denied(); }
            readyAt = Time.unscaledTime + .15f;
            RefreshHUD();
            return;
        }
        // The prompt remembers card id and section, not the index, because deposits and
        // withdrawals can shift indices before confirmation.
        depositing = false; pendingCardId = contents.slots[index].cardId;
        pendingSection = contents.slots[index].section;
        transferAmount = 1; OpenTransferPrompt();
    }

    void OpenSelectedSection() => OpenSection(false);

    /// <summary>Opens the chosen section. A daily supply box keeps the hand hidden
    /// unless it is asked to reveal it.</summary>
    void OpenSection(bool revealHand)
    {
        IsSelectingSection = false;
        selectedSlot = contents.slots.FindIndex(e => e.section == SelectedSection);
        // Ordinary boxes always show the hand on entering a section; shop boxes show it only when
        // asked.
        if (revealHand || !IsDailySupply) { RestoreHandVisibility(true); TestingHand.Instance.ShowInventoryLabel(); }
        depositButton = null; pressedDepositCard = null;
        readyAt = Time.unscaledTime + .15f; RefreshHUD(); CardenUiSfx.Confirm();
    }

    void AskDeposit(CardID card)
    {
        if (IsDailySupply) { Reject("Take cards from this box; store yours in your own box."); return; }
        depositing = true; pendingCardId = card.idNumber;
        // A multi-section open box uses the selected section. Otherwise it uses the section where
        // the card is stored, or the first free section when it is not stored.
        pendingSection = Active == this && SectionCount > 1
            ? SelectedSection
            : StoredSection(card.idNumber);
        if (pendingSection < 0) pendingSection = AvailableSection();
        transferAmount = 1;
        OpenTransferPrompt();
    }

    /// <summary>
    /// Largest amount the prompt allows. A withdrawal is capped by the section's count and the
    /// hand's room. A deposit is capped by the held quantity and the stack room, e.g. holding 10
    /// with 60 stored gives min(10, 4) = 4, and is 0 without a usable section.
    /// </summary>
    int TransferMaximum
    {
        get
        {
            var card = Card(pendingCardId);
            if (card == null) return 0;
            if (!depositing)
                return Mathf.Min(StoredCountInSection(pendingCardId, pendingSection), card.QuantityRoom);
            var existingAtSection = contents.slots.Find(e => e.cardId == pendingCardId && e.section == pendingSection);
            if (pendingSection < 0 || (existingAtSection == null && UsedSlotsInSection(pendingSection) >= SlotsPerSection)) return 0;
            bool canCreateEntry = existingAtSection != null || AvailableSection() >= 0;
            if (!canCreateEntry) return 0;
            return Mathf.Max(0, Mathf.Min(card.quantity, Limit(card) - (existingAtSection != null ? existingAtSection.count : 0)));
        }
    }

    void OpenTransferPrompt()
    {
        // With no room at all, the prompt does not open and the reason is shown.
        if (TransferMaximum < 1)
        {
            Reject(depositing ? "This box stack is full or has no free slot." : "Your hand stack is full (64 maximum).");
            CardenUiSfx.Denied(); RefreshHUD(); return;
        }
        if (transferPrompt == null) CreateTransferPrompt();
        plusHeldAt = -1f; plusHoldApplied = false;
        // Recorded so ConfirmTransfer and Update ignore the frame the prompt opened in, and the
        // opening press cannot confirm it.
        promptOpenedFrame = Time.frameCount;
        EventSystem.current?.SetSelectedGameObject(null);
        transferPrompt.SetActive(true);
        RefreshTransferPrompt();
    }

    void ChangeTransferAmount(int delta)
    {
        if (!IsChoosingQuantity || CardenPauseMenu.IsPaused) return;
        // Amounts stay within 1..maximum. With a maximum of 4, pressing + at 4 stays at 4.
        transferAmount = Mathf.Clamp(transferAmount + delta, 1, Mathf.Max(1, TransferMaximum));
        RefreshTransferPrompt();
    }

    void SelectMaximumTransfer()
    {
        if (!IsChoosingQuantity || CardenPauseMenu.IsPaused) return;
        transferAmount = Mathf.Max(1, TransferMaximum);
        plusHoldApplied = true; RefreshTransferPrompt();
    }

    void RefreshTransferPrompt()
    {
        int maximum = TransferMaximum;
        // Clamped again because the maximum can shrink while the prompt is open.
        transferAmount = Mathf.Clamp(transferAmount, 1, Mathf.Max(1, maximum));
        var card = Card(pendingCardId);
        transferQuestion.text = (depositing
            ? "STORE IN THIS BOX?"
            : CardManager.IsEditorCard(card) ? "ADD TO YOUR EDITOR HAND?" : "ADD TO YOUR HAND?") + "\n\n" +
            (card != null ? card.cardName : "Unavailable card");
        // Shows "1 card" and hides the +/- buttons whenever the maximum is 1 or less.
        transferQuantity.text = maximum > 1 ? transferAmount + "  of  " + maximum : "1 card";
        subtractQuantity.gameObject.SetActive(maximum > 1);
        addQuantity.gameObject.SetActive(maximum > 1);
        subtractQuantity.interactable = transferAmount > 1;
        addQuantity.interactable = transferAmount < maximum;
        transferConfirmLabel.text = depositing ? "STORE CARDS" : "ADD TO HAND";
    }

    void ConfirmTransfer()
    {
        // Ignores confirmation in the frame the prompt opened.
        if (Active != this || !IsChoosingQuantity || CardenPauseMenu.IsPaused || Time.frameCount <= promptOpenedFrame) return;
        // The index is looked up fresh. A missing entry gives -1, which TryWithdraw rejects.
        int storedIndex = contents.slots.FindIndex(entry => entry.cardId == pendingCardId && entry.section == pendingSection);
        bool succeeded = depositing
            ? TryDeposit(Card(pendingCardId), transferAmount)
            : TryWithdraw(storedIndex, transferAmount);
        if (succeeded) { CardenUiSfx.Confirm(); DismissTransferPrompt(); RefreshHand(); }
        else { CardenUiSfx.Denied(); transferQuestion.text = LastMessage; }
        RefreshHUD();
    }

    void DismissTransferPrompt()
    {
        if (transferPrompt != null) transferPrompt.SetActive(false);
        plusHeldAt = -1f; plusHoldApplied = false;
        // Avoid letting a confirmation button's queued press/release open a
        // card action once this compact keyboard/gamepad sheet closes.
        suppressSelectRelease = Gamepad.current?.buttonSouth.isPressed == true ||
                                Mouse.current?.leftButton.isPressed == true;
        // Also starts a 0.15 s input lockout.
        readyAt = Time.unscaledTime + .15f;
    }

    /// <summary>Backs out one layer of storage presentation: quantity selection
    /// first, then section details or the physical hand, then its normal close path.</summary>
    public void Back()
    {
        if (lastBackFrame == Time.frameCount) return;
        lastBackFrame = Time.frameCount;
        if (IsChoosingQuantity) { DismissTransferPrompt(); return; }
        if (!IsHandHidden) { ToggleHand(); return; }
        if (SectionCount > 1 && !IsSelectingSection) { IsSelectingSection = true; RefreshHUD(); return; }
        Close();
    }

    public void BrowseFocusedCards(int direction)
    {
        if (Active != this || IsChoosingQuantity || CardenPauseMenu.IsPaused || TestingHand.Instance == null || TestingHand.Instance.IsTransitioning || Time.unscaledTime < readyAt) return;
        if (IsSelectingSection)
        {
            // Section choice wraps: with 3 sections, moving back from section 0 gives (0 - 1 + 3)
            // % 3 = 2.
            SelectedSection = (SelectedSection + (direction < 0 ? -1 : 1) + SectionCount) % SectionCount;
            selectedSlot = contents.slots.FindIndex(e => e.section == SelectedSection);
            RefreshHUD();
            CardenUiSfx.Navigate(true); return;
        }
        if (IsHandHidden) SelectStored(direction);
        else CardHandsLogic.Instance?.BrowseStorageHand(direction);
    }

    /// <summary>
    /// Re-syncs hand views after a transfer: removes views of cards now at zero (except
    /// default-hand and currency cards), adds views for stored cards the player holds but cannot
    /// see, including the card just returned. It then reselects the previous card, or the nearest
    /// surviving index.
    /// </summary>
    void RefreshHand()
    {
        if (Active != this || CardManager.Instance == null) return;
        var hand = TestingHand.Instance;
        var previous = hand != null ? hand.CurrentSelectedCard : null;
        int previousIndex = hand != null ? hand.cards.IndexOf(hand.selectedCard) : -1;
        if (hand == null) return;
        foreach (var card in hand.cards.ToArray())
        {
            var id = card != null ? card.GetComponentInChildren<cardInfo>()?.cardID : null;
            if (id != null && !id.IsDefaultHand && !id.IsCurrency && id.quantity <= 0)
                hand.RemoveCardByCardID(id);
        }
        foreach (var entry in contents.slots)
        {
            var card = Card(entry.cardId);
            if (card != null && card.quantity > 0 && card.cardPrefab != null &&
                !hand.cards.Any(view => view != null && view.GetComponentInChildren<cardInfo>()?.cardID == card))
                hand.AddCardPrefab(card.cardPrefab);
        }
        var returned = Card(pendingCardId);
        if (returned != null && returned.quantity > 0 && returned.cardPrefab != null &&
            !hand.cards.Any(view => view != null && view.GetComponentInChildren<cardInfo>()?.cardID == returned))
            hand.AddCardPrefab(returned.cardPrefab);
        int index = hand.cards.FindIndex(view => view != null && view.GetComponentInChildren<cardInfo>()?.cardID == previous);
        // If the previously selected card's view is gone, the old index is clamped into range, so
        // removing the last card selects the new last one.
        if (index < 0 && hand.cards.Count > 0) index = Mathf.Clamp(previousIndex, 0, hand.cards.Count - 1);
        if (index >= 0) { hand.SelectIndex(index); CardHandsLogic.Instance?.SyncInteractionSelection(hand.cards[index]); }
        else { hand.currentSelectedCard = null; CardHandsLogic.Instance?.UpdateChildObjectsArray(); }
    }

    void Update()
    {
        UpdateWorldPress();
        if (Active != this) return;
        var hand = TestingHand.Instance;
        // Closes when the player moves beyond CloseDistance, the field guide opens, or the hand
        // leaves the inventory state without a transition in progress.
        if (playerMovement.Instance == null || Vector3.Distance(playerMovement.Instance.transform.position, transform.position) > CloseDistance ||
            (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible) || hand == null || (!hand.IsTransitioning && hand.CurrentState != TestingHand.HandState.InventoryOpen))
        { Close(); return; }
        // The HUD is hidden while paused but the box stays open.
        hud.SetActive(!CardenPauseMenu.IsPaused);
        if (CardenPauseMenu.IsPaused || hand.IsTransitioning || Time.unscaledTime < readyAt) return;

        var keyboard = Keyboard.current; var gamepad = Gamepad.current;
        if (IsChoosingQuantity)
        {
            if (Time.frameCount <= promptOpenedFrame) return;
            if (TransferMaximum < 1) { DismissTransferPrompt(); return; }
            // Holding + on keyboard, d-pad right or the mouse on the + button for 0.5 s jumps to
            // the maximum once per hold.
            bool plusHeld = (keyboard != null && (keyboard.equalsKey.isPressed || keyboard.rightArrowKey.isPressed)) ||
                            (gamepad != null && gamepad.dpad.right.isPressed) || PointerHoldingPlus();
            if (!plusHeld) { plusHeldAt = -1f; plusHoldApplied = false; }
            else if (plusHeldAt < 0f) plusHeldAt = Time.unscaledTime;
            else if (!plusHoldApplied && Time.unscaledTime - plusHeldAt >= .5f) SelectMaximumTransfer();
            if (keyboard != null)
            {
                if (keyboard.leftArrowKey.wasPressedThisFrame || keyboard.minusKey.wasPressedThisFrame) ChangeTransferAmount(-1);
                if (keyboard.rightArrowKey.wasPressedThisFrame || keyboard.equalsKey.wasPressedThisFrame) ChangeTransferAmount(1);
                if (keyboard.enterKey.wasPressedThisFrame) ConfirmTransfer();
            }
            if (gamepad != null)
            {
                if (gamepad.dpad.left.wasPressedThisFrame) ChangeTransferAmount(-1);
                if (gamepad.dpad.right.wasPressedThisFrame) ChangeTransferAmount(1);
                if (gamepad.buttonSouth.wasPressedThisFrame) ConfirmTransfer();
            }
            return;
        }

        if (keyboard != null)
        {
            if (keyboard.upArrowKey.wasPressedThisFrame) BrowseFocusedCards(-1);
            if (keyboard.downArrowKey.wasPressedThisFrame) BrowseFocusedCards(1);
            if (IsHandHidden && !IsSelectingSection && selectedSlot >= 0 && UsedSlots > 0)
            {
                // Digit keys pick within the current entry's section: 1 to 9 select its first nine
                // entries in list order and 0 selects the tenth. With section 1 starting at slot
                // 4, pressing 2 selects slot 5.
                int section = contents.slots[Mathf.Clamp(selectedSlot, 0, UsedSlots - 1)].section;
                int ordinal = 0;
                for (int i = 0; i < UsedSlots; i++)
                {
                    if (contents.slots[i].section != section) continue;
                    var key = ordinal == 9 ? Key.Digit0 : Key.Digit1 + ordinal;
                    if (keyboard[key].wasPressedThisFrame) { selectedSlot = i; RefreshHUD(); }
                    ordinal++;
                }
            }
        }
        // Scrolling up browses forward and scrolling down browses back.
        if (Mouse.current != null && Mathf.Abs(Mouse.current.scroll.ReadValue().y) > .1f)
            BrowseFocusedCards(Mouse.current.scroll.ReadValue().y > 0 ? 1 : -1);
        if (gamepad != null)
        {
            if (gamepad.dpad.left.wasPressedThisFrame) BrowseFocusedCards(-1);
            if (gamepad.dpad.right.wasPressedThisFrame) BrowseFocusedCards(1);
            if (gamepad.leftShoulder.wasPressedThisFrame) BrowseFocusedCards(-1);
            if (gamepad.rightShoulder.wasPressedThisFrame) BrowseFocusedCards(1);
            // North enters the chosen section with the hand still hidden, or takes the selected
            // slot, but not while the presentation is animating.
            if (IsHandHidden && gamepad.buttonNorth.wasPressedThisFrame &&
                (presentation == null || !presentation.IsAnimating))
            {
                if (IsSelectingSection)
                {
                    IsSelectingSection = false;
                    selectedSlot = contents.slots.FindIndex(e => e.section == SelectedSection);
                    RefreshHUD();
                }
                else TakeSlot(selectedSlot);
            }
        }
    }

    void SelectStored(int direction)
    {
        if (UsedSlots == 0) return;
        if (SectionCount > 1)
        {
            // Moves by position within the selected section's slot indices and wraps at either
            // end.
            var sectionSlots = Enumerable.Range(0, UsedSlots).Where(i => contents.slots[i].section == SelectedSection).ToArray();
            if (sectionSlots.Length == 0) return;
            int position = Array.IndexOf(sectionSlots, selectedSlot);
            selectedSlot = sectionSlots[(position + direction + sectionSlots.Length) % sectionSlots.Length];
            RefreshHUD();
        }
        else
        {
            // Single-section boxes wrap over all slots, e.g. with 4 slots, going back from 0 gives
            // 3.
            selectedSlot = (selectedSlot + direction + UsedSlots) % UsedSlots;
            RefreshHUD();
        }
    }

    /// <summary>
    /// Undoes TryOpen: clears the pending press and prompt, shows the hand, releases Active, and
    /// restores hand group, filter, hand position and cursor. While paused, the cursor values go to
    /// the pause menu instead.
    /// </summary>
    public void Close()
    {
        if (Active != this) return;
        depositButton = null; pressedDepositCard = null;
        DismissTransferPrompt();
        RestoreHandVisibility();
        Active = null;
        if (hud != null) hud.SetActive(false);
        if (presentation != null) presentation.Close();
        var hand = TestingHand.Instance;
        if (CardManager.Instance != null)
        {
            CardManager.Instance.spawnHand = previousGroup;
            CardManager.Instance.SetFilter(previousFilter);
            if (hand != null && hand.gameObject.activeInHierarchy) CardManager.Instance.LoadNewCardGroup();
        }
        if (hand != null)
        {
            hand.openPosition = previousHandOpenPosition;
            hand.CloseUtilityHandFinal();
        }
        if (CardenPauseMenu.IsPaused) FindAnyObjectByType<CardenPauseMenu>()?.RestoreAfterStorageClose(previousCursorLock, previousCursorVisible);
        else
        {
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
        }
    }

    void OnDisable()
    {
        // Resets the squash and re-enables ignored collisions before closing, so a disabled box
        // leaves no changed scale or collision state behind.
        CancelPlacementFeedback();
        RestorePlacementPhysics();
        if (worldPress != null) EndWorldPress();
        Close(); baseOutline?.Show(this, interactionOutlineMaterial, false); hoverHint?.Hide(); placementGrid?.Hide();
    }
    void OnDestroy()
    {
        // Releases the key only if this box still owns it, so another box can claim it afterwards.
        if (registeredKey != null && keyOwners.TryGetValue(registeredKey, out var owner) && owner == this) keyOwners.Remove(registeredKey);
        Close(); baseOutline?.Dispose(); hoverHint?.Dispose(); placementGrid?.Dispose(); if (hud != null) Destroy(hud);
    }

    TMP_Text Label(Transform parent, string name, string text, Vector2 position, Vector2 size, float fontSize)
    {
        var label = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false); label.rectTransform.anchoredPosition = position;
        label.rectTransform.sizeDelta = size; label.text = text; label.fontSize = fontSize;
        label.alignment = TextAlignmentOptions.Center; label.color = new Color(.24f, .18f, .12f);
        label.raycastTarget = false;
        // Borrows the font from any text found in the scene; with none found, the default font
        // stays.
        var existing = FindAnyObjectByType<TMP_Text>(); if (existing != null) label.font = existing.font;
        return label;
    }

    void CreateHUD()
    {
        hud = new GameObject("Card Storage", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // Overlay canvas drawn above ordinary UI, scaled from a 1920×1080 reference with width and
        // height weighted equally.
        var canvas = hud.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
        var scaler = hud.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
    }

    void RefreshHUD()
    {
        if (SectionCount > 1)
        {
            // With several sections, a selection outside the selected section snaps to that
            // section's first entry, or -1 when it is empty.
            if (selectedSlot < 0 || selectedSlot >= UsedSlots || contents.slots[selectedSlot].section != SelectedSection)
                selectedSlot = contents.slots.FindIndex(e => e.section == SelectedSection);
        }
        else selectedSlot = Mathf.Clamp(selectedSlot, 0, Mathf.Max(0, UsedSlots - 1));
        // Passes -1 so nothing is highlighted while choosing a section or while the hand is shown
        // on a multi-section box.
        presentation?.Sync(contents.slots, IsSelectingSection || (!IsHandHidden && SectionCount > 1) ? -1 : selectedSlot);
        presentation?.ShowSection(SelectedSection, SectionCount > 1);
    }

    void CreateTransferPrompt()
    {
        // Full-screen, half-dark backdrop parented to the HUD, which CreateHUD must already have
        // built.
        transferPrompt = new GameObject("Add stored cards confirmation", typeof(RectTransform), typeof(Image));
        transferPrompt.transform.SetParent(hud.transform, false);
        var promptRect = (RectTransform)transferPrompt.transform;
        promptRect.anchorMin = Vector2.zero;
        promptRect.anchorMax = Vector2.one;
        promptRect.offsetMin = promptRect.offsetMax = Vector2.zero;
        transferPrompt.GetComponent<Image>().color = new Color(0f, 0f, 0f, .55f);
        // Match the pause menu's paper note: transparent card art being added
        // to the hand must remain legible without borrowing its mutable state.
        var note = new GameObject("Storage note", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        note.transform.SetParent(promptRect, false);
        note.rectTransform.sizeDelta = new Vector2(660, 540);
        var noteSourceHost = UnityEngine.Object.FindAnyObjectByType<CardenPauseMenu>(FindObjectsInactive.Include);
        var noteSource = noteSourceHost != null && noteSourceHost.presentation != null && noteSourceHost.presentation.menuContent != null
            ? noteSourceHost.presentation.menuContent.parent.GetComponent<Image>() : null;
        // Copies the pause menu note's sprite, type and colour when one exists, or else uses a
        // plain off-white.
        note.sprite = noteSource != null ? noteSource.sprite : null;
        note.type = noteSource != null ? noteSource.type : Image.Type.Simple;
        note.color = noteSource != null ? noteSource.color : new Color(.98f, .96f, .92f, 1f);
        PauseNoteStyle.ApplyPaper(note, 470f, null);
        transferQuestion = Label(note.transform, "Question", "", new Vector2(0, 130), new Vector2(550, 150), 38);
        transferQuestion.richText = false;
        transferQuantity = Label(note.transform, "Quantity", "1", new Vector2(0, -5), new Vector2(260, 70), 40);
        subtractQuantity = TransferButton(note.transform, "Fewer", "-", new Vector2(-175, -5), new Vector2(90, 70),
            () => ChangeTransferAmount(-1));
        addQuantity = TransferButton(note.transform, "More", "+", new Vector2(175, -5), new Vector2(90, 70),
            () => ChangeTransferAmount(1));
        TransferButton(note.transform, "Cancel", "CANCEL", new Vector2(-140, -120), new Vector2(220, 70), DismissTransferPrompt);
        var confirm = TransferButton(note.transform, "Add to hand", "ADD TO HAND", new Vector2(140, -120), new Vector2(250, 70), ConfirmTransfer);
        transferConfirmLabel = confirm.GetComponentInChildren<TMP_Text>();
        Label(note.transform, "Controls", "− / + or D-pad: quantity · Hold +: maximum\nEnter or A/Cross: confirm · Back: cancel",
            new Vector2(0, -205), new Vector2(570, 70), 23);
    }

    /// <summary>
    /// Counts the mouse held over an active, enabled + button as holding plus, which feeds the
    /// half-second maximum hold in Update.
    /// </summary>
    bool PointerHoldingPlus()
    {
        if (Mouse.current == null || !Mouse.current.leftButton.isPressed || addQuantity == null ||
            !addQuantity.gameObject.activeInHierarchy || !addQuantity.interactable) return false;
        return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)addQuantity.transform, Mouse.current.position.ReadValue());
    }

    Button TransferButton(Transform parent, string name, string caption, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action)
    {
        var buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        buttonObject.transform.SetParent(parent, false);
        var rect = (RectTransform)buttonObject.transform; rect.sizeDelta = size; rect.anchoredPosition = position;
        var button = buttonObject.GetComponent<Button>();
        button.targetGraphic = buttonObject.GetComponent<Image>();
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // Clicks act only while this box is open, the prompt is showing and the game is not
        // paused.
        button.onClick.AddListener(() => { if (Active == this && IsChoosingQuantity && !CardenPauseMenu.IsPaused) action(); });
        Label(buttonObject.transform, "Label", caption, Vector2.zero, size, 30);
        PauseNoteStyle.StyleNoteButton(button);
        return button;
    }
}
