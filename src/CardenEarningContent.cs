using UnityEngine;

/// <summary>
/// Content that earning draws on beyond the scene's own lists: the extra achievement category,
/// the demo's optional jobs and the cards the home editor hands out. Loaded from
/// Resources/CardenEarningContent; without the asset, Settings is null and nothing is added.
/// </summary>
[CreateAssetMenu(menuName = "Carden/Earning Content")]
public sealed class CardenEarningContent : ScriptableObject
{
    public AchievementsCategory achievementCategory;
    public QuestSO[] demoJobs;
    public CardID[] editorCards;

    public static CardenEarningContent Settings
    {
        get
        {
            // A failed load leaves cached null, so the next access tries again.
            if (cached == null) cached = Resources.Load<CardenEarningContent>("CardenEarningContent");
            return cached;
        }
    }

    static CardenEarningContent cached;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntime() { cached = null; }
}
