/*
 * Logs this object's name each time it is enabled or disabled, linking the log entry to the
 * object.
 */
using UnityEngine;

public class DebugActiveState : MonoBehaviour
{
    private void OnEnable()
    {
        Debug.Log(gameObject.name + " ENABLED", gameObject);
    }

    private void OnDisable()
    {
        Debug.Log(gameObject.name + " DISABLED", gameObject);
    }
}
