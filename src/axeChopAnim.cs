/*
 * Empty MonoBehaviour; its Start and Update do nothing.
 */
using UnityEngine;

public class axeChopAnim : MonoBehaviour
{
    void Start()
    {

    }
    void Update()
    {

    }
}
