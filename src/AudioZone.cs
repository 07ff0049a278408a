/*
 * Moves an AudioSource to the point of a box, sphere or mesh shape nearest each tracked target, so
 * the sound seems to come from the shape's surface, or from the target itself when it is inside.
 * SoundShapesManager registers the zone while it is enabled and calls Tick, GetCullSphere and
 * SetInactive. Tick collects the in-range targets through AddTarget and ClosestPoint, puts the
 * zone's own source at the nearest one, and passes the remaining point/target pairs to
 * MultiEmitter, which keeps one child AudioSource for each extra target. Mesh shapes use
 * AudioZoneMeshCache objects that are built on first use, and AudioZoneOcclusion measures and
 * applies muffling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>
    /// A sound that fills a shape (box, sphere or meshes) instead of a point: each tick its
    /// AudioSource moves to the point of the shape closest to the tracked target (the target
    /// itself when inside), optionally muffled by occluding geometry. In tag mode every other
    /// tagged object in range gets an emitter of its own. SoundShapesManager ticks the zones.
    /// </summary>
    public class AudioZone : MonoBehaviour
    {
        /// <summary>
        /// Object follows only trackingObject; Tag follows every object that
        /// SoundShapesManager.GetTagObjects returns for trackingTag.
        /// </summary>
        public enum TrackingMode { Object, Tag }
        public enum ZoneMode { Box, Sphere, Mesh }

        /// <summary>
        /// Tick does nothing while this is null, and every extra emitter copies its settings when
        /// it is created.
        /// </summary>
        public AudioSource audioSource;
        public ZoneMode mode = ZoneMode.Box;
        /// <summary>
        /// ClosestPoint clamps in local space to plus or minus half of this, so the transform's
        /// rotation and scale also shape the box.
        /// </summary>
        [Tooltip("Box size in local units.")] public Vector3 boxSize = Vector3.one;
        /// <summary>
        /// Scaled by the largest absolute axis of lossyScale, so a non-uniformly scaled sphere
        /// still acts as a sphere of its largest axis.
        /// </summary>
        [Min(0f)] public float sphereRadius = 1f;
        /// <summary>
        /// Read only on the first MeshCaches call, with null entries skipped, so later edits to
        /// this list have no effect.
        /// </summary>
        public List<MeshFilter> meshFilters = new List<MeshFilter>();

        public TrackingMode trackingMode = TrackingMode.Tag;
        public Transform trackingObject;
        public string trackingTag = "Player";
        /// <summary>
        /// When false, Tick returns before SetInactive, so a source that is already playing keeps
        /// playing at its last position.
        /// </summary>
        public bool shouldTrack = true;
        /// <summary>
        /// Measured from the target to its closest point on the shape, so a target inside the shape
        /// (distance 0) is always in range.
        /// </summary>
        [SerializeField, Min(0f)] float triggerDistance = 30f;
        /// <summary>Targets farther than this from the shape hear nothing from the zone.</summary>
        public float TriggerDistance => triggerDistance;

        /// <summary>
        /// These values are read by AudioZoneOcclusion, which receives the zone; Tick and
        /// MultiEmitter themselves only check enableOcclusion.
        /// </summary>
        [Header("Occlusion")]
        public bool enableOcclusion;
        public bool occlusion2DMode;
        [Min(1)] public int occlusionResolution = 8;
        [Min(0f)] public float occlusionSampleRadius = 0.5f;
        public float occlusion2DSpreadDegrees = 30f;
        public LayerMask occlusionLayer = ~0;
        [Range(0f, 1f)] public float occlusionVolumeMultiplier = 0.3f;
        public float defaultLowPassCutoff = 22000f, occlusionLowPassCutoff = 1500f;
        [Range(0f, 1f)] public float occlusionRatio;

        public MultiEmitter MultiEmitterHandler { get; private set; }
        /// <summary>
        /// Filled lazily by MeshCaches and never rebuilt afterwards.
        /// </summary>
        List<AudioZoneMeshCache> meshCaches;

        /// <summary>
        /// Created in Awake, which Unity runs before OnEnable and OnDisable, so OnDisable can
        /// always call CleanupAll.
        /// </summary>
        void Awake() => MultiEmitterHandler = new MultiEmitter(this);
        void OnEnable() => SoundShapesManager.Register(this);
        /// <summary>
        /// Disabling destroys the extra emitters but does not stop the zone's own source.
        /// </summary>
        void OnDisable() { SoundShapesManager.Unregister(this); MultiEmitterHandler.CleanupAll(); }

        /// <summary>A sphere holding the whole shape, for the manager's cheap distance cull.</summary>
        public void GetCullSphere(out Vector3 centre, out float radius)
        {
            Vector3 scale = transform.lossyScale;
            centre = transform.position;
            switch (mode)
            {
                case ZoneMode.Sphere:
                    // Example: sphereRadius 2 with lossyScale (1, 3, -2) gives radius 2 × 3 = 6.
                    radius = sphereRadius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                    break;
                case ZoneMode.Mesh:
                    radius = 0f;
                    // The cull sphere for meshes encloses the union of the valid caches' world
                    // bounds, and its radius is half that box's diagonal. With no valid cache it
                    // stays at the transform position with radius 0.
                    bool any = false; Bounds all = default;
                    foreach (var cache in MeshCaches())
                    {
                        cache.EnsureWorldData();
                        if (!cache.Valid) continue;
                        if (any) all.Encapsulate(cache.WorldBounds); else { all = cache.WorldBounds; any = true; }
                    }
                    if (any) { centre = all.center; radius = all.extents.magnitude; }
                    break;
                default:
                    // Half the diagonal of the scaled box. Example: boxSize (2, 2, 1) at unit
                    // scale gives √9 / 2 = 1.5.
                    radius = Vector3.Scale(boxSize, scale).magnitude * 0.5f;
                    break;
            }
        }

        /// <summary>Out of range: the zone falls silent until a tick finds a target again.</summary>
        public void SetInactive()
        {
            // Extra emitters are destroyed. Tick later restarts the main source only if it loops.
            if (audioSource != null && audioSource.isPlaying) audioSource.Stop();
            MultiEmitterHandler.CleanupAll();
        }

        public void Tick()
        {
            if (!shouldTrack || audioSource == null) return;
            // The two lists run in parallel: points[i] is the shape point found for targets[i].
            var points = new List<Vector3>(); var targets = new List<Vector3>();
            if (trackingMode == TrackingMode.Object) { if (trackingObject) AddTarget(trackingObject.position, points, targets); }
            else foreach (var tagged in SoundShapesManager.GetTagObjects(trackingTag)) if (tagged) AddTarget(tagged.transform.position, points, targets);
            // When no target is within triggerDistance, the zone is silenced again on every tick.
            if (points.Count == 0) { SetInactive(); return; }

            // The nearest target is heard through the zone's own source; the rest through emitters.
            int nearest = 0;
            // The nearest target is chosen by squared distance to its shape point, so a target
            // inside the shape (0) wins. On a tie the earlier entry stays, because the comparison
            // is strict.
            for (int i = 1; i < points.Count; i++)
                if ((targets[i] - points[i]).sqrMagnitude < (targets[nearest] - points[nearest]).sqrMagnitude) nearest = i;
            audioSource.transform.position = points[nearest];
            // Occlusion runs after the move because it uses the new source position.
            if (enableOcclusion) AudioZoneOcclusion.UpdateOcclusion(targets[nearest], points[nearest], audioSource, this);
            // A non-looping source that has finished is not restarted here.
            if (!audioSource.isPlaying && audioSource.loop) audioSource.Play();
            // After the nearest pair is removed, emitter i follows whatever pair now sits at index
            // i, so emitters can change targets from one tick to the next.
            points.RemoveAt(nearest); targets.RemoveAt(nearest);
            MultiEmitterHandler.Sync(points, targets);
        }

        void AddTarget(Vector3 target, List<Vector3> points, List<Vector3> targets)
        {
            Vector3 point = ClosestPoint(target);
            // The comparison is done on squares to avoid a square root. Example: triggerDistance
            // 30 compares against 900.
            if ((point - target).sqrMagnitude > triggerDistance * triggerDistance) return;
            points.Add(point); targets.Add(target);
        }

        /// <summary>The point of the shape nearest the target; the target itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 target)
        {
            switch (mode)
            {
                case ZoneMode.Sphere:
                    Vector3 scale = transform.lossyScale;
                    float radius = sphereRadius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                    Vector3 offset = target - transform.position;
                    // A target inside the radius is returned unchanged. Otherwise the point is on
                    // the surface in the target's direction from the centre.
                    return offset.magnitude <= radius ? target : transform.position + offset.normalized * radius;
                case ZoneMode.Mesh:
                    // If no cache yields a point, the zone's own position is returned. Each cache
                    // is given the best squared distance found so far.
                    Vector3 best = transform.position; float bestSqr = float.MaxValue;
                    foreach (var cache in MeshCaches())
                    {
                        // A target inside any mesh is returned at once, without looking at the
                        // later meshes.
                        if (cache.IsInside(target)) return target;
                        if (cache.TryClosestPoint(target, bestSqr, out Vector3 closest, out float sqr) && sqr < bestSqr) { best = closest; bestSqr = sqr; }
                    }
                    return best;
                default:
                    Vector3 local = transform.InverseTransformPoint(target);
                    Vector3 half = boxSize * 0.5f;
                    // Example: boxSize (2, 2, 2) with a local target at (3, 0.5, 0) clamps to (1,
                    // 0.5, 0), which is then converted back to world space.
                    return transform.TransformPoint(new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z)));
            }
        }

        List<AudioZoneMeshCache> MeshCaches()
        {
            if (meshCaches == null)
            {
                meshCaches = new List<AudioZoneMeshCache>();
                foreach (var filter in meshFilters) if (filter) meshCaches.Add(new AudioZoneMeshCache(filter, null));
            }
            return meshCaches;
        }

        /// <summary>Extra copies of the zone's source, one per further target in range.</summary>
        public sealed class MultiEmitter
        {
            readonly AudioZone zone;
            readonly List<AudioSource> emitters = new List<AudioSource>();

            public MultiEmitter(AudioZone zone) { this.zone = zone; }

            public void Sync(List<Vector3> points, List<Vector3> targets)
            {
                // Surplus emitters are destroyed from the end of the list until there is one per
                // point.
                while (emitters.Count > points.Count) { Object.Destroy(emitters[emitters.Count - 1].gameObject); emitters.RemoveAt(emitters.Count - 1); }
                for (int i = 0; i < points.Count; i++)
                {
                    // A new emitter is created only when i reaches the current count, so the list
                    // grows one at a time and stays in index order.
                    if (i == emitters.Count)
                    {
                        var go = new GameObject(zone.name + " Emitter " + i);
                        go.transform.SetParent(zone.transform, false);
                        var emitter = go.AddComponent<AudioSource>();
                        AudioZoneUtils.CopyAudioSourceProperties(zone.audioSource, emitter);
                        emitters.Add(emitter);
                        // Starts where the zone's source is in its clip, so the copies sound as one.
                        if (zone.audioSource.isPlaying) { emitter.time = zone.audioSource.time; emitter.Play(); }
                    }
                    emitters[i].transform.position = points[i];
                    // Each emitter gets its own occlusion measurement between its target and its
                    // point.
                    if (zone.enableOcclusion) AudioZoneOcclusion.ApplyOcclusionRatio(emitters[i], zone, AudioZoneOcclusion.MeasureOcclusion(targets[i], points[i], zone), false);
                }
            }

            public void CleanupAll()
            {
                // Emitters already destroyed elsewhere fail the bool check and are skipped before
                // the list is cleared.
                foreach (var emitter in emitters) if (emitter) Object.Destroy(emitter.gameObject);
                emitters.Clear();
            }
        }
    }
}
