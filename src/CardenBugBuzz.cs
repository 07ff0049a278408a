/*
 * Every half second, turns loop 44 on for this object while the player is within 8 units (squared
 * distance under 64), and off otherwise or when the object is disabled.
 */
using UnityEngine;

public sealed class CardenBugBuzz : MonoBehaviour
{
    float nextCheck;
    void Update()
    {
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + .5f;
        playerMovement player = playerMovement.Instance;
        bool near = player != null && (player.transform.position - transform.position).sqrMagnitude < 64f;
        CardenSfxLoop.Set(gameObject, 44, near);
    }
    void OnDisable() { CardenSfxLoop.Set(gameObject, 44, false); }
}
