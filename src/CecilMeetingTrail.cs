/*
 * Draws a breadcrumb ground route from the player to Cecil's radio meetup spot. It is a component
 * on Cecil's mover, attached once through Ensure. Every quarter second of unscaled time, Update
 * first tries the arrival conversation. It then shows, hides or marks arrived the trail toward the
 * goal that CecilRadioMeetings returns. HasArrived combines a flat radius check with a short
 * complete navmesh path. It is used in Update, in the route's completion callback and for the
 * conversation check. The route holder and endpoint are created on first need and reused, and a
 * change of call id clears the old trail.
 */
using UnityEngine;
using UnityEngine.AI;

// Shows a ground trail to the spot of an outstanding radio meetup with Cecil.
// The trail hides while dialogue, menus or another map route own the screen,
// and is marked arrived once the player reaches the spot. When both the player
// and Cecil are there, the meetup conversation starts.
public sealed class CecilMeetingTrail : MonoBehaviour
{
    /// <summary>
    /// Used both for the flat arrival check and as the route's own arrival radius.
    /// </summary>
    public const float ArrivalRadius = 3.5f;
    NPCMoveTest mover; MapGroundRoute route; Transform endpoint;
    /// <summary>
    /// A single path object, created on first Update, is reused by every HasArrived call.
    /// </summary>
    NavMeshPath arrivalPath;
    public MapGroundRoute Route => route;
    float nextCheck, nextAttempt; string activeCall;

    /// <summary>
    /// Adds the component only if it is missing, and always reassigns the mover.
    /// </summary>
    public static void Ensure(NPCMoveTest owner)
    {
        if (owner == null) return;
        var trail = owner.GetComponent<CecilMeetingTrail>();
        if (trail == null) trail = owner.gameObject.AddComponent<CecilMeetingTrail>();
        trail.mover = owner;
    }

    // Counts as arrived only when the goal is close on the ground and can be
    // reached by a short walk on the navmesh.
    public static bool HasArrived(Transform player, Vector3 goal,
        NavMeshPath path)
    {
        // Only horizontal distance counts here, so a player 3 units away and 10 units above still
        // passes. Height is tested through the navmesh samples below.
        if (player == null || Vector3.ProjectOnPlane(player.position - goal,
            Vector3.up).sqrMagnitude > ArrivalRadius * ArrivalRadius) return false;
        // Sample from the character controller's feet where there is one.
        var character = player.GetComponent<CharacterController>();
        // The feet point is the controller's world-space center lowered by half its height, scaled
        // by the absolute world Y scale.
        Vector3 feet = character != null
            ? player.TransformPoint(character.center) - Vector3.up
                * (character.height * Mathf.Abs(player.lossyScale.y) * 0.5f)
            : player.position;
        // Both ends must land on the navmesh (within 3 of the feet and 1 of the goal) and lie
        // within 1.5 in height. A complete path must join them.
        if (!NavMesh.SamplePosition(feet, out var here, 3f, NavMesh.AllAreas)
            || !NavMesh.SamplePosition(goal, out var there, 1f, NavMesh.AllAreas)
            || Mathf.Abs(here.position.y - there.position.y) > 1.5f
            || !NavMesh.CalculatePath(here.position, there.position,
                NavMesh.AllAreas, path)
            || path.status != NavMeshPathStatus.PathComplete) return false;
        float navDistance = 0f;
        var corners = path.corners;
        // Sums the corner-to-corner length. A spot that is close by air but only reachable by a
        // detour longer than 4.5 does not count.
        for (int i = 1; i < corners.Length; i++)
            navDistance += Vector3.Distance(corners[i - 1], corners[i]);
        return navDistance <= 4.5f;
    }

    void Update()
    {
        // Unscaled time keeps the check running when the time scale is zero.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.25f;
        if (arrivalPath == null) arrivalPath = new NavMeshPath();
        CecilRadioMeetings.RestoreKnownTrail();
        TryStartArrivalConversation();
        Vector3 goal;
        string callId;
        if (!CecilRadioMeetings.TryGetTrail(out goal, out callId)
            || mover == null || !mover.HasRadioMeeting) { Hide(); return; }
        var player = playerMovement.Instance;
        var dialogue = DialogueManager.Instance;
        // A face-to-face, non-radio conversation with Cecil also counts as arriving.
        if ((dialogue != null && dialogue.IsDialogueActive && !dialogue.IsRadioDialogue
                && dialogue.ActiveConversationNPC?.transform == mover.transform)
            || (player != null && HasArrived(player.transform, goal, arrivalPath)))
        {
            CecilRadioMeetings.MarkTrailArrived(callId);
            var compass = NPCCompassBar.Instance;
            if (compass != null && compass.npcTarget == mover.transform)
                compass.NPCLocatorHide();
            Hide();
            return;
        }
        // The trail is hidden whenever the player cannot move or look, or a pause, menu, developer
        // view or morning suppression is active.
        if (player == null || !player.CanMoveNow || !player.CanLook
            || CardenPauseMenu.IsPaused || BoatPurchasePack.IsFocused
            || (dialogue != null && dialogue.IsDialogueActive)
            || (systemManager.Instance != null && systemManager.Instance.IsAnyMenuOpen)
            || (defaultMapNav.Instance?.isDeveloperOpen ?? false)
            || (LandTutorialManager.Instance != null
                && LandTutorialManager.Instance.IsMorningLocatorSuppressed))
        { Hide(); return; }
        var mapRoute = MapManager.Instance != null
            ? MapManager.Instance.GetComponent<MapGroundRoute>() : null;
        // Another map route with a reason owns the ground trail, so this one steps aside.
        if (mapRoute != null && mapRoute.Reason != MapGroundRoute.TrailReason.None)
        { Hide(); return; }
        if (endpoint == null)
        {
            var holder = new GameObject("Cecil Radio Meetup Route");
            route = holder.AddComponent<MapGroundRoute>();
            endpoint = new GameObject("Meetup destination").transform; endpoint.SetParent(holder.transform, false);
        }
        // A new call clears the old trail and resets the retry timer, so the new route starts at
        // once.
        if (activeCall != callId) { Hide(); activeCall = callId; nextAttempt = 0f; }
        endpoint.position = goal;
        // Starting the route is retried at most every 3 seconds while it is not following.
        if (route.IsFollowing(endpoint) || Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 3f;
        var breadcrumbs = NPCBreadCrumb.Instance != null ? NPCBreadCrumb.Instance
            : Object.FindAnyObjectByType<NPCBreadCrumb>();
        if (breadcrumbs == null || breadcrumbs.BreadcrumbPrefab == null) return;
        // The first callback keeps the route alive only while the same call still has a trail. The
        // second ends it on arrival and marks that call arrived.
        route.Begin(null, player.transform, endpoint,
            breadcrumbs.BreadcrumbPrefab, false, ArrivalRadius,
            MapGroundRoute.TrailReason.CecilRadioMeetup,
            () => {
                string id;
                Vector3 position;
                return CecilRadioMeetings.TryGetTrail(out position, out id)
                    && id == activeCall;
            },
            () => {
                if (!HasArrived(player.transform, endpoint.position, arrivalPath))
                    return false;
                CecilRadioMeetings.MarkTrailArrived(activeCall);
                return true;
            });
    }

    void TryStartArrivalConversation()
    {
        Vector3 goal;
        string callId;
        if (mover == null || !mover.HasRadioMeeting
            || !CecilRadioMeetings.TryGetArrivalConversation(out goal, out callId))
            return;
        var player = playerMovement.Instance;
        var tools = ToolSystem.Instance;
        // Requires the player and Cecil both at the goal and the player near Cecil before the
        // greeting starts.
        if (player == null || tools == null || BoatPurchasePack.IsFocused
            || (defaultMapNav.Instance?.isDeveloperOpen ?? false)
            || !HasArrived(player.transform, goal, arrivalPath)
            || !HasArrived(mover.transform, goal, arrivalPath)
            || !HasArrived(player.transform, mover.transform.position, arrivalPath)) return;
        var npc = mover.GetComponent<NPCSharedLogic>();
        if (tools.TryStartTutorialGreeting(npc))
            CecilRadioMeetings.MarkConversationStarted(callId);
    }

    public void Hide() { route?.Clear(); }
    void OnDisable() { Hide(); }
    /// <summary>
    /// Destroys the route's holder object along with its endpoint child.
    /// </summary>
    void OnDestroy() { if (route != null) Destroy(route.gameObject); }
}
