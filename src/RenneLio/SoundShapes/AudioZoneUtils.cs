using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>Small shared helpers used by multiple AudioZone pools.</summary>
    internal static class AudioZoneUtils
    {
        /// <summary>Copies the AudioSource settings from src onto dst.
        /// The doppler level on dst is always set to 0.</summary>
        public static void CopyAudioSourceProperties(AudioSource src, AudioSource dst)
        {
            // Both arguments must be non-null. AudioSource settings not listed here keep whatever
            // dst already had.
            dst.clip = src.clip;
            dst.outputAudioMixerGroup = src.outputAudioMixerGroup;
            dst.mute = src.mute;
            dst.bypassEffects = src.bypassEffects;
            dst.bypassListenerEffects = src.bypassListenerEffects;
            dst.bypassReverbZones = src.bypassReverbZones;
            // Only the flag is copied. Nothing here starts or stops playback.
            dst.playOnAwake = src.playOnAwake;
            dst.loop = src.loop;
            dst.priority = src.priority;
            dst.volume = src.volume;
            dst.pitch = src.pitch;
            dst.panStereo = src.panStereo;
            dst.spatialBlend = src.spatialBlend;
            dst.reverbZoneMix = src.reverbZoneMix;
            dst.dopplerLevel = 0f;
            dst.spread = src.spread;
            dst.rolloffMode = src.rolloffMode;
            dst.minDistance = src.minDistance;
            dst.maxDistance = src.maxDistance;
        }
    }
}
