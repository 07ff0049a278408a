using UnityEngine;

public class TrashCanCollect : MonoBehaviour
{
    [Header("FX")]
    [SerializeField] private GameObject poofPrefab;

    private void OnTriggerEnter(Collider other)
    {
        // Brains/monsters put the collider on a child; the rigidbody/tag live on the parent.
        // Other is the collider of the object colliding with this trash can.
        if (other == null) return;

        // Prefers the rigidbody's object so compound items are collected whole.
        GameObject target = other.attachedRigidbody != null
            ? other.attachedRigidbody.gameObject
            : other.gameObject;

        // Only collect real, actively-flung trash — not an inactive staged prop
        // and never an arbitrary object.
        if (!target.activeInHierarchy || !target.CompareTag("TrashItem")) return;

        LootPickup loot = target.GetComponent<LootPickup>();
        if (loot == null) loot = target.AddComponent<LootPickup>();
        // The callback runs only if the pickup accepts the collection.
        loot.TryCollect(delegate
            {
                // If the player is holding this item, drop it first,
                // otherwise the hand keeps holding a destroyed object
                if (PushPullLogic.Instance != null && PushPullLogic.Instance.IsHolding(target))
                    PushPullLogic.Instance.ForceDrop();

                target.SetActive(false);
                Destroy(target);

                // If this object is part of the suitcase tutorial set,
                // trigger the appropriate discard animation.
                SuitCaseTutObjLogic tutLogic = target.GetComponent<SuitCaseTutObjLogic>();
                if (tutLogic != null)
                    HandleSuitCaseItem(tutLogic.Type);

                // The poof appears at the bin, not at the item.
                SpawnPoof();
            });
    }

    private void HandleSuitCaseItem(SuitCaseTutObjLogic.SuitCaseItem type)
    {
        if (TutorialDialogueManager.Instance == null ||
            TutorialDialogueManager.Instance.suitCaseItemsAnimator == null)
            return;

        switch (type)
        {
            case SuitCaseTutObjLogic.SuitCaseItem.Camera:
                Debug.Log("Camera discarded");
                TutorialDialogueManager.Instance.suitCaseItemsAnimator.SetBool("Camera", true);
                break;
            case SuitCaseTutObjLogic.SuitCaseItem.Glasses:
                Debug.Log("Glasses discarded");
                TutorialDialogueManager.Instance.suitCaseItemsAnimator.SetBool("Glasses", true);
                break;
            case SuitCaseTutObjLogic.SuitCaseItem.Game:
                Debug.Log("Game discarded");
                TutorialDialogueManager.Instance.suitCaseItemsAnimator.SetBool("Game", true);
                break;
            case SuitCaseTutObjLogic.SuitCaseItem.Book:
                Debug.Log("Book discarded");
                TutorialDialogueManager.Instance.suitCaseItemsAnimator.SetBool("Book", true);
                break;
            default:
                Debug.Log("Unknown suitcase item discarded");
                break;
        }
    }

    private void SpawnPoof()
    {
        if (poofPrefab == null)
        {
            Debug.LogWarning("Poof prefab not assigned on TrashCanCollect.");
            return;
        }

        // Each collection leaves its own poof instance; this script never destroys it.
        Instantiate(poofPrefab, transform.position, Quaternion.identity);
    }
}
