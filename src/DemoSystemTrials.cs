using System.Linq;

/// <summary>
/// The demo's system trials: the checklist entries after the twelve island activities
/// (DemoRequiredActivities indexes 12 onward). Each asks the player to try one game system once;
/// the sites that perform it record it here, and the field guide is observed while it is open.
/// </summary>
public static class DemoSystemTrials
{
    const string Prefix = "Demo.SystemTrials.v1.";
    /// <summary>Index of the first trial in DemoRequiredActivities, which skip flags use.</summary>
    const int First = 12;

    /// <summary>Recorded activities, in the order Signature writes them.</summary>
    static readonly string[] Keys = {
        "water", "refill", "eat", "map", "quests", "recipes", "collections", "gallery",
        "storage", "display", "mail", "decoration"
    };

    /// <summary>The order must match Read().</summary>
    public static readonly string[] Labels = {
        "Repair a fence with the Hammer", "Plant a tree seed",
        "Water a plant and refill the Water Can", "Eat a food card",
        "Start a walking route from the map", "Check Quests, Recipes and Collections in the field guide",
        "Review a photo in the gallery", "Store a card in a box and take it back",
        "Pin a photo to an HQ wall", "Collect a letter from a mailbox",
        "Place a decoration with the editor"
    };

    public static bool[] Read() => new[] {
        CardFactsProgress.Count("fences") > 0,
        CardenSave.GetInt("Milestones.v1.Card.5", 0) != 0,
        Done("water") && Done("refill"), Done("eat"), Done("map"),
        Done("quests") && Done("recipes") && Done("collections"),
        Done("gallery"), Done("storage"), Done("display"), Done("mail"), Done("decoration")
    };

    /// <summary>True when every trial is done or skipped.</summary>
    public static bool Complete => Pending < 0;

    /// <summary>The next trial still to do, as a sentence.</summary>
    public static string Advice => Complete ? "Every system trial is done." : Labels[Pending] + ".";

    /// <summary>Compact state of every recorded activity, so partial progress counts as change.</summary>
    public static string Signature =>
        string.Join("", Keys.Select(key => Done(key) ? "1" : "0")) + ":" + CardenSave.GetInt(Prefix + "Deposited", -1);

    static int Pending {
        get {
            var done = Read();
            for (int i = 0; i < done.Length; i++)
                if (!done[i] && !CecilQuestSkip.IsSkipped(First + i)) return i;
            return -1;
        }
    }

    static bool Done(string key) => CardenSave.GetInt(Prefix + key, 0) != 0;

    public static void Record(string key) => CardenSave.SetInt(Prefix + key, 1);

    /// <summary>The storage trial is met when the card stored last is taken back out.</summary>
    public static void Deposit(CardID card) => CardenSave.SetInt(Prefix + "Deposited", card.idNumber);

    public static void Withdraw(CardID card)
    {
        if (CardenSave.GetInt(Prefix + "Deposited", -1) == card.idNumber) Record("storage");
    }

    public static void Decoration(CardID card)
    {
        if (card != null && (card.editorGroup == CardID.EditorGroup.DeskDecorations || card.editorGroup == CardID.EditorGroup.WallArt))
            Record("decoration");
    }

    /// <summary>Records the field guide pages the player is looking at while the guide is open.</summary>
    public static void ObserveGuide()
    {
        var guide = FieldGuideNav.Instance;
        if (guide == null || systemManager.Instance == null || !systemManager.Instance.IsFieldGuideOpen) return;
        switch (guide.currentPage)
        {
            case 2: Record("quests"); break;
            case 7: Record("recipes"); break;
            case 6: Record("collections"); break;
            case 5: if (guide.isViewingPhoto) Record("gallery"); break;
        }
    }
}
