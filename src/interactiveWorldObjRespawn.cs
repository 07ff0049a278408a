/*
 * Returns a disabled world object to its starting pose after a delay. The static instance, set by
 * the latest Awake, runs the wait as a coroutine on itself, so the wait keeps running while the
 * object is inactive.
 */
using System.Collections;
using UnityEngine;

public class interactiveWorldObjRespawn : MonoBehaviour
{
    public static interactiveWorldObjRespawn Instance;

    public GameObject selectFlatPanel;

    private void Awake()
    {
        Instance = this;
    }

    public void RespawnObject(WorldObjRespawn obj, float delay)
    {
        StartCoroutine(RespawnCoroutine(obj, delay));
    }

    private IEnumerator RespawnCoroutine(WorldObjRespawn obj, float delay)
    {
        yield return new WaitForSeconds(delay);

        // The object may have been destroyed during the wait, and Unity's null check catches that.
        if (obj == null) yield break;

        // Reset transform
        obj.transform.position = obj.GetOriginalPosition();
        obj.transform.rotation = obj.GetOriginalRotation();

        // Reset rigidbody
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Velocities are zeroed before sleeping, so the body restarts at rest.
            rb.Sleep(); // makes it “calm” and less likely to float weird
        }

        // Finally bring it back
        obj.gameObject.SetActive(true);
    }
}
