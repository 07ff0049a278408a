/*
 * Lets a world object be knocked out and respawned at the pose it had when it woke. DestroyBarrel
 * drops the object if it is being carried and plays a short hit effect. It then detaches and frees
 * the rigidbody, asks interactiveWorldObjRespawn to respawn it with a delay of 4, and deactivates
 * it.
 */
using UnityEngine;

public class WorldObjRespawn : MonoBehaviour
{
    public GameObject HitEffect;

    Vector3 originalPosition;
    Quaternion originalRotation;

    private void Awake()
    {
        // The pose is captured at Awake, before play can move the object, and the getters expose
        // it to the respawner.
        originalPosition = transform.position;
        originalRotation = transform.rotation;
    }

    public Vector3 GetOriginalPosition()
    {
        return originalPosition;
    }

    public Quaternion GetOriginalRotation()
    {
        return originalRotation;
    }

    public void DestroyBarrel()
    {
        // An inactive object is treated as already destroyed, so repeated hits cannot request a
        // second respawn.
        if (!gameObject.activeInHierarchy) return;                // already gone
        if (PushPullLogic.Instance && PushPullLogic.Instance.IsHolding(gameObject))
        { PushPullLogic.Instance.ForceDrop(); } // clear carry state
        if (HitEffect != null)
        {
            GameObject helpi = Instantiate(HitEffect, transform.position, Quaternion.identity);
            Destroy(helpi, 2f);
        }

        transform.SetParent(null);

        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.useGravity = true;
            rb.constraints = RigidbodyConstraints.None;

            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        // Request respawn via singleton
        if (interactiveWorldObjRespawn.Instance != null)
        {
            interactiveWorldObjRespawn.Instance.RespawnObject(this, 4f);
        }

        // Deactivation comes last, after the respawn request has been made.
        gameObject.SetActive(false);
    }
}
