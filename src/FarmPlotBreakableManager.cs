using UnityEngine;

public class FarmPlotBreakableManager : MonoBehaviour
{
    /// <summary>
    /// The shared asset; its durability is each plot's starting value, counted per manager.
    /// </summary>
    public farmPlotBreakableScriptable breakableItem;

    private GameObject currentModel;
    private int durability;

    void Start()
    {
        // Create the first assigned instance immediately so the visible plot never
        // waits for a player hit before showing its construction model.
        currentModel = Instantiate(
            breakableItem.NewSpawnObj[0],
            transform.position,
            transform.rotation,
            transform.parent
        );
        durability = breakableItem.Durability;
    }

    public void TakeDamage(int damage)
    {
        Debug.Log("TakeDamage called with damage: " + damage);
        durability -= damage;

        // Overkill damage also breaks, since any value at or below zero counts.
        if (durability <= 0)
        {
            BreakItem();
        }
    }

    void BreakItem()
    {
        if (breakableItem != null)
        {
            breakableItem.purchaseFarmPlot(gameObject);
        }

        ResetDurability();
    }

    void ResetDurability()
    {
        // Reset sets durability to zero, not to a starting value, so the next hit of any positive
        // damage breaks it again.
        durability = 0;
        Debug.Log($"{breakableItem.name} durability reset to {durability}");

        if (currentModel != null)
            Destroy(currentModel);

        // The model is respawned as a sibling so it survives changes to this object.
        currentModel = Instantiate(breakableItem.NewSpawnObj[0], transform.position, transform.rotation, transform.parent);
    }
}
