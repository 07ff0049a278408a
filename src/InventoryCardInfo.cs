/*
 * Links a scene object to its InventoryCardID asset through cardID.
 */
using UnityEngine;

public class InventoryCardInfo : MonoBehaviour
{
    public InventoryCardID cardID;
}
