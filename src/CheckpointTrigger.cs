using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A tutorial checkpoint: an NPC with a trigger zone. While the player stands in the zone the NPC
/// can be talked to; finishing that conversation releases the checkpoint's barrier for good and
/// runs what the scene wired to it (the boat tutorial's next checkpoint and the voyage).
/// </summary>
public class CheckpointTrigger : MonoBehaviour
{
    public GameObject barrier;
    public string barrierId = TutorialBarrierProgress.BoatExit;
    public bool tutPointActive;
    public UnityEvent onComplete = new UnityEvent();

    void OnTriggerEnter(Collider other)
    {
        if (!other.CompareTag("Player")) return;
        tutPointActive = true;
        if (DialogueManager.Instance != null) DialogueManager.Instance.currentTutorialTrigger = this;
        if (ToolSystem.Instance != null) ToolSystem.Instance.isInsideNPCZone = true;
    }

    void OnTriggerExit(Collider other)
    {
        if (!other.CompareTag("Player")) return;
        Leave();
    }

    void Leave()
    {
        tutPointActive = false;
        if (DialogueManager.Instance != null && DialogueManager.Instance.currentTutorialTrigger == this)
            DialogueManager.Instance.currentTutorialTrigger = null;
        if (ToolSystem.Instance != null) ToolSystem.Instance.isInsideNPCZone = false;
    }

    public void CompleteFromDialogue()
    {
        Leave();
        TutorialBarrierProgress.Release(barrier, barrierId);
        onComplete.Invoke();
    }

    /// <summary>Blocks with the barrier again unless a saved release says it is open.</summary>
    public void RestoreBarrierProgress() => TutorialBarrierProgress.SetBlocked(barrier, barrierId, true);
}
