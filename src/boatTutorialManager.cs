/*
 * Shows only the checkpoint at currentIndex and hides the rest. AdvanceCheckpoint steps forward,
 * and HideCheckpoints turns them all off for good. One static Instance is kept, and duplicates are
 * destroyed.
 */
using UnityEngine;

public class boatTutorialManager : MonoBehaviour
{
    public static boatTutorialManager Instance;

    [SerializeField] GameObject[] checkpoints;
    public int currentIndex = 0;
    bool checkpointsHidden =false;

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void Start()
    {
        UpdateVisibility();
    }

    public void AdvanceCheckpoint()
    {
        if (checkpointsHidden)
        {
            return;
        }
        currentIndex++;

        // Past the last checkpoint the index keeps growing but visibility is not refreshed, so the
        // last checkpoint stays shown.
        if (currentIndex >= checkpoints.Length)
        {
            return;
        }

        UpdateVisibility();
    }

    void UpdateVisibility()
    {
        if (checkpoints == null) return;
        for (int i = 0; i < checkpoints.Length; i++)
        {
            if (checkpoints[i] != null)
                checkpoints[i].SetActive(!checkpointsHidden && i == currentIndex);
        }
    }

    public void HideCheckpoints()
    {
        checkpointsHidden = true;
        UpdateVisibility();
    }
}
