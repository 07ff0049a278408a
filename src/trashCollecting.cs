/*
 * Picks up the object the player's raycast last hit, when it is tagged TrashItem or BoatItem, and
 * carries it at the hold point. A second press throws it forward. Pickup and release share one
 * input action that toggles on isHoldingTrash. exitTrash resets all held state and the raycast
 * target. A deposited TrashableItem calls exitTrash and callConfetti, which shows the confetti
 * object for two seconds.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.InputSystem;

public class trashCollecting : MonoBehaviour
{
    public Transform holdPoint;
    public GameObject trashCountBubble;
    public GameObject confettiPoof;

    public bool isHoldingTrash = false;
    public bool shouldTossObject = false;
    public bool buttonPressed = false;

    private Rigidbody collidingRigidbody;
    private GameObject heldObject;

    public static trashCollecting Instance { get; private set; }

    void Awake()
    {
        // A second instance destroys its whole GameObject, so the first one stays the singleton.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    public void HandlePickup()
    {
        // Relies on RaycastShowAlert.Instance being present, since it is dereferenced without a
        // check.
        if (RaycastShowAlert.Instance.lastHitObject != null
            && (RaycastShowAlert.Instance.lastHitObject.CompareTag("TrashItem")
                || RaycastShowAlert.Instance.lastHitObject.CompareTag("BoatItem")))
        {
            heldObject = RaycastShowAlert.Instance.lastHitObject;
            isHoldingTrash = true;
            buttonPressed = true;
            Debug.Log("Picked up: " + heldObject.name);
            CardenSfx.Play(48);

            collidingRigidbody = heldObject.GetComponent<Rigidbody>();
            if (collidingRigidbody != null)
            {
                // Kinematic with no gravity, so physics does not pull the object away from the
                // hold point.
                collidingRigidbody.isKinematic = true;
                collidingRigidbody.useGravity = false;
            }

            heldObject.transform.SetParent(holdPoint);
            heldObject.transform.localPosition = Vector3.zero;
            heldObject.transform.localRotation = Quaternion.identity;


        }
        else
        {
            Debug.Log("Not a trash item");
        }
    }

    void HandleRelease()
    {
        if (isHoldingTrash && heldObject != null)
        {
            Debug.Log("Released: " + heldObject.name);
            CardenSfx.Play(19);

            // Release order matters here. The body is made dynamic, then thrown, and then
            // exitTrash clears the raycast target so the same object is not grabbed again until it
            // is hit anew.
            shouldTossObject = true;
            isHoldingTrash = false;

            heldObject.transform.SetParent(null);

            if (collidingRigidbody != null)
            {
                collidingRigidbody.isKinematic = false;
                collidingRigidbody.useGravity = true;
            }

            TossObject();
            buttonPressed = false;
            exitTrash();
        }
    }

    void TossObject()
    {
        if (collidingRigidbody == null)
        {
            return;
        }

        // The throw is a fixed 10 units per second along this component's forward axis, set
        // directly as velocity instead of applied as a force.
        Vector3 throwDirection = transform.forward;
        float throwForce = 10f;

        collidingRigidbody.isKinematic = false;
        collidingRigidbody.useGravity = true;
        collidingRigidbody.linearVelocity = throwDirection * throwForce;

        // Clearing these stops Update from pinning the thrown object back to the hold point.
        collidingRigidbody = null;
        heldObject = null;
    }

    // Update is called once per frame

    void Update()
    {
        // Runs alongside the parenting and snaps the held object to the hold point each frame.
        if (isHoldingTrash && heldObject != null)
        {
            heldObject.transform.position = holdPoint.position;
            heldObject.transform.rotation = holdPoint.rotation;
        }
    }

    public void exitTrash()
    {
        isHoldingTrash = false;
        heldObject = null;
        collidingRigidbody = null;
        RaycastShowAlert.Instance.lastHitObject = null;
        shouldTossObject = false;

        Debug.Log("Exit Trash");
    }
    public void callConfetti()
    {
        StartCoroutine(confettiLogic()); // once the other object has entered the trash can is deposited, activate confetti
    }
    IEnumerator confettiLogic()
    {
        // With no confetti object assigned, the coroutine ends at once.
        if (confettiPoof != null)
        {
            confettiPoof.SetActive(true);
            yield return new WaitForSeconds(2.0f);
            confettiPoof.SetActive(false);
        }
    }
    public void AssignTrashItemAnimator()
    {
        if (RaycastShowAlert.Instance.lastHitObject != null &&
            RaycastShowAlert.Instance.lastHitObject.transform.childCount > 1 &&
            RaycastShowAlert.Instance.lastHitObject.transform.GetChild(1) != null)
        {
        }
    }
    public void AssignTrashCan()
    {
    }
    public void defaultAssignSetup(Collider other)
    {
        RaycastShowAlert.Instance.lastHitObject = other.gameObject;
    }

    // Input system
    public void OnPickup(InputAction.CallbackContext context)
    {

        // Only the Performed phase acts, so each press toggles once between pickup and release.
        if (context.phase == InputActionPhase.Performed)
        {
            if (!isHoldingTrash)
            {
                HandlePickup();
            }
            else
            {
                HandleRelease();
            }
        }
    }

}
