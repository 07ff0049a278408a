using UnityEngine;

    public class BreakableManager : MonoBehaviour
    {
        public ToolSystem ToolSystemScript;
        public BreakableScriptable breakableItem;
        private GameObject currentModel;
        private int durability;

        private void Start()
        {
            // Spawn 3D model from the list
            currentModel = Instantiate(breakableItem.AllRockPrefabs[0], transform.position, Quaternion.identity);
            durability = breakableItem.Durability;
        }

        // Deal damage to the breakable item
        public void TakeDamage(int damage)
        {
            Debug.Log("TakeDamage called with damage: " + damage);
            // Durability is tracked per manager, starting from the BreakableScriptable asset's value,
            // so managers that reference the same asset keep separate counts.
            durability -= damage;
            if (durability <= 0)
            {
                // Collision assignments are cleared before the break handler and model swap run.
                ToolSystemScript.clearCollidingAssignments();
                BreakItem();
            }
        }


        // Break the item when durability reaches zero
        private void BreakItem()
        {
            if (breakableItem != null)
            {
                breakableItem.HandleBreak(gameObject);
            }
            ResetDurability();
        }

        // Reset durability after breaking
        private void ResetDurability()
        {
            // Durability always resets to 4, whatever it started at.
            durability = 4;
            Debug.Log($"{breakableItem.name} durability reset to {durability}");

            // Optionally update visuals or replace model
            if (currentModel != null) Destroy(currentModel);
            currentModel = Instantiate(breakableItem.AllRockPrefabs[0], transform.position, Quaternion.identity); // Reset model
        }
    }
