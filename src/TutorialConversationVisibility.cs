/*
 * Hides this UI element by setting its CanvasGroup alpha to zero while dialogue runs, the player
 * sleeps or certain menus are open, and shows it otherwise. The check runs on enable and again
 * every LateUpdate, finding the hand and notification objects lazily when they are still missing.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
public sealed class TutorialConversationVisibility : MonoBehaviour
{
    private CanvasGroup visibility;
    private TestingHand hand;
    private NotificationManager notifications;

    private void Awake()
    {
        visibility = GetComponent<CanvasGroup>();
    }

    private void OnEnable()
    {
        ApplyVisibility();
    }

    private void LateUpdate()
    {
        ApplyVisibility();
    }

    public void ApplyVisibility()
    {
        if (visibility == null)
        {
            visibility = GetComponent<CanvasGroup>();
        }

        if (hand == null)
        {
            hand = TestingHand.Instance != null ? TestingHand.Instance : FindFirstObjectByType<TestingHand>();
        }

        if (notifications == null)
        {
            notifications = FindFirstObjectByType<NotificationManager>();
        }

        bool dialogueActive = DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive;
        bool sleeping = SleepManager.Instance != null && SleepManager.Instance.isSleeping;

        // The element named as the notification manager's tutorialMenuAnim hides only during hand
        // transitions or while the inventory is open; any other element hides while paused or
        // while the craft table is in use.
        bool tutorialMenuCall = notifications != null && notifications.tutorialMenuAnim != null &&
            notifications.tutorialMenuAnim.gameObject == gameObject;
        bool menuTransition = tutorialMenuCall && hand != null &&
            (hand.IsTransitioning || hand.CurrentState == TestingHand.HandState.InventoryOpen);
        bool inventoryOpen = !tutorialMenuCall && CardenPauseMenu.IsPaused;
        bool craftTableOpen = !tutorialMenuCall && ToolSystem.Instance != null &&
            ToolSystem.Instance.currentUseState == ToolSystem.ToolUsageState.CraftTable &&
            ToolSystem.Instance.isInteractingWithObject;

        bool hidden = dialogueActive || sleeping || menuTransition || inventoryOpen || craftTableOpen;

        visibility.alpha = hidden ? 0f : 1f;
        // Raycasts and interaction are switched off even when visible, so the element never takes
        // clicks.
        visibility.blocksRaycasts = false;
        visibility.interactable = false;
    }
}
