/*
 * Spawns recovery pickups around the player's base when the player lacks a usable tool and the
 * matching cards. There are four slots: two branch slots and two pebble slots. A static scene hook
 * creates one instance when "Main" loads, and Awake restores each slot's respawn countdown from
 * save data. Update only runs while the game is unpaused, save writes are allowed and a crafting
 * table exists. It counts the timers down every frame, and every five seconds it saves them and
 * fills each empty, expired slot that NeedsSupply and TryPlace approve. A spawned pickup keeps its
 * owner and slot and reports back through Collected.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public sealed class CampRecoverySupplies : MonoBehaviour
{
    /// <summary>
    /// The slot index 0–3 is appended to this prefix, so each slot's countdown persists under its
    /// own key.
    /// </summary>
    const string Prefix = "ToolRecovery.Slot.v1.";
    public const float RespawnSeconds = 45f;
    public static CampRecoverySupplies Instance { get; private set; }
    /// <summary>
    /// Per-slot arrays indexed 0–3. Slots 0 and 1 spawn branches for card id 1, and slots 2 and 3
    /// spawn pebbles for card id 3. points holds the last accepted spot and chosen records that one
    /// was accepted.
    /// </summary>
    GameObject[] items = new GameObject[4];
    Vector3[] points = new Vector3[4];
    bool[] chosen = new bool[4];
    float[] remaining = new float[4];
    GameObject branch, pebble;
    float nextCheck;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void BindScenes()
    {
        // Unsubscribing first keeps a repeated BindScenes call from registering Loaded twice.
        SceneManager.sceneLoaded -= Loaded;
        SceneManager.sceneLoaded += Loaded;
    }
    static void Loaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "Main")
            Ensure();
    }
    public static void Ensure()
    {
        // Creates nothing outside play mode, when an instance already exists, or when the active
        // scene is not "Main".
        if (!(Application.isPlaying && Instance == null &&
              SceneManager.GetActiveScene().name == "Main"))
            return;
        new GameObject("Camp Recovery Supplies").AddComponent<CampRecoverySupplies>();
    }

    void Awake()
    {
        Instance = this;
        branch = Resources.Load<GameObject>("ToolRecovery/Branch");
        pebble = Resources.Load<GameObject>("ToolRecovery/Pebble");
        // Saved countdowns are clamped to 0–45 seconds, and a missing key reads as 0, meaning the
        // slot is ready now.
        for (int i = 0; i < 4; i++)
            remaining[i] = Mathf.Clamp(CardenSave.GetFloat(Prefix + i, 0f), 0f,
                RespawnSeconds);
    }
    void Update()
    {
        if (CardenPauseMenu.IsPaused || CardenSave.WritesSuspended ||
            !CecilFirstToolBreak.HasCraftingTable)
            return;
        // Timers advance every eligible frame, even between the five-second checks below.
        for (int i = 0; i < 4; i++)
            remaining[i] = Mathf.Max(0f, remaining[i] - Time.deltaTime);
        if (Time.time < nextCheck || CardManager.Instance == null ||
            playerMovement.Instance == null)
            return;
        // Save writes and placement searches run at most once every five seconds.
        nextCheck = Time.time + 5f;
        for (int i = 0; i < 4; i++)
        {
            CardenSave.SetFloat(Prefix + i, remaining[i]);
            // A slot spawns only when it is empty, its countdown has expired, supplies are needed
            // and a spot is found.
            if (items[i] != null || remaining[i] > 0f ||
                !NeedsSupply(i < 2 ? 1 : 3) || !TryPlace(i)) continue;
            GameObject prefab = i < 2 ? branch : pebble;
            if (prefab == null) continue;
            GameObject instance = LootTerrainSafety.Spawn(prefab, points[i] +
                Vector3.up * 0.25f, prefab.transform.rotation);
            instance.transform.SetParent(transform, true);
            LootPickup.SuppressRewards(instance);
            CampRecoveryPickup pickup = instance.AddComponent<CampRecoveryPickup>();
            pickup.owner = this;
            pickup.slot = i;
            items[i] = instance;
        }
    }
    /// <summary>
    /// Returns false when a usable axe (id 1) or pickaxe (id 3) exists. Otherwise it compares a
    /// card total against a threshold, where each basic card (id 2 or 4) counts as 16. For id 1, 5
    /// cards plus one basic gives 21, under 32, so branches are needed. For id 3, a single basic
    /// already reaches 16, so pebbles are not.
    /// </summary>
    static bool NeedsSupply(int id)
    {
        if (ToolRecovery.HasUsableTool(id == 1 ? ToolSystem.ToolType.Axe : ToolSystem.ToolType.PickAxe)) return false;
        int basic = id == 1 ? 2 : 4;
        CardManager manager = CardManager.Instance;
        long cards = (long)(manager.GetCardById(id)?.quantity ?? 0) + ToolRecovery.StoredBasics(id) +
                     16L * ((manager.GetCardById(basic)?.quantity ?? 0) + ToolRecovery.StoredBasics(basic));
        return cards < (id == 1 ? 32 : 16);
    }

    bool TryPlace(int slot)
    {
        BoxCollider box = HomeEditorManager.Instance != null ?
                          HomeEditorManager.Instance.PlayerBaseColliderBounds : null;
        if (box == null || !box.gameObject.scene.IsValid()) return false;
        Vector3 center = box.bounds.center, ext = box.bounds.extents;
        Transform player = playerMovement.Instance != null ?
                           playerMovement.Instance.transform : null;
        NavMeshHit playerMesh;
        if (player == null || !NavMesh.SamplePosition(player.position,
            out playerMesh, 8f, NavMesh.AllAreas)) return false;

        for (int attempt = 0; attempt < 20; attempt++)
        {
            // Each side gets five attempts at 3, 5, 7, 9 and 11 units beyond the base edge,
            // starting from the slot's own side. For example, slot 2 on attempt 7 gives side 3,
            // outward (+1, +1) and step 7.
            int side = (slot + attempt / 5) % 4;
            Vector3 outward = new Vector3(side % 2 == 0 ? -1f : 1f, 0f,
                side < 2 ? -1f : 1f);
            float step = 3f + (attempt % 5) * 2f;
            Vector3 seed = center + new Vector3(outward.x * (ext.x + step), 0f,
                outward.z * (ext.z + step));
            if (!LootTerrainSafety.TryGetTerrainHeight(seed, out float height))
                continue;
            seed.y = height;
            // Rejects a failed route, a destination inside the base footprint on both x and z, or
            // an unreachable point.
            if (!MapRoutePath.TryDestination(seed, playerMesh.position, player,
                    out Vector3 at, 4f, true) ||
                Mathf.Abs(at.x - center.x) <= ext.x &&
                Mathf.Abs(at.z - center.z) <= ext.z || !ToolRecovery.CanReach(at))
                continue;
            // Set when another chosen slot lies within 2 units, which rejects the candidate.
            bool spaced = false;
            for (int other = 0; other < 4; other++)
                if (other != slot && chosen[other] &&
                    Vector3.Distance(at, points[other]) < 2f)
                    spaced = true;
            if (spaced) continue;
            points[slot] = at;
            chosen[slot] = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Searches only the two slots for this id and overwrites their stored points. It ignores
    /// countdowns and existing pickups.
    /// </summary>
    public bool HasReachableSupply(int id)
    {
        if (!isActiveAndEnabled || !CecilFirstToolBreak.HasCraftingTable ||
            (id != 1 && id != 3) || (id == 1 ? branch : pebble) == null ||
            !NeedsSupply(id))
            return false;
        for (int slot = id == 1 ? 0 : 2; slot < (id == 1 ? 2 : 4); slot++)
            if (TryPlace(slot)) return true;
        return false;
    }

    /// <summary>
    /// Restarts the 45-second countdown and saves it immediately with a checkpoint, instead of
    /// waiting for the next five-second write.
    /// </summary>
    public void Collected(int slot)
    {
        remaining[slot] = RespawnSeconds;
        CardenSave.SetFloat(Prefix + slot, RespawnSeconds);
        CardenSave.RequestCheckpoint();
    }
    /// <summary>
    /// Persists the countdowns on disable unless saving is suspended.
    /// </summary>
    void OnDisable()
    {
        if (!Application.isPlaying || CardenSave.WritesSuspended) return;
        for (int i = 0; i < 4; i++)
            CardenSave.SetFloat(Prefix + i, remaining[i]);
    }
    void OnDestroy() { if (Instance == this) Instance = null; }
}
