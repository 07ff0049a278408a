/*
 * Swaps a renderer's shared material for an editable copy and tints it from daylight toward warm
 * lamplight. The constructor records the original material, its property block and the daylight
 * paper and emission colours, then installs the copy with emission turned on and the base texture
 * reused as the emission map. Apply can then be called with any blend and writes its colours
 * through a property block, so the copy's own values stay at daylight. Dispose puts back the
 * original material and block and destroys the copy.
 */
using UnityEngine;

public sealed class GuidebookPaperLighting : System.IDisposable
{
    readonly Renderer renderer;
    readonly Material original;
    readonly Material readable;
    readonly Color dayPaper;
    readonly Color dayEmission;

    readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock originalProperties = new MaterialPropertyBlock();
    readonly string colorProperty;

    public GuidebookPaperLighting(Renderer surface)
    {
        renderer = surface;
        original = renderer.sharedMaterial;
        renderer.GetPropertyBlock(originalProperties);
        // A shader exposing _BaseColor gets that name; any other is assumed to use _Color, for
        // both the daylight snapshot and Apply.
        colorProperty = original.HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        dayPaper = original.GetColor(colorProperty);
        dayEmission = original.HasProperty("_EmissionColor")
            ? original.GetColor("_EmissionColor") : Color.black;
        readable = new Material(original)
        {
            name = original.name,
            hideFlags = HideFlags.DontSave
        };
        readable.EnableKeyword("_EMISSION");
        if (readable.HasProperty("_EmissionMap") && readable.HasProperty("_BaseMap"))
            readable.SetTexture("_EmissionMap", readable.GetTexture("_BaseMap"));
        renderer.sharedMaterial = readable;
    }

    public void Apply(float blend)
    {
        if (renderer == null) return;
        // Reading the renderer's current block first keeps any other values already set on it.
        renderer.GetPropertyBlock(properties);
        properties.SetColor(colorProperty, PaperColor(dayPaper, blend));
        if (readable.HasProperty("_EmissionColor"))
        {
            properties.SetColor("_EmissionColor", Color.Lerp(dayEmission, new Color(0.50f, 0.425f, 0.27f, dayEmission.a), blend));
        }
        renderer.SetPropertyBlock(properties);
    }

    public void Dispose()
    {
        // The original is restored only if the renderer still shows the copy.
        if (renderer != null && renderer.sharedMaterial == readable)
        {
            renderer.sharedMaterial = original;
            renderer.SetPropertyBlock(originalProperties);
        }
        if (Application.isPlaying) Object.Destroy(readable);
        else Object.DestroyImmediate(readable);
    }

    /// <summary>
    /// Color.Lerp clamps blend to 0..1, so white daylight at blend 0.5 gives (0.88, 0.83, 0.73) and
    /// keeps the daylight alpha.
    /// </summary>
    public static Color PaperColor(Color daylight, float blend)
    {
        Color lamplight = new Color(0.76f, 0.66f, 0.46f, daylight.a);
        return Color.Lerp(daylight, lamplight, blend);
    }

    public static Color InkColor(float blend)
    {
        Color day = new Color32(112, 78, 51, 255);
        Color lamp = new Color32(46, 33, 23, 255);
        return Color.Lerp(day, lamp, blend);
    }
}
