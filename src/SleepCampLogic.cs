/*
 * Tracks one camp at a time through this object's trigger. Entering a trigger tagged "Camp" shows
 * the camp's first child as an outline and its second child for four real-time seconds. Leaving
 * hides both, and two seconds later it spawns smoke, plays a sound and destroys the camp. Both
 * coroutines share the activeCamp, cleanup and child references, and OnDisable cancels them and
 * clears everything.
 */
using UnityEngine;

public class SleepCampLogic : MonoBehaviour
{
    
    public lightingManager lightingManagerScript;
    public GameObject outline;
    public GameObject Camera;
    public GameObject collidingObject;
    public GameObject closeSmoke;

    public bool isColliding = false;
    private GameObject activeCamp;
    private Coroutine cleanup;

    void OnTriggerEnter(Collider other)
    {
        if(other.CompareTag("Camp"))
        {
            // A second camp is ignored while another is still tracked, including while that one's
            // removal is pending.
            if(activeCamp != null && activeCamp != other.gameObject)
                return;

            // Re-entering the same camp cancels its pending removal, so the camp survives.
            StopAllCoroutines();
            cleanup = null;
            activeCamp = other.gameObject;
            outline = other.transform.childCount > 0
                ? other.transform.GetChild(0).gameObject
                : null;
            Camera = other.transform.childCount > 1
                ? other.transform.GetChild(1).gameObject
                : null;
            if(outline != null) outline.SetActive(true);
            if(Camera != null) Camera.SetActive(true);
            collidingObject = activeCamp;
            isColliding = true;
            StartCoroutine(HideCamera(Camera));
        }
    }

    System.Collections.IEnumerator HideCamera(GameObject camera)
    {
        // Realtime waits keep running even when Time.timeScale is zero.
        yield return new WaitForSecondsRealtime(4f);
        if(camera != null) camera.SetActive(false);
    }

    void OnTriggerExit(Collider other)
    {
        // Only the tracked camp triggers removal, and only once while a cleanup is pending.
        if (other.gameObject != activeCamp || cleanup != null)
            return;

        isColliding = false;
        if (outline != null) outline.SetActive(false);
        if (Camera != null) Camera.SetActive(false);
        cleanup = StartCoroutine(RemoveCamp(activeCamp));
    }

    System.Collections.IEnumerator RemoveCamp(GameObject camp)
    {
        yield return new WaitForSecondsRealtime(2f);
        if (camp != null)
        {
            if(closeSmoke != null)
            {
                Instantiate(closeSmoke, camp.transform.position, camp.transform.rotation);
                CardenSfx.PlayPlacementPoof(camp.transform.position);
            }
            Destroy(camp);
        }
        // Resets all tracking so the next camp can be accepted.
        activeCamp = collidingObject = outline = Camera = null;
        cleanup = null;
    }

    void OnDisable()
    {
        StopAllCoroutines();
        cleanup = null;
        if(outline != null) outline.SetActive(false);
        if(Camera != null) Camera.SetActive(false);
        activeCamp = collidingObject = outline = Camera = null;
        isColliding = false;
    }
}
