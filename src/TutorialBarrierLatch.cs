using UnityEngine;

/// <summary>
/// Keeps a released barrier hidden whenever other code enables it again.
/// </summary>
public sealed class TutorialBarrierLatch : MonoBehaviour
{
    string milestone;
    bool restorePending;

    public void Initialize(string id)
    {
        milestone = id;
        Restore();
    }

    /// <summary>
    /// The engine refuses to deactivate an object inside its own OnEnable, so the restore waits for
    /// LateUpdate. An empty milestone makes it a no-op.
    /// </summary>
    void OnEnable() => restorePending = true;

    void LateUpdate()
    {
        if (!restorePending)
            return;
        restorePending = false;
        Restore();
    }

    void Restore()
    {
        if (!string.IsNullOrEmpty(milestone) && TutorialBarrierProgress.IsReleased(milestone) && gameObject.activeSelf)
            gameObject.SetActive(false);
    }
}
