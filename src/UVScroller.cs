using UnityEngine;

/// <summary>
/// Scrolls the material's main texture offset over time.
/// </summary>
[RequireComponent(typeof(Renderer))]
public class UVScroller : MonoBehaviour
{
    public Vector2 speed = new Vector2(0f, -0.5f);
    private Renderer rend;
    private Vector2 offset = Vector2.zero;

    void Awake() => rend = GetComponent<Renderer>();

    void Update()
    {
        offset += speed * Time.deltaTime;
        // Renderer.material makes a per-object copy of the material, so only this renderer
        // scrolls.
        rend.material.SetTextureOffset("_MainTex", offset);
    }
}
