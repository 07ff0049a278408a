using System;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Net lesson: meet Cecil by the vined gate behind the farm, then catch three different bug types
/// with a Net. The stage is shared with the phase-two quest 88 key; the quest only shows it.
/// </summary>
public static class CecilBugLesson
{
    public const int QuestId = 88;
    public const int Required = 3;
    public const string Prefix = "Cecil.BugLesson.v1.";

    public static QuestSO Quest => Resources.Load<QuestSO>("CecilPhaseTwo/Quest88");
    public static int Stage => CardenSave.GetInt("Story.Cecil.PhaseTwo.v1.88.Stage");
    public static bool Complete => QuestManager.HasCompletedQuest(Quest);
    public static bool LessonActive => Stage == 3 && CecilMeetupQuests.Has("met:88") && !Complete;
    /// <summary>The bug types caught during the lesson, saved as a comma list of type names.</summary>
    static string[] Types => CardenSave.GetString(Prefix + "Types", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
    public static int Count => Mathf.Min(Required, Types.Length);

    public static string Advice => QuestToolPreparation.WithTools(Stage < 3
        ? "Come and meet me by the vined gate behind the farm. I'll show you how to use a Net."
        : "Catch three different bug types with your Net; three of the same type won't count. Found " + Count + "/" + Required + ".", QuestId);

    /// <summary>Counts a caught bug once per type while the lesson runs.</summary>
    public static void RecordCaught(BugData bug)
    {
        if (bug == null || !LessonActive || CardenSave.WritesSuspended) return;
        string type = bug.bugType.ToString();
        if (Array.IndexOf(Types, type) >= 0) return;
        CardenSave.SetString(Prefix + "Types", string.Join(",", Types) + (Types.Length > 0 ? "," : "") + type);
        CardenSave.RequestCheckpoint();
        Refresh();
        if (Count >= Required) CecilPhaseTwo.ActivityCompleted(QuestId);
    }

    /// <summary>
    /// Saves from before the net lesson became a meetup reached stage 3 without a recorded meeting;
    /// their meeting counts as held so the lesson carries on.
    /// </summary>
    public static void RestoreOlderInvitation()
    {
        if (Stage == 3 && !Complete && !CecilMeetupQuests.Has("met:88")) CecilMeetupQuests.Record("met:88");
    }

    public static void Tick()
    {
        if (!LessonActive || CardenSave.WritesSuspended) return;
        if (CardenSave.GetInt(Prefix + "Started") == 0)
        {
            CardenSave.SetInt(Prefix + "Started", 1);
            QuestToolPreparation.GiveMissing(QuestId);
            CardenSave.RequestCheckpoint();
        }
        Refresh();
        if (Count >= Required) CecilPhaseTwo.ActivityCompleted(QuestId);
    }

    private static void Refresh() => QuestManager.Instance?.RefreshMeetupQuest(Quest);

    /// <summary>Finds a reachable spot with clearance near the vined gate, in rings of 2, 4 and 6 units.</summary>
    public static bool TryMeetingPoint(out Vector3 position)
    {
        position = Vector3.zero;
        NavMeshAgent agent = TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NavMeshAgent>();
        GateInteract gate = Array.Find(UnityEngine.Object.FindObjectsByType<GateInteract>(FindObjectsSortMode.None),
            g => g.GetComponentInChildren<VineAxeCuttable>(true) != null);
        if (agent == null || gate == null) return false;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        foreach (float distance in new[] { 2f, 4f, 6f })
            for (int i = 0; i < 8; i++)
                if (NavMesh.SamplePosition(gate.transform.position + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * distance,
                    out NavMeshHit hit, 2f, filter) && MapRoutePath.HasColliderClearance(hit.position, hit.position))
                { position = hit.position; return true; }
        return false;
    }

    public static void Configure(QuestSO quest)
    {
        if (quest == null) return;
        quest.questName = "Little Island Neighbours";
        quest.shortDescription = CecilMeetupQuests.Opening(QuestId);
        // Already configured requirements are kept, which keeps their current amounts.
        if (quest.requirements.Count == 3 && quest.requirements[2].itemId == "bugs:types") return;
        quest.requirements.Clear();
        quest.requirements.Add(new QuestRequirement { itemId = "bugs:meet", requirementName = "Meet Cecil by the vined gate", requiredAmount = 1 });
        quest.requirements.Add(new QuestRequirement { itemId = "bugs:net", requirementName = "Bring a Net", requiredAmount = 1 });
        quest.requirements.Add(new QuestRequirement { itemId = "bugs:types", requirementName = "Catch 3 different bug types", requiredAmount = Required });
    }

    public static bool Sync(QuestSO quest)
    {
        Configure(quest);
        if (quest == null) return false;
        bool met = CecilMeetupQuests.Has("met:88");
        int[] values = { met ? 1 : 0, met || QuestToolPreparation.Available(QuestId) ? 1 : 0, Count };
        bool changed = false;
        for (int i = 0; i < values.Length; i++)
        {
            int value = quest.IsQuestComplete ? quest.requirements[i].requiredAmount : values[i];
            changed |= quest.requirements[i].currentAmount != value;
            quest.requirements[i].currentAmount = value;
        }
        return changed;
    }
}
