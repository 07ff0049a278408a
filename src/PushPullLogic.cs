/*
 * Lets the player carry one object at a time, either a tagged pickup or a CardStorageBox, and
 * release it by dropping or throwing. TryPickUp filters the target and fills objTransform and
 * objRigidbody, and PickUpObject then freezes the rigidbody and parents the object to
 * holdPosition. Storage boxes are unparented again and made kinematic, and LateUpdate places them
 * each frame at a shelf pose or centred in the camera view. DropObject and ThrowObject restore the
 * saved scale and physics and clear the shared references, so a new pickup can only start after
 * one of them runs.
 */
using DG.Tweening;
using UnityEngine;
public class PushPullLogic : MonoBehaviour
{
    public static PushPullLogic Instance
    {
        get;
        private set;
    }
    private void OnDestroy()
    {
        // Only the registered instance clears the static, so a destroyed duplicate cannot null out
        // the live one.
        if (Instance == this)
            Instance = null;
    }

    private void Awake()
    {
        // A second copy destroys its whole GameObject and keeps the first instance registered.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private Vector2 moveInput;
    [Header("Forces & Player")]
    public float forceMagnitude;
    public GameObject Player;
    [Header("Object Hold and Throw")]
    public Transform holdPosition;
    public float throwForce = 500;
    public bool pickedup;
    public Transform objTransform;
    public Rigidbody objRigidbody;
    public bool HoldingCheck;

    void Update()
    {
        // If the held object is destroyed or deactivated elsewhere, dropping resets pickedup and
        // the references so a new pickup is possible.
        if (pickedup && (objTransform == null || !objTransform.gameObject.activeInHierarchy))
            DropObject();
    }

    private void LateUpdate()
    {
        // Only held storage boxes are repositioned here, after other updates have moved the
        // camera; a shelf pose takes priority over centring in view.
        if (!pickedup || objTransform == null || !objTransform.TryGetComponent(out CardStorageBox heldBox)) return;
        if (heldBox.TryGetHeldShelfPose(Camera.main, out Vector3 shelfPos, out Quaternion shelfRot))
            objTransform.SetPositionAndRotation(shelfPos, shelfRot);
        else CenterHeldCardBox(Camera.main);
    }

    void CenterHeldCardBox(Camera camera)
    {
        if (camera == null || objTransform == null) return;
        // The rotation is applied temporarily so the renderer bounds are measured in the target
        // orientation, then restored before the move so the collision-aware move starts from the
        // real pose.
        Quaternion prior = objTransform.rotation;
        // The box faces back toward the camera on the horizontal plane; if the camera looks
        // straight up or down, this falls back to the box's own flattened forward, then to world
        // back.
        Vector3 forward = Vector3.ProjectOnPlane(-camera.transform.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.0001f)
            forward = Vector3.ProjectOnPlane(objTransform.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.0001f)
            forward = Vector3.back;
        objTransform.rotation = Quaternion.LookRotation(forward, Vector3.up);

        var storageBox = objTransform.GetComponent<CardStorageLid>();
        // Measures the CardStorageLid body renderer, else the first child renderer, else a
        // 0.65-unit cube around the position.
        Renderer pivot = storageBox != null ? storageBox.body : objTransform.GetComponentInChildren<Renderer>();
        Bounds bounds = pivot != null ? pivot.bounds : new Bounds(objTransform.position, Vector3.one * 0.65f);
        // Enabled lid renderers widen the bounds so an open lid also fits in view.
        if (storageBox != null && storageBox.lid != null)
            foreach (var lidRenderer in storageBox.lid.GetComponentsInChildren<Renderer>())
                if (lidRenderer.enabled) bounds.Encapsulate(lidRenderer.bounds);
        Vector3 cameraRight = camera.transform.right;
        Vector3 cameraUp = camera.transform.up;
        Vector3 cameraForward = camera.transform.forward;
        // Half-size of the axis-aligned bounds along a camera axis, e.g. extents (0.5, 0.2, 0.3)
        // on axis (0.707, 0, 0.707) gives 0.566.
        float Extent(Vector3 axis) => Vector3.Dot(
            bounds.extents,
            new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)));
        float halfWidth = Extent(cameraRight);
        float halfHeight = Extent(cameraUp);
        float halfDepth = Extent(cameraForward);
        float targetDistance;
        if (camera.orthographic)
            // Ortho has no depth scaling, so the near clip is the only guard
            // against the camera body clipping through the box.
            targetDistance = Mathf.Max(1.2f, camera.nearClipPlane + halfDepth + 0.2f);
        else {
            // With fov 60 (tangent 0.577) and aspect 1.78, halfWidth 0.5 needs 0.5/0.493 = 1.01
            // and halfHeight 0.3 needs 0.3/0.231 = 1.30; the larger plus halfDepth 0.3 gives 1.60,
            // so the box fills at most 48% of half the width and 40% of half the height.
            float tangent = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            targetDistance = halfDepth + Mathf.Max(
                halfWidth / (tangent * camera.aspect * 0.48f),
                halfHeight / (tangent * 0.4f));
            // Never closer than the near plane plus half the depth plus a 0.2 margin.
            targetDistance = Mathf.Max(targetDistance, camera.nearClipPlane + halfDepth + 0.2f);
        }

        Vector3 targetCenter = camera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, targetDistance));
        // Shifts by the offset between bounds centre and pivot, so the visual centre, not the
        // pivot, lands on screen centre.
        Vector3 targetPosition = objTransform.position + targetCenter - bounds.center;
        Quaternion targetRotation = objTransform.rotation;
        objTransform.rotation = prior;
        var boxCollider = objTransform.GetComponent<BoxCollider>();
        // With a BoxCollider the move goes through CardStorageCarryCollision with the player
        // transform; otherwise the box is placed directly.
        if (boxCollider != null)
            CardStorageCarryCollision.Move(boxCollider, targetPosition, targetRotation, Player != null ? Player.transform : null);
        else objTransform.SetPositionAndRotation(targetPosition, targetRotation);
    }

    void Start() { BoatPurchasePack.ForHand(gameObject); }


    /// <summary>
    /// Dropping on disable keeps the object from staying parented and frozen to an inactive hand.
    /// </summary>
    private void OnDisable()
    {
        if (pickedup)
            DropObject();
    }

    /// <summary>
    /// Guards run in order: a focused purchase pack blocks everything, stock items are selected
    /// rather than carried, then blocked cabin items, an existing hold and surface-blocked targets
    /// are rejected before the tag check.
    /// </summary>
    public void TryPickUp(GameObject target)
    {
        if (BoatPurchasePack.IsFocused)
            return;
        if (target != null && target.TryGetComponent(out BoatShopStockItem stockItem))
        {
            stockItem.TrySelect();
            return;
        }

        if (target == null || !target.activeInHierarchy || holdPosition == null)
            return;
        if (RaycastShowAlert.Instance != null && RaycastShowAlert.Instance.blockCabinPackItems
            && target.GetComponent<CardStorageBox>() == null)
            return;

        if (pickedup)
            return;
        if (CardStorageSurface.BlocksMoving(target))
            return;
        if (target.GetComponent<CardStorageBox>() != null || target.GetComponent<BoatShopStockItem>() != null
            || target.CompareTag("PickUp")
                || target.CompareTag("BoatItem") || target.CompareTag("CabinItem")
                || target.CompareTag("TrashItem") || target.CompareTag("Pots")
                || target.CompareTag("PickUp-SuitCaseItem") || target.CompareTag("PickUp-SuitCaseCam")
                || target.CompareTag("PickUp-FieldGuide") || target.CompareTag("PickUp-SuitCaseRadio")
                || target.CompareTag("PickUp-SuitCaseMap") ) {
            objTransform = target.transform;
            objRigidbody = objTransform.GetComponent<Rigidbody>();

            // Objects without a Rigidbody get one added so PickUpObject can freeze and later
            // release physics.
            if (objRigidbody == null)
            {
                objRigidbody = target.AddComponent<Rigidbody>();
            }

            if (objRigidbody != null)
            {
                PickUpObject();
            }
        }
    }

    /// <summary>
    /// Requires objTransform and objRigidbody to be set by TryPickUp.
    /// </summary>
    private void PickUpObject()
    {
        var storageBox = objTransform.GetComponent<CardStorageBox>();
        storageBox?.CancelPlacementFeedback();
        pickedup = true;
        originalPickupPosition = objTransform.position;
        // pickupScale restores local scale after unparenting; pickupWorldScale becomes the local
        // scale once a storage box has no parent.
        pickupScale = objTransform.localScale;
        pickupWorldScale = objTransform.lossyScale;
        objTransform.GetComponent<CardStorageBox>()?.RememberPlacement();
        // A first child whose name contains "Outline" (any case) is hidden while held.
        if (objTransform.childCount > 0 && objTransform.GetChild(0).name.IndexOf("Outline", System.StringComparison.OrdinalIgnoreCase) >= 0)
            objTransform.GetChild(0).gameObject.SetActive(false);

        objRigidbody.useGravity = false;
        objRigidbody.linearVelocity = Vector3.zero;
        objRigidbody.angularVelocity = Vector3.zero;
        objRigidbody.constraints = RigidbodyConstraints.FreezeAll;
        objTransform.SetParent(holdPosition);

        if (objTransform.GetComponent<CardStorageBox>() != null && Camera.main != null)
        {
            // Storage boxes keep their world pose off the hold parent and turn kinematic, so
            // LateUpdate alone drives them.
            objTransform.SetParent(null, true); objTransform.localScale = pickupWorldScale; objRigidbody.isKinematic = true;
            objTransform.DOKill(); CenterHeldCardBox(Camera.main);
            objTransform.GetComponent<CardStorageBox>().PlayPlacementFeedback();
            return;
        }
        // Moves 30% of the way to the hold point, e.g. local (1, 0, 0) becomes (0.7, 0, 0).
        Vector3 targetLocalPosition = Vector3.Lerp(objTransform.localPosition, Vector3.zero, 0.3f);

        objTransform.DOKill();
        // Captured so the callback punches only the object picked up here, not a later one.
        var held = objTransform;
        // Guarded: steal/select flows can move or return the box before this
        // completes; PunchScale on a destroyed transform throws a MissingRef.
        objTransform.DOLocalMove(targetLocalPosition, 0.25f).OnComplete(() =>
        {
            if (held != null && pickedup && objTransform == held)
                held.DOPunchScale(Vector3.one * 0.3f, 0.3f, 5, 0.5f);
        });
    }

    /// <summary>
    /// Does nothing harmful when nothing is held; storage boxes go back through PlaceOrReturn and
    /// keep their kinematic body.
    /// </summary>
    private void DropObject()
    {
        if (objTransform != null && objTransform.TryGetComponent(out CardStorageBox storageBox))
        {
            storageBox.CancelPlacementFeedback();
            objTransform.DOKill();
            objTransform.SetParent(null); objTransform.localScale = pickupWorldScale; storageBox.PlaceOrReturn();
            pickedup = false; ResetReferences(); return;
        }

        if (objTransform != null)
        {
            objTransform.DOKill();
            objTransform.localScale = pickupScale;
            var breakComp = objTransform.GetComponent<BreakOnDrop>();
            // Records where the object was let go for BreakOnDrop.
            if (breakComp != null)
                breakComp.MarkAsDropped(objTransform.position);
            objTransform.SetParent(null);
            if (objTransform.GetComponent<CardStorageBox>() != null) objTransform.localScale = pickupWorldScale;
        }

        if (objRigidbody != null)
        {
            // Gravity and free constraints return the object to normal physics.
            objRigidbody.useGravity = true;
            objRigidbody.constraints = RigidbodyConstraints.None;
        }

        pickedup = false;
        ResetReferences();
    }

    /// <summary>
    /// Threw pots / pickups: gravity+kinematic are only valid with a real
    /// rigidbody — CardStorageBox bodies are kinematic, so use the shelf
    /// return instead (otherwise left-click threw them into the void).
    /// </summary>
    private void ThrowObject()
    {
        if (objTransform != null && objTransform.GetComponent<CardStorageBox>() != null)
        {
            DropObject();
            return;
        }
        if (objTransform == null || objRigidbody == null)
            return;

        objTransform.DOKill();
        objTransform.localScale = pickupScale;
        var breakComp = objTransform.GetComponent<BreakOnDrop>();
        // Only objects tagged "Pots" are marked as thrown.
        if (breakComp != null && objTransform.CompareTag("Pots"))
            breakComp.MarkAsThrown(objTransform.position);
        objTransform.SetParent(null);
        if (objTransform.GetComponent<CardStorageBox>() != null) objTransform.localScale = pickupWorldScale;
        objRigidbody.useGravity = true;
        objRigidbody.constraints = RigidbodyConstraints.None;
        // Sets the velocity along the hold forward direction; with throwForce 500 and a 0.016 s
        // frame this is about 8 units per second.
        objRigidbody.linearVelocity = holdPosition.forward * throwForce*Time.deltaTime;

        pickedup = false;
        ResetReferences();
    }

    private void ResetReferences()
    {
        objTransform = null;
        objRigidbody = null;
    }

    public bool IsHolding(GameObject obj)
    {
        // True only for the exact GameObject currently carried.
        return pickedup && objTransform != null && objTransform.gameObject == obj;
    }

    /// <summary>
    /// Drops whatever is being carried and clears the boat-shop cart.
    /// </summary>
    public void ForceDrop()
    {
        // The cart is cancelled before the drop so both clear together.
        GetComponent<BoatShoppingCart>()?.CancelAll();
        DropObject();
    }

    public bool IsCurrentlyHolding()
    {
        return pickedup && objTransform != null;
    }

    private Vector3 originalPickupPosition;
    private Vector3 pickupScale;
    private Vector3 pickupWorldScale;
}
