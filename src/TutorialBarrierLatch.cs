using UnityEngine;

/// <summary>
/// Keeps a released barrier hidden whenever other code enables it again.
/// </summary>
public sealed class TutorialBarrierLatch : MonoBehaviour
{
    string milestone;

    public void Initialize(string id)
    {
        milestone = id;
        Restore();
    }

    /// <summary>
    /// OnEnable runs before Initialize on a new latch. An empty milestone makes this a no-op.
    /// </summary>
    void OnEnable() => Restore();

    void Restore()
    {
        if (!string.IsNullOrEmpty(milestone) && TutorialBarrierProgress.IsReleased(milestone) && gameObject.activeSelf)
            gameObject.SetActive(false);
    }
}
