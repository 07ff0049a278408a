/*
 * Shows dead-foliage quest progress in a drop-down alert. While enabled it handles
 * DeadFoliageManager.OnProgressUpdated by reading the static lastChangedGroup, whose currentCount
 * runs down toward zero. The first time a group reaches total−1 it counts as started, and reaching
 * zero or below counts as complete. Each group name fires these only once; anything else is an
 * update. Each case sets the text and icon, then shows the drop-down one frame later through
 * NotificationManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class QuestAlertLogic : MonoBehaviour
{
    // ---- Sprites ----
    public Image QuestDropDownIcon;
    // Single source of truth for the in-game quest-update logo. The same sprite
    // backs every drop-down state (new quest / update / collected / complete).
    // Assign it once in the Inspector if editing the scene, or drop a sprite into
    // Resources at "UI/QuestUpdateLogo" to have it applied at runtime instead.
    public Sprite QuestDropDownNewQuestIcon;
    public Sprite QuestDropDownUpdateIcon;
    public Sprite QuestDropDownAchievementIcon;
    public Sprite QuestDropDownCompleteIcon;

    [SerializeField] TextMeshProUGUI QuestAlertTxt;

    public static QuestAlertLogic Instance { get; private set; }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // Destroy is deferred, so the duplicate still subscribes in OnEnable. Its OnDisable
            // and OnDestroy remove that handler again.
            Destroy(gameObject);
            return;
        }

        Instance = this;

        ApplyNotificationLogo();
    }

    // Applies one designer-selected logo everywhere the drop-down shows one.
    public void ApplyNotificationLogo()
    {
        Sprite logo = Resources.Load<Sprite>("UI/QuestUpdateLogo");
        // Without the Resources sprite, the Inspector-assigned sprites are left as they are.
        if (logo == null)
        {
            return;
        }

        QuestDropDownNewQuestIcon = QuestDropDownUpdateIcon
            = QuestDropDownAchievementIcon = QuestDropDownCompleteIcon = logo;

        if (QuestDropDownIcon != null)
        {
            QuestDropDownIcon.sprite = logo;
            QuestDropDownIcon.preserveAspect = true;
        }
    }

    void OnEnable()
    {
        DeadFoliageManager.OnProgressUpdated += UpdateProgressText;
    }

    void OnDisable()
    {
        DeadFoliageManager.OnProgressUpdated -= UpdateProgressText;
    }

    void OnDestroy()
    {
        // Removing a handler that is not subscribed does nothing, so a second unsubscribe is
        // harmless.
        DeadFoliageManager.OnProgressUpdated -= UpdateProgressText;
    }

    public string GetProgressText()
    {
        if (DeadFoliageManager.lastChangedGroup != null)
        {
            // Example: "Weeds: 3/5".
            return DeadFoliageManager.lastChangedGroup.groupName + ": " + $"{DeadFoliageManager.lastChangedGroup.currentCount}/"
                      + $"{DeadFoliageManager.lastChangedGroup.totalCount}";
        }
        return "";
    }

    // ---- Event listener ----
    private HashSet<string> groupStartTriggered = new();
    private HashSet<string> groupCompleteTriggered = new();

    void UpdateProgressText()
    {
        if (QuestAlertTxt == null)
        {
            return;
        }
        if (DeadFoliageManager.lastChangedGroup == null)
        {
            return;
        }

        DeadFoliageManager.FoliageGroup group = DeadFoliageManager.lastChangedGroup;
        int current = group.currentCount;
        int total = group.totalCount;

        QuestAlertTxt.text = GetProgressText();

        // START
        if (!groupStartTriggered.Contains(group.groupName) && current == total - 1 && current > 0)
        {
            groupStartTriggered.Add(group.groupName);
            QuestAlertTxt.text = $"{group.groupName} Started Quest! {current}/{total}";
            Debug.Log($"[QuestAlertLogic] START for {group.groupName}");

            QuestDropDownIcon.sprite = QuestDropDownNewQuestIcon;

            NotificationManager.Instance.PlayQuestNotificationStarted();
            StartCoroutine(ShowDropdownNextFrame());
            return;
        }

        // COMPLETE
        if (current <= 0)
        {
            // HashSet.Add returns false for a repeat. A repeat returns here, leaving the plain
            // progress text written above.
            if (!groupCompleteTriggered.Add(group.groupName))
            {
                return;
            }

            QuestAlertTxt.text = $"{group.groupName} (0/{total})";
            Debug.Log($"[QuestAlertLogic] COMPLETE for {group.groupName}");
            Debug.Log($"[QuestAlertLogic] Quest '{group.groupName}' completed successfully!");

            // The BoatItems group also releases the cabin lock and closes the suitcase animator.
            if (group.groupName == "BoatItems")
            {
                DoBoatItemsAction();
                TutorialDialogueManager.Instance.suitCaseAnimator.SetBool("Open", false);
            }

            QuestDropDownIcon.sprite = QuestDropDownCompleteIcon;
            NotificationManager.Instance.PlayQuestNotificationComplete(
                group.groupName == "BoatItems" ? "All items packed!" : $"{group.groupName} complete!");
            StartCoroutine(ShowDropdownNextFrame());
            return;
        }

        // UPDATE
        Debug.Log($"[QuestAlertLogic] UPDATE for {group.groupName} → {current}/{total}");
        Debug.Log($"[QuestAlertLogic] Quest '{group.groupName}' updated: {current}/{total}");

        QuestDropDownIcon.sprite = QuestDropDownUpdateIcon;
        StartCoroutine(ShowDropdownNextFrame());
    }

    void DoBoatItemsAction()
    {
        TutorialBarrierProgress.Release(
            TutorialDialogueManager.Instance.cabinLock,
            "Tutorial.BarrierReleased.v1.CabinLock");
        CardenSfx.Play(97);
    }

    IEnumerator ShowDropdownNextFrame()
    {
        // Waits one frame, and skips showing when no NotificationManager exists by then.
        yield return null;
        NotificationManager.Instance?.ShowQuestDropDown();
    }
}
