/*
 * Drives an animated gate that opens for anything tagged Player or NPC near its doorway, and
 * closes once that area has stayed empty. Awake measures the doorway from the leaf's colliders and
 * records the hinge's closed rotation. Update rescans that box every 0.1 seconds and calls Open or
 * Close, which set the animator's GateOpen bool. Leaf colliders are switched off when opening and
 * are switched back on by Update only after the animator has left the GateOpen state. LateUpdate
 * rewrites the hinge's animated Y rotation so the leaf swings away from the traveller picked when
 * opening began.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class GateInteract : MonoBehaviour
{
    /// <summary>
    /// Compared against each parameter's nameHash in HasGateParameter, and used for every GetBool
    /// and SetBool call.
    /// </summary>
    private static readonly int GateOpen = Animator.StringToHash("GateOpen");

    public Animator anim;

    [Min(0.5f)]
    public float approachDistance = 3f;

    [Min(0.1f)]
    public float passagePadding = 0.8f;

    [Min(0f)]
    public float closeDelay = 1.5f;

    public bool isLocked = false;

    /// <summary>
    /// Result buffer shared by HasTraveller and ChooseSwingDirection. When a query fills all 128
    /// slots, HasTraveller counts the doorway as occupied.
    /// </summary>
    private readonly Collider[] nearby = new Collider[128];
    private Collider[] movingColliders;
    private bool[] originalColliderStates;
    /// <summary>
    /// World-space union of the leaf colliders' bounds, taken once in Awake. Both overlap boxes are
    /// centred on it.
    /// </summary>
    private Bounds doorway;
    /// <summary>
    /// Seconds the doorway has been seen empty. Close acts only once this reaches closeDelay.
    /// </summary>
    private float clearTime;
    private float nextScan;
    private bool occupied;
    /// <summary>
    /// Set by Close. While it is true, Update waits for the animator to leave the GateOpen state
    /// before restoring the leaf colliders.
    /// </summary>
    private bool restoringColliders;
    private GameObject alertParent;
    private Transform hinge;
    private Quaternion closedHingeRotation;
    private Vector3 positiveSwingDirection;
    /// <summary>
    /// Sign applied to the hinge swing in LateUpdate. It is chosen once per opening and cleared
    /// when the colliders are restored.
    /// </summary>
    private float swingSign = 1f;
    private bool swingChosen;
    private float originalAnimationSpeed = 1f;

    private void Awake()
    {
        ResolveAnimator();
        if (anim != null) originalAnimationSpeed = anim.speed;
        Transform leaf = null;
        // Walks all descendants, inactive ones included. If several objects share a name, the last
        // one found wins.
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
        {
            if (child.name == "Inner Gate") leaf = child;
            if (child.name == "AlertParent") alertParent = child.gameObject;
        }
        movingColliders = leaf != null ? leaf.GetComponentsInChildren<Collider>(true) : new Collider[0];
        originalColliderStates = new bool[movingColliders.Length];
        // Fallback of a one-unit box at the gate's pivot, used when the leaf has no colliders.
        doorway = new Bounds(transform.position, Vector3.one);
        for (int i = 0; i < movingColliders.Length; i++)
        {
            originalColliderStates[i] = movingColliders[i].enabled;
            // The first collider's bounds seed the union, so the fallback box is not merged into
            // the doorway.
            if (i == 0) doorway = movingColliders[i].bounds;
            else doorway.Encapsulate(movingColliders[i].bounds);
        }
        hinge = anim != null ? anim.transform.Find("Pivot Point") : null;
        if (hinge != null)
        {
            closedHingeRotation = hinge.localRotation;
            Vector3 gateUp = hinge.parent != null ? hinge.parent.up : Vector3.up;
            // Horizontal direction perpendicular to the hinge-to-doorway arm. ChooseSwingDirection
            // tests which side of the doorway a traveller stands on against it.
            positiveSwingDirection = Vector3.Cross(gateUp, doorway.center - hinge.position).normalized;
        }
    }

    private bool ResolveAnimator()
    {
        // An animator already assigned is kept when it has the parameter. Otherwise the first
        // child animator that has it replaces it.
        if (HasGateParameter(anim)) return true;
        foreach (Animator candidate in GetComponentsInChildren<Animator>(true))
        {
            if (!HasGateParameter(candidate)) continue;
            anim = candidate;
            return true;
        }
        return false;
    }

    private static bool HasGateParameter(Animator candidate)
    {
        if (candidate == null || candidate.runtimeAnimatorController == null) return false;
        foreach (AnimatorControllerParameter parameter in candidate.parameters)
        {
            // Only a Bool parameter counts, because the gate is driven with GetBool and SetBool.
            if (parameter.nameHash == GateOpen && parameter.type == AnimatorControllerParameterType.Bool) return true;
        }
        return false;
    }

    public void Interact()
    {
        if (isLocked) return;
        // Resetting clearTime means Update closes the gate only after a full closeDelay with
        // nobody near.
        clearTime = 0f;
        Open();
    }

    private static bool IsTraveller(Collider other)
    {
        if (other == null) return false;
        for (Transform current = other.transform; current != null; current = current.parent)
        {
            if (current.CompareTag("Player") || current.CompareTag("NPC")) return true;
        }
        return false;
    }

    private void Update()
    {
        // Skips frames where time is paused, so clearTime cannot advance and no scan runs.
        if (Time.deltaTime <= 0f) return;
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + 0.1f;
            // Result is cached for 0.1 seconds. Between scans, the last answer drives opening and
            // closing.
            occupied = HasTraveller(approachDistance) || HasTraveller(passagePadding);
        }
        if (occupied)
        {
            clearTime = 0f;
            // A locked gate does not open on approach. If it is already open, calling Open changes
            // nothing, so it simply stays open.
            if (!isLocked || IsOpen()) Open();
        }
        else
        {
            clearTime += Time.deltaTime;
            if (clearTime >= closeDelay) Close();
        }
        if (restoringColliders && anim != null && !anim.IsInTransition(0))
        {
            AnimatorStateInfo state = anim.GetCurrentAnimatorStateInfo(0);
            // Colliders come back only once the closing transition has finished and the state is
            // no longer GateOpen, so the leaf does not push travellers while it is still swinging.
            if (!state.IsName("GateOpen"))
            {
                SetLeafBlocking(true);
                restoringColliders = false;
                anim.speed = originalAnimationSpeed;
                swingChosen = false;
            }
        }
    }

    private bool HasTraveller(float padding)
    {
        // Example: extents (1, 1.5, 0.2) with padding 3 give half extents (4, 2.5, 3.2).
        Vector3 halfExtents = doorway.extents + new Vector3(padding, 1f, padding);
        int count = Physics.OverlapBoxNonAlloc(
            doorway.center,
            halfExtents,
            nearby,
            Quaternion.identity,
            ~0,
            QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            if (IsTraveller(nearby[i])) return true;
        }
        // A full buffer may hide a traveller, so it is treated as occupied.
        return count == nearby.Length;
    }

    private void SetLeafBlocking(bool blocking)
    {
        if (movingColliders == null) return;
        for (int i = 0; i < movingColliders.Length; i++)
        {
            // Restores only the colliders that were enabled in Awake. With blocking false, every
            // collider is disabled.
            if (movingColliders[i] != null) movingColliders[i].enabled = blocking && originalColliderStates[i];
        }
    }

    private void LateUpdate()
    {
        // The alert object is hidden every frame while unlocked. A locked gate leaves it as it is.
        if (!isLocked && alertParent != null) alertParent.SetActive(false);
        if (hinge == null || anim == null || !anim.isActiveAndEnabled) return;
        // Runs after the animator has posed the hinge. Example: an animated Y angle of 270
        // relative to closed gives DeltaAngle −90 and a swing of 90, which becomes −90 when
        // swingSign is −1.
        Quaternion closedDelta = Quaternion.Inverse(closedHingeRotation) * hinge.localRotation;
        float swing = Mathf.Abs(Mathf.DeltaAngle(0f, closedDelta.eulerAngles.y));
        hinge.localRotation = closedHingeRotation * Quaternion.AngleAxis(swing * swingSign, Vector3.up);
    }

    private void ChooseSwingDirection()
    {
        swingSign = 1f;
        swingChosen = true;
        // swingChosen is already true, so a missing hinge or a zero arm keeps the positive swing
        // for this whole opening.
        if (hinge == null || positiveSwingDirection.sqrMagnitude < 0.001f) return;
        Vector3 halfExtents = doorway.extents + new Vector3(approachDistance, 1f, approachDistance);
        int count = Physics.OverlapBoxNonAlloc(
            doorway.center, halfExtents, nearby, Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
        float nearestSqr = float.PositiveInfinity;
        bool preferPlayer = false;
        Vector3 travellerCenter = doorway.center;
        for (int i = 0; i < count; i++)
        {
            if (!IsTraveller(nearby[i])) continue;
            bool isPlayer = false;
            for (Transform current = nearby[i].transform; current != null; current = current.parent)
                if (current.CompareTag("Player")) { isPlayer = true; break; }
            // Once a player is found, non-players are skipped. The first player replaces a nearer
            // NPC, and after that only a nearer player can replace it.
            if (preferPlayer && !isPlayer) continue;
            Vector3 center = nearby[i].bounds.center;
            float distanceSqr = (center - doorway.center).sqrMagnitude;
            if ((isPlayer && !preferPlayer) || distanceSqr < nearestSqr)
            {
                preferPlayer = isPlayer;
                nearestSqr = distanceSqr;
                travellerCenter = center;
            }
        }
        // A traveller on the positive side makes the leaf swing the other way. With no traveller
        // the dot product is zero and the sign stays positive.
        if (Vector3.Dot(positiveSwingDirection, travellerCenter - doorway.center) > 0f)
            swingSign = -1f;
    }

    private void OnDisable()
    {
        occupied = false;
        clearTime = 0f;
        nextScan = 0f;
        restoringColliders = false;
        SetLeafBlocking(true);
        // Guarded so SetBool is never called on an animator without the parameter.
        if (HasGateParameter(anim)) anim.SetBool(GateOpen, false);
        if (anim != null) anim.speed = originalAnimationSpeed;
        if (hinge != null) hinge.localRotation = closedHingeRotation;
        swingSign = 1f;
        swingChosen = false;
    }

    public void Open()
    {
        // Does nothing when already open, so repeated calls from Update keep the current swing and
        // speed.
        if (ResolveAnimator() && !anim.GetBool(GateOpen))
        {
            if (!swingChosen) ChooseSwingDirection();
            restoringColliders = false;
            // Colliders drop as soon as opening starts, so travellers can pass through the leaf
            // while it swings.
            SetLeafBlocking(false);
            anim.speed = originalAnimationSpeed * 1.5f;
            anim.SetBool(GateOpen, true);
            // The guard in the last lambda stops the sound if the gate has been destroyed or
            // closed before the clip reaches its cue.
            CardenAnimationSfx.AtClip(
                anim,
                "GateOpen",
                0f,
                () => CardenSfx.PlayChestOpen(transform.position),
                () => this != null && anim != null && anim.GetBool(GateOpen));
        }
    }

    public void Close()
    {
        // Rechecks both boxes directly instead of trusting the cached occupied flag, so a public
        // call cannot close the gate on someone.
        if (clearTime >= closeDelay && !HasTraveller(approachDistance) && !HasTraveller(passagePadding) &&
            ResolveAnimator() && anim.GetBool(GateOpen))
        {
            anim.speed = originalAnimationSpeed * 0.65f;
            // Colliders stay off during the slower closing animation and are restored later in
            // Update.
            restoringColliders = true;
            anim.SetBool(GateOpen, false);
            CardenAnimationSfx.WhenClosed(
                anim,
                "GateOpen",
                () => CardenSfx.PlayGateLatch(transform.position));
        }
    }

    /// <summary>
    /// Reports the animator's bool, not the visible pose, so it is true from the moment opening
    /// starts.
    /// </summary>
    public bool IsOpen() => ResolveAnimator() && anim.GetBool(GateOpen);
}
