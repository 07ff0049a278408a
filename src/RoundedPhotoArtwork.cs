/*
 * Gives a UI Image its own material built from the "UI/PhotoDevelopment" shader, set to show the
 * full photo with rounded corners. The component keeps that material and destroys it when the
 * component is destroyed.
 */
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

/// UI-only visual component. It owns its material instance
/// and releases the instance when this component is removed.
public sealed class RoundedPhotoArtwork : MonoBehaviour
{
    private Material material;

    public static void Apply(Image image)
    {
        var artwork = image.GetComponent<RoundedPhotoArtwork>();
        if (artwork == null) artwork = image.gameObject.AddComponent<RoundedPhotoArtwork>();
        // The material is created once per component and reused on later calls. Only its shader
        // values and the image assignment are refreshed each time.
        if (artwork.material == null)
        {
            var shader = Resources.Load<Shader>("UI/PhotoDevelopment");
            // If the shader is missing, the image keeps its current material, but the component
            // added above stays on the object.
            if (shader == null) return;
            artwork.material = new Material(shader)
            {
                name = "Rounded Polaroid Paper",
                hideFlags = HideFlags.DontSave
            };
        }

        artwork.material.SetFloat("_Reveal", 1f);
        artwork.material.SetFloat("_SheenStrength", 0f);
        artwork.material.SetFloat("_CornerRadius", 0.035f);
        // The sprite's outer UVs tell the shader where the sprite sits in its texture or atlas.
        // Without a sprite, the full 0..1 rect is used.
        artwork.material.SetVector("_PhotoUVRect",
            image.sprite != null ? DataUtility.GetOuterUV(image.sprite) : new Vector4(0, 0, 1, 1));
        image.material = artwork.material;
    }

    void OnDestroy()
    {
        if (material == null) return;
        // Destroy is deferred and only valid in play mode, so edit mode uses DestroyImmediate.
        if (Application.isPlaying) Destroy(material);
        else DestroyImmediate(material);
    }
}
