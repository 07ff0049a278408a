using UnityEngine;

public class WaterBoyancy : MonoBehaviour
{
    private Rigidbody rb;
    public bool isInWater;

    public float buoyancyForce = 10f; // Strength of the upward force
    public float waterDrag = 2f;      // Resistance in water for stability

    // Rotation damping applied while in water
    public float waterAngularDrag = 1f;

    public float swimForce = 5f;
    public float rotationSpeed = 2f;

    void Start()
    {
        rb = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        if (isInWater)
        {
            // 1. APPLY BUOYANCY (Force)
            rb.AddForce(Vector3.up * buoyancyForce, ForceMode.Force);

            // 2. APPLY DRAG (Make Floating/Settling Realistic)
            rb.linearDamping = waterDrag;
            // Water damping is set again every physics step while in water, and is replaced on the
            // first step outside it.
            rb.angularDamping = waterAngularDrag;


            // 3. APPLY SWIMMING/MOVEMENT
            float horizontal = Input.GetAxis("Horizontal");
            float vertical = Input.GetAxis("Vertical");

            Vector3 swimVector = new Vector3(horizontal, 0, vertical);

            // Apply force in the direction the object is facing (Relative Movement)
            rb.AddForce(transform.TransformDirection(swimVector) * swimForce);

            // Align object rotation to movement direction
            if (swimVector.magnitude > 0.1f)
            {
                // The target is taken from the raw input and not the local direction, so steering
                // is in world axes.
                Quaternion targetRotation = Quaternion.LookRotation(swimVector, Vector3.up);
                rb.rotation = Quaternion.Lerp(
                    rb.rotation,
                    targetRotation,
                    Time.fixedDeltaTime * rotationSpeed
                );
            }
        }
        else
        {
            // When out of water, restore normal Rigidbody physics
            rb.linearDamping = 0f;
            // Leaving the water always resets these fixed values, overwriting any damping set on
            // the Rigidbody in the editor.
            rb.angularDamping = 0.05f;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("WaterPoint"))
        {
            isInWater = true;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("WaterPoint"))
        {
            // Touching any WaterPoint trigger and leaving any one sets the flag, so overlapping
            // water volumes can clear it early.
            isInWater = false;
        }
    }
}
