/*
 * Keeps a world-space copy of one mesh's vertices and bounds for a sound zone and answers
 * closest-point and inside queries against it. The constructor binds local vertices and triangles
 * once, from the cached data when given or else from the shared mesh. Both queries first call
 * EnsureWorldData, which retransforms every vertex and rebuilds the box only when the transform
 * matrix differs from the last one used.
 */
using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>
    /// Cached world-space copy of one mesh used by a SoundShape zone.
    /// Updates only when the owning transform matrix changes.
    /// </summary>
    internal sealed class AudioZoneMeshCache
    {
        public readonly MeshFilter Filter;
        public Bounds WorldBounds { get; private set; }
        public bool Valid { get; private set; }

        private Vector3[] _localVerts;
        private int[] _triangles;
        private Vector3[] _worldVerts;
        private Matrix4x4 _lastMatrix;
        private bool _hasMatrix;

        public Vector3[] WorldVertices => _worldVerts;
        public int[] Triangles => _triangles;

        public AudioZoneMeshCache(MeshFilter filter, SoundShapes_CachedMeshData cached)
        {
            Filter = filter;
            Bind(cached);
        }

        private void Bind(SoundShapes_CachedMeshData cached)
        {
            var mesh = Filter ? Filter.sharedMesh : null;
            if (!mesh)
            {
                Valid = false;
                return;
            }

            // When cached data is given, its arrays are used in place of the mesh's own, even if
            // they differ.
            _localVerts = cached != null ? cached.vertices : mesh.vertices;
            _triangles = cached != null ? cached.triangles : mesh.triangles;
            if (_localVerts == null || _triangles == null || _localVerts.Length == 0)
            {
                Valid = false;
                return;
            }

            // Allocate scratch array for world-space verts
            if (_worldVerts == null || _worldVerts.Length != _localVerts.Length)
                _worldVerts = new Vector3[_localVerts.Length];

            // Clearing this makes the first EnsureWorldData call transform the vertices whatever
            // the matrix is.
            _hasMatrix = false;
            Valid = true;
        }

        /// <summary>Recompute world verts and bounds if the transform moved. Cheap no-op otherwise.</summary>
        public void EnsureWorldData()
        {
            // Bind runs only from the constructor, so once the filter is destroyed Valid stays
            // false for good.
            if (!Valid || !Filter)
            {
                Valid = false;
                return;
            }

            var matrix = Filter.transform.localToWorldMatrix;
            if (_hasMatrix && matrix == _lastMatrix)
                return;

            _lastMatrix = matrix;
            _hasMatrix = true;

            var firstWorld = matrix.MultiplyPoint3x4(_localVerts[0]);
            _worldVerts[0] = firstWorld;
            var min = firstWorld;
            var max = firstWorld;
            // The first vertex seeds both min and max, so a coordinate can't be below min and
            // above max at once, and the else is enough: x values 2, 5, 1 give min 1 and max 5.
            for (int i = 1; i < _localVerts.Length; i++)
            {
                var world = matrix.MultiplyPoint3x4(_localVerts[i]);
                _worldVerts[i] = world;

                if (world.x < min.x) min.x = world.x; else if (world.x > max.x) max.x = world.x;
                if (world.y < min.y) min.y = world.y; else if (world.y > max.y) max.y = world.y;
                if (world.z < min.z) min.z = world.z; else if (world.z > max.z) max.z = world.z;
            }

            // Bounds takes a centre and a full size: min (0,0,0) and max (4,2,2) give centre
            // (2,1,1) and size (4,2,2).
            WorldBounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public bool TryClosestPoint(Vector3 target, float maxDistSqr, out Vector3 closest, out float distSqr)
        {
            closest = Vector3.zero;
            distSqr = float.MaxValue;

            EnsureWorldData();
            if (!Valid)
                return false;

            // AABB rejection
            if (WorldBounds.SqrDistance(target) > maxDistSqr)
                return false;

            // Indices come in triples, one triangle each, pointing into the world vertices.
            for (int j = 0; j < _triangles.Length; j += 3)
            {
                var candidate = AudioZoneGeometry.ClosestPointOnTriangle(
                    _worldVerts[_triangles[j]],
                    _worldVerts[_triangles[j + 1]],
                    _worldVerts[_triangles[j + 2]],
                    target);
                float d = (target - candidate).sqrMagnitude;
                if (d < distSqr)
                {
                    distSqr = d;
                    closest = candidate;
                }
            }

            // closest and distSqr hold the nearest point found even when the result is false.
            return distSqr <= maxDistSqr;
        }

        public bool IsInside(Vector3 target)
        {
            EnsureWorldData();
            if (!Valid)
                return false;
            return AudioZoneGeometry.IsPointInsideMesh(target, _worldVerts, _triangles);
        }
    }
}
