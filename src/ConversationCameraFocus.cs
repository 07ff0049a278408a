/*
 * Frames a dialogue NPC with its own Cinemachine camera and fades in a global Gaussian depth of
 * field that blurs what lies behind the NPC. Begin resets any earlier focus, records where the
 * face sits relative to the NPC, and places the camera just behind and above the main camera. It
 * also builds the blur volume once, the first time post-processing is available. Each frame after
 * that, Update re-aims the camera at the moving face, moves the blur distances with it and ramps
 * the volume weight toward 1. End, or losing the subject, turns the camera off, and Update then
 * fades the blur back to 0.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Temporarily frames a dialogue participant with a second perspective camera
/// and blurs the background with a depth of field volume.
/// </summary>
public sealed class ConversationCameraFocus : MonoBehaviour
{
    CinemachineCamera conversationCamera;
    Volume volume;
    VolumeProfile profile;
    DepthOfField depthOfField;
    Transform subject;
    Vector3 focusOffset;
    Camera output;

    public void Begin(NPCSharedLogic npc)
    {
        End();
        output = Camera.main;
        if (npc == null || output == null)
        {
            return;
        }

        subject = npc.transform;
        // Searches inactive children too and takes the first transform named exactly "Head";
        // without one, the face is taken as 3 units above the NPC's origin.
        var head = System.Array.Find(npc.GetComponentsInChildren<Transform>(true), t => t.name == "Head");
        Vector3 faceTarget = head != null ? head.position : subject.position + Vector3.up * 3f;
        // The face is stored as an offset from the NPC so UpdateFocus can follow the NPC while it
        // moves.
        focusOffset = faceTarget - subject.position;
        if (conversationCamera == null)
        {
            var candidate = new GameObject("Conversation Focus Camera");
            candidate.transform.SetParent(transform, false);
            conversationCamera = candidate.AddComponent<CinemachineCamera>();
            conversationCamera.Priority = 80;
        }

        Vector3 cameraPosition = output.transform.position;
        // With a level view this is about 0.90 units long, since the square root of 0.75 squared
        // plus 0.5 squared is about 0.90.
        Vector3 offset = -output.transform.forward * 0.75f + Vector3.up * 0.5f;
        float offsetDistance = offset.magnitude;
        // Pull the camera in front of obstacles, ignoring the player and NPCs.
        foreach (RaycastHit hit in Physics.SphereCastAll(cameraPosition, 0.15f, offset.normalized, offsetDistance,
                     Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<playerMovement>() == null &&
                hit.collider.GetComponentInParent<NPCSharedLogic>() == null)
            {
                // Keeps a 0.1 margin before the nearest other hit. For example, a wall hit at 0.5
                // leaves 0.4, and a hit at 0.05 leaves 0, putting the camera at the main camera's
                // position.
                offsetDistance = Mathf.Min(offsetDistance, Mathf.Max(0f, hit.distance - 0.1f));
            }
        }

        conversationCamera.transform.position = cameraPosition + offset.normalized * offsetDistance;
        conversationCamera.transform.rotation = Quaternion.LookRotation(faceTarget - conversationCamera.transform.position);
        var lens = conversationCamera.Lens;
        // A 60 degree main view becomes 64, and the result always stays within 25 to 80.
        lens.FieldOfView = Mathf.Clamp(output.fieldOfView + 4f, 25f, 80f);
        lens.NearClipPlane = output.nearClipPlane;
        lens.FarClipPlane = output.farClipPlane;
        conversationCamera.Lens = lens;
        conversationCamera.gameObject.SetActive(true);

        // Put a global blur volume on the first layer the main camera's volumes read.
        if (volume == null && output.TryGetComponent(out UniversalAdditionalCameraData cameraData) && cameraData.renderPostProcessing)
        {
            int volumeLayers = cameraData.volumeLayerMask.value;
            if (volumeLayers != 0)
            {
                var effectObject = new GameObject("Conversation Background Blur");
                effectObject.transform.SetParent(transform, false);
                for (int layer = 0; layer < 32; layer++)
                {
                    // Takes the lowest set bit, so a mask of 0b1000 puts the object on layer 3.
                    if ((volumeLayers & (1 << layer)) != 0)
                    {
                        effectObject.layer = layer;
                        break;
                    }
                }
                volume = effectObject.AddComponent<Volume>();
                volume.isGlobal = true;
                volume.priority = 100f;
                volume.weight = 0f;
                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                volume.sharedProfile = profile;
                depthOfField = profile.Add<DepthOfField>(true);
                depthOfField.mode.Override(DepthOfFieldMode.Gaussian);
                depthOfField.gaussianMaxRadius.Override(0.65f);
            }
        }

        UpdateFocus();
    }

    void Update()
    {
        if (subject != null)
        {
            UpdateFocus();
        }
        else if (conversationCamera != null && conversationCamera.gameObject.activeSelf)
        {
            // Covers the subject being destroyed while the camera is still shown.
            End();
        }
        if (volume != null)
        {
            volume.weight = Mathf.MoveTowards(
                volume.weight,
                subject != null ? 1f : 0f,
                Time.unscaledDeltaTime / 0.5f);
        }
    }

    void UpdateFocus()
    {
        Vector3 faceTarget = subject.position + focusOffset;
        conversationCamera.transform.rotation = Quaternion.LookRotation(faceTarget - conversationCamera.transform.position);
        if (depthOfField == null || output == null)
        {
            return;
        }
        // This is the face's depth along the main camera's forward axis, floored at 0. A depth of
        // 2 gives a blur start of 5 and an end of 22.
        float distance = Mathf.Max(0f, Vector3.Dot(faceTarget - output.transform.position, output.transform.forward));
        depthOfField.gaussianStart.Override(distance + 3f);
        depthOfField.gaussianEnd.Override(distance + 20f);
    }

    public void End()
    {
        subject = null;
        if (conversationCamera != null)
        {
            conversationCamera.gameObject.SetActive(false);
        }
    }

    void OnDisable()
    {
        End();
        if (volume != null)
        {
            // Snaps the weight to 0 here because Update, which normally fades it, does not run
            // while the component is disabled.
            volume.weight = 0f;
        }
    }

    void OnDestroy()
    {
        if (profile != null)
        {
            // The profile and its components were made at runtime, so they are destroyed here
            // along with their owner.
            foreach (VolumeComponent component in profile.components)
            {
                Destroy(component);
            }
            Destroy(profile);
        }
    }
}
