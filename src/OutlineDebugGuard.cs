/*
 * On each disable, logs the parent's name and the current call stack as warnings.
 */
using System.Diagnostics;
using UnityEngine;

public class OutlineDebugGuard : MonoBehaviour
{
    void OnDisable()
    {
        UnityEngine.Debug.LogWarning("[OUTLINE HIDDEN] " + transform.parent?.name, this);
        UnityEngine.Debug.LogWarning(new StackTrace().ToString());
    }
}
