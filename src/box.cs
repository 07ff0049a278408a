/*
 * Empty MonoBehaviour whose Start and Update do nothing.
 */
using UnityEngine;

public class box : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
