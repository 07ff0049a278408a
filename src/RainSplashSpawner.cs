/*
 * Spawns one copy of splashPrefab at every point where a rain particle hits a collider, facing
 * away from the surface it hit.
 */
using UnityEngine;
using System.Collections.Generic;

public class RainSplashSpawner : MonoBehaviour
{
    public ParticleSystem rainSystem;
    public GameObject splashPrefab;

    private List<ParticleCollisionEvent> collisionEvents;

    void Start()
    {
        if (rainSystem == null)
        {
            rainSystem = GetComponent<ParticleSystem>();
        }

        // One list is reused by every collision callback.
        collisionEvents = new List<ParticleCollisionEvent>();
    }

    void OnParticleCollision(GameObject other)
    {
        int eventsNumber = rainSystem.GetCollisionEvents(other, collisionEvents);

        for (int i = 0; i < eventsNumber; i++)
        {
            Vector3 hitpos = collisionEvents[i].intersection;
            // LookRotation points the splash's forward axis along the surface normal.
            Quaternion rot = Quaternion.LookRotation(collisionEvents[i].normal);

            Instantiate(splashPrefab, hitpos, rot);
        }
    }
}
