/*
 * Adds extra downward acceleration each physics step to a gravity-using, non-kinematic Rigidbody,
 * so it falls gravityMultiplier times as fast.
 */
using UnityEngine;

public class HeavyLogic : MonoBehaviour
{
	public float gravityMultiplier = 3f;
	private Rigidbody rb;

	void Start() 
	{ 
		rb = GetComponent<Rigidbody>(); 
	}

	void FixedUpdate()
	{
		if (rb != null && rb.useGravity && !rb.isKinematic)
		{
			rb.AddForce(Physics.gravity * (gravityMultiplier - 1), ForceMode.Acceleration);
		} 
	}
}
