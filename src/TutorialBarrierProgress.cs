/*
 * Keeps tutorial barriers open once released, using one saved integer flag per barrier id. Bind
 * attaches a TutorialBarrierLatch that hides the barrier once its flag is set. Release sets the
 * flag, requests a checkpoint on the first release and hides the barrier. SetBlocked shows a
 * barrier only while its id is unreleased. RestoreMilestones, run after a load, binds the known
 * barriers and releases those whose condition is met by the resume phase, Cecil's dialogue act,
 * his quest index or the packing state.
 */
using UnityEngine;

public static class TutorialBarrierProgress
{
    public const string Mushroom = "Tutorial.BarrierReleased.v1.MushroomWall";
    public const string Berry = "Tutorial.BarrierReleased.v1.BerryWall";
    public const string Cabin = "Tutorial.BarrierReleased.v1.CabinLock";
    public const string BoatExit = "Tutorial.BarrierReleased.v1.BoatExit";
    public const string Camp = "Tutorial.BarrierReleased.v1.CampBoundary";

    public static bool IsReleased(string id) => CardenSave.GetInt(id) != 0;

    public static void Bind(GameObject barrier, string id)
    {
        if (barrier == null) return;
        var latch = barrier.GetComponent<TutorialBarrierLatch>();
        if (latch == null) latch = barrier.AddComponent<TutorialBarrierLatch>();
        latch.Initialize(id);
    }

    public static void Release(GameObject barrier, string id)
    {
        // Only the first release writes the flag and requests a checkpoint; later calls just hide
        // the barrier.
        if (!IsReleased(id))
        {
            CardenSave.SetInt(id, 1);
            CardenSave.RequestCheckpoint();
        }
        Bind(barrier, id);
        if (barrier != null && barrier.activeSelf) barrier.SetActive(false);
    }

    public static void SetBlocked(GameObject barrier, string id, bool blocked)
    {
        Bind(barrier, id);
        // A released id keeps the barrier hidden even when blocked is true.
        if (barrier != null) barrier.SetActive(blocked && !IsReleased(id));
    }

    public static void RestoreMilestones(DialogueManager dialogue)
    {
        var tutorial = TutorialDialogueManager.Instance;
        // Phase 2 releases all three dialogue barriers, and any phase above 0 releases the cabin
        // lock.
        int phase = TutorialResumeProgress.Phase;
        var cecil = tutorial != null ? tutorial.NPCCecil : null;
        var quest = cecil != null ? cecil.GetComponent<QuestGiver>() : null;
        if (quest != null) quest.RestoreProgress();
        int cecilAct = 0;
        // If Cecil has no entry, TryGetValue leaves cecilAct at 0.
        if (tutorial != null && dialogue != null && tutorial.CecilDialogueData != null)
            dialogue.npcStoryProgress.TryGetValue(tutorial.CecilDialogueData, out cecilAct);

        if (dialogue != null)
        {
            Bind(dialogue.tutorialBlock1, Mushroom);
            Bind(dialogue.tutorialBlock2, Berry);
            Bind(dialogue.playerBaseCampBlocker, Camp);
            // && binds tighter than ||, so each wall opens on any one condition: the mushroom wall
            // at act 2 or quest index 1, and the berry wall at act 4 or quest index 2.
            if (phase == 2 || cecilAct >= 2 || quest != null && quest.currentQuestIndex >= 1) Release(dialogue.tutorialBlock1, Mushroom);
            if (phase == 2 || cecilAct >= 4 || quest != null && quest.currentQuestIndex >= 2) Release(dialogue.tutorialBlock2, Berry);
            if (phase == 2 || tutorial != null && WidgetUnlockProgress.FullyUnpacked(tutorial.CecilDialogueData)) Release(dialogue.playerBaseCampBlocker, Camp);
        }

        // Past Cecil's first quest carrying stays open, as his first quest's check opened it before a
        // load blocked it again.
        if (RaycastShowAlert.Instance != null && (phase == 2 || quest != null && quest.currentQuestIndex >= 1))
            RaycastShowAlert.Instance.blockCabinPackItems = false;

        if (tutorial != null)
        {
            Bind(tutorial.cabinLock, Cabin);
            if (phase > 0 || ToolSystem.Instance != null && ToolSystem.Instance.AreBoatItemsPacked) Release(tutorial.cabinLock, Cabin);
        }
    }
}
