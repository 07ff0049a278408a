using UnityEngine;

/// <summary>
/// Keeps the player off unclimbable surfaces (border rocks, over-steep terrain; see
/// UnclimbableSurface): standing on one turns movement into a glide down and away from it, and
/// touching one blocks the jump, so they cannot be climbed by jumping.
/// </summary>
public sealed class BorderWallRockSlide
{
    const float SlideSpeed = 4f, SlideAcceleration = 12f;
    readonly Collider[] overlaps = new Collider[16];
    readonly RaycastHit[] hits = new RaycastHit[8];
    Collider contact;
    Vector3 contactNormal, contactPoint;
    int contactFrame = -1;
    float slideSpeed;

    public bool Sliding { get; private set; }

    /// <summary>A restricted contact reported this frame or the last one.</summary>
    public bool BlocksJump => contact != null && Time.frameCount - contactFrame <= 1;

    public bool IsRestrictedSurface(Collider collider, Vector3 normal)
    {
        if (collider == null || collider.isTrigger) return false;
        UnclimbableSurface surface = collider.GetComponentInParent<UnclimbableSurface>();
        return surface != null && surface.Restricts(normal);
    }

    public void ObserveContact(Collider collider, Vector3 normal, Vector3 point)
    {
        if (!IsRestrictedSurface(collider, normal)) return;
        contact = collider;
        contactNormal = normal;
        contactPoint = point;
        contactFrame = Time.frameCount;
    }

    public void Reset()
    {
        Sliding = false;
        contact = null;
        contactFrame = -1;
        slideSpeed = 0f;
    }

    /// <summary>
    /// Returns the horizontal move for this frame: unchanged off restricted ground; on it, input
    /// into the surface is dropped and a glide away from it is added, easing up to SlideSpeed.
    /// </summary>
    public Vector3 Update(CharacterController controller, Vector3 move, float deltaTime)
    {
        Collider surface = null;
        Vector3 normal = Vector3.up;
        // A reported contact counts as standing on it only when it touches the lower hemisphere.
        if (BlocksJump && contactPoint.y <= controller.bounds.min.y + controller.radius)
        {
            surface = contact;
            normal = contactNormal;
        }
        else if (TrySupport(controller, out RaycastHit support) && IsRestrictedSurface(support.collider, support.normal))
        {
            surface = support.collider;
            normal = support.normal;
        }

        Vector3 away = new Vector3(normal.x, 0f, normal.z);
        // A flat restricted top pushes the player off towards the side they stand on.
        if (surface != null && away.sqrMagnitude < 0.0001f)
            away = Vector3.ProjectOnPlane(controller.transform.position - surface.bounds.center, Vector3.up);
        Sliding = surface != null && away.sqrMagnitude >= 0.0001f;
        if (!Sliding)
        {
            slideSpeed = 0f;
            return move;
        }
        away.Normalize();
        float into = Vector3.Dot(move, -away);
        if (into > 0f) move += away * into;
        slideSpeed = Mathf.MoveTowards(slideSpeed, SlideSpeed, SlideAcceleration * deltaTime);
        return move + away * slideSpeed;
    }

    /// <summary>True when a restricted solid collider overlaps the controller's capsule.</summary>
    public bool TouchesRestrictedSurface(CharacterController controller)
    {
        Vector3 center = controller.bounds.center;
        float reach = Mathf.Max(0f, controller.height * 0.5f - controller.radius);
        int count = Physics.OverlapCapsuleNonAlloc(center + Vector3.down * reach, center + Vector3.up * reach,
            controller.radius + controller.skinWidth, overlaps, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider other = overlaps[i];
            if (other == controller || other.transform.IsChildOf(controller.transform)) continue;
            Vector3 normal = center - other.ClosestPoint(center);
            if (IsRestrictedSurface(other, normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up)) return true;
        }
        return false;
    }

    /// <summary>The nearest solid ground straight below the controller, within 0.3 of its feet.</summary>
    public bool TrySupport(CharacterController controller, out RaycastHit support)
    {
        support = default;
        Vector3 center = controller.bounds.center;
        int count = Physics.RaycastNonAlloc(center, Vector3.down, hits, controller.bounds.extents.y + 0.3f,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        bool found = false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider == controller || hit.collider.transform.IsChildOf(controller.transform)) continue;
            if (found && hit.distance >= support.distance) continue;
            support = hit;
            found = true;
        }
        return found;
    }
}
