/*
 * An asset, creatable from the editor, listing the stage prefabs that FinalPotLogic steps through
 * in order.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "FinalPotScriptable", menuName = "Scriptable Objects/FinalPotScriptable")]
public class FinalPotScriptable : ScriptableObject
{
    public GameObject[] stages;
}
