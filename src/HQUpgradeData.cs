/*
 * Asset holding an HQ's upgrade level and its stored logs, coal and coins.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "HQUpgradeData", menuName = "Renlania/HQ Upgrade Data")]
public class HQUpgradeData : ScriptableObject
{
    public int upgradeLevel;
    public int logs;
    public int coal;
    public int coins;
}
