/*
 * Asset that names a group of bugs and lists the BugData that can appear in that group.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "BugCategory", menuName = "ScriptableObjects/BugCategory")]
public class BugCategory : ScriptableObject
{
    [Header("Bug Type Info")]
    public string GroupName;    

    [Header("Available Bugs in this Zone")]
    public List<BugData> possibleBugs;
}
