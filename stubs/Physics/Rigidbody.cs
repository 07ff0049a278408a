// Stand-in for UnityEngine (physics module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126,
    }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    // Moves by its velocity each fixed step (gravity when useGravity); a falling body comes to rest on the collider below.
    public class Rigidbody : Component
    {
        Vector3 v, w; bool sleeping;
        public Vector3 linearVelocity { get => v; set { v = value; sleeping = false; } }
        public Vector3 angularVelocity { get => w; set { w = value; sleeping = false; } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// This and collisionDetectionMode are only stored: nothing here interpolates poses or runs
        /// continuous detection, as Unity does with these settings.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        internal override void OnStandInAdded() { base.OnStandInAdded(); v = w = Vector3.zero; sleeping = false; PhysicsWorld.Add(this); }
        internal override void OnStandInDestroyed() { base.OnStandInDestroyed(); PhysicsWorld.Remove(this); }

        /// <summary>
        /// The transform is set at once here, whereas Unity moves the body to the target during its
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void Sleep() { sleeping = true; v = Vector3.zero; w = Vector3.zero; }
        public void WakeUp() => sleeping = false;

        /// <summary>
        /// AddTorque also divides by mass, where Unity uses the body's inertia tensor, so the same
        /// torque gives a different spin than in Unity.
        /// </summary>
        static Vector3 Change(Vector3 f, ForceMode mode, float mass, float dt) => mode switch
        {
            ForceMode.Force => f * (dt / Math.Max(mass, 1e-7f)),
            ForceMode.Acceleration => f * dt,
            ForceMode.Impulse => f / Math.Max(mass, 1e-7f),
            _ => f,
        };
        /// <summary>
        /// Velocity changes immediately, so reading linearVelocity right after AddForce already
        /// shows the change. Unity accumulates forces and applies them in its next simulation step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        { if (isKinematic) return; linearVelocity = v + Change(force, mode, mass, Time.fixedDeltaTime); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        { if (isKinematic) return; angularVelocity = w + Change(torque, mode, mass, Time.fixedDeltaTime); }

        internal void Integrate(float dt)
        {
            if (isKinematic || sleeping) return;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + linearDamping * dt); w *= 1f / (1f + angularDamping * dt);
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            Vector3 step = v * dt;
            // Landing clears the whole velocity, horizontal and angular included, so a landed body
            // neither slides nor bounces. No physics material is consulted, unlike in Unity.
            if (step.y < 0 && Lands(ref step)) v = w = Vector3.zero;
            if (step != Vector3.zero) transform.position += step;
            float ang = w.magnitude * dt * Mathf.Rad2Deg;
            if (ang > 0) transform.rotation = Quaternion.AngleAxis(ang, w.normalized) * transform.rotation;
        }

        // A falling body stops on the highest solid top under its colliders' footprint that its bottom
        // would pass (a terrain's surface always counts: nothing rests under it).
        bool Lands(ref Vector3 step)
        {
            var own = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>()) if (c.Live && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);
            if (own.Count == 0) return false;
            Vector3 mn = Vector3.one * float.PositiveInfinity, mx = Vector3.one * float.NegativeInfinity;
            foreach (var c in own) { c.Shape().Aabb(out var a, out var b); mn = Vector3.Min(mn, a); mx = Vector3.Max(mx, b); }
            mn.x += step.x; mx.x += step.x; mn.z += step.z; mx.z += step.z;
            float ground = float.NegativeInfinity;
            foreach (var c in PhysicsWorld.Colliders())
            {
                if (own.Contains(c) || !c.Live || c.isTrigger || PhysicsWorld.Ignored(own[0], c)) continue;
                float top;
                if (c is TerrainCollider t)
                {
                    var at = (mn + mx) * 0.5f;
                    if (!t.InRect(at)) continue;
                    top = t.Surface(at);
                }
                else
                {
                    c.Shape().Aabb(out var a, out var b);
                    if (b.x < mn.x || a.x > mx.x || b.z < mn.z || a.z > mx.z || b.y > mn.y + 1e-3f) continue;
                    top = b.y;
                }
                ground = Math.Max(ground, top);
            }
            if (mn.y + step.y > ground) return false;
            step.y = ground - mn.y;
            return true;
        }
    }

    public class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
    }

    // An upright box (radius x height) around center. Move: sideways motion is stopped by solid colliders
    // it would newly enter (those no higher than stepOffset above its bottom are stepped onto); downward
    // motion lands on the highest solid top under it; upward motion stops under a ceiling.
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// Move never reads slopeLimit, so a terrain slope of any steepness is walked here, whereas
        /// Unity's controller will not climb slopes steeper than this angle.
        /// </summary>
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        float fallSpeed;

        internal override PhysShape ShapeAt(Vector3 pos, Quaternion rot)
        {
            Vector3 s = PhysShape.Abs(transform.lossyScale); float rs = Math.Max(s.x, s.z);
            float r = radius * rs, hh = Math.Max(height * s.y, 2 * r) * 0.5f;
            return PhysShape.Box(pos + Vector3.Scale(center, s), Quaternion.identity, new Vector3(r, hh, r));
        }

        bool Solid(Collider c) => c != this && !c.isTrigger && !c.transform.IsChildOf(transform) && !PhysicsWorld.Ignored(this, c)
                                  && !(c is CharacterController cc && !cc.detectCollisions);

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None; // a disabled controller does not move
            var hits = new List<ControllerColliderHit>();
            var flags = CollisionFlags.None; Vector3 start = transform.position, pos = start;
            var solids = new List<Collider>();
            foreach (var c in PhysicsWorld.Colliders()) if (c.Live && Solid(c)) solids.Add(c);

            // sideways, one axis at a time so a wall lets the other axis slide
            for (int axis = 0; axis < 3; axis += 2)
            {
                if (motion[axis] == 0) continue;
                var next = pos; next[axis] += motion[axis];
                var before = ShapeAt(pos, Quaternion.identity); var after = ShapeAt(next, Quaternion.identity);
                before.Aabb(out var bmin, out _);
                Collider blocker = null;
                foreach (var c in solids)
                {
                    if (c is TerrainCollider) continue;
                    var s = c.Shape();
                    if (!after.Overlaps(s) || before.Overlaps(s)) continue;
                    s.Aabb(out _, out var cmax);
                    if (cmax.y <= bmin.y + stepOffset) continue;
                    blocker = c; break;
                }
                if (blocker == null) { pos = next; continue; }
                flags |= CollisionFlags.Sides;
                var p = blocker.Shape().ClosestPoint(after.c); var n = after.c - p; n.y = 0;
                hits.Add(Hit(blocker, p, n.sqrMagnitude > 1e-12f ? n.normalized : -new Vector3(motion.x, 0, motion.z).normalized, motion));
            }

            // vertically
            var shape = ShapeAt(pos, Quaternion.identity); shape.Aabb(out var mn, out var mx);
            float bottom = mn.y, top = mx.y, dy = motion.y;
            if (dy <= 0)
            {
                Collider ground = null; float groundY = float.NegativeInfinity; Vector3 gp = default;
                foreach (var c in solids)
                {
                    float y; Vector3 at;
                    if (c is TerrainCollider tc)
                    {
                        at = new Vector3(shape.c.x, 0, shape.c.z);
                        if (!tc.InRect(at)) continue;
                        y = tc.Surface(at); at.y = y;
                    }
                    else
                    {
                        c.Shape().Aabb(out var cmin, out var cmax);
                        if (cmax.x < mn.x || cmin.x > mx.x || cmax.z < mn.z || cmin.z > mx.z) continue;
                        y = cmax.y; at = new Vector3(Math.Clamp(shape.c.x, cmin.x, cmax.x), y, Math.Clamp(shape.c.z, cmin.z, cmax.z));
                    }
                    if (y > bottom + stepOffset + 1e-4f || y <= groundY) continue;
                    ground = c; groundY = y; gp = at;
                }
                float newBottom = bottom + dy;
                // Ground within the skin width counts as contact, as the controller rests on its skin.
                if (ground != null && newBottom <= groundY + Math.Max(skinWidth, 1e-4f))
                {
                    newBottom = Math.Max(newBottom, groundY); flags |= CollisionFlags.Below;
                    hits.Add(Hit(ground, gp, ground is TerrainCollider t2 ? t2.Normal(gp) : Vector3.up, motion));
                }
                pos.y += newBottom - bottom;
            }
            else
            {
                Collider ceiling = null; float ceilY = top + dy;
                foreach (var c in solids)
                {
                    if (c is TerrainCollider) continue;
                    c.Shape().Aabb(out var cmin, out var cmax);
                    if (cmax.x < mn.x || cmin.x > mx.x || cmax.z < mn.z || cmin.z > mx.z) continue;
                    if (cmin.y >= top - 1e-4f && cmin.y < ceilY) { ceilY = cmin.y; ceiling = c; }
                }
                if (ceiling != null)
                {
                    flags |= CollisionFlags.Above;
                    hits.Add(Hit(ceiling, new Vector3(shape.c.x, ceilY, shape.c.z), Vector3.down, motion));
                }
                pos.y += ceilY - top;
            }

            transform.position = pos;
            float dt = Time.deltaTime;
            velocity = dt > 0 ? (pos - start) / dt : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            foreach (var h in hits) gameObject.SendMessage("OnControllerColliderHit", h, SendMessageOptions.DontRequireReceiver);
            return flags;
        }

        ControllerColliderHit Hit(Collider c, Vector3 p, Vector3 n, Vector3 motion) => new ControllerColliderHit
        { controller = this, collider = c, point = p, normal = n, moveDirection = motion.normalized };

        public bool SimpleMove(Vector3 speed)
        {
            float dt = Time.deltaTime;
            fallSpeed = isGrounded ? 0 : fallSpeed + Physics.gravity.y * dt;
            Move(new Vector3(speed.x, fallSpeed, speed.z) * dt);
            return isGrounded;
        }
    }
}
