/*
 * Spawns a one-shot confetti prefab from Resources above a boat's deck and removes it once its
 * particles finish. Play gets the spawn point from GetSpawnPosition and instantiates the prefab.
 * Configure then enlarges it and computes a lifetime, and Play starts the visible particle systems
 * and schedules destruction.
 */
using UnityEngine;

public static class DockArrivalConfetti
{
    public const string ResourcePath = "Story/DockArrivalConfetti";
    public const float CameraHoldSeconds = 2f;
    public const float SizeMultiplier = 3f;

    /// <summary>
    /// Builds a world box from the eight corners of every mesh under the child BoatfloorTOPUnwrap,
    /// inactive ones included, and returns a point 1.5 units above its top centre. Without such a
    /// child or mesh, it falls back to 4 units above the boat's origin.
    /// </summary>
    public static Vector3 GetSpawnPosition(Transform boat)
    {
        var point = boat.Find("BoatfloorTOPUnwrap");
        var bounds = new Bounds();
        var initialized = false;
        if (point != null)
        {
            foreach (var mesh in point.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh.sharedMesh == null) continue;
                var local = mesh.sharedMesh.bounds;
                for (var i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i from 0 to 7 visits
                    // each corner once.
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var world = mesh.transform.TransformPoint(corner);
                    if (!initialized) { bounds = new Bounds(world, Vector3.zero); initialized = true; }
                    else bounds.Encapsulate(world);
                }
            }
        }
        if (!initialized) return boat.position + Vector3.up * 4f;
        return new Vector3(bounds.center.x, bounds.max.y + 1.5f, bounds.center.z);
    }

    public static float Configure(GameObject effect)
    {
        // Scale only the spawned instance; the prefab asset remains unchanged.
        effect.transform.localScale *= SizeMultiplier;
        var duration = 0f;
        foreach (var system in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Systems that are inactive or lack an enabled renderer show
            // nothing, so they do not count toward the duration.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            if (!system.gameObject.activeInHierarchy || renderer == null || !renderer.enabled) continue;
            var main = system.main;
            // Looping is turned off so every system ends, and Hierarchy scaling makes the tripled
            // transform scale reach the particles.
            main.loop = false;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // The longest visible run wins; e.g. delay 0.2, duration 1 and lifetime 3 give 4.2, so
            // Configure returns 4.7. If no system counts, it returns 2.
            duration = Mathf.Max(duration, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
        }
        return Mathf.Max(CameraHoldSeconds, duration + 0.5f);
    }

    public static void Play(Transform boat)
    {
        if (boat == null || !Application.isPlaying) return;
        var prefab = Resources.Load<GameObject>(ResourcePath);
        if (prefab == null) { Debug.LogWarning("Dock arrival confetti prefab is missing."); return; }
        var instance = Object.Instantiate(prefab, GetSpawnPosition(boat), Quaternion.identity);
        instance.name = "Dock arrival celebration confetti";
        var lifetime = Configure(instance);
        foreach (var system in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            if (!system.gameObject.activeInHierarchy || renderer == null || !renderer.enabled) continue;
            // Play(false) starts only this system, so hidden children are not started through a
            // parent.
            system.Play(false);
        }
        Object.Destroy(instance, lifetime);
    }
}
