/*
 * Splits selected quests into display stages, so the quest UI shows only the current step's title,
 * summary and requirements. A quest is staged only while it is unfinished and not a delivery
 * quest, and only if it is one of three scripted quests or has more than four requirements. The
 * scripted quests choose their stage from static progress values: catches and stage, planted
 * count, meetup flags, and a photo mask. Every other staged quest is cut into groups of three,
 * starting from the group that holds its first unfinished requirement. Description joins Summary,
 * VisibleRequirements, RequirementName and Current into one text block, and like Summary it
 * returns null for unstaged quests.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static QuestIntroductions;

// Display-only stages for multi-step or long quests.
public static class QuestStagePresentation
{
    private static bool Outing(QuestSO quest) =>
        quest != null && quest == CecilEveningOuting.Quest;
    private static bool Garden(QuestSO quest) =>
        quest != null && quest == CecilGardenQuest.Quest;
    private static bool Survey(QuestSO quest) =>
        quest != null && quest == BridgeSurveyQuest.Quest;

    /// <summary>
    /// Completed and delivery quests are never staged, even when they are a scripted quest, so they
    /// fall back to the plain name and the full list.
    /// </summary>
    private static bool Staged(QuestSO quest)
    {
        return quest != null && !quest.deliveryQuest && !quest.IsQuestComplete &&
            (Outing(quest) || Garden(quest) || Survey(quest) || quest.requirements.Count > 4);
    }

    public static IEnumerable<QuestRequirement> VisibleRequirements(QuestSO quest)
    {
        if (quest == null) return Enumerable.Empty<QuestRequirement>();
        // Unstaged quests show their whole requirement list unchanged.
        if (!Staged(quest)) return quest.requirements;
        if (Outing(quest))
        {
            // The outing shows indexes 0-1 until two fish are caught, index 2 while stage is below
            // 3, index 3 at stage 3, and then indexes 4-5.
            if (CecilEveningOuting.Catches < 2)
                return quest.requirements.Take(2);
            if (CecilEveningOuting.Stage < 3)
                return quest.requirements.Skip(2).Take(1);
            if (CecilEveningOuting.Stage < 4)
                return quest.requirements.Skip(3).Take(1);
            return quest.requirements.Skip(4).Take(2);
        }
        if (Garden(quest))
        {
            // The garden shows index 0 until the met:70 flag is set, indexes 1-3 while fewer than
            // six seeds are planted, and then index 4.
            if (!CecilMeetupQuests.Has("met:70"))
                return quest.requirements.Take(1);
            if (CecilGardenQuest.Planted < 6)
                return quest.requirements.Skip(1).Take(3);
            return quest.requirements.Skip(4).Take(1);
        }
        if (Survey(quest))
        {
            // Before the photos are ready every requirement except the turn-in shows; after that,
            // only the turn-in shows.
            if (!CecilBridgePhotosReady())
                return quest.requirements.Where(r => r.itemId != "survey:bridge:turnin");
            return quest.requirements.Where(r => r.itemId == "survey:bridge:turnin");
        }
        // FindIndex gives -1 when every requirement is met, and Max clamps that to 0 so the first
        // group shows. Integer division rounds down to a multiple of three: a first unfinished
        // index of 7 gives 7/3*3 = 6, which shows indexes 6-8.
        int first = quest.requirements.FindIndex(r => r != null && r.currentAmount < r.requiredAmount);
        return quest.requirements.Skip(Mathf.Max(0, first) / 3 * 3).Take(3);
    }

    /// <summary>
    /// The photos count as ready only when the mask is exactly 7; any other value counts as not
    /// ready.
    /// </summary>
    private static bool CecilBridgePhotosReady() => BridgeSurveyQuest.Mask == 7;

    public static int Current(QuestSO quest, QuestRequirement requirement, int normal)
    {
        // The dusk requirement reports 1 from stage 3 onward and 0 before that, ignoring its
        // stored amount. Every other requirement, and any non-outing or null quest, keeps the
        // value the caller passed in.
        return Outing(quest) && requirement.itemId == "outing:dusk" ? (CecilEveningOuting.Stage >= 3 ? 1 : 0) : normal;
    }

    public static string RequirementName(QuestSO quest, QuestRequirement requirement)
    {
        // Null tells Description to fall back to the shared requirement name. Only the outing's
        // dusk entry is renamed, and its wording depends on whether dinner is available.
        if (!Outing(quest) || requirement.itemId != "outing:dusk") return null;
        return CecilEveningOuting.DinnerAvailable ? "Wait for Cecil's dinner call" : "Wait until dusk for Cecil's call";
    }

    public static string Title(QuestSO quest)
    {
        if (quest == null) return "";
        if (!Staged(quest)) return quest.questName;
        // The titles use the same catch and stage thresholds as VisibleRequirements, so the
        // heading matches the requirements shown.
        if (Outing(quest)) return CecilEveningOuting.Catches >= 2
            ? (CecilEveningOuting.Stage >= 3 ? (CecilEveningOuting.Stage >= 4 ? "BBQ with Cecil" : "Walk to the waterfall") : "Dinner at dusk")
            : "Fishing with Cecil";
        if (Garden(quest)) return CecilMeetupQuests.Has("met:70") ? (CecilGardenQuest.Planted < 6 ? "Plant your garden" : "Grow and harvest your crops") : "Meet Cecil at the garden";
        if (Survey(quest)) return CecilBridgePhotosReady() ? "Show Cecil your bridge photos" : "Photograph the bridge";
        int first = quest.requirements.FindIndex(r => r != null && r.currentAmount < r.requiredAmount);
        // The part number uses the same grouping: a first unfinished index of 7 gives Part 3, and
        // a list with everything met gives Part 1.
        return quest.questName + ": Part " + (Mathf.Max(0, first) / 3 + 1);
    }

    public static string Summary(QuestSO quest)
    {
        if (!Staged(quest)) return null;
        if (Outing(quest)) return CecilEveningOuting.Catches >= 2
            ? (CecilEveningOuting.Stage >= 3 ? (CecilEveningOuting.Stage >= 4 ? "Cecil provides the food and a BBQ if you need one. Cook two fish, then bring both servings to him." : "Meet Cecil at the pond dock and walk to the waterfall together.") : "Explore until dusk. Cecil will call when it's time for dinner.")
            : "Meet Cecil on the pond dock at the bottom of the grove stairs and catch two fish.";
        if (Garden(quest)) return CecilMeetupQuests.Has("met:70") ? (CecilGardenQuest.Planted < 6 ? "Collect and plant six seeds in any mix of pepper, mushroom and carrot." : "Keep the plants watered. Harvest all six when they're fully grown.") : "Meet Cecil at the garden before gathering your supplies.";
        if (Survey(quest)) return CecilBridgePhotosReady() ? "Find Cecil and show him the three photos." : "Stand in each marked circle and point your camera at the bridge.";
        return "Work through this section, then check back for the next jobs.";
    }

    public static string Description(QuestSO quest)
    {
        string intro = Summary(quest);
        if (intro == null) return null;
        // Each shown requirement becomes one line of the form name, two spaces, current/required,
        // and null entries are skipped.
        return intro + "\n\n" + string.Join("\n", VisibleRequirements(quest).Where(r => r != null).Select(r =>
            (RequirementName(quest, r) ?? QuestDescriptionPresentation.RequirementName(r)) +
            "  " + Current(quest, r, r.currentAmount) + "/" + r.requiredAmount));
    }
}
