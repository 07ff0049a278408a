/*
 * Adds solid colliders to the boat's static props, namely its construction chest, barrels and
 * crane. The chest gets one box collider fitted around its Body_01 meshes. Every mesh under each
 * barrel's Model child, and every mesh of Boat Surface/Crane, gets a convex MeshCollider on a
 * named child. Existing named children are checked first, so repeated calls don't add duplicates.
 */
using UnityEngine;

/// <summary>Gives the boat's static props their solid collision.</summary>
public static class BoatPropCollision
{
    const string ColliderName = "Boat Solid Collision";

    public static void Ensure(Transform boat)
    {
        EnsureChest(boat);
        foreach (Transform t in boat.GetComponentsInChildren<Transform>(true))
        {
            // Matches "Barrel" and Unity's duplicate names such as "Barrel (2)". The crane is
            // matched by identity with the Find result.
            bool barrel = t.name == "Barrel" || t.name.StartsWith("Barrel (");
            bool heavyCrane = t == boat.Find("Boat Surface/Crane");
            if (!barrel && !heavyCrane) { continue; }
            // Barrels take their meshes from the Model child, while the crane uses its own.
            Transform softModel = barrel ? t.Find("Model") : t;
            if (softModel == null) { continue; }
            foreach (MeshFilter f in softModel.GetComponentsInChildren<MeshFilter>(true))
            {
                // Skips meshes that already carry this collider or a "Dock Furniture Solid" child.
                if (f.sharedMesh == null
                    || f.transform.Find(ColliderName) != null
                    || f.transform.Find("Dock Furniture Solid") != null) { continue; }
                GameObject solid = new GameObject(ColliderName) { layer = 0 };
                solid.transform.SetParent(f.transform, false);
                var c = solid.AddComponent<MeshCollider>();
                // Convex turns the collider into a hull around the mesh, so hollows in the prop
                // are filled in.
                c.convex = true;
                c.sharedMesh = f.sharedMesh;
                c.isTrigger = false;
            }
        }
    }

    static void EnsureChest(Transform boat)
    {
        var chest = boat.Find("ConstructionChest (1)");
        if (chest == null) { return; }
        // One box collider around the chest's Body_01 meshes.
        Bounds bounds = new Bounds();
        bool found = false;
        foreach (MeshFilter f in chest.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null || !f.name.StartsWith("Body_01")) { continue; }
            Bounds mesh = f.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = mesh.center + Vector3.Scale(mesh.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 local = chest.InverseTransformPoint(f.transform.TransformPoint(p));
                if (!found)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }
        if (!found) { return; }
        // The child and collider are reused, but their centre and size are refitted on every call.
        var child = chest.Find("Chest Solid Collider");
        if (child == null)
        {
            child = new GameObject("Chest Solid Collider").transform;
            child.SetParent(chest, false);
        }
        var box = child.GetComponent<BoxCollider>();
        if (box == null) { box = child.gameObject.AddComponent<BoxCollider>(); }
        box.center = bounds.center;
        box.size = bounds.size;
        box.isTrigger = false;
        box.enabled = true;
    }
}
