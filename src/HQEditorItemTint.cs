/*
 * Tints an object's renderers through per-slot MaterialPropertyBlocks, so the shared materials
 * themselves stay unchanged. On the first SetTint it walks the child renderers and snapshots the
 * starting value of each tintable color property into a serialized list. It skips sprites, text,
 * outline and proxy renderers, and any renderer under a nested PlacedObject or CardStorageBox.
 * Every later call rebuilds each color from that snapshot, so tints never compound and disabling
 * restores the originals. OnEnable reapplies a stored tint, and Apply adds the component only when
 * enabling.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class HQEditorItemTint : MonoBehaviour
{
    [System.Serializable]
    private sealed class TintPart
    {
        public Renderer renderer;
        public int slot;
        public int property;
        public Color original;
    }

    /// <summary>
    /// Serialized together with captured, so the snapshots persist. Once tinted, the blocks hold
    /// tinted values, and a second capture would record those as originals.
    /// </summary>
    [SerializeField] private List<TintPart> parts = new List<TintPart>();
    [SerializeField] private bool captured;
    /// <summary>
    /// Not serialized, so SetTint creates it lazily. It is reused for every renderer and cleared
    /// before each read.
    /// </summary>
    private MaterialPropertyBlock block;
    [field: SerializeField] public bool HasTint { get; private set; }
    [field: SerializeField] public Color Tint { get; private set; } = Color.white;

    private void OnEnable() { if (HasTint) SetTint(true, Tint); }

    /// <summary>
    /// Decides per renderer and material. Card boxes and flower boxes accept only their named
    /// shaders; frames accept only the listed renderer names or the wood shader; any other object
    /// accepts every material that passes the first filter.
    /// </summary>
    private bool CanTint(Renderer renderer, Material material)
    {
        if (renderer == null
            || material == null
            || renderer is SpriteRenderer
            || renderer.name == "Framed photograph")
        {
            return false;
        }

        if (GetComponent<FlowerBoxWindowMount>() != null)
        {
            return material.shader.name.Contains("Subtle Boat Wood");
        }
        if (GetComponent<CardStorageBox>() != null)
        {
            return material.shader.name == "Carden/Card Box Paper";
        }
        if (!HQWallFurnitureFacing.IsFrame(gameObject))
        {
            return true;
        }
        return renderer.name == "Desk frame kickstand"
            || renderer.name == "Body_07"
            || renderer.name == "Body_04"
            || renderer.name == "frame1"
            || material.shader.name.Contains("Subtle Boat Wood");
    }

    public void SetTint(bool enabled, Color tint)
    {
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }
        // A card box with an empty list is rescanned on each call, even after capture.
        if (!captured || (parts.Count == 0 && GetComponent<CardStorageBox>() != null))
        {
            captured = true;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is SpriteRenderer || renderer.name == "Framed photograph"
                    || renderer.GetComponent<TMPro.TMP_Text>() != null
                    || renderer.name.Contains("Outline")
                    || PlacementProximity.IsProxyRenderer(renderer))
                {
                    continue;
                }
                // A nested placement owns its own palette; its renderers
                // are neither tinted nor snapshotted.
                PlacedObject childPlacement = renderer.GetComponentInParent<PlacedObject>(true);
                if (childPlacement != null && childPlacement.gameObject != gameObject)
                {
                    continue;
                }
                CardStorageBox nestedBox = renderer.GetComponentInParent<CardStorageBox>(true);
                if (nestedBox != null && nestedBox.gameObject != gameObject)
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    Material material = materials[slot];
                    if (material == null || !CanTint(renderer, material))
                    {
                        continue;
                    }
                    // Prefers _BaseColor and falls back to _Color; a slot with neither property is
                    // skipped.
                    string name = material.HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
                    int property = Shader.PropertyToID(name);
                    if (!material.HasProperty(property))
                    {
                        continue;
                    }
                    // Clearing first keeps values from the previous renderer out. The snapshot
                    // takes an existing block override before the material's own color.
                    block.Clear();
                    renderer.GetPropertyBlock(block, slot);
                    parts.Add(new TintPart
                    {
                        renderer = renderer,
                        slot = slot,
                        property = property,
                        original = block.HasColor(property) ? block.GetColor(property) : material.GetColor(property),
                    });
                    // A box body also paints "_LightColor"/"_DarkColor"
                    // gradient stops, which are captured as well.
                    if (GetComponent<CardStorageBox>() != null)
                    {
                        foreach (string extra in new[] { "_DarkColor", "_LightColor" })
                        {
                            int extraProperty = Shader.PropertyToID(extra);
                            if (material.HasProperty(extraProperty))
                            {
                                parts.Add(new TintPart
                                {
                                    renderer = renderer,
                                    slot = slot,
                                    property = extraProperty,
                                    original = block.HasColor(extraProperty) ? block.GetColor(extraProperty) : material.GetColor(extraProperty),
                                });
                            }
                        }
                    }
                }
            }
        }
        // Alpha is forced to 1 so the blend below never changes transparency.
        HasTint = enabled;
        Tint = tint;
        Tint = new Color(Tint.r, Tint.g, Tint.b, 1f);
        // Frames, shelves and card boxes replace the hue but keep the brightest channel; other
        // objects multiply. For an original of (0.2, 0.5, 0.4) and a red tint (1, 0, 0), the
        // molding mode gives (0.5, 0, 0) and multiplying gives (0.2, 0, 0).
        bool moldingTint = HQWallFurnitureFacing.IsFrame(gameObject)
            || HQWallFurnitureFacing.IsShelf(gameObject)
            || GetComponent<CardStorageBox>() != null;
        foreach (TintPart part in parts)
        {
            if (part.renderer == null)
            {
                continue;
            }
            block.Clear();
            part.renderer.GetPropertyBlock(block, part.slot);
            Material[] materials = part.renderer.sharedMaterials;
            // Slots that no longer exist on the renderer are skipped rather than indexed.
            if (part.slot < materials.Length)
            {
                // Each property keeps its own snapshot; the original alpha
                // is preserved.
                Color modified = part.original;
                // When disabled, or when the material no longer passes CanTint, the snapshot is
                // written back, which restores the original.
                if (enabled && CanTint(part.renderer, materials[part.slot]))
                {
                    modified = moldingTint
                        ? Tint * Mathf.Max(part.original.r, Mathf.Max(part.original.g, part.original.b))
                        : part.original * Tint;
                }
                modified.a = part.original.a;
                block.SetColor(part.property, modified);
                part.renderer.SetPropertyBlock(block, part.slot);
            }
        }
    }

    /// <summary>
    /// Only adds the component when enabling. Clearing a tint on an object without one does
    /// nothing.
    /// </summary>
    public static void Apply(GameObject item, bool enabled, Color tint)
    {
        HQEditorItemTint component = item.GetComponent<HQEditorItemTint>();
        if (component == null && enabled)
        {
            component = item.AddComponent<HQEditorItemTint>();
        }
        if (component != null)
        {
            component.SetTint(enabled, tint);
        }
    }
}
