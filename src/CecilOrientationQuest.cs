/// <summary>
/// Phase-two activity ids that are also the card and quest ids of Cecil's orientation meetups
/// (CecilPhaseTwo/Quest&lt;id&gt;).
/// </summary>
public static class CecilOrientationQuest
{
    public const int CookingQuestId = 32;
    public const int FishingQuestId = 35;
    public const int MiningQuestId = 45;
    public const int WateringQuestId = 59;
    public const int FencingQuestId = 76;
}
