using UnityEngine;

/// <summary>
/// A bool parameter that some animator controllers have and others lack: it is read and written
/// only where the controller declares it, so a missing parameter neither warns nor fails.
/// </summary>
public sealed class OptionalAnimatorBool
{
    readonly string name;
    readonly int hash;
    Animator checkedAnimator;
    RuntimeAnimatorController checkedController;
    bool present;

    public OptionalAnimatorBool(string name)
    {
        this.name = name;
        hash = Animator.StringToHash(name);
    }

    /// <summary>False when the animator is missing or lacks the parameter.</summary>
    public bool Get(Animator animator) => Has(animator) && animator.GetBool(hash);

    public void Set(Animator animator, bool value)
    {
        if (Has(animator) && animator.GetBool(hash) != value) animator.SetBool(hash, value);
    }

    // The lookup is redone only when the animator or its controller changes.
    bool Has(Animator animator)
    {
        if (animator == null || animator.runtimeAnimatorController == null) return false;
        if (animator == checkedAnimator && animator.runtimeAnimatorController == checkedController) return present;
        checkedAnimator = animator;
        checkedController = animator.runtimeAnimatorController;
        present = false;
        foreach (AnimatorControllerParameter parameter in animator.parameters)
            if (parameter.name == name && parameter.type == AnimatorControllerParameterType.Bool) present = true;
        return present;
    }
}
