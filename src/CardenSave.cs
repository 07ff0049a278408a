/*
 * Stores typed int, float and string values by key. Editor runs without the startup-check flag
 * pass straight through to PlayerPrefs; other runs keep the values in prefs.json under StoreRoot.
 * The file store loads lazily through Data into an entry list plus an ordinal index, falling back
 * to prefs.json.bak. If either file exists but neither reads, the store marks recovery as
 * required, which blocks setters and saves until RetryRecovery succeeds. Each real change bumps
 * revision, and saves compare it against savedRevision. CardenSaveDriver calls Tick every frame,
 * which starts at most one background write of a copied snapshot; CompletePendingWrites waits for
 * that task, and AcceptWrite records its outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

// File-backed replacement for UnityEngine.PlayerPrefs. Startup checks use a
// separate temporary profile, player builds use a release profile folder, and
// editor runs keep Unity's PlayerPrefs.
public static class CardenSave
{
    /// <summary>
    /// Holds one value per key. The type field picks which of text, integer or number is read back,
    /// and the other two fields are serialized with whatever they hold.
    /// </summary>
    [Serializable]
    class Entry
    {
        public string key, type, text;
        public int integer;
        public float number;
    }

    /// <summary>
    /// Serializes as a root object with an entries array, which is the exact shape TryRead insists
    /// on.
    /// </summary>
    [Serializable]
    class Store
    {
        public List<Entry> entries = new List<Entry>();
    }

    static string runtimeTestRoot;
    static string releaseRoot;
    /// <summary>
    /// The root the current store was read from; Data reloads whenever StoreRoot no longer matches
    /// it.
    /// </summary>
    static string loadedRoot;
    static Store store;
    static bool recoveryRequired, recoveredFromBackup, resetPending, writeFailed;
    /// <summary>
    /// Holds the same Entry objects as store.entries, so Put, DeleteKey and DeleteAll must change
    /// both together.
    /// </summary>
    static Dictionary<string, Entry> index;
    /// <summary>
    /// revision counts changes since load, and savedRevision is the last one confirmed on disk.
    /// Example: a background write starts at revision 3 and a SetInt makes it 4 meanwhile;
    /// accepting that write sets savedRevision to 3, so the next due Tick writes again.
    /// </summary>
    static long revision, savedRevision;
    static Task<WriteResult> writer;
    /// <summary>
    /// Recorded when a write starts, so AcceptWrite credits the revision and reset state that the
    /// write actually carried.
    /// </summary>
    static long writerRevision;
    static bool writerReset;
    static bool checkpointRequested;
    static double checkpointAt;
    static double nextSafetySave;
    /// <summary>
    /// With these values, a safety save becomes due 60 seconds after the last save and waits for
    /// quiet play for at most 30 more seconds.
    /// </summary>
    public const double SafetySaveInterval = 60d;
    public const double MaximumSafetyDeferral = 30d;

    public static string TestRoot => runtimeTestRoot ??= ResolveRuntimeTestRoot();

    static string ResolveRuntimeTestRoot()
    {
        var args = Environment.GetCommandLineArgs();
        // A folder named after the process id keeps simultaneous startup checks from sharing one
        // profile.
        if (Array.IndexOf(args, "--carden-startup-check") >= 0)
            return Path.Combine(Path.GetTempPath(), "CardenStartupCheck",
                Process.GetCurrentProcess().Id.ToString());
        return "";
    }
    public static bool IsTest => !string.IsNullOrEmpty(TestRoot);
    public const string SessionKey = "Carden.IsolatedPlaytest.Root";

    // Release profile folder name.
    public const string ReleaseProfile = "Beta-1.1";

    // Player builds and startup checks use the file store; editor runs keep
    // Unity's registry-backed PlayerPrefs.
    static bool UsesFileStore => IsTest || !Application.isEditor;

    // The release store root: the legacy root plus the release profile folder.
    public static string ReleaseStoreRoot(string legacyRoot) =>
        Path.Combine(legacyRoot, ReleaseProfile);

    static string StoreRoot => IsTest ? TestRoot
                             : (releaseRoot ??= ReleaseStoreRoot(Application.persistentDataPath));

    public static string PersistentDataPath => UsesFileStore
        ? Path.Combine(StoreRoot, "files")
        : Application.persistentDataPath;

    public static int DiskWriteCount { get; private set; }
    public static int CaptureCount { get; private set; }
    public static int LastWriteThreadId { get; private set; }
    public static double LastWriteMilliseconds { get; private set; }

    public static bool IsSaving => writer != null;

    public static bool RecoveryRequired
    {
        get
        {
            if (!UsesFileStore) return false;
            // Reading Data forces the lazy load, so the flag reflects the files currently on disk.
            _ = Data;
            return recoveryRequired;
        }
    }

    public static bool RecoveredFromBackup
    {
        get
        {
            if (!UsesFileStore) return false;
            _ = Data;
            return recoveredFromBackup;
        }
    }

    public static bool WriteFailed => writeFailed;

    public static string RecoveryDirectory => StoreRoot;

    // After a failed write, retry writing the current data; otherwise reload
    // the store from disk.
    public static bool RetryRecovery()
    {
        // Settles any running write first, so writeFailed reflects its outcome.
        CompletePendingWrites();
        if (writeFailed)
        {
            // Clearing the flag lets Flush write again. A failing write sets it back through
            // AcceptWrite, so the return value reports whether this attempt reached disk.
            recoveryRequired = false;
            if (Application.isPlaying && !WritesSuspended)
                CaptureProgress();
            Flush();
            return !recoveryRequired;
        }
        // Without a write failure, dropping store forces Data to re-read prefs.json and its
        // backup. This succeeds once either file parses or both are gone.
        store = null;
        _ = Data;
        return !recoveryRequired;
    }

    /// <summary>
    /// Runs as play starts, clearing static state left from an earlier play session in the same
    /// domain. Any running write is finished before the fields are wiped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntime()
    {
        CompletePendingWrites();
        store = null;
        index = null;
        loadedRoot = null;
        writeFailed = resetPending = recoveredFromBackup = recoveryRequired = false;
        runtimeTestRoot = null;
        releaseRoot = null;
        revision = savedRevision = 0;
        checkpointRequested = false;
        nextSafetySave = SafetySaveInterval;
        LastWriteThreadId = CaptureCount = DiskWriteCount = 0;
        LastWriteMilliseconds = 0;
    }

    /// <summary>
    /// Accepts a file only if, ignoring whitespace, it starts with the entries array opening and
    /// ends with its closing, and it parses. Every entry must be non-null, with a non-empty key
    /// seen once, a known type and, for floats, a finite number. Any failure, or a caught IO,
    /// access or argument exception, returns false with result left null.
    /// </summary>
    static bool TryRead(string path, out Store result)
    {
        result = null;
        try
        {
            if (!File.Exists(path)) return false;
            string json = File.ReadAllText(path);
            if (!Regex.IsMatch(json, @"^\s*\{\s*""entries""\s*:\s*\[") ||
                !Regex.IsMatch(json, @"\]\s*\}\s*$"))
                return false;
            Store loaded = JsonUtility.FromJson<Store>(json);
            if (loaded?.entries == null) return false;
            // Duplicate keys are refused here because building the index in Data would throw on
            // them.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (Entry entry in loaded.entries)
                if (entry == null || string.IsNullOrEmpty(entry.key) || !keys.Add(entry.key) ||
                    (entry.type != "int" && entry.type != "float" && entry.type != "string") ||
                    (entry.type == "float" && (float.IsNaN(entry.number) || float.IsInfinity(entry.number))))
                    return false;
            result = loaded;
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            return false;
        }
    }

    static Store Data
    {
        get
        {
            string root = StoreRoot;
            if (!UsesFileStore) throw new InvalidOperationException("No file-backed save is active.");
            if (root != loadedRoot || store == null)
            {
                // If one profile ever replaces another, make any in-flight
                // snapshot durable before its root can change under it.
                CompletePendingWrites();
                string path = Path.Combine(root, "prefs.json");
                recoveryRequired = recoveredFromBackup = resetPending = writeFailed = false;
                // Tries the main file first, then the backup. Recovery is required only when one
                // of them exists but neither reads, so a brand-new profile simply starts empty.
                if (!TryRead(path, out store))
                {
                    if (TryRead(path + ".bak", out store))
                        recoveredFromBackup = true;
                    else
                    {
                        recoveryRequired = File.Exists(path) || File.Exists(path + ".bak");
                        // The empty store stands in while recovery is required, but setters, Tick,
                        // SaveNow and Flush all stop early, so no save overwrites the unreadable
                        // files.
                        store = new Store();
                    }
                }
                loadedRoot = root;
                index = new Dictionary<string, Entry>(StringComparer.Ordinal);
                foreach (Entry entry in store.entries) index.Add(entry.key, entry);
                revision = savedRevision = 0;
                checkpointRequested = false;
            }
            return store;
        }
    }

    static bool CanWrite => !WritesSuspended && !RecoveryRequired;

    static Entry Find(string key)
    {
        _ = Data;
        return index.TryGetValue(key, out Entry e) ? e : null;
    }

    static Entry Put(string key, string type)
    {
        Entry e = Find(key);
        // A new key goes into both the list and the index. An existing key keeps its Entry and
        // only its type changes, so a field left from the old type stays but is never read.
        if (e == null) { e = new Entry { key = key }; Data.entries.Add(e); index.Add(key, e); }
        e.type = type;
        return e;
    }

    /// <summary>
    /// Returns true for a key of any type, even one the typed getters would answer with fallback.
    /// </summary>
    public static bool HasKey(string key) => UsesFileStore ? Find(key) != null : PlayerPrefs.HasKey(key);

    public static int GetInt(string key, int fallback = 0)
    {
        if (!UsesFileStore) return PlayerPrefs.GetInt(key, fallback);
        // A type mismatch returns fallback: a key last written with SetFloat gives GetInt its
        // fallback.
        Entry e = Find(key); return e != null && e.type == "int" ? e.integer : fallback;
    }
    public static float GetFloat(string key, float fallback = 0f)
    {
        if (!UsesFileStore) return PlayerPrefs.GetFloat(key, fallback);
        Entry e = Find(key); return e != null && e.type == "float" ? e.number : fallback;
    }
    public static string GetString(string key, string fallback = "")
    {
        if (!UsesFileStore) return PlayerPrefs.GetString(key, fallback);
        Entry e = Find(key); return e != null && e.type == "string" ? e.text : fallback;
    }

    /// <summary>
    /// Blocks setters, checkpoints, Tick and SaveNow; DeleteKey and DeleteAll check only
    /// RecoveryRequired.
    /// </summary>
    public static bool WritesSuspended { get; set; }

    public static void SetInt(string key, int value)
    {
        if (!CanWrite) return;
        if (UsesFileStore)
        {
            Entry e = Find(key);
            // An unchanged value returns early, so revision counts only real changes and Tick can
            // skip the write.
            if (e != null && e.type == "int" && e.integer == value) return;
            Put(key, "int").integer = value;
        }
        else
        {
            // HasKey is checked first, so an absent key is not mistaken for one already holding
            // the default.
            if (PlayerPrefs.HasKey(key) && PlayerPrefs.GetInt(key) == value) return;
            PlayerPrefs.SetInt(key, value);
        }
        revision++;
    }

    public static void SetFloat(string key, float value)
    {
        if (!CanWrite) return;
        // Non-finite floats are refused because TryRead rejects any file containing one, which
        // would make the whole store unreadable.
        if (float.IsNaN(value) || float.IsInfinity(value))
            throw new ArgumentOutOfRangeException(nameof(value));
        if (UsesFileStore)
        {
            Entry e = Find(key);
            if (e != null && e.type == "float" && e.number.Equals(value)) return;
            Put(key, "float").number = value;
        }
        else
        {
            if (PlayerPrefs.HasKey(key) && PlayerPrefs.GetFloat(key).Equals(value)) return;
            PlayerPrefs.SetFloat(key, value);
        }
        revision++;
    }

    public static void SetString(string key, string value)
    {
        if (!CanWrite) return;
        if (UsesFileStore)
        {
            Entry e = Find(key);
            if (e != null && e.type == "string" && e.text == value) return;
            Put(key, "string").text = value;
        }
        else
        {
            if (PlayerPrefs.HasKey(key) && PlayerPrefs.GetString(key) == value) return;
            PlayerPrefs.SetString(key, value);
        }
        revision++;
    }

    public static void DeleteKey(string key)
    {
        if (RecoveryRequired) return;
        if (UsesFileStore)
        {
            Entry e = Find(key);
            if (e == null) return;
            Data.entries.Remove(e);
            index.Remove(key);
        }
        else
        {
            if (!PlayerPrefs.HasKey(key)) return;
            PlayerPrefs.DeleteKey(key);
        }
        revision++;
    }

    public static void DeleteAll()
    {
        CompletePendingWrites();
        if (RecoveryRequired) return;
        if (UsesFileStore)
        {
            Data.entries.Clear();
            index.Clear();
            // resetPending makes the next write drop the old backup. It is cleared only when a
            // write carrying it succeeds.
            resetPending = true;
        }
        else PlayerPrefs.DeleteAll();
        revision++;
        checkpointRequested = false;
    }

    // Outside play mode this flushes now; in play mode saving is left to
    // checkpoints and the safety interval.
    public static void Save()
    {
        if (!Application.isPlaying) SaveNow();
    }

    public static void RequestCheckpoint()
    {
        if (!Application.isPlaying) { SaveNow(); return; }
        if (WritesSuspended) return;
        // Give a burst of day transitions one brief, quiet-period checkpoint.
        if (!checkpointRequested)
            checkpointAt = Time.realtimeSinceStartupAsDouble + 0.25;
        // Only the first request since the last checkpoint sets its time. Requests at 10.0, 10.1
        // and 10.2 seconds yield one checkpoint due at 10.25.
        checkpointRequested = true;
    }

    // Complete an immediate snapshot. Returns false after a (logged) failed write.
    public static bool SaveNow()
    {
        // Waits for any background write, so the synchronous flush below cannot race it.
        CompletePendingWrites();
        if (!CanWrite) return false;
        CaptureProgress();
        Flush();
        checkpointRequested = false;
        // Pushing the safety deadline out keeps a safety save from following right after this one.
        if (Application.isPlaying)
            nextSafetySave = Time.realtimeSinceStartupAsDouble + SafetySaveInterval;
        return !RecoveryRequired;
    }

    // One current-state capture for every save path.
    static void CaptureProgress()
    {
        // Counts every capture, including Tick captures that then have nothing new to write.
        // Managers that do not exist yet are skipped by the null-conditional calls.
        CaptureCount++;
        TreeAppleDrop.CaptureCooldowns();
        ResourceWorldProgress.CaptureTimers();
        PlayerLocationProgress.Capture();
        InventoryProgress.CaptureAll();
        DialogueManager.Instance?.CaptureNPCProgress();
        WalkieTalkieManager.Instance?.CapturePendingCalls();
        WorldCycleSave.Capture(lightingManager.Instance, WeatherLogic.Instance);
    }

    // Background save: runs a due checkpoint, or a safety save once the
    // interval has passed and play is quiet (or the deferral has also passed).
    public static void Tick(double now, bool quiet)
    {
        if (writer != null)
        {
            // While a write is running, Tick does nothing at all. A finished write is accepted
            // first, so its failure can stop saving below.
            if (!writer.IsCompleted) return;
            CompletePendingWrites();
        }
        if (WritesSuspended || RecoveryRequired) return;
        bool checkpointDue = checkpointRequested && now >= checkpointAt;
        // Example: with nextSafetySave at 120 and the player moving, a safety save waits until
        // play is quiet or until 150.
        bool safetyDue = now >= nextSafetySave &&
                         (quiet || now >= nextSafetySave + MaximumSafetyDeferral);
        if (!checkpointDue && !safetyDue) return;
        // Both timers reset even when the capture then finds nothing to write.
        checkpointRequested = false;
        nextSafetySave = now + SafetySaveInterval;
        CaptureProgress();
        // When revision has not moved since the last confirmed write and no reset is pending, no
        // file is written.
        if (revision == savedRevision && !resetPending) return;
        if (!UsesFileStore) { PlayerPrefs.Save(); savedRevision = revision; return; }
        // The background thread gets a deep copy plus local copies of root and reset, so later
        // main-thread changes cannot alter what it writes.
        Store snapshot = Snapshot();
        string root = StoreRoot; bool reset = resetPending;
        writerRevision = revision; writerReset = reset;
        writer = Task.Run(() => WriteSnapshot(root, snapshot, reset));
    }

    static Store Snapshot()
    {
        var copy = new Store();
        foreach (Entry source in Data.entries)
            copy.entries.Add(new Entry
            {
                key = source.key, type = source.type, text = source.text,
                integer = source.integer, number = source.number
            });
        return copy;
    }

    public static void CompletePendingWrites()
    {
        if (writer == null) return;
        // Blocks the calling thread until the write ends. WriteSnapshot turns caught exceptions
        // into result.error instead of throwing.
        WriteResult result = writer.GetAwaiter().GetResult();
        writer = null;
        AcceptWrite(result, writerRevision, writerReset);
    }

    static void AcceptWrite(WriteResult result, long writtenRevision, bool reset)
    {
        LastWriteThreadId = result.thread;
        LastWriteMilliseconds = result.milliseconds;
        if (result.error != null)
        {
            // A failure blocks setters and saves until RetryRecovery succeeds. savedRevision is
            // left alone, so the data still counts as unsaved.
            recoveryRequired = writeFailed = true;
            Debug.LogWarning("Saving is paused to protect your progress. Check the save folder and retry. " + result.error);
            return;
        }
        savedRevision = writtenRevision;
        writeFailed = false;
        if (reset) resetPending = false;
        DiskWriteCount++;
    }

    public static void Flush()
    {
        // Unlike Tick, Flush writes synchronously on the caller's thread and does so even when
        // nothing has changed.
        CompletePendingWrites();
        if (!UsesFileStore) { PlayerPrefs.Save(); savedRevision = revision; return; }
        _ = Data;
        if (recoveryRequired) return;
        AcceptWrite(WriteSnapshot(StoreRoot, Snapshot(), resetPending), revision, resetPending);
    }

    /// <summary>
    /// Writes prefs.json.tmp first and only then swaps it in, so the previous file is untouched
    /// until the new one is complete. An existing main file that fails TryRead is moved aside under
    /// a unique .corrupt- name, so it is kept and never becomes the backup.
    /// </summary>
    static WriteResult WriteSnapshot(string root, Store snapshot, bool reset)
    {
        var watch = Stopwatch.StartNew();
        var result = new WriteResult { thread = Thread.CurrentThread.ManagedThreadId };
        string path = Path.Combine(root, "prefs.json"), temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(temp, JsonUtility.ToJson(snapshot));
            if (File.Exists(path) && !TryRead(path, out _))
                File.Move(path, path + ".corrupt-" + Guid.NewGuid().ToString("N"));
            if (File.Exists(path))
                // Reset must discard the old backup so cancel/back/quit cannot resurrect it.
                File.Replace(temp, path, reset ? null : path + ".bak");
            else File.Move(temp, path);
            // After a reset, or when no backup exists yet, seed the backup from the new file.
            if (reset || !File.Exists(path + ".bak")) File.Copy(path, path + ".bak", true);
        }
        catch (Exception e) { result.error = e.Message; }
        result.milliseconds = watch.Elapsed.TotalMilliseconds;
        return result;
    }

    sealed class WriteResult
    {
        public string error;
        public int thread;
        public double milliseconds;
    }
}

// Always-present save cadence: each frame hands the clock and whether play is
// quiet to CardenSave.Tick; pausing and quitting save immediately.
public sealed class CardenSaveDriver : MonoBehaviour
{
    /// <summary>
    /// Runs once before the first scene loads, creating a single host that survives scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        var host = new GameObject("Background save service");
        DontDestroyOnLoad(host);
        host.AddComponent<CardenSaveDriver>();
    }

    void LateUpdate()
    {
        playerMovement player = playerMovement.Instance;
        // Play counts as quiet when there is no player or the player is still, and never during
        // active dialogue.
        bool quiet = player == null || !player.isMoving;
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive)
            quiet = false;
        CardenSave.Tick(Time.realtimeSinceStartupAsDouble, quiet);
    }

    /// <summary>
    /// Saves only when the application pauses, not when it resumes.
    /// </summary>
    void OnApplicationPause(bool paused) { if (paused) CardenSave.SaveNow(); }
    void OnApplicationQuit() => CardenSave.SaveNow();
}
