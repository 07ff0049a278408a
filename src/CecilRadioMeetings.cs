/*
 * Records where Cecil has been sent for a radio meeting and tracks the guidance trail to that
 * spot, keeping one JSON receipt in CardenSave under SaveKey and rebuilding it from there after a
 * reload. Request (or PrepareIncoming, which picks a location for an incoming call) moves Cecil
 * and writes the receipt. ShowRouteForCall then turns on the trail for a completed call.
 * MarkTrailArrived and MarkConversationStarted record progress as "scene path|call" strings under
 * their own keys. Read caches the parsed receipt against the last JSON seen, so every read after a
 * save parses fresh data.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Ink.Runtime;

public static class CecilRadioMeetings
{
    public const string SaveKey = "Cecil.RadioMeeting.v1";
    /// <summary>
    /// ArrivalKey and ConversationKey each hold "scene path|call", so an arrival or conversation
    /// recorded for one scene or call never counts for another.
    /// </summary>
    public const string ArrivalKey = "Cecil.RadioMeeting.Arrival.v1";
    public const string ConversationKey = "Cecil.RadioMeeting.Conversation.v1";

    public enum Location { None, HQ, PlayerCamp, CecilCamp }

    /// <summary>
    /// Read returns cachedReceipt itself when the stored JSON is unchanged, so callers that edit
    /// the receipt must Save it before the next Read.
    /// </summary>
    static string cachedJson;
    static Receipt cachedReceipt;

    /// <summary>
    /// scene is the path of the scene Cecil was sent in; call is the call that moved him, while
    /// routeCall is the call whose trail was shown, and the two can differ.
    /// </summary>
    [Serializable]
    sealed class Receipt
    {
        public string scene;
        public string call;
        public string routeCall;
        public Vector3 position;
        public bool routeRequested;
        public bool arrived;
    }

    public static bool HasRequestedTrail => Read()?.routeRequested == true;

    /// <summary>
    /// Tests, in order, an exact match, the HQ alias for home calls, visit-arrival, check-in and
    /// help calls while visiting, and finally CecilMainCardGuidance's alias for the call; an empty
    /// meeting never matches.
    /// </summary>
    public static bool MatchesCompletedCall(string meeting, string call, bool home, bool visiting)
    {
        if (string.IsNullOrEmpty(meeting)) return false;
        if (!string.IsNullOrEmpty(call) && meeting == call) return true;
        if (home && meeting == "HQ") return true;
        if (visiting && call != null && call.StartsWith("Cecil.Visit.Arrival.", StringComparison.Ordinal)) return true;
        if (visiting && (CecilMorningCheckIn.IsCall(call) || GuidedIslandProgression.IsHelpCall(call))) return true;
        return meeting == CecilMainCardGuidance.MeetingAlias(call);
    }

    public static bool ShowRouteForCall(string call, bool home = false, bool restoring = false)
    {
        var receipt = Read();
        var cecil = TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>();
        if (receipt == null || cecil == null || !cecil.HasRadioMeeting || !MatchesCompletedCall(receipt.call, call, home, CecilVisits.NeedsMeeting)) return false;
        var invitation = CecilPhaseTwo.Find(receipt.call);
        // A phase-two invitation only shows a route when it is a meetup, its stored stage is 2,
        // and it is not parked.
        if (invitation != null && (!invitation.meetup || CardenSave.GetInt("Story.Cecil.PhaseTwo.v1." + invitation.cardId + ".Stage") != 2 || CecilPhaseTwo.IsParked(invitation))) return false;
        var routeCall = string.IsNullOrEmpty(call) ? receipt.call : call;
        // Asking again for a route that is already shown only re-ensures the trail and changes no
        // saved state.
        if (receipt.routeRequested && receipt.routeCall == routeCall)
        {
            CecilMeetingTrail.Ensure(cecil);
            return !receipt.arrived;
        }
        receipt.routeCall = routeCall;
        receipt.routeRequested = true;
        // On restore, the arrival counts only if ArrivalKey exactly matches this scene and route
        // call; a fresh request always starts un-arrived.
        receipt.arrived = restoring && CardenSave.GetString(ArrivalKey) == receipt.scene + "|" + routeCall;
        // Only a fresh request wipes the previous arrival and conversation records, so a reload
        // keeps them.
        if (!restoring)
        {
            CardenSave.DeleteKey(ArrivalKey);
            CardenSave.DeleteKey(ConversationKey);
        }
        Save(receipt);
        CecilMeetingTrail.Ensure(cecil);
        return !receipt.arrived;
    }

    public static void RestoreKnownTrail()
    {
        var receipt = Read();
        // Only runs while the receipt exists but no trail has been requested yet; once a route is
        // requested there is nothing to rebuild.
        if (receipt == null || receipt.routeRequested) return;
        if (CecilVisits.NeedsMeeting && receipt.call == "Cecil.Visit")
        {
            var demo = CecilDemoGuidance.CallId;
            if (!string.IsNullOrEmpty(demo) && CardenSave.GetInt("Cecil.DemoGuidance.v1.Invited") != 0) ShowRouteForCall(demo, restoring: true);
            else if (WalkieTalkieManager.Instance?.HasDeliveredCall(CardenSave.GetString("Developer.CardQuestTest.Call")) == true) ShowRouteForCall(CardenSave.GetString("Developer.CardQuestTest.Call"), restoring: true);
            return;
        }
        var invitation = CecilPhaseTwo.Find(receipt.call);
        if (invitation?.meetup == true && CardenSave.GetInt("Story.Cecil.PhaseTwo.v1." + invitation.cardId + ".Stage") == 2)
        {
            ShowRouteForCall(receipt.call, restoring: true);
            return;
        }
        // Evening outings restore at stage 1, at stage 3 before departure, or at stage 4+ after at
        // least two servings, and only if the matching fishing or dinner call flag is set.
        if (CecilEveningOuting.IsCall(receipt.call) && (CecilEveningOuting.Stage == 1
            || CecilEveningOuting.Stage == 3 && CardenSave.GetInt("Cecil.EveningOuting.v1.Departed") == 0
            || CecilEveningOuting.Stage >= 4 && CecilEveningOuting.Servings >= 2)
            && CardenSave.GetInt("Cecil.EveningOuting.v1." + (receipt.call == "Cecil.EveningOuting.Fishing" ? "FishingCall" : "DinnerCall")) != 0)
        {
            ShowRouteForCall(receipt.call, restoring: true);
            return;
        }
        if (receipt.call == "HQ" && WalkieTalkieManager.AwaitingHQMeeting) ShowRouteForCall("HQ", home: true, restoring: true);
    }

    public static bool TryGetTrail(out Vector3 position, out string call)
    {
        var receipt = Read();
        position = receipt != null ? receipt.position : default;
        call = receipt?.routeCall;
        // Also requires the receipt's scene to be the active scene, so a trail saved in another
        // scene stays hidden.
        return receipt != null && receipt.routeRequested && !receipt.arrived && receipt.scene == SceneManager.GetActiveScene().path;
    }

    public static void MarkTrailArrived(string call)
    {
        var receipt = Read();
        // Ignores a call that is not the current route or is already arrived, so repeated arrival
        // reports write nothing.
        if (receipt == null || !receipt.routeRequested || receipt.routeCall != call || receipt.arrived) return;
        receipt.arrived = true;
        CardenSave.SetString(ArrivalKey, receipt.scene + "|" + call);
        Save(receipt);
        var cecil = TutorialDialogueManager.Instance?.NPCCecil;
        // The compass locator is hidden only while it is pointed at Cecil.
        if (cecil != null && NPCCompassBar.Instance?.npcTarget == cecil) NPCCompassBar.Instance.NPCLocatorHide();
    }

    public static bool TryGetArrivalConversation(out Vector3 position, out string call)
    {
        var receipt = Read();
        position = receipt != null ? receipt.position : default;
        call = receipt?.routeCall;
        // Reports a pending conversation once Cecil has been reached, until
        // MarkConversationStarted stores the same scene|call pair.
        return receipt != null && receipt.routeRequested && receipt.arrived
            && receipt.scene == SceneManager.GetActiveScene().path
            && CardenSave.GetString(ConversationKey) != receipt.scene + "|" + call;
    }

    public static void MarkConversationStarted(string call)
    {
        if (string.IsNullOrEmpty(call)) return;
        CardenSave.SetString(ConversationKey, SceneManager.GetActiveScene().path + "|" + call);
        CardenSave.RequestCheckpoint();
    }

    public static void MarkArrivedAtNPC(NPCMoveTest mover)
    {
        // Only Cecil's own mover counts; reaching any other NPC is ignored.
        if (mover == null || TutorialDialogueManager.Instance?.NPCCecil != mover.transform) return;
        var receipt = Read();
        if (receipt == null || !receipt.routeRequested) return;
        MarkTrailArrived(receipt.routeCall);
        MarkConversationStarted(receipt.routeCall);
    }

    static void Save(Receipt receipt)
    {
        var json = JsonUtility.ToJson(receipt);
        // Skips the write and the checkpoint when the JSON is unchanged, so repeated requests to
        // the same spot do not trigger saves.
        if (CardenSave.GetString(SaveKey) == json) return;
        CardenSave.SetString(SaveKey, json);
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// Guided play sends Cecil to HQ only for TalkToCecil, or PlaceLetterTable before the gift;
    /// otherwise progress 6 or 7 gives PlayerCamp, and progress 10 with crafting done gives HQ,
    /// e.g. progress 10 without a craft gives None.
    /// </summary>
    public static Location ReminderLocation(bool guided, GuidedIslandProgression.Phase phase, int progress, bool crafted, bool giftReceived)
    {
        if (guided)
        {
            if (phase == GuidedIslandProgression.Phase.TalkToCecil || (phase == GuidedIslandProgression.Phase.PlaceLetterTable && !giftReceived)) return Location.HQ;
            return Location.None;
        }
        if (progress == 6 || progress == 7) return Location.PlayerCamp;
        if (progress == 10 && crafted) return Location.HQ;
        return Location.None;
    }

    public static void PrepareIncoming(string id, bool homeCall)
    {
        // Specialized call types handle their own preparation and return first; the generic
        // location choice below only runs for everything else.
        if (CecilEveningOuting.IsCall(id)) { CecilEveningOuting.Prepare(id); return; }
        if (CecilMainCardGuidance.IsCall(id)) { CecilMainCardGuidance.Prepare(id); return; }
        if (CecilPhaseTwo.IsPhaseTwoCall(id)) { CecilPhaseTwo.PrepareRadioMeeting(id); return; }
        if ((CecilMorningCheckIn.IsCall(id) || GuidedIslandProgression.IsHelpCall(id)) && CecilVisits.PrepareReminderMeeting(id)) return;
        var dialogue = TutorialDialogueManager.Instance;
        var cecil = dialogue?.NPCCecil != null ? dialogue.NPCCecil.GetComponent<NPCMoveTest>() : null;
        if (cecil == null) return;
        var location = Location.None;
        if (homeCall) location = Location.HQ;
        else if (CecilMorningCheckIn.IsCall(id) || GuidedIslandProgression.IsHelpCall(id))
        {
            var story = 0;
            if (dialogue.CecilDialogueData != null && DialogueManager.Instance != null) DialogueManager.Instance.npcStoryProgress.TryGetValue(dialogue.CecilDialogueData, out story);
            location = ReminderLocation(GuidedIslandProgression.Active, GuidedIslandProgression.Current, story, CardenSave.GetInt("Milestones.v1.Card.34") != 0 && CardFactsProgress.Count("crafts") > 0, CardenSave.GetInt("IslandJourney.v1.TableGift") != 0);
        }
        else if (id == "CecilQuestFollowup" || id == "SuitcaseFollowup" || (id != null && id.StartsWith("Incoming.", StringComparison.Ordinal)))
            location = Location.CecilCamp;
        // An HQ location with no HQ meeting position falls into the else branch, where it maps to
        // no point, so nothing is requested.
        if (location == Location.HQ && DialogueManager.TryGetHQMeetingPosition(out var hq)) Request(cecil, hq, id ?? "HQ");
        else
        {
            Transform point = location == Location.CecilCamp ? cecil.CampBasePoint : location == Location.PlayerCamp ? cecil.PlayerCampPoint : null;
            if (point != null) Request(cecil, point.position, id);
        }
    }

    public static bool Request(NPCMoveTest mover, Vector3 position, string id)
    {
        // Fails while CecilVisits controls his presence but he is not visiting.
        if (mover == null || CecilVisits.ControlsPresence && !CecilVisits.IsVisiting) return false;
        var agent = mover.GetComponent<NavMeshAgent>();
        if (agent == null) return false;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        // The requested spot must have navmesh within 3 units for this agent type and area mask.
        if (!NavMesh.SamplePosition(position, out var sampled, 3f, filter)) return false;
        var player = playerMovement.Instance != null ? playerMovement.Instance.transform : null;
        var target = sampled.position;
        // If the sampled point lacks collider clearance, MapRoutePath tries another destination,
        // which must itself sample onto the navmesh within 0.5; if either step fails, the request
        // fails.
        if (!MapRoutePath.HasColliderClearance(target, target, player) &&
            (!MapRoutePath.TryDestination(target, mover.transform.position, player, out target, 2f) ||
             !NavMesh.SamplePosition(target, out sampled, 0.5f, filter)))
            return false;
        target = sampled.position;
        if (!mover.RequestRadioMeeting(target)) return false;
        var receipt = Read();
        // The receipt is kept, along with its route and arrival flags, for the same scene if the
        // call is unchanged or the new point is within 3.5 units; otherwise a fresh one starts
        // with no trail requested.
        if (receipt == null || receipt.scene != mover.gameObject.scene.path || (receipt.call != id && Vector3.Distance(receipt.position, target) > 3.5f))
            receipt = new Receipt { scene = mover.gameObject.scene.path };
        receipt.call = id;
        receipt.position = target;
        Save(receipt);
        CecilMeetingTrail.Ensure(mover);
        return true;
    }

    public static void Restore(NPCMoveTest mover)
    {
        if (TutorialDialogueManager.Instance == null || TutorialDialogueManager.Instance.NPCCecil != mover.transform) return;
        var receipt = Read();
        if (receipt != null && receipt.scene == mover.gameObject.scene.path)
        {
            // A dinner outing whose escort can be restored is handled entirely by
            // CecilEveningOuting.
            if (receipt.call == "Cecil.EveningOuting.Dinner" && CecilEveningOuting.RestoreEscort(mover)) return;
            Request(mover, receipt.position, receipt.call);
            RestoreKnownTrail();
        }
    }

    public static void Clear(NPCMoveTest mover, string id = null)
    {
        if (TutorialDialogueManager.Instance == null || TutorialDialogueManager.Instance.NPCCecil != mover.transform) return;
        // With an id, only a receipt for that exact call is cleared.
        if (id != null && Read()?.call != id) return;
        mover.GetComponent<CecilMeetingTrail>()?.Hide();
        if (!CardenSave.HasKey(SaveKey)) return;
        CardenSave.DeleteKey(SaveKey);
        CardenSave.RequestCheckpoint();
    }

    static Receipt Read()
    {
        var json = CardenSave.GetString(SaveKey);
        // Comparing the raw string avoids reparsing; a parse failure caches null so the bad JSON
        // is not retried until it changes.
        if (json == cachedJson) return cachedReceipt;
        cachedJson = json;
        if (string.IsNullOrEmpty(json)) { cachedReceipt = null; return null; }
        try { return cachedReceipt = JsonUtility.FromJson<Receipt>(json); }
        catch (Exception) { cachedReceipt = null; return null; }
    }
}
