/*
 * Runs Cecil's garden quest (id 70): it decides when to invite the player, from dirt collected or
 * hunger, and queues the invitation through CecilPhaseTwo. Once the meeting is recorded and the
 * phase stage is 3, it counts seeds, planted crops and harvested plants in CardenSave keys under
 * Prefix, capped at six. Configure rebuilds the quest's five requirements, and Sync copies the
 * counters into them.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AI;

public static class CecilGardenQuest
{
    public const int QuestId = 70;
    public const string Prefix = "Cecil.GardenQuest.v1.";
    public const string CallId = "Cecil.PhaseTwo.70";
    public const int Required = 6;
    public const string Opening = "Hey, looks like you're hungry! Berries can do a lot, but meet me over at the garden and we can get some real food growing!";
    public const string BaseLesson = "Let's grow some real food! Gather Dirt with your Shovel and build a garden plot, or use one you've already built. A row or bed has room for several plants; smaller plots work too. Collect at least six seeds in any mix of pepper, mushroom and carrot. Plant all six, keep them watered, and let them grow. Harvest all six mature plants to finish. If a crop dries out, replant it and try again. I've sent the Shovel and Water Can recipes to your field guide if you need them.";

    public static QuestSO Quest => Resources.Load<QuestSO>("CecilPhaseTwo/Quest70");
    public static int Stage => CardenSave.GetInt("Story.Cecil.PhaseTwo.v1.70.Stage");
    /// <summary>
    /// Takes the larger of the saved dirt count and the held card 90, clamped to 0..2.
    /// </summary>
    public static int DirtCollected => Mathf.Clamp(Mathf.Max(CardenSave.GetInt(Prefix + "Dirt"), Quantity(90)), 0, 2);
    public static int Seeds => Mathf.Clamp(CardenSave.GetInt(Prefix + "Seeds"), 0, Required);
    public static int Planted => Mathf.Clamp(CardenSave.GetInt(Prefix + "Planted"), 0, Required);
    public static int Harvested => Mathf.Clamp(CardenSave.GetInt(Prefix + "Harvested"), 0, Required);
    public static bool Complete => QuestManager.HasCompletedQuest(Quest);
    public static bool Requested => CardenSave.GetInt(Prefix + "Requested") != 0;
    public static bool IntroductionReady =>
        TutorialResumeProgress.Phase == 2 && DockUpgradeTerminal.IsReady
        && GuidedIslandProgression.CaptainTransitionSeen
        && CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked") != 0;
    public static bool HungryNow => HungerMeter.Instance != null && HungerMeter.Instance.IsYellowOrLower;
    public static bool InvitationPending => !CecilQuestSkip.IsSkipped(5) && Requested && Stage < 2 && !Complete;
    public static bool LessonActive => Stage == 3 && CecilMeetupQuests.Has("met:70") && !Complete;
    /// <summary>
    /// Required/3 is 2, so two dirt is enough, or no dirt at all while hungry; one dirt while not
    /// hungry gives false.
    /// </summary>
    public static bool ShouldIntroduce(int dirt, bool hungry) => dirt >= Required / 3 || (dirt == 0 && hungry);
    public static bool EligibleCrop(CropType crop) => crop == CropType.Pepper || crop == CropType.Mushroom || crop == CropType.Carrot;
    private static bool IsSeed(CardID card) => card != null && (card.idNumber == 73 || card.idNumber == 74 || card.idNumber == 75);
    private static int Quantity(int id) => CardManager.Instance?.GetCardById(id)?.quantity ?? 0;
    /// <summary>
    /// The three seed counts are summed as a long so large quantities can't overflow, then capped
    /// at six.
    /// </summary>
    private static int SeedInventory => Mathf.Min(Required, (int)Math.Min(Required, (long)Quantity(73) + Quantity(74) + Quantity(75)));
    public static string Lesson => QuestToolPreparation.WithTools(BaseLesson, 49, 59);

    /// <summary>
    /// Dirt is tracked up to two and triggers the invitation; seeds count only while the lesson is
    /// active.
    /// </summary>
    public static void RecordAcquired(CardID card, int amount)
    {
        if (CardenSave.WritesSuspended || card == null || amount <= 0
            || !Application.isPlaying && !CardenSave.IsTest) return;
        if (card.idNumber == 90)
        {
            Set("Dirt", (int)Math.Min(2, (long)CardenSave.GetInt(Prefix + "Dirt") + amount));
            if (DirtCollected >= 2 && !Complete) Request();
        }
        if (LessonActive && IsSeed(card)) { Set("Seeds", (int)Math.Min(Required, (long)Seeds + amount)); Refresh(); }
    }

    public static string Advice => QuestToolPreparation.WithTools(Stage < 3 ? "Come and meet me at the garden. I'll show you how to grow six crops."
        : "Collect six pepper, mushroom or carrot seeds, plant and water them, then harvest all six. Harvested " + Harvested + "/" + Required + ".", 49, 59);

    /// <summary>
    /// Forces the invitation back: a phase stage of 4 or more is reset to 0, the Retired key is
    /// removed, and Requested is set if missing.
    /// </summary>
    public static void EnsureRequiredInvitation()
    {
        if (CecilQuestSkip.IsSkipped(5) || Complete || CardenSave.WritesSuspended) return;
        if (Stage >= 4) SetPhaseStage(0);
        CardenSave.DeleteKey("Story.Cecil.PhaseTwo.v1.70.Retired");
        if (!Requested) Request();
    }
    private static void SetPhaseStage(int value) => CardenSave.SetInt("Story.Cecil.PhaseTwo.v1.70.Stage", value);
    private static void Request() { Set("Requested", 1); }

    public static void Tick(WalkieTalkieManager radio)
    {
        // At Stage 2 the quest is parked until the HQ introduction is ready. The lesson starts
        // once, and the invitation is queued only in tutorial phase 2 after a request.
        if (CecilQuestSkip.IsSkipped(5) || radio == null || CardenSave.WritesSuspended
            || CardManager.Instance == null || DeveloperQuestSequence.Active || Complete) return;
        if (Stage == 2 && !IntroductionReady && !CecilPhaseTwo.IsParked(CecilPhaseTwo.Find(CallId)))
            CecilPhaseTwo.ParkQuest(Quest, true);
        if (LessonActive && CardenSave.GetInt(Prefix + "Started") == 0) BeginLesson();
        if (!Requested && ShouldIntroduce(DirtCollected, HungryNow)) Request();
        if (!Requested || TutorialResumeProgress.Phase != 2) return;
        CecilPhaseTwo.QueueGardenInvitation(radio);
    }

    /// <summary>
    /// Tries up to 24 points: rings at 2, 4 and 6 units around the garden point in 45-degree steps,
    /// each sampled on Cecil's NavMesh within 2 units. It returns the first point with collider
    /// clearance.
    /// </summary>
    public static bool TryMeetingPoint(NPCMoveTest mover, out Vector3 position)
    {
        position = Vector3.zero;
        if (mover == null || mover.GardenPoint == null) return false;
        var agent = mover.GetComponent<NavMeshAgent>();
        if (agent == null) return false;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        foreach (float distance in new[] { 2f, 4f, 6f })
            for (int i = 0; i < 8; i++)
                if (NavMesh.SamplePosition(mover.GardenPoint.position + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * distance,
                    out NavMeshHit hit, 2f, filter) && MapRoutePath.HasColliderClearance(hit.position, hit.position))
                { position = hit.position; return true; }
        return false;
    }

    public static void BeginLesson()
    {
        if (!LessonActive || CardenSave.WritesSuspended) return;
        QuestToolPreparation.GiveMissing(49, 59);
        // Started is set once, and at that moment the seed count is raised to the seeds already
        // held, so earlier seeds count toward six.
        if (CardenSave.GetInt(Prefix + "Started") == 0) { Set("Started", 1); Set("Seeds", Mathf.Max(Seeds, SeedInventory)); }
        CecilPhaseTwo.ReceiveRecipe(CardManager.Instance?.GetCardById(49));
        CecilPhaseTwo.ReceiveRecipe(CardManager.Instance?.GetCardById(59));
        Refresh();
    }

    public static bool RecordPlanted(CropType crop)
    {
        // Returns true only when the crop was counted, for pepper, mushroom or carrot during the
        // lesson.
        if (!LessonActive || CardenSave.WritesSuspended || !EligibleCrop(crop)) return false;
        Set("Planted", Mathf.Min(Required, Planted + 1));
        Refresh();
        return true;
    }

    public static void RecordHarvest(int grownPlants)
    {
        if (!LessonActive || CardenSave.WritesSuspended || grownPlants <= 0) return;
        // Adds the harvested plants, capped at six, and reports the activity to CecilPhaseTwo on
        // each harvest.
        Set("Harvested", (int)Math.Min(Required, (long)Harvested + grownPlants));
        Refresh();
        CecilPhaseTwo.ActivityCompleted(QuestId);
    }
    private static void Refresh() => QuestManager.Instance?.RefreshMeetupQuest(Quest);
    private static void Set(string key, int value)
    {
        if (CardenSave.GetInt(Prefix + key) == value) return;
        CardenSave.SetInt(Prefix + key, value);
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// The name and description are always rewritten. The requirements are rebuilt unless there are
    /// already five ending with garden:harvest; the first two need 1 and the rest need six.
    /// </summary>
    public static void Configure(QuestSO quest)
    {
        if (quest == null) return;
        quest.questName = "Grow your own dinner";
        quest.shortDescription = "Collect six pepper, mushroom or carrot seeds, grow them in garden plots, and harvest all six plants.";
        if (quest.requirements.Count == 5 && quest.requirements[4].itemId == "garden:harvest") return;
        quest.requirements.Clear();
        string[] ids = { "meet", "plot", "seeds", "plant", "harvest" };
        string[] names = { "Meet Cecil at the garden", "Build or use a garden plot", "Collect 6 seeds: pepper, mushroom or carrot", "Plant 6 seeds in garden plots", "Grow and harvest all 6 plants" };
        for (int i = 0; i < ids.Length; i++) quest.requirements.Add(new QuestRequirement {
            itemId = "garden:" + ids[i], requirementName = names[i], requiredAmount = i < 2 ? 1 : Required });
    }

    public static bool Sync(QuestSO quest)
    {
        Configure(quest);
        if (quest == null) return false;
        bool met = CecilMeetupQuests.Has("met:70");
        // The plot step counts once Cecil was met and either a plot was recorded or something was
        // planted.
        int[] values = { met ? 1 : 0, met && (CecilMeetupQuests.Has("plot") || Planted > 0) ? 1 : 0, Seeds, Planted, Harvested };
        bool changed = false;
        for (int i = 0; i < values.Length; i++)
        {
            // A completed quest forces every requirement to full; the return value tells whether
            // any amount changed.
            int value = quest.IsQuestComplete ? quest.requirements[i].requiredAmount : values[i];
            changed |= quest.requirements[i].currentAmount != value;
            quest.requirements[i].currentAmount = value;
        }
        return changed;
    }
}
