/*
 * When this object enters a trigger tagged TrashCan while the collector reports that something is
 * held, it plays confetti and raises a "cleanup" world event. Two seconds later it clears the
 * collector's held state and destroys itself.
 */
using UnityEngine;
using System.Collections;

public class TrashableItem : MonoBehaviour
{
    public trashCollecting trashCollectingScript;
    private bool isTrashed;

    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("TrashCan") && !isTrashed)
        {
            if (trashCollectingScript != null)
            {
                // This checks the collector's general holding flag, not which object it holds.
                if (trashCollectingScript.isHoldingTrash)
                {
                    // The flag is set before the delayed destroy so that re-entering the trigger
                    // during the two-second wait cannot fire the event again.
                    isTrashed = true;
                    trashCollectingScript.callConfetti();
                    CardenEarningEvents.WorldCompleted("cleanup", transform);
                    StartCoroutine(destroyDelay());
                }
                else
                {
                    Debug.Log("Trash hit trash can but not holding trash — no achievement triggered.");
                }
            }
            else
            {
                Debug.LogError("trashCollectingScript is null — assign it in the Inspector or dynamically via FindObjectOfType.");
            }
        }
    }

    IEnumerator destroyDelay()
    {
        yield return new WaitForSeconds(2.0f);

        if (trashCollectingScript != null)
        {
            // Clears the collector's references before this object is destroyed.
            trashCollectingScript.exitTrash();
        }

        Destroy(gameObject);

    }


}
