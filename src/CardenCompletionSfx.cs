using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The completion chime: quests and achievements have their own cue. A keyed completion chimes
/// once per run, so an achievement shown again does not chime twice.
/// </summary>
public static class CardenCompletionSfx
{
    static readonly HashSet<string> chimed = new HashSet<string>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetChimes() => chimed.Clear();

    public static void Play(bool achievement, string key = null)
    {
        if (key != null && !chimed.Add(key)) return;
        soundManager.Instance?.PlayRandom(achievement ? "AchievementComplete" : "QuestComplete");
    }
}
