/*
 * Registry asset of BugData that records and answers which bugs the player has found, matching
 * entries by bugName. Marking a bug found sets the flag on the matching asset, plays the discovery
 * sounds only the first time, records field-guide progress, and copies the flag onto matching
 * runtime bug instances in the scene.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "BugCollection", menuName = "ScriptableObjects/BugCollection")]
public class BugCollector : ScriptableObject
{
    [Header("All Registered Bugs")]
    public List<BugData> allBugs = new List<BugData>();

    public void MarkBugFound(string bugName)
    {
        // Because of the break, only the first entry with this name is updated.
        foreach (var bug in allBugs)
        {
            if (bug != null && bug.bugName == bugName)
            {
                if (!bug.isFound)
                {
                    CardenSfx.Play(49, null, 1f);
                    CardenSfx.Play(50, null, .5f);
                }
                bug.isFound = true;
                FieldGuideProgress.Record(bug);
                Debug.Log("Bug marked as found: " + bug.bugName);
                break;
            }
        }

        // Update any runtime instances
        var allRuntimeBugs = FindObjectsByType<BugReactionLogic>(FindObjectsSortMode.None);
        foreach (var runtime in allRuntimeBugs)
        {
            // This runs even when no registry entry matched, so runtime copies are flagged by name
            // alone.
            if (runtime.runtimeData != null && runtime.runtimeData.bugName == bugName)
            {
                runtime.runtimeData.isFound = true;
            }
        }
    }

    public bool IsBugFound(string bugName)
    {
        foreach (var bug in allBugs)
        {
            if (bug != null && bug.bugName == bugName)
                return bug.isFound;
        }
        return false;
    }

    public int GetFoundCount()
    {
        int count = 0;
        foreach (var bug in allBugs)
        {
            if (bug != null && bug.isFound)
                count++;
        }
        return count;
    }

    public float GetCompletionPercent()
    {
        // Null entries are left out of the total, just as GetFoundCount skips them; for example, 3
        // found out of 12 gives 25.
        int total = allBugs.FindAll(bug => bug != null).Count;
        if (total == 0) return 0f;
        return (float)GetFoundCount() / total * 100f;
    }
}
