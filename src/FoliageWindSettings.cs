using UnityEngine;

/// <summary>
/// Binds the global foliage wind shared to all interactive plants.
/// X/Y store a normalized world-space wind direction, Z stores strength, and
/// W stores animation speed.
/// </summary>
[ExecuteAlways]
public sealed class FoliageWindSettings : MonoBehaviour
{
    /// <summary>
    /// One global vector read by every foliage shader, so only one enabled instance should set it.
    /// </summary>
    private static readonly int WindId = Shader.PropertyToID("_CardenWind");

    [Range(0f, 2f)] public float strength = 0.6f;
    [Range(0.1f, 3f)] public float speed = 0.8f;
    [Range(0f, 360f)] public float direction = 35f;

    private void OnEnable() => Apply();
    private void OnValidate() => Apply();

    private void OnDisable()
    {
        // A zero vector means no direction, strength or speed, so plants stop swaying while this
        // is disabled.
        Shader.SetGlobalVector(WindId, Vector4.zero);
    }

    private void Apply()
    {
        // Example: 35° gives X ≈ 0.819, Y ≈ 0.574, a unit vector.
        float radians = direction * Mathf.Deg2Rad;
        Shader.SetGlobalVector(WindId, new Vector4(
            Mathf.Cos(radians), Mathf.Sin(radians), strength, speed));
    }
}
