/*
 * Play adds this component to a new station. The station is lifted 0.65 m, shrunk to zero and has
 * its colliders disabled. A coroutine then grows it over 0.28 s with a smoothstep while moving it
 * along a free-fall curve. Finish restores the saved scale and collider states and hands the
 * rigidbody back to gravity at the speed it reached. OnDisable runs Finish early if the object is
 * disabled mid-animation.
 */
using System.Collections;
using UnityEngine;

/// <summary>Grows a freshly built station from nothing while it falls, then hands it back to physics.</summary>
[DisallowMultipleComponent]
public sealed class StationSpawnAppearance : MonoBehaviour
{
    public const float DropHeight = 0.65f;
    public const float GrowDuration = 0.28f;

    Vector3 fullScale, raisedPosition;
    Rigidbody body;
    Collider[] colliders;
    bool[] colliderStates;

    public bool IsAppearing { get; private set; }
    public float Progress { get; private set; }

    /// <summary>
    /// Does nothing on null or when the component already exists, so a second call cannot restart
    /// the animation.
    /// </summary>
    public static void Play(GameObject station)
    {
        if (station == null || station.GetComponent<StationSpawnAppearance>() != null)
            return;
        station.AddComponent<StationSpawnAppearance>().Begin();
    }

    void Begin()
    {
        fullScale = transform.localScale;
        // Keeps only the yaw of the rotation.
        transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
        body = GetComponent<Rigidbody>();
        if (body != null)
        {
            if (!body.isKinematic)
                body.linearVelocity = body.angularVelocity = Vector3.zero;
            body.constraints |= RigidbodyConstraints.FreezeRotation;
            body.isKinematic = true;
            body.rotation = transform.rotation;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.None;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        }
        colliders = GetComponentsInChildren<Collider>(true);
        colliderStates = new bool[colliders.Length];
        // Each collider's enabled state is saved so Finish restores it exactly, including
        // colliders that started disabled.
        for (int i = 0; i < colliders.Length; i++)
        {
            colliderStates[i] = colliders[i].enabled;
            colliders[i].enabled = false;
        }
        Transform animLayer = transform.Find("AnimLayer");
        if (animLayer != null && animLayer.TryGetComponent(out Animator animator) && animator.isActiveAndEnabled)
        {
            // Jumps the current animator state to normalized time 1, so the station grows in its
            // finished pose. The Update before the jump reads the state, and the Update after
            // applies the jump.
            animator.Update(0);
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            animator.Play(state.fullPathHash, 0, 1);
            animator.Update(0);
            animLayer.localScale = Vector3.one;
        }
        raisedPosition = transform.position + Vector3.up * DropHeight;
        transform.position = raisedPosition;
        if (body != null) body.position = raisedPosition;
        transform.localScale = Vector3.zero;
        IsAppearing = true;
        StartCoroutine(GrowAndDrop());
    }

    IEnumerator GrowAndDrop()
    {
        for (float elapsed = 0; elapsed < GrowDuration;)
        {
            yield return null;
            // The clamp makes Progress reach exactly 1 on the last frame.
            elapsed = Mathf.Min(GrowDuration, elapsed + Time.deltaTime);
            Progress = elapsed / GrowDuration;
            transform.localScale = fullScale * Mathf.SmoothStep(0, 1, Progress);
            // The offset is ½·g·t². With g = −9.81, this is about −0.385 m at 0.28 s.
            Vector3 position = raisedPosition + Vector3.up * (0.5f * Physics.gravity.y * elapsed * elapsed);
            transform.position = position;
            if (body != null) body.position = position;
        }
        // Hands over g·t, which is about −2.75 m/s, as the current fall speed.
        Finish(Physics.gravity.y * GrowDuration);
    }

    void Finish(float downwardSpeed)
    {
        transform.localScale = fullScale;
        Progress = 1;
        for (int i = 0; i < colliders.Length; i++)
            if (colliders[i] != null)
                colliders[i].enabled = colliderStates[i];
        if (body != null)
        {
            body.isKinematic = false;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.linearVelocity = Vector3.up * downwardSpeed;
            body.angularVelocity = Vector3.zero;
            body.WakeUp();
        }
        IsAppearing = false;
    }

    /// <summary>
    /// Finishes with zero speed, so a disabled station is not left at scale zero with its colliders
    /// off.
    /// </summary>
    void OnDisable()
    {
        if (!IsAppearing)
            return;
        StopAllCoroutines();
        Finish(0);
    }
}
