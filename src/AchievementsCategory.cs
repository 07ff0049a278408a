/*
 * Asset that groups achievements under a name and icon; AchievementManager reads its array and
 * skips null entries.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewAchievementCategory", menuName = "Achievements/Category")]
public class AchievementsCategory : ScriptableObject
{
    public string categoryName;
    public Sprite categoryIcon;
    public AchievementData[] achievements;
}
