/*
 * Converts a boat's flower ladder into two produce barrels and restocks them each day. Ensure
 * replaces the first child named "Flower Ladder…" under Docked-Accessories with a "Produce
 * Barrels" group holding two barrel instances. The barrels are sized and placed from the ladder's
 * bounds, and the ladder is then removed. Restock hands the first barrel to BoatMysteryPackStock,
 * fills seven apple spots on the second, then stocks the editor cards. Every step finds objects by
 * name, and later runs reuse whatever those names match.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Replaces the flower ladder with two produce barrels.
/// Safe to run at every boat load.</summary>
public static class BoatProduceBarrels
{
    public static void Ensure(Transform boat)
    {
        Transform accessories = boat != null
            ? boat.Find("Docked-Accessories") : null;
        // A boat without Docked-Accessories is left untouched.
        if (accessories == null) { return; }

        Transform ladder = null;
        foreach (Transform child in accessories)
        {
            if (child.name.StartsWith("Flower Ladder"))
            {
                ladder = child;
                break;
            }
        }
        // Once the ladder is gone, Ensure does nothing, so the group is only ever built while the
        // ladder still exists.
        if (ladder == null) { return; }

        Transform group = accessories.Find("Produce Barrels");
        // An existing group is reused. The ladder is still removed below.
        if (group == null)
        {
            GameObject barrel = Resources.Load<GameObject>(
                "Story/BoatProduceBarrel");
            // If the prefab or the ladder bounds are missing, the method returns before anything
            // is built and the ladder stays.
            if (barrel == null
                || !TryBounds(ladder, out Bounds body)) { return; }

            group = new GameObject("Produce Barrels").transform;
            // The group stays inactive while it is built and is switched on only after both
            // barrels are placed.
            group.gameObject.SetActive(false);
            group.SetParent(accessories, false);
            for (int i = 0; i < 2; i++)
            {
                GameObject unit = Object.Instantiate(barrel, group);
                unit.name = i == 0 ? "Nuts Barrel" : "Apples Barrel";
                unit.transform.rotation = boat.rotation
                    * Quaternion.Euler(270f, 0f, 0f);
                unit.transform.position = body.center;
                if (TryBounds(unit.transform, out Bounds scaled))
                {
                    // Scale the barrel to a fixed width and sit it on the
                    // ladder's base, side by side.
                    unit.transform.localScale *= 2.35f / Mathf.Max(
                        scaled.size.x, scaled.size.z, .001f);
                    TryBounds(unit.transform, out scaled);
                    // Offsets of (i − 0.5) × 2.65 give −1.325 and +1.325 along boat.right. That
                    // puts the barrel centres 2.65 apart, a 0.3 gap between barrels 2.35 wide.
                    Vector3 slot = body.center + boat.right
                        * ((i - .5f) * 2.65f);
                    // Moves the barrel's bounds centre onto the slot horizontally and lifts its
                    // lowest point to 0.03 above the ladder's base.
                    unit.transform.position += new Vector3(
                        slot.x - scaled.center.x,
                        body.min.y + 0.03f - scaled.min.y,
                        slot.z - scaled.center.z);
                }
                // The barrels stay fixed in place.
                foreach (Rigidbody rigidbody in unit.GetComponentsInChildren<Rigidbody>(true))
                {
                    rigidbody.isKinematic = true;
                    rigidbody.useGravity = false;
                    rigidbody.constraints = RigidbodyConstraints.FreezeAll;
                }
                unit.SetActive(true);
            }
            group.gameObject.SetActive(true);
        }

        // Destroy is deferred in play mode, so edit mode uses DestroyImmediate.
        ladder.gameObject.SetActive(false);
        if (Application.isPlaying)
        { Object.Destroy(ladder.gameObject); }
        else
        { Object.DestroyImmediate(ladder.gameObject); }
    }

    /// <summary>Refills the mystery pack barrel, the apple barrel and the
    /// editor cards. Returns the apple items the slots filled.</summary>
    public static List<BoatShopCatalog.Item> Restock(
        Transform boat, BoatShopCatalog catalog, int day)
    {
        var changed = new List<BoatShopCatalog.Item>();

        Transform group = boat != null
            ? boat.Find("Docked-Accessories/Produce Barrels") : null;
        if (group == null) { return changed; }
        // "Nuts Barrel" is the fallback for the first restock, before BoatMysteryPackStock renames
        // it.
        Transform mysteryPackBarrel = group.Find("Mystery Pack Barrel")
            ?? group.Find("Nuts Barrel");
        BoatMysteryPackStock.Restock(boat, mysteryPackBarrel, day);
        // Only the apple slots add to the returned list.
        changed.AddRange(RestockApples(boat, group, catalog, day));
        RestockEditorCards(boat, day);
        return changed;
    }

    public static void RestockEditorCards(Transform boat, int day)
    { BoatEditorCardStock.Ensure(boat, BoatEditorCardStock.DisplayTable(boat), null, day); }

    private static List<BoatShopCatalog.Item> RestockApples(
        Transform boat, Transform group, BoatShopCatalog catalog, int day)
    {
        var changed = new List<BoatShopCatalog.Item>();
        // The placeholder name takes priority. It is slimmed and renamed below, so later runs find
        // "Apples Barrel".
        Transform barrel = group.Find("Editor Card Barrel") ?? group.Find("Apples Barrel");
        // Apples are sold as the catalog item whose card has idNumber 16. With no catalog or no
        // match, nothing is stocked.
        BoatShopCatalog.Item box = catalog != null ? catalog.items.Find(
            i => i.card != null && i.card.idNumber == 16) : null;
        if (barrel == null || box == null) { return changed; }
        Transform oldBoxes = barrel.Find("Editor Card Boxes");
        if (oldBoxes != null)
        { BoatEditorCardStock.RemoveDisplay(oldBoxes.gameObject); }

        // Slim the placeholder barrel across its vertical axis, then
        // rename it.
        if (barrel.name == "Editor Card Barrel")
        {
            // Finds the local axis that points most nearly along world up. For a barrel turned 270
            // degrees about X on a level boat, local Z points up, so axis = 2 and X and Y are each
            // divided by 1.2, giving (0.833, 0.833, 1) from a unit scale.
            int axis = 0;
            float best = 0f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 local = Vector3.zero;
                local[i] = 1f;
                float vertical = Mathf.Abs(Vector3.Dot(
                    barrel.TransformDirection(local), Vector3.up));
                // Because the comparison is strict, a tie keeps the earlier axis.
                if (vertical <= best) { continue; }
                axis = i;
                best = vertical;
            }
            Vector3 scale = barrel.localScale;
            for (int i = 0; i < 3; i++)
            {
                if (i != axis) { scale[i] /= 1.2f; }
            }
            barrel.localScale = scale;
            barrel.name = "Apples Barrel";
        }
        if (!TryBounds(barrel, out Bounds body)) { return changed; }
        for (int slot = 0; slot < 7; slot++)
        {
            // Spots are reused by name, but unlike the mystery-pack holders they are repositioned
            // on every restock.
            Transform place = barrel.Find("Produce Spot " + (slot + 1));
            if (place == null)
            {
                place = new GameObject("Produce Spot " + (slot + 1)).transform;
                place.SetParent(barrel, false);
            }
            // A center spot and six around it.
            float azimuth = (slot - 1) * Mathf.PI / 3f;
            Vector3 offset = slot == 0
                ? Vector3.zero
                : (boat.right * Mathf.Cos(azimuth) + boat.forward * Mathf.Sin(azimuth)) * 0.53f;
            place.position = new Vector3(body.center.x, body.max.y - 0.13f, body.center.z) + offset;
            place.rotation = boat.rotation;
            BoatTableStockSlot stock = place.TryGetComponent(out BoatTableStockSlot existing) ? existing
                : place.gameObject.AddComponent<BoatTableStockSlot>();
            // The centre spot holds up to four apples and the ring spots one each.
            stock.ConfigureStockLimit(slot == 0 ? 4 : 1);
            stock.ConfigureBowlDisplay(0.62f, 0.62f);
            BoatShopCatalog.Item sold = stock.Fill(catalog, day, slot, "Boat.Apples.v2." + slot, box, false);
            if (sold != null) { changed.Add(sold); }
        }
        return changed;
    }

    /// <summary>World bounds of the root's Body_ meshes, ignoring stock displays.</summary>
    public static bool TryBounds(Transform root, out Bounds bounds)
    {
        // Bounds stay default when nothing is found, and the return value reports that.
        bounds = new Bounds();
        bool found = false;
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || !filter.name.StartsWith("Body_")) { continue; }
            // Ignore display copies; they may sit on the counter/one another.
            if (filter.GetComponentInParent<BoatShopStockItem>(true) != null
                || filter.GetComponentInParent<CardStorageBox>(true) != null) { continue; }
            Bounds mesh = filter.sharedMesh.bounds;
            // Bits 0, 1 and 2 of i choose the sign of x, y and z, so i = 5 gives (+, −, +). Moving
            // all eight corners to world space yields a world-axis box that encloses rotated
            // meshes.
            for (int i = 0; i < 8; i++)
            {
                Vector3 point = filter.transform.TransformPoint(mesh.center
                    + Vector3.Scale(mesh.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                    (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                else { bounds.Encapsulate(point); }
            }
        }
        return found;
    }
}
