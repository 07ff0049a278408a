// The Main scene's nature part: fishing (manager, rod, pond), bugs (spawner, detector, data), the
// field guide book with its gallery, and the camera's photography, with the references the scene held.
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        static partial void BuildNature()
        {
            var fish = ScriptableObject.CreateInstance<FishVarietiesManager>();
            fish.name = "Bluegill"; fish.collectibleName = "Bluegill"; fish.ID = 1; fish.FishType = "Fish";
            fish.availableInDemo = true; fish.pond = true;
            var bug = ScriptableObject.CreateInstance<BugData>();
            bug.name = "Ladybug"; bug.bugName = "Ladybug"; bug.bugID = 1; bug.availableInDemo = true; bug.RepathMax = 3;
            // Art is a blank placeholder sprite; the field guide draws stickers from body and fish sprites.
            var art = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            fish.mainImage = art;
            void GroundBug(GameObject go)
            {
                go.AddComponent<BoxCollider>(); go.AddComponent<Animator>();
                // A ground bug walks the navmesh around its spawn point and is kept on the ground.
                go.AddComponent<UnityEngine.AI.NavMeshAgent>(); go.AddComponent<BugMovement>(); go.AddComponent<GroundBugGrounding>();
                var body = new GameObject("Bug Body").AddComponent<SpriteRenderer>();
                body.transform.SetParent(go.transform, false);
                body.sprite = art;
            }
            bug.bugPrefab = Host.Prefab("Ladybug", GroundBug);
            // The meadow's third kind, a jumping bug, keeps to the ground as the ladybug does.
            var hopper = ScriptableObject.CreateInstance<BugData>();
            hopper.name = "Grasshopper"; hopper.bugName = "Grasshopper"; hopper.bugID = 3; hopper.availableInDemo = true; hopper.bugType = BugData.BugType.Jumping; hopper.RepathMax = 3;
            hopper.bugPrefab = Host.Prefab("Grasshopper", GroundBug);
            // The meadow's flying bug wanders through the air above its spawn point.
            var flyer = ScriptableObject.CreateInstance<BugData>();
            flyer.name = "Butterfly"; flyer.bugName = "Butterfly"; flyer.bugID = 2; flyer.availableInDemo = true; flyer.isFlying = true; flyer.bugType = BugData.BugType.Flying; flyer.RepathMax = 3;
            flyer.bugPrefab = Host.Prefab("Butterfly", go =>
            {
                go.AddComponent<BoxCollider>(); go.AddComponent<Animator>(); go.AddComponent<FlyingBugWander>();
                var body = new GameObject("Bug Body").AddComponent<SpriteRenderer>();
                body.transform.SetParent(go.transform, false);
                body.sprite = art;
            });
            var bugs = ScriptableObject.CreateInstance<BugCategory>();
            bugs.GroupName = "Meadow"; bugs.possibleBugs = new List<BugData> { bug, flyer, hopper };
            var collector = ScriptableObject.CreateInstance<BugCollector>();
            collector.allBugs.Add(bug); collector.allBugs.Add(flyer); collector.allBugs.Add(hopper);

            // Fishing: the manager with its catch catalogue and reveal card, the rod view, the pond.
            var fishing = new GameObject("FishingManager");
            var reveal = fishing.AddComponent<FishRevealSystem>();
            reveal.fishList = new List<FishVarietiesManager> { fish };
            var manager = fishing.AddComponent<FishingManager>();
            manager.catchCatalog = reveal;
            manager.FishRevealMenu = NatureUi("FishRevealMenu", HudCanvas != null ? HudCanvas.transform : null);
            foreach (var part in new[] { "BackCard", "SunRays" }) NatureUi(part, manager.FishRevealMenu.transform).AddComponent<Image>();
            manager.FishRevealMenu.SetActive(false);
            manager.FishRevealAnim = manager.FishRevealMenu.AddComponent<Animator>();
            // The reveal card names the catch, its count and art.
            reveal.fishNameLabel = NatureUi("Fish Name", manager.FishRevealMenu.transform).AddComponent<TextMeshProUGUI>();
            reveal.fishDescriptionLabel = NatureUi("Fish Description", manager.FishRevealMenu.transform).AddComponent<TextMeshProUGUI>();
            reveal.timesCaughtLabel = NatureUi("Times Caught", manager.FishRevealMenu.transform).AddComponent<TextMeshProUGUI>();
            reveal.mainImage = NatureUi("Fish Image", manager.FishRevealMenu.transform).AddComponent<Image>();
            manager.baitPrefabs = new[] { Host.Prefab("Bobber", go =>
            {
                go.AddComponent<SphereCollider>(); go.AddComponent<Rigidbody>(); go.AddComponent<LineRenderer>();
                go.AddComponent<BobberController>();
            }) };
            manager.splashFX = new GameObject("SplashFX"); manager.splashFX.SetActive(false);
            manager.nibbleFX = new GameObject("NibbleFX"); manager.nibbleFX.SetActive(false);
            // The rod view is the prefab the cards part instantiates when the rod card is used.
            var rodPrefab = Host.Prefab("FishingRod", go =>
            {
                var rod = go.AddComponent<FishingRod>();
                rod.animator = go.AddComponent<Animator>();
                rod.lineSpawnPoint = new GameObject("Line Spawn").transform; rod.lineSpawnPoint.SetParent(go.transform, false);
                // The cast power and reel meters run from 0 to 100.
                NatureUi("Cast Power", go.transform).AddComponent<Slider>().maxValue = 100f;
                rod.FishingTimerObj = NatureUi("FishingTimer", go.transform);
                rod.progressBar = rod.FishingTimerObj.AddComponent<Slider>();
                rod.progressBar.maxValue = 100f;
                rod.bubble = NatureUi("Bubble", rod.FishingTimerObj.transform).AddComponent<Image>();
                rod.FishingTimerObj.SetActive(false);
            });
            var pond = new GameObject("Pond") { tag = "WaterPoint" };
            pond.transform.position = new Vector3(0f, 0f, 20f);
            pond.AddComponent<BoxCollider>().isTrigger = true;
            pond.GetComponent<BoxCollider>().size = new Vector3(20f, 4f, 20f);
            var water = pond.AddComponent<FishingWaterZone>();
            water.habitat = FishVarietiesManager.Habitat.Pond;
            var surface = new GameObject("Water Surface").AddComponent<MeshRenderer>();
            surface.transform.SetParent(pond.transform, false);
            // The water stands a little above the pond's bed (the flat ground).
            surface.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            surface.localBounds = new Bounds(Vector3.zero, new Vector3(20f, 0f, 20f));
            water.waterSurface = surface;
            pond.AddComponent<PondFishSchools>().schoolCenters = new[] { pond.transform.position };

            // Bugs: the spawner, the player's catch detector, and the meadow's bugs on core's zones.
            var spawner = new GameObject("BugSpawnManager").AddComponent<BugSpawnManager>();
            spawner.lightingManagerScript = Object.FindAnyObjectByType<lightingManager>(FindObjectsInactive.Include);
            var detector = (Player != null ? Player : new GameObject("PlayerBugDetector")).AddComponent<PlayerBugDetector>();
            detector.bugCollector = collector;
            foreach (var zone in Object.FindObjectsByType<ZoneTrigger>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (zone.BugCategory != null) continue;
                zone.BugCategory = bugs;
                // The bugs come out at spawn points spread over the meadow, one a point, as many
                // points as the zone's cap of bugs.
                var points = new List<Transform>(zone.groundSpawnPoints);
                for (int i = points.Count; i < zone.bugCap; i++)
                {
                    var point = new GameObject("Bug Spawn Point " + i).transform;
                    point.SetParent(zone.transform, false);
                    point.localPosition = Quaternion.Euler(0f, i * 40f, 0f) * Vector3.forward * 7f;
                    points.Add(point);
                }
                zone.groundSpawnPoints = points.ToArray();
            }
            // A liftable bush rock west of the meadow and of the bridge survey's viewpoints, in a bug zone
            // of its own whose bugs come only from under the rock (no spawn points). The trigger
            // RockLiftCycle plays the lift, which goes back to rest ("New State") once played through.
            var rockZone = new GameObject("Bush Rock Zone");
            rockZone.transform.position = new Vector3(-58f, 0f, 5f);
            rockZone.AddComponent<BoxCollider>().isTrigger = true;
            rockZone.GetComponent<BoxCollider>().size = new Vector3(8f, 4f, 8f);
            rockZone.AddComponent<ZoneTrigger>().BugCategory = bugs;
            var liftRock = new GameObject("Bush Rock") { tag = "Rock-Interactive" };
            liftRock.transform.position = rockZone.transform.position;
            var liftBody = liftRock.AddComponent<BoxCollider>();
            liftBody.center = Vector3.up * 0.25f;
            liftBody.size = new Vector3(0.8f, 0.5f, 0.8f);
            WorldChild("Outline", liftRock.transform).SetActive(false);
            WorldChild("Rock Model", liftRock.transform).AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
            {
                parameters = { new AnimatorControllerParameter { name = "RockLiftCycle", type = AnimatorControllerParameterType.Trigger } },
                states = { new RuntimeAnimatorController.State { name = "New State" },
                    new RuntimeAnimatorController.State { name = "RockLiftCycle", clip = new AnimationClip { name = "RockLiftCycle", length = 1.5f } } },
                transitions = { new RuntimeAnimatorController.Transition { to = "RockLiftCycle", parameter = "RockLiftCycle" },
                    new RuntimeAnimatorController.Transition { from = "RockLiftCycle", to = "New State" } },
            };

            // The field guide: the book and its spreads, the card vault, the gallery and the camera.
            // systemManager shows the book by switching on the view above the book's canvas.
            var view = new GameObject("FieldGuideView");
            var guideCanvas = NatureUi("FieldGuideCanvas", view.transform).AddComponent<Canvas>();
            var book = NatureUi("FieldGuide", guideCanvas.transform);
            var nav = book.AddComponent<FieldGuideNav>();
            var spreadBook = book.AddComponent<GuidebookSpreadBook>();
            nav.fieldGuideAnimator = book.AddComponent<Animator>();
            // The book's opening clip, whose last frame is the open pose that the book holds (full size).
            var opening = new AnimationClip { name = "FieldBookOpen", length = spreadBook.flipDuration };
            foreach (char axis in "xyz") opening.SetCurve("", typeof(Transform), "localScale." + axis, AnimationCurve.EaseInOut(0f, 0f, opening.length, 1f));
            nav.fieldGuideAnimator.runtimeAnimatorController = new RuntimeAnimatorController { name = "FieldGuide", animationClips = new[] { opening } };
            nav.spreadBook = spreadBook;
            var spreads = new List<GuidebookSpreadBook.Spread>();
            foreach (GuidebookSection section in System.Enum.GetValues(typeof(GuidebookSection)))
            {
                var root = NatureUi(section + " Spread", book.transform);
                var spread = new GuidebookSpreadBook.Spread { section = section, root = root,
                    left = NatureUi("Left Page", root.transform).transform, right = NatureUi("Right Page", root.transform).transform };
                // Each page is drawn by its own canvas, titled by its section information.
                foreach (var page in new[] { spread.left, spread.right })
                    NatureUi("Section information", NatureUi("Page Canvas", page).AddComponent<Canvas>().transform).AddComponent<TextMeshProUGUI>();
                spreads.Add(spread);
            }
            spreadBook.spreads = spreads.ToArray();
            NatureUi("Front Cover (Pivot)", NatureUi("Covers", book.transform).transform);
            var music = spreadBook.spreads[(int)GuidebookSection.Music].left;
            var settings = spreadBook.spreads[(int)GuidebookSection.Settings].left;
            nav.SettingsMainSelectPanel = NatureUi("Settings Menu", settings);
            nav.SettingsMenu = new List<GameObject>();
            foreach (var entry in new[] { "Music", "Controller", "Language", "Quit", "Home" }) nav.SettingsMenu.Add(NatureMenuEntry(entry, nav.SettingsMainSelectPanel.transform));
            nav.SettingsMusicPanel = NatureUi("Music Panel", music);
            nav.SettingsMusicPanel.AddComponent<Canvas>();
            spreadBook.controlsHost = NatureUi("Controls Host", book.transform).transform;
            // The volume steps; the page's own "Back to settings" joins them as the last option.
            nav.MusicSubMenuOptions = new List<GameObject>();
            foreach (var entry in new[] { "Master -", "Master +", "Background -", "Background +", "SFX -", "SFX +" }) nav.MusicSubMenuOptions.Add(NatureUi(entry, nav.SettingsMusicPanel.transform));
            // A volume row holds its title and, one level down, its slider.
            NatureUi("Title", nav.SettingsMusicPanel.transform).AddComponent<TextMeshProUGUI>();
            Slider VolumeRow(string title)
            {
                var row = NatureUi(title, nav.SettingsMusicPanel.transform);
                NatureUi(title, row.transform).AddComponent<TextMeshProUGUI>();
                return NatureUi("Slider", NatureUi("Slider Part", row.transform).transform).AddComponent<Slider>();
            }
            nav.MasterMusicSlider = VolumeRow("Master Control-Title");
            nav.BackgroundMusicSlider = VolumeRow("BackGroundMusic-Title");
            nav.SFXMusicSlider = VolumeRow("SoundFX-Title");
            foreach (var slider in new[] { nav.MasterMusicSlider, nav.BackgroundMusicSlider, nav.SFXMusicSlider }) slider.maxValue = 20f;
            // The contents list: each entry is a label with its highlight below it (entry 4 opens the editor).
            nav.MainMenu = new List<GameObject>();
            foreach (var entry in new[] { "Quests", "Recipes", "Collections", "Gallery", "Editor", "Settings" }) nav.MainMenu.Add(NatureMenuEntry(entry, spreadBook.spreads[0].left));
            // The quest page lists the rows of story's quest log and details the selected one.
            var questPage = spreadBook.spreads[(int)GuidebookSection.Quests];
            var questLog = Object.FindAnyObjectByType<UI_QuestLog>(FindObjectsInactive.Include);
            nav.questParent = nav.questContent = questLog != null ? questLog.listTransform : NatureUi("Quest List", questPage.left).GetComponent<RectTransform>();
            var details = nav.questDetailsScript = questPage.right.gameObject.AddComponent<QuestDetails>();
            details.QuestNameLabel = NatureUi("Quest Name", questPage.right).AddComponent<TextMeshProUGUI>();
            details.QuestDescriptionLabel = NatureUi("Quest Description", questPage.right).AddComponent<TextMeshProUGUI>();
            details.NPCNameLabel = NatureUi("NPC Name", questPage.right).AddComponent<TextMeshProUGUI>();
            details.ProgressCountLabel = NatureUi("Progress Count", questPage.right).AddComponent<TextMeshProUGUI>();
            details.stars = new Image[5];
            for (int i = 0; i < details.stars.Length; i++) details.stars[i] = NatureUi("Star " + i, questPage.right).AddComponent<Image>();
            nav.questGiverLabel = NatureUi("Quest Giver", questPage.right).AddComponent<TextMeshProUGUI>();
            // The footer: back, then the Active, All and Completed filters.
            var footer = book.AddComponent<QuestFooterPresentation>();
            footer.background = footer.arrow = footer.circle = footer.checkmark = art;
            nav.questFooterButtons = new List<GameObject>();
            foreach (var entry in new[] { "Back", "Active", "All", "Completed" }) nav.questFooterButtons.Add(NatureUi(entry, questPage.left));
            foreach (var button in nav.questFooterButtons) button.AddComponent<Image>();
            nav.questPhoto = NatureUi("Quest Photo", questPage.right).AddComponent<Image>();
            nav.questTotalCount = NatureUi("Quest Count", questPage.left).AddComponent<TextMeshProUGUI>();
            nav.trashConfirmHUD = NatureUi("TrashConfirm", book.transform); nav.trashConfirmHUD.SetActive(false);
            nav.galleryMenu = new List<GameObject>();
            nav.galleryPhotoLabels = new List<TextMeshProUGUI>();
            var photography = new GameObject("Photography");
            var photos = photography.AddComponent<PolaroidPhotoManager>();
            var camera = photography.AddComponent<PhotographyLogic>();
            // The camera's film, a card of the catalogue (the scene's photoCardID).
            camera.photoCardID = Card(60, "Film", CardID.CardType.Mineral);
            var catalogue = Object.FindAnyObjectByType<CardManager>(FindObjectsInactive.Include);
            if (catalogue != null) catalogue.cardIDs = new List<CardID>(catalogue.cardIDs) { camera.photoCardID }.ToArray();
            var galleryPage = spreadBook.spreads[(int)GuidebookSection.Gallery].left;
            for (int i = 0; i < 6; i++)
            {
                var frame = NatureUi("Polaroid " + i, galleryPage);
                NatureUi("Tape", frame.transform);
                var card = NatureUi("Card", frame.transform);
                camera.galleryDisplayPoints.Add(NatureUi("Photo", card.transform).AddComponent<Image>());
                NatureCaption(card.transform);
                nav.galleryMenu.Add(NatureUi("Highlight " + i, frame.transform));
                nav.galleryPhotoLabels.Add(NatureUi("Number", frame.transform).AddComponent<TextMeshProUGUI>());
            }
            nav.totalPhotoCount = NatureUi("Total Photos", galleryPage).AddComponent<TextMeshProUGUI>();
            nav.pageCount1 = NatureUi("Left Page Number", galleryPage).AddComponent<TextMeshProUGUI>();
            nav.pageCount2 = NatureUi("Right Page Number", galleryPage).AddComponent<TextMeshProUGUI>();
            // The camera's alert bubble and shot counter sit on the HUD.
            var hudRoot = HudCanvas != null ? HudCanvas.transform : photography.transform;
            var system = Object.FindAnyObjectByType<systemManager>(FindObjectsInactive.Include);
            camera.emptyPhotoAlert = NatureUi("Photo Alert", hudRoot);
            camera.emptyPhotoAlertLabel = NatureUi("Label", camera.emptyPhotoAlert.transform).AddComponent<TextMeshProUGUI>();
            camera.emptyPhotoAlert.SetActive(false);
            camera.photoHUDCount = NatureUi("Photo Count", hudRoot).AddComponent<TextMeshProUGUI>();
            // The viewfinder's frame, corners, centre mark and aim highlight sit in core's camera HUD.
            var finder = system != null && system.cameraHUDFrame != null ? system.cameraHUDFrame.transform : hudRoot;
            camera.photoHUDFrame = NatureUi("Photo Frame", finder);
            camera.photoHUDCorners = NatureUi("Photo Corners", finder);
            Set(camera, "photoCenterPoint", NatureUi("Photo Center", finder));
            Set(camera, "highlightImage", NatureUi("Photo Highlight", finder).AddComponent<Image>());
            Set(camera, "playerCamera", MainCamera);
            Set(camera, "HUDLogicScript", Object.FindAnyObjectByType<HUDLogic>(FindObjectsInactive.Include));
            camera.galleryPhotoHUD = NatureUi("GalleryPhotoHUD", book.transform);
            var viewer = NatureUi("Viewer", camera.galleryPhotoHUD.transform);
            camera.EnlargedPhoto = NatureUi("Enlarged Photo", viewer.transform).AddComponent<Image>();
            NatureCaption(viewer.transform);
            // The viewer's shake-to-develop hint, and its blurred copy of the screen behind the photo.
            NatureUi("Shake Hint", viewer.transform).AddComponent<PhotoShakeHintGraphic>();
            camera.galleryPhotoHUD.AddComponent<PhotoFocusBackdrop>();
            camera.galleryPhotoHUD.AddComponent<GalleryWallPinMenu>();
            // The viewer's action buttons by index (delete, close, title, pin), each outlined when chosen.
            nav.enlargedPhotoMenu = new List<GameObject>();
            foreach (var entry in new[] { "Trash", "Close", "Title", "Pin" }) nav.enlargedPhotoMenu.Add(NatureUi(entry + " Button", camera.galleryPhotoHUD.transform));
            nav.outlineObjects = nav.enlargedPhotoMenu.ConvertAll(action => NatureUi("Outline", action.transform)).ToArray();
            camera.galleryPhotoHUD.SetActive(false);
            camera.FieldGuideNavScript = nav;
            Set(camera, "PolaroidPhotoManager", photos);
            nav.PhotographyLogicScript = camera;
            nav.PolaroidPhotoManagerScript = photos;
            nav.cardVaultScript = book.AddComponent<FieldGuideCardVaultLogic>();
            nav.cardCollectionLogicScript = book.AddComponent<cardCollectionLogic>();
            nav.systemManagerScript = camera.systemManagerScript = system;
            nav.ActionMapManagerScript = Object.FindAnyObjectByType<ActionMapManager>(FindObjectsInactive.Include);
            nav.HUDLogicScript = Object.FindAnyObjectByType<HUDLogic>(FindObjectsInactive.Include);
            nav.HelpOverLayLogicScript = Object.FindAnyObjectByType<HelpOverLayLogic>(FindObjectsInactive.Include);
            nav.CardHandsAnimationLogicScript = Object.FindAnyObjectByType<CardHandsAnimationLogic>(FindObjectsInactive.Include);
            foreach (var root in new[] { fishing, pond, spawner.gameObject, view, photography, rodPrefab, manager.baitPrefabs[0] }) NatureSerialized(root);

            // What the other parts' scene objects held of this part.
            if (system != null) { system.FieldGuideNavScript = nav; system.PhotographyLogicScript = camera; }
            var defaultNav = Object.FindAnyObjectByType<defaultMapNav>(FindObjectsInactive.Include);
            if (defaultNav != null) defaultNav.FishRevealSystemScript = reveal;
            var cards = Object.FindAnyObjectByType<cardActionsLogic>(FindObjectsInactive.Include);
            if (cards != null && (cards.FishingRod == null || cards.FishingRod.GetComponent<FishingRod>() == null)) cards.FishingRod = rodPrefab;
            var tools = Object.FindAnyObjectByType<ToolSystem>(FindObjectsInactive.Include);
            if (tools != null)
            {
                tools.PhotographyLogicScript = camera; tools.RockBugCollection = collector;
                tools.noBugPoof = Host.Prefab("No Bug Poof", go => { });
                // The polaroid camera held up in front of the player while the camera is open.
                tools.polaroidCamera = new GameObject("Polaroid Camera");
                tools.polaroidCamera.transform.SetParent(Player.transform, false);
                tools.polaroidCamera.SetActive(false);
            }
            var hud = Object.FindAnyObjectByType<mainHUDAnimationLogic>(FindObjectsInactive.Include);
            if (hud != null) hud.PhotographyLogicScript = camera;
            var hands = Object.FindAnyObjectByType<CardHandsAnimationLogic>(FindObjectsInactive.Include);
            if (hands != null) { hands.PhotographyLogicScript = camera; hands.caughtFishCardAnimator = manager.FishRevealAnim; }
            reveal.CardHandsAnimationLogicScript = hands;
            // While fishing, the held card shows the rod, and the reel card on a bite.
            manager.heldCard = cards != null ? cards.targetImage : null;
            manager.reelCard = art;
            manager.FishingRodSprite = catalogue != null ? catalogue.GetCardById(35)?.cardNormal : null;

            if (PlayerInput != null)
            {
                InputDriver.Wire(PlayerInput, "FieldGuideMap", nav);
                InputDriver.Wire(PlayerInput, "FieldGuideMap/Backward", nav.OnBack);
                InputDriver.Wire(PlayerInput, "FieldGuideMap/HomePage", nav.OnReturnHome);
                InputDriver.Wire(PlayerInput, "CameraMap", camera);
            }
        }

        static GameObject NatureUi(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(300f, 300f);
            return go;
        }

        // A menu entry: its label, and below it the highlight that the guide switches on when chosen.
        static GameObject NatureMenuEntry(string label, Transform parent)
        {
            var choice = NatureUi(label, parent);
            choice.AddComponent<TextMeshProUGUI>().text = label.ToUpperInvariant();
            return NatureUi("Highlight", choice.transform);
        }

        static void NatureCaption(Transform card)
        {
            var paper = NatureUi("Polaroid Caption Paper", card);
            NatureUi("Photo Caption", paper.transform).AddComponent<TextMeshProUGUI>();
        }

        // Unity deserializes a game component's serialized lists, arrays and strings as empty, never null.
        static void NatureSerialized(GameObject root)
        {
            foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true))
                for (var type = component.GetType(); type.Assembly == typeof(FieldGuideNav).Assembly; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) != null || field.IsNotSerialized || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)) continue;
                        var kind = field.FieldType;
                        if (kind == typeof(string)) field.SetValue(component, "");
                        else if (kind.IsArray) field.SetValue(component, System.Array.CreateInstance(kind.GetElementType(), 0));
                        else if (kind.IsGenericType && kind.GetGenericTypeDefinition() == typeof(List<>)) field.SetValue(component, System.Activator.CreateInstance(kind));
                    }
        }
    }
}
