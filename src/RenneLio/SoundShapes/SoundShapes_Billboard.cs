using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>
    /// Update also runs in the editor, so icons keep facing the scene's main camera outside Play
    /// mode.
    /// </summary>
    [ExecuteInEditMode]
    public class SoundShapes_Billboard : MonoBehaviour
    {
        // --- Variables ---
        private Camera mainCamera;
        public Texture2D audioZoneTexture;
        public Texture2D audioSourceTexture;
        public bool orientTowardsCamera = true;

        void Update()
        {
            if (!orientTowardsCamera)
                return;

            // The camera is cached after it is found. While none is tagged, the lookup is retried
            // and the warning below is logged every frame.
            if (mainCamera == null)
                mainCamera = Camera.main; // Find main camera tagged "MainCamera"

            if (mainCamera != null)
            {
                if (mainCamera.orthographic)
                {
                    // With an orthographic camera every view ray is parallel, so the icon copies
                    // the camera's facing instead of pointing at its position.
                    transform.rotation = Quaternion.LookRotation(-mainCamera.transform.forward, mainCamera.transform.up);
                }
                else
                {
                    // With a perspective camera the icon points straight at the camera.
                    transform.LookAt(mainCamera.transform.position);
                }
            }
            else
            {
                Debug.LogWarning("Main camera not found.");
            }
        }

        /// <summary>
        /// Toggles the emitter texture on all child objects with a Renderer component.
        /// </summary>
        /// <param name="showAudiozone">If true, shows the audio zone texture; otherwise, shows the default texture.</param>
        public void ToggleAudioSourceTexture(bool showAudiozone)
        {
            // Returns without changing anything when the zone texture is unset, even when the
            // source texture was requested.
            if (audioZoneTexture == null)
                return;

            // Loops through all children of the SoundShapes_Billboard class and checks if they have a Renderer component with a _MainTex property
            // Then toggles the texture to be the default texture or the audio zone texture based on the returned 'showAudioZone' parameter
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in renderers)
            {
                // Skips materials whose shader has no main texture slot. Reading .material gives
                // each renderer its own material instance.
                if (renderer.material.HasProperty("_MainTex"))
                {
                    renderer.material.mainTexture = showAudiozone ? audioZoneTexture : audioSourceTexture;
                }
            }
        }
    }

}
