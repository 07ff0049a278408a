using UnityEngine;

public class ScriteFacePlayer : MonoBehaviour
{
    [Header("Player or Camera Target")]
    public Transform player;

    [Header("Facing Settings")]
    [Range(0f, 90f)]
    public float minFacingAngle = 25f; 
    // If player is within this angle, the character stops rotating

    [Range(0.1f, 10f)]
    public float rotateSpeed = 3f; 
    // How quickly the sprite turns

    private void LateUpdate()
    {
        if (player == null) return;

        // Direction to player (flattened on Y axis so no forward/back tilt)
        Vector3 dir = player.position - transform.position;
        dir.y = 0f;

        // Skips a target directly above or below, where LookRotation has no usable direction.
        if (dir.sqrMagnitude < 0.001f)
            return;

        Quaternion targetRot = Quaternion.LookRotation(dir, Vector3.up);

        // Check angle between current rotation and target
        float angle = Vector3.Angle(transform.forward, dir);

        // If within the allowed angle, smoothly reduce rotation but don't fully stop mid-turn
        if (angle < minFacingAngle)
        {
            // Blend towards permanent lock instead of stopping abruptly
            Quaternion lockedRot = Quaternion.Slerp(transform.rotation, targetRot, (minFacingAngle - angle) / minFacingAngle);
            // Time.deltaTime * rotateSpeed above 1 makes Slerp snap straight to the target.
            transform.rotation = Quaternion.Slerp(transform.rotation, lockedRot, Time.deltaTime * rotateSpeed);
        }
        else
        {
            // Smooth rotation toward player
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * rotateSpeed);
        }
    }
}
