/*
 * Saves and replays the tutorial's opening conversation with the NPC held as NPCCecil, so that a
 * reload puts the player back into it instead of starting over. The phase moves from 0 to 1 when
 * ReachBeach runs or Cecil's conversation is prepared, and to 2 on Complete; any phase above 0
 * also unlocks jump and crouch. While the phase is 1, PrepareConversation either restores the
 * saved Ink story state or takes a new snapshot of the story and of where the player and Cecil
 * stand. Every external function bound through Bind goes through Invoke, which records each result
 * and, after a restore, hands back the recorded results in the same order. ResumeConversation puts
 * Cecil back in place and starts the dialogue, while callCounts and pendingResume hold state for
 * the current session only.
 */
using System;
using System.Collections.Generic;
using Ink.Runtime;
using UnityEngine;

/// <summary>
/// Checkpoints the tutorial's first conversation so it can resume after a reload.
/// </summary>
public static class TutorialResumeProgress
{
    public const string PhaseKey = "Tutorial.Resume.Phase.v1";
    /// <summary>
    /// Start and Early share the value 0 and Middle is 1; the finished phase is written as the
    /// literal 2 further down.
    /// </summary>
    public const int Start = 0, Early = Start, Middle = 1;
    public const string CheckpointKey = "Tutorial.Resume.Conversation.v1";
    public const string BoatInventoryKey = "Tutorial.Resume.BoatInventory.v1";

    public const string BoatJumpKey = "Tutorial.BoatJumpUnlocked.v1";

    /// <summary>
    /// Any phase above 0 counts as unlocked, so the per-ability key only matters before the beach
    /// is reached.
    /// </summary>
    public static bool JumpUnlocked => Phase > 0 || CardenSave.GetInt(BoatJumpKey) != 0;

    public const string CrouchKey = "Tutorial.CrouchUnlocked.v1";

    public static bool CrouchUnlocked =>
        Phase > 0 || CardenSave.GetInt(CrouchKey) != 0;

    public static void UnlockCrouch()
    {
        if (CardenSave.GetInt(CrouchKey) != 0) return;
        CardenSave.SetInt(CrouchKey, 1);
        CardenSave.RequestCheckpoint();
    }

    public static void UnlockBoatJump()
    {
        if (CardenSave.GetInt(BoatJumpKey) != 0) return;
        CardenSave.SetInt(BoatJumpKey, 1);
        CardenSave.RequestCheckpoint();
    }

    public static int Phase
    {
        get
        {
            // A stored phase wins, and the migration below runs only once because its result is
            // written back.
            if (CardenSave.HasKey(PhaseKey))
                return CardenSave.GetInt(PhaseKey);

            // Migrate older saves. Once learning had begun, never restart the whole
            // original beach conversation.
            string playerLocation = CardenSave.GetString("PlayerLocation.v1");
            // Example: a save with dock upgrade level 2 starts at phase 2, and so does a saved
            // location whose parentName is empty; a location that fails to parse forces 0, even
            // over the dock rule.
            int migrated = CardenSave.GetInt("Upgrades.Dock.Level") >= 2 ? 2 : 0;
            if (!string.IsNullOrEmpty(playerLocation))
            {
                try
                {
                    var state = JsonUtility.FromJson<PlayerLocationProgress.State>(playerLocation);
                    if (string.IsNullOrEmpty(state?.parentName)) migrated = 2;
                }
                catch (Exception) { migrated = 0; }
            }
            CardenSave.SetInt(PhaseKey, migrated);
            return migrated;
        }
    }

    /// <summary>
    /// The saved player location while the first conversation is in progress.
    /// </summary>
    public static string ResumeLocation => Phase == 1 ? Read()?.location : null;

    /// <summary>
    /// Runs at startup before the first scene loads and clears static state left from an earlier
    /// play session; pendingResume starts true, so the first Cecil conversation of a session may
    /// restore the saved story.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetSession()
    {
        checkpoint = null;
        pendingResume = true;
        callCounts.Clear();
    }

    [Serializable]
    public sealed class Call
    {
        /// <summary>
        /// Function name followed by its arguments joined with '|', as built in Invoke.
        /// </summary>
        public string key;
        /// <summary>
        /// One of bool, int or void; it decides how value is parsed on replay.
        /// </summary>
        public string type;
        public string value;
    }

    [Serializable]
    public sealed class Checkpoint
    {
        public int version = 1;
        public string npcKey;
        public string location;
        /// <summary>
        /// Ink story state JSON taken when the conversation began; the checkpoint written by
        /// ReachBeach leaves it empty.
        /// </summary>
        public string story;
        public Vector3 npcPosition;
        public Vector3 npcRotation;
        public List<Call> calls = new List<Call>();
    }

    /// <summary>
    /// In-memory copy of the saved checkpoint; Read fills it on first use, and ReachBeach,
    /// PrepareConversation and Complete replace or clear it.
    /// </summary>
    static Checkpoint checkpoint;
    static bool pendingResume;

    static Checkpoint Read()
    {
        // A parsed checkpoint is cached, but a missing or rejected one is not, so later calls read
        // the save again.
        if (checkpoint != null) return checkpoint;
        string json = CardenSave.GetString(CheckpointKey);
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            Checkpoint parsed = JsonUtility.FromJson<Checkpoint>(json);
            // A save with another version or without a call list counts as no checkpoint, not as
            // an error.
            if (parsed == null || parsed.version != 1 || parsed.calls == null) return null;
            return checkpoint = parsed;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Tutorial checkpoint could not be read: " + exception.Message);
            return null;
        }
    }

    static void Store()
    {
        CardenSave.SetString(CheckpointKey, JsonUtility.ToJson(checkpoint));
        CardenSave.RequestCheckpoint();
    }

    public static void ReachBeach()
    {
        // Only the first arrival moves the phase to 1; later calls change nothing.
        if (Phase != 0) return;
        playerMovement player = playerMovement.Instance;
        NPCBoatTest boat = NPCBoatTest.Instance;
        // The player is detached from the boat, keeping world position, before the location is
        // captured below.
        if (player != null && boat != null && player.transform.IsChildOf(boat.transform))
            player.transform.SetParent(null, true);
        CardenSave.SetInt(PhaseKey, 1);
        PlayerLocationProgress.Capture();
        // This checkpoint holds only a location; with no story in it, Invoke does not record and
        // PrepareConversation does not restore until a conversation writes a full checkpoint.
        checkpoint = new Checkpoint
        {
            location = CardenSave.GetString("PlayerLocation.v1")
        };
        pendingResume = false;
        Store();
    }

    public static void Complete()
    {
        // The journey-started flag is set only on the first completion.
        if (Phase != 2) CardenSave.SetInt("IslandJourney.v1.Started", 1);
        CardenSave.SetInt(PhaseKey, 2);
        pendingResume = false;
        checkpoint = null;
        CardenSave.DeleteKey(CheckpointKey);
        CardenSave.RequestCheckpoint();
    }

    static bool IsCecil(NPCDialogueData data)
    {
        // Without a tutorial manager or a Cecil transform this returns false, so callers treat the
        // NPC as someone else.
        Transform cecil = TutorialDialogueManager.Instance != null
            ? TutorialDialogueManager.Instance.NPCCecil : null;
        return cecil != null
            && cecil.GetComponent<NPCSharedLogic>()?.dialogueData == data;
    }

    /// <summary>
    /// Restores the saved story state when resuming; otherwise checkpoints the
    /// current entry together with the player's and the NPC's placement.
    /// </summary>
    public static void PrepareConversation(NPCDialogueData data, Story story)
    {
        // Replay counting starts again for each conversation, whoever the NPC is.
        callCounts.Clear();
        if (!IsCecil(data)) return;
        if (Phase == 0) ReachBeach();
        // Phase 2 means the tutorial conversation is finished, so nothing is restored or saved.
        if (Phase != 1 || !IsCecil(data)) return;
        Checkpoint saved = Read();
        // A restore happens at most once per session, only into the same NPC's dialogue, and only
        // from a checkpoint that holds a story.
        if (pendingResume
            && saved != null
            && saved.npcKey == NPCDialogueProgress.Key(data)
            && !string.IsNullOrEmpty(saved.story))
        {
            try
            {
                // The checkpoint keeps its call list, so Invoke now returns those recorded results
                // in order.
                story.state.LoadJson(saved.story);
                pendingResume = false;
                return;
            }
            catch (Exception exception)
            {
                // When the saved state no longer loads into the current story, execution falls
                // through and writes a fresh checkpoint from the current entry.
                Debug.LogWarning(
                    "Tutorial conversation changed; using its current entry: " + exception.Message);
            }
        }

        PlayerLocationProgress.Capture();
        Transform cecil = TutorialDialogueManager.Instance.NPCCecil;
        // A new checkpoint starts with an empty call list and takes the story state before any
        // external call of this run.
        checkpoint = new Checkpoint
        {
            npcKey = NPCDialogueProgress.Key(data),
            story = story.state.ToJson(),
            location = CardenSave.GetString("PlayerLocation.v1"),
            npcPosition = cecil.position,
            npcRotation = cecil.eulerAngles
        };
        pendingResume = false;
        Store();
    }

    public static void ResumeConversation()
    {
        if (Phase != 1) return;
        Checkpoint saved = Read();
        Transform cecilTransform = TutorialDialogueManager.Instance != null
            ? TutorialDialogueManager.Instance.NPCCecil : null;
        NPCSharedLogic cecil = cecilTransform != null
            ? cecilTransform.GetComponent<NPCSharedLogic>() : null;
        if (saved == null || string.IsNullOrEmpty(saved.story) || cecil == null
            || DialogueManager.Instance == null || ToolSystem.Instance == null) return;
        // Resuming stops when the checkpoint belongs to different dialogue data than Cecil's
        // current one.
        if (saved.npcKey != NPCDialogueProgress.Key(cecil.dialogueData)) return;

        var agent = cecilTransform.GetComponent<UnityEngine.AI.NavMeshAgent>();
        // Warp moves an agent that is on the NavMesh; an agent that is missing or off the mesh
        // gets its transform set directly.
        if (agent != null && agent.isOnNavMesh) agent.Warp(saved.npcPosition);
        else cecilTransform.position = saved.npcPosition;
        cecilTransform.rotation = Quaternion.Euler(saved.npcRotation);
        RaycastShowAlert.Instance?.SimulateRaycastEnter(cecil.gameObject);
        ToolSystem.Instance.currentNPC = cecil;
        DialogueManager.Instance.StartDialogue(cecil.dialogueData);
    }

    public static void Bind(
        Story story,
        string name,
        Action action,
        bool safe = false)
    {
        BindGeneral(story, name, args =>
        {
            action();
            return null;
        });
    }

    public static void Bind(
        Story story,
        string name,
        Func<object> query,
        bool safe = false)
    {
        BindGeneral(story, name, args => query());
    }

    public static void Bind<T>(
        Story story,
        string name,
        Action<T> action,
        bool safe = false)
    {
        BindGeneral(story, name, args =>
        {
            // The first Ink argument is converted to T with the invariant culture; for example, an
            // Ink int 3 bound as Action<float> arrives as 3f.
            action((T)Convert.ChangeType(
                args[0], typeof(T), System.Globalization.CultureInfo.InvariantCulture));
            return null;
        });
    }

    static void BindGeneral(
        Story story,
        string name,
        Story.ExternalFunction function)
    {
        // Every binding is routed through Invoke, and false marks the function as not
        // lookahead-safe for Ink.
        story.BindExternalFunctionGeneral(name, args => Invoke(name, args, function), false);
    }

    public static object Invoke(
        string name,
        object[] args,
        Story.ExternalFunction function)
    {
        DialogueManager manager = DialogueManager.Instance;
        // Outside phase 1, outside a conversation with Cecil, or before a checkpoint with a story
        // exists, calls run normally and are not recorded.
        if (Phase != 1 || manager == null || !IsCecil(manager.activeNPCData)
            || Read() == null || string.IsNullOrEmpty(checkpoint.story))
            return function(args);

        // Example: MoveNPC called with "dock" and 2 gets the key "MoveNPC|dock|2".
        string key = name;
        foreach (object arg in args)
            key += "|" + Convert.ToString(
                arg, System.Globalization.CultureInfo.InvariantCulture);
        // seen counts earlier calls with this key since the conversation was prepared, and the
        // recorded entry at that position (counting from 0) is replayed, so a second identical
        // call gets the second stored result.
        callCounts.TryGetValue(key, out int seen);
        callCounts[key] = seen + 1;
        int match = 0;
        foreach (Call call in checkpoint.calls)
        {
            if (call.key != key) continue;
            if (match++ != seen) continue;
            // Re-run only these presentational commands, and the hand-out of the current quest (the
            // quest log is not saved with the story), while returning saved results.
            if (name == "MoveNPC" || name == "LeadPlayer"
                || name == "showControlHelp" || name == "NextLandTutorial"
                || name == "StartLandTutorial" || name == "EnableNPCLocator"
                || name == "ReturnToCecilTutorial" || name == "UnpackSuitCase"
                || name == "EnableBoatPickupItems" || name == "DropSuitCase"
                || name == "EnableCurrentQuest")
                function(args);
            // Results come back as bool or int; an entry recorded as void, which includes any
            // other result type, comes back as null.
            return call.type == "bool" ? (object)bool.Parse(call.value)
                : call.type == "int"
                    ? (object)int.Parse(
                        call.value, System.Globalization.CultureInfo.InvariantCulture)
                    : null;
        }

        // No recorded entry matched, so the call now runs for real.
        var original = checkpoint;
        object value = function(args);
        // The result is recorded only if the call did not replace or clear the checkpoint, as
        // PrepareConversation and Complete do, and the phase is still 1.
        if (ReferenceEquals(checkpoint, original) && Phase == 1)
        {
            checkpoint.calls.Add(new Call
            {
                key = key,
                type = value is bool ? "bool" : value is int ? "int" : "void",
                value = Convert.ToString(
                    value, System.Globalization.CultureInfo.InvariantCulture)
            });
            Store();
        }
        return value;
    }

    /// <summary>
    /// Per-key call counts for the current conversation, cleared by PrepareConversation and at
    /// session start.
    /// </summary>
    static readonly Dictionary<string, int> callCounts = new Dictionary<string, int>();
}
