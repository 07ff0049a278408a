/*
 * Replaces a rod's visible meshes with two physics-driven copies, a front piece and a handle
 * piece, throws them apart one after the other, then removes them with a puff. Play starts
 * PlayRoutine only when no break is running; the routine splits renderers along the rod's
 * base-to-tip axis, BuildPiece clones each group under a kinematic rigidbody root, and BreakPiece
 * releases and later destroys each root. Waits use real time, so timeScale does not stretch them.
 * Every exit from the routine, including a missing rod or no meshes, clears playing and invokes
 * onComplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Splits the rod into two falling pieces that clean themselves up.</summary>
public sealed class FishingRodBreakEffect : MonoBehaviour
{
    private readonly struct BreakPiece
    {
        public readonly GameObject Root;
        private readonly Rigidbody body;

        public BreakPiece(GameObject root, Rigidbody rigidbody)
        {
            Root = root;
            body = rigidbody;
        }

        public void Release(Vector3 impulse, Vector3 torque)
        {
            if (body == null)
            {
                return;
            }

            // Arms the landing sound just before the body turns dynamic.
            Root.GetComponent<FishingRodPieceLandingSound>()?.Arm();
            body.isKinematic = false;
            // An impulse changes velocity by impulse divided by mass: the front piece's 0.75 along
            // the axis on a 0.35 mass is about 2.1 units per second.
            body.AddForce(impulse, ForceMode.Impulse);
            body.AddTorque(torque, ForceMode.Impulse);
        }

        public void Destroy()
        {
            if (Root != null)
            {
                UnityEngine.Object.Destroy(Root);
            }
        }
    }

    private bool playing;
    public bool IsPlaying => playing;

    /// <summary>
    /// A call while a break is running is ignored and its onComplete is never invoked.
    /// </summary>
    public void Play(FishingRod rod, Action onComplete)
    {
        if (playing)
        {
            return;
        }

        StartCoroutine(PlayRoutine(rod, onComplete));
    }

    private IEnumerator PlayRoutine(FishingRod rod, Action onComplete)
    {
        playing = true;
        if (rod == null)
        {
            playing = false;
            onComplete?.Invoke();
            yield break;
        }

        // Only enabled, active renderers with a mesh are split; skinned meshes are not
        // MeshRenderers and are left out.
        MeshRenderer[] renderers = rod.GetComponentsInChildren<MeshRenderer>(true)
            .Where(renderer => renderer.enabled && renderer.gameObject.activeInHierarchy &&
                renderer.GetComponent<MeshFilter>()?.sharedMesh != null).ToArray();
        if (renderers.Length == 0)
        {
            SpawnPoof(rod.transform.position);
            playing = false;
            onComplete?.Invoke();
            yield break;
        }

        Vector3 basePoint = rod.transform.position;
        // The axis runs from the rod origin to the line spawn point, falling back to the rod's
        // forward when the spawn point is missing or nearly coincides with the origin.
        Vector3 tipPoint = rod.lineSpawnPoint != null ? rod.lineSpawnPoint.position : basePoint + rod.transform.forward;
        Vector3 axis = tipPoint - basePoint;
        if (axis.sqrMagnitude < 0.001f) axis = rod.transform.forward;
        axis.Normalize();

        // Each renderer's bounds center is projected onto the axis, and the cut sits at 52% of the
        // span: from 0 to 2 the cut is 1.04, and centers at or below it go to the handle.
        float minimum = renderers.Min(renderer => Vector3.Dot(renderer.bounds.center - basePoint, axis));
        float maximum = renderers.Max(renderer => Vector3.Dot(renderer.bounds.center - basePoint, axis));
        float cutPoint = Mathf.Lerp(minimum, maximum, 0.52f);
        var frontRenderers = new List<MeshRenderer>();
        var rearRenderers = new List<MeshRenderer>();
        foreach (var renderer in renderers)
        {
            // Parts under a transform named "Reel" or "Spin-Handle" stay with the handle wherever
            // they sit.
            bool reelPart = HasNamedAncestor(renderer.transform, "Reel") || HasNamedAncestor(renderer.transform, "Spin-Handle");
            float coordinate = Vector3.Dot(renderer.bounds.center - basePoint, axis);
            (reelPart || coordinate <= cutPoint ? rearRenderers : frontRenderers).Add(renderer);
        }
        // If one side ends up empty, renderers are sorted by distance to the tip and the nearer
        // half forms the front: with 5 renderers, 2 go front and 3 go rear.
        if (frontRenderers.Count == 0 || rearRenderers.Count == 0)
        {
            var ordered = renderers.OrderBy(renderer => Vector3.Distance(renderer.bounds.center, tipPoint)).ToArray();
            int split = Mathf.Clamp(ordered.Length / 2, 1, ordered.Length - 1);
            frontRenderers = ordered.Take(split).ToList();
            rearRenderers = ordered.Skip(split).ToList();
        }
        BreakPiece frontPiece = BuildPiece("Broken Fishing Rod - Front", frontRenderers);
        BreakPiece rearPiece = BuildPiece("Broken Fishing Rod - Handle", rearRenderers);
        foreach (var renderer in renderers)
        {
            // The originals are only hidden; this routine does not enable them again.
            renderer.enabled = false;
        }
        if (rod.FishingTimerObj != null) rod.FishingTimerObj.SetActive(false);
        frontPiece.Release(axis * 0.75f + Vector3.up * 0.15f, axis * 2.4f);
        // The handle is parented to the rod with its world pose kept, so it follows the rod for
        // 0.28 s before it is detached and dropped backward.
        if (rearPiece.Root != null)
        {
            rearPiece.Root.transform.SetParent(rod.transform, true);
        }
        yield return new WaitForSecondsRealtime(0.28f);
        if (rearPiece.Root != null)
        {
            rearPiece.Root.transform.SetParent(null, true);
        }

        rearPiece.Release(-axis * 0.2f + Vector3.up * 0.08f, -axis * 1.5f);
        yield return new WaitForSecondsRealtime(0.82f);

        // A puff is spawned at each piece's current position before the piece is destroyed, about
        // 1.1 s after the break.
        if (frontPiece.Root != null) SpawnPoof(frontPiece.Root.transform.position);
        if (rearPiece.Root != null) SpawnPoof(rearPiece.Root.transform.position);
        frontPiece.Destroy();
        rearPiece.Destroy();

        playing = false;
        onComplete?.Invoke();
    }

    private static BreakPiece BuildPiece(string name, IReadOnlyList<MeshRenderer> renderers)
    {
        // With no renderers (a rod made of a single part) an empty piece is returned; its Release
        // and Destroy do nothing.
        if (renderers.Count == 0) return default;
        // The root sits at the center of the combined bounds, so the collider and mass are
        // centered on the piece.
        Bounds bounds = renderers[0].bounds;
        for (int index = 1; index < renderers.Count; index++) bounds.Encapsulate(renderers[index].bounds);
        var root = new GameObject(name);
        root.transform.position = bounds.center;
        // The root and all clones use the Ignore Raycast layer, so raycasts pass through the
        // debris.
        root.layer = LayerMask.NameToLayer("Ignore Raycast");
        foreach (var renderer in renderers)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = new GameObject(renderer.gameObject.name + " Break Mesh") { layer = root.layer };
            mesh.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
            // lossyScale is set before parenting with world pose kept; the root has unit scale, so
            // each clone keeps the original's world size.
            mesh.transform.localScale = renderer.transform.lossyScale;
            mesh.transform.SetParent(root.transform, true);
            mesh.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var duplicate = mesh.AddComponent<MeshRenderer>();
            duplicate.sharedMaterials = renderer.sharedMaterials;
            duplicate.shadowCastingMode = renderer.shadowCastingMode;
            duplicate.receiveShadows = renderer.receiveShadows;
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // Copying the property block keeps per-renderer overrides that shared materials alone
            // would lose.
            duplicate.SetPropertyBlock(block);
        }
        var collider = root.AddComponent<BoxCollider>();
        // Sized from world-space bounds plus 0.03 of padding; the root is unrotated, so the box
        // matches those bounds.
        collider.size = bounds.size + Vector3.one * 0.03f;
        var body = root.AddComponent<Rigidbody>();
        body.mass = 0.35f; body.linearDamping = 0.18f; body.angularDamping = 0.12f;
        // Kinematic until Release, so the piece hangs in place until it is thrown.
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; body.isKinematic = true;
        root.AddComponent<FishingRodPieceLandingSound>();
        return new BreakPiece(root, body);
    }

    private static bool HasNamedAncestor(Transform transform, string name)
    {
        // Checks the transform itself and then each parent, matching names exactly and
        // case-sensitively.
        for (Transform current = transform; current != null; current = current.parent)
        {
            if (current.name == name) return true;
        }
        return false;
    }

    private static void SpawnPoof(Vector3 position)
    {
        var tools = ToolSystem.Instance;
        // Prefers smallPoof and falls back to poof; with no ToolSystem or neither effect, nothing
        // spawns and no sound plays.
        var effect = tools != null && tools.smallPoof != null ? tools.smallPoof : tools != null ? tools.poof : null;
        if (effect != null)
        {
            Destroy(Instantiate(effect, position, Quaternion.identity), 2f);
            CardenSfx.PlayGroup("RodBreakPoof");
        }
    }
}
