/*
 * Start and Update contain no code, so the component performs no work.
 */
using UnityEngine;

public class NPCStoryManager : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {

    }
}
