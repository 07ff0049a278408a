/*
 * Holds a public reference from this component to another scene object.
 */
using UnityEngine;

public class PlacedCardLink : MonoBehaviour
{
    public GameObject linkedObject;
}
