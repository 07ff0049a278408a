/*
 * Destroys items with any of five tags when they enter this trigger, clears the pickedup flag on
 * PushPullLogic.Instance, and shows the second child for one second as a puff.
 */
using System.Collections;
using UnityEngine;

public class TutorialCabinLogic : MonoBehaviour
{
    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("CabinItem") || other.CompareTag("BoatItem") || other.CompareTag("PickUp") || other.CompareTag("TrashItem") || other.CompareTag("Pots"))
        {
            Destroy(other.gameObject);
            PushPullLogic.Instance.pickedup = false;

            // Activate the second child (the poof)
            Transform poof = transform.GetChild(1);
            if (poof != null)
            {
                poof.gameObject.SetActive(true);
                // Each item starts its own one-second timer for the same puff object.
                StartCoroutine(HidePoofAfterDelay(poof.gameObject, 1f));
            }
            else
            {
                Debug.LogWarning("Child index 2 (poof) not found on TrashCan.");
            }
            
        }
    }

    IEnumerator HidePoofAfterDelay(GameObject poofObject, float delay)
    {
        // WaitForSeconds uses scaled time, so a paused game delays hiding the puff.
        yield return new WaitForSeconds(delay);
        poofObject.SetActive(false);
    }
}
