/*
 * Holds craft menu, printed-card rigidbody and print-point references, and its three methods have
 * empty bodies.
 */
using UnityEngine;
using DG.Tweening;

public class craft_Menu_Manager : MonoBehaviour
{
    public GameObject craft_Menu;
    public Rigidbody printedCard;
    public Transform print_Point;
    public void test()
    {
    }
    public void barSlide()
    {
    }
    void Start()
    {
    }
}
