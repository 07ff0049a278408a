/*
 * Declares an empty MonoBehaviour that adds no fields or behaviour.
 */
using UnityEngine;
using UnityEngine.InputSystem;
public class ObjectMover : MonoBehaviour
{
    
    

}
