/*
 * Gives a Rigidbody a limited number of jumps between floor contacts. Touching a "Floor"-tagged
 * collider refills jumpsRemaining to maxJumpCount, and each OnJump call spends one on a fixed
 * upward impulse of 10.
 */
using UnityEngine;

public class Jump : MonoBehaviour
{
    Rigidbody rb;
    public bool grounded;
    public float jumpHeight = 10f;
    public int maxJumpCount = 2;
    /// <summary>
    /// Starts at zero unless set in the Inspector, so no jump works before the first floor contact.
    /// </summary>
    public int jumpsRemaining;

    void Start()
    {
        rb = gameObject.GetComponent<Rigidbody>();
    }

    void OnJump()
    {
        // With maxJumpCount 2, two airborne calls succeed and a third does nothing until the floor
        // is touched again.
        if (jumpsRemaining > 0) {
            rb.AddForce(Vector3.up * 10f, ForceMode.Impulse);
            jumpsRemaining--;
            Debug.Log("Hello World Jump");
        }

    }

    public void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.tag == "Floor")
        {
            grounded = true;
            jumpsRemaining = maxJumpCount;
        }
    }

    public void OnCollisionExit(Collision collision)
    {
        if (collision.gameObject.tag == "Floor")
        {
            grounded = false;
        }
    }

}
