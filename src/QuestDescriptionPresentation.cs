/*
 * Builds quest-card text and handles footer clicks. Format picks the description by priority:
 * delivery summary, then a stage description, then fixed wording for a single event requirement,
 * then the long description with reward lines removed. RequirementName gives short labels, and
 * QuestFooterPointer forwards footer clicks and hover checks to its FieldGuideNav owner.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Quest-card description wording.
/// </summary>
public static class QuestDescriptionPresentation
{
    /// <summary>
    /// "Fish" is never pluralised; amount 1 "Berry" gives "berry", 3 gives "berries", "Rope" at 2
    /// gives "ropes", and a null id gives "item" or "items".
    /// </summary>
    private static string ItemName(QuestRequirement r)
    {
        if (r.itemId == "Fish") return "fish";
        if (r.requiredAmount == 1) return (r.itemId ?? "item").ToLowerInvariant();
        return r.itemId == "Branch" ? "branches" : r.itemId == "Berry" ? "berries" : (r.itemId ?? "item").ToLowerInvariant() + "s";
    }
    /// <summary>
    /// Known event ids get fixed labels; any other id falls back to requirementName.
    /// </summary>
    public static string RequirementName(QuestRequirement r)
    {
        if (r.itemId == "event:cleanup") return "Clear fallen wood";
        if (r.itemId == "event:location") return "Read location signs";
        if (r.itemId == "event:photo") return "Photograph subjects";
        if (r.itemId == "event:repair") return "Repair broken fences";
        if (r.itemId == "event:fish-species") return "Catch fish species";
        if (r.itemId == "event:bug-species") return "Catch bug species";
        if (r.itemId == "event:crop-species") return "Harvest crop types";
        return r.requirementName;
    }

    public static string Format(QuestSO quest)
    {
        if (quest == null) return "";
        if (quest.deliveryQuest)
        {
            // For 3 Branch and 1 Berry this yields "3 branches and 1 berry".
            string items = string.Join(" and ", quest.requirements.Select(r => r.requiredAmount + " " + ItemName(r)));
            return "Collect " + items + " for " + quest.QuestGiverName + ".\n\n"
                + (quest.IsQuestComplete ? "Delivery complete." : "Select this quest when you have the items to deliver them.");
        }
        string stage = QuestStagePresentation.Description(quest);
        // A null stage description means the quest has no stage text and the next case applies.
        if (stage != null) return stage;
        // Only single-requirement quests get event wording; multi-requirement quests go to the
        // long description.
        if (quest.requirements.Count == 1)
        {
            var requirement = quest.requirements[0];
            string typed = requirement.itemId == "event:cleanup"
                ? $"Clear {requirement.requiredAmount} dead or fallen trees.\n\nUse your axe to remove each one."
                : requirement.itemId == "event:location"
                    ? $"Read {requirement.requiredAmount} different location signs.\n\nExplore the island and interact with each sign."
                    : requirement.itemId == "event:photo"
                        ? $"Save photos of {requirement.requiredAmount} different subjects.\n\nUse your camera; photograph a new subject each time."
                        : requirement.itemId == "event:repair"
                            ? $"Repair {requirement.requiredAmount} different broken fences.\n\nFind damaged fences around the island and repair them."
                            : requirement.itemId == "event:fish-species"
                                ? $"Catch {requirement.requiredAmount} different fish species.\n\nUse your fishing rod. Repeated species do not count."
                                : requirement.itemId == "event:bug-species"
                                    ? $"Catch {requirement.requiredAmount} different bug species.\n\nUse your net. Repeated species do not count."
                                    : requirement.itemId == "event:crop-species"
                                        ? $"Harvest {requirement.requiredAmount} different crop types.\n\nGrow and harvest them in your plots. Wild pickups do not count."
                                        : null;
            if (typed != null) return typed;
        }
        // Lines starting with "Reward:" or "One-time reward" (any case) are removed; a null
        // description yields an empty string.
        return string.Join("\n", (quest.longDescription ?? "").Split('\n')
            .Where(line => !line.StartsWith("Reward:", System.StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("One-time reward", System.StringComparison.OrdinalIgnoreCase))).Trim();
    }
}

public sealed class QuestFooterPointer : MonoBehaviour, IPointerClickHandler
{
    public FieldGuideNav owner;
    public int index;

    /// <summary>
    /// Raycasts the UI at the mouse position and is true when any hit has this marker on itself or
    /// a parent with the same owner; it is false without an event system or mouse.
    /// </summary>
    public static bool IsOverFooter(FieldGuideNav owner)
    {
        var eventSystem = EventSystem.current;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (eventSystem == null || mouse == null) return false;
        var pointer = new PointerEventData(eventSystem) { position = mouse.position.ReadValue() };
        var results = new List<RaycastResult>();
        eventSystem.RaycastAll(pointer, results);
        foreach (var result in results)
        {
            var marker = result.gameObject.GetComponentInParent<QuestFooterPointer>();
            if (marker != null && marker.owner == owner) return true;
        }
        return false;
    }

    public void OnPointerClick(PointerEventData data)
    {
        // Only left clicks forward the index, and nothing happens without an owner.
        if (data.button != PointerEventData.InputButton.Left) return;
        owner?.SelectQuestFooter(index);
    }
}
