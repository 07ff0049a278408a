using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Counts down named groups of objects to clear (dead foliage patches, the boat items to pack):
/// a member counts as cleared once it is destroyed or inactive. Each change is reported with the
/// group that changed.
/// </summary>
public class DeadFoliageManager : MonoBehaviour
{
    [Serializable]
    public class FoliageGroup
    {
        public string groupName;
        public List<GameObject> members = new List<GameObject>();
        [NonSerialized] public int currentCount;
        [NonSerialized] public int totalCount;
    }

    public List<FoliageGroup> groups = new List<FoliageGroup>();

    public static event Action OnProgressUpdated;
    public static FoliageGroup lastChangedGroup;

    void Start()
    {
        foreach (FoliageGroup group in groups)
        {
            group.totalCount = group.members.Count;
            group.currentCount = Remaining(group);
        }
    }

    void Update()
    {
        foreach (FoliageGroup group in groups)
        {
            int remaining = Remaining(group);
            if (remaining == group.currentCount) continue;
            group.currentCount = remaining;
            lastChangedGroup = group;
            OnProgressUpdated?.Invoke();
        }
    }

    void OnDestroy()
    {
        if (groups.Contains(lastChangedGroup)) lastChangedGroup = null;
    }

    static int Remaining(FoliageGroup group) => group.members.FindAll(m => m != null && m.activeInHierarchy).Count;
}
