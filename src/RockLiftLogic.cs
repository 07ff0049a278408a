/*
 * Empty component; its Start and Update methods do nothing.
 */
using UnityEngine;

public class RockLiftLogic : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
