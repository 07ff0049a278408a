/*
 * An empty MonoBehaviour component with no fields and no behaviour.
 */
using UnityEngine;

public class FinalBedBuildObj : MonoBehaviour
{
    
}
