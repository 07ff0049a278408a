using UnityEngine;

/// <summary>
/// The boat's shop once it is moored at the finished dock. It opens when the docking cinematic
/// ends, or at load when the dock was already built, and then keeps the captain in merchant mode
/// and restocks the tables and barrels once per game day.
/// </summary>
[DisallowMultipleComponent]
public sealed class BoatDailyMerchantRoutine : MonoBehaviour
{
    public const string CatalogPath = "Story/BoatShopCatalog";
    public const string ProduceCatalogPath = "Story/BoatProduceShopCatalog";
    /// <summary>Height above the hull's top that still counts as standing on its deck.</summary>
    const float DeckHeadroom = 2.5f;
    int stockedDay;

    public bool IsOpen { get; private set; }

    /// <summary>Whether the player stands on the boat: carried by it, or inside its hull's footprint up to deck height.</summary>
    public static bool IsPlayerAboard(Transform boat, playerMovement player)
    {
        if (boat == null || player == null) return false;
        if (player.transform.IsChildOf(boat)) return true;
        if (!BoatProduceBarrels.TryBounds(boat, out Bounds hull)) return false;
        Vector3 p = player.transform.position;
        return p.x >= hull.min.x && p.x <= hull.max.x && p.z >= hull.min.z && p.z <= hull.max.z
            && p.y >= hull.min.y && p.y <= hull.max.y + DeckHeadroom;
    }

    public bool PlayerIsAboard() => IsPlayerAboard(transform, playerMovement.Instance);

    /// <summary>Shop stock is left out of the departure shot; everything else keeps its state.</summary>
    public bool RendererVisibleForPreview(Renderer renderer) =>
        renderer.enabled && renderer.GetComponentInParent<BoatTableStockSlot>(true) == null
        && renderer.GetComponentInParent<BoatShopStockItem>(true) == null;

    void Start()
    {
        // A dock finished in an earlier session: the boat starts moored at its berth.
        if (IsOpen || !DockUpgradeTerminal.IsReady) return;
        var berth = Resources.Load<BoatDockPose>("Story/BoatDockPose");
        if (berth != null) transform.SetPositionAndRotation(berth.position, berth.rotation);
        GetComponent<NPCBoatTest>()?.RestoreMerchantDockPose();
        OpenAfterDocking();
    }

    public void OpenAfterDocking()
    {
        IsOpen = true;
        GetComponentInChildren<BoatCaptainMovement>(true)?.SetMerchantMode(true);
        Restock();
    }

    void Update()
    {
        if (IsOpen && CardenEarningEvents.Day != stockedDay) Restock();
    }

    void Restock()
    {
        stockedDay = CardenEarningEvents.Day;
        // Unpaid stock in the cart goes back to its shelf before the shelves change.
        BoatMerchantSales.Cart?.CancelForShop(this);
        BoatTableStock.Restock(transform, Resources.Load<BoatShopCatalog>(CatalogPath), stockedDay);
        BoatProduceBarrels.Restock(transform, Resources.Load<BoatShopCatalog>(ProduceCatalogPath), stockedDay);
    }
}
