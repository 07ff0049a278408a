// The Main scene's story part: Cecil (NPC, mover, quest giver), the dialogue HUD and manager, the
// tutorial managers and checklist, the walkie-talkie, the quest managers and log, mail (letter table,
// mailbox), the help sign, the look-at raycaster, the compass and the bridge survey's viewpoints, with
// the references the scene held.
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        static partial void BuildStory()
        {
            Transform hud = HudCanvas.transform;

            // Cecil: the tutorial's guide, with his story, waypoints and tutorial quests.
            var cecilData = ScriptableObject.CreateInstance<NPCDialogueData>();
            cecilData.name = cecilData.npcName = cecilData.saveId = "Cecil";
            cecilData.NPCInkStoryJson = Resources.Load<TextAsset>("Story/Cecil");
            // He waits on the beach where the boat comes in (it runs ashore at x 61, z 22; west of x 60 the island).
            var cecil = new GameObject("Cecil") { tag = "NPC" };
            cecil.transform.position = new Vector3(52f, 0f, 20f);
            cecil.AddComponent<CapsuleCollider>().center = Vector3.up;
            cecil.AddComponent<NavMeshAgent>();
            var mover = cecil.AddComponent<NPCMoveTest>();
            Set(mover, "NPCAnim", cecil.AddComponent<Animator>());
            // His waypoints along the tutorial's way: the beach, the dock station where he takes the
            // mushrooms, the stairs past the mushroom wall where he takes the berries, the player's camp
            // (the home plot, west of the berry wall) with its fire pit and pond, the garden, and his
            // own camp on the HQ's plot, in front of its terminal (the code's "CecilCamp", apart from
            // the player's camp).
            foreach (var (field, x, z) in new[] { ("GardenPoint", -8f, -6f), ("StartBeachPoint", 54f, 20f), ("DockStationPoint", 46f, 12f),
                ("BaseStairsPoint", 30f, 24f), ("TopStairsPoint", 26f, 34f), ("MainWorldStartPoint", 10f, 20f), ("PlayerCampPoint", -30f, 0f),
                ("CampPondPoint", -34f, 6f), ("CampBasePoint", -56f, -70f), ("FirePitBasePoint", -30f, 4f) })
            {
                var point = new GameObject(field.Replace("Point", "WP")).transform;
                point.position = new Vector3(x, 0f, z);
                Set(mover, field, point);
            }
            cecil.AddComponent<NPCSharedLogic>().dialogueData = cecilData;
            var giver = cecil.AddComponent<QuestGiver>();
            var cardManager = Object.FindAnyObjectByType<CardManager>(FindObjectsInactive.Include);
            giver.quests = new List<QuestEntry>
            {
                new QuestEntry { quest = StoryQuest("Gather mushrooms", "Mushroom", 3, cardManager.GetCardById(18)) },
                new QuestEntry { quest = StoryQuest("Pick berries", "Berry", 3, cardManager.GetCardById(15)) },
                // A craft that a player without an axe can make: a shaken tree drops one log
                // (TreeLogRecovery) and the camp's supplies give branches; the axe (two logs) comes
                // in his starter pack afterwards.
                new QuestEntry { quest = StoryQuest("Craft at the table", "cecil:craft:76", 1) },
            };
            // What the first two ask for grows on the way: three mushrooms up from the beach and three
            // berry bushes past the mushroom wall, each picked by hand into its card.
            var tools = Object.FindAnyObjectByType<ToolSystem>(FindObjectsInactive.Include);
            var hudLogic = Object.FindAnyObjectByType<HUDLogic>(FindObjectsInactive.Include);
            foreach (var (name, tag, card, spot) in new[] { ("Mushroom", "Mushroom-Interactive", 18, new Vector3(50f, 0f, 23.3f)),
                ("Berry Bush", "Bush-Interactive", 15, new Vector3(26f, 0f, 20f)) })
            {
                var pickup = Host.Prefab(name + " Pickup", go =>
                {
                    go.tag = "Loot";
                    go.AddComponent<SphereCollider>().radius = .2f;
                    go.AddComponent<Rigidbody>();
                    go.AddComponent<cardInfo>().cardID = cardManager.GetCardById(card);
                });
                var picked = Host.Prefab(name + " Picked", go =>
                {
                    var drop = new GameObject("Drop").AddComponent<particleLogic>();
                    drop.transform.SetParent(go.transform, false);
                    drop.dropsPerBreak = 0;
                    drop.guaranteedObjects = new[] { pickup };
                });
                for (int i = 0; i < 3; i++)
                {
                    var item = WorldResource(name, tag, spot + new Vector3(-2f * i, 0f, 0f), tools, hudLogic).GetComponent<breakableLogic>().breakableItem;
                    item.Durability = item.maxDurability = 1;
                    item.BrokeObject = picked;
                }
            }

            // Dialogue: the HUD bubble with portrait, name, text and choices.
            var dialogueHud = StoryUi("Dialogue HUD", hud);
            var bubble = StoryUi("Background", dialogueHud.transform);
            bubble.AddComponent<Image>();
            var dialogue = new GameObject("DialogueManager").AddComponent<DialogueManager>();
            dialogue.DialogHUDAnimator = dialogueHud.AddComponent<Animator>();
            CoreShowHide(dialogue.DialogHUDAnimator, "show");
            dialogue.dialogueText = StoryText("Dialogue Text", bubble.transform);
            dialogue.npcNameText = StoryText("NPC Name", bubble.transform);
            dialogue.DialogSignMainContainer = StoryUi("Dialogue Sign", dialogueHud.transform);
            var character = StoryUi("Character", dialogue.DialogSignMainContainer.transform);
            Set(dialogue, "DialogShowRadioSign", StoryUi("Radio Sign", dialogue.DialogSignMainContainer.transform));
            // The location note holds a sign's name and message; its image frames the map's pin prompt.
            Set(dialogue, "DialogSignLocationNote", StoryUi("Location Note", dialogue.DialogSignMainContainer.transform).AddComponent<Image>().gameObject);
            Set(dialogue, "DialogSignCharacterMaster", character);
            dialogue.NPCHead = StoryUi("Head", character.transform).AddComponent<Image>();
            dialogue.NPCBody = StoryUi("Body", character.transform).AddComponent<Image>();
            dialogue.NPCArm = StoryUi("Arm", character.transform).AddComponent<Image>();
            dialogue.NPCArmBack = StoryUi("Arm Back", character.transform).AddComponent<Image>();
            dialogue.choicesContainer = StoryUi("Choices", bubble.transform).transform;
            dialogue.choiceButtonPrefab = Host.Prefab("Dialogue Choice", go =>
            {
                go.AddComponent<RectTransform>(); go.AddComponent<Image>(); go.AddComponent<Button>();
                StoryText("Label", go.transform);
            });
            Set(dialogue, "cecilMover", mover);
            // The tutorial's walls across the way west: past the mushrooms, past the berries, and on the
            // camp's far side until the suitcase is unpacked.
            dialogue.tutorialBlock1 = StoryWall("Mushroom Wall", new Vector3(36f, 2f, 54f), 92f);
            dialogue.tutorialBlock2 = StoryWall("Berry Wall", new Vector3(16f, 2f, 54f), 92f);
            dialogue.playerBaseCampBlocker = StoryWall("Camp Boundary", new Vector3(-44f, 2f, 0f), 40f);
            InputDriver.Wire(PlayerInput, "DialogueMap", dialogue);
            InputDriver.Wire(PlayerInput, "DialogueMap/ContinueStory", dialogue.OnSelectOrAdvance);

            // Tutorial: the boat-to-camp flow, the land hints and the story phase.
            var tutorial = new GameObject("TutorialDialogueManager").AddComponent<TutorialDialogueManager>();
            tutorial.NPCCecil = cecil.transform;
            Set(tutorial, "CecilStoryLine", cecilData);
            tutorial.cabinLock = new GameObject("Cabin Lock", typeof(BoxCollider));
            tutorial.tutorialCardHUD = StoryUi("Tutorial Card HUD", hud);
            tutorial.suitCaseAnimator = new GameObject("Suitcase").AddComponent<Animator>();
            tutorial.suitCaseItemsAnimator = new GameObject("Suitcase Items").AddComponent<Animator>();
            foreach (var field in new[] { "shoreTeleportPoint", "baseCampTeleportPoint", "activityPointTeleportPoint" })
                Set(tutorial, field, new GameObject(field).transform);
            tutorial.skipTutorialHUD = StoryUi("Skip Tutorial HUD", hud);
            // The tutorial panels fade out while Cecil talks, the player sleeps or a menu is open.
            foreach (var panel in new[] { tutorial.tutorialCardHUD, Object.FindAnyObjectByType<NotificationManager>(FindObjectsInactive.Include).tutorialMenuAnim.gameObject })
                panel.AddComponent<TutorialConversationVisibility>();
            InputDriver.Wire(PlayerInput, "DefaultMap/OnHoldTutorial", tutorial.OnHoldTutorial);
            var land = tutorial.gameObject.AddComponent<LandTutorialManager>();
            Set(land, "cecilStory", cecilData);
            // One hint for each step of Cecil's story (LandTutorialManager.MessageIndexForProgress).
            land.messages = new List<string> { "Gather three mushrooms and bring them to Cecil.", "Talk to Cecil.", "Pick three berries and bring them to Cecil.",
                "Follow Cecil to your camp.", "Explore your camp.", "Wait for night, then sleep in your tent.", "Return to Cecil.",
                "Craft something at your table and show Cecil.", "Return to Cecil at your camp.", "Unpack your suitcase." };
            new GameObject("MainStoryManager").AddComponent<MainStoryManager>();
            // The suitcase that Cecil brings up to camp (DropSuitCase shows it): the hand takes its things out
            // one by one (the walkie, the field guide, the map, the camera, the glasses, the book and the
            // game), and the HUD's widget icons show what they unlock.
            var campCase = new GameObject("Camp Suitcase") { tag = "PickUp-SuitCase" };
            campCase.transform.position = new Vector3(-22f, 0.5f, 2f);
            campCase.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 1f);
            tools.unpackSuitCaseAnim = campCase.AddComponent<Animator>();
            foreach (var (field, thing) in new[] { ("SuitCaseRadio", "Walkie"), ("SuitCaseFieldBook", "Field Guide"), ("SuitCaseMap", "Map"),
                ("SuitCaseCamera", "Camera"), ("SuitCaseGlasses", "Glasses"), ("SuitCaseBook", "Book"), ("SuitGameSystem", "Game") })
            {
                var item = new GameObject(thing).transform;
                item.SetParent(campCase.transform, false);
                Set(tools, field, item.gameObject);
            }
            Object.FindAnyObjectByType<lightingManager>(FindObjectsInactive.Include).unPackSuitCase = campCase;
            campCase.SetActive(false);
            tools.WidgetIcon1 = StoryUi("Widget Icon 1", hudLogic.RightHUD.transform);
            tools.WidgetIcon2 = StoryUi("Widget Icon 2", hudLogic.RightHUD.transform);
            tools.WidgetIcon3 = StoryUi("Widget Icon 3", hudLogic.RightHUD.transform);
            foreach (var icon in new[] { tools.WidgetIcon1, tools.WidgetIcon2, tools.WidgetIcon3 }) icon.SetActive(false);

            // Tutorial trigger zones: where Cecil, walking ahead, opens the tutorial's left menu, and the
            // cabin's drop-off that clears carried items with a poof (its second child).
            hudLogic.LeftMenu ??= StoryUi("Left Menu", hudLogic.LeftHUD.transform);
            var hudZone = new GameObject("HUD Enabler Zone");
            hudZone.transform.position = new Vector3(-20f, 0f, 20f);
            var hudTrigger = hudZone.AddComponent<BoxCollider>();
            hudTrigger.isTrigger = true;
            hudTrigger.size = Vector3.one * 4f;
            hudZone.AddComponent<Rigidbody>().isKinematic = true;
            hudZone.AddComponent<HUDEnablerTutorial>();
            var cabin = new GameObject("Cabin Drop-off");
            cabin.transform.position = new Vector3(-30f, 0f, -20f);
            cabin.AddComponent<BoxCollider>().isTrigger = true;
            new GameObject("Cabin Sign").transform.SetParent(cabin.transform, false);
            var poof = new GameObject("Poof");
            poof.transform.SetParent(cabin.transform, false);
            poof.SetActive(false);
            cabin.AddComponent<TutorialCabinLogic>();
            var checklist = StoryUi("Tutorial Checklist", hud).AddComponent<TutorialCollectionChecklist>();
            // The quest panels' area spans the HUD, in which they fit below the right corner's widgets.
            var area = (RectTransform)checklist.transform;
            area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one; area.sizeDelta = Vector2.zero;
            checklist.panel = StoryUi("Checklist Panel", checklist.transform);
            checklist.heading = StoryText("Heading", StoryUi("Heading Tape", checklist.panel.transform).transform);
            var rows = new List<TutorialCollectionChecklist.Row>();
            for (int i = 0; i < 4; i++)
            {
                var row = StoryUi("Row " + i, checklist.panel.transform);
                rows.Add(new TutorialCollectionChecklist.Row { root = row, icon = StoryUi("Icon", row.transform).AddComponent<Image>(),
                    itemName = StoryText("Name", row.transform), count = StoryText("Count", row.transform) });
            }
            checklist.rows = rows.ToArray();
            checklist.boatItems = new TutorialCollectionChecklist.BoatItem[0];
            checklist.steps = new[] { new TutorialCollectionChecklist.QuestStep { quest = giver.quests[0].quest, fromStoryProgress = 1, untilStoryProgress = 2 },
                new TutorialCollectionChecklist.QuestStep { quest = giver.quests[1].quest, fromStoryProgress = 2, untilStoryProgress = 4 } };
            checklist.cecil = cecilData;
            checklist.tutorial = tutorial;
            checklist.tools = Object.FindAnyObjectByType<ToolSystem>();

            // Radio: the walkie-talkie with its story library.
            var radio = new GameObject("WalkieTalkieManager");
            var library = radio.AddComponent<WalkieTalkieStoryLibrary>();
            library.incomingStory = Resources.Load<TextAsset>("Story/RadioIncoming");
            library.outgoingStory = Resources.Load<TextAsset>("Story/RadioOutgoing");
            var walkie = radio.AddComponent<WalkieTalkieManager>();
            walkie.heldCard = StoryUi("Held Walkie", hud);
            walkie.heldCardImage = walkie.heldCard.AddComponent<Image>();
            walkie.heldCard.SetActive(false);

            // Quests: the manager, the log and its page, and the update alert.
            var quests = new GameObject("Quests");
            quests.AddComponent<QuestManager>();
            quests.AddComponent<QuestLog>();
            quests.AddComponent<DeadFoliageManager>();
            var alert = quests.AddComponent<QuestAlertLogic>();
            alert.QuestDropDownIcon = StoryUi("Quest Dropdown Icon", hud).AddComponent<Image>();
            Set(alert, "QuestAlertTxt", StoryText("Quest Alert", hud));
            var page = StoryUi("Quest Log Page", hud);
            var log = page.AddComponent<UI_QuestLog>();
            log.listTransform = StoryUi("Quest List", page.transform).GetComponent<RectTransform>();
            log.questInListPrefab = Host.Prefab("Quest Row", go =>
            {
                go.AddComponent<RectTransform>(); go.AddComponent<Button>();
                var entry = go.AddComponent<QuestLogEntry>();
                entry.questNameLabel = StoryText("Name", go.transform);
                entry.questDescriptionLabel = StoryText("Reward", go.transform);
            });
            log.questNameText = StoryText("Quest Name", page.transform);
            log.shortDescriptionText = StoryText("Short Description", page.transform);
            log.longDescriptionText = StoryText("Long Description", page.transform);
            log.coinReward = StoryText("Coins", page.transform);
            log.NPCName = StoryText("Giver", page.transform);
            page.SetActive(false);

            // Mail: the letter table with its HUD, the mailbox, and the help sign.
            var table = new GameObject("Letter Table", typeof(BoxCollider)) { tag = "LetterTable" };
            table.transform.position = new Vector3(-28f, 0f, -3.4f);
            // The table's animated letter, whose labels EnsureStationReferences finds under it.
            var letterAnim = StoryUi("Letter Table", table.transform);
            letterAnim.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            letterAnim.AddComponent<Animator>();
            foreach (var path in new[] { "Right Letter/TopPivot/Top/TopText/Dear x", "Right Letter/Middle/MiddleText", "Right Letter/BottomPivot/Bottom/BottomText" })
            {
                Transform parent = letterAnim.transform;
                foreach (var part in path.Split('/')) parent = parent.Find(part) ?? StoryUi(part, parent).transform;
                parent.gameObject.AddComponent<TextMeshProUGUI>();
            }
            StoryUi("Approval", letterAnim.transform.Find("Right Letter/Middle"));
            var stickers = StoryUi("Stickers", letterAnim.transform);
            StoryUi("Sticker1", stickers.transform).AddComponent<Image>();
            StoryUi("Sticker2", stickers.transform).AddComponent<Image>();
            var letters = table.AddComponent<LetterTableManager>();
            letters.LetterTableHUD = StoryUi("Letter Table HUD", hud);
            letters.LetterTableAnim = letters.LetterTableHUD.AddComponent<Animator>();
            letters.senderLabel = StoryText("Sender", letters.LetterTableHUD.transform);
            letters.bodyLabel = StoryText("Body", letters.LetterTableHUD.transform);
            letters.signOffLabel = StoryText("Sign Off", letters.LetterTableHUD.transform);
            letters.pageIndicator = StoryText("Page", letters.LetterTableHUD.transform);
            letters.approvalSign = StoryUi("Approval Sign", letters.LetterTableHUD.transform);
            letters.Stickers = StoryUi("Stickers", letters.LetterTableHUD.transform);
            letters.allLetters = new List<LetterSO>();
            // Two blank stickers, from which the accepted letter draws its pair.
            letters.StickerList = new List<Sprite>();
            for (int i = 0; i < 2; i++) letters.StickerList.Add(Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(.5f, .5f)));
            letters.LetterTableHUD.AddComponent<LetterArtworkNightTint>();
            letters.LetterTableHUD.SetActive(false);
            InputDriver.Wire(PlayerInput, "LetterMap", letters);
            var mailbox = new GameObject("Mailbox", typeof(BoxCollider)) { tag = "MailBox" };
            mailbox.transform.position = new Vector3(-24f, 0f, -6.6f);
            new GameObject("Mailbox Flap Hinge").transform.SetParent(mailbox.transform, false);
            mailbox.AddComponent<MailboxFlap>();
            var mail = mailbox.AddComponent<MailSystemInteractions>();
            mail.mailboxData = ScriptableObject.CreateInstance<MailBoxSO>();
            mail.mailboxAnimator = mailbox.AddComponent<Animator>();
            // The camp's location sign and, beside it, the help sign (id 13), whose menu's five topics
            // are its buttons. The signs and the map manager read one sign data; a sign's panel is the
            // dialogue HUD's location note, which holds its name and message.
            var signData = ScriptableObject.CreateInstance<HelpSignsSO>();
            signData.signs = System.Array.ConvertAll(new[] { (0, "Camp", "Rest here and plan your day."),
                (13, "Help", "Choose a topic to read about."),
                (14, "Getting Cards", "Gather cards on the island with your hand and tools, and buy more from the captain's boat at the dock. Tab opens your hand."),
                (15, "Movement", "W, A, S and D walk, the mouse looks around, Space jumps, Left Shift sprints and C crouches."),
                (16, "Gathering Materials", "Click with the hand to pick things up and to shake trees and bushes; the axe fells trees and the pickaxe mines rocks."),
                (17, "Camera", "2 takes out the camera, a click takes a photo and G opens the gallery; Escape puts the camera away."),
                (18, "Controls", "1 opens the field guide, 2 the camera and 3 the map; Tab opens your hand, E interacts and Escape pauses.") },
                e => new HelpSignsSO.HelpSignEntry { id = e.Item1, SignName = e.Item2, message = e.Item3 });
            var signPanel = dialogue.DialogSignMainContainer.transform.Find("Location Note").gameObject;
            var dialogButtons = StoryUi("Dialog Buttons", signPanel.transform);
            var helpButtons = StoryUi("Help Buttons", signPanel.transform);
            var signMap = CoreFind<MapManager>();
            signMap.helpSignsData = signData;
            foreach (var (topic, show) in new (string, UnityEngine.Events.UnityAction)[] { ("Getting Cards", signMap.helpSignCards),
                ("Movement", signMap.helpSignMovement), ("Gathering Materials", signMap.helpSignFieldGuide),
                ("Camera", signMap.helpSignCamera), ("Controls", signMap.helpSignControls) })
            {
                var button = CoreButton(topic, helpButtons.transform, topic);
                button.onClick.AddListener(show);
                signMap.helpSignMenuButtons.Add(button);
            }
            foreach (var (id, name, x) in new[] { (0, "Help Sign", -24f), (13, "Help Menu Sign", -21f) })
            {
                var sign = new GameObject(name) { tag = "HelpSign" }.AddComponent<HelpSign>();
                sign.transform.position = new Vector3(x, 0f, 6f);
                sign.gameObject.AddComponent<BoxCollider>();
                sign.signId = id;
                sign.helpSignsData = signData;
                sign.signPanel = signPanel;
                sign.DialogButtonContainer = dialogButtons;
                sign.helpDialogButtonContainer = helpButtons;
            }

            // Looking and locating: the raycaster, the compass and Cecil's breadcrumbs.
            var look = new GameObject("RaycastShowAlert").AddComponent<RaycastShowAlert>();
            Set(look, "interactableLayers", (LayerMask)~0);
            var compass = StoryUi("NPC Compass", hud).AddComponent<NPCCompassBar>();
            compass.player = Player.transform;
            compass.playerCamera = MainCamera.transform;
            compass.npcTarget = cecil.transform;
            compass.marker = StoryUi("Marker", compass.transform).GetComponent<RectTransform>();
            checklist.raycast = look;

            // The broken bridge Cecil asks the player to survey, with its three marked viewpoints.
            var bridge = new GameObject("Broken Bridge").AddComponent<BridgeSurveySubject>();
            bridge.transform.position = new Vector3(-40f, 2f, 0f);
            bridge.featurePointsLocal = new[] { new Vector3(-6f, 0f, 0f), new Vector3(6f, 0f, 0f) };
            // Its deck, the rendered geometry a photo must show.
            var deck = new GameObject("Bridge Deck", typeof(MeshFilter), typeof(MeshRenderer));
            deck.transform.SetParent(bridge.transform, false);
            bridge.geometryRoots = new[] { deck.transform };
            var views = new[] { BridgeSurveyQuest.View.Opposite, BridgeSurveyQuest.View.Below, BridgeSurveyQuest.View.Side };
            bridge.photoPoints = new BridgeSurveyPoint[views.Length];
            for (int i = 0; i < views.Length; i++)
            {
                var point = new GameObject(views[i] + " Viewpoint").AddComponent<BridgeSurveyPoint>();
                point.transform.position = bridge.transform.position + new Vector3(-12f, -2f, 12f * (i - 1));
                point.view = views[i];
                point.marker = new GameObject("Dashed Circle");
                point.marker.transform.SetParent(point.transform, false);
                bridge.photoPoints[i] = point;
            }
            var crumbs = new GameObject("NPCBreadCrumb").AddComponent<NPCBreadCrumb>();
            Set(crumbs, "breadcrumbPrefab", Host.Prefab("Footprint"));
            Set(crumbs, "markerPrefab", Host.Prefab("Trail Marker"));

            // The vined gate behind the farm, where Cecil meets the player for the net lesson
            // (CecilBugLesson.TryMeetingPoint looks for a gate with a vine under it).
            var vinedGate = new GameObject("Vined Gate");
            vinedGate.transform.position = new Vector3(-10f, 0f, -12f);
            var vinedLeaf = WorldChild("Gate Leaf", vinedGate.transform).AddComponent<Animator>();
            vinedLeaf.runtimeAnimatorController = new RuntimeAnimatorController
            {
                parameters = { new AnimatorControllerParameter { name = "GateOpen", type = AnimatorControllerParameterType.Bool } },
            };
            WorldChild("Inner Gate", WorldChild("Pivot Point", vinedLeaf.transform).transform).AddComponent<BoxCollider>().size = new Vector3(2f, 1.2f, 0.1f);
            vinedGate.AddComponent<GateInteract>().anim = vinedLeaf;
            var gateVine = WorldChild("Vine", vinedGate.transform);
            gateVine.transform.localPosition = Vector3.up;
            gateVine.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.3f);
            gateVine.AddComponent<VineAxeCuttable>();
            // Grass west of the garden, where the garden lesson's seeds come from.
            for (int i = 0; i < 6; i++) WorldGrass(new Vector3(-16f, 0f, -4f + 2f * i), tools, hudLogic);
            // The net's recipe, which Cecil's net invitation sends to the field guide (it is offered
            // only for a card with a recipe).
            Recipe(cardManager.GetCardById(88), cardManager.GetCardById(2), 2, cardManager.GetCardById(1), 1);
        }

        // A quest of Cecil's; one that names a card is handed in with that card (a delivery).
        static QuestSO StoryQuest(string name, string item, int amount, CardID card = null)
        {
            var quest = ScriptableObject.CreateInstance<QuestSO>();
            quest.name = quest.questName = name;
            quest.QuestGiverName = "Cecil";
            quest.deliveryQuest = card != null;
            Set(quest, "rewardId", "Tutorial." + item);
            quest.requirements.Add(new QuestRequirement { itemId = item, requirementName = name, requiredAmount = amount, deliveryCard = card });
            return quest;
        }

        static GameObject StoryWall(string name, Vector3 position, float length)
        {
            var wall = new GameObject(name);
            wall.transform.position = position;
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, length);
            return wall;
        }

        static GameObject StoryUi(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        static TextMeshProUGUI StoryText(string name, Transform parent) => StoryUi(name, parent).AddComponent<TextMeshProUGUI>();
    }
}
