/*
 * Saves and restores which prefab variant replaced a broken fence. The key comes from the fence's
 * world id. Record stores the prefab name as versioned JSON. Restore rebuilds the repaired fence
 * from the breakable's prefab list and hides the original.
 */
using UnityEngine;

public static class FenceWorldProgress
{
    public static string Key(Transform fence) { return "Fence.v1." + CardenEarningEvents.WorldId(fence); }
    [System.Serializable]
    private sealed class State { public int version = 1; public string variant; }
    public static void Record(string key, GameObject prefab)
    {
        CardenSave.SetString(key, JsonUtility.ToJson(new State { variant = prefab.name })); CardenSave.Save();
    }
    public static GameObject Restore(breakableLogic fence, string key)
    {
        // Restoring is only tried on a fence that has not broken yet and still has its breakable
        // item.
        if (fence == null || fence.hasTriggeredBreak || fence.breakableItem == null) return null;
        string json = CardenSave.GetString(key, "");
        if (string.IsNullOrEmpty(json)) return null;
        // Unreadable JSON logs a warning and yields null instead of throwing.
        State saved; try { saved = JsonUtility.FromJson<State>(json); }
        catch (System.Exception exception) { Debug.LogWarning("Could not load repaired fence: " + exception.Message); return null; }
        // Saves from another version or without a variant name are ignored.
        if (saved == null || saved.version != 1 || string.IsNullOrEmpty(saved.variant)) return null;
        // The variant is matched by prefab name against AllRockPrefabs. A null list is treated as
        // empty.
        GameObject prefab = System.Array.Find(fence.breakableItem.AllRockPrefabs ?? System.Array.Empty<GameObject>(),
            candidate => candidate != null && candidate.name == saved.variant);
        if (prefab == null) { Debug.LogWarning("Saved fence variant is unavailable: " + saved.variant, fence); return null; }
        GameObject repaired = Object.Instantiate(prefab, fence.transform.position, fence.transform.rotation, fence.transform.parent);
        repaired.transform.localScale = fence.transform.localScale;
        FenceRepairReplacement.Fit(fence.gameObject, repaired);
        // Marking the fence as broken and deactivating it stops a second restore or a later break
        // from acting on it again.
        fence.hasTriggeredBreak = true; fence.gameObject.SetActive(false);
        return repaired;
    }
}
