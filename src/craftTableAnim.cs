/*
 * Exposes animation hooks for opening, closing and switching crafting recipes, but every method
 * body is empty, so calls have no effect.
 */
using UnityEngine;
using DG.Tweening;

public class craftTableAnim : MonoBehaviour
{
    private CraftTableCam CraftTableCam;

    public bool activateCraftTable = false;


    public void craftingCardAnimationOpen()
    {
    }

    public void craftingCardAnimationClose()    
    {
    }

    public void OnRecipeSwitch()
    {
    }

    void Start()
    {
    }

    void Update()
    {
    }

}
