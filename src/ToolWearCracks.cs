/*
 * Drives a shader wear value on a tool model's mesh renderers from its card's durability. Bind
 * attaches or reuses the component, caches the child renderers once, and forces a refresh. After
 * that, LateUpdate recomputes the value each frame but writes property blocks only when the value
 * changes. Disabling writes zero, so an inactive model shows no wear.
 */
using UnityEngine;

/// <summary>
/// Shows how close a tool is to being consumed, starting once half its
/// durability is gone. Every wearable surface shares one Wear shader channel.
/// Tools without a wear surface remain untouched.
/// </summary>
public sealed class ToolWearCracks : MonoBehaviour
{
    private static readonly int Wear = Shader.PropertyToID("_ToolWear");

    private CardID card;
    private MeshRenderer[] surfaces;
    private MaterialPropertyBlock properties;
    private float lastWear = -1f;

    public static bool Supports(ToolSystem.ToolType tool) =>
        tool == ToolSystem.ToolType.Axe ||
        tool == ToolSystem.ToolType.PickAxe ||
        tool == ToolSystem.ToolType.Shovel ||
        tool == ToolSystem.ToolType.FishingRod;

    /// <summary>
    /// Wear stays 0 until half the durability is used, then rises to 1 at zero: 30 remaining of 100
    /// gives 1 - 2 * 0.3 = 0.4. Max(1, maximum) prevents a division by zero.
    /// </summary>
    public static float Amount(int remaining, int maximum) =>
        Mathf.Clamp01(1f - 2f * Mathf.Clamp01((float)remaining / Mathf.Max(1, maximum)));

    public static void Bind(GameObject model, CardID source)
    {
        if (model == null || source == null || !Supports(source.toolType)) return;
        var wear = model.GetComponent<ToolWearCracks>();
        if (wear == null) wear = model.AddComponent<ToolWearCracks>();
        wear.card = source;
        if (wear.surfaces == null) wear.surfaces = model.GetComponentsInChildren<MeshRenderer>(true);
        // Resetting lastWear to -1 makes the next Refresh write, even if the new card yields the
        // same value as the old one.
        wear.lastWear = -1f;
        wear.Refresh();
    }

    private void LateUpdate() => Refresh();

    public void Refresh()
    {
        float value = card != null && card.quantity > 0
            ? Amount(card.durability, card.MaximumDurability)
            : 0f;
        if (Mathf.Approximately(value, lastWear)) return;
        Apply(value);
    }

    private void Apply(float value)
    {
        lastWear = value;
        if (surfaces == null) return;
        if (properties == null) properties = new MaterialPropertyBlock();
        foreach (MeshRenderer surface in surfaces)
        {
            if (surface == null || surface.sharedMaterial == null ||
                !surface.sharedMaterial.HasProperty(Wear)) continue;
            // Reading the existing block first keeps the renderer's other overrides and replaces
            // only the wear float.
            surface.GetPropertyBlock(properties);
            properties.SetFloat(Wear, value);
            surface.SetPropertyBlock(properties);
        }
    }

    private void OnEnable()
    {
        lastWear = -1f;
        Refresh();
    }

    private void OnDisable() => Apply(0f);
}
