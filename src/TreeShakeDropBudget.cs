/*
 * Keeps three limits on hand-shake drops: a 60 second cooldown per tree key, a 20 second gap
 * between any two drops, and at most four drops in any 180 second window. CanDrop checks all three
 * and RecordDrop starts them. Capture and Restore convert the absolute times to and from seconds
 * remaining for saving.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Limits shake drops per tree, across all trees, and within a rolling window.
/// </summary>
public sealed class TreeShakeDropBudget
{
    private const double TreeCooldown = 60d;
    private const double GlobalCooldown = 20d;
    private const double Window = 180d;
    private const int MaxDropsPerWindow = 4;

    private readonly Dictionary<string, double> nextTreeDrop = new Dictionary<string, double>();
    private readonly Queue<double> recentDrops = new Queue<double>();
    private double nextGlobalDrop;

    public void Capture(TreeAppleDrop.SaveState state, double now)
    {
        foreach (var pair in nextTreeDrop)
            if (pair.Value > now)
                state.shakes.Add(new TreeAppleDrop.TimerState { key = pair.Key, remaining = pair.Value - now });
        // The global gap is written even when it is zero; Restore ignores a non-positive value.
        state.global = Math.Max(0d, nextGlobalDrop - now);
        foreach (double drop in recentDrops)
            if (drop + Window > now) state.rolling.Add(drop + Window - now);
    }

    public void Restore(TreeAppleDrop.SaveState state, double now)
    {
        Clear();
        foreach (var row in state.shakes ?? new List<TreeAppleDrop.TimerState>())
            if (row != null && !string.IsNullOrEmpty(row.key) && TreeAppleDrop.ValidRemaining(row.remaining))
                nextTreeDrop[row.key] = now + Math.Min(TreeCooldown, row.remaining);
        if (TreeAppleDrop.ValidRemaining(state.global))
            nextGlobalDrop = now + Math.Min(GlobalCooldown, state.global);
        var rolling = new List<double>(state.rolling ?? new List<double>());
        // Sorting ascending keeps the queue oldest first, which the front-only expiry in CanDrop
        // relies on. For example, 30 remaining at now 100 becomes a drop time of 100 + 30 - 180 =
        // -50.
        rolling.Sort();
        foreach (double remaining in rolling)
            if (TreeAppleDrop.ValidRemaining(remaining))
                recentDrops.Enqueue(now + Math.Min(Window, remaining) - Window);
    }

    public bool CanDrop(string tree, double now)
    {
        while (recentDrops.Count > 0 && now - recentDrops.Peek() >= Window) recentDrops.Dequeue();
        return now >= nextGlobalDrop && recentDrops.Count < MaxDropsPerWindow &&
               (!nextTreeDrop.TryGetValue(tree, out double ready) || now >= ready);
    }

    public void RecordDrop(string tree, double now)
    {
        nextTreeDrop[tree] = now + TreeCooldown;
        nextGlobalDrop = now + GlobalCooldown;
        recentDrops.Enqueue(now);
    }

    public void Clear()
    {
        nextTreeDrop.Clear();
        recentDrops.Clear();
        nextGlobalDrop = 0d;
    }
}
