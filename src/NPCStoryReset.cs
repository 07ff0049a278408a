using UnityEngine;

/// <summary>
/// Conversation flags live on story singletons rather than on individual NPCs.
/// Story phases can make several NPCs eligible for the same state table, and
/// restarting the Scene can create fresh NPC objects. Keep the live flags until
/// the player explicitly starts a new save.
/// </summary>
public class NPCStoryReset : MonoBehaviour
{
    /// <summary>
    /// The live flags are kept regardless of this setting.
    /// </summary>
    public bool resetOnStart = false;
    void Start() { if (resetOnStart) { } }
}
