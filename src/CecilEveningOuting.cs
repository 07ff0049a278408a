/*
 * Runs a saved, staged evening outing with Cecil, where the player fishes at a pond and then has
 * dinner at a waterfall. All progress is kept as CardenSave ints under Prefix: Stage 0 means not
 * started, 1 means meet at the pond, 2 means fishing, 3 means the escort to the waterfall, 4 means
 * cooking and 5 means done. Tick is polled with the radio; it starts the outing, sets the dusk
 * flag, schedules the two calls and steers Cecil toward the current meeting spot. Call,
 * conversation, fishing and cooking hooks update the counters, and Sync copies the derived values
 * into the quest's requirements.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public static class CecilEveningOuting
{
    /// <summary>
    /// Every save key of this outing begins with this prefix, so all of its state can be found by
    /// one string.
    /// </summary>
    public const string Prefix = "Cecil.EveningOuting.v1.";
    public const string FishingCall = "Cecil.EveningOuting.Fishing";
    public const string DinnerCall = "Cecil.EveningOuting.Dinner";
    public static readonly Vector3 Pond = new Vector3(574.9f, 11.52f, 341.7f);
    public static readonly Vector3 Waterfall = new Vector3(761f, 45.09f, 526f);

    public static QuestSO Quest => Resources.Load<QuestSO>("IslandJourney/EveningOuting");
    public static int Stage => CardenSave.GetInt(Prefix + "Stage");
    /// <summary>
    /// Clamped to 0..2, so a saved count above two still reads as two and a negative one reads as
    /// zero.
    /// </summary>
    public static int Catches => Mathf.Clamp(CardenSave.GetInt(Prefix + "Fish"), 0, 2);
    public static int Servings => Mathf.Clamp(CardenSave.GetInt(Prefix + "Cooked"), 0, 2);
    public static bool Complete => Stage >= 5;
    public static bool DinnerAvailable => CardenSave.GetInt(Prefix + "Dusk") != 0;
    /// <summary>
    /// Active is true only while quest skip 7 is unset and Stage is 1 through 4.
    /// </summary>
    public static bool Active => !CecilQuestSkip.IsSkipped(7) && Stage > 0 && !Complete;
    public static bool IsCall(string id) => id == FishingCall || id == DinnerCall;
    public static TextAsset CallStory(string id) => Resources.Load<TextAsset>(
        "IslandJourney/" + (id == DinnerCall ? "CecilOutingDinnerCall" : "CecilOutingFishingCall"));

    /// <summary>
    /// True at night, or in daytime once the night blend reaches 0.8; for example daytime with a
    /// blend of 0.75 gives false.
    /// </summary>
    public static bool LateDusk(bool daytime, float blend) => !daytime || blend >= .8f;
    public static string FishingLesson => QuestToolPreparation.WithTools(
        "You do the fishing; I'll keep you company. Catch two fish here. Cast near a fish, wait for a bite, then reel it in. At dusk we'll walk to the waterfall for dinner. I'll bring the ingredients.", 35);
    public static string DinnerLesson => QuestToolPreparation.WithTools(
        "I've brought fish for both of us. Set up the BBQ beside the waterfall and cook two fish. Come back with both cooked servings and we'll share dinner. If the food burns or gets lost, talk to me and I'll replace it.", 32);
    /// <summary>
    /// Sleep is held back only after both fish are caught and before completion, during tutorial
    /// phase 2, and only when Cecil's visits don't control his presence or this is the fishing
    /// visit.
    /// </summary>
    public static bool BlocksSleep => !CecilQuestSkip.IsSkipped(7)
        && (!CecilVisits.ControlsPresence || CecilVisits.FishingVisit)
        && TutorialResumeProgress.Phase == 2
        && !Complete
        && Catches >= 2;
    public static string SleepAdvice => DinnerAvailable
        ? "Dinner with Cecil comes first. Meet him and cook two servings by the waterfall."
        : "Cecil has dinner planned for dusk. Stay up a little longer for your waterfall cookout.";
    /// <summary>
    /// The first matching condition picks the text. The tool list is card 32 from Stage 4 on, card
    /// 35 while fewer than two fish are caught, and none otherwise. For example, Stage 2 with two
    /// fish and no dusk gives "That's two fish!" with no tools.
    /// </summary>
    public static string Advice => QuestToolPreparation.WithTools(Stage < 2
        ? "Meet me on the pond dock at the bottom of the grove stairs. We'll fish first and have dinner by the waterfall at dusk."
        : Catches < 2 ? "Catch two fish from the grove pond. I'll keep you company on the dock."
        : !DinnerAvailable ? "That's two fish! At dusk we'll walk from the pond to the waterfall for dinner."
        : Stage < 4 ? "Come back to me at the pond and we'll walk to the waterfall together for dinner."
        : Servings < 2 ? "Cook two servings on a BBQ beside the waterfall, then come and share dinner. Talk to me if you need more ingredients."
        : "Dinner's ready! Come and share it with me by the waterfall.", Complete ? new int[0]
        : Stage >= 4 ? new[] { 32 } : Catches < 2 ? new[] { 35 } : new int[0]);

    public static void Tick(WalkieTalkieManager radio)
    {
        // When Cecil's visits control his presence, the outing runs only on the fishing visit, and
        // only after that visit has been briefed.
        if (CecilQuestSkip.IsSkipped(7) || CecilVisits.ControlsPresence && !CecilVisits.FishingVisit) return;
        if (CecilVisits.ControlsPresence && !CecilVisits.Briefed) return;
        if (radio == null || CardenSave.WritesSuspended || DeveloperQuestSequence.Active
            || TutorialResumeProgress.Phase != 2 || CardManager.Instance == null || QuestManager.Instance == null) return;
        if (Stage == 0)
        {
            // Starting needs the guided progression to allow an activity, no other Cecil meetup or
            // garden invitation pending, and an HQ upgrade level of at least 1.
            if (!GuidedIslandProgression.CanOfferActivity || !DemoDockGuidance.CanHelpNow()
                || CecilPhaseTwo.HasActiveMeetup || CecilGardenQuest.InvitationPending
                || CardenSave.GetInt("Upgrades.HQ.Level") < 1) return;
            Set("Stage", 1);
            CecilPhaseTwo.ReceiveRecipe(CardManager.Instance.GetCardById(35));
        }
        // Completed outings stop here, including one just started above that somehow reads as
        // complete.
        if (Complete) return;
        var lighting = lightingManager.Instance;
        // Dusk is latched once: it needs two catches and LateDusk, and in daytime also the
        // lighting's dusk check. After that DinnerAvailable stays true even if the light changes.
        if (Catches >= 2 && lighting != null && LateDusk(lighting.isDaytime, lighting.NightBlend)
            && (!lighting.isDaytime || lightingManager.HasDuskStarted(lighting.ElapsedDaySeconds, lighting.dayDurationInSeconds))
            && !DinnerAvailable) { Set("Dusk", 1); Sync(); }
        // The fishing call is scheduled until CallFinished marks it heard; only then, and after
        // dusk, does the dinner call get its turn.
        if (CardenSave.GetInt(Prefix + "FishingCall") == 0) radio.ScheduleIncomingCall(FishingCall, 0);
        else if (DinnerAvailable && CardenSave.GetInt(Prefix + "DinnerCall") == 0) radio.ScheduleIncomingCall(DinnerCall, 0);
        Sync();
        // Steering Cecil needs the quest to have been received and dock guidance to allow help
        // right now.
        if (!QuestUnlockProgress.Received(Quest) || !DemoDockGuidance.CanHelpNow()) return;
        var cecil = TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>();
        if (cecil == null || playerMovement.Instance == null) return;
        Vector3 player = playerMovement.Instance.transform.position;
        // During the escort Cecil waits at the pond until the player comes within 12 units while
        // he is within 8 of the pond; the saved Departed flag then keeps the walk going across
        // reloads.
        if (Stage == 3)
        {
            bool departed = CardenSave.GetInt(Prefix + "Departed") != 0;
            if (!departed && Vector3.Distance(player, cecil.transform.position) <= 12 && Vector3.Distance(cecil.transform.position, Pond) < 8)
            {
                CecilRadioMeetings.MarkArrivedAtNPC(cecil);
                Set("Departed", 1);
                departed = true;
            }
            if (departed)
            {
                // Arrival needs Cecil within 4 units of the waterfall and the player within 10; it
                // advances to Stage 4 and lets Cecil roam nearby again.
                if (Vector3.Distance(cecil.transform.position, Waterfall) <= 4 && Vector3.Distance(player, Waterfall) <= 10)
                {
                    Set("Stage", 4);
                    cecil.ResumeCloseRoam();
                    Sync();
                    return;
                }
                cecil.EscortEveningOuting(Waterfall);
                string saved = CardenSave.GetString(Prefix + "CompanyPosition");
                // Cecil's position is saved only when it has moved more than 1 unit from the saved
                // one, which limits checkpoint requests; RestoreEscort reads it back.
                if (string.IsNullOrEmpty(saved) || Vector3.Distance(JsonUtility.FromJson<Vector3>(saved), cecil.transform.position) > 1f)
                {
                    CardenSave.SetString(Prefix + "CompanyPosition", JsonUtility.ToJson(cecil.transform.position));
                    CardenSave.RequestCheckpoint();
                }
                return;
            }
        }
        // Outside the escort, a radio meeting is requested whenever Cecil is more than 4 units
        // from the pond or waterfall target and has no meeting already.
        Vector3 target = Stage >= 4 ? Waterfall : Pond;
        if (!cecil.HasRadioMeeting && Vector3.Distance(cecil.transform.position, target) > 4)
            CecilRadioMeetings.Request(cecil, target, Stage >= 4 ? DinnerCall : FishingCall);
    }

    /// <summary>
    /// Used on load to put Cecil back mid-walk. It returns false unless Stage is 3 and he had
    /// departed, using the pond when no position was saved, and also false when he can't be placed
    /// there.
    /// </summary>
    public static bool RestoreEscort(NPCMoveTest mover)
    {
        if (mover == null || Stage != 3 || CardenSave.GetInt(Prefix + "Departed") == 0) return false;
        string saved = CardenSave.GetString(Prefix + "CompanyPosition");
        Vector3 position = string.IsNullOrEmpty(saved) ? Pond : JsonUtility.FromJson<Vector3>(saved);
        if (!mover.PlaceAtMeetingPoint(position)) return false;
        mover.EscortEveningOuting(Waterfall);
        return true;
    }

    /// <summary>
    /// Sends Cecil to the meeting spot for the call's stage and pins him on the map and compass.
    /// </summary>
    public static void Prepare(string id)
    {
        if (!IsCall(id) || !Active) return;
        CecilRadioMeetings.Request(TutorialDialogueManager.Instance?.NPCCecil?.GetComponent<NPCMoveTest>(),
            Stage >= 4 ? Waterfall : Pond, id);
        PinCecil();
    }

    /// <summary>
    /// Only a completed outing call counts. The dinner call moves Stage 2 to 3 only once dusk is
    /// set; otherwise it just marks the call heard.
    /// </summary>
    public static void CallFinished(string id, bool completed)
    {
        if (!completed || !IsCall(id) || !Active) return;
        Set(id == FishingCall ? "FishingCall" : "DinnerCall", 1);
        if (id == DinnerCall && DinnerAvailable && Stage == 2) Set("Stage", 3);
        Prepare(id);
        Sync();
    }

    /// <summary>
    /// Returns a story only when Cecil is within 7 units of the target and the player within 12.
    /// Stage 1 gives Meet, Stages 2 and 3 give Wait, and from Stage 4 on it gives Share when two
    /// servings are recorded and at least two of card 77 are held, otherwise Cook.
    /// </summary>
    public static TextAsset MeetingStory(NPCSharedLogic npc)
    {
        if (!Active || npc == null || TutorialDialogueManager.Instance?.NPCCecil != npc.transform) return null;
        Vector3 target = Stage >= 4 ? Waterfall : Pond;
        if (Vector3.Distance(npc.transform.position, target) > 7
            || playerMovement.Instance == null
            || Vector3.Distance(playerMovement.Instance.transform.position, target) > 12) return null;
        string suffix = Stage == 1 ? "Meet" : Stage >= 4
            ? Servings >= 2 && Quantity(77) >= 2 ? "Share" : "Cook" : "Wait";
        return Resources.Load<TextAsset>("IslandJourney/CecilOuting" + suffix);
    }

    public static void FinishConversation(NPCSharedLogic npc, TextAsset presentedStory)
    {
        // MeetingStory is checked again so the stage change applies only if the meeting conditions
        // still hold when the talk ends.
        if (CardenSave.WritesSuspended || presentedStory == null || MeetingStory(npc) == null) return;
        if (Stage == 1 && presentedStory.name == "CecilOutingMeet")
        {
            Accept();
            QuestToolPreparation.GiveMissing(35);
            Set("Stage", 2);
        }
        else if (Stage >= 4)
        {
            // Sharing checks servings and inventory again, consumes one card 77 and completes the
            // outing; it then clears Cecil's radio meeting and hides his compass marker if he is
            // the compass target.
            if (presentedStory.name == "CecilOutingShare" && Servings >= 2 && Quantity(77) >= 2)
            {
                CardManager.Instance.GetCardById(77).ConsumeQuantity(1);
                Set("Stage", 5);
                CecilMeetupQuests.Record("cook");
                CecilRadioMeetings.Clear(npc.GetComponent<NPCMoveTest>(), null);
                if (NPCCompassBar.Instance != null && NPCCompassBar.Instance.npcTarget == npc.transform)
                    NPCCompassBar.Instance.NPCLocatorHide();
            }
            else SupplyDinner();
        }
        Sync();
    }

    /// <summary>
    /// Gives the BBQ tool and supplies fish for cooking. The first time it queues two raw fish
    /// (card 36). Later it tops up to two, counting raw fish held, fish pending in packs, cooked
    /// fish and placed raw fish within 15 units of the waterfall that are not burnt or completed.
    /// For example, one raw fish held with nothing else gives one.
    /// </summary>
    private static void SupplyDinner()
    {
        QuestToolPreparation.GiveMissing(32);
        int cookableRaw = 0;
        foreach (var ingredient in Object.FindObjectsByType<CookableIngredient>(FindObjectsSortMode.None))
        {
            if (ingredient.RawCard != null && ingredient.RawCard.idNumber == 36
                && !ingredient.isCompleted
                && ingredient.state != CookableIngredient.IngredientState.Burnt
                && Vector3.Distance(ingredient.transform.position, Waterfall) < 15) cookableRaw++;
        }
        int needed = CardenSave.GetInt(Prefix + "Supplies") == 0 ? 2 : Mathf.Max(0,
            2 - Quantity(36) - (int)PurchasedCardPacks.PendingQuantity(36) - Quantity(77) - cookableRaw);
        if (needed > 0)
        {
            int batch = CardenSave.GetInt(Prefix + "GiftBatch");
            // Each gift uses a new batch key. If queuing fails, it returns before Supplies is set,
            // so the next Cook conversation tries again.
            if (!CecilCardGifts.Queue(CardManager.Instance.GetCardById(36), needed, Prefix + "DinnerGift." + batch))
                return;
            CardenSave.SetInt(Prefix + "GiftBatch", batch + 1);
        }
        CecilPhaseTwo.ReceiveRecipe(CardManager.Instance.GetCardById(32));
        Set("Supplies", 1);
    }

    private static int Quantity(int id) => CardManager.Instance?.GetCardById(id)?.quantity ?? 0;

    /// <summary>
    /// Counts a catch only at Stage 2, within 55 units of the pond and below two catches; the
    /// notice shows on the second catch.
    /// </summary>
    public static void RecordFish(Vector3 playerPosition)
    {
        if (CardenSave.WritesSuspended || Stage != 2 || Catches >= 2
            || Vector3.Distance(playerPosition, Pond) > 55) return;
        Set("Fish", Catches + 1); Sync();
        if (Catches == 2)
            NotificationManager.Instance?.InstantiatePrefab(
                "Two fish caught! Stay up for dinner with Cecil at dusk.", NotificationManager.Instance.BasicBubble);
    }

    public static void RecordCooked(CardID raw, CardID cooked, Vector3 position)
    {
        // A serving counts only at Stage 4 after supplies were given, for raw card 36 cooked into
        // card 77 within 15 units of the waterfall.
        if (CardenSave.WritesSuspended || Stage != 4 || CardenSave.GetInt(Prefix + "Supplies") == 0
            || raw == null || cooked == null || raw.idNumber != 36 || cooked.idNumber != 77
            || Vector3.Distance(position, Waterfall) > 15) return;
        Set("Cooked", Mathf.Min(2, Servings + 1)); Sync();
    }

    /// <summary>
    /// Unchanged values are skipped, so repeated calls request no checkpoint.
    /// </summary>
    private static void Set(string key, int value)
    {
        if (CardenSave.GetInt(Prefix + key) == value) return;
        CardenSave.SetInt(Prefix + key, value);
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// On the fishing visit the meeting is skipped: Stage passes through 1 to 2 with the quest
    /// accepted, and the fishing call is marked heard so it is never scheduled.
    /// </summary>
    public static void BeginVisit(NPCSharedLogic npc)
    {
        if (!CecilVisits.FishingVisit || npc == null) return;
        CecilPhaseTwo.ReceiveRecipe(CardManager.Instance?.GetCardById(35));
        QuestToolPreparation.GiveMissing(35);
        if (Stage < 2)
        {
            Set("Stage", 1); Accept(); QuestToolPreparation.GiveMissing(35); Set("Stage", 2);
        }
        Set("FishingCall", 1);
        Sync();
    }
    public static void ReceiveInvitation() => Accept();

    /// <summary>
    /// Before accepting, retires the phase-two quests 35 and 32 unless they are completed: it
    /// unpins them, clears their unlock and active keys, disables and removes them, and cancels
    /// their Cecil calls. It then accepts this quest and pins it and Cecil.
    /// </summary>
    private static void Accept()
    {
        if (Quest == null) return;
        foreach (int id in new[] { 35, 32 })
        {
            var phaseTwo = Resources.Load<QuestSO>("CecilPhaseTwo/Quest" + id);
            if (phaseTwo == null || QuestManager.HasCompletedQuest(phaseTwo)) continue;
            if (QuestPins.IsPinned(phaseTwo)) QuestPins.Toggle(phaseTwo);
            CardenSave.SetInt(QuestUnlockProgress.Key(phaseTwo), 0);
            CardenSave.SetInt("Quest.Active." + phaseTwo.RewardId, 0);
            phaseTwo.QuestEnabled = false;
            QuestManager.Instance?.activeQuests.Remove(phaseTwo);
            WalkieTalkieManager.Instance?.CancelIncomingCall("Cecil.PhaseTwo." + id);
        }
        QuestLog.Instance?.RemoveLockedQuests();
        QuestManager.AcceptQuest(Quest);
        if (QuestPins.CanPin(Quest) && !QuestPins.IsPinned(Quest)) QuestPins.Toggle(Quest);
        PinCecil();
    }

    private static void PinCecil()
    {
        var cecil = TutorialDialogueManager.Instance?.NPCCecil;
        if (cecil == null) return;
        MapManager.Instance?.TryPinCecil(cecil.GetComponent<NPCSharedLogic>(), true);
        if (NPCCompassBar.Instance != null)
        {
            NPCCompassBar.Instance.npcTarget = cecil;
            NPCCompassBar.Instance.NPCLocatorShow();
        }
    }

    public static void Sync()
    {
        var quest = Quest; if (quest == null || QuestManager.Instance == null || !QuestUnlockProgress.Received(quest)) return;
        // The six values map by index to the quest's requirements; only a positive difference is
        // reported, so shown progress never goes down. For example, two catches against a
        // currentAmount of 1 reports 1.
        int[] values = { Stage >= 2 ? 1 : 0, Catches, DinnerAvailable ? 1 : 0, Stage >= 4 ? 1 : 0, Servings, Complete ? 1 : 0 };
        for (int i = 0; i < quest.requirements.Count && i < values.Length; i++)
        {
            var requirement = quest.requirements[i];
            int delta = values[i] - requirement.currentAmount;
            if (delta > 0) QuestManager.Instance.OnItemCollected(requirement.itemId, delta);
        }
    }
}
