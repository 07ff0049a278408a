using UnityEngine;

/// <summary>Skitter of a ground bug: a short positional cue every few steps while it moves near the player.</summary>
public sealed class CardenGroundBugAudio : MonoBehaviour
{
    Vector3 lastPosition;
    float travelled;
    void OnEnable() { lastPosition = transform.position; travelled = 0f; }
    void Update()
    {
        Vector3 position = transform.position;
        travelled += (position - lastPosition).magnitude;
        lastPosition = position;
        // One skitter per 0.6 units crawled; a teleport (respawn, park) counts as no crawl.
        if (travelled > 3f) travelled = 0f;
        if (travelled < .6f) return;
        travelled = 0f;
        playerMovement player = playerMovement.Instance;
        if (player == null || (player.transform.position - position).sqrMagnitude > 64f) return;
        CardenSfx.PlaySpatial(45, position, .6f, 1f, 8f);
    }
}
