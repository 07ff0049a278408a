using UnityEngine;
public class NPCSharedLogic : MonoBehaviour
{
    [SerializeField] float facePlayerSpeed = 3f;
    // One-shot sightline introduction. Interaction must stay physically close,
    // but a comfortable distance begins the light face turn and wave bool.
    [SerializeField, Min(1f)] float approachGreetingDistance = 18f;
    /// <summary>
    /// Hashed once; the wave is driven only if the controller has a Bool parameter with this name.
    /// </summary>
    static readonly int Approachable = Animator.StringToHash("Approachable");
    [SerializeField] Animator npcAnimator;
    [SerializeField] NPCMoveTest mover;
    BoatCaptainMovement mountedCaptain;
    NPCCelebration celebration; bool greetingWave, hasWaveParameter;
    public bool IsCelebrating => celebration != null && celebration.IsPlaying;
    public bool Celebrate()
    { if (celebration == null) celebration = GetComponent<NPCCelebration>(); if (celebration == null) celebration = gameObject.AddComponent<NPCCelebration>(); return celebration.Play(); }

    // Long-running guide quests author the owner's dialogue only. The verb
    // component bound here may be another NPC's, so quest-admission logic must
    // not infer ownership from GetComponent<NPCVerbs>().
    public bool OwnsQuest(QuestSO quest)
    {
        if (quest == null) return false;
        QuestGiver giver = GetComponent<QuestGiver>();
        // A quest is owned either through this object's QuestGiver list or by a case-insensitive
        // match between the dialogue npcName and the quest giver name; a blank giver name never
        // matches by name.
        return (giver != null && giver.quests.Exists(entry => entry != null && entry.quest == quest)) ||
               (dialogueData != null && !string.IsNullOrWhiteSpace(quest.QuestGiverName) &&
                string.Equals(dialogueData.npcName, quest.QuestGiverName, System.StringComparison.OrdinalIgnoreCase));
    }

    public NPCDialogueData dialogueData;
    /// <summary>
    /// Fishing captains and anything mounted under a BoatCaptainMovement get no footsteps.
    /// </summary>
    public bool AllowsFootsteps => (dialogueData == null ||dialogueData.npcJob != NPCDialogueData.NPCJob.FishingCaptain)&&GetComponentInParent<BoatCaptainMovement>() == null;
    private void Awake()
    {
        if (mover == null) mover = GetComponentInParent<NPCMoveTest>();
        mountedCaptain = GetComponentInParent<BoatCaptainMovement>();
        if (npcAnimator == null) npcAnimator = GetComponentInChildren<Animator>(true);
        if (npcAnimator != null)
            foreach (var p in npcAnimator.parameters)
                if (p.nameHash == Approachable && p.type == AnimatorControllerParameterType.Bool) hasWaveParameter = true;
        // Every NPC uses the same locomotion. Footsteps belong on the same root
        // that owns NPCMoveTest, never on clone-prone toy animation children.
        if (!AllowsFootsteps) return;
        var target = mover != null ? mover.gameObject : gameObject;
        // Footsteps are added only if absent, so repeated Awake calls never stack components.
        if (target.GetComponent<RenlaniaNpcFootsteps>() == null) target.AddComponent<RenlaniaNpcFootsteps>();
    }
    public static bool ShouldWaveOnApproach(bool near,bool available,bool moving,bool blocked,bool talking)
    { return near && available && !moving && !blocked && !talking; }
    void LateUpdate()
    {
        // Checkpoint and mast NPCs are cinematic props. The regular verb/name
        // scanner may share this component, so own its transform explicitly.
        if (GetComponent<CheckpointTrigger>() != null)
            return;
        // Celebration, merchant mode and the tutorial helm each leave the transform untouched.
        if (IsCelebrating) return;
        if (mountedCaptain != null && (mountedCaptain.IsMerchantMode || mountedCaptain.IsAtTutorialHelm)) return;
        var player = playerMovement.Instance; var dialogue = DialogueManager.Instance;
        bool talking = dialogue != null && dialogue.IsDialogueActive,
             conversation = talking && dialogue.ActiveConversationNPC == this,
             blocked = CardenPauseMenu.IsPaused || player == null || (SleepManager.Instance != null && SleepManager.Instance.isSleeping) || (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen) || (HomeEditorManager.Instance != null && HomeEditorManager.Instance.isEditorOpen) || (defaultMapNav.Instance != null && defaultMapNav.Instance.isDeveloperOpen);
        bool stationary = mover != null && !mover.IsStationaryForTutorialGreeting(),
             unassigned = mover == null || !mover.IsDockDeparting,
             near = player != null && Vector3.Distance(transform.position, player.transform.position) <= approachGreetingDistance,
             available = unassigned,
             moving = stationary,
             npcBlocked = blocked || mover != null && mover.IsObserving || player != null && !player.CanMoveNow;
        var wave = ShouldWaveOnApproach(near, available, moving, npcBlocked, talking);
        SetGreetingWave(wave);
        // Turning happens only while waving or while this NPC is the one in conversation.
        if (blocked || !unassigned || stationary || (!wave && !conversation) || player == null) return;
        Transform root = mover != null ? mover.transform : mountedCaptain ? mountedCaptain.transform : transform;
        Vector3 flat = Vector3.ProjectOnPlane(player.transform.position - root.position, root.up);
        // A near-zero flat offset is skipped because LookRotation needs a non-zero direction.
        if (flat.sqrMagnitude > .001f)
            root.rotation = Quaternion.Slerp(root.rotation, Quaternion.LookRotation(flat, root.up),
                1 - Mathf.Exp(-Mathf.Max(0, facePlayerSpeed) * Time.deltaTime));
    }


    // Boat captains own their wave. Plain locomotion targets opt into
    // looping the shared wave state with their Approachable parameter.
    void SetGreetingWave(bool wave)
    {
        if (mountedCaptain != null)
        { if (greetingWave != wave) mountedCaptain.SetApproachable(wave); }
        else if (npcAnimator != null && hasWaveParameter)
        {
            npcAnimator.SetBool(Approachable, wave);
            if (wave) { npcAnimator.SetBool("Observe", false); npcAnimator.SetBool("Idle", false); }
            else if (greetingWave) npcAnimator.SetBool("Idle", true);
        }
        greetingWave = wave;
    }
    /// <summary>
    /// Disabling always drops the wave so the animator is not left waving.
    /// </summary>
    void OnDisable() => SetGreetingWave(false);
}
