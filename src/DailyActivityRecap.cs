using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-in-game-day bag of what the player earned/collected — drives the
/// "Earned Today" section of the day recap. Entries written on a previous
/// in-game day read as empty, so reading on a new day starts a fresh tally.
/// </summary>
public static class DailyActivityRecap
{
    const string SaveKey = "DailyActivityRecap.v1";

    [Serializable]
    public sealed class Entry
    {
        public string key;
        public string label;
        public int count;
    }

    /// <summary>Saved through CardenSave so tallies survive restarts.</summary>
    [Serializable]
    public sealed class DayRecord
    {
        public int day;
        public List<Entry> entries = new List<Entry>();
    }

    /// <summary>Whole tally for the CURRENT in-game day — empty when presented
    /// on a later day than it was written.</summary>
    public static DayRecord Read()
    {
        // Only one day is stored. A record whose day differs from the current one is ignored and
        // overwritten on the next Record call.
        int day = CardenEarningEvents.Day;
        string json = CardenSave.GetString(SaveKey, "");
        DayRecord record = null;
        try
        {
            if (!string.IsNullOrEmpty(json)) record = JsonUtility.FromJson<DayRecord>(json);
        }
        catch (ArgumentException)
        {
            // Malformed data → present an empty day. Overwritten by the next record.
        }
        if (record == null || record.day != day || record.entries == null)
            return new DayRecord { day = day };
        RefreshBugLabels(record);
        return record;
    }

    /// <summary>
    /// Replaces the labels of "bug:&lt;id&gt;" entries with the bugs' current names. It scans every
    /// loaded BugCollector, including inactive ones, and does this only when such an entry exists.
    /// </summary>
    static void RefreshBugLabels(DayRecord record)
    {
        if (!record.entries.Exists((Entry entry) =>
                entry != null && entry.key != null && entry.key.StartsWith("bug:", StringComparison.Ordinal)))
            return;

        Dictionary<int, string> names = new Dictionary<int, string>();
        foreach (BugCollector collector in Resources.FindObjectsOfTypeAll<BugCollector>())
        {
            foreach (BugData bug in collector.allBugs)
            {
                // When two collectors list the same bugID, the one found later wins.
                if (bug != null && !string.IsNullOrWhiteSpace(bug.bugName)) names[bug.bugID] = bug.bugName;
            }
        }

        foreach (Entry entry in record.entries)
        {
            if (entry == null || entry.key == null || !entry.key.StartsWith("bug:", StringComparison.Ordinal))
                continue;
            // Stored labels can come from an earlier naming source. Keep the
            // durable bug key, but render the player's current bug dictionary
            // name the next time the tally is presented.
            if (int.TryParse(entry.key.Substring(4), out int bugId) && names.TryGetValue(bugId, out string name))
                entry.label = name + " caught";
        }
    }

    /// <summary>
    /// Adds amount to the key's tally for today and to the lifetime counter in CardFactsProgress.
    /// Amounts of zero or less and empty keys are ignored.
    /// </summary>
    public static void Record(string key, string label, int amount = 1)
    {
        if (amount <= 0 || string.IsNullOrEmpty(key)) return;
        DayRecord record = Read(); // resets itself when the day rolled over
        // Matching is by key only, so two labels with the same key share one row.
        Entry entry = record.entries.Find(x => x.key == key);
        if (entry == null)
        {
            entry = new Entry { key = key, label = label };
            record.entries.Add(entry);
        }
        else if (!string.IsNullOrWhiteSpace(label))
        {
            // Stored rows outlive language switches and wording upgrades. Keep
            // the stable key, but refresh the caller-owned display text.
            entry.label = label;
        }
        // Adds in long and clamps, so the count stays at int.MaxValue instead of wrapping to a
        // negative number.
        entry.count = (int)Math.Min(int.MaxValue, (long)entry.count + amount);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(record));
        CardFactsProgress.Record(key, amount);
        CardenSave.Save();
    }
}

/// <summary>Persistent, locale-neutral counters keyed by card behavior.
/// Activity sites record these same values; card facts merely read them.</summary>
public static class CardFactsProgress
{
    const string Prefix = "CardFacts.v1.";
    public static int Count(string key)
    {
        return Math.Max(0, CardenSave.GetInt(Prefix + key, 0));
    }
    public static void Record(string key, int amount = 1)
    {
        if (string.IsNullOrEmpty(key) || amount <= 0 || CardenSave.WritesSuspended) return;
        // Same clamp as the daily tally. Count never returns a negative number, even when a stored
        // value is negative.
        CardenSave.SetInt(Prefix + key, (int)Math.Min(int.MaxValue, (long)Count(key) + amount));
    }
    public static string Fact(CardID card)
    {
        if (card == null) return "";
        string key, label;
        // Tool cards read shared counters by tool type; every other card reads its own
        // "item:<idNumber>" counter.
        switch (card.toolType)
        {
            case ToolSystem.ToolType.Axe: key = "trees"; label = "Trees chopped"; break;
            case ToolSystem.ToolType.PickAxe: key = "rocks"; label = "Rocks mined"; break;
            case ToolSystem.ToolType.Shovel: key = "digs"; label = "Objects dug up"; break;
            case ToolSystem.ToolType.FishingRod: key = "fish"; label = "Fish caught"; break;
            case ToolSystem.ToolType.Net: key = "bugs"; label = "Bugs caught"; break;
            case ToolSystem.ToolType.Hammer: key = "fences"; label = "Fences repaired"; break;
            default: key = "item:" + card.idNumber; label = "Collected so far"; break;
        }
        // Example: 1234 trees gives "1,234\nTrees chopped", with the group separator taken from
        // the current culture.
        return Count(key).ToString("N0") + "\n" + label;
    }
}

/// <summary>
/// Lays out one daily receipt row: a wrapped item column, a dotted leader and
/// a count. Only the font is taken from the template; colors and geometry are
/// set here.
/// </summary>
[DisallowMultipleComponent]
public sealed class DailyReceiptRow : MonoBehaviour
{
    TMPro.TextMeshProUGUI label;
    TMPro.TextMeshProUGUI leaders;
    TMPro.TextMeshProUGUI value;
    UnityEngine.UI.LayoutElement layout;
    float twoLineHeight = 128f;
    float previousWidth = -1f;

    public void Configure(string name, string amount, TMPro.TMP_Text template, float itemHeight = 128f,
        bool completed = false, bool emphasized = false)
    {
        // Rows are never shorter than 56 units, whatever itemHeight is passed.
        twoLineHeight = Mathf.Max(56f, itemHeight);
        label = CreateText("Name", template, TMPro.TextAlignmentOptions.TopLeft);
        leaders = CreateText("Dotted leader", template, TMPro.TextAlignmentOptions.TopLeft);
        value = CreateText("Value", template, TMPro.TextAlignmentOptions.TopRight);
        label.text = name ?? "";
        QuestCompletionStyle.Apply(label, completed);
        value.text = amount ?? "";
        if (emphasized) label.fontStyle = value.fontStyle = TMPro.FontStyles.Bold;
        // The dotted leader stays on a single line.
        leaders.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        layout = gameObject.TryGetComponent(out UnityEngine.UI.LayoutElement existing) ? existing
                 : gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
        RectTransform row = (RectTransform)transform;
        row.anchorMin = new Vector2(0f, 1f);
        row.anchorMax = Vector2.one;
        row.pivot = new Vector2(0.5f, 1f);
        row.sizeDelta = new Vector2(0f, 64f);
        RefreshLayout();
    }

    TMPro.TextMeshProUGUI CreateText(string name, TMPro.TMP_Text template, TMPro.TextAlignmentOptions alignment)
    {
        // Reuses children with these names, so calling Configure again on the same row does not
        // create duplicate texts.
        Transform existing = transform.Find(name);
        TMPro.TextMeshProUGUI text = existing != null ? existing.GetComponent<TMPro.TextMeshProUGUI>() : null;
        if (text == null)
        {
            GameObject child = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            child.transform.SetParent(transform, false);
            text = child.GetComponent<TMPro.TextMeshProUGUI>();
        }
        if (template != null) text.font = template.font;
        text.color = new Color(0.43f, 0.29f, 0.18f);
        text.fontSize = 58f;
        text.fontStyle = TMPro.FontStyles.Normal;
        text.richText = false;
        text.raycastTarget = false;
        text.alignment = alignment;
        text.textWrappingMode = TMPro.TextWrappingModes.Normal;
        text.margin = Vector4.zero;
        return text;
    }

    public void RefreshLayout()
    {
        if (label == null || value == null || layout == null) return;
        float width = ((RectTransform)transform).rect.width;
        // Skipped while the row has no width yet; previousWidth stays unchanged, so LateUpdate
        // tries again.
        if (width <= 0f) return;
        previousWidth = width;

        // The amount column takes at least 60 units but at most 35% of the row. Example: a
        // 1000-wide row caps it at 350.
        float amountWidth = string.IsNullOrEmpty(value.text) ? 0f
            : Mathf.Min(width * 0.35f,
                Mathf.Max(60f, value.GetPreferredValues(value.text).x + 4f));
        // 24 units cover the two 12-unit gaps around the leader; the extra 32 is held back from
        // the name column.
        float nameWidth = Mathf.Min(Mathf.Max(1f, width - amountWidth - 24f - 32f),
            label.GetPreferredValues(label.text).x + 4f);
        float height = Mathf.Max(56f,
            Mathf.Max(label.GetPreferredValues(label.text, nameWidth, float.PositiveInfinity).y,
                amountWidth > 0f ? value.GetPreferredValues(value.text, amountWidth, float.PositiveInfinity).y : 0f));

        Position(label.rectTransform, 0f, nameWidth, height, false);
        Position(value.rectTransform, 0f, amountWidth, height, true);
        float leaderWidth = Mathf.Max(0f, width - nameWidth - amountWidth - 24f);
        Position(leaders.rectTransform, nameWidth + 12f, leaderWidth, height, false);
        float dotWidth = Mathf.Max(1f, leaders.GetPreferredValues(".").x);
        // With no amount, no dots are drawn; otherwise the dot count is whatever fits the leader
        // width minus 4.
        int dots = string.IsNullOrEmpty(value.text) ? 0 : Mathf.Max(0, Mathf.FloorToInt((leaderWidth - 4f) / dotWidth));
        leaders.text = new string('.', dots);

        // The row height is the larger of the configured two-line height and the measured height
        // plus 12 units of padding.
        layout.minHeight = layout.preferredHeight = Mathf.Max(twoLineHeight, height + 12f);
        layout.flexibleHeight = 0f;
    }

    static void Position(RectTransform rect, float x, float width, float height, bool right)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(right ? 1f : 0f, 1f);
        rect.anchoredPosition = new Vector2(x, 0f);
        rect.sizeDelta = new Vector2(width, height);
    }

    void LateUpdate()
    {
        // Lay the row out again whenever its width changes.
        if (Mathf.Abs(((RectTransform)transform).rect.width - previousWidth) > 0.1f) RefreshLayout();
    }
}

/// <summary>A dead tree that breaks for good after enough hits and stays gone
/// through saved world progress.</summary>
public class DeadTreeBreak : MonoBehaviour
{
    public GameObject poof;

    /// <summary>
    /// OnHit still compares against this field.
    /// </summary>
    [Obsolete("Tree hit counts are controlled by breakableLogic (3-5 hits).")]
    public int hitsToBreak = 3;

    private int hitCount;
    private bool isBreaking;

    void Start()
    {
        // Restore runs at start so a tree that was already broken stays gone after loading.
        ResourceWorldProgress.Ensure(gameObject).Restore(null);
    }

    public void OnHit()
    {
        if (isBreaking) return;
        hitCount++;
        if (hitCount >= hitsToBreak)
        {
            BreakPermanently();
        }
    }

    public void BreakPermanently()
    {
        // Guards against breaking twice, since both OnHit and outside callers can reach this
        // method.
        if (isBreaking) return;
        isBreaking = true;
        // Depletion is saved before the destroy is scheduled, so the break is kept even if the
        // object goes away before the delay ends.
        ResourceWorldProgress.Ensure(gameObject).RecordDepleted(null, null);
        CardenEarningEvents.WorldCompleted("cleanup", transform);
        CardenSfx.PlayGroup("TreeFall", null, 1f, 1f, true);

        StartCoroutine(FinishPermanentBreak());
    }

    private System.Collections.IEnumerator FinishPermanentBreak()
    {
        // Short pause so the fall sound begins before the poof effect and the removal.
        yield return new WaitForSeconds(0.35f);

        if (poof != null)
        {
            GameObject fx = Instantiate(poof, transform.position, transform.rotation);
            Destroy(fx, 1f);
        }

        Destroy(gameObject);
    }
}
