/*
 * Keeps a ground bug standing on walkable colliders by raycasting down from just above the lowest
 * point of its visible body. OnEnable and each LateUpdate measure that body bottom from the
 * renderers. TrySurface takes the nearest accepted hit and turns it into a pivot position, and
 * TryDestination and TryReachableDestination reuse it so callers can test targets within step
 * height. LateUpdate walks from the last grounded position toward where movement left the
 * transform, in 0.1-unit samples, stops at the first sample without walkable ground, and writes
 * the result to the transform and any NavMeshAgent.
 */
using UnityEngine;
using UnityEngine.AI;

[DefaultExecutionOrder(20000)]
[DisallowMultipleComponent]
public sealed class GroundBugGrounding : MonoBehaviour
{
    private const float MaximumContactClearance = 0.001f;
    public LayerMask groundLayers = ~0;
    [Min(0f)] public float groundOffset = 0.02f;
    [Range(0f, 80f)] public float maxSlope = 55f;
    [Min(0.01f)] public float maxStepHeight = 0.25f;
    /// <summary>
    /// Result buffer for TrySurface. A query that fills all 64 slots is rejected as inconclusive.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[64];
    /// <summary>
    /// Pivot position of the last accepted ground point. LateUpdate always moves on from here.
    /// </summary>
    private Vector3 groundedPosition;
    private bool hasGround;
    private NavMeshAgent agent;
    /// <summary>
    /// Vertical offset from the pivot to the lowest visible body point, usually zero or negative.
    /// </summary>
    private float bodyBottomFromPivot;
    private Renderer[] bodyRenderers;

    public static bool TrySpawnPosition(Vector3 point, out Vector3 grounded)
    {
        grounded = point;
        float nearest = float.PositiveInfinity; bool walkable = false;
        RaycastHit[] surface = Physics.RaycastAll(
            point + Vector3.up * 4f, Vector3.down, 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in surface)
        {
            if (hit.collider.CompareTag("EditorZone") ||
                hit.collider.GetComponentInParent<BugReactionLogic>() != null ||
                hit.collider.GetComponentInParent<playerMovement>() != null ||
                hit.distance >= nearest) continue;
            nearest = hit.distance;
            // Only the nearest accepted hit decides the result. A nearer water point makes the
            // spot unwalkable; 55 degrees is the slope limit.
            walkable = !hit.collider.CompareTag("WaterPoint") && hit.normal.y >= Mathf.Cos(55f * Mathf.Deg2Rad);
            grounded = hit.point + Vector3.up * 0.02f;
        }
        // With no accepted hits, this returns false and grounded stays at the input point.
        return walkable;
    }

    private void OnEnable()
    {
        agent = GetComponent<NavMeshAgent>();
        // Off-mesh links are not crossed automatically, so the agent is not moved off the probed
        // ground by a link.
        if (agent != null) agent.autoTraverseOffMeshLink = false;
        bodyRenderers = GetComponentsInChildren<Renderer>(true);
        bodyBottomFromPivot = FindBodyBottomFromPivot();
        // A long probe, from 4 above down 100, finds the first ground wherever the bug was
        // enabled.
        hasGround = TrySurface(transform.position, 4f, 100f, out groundedPosition);
        if (hasGround) transform.position = groundedPosition;
    }

    private float FindBodyBottomFromPivot()
    {
        float bottom = float.PositiveInfinity;
        if (bodyRenderers == null) bodyRenderers = GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in bodyRenderers)
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if (renderer is ParticleSystemRenderer || IsMarkerRenderer(renderer.transform)) continue;
            // Sprites use their pivot height instead of bounds. Example: pivot at y 2.0 and a mesh
            // whose bounds reach down to 1.7 give −0.3.
            float candidate = renderer is SpriteRenderer sprite
                ? sprite.transform.position.y : renderer.bounds.min.y;
            bottom = Mathf.Min(bottom, candidate);
        }
        // Returns 0 when no renderer qualifies, so the pivot itself is placed on the ground.
        return float.IsPositiveInfinity(bottom) ? 0f : bottom - transform.position.y;
    }

    private bool IsMarkerRenderer(Transform candidate)
    {
        // Walks up from the renderer but stops below the bug's own root, so the root's name is
        // never checked.
        for (Transform current = candidate; current != null && current != transform; current = current.parent)
        {
            string name = current.name;
            if (name.Contains("Bubble") || name.Contains("Alert") || name.StartsWith("Tag") || name.StartsWith("Decal")) return true;
        }
        return false;
    }

    public bool TryDestination(Vector3 point, out Vector3 grounded)
    {
        point.y = hasGround ? groundedPosition.y : transform.position.y;
        // Example: maxStepHeight 0.25 starts the ray 0.3 above the body bottom and lets it travel
        // 0.6, so surfaces up to 0.3 above or below the feet are found.
        return TrySurface(point, maxStepHeight + 0.05f, maxStepHeight * 2f + 0.1f, out grounded);
    }

    // Follows short raycast steps across every surface instead of trusting one endpoint.
    // This rejects wall traces, falls, steep slopes and very high steps between samples.
    public bool TryReachableDestination(Vector3 destination, out Vector3 grounded)
    {
        Vector3 previous = hasGround ? groundedPosition : transform.position;
        grounded = previous;
        const float maximumSample = 0.1f;
        Vector3 target = destination; target.y = previous.y;
        // Example: 0.35 units away gives 4 samples, each 0.0875 apart. Each probe takes the height
        // of the last accepted sample, so steps chain up or down.
        int samples = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(previous, target) / maximumSample));
        // More than 128 samples, which means farther than 12.8 units, is refused without probing.
        if (samples > 128) return false;
        for (int i = 1; i <= samples; i++)
        {
            Vector3 probe = Vector3.Lerp(previous, target, i / (float)samples); probe.y = grounded.y;
            Vector3 next;
            if (!TrySurface(probe, maxStepHeight + 0.05f, maxStepHeight * 2f + 0.1f, out next)) return false;
            grounded = next;
        }
        return true;
    }

    private bool TrySurface(Vector3 point, float above, float depth, out Vector3 grounded)
    {
        grounded = point;
        int count = Physics.RaycastNonAlloc(
            point + Vector3.up * (bodyBottomFromPivot + above), Vector3.down, hits, depth,
            groundLayers, QueryTriggerInteraction.Ignore);
        // A full buffer may hide the nearest hit, so the spot is refused.
        if (count == hits.Length) return false;
        float nearest = float.PositiveInfinity; bool walkable = false;
        float minimumNormalY = Mathf.Cos(maxSlope * Mathf.Deg2Rad);
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            // Water points, editor zones, the bug itself, other bugs and the player are skipped,
            // so the ray keeps going to whatever lies beneath them.
            if (hit.transform.IsChildOf(transform) || hit.collider.CompareTag("WaterPoint") ||
                hit.collider.CompareTag("EditorZone") ||
                hit.collider.GetComponentInParent<BugReactionLogic>() != null ||
                hit.collider.GetComponentInParent<playerMovement>() != null || hit.distance >= nearest)
                continue;
            nearest = hit.distance; walkable = hit.normal.y >= minimumNormalY;
            // Clearance is capped at 0.001, so a larger groundOffset has no effect. Example: a hit
            // at y 1.0 with body bottom −0.3 gives a pivot y of 1.301.
            float contactClearance = Mathf.Min(groundOffset, MaximumContactClearance);
            grounded = hit.point + Vector3.up * (contactClearance - bodyBottomFromPivot);
        }
        return walkable;
    }

    public void AcceptSeparatedPosition(Vector3 position)
    {
        // Accepts a position set by another script without probing it. Later frames walk on from
        // it.
        groundedPosition = position;
        hasGround = true;
    }

    // Owns the rendered position after movement has run, so no third-party
    // ground or NavMesh script can lift it. Coplanar steps stay walkable, while
    // short ledges/walls are found by probing along the actual movement line.
    private void LateUpdate()
    {
        // Re-measured every frame, because animation or toggled renderers can move the lowest body
        // point.
        bodyBottomFromPivot = FindBodyBottomFromPivot();
        if (!hasGround)
        {
            hasGround = TrySurface(transform.position, 4f, 100f, out groundedPosition);
            if (!hasGround) return;
        }

        const int maximumSamples = 64;
        const float maximumSample = 0.1f;
        Vector3 target = transform.position;
        target.y = groundedPosition.y;

        // Only honour a limited per-frame correction from another runtime script.
        // Every sample re-probes the ground, so walls, ledges, slopes and
        // water points still reject invalid corrections.
        const float maximumFrameCorrection = 6.4f;
        // Keeps a horizontal jump within 6.4 units, which is the 64 samples of 0.1 allowed below,
        // so every sample stays at most 0.1 apart.
        target = Vector3.MoveTowards(groundedPosition, target, maximumFrameCorrection);

        int samples = Mathf.Clamp(
            Mathf.CeilToInt(Vector3.Distance(groundedPosition, target) / maximumSample), 1, maximumSamples);

        Vector3 previous = groundedPosition;
        for (int i = 1; i <= samples; i++)
        {
            Vector3 probe = Vector3.Lerp(previous, target, i / (float)samples);
            probe.y = groundedPosition.y;
            Vector3 accepted;
            // The first sample without walkable ground ends the walk, leaving the bug at the last
            // good sample instead of snapping to the target.
            if (!TryDestination(probe, out accepted)) break;
            groundedPosition = accepted;
        }

        transform.position = groundedPosition;
        // The agent's simulated position is kept at the grounded point, so it does not drift from
        // the rendered one.
        if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh)
            agent.nextPosition = groundedPosition;
    }
}
