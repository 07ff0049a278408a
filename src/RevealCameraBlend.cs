/*
 * Overrides Cinemachine blend times for chosen cameras while instances are alive, and provides
 * coroutines that wait on a shot. The first live instance saves the existing global blend-override
 * delegate and the main brain's IgnoreTimeScale, then installs GetBlend and turns IgnoreTimeScale
 * on. The last Dispose puts both back. GetBlend calls the saved delegate first, then lets the
 * newest instance whose camera is the target, or failing that the source, impose an EaseInOut
 * blend.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;

/// Gives one scripted Cinemachine camera an explicit blend while it is active.
public sealed class RevealCameraBlend : System.IDisposable
{
    /// <summary>
    /// Live instances in creation order; GetBlend searches from the end, so the latest one wins.
    /// </summary>
    static readonly List<RevealCameraBlend> active = new List<RevealCameraBlend>();
    static CinemachineCore.GetBlendOverrideDelegate previous;
    /// <summary>
    /// A single cached delegate, so Dispose can tell whether the installed override is still this
    /// one before removing it.
    /// </summary>
    static readonly CinemachineCore.GetBlendOverrideDelegate handler = GetBlend;
    static CinemachineBrain outputBrain;
    static bool previousIgnoreTimeScale;

    readonly CinemachineCamera camera;
    readonly float incoming;
    readonly float outgoing;
    bool disposed;

    public RevealCameraBlend(CinemachineCamera camera, float incoming = 0.8f, float outgoing = 1f)
    {
        this.camera = camera;
        this.incoming = incoming;
        this.outgoing = outgoing;
        // A null camera is not registered and changes no global state.
        if (camera == null) return;
        // Only the first live instance captures the global state; later ones just join the list.
        if (active.Count == 0)
        {
            outputBrain = Camera.main != null ? Camera.main.GetComponent<CinemachineBrain>() : null;
            if (outputBrain != null)
            {
                previousIgnoreTimeScale = outputBrain.IgnoreTimeScale;
                // Blends then run on unscaled time, so they still progress when Time.timeScale is
                // zero.
                outputBrain.IgnoreTimeScale = true;
            }
            previous = CinemachineCore.GetBlendOverride;
            CinemachineCore.GetBlendOverride = handler;
        }
        active.Add(this);
    }

    static CinemachineBlendDefinition GetBlend(ICinemachineCamera from, ICinemachineCamera to,
        CinemachineBlendDefinition blend, Object owner)
    {
        // The earlier override runs first, so its result still applies to cameras that no instance
        // names.
        if (previous != null) blend = previous.Invoke(from, to, blend, owner);
        for (int i = active.Count - 1; i >= 0; i--)
            if (to == active[i].camera)
                return new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut,
                    active[i].incoming);
        // Blends toward a registered camera take precedence over blends away from one.
        for (int i = active.Count - 1; i >= 0; i--)
            if (from == active[i].camera)
                return new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut,
                    active[i].outgoing);
        return blend;
    }

    public static IEnumerator Wait(CinemachineCamera shot)
    {
        // Waits one frame first, so a blend started this frame is visible through IsBlending.
        yield return null;
        CinemachineBrain brain = Camera.main != null ? Camera.main.GetComponent<CinemachineBrain>() : null;
        while (brain != null && brain.isActiveAndEnabled && brain.IsBlending &&
               brain.ActiveBlend != null && brain.ActiveBlend.Uses(shot))
            yield return null;
    }

    /// <summary>
    /// A missing or disabled main brain counts as arrived; a disabled shot never does.
    /// </summary>
    public static bool HasArrived(CinemachineCamera shot)
    {
        if (shot == null) return true;
        if (!shot.isActiveAndEnabled) return false;
        CinemachineBrain brain = Camera.main != null ? Camera.main.GetComponent<CinemachineBrain>() : null;
        return brain == null || !brain.isActiveAndEnabled || (!brain.IsBlending && brain.ActiveVirtualCamera == shot);
    }

    /// Waits until the shot is live; gives up after three seconds of unpaused time
    /// in which no blend toward the shot is running.
    public static IEnumerator WaitForArrival(CinemachineCamera shot)
    {
        if (shot == null) yield break;
        yield return null;
        float waitingForSelection = 0f;
        while (shot != null && shot.isActiveAndEnabled && !HasArrived(shot))
        {
            CinemachineBrain brain = Camera.main != null ? Camera.main.GetComponent<CinemachineBrain>() : null;
            bool selecting = brain != null && brain.ActiveBlend != null && brain.ActiveBlend.Uses(shot);
            // The timer resets while any blend uses the shot. It only advances on unscaled time
            // while the menu is not paused and the time scale is above zero.
            if (selecting)
                waitingForSelection = 0f;
            else if (!CardenPauseMenu.IsPaused && Time.timeScale > 0f)
                waitingForSelection += Time.unscaledDeltaTime;
            if (waitingForSelection >= 3f)
            {
                Debug.LogWarning("Cinematic camera could not become active; cancelling its reveal: " +
                                 shot.name);
                yield break;
            }
            yield return null;
        }
    }

    public void Dispose()
    {
        // Dispose runs only once, so a second call cannot remove the instance again or restore
        // state twice.
        if (disposed) return;
        disposed = true;
        active.Remove(this);
        if (active.Count != 0) return;
        // The override is removed only if it is still this handler, so a delegate installed later
        // stays in place.
        if (CinemachineCore.GetBlendOverride == handler) CinemachineCore.GetBlendOverride = previous;
        previous = null;
        if (outputBrain != null) outputBrain.IgnoreTimeScale = previousIgnoreTimeScale;
        outputBrain = null;
    }
}
