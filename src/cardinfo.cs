using UnityEngine;

// Marks a pickup object with which CardID type it represents.
public class cardInfo : MonoBehaviour
{
    public CardID cardID;

    private void Start()
    {
        // Pickups whose tag the magnet accepts get loose pickup collision.
        var rb = GetComponentInParent<Rigidbody>();
        var mag = Object.FindAnyObjectByType<magnetic>();

        if (rb != null && mag != null && mag.validTags != null)
        {
            // Either this object's tag or the rigidbody owner's tag may match; the collision goes
            // on the rigidbody's object, which may be a parent of this one.
            if (mag.validTags.Contains(tag) || mag.validTags.Contains(rb.tag))
                LoosePickupCollision.Ensure(rb.gameObject);
        }
    }

    private void Awake()
    {
        // UI cards get a count display for their CardID.
        if (cardID != null && GetComponent<RectTransform>() != null)
            CardCountDisplay.Ensure(gameObject, cardID);
    }
}
