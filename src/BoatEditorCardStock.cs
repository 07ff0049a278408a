/*
 * Stocks the shopkeeper's editor cards into one tinted storage box per category on a display table
 * and keeps those boxes facing the shopping side. Ensure filters and dedupes the card list and
 * sorts it into up to four categories. It then either restocks the boxes already under the table's
 * Editor Card Boxes child or rebuilds them from a resource prefab in a two-by-two grid on the
 * table top. A rebuild carries over counts saved under the older two-box keys through
 * LegacyRemainder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Single-purchase editor cards stocked in the shopkeeper's daily category boxes.</summary>
public static class BoatEditorCardStock
{
    public const string ResourcePath = "Story/BoatEditorCardBox";
    public const int Copies = 10;
    public enum Category { Furniture, Indoor, Outdoor, Garden }

    public static BoatShopCatalog.Item OfferFor(CardID card)
    {
        BoatShopCatalog catalog = Resources.Load<BoatShopCatalog>("Story/BoatShopCatalog");
        BoatShopCatalog.Item listed = catalog != null
            ? catalog.items.FirstOrDefault(i => !i.mysteryPack && i.card == card)
            : null;
        // Example: a listed pack of 3 for 25 coins becomes 1 card for ceil(8.33) = 9 coins; an
        // unlisted card costs 8.
        return new BoatShopCatalog.Item
        {
            card = card,
            quantity = 1,
            // Preserve the tuned card price while shedding its former pack markup.
            coins = listed != null ? Mathf.Max(1, Mathf.CeilToInt(listed.coins / (float)Mathf.Max(1, listed.quantity))) : 8,
        };
    }

    public static Color CategoryColor(Category category) => category switch
    {
        Category.Furniture => new Color(0.62f, 0.36f, 0.18f),
        Category.Indoor => new Color(0.20f, 0.47f, 0.75f),
        Category.Outdoor => new Color(0.88f, 0.46f, 0.16f),
        _ => new Color(0.30f, 0.62f, 0.28f),
    };

    /// <summary>Tints the box and lid so categories are obvious from across the shop.</summary>
    public static void ApplyCategoryColor(CardStorageBox box, Category category)
    {
        if (box == null) return;
        // Without a CardStorageLid nothing is tinted, since both body and lid renderers come from
        // it.
        CardStorageLid lid = box.GetComponent<CardStorageLid>();
        if (lid == null) return;
        Color c = CategoryColor(category);
        void Tint(Renderer renderer, Color color)
        {
            if (renderer == null) return;
            // The existing block is read first so other per-renderer overrides survive. Both
            // colour names are set so the tint shows whichever one the shader reads, without
            // copying materials.
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            properties.SetColor("_BaseColor", color);
            properties.SetColor("_Color", color);
            renderer.SetPropertyBlock(properties);
        }
        Tint(lid.body, c);
        // Lid parts are darkened to 72%, e.g. furniture brown (0.62, 0.36, 0.18) becomes about
        // (0.45, 0.26, 0.13).
        if (lid.lid != null)
            foreach (MeshRenderer part in lid.lid.GetComponentsInChildren<MeshRenderer>(true))
                Tint(part, new Color(c.r * 0.72f, c.g * 0.72f, c.b * 0.72f));
    }

    public static string CategoryName(Category category) => category switch
    {
        Category.Furniture => "Furniture & Storage",
        Category.Indoor => "Indoor Décor",
        Category.Outdoor => "Outdoor Items",
        _ => "Trees & Garden",
    };

    /// <summary>
    /// Groups not listed fall back on environment: OutdoorOnly cards, and Utilities cards usable
    /// anywhere, are Outdoor; the rest are Indoor.
    /// </summary>
    public static Category CategoryFor(CardID card) => card.editorGroup switch
    {
        CardID.EditorGroup.Furniture or CardID.EditorGroup.Storage => Category.Furniture,
        CardID.EditorGroup.Nature => Category.Garden,
        CardID.EditorGroup.ExteriorWallItems or CardID.EditorGroup.WindowPlanters => Category.Outdoor,
        _ => card.editorEnvironment == CardID.EditorEnvironment.OutdoorOnly
             || (card.editorGroup == CardID.EditorGroup.Utilities && card.editorEnvironment == CardID.EditorEnvironment.Any)
                ? Category.Outdoor : Category.Indoor,
    };

    public static Transform DisplayTable(Transform boat)
    {
        Transform furniture = boat != null ? boat.Find("Docked-Accessories") : null;
        // Only direct children with a Table prefix count; ordinal ordering makes the pick stable,
        // so Table precedes Table (1).
        return furniture != null
            ? furniture.Cast<Transform>().Where(t => t.name.StartsWith("Table", StringComparison.Ordinal))
                .OrderBy(t => t.name, StringComparer.Ordinal).FirstOrDefault() : null;
    }

    [Serializable] private sealed class SavedStock { public int version = 3; public List<CardStorageBox.Entry> slots = new(); }

    private static Dictionary<int, int> LegacyRemainder(CardID[] cards, int day)
    {
        Dictionary<int, int> remainder = new();
        // The older layout split the sorted cards across two boxes, the first taking the larger
        // half: 7 cards give 4 and 3.
        int each = (cards.Length + 1) / 2;
        for (int box = 0; box < 2; box++)
        {
            string key = "Boat.EditorCardStock.v1.Box" + (box + 1);
            // A box last supplied before this day contributes nothing, so only same-day or later
            // stock carries over.
            if (CardenSave.GetInt(key + ".DailySupply.v1.Day", 0) < day) continue;
            SavedStock saved;
            // JsonUtility throws ArgumentException on malformed JSON, which drops that box rather
            // than failing the rebuild.
            try { saved = JsonUtility.FromJson<SavedStock>(CardenSave.GetString(key, "")); }
            catch (ArgumentException) { continue; }
            if (saved?.slots == null) continue;
            foreach (CardID card in cards.Skip(box * each).Take(each))
                remainder[card.idNumber] = Mathf.Clamp(saved.slots.Where(e => e.cardId == card.idNumber).Sum(e => e.count), 0, Copies);
        }
        return remainder;
    }

    /// <returns>The category boxes, or an empty array when stock cannot be stocked.</returns>
    public static CardStorageBox[] Ensure(Transform boat, Transform table,
        IEnumerable<CardID> catalog = null, int day = 0)
    {
        if (boat == null || table == null) return Array.Empty<CardStorageBox>();
        // An explicit positive day wins; otherwise the lighting manager's current day, at least 1,
        // or 1 when there is no manager.
        day = day > 0 ? day : lightingManager.Instance != null ? Mathf.Max(1, lightingManager.Instance.currentDay) : 1;
        // Falls back from the given catalog to the card manager's list to empty; duplicate ids
        // keep their first entry and the result is sorted by id.
        CardID[] cards = (catalog ?? CardManager.Instance?.cardIDs ?? Array.Empty<CardID>())
            .Where(CardManager.IsBrowsableEditorCard)
            .GroupBy(c => c.idNumber).Select(g => g.First())
            .OrderBy(c => c.idNumber).ToArray();
        if (cards.Length == 0) return Array.Empty<CardStorageBox>();
        // Categories keep enum order and drop empty ones, so box index b matches categories[b]
        // when building.
        Category[] categories = Enum.GetValues(typeof(Category)).Cast<Category>()
            .Where(c => cards.Any(card => CategoryFor(card) == c)).ToArray();
        // Each box gets three sections, and any category over 30 cards aborts stocking with an
        // error.
        if (categories.Any(c => cards.Count(card => CategoryFor(card) == c) > 30))
        {
            Debug.LogError("Boat card category exceeds three-section capacity.");
            return Array.Empty<CardStorageBox>();
        }
        Transform display = table.Find("Editor Card Boxes");
        CardStorageBox[] existing = display != null
            ? display.GetComponentsInChildren<CardStorageBox>(true)
            : Array.Empty<CardStorageBox>();
        // A matching count is taken as the existing layout: boxes pair with categories by
        // hierarchy order, are turned to the aisle, retinted and restocked without legacy counts.
        if (existing.Length == categories.Length)
        {
            FaceShoppingAisle(boat, table);
            for (int i = 0; i < existing.Length; i++)
            {
                ApplyCategoryColor(existing[i], categories[i]);
                existing[i].RestockDailySupply(cards.Where(c => CategoryFor(c) == categories[i]).ToArray(), Copies, day);
            }
            return existing;
        }

        GameObject prefab = Resources.Load<GameObject>(ResourcePath);
        if (prefab == null || !BoatTableStock.TryTopBounds(boat, table, out Bounds surface))
            return Array.Empty<CardStorageBox>();

        // Children are copied first because RemoveDisplay can destroy them immediately in edit
        // mode; old merchant spots and any earlier box display are cleared.
        foreach (Transform child in table.Cast<Transform>().ToArray())
            if (child.name.StartsWith("Merchant Spot ", StringComparison.Ordinal) || child.name == "Editor Card Boxes")
                RemoveDisplay(child.gameObject);

        Dictionary<int, int> remainder = LegacyRemainder(cards, day);
        display = new GameObject("Editor Card Boxes").transform;
        // Built inactive so the boxes' Awake and OnEnable wait until every box is placed, stocked
        // and tinted.
        display.gameObject.SetActive(false);
        display.SetPositionAndRotation(boat.TransformPoint(surface.center), boat.rotation);
        display.SetParent(table, true);

        Vector3 surfaceCenter = boat.TransformPoint(surface.center);
        // Horizontal direction from the table top toward the boat pivot, falling back to astern
        // when they are within 0.1 units.
        Vector3 away = Vector3.ProjectOnPlane(boat.position - surfaceCenter, Vector3.up);
        if (away.sqrMagnitude < 0.01f) away = -boat.forward;
        // The facing axis runs across the longer world-scaled side and is flipped toward away;
        // e.g. a 2 by 1 top at unit scale faces along boat.forward.
        Vector3 widthAxis = surface.size.x * boat.TransformVector(Vector3.right).magnitude
                            >= surface.size.z * boat.TransformVector(Vector3.forward).magnitude
            ? boat.forward : boat.right;
        if (Vector3.Dot(widthAxis, away) < 0f) widthAxis = -widthAxis;
        Quaternion faceShopping = Quaternion.LookRotation(widthAxis, Vector3.up);

        CardStorageBox[] boxes = new CardStorageBox[categories.Length];
        for (int b = 0; b < categories.Length; b++)
        {
            Category category = categories[b];
            GameObject storage = UnityEngine.Object.Instantiate(prefab, display, false);
            storage.name = CategoryName(category) + " Cards";
            storage.transform.rotation = faceShopping;
            CardStorageBox box = storage.GetComponent<CardStorageBox>();
            boxes[b] = box;
            box.boxName = CategoryName(category);
            box.sectionCount = 3;
            box.RestoreEditorIdentity("Boat.EditorCardStock.v2." + category);

            Vector3 offset = surface.center;
            // Boxes fill a two-by-two grid at ±22% of the table size in boat-local space: 0 at
            // (-,-), 1 (+,-), 2 (-,+), 3 (+,+).
            offset.x += ((b % 2 == 0 ? -0.22f : 0.22f) * surface.size.x);
            offset.z += ((b / 2 == 0 ? -0.22f : 0.22f) * surface.size.z);
            Vector3 top = BoatTableStock.PointOnTop(boat, table, offset);
            Bounds body = storage.GetComponent<CardStorageLid>().BodyBounds;
            // Centres the box body over the top point and lifts it so the body's base sits 0.025
            // above the surface.
            storage.transform.position += new Vector3(
                top.x - body.center.x,
                top.y + 0.025f - body.min.y,
                top.z - body.center.z);
            // Frozen kinematic so the boxes neither fall nor drift off the table.
            foreach (Rigidbody body2 in storage.GetComponentsInChildren<Rigidbody>(true))
            {
                body2.isKinematic = true;
                body2.useGravity = false;
                body2.constraints = RigidbodyConstraints.FreezeAll;
            }
            box.RestockDailySupply(cards.Where(c => CategoryFor(c) == category).ToArray(), Copies, day, remainder);
            ApplyCategoryColor(box, category);
        }
        display.gameObject.SetActive(true);
        return boxes;
    }

    public static void RemoveDisplay(GameObject display)
    {
        // Hidden at once because play-mode Destroy only completes at the end of the frame.
        display.SetActive(false);
        if (Application.isPlaying) UnityEngine.Object.Destroy(display);
        else UnityEngine.Object.DestroyImmediate(display);
    }

    public static int FaceShoppingAisle(Transform boat, Transform table)
    {
        if (boat == null || table == null
         || !BoatTableStock.TryTopBounds(boat, table, out Bounds surface)) return 0;
        Transform display = table.Find("Editor Card Boxes");
        if (display == null) return 0;
        Vector3 surfaceCenter = boat.TransformPoint(surface.center);
        Vector3 away = Vector3.ProjectOnPlane(boat.position - surfaceCenter, Vector3.up);
        if (away.sqrMagnitude < 0.01f) away = -boat.forward;
        Vector3 widthAxis = surface.size.x * boat.TransformVector(Vector3.right).magnitude
                            >= surface.size.z * boat.TransformVector(Vector3.forward).magnitude
            ? boat.forward : boat.right;
        if (Vector3.Dot(widthAxis, away) < 0f) widthAxis = -widthAxis;
        Quaternion faceShopping = Quaternion.LookRotation(widthAxis, Vector3.up);
        // Counts turned boxes; a box without a CardStorageLid is skipped and not counted.
        int adjusted = 0;
        foreach (CardStorageBox box in display.GetComponentsInChildren<CardStorageBox>(true))
        {
            CardStorageLid lid = box.GetComponent<CardStorageLid>();
            if (lid == null) continue;
            Bounds oldBody = lid.BodyBounds;
            box.transform.rotation = faceShopping;
            Bounds newBody = lid.BodyBounds;
            // Rotation swings the body around the box pivot, so the box is shifted back until the
            // body's centre and base match where they were.
            box.transform.position += new Vector3(oldBody.center.x - newBody.center.x,
                oldBody.min.y - newBody.min.y, oldBody.center.z - newBody.center.z);
            adjusted++;
        }
        return adjusted;
    }
}
