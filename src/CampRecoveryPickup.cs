using UnityEngine;

/// <summary>
/// Supply pickup marker that reports its slot to the owning supplies
/// controller when collected.
/// </summary>
public sealed class CampRecoveryPickup : MonoBehaviour
{
    public CampRecoverySupplies owner;
    public int slot;
    public void RecordCollected()
    {
        // A pickup with no owner collects nothing.
        if (owner != null) owner.Collected(slot);
    }
}
