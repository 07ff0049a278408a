/*
 * Tracks a tree stump that can either be dug out or regrown into a new tree, and keeps the two
 * actions from overlapping. Digging runs TryBeginDig, then TryCommitDig or CancelDig, and charges
 * the region's clearing budget only on commit. Watering runs TryBeginWatering, then
 * CompleteWatering or CancelWatering, and completion calls TryRegrow. TryRegrow spawns a random
 * prefab from the variants given to Configure, hands the saved progress to it and destroys the
 * stump. A completed night's sleep also gives each stump one random chance to regrow, at most once
 * per night number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class TreeStumpRegrowth : MonoBehaviour
{
    /// <summary>
    /// Set once the stump is dug out or regrown; after that CanDig, CanWater and TryRegrow all
    /// refuse.
    /// </summary>
    bool regrown;
    Transform shovelOutline;
    readonly List<GameObject> variants = new List<GameObject>();

    public bool IsWatering { get; private set; }
    public bool IsDigging { get; private set; }
    /// <summary>
    /// This stays true while a dig is already running: TryBeginDig rejects that case itself, and
    /// TryCommitDig relies on it staying true.
    /// </summary>
    public bool CanDig => isActiveAndEnabled && !regrown && !IsWatering;
    /// <summary>
    /// At least one variant is needed because watering only ends in TryRegrow, which must have a
    /// prefab to spawn.
    /// </summary>
    public bool CanWater => isActiveAndEnabled && !regrown && !IsWatering && !IsDigging && variants.Count > 0;
    /// <summary>
    /// -1 means no roll yet, so night 0 can still roll.
    /// </summary>
    int lastSleepNight = -1;
    public void RestoreLastSleep(int night) => lastSleepNight = night;
    public bool TryBeginDig(out string reason)
    {
        reason = null;
        // Refusals caused by the stump's own state leave reason null; only region problems produce
        // a message.
        if (!CanDig || IsDigging) return false;
        var budget = RegionTreeClearing.At(gameObject);
        if (budget == null) { reason = "This tree is outside a clearing region"; return false; }
        // Only CanRemove is checked here, so a cancelled dig costs nothing; the budget is charged
        // in TryCommitDig.
        if (!budget.CanRemove) { reason = "Tree clearing limit reached (50% of this region)"; CardenSfx.PlayStumpClearingLimit(); return false; }
        IsDigging = true;
        return true;
    }
    public void CancelDig() => IsDigging = false;
    public bool TryCommitDig()
    {
        // The budget is checked again because it may have been used up since the dig began; if
        // TryRemove fails, IsDigging stays true.
        if (!IsDigging || !CanDig) return false;
        var budget = RegionTreeClearing.At(gameObject);
        if (budget == null || !budget.TryRemove()) return false;
        regrown = true;
        IsDigging = false;
        ResourceGroundDirt.SetPresent(gameObject, false);
        // Stage 2 is the cleared stage; on load TreeWorldProgress.Restore destroys the tree and
        // charges the region budget again.
        GetComponent<TreeWorldProgress>()?.Record(2);
        return true;
    }
    void Start() => ResourceGroundDirt.Ensure(gameObject);
    void LateUpdate()
    {
        // Looked up each frame until found; a stump without a ShovelOutline child never shows the
        // highlight.
        if (shovelOutline == null) shovelOutline = transform.Find("ShovelOutline");
        if (shovelOutline == null) return;
        var tools = ToolSystem.Instance;
        bool active = tools != null
            && tools.currentTool == ToolSystem.ToolType.Shovel
            && tools.collidingObj == gameObject && CanDig && !IsDigging;
        if (shovelOutline.gameObject.activeSelf != active) shovelOutline.gameObject.SetActive(active);
    }
    public Transform ShovelAnchor()
    {
        var anchor = transform.Find("Stump Shovel Hold Point");
        if (anchor == null)
        {
            anchor = new GameObject("Stump Shovel Hold Point").transform;
            anchor.SetParent(transform, false);
        }

        Vector3 position = transform.position;
        var visualRoot = transform.Find("Stump");
        if (visualRoot != null)
        {
            Bounds stumpBounds = default;
            bool found = false;
            // Disabled renderers are skipped, and the first enabled one seeds the bounds, because
            // encapsulating into a default Bounds would also pull in the world origin.
            foreach (var renderer in visualRoot.GetComponentsInChildren<MeshRenderer>())
            {
                if (!renderer.enabled) continue;
                if (!found) { stumpBounds = renderer.bounds; found = true; }
                else stumpBounds.Encapsulate(renderer.bounds);
            }
            // The anchor goes to the centre of the stump's footprint at its lowest point; with no
            // enabled renderer it falls back to the stump's pivot.
            if (found)
                position = new Vector3(stumpBounds.center.x, stumpBounds.min.y, stumpBounds.center.z);
        }

        anchor.SetPositionAndRotation(position - Vector3.up * 0.045f, transform.rotation);
        return anchor;
    }

    public void Configure(GameObject[] prefabs)
    {
        // Nulls and duplicates are dropped, so each distinct prefab has an equal chance in
        // TryRegrow; a null array leaves no variants, which turns watering off.
        variants.Clear();
        if (prefabs == null) return;
        foreach (var prefab in prefabs)
            if (prefab != null && !variants.Contains(prefab)) variants.Add(prefab);
    }

    /// <summary>
    /// The stump's box in its own local space, with the centre moved up to the top face.
    /// </summary>
    public Bounds WateringBounds
    {
        get
        {
            var visualRoot = transform.Find("Stump");
            // With no Stump child this 0.6 cube around the pivot is returned as is; with a Stump
            // child but no renderers it is still moved up below.
            var localBounds = new Bounds(Vector3.zero, Vector3.one * 0.6f);
            bool found = false;

            if (visualRoot == null) return localBounds;
            foreach (var renderer in visualRoot.GetComponentsInChildren<MeshRenderer>())
            {
                var bounds = renderer.bounds;
                // All eight corners of each world box are converted to local space, so a rotated
                // or scaled stump still gets a correct local box.
                for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                for (int z = 0; z < 2; z++)
                {
                    Vector3 world = new Vector3(x == 0 ? bounds.min.x : bounds.max.x,
                        y == 0 ? bounds.min.y : bounds.max.y, z == 0 ? bounds.min.z : bounds.max.z);
                    Vector3 local = transform.InverseTransformPoint(world);
                    if (!found) { localBounds = new Bounds(local, Vector3.zero); found = true; }
                    else localBounds.Encapsulate(local);
                }
            }

            // Only the centre moves and the extents stay the same: a box spanning local y 0 to 1
            // ends up spanning 0.5 to 1.5.
            Vector3 localMax = localBounds.center;
            localMax.y = localBounds.max.y;
            localBounds.center = localMax;
            return localBounds;
        }
    }

    public bool TryBeginWatering()
    {
        if (!CanWater) return false;
        IsWatering = true;
        return true;
    }

    public void CancelWatering() => IsWatering = false;

    /// <summary>
    /// Returns true only if the stump actually regrew; watering ends either way.
    /// </summary>
    public bool CompleteWatering()
    {
        if (!IsWatering) return false;
        IsWatering = false;
        return TryRegrow();
    }

    public bool TryRegrow()
    {
        if (regrown || IsWatering || IsDigging || !isActiveAndEnabled) return false;
        // Prefabs destroyed after Configure compare equal to null in Unity and are pruned here.
        variants.RemoveAll(prefab => prefab == null);
        if (variants.Count == 0) return false;

        regrown = true;
        // The integer Random.Range excludes its upper bound, so the index runs from 0 to Count-1.
        var prefab = variants[UnityEngine.Random.Range(0, variants.Count)];
        var tree = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
        tree.transform.localScale = transform.localScale;
        var progress = GetComponent<TreeWorldProgress>();
        if (progress != null)
            progress.Transfer(tree).Record(0, prefab.name);
        CardenSfx.PlayTreeRegrowth(tree.transform.position);
        RaycastShowAlert.Instance?.ResetToolTarget();
        // Destroy only takes effect at the end of the frame, so the stump is hidden at once; this
        // also runs OnDisable.
        gameObject.SetActive(false);
        Destroy(gameObject);
        return true;
    }

    public static void OnCompletedNightSleep(int night)
    {
        // Only active stumps are found, and each one gets its own roll from 0 to 9.
        foreach (var stump in FindObjectsByType<TreeStumpRegrowth>())
            stump.TrySleepRegrowth(night, UnityEngine.Random.Range(0, 10));
    }

    public bool TrySleepRegrowth(int night, int rollOutOfTen)
    {
        // The night must be newer than the last roll: with lastSleepNight 3, night 3 is refused
        // and night 4 continues. The night is saved before the roll, so a failed roll still uses
        // it up.
        if (night < 0 || night <= lastSleepNight || !CanWater) return false;
        lastSleepNight = night;
        GetComponent<TreeWorldProgress>()?.Record(1, lastSleepNight: night);
        return BreakableScriptable.PassesRegrowthRoll(true, rollOutOfTen) && TryRegrow();
    }

    /// <summary>
    /// Any watering or digging in progress is dropped, so a re-enabled stump starts idle.
    /// </summary>
    void OnDisable()
    {
        CancelWatering();
        CancelDig();
        if (shovelOutline != null) shovelOutline.gameObject.SetActive(false);
    }
}
