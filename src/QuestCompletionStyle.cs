/*
 * Styles quest UI text. QuestCompletionStyle toggles bold on a completed quest label, and
 * QuestCountDayNightColor reblends the count circle and number colours every LateUpdate from the
 * lighting manager's night blend.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Quest text styling: completed = bold.
/// </summary>
public static class QuestCompletionStyle
{
    public static void Apply(TMP_Text label, bool completed)
    {
        if (label == null) return;
        // Bitwise OR and AND-NOT change only the bold flag and keep other styles.
        label.fontStyle = completed
            ? (label.fontStyle | FontStyles.Bold)
            : (label.fontStyle & ~FontStyles.Bold);
    }
}

/// <summary>Quest-count circle and number colours, blended from day to night.</summary>
public sealed class QuestCountDayNightColor : MonoBehaviour
{
    public static readonly Color DayCircle = new Color(0.93f, 0.49f, 0.26f, 1f);
    static readonly Color NightCircle = new Color(0f, 0f, 0f, 0.235f);
    // Mid-dark brown count text.
    static readonly Color NightNumber = new Color(0.439f, 0.306f, 0.2f, 1f);
    public Image circle;
    public TMP_Text number;

    void LateUpdate()
    {
        // Without a lighting manager the blend is 0, so day colours show.
        Apply(lightingManager.Instance != null ? lightingManager.Instance.NightBlend : 0);
    }

    public void Apply(float nightBlend)
    {
        // Clamped so 0 gives day colours and 1 gives night colours.
        float blend = Mathf.Clamp01(nightBlend);
        if (circle != null) circle.color = Color.Lerp(DayCircle, NightCircle, blend);
        if (number != null) number.color = Color.Lerp(Color.white, NightNumber, blend);
    }
}
