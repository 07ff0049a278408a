/*
 * Demo controls that toggle two things from the keyboard. X fades the billboard emitter renderers
 * in or out, and Space switches tracking on every AudioZone found. Start caches the renderers of
 * SoundShapes_Billboard objects once, so billboards added later are never faded or retextured.
 * ToggleEmitter restarts the FadeEmitters coroutine and keeps its handle so that a new press stops
 * a running fade first. When ToggleTracking turns tracking off, it returns each zone's audio
 * source to its default cutoff, volume and position, then swaps the emitter textures.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RenneLio.SoundShapes
{
    public class SoundShapes_DemoUtilities : MonoBehaviour
    {
        private readonly List<Renderer> emitterRenderers = new List<Renderer>();
        private Coroutine fadeCoroutine = null;
        /// <summary>
        /// Starts false, so the first X press calls ToggleEmitter(true) and fades the emitters in.
        /// </summary>
        private bool emitterVisible = false;
        /// <summary>
        /// Starts true, so the first Space press turns tracking off and runs the reset branch.
        /// </summary>
        private bool isTracking = true;

        /// <summary>
        /// Both Text fields are written without null checks, so they must be assigned in the
        /// inspector.
        /// </summary>
        [Header("UI References")]
        public Text trackingText;
        public Text debugVisibilityText;

        void Start()
        {
            // Cache emitter renderers from SoundShapes_Billboard
            IEnumerable<SoundShapes_Billboard> foundObjects = SoundShapesCompat.FindObjects<SoundShapes_Billboard>(false);
            foreach (var billboard in foundObjects)
            {
                // Only a Renderer on the billboard object itself is kept; renderers on its
                // children are not.
                Renderer renderer = billboard.GetComponent<Renderer>();
                if (renderer != null)
                    emitterRenderers.Add(renderer);
            }
        }

        public void ToggleEmitter(bool show)
        {
            // Stopping the old fade keeps two fades from writing alpha at once. The new fade
            // starts from the current, partly faded colors.
            if (fadeCoroutine != null)
                StopCoroutine(fadeCoroutine);

            fadeCoroutine = StartCoroutine(FadeEmitters(show));

            debugVisibilityText.text = show ? "'X' To Disable Debug" : "'X' To Enable Debug";
        }

        public void ToggleTracking()
        {
            isTracking = !isTracking;
            // One billboard supplies the textures for every cached renderer. If there is none, the
            // texture loop skips all renderers.
            SoundShapes_Billboard plane = FindAnyObjectByType<SoundShapes_Billboard>();

            IEnumerable<AudioZone> allAudioZones = SoundShapesCompat.FindObjects<AudioZone>(false);
            foreach (AudioZone audioZone in allAudioZones)
            {
                audioZone.shouldTrack = isTracking;

                if (isTracking == false)
                {
                    // Clear out any multi emitter logic
                    audioZone.MultiEmitterHandler.CleanupAll();

                    // Check if it has a set audio source
                    if (audioZone.audioSource != null)
                    {
                        // Reset the cutoff frequency if it was updated via audio zone
                        AudioLowPassFilter filter = audioZone.audioSource.GetComponent<AudioLowPassFilter>();
                        if (filter != null)
                        {
                            // Restore the low-pass to default state
                            filter.cutoffFrequency = audioZone.defaultLowPassCutoff;
                        }

                        if (audioZone.enableOcclusion)
                        {
                            // Reset the audio source volume to its default volume if occlusion is enabled
                            audioZone.audioSource.volume = audioZone.audioSource.volume / audioZone.occlusionVolumeMultiplier;
                        }

                        // Reset audio source to audio zone objects position
                        // Prevents the audio emitter from getting stuck or transforming in ways that you may not want when untracked
                        audioZone.audioSource.transform.position = audioZone.transform.position;
                    }
                }

                // Toggles between the audiosource and the audiozone emitter texture
                foreach (Renderer emitterRenderer in emitterRenderers)
                {
                    if (plane == null)
                        continue;

                    // Set emitter texture to the audio source texture of the audio zone's plane
                    emitterRenderer.material.mainTexture = isTracking ? plane.audioZoneTexture : plane.audioSourceTexture;
                }
            }

            trackingText.text = isTracking ? "Press 'Space' To Disable Audio Zones" : "Press 'Space' To Enable Audio Zones";
        }

        private IEnumerator FadeEmitters(bool show)
        {
            float elapsed = 0f;
            // Count is taken once, so initialColors lines up index by index with emitterRenderers.
            int count = emitterRenderers.Count;

            // Renderers are switched on before fading in, because a renderer left disabled would
            // stay hidden whatever its alpha.
            if (show)
            {
                foreach (Renderer r in emitterRenderers)
                {
                    if (!r.enabled) r.enabled = true;
                }
            }

            Color[] initialColors = new Color[count];
            for (int i = 0; i < count; i++)
            {
                initialColors[i] = emitterRenderers[i].material.color;
            }

            float targetAlpha = show ? 1f : 0f;

            // The fade takes 0.5 seconds of scaled time. At 60 fps each frame adds about 0.0167,
            // so t reaches 1 after about 30 frames.
            while (elapsed < 0.5f)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / 0.5f);

                for (int i = 0; i < count; i++)
                {
                    Color initial = initialColors[i];
                    // Lerping from each renderer's starting alpha means a fade interrupted at 0.4
                    // and restarted toward 1 covers only 0.4 to 1, still over the full 0.5
                    // seconds.
                    float newAlpha = Mathf.Lerp(initial.a, targetAlpha, t);
                    emitterRenderers[i].material.color = new Color(initial.r, initial.g, initial.b, newAlpha);
                }

                yield return null;
            }

            // Finalize colors and disable if necessary
            for (int i = 0; i < count; i++)
            {
                Color initial = initialColors[i];
                emitterRenderers[i].material.color = new Color(initial.r, initial.g, initial.b, targetAlpha);

                if (!show)
                {
                    // Renderers are disabled only after fading out reaches alpha 0, so they vanish
                    // without a visible pop.
                    emitterRenderers[i].enabled = false;
                }
            }

            // A null handle tells ToggleEmitter there is no running fade to stop.
            fadeCoroutine = null;
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if(keyboard == null)
                return;

            // wasPressedThisFrame is true for one frame per press, so holding X toggles only once.
            if (keyboard.xKey.wasPressedThisFrame)
            {
                emitterVisible = !emitterVisible;
                ToggleEmitter(emitterVisible);
            }

            if (keyboard.spaceKey.wasPressedThisFrame)
            {
                ToggleTracking();
            }
        }
    }
}
