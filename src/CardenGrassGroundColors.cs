/*
 * Publishes two textures and one world rectangle as global shader values whenever the component is
 * enabled or edited, edit mode included. Each ready flag is 1 only when its texture is assigned,
 * and disabling the component sets both flags to 0.
 */
using UnityEngine;

[ExecuteAlways]
public sealed class CardenGrassGroundColors : MonoBehaviour
{
    public Texture2D groundColors, islandShades;
    public Vector4 worldRect;

    void OnEnable() => Apply();
    void OnValidate() => Apply();

    void Apply()
    {
        Shader.SetGlobalTexture("_CardenGrassGround", groundColors);
        Shader.SetGlobalTexture("_CardenGrassIslands", islandShades);
        Shader.SetGlobalVector("_CardenGrassIslandRect", worldRect);
        Shader.SetGlobalFloat("_CardenGrassIslandReady", islandShades ? 1f : 0f);
        Shader.SetGlobalVector("_CardenGrassRect", worldRect);
        Shader.SetGlobalFloat("_CardenGrassReady", groundColors ? 1f : 0f);
    }

    void OnDisable()
    {
        Shader.SetGlobalFloat("_CardenGrassReady", 0f);
        Shader.SetGlobalFloat("_CardenGrassIslandReady", 0f);
    }
}
