using UnityEngine;

/// <summary>
/// Moves a carried storage box toward its pose in front of the camera without pushing it into
/// walls or props: the box's own collider shape is tested along the way, and the box stops at the
/// farthest free point before the first thing in its path.
/// </summary>
public static class CardStorageCarryCollision
{
    const int Steps = 8;

    public static void Move(BoxCollider box, Vector3 position, Quaternion rotation, Transform player)
    {
        Transform held = box.transform;
        Vector3 fromPosition = held.position;
        Quaternion fromRotation = held.rotation;
        // A box that already starts inside something is let through, so it can never stick.
        if (!Free(box, fromPosition, fromRotation, player))
        {
            held.SetPositionAndRotation(position, rotation);
            return;
        }
        // Walks the path in Steps samples, so a thin wall between the box and its target still
        // stops it, then halves the gap before the first blocked sample Steps times.
        float free = 0f, blocked = -1f;
        for (int i = 1; i <= Steps; i++)
        {
            float share = i / (float)Steps;
            if (!Free(box, Vector3.Lerp(fromPosition, position, share), Quaternion.Slerp(fromRotation, rotation, share), player)) { blocked = share; break; }
            free = share;
        }
        if (blocked >= 0f)
            for (int i = 0; i < Steps; i++)
            {
                float middle = (free + blocked) * .5f;
                if (Free(box, Vector3.Lerp(fromPosition, position, middle), Quaternion.Slerp(fromRotation, rotation, middle), player)) free = middle;
                else blocked = middle;
            }
        held.SetPositionAndRotation(Vector3.Lerp(fromPosition, position, free), Quaternion.Slerp(fromRotation, rotation, free));
    }

    /// <summary>True when nothing solid but the box itself and the player overlaps the box at that pose.</summary>
    static bool Free(BoxCollider box, Vector3 position, Quaternion rotation, Transform player)
    {
        Transform held = box.transform;
        Vector3 scale = held.lossyScale;
        Vector3 center = position + rotation * Vector3.Scale(box.center, scale);
        Vector3 halfExtents = Vector3.Scale(box.size, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z))) * .5f;
        foreach (Collider hit in Physics.OverlapBox(center, halfExtents, rotation, ~0, QueryTriggerInteraction.Ignore))
            if (!hit.transform.IsChildOf(held) && (player == null || !hit.transform.IsChildOf(player))) return false;
        return true;
    }
}
