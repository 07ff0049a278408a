/*
 * After this body collides with an object tagged Floor, each frame compares its linear speed to
 * settleVelocityThreshold. Once the speed falls below it, the body becomes kinematic with every
 * axis frozen, and the script disables itself so the check stops.
 */
using UnityEngine;

public class TableDropLock : MonoBehaviour
{

    private Rigidbody rb;

    public bool hasTouchedFloor = false;
    public float settleVelocityThreshold = 0.05f;

    private void Awake()
    {

        rb = GetComponent<Rigidbody>();

    }

    private void OnCollisionEnter(Collision other)
    {

        if (other.gameObject.CompareTag("Floor"))
        {

            hasTouchedFloor = true;

        }

    }

    private void Update()
    {

        if (!hasTouchedFloor)
        {

            return;

        }

        if (rb == null)
        {

            return;

        }

        if (rb.linearVelocity.magnitude < settleVelocityThreshold)
        {

            LockObject();

        }

    }

    private void LockObject()
    {

        rb.isKinematic = true;
        rb.useGravity = false;
        rb.constraints = RigidbodyConstraints.FreezeAll;

        enabled = false;

    }

}
