// Stand-in for UnityEngine (LODGroup): plain replacement so the game's scripts run without Unity. Keeps its levels; draws nothing.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public void SetLODs(LOD[] scriptLODs) => lods = (LOD[])scriptLODs.Clone();
        public void RecalculateBounds() { }
    }
}
