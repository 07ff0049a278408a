using UnityEngine;

/// <summary>Wing-beat loop for flyers without a buzz (butterflies, moths): heard near the player while the wings move.</summary>
public sealed class CardenFlyingBugFlapAudio : MonoBehaviour
{
    Animator wings;
    float nextCheck;
    void Awake() { wings = GetComponentInChildren<Animator>(true); }
    void Update()
    {
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + .5f;
        playerMovement player = playerMovement.Instance;
        // Within 6 units (36 squared) and only while the wing animator runs.
        bool flapping = wings != null && wings.isActiveAndEnabled && wings.speed > 0f;
        bool near = player != null && (player.transform.position - transform.position).sqrMagnitude < 36f;
        CardenSfxLoop.Set(gameObject, 46, flapping && near);
    }
    void OnDisable() { CardenSfxLoop.Set(gameObject, 46, false); }
}
