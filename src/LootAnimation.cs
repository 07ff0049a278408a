/*
 * Holds a flag object and move distance and duration settings, and Start does nothing.
 */
using UnityEngine;

public class LootAnimation : MonoBehaviour
{
    public GameObject flag;

    public float moveDistance = 1f;
    public float moveDuration = 1f;
    void Start()
    {
    }

}
