/*
 * Helps a swimming character climb out of water. TryTarget casts short downward rays ahead of the
 * input direction to find shore in a band around the water surface, checks that the capsule fits
 * there, and stores that landing. MoveExit then lifts the controller toward the target height and,
 * once the feet clear the landing ground, slides it horizontally until it is within half a radius.
 * Later TryTarget calls reuse the stored landing while it stays valid and the input does not turn
 * away. A three-second timer in MoveExit cancels an exit that never completes.
 */
using UnityEngine;

/// <summary>
/// Finds a continuous walkable edge above a surfaced character, then supplies
/// finite ascent/horizontal steps. It never teleports or changes hierarchy.
/// </summary>
public sealed class SwimmingShoreExit
{
    /// <summary>
    /// Fixed buffers for the ray and overlap queries; when either fills up, the result is treated
    /// as unusable.
    /// </summary>
    readonly RaycastHit[] hits = new RaycastHit[24];
    readonly Collider[] overlaps = new Collider[24];
    Vector3 landingTarget, landingNormal;
    Collider landingCollider;
    /// <summary>
    /// landingY is the ground height at the hit point; exitSeconds times the current exit attempt.
    /// </summary>
    float landingY, exitSeconds;
    public bool Active { get; private set; }
    /// <summary>
    /// Water surface height the stored landing was found for; a later surface more than 0.1 away
    /// invalidates it.
    /// </summary>
    public float SurfaceY { get; private set; }

    public void Reset()
    {
        Active = false;
        landingCollider = null;
        exitSeconds = 0f;
    }

    public static bool IsWalkableShore(Collider collider, Vector3 normal,
        float groundY, float surfaceY, float slopeLimit)
    {
        // Only solid ground from 0.4 below to 0.8 above the water surface, within the slope
        // limit, counts as shore.
        if (collider.isTrigger ||
            groundY < surfaceY - 0.4f || groundY > surfaceY + 0.8f ||
            Vector3.Angle(normal, Vector3.up) > slopeLimit) return false;
        // A parent UnclimbableSurface can still reject the face based on its normal.
        var restriction = collider.GetComponentInParent<UnclimbableSurface>();
        return restriction == null || !restriction.Restricts(normal);
    }

    public bool TryTarget(CharacterController controller, float surfaceY,
        Vector3 direction, out Vector3 target)
    {
        target = default;
        // Only the horizontal part of the input counts.
        direction.y = 0f;
        if (Active)
        {
            var continuation = Vector3.ProjectOnPlane(landingTarget - controller.transform.position, Vector3.up);
            // Cancels when the input points more than about 101° away from the remaining path,
            // that is, when the dot product of the two directions falls below -0.2.
            if (direction.sqrMagnitude > 0.01f && continuation.sqrMagnitude > 0.01f &&
                Vector3.Dot(direction.normalized, continuation.normalized) < -0.2f)
            {
                Reset(); // the input now asks to leave rather than re-enter the water
            }
            else if (Mathf.Abs(surfaceY - SurfaceY) < 0.1f && landingCollider != null &&
                     landingCollider.enabled && landingCollider.gameObject.activeInHierarchy &&
                     IsWalkableShore(landingCollider, landingNormal, landingY,
                         SurfaceY, controller.slopeLimit) && HasLandingClearance(controller, landingTarget))
            {
                target = landingTarget;
                return true;
            }
            else Reset();
        }
        if (direction.sqrMagnitude < 0.01f) return false;

        var bounds = controller.bounds;
        float radius = Mathf.Min(bounds.extents.x, bounds.extents.z);
        for (int ray = 0; ray < 3; ray++)
        {
            // Probes at 0.45, 1.5 and 2.5 past the capsule edge, nearest first, and takes the
            // first one that works.
            float inset = ray == 0 ? 0.45f : ray == 1 ? 1.5f : 2.5f;
            var start = controller.transform.position + direction.normalized * (radius + inset);
            // Rays start 1.5 above the surface and run 2 down, reaching 0.5 below it;
            // IsWalkableShore then narrows this to 0.4 below through 0.8 above.
            start.y = surfaceY + 1.5f;
            int count = Physics.RaycastNonAlloc(start, Vector3.down, hits, 2f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            RaycastHit hit = default;
            float best = float.PositiveInfinity;
            // Keeps the nearest hit that is not the character itself, since RaycastNonAlloc does
            // not sort its results.
            for (int i = 0; i < count; ++i)
            {
                var candidate = hits[i];
                if (candidate.collider == controller || candidate.collider.transform.IsChildOf(controller.transform) ||
                    candidate.distance >= best) continue;
                hit = candidate;
                best = candidate.distance;
            }
            if (count == hits.Length || best == float.PositiveInfinity ||
                !IsWalkableShore(hit.collider, hit.normal, hit.point.y,
                    surfaceY, controller.slopeLimit)) continue;

            // Distance from the transform down to the bottom of the capsule, so the target can be
            // expressed as a transform position.
            float localFeet = controller.transform.position.y - bounds.min.y;
            // The cosine is floored at 0.1 to keep the 1/cos term finite.
            float normalCosine = Mathf.Max(0.1f, Vector3.Dot(hit.normal, Vector3.up));
            float skin = controller.skinWidth * Mathf.Max(controller.transform.lossyScale.x, controller.transform.lossyScale.z);
            // A sloped face touches the capsule's bottom sphere off-centre, so the target is
            // lifted by radius × (1/cos − 1) plus skin and a small margin; for example, radius 0.5
            // on a 30° slope gives about 0.077, before the skin and 0.08 are added.
            float slopeClearance = radius * (1f / normalCosine - 1f) + skin + 0.08f;
            var candidateTarget = new Vector3(start.x, hit.point.y + localFeet + slopeClearance, start.z);
            if (!HasLandingClearance(controller, candidateTarget)) continue;
            landingTarget = target = candidateTarget;
            landingCollider = hit.collider;
            landingNormal = hit.normal;
            landingY = hit.point.y;
            SurfaceY = surfaceY;
            exitSeconds = 0f;
            Active = true;
            return true;
        }
        return false;
    }

    bool HasLandingClearance(CharacterController controller, Vector3 target)
    {
        // Evaluate clearance with the capsule's real one-cylinder/two-cap
        // volume.
        var bounds = controller.bounds;
        float radius = Mathf.Min(bounds.extents.x, bounds.extents.z);
        // Shifts the current bounds by the move from the transform to the target.
        var center = bounds.center + target - controller.transform.position;
        // Sphere centres sit one radius inside the top and bottom of the bounds; a cylinder length
        // of 0 reduces the test to a single sphere.
        float cylinder = Mathf.Max(0f, bounds.extents.y - radius);
        int count = Physics.OverlapCapsuleNonAlloc(center + Vector3.up * cylinder,
            center - Vector3.up * cylinder, radius,
            overlaps, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (count == overlaps.Length) return false; // insufficient evidence
        for (int i = 0; i < count; ++i)
            if (overlaps[i] != controller && !overlaps[i].transform.IsChildOf(controller.transform)) return false;
        return true;
    }

    /// <returns>False if the exit is not active or this timed step expires without completion.</returns>
    public bool MoveExit(CharacterController controller, float speed, float deltaTime, out bool completed)
    {
        completed = false;
        if (!Active) return false;
        // A zero time step keeps the exit active without advancing the timer.
        if (deltaTime <= 0f) return true;
        exitSeconds += deltaTime;
        // Gives up after three seconds of accumulated time.
        if (exitSeconds > 3f)
        {
            Reset();
            return false;
        }

        // Only ever moves up, at most 6 units per second.
        float rise = Mathf.Max(0f, landingTarget.y - controller.transform.position.y);
        if (rise > 0.01f) // 6 m/s
            controller.Move(Vector3.up * Mathf.Min(rise, 6f * deltaTime));

        // Until the feet have actually cleared the local shore, the capsule
        // is still in the water and the normal physical handoff must run.
        if (controller.bounds.min.y < landingY + 0.04f) return true;

        // Horizontal approach is capped by speed, and Move can stop short on collisions.
        var flat = Vector3.ProjectOnPlane(landingTarget - controller.transform.position, Vector3.up);
        if (flat.sqrMagnitude > 0.001f)
            controller.Move(flat.normalized * Mathf.Min(flat.magnitude, Mathf.Max(0f, speed) * deltaTime));
        float radius = Mathf.Min(controller.bounds.extents.x, controller.bounds.extents.z);
        // Done once the horizontal distance is within half the capsule radius; for example, a
        // radius of 0.4 needs 0.2 or less.
        if (Vector3.ProjectOnPlane(landingTarget - controller.transform.position, Vector3.up).sqrMagnitude <= radius * radius * 0.25f)
        {
            completed = true;
            Reset();
        }
        return true; // still active until completion or timeout
    }
}
