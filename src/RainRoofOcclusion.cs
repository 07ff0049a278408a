/*
 * Hides rain particles that lie under a roof. It builds mesh colliders from the roof renderers and
 * deletes each particle whose position or lower end lies beneath one. Start gathers ceiling
 * renderers from HQInteriorEditorView objects and two named renderers under each Boatupgrade
 * object, then gives each one a child MeshCollider. It passes these, with all child particle
 * systems, to Configure. Removal runs in LateUpdate and again before each camera renders, and the
 * blocker objects are destroyed with this component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Removes rain particles that fall under a roof (shelter ceilings and the
/// boat's body and top deck), using mesh colliders built from their renderers.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class RainRoofOcclusion : MonoBehaviour
{
    private ParticleSystem[] systems = System.Array.Empty<ParticleSystem>();
    private Collider[] roofs = System.Array.Empty<Collider>();
    /// <summary>
    /// One buffer is reused across systems and frames; it only grows, up to the largest
    /// maxParticles seen.
    /// </summary>
    private ParticleSystem.Particle[] particles = System.Array.Empty<ParticleSystem.Particle>();
    private readonly List<GameObject> ownedBlockers = new List<GameObject>();
    /// <summary>
    /// These expose the current blocker count and the number of particles removed in the most
    /// recent pass.
    /// </summary>
    public int RoofCount => roofs.Length;
    public int LastRemovedCount { get; private set; }

    /// <summary>
    /// beginCameraRendering fires only under a scriptable render pipeline; LateUpdate still filters
    /// once per frame either way.
    /// </summary>
    private void OnEnable() => RenderPipelineManager.beginCameraRendering += BeforeCameraRendering;
    private void OnDisable() => RenderPipelineManager.beginCameraRendering -= BeforeCameraRendering;
    // Strip sheltered drops again right before each camera renders.
    private void BeforeCameraRendering(ScriptableRenderContext context, Camera camera) => RemoveShelteredParticles();

    private void Start()
    {
        // Include inactive objects so roofs that are activated later still block rain.
        var blockers = new List<Renderer>();
        foreach (var editor in FindObjectsByType<HQInteriorEditorView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (editor.ceiling != null) blockers.AddRange(editor.ceiling);
        foreach (Transform t in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t.name == "Boatupgrade")
            {
                // Both paths are looked up relative to each Boatupgrade object, and a missing
                // child is skipped.
                Transform bodyRenderer = t.Find("Model/Body_13_(4)");
                if (bodyRenderer != null) blockers.Add(bodyRenderer.GetComponent<Renderer>());
                // The boat's top floor covers the cabin below it.
                Transform deckTop = t.Find("BoatfloorTOPUnwrap/default");
                if (deckTop != null) blockers.Add(deckTop.GetComponent<Renderer>());
            }
        var blockerColliders = new List<Collider>();
        foreach (Renderer r in blockers)
        {
            // Renderers without a MeshFilter that holds a mesh get no blocker.
            if (r != null && r.TryGetComponent(out MeshFilter f) && f.sharedMesh)
            {
                var blocker = new GameObject("Rain roof blocker");
                // Parenting without keeping the world position makes the collider take the
                // renderer's transform, so it lines up with the visible roof and moves with it.
                blocker.transform.SetParent(r.transform, false);
                blocker.layer = 2; // Ignore Raycast
                var mesh = blocker.AddComponent<MeshCollider>();
                mesh.sharedMesh = f.sharedMesh;
                blockerColliders.Add(mesh);
                ownedBlockers.Add(blocker);
            }
        }
        Configure(GetComponentsInChildren<ParticleSystem>(true), blockerColliders.ToArray());
    }

    public void Configure(ParticleSystem[] effects, Collider[] blockers)
    {
        // Null arguments become empty arrays, so the loops need no null checks. Calling Configure
        // again replaces both sets.
        systems = effects ?? System.Array.Empty<ParticleSystem>();
        roofs = blockers ?? System.Array.Empty<Collider>();
    }

    public bool IsSheltered(Vector3 point)
    {
        foreach (Collider c in roofs)
        {
            // Disabled colliders and inactive roofs shelter nothing.
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            Bounds b = c.bounds;
            // A cheap bounds test comes first: the point must lie inside the roof's horizontal
            // footprint and no more than 0.05 above its top.
            if (point.x < b.min.x || point.x > b.max.x || point.z < b.min.z || point.z > b.max.z || point.y > b.max.y + .05f) continue;
            // Cast down from above the roof, stopping just below the point, so only
            // roof geometry above the point shelters it.
            Vector3 top = new Vector3(point.x, b.max.y + 1f, point.z);
            // Example: with the roof top at y 3 and the point at y 1, the ray starts at y 4 and
            // travels 3.05, ending 0.05 below the point.
            if (c.Raycast(new Ray(top, Vector3.down), out _, top.y - point.y + .05f)) return true;
        }
        return false;
    }

    public int RemoveShelteredParticles()
    {
        int removed = 0;
        foreach (ParticleSystem system in systems)
        {
            if (system == null || !system.gameObject.activeInHierarchy || system.particleCount == 0) continue;
            // The buffer is grown before GetParticles, which copies only as many particles as the
            // array holds.
            if (particles.Length < system.main.maxParticles) particles = new ParticleSystem.Particle[system.main.maxParticles];
            var main = system.main; var renderer = system.GetComponent<ParticleSystemRenderer>();
            // Stretched rain is longer than its size; scale the tested length by it.
            float streak = renderer != null && renderer.renderMode == ParticleSystemRenderMode.Stretch ? Mathf.Max(1f, Mathf.Abs(renderer.lengthScale)) : 1f;
            // Shape mode ignores transform scale, Local uses local scale, and the other modes use
            // lossy scale. Only the largest axis is used.
            Vector3 scale = main.scalingMode == ParticleSystemScalingMode.Shape ? Vector3.one : main.scalingMode == ParticleSystemScalingMode.Local ? system.transform.localScale : system.transform.lossyScale;
            float scaleRange = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            var space = main.simulationSpace == ParticleSystemSimulationSpace.Custom ? main.customSimulationSpace : system.transform;
            int count = system.GetParticles(particles), kept = 0;
            for (int i = 0; i < count; i++)
            {
                // Local-space positions are converted to world space through the system's
                // transform or the custom one. World-space positions, or a missing custom
                // transform, leave the position as stored.
                Vector3 homePosition = main.simulationSpace == ParticleSystemSimulationSpace.World || space == null ? particles[i].position : space.TransformPoint(particles[i].position);
                Vector3 size = particles[i].GetCurrentSize3D(system);
                // This is the half-length tested below the drop. For example, size 0.1, scale 1
                // and length scale 4 give 0.2, and speed 10 with velocity scale 0.02 adds 0.1, for
                // 0.3.
                float cross = Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * scaleRange * streak * .5f;
                if (renderer != null) cross += particles[i].velocity.magnitude * Mathf.Abs(renderer.velocityScale) * .5f;
                // Test the drop's lower end as well as its origin.
                if (IsSheltered(homePosition) || IsSheltered(homePosition - Vector3.up * cross)) removed++;
                else particles[kept++] = particles[i];
            }
            // Passing the kept count drops the rest. Systems with nothing removed are not written
            // back.
            if (kept != count) system.SetParticles(particles, kept);
        }
        // The count is the total across all systems in this pass.
        LastRemovedCount = removed;
        return removed;
    }

    // Cleanup after the particles have moved for the frame.
    private void LateUpdate() => RemoveShelteredParticles();

    private void OnDestroy()
    {
        // Only the blockers created in Start are destroyed, not the roof objects they sit under.
        foreach (GameObject blocker in ownedBlockers) if (blocker != null) Destroy(blocker);
    }
}
