using UnityEngine;
using DG.Tweening;

public class UseSlingShot : MonoBehaviour
{
    public Animator animator;

    // I know this code is a bit dogshit but we'll work around it.
    void Awake()
    {
        // Searches this object and its active children only. An Animator on an inactive child is
        // not found.
        animator = GetComponentInChildren<Animator>();
    }
}
