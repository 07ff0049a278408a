using UnityEngine;

/// <summary>
/// Marks a dead plant. It is loose foliage for loot and save purposes; with canDigWithShovel the
/// shovel can dig it out, leaving a hole.
/// </summary>
public sealed class DeadFoliage : MonoBehaviour
{
    public bool canDigWithShovel = true;
}
