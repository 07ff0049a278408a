/*
 * Once the scene named Main loads, turns off every radio manager and the control hints, then waits
 * in a coroutine for the card manager, the player and Cecil, giving up after 45 real seconds. It
 * then stages the scene: Cecil roams around the NavMesh point nearest PondShore, up to four ground
 * bugs spawn around that point, and a single screenshot follows. Setting ready hands control to
 * LateUpdate. LateUpdate latches whether Cecil has moved or observed, and every two unscaled
 * seconds passes a text snapshot to CardenPreviewStatus, whose background task drops snapshots
 * that arrive while a write is still running.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

// Developer-only startup capture: stages Cecil and a few ground bugs at the pond
// shore, then writes periodic status snapshots and one screenshot.
public sealed class CardenPondToolsPreview : MonoBehaviour
{
    public static readonly Vector3 PondShore = new Vector3(953f, 50.15f, 260f);

    public static string ProfileRoot => Path.Combine(Application.persistentDataPath,
        "Pond-Tools-Preview-2026-10-27-R2");

    NPCMoveTest cecil;
    Vector3 firstCecilPosition;
    /// <summary>
    /// These flags are combined with |= each frame, so once true they stay true for the rest of the
    /// run.
    /// </summary>
    bool sawMovement, sawObservation;
    float nextStatus;
    bool ready;

    void Awake()
    {
        SceneManager.sceneLoaded += SceneLoaded;
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= SceneLoaded;
    }

    void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "Main")
            return;
        foreach (WalkieTalkieManager radio in FindObjectsByType<WalkieTalkieManager>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            radio.enabled = false;
        LiveControlPromptRow.ShowControlHints = false;
        StartCoroutine(Configure());
    }

    System.Collections.IEnumerator Configure()
    {
        float deadline = Time.realtimeSinceStartup + 45f;
        while (CardManager.Instance == null || playerMovement.Instance == null ||
               TutorialDialogueManager.Instance?.NPCCecil == null)
        {
            if (Time.realtimeSinceStartup > deadline)
            {
                Debug.LogError("POND_PREVIEW_FAILED startup timed out");
                yield break;
            }
            yield return null;
        }
        yield return new WaitForSeconds(3f);
        cecil = TutorialDialogueManager.Instance.NPCCecil.GetComponent<NPCMoveTest>();
        // This write is ignored, like any CardenSave write, while writes are suspended or recovery
        // is required.
        CardenSave.SetInt("Cecil.Visits.v1.Started", 0);
        cecil.ReturnForHQMeeting();
        yield return null;
        NavMeshAgent cecilAgent = cecil.GetComponent<NavMeshAgent>();
        NavMeshQueryFilter filter = new NavMeshQueryFilter
        {
            agentTypeID = cecilAgent.agentTypeID,
            areaMask = cecilAgent.areaMask
        };
        // The roam is tried only when sampling found a point within 4 units, and either failure
        // ends setup without ever marking ready.
        if (!NavMesh.SamplePosition(PondShore, out NavMeshHit shoreHit, 4f, filter) ||
            !cecil.BeginAmbientRoam(shoreHit.position, 8f))
        {
            Debug.LogError("POND_PREVIEW_FAILED no reachable pond shore");
            yield break;
        }
        firstCecilPosition = cecil.transform.position;
        SpawnNearbyBugs(shoreHit.position, filter);
        NPCSharedLogic npcLogic = cecil.GetComponent<NPCSharedLogic>();
        if (npcLogic != null && npcLogic.dialogueData != null && DialogueManager.Instance != null)
            DialogueManager.Instance.npcStoryProgress[npcLogic.dialogueData] = 12;
        if (lightingManager.Instance != null)
            lightingManager.Instance.SetDeveloperPreviewTime(true, 150f, 0f);
        LiveControlPromptRow.ShowControlHints = false;
        ready = true;
        Debug.Log($"POND_PREVIEW_READY tools={ToolCount()} " +
                  $"player={playerMovement.Instance.transform.position} Cecil={cecil.transform.position}");
        yield return new WaitForSeconds(3f);
        ScreenCapture.CaptureScreenshot(Path.Combine(ProfileRoot, "pond-preview.png"));
    }

    void SpawnNearbyBugs(Vector3 shore, NavMeshQueryFilter filter)
    {
        // Keeps only walking, non-water, demo, daytime bugs that have a prefab. Distinct drops
        // repeated references and Take caps the list at four, so fewer appear if fewer qualify.
        BugData[] bugs = Resources.FindObjectsOfTypeAll<BugData>()
            .Where(b => b != null && b.bugPrefab != null && !b.isFlying && b.bugType != BugData.BugType.Water &&
                        b.availableInDemo && b.canSpawnDay)
            .Distinct().Take(4).ToArray();
        // Each bug instantiated under this inactive parent starts inactive, so its components do
        // not wake until it has been configured with its agents off. Each bug is then unparented
        // and activated, which leaves the group empty by the time it is destroyed.
        GameObject group = new GameObject("Pond preview bugs");
        group.SetActive(false);
        int spawned = 0;
        for (int i = 0; i < bugs.Length; i++)
        {
            // Bug i sits at an angle of i×1.6 radians: 1.8 units out for the first bug and 3 for
            // the rest. So i=0 gives (1.8, 0, 0) and i=1 gives about (-0.09, 0, 3.0).
            Vector3 offset = new Vector3(Mathf.Cos(i * 1.6f), 0f, Mathf.Sin(i * 1.6f)) *
                             (i == 0 ? 1.8f : 3f);
            // A spot is used only if it lies within 1.5 units of the NavMesh and grounding
            // succeeds. A failed spot skips that bug, so spawned can end up below bugs.Length.
            if (NavMesh.SamplePosition(shore + offset, out NavMeshHit hit, 1.5f, filter) &&
                GroundBugGrounding.TrySpawnPosition(hit.position, out Vector3 position))
            {
                GameObject bug = Object.Instantiate(bugs[i].bugPrefab, position,
                    bugs[i].bugPrefab.transform.rotation, group.transform);
                foreach (NavMeshAgent agent in bug.GetComponentsInChildren<NavMeshAgent>(true))
                    agent.enabled = false;
                BugRuntimeSetup.Configure(bug, bugs[i]);
                bug.transform.SetParent(null, true);
                bug.SetActive(true);
                spawned++;
            }
        }
        Object.Destroy(group);
        Debug.Log($"POND_PREVIEW_BUGS {spawned}");
    }

    /// <summary>
    /// Counts distinct idNumber values among unlocked Tool cards with a positive quantity, so two
    /// entries sharing an idNumber count once. Returns 0 when there is no card manager.
    /// </summary>
    int ToolCount()
    {
        if (CardManager.Instance == null)
            return 0;
        return CardManager.Instance.cardIDs
            .Where(c => c != null && CardManager.MatchesDeveloperCardFilter(c, CardID.CardType.Tool) &&
                        c.quantity > 0 && !c.isLocked)
            .Select(c => c.idNumber).Distinct().Count();
    }

    void LateUpdate()
    {
        LiveControlPromptRow.ShowControlHints = false;
        if (!ready || cecil == null)
            return;
        sawMovement |= Vector3.Distance(cecil.transform.position, firstCecilPosition) > 0.5f;
        sawObservation |= cecil.IsObserving;
        // Status is written at most once per two unscaled seconds, while the flags above still
        // update every frame. Because nextStatus starts at 0, the first write happens on the first
        // ready frame.
        if (Time.unscaledTime < nextStatus)
            return;
        nextStatus = Time.unscaledTime + 2f;
        NavMeshAgent agent = cecil.GetComponent<NavMeshAgent>();
        CardenPreviewStatus.Write(Path.Combine(ProfileRoot, "preview-status.txt"),
            $"frame={Time.frameCount}\ntools={ToolCount()}\ncontrolHints={LiveControlPromptRow.ShowControlHints}\n" +
            $"input={playerMovement.Instance.CanMoveNow}\nCecil={cecil.transform.position}\n" +
            $"state={cecil.GetState()}\nonNavMesh={(agent.enabled && agent.isOnNavMesh)}\n" +
            $"moved={sawMovement}\nobserved={sawObservation}\nnearbyBugs={FindObjectsByType<BugReactionLogic>(FindObjectsSortMode.None).Count(b => Vector3.Distance(b.transform.position, cecil.transform.position) < 12f)}");
    }
}

// Writes status snapshots on a background task; the in-flight guard drops
// (rather than queues) overlapping requests.
public static class CardenPreviewStatus
{
    /// <summary>
    /// A call made while the previous write is running is dropped, not queued, so the file can skip
    /// snapshots. A finished write that faulted is logged once before the new task replaces it.
    /// </summary>
    public static void Write(string path, string snapshot)
    {
        if (pending != null && !pending.IsCompleted)
            return; // a previous snapshot is still flushing
        if (pending != null && pending.IsFaulted)
            Debug.LogException(pending.Exception);
        pending = System.Threading.Tasks.Task.Run(() => File.WriteAllText(path, snapshot));
    }
    static System.Threading.Tasks.Task pending;
}
