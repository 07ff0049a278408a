using System.Collections.Generic;
using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>
    /// Simple component registry.
    /// AudioZone instances register and unregister themselves; this
    /// manager runs the per-frame zone update (Tick) and shares a
    /// cached tag-object lookup so tag tracking doesn't hit FindGameObjectsWithTag
    /// every frame. Zones whose tracked target is outside their cull sphere
    /// plus trigger distance are set inactive instead of ticked.
    /// </summary>
    public class SoundShapesManager : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by EnsureExists and cleared in OnDestroy. At most one is registered at a
        /// time.
        /// </summary>
        static SoundShapesManager _instance;

        readonly List<AudioZone> _zones = new List<AudioZone>();

        // Cached tag-to-objects lookup, refreshed at most every N frames.
        readonly Dictionary<string, GameObject[]> _tagCache = new Dictionary<string, GameObject[]>();
        int _lastTagScanFrame = int.MinValue;
        /// <summary>
        /// Tagged objects spawned or destroyed show up in the cache up to this many frames late.
        /// </summary>
        const int TagScanInterval = 4;

        // ====================================================================
        // Registration
        // ====================================================================

        public static void Register(AudioZone zone)
        {
            // Ignored outside play mode, so edit-mode zones never create the hidden manager. Null
            // and duplicate registrations are dropped.
            if (!Application.isPlaying || zone == null) return;
            EnsureExists();
            if (!_instance._zones.Contains(zone))
            {
                _instance._zones.Add(zone);
            }
        }

        public static void Unregister(AudioZone zone)
        {
            // Does nothing when the manager was never created or is already destroyed, so zones
            // can unregister during teardown.
            if (_instance == null || zone == null) return;
            _instance._zones.Remove(zone);
        }

        /// <summary>Returns a cached array of objects with the given tag.
        /// NEVER returns null — callers can iterate safely.</summary>
        public static GameObject[] GetTagObjects(string tag)
        {
            // The returned array is shared by every zone with that tag, so callers must not modify
            // it.
            if (_instance == null || string.IsNullOrEmpty(tag)) return EmptyObjects;
            return _instance._tagCache.TryGetValue(tag, out var arr) ? arr : EmptyObjects;
        }

        /// <summary>
        /// One shared zero-length array, so misses allocate nothing.
        /// </summary>
        static readonly GameObject[] EmptyObjects = new GameObject[0];

        // ====================================================================
        // Lifecycle
        // ====================================================================

        static void EnsureExists()
        {
            if (_instance != null) return;
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            var go = new GameObject("~SoundShapesManager")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            _instance = go.AddComponent<SoundShapesManager>();
            // Keeps the registry alive across scene loads.
            DontDestroyOnLoad(go);
        }

        void OnDestroy()
        {
            // Only the registered instance clears the static, so a stray second copy can't unset
            // it.
            if (_instance == this) _instance = null;
        }

        void Update()
        {
            RefreshTagCache();
            // Walks backwards so RemoveAt on destroyed zones doesn't skip the next entry.
            for (int i = _zones.Count - 1; i >= 0; i--)
            {
                var z = _zones[i];
                if (z == null)
                {
                    _zones.RemoveAt(i);
                    continue;
                }
                // Disabled zones are neither ticked nor set inactive; they keep their last state.
                if (!z.isActiveAndEnabled) continue;

                // Cheap sphere cull vs. the tracked target. If the target
                // is outside the zone's cull sphere + trigger distance,
                // skip the tick and set the zone inactive. Only runs when this
                // zone has a live target (object or populated tag).
                if (TryResolveCullTarget(z, out Vector3 cullTarget))
                {
                    z.GetCullSphere(out Vector3 c, out float radius);
                    // TriggerDistance is the authored maximum falloff distance, so
                    // include it in the cull radius before the expensive per-zone tick.
                    float cullRadius = radius + z.TriggerDistance + 0.01f;
                    if ((cullTarget - c).sqrMagnitude > cullRadius * cullRadius)
                    {
                        z.SetInactive();
                        continue;
                    }
                }
                z.Tick();
            }
        }

        /// <summary>Rebuilds per-tag caches at most every TagScanInterval frames.
        /// FindGameObjectsWithTag is the expensive part, so it is not run
        /// per zone per frame.</summary>
        void RefreshTagCache()
        {
            // An empty cache forces a rescan every frame. With no tag-mode zones, that rescan only
            // loops the zone list.
            if (Time.frameCount - _lastTagScanFrame < TagScanInterval && _tagCache.Count > 0)
                return;
            _lastTagScanFrame = Time.frameCount;

            // Cleared first, so tags no registered zone uses any more drop out.
            _tagCache.Clear();
            for (int i = 0; i < _zones.Count; i++)
            {
                var z = _zones[i];
                if (z == null) continue;
                if (z.trackingMode != AudioZone.TrackingMode.Tag) continue;
                string tag = z.trackingTag;
                if (string.IsNullOrEmpty(tag)) continue;
                if (_tagCache.ContainsKey(tag)) continue; // share the array across zones
                _tagCache[tag] = GameObject.FindGameObjectsWithTag(tag);
            }
        }

        /// <summary>Resolves the world position used for the cull check.
        /// Returns false for zones with no valid source (e.g. empty tag) so
        /// those zones are never silently deactivated by the cull.</summary>
        bool TryResolveCullTarget(AudioZone zone, out Vector3 target)
        {
            target = default;
            if (zone.trackingMode == AudioZone.TrackingMode.Object)
            {
                // A missing or destroyed tracking object disables culling, and the zone keeps
                // ticking.
                if (!zone.trackingObject) return false;
                target = zone.trackingObject.position;
                return true;
            }

            // Tag mode: cull vs the closest object in the cached tag list.
            var objs = GetTagObjects(zone.trackingTag);
            if (objs.Length == 0) return false;

            // The closest object is measured from the cull sphere centre, not the zone's
            // transform.
            zone.GetCullSphere(out Vector3 c, out _);
            Vector3 closest = default;
            float bestSqDist = float.MaxValue;
            for (int i = 0; i < objs.Length; i++)
            {
                // Objects destroyed since the last scan are still in the cached array and are
                // skipped here.
                if (!objs[i]) continue;
                float sqd = (objs[i].transform.position - c).sqrMagnitude;
                if (sqd < bestSqDist)
                {
                    bestSqDist = sqd;
                    closest = objs[i].transform.position;
                }
            }
            // Every cached object was destroyed, so no cull is applied.
            if (bestSqDist == float.MaxValue) return false;
            target = closest;
            return true;
        }
    }
}
