using UnityEngine;

/// <summary>
/// Holds the tree targeted by an axe swing until the swing's impact animation
/// event, then applies the hit to that tree.
/// </summary>
public sealed class TreeChopImpactRelay : MonoBehaviour
{
    private GameObject target;
    private Vector3 direction;

    /// <summary>
    /// A new arm replaces any earlier target; only the latest swing applies.
    /// </summary>
    public void Arm(GameObject tree, Vector3 hitDirection)
    {
        target = tree;
        direction = hitDirection;
    }

    public void Disarm() => target = null;

    // AxeChop's impact frame sends this to the component that owns the clip.
    public void OnTreeChopImpact()
    {
        GameObject tree = target;
        // Cleared first so a repeated animation event cannot hit twice.
        target = null;
        // Vines are cut with no durability or presentation checks.
        if (tree != null && tree.TryGetComponent(out VineAxeCuttable vine))
        {
            vine.CutAtAxeImpact();
            return;
        }
        if (tree == null || !tree.activeInHierarchy ||
            tree.GetComponent<TreeChopPresentation>() == null) return;
        var durability = tree.GetComponent<breakableLogic>();
        if (durability == null || durability.hasTriggeredBreak || durability.currentDurability <= 0) return;
        var tools = ToolSystem.Instance;
        if (tools == null || !tools.CanApplyAxeImpact(tree)) return;

        CardenSfx.Play(21);

        var shake = tree.GetComponent<TreeChopHitShake>();
        if (shake == null) shake = tree.AddComponent<TreeChopHitShake>();
        shake.Hit(direction);
        TreeHitLeaves.Emit(tree, false);
        CardenSfx.PlayGroup("TreeHitLeafRustle", tree.transform.position);
        // Apple roll comes before damage, so the hit that breaks the tree can still drop fruit.
        tree.GetComponent<TreeAppleDrop>()?.TryDropAtImpact();
        // Damage comes last, after every durability and tool check has passed.
        tools.ApplyAxeDamageAtImpact(tree);
    }

    private void OnDisable() => Disarm();
}
