using UnityEngine;

/// <summary>
/// Tutorial only: Cecil waits on the start beach and greets the player once they are ashore and
/// close by, which opens the first conversation.
/// </summary>
public sealed class CecilBeachGreeting
{
    const float GreetingDistance = 9f;
    readonly NPCMoveTest mover;
    readonly NPCSharedLogic npc;
    float nextCheck;
    bool greeted;

    public CecilBeachGreeting(NPCMoveTest mover)
    {
        this.mover = mover;
        npc = mover.GetComponent<NPCSharedLogic>();
    }

    public void Tick()
    {
        if (greeted || Time.time < nextCheck) return;
        nextCheck = Time.time + 0.15f;
        var tutorial = TutorialDialogueManager.Instance; var dialogue = DialogueManager.Instance;
        var player = playerMovement.Instance; var tools = ToolSystem.Instance;
        if (npc == null || npc.dialogueData == null || tutorial == null || tutorial.NPCCecil != mover.transform ||
            dialogue == null || player == null || tools == null || mover.StartBeachPoint == null) return;
        // Once Cecil has been met (or the tutorial is over) the beach greeting is spent.
        dialogue.npcStoryProgress.TryGetValue(npc.dialogueData, out int progress);
        if (progress != 0 || TutorialResumeProgress.Phase == 2) { greeted = true; return; }
        // Still aboard: the greeting waits until the player stands on the beach.
        if (NPCBoatTest.Instance != null && player.transform.IsChildOf(NPCBoatTest.Instance.transform)) return;
        if (Vector3.Distance(mover.transform.position, mover.StartBeachPoint.position) > 8f ||
            Vector3.Distance(mover.transform.position, player.transform.position) > GreetingDistance) return;
        greeted = tools.TryStartTutorialGreeting(npc);
    }
}
