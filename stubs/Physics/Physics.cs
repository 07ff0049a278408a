// Stand-in for UnityEngine (physics module): plain replacement so the game's scripts run without Unity.
// Queries are answered against the live colliders' shapes (see Shapes.cs); each fixed step moves
// rigidbodies by their velocity and sends trigger and collision messages. No contact solving.
using System;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // The project's layer settings: Unity's builtin layers plus the game's own (6..).
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[6] = "Ground"; names[7] = "EditorZone"; names[8] = "PickUp"; names[9] = "PlacedObject";
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
    }

    public class Collision
    {
        internal Collider m_Collider; internal ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();
        public Collider collider => m_Collider;
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static void SyncTransforms() { } // shapes are read from the transforms at each query

        internal static bool Pass(Collider c, int mask, QueryTriggerInteraction q) =>
            c.Live && (mask & (1 << c.gameObject.layer)) != 0 &&
            (!c.isTrigger || q != QueryTriggerInteraction.Ignore); // UseGlobal: the project setting "queries hit triggers" is on

        // ---- rays and sweeps ----
        // kind: 0 ray, 1 sphere (grow = radius), 2 capsule (o..o2, grow = radius), 3 box (half, rot)
        struct Cast { public int kind; public Vector3 o, o2, half; public Quaternion rot; public float grow; }

        static bool CastOne(Collider c, in Cast k, Vector3 d, float max, bool keepInside, out RaycastHit hit)
        {
            hit = default; var s = c.Shape(); float t; Vector3 n; bool inside;
            if (k.kind == 3)
            {
                var box = PhysShape.Box(k.o, k.rot, k.half); var box0 = k.o;
                if (!s.Ray(k.o, d, max, k.half.magnitude, out float tb, out _, out inside)) return false;
                float t0 = inside ? 0 : tb;
                bool At(float u) { var b = box; b.c = box0 + d * u; return b.Overlaps(s); }
                if (t0 == 0 && At(0)) inside = true;
                else
                {
                    inside = false; float prev = t0; t = -1;
                    // The box sweep is sampled rather than solved. The box is stepped about every
                    // 0.02 units along the path, up to 512 steps, and the first overlapping step
                    // is narrowed by 14 halvings of the last interval. The returned distance is
                    // therefore approximate, whereas Unity sweeps the box continuously.
                    int steps = (int)Math.Clamp(Math.Ceiling((max - t0) / 0.02f), 1, 512);
                    for (int i = 0; i <= steps; i++)
                    {
                        float u = t0 + (max - t0) * i / steps;
                        if (At(u)) { float lo = prev, hi = u; for (int j = 0; j < 14; j++) { float m = (lo + hi) / 2; if (At(m)) hi = m; else lo = m; } t = hi; break; }
                        prev = u;
                    }
                    if (t < 0) return false;
                    var cen = k.o + d * t; var p = s.ClosestPoint(cen);
                    n = cen - p; n = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
                    hit = new RaycastHit { m_Collider = c, distance = t, point = p, normal = n }; return true;
                }
            }
            else if (k.kind == 2)
            {
                // The capsule sweep is approximated by casting spheres of the capsule's radius
                // from 2 to 16 points spaced along its segment and keeping the nearest hit. Unity
                // sweeps the capsule shape itself. Here, if any one of those spheres starts
                // inside, the collider counts as overlapping at the start.
                var seg = k.o2 - k.o; int count = (int)Math.Clamp(Math.Ceiling(seg.magnitude / Math.Max(k.grow, 0.01f)) + 1, 2, 16);
                bool any = false; float best = float.MaxValue; Vector3 bestN = -d, bestO = k.o; inside = false;
                for (int i = 0; i < count; i++)
                {
                    var o = k.o + seg * (i / (float)(count - 1));
                    if (!s.Ray(o, d, max, k.grow, out float ti, out Vector3 ni, out bool ins)) continue;
                    if (ins) { inside = true; break; }
                    if (ti < best) { best = ti; bestN = ni; bestO = o; any = true; }
                }
                if (!inside)
                {
                    if (!any) return false;
                    hit = new RaycastHit { m_Collider = c, distance = best, normal = bestN, point = s.ClosestPoint(bestO + d * best) }; return true;
                }
            }
            else
            {
                if (!s.Ray(k.o, d, max, k.grow, out t, out n, out inside)) return false;
                if (!inside)
                {
                    var p = k.kind == 0 ? k.o + d * t : s.ClosestPoint(k.o + d * t);
                    hit = new RaycastHit { m_Collider = c, distance = t, point = p, normal = n }; return true;
                }
            }
            if (!keepInside) return false;
            hit = new RaycastHit { m_Collider = c, distance = 0, point = Vector3.zero, normal = -d }; return true;
        }

        static List<RaycastHit> CastAll(in Cast k, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool keepInside)
        {
            var list = new List<RaycastHit>(); var d = dir.normalized;
            if (d == Vector3.zero || max < 0) return list;
            foreach (var c in PhysicsWorld.Colliders())
                if (Pass(c, mask, q) && CastOne(c, k, d, max, keepInside, out var h)) list.Add(h);
            // Hits come back nearest first for every query that passes through here, the All and
            // NonAlloc forms included. Unity leaves the order of those results undefined, so code
            // that relies on this order need not hold in Unity.
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }
        static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }
        static int Fill(List<RaycastHit> l, RaycastHit[] results) { int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n; }
        static Cast RayK(Vector3 o) => new Cast { kind = 0, o = o };
        static Cast SphK(Vector3 o, float r) => new Cast { kind = 1, o = o, grow = r };

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(RayK(origin), direction, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(RayK(origin), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(RayK(origin), direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(RayK(origin), direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(SphK(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(SphK(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(SphK(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(new Cast { kind = 2, o = point1, o2 = point2, grow = radius }, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(new Cast { kind = 3, o = center, half = halfExtents, rot = orientation }, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // ---- overlaps ----
        static List<Collider> Overlap(Func<PhysShape, bool> test, int mask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (var c in PhysicsWorld.Colliders()) if (Pass(c, mask, q) && test(c.Shape())) l.Add(c);
            return l;
        }
        static int Fill(List<Collider> l, Collider[] results) { int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n; }
        static Func<PhysShape, bool> BoxTest(Vector3 c, Vector3 h, Quaternion r) { var b = PhysShape.Box(c, r, h); return s => b.Overlaps(s); }
        static Func<PhysShape, bool> CapsuleTest(Vector3 p0, Vector3 p1, float r)
        {
            // An overlap capsule is approximated by 2 to 64 spheres, spaced at most half a radius
            // (but at least 0.01) apart along its segment, rather than tested as a true capsule as
            // Unity does.
            var seg = p1 - p0; int count = (int)Math.Clamp(Math.Ceiling(seg.magnitude / Math.Max(r * 0.5f, 0.01f)) + 1, 2, 64);
            return s => { for (int i = 0; i < count; i++) if (PhysShape.Sphere(p0 + seg * (i / (float)(count - 1)), r).Overlaps(s)) return true; return false; };
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(BoxTest(center, halfExtents, Norm(orientation)), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(BoxTest(center, halfExtents, Norm(orientation)), mask, queryTriggerInteraction), results);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { var sp = PhysShape.Sphere(position, radius); return Fill(Overlap(s => sp.Overlaps(s), layerMask, queryTriggerInteraction), results); }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(CapsuleTest(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        static Quaternion Norm(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;

        // Penetration of the two shapes' world boxes at the given poses: the shortest way out along an axis.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            var a = colliderA.ShapeAt(positionA, rotationA); var b = colliderB.ShapeAt(positionB, rotationB);
            if (!a.Overlaps(b)) return false;
            a.Aabb(out var amin, out var amax); b.Aabb(out var bmin, out var bmax);
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float up = bmax[i] - amin[i], down = amax[i] - bmin[i];
                var axis = Vector3.zero;
                if (up < best) { best = up; axis[i] = 1; direction = axis; }
                axis = Vector3.zero;
                if (down < best) { best = down; axis[i] = -1; direction = axis; }
            }
            distance = Math.Max(0, best);
            return distance > 0;
        }

        // ---- ignore rules (kept; used by the fixed step's messages and by CharacterController.Move) ----
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { PhysicsWorld.ignoredPairs.Add((collider1, collider2)); PhysicsWorld.ignoredPairs.Add((collider2, collider1)); }
            else { PhysicsWorld.ignoredPairs.Remove((collider1, collider2)); PhysicsWorld.ignoredPairs.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => PhysicsWorld.ignoredPairs.Contains((collider1, collider2));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) { PhysicsWorld.ignoredLayers[layer1] |= 1u << layer2; PhysicsWorld.ignoredLayers[layer2] |= 1u << layer1; }
            else { PhysicsWorld.ignoredLayers[layer1] &= ~(1u << layer2); PhysicsWorld.ignoredLayers[layer2] &= ~(1u << layer1); }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (PhysicsWorld.ignoredLayers[layer1] & (1u << layer2)) != 0;
    }

    internal static class PhysicsWorld
    {
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        internal static readonly uint[] ignoredLayers = new uint[32];
        // pair -> true for a trigger contact, false for a collision contact
        static Dictionary<(Collider, Collider), bool> contacts = new Dictionary<(Collider, Collider), bool>();

        static PhysicsWorld()
        {
            Host.FixedStep += Step;
            Host.Resetting += () => { colliders.Clear(); bodies.Clear(); ignoredPairs.Clear(); Array.Clear(ignoredLayers); contacts.Clear(); };
        }
        internal static void Add(Collider c) { if (!colliders.Contains(c)) colliders.Add(c); }
        internal static void Remove(Collider c) => colliders.Remove(c);
        internal static void Add(Rigidbody b) { if (!bodies.Contains(b)) bodies.Add(b); }
        internal static void Remove(Rigidbody b) => bodies.Remove(b);
        internal static IEnumerable<Collider> Colliders()
        {
            for (int i = 0; i < colliders.Count; i++) { var c = colliders[i]; if (c != null) yield return c; }
        }

        internal static bool Ignored(Collider a, Collider b) =>
            ignoredPairs.Contains((a, b)) || (ignoredLayers[a.gameObject.layer] & (1u << b.gameObject.layer)) != 0;

        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var b in bodies.ToArray()) if (b != null && b.gameObject.activeInHierarchy) b.Integrate(dt);

            var now = new Dictionary<(Collider, Collider), bool>();
            var live = new List<Collider>();
            foreach (var c in colliders) if (c != null && c.Live) live.Add(c);
            for (int i = 0; i < live.Count; i++)
            {
                var a = live[i]; var ra = a.attachedRigidbody; bool aMover = ra != null || a is CharacterController;
                if (a is CharacterController cca && !cca.detectCollisions || ra != null && !ra.detectCollisions) continue;
                var sa = a.Shape();
                for (int j = 0; j < live.Count; j++)
                {
                    if (i == j) continue;
                    var b = live[j]; var rb = b.attachedRigidbody; bool bMover = rb != null || b is CharacterController;
                    if (!aMover || bMover && j < i) continue; // each pair once, seen from a moving side
                    if (b is CharacterController ccb && !ccb.detectCollisions || rb != null && !rb.detectCollisions) continue;
                    if (ra != null && ra == rb || Ignored(a, b)) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && !(ra != null && !ra.isKinematic || rb != null && !rb.isKinematic)) continue;
                    if (sa.Overlaps(b.Shape())) now[(a, b)] = trigger;
                }
            }
            foreach (var kv in now)
            {
                var (a, b) = kv.Key;
                bool had = contacts.TryGetValue(kv.Key, out bool wasTrigger) && wasTrigger == kv.Value;
                if (kv.Value) Trigger(had ? "OnTriggerStay" : "OnTriggerEnter", a, b);
                else Collide(had ? "OnCollisionStay" : "OnCollisionEnter", a, b);
            }
            foreach (var kv in contacts)
            {
                var (a, b) = kv.Key;
                if (now.ContainsKey(kv.Key) || a == null || b == null || !a.Live || !b.Live) continue;
                if (kv.Value) Trigger("OnTriggerExit", a, b); else Collide("OnCollisionExit", a, b);
            }
            contacts = now;
        }

        static void Send(Collider to, string message, object arg)
        {
            if (to == null) return;
            var go = to.gameObject;
            go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            var body = to.attachedRigidbody;
            if (body != null && body.gameObject != go) body.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }
        static void Trigger(string message, Collider a, Collider b) { Send(a, message, b); Send(b, message, a); }
        static void Collide(string message, Collider a, Collider b)
        {
            Send(a, message, MakeCollision(a, b));
            Send(b, message, MakeCollision(b, a));
        }
        /// <summary>
        /// Each collision message carries a single contact point: the other shape's closest point
        /// to this collider's bounding-box center. Its impulse is the relative velocity times this
        /// side's mass, or 1 without a body. Unity instead reports the solver's contact points and
        /// the impulse it actually applied, and this stub applies none.
        /// </summary>
        static Collision MakeCollision(Collider self, Collider other)
        {
            Vector3 va = self.attachedRigidbody != null ? self.attachedRigidbody.linearVelocity : Vector3.zero;
            Vector3 vb = other.attachedRigidbody != null ? other.attachedRigidbody.linearVelocity : Vector3.zero;
            var sc = self.Shape(); sc.Aabb(out var mn, out var mx); var center = (mn + mx) * 0.5f;
            var p = other.Shape().ClosestPoint(center); var n = center - p;
            n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            float mass = self.attachedRigidbody != null ? self.attachedRigidbody.mass : 1f;
            return new Collision
            {
                m_Collider = other, relativeVelocity = vb - va, impulse = (vb - va) * mass,
                m_Contacts = new[] { new ContactPoint { point = p, normal = n } },
            };
        }
    }
}
