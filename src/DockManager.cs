using System.Collections;
using UnityEngine;

public class DockManager : MonoBehaviour
{
    // Only the first live dock manager is kept.
    public static DockManager Instance;
    public DockUpgradeTerminal dock;
    private bool startingProject;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // Progress is initialised before the reveal check, so a dock that stays hidden is
        // initialised too.
        if (dock != null)
            dock.InitializeProgress();

        // Show the dock if a reveal is pending in the save.
        if (dock != null && CardenSave.GetInt("Upgrades.Dock.RevealPending.v1", 0) != 0)
            dock.gameObject.SetActive(true);
    }

    public void startDockProjectBasic()
    {
        // The flag blocks a second coroutine while the first waits its frame.
        if (dock == null || startingProject)
            return;

        startingProject = true;
        StartCoroutine(ActivateAndUpgrade());
    }

    private IEnumerator ActivateAndUpgrade()
    {
        try
        {
            dock.gameObject.SetActive(true);

            // Wait one frame so the activated dock can initialise.
            yield return null;

            // The dock may be destroyed during the waited frame.
            if (dock != null)
                dock.StartConstructionProject(true);
        }
        finally
        {
            // Clears the flag even when StartConstructionProject throws, so later starts are not
            // blocked.
            startingProject = false;
        }
    }
}
