/*
 * Defines and keeps in sync the requirement lists of Cecil's meetup quests, using one-time flags
 * saved under a shared key prefix. Record writes a flag once and requests a checkpoint, and Has
 * reads it back. Configure rebuilds a quest as a bring step at index 0, a meet step at index 1 and
 * one step per action from index 2. Sync then sets each currentAmount from the flags and
 * readiness, and Complete checks them. Garden and bug quests are handed off to their own classes
 * in both Configure and Sync.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// Deterministic, checkpointed state for Cecil's optional first meetups.
/// Quest objects remain the only thing the UI displays; this static layer owns
/// their requirements and any prerequisite item that might already be in a card.
/// </summary>
public static class CecilMeetupQuests
{
    /// <summary>
    /// Every flag key starts with this prefix, so changing it would orphan flags that saves already
    /// hold.
    /// </summary>
    private const string Prefix = "Story.Cecil.Meetups.v1.";

    public static bool IsMeetup(int id) =>
        id == CecilOrientationQuest.FishingQuestId ||
        id == CecilOrientationQuest.CookingQuestId ||
        id == CecilGardenQuest.QuestId ||
        id == CecilBugLesson.QuestId;

    /// <summary>
    /// The garden quest needs a Dirt card; every other id is used as its own card id.
    /// </summary>
    public static int RequiredCard(int id) => id == CecilGardenQuest.QuestId ? CardDatabase.DirtCardID : id;
    /// <summary>
    /// Garden, bug and non-meetup ids are always ready. Fishing and cooking are ready only when
    /// their tool card is available or can be given.
    /// </summary>
    public static bool Ready(int id) => id == CecilGardenQuest.QuestId || id == CecilBugLesson.QuestId ||
                                        !IsMeetup(id) || QuestToolPreparation.Available(RequiredCard(id)) ||
                                        QuestToolPreparation.CanGive(RequiredCard(id));

    /// <summary>
    /// A missing key reads as 0, so an action that was never recorded reports false.
    /// </summary>
    public static bool Has(string action) => CardenSave.GetInt(Prefix + action) != 0;
    public static void Record(string action)
    {
        // Does nothing while writes are suspended or once the flag is set, so repeated records do
        // not request extra checkpoints.
        if (CardenSave.WritesSuspended || Has(action)) return;
        CardenSave.SetInt(Prefix + action, 1);
        CardenSave.RequestCheckpoint();
    }

    /// <summary>Prior lifetime facts make repeated Q-menu objectives complete on activation.</summary>
    public static bool AlreadyDone(int id)
    {
        // Fishing also counts lifetime fish facts, cooking checks only "cook", and the garden
        // needs all three flags; bug and other ids are never already done.
        return id switch
        {
            CecilOrientationQuest.FishingQuestId => Has("fish") || CardFactsProgress.Count("fish") > 0,
            CecilOrientationQuest.CookingQuestId => Has("cook"),
            CecilGardenQuest.QuestId => Has("plot") && Has("plant") && Has("water"),
            _ => false
        };
    }

    /// <summary>
    /// The fishing and cooking text depends on whether the tool is already available. Any unmatched
    /// id gets the Dirt garden text.
    /// </summary>
    public static string Opening(int id) => id switch
    {
        CecilBugLesson.QuestId => "I've found a ground bug behind the farm, by the vined gate. Come and have a look! I'll show you how to use a Net and catch three different bug types.",
        CecilGardenQuest.QuestId => "Hey, looks like you're hungry! Berries can do a lot, but meet me over at the garden and we can get some real food growing!",
        CecilOrientationQuest.FishingQuestId => QuestToolPreparation.Available(id) ? "Fancy fishing? Bring your Fishing Rod and meet me by the pond."
            : "Fancy fishing? Use your axe to gather four bamboo, use your crafting table to craft a Fishing Rod, then meet me by the pond. I'll send the recipe.",
        CecilOrientationQuest.CookingQuestId => QuestToolPreparation.Available(id) ? "Fancy a cookout? Bring your BBQ Pit and meet me by the camp fire."
            : "Let's try a cookout. I'll send the BBQ Pit recipe. Use your crafting table to craft one, then bring it to the camp fire.",
        _ => "Let's start a garden. Bring at least one Dirt card and meet me by the garden patch."
    };
    /// <summary>
    /// Bug, fishing and cooking have their own lines; the garden and any other id fall through to
    /// the Dirt text.
    /// </summary>
    public static string Missing(int id) => id == CecilBugLesson.QuestId ? "Your Net recipe is in your field guide. Use your crafting table to craft a Net, then explore for three different bug types."
        : id == CecilOrientationQuest.FishingQuestId ? "Bring your Fishing Rod, then we'll try a cast. The recipe uses four bamboo."
        : id == CecilOrientationQuest.CookingQuestId ? "Bring a BBQ Pit card, then we'll get cooking. Its recipe is in your field guide."
        : "Bring at least one Dirt card, then we'll build a garden plot.";

    /// <summary>
    /// Also covers the fencing, watering and mining ids, which IsMeetup does not accept. Any
    /// unmatched id gets the garden steps.
    /// </summary>
    public static string Lesson(int id) => id switch
    {
        CecilBugLesson.QuestId => QuestToolPreparation.WithTools(
            "Look closely! Even the smallest neighbours have a place on this island. I was watching this little one and making a few notes. Move close, aim at a bug and time your Net swing. Catch three different bug types; three of the same type won't count. Try different parts of the island, and check your field guide to see what you've found.",
            CecilBugLesson.QuestId),
        CecilGardenQuest.QuestId => CecilGardenQuest.Lesson,
        CecilOrientationQuest.FishingQuestId => QuestToolPreparation.WithTools("Cast into the pond and catch a fish.", id),
        CecilOrientationQuest.CookingQuestId => QuestToolPreparation.WithTools("Place your BBQ Pit on clear ground, add an ingredient, and cook a meal.", id),
        CecilOrientationQuest.FencingQuestId => QuestToolPreparation.WithTools("Use your Hammer to repair some damaged fencing along the paths.", id),
        CecilOrientationQuest.WateringQuestId => QuestToolPreparation.WithTools("Fill your Water Can at water and use it to water your planted crops.", id),
        CecilOrientationQuest.MiningQuestId => QuestToolPreparation.WithTools("Use your Pickaxe on a mineable rock and see what you uncover.", id),
        _ => "Build a garden plot, plant a seed, then water your crop."
    };

    /// <summary>
    /// Action names double as flag suffixes for Has and as the tails of requirement item ids. Their
    /// order must match Names, index for index.
    /// </summary>
    private static string[] Actions(int id) => id == CecilOrientationQuest.FishingQuestId ? new[] { "fish" }
        : id == CecilOrientationQuest.CookingQuestId ? new[] { "bbq", "cook" }
        : new[] { "plot", "plant", "water" };
    private static string[] Names(int id) => id == CecilOrientationQuest.FishingQuestId ? new[] { "Catch a fish" }
        : id == CecilOrientationQuest.CookingQuestId ? new[] { "Place the BBQ", "Cook a meal" }
        : new[] { "Build a garden plot", "Plant a seed", "Water planted crops" };

    /// <summary>Add committed actions and preserve deterministic restored counts.</summary>
    public static void Configure(QuestSO quest, int id)
    {
        // Garden and bug are handed off before the null check, so those classes receive the quest
        // even when it is null.
        if (id == CecilGardenQuest.QuestId) { CecilGardenQuest.Configure(quest); return; }
        if (id == CecilBugLesson.QuestId) { CecilBugLesson.Configure(quest); return; }
        if (quest == null || !IsMeetup(id)) return;
        string[] actions = Actions(id);
        // Already laid out, so it returns early and keeps the restored amounts. Fishing expects 3
        // requirements (1 action + 2) and cooking expects 4.
        if (quest.requirements.Count == actions.Length + 2 &&
            quest.requirements[0].itemId == "cecil:bring:" + id) return;
        // Clearing drops the current amounts; Sync fills them in again right after calling
        // Configure.
        quest.requirements.Clear();
        quest.questName = id == CecilOrientationQuest.FishingQuestId ? "Go fishing with Cecil"
            : id == CecilOrientationQuest.CookingQuestId ? "Cook with Cecil" : "Start a garden";
        quest.shortDescription = Opening(id);
        // The bring step must stay at index 0, because both the layout check and Sync rely on
        // that.
        quest.requirements.Add(new QuestRequirement { itemId = "cecil:bring:" + id,
            requirementName = id == CecilGardenQuest.QuestId ? "Bring 1 Dirt" : id == CecilOrientationQuest.FishingQuestId ? "Bring a Fishing Rod" : "Bring a BBQ Pit",
            requiredAmount = 1 });
        // The meet step sits at index 1, and Sync completes it from the "met:<id>" flag.
        quest.requirements.Add(new QuestRequirement { itemId = "cecil:meet:" + id,
            requirementName = id == CecilOrientationQuest.FishingQuestId ? "Meet Cecil at the pond"
                : id == CecilOrientationQuest.CookingQuestId ? "Meet Cecil at the camp fire" : "Meet Cecil at the garden",
            requiredAmount = 1 });
        string[] names = Names(id);
        // Action steps start at index 2 in Actions order, which Sync reads back as actions[i - 2].
        for (int i = 0; i < actions.Length; i++)
            quest.requirements.Add(new QuestRequirement { itemId = "cecil:meetup:" + actions[i],
                requirementName = names[i], requiredAmount = 1 });
    }

    /// <summary>Synchronize restored current amounts and report only meaningful changes.</summary>
    public static bool Sync(QuestSO quest)
    {
        // The quest is identified through its invitation's card id; quests without a meetup
        // invitation are left alone and report no change.
        CecilPhaseTwo.Invitation invitation = CecilPhaseTwo.QuestInvitation(quest);
        if (invitation == null || !IsMeetup(invitation.cardId)) return false;
        int id = invitation.cardId;
        if (id == CecilGardenQuest.QuestId) return CecilGardenQuest.Sync(quest);
        if (id == CecilBugLesson.QuestId) return CecilBugLesson.Sync(quest);
        // Makes sure the layout exists before the index-based loop below assumes it.
        Configure(quest, id);
        bool met = Has("met:" + id);
        bool changed = false;
        string[] actions = Actions(id);
        for (int i = 0; i < quest.requirements.Count; i++)
        {
            // Example: cooking with "bbq" recorded, not yet met and no tool ready gives amounts 0,
            // 0, 1, 0.
            int now = i == 0 ? (met || Ready(id) ? 1 : 0) : i == 1 ? (met ? 1 : 0) : (Has(actions[i - 2]) ? 1 : 0);
            // A quest that is already complete forces every step to 1, whatever the flags say.
            if (quest.IsQuestComplete) now = 1;
            // Reports a change only when a stored amount actually differs, so unchanged quests
            // return false.
            changed |= quest.requirements[i].currentAmount != now;
            quest.requirements[i].currentAmount = now;
        }
        return changed;
    }

    /// <summary>
    /// A null quest or one with no requirements counts as incomplete.
    /// </summary>
    public static bool Complete(QuestSO quest) => quest != null && quest.requirements.Count > 0 &&
        quest.requirements.All(r => r.currentAmount >= r.requiredAmount);
}
