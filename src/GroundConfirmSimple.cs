using UnityEngine;

public class GroundConfirmSimple : MonoBehaviour
{
    public Transform target; // Assign the specific bug in the Inspector

    void LateUpdate()
    {
        if (target == null) return;

        // Shoot a ray downwards from the bug
        Ray ray = new Ray(target.position + (Vector3.up * 1.0f), Vector3.down);
        RaycastHit hit;

        // Hits anything within 1 above to 4 below the target, the target's own colliders included;
        // with no hit the quad stays where it was.
        if (Physics.Raycast(ray, out hit, 5.0f))
        {
            // 1. Force the quad to the surface
            transform.position = hit.point;

            // 2. Force the quad pointing straight UP (90 degrees on X)
            transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }
    }
}
