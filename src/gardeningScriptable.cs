/*
 * Stores a stage number and a selected cell index, both starting at zero.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "gardeningScriptable", menuName = "Scriptable Objects/gardeningScriptable")]
public class gardeningScriptable : ScriptableObject
{
    public int currentStage = 0;
    public int currentSelectedCell = 0;

}
