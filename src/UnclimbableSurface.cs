using UnityEngine;

/// <summary>
/// Marks geometry that cannot be climbed: every face, or only faces steeper than
/// the walkable slope when walkable faces are allowed.
/// </summary>
[DisallowMultipleComponent]
public sealed class UnclimbableSurface : MonoBehaviour
{
    [Tooltip("Terrain faces restrict only slopes above this angle. Border rocks restrict every face.")]
    public bool allowWalkableFaces = true;
    [Range(0f, 89f)] public float maximumWalkableSlope = 45f;

    /// <summary>
    /// A disabled component restricts nothing; with allowWalkableFaces off, every face is
    /// restricted.
    /// </summary>
    public bool Restricts(Vector3 normal) =>
        isActiveAndEnabled
        && (!allowWalkableFaces
            || Vector3.Angle(normal, Vector3.up) > maximumWalkableSlope);
}
