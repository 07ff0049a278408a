using UnityEngine;

/// <summary>
/// Turns this object about the vertical axis only, to face the object named "Player".
/// </summary>
public class faceCamera2 : MonoBehaviour
{
    public GameObject target;  // The specific object to face (called 'target')
    private void Start()
    {
        // Find the target object by name 'Player' in the scene
        target = GameObject.Find("Player");  // Use GameObject.Find to find by name

        // If the object is not found, log a warning and do not proceed
        if (target == null)
        {
            Debug.LogWarning("No game object with the name 'Player' found.");
        }
    }

    private void Update()
    {
        // Stays still when no Player was found at Start; a later spawn is not picked up.
        if (target != null)
        {
            // Get the direction from the UI element to the target
            Vector3 directionToTarget = target.transform.position - transform.position;

            // Zero out the Y component to keep the UI facing flat (only on the ground plane)
            directionToTarget.y = 0;

            // Calculate the rotation to face the target
            Quaternion lookRotation = Quaternion.LookRotation(directionToTarget);

            // Apply the rotation to make the UI object look at the target
            transform.rotation = lookRotation;
        }
    }

}
