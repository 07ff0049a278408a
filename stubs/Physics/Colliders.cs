// Stand-in for UnityEngine (physics module): plain replacement so the game's scripts run without Unity.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Each collider registers with PhysicsWorld when added and leaves it when destroyed. It turns
    /// its transform and settings into a PhysShape, which bounds, ClosestPoint and Raycast query.
    /// </summary>
    public class Collider : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => this == null ? null : GetComponentInParent<Rigidbody>();

        internal override void OnStandInAdded() { base.OnStandInAdded(); PhysicsWorld.Add(this); }
        internal override void OnStandInDestroyed() { base.OnStandInDestroyed(); PhysicsWorld.Remove(this); }
        internal bool Live => this != null && _enabled && gameObject.activeInHierarchy;

        internal PhysShape Shape() => ShapeAt(transform.position, transform.rotation);
        internal virtual PhysShape ShapeAt(Vector3 pos, Quaternion rot) => PhysShape.Box(pos, rot, Vector3.Scale(Vector3.one * 0.5f, transform.lossyScale));
        internal static PhysShape LocalBox(Transform t, Vector3 pos, Quaternion rot, Vector3 center, Vector3 size)
        {
            Vector3 s = t.lossyScale;
            return PhysShape.Box(pos + rot * Vector3.Scale(center, s), rot, Vector3.Scale(size * 0.5f, s));
        }
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));

        public Bounds bounds => Live ? Shape().ToBounds() : new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => Shape().ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var d = ray.direction.normalized;
            if (!Live || d == Vector3.zero || !Shape().Ray(ray.origin, d, maxDistance, 0, out float t, out Vector3 n, out bool inside) || inside) return false;
            hitInfo = new RaycastHit { point = ray.origin + d * t, normal = n, distance = t, m_Collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override PhysShape ShapeAt(Vector3 pos, Quaternion rot) => LocalBox(transform, pos, rot, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override PhysShape ShapeAt(Vector3 pos, Quaternion rot) =>
            PhysShape.Sphere(pos + rot * Vector3.Scale(center, transform.lossyScale), radius * MaxAbs(transform.lossyScale));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The capsule is treated as a box that is two radii wide and as long as the height, so
        /// hits near its rounded ends land on box corners. Unity uses a true capsule.
        /// </summary>
        internal override PhysShape ShapeAt(Vector3 pos, Quaternion rot)
        {
            var size = new Vector3(radius * 2, radius * 2, radius * 2);
            size[direction] = Math.Max(height, radius * 2);
            return LocalBox(transform, pos, rot, center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// Convex or not, the mesh is reduced to the box of its bounds. Unity collides with the
        /// mesh shape itself.
        /// </summary>
        internal override PhysShape ShapeAt(Vector3 pos, Quaternion rot)
        {
            Mesh m = sharedMesh;
            if (m == null) { var f = GetComponent<MeshFilter>(); if (f != null) m = f.sharedMesh; }
            return m == null ? base.ShapeAt(pos, rot) : LocalBox(transform, pos, rot, m.bounds.center, m.bounds.size);
        }
    }

    // A heightfield: the ground is at the Terrain's sampled height (flat at the transform when there is no Terrain).
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override PhysShape ShapeAt(Vector3 pos, Quaternion rot) => new PhysShape { kind = 2, terrain = this, r = Quaternion.identity };

        internal void Rect(out Vector3 min, out Vector3 max)
        {
            var data = terrainData ?? GetComponent<Terrain>()?.terrainData;
            Vector3 size = data != null ? data.size : Vector3.zero;
            min = transform.position; max = min + size;
        }
        internal float Surface(Vector3 p)
        {
            var t = GetComponent<Terrain>();
            return transform.position.y + (t != null && t.terrainData != null ? t.SampleHeight(p) : 0f);
        }
        internal bool InRect(Vector3 p) { Rect(out var mn, out var mx); return p.x >= mn.x && p.x <= mx.x && p.z >= mn.z && p.z <= mx.z; }
        internal bool Below(Vector3 mn, Vector3 mx)
        {
            Rect(out var a, out var b);
            if (mx.x < a.x || mn.x > b.x || mx.z < a.z || mn.z > b.z) return false;
            var p = new Vector3(Math.Clamp((mn.x + mx.x) * 0.5f, a.x, b.x), 0, Math.Clamp((mn.z + mx.z) * 0.5f, a.z, b.z));
            return mn.y <= Surface(p);
        }
        internal Vector3 Normal(Vector3 p)
        {
            const float e = 0.25f;
            float dx = Surface(p + new Vector3(e, 0, 0)) - Surface(p - new Vector3(e, 0, 0));
            float dz = Surface(p + new Vector3(0, 0, e)) - Surface(p - new Vector3(0, 0, e));
            return new Vector3(-dx, 2 * e, -dz).normalized;
        }
        internal bool RayTerrain(Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 n, out bool inside)
        {
            t = 0; n = Vector3.up; inside = false;
            Rect(out var mn, out var mx);
            if (mx.x <= mn.x || mx.z <= mn.z) return false;
            float t0 = 0, t1 = Math.Min(max, 1e5f);
            for (int i = 0; i < 3; i += 2)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float a = (mn[i] - o[i]) / d[i], b = (mx[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            float F(float s) { var p = o + d * s; return p.y - (Surface(p) + grow); }
            if (F(t0) <= 0) { if (t0 == 0) inside = true; else { t = t0; n = Normal(o + d * t0); } return true; }
            int steps = (int)Math.Clamp(Math.Ceiling((t1 - t0) / 0.5f), 1, 256);
            float prev = t0;
            for (int k = 1; k <= steps; k++)
            {
                float s = t0 + (t1 - t0) * k / steps;
                if (F(s) <= 0)
                {
                    float lo = prev, hi = s;
                    for (int j = 0; j < 16; j++) { float m = (lo + hi) * 0.5f; if (F(m) <= 0) hi = m; else lo = m; }
                    t = hi; n = Normal(o + d * hi); return true;
                }
                prev = s;
            }
            return false;
        }
    }

}
