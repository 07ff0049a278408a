/*
 * Trigger for a tutorial step: the first contact with an object tagged SleepCampTutBase destroys
 * that object, and later contacts are ignored.
 */
using UnityEngine;

public class SleepPointTutorial : MonoBehaviour
{
    private bool hasValidated = false;
    private bool canBeDestroyed = false;
    
    private void Start()
    {
        StartCoroutine(DestroyDelay());
    }
    
    private System.Collections.IEnumerator DestroyDelay()
    {
        yield return new WaitForSeconds(1.0f);
        canBeDestroyed = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (hasValidated) return;

        if (other.CompareTag("SleepCampTutBase"))
        {
            Debug.Log("Correct object hit.");
            hasValidated = true;
            Destroy(other.gameObject);
        }
        else if (canBeDestroyed)
        {
            Destroy(gameObject);
        }
    }
}
