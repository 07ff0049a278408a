using UnityEngine;

// Save state for the dock progression.
[CreateAssetMenu(fileName = "DockUpgradeData", menuName = "Carden/Dock Upgrade")]
public class DockUpgradeData : ScriptableObject
{
    /// <summary>
    /// Plain counters with no clamping; nothing here rejects negative values.
    /// </summary>
    public int upgradeLevel;
    public int logs;
    public int coal;
    public int coins;
}
