/*
 * Passes a fence-hammer impact on to the UseHammerTool on this object or on a parent.
 */
using UnityEngine;

public sealed class FenceHammerImpactRelay : MonoBehaviour
{
    public void OnFenceHammerImpact()
    {
        UseHammerTool tool = GetComponentInParent<UseHammerTool>();
        if (tool != null) tool.MarkImpact();
    }
}
