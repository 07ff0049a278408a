/*
 * Runs a callback when an animator clip or a named state reaches a normalized time. A component on
 * the animator keeps a version number for each name, so a newer request for the same name retires
 * older waits. Each wait checks once per frame until it fires or the animator is destroyed or
 * disabled, the validity check fails or the deadline passes. WhenClosed targets "New State" at
 * time 0 and stays valid only while the bool parameter is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Plays a sound once an animator clip or state reaches a given normalized
// time, giving up after fifteen seconds of unscaled time.
public sealed class CardenAnimationSfx : MonoBehaviour
{
    readonly Dictionary<string, int> versions = new Dictionary<string, int>();

    public static void AtClip(Animator animator, string clip, float normalizedTime, Action play, Func<bool> valid)
    {
        Schedule(animator, clip, normalizedTime, false, play, valid);
    }

    public static void WhenClosed(Animator animator, string parameter, Action play)
    {
        Schedule(animator, "New State", 0f, true, play,
            () => animator != null && !animator.GetBool(parameter));
    }

    static void Schedule(Animator animator, string name, float time, bool state, Action play, Func<bool> valid)
    {
        if (!Application.isPlaying || animator == null || !animator.isActiveAndEnabled) return;
        CardenAnimationSfx ticket = animator.GetComponent<CardenAnimationSfx>();
        if (ticket == null) ticket = animator.gameObject.AddComponent<CardenAnimationSfx>();
        // TryGetValue gives 0 for a new name, so the first request gets version 1, and the
        // coroutine keeps that number.
        ticket.versions.TryGetValue(name, out int previous);
        ticket.versions[name] = ++previous;
        ticket.StartCoroutine(ticket.Wait(animator, name, time, state, previous, play, valid));
    }

    IEnumerator Wait(Animator animator, string name, float time, bool state, int version, Action play, Func<bool> valid)
    {
        // Give the animator two frames to pick up the new state.
        yield return null;
        yield return null;
        float deadline = Time.unscaledTime + 15f;
        while (animator != null && animator.isActiveAndEnabled &&
            Time.unscaledTime < deadline &&
            versions.TryGetValue(name, out int active) && active == version &&
            (valid == null || valid()))
        {
            // While the game is paused or the animator is frozen, nothing is checked but waiting
            // continues; the deadline keeps running in unscaled time.
            if (Time.timeScale > 0f && animator.speed != 0f)
            {
                for (int layer = 0; layer < animator.layerCount; layer++)
                {
                    // The base layer is always checked, other layers only with positive weight,
                    // and the first matching layer fires.
                    if (layer > 0 && animator.GetLayerWeight(layer) <= 0f) continue;
                    AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layer);
                    bool matched = state
                        ? current.IsName(name) && !animator.IsInTransition(layer)
                        : Matches(animator.GetCurrentAnimatorClipInfo(layer), name);
                    // In clip mode the clip also counts as the target of a running transition, and
                    // its progress is read from the next state.
                    if (!state && animator.IsInTransition(layer) && Matches(animator.GetNextAnimatorClipInfo(layer), name))
                    { current = animator.GetNextAnimatorStateInfo(layer); matched = true; }
                    // normalizedTime includes the loop count, so a looping clip at 1.3 satisfies a
                    // time of 0.3.
                    if (!matched || current.normalizedTime < time) continue;
                    play?.Invoke(); yield break;
                }
            }
            yield return null;
        }
    }

    static bool Matches(AnimatorClipInfo[] clips, string name)
    {
        foreach (AnimatorClipInfo clip in clips)
            if (clip.clip != null && clip.clip.name == name && clip.weight > 0f) return true;
        return false;
    }

    /// <summary>
    /// Disabling ends every wait and resets the counters, so later requests start again at version
    /// 1.
    /// </summary>
    void OnDisable() { StopAllCoroutines(); versions.Clear(); }
}
