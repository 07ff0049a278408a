/*
 * An asset, creatable from the editor, that holds an array of stage prefabs.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BedBuilding", menuName = "Stage System/Bed Build Data")]
public class FinalBedBuildScriptable : ScriptableObject
{
    public GameObject[] stagePrefabs;
}
