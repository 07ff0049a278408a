// Stand-in for UnityEngine.AI (navigation module): plain replacement so the game's scripts run without Unity.
// The whole world counts as walkable: paths are straight lines and agents walk straight to their destination.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_corners = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])m_corners.Clone();
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, m_corners.Length); Array.Copy(m_corners, results, n); return n;
        }
        public void ClearCorners() { m_corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
        internal void Straight(Vector3 a, Vector3 b) { m_corners = new[] { a, b }; status = NavMeshPathStatus.PathComplete; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // In this stub every point counts as on the mesh: the hit is the source position
            // itself, and the call fails only for a negative maxDistance. Unity returns the
            // nearest navmesh point and false when none lies within maxDistance.
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true };
            return maxDistance >= 0f;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        /// <summary>
        /// Here the path is always a straight two-corner line that ignores the area mask, and the
        /// call always succeeds. Unity follows the baked navmesh and can give partial or invalid
        /// paths.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) { path.Straight(sourcePosition, targetPosition); return true; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1 };
            // Never reports a hit, whereas Unity returns true when the line leaves the navmesh
            // before reaching the target.
            return false;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter) => Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);
    }

    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> agents = new List<NavMeshAgent>();
        static bool hooked;
        static void Hook()
        {
            if (hooked) return; hooked = true;
            UnityStandIn.Host.AfterUpdate += () => { foreach (var a in agents.ToArray()) if (a != null && a.isActiveAndEnabled) a.Step(Time.deltaTime); };
            UnityStandIn.Host.Resetting += () => agents.Clear();
        }
        internal override void OnStandInAdded() { base.OnStandInAdded(); Hook(); if (!agents.Contains(this)) agents.Add(this); sim = transform.position; hasDest = false; vel = Vector3.zero; }
        internal override void OnStandInDestroyed() { agents.Remove(this); base.OnStandInDestroyed(); }

        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, baseOffset, radius = 0.5f, height = 2f;
        public bool updatePosition = true, updateRotation = true, autoBraking = true, autoTraverseOffMeshLink = true;
        public int areaMask = NavMesh.AllAreas, agentTypeID;
        public bool isStopped;
        Vector3 sim, dest, vel;
        bool hasDest, synced;

        void Sync() { if (updatePosition || !synced) sim = transform.position; synced = true; }
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isOnOffMeshLink => false;
        /// <summary>
        /// Always false here because paths are set at once; in Unity a path can still be pending
        /// for a while after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => hasDest;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 destination { get => hasDest ? dest : transform.position; set => SetDestination(value); }
        public Vector3 steeringTarget => hasDest ? dest : nextPosition;
        public Vector3 velocity { get => vel; set => vel = value; }
        public Vector3 desiredVelocity => hasDest && !isStopped && remainingDistance > stoppingDistance ? (dest - nextPosition).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get { if (updatePosition) Sync(); return sim; } set { sim = value; synced = true; if (updatePosition) transform.position = value; } }
        public float remainingDistance => hasDest ? Vector3.Distance(nextPosition, dest) : 0f;
        public NavMeshPath path
        {
            get { var p = new NavMeshPath(); if (hasDest) p.Straight(nextPosition, dest); return p; }
            set => SetPath(value);
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled) return false;
            Sync(); dest = target; hasDest = true; return true;
        }
        public bool SetPath(NavMeshPath p)
        {
            var c = p?.m_corners; if (c == null || c.Length == 0) { ResetPath(); return false; }
            return SetDestination(c[c.Length - 1]);
        }
        public void ResetPath() { hasDest = false; vel = Vector3.zero; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(nextPosition, targetPosition, areaMask, p);
        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled) return false;
            sim = newPosition; synced = true; transform.position = newPosition; hasDest = false; vel = Vector3.zero; return true;
        }
        public void Move(Vector3 offset) { Sync(); sim += offset; if (updatePosition) transform.position = sim; }

        void Step(float dt)
        {
            Sync();
            if (!hasDest || isStopped || dt <= 0f) { vel = Vector3.zero; return; }
            var to = dest - sim; float dist = to.magnitude;
            if (dist <= Mathf.Max(stoppingDistance, 1e-4f)) { vel = Vector3.zero; return; }
            float stepLen = Mathf.Min(speed * dt, dist - (stoppingDistance > 0 ? stoppingDistance : 0f));
            var dir = to / dist;
            sim += dir * stepLen; vel = dir * (stepLen / dt);
            if (updatePosition) transform.position = sim;
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
