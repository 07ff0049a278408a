/*
 * Records the resting local pose of a template animator's hierarchy and applies it to the matching
 * transforms under this tool's own animator. The pose is restored on enable, on disable and
 * through ResetToRestPose. That reset also disarms the TreeChopImpactRelay, clears the UseAxe
 * trigger, and replays Idle from its start.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;

public class useAxeTool : MonoBehaviour
{
    public Animator animator;

    struct RestTransform
    {
        public Transform target;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    readonly List<RestTransform> restPose = new List<RestTransform>();

    // I know this code is a bit dogshit but we'll work around it.
    void Awake()
    {
        animator = GetComponentInChildren<Animator>(true);
    }

    public void ConfigureRestPose(Animator template)
    {
        // The pose is captured only once. Later calls are ignored while the list holds entries.
        if (animator == null || template == null || restPose.Count != 0) return;
        CaptureRestPose(template.transform, animator.transform);
    }

    void CaptureRestPose(Transform source, Transform target)
    {
        restPose.Add(new RestTransform {
            target = target,
            position = source.localPosition,
            rotation = source.localRotation,
            scale = source.localScale
        });
        foreach (Transform child in source)
        {
            // Children are matched by name one level at a time. A template child with no match is
            // skipped along with its whole subtree.
            Transform clonedChild = target.Find(child.name);
            if (clonedChild != null) CaptureRestPose(child, clonedChild);
        }
    }

    void RestoreTransforms()
    {
        foreach (RestTransform pose in restPose)
        {
            // Targets destroyed since capture are skipped.
            if (pose.target == null) continue;
            pose.target.localPosition = pose.position;
            pose.target.localRotation = pose.rotation;
            pose.target.localScale = pose.scale;
        }
    }

    public void ResetToRestPose()
    {
        RestoreTransforms();
        if (animator == null) return;
        animator.GetComponent<TreeChopImpactRelay>()?.Disarm();
        animator.ResetTrigger("UseAxe");
        // Rebind and Play need an active animator, so an inactive one only gets the transform
        // restore above.
        if (!animator.isActiveAndEnabled) return;
        animator.Rebind();
        animator.Play("Idle", 0, 0f);
        animator.Update(0f);
        // Restoring again after the Idle sample replaces any pose the animator just wrote.
        RestoreTransforms();
    }

    void OnEnable()
    {
        // Skipped until a pose has been captured.
        if (restPose.Count != 0) ResetToRestPose();
    }

    void OnDisable()
    {
        RestoreTransforms();
        if (animator != null) animator.GetComponent<TreeChopImpactRelay>()?.Disarm();
    }
}
