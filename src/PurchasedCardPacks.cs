/*
 * Keeps a saved queue of purchased card packs as one JSON string, reloading and validating it on
 * each access and writing it back after each change. A pack is either a fixed bundle of card
 * quantities or a four-card mystery pack revealed one card at a time. Opening always acts on the
 * front of the queue, so selecting a pack first moves it to index 0. Granting a card also flags it
 * for the sheen overlay that PurchasedCardSheen draws on hand cards. PurchasedPackHandCard mirrors
 * the queue in the hand with one placeholder per pack, numbered in queue order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Saved card packs waiting in the hand until opened.
/// </summary>
public static class PurchasedCardPacks
{
    public const string SaveKey = "Boat.PurchasedCardPacks.v1";
    /// <summary>
    /// Cache for Count: countedPacks is valid while the raw save string still equals countedJson,
    /// so repeated reads skip deserializing.
    /// </summary>
    private static string countedJson;
    private static int countedPacks;
    /// <summary>
    /// Same string-compare cache for FindReward and FindRewardPrefix, which also key on the query,
    /// so a new key forces a fresh search.
    /// </summary>
    private static string rewardLookupJson, rewardLookupKey;
    private static int rewardLookupIndex;
    private static string prefixLookupJson, prefixLookupKey;
    private static int prefixLookupIndex;
    /// <summary>
    /// Load throws unless version is 1; nextWrapperTint is the rolling counter that NextTint
    /// advances.
    /// </summary>
    [Serializable] private sealed class Store { public int version = 1; public int nextWrapperTint; public List<Pack> packs = new List<Pack>(); }
    /// <summary>
    /// For mystery packs, entries below revealedCount are already granted and wrapperTint runs
    /// 1..360, with 0 meaning none assigned yet; opened is set by BeginMysteryReveal.
    /// </summary>
    [Serializable] public sealed class Pack { public bool mystery, opened, suppressDiscoveryRewards; public string rewardKey; public int revealedCount, wrapperTint; public List<Entry> contents = new List<Entry>(); }
    /// <summary>
    /// newlyUnlocked is filled in at grant time and later passed to the discovery reward check.
    /// </summary>
    [Serializable] public sealed class Entry { public int cardId; public int quantity; public bool newlyUnlocked; }

    /// <summary>
    /// An empty save yields an empty store, but malformed data throws instead of being discarded.
    /// Each pack needs contents; a mystery pack needs exactly four entries of quantity 1, and a
    /// fixed pack needs positive quantities with no repeated card id.
    /// </summary>
    private static Store Load()
    {
        string json = CardenSave.GetString(SaveKey, "");
        if (string.IsNullOrEmpty(json)) return new Store();
        var loaded = JsonUtility.FromJson<Store>(json);
        if (loaded == null || loaded.version != 1 || loaded.packs == null) throw new InvalidOperationException("Purchased card packs need save recovery.");
        bool changed = false;
        foreach (var pack in loaded.packs)
        {
            if (pack?.contents == null || pack.contents.Count == 0) throw new InvalidOperationException("Purchased card pack has no contents.");
            // revealedCount stops at 3 because RevealNextMystery removes the pack on its fourth
            // reveal.
            if (pack.mystery && (pack.contents.Count != 4 || pack.revealedCount < 0 || pack.revealedCount > 3)) throw new InvalidOperationException("Invalid mystery pack reveal progress.");
            // A missing tint is assigned here and the store is rewritten below, so later loads
            // show the same colour.
            if (pack.mystery && pack.wrapperTint == 0) { pack.wrapperTint = NextTint(loaded); changed = true; }
            var ids = new HashSet<int>();
            foreach (var entry in pack.contents)
                if (entry == null || entry.quantity <= 0 || (!pack.mystery && !ids.Add(entry.cardId)) || (pack.mystery && entry.quantity != 1)) throw new InvalidOperationException("Invalid purchased card pack contents.");
        }
        if (changed) CardenSave.SetString(SaveKey, JsonUtility.ToJson(loaded));
        return loaded;
    }
    /// <summary>
    /// Cycles 1..360 and never returns 0: a counter of 5 gives 6, and 360 gives 360 % 360 + 1 = 1.
    /// </summary>
    private static int NextTint(Store data) => data.nextWrapperTint = data.nextWrapperTint % 360 + 1;
    public static Color WrapperColor(int index)
    {
        var packs = Load().packs;
        // Out-of-range indexes and fixed packs are white; a mystery tint of 1..360 is passed as
        // 0..359.
        return index >= 0 && index < packs.Count && packs[index].mystery ? BoatMysteryPackStock.BaseColor(packs[index].wrapperTint - 1) : Color.white;
    }
    /// <summary>Peek at the next waiting pack without changing hand selection.</summary>
    public static Pack NextPack { get { var p = Load().packs; return p.Count > 0 ? p[0] : null; } }
    /// <summary>
    /// Returns a freshly deserialized object, so edits to it are not saved.
    /// </summary>
    public static Pack PackAt(int index) { var p = Load().packs; return index >= 0 && index < p.Count ? p[index] : null; }
    /// <summary>
    /// TryOpen, BeginMysteryReveal and RevealNextMystery only act on packs[0], so the chosen pack
    /// is moved there. For example, [A, B, C] with index 2 becomes [C, A, B]; index 0 succeeds
    /// without writing.
    /// </summary>
    public static bool SelectForOpening(int index)
    {
        var data = Load();
        if (index < 0 || index >= data.packs.Count) return false;
        if (index == 0) return true;
        var pack = data.packs[index];
        data.packs.RemoveAt(index);
        data.packs.Insert(0, pack);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data));
        CardenSave.RequestCheckpoint();
        return true;
    }
    /// <summary>Physical packs waiting in the hand.</summary>
    public static int Count
    {
        get
        {
            string json = CardenSave.GetString(SaveKey, "");
            // Compares the raw string, so any save write, including a tint fix by Load, triggers
            // one recount.
            if (json != countedJson)
            {
                countedPacks = Load().packs.Count;
                countedJson = json;
            }
            return countedPacks;
        }
    }
    /// <summary>
    /// Sums quantities still owed across the queue, skipping mystery entries already revealed. A
    /// mystery pack with revealedCount 2 holding the card at positions 1 and 3 adds only 1.
    /// </summary>
    public static long PendingQuantity(int cardId)
    {
        long quantity = 0;
        foreach (var pack in Load().packs)
            for (int i = pack.mystery ? pack.revealedCount : 0; i < pack.contents.Count; ++i)
                if (pack.contents[i].cardId == cardId) quantity += pack.contents[i].quantity;
        return quantity;
    }
    /// <summary>
    /// Requires four resolvable, currently allowed cards of quantity 1 each. Repeats are tallied
    /// per card, so two copies of one card are checked against capacity as 2.
    /// </summary>
    public static void EnqueueMystery(List<Entry> contents)
    {
        if (contents == null || contents.Count != 4) throw new InvalidOperationException("Mystery packs require four cards.");
        var quantities = new Dictionary<CardID, long>();
        foreach (var entry in contents)
        {
            var card = entry != null ? Resolve(entry.cardId) : null;
            if (!BoatShopCatalog.IsAllowedMysteryReward(card) || entry.quantity != 1)
                throw new InvalidOperationException("Mystery card is unavailable at current progression.");
            quantities.TryGetValue(card, out long existing);
            quantities[card] = existing + 1;
        }
        // CanEnqueue adds quantities already pending in other packs before comparing with room.
        if (!CanEnqueue(quantities)) throw new InvalidOperationException("Mystery pack exceeds inventory capacity.");
        var data = Load();
        var pack = new Pack { mystery = true, wrapperTint = NextTint(data) };
        // Entries are rebuilt from id only, so a caller's newlyUnlocked flags are not stored.
        foreach (var entry in contents) pack.contents.Add(new Entry { cardId = entry.cardId, quantity = 1 });
        data.packs.Add(pack);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data));
    }
    /// <summary>
    /// Starts revealing the front mystery pack and fails if any card id no longer resolves. Each
    /// unrevealed card that is no longer allowed is swapped for the card at the same position in a
    /// freshly rolled pack; a bad slot 2 takes replacement[2].
    /// </summary>
    public static bool BeginMysteryReveal(out Pack pack)
    {
        var data = Load();
        pack = null;
        if (data.packs.Count == 0 || !data.packs[0].mystery) return false;
        var open = data.packs[0];
        for (int i = 0; i < open.contents.Count; ++i) if (Resolve(open.contents[i].cardId) == null) return false;
        List<Entry> replacement = null;
        for (int i = open.revealedCount; i < open.contents.Count; ++i)
            if (!BoatShopCatalog.IsAllowedMysteryReward(Resolve(open.contents[i].cardId)))
            {
                // At most one replacement pack is rolled per call and shared by every disallowed
                // slot.
                replacement ??= Resources.Load<BoatShopCatalog>("Story/BoatShopCatalog")?.RollMysteryPack(new System.Random());
                // Returning here skips the save, so swaps made earlier in this call are dropped.
                if (replacement == null || replacement.Count != 4) return false;
                open.contents[i] = replacement[i];
            }
        open.opened = true;
        pack = open;
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data));
        CardenSave.RequestCheckpoint();
        return true;
    }
    /// <summary>
    /// Grants the card at revealedCount from a front pack that BeginMysteryReveal has opened,
    /// checking that it is still allowed and has room for one more.
    /// </summary>
    public static bool RevealNextMystery(out Entry entry)
    {
        entry = null;
        var data = Load();
        if (data.packs.Count == 0 || !data.packs[0].mystery || !data.packs[0].opened) return false;
        var pack = data.packs[0];
        var next = pack.contents[pack.revealedCount];
        var card = Resolve(next.cardId);
        if (!BoatShopCatalog.IsAllowedMysteryReward(card) || !card.CanAcceptQuantity(1)) return false;
        // isLocked must be read before Grant, which clears it.
        next.newlyUnlocked = card.isLocked;
        Grant(card, 1);
        entry = next;
        // The fourth reveal removes the pack, so no saved pack holds revealedCount 4.
        if (++pack.revealedCount == 4) data.packs.RemoveAt(0);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data));
        // A checkpoint is requested here only when TryAward returns false.
        if (!CardenCardDiscoveryRewards.TryAward(card, next.newlyUnlocked)) CardenSave.RequestCheckpoint();
        return true;
    }
    /// <summary>
    /// Flags the card for the sheen and unlocks it, then adds the quantity.
    /// </summary>
    private static void Grant(CardID card, int quantity)
    {
        PurchasedCardSheen.MarkNew(card.idNumber);
        card.isLocked = false; card.hasBeenAcquired = true;
        // Durability is reset only when the stack was empty, so wear on cards already held is
        // kept.
        if (card.quantity <= 0 && card.UsesDurability) { card.durability = card.MaximumDurability; card.isBroken = false; }
        card.SetQuantity(card.quantity + quantity);
    }
    /// <summary>Every card must be sellable and still have inventory room left after pending packs.</summary>
    public static bool CanEnqueue(Dictionary<CardID, long> quantities)
    {
        if (quantities == null || quantities.Count == 0) return false;
        foreach (var quantity in quantities)
            if (!BoatShopCatalog.IsDemoCard(quantity.Key) || quantity.Key.IsCurrency || quantity.Key.IsDefaultHand || quantity.Value <= 0 || quantity.Value > int.MaxValue || quantity.Value + PendingQuantity(quantity.Key.idNumber) > quantity.Key.QuantityRoom) return false;
        return true;
    }
    /// <summary>
    /// One entry per dictionary key, so no card id repeats, as Load requires; rewardKey tags the
    /// pack for FindReward.
    /// </summary>
    public static void Enqueue(Dictionary<CardID, long> quantities, bool suppressDiscoveryRewards = false, string rewardKey = null)
    {
        if (!CanEnqueue(quantities)) throw new InvalidOperationException("Purchased pack exceeds inventory capacity.");
        var data = Load();
        var pack = new Pack { suppressDiscoveryRewards = suppressDiscoveryRewards, rewardKey = rewardKey };
        foreach (var quantity in quantities)
            pack.contents.Add(new Entry { cardId = quantity.Key.idNumber, quantity = (int)quantity.Value });
        data.packs.Add(pack);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data));
    }
    /// <summary>
    /// Returns the queue index of the first pack whose rewardKey equals the key, or -1; a null key
    /// matches packs that have no rewardKey.
    /// </summary>
    public static int FindReward(string rewardKey)
    {
        string json = CardenSave.GetString(SaveKey, "");
        if (json != rewardLookupJson || rewardKey != rewardLookupKey)
        {
            rewardLookupJson = json;
            rewardLookupKey = rewardKey;
            rewardLookupIndex = Load().packs.FindIndex(pack => pack.rewardKey == rewardKey);
        }
        return rewardLookupIndex;
    }
    /// <summary>
    /// Ordinal prefix match; packs without a rewardKey never match.
    /// </summary>
    public static int FindRewardPrefix(string prefix)
    {
        string json = CardenSave.GetString(SaveKey, "");
        if (json != prefixLookupJson || prefix != prefixLookupKey)
        {
            prefixLookupJson = json;
            prefixLookupKey = prefix;
            prefixLookupIndex = Load().packs.FindIndex(pack => pack.rewardKey != null && pack.rewardKey.StartsWith(prefix, StringComparison.Ordinal));
        }
        return prefixLookupIndex;
    }
    /// <summary>
    /// Opens the front fixed pack all-or-nothing: every entry is resolved and checked first, and
    /// cards are granted only if all pass. resolve must return the card whose id matches the entry.
    /// </summary>
    public static bool TryOpen(Func<int, CardID> resolve, out List<Entry> contents)
    {
        contents = null;
        var data = Load();
        if (data.packs.Count == 0 || resolve == null) return false;
        var pack = data.packs[0];
        // Mystery packs open only through BeginMysteryReveal and RevealNextMystery.
        if (pack.mystery) return false;
        var cards = new List<CardID>();
        foreach (var entry in pack.contents)
        {
            CardID card = resolve(entry.cardId);
            if (card == null || card.idNumber != entry.cardId || card.IsCurrency || card.IsDefaultHand || !card.CanAcceptQuantity(entry.quantity)) return false;
            cards.Add(card);
        }
        for (int i = 0; i < cards.Count; ++i)
        {
            var card = cards[i];
            // cards was built in contents order, so index i refers to the same entry in both.
            // Packs with suppressed rewards never flag newlyUnlocked.
            pack.contents[i].newlyUnlocked = card.isLocked && !pack.suppressDiscoveryRewards;
            Grant(card, pack.contents[i].quantity);
        }
        // The returned list is still the pack's own contents, which keep their flags after the
        // pack leaves the queue.
        contents = pack.contents;
        data.packs.RemoveAt(0);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data));
        // Discovery rewards run only after the pack is removed and the store is saved.
        for (int i = 0; i < cards.Count; ++i) CardenCardDiscoveryRewards.TryAward(cards[i], contents[i].newlyUnlocked);
        CardenSave.RequestCheckpoint();
        return true;
    }
    /// <summary>
    /// Tries CardManager first, then each catalog's items in the order listed; returns null if none
    /// has the id.
    /// </summary>
    public static CardID Resolve(int id)
    {
        var card = CardManager.Instance != null ? CardManager.Instance.GetCardById(id) : null;
        if (card != null) return card;
        foreach (var path in new[] { "Story/BoatShopCatalog", "Story/BoatProduceShopCatalog" })
        {
            var catalog = Resources.Load<BoatShopCatalog>(path);
            if (catalog == null) continue;
            foreach (var item in catalog.items)
                if (item.card != null && item.card.idNumber == id) return item.card;
        }
        return null;
    }
}

/// <summary>Animated highlight for an acquired card until the player uses or selects it.</summary>
public sealed class PurchasedCardSheen : MonoBehaviour
{
    /// <summary>
    /// Overlay-owned material, created in Attach and destroyed in OnDestroy.
    /// </summary>
    private Material material;
    private static string Key(int id) => "Boat.NewPurchasedCard." + id;
    private static string CraftedKey(int id) => "Crafting.NewCard." + id;
    /// <summary>
    /// A card counts as new if either its purchase flag or its crafted flag is set.
    /// </summary>
    public static bool IsNew(int id) { return CardenSave.GetInt(Key(id), 0) != 0 || IsNewCrafted(id); }
    public static bool IsNewCrafted(int id) => CardenSave.GetInt(CraftedKey(id), 0) != 0;
    public static void MarkNew(int id) => CardenSave.SetInt(Key(id), 1);
    /// <summary>
    /// Sets the crafted flag and shows the overlay on matching hand cards at once. Attach skips
    /// cards that already have an overlay, so SetActive reshows one that was hidden earlier.
    /// </summary>
    public static void MarkCrafted(int id)
    {
        CardenSave.SetInt(CraftedKey(id), 1);
        var hand = TestingHand.Instance;
        if (hand == null) return;
        foreach (var card in hand.cards)
        {
            if (card == null) continue;
            var info = card.GetComponentInChildren<cardInfo>(true);
            if (info == null || info.cardID == null || info.cardID.idNumber != id) continue;
            Attach(card);
            card.Find("New Purchase Sheen")?.gameObject.SetActive(true);
        }
    }
    /// <summary>Use means any direct play/use/redeem that visibly leaves the hand.</summary>
    public static void AcknowledgeUse(CardID data)
    {
        if (data == null || !IsNewCrafted(data.idNumber)) return;
        CardenSave.SetInt(CraftedKey(data.idNumber), 0);
        CardenSave.Save();
        if (IsNew(data.idNumber)) return;
        var hand = TestingHand.Instance;
        if (hand == null) return;
        foreach (var card in hand.cards)
        {
            if (card == null) continue;
            var info = card.GetComponentInChildren<cardInfo>(true);
            if (info != null && info.cardID == data) card.Find("New Purchase Sheen")?.gameObject.SetActive(false);
        }
    }
    /// <summary>Dynamically create one overlay on a specific hand card; no prefab or serialized object.</summary>
    public static void Attach(RectTransform card)
    {
        var info = card.GetComponentInChildren<cardInfo>(true);
        if (info == null || info.cardID == null || !IsNew(info.cardID.idNumber)) return;
        var background = card.Find("MainColor")?.GetComponent<Image>();
        var shader = Resources.Load<Shader>("UI/PurchasedCardSheen");
        if (background == null || shader == null || card.Find("New Purchase Sheen") != null) return;
        // Taken before the overlay is added: with 3 children it is 2, so the overlay goes just
        // before the last original child.
        int insertionTail = Mathf.Max(0, card.childCount - 1);
        var sheen = new GameObject("New Purchase Sheen", typeof(RectTransform), typeof(Image), typeof(PurchasedCardSheen)).GetComponent<Image>();
        var rect = sheen.rectTransform;
        rect.SetParent(card, false);
        var source = background.rectTransform;
        rect.anchorMin = source.anchorMin; rect.anchorMax = source.anchorMax; rect.pivot = source.pivot;
        rect.sizeDelta = source.sizeDelta; rect.localPosition = source.localPosition; rect.localRotation = source.localRotation; rect.localScale = source.localScale;
        sheen.sprite = background.sprite; sheen.type = background.type; sheen.preserveAspect = background.preserveAspect; sheen.raycastTarget = false;
        var component = sheen.GetComponent<PurchasedCardSheen>();
        component.material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        // The outer UV is xMin, yMin, xMax, yMax; it is converted to offset and size, so (0.25,
        // 0.5, 0.75, 1) becomes (0.25, 0.5, 0.5, 0.5).
        Vector4 atlas = DataUtility.GetOuterUV(background.sprite);
        component.material.SetVector("_SpriteUV", new Vector4(atlas.x, atlas.y, atlas.z - atlas.x, atlas.w - atlas.y));
        sheen.material = component.material;
        var nameTag = card.Find("NameTag");
        // Taking NameTag's index puts the overlay just before it, so the name tag draws on top.
        rect.SetSiblingIndex(nameTag != null ? nameTag.GetSiblingIndex() : Mathf.Max(0, insertionTail));
        // Sets the shine phase at once, before the first frame.
        component.Update();
    }
    /// <summary>Called when the player deliberately selects/uses the highlighted card.</summary>
    public static void Acknowledge(RectTransform card, CardID data)
    {
        if (data == null || !IsNew(data.idNumber)) return;
        CardenSave.SetInt(Key(data.idNumber), 0);
        CardenSave.SetInt(CraftedKey(data.idNumber), 0);
        CardenSave.Save();
        var hand = TestingHand.Instance;
        if (hand != null)
            foreach (var visibleCard in hand.cards)
            {
                if (visibleCard == null) continue;
                var info = visibleCard.GetComponentInChildren<cardInfo>(true);
                if (info != null && info.cardID == data) visibleCard.Find("New Purchase Sheen")?.gameObject.SetActive(false);
            }
        if (card != null) card.Find("New Purchase Sheen")?.gameObject.SetActive(false);
    }
    /// <summary>
    /// Unscaled time keeps the sweep moving while timeScale is 0; one cycle lasts 2.8 seconds, so t
    /// = 4.2 gives phase 0.5.
    /// </summary>
    private void Update() { if (material != null) material.SetFloat("_ShinePhase", Mathf.Repeat(Time.unscaledTime / 2.8f, 1f)); }
    /// <summary>
    /// Destroy may not be called outside play mode, so DestroyImmediate is used there.
    /// </summary>
    private void OnDestroy() { if (material == null) return; if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
}

public sealed class PurchasedPackHandCard : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler
{
    private TMPro.TMP_Text quantity;
    private UnityEngine.UI.Shadow packShadow;
    /// <summary>
    /// Queue index of the pack this placeholder stands for; Sync reassigns it on each call.
    /// </summary>
    public int PackIndex { get; private set; }
    /// <summary>Keep one fake PACK card per unopened purchase.</summary>
    public static void Sync(TestingHand hand)
    {
        if (hand == null || hand.handParent == null) return;
        var existing = new List<PurchasedPackHandCard>();
        foreach (var card in hand.cards) if (card != null && card.TryGetComponent(out PurchasedPackHandCard pack)) existing.Add(pack);
        int wanted = PurchasedCardPacks.Count;
        while (existing.Count > wanted)
        {
            var remove = existing[existing.Count - 1]; existing.RemoveAt(existing.Count - 1);
            hand.cards.Remove(remove.GetComponent<RectTransform>());
            // Deactivated first because Destroy only takes effect at the end of the frame.
            remove.gameObject.SetActive(false);
            if (Application.isPlaying) Destroy(remove.gameObject); else DestroyImmediate(remove.gameObject);
        }
        while (existing.Count < wanted)
        {
            var go = new GameObject("Purchased Card Pack", typeof(RectTransform), typeof(PurchasedPackHandCard));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(hand.handParent, false);
            rect.sizeDelta = new Vector2(260f, 402f);
            var entry = go.GetComponent<PurchasedPackHandCard>();
            var art = BoatPurchasePack.MakePack(rect, "Pack Artwork", rect.sizeDelta);
            entry.packShadow = art.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            entry.packShadow.effectColor = new Color(0f, 0f, 0f, 0.50f);
            entry.packShadow.effectDistance = new Vector2(10f, -12f);
            entry.packShadow.useGraphicAlpha = true;
            var outline = art.gameObject.AddComponent<UnityEngine.UI.Outline>();
            outline.effectColor = new Color(1f, 0.78f, 0.30f);
            outline.effectDistance = new Vector2(3f, -3f);
            outline.enabled = false;
            art.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => entry.Open(null));
            entry.quantity = MakeLabel(art, "Pack Count", new Vector2(180f, 42f), new Vector2(0f, -135f));
            var label = MakeLabel(rect, "Card Pack Label", new Vector2(260f, 48f), new Vector2(0f, 225f));
            label.text = "CARD PACK · OPEN";
            label.gameObject.SetActive(false);
            // Inserted after the last placeholder, or at the end of the hand if none exist, so
            // placeholders stay together.
            int index = existing.Count > 0 ? hand.cards.IndexOf(existing[existing.Count - 1].GetComponent<RectTransform>()) + 1 : hand.cards.Count;
            hand.cards.Insert(index, rect);
            existing.Add(entry);
        }
        GameObject reference = null;
        // Sizes packs from the first real hand card with MainColor, or otherwise from the prefab
        // CardManager returns for id 31.
        foreach (var card in hand.cards) if (card != null && card.GetComponent<PurchasedPackHandCard>() == null && card.transform.Find("MainColor") != null) { reference = card.gameObject; break; }
        if (reference == null && CardManager.Instance != null) reference = CardManager.Instance.GetCardById(31)?.cardPrefab;
        for (int i = 0; i < existing.Count; ++i)
        {
            existing[i].PackIndex = i; existing[i].name = "Purchased Card Pack " + (i + 1);
            existing[i].quantity.text = "PACK";
            // The drop shadow shows only when more than one pack is waiting.
            existing[i].packShadow.enabled = wanted > 1;
            existing[i].MatchCardArtwork(reference);
            // Colour index i matches PackIndex, so each placeholder shows its own pack's wrapper.
            existing[i].transform.Find("Pack Artwork").GetComponent<UnityEngine.UI.Image>().color = PurchasedCardPacks.WrapperColor(i);
        }
    }
    /// <summary>Size the shared sealed-pack artwork to an existing card silhouette.</summary>
    public void MatchCardArtwork(GameObject reference)
    {
        var packArt = transform.Find("Pack Artwork") as RectTransform;
        if (packArt == null) return;
        var size = new Vector2(481f, 703.5f);
        var mainColor = reference != null ? reference.transform.Find("MainColor") as RectTransform : null;
        if (mainColor != null)
        {
            var corners = new Vector3[4];
            mainColor.GetWorldCorners(corners);
            var bounds = new Bounds(reference.transform.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; ++i) bounds.Encapsulate(reference.transform.InverseTransformPoint(corners[i]));
            if (bounds.size.x > 0f && bounds.size.y > 0f) size = new Vector2(bounds.size.x, bounds.size.y);
        }
        size *= 1.08f;
        packArt.sizeDelta = size;
        var packDetails = packArt.Find("Pack Details") as RectTransform;
        if (packDetails != null) packDetails.sizeDelta = Vector2.one * size.x * 0.94f;
        var count = packArt.Find("Pack Count") as RectTransform;
        if (count != null) count.anchoredPosition = new Vector2(0f, -size.y * 0.335f);
        var label = transform.Find("Card Pack Label") as RectTransform;
        if (label != null) label.anchoredPosition = new Vector2(0f, size.y * 0.5f + 24f);
    }
    public void Open(UnityEngine.InputSystem.InputAction action)
    {
        var hand = TestingHand.Instance;
        // Ignored unless the inventory is open, the hand is not changing state and no pack is
        // focused.
        if (hand == null || hand.CurrentState != TestingHand.HandState.InventoryOpen || hand.IsTransitioning || BoatPurchasePack.IsFocused) return;
        // PushPullLogic's object is preferred as owner; CardManager's object is the fallback.
        var owner = PushPullLogic.Instance != null ? PushPullLogic.Instance.gameObject : (CardManager.Instance != null ? CardManager.Instance.gameObject : null);
        if (owner != null) BoatPurchasePack.ForHand(owner).SelectFromHand(action, PackIndex);
    }
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        var hand = TestingHand.Instance;
        // Hovering selects this placeholder's own position in the hand.
        if (hand != null) hand.SelectIndex(hand.cards.IndexOf(GetComponent<RectTransform>()));
    }
    /// <summary>
    /// Builds a centred, bold, non-raycast TextMeshPro label of the given size and position under
    /// the parent.
    /// </summary>
    private static TMPro.TMP_Text MakeLabel(Transform parent, string name, Vector2 size, Vector2 position)
    {
        var label = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.rectTransform.sizeDelta = size; label.rectTransform.anchoredPosition = position;
        label.font = Resources.Load<TMPro.TMP_FontAsset>("Fonts/PatrickHand SDF");
        label.fontSize = 26f; label.fontStyle = TMPro.FontStyles.Bold;
        label.alignment = TMPro.TextAlignmentOptions.Center; label.color = new Color(0.23f, 0.19f, 0.14f); label.raycastTarget = false;
        return label;
    }
}
