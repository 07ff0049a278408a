/*
 * Swings a mailbox flap open and shut and plays its particle feedback. CheckMail sets closeAt, the
 * time after which the flap should close. Each Update moves progress from 0 to 1 toward open or
 * closed, eases it with SmoothStep, and rotates the hinge about local X. Feedback is queued only
 * by a check that starts from closed. It fires once when the flap passes 75% open: smoke every
 * time, and confetti as well if letters were reported.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class MailboxFlap : MonoBehaviour
{
    [SerializeField] Transform hinge;
    [SerializeField] float openAngle = 95f;
    [SerializeField, Min(0.01f)] float moveDuration = 0.4f;
    [SerializeField, Min(0f)] float holdDuration = 1.1f;
    [SerializeField] ParticleSystem emptySmoke;
    [SerializeField] ParticleSystem letterConfetti;

    Quaternion closedRotation;
    float progress;
    float closeAt;
    bool initialized;
    bool feedbackPending;
    bool pendingLetters;

    void Awake()
    {
        Initialize();
    }

    /// <summary>
    /// Missing references fall back to named children. It runs from both Awake and CheckMail, and
    /// closedRotation is captured once, on the first call that finds a hinge.
    /// </summary>
    void Initialize()
    {
        if (hinge == null)
        {
            hinge = transform.Find("Mailbox Flap Hinge");
        }
        if (emptySmoke == null)
        {
            emptySmoke = transform.Find("Mailbox Smoke FX")?.GetComponent<ParticleSystem>();
        }
        if (letterConfetti == null)
        {
            letterConfetti = transform.Find("Mailbox Letter Confetti FX")?.GetComponent<ParticleSystem>();
        }
        if (initialized || hinge == null) return;
        
        closedRotation = hinge.localRotation;
        initialized = true;
    }

    public void CheckMail(bool hasLetters = false)
    {
        Initialize();
        if (!initialized)
        {
            return;
        }

        // Presses while feedback is still pending merge in their letters flag. Presses after the
        // feedback has played only extend the open time.
        if (progress <= 0.001f && !feedbackPending)
        {
            feedbackPending = true;
            pendingLetters = hasLetters;
        }
        else if (feedbackPending)
        {
            pendingLetters |= hasLetters;
        }

        // Example: from closed, a 0.4 s move and a 1.1 s hold make the flap open fully at +0.4 s
        // and start closing at +1.5 s. At half open it is 0.2 + 1.1 = 1.3 s.
        closeAt = Time.time + (1f - progress) * moveDuration + holdDuration;
    }

    void Update()
    {
        Tick(Time.deltaTime, Time.time);
    }

    void Tick(float deltaTime, float now)
    {
        if (!initialized || hinge == null)
        {
            return;
        }

        float target = now < closeAt ? 1f : 0f;
        // Example: with deltaTime 0.02 and moveDuration 0.4, progress moves 0.05 per frame.
        progress = Mathf.MoveTowards(
            progress,
            target,
            deltaTime / Mathf.Max(0.01f, moveDuration));
        float eased = Mathf.SmoothStep(0f, 1f, progress);
        // At full progress the hinge turns openAngle degrees (95 by default) from its closed
        // rotation.
        hinge.localRotation = closedRotation
            * Quaternion.AngleAxis(openAngle * eased, Vector3.right);

        if (feedbackPending && progress >= 0.75f)
        {
            feedbackPending = false;
            if (emptySmoke != null)
            {
                emptySmoke.Play(true);
            }
            if (pendingLetters && letterConfetti != null)
            {
                letterConfetti.Play(true);
            }
        }
    }

    void OnDisable()
    {
        // Resets the flap so that re-enabling it starts closed, with no queued feedback and no
        // leftover particles.
        if (initialized && hinge != null)
        {
            hinge.localRotation = closedRotation;
        }
        progress = 0f;
        closeAt = 0f;
        feedbackPending = false;
        pendingLetters = false;
        if (emptySmoke != null)
        {
            emptySmoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (letterConfetti != null)
        {
            letterConfetti.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
