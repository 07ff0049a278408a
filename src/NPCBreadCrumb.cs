using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a footprint trail behind this NPC while a caller-supplied condition holds; the trail is
/// cleared as soon as that condition fails or is removed.
/// </summary>
public class NPCBreadCrumb : MonoBehaviour
{
    // Singleton so the player can grab this NPC's current breadcrumb trail.
    public static NPCBreadCrumb Instance { get; private set; }

    [Header("Prefabs")]
    [SerializeField] private GameObject markerPrefab;      // bows / start-end pin
    [SerializeField] private GameObject breadcrumbPrefab;  // footprint path

    [Header("Breadcrumb Settings")]
    [SerializeField] private float dropDistance = 1.5f;   // distance between drops
    public GameObject BreadcrumbPrefab => breadcrumbPrefab;

    private Vector3 lastDropPosition;
    private List<GameObject> spawnedBreadcrumbs = new List<GameObject>();
    public bool canDropCrumb;
    /// <summary>
    /// Checked every frame; while it is null or returns false, no crumbs are dropped and any
    /// existing trail is cleared.
    /// </summary>
    private Func<bool> leadStillValid;

    private void Awake()
    {
        // Start from a clean trail before claiming the singleton.
        ClearAllBreadcrumbs();

        // Destroy duplicates
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void Update()
    {
        // No ownership means no lingering visual.
        if (leadStillValid == null || !leadStillValid())
        {
            // Clears only when something is active or spawned, so an idle NPC does not rebuild its
            // state every frame.
            if (canDropCrumb || spawnedBreadcrumbs.Count > 0) ClearAllBreadcrumbs();
            return;
        }

        if (canDropCrumb &&
            Vector3.Distance(transform.position, lastDropPosition) >= dropDistance)
        {
            // The drop direction is flattened to the ground plane, so footprints never tilt up or
            // down with height changes.
            Vector3 dir = transform.position - lastDropPosition;
            dir.y = 0;

            // Purely vertical movement gives a zero direction, which LookRotation cannot use; that
            // drop is skipped and lastDropPosition stays put.
            if (dir != Vector3.zero)
            {
                dir.Normalize();
                DropBreadcrumb(dir);
                lastDropPosition = transform.position;
            }
        }
    }

    /// <summary>
    /// Passing true with a null or currently false condition ends up cleared, the same as passing
    /// false.
    /// </summary>
    public void SetTravelGuidance(bool leadPlayer, Func<bool> stillValid = null)
    {
        if (leadPlayer) BeginBreadcrumb(stillValid);
        else ClearAllBreadcrumbs();
    }

    public void BeginBreadcrumb(Func<bool> stillValid = null)
    {
        ClearAllBreadcrumbs(); // Clear old trail before starting new one

        // A trail needs a condition that currently holds; otherwise nothing is started.
        if (stillValid == null || !stillValid()) return;
        leadStillValid = stillValid;

        // Measuring from the current position means the first footprint lands one dropDistance
        // (1.5 by default) after the start marker.
        lastDropPosition = transform.position;
        canDropCrumb = true;

        DropMarker(); // palm bows at start
    }

    public void StopAndMarkEnd()
    {
        ClearAllBreadcrumbs();
    }

    // -------------------------
    // Footprint trail
    // -------------------------
    private void DropBreadcrumb(Vector3 direction)
    {
        // The ray starts 1 unit above the NPC and reaches 5 units, so ground up to 4 units below
        // the pivot is found; without a hit, no crumb is dropped for that step.
        if (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit hit, 5f))
        {
            // Footprints face the forward direction
            Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);

            GameObject crumb = Instantiate(breadcrumbPrefab, hit.point, rotation);
            spawnedBreadcrumbs.Add(crumb);
        }
    }

    // -------------------------
    // Start / End marker
    // -------------------------
    private void DropMarker()
    {
        if (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit hit, 5f))
        {
            // The marker keeps the prefab's own rotation.
            GameObject marker = Instantiate(markerPrefab, hit.point, markerPrefab.transform.rotation);
            GroundMarkerDirt(marker, hit);

            spawnedBreadcrumbs.Add(marker); // so markers also clear
        }
    }

    // Seats the marker's "seedPointDirt" sprites onto the collider that was hit:
    // each one is raycast down from above its own position, tilted to the hit
    // normal and lifted slightly off the surface to avoid z-fighting.
    public static void GroundMarkerDirt(GameObject marker, RaycastHit ground)
    {
        // A default RaycastHit has no collider, so a missing ground hit leaves the marker
        // untouched.
        if (marker == null || ground.collider == null) return;
        foreach (SpriteRenderer r in marker.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (r.name != "seedPointDirt") continue;
            Transform t = r.transform;
            // Start the ray 3 units up so the hit still lands on slopes.
            var ray = new Ray(t.position + Vector3.up * 3f, Vector3.down);
            // The ray is tested only against the collider originally hit, so other geometry cannot
            // capture a sprite; 6 units covers from 3 above to 3 below the sprite.
            if (!ground.collider.Raycast(ray, out RaycastHit seat, 6f)) continue;
            // Tilt by the delta to the hit normal, keeping the sprite's own orientation.
            t.rotation = Quaternion.FromToRotation(t.forward, seat.normal) * t.rotation;
            t.position = seat.point + seat.normal * 0.015f; // clears the z-fight band
        }
    }

    // -------------------------
    // Stop spawning immediately,
    // then destroy what already exists
    // -------------------------
    public void ClearAllBreadcrumbs()
    {
        canDropCrumb = false;
        leadStillValid = null;
        // Resetting here means a later Begin does not drop a crumb straight away for distance
        // covered while idle.
        lastDropPosition = transform.position;

        for (int i = 0; i < spawnedBreadcrumbs.Count; i++)
        {
            if (spawnedBreadcrumbs[i] != null)
            {
                // Deactivate first, because Destroy is deferred to end-of-frame.
                spawnedBreadcrumbs[i].SetActive(false);
                // Outside play mode the objects are removed immediately.
                if (Application.isPlaying)
                    Destroy(spawnedBreadcrumbs[i]);
                else
                    DestroyImmediate(spawnedBreadcrumbs[i]);
            }
        }

        // Emptied after the loop so entries already destroyed elsewhere (now null) are also
        // dropped.
        spawnedBreadcrumbs.Clear();
    }

    // -------------------------
    // AUTO CLEANUP SYSTEM
    // -------------------------

    private void OnDisable()
    {
        ClearAllBreadcrumbs();
    }

    private void OnDestroy()
    {
        ClearAllBreadcrumbs();

        // Only the registered instance releases the singleton; a destroyed duplicate leaves it in
        // place.
        if (Instance == this)
            Instance = null;
    }
}
