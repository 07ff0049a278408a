/*
 * Asset holding three GameObject references: nut, branch and coconut.
 */
using UnityEngine;

public sealed class TreeShakeLootTable : ScriptableObject
{
    public GameObject nut;
    public GameObject branch;
    public GameObject coconut;
}
