/*
 * Pulls nearby loot toward this object and collects it on contact, and also lets the player tap
 * loot farther away to pull it in. At each ScanInterval, Update gathers colliders within
 * attractionRange, filters them through TryGetLoot and moves each body toward the magnet through
 * PullLoot. PullLoot hands loot inside destroyRange to ProcessLoot. TryTapCollectRay adds the
 * chosen body to tappedLoot, and Update keeps pulling those bodies until they are collected, stop
 * qualifying or drift too far away.
 */
using System.Collections.Generic;
using UnityEngine;

public class magnetic : MonoBehaviour
{
    public NotificationManager NotificationManagerScript;
    public ToolSystem ToolSystemScript;
    public string collidingName;
    public List<string> validTags;

    public float attractionForce = 10f;
    public float attractionRange = 5f;
    public float destroyRange = 1f;
    [Min(0f)] public float tapAttractionRange = 7f;
    /// <summary>
    /// Starts at 64 and doubles whenever a query fills it, because a full buffer may have dropped
    /// results.
    /// </summary>
    private Collider[] overlapResults = new Collider[64];
    private float scanTimer;
    private const float ScanInterval = 0.05f;
    private readonly HashSet<Rigidbody> scannedBodies = new();
    private readonly Dictionary<Rigidbody, Collider> tappedLoot = new();
    private readonly List<Rigidbody> completedTaps = new();
    private RaycastHit[] tapHits = new RaycastHit[64];
    private SphereCollider autoZone, tapZone;
    /// <summary>
    /// Always at least half a unit beyond the auto range: ranges of 5 and 7 give 7, while 8 and 7
    /// give 8.5.
    /// </summary>
    public float TapRange => Mathf.Max(attractionRange + 0.5f, tapAttractionRange);

    private void Awake()
    {
        EnsurePickupZones();
    }

    private void OnDisable()
    {
        tappedLoot.Clear();
        scanTimer = 0f;
    }

    private void EnsurePickupZones()
    {
        if (autoZone == null) autoZone = CreateZone("Auto loot pickup range");
        if (tapZone == null) tapZone = CreateZone("Tap loot pickup range");
        Vector3 scale = transform.lossyScale;
        // Radii are divided by the largest absolute lossy scale so that the sphere's world radius
        // matches the range; the 0.0001 floor avoids dividing by zero.
        float maximumScale = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
        float autoRadius = attractionRange / maximumScale;
        float tapRadius = TapRange / maximumScale;
        if (!Mathf.Approximately(autoZone.radius, autoRadius)) autoZone.radius = autoRadius;
        if (!Mathf.Approximately(tapZone.radius, tapRadius)) tapZone.radius = tapRadius;
    }

    private SphereCollider CreateZone(string name)
    {
        Transform existing = transform.Find(name);
        // Reuses an existing child with the same name instead of adding another.
        if (existing != null && existing.TryGetComponent(out SphereCollider reused)) return reused;
        // Layer 2 is Unity's Ignore Raycast layer, and tap rays also mask it out, so these zones
        // never block a tap.
        GameObject zone = new(name) { layer = 2 };
        zone.transform.SetParent(transform, false);
        SphereCollider result = zone.AddComponent<SphereCollider>();
        result.isTrigger = true;
        return result;
    }

    private bool CanTapPickup()
    {
        if (!isActiveAndEnabled || CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu) return false;
        if (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) return false;
        if (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) return false;
        if (ToolSystemScript != null && ToolSystemScript.isInteractingWithObject) return false;
        return PushPullLogic.Instance == null || !PushPullLogic.Instance.IsCurrentlyHolding();
    }

    public bool TryTapCollect(Camera camera)
    {
        if (camera == null) return false;
	Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f));
        // The ray length covers the camera-to-magnet distance plus the tap range, so loot within
        // TapRange of the magnet along the screen-centre ray can be reached.
        return TryTapCollectRay(ray, Vector3.Distance(camera.transform.position, transform.position) + TapRange + 1f);
    }

    public bool TryTapCollectRay(Ray ray, float rayDistance)
    {
        if (!CanTapPickup()) return false;
        int hitCount;
        while ((hitCount = Physics.RaycastNonAlloc(ray, tapHits, rayDistance, ~(1 << 2), QueryTriggerInteraction.Collide)) == tapHits.Length)
            System.Array.Resize(ref tapHits, tapHits.Length * 2);
        Collider best = null;
        Rigidbody bestBody = null;
        float bestDistance = float.PositiveInfinity;
        float structureDistance = float.PositiveInfinity;
        for (int index = 0; index < hitCount; index++)
        {
            var hit = tapHits[index];
            // Skips the magnet's own colliders, including its zone triggers.
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            var body = hit.collider.attachedRigidbody;
            if (TryGetLoot(hit.collider, body, out var info) && (body.position - transform.position).sqrMagnitude <= TapRange * TapRange)
            {
                // Among loot within TapRange, the nearest hit wins. Loot is never chosen when its
                // count equals int.MaxValue, counting the coin balance for currency and the card
                // quantity otherwise.
                if (hit.distance < bestDistance && (info.cardID.IsCurrency ? coinFXScript.Balance : info.cardID.quantity) != int.MaxValue)
                {
                    bestDistance = hit.distance; best = hit.collider; bestBody = body;
                }
            }
            else if (!hit.collider.isTrigger) structureDistance = Mathf.Min(structureDistance, hit.distance);
        }
        // Cleared so the buffer holds no collider references after the call.
        System.Array.Clear(tapHits, 0, hitCount);
        // Loot behind a wall is refused; the 0.001 margin still accepts loot lying right at a
        // wall's hit distance.
        if (best == null || bestDistance > structureDistance + 0.001f) return false;
        tappedLoot[bestBody] = best;
        return true;
    }

    private bool TryGetLoot(Collider collider, Rigidbody body, out cardInfo info)
    {
        info = null;
        if (collider == null || !collider.enabled || body == null || validTags == null || !collider.gameObject.activeInHierarchy) return false;
	var shopItem = collider.GetComponentInParent<BoatShopStockItem>();
	if (shopItem != null && shopItem.IsUnpaid) return false;
        info = collider.GetComponentInParent<cardInfo>();
        // A matching tag on the collider, the body or the card object is enough.
        return info != null && info.cardID != null && (validTags.Contains(collider.tag) || validTags.Contains(body.tag) || validTags.Contains(info.tag));
    }

    private void PullLoot(Collider collider, Rigidbody body, float elapsed)
    {
        if (body.TryGetComponent(out LootTerrainSafety safety) && !safety.CanAttract) return;
        if ((body.position - transform.position).sqrMagnitude < destroyRange * destroyRange)
        {
            ProcessLoot(collider);
            return;
        }
        // The step length is attractionForce times the elapsed scan time, so a force of 10 over
        // 0.05 seconds moves the body 0.5 units per scan.
        body.MovePosition(Vector3.MoveTowards(body.position, transform.position, attractionForce * elapsed));
    }

    private void Update()
    {
        scanTimer += Time.deltaTime;
        if (scanTimer < ScanInterval) return;
        // The whole accumulated time is used, so pull speed does not depend on frame rate.
        float elapsed = scanTimer;
        scanTimer = 0f;
        EnsurePickupZones();
        int hitCount;
        while ((hitCount = Physics.OverlapSphereNonAlloc(transform.position, attractionRange, overlapResults)) == overlapResults.Length)
            System.Array.Resize(ref overlapResults, overlapResults.Length * 2);
        scannedBodies.Clear();
        for (int index = 0; index < hitCount; index++)
        {
            Collider collider = overlapResults[index];
            if (collider == null || !collider.gameObject.activeInHierarchy) continue;
            Rigidbody body = collider.attachedRigidbody;
            if (body == null) continue;
            if ((body.position - transform.position).sqrMagnitude > attractionRange * attractionRange) continue;
            // scannedBodies lets a body with several colliders be pulled only once per scan, and
            // lets the tap loop skip bodies already moved.
            if (TryGetLoot(collider, body, out var _) && scannedBodies.Add(body)) PullLoot(collider, body, elapsed);
        }
        System.Array.Clear(overlapResults, 0, hitCount);
        completedTaps.Clear();
        foreach (var pair in tappedLoot)
        {
            Rigidbody body = pair.Key;
            // A tap is dropped when the body is no longer valid loot or lies beyond twice
            // TapRange, because the squared limit times 4 equals (2 × TapRange) squared.
            if (!TryGetLoot(pair.Value, body, out _) || (body.position - transform.position).sqrMagnitude > TapRange * TapRange * 4f) { completedTaps.Add(body); continue; }
            if (!scannedBodies.Contains(body)) PullLoot(pair.Value, body, elapsed);
            if (!pair.Value.gameObject.activeInHierarchy) completedTaps.Add(body);
        }
        // Removal waits until after enumeration, since changing a Dictionary while iterating it
        // throws.
        foreach (var body in completedTaps) tappedLoot.Remove(body);
    }

    private void ProcessLoot(Collider collider)
    {
        if (collider == null || !collider.gameObject.activeInHierarchy) return;
        cardInfo info = collider.GetComponentInParent<cardInfo>();
        if (info == null || info.cardID == null) return;

        CardID card = info.cardID;
        
        LootPickup pickup = info.GetComponent<LootPickup>();
        if (pickup == null)
        {
            pickup = info.gameObject.AddComponent<LootPickup>();
        }

        // Deactivation, destruction and the notification all happen inside the callback given to
        // TryCollectCard.
        pickup.TryCollectCard(card, () =>
        {
            info.gameObject.SetActive(false);
            Destroy(info.gameObject);

            if (NotificationManagerScript != null)
            {
                NotificationManagerScript.NotifyCard(card);
            }
        });
    }

    private void OnTriggerEnter(Collider other)
    {
        collidingName = other.gameObject.name;
    }

    private void OnDrawGizmosSelected()
    {
        // Yellow shows the auto-pull range, red the collect range and cyan the tap range.
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, attractionRange);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, destroyRange);
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, TapRange);
    }
}
