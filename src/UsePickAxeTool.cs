using UnityEngine;
using DG.Tweening;

public class UsePickAxeTool : MonoBehaviour
{
    public Animator animator;

    // I know this code is a bit dogshit but we'll work around it.
    void Awake()
    {
        particleLogic.SuppressLoot(gameObject);
        // Passing true also finds an Animator on an inactive child.
        animator = GetComponentInChildren<Animator>(true);
    }
}
