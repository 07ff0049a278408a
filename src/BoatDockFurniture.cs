/*
 * Turns the boat's dock-construction art into fixed, solid scenery. IsFixedFurniture tells whether
 * an object belongs to that construction. Ensure first hands the boat to the table-stock, barrel
 * and wood helpers, then works only under the boat's direct child Docked-Accessories: it freezes
 * physics, strips placement behaviour, hides helper art and gives each visible mesh a matching
 * non-convex collider. A boat without that child is left untouched, and a repeat call reuses
 * collider children it made before.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Makes dock-construction art a continuous boat island while hiding helper geometry.</summary>
public static class BoatDockFurniture
{
    private const string SolidName = "Dock Furniture Solid";

    /// <summary>Identifies only the shopkeeper's dock construction, never the captain's furniture or shop stock.</summary>
    public static bool IsFixedFurniture(GameObject target)
    {
        // Shop stock and the captain are ruled out first, even when they sit under the furniture,
        // because GetComponentInParent also checks the target itself.
        if (target == null
            || target.GetComponentInParent<BoatShopStockItem>(true) != null
            || target.GetComponentInParent<BoatCaptainMovement>(true) != null)
            return false;

        NPCBoatTest boat = target.GetComponentInParent<NPCBoatTest>(true);
        if (boat == null)
            return false;

        // Walks from the target up to, but not including, the boat root; a Barrel-prefixed
        // ancestor or the Docked-Accessories root itself marks fixed furniture.
        for (Transform current = target.transform; current != null && current != boat.transform; current = current.parent)
            if (current.name.StartsWith("Barrel", StringComparison.Ordinal) || current.name == "Docked-Accessories")
                return true;

        return false;
    }

    public static void Ensure(Transform boat)
    {
        Transform furniture = boat != null ? boat.Find("Docked-Accessories") : null;
        if (furniture == null)
            return;

        BoatTableStock.RemoveUpperSeedStands(boat);
        BoatProduceBarrels.Ensure(boat);
        BoatFurnitureWood.Apply(furniture);

        // Velocity is zeroed only while the body still simulates; then every body is pinned
        // kinematic with all axes frozen but still colliding, which suits the non-convex mesh
        // colliders added below.
        foreach (Rigidbody body in furniture.GetComponentsInChildren<Rigidbody>(true))
        {
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            body.isKinematic = true;
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezeAll;
            body.detectCollisions = true;
        }

        foreach (PlacedObject placed in furniture.GetComponentsInChildren<PlacedObject>(true))
        {
            foreach (BoxCollider box in placed.GetComponents<BoxCollider>())
                box.enabled = false;

            Remove(placed);
        }

        foreach (PlacedCardLink link in furniture.GetComponentsInChildren<PlacedCardLink>(true))
            Remove(link);

        foreach (PlacementProximity proximity in furniture.GetComponentsInChildren<PlacementProximity>(true))
        {
            // Disabled before removal because Destroy in play mode only takes effect at the end of
            // the frame.
            proximity.enabled = false;
            Remove(proximity);
        }

        foreach (Transform helper in furniture.GetComponentsInChildren<Transform>(true))
            if (helper.name == "PlaceCheck" || helper.name == "Outline")
                helper.gameObject.SetActive(false);

        foreach (MeshFilter filter in furniture.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            // Skips meshless filters, missing or disabled renderers and anything under a helper
            // root, so only visible designed geometry becomes solid.
            if (filter.sharedMesh == null || renderer == null || !renderer.enabled || IsHelper(filter.transform, furniture))
                continue;

            // An earlier solid child under either name is reused, so repeated calls never stack a
            // second collider on one mesh.
            Transform solid = filter.transform.Find(SolidName);
            if (solid == null)
                solid = filter.transform.Find("Boat Solid Collision");
            if (solid == null)
            {
                solid = new GameObject(SolidName).transform;
                solid.SetParent(filter.transform, false);
            }

            solid.gameObject.layer = 0;
            MeshCollider collider = solid.GetComponent<MeshCollider>();
            if (collider == null)
                collider = solid.gameObject.AddComponent<MeshCollider>();

            collider.sharedMesh = filter.sharedMesh;
            collider.convex = false;
            collider.isTrigger = false;
            collider.enabled = true;
        }
    }

    /// <summary>Editor-only helper art, not designed boat solids.</summary>
    private static bool IsHelper(Transform part, Transform root)
    {
        for (Transform current = part; current != root && current != null; current = current.parent)
            if (current.name == "PlaceCheck" || current.name == "Outline" || current.name == "Continuous Boarding Support")
                return true;
        return false;
    }

    private static void Remove(Component component)
    {
        // Play mode uses deferred Destroy; edit-mode calls need DestroyImmediate.
        if (Application.isPlaying)
            UnityEngine.Object.Destroy(component);
        else
            UnityEngine.Object.DestroyImmediate(component);
    }
}
