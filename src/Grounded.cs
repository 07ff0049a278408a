/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using UnityEngine.AI;

public class Grounded : MonoBehaviour
{
   
}
