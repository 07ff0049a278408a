/*
 * Tracks a three-viewpoint bridge photo quest in integer save keys, and decides which viewpoint a
 * given photo counts for. BridgeSurveySubject calls TryStart every half second; TryStart sets the
 * requested flag once the HQ level and tutorial phase allow it. Evaluate turns a photo into one
 * View flag, and RecordSavedPhoto ORs that flag into the saved mask, accepts and pins the quest,
 * and refreshes the scene markers. Once all three bits are set, RecordSavedPhoto also points the
 * player back to Cecil. TurnIn sets the turn-in key, and Sync copies the mask and turn-in key into
 * the quest asset's requirement counters so the quest UI matches the save.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Story quest: photograph the broken bridge from three marked viewpoints,
/// then bring the photos back to Cecil. Progress is kept in save keys.
/// </summary>
public static class BridgeSurveyQuest
{
    /// <summary>
    /// Set to 1 by TryStart. Any nonzero value makes Available true and makes later TryStart calls
    /// return false.
    /// </summary>
    public const string RequestedKey = "Cecil.BridgeSurvey.v1.Requested";
    /// <summary>
    /// Saved bit mask of recorded views, with one bit per View flag.
    /// </summary>
    public const string MaskKey = "Cecil.BridgeSurvey.v1.Views";
    /// <summary>
    /// Nonzero once the photos have been handed over. Complete reads this key together with
    /// QuestManager's completion record.
    /// </summary>
    public const string TurnInKey = "Cecil.BridgeSurvey.v1.ReturnedToCecil";
    /// <summary>
    /// Requirement id that Sync appends to the quest asset, so the hand-over appears as a quest
    /// step.
    /// </summary>
    public const string TurnInItem = "survey:bridge:turnin";
    public const string ResourcePath = "IslandJourney/BridgeSurvey";

    public const string Briefing =
        "I'd like your help surveying the broken bridge west of HQ. Find the three hand markers with dashed circles: one in front of the bridge, one on the beach below it, and one on the left by the bamboo area. Stand inside each circle and take a photo with the bridge clearly in view. Each marked point counts once. When all three are saved, bring the photos back to me so we can plan how to reconnect the island.";

    /// <summary>
    /// Loads the asset on every access and yields null when nothing exists at the path, which is
    /// why every caller null-checks it.
    /// </summary>
    public static QuestSO Quest => Resources.Load<QuestSO>(ResourcePath);
    /// <summary>
    /// Drops any bits outside the three views, so a stored 15 reads as 7.
    /// </summary>
    public static int Mask => CardenSave.GetInt(MaskKey, 0) & (int)(View.Below | View.Side | View.Opposite);
    /// <summary>
    /// True only when the mask equals 7, meaning all three view bits are set.
    /// </summary>
    public static bool PhotosReady => Mask == ((int)View.Below | (int)View.Side | (int)View.Opposite);
    /// <summary>
    /// Either source counts, so a quest finished through QuestManager reads as complete before Sync
    /// has written the turn-in key.
    /// </summary>
    public static bool Complete => CardenSave.GetInt(TurnInKey, 0) != 0 || QuestManager.HasCompletedQuest(Quest);
    public static bool AwaitingTurnIn => !CecilQuestSkip.IsSkipped(9) && PhotosReady && !Complete;
    public static bool CanStart(int hqLevel, bool cameraOpened, int tutorialPhase)
    {
        // The phase must be exactly 2. HQ level 2 or higher is enough on its own, while level 1
        // also needs the camera to have been opened; for example, level 1 without the camera gives
        // false.
        return tutorialPhase == 2 && (hqLevel >= 2 || (hqLevel >= 1 && cameraOpened));
    }

    /// <summary>
    /// Passes cameraOpened as false, so at HQ level 1 the quest only reads as available once it has
    /// been requested or received.
    /// </summary>
    public static bool Available => CardenSave.GetInt(RequestedKey, 0) != 0
        || QuestUnlockProgress.Received(Quest)
        || CanStart(
            CardenSave.GetInt("Upgrades.HQ.Level", 0),
            false,
            TutorialResumeProgress.Phase);

    public static bool TryStart(bool cameraOpened = false)
    {
        QuestSO quest = Quest;
        // Cheap save and quest checks run before the scene search below. A quest that has already
        // been received or completed is never started again.
        if (CecilQuestSkip.IsSkipped(9) ||
            CardenSave.WritesSuspended ||
            quest == null || QuestManager.Instance == null || Complete ||
            QuestUnlockProgress.Received(quest) || !CanStart(
                CardenSave.GetInt("Upgrades.HQ.Level", 0),
                cameraOpened,
                TutorialResumeProgress.Phase))
            return false;
        HQUpgradeTerminal upgrade = Object.FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);
        // Blocks starting while an HQ upgrade is building. Unless the camera has been opened, it
        // also blocks starting when DemoDockGuidance.CanHelpNow is false.
        if (upgrade != null && upgrade.IsBuilding || (!cameraOpened && !DemoDockGuidance.CanHelpNow()))
            return false;
        // Because of this check, the half-second polling succeeds at most once per save; every
        // later call returns false.
        if (CardenSave.GetInt(RequestedKey, 0) != 0) return false;
        CardenSave.SetInt(RequestedKey, 1);
        CardenSave.SetFloat("Cecil.MainCards.v1.Elapsed", 180f);
        // Persists the requested flag straight away instead of waiting for the next regular save.
        CardenSave.RequestCheckpoint();
        return true;
    }

    public static TextAsset TurnInStory =>
        Resources.Load<TextAsset>("IslandJourney/CecilBridgeSurveyTurnIn");

    public static bool CanTurnIn(NPCSharedLogic npc)
    {
        // Only the transform registered as NPCCecil on TutorialDialogueManager can accept the
        // photos.
        return AwaitingTurnIn && npc != null &&
               TutorialDialogueManager.Instance != null &&
               TutorialDialogueManager.Instance.NPCCecil == npc.transform;
    }

    public static bool TurnIn(NPCSharedLogic npc)
    {
        if (CardenSave.WritesSuspended || !CanTurnIn(npc)) return false;
        // The key is written before Sync so that Complete is already true inside Sync and the
        // turn-in requirement gets credited.
        CardenSave.SetInt(TurnInKey, 1);
        Sync();
        // Hides the locator only when it is aimed at this NPC, leaving any other compass target
        // alone.
        if (NPCCompassBar.Instance != null && NPCCompassBar.Instance.npcTarget == npc.transform)
            NPCCompassBar.Instance.NPCLocatorHide();
        CardenSave.RequestCheckpoint();
        return true;
    }

    /// <summary>
    /// Each value is a single bit, so a view's flag doubles as its bit in the saved mask.
    /// </summary>
    [System.FlagsAttribute]
    public enum View
    {
        None = 0,
        Below = 1,
        Side = 2,
        Opposite = 4
    }

    /// <summary>
    /// Maps a single view to its requirement item id. None and combined flags fall through to the
    /// opposite id, so callers pass one view at a time.
    /// </summary>
    private static string Item(View view)
    {
        switch (view)
        {
            case View.Side:
                return "survey:bridge:side";
            case View.Below:
                return "survey:bridge:below";
            default:
                return "survey:bridge:opposite";
        }
    }

    public static void AcceptAndPin()
    {
        QuestSO quest = Quest;
        // Accepting, syncing and pinning only happen while saves can be written.
        if (quest == null || CardenSave.WritesSuspended) return;
        QuestManager.AcceptQuest(quest);
        Sync();
        // Toggles only when the quest is unpinned, so repeated calls never unpin it.
        if (QuestPins.CanPin(quest) && !QuestPins.IsPinned(quest))
            QuestPins.Toggle(quest);
    }

    public static View Evaluate(Camera camera)
    {
        // Uses the first subject found in the scene. Returns None when the scene has no subject.
        BridgeSurveySubject subject = Object.FindAnyObjectByType<BridgeSurveySubject>();
        return subject != null ? subject.Evaluate(camera) : View.None;
    }

    // Records a saved photo for one view once the quest has been received.
    // Each view counts only once.
    public static bool RecordSavedPhoto(View view)
    {
        // Rejects None, combined flags and views already in the mask, so each view counts once;
        // for example, with mask 1, recording Below returns false.
        if (CardenSave.WritesSuspended || !QuestUnlockProgress.Received(Quest) ||
            (view != View.Below && view != View.Side && view != View.Opposite) ||
            (Mask & (int)view) != 0)
            return false;
        // Re-reads the mask and ORs in the new bit; for example, mask 3 plus Opposite stores 7.
        CardenSave.SetInt(MaskKey, Mask | (int)view);
        // Called after the mask is written so that its Sync credits the view just recorded.
        AcceptAndPin();
        // Refresh the scene markers so they show this save's completion state.
        BridgeSurveySubject subject = Object.FindAnyObjectByType<BridgeSurveySubject>();
        if (subject != null && subject.photoPoints != null)
        {
            foreach (BridgeSurveyPoint point in subject.photoPoints)
                if (point != null) point.Refresh();
        }
        // Repeated views return early above, so this branch runs on the call that sets the last
        // missing bit.
        if (AwaitingTurnIn)
        {
            Transform cecil = TutorialDialogueManager.Instance != null
                ? TutorialDialogueManager.Instance.NPCCecil
                : null;
            if (cecil != null)
            {
                // Pins Cecil on the map and aims the compass locator at Cecil so the player can
                // find the hand-over.
                MapManager.Instance?.TryPinCecil(cecil.GetComponent<NPCSharedLogic>(), true);
                if (NPCCompassBar.Instance != null)
                {
                    NPCCompassBar.Instance.npcTarget = cecil;
                    NPCCompassBar.Instance.NPCLocatorShow();
                }
            }
            NotificationManager.Instance?.InstantiatePrefab(
                "Bridge photos ready! Return to Cecil.",
                NotificationManager.Instance.BasicBubble);
        }
        CardenSave.RequestCheckpoint();
        return true;
    }

    public static void Sync()
    {
        QuestSO quest = Quest;
        // Does nothing until the quest has been received, so requirement counters never move ahead
        // of the unlock.
        if (quest == null || QuestManager.Instance == null ||
            !QuestUnlockProgress.Received(quest)) return;
        // Add the turn-in requirement if the quest asset does not have it yet.
        if (quest.requirements.Find(r => r.itemId == TurnInItem) == null)
            quest.requirements.Add(new QuestRequirement
            {
                itemId = TurnInItem,
                requirementName = "Return to Cecil with the photos",
                requiredAmount = 1
            });
        // A quest already completed counts as returned to Cecil.
        if (QuestManager.HasCompletedQuest(quest) &&
            CardenSave.GetInt(TurnInKey, 0) == 0)
            CardenSave.SetInt(TurnInKey, 1);
        // Credit only the views that have been recorded.
        foreach (View view in new[] { View.Below, View.Side, View.Opposite })
        {
            // Unrecorded views are skipped, so a later photo is credited by a later Sync.
            if ((Mask & (int)view) == 0) continue;
            QuestRequirement requirement = quest.requirements.Find(r => r.itemId == Item(view));
            // Credits a view only while its counter is 0, so calling Sync repeatedly never counts
            // a view twice. A view with no matching requirement in the asset is skipped.
            if (requirement != null && requirement.currentAmount == 0)
                QuestManager.Instance.OnItemCollected(requirement.itemId, 1);
        }
        if (Complete)
        {
            // This requirement exists because it is added at the top of the same call.
            QuestRequirement done = quest.requirements.Find(r => r.itemId == TurnInItem);
            // A quest that is already complete gets its counter set directly. Otherwise
            // OnItemCollected is called, and only once, while the counter is still 0.
            if (quest.IsQuestComplete) done.currentAmount = 1;
            else if (done.currentAmount == 0) QuestManager.Instance.OnItemCollected(TurnInItem, 1);
        }
    }

    public static string Advice
    {
        get
        {
            // Checks run from most to least advanced, so a completed quest never falls back to the
            // briefing.
            if (Complete) return "Thanks for the bridge photos! Those three viewpoints will help us plan how to reconnect the island.";
            if (AwaitingTurnIn) return "You've got all three bridge photos! Come and show them to me to finish the survey.";
            if (Mask == 0) return Briefing;
            // Lists only the missing markers; for example, mask 5 (Below and Opposite) leaves just
            // the marker in front of the bridge.
            List<string> remaining = new List<string>();
            if ((Mask & (int)View.Below) == 0) remaining.Add("the beach marker below the bridge");
            if ((Mask & (int)View.Side) == 0) remaining.Add("the marker in front of the bridge");
            if ((Mask & (int)View.Opposite) == 0) remaining.Add("the left marker by the bamboo area");
            if (remaining.Count > 0) return "For our broken-bridge survey, we still need photos from " + string.Join(", ", remaining) + ". Stand inside the dashed circle and keep the bridge clearly in view. Your other survey photos are already recorded.";
            // Reached only with mask 7 on a quest that is neither complete nor awaiting turn-in,
            // which happens when CecilQuestSkip has skipped it.
            return "The bridge survey is complete. Those photos will help us plan our next steps.";
        }
    }
}

/// <summary>
/// Decides which survey view a photo shows. With three assigned photo points
/// the player's standing circle decides the view; otherwise the camera
/// position is classified against the bridge geometry.
/// </summary>
public sealed class BridgeSurveySubject : MonoBehaviour
{
    /// <summary>
    /// Direction of the bridge span in local space. Classify flattens it onto the ground plane.
    /// </summary>
    public Vector3 spanAxisLocal = Vector3.right;
    /// <summary>
    /// Any camera farther than this from Center gets None, whichever way the view is decided.
    /// </summary>
    public float maximumDistance = 90f;
    /// <summary>
    /// Exactly three entries switch to circle-based assignment; any other length, including null,
    /// falls back to Classify.
    /// </summary>
    public BridgeSurveyPoint[] photoPoints;
    /// <summary>
    /// At least one renderer under these roots must be on a layer the camera renders. Colliders
    /// under these roots do not block ClearView.
    /// </summary>
    public Transform[] geometryRoots;

    public Vector3 centerLocal;
    /// <summary>
    /// Anchor points for the position-based check. Fewer than two makes every evaluation return
    /// None.
    /// </summary>
    public Vector3[] featurePointsLocal;
    // Periodically offers the quest while this subject is active.
    float nextQuestCheck;
    public Vector3 Center => transform.TransformPoint(centerLocal);

    void Update()
    {
        if (Time.unscaledTime < nextQuestCheck) return;
        // Uses unscaled time so the half-second polling continues while timeScale is 0.
        nextQuestCheck = Time.unscaledTime + 0.5f;
        BridgeSurveyQuest.TryStart();
    }

    public BridgeSurveyQuest.View Evaluate(Camera camera)
    {
        // Without three assigned points, the camera position stands in for the standing position.
        // A null camera passes zero, and EvaluateFromPosition then returns None.
        if (photoPoints == null || photoPoints.Length != 3)
            return EvaluateFromPosition(camera, camera != null ? camera.transform.position : Vector3.zero);

        // Use the player's standing position; CharacterController.bounds.min
        // approximates the feet.
        playerMovement player = playerMovement.Instance;
        if (player == null) return BridgeSurveyQuest.View.None;
        Vector3 feet = player.transform.position;
        CharacterController controller = player.GetComponent<CharacterController>();
        // Drops the sample point to the bottom of the controller's bounds so the circle test uses
        // the feet, not the body centre.
        if (controller != null && controller.enabled) feet.y = controller.bounds.min.y;
        return EvaluateFromPosition(camera, feet);
    }

    public BridgeSurveyQuest.View EvaluateFromPosition(Camera camera, Vector3 standingPosition)
    {
        if (camera == null || !isActiveAndEnabled ||
            featurePointsLocal == null || featurePointsLocal.Length < 2)
            return BridgeSurveyQuest.View.None;

        Vector3 center = Center;
        // Measured from the camera, not from the standing position.
        if (Vector3.Distance(camera.transform.position, center) > maximumDistance)
            return BridgeSurveyQuest.View.None;

        BridgeSurveyPoint standingPoint = PointAt(standingPosition);
        bool explicitAssignments = photoPoints != null && photoPoints.Length == 3;
        BridgeSurveyQuest.View view = explicitAssignments
            ? (standingPoint != null ? standingPoint.view : BridgeSurveyQuest.View.None)
            : Classify(camera.transform.position, center, transform.TransformDirection(spanAxisLocal));
        // HasRenderedGeometry checks renderer state and layers only, not the frustum. Framing is
        // checked separately below.
        if (view == BridgeSurveyQuest.View.None || !HasRenderedGeometry(camera))
            return BridgeSurveyQuest.View.None;
        if (explicitAssignments)
        {
            // With assigned points, only require the bridge centre to be well in frame.
            Vector3 centerViewport = camera.WorldToViewportPoint(center);
            // The bridge centre must sit in the middle 70% of the frame and between the clip
            // planes; for example, viewport x 0.5 passes and x 0.9 fails.
            if (centerViewport.z <= camera.nearClipPlane || centerViewport.z >= camera.farClipPlane ||
                centerViewport.x < 0.15f || centerViewport.x > 0.85f ||
                centerViewport.y < 0.15f || centerViewport.y > 0.85f)
                return BridgeSurveyQuest.View.None;
            return view;
        }

        int visibleAnchors = 0;
        // The bounds start inverted, so the first visible anchor sets both min and max.
        Vector2 min = Vector2.one;
        Vector2 max = Vector2.zero;
        foreach (Vector3 localPoint in featurePointsLocal)
        {
            Vector3 point = transform.TransformPoint(localPoint);
            Vector3 viewport = camera.WorldToViewportPoint(point);
            // An anchor counts only if it lies past the near plane, inside the inner 84% of the
            // frame, and has nothing blocking the line of sight to it.
            if (viewport.z <= camera.nearClipPlane ||
                viewport.x < 0.08f || viewport.x > 0.92f ||
                viewport.y < 0.08f || viewport.y > 0.92f ||
                !ClearView(camera.transform.position, point)) continue;
            visibleAnchors++;
            min = Vector2.Min(min, viewport);
            max = Vector2.Max(max, viewport);
        }

        // At least two unobstructed anchors must be visible and span enough of the view.
        if (visibleAnchors < 2 || Mathf.Max(max.x - min.x, max.y - min.y) < 0.08f)
            return BridgeSurveyQuest.View.None;

        return view;
    }

    /// <summary>
    /// Returns the view of the photo point whose circle contains the given
    /// feet position, or None.
    /// </summary>
    public BridgeSurveyQuest.View ViewAt(Vector3 feet)
    {
        return PointAt(feet)?.view ?? BridgeSurveyQuest.View.None;
    }

    BridgeSurveyPoint PointAt(Vector3 feet)
    {
        // Points are tested in array order, so where circles overlap, the first active point that
        // contains the feet wins.
        if (photoPoints != null)
            foreach (BridgeSurveyPoint point in photoPoints)
                if (point != null && point.isActiveAndEnabled && point.Contains(feet))
                    return point;
        return null;
    }

    public static BridgeSurveyQuest.View Classify(Vector3 camera, Vector3 center, Vector3 spanAxis)
    {
        // With a span along +x, lateral becomes +z.
        Vector3 longitudinal = Vector3.ProjectOnPlane(spanAxis, Vector3.up).normalized;
        // A vertical or zero span axis has no usable ground direction, so it gives None.
        if (longitudinal.sqrMagnitude < .5f) return BridgeSurveyQuest.View.None;
        Vector3 lateral = Vector3.Cross(longitudinal, Vector3.up);
        Vector3 delta = camera - center;
        // For example, camera offsets relative to the centre classify as follows. (0,-5,10) has
        // lateral 10, along 0 and is 5 below, so it gives Below. (50,0,10) gives Side because
        // along dominates. (10,0,-20) gives Side through lateral -20. (0,0,10) gives None.
        float lateralDistance = Vector3.Dot(delta, lateral);

        // Close to the bridge and clearly below the deck counts as the beach view.
        if (Mathf.Abs(lateralDistance) < 18f &&
            Mathf.Abs(Vector3.Dot(delta, longitudinal)) < 36f &&
            camera.y < center.y - 3f)
            return BridgeSurveyQuest.View.Below;

        float along = Vector3.Dot(delta, longitudinal);
        if (Mathf.Abs(along) >= 36f && Mathf.Abs(along) > Mathf.Abs(lateralDistance))
            return along > 0f ? BridgeSurveyQuest.View.Side : BridgeSurveyQuest.View.Opposite;

        // Otherwise use the side of the bridge's centre line the camera is on.
        if (lateralDistance <= -18f) return BridgeSurveyQuest.View.Side;
        if (lateralDistance >= 18f) return BridgeSurveyQuest.View.Opposite;
        return BridgeSurveyQuest.View.None;
    }

    bool HasRenderedGeometry(Camera camera)
    {
        // Without geometry roots, no photo can count.
        if (geometryRoots == null) return false;
        foreach (Transform root in geometryRoots)
        {
            if (root == null) continue;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
                if (renderer.enabled && renderer.gameObject.activeInHierarchy &&
                    (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0) return true;
        }
        return false;
    }

    bool ClearView(Vector3 from, Vector3 point)
    {
        Vector3 delta = point - from;
        // Stops 0.35 short of the anchor so the anchor's own surface does not block it. Casts
        // against all layers and ignores triggers.
        foreach (RaycastHit hit in Physics.RaycastAll(from, delta.normalized,
                 Mathf.Max(0f, delta.magnitude - .35f), ~0, QueryTriggerInteraction.Ignore))
        {
            // The player's own colliders are skipped so the player's body does not spoil the shot.
            if (playerMovement.Instance != null && hit.transform.IsChildOf(playerMovement.Instance.transform)) continue;
            bool ownsGeometry = false;
            foreach (Transform owned in geometryRoots)
                if (owned != null && hit.transform.IsChildOf(owned)) { ownsGeometry = true; break; }
            // Any hit outside the bridge geometry blocks the anchor.
            if (!ownsGeometry) return false;
        }
        return true;
    }
}
