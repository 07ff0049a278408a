using System.Collections;
using UnityEngine;

public class TNTDestroyItemsLogic : MonoBehaviour
{
    //VFX
    public GameObject closeSmoke;
    public GameObject closeSpark;
    public GameObject closeRockExplode;

    /// <summary>
    /// Every collider that enters starts its own delayed blast, so several contacts start several
    /// coroutines.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        if (!other.isTrigger || other.isTrigger)
        {
            Debug.Log("Trigger entered by non-trigger collider: " + other.name);

            // Start coroutine to delay execution
            StartCoroutine(destroyObjectsCheck(other));
        }
    }

    /// <summary>
    /// The collider is held across the three-second wait, so the blast acts on whatever it touched
    /// when it entered.
    /// </summary>
    private IEnumerator destroyObjectsCheck(Collider other)
    {
        yield return new WaitForSeconds(3.0f); // Wait for the specified delay

        // Check the collided object's tag.
        if (other == null || (!other.CompareTag("Floor") && !other.CompareTag("Player") && !other.CompareTag("NONExplode")))
        {
            // Tagged floor, player and NONExplode objects end the coroutine with no sound, no
            // effects and no destruction.
            CardenSfx.Play(30, transform.position);
            // Spawn VFX at the explosive's position
            GameObject exploder = Instantiate(closeRockExplode, gameObject.transform.position, gameObject.transform.rotation);
            GameObject smoker = Instantiate(closeSmoke, gameObject.transform.position, gameObject.transform.rotation);
            GameObject sparker = Instantiate(closeSpark, gameObject.transform.position, gameObject.transform.rotation);

            // The touched object and the explosive are destroyed together, and the effects are
            // spawned first so they outlive them.
            if (other != null)
            {
                Destroy(other.gameObject);
            }
            Destroy(gameObject);

            // Destroy the VFX after a short duration
            Destroy(exploder, 3.00f);
            Destroy(smoker, 3.00f);
            Destroy(sparker, 3.00f);

        }
    }

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
