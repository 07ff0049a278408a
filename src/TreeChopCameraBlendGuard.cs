using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// While the tree-chop camera is enabled, lifts it above every other live camera
/// and eases the brain's default blend; both are restored when it is disabled.
/// </summary>
[DefaultExecutionOrder(-1000)]
public sealed class TreeChopCameraBlendGuard : MonoBehaviour
{
    private CinemachineBrain brain;
    private CinemachineBlendDefinition previousBlend;
    private bool overrideApplied;
    private CinemachineCamera chopCamera;
    private PrioritySettings previousPriority;
    private bool priorityApplied;

    private void OnEnable()
    {
        // The tree camera is only an impact cutaway. Keep the shot it is
        // blending from, so the lens stays tethered to the player and slides
        // to the trunk instead of independently entering from anywhere.
        chopCamera = GetComponent<CinemachineCamera>();
        if (chopCamera != null)
        {
            previousPriority = chopCamera.Priority;
            // Ranks above the chop camera's own priority and every other active camera, so it
            // always goes live.
            int sourcePriority = previousPriority.Value;
            foreach (var candidate in FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None))
                if (candidate != chopCamera && candidate.isActiveAndEnabled)
                    sourcePriority = Mathf.Max(sourcePriority, candidate.Priority.Value);
            // Priority is forced on even if the saved settings had it disabled; RestoreBlend puts
            // the original back.
            chopCamera.Priority = new PrioritySettings { Enabled = true, Value = sourcePriority + 1 };
            priorityApplied = true;
        }

        // CinemachineBrain lives on the main camera and owns live blending.
        Camera displayCamera = Camera.main;
        brain = displayCamera != null ? displayCamera.GetComponent<CinemachineBrain>() : null;
        // Falls back to any brain when the main camera is missing or has none.
        if (brain == null) brain = FindAnyObjectByType<CinemachineBrain>();
        if (brain == null) return;

        previousBlend = brain.DefaultBlend;
        // Eases into the cutaway over 0.65 s instead of using the brain's default blend.
        brain.DefaultBlend = new CinemachineBlendDefinition(
            CinemachineBlendDefinition.Styles.EaseInOut,
            0.65f);
        overrideApplied = true;
    }

    private void OnDisable()
    {
        RestoreBlend();
    }

    private void OnDestroy()
    {
        RestoreBlend();
    }

    /// <summary>
    /// Flags make restoring safe to call from both OnDisable and OnDestroy.
    /// </summary>
    private void RestoreBlend()
    {
        if (priorityApplied && chopCamera != null) chopCamera.Priority = previousPriority;
        priorityApplied = false;
        if (!overrideApplied || brain == null) return;
        brain.DefaultBlend = previousBlend;
        overrideApplied = false;
    }
}
