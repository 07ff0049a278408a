using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A water volume registers itself while enabled, and RefreshPlayer checks the player against every
/// registered one.
/// </summary>
public class Swimming : MonoBehaviour
{
    static readonly HashSet<Swimming> Waters = new HashSet<Swimming>();
    // Reused buffer for the downward shore sweep.
    static readonly RaycastHit[] ShoreHits = new RaycastHit[16];

    Collider[] volumes;
    MeshFilter surfaceMesh;

    void OnEnable()
    {
        volumes = GetComponents<Collider>();
        surfaceMesh = transform.parent != null ? transform.parent.GetComponent<MeshFilter>() : null;
        // Only a flat parent mesh counts as a projected waterline; taller meshes are ignored.
        if (surfaceMesh != null && (surfaceMesh.sharedMesh == null || surfaceMesh.sharedMesh.bounds.size.y > 0.1f))
            surfaceMesh = null;
        Waters.Add(this);
    }

    void OnDisable()
    {
        Waters.Remove(this);
    }

    /// <summary>
    /// With no flat surface mesh, every x/z counts as inside.
    /// </summary>
    bool ContainsSurfacePoint(Vector3 position)
    {
        if (surfaceMesh == null || surfaceMesh.sharedMesh == null)
            return true;
        Vector3 surface = surfaceMesh.transform.InverseTransformPoint(new Vector3(position.x, transform.position.y, position.z));
        Bounds bounds = surfaceMesh.sharedMesh.bounds;
        return surface.x >= bounds.min.x && surface.x <= bounds.max.x
            && surface.z >= bounds.min.z && surface.z <= bounds.max.z;
    }

    /// <summary>
    /// The highest matching water surface wins. During an exit the stored surface is kept, and
    /// standing on walkable ground no deeper than 0.4 below the surface ends swimming.
    /// </summary>
    public static void RefreshPlayer(playerMovement player)
    {
        if (player == null)
            return;
        const float maximumSurfaceClimb = 0.4f;
        float surfaceY = float.NegativeInfinity;
        Vector3 position = player.transform.position;
        CharacterController controller = player.GetComponent<CharacterController>();
        float feetY = controller != null && controller.enabled ? controller.bounds.min.y : position.y;
        foreach (Swimming body in Waters)
        {
            if (body == null || !body.isActiveAndEnabled || body.volumes == null)
                continue;
            float itemSurfaceY = body.transform.position.y;
            // A player not yet in the water only enters when the feet are not clearly above the surface.
            if (!body.ContainsSurfacePoint(position) || (!player.isInWater && feetY > itemSurfaceY + 0.15f))
                continue;
            foreach (Collider volume in body.volumes)
            {
                if (volume == null || !volume.enabled || !volume.isTrigger)
                    continue;
                Bounds bounds = volume.bounds;
                if (position.x < bounds.min.x || position.x > bounds.max.x || position.z < bounds.min.z || position.z > bounds.max.z)
                    continue;
                Vector3 columnPoint = new Vector3(position.x, bounds.center.y, position.z);
                // The column's x/z can fall off a curved basin while still passing through its trigger bounds.
                if ((volume.ClosestPoint(columnPoint) - columnPoint).sqrMagnitude > 0.0001f)
                    continue;
                surfaceY = Mathf.Max(surfaceY, itemSurfaceY);
            }
        }
        bool water = !float.IsNegativeInfinity(surfaceY);
        if (player.IsExitingWater)
        {
            water = true;
            surfaceY = player.waterSurfaceY;
        }
        else if (water && controller != null && controller.isGrounded)
        {
            // Swimming ends where walkable ground lies close below the waterline or above it.
            // Sweeping from just above the feet finds the surface the player stands on.
            int hitCount = Physics.RaycastNonAlloc(
                new Vector3(position.x, feetY + 0.3f, position.z), Vector3.down, ShoreHits, 0.6f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int shore = 0; shore < hitCount; shore++)
            {
                RaycastHit hit = ShoreHits[shore];
                // The sweep hits the controller's own capsule too, so only foreign surfaces count.
                if (hit.collider != controller && !hit.collider.transform.IsChildOf(player.transform) &&
                    hit.point.y >= surfaceY - maximumSurfaceClimb && Vector3.Angle(hit.normal, Vector3.up) <= controller.slopeLimit)
                {
                    water = false;
                    break;
                }
            }
        }
        if (water && !player.isInWater)
            soundManager.Instance?.NotifyPlayerTouchedWater();
        // The exit sound plays only while at least one water volume is registered.
        if (!water && player.isInWater && Waters.Count > 0)
        {
            CardenQueuedSfx.Play("WaterExit");
        }
        player.isInWater = water;
        player.waterSurfaceY = water ? surfaceY : 0f;
    }
}
