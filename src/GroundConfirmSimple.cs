using UnityEngine;

public class GroundConfirmSimple : MonoBehaviour
{
    public Transform target; // Assign the specific bug in the Inspector

    void LateUpdate()
    {
        if (target == null) return;

        // Shoot a ray downwards from the bug
        Ray ray = new Ray(target.position + (Vector3.up * 1.0f), Vector3.down);
        RaycastHit hit = default;
        bool found = false;

        // Takes the nearest hit within 1 above to 4 below the target, skipping the target's own
        // colliders; with no hit the quad stays where it was.
        foreach (RaycastHit candidate in Physics.RaycastAll(ray, 5.0f))
            if (!candidate.collider.transform.IsChildOf(target) && (!found || candidate.distance < hit.distance)) { hit = candidate; found = true; }
        if (found)
        {
            // 1. Force the quad to the surface
            transform.position = hit.point;

            // 2. Force the quad pointing straight UP (90 degrees on X)
            transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }
    }
}
