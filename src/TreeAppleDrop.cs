/*
 * Spawns loot from interactive trees when they are hit by an axe or shaken by hand. Cooldowns live
 * in static state shared by every tree in the session. Impact drops roll chancePerHit against a
 * per-tree timer, while shakes go through a shared TreeShakeDropBudget. EnsureLoaded restores both
 * from a JSON string the first time any tree needs them, and CaptureCooldowns writes seconds
 * remaining back. On each scene load, palm-tagged objects are given a Model child, an inactive
 * Outline child, bark colliders and this component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public sealed class TreeAppleDrop : MonoBehaviour
{
    /// <summary>
    /// Key that holds the serialized SaveState JSON; EnsureLoaded rejects any table whose version
    /// is not 1.
    /// </summary>
    public const string SaveKey = "TreeLootCooldowns.v1";
    /// <summary>
    /// Stores seconds left rather than an end time, because Time.timeAsDouble restarts each
    /// session; loading adds the remaining value to the current time.
    /// </summary>
    [Serializable]
    public sealed class TimerState
    {
        public string key;
        public double remaining;
    }
    [Serializable]
    public sealed class SaveState
    {
        public int version = 1;
        public double global;
        public List<TimerState> fruit = new List<TimerState>();
        public List<TimerState> shakes = new List<TimerState>();
        public List<double> rolling = new List<double>();
    }
    /// <summary>
    /// loaded limits reading the save to once per session; cooldownScene records the scene path
    /// whose unload clears all timers.
    /// </summary>
    private static bool loaded;
    private static string cooldownScene;
    /// <summary>
    /// Absolute Time.timeAsDouble at which each tree key may drop impact loot again.
    /// </summary>
    private static readonly Dictionary<string, double> nextDropAt = new Dictionary<string, double>();
    private static readonly TreeShakeDropBudget shakeBudget = new TreeShakeDropBudget();

    public bool IsPalm => CompareTag("Palm-Tree-Interactive");
    /// <summary>
    /// Requires an active interactive tag and no DeadTreeBreak. A palm without breakableLogic can
    /// always be shaken; any other tree needs a breakableLogic that has not broken and still has
    /// durability.
    /// </summary>
    public bool CanShake
    {
        get
        {
            if (!isActiveAndEnabled || (!IsPalm && !CompareTag("Tree-Interactive")) ||
                GetComponent<DeadTreeBreak>() != null) return false;
            var durability = GetComponent<breakableLogic>();
            if (durability == null) return IsPalm;
            return !durability.hasTriggeredBreak && durability.currentDurability > 0;
        }
    }

    public GameObject applePrefab;
    [Range(0f, 1f)] public float chancePerHit = 0.05f;
    [Min(1f)] public float cooldownSeconds = 300f;
    // Shake-only forage loot for oak trees.
    public GameObject nutPrefab;
    public GameObject branchPrefab;
    private string treeKey;
    private double nextShakeAt;

    /// <summary>
    /// Runs at subsystem registration, so the statics start empty each play session even when
    /// domain reload is disabled; it also runs when the cooldown scene unloads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void ResetSession()
    {
        nextDropAt.Clear(); shakeBudget.Clear(); loaded = false; cooldownScene = null;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void BindScenes()
    {
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        SceneManager.sceneLoaded -= InstallPalms;
        SceneManager.sceneLoaded += InstallPalms;
    }

    private static void InstallPalms(Scene scene, LoadSceneMode mode)
    {
        foreach (var root in scene.GetRootGameObjects())
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            if (transform.CompareTag("Palm-Tree-Interactive")) PreparePalm(transform.gameObject);
    }

    /// <summary>
    /// Returns null for objects not tagged as palms. Existing Model and Outline children are kept;
    /// otherwise each direct child holding a MeshRenderer moves under a new Model, so a hit shake
    /// can rotate them as one.
    /// </summary>
    public static TreeAppleDrop PreparePalm(GameObject tree)
    {
        if (tree == null || !tree.CompareTag("Palm-Tree-Interactive")) return null;
        Transform model = tree.transform.Find("Model");
        if (model == null)
        {
            // Children are copied to an array first, because reparenting while iterating the
            // transform would change the enumeration.
            var visuals = tree.transform.Cast<Transform>().ToArray();
            model = new GameObject("Model").transform;
            model.SetParent(tree.transform, false);
            foreach (var visual in visuals)
                if (visual.GetComponentInChildren<MeshRenderer>(true) != null)
                    visual.SetParent(model, true);
        }
        if (tree.transform.Find("Outline") == null)
        {
            var outline = new GameObject("Outline");
            outline.transform.SetParent(tree.transform, false);
            outline.transform.SetAsFirstSibling();
            outline.SetActive(false);
        }
        foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Bark renderers are found by shader name; only those without a collider and with a
            // mesh get a MeshCollider.
            bool isBark = renderer.sharedMaterials.Any(m => m != null && m.shader != null && m.shader.name.Contains("Palm Bark"));
            if (isBark && renderer.GetComponent<Collider>() == null &&
                renderer.TryGetComponent(out MeshFilter mesh) && mesh.sharedMesh != null)
                renderer.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh.sharedMesh;
        }
        return tree.TryGetComponent(out TreeAppleDrop drop) ? drop : tree.AddComponent<TreeAppleDrop>();
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        // Only the scene that first loaded the timers clears them; unloading other scenes leaves
        // them alone.
        if (scene.path == cooldownScene) ResetSession();
    }

    private void EnsureLoaded()
    {
        if (loaded) return;
        // Set before reading, so an empty or failed load is not retried and the session starts
        // with no cooldowns.
        loaded = true;
        cooldownScene = gameObject.scene.path;
        string saved = CardenSave.GetString(SaveKey, "");
        if (string.IsNullOrEmpty(saved)) return;
        try
        {
            var table = JsonUtility.FromJson<SaveState>(saved);
            if (table == null || table.version != 1) return;
            double now = Time.timeAsDouble;
            // Rows with missing keys, or with zero, negative, NaN or infinite remaining times, are
            // dropped; a null list counts as empty.
            foreach (var row in table.fruit ?? new List<TimerState>())
                if (row != null && !string.IsNullOrEmpty(row.key) &&
                    ValidRemaining(row.remaining)) nextDropAt[row.key] = now + row.remaining;
            shakeBudget.Restore(table, now);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not load tree-loot cooldowns: " + exception.Message);
        }
    }

    public static bool ValidRemaining(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;

    /// <summary>
    /// Does nothing until a load has happened, so it cannot overwrite the saved table with an empty
    /// one. Only timers still in the future are written, as seconds left.
    /// </summary>
    public static void CaptureCooldowns()
    {
        if (!loaded) return;
        double now = Time.timeAsDouble;
        var table = new SaveState();
        foreach (var pair in nextDropAt)
            if (pair.Value > now) table.fruit.Add(new TimerState { key = pair.Key, remaining = pair.Value - now });
        shakeBudget.Capture(table, now);
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(table));
    }

    private void Awake()
    {
        var p = transform.position;
        // The key joins the scene path with the position rounded to tenths: (12.34, 0, -5.06)
        // gives path:123:0:-51. It stays stable across sessions while the tree does not move.
        treeKey = gameObject.scene.path + ":" + Mathf.RoundToInt(p.x * 10f) + ":" +
                  Mathf.RoundToInt(p.y * 10f) + ":" + Mathf.RoundToInt(p.z * 10f);
    }

    private void Start()
    {
        EnsureLoaded();
        CardenWorldPerformance.AddTreeLod(gameObject);
    }

    /// <summary>Player-directed shake. Uses its own drop budget and leaves the impact-drop cooldown untouched.</summary>
    public void ShakeByHand(Vector3 direction)
    {
        EnsureLoaded();
        // A paused game or an open home editor blocks the shake entirely, including its visual
        // feedback.
        if (!CanShake || CardenPauseMenu.IsPaused || (HomeEditorManager.Instance?.isEditorOpen ?? false)) return;
        if (Time.timeAsDouble < nextShakeAt) return;
        // A 0.6 second per-instance gate limits the animation and sound; it is separate from the
        // loot budget checked below.
        nextShakeAt = Time.timeAsDouble + 0.6;

        TreeChopHitShake shake = GetComponent<TreeChopHitShake>();
        if (shake == null) shake = gameObject.AddComponent<TreeChopHitShake>();
        shake.Hit(direction);
        TreeHitLeaves.Emit(gameObject, false);
        CardenSfx.PlayGroup("TreeHitLeafRustle", transform.position);
        CardenMilestoneRewards.ActiveToolUsed();

        if (treeKey == null) Awake();
        if (!shakeBudget.CanDrop(treeKey, Time.timeAsDouble)) return;
        GameObject loot = ChooseShakeLoot();
        // The budget is charged and the game saved only when an instance actually spawned. Logs
        // are flagged as recovery logs, whose rewards are suppressed.
        if (loot != null && SpawnLoot(loot, loot == TreeLogRecovery.LogPrefab))
        {
            shakeBudget.RecordDrop(treeKey, Time.timeAsDouble);
            CardenSave.Save();
        }
    }

    public void TryDropAtImpact()
    {
        EnsureLoaded();
        if (applePrefab == null || GetComponent<DeadTreeBreak>() != null) return;
        var durability = GetComponent<breakableLogic>();
        if (durability == null || durability.hasTriggeredBreak || durability.currentDurability <= 0) return;
        if (treeKey == null) Awake();
        double now = Time.timeAsDouble;
        if (nextDropAt.TryGetValue(treeKey, out double ready) && now < ready) return;
        // With chancePerHit at 0.05, Random.value must fall below 0.05, so about one hit in twenty
        // drops an apple.
        if (UnityEngine.Random.value >= chancePerHit) return;
        if (SpawnLoot(applePrefab))
        {
            // The cooldown is at least one second, even when cooldownSeconds is set lower.
            nextDropAt[treeKey] = now + Mathf.Max(1f, cooldownSeconds);
            CardenSave.Save();
        }
    }
    /// <summary>Chooses one oak shake reward, or a log while log recovery needs one. Palms drop coconuts.</summary>
    public GameObject ChooseShakeLoot()
    {
        var recovery = TreeLogRecovery.LogPrefab;
        // A log takes priority over all other loot while log recovery needs one and the tree can
        // be shaken.
        if (recovery != null && CanShake && TreeLogRecovery.NeedsLog()) return recovery;
        if (IsPalm)
        {
            // Load palm loot from TreeShakeLoot.asset in Resources
            var lootTable = Resources.Load<TreeShakeLootTable>("TreeShakeLoot");
            return lootTable?.coconut;
        }
        if (nutPrefab == null || branchPrefab == null)
        {
            // Load loot from TreeShakeLoot.asset in Resources
            var lootTable = Resources.Load<TreeShakeLootTable>("TreeShakeLoot");
            if (lootTable != null)
            {
                // Fills only empty slots and caches the table values on this instance, so later
                // shakes skip the load.
                if (nutPrefab == null) nutPrefab = lootTable.nut;
                if (branchPrefab == null) branchPrefab = lootTable.branch;
            }
        }
        GameObject selected = null;
        int count = 0;
        // Each present candidate replaces the current pick with probability 1/k. With nut, branch
        // and apple all set: nut 1 × 1/2 × 2/3 = 1/3, and each of the others also ends at one in
        // three.
        if (nutPrefab != null) { count++; selected = nutPrefab; }
        if (branchPrefab != null && UnityEngine.Random.Range(0, ++count) == 0) selected = branchPrefab;
        if (applePrefab != null && UnityEngine.Random.Range(0, ++count) == 0) selected = applePrefab;
        return selected;
    }

    private bool SpawnLoot(GameObject prefab, bool recoveryLog = false)
    {
        // Compute combined bounds of all child MeshRenderers so the loot
        // spawns at the outer edge of the foliage, not at the trunk centre.
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
        {
            if (mr.enabled && mr.gameObject.activeInHierarchy)
                bounds.Encapsulate(mr.bounds);
        }

        // Pick a random horizontal direction (unit circle, flat on XZ)
        Vector2 dir2 = UnityEngine.Random.insideUnitCircle.normalized;
        // Guard against a zero vector on the rare chance insideUnitCircle
        // returns exactly (0,0) — fall back to a fixed cardinal direction.
        if (dir2.sqrMagnitude < 0.01f) dir2 = Vector2.right;

        // Radius: push to the outer edge of the foliage canopy.
        // bounds.extents.x/z = 50 % of the canopy width on that axis.
        // Use the smaller extent so the spawn point stays within the overall
        // foliage circle regardless of the tree's horizontal aspect ratio.
        float raw            = Mathf.Min(bounds.extents.x, bounds.extents.z);
        // Spread is 70% of the smaller horizontal extent, held between 1.2 and 3; extents of 2.5
        // and 4 give 1.75. Height is the larger of 2 and 65% of the bounds height.
        float spreadDist     = Mathf.Clamp(raw * 0.70f, 1.2f, 3.0f);  // 70% — inside canopy edge

        Vector3 spawnPos = transform.position
            + new Vector3(dir2.x * spreadDist,
                          Mathf.Max(2.0f, bounds.size.y * 0.65f),
                          dir2.y * spreadDist);

        GameObject instance = LootTerrainSafety.Spawn(prefab, spawnPos, Quaternion.identity);
        // A null instance returns false, so callers start no cooldown and do not save.
        if (instance == null) return false;
        if (recoveryLog) LootPickup.SuppressRewards(instance);

        // Give it a small gentle horizontal push in the same direction
        if (instance.TryGetComponent<Rigidbody>(out Rigidbody rb))
            rb.linearVelocity = new Vector3(dir2.x, 0f, dir2.y) * 0.5f;
        return true;
    }
}
