using UnityEngine;

public class FarmPlotBreakableManager : MonoBehaviour
{
    /// <summary>
    /// Durability lives on this shared asset, so damage and resets apply to every plot using it and
    /// last beyond play mode.
    /// </summary>
    public farmPlotBreakableScriptable breakableItem;

    private GameObject currentModel;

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
    }

    public void TakeDamage(int damage)
    {
        Debug.Log("TakeDamage called with damage: " + damage);
        breakableItem.Durability -= damage;

        // Overkill damage also breaks, since any value at or below zero counts.
        if (breakableItem.Durability <= 0)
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
        breakableItem.Durability = 0;
        Debug.Log($"{breakableItem.name} durability reset to {breakableItem.Durability}");

        if (currentModel != null)
            Destroy(currentModel);

        // The model is respawned as a sibling so it survives changes to this object.
        currentModel = Instantiate(breakableItem.NewSpawnObj[0], transform.position, transform.rotation, transform.parent);
    }
}
