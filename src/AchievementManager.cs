/*
 * Tracks achievement progress as a scene singleton and keeps all lasting state in CardenSave keys
 * built from each asset's RewardId. Before each decision, Restore copies that saved state back
 * into the ScriptableObject fields. Start merges the inspector categories with the category from
 * CardenEarningContent.Settings, removes repeats and nulls, and restores every achievement.
 * Progress reaches IncrementAchievement through IncrementByType or TriggerOnceByTag; that method
 * clamps, saves and, on completion, records the day, awards coins and queues a notification. A
 * coroutine drains that queue one entry every 3.5 real-time seconds, and learned-interaction bits
 * and tutorial state decide which achievements can advance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using DG.Tweening;   
using System.Linq;

public class AchievementManager : MonoBehaviour
{
    /// <summary>
    /// Awake assigns this to the first instance, and any later duplicate destroys its own
    /// GameObject; OnDestroy clears it only when the destroyed object is the registered one.
    /// </summary>
    public static AchievementManager Instance { get; private set; }

    [Header("Achievement Categories")]
    public AchievementsCategory[] categories;

    private HashSet<string> triggeredTags = new();
    /// <summary>
    /// Completed achievements waiting for a notification, in completion order, so several
    /// completions in one frame are shown one after another.
    /// </summary>
    private Queue<AchievementData> pendingAchievements = new();
    /// <summary>
    /// True while the drain coroutine runs, so QueueAchievementNotification and OnEnable don't
    /// start a second one.
    /// </summary>
    private bool isShowingAchievement = false;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
    void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
    }

    void Start()
    {
        var settings = CardenEarningContent.Settings;
        // Copies the inspector array, or an empty one when it is unassigned, so the settings
        // category can be appended to it.
        var all = new List<AchievementsCategory>(categories ?? new AchievementsCategory[0]);
        if (settings != null && settings.achievementCategory != null && !all.Contains(settings.achievementCategory)) all.Add(settings.achievementCategory);
        // The HashSet drops a category that is listed twice and the Where drops null entries
        // before the array is written back.
        categories = new HashSet<AchievementsCategory>(all).Where(c => c != null).ToArray();
        // Loads saved progress into every achievement, so the asset fields match the save before
        // anything reads them.
        foreach (var category in categories ?? new AchievementsCategory[0])
        if (category != null && category.achievements != null) foreach (var achievement in category.achievements ?? new AchievementData[0]) Restore(achievement);
    }

    /// <summary>
    /// Save-key prefix; each achievement keeps three values under it, .Progress, .Done and .Day,
    /// for example "Achievement.v2.abc.Progress" for RewardId "abc".
    /// </summary>
    static string Key(AchievementData a) { return "Achievement.v2." + a.RewardId; }

    // Progress, completion, and the day it was earned all restore from save, never from RAM.
    static void Restore(AchievementData a)
    {
        if (a == null) return;
        // Saved progress is clamped into 0..targetValue, and Max keeps a negative target from
        // inverting the range; for example, a saved 12 with a target of 10 restores as 10.
        a.currentValue = Mathf.Clamp(CardenSave.GetInt(Key(a) + ".Progress", 0), 0, Mathf.Max(0, a.targetValue));
        a.isCompleted = CardenSave.GetInt(Key(a) + ".Done", 0) != 0;
        // A set Done flag forces progress to the full target even when the saved progress value is
        // lower.
        if (a.isCompleted) a.currentValue = Mathf.Max(0, a.targetValue);
        // Falls back to -1 when no completion day was saved.
        a.dayCompleted = CardenSave.GetInt(Key(a) + ".Day", -1);
    }

    // Every advance passes through one place: validate, clamp with a wide intermediate, then save.
    public void IncrementAchievement(AchievementData achievement, int amount = 1)
    {
        // Zero or negative amounts and achievements without a positive target are ignored and
        // never touch the save.
        if (achievement == null || amount <= 0 || achievement.targetValue <= 0) return;
        // Starts from the persisted values rather than whatever the asset fields currently hold.
        Restore(achievement);
        // Locked features gather no progress; IsAvailable returns true for completed achievements,
        // and the next check stops those.
        if (!IsAvailable(achievement)) return;
        if (achievement.isCompleted) return;
        // Example: with target 10, current 8 and amount 5, this stores min(10, 13) = 10; the long
        // sum keeps a huge amount from wrapping negative before the clamp.
        achievement.currentValue = (int)System.Math.Min(achievement.targetValue, (long)achievement.currentValue + amount);
        CardenSave.SetInt(Key(achievement) + ".Progress", achievement.currentValue);
        // Progress is written and saved on every increment, not only on completion.
        CardenSave.Save();
        if (achievement.currentValue >= achievement.targetValue)
        {
            // The Done flag, the day and the in-memory fields are set together, so Restore and
            // GetTodaysAchievements agree on the completion day.
            achievement.isCompleted = true;
            CardenSave.SetInt(Key(achievement) + ".Done", 1);
            CardenSave.SetInt(Key(achievement) + ".Day", CardenEarningEvents.Day);
            achievement.dayCompleted = CardenEarningEvents.Day;
            // Coins are paid only on the step that completes the achievement, because completed
            // ones return early above; a zero reward skips the call.
            if (achievement.coinReward > 0) coinFXScript.AwardCoins(achievement.coinReward);
            CardenSave.RequestCheckpoint();
            Debug.Log($"Achievement: {achievement.achievementName} (Completed on Day {achievement.dayCompleted})");
            // The notification is queued rather than shown at once, so several completions from
            // one IncrementByType call appear in turn.
            QueueAchievementNotification(achievement);
        }
    }

    /// <summary>
    /// Advances an achievement once per distinct tag: the increment happens only when
    /// CardenEarningEvents.Unique returns true for a key scoped to this RewardId together with the
    /// tag.
    /// </summary>
    public void TriggerOnceByTag(string tag, AchievementData achievement)
    {
        if (achievement == null || achievement.targetValue <= 0) return;
        Restore(achievement);
        // Because && short-circuits, Unique is called only for achievements that are incomplete
        // and available.
        if (!achievement.isCompleted && IsAvailable(achievement) && CardenEarningEvents.Unique("AchievementTag." + achievement.RewardId, tag))
        {
            triggeredTags.Add(tag);
            // IncrementAchievement restores and checks the achievement again, then adds 1.
            IncrementAchievement(achievement);
            Debug.Log("First time interacting with " + tag + " → " + achievement.achievementName);
        }
    }

    /// <summary>
    /// Advances every achievement of the given type, in every category, by amount.
    /// </summary>
    public void IncrementByType(AchievementData.AchievementType type, int amount = 1)
    {
        bool anyFound = false;
        // Category lists may repeat the same achievement; the stable reward ID decides
        // whether it has already been advanced in this call.
        HashSet<string> processedRewards = new();
        Debug.Log($"[AchievementManager] IncrementByType called for {type}");

        foreach (var category in categories ?? new AchievementsCategory[0])
        {
            if (category == null)
            {
                Debug.LogWarning("[AchievementManager] Null category entry!");
                continue;
            }

            foreach (var achievement in category.achievements ?? new AchievementData[0])
            {
                if (achievement == null)
                {
                    Debug.LogWarning($"[AchievementManager] Null achievement inside {category.name}");
                    continue;
                }

                // anyFound is set for every type match, even when IncrementAchievement then
                // ignores that achievement as locked or already complete.
                if (achievement.type == type && processedRewards.Add(achievement.RewardId))
                {
                    anyFound = true;
                    Debug.Log($"[AchievementManager] Incrementing {achievement.achievementName} (Type: {achievement.type}) → New Value: {achievement.currentValue + amount}/{achievement.targetValue}");

                    IncrementAchievement(achievement, amount);
                }
            }
        }

        if (!anyFound)
            Debug.LogWarning($"[AchievementManager]  No achievements found for type: {type}");
    }

    private void QueueAchievementNotification(AchievementData achievement)
    {
        if (achievement == null) return;
        pendingAchievements.Enqueue(achievement);

        // The drain can only start in play mode on an active, enabled component; otherwise the
        // entry waits in the queue and OnEnable starts the drain later.
        if (Application.isPlaying && isActiveAndEnabled && !isShowingAchievement)
        {
            StartCoroutine(ProcessAchievementQueue());
        }
    }

    private IEnumerator ProcessAchievementQueue()
    {
        isShowingAchievement = true;

        // Count is checked again on each pass, so entries added during a wait are shown in the
        // same run.
        while (pendingAchievements.Count > 0)
        {
            AchievementData achievement = pendingAchievements.Dequeue();
            // The completion sound plays even when NotificationManager is missing.
            CardenCompletionSfx.Play(true, Key(achievement));

            if (NotificationManager.Instance != null)
            {
                NotificationManager.Instance.PlayQuestNotificationComplete(
                    $"Achievement Unlocked: {achievement.achievementName}", false
                );
                NotificationManager.Instance.ShowQuestDropDown();
            }

            // A real-time wait keeps the 3.5-second spacing while Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(3.5f);
        }

        isShowingAchievement = false;
    }

    private void OnDisable()
    {
        // Stopping the coroutine during its wait would leave the flag stuck at true; resetting it
        // lets OnEnable restart the drain.
        StopAllCoroutines();
        isShowingAchievement = false;
        // pendingAchievements is deliberately left intact: queued
        // notifications survive a disable and resume in OnEnable.
    }

    private void OnEnable()
    {
        if (Application.isPlaying && pendingAchievements.Count > 0 && !isShowingAchievement)
        {
            StartCoroutine(ProcessAchievementQueue());
        }
    }

    // Today's wins come from the saved completion day on every achievement.
    public List<AchievementData> GetTodaysAchievements()
    {
        List<AchievementData> recent = new();
        int today = CardenEarningEvents.Day;
        // Repeated achievements are removed by RewardId, in the same way as in IncrementByType.
        HashSet<string> seen = new();
        foreach (var category in categories ?? new AchievementsCategory[0])
        {
            if (category == null) continue;
            foreach (var achievement in category.achievements ?? new AchievementData[0])
            {
                // Restore runs before the null test; Restore itself returns early on null.
                Restore(achievement);
                // Example: with dayCompleted 5, the achievement is listed while Day is 5 and not
                // once Day is 6.
                if (achievement != null && achievement.isCompleted && achievement.dayCompleted == today && seen.Add(achievement.RewardId))
                    recent.Add(achievement);
            }
        }
        return recent;
    }

    // A requirement exists only once its interaction has been learned; exploration instead
    // needs the finished tutorial and the map widget.
    public static bool FeatureAvailable(AchievementData.AchievementType type, int learned, int widgets, bool tutorialComplete)
    {
        // Each interaction type maps to one bit, and the type counts as available when that bit is
        // set in learned; types with no mapping get 0 and never pass. Example: Shovel needs 2, so
        // learned 6 passes and learned 4 fails.
        int required = type switch
        {
            AchievementData.AchievementType.Axe or
            AchievementData.AchievementType.CleanUp => 1,
            AchievementData.AchievementType.PickAxe => 4,
            AchievementData.AchievementType.Shovel or
            AchievementData.AchievementType.Mushroom or
            AchievementData.AchievementType.Grass => 2,
            AchievementData.AchievementType.Fishing or
            AchievementData.AchievementType.WaterTrash or
            AchievementData.AchievementType.Fish or
            AchievementData.AchievementType.Tire or
            AchievementData.AchievementType.FishCollection => 16,
            AchievementData.AchievementType.Bug or
            AchievementData.AchievementType.BugCollection => 256,
            AchievementData.AchievementType.Gardening or
            AchievementData.AchievementType.CropCollection => 32,
            AchievementData.AchievementType.Cooking => 128,
            AchievementData.AchievementType.Photography => 512,
            AchievementData.AchievementType.Repair => 64,
            _ => 0,
        };
        // Exploration ignores the learned mask and needs both tutorialComplete and the 4 bit in
        // widgets; widgets 5 passes, widgets 3 fails.
        if (type == AchievementData.AchievementType.Exploration)
            return tutorialComplete && (widgets & 4) != 0;
        return required != 0 && (learned & required) != 0;
    }

    public static bool IsAvailable(AchievementData achievement)
    {
        if (achievement == null) return false;
        // A completed reward stays visible and claimable even if its interaction
        // later becomes unavailable.
        if (CardenSave.GetInt(Key(achievement) + ".Done", 0) != 0) return true;
        return IsFeatureAvailable(achievement.type);
    }

    public static bool IsFeatureAvailable(AchievementData.AchievementType type)
    {
        TutorialDialogueManager manager = TutorialDialogueManager.Instance;
        // The saved bits and the live manager's LearnedMask are combined with OR, so either source
        // is enough; without a manager, only the saved bits and null dialogue data are used. The
        // tutorial counts as complete when skipped or done, or when TutorialResumeProgress.Phase
        // is 2.
        return FeatureAvailable(type, CardenSave.GetInt("Tutorial.Explanations.v1", 0) | (manager != null ? manager.LearnedMask : 0),
            WidgetUnlockProgress.Mask(manager != null ? manager.CecilDialogueData : null),
            TutorialDialogueManager.TutorialSkippedOrDone || TutorialResumeProgress.Phase == 2);
    }
}
