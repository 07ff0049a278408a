/*
 * Tracks the one bug the player is currently near and runs the alert, catch and removal flows for
 * it. Trigger contact or an external caller reaches OnBugEnter, which records bugLogic,
 * collidingBug and that bug's alert bubble and image; OnBugExit clears them only for the same bug.
 * Catch calls resolve the target from collidingBug or, failing that, the last raycast hit, then
 * TryCatchBug destroys the bug, records rewards and progress, plays effects and spends net
 * durability. A single static Instance is kept, and later copies disable themselves in Awake.
 */
using UnityEngine;

public class PlayerBugDetector : MonoBehaviour
{
    public BugCollector bugCollector;
    public AudioSource bugCatchAudioSource;
    public AudioClip bugCatchSoundFX;

    // Tracks the bug currently being collided with
    public BugReactionLogic bugLogic;

    public GameObject alertBubble;
    public SpriteRenderer alertImage;

    public GameObject SwipeFX;
    public GameObject coinFX;

    // Tracks the currently colliding bug GameObject, for JournalEntries and the like
    public GameObject collidingBug;


    public GameObject FailPoof;
    public GameObject CatchPoof;

    public static PlayerBugDetector Instance { get; private set; }

    /// <summary>
    /// Re-claims Instance when the first holder was destroyed and this copy is enabled again.
    /// </summary>
    void OnEnable()
    {
        if (Instance == null)
            Instance = this;
    }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }

        Instance = this;
    }



    public void OnBugEnter(GameObject hitObj)
    {
        // The bug component is looked up on the parents, so a hit on a child collider still
        // resolves to its bug. Bugs without runtimeData are ignored.
        BugReactionLogic candidate =
            hitObj != null && hitObj.activeInHierarchy
                ? hitObj.GetComponentInParent<BugReactionLogic>()
                : null;

        if (candidate == null || candidate.runtimeData == null)
            return;

        // Switching straight to a different bug hides the previous bug's bubble before the
        // references are replaced.
        if (bugLogic != candidate && alertBubble != null)
        {
            alertBubble.SetActive(false);
        }

        bugLogic = candidate;
        collidingBug = hitObj;
        alertBubble = candidate.AlertBubble;
        alertImage = candidate.AlertImage;

        if (alertBubble != null)
            alertBubble.SetActive(true);

        if (alertImage != null)
        {
            BugData data = candidate.runtimeData;

            // Sprite chosen by repath count: 0 or 1 gives repathSprite1, 2 gives repathSprite2,
            // and 3 or more gives repathSprite3.
            alertImage.sprite = data.RepathCount >= 3
                ? data.repathSprite3
                : data.RepathCount == 2
                    ? data.repathSprite2
                    : data.repathSprite1;
        }

        candidate.bugReaction();
    }


    // Trigger contact with a bug starts the same alert flow as a ray cast hit.
    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("QuickGroundBug"))
        {
            Debug.Log("[BugDetector] Collided with bug via trigger: " + other.name);
            OnBugEnter(other.gameObject);
        }
    }

    // Leaving the trigger ends the alert for that bug.
    void OnTriggerExit(Collider other)
    {
        OnBugExit(other != null ? other.gameObject : null);
    }

    public void OnBugExit(GameObject hitObj)
    {
        if (hitObj == null)
            return;

        BugReactionLogic candidate = hitObj.GetComponentInParent<BugReactionLogic>();

        // Do not allow stale colliders from another bug to clear current state
        if (candidate == null || candidate != bugLogic)
            return;

        if (alertBubble != null)
            alertBubble.SetActive(false);

        alertBubble = null;
        alertImage = null;
        bugLogic = null;
        collidingBug = null;

        // A released bug returns to Wander unless it is already running away.
        if (candidate.isActiveAndEnabled && candidate.currentState != BugReactionLogic.BugState.Run)
            candidate.SetState(BugReactionLogic.BugState.Wander);
    }

    // implements catch check in BugReactionLogic
    public void catchBugCheck()
    {
        // Prefers the bug touched by trigger or ray, falling back to RaycastShowAlert's last hit.
        GameObject hitObj = collidingBug;
        if (hitObj == null)
            hitObj = RaycastShowAlert.Instance != null ? RaycastShowAlert.Instance.lastHitObject : null;

        if (hitObj == null || !hitObj.CompareTag("QuickGroundBug"))
        {
            Debug.LogWarning("No bug available to catch.");
            return;
        }

        BugReactionLogic bug = hitObj.GetComponentInParent<BugReactionLogic>();

        if (bug != null)
        {
            bug.CatchBugCheckSystem();
            Debug.Log("Catch check triggered for " + hitObj.name);
        }
        else
        {
            Debug.LogWarning(hitObj.name + " missing BugReactionLogic!");
        }
    }

    public void CaughtBug()
    {
        GameObject hitObj = collidingBug != null
            ? collidingBug
            : RaycastShowAlert.Instance != null
                ? RaycastShowAlert.Instance.lastHitObject
                : null;

        TryCatchBug(hitObj);
    }

    public bool TryCatchBug(GameObject hitObj)
    {
        // A catch needs an active, tagged bug with baseData, an assigned collector, the Net as the
        // current tool, and an equipped net card that can still spend durability. Otherwise it
        // returns false and changes nothing.
        if (hitObj == null || !hitObj.activeInHierarchy || !hitObj.CompareTag("QuickGroundBug"))
            return false;

        BugReactionLogic bug = hitObj.GetComponentInParent<BugReactionLogic>();
        if (bug == null || bug.baseData == null || bugCollector == null)
            return false;

        ToolSystem tools = ToolSystem.Instance;
        CardID tool = tools != null
            ? tools.EquippedToolCard(ToolSystem.ToolType.Net)
            : null;
        if (tools == null || tools.currentTool != ToolSystem.ToolType.Net
            || tool == null || !tool.CanUseDurability)
        {
            return false;
        }

        GameObject bugObject = bug.gameObject;
        Collider hitCollider = hitObj.GetComponent<Collider>();
        // The effect position is read before the bug is destroyed.
        Vector3 catchPosition = hitCollider != null
            ? hitCollider.bounds.center
            : hitObj.transform.position;

        // Hide before destroying because BugReactionLogic runs cleanup on OnDestroy.
        bugObject.SetActive(false);
        Destroy(bugObject);

        FieldGuideProgress.RecordBugCatch(bug.baseData);
        CardenLootRewards.AwardBug(bug.baseData);
        CecilBugLesson.RecordCaught(bug.baseData);
        CardenMilestoneRewards.BugDiscovered(bug.baseData);
        CardenMilestoneRewards.ActiveToolUsed();

        string caughtBugName = bug.baseData.bugName;
        // When the collector does not already list this bug name, it is marked found and the quest
        // complete notification and drop-down play as well.
        bool wasNewForProgress = bugCollector.IsBugFound(caughtBugName);
        if (!wasNewForProgress)
        {
            bugCollector.MarkBugFound(caughtBugName);
        }

        if (NotificationManager.Instance != null)
        {
            NotificationManager.Instance.ShowBugCaughtNotification(caughtBugName, null, false);
            if (!wasNewForProgress)
            {
                NotificationManager.Instance.PlayQuestNotificationComplete(caughtBugName);
                NotificationManager.Instance.ShowQuestDropDown();
            }
        }

        if (CatchPoof != null)
            Instantiate(CatchPoof, catchPosition, Quaternion.identity);

        if (SwipeFX != null)
        {
            GameObject swipe = Instantiate(SwipeFX, catchPosition, SwipeFX.transform.rotation);
            swipe.name = "Bug catch white swipe";
            swipe.SetActive(true);

            foreach (ParticleSystem particle in swipe.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.MainModule main = particle.main;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                particle.Play(false);
            }
        }

        if (coinFX != null)
            Instantiate(coinFX, catchPosition, coinFX.transform.rotation);

        // Clears the alert state only if the caught bug is the tracked one, so an unrelated
        // tracked bug keeps its bubble.
        if (bugLogic == bug)
            OnBugExit(hitObj);

        PlaySFX();

        // One durability is spent per catch, after the effects. A net that breaks sends the player
        // back to hand.
        tool.SpendDurability(1);
        HUDLogic.Instance?.RefreshToolDurabilityHUD();
        if (tool.isBroken)
            tools.HandleBrokenToolAndReturnToHand();
        BugSpawnManager.Instance?.NotifyBugCaught(bugObject);
        return true;
    }

    public void DestroyBug()
    {
        DestroyBug(bugLogic);
    }

    public void DestroyBug(BugReactionLogic owner)
    {
        // Removes the bug only when its runtime data has shouldDestroy set, showing FailPoof and
        // clearing any alert first.
        if (owner == null
            || !owner.gameObject.activeInHierarchy
            || owner.runtimeData == null
            || !owner.runtimeData.shouldDestroy)
        {
            return;
        }
 
        if (FailPoof != null)
            Instantiate(FailPoof, owner.transform.position, Quaternion.identity);

        OnBugExit(owner.gameObject);
        owner.gameObject.SetActive(false);
        Destroy(owner.gameObject);
    }

    /// <summary>
    /// Hides any open bubble and drops all tracked references so nothing stale survives
    /// re-enabling.
    /// </summary>
    void OnDisable()
    {
        if (alertBubble != null)
        {
            alertBubble.SetActive(false);
        }

        alertBubble = null;
        alertImage = null;
        bugLogic = null;
        collidingBug = null;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void PlaySFX()
    {
        // Prefers the shared sound manager and uses the local AudioSource only when no manager
        // exists.
        if (soundManager.Instance != null)
        {
            soundManager.Instance.PlaySFX("BugCatch");
            return;
        }

        // Fallback if the current scene does not have the new DontDestroyOnLoad SFXPool yet.
        if (bugCatchSoundFX != null && bugCatchAudioSource != null)
        {
            bugCatchAudioSource.PlayOneShot(bugCatchSoundFX);
        }
    }
}
