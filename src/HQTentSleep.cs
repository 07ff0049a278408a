using UnityEngine;

/// <summary>
/// Marks an HQ stage's sleep zone as HQ's own bed: sleeping there never packs it away like a camp
/// tent, it names its sleep cameras directly, and it can't be used while the HQ upgrade is building.
/// </summary>
public class HQTentSleep : MonoBehaviour
{
    public GameObject InnerCamera;
    public GameObject OuterCamera;

    /// <summary>
    /// Gives every HQ stage that holds a SleepZone its HQTentSleep, with the stage's "InnerCam" and
    /// "CameraComp" children as its sleep cameras. Stages already set up keep their component.
    /// </summary>
    public static void ConfigureHQ()
    {
        foreach (var terminal in FindObjectsByType<HQUpgradeTerminal>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            foreach (GameObject stage in new[] { terminal.basic, terminal.level2, terminal.level3 })
            {
                if (stage == null || stage.GetComponent<HQTentSleep>() != null) continue;
                bool hasBed = false;
                foreach (Collider c in stage.GetComponentsInChildren<Collider>(true)) hasBed |= c.CompareTag("SleepZone");
                if (!hasBed) continue;
                var hq = stage.AddComponent<HQTentSleep>();
                foreach (Transform child in stage.GetComponentsInChildren<Transform>(true))
                {
                    if (child.name == "InnerCam") hq.InnerCamera = child.gameObject;
                    if (child.name == "CameraComp") hq.OuterCamera = child.gameObject;
                }
            }
    }

    /// <summary>True for an HQ sleep target while the HQ upgrade is being built.</summary>
    public static bool IsUpgradeBlocked(GameObject target)
    {
        if (target == null || target.GetComponentInParent<HQTentSleep>(true) == null) return false;
        var terminal = FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);
        return terminal != null && terminal.IsBuilding;
    }
}
