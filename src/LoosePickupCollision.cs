/*
 * Makes a dropped item's colliders stop colliding with the player's colliders once a player
 * instance exists. Ensure attaches the component at most once. Enabling it starts a coroutine that
 * checks once per frame until playerMovement.Instance is set. It then marks every item collider
 * and player collider pair as ignored, including colliders on inactive children.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Prevents the lifting player from blocking a dropped item by ignoring physics contacts
/// between the item's colliders and the player's colliders.
/// </summary>
[DisallowMultipleComponent]
public sealed class LoosePickupCollision : MonoBehaviour
{
    private Coroutine binding;

    public static void Ensure(GameObject item)
    {
        if (item != null && item.GetComponent<LoosePickupCollision>() == null)
            item.AddComponent<LoosePickupCollision>();
    }

    private void OnEnable() => binding = StartCoroutine(BindPlayer());

    private void OnDisable()
    {
        if (binding != null)
            StopCoroutine(binding);
        binding = null;
    }

    private IEnumerator BindPlayer()
    {
        while (playerMovement.Instance == null)
            yield return null;

        IgnorePlayerContacts(gameObject, playerMovement.Instance.gameObject);
        // Clearing the handle once the routine has finished means OnDisable only stops a routine
        // that is still waiting.
        binding = null;
    }

    public static void IgnorePlayerContacts(GameObject item, GameObject player)
    {
        if (item == null || player == null)
            return;

        // Only colliders that exist at this moment are paired, so colliders added later still
        // collide.
        Collider[] itemColliders = item.GetComponentsInChildren<Collider>(true);
        Collider[] playerColliders = player.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < itemColliders.Length; i++)
        {
            for (int j = 0; j < playerColliders.Length; j++)
            {
                // Skips pairing a collider with itself, which happens when the item and the player
                // share colliders.
                if (itemColliders[i] != playerColliders[j])
                    Physics.IgnoreCollision(itemColliders[i], playerColliders[j], true);
            }
        }
    }
}
