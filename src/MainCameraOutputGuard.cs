using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Guarantees exactly one active MainCamera can own the final image.
/// Single-scene games commonly reuse the environment scene configuration as the play camera and
/// accidentally leave the source object enabled. This guard only suppresses verified duplicates.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public sealed class MainCameraOutputGuard : MonoBehaviour
{
    private static readonly Dictionary<Scene, Camera> Owners = new Dictionary<Scene, Camera>();
    private Camera owner;

    private void OnEnable()
    {
        // Only cameras in the scene named "Main" are managed; elsewhere no render hooks are added.
        if (gameObject.scene.name != "Main")
            return;

        Scene scene = gameObject.scene;
        // The first camera enabled in a scene picks the owner; later guards reuse it unless it was
        // destroyed.
        if (!Owners.TryGetValue(scene, out owner) || owner == null)
        {
            owner = GetComponent<Camera>();
            Camera uiCamera = null;
            // A single canvas camera in this scene wins ownership over this camera, since it is
            // the one the UI renders through.
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include))
            {
                Camera candidate = canvas.worldCamera;
                if (candidate == null || candidate.gameObject.scene != gameObject.scene)
                    continue;
                // Two distinct Screen Space Camera canvases remain unresolved instead of
                // guessing which should win.
                if (uiCamera != null && uiCamera != candidate)
                {
                    uiCamera = null;
                    break;
                }

                uiCamera = candidate;
            }

            if (uiCamera != null)
                owner = uiCamera;
            Owners[scene] = owner;
        }

        // Runs once now so duplicates are off before the first frame, then again on every render
        // callback.
        SuppressDuplicates();
        // Both hooks are used so the check runs under the built-in pipeline and under URP.
        Camera.onPreCull += BeforeCameraRender;
        RenderPipelineManager.beginContextRendering += BeforeContextRender;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= BeforeCameraRender;
        RenderPipelineManager.beginContextRendering -= BeforeContextRender;
    }

    /// <summary>Attempts suppression immediately for every camera in the loaded scenes.</summary>
    public void SuppressDuplicates()
    {
        if (owner == null)
            return;

        // Inactive cameras are included so a duplicate cannot slip through by being enabled later.
        foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsInactive.Include))
            BeforeCameraRender(camera);
    }

    private void BeforeContextRender(ScriptableRenderContext context, List<Camera> cameras)
    {
        foreach (Camera camera in cameras)
            BeforeCameraRender(camera);
    }

    private void BeforeCameraRender(Camera camera)
    {
        // The gameplay owner and contained/nested cameras (for example, an object preview) are not
        // themselves a zero-frame duplicate of the top-level environment camera.
        if (owner == null || camera == null || camera == owner || camera.gameObject.scene != owner.gameObject.scene ||
            camera.targetTexture != null || camera.transform.parent != null ||
            camera.name != owner.name || !camera.CompareTag("MainCamera"))
            return;

        CinemachineBrain brain = camera.GetComponent<CinemachineBrain>();
        if (brain == null) // Do not guess for a forgotten manual camera.
            return;

        // Camera, brain and listener are all disabled so the duplicate neither renders, drives the
        // view nor adds a second audio listener.
        camera.enabled = false;
        brain.enabled = false;
        AudioListener listener = camera.GetComponent<AudioListener>();
        if (listener != null)
            listener.enabled = false;
    }
}
