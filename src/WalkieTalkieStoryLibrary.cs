/*
 * Holds the outgoing and incoming story text assets behind one static Instance. The first copy to
 * wake claims it, later duplicates destroy their GameObject, and destroying the owner clears the
 * slot.
 */
using UnityEngine;

public class WalkieTalkieStoryLibrary : MonoBehaviour
{
    public static WalkieTalkieStoryLibrary Instance { get; private set; }

    public TextAsset outgoingStory;
    public TextAsset incomingStory;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        if (Instance == null)
            Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
