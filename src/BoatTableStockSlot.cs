/*
 * Runs one sales slot: a single offer per day, a count of units left, and the display object a
 * shopper picks up. Fill reads the saved state once, drops an offer the catalog no longer allows,
 * and picks a new offer when the day has moved on and nothing is reserved. The state is then saved
 * as JSON under the slot's key. RecordReserved, RecordSold and RecordReturned move display items
 * into and out of a reservation set; reserved quantities count against the remaining stock.
 * EnsureAvailableItem, run after each change, spawns or removes the visible item to match. Spawn
 * builds each item under an inactive parent, freezes its physics and scales it to fit the
 * configured display box.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

/// <summary>Three live three-slot tables are the entire bounded merchant wall.</summary>
[DisallowMultipleComponent]
public sealed class BoatTableStockSlot : MonoBehaviour
{
    [Serializable]
    private sealed class SavedOffer
    {
        public int cardId;
        public int day;
        public bool sold;
        /// <summary>
        /// Records with version 0, which is also what JsonUtility leaves when the field is absent,
        /// carry no usable remaining count, so only the sold flag is used for them.
        /// </summary>
        public int version;
        public int remaining;
        public bool mysteryPack;
    }

    public const float TableArtworkSize = 1.725f;

    [SerializeField, Min(1)] private int stockLimit = 4;
    private int remaining;
    private BoatShopCatalog.Item currentOffer;
    private BoatShopStockItem item;
    private int lastFilledDay;
    private bool restored;
    private string saveKey;
    private readonly HashSet<BoatShopStockItem> reservations = new HashSet<BoatShopStockItem>();

    private float displayWidth = 1.5f;
    private float displayHeight = 1.15f;
    private float displayScaleLimit = 1f;
    private float artworkScaleMultiplier = 1f;
    private Quaternion displayRotation = Quaternion.identity;
    private bool centerArtwork;
    public int Remaining => remaining;
    /// <summary>
    /// True only while the displayed item is active, unpaid and not reserved.
    /// </summary>
    public bool IsOccupied => item != null && item.IsUnpaid && !item.IsReserved && item.gameObject.activeSelf;

    public bool IsFilledForDay(int day) => lastFilledDay >= day && currentOffer != null;

    public void ConfigureStockLimit(int limit)
    {
        stockLimit = Mathf.Max(1, limit);
    }

    public void ConfigureTableDisplay()
    {
        // Center the complete artwork on the slot marker at a fixed
        // 1.725m square size, with no upper scale limit.
        artworkScaleMultiplier = 1f;
        displayWidth = displayHeight = TableArtworkSize;
        // With no scale limit, artwork smaller than the box is enlarged to fill it.
        // displayRotation is not reset here.
        displayScaleLimit = float.PositiveInfinity;
        centerArtwork = true;
    }

    public void ConfigureBowlDisplay(float width, float height)
    {
        artworkScaleMultiplier = 1f;
        displayWidth = Mathf.Max(0.05f, width);
        displayHeight = Mathf.Max(0.05f, height);
        displayScaleLimit = 1f;
        displayRotation = Quaternion.identity;
        centerArtwork = true;
    }

    public void ConfigureSeedBowlDisplay(float width, float height)
    {
        ConfigureBowlDisplay(width, height);
        // The multiplier is applied after the fit, so seed artwork ends up four times the size of
        // the bowl box.
        artworkScaleMultiplier = 4f;
    }

    /// <summary>Returns null when the slot has no offer on display.</summary>
    public BoatShopCatalog.Item Fill(BoatShopCatalog catalog, int day, int ordinal, string key,
        BoatShopCatalog.Item preferredOffer = null, bool flush = true)
    {
        saveKey = key;
        // The save is read only on the first call for each component instance; later calls use the
        // state kept in memory.
        if (!restored)
        {
            restored = true;
            string text = CardenSave.GetString(key, "");
            if (!string.IsNullOrEmpty(text))
            {
                SavedOffer saved = null;
                try { saved = JsonUtility.FromJson<SavedOffer>(text); }
                catch (ArgumentException) {}
                if (saved != null)
                {
                    lastFilledDay = saved.day;
                    // A mystery-pack record matches the first mystery-pack entry in the catalog,
                    // and a card record matches by card id. When nothing matches, currentOffer
                    // becomes null.
                    currentOffer = catalog.items.Find(entry =>
                        entry != null && (saved.mysteryPack
                            ? entry.mysteryPack
                            : entry.card != null && entry.card.idNumber == saved.cardId));
                    remaining = saved.version > 0
                        ? Mathf.Clamp(saved.remaining, 0, stockLimit)
                        : (saved.sold ? 0 : stockLimit);
                }
            }
        }
        // A restored or held offer the catalog rejects is cleared completely. Setting
        // lastFilledDay to 0 makes the next step restock for any positive day.
        if (!BoatShopCatalog.IsAllowedOffer(currentOffer))
        {
            if (item != null)
            {
                item.gameObject.SetActive(false);
                if (Application.isPlaying) Destroy(item.gameObject);
                else DestroyImmediate(item.gameObject);
                item = null;
            }
            currentOffer = null;
            remaining = 0;
            lastFilledDay = 0;
        }
        // A new offer waits until every reserved item has been sold or returned, because reserved
        // quantities are counted against remaining.
        if (lastFilledDay < day && reservations.Count == 0)
        {
            var picked = preferredOffer ?? catalog.PickForSlot(day, ordinal);
            // When no allowed offer can be picked, the slot stays empty for this call and nothing
            // is saved.
            if (!BoatShopCatalog.IsAllowedOffer(picked)) return null;
            // Any old display gives way to the day's new offer.
            if (item != null)
            {
                item.gameObject.SetActive(false);
                if (Application.isPlaying) Destroy(item.gameObject);
                else DestroyImmediate(item.gameObject);
                item = null;
            }
            currentOffer = picked;
            remaining = stockLimit;
            lastFilledDay = day;
            SaveRemaining();
            if (flush) CardenSave.RequestCheckpoint();
        }
        EnsureAvailableItem();
        // Returns the spawned copy's offer, whose quantity may be smaller than the catalog
        // entry's, rather than currentOffer itself.
        return item != null ? item.Offer : null;
    }

    /// <summary>Moves the displayed item into the reservations and stages a replacement.</summary>
    public void RecordReserved(BoatShopStockItem reserved)
    {
        // Only the item now on display can be reserved. Once it is moved out, EnsureAvailableItem
        // stages a replacement if the unreserved stock allows it.
        if (reserved == null || reserved != item) return;
        reservations.Add(reserved);
        item = null;
        EnsureAvailableItem();
    }

    /// <summary>Returns false when another reservation has already rebuilt the slot.</summary>
    public bool RecordReturned(BoatShopStockItem returned)
    {
        // An item that was never reserved is ignored and reports true. A returned item goes back
        // on display only if no replacement has been staged; otherwise it is destroyed and false
        // is returned.
        if (!reservations.Remove(returned)) return true;
        if (item == null)
        {
            item = returned;
            return true;
        }
        if (Application.isPlaying) Destroy(returned.gameObject);
        else DestroyImmediate(returned.gameObject);
        return false;
    }

    public void RecordSold(BoatShopStockItem purchased)
    {
        if (purchased == null || !reservations.Remove(purchased)) return;
        // Remaining drops by the sold item's quantity, never below zero. For example, 4 left and a
        // sale of 1 leaves 3, and a display whose stock is now all reserved is removed.
        remaining = Mathf.Max(0, remaining - purchased.Offer.quantity);
        SaveRemaining();
        EnsureAvailableItem();
    }


    private void SaveRemaining()
    {
        // Nothing is saved before a key is set or while no offer is held. Version 1 marks the
        // remaining count as the value to trust when reading it back.
        if (string.IsNullOrEmpty(saveKey) || currentOffer == null) return;
        CardenSave.SetString(saveKey, JsonUtility.ToJson(new SavedOffer
        {
            cardId = currentOffer.card != null ? currentOffer.card.idNumber : 0,
            mysteryPack = currentOffer.mysteryPack,
            day = lastFilledDay,
            sold = remaining == 0,
            version = 1,
            remaining = remaining
        }));
    }

    private void EnsureAvailableItem()
    {
        // used adds up the quantities of all reserved items; entries whose objects have been
        // destroyed compare equal to null and are skipped.
        int used = 0;
        foreach (var reserved in reservations)
        {
            if (reserved != null) used += reserved.Offer.quantity;
        }
        // If stock is gone, is fully reserved, or the offer is no longer allowed, any staged
        // display is cleared and nothing new is spawned.
        if (remaining <= 0 || used >= remaining || !BoatShopCatalog.IsAllowedOffer(currentOffer))
        {
            if (item != null)
            {
                GameObject staged = item.gameObject;
                item = null;
                staged.SetActive(false);
                if (Application.isPlaying) Destroy(staged);
                else DestroyImmediate(staged);
            }
            return;
        }
        if (item != null || currentOffer == null || currentOffer.displayPrefab == null)
        {
            return;
        }
        Spawn(new BoatShopCatalog.Item
        {
            card = currentOffer.card,
            displayPrefab = currentOffer.displayPrefab,
            mysteryPack = currentOffer.mysteryPack,
            displayEuler = currentOffer.displayEuler,
            orientationReviewed = currentOffer.orientationReviewed,
            coins = currentOffer.coins,
            quantity = Mathf.Min(Mathf.Max(1, currentOffer.quantity), remaining - used),
            minimumTier = currentOffer.minimumTier
        });
    }

    private void Spawn(BoatShopCatalog.Item offer)
    {
        // The prefab is instantiated under an inactive parent, so its components do not wake up
        // until the scale, physics and placement below are set.
        var staging = new GameObject("Merchant stock staging");
        staging.SetActive(false);
        staging.transform.SetParent(transform, false);
        var display = Instantiate(offer.displayPrefab, staging.transform);
        display.hideFlags = HideFlags.None;
        display.transform.position = transform.position;
        display.transform.rotation = transform.rotation * displayRotation * offer.displayPrefab.transform.rotation;
        // Rotation is not scale. Keep the prefab's own authored vector when the
        // empty marker carries a non-unit lossy scale, rather than letting it
        // write skew into both visuals and the close-up physics collider.
        var prefabScale = offer.displayPrefab.transform.localScale;
        var markerScale = transform.lossyScale;
        // Dividing by the marker's world scale makes the display's world scale equal the prefab's
        // authored scale. Each divisor is kept at 0.001 or more so a zero-scale marker can't cause
        // a division by zero.
        display.transform.localScale = new Vector3(
            prefabScale.x / Mathf.Max(Mathf.Abs(markerScale.x), 0.001f),
            prefabScale.y / Mathf.Max(Mathf.Abs(markerScale.y), 0.001f),
            prefabScale.z / Mathf.Max(Mathf.Abs(markerScale.z), 0.001f));
        item = display.GetComponent<BoatShopStockItem>();
        if (item == null) item = display.AddComponent<BoatShopStockItem>();
        item.Initialize(offer);
        if (offer.mysteryPack)
        {
            BoatMysteryPackStock.TintDisplay(display, Mathf.Max(0, transform.GetSiblingIndex()));
        }

        foreach (var safety in display.GetComponentsInChildren<LootTerrainSafety>(true)) safety.enabled = false;
        foreach (var body in display.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezeAll;
        }
        if (TryArtworkBounds(display, out var artwork))
        {
            // Fits the artwork height to displayHeight and its wider horizontal side to
            // displayWidth, capped by the scale limit. For example, artwork 0.5 tall and 1.0 wide
            // on a table gives min(infinity, 3.45, 1.725) = 1.725.
            float scale = Mathf.Min(displayScaleLimit,
                displayHeight / Mathf.Max(artwork.size.y, 0.001f),
                displayWidth / Mathf.Max(artwork.size.x, artwork.size.z, 0.001f));
            display.transform.localScale *= scale * artworkScaleMultiplier;
            display.transform.rotation *= Quaternion.Euler(offer.displayEuler);
            // Bounds are measured again after scaling and the extra rotation, so the lowest point
            // rests at the marker's height and, when centering is on, the artwork sits over the
            // marker in X and Z.
            if (TryArtworkBounds(display, out artwork))
            {
                display.transform.position += Vector3.up * (transform.position.y - artwork.min.y);
                if (centerArtwork)
                {
                    display.transform.position += new Vector3(
                        transform.position.x - artwork.center.x, 0f, transform.position.z - artwork.center.z);
                }
            }
        }
        // The display is reparented with its world pose kept, then activated, before its staging
        // parent is destroyed.
        display.transform.SetParent(transform, true);
        item.EnsureAimCollider();
        display.SetActive(true);
        if (Application.isPlaying) Destroy(staging);
        else DestroyImmediate(staging);
    }

    /// <summary>
    /// Builds a world-space box from the eight transformed corners of each renderer's local bounds,
    /// so rotated parts are covered. Particle renderers and disabled renderers are skipped, as are
    /// renderers the stock item does not mark as artwork.
    /// </summary>
    private static bool TryArtworkBounds(GameObject display, out Bounds bounds)
    {
        bounds = default;
        bool found = false;
        var stock = display.GetComponent<BoatShopStockItem>();
        foreach (var renderer in display.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer || !renderer.enabled) continue;
            if (stock != null && !stock.IsDisplayArtworkRenderer(renderer)) continue;
            var local = renderer.localBounds;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = renderer.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                if (!found)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }
        }
        return found;
    }
}
