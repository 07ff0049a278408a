using UnityEngine;

/// <summary>
/// Keeps the player camera's horizon level: after everything has moved it this frame, any roll
/// (from head bob, swimming or a tilted parent) is removed while the look direction is kept.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerCameraHorizon : MonoBehaviour
{
    void LateUpdate()
    {
        Vector3 forward = transform.forward;
        // Looking straight up or down has no horizon to keep.
        if (Mathf.Abs(forward.y) > 0.999f) return;
        transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
    }
}
