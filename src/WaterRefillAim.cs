/*
 * Finds which WaterPoint-tagged object a ray is aimed at within range, and where it hits. Physics
 * hits are merged with a plane test against flat, upward-facing meshes under tagged objects, and
 * the nearest candidate wins. The result is dropped if a solid collider lies closer. The mesh list
 * is rebuilt only when the active scene changes, so tagged objects spawned later in the same scene
 * are missing from it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Resolves the aimed-at fountain, including a flat-mesh fallback for water surfaces without colliders.</summary>
public sealed class WaterRefillAim
{
    readonly List<Renderer> surfaces = new List<Renderer>();
    readonly RaycastHit[] hits = new RaycastHit[64];
    Scene cachedScene;

    public static GameObject ResolveSource(Transform transform)
    {
        // Walks from the given transform up through its parents, itself included, and returns the
        // first tagged one.
        for (Transform current = transform; current != null; current = current.parent)
            if (current.CompareTag("WaterPoint")) return current.gameObject;
        return null;
    }

    public bool TryFind(Ray ray, float range, Transform player, out GameObject source)
    {
        return TryFind(ray, range, player, out source, out _);
    }

    public bool TryFind(Ray ray, float range, Transform player, out GameObject source, out Vector3 point)
    {
        source = null;
        point = default;
        if (range <= 0f) return false;

        Scene scene = SceneManager.GetActiveScene();
        if (scene != cachedScene)
        {
            cachedScene = scene;
            surfaces.Clear();
            foreach (GameObject tagged in GameObject.FindGameObjectsWithTag("WaterPoint"))
                foreach (Renderer renderer in tagged.GetComponentsInChildren<Renderer>(true))
                    if (renderer is MeshRenderer) surfaces.Add(renderer);
        }

        float best = range, obstacle = float.PositiveInfinity;
        int count = Physics.RaycastNonAlloc(ray, hits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        // A full buffer may have dropped hits, perhaps a nearer obstacle, so the query gives up
        // rather than guess.
        if (count == hits.Length) return false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            if (player != null && hit.transform.IsChildOf(player)) continue;
            GameObject tagged = ResolveSource(hit.transform);
            // Tagged hits at or nearer than the current best win. Untagged hits matter only as
            // blockers, and only when they are not triggers.
            if (tagged != null) { if (hit.distance <= best) { best = hit.distance; source = tagged; } continue; }
            if (!hit.collider.isTrigger) obstacle = Mathf.Min(obstacle, hit.distance);
        }

        foreach (Renderer surface in surfaces)
        {
            if (surface == null || !surface.enabled || !surface.gameObject.activeInHierarchy) continue;
            Mesh mesh = surface.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            Vector3 size = mesh.bounds.size;
            // Skips meshes taller than 5% of their smaller horizontal extent, or tilted beyond
            // about 18 degrees (dot below .95). Upside-down planes still pass.
            if (size.y > Mathf.Min(size.x, size.z) * .05f || Mathf.Abs(Vector3.Dot(surface.transform.up, Vector3.up)) < .95f) continue;
            Plane plane = new Plane(surface.transform.up, surface.transform.TransformPoint(mesh.bounds.center));
            if (!plane.Raycast(ray, out float distance) || distance > best) continue;
            Vector3 local = surface.transform.InverseTransformPoint(ray.GetPoint(distance));
            Bounds bounds = mesh.bounds;
            if (local.x < bounds.min.x || local.x > bounds.max.x || local.z < bounds.min.z || local.z > bounds.max.z) continue;
            GameObject tagged = ResolveSource(surface.transform);
            if (tagged != null) { best = distance; source = tagged; }
        }

        // The .02 margin stops a collider at the water's own surface from blocking it: obstacle
        // 3.01 against best 3.00 keeps the source.
        if (obstacle + .02f < best) source = null;
        if (source != null) point = ray.GetPoint(best);
        return source != null;
    }
}
