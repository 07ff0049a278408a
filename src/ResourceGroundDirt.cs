using UnityEngine;

/// <summary>
/// Paints the terrain under a resource (tree, rock, dig spot, tent contact) as dirt while it is
/// present. The footprint defaults to the object's solid colliders; SetFootprint overrides it.
/// </summary>
[DisallowMultipleComponent]
public sealed class ResourceGroundDirt : MonoBehaviour
{
    /// <summary>Smallest radius, in terrain alphamap cells, that the paint may shrink to.</summary>
    public float MinimumCellRadius { get; set; }

    bool hasFootprint;
    Vector3 footprintCenter;
    Vector2 footprintRadius;

    public Vector3 PaintCenter => hasFootprint ? footprintCenter : transform.position;

    /// <summary>Half-extents on x and z; without a set footprint, those of the solid colliders.</summary>
    public Vector2 PaintRadius
    {
        get
        {
            if (hasFootprint) return footprintRadius;
            bool found = false;
            Bounds bounds = default;
            foreach (Collider part in GetComponentsInChildren<Collider>())
            {
                if (!part.enabled || part.isTrigger) continue;
                if (!found) { bounds = part.bounds; found = true; }
                else bounds.Encapsulate(part.bounds);
            }
            return found ? new Vector2(bounds.extents.x, bounds.extents.z) : Vector2.zero;
        }
    }

    /// <summary>Adds the paint to a resource that has none and marks it present again.</summary>
    public static ResourceGroundDirt Ensure(GameObject target)
    {
        ResourceGroundDirt dirt = target.TryGetComponent(out ResourceGroundDirt existing) ? existing : target.AddComponent<ResourceGroundDirt>();
        dirt.enabled = true;
        return dirt;
    }

    /// <summary>An absent resource (broken, dug out, packed away) leaves no dirt behind.</summary>
    public static void SetPresent(GameObject target, bool present)
    {
        ResourceGroundDirt dirt = target.GetComponent<ResourceGroundDirt>();
        if (dirt != null) dirt.enabled = present;
    }

    /// <summary>
    /// Sets a world-space footprint and makes the paint present; an unchanged footprint is not
    /// painted again.
    /// </summary>
    public static void SetFootprint(GameObject target, Vector3 center, Vector2 radius)
    {
        ResourceGroundDirt dirt = target.TryGetComponent(out ResourceGroundDirt existing) ? existing : target.AddComponent<ResourceGroundDirt>();
        bool changed = !dirt.hasFootprint || dirt.footprintCenter != center || dirt.footprintRadius != radius;
        dirt.hasFootprint = true;
        dirt.footprintCenter = center;
        dirt.footprintRadius = radius;
        if (!dirt.enabled) { dirt.enabled = true; return; }
        if (!changed || !dirt.isActiveAndEnabled) return;
        // A stamped owner is never stamped twice, so the old stamp goes before the new one.
        ResourceTerrainPaint.Remove(dirt);
        ResourceTerrainPaint.Add(dirt);
    }

    void OnEnable() => ResourceTerrainPaint.Add(this);
    void OnDisable() => ResourceTerrainPaint.Remove(this);
}
