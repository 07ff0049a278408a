using UnityEngine;

public class PlacementProximity : MonoBehaviour
{
    public LayerMask placementBlockLayers;

    BoxCollider boxCol;
    Renderer rend;
    Material originalMaterial;
    Material clearMaterial;
    Color validColor;
    public Material editorClear;
    static readonly Color invalidColor = new Color(1, 0, 0, 0.4f);

    public bool IsOverlapping { get; private set; }

    /// <summary>Editor-only recolour shells for an item's movable parts.</summary>
    public static bool IsProxyRenderer(Renderer renderer)
    {
        // A proxy is a renderer under a PlacementProximity whose object is neither a placed object
        // nor a storage box.
        PlacementProximity proximity = renderer == null ? null : renderer.GetComponentInParent<PlacementProximity>(true);
        return proximity != null && proximity.GetComponent<PlacedObject>() == null && proximity.GetComponent<CardStorageBox>() == null;
    }

    void Awake()
    {
        boxCol = GetComponent<BoxCollider>();
        rend = GetComponent<Renderer>();

        if (rend == null)
        {
            // Fallback if the renderer is attached to a child object
            rend = GetComponentInChildren<Renderer>();
        }

        if (rend != null)
        {
            originalMaterial = rend.sharedMaterial;
            // Reading .material creates a per-renderer copy, so tinting it never changes the
            // shared asset. The copy is destroyed in OnDestroy.
            clearMaterial = rend.material; // Creates a unique instance that we can tweak
            
            if (clearMaterial != null)
            {
                validColor = clearMaterial.color;
            }
        }
    }

    void Update()
    {
        // Outside the editor the tint is reset and no overlap is reported.
        if (HomeEditorManager.Instance == null || !HomeEditorManager.Instance.isEditorOpen)
        {
            SetColor(false);
            IsOverlapping = false;
            return;
        }

        RefreshOverlap();
    }

    public bool RefreshOverlap()
    {
        // Rugs never report an overlap.
        if (GetComponentInParent<PlacedObject>()?.IsRug == true)
        {
            IsOverlapping = false;
            SetColor(false);
            return false;
        }
        if (boxCol == null) boxCol = GetComponent<BoxCollider>();
        if (boxCol == null) return false;

        // Collider placement can happen immediately after the transform changes.
        // The physics world may still contain the previous pose until its query
        // structures are rebuilt, making a blocked destination look clear.
        Physics.SyncTransforms();

        Vector3 center = boxCol.transform.TransformPoint(boxCol.center);
        Vector3 lossyScale = boxCol.transform.lossyScale;
        // Absolute scale is used so mirrored objects do not produce negative extents.
        Vector3 halfExtents = Vector3.Scale(boxCol.size * 0.5f, new Vector3(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));

        Collider[] hits = Physics.OverlapBox(
            center,
            halfExtents,
            transform.rotation,
            placementBlockLayers,
            QueryTriggerInteraction.Ignore);

        bool touching = false;
        PlacedObject owner = GetComponentInParent<PlacedObject>();
        Transform ownerTransform = owner != null ? owner.transform : transform;
        foreach (Collider hit in hits)
        {
            // Only the first blocking collider matters, so the loop stops there.
            if (hit == boxCol) continue;

            // Ignore ground covers. They share the Default layer so ground probes can
            // find them, but they must never block furniture or another rug.
            if (hit.GetComponentInParent<PlacedObject>()?.IsRug == true) continue;

            // Ignore collisions with its own visual/physics model parts:
            if (hit.transform == ownerTransform || hit.transform.IsChildOf(ownerTransform)) continue;

            touching = true;
            break;
        }

        IsOverlapping = touching;
        SetColor(touching);
        return touching;
    }

    void OnDestroy()
    {
        if (clearMaterial != null)
        {
            // Restore the original material before destroying our temporary editor material.
            if (rend != null && rend.sharedMaterial == clearMaterial)
                rend.sharedMaterial = originalMaterial;

            Destroy(clearMaterial);
        }
    }

    void SetColor(bool isTouching)
    {
        if (clearMaterial != null)
        {
            // validColor is the material's original tint captured in Awake.
            clearMaterial.color = isTouching ? invalidColor : validColor;
        }
    }
}
