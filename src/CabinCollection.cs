/*
 * Accepts tagged carryable items that enter this trigger. It destroys each item, clears
 * PushPullLogic's pickedup flag, and shows the second child for one second as a poof effect.
 */
using System.Collections;
using UnityEngine;

public class CabinCollection : MonoBehaviour
{
    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Pots") || other.CompareTag("BoatItem") || other.CompareTag("CabinItem") || other.CompareTag("PickUp") || other.CompareTag("TrashItem"))
        {
            Destroy(other.gameObject);
            PushPullLogic.Instance.pickedup = false;

            // GetChild(1) is the second child.
            Transform poof = transform.GetChild(1);
            if (poof != null)
            {
                poof.gameObject.SetActive(true);
                StartCoroutine(HidePoofAfterDelay(poof.gameObject, 1f));
            }
            else
            {
                Debug.LogWarning("Child index 2 (poof) not found on TrashCan.");
            }
        }
    }

    /// <summary>
    /// Hides the effect after the delay; each accepted item starts its own timer.
    /// </summary>
    IEnumerator HidePoofAfterDelay(GameObject poofObject, float delay)
    {
        yield return new WaitForSeconds(delay);
        poofObject.SetActive(false);
    }
}
