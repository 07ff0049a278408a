using UnityEngine;
using UnityEngine.Rendering;

public static class BugRuntimeSetup
{
    /// <summary>
    /// Prepares an instantiated bug for the field: world sorting, reaction logic with its data, catch tag and
    /// a catch collider when the prefab has none.
    /// </summary>
    public static BugReactionLogic Configure(GameObject bug, BugData data)
    {
        if (bug == null) return null;

        ConfigureWorldSorting(bug);

        BugReactionLogic logic = bug.GetComponentInChildren<BugReactionLogic>(true);
        // Adds the logic at the root only when no child, active or inactive, already carries it.
        if (logic == null) logic = bug.AddComponent<BugReactionLogic>();
        logic.Configure(data);
        SetCatchTag(bug);
        EnsureCatchCollider(bug);
        return logic;
    }

    public static void ConfigureWorldSorting(GameObject bug)
    {
        SortingGroup sortingGroup = bug.GetComponent<SortingGroup>();
        if (sortingGroup == null) sortingGroup = bug.AddComponent<SortingGroup>();

        // Bugs belong in the world, not on a HUD/UI sorting layer: the Default layer with order 0.
        sortingGroup.sortingLayerID = 0;
        sortingGroup.sortingOrder = 0;
    }

    /// <summary>
    /// Keeps ant catching tied to the body rather than a child Outline quad. Bounds come from every sprite on the
    /// authored body, skipping alert markers and outlines.
    /// </summary>
    public static void ConfigureAntCatchVolume(GameObject bug)
    {
        Collider[] colliders = bug.GetComponentsInChildren<Collider>(true);
        // Every collider, including those on inactive children, becomes a trigger so catching
        // never pushes the ant physically.
        for (int i = 0; i < colliders.Length; i++) colliders[i].isTrigger = true;

        SphereCollider catchVolume = bug.GetComponent<SphereCollider>();
        // Only a sphere on the root is resized; without one, the colliders are only switched to
        // triggers.
        if (catchVolume == null) return;

        bool hasBounds = false;
        Bounds combined = new();
        SpriteRenderer[] renderers = bug.GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            SpriteRenderer renderer = renderers[i];
            if (renderer.sprite == null || IsAlertMarker(renderer.transform)) continue;

            Bounds local = renderer.sprite.bounds;
            // Child local space to root local space, the space the root SphereCollider's center
            // and radius are in.
            Matrix4x4 toRoot = bug.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new(
                    (corner & 1) == 0 ? -1f : 1f,
                    (corner & 2) == 0 ? -1f : 1f,
                    (corner & 4) == 0 ? -1f : 1f);
                // Each of the 8 corners picks -1 or +1 per axis from bits 0, 1 and 2 of the index,
                // so corner 5 (binary 101) is (+x, -y, +z). Mapping all corners into root space
                // keeps rotated or scaled children inside the bounds.
                Vector3 point = toRoot.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign));
                if (!hasBounds)
                {
                    combined = new Bounds(point, Vector3.zero);
                    hasBounds = true;
                }
                else
                {
                    combined.Encapsulate(point);
                }
            }
        }
        if (!hasBounds) return;

        // Pads the sphere radius by a fixed world-space margin rather than only by local bounds.
        Vector3 s = bug.transform.lossyScale;
        // Uses the smallest absolute axis scale, floored at 0.0001, so a zero or mirrored scale
        // never divides by zero. At a scale of 0.5 the 0.035 margin becomes 0.07 local units,
        // which is 0.035 world units.
        float scale = Mathf.Max(0.0001f, Mathf.Min(Mathf.Abs(s.x), Mathf.Min(Mathf.Abs(s.y), Mathf.Abs(s.z))));
        catchVolume.center = combined.center;
        catchVolume.radius = combined.extents.magnitude + 0.035f / scale;
    }

    private static void SetCatchTag(GameObject bug)
    {
        bug.tag = "QuickGroundBug";
        Collider[] colliders = bug.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null) colliders[i].gameObject.tag = "QuickGroundBug";
        }
    }

    private static void EnsureCatchCollider(GameObject bug)
    {
        // Any existing collider, even an inactive child's, counts, so authored colliders are never
        // joined by a generated box.
        if (bug.GetComponentInChildren<Collider>(true) != null) return;

        Renderer[] renderers = bug.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return;

        bool hasBounds = false;
        Bounds combined = new(bug.transform.position, Vector3.zero);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || IsAlertMarker(renderer.transform)) continue;
            if (!hasBounds)
            {
                // Starts from the first usable renderer's bounds, so the bug's position is not
                // pulled into the box when no renderer sits there.
                combined = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                combined.Encapsulate(renderer.bounds);
            }
        }
        if (!hasBounds) return;

        BoxCollider collider = bug.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        // Renderer.bounds is in world space; the box needs root-local values. Mapping all eight
        // corners keeps the size whole and positive when the root is rotated or mirrored.
        collider.center = bug.transform.InverseTransformPoint(combined.center);
        Bounds localBounds = new(collider.center, Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 sign = new(
                (corner & 1) == 0 ? -1f : 1f,
                (corner & 2) == 0 ? -1f : 1f,
                (corner & 4) == 0 ? -1f : 1f);
            localBounds.Encapsulate(bug.transform.InverseTransformPoint(combined.center + Vector3.Scale(combined.extents, sign)));
        }
        collider.size = localBounds.size;
    }

    private static bool IsAlertMarker(Transform child)
    {
        // Walks up to the root, so anything under a matching ancestor is also excluded. Only
        // "Bubble" is matched without regard to case.
        for (Transform current = child; current != null; current = current.parent)
        {
            if (current.name.Equals("Bubble", System.StringComparison.OrdinalIgnoreCase)
                || current.name.Contains("Alert")
                || current.name.StartsWith("Tag")
                || current.name.StartsWith("Decal")
                || current.name.Contains("Outline"))
            {
                return true;
            }
        }
        return false;
    }
}
