/*
 * Runs the mailbox as a singleton whose letter state lives in a MailBoxSO asset and is restored
 * once through MailProgress. CheckMailBox first delivers daily mail if it is ready. It then either
 * shows a cooldown-limited "no mail" notice or animates the mailbox, plays a latch sound and
 * collects the letters. AddLetter and PrimeMailbox save through MailProgress with the letter card.
 * Update keeps the animator's FlagOpen bool equal to hasLetters.
 */
using System.Collections;
using UnityEngine;

public class MailSystemInteractions : MonoBehaviour
{
    static MailSystemInteractions instance;
    bool initialized;
    public MailBoxSO mailboxData;
    [SerializeField, Min(0f), Tooltip("Minimum real-time seconds between empty-mailbox notifications.")]
    float emptyMailboxPopupCooldown = 5f;
    /// <summary>
    /// Negative infinity lets the first empty notice show immediately.
    /// </summary>
    float nextEmptyMailboxPopupTime = float.NegativeInfinity;
    public Animator mailboxAnimator;
    public static MailSystemInteractions Instance
    {
        get
        {
            #region Instance Match Checker
            if (instance != null)
            {
                return instance;
            }
            MailSystemInteractions found = FindFirstObjectByType<MailSystemInteractions>(FindObjectsInactive.Include);
            if (found == null)
            {
                return null;
            }

            // A component found on an inactive object has not run Awake and cannot start
            // coroutines.
            if (found.gameObject.activeInHierarchy)
            {
                instance = found;
            }
            else if (Application.isPlaying)
            {
                // The new object starts inactive, so the added component's Awake waits until the
                // fields are copied. The SetActive(true) call then runs Awake with mailboxData
                // set, and Awake initializes it.
                GameObject serviceObject = new GameObject("Mail Service");
                serviceObject.SetActive(false);
                instance = serviceObject.AddComponent<MailSystemInteractions>();
                instance.mailboxData = found.mailboxData;
                instance.mailboxAnimator = found.mailboxAnimator;
                instance.emptyMailboxPopupCooldown = found.emptyMailboxPopupCooldown;
                serviceObject.SetActive(true);
            }
            #endregion
            // In edit mode an inactive match leaves instance null, so the getter returns null.
            // Initialize is guarded by a flag, so repeat calls are harmless.
            if (instance != null)
            {
                instance.Initialize();
            }

            return instance;
        }
    }

    void Initialize()
    {
        // initialized stays false while mailboxData is null, so a later call can still restore.
        if (initialized || mailboxData == null) return;
        initialized = true;
        MailProgress.RestoreMailbox(mailboxData);
    }
    public void CheckMailBox(GameObject mailboxObj)
    {
        TryGenerateDailyMail();
        // A zero or negative letterCount counts as empty.
        if (mailboxData == null || mailboxData.letterCount <= 0)
        {
            if (NotificationManager.Instance != null && Time.unscaledTime >= nextEmptyMailboxPopupTime)
            {
                // Uses unscaled time, so pausing or time scale does not stretch the cooldown.
                // Example: a notice at t=10 with a cooldown of 5 blocks further notices until
                // t=15.
                nextEmptyMailboxPopupTime = Time.unscaledTime + Mathf.Max(0f, emptyMailboxPopupCooldown);
                NotificationManager.Instance.InstantiatePrefab("No mail yet. Check again tomorrow.", NotificationManager.Instance.MailBubble);
            }
            return;
        }

        // This is only reached with letters present, so the flap is told hasLetters = true.
        TriggerMailboxAnimation(mailboxObj, true);
        if (mailboxObj != null)
        {
            CardenSfx.PlayGateLatch(mailboxObj.transform.position);
        }
        RemoveLetter();
    }

    public void AddLetter()
    {
        if (mailboxData == null)
        {
            return;
        }

        // Example: with maxLetters 3 and count 3 the count stays 3. A negative maxLetters caps the
        // count at 0.
        mailboxData.letterCount = Mathf.Clamp(mailboxData.letterCount + 1, 0, Mathf.Max(0, mailboxData.maxLetters));
        MailProgress.Save(mailboxData, LetterCard());
    }

    public void RemoveLetter()
    {
        int collected = MailProgress.Collect(mailboxData, LetterCard());
        // The notice only appears when MailProgress.Collect reports at least one letter.
        if (collected > 0 && NotificationManager.Instance != null)
        {
            NotificationManager.Instance.InstantiatePrefab($"Mail x{collected}", NotificationManager.Instance.MailBubble);
        }
    }


    static CardID LetterCard()
    {
        // Returns null when no CardManager exists.
        return CardManager.Instance != null ? CardManager.Instance.GetCardById(97) : null;
    }

    public void TriggerMailboxAnimation(GameObject mailboxObj, bool hasLetters = false)
    {
        // An empty mailbox animates too; its flap plays the empty-mailbox smoke.
        if (mailboxObj != null)
        {
            // Searches inactive children too. A MailboxFlap takes priority over a plain Animator,
            // and a null mailbox object does nothing.
            MailboxFlap flap = mailboxObj.GetComponentInChildren<MailboxFlap>(true);
            if (flap != null)
            {
                flap.CheckMail(hasLetters);
                return;
            }

            Animator animator = mailboxObj.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                StartCoroutine(OpenMailBoxAnim(animator));
                return;
            }
            Debug.LogWarning("Mailbox has no flap animation component or Animator.");
        }
    }

    private IEnumerator OpenMailBoxAnim(Animator animator)
    {
        animator.SetBool("Open", true);
        // Holds the Open bool for 2 scaled seconds. The animator is checked again because it may
        // be destroyed during the wait.
        yield return new WaitForSeconds(2f);
        if (animator != null)
        {
            animator.SetBool("Open", false);
        }
    }
    #region Mailbox Testing Hook
    private void Awake()
    {
        // Only the duplicate component is destroyed, not its GameObject.
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        instance = this;
        Initialize();
    }
    void Start()
    {
        Initialize();
        if (mailboxData == null)
        {
            return;
        }

        if (mailboxData.hasLetters)
        {
            Debug.Log($"Mailbox has {mailboxData.letterCount} letters.");
        }
        else
        {
            Debug.Log("Mailbox is empty.");
        }
    }

    void Update()
    {
        // Skips syncing until the animator is active, has a controller and is initialized.
        if (mailboxData == null || mailboxAnimator == null || !mailboxAnimator.isActiveAndEnabled
            || mailboxAnimator.runtimeAnimatorController == null || !mailboxAnimator.isInitialized)
        {
            return;
        }

        // The bool is written only when it differs from hasLetters.
        if (mailboxAnimator.GetBool("FlagOpen") != mailboxData.hasLetters)
        {
            mailboxAnimator.SetBool("FlagOpen", mailboxData.hasLetters);
        }
    }
    #endregion

    public void TryGenerateDailyMail()
    {
        if (mailboxData != null && mailboxData.isMailReady)
        {
            PrimeMailbox();
        }
    }

    public void PrimeMailbox()
    {
        // Delivery needs the current day from lightingManager, so nothing happens without it.
        if (mailboxData == null || lightingManager.Instance == null)
        {
            return;
        }

        MailProgress.Deliver(mailboxData, lightingManager.Instance.currentDay);
        MailProgress.Save(mailboxData, LetterCard());
    }
    #region Destroy Instance Override
    private void OnDestroy()
    {
        // Clearing the static makes the next Instance access search the scene again.
        if (instance == this)
        {
            instance = null;
        }
    }
}
#endregion
