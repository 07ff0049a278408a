using UnityEngine;

/// <summary>
/// A clay pot that shatters where it lands: always after a throw or a weapon hit, and after a drop
/// only when it falls at least breakHeight below where it was let go. It then respawns like any
/// WorldObjRespawn object.
/// </summary>
public class BreakOnDrop : MonoBehaviour
{
    public float breakHeight = 1.5f;

    bool armed, thrown;
    Vector3 releasePosition;

    public void MarkAsThrown(Vector3 position) => Arm(position, true);
    public void MarkAsDropped(Vector3 position) => Arm(position, false);

    void Arm(Vector3 position, bool wasThrown)
    {
        armed = true;
        thrown = wasThrown;
        releasePosition = position;
    }

    void OnCollisionEnter(Collision collision)
    {
        if (!armed) return;
        // The first landing decides: a short drop disarms the pot without breaking it.
        armed = false;
        if (!thrown && releasePosition.y - transform.position.y < breakHeight) return;
        WorldObjRespawn respawn = GetComponent<WorldObjRespawn>();
        if (respawn != null) respawn.DestroyBarrel();
        else Destroy(gameObject);
    }

    // A pot removed before landing (e.g. respawned) comes back unarmed.
    void OnDisable() => armed = false;
}
