using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>
    /// Occlusion helpers for AudioZone:
    ///  - 3D mode: averages a ring of rays around the line from the audio source to the listener.
    ///  - 2D mode: averages raycasts in a frustum fanned towards the listener.
    /// The fraction blocked becomes occlusionRatio (0..1), which attenuates the zone's AudioSource.
    /// </summary>
    public static class AudioZoneOcclusion
    {
        /// <summary>
        /// Measures and applies in one step, so the ratio is always stored on the zone.
        /// </summary>
        public static void UpdateOcclusion(Vector3 target, Vector3 audioPosition, AudioSource source, AudioZone zone)
        {
            float occ = MeasureOcclusion(target, audioPosition, zone);
            ApplyOcclusionRatio(source, zone, occ);
        }

        /// <summary>
        /// Picks the ray layout by zone.occlusion2DMode. Both layouts return the fraction of rays
        /// blocked, 0..1.
        /// </summary>
        public static float MeasureOcclusion(Vector3 target, Vector3 audioPosition, AudioZone zone)
        {
            if (!zone.occlusion2DMode)
            {
                return MeasureOcclusion3D(target, audioPosition, zone);
            }
            return MeasureOcclusion2D(target, audioPosition, zone);
        }

        // ---------------- 3D raycast grid ----------------
        private static float MeasureOcclusion3D(Vector3 target, Vector3 audioPosition, AudioZone zone)
        {
            Vector3 probeCentre = audioPosition;

            // Unit vector from target to the audio position. The right and up vectors below span
            // the disc the ring rays are spread on.
            Vector3 toListener = (probeCentre - target).normalized;
            Vector3 right = Vector3.Cross(toListener, Vector3.up);
            // The cross with world up is zero when the line is vertical or the two points
            // coincide.
            if (right == Vector3.zero) right = Vector3.right;   // listener directly above/below
            right.Normalize();
            Vector3 up = Vector3.Cross(right, toListener).normalized;

            // There is always at least one ring ray. With the centre ray, resolution 8 casts 9
            // rays, and 3 hits give 3/9 ≈ 0.33.
            int resolution = Mathf.Max(1, zone.occlusionResolution);
            float r = zone.occlusionSampleRadius;
            const float tau = Mathf.PI * 2f;

            int total = resolution + 1;
            int blocked = 0;

            // Centre ray first
            if (RayOccluded(probeCentre, target, zone)) blocked++;

            for (int i = 0; i < resolution; i++)
            {
                // Evenly spaced angles: resolution 4 gives 0°, 90°, 180° and 270°.
                float angle = tau * i / resolution;
                Vector3 offset = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * r;
                // Both ends shift by the same offset, so each ring ray runs parallel to the centre
                // line, from the target side toward the audio side.
                if (RayOccluded(target + offset, probeCentre + offset, zone)) blocked++;
            }

            return total > 0 ? (float)blocked / total : 0f;
        }

        // ---------------- 2D raycast frustum ----------------
        private static float MeasureOcclusion2D(Vector3 target3, Vector3 audioPosition3, AudioZone zone)
        {
            // 2D mode ignores z, so everything is measured in the XY plane.
            Vector2 audioPos = new Vector2(audioPosition3.x, audioPosition3.y);
            Vector2 targetPos = new Vector2(target3.x, target3.y);

            Vector2 dir = (targetPos - audioPos).normalized;
            float dist = Vector2.Distance(audioPos, targetPos);

            int rayCount = Mathf.Max(1, zone.occlusionResolution);
            // A spread of 30° gives ±15°, about ±0.26 rad.
            float halfSpread = 0.5f * zone.occlusion2DSpreadDegrees * Mathf.Deg2Rad;

            int blocked = 0;
            for (int i = 0; i < rayCount; i++)
            {
                // A single ray aims straight at the target. Otherwise the rays span both edges
                // inclusive, e.g. three rays at -15°, 0° and 15°.
                float angle = (rayCount == 1)
                    ? 0f
                    : Mathf.Lerp(-halfSpread, halfSpread, (float)i / (rayCount - 1));

                float cs = Mathf.Cos(angle);
                float ss = Mathf.Sin(angle);
                // Rotates dir by angle within the XY plane.
                Vector2 rotated = new Vector2(cs * dir.x - ss * dir.y, ss * dir.x + cs * dir.y);

                // Length dist limits hits to geometry between source and target. Any hit on
                // occlusionLayer counts, with no own-mesh exclusion.
                RaycastHit2D hit = Physics2D.Raycast(audioPos, rotated.normalized, dist, zone.occlusionLayer);
                if (hit.collider != null) blocked++;
            }
            return rayCount > 0 ? (float)blocked / rayCount : 0f;
        }

        // ---------------- Shared 3D ray check ----------------
        private static bool RayOccluded(Vector3 p0, Vector3 p1, AudioZone zone)
        {
            Vector3 dir = p1 - p0;
            float dist = dir.magnitude;
            // Coincident endpoints count as unblocked, so a target at the audio position measures
            // 0.
            if (dist < 1e-6f) return false;

            // Only the nearest hit on occlusionLayer within dist is examined.
            if (!Physics.Raycast(p0, dir / dist, out RaycastHit hit, dist, zone.occlusionLayer))
            {
                return false;
            }

            // In mesh mode, hits on the zone's own mesh objects don't count as occlusion.
            if (zone.mode == AudioZone.ZoneMode.Mesh && zone.meshFilters != null)
            {
                GameObject hitGo = hit.collider.gameObject;
                for (int i = 0; i < zone.meshFilters.Count; i++)
                {
                    var mf = zone.meshFilters[i];
                    // Unity's bool check skips unassigned or destroyed filters.
                    if (mf && hitGo == mf.gameObject)
                    {
                        return false; // ray hit our own zone shape, not real occluding geometry
                    }
                }
            }
            return true;
        }

        // ---------------- Apply ----------------

        /// <summary>Lerps AudioSource.volume between 1.0 and zone.occlusionVolumeMultiplier
        /// and, if a low-pass filter is present, moves its cutoff for a muffled effect.
        /// Also records the result into zone.occlusionRatio for inspection / editor readout.</summary>
        public static void ApplyOcclusionRatio(AudioSource source, AudioZone zone, float ratio)
        {
            ApplyOcclusionRatio(source, zone, ratio, true);
        }

        /// <summary>Lerps AudioSource.volume between 1.0 and zone.occlusionVolumeMultiplier
        /// and, if a low-pass filter is present, moves its cutoff for a muffled effect.
        /// When storeRatio is true, also records the result into zone.occlusionRatio for
        /// inspection / editor readout. When false, the zone field is left untouched.</summary>
        public static void ApplyOcclusionRatio(AudioSource source, AudioZone zone, float ratio, bool storeRatio)
        {
            // Out-of-range ratios are clamped before being stored or used.
            ratio = Mathf.Clamp01(ratio);
            if (storeRatio)
            {
                zone.occlusionRatio = ratio;
            }

            // Ratio 0 gives full volume 1. With a multiplier of 0.3, ratio 0.5 gives 0.65.
            float targetVolume = Mathf.Lerp(1f, zone.occlusionVolumeMultiplier, ratio);
            if (source)
            {
                // Eases toward the target instead of jumping. At 60 fps each frame closes about
                // 17% of the gap; at 10 fps or slower the factor reaches 1 and the volume snaps.
                source.volume = Mathf.Lerp(source.volume, targetVolume, Time.deltaTime * 10f);
            }

            // The filter is looked up only on the source's own GameObject.
            var lpf = source ? source.GetComponent<AudioLowPassFilter>() : null;
            if (lpf)
            {
                // Ratio 0 restores defaultLowPassCutoff, and ratio 1 reaches
                // occlusionLowPassCutoff.
                float targetCutoff = Mathf.Lerp(zone.defaultLowPassCutoff, zone.occlusionLowPassCutoff, ratio);
                lpf.cutoffFrequency = Mathf.Lerp(lpf.cutoffFrequency, targetCutoff, Time.deltaTime * 10f);
            }
        }

        /// <summary>Offsets on a ring around a point used in 3D occlusion.
        /// Includes the centre, so the list holds resolution + 1 entries (resolution at least 1).</summary>
        public static System.Collections.Generic.List<Vector3> GetOcclusionOffsets(
            Vector3 target, Vector3 centre, float sampleRadius, int resolution)
        {
            // Same basis as the 3D measurement, so with centre at the audio position these offsets
            // line up with the ring rays.
            Vector3 toCentre = (centre - target).normalized;
            Vector3 right = Vector3.Cross(toCentre, Vector3.up);
            if (right == Vector3.zero) right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(right, toCentre).normalized;

            // Index 0 is the centre entry.
            var offsets = new System.Collections.Generic.List<Vector3> { Vector3.zero };
            int resolutionClamped = Mathf.Max(1, resolution);
            const float tau = Mathf.PI * 2f;
            for (int i = 0; i < resolutionClamped; i++)
            {
                float angle = tau * i / resolutionClamped;
                offsets.Add((right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * sampleRadius);
            }
            return offsets;
        }
    }
}
