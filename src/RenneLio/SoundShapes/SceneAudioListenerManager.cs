using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>
    /// Hooks for managing a fallback scene AudioListener.
    /// Both calls currently leave the scene's listeners untouched.
    /// </summary>
    public static class SceneAudioListenerManager
    {
        static GameObject sceneAudioListener;

        /// <summary>
        /// Both calls are empty, so they can be made at any time with no effect.
        /// </summary>
        public static void UpdateListener()
        {
        }

        public static void DisableListener()
        {
        }
    }
}
