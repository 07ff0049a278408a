/*
 * Empty MonoBehaviour component with no fields or behaviour.
 */
using UnityEngine;

public class InventoryCardManager : MonoBehaviour
{
}
