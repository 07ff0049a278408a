/*
 * Shifts child UI images and sprites toward a configurable night colour as the lighting manager's
 * night blend rises. The tint is reapplied each frame after normally ordered scripts and reset to
 * untinted colours when the component is disabled.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tints the letter artwork's images and sprites toward a night colour
/// following the scene lighting's night blend.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class LetterArtworkNightTint : MonoBehaviour
{
    [SerializeField] private Color nightTint = new Color(0.42f, 0.5f, 0.6f);

    private Image[] images;
    private SpriteRenderer[] sprites;
    private Color[] spriteColors;

    private void Awake()
    {
        images = GetComponentsInChildren<Image>(true);
        sprites = GetComponentsInChildren<SpriteRenderer>(true);
        spriteColors = new Color[sprites.Length];
        for (int index = 0; index < sprites.Length; index++)
            spriteColors[index] = sprites[index].color;
    }

    private void LateUpdate()
    {
        lightingManager lighting = lightingManager.Instance;
        ApplyTint(lighting != null ? lighting.NightBlend : 0f);
    }

    private void ApplyTint(float nightBlend)
    {
        // Lets the tint run even if this is called before Awake.
        if (images == null) Awake();
        // A blend of 0.5, for example, gives a tint of about (0.71, 0.75, 0.8); blends outside 0
        // to 1 are clamped, and with no lighting manager there is no tint.
        Color tint = Color.Lerp(Color.white, nightTint, Mathf.Clamp01(nightBlend));
        for (int index = 0; index < images.Length; index++)
        {
            if (images[index] == null) continue;
            Color c = tint;
            // Images are tinted through their canvas renderer while keeping its current alpha, so
            // the Image colour itself is untouched.
            c.a = images[index].canvasRenderer.GetAlpha();
            images[index].canvasRenderer.SetColor(c);
        }

        for (int index = 0; index < sprites.Length; index++)
        {
            // Multiplying the colours captured in Awake rather than the current ones keeps the
            // tint from compounding frame after frame.
            if (sprites[index] != null) sprites[index].color = spriteColors[index] * tint;
        }
    }

    private void OnDisable()
    {
        ApplyTint(0f);
    }
}
