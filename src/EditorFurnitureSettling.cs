using UnityEngine;

/// Lets collision-free furniture fall without using physics contacts:
/// it falls only while its lowest point is clear of a floor, counter, or other furniture.
public sealed class EditorFurnitureSettling : MonoBehaviour
{
    Vector3 destination;
    float speed;
    public bool IsSettling { get; private set; }

    // While settling, report the future resting position for saving.
    public Vector3 SavedPosition => IsSettling ? destination : transform.position;

    // Uses visible rendered extents where the furniture has any, falling back
    // to the bottoms of its solid colliders otherwise.
    public static bool TryFindSupport(GameObject furniture, float lowestHeight,
        out Vector3 target)
    {
        // Collider bounds lag behind transform edits until synced; without this a just-moved prop
        // would be measured at its old pose.
        Physics.SyncTransforms();
        target = furniture.transform.position;
        // Stays infinite when nothing qualifying is hit, which makes the method report no support.
        float drop = float.PositiveInfinity;

        // Start from the visible bounds; only when a prop has no visible
        // renderer use the lowest point of its solid colliders instead.
        Bounds visible = HQWallFurnitureFacing.BoundsOf(furniture);
        // The visible bottom is used even when colliders reach lower, so the prop rests by what
        // the player sees.
        float lowestY = visible.min.y;
        var colliders = furniture.GetComponentsInChildren<Collider>();
        bool hasRenderedGeometry = false;
        foreach (var renderer in furniture.GetComponentsInChildren<Renderer>())
        {
            // Particles, trails, proxy renderers and outline meshes are not the prop's body;
            // counting them would let an empty prop seem to have a visible bottom.
            if (renderer.enabled && !(renderer is ParticleSystemRenderer) &&
                !(renderer is TrailRenderer) && !PlacementProximity.IsProxyRenderer(renderer) &&
                !renderer.name.Contains("Outline"))
            {
                hasRenderedGeometry = true;
                break;
            }
        }
        if (!hasRenderedGeometry)
        {
            // Start at infinity so the first enabled solid collider sets the minimum; with none,
            // lowestY stays infinite and the drop below is infinite too.
            lowestY = float.PositiveInfinity;
            foreach (Collider c in colliders)
                if (c.enabled && !c.isTrigger)
                    lowestY = Mathf.Min(lowestY, c.bounds.min.y);
        }

        bool hasGeometry = false;
        foreach (Collider germ in colliders)
        {
            if (germ.enabled && !germ.isTrigger)
            {
                hasGeometry = true;
                Bounds bounds = germ.bounds;
                // Keep a genuinely resting object clear of the collider it rests on.
                // Too wide a cast rejects the tiny side contacts of an already
                // settled object as false support.
                Vector3 halfExtents = Vector3.Max(
                    bounds.extents - Vector3.one * 0.003f, Vector3.one * 0.001f);
                // The cast reaches at least down to lowestHeight plus 1 cm; a collider bottom at
                // 2.5 over a floor at 0 casts 2.51.
                float maximumDrop = Mathf.Max(0f, bounds.min.y - lowestHeight) + 0.01f;
                // SyncTransforms is called above, so the cast sees current poses.
                foreach (RaycastHit hit in Physics.BoxCastAll(bounds.center, halfExtents,
                    Vector3.down, Quaternion.identity, maximumDrop, ~0,
                    QueryTriggerInteraction.Ignore))
                {
                    // A vertical strut, wall edge, pillar or rail is an abutment,
                    // not a counter or floor. Measuring it as support makes an
                    // object rest on/too high against what it merely touches.
                    if (hit.collider.transform.IsChildOf(furniture.transform) ||
                        hit.normal.y < 0.7f) continue;
                    // Rug checks look at the nearest PlacedObject above the hit collider.
                    var placed = hit.collider.GetComponentInParent<PlacedObject>();
                    // Walkable rugs are non-colliding decor. Its original box
                    // collider must never trap furniture on the carpet.
                    if (placed != null && placed.IsRug) continue;
                    // The player and other characters are not furniture support.
                    if (hit.collider is CharacterController ||
                        hit.collider.GetComponentInParent<playerMovement>() != null ||
                        hit.collider.GetComponentInParent<UnityEngine.AI.NavMeshAgent>() != null)
                    {
                        continue;
                    }
                    // A non-kinematic physics body is not support under the object
                    // we just moved.
                    if (hit.collider.attachedRigidbody != null &&
                        !hit.collider.attachedRigidbody.isKinematic) continue;
                    // Drop is measured from the prop's lowest point, not the collider's, leaving a
                    // 6 mm gap; a floor hit at 0 under lowestY 1.2 gives a drop of 1.194. Clamped
                    // so support never lifts the prop.
                    drop = Mathf.Min(drop, Mathf.Max(0f, lowestY - hit.point.y - 0.006f));
                }
            }
        }
        // Either no solid collider to cast from or nothing below counted as support.
        if (!hasGeometry || float.IsPositiveInfinity(drop)) return false;
        target.y -= drop;
        return true;
    }

    public void Begin(Vector3 target)
    {
        // The settling object is moved by this script only, not by physics.
        LockBodies();
        destination = target;
        speed = 0f;
        // Targets at or above the current height, within 1 mm, finish at once instead of moving.
        IsSettling = destination.y < transform.position.y - 0.001f;
        // Snaps to the destination only while IsSettling was true, so an upward target leaves the
        // object where it is.
        if (!IsSettling) CompleteImmediately();
    }

    public void CompleteImmediately()
    {
        // A settled object stays frozen in place.
        if (IsSettling) transform.position = destination;
        IsSettling = false;
        speed = 0f;
        LockBodies();
    }

    void FixedUpdate()
    {
        // A straight fall reaches its resting position deterministically; collider/Rigidbody pairs
        // would otherwise arrive at physics-solver-dependent heights.
        if (!IsSettling) return;
        // Speed grows by gravity each step, with a floor of 0.1 so zero or upward gravity still
        // finishes the fall.
        speed += Mathf.Max(0.1f, -Physics.gravity.y) * Time.fixedDeltaTime;
        transform.position = Vector3.MoveTowards(transform.position, destination,
            speed * Time.fixedDeltaTime);
        // 1 mm squared tolerance; MoveTowards does not overshoot, so this ends the fall on the
        // final step.
        if ((transform.position - destination).sqrMagnitude < 0.000001f) CompleteImmediately();
    }

    void LockBodies()
    {
        foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>(true))
        {
            if (!body.isKinematic)
            {
                // Velocities are set only on non-kinematic bodies, before they become kinematic.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.useGravity = false;
            body.isKinematic = true;
        }
    }
}
