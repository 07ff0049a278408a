/*
 * Gives other code a plot's interaction camera, preferring the assigned reference and otherwise a
 * child named "BreakableCamera", and turns off axe bubble sprites whenever the plot is enabled.
 */
using UnityEngine;

/// Holds the plot's world-fixed interaction camera and hides its obsolete
/// axe warning bubbles when enabled.
public sealed class FarmPlotInteractionReferences : MonoBehaviour
{
    public Transform interactionCamera;
    void OnEnable() { HideObsoleteAxeMarkers(gameObject); }

    public static int HideObsoleteAxeMarkers(GameObject plot)
    {
        int hidden = 0;
        foreach (SpriteRenderer r in plot.GetComponentsInChildren<SpriteRenderer>(true))
        {
            // Only a sprite named "AxeBubble" on an object named "Alert" is hidden; clearing the
            // sprite means a second pass finds nothing more to count.
            if (r.name != "Alert" || r.sprite == null || r.sprite.name != "AxeBubble") continue;
            r.enabled = false; r.sprite = null; hidden++;
        }
        return hidden;
    }

    public static Transform CameraFor(Transform root)
    {
        if (root == null) return null;
        var references = root.GetComponent<FarmPlotInteractionReferences>();
        if (references != null && references.interactionCamera != null)
            return references.interactionCamera;
        return root.Find("BreakableCamera");
    }
}
