/*
 * Swaps the Image's material for a frosted material built at runtime, copies a background texture
 * into it each frame from a loaded shared material, and restores the saved material and tint on
 * disable.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent, RequireComponent(typeof(Image))]
public sealed class DialogueFrostedBubble : MonoBehaviour
{
	private Image image;
	private Material material;
	private Material originalMaterial;
	private Color originalColor;
	private Material sceneCaptureMaterial;

	private void OnEnable()
	{
		image = GetComponent<Image>();
		Shader shader = Resources.Load<Shader>("DialogueFrostedBubble");
		// Without the shader nothing is replaced, so material stays null and the other methods
		// return early.
		if (shader == null) return;
		originalMaterial = image.material;
		originalColor = image.color;
		material = new Material(shader) { name = "Conversation Frosted White" };
		material.SetFloat("_Opacity", 0.8f);
		material.SetFloat("_WhiteTint", 0.6f);
		material.SetFloat("_BlurPixels", 16f);
		image.material = material;
		sceneCaptureMaterial = Resources.Load<Material>("UI/FrostedWidget");
		// The material supplies the transparency, so the Image's tint is kept
		// fully opaque.
		image.color = new Color(originalColor.r, originalColor.g, originalColor.b, 1f);
	}

	private void LateUpdate()
	{
		if (material == null || sceneCaptureMaterial == null) return;
		Texture capture = sceneCaptureMaterial.GetTexture("_CardenHudBackground");
		// The texture is set only when the capture changes, and a null capture keeps the previous
		// texture.
		if (capture != null && material.GetTexture("_CardenHudBackground") != capture)
			material.SetTexture("_CardenHudBackground", capture);
	}

	private void OnDisable()
	{
		if (material == null) return;
		image.material = originalMaterial;
		image.color = originalColor;
		// Only the material created in OnEnable is destroyed.
		Destroy(material);
		material = null;
	}
}
